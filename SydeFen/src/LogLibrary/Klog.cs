/*
 * Keeps an in-memory log of timestamped entries, trimming the oldest once more than 100 are
 * stored, and shows it in a WinForms text box. Info, Warning and Error prefix the caller's member
 * name, append under a lock on the list, trim and raise LogUpdatedEvent. Viewer builds a button
 * bar and text box inside a given container and subscribes to that event. It rewrites the whole
 * text from GetLog on each update, moved to the UI thread. Its pause button stops those refreshes
 * for ten seconds, after which the full log is shown again. DumpByteArryLog writes a byte array as
 * three Info lines: quoted characters, hex and decimal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Drawing;

namespace LogLibrary
{
    // Klog はログ管理クラス
    static class Klog
    {
        /// <summary>
        /// Shared by all threads; Add, Clear, RemoveAt and GetLog's enumeration each lock on the
        /// list itself.
        /// </summary>
        private static readonly List<LogClass> logList = new List<LogClass>();

        public static void Info(string message, [CallerMemberName] string memberName = null)
        {
            // CallerMemberName fills memberName with the calling method, so Info("started") called
            // from Load stores "Load: started". A null or empty member name leaves the message
            // bare.
            string log_message = string.IsNullOrEmpty(memberName) ? message : $"{memberName}: {message}";
            lock (logList)
            {
                logList.Add(new LogClass { logDate = DateTime.Now, logType = LogClass.LogEnum.Info, logMessage = log_message });
            }
            // Trimming and the update event happen outside the lock above.
            RemoveFirstLog();
        }

        public static void Warning(string message, [CallerMemberName] string memberName = null)
        {
            string log_message = string.IsNullOrEmpty(memberName) ? message : $"{memberName}: {message}";
            lock (logList)
            {
                logList.Add(new LogClass { logDate = DateTime.Now, logType = LogClass.LogEnum.Warning, logMessage = log_message });
            }
            RemoveFirstLog();
        }

        public static void Error(string message, [CallerMemberName] string memberName = null)
        {
            string log_message = string.IsNullOrEmpty(memberName) ? message : $"{memberName}: {message}";
            lock (logList)
            {
                logList.Add(new LogClass { logDate = DateTime.Now, logType = LogClass.LogEnum.Error, logMessage = log_message });
            }
            RemoveFirstLog();
        }

        /// <summary>
        /// Builds one line per entry, oldest first: timestamp, type name and message separated by
        /// spaces. Building under the lock gives a consistent snapshot.
        /// </summary>
        public static string GetLog()
        {
            var stringBuilder = new StringBuilder();
            lock (logList)
            {
                foreach (var log in logList)
                {
                    stringBuilder.AppendLine($"{log.logDate:yyyy-MM-dd HH:mm:ss} {log.logType} {log.logMessage}");
                }
            }
            return stringBuilder.ToString();
        }

        private static void RemoveFirstLog()
        {
            // One entry is dropped per call, which matches the one entry each logging call adds:
            // the 101st entry removes the first, leaving 100.
            if (logList.Count > 100)
            {
                lock (logList)
                {
                    logList.RemoveAt(0);
                }
            }
            // Raised on every call, even without a removal, on the thread that logged.
            RaisLogUpdateEvent();
        }
        public sealed class Viewer : IDisposable
        {
            private readonly Control _container;
            private readonly FlowLayoutPanel _flowLayoutPanel;
            private readonly Panel _topPanel;
            private readonly Button _btnClearLog;
            private readonly Button _btnPause;
            private readonly TextBox _textBox;
            private readonly Timer _pauseTimer;
            private bool _paused;

            public Viewer(Control container)
            {
                _container = container ?? throw new ArgumentNullException(nameof(container));

                // tabcontrol 未表示前の作成は OK だが、表示前に一旦レイアウトを止めて一括適用する

                try { _container.SuspendLayout(); } catch { /* ignore */ }

                // FlowLayoutPanel を作成して、container の Controls に登録する
                _flowLayoutPanel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown,
                    AutoScroll = true,
                    WrapContents = false
                };
                // The flow panel fills the container and stacks the button bar above the text box
                // top-down, without wrapping.
                _container.Controls.Add(_flowLayoutPanel);

                // 上部パネル（ボタンを置く） 
                _topPanel = new Panel
                {
                    Height = 40,
                    Width = _container.Width - 20,
                    Margin = new Padding(0, 0, 0, 0)
                };

                // Clear ボタン
                _btnClearLog = new Button
                {
                    Text = SydeFen.Properties.Resources.ClearLogText,
                    Width = 80,
                    Height = 24,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left,
                    UseVisualStyleBackColor = true,
                    Margin = new Padding(0, 0, 0, 20) // ボタン側にも余白を追加
                };
                _btnClearLog.Top = 4;
                _btnClearLog.Left = 8;
                _btnClearLog.Click += (s, e) => Klog.ClearLog(); // 日志をクリア
                _topPanel.Controls.Add(_btnClearLog); // ボタンを上部パネルに追加

                // Pause/Resume ボタン
                _btnPause = new Button
                {
                    Text = SydeFen.Properties.Resources.PauseText,
                    Width = 80,
                    Height = 24,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    UseVisualStyleBackColor = true,
                    Margin = new Padding(0, 0, 0, 20) // ボタン側にも余白を追加
                };
                _btnPause.Top = 4;
                // Right-aligns Pause by placing it 8 px from the panel's right edge at the panel's
                // current width.
                _btnPause.Left = _topPanel.ClientSize.Width - _btnPause.Width - 8;
                _btnPause.Click += OnPauseClick;
                _topPanel.Controls.Add(_btnPause); // ボタンを上部パネルに追加

                // 上部パネルの幅を wy_tab_01_log の幅に合わせて調整
                _topPanel.Width = _container.ClientSize.Width - 50;

                _flowLayoutPanel.Controls.Add(_topPanel);  //FlowLayoutPanel にボタンを含む上部パネルを追加

                // ログ表示用 TextBox（下にボタン分の余白を確保）
                _textBox = new TextBox
                {
                    Multiline = true,
                    Width = _container.ClientSize.Width - 40,
                    Height = _container.ClientSize.Height,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false
                };

                _flowLayoutPanel.Controls.Add(_textBox); // FlowLayoutPanel に TextBox を追加

                // レイアウトを確実に反映させる
                _flowLayoutPanel.PerformLayout();

                // On each resize both children take the panel width minus padding and 30 px, at
                // least 100. The text box takes the remaining height minus 35, at least 55. A
                // 600x400 panel without padding gives 570 wide and 400-40-35 = 325 high.
                _container.Resize += (s, e) =>
                {
                    int availableWidth = _flowLayoutPanel.ClientSize.Width
                                         - _flowLayoutPanel.Padding.Left
                                         - _flowLayoutPanel.Padding.Right
                                         - 30;

                    _topPanel.Width = Math.Max(100, availableWidth);
                    _textBox.Width = Math.Max(100, availableWidth);
                    _textBox.Height = Math.Max(55, _flowLayoutPanel.ClientSize.Height - _topPanel.Height - 35);

                    _flowLayoutPanel.PerformLayout();
                };

                // TextBox の最初のテキストをキャプチャして、表示前に再設定する
                try
                {
                    // Reloads the log when the text box handle is created, so entries logged
                    // between construction and first display appear.
                    _textBox.HandleCreated += (s, e) =>
                    {
                        try { SafeSetText(Klog.GetLog()); } catch { }
                    };
                }
                catch { }

                try { _container.ResumeLayout(true); } catch { }

                // 一時停止解除用タイマー
                _pauseTimer = new Timer
                {
                    Interval = 10000 // 10秒
                };
                // The timer is started only by OnPauseClick, and its first tick ends the pause.
                _pauseTimer.Tick += OnPauseTimerTick;

                // Container の Controls に FlowLayoutPanel を追加した後に、ログ更新イベントを購読
                Klog.LogUpdatedEvent += OnLogUpdated;
                // 初期ログ表示（安全に UI スレッドへ）
                SafeSetText(Klog.GetLog());
            }
            private void OnPauseClick(object sender, EventArgs e)
            {
                // A click during a pause is ignored, so the ten seconds are not extended.
                if (_paused) return;   // 一時停止中（10秒間）はイベントを無視

                _paused = true;

                // ボタン表示を「一時停止中」に変更
                try
                {
                    _btnPause.Text = SydeFen.Properties.Resources.PausedText;
                    // Uses a fixed highlight color; UseVisualStyleBackColor is turned off so
                    // BackColor is actually shown.
                    _btnPause.BackColor = Color.FromArgb(0xFF, 0xA5, 0x00);
                    _btnPause.ForeColor = Color.White;
                    _btnPause.UseVisualStyleBackColor = false;
                }
                catch { }

                // 10秒タイマー開始
                try
                {
                    // Stop then Start restarts the countdown from the full interval.
                    _pauseTimer.Stop();
                    _pauseTimer.Start();
                }
                catch { }
            }
            /// <summary>
            /// Stops the timer so it fires only once per pause, restores the button text and
            /// rereads the whole log, picking up anything logged meanwhile.
            /// </summary>
            private void OnPauseTimerTick(object sender, EventArgs e)
            {
                try { _pauseTimer.Stop(); } catch { }

                _paused = false;

                // ボタン表示を元に戻す
                try
                {
                    _btnPause.Text = SydeFen.Properties.Resources.PauseText;
                    _btnPause.UseVisualStyleBackColor = true;
                    _btnPause.ForeColor = SystemColors.ControlText;
                }
                catch { }

                // 最新ログを反映
                SafeSetText(Klog.GetLog());
            }
            /// <summary>
            /// Runs on whichever thread logged, so the update goes through SafeSetText. Updates
            /// during a pause are dropped, not queued; the next refresh rereads everything.
            /// </summary>
            private void OnLogUpdated(object sender, EventArgs e)
            {
                if (_paused) return; // ポーズ中は更新しない

                SafeSetText(Klog.GetLog());
            }

            private void SafeSetText(string text)
            {
                if (_textBox == null || _textBox.IsDisposed) return;

                try
                {
                    // From another thread the text is set later via BeginInvoke and checked again
                    // for disposal on the UI thread.
                    if (_textBox.InvokeRequired)
                    {
                        _textBox.BeginInvoke((MethodInvoker)(() =>
                        {
                            try { if (!_textBox.IsDisposed) _textBox.Text = text ?? string.Empty; } catch { }
                        }));
                    }
                    else
                    {
                        _textBox.Text = text ?? string.Empty;
                    }
                }
                catch { }
            }
            // 内部コントロールを外部から参照可能にするプロパティ
            public System.Windows.Forms.Panel TopPanel => _topPanel;
            public System.Windows.Forms.Button ClearLogButton => _btnClearLog;
            public System.Windows.Forms.Button PauseButton => _btnPause;
            public System.Windows.Forms.TextBox TextBox => _textBox;

            /// <summary>
            /// Unsubscribing from the static event stops it from keeping this viewer reachable and
            /// calling into it. The controls stay in the container and are not disposed here.
            /// </summary>
            public void Dispose()
            {
                try { Klog.LogUpdatedEvent -= OnLogUpdated; } catch { }
                try { _pauseTimer.Stop(); _pauseTimer.Dispose(); } catch { }
                try { _btnPause.Click -= OnPauseClick; } catch { }
            }
        }

        /// <summary>
        /// Static event raised with a null sender after every logging call and every clear.
        /// </summary>
        public static event EventHandler LogUpdatedEvent;
        private static void RaisLogUpdateEvent()
        {
            LogUpdatedEvent?.Invoke(null, EventArgs.Empty);
        }

        //ログをクリアする
        internal static void ClearLog()
        {
            // Clearing also raises the update event, so open viewers show an empty log unless
            // paused.
            lock (logList)
            {
                logList.Clear();
            }
            RaisLogUpdateEvent();
        }

        internal static void DumpByteArryLog(byte[] _byteArray)
        {
            try
            {
                if (_byteArray == null)
                {
                    Info("Dump null byte[]", "DumpByteArryLog");
                    return;
                }

                int len = _byteArray.Length;
                Info($"Dump length={len}", "DumpByteArryLog");

                if (len == 0)
                {
                    Info("(empty)", "DumpByteArryLog");
                    return;
                }

                // ① :STR ASCII文字列（非表示文字は \0xHH で表示）
                var strBuilder = new StringBuilder(len * 4);
                // Bytes {0x41, 0x0A} give STR 'A' \0x0A, HEX 41 0A and DEC 65 10. Only 0x20 to
                // 0x7E are quoted; a quote or backslash gets a backslash escape.
                for (int i = 0; i < len; i++)
                {
                    if (i > 0) strBuilder.Append(' ');
                    byte b = _byteArray[i];
                    if (b >= 0x20 && b <= 0x7E)
                    {
                        // 表示可能（SPC～ '~'）→ 文字として表示（クオート付き）
                        // '\'' / '\\' だけはエスケープしておく
                        string ch = (b == (byte)'\'') ? "\\'" : (b == (byte)'\\') ? "\\\\" : ((char)b).ToString();
                        strBuilder.Append('\'').Append(ch).Append('\'');
                    }
                    else
                    {
                        // 非表示 → 16進で \0xHH（大文字）
                        strBuilder.Append(@"\0x").Append(b.ToString("X2"));
                    }
                }
                Info($"STR  : {strBuilder}", "DumpByteArryLog");

                // ② HEX（16進）
                var hexBuilder = new StringBuilder(len * 3);
                for (int i = 0; i < len; i++)
                {
                    if (i > 0) hexBuilder.Append(' ');
                    hexBuilder.Append(_byteArray[i].ToString("X2")); // 16進2桁
                }
                Info($"HEX  : {hexBuilder}", "DumpByteArryLog");

                // ③ Decimal（10進）
                var decBuilder = new StringBuilder(len * 4);
                for (int i = 0; i < len; i++)
                {
                    if (i > 0) decBuilder.Append(' ');
                    decBuilder.Append(_byteArray[i].ToString());     // 10進
                }
                Info($"DEC  : {decBuilder}", "DumpByteArryLog");
            }
            catch (Exception ex)
            {
                // ログ系の失敗でアプリを落とさない
                Error($"DumpByteArryLog failed: {ex.Message}", "DumpByteArryLog");
            }
        }

        /// <summary>
        /// Entry record; private, so only Klog creates and reads entries.
        /// </summary>
        private class LogClass
        {
            public DateTime logDate { get; set; }
            public LogEnum logType { get; set; }
            public string logMessage { get; set; }

            public enum LogEnum
            {
                Info,
                Warning,
                Error
            }
        }
    }
    }
