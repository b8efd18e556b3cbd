/*
 * Places a small button over a SplitContainer's splitter that collapses and re-expands its left
 * panel, and remembers the width to restore. The constructor adds the button to a host control and
 * subscribes to splitter moves and resizes; those handlers record the width and reposition the
 * button. Collapse and Expand switch the panel and raise LastExpandedDistanceChanged so callers
 * can save the width. Most steps swallow exceptions, so layout failures never reach the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LibrarySplitPanel
{
    // SplitContainer의 왼쪽 패널(Panel1)을 버튼으로 접기/펼치기
    public sealed class SplitPanelToggleController : IDisposable
    {
        private readonly SplitContainer _split;
        /// <summary>
        /// The button is placed using the split's Left and Top, so the host's client coordinates
        /// should match those of the SplitContainer's parent.
        /// </summary>
        private readonly Control _host;
        private bool _disposed;
        /// <summary>
        /// Mirrors Panel1Collapsed and serves as the IsCollapsed fallback when the container cannot
        /// be read.
        /// </summary>
        private bool _leftCollapsed;
        /// <summary>
        /// The splitter distance in pixels to restore on Expand. It is updated on user moves while
        /// expanded and on Collapse.
        /// </summary>
        private int _lastExpandedDistance;
        private Button _button;

        public Button ToggleButton => _button;

        /// <summary>
        /// Raised with the remembered width after a splitter move while expanded, and on every
        /// Collapse and Expand.
        /// </summary>
        public event Action<int> LastExpandedDistanceChanged;

        public int LastExpandedDistance
        {
            get
            {
                try { return _lastExpandedDistance; }
                catch { return 0; }
            }
        }

        public bool IsCollapsed
        {
            get
            {
                try { return _split?.Panel1Collapsed ?? _leftCollapsed; }
                catch { return _leftCollapsed; }
            }
        }

        /// <summary>
        /// A caller may pass its own button; otherwise a small flat orange one is created. The
        /// remembered width starts at the current distance, raised to at least Panel1MinSize.
        /// </summary>
        public SplitPanelToggleController(SplitContainer split, Control host, Button existingButton = null)
        {
            if (split == null) throw new ArgumentNullException("split");
            if (host == null) throw new ArgumentNullException("host");

            _split = split;
            _host = host;
            _button = existingButton ?? CreateDefaultButton();
            AttachButtonEvents();

            _leftCollapsed = _split.Panel1Collapsed;
            try
            {
                _lastExpandedDistance = Math.Max(_split.Panel1MinSize, _split.SplitterDistance);
            }
            catch
            {
                _lastExpandedDistance = _split.Panel1MinSize;
            }

            _split.SplitterMoved += Split_SplitterMoved;
            _split.SizeChanged += Split_SizeChanged;
        }

        private Button CreateDefaultButton()
        {
            var button = new Button
            {
                Width = 18,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Orange,
                ForeColor = Color.Black,
                Text = string.Empty,
                TabStop = false,
                UseVisualStyleBackColor = false,
                Tag = "0 // 0 == Not Use Theme"
            };

            // 글꼴과 크기를 2/3로 축소
            try
            {
                // Scales the host font and the button to two thirds, so 18x28 becomes 12x19.
                // UpdateButtonPosition later adjusts the size again to fit the splitter.
                float size = _host?.Font != null ? _host.Font.Size : SystemFonts.DefaultFont.Size;
                FontFamily family = _host?.Font != null ? _host.Font.FontFamily : SystemFonts.DefaultFont.FontFamily;
                button.Font = new Font(family, size * 2f / 3f, FontStyle.Regular, GraphicsUnit.Point);
                button.Width = Math.Max(10, (int)Math.Round(button.Width * 2d / 3d));
                button.Height = Math.Max(14, (int)Math.Round(button.Height * 2d / 3d));
            }
            catch { }

            try
            {
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Color.Orange;
                button.FlatAppearance.MouseDownBackColor = Color.Goldenrod;
            }
            catch { }

            return button;
        }

        private void AttachButtonEvents()
        {
            if (_button == null) return;

            // Removing the handler first prevents it from being attached twice when the same
            // button is passed in again.
            _button.Click -= Button_Click;
            _button.Click += Button_Click;

            try
            {
                if (_button.Parent != _host) _host.Controls.Add(_button);
            }
            catch { }

            UpdateButtonPosition();
        }

        private void Split_SplitterMoved(object sender, SplitterEventArgs e)
        {
            try
            {
                // Moves while collapsed are ignored so that the collapsed position never
                // overwrites the width to restore.
                if (!_split.Panel1Collapsed)
                {
                    _lastExpandedDistance = _split.SplitterDistance;
                    try { LastExpandedDistanceChanged?.Invoke(_lastExpandedDistance); } catch { }
                }
            }
            catch { }

            UpdateButtonPosition();
        }

        private void Split_SizeChanged(object sender, EventArgs e)
        {
            UpdateButtonPosition();
        }

        private void Button_Click(object sender, EventArgs e) => Toggle();

        public void Toggle()
        {
            try
            {
                if (!IsCollapsed) Collapse(); else Expand();
            }
            catch { }
        }

        public void Collapse()
        {
            try
            {
                // The width is saved before hiding the panel, raised to Panel1MinSize, so Expand
                // has a usable value.
                _lastExpandedDistance = Math.Max(_split.Panel1MinSize, _split.SplitterDistance);
                _split.Panel1Collapsed = true;
                _leftCollapsed = true;
                try { LastExpandedDistanceChanged?.Invoke(_lastExpandedDistance); } catch { }
            }
            catch { }

            UpdateButtonPosition();
        }

        public void Expand()
        {
            try
            {
                _split.Panel1Collapsed = false;

                // 이전 폭을 복원하되, 허용 범위 안으로 제한
                int distance = _lastExpandedDistance;
                // The distance is clamped between Panel1MinSize and the container width minus the
                // splitter minus 50. For example, width 800, splitter 4 and remembered 900 give
                // 746. The upper bound is applied last, so it wins when the container is narrow,
                // and a value the container rejects is ignored.
                int maxDistance = Math.Max(0, _split.Width - _split.SplitterWidth - 50);
                if (distance < _split.Panel1MinSize) distance = _split.Panel1MinSize;
                if (distance > maxDistance) distance = maxDistance;

                try { _split.SplitterDistance = distance; } catch { }

                _leftCollapsed = false;
                // Raises the remembered width, not the clamped distance actually applied.
                try { LastExpandedDistanceChanged?.Invoke(_lastExpandedDistance); } catch { }
            }
            catch { }

            UpdateButtonPosition();
        }

        public void UpdateButtonPosition()
        {
            try
            {
                if (_button == null || _split == null || _host == null) return;

                if (_button.Parent != _host)
                {
                    try { _host.Controls.Add(_button); } catch { }
                }

                // The button width is the splitter width minus 2, at most 18 and at least 10; the
                // height stays between 20 and 30. For example, a splitter of 8 gives a width of
                // 10.
                int width = Math.Max(10, Math.Min(_split.SplitterWidth - 2, 18));
                int height = Math.Max(20, Math.Min(30, _button.Height));
                if (_button.Width != width || _button.Height != height) _button.Size = new Size(width, height);

                // 스플리터 중앙에 버튼 배치
                int x = _split.Panel1Collapsed
                    ? (_split.SplitterWidth - _button.Width) / 2
                    : _split.SplitterDistance + (_split.SplitterWidth - _button.Width) / 2;
                // Centres the button on the splitter, measured from the left edge when collapsed
                // and from SplitterDistance otherwise. For example, distance 200, splitter 8 and
                // button width 10 give 199; only a negative x is clamped to 0.
                if (x < 0) x = 0;
                int y = (_split.Height - _button.Height) / 2;
                if (y < 0) y = 0;

                // Offsets by the split's Left and Top because the button lives in the host rather
                // than inside the SplitContainer. BringToFront keeps it above the splitter.
                _button.Location = new Point(_split.Left + x, _split.Top + y);
                _button.Text = string.Empty;
                _button.BringToFront();
            }
            catch { }
        }

        public void Dispose()
        {
            // Repeated calls do nothing. Only the event handlers are removed; the button stays in
            // the host's controls and is not disposed.
            if (_disposed) return;
            _disposed = true;

            try
            {
                if (_split != null)
                {
                    _split.SplitterMoved -= Split_SplitterMoved;
                    _split.SizeChanged -= Split_SizeChanged;
                }
                if (_button != null) _button.Click -= Button_Click;
            }
            catch { }
        }
    }
}
