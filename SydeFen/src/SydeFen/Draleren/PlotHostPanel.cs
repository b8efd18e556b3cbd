using System;
using System.Windows.Forms;

namespace SydeFen.Draleren
{
    /// <summary>
    /// The panel whose handle the plot engine draws into: it renders the engine at the plot rate,
    /// forwards mouse messages to it (raising RawMouseDown/RawMouseUp first) and leaves painting to it.
    /// </summary>
    public class PlotHostPanel : Panel
    {
        /// <summary>
        /// The range 0x0200..0x020E covers the Win32 client mouse messages up to the horizontal
        /// wheel, so wheel input is forwarded as well.
        /// </summary>
        private const int WM_MOUSEFIRST = 0x0200, WM_MOUSELAST = 0x020E;
        private const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205, WM_MBUTTONDOWN = 0x0207, WM_MBUTTONUP = 0x0208;
        private readonly INativePlot _native;
        /// <summary>
        /// 1000 / 30 is integer division and gives a 33 ms tick, about 30 frames per second.
        /// </summary>
        private readonly Timer _renderTimer = new Timer { Interval = 1000 / PlotPanelManager.AutoRenderFps };

        public event Action<int, int> RawMouseDown;
        public event Action<int, int> RawMouseUp;

        public PlotHostPanel(INativePlot native)
        {
            _native = native;
            // Opaque and AllPaintingInWmPaint stop WinForms from erasing the background, so it
            // never paints over the frame the engine drew into this handle.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true);
            _renderTimer.Tick += (s, e) => { try { _native?.RenderPlot(); } catch { } };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Rendering runs only while a handle exists, so the engine is never asked to draw into
            // a destroyed window.
            _renderTimer.Start();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            _renderTimer.Stop();
            base.OnHandleDestroyed(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e) { }

        protected override void OnMouseLeave(EventArgs e)
        {
            try { _native?.ResetImGuiMouseState(); } catch { }
            base.OnMouseLeave(e);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg >= WM_MOUSEFIRST && m.Msg <= WM_MOUSELAST)
            {
                int lp = unchecked((int)(long)m.LParam);
                // The casts to short keep positions left of or above the client area negative. For
                // example, a low word of 0xFFFF gives -1.
                int x = (short)(lp & 0xFFFF), y = (short)((lp >> 16) & 0xFFFF);
                if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_MBUTTONDOWN) RawMouseDown?.Invoke(x, y);
                else if (m.Msg == WM_LBUTTONUP || m.Msg == WM_RBUTTONUP || m.Msg == WM_MBUTTONUP) RawMouseUp?.Invoke(x, y);
                try { _native?.ForwardImGuiMouseMessage(Handle, (uint)m.Msg, m.WParam, m.LParam); } catch { }
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _renderTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
