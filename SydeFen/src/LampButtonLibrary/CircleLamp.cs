/*
 * Draws a small round status lamp whose fill color follows the current LampState and which can
 * flash on a timer. Setting State or any color property stores the value and invalidates, so
 * OnPaint reads everything fresh on the next repaint. Blink goes through UpdateBlinkTimer, which
 * starts or stops the timer only once a window handle exists. OnHandleCreated calls it again, so a
 * Blink set before the handle existed takes effect then. Each timer tick flips _blinkPhaseOn and
 * repaints, and in the off phase only the border is drawn. SetStateSafe moves State and Blink
 * changes onto the control's UI thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace LampButtonLibrary
{
    public sealed class CircleLamp : Control
    {
        /// <summary>
        /// Records whether blinking is requested, apart from whether the timer runs: the timer can
        /// only start after the handle exists.
        /// </summary>
        private bool _blink = false;
        /// <summary>
        /// One timer per lamp, created in the constructor and disposed in Dispose; its Interval
        /// mirrors _blinkInterval.
        /// </summary>
        private readonly Timer _blinkTimer;
        // 状態（未通信/OFF/ON/警報/エラー）
        private LampState _state = LampState.Unknown;

        // 外観プロパティのバッキングフィールド
        private Color _borderColor = Color.DimGray;
        /// <summary>
        /// Fill colors returned by GetFillColor, one per LampState value.
        /// </summary>
        private Color _colorUnknown = Color.Silver;
        private Color _colorOff = Color.DarkGray;
        private Color _colorOn = Color.LimeGreen;
        private Color _colorWarn = Color.Gold;
        private Color _colorError = Color.Firebrick;

        // 点滅周期（ミリ秒）
        private int _blinkInterval = 500;

        // 点滅の位相管理（フォーム非依存）
        private bool _blinkPhaseOn = true;

        public CircleLamp()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer makes OnPaint draw
            // everything off-screen, so blink ticks do not flicker. ResizeRedraw repaints the
            // ellipse whenever the size changes.
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer,
                     true);
            Size = new Size(16, 16);

            // This is the WinForms timer, so Tick runs on the UI thread and may call Invalidate
            // directly; it is created here but not started.
            _blinkTimer = new Timer();
            _blinkTimer.Interval = _blinkInterval;
            // Each tick flips the phase. With the 500 ms default the lamp is lit for 500 ms and
            // dark for 500 ms, one full cycle per second.
            _blinkTimer.Tick += (s, e) => { try { _blinkPhaseOn = !_blinkPhaseOn; Invalidate(); } catch { /* ignore */ } };

            TabStop = false;
        }

        #region Designer 表示するプロパティ

        /// <summary>ランプの状態（未通信/OFF/ON/警報/エラー）</summary>
        [System.ComponentModel.Category("Appearance")]
        public LampState State
        {
            get { return _state; }
            set
            {
                // An unchanged state skips the repaint, so polling that sets the same value again
                // costs nothing.
                if (_state == value) return;
                _state = value;
                Invalidate();
            }
        }

        /// <summary>点滅の有無（状態の色で点滅）</summary>
        [System.ComponentModel.Category("Behavior")]
        public bool Blink
        {
            get { return _blink; }
            set
            {
                // Only a real change touches the timer, so setting the same value again does not
                // reset the phase.
                if (_blink == value) return;
                _blink = value;
                UpdateBlinkTimer();
            }
        }

        [System.ComponentModel.Category("Behavior")]
        public int BlinkInterval
        {
            get { return _blinkInterval; }
            set
            {
                // Values below 50 are raised to 50: 20 becomes 50 and 300 stays 300. The value is
                // copied to the timer at once, whether or not it is running.
                if (value < 50) value = 50; // 過剰チラつき防止（下限50ms）
                _blinkInterval = value;
                _blinkTimer.Interval = _blinkInterval;
            }
        }
        /// <summary>枠線色（既存）</summary>
        [System.ComponentModel.Category("Appearance")]
        public Color BorderColor
        {
            get { return _borderColor; }
            set { _borderColor = value; Invalidate(); }
        }

        /// <summary>未通信＝Silver（規定）</summary>
        [System.ComponentModel.Category("Appearance")]
        public Color ColorUnknown
        {
            get { return _colorUnknown; }
            set { _colorUnknown = value; Invalidate(); }
        }

        /// <summary>OFF＝DarkGray（規定）</summary>
        [System.ComponentModel.Category("Appearance")]
        public Color ColorOff
        {
            get { return _colorOff; }
            set { _colorOff = value; Invalidate(); }
        }

        /// <summary>ON＝LimeGreen（規定）</summary>
        [System.ComponentModel.Category("Appearance")]
        public Color ColorOn
        {
            get { return _colorOn; }
            set { _colorOn = value; Invalidate(); }
        }

        /// <summary>警報＝Gold/Yellow相当（規定）</summary>
        [System.ComponentModel.Category("Appearance")]
        public Color ColorWarning
        {
            get { return _colorWarn; }
            set { _colorWarn = value; Invalidate(); }
        }

        /// <summary>エラー＝Red相当（規定）</summary>
        [System.ComponentModel.Category("Appearance")]
        public Color ColorError
        {
            get { return _colorError; }
            set { _colorError = value; Invalidate(); }
        }

        /// <summary>ランプの状態列挙（未通信/OFF/ON/警報/エラー）</summary>
        public enum LampState
        {
            Unknown,
            Off,
            On,
            Warn,
            Error
        }

        #endregion

        /// <summary>
        /// Matches the size set in the constructor and is used when no explicit size is given.
        /// </summary>
        protected override Size DefaultSize
        {
            get { return new Size(16, 16); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // フルサイズ矩形
            Rectangle rect = ClientRectangle;
            // Shrinks by one pixel so the pen's right and bottom edges stay inside the client
            // area; a 16x16 lamp draws a 15x15 ellipse.
            rect.Width -= 1;
            rect.Height -= 1;

            // Off phase of a blink draws only the outline, with no fill or highlight. When Blink
            // is false the phase is ignored and the lamp always draws lit.
            if (_blink && !_blinkPhaseOn)
            {
                using (var borderPen = new Pen(_borderColor))
                {
                    e.Graphics.DrawEllipse(borderPen, rect);
                }
            }
            else
            {
                var fill = GetFillColor();

                using (var brush = new SolidBrush(fill))
                using (var borderPen = new Pen(_borderColor))
                {
                    // 塗り
                    e.Graphics.FillEllipse(brush, rect);

                    // 枠線
                    e.Graphics.DrawEllipse(borderPen, rect);
                }

                // ---ハイライト（楕円内）---
                // ランプらしい“光沢”：上側が明るく下側にかけて透明に近づける
                // 楕円マスクを内側にオフセットして、描画設定（PathGradientBrush：中心・周囲色）で局所表現
                Rectangle r2 = Rectangle.Inflate(rect, -rect.Width / 6, -rect.Height / 6);
                // For a 15x15 rect, the inflate step above shrinks each side by 15/6 = 2, giving
                // 11x11 at (2,2). This moves it up by 15/8 = 1 to (2,1), so the glint sits toward
                // the top.
                r2.Offset(0, -rect.Height / 8); // 少し上にオフセット

                using (var gp = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    gp.AddEllipse(r2);
                    using (var pgb = new System.Drawing.Drawing2D.PathGradientBrush(gp))
                    {
                        // 中心は半透明の白、エッジは完全透明
                        pgb.CenterColor = Color.FromArgb(110, Color.White);
                        // One surround color covers the whole rim, so the white fades evenly from
                        // alpha 110 at the center to 0 at the edge.
                        pgb.SurroundColors = new Color[] { Color.FromArgb(0, Color.White) };
                        e.Graphics.FillEllipse(pgb, r2);
                    }
                }
            }

        }
        private Color GetFillColor()
        {
            switch (_state)
            {
                case LampState.On: return _colorOn;
                case LampState.Off: return _colorOff;
                case LampState.Warn: return _colorWarn;
                case LampState.Error: return _colorError;
                case LampState.Unknown:
                // Unknown and any value outside the enum fall back to the Unknown color.
                default: return _colorUnknown;
            }
        }

        /// <summary>
        /// The timer is released only on explicit disposal, and a failure while stopping it does
        /// not block base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_blinkTimer != null)
                {
                    try { _blinkTimer.Stop(); _blinkTimer.Dispose(); } catch { }
                }
            }
            base.Dispose(disposing);
        }

        private void UpdateBlinkTimer()
        {
            // Before the handle exists the timer stays stopped and only the phase is reset;
            // OnHandleCreated calls back here later.
            if (!IsHandleCreated)
            {
                // ハンドルが未作成の場合は、ハンドル作成時にタイマーを開始する
                if (_blink) _blinkPhaseOn = true;
                return;
            }
            if (_blink)
            {
                _blinkPhaseOn = true; // 有効化の直後は「点灯」位相から開始
                try { _blinkTimer.Start(); } catch { /* ignore */ }
            }
            else
            {
                // Stopping repaints in the lit phase, so turning blink off never leaves the lamp
                // stuck dark.
                try { _blinkTimer.Stop(); } catch { /* ignore */ }
                _blinkPhaseOn = true;      // 元の見た目（通常色）に戻す
                Invalidate();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdateBlinkTimer(); // ハンドル作成後に、状態に応じてタイマー開始/停止
        }

        /// <summary>
        /// スレッドセーフな状態設定
        /// </summary>
        public void SetStateSafe(LampState state, bool blink)
        {
            if (this.IsDisposed) return;

            // From another thread, BeginInvoke queues a call that re-enters this method on the UI
            // thread and returns without waiting. If BeginInvoke throws, the update is dropped.
            if (this.InvokeRequired)
            {
                try
                {
                    this.BeginInvoke((Action)(() => this.SetStateSafe(state, blink)));
                }
                catch { }
            }
            else
            {
                // 既存の公開プロパティを利用
                this.State = state;
                // Both setters ignore unchanged values, so repeated calls with the same arguments
                // neither repaint nor restart the blink phase.
                this.Blink = blink;
            }
        }
    }
}
