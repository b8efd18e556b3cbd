/*
 * Manages the History side of the main form: checks saved channel-state DTOs, rebuilds selections
 * across DB switches, exports the visible history range to CSV, and refreshes or syncs the history
 * plot from the online plot and the applied project. The history plot, the online plot and several
 * _history* fields are shared between these methods; the pre-switch snapshot fields are read once
 * and then cleared, and the busy flag, the cooldown timestamp and the debounce tick control when
 * UI actions may run. CSV export flows from the chosen view or cursor range and active channel
 * IDs, through an async database fetch, to a time-merged table that is written row by row. Most
 * steps swallow their own exceptions and fall back to a default value, a status-bar message or a
 * no-op, so failures rarely reach the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using SydeFen.Draleren;
using LogLibrary;

namespace SydeFen
{
    public partial class FormMain : Form
    {
        // ch1 だけが ON で、既定値のまま (Address/Description なし、DefaultGroup、plotOrder が 1 のみ) の
        // 状態を「弱い既定 State」とみなす。
        private bool IsWeakSingleDefaultState(SydeFen.Draleren.ChannelsFileDto dto)
        {
            // A null DTO counts as weak (true), but any unexpected exception from the checks below
            // yields false.
            try
            {
                if (dto == null) return true;

                // lastActiveId is the 1-based position of the last active channel; with
                // activeCount == 1 it identifies the only active one. Example: only Channels[0]
                // active gives count 1, id 1 and continues; only Channels[2] active gives id 3 and
                // returns false.
                int activeCount = 0;
                int lastActiveId = -1;
                try
                {
                    if (dto.Channels != null)
                    {
                        for (int i = 0; i < dto.Channels.Count; i++)
                        {
                            var ch = dto.Channels[i];
                            if (ch == null) continue;
                            if (!ch.Active) continue;
                            activeCount++;
                            lastActiveId = i + 1;
                        }
                    }
                }
                catch
                {
                    // If enumeration throws, both counters are reset so the check below returns
                    // false.
                    activeCount = 0;
                    lastActiveId = -1;
                }

                if (activeCount != 1 || lastActiveId != 1) return false;

                try
                {
                    // A missing first channel skips the field checks and leaves the decision to
                    // the plot order.
                    var ch1 = (dto.Channels != null && dto.Channels.Count > 0) ? dto.Channels[0] : null;
                    if (ch1 != null)
                    {
                        if (!string.IsNullOrWhiteSpace(ch1.PlcAddress)) return false;
                        if (!string.IsNullOrWhiteSpace(ch1.Description)) return false;
                        // A blank group name, or "DefaultGroup" in any letter case with
                        // surrounding spaces, is treated as default.
                        if (!string.IsNullOrWhiteSpace(ch1.GroupName) &&
                            !string.Equals(ch1.GroupName.Trim(), "DefaultGroup", StringComparison.OrdinalIgnoreCase))
                            return false;
                    }
                }
                catch { }

                // A null or empty plot order counts as default, as does exactly [1]. Example: [2]
                // or [1,2] returns false.
                bool plotOrderLooksDefault = true;
                try
                {
                    if (dto.PlotOrder != null && dto.PlotOrder.Count > 0)
                    {
                        if (dto.PlotOrder.Count > 1) plotOrderLooksDefault = false;
                        else plotOrderLooksDefault = (dto.PlotOrder[0] == 1);
                    }
                }
                catch { plotOrderLooksDefault = true; }

                return plotOrderLooksDefault;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a DTO with MaxChannels blank, inactive channels, where list index i holds channel
        /// id i+1, then activates the given ids. Out-of-range ids are skipped and each id is
        /// appended to PlotOrder only once, in input order. Example: ids [3,1,3,0] starting from an
        /// empty PlotOrder activates channels 1 and 3 and gives PlotOrder [3,1].
        /// </summary>
        private SydeFen.Draleren.ChannelsFileDto BuildActiveOnlyRestoreDto(IReadOnlyList<int> ids)
        {
            var dto = new SydeFen.Draleren.ChannelsFileDto();
            try
            {
                if (dto.PlotOrder == null) dto.PlotOrder = new List<int>();
                dto.Channels = new List<SydeFen.Draleren.ChannelConfigDto>(ChannelConstants.MaxChannels);

                for (int i = 0; i < ChannelConstants.MaxChannels; i++)
                {
                    dto.Channels.Add(new SydeFen.Draleren.ChannelConfigDto
                    {
                        PlcAddress = string.Empty,
                        Description = string.Empty,
                        GroupName = "DefaultGroup",
                        ViewMode = SydeFen.Draleren.ViewMode.UInt16.ToString(),
                        Active = false,
                        HeightWeight = 1.0f,
                    });
                }

                if (ids != null)
                {
                    for (int i = 0; i < ids.Count; i++)
                    {
                        int id = ids[i];
                        if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                        dto.Channels[id - 1].Active = true;
                        if (!dto.PlotOrder.Contains(id)) dto.PlotOrder.Add(id);
                    }
                }
            }
            catch { }
            // If building throws partway, the partly filled DTO is still returned.
            return dto;
        }

        /// <summary>
        /// Broader than the weak check: any plot order entry, any active channel, or any address,
        /// description or non-default group counts as saved state, so even a lone default channel 1
        /// returns true. A null DTO returns false.
        /// </summary>
        private bool HasAnyActiveOrPlotOrderState(SydeFen.Draleren.ChannelsFileDto dto)
        {
            try
            {
                if (dto == null) return false;
                try
                {
                    if (dto.PlotOrder != null && dto.PlotOrder.Count > 0) return true;
                }
                catch { }

                try
                {
                    if (dto.Channels != null)
                    {
                        for (int i = 0; i < dto.Channels.Count; i++)
                        {
                            var ch = dto.Channels[i];
                            if (ch == null) continue;
                            if (ch.Active) return true;
                            if (!string.IsNullOrWhiteSpace(ch.PlcAddress)) return true;
                            if (!string.IsNullOrWhiteSpace(ch.Description)) return true;

                            if (!string.IsNullOrWhiteSpace(ch.GroupName) &&
                                !string.Equals(ch.GroupName.Trim(), "DefaultGroup", StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                }
                catch { }

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the desired ids and source DB path recorded before a DB switch, and only when the
        /// selected DB differs from that source (trimmed, case-insensitive). restoredIds is never
        /// null; a true result means at least one valid id was restored and the snapshot has been
        /// consumed.
        /// </summary>
        private bool TryRestoreSelectionFromPreSwitchSnapshot(string selectedDbPath, out List<int> restoredIds)
        {
            restoredIds = new List<int>();
            try
            {
                string target = (selectedDbPath ?? string.Empty).Trim();
                string source = (_historyPreSwitchSourceDbPath ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(source)) return false;
                // Same DB as the snapshot source means no switch happened, so there is nothing to
                // fall back to.
                if (string.Equals(target, source, StringComparison.OrdinalIgnoreCase)) return false;

                var desired = _historyPreSwitchDesiredIds ?? new List<int>();
                if (desired.Count <= 0) return false;

                // Filters to 1..MaxChannels and removes duplicates while keeping order. Example:
                // [2,2,0,5] becomes [2,5].
                for (int i = 0; i < desired.Count; i++)
                {
                    int id = desired[i];
                    if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                    if (!restoredIds.Contains(id)) restoredIds.Add(id);
                }

                if (restoredIds.Count <= 0) return false;

                try
                {
                    Klog.Info(
                        "[HistoryRestore][PreSwitchFallback] " +
                        "sourceDb='" + source + "', " +
                        "targetDb='" + target + "', " +
                        "restoredCount=" + restoredIds.Count + ", " +
                        "ids=(" + string.Join(",", restoredIds) + ")",
                        nameof(TryRestoreSelectionFromPreSwitchSnapshot));
                }
                catch { }

                // Clearing the snapshot lets it be applied only once, so a later switch cannot
                // reuse stale ids. The field is non-null here because an empty fallback list would
                // have returned earlier.
                try { _historyPreSwitchDesiredIds.Clear(); } catch { }
                try { _historyPreSwitchSourceDbPath = string.Empty; } catch { }
                return true;
            }
            catch
            {
                // Resets the output so callers never see a partly filled list after a failure.
                restoredIds = new List<int>();
                return false;
            }
        }

        /// <summary>
        /// A null text is shown as empty; nothing happens if the status label does not exist.
        /// </summary>
        private void SetHistoryStatusText(string text, System.Drawing.Color color)
        {
            try
            {
                if (toolStripStatusLabelHistory != null)
                {
                    toolStripStatusLabelHistory.Text = text ?? string.Empty;
                    toolStripStatusLabelHistory.ForeColor = color;
                }
            }
            catch { }
        }

        /// <summary>
        /// async void click handler. It checks that the plot is ready, resolves the DB file, time
        /// range and channel IDs, asks for a save path, then fetches samples and writes one CSV row
        /// per distinct millisecond.
        /// </summary>
        private async void buttonCSV_Click(object sender, EventArgs e)
        {
            if (_historyPlot == null || !_historyPlot.IsInitialized)
            {
                try { SetHistoryStatusText("History plot is not ready.", Color.DimGray); } catch { }
                return;
            }

            string selectedDbPath = string.Empty;
            try { selectedDbPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim(); } catch { selectedDbPath = string.Empty; }
            if (string.IsNullOrWhiteSpace(selectedDbPath) || !File.Exists(selectedDbPath))
            {
                try { SetHistoryStatusText("Please select a DB file.", Color.Firebrick); } catch { }
                return;
            }

            // NaN marks "no range yet"; both values stay NaN if neither source below is valid.
            double startSec = double.NaN;
            double endSec = double.NaN;

            try
            {
                bool okView = false;
                double v0 = 0.0, v1 = 0.0;
                try { okView = _historyPlot != null && _historyPlot.TryGetViewRange(out v0, out v1); }
                catch { okView = false; v0 = 0.0; v1 = 0.0; }

                // The plot's visible range takes priority and the cursor pair T0/T1 is the
                // fallback; both must be finite with end after start.
                if (okView && IsFiniteDouble(v0) && IsFiniteDouble(v1) && v1 > v0)
                {
                    startSec = v0;
                    endSec = v1;
                }
                else if (IsFiniteDouble(_historyCursorT0Sec) && IsFiniteDouble(_historyCursorT1Sec) && _historyCursorT1Sec > _historyCursorT0Sec)
                {
                    startSec = _historyCursorT0Sec;
                    endSec = _historyCursorT1Sec;
                }
            }
            catch { }

            // Also rejects the NaN case, because comparisons with NaN are false and IsFiniteDouble
            // fails.
            if (!(IsFiniteDouble(startSec) && IsFiniteDouble(endSec)) || endSec <= startSec)
            {
                try { SetHistoryStatusText("No query range to export.", Color.DimGray); } catch { }
                return;
            }

            // 表示中(Active)チャンネルのうち、History 側で有効なIDを対象にする
            var selectedIds = new List<int>();
            try
            {
                var ids = _historyPlot.GetDesiredActiveChannelIds();
                if (ids != null)
                {
                    for (int i = 0; i < ids.Count; i++)
                    {
                        int id = ids[i];
                        if (id < 1 || id > ChannelConstants.MaxChannels) continue;
                        if (!selectedIds.Contains(id)) selectedIds.Add(id);
                    }
                }
            }
            catch { }
            // With no valid active IDs, channel 1 is exported so the CSV always has at least one
            // data column.
            if (selectedIds.Count == 0)
            {
                try { selectedIds.Add(1); } catch { }
            }

            string defaultFileName;
            try
            {
                string dbName = Path.GetFileNameWithoutExtension(selectedDbPath);
                if (string.IsNullOrWhiteSpace(dbName)) dbName = "history";
                // Range values are Unix seconds, rounded to milliseconds before conversion.
                // Example: DB "plant", start 09:15:30 and end 09:45:00 local give
                // "plant_091530_094500.csv".
                var fromLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(startSec * 1000.0)).LocalDateTime;
                var toLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(endSec * 1000.0)).LocalDateTime;
                defaultFileName = string.Format("{0}_{1:HHmmss}_{2:HHmmss}.csv", dbName, fromLocal, toLocal);
            }
            catch
            {
                // Used when the time conversion throws, for example on an out-of-range timestamp.
                defaultFileName = "history_export.csv";
            }

            string savePath = string.Empty;
            try
            {
                using (var dlg = new SaveFileDialog())
                {
                    dlg.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                    dlg.FileName = defaultFileName;
                    dlg.RestoreDirectory = true;
                    dlg.Title = "Export current history view to CSV";
                    // Cancelling returns before the button is disabled, so no cleanup is needed.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    savePath = (dlg.FileName ?? string.Empty).Trim();
                }
            }
            catch { return; }
            if (string.IsNullOrWhiteSpace(savePath)) return;

            // Disabled for the export's duration; the finally block below re-enables it on every
            // path after this point.
            try { buttonCSV.Enabled = false; } catch { }
            try { SetHistoryStatusText("Exporting CSV...", Color.DarkOrange); } catch { }

            try
            {
                // Cancellation after 60 seconds surfaces as OperationCanceledException and is
                // reported as "canceled" below.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60.0)))
                {
                    var ct = cts.Token;
                    // ConfigureAwait(true) resumes on the UI thread, which the ListView reads and
                    // status label updates below require.
                    var res = await _historyDb.FetchRangeAsync(selectedIds, startSec, endSec, 0, selectedDbPath, ct).ConfigureAwait(true);
                    // Returning here still runs the finally block, so the button is re-enabled.
                    if (res == null || res.PerChannel == null || res.PerChannel.Count == 0)
                    {
                        try { SetHistoryStatusText("No data to export in current range.", Color.DimGray); } catch { }
                        return;
                    }

                    int written = 0;

                    // Address/Description はクエリ結果ではなくHistory側の現在設定から取得する
                    var channelNameById = new Dictionary<int, string>();
                    var channelDescriptionById = new Dictionary<int, string>();
                    try
                    {
                        // Columns are located by header text, first match only; a missing header
                        // leaves the index at -1 and that value empty.
                        var lv = _historyPlot.GetIdListView();
                        if (lv != null)
                        {
                            int addrCol = -1;
                            int descCol = -1;
                            try
                            {
                                for (int c = 0; c < lv.Columns.Count; c++)
                                {
                                    string h = lv.Columns[c]?.Text ?? string.Empty;
                                    if (string.Equals(h, "Address", StringComparison.OrdinalIgnoreCase)) { addrCol = c; break; }
                                }
                                for (int c = 0; c < lv.Columns.Count; c++)
                                {
                                    string h = lv.Columns[c]?.Text ?? string.Empty;
                                    if (string.Equals(h, "Description", StringComparison.OrdinalIgnoreCase)) { descCol = c; break; }
                                }
                            }
                            catch { addrCol = -1; descCol = -1; }

                            for (int i = 0; i < lv.Items.Count; i++)
                            {
                                var it = lv.Items[i];
                                if (it == null) continue;
                                int cid;
                                object tag = it.Tag;
                                // The channel id comes from a boxed int Tag, otherwise from
                                // parsing the item text; anything else, or an id outside
                                // 1..MaxChannels, skips the item.
                                if (tag is int) cid = (int)tag;
                                else if (!int.TryParse(it.Text, out cid)) cid = -1;
                                if (cid < 1 || cid > ChannelConstants.MaxChannels) continue;

                                string cname = string.Empty;
                                string cdesc = string.Empty;
                                try
                                {
                                    if (addrCol >= 0 && it.SubItems != null && it.SubItems.Count > addrCol)
                                        cname = (it.SubItems[addrCol].Text ?? string.Empty).Trim();
                                    if (descCol >= 0 && it.SubItems != null && it.SubItems.Count > descCol)
                                        cdesc = (it.SubItems[descCol].Text ?? string.Empty).Trim();
                                }
                                catch { cname = string.Empty; cdesc = string.Empty; }

                                // A blank address falls back to "CH<id>", and the first list item
                                // seen for an id wins.
                                if (string.IsNullOrWhiteSpace(cname)) cname = "CH" + cid;
                                if (!channelNameById.ContainsKey(cid)) channelNameById[cid] = cname;
                                if (!channelDescriptionById.ContainsKey(cid)) channelDescriptionById[cid] = cdesc ?? string.Empty;
                            }
                        }
                    }
                    catch { }

                    // Overwrites any existing file (append is false); Encoding.UTF8 makes
                    // StreamWriter write a byte order mark first.
                    using (var sw = new StreamWriter(savePath, false, Encoding.UTF8))
                    {
                        // Columns always follow ascending channel id, whatever order the plot
                        // reported.
                        var idsSorted = selectedIds.OrderBy(id => id).ToList();
                        // CSV escaping: quotes are doubled, and a value containing a comma, quote,
                        // CR or LF is wrapped in quotes. Example: a"b becomes "a""b" and x,y
                        // becomes "x,y".
                        Func<string, string> esc = (string src) =>
                        {
                            string s = src ?? string.Empty;
                            if (s.IndexOf('"') >= 0) s = s.Replace("\"", "\"\"");
                            if (s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0) return "\"" + s + "\"";
                            return s;
                        };
                        var header = new List<string> { "dateTime" };
                        for (int i = 0; i < idsSorted.Count; i++)
                        {
                            int id = idsSorted[i];
                            string channelName;
                            if (!channelNameById.TryGetValue(id, out channelName) || string.IsNullOrWhiteSpace(channelName)) channelName = "CH" + id;
                            string channelDesc;
                            if (!channelDescriptionById.TryGetValue(id, out channelDesc)) channelDesc = string.Empty;
                            // Each header is "name(id, description)", e.g. "CH3(3, )"; the ", "
                            // inside means every channel header gets quoted by esc.
                            header.Add(string.Format(
                                "{0}({1}, {2})",
                                channelName,
                                id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                channelDesc ?? string.Empty));
                        }
                        sw.WriteLine(string.Join(",", header.Select(esc)));

                        // 時刻ミリ秒ごとに全チャンネルを集約して1行へ展開する（表でいう `-` = 空欄を保つ）
                        var rowsByTimeMs = new SortedDictionary<long, string[]>();
                        // Column i of every row array matches idsSorted[i]; the sorted dictionary
                        // keys on epoch milliseconds, so rows come out in time order and samples
                        // from different channels at the same millisecond share a row.
                        for (int i = 0; i < idsSorted.Count; i++)
                        {
                            int id = idsSorted[i];
                            List<FileController.Sample> list;
                            if (!res.PerChannel.TryGetValue(id, out list) || list == null || list.Count == 0) continue;
                            for (int j = 0; j < list.Count; j++)
                            {
                                var smp = list[j];
                                float viewValue;
                                // If conversion to the view value fails, the raw sample value is
                                // written instead.
                                try { viewValue = _historyPlot.ConvertRawToViewValue(id, smp.V); }
                                catch { viewValue = smp.V; }

                                // Rounding merges samples within the same millisecond. Example:
                                // T=1.0001 and T=1.0004 both give 1000, and for one channel the
                                // later sample overwrites the earlier.
                                long ms = (long)Math.Round(smp.T * 1000.0);
                                string[] row;
                                if (!rowsByTimeMs.TryGetValue(ms, out row))
                                {
                                    row = new string[idsSorted.Count];
                                    // nullのままだと出力時に空文字扱い（`-` 相当）
                                    rowsByTimeMs[ms] = row;
                                }
                                // At most three decimals with invariant culture, so there is a dot
                                // decimal and no grouping. Example: 12.34567 gives "12.346" and 5
                                // gives "5".
                                row[i] = viewValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }

                        foreach (var kv in rowsByTimeMs)
                        {
                            // Row timestamps are converted to local time with millisecond
                            // precision.
                            var local = DateTimeOffset.FromUnixTimeMilliseconds(kv.Key).LocalDateTime;
                            var cells = new List<string>(1 + idsSorted.Count);
                            cells.Add(local.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
                            var row = kv.Value;
                            for (int i = 0; i < idsSorted.Count; i++)
                            {
                                cells.Add(row[i] ?? string.Empty);
                            }
                            sw.WriteLine(string.Join(",", cells.Select(esc)));
                            // Counts data rows only, not the header line.
                            written++;
                        }
                    }

                    // Zero rows is possible even after the earlier check, when every fetched
                    // channel list is empty or absent.
                    if (written <= 0)
                    {
                        try { SetHistoryStatusText("No data to export in current range.", Color.DimGray); } catch { }
                    }
                    else
                    {
                        try { SetHistoryStatusText(string.Format("CSV export completed: {0} rows", written), Color.ForestGreen); } catch { }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Raised mainly by the 60-second timeout token.
                try { SetHistoryStatusText("CSV export canceled.", Color.DimGray); } catch { }
            }
            catch
            {
                // Covers any other failure, including fetch errors and file write errors.
                try { SetHistoryStatusText("CSV export failed.", Color.Firebrick); } catch { }
            }
            finally
            {
                // Runs on every path after the button was disabled, including early returns and
                // failures.
                try { buttonCSV.Enabled = true; } catch { }
            }
        }

        /// <summary>
        /// Runs only when the selected history DB is the online plot's current DB. It copies
        /// channel metadata and group state from the online plot, then clears the pending metadata
        /// reload flag and records the target as the last loaded metadata path. Each step fails
        /// silently on its own.
        /// </summary>
        private void TrySyncHistoryFromOnlineIfSameDb(string selectedDbPath, string reason)
        {
            try
            {
                string target = (selectedDbPath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(target)) return;
                if (!IsSelectedHistoryDbSameAsCurrentOnlineDb(target)) return;

                // The online plot is the metadata source, so it is created or re-initialised
                // before copying.
                try { this.EnsureOnlinePlot(); } catch { }

                try
                {
                    if (_historyPlot != null && _onlinePlot != null)
                        _historyPlot.CopyChannelMetadataFrom(_onlinePlot);
                }
                catch { }

                try { TryApplyOnlineGroupStateToHistory(target); }
                catch { }

                try
                {
                    _historyMetaReloadPending = false;
                    _historyLastMetaLoadedDbPath = target;
                }
                catch { }

                try
                {
                    // The "LoadRangePreSelect" reason is not logged; every other reason is.
                    if (!string.Equals(reason, "LoadRangePreSelect", StringComparison.OrdinalIgnoreCase))
                        Klog.Info("[History][OnlineSync] applied. reason='" + (reason ?? string.Empty) + "', db='" + target + "'", nameof(TrySyncHistoryFromOnlineIfSameDb));
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Resolves a name to &lt;project folder&gt;\config\&lt;trimmed name&gt;. A blank name
        /// gives an empty string; with no project folder, or on an exception, the original
        /// untrimmed argument is returned.
        /// </summary>
        private string GetHistoryChannelConfigPath(string fileName)
        {
            try
            {
                string name = (fileName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name)) return string.Empty;
                string projectFolder = GetHistoryProjectFolderPathOrDefault();
                if (!string.IsNullOrWhiteSpace(projectFolder))
                    return System.IO.Path.Combine(projectFolder, "config", name);
            }
            catch { }
            return fileName ?? string.Empty;
        }

        /// <summary>
        /// Synchronous entry point that starts the async refresh and discards its Task. The async
        /// method catches its own exceptions, so the discarded Task does not fault.
        /// </summary>
        internal void ForceRefreshHistoryPlotForAppliedProject(string reason)
        {
            // 想定外で同期 void から呼ばれた時も UI スレッドを止めず非同期経路へ渡す
            try
            {
                var ignored = ForceRefreshHistoryPlotForAppliedProjectAsync(reason);
                // 意図的に fire-and-forget
            }
            catch { }
        }

        /// <summary>
        /// Order matters: the project and DB combos are refreshed first, then the storage policy
        /// and state storage path are set from the resulting selection. Stored configuration is
        /// reloaded and pseudo checks synced before the history apply delegate runs with the
        /// selection UI marked busy. Nothing happens if the plot or apply delegate is missing.
        /// </summary>
        internal async Task ForceRefreshHistoryPlotForAppliedProjectAsync(string reason)
        {
            try
            {
                if (_historyPlot == null || _historyRunApplyAsync == null) return;

                DateTime selectedMonth = GetSelectedHistoryYearMonth();
                string selectedDbPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();

                try { RefreshHistoryProjectComboItems(_currentAppliedProjectName); } catch { }

                try
                {
                    // The one-shot suppression flag and change reason are set before the DB combo
                    // is repopulated, so they are already in place during that repopulation.
                    _suppressHistoryDbFileAutoApplyOnce = true;
                    _historyDbFileChangeReason = string.IsNullOrWhiteSpace(reason) ? "Project changed." : reason;
                    RefreshHistoryDbFileComboItems(selectedMonth, selectedDbPath);
                }
                catch { }

                try { this.UpdateHistoryStateStoragePolicy(); } catch { }

                // 現在選択中の DB を履歴用 State storage に設定し、保存済み設定を読み直す。
                try { _historyPlot.SetStateStorageDbPath((GetSelectedHistoryDbFilePath() ?? string.Empty).Trim()); } catch { }

                try { _historyPlot.ReloadConfigurationFromStorage(true); } catch { }

                try { _historyPlot.SyncPseudoChecksNow(); } catch { }

                // Re-read after the combo refresh, since repopulating may change the selection;
                // with no DB selected the apply step is skipped.
                string currentDb = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(currentDb))
                {
                    try { SetHistoryStatusText("Project changed. Refreshing History plot...", Color.DarkOrange); } catch { }

                    try
                    {
                        SetHistorySelectionUiBusy(true);
                        await _historyRunApplyAsync();
                    }
                    catch { }
                    finally
                    {
                        try
                        {
                            // The busy UI stays on while a history query is still running; only an
                            // idle plot clears it here.
                            bool queryBusy = false;
                            try { queryBusy = _historyPlot != null && _historyPlot.IsHistoryQueryBusy(); }
                            catch { queryBusy = false; }
                            if (!queryBusy) SetHistorySelectionUiBusy(false);
                        }
                        catch { }
                    }

                    try { Klog.Info("[History][ProjectRefresh] reason='" + (reason ?? string.Empty) + "', db='" + currentDb + "'", nameof(ForceRefreshHistoryPlotForAppliedProjectAsync)); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Cooldown gate using UTC time: a call passes only if at least HistoryFileSwitchCooldownMs
        /// has elapsed since the last accepted call. Refused calls do not move the timestamp, and
        /// any exception lets the call through.
        /// </summary>
        private bool TryAcquireHistoryFileSwitchGate()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                if ((now - _historyFileSwitchLastAtUtc).TotalMilliseconds < HistoryFileSwitchCooldownMs) return false;
                _historyFileSwitchLastAtUtc = now;
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Disables the navigation, apply and selection controls while busy and shows the spinner;
        /// clearing busy reverses all of it.
        /// </summary>
        private void SetHistorySelectionUiBusy(bool busy)
        {
            try
            {
                _historySelectionUiBusy = busy;
                nowButton.Enabled = !busy;
                fwdButton.Enabled = !busy;
                bwdButton.Enabled = !busy;
                applyButton.Enabled = !busy;
                if (dateTimePickerHistoryMonth != null) dateTimePickerHistoryMonth.Enabled = !busy;
                if (dateTimePickerHistoryTime != null) dateTimePickerHistoryTime.Enabled = !busy;
                if (CbHistoryDbFile != null) CbHistoryDbFile.Enabled = !busy;
                if (CbProject != null) CbProject.Enabled = !busy;
                if (applySpinner != null) applySpinner.Visible = busy;
                // CSVボタンは履歴選択busyに巻き込まず、常に有効にする。
                if (buttonCSV != null) buttonCSV.Enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Debounces clicks to one per 150 ms using Environment.TickCount. The difference is cast
        /// to uint so the check survives TickCount wrapping from int.MaxValue to int.MinValue.
        /// Example: last = int.MaxValue-50 and now = int.MinValue+49 give an elapsed value of 100,
        /// so the click is refused.
        /// </summary>
        private bool TryBeginHistoryQueryButtonAction()
        {
            try
            {
                const int debounceMs = 150;
                int now = Environment.TickCount;
                uint elapsed = unchecked((uint)(now - _historyQueryButtonLastTriggerTick));
                if (elapsed < debounceMs) return false;
                _historyQueryButtonLastTriggerTick = now;
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// If the online plot exists, it only re-runs native init and a resize. Otherwise it
        /// creates the plot in panelHost with the project scan interval, then queues the same two
        /// calls via BeginInvoke so they run again after the current message finishes.
        /// </summary>
        private void EnsureOnlinePlot()
        {
            if (_onlinePlot != null)
            {
                try { _onlinePlot.EnsureNativeInitialized(); } catch { }
                try { _onlinePlot.ForceResizeOnce(); } catch { }
                return;
            }

            var host = this.panelHost;
            _onlinePlot = new PlotPanelManager(host, BufferCapacity, new NativePlotOnline(), "online");
            try { _onlinePlot.SetSamplingIntervalMs(this._projectScanIntervalMs); } catch { }
            try { _onlinePlot.EnsureNativeInitialized(); } catch { }
            try { _onlinePlot.ForceResizeOnce(); } catch { }

            try
            {
                this.BeginInvoke((Action)(() =>
                {
                    try { _onlinePlot?.EnsureNativeInitialized(); } catch { }
                    try { _onlinePlot?.ForceResizeOnce(); } catch { }
                }));
            }
            catch { }

            try
            {
                // Removing the handler before adding it keeps exactly one subscription, even when
                // this method runs repeatedly.
                _onlinePlot.ChannelMetadataChanged -= this.OnlinePlot_ChannelMetadataChanged;
                _onlinePlot.ChannelMetadataChanged += this.OnlinePlot_ChannelMetadataChanged;
            }
            catch { }
        }
    }
}
