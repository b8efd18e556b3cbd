/*
 * Loads a time range from the selected history DB file into the history plot, and then updates the
 * view, date picker, cursor and status text. The range is clamped to the local day named in the
 * file name. A channel set is picked from a cascade of saved states and activated, and the DB is
 * queried for every channel id, with an optional backward search when nothing is found. The
 * channels shown are those that returned samples, sorted, de-duplicated, padded and converted
 * before the append. _historyQueryGeneration and _historyQueryCts let each new call cancel the
 * previous one, and only the latest generation re-enables the query controls.
 */
using SydeFen.Draleren;
using LogLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SydeFen
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// startSec and endSec are Unix seconds, compared against day bounds derived from local
        /// midnight. preferForward only matters when the query finds no samples. When true, the
        /// requested range is kept as an empty cursor and the channel buffers are recreated. When
        /// false, the code searches backward for the nearest earlier data within 72 hours.
        /// </summary>
        private async Task CoreHistoryRefreshAfterDbOpenCoreAsync(bool preferForward, double startSec, double endSec)
        {
            // Hard guard: never start a new query job after app/form shutdown has begun.
            if (_isClosing || IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }

            // Rejects NaN, infinite, empty or reversed ranges; start=100 with end=100 returns
            // here. Like every check before the generation increment, this neither cancels nor
            // supersedes a query already in flight, because neither the token nor the generation
            // is touched yet.
            if (!IsFiniteDouble(startSec) || !IsFiniteDouble(endSec) || endSec <= startSec)
            {
                return;
            }
            if (!(_historyPlot != null && _historyPlot.IsInitialized && _historyPlot.Panel != null && _historyPlot.Panel.IsHandleCreated))
            {
                // Fail-safe: avoid native access when history UI handle is not ready.
                return;
            }
            // The log call sits in its own try so a logging failure cannot stop the load; the Klog
            // and status calls below follow the same pattern.
            try
            {
                // Log the request together with the currently selected DB path.
                var _lrSelectedPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                Klog.Info(string.Format(
                    "[History][LoadRange] begin. preferForward={0}, start={1:0.###}, end={2:0.###}, selectedDb='{3}'",
                    preferForward, startSec, endSec, _lrSelectedPath), "EnsureHistoryUi");
            }
            catch { }

            // One-frame yield: allow stream dropdown SelectedIndexChanged continuation to run first.
            try { await Task.Yield(); } catch { }

            // Clamp requested range to currently selected DB file day boundary only.
            // Expected filename format: samples_YYYYMMDD.dbx
            try
            {
                // The path is read again after the yield, so a dropdown change handled during the
                // yield is picked up. Any exception inside this block is swallowed and the load
                // continues with the unclamped range; only the explicit returns stop it.
                var _lrSelectedPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(_lrSelectedPath) || !File.Exists(_lrSelectedPath))
                {
                    try { Klog.Info($"[History][LoadRange] invalid selected db path. path='{_lrSelectedPath}'", "EnsureHistoryUi"); } catch { }
                    try { SetHistoryStatusText("Please select a DB file.", Color.Firebrick); } catch { }
                    return;
                }

                // GetFileNameWithoutExtension drops the extension, so the prefix test sees only
                // the base name; the prefix is matched case-insensitively, so SAMPLES_ passes as
                // well.
                var _lrFileName = Path.GetFileNameWithoutExtension(_lrSelectedPath);
                if (string.IsNullOrWhiteSpace(_lrFileName) || !_lrFileName.StartsWith("samples_", StringComparison.OrdinalIgnoreCase))
                {
                    try { Klog.Info($"[History][LoadRange] invalid file name format. file='{_lrFileName}'", "EnsureHistoryUi"); } catch { }
                    try { SetHistoryStatusText("Invalid DB file name format.", Color.Firebrick); } catch { }
                    return;
                }

                // The token is what follows the prefix up to the first underscore, so a base name
                // of the form samples_<8 digits>_<suffix> yields just the eight digits. Without a
                // further underscore the whole remainder is used and must itself be eight
                // characters long.
                var _lrDateToken = _lrFileName.Substring("samples_".Length);
                var _lrSepIdx = _lrDateToken.IndexOf('_');
                if (_lrSepIdx >= 0) _lrDateToken = _lrDateToken.Substring(0, _lrSepIdx);

                // The length test and the exact yyyyMMdd parse with the invariant culture reject
                // anything else. A token such as 12345678 has the right length but fails the
                // parse, because month 56 does not exist.
                if (_lrDateToken.Length != 8 ||
                    !DateTime.TryParseExact(_lrDateToken, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var _lrDayLocal))
                {
                    try { Klog.Info($"[History][LoadRange] invalid date token. token='{_lrDateToken}', path='{_lrSelectedPath}'", "EnsureHistoryUi"); } catch { }
                    try { SetHistoryStatusText("Invalid DB file date format.", Color.Firebrick); } catch { }
                    return;
                }

                // The day runs from local midnight of that date to the next local midnight, each
                // converted with the local time zone's offset to Unix seconds at millisecond
                // precision. A day that crosses a daylight-saving change therefore spans 23 or 25
                // hours rather than 86400 seconds.
                var _lrDayStartSec = new DateTimeOffset(DateTime.SpecifyKind(_lrDayLocal, DateTimeKind.Local)).ToUnixTimeMilliseconds() * 0.001;
                var _lrDayEndSec = new DateTimeOffset(DateTime.SpecifyKind(_lrDayLocal.AddDays(1), DateTimeKind.Local)).ToUnixTimeMilliseconds() * 0.001;
                // Only a request with no overlap at all is refused; a partial overlap is clamped.
                // With the day as [D, D+86400), a request [D-3600, D+600) becomes [D, D+600). A
                // request [D+86400, D+90000) is rejected, because its start equals the day end.
                if (endSec <= _lrDayStartSec || startSec >= _lrDayEndSec)
                {
                    try { Klog.Info($"[History][LoadRange] out of db day range. dbDayStart={_lrDayStartSec:0.###}, dbDayEnd={_lrDayEndSec:0.###}, reqStart={startSec:0.###}, reqEnd={endSec:0.###}", "EnsureHistoryUi"); } catch { }
                    try { SetHistoryStatusText("Selected range is outside selected DB file date.", Color.Firebrick); } catch { }
                    return;
                }

                startSec = Math.Max(startSec, _lrDayStartSec);
                endSec = Math.Min(endSec, _lrDayEndSec);
                try { Klog.Info($"[History][LoadRange] clamped range. start={startSec:0.###}, end={endSec:0.###}", "EnsureHistoryUi"); } catch { }

                if (endSec <= startSec)
                {
                    return;
                }
            }
            catch { }

            // Step 1) Collect selected IDs.
            // Prefer restored/online/history checked state. Final fallback is the default channel #1.
            List<int> selectedIds = null;
            // queryCt stays CancellationToken.None if creating the source throws, and in that case
            // the query below runs without a cancellable token.
            CancellationTokenSource queryCts = null;
            CancellationToken queryCt = CancellationToken.None;
            // Each call that starts a query takes a new generation number, together with the
            // cancellation below (a call refused above supersedes nothing). Older calls still
            // awaiting the DB compare against it, stop before touching the plot, and skip the UI
            // reset in finally.
            int queryGeneration = Interlocked.Increment(ref _historyQueryGeneration);
            try
            {
                // Cancelling the previous source makes the older call stop at its next token check
                // and throw OperationCanceledException. The older call still holds its own
                // reference and disposes it in its finally, while the shared field now points at
                // the new source.
                try { _historyQueryCts?.Cancel(); } catch { }
                try { _historyQueryCts?.Dispose(); } catch { }
                queryCts = new CancellationTokenSource();
                _historyQueryCts = queryCts;
                queryCt = queryCts.Token;
            }
            catch { }
            // The controls and the plot's busy flag stay off until the finally block of the latest
            // generation turns them back on; a superseded call leaves them for the newer one.
            SetHistoryQueryControlsEnabled(false);
            try { _historyPlot?.SetHistoryQueryBusy(true); } catch { }
            var queryStopwatch = Stopwatch.StartNew();
            // Working state for the channel choice. activeChannelIds collects the channels to
            // activate. restoredHeightWeightById and restoredPlotOrderIds hold layout taken from
            // the snapshot. snapshot is the saved channel state that the cascade below settles on.
            // needMeta, sameDbAsOnline and hasAnyActiveOrPlotOrder steer which sources are
            // consulted.
            var activeChannelIds = new List<int>();
            var restoredHeightWeightById = new Dictionary<int, float>();
            var restoredPlotOrderIds = new List<int>();
            SydeFen.Draleren.ChannelsFileDto snapshot = null;
            var needMeta = false;
            var hasAnyActiveOrPlotOrder = false;
            var selectedFromOnlineMemoryFallback = false;
            var sameDbAsOnline = false;
            try
            {
                string selectedDbPathForBranch = null;
                try { selectedDbPathForBranch = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim(); }
                catch { selectedDbPathForBranch = null; }

                // Reload policy: only reload "history" channel config when selected DB file is changed.
                // Same-DB refresh (query button press) must not reload from other-day/default snapshot,
                // otherwise recently applied add/delete UI state can be overwritten.
                try
                {
                    // needMeta is true when a reload was flagged or when the selected path differs
                    // from the last one whose metadata was loaded. The comparison is
                    // case-insensitive, with null treated as empty, so the same file in a
                    // different letter case counts as the same DB. A failing comparison forces a
                    // reload.
                    needMeta = _historyMetaReloadPending
                        || !string.Equals(_historyLastMetaLoadedDbPath ?? string.Empty, selectedDbPathForBranch ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    needMeta = true;
                }

                // The path is recorded and the pending flag cleared before any loading happens. If
                // the loads below fail, the next refresh of the same file does not retry them
                // unless the pending flag is set again.
                if (!needMeta)
                {
                    snapshot = null;
                }
                else
                {
                    // Mark current DB as loaded for metadata snapshot.
                    _historyLastMetaLoadedDbPath = selectedDbPathForBranch ?? string.Empty;
                    _historyMetaReloadPending = false;
                }

                try
                {
                    // If the comparison throws, the DB is treated as different from the online
                    // one, which routes the cascade through the history-config and pre-switch
                    // branches.
                    sameDbAsOnline = IsSelectedHistoryDbSameAsCurrentOnlineDb(selectedDbPathForBranch);
                }
                catch
                {
                    sameDbAsOnline = false;
                }

                // ONLINE-vs-HISTORY same DB: if selected DB is the currently collecting online DB,
                // force one history-channel same-DB sync right before the query.
                if (sameDbAsOnline && needMeta)
                {
                    try
                    {
                        // The sync runs only when metadata is being reloaded, so repeated queries
                        // on the online DB do not re-import online state on each press.
                        TrySyncHistoryFromOnlineIfSameDb(selectedDbPathForBranch, "LoadRangePreSelect");
                    }
                    catch { }
                }

                // Track the preselect state signature across adjacent refreshes.
                try
                {
                    int historyDesiredCountForLog = 0;
                    int onlineDesiredCountForLog = 0;
                    try { historyDesiredCountForLog = _historyPlot?.GetDesiredActiveChannelIds()?.Count ?? 0; } catch { historyDesiredCountForLog = 0; }
                    try { onlineDesiredCountForLog = _onlinePlot?.GetDesiredActiveChannelIds()?.Count ?? 0; } catch { onlineDesiredCountForLog = 0; }

                    // The signature joins the path, the two flags, both desired-channel counts and
                    // the startup and user-query flags with '|'. The field is written only when
                    // the value differs from the stored one, so identical refreshes leave it
                    // unchanged.
                    var preSelectLogSignature =
                        (selectedDbPathForBranch ?? string.Empty) + "|" +
                        (needMeta ? "1" : "0") + "|" +
                        (sameDbAsOnline ? "1" : "0") + "|" +
                        historyDesiredCountForLog + "|" +
                        onlineDesiredCountForLog + "|" +
                        (_historyStartupReady ? "1" : "0") + "|" +
                        (_historyHasUserTriggeredQuery ? "1" : "0");
                    if (!string.Equals(_historyPreSelectLogSignature, preSelectLogSignature, StringComparison.Ordinal))
                    {
                        _historyPreSelectLogSignature = preSelectLogSignature;
                    }
                }
                catch { }

                // Branch A) Same DB as currently collecting online DB:
                // use persisted channels.online.xml state only when the history panel has no checked state yet.
                if (needMeta && sameDbAsOnline)
                {
                    var historyActiveExists = false;
                    // A null plot or list gives a null count, and null > 0 is false, so a missing
                    // history panel counts as having no checked state.
                    try { historyActiveExists = _historyPlot?.GetDesiredActiveChannelIds()?.Count > 0; }
                    catch { historyActiveExists = false; }

                    // If the history panel already has checked state, keep it.
                    // Replacing the import snapshot from channels.online.xml here
                    // can resurrect redundantly enabled/synced channels on a second
                    // manual history-db import while online is still active.
                    if (!historyActiveExists)
                    {
                        try
                        {
                            // A failed load leaves snapshot null, which hands over to the
                            // history-config fallback below.
                            snapshot = ChannelPersistence.LoadProjectSnapshotFromDbAppState(
                                GetHistoryChannelConfigPath("channels.online.xml"),
                                selectedDbPathForBranch);
                        }
                        catch
                        {
                            snapshot = null;
                        }
                    }
                    else
                    {
                        // Native history checkbox state exists. Do not import online DTO again.
                        try { snapshot = null; } catch { }
                    }
                }

                // Fallback to history config only when it holds a restorable checked/order state
                // that is not a weak default-only state. Otherwise use online memory, and when that
                // is weak as well, the pre-switch selection memory.
                if (needMeta && snapshot == null)
                {
                    SydeFen.Draleren.ChannelsFileDto historyExtra = null;
                    try
                    {
                        historyExtra = ChannelPersistence.Load(
                            GetHistoryChannelConfigPath("channels.history.xml"),
                            selectedDbPathForBranch);
                    }
                    catch
                    {
                        historyExtra = null;
                    }

                    // The history config counts as restorable when it has at least one active
                    // channel or a non-empty plot order and IsWeakSingleDefaultState does not flag
                    // it. A null historyExtra fails both tests and goes to the online-memory path.
                    var hasHistoryChannelState = false;
                    var weakDefaultHistoryState = false;
                    try
                    {
                        var activeExists = historyExtra?.Channels?.Any(c => c != null && c.Active) == true;
                        var orderExists = historyExtra?.PlotOrder != null && historyExtra.PlotOrder.Count > 0;
                        hasHistoryChannelState = activeExists || orderExists;
                        if (hasHistoryChannelState)
                            weakDefaultHistoryState = IsWeakSingleDefaultState(historyExtra);
                    }
                    catch
                    {
                        hasHistoryChannelState = false;
                        weakDefaultHistoryState = false;
                    }

                    if (hasHistoryChannelState && !weakDefaultHistoryState)
                    {
                        snapshot = historyExtra;
                    }
                    else
                    {
                        if (weakDefaultHistoryState)
                        {
                            try
                            {
                                Klog.Info($"[HistoryRestore][WeakStateDetected] db='{selectedDbPathForBranch}', fallback='online-or-preswitch', activeOnly=1", "EnsureHistoryUi");
                            }
                            catch { }
                        }

                        // Missing selected DB channel state: use online memory first.
                        try
                        {
                            snapshot = ChannelPersistence.LoadProjectSnapshotFromDbAppState(
                                GetHistoryChannelConfigPath("channels.online.xml"),
                                selectedDbPathForBranch);
                        }
                        catch { snapshot = null; }

                        // If online memory is also weak, restore pre-switch memory (including selected UI check states).
                        try
                        {
                            // Pre-switch memory replaces the online snapshot only for a different
                            // DB, only when the online snapshot is weak, and only with at least
                            // two restored ids. A restored list of [3] is ignored, while [3,5]
                            // becomes an active-only DTO.
                            var weakOnlineOnly = IsWeakSingleDefaultState(snapshot);
                            if (!sameDbAsOnline && weakOnlineOnly)
                            {
                                if (TryRestoreSelectionFromPreSwitchSnapshot(selectedDbPathForBranch, out var restoredIds) &&
                                    restoredIds != null && restoredIds.Count >= 2)
                                {
                                    snapshot = BuildActiveOnlyRestoreDto(restoredIds);
                                    try
                                    {
                                        Klog.Info($"[HistoryRestore][UsePreSwitchOverWeakOnline] db='{selectedDbPathForBranch}', restoredCount={restoredIds.Count}, ids=({string.Join(",", restoredIds)})", "EnsureHistoryUi");
                                    }
                                    catch { }
                                }
                                restoredIds = null;
                            }
                        }
                        catch { }

                        try
                        {
                            Klog.Info($"[HistoryRestore][SelectStep1OnlineMemory] count={activeChannelIds.Count}, ids=({(activeChannelIds.Count > 0 ? string.Join(",", activeChannelIds) : "-")}), selectedFromOnlineMemoryFallback={selectedFromOnlineMemoryFallback}", "EnsureHistoryUi");
                        }
                        catch { }
                    }
                }

                // Branch B) Different DB: history same-DB sync must not run here.
                if (needMeta && !sameDbAsOnline)
                {
                    // Whatever snapshot the branches above chose is checked again here. If it
                    // carries no active channel and no plot order, pre-switch memory with at least
                    // two ids replaces it; otherwise it stays.
                    bool hasAnyDesiredOrPlotOrderState = false;
                    try { hasAnyDesiredOrPlotOrderState = HasAnyActiveOrPlotOrderState(snapshot); } catch { hasAnyDesiredOrPlotOrderState = false; }

                    if (!hasAnyDesiredOrPlotOrderState)
                    {
                        try
                        {
                            if (TryRestoreSelectionFromPreSwitchSnapshot(selectedDbPathForBranch, out var restoredIds) &&
                                restoredIds != null && restoredIds.Count >= 2)
                            {
                                snapshot = BuildActiveOnlyRestoreDto(restoredIds);
                                try
                                {
                                    Klog.Info($"[HistoryRestore][UsePreSwitchOnEmptyState] db='{selectedDbPathForBranch}', restoredCount={restoredIds.Count}, ids=({string.Join(",", restoredIds)})", "EnsureHistoryUi");
                                }
                                catch { }
                            }
                            restoredIds = null;
                        }
                        catch { }
                    }
                }

                // Branch C) No snapshot from any source yet: restore pre-switch UI memory when available.
                if (needMeta && snapshot == null)
                {
                    try
                    {
                        // Unlike the two earlier pre-switch uses, this one accepts a single
                        // restored id, because it runs only while no snapshot exists at all.
                        if (TryRestoreSelectionFromPreSwitchSnapshot(selectedDbPathForBranch, out var restoredIds))
                        {
                            if (restoredIds != null && restoredIds.Count > 0)
                            {
                                snapshot = BuildActiveOnlyRestoreDto(restoredIds);
                            }
                        }
                        restoredIds = null;
                    }
                    catch { }

                    try
                    {
                        Klog.Info($"[HistoryRestore][SelectStep2HistoryDesired] count={activeChannelIds.Count}, ids=({(activeChannelIds.Count > 0 ? string.Join(",", activeChannelIds) : "-")}), preferRestored={hasAnyActiveOrPlotOrder}", "EnsureHistoryUi");
                    }
                    catch { }
                }

                // Restore selected rows and PLOT ORDER from meta.
                if (needMeta)
                {
                    // The selected plot is cleared only on a metadata reload, so a same-DB refresh
                    // keeps the current selection.
                    try { _historyPlot?.ClearSelectedPlotId(); } catch { }
                }

                try
                {
                    // hasAnyActiveOrPlotOrder is false whenever metadata was not reloaded, so a
                    // same-DB refresh lets the history panel's own checked channels be taken
                    // further down.
                    hasAnyActiveOrPlotOrder = needMeta && HasAnyActiveOrPlotOrderState(snapshot);
                }
                catch
                {
                    hasAnyActiveOrPlotOrder = false;
                }

                if (needMeta && snapshot?.Channels != null)
                {
                    // Metadata is applied before any channel is activated, and only from a
                    // snapshot that has a channel list.
                    try { _historyPlot?.ApplyChannelMetadataFromState(snapshot); } catch { }
                }
            }
            catch { }

            // Same DB as online: take the online panel's checked channels first.
            if (activeChannelIds.Count == 0 && sameDbAsOnline)
            {
                try
                {
                    if (_onlinePlot != null)
                    {
                        var onlineDesiredIds = _onlinePlot.GetDesiredActiveChannelIds();
                        if (onlineDesiredIds != null)
                        {
                            for (int i = 0; i < onlineDesiredIds.Count; i++)
                            {
                                var id = onlineDesiredIds[i];
                                if (id >= 1 && id <= ChannelConstants.MaxChannels && !activeChannelIds.Contains(id))
                                {
                                    activeChannelIds.Add(id);
                                    selectedFromOnlineMemoryFallback = true;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Without a restorable state, take the history panel's checked channels.
            if (activeChannelIds.Count == 0 && !hasAnyActiveOrPlotOrder)
            {
                try
                {
                    var historyDesiredIds = _historyPlot?.GetDesiredActiveChannelIds();
                    if (historyDesiredIds != null)
                    {
                        for (int i = 0; i < historyDesiredIds.Count; i++)
                        {
                            var id = historyDesiredIds[i];
                            if (id >= 1 && id <= ChannelConstants.MaxChannels && !activeChannelIds.Contains(id)) activeChannelIds.Add(id);
                        }
                    }
                }
                catch { }
            }

            // Step 2: if history-side state still has no checked IDs, check latest restored ordered channel DTO.
            if (activeChannelIds.Count == 0)
            {
                try
                {
                    // Channel entries are positional: index i is channel id i+1. Channels [null,
                    // {Active, HeightWeight 1.5}, {inactive}] therefore yields id 2 with weight
                    // 1.5. Only positive weights are stored.
                    if (snapshot?.Channels != null)
                    {
                        for (int i = 0; i < snapshot.Channels.Count; i++)
                        {
                            var dtoCh = snapshot.Channels[i];
                            if (dtoCh == null || !dtoCh.Active) continue;
                            var id = i + 1;
                            if (id >= 1 && !activeChannelIds.Contains(id)) activeChannelIds.Add(id);
                            try
                            {
                                var hw = dtoCh.HeightWeight;
                                if (hw > 0f) restoredHeightWeightById[id] = hw;
                            }
                            catch { }
                        }
                    }

                    try
                    {
                        // Plot order keeps its saved sequence but skips out-of-range ids and later
                        // duplicates, so [4,2,4,0] becomes [4,2].
                        if (snapshot?.PlotOrder != null)
                        {
                            for (int i = 0; i < snapshot.PlotOrder.Count; i++)
                            {
                                var id = snapshot.PlotOrder[i];
                                if (id >= 1 && id <= ChannelConstants.MaxChannels && !restoredPlotOrderIds.Contains(id)) restoredPlotOrderIds.Add(id);
                            }
                        }
                    }
                    catch { }

                    if (activeChannelIds.Count > 0)
                    {
                        try { _historyPlot?.SyncPseudoChecksNow(); } catch { }
                    }
                }
                catch
                {
                }

                try
                {
                    Klog.Info($"[HistoryRestore][SelectStep3RestoredDto] count={activeChannelIds.Count}, ids=({(activeChannelIds.Count > 0 ? string.Join(",", activeChannelIds) : "-")}), restoredDtoActive={snapshot?.Channels?.Count ?? 0}, restoredPlotOrderCount={restoredPlotOrderIds.Count}", "EnsureHistoryUi");
                }
                catch { }
            }

            if (activeChannelIds.Count == 0)
            {
                try
                {
                    // Channel 1 is the final fallback. Its orange notice is replaced by the
                    // Querying status before the DB is touched.
                    activeChannelIds.Add(1);
                    try { SetHistoryStatusText("No saved active channels. Default channel #1 selected.", Color.DarkOrange); } catch { }
                }
                catch { }
            }

            try
            {
                Klog.Info($"[History][LoadRange] selectedIds count={activeChannelIds.Count}, ids=({(activeChannelIds.Count > 0 ? string.Join(",", activeChannelIds) : "-")})", "EnsureHistoryUi");
            }
            catch { }

            // Selected-channels signature. Keep this read-only: it must not mutate channel state.
            try
            {
                var histDbForLog = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                var idsForLog = activeChannelIds.Count > 0 ? string.Join(",", activeChannelIds) : "-";
                var selSig = histDbForLog + "|" + activeChannelIds.Count + "|" + idsForLog + "|" + (needMeta ? "1" : "0") + "|" + (sameDbAsOnline ? "1" : "0");
                if (!string.Equals(_historySelectedIdsLogSignature, selSig, StringComparison.Ordinal))
                {
                    _historySelectedIdsLogSignature = selSig;
                }
            }
            catch { }
            // Preserve history channel checked state first. Ensure channels only when needed.
            // If all target channels are already active and no history meta reload is requested,
            // skip expensive channel activation churn.
            try
            {
                // Activation is skipped only when metadata was not reloaded and every chosen id is
                // already desired-active in the history plot. With ids [1,3] and only channel 1
                // desired, the loop stops at 3 and activation runs. A null plot makes every id
                // count as not desired.
                bool historyEnsureNeeded = needMeta;
                try
                {
                    if (!historyEnsureNeeded && activeChannelIds.Count > 0)
                    {
                        for (int i = 0; i < activeChannelIds.Count; i++)
                        {
                            var needId = activeChannelIds[i];
                            var desiredNow = false;
                            try { desiredNow = _historyPlot != null && _historyPlot.GetDesiredActive(needId); } catch { desiredNow = false; }
                            if (!desiredNow)
                            {
                                historyEnsureNeeded = true;
                                break;
                            }
                        }
                    }
                }
                catch { }

                if (historyEnsureNeeded)
                {
                    bool batchActivated = false;
                    try
                    {
                        // The batch call is attempted only with a plot and at least one id. A
                        // false result or an exception sends the code to the per-channel loop.
                        if (_historyPlot != null && activeChannelIds != null && activeChannelIds.Count > 0)
                            batchActivated = _historyPlot.TryEnsureChannelsActiveBatch(activeChannelIds);
                    }
                    catch { batchActivated = false; }

                    if (!batchActivated)
                    {
                        try
                        {
                            var dbPathTraceFallback = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                            Klog.Info($"[HistoryRestore][BatchActivate] failed. fallback to AddNewChannel loop. db='{dbPathTraceFallback}', selectedCount={activeChannelIds.Count}, ids=({string.Join(",", activeChannelIds)})", "EnsureHistoryUi");
                        }
                        catch { }

                        // Batch path can be unavailable mid-rapid-switch.
                        // Fallback to channel-by-channel ADD path so channels are always materialized.
                        try
                        {
                            if (_historyPlot != null && activeChannelIds != null)
                            {
                                // The suppression scope is disposed when the using block ends, so
                                // backfill on channel add stays off for the whole loop. Each call
                                // passes event args with index -1, new value Checked and current
                                // value Unchecked, as for a checkbox being ticked. A channel whose
                                // add throws is skipped and the rest are still added.
                                using (_historyPlot.SuppressHistoryBackfillOnChannelAddScope())
                                {
                                    for (int i = 0; i < activeChannelIds.Count; i++)
                                    {
                                        var addId = activeChannelIds[i];
                                        if (addId < 1 || addId > ChannelConstants.MaxChannels) continue;
                                        var ice = new ItemCheckEventArgs(-1, CheckState.Checked, CheckState.Unchecked);
                                        try { _historyPlot.AddNewChannel(addId, ref ice); } catch { }
                                    }
                                }
                                try { _historyPlot.SyncPseudoChecksNow(); } catch { }
                            }
                        }
                        catch { }
                    }


                    // Deferred RESTORED layout application must happen AFTER channel bootstrap.
                    try
                    {
                        // Re-read layout data from the current snapshot when it was not collected above.
                        if ((restoredHeightWeightById == null || restoredHeightWeightById.Count == 0) &&
                            snapshot?.Channels != null)
                        {
                            // When the earlier step collected no layout, weights are read here
                            // from every entry, active or not, because only ids present in
                            // activeChannelIds are applied afterwards. Order is re-read with the
                            // same range and duplicate filter.
                            for (int i = 0; i < snapshot.Channels.Count; i++)
                            {
                                var dtoCh = snapshot.Channels[i];
                                if (dtoCh == null) continue;
                                var cid = i + 1;
                                if (cid < 1 || cid > ChannelConstants.MaxChannels) continue;
                                var hw = dtoCh.HeightWeight;
                                if (hw > 0f) restoredHeightWeightById[cid] = hw;
                            }
                        }
                        if ((restoredPlotOrderIds == null || restoredPlotOrderIds.Count == 0) &&
                            snapshot?.PlotOrder != null)
                        {
                            for (int i = 0; i < snapshot.PlotOrder.Count; i++)
                            {
                                var id = snapshot.PlotOrder[i];
                                if (id >= 1 && id <= ChannelConstants.MaxChannels && !restoredPlotOrderIds.Contains(id)) restoredPlotOrderIds.Add(id);
                            }
                        }

                        // Heights are applied only to chosen channels that have a positive saved
                        // weight. The order is applied after the heights.
                        foreach (var ch in activeChannelIds)
                        {
                            if (restoredHeightWeightById.TryGetValue(ch, out var hw))
                            {
                                if (hw > 0f) _historyPlot?.ApplyChannelHeightWeightFromState(ch, hw);
                            }
                        }
                        if (_historyPlot != null && restoredPlotOrderIds.Count > 0)
                        {
                            _historyPlot.ApplyChannelOrder(restoredPlotOrderIds.ToArray());
                        }
                    }
                    catch
                    {
                    }

                    // Apply restored order once more after the layout step.
                    try
                    {
                        if (_historyPlot != null && restoredPlotOrderIds.Count > 0)
                        {
                            _historyPlot.ApplyChannelOrder(restoredPlotOrderIds.ToArray());
                        }
                    }
                    catch
                    {
                    }
                }

                try { _historyPlot?.SyncPseudoChecksNow(); } catch { }
            }
            catch
            {
                // Non-fatal: query may continue.
            }

            // The query always asks for every channel id from 1 to MaxChannels, not just the
            // chosen ones. Which channels end up displayed is decided afterwards from the ids that
            // actually returned samples.
            selectedIds = Enumerable.Range(1, ChannelConstants.MaxChannels).ToList();
            // The path is read once more, and this value is passed to every DB call below.
            var dbPathForQuery = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
            try { SetHistoryStatusText("Querying...", Color.DarkOrange); } catch { }

            // globalT0 and globalT1 start at opposite infinities, so the later finite-and-ordered
            // test fails unless a fetch reports a real extent. hasDataInRange starts true, so
            // short ranges, which skip the probe, go straight to the fetch.
            int totalLoadedSamples = 0;
            double globalT0 = double.PositiveInfinity;
            double globalT1 = double.NegativeInfinity;
            Dictionary<int, List<FileController.Sample>> perChannel = null;
            var backfillTriggeredByQuery = false;
            var skipDataFetch = false;
            var hasDataInRange = true;
            try
            {
                // The do/while(false) body runs once; break leaves it early when samples arrive.
                do
                {
                    // Step 4) Query selected DB with selected IDs.
                    // In-range existence check: applies only when range span >= 1800 s (30 min).
                    // If the DB confirms no sample in range, the fetch is skipped and the
                    // query result is treated as empty.
                    try
                    {
                        if (queryCt.IsCancellationRequested) throw new OperationCanceledException();
                        var requestedSpanForMode = endSec - startSec;
                        // With a 1200 s request the probe is skipped and the fetch runs directly.
                        // With 3600 s, HasAnyDataInRangeAsync is asked first, and a false answer
                        // leaves perChannel empty without fetching.
                        bool shouldCheckInRange = requestedSpanForMode >= 1800d;
                        if (shouldCheckInRange)
                        {
                            hasDataInRange = await _historyDb.HasAnyDataInRangeAsync(
                                selectedIds, startSec, endSec, dbPathForQuery, queryCt).ConfigureAwait(true);
                            if (queryCt.IsCancellationRequested) throw new OperationCanceledException();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown to the outer try so its finally runs; any other
                        // probe failure is treated as data being present.
                        throw;
                    }
                    catch
                    {
                        // If existence probe fails, let FetchRangeAsync decide final path.
                        hasDataInRange = true;
                    }

                    if (hasDataInRange)
                    {
                        try
                        {
                            if (queryCt.IsCancellationRequested) throw new OperationCanceledException();
                            var result = await _historyDb.FetchRangeAsync(
                                selectedIds, startSec, endSec, limitPerChannel: 0, dbPathOverride: dbPathForQuery, ct: queryCt).ConfigureAwait(true);
                            if (queryCt.IsCancellationRequested) throw new OperationCanceledException();
                            totalLoadedSamples = result.TotalLoadedSamples;
                            globalT0 = result.GlobalT0;
                            globalT1 = result.GlobalT1;
                            perChannel = result.PerChannel;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch
                        {
                            // A failed fetch leaves totalLoadedSamples at 0, so it is handled like
                            // an empty range by the branches below.
                            perChannel = new Dictionary<int, List<FileController.Sample>>();
                        }
                    }
                    else
                    {
                        perChannel = new Dictionary<int, List<FileController.Sample>>();
                    }

                    if (totalLoadedSamples > 0)
                    {
                        break;
                    }

                    if (queryCt.IsCancellationRequested) throw new OperationCanceledException();

                    // With preferForward the empty range is kept. The cursor is set to it and
                    // every buffer from 1 to MaxChannels is recreated. skipDataFetch later skips
                    // buffer preparation and sample appends. backfillTriggeredByQuery keeps the
                    // final sample-count status from replacing this message.
                    if (preferForward)
                    {
                        try { SetHistoryStatusText("No newer data in selected DB file.", Color.DimGray); } catch { }
                        // Keep the requested range as the cursor and reset the channel buffers.
                        backfillTriggeredByQuery = true;
                        skipDataFetch = true;
                        _historyCursorT0Sec = startSec;
                        _historyCursorT1Sec = endSec;
                        try
                        {
                            if (_historyPlot != null && selectedIds != null)
                            {
                                for (int i = 0; i < selectedIds.Count; i++)
                                {
                                    var cid = selectedIds[i];
                                    if (cid < 1 || cid > ChannelConstants.MaxChannels) continue;
                                    try { _historyPlot.RecreateChannelBuffer(cid); } catch { }
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        try { SetHistoryStatusText("No data in selected range. Loading earlier data from selected DB file...", Color.DarkOrange); } catch { }

                        // User request: if requested range is empty, continue from the nearest
                        // earlier non-empty range instead of showing No data.
                        historyBackfillEnabled = true;
                        double backfillFromSec = 259200d; // 72 hours
                        try
                        {
                            if (queryCt.IsCancellationRequested) throw new OperationCanceledException();
                            // The search window is the requested span clamped to at least 10 s and
                            // at most HistoryMaxWindowSec.
                            double window = endSec - startSec;
                            if (!IsFiniteDouble(window) || window <= 0d)
                                window = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, searchWindowSize));
                            window = Math.Max(10d, Math.Min(HistoryMaxWindowSec, window));

                            var globalStartSec = endSec - backfillFromSec;
                            double searchEndSec = endSec;
                            var efficientTailQueryAvailable = false;
                            var scanRangeStartSec = endSec - window;
                            var scanRangeEndSec = endSec;

                            // Windows step back from endSec without overlap. For a 600 s request
                            // ending at E, the probes cover [E-600,E], [E-1200,E-600] and so on
                            // down to E-259200, at most 432 probes. The 4096-attempt cap matters
                            // for small windows: at 10 s it stops after 40960 s, before the
                            // 72-hour limit. A failing probe counts as empty and the search moves
                            // on.
                            for (int attempt = 0; attempt < 4096; attempt++)
                            {
                                if (queryCt.IsCancellationRequested) throw new OperationCanceledException();
                                if (!(searchEndSec > globalStartSec)) break;

                                var candidateStartSec = Math.Max(globalStartSec, searchEndSec - window);
                                var hasDataInCandidate = false;
                                try
                                {
                                    hasDataInCandidate = await _historyDb.HasAnyDataInRangeAsync(
                                        selectedIds, candidateStartSec, searchEndSec, dbPathForQuery, queryCt).ConfigureAwait(true);
                                }
                                catch
                                {
                                    hasDataInCandidate = false;
                                }

                                // Because the search moves backward, the first window with data is
                                // the latest one before the request, and only that window is
                                // fetched.
                                if (hasDataInCandidate)
                                {
                                    efficientTailQueryAvailable = true;
                                    scanRangeStartSec = candidateStartSec;
                                    scanRangeEndSec = searchEndSec;
                                    break;
                                }

                                // Keep previous window size. Continue from the nearest earlier range
                                // until either first DB content is found or the 72h outer limit is reached.
                                searchEndSec = candidateStartSec;
                            }

                            // When no window had data, FetchAsync is called instead with endSec,
                            // BufferCapacity and the 72-hour span, and its result is taken as it
                            // is.
                            if (efficientTailQueryAvailable)
                            {
                                var result = await _historyDb.FetchRangeAsync(
                                    selectedIds,
                                    scanRangeStartSec,
                                    scanRangeEndSec,
                                    limitPerChannel: 0,
                                    dbPathOverride: dbPathForQuery,
                                    ct: queryCt).ConfigureAwait(true);
                                if (queryCt.IsCancellationRequested) throw new OperationCanceledException();

                                totalLoadedSamples = result.TotalLoadedSamples;
                                globalT0 = result.GlobalT0;
                                globalT1 = result.GlobalT1;
                                perChannel = result.PerChannel;
                            }
                            else
                            {
                                // No earlier data window found: fall back to the full-backfill fetch.
                                var result = await _historyDb.FetchAsync(
                                    selectedIds,
                                    endSec,
                                    BufferCapacity,
                                    backfillFromSec,
                                    dbPathForQuery,
                                    queryCt).ConfigureAwait(true);
                                if (queryCt.IsCancellationRequested) throw new OperationCanceledException();

                                totalLoadedSamples = result.TotalLoadedSamples;
                                globalT0 = result.GlobalT0;
                                globalT1 = result.GlobalT1;
                                perChannel = result.PerChannel;
                            }

                            // The view, the cursor, the status and CSV take the range the earlier
                            // data was loaded from, not the empty range that was asked for.
                            if (totalLoadedSamples > 0)
                            {
                                // For a found window the new range is that window's bounds;
                                // otherwise it is the extent FetchAsync reports. With data found
                                // in [E-1200, E-600], the view, cursor and picker later show that
                                // window instead of the empty request.
                                startSec = efficientTailQueryAvailable ? scanRangeStartSec : globalT0;
                                endSec = efficientTailQueryAvailable ? scanRangeEndSec : globalT1;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch
                        {
                            perChannel = new Dictionary<int, List<FileController.Sample>>();
                        }
                    }
                } while (false);

                // Important: do not let a stale (superseded) query finalize the range.
                // Only the latest generation may continue.
                if (queryGeneration != Volatile.Read(ref _historyQueryGeneration))
                {
                    return;
                }

                // Step 4.5) DB id 기반으로 채널 집합을 "DB 단일 소스"로 강제 맞춘다.
                try
                {
                    // Only in-range ids with at least one sample count, sorted ascending: {2: two
                    // samples, 5: empty, 7: one sample} gives [2, 7]. In the preferForward empty
                    // case perChannel has no entries, so an empty set is applied. If building or
                    // applying the set fails, an empty set is applied and selectedIds becomes
                    // empty.
                    var distinctIds = (perChannel ?? new Dictionary<int, List<FileController.Sample>>())
                        .Where(kv => kv.Key >= 1 && kv.Key <= ChannelConstants.MaxChannels && kv.Value != null && kv.Value.Count > 0)
                        .Select(kv => kv.Key)
                        .Distinct()
                        .OrderBy(id => id)
                        .ToList();

                    _historyPlot?.ApplyHistoryDataChannelSet(distinctIds);

                    // Use DB-verified id set as canonical selectedIds after this stage.
                    selectedIds = distinctIds;
                }
                catch
                {
                    selectedIds = new List<int>();

                    try { _historyPlot?.ApplyHistoryDataChannelSet(selectedIds); } catch { }
                }

                // Step 4.6) Channel buffer preparation for the selected channel ids.
                if (!skipDataFetch)
                {
                    try
                    {
                        try
                        {
                            // Without a restored order, preserve the current native history order
                            // restricted to the selected ids.
                            if ((restoredPlotOrderIds == null || restoredPlotOrderIds.Count == 0) && _historyPlot != null)
                            {
                                // The native order is filtered to the selected ids unless that set
                                // is empty, in which case every valid native id is kept. Native
                                // [5,2,9] with selected [2,5] gives [5,2].
                                var liveHistoryOrder = _historyPlot.GetNativeChannelOrderSnapshot();
                                var liveHistoryCount = liveHistoryOrder.Length;
                                if (liveHistoryCount > 0)
                                {
                                    // Preserve the CURRENT actual UI order, but do not invent
                                    // non-selected channels.
                                    var selectedIdSet = new HashSet<int>(selectedIds ?? new List<int>());
                                    for (int i = 0; i < liveHistoryCount; i++)
                                    {
                                        var id = liveHistoryOrder[i];
                                        if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                                        if (selectedIdSet.Count > 0 && !selectedIdSet.Contains(id)) continue;
                                        if (!restoredPlotOrderIds.Contains(id)) restoredPlotOrderIds.Add(id);
                                    }
                                    try
                                    {
                                        Klog.Info($"[HistoryRestore][OrderPreserve] source='CurrentNativeOrder', db='{dbPathForQuery}', count={restoredPlotOrderIds.Count}, order=({(restoredPlotOrderIds.Count > 0 ? string.Join(",", restoredPlotOrderIds) : "-")})", "EnsureHistoryUi");
                                    }
                                    catch { }
                                    selectedIdSet = null;
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            // Native history buffers must be recreated with DB-derived capacity.
                            int maxPerChannelCount = 0;
                            if (perChannel != null)
                            {
                                foreach (var kv in perChannel)
                                {
                                    var n = kv.Value != null ? kv.Value.Count : 0;
                                    if (n > maxPerChannelCount) maxPerChannelCount = n;
                                }
                            }
                            if (maxPerChannelCount > 0 && _historyPlot != null)
                            {
                                // The capacity is the largest per-channel count plus 64, but never
                                // below BufferCapacity, so 10000 samples give 10064 when
                                // BufferCapacity is smaller. It is set before the buffers are
                                // recreated below.
                                var desiredCapacity = maxPerChannelCount + 64; // margin for ring-edge safety
                                if (desiredCapacity < BufferCapacity) desiredCapacity = BufferCapacity;
                                _historyPlot.SetNativeDefaultBufferCapacity(desiredCapacity);
                            }
                        }
                        catch
                        {
                        }

                        foreach (var id in selectedIds)
                        {
                            try
                            {
                                _historyPlot?.RecreateChannelBuffer(id);
                            }
                            catch
                            {
                            }
                        }

                        // Apply restored layout after the channel buffers are recreated.
                        try
                        {
                            if (_historyPlot != null)
                            {
                                // Heights and order are applied after buffer recreation, and here
                                // they go to the DB-derived ids rather than the activation list.
                                foreach (var ch in selectedIds)
                                {
                                    if (restoredHeightWeightById.TryGetValue(ch, out var hw))
                                    {
                                        if (hw > 0f) _historyPlot.ApplyChannelHeightWeightFromState(ch, hw);
                                    }
                                }
                                if (restoredPlotOrderIds != null && restoredPlotOrderIds.Count > 0)
                                    _historyPlot.ApplyChannelOrder(restoredPlotOrderIds.ToArray());
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                        // Ignore partial failures here; keep query path moving.
                    }
                }

                if (!skipDataFetch && perChannel != null)
                {
                    // Every returned entry is processed in turn: sorted, normalized, padded,
                    // converted and appended. Cancellation is checked before each channel.
                    foreach (var kv in perChannel)
                    {
                        int id = kv.Key;
                        var samples = kv.Value;

                        if (queryCt.IsCancellationRequested) throw new OperationCanceledException();
                        samples = samples ?? new List<FileController.Sample>();

                        try
                        {
                            if (samples.Count > 1)
                            {
                                // After sorting by time, any timestamp within 1e-7 s of the
                                // previous kept one is a duplicate. An equal value (within 1e-6)
                                // is dropped, and a different value is moved 1e-6 s after the
                                // previous one. Times [1.0, 1.0, 1.0] with values [5, 5, 6] become
                                // (1.0, 5) and (1.000001, 6). A run of differing values at one
                                // time climbs by 1e-6 s per sample.
                                samples = samples.OrderBy(s => s.T).ToList();
                                var normalized = new List<FileController.Sample>(samples.Count);
                                var lastT = double.NegativeInfinity;
                                var lastV = float.NaN;
                                for (int i = 0; i < samples.Count; i++)
                                {
                                    var cur = samples[i];
                                    var t = cur.T;
                                    if (t <= lastT + 1e-07)
                                    {
                                        // Nudge only duplicate timestamps, and skip exact duplicates.
                                        if (!float.IsNaN(lastV) && Math.Abs(cur.V - lastV) <= 1e-06f)
                                        {
                                            continue;
                                        }
                                        t = lastT + 1e-06;
                                    }
                                    normalized.Add(new FileController.Sample { T = t, V = cur.V });
                                    lastT = t;
                                    lastV = cur.V;
                                }
                                samples = normalized;
                            }
                        }
                        catch
                        {
                            // Keep raw samples on any unexpected normalization issue.
                        }

                        // Pad the channel with held values up to the requested range.
                        try { samples = ExtendHistorySamplesToRange(samples, startSec, endSec); }
                        catch { }

                        // History query data is raw DB sample value.
                        // Convert raw->view at source (decimal-place scaling) before native add.
                        try
                        {
                            if (samples.Count > 0)
                            {
                                // Chunked async append:
                                // thousands of per-sample native P/Invokes in one tight loop block the UI
                                // message pump and leave the window non-draggable ("(응답 없음)").
                                // Convert 2,000 samples at a time, yielding between chunks so
                                // the Form can process drag / repaint events.
                                var convN = samples.Count;
                                // Values go through ConvertRawToViewValue for this channel one at
                                // a time, and the raw value is kept if a conversion throws. The
                                // yield fires after indices 1999, 3999 and so on, so a 5000-sample
                                // channel yields twice. Nothing from this channel reaches the plot
                                // until the single AddHistoryChannelSamples call. A cancellation
                                // mid-channel leaves earlier channels appended.
                                var convT = new double[convN];
                                var convV = new float[convN];
                                for (int i = 0; i < convN; i++)
                                {
                                    if (queryCt.IsCancellationRequested) throw new OperationCanceledException();
                                    var s = samples[i];
                                    convT[i] = s.T;
                                    var vv = s.V;
                                    try { if (_historyPlot != null) vv = _historyPlot.ConvertRawToViewValue(id, s.V); } catch { }
                                    convV[i] = vv;
                                    if (i % 2000 == 1999)
                                    {
                                        if (queryCt.IsCancellationRequested) throw new OperationCanceledException();
                                        await Task.Yield();
                                    }
                                }
                                _historyPlot?.AddHistoryChannelSamples(id, convT, convV, convN);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch
                        {
                        }
                    }
                }

                // Step 5) If empty, show the requested range.
                if (totalLoadedSamples == 0)
                {
                    try
                    {
                        // An empty result shows the requested range, or the original range after a
                        // fruitless backward search, because startSec and endSec change only when
                        // samples load. If the plot rejects the range, FitViewAll is used instead.
                        if (_historyPlot != null && IsFiniteDouble(startSec) && IsFiniteDouble(endSec) && endSec > startSec)
                        {
                            bool _lrEmptyApplied = false;
                            try
                            {
                                _lrEmptyApplied = _historyPlot.TrySetViewRange(startSec, endSec);
                            }
                            catch { _lrEmptyApplied = false; }

                            if (!_lrEmptyApplied)
                            {
                                try { _historyPlot.FitViewAll(); } catch { }
                            }
                        }
                    }
                    catch { }
                }

                // A cancellation noticed here skips every view, picker, cursor and status update
                // and goes straight to the finally block.
                if (queryCt.IsCancellationRequested) throw new OperationCanceledException();

                // Set the picker to the requested range end.
                try
                {
                    // The end time is rounded to milliseconds and then truncated to whole seconds
                    // by building the DateTime from its fields, so a local time ending in 12.6 s
                    // shows second 12. The picker is written again below when the cursor range is
                    // valid.
                    var localEnd = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(endSec * 1000.0)).LocalDateTime;
                    dateTimePickerHistoryTime.Value = new DateTime(localEnd.Year, localEnd.Month, localEnd.Day, localEnd.Hour, localEnd.Minute, localEnd.Second);
                }
                catch
                {
                }

                try
                {
                    // Both branches set the same values. The cursor equals the range that was
                    // loaded (the requested one, or the earlier one the backward search found),
                    // whatever span the data actually covers.
                    if (IsFiniteDouble(globalT0) && IsFiniteDouble(globalT1) && globalT1 > globalT0)
                    {
                        _historyCursorT0Sec = startSec;
                        _historyCursorT1Sec = endSec;
                    }
                    else
                    {
                        _historyCursorT0Sec = startSec;
                        _historyCursorT1Sec = endSec;
                    }
                }
                catch
                {
                }

                // The range text needs a valid cursor and loaded samples; otherwise it reads
                // Range: N/A. The channel count is the DB-derived id list, so a load over three
                // channels reads, for example, 1234 samples loaded (3 ch).
                if (!backfillTriggeredByQuery)
                {
                    try
                    {
                        var rangeText = "Range: N/A";
                        var fmt = "yyyy-MM-dd HH:mm:ss.fff";
                        var msFmt = "HH:mm:ss.fff";
                        if (IsFiniteDouble(_historyCursorT0Sec) && IsFiniteDouble(_historyCursorT1Sec) &&
                            _historyCursorT1Sec > _historyCursorT0Sec && totalLoadedSamples > 0)
                        {
                            var startLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(_historyCursorT0Sec * 1000.0)).LocalDateTime;
                            var endLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(_historyCursorT1Sec * 1000.0)).LocalDateTime;
                            rangeText = $"Range: {startLocal.ToString(fmt)} ~ {endLocal.ToString(msFmt)}";
                        }

                        var elapsedSec = queryStopwatch.Elapsed.TotalSeconds;
                        var loadedChannels = selectedIds?.Count ?? 0;
                        SetHistoryStatusText($"{totalLoadedSamples} samples loaded ({loadedChannels} ch). {rangeText} (took {elapsedSec:0.000}s)", Color.ForestGreen);
                    }
                    catch
                    {
                    }
                }

                // Step 5.5) Apply the cursor range to the view:
                // 1) TrySetViewRange with the cursor range first
                // 2) If that fails and data was loaded, fit all.
                try
                {
                    // If the plot refuses the cursor range, the whole data set is fitted, but only
                    // when samples were loaded. The sync baseline fields change only when the
                    // range was applied, so a fitted view keeps the previous baseline.
                    if (_historyPlot != null && IsFiniteDouble(_historyCursorT0Sec) && IsFiniteDouble(_historyCursorT1Sec) && _historyCursorT1Sec > _historyCursorT0Sec)
                    {
                        bool applied = false;
                        try
                        {
                            applied = _historyPlot.TrySetViewRange(_historyCursorT0Sec, _historyCursorT1Sec);
                        }
                        catch
                        {
                            applied = false;
                        }

                        if (!applied && totalLoadedSamples > 0)
                        {
                            try { FitHistoryAllNowAndNextFrame(); } catch { }
                        }

                        var endLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(_historyCursorT1Sec * 1000.0)).LocalDateTime;
                        dateTimePickerHistoryTime.Value = new DateTime(endLocal.Year, endLocal.Month, endLocal.Day, endLocal.Hour, endLocal.Minute, endLocal.Second);

                        // Keep history sync baseline tied to the actual applied view.
                        if (applied)
                        {
                            _historyViewSyncPrevV0Sec = _historyCursorT0Sec;
                            _historyViewSyncPrevV1Sec = _historyCursorT1Sec;
                            _historyViewSyncPrevValid = true;
                        }
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // Only the latest query generation may reset the query UI state.
                var isCurrentQuery = queryGeneration == Volatile.Read(ref _historyQueryGeneration);
                // A newer call increments the generation before cancelling this call's token, so a
                // superseded call is never current here and shows no cancel message. Query
                // cancelled appears only when the current call's token is cancelled. The end log
                // is written for every call.
                if (isCurrentQuery && queryCt.IsCancellationRequested)
                {
                    try { SetHistoryStatusText("Query cancelled.", Color.Firebrick); } catch { }
                }
                try
                {
                    Klog.Info($"[History][LoadRange] end. samples={totalLoadedSamples}, elapsedSec={queryStopwatch.Elapsed.TotalSeconds:0.###}, cancelled={queryCt.IsCancellationRequested}", "EnsureHistoryUi");
                }
                catch { }
                if (isCurrentQuery)
                {
                    try { _historyPlot?.SetHistoryQueryBusy(false); } catch { }
                    SetHistoryQueryControlsEnabled(true);
                }
                // The shared field is cleared only if it still holds this call's source, so a
                // newer call's source survives. This call's own source is disposed in every case.
                try { if (isCurrentQuery && ReferenceEquals(_historyQueryCts, queryCts)) _historyQueryCts = null; } catch { }
                try { queryCts?.Dispose(); } catch { }
            }
        }
    }
}
