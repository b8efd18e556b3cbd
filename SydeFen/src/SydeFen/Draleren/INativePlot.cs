using System;
using System.Text;

namespace SydeFen.Draleren
{
    /// <summary>
    /// Wraps the native plot engine attached to a window handle; InitializePlot must succeed before
    /// other calls.
    /// </summary>
    public interface INativePlot
    {
        bool InitializePlot(IntPtr hwnd);
        void ResizePlot(int w, int h);
        void ShutdownPlot();
        void RenderPlot();

        bool SetPlotOrientation(PlotOrientation orientation);
        PlotOrientation GetPlotOrientation();

        // Vertical mode from buttom to top.
        // direction? LatestAtTop엔 가장 오랜된 데이타가 buttom쪽에 위치한다.
        bool SetVerticalTimeDirection(VerticalTimeDirection direction);
        VerticalTimeDirection GetVerticalTimeDirection();

        int CreateChannelWithId(int id, string name);
        /// <summary>
        /// Parallel arrays; count sets how many entries are read from each.
        /// </summary>
        bool CreateChannelsBatch(int[] ids, string[] names, bool[] isBits, float[] heights, int count);
        bool RemoveChannel(int id);
        bool ClearAllChannels();
        bool RenameChannel(int id, string newName);
        int GetChannelCount();
        // 지정된 인덱스에 채널을 이동(모든 채널 id를 제공)
        bool SetChannelOrder(int[] ids, int count);
        // Insert one or more channels after the given anchorId in the plot's visual order.
        // If anchorId == -1 then channels are inserted at the front.
        bool InsertChannelsAfter(int anchorId, int[] ids, int count);
        // Vertical-mode-specific insert/order operations.
        bool InsertVerticalChannelsAfter(int anchorId, int[] ids, int count);
        bool InsertChannelsAtDropPoint(float clientX, float clientY, int[] ids, int count);
        // 플롯의 현재 순서대로 채널 id를 읽어온다(배열 크기 제공)
        int GetChannelOrder(int[] outIds, int capacity);
        // 세로 모드에서만 적용되는 채널 순서 설정(가로 순서와 독립)
        bool SetVerticalChannelOrder(int[] ids, int count);
        // 현재 세로 모드에서의 순서를 읽어옴
        int GetVerticalChannelOrder(int[] outIds, int capacity);
        // 세로 순서 변경 이벤트 확인
        bool GetAndClearVerticalOrderChanged();
        // 세로 드래그 선택 배치
        bool SetVerticalDragSelection(int[] ids, int count);
        // Height weight control for plot layout.
        bool SetChannelHeightWeight(int id, float weight);
        // 플롯의 폭 제어 (세로 모드에서만 유의미)
        bool SetChannelVerticalWidth(int id, float width);
        bool GetChannelVerticalWidth(int id, out float width);
        bool GetAndClearVerticalWidthChanged(out int id, out float width);
        // 지정된 ID만 보이도록 설정 (다중 범위 지원)
        bool SetOnlyChannelsVisible(int[] ids, int count);
        /// <summary>
        /// nameBuf must hold at least nameBufLen characters.
        /// </summary>
        bool GetChannelInfo(int id, StringBuilder nameBuf, int nameBufLen, out int capacity, out int count, out float heightWeight);
        void AddChannelSampleAt(int id, double epochSec, float value);
        /// <summary>
        /// epochSec and values are parallel arrays of at least count entries; times are epoch
        /// seconds.
        /// </summary>
        void AddChannelSamplesAt(int id, double[] epochSec, float[] values, int count);
        // Forward a Windows mouse event (converted) into the plot's ImGui IO.
        bool ForwardImGuiMouseMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        void ResetImGuiMouseState();
        string GetLoadStatusSummary();
        bool SetChannelIsBit(int id, bool isBit);
        bool FitViewAll();
        bool GetViewRange(out double t0, out double t1);
        bool SetViewRange(double t0, double t1);
        /// <summary>
        /// Holding, tail-following and offsets together decide what the live view shows.
        /// </summary>
        bool SetLiveScrollState(bool holdEnabled, bool followTail, double windowOffsetSec, double holdNowSec);
        bool GetVisibleDataRange(out double minT, out double maxT);
        bool GetAndClearPanChanged(out double t0, out double t1);
        int GetSelectedChannelId();
        void SetSelectedChannelId(int id);
        void RequestCenterChannelInView(int id);
        void SetDefaultBufferCapacity(int capacity);
    }

    /// <summary>
    /// Values are explicit, possibly because they cross the native boundary; keep them stable.
    /// </summary>
    public enum PlotOrientation
    {
        HorizontalTrend = 0,
        VerticalRecorder = 1
    }

    // Controls the order of samples in vertical orientation.
    // LatestAtTop: older→buttom, newer→top
    // LatestAtBottom: older→top, newer→bottom
    public enum VerticalTimeDirection
    {
        LatestAtTop = 0,
        LatestAtBottom = 1
    }

    /// <summary>
    /// How a register value is shown: unsigned, signed 16-bit, or as a bit.
    /// </summary>
    public enum ViewMode
    {
        UInt16 = 0,
        Int16 = 1,
        Bit = 2
    }
}
