using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SydeFen
{
    // -------------------------------------------------------
    // Form 本体
    // -------------------------------------------------------
    public partial class FormMain : Form
    {
        private async Task RunBackwardNavigationAsync()
        {
            try
            {
                bool historyDbSelectionChanged = false;
                if (!TryEnsureHistoryDbSelectionForBwd(out historyDbSelectionChanged))
                {
                    try { SetHistoryStatusText("No history DB file.", Color.DimGray); } catch { }
                    return;
                }

                if (!historyDbSelectionChanged)
                    _historyMetaReloadPending = false;

                double targetEndSec, defaultWindowSec;
                if (!TryBuildHistoryNavigationRange(forward: false, out targetEndSec, out defaultWindowSec))
                    return;

                // Loads the window that ends at the stepped end, e.g. targetEndSec 1000 with a
                // 300 s window fetches 700 to 1000.
                await FetchHistoryRangeIntoPaneAsync(targetEndSec - defaultWindowSec, targetEndSec, preferForward: false);

                try
                {
                    // The fetch is awaited, so the form may have started closing or lost its
                    // handle meanwhile; nothing after this touches the UI then.
                    if (_isClosing || IsDisposed || Disposing || !IsHandleCreated)
                        return;

                    // Check if we're at or before the selected DB start by coverage/name, not by old GUI range text.
                    bool likelyAtBeginning = false;
                    try
                    {
                        // The check uses the new window's end, 1000 in the example: a window that
                        // still reaches the file's first record is shown, and the next BWD moves on.
                        likelyAtBeginning = TryIsAtOrBeforeSelectedHistoryDbStart(targetEndSec);
                    }
                    catch { likelyAtBeginning = false; }

                    // Fallback for SQL builds where the exact coverage query fails but the status remains No data / No active SQL.
                    if (!likelyAtBeginning)
                    {
                        try
                        {
                            likelyAtBeginning = IsHistoryStatusNoDataOrNoActive(false);
                        }
                        catch { likelyAtBeginning = false; }
                    }

                    if (likelyAtBeginning)
                    {
                        // Use global DB navigation, not the current pane's navigation.
                        if (!TryAcquireHistoryFileSwitchGate())
                            return;

                        string prevDbKey;
                        bool prevDbMoved;
                        if (TrySelectPreviousHistoryDbFileGlobal(out prevDbKey, out prevDbMoved))
                        {
                            // A successful selection that did not move to a different file clears
                            // any pending metadata reload.
                            if (!prevDbMoved)
                                _historyMetaReloadPending = false;

                            // Get the last record time from the previous BIN file.
                            double lastRecordTimeSec;
                            bool hasLiveTail = false;
                            try
                            {
                                hasLiveTail = TryGetLastRecordTimeSecFromBinFile(prevDbKey, out lastRecordTimeSec);
                            }
                            catch
                            {
                                hasLiveTail = false;
                                lastRecordTimeSec = double.NaN;
                            }

                            // NaN or infinity from the tail read is treated the same as a failed
                            // read.
                            if (!hasLiveTail || !IsFiniteDouble(lastRecordTimeSec))
                            {
                                // Fallback: use file modification time
                                try
                                {
                                    var fi = new FileInfo(prevDbKey);
                                    // A missing file falls back to the current local time, which
                                    // still yields a window ending now.
                                    var lastWriteTime = fi.Exists ? fi.LastWriteTime : DateTime.Now;
                                    // LastWriteTime is local time; marking it Local gives the
                                    // right UTC offset before converting to Unix seconds with
                                    // millisecond precision.
                                    lastRecordTimeSec = new DateTimeOffset(
                                        DateTime.SpecifyKind(lastWriteTime, DateTimeKind.Local)
                                    ).ToUnixTimeMilliseconds() * 0.001;
                                }
                                catch
                                {
                                    lastRecordTimeSec = DateTimeOffset.Now.ToUnixTimeMilliseconds() * 0.001;
                                }
                            }

                            // Query the last defaultWindowSec seconds of the previous DB
                            double prevDbWindowSec = defaultWindowSec;
                            // A non-positive or non-finite window is replaced by searchWindowSize
                            // clamped to the range from HistoryMinWindowSec to
                            // HistoryMaxWindowSec.
                            if (!IsFiniteDouble(prevDbWindowSec) || prevDbWindowSec <= 0) prevDbWindowSec = Math.Min(HistoryMaxWindowSec, Math.Max(HistoryMinWindowSec, searchWindowSize));

                            await FetchHistoryRangeIntoPaneAsync(lastRecordTimeSec - prevDbWindowSec, lastRecordTimeSec, preferForward: false);
                        }
                    }
                }
                catch { }

                // Reached even when the beginning check or the file switch failed, because that
                // block swallows its own exceptions.
                historyBackfillEnabled = true;
            }
            catch { }
        }

        /// <summary>
        /// async void is an event handler, so every exception is caught here; otherwise it would
        /// surface on the UI thread.
        /// </summary>
        private async void OnHistoryBwdClick(object s, EventArgs e)
        {
            // BWD は通常の past 範囲 Graph 取得だけを行う。
            try
            {
                if (ShouldIgnoreFwdBwdClickNow()) return;

                await RunHistoryButtonActionAsync("BWD", async () =>
                {
                    await RunBackwardNavigationAsync();
                });
            }
            catch { }
        }
    }
}
