/*
 * Handles the main window's startup, shutdown and licensing behaviour, along with helpers for
 * stepping through history data. At runtime the constructor shows a hand-built splash form and
 * loads native libraries on a background task once the splash appears. It then builds the UI and
 * hooks the Shown and FormClosing events. The splash closes only when the main window has been
 * visible for 3 seconds and the preload flag is set. Closing is held back while a history query, a
 * pan prefetch or a ping is still running, and is retried every 200 ms. Without an active license,
 * a 5-second timer measures one hour of use and then closes the window after a 10-second notice.
 */
using LogLibrary;
using SydeFen.Draleren;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static SydeFen.FormMain;
using Task = System.Threading.Tasks.Task;
using Timer = System.Windows.Forms.Timer;

namespace SydeFen
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// DateTime.MinValue means the grace hour has not started. The first unlicensed check sets
        /// it, and it goes back to MinValue whenever a license is found active.
        /// </summary>
        DateTime _noLicenseGraceStartUtc = DateTime.MinValue;

        /// <summary>
        /// These start as NaN, MinValue or int.MinValue. A comparison against NaN is always false,
        /// so a range test on an unassigned bound cannot pass by accident.
        /// </summary>
        DateTime _historyPanPrefetchLastAtUtc = DateTime.MinValue;
        DateTime _historyPanPrefetchLastNoDataAtUtc = DateTime.MinValue;
        double _historyPanPrefetchLastReqStartSec = double.NaN;
        double _historyPanPrefetchLastReqEndSec = double.NaN;
        double _historyPanPrefetchInFlightV0Sec = double.NaN;
        double _historyPanPrefetchInFlightV1Sec = double.NaN;
        double _historyPanLastPickerEndSec = double.NaN;
        int _historyQueryButtonLastTriggerTick = int.MinValue;
        double _historyApplyOverrideEndSec = double.NaN;
        double _historyApplyOverrideWindowSec = double.NaN;
        DateTime _historyPanAutoApplyLastAtUtc = DateTime.MinValue;
        double _historyPanAutoApplyLastEndSec = double.NaN;
        double _historyPanMouseDownV0Sec = double.NaN;
        double _historyPanMouseDownV1Sec = double.NaN;
        double _historyPanMouseDownSpanSec = double.NaN;
        double _historyLastWindowSec = double.NaN;

        double _historyViewSyncPrevV0Sec = double.NaN;
        double _historyViewSyncPrevV1Sec = double.NaN;
        string _historyLastMetaLoadedDbPath = string.Empty;
        bool _historyMetaReloadPending = true;
        string _historyDbFileChangeReason = string.Empty;
        string _historyBoundaryCachePath = string.Empty;
        long _historyBoundaryCacheLength = -1L;
        DateTime _historyBoundaryCacheLastWriteUtc = DateTime.MinValue;
        double _historyBoundaryCacheFirstSec = double.NaN;
        double _historyBoundaryCacheLastSec = double.NaN;
        DateTime _historyFileSwitchLastAtUtc = DateTime.MinValue;
        DateTime _historyExplicitQueryLastAtUtc = DateTime.MinValue;
        DateTime _historyIgnoreFwdBwdClickUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Starts at MinValue, so the first Fwd/Bwd click is always accepted, because the gap since
        /// MinValue is far above 120 ms. After that it holds the time of the last accepted click
        /// only, never of a rejected one.
        /// </summary>
        DateTime _historyLastFwdBwdAcceptedAtUtc = DateTime.MinValue;
        /// <summary>
        /// CaptureHistoryPreSwitchSelection fills this pair. The list holds distinct ids in the
        /// range 1..ChannelConstants.MaxChannels, and the path is the database they were read from.
        /// </summary>
        List<int> _historyPreSwitchDesiredIds = new List<int>();
        string _historyPreSwitchSourceDbPath = string.Empty;
        string _historyPreSelectLogSignature = string.Empty;
        string _historySelectedIdsLogSignature = string.Empty;
        /// <summary>
        /// TryKeepPreviousSameDbDecision compares this with the trimmed selected path, ignoring
        /// case.
        /// </summary>
        string _historySameDbLastSelectedPath = string.Empty;
        int _projectScanIntervalMs = 50;
        string _projectFolderEditOriginalPath = string.Empty;
        string _currentAppliedProjectName = string.Empty;

        // NOTE:
        // textBoxKeyStatus/textBoxLicenseValue/textBoxMail are used as TEMP STORAGE by FormLicense apply logic.
        // They must NOT be visible on the main UI.
        TextBox textBoxKeyStatus = new TextBox();
        /// <summary>
        /// These boxes are never added to Controls here. ShowLicenseDialog copies their Text into
        /// FormLicense before showing it and copies the dialog's values back after it closes, so
        /// they carry license state between dialog openings.
        /// </summary>
        TextBox textBoxLicenseValue = new TextBox();
        TextBox textBoxMail = new TextBox();
        TextBox textBoxRequestForm = new TextBox();
        SydeFen.Library.UI.Theming.ThemeKind _currentThemeKind = SydeFen.Library.UI.Theming.ThemeKind.Light;

        double _historyCursorT0Sec = double.NaN;
        double _historyCursorT1Sec = double.NaN;
        readonly HistoryDbQuery _historyDb = new HistoryDbQuery();
        bool historyBackfillEnabled = false;
        bool _portRangeChanging = false;
        Color _btnOnBackColor = Color.Orange;
        Color _btnOnForeColor = Color.Black;
        Color _btnOffBackColor = Color.DimGray;
        Color _btnOffForeColor = Color.White;
        System.ComponentModel.IContainer components = null;
        readonly Control __splitToolsToggleHost = null;
        Form _hostedAscForm = null;
        /// <summary>
        /// Five tool entries, each with a kind, a group caption, a display name and a description.
        /// The "Tables" and "Calculator" groups hold two entries each and "Files" holds one.
        /// </summary>
        List<Tools> tools = new List<Tools>()
        {
            new Tools() { Kind = ToolKind.FileExplorer, Group = "Files", Name = "Explore", Description = "File Explore" },
            new Tools() { Kind = ToolKind.AscII, Group = "Tables", Name = "Asc II", Description = "Show Asc II Table" },
            new Tools() { Kind = ToolKind.ThermoCouple, Group = "Tables", Name = "TC Table", Description = "Thermo Couple Table" },
            new Tools() { Kind = ToolKind.ExpressionCalculator, Group = "Calculator", Name = "Expression Calculator", Description = "Show Calculator" },
            new Tools() { Kind = ToolKind.Volt_mA_pts, Group = "Calculator", Name = "Volt_mA_pts", Description = "Volt<->Points, mA<->Points Calculator" },
        };
        
        /// <summary>
        /// The runtime path runs in this order: splash, then InitializeComponent, then license
        /// setup, then size limits, then event hooks. The splash is shown first so something is on
        /// screen while the heavy designer code runs.
        /// </summary>
        public FormMain()
        {
            // In the designer only the generated layout is built. The splash, the license guard,
            // the native preload and the closing logic never run there.
            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
            {
                InitializeComponent();
                this.AutoScaleMode = AutoScaleMode.None;
                return;
            }

            // Initialize and show splash before heavy UI setup (only at runtime)
            try
            {
                // The splash is built by hand rather than from a designer form. Its title and
                // label come from resources, and its icon and image come from embedded resources
                // whose failures are ignored.
                _startupSplash = new Form();
                var lbl = new Label();
                var pic = new PictureBox();

                _startupSplash.StartPosition = FormStartPosition.CenterScreen;
                _startupSplash.FormBorderStyle = FormBorderStyle.FixedDialog;
                _startupSplash.MinimizeBox = false;
                _startupSplash.MaximizeBox = false;
                _startupSplash.ControlBox = false;
                _startupSplash.Width = 420;
                _startupSplash.Height = 160;
                _startupSplash.Text = Properties.Resources.InitializingText;
                _startupSplash.TopMost = true;
                _startupSplash.BackColor = Color.White;
                // Set splash icon if available
                try { _startupSplash.Icon = Properties.Resources.ResourceManager.GetObject("chart_dots") as Icon; } catch { }

                try
                {
                    pic.Image = (Image)Properties.Resources.Selrenix;
                    pic.SizeMode = PictureBoxSizeMode.Zoom;
                    pic.Dock = DockStyle.Top;
                    pic.Height = 72;
                    pic.Margin = new Padding(0);
                }
                catch { }

                lbl.Dock = DockStyle.Fill;
                lbl.TextAlign = ContentAlignment.MiddleCenter;
                // Use WinForms default body font (Segoe UI 9pt on modern Windows)
                lbl.Text = Properties.Resources.LoadingKPText;
                lbl.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
                lbl.BackColor = Color.White;
                // Docking is laid out from the last-added control backwards. Adding the picture
                // after the label lets the picture take its 72-pixel top strip first, and the
                // label then fills what is left.
                _startupSplash.Controls.Add(lbl);
                _startupSplash.Controls.Add(pic);

                // Kick native preload after splash is visible; close only after preload completes.
                _startupSplash.Shown += (s, e) =>
                {
                    Task.Run(() =>
                    {
                        try { NativePreloader.EnsureLoaded(out string _); } catch { }
                        finally { _preloadFinished = true; }
                    });
                };

                // Refresh paints the splash now. Otherwise it would stay blank until the message
                // loop runs, which happens only after InitializeComponent and the rest of the
                // constructor.
                _startupSplash.Show();
                _startupSplash.Refresh();
            }
            catch (Exception ex) { try { Klog.Error("Startup splash initialization exception: " + ex, ".ctor"); } catch { } }


            InitializeComponent();
            AutoScaleMode = AutoScaleMode.None;

            // Force-set form icon from embedded resource "chart_dots"
            try { Icon = Properties.Resources.ResourceManager.GetObject("chart_dots") as Icon; } catch { }

            // The guard is initialised before the stored license text is read. The copy kept in
            // textBoxLicenseValue is what ShowLicenseDialog later passes to FormLicense.
            try { EnsureLicenseGuardInitialized(); } catch { }
            try { textBoxLicenseValue.Text = LicenseStorageDisplay; } catch { }

                // MinimumSize only limits later resizing. The check below enlarges the current
                // size once, one axis at a time. For example, a width of 900 with MinFormWidth
                // 1000 becomes 1000, while a height already above MinFormHeight is kept.
                MinimumSize = new Size(MinFormWidth, MinFormHeight);

            // Force initial minimum size so that even if designer size is smaller it will auto-expand to minimum
            if (Width < MinFormWidth || Height < MinFormHeight)
            {
                Size = new Size(
                    Math.Max(Width, MinFormWidth),
                    Math.Max(Height, MinFormHeight));
            }

            try
            {
                // With OwnerDrawFixed, tabConPLC_DrawItem paints every tab header. Without the
                // handler the headers would not be drawn.
                tabConPLC.DrawMode = TabDrawMode.OwnerDrawFixed;
                tabConPLC.DrawItem -= tabConPLC_DrawItem; // prevent double-subscription
                tabConPLC.DrawItem += tabConPLC_DrawItem;
            }
            catch { }

            try
            {
                // The handler is removed before it is added so it is attached exactly once. That
                // handler starts the splash-close timer.
                Shown -= FormMain_ShownForSplash;
                Shown += FormMain_ShownForSplash;
            }
            catch { }

            // The closing handler has two passes. The first pass cancels the close while
            // background work is busy and starts a poll. The second pass, or any close that finds
            // nothing busy, sets _isClosing, saves configuration and releases every timer.
            FormClosing += (s, e) =>
            {
                try
                {
                    // Once a deferred close has been requested, this check is skipped entirely.
                    // The Close posted by the poll timer, and any further close the user asks for
                    // meanwhile, go straight to the cleanup below.
                    if (!_deferredCloseRequested)
                    {
                        bool historyBusy = false;
                        bool prefetchBusy = false;
                        try
                        {
                            // && binds tighter than ||. So _historyPanPrefetchBusy alone counts as
                            // busy even when _historyPlot is null.
                            historyBusy = _historyPlot != null && _historyPlot.IsHistoryQueryBusy() || _historyPanPrefetchBusy;
                        }
                        catch { }

                        try
                        {
                            // Despite its name, this flag tracks the ping task. Any _pingTask that
                            // has not completed counts as busy.
                            prefetchBusy = _pingTask != null && !_pingTask.IsCompleted;
                        }
                        catch { }

                        if (historyBusy || prefetchBusy)
                        {
                            // The close is cancelled and cancellation is requested for the history
                            // query, the port scan and the ping. The timer then waits until they
                            // actually report finished.
                            e.Cancel = true;
                            _deferredCloseRequested = true;
                            try { _historyQueryCts?.Cancel(); } catch { }
                            try { _portScanCts?.Cancel(); } catch { }
                            try { CancelPingIfAny(); } catch { }
                            
                            // The poll timer is created only once. If it already exists, it is
                            // simply started again below.
                            if (_deferredCloseTimer == null)
                            {
                                _deferredCloseTimer = new System.Windows.Forms.Timer();
                                _deferredCloseTimer.Interval = 200;
                                _deferredCloseTimer.Tick += (s2, e2) =>
                                {
                                    try
                                    {
                                        bool historyBusy2 = false;
                        bool prefetchBusy2 = false;
                        try
                        {
                            historyBusy2 = _historyPlot != null && _historyPlot.IsHistoryQueryBusy() || _historyPanPrefetchBusy;
                        }
                        catch { }

                        try
                        {
                            prefetchBusy2 = _pingTask != null && !_pingTask.IsCompleted;
                        }
                        catch { }

                                        // The timer keeps ticking every 200 ms for as long as
                                        // either flag stays busy. There is no time limit on the
                                        // wait.
                                        if (historyBusy2 || prefetchBusy2) return;
                                        
                                        try 
                                        { 
                                            // The timer is stopped and disposed inside its own
                                            // Tick, so no later tick can post a second Close.
                                            _deferredCloseTimer.Stop(); 
                                            _deferredCloseTimer.Dispose(); 
                                        } 
                                        catch { }
                                        _deferredCloseTimer = null;

                                        try
                                        {
                                            if (!_isClosing && !IsDisposed && IsHandleCreated)
                                            {
                                                try
                                                {
                                                    // Close is posted rather than called, so it runs
                                                    // after this Tick handler returns. That second
                                                    // FormClosing pass finds _deferredCloseRequested set
                                                    // and goes on to cleanup.
                                                    BeginInvoke(new Action(() =>
                                                    {
                                                        try { Close(); } catch { }
                                                    }));
                                                }
                                                catch { }
                                            }
                                        }
                                        catch { }
                                    }
                                    catch { }
                                };
                            }
                            try { _deferredCloseTimer.Start(); } catch { }
                            return;
                        }
                    }
                }
                catch (Exception ex) { try { Klog.Error("tabConPLC draw setup exception: " + ex, ".ctor"); } catch { } }

                // Setting _isClosing first makes the grace timer's next tick stop itself. It also
                // stops the deferred-close poll from posting another Close.
                _isClosing = true;

                try { CancelPingIfAny(); } catch { }
                try { _historyQueryCts?.Cancel(); } catch { }
                try { _portScanCts?.Cancel(); } catch { }
                // Configuration is saved before any timer is disposed, while the plots and
                // controls it reads from still exist.
                try { SaveAllConfiguration(); } catch { }
                try { _historyClockTimer?.Stop(); _historyClockTimer?.Dispose(); } catch { }
                try { _historyPanPrefetchTimer?.Stop(); _historyPanPrefetchTimer?.Dispose(); } catch { }
                try { _historyToolTip?.Dispose(); } catch { }
                try { _noLicenseGraceTimer?.Stop(); _noLicenseGraceTimer?.Dispose(); } catch { }
                try { _deferredCloseTimer?.Stop(); _deferredCloseTimer?.Dispose(); } catch { }
                _deferredCloseTimer = null;
            };
            
        }

        /// <summary>
        /// This can be called repeatedly. An active license tears the countdown down and resets it.
        /// Otherwise the start time is recorded once, the notice is shown once per window, and a
        /// single 5-second timer is created if none exists.
        /// </summary>
        private void StartNoLicenseGraceTimerIfNeeded()
        {
            try
            {
                if (IsLicenseActive())
                {
                    try { if (_noLicenseGraceTimer != null) { _noLicenseGraceTimer.Stop(); _noLicenseGraceTimer.Dispose(); } } catch { }
                    _noLicenseGraceTimer = null;
                    _noLicenseGraceStartUtc = DateTime.MinValue;
                    return;
                }

                // The start time is kept across calls, so calling again does not extend the hour.
                if (_noLicenseGraceStartUtc == DateTime.MinValue)
                    _noLicenseGraceStartUtc = DateTime.UtcNow;

                if (!_noLicenseGraceNoticeShown)
                {
                    _noLicenseGraceNoticeShown = true;
                    // _noLicenseGraceNoticeShown is set before the message box opens. Any later
                    // call, even one made while the box is still open, skips the notice.
                    try { ShowMessageSafe(this, "You can use it for only 1 hour without a license..", "License", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
                }

                if (_noLicenseGraceTimer != null)
                    return;

                _noLicenseGraceTimer = new Timer();
                // The hour is checked every 5 s, so expiry is noticed up to 5 s late. Started at 0
                // s, a tick at 3595 s returns because TotalHours is below 1.0, and the tick at
                // 3600 s closes.
                _noLicenseGraceTimer.Interval = 5000;
                _noLicenseGraceTimer.Tick += (s, e) =>
                {
                    try
                    {
                        // If the form is closing or its handle is gone, the timer stops itself
                        // instead of posting to a dead window.
                        if (_isClosing || this.IsDisposed || this.Disposing || !this.IsHandleCreated)
                        {
                            try { if (_noLicenseGraceTimer != null) { _noLicenseGraceTimer.Stop(); _noLicenseGraceTimer.Dispose(); } } catch { }
                            _noLicenseGraceTimer = null;
                            return;
                        }

                        // Activating a license during the hour stops the countdown and clears the
                        // start. If the license is later lost, the next call to
                        // StartNoLicenseGraceTimerIfNeeded begins a fresh hour.
                        if (IsLicenseActive())
                        {
                            try { if (_noLicenseGraceTimer != null) { _noLicenseGraceTimer.Stop(); _noLicenseGraceTimer.Dispose(); } } catch { }
                            _noLicenseGraceTimer = null;
                            _noLicenseGraceStartUtc = DateTime.MinValue;
                            return;
                        }

                        if (_noLicenseGraceStartUtc == DateTime.MinValue)
                        {
                            _noLicenseGraceStartUtc = DateTime.UtcNow;
                        }

                        if ((DateTime.UtcNow - _noLicenseGraceStartUtc).TotalHours < 1.0)
                            return;

                        // The timer is released before the modal dialog opens. ShowDialog keeps
                        // pumping messages, so a running timer could tick again and open a second
                        // dialog.
                        try { if (_noLicenseGraceTimer != null) { _noLicenseGraceTimer.Stop(); _noLicenseGraceTimer.Dispose(); } } catch { }
                        _noLicenseGraceTimer = null;

                        // The dialog blocks for up to 10 s. Close is then posted to the message
                        // queue, which runs the same FormClosing path as a user close.
                        try { ShowAutoCloseLicenseExpiryDialog(); } catch { }
                        try
                        {
                            if (!_isClosing && !IsDisposed && IsHandleCreated)
                            {
                                try
                                {
                                    BeginInvoke(new Action(() =>
                                    {
                                        try { Close(); } catch { }
                                    }));
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        try { Klog.Error("NoLicenseGraceTimer.Tick exception: " + ex, nameof(StartNoLicenseGraceTimerIfNeeded)); } catch { }
                    }
                };
                _noLicenseGraceTimer.Start();
            }
            catch (Exception ex) { try { Klog.Error("StartNoLicenseGraceTimerIfNeeded exception: " + ex, nameof(StartNoLicenseGraceTimerIfNeeded)); } catch { } }
        }

        /// <summary>
        /// Shows a modal notice with no control box and no minimise or maximise buttons. A
        /// 10-second timer starts on Shown and closes it. The using blocks dispose the form, label
        /// and timer once ShowDialog returns.
        /// </summary>
        private void ShowAutoCloseLicenseExpiryDialog()
        {
            using (var dlg = new Form())
            using (var lbl = new Label())
            using (var timer = new Timer())
            {
                dlg.Text = "License";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ControlBox = false;
                dlg.TopMost = true;
                dlg.ClientSize = new Size(520, 120);

                lbl.Dock = DockStyle.Fill;
                lbl.TextAlign = ContentAlignment.MiddleCenter;
                lbl.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
                lbl.Text = "The 1-hour usage period without a license has ended.\r\nThe application will close in 10 seconds.";
                dlg.Controls.Add(lbl);

                // Because the countdown starts on Shown rather than here, time spent creating the
                // window is not counted toward the 10 s.
                timer.Interval = 10000;
                timer.Tick += (s, e) =>
                {
                    try { timer.Stop(); } catch { }
                    try { dlg.Close(); } catch { }
                };
                dlg.Shown += (s, e) =>
                {
                    try { timer.Start(); } catch { }
                };

                dlg.ShowDialog(this);
            }
        }

        private void EnsureLicenseGuardInitialized()
        {
            try { LicenseManager.EnsureLicenseGuardInitialized(); } catch { }
        }

        /// <summary>
        /// If the license store cannot be read, a fixed hint about the registration steps is
        /// returned instead of an exception.
        /// </summary>
        private string LicenseStorageDisplay
        {
            get
            {
                try
                {
                    return LicenseManager.GetLicenseStorageDisplay();
                }
                catch { return "Not registered yet (complete RequestCode -> Input Serial Key)."; }
            }
        }

        /// <summary>
        /// Any exception counts as no license. A failing check therefore starts or continues the
        /// grace countdown rather than stopping it.
        /// </summary>
        private bool IsLicenseActive()
        {
            try { return LicenseManager.HasActiveLicense(); } catch { return false; }
        }

        /// <summary>
        /// Unlike its neighbours, this has no try block, so exceptions from LicenseManager reach
        /// the caller.
        /// </summary>
        private bool TryGetStartupLicenseBlockMessage(out string message)
        {
            return LicenseManager.TryGetStartupLicenseBlockMessage(out message);
        }

        /// <summary>
        /// Records when the main window appeared, moves the splash over it, and posts deferred plot
        /// creation for the current tab. It then polls every 500 ms until both closing conditions
        /// hold.
        /// </summary>
        private void FormMain_ShownForSplash(object sender, EventArgs e)
        {
            _startupSplashMainShownAt = DateTime.UtcNow;

            CenterStartupSplashOverMainForm();

            try { TryInvokeOnUi(new Action(() => { try { EnsureCurrentTabPlotDeferred(); } catch { } })); } catch { }

            // If Shown fires again, the previous timer is disposed first so two timers never race
            // to close the splash.
            if (_splashCloseTimer != null)
            {
                try { _splashCloseTimer.Stop(); _splashCloseTimer.Dispose(); } catch { }
            }
            _splashCloseTimer = new Timer();

            _splashCloseTimer.Interval = 500;
            _splashCloseTimer.Tick += (s2, e2) =>
            {
                // Both conditions must hold. If preload ends at 1.2 s, the splash closes at the
                // tick near 3.0 s. If it ends at 4.1 s, the splash closes at the tick near 4.5 s.
                if ((DateTime.UtcNow - _startupSplashMainShownAt).TotalMilliseconds >= 3000 && _preloadFinished)
                {
                    try
                    {
                        // The finally block clears the field even if Stop or Dispose throws, so
                        // this branch cannot run for a second tick.
                        try { _splashCloseTimer.Stop(); _splashCloseTimer.Dispose(); } catch { }
                    }
                    finally
                    {
                        _splashCloseTimer = null;
                    }

                    if (_startupSplash != null)
                    {
                        try { _startupSplash.Close(); _startupSplash.Dispose(); } catch { }
                        _startupSplash = null;
                    }
                }
            };
            _splashCloseTimer.Start();
        }

        /// <summary>
        /// Centres the splash on the main window's bounds and clamps it inside that screen's
        /// working area. Nothing happens when the splash is gone or hidden.
        /// </summary>
        private void CenterStartupSplashOverMainForm()
        {
            try
            {
                if (_startupSplash == null || _startupSplash.IsDisposed) return;
                if (!_startupSplash.Visible) return;

                Rectangle mainBounds = this.Bounds;
                Rectangle work = Screen.FromRectangle(mainBounds).WorkingArea;

                int left = mainBounds.Left + (mainBounds.Width - _startupSplash.Width) / 2;
                int top = mainBounds.Top + (mainBounds.Height - _startupSplash.Height) / 2;

                // Clamping example: a 300-pixel-wide main window at left 0 with the 420-pixel
                // splash gives 0 + (300 - 420) / 2 = -60. Max with a work area starting at 0
                // raises this to 0, so the splash stays fully on screen.
                left = Math.Max(work.Left, Math.Min(left, work.Right - _startupSplash.Width));
                top = Math.Max(work.Top, Math.Min(top, work.Bottom - _startupSplash.Height));

                _startupSplash.StartPosition = FormStartPosition.Manual;
                _startupSplash.Location = new Point(left, top);
            }
            catch { }
        }

        

        /// <summary>
        /// Builds the help text from a resource header, the assembly version (empty if none is
        /// available), the OS version and fixed usage notes. It shows the text in a read-only
        /// dialog whose copy and close labels come from resources.
        /// </summary>
        private void ButtonHelp_Click(object sender, EventArgs e)
        {
            try
            {
                var ver = Assembly.GetExecutingAssembly().GetName()?.Version?.ToString() ?? "";
                var sb = new StringBuilder();
                sb.AppendLine(Properties.Resources.Help_Header);
                sb.AppendLine("----------------------------------------");
                sb.AppendLine("Version: " + ver);
                sb.AppendLine($"OS: {Environment.OSVersion}");
                sb.AppendLine();
                sb.AppendLine("- Online/History: Online은 실시간, History는 기록 보기입니다.");
                sb.AppendLine("- Channels: 좌측 목록에서 채널 활성/비활성 체크.");
                sb.AppendLine("- Group 탭: 그룹 헤더 더블클릭으로 접기/펼치기, F2로 이름 변경.");
                sb.AppendLine("- 드래그&드롭: 그룹/항목 정렬 및 그룹 변경 지원.");
                sb.AppendLine("- 보기 모드(View): 셀 편집 콤보로 변경 가능.");
                sb.AppendLine();
                
                sb.AppendLine("- Ping: IP 입력 후 Start, Stop으로 중지. 설정은 자동 저장됨.");
                sb.AppendLine();

                UiDialogFactory.ShowReadOnlyTextDialog(this, Properties.Resources.Help_Title, sb.ToString(), Properties.Resources.CopyText, Properties.Resources.CloseText);
            }
            catch { }
        }

        /// <summary>
        /// Every step has its own try, so one failing save never skips the ones after it. The outer
        /// catch only guards the log call.
        /// </summary>
        private void SaveAllConfiguration()
        {
            try
            {
                // Save Online/History channel config
                try { _onlinePlot?.SaveConfigNow(); } catch { }
                try { _historyPlot?.SaveConfigNow(); } catch { }

                // Save NetTools (ping/port)
                try { SaveNetToolsConfigSafe(); } catch { }

                // Save DataGridView pending edits (best effort)
                try { dataGridViewProject?.EndEdit(); } catch { }

                // Persist Setting tab path
                try { SaveDataFolderTextToXml(null); } catch { }

                // Persist PLC projects/connections if control provides explicit save API
                try
                {
                    // SaveUiToConfig is non-public, so it is found through reflection. If the
                    // method is not found, uiSave is null and nothing is called. If the control is
                    // null, Invoke throws into the empty catch.
                    var uiSave = typeof(PlcDeviceUserControl.MelsecDriverUC).GetMethod("SaveUiToConfig", BindingFlags.Instance | BindingFlags.NonPublic);
                    var plcDialog = EnsurePlcDialogInstance();
                    uiSave?.Invoke(plcDialog?.PlcDriverControl, null);
                }
                catch { }

                try { Klog.Info("SaveAllConfiguration: completed", nameof(SaveAllConfiguration)); } catch { }
            }
            catch { }
        }

        private void buttonShowLicenseDialog_Click(object sender, EventArgs e)
        {
            ShowLicenseDialog();
        }

        /// <summary>
        /// Copies the hidden boxes into FormLicense, shows it modally, and copies every value back,
        /// including the key-status colours. Mail and request text are passed only when non-blank,
        /// so the dialog otherwise keeps its own defaults.
        /// </summary>
        private void ShowLicenseDialog()
        {
            using (var dlg = new FormLicense())
            {
                // Pass current temp text to dialog
                try { dlg.KeyStatusText = textBoxKeyStatus.Text; } catch { }
                // A blank stored value falls back to the current storage display text.
                try { dlg.LicenseValueText = string.IsNullOrWhiteSpace(textBoxLicenseValue.Text) ? LicenseStorageDisplay : textBoxLicenseValue.Text; } catch { }
                try { if (!string.IsNullOrWhiteSpace(textBoxMail.Text)) dlg.MailText = textBoxMail.Text; } catch { }
                try { if (!string.IsNullOrWhiteSpace(textBoxRequestForm.Text)) dlg.RequestFormText = textBoxRequestForm.Text; } catch { }

                try
                {
                    dlg.ShowDialog(this);
                }
                finally
                {
                    // Sync values back to FormMain (dialog may update its local copies)
                    try { textBoxKeyStatus.Text = dlg.KeyStatusText; } catch { }
                    try { textBoxLicenseValue.Text = dlg.LicenseValueText; } catch { }
                    try { textBoxMail.Text = dlg.MailText; } catch { }
                    try { textBoxRequestForm.Text = dlg.RequestFormText; } catch { }
                    // Mirror KeyStatus colors back to FormMain
                    try { textBoxKeyStatus.ForeColor = dlg.KeyStatusForeColor; } catch { }
                    try { textBoxKeyStatus.BackColor = dlg.KeyStatusBackColor; } catch { }
                }
            }
        }
        /// <summary>
        /// Returns true only when the last same-DB decision was true and the trimmed selected path
        /// matches the remembered one, ignoring case. Paths that differ only in letter case match.
        /// A null or blank path, or any exception, gives false.
        /// </summary>
        private bool TryKeepPreviousSameDbDecision(string normalizedSelectedPath, string reason)
        {
            try
            {
                string selected = (normalizedSelectedPath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(selected)) return false;

                if (_historySameDbLastValue &&
                    string.Equals(_historySameDbLastSelectedPath ?? string.Empty, selected, StringComparison.OrdinalIgnoreCase))
                {
                    try { Klog.Info("[SameDbCheck] keep previous=true. reason='" + reason + "', selected='" + selected + "'", nameof(TryKeepPreviousSameDbDecision)); } catch { }
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Debounces Fwd/Bwd clicks. A click within 120 ms of the last accepted one is ignored and
        /// does not move the timestamp. Accepted at 0 ms, a click at 80 ms is ignored, one at 130
        /// ms is accepted, and one at 200 ms is ignored. On exception the click is accepted.
        /// </summary>
        private bool ShouldIgnoreFwdBwdClickNow()
        {
            try
            {
                var now = DateTime.UtcNow;
                if ((now - _historyLastFwdBwdAcceptedAtUtc).TotalMilliseconds < 120.0)
                {
                    return true;
                }
                _historyLastFwdBwdAcceptedAtUtc = now;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Always reports 0 ms remaining, whatever the click state.
        /// </summary>
        private int GetFwdBwdIgnoreRemainingMs()
        {
            return 0;
        }

        /// <summary>
        /// Does nothing if the history plot is missing, not initialised, or already has any active
        /// channel. Otherwise it takes ids from the first non-empty source: the desired ids, the
        /// saved channel config for the selected DB, the pre-switch snapshot, and finally channel
        /// 1. It then adds them and logs the choice.
        /// </summary>
        private void EnsureHistoryPlotsReadyForStepNavigation(string reason)
        {
            try
            {
                if (_historyPlot == null || !_historyPlot.IsInitialized) return;

                int prevDesired = 0;
                // Only the count is kept here. The list itself is read again below when it is
                // needed.
                try { prevDesired = _historyPlot.GetDesiredActiveChannelIds()?.Count ?? 0; } catch { prevDesired = 0; }

                int activeBefore = 0;
                try { activeBefore = _historyPlot.GetActiveChannelIds()?.Count ?? 0; } catch { activeBefore = 0; }

                // Step navigation candidate: if current panel has no active channels,
                // restore from DB-bound channel config and force-create panel series before querying.
                if (activeBefore > 0) return;

                string selectedDb = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                var targetIds = new List<int>();

                if (prevDesired > 0)
                {
                    try
                    {
                        var prevDesiredIds = _historyPlot.GetDesiredActiveChannelIds();
                        if (prevDesiredIds != null)
                        {
                            for (int i = 0; i < prevDesiredIds.Count; i++)
                            {
                                int id = prevDesiredIds[i];
                                // Every source is filtered the same way: only ids from 1 to
                                // ChannelConstants.MaxChannels are kept, each only once, in
                                // first-seen order.
                                if (id >= 1 && id <= ChannelConstants.MaxChannels && !targetIds.Contains(id)) targetIds.Add(id);
                            }
                        }
                    }
                    catch { }
                }

                if (targetIds.Count == 0)
                {
                    try
                    {
                        var cfgPath = GetHistoryChannelConfigPath("channels.history.xml");
                        var cfg = ChannelPersistence.Load(cfgPath, selectedDb);
                        if (cfg?.Channels != null)
                        {
                            for (int i = 0; i < cfg.Channels.Count; i++)
                            {
                                var c = cfg.Channels[i];
                                if (c == null || !c.Active) continue;
                                // Config entries are positional, so Channels[i] maps to id i + 1.
                                // If Channels[0] and Channels[4] are active, the result is ids 1
                                // and 5.
                                int ch = i + 1;
                                if (ch >= 1 && ch <= ChannelConstants.MaxChannels && !targetIds.Contains(ch)) targetIds.Add(ch);
                            }
                        }
                    }
                    catch { }
                }

                if (targetIds.Count == 0)
                {
                    try
                    {
                        var snapshotIds = new List<int>();
                        // The snapshot is used only when the call reports success and returns a
                        // list.
                        if (TryRestoreSelectionFromPreSwitchSnapshot(selectedDb, out snapshotIds) && snapshotIds != null)
                        {
                            for (int i = 0; i < snapshotIds.Count; i++)
                            {
                                int id = snapshotIds[i];
                                if (id >= 1 && id <= ChannelConstants.MaxChannels && !targetIds.Contains(id)) targetIds.Add(id);
                            }
                        }
                    }
                    catch { }
                }

                if (targetIds.Count == 0)
                {
                    // Last-resort fallback: ensure at least one active may exist so Fwd/Bwd can re-query.
                    targetIds.Add(1);
                    // Channel 1 is added even when no saved selection exists, so there is always
                    // at least one channel for Fwd/Bwd to query. The status text tells the user
                    // this happened.
                    try { SetHistoryStatusText("No saved active channels. Default channel #1 selected.", Color.DarkOrange); } catch { }
                }

                // The scope is disposed only after every id has been added, so whatever it
                // suppresses covers the whole batch rather than each single add.
                using (_historyPlot.SuppressHistoryBackfillOnChannelAddScope())
                {
                    for (int ti = 0; ti < targetIds.Count; ti++)
                    {
                        int id = targetIds[ti];
                        // A new argument is built for each id because AddNewChannel takes it by
                        // ref and may change it.
                        var suppressCheckEvent = new ItemCheckEventArgs(-1, CheckState.Checked, CheckState.Unchecked);
                        try { _historyPlot.AddNewChannel(id, ref suppressCheckEvent); }
                        catch { }
                    }
                }

                // Runs once after all adds rather than after each one.
                try { _historyPlot.SyncPseudoChecksNow(); } catch { }

                try
                {
                    Klog.Info(
                        $"[HistoryStepInit] reason='{reason}', selectedDb='{selectedDb}', desiredCount={prevDesired}, activeBefore={activeBefore}, count={targetIds.Count}, ids=({string.Join(",", targetIds)})",
                        nameof(EnsureHistoryPlotsReadyForStepNavigation));
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Saves the plot's desired channel ids in memory, paired with the database they came from.
        /// If the given path is blank, the selected DB path is used instead. If both are blank, the
        /// previous snapshot is left unchanged.
        /// </summary>
        private void CaptureHistoryPreSwitchSelection(string sourceDbPath, string reason)
        {
            try
            {
                string source = (sourceDbPath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(source)) source = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(source)) return;

                var desiredIds = new List<int>();
                try
                {
                    var desired = _historyPlot?.GetDesiredActiveChannelIds();
                    if (desired != null)
                    {
                        for (int i = 0; i < desired.Count; i++)
                        {
                            int id = desired[i];
                            // Ids outside 1..MaxChannels are dropped and duplicates are skipped.
                            // For example, desired [3, 0, 3, 7] becomes [3, 7] when MaxChannels is
                            // at least 7.
                            if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                            if (!desiredIds.Contains(id)) desiredIds.Add(id);
                        }
                    }
                }
                catch { }

                // Both fields are replaced together, so the ids always belong to the stored path.
                // An empty list is stored too, which wipes any older snapshot.
                _historyPreSwitchDesiredIds = desiredIds;
                _historyPreSwitchSourceDbPath = source;

                try
                {
                    Klog.Info(
                        $"[HistorySwitch][PreCapture] sourceDb='{source}', reason='{reason}', memoryOnly=true, desiredCount={desiredIds.Count}, ids=({(desiredIds.Count > 0 ? string.Join(",", desiredIds) : "-")})",
                        nameof(CaptureHistoryPreSwitchSelection));
                }
                catch { }
            }
            catch { }
        }
    }
}
