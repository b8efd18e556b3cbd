/*
 * Handles tab switching and owner-drawn tab headers, the network tools tab (ping range start and
 * stop, port scan button state, the ping context menu, loading and saving its settings) and
 * panning in the history plot. A pan goes through TryRunApplyFromPan, which throttles and dedups
 * it, records an override end time and window width, moves the time picker and awaits the shared
 * apply delegate. PrefetchHistoryByPanEdgeAsync reads more samples from the selected SQLite file
 * for a past or future edge, or for the whole view when the view runs past the loaded data, and
 * then replaces or appends plot samples. Form fields (busy flag, last pan time and end, last
 * prefetch request, cursor coverage range) carry state from one pan to the next. Nearly every step
 * swallows its own exceptions, so one failing UI call does not stop the steps after it.
 */
using SydeFen;
using SydeFen.Config;
using SydeFen.Draleren;
using SydeFen.Library.UI.Theming;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SydeFen
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Runs on every tab change of tabConPLC in a fixed order: button colours, deferred plot,
        /// history DB sync, any pending Now click, metadata copy, then a repaint of the headers.
        /// </summary>
        private void TabConPLC_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateLanguageButtonColors();
            EnsureCurrentTabPlotDeferred();
            try
            {
                // History work runs only when the History tab is the selected one and the history
                // plot exists; the sync call gets the tag "TabSelected" as its reason.
                if (tabConPLC != null && ReferenceEquals(tabConPLC.SelectedTab, TabHistory) && _historyPlot != null)
                {
                    UpdateHistoryStateStoragePolicy();
                    // A null DB path becomes an empty string, so the sync call always gets a
                    // non-null, trimmed value.
                    string idx = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                    TrySyncHistoryFromOnlineIfSameDb(idx,
                        "TabSelected");
                }
            }
            catch { }

            try
            {
                // A pending Now request waits until the History tab is shown. The flag is cleared
                // before the click is queued, so later tab changes do not queue a second click.
                if (_historyAutoNowPendingUntilHistoryTabVisible
                    && tabConPLC != null
                    && ReferenceEquals(tabConPLC.SelectedTab, TabHistory))
                {
                    _historyAutoNowPendingUntilHistoryTabVisible = false;
                    // The click runs later through TryInvokeOnUi. It checks closing, disposal, the
                    // window handle and the button again because the form can close between
                    // queuing and running.
                    TryInvokeOnUi(() =>
                    {
                        try
                        {
                            if (_isClosing || IsDisposed || Disposing)
                                return;
                            if (!IsHandleCreated)
                                return;
                            if (nowButton == null)
                                return;
                            nowButton.PerformClick();
                        }
                        catch { }
                    });
                }
            }
            catch { }
        // Copies channel metadata from the online plot to the history plot on every tab change,
        // whichever tab is selected, as long as both plots exist.
        try
            {
                if (_onlinePlot != null && _historyPlot != null)
                    _historyPlot.CopyChannelMetadataFrom(_onlinePlot);
            }
            catch { }
            // Forces the owner-drawn headers to repaint so the new selection gets its colours.
            try { tabConPLC.Invalidate(); } catch { }
        }

        /// <summary>
        /// Owner-draw handler for one tab header: fills the background, draws the centred text,
        /// then the border. It uses the selected colours when this index is the selected tab.
        /// </summary>
        private void tabConPLC_DrawItem(object sender, DrawItemEventArgs e)
        {
            try
            {
                var tabControl = sender as TabControl;
                if (tabControl == null) return;

                Rectangle tabRect = tabControl.GetTabRect(e.Index);
                bool isSelected = (e.Index == tabControl.SelectedIndex);

                Color back;
                Color backSelected;
                Color foreNormal;
                Color foreSelected;
                Color border;
                try
                {
                    // Colours come from the theme palette when a theme manager with a palette
                    // exists. Otherwise they fall back to the control's own colours and fixed
                    // blues. Selected text is always white.
                    var t = _themeManager?.Palette;
                    back = (t != null) ? t.SurfaceAlt : tabControl.BackColor;
                    backSelected = (t != null) ? t.Accent : Color.RoyalBlue;
                    foreNormal = (t != null) ? t.Text : tabControl.ForeColor;
                    foreSelected = Color.White;
                    border = (t != null) ? t.Border : Color.DodgerBlue;
                }
                catch
                {
                    // The same fallback set is used if reading the palette throws.
                    back = tabControl.BackColor;
                    backSelected = Color.RoyalBlue;
                    foreNormal = tabControl.ForeColor;
                    foreSelected = Color.White;
                    border = Color.DodgerBlue;
                }

                // background
                using (var backBrush = new SolidBrush(isSelected ? backSelected : back))
                {
                    e.Graphics.FillRectangle(backBrush, tabRect);
                }

                // text
                Color foreColor = isSelected ? foreSelected : foreNormal;
                // A null tab caption is drawn as empty text.
                string text = tabControl.TabPages[e.Index].Text ?? string.Empty;
                TextRenderer.DrawText(
                    e.Graphics,
                    text,
                    e.Font,
                    tabRect,
                    foreColor,
                    TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.VerticalCenter);

                // border
                using (var pen = new Pen(border))
                {
                    // DrawRectangle covers Width+1 by Height+1 pixels. Shrinking by one keeps the
                    // border inside the tab rectangle: a 100x24 tab gets a border spanning pixels
                    // 0..99 by 0..23.
                    Rectangle borderRect = tabRect;
                    borderRect.Width -= 1;
                    borderRect.Height -= 1;
                    e.Graphics.DrawRectangle(pen, borderRect);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A change in the online plot's channel metadata re-syncs the history DB combo with the
        /// current online recording file.
        /// </summary>
        private void OnlinePlot_ChannelMetadataChanged(object sender, EventArgs e)
        {
            try
            {
                SyncHistoryDbComboWithCurrentOnlineDbFile();
            }
            catch { }
        }

        /// <summary>
        /// Shows the current recording DB file name, or "-" when it is blank, then re-syncs the
        /// history DB combo. The combo sync has its own try, so a failure there leaves the label
        /// text in place.
        /// </summary>
        private void UpdateOnlineRecordingDbFileLabel()
        {
            try
            {
                if (labelOnlineRecordingDbFile == null)
                    return;
                string fileName = FileController.Instance.GetCurrentRecordingDbFileName();
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = "-";
                labelOnlineRecordingDbFile.Text = "Recording DB: " + fileName;
                try { SyncHistoryDbComboWithCurrentOnlineDbFile(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Stops the timer, then disposes it, each step guarded on its own. The field is set to
        /// null so later ?. calls find no timer.
        /// </summary>
        private void FormMain_PingUiTimer_FormClosing_Dispose(object sender, FormClosingEventArgs e)
        {
            try { _pingUiTimer?.Stop(); } catch { }
            try { _pingUiTimer?.Dispose(); } catch { }
            _pingUiTimer = null;
        }

        /// <summary>
        /// On right-click, selects the row under the cursor and then shows the ping menu at the
        /// click point. Other mouse buttons are ignored.
        /// </summary>
        private void DataGridViewPing_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;

            try
            {
                var hit = dataGridViewPing.HitTest(e.X, e.Y);
                // HitTest gives RowIndex -1 over the header or empty space; the menu still opens
                // there and the selection is left as it was.
                if (hit.RowIndex >= 0)
                {
                    // Select the row under the cursor before showing the menu.
                    dataGridViewPing.ClearSelection();
                    dataGridViewPing.Rows[hit.RowIndex].Selected = true;
                }

                _pingMenu?.Show(dataGridViewPing, new System.Drawing.Point(e.X, e.Y));
            }
            catch { }
        }

        /// <summary>
        /// Copies the IP of the current row to the clipboard only when it parses as IPv4. IPv6 or
        /// other text leaves the clipboard unchanged.
        /// </summary>
        private void CopySelectedPingIp()
        {
            try
            {
                if (dataGridViewPing.CurrentRow == null) return;

                // A row that is not bound to a PingRow gives null, then an empty string, so
                // nothing is copied.
                var row = dataGridViewPing.CurrentRow.DataBoundItem as SydeFen.NetTools.PingLibrary.PingRow;
                string ip = (row?.Ip ?? string.Empty).Trim();

                if (!string.IsNullOrEmpty(ip)
                    && IPAddress.TryParse(ip, out IPAddress parsed)
                    && parsed.AddressFamily == AddressFamily.InterNetwork)
                {
                    Clipboard.SetText(ip);
                }
            }
            catch { }
        }

        /// <summary>
        /// Called as the ping library's running-state callback, possibly from a worker thread. From
        /// another thread it re-posts itself to the UI thread with BeginInvoke and returns, or
        /// drops the call if no handle exists yet. On the UI thread, Stop is enabled only while
        /// running. The orange bold style goes to Ping while running and to Stop while idle.
        /// </summary>
        private void SetPingRunningUi(bool running)
        {
            // A disposed form skips the marshaling; the updates below are then tried directly and
            // any exception is swallowed.
            if (!this.IsDisposed && this.InvokeRequired)
            {
                if (!this.IsHandleCreated) return;
                try { this.BeginInvoke(new Action(() => SetPingRunningUi(running))); } catch { }
                return;
            }

            try
            {
                buttonPingStop.Enabled = running;

                ApplyButtonActiveTextStyle(buttonPing, running);
                ApplyButtonActiveTextStyle(buttonPingStop, !running);
            }
            catch { }
        }

        /// <summary>
        /// Same marshaling and styling pattern as SetPingRunningUi, for the port scan buttons. Each
        /// button update has its own try, so one failure does not skip the others.
        /// </summary>
        private void SetPortScanRunningUi(bool running)
        {
            if (!this.IsDisposed && this.InvokeRequired)
            {
                if (!this.IsHandleCreated) return;
                try { this.BeginInvoke(new Action(() => SetPortScanRunningUi(running))); } catch { }
                return;
            }

            try
            {
                try { buttonPortOpenTestStop.Enabled = running; } catch { }

                try { ApplyButtonActiveTextStyle(buttonPortOpenTest, running); } catch { }
                try { ApplyButtonActiveTextStyle(buttonPortOpenTestStop, !running); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Active buttons get orange bold text; inactive ones get ControlText regular. Either way
        /// the button keeps its visual-style background.
        /// </summary>
        private void ApplyButtonActiveTextStyle(Button button, bool isActive)
        {
            if (button == null) return;
            try
            {
                button.UseVisualStyleBackColor = true;
                button.ForeColor = isActive ? System.Drawing.Color.Orange : System.Drawing.SystemColors.ControlText;

                var style = isActive ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;
                // A new 9 pt Segoe UI font is created only when the style actually changes, not on
                // every call.
                if (button.Font == null || button.Font.Style != style)
                {
                    button.Font = new System.Drawing.Font("Segoe UI", 9F, style, System.Drawing.GraphicsUnit.Point);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only requests cancellation. The awaiting ButtonPing_Click then finishes and resets the
        /// button state in its finally block.
        /// </summary>
        private void CancelPingIfAny()
        {
            try { _pingLib?.Cancel(); }
            catch { }
        }

        #region IP Canker
        /// <summary>
        /// async void click handler. It ignores clicks while a ping task is still running.
        /// Otherwise it validates and normalizes the range, starts the ping and awaits it. Its
        /// finally block resets the running UI after any exit.
        /// </summary>
        private async void ButtonPing_Click(object sender, EventArgs e)
        {
            try
            {
                if (_pingTask != null && !_pingTask.IsCompleted)
                    return;

                string startIpText = (IpAddressStart.Text ?? string.Empty).Trim();
                string endIpText = (IpAddressEnd.Text ?? string.Empty).Trim();

                // In single-address mode the end field is overwritten with the start address, so
                // the range covers exactly one address.
                if (checkBoxOnlyOneAddress.Checked)
                {
                    try
                    {
                        if (IpAddressEnd != null)
                            IpAddressEnd.Text = startIpText;
                    }
                    catch { }
                    endIpText = startIpText;
                }

                // Both addresses must pass the IPv4 check before the range check. An invalid one
                // shows a message box and returns.
                if (!LibraryIP.LibraryIP.IsValidIPv4(startIpText) || !LibraryIP.LibraryIP.IsValidIPv4(endIpText))
                {
                    try
                    {
                        MessageBox.Show(this, "Invalid IP address.", "NetTools", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    catch { return; }
                }
                // TryValidatePingRange gives an error text or normalized start and end addresses.
                // A refused range shows its error in the NetTools status text and returns.
                if (!TryValidatePingRange(
                        startIpText,
                        endIpText,
                        out string rangeError,
                        out string normalizedStartIp,
                        out string normalizedEndIp))
                {
                    try
                    {
                        SetNetToolsStatusText(rangeError, true);
                        return;
                    }
                    catch { return; }
                }

                // Writes the normalized addresses back into the fields so the user sees the range
                // that is actually pinged.
                try
                {
                    if (IpAddressStart != null)
                        IpAddressStart.Text = normalizedStartIp;
                    if (IpAddressEnd != null)
                        IpAddressEnd.Text = normalizedEndIp;
                }
                catch { }

                // With no ping library, nothing starts and _pingTask stays as it was.
                if (_pingLib != null)
                {
                    // The interval control counts in 100 ms steps: a value of 5 gives 500 ms
                    // between pings.
                    int intervalMs = (int)numericUpDownInverval.Value * 100;
                    try { SetNetToolsStatusText("Ping started.", false); } catch { }
                    _pingTask = _pingLib.StartRange(
                        normalizedStartIp,
                        normalizedEndIp,
                        checkBoxOnlyOneTime.Checked,
                        SetPingRunningUi,
                        intervalMs);

                    // The await keeps the UI thread free until the range completes or is
                    // cancelled.
                    await _pingTask;
                }
            }
            catch { }
            finally
            {
                // "Ping finished." follows only a ping that ran; a refused range keeps its message.
                bool pingRan = _pingTask != null;
                // Only a completed task is cleared, so the next click can start a new ping.
                if (_pingTask != null && _pingTask.IsCompleted)
                {
                    _pingTask = null;
                }

                // Refresh once to ensure Stop button reverts to gray after rapid start/stop toggles.
                try { _lastPingRunning = false; } catch { }
                // Resets the running flag and button styles once more, so after rapid start/stop
                // clicks the last state shown is idle.
                try { SetPingRunningUi(false); } catch { }
                if (pingRan) try { SetNetToolsStatusText("Ping finished.", false); } catch { }
            }
        }

        /// <summary>
        /// Requests cancellation and shows "Ping stopping...". "Ping finished." follows from
        /// ButtonPing_Click once its task ends.
        /// </summary>
        private void ButtonPingStop_Click(object sender, EventArgs e)
        {
            CancelPingIfAny();
            try { SetNetToolsStatusText("Ping stopping...", false); } catch { }
        }

        /// <summary>
        /// Loads stored options into the NetTools controls. Numeric values are clamped into each
        /// control's Minimum..Maximum before assignment, because NumericUpDown.Value throws outside
        /// that range.
        /// </summary>
        private void LoadNetToolsConfigSafe()
        {
            try
            {
                var opts = AppOptionsStore.LoadOrDefault(null);

                if (IpAddressStart != null) IpAddressStart.Text = opts.NetToolsIp ?? string.Empty;
                // An empty stored end address falls back to the stored start address.
                if (IpAddressEnd != null) IpAddressEnd.Text = string.IsNullOrWhiteSpace(opts.NetToolsIpEnd) ? (opts.NetToolsIp ?? string.Empty) : opts.NetToolsIpEnd;
                if (checkBoxOnlyOneAddress != null) checkBoxOnlyOneAddress.Checked = opts.NetToolsOnlyOne;
                if (checkBoxOnlyOneTime != null) checkBoxOnlyOneTime.Checked = opts.NetToolsOnlyOneTime;

                if (numericUpDownInverval != null)
                {
                    // Clamping example: a stored 0 with Minimum 1 becomes 1; a value above Maximum
                    // becomes Maximum.
                    int v = opts.NetToolsIntervalX100Ms;
                    if (v < (int)numericUpDownInverval.Minimum) v = (int)numericUpDownInverval.Minimum;
                    if (v > (int)numericUpDownInverval.Maximum) v = (int)numericUpDownInverval.Maximum;
                    numericUpDownInverval.Value = v;
                }

                if (numericUpDownPortNumberStart != null)
                {
                    int v = opts.NetToolsPortStart;
                    if (v < (int)numericUpDownPortNumberStart.Minimum) v = (int)numericUpDownPortNumberStart.Minimum;
                    if (v > (int)numericUpDownPortNumberStart.Maximum) v = (int)numericUpDownPortNumberStart.Maximum;
                    numericUpDownPortNumberStart.Value = v;
                }

                if (numericUpDownPortNumberEnd != null)
                {
                    int v = opts.NetToolsPortEnd;
                    if (v < (int)numericUpDownPortNumberEnd.Minimum) v = (int)numericUpDownPortNumberEnd.Minimum;
                    if (v > (int)numericUpDownPortNumberEnd.Maximum) v = (int)numericUpDownPortNumberEnd.Maximum;
                    numericUpDownPortNumberEnd.Value = v;
                }

                // Keep the loaded port range ordered and at most 1000 ports wide.
                try
                {
                    // Example: with start 49152, an end of 49000 is raised to 49152; an end of
                    // 50500 is then cut to 50152 by the width check.
                    if (numericUpDownPortNumberEnd.Value < numericUpDownPortNumberStart.Value)
                        numericUpDownPortNumberEnd.Value = numericUpDownPortNumberStart.Value;
                }
                catch { }
                try
                {
                    if (numericUpDownPortNumberEnd.Value - numericUpDownPortNumberStart.Value > 1000m)
                        numericUpDownPortNumberEnd.Value = numericUpDownPortNumberStart.Value + 1000m;
                }
                catch { }

                // Refreshes the controls whose look depends on the only-one-time checkbox, after
                // all values are set.
                try { UpdateOnlyOneTimePresentation(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Saves the NetTools controls to options. If either address is not valid IPv4, nothing is
        /// saved, so a half-typed address cannot overwrite stored settings.
        /// </summary>
        private void SaveNetToolsConfigSafe()
        {
            try
            {
                string ip = (IpAddressStart?.Text ?? string.Empty).Trim();
                string ipEnd = (IpAddressEnd?.Text ?? string.Empty).Trim();

                // Validate before save: do not save an invalid IP.
                if (!LibraryIP.LibraryIP.IsValidIPv4(ip) || !LibraryIP.LibraryIP.IsValidIPv4(ipEnd))
                {
                    return;
                }

                bool onlyOne = checkBoxOnlyOneAddress?.Checked ?? false;
                bool onlyOneTime = checkBoxOnlyOneTime?.Checked ?? false;

                // Missing controls fall back to an interval of 10 (1 s) and ports 49152..49162.
                int intervalX100ms = (int)(numericUpDownInverval?.Value ?? 10);
                int portStart = (int)(numericUpDownPortNumberStart?.Value ?? 49152);
                int portEnd = (int)(numericUpDownPortNumberEnd?.Value ?? 49162);

                // All NetTools fields are written in one Update call, so the stored start and end
                // values come from the same moment.
                AppOptionsStore.Update(o =>
                {
                    o.NetToolsIp = ip;
                    o.NetToolsIpEnd = ipEnd;
                    o.NetToolsOnlyOne = onlyOne;
                    o.NetToolsOnlyOneTime = onlyOneTime;
                    o.NetToolsIntervalX100Ms = intervalX100ms;
                    o.NetToolsPortStart = portStart;
                    o.NetToolsPortEnd = portEnd;
                }, null);
            }
            catch { }
        }

        /// <summary>
        /// Entry point for control change events; any failure is swallowed so a change handler
        /// never throws.
        /// </summary>
        private void SaveNetToolsConfigSafeForUiChange()
        {
            try { SaveNetToolsConfigSafe(); } catch { }
        }
        #endregion IP Canker

        /// <summary>
        /// async void, so callers do not wait for the apply. endSec is Unix time in seconds. A NaN
        /// preserveWindowSec means the current view width is kept as the window.
        /// </summary>
        private async void TryRunApplyFromPan(double endSec, double preserveWindowSec = double.NaN)
        {
            // There is one apply at a time. A pan is also ignored while a history query is running
            // or while the user is editing the time picker, so typing is not overwritten. The busy
            // check stands before the try: a pan turned away must not clear the running apply's flag.
            if (_historyPanAutoApplyBusy) return;
            try
            {
                // Needs an initialized history plot and no history query in progress.
                if (_historyPlot == null || !_historyPlot.IsInitialized) return;
                if (_historyPlot.IsHistoryQueryBusy()) return;
                try
                {
                    if (dateTimePickerHistoryTime != null && (dateTimePickerHistoryTime.Focused || dateTimePickerHistoryTime.ContainsFocus))
                        return;
                }
                catch { }

                // Throttle + dedup so pan auto-apply does not restart fetch repeatedly during slider drag.
                DateTime nowUtc = DateTime.UtcNow;
                // Throttle example: after an apply starts at time 0, a pan at 100 ms is dropped;
                // one at 300 ms passes this check. The time is recorded only when an apply
                // actually starts.
                if ((nowUtc - _historyPanAutoApplyLastAtUtc).TotalMilliseconds < 250.0)
                    return;
                // A pan whose end is within 1 ms of the last applied end is also dropped. This
                // check only takes effect once a finite end has been recorded.
                if (IsFiniteDouble(_historyPanAutoApplyLastEndSec) &&
                    Math.Abs(endSec - _historyPanAutoApplyLastEndSec) <= 1e-3)
                    return;

                // The apply delegate is read into a local once; with no delegate the pan does
                // nothing.
                Func<Task> runApplyAsync = _historyRunApplyAsync;
                if (runApplyAsync == null)
                    return;

                // Remember the end time and window width the next apply should use.
                try
                {
                    if (_historyPlot != null)
                    {
                        bool okPanView = false;
                        double pv0, pv1;
                        try { okPanView = _historyPlot.TryGetViewRange(out pv0, out pv1); }
                        catch { okPanView = false; pv0 = 0; pv1 = 0; }
                        // An explicit window wins, clamped to 0.2 s..HistoryMaxWindowSec.
                        // Otherwise the current view width is used: a view of 100..160 s gives 60
                        // s unless that exceeds the maximum. If neither is valid, the overrides
                        // stay as they were.
                        if (IsFiniteDouble(preserveWindowSec) && preserveWindowSec > 0.0)
                        {
                            _historyApplyOverrideEndSec = endSec;
                            _historyApplyOverrideWindowSec = Math.Max(0.2, Math.Min(HistoryMaxWindowSec, preserveWindowSec));
                        }
                        else if (okPanView && IsFiniteDouble(pv0) && IsFiniteDouble(pv1) && pv1 > pv0)
                        {
                            _historyApplyOverrideEndSec = endSec;
                            _historyApplyOverrideWindowSec = Math.Max(0.2, Math.Min(HistoryMaxWindowSec, (pv1 - pv0)));
                        }
                    }
                }
                catch { }

                // Move the time picker to the panned end time.
                try
                {
                    if (IsFiniteDouble(endSec))
                    {
                        // Converts to local time after rounding to whole milliseconds. The picker
                        // gets only whole seconds, so any fraction of a second is dropped.
                        var dtLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(endSec * 1000.0)).LocalDateTime;
                        dateTimePickerHistoryTime.Value = new DateTime(
                            dtLocal.Year, dtLocal.Month, dtLocal.Day, dtLocal.Hour, dtLocal.Minute, dtLocal.Second);
                        // Records which end the picker now shows and marks the picker as set by a
                        // pan.
                        _historyPanLastPickerEndSec = endSec;
                        _historyPanPickerInitialized = true;
                    }
                }
                catch { }

                // The busy flag and dedup state are set only just before the await. Early returns
                // above therefore never block later pans; finally clears the flag after the apply.
                _historyPanAutoApplyBusy = true;
                // Throttle and dedup state change only when an apply really starts, so dropped
                // pans never shift the 250 ms window.
                _historyPanAutoApplyLastAtUtc = nowUtc;
                _historyPanAutoApplyLastEndSec = endSec;
                await runApplyAsync();
            }
            catch { }
            finally
            {
                // Cleared even when the apply throws, so a failed apply does not block later pans.
                _historyPanAutoApplyBusy = false;
            }
        }

        // If user pans near visible left/right edge, prefetch older/newer data from SQLite.
        private async Task PrefetchHistoryByPanEdgeAsync(
            bool loadPast,
            double viewSpan,
            double dataMin,
            double dataMax,
            double viewMin,
            double viewMax,
            CancellationToken ct)
        {
            // All range arguments are plot time in seconds: dataMin..dataMax is the loaded range,
            // viewMin..viewMax the visible one. Cancellation before or during the fetch, and
            // during sample insertion, surfaces as OperationCanceledException to the caller.
            if (_historyPlot == null) return;
            if (ct.IsCancellationRequested) return;

            // Use all active channels so pan prefetches the full displayed range.
            var ids = new List<int>();
            try
            {
                // Channel ids come from the plot's list view: the item's int Tag, or else its text
                // parsed as an int. Ids below 1 are skipped, and only channels the plot marks as
                // desired active are kept.
                var lv = _historyPlot.GetIdListView();
                if (lv != null)
                {
                    foreach (ListViewItem it in lv.Items)
                    {
                        if (it == null) continue;
                        object tag = it.Tag;
                        int id;
                        if (tag is int)
                            id = (int)tag;
                        else if (!int.TryParse(it.Text, out id))
                            continue;
                        if (id < 1) continue;
                        bool active = false;
                        try { active = _historyPlot.GetDesiredActive(id); }
                        catch { active = false; }
                        if (active) ids.Add(id);
                    }
                }
            }
            catch { }
            // With no active channel there is nothing to fetch.
            if (ids.Count == 0) return;

            // Bounded min/max prefetch window (about 4-90 seconds).
            double loadSpanSec = Math.Max(4.0, Math.Min(90.0, viewSpan * 0.50));
            bool forceRebuild = false;
            // The view is more than 1 ms past the loaded data on either side, e.g. dataMin 100
            // with viewMin 95. In that case the whole view is fetched and the buffers are rebuilt.
            bool viewNeedsLeftFill = viewMin < (dataMin - 1e-3);
            bool viewNeedsRightFill = viewMax > (dataMax + 1e-3);
            double startSec;
            double endSec;
            if (viewNeedsLeftFill || viewNeedsRightFill)
            {
                startSec = viewMin;
                endSec = viewMax;
                forceRebuild = true;
            }
            else if (loadPast)
            {
                // Past load example: loaded 100..160 s with a 10 s window requests 90..160 s. The
                // loaded part is fetched again because past loads replace the buffers.
                startSec = dataMin - loadSpanSec;
                endSec = dataMax;
            }
            else
            {
                // Future load: only dataMax..dataMax+window is requested, and the result is
                // appended.
                startSec = dataMax;
                endSec = dataMax + loadSpanSec;
            }

            // Suppress repeated fetches when last requested window returned nothing (avoids looping).
            try
            {
                // Skips a request matching the last one within 1 ms when a no-data result was
                // marked less than 5 s ago. That mark is set further down only when channels came
                // back holding zero samples in total.
                bool sameReq =
                    IsFiniteDouble(_historyPanPrefetchLastReqStartSec) &&
                    IsFiniteDouble(_historyPanPrefetchLastReqEndSec) &&
                    Math.Abs(startSec - _historyPanPrefetchLastReqStartSec) <= 1e-3 &&
                    Math.Abs(endSec - _historyPanPrefetchLastReqEndSec) <= 1e-3;
                if (sameReq && (DateTime.UtcNow - _historyPanPrefetchLastNoDataAtUtc).TotalSeconds < 5.0)
                    return;
            }
            catch { }

            Dictionary<int, List<FileController.Sample>> perChannel = null;
            double globalT0 = double.PositiveInfinity;
            double globalT1 = double.NegativeInfinity;

            // Rebuilds and past loads replace the channel buffers; future loads append to them.
            bool replaceExisting = forceRebuild || loadPast;
            try
            {
                // Cancellation is turned into OperationCanceledException and rethrown below. Any
                // other fetch failure just leaves perChannel null.
                if (ct.IsCancellationRequested) throw new OperationCanceledException();
                string selectedDbPathForPrefetch = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                // Without a selected, existing DB file the method returns before the request is
                // recorded.
                if (string.IsNullOrWhiteSpace(selectedDbPathForPrefetch)
                    || !File.Exists(selectedDbPathForPrefetch))
                    return;

                // cap 0 is passed through as given. keepLatestWithinRange is set only for forward
                // loads.
                int cap = 0;
                bool keepLatestWithinRange = !loadPast;
                // ConfigureAwait(true) resumes on the captured context, so the ListView and plot
                // calls after the fetch run on the same thread as before it.
                var res = await _historyDb.FetchRangeAsync(
                    ids,
                    startSec,
                    endSec,
                    cap,
                    keepLatestWithinRange,
                    selectedDbPathForPrefetch,
                    ct).ConfigureAwait(true);

                perChannel = res?.PerChannel;
                globalT0 = (res != null) ? res.GlobalT0 : double.PositiveInfinity;
                globalT1 = (res != null) ? res.GlobalT1 : double.NegativeInfinity;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                perChannel = null;
            }

            try
            {
                // The request is recorded even when the result is empty or failed, so the repeat
                // check above can compare against it.
                _historyPanPrefetchLastReqStartSec = startSec;
                _historyPanPrefetchLastReqEndSec = endSec;
            }
            catch { }

            if (perChannel == null || perChannel.Count == 0)
                return;

            // Avoid replacing data that no longer matches the current plot view.
            try
            {
                bool okCurrentView = false;
                double currentV0, currentV1;
                try { okCurrentView = _historyPlot.TryGetViewRange(out currentV0, out currentV1); }
                catch { okCurrentView = false; currentV0 = 0; currentV1 = 0; }

                if (okCurrentView)
                {
                    // Threshold is 20% of the span, clamped to 0.5..5 s: a 10 s span allows 2 s of
                    // drift, 100 s allows 5 s, 1 s allows 0.5 s. If either view edge moved further
                    // during the fetch, the result is discarded.
                    double viewChangedThresholdSec = Math.Max(0.5, Math.Min(5.0, viewSpan * 0.2));
                    bool viewChangedTooMuch =
                        Math.Abs(currentV0 - viewMin) > viewChangedThresholdSec ||
                        Math.Abs(currentV1 - viewMax) > viewChangedThresholdSec;
                    if (viewChangedTooMuch)
                    {
                        return;
                    }
                }
            }
            catch { }

            // Replace/append prefetched samples only when data is non-empty.
            int loadedCount = 0;
            try
            {
                foreach (var kv in perChannel)
                {
                    var list = kv.Value;
                    if (list != null) loadedCount += list.Count;
                }
                // A result with zero samples in total marks the no-data time that drives the 5 s
                // repeat suppression.
                if (loadedCount <= 0)
                {
                    _historyPanPrefetchLastNoDataAtUtc = DateTime.UtcNow;
                    return;
                }
            }
            catch { }

            // When replacing, size the buffers for the largest channel, recreate them
            // and restore the current channel order.
            if (replaceExisting)
            {
                List<int> prefetchPlotOrder = new List<int>();
                try
                {
                    try
                    {
                        // The order snapshot is filtered to ids 1..MaxChannels, keeping only the
                        // first occurrence of each.
                        int[] orderBuffer = _historyPlot.GetNativeChannelOrderSnapshot();
                        int orderCount = orderBuffer.Length;
                        for (int i = 0; i < orderCount; i++)
                        {
                            int id = orderBuffer[i];
                            if (id >= 1 && id <= ChannelConstants.MaxChannels && !prefetchPlotOrder.Contains(id))
                                prefetchPlotOrder.Add(id);
                        }
                    }
                    catch { }

                    int maxPerChannel = 0;
                    foreach (var kv in perChannel)
                    {
                        int c = (kv.Value != null) ? kv.Value.Count : 0;
                        if (c > maxPerChannel) maxPerChannel = c;
                    }
                    if (maxPerChannel > 0 && _historyPlot != null)
                    {
                        // Capacity is the largest channel's count plus 64, but never below
                        // BufferCapacity: 5000 samples gives 5064.
                        int desiredCapacity = maxPerChannel + 64;
                        if (desiredCapacity < BufferCapacity) desiredCapacity = BufferCapacity;
                        _historyPlot.SetNativeDefaultBufferCapacity(desiredCapacity);
                    }
                    // Only the buffers of the requested active ids are recreated, each in its own
                    // try.
                    for (int i = 0; i < ids.Count; i++)
                    {
                        int id = ids[i];
                        if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                        try { _historyPlot?.RecreateChannelBuffer(id); }
                        catch { }
                    }
                    if (prefetchPlotOrder.Count > 0)
                    {
                        try { _historyPlot.ApplyChannelOrder(prefetchPlotOrder.ToArray()); }
                        catch { }
                    }
                }
                catch { }
            }

            // The priority plot's channel is moved to the front so its samples are inserted first;
            // -1 means no priority channel.
            int priorityId = -1;
            try { if (_historyPlot != null) priorityId = _historyPlot.GetPriorityPlotId(); }
            catch { priorityId = -1; }

            List<int> applyOrder = null;
            try
            {
                applyOrder = perChannel.Keys.ToList();
                if (priorityId >= 1)
                {
                    int idx = applyOrder.IndexOf(priorityId);
                    if (idx > 0)
                    {
                        applyOrder.RemoveAt(idx);
                        applyOrder.Insert(0, priorityId);
                    }
                }
            }
            catch
            {
                applyOrder = null;
            }
            // If reordering failed or gave nothing, the dictionary's own key order is used.
            if (applyOrder == null || applyOrder.Count == 0)
                applyOrder = new List<int>(perChannel.Keys);

            foreach (int id in applyOrder)
            {
                List<FileController.Sample> list;
                if (!perChannel.TryGetValue(id, out list))
                    continue;
                if (list == null || list.Count == 0)
                {
                    continue;
                }

                // SQLite may arrive in unexpected order or with duplicate timestamps.
                // Sort ascending and nudge equal timestamps forward to keep range metadata stable.
                try
                {
                    if (list.Count > 1)
                    {
                        // Example: (10.0, 1), (10.0, 1), (10.0, 2) becomes (10.0, 1), (10.000001,
                        // 2). The comparison uses the already shifted time, so a run of equal
                        // stamps steps forward 1 µs each. Single-sample lists are left untouched.
                        list = list.OrderBy(s => s.T).ToList();

                        var normalized = new List<FileController.Sample>(list.Count);
                        double lastT = double.NegativeInfinity;
                        float lastV = float.NaN;
                        const double epsSec = 1e-7;
                        const float epsV = 1e-6f;
                        for (int i = 0; i < list.Count; i++)
                        {
                            var s = list[i];
                            double tt = s.T;
                            if (tt <= lastT + epsSec)
                            {
                                // Drop duplicated T+V pairs; keep one canonical sample.
                                if (!float.IsNaN(lastV) && Math.Abs(s.V - lastV) <= epsV)
                                    continue;

                                // Same T with different V: shift by 1 microsecond to keep timestamps increasing.
                                tt = lastT + 1e-6;
                            }
                            normalized.Add(new FileController.Sample { T = tt, V = s.V });
                            lastT = tt;
                            lastV = s.V;
                        }
                        list = normalized;
                    }
                }
                catch { }

                // When replacing, extend the samples to cover the visible range.
                if (replaceExisting)
                {
                    // With replacement, the samples are passed through ExtendHistorySamplesToRange
                    // with the view bounds before insertion. If that call throws, the unextended
                    // list is kept.
                    try { list = ExtendHistorySamplesToRange(list, viewMin, viewMax); }
                    catch { }
                }

                // Cancellation is checked before every sample, so a cancelled prefetch can leave a
                // channel partly filled.
                for (int i = 0; i < list.Count; i++)
                {
                    if (ct.IsCancellationRequested) throw new OperationCanceledException();
                    var s = list[i];

                    // Append mode: ignore same-range duplicates.
                    if (!loadPast && !forceRebuild)
                    {
                        // Append mode skips samples at or before dataMax + 0.5 ms, which the plot
                        // already holds.
                        if (s.T <= dataMax + 0.0005) continue;
                    }
                    else if (loadPast && !forceRebuild && !replaceExisting)
                    {
                        if (s.T >= dataMin - 0.0005) continue;
                    }

                    // SQLite contains raw values. Unit/format/display decimals live in cached DB metadata and must be applied before storing the plot value.
                    try
                    {
                        // Each sample is converted from its raw DB value with the channel's
                        // metadata; if conversion throws, the raw value is plotted.
                        float plotV = s.V;
                        try
                        {
                            if (_historyPlot != null)
                                plotV = _historyPlot.ConvertRawToViewValue(id, s.V);
                        }
                        catch { }

                        // A failing insert skips only that sample.
                        _historyPlot.AddHistoryChannelSample(id, s.T, plotV);
                    }
                    catch { }

                    // After every 500 samples (i = 499, 999, …) it checks cancellation, yields and
                    // waits 1 ms so the UI thread can process input during large inserts.
                    if ((i % 500) == 499)
                    {
                        if (ct.IsCancellationRequested) throw new OperationCanceledException();
                        await Task.Yield();
                        await Task.Delay(1).ConfigureAwait(true);
                    }
                }
            }

            // Preload-query coverage window for future apply range checks (keep separate from visible range caches).
            try
            {
                // Widens the cursor coverage to the union with the fetched range: coverage
                // 100..160 s and a fetch of 90..170 s give 90..170 s. Invalid previous coverage is
                // simply replaced.
                if (IsFiniteDouble(globalT0) && IsFiniteDouble(globalT1) && globalT1 > globalT0)
                {
                    if (IsFiniteDouble(_historyCursorT0Sec) && IsFiniteDouble(_historyCursorT1Sec) && _historyCursorT1Sec > _historyCursorT0Sec)
                    {
                        _historyCursorT0Sec = Math.Min(_historyCursorT0Sec, globalT0);
                        _historyCursorT1Sec = Math.Max(_historyCursorT1Sec, globalT1);
                    }
                    else
                    {
                        _historyCursorT0Sec = globalT0;
                        _historyCursorT1Sec = globalT1;
                    }
                }
            }
            catch { }
        }
    }
}
