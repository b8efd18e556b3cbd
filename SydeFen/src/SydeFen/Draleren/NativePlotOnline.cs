/*
 * Wraps a native plotting library behind the INativePlot interface, passing each call through to a
 * matching exported function that takes an opaque context handle. The handle lives in _ctx:
 * EnsureCtx creates it on first use, and ShutdownPlot shuts down and destroys it and resets it to
 * zero. Strings travel as unmanaged UTF-8 buffers, which the helpers allocate and free around each
 * native call. Arrays and counts are checked or clamped before they cross into native code, so a
 * short managed array is never read past its length. Win32 mouse messages can also be forwarded to
 * the native side.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SydeFen.Draleren
{
    internal class NativePlotOnline : NativePlotBase, INativePlot
    {
        /// <summary>
        /// Every import below binds to this library by name and uses the Cdecl calling convention.
        /// </summary>
        private const string DllName = "kp.dll";
        /// <summary>
        /// Opaque native context handle owned by this instance; zero means no context exists yet or
        /// it has been destroyed.
        /// </summary>
        private IntPtr _ctx = IntPtr.Zero;

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr KpCtx_Create();
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void KpCtx_Destroy(IntPtr ctx);
        /// <summary>
        /// Imports marked with MarshalAs(UnmanagedType.I1) on their return read the native bool as
        /// one byte rather than the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_InitializePlot(IntPtr ctx, IntPtr hwnd);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void KpCtx_ResizePlot(IntPtr ctx, int w, int h);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void KpCtx_ShutdownPlot(IntPtr ctx);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void KpCtx_RenderPlot(IntPtr ctx);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetPlotOrientation(IntPtr ctx, int orientation);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int KpCtx_GetPlotOrientation(IntPtr ctx);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetVerticalTimeDirection(IntPtr ctx, int direction);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int KpCtx_GetVerticalTimeDirection(IntPtr ctx);
        /// <summary>
        /// The name goes over as a raw pointer to a NUL-terminated UTF-8 buffer, not as a marshaled
        /// string, so the caller owns and frees that memory.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int KpCtx_CreateChannelWithId(IntPtr ctx, int id, IntPtr nameUtf8);
        /// <summary>
        /// names points to an unmanaged array of pointers, one UTF-8 string per channel, and isBits
        /// is one byte per channel; all arrays are read for count entries.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_CreateChannelsBatch(IntPtr ctx, int[] ids, IntPtr names, byte[] isBits, float[] heights, int count);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_RemoveChannel(IntPtr ctx, int id);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_ClearAllChannels(IntPtr ctx);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_RenameChannel(IntPtr ctx, int id, IntPtr newNameUtf8);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int KpCtx_GetChannelCount(IntPtr ctx);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetChannelOrder(IntPtr ctx, int[] ids, int count);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_InsertChannelsAfter(IntPtr ctx, int anchorId, int[] ids, int count);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_InsertVerticalChannelsAfter(IntPtr ctx, int anchorId, int[] ids, int count);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_InsertChannelsAtDropPoint(IntPtr ctx, float clientX, float clientY, int[] ids, int count);
        /// <summary>
        /// Fills outIds up to capacity and returns an int straight from the native side.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int KpCtx_GetChannelOrder(IntPtr ctx, int[] outIds, int capacity);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetVerticalChannelOrder(IntPtr ctx, int[] ids, int count);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int KpCtx_GetVerticalChannelOrder(IntPtr ctx, int[] outIds, int capacity);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_GetAndClearVerticalOrderChanged(IntPtr ctx);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetVerticalDragSelection(IntPtr ctx, int[] ids, int count);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetChannelHeightWeight(IntPtr ctx, int id, float weight);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetChannelVerticalWidth(IntPtr ctx, int id, float width);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_GetChannelVerticalWidth(IntPtr ctx, int id, out float width);
        /// <summary>
        /// Both out values come from native code along with the bool result.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_GetAndClearVerticalWidthChanged(IntPtr ctx, out int id, out float width);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetOnlyChannelsVisible(IntPtr ctx, int[] ids, int count);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetChannelIsBit(IntPtr ctx, int id, [MarshalAs(UnmanagedType.I1)] bool isBit);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_GetChannelInfo(IntPtr ctx, int id, IntPtr nameBuf, int nameBufLen, out int capacity, out int count, out float heightWeight);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void KpCtx_AddChannelSampleAt(IntPtr ctx, int id, double epochSec, float value);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void KpCtx_AddChannelSamplesAt(IntPtr ctx, int id, double[] epochSec, float[] values, int count);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_FitViewAll(IntPtr ctx);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_GetViewRange(IntPtr ctx, out double outT0, out double outT1);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetViewRange(IntPtr ctx, double t0, double t1);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_SetLiveScrollState(IntPtr ctx, [MarshalAs(UnmanagedType.I1)] bool holdEnabled, [MarshalAs(UnmanagedType.I1)] bool followTail, double windowOffsetSec, double holdNowSec);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_GetVisibleDataRange(IntPtr ctx, out double outMinT, out double outMaxT);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_GetAndClearPanChanged(IntPtr ctx, out double outT0, out double outT1);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int KpCtx_GetSelectedChannelId(IntPtr ctx);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void KpCtx_SetSelectedChannelId(IntPtr ctx, int id);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void KpCtx_RequestCenterChannelInView(IntPtr ctx, int id);
        /// <summary>
        /// The only import here that takes no context handle, so a call to it does not depend on
        /// _ctx.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void Kp_SetDefaultChannelCapacity(int capacity);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool KpCtx_ForwardImGuiMouseMessage(IntPtr ctx, IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void KpCtx_ResetImGuiMouseState(IntPtr ctx);

        /// <summary>
        /// Only passes fixed strings to the base constructor; no native context is created here,
        /// which keeps construction cheap and defers any failure to the first real call.
        /// </summary>
        public NativePlotOnline() : base("kp", "KPPLOT_DLL_DIR_ONLINE", "KPPLOT_DLL_DIR")
        {
        }

        /// <summary>
        /// Lazily creates the native context. Every public method except ShutdownPlot,
        /// SetDefaultBufferCapacity and GetLoadStatusSummary calls this first, so callers never
        /// need an explicit create step.
        /// </summary>
        private void EnsureCtx()
        {
            // Base-class hook that runs before any native call, including when a context already
            // exists.
            Touch();
            if (_ctx == IntPtr.Zero)
                _ctx = KpCtx_Create();
            // Creation can still yield zero; the method throws then and leaves _ctx at zero, so
            // the next call tries to create it again.
            if (_ctx == IntPtr.Zero)
                throw new InvalidOperationException("KpCtx_Create 실패");
        }

        public bool InitializePlot(IntPtr hwnd) { EnsureCtx(); return KpCtx_InitializePlot(_ctx, hwnd); }
        public void ResizePlot(int w, int h) { EnsureCtx(); KpCtx_ResizePlot(_ctx, w, h); }
        /// <summary>
        /// Shutdown runs before Destroy on the same handle, and zeroing _ctx afterwards makes a
        /// second call a no-op and lets a later call rebuild a fresh context through EnsureCtx.
        /// </summary>
        public void ShutdownPlot() { if (_ctx != IntPtr.Zero) { KpCtx_ShutdownPlot(_ctx); KpCtx_Destroy(_ctx); _ctx = IntPtr.Zero; } }
        public void RenderPlot() { EnsureCtx(); KpCtx_RenderPlot(_ctx); }
        /// <summary>
        /// The enum is cast to its integer value for the native side.
        /// </summary>
        public bool SetPlotOrientation(PlotOrientation orientation) { EnsureCtx(); return KpCtx_SetPlotOrientation(_ctx, (int)orientation); }
        /// <summary>
        /// Only a native value of 1 maps to VerticalRecorder. Any other value, including an unexpected
        /// one, reads as HorizontalTrend.
        /// </summary>
        public PlotOrientation GetPlotOrientation() { EnsureCtx(); return KpCtx_GetPlotOrientation(_ctx) == 1 ? PlotOrientation.VerticalRecorder : PlotOrientation.HorizontalTrend; }
        public bool SetVerticalTimeDirection(VerticalTimeDirection direction) { EnsureCtx(); return KpCtx_SetVerticalTimeDirection(_ctx, (int)direction); }
        /// <summary>
        /// Only a native value of 1 maps to LatestAtBottom. Every other value reads as LatestAtTop.
        /// </summary>
        public VerticalTimeDirection GetVerticalTimeDirection() { EnsureCtx(); return KpCtx_GetVerticalTimeDirection(_ctx) == 1 ? VerticalTimeDirection.LatestAtBottom : VerticalTimeDirection.LatestAtTop; }
        /// <summary>
        /// Converts the name to an unmanaged UTF-8 buffer and frees it in finally, so the buffer is
        /// released even when the native call throws; any error from the free itself is swallowed
        /// so it cannot hide the call's result.
        /// </summary>
        public int CreateChannelWithId(int id, string name)
        {
            EnsureCtx();
            IntPtr utf8 = AllocUtf8String(name);
            try { return KpCtx_CreateChannelWithId(_ctx, id, utf8); }
            finally { try { Marshal.FreeHGlobal(utf8); } catch { } }
        }

        public bool CreateChannelsBatch(int[] ids, string[] names, bool[] isBits, float[] heights, int count)
        {
            // The context is ensured before the arguments are checked, so even a call rejected
            // below still creates it.
            EnsureCtx();
            if (ids == null || names == null || isBits == null || heights == null || count <= 0) return false;
            // Each array must hold at least count entries; for example, count 3 with a two-element
            // ids array returns false without calling native code.
            if (ids.Length < count || names.Length < count || isBits.Length < count || heights.Length < count) return false;
            // Flags are copied to one byte each, 1 or 0, because the native side reads a byte per
            // entry and a managed bool array would not be marshaled that way by default.
            var isBits8 = new byte[count];
            for (int i = 0; i < count; i++) isBits8[i] = isBits[i] ? (byte)1 : (byte)0;
            // Kept null and zero outside the try so the finally block can release whatever was
            // allocated, even when allocation fails partway.
            IntPtr[] ptrs = null;
            IntPtr arr = IntPtr.Zero;
            try
            {
                arr = AllocUtf8StringPointerArray(names, count, out ptrs);
                return KpCtx_CreateChannelsBatch(_ctx, ids, arr, isBits8, heights, count);
            }
            finally { FreeUtf8StringPointerArray(arr, ptrs); }
        }
        public bool RemoveChannel(int id) { EnsureCtx(); return KpCtx_RemoveChannel(_ctx, id); }
        public bool ClearAllChannels() { EnsureCtx(); return KpCtx_ClearAllChannels(_ctx); }
        public bool RenameChannel(int id, string newName)
        {
            // Same allocate, call and free pattern as CreateChannelWithId, applied to the new
            // name.
            EnsureCtx();
            IntPtr utf8 = AllocUtf8String(newName);
            try { return KpCtx_RenameChannel(_ctx, id, utf8); }
            finally { try { Marshal.FreeHGlobal(utf8); } catch { } }
        }

        public int GetChannelCount() { EnsureCtx(); return KpCtx_GetChannelCount(_ctx); }
        /// <summary>
        /// These ordering and insertion calls hand the array and count to native code unchanged.
        /// </summary>
        public bool SetChannelOrder(int[] ids, int count) { EnsureCtx(); return KpCtx_SetChannelOrder(_ctx, ids, count); }
        public bool InsertChannelsAfter(int anchorId, int[] ids, int count) { EnsureCtx(); return KpCtx_InsertChannelsAfter(_ctx, anchorId, ids, count); }
        public bool InsertVerticalChannelsAfter(int anchorId, int[] ids, int count) { EnsureCtx(); return KpCtx_InsertVerticalChannelsAfter(_ctx, anchorId, ids, count); }
        public bool InsertChannelsAtDropPoint(float clientX, float clientY, int[] ids, int count) { EnsureCtx(); return KpCtx_InsertChannelsAtDropPoint(_ctx, clientX, clientY, ids, count); }
        public int GetChannelOrder(int[] outIds, int capacity) { EnsureCtx(); return KpCtx_GetChannelOrder(_ctx, outIds, capacity); }
        public bool SetVerticalChannelOrder(int[] ids, int count) { EnsureCtx(); return KpCtx_SetVerticalChannelOrder(_ctx, ids, count); }
        public int GetVerticalChannelOrder(int[] outIds, int capacity) { EnsureCtx(); return KpCtx_GetVerticalChannelOrder(_ctx, outIds, capacity); }
        public bool GetAndClearVerticalOrderChanged() { EnsureCtx(); return KpCtx_GetAndClearVerticalOrderChanged(_ctx); }
        public bool SetVerticalDragSelection(int[] ids, int count) { EnsureCtx(); return KpCtx_SetVerticalDragSelection(_ctx, ids, count); }
        public bool SetChannelHeightWeight(int id, float weight) { EnsureCtx(); return KpCtx_SetChannelHeightWeight(_ctx, id, weight); }
        public bool SetChannelVerticalWidth(int id, float width) { EnsureCtx(); return KpCtx_SetChannelVerticalWidth(_ctx, id, width); }
        public bool GetChannelVerticalWidth(int id, out float width) { EnsureCtx(); return KpCtx_GetChannelVerticalWidth(_ctx, id, out width); }
        public bool GetAndClearVerticalWidthChanged(out int id, out float width) { EnsureCtx(); return KpCtx_GetAndClearVerticalWidthChanged(_ctx, out id, out width); }
        public bool SetOnlyChannelsVisible(int[] ids, int count)
        {
            EnsureCtx();
            // A null array or non-positive count turns into an empty list passed as null with zero
            // length, rather than returning false.
            if (ids == null || count <= 0)
            {
                return KpCtx_SetOnlyChannelsVisible(_ctx, null, 0);
            }
            // Clamps to the array's length; for example, count 10 with a four-element array sends
            // only 4 ids.
            int n = Math.Min(count, ids.Length);
            return KpCtx_SetOnlyChannelsVisible(_ctx, ids, n);
        }
        public bool SetChannelIsBit(int id, bool isBit) { EnsureCtx(); return KpCtx_SetChannelIsBit(_ctx, id, isBit); }
        public bool GetChannelInfo(int id, StringBuilder nameBuf, int nameBufLen, out int capacity, out int count, out float heightWeight)
        {
            EnsureCtx();
            IntPtr buf = IntPtr.Zero;
            try
            {
                // At least one byte is allocated so a zero or negative nameBufLen still yields a
                // valid pointer, while native code is told the original nameBufLen.
                buf = Marshal.AllocHGlobal(Math.Max(1, nameBufLen));
                bool ok = KpCtx_GetChannelInfo(_ctx, id, buf, nameBufLen, out capacity, out count, out heightWeight);
                // A null nameBuf is allowed; the name is then discarded but the out values and the
                // bool result are still returned.
                if (nameBuf != null)
                {
                    nameBuf.Clear();
                    // The buffer is cleared in every case and filled only on success, reading at
                    // most one byte less than the allocation; with nameBufLen 64 that is up to 63
                    // bytes, and with nameBufLen 0 the limit is 0.
                    if (ok) nameBuf.Append(ReadUtf8StringFromPtr(buf, Math.Max(1, nameBufLen) - 1));
                }
                return ok;
            }
            finally { try { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); } catch { } }
        }
        public void AddChannelSampleAt(int id, double epochSec, float value) { EnsureCtx(); KpCtx_AddChannelSampleAt(_ctx, id, epochSec, value); }
        public void AddChannelSamplesAt(int id, double[] epochSec, float[] values, int count)
        {
            EnsureCtx();
            // Null arrays or a non-positive count return silently, with no error and no native
            // call.
            if (epochSec == null || values == null || count <= 0) return;
            // Uses the smallest of count and both array lengths so neither array is read past its
            // end; for example, count 5 with five times and three values sends 3 samples.
            int n = Math.Min(count, Math.Min(epochSec.Length, values.Length));
            if (n <= 0) return;
            KpCtx_AddChannelSamplesAt(_ctx, id, epochSec, values, n);
        }
        public bool FitViewAll() { EnsureCtx(); return KpCtx_FitViewAll(_ctx); }
        public bool GetViewRange(out double t0, out double t1) { t0 = 0; t1 = 0; EnsureCtx(); return KpCtx_GetViewRange(_ctx, out t0, out t1); }
        public bool SetViewRange(double t0, double t1) { EnsureCtx(); return KpCtx_SetViewRange(_ctx, t0, t1); }
        /// <summary>
        /// Both flags are marshaled as single bytes; the two offsets are passed in seconds as
        /// given.
        /// </summary>
        public bool SetLiveScrollState(bool holdEnabled, bool followTail, double windowOffsetSec, double holdNowSec) { EnsureCtx(); return KpCtx_SetLiveScrollState(_ctx, holdEnabled, followTail, windowOffsetSec, holdNowSec); }
        public bool GetVisibleDataRange(out double minT, out double maxT) { minT = 0; maxT = 0; EnsureCtx(); return KpCtx_GetVisibleDataRange(_ctx, out minT, out maxT); }
        public bool GetAndClearPanChanged(out double t0, out double t1) { t0 = 0; t1 = 0; EnsureCtx(); return KpCtx_GetAndClearPanChanged(_ctx, out t0, out t1); }
        public int GetSelectedChannelId() { EnsureCtx(); return KpCtx_GetSelectedChannelId(_ctx); }
        public void SetSelectedChannelId(int id) { EnsureCtx(); KpCtx_SetSelectedChannelId(_ctx, id); }
        public void RequestCenterChannelInView(int id) { EnsureCtx(); KpCtx_RequestCenterChannelInView(_ctx, id); }
        /// <summary>
        /// Sets a library-wide default that does not need a context; zero or negative capacities
        /// are ignored without error.
        /// </summary>
        public void SetDefaultBufferCapacity(int capacity) { Touch(); if (capacity <= 0) return; Kp_SetDefaultChannelCapacity(capacity); }

        public string GetLoadStatusSummary() => GetLoadStatusSummaryInternal();
        /// <summary>
        /// The window handle and Win32 message parameters are passed through unchanged, and the
        /// bool result comes back from native code.
        /// </summary>
        public bool ForwardImGuiMouseMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam) { Touch(); EnsureCtx(); return KpCtx_ForwardImGuiMouseMessage(_ctx, hwnd, msg, wParam, lParam); }
        public void ResetImGuiMouseState() { Touch(); EnsureCtx(); KpCtx_ResetImGuiMouseState(_ctx); }
    }
}
