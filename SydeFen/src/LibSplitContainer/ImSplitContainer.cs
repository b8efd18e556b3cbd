/*
 * Extends SplitContainer with a 25×25 button centred on the splitter. The button is hosted in the
 * container's parent, not inside the container, so it can overlap both panels. Outside design
 * mode, parenting and creation hooks attach it to the current parent, and resize, layout and
 * splitter events keep its location in step. Dragging it with the left button moves the splitter
 * within the Panel1MinSize/Panel2MinSize range. A double click collapses Panel1 to its minimum,
 * and the next restores the saved distance.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;

namespace LibSplitContainer
{
    public class ImSplitContainer : SplitContainer
    {
        /// <summary>
        /// Owned and disposed by this container even though it sits in _buttonHost's Controls.
        /// </summary>
        private readonly Button _centerButton;
        private Control _buttonHost;
        private bool _isDraggingSplitter = false;
        /// <summary>
        /// -1 means no distance has been saved yet, so a restore falls back to the minimum.
        /// </summary>
        private int _previousSplitterDistance = -1;

        // =========================
        // CONSTRUCTOR
        // =========================
        public ImSplitContainer()
        {
            _centerButton = new Button
            {
                Size = new Size(25, 25),
                BackColor = Color.Orange,
                UseVisualStyleBackColor = false
            };

            // In the designer the button is created but never wired up or attached.
            if (IsInDesignMode())
                return;

            _centerButton.MouseDown += CenterButton_MouseDown;
            _centerButton.MouseMove += CenterButton_MouseMove;
            _centerButton.MouseUp += CenterButton_MouseUp;

            // Every event that can move the container or its splitter repositions the button.
            this.Resize += (s, e) => UpdateCenterButtonPosition();
            this.LocationChanged += (s, e) => UpdateCenterButtonPosition();
            this.VisibleChanged += (s, e) => UpdateCenterButtonPosition();
            this.SplitterMoved += (s, e) => UpdateCenterButtonPosition();
            this.Layout += (s, e) => UpdateCenterButtonPosition();
        }

        // =========================
        // PARENTING
        // =========================
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);

            if (IsInDesignMode())
                return;

            AttachButtonToParent();
            UpdateCenterButtonPosition();
        }

        /// <summary>
        /// Repeats the attach here because UpdateCenterButtonPosition does nothing until the handle
        /// exists.
        /// </summary>
        protected override void OnCreateControl()
        {
            base.OnCreateControl();

            if (IsInDesignMode())
                return;

            AttachButtonToParent();
            UpdateCenterButtonPosition();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Removes the button from the parent's Controls before disposing it, so the parent
                // does not keep a disposed child.
                if (!IsInDesignMode())
                {
                    DetachButtonFromHost();
                }

                _centerButton.Dispose();
            }

            base.Dispose(disposing);
        }

        private void AttachButtonToParent()
        {
            if (IsInDesignMode())
                return;

            if (this.Parent == null)
            {
                DetachButtonFromHost();
                return;
            }

            // Re-parenting first removes the button from the old host, so it sits in at most one
            // Controls collection.
            if (_buttonHost != this.Parent)
            {
                DetachButtonFromHost();
                _buttonHost = this.Parent;
                _buttonHost.Controls.Add(_centerButton);
            }

            // The button's visibility follows the container's, and it is raised above its
            // siblings, including the container.
            _centerButton.Visible = this.Visible;
            _centerButton.BringToFront();
        }

        private void DetachButtonFromHost()
        {
            // A host that is already disposed is skipped, but the field is cleared either way.
            if (_buttonHost != null && !_buttonHost.IsDisposed)
            {
                _buttonHost.Controls.Remove(_centerButton);
            }

            _buttonHost = null;
        }

        // =========================
        // BUTTON POSITION
        // =========================
        private void UpdateCenterButtonPosition()
        {
            if (IsInDesignMode())
                return;

            // Does nothing until the button is attached and the handle exists.
            if (_buttonHost == null || _buttonHost.IsDisposed || !this.IsHandleCreated)
                return;

            int x, y;

            // Host koordinatlarında konum hesabı (Top-Left bazlı)
            x = this.Left;
            y = this.Top;

            // Worked example: Left 10, Top 20, vertical, SplitterDistance 200, SplitterWidth 4,
            // client height 300. This gives a centre of (212, 170), and subtracting half the
            // 25-pixel button (12) places it at (200, 158).
            if (Orientation == Orientation.Vertical)
            {
                x += SplitterDistance + (SplitterWidth / 2);
                y += this.ClientSize.Height / 2;
            }
            else
            {
                x += this.ClientSize.Width / 2;
                y += SplitterDistance + (SplitterWidth / 2);
            }

            _centerButton.Location = new Point(x - (_centerButton.Width / 2), y - (_centerButton.Height / 2));
            _centerButton.Visible = this.Visible;
            // The cursor shows the direction a drag will move the splitter.
            _centerButton.Cursor = Orientation == Orientation.Vertical ? Cursors.VSplit : Cursors.HSplit;
            _centerButton.BringToFront();
        }

        // =========================
        // MOUSE EVENTS
        // =========================
        private void CenterButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            // On a double click the panel is toggled and no drag starts.
            if (e.Clicks >= 2)
            {
                TogglePanel1Minimize();
                return;
            }

            _isDraggingSplitter = true;
            // Mouse capture keeps MouseMove arriving when the pointer leaves the small button
            // during a drag.
            _centerButton.Capture = true;
        }

        private void CenterButton_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingSplitter)
                return;

            UpdateSplitterDistanceByMouse();
        }

        private void CenterButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            _isDraggingSplitter = false;
            _centerButton.Capture = false;
        }

        // =========================
        // PANEL1 MINIMIZE TOGGLE
        // =========================
        private void TogglePanel1Minimize()
        {
            int minDistance;
            int maxDistance;
            
            GetSplitterRange(out minDistance, out maxDistance);

            // An empty range means the container is too small, so nothing changes.
            if (maxDistance < minDistance)
                return;

            // With a minimum of 25 and a distance of 200, the first toggle saves 200 and sets 25.
            // The next toggle restores 200, clamped down if the container has since shrunk.
            if (SplitterDistance > minDistance)
            {
                _previousSplitterDistance = SplitterDistance;
                SplitterDistance = minDistance;
            }
            else
            {
                int targetDistance = _previousSplitterDistance >= minDistance ? _previousSplitterDistance : minDistance;
                targetDistance = Math.Max(minDistance, Math.Min(maxDistance, targetDistance));
                SplitterDistance = targetDistance;
            }

            UpdateCenterButtonPosition();
        }

        // =========================
        // SPLITTER DRAG
        // =========================
        private void UpdateSplitterDistanceByMouse()
        {
            if (!this.IsHandleCreated)
                return;

            // Control.MousePosition is in screen coordinates; the drag maths needs the container's
            // client coordinates.
            Point clientPoint = this.PointToClient(Control.MousePosition);
            int minDistance;
            int maxDistance;
            GetSplitterRange(out minDistance, out maxDistance);

            if (maxDistance < minDistance)
                return;

            if (Orientation == Orientation.Vertical)
            {
                // Centres the splitter under the pointer: client X 300 with SplitterWidth 4 gives
                // 298, before clamping.
                int newDistance = clientPoint.X - (SplitterWidth / 2);
                newDistance = Math.Max(minDistance, Math.Min(maxDistance, newDistance));
                SplitterDistance = newDistance;
            }
            else
            {
                int newDistance = clientPoint.Y - (SplitterWidth / 2);
                newDistance = Math.Max(minDistance, Math.Min(maxDistance, newDistance));
                SplitterDistance = newDistance;
            }

            UpdateCenterButtonPosition();
        }

        /// <summary>
        /// Example: client width 500, Panel2MinSize 25 and SplitterWidth 4 give a max of 471; min
        /// is Panel1MinSize.
        /// </summary>
        private void GetSplitterRange(out int min, out int max)
        {
            min = Panel1MinSize;

            max = Orientation == Orientation.Vertical
                ? this.ClientSize.Width - Panel2MinSize - SplitterWidth
                : this.ClientSize.Height - Panel2MinSize - SplitterWidth;
        }

        private bool IsInDesignMode()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return true;

            // An error while reading the process name is swallowed, and the remaining site checks
            // still run.
            try
            {
                if (string.Equals(
                        Process.GetCurrentProcess().ProcessName,
                        "devenv",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
            }

            if (Site != null && Site.DesignMode)
                return true;

            if (Parent != null && Parent.Site != null && Parent.Site.DesignMode)
                return true;

            return false;
        }
    }
}
