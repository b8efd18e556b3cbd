/*
 * Restores saved ListView column widths once per data load and stops as soon as the user resizes a
 * column. The caller attaches a ListView, which subscribes to ColumnWidthChanged, and stores the
 * saved headers and widths with SetSaved. It then calls ApplyIfAvailable after filling items;
 * ResetForNewLoad re-arms it for the next load. Widths are applied by header name through
 * ColumnSizer.Apply, or by position when only widths were saved. While widths are applied, the
 * flags make OnColumnWidthChanged ignore the resulting events, so only later changes count as user
 * resizes and invoke the callback.
 */
using System;
using System.Linq;

namespace LibListViewDataGridColumnSizer
{
    internal sealed class ListViewColumnRestorer
    {
        private System.Windows.Forms.ListView _lv;
        private string[] _savedHeaders;
        private int[] _savedWidths;

        private bool _appliedOnce;       // 一度適用したら以後は流さない（保険）
        private bool _applying;          // 適用中（イベント転送を抑止したい場合に使用）
        private bool _suppressEvent;     // 念のため保険
        private bool _userResized;       // ユーザーが列幅を触ったら true
        /// <summary>
        /// Optional callback run after each user resize; exceptions from it are swallowed.
        /// </summary>
        private Action _onUserWidthChanged;

        public void Attach(System.Windows.Forms.ListView listView, Action onUserWidthChanged = null)
        {
            // Unsubscribes from the previous ListView first, so reattaching never leaves the
            // handler on two controls or twice on one.
            if (_lv != null)
            {
                try
                {
                    _lv.ColumnWidthChanged -=
                        new System.Windows.Forms.ColumnWidthChangedEventHandler(OnColumnWidthChanged);
                }
                catch { }
            }

            _lv = listView;
            _onUserWidthChanged = onUserWidthChanged;

            if (_lv != null)
            {
                try
                {
                    _lv.ColumnWidthChanged +=
                        new System.Windows.Forms.ColumnWidthChangedEventHandler(OnColumnWidthChanged);
                }
                catch { }
            }
        }

        /// <summary>
        /// Clears only the flags; the saved arrays and the attached ListView stay, so the same
        /// widths can be applied again after the next load.
        /// </summary>
        public void ResetForNewLoad()
        {
            _appliedOnce = false;
            _userResized = false;
        }

        public void SetSaved(string[] headers, int[] widths)
        {
            // Copies the arrays so later changes by the caller do not alter what is restored; null
            // or empty arrays are stored as null.
            _savedHeaders = (headers != null && headers.Length != 0) ? headers.ToArray() : null;
            _savedWidths  = (widths  != null && widths.Length  != 0) ? widths.ToArray()  : null;
}

        /// <summary>
        /// アイテム格納後に呼ぶ：初回だけ、ヘッダー名ベースで保存値を適用。
        /// </summary>
        public void ApplyIfAvailable()
        {
            if (_lv == null) return;
            if (_appliedOnce) return;
            // A user resize since the last reset wins over saved widths.
            if (_userResized) return;   // 既にユーザー操作/適用済みなら何もしない

            // ハンドル未作成だと BeginInvoke が落ちる事があるので条件付き
            bool hasHeader = _savedHeaders != null && _savedHeaders.Length != 0;
            bool hasWidths = _savedWidths != null && _savedWidths.Length != 0;
            // With nothing saved the call returns and _appliedOnce stays false, so a later
            // SetSaved plus call can still apply.
            if (!hasHeader && !hasWidths) return;

            try
            {
                // ハンドルが作られている場合のみ UIスレッドへ
                if (_lv.IsHandleCreated)
                {
                    // With a handle the work is queued to the UI thread and this call returns
                    // before widths change. The flags are checked again inside, because a user
                    // resize or another queued apply may run first.
                    _lv.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        if (_lv == null || _lv.IsDisposed) return;
                        if (_appliedOnce) return;   // 二重適用防止
                        if (_userResized) return;   // 既にユーザー操作/適用済みなら何もしない

                        _applying = true;
                        _suppressEvent = true;

                        // BeginUpdate and EndUpdate batch the column changes into one redraw.
                        _lv.BeginUpdate();
                        try
                        {
                            if (hasHeader)
                            {
                                LibListViewDataGridColumnSizer.ColumnSizer.Apply(
                                    _lv,
                                    _savedHeaders,
                                    _savedWidths,
                                    true);
                            }
                            else if (hasWidths)
                            {
                                // 念のため、配列だけあるケースも復元しておく
                                int nn = Math.Min(_lv.Columns.Count, _savedWidths.Length);
                                // Positional restore: saved widths {100,50,80} on a two-column
                                // view set column 0 to 100 and column 1 to 50, and 80 is ignored.
                                for (int i = 0; i < nn; i++)
                                {
                                    try { _lv.Columns[i].Width = Math.Max(0, _savedWidths[i]); } catch { }
                                }
                            }

                            // Set even if some columns failed, so a partial restore is not retried
                            // until ResetForNewLoad.
                            _appliedOnce = true;
                        }
                        finally
                        {
                            try { _lv.EndUpdate(); } catch { }
                            // Cleared in finally so that, even after an exception, later width
                            // events still count as user resizes.
                            _suppressEvent = false;
                            _applying = false;
                        }
                    }));
                }
                else
                {
                    // Without a handle the same steps run synchronously on the calling thread.
                    if (_lv.IsDisposed) return;

                    _applying = true;
                    _suppressEvent = true;

                    _lv.BeginUpdate();
                    try
                    {
                        if (hasHeader)
                        {
                            LibListViewDataGridColumnSizer.ColumnSizer.Apply(
                                _lv,
                                _savedHeaders,
                                _savedWidths,
                                true);
                        }
                        else if (hasWidths)
                        {
                            int nn = Math.Min(_lv.Columns.Count, _savedWidths.Length);
                            for (int i = 0; i < nn; i++)
                            {
                                try { _lv.Columns[i].Width = Math.Max(0, _savedWidths[i]); } catch { }
                            }
                        }

                        _appliedOnce = true;
                    }
                    finally
                    {
                        try { _lv.EndUpdate(); } catch { }
                        _suppressEvent = false;
                        _applying = false;
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        private void OnColumnWidthChanged(
            object sender,
            System.Windows.Forms.ColumnWidthChangedEventArgs e)
        {
            // Width events raised while ApplyIfAvailable sets widths arrive with these flags set
            // and are ignored.
            if (_suppressEvent) return;  // 適用中は無視
            if (_applying) return;

            // Once set, every later ApplyIfAvailable returns early until ResetForNewLoad.
            _userResized = true;        // ユーザーが触った
            try { _onUserWidthChanged?.Invoke(); } catch { }
        }

    }
}
