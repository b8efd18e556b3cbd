/*
 * Drives one plot tab. It lays out a checkable channel list beside a native plot panel and keeps a
 * ChannelMeta record for each channel id from 1 to ChannelConstants.MaxChannels. It also holds
 * managed copies of the native horizontal and vertical orders. The instance name picks the mode:
 * "online" polls PLC words on a PrecisePeriodicRunner and plots converted values, while "history"
 * fills channels from FileController queries and saves to a per-database state store. The
 * constructor builds the controls, and the plot panel's first handle creation initializes the
 * native plot, drains enables queued before it, and schedules a restore outside history. User
 * actions mostly end in SaveConfigNow, which _suspendStateSave blocks during restores.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text;
using MelsecMcProtocolLibrary;
using static MelsecMcProtocolLibrary.McProtocol;
using static MelsecMcProtocolLibrary.McProtocol.Type3E_4E_Base;
using SydeFen.Config;
using PlcDeviceUserControl;
using Timer = System.Windows.Forms.Timer;

namespace SydeFen.Draleren
{
    // Left panel toggling is handled by SplitPanelToggleController
    public sealed class PlotPanelManager : IDisposable
    {
        // toggle controller replacing local split button management
        private LibrarySplitPanel.SplitPanelToggleController _splitToggleController = null;

        /// <summary>
        /// Container that receives the split layout. Its handle creation, layout and size events
        /// drive native resizing, and its owning form parents the edit dialog and the wait box.
        /// </summary>
        private readonly Control _host;
        /// <summary>
        /// Compared case-insensitively with "online" and "history" by IsOnline and IsHistory. A
        /// null name becomes "default", which matches neither, so that instance uses
        /// channels.shared.xml, never samples and never backfills.
        /// </summary>
        private readonly string _instanceName;
        /// <summary>
        /// Native plot bridge. Most calls on it are wrapped in try/catch and made only once
        /// IsInitialized is true and the plot panel has a handle.
        /// </summary>
        private readonly INativePlot _native;

        /// <summary>
        /// Managed copy of the horizontal plot order. It is refreshed from _native.GetChannelOrder
        /// before saves and after inserts and reorders. Each access in this class locks the list
        /// itself.
        /// </summary>
        private readonly List<int> _plotOrderIds = new List<int>();
        /// <summary>
        /// Managed copy of the vertical recorder order, kept apart from the horizontal one because
        /// the native plot has a separate vertical order. It is saved as VerticalPlotOrder.
        /// </summary>
        private readonly List<int> _verticalPlotOrderIds = new List<int>();
        /// <summary>
        /// Row order of the left channel list, persisted as dto.Order. RefreshChannelList lists
        /// these ids first and then appends the remaining ids in ascending order.
        /// </summary>
        private readonly List<int> _channelListOrderIds = new List<int>();
        /// <summary>
        /// Group names remembered between saves, so groups missing from a transient order-list
        /// rebuild are not dropped. It is cleared when the state database changes or when a reload
        /// clears all channels.
        /// </summary>
        private readonly List<string> _groupOrderSnapshot = new List<string>();
        /// <summary>
        /// Defaults until RestorePersistedUiState applies the saved values. InitializeNativePlot
        /// pushes the current values to the native plot once it exists.
        /// </summary>
        private PlotOrientation _plotOrientation = PlotOrientation.HorizontalTrend;
        private VerticalTimeDirection _verticalTimeDirection = VerticalTimeDirection.LatestAtTop;

        internal const int AutoRenderFps = 30;
        /// <summary>
        /// Last client size sent to ResizePlot. DoResizeIfChanged compares against these, so
        /// repeated Layout and Resize events do not resend an unchanged size.
        /// </summary>
        private int _lastW;
        private int _lastH;

        private SplitContainer _split;
        /// <summary>
        /// Legacy toggle button. RemoveLegacyToggleButtonIfAny detaches it and sets the field to
        /// null while the layout is built, because SplitPanelToggleController provides the toggle.
        /// </summary>
        private Button _btnToggleLeft = new Button();
        private ListView _listView;
        private ListViewHandler _listHandler = null;
        private ToolStrip _toolStrip = null;
        private CheckBox _verticalRecorderToggle = null;

        private bool _leftCollapsed = false;
        /// <summary>
        /// Splitter distance used when the left panel is expanded again. It is saved as
        /// SplitterDistance while Panel1 is collapsed. The toggle controller's
        /// LastExpandedDistanceChanged updates it only while Panel1 is expanded.
        /// </summary>
        private int _lastExpandedDistance = 240;
        /// <summary>
        /// Period in milliseconds handed to PrecisePeriodicRunner. SetSamplingIntervalMs keeps it
        /// within MinSamplingIntervalMs..MaxSamplingIntervalMs.
        /// </summary>
        private int _samplingIntervalMs = 20;
        /// <summary>
        /// Trimmed state database path. GetStateStorageDbPath returns it only for the history
        /// instance, so online and shared instances pass a null database path to
        /// ChannelPersistence.
        /// </summary>
        private string _stateStorageDbPath = null;
        /// <summary>
        /// While true, the private SaveConfigNow returns before building anything. Restores and
        /// reloads set it so that the per-channel add and remove calls they make do not each write
        /// the configuration.
        /// </summary>
        private volatile bool _suspendStateSave = false;
        /// <summary>
        /// Set only through HistoryBackfillSuppressScope. While true, AddNewChannel does not queue
        /// a history backfill for channels it creates.
        /// </summary>
        private volatile bool _suppressHistoryBackfillOnChannelAdd = false;
        /// <summary>
        /// One-shot guard for RestoreSplitStateIfNeeded. ForceRestoreSplitState clears it to allow
        /// another restore.
        /// </summary>
        private bool _restoredSplitState = false;
        /// <summary>
        /// One-shot timer started by ScheduleDelayedRestore. On its first tick it stops, disposes
        /// itself and clears this field.
        /// </summary>
        private Timer _delayedRestoreTimer = null;
        /// <summary>
        /// Debounce timer that pushes the native selected channel into the list shortly after a
        /// mouse-up.
        /// </summary>
        private Timer _plotSelectionSyncTimer = null;
        /// <summary>
        /// Polls the native vertical-width change flag after a mouse-up. The retry counter below
        /// limits polling to 10 ticks of 80 ms.
        /// </summary>
        private Timer _verticalWidthPersistTimer = null;
        private int _verticalWidthPersistRetries = 0;
        /// <summary>
        /// Polls the native vertical-order and time-direction change flags after a mouse-up, with
        /// the same 10-tick limit held in _verticalOrderPersistRetries.
        /// </summary>
        private Timer _verticalOrderPersistTimer = null;
        private int _verticalOrderPersistRetries = 0;
        // Precise periodic runner for online sampling (auto-retune + drift correction)
        private PrecisePeriodicRunner _preciseSampler = null;
        /// <summary>
        /// Bounds applied by SetSamplingIntervalMs. A request of 5 ms becomes 20 ms and a request
        /// of 400000 ms becomes 300000 ms.
        /// </summary>
        public const int MinSamplingIntervalMs = 20;
        public const int MaxSamplingIntervalMs = 300000;

        /// <summary>
        /// Starts true, so the first online sampling tick rebuilds the address cache. Channel list
        /// refreshes and active-set changes set it again. A sampling tick that finds it set pauses
        /// and posts a rebuild to the UI thread instead of reading.
        /// </summary>
        private bool _addrCacheDirty = true;
        /// <summary>
        /// Parallel lists filled by RebuildAddressCache; entry i of each belongs to the same active
        /// channel. DoSampleOnceAsync pairs the id and address lists by index, so they must stay
        /// the same length.
        /// </summary>
        private readonly List<int> _addrCacheIds = new List<int>();
        private readonly List<string> _addrCacheAddrs = new List<string>();
        private readonly List<int> _addrCacheItemIndex = new List<int>();

        /// <summary>
        /// Gates ItemCheck handling. RefreshChannelList opens a bulk scope on it, and programmatic
        /// checks are let through one at a time with AllowOneProgrammaticToggle.
        /// </summary>
        private readonly ItemCheckGate _itemCheckGate = new ItemCheckGate();

        /// <summary>
        /// Per-channel metadata indexed by id - 1. The constructor fills every slot, so code
        /// indexing it expects non-null entries.
        /// </summary>
        private readonly ChannelMeta[] _channels = new ChannelMeta[ChannelConstants.MaxChannels];

        // Column width persistence (channels list + order list)
        private readonly LibListViewDataGridColumnSizer.ListViewColumnRestorer _channelsColumnsRestorer = new LibListViewDataGridColumnSizer.ListViewColumnRestorer();
        /// <summary>
        /// These two restorers capture and restore the header texts and widths of the channel list
        /// and the order list. RestorePersistedUiState feeds them saved values, and SaveConfigNow
        /// writes the current widths.
        /// </summary>
        private readonly LibListViewDataGridColumnSizer.ListViewColumnRestorer _orderColumnsRestorer = new LibListViewDataGridColumnSizer.ListViewColumnRestorer();

        /// <summary>
        /// Channel ids whose enable arrived before the native plot was ready. AddNewChannel queues
        /// each id at most once, and DrainPendingEnables replays them in arrival order. Access is
        /// locked on the queue.
        /// </summary>
        private readonly Queue<int> _pendingEnable = new Queue<int>();
        /// <summary>
        /// Ids this manager created natively. IsChannelPresent falls back to this set when
        /// GetChannelInfo fails, and the set is cleared when the native plot is initialized or the
        /// manager is disposed.
        /// </summary>
        private readonly HashSet<int> _knownNativeChannels = new HashSet<int>();

        /// <summary>
        /// Columns are located by header text through FindColumnIndexByHeader, with -1 passed as
        /// the fallback index for this header.
        /// </summary>
        private const string ViewColumnHeader = "View";

        /// <summary>
        /// Drop-down editor for the View column. Its item list and its commit handler are set up in
        /// CreateLayoutWithListAndPlot.
        /// </summary>
        private ComboBoxOnListView _viewComboHelper = null;

        /// <summary>
        /// Names of MelsecDeviceEnum. The address normalizers use them to recognize a one- or
        /// two-character device prefix.
        /// </summary>
        private static readonly HashSet<string> _melsecDeviceNames = new HashSet<string>(
            Enum.GetNames(typeof(MelsecDeviceEnum)));

        /// <summary>
        /// Melsec PLC UserControl property
        /// </summary>
        // MelsecDriverUC instance (singleton guaranteed by FormPlcDialog.Current)
        private PlcDeviceUserControl.MelsecDriverUC _melsecUC = null;

        // observer pattern support: keep track of all active managers so that
        // per-panel modifications can trigger propagation elsewhere as needed.
        // (uses WeakReference so callers don't need to detach explicitly)
        private static readonly List<WeakReference<PlotPanelManager>> _instances =
            new List<WeakReference<PlotPanelManager>>();

        // optional provider for history end time (set only by the history tab)
        private Func<double?> _historyEndTimeSecProvider = null;
        /// <summary>
        /// Installed by the history tab. History backfill is skipped until this provider returns a
        /// finite end time in seconds.
        /// </summary>
        internal void SetHistoryEndTimeProvider(Func<double?> provider) { _historyEndTimeSecProvider = provider; }

        public PlotHostPanel Panel { get; private set; }
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// True outside history. In history, it is true for every id until
        /// ApplyHistoryDataChannelSet sets the visible set, and afterwards true only for ids in
        /// that set.
        /// </summary>
        internal bool ShouldDisplayChannelInList(int id) { return !IsHistory || _historyVisibleChannelIds == null || _historyVisibleChannelIds.Contains(id); }
        private bool IsHistory { get { return string.Equals(_instanceName, "history", StringComparison.OrdinalIgnoreCase); } }
        private bool IsOnline { get { return string.Equals(_instanceName, "online", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Database key and state signature of the last history save. A history save whose key and
        /// signature both match is skipped.
        /// </summary>
        private string _lastHistorySaveDbPath = null;
        private string _lastHistorySaveSignature = null;
        /// <summary>
        /// Re-entry guard for the history branch of the public SaveConfigNow. It is cleared in a
        /// finally block after the synchronous save.
        /// </summary>
        private bool _historySaveQueued = false;
        /// <summary>
        /// True while a BeginInvoke that drains _historyBackfillQueuedIds is pending, so a burst of
        /// enqueues produces a single dispatch. It is guarded by _historyBackfillQueueSync.
        /// </summary>
        private bool _historyBackfillDispatchQueued = false;
        /// <summary>
        /// Plot id that new channels are inserted after when no explicit anchor is given; -1 means
        /// none. Adds, drops, reorders and the startup top-plot selection update it.
        /// </summary>
        private volatile int _lastInsertionAnchorPlotId = -1;
        /// <summary>
        /// UTC milliseconds of the last accepted online sample, 0 when there is none. It is read
        /// and written with Interlocked because DoSampleOnceAsync continues after
        /// ConfigureAwait(false) on an arbitrary thread.
        /// </summary>
        private long _lastOnlineSampleUtcMs = 0;
        /// <summary>
        /// Pause/resume pair for online live scrolling. The waiting flag is set when sampling
        /// pauses, and the live flag is set once a successful sample has switched the plot back to
        /// following the tail.
        /// </summary>
        private bool _onlineSamplingWaitingForRuntime = false;
        private bool _onlineLiveScrollActive = false;
        /// <summary>
        /// Limits the SetLiveScrollState failure warning to one log entry per manager.
        /// </summary>
        private bool _loggedLiveScrollStateFailure = false;
        /// <summary>
        /// When true, AddNewChannel does not place new channels next to the current selection. Drop
        /// handling and auto-load set it because they control placement themselves.
        /// </summary>
        private bool _suppressAutoInsertBySelection = false;
        /// <summary>
        /// Null until ApplyHistoryDataChannelSet runs; afterwards it holds the ids the history list
        /// shows.
        /// </summary>
        private HashSet<int> _historyVisibleChannelIds = null;
        /// <summary>
        /// Sorted id signature of the channel set last rebuilt by ApplyHistoryDataChannelSet, for
        /// example "2|5|9". A request with an equal signature skips the rebuild.
        /// </summary>
        private string _historyAppliedStructureSignature = null;
        /// <summary>
        /// Set through SetHistoryStateSaveEnabled. When it is false, the history instance skips
        /// every write in the private SaveConfigNow.
        /// </summary>
        private bool _historyStateSaveEnabled = true;
        /// <summary>
        /// The last skip reason, and the reason-plus-database key last logged. The key lets
        /// LogHistorySaveSkipReason write a repeated reason only once.
        /// </summary>
        private string _lastHistorySaveSkipReason = string.Empty;
        private string _lastHistorySaveSkipLogKey = string.Empty;
        /// <summary>
        /// Until this UTC time, the private SaveConfigNow does not re-read the plot order from
        /// native. MinValue leaves refreshing on.
        /// </summary>
        private DateTime _preferManagedPlotOrderUntilUtc = DateTime.MinValue;
        private readonly object _historyBackfillQueueSync = new object();
        private readonly HashSet<int> _historyBackfillQueuedIds = new HashSet<int>();
        /// <summary>
        /// Online-only feed entries keyed by channel id. StartFeedForChannel adds entries, and
        /// RemoveChannel, TryClearAllChannelsBatch and StopAllFeeds remove them.
        /// </summary>
        private readonly Dictionary<int, ChannelFeed> _feeds = new Dictionary<int, ChannelFeed>();
        /// <summary>
        /// Alternates the Fn of new feeds: an even count gets Math.Sin and an odd count gets
        /// Math.Cos.
        /// </summary>
        private int _feedAssignIndex = 0;
        /// <summary>
        /// Last plot id known to be selected in the chart, -1 for none.
        /// </summary>
        private volatile int _selectedRenderedPlotId = -1;
        /// <summary>
        /// Set by SetHistoryQueryBusy. While it is true in history, saves, dropped-channel
        /// additions and new-channel backfills are skipped.
        /// </summary>
        private volatile bool _historyQueryBusy = false;

        /// <summary>
        /// Rejects NaN and both infinities, so the time ranges used for queries and refills are
        /// real numbers.
        /// </summary>
        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>
        /// Single-id convenience wrapper. Exceptions are swallowed, so callers running from UI
        /// events cannot fail here.
        /// </summary>
        internal void BackfillHistoryForChannel(int id)
        {
            try { BackfillHistoryForChannels(new int[] { id }); } catch { }
        }

        /// <summary>
        /// Loads stored samples for the given history channels and appends them to the native plot.
        /// It needs a history instance, an initialized plot and an end time from the provider. The
        /// query spans the native view range when that range is valid; otherwise it covers the year
        /// before the end time, with at most 2000 samples per channel. Before appending, it
        /// enlarges the default buffer once to the largest result plus 64, recreates the target
        /// buffers, and then restores the two channel orders that recreation disturbs.
        /// </summary>
        internal void BackfillHistoryForChannels(IReadOnlyList<int> ids)
        {
            try
            {
                if (!IsHistory) return;
                if (!(IsInitialized && Panel != null && Panel.IsHandleCreated)) return;
                if (ids == null || ids.Count == 0) return;

                // Valid, unique channel ids only
                var distinctIds = new List<int>();
                try
                {
                    for (int i = 0; i < ids.Count; i++)
                    {
                        int id = ids[i];
                        // Out-of-range and repeated ids are dropped while first-seen order is
                        // kept: [4, 0, 4, 7] becomes [4, 7].
                        if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                        if (!distinctIds.Contains(id)) distinctIds.Add(id);
                    }
                }
                catch { }
                if (distinctIds.Count == 0) return;

                // end = provider-now (preferred) else local now
                double endSec;
                // Local Unix time in seconds. It is only a placeholder end value; without a
                // provider value, hasEnd stays false and the method returns below.
                double nowSec = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 0.001;
                endSec = nowSec;
                bool hasEnd = false;
                try
                {
                    // A throwing provider is treated like a missing one.
                    var endOpt = _historyEndTimeSecProvider != null ? _historyEndTimeSecProvider() : null;
                    if (endOpt.HasValue && IsFinite(endOpt.Value))
                    {
                        endSec = endOpt.Value;
                        hasEnd = true;
                    }
                }
                catch
                {
                    hasEnd = false;
                    endSec = nowSec;
                }
                // Without an end time from the provider there is no backfill, so history data is
                // never loaded against the local clock.
                if (!hasEnd)
                {
                    try { LogLibrary.Klog.Info($"[History] Backfill skip: ids={distinctIds.Count}, end time not ready.", nameof(BackfillHistoryForChannels)); } catch { }
                    return;
                }

                var byChannel = new Dictionary<int, List<FileController.Sample>>();
                try
                {
                    // Query range = current native view range (if valid), else 1 year wide to preserve original wide span.
                    double fromSec = endSec - (365.0 * 24.0 * 3600.0);
                    // 365 days are 31,536,000 seconds. With no valid view range, the query covers
                    // one year ending at the provider time and is capped at 2000 samples per
                    // channel.
                    int maxSamples = 2000;

                    try
                    {
                        double viewFrom, viewTo;
                        // A valid, increasing view range replaces both ends and lifts the cap
                        // (maxSamples 0), so only the visible span is loaded, in full.
                        if (_native != null && _native.GetViewRange(out viewFrom, out viewTo) && IsFinite(viewFrom) && IsFinite(viewTo) && viewTo > viewFrom)
                        {
                            fromSec = viewFrom;
                            endSec = viewTo;
                            // Visible-data-only backfill: do not force a max-sample cap here.
                            maxSamples = 0;
                        }
                    }
                    catch { }

                    // Per-channel downsampling disabled: keep every sample.
                    byChannel = FileController.Instance.QuerySamplesBlock(distinctIds, fromSec, endSec, maxSamples, keepLatestWithinRange: true);
                }
                catch
                {
                    byChannel = new Dictionary<int, List<FileController.Sample>>();
                }

                // Ensure native front buffer has enough capacity ONCE (avoid per-channel RecreateChannelBuffer).
                try
                {
                    int maxCount = 0;
                    // The largest per-channel result sizes the native buffer: a largest result of
                    // 1500 samples gives a default capacity of 1564.
                    foreach (var kv in byChannel)
                    {
                        int c = (kv.Value != null) ? kv.Value.Count : 0;
                        if (c > maxCount) maxCount = c;
                    }
                    if (maxCount > 0)
                    {
                        int desiredFront = maxCount + 64; // small headroom
                        if (desiredFront > 0) _native.SetDefaultBufferCapacity(desiredFront);

                        // Recreating channels can change the displayed order, so it is captured here and reapplied afterwards.
                        int[] orderBefore = GetNativeChannelOrderSnapshot();
                        var verticalBefore = new int[ChannelConstants.MaxChannels];
                        int verticalCount = 0;
                        try { verticalCount = _native.GetVerticalChannelOrder(verticalBefore, verticalBefore.Length); } catch { verticalCount = 0; }

                        // Keep per-channel productive buffers capacity-aligned (create/remove allocations).
                        for (int i = 0; i < distinctIds.Count; i++)
                        {
                            int id2 = distinctIds[i];
                            if (id2 < 1 || id2 > ChannelConstants.MaxChannels) continue;
                            // Only channels that are both desired-active and present natively are
                            // recreated, so inactive ids in the request get no fresh buffer.
                            if (!GetDesiredActive(id2)) continue;
                            if (!IsChannelPresent(id2)) continue;
                            RecreateChannelBuffer(id2);
                        }

                        // Restoring an empty snapshot is skipped, which leaves the order native
                        // produced.
                        try { if (orderBefore != null && orderBefore.Length > 0) ApplyChannelOrder(orderBefore); } catch { }
                        try { if (verticalCount > 0) ApplyVerticalChannelOrder(verticalBefore.Take(Math.Min(verticalCount, verticalBefore.Length)).ToArray()); } catch { }
                    }
                }
                catch { }

                for (int k = 0; k < distinctIds.Count; k++)
                {
                    int id = distinctIds[k];
                    List<FileController.Sample> samples;
                    // Missing, null or empty results are logged and skipped; the remaining
                    // channels continue.
                    if (!(byChannel.TryGetValue(id, out samples) && samples != null) || samples.Count == 0)
                    {
                        try { LogLibrary.Klog.Info($"[History] Backfill: id={id}, no samples in range (endSec={endSec})", nameof(BackfillHistoryForChannels)); } catch { }
                        continue;
                    }

                    // The channel's current view mode converts each stored raw value, so a channel
                    // in Int16 mode plots a stored 65535 as -1.
                    var mode = _channels[id - 1].Mode;

                    // Native batch add (fast path)
                    try
                    {
                        int n = samples.Count;
                        var times = new double[n];
                        var values = new float[n];
                        for (int i = 0; i < n; i++)
                        {
                            var sample = samples[i];
                            times[i] = sample.T;
                            values[i] = ConvertByViewMode(sample.V, mode);
                        }
                        // One native batch call per channel, after the values have been converted
                        // in managed code.
                        _native.AddChannelSamplesAt(id, times, values, n);
                    }
                    catch { }

                    try { LogLibrary.Klog.Info($"[History] Backfill: id={id}, samples={samples.Count}", nameof(BackfillHistoryForChannels)); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the control tree. A SplitContainer receives the channel ListView, which is handed
        /// to ListViewHandler, and its Panel2 gets the plot panel and the Vertical Recorder
        /// overlay. The method then wires drag-drop, mouse, handle and resize events and the
        /// splitter toggle controller. The initial SplitterDistance is max(260, host width / 4):
        /// 400 for a 1600-pixel host and 260 for an 800-pixel one. Panel is created here, so any
        /// later use of Panel depends on the constructor having run this.
        /// </summary>
        private void CreateLayoutWithListAndPlot()
        {
            // Create split container
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel1,
                SplitterWidth = 6,
                Panel1MinSize = 220,
                SplitterDistance = Math.Max(260, (_host.Width / 4))
            };
            try
            {
                // Allow dropping onto plot/chart area to add channel.
                _split.Panel2.AllowDrop = true;
            }
            catch { }

            _toolStrip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Dock = DockStyle.Top
            };
            // Set font for ToolStrip
            try { _toolStrip.Font = new Font("Segoe UI", 9f, FontStyle.Regular); } catch { }

            // Hidden on purpose (Import/Export removed from UI)
            _toolStrip.Visible = false;

            // Create ListView
            _listView = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                CheckBoxes = true,
                FullRowSelect = true,
                HideSelection = false
            };
            // Set font for ListView and headers
            try { _listView.Font = new Font("Segoe UI", 9f, FontStyle.Regular); } catch { }
            // Address is the third column (index 2), which is also the fallback index passed to
            // FindColumnIndexByHeader("Address", 2) elsewhere. The View column shows the channel's
            // ViewMode name.
            _listView.Columns.Add("ID", 60);
            _listView.Columns.Add("GroupName", 100);
            _listView.Columns.Add("Address", 120);
            _listView.Columns.Add(ViewColumnHeader, 90);
            _listView.Columns.Add("Description", 220);

            // Attach persistence for channel columns (header text/width)
            try { _channelsColumnsRestorer.Attach(_listView, null); } catch { }

            // Created with column -1 and then pointed at the column found by the View header text.
            _viewComboHelper = new ComboBoxOnListView(_listView, -1, Enum.GetNames(typeof(ViewMode)));
            try { _viewComboHelper.SetColumnIndex(_listView.FindColumnIndexByHeader(ViewColumnHeader, -1)); } catch { }


            // The choices depend on the row's address. A bit address offers only Bit; any other
            // address offers every ViewMode name except Bit. If that fails, the same non-Bit list
            // is tried again, and the last resort offers UInt16 and Int16.
            _viewComboHelper.ItemsProvider = (it) =>
            {
                try
                {
                    var names = Enum.GetNames(typeof(ViewMode));
                    int addrIdx = _listView.FindColumnIndexByHeader("Address", 2);
                    string addr = null;
                    try { if (addrIdx >= 0 && it != null && it.SubItems.Count > addrIdx) addr = it.SubItems[addrIdx].Text; } catch { }
                    bool isBit = false;
                    try { isBit = IsBitAddress(addr); } catch { isBit = false; }
                    if (isBit) return new[] { ViewMode.Bit.ToString() };

                    // Non-bit: exclude Bit mode from the combo list
                    return names.Where(n => !string.Equals(n, ViewMode.Bit.ToString(), StringComparison.Ordinal)).ToArray();
                }
                catch
                {
                    try
                    {
                        return Enum.GetNames(typeof(ViewMode))
                            .Where(n => !string.Equals(n, ViewMode.Bit.ToString(), StringComparison.Ordinal))
                            .ToArray();
                    }
                    catch { return new[] { ViewMode.UInt16.ToString(), ViewMode.Int16.ToString() }; }
                }
            };
            // Commits a drop-down choice. Unparsable text becomes UInt16, and a bit address forces
            // Bit. SetChannelViewMode then applies, refreshes and saves, and may also turn Bit
            // into UInt16 for a word address. The cell is finally rewritten with the mode chosen
            // here.
            _viewComboHelper.SelectionCommitted += (ListViewItem item, int columnIndex, string selectedText) =>
            {
                try
                {
                    if (item == null) return;
                    int id = GetItemIdSafe(item);
                    if (id < 1 || id > ChannelConstants.MaxChannels) return;

                    ViewMode mode;
                    if (!Enum.TryParse<ViewMode>(selectedText, out mode)) mode = ViewMode.UInt16;

                    // Read PlcAddress from the row (since View column may not exist in UI list)
                    string addr = null;
                    try
                    {
                        int addrIdx = _listView.FindColumnIndexByHeader("Address", 2);
                        if (addrIdx >= 0 && item.SubItems.Count > addrIdx) addr = item.SubItems[addrIdx].Text;
                    }
                    catch { }

                    // Enforce: bit address is Bit-only; non-bit cannot be Bit
                    if (IsBitAddress(addr)) mode = ViewMode.Bit;
                    SetChannelViewMode(id, mode);
                    try
                    {
                        if (columnIndex >= 0 && columnIndex < item.SubItems.Count)
                            item.SubItems[columnIndex].Text = mode.ToString();
                    }
                    catch { }
                }
                catch { }
            };


            _listView.ItemChecked += (s, e) =>
            {
                // This event is used to toggle channel on/off
                // Handled in ListViewHandler
            };

            // Link the order list handler to the channel list
            _listHandler = new ListViewHandler(_listView, this);

            // Attach persistence for order columns (header text/width) AFTER ListViewHandler
            // has created its internal Order OLV child. This ensures restore reads from
            // _orderColumnsRestorer before handlers are bound, and capture is not overwritten.
            try
            {
                // The order list is reached through reflection on ListViewHandler, so it exists
                // only after the handler constructor above has built it.
                var olvOrder = GetOrderListView();
                if (olvOrder != null)
                {
                    _orderColumnsRestorer.Attach(olvOrder, null);
                }
            }
            catch { }

            // Create panel for plot
            Panel = new PlotHostPanel(_native)
            {
                Name = "plotPanel",
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BorderStyle = BorderStyle.None,
                AllowDrop = true
            };
            // Set font for Panel (in case controls inherit font)
            try { Panel.Font = new Font("Segoe UI", 9f, FontStyle.Regular); } catch { }

            // Overlay checkbox anchored to the top right of Panel2. Its checked state mirrors
            // _plotOrientation.
            _verticalRecorderToggle = new CheckBox
            {
                AutoSize = true,
                Text = "Vertical Recorder",
                BackColor = Color.FromArgb(32, 32, 32),
                ForeColor = Color.Gainsboro,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(8, 8)
            };
            // User toggles persist immediately. SetPlotOrientation writes Checked only when it
            // differs, which stops this event from re-entering.
            _verticalRecorderToggle.CheckedChanged += (s, e) =>
                SetPlotOrientation(_verticalRecorderToggle.Checked ? PlotOrientation.VerticalRecorder : PlotOrientation.HorizontalTrend, true);

            try
            {
                // Dropped channels are accepted on the plot panel, on Panel2 and on the host, all
                // through the same two handlers.
                Panel.DragEnter += OnPlotPanelDragEnter;
                Panel.DragDrop += OnPlotPanelDragDrop;

                // Mouse selection on the plot may change the selected channel; sync it to the ListView shortly after mouse up.
                Panel.RawMouseDown += (int x, int y) => SyncVerticalDragSelectionToNative();
                // After a mouse-up, three debounced tasks start. One syncs the list selection. The
                // other two, in vertical mode only, persist column-width changes and order or
                // time-direction changes flagged by the native plot.
                Panel.RawMouseUp += (int x, int y) =>
                {
                    ScheduleSyncSelectedChannelFromChartView();
                    SchedulePersistVerticalWidthChange();
                    SchedulePersistVerticalOrderChange();
                };

            }
            catch { }

            // Also allow drop on split panel2 region (empty right area).
            try
            {
                _split.Panel2.DragEnter += OnPlotPanelDragEnter;
                _split.Panel2.DragDrop += OnPlotPanelDragDrop;
            }
            catch { }

            // No local _btnToggleLeft in this configuration
            try { RemoveLegacyToggleButtonIfAny(); } catch { }

            // Runs on each handle creation of the plot panel. The IsInitialized check performs the
            // native init once, while a failed init is tried again on a later handle. History does
            // not schedule a restore here; it has to be restored by an explicit call such as
            // ReloadConfigurationFromStorage.
            Panel.HandleCreated += (s, e) =>
            {
                if (IsInitialized) return;
                // Ensure MelsecDriverUC is available before native plot init
                TryInitMelsecUC();
                InitializeNativePlot();

                // Restore persisted UI state after native plot is ready (skip for History — enableDB needs wait time)
                if (!IsHistory) ScheduleDelayedRestore(500);
            };
            // The native resize waits for init, but the toggle is repositioned on every resize.
            Panel.Resize += (s, e) =>
            {
                if (IsInitialized) DoResizeIfChanged(force: false);
                // Ensure toggle stays above visible plot area and centered over splitter
                UpdateToggleButtonPosition();
            };

            // Add to panel2 (plot area)
            _split.Panel2.Controls.Add(Panel);
            try { Panel.BringToFront(); } catch { }

            // Overlay Vertical Recorder toggle on top of plot area
            _split.Panel2.Controls.Add(_verticalRecorderToggle);
            try { _verticalRecorderToggle.BringToFront(); } catch { }

            // Add split to host
            _host.Controls.Add(_split);

            // Allow drop on host as fallback (e.g. drop near borders/toolstrip).
            try
            {
                _host.AllowDrop = true;
                _host.DragEnter += OnPlotPanelDragEnter;
                _host.DragDrop += OnPlotPanelDragDrop;
            }
            catch { }

            // Initialize toggle controller after variables are declared and assigned
            try
            {
                // The toggle controller owns collapse and expand. Its distance event keeps
                // _lastExpandedDistance current, so saves store the width to return to.
                _splitToggleController = new LibrarySplitPanel.SplitPanelToggleController(_split, _host);
                try
                {
                    _splitToggleController.LastExpandedDistanceChanged += (int dist) =>
                    {
                        try { if (!_split.Panel1Collapsed) _lastExpandedDistance = dist; } catch { }
                    };
                }
                catch { }
                try { RemoveLegacyToggleButtonIfAny(); } catch { }
                try { _splitToggleController?.UpdateButtonPosition(); } catch { }
            }
            catch { }
            try { _splitToggleController?.UpdateButtonPosition(); } catch { }
        }
        /// <summary>
        /// Shows the copy cursor only when the drag carries channel ids in a format
        /// TryGetDraggedChannelIds accepts.
        /// </summary>
        private void OnPlotPanelDragEnter(object sender, DragEventArgs e)
        {
            try
            {
                if (e == null) return;
                int[] dragged;
                e.Effect = TryGetDraggedChannelIds(e.Data, out dragged) ? DragDropEffects.Copy : DragDropEffects.None;
            }
            catch { }
        }
        private void OnPlotPanelDragDrop(object sender, DragEventArgs e)
        {
            try
            {
                if (e == null) return;
                int[] dragged;
                if (!TryGetDraggedChannelIds(e.Data, out dragged)) return;
                if (dragged == null || dragged.Length == 0) return;

                try
                {
                    LogLibrary.Klog.Info($"[ChannelDragDrop][Drop] instance='{_instanceName}', sender='{sender?.GetType().Name ?? "null"}', point=({e.X},{e.Y}), ids=({string.Join(",", dragged)})", nameof(OnPlotPanelDragDrop));
                }
                catch { }

                // e.X and e.Y are screen coordinates. TryAddChannelsByDropScreenPoint converts
                // them to plot client coordinates and rejects points outside the plot.
                try { TryAddChannelsByDropScreenPoint(dragged, new Point(e.X, e.Y)); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Extracts channel ids from drag data. Formats are tried in a fixed order, and the first
        /// that yields an id wins: the int[] "SydeFen.ChannelIds" list, the single
        /// "SydeFen.ChannelId", a boxed int, comma/semicolon/space-separated text, Unicode text,
        /// and finally a ListViewItem's int Tag or numeric Text. List formats drop out-of-range and
        /// repeated ids but keep their order. Single-id formats check only id &gt;= 1; the drop
        /// handler filters the upper bound later.
        /// </summary>
        private bool TryGetDraggedChannelIds(IDataObject data, out int[] ids)
        {
            ids = null;
            try
            {
                if (data == null) return false;

                // 1) Multi enumeration: display order preserved
                if (data.GetDataPresent("SydeFen.ChannelIds"))
                {
                    object v = data.GetData("SydeFen.ChannelIds");
                    int[] arr = v as int[];
                    if (arr != null && arr.Length > 0)
                    {
                        List<int> filtered = new List<int>();
                        for (int i = 0; i < arr.Length; i++)
                        {
                            int id = arr[i];
                            // Keeps first occurrences within range: [5, 0, 5, 3] becomes [5, 3].
                            if (id >= 1 && id <= ChannelConstants.MaxChannels && !filtered.Contains(id)) filtered.Add(id);
                        }
                        if (filtered.Count > 0)
                        {
                            ids = filtered.ToArray();
                            return true;
                        }
                    }
                }

                // 2) Single enumeration
                if (data.GetDataPresent("SydeFen.ChannelId"))
                {
                    object v = data.GetData("SydeFen.ChannelId");
                    if (v is int)
                    {
                        int id = (int)v;
                        if (id >= 1)
                        {
                            ids = new int[] { id };
                            return true;
                        }
                    }
                    // Non-int payloads are parsed from their string form, so a boxed "12" also
                    // works.
                    if (v != null)
                    {
                        int id;
                        if (int.TryParse(Convert.ToString(v), out id) && id >= 1)
                        {
                            ids = new int[] { id };
                            return true;
                        }
                    }
                }

                // 3) CF_INT fallback on some systems.
                try
                {
                    if (data.GetDataPresent(typeof(int)))
                    {
                        object v = data.GetData(typeof(int));
                        int id = -1;
                        if (v is int) id = (int)v;
                        else if (!int.TryParse(Convert.ToString(v), out id)) id = -1;
                        if (id >= 1)
                        {
                            ids = new int[] { id };
                            return true;
                        }
                    }
                }
                catch { }

                // 4) Text fallback (id list: CSV/semicolon)
                try
                {
                    string txt = Convert.ToString(data.GetData(DataFormats.Text));
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        var parsed = new List<int>();
                        // Text such as "3; 5,3 7" splits into 3, 5, 3 and 7 and yields [3, 5, 7].
                        string[] parts = txt.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < parts.Length; i++)
                        {
                            int id;
                            if (int.TryParse(parts[i].Trim(), out id) && id >= 1 && id <= ChannelConstants.MaxChannels && !parsed.Contains(id))
                                parsed.Add(id);
                        }
                        if (parsed.Count > 0)
                        {
                            ids = parsed.ToArray();
                            return true;
                        }
                    }
                }
                catch { }

                // 5) UnicodeText text fallback
                try
                {
                    string txt = Convert.ToString(data.GetData(DataFormats.UnicodeText));
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        var parsed = new List<int>();
                        string[] parts = txt.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < parts.Length; i++)
                        {
                            int id;
                            if (int.TryParse(parts[i].Trim(), out id) && id >= 1 && id <= ChannelConstants.MaxChannels && !parsed.Contains(id))
                                parsed.Add(id);
                        }
                        if (parsed.Count > 0)
                        {
                            ids = parsed.ToArray();
                            return true;
                        }
                    }
                }
                catch { }

                // 6) ListViewItem fallback (drag start can be a ListView item)
                try
                {
                    if (data.GetDataPresent(typeof(ListViewItem)))
                    {
                        var lvi = data.GetData(typeof(ListViewItem)) as ListViewItem;
                        object tag = lvi?.Tag;
                        // An int Tag wins; otherwise the item text is parsed, and -1 rejects the
                        // item.
                        int id = (tag is int) ? (int)tag : (int.TryParse(lvi?.Text, out var i) ? i : -1);
                        if (id >= 1)
                        {
                            ids = new int[] { id };
                            return true;
                        }
                    }
                }
                catch { }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sets a channel's view mode and propagates it. Bit is refused for a word address and
        /// becomes UInt16. The View cell in the channel list and the order row are updated, plotted
        /// data is rebuilt when the mode really changed, and the configuration is saved.
        /// </summary>
        internal void SetChannelViewMode(int idNumber, ViewMode mode)
        {
            try
            {
                if (idNumber < 1 || idNumber > ChannelConstants.MaxChannels) return;

                // Guard: non-bit must not keep Bit. If configured as Bit, coerce to UInt16.
                try
                {
                    var a = _channels[idNumber - 1]?.PlcAddress;
                    bool mIsBit = IsBitAddress(a);
                    if (!mIsBit && mode == ViewMode.Bit)
                    {
                        mode = ViewMode.UInt16;
                    }
                }
                catch { }

                // prev decides whether plotted data must be refilled; setting the same mode again
                // only rewrites text and saves.
                var prev = _channels[idNumber - 1].Mode;
                _channels[idNumber - 1].Mode = mode;

                // Update ListView View column (if present)
                try
                {
                    int viewIdx = _listView.FindColumnIndexByHeader(ViewColumnHeader, -1);
                    if (viewIdx >= 0)
                    {
                        for (int i = 0; i < _listView.Items.Count; i++)
                        {
                            var it = _listView.Items[i];
                            // Rows are matched by an int Tag, or by numeric item text when the tag
                            // is not an int.
                            int id = (it.Tag is int) ? (int)it.Tag : (int.TryParse(it.Text, out var t) ? t : -1);
                            if (id == idNumber)
                            {
                                if (it.SubItems.Count > viewIdx) it.SubItems[viewIdx].Text = mode.ToString();
                                break;
                            }
                        }
                    }
                }
                catch { }

                // Update order row if exists
                try { _listHandler?.UpdateOrderViewText(idNumber, mode.ToString()); } catch { }

                // If channel is active, refill buffer by time-range so changing the view mode does not keep stale plotted data.
                if (prev != mode)
                {
                    // Existing points were converted with the old mode, so the buffer is rebuilt
                    // and refilled from storage.
                    try { RefreshChannelForViewModeChange(idNumber); } catch { }
                }

                try { SaveConfigNow(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds one active channel's plotted data after a view-mode change. The native buffer
        /// is recreated, and the order list reapplies the current order. Data is then refilled from
        /// storage over the current plot range, up to 20000 samples. Without a range, history
        /// backfills instead and other instances refill the last 30 seconds, up to 4000 samples.
        /// </summary>
        private void RefreshChannelForViewModeChange(int idNumber)
        {
            try
            {
                if (idNumber < 1 || idNumber > ChannelConstants.MaxChannels) return;
                if (!_channels[idNumber - 1].DesiredActive) return;
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return;

                double fromSec, toSec;
                bool hasRange = TryGetCurrentPlotRange(out fromSec, out toSec);

                // If recreation fails, no refill happens.
                if (!RecreateChannelBuffer(idNumber)) return;

                // Recreating a channel can move it in the native order, so the list handler puts
                // the current order back.
                try { _listHandler?.ReapplyCurrentOrderToOwner(); } catch { }

                if (hasRange)
                {
                    RefillChannelFromStorage(idNumber, fromSec, toSec, 20000);
                    return;
                }

                if (IsHistory)
                {
                    BackfillHistoryForChannel(idNumber);
                    return;
                }

                double nowSec = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 0.001;
                RefillChannelFromStorage(idNumber, nowSec - 30.0, nowSec, 4000);
            }
            catch { }
        }

        /// <summary>
        /// Prefers the visible data range and falls back to the view range. The first finite pair
        /// wins and is swapped if reversed, so fromSec &lt;= toSec whenever it returns true.
        /// Callers use the values only on true.
        /// </summary>
        private bool TryGetCurrentPlotRange(out double fromSec, out double toSec)
        {
            fromSec = 0.0;
            toSec = 0.0;
            try
            {
                if (_native.GetVisibleDataRange(out fromSec, out toSec) && IsFinite(fromSec) && IsFinite(toSec))
                {
                    if (fromSec > toSec)
                    {
                        double t = fromSec;
                        fromSec = toSec;
                        toSec = t;
                    }
                    return true;
                }
            }
            catch { }

            try
            {
                if (_native.GetViewRange(out fromSec, out toSec) && IsFinite(fromSec) && IsFinite(toSec))
                {
                    if (fromSec > toSec)
                    {
                        double t = fromSec;
                        fromSec = toSec;
                        toSec = t;
                    }
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Appends one channel's stored raw samples in [fromSec, toSec] to the native plot,
        /// converted with the channel's view mode. The query result streams through a queue trimmed
        /// to maxSamples, so only the newest samples remain: 10000 stored samples with a cap of
        /// 4000 plot the last 4000. A cap of 0 or less becomes 1.
        /// </summary>
        private void RefillChannelFromStorage(int idNumber, double fromSec, double toSec, int maxSamples)
        {
            try
            {
                if (idNumber < 1 || idNumber > ChannelConstants.MaxChannels) return;
                if (!IsFinite(fromSec) || !IsFinite(toSec)) return;

                if (fromSec > toSec)
                {
                    double t = fromSec;
                    fromSec = toSec;
                    toSec = t;
                }

                if (maxSamples <= 0)
                {
                    maxSamples = 1;
                }

                // The initial capacity is capped at 4096, so a cap such as 20000 does not
                // preallocate that much.
                var q = new Queue<FileController.Sample>(Math.Min(maxSamples, 4096));
                foreach (var s in FileController.Instance.QuerySamples(idNumber, fromSec, toSec))
                {
                    q.Enqueue(s);
                    while (q.Count > maxSamples) q.Dequeue();
                }

                foreach (var s in q)
                {
                    // Points are added one at a time, and a failure on one point does not stop the
                    // rest.
                    try { _native.AddChannelSampleAt(idNumber, s.T, ConvertRawToViewValue(idNumber, s.V)); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the row's channel id from an int Tag or numeric text, else 0, which callers
        /// treat as out of range.
        /// </summary>
        private int GetItemIdSafe(ListViewItem it)
        {
            try
            {
                if (it == null) return 0;
                int id;
                if (it.Tag is int) return (int)it.Tag;
                if (int.TryParse(it.Text, out id)) return id;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Applies the saved splitter state once. A saved distance is raised to Panel1MinSize (220)
        /// and limited to the split width minus the 6-pixel splitter and another 50 pixels; with a
        /// 1000-pixel split, a saved 1200 becomes 944. The guard flag is set before loading, so a
        /// failed load is not retried until ForceRestoreSplitState clears it.
        /// </summary>
        private void RestoreSplitStateIfNeeded()
        {
            if (_restoredSplitState) return;
            _restoredSplitState = true;
            try
            {
                var dto = ChannelPersistence.Load(GetDefaultConfigPath(), GetStateStorageDbPath());
                if (dto != null)
                {
                    if (dto.Panel1Collapsed)
                    {
                        _split.Panel1Collapsed = true;
                        _leftCollapsed = true;
                    }
                    else
                    {
                        int dist = Math.Max(_split.Panel1MinSize, dto.SplitterDistance);
                        int maxAllowed = Math.Max(0, _split.Width - _split.SplitterWidth - 50);
                        if (dist > maxAllowed) dist = maxAllowed;
                        _split.Panel1Collapsed = false;
                        try { _split.SplitterDistance = dist; } catch { }
                        _leftCollapsed = false;
                        _lastExpandedDistance = dist;
                    }
                    UpdateToggleButtonPosition();
                }
            }
            catch { }
        }

        /// <summary>
        /// With a toggle controller, this only delegates. Otherwise it centres the legacy button on
        /// the splitter. With SplitterDistance 300, a 6-pixel splitter and a 24-pixel button, X is
        /// 300 + (6 - 24) / 2 = 291 within the split. When collapsed, the button sits at the left
        /// edge, and negative values clamp to 0. The null guard returns once the legacy button has
        /// been removed.
        /// </summary>
        private void UpdateToggleButtonPosition()
        {
            // If controller handles the toggle, delegate updates to it
            if (_splitToggleController != null)
            {
                try { _splitToggleController.UpdateButtonPosition(); } catch { }
                return;
            }
            if (_btnToggleLeft == null || _split == null) return;
            // Ensure button is parented to the host container to avoid cross-container LocationChanged interference
            if (_btnToggleLeft.Parent != _host)
            {
                try { _btnToggleLeft.Parent = _host; } catch { }
            }
            int splitterCenterX;
            if (_split.Panel1Collapsed)
            {
                // Place centered over the splitter gap left at the left edge.
                splitterCenterX = (_split.SplitterWidth - _btnToggleLeft.Width) / 2;
            }
            else
            {
                int splitterStartX = _split.SplitterDistance;
                splitterCenterX = splitterStartX + (_split.SplitterWidth - _btnToggleLeft.Width) / 2;
            }

            // Guard against negative positions on unexpected layouts
            if (splitterCenterX < 0) splitterCenterX = 0;

            int centerY = (_split.Height - _btnToggleLeft.Height) / 2;
            // Clamp Y to non-negative values.
            if (centerY < 0) centerY = 0;

            // Position button over split container.
            int btnX = _split.Left + splitterCenterX;
            int btnY = _split.Top + centerY; // Add split top to account for offset
            _btnToggleLeft.Location = new Point(btnX, btnY);
            _btnToggleLeft.Text = _split.Panel1Collapsed ? ">>" : "<<";
            _btnToggleLeft.BringToFront();
        }

        /// <summary>
        /// Collapses or expands Panel1 directly. It remembers the width before collapsing and
        /// restores it within the same limits as RestoreSplitStateIfNeeded, then repositions the
        /// toggle and resizes the plot.
        /// </summary>
        private void ToggleLeftPanel()
        {
            if (!_leftCollapsed)
            {
                // The remembered width is not allowed below Panel1MinSize.
                _lastExpandedDistance = Math.Max(_split.Panel1MinSize, _split.SplitterDistance);
                _split.Panel1Collapsed = true;
                _leftCollapsed = true;
            }
            else
            {
                _split.Panel1Collapsed = false;
                int dist = _lastExpandedDistance;
                // Same upper limit as the restore: split width minus splitter width minus 50,
                // never below 0.
                int maxAllowed = Math.Max(0, _split.Width - _split.SplitterWidth - 50);
                if (dist < _split.Panel1MinSize) dist = _split.Panel1MinSize;
                if (dist > maxAllowed) dist = maxAllowed;
                try { _split.SplitterDistance = dist; } catch { }
                _leftCollapsed = false;
            }
            UpdateToggleButtonPosition();
            ForceResizeIfInit();
        }

        // Ensure legacy button is removed if controller is active or not needed
        private void RemoveLegacyToggleButtonIfAny()
        {
            try
            {
                if (_btnToggleLeft != null)
                {
                    try { if (_btnToggleLeft.Parent != null) _btnToggleLeft.Parent.Controls.Remove(_btnToggleLeft); } catch { }
                    try { _btnToggleLeft.Visible = false; _btnToggleLeft.Enabled = false; _btnToggleLeft.Text = string.Empty; } catch { }
                    _btnToggleLeft = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Raised by EditChannelViaDialog after an accepted edit has been applied to the lists.
        /// </summary>
        public event EventHandler ChannelMetadataChanged;

        internal ListView GetIdListView()
        {
            return _listView;
        }

        /// <summary>
        /// Reads ListViewHandler's private _listViewByOrder field by reflection. It returns null
        /// before the handler exists or when the field cannot be read as an OrderListView.
        /// </summary>
        internal OrderListView GetOrderListView()
        {
            try
            {
                var fi = typeof(ListViewHandler).GetField("_listViewByOrder", BindingFlags.NonPublic | BindingFlags.Instance);
                return fi?.GetValue(_listHandler) as OrderListView;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns false, rather than throwing, for ids outside 1..MaxChannels.
        /// </summary>
        internal bool GetDesiredActive(int id)
        {
            try
            {
                if (id < 1 || id > ChannelConstants.MaxChannels) return false;
                return _channels[id - 1]?.DesiredActive ?? false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Classifies an address by its MELSEC device prefix. McProtocol.Utility.GetDeviceType
        /// extracts the prefix from the trimmed, upper-cased text, and DeviceHelpers.GetDeviceType
        /// names its class; only "BIT_DEVICE" counts. Blank input or an exception gives false, so
        /// an unrecognized address is treated as a word address.
        /// </summary>
        internal bool IsBitAddress(string input)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(input)) return false;
                // Use MELSEC prefix extraction to avoid treating "W1C0" as address prefix.
                string pfx = null;
                try { pfx = MelsecMcProtocolLibrary.McProtocol.Utility.GetDeviceType(input.Trim().ToUpperInvariant()); }
                catch { pfx = null; }
                // A missing prefix is passed as an empty string rather than null.
                string t = MelsecMcProtocolLibrary.DeviceHelpers.GetDeviceType(string.Empty, pfx ?? string.Empty);
                return string.Equals(t, "BIT_DEVICE", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Turns a channel off. It clears DesiredActive; online, it also marks the address cache
        /// dirty and notifies recording when an active channel goes off. It keeps the native height
        /// weight in the metadata, drops the feed, and removes the native channel and both managed
        /// order entries. It then reports Unchecked through e, resyncs the list checks and saves.
        /// Managed state is updated even when the native plot is not ready.
        /// </summary>
        internal void RemoveChannel(int id, ref ItemCheckEventArgs e)
        {
            bool wasActive = false;
            try { wasActive = (id >= 1 && id <= ChannelConstants.MaxChannels) ? (_channels[id - 1]?.DesiredActive ?? false) : false; }
            catch { }

            try { if (id >= 1 && id <= ChannelConstants.MaxChannels) _channels[id - 1].DesiredActive = false; }
            catch { }

            if (IsOnline) _addrCacheDirty = true;
            // Recording is notified only for a real active-to-inactive change, and not during
            // restores or reloads.
            if (IsOnline && wasActive & !_suspendStateSave)
            {
                try { FileController.Instance.NotifyRecordingChannelSetChanged(); }
                catch { }
            }

            // Ensure ChannelMeta holds the last-known HeightWeight before removal so
            // the ON/OFF config persists height-weight values across idle OFF/ON.
            try
            {
                if (IsInitialized && Panel != null && Panel.IsHandleCreated)
                {
                    if (IsChannelPresent(id))
                    {
                        var nameSb = new StringBuilder(64);
                        int type, devNo;
                        float hw;
                        // The height weight is read before RemoveChannel because the native value
                        // goes away with the channel. Only positive values are kept.
                        if (_native.GetChannelInfo(id, nameSb, nameSb.Capacity, out type, out devNo, out hw) && hw > 0f)
                        {
                            try { _channels[id - 1].HeightWeight = hw; } catch { }
                        }
                    }
                }
            }
            catch { }

            // Online keeps the sampler running even when no feeds are left; a tick with an empty
            // address cache just pauses.
            try { if (_feeds != null) _feeds.Remove(id); UpdateSamplingTimerEnabled(); }
            catch { }

            try
            {
                // Only touch native plot when panel is fully initialized. During
                // opening (or tab initialization), the native plot handle may not
                // exist yet and native bridge calls can hang/crash. In that case
                // we still update managed state so the UI shows the channel as
                // unassigned without performing native operations now.
                if (IsInitialized && Panel != null && Panel.IsHandleCreated)
                {
                    if (IsChannelPresent(id))
                    {
                        try { _native.RemoveChannel(id); }
                        catch { }
                    }
                }
            }
            catch { }

            try { _knownNativeChannels.Remove(id); }
            catch { }

            try
            {
                // Both orders lose the id, so a later re-add is appended or inserted afresh.
                lock (_plotOrderIds) { _plotOrderIds.Remove(id); }
                lock (_verticalPlotOrderIds) { _verticalPlotOrderIds.Remove(id); }
            }
            catch { }

            // Reflect the unchecked state back to the caller.
            try { e.NewValue = CheckState.Unchecked; }
            catch { }

            try { _listHandler?.SyncPseudoChecks(); }
            catch { }

            try { SaveConfigNow(); }
            catch { }
        }

        /// <summary>
        /// Clears every channel in one native call. DesiredActive flags, feeds, known ids and
        /// managed orders are all reset first, and then ClearAllChannels runs if the plot is ready.
        /// It returns true only when the native clear succeeded; callers use false to fall back to
        /// per-channel RemoveChannel. It neither saves nor notifies recording.
        /// </summary>
        private bool TryClearAllChannelsBatch()
        {
            try
            {
                for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                {
                    try
                    {
                        ChannelMeta m = _channels[id - 1];
                        if (m != null) m.DesiredActive = false;
                    }
                    catch { }

                    try { if (_feeds != null) _feeds.Remove(id); } catch { }
                    try { _knownNativeChannels.Remove(id); } catch { }
                }

                try { lock (_plotOrderIds) { _plotOrderIds.Clear(); } } catch { }
                try { lock (_verticalPlotOrderIds) { _verticalPlotOrderIds.Clear(); } } catch { }

                bool ok = false;
                try
                {
                    if (IsInitialized && Panel != null && Panel.IsHandleCreated)
                    {
                        ok = _native != null && _native.ClearAllChannels();
                    }
                }
                catch { ok = false; }

                try { _listHandler?.SyncPseudoChecks(); } catch { }
                try { UpdateSamplingTimerEnabled(); } catch { }

                return ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reapplies saved order-list column widths once the order list exists; before
        /// ListViewHandler has built it, nothing happens.
        /// </summary>
        internal void ApplyOrderColumnWidthsIfAvailable()
        {
            try
            {
                if (_listHandler == null) return;

                var fi = typeof(ListViewHandler).GetField("_listViewByOrder", BindingFlags.NonPublic | BindingFlags.Instance);
                var olv = fi?.GetValue(_listHandler) as ListView;
                if (olv == null) return;

                try { _orderColumnsRestorer.ApplyIfAvailable(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Logs a history save skip once per reason and database pair. Two "QueryBusy" skips in a
        /// row are logged once, and a different reason is logged again.
        /// </summary>
        private void LogHistorySaveSkipReason(string reason, string dbPath)
        {
            try
            {
                string key = (reason ?? string.Empty) + "|" + (dbPath ?? string.Empty).Trim();
                if (string.Equals(_lastHistorySaveSkipLogKey, key, StringComparison.Ordinal)) return;
                _lastHistorySaveSkipLogKey = key;
                LogLibrary.Klog.Info("[HistorySave][SkipReason] reason='" + reason + "', instance='" + _instanceName + "', db='" + (dbPath ?? string.Empty) + "'", nameof(LogHistorySaveSkipReason));
            }
            catch { }
        }

        /// <summary>
        /// Requires a host and a native plot; instanceName selects online, history or shared
        /// behaviour, and bufferCapacity becomes the native default buffer size. Every channel slot
        /// starts inactive in UInt16 mode with an empty address and description. The UI is then
        /// built, host events are hooked for native init, resizing and cleanup, and the manager is
        /// added to the weakly referenced _instances list.
        /// </summary>
        public PlotPanelManager(Control hostContainer, int bufferCapacity, INativePlot native, string instanceName)
        {
            if (hostContainer == null) throw new ArgumentNullException(nameof(hostContainer));
            if (native == null) throw new ArgumentNullException(nameof(native));

            _host = hostContainer;

            _native = native;
            _instanceName = instanceName ?? "default";
            try { _native.SetDefaultBufferCapacity(bufferCapacity); } catch { }

            for (int i = 0; i < _channels.Length; i++)
                _channels[i] = new ChannelMeta
                {
                    Id = i + 1,
                    PlcAddress = string.Empty,
                    Description = string.Empty,
                    // default group name so the group edit UI is enabled
                    // until channels are assigned to a real group
                    GroupName = "DefaultGroup",
                    Mode = ViewMode.UInt16,
                    DesiredActive = false
                };

            // Build the UI controls
            CreateLayoutWithListAndPlot();

            // Initialize native plot AFTER host has a handle, otherwise Marshal.GetHRForException error- 0x80070057
            _host.HandleCreated += (s, e) =>
            {
                // The driver control is looked up again when the host gets its handle, since
                // FormPlcDialog.Current may not exist at construction.
                TryInitMelsecUC();

                // If MelsecDriverUC is not yet visible/created, retry after form Shown
                try
                {
                    var form = _host.FindForm();
                    if (form != null)
                    {
                        // Removing before adding keeps at most one Shown subscription even if the
                        // host handle is recreated.
                        form.Shown -= OnHostFormShownInitMelsec;
                        form.Shown += OnHostFormShownInitMelsec;
                    }
                }
                catch
                {
                    // Reached only when finding the form throws. In that case, online and history
                    // instances show an error box and exit the application if no driver control
                    // has been found.
                    if (_melsecUC == null && (IsOnline || IsHistory))
                    {
                        MessageBox.Show(
                            "MelsecDriverUC 컨트롤을 찾을 수 없습니다.\n프로그램을 종료합니다.",
                            "PlotPanelManager",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                        try { Application.Exit(); } catch { }
                    }
                }

                // Now that the UserControl has a size, do an immediate resize so
                // the native plot gets a valid viewport before InitializeNativePlot.
                ForceResizeOnce();
                // Fills the channel list with default rows before any restore runs.
                RefreshChannelListSafe();
            };
            // Layout can fire many times; ForceResizeOnce resizes only after init and only when
            // the size changed.
            _host.Layout += (s, e) => ForceResizeOnce();
            _host.SizeChanged += (s, e) =>
            {
                ForceResizeIfInit();
                UpdateToggleButtonPosition();
            };
            // Host disposal stops the feeds and the sampler even if Dispose is never called on the
            // manager.
            _host.Disposed += (s, e) => { StopAllFeeds(); StopPreciseSampler(); };

            TryInitMelsecUC();

            // register this manager as an observer so that global properties
            // (when monitors are stopped) can be propagated to other panels.
            try { _instances.Add(new WeakReference<PlotPanelManager>(this)); } catch { }
        }

        private void OnHostFormShownInitMelsec(object sender, EventArgs e)
        {
            TryInitMelsecUC();
        }

        /// <summary>
        /// Caches the PLC driver control from FormPlcDialog.Current. A live cached control is kept;
        /// if none is found, the field stays null for a later retry, and DoSampleOnceAsync also
        /// retries.
        /// </summary>
        private void TryInitMelsecUC()
        {
            if (_melsecUC != null && !_melsecUC.IsDisposed) return;
            try
            {
                // FormPlcDialog.Current and its control may both be null.
                var form = FormPlcDialog.Current;
                var uc = form?.PlcDriverControl;
                if (uc != null && !uc.IsDisposed)
                {
                    _melsecUC = uc;
                    return;
                }
            }
            catch { }
        }

        internal PlotOrientation GetPlotOrientation()
        {
            return _plotOrientation;
        }

        /// <summary>
        /// Any value other than VerticalRecorder maps to HorizontalTrend. The value is stored
        /// first, so InitializeNativePlot can apply it later if the plot is not ready yet. It is
        /// persisted only when asked and not during restores.
        /// </summary>
        internal void SetPlotOrientation(PlotOrientation orientation, bool persist)
        {
            PlotOrientation next = (orientation == PlotOrientation.VerticalRecorder)
                ? PlotOrientation.VerticalRecorder
                : PlotOrientation.HorizontalTrend;
            _plotOrientation = next;

            try
            {
                if (IsInitialized) _native.SetPlotOrientation(next);
            }
            catch { }

            try
            {
                // Checked is written only when it differs, so the checkbox event does not call
                // back in a loop.
                if (_verticalRecorderToggle != null && _verticalRecorderToggle.Checked != (next == PlotOrientation.VerticalRecorder))
                    _verticalRecorderToggle.Checked = (next == PlotOrientation.VerticalRecorder);
            }
            catch { }

            if (persist && !_suspendStateSave)
            {
                try { SaveConfigNow(); }
                catch { }
            }
        }

        /// <summary>
        /// Same pattern as SetPlotOrientation: anything other than LatestAtBottom is LatestAtTop.
        /// </summary>
        internal void SetVerticalTimeDirection(VerticalTimeDirection direction, bool persist)
        {
            VerticalTimeDirection next = (direction == VerticalTimeDirection.LatestAtBottom)
                ? VerticalTimeDirection.LatestAtBottom
                : VerticalTimeDirection.LatestAtTop;
            _verticalTimeDirection = next;

            try
            {
                if (IsInitialized) _native.SetVerticalTimeDirection(next);
            }
            catch { }

            if (persist && !_suspendStateSave)
            {
                try { SaveConfigNow(); }
                catch { }
            }
        }

        /// <summary>
        /// Stops the sampler and timers before shutting the native plot down, then removes and
        /// disposes the controls it created. IsInitialized ends false, so later calls that check it
        /// skip native work.
        /// </summary>
        public void Dispose()
        {
            try { StopAllFeeds(); } catch { }
            try { StopPreciseSampler(); } catch { }
            try
            {
                if (_delayedRestoreTimer != null)
                {
                    _delayedRestoreTimer.Stop();
                    _delayedRestoreTimer.Dispose();
                    _delayedRestoreTimer = null;
                }
            }
            catch { }
            try
            {
                if (_plotSelectionSyncTimer != null)
                {
                    _plotSelectionSyncTimer.Stop();
                    _plotSelectionSyncTimer.Dispose();
                    _plotSelectionSyncTimer = null;
                }
            }
            catch { }
            try
            {
                if (_verticalWidthPersistTimer != null)
                {
                    _verticalWidthPersistTimer.Stop();
                    _verticalWidthPersistTimer.Dispose();
                    _verticalWidthPersistTimer = null;
                }
            }
            catch { }
            try
            {
                if (_verticalOrderPersistTimer != null)
                {
                    _verticalOrderPersistTimer.Stop();
                    _verticalOrderPersistTimer.Dispose();
                    _verticalOrderPersistTimer = null;
                }
            }
            catch { }
            // Shutdown comes after sampling has stopped, so no further sample targets the plot
            // from this manager's runner.
            try { _native.ShutdownPlot(); } catch { }
            try { if (_btnToggleLeft != null && _host != null) _host.Controls.Remove(_btnToggleLeft); } catch { }
            try { if (_split != null && _host != null) _host.Controls.Remove(_split); } catch { }
            try { _btnToggleLeft?.Dispose(); } catch { }
            try { _listView?.Dispose(); } catch { }
            try { _toolStrip?.Dispose(); } catch { }
            try { _verticalRecorderToggle?.Dispose(); } catch { }
            try { _split?.Dispose(); } catch { }
            try { _knownNativeChannels.Clear(); } catch { }
            IsInitialized = false;
        }


        // -------------------- Native init / resize --------------------

        private void InitializeNativePlot()
        {
            // Runs only once the plot panel has a handle, because InitializePlot receives that
            // handle.
            if (Panel == null || !Panel.IsHandleCreated) return;

            // On failure, a message box shows the native load summary and IsInitialized stays
            // false, so a later handle creation or EnsureNativeInitialized tries again.
            if (!_native.InitializePlot(Panel.Handle))
            {
                MessageBox.Show("InitializePlot failed channelLength" + _native.GetLoadStatusSummary(), "NativePlot",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                try { LogLibrary.Klog.Info("[NativePlot:" + _instanceName + "] " + _native.GetLoadStatusSummary(), nameof(InitializeNativePlot)); } catch { }
                // The resize is forced before IsInitialized is set, so the plot has its size
                // before channels are added.
                DoResizeIfChanged(force: true);
                IsInitialized = true;
                try { _native.SetPlotOrientation(_plotOrientation); } catch { }
                try { _native.SetVerticalTimeDirection(_verticalTimeDirection); } catch { }
                // A fresh native plot has no channels, so ids remembered from an earlier plot are
                // dropped.
                try { _knownNativeChannels.Clear(); } catch { }
                // Online starts paused until the first successful read resumes live scrolling.
                if (IsOnline) MarkOnlineSamplingPaused("WaitingForSignal", GetAddressCacheChannelCountSnapshot());
                // Channels checked before init are created now, in the order they were checked.
                DrainPendingEnables();
                try { EnsureSamplesTimer(); } catch { }
            }
        }

        /// <summary>
        /// Public alias of ForceResizeIfInit: it resizes only after init and only when the size
        /// changed.
        /// </summary>
        public void ForceResizeOnce()
        {
            if (IsInitialized) DoResizeIfChanged(force: false);
        }

        private void ForceResizeIfInit()
        {
            if (IsInitialized) DoResizeIfChanged(force: false);
        }

        /// <summary>
        /// Sends the panel's client size to the native plot when forced or changed. A zero or
        /// negative size, such as a minimized window's, is ignored and not recorded.
        /// </summary>
        private void DoResizeIfChanged(bool force)
        {
            int w = Panel.ClientSize.Width;
            int h = Panel.ClientSize.Height;
            if (w <= 0 || h <= 0) return;

            if (force || w != _lastW || h != _lastH)
            {
                _native.ResizePlot(w, h);
                _lastW = w;
                _lastH = h;
            }
        }

        // -------------------- ListView --------------------

        private void RefreshChannelListSafe()
        {
            try { RefreshChannelList(); }
            catch { }
        }

        /// <summary>
        /// Rebuilds every channel list row inside a bulk check scope. Rows follow
        /// _channelListOrderIds, with missing ids appended in ascending order, and history hides
        /// ids outside its visible set. Blank fields show defaults: address "M" plus the id,
        /// description "Channel " plus the id, group DefaultGroup. Modes are coerced to match bit
        /// or word addresses, and the rows of desired-active channels are checked. The address
        /// cache is then marked dirty because sampling reads addresses from these rows.
        /// </summary>
        public void RefreshChannelList()
        {
            // Bulk scope suppresses item-check handling while the list is rebuilt
            using (_itemCheckGate.BeginBulk())
            {
                _listView.BeginUpdate();
                try
                {
                    _listView.Items.Clear();

                    // Prefer stored channel-list order (ChannelListOrderIds) but ensure every 1..90
                    // channel appears exactly once: append any missing channels in numeric order.
                    var seqChannels = new List<int>();
                    var seenChannels = new HashSet<int>();
                    try
                    {
                        // Stored ids outside the channel range or seen before are skipped.
                        if (_channelListOrderIds.Count > 0)
                        {
                            foreach (var cid in _channelListOrderIds)
                            {
                                if (cid < 1 || cid > _channels.Length) continue;
                                if (seenChannels.Add(cid)) seqChannels.Add(cid);
                            }
                        }
                    }
                    catch { }

                    // Append any missing channels in numeric order to guarantee full 1..90 coverage
                    for (int n = 1; n <= _channels.Length; n++)
                    {
                        // With a stored order [7, 2], rows come out as 7, 2, 1, 3, 4 and so on.
                        if (seenChannels.Add(n)) seqChannels.Add(n);
                    }

                    foreach (var id in seqChannels)
                    {
                        if (!ShouldDisplayChannelInList(id)) continue;
                        var meta = _channels[id - 1];
                        var item = new ListViewItem(id.ToString()) { Tag = id };
                        string group = string.IsNullOrWhiteSpace(meta.GroupName) ? "DefaultGroup" : meta.GroupName;
                        // An unconfigured channel is listed, and therefore sampled online, at M
                        // followed by its id.
                        string addr = string.IsNullOrWhiteSpace(meta.PlcAddress) ? $"{"M"}{id}" : meta.PlcAddress;
                        string desc = string.IsNullOrWhiteSpace(meta.Description) ? $"{"Channel "}{id}" : meta.Description;

                        // Non-history list rows also follow the same rule:
                        // non-bit address cannot stay in Bit mode; bit address should resolve to Bit (non-clickable).
                        try
                        {
                            // The coercion writes back to the metadata, so refreshing the list
                            // also repairs modes that contradict the address.
                            bool isBitForList = IsBitAddress(addr);
                            if (isBitForList)
                            {
                                if (meta.Mode != ViewMode.Bit) meta.Mode = ViewMode.Bit;
                            }
                            else
                            {
                                if (meta.Mode == ViewMode.Bit) meta.Mode = ViewMode.UInt16;
                            }
                        }
                        catch { }

                        item.SubItems.Add(group);
                        item.SubItems.Add(addr);
                        item.SubItems.Add(meta.Mode.ToString());
                        item.SubItems.Add(desc);

                        _listView.Items.Add(item);

                        // Check the item only for channels in the desired active state.
                        if (meta.DesiredActive)
                        {
                            // Each programmatic check is let through the gate on its own.
                            AllowOneProgrammaticToggle();
                            try { item.Checked = true; } catch { }
                        }
                    }

                    _addrCacheDirty = true;
                }
                finally
                {
                    _listView.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Label passed to the native plot, in the form "id,address,description" with the list
        /// defaults: "3,M3,Channel 3" for an unconfigured channel 3.
        /// </summary>
        private string BuildChannelLabel(int id)
        {
            var m = _channels[id - 1];
            string addr = string.IsNullOrWhiteSpace(m?.PlcAddress) ? $"{"M"}{id}" : m.PlcAddress;
            string desc = string.IsNullOrWhiteSpace(m?.Description) ? $"{"Channel "}{id}" : m.Description;
            return $"{id},{addr},{desc}";
        }

        /// <summary>
        /// Sets which channels the history view shows, from the ids present in the loaded data. The
        /// plot order keeps the current list order for those ids and appends the rest in ascending
        /// order. Native channels are rebuilt only when the sorted id set differs from the last one
        /// applied: everything is cleared, the set is created in one batch (or one by one with
        /// backfill suppressed if the batch fails), and the order is applied. Saves are suspended
        /// meanwhile, and the list and order list are rebuilt afterwards in every case.
        /// </summary>
        internal void ApplyHistoryDataChannelSet(IReadOnlyList<int> ids)
        {
            if (!IsHistory) return;
            var visible = new HashSet<int>();
            if (ids != null) for (int i = 0; i < ids.Count; i++) { int id = ids[i]; if (id >= 1 && id <= ChannelConstants.MaxChannels) visible.Add(id); }

            var targetOrder = new List<int>();
            var seenTarget = new HashSet<int>();
            // A list order [9, 2, 5] with data ids {2, 5, 7} gives [2, 5]; the sorted remainder
            // then appends 7, giving [2, 5, 7].
            try { for (int i = 0; i < _channelListOrderIds.Count; i++) { int id = _channelListOrderIds[i]; if (visible.Contains(id) && seenTarget.Add(id)) targetOrder.Add(id); } }
            catch { }
            foreach (int id in visible.OrderBy(v => v)) if (seenTarget.Add(id)) targetOrder.Add(id);

            string targetSig;
            // Signature of the sorted ids, for example "2|5|7"; an empty set gives an empty
            // string.
            try { targetSig = string.Join("|", visible.OrderBy(id => id)); }
            catch { targetSig = string.Empty; }
            // An unchanged set still updates the visible set below but skips the native rebuild.
            bool structureChanged = !string.Equals(_historyAppliedStructureSignature ?? string.Empty, targetSig ?? string.Empty, StringComparison.Ordinal);
            _historyVisibleChannelIds = visible;

            bool oldSuspend = _suspendStateSave;
            // The previous value is restored in finally, so a caller that had already suspended
            // saving keeps that state.
            _suspendStateSave = true;
            try
            {
                if (structureChanged)
                {
                    bool cleared = false;
                    try { cleared = TryClearAllChannelsBatch(); }
                    catch { cleared = false; }
                    // Per-channel removal runs when the batch clear did not succeed, for example
                    // because the plot is not ready.
                    if (!cleared)
                    {
                        for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                        {
                            var e = new ItemCheckEventArgs(-1, CheckState.Unchecked, CheckState.Checked);
                            try { RemoveChannel(id, ref e); } catch { }
                        }
                    }

                    bool restored = false;
                    if (targetOrder.Count > 0)
                    {
                        // The batch path sets DesiredActive and the selection but does not queue
                        // backfills.
                        restored = TryEnsureChannelsActiveBatch(targetOrder);
                    }

                    if (targetOrder.Count > 0 && !restored)
                    {
                        // Batch failed: add channels one by one with backfill suppressed.
                        using (SuppressHistoryBackfillOnChannelAddScope())
                        {
                            for (int k = 0; k < targetOrder.Count; k++)
                            {
                                int restoreId = targetOrder[k];
                                var e = new ItemCheckEventArgs(-1, CheckState.Checked, CheckState.Unchecked);
                                AddNewChannel(restoreId, ref e);
                            }
                        }
                    }

                    if (targetOrder.Count > 0)
                    {
                        // The history display order is pushed to native and mirrored into
                        // _plotOrderIds.
                        try { ApplyChannelOrder(targetOrder.ToArray()); } catch { }
                    }
                    // Recorded only after the rebuild; an exception before this point leaves the
                    // old signature, so the next call retries.
                    _historyAppliedStructureSignature = targetSig;
                }
            }
            finally
            {
                _suspendStateSave = oldSuspend;
                RefreshChannelListSafe();
                try { _listHandler?.RebuildOrderList(); } catch { }
            }
        }

        /// <summary>
        /// Copies configuration fields onto the metadata by index, without creating or removing
        /// native channels. Blank strings keep existing values. View mode and the active flag are
        /// always overwritten, height weight when positive, and vertical width only from 150 up.
        /// The saved list order is then applied, and the list and its checks are refreshed.
        /// </summary>
        internal void ApplyChannelMetadataFromState(ChannelsFileDto dto)
        {
            try
            {
                if (dto == null || dto.Channels == null) return;
                int n = Math.Min(_channels.Length, dto.Channels.Count);
                for (int i = 0; i < n; i++)
                {
                    var cfg = dto.Channels[i];
                    if (cfg == null) continue;
                    var meta = _channels[i];
                    if (meta == null) continue;

                    if (!string.IsNullOrWhiteSpace(cfg.PlcAddress)) meta.PlcAddress = cfg.PlcAddress.Trim();
                    if (!string.IsNullOrWhiteSpace(cfg.Description)) meta.Description = cfg.Description.Trim();
                    if (!string.IsNullOrWhiteSpace(cfg.GroupName)) meta.GroupName = cfg.GroupName.Trim();
                    // An unparsable or missing mode string falls back to ChannelPersistence's
                    // default.
                    meta.Mode = ChannelPersistence.ParseViewModeOrDefault(cfg.ViewMode);
                    meta.DesiredActive = cfg.Active;
                    try { if (cfg.HeightWeight > 0f) meta.HeightWeight = cfg.HeightWeight; } catch { }
                    try { if (cfg.VerticalWidth >= 150f) meta.VerticalWidth = cfg.VerticalWidth; } catch { }
                }

                // Also restore the channel list display order (drag reorder)
                try { UpdateChannelListOrderSnapshot(dto.Order); } catch { }

                RefreshChannelListSafe();
                try { _listHandler?.SyncPseudoChecks(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Online only. It records a feed for the channel if none exists and makes sure the sampler
        /// runs; if a feed already exists, it only re-ensures the sampler.
        /// </summary>
        private void StartFeedForChannel(int id)
        {
            if (!IsOnline) return;
            if (_feeds.ContainsKey(id))
            {
                EnsureSamplesTimer();
                return;
            }

            var f = new ChannelFeed
            {
                T = 0.0,
                Dt = 0.016,
                Fn = (_feedAssignIndex++ % 2 == 0) ? new Func<double, double>(Math.Sin) : Math.Cos,
            };
            _feeds[id] = f;
            EnsureSamplesTimer();
        }

        /// <summary>
        /// Clears every feed and re-evaluates the sampler, which keeps running in online mode.
        /// </summary>
        private void StopAllFeeds()
        {
            int stoppedCount = _feeds.Count;
            _feeds.Clear();
            try { LogLibrary.Klog.Info($"[PlotOnline] StopAllFeeds requested: instance='{_instanceName}', stoppedFeeds={stoppedCount}", nameof(StopAllFeeds)); } catch { }
            UpdateSamplingTimerEnabled();
        }

        /// <summary>
        /// Online runs the precise sampler; any other instance stops it.
        /// </summary>
        private void EnsureSamplesTimer()
        {
            if (IsOnline)
                EnsurePreciseSampler();
            else
                StopPreciseSampler();
        }

        /// <summary>
        /// Starts the sampler once, and further calls do nothing while it exists. Sampling begins
        /// in the paused state and resumes on the first good read.
        /// </summary>
        private void EnsurePreciseSampler()
        {
            if (_preciseSampler != null) return;
            MarkOnlineSamplingPaused("WaitingForSignal", GetAddressCacheChannelCountSnapshot());
            // create a per-period sampler which will auto-adjust debt and correct drift
            _preciseSampler = new PrecisePeriodicRunner(_samplingIntervalMs, async (ct) => await DoSampleOnceAsync(ct).ConfigureAwait(false));
            // Each period calls DoSampleOnceAsync with the runner's cancellation token.
            _preciseSampler.Start();
        }

        /// <summary>
        /// Disposes the runner and clears the timing and pause state, so a restarted sampler starts
        /// without a previous timestamp.
        /// </summary>
        private void StopPreciseSampler()
        {
            try { _preciseSampler?.Dispose(); } catch { }
            _preciseSampler = null;
            try { Interlocked.Exchange(ref _lastOnlineSampleUtcMs, 0L); } catch { }
            _onlineSamplingWaitingForRuntime = false;
            _onlineLiveScrollActive = false;
        }

        /// <summary>
        /// Switches online plotting to hold mode after a failed or skipped sample. Repeated calls
        /// while already waiting and not live return at once, so a run of failing ticks logs and
        /// queues only once. The UI change is posted because the sampler is among the callers.
        /// </summary>
        private void MarkOnlineSamplingPaused(string reason, int channelCount)
        {
            if (!IsOnline) return;
            if (_onlineSamplingWaitingForRuntime && !_onlineLiveScrollActive) return;
            _onlineSamplingWaitingForRuntime = true;
            _onlineLiveScrollActive = false;
            try { Interlocked.Exchange(ref _lastOnlineSampleUtcMs, 0L); } catch { }
            try { LogLibrary.Klog.Info($"[PlotOnline] Sampling paused: instance='{_instanceName}', reason='{reason}', activeFeeds={_feeds.Count}, channels={channelCount}", nameof(MarkOnlineSamplingPaused)); } catch { }
            QueueOnlineLiveScrollState(true, false, 0.0);
        }

        /// <summary>
        /// Called once per successful read. It returns true when live scrolling still has to be
        /// switched on, and clears the waiting flag either way.
        /// </summary>
        private bool ConsumeOnlineSamplingResumeRequired()
        {
            if (_onlineLiveScrollActive)
            {
                _onlineSamplingWaitingForRuntime = false;
                return false;
            }

            _onlineSamplingWaitingForRuntime = false;
            return true;
        }

        /// <summary>
        /// Runs on the UI thread after a resume. offsetSec is how far the sample time lags the
        /// clock, clamped at 0: a sample stamped 1000.000 s handled at 1000.050 s gives 0.050. The
        /// plot is then told to follow the tail with that offset.
        /// </summary>
        private void ApplyOnlineSamplingResumedOnUi(bool resumeRequired, int channelCount, double latestSampleSec)
        {
            if (!resumeRequired) return;

            double nowSec = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 0.001;
            double offsetSec = Math.Max(0.0, nowSec - latestSampleSec);

            try { LogLibrary.Klog.Info($"[PlotOnline] Sampling resumed: instance='{_instanceName}', connected={MelsecPlcRuntime.Current.IsConnected()}, simulation={MelsecPlcRuntime.Current.IsSignalSimulationEnabled()}, channels={channelCount}, offsetSec={offsetSec:F3}", nameof(ApplyOnlineSamplingResumedOnUi)); } catch { }
            ApplyOnlineLiveScrollStateOnUi(false, true, offsetSec);
            _onlineLiveScrollActive = true;
        }

        /// <summary>
        /// Posts the scroll state to the plot panel's UI thread; nothing is sent when the panel has
        /// no handle or is disposed.
        /// </summary>
        private void QueueOnlineLiveScrollState(bool holdEnabled, bool followTail, double windowOffsetSec)
        {
            try
            {
                var panel = Panel;
                if (panel != null && panel.IsHandleCreated && !panel.IsDisposed)
                {
                    panel.BeginInvoke((Action)(() => ApplyOnlineLiveScrollStateOnUi(holdEnabled, followTail, windowOffsetSec)));
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the native live-scroll state together with the current time. It is ignored
        /// outside online or before init, and only the first failure is logged.
        /// </summary>
        private void ApplyOnlineLiveScrollStateOnUi(bool holdEnabled, bool followTail, double windowOffsetSec)
        {
            if (!IsOnline || !IsInitialized) return;
            double nowSec = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 0.001;
            try
            {
                _native?.SetLiveScrollState(holdEnabled, followTail, windowOffsetSec, nowSec);
            }
            catch (Exception ex)
            {
                if (!_loggedLiveScrollStateFailure)
                {
                    _loggedLiveScrollStateFailure = true;
                    try { LogLibrary.Klog.Warning("[PlotOnline] SetLiveScrollState failed: " + ex.GetType().Name + ": " + ex.Message, nameof(ApplyOnlineLiveScrollStateOnUi)); } catch { }
                }
            }
        }

        /// <summary>
        /// Count of cached sampling addresses, used in log text.
        /// </summary>
        private int GetAddressCacheChannelCountSnapshot()
        {
            try { return _addrCacheIds != null ? _addrCacheIds.Count : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Same decision as EnsureSamplesTimer, with exceptions swallowed. Online keeps the runner
        /// alive even with no active channel, and DoSampleOnceAsync decides on each tick whether to
        /// read.
        /// </summary>
        private void UpdateSamplingTimerEnabled()
        {
            // The background task self-manages its lifecycle at the start of each
            // sampling period (DoSampleOnceAsync); this avoids disposing it from
            // within its own task context.
            try
            {
                if (IsOnline)
                    EnsurePreciseSampler();
                else
                    StopPreciseSampler();
            }
            catch { }
        }

        // Async sampling implementation used by PrecisePeriodicRunner
        private async Task DoSampleOnceAsync(CancellationToken ct)
        {
            // Each tick first requires a PLC connection or signal simulation. A dirty address
            // cache is rebuilt on the UI thread and the tick skipped. Otherwise one raw word is
            // read per cached address, ticks that come too soon after the last accepted one are
            // dropped, and storage and plotting of all values are posted to the UI thread. An
            // unavailable runtime, a dirty cache, no channels or a failed read mark sampling
            // paused; a too-early tick or a count mismatch just returns.
            if (ct.IsCancellationRequested) return;

            var plcRuntime = MelsecPlcRuntime.Current;
            bool runtimeAvailable = false;
            // A throwing runtime check counts as unavailable.
            try { runtimeAvailable = plcRuntime.IsConnected() || plcRuntime.IsSignalSimulationEnabled(); }
            catch { runtimeAvailable = false; }
            if (!runtimeAvailable)
            {
                MarkOnlineSamplingPaused("RuntimeUnavailable", GetAddressCacheChannelCountSnapshot());
                return;
            }

            // ensure driver control instance is available
            if (_melsecUC == null || _melsecUC.IsDisposed)
            {
                try { TryInitMelsecUC(); }
                catch { }
            }

            // The cache is built from list rows, which are read on the UI thread, so the rebuild
            // is posted there and this tick reads nothing.
            if (_addrCacheDirty)
            {
                MarkOnlineSamplingPaused("AddressCacheDirty", GetAddressCacheChannelCountSnapshot());
                try
                {
                    Panel?.BeginInvoke((Action)(() =>
                    {
                        try { if (_addrCacheDirty) RebuildAddressCache(); } catch { }
                    }));
                }
                catch { }

                return;
            }

            // With no active channel there is nothing to read.
            if (_addrCacheIds.Count == 0)
            {
                MarkOnlineSamplingPaused("NoActiveChannels", 0);
                return;
            }

            string[] addrListSnapshot;
            int[] idListSnapshot;
            // snapshot addresses and ids
            try
            {
                // Copies are taken before awaiting, so a cache rebuild during the read cannot
                // change the lists paired with the result.
                addrListSnapshot = _addrCacheAddrs.ToArray();
                idListSnapshot = _addrCacheIds.ToArray();
            }
            catch { return; }

            List<ushort> rawWords;

            try
            {
                // One raw 16-bit word per address, in the given order; the result is matched to
                // ids by position.
                rawWords = await plcRuntime.ReadRawWordsAsync(new List<string>(addrListSnapshot)).ConfigureAwait(false);
            }
            catch
            {
                MarkOnlineSamplingPaused("ReadException", idListSnapshot.Length); return;
            }

            if (rawWords == null || rawWords.Count == 0)
            {
                MarkOnlineSamplingPaused("ReadFailed", idListSnapshot.Length); return;
            }

            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long prevMs = 0L;
            try { prevMs = Interlocked.Read(ref _lastOnlineSampleUtcMs); }
            catch { prevMs = 0L; }
            // Timestamps only move forward. With a 20 ms interval, minStepMs is 10, so a read
            // finishing 6 ms after the last accepted one is discarded, and a clock equal to or
            // behind the last value is bumped to last + 1 ms.
            if (prevMs > 0L)
            {
                long minStepMs = Math.Max(1, _samplingIntervalMs / 2);
                if (nowMs <= prevMs) nowMs = prevMs + 1;
                else if (nowMs - prevMs < minStepMs) return;
            }

            try { Interlocked.Exchange(ref _lastOnlineSampleUtcMs, nowMs); }
            catch { }

            double nowSec = nowMs * 0.001;

            // A result whose length differs from the id list cannot be paired, so the whole sample
            // is dropped.
            if (idListSnapshot.Length != rawWords.Count)
            {
                try { LogLibrary.Klog.Error($"Samples precise: address count {idListSnapshot.Length} != raw word count {rawWords.Count}", nameof(DoSampleOnceAsync)); } catch { }
                return;
            }

            // Decided here, before posting, so only the first good tick after a pause switches the
            // plot back to live mode.
            bool resumeRequired = ConsumeOnlineSamplingResumeRequired();

            try
            {
                // All values are stored and plotted on the UI thread with one shared timestamp in
                // seconds.
                Panel?.BeginInvoke((Action)(() =>
                {
                    if (!IsInitialized) return;
                    ApplyOnlineSamplingResumedOnUi(resumeRequired, idListSnapshot.Length, nowSec);
                    int n = rawWords.Count;
                    for (int i = 0; i < n; i++)
                    {
                        int id = idListSnapshot[i];
                        ushort raw = rawWords[i];
                        // The mode is read when plotting, so a mode change between the read and
                        // the display is honoured.
                        ViewMode mode = (id >= 1 && id <= ChannelConstants.MaxChannels) ? _channels[id - 1].Mode : ViewMode.UInt16;
                        float val = ConvertByViewMode(raw, mode);

                        // The raw word is stored for every cached id. The plot receives the
                        // converted value only if the channel is still wanted and present.
                        try { FileController.Instance.AddSample(id, nowSec, raw); } catch { }
                        bool isActive = false;
                        try { isActive = GetDesiredActive(id); }
                        catch { isActive = false; }
                        if (isActive && IsChannelPresent(id))
                        {
                            try { _native.AddChannelSampleAt(id, nowSec, val); } catch { }
                        }
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Edits one channel's address and description through ChannelEditDialog. On OK, the
        /// address is normalized (history keeps the old one), and FileController is told when the
        /// normalized address changed. The view mode and the native bit flag follow the new
        /// address, and the native label is renamed. The lists are then rebuilt,
        /// ChannelMetadataChanged fires, the native order captured before the dialog is restored,
        /// and the configuration is saved.
        /// </summary>
        internal void EditChannelViaDialog(int id)
        {
            if (id < 1 || id > ChannelConstants.MaxChannels) return;
            Control owner = _host.FindForm() ?? (Control)_host;
            var m = _channels[id - 1];

            // Preserve current order (so edit doesn't reshuffle channels)
            int[] preservedOrder = null;
            // Editing triggers list rebuilds, so the native order is captured first and reapplied
            // at the end.
            try
            {
                if (IsInitialized)
                {
                    var buf = new int[ChannelConstants.MaxChannels];
                    int n = 0;
                    try { n = _native.GetChannelOrder(buf, buf.Length); } catch { n = 0; }
                    if (n > 0)
                    {
                        preservedOrder = new int[n];
                        Array.Copy(buf, preservedOrder, n);
                    }
                }
            }
            catch { preservedOrder = null; }

            // The dialog starts from the list defaults, and accepting them unchanged stores those
            // default texts as real values.
            string currentAddress = string.IsNullOrWhiteSpace(m?.PlcAddress) ? $"{"M"}{id}" : m.PlcAddress;
            string currentDescription = string.IsNullOrWhiteSpace(m?.Description) ? $"{"Channel "}{id}" : m.Description;
            string currentGroup = string.IsNullOrWhiteSpace(m?.GroupName) ? "DefaultGroup" : m.GroupName;
            string previousAddress = currentAddress;

            // The last argument tells the dialog that history is read-only.
            if (ChannelEditDialog.Show(
                id,
                currentGroup,
                owner,
                currentAddress,
                currentDescription,
                currentGroup,
                out var newAddress,
                out var newDescription,
                IsHistory // History은 read-only: GroupName 수정 시도 시 경고
            ))
            {
                // In History, 채널 행(좌측)에서 채널 수정은 금지. 값은 파일→UI 방향으로만 들어온다.
                newAddress = IsHistory ? currentAddress : PlotPanelManager.NormalizeAddressInput(newAddress);

                try
                {
                    if (id == 1)
                    {
                        LogLibrary.Klog.Info($"[Channel1][Edit] before='{m?.PlcAddress ?? string.Empty}', input='{newAddress}', history={IsHistory}", nameof(EditChannelViaDialog));
                    }
                }
                catch { }

                // Apply to meta and update UI
                m.PlcAddress = newAddress ?? string.Empty;
                m.Description = newDescription ?? string.Empty;

                try
                {
                    // Both sides go through NormalizeAddressForCompare, so padded and unpadded
                    // spellings such as "D0100" and "d100" compare equal and do not signal a
                    // change.
                    string prevNorm = PlotPanelManager.NormalizeAddressForCompare(previousAddress);
                    string currNorm = PlotPanelManager.NormalizeAddressForCompare(m.PlcAddress);
                    try
                    {
                        if (id == 1)
                        {
                            LogLibrary.Klog.Info($"[Channel1][AddressChangeDetect] prev='{previousAddress}', curr='{m.PlcAddress}', prevNorm='{prevNorm}', currNorm='{currNorm}', changed={!string.Equals(prevNorm, currNorm, StringComparison.OrdinalIgnoreCase)}", nameof(EditChannelViaDialog));
                        }
                    }
                    catch { }
                    if (!string.Equals(prevNorm, currNorm, StringComparison.OrdinalIgnoreCase))
                    {
                        FileController.Instance.NotifyChannelAddressChanged();
                    }
                }
                catch { }

                // If the configured PlcAddress implies a Bit device, enforce Bit mode.
                // If a non-bit address is configured while the channel is in Bit mode, coerce to a non-bit mode.
                try
                {
                    var freshAddr = string.IsNullOrWhiteSpace(m?.PlcAddress) ? $"{"M"}{id}" : m.PlcAddress;
                    bool isBitAddr = IsBitAddress(freshAddr);
                    // A bit address forces Bit mode. A word address leaves the mode alone unless
                    // it is Bit, which becomes UInt16. SetChannelViewMode refills the data when
                    // the mode changes.
                    if (isBitAddr)
                    {
                        SetChannelViewMode(id, ViewMode.Bit);
                    }
                    else if (m.Mode == ViewMode.Bit)
                    {
                        // Non-bit address can't be in Bit view-mode; coerce to a sensible default (UInt16).
                        SetChannelViewMode(id, ViewMode.UInt16);
                    }
                }
                catch { }

                // Update native bit flag (if channel exists)
                try
                {
                    bool isBitNative = false;
                    try { isBitNative = IsBitAddress(m.PlcAddress); } catch { isBitNative = false; }
                    // The native bit flag is refreshed for an existing channel even when the mode
                    // did not change.
                    if (IsInitialized && IsChannelPresent(id))
                    {
                        try { _native.SetChannelIsBit(id, isBitNative); } catch { }
                    }
                }
                catch { }

                // If channel is present, rename and ensure it's refreshed.
                if (IsInitialized && IsChannelPresent(id))
                {
                    // The native label carries the new address and description.
                    try
                    {
                        string label = BuildChannelLabel(id);
                        _native.RenameChannel(id, label);
                    }
                    catch { }
                }

                // Update UI list
                RefreshChannelListSafe();

                // Update the OLV grid ("Ord") — must sync all columns including "View"
                try
                {
                    // The order grid is rebuilt so all of its columns, including View, reflect the
                    // edit.
                    _listHandler?.RebuildOrderList();
                    _listHandler?.SyncPseudoChecks();
                }
                catch { }

                // Notify other panels or consumers
                try { this.ChannelMetadataChanged?.Invoke(this, EventArgs.Empty); }
                catch { }

                // Re-apply the previously-preserved order so editing doesn't reorder UI
                try
                {
                    // Only ids still present are reapplied, and the managed order follows only
                    // when the native call succeeds.
                    if (IsInitialized && preservedOrder != null && preservedOrder.Length > 0)
                    {
                        // Out-of-range and repeated ids from the snapshot are dropped before the
                        // native call.
                        var present = preservedOrder.Where(v => v >= 1 && v <= ChannelConstants.MaxChannels).Distinct().Where(v => IsChannelPresent(v)).ToArray();
                        if (present.Length > 0 && _native.SetChannelOrder(present, present.Length))
                        {
                            lock (_plotOrderIds)
                            {
                                _plotOrderIds.Clear();
                                _plotOrderIds.AddRange(present);
                            }
                        }
                    }
                }
                catch { }

                // Persist changes so the edit survives a restart
                try { SaveConfigNow(); }
                catch { }

                try
                {
                    if (id == 1)
                    {
                        LogLibrary.Klog.Info($"[Channel1][Saved] addr='{m.PlcAddress}', descLen={(m?.Description ?? string.Empty).Length}, isHistory={IsHistory}", nameof(EditChannelViaDialog));
                    }
                }
                catch { }
            }
        }

        // Enables a single channel; used for all channels added one by one.
        internal void AddNewChannel(int id, ref ItemCheckEventArgs e)
        {
            // Turns a channel on. Before the plot is ready, the check is cancelled and the id
            // queued for DrainPendingEnables. Otherwise a missing native channel is created with
            // its label, bit flag, height weight and vertical width; then history queues a
            // backfill and online starts a feed. On success the channel becomes desired-active,
            // the address cache is marked dirty, and recording is notified of a newly active
            // channel. A new channel is placed after the current selection unless that is
            // suppressed, becomes the selection and anchor, and the state is saved. A creation
            // failure resets e to its current value.
            bool wasActive = false;
            try { wasActive = (id >= 1 && id <= ChannelConstants.MaxChannels) ? (_channels[id - 1]?.DesiredActive ?? false) : false; }
            catch { }

            // e.NewValue = e.CurrentValue undoes the visual check. DesiredActive is set only when
            // the queued id is replayed.
            if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated)
            {
                // cancel for UI
                e.NewValue = e.CurrentValue;
                lock (_pendingEnable)
                {
                    // Insert while preserving desired order
                    if (!_pendingEnable.Contains(id))
                        _pendingEnable.Enqueue(id);
                }
                return;
            }

            bool success = true;
            bool justCreated = false;
            bool isBit = false;
            int currentSelectedId = -1;
            // The selection is read before the channel is created, because the new channel is
            // selected afterwards and is inserted relative to the old selection.
            try { currentSelectedId = GetCurrentSelectedPlotId(); }
            catch { currentSelectedId = -1; }
            try
            {
                // Do not add a native channel that already exists.
                // Duplicate channel_insert can consume the next native id and
                // shift subsequently requested ChannelIdMap ids.
                try
                {
                    if (!IsChannelPresent(id))
                    {
                        string label = BuildChannelLabel(id);
                        int res = _native.CreateChannelWithId(id, label);
                        // A non-positive id from CreateChannelWithId means failure. success is
                        // cleared before returning, so the finally block skips the activation
                        // steps.
                        if (res <= 0)
                        {
                            string loadSummary = GetLoadStatusSummaryOrEmpty();
                            e.NewValue = e.CurrentValue;
                            success = false;
                            return;
                        }
                        else
                        {
                            // Remembered so that IsChannelPresent recognizes the channel even
                            // before native info is available.
                            try { _knownNativeChannels.Add(id); }
                            catch { }
                            justCreated = true;

                            // Propagate bit flag and initial height-weight to newly created native channel
                            try
                            {
                                string a = string.IsNullOrWhiteSpace(_channels[id - 1]?.PlcAddress) ? $"{"M"}{id}" : _channels[id - 1].PlcAddress;
                                isBit = IsBitAddress(a);
                                _native.SetChannelIsBit(id, isBit);
                            }
                            catch { }

                            try
                            {
                                float w = 1f;
                                try { w = _channels[id - 1]?.HeightWeight ?? 1f; }
                                catch { w = 1f; }
                                // Weights at or below 1 count as unset: word channels get 180 and
                                // bit channels 1. Word channels are also raised to at least 180,
                                // so a stored 50 becomes 180 for a word channel, while a bit
                                // channel keeps 50 and a stored 250 stays 250.
                                if (w <= 1f) w = isBit ? 1f : 180f;
                                if (!isBit && w < 180f) w = 180f;
                                if (w > 0f) _native.SetChannelHeightWeight(id, w);
                                try { _channels[id - 1].HeightWeight = w; } catch { }
                            }
                            catch { }

                            try
                            {
                                float bpw = _channels[id - 1]?.VerticalWidth ?? 320f;
                                // Vertical widths outside 150..4096 reset to 320.
                                if (bpw < 150f || bpw > 4096f) bpw = 320f;
                                _native.SetChannelVerticalWidth(id, bpw);
                                _channels[id - 1].VerticalWidth = bpw;
                            }
                            catch { }

                            // For history, continuous updates would put heavy load on the UI and the DB;
                            // backfill is queued once the new channel is fully initialized.
                            if (IsHistory)
                            {
                                // History restore path: skip immediate backfill/async work.
                                // Batch history restore performs a single backfill roundtrip at the end.
                                if (!_suppressHistoryBackfillOnChannelAdd && !IsHistoryQueryBusy())
                                {
                                    try { EnqueueHistoryBackfill(id); } catch { }
                                }
                            }
                            else
                            {
                                // StartFeedForChannel itself returns for instances that are not
                                // online.
                                StartFeedForChannel(id);
                            }
                        }
                    }
                }
                catch
                {
                    e.NewValue = e.CurrentValue;
                    success = false;
                }
            }
            finally
            {
                // Runs both when the channel was created and when it was already present; a failed
                // creation skips it.
                if (success)
                {
                    // Persist even if UserControl lost its Handle.
                    try { _channels[id - 1].DesiredActive = true; }
                    catch { }

                    if (IsOnline) _addrCacheDirty = true;
                    // Recording is notified only when the channel was inactive before and saves
                    // are not suspended.
                    if (IsOnline && !wasActive && !_suspendStateSave)
                    {
                        try { FileController.Instance.NotifyRecordingChannelSetChanged(); }
                        catch { }
                    }

                    try
                    {
                        // Placement uses the order for the current orientation, and only newly
                        // created channels are moved.
                        if (justCreated && !_suppressAutoInsertBySelection)
                        {
                            if (_plotOrientation == PlotOrientation.VerticalRecorder)
                                InsertChannelAfterCurrentSelectionInVerticalPlotOrder(id, currentSelectedId);
                            else
                                InsertChannelBelowCurrentSelectionInPlotOrder(id, currentSelectedId);
                        }
                    }
                    catch { }

                    // The new channel becomes the selected plot and the next insertion anchor.
                    try { _selectedRenderedPlotId = id; } catch { }
                    try { _lastInsertionAnchorPlotId = id; } catch { }

                    // The native selection follows, so the highlight matches the new anchor.
                    try { SyncSelectedPlotIdToNative(id); }
                    catch { }

                    // A successful insert has already reloaded the managed order from native;
                    // otherwise, for example when placement is suppressed, the id is appended at
                    // the end.
                    if (justCreated)
                    {
                        try
                        {
                            if (_plotOrientation == PlotOrientation.VerticalRecorder)
                            {
                                lock (_verticalPlotOrderIds)
                                {
                                    if (!_verticalPlotOrderIds.Contains(id)) _verticalPlotOrderIds.Add(id);
                                }
                            }
                            else
                            {
                                lock (_plotOrderIds) { if (!_plotOrderIds.Contains(id)) _plotOrderIds.Add(id); }
                            }
                        }
                        catch { }
                    }


                    // Saved even when the channel already existed, because DesiredActive may have
                    // changed.
                    try { SaveConfigNow(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Creates every missing channel of a list in one native batch and marks the whole list
        /// desired-active. Ids are filtered to range and de-duplicated in order. Missing ones get
        /// labels, bit flags and normalized height weights, and afterwards known ids and vertical
        /// widths are recorded. It returns false when the plot is not ready or the batch fails, and
        /// true for an empty list. It does not start feeds, queue backfills, change plot order or
        /// save. The last id becomes the selection.
        /// </summary>
        internal bool TryEnsureChannelsActiveBatch(IReadOnlyList<int> ids)
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return false;
                if (ids == null || ids.Count == 0) return true;

                // Normalize/unique
                var desired = new List<int>();
                var missing = new List<int>();
                var seen = new HashSet<int>();
                for (int i = 0; i < ids.Count; i++)
                {
                    int id = ids[i];
                    if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                    if (!seen.Add(id)) continue;
                    desired.Add(id);
                    try
                    {
                        // A failing presence check counts the id as missing, so it is created.
                        if (!IsChannelPresent(id)) missing.Add(id);
                    }
                    catch { missing.Add(id); }
                }
                if (desired.Count == 0) return true;

                bool created = false;
                if (missing.Count > 0)
                {
                    try
                    {
                        var labels = new string[missing.Count];
                        var isBit = new bool[missing.Count];
                        var w = new float[missing.Count];
                        for (int k = 0; k < missing.Count; k++)
                        {
                            int id = missing[k];
                            labels[k] = BuildChannelLabel(id);
                            bool bit = false;
                            try
                            {
                                string a = string.IsNullOrWhiteSpace(_channels[id - 1]?.PlcAddress) ? $"{"M"}{id}" : _channels[id - 1].PlcAddress;
                                bit = IsBitAddress(a);
                            }
                            catch { bit = false; }
                            isBit[k] = bit;

                            float ww = 1f;
                            try { ww = _channels[id - 1]?.HeightWeight ?? 1f; }
                            catch { ww = 1f; }
                            // Same weight rule as AddNewChannel: 1 or less becomes 180 for word
                            // channels and 1 for bit channels, and word channels stay at 180 or
                            // more.
                            if (ww <= 1f) ww = bit ? 1f : 180f;
                            if (!bit && ww < 180f) ww = 180f;
                            w[k] = ww;
                            try { _channels[id - 1].HeightWeight = ww; } catch { }
                        }

                        created = _native.CreateChannelsBatch(missing.ToArray(), labels, isBit, w, missing.Count);
                        if (created)
                        {
                            // Keep managed bookkeeping aligned with native batch create (including vertical widths)
                            try
                            {
                                for (int k = 0; k < missing.Count; k++)
                                {
                                    int id = missing[k];
                                    _knownNativeChannels.Add(id);
                                    // Vertical widths are set after the batch, because the batch
                                    // call takes no width.
                                    float bpw = _channels[id - 1]?.VerticalWidth ?? 320f;
                                    _native.SetChannelVerticalWidth(id, bpw);
                                }
                            }
                            catch { }
                        }
                    }
                    catch { created = false; }
                }

                // A failed batch is not retried one by one here; ApplyHistoryDataChannelSet does
                // that itself.
                if (missing.Count > 0 && !created)
                {
                    try { LogLibrary.Klog.Info("[HistoryRestore][BatchCreate] failed. no fallback. ids=(" + string.Join(",", missing) + ")", nameof(TryEnsureChannelsActiveBatch)); } catch { }
                    return false;
                }

                for (int k = 0; k < desired.Count; k++)
                {
                    int id = desired[k];
                    try { _channels[id - 1].DesiredActive = true; }
                    catch { }
                }

                try
                {
                    // The last requested id becomes the selection and the insertion anchor.
                    int selected = desired[desired.Count - 1];
                    _selectedRenderedPlotId = selected;
                    _lastInsertionAnchorPlotId = selected;
                    SyncSelectedPlotIdToNative(selected);
                }
                catch { }

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Coalesces history backfill requests. Ids gather in a set, and only the first request
        /// since the last drain posts a UI-thread callback. That callback takes and clears the set,
        /// keeps the ids still wanted and present, and runs one backfill with a wait box. If the
        /// panel has no handle, the dispatch flag is reset and the ids stay queued for the next
        /// request.
        /// </summary>
        private void EnqueueHistoryBackfill(int id)
        {
            if (id < 1 || id > ChannelConstants.MaxChannels) return;
            bool queueDispatch = false;
            try
            {
                lock (_historyBackfillQueueSync)
                {
                    _historyBackfillQueuedIds.Add(id);
                    if (!_historyBackfillDispatchQueued)
                    {
                        _historyBackfillDispatchQueued = true;
                        queueDispatch = true;
                    }
                }
                if (!queueDispatch) return;

                if (Panel == null || !Panel.IsHandleCreated)
                {
                    lock (_historyBackfillQueueSync) { _historyBackfillDispatchQueued = false; }
                    return;
                }

                Panel.BeginInvoke((Action)(() =>
                {
                    List<int> ids = null;
                    try
                    {
                        lock (_historyBackfillQueueSync)
                        {
                            // The set is taken and cleared under the lock together with the flag,
                            // so an id queued after this point triggers a new dispatch.
                            ids = _historyBackfillQueuedIds.ToList();
                            _historyBackfillQueuedIds.Clear();
                            _historyBackfillDispatchQueued = false;
                        }
                    }
                    catch { ids = null; }

                    if (ids == null || ids.Count == 0) return;
                    try
                    {
                        // A channel switched off or removed between queueing and dispatch is left
                        // out.
                        ids = ids.Where(v => v >= 1 && v <= ChannelConstants.MaxChannels)
                                 .Where(v => GetDesiredActive(v))
                                 .Where(v => IsChannelPresent(v))
                                 .Distinct()
                                 .ToList();
                    }
                    catch { }
                    if (ids == null || ids.Count == 0) return;

                    RunHistoryBackfillWithWaitDialog(ids);
                }));
            }
            catch
            {
                try { lock (_historyBackfillQueueSync) { _historyBackfillDispatchQueued = false; } }
                catch { }
            }
        }

        /// <summary>
        /// Shows a small modeless wait box, centred on the owning form, while
        /// BackfillHistoryForChannels runs on the UI thread, then closes it. The box appears only
        /// in history when no query is busy and the end-time provider returns a finite value, the
        /// same condition the backfill needs; otherwise the backfill call returns without it.
        /// </summary>
        private void RunHistoryBackfillWithWaitDialog(IReadOnlyList<int> ids)
        {
            Form wait = null;
            try
            {
                try
                {
                    bool canShowDialog = false;
                    try
                    {
                        if (IsHistory && !IsHistoryQueryBusy())
                        {
                            var endOpt = _historyEndTimeSecProvider != null ? _historyEndTimeSecProvider() : null;
                            canShowDialog = endOpt.HasValue && IsFinite(endOpt.Value);
                        }
                    }
                    catch { canShowDialog = false; }

                    if (canShowDialog)
                    {
                        wait = new Form
                        {
                            Text = "Wait moument",
                            FormBorderStyle = FormBorderStyle.FixedDialog,
                            ControlBox = false,
                            MinimizeBox = false,
                            MaximizeBox = false,
                            ShowInTaskbar = false,
                            StartPosition = FormStartPosition.CenterParent,
                            Size = new Size(220, 90),
                            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point)
                        };
                        var lbl = new Label
                        {
                            Dock = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleCenter,
                            Text = "Wait moument...",
                            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point)
                        };
                        wait.Controls.Add(lbl);

                        var owner = _host?.FindForm();
                        if (owner != null && owner.IsHandleCreated)
                        {
                            wait.StartPosition = FormStartPosition.Manual;
                            // Centred manually on the owner with negative offsets clamped, so a
                            // 200-pixel-wide owner places the 220-pixel box at its left edge.
                            int x = owner.Left + Math.Max(0, (owner.Width - wait.Width) / 2);
                            int y = owner.Top + Math.Max(0, (owner.Height - wait.Height) / 2);
                            wait.Location = new Point(x, y);
                            wait.Show(owner);
                        }
                        else
                        {
                            wait.Show();
                        }
                        wait.Refresh();
                        // Lets the box paint before the blocking backfill starts on this thread.
                        try { Application.DoEvents(); }
                        catch { }
                    }

                    BackfillHistoryForChannels(ids);
                }
                catch { }
            }
            finally
            {
                try
                {
                    // Closed in finally, so a failed backfill cannot leave the box open.
                    if (wait != null)
                    {
                        wait.Close();
                        wait.Dispose();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Places a new channel after an anchor in the native horizontal order. The anchor is the
        /// argument if it is in range, else the last insertion anchor, else the native selection.
        /// An anchor equal to the new id becomes -1, which InsertChannelsAfter receives as is. On
        /// success the managed order is reloaded from native.
        /// </summary>
        private void InsertChannelBelowCurrentSelectionInPlotOrder(int newId, int anchorId = -1)
        {
            try
            {
                // Anchor on the explicit anchor, then the last insertion anchor, then the current selection.
                if (!IsInitialized || newId < 1 || newId > ChannelConstants.MaxChannels) return;

                var anchor = anchorId;
                if (anchor < 1 || anchor > ChannelConstants.MaxChannels)
                {
                    anchor = _lastInsertionAnchorPlotId;
                    if (anchor < 1 || anchor > ChannelConstants.MaxChannels) anchor = -1;
                }
                if (anchor < 1 || anchor > ChannelConstants.MaxChannels) anchor = GetCurrentSelectedPlotId();
                // A channel cannot be inserted after itself.
                if (anchor == newId) anchor = -1;
                // Snapshot for the log; it also refreshes _plotOrderIds from native.
                int[] seedOrder = GetSeedPlotOrderSnapshot();

                try
                {
                    LogLibrary.Klog.Info($"[ChannelDragDrop][InsertBelow] instance='{_instanceName}', newId={newId}, anchorArg={anchorId}, resolvedSelected={anchor}, seedOrder=({(seedOrder != null && seedOrder.Length > 0 ? string.Join(",", seedOrder) : "-")})", nameof(InsertChannelBelowCurrentSelectionInPlotOrder));
                }
                catch { }

                bool ok = false;
                try { ok = _native.InsertChannelsAfter(anchor, new int[] { newId }, 1); }
                catch { ok = false; }

                if (ok)
                {
                    int[] snap = GetSeedPlotOrderSnapshot();
                    lock (_plotOrderIds)
                    {
                        _plotOrderIds.Clear();
                        if (snap != null && snap.Length > 0) _plotOrderIds.AddRange(snap);
                    }

                    try
                    {
                        LogLibrary.Klog.Info($"[ChannelDragDrop][InsertApplied] instance='{_instanceName}', newId={newId}, applyOrder=({(snap != null && snap.Length > 0 ? string.Join(",", snap) : "-")})", nameof(InsertChannelBelowCurrentSelectionInPlotOrder));
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Vertical counterpart of the horizontal insert. It picks the anchor the same way, calls
        /// InsertVerticalChannelsAfter, and then reloads the managed vertical order from native
        /// with duplicates and out-of-range ids removed.
        /// </summary>
        private void InsertChannelAfterCurrentSelectionInVerticalPlotOrder(int newId, int anchorId = -1)
        {
            try
            {
                if (!IsInitialized || newId < 1 || newId > ChannelConstants.MaxChannels) return;

                var anchor = anchorId;
                if (anchor < 1 || anchor > ChannelConstants.MaxChannels)
                {
                    anchor = _lastInsertionAnchorPlotId;
                    if (anchor < 1 || anchor > ChannelConstants.MaxChannels) anchor = -1;
                }
                if (anchor < 1 || anchor > ChannelConstants.MaxChannels) anchor = GetCurrentSelectedPlotId();
                if (anchor == newId) anchor = -1;

                bool ok = false;
                // On failure the managed vertical order is left unchanged.
                try { ok = _native.InsertVerticalChannelsAfter(anchor, new int[] { newId }, 1); }
                catch { ok = false; }

                if (ok)
                {
                    int[] current = new int[ChannelConstants.MaxChannels];
                    int n = 0;
                    try { n = _native.GetVerticalChannelOrder(current, current.Length); }
                    catch { n = 0; }
                    lock (_verticalPlotOrderIds)
                    {
                        _verticalPlotOrderIds.Clear();
                        for (int i = 0; i < n; i++)
                        {
                            int id = current[i];
                            if (id >= 1 && id <= ChannelConstants.MaxChannels && !_verticalPlotOrderIds.Contains(id)) _verticalPlotOrderIds.Add(id);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replays checks queued before init, in arrival order, while holding the queue lock. The
        /// readiness test matches AddNewChannel's, so replayed ids are created rather than queued
        /// again.
        /// </summary>
        private void DrainPendingEnables()
        {
            if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return;

            lock (_pendingEnable)
            {
                while (_pendingEnable.Count > 0)
                {
                    int id = _pendingEnable.Dequeue();
                    var e = new ItemCheckEventArgs(-1, CheckState.Checked, CheckState.Unchecked);
                    AddNewChannel(id, ref e);
                }
            }
        }

        /// <summary>
        /// Picks channels.online.xml, channels.history.xml or channels.shared.xml by instance and
        /// resolves it inside the project folder. An unavailable project path is logged and gives
        /// an empty string.
        /// </summary>
        private string GetDefaultConfigPath()
        {
            // Project-scoped config path
            try
            {
                // Online is checked first, then history; every other name shares a single file.
                string fileName = IsOnline
                    ? "channels.online.xml"
                    : IsHistory
                        ? "channels.history.xml"
                        : "channels.shared.xml";

                string projectConfigPath;
                if (ConfigPath.TryCombineProjectScoped(fileName, out projectConfigPath))
                    return projectConfigPath;
                try
                {
                    LogLibrary.Klog.Info(
                        "[ProjectConfig][PathUnavailable] " +
                        "instance='" + _instanceName + "', " +
                        "file='" + fileName + "'",
                        nameof(GetDefaultConfigPath));
                }
                catch { }
                return string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Entry point for saves. The managed plot order is first refreshed from native. History
        /// saves are skipped while saving is suspended, while a query is busy, or when already
        /// inside a save, and each skip is logged; otherwise the default path is saved.
        /// </summary>
        public void SaveConfigNow()
        {
            try
            {
                // Refresh the managed plot order from native first to avoid stale-order overwrites
                try
                {
                    if (IsInitialized && Panel != null && Panel.IsHandleCreated)
                    {
                        var buf = new int[ChannelConstants.MaxChannels];
                        int n = 0;
                        try { n = _native.GetChannelOrder(buf, buf.Length); } catch { n = 0; }
                        if (n > 0)
                        {
                            lock (_plotOrderIds)
                            {
                                _plotOrderIds.Clear();
                                for (int i = 0; i < n; i++)
                                {
                                    int id = buf[i];
                                    if (id >= 1 && id <= ChannelConstants.MaxChannels) _plotOrderIds.Add(id);
                                }
                            }
                        }
                    }
                }
                catch { }

                try
                {
                    if (IsHistory)
                    {
                        if (_suspendStateSave)
                        {
                            try { LogHistorySaveSkipReason("SuspendStateSave", GetStateStorageDbPath() ?? string.Empty); } catch { }
                            return;
                        }
                        if (IsHistoryQueryBusy())
                        {
                            try { LogHistorySaveSkipReason("QueryBusy", GetStateStorageDbPath() ?? string.Empty); } catch { }
                            return;
                        }
                    }
                }
                catch { }

                if (IsHistory)
                {
                    // A nested save started during a save is dropped rather than run twice.
                    if (_historySaveQueued) { try { LogHistorySaveSkipReason("AlreadyQueued", GetStateStorageDbPath() ?? string.Empty); } catch { } return; }
                    _historySaveQueued = true;
                    try
                    {
                        try { SaveConfigNow(GetDefaultConfigPath()); }
                        catch { }
                    }
                    finally { _historySaveQueued = false; }
                    return;
                }
                SaveConfigNow(GetDefaultConfigPath());
            }
            catch { }
        }

        /// <summary>
        /// Builds a ChannelsFileDto from metadata, native layout, the splitter, order-list groups
        /// and column widths, then writes it with ChannelPersistence.Save. History adds guards that
        /// skip the write when saving is disabled, a query is busy, the order list is missing or
        /// looks half-built, the group model is only a lone DefaultGroup, or the signature equals
        /// the last save to the same database. Online and shared instances save whenever saving is
        /// not suspended.
        /// </summary>
        private void SaveConfigNow(string path)
        {
            try
            {
                try { if (_suspendStateSave) return; }
                catch { }

                try
                {
                    if (IsHistory && !_historyStateSaveEnabled)
                    {
                        try { _lastHistorySaveSkipReason = "StateSaveDisabled(SameAsOnline)"; } catch { }
                        try { LogHistorySaveSkipReason("StateSaveDisabled(SameAsOnline)", GetStateStorageDbPath() ?? string.Empty); } catch { }
                        return;
                    }
                }
                catch { }

                try
                {
                    if (IsHistory && IsHistoryQueryBusy())
                    {
                        try { _lastHistorySaveSkipReason = "QueryBusy-Inner"; } catch { }
                        try { LogHistorySaveSkipReason("QueryBusy-Inner", GetStateStorageDbPath() ?? string.Empty); } catch { }
                        return;
                    }
                }
                catch { }

                try
                {
                    if (IsHistory)
                    {
                        var tempOlv = GetOrderListView();
                        if (tempOlv == null)
                        {
                            try { _lastHistorySaveSkipReason = "OrderListViewNull"; } catch { }
                            try { LogLibrary.Klog.Info("[HistorySave][SkipReason] reason='OrderListViewNull', instance='" + _instanceName + "', db='" + (GetStateStorageDbPath() ?? string.Empty) + "'", nameof(SaveConfigNow)); } catch { }
                            return;
                        }

                        try
                        {
                            int gc, ec, oc;
                            // gc, ec and oc are the order list's group metadata counts. At most
                            // one header row with all three counts at zero marks a transient
                            // rebuild, and saving then would overwrite a good state.
                            tempOlv.GetGroupMetadataCounts(out gc, out ec, out oc);
                            int headerCount = 0;
                            try
                            {
                                for (int i = 0; i < tempOlv.Items.Count; i++)
                                {
                                    var it = tempOlv.Items[i];
                                    if (it == null) continue;
                                    if (tempOlv.IsHeaderItem(it)) headerCount++;
                                }
                            }
                            catch { }

                            // UI order rebuild 단계에서는 1줄짜리 모델이 잠깐 나타날 수 있으므로
                            // header가 1개뿐이고 메타 카운트도 0인 경우는 이전 유효 상태를 덮어쓰지 않는다.
                            if (headerCount <= 1 && gc == 0 && ec == 0 && oc == 0)
                            {
                                try { _lastHistorySaveSkipReason = "WeakOrderGroupMeta"; } catch { }
                                try { LogLibrary.Klog.Info($"[HistorySave][SkipReason] reason='WeakOrderGroupMeta', instance='{_instanceName}', db='{(GetStateStorageDbPath() ?? string.Empty)}', headerCount={headerCount}, gc={gc}, ec={ec}, oc={oc}", nameof(SaveConfigNow)); } catch { }
                                return;
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                try
                {
                    // Creates the target folder on first save; failures fall through to the save
                    // itself.
                    string dir = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                        System.IO.Directory.CreateDirectory(dir);
                }
                catch { }

                // Update height-weight snapshots and vertical width
                try
                {
                    // Native height weights and vertical widths are copied into the metadata
                    // first, so the saved values match the screen. A width is read only when the
                    // height weight was readable, and widths below 150 are ignored.
                    if (IsInitialized && Panel != null && Panel.IsHandleCreated)
                    {
                        for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                        {
                            if (IsChannelPresent(id))
                            {
                                var nameSb = new StringBuilder(64);
                                int type, devNo;
                                float hw;
                                if (_native.GetChannelInfo(id, nameSb, nameSb.Capacity, out type, out devNo, out hw) && hw > 0f)
                                {
                                    try { _channels[id - 1].HeightWeight = hw; }
                                    catch { }

                                    float vw;
                                    if (_native.GetChannelVerticalWidth(id, out vw) && vw >= 150f)
                                    {
                                        try { _channels[id - 1].VerticalWidth = vw; }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                // Update plot order
                try
                {
                    bool ok = true;
                    try
                    {
                        // While _preferManagedPlotOrderUntilUtc lies ahead, the managed order is
                        // kept as it is.
                        if (DateTime.UtcNow < _preferManagedPlotOrderUntilUtc) ok = false;
                    }
                    catch { ok = true; }
                    if (ok && IsInitialized && Panel != null && Panel.IsHandleCreated)
                    {
                        var buf = new int[ChannelConstants.MaxChannels];
                        int n = 0;
                        try { n = _native.GetChannelOrder(buf, buf.Length); }
                        catch { n = 0; }
                        if (n > 0)
                        {
                            lock (_plotOrderIds)
                            {
                                _plotOrderIds.Clear();
                                for (int i = 0; i < n; i++)
                                {
                                    int id = buf[i];
                                    if (id >= 1 && id <= ChannelConstants.MaxChannels) _plotOrderIds.Add(id);
                                }
                            }
                        }
                    }
                }
                catch { }

                // The vertical order may have changed in the plot without a flagged event, so it
                // is reloaded too.
                try { SyncVerticalPlotOrderFromNative(); }
                catch { }

                // The native time direction may have been changed from the plot itself, so it is
                // read back.
                try { if (IsInitialized) _verticalTimeDirection = _native.GetVerticalTimeDirection(); } catch { }

                var dto = new ChannelsFileDto();
                dto.PlotOrientation = (int)_plotOrientation;
                dto.VerticalTimeDirection = (int)_verticalTimeDirection;

                // Save PlotOnly group name
                try { dto.PlotOnlyGroupName = _listHandler?.GetPlotOnlyGroupNameForPersistence(); }
                catch { dto.PlotOnlyGroupName = null; }

                // Group metadata counts for the weak-snapshot guard below
                int savedHeaderCount = -1; int savedGroupOrderCount = -1; int savedGroupNameCount = -1;

                // Every channel slot is written in id order, so a list index is the id minus 1
                // when loading. Height weights of 0 or less are saved as 1, and widths outside
                // 150..4096 as 320.
                for (int i = 0; i < _channels.Length; i++)
                {
                    var m = _channels[i];
                    bool isActive = false;
                    try { isActive = m.DesiredActive; }
                    catch { isActive = false; }
                    dto.Channels.Add(new ChannelConfigDto
                    {
                        PlcAddress = m.PlcAddress ?? string.Empty,
                        Description = m.Description ?? string.Empty,
                        ViewMode = m.Mode.ToString(),
                        GroupName = string.IsNullOrWhiteSpace(m.GroupName) ? "DefaultGroup" : m.GroupName,
                        HeightWeight = (m.HeightWeight > 0f) ? m.HeightWeight : 1f,
                        VerticalWidth = (m.VerticalWidth >= 150f && m.VerticalWidth <= 4096f) ? m.VerticalWidth : 320f,
                        Active = isActive
                    });
                }

                try
                {
                    // While collapsed, the remembered expanded width is stored instead of the
                    // collapsed splitter position.
                    dto.SplitterDistance = _split.Panel1Collapsed ? _lastExpandedDistance : _split.SplitterDistance;
                    dto.Panel1Collapsed = _split.Panel1Collapsed;
                }
                catch { }

                // Save collapsed group list from ObjectListView state.
                try
                {
                    var olvCollapsed = GetOrderListView();
                    if (olvCollapsed != null)
                    {
                        var collapsed = new List<string>();
                        var seenCollapsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        try
                        {
                            // Collapsed groups come from the order list's own record plus header
                            // rows whose text starts with the collapsed marker, de-duplicated
                            // case-insensitively.
                            var olList = olvCollapsed.GetCollapsedGroups() ?? new List<string>();
                            for (int oi = 0; oi < olList.Count; oi++)
                            {
                                string oName = (olList[oi] ?? string.Empty).Trim();
                                if (oName.Length == 0) continue;
                                if (!seenCollapsed.Add(oName)) continue;
                                collapsed.Add(oName);
                            }
                        }
                        catch { }

                        try
                        {
                            for (int hi = 0; hi < olvCollapsed.Items.Count; hi++)
                            {
                                var hit = olvCollapsed.Items[hi];
                                if (hit == null || !olvCollapsed.IsHeaderItem(hit)) continue;
                                string hv = hit.Text ?? string.Empty;
                                if (!hv.StartsWith("▸", StringComparison.Ordinal)) continue; // collapsed only
                                string hGroup = olvCollapsed.ExtractGroupNameFromHeaderItem(hit);
                                hGroup = (hGroup ?? string.Empty).Trim();
                                if (hGroup.Length == 0) continue;
                                if (seenCollapsed.Add(hGroup)) collapsed.Add(hGroup);
                            }
                        }
                        catch { }

                        dto.CollapsedGroups = collapsed;
                    }
                }
                catch { }

                // ------------------------------------------------------------------
                // Save column widths for channel list and order list
                // ------------------------------------------------------------------
                try
                {
                    // Header texts and widths are stored in column order for both lists.
                    if (_listView != null && _listView.Columns.Count > 0)
                    {
                        dto.ChannelsColumnHeaderNames = new List<string>();
                        dto.ChannelsColumnWidths = new List<int>();
                        foreach (ColumnHeader col in _listView.Columns)
                        {
                            dto.ChannelsColumnHeaderNames.Add(col.Text ?? string.Empty);
                            dto.ChannelsColumnWidths.Add(col.Width);
                        }
                    }
                }
                catch { }

                try
                {
                    var olvForCols = GetOrderListView();
                    if (olvForCols != null && olvForCols.Columns.Count > 0)
                    {
                        dto.OrderColumnHeaderNames = new List<string>();
                        dto.OrderColumnWidths = new List<int>();
                        foreach (ColumnHeader col in olvForCols.Columns)
                        {
                            dto.OrderColumnHeaderNames.Add(col.Text ?? string.Empty);
                            dto.OrderColumnWidths.Add(col.Width);
                        }
                    }
                }
                catch { }

                // Save Group list
                try
                {
                    var olvGroup = GetOrderListView();
                    var mergedOrder = new List<string>();
                    var seenGroupOrder = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Appends trimmed, non-empty names not seen yet, compared case-insensitively,
                    // to mergedOrder.
                    void AppendOrderedSeen(IEnumerable<string> names)
                    {
                        if (names == null) return;
                        foreach (string groupName in names)
                        {
                            string trimmed = (groupName ?? string.Empty).Trim();
                            if (trimmed.Length == 0) continue;
                            if (seenGroupOrder.Add(trimmed)) mergedOrder.Add(trimmed);
                        }
                    }

                    if (olvGroup != null)
                    {
                        var unionOrder = new List<string>();
                        var unionSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        try
                        {
                            // Group order as shown: the names of header rows from top to bottom.
                            for (int i = 0; i < olvGroup.Items.Count; i++)
                            {
                                var it = olvGroup.Items[i];
                                if (!olvGroup.IsHeaderItem(it)) continue;
                                string gn = olvGroup.ExtractGroupNameFromHeaderItem(it);
                                if (string.IsNullOrWhiteSpace(gn)) continue;
                                string t = gn.Trim();
                                if (unionSeen.Add(t)) unionOrder.Add(t);
                            }
                        }
                        catch { }

                        // If the header-row scan returns nothing, fall back to scanning the group column of data rows.
                        if (unionOrder.Count == 0)
                        {
                            try
                            {
                                // Without header rows, group names are taken from a "GroupName" or
                                // "Group" column of the data rows, in order of first appearance.
                                int groupCol = -1;
                                for (int i = 0; i < olvGroup.Columns.Count; i++)
                                {
                                    string h = olvGroup.Columns[i]?.Text;
                                    if (string.Equals(h, "GroupName", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(h, "Group", StringComparison.OrdinalIgnoreCase))
                                    { groupCol = i; break; }
                                }
                                if (groupCol >= 0)
                                {
                                    for (int i = 0; i < olvGroup.Items.Count; i++)
                                    {
                                        var it = olvGroup.Items[i];
                                        if (it == null || olvGroup.IsHeaderItem(it)) continue;
                                        // Take the group name from the row's group column
                                        if (it.SubItems == null || it.SubItems.Count <= groupCol) continue;
                                        string g = (it.SubItems[groupCol].Text ?? string.Empty).Trim();
                                        if (g.Length == 0) continue;
                                        if (unionSeen.Add(g)) unionOrder.Add(g);
                                    }
                                }
                            }
                            catch { }
                        }

                        // Guard against transient/empty olv group orderlist right after large load pass.
                        List<string> snapshotOrder = null;
                        try { snapshotOrder = new List<string>(_groupOrderSnapshot); }
                        catch { snapshotOrder = null; }
                        var olvOrder = olvGroup.GetGroupOrder() ?? new List<string>();
                        // Preference order: the remembered snapshot, then the order list's own
                        // group order, then the scanned order.
                        dto.GroupOrder = (snapshotOrder != null && snapshotOrder.Count > 0)
                            ? snapshotOrder
                            : (olvOrder.Count > 0 ? olvOrder : unionOrder);

                        // Merging then adds names the order list knows but the chosen order lacks:
                        // snapshot [A, B], order list [B, C] and all names [A, B, C, D] give [A,
                        // B, C, D].
                        AppendOrderedSeen(dto.GroupOrder);
                        try { AppendOrderedSeen(olvGroup.GetGroupOrder()); } catch { }
                        try { AppendOrderedSeen(olvGroup.GetAllGroupNames()); } catch { }
                    }

                    // null empty ( UI structure not ready): reuse only snapshot
                    // (Do NOT re-scan ChannelMeta.GroupName; that would recreate "added-order" and hide empty groups)
                    if (mergedOrder.Count == 0)
                    {
                        // With no order list, only the remembered snapshot is reused.
                        AppendOrderedSeen(_groupOrderSnapshot);
                    }

                    // The snapshot is replaced (preserveMissing false) by the merged order, which
                    // already contains it.
                    if (mergedOrder.Count > 0)
                    {
                        dto.GroupOrder = mergedOrder;
                        // Keep snapshot updated so later merges can preserve UI-added groups not yet in ListView model.
                        try { UpdateGroupOrderSnapshot(mergedOrder, preserveMissing: false); } catch { }
                    }

                    // Save all group names including empty groups
                    try
                    {
                        if (olvGroup != null)
                        {
                            // Group names are taken only from the live order list, not from stale group metadata.
                            try
                            {
                                // These counts feed the weak-snapshot guard below. They stay -1
                                // when there is no order list, which keeps that guard from firing.
                                int headerCount = 0;
                                for (int hi = 0; hi < olvGroup.Items.Count; hi++)
                                {
                                    var hit = olvGroup.Items[hi];
                                    if (hit != null && olvGroup.IsHeaderItem(hit)) headerCount++;
                                }

                                var olvGroupOrder = olvGroup.GetGroupOrder() ?? new List<string>();
                                var olvGroupNames = olvGroup.GetAllGroupNames() ?? new List<string>();

                                savedHeaderCount = headerCount;
                                savedGroupOrderCount = olvGroupOrder.Count;
                                savedGroupNameCount = olvGroupNames.Count;
                            }
                            catch { }

                            // Keep ONLY group names
                            var authoritativeGroups = olvGroup.GetAllGroupNames() ?? new List<string>();
                            // GroupNames holds the order list's names, trimmed and de-duplicated,
                            // including groups that have no channels.
                            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            var uniq = new List<string>();
                            for (int gi = 0; gi < authoritativeGroups.Count; gi++)
                            {
                                string gv = (authoritativeGroups[gi] ?? string.Empty).Trim();
                                if (gv.Length == 0) continue;
                                if (seen.Add(gv)) uniq.Add(gv);
                            }
                            dto.GroupNames = uniq;
                        }
                    }
                    catch { }

                    try
                    {
                        // Names that appear only in GroupOrder are added, so both lists cover the
                        // same groups.
                        if (dto.GroupOrder != null && dto.GroupOrder.Count > 0)
                        {
                            if (dto.GroupNames == null) dto.GroupNames = new List<string>();
                            var set = new HashSet<string>(dto.GroupNames, StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < dto.GroupOrder.Count; i++)
                            {
                                string gn = (dto.GroupOrder[i] ?? string.Empty).Trim();
                                if (gn.Length == 0) continue;
                                if (set.Add(gn)) dto.GroupNames.Add(gn);
                            }
                        }
                    }
                    catch { }
                }
                catch { }

                try
                {
                    // Channel order is read from the order list top to bottom and becomes both
                    // dto.Order and the list order snapshot.
                    var olvOrd = GetOrderListView();
                    if (olvOrd != null)
                    {
                        var order = new List<int>();
                        // Collapsed group names are compared case-insensitively with the names
                        // extracted from header rows.
                        var collapsed = new HashSet<string>(olvOrd.GetCollapsedGroups(), StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < olvOrd.Items.Count; i++)
                        {
                            var rows = new List<ListViewItem> { olvOrd.Items[i] };
                            if (olvOrd.IsHeaderItem(rows[0]))
                            {
                                // A collapsed group's rows are not in Items; the group keeps them in order.
                                string gn = olvOrd.ExtractGroupNameFromHeaderItem(rows[0]);
                                // An expanded group lists its rows in Items, so its header
                                // contributes nothing; a collapsed group's header is replaced by
                                // the rows it holds.
                                rows = gn != null && collapsed.Contains(gn) ? olvOrd.GetItemsInGroup(gn) : new List<ListViewItem>();
                            }
                            foreach (var it in rows)
                            {
                                // Ids come from an int Tag or numeric text; anything else is
                                // skipped by the range check.
                                int id = (it.Tag is int) ? (int)it.Tag : (int.TryParse(it.Text, out var v) ? v : -1);
                                if (id > 0 && id <= ChannelConstants.MaxChannels) order.Add(id);
                            }
                        }
                        try { UpdateChannelListOrderSnapshot(order); } catch { }
                        dto.Order = order;
                    }
                }
                catch { }

                try
                {
                    lock (_plotOrderIds)
                    {
                        // An empty managed order falls back to the present channels in ascending
                        // order, so channels on screen are not saved with an empty plot order.
                        if (_plotOrderIds.Count > 0) dto.PlotOrder = new List<int>(_plotOrderIds);
                        else
                        {
                            // Avoid empty plot order snapshot: falling back to available channel order list.
                            var buf = new List<int>();
                            for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                            {
                                try { if (IsChannelPresent(id)) buf.Add(id); } catch { }
                            }
                            dto.PlotOrder = buf;
                        }
                    }
                }
                catch { }

                try
                {
                    lock (_verticalPlotOrderIds)
                    {
                        // Without a vertical order, the plot order is copied.
                        dto.VerticalPlotOrder = _verticalPlotOrderIds.Count > 0
                            ? new List<int>(_verticalPlotOrderIds)
                            : new List<int>(dto.PlotOrder ?? new List<int>());
                    }
                }
                catch { dto.VerticalPlotOrder = new List<int>(dto.PlotOrder ?? new List<int>()); }

                // Guard: never persist a single "DefaultGroup" as the entire group model
                // when the snapshot/active UI contains multiple groups.
                try
                {
                    if (dto.GroupOrder == null) dto.GroupOrder = new List<string>();
                    // Zero or one group in the order is treated as suspect and rebuilt from the
                    // channels' groups.
                    bool onlyDefault = (dto.GroupOrder.Count <= 1);
                    if (onlyDefault)
                    {
                        var rebuiltOrder = new List<string>();
                        var rebuiltSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // First attempt: groups in the order their channels appear in dto.Order.
                        // Order [4, 1] with channel 4 in Line2 and channel 1 in Line1 gives
                        // [Line2, Line1].
                        if (dto.Order != null && dto.Order.Count > 0 && dto.Channels != null)
                        {
                            for (int i = 0; i < dto.Order.Count; i++)
                            {
                                int id = dto.Order[i];
                                if (id < 1 || id > dto.Channels.Count) continue;
                                string gRaw = dto.Channels[id - 1]?.GroupName;
                                string g = string.IsNullOrWhiteSpace(gRaw) ? "DefaultGroup" : gRaw.Trim();
                                if (rebuiltSeen.Add(g)) rebuiltOrder.Add(g);
                            }
                        }
                        // Second attempt: the groups of all channels in id order, with blank names
                        // counting as DefaultGroup.
                        if (rebuiltOrder.Count <= 1)
                        {
                            // Last-resort: derive from channel metadata (DO NOT add olv group snapshot here).
                            if (dto.Channels != null)
                            {
                                for (int i = 0; i < dto.Channels.Count; i++)
                                {
                                    string gRaw = dto.Channels[i]?.GroupName;
                                    string g = string.IsNullOrWhiteSpace(gRaw) ? "DefaultGroup" : gRaw.Trim();
                                    if (rebuiltSeen.Add(g)) rebuiltOrder.Add(g);
                                }
                            }
                        }

                        // Only a rebuild that finds two or more groups replaces GroupOrder;
                        // otherwise the original stays.
                        if (rebuiltOrder.Count > 1)
                        {
                            dto.GroupOrder = rebuiltOrder;
                            try { UpdateGroupOrderSnapshot(rebuiltOrder); } catch { }
                        }
                    }
                }
                catch { }

                // History save-recovery:
                // If GroupNames/GroupOrder are unavailable in this frame, preserve the previously
                // restored model from state DB by reloading snapshot and reusing non-empty lists.
                try
                {
                    bool needNames = (dto.GroupNames == null || dto.GroupNames.Count == 0);
                    bool needOrder = (dto.GroupOrder == null || dto.GroupOrder.Count == 0);
                    // Missing lists are taken from the previously saved state, but only if that
                    // list had more than one entry.
                    if (needNames || needOrder)
                    {
                        var prior = ChannelPersistence.Load(path, GetStateStorageDbPath());
                        if (prior != null)
                        {
                            if (needNames &&
                                prior.GroupNames != null && prior.GroupNames.Count > 1)
                            { dto.GroupNames = new List<string>(prior.GroupNames); }

                            if (needOrder &&
                                prior.GroupOrder != null && prior.GroupOrder.Count > 1)
                            { dto.GroupOrder = new List<string>(prior.GroupOrder); }
                        }
                    }
                }
                catch { }

                // stop early if saved group snapshot is weak
                try
                {
                    if (IsHistory)
                    {
                        // The history save is skipped when one order-list header, no group order
                        // and at most one group name coincide with a GroupOrder and GroupNames
                        // that are each empty or just DefaultGroup.
                        bool hasOneChannel = (savedHeaderCount == 1 && savedGroupOrderCount == 0 && savedGroupNameCount <= 1);
                        bool weakGroupOrder = true;
                        if (dto.GroupOrder != null && dto.GroupOrder.Count > 0)
                        {
                            if (dto.GroupOrder.Count > 1) weakGroupOrder = false;
                            else
                            {
                                string gn = (dto.GroupOrder[0] ?? string.Empty).Trim();
                                if (!string.Equals(gn, "DefaultGroup", StringComparison.OrdinalIgnoreCase))
                                    weakGroupOrder = false;
                            }
                        }

                        // Same test for the names: two or more names, or a single name other than
                        // DefaultGroup, makes them strong.
                        bool weakGroupNames = true;
                        if (dto.GroupNames != null && dto.GroupNames.Count > 0)
                        {
                            if (dto.GroupNames.Count > 1) weakGroupNames = false;
                            else
                            {
                                string gn = (dto.GroupNames[0] ?? string.Empty).Trim();
                                if (!string.Equals(gn, "DefaultGroup", StringComparison.OrdinalIgnoreCase))
                                    weakGroupNames = false;
                            }
                        }

                        if (hasOneChannel && weakGroupOrder && weakGroupNames)
                        {
                            try { _lastHistorySaveSkipReason = "WeakDefaultOnlySnapshotGuard"; } catch { }
                            try { LogLibrary.Klog.Info("[HistorySave][SkipReason] reason='WeakDefaultOnlySnapshotGuard', instance='" + _instanceName + "', db='" + (GetStateStorageDbPath() ?? string.Empty) + "'", nameof(SaveConfigNow)); } catch { }
                            return;
                        }
                    }
                }
                catch { }

                // stop early if no state was changed
                try
                {
                    if (IsHistory)
                    {
                        // Signature over everything saved except addresses, descriptions and view
                        // modes: groups, collapsed groups, list order, both plot orders, active
                        // ids, height weights in plot order, vertical widths, the plot-only group,
                        // orientation and time direction.
                        string dbKey = (GetStateStorageDbPath() ?? string.Empty).Trim();
                        string activeIdsSig = "-";
                        try
                        {
                            if (dto.Channels != null && dto.Channels.Count > 0)
                            {
                                var activeIds = new List<string>();
                                for (int i = 0; i < dto.Channels.Count; i++)
                                {
                                    var ch = dto.Channels[i];
                                    if (ch == null || !ch.Active) continue;
                                    activeIds.Add((i + 1).ToString());
                                }
                                if (activeIds.Count > 0) activeIdsSig = string.Join("|", activeIds);
                            }
                        }
                        catch { }

                        // Height weights are keyed in plot order, as in "5:180|2:1". Without a
                        // usable plot order, id order is used.
                        string heightSig = "-";
                        try
                        {
                            // Build height signature in plot display order (falls back to id order).
                            var hwParts = new List<string>();
                            if (dto.Channels != null && dto.Channels.Count > 0)
                            {
                                if (dto.PlotOrder != null && dto.PlotOrder.Count > 0)
                                {
                                    for (int i = 0; i < dto.PlotOrder.Count; i++)
                                    {
                                        int cid = dto.PlotOrder[i];
                                        if (cid < 1 || cid > dto.Channels.Count) continue;
                                        var ch = dto.Channels[cid - 1];
                                        if (ch == null || !ch.Active) continue;
                                        hwParts.Add($"{cid}:{ch.HeightWeight:0.###}");
                                    }
                                }

                                // Fallback when the plot order listed no active channel.
                                if (hwParts.Count == 0)
                                {
                                    for (int i = 0; i < dto.Channels.Count; i++)
                                    {
                                        var ch = dto.Channels[i];
                                        if (ch == null || !ch.Active) continue;
                                        hwParts.Add($"{i + 1}:{ch.HeightWeight:0.###}");
                                    }
                                }
                            }
                            if (hwParts.Count > 0) heightSig = string.Join("|", hwParts);
                        }
                        catch { }

                        string vertSig = "-";
                        try
                        {
                            var vwParts = new List<string>();
                            if (dto.Channels != null)
                            {
                                for (int i = 0; i < dto.Channels.Count; i++)
                                {
                                    var ch = dto.Channels[i];
                                    if (ch == null || !ch.Active) continue;
                                    vwParts.Add($"{i + 1}:{ch.VerticalWidth:0.###}");
                                }
                            }
                            if (vwParts.Count > 0) vertSig = string.Join("|", vwParts);
                        }
                        catch { }

                        string sig = string.Join(";",
                            "go=" + ListToSig(dto.GroupOrder),
                            "gn=" + ListToSig(dto.GroupNames),
                            "cg=" + ListToSig(dto.CollapsedGroups),
                            "ord=" + (dto.Order != null ? string.Join("|", dto.Order) : "-"),
                            "pc=" + (dto.PlotOrder != null ? string.Join("|", dto.PlotOrder) : "-"),
                            "vo=" + (dto.VerticalPlotOrder != null ? string.Join("|", dto.VerticalPlotOrder) : "-"),
                            "ac=" + activeIdsSig,
                            "hw=" + heightSig,
                            "vw=" + vertSig,
                            "pog=" + (string.IsNullOrWhiteSpace(dto.PlotOnlyGroupName) ? "-" : dto.PlotOnlyGroupName.Trim()),
                            $"or={dto.PlotOrientation}",
                            $"vtd={dto.VerticalTimeDirection}");

                        // The same database (compared case-insensitively) with the same signature
                        // means nothing changed, so the write is skipped.
                        if (string.Equals(_lastHistorySaveDbPath, dbKey, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(_lastHistorySaveSignature, sig, StringComparison.Ordinal))
                        {
                            try { _lastHistorySaveSkipReason = "SameSignature"; } catch { }
                            try { LogLibrary.Klog.Info("[HistorySave][SkipReason] reason='SameSignature', instance='" + _instanceName + "', db='" + dbKey + "'", nameof(SaveConfigNow)); } catch { }
                            return;
                        }
                        // The new signature is recorded before writing.
                        _lastHistorySaveDbPath = dbKey;
                        _lastHistorySaveSignature = sig;
                    }
                }
                catch { }

                // Outside history the database path is null, so only the configuration path is
                // passed.
                ChannelPersistence.Save(path, dto, GetStateStorageDbPath());

                try
                {
                    try { _lastHistorySaveSkipReason = string.Empty; } catch { }

                    // The rest only builds and writes a summary log entry.
                    string activeIds = "-";
                    try
                    {
                        if (dto.Channels != null)
                        {
                            var idsList = new List<int>();
                            for (int i = 0; i < dto.Channels.Count; i++)
                            {
                                var ch = dto.Channels[i];
                                if (ch == null) continue;
                                if (ch.Active) idsList.Add(i + 1);
                            }
                            if (idsList.Count > 0) activeIds = string.Join("|", idsList);
                        }
                    }
                    catch { }

                    string plotIds = "-";
                    try
                    {
                        if (dto.PlotOrder != null && dto.PlotOrder.Count > 0)
                            plotIds = string.Join("|", dto.PlotOrder);
                    }
                    catch { }

                    // Build ActHeight signature in the same DISPLAY order as PlotId (visual only).
                    string hwsActive = "-";
                    try
                    {
                        var parts = new List<string>();
                        if (dto.PlotOrder != null && dto.PlotOrder.Count > 0 && dto.Channels != null)
                        {
                            foreach (int cid in dto.PlotOrder)
                            {
                                if (cid < 1 || cid > dto.Channels.Count) continue;
                                var ch = dto.Channels[cid - 1];
                                if (ch == null || !ch.Active) continue;
                                parts.Add($"{cid}:{ch.HeightWeight:0.###}");
                            }
                        }
                        if (parts.Count > 0) hwsActive = string.Join("|", parts);
                    }
                    catch { }

                    // The summary counts saved channels, active channels and plot-order entries.
                    string commonInfo = $"[HistorySave][Saved] instance='{_instanceName}', db='{GetStateStorageDbPath() ?? string.Empty}', channels={dto.Channels?.Count ?? 0}, active={dto.Channels?.Count(c => c != null && c.Active) ?? 0}, plotOrder={dto.PlotOrder?.Count ?? 0}, activeIds=({activeIds}), plotIds=({plotIds}), heightSig=({hwsActive})";

                    LogLibrary.Klog.Info(commonInfo, nameof(SaveConfigNow));
                }
                catch { }
            }
            catch { }
        }
        /// <summary>
        /// Clears both the selected plot and the insertion anchor, and tells the native plot that
        /// nothing is selected (id 0).
        /// </summary>
        internal void ClearSelectedPlotId()
        {
            // Called when a channel is deleted (ON→OFF) so any stale _selectedRenderedPlotId pointing to the removed channel is reset.
            try
            {
                _selectedRenderedPlotId = -1;
            }
            catch { }

            try
            {
                _lastInsertionAnchorPlotId = -1;
            }
            catch { }

            try
            {
                SyncSelectedPlotIdToNative(-1);
            }
            catch { }
        }

        /// <summary>
        /// Reads the native horizontal order, drops out-of-range and duplicate ids, stores the
        /// result in _plotOrderIds and returns it. It returns an empty array before init or when
        /// native reports no channels, and leaves the managed order untouched in those cases.
        /// </summary>
        private int[] GetSeedPlotOrderSnapshot()
        {
            try
            {
                if (IsInitialized && Panel != null && Panel.IsHandleCreated)
                {
                    try
                    {
                        var buf = new int[ChannelConstants.MaxChannels];
                        int n = _native.GetChannelOrder(buf, buf.Length);
                        if (n > 0)
                        {
                            // Only the first n buffer entries are valid.
                            var nativeOrder = buf.Take(n)
                                .Where(id => id >= 1 && id <= ChannelConstants.MaxChannels)
                                .Distinct()
                                .ToArray();
                            if (nativeOrder.Length > 0)
                            {
                                try
                                {
                                    lock (_plotOrderIds)
                                    {
                                        _plotOrderIds.Clear();
                                        _plotOrderIds.AddRange(nativeOrder);
                                    }
                                }
                                catch { }
                                return nativeOrder;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return Array.Empty<int>();
        }

        /// <summary>
        /// Currently the native selection; GetCurrentSelectedPlotId also caches it.
        /// </summary>
        internal int GetPriorityPlotId()
        {
            return GetCurrentSelectedPlotId();
        }

        /// <summary>
        /// Zero or negative capacities are ignored.
        /// </summary>
        public void SetNativeDefaultBufferCapacity(int capacity)
        {
            try
            {
                if (capacity <= 0) return;
                _native.SetDefaultBufferCapacity(capacity);
            }
            catch { }
        }

        /// <summary>
        /// Asks the native plot for its selected channel and caches it in _selectedRenderedPlotId.
        /// Out-of-range answers, including 0, become -1. Before init it returns -1 without touching
        /// the cache.
        /// </summary>
        private int GetCurrentSelectedPlotId()
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return -1;

                int sel;
                try { sel = _native.GetSelectedChannelId(); }
                catch { sel = -1; }

                if (sel < 1 || sel > ChannelConstants.MaxChannels) sel = -1;

                try { _selectedRenderedPlotId = sel; }
                catch { }

                return sel;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Native uses 0 for no selection, so -1 and other out-of-range ids are sent as 0.
        /// </summary>
        private void SyncSelectedPlotIdToNative(int selectedId)
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return;

                int nativeSel = (selectedId >= 1 && selectedId <= ChannelConstants.MaxChannels) ? selectedId : 0;

                try { _native.SetSelectedChannelId(nativeSel); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Selects a channel in the chart and asks the native plot to scroll it into the middle of
        /// the view.
        /// </summary>
        internal void CenterSelectedChannelInChartView(int selectedId)
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return;
                if (selectedId < 1 || selectedId > ChannelConstants.MaxChannels) return;

                _selectedRenderedPlotId = selectedId;

                try { _native.SetSelectedChannelId(selectedId); }
                catch { }
                try { _native.RequestCenterChannelInView(selectedId); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Each call restarts the 80 ms timer, so several mouse-ups close together lead to one
        /// sync, 80 ms after the last of them.
        /// </summary>
        private void ScheduleSyncSelectedChannelFromChartView()
        {
            // Sync the selection from the chart view 80 ms after mouse up,
            // so the native selection has settled before the ListView is updated.
            try
            {
                if (_plotSelectionSyncTimer == null)
                {
                    _plotSelectionSyncTimer = new Timer { Interval = 80 };
                    _plotSelectionSyncTimer.Tick += (s, e) =>

                    {
                        try { _plotSelectionSyncTimer.Stop(); }
                        catch { }
                        SyncSelectedChannelFromChartViewNow();
                    };
                }
                _plotSelectionSyncTimer.Stop();
                _plotSelectionSyncTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Vertical recorder only. Each call resets the budget to 10 ticks. The timer stops on the
        /// first tick that consumes a native width change, or after 10 ticks (about 800 ms) without
        /// one.
        /// </summary>
        private void SchedulePersistVerticalWidthChange()
        {
            try
            {
                if (_plotOrientation != PlotOrientation.VerticalRecorder) return;

                _verticalWidthPersistRetries = 10;
                if (_verticalWidthPersistTimer == null)
                {
                    _verticalWidthPersistTimer = new Timer { Interval = 80 };
                    _verticalWidthPersistTimer.Tick += (s, e) =>
                    {
                        bool done = TryPersistVerticalWidthChange();
                        if (done) { try { _verticalWidthPersistTimer.Stop(); } catch { } return; }
                        _verticalWidthPersistRetries--;
                        if (_verticalWidthPersistRetries <= 0) { try { _verticalWidthPersistTimer.Stop(); } catch { } }
                    };
                }

                _verticalWidthPersistTimer.Stop();
                _verticalWidthPersistTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the native plot reported a width change, even if the id or width is
        /// out of range and nothing is stored. Only widths from 150 to 4096 are saved.
        /// </summary>
        private bool TryPersistVerticalWidthChange()
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return false;

                int changedId;
                float changedWidth;
                if (!_native.GetAndClearVerticalWidthChanged(out changedId, out changedWidth)) return false;
                // Returning true here still stops polling, because the native change has been
                // consumed.
                if (changedId < 1 || changedId > ChannelConstants.MaxChannels) return true;
                if (changedWidth < 150f || changedWidth > 4096f) return true;

                _channels[changedId - 1].VerticalWidth = changedWidth;
                if (!_suspendStateSave) SaveConfigNow();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// On a mouse-down in vertical mode, the ids selected in the list that are present in the
        /// plot are handed to the native plot as the drag selection.
        /// </summary>
        private void SyncVerticalDragSelectionToNative()
        {
            if (_plotOrientation != PlotOrientation.VerticalRecorder) return;
            if (!IsInitialized) return;
            try
            {
                // No list handler means an empty selection.
                int[] selectedIds = _listHandler?.GetSelectedChannelIdsForVerticalPlotDrag() ?? Array.Empty<int>();
                var targetIds = selectedIds
                    .Where(id => id >= 1 && id <= ChannelConstants.MaxChannels && IsChannelPresent(id))
                    .Distinct()
                    .ToArray();

                _native.SetVerticalDragSelection(targetIds, targetIds.Length);
            }
            catch { }
        }

        /// <summary>
        /// Same budget as the width timer. A tick that finds either an order change or a
        /// time-direction change stops polling.
        /// </summary>
        private void SchedulePersistVerticalOrderChange()
        {
            try
            {
                if (_plotOrientation != PlotOrientation.VerticalRecorder) return;

                _verticalOrderPersistRetries = 10;
                if (_verticalOrderPersistTimer == null)
                {
                    _verticalOrderPersistTimer = new Timer { Interval = 80 };
                    _verticalOrderPersistTimer.Tick += (s, e) =>
                    {
                        // Both checks run on every tick, so a single tick can persist both
                        // changes.
                        bool orderDone = TryPersistVerticalOrderChange();
                        bool timeDone = TryPersistVerticalTimeDirectionChange();
                        if (orderDone || timeDone)
                        {
                            try { _verticalOrderPersistTimer.Stop(); } catch { }
                            return;
                        }

                        _verticalOrderPersistRetries--;
                        if (_verticalOrderPersistRetries <= 0)
                        {
                            try { _verticalOrderPersistTimer.Stop(); } catch { }
                        }
                    };
                }

                _verticalOrderPersistTimer.Stop();
                _verticalOrderPersistTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Consumes the native order-changed flag. When it was set, the managed vertical order is
        /// reloaded and saved unless saving is suspended.
        /// </summary>
        private bool TryPersistVerticalOrderChange()
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return false;
                if (!_native.GetAndClearVerticalOrderChanged()) return false;

                SyncVerticalPlotOrderFromNative();
                if (!_suspendStateSave) SaveConfigNow();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Detects a time-direction change made in the plot by comparing the normalized native
        /// value with the cached one. A difference updates the cache and saves.
        /// </summary>
        private bool TryPersistVerticalTimeDirectionChange()
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return false;

                VerticalTimeDirection native = _native.GetVerticalTimeDirection();
                VerticalTimeDirection normalized = (native == VerticalTimeDirection.LatestAtBottom)
                    ? VerticalTimeDirection.LatestAtBottom
                    : VerticalTimeDirection.LatestAtTop;

                if (normalized == _verticalTimeDirection) return false;

                _verticalTimeDirection = normalized;
                if (!_suspendStateSave) SaveConfigNow();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Replaces the managed vertical order with the native one, skipping out-of-range and
        /// repeated ids. It returns false when the plot is not ready or native reports no channels,
        /// leaving the managed list unchanged.
        /// </summary>
        private bool SyncVerticalPlotOrderFromNative()
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return false;

                var raw = new int[ChannelConstants.MaxChannels];

                int n = _native.GetVerticalChannelOrder(raw, raw.Length);
                if (n <= 0) return false;
                // A count larger than the buffer is clamped to the buffer length.
                if (n > raw.Length) n = raw.Length;

                lock (_verticalPlotOrderIds)
                {
                    _verticalPlotOrderIds.Clear();
                    for (int i = 0; i < n; i++)
                    {
                        int id = raw[i];
                        if (id >= 1 && id <= ChannelConstants.MaxChannels && !_verticalPlotOrderIds.Contains(id))
                            _verticalPlotOrderIds.Add(id);
                    }
                }

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Pushes the native selection to the list handler; with no valid selection nothing
        /// changes.
        /// </summary>
        private void SyncSelectedChannelFromChartViewNow()
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return;

                int sel;
                try { sel = _native.GetSelectedChannelId(); }
                catch { sel = -1; }

                if (sel < 1 || sel > ChannelConstants.MaxChannels) return;
                _selectedRenderedPlotId = sel;

                try { _listHandler?.SelectChannelIdFromChartView(sel); }
                catch { }
            }
            catch { }
        }

        public int GetSamplingIntervalMs()
        {
            try { return _samplingIntervalMs; }
            catch { return MinSamplingIntervalMs; }
        }

        /// <summary>
        /// Clamps the interval. If the online sampler is running, it is restarted with the new
        /// period; otherwise the value applies the next time the sampler starts.
        /// </summary>
        public void SetSamplingIntervalMs(int intervalMs)
        {
            try
            {
                // For example, 10 becomes 20 and 1000 stays 1000.
                int next = Math.Max(MinSamplingIntervalMs, Math.Min(MaxSamplingIntervalMs, intervalMs));
                if (_samplingIntervalMs == next) return;
                _samplingIntervalMs = next;
                if (IsOnline && _preciseSampler != null)
                {
                    // restart sampler so new interval takes effect immediately
                    StopPreciseSampler();
                    EnsurePreciseSampler();
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps a panel Y coordinate to a horizontal plot and selects it, informing the native
        /// plot. The panel height is split among present channels in managed order, in proportion
        /// to their height weights. With weights 180, 180 and 1 on a 361-pixel panel, Y 0..179
        /// selects the first plot, 180..359 the second and 360 the third. A failure or an empty
        /// plot clears the selection.
        /// </summary>
        private void UpdateSelectedRenderedPlotByPoint(int y)
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated)
                {
                    _selectedRenderedPlotId = -1;
                    try { SyncSelectedPlotIdToNative(-1); } catch { }
                    return;
                }

                int panelHeight = Panel.ClientSize.Height;
                if (panelHeight <= 0)
                {
                    _selectedRenderedPlotId = -1;
                    try { SyncSelectedPlotIdToNative(-1); } catch { }
                    return;
                }

                int[] order;
                lock (_plotOrderIds) { order = _plotOrderIds.ToArray(); }

                // The managed order is completed with present channels missing from it.
                var applicableOrder = BuildApplicablePlotOrder(order) ?? BuildApplicablePlotOrder(null);

                if (applicableOrder == null || applicableOrder.Length == 0)
                {
                    _selectedRenderedPlotId = -1;
                    try { SyncSelectedPlotIdToNative(-1); } catch { }
                    return;
                }

                double sum = 0.0;
                var weights = new double[applicableOrder.Length];
                for (int i = 0; i < applicableOrder.Length; i++)
                {
                    int id = applicableOrder[i];
                    double wt = 1.0;
                    // Weights below 0.0001 are raised, so a zero weight still gets a slice.
                    try { if (id >= 1 && id <= ChannelConstants.MaxChannels) wt = Math.Max(0.0001, (double)_channels[id - 1].HeightWeight); }
                    catch { wt = 1.0; }
                    weights[i] = wt;
                    sum += wt;
                }

                if (sum <= 0.0) { _selectedRenderedPlotId = -1; try { SyncSelectedPlotIdToNative(-1); } catch { } return; }

                // Y is clamped into the panel: -5 acts as 0, and 400 on a 361-pixel panel acts as
                // 360.
                int py = y;
                if (py < 0) py = 0;
                if (py >= panelHeight) py = panelHeight - 1;

                double acc = 0.0;
                for (int i = 0; i < applicableOrder.Length; i++)
                {
                    double h = (weights[i] / sum) * panelHeight;
                    // A row is chosen when Y lies above the rounded-up running boundary, and the
                    // last row also catches rounding leftovers.
                    if (i == applicableOrder.Length - 1 || py < (int)Math.Ceiling(acc + h))
                    {
                        _selectedRenderedPlotId = applicableOrder[i];
                        try { SyncSelectedPlotIdToNative(_selectedRenderedPlotId); } catch { }
                        return;
                    }
                    acc += h;
                }

                _selectedRenderedPlotId = applicableOrder[applicableOrder.Length - 1];
                try { SyncSelectedPlotIdToNative(_selectedRenderedPlotId); } catch { }
            }
            catch
            {
                _selectedRenderedPlotId = -1;
                try { SyncSelectedPlotIdToNative(-1); } catch { }
            }
        }

        /// <summary>
        /// Drag state for reordering plots with the mouse: a tracking flag, the source plot and the
        /// press Y, with int.MinValue meaning no press.
        /// </summary>
        private bool _plotReorderDragTracking = false;
        private int _plotReorderDragStartId = -1;
        private int _plotReorderDragStartY = int.MinValue;
        /// <summary>
        /// A release closer than 2 pixels to the press is a click, not a reorder.
        /// </summary>
        private const int PlotReorderDragMinPixels = 2;

        /// <summary>
        /// Selects the plot under the press and, if one is found, records it as the drag source.
        /// </summary>
        internal void BeginPlotReorderDragByPoint(int y)
        {
            try
            {
                // The current selection at the press point is the drag source.
                UpdateSelectedRenderedPlotByPoint(y);
                var sel = _selectedRenderedPlotId;
                if (sel < 1 || sel > ChannelConstants.MaxChannels)
                {
                    _plotReorderDragTracking = false;
                    _plotReorderDragStartId = -1;
                    _plotReorderDragStartY = int.MinValue;
                    return;
                }
                _plotReorderDragStartId = sel;
                _plotReorderDragStartY = y;
                _plotReorderDragTracking = true;
            }
            catch
            {
                _plotReorderDragTracking = false;
                _plotReorderDragStartId = -1;
                _plotReorderDragStartY = int.MinValue;
            }
        }

        /// <summary>
        /// Ends a drag. The state is cleared first, so a failing reorder cannot leave tracking on.
        /// Tiny moves and drops on the source plot are ignored; otherwise the source moves to the
        /// plot under the release point.
        /// </summary>
        internal void EndPlotReorderDragByPoint(int y)
        {
            try
            {
                if (!_plotReorderDragTracking) return;
                var startId = _plotReorderDragStartId;
                int startY = _plotReorderDragStartY;
                _plotReorderDragTracking = false;
                _plotReorderDragStartId = -1;
                _plotReorderDragStartY = int.MinValue;

                if (startId < 1 || startId > ChannelConstants.MaxChannels) return;
                // A start Y of int.MinValue skips the distance test.
                if (startY != int.MinValue && Math.Abs(y - startY) < PlotReorderDragMinPixels) return;

                // Re-evaluate at drop point to get the destination id.
                UpdateSelectedRenderedPlotByPoint(y);
                var endId = _selectedRenderedPlotId;
                if (endId < 1 || endId > ChannelConstants.MaxChannels) return;
                if (startId == endId) return;

                TryReorderExistingPlotByIds(startId, endId);
            }
            catch { }
        }

        /// <summary>
        /// Moves srcId to dstId's index in the managed horizontal order, applies it natively,
        /// reloads the actual native order, selects the moved plot and saves. Removing before
        /// inserting places a downward move after the target and an upward move before it: in [1,
        /// 2, 3, 4], moving 1 onto 3 gives [2, 3, 1, 4], and moving 4 onto 2 gives [1, 4, 2, 3].
        /// </summary>
        private void TryReorderExistingPlotByIds(int srcId, int dstId)
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return;
                if (srcId < 1 || srcId > ChannelConstants.MaxChannels) return;
                if (dstId < 1 || dstId > ChannelConstants.MaxChannels) return;
                if (srcId == dstId) return;

                // Current order model
                int[] seq;
                lock (_plotOrderIds)
                {
                    seq = _plotOrderIds.Count > 0 ? _plotOrderIds.ToArray() : Array.Empty<int>();
                }
                // A managed order with one entry or none is replaced by the native order.
                if (seq.Length <= 1)
                    seq = GetSeedPlotOrderSnapshot();

                if (seq == null || seq.Length <= 1) return;

                var list = seq.ToList();
                int srcIdx = list.IndexOf(srcId);
                int dstIdx = list.IndexOf(dstId);
                if (srcIdx < 0 || dstIdx < 0) return;

                list.RemoveAt(srcIdx);

                // Clamp the destination index to the post-removal list.
                if (dstIdx < 0) dstIdx = 0;
                // dstIdx can equal the shortened list's length when the target was last, and
                // Insert then appends.
                if (dstIdx > list.Count) dstIdx = list.Count;

                list.Insert(dstIdx, srcId);

                // Present channels missing from the list are appended, and absent ids are removed,
                // before the native call.
                var applicable = BuildApplicablePlotOrder(list);
                if (applicable == null || applicable.Length == 0) return;

                bool ok = false;
                // A rejected native order leaves everything unchanged.
                try { ok = _native.SetChannelOrder(applicable, applicable.Length); }
                catch { ok = false; }
                if (!ok) return;

                // Mirror canonical order to managed model immediately.
                try
                {
                    lock (_plotOrderIds)
                    {
                        _plotOrderIds.Clear();
                        _plotOrderIds.AddRange(applicable);
                    }
                }
                catch { }

                // Pull native actual order for final consistency.
                try
                {
                    // The native result is read back in case native adjusted the order.
                    var buf = new int[ChannelConstants.MaxChannels];
                    int n = 0;
                    try { n = _native.GetChannelOrder(buf, buf.Length); } catch { n = 0; }
                    if (n > 0)
                    {
                        lock (_plotOrderIds)
                        {
                            _plotOrderIds.Clear();
                            for (int oi = 0; oi < n; oi++)
                            {
                                int id = buf[oi];
                                if (id >= 1 && id <= ChannelConstants.MaxChannels) _plotOrderIds.Add(id);
                            }
                        }
                    }
                }
                catch { }

                // The moved plot becomes the selection and the insertion anchor.
                try { _selectedRenderedPlotId = srcId; } catch { }
                try { _lastInsertionAnchorPlotId = srcId; } catch { }
                try { SyncSelectedPlotIdToNative(srcId); } catch { }

                try { SaveConfigNow(); } catch { }

                try
                {
                    LogLibrary.Klog.Info($"[ChannelDragDrop][ReorderExisting] instance='{_instanceName}', src={srcId}, dst={dstId}, order=({string.Join(",", applicable)})", nameof(TryReorderExistingPlotByIds));
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Stores the trimmed path, with blank becoming null. A change, compared
        /// case-insensitively, clears the group snapshot and the order list's group metadata so
        /// groups from one database are not saved into another.
        /// </summary>
        public void SetStateStorageDbPath(string dbPath)
        {
            try
            {
                var normalized = string.IsNullOrWhiteSpace(dbPath) ? null : dbPath.Trim();
                bool changed = !string.Equals(_stateStorageDbPath ?? string.Empty, normalized ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                _stateStorageDbPath = normalized;

                // DB changed -> previous per-db group snapshot/order must not leak across DBs.
                if (changed)
                {
                    try { _groupOrderSnapshot.Clear(); } catch { }
                    try { _listHandler?.ResetOrderGroupMetadata(); } catch { }
                }
            }
            catch { _stateStorageDbPath = null; }
        }

        /// <summary>
        /// Read by the private SaveConfigNow, which skips history writes when this is false.
        /// </summary>
        public void SetHistoryStateSaveEnabled(bool enabled)
        {
            try { _historyStateSaveEnabled = enabled; }
            catch { }
        }

        /// <summary>
        /// Forwards to the order list; it has no effect before the order list exists.
        /// </summary>
        public void SetGroupEditLock(bool locked, string message = null)
        {
            try
            {
                var olv = GetOrderListView();
                olv?.SetGroupEditLock(locked, message);
            }
            catch { }
        }

        public void SetSameDbVisualMode(bool enabled)
        {
            try { _listHandler?.SetSameDbVisualMode(enabled, false); }
            catch { }
        }

        /// <summary>
        /// Only history uses a state database; other instances get null.
        /// </summary>
        private string GetStateStorageDbPath()
        {
            try { if (IsHistory && !string.IsNullOrWhiteSpace(_stateStorageDbPath)) return _stateStorageDbPath; }
            catch { }
            return null;
        }

        /// <summary>
        /// Copies native height weights, and vertical widths of at least 150, for present channels
        /// into the metadata. A width is read only if the height weight was.
        /// </summary>
        private void RefreshChannelHeightWeights()
        {
            try
            {
                if (IsInitialized && Panel != null && Panel.IsHandleCreated)
                {
                    for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                    {
                        if (IsChannelPresent(id))
                        {
                            var name = new StringBuilder(64);
                            int ttype, devNo;
                            float hw;
                            if (_native.GetChannelInfo(id, name, name.Capacity, out ttype, out devNo, out hw) && hw > 0f)
                            {
                                try { _channels[id - 1].HeightWeight = hw; } catch { }

                                float vw;
                                if (_native.GetChannelVerticalWidth(id, out vw) && vw >= 150f)
                                {
                                    try { _channels[id - 1].VerticalWidth = vw; } catch { }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the sampling cache from the channel list rows. For each row whose id is
        /// desired-active, the id, the Address column text and the tuple's first field are
        /// appended. The dirty flag is cleared in finally even when building fails, so a failure
        /// leaves an empty or partial cache until the next change marks it dirty.
        /// </summary>
        private void RebuildAddressCache()
        {
            _addrCacheIds.Clear();
            _addrCacheAddrs.Clear();
            _addrCacheItemIndex.Clear();
            try
            {
                try
                {
                    if (_listView == null) return;
                    int addrIdx = _listView.FindColumnIndexByHeader("Address", 2);
                    // Each row tuple gives a value stored in _addrCacheItemIndex, the channel id,
                    // and the Address column text.
                    var rows = _listView.SnapshotColumnProjection(addrIdx);
                    foreach (var row in rows)
                    {
                        // Rows whose id falls outside the channel range are skipped.
                        if (row.Item2 < 1 || row.Item2 > _channels.Length) continue;
                        bool isActive = false;
                        try { isActive = _channels[row.Item2 - 1]?.DesiredActive ?? false; }
                        catch { isActive = false; }
                        if (!isActive)
                        {
                            continue;
                        }
                        _addrCacheIds.Add(row.Item2);
                        _addrCacheAddrs.Add(row.Item3);
                        _addrCacheItemIndex.Add(row.Item1);
                    }
                }
                catch { }
            }
            finally
            {
                _addrCacheDirty = false;
            }
        }

        /// <summary>
        /// Turns a raw value into the plotted value. UInt16 rounds and keeps the low 16 bits, so
        /// 70000 gives 4464 and 65535 stays 65535. Int16 reads the same bits as signed, so 65535
        /// gives -1 and 32768 gives -32768. Bit and unknown modes give 1 for any non-zero value and
        /// 0 for zero. Exceptions give 0.
        /// </summary>
        private static float ConvertByViewMode(double raw, ViewMode mode)
        {
            try
            {
                switch (mode)
                {
                    case ViewMode.UInt16:
                        {
                            int u = (int)Math.Round(raw);
                            u = u & 0xFFFF;
                            return (float)u;
                        }
                    case ViewMode.Int16:
                        {
                            int u = (int)Math.Round(raw) & 0xFFFF;
                            short s = unchecked((short)u);
                            return (float)s;
                        }
                    case ViewMode.Bit:
                    default:
                        {
                            return (raw != 0.0) ? 1f : 0f;
                        }
                }
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Uses the channel's mode, or UInt16 for ids outside the channel range.
        /// </summary>
        internal float ConvertRawToViewValue(int id, double raw)
        {
            try
            {
                ViewMode m = ViewMode.UInt16;
                if (id >= 1 && id <= ChannelConstants.MaxChannels)
                {
                    m = _channels[id - 1].Mode;
                }
                return ConvertByViewMode(raw, m);
            }
            catch { return ConvertByViewMode(raw, ViewMode.UInt16); }
        }

        /// <summary>
        /// True when the native plot reports info for the id, otherwise when this manager created
        /// it; false before init.
        /// </summary>
        private bool IsChannelPresent(int idNumber)
        {
            if (!IsInitialized) return false;
            try
            {
                var name = new StringBuilder(256);
                int ttype, dev; float hw;
                // Native getter is authoritative, but a new native channel can exist
                // before UI assigns its label. Keep managed fallback for UI-created channels.
                if (_native.GetChannelInfo(idNumber, name, name.Capacity, out ttype, out dev, out hw))
                    return true;

                // Covers channels created here that native does not yet report through
                // GetChannelInfo.
                try { return _knownNativeChannels.Contains(idNumber); }
                catch { return false; }
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies address, description, group, mode, active flag and height weight for every slot
        /// from another manager, without creating native channels; vertical widths are not copied.
        /// The list and order list are then rebuilt, and the other manager's horizontal plot order
        /// is applied to the channels present here.
        /// </summary>
        public void CopyChannelMetadataFrom(PlotPanelManager other)
        {
            if (other == null) return;
            for (int i = 0; i < _channels.Length; i++)
            {
                _channels[i].PlcAddress = other._channels[i]?.PlcAddress ?? string.Empty;
                _channels[i].Description = other._channels[i]?.Description ?? string.Empty;
                _channels[i].GroupName = other._channels[i]?.GroupName ?? "DefaultGroup";
                _channels[i].Mode = other._channels[i]?.Mode ?? ViewMode.UInt16;
                _channels[i].DesiredActive = other._channels[i]?.DesiredActive ?? false;
                // copy the height weight so the layout matches the source panel
                try
                {
                    float w = other._channels[i]?.HeightWeight ?? 1f;
                    // A non-positive source weight becomes 1.
                    _channels[i].HeightWeight = w > 0f ? w : 1f;
                }
                catch { _channels[i].HeightWeight = 1f; }
            }

            RefreshChannelListSafe();

            // Rebuild the order list and check marks from the copied metadata
            try
            {
                try { _listHandler?.RebuildOrderList(); }
                catch { }
                try { _listHandler?.SyncPseudoChecks(); }
                catch { }
            }
            catch { }

            // Sync the plot display order from the other panel
            try
            {
                int[] src = null;
                // Reading the other manager's native order also overwrites its managed order. An
                // empty result falls back to its managed list.
                try { src = other.GetSeedPlotOrderSnapshot(); }
                catch { src = null; }

                if (src == null || src.Length == 0)
                {
                    try
                    {
                        lock (other._plotOrderIds) { src = other._plotOrderIds.ToArray(); }
                    }
                    catch { src = null; }
                }

                if (src != null && src.Length > 0)
                {
                    try { ApplyChannelOrder(src); }
                    catch { }
                }
            }
            catch { }

            try
            {
                if (_listView != null && _listView.IsHandleCreated)
                {
                    // Repaints are posted, so they run after the current message has been handled.
                    _listView.BeginInvoke((Action)(() =>
                    {
                        try { _listView.Invalidate(); _listView.Update(); _listView.Refresh(); }
                        catch { }
                    }));
                }


                var olvOrder = GetOrderListView();
                if (olvOrder != null && olvOrder.IsHandleCreated)
                {
                    olvOrder.BeginInvoke((Action)(() =>
                    {
                        try { olvOrder.Invalidate(); olvOrder.Update(); olvOrder.Refresh(); }
                        catch { }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Blank names become DefaultGroup and other names are trimmed. The change is saved at
        /// once.
        /// </summary>
        internal void UpdateChannelGroup(int idNumber, string group)
        {
            if (idNumber < 1 || idNumber > ChannelConstants.MaxChannels) return;
            try
            {
                _channels[idNumber - 1].GroupName = string.IsNullOrWhiteSpace(group) ? "DefaultGroup" : group.Trim();
            }
            catch { }
            try { SaveConfigNow(); }
            catch { }
        }

        /// <summary>
        /// Ids the native plot currently has, which can differ from the desired set during loads.
        /// </summary>
        internal List<int> GetActiveChannelIds()
        {
            var res = new List<int>();
            if (!IsInitialized) return res;
            try
            {
                for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                {
                    if (IsChannelPresent(id))
                        res.Add(id);
                }
            }
            catch { }
            return res;
        }

        internal List<int> GetDesiredActiveChannelIds()
        {
            var res = new List<int>();
            try
            {
                for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                {
                    bool isActive = false;
                    try { isActive = _channels[id - 1]?.DesiredActive ?? false; }
                    catch { isActive = false; }
                    if (isActive) res.Add(id);
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Asks native to show only the given ids; null is passed on with a count of 0.
        /// </summary>
        internal bool SetOnlyChannelsVisibleInChartView(int[] ids)
        {
            try
            {
                if (_native == null) return false;
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return false;
                return _native.SetOnlyChannelsVisible(ids, ids != null ? ids.Length : 0);
            }
            catch { return false; }
        }

        internal void SyncPseudoChecksNow()
        {
            try { _listHandler?.SyncPseudoChecks(); } catch { }
        }

        /// <summary>
        /// Non-positive and NaN weights are ignored, because !(w &gt; 0) is true for NaN. The
        /// native plot is updated only for a present channel.
        /// </summary>
        internal void ApplyChannelHeightWeightFromState(int id, float heightWeight)
        {
            try
            {
                if (id < 1 || id > ChannelConstants.MaxChannels) return;
                if (!(heightWeight > 0f)) return;

                try { _channels[id - 1].HeightWeight = heightWeight; }
                catch { }

                try
                {
                    if (IsInitialized && Panel != null && Panel.IsHandleCreated)
                    {
                        if (IsChannelPresent(id))
                        {
                            _native.SetChannelHeightWeight(id, heightWeight);
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Applies an order to the native horizontal layout after filtering and completing it with
        /// BuildApplicablePlotOrder. The managed order is replaced only when the native call
        /// succeeds.
        /// </summary>
        internal bool ApplyChannelOrder(int[] orderedIds)
        {
            if (!IsInitialized) return false;
            if (orderedIds == null || orderedIds.Length == 0) return false;

            try
            {
                var applicableOrder = BuildApplicablePlotOrder(orderedIds);
                if (applicableOrder == null || applicableOrder.Length == 0) return false;

                bool ok = _native.SetChannelOrder(applicableOrder, applicableOrder.Length);
                if (ok)
                {
                    lock (_plotOrderIds)
                    {
                        _plotOrderIds.Clear();
                        _plotOrderIds.AddRange(applicableOrder);
                    }
                }
                return ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Vertical counterpart of ApplyChannelOrder. A null preference yields the present channels
        /// in ascending order.
        /// </summary>
        private bool ApplyVerticalChannelOrder(IEnumerable<int> preferredOrder)
        {
            if (!IsInitialized) return false;

            try
            {
                var applicableOrder = BuildApplicablePlotOrder(preferredOrder);
                if (applicableOrder == null || applicableOrder.Length == 0) return false;

                bool ok = _native.SetVerticalChannelOrder(applicableOrder, applicableOrder.Length);
                if (ok)
                {
                    lock (_verticalPlotOrderIds)
                    {
                        _verticalPlotOrderIds.Clear();
                        _verticalPlotOrderIds.AddRange(applicableOrder);
                    }
                }
                return ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the present channels in the preferred order first, dropping out-of-range, absent
        /// and repeated ids, followed by the remaining present ids in ascending order. With present
        /// {2, 5, 7} and preference [7, 9, 2], the result is [7, 2, 5]. It returns null when no
        /// channel is present.
        /// </summary>
        private int[] BuildApplicablePlotOrder(IEnumerable<int> preferredOrder)
        {
            try
            {
                var existing = new HashSet<int>();
                for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                {
                    try { if (IsChannelPresent(id)) existing.Add(id); }
                    catch { }
                }
                if (existing.Count == 0) return null;

                var seen = new HashSet<int>();
                var ordered = new List<int>(existing.Count);

                if (preferredOrder != null)
                {
                    foreach (int id in preferredOrder)
                    {
                        if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                        if (!existing.Contains(id)) continue;
                        if (seen.Add(id)) ordered.Add(id);
                    }
                }

                for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                {
                    if (existing.Contains(id) && seen.Add(id))
                        ordered.Add(id);
                }

                return ordered.ToArray();
            }
            catch { return null; }
        }


        internal bool IsHistoryView() { return IsHistory; }

        internal bool IsStateSaveSuspended()
        {
            try { return _suspendStateSave; }
            catch { return false; }
        }

        /// <summary>
        /// Replaces the group order snapshot with the given names, trimmed and de-duplicated
        /// case-insensitively. With preserveMissing, earlier snapshot names absent from the new
        /// list are appended: order [B, a, blank] on snapshot [A, C] gives [B, a, C].
        /// </summary>
        internal void UpdateGroupOrderSnapshot(IEnumerable<string> order, bool preserveMissing = true)
        {
            try
            {
                var curated = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (order != null)
                {
                    foreach (var g0 in order)
                    {
                        var gn = (g0 ?? string.Empty).Trim();
                        if (gn.Length == 0) continue;
                        if (seen.Add(gn)) curated.Add(gn);
                    }
                }

                // Recover any previously-known group that is temporarily missing from the caller's order.
                // This prevents History state-save from dropping user-added empty groups because
                // UI order may be rebuilt on scroll/content changes.
                if (preserveMissing && _groupOrderSnapshot.Count > 0)
                {
                    for (int i = 0; i < _groupOrderSnapshot.Count; i++)
                    {
                        var gn = (_groupOrderSnapshot[i] ?? string.Empty).Trim();
                        if (gn.Length == 0) continue;
                        if (seen.Add(gn)) curated.Add(gn);
                    }
                }

                _groupOrderSnapshot.Clear();
                for (int i = 0; i < curated.Count; i++)
                {
                    _groupOrderSnapshot.Add(curated[i]);
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the list order snapshot with the in-range ids, keeping first occurrences; null
        /// clears it.
        /// </summary>
        internal void UpdateChannelListOrderSnapshot(IEnumerable<int> order)
        {
            try
            {
                var curated = new List<int>();
                var seen = new HashSet<int>();
                if (order != null)
                {
                    foreach (int id in order)
                    {
                        if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                        if (seen.Add(id)) curated.Add(id);
                    }
                }

                _channelListOrderIds.Clear();
                _channelListOrderIds.AddRange(curated);
            }
            catch { }
        }

        /// <summary>
        /// Removes every case-insensitive match of the trimmed name.
        /// </summary>
        internal void RemoveGroupFromOrderSnapshot(string name)
        {
            try
            {
                var gn = (name ?? string.Empty).Trim();
                if (gn.Length == 0) return;
                for (int i = _groupOrderSnapshot.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(_groupOrderSnapshot[i], gn, StringComparison.OrdinalIgnoreCase))
                        _groupOrderSnapshot.RemoveAt(i);
                }
            }
            catch { }
        }
        /// <summary>
        /// Single-id form of the multi-id drop.
        /// </summary>
        internal bool TryAddChannelByDropScreenPoint(int id, Point screenPt)
        {
            try
            {
                return TryAddChannelsByDropScreenPoint(new[] { id }, screenPt);
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds dropped channels and places them at the drop point in one native call. It returns
        /// false when the plot is not ready, the point lies outside it, or something throws, and
        /// true otherwise, including when history is busy and nothing is added. Channels are added
        /// through AddNewChannel with automatic placement suppressed, and those now present are
        /// inserted at the client point. The managed order for the current orientation is reloaded
        /// from native, the last dropped id becomes the anchor and is centred, and the state is
        /// saved.
        /// </summary>
        internal bool TryAddChannelsByDropScreenPoint(IEnumerable<int> ids, Point screenPt)
        {
            try
            {
                if (Panel == null || !Panel.IsHandleCreated) return false;

                Rectangle panelRect;
                Point clientPt;
                try
                {
                    // The screen rectangle tests the point, and the client point is what the
                    // native insert expects.
                    panelRect = Panel.RectangleToScreen(Panel.ClientRectangle);
                    clientPt = Panel.PointToClient(screenPt);
                }
                catch { return false; }

                if (!panelRect.Contains(screenPt))
                {
                    try
                    {
                        LogLibrary.Klog.Info($"[ChannelDragDrop][Skip] instance='{_instanceName}', reason='PointOutOfPlot', point=({screenPt.X},{screenPt.Y}), panelRect=({panelRect.Left},{panelRect.Top},{panelRect.Right},{panelRect.Bottom})", nameof(TryAddChannelsByDropScreenPoint));
                    }
                    catch { }
                    return false;
                }

                // A busy history query turns the drop into a no-op that still reports success.
                if (IsHistoryView() && IsHistoryQueryBusy())
                {
                    try
                    {
                        LogLibrary.Klog.Info($"[ChannelDragDrop][Skip] instance='{_instanceName}', reason='HistoryQueryBusy'", nameof(TryAddChannelsByDropScreenPoint));
                    }
                    catch { }
                    return true;
                }

                var queue = new List<int>();
                var queued = new HashSet<int>();
                try
                {
                    if (ids != null)
                    {
                        foreach (int id in ids)
                        {
                            if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                            if (queued.Add(id)) queue.Add(id);
                        }
                    }
                }
                catch { }
                // Nothing valid to add still counts as handled.
                if (queue.Count == 0) return true;

                try
                {
                    LogLibrary.Klog.Info($"[ChannelDragDrop][Begin] instance='{_instanceName}', screen=({screenPt.X},{screenPt.Y}), client=({clientPt.X},{clientPt.Y}), incoming=({string.Join(",", queue)})", nameof(TryAddChannelsByDropScreenPoint));
                }
                catch { }

                // Suppression keeps AddNewChannel from inserting each channel next to the
                // selection before the drop-point insert.
                _suppressAutoInsertBySelection = true;
                try
                {
                    foreach (int id in queue)
                    {
                        var e = new ItemCheckEventArgs(-1, CheckState.Checked, CheckState.Unchecked);
                        AddNewChannel(id, ref e);
                    }
                }
                finally
                {
                    _suppressAutoInsertBySelection = false;
                }

                // Insert all created channels at the drop point in a single native call.
                var createdIds = new List<int>();
                // Only channels that exist after AddNewChannel are inserted; failed or queued ones
                // are left out.
                try
                {
                    foreach (int id in queue)
                    {
                        bool present = false;
                        try { present = IsChannelPresent(id); }
                        catch { present = false; }
                        if (present) createdIds.Add(id);
                    }
                }
                catch { }

                bool ok = false;
                if (createdIds.Count > 0)
                {
                    // One native call inserts every created channel at the client point, in drop
                    // order.
                    try { ok = _native.InsertChannelsAtDropPoint(clientPt.X, clientPt.Y, createdIds.ToArray(), createdIds.Count); }
                    catch { ok = false; }
                }

                if (ok)
                {
                    // Mirror the drop insert to the managed order lists so SaveConfigNow keeps the same order.
                    if (_plotOrientation == PlotOrientation.VerticalRecorder)
                    {
                        // Vertical orientation uses a separate native order list. Patch it here
                        // so Save, Ord view, and later reloads see the same post-drop sequence.
                        var buf = new int[ChannelConstants.MaxChannels];
                        int n = 0;
                        // Vertical mode keeps a separate native order, which is reloaded here.
                        try { n = _native.GetVerticalChannelOrder(buf, buf.Length); }
                        catch { n = 0; }
                        lock (_verticalPlotOrderIds)
                        {
                            _verticalPlotOrderIds.Clear();
                            for (int i = 0; i < n; i++)
                            {
                                int id = buf[i];
                                if (id >= 1 && id <= ChannelConstants.MaxChannels && !_verticalPlotOrderIds.Contains(id))
                                    _verticalPlotOrderIds.Add(id);
                            }
                        }
                    }
                    else
                    {
                        // Horizontal mode reloads the managed order through
                        // GetSeedPlotOrderSnapshot.
                        int[] nativeSeq = GetSeedPlotOrderSnapshot();
                        lock (_plotOrderIds)
                        {
                            _plotOrderIds.Clear();
                            if (nativeSeq != null && nativeSeq.Length > 0) _plotOrderIds.AddRange(nativeSeq);
                        }
                    }
                }

                try { _listHandler?.SyncPseudoChecks(); } catch { }
                try
                {
                    // The last dropped id is used even if it was not created, because
                    // CenterSelectedChannelInChartView requires only an in-range id.
                    int dropAnchorId = queue[queue.Count - 1];
                    _lastInsertionAnchorPlotId = dropAnchorId;
                    CenterSelectedChannelInChartView(dropAnchorId);
                }
                catch { }

                try { SaveConfigNow(); } catch { }
                try
                {
                    string outOrd;
                    if (_plotOrientation == PlotOrientation.VerticalRecorder)
                    {
                        lock (_verticalPlotOrderIds) { outOrd = string.Join(",", _verticalPlotOrderIds); }
                    }
                    else
                    {
                        lock (_plotOrderIds) { outOrd = string.Join(",", _plotOrderIds); }
                    }
                    LogLibrary.Klog.Info($"[ChannelDragDrop][End] instance='{_instanceName}', orientation={_plotOrientation}, applied={ok}, order=({outOrd})", nameof(TryAddChannelsByDropScreenPoint));
                }
                catch { }

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Item checks are ignored before init; after that, the gate decides.
        /// </summary>
        internal bool CanProcessItemCheck()
        {
            if (!IsInitialized) return false;
            return _itemCheckGate.CanProcessItemCheck();
        }

        /// <summary>
        /// Takes the one-time allowance granted by AllowOneProgrammaticToggle.
        /// </summary>
        internal bool ConsumeAllowProgrammaticToggle()
        {
            return _itemCheckGate.ConsumeAllowOnce();
        }


        /// <summary>
        /// Allows the next programmatic check toggle to pass the item-check gate.
        /// </summary>
        internal void AllowOneProgrammaticToggleForUI()
        {
            AllowOneProgrammaticToggle();
        }

        private void AllowOneProgrammaticToggle()
        {
            _itemCheckGate.AllowOneProgrammaticToggle();
        }

        /// <summary>
        /// Loads the default configuration and rebuilds channels from it. History without usable
        /// state keeps the current setup. Otherwise metadata is reset and refilled from the file.
        /// Active channels are created in one batch, or one by one with backfill suppressed, and
        /// the saved plot and vertical orders are applied to the channels that exist. The list and
        /// its checks are refreshed in every case.
        /// </summary>
        private void TryAutoLoadChannels()
        {
            string path = GetDefaultConfigPath();
            try
            {
                try
                {
                    var dto = ChannelPersistence.Load(path, GetStateStorageDbPath());
                    try
                    {
                        int persistedCh = dto?.Channels != null ? dto.Channels.Count : 0;
                        int persistedActive = 0;
                        try
                        {
                            if (dto?.Channels != null)
                            {
                                for (int i = 0; i < dto.Channels.Count; i++)
                                {
                                    if (dto.Channels[i] != null && dto.Channels[i].Active) persistedActive++;
                                }
                            }
                        }
                        catch { persistedActive = 0; }

                        LogLibrary.Klog.Info($"[HistoryRestore][LoadBegin] instance='{_instanceName}', isHistory={IsHistory}, stateDb='{GetStateStorageDbPath() ?? string.Empty}', cfg='{path}', dtoChannels={persistedCh}, dtoActive={persistedActive}, dtoPlotOrder={(dto?.PlotOrder?.Count ?? 0)}, dtoGroupNames={(dto?.GroupNames?.Count ?? 0)}, dtoGroupOrder={(dto?.GroupOrder?.Count ?? 0)}", nameof(TryAutoLoadChannels));
                    }
                    catch { }
                    // An empty or blank stored state leaves the current history channels in place.
                    if (IsHistory && !HasUsableRestoreState(dto))
                    {
                        try { LogLibrary.Klog.Info($"[HistoryRestore][LoadSkip] instance='{_instanceName}', isHistory={IsHistory}, stateDb='{GetStateStorageDbPath() ?? string.Empty}', reason='NoUsableStatePreserveCurrent'", nameof(TryAutoLoadChannels)); } catch { }
                        return;
                    }
                    // Reset 
                    try
                    {
                        // The reset keeps valid height weights and vertical widths, so channels
                        // absent from the file retain their layout.
                        for (int i = 0; i < _channels.Length; i++)
                        {
                            var m = _channels[i];
                            if (m == null) continue;
                            m.PlcAddress = string.Empty;
                            m.Description = string.Empty;
                            m.GroupName = "DefaultGroup";
                            m.Mode = ViewMode.UInt16;
                            m.DesiredActive = false;
                            if (m.HeightWeight <= 0f) m.HeightWeight = 1f;
                            if (m.VerticalWidth < 150f || m.VerticalWidth > 4096f) m.VerticalWidth = 320f;
                        }
                    }
                    catch { }

                    if (dto?.Channels != null)
                    {
                        // Reset plot order before restoring
                        try { lock (_plotOrderIds) { _plotOrderIds.Clear(); } }
                        catch { }
                        try { lock (_verticalPlotOrderIds) { _verticalPlotOrderIds.Clear(); } }
                        catch { }
                        // Restore the channel list order regardless of plot state
                        try { UpdateChannelListOrderSnapshot(dto.Order); }
                        catch { }
                        int restoredCount = 0;

                        int n = Math.Min(_channels.Length, dto.Channels.Count);

                        // Restored channels keep the saved order instead of being placed next to
                        // the selection.
                        _suppressAutoInsertBySelection = true;
                        try
                        {
                            bool batchCreated = false;
                            try
                            {
                                var desiredIds = new List<int>();
                                var labels = new List<string>();
                                var isBitFlags = new List<bool>();
                                var weights = new List<float>();

                                for (int i = 0; i < n; i++)
                                {
                                    var cfg0 = dto.Channels[i] ?? new ChannelConfigDto();
                                    var meta0 = _channels[i];
                                    meta0.PlcAddress = cfg0.PlcAddress ?? string.Empty;
                                    meta0.Description = cfg0.Description ?? string.Empty;
                                    meta0.GroupName = string.IsNullOrWhiteSpace(cfg0.GroupName) ? "DefaultGroup" : cfg0.GroupName;
                                    meta0.Mode = ChannelPersistence.ParseViewModeOrDefault(cfg0.ViewMode);
                                    meta0.DesiredActive = cfg0.Active;
                                    try { if (cfg0.HeightWeight > 0f) meta0.HeightWeight = cfg0.HeightWeight; }
                                    catch { }
                                    try { if (cfg0.VerticalWidth >= 150f) meta0.VerticalWidth = cfg0.VerticalWidth; }
                                    catch { }
                                    // Inactive entries only update metadata.
                                    if (!cfg0.Active) continue;

                                    int id = i + 1;
                                    string label = BuildChannelLabel(id);
                                    bool isBit = false;
                                    try
                                    {
                                        string a = string.IsNullOrWhiteSpace(meta0?.PlcAddress) ? $"{"M"}{id}" : meta0.PlcAddress;
                                        isBit = IsBitAddress(a);
                                    }
                                    catch { isBit = false; }
                                    float w = 1f;
                                    try { w = (meta0 != null) ? meta0.HeightWeight : 1f; }
                                    catch { w = 1f; }
                                    // Weights are normalized as in AddNewChannel before being
                                    // handed to the batch.
                                    if (w <= 1f) w = isBit ? 1f : 180f;
                                    if (!isBit && w < 180f) w = 180f;
                                    try { meta0.HeightWeight = w; } catch { }

                                    desiredIds.Add(id);
                                    labels.Add(label);
                                    isBitFlags.Add(isBit);
                                    weights.Add(w);
                                }

                                if (desiredIds.Count > 0)
                                {
                                    batchCreated = _native.CreateChannelsBatch(desiredIds.ToArray(), labels.ToArray(), isBitFlags.ToArray(), weights.ToArray(), desiredIds.Count);
                                    if (batchCreated)
                                    {
                                        try
                                        {
                                            for (int bi = 0; bi < desiredIds.Count; bi++)
                                            {
                                                int id = desiredIds[bi];
                                                _knownNativeChannels.Add(id);
                                                float bpw = _channels[id - 1]?.VerticalWidth ?? 320f;
                                                _native.SetChannelVerticalWidth(id, bpw);
                                            }
                                        }
                                        catch { }

                                        restoredCount = desiredIds.Count;
                                        try
                                        {
                                            lock (_plotOrderIds)
                                            {
                                                _plotOrderIds.Clear();
                                                // The managed order starts as the created ids in
                                                // ascending order and is replaced below by the saved
                                                // order.
                                                _plotOrderIds.AddRange(desiredIds);
                                            }
                                        }
                                        catch { }
                                        // StartFeedForChannel returns for non-online instances
                                        // anyway; history is excluded explicitly here.
                                        if (!IsHistory)
                                        {
                                            try
                                            {
                                                for (int fi = 0; fi < desiredIds.Count; fi++) StartFeedForChannel(desiredIds[fi]);
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                            catch { batchCreated = false; }

                            if (!batchCreated)
                            {
                                // Fallback: add channels one by one with history backfill suppressed.
                                using (SuppressHistoryBackfillOnChannelAddScope())
                                {
                                    // The fallback rewrites the same metadata as the batch loop
                                    // and then adds each active channel; restoredCount counts
                                    // attempts.
                                    for (int i = 0; i < n; i++)
                                    {
                                        var cfg = dto.Channels[i] ?? new ChannelConfigDto();
                                        var meta = _channels[i];
                                        meta.PlcAddress = cfg.PlcAddress ?? string.Empty;
                                        meta.Description = cfg.Description ?? string.Empty;
                                        meta.GroupName = string.IsNullOrWhiteSpace(cfg.GroupName) ? "DefaultGroup" : cfg.GroupName;
                                        meta.Mode = ChannelPersistence.ParseViewModeOrDefault(cfg.ViewMode);
                                        meta.DesiredActive = cfg.Active;
                                        try { if (cfg.HeightWeight > 0f) meta.HeightWeight = cfg.HeightWeight; }
                                        catch { }
                                        try { if (cfg.VerticalWidth >= 150f) meta.VerticalWidth = cfg.VerticalWidth; }
                                        catch { }
                                        if (!cfg.Active) continue;

                                        var e = new ItemCheckEventArgs(-1, CheckState.Checked, CheckState.Unchecked);
                                        try { AddNewChannel(i + 1, ref e); }
                                        catch { }
                                        try { restoredCount++; }
                                        catch { }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            _suppressAutoInsertBySelection = false;
                        }

                        // Restore the plot order from the stored order
                        try
                        {
                            // The saved plot order is stored as is, even if it contains ids not
                            // present. It is then applied natively, filtered to present channels,
                            // and a successful apply replaces it with the applied order.
                            int[] savedOrder = null;
                            if (dto.PlotOrder != null && dto.PlotOrder.Count > 0)
                                savedOrder = dto.PlotOrder.ToArray();

                            // Always restore the managed plot order snapshot even when native is missing or slow
                            lock (_plotOrderIds)
                            {
                                _plotOrderIds.Clear();
                                if (savedOrder != null && savedOrder.Length > 0)
                                    _plotOrderIds.AddRange(savedOrder);
                            }

                            int[] applicableOrder = null;
                            // Without a saved order, the present channels in ascending order are
                            // applied.
                            if (dto.PlotOrder != null && dto.PlotOrder.Count > 0)
                                applicableOrder = BuildApplicablePlotOrder(dto.PlotOrder);
                            else
                                applicableOrder = BuildApplicablePlotOrder(null);

                            if (applicableOrder != null && applicableOrder.Length > 0)
                            {
                                ApplyChannelOrder(applicableOrder);
                            }

                            // The vertical order falls back to the plot order when none was saved.
                            IEnumerable<int> verticalSeed = (dto.VerticalPlotOrder != null && dto.VerticalPlotOrder.Count > 0)
                                ? dto.VerticalPlotOrder
                                : dto.PlotOrder;
                            ApplyVerticalChannelOrder(verticalSeed);
                        }
                        catch { }

                        // History restore summary: restored, desired and active channel counts.
                        try
                        {
                            int dbgActive = 0;
                            try { dbgActive = GetActiveChannelIds()?.Count ?? 0; }
                            catch { dbgActive = 0; }
                            int dbgDesired = 0;
                            try { dbgDesired = GetDesiredActiveChannelIds()?.Count ?? 0; }
                            catch { dbgDesired = 0; }
                            LogLibrary.Klog.Info($"[HistoryRestore][LoadEnd] instance='{_instanceName}', isHistory={IsHistory}, stateDb='{GetStateStorageDbPath() ?? string.Empty}', restoredActive={restoredCount}, desiredNow={dbgDesired}, activeNow={dbgActive}", nameof(TryAutoLoadChannels));
                        }
                        catch { }
                    }
                }
                catch { }
            }
            finally
            {
                // Runs even after an early return, so the list reflects whatever metadata is now
                // held.
                RefreshChannelListSafe();
                try { _listHandler?.SyncPseudoChecks(); } catch { }
            }
        }

        /// <summary>
        /// Empty outside history or when no database path is set.
        /// </summary>
        internal string GetHistoryStateStorageDbPathForLog()
        {
            try
            {
                return GetStateStorageDbPath() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Runs the full restore with saving suspended: channels, splitter, list, order list, UI
        /// state, and then selection of the top plot. Afterwards saving is switched back on
        /// unconditionally, and ReloadConfigurationFromStorage then restores the value it saw on
        /// entry.
        /// </summary>
        private void RunRestoreSequence()
        {
            _suspendStateSave = true;
            try
            {
                try
                {
                    int dbgActiveBefore = 0;
                    int dbgDesiredBefore = 0;
                    try { dbgActiveBefore = GetActiveChannelIds()?.Count ?? 0; }
                    catch { dbgActiveBefore = 0; }
                    try { dbgDesiredBefore = GetDesiredActiveChannelIds()?.Count ?? 0; }
                    catch { dbgDesiredBefore = 0; }
                    LogLibrary.Klog.Info($"[HistoryRestore][RunSequence][Begin] instance='{_instanceName}', isHistory={IsHistory}, stateDb='{GetStateStorageDbPath() ?? string.Empty}', activeBefore={dbgActiveBefore}, desiredBefore={dbgDesiredBefore}", nameof(RunRestoreSequence));
                }
                catch { }
                try { TryAutoLoadChannels(); }
                catch { }
                try { RestoreSplitStateIfNeeded(); }
                catch { }
                try { RefreshChannelListSafe(); }
                catch { }
                try { _listHandler?.RebuildOrderList(); }
                catch { }
                try { RestorePersistedUiState(); }
                catch { }
                try { ForceSelectTopPlotIfAny(); }
                catch { }
                try
                {
                    int dbgActiveAfter = 0;
                    int dbgDesiredAfter = 0;
                    try { dbgActiveAfter = GetActiveChannelIds()?.Count ?? 0; }
                    catch { dbgActiveAfter = 0; }
                    try { dbgDesiredAfter = GetDesiredActiveChannelIds()?.Count ?? 0; }
                    catch { dbgDesiredAfter = 0; }
                    LogLibrary.Klog.Info($"[HistoryRestore][RunSequence][End] instance='{_instanceName}', isHistory={IsHistory}, stateDb='{GetStateStorageDbPath() ?? string.Empty}', activeAfter={dbgActiveAfter}, desiredAfter={dbgDesiredAfter}", nameof(RunRestoreSequence));
                }
                catch { }
            }
            finally
            {
                _suspendStateSave = false;
            }
        }

        /// <summary>
        /// Selects the first plot of the native horizontal order and makes it the insertion anchor.
        /// </summary>
        private void ForceSelectTopPlotIfAny()
        {
            try
            {
                if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return;

                int[] seq = GetSeedPlotOrderSnapshot();
                if (seq == null || seq.Length == 0) return;

                int topId = seq[0];
                if (topId < 1 || topId > ChannelConstants.MaxChannels) return;

                try { _selectedRenderedPlotId = topId; } catch { }
                try { _lastInsertionAnchorPlotId = topId; } catch { }
                try { SyncSelectedPlotIdToNative(topId); } catch { }
                try { LogLibrary.Klog.Info($"[ChannelDragDrop][StartupSelectTop] instance='{_instanceName}', topId={topId}, order=({string.Join(",", seq)})", nameof(ForceSelectTopPlotIfAny)); } catch { }
            }
            catch { }
        }


        /// <summary>
        /// Gets the current view range of the native plot (if available).
        /// </summary>
        internal bool TryGetViewRange(out double startSec, out double endSec)
        {
            // Both outs are 0 when native is missing or throws; otherwise they hold what native
            // wrote.
            startSec = 0.0;
            endSec = 0.0;
            try
            {
                return _native != null && _native.GetViewRange(out startSec, out endSec);
            }
            catch
            {
                startSec = 0.0;
                endSec = 0.0;
                return false;
            }
        }

        internal bool TryGetVisibleDataRange(out double startSec, out double endSec)
        {
            startSec = 0.0;
            endSec = 0.0;
            try
            {
                return _native != null && _native.GetVisibleDataRange(out startSec, out endSec);
            }
            catch
            {
                startSec = 0.0;
                endSec = 0.0;
                return false;
            }
        }

        /// <summary>
        /// Forwards the native pan-change query; start and end are meaningful only when it returns
        /// true.
        /// </summary>
        internal bool TryGetAndClearPanChanged(out double startSec, out double endSec)
        {
            startSec = 0.0;
            endSec = 0.0;
            try
            {
                return _native != null && _native.GetAndClearPanChanged(out startSec, out endSec);
            }
            catch
            {
                startSec = 0.0;
                endSec = 0.0;
                return false;
            }
        }

        /// <summary>
        /// Copy of the native horizontal order without filtering. It is empty when native is
        /// missing, reports no channels, or throws.
        /// </summary>
        internal int[] GetNativeChannelOrderSnapshot()
        {
            try
            {
                var buf = new int[ChannelConstants.MaxChannels];
                int n = _native != null ? _native.GetChannelOrder(buf, buf.Length) : 0;
                if (n <= 0) return Array.Empty<int>();
                // A count larger than the buffer is clamped.
                if (n > buf.Length) n = buf.Length;

                var outIds = new int[n];
                Array.Copy(buf, outIds, n);
                return outIds;
            }
            catch { return Array.Empty<int>(); }
        }

        /// <summary>
        /// History only. It is a batch append without conversion, so the values must already be
        /// view values.
        /// </summary>
        internal void AddHistoryChannelSamples(int channelId, double[] times, float[] values, int count)
        {
            if (!IsHistory || _native == null || times == null || values == null || count <= 0) return;
            try { _native.AddChannelSamplesAt(channelId, times, values, count); }
            catch { }
        }

        internal void AddHistoryChannelSample(int channelId, double timeSec, float value)
        {
            if (!IsHistory || _native == null) return;
            try { _native.AddChannelSampleAt(channelId, timeSec, value); }
            catch { }
        }

        internal bool TrySetViewRange(double startSec, double endSec)
        {
            try { return _native != null && _native.SetViewRange(startSec, endSec); }
            catch { return false; }
        }
        internal void FitViewAll()
        {
            try { _native?.FitViewAll(); }
            catch { }
        }

        // Must be called after the primary layout is complete (e.g., on window shown or tab attach).

        public void ReloadConfigurationFromStorage(bool clearAllChannelsFirst = true)
        {
            try
            {
                // Reloads the whole channel setup from storage. Saves are suspended throughout,
                // and history refuses to clear when the stored state is unusable. With
                // clearAllChannelsFirst, group memory is reset and every channel removed, in one
                // native call or per channel if that fails. RunRestoreSequence, a resize and the
                // previous suspension value follow.
                bool oldSuspend = false;
                try { oldSuspend = _suspendStateSave; }
                catch { oldSuspend = false; }

                // Suspend configuration saves during a reload.
                // RemoveChannel() and AddNewChannel() immediately save configuration for each channel,
                // which can cause rapid disk writes. This flag prevents saving until the reload is complete.
                try { _suspendStateSave = true; }
                catch { }
                // Guard: never clear current history UI on empty/invalid DB state load.
                if (IsHistory && clearAllChannelsFirst && !HasUsableRestoreStateForCurrentStorage())
                {
                    try { LogLibrary.Klog.Info($"[HistoryRestore][ReloadSkip] instance='{_instanceName}', db='{(GetStateStorageDbPath() ?? string.Empty)}', reason='NoUsableStatePreserveCurrent'", nameof(ReloadConfigurationFromStorage)); } catch { }
                    // The skip path restores the entry value before returning.
                    try { _suspendStateSave = oldSuspend; } catch { _suspendStateSave = false; }
                    return;
                }
                if (clearAllChannelsFirst)
                {
                    // Batch path can be much faster when CreateChannels support is available.
                    // If batch is not available, keep the previous per-item fallback unchanged.

                    // Avoid stale in-memory group snapshot from previous DB/session.
                    try { _groupOrderSnapshot.Clear(); } catch { }
                    // Group metadata from the previous database must not carry over.
                    try { _listHandler?.ResetOrderGroupMetadata(); } catch { }

                    bool cleared = false;
                    try { cleared = TryClearAllChannelsBatch(); }
                    catch { cleared = false; }

                    if (!cleared)
                    {
                        // Start from a clean slate: remove any existing channels first
                        for (int id = 1; id <= ChannelConstants.MaxChannels; id++)
                        {
                            var e = new ItemCheckEventArgs(-1, CheckState.Unchecked, CheckState.Checked);
                            try { RemoveChannel(id, ref e); } catch { }
                        }
                    }
                }

                // Runs even without clearing, in which case existing channels stay and the stored
                // active ones are added.
                RunRestoreSequence();

                // Native plot might not be fully initialized or the control size may have changed after loading. Safely trigger a resize to match the current control dimensions
                try { ForceResizeOnce(); } catch { }

                // Restores the value seen on entry, since RunRestoreSequence ended by setting it
                // to false.
                try { _suspendStateSave = oldSuspend; } catch { _suspendStateSave = false; }
            }
            catch
            {
                // Ensure saves can resume if something unexpected happens
                try { _suspendStateSave = false; } catch { }
            }
        }

        // Avoid transient/empty load during History tab visual refresh from clearing current in-memory layout.
        private bool HasUsableRestoreStateForCurrentStorage()
        {
            try
            {
                // Loads the stored state only to judge it; nothing is applied here.
                var dto = ChannelPersistence.Load(GetDefaultConfigPath(), GetStateStorageDbPath());
                return HasUsableRestoreState(dto);
            }
            catch { return false; }
        }

        /// <summary>
        /// Stored state counts as usable if it has a plot or vertical order, or a channel that is
        /// active or has an address, a description or a group other than DefaultGroup. A file of
        /// blank, inactive defaults is unusable.
        /// </summary>
        private static bool HasUsableRestoreState(ChannelsFileDto dto)
        {
            try
            {
                if (dto == null) return false;
                if (dto.PlotOrder != null && dto.PlotOrder.Count > 0) return true;
                if (dto.VerticalPlotOrder != null && dto.VerticalPlotOrder.Count > 0) return true;
                if (dto.Channels != null)
                {
                    for (int i = 0; i < dto.Channels.Count; i++)
                    {
                        var ch = dto.Channels[i];
                        if (ch == null) continue;
                        if (ch.Active) return true;
                        if (!string.IsNullOrWhiteSpace(ch.PlcAddress)) return true;
                        if (!string.IsNullOrWhiteSpace(ch.Description)) return true;
                        if (!string.IsNullOrWhiteSpace(ch.GroupName) && !string.Equals(ch.GroupName.Trim(), "DefaultGroup", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Replaces any pending delayed restore with a one-shot timer. The timer runs
        /// RunRestoreSequence once on the UI thread after delayMs; the plot panel handle handler
        /// passes 500.
        /// </summary>
        private void ScheduleDelayedRestore(int delayMs)
        {
            // Schedule a one-shot timer to run the restore sequence after a delay
            try
            {
                try { LogLibrary.Klog.Info($"[HistoryRestore][ScheduleDelayedRestore] instance='{_instanceName}', isHistory={IsHistory}, delayMs={delayMs}, stateDb='{GetStateStorageDbPath() ?? string.Empty}'", nameof(ScheduleDelayedRestore)); } catch { }
                if (_delayedRestoreTimer != null)
                {
                    try { _delayedRestoreTimer.Stop(); _delayedRestoreTimer.Dispose(); }
                    catch { }
                    _delayedRestoreTimer = null;
                }


                _delayedRestoreTimer = new Timer();
                _delayedRestoreTimer.Interval = delayMs;
                // The timer is stopped and disposed before the restore runs, so a slow restore
                // cannot tick again.
                _delayedRestoreTimer.Tick += (s, e) =>
                {
                    try { _delayedRestoreTimer.Stop(); _delayedRestoreTimer.Dispose(); }
                    catch { }
                    _delayedRestoreTimer = null;
                    try { LogLibrary.Klog.Info($"[HistoryRestore][DelayedRestoreTick] instance='{_instanceName}', isHistory={IsHistory}, stateDb='{GetStateStorageDbPath() ?? string.Empty}'", nameof(ScheduleDelayedRestore)); } catch { }
                    RunRestoreSequence();
                };
                _delayedRestoreTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Applies the layout parts of the saved state. Orientation and time direction are set
        /// without re-saving. It also restores both lists' column widths, the order list's group
        /// names, order and collapsed groups, height weights and vertical widths, the vertical
        /// order, and the plot-only group filter. Channel creation and plot order are not handled
        /// here.
        /// </summary>
        private void RestorePersistedUiState()
        {
            try
            {
                var dto = ChannelPersistence.Load(GetDefaultConfigPath(), GetStateStorageDbPath());
                if (dto == null) return;

                SetPlotOrientation((dto.PlotOrientation == (int)PlotOrientation.VerticalRecorder)
                    ? PlotOrientation.VerticalRecorder
                    : PlotOrientation.HorizontalTrend, false);
                SetVerticalTimeDirection((dto.VerticalTimeDirection == (int)VerticalTimeDirection.LatestAtBottom)
                    ? VerticalTimeDirection.LatestAtBottom
                    : VerticalTimeDirection.LatestAtTop, false);

                // Restore channel list column widths/header names (if saved)
                try
                {
                    // Resetting first lets a new load apply widths again.
                    _channelsColumnsRestorer.ResetForNewLoad();
                    if (dto.ChannelsColumnHeaderNames != null && dto.ChannelsColumnHeaderNames.Count > 0 &&
                        dto.ChannelsColumnWidths != null && dto.ChannelsColumnWidths.Count > 0)
                    {
                        _channelsColumnsRestorer.SetSaved(dto.ChannelsColumnHeaderNames.ToArray(), dto.ChannelsColumnWidths.ToArray());
                        _channelsColumnsRestorer.ApplyIfAvailable();
                    }
                }
                catch { }

                // Restore order list column widths/header names (if saved) and apply current UI if available
                try
                {
                    var olvOrder = GetOrderListView();
                    if (olvOrder != null)
                    {
                        _orderColumnsRestorer.ResetForNewLoad();
                        if (dto.OrderColumnHeaderNames != null && dto.OrderColumnHeaderNames.Count > 0 &&
                            dto.OrderColumnWidths != null && dto.OrderColumnWidths.Count > 0)
                        {
                            _orderColumnsRestorer.SetSaved(dto.OrderColumnHeaderNames.ToArray(), dto.OrderColumnWidths.ToArray());
                            _orderColumnsRestorer.ApplyIfAvailable();
                        }
                    }
                }
                catch { }

                // Restore order group metadata + collapsed groups for the Ord (OLV) grid.
                // This only touches groups; channel list order and order-list order are handled elsewhere.
                try
                {
                    var olv = GetOrderListView();
                    if (olv != null)
                    {
                        // The group order also seeds the snapshot, keeping earlier names.
                        olv.ApplyGroupMetadata(dto.GroupNames, dto.GroupOrder, dto.CollapsedGroups ?? new List<string>());
                        if (dto.GroupOrder != null && dto.GroupOrder.Count > 0)
                            UpdateGroupOrderSnapshot(dto.GroupOrder, preserveMissing: true);
                    }
                }
                catch { }

                // Restore ActHeight/ActVWidth from persisted state.
                // Must run after native plot is initialized and channels are present so height-weight is applied to live native channels.
                try
                {
                    // Height weights and widths are applied to native channels that exist and
                    // written into the metadata. Widths outside 150..4096 become 320, and
                    // non-positive weights are skipped.
                    if (dto.Channels != null && IsInitialized && Panel != null && Panel.IsHandleCreated)
                    {
                        int n = Math.Min(_channels.Length, dto.Channels.Count);
                        for (int i = 0; i < n; i++)
                        {
                            float w = 1f;
                            float width = 320f;
                            try { w = dto.Channels[i]?.HeightWeight ?? 1f; }
                            catch { w = 1f; }
                            try { width = dto.Channels[i]?.VerticalWidth ?? 320f; }
                            catch { width = 320f; }

                            int id = i + 1;
                            if (w > 0f)
                            {
                                if (IsChannelPresent(id))
                                {
                                    try { _native.SetChannelHeightWeight(id, w); }
                                    catch { }
                                }
                                try { _channels[id - 1].HeightWeight = w; }
                                catch { }
                            }

                            if (width < 150f || width > 4096f) width = 320f;
                            if (IsChannelPresent(id))
                            {
                                try { _native.SetChannelVerticalWidth(id, width); }
                                catch { }
                            }
                            try { _channels[id - 1].VerticalWidth = width; }
                            catch { }
                        }
                    }
                }
                catch { }

                try
                {
                    // Final vertical-only seed after PlotOrder load.
                    // Keep this after load path, but preserve legacy fallback when VerticalPlotOrder is absent.
                    IEnumerable<int> verticalSeed = (dto.VerticalPlotOrder != null && dto.VerticalPlotOrder.Count > 0)
                        ? dto.VerticalPlotOrder
                        : dto.PlotOrder;
                    // Runs after the channels exist, so the vertical order can be applied to them.
                    ApplyVerticalChannelOrder(verticalSeed);
                }
                catch { }

                // Restores which group, if any, the plot shows on its own.
                try { _listHandler?.RestorePlotOnlyGroupFilter(dto.PlotOnlyGroupName); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Forces a reload of column widths from config and reapplies to UI, even if attached after the initial startup.
        /// </summary>
        public void ForceReloadColumnWidths()
        {
            try
            {
                // Both restorers are reset so the saved widths are applied again even if they were
                // applied before.
                _channelsColumnsRestorer.ResetForNewLoad();
                _orderColumnsRestorer.ResetForNewLoad();
                RestorePersistedUiState();
                try { _listHandler?.SyncPseudoChecks(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Forces a reload of Splitter from config and reapplies to UI.
        /// </summary>
        public void ForceRestoreSplitState()
        {
            try
            {
                // Clearing the guard lets RestoreSplitStateIfNeeded run again.
                _restoredSplitState = false;

                RestoreSplitStateIfNeeded();
            }
            catch { }
        }

        internal void SetHistoryQueryBusy(bool busy)
        {
            // Non-history instances always store false, so IsHistoryQueryBusy is false outside
            // history.
            if (!IsHistoryView()) { _historyQueryBusy = false; return; }

            _historyQueryBusy = busy;
        }
        internal bool IsHistoryQueryBusy()
        {
            return IsHistoryView() && _historyQueryBusy;
        }
        internal IDisposable SuppressHistoryBackfillOnChannelAddScope()
        {
            return new HistoryBackfillSuppressScope(this);
        }
        /// <summary>
        /// Disposable scope for _suppressHistoryBackfillOnChannelAdd: the flag is set on creation
        /// and cleared on Dispose. A second Dispose does nothing because the owner has been
        /// released.
        /// </summary>
        private sealed class HistoryBackfillSuppressScope : IDisposable
        {
            private PlotPanelManager _owner;
            public HistoryBackfillSuppressScope(PlotPanelManager owner)
            {
                _owner = owner;
                if (_owner != null)
                {
                    _owner._suppressHistoryBackfillOnChannelAdd = true;
                }
            }

            public void Dispose()
            {
                if (_owner != null)
                {
                    _owner._suppressHistoryBackfillOnChannelAdd = false;
                    _owner = null;
                }
            }
        }
        private sealed class ChannelFeed
        {
            public double T;        // timestamp in seconds
            public double Dt;       // period
            /// <summary>
            /// Value function chosen by StartFeedForChannel, either Math.Sin or Math.Cos.
            /// </summary>
            public Func<double, double> Fn;
        }

        /// <summary>
        /// Recreates one native channel to reset its buffer. The native height weight is saved into
        /// metadata, and the channel is removed and created again with its label, bit flag, height
        /// weight (the preserved native value first) and vertical width (320 if outside 150..4096).
        /// It returns false if not ready, out of range, or creation failed. The native order is not
        /// restored here; callers reapply it.
        /// </summary>
        public bool RecreateChannelBuffer(int id)
        {
            if (id < 1 || id > ChannelConstants.MaxChannels) return false;
            if (!(IsInitialized && Panel != null) || !Panel.IsHandleCreated) return false;

            try
            {
                // Address and height-weight should now be preserved
                string label = null;
                float preservedHw = -1f;
                try { label = BuildChannelLabel(id); }
                catch { label = null; }

                try
                {
                    var nameSb = new StringBuilder(256);
                    int tType, dev;
                    float hw;
                    // Only a positive native weight is preserved; otherwise the metadata value is
                    // used below.
                    if (_native.GetChannelInfo(id, nameSb, nameSb.Capacity, out tType, out dev, out hw))
                    {

                        if (hw > 0f) preservedHw = hw;
                    }
                }
                catch { }
                if (string.IsNullOrEmpty(label))
                {
                    try { label = BuildChannelLabel(id); }
                    catch { label = id.ToString(); }
                }

                // Copy the native height weight into the managed model before recreating the channel
                try { if (preservedHw > 0f) _channels[id - 1].HeightWeight = preservedHw; }
                catch { }

                // Removal comes before re-creation under the same id.
                try { _native.RemoveChannel(id); }
                catch { }

                int res = 0;
                try { res = _native.CreateChannelWithId(id, label); }
                catch { res = 0; }

                // If re-creation fails, the channel stays removed and false is returned.
                if (res <= 0) return false;

                try
                {
                    string a = string.IsNullOrWhiteSpace(_channels[id - 1]?.PlcAddress) ? $"{"M"}{id}" : _channels[id - 1].PlcAddress;
                    bool isBit = IsBitAddress(a);
                    _native.SetChannelIsBit(id, isBit);
                }
                catch { }

                try
                {
                    float w = 1f;
                    if (preservedHw > 0f)
                    {
                        w = preservedHw;
                    }
                    else
                    {

                        try { w = _channels[id - 1]?.HeightWeight ?? 1f; }
                        catch { w = 1f; }
                    }
                    if (w > 0f) _native.SetChannelHeightWeight(id, w);
                }
                catch { }

                try
                {
                    float width = _channels[id - 1]?.VerticalWidth ?? 320f;
                    if (width < 150f || width > 4096f) width = 320f;
                    _native.SetChannelVerticalWidth(id, width);
                }
                catch { }

                // Marks the id as created here, for IsChannelPresent.
                try { _knownNativeChannels.Add(id); }
                catch { }
                return true;
            }
            catch { return false; }

        }

        /// <summary>
        /// Initializes the native plot if this has not been done yet; it needs the plot panel
        /// handle.
        /// </summary>
        public void EnsureNativeInitialized()
        {
            if (!IsInitialized && Panel != null) InitializeNativePlot();
        }

        /// <summary>
        /// Produces the canonical form of a user-entered device address. The text is trimmed and
        /// upper-cased, and a known two-character prefix is preferred over a one-character one,
        /// followed by digits. Hex devices (X, Y, B, W, SB, SW, DX, DY) accept 0-9 and A-F, lose
        /// leading zeros and get exactly one leading 0. Others accept decimal digits only and lose
        /// leading zeros. Anything else, including blank input or a bare prefix, becomes "M1". If W
        /// and D are device names, " w001a " gives "W01A" and "d0100" gives "D100".
        /// </summary>
        internal static string NormalizeAddressInput(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "M1";
            string v = input.Trim().ToUpperInvariant();

            string prefix = null;
            int start = 0;
            if (v.Length >= 2)
            {
                string two = v.Substring(0, 2);
                if (_melsecDeviceNames.Contains(two))
                {
                    prefix = two;
                    start = 2;
                }
            }
            // A one-character prefix is tried only when no two-character prefix matched.
            if (prefix == null && v.Length >= 1)
            {
                string one = v.Substring(0, 1);
                if (_melsecDeviceNames.Contains(one))
                {
                    prefix = one;
                    start = 1;
                }
            }

            if (prefix == null) return "M1";
            // A prefix without a number is rejected.
            if (start >= v.Length) return "M1";

            string num = v.Substring(start);
            bool isHexPerfix = IsHexDevicePrefix(prefix);

            if (isHexPerfix)
            {
                for (int i = 0; i < num.Length; i++)
                {
                    char c = num[i];
                    bool ok = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');
                    if (!ok) return "M1";
                }

                string trimmedHex = num.TrimStart('0');
                if (string.IsNullOrEmpty(trimmedHex)) trimmedHex = "0";
                // Every hex result gets one leading 0: "W0" gives "W00" and "WA" gives "W0A".
                trimmedHex = "0" + trimmedHex;
                return prefix + trimmedHex;
            }
            else
            {
                for (int i = 0; i < num.Length; i++)
                {
                    if (!char.IsDigit(num[i])) return "M1";
                }
                // "D000" keeps a single 0, giving "D0".
                string trimmed = num.TrimStart('0');
                if (string.IsNullOrEmpty(trimmed)) trimmed = "0";
                return prefix + trimmed;
            }
        }

        /// <summary>
        /// Prefixes that NormalizeAddressInput treats as hexadecimal.
        /// </summary>
        internal static bool IsHexDevicePrefix(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return false;
            switch (p)
            {
                case "X":
                case "Y":
                case "B":
                case "W":
                case "SB":
                case "SW":
                case "DX":
                case "DY":
                    return true;
                default:
                    return false;
            }
        }

        // Normalization for address comparison (removes numeric zero-padding).
        internal static string NormalizeAddressForCompare(string input)
        {
            try
            {
                // Normalizes first and then also strips the leading 0 that NormalizeAddressInput
                // adds to hex numbers, so with W a device name "W01A" and "w1a" both compare as
                // "W1A". Invalid inputs all become "M1" and therefore compare equal to one
                // another.
                string nv = NormalizeAddressInput(input);
                if (string.IsNullOrWhiteSpace(nv)) return string.Empty;

                string v = nv.Trim().ToUpperInvariant();
                int start = 0;
                if (v.Length >= 2)
                {
                    string two = v.Substring(0, 2);
                    if (_melsecDeviceNames.Contains(two)) start = 2;
                }
                if (start == 0 && v.Length >= 1)
                {
                    string one = v.Substring(0, 1);
                    if (_melsecDeviceNames.Contains(one)) start = 1;
                }
                // Text without a recognized prefix and number is returned as normalized.
                if (start <= 0 || start >= v.Length) return v;

                string prefix = v.Substring(0, start);
                string num = v.Substring(start).TrimStart('0');
                if (num.Length == 0) num = "0";
                return prefix + num;
            }
            catch { return (input ?? string.Empty).Trim().ToUpperInvariant(); }
        }

        /// <summary>
        /// Empty when the native summary call throws.
        /// </summary>
        private string GetLoadStatusSummaryOrEmpty()
        {
            try { return _native.GetLoadStatusSummary(); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Joins trimmed, non-blank entries with "|" for the history save signature: [" A ", "",
        /// "B"] gives "A|B". Null or all-blank input gives "-".
        /// </summary>
        internal static string ListToSig(IEnumerable<string> list)
        {
            try
            {
                if (list == null) return "-";
                var arr = list.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();
                if (arr.Length == 0) return "-";
                return string.Join("|", arr);
            }
            catch { return "-"; }
        }
    }
}
