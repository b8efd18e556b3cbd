/*
 * Runs the history tab of the main form: a one-time setup of the tab's plot and buttons, the
 * APPLY, NOW, FWD and BWD queries, and WinForms timers that follow the user's panning. A button
 * click passes through RunHistoryButtonActionAsync, which refuses overlapping queries and disables
 * the controls. It then calls a range builder that works out an end time and a window width in
 * Unix seconds and passes them to LoadHistoryByTimeRangeAsync. Each builder picks the width in the
 * same order: the plot's visible span, then _historyLastWindowSec, then the cursor span, then
 * searchWindowSize, clamping each of the first three to the history min/max limits. A 250 ms timer
 * prefetches data near the view's edges while it moves, and a 150 ms timer copies the view's right
 * edge into the time picker and starts APPLY after a pan. Most steps sit in empty catch blocks, so
 * a step that fails is skipped and the rest still run.
 */
using SydeFen.Draleren;
using LogLibrary;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static SydeFen.FormMain;

namespace SydeFen
{
    public partial class FormMain : Form
    {
#pragma warning disable IL2026, IL2070, IL2075, IL2090, ASP0000

        /// <summary>
        /// Refreshes the connection lamp once right away, so it is correct before the first tick,
        /// then every second on a WinForms timer. It also starts the 150 ms view-sync timer and
        /// sets hover help on the history controls.
        /// </summary>
        void InitializeHistoryUiSupport()
        {
            try
            {
                UpdateHistoryConnectionLamp();
                _historyClockTimer = new System.Windows.Forms.Timer
                {
                    Interval = 1000
                };
                // The tick handler swallows its own errors, so a failing lamp refresh does not
                // surface from the timer and later ticks still run.
                _historyClockTimer.Tick += (s, e) =>
                {
                    try
                    {
                        UpdateHistoryConnectionLamp();
                    }
                    catch
                    {
                    }
                };
                _historyClockTimer.Start();
                try
                {
                    EnsureHistoryViewTimeSyncTimer();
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
                // The tooltip object is created only when none exists and is then reused. Each
                // SetToolTip call below replaces any earlier text for that control, so running
                // this block again is harmless.
                if (_historyToolTip == null)
                    _historyToolTip = new System.Windows.Forms.ToolTip
                    {
                        AutoPopDelay = 6000,
                        InitialDelay = 400,
                        ReshowDelay = 200,
                        ShowAlways = true
                    };
                _historyToolTip.SetToolTip(nowButton, "NOW: Open latest DB and query range nearest current time");
                _historyToolTip.SetToolTip(applyButton, "APPLY: Query range using selected date/time");
                _historyToolTip.SetToolTip(fwdButton, "FWD: Query next range (future)");
                _historyToolTip.SetToolTip(bwdButton, "BWD: Query previous range (past)");
                _historyToolTip.SetToolTip(buttonCSV, "CSV: Export current history view range");
                _historyToolTip.SetToolTip(dateTimePickerHistoryMonth, "Select month (yyyy-MM)");
                _historyToolTip.SetToolTip(CbProject, "Select project for history search");
                _historyToolTip.SetToolTip(CbHistoryDbFile, "Selected DB file path");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one APPLY range and loads it. The end time comes from a one-shot override or from
        /// the picker. The width comes from an override or from the width chain, and the load
        /// covers [end - width, end].
        /// </summary>
        async Task RunHistoryApplyAsync(Func<double, double, bool, Task> loadRangeAsync)
        {
            if (loadRangeAsync == null) return;
            try
            {
                // The one-shot overrides are copied and then reset to NaN before any use, so they
                // affect only this run, even if the load below throws.
                double overrideEndSec = _historyApplyOverrideEndSec;
                double overrideWindowSec = _historyApplyOverrideWindowSec;
                _historyApplyOverrideEndSec = double.NaN;
                _historyApplyOverrideWindowSec = double.NaN;

                double endSec;
                if (IsFiniteDouble(overrideEndSec))
                {
                    endSec = overrideEndSec;
                }
                else
                {
                    DateTime dtLocalEnd = dateTimePickerHistoryTime.Value;
                    // 日付は選択中のDBから取得し、UIからは時刻のみ使用する。
                    if (TryGetSelectedDbDate(out var selectedDate))
                    {
                        dtLocalEnd = new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, dtLocalEnd.Hour, dtLocalEnd.Minute, dtLocalEnd.Second);
                    }
                    // The local wall-clock value is turned into Unix milliseconds and then scaled
                    // to seconds, so endSec keeps millisecond precision. The picker itself only
                    // holds whole seconds.
                    endSec = new DateTimeOffset(DateTime.SpecifyKind(dtLocalEnd, DateTimeKind.Local)).ToUnixTimeMilliseconds() * 0.001;
                }

                // Example: with no override and a visible view from 100 s to 160 s, the width is
                // 60 s, clamped into [HistoryMinWindowSec, HistoryMaxWindowSec]. When no candidate
                // exists, searchWindowSize is used unclamped.
                double window = searchWindowSize;
                // An override window must be positive and is clamped to [0.2,
                // HistoryMaxWindowSec]. Its floor is 0.2 s, not HistoryMinWindowSec, so an
                // override of 0.05 becomes 0.2.
                if (IsFiniteDouble(overrideWindowSec) && overrideWindowSec > 0.0)
                {
                    window = Math.Max(0.2, Math.Min(HistoryMaxWindowSec, overrideWindowSec));
                }
                else
                {
                    if (TryGetHistoryCurrentViewRange(out var viewStart, out var viewEnd))
                        window = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, viewEnd - viewStart));
                    else if (IsFiniteDouble(_historyLastWindowSec) && _historyLastWindowSec > 0)
                        window = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, _historyLastWindowSec));
                    else if (IsFiniteDouble(_historyCursorT0Sec) && IsFiniteDouble(_historyCursorT1Sec) && _historyCursorT1Sec > _historyCursorT0Sec)
                        window = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, _historyCursorT1Sec - _historyCursorT0Sec));
                }

                // The width is stored before the load, so later NOW and FWD/BWD calls reuse it
                // even if this load throws.
                _historyLastWindowSec = window;
                // Loads without the pan flag. Example: endSec 1000 with a 60 s width requests 940
                // to 1000.
                await loadRangeAsync(endSec - window, endSec, false);
                // This line is reached only when the load completes without throwing; an exception
                // skips it through the catch below.
                historyBackfillEnabled = true; // backfill OK
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles NOW. It selects the latest DB, reloads the plot's stored configuration from it
        /// and overlays online samples when that DB is the live one. It then loads a window that
        /// ends at the DB's last sample time, or at the current time.
        /// </summary>
        async Task RunHistoryNowAsync(Func<double, double, bool, Task> loadRangeAsync)
        {
            if (loadRangeAsync == null) return;
            try
            {
                bool selectionChanged = false;
                bool latestDbSelected = false;
                try
                {
                    // The helper reports through its out value whether the selection changed. An
                    // exception is treated the same as no DB being available.
                    latestDbSelected = TrySelectLatestHistoryDbForNow(out selectionChanged);
                }
                catch
                {
                    latestDbSelected = false;
                    selectionChanged = false;
                }

                // When no DB could be selected, the status line shows the message and no query
                // runs.
                if (!latestDbSelected)
                {
                    try
                    {
                        SetHistoryStatusText("Online DB file is not available.", System.Drawing.Color.Firebrick);
                    }
                    catch
                    {
                    }
                    return;
                }

                bool sameAsCurrentOnlineDb = false;
                string selectedDbPath = string.Empty;
                try
                {
                    // A null path becomes an empty string. If either call throws,
                    // sameAsCurrentOnlineDb stays false, so the online merge below is skipped.
                    selectedDbPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                    sameAsCurrentOnlineDb = IsSelectedHistoryDbSameAsCurrentOnlineDb(selectedDbPath);
                }
                catch
                {
                }




                // NOW は DB 選択変更に関係なくメタを消さずに再ロードし、同じ HistoryDB の場合のみオンラインサンプルを重ね合わせる。
                try
                {
                    if (_historyPlot != null)
                    {
                        // The storage path is set first so the reload reads this DB's stored
                        // configuration. The meta-loaded path is cleared and the pending flag
                        // raised before the reload, then the selected plot and pseudo checks are
                        // reset against the new configuration.
                        _historyPlot.SetStateStorageDbPath(selectedDbPath);
                        _historyLastMetaLoadedDbPath = string.Empty;
                        _historyMetaReloadPending = true;
                        _historyPlot.ReloadConfigurationFromStorage(true);
                        _historyPlot.ClearSelectedPlotId();

                        _historyPlot.SyncPseudoChecksNow();
                    }
                }
                catch
                {
                }
                // Online samples are merged only when the selected file is the same DB the online
                // side is writing.
                if (sameAsCurrentOnlineDb)
                {
                    try
                    {
                        TrySyncHistoryFromOnlineIfSameDb(selectedDbPath, "NowButton");
                    }
                    catch
                    {
                    }
                }
                else if (!selectionChanged && !string.IsNullOrWhiteSpace(_historyLastMetaLoadedDbPath))
                {
                    // The pending meta reload is dropped only when the DB selection did not change
                    // and a meta-loaded path is recorded at this point.
                    _historyMetaReloadPending = false;
                }

                // UIタイマー値は無視。実行時のエポックミリ秒を基準にし、終了時刻は（DB範囲が存在するならDB最終時刻）。
                double endSec = DateTimeOffset.Now.ToUnixTimeMilliseconds() * 0.001;

                try
                {
                    // Prefers the selected DB's last sample time over the clock, so for a DB that
                    // ends before now the window ends at its final data. The first boundary value
                    // is discarded.
                    if (TryGetSelectedHistoryDbBoundaryTimes(out _, out var lastSecBound) && IsFiniteDouble(lastSecBound))
                        endSec = lastSecBound;
                }
                catch
                {
                }

                // The end is rounded to whole milliseconds and converted to local time. The picker
                // below receives it cut to whole seconds.
                var endLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(endSec * 1000.0)).LocalDateTime;
                try
                {
                    dateTimePickerHistoryTime.Value = new DateTime(endLocal.Year, endLocal.Month, endLocal.Day, endLocal.Hour, endLocal.Minute, endLocal.Second);
                }
                catch
                {
                }

                // NOW の幅は APPLY と同様に現在表示幅（なければ直前の幅、検索幅）を採用し、FWD/BWD/スクロールの方向は送らない。
                double window = searchWindowSize;
                // The same width chain as APPLY, without the override step.
                if (TryGetHistoryCurrentViewRange(out var viewStart, out var viewEnd))
                    window = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, viewEnd - viewStart));
                else if (IsFiniteDouble(_historyLastWindowSec) && _historyLastWindowSec > 0)
                    window = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, _historyLastWindowSec));
                else if (IsFiniteDouble(_historyCursorT0Sec) && IsFiniteDouble(_historyCursorT1Sec) && _historyCursorT1Sec > _historyCursorT0Sec)
                    window = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, _historyCursorT1Sec - _historyCursorT0Sec));

                _historyLastWindowSec = window;
                await loadRangeAsync(endSec - window, endSec, false);
                historyBackfillEnabled = true; // backfill OK
            }
            catch
            {
            }
        }

        /// <summary>
        /// Computes the end and width for a FWD or BWD step. It returns false when either value is
        /// not finite, the width is not positive, or any step throws. The picker is moved to the
        /// target end before that check.
        /// </summary>
        bool TryBuildHistoryNavigationRange(bool forward, out double targetEndSec, out double windowSec)
        {
            targetEndSec = double.NaN;
            windowSec = searchWindowSize;
            try
            {
                // 幅・基準点は現在の描画範囲を優先する。
                bool hasView = TryGetHistoryCurrentViewRange(out var curViewStart, out var curViewEnd);
                try
                {
                    // The view counts only when its right edge falls on the selected DB's local
                    // date. Otherwise the step is based on the cursor or the picker instead.
                    if (hasView && TryGetSelectedDbDate(out var selectedDate))
                    {
                        var viewEndLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(curViewEnd * 1000.0)).LocalDateTime;
                        if (viewEndLocal.Date != selectedDate.Date)
                            hasView = false;
                    }
                }
                catch
                {
                    hasView = false;
                }

                // The anchor is the cursor's right edge for forward steps and its left edge for
                // backward steps. The cursor is used only when both edges are finite, ordered, and
                // the anchor lies on the selected DB date.
                double anchorSec = forward ? _historyCursorT1Sec : _historyCursorT0Sec;
                bool hasCursor = IsFiniteDouble(_historyCursorT0Sec) && IsFiniteDouble(_historyCursorT1Sec) && _historyCursorT1Sec > _historyCursorT0Sec && IsHistoryTimeOnSelectedDbDate(anchorSec);

                double deltaSec = 10; // 既定: 10秒
                // The step is the observed width minus 1.5 s, but at least 0.2 s. Widths of 0.01 s
                // or less step 1 s, and with no observed width the step stays 10 s. Example: a 60
                // s view steps 58.5 s; a 1 s view steps 0.2 s.
                double observedWindowSec = hasView ? (curViewEnd - curViewStart) : (hasCursor ? (_historyCursorT1Sec - _historyCursorT0Sec) : double.NaN);
                if (IsFiniteDouble(observedWindowSec))
                {
                    deltaSec = observedWindowSec > 0.01 ? Math.Max(0.2, observedWindowSec - 1.5) : 1.0;
                }

                // Example: view 0 to 60 s. Forward gives end 118.5 and width 60, so the range is
                // 58.5 to 118.5. Backward gives end 1.5, so the range is -58.5 to 1.5.
                if (hasView)
                {
                    // Both directions step the view's end by the step, so the new window overlaps
                    // the view by about 1.5 s on either side.
                    targetEndSec = forward ? (curViewEnd + deltaSec) : (curViewEnd - deltaSec);
                }
                else if (hasCursor)
                {
                    // Example: cursor 100 to 130 s, forward. The anchor is 130, the step is 28.5
                    // and the target end is 158.5.
                    targetEndSec = anchorSec + (forward ? deltaSec : -deltaSec);
                }
                else
                {
                    // Fallback: the picker's time of day placed on the selected DB date, moved by
                    // the step. With no view and no cursor, that step is the default 10 s.
                    var dtLocal = dateTimePickerHistoryTime.Value;
                    if (TryGetSelectedDbDate(out var selectedDate))
                    {
                        dtLocal = new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, dtLocal.Hour, dtLocal.Minute, dtLocal.Second);
                    }
                    double localEndSec = new DateTimeOffset(DateTime.SpecifyKind(dtLocal, DateTimeKind.Local)).ToUnixTimeMilliseconds() * 0.001;
                    targetEndSec = localEndSec + (forward ? deltaSec : -deltaSec);
                }

                // FWD は未来側ボタンなので、現在時刻を超えない。
                if (forward)
                {
                    // Only forward targets are capped at the current clock; backward targets have
                    // no lower bound here.
                    double nowForwardLimitSec = DateTimeOffset.Now.ToUnixTimeMilliseconds() * 0.001;
                    if (IsFiniteDouble(nowForwardLimitSec) && targetEndSec > nowForwardLimitSec)
                        targetEndSec = nowForwardLimitSec;
                }
                // BWD は範囲幅を変更せず  同じ幅を維持して左へ進む。

                // 幅: 現在の描画幅を採用して右端が飛ばないようにする。観測できない場合のみ最後の幅、最後に APPLY の検索幅を採用。
                if (hasView)
                    windowSec = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, curViewEnd - curViewStart));
                else if (IsFiniteDouble(_historyLastWindowSec) && _historyLastWindowSec > 0)
                    windowSec = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, _historyLastWindowSec));
                else if (hasCursor)
                    windowSec = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, _historyCursorT1Sec - _historyCursorT0Sec));
                // When only the cursor is valid, a stored last width takes precedence over the
                // cursor span for the width, even though the step above came from the cursor span.
                _historyLastWindowSec = windowSec;

                var targetLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(targetEndSec * 1000.0)).LocalDateTime;
                dateTimePickerHistoryTime.Value = new DateTime(targetLocal.Year, targetLocal.Month, targetLocal.Day, targetLocal.Hour, targetLocal.Minute, targetLocal.Second);
                return IsFiniteDouble(targetEndSec) && IsFiniteDouble(windowSec) && windowSec > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps every button query. It refuses to start while another action or a plot query is
        /// running, disables the query controls, shows "Querying..." and awaits the action. The
        /// finally block runs on every exit, including the early returns below.
        /// </summary>
        async Task RunHistoryButtonActionAsync(string actionName, Func<Task> action)
        {
            long actionId = 0;
            try
            {
                string label = string.IsNullOrWhiteSpace(actionName) ? "UNKNOWN" : actionName;
                if (action == null) return;
                if (_historyButtonActionInProgress) return;
                try
                {
                    if (_historyPlot != null && _historyPlot.IsHistoryQueryBusy()) return;
                }
                catch
                {
                }
                if (!TryBeginHistoryQueryButtonAction()) return;

                try
                {
                    // A per-action sequence number taken atomically; 0 if the increment fails.
                    actionId = Interlocked.Increment(ref _historyButtonActionSequence);
                }
                catch
                {
                    actionId = 0;
                }

                _historyButtonActionInProgress = true;
                try
                {
                    _historyHasUserTriggeredQuery = true;
                }
                catch
                {
                }
                try
                {
                    // SyncHistoryTimePickerWithPlotRightEdge reads this timestamp and skips its
                    // picker sync and pan-APPLY checks for 700 ms after it.
                    _historyExplicitQueryLastAtUtc = DateTime.UtcNow;
                }
                catch
                {
                }

                SetHistoryQueryControlsEnabled(false);

                try
                {
                    SetHistoryStatusText("Querying...", System.Drawing.Color.DarkOrange);
                }
                catch
                {
                }

                try
                {
                    // Yields to the UI message loop, so the disabled controls and the status text
                    // can repaint before the action's synchronous part runs.
                    await Task.Yield();
                }
                catch
                {
                }

                // Exceptions from the action are swallowed by the catch below; only the finally
                // block's cleanup follows.
                await action();
            }
            catch
            {
            }
            finally
            {
                try
                {
                    UpdateHistoryStateStoragePolicy();
                }
                catch
                {
                }
                bool busy = false;
                try
                {
                    // Controls are re-enabled only if the plot reports no query still running;
                    // otherwise they stay disabled at this point.
                    busy = _historyPlot != null && _historyPlot.IsHistoryQueryBusy();
                }
                catch
                {
                    busy = false;
                }
                if (!busy)
                    SetHistoryQueryControlsEnabled(true);
                _historyButtonActionInProgress = false;
            }
        }

        /// <summary>
        /// Builds the history tab once the form's handle exists. Because it returns as soon as
        /// _historyPlot is set, the handlers and the plot manager below are created only once per
        /// form.
        /// </summary>
        void EnsureHistoryUi()
        {
            if (_isClosing || this.IsDisposed || this.Disposing) return;
            if (!this.IsHandleCreated) return;
            if (_historyPlot != null) return;
            var swUi = System.Diagnostics.Stopwatch.StartNew();

            // HISTORYタブの余白を除去
            try
            {
                var panelHost = this.TabHistory;
                panelHost.Padding = System.Windows.Forms.Padding.Empty;
            }
            catch
            {
            }


            var topBar = this.panelHistoryTopBar;
            var flow = this.flowLayoutPanelHistory;
            // The tooltip, lamp and view-sync timer are set up before the plot manager is created,
            // and the elapsed time is logged.
            InitializeHistoryUiSupport();
            try
            {
                Klog.Info($"[HistoryInit] UI support initialized. elapsedMs={swUi.ElapsedMilliseconds}", nameof(EnsureHistoryUi));
            }
            catch
            {
            }

            var pickerTime = dateTimePickerHistoryTime;

            // 横ドラッグ時: 差分取得（ロード済みデータに対して未ロード区間だけ取得）
            Func<double, double, bool, Task> loadRangeAsync = async (fromSec, toSec, pan) => await LoadHistoryByTimeRangeAsync(fromSec, toSec, pan);

            // applyボタン: 指定日時で再ロード
            Func<Task> runApplyAsync = async () =>
            {
                await RunHistoryApplyAsync(loadRangeAsync);
            };
            // Kept in _historyRunApplyAsync. Unlike the click handler, calling it skips
            // RunHistoryButtonActionAsync's busy checks and control disabling.
            _historyRunApplyAsync = runApplyAsync;

            applyButton.Click += async (s, e) =>
            {
                // Every click goes through the wrapper, so a click during a running query is
                // ignored rather than queued.
                await RunHistoryButtonActionAsync("Apply", () => RunHistoryApplyAsync(loadRangeAsync));
            };

            // NOWボタン: 現在時刻に飛んで再ロード
            Func<Task> runNowAsync = async () =>
            {
                await RunHistoryNowAsync(loadRangeAsync);
            };
            nowButton.Click += async (s, e) =>
            {
                await RunHistoryButtonActionAsync("Now", () => RunHistoryNowAsync(loadRangeAsync));
            };

            // FWD/BWDボタン: 次/前の範囲へ移動して再ロード
            Func<Task> runFwdAsync = async () =>
            {
                // When the builder returns false nothing is loaded, but the wrapper's cleanup
                // still runs.
                if (!TryBuildHistoryNavigationRange(true, out double targetEndSec, out double windowSec))
                    return;
                await loadRangeAsync(targetEndSec - windowSec, targetEndSec, false);
            };
            fwdButton.Click += async (s, e) =>
            {
                await RunHistoryButtonActionAsync("Fwd", runFwdAsync);
            };

            // BWD steps back and, at the start of the selected file, rolls over to the previous file.
            bwdButton.Click += OnHistoryBwdClick;

            // onlineタブと同じCSVボタン（history描画域=シート全体をCSV出力）
            try
            {
                // Removing the handler before adding it keeps exactly one subscription if this
                // block runs more than once.
                buttonCSV.Click -= buttonCSV_Click;
                buttonCSV.Click += buttonCSV_Click;
                buttonCSV.Enabled = true;
            }
            catch
            {
            }

            // HISTORYタブに NativePlotHistory を実体化
            var hostForHistory = this.panelHistoryHost;
            // The plot manager exists only from here on; everything above that reads _historyPlot
            // sees null until this line.
            _historyPlot = new PlotPanelManager(hostForHistory, BufferCapacity, new NativePlotHistory(), instanceName: "history");
            try
            {
                UpdateHistoryStateStoragePolicy();
            }
            catch
            {
            }
            try
            {
                string selectedHistoryDb = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                // Merges online samples right away when the selected file is the DB the online
                // side uses.
                TrySyncHistoryFromOnlineIfSameDb(selectedHistoryDb, "HistoryInit");
            }
            catch
            {
            }
            // Histories panel: mouse down/up capture (same as Online panel info)
            try
            {
                var plot = _historyPlot?.Panel;
                if (plot != null)
                {
                    plot.RawMouseDown += (mx, my) =>
                    {
                    };
                    plot.RawMouseUp += (mx, my) =>
                    {
                    };
                }
            }
            catch
            {
            }

            // History end time provider (right edge of the cursor range)
            try
            {
                // Reports the cursor's right edge as the history end time. When the cursor range
                // is empty or reversed, it reports null.
                _historyPlot.SetHistoryEndTimeProvider(() =>
                {
                    try
                    {
                        if (_historyCursorT1Sec <= _historyCursorT0Sec)
                            return null;
                        double? endSec = _historyCursorT1Sec;
                        return endSec;
                    }
                    catch
                    {
                        return null;
                    }
                });
            }
            catch
            {
            }

            try
            {
                _historyStartupReady = true;
            }
            catch
            {
            }

            try
            {
                // The flag is set before any check, so this block runs at most once per form. When
                // the tab is hidden, only the pending flag is recorded.
                if (!_historyAutoNowTriggeredOnFirstEnter)
                {
                    _historyAutoNowTriggeredOnFirstEnter = true;

                    bool historyTabVisible = false;
                    try
                    {
                        // An exception while reading the tab state counts as the tab being hidden.
                        historyTabVisible = tabConPLC != null && tabConPLC.SelectedTab == TabHistory;
                    }
                    catch
                    {
                        historyTabVisible = false;
                    }

                    if (!historyTabVisible)
                    {
                        // 起動時は History タブ非表示なので保留し、タブ到達で実施する。
                        _historyAutoNowPendingUntilHistoryTabVisible = true;
                    }
                    else
                    {
                        TryInvokeOnUi(() => { EnsureHistoryUi(); });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restarts edge prefetching for panning. Any previous timer is disposed, its in-flight
        /// prefetch is cancelled and the in-flight view is cleared before a new 250 ms timer
        /// starts.
        /// </summary>
        void StartHistoryPanPrefetch()
        {
            try
            {
                if (_historyPanPrefetchTimer != null)
                {
                    try { _historyPanPrefetchTimer.Stop(); _historyPanPrefetchTimer.Dispose(); } catch { }
                    _historyPanPrefetchTimer = null;
                }
                try
                {
                    _historyPanPrefetchCts?.Cancel();
                }
                catch
                {
                }
                try
                {
                    _historyPanPrefetchCts?.Dispose();
                }
                catch
                {
                }
                _historyPanPrefetchCts = null;
                _historyPanPrefetchInFlightV0Sec = double.NaN;
                _historyPanPrefetchInFlightV1Sec = double.NaN;

                // The tick handler is an async lambda, and the WinForms timer keeps ticking while
                // it awaits. _historyPanPrefetchBusy therefore keeps only one prefetch running at
                // a time.
                _historyPanPrefetchTimer = new System.Windows.Forms.Timer { Interval = 250 };
                _historyPanPrefetchTimer.Tick += async (s, e) =>
                {
                    if (_isClosing || this.IsDisposed || this.Disposing) return;
                    if (!this.IsHandleCreated) return;
                    if (_historyPlot == null || !_historyPlot.IsInitialized) return;
                    if (_historyPlot.IsHistoryQueryBusy()) return;
                    // At most one prefetch may start per 1200 ms. The initial default timestamp
                    // lets the first one pass.
                    if ((DateTime.UtcNow - _historyPanPrefetchLastAtUtc).TotalMilliseconds < 1200) return;

                    // 履歴プロットの現在の表示範囲と読込済みデータ範囲を取得
                    bool okView = false;
                    bool okData = false;
                    double v0, v1;
                    try { okView = _historyPlot.TryGetViewRange(out v0, out v1); } catch { okView = false; v0 = 0; v1 = 0; }
                    double d0, d1;
                    try { okData = _historyPlot.TryGetVisibleDataRange(out d0, out d1); } catch { okData = false; d0 = 0; d1 = 0; }
                    if (!okView || !okData) return;
                    // Both ranges must be non-empty; NaN values fail these comparisons and end the
                    // tick.
                    if (!(v1 > v0) || !(d1 > d0)) return;

                    // Viewの移動方向(前方/後方)を前回との差分から推定する
                    if (!_historyPanViewInitialized)
                    {
                        // The first usable tick only records a baseline view. Movement can be
                        // measured from the next tick on.
                        _historyPanPrevV0Sec = v0;
                        _historyPanPrevV1Sec = v1;
                        _historyPanViewInitialized = true;
                        return;
                    }

                    // The change of each view edge since the previous tick; the baseline is then
                    // moved to the current view.
                    double dv0 = v0 - _historyPanPrevV0Sec;
                    double dv1 = v1 - _historyPanPrevV1Sec;
                    _historyPanPrevV0Sec = v0;
                    _historyPanPrevV1Sec = v1;

                    double viewSpan = Math.Max(1.0, v1 - v0);
                    // nearSec is 12% of the view span, clamped to 0.8..3 s. Examples: a 60 s span
                    // gives 3, a 10 s span gives 1.2, a 2 s span gives 0.8.
                    double nearSec = Math.Max(0.8, Math.Min(3.0, viewSpan * 0.12));
                    bool moved = Math.Abs(dv0) > 0.001 || Math.Abs(dv1) > 0.001;
                    // An edge is near when the view comes within nearSec of the loaded data there.
                    // A gap means the view reaches more than 1 ms past the loaded data.
                    bool needPast = v0 <= d0 + nearSec;
                    bool needFuture = v1 >= d1 - nearSec;
                    bool hasGap = v0 < d0 - 0.001 || v1 > d1 + 0.001;

                    // While a prefetch runs, no new one starts. If the view has moved since that
                    // prefetch began, or its view is unknown, it is cancelled so a later tick can
                    // start one for the new position.
                    if (_historyPanPrefetchBusy)
                    {
                        bool inflightViewKnown =
                            IsFiniteDouble(_historyPanPrefetchInFlightV0Sec) &&
                            IsFiniteDouble(_historyPanPrefetchInFlightV1Sec);
                        bool viewChangedSinceInFlight =
                            !inflightViewKnown ||
                            Math.Abs(v0 - _historyPanPrefetchInFlightV0Sec) > 0.001 ||
                            Math.Abs(v1 - _historyPanPrefetchInFlightV1Sec) > 0.001;
                        if (viewChangedSinceInFlight)
                        {
                            // ビューが移動したら処理中の先読みをキャンセルする
                            try { _historyPanPrefetchCts?.Cancel(); } catch { }
                        }
                        return;
                    }
                    if (moved)
                    {
                        // Any movement re-arms gap recovery, so a gap seen after the next stop
                        // gets its own retry.
                        _historyPanGapRecoveryTriedAtCurrentView = false;
                    }
                    else if (hasGap)
                    {
                        // ビュー未移動中のギャップは、同一ビューで一度だけ復帰ロードする。
                        if (_historyPanGapRecoveryTriedAtCurrentView) return;
                        _historyPanGapRecoveryTriedAtCurrentView = true;
                    }
                    if (!moved && !hasGap) return;           // 移動してギャップもない → 処理対象なし
                    if (!needPast && !needFuture && !hasGap) return; // 境界まで余裕あり + ギャップなし → 処理対象なし

                    // Viewの移動中は右端時刻をピッカーにプレビューする(実際の表示範囲は維持)
                    if (moved)
                    {
                        double rightEdgeSec = v1;
                        // Shows the view's right edge in the picker while moving; the plot's view
                        // itself is not changed.
                        try { UpdateHistoryDateTimePickersFromEndSec(rightEdgeSec, dv0); } catch { }
                    }

                    // 移動方向に応じて遡(過去)・未来(将来)どちらを先読みするか決定
                    // dv0 < 0 (左へ移動) → 過去側 / dv0 > 0 (右へ移動) → 未来側
                    bool movingLeft = dv0 < -0.001;
                    bool movingRight = dv0 > 0.001;
                    // The direction comes from the left edge only. A zoom-out that moves v0 left
                    // counts as moving left even though v1 moved right.
                    bool loadPast = needPast && movingLeft;
                    bool loadFuture = needFuture && movingRight;

                    // ギャップがある場合はギャップ側（なければ境界に近い側）をロード
                    if (hasGap)
                    {
                        // With a gap, the side that is missing data wins, the past side first. A
                        // gap on neither side falls back to whichever edge is near.
                        loadPast = (v0 < d0 - 0.001);
                        loadFuture = !loadPast && (v1 > d1 + 0.001);
                        if (!loadPast && !loadFuture)
                        {
                            loadPast = needPast;
                            loadFuture = !loadPast && needFuture;
                        }
                    }
                    if (!loadPast && !loadFuture) return;     // 方向不明かつギャップなし → 何もしない

                    // どちらも対象の場合は過去側を優先
                    if (loadPast && loadFuture) loadFuture = false;

                    // The busy flag is set before the await, so ticks that arrive during the
                    // prefetch go to the busy branch above.
                    _historyPanPrefetchBusy = true;
                    try
                    {
                        var token = CancellationToken.None;
                        try
                        {
                            // 古い先読みが新しい目標の後に反映されないよう、直前の先読みをキャンセルする。
                            try { _historyPanPrefetchCts?.Cancel(); } catch { }
                            try { _historyPanPrefetchCts?.Dispose(); } catch { }
                            // If creating the new source fails, the prefetch runs with
                            // CancellationToken.None and cannot be cancelled.
                            _historyPanPrefetchCts = new CancellationTokenSource();
                            token = _historyPanPrefetchCts.Token;
                        }
                        catch
                        {
                            token = CancellationToken.None;
                        }
                        // The view at launch is recorded so later ticks can tell whether the user
                        // has moved away from it.
                        _historyPanPrefetchInFlightV0Sec = v0;
                        _historyPanPrefetchInFlightV1Sec = v1;
                        _historyPanPrefetchLastAtUtc = DateTime.UtcNow;

                        // ConfigureAwait(true) resumes on the UI thread, so the finally block and
                        // later ticks touch these fields from one thread.
                        await PrefetchHistoryByPanEdgeAsync(loadPast, viewSpan, d0, d1, v0, v1, token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                        // 先読みのキャンセルは障害ではない
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Clearing the in-flight view and the busy flag on every exit lets the
                        // next tick start a prefetch.
                        _historyPanPrefetchInFlightV0Sec = double.NaN;
                        _historyPanPrefetchInFlightV1Sec = double.NaN;
                        _historyPanPrefetchBusy = false;
                    }
                };
                _historyPanPrefetchTimer.Start();
            }
            catch
            {
            }
        }

        // PAN中に右端時刻を時刻ピッカーへ反映する
        void UpdateHistoryDateTimePickersFromEndSec(double endSec, double moveDeltaSec)
        {
            try
            {
                // Non-finite input is ignored. A focused picker is left alone so the user's typing
                // is not overwritten.
                if (!IsFiniteDouble(endSec)) return;
                try
                {
                    if (dateTimePickerHistoryTime != null && (dateTimePickerHistoryTime.Focused || dateTimePickerHistoryTime.ContainsFocus))
                        return;
                }
                catch
                {
                }

                // The first call, or one after the stored value became invalid, only seeds the
                // last shown end and is not clamped.
                if (!_historyPanPickerInitialized || !IsFiniteDouble(_historyPanLastPickerEndSec))
                {
                    _historyPanLastPickerEndSec = endSec;
                    _historyPanPickerInitialized = true;
                }
                else
                {
                    // 移動方向に応じて単調に更新する
                    if (moveDeltaSec > 1e-3)
                    {
                        // 右ドラッグ: 右端時刻は前に向かって単調増加
                        if (endSec < _historyPanLastPickerEndSec) endSec = _historyPanLastPickerEndSec;
                    }
                    else if (moveDeltaSec < -1e-3)
                    {
                        // 左ドラッグ: 右端時刻は古い向きに単調減少
                        if (endSec > _historyPanLastPickerEndSec) endSec = _historyPanLastPickerEndSec;
                    }
                }

                var dtOffset = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(endSec * 1000.0));
                var local = dtOffset.LocalDateTime;

                // pickerの日付は選択中のDBから再取得する（手動で別DBへ切替えた場合の追従用）
                try
                {
                    // Keeps the selected DB's date and takes only the time of day from endSec.
                    if (TryGetSelectedDbDate(out var selectedDate))
                    {
                        local = new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, local.Hour, local.Minute, local.Second);
                    }
                }
                catch
                {
                }

                dateTimePickerHistoryTime.Value = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, local.Second);
                // The clamped end is stored, so the next call compares against what the picker
                // actually shows.
                _historyPanLastPickerEndSec = endSec;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the 150 ms view-sync timer only once; later calls return at the null check.
        /// </summary>
        void EnsureHistoryViewTimeSyncTimer()
        {
            try
            {
                if (_historyViewTimeSyncTimer != null) return;
                _historyViewTimeSyncTimer = new System.Windows.Forms.Timer { Interval = 150 };
                _historyViewTimeSyncTimer.Tick += (s, e) =>
                {
                    try
                    {
                        SyncHistoryTimePickerWithPlotRightEdge();
                    }
                    catch
                    {
                    }
                };
                _historyViewTimeSyncTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on each 150 ms tick. It classifies the view change since the last tick as a pan or
        /// a zoom, may start APPLY through the pan helpers when no mouse button is pressed, and
        /// then copies the view's right edge into the picker.
        /// </summary>
        void SyncHistoryTimePickerWithPlotRightEdge()
        {
            // The re-entrancy guard is cleared in the finally block on every exit, including the
            // early returns below.
            if (_historyViewTimeSyncBusy) return;
            _historyViewTimeSyncBusy = true;
            try
            {
                if (_isClosing || this.IsDisposed || this.Disposing) return;
                if (!this.IsHandleCreated) return;
                if (tabConPLC == null || tabConPLC.SelectedTab != TabHistory) return;
                if (_historyPlot == null || !_historyPlot.IsInitialized) return;
                bool historyQueryBusy = false;
                try { historyQueryBusy = _historyPlot.IsHistoryQueryBusy(); } catch { historyQueryBusy = false; }
                if (historyQueryBusy) return;
                // Skips the tick within 700 ms of a button query, so the query's own view change
                // is not read as a pan.
                if ((DateTime.UtcNow - _historyExplicitQueryLastAtUtc).TotalMilliseconds < 700.0) return;
                bool okView = false;
                double v0, v1;
                try { okView = _historyPlot.TryGetViewRange(out v0, out v1); } catch { okView = false; v0 = 0; v1 = 0; }
                if (!okView || !IsFiniteDouble(v0) || !IsFiniteDouble(v1) || v1 <= v0) return;

                // スパンがほぼ一定の変化は左右移動（PAN/ホイール）、スパンが広がったものはズーム
                bool looksLikePan = false;
                bool looksLikeZoom = false;
                try
                {
                    if (_historyViewSyncPrevValid &&
                        IsFiniteDouble(_historyViewSyncPrevV0Sec) &&
                        IsFiniteDouble(_historyViewSyncPrevV1Sec) &&
                        _historyViewSyncPrevV1Sec > _historyViewSyncPrevV0Sec)
                    {
                        // Example: previous view 0..60, current 10..70. The span difference is 0,
                        // within 1.2, and both edges moved 10, so it is a pan. A current view of
                        // -10..80 has span 90 > 61.2, so it is a zoom. A narrower view counts as
                        // neither.
                        double prevSpan = _historyViewSyncPrevV1Sec - _historyViewSyncPrevV0Sec;
                        double curSpan = v1 - v0;
                        double spanDiff = Math.Abs(curSpan - prevSpan);
                        double spanEps = Math.Max(0.02, prevSpan * 0.02);           // 2%以下の変化はスパン一定とみなす
                        double deltaV0 = v0 - _historyViewSyncPrevV0Sec;
                        double deltaV1 = v1 - _historyViewSyncPrevV1Sec;
                        double edgeShiftDiff = Math.Abs(deltaV0 - deltaV1);
                        double shiftEps = Math.Max(0.02, curSpan * 0.02);
                        bool viewMoved = Math.Abs(deltaV0) > 0.0005 || Math.Abs(deltaV1) > 0.0005;

                        // 両端がほぼ同じ量だけ動いた場合はPAN、スパンが増加した場合はズーム
                        looksLikePan = viewMoved && spanDiff <= spanEps && edgeShiftDiff <= shiftEps;
                        looksLikeZoom = viewMoved && (curSpan > prevSpan + spanEps);
                    }
                }
                catch
                {
                }
                // The baseline is updated on every tick that reaches this line, so each
                // classification covers only one tick interval.
                _historyViewSyncPrevV0Sec = v0;
                _historyViewSyncPrevV1Sec = v1;
                _historyViewSyncPrevValid = true;

                // マウスボタン押下中は APPLY を実行しない。
                bool mouseBusy = false;
                try
                {
                    // Any pressed mouse button means a drag may still be in progress, so both
                    // APPLY paths wait for a later tick.
                    mouseBusy =
                        (Control.MouseButtons & (MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle | MouseButtons.XButton1 | MouseButtons.XButton2)) != MouseButtons.None;
                }
                catch
                {
                    mouseBusy = false;
                }
                if (!mouseBusy)
                {
                    // プロット側のPAN変化フラグを優先し、なければマウス解放時の判定を使う
                    bool consumedPanByFlag = false;
                    try
                    {
                        // Reading the plot's pan flag clears it. If this tick's change looks like
                        // neither a pan nor a zoom, the flag is used up without running APPLY.
                        if (_historyPlot.TryGetAndClearPanChanged(out double panV0, out double panV1) &&
                            IsFiniteDouble(panV0) && IsFiniteDouble(panV1) && panV1 > panV0)
                        {
                            consumedPanByFlag = true;
                            // APPLY uses the flag's right edge with the current view width.
                            if (looksLikePan || looksLikeZoom)
                                TryRunApplyFromPan(panV1, v1 - v0);
                        }
                    }
                    catch
                    {
                    }
                    if (!consumedPanByFlag)
                    {
                        // Without a pan flag, the mouse-down snapshot path decides whether APPLY
                        // runs.
                        try { TryRunApplyOnPanMouseRelease(false); } catch { }
                    }
                }
                try
                {
                    // The focus check comes after the APPLY logic, so a focused picker blocks only
                    // the picker write.
                    if (dateTimePickerHistoryTime != null && (dateTimePickerHistoryTime.Focused || dateTimePickerHistoryTime.ContainsFocus))
                        return;
                }
                catch
                {
                }
                double endSec = v1;
                var dtOffset = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(endSec * 1000.0));
                var local = dtOffset.LocalDateTime;
                try
                {
                    if (TryGetSelectedDbDate(out var selectedDate))
                    {
                        local = new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, local.Hour, local.Minute, local.Second);
                    }
                }
                catch
                {
                }
                var newValue = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, local.Second);
                try
                {
                    // The picker is written only when its value differs.
                    if (dateTimePickerHistoryTime.Value != newValue)
                    {
                        dateTimePickerHistoryTime.Value = newValue;
                    }
                }
                catch
                {
                }
                // Syncs the pan preview state, so clamping in
                // UpdateHistoryDateTimePickersFromEndSec starts from this value.
                _historyPanLastPickerEndSec = endSec;
                _historyPanPickerInitialized = true;
            }
            catch
            {
            }
            finally
            {
                _historyViewTimeSyncBusy = false;
            }
        }

        /// <summary>
        /// Runs APPLY once after a drag that began with a recorded mouse-down view. Unless
        /// forceRelease is set, it does nothing while the left button is held.
        /// </summary>
        void TryRunApplyOnPanMouseRelease(bool forceRelease)
        {
            try
            {
                // Without a valid mouse-down snapshot there is nothing to compare against.
                if (!_historyPanMouseDownViewValid) return;
                if (_historyPlot == null) return;

                // forceRelease 以外では左ボタン押下中は実行しない
                if (!forceRelease)
                {
                    try
                    {
                        // The snapshot is kept while the button is held, so a later call can still
                        // act on it.
                        if ((Control.MouseButtons & MouseButtons.Left) == MouseButtons.Left)
                            return;
                    }
                    catch
                    {
                    }
                }

                bool okView = false;
                double v0, v1;
                try { okView = _historyPlot.TryGetViewRange(out v0, out v1); } catch { okView = false; v0 = 0; v1 = 0; }
                // An unreadable or empty view drops the snapshot.
                if (!okView || !IsFiniteDouble(v0) || !IsFiniteDouble(v1) || v1 <= v0)
                {
                    _historyPanMouseDownViewValid = false;
                    return;
                }

                // 表示範囲が変化したか
                bool viewChanged =
                    Math.Abs(v0 - _historyPanMouseDownV0Sec) > 0.001 ||
                    Math.Abs(v1 - _historyPanMouseDownV1Sec) > 0.001;

                // The snapshot is cleared once it has been compared, so a single drag triggers at
                // most one APPLY.
                _historyPanMouseDownViewValid = false;
                if (!viewChanged) return;

                // 幅が縮小した場合（ズームイン）は実行しない
                try
                {
                    // A zoom-in is skipped. Example: mouse-down span 60 gives eps 1.2, and a
                    // current span of 50 gives 51.2 < 60, so no APPLY. Otherwise APPLY runs with
                    // the current right edge and the span recorded at mouse down.
                    double prevSpan = _historyPanMouseDownV1Sec - _historyPanMouseDownV0Sec;
                    double curSpan = v1 - v0;
                    if (prevSpan > 0 && curSpan > 0)
                    {
                        double spanEps = Math.Max(0.02, prevSpan * 0.02);   // 2% 幅の変化だけがズーム
                        if (curSpan + spanEps < prevSpan)
                            return;
                    }
                }
                catch
                {
                }

                // 確定した右端時刻とマウス押下時の幅で APPLY を実行する。
                TryRunApplyFromPan(v1, _historyPanMouseDownSpanSec);
            }
            catch
            {
                // Any failure also drops the snapshot, so a stale drag cannot trigger APPLY later.
                _historyPanMouseDownViewValid = false;
            }
        }
    }
}
