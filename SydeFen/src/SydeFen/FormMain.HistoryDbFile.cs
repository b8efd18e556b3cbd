/*
 * Handles a change of the selected history DB file and the helpers that go with it. The change
 * handler first consumes a one-shot suppression flag and its reason. It then sets the plot's
 * state-storage policy, reloads channel configuration, syncs from the online recording, and
 * finally defers, suppresses or runs an auto-apply query that starts at the DB's first record.
 * First and last record times are read from 16-byte record headers in the binary file and cached
 * by path, length and last write time; the start/end boundary checks rely on this cache. Same-DB
 * detection compares the selected path with two paths built for the current recording file name
 * and remembers its last answer. The remaining helpers parse dates from "samples_" file names, pad
 * sample lists to a range, fit the view, and set query controls and the connection lamp.
 */
using SydeFen.Draleren;
using LampButtonLibrary;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;
using LogLibrary;
namespace SydeFen
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// The handler is async void, so every step sits in its own try/catch and the outer catch
        /// swallows anything left over. Each exit path, including the early returns, goes through
        /// the finally block, which releases the busy selection UI unless a history query is still
        /// running.
        /// </summary>
        private async void textBoxHistoryDbFile_TextChanged(object sender, EventArgs e)
        {
            try
            {
                bool deferStartupAutoSyncAndQuery = false;
                bool suppressAutoApplyOnce = false;
                string suppressReason = string.Empty;
                bool lockUiForSelectionApply = false;
                string selectedPathAtStart = string.Empty;
                try
                {
                    // The one-shot flag and its reason are read and then cleared straight away.
                    // This way they affect only this one change event, and a later edit of the
                    // text runs the full path again.
                    suppressAutoApplyOnce = _suppressHistoryDbFileAutoApplyOnce;
                    _suppressHistoryDbFileAutoApplyOnce = false;
                    suppressReason = (_historyDbFileChangeReason ?? string.Empty).Trim();
                    _historyDbFileChangeReason = string.Empty;
                }
                catch
                {
                }
                try
                {
                    // This path is captured once at the start and reused in every [HistorySwitch]
                    // log line, so all entries from one switch can be matched to each other even
                    // if the selection changes while the handler awaits.
                    selectedPathAtStart = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                }
                catch
                {
                    selectedPathAtStart = string.Empty;
                }
                try
                {
                    // Debug instrumentation: explicit DB switch start marker.
                    Klog.Info($"[HistorySwitch][Begin] selectedDb='{selectedPathAtStart}', suppressAutoApplyOnce={suppressAutoApplyOnce}, reason='{suppressReason}'", nameof(textBoxHistoryDbFile_TextChanged));
                }
                catch
                {
                }

                try
                {
                    Klog.Info($"[History][DbTextChanged] suppressAutoApplyOnce={suppressAutoApplyOnce}, reason='{suppressReason}'", nameof(textBoxHistoryDbFile_TextChanged));
                }
                catch { }

                // Fast no-op path:
                // When user presses NOW and the resolved DB remains same as current history DB,
                // skip all DB-switch side effects (policy/reload/sync/filter) to avoid 20-40s
                // unnecessary freeze on large active channel sets.
                try
                {
                    // The reason must match this exact text, compared case-insensitively, for the
                    // fast return to be taken. Rewording the text where the caller sets it would
                    // silently disable this shortcut.
                    if (suppressAutoApplyOnce &&
                        string.Equals(suppressReason, "NOW keeps current DB.", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            Klog.Info(
                                "[History][DbTextChanged] ignored no-op NOW keep-current. db='" + selectedPathAtStart + "'",
                                nameof(textBoxHistoryDbFile_TextChanged));
                        }
                        catch
                        {
                        }
                        return;
                    }
                }
                catch
                {
                }

                // Keep startup behavior isolated:
                // while startup boundary initialization is still pending, selection change must not
                // perform auto-apply/sync/filter/see jump work during app start.
                try
                {
                    // While startup is not ready, the online sync below is skipped and the
                    // auto-apply guard returns early. The policy update and the channel reload
                    // still run.
                    deferStartupAutoSyncAndQuery = !_historyStartupReady;
                }
                catch
                {
                    deferStartupAutoSyncAndQuery = false;
                }

                // Update write/read policy first, then reload channels from the selected DB.
                // Doing this before online->DB sync guarantees previous CH selections are restored.
                try
                {
                    UpdateHistoryStateStoragePolicy();
                }
                catch
                {
                }
                try
                {
                    int desiredAfterPolicy = 0;
                    try
                    {
                        // The desired-channel count is used only for logging. A missing plot or a
                        // failing call gives 0 and does not stop the switch.
                        desiredAfterPolicy = _historyPlot?.GetDesiredActiveChannelIds()?.Count ?? 0;
                    }
                    catch
                    {
                        desiredAfterPolicy = 0;
                    }
                    Klog.Info(
                        $"[HistorySwitch][PolicyApplied] selectedDb='{selectedPathAtStart}', desiredCount={desiredAfterPolicy}",
                        nameof(textBoxHistoryDbFile_TextChanged));
                }
                catch
                {
                }

                try
                {
                    string selectedPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                    // The meta-loaded path is recorded and a meta reload is flagged as pending.
                    // The boundary cache is also cleared so that the next first/last time lookup
                    // reads the new file and does not reuse the previous DB's times.
                    _historyLastMetaLoadedDbPath = selectedPath;
                    _historyMetaReloadPending = true;
                    InvalidateHistoryBoundaryCache();
                    try
                    {
                        Klog.Info(
                            $"[History][DbTextChanged] selectedPath='{selectedPath}', metaReloadPending={_historyMetaReloadPending}",
                            nameof(textBoxHistoryDbFile_TextChanged));
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }

                // Reload plotted channel state on the newly selected DB before any DB sync/apply.
                // This restores previous CH selections when user switches back to an older DB file.
                try
                {
                    // Skipped under one-shot suppression, because the caller then applies the
                    // history itself.
                    if (_historyPlot != null && !suppressAutoApplyOnce)
                    {
                        // This runs after UpdateHistoryStateStoragePolicy has pointed the plot's
                        // state storage at the selected path, so the reload reads the
                        // configuration tied to that DB.
                        _historyPlot.ReloadConfigurationFromStorage();
                        try
                        {
                            int desiredAfterReload = 0;
                            try
                            {
                                desiredAfterReload = _historyPlot.GetDesiredActiveChannelIds()?.Count ?? 0;
                            }
                            catch
                            {
                                desiredAfterReload = 0;
                            }

                            // Selected DB may be equal to current online DB while it is still finalizing.
                            // Heavy sync below will hydrate channels right after this point.
                            bool sameAsOnlineNow = false;
                            try
                            {
                                string selectedPathNow = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                                sameAsOnlineNow = IsSelectedHistoryDbSameAsCurrentOnlineDb(selectedPathNow);
                            }
                            catch
                            {
                                sameAsOnlineNow = false;
                            }
                            // Zero desired channels on a DB that matches the live recording is
                            // logged with a transitional tag rather than as a plain count, because
                            // the sync step that follows can still fill them in.
                            if (sameAsOnlineNow && desiredAfterReload <= 0)
                            {
                                Klog.Info(
                                    $"[HistorySwitch][AfterReload] selectedDb='{selectedPathAtStart}', desiredCount={desiredAfterReload}, transitional='SameAsOnlinePendingSync'",
                                    nameof(textBoxHistoryDbFile_TextChanged));
                            }
                            else
                            {
                                Klog.Info(
                                    $"[HistorySwitch][AfterReload] selectedDb='{selectedPathAtStart}', desiredCount={desiredAfterReload}",
                                    nameof(textBoxHistoryDbFile_TextChanged));
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    string selectedPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                    // The online sync is skipped during deferred startup. The same path is then
                    // checked again for the log line, whether or not the sync ran.
                    if (!deferStartupAutoSyncAndQuery)
                    {
                        TrySyncHistoryFromOnlineIfSameDb(selectedPath, "DbTextChanged");
                    }
                    try
                    {
                        int desiredAfterSync = 0;
                        try
                        {
                            desiredAfterSync = _historyPlot?.GetDesiredActiveChannelIds()?.Count ?? 0;
                        }
                        catch
                        {
                            desiredAfterSync = 0;
                        }
                        Klog.Info(
                            $"[HistorySwitch][AfterOnlineSync] selectedDb='{selectedPathAtStart}', desiredCount={desiredAfterSync}, sameAsOnline={IsSelectedHistoryDbSameAsCurrentOnlineDb(selectedPath)}",
                            nameof(textBoxHistoryDbFile_TextChanged));
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
                try
                {
                    // Startup guard:
                    // - deferred while initialization is in progress
                    // - deferred until user actually triggers first query via NOW/fwd/bwd/apply
                    if (deferStartupAutoSyncAndQuery || !_historyHasUserTriggeredQuery)
                    {
                        try
                        {
                            Klog.Info(
                                $"[History][DbTextChanged] auto apply deferred. startupReady={_historyStartupReady}, userTriggered={_historyHasUserTriggeredQuery}",
                                nameof(textBoxHistoryDbFile_TextChanged));
                        }
                        catch
                        {
                        }
                        try
                        {
                            Klog.Info(
                                $"[HistorySwitch][End] selectedDb='{selectedPathAtStart}', autoApplyDeferred=true",
                                nameof(textBoxHistoryDbFile_TextChanged));
                        }
                        catch
                        {
                        }
                        // The apply is deferred here, the status text only notes the change, and
                        // the busy UI was never locked on this path.
                        SetHistoryStatusText("DB file changed.", Color.DimGray);
                        return;
                    }
                    // Explicit selection flows (e.g. NOW reset end) may request one-shot suppression,
                    // then call ApplyHistoryFromUi directly.
                    if (suppressAutoApplyOnce)
                    {
                        try
                        {
                            Klog.Info(
                                "[History][DbTextChanged] auto apply suppressed once. reason='" + suppressReason + "'",
                                nameof(textBoxHistoryDbFile_TextChanged));
                        }
                        catch
                        {
                        }
                        try
                        {
                            Klog.Info(
                                $"[HistorySwitch][End] selectedDb='{selectedPathAtStart}', autoApplySuppressed=true",
                                nameof(textBoxHistoryDbFile_TextChanged));
                        }
                        catch
                        {
                        }
                        // The caller's reason is shown as the status when one was given. A blank
                        // reason falls back to the generic "DB file changed." text.
                        SetHistoryStatusText(string.IsNullOrWhiteSpace(suppressReason) ? "DB file changed." : suppressReason, Color.DimGray);
                        return;
                    }
                    // Auto-apply needs an initialized plot and an assigned apply delegate. Without
                    // them, control falls through to the "refresh is pending" status below.
                    if (_historyPlot != null && _historyPlot.IsInitialized && _historyRunApplyAsync != null)
                    {
                        // This flag records that the busy UI was locked, so the code after the
                        // guard block knows to release it if the apply branch throws.
                        lockUiForSelectionApply = true;
                        SetHistorySelectionUiBusy(true);
                        SetHistoryStatusText("DB file changed. Refreshing...", Color.DarkOrange);
                        // Yielding hands control back to the WinForms message loop, so the busy
                        // state and the orange status can paint before the long apply starts.
                        await Task.Yield();

                        // Auto-apply on DB switch starts from the first record of the selected DB.
                        // Keep range length as same as current history query window.
                        try
                        {
                            string selectedPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                            // If the file's first record is at 1000.0 s and searchWindowSize is
                            // 60, the override end becomes 1060.0 and the window 60. The query
                            // then shows the first 60 seconds of the selected DB. These overrides
                            // are set only when the first record time can be read.
                            if (TryGetFirstRecordTimeSecFromBinFile(selectedPath, out double firstSec))
                            {
                                double window = searchWindowSize;
                                if (!IsFiniteDouble(window) || window <= 0)
                                    window = searchWindowSize;
                                _historyApplyOverrideWindowSec = window;
                                _historyApplyOverrideEndSec = firstSec + window;
                            }
                        }
                        catch
                        {
                        }

                        // The apply delegate runs after the override fields are set. The return
                        // that follows skips the pending-status code, and the finally block then
                        // unlocks the UI.
                        await _historyRunApplyAsync();
                        try
                        {
                            Klog.Info(
                                "[History][DbTextChanged] auto apply finished.",
                                nameof(textBoxHistoryDbFile_TextChanged));
                        }
                        catch
                        {
                        }
                        try
                        {
                            int desiredAfterApply = 0;
                            try
                            {
                                desiredAfterApply = _historyPlot?.GetDesiredActiveChannelIds()?.Count ?? 0;
                            }
                            catch
                            {
                                desiredAfterApply = 0;
                            }
                            Klog.Info(
                                $"[HistorySwitch][End] selectedDb='{selectedPathAtStart}', autoApply=true, desiredCount={desiredAfterApply}",
                                nameof(textBoxHistoryDbFile_TextChanged));
                        }
                        catch
                        {
                        }
                        return;
                    }
                }
                catch
                {
                }
                // This point is reached only when the plot or the apply delegate was not ready, or
                // when the guard block threw.
                SetHistoryStatusText("DB file changed. Chart refresh is pending.", Color.DimGray);
                try
                {
                    int desiredEnd = 0;
                    try
                    {
                        desiredEnd = _historyPlot?.GetDesiredActiveChannelIds()?.Count ?? 0;
                    }
                    catch
                    {
                        desiredEnd = 0;
                    }
                    Klog.Info(
                        $"[HistorySwitch][End] selectedDb='{selectedPathAtStart}', autoApply=false, desiredCount={desiredEnd}",
                        nameof(textBoxHistoryDbFile_TextChanged));
                }
                catch
                {
                }
                // The lock flag can be set here only if the apply branch threw after locking. In
                // that case the busy UI is released unless a query is still running.
                if (lockUiForSelectionApply)
                {
                    bool queryBusy = false;
                    try
                    {
                        queryBusy = _historyPlot != null && _historyPlot.IsHistoryQueryBusy();
                    }
                    catch
                    {
                        queryBusy = false;
                    }
                    if (!queryBusy)
                        SetHistorySelectionUiBusy(false);
                }
            }
            catch
            {
            }
            finally
            {
                // This repeats the release on every exit path, but only while the busy flag is
                // actually set, so a query that is still running keeps the controls locked.
                try
                {
                    bool queryBusy = false;
                    try
                    {
                        queryBusy = _historyPlot != null && _historyPlot.IsHistoryQueryBusy();
                    }
                    catch
                    {
                        queryBusy = false;
                    }
                    if (!queryBusy && _historySelectionUiBusy)
                        SetHistorySelectionUiBusy(false);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Walks the file from its start in 16-byte steps and reads bytes 4 to 11 of each record as
        /// an Int64 millisecond count, in the platform's BitConverter byte order. The first finite
        /// value is converted to seconds, so 1,700,000,000,123 ms gives 1,700,000,000.123 s.
        /// FileShare.ReadWrite lets the read happen while another writer still has the file open.
        /// </summary>
        private bool TryGetFirstRecordTimeSecFromBinFile(string filePath, out double firstSec)
        {
            firstSec = double.NaN;
            try
            {
                string path = (filePath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return false;

                var headerBuf = new byte[16];
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A file shorter than one 16-byte record has no header to read.
                    if (f.Length < 16) return false;

                        while (f.Position + 16 <= f.Length)
                        {
                            int n = f.Read(headerBuf, 0, 16);
                            if (n < 16) break;
                            long ms = BitConverter.ToInt64(headerBuf, 4);
                            firstSec = ms * 0.001;
                            if (IsFiniteDouble(firstSec))
                                return true;
                        }
                    }
            }
            catch
            {
            }
            // Every failure path, including a swallowed exception, leaves the output as NaN and
            // returns false.
            firstSec = double.NaN;
            return false;
        }

        /// <summary>
        /// Copies group names, group order and collapsed groups from the online channel snapshot,
        /// loaded from channels.online.xml together with the selected DB's app state, into the
        /// history order list view. It then rebuilds the groups and re-syncs the pseudo checks. Any
        /// missing plot, path, snapshot or list view ends the method quietly.
        /// </summary>
        private void TryApplyOnlineGroupStateToHistory(string selectedDbPath)
        {
            try
            {
                if (_historyPlot == null) return;
                string selectedPath = (selectedDbPath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(selectedPath)) return;

                ChannelsFileDto snapshot = ChannelPersistence.LoadProjectSnapshotFromDbAppState(GetHistoryChannelConfigPath("channels.online.xml"), selectedPath);
                if (snapshot == null) return;

                bool hasGroupOrder = false;
                bool hasGroupNames = false;
                bool hasCollapsed = false;
                try
                {
                    // Each field is checked in its own try, so a failure on one field counts only
                    // as "absent" and the others are still checked.
                    hasGroupOrder = snapshot.GroupOrder != null && snapshot.GroupOrder.Count > 0;
                }
                catch
                {
                    hasGroupOrder = false;
                }
                try
                {
                    hasGroupNames = snapshot.GroupNames != null && snapshot.GroupNames.Count > 0;
                }
                catch
                {
                    hasGroupNames = false;
                }
                try
                {
                    hasCollapsed = snapshot.CollapsedGroups != null && snapshot.CollapsedGroups.Count > 0;
                }
                catch
                {
                    hasCollapsed = false;
                }
                // A snapshot with no order, no names and no collapsed groups is skipped entirely,
                // so that empty online state does not overwrite the history groups.
                if (!hasGroupOrder && !hasGroupNames && !hasCollapsed)
                {
                    try
                    {
                        Klog.Info(
                            "[History][NowSync] skipped empty online group state. db='" + selectedPath + "'",
                            nameof(TryApplyOnlineGroupStateToHistory));
                    }
                    catch
                    {
                    }
                    return;
                }

                OrderListView orderLv = _historyPlot.GetOrderListView();
                if (orderLv == null) return;

                try
                {
                    if (snapshot.GroupNames != null)
                    {
                        // Groups are ensured before the order and collapsed state are applied.
                        // Blank or whitespace names are skipped.
                        for (int i = 0; i < snapshot.GroupNames.Count; i++)
                        {
                            var groupName = snapshot.GroupNames[i];
                            if (string.IsNullOrWhiteSpace(groupName)) continue;
                            orderLv.EnsureGroupExists(groupName);
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    if (snapshot.GroupOrder != null && snapshot.GroupOrder.Count > 0)
                    {
                        orderLv.SetGroupOrder(snapshot.GroupOrder);
                        // This only records the snapshot. The list order was already set
                        // on the line above.
                        _historyPlot.UpdateGroupOrderSnapshot(snapshot.GroupOrder);
                    }
                }
                catch
                {
                }

                try
                {
                    // A null collapsed list is passed as an empty list rather than being skipped,
                    // so the collapsed state is always set from the snapshot.
                    orderLv.SetCollapsedGroups(snapshot.CollapsedGroups ?? new List<string>());
                }
                catch
                {
                }

                try
                {
                    // The rebuild runs after names, order and collapsed state are all set, and the
                    // pseudo checks are synced after that.
                    orderLv.RebuildGroupsFromItems();
                }
                catch
                {
                }

                try
                {
                    _historyPlot.SyncPseudoChecksNow();
                }
                catch
                {
                }

                try
                {
                    Klog.Info(
                        $"[History][NowSync] Applied online group state to history. db='{selectedPath}', order={snapshot.GroupOrder?.Count ?? 0}, names={snapshot.GroupNames?.Count ?? 0}, collapsed={snapshot.CollapsedGroups?.Count ?? 0}",
                        nameof(TryApplyOnlineGroupStateToHistory));
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Seeks to the last 16 bytes of the file and reads the millisecond stamp at offset 4 of
        /// that record. For a 160-byte file it reads from position 144. Like the first-record
        /// reader, it opens the file with FileShare.ReadWrite.
        /// </summary>
        private bool TryGetLastRecordTimeSecFromBinFile(string filePath, out double lastSec)
        {
            lastSec = double.NaN;
            try
            {
                string path = (filePath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return false;

                var headerBuf = new byte[16];
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (f.Length < 16) return false;

                        long total = f.Length;
                        long lastHeaderPos = total - 16;
                        if (lastHeaderPos < 0) return false;

                        f.Seek(lastHeaderPos, SeekOrigin.Begin);
                        int n = f.Read(headerBuf, 0, 16);
                        if (n < 16) return false;

                        long ms = BitConverter.ToInt64(headerBuf, 4);
                        lastSec = ms * 0.001;
                        if (IsFiniteDouble(lastSec))
                            return true;
                    }
            }
            catch
            {
            }
            lastSec = double.NaN;
            return false;
        }

        /// <summary>
        /// Uses a 1 ms tolerance. With a last record at 100.000 s, an end of 99.9995 s still counts
        /// as at the end, because 99.9995 &gt;= 99.999. A non-finite input or unknown boundaries
        /// give false.
        /// </summary>
        private bool TryIsAtOrBeyondSelectedHistoryDbEnd(double endSec)
        {
            try
            {
                if (!IsFiniteDouble(endSec))
                    return false;
                if (!TryGetSelectedHistoryDbBoundaryTimes(out _, out double lastSec))
                    return false;
                if (!IsFiniteDouble(lastSec))
                    return false;
                return endSec >= (lastSec - 0.001);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Detects the no-data or no-channel states by matching the status label text: a
        /// case-insensitive prefix for "0 samples loaded" and substrings for the other messages.
        /// Rewording those status messages elsewhere breaks this detection.
        /// </summary>
        private bool IsHistoryStatusNoDataOrNoActive(bool includeNoNewer)
        {
            try
            {
                string statusText = (toolStripStatusLabelHistory?.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(statusText))
                    return false;
                if (statusText.StartsWith("0 samples loaded", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (statusText.IndexOf("No data in selected range", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                if (statusText.IndexOf("No active channels", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                // The "no newer data" message counts only when the caller asks for it with
                // includeNoNewer.
                if (includeNoNewer && statusText.IndexOf("No newer data in selected DB file.", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// This is the mirror of the end check with the same 1 ms tolerance. With a first record at
        /// 50.000 s, a start of 50.0008 s still counts as at the start.
        /// </summary>
        private bool TryIsAtOrBeforeSelectedHistoryDbStart(double startSec)
        {
            try
            {
                if (!IsFiniteDouble(startSec))
                    return false;
                if (!TryGetSelectedHistoryDbBoundaryTimes(out double firstSec, out _))
                    return false;
                if (!IsFiniteDouble(firstSec))
                    return false;
                return startSec <= (firstSec + 0.001);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// These values can never match a real file: the length is -1 and the NaN seconds fail the
        /// finite check. The next boundary lookup therefore always rereads the file.
        /// </summary>
        private void InvalidateHistoryBoundaryCache()
        {
            try
            {
                _historyBoundaryCachePath = string.Empty;
                _historyBoundaryCacheLength = -1;
                _historyBoundaryCacheLastWriteUtc = DateTime.MinValue;
                _historyBoundaryCacheFirstSec = double.NaN;
                _historyBoundaryCacheLastSec = double.NaN;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The cache key is the path, compared case-insensitively, plus the file length and last
        /// write time. A recording file that grows changes its length, so its last time is read
        /// again. New values are stored only when both the first and last reads succeed.
        /// </summary>
        private bool TryGetSelectedHistoryDbBoundaryTimes(out double firstSec, out double lastSec)
        {
            firstSec = double.NaN;
            lastSec = double.NaN;
            try
            {
                string path = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return false;

                long currentLength;
                DateTime currentWriteUtc;
                try
                {
                    var fi = new FileInfo(path);
                    currentLength = fi.Length;
                    currentWriteUtc = fi.LastWriteTimeUtc;
                }
                catch
                {
                    return false;
                }

                bool samePath = string.Equals(_historyBoundaryCachePath ?? string.Empty, path, StringComparison.OrdinalIgnoreCase);
                bool sameFile = _historyBoundaryCacheLength == currentLength && _historyBoundaryCacheLastWriteUtc == currentWriteUtc;
                // A cache hit also requires both stored times to be finite, so a cleared cache is
                // never returned as a hit.
                if (samePath && sameFile && IsFiniteDouble(_historyBoundaryCacheFirstSec) && IsFiniteDouble(_historyBoundaryCacheLastSec))
                {
                    firstSec = _historyBoundaryCacheFirstSec;
                    lastSec = _historyBoundaryCacheLastSec;
                    return true;
                }

                if (!TryGetFirstRecordTimeSecFromBinFile(path, out double fs))
                    return false;
                if (!TryGetLastRecordTimeSecFromBinFile(path, out double ls))
                    return false;
                if (!IsFiniteDouble(fs) || !IsFiniteDouble(ls))
                    return false;

                _historyBoundaryCachePath = path;
                _historyBoundaryCacheLength = currentLength;
                _historyBoundaryCacheLastWriteUtc = currentWriteUtc;
                _historyBoundaryCacheFirstSec = fs;
                _historyBoundaryCacheLastSec = ls;
                firstSec = fs;
                lastSec = ls;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Points the plot's state storage at the selected path and switches saving on. It also
        /// clears the group edit lock and turns the same-DB visual mode on or off depending on
        /// whether the selection is the live recording DB.
        /// </summary>
        private void UpdateHistoryStateStoragePolicy()
        {
            try
            {
                if (_historyPlot == null)
                    return;
                string selectedPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                _historyPlot.SetStateStorageDbPath(selectedPath);

                bool isSameAsOnline = IsSelectedHistoryDbSameAsCurrentOnlineDb(selectedPath);
                _historyPlot.SetHistoryStateSaveEnabled(true);
                _historyPlot.SetGroupEditLock(false, null);
                _historyPlot.SetSameDbVisualMode(isSameAsOnline);
            }
            catch
            {
            }
        }

        private bool IsSelectedHistoryDbSameAsCurrentOnlineDb(string selectedPath)
        {
            try
            {
                string selected = (selectedPath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(selected))
                {
                    try
                    {
                        Klog.Info(
                            "[SameDbCheck] selected path is empty -> false",
                            nameof(IsSelectedHistoryDbSameAsCurrentOnlineDb));
                    }
                    catch
                    {
                    }
                    return false;
                }
                string selectedFull;
                // If the path cannot be normalized, the trimmed raw text is used, so an odd path
                // still gets compared rather than throwing.
                try { selectedFull = Path.GetFullPath(selected).Trim(); }
                catch { selectedFull = selected; }

                string onlineFileName = FileController.Instance.GetCurrentRecordingDbFileName();
                if (string.IsNullOrWhiteSpace(onlineFileName))
                {
                    // When the recording file name is missing, an earlier true decision for this
                    // same path may be kept. Otherwise false is recorded and returned.
                    if (TryKeepPreviousSameDbDecision(selectedFull, "online file is empty"))
                        return true;
                    try
                    {
                        Klog.Info(
                            $"[SameDbCheck] online file is empty. selected='{selected}' -> false",
                            nameof(IsSelectedHistoryDbSameAsCurrentOnlineDb));
                    }
                    catch
                    {
                    }
                    _historySameDbLastSelectedPath = selectedFull;
                    _historySameDbLastValue = false;
                    return false;
                }

                string historyRoot = GetHistoryProjectFolderPathOrDefault();
                if (string.IsNullOrWhiteSpace(historyRoot))
                {
                    if (TryKeepPreviousSameDbDecision(selectedFull, "history root is empty"))
                        return true;
                    try
                    {
                        Klog.Info(
                            $"[SameDbCheck] history root is empty. selected='{selected}', onlineFile='{onlineFileName}' -> false",
                            nameof(IsSelectedHistoryDbSameAsCurrentOnlineDb));
                    }
                    catch
                    {
                    }
                    _historySameDbLastSelectedPath = selectedFull;
                    _historySameDbLastValue = false;
                    return false;
                }

                // The folders are built from the local clock, so the day folder follows local
                // midnight.
                DateTime now = DateTime.Now;
                string dayPath = Path.Combine(historyRoot, now.ToString("yyyyMM"), now.ToString("dd"), onlineFileName);
                string currentMonthResolved = ResolveDbPathForDate(
                    historyRoot,
                    new DateTime(now.Year, now.Month, 1),
                    onlineFileName);
                string dayPathFull;
                try { dayPathFull = Path.GetFullPath(dayPath).Trim(); }
                catch { dayPathFull = dayPath; }
                string resolvedFull;
                try { resolvedFull = Path.GetFullPath(currentMonthResolved).Trim(); }
                catch { resolvedFull = currentMonthResolved; }
                try
                {
                    Klog.Info(
                        $"[SameDbCheck] selected='{selectedFull}', onlineFile='{onlineFileName}', byDay='{dayPathFull}', byResolver='{resolvedFull}'",
                        nameof(IsSelectedHistoryDbSameAsCurrentOnlineDb));
                }
                catch
                {
                }

                if (string.Equals(selectedFull, dayPathFull, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Klog.Info("[SameDbCheck] matched byDay path -> true", nameof(IsSelectedHistoryDbSameAsCurrentOnlineDb));
                    }
                    catch
                    {
                    }
                    _historySameDbLastSelectedPath = selectedFull;
                    _historySameDbLastValue = true;
                    return true;
                }
                if (string.Equals(selectedFull, resolvedFull, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Klog.Info("[SameDbCheck] matched resolver path -> true", nameof(IsSelectedHistoryDbSameAsCurrentOnlineDb));
                    }
                    catch
                    {
                    }
                    _historySameDbLastSelectedPath = selectedFull;
                    _historySameDbLastValue = true;
                    return true;
                }
                try
                {
                    Klog.Info("[SameDbCheck] no match -> false", nameof(IsSelectedHistoryDbSameAsCurrentOnlineDb));
                }
                catch
                {
                }
                // A non-matching path is recorded as false, while the outer catch returns false
                // without updating the stored decision.
                _historySameDbLastSelectedPath = selectedFull;
                _historySameDbLastValue = false;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Expects a stem of the form samples_&lt;8 digits&gt;_&lt;rest&gt;. Only the 8 digits
        /// before the second underscore are split into year, month and day. Fewer or more digits
        /// return false, and an impossible date throws inside the DateTime constructor, which is
        /// caught and also returns false.
        /// </summary>
        private bool TryParseDbDateFromFileName(string fileName, out DateTime date)
        {
            date = DateTime.MinValue;
            try
            {
                string stem = Path.GetFileNameWithoutExtension((fileName ?? string.Empty).Trim());
                if (string.IsNullOrWhiteSpace(stem))
                    return false;
                const string prefix = "samples_";
                if (!stem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return false;

                string rest = stem.Substring(prefix.Length); // yyyyMMdd_HHmmss
                int underscore = rest.IndexOf('_');
                if (underscore >= 0)
                    rest = rest.Substring(0, underscore);
                if (rest.Length != 8)
                    return false;

                if (!int.TryParse(rest.Substring(0, 4), out int year))
                    return false;
                if (!int.TryParse(rest.Substring(4, 2), out int month))
                    return false;
                if (!int.TryParse(rest.Substring(6, 2), out int day))
                    return false;
                date = new DateTime(year, month, day);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ensure current tab plot is initialized without blocking startup.
        /// </summary>
        private void EnsureCurrentTabPlotDeferred()
        {
            try
            {
                // Nothing is done once the form is closing, disposed or has no handle yet, because
                // the UI callback below could not run on it.
                if (_isClosing || IsDisposed || Disposing || !IsHandleCreated)
                    return;

                TabPage selectedTab = tabConPLC?.SelectedTab;
                try { Klog.Info($"[HistoryInit] EnsureCurrentTabPlotDeferred: selected={selectedTab?.Name ?? "null"}", nameof(EnsureCurrentTabPlotDeferred)); } catch { }
                // Only the history tab gets deferred setup. Any other selected tab goes straight
                // to EnsureOnlinePlot.
                if (ReferenceEquals(selectedTab, TabHistory))
                {
                    // If already initialized, just ensure it's ready
                    if (_historyPlot != null)
                    {
                        EnsureHistoryUi();
                        return;
                    }
                    // Defer initialization via BeginInvoke (non-blocking fire-and-forget)
                    if (_historyUiInitQueued)
                        return;
                    // The queued flag stops a second callback from being queued while one is
                    // pending. It is cleared in the callback's finally block, or in the catch when
                    // queuing itself fails.
                    _historyUiInitQueued = true;
                    try { Klog.Info("[HistoryInit] Queue EnsureHistoryUi via BeginInvoke.", nameof(EnsureCurrentTabPlotDeferred)); } catch { }
                    try
                    {
                        TryInvokeOnUi(() =>
                        {
                            try
                            {
                                if (_isClosing || IsDisposed || Disposing || !IsHandleCreated)
                                    return;
                                try { Klog.Info("[HistoryInit] BeginInvoke callback start.", nameof(EnsureCurrentTabPlotDeferred)); } catch { }
                                // The callback checks the form state and the selected tab again,
                                // because both can change between queuing and running. It builds
                                // the history UI only if the history tab is still selected.
                                if (tabConPLC == null || !ReferenceEquals(tabConPLC.SelectedTab, TabHistory))
                                    return;
                                EnsureHistoryUi();
                            }
                            catch
                            {
                            }
                            finally
                            {
                                _historyUiInitQueued = false;
                                try { Klog.Info("[HistoryInit] BeginInvoke callback end.", nameof(EnsureCurrentTabPlotDeferred)); } catch { }
                            }
                        });
                    }
                    catch
                    {
                        _historyUiInitQueued = false;
                    }
                }
                else
                {
                    EnsureOnlinePlot();
                }
            }
            catch { }
        }

        /// <summary>
        /// Rejects NaN and both infinities. Every time and window check in this file relies on it.
        /// </summary>
        private static bool IsFiniteDouble(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Adds flat padding points so that a line spans the whole range. If samples run from T=10
        /// to T=50 with start 0 and end 60, it adds (0, first V) at the front and (60, last V) at
        /// the back. A gap of 0.0005 s or less is not padded. Empty input or an invalid range
        /// returns the input unchanged.
        /// </summary>
        private static List<SydeFen.Draleren.FileController.Sample> ExtendHistorySamplesToRange(
            List<SydeFen.Draleren.FileController.Sample> samples,
            double startSec,
            double endSec)
        {
            if (samples == null || samples.Count == 0)
                return samples;
            if (!IsFiniteDouble(startSec) || !IsFiniteDouble(endSec) || endSec <= startSec)
                return samples;

            List<SydeFen.Draleren.FileController.Sample> adjusted = samples;
            try
            {
                if (adjusted.Count > 0 && adjusted[0].T > startSec + 0.0005)
                {
                    // The front pad builds a new list with room for both pads, so the caller's
                    // list is never modified.
                    adjusted = new List<SydeFen.Draleren.FileController.Sample>(adjusted.Count + 2);
                    adjusted.Add(new SydeFen.Draleren.FileController.Sample { T = startSec, V = samples[0].V });
                    adjusted.AddRange(samples);
                }

                if (adjusted.Count > 0)
                {
                    var last = adjusted[adjusted.Count - 1];
                    if (last.T < endSec - 0.0005)
                    {
                        // The input is copied before the end pad only if the front pad did not
                        // already make a new list.
                        if (ReferenceEquals(adjusted, samples))
                            adjusted = new List<SydeFen.Draleren.FileController.Sample>(samples);
                        adjusted.Add(new SydeFen.Draleren.FileController.Sample { T = endSec, V = last.V });
                    }
                }
            }
            catch
            {
                // On any failure the original list is returned, never a half-built copy.
                return samples;
            }
            return adjusted;
        }

        /// <summary>
        /// Calls to this method, including evaluation of their argument, are omitted from builds
        /// without the DEBUG symbol.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void LogDiagnosticInfo(string message)
        {
            try
            {
                LogLibrary.Klog.Info(message, nameof(LogDiagnosticInfo));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the date from the selected file's name with the same samples_&lt;yyyyMMdd&gt;_
        /// rule, but uses an exact invariant-culture parse, so only real calendar dates pass.
        /// </summary>
        private bool TryGetSelectedDbDate(out DateTime selectedDate)
        {
            selectedDate = DateTime.MinValue;
            try
            {
                string selected = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(selected))
                    return false;

                string fileName = Path.GetFileNameWithoutExtension(selected);
                if (string.IsNullOrWhiteSpace(fileName) ||
                    !fileName.StartsWith("samples_", StringComparison.OrdinalIgnoreCase))
                    return false;

                string datePart = fileName.Substring("samples_".Length);
                int underscore = datePart.IndexOf('_');
                if (underscore >= 0)
                    datePart = datePart.Substring(0, underscore);

                if (datePart.Length != 8 ||
                    !DateTime.TryParseExact(
                        datePart,
                        "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime parsed))
                    return false;

                selectedDate = parsed.Date;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts seconds to whole milliseconds, rounding so that 12.3456 s becomes 12346 ms. The
        /// value is then read as Unix time, turned into local time, and its calendar date is
        /// compared with the date in the selected file's name.
        /// </summary>
        private bool IsHistoryTimeOnSelectedDbDate(double timeSec)
        {
            if (!IsFiniteDouble(timeSec))
                return false;
            try
            {
                if (!TryGetSelectedDbDate(out DateTime selectedDate))
                    return false;
                DateTime pointTimeLocal = DateTimeOffset
                    .FromUnixTimeMilliseconds((long)Math.Round(timeSec * 1000.0))
                    .LocalDateTime;
                return pointTimeLocal.Date == selectedDate.Date;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Succeeds only for a finite range with v1 &gt; v0. When the plot call throws, both
        /// outputs are reset to 0, while an ordinary false result leaves whatever the plot call
        /// wrote.
        /// </summary>
        private bool TryGetHistoryCurrentViewRange(out double v0, out double v1)
        {
            v0 = 0;
            v1 = 0;
            try
            {
                if (_historyPlot == null || !_historyPlot.IsInitialized)
                    return false;

                bool ok = false;
                try
                {
                    ok = _historyPlot.TryGetViewRange(out v0, out v1);
                }
                catch
                {
                    ok = false;
                    v0 = 0;
                    v1 = 0;
                }

                return ok &&
                       IsFiniteDouble(v0) &&
                       IsFiniteDouble(v1) &&
                       v1 > v0;
            }
            catch
            {
                v0 = 0;
                v1 = 0;
                return false;
            }
        }

        /// <summary>
        /// Fits the view at once, and again on a one-shot 1 ms WinForms timer, so the second fit
        /// runs after messages already queued, such as layout. The timer stops and disposes itself
        /// on its first tick.
        /// </summary>
        private void FitHistoryAllNowAndNextFrame()
        {
            try
            {
                _historyPlot?.FitViewAll();
            }
            catch
            {
            }

            try
            {
                var t = new System.Windows.Forms.Timer { Interval = 1 };
                t.Tick += (s2, e2) =>
                {
                    try { t.Stop(); t.Dispose(); } catch { }
                    try { _historyPlot?.FitViewAll(); } catch { }
                };
                t.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lamp shows On only when the PLC driver reports a connection. A missing dialog or
        /// driver, or any exception, shows Error.
        /// </summary>
        private void UpdateHistoryConnectionLamp()
        {
            try
            {
                bool connected = false;
                try
                {
                    var dlg = EnsurePlcDialogInstance();
                    connected = dlg?.PlcDriverControl?.IsConneted() ?? false;
                }
                catch
                {
                    connected = false;
                }
                LampConnectionStatus.State = connected
                    ? CircleLamp.LampState.On
                    : CircleLamp.LampState.Error;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The spinner is shown while the controls are disabled, and the form's fixed buttons are
        /// set directly. Only the pickers and combo boxes are null-checked, so a missing one is
        /// skipped.
        /// </summary>
        private void SetHistoryQueryControlsEnabled(bool enabled)
        {
            try
            {
                nowButton.Enabled = enabled;
                fwdButton.Enabled = enabled;
                bwdButton.Enabled = enabled;
                applyButton.Enabled = enabled;
                buttonCSV.Enabled = enabled;
                applySpinner.Visible = !enabled;

                if (dateTimePickerHistoryMonth != null) dateTimePickerHistoryMonth.Enabled = enabled;
                if (dateTimePickerHistoryTime != null) dateTimePickerHistoryTime.Enabled = enabled;
                if (CbProject != null) CbProject.Enabled = enabled;
                if (CbHistoryDbFile != null) CbHistoryDbFile.Enabled = enabled;
            }
            catch
            {
            }
        }
    }
}
