/*
 * Overlays one hidden TextBox on a ListView so that one cell at a time can be edited in place.
 * BeginEdit stores the row index and column, moves the box over that cell and shows it. Pressing
 * Enter or leaving the box runs Commit, and Escape runs Cancel. Commit can refuse text that looks
 * like a device address when a MelsecDriverUC on the host form rejects it, and the box then stays
 * open. Both paths read the row and column first, then hide the box through HideEditor, which
 * resets both indices to -1, and only then raise EditCommitted or EditCanceled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using static MelsecMcProtocolLibrary.McProtocol;

namespace SydeFen.Draleren
{
    internal sealed class TextBoxOnListView : IDisposable
    {
        /// <summary>
        /// Not owned here: Dispose leaves the list view alone and only disposes the text box.
        /// </summary>
        private readonly ListView _listView;
        private readonly TextBox _textBox;
        private bool _disposed;

        public TextBoxOnListView(ListView listView)
        {
            _listView = listView ?? throw new ArgumentNullException(nameof(listView));
            // One box is reused for every edit and stays hidden between edits; as a child of the
            // list view it is positioned with item bounds in list view coordinates.
            _textBox = new TextBox { Visible = false, BorderStyle = BorderStyle.FixedSingle };
            try { _listView.Controls.Add(_textBox); } catch { }
            _textBox.KeyDown += OnTextBoxKeyDown;
            // Clicking away applies the text rather than discarding it.
            _textBox.LostFocus += (s, e) => Commit();
        }

        public event Action<ListViewItem, int> EditorShown;

        public event Action EditorHidden;

        public event Action<ListViewItem, int, string> EditCommitted;

        public event Action<ListViewItem, int> EditCanceled;

        /// <summary>
        /// A value of -1 in either index means no edit is active.
        /// </summary>
        private int _columnIndex = -1;
        private int _editingItemIndex = -1;

        public bool IsEditing => _textBox.Visible && _editingItemIndex >= 0 && _columnIndex >= 0;

        /// <summary>
        /// Starts an edit, or retargets it if one is already active, without raising any event for
        /// the old cell. A null item does nothing, and a negative column becomes 0.
        /// </summary>
        public void BeginEdit(ListViewItem item, int columnIndex, string initialText)
        {
            if (item == null) return;
            if (columnIndex < 0) columnIndex = 0;
            _columnIndex = columnIndex;
            _editingItemIndex = item.Index;

            // Position the textbox over the target cell
            var subItem = (item.SubItems != null && item.SubItems.Count > columnIndex) ? item.SubItems[columnIndex] : null;
            Rectangle rect = subItem?.Bounds ?? item.Bounds;
            try
            {
                // The width is at least 40 px, so a 25 px column gets a 40 px box that overhangs
                // the column.
                _textBox.SetBounds(rect.Left, rect.Top, Math.Max(rect.Width, 40), rect.Height);
                _textBox.Text = initialText ?? string.Empty;
                try { _textBox.SelectAll(); } catch { }
                _textBox.Visible = true;
                _textBox.BringToFront();
                _textBox.Focus();
                EditorShown?.Invoke(item, columnIndex);
            }
            catch
            {
                // Any failure while showing resets the state and raises EditorHidden but not
                // EditCanceled.
                CancelInternal();
            }
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Return)
                {
                    Commit();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    Cancel();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks the row up again by its stored index, so a row removed during the edit passes a
        /// null item to EditCommitted.
        /// </summary>
        private void Commit()
        {
            try
            {
                if (!IsEditing)
                {
                    HideEditor();
                    return;
                }

                var item = (_editingItemIndex >= 0 && _editingItemIndex < _listView.Items.Count) ? _listView.Items[_editingItemIndex] : null;
                string newVal = _textBox.Text ?? string.Empty;

                // Validate entered device string before committing
                try
                {
                    // Only text that Utility.GetDeviceType recognizes with a non-blank result is
                    // checked against the PLC; blank text or a throwing lookup skips the check.
                    bool requiresValidation = false;
                    if (!string.IsNullOrWhiteSpace(newVal))
                    {
                        try
                        {
                            var token = newVal.Trim().ToUpperInvariant();
                            var detected = Utility.GetDeviceType(token);
                            if (!string.IsNullOrWhiteSpace(detected)) requiresValidation = true;
                        }
                        catch { requiresValidation = false; }
                    }

                    if (requiresValidation)
                    {
                        // The search starts at the owning form, or at the list view itself when it
                        // has no form.
                        var host = _listView?.FindForm() ?? (Control)_listView;
                        var mainUc = FindMelsecDriverUC(host);
                        // Defaults to allowed: if no driver control is found or the check throws,
                        // the value goes through.
                        bool allowed = true;
                        if (mainUc != null)
                        {
                            try { allowed = mainUc.IsAddressAllowedForCurrentPlc(newVal.Trim()); }
                            catch { allowed = true; }
                        }
                        if (!allowed)
                        {
                            // keep editor open and indicate validation failure
                            try { _textBox.BackColor = Color.MistyRose; } catch { }
                            return;
                        }
                    }
                }
                catch { }

                // Hiding clears _columnIndex, so the edited column is read before hiding.
                int column = _columnIndex;
                HideEditor();

                EditCommitted?.Invoke(item, column, newVal);
            }
            catch { HideEditor(); }
        }

        /// <summary>
        /// Ends the edit without applying the text; when nothing is being edited it only hides the
        /// box.
        /// </summary>
        public void Cancel()
        {
            try
            {
                if (!IsEditing) { HideEditor(); return; }
                var item = (_editingItemIndex >= 0 && _editingItemIndex < _listView.Items.Count) ? _listView.Items[_editingItemIndex] : null;
                // Hiding clears _columnIndex, so the edited column is read before hiding.
                int column = _columnIndex;
                HideEditor();
                EditCanceled?.Invoke(item, column);
            }
            catch { HideEditor(); }
        }

        private void CancelInternal()
        {
            try { _textBox.Visible = false; } catch { }
            _editingItemIndex = -1; _columnIndex = -1;
            try { EditorHidden?.Invoke(); } catch { }
        }

        /// <summary>
        /// Hides the box without raising a commit or cancel event, only EditorHidden.
        /// </summary>
        public void HideEditor()
        {
            try { _textBox.Visible = false; } catch { }
            _editingItemIndex = -1; _columnIndex = -1;
            try { EditorHidden?.Invoke(); } catch { }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _textBox.KeyDown -= OnTextBoxKeyDown; } catch { }
            try { _textBox?.Dispose(); } catch { }
        }

        /// <summary>
        /// Searches depth-first in control order, root included, and returns the first
        /// MelsecDriverUC; returns null for a null root, no match or any exception.
        /// </summary>
        internal static global::PlcDeviceUserControl.MelsecDriverUC FindMelsecDriverUC(Control root)
        {
            try
            {
                if (root == null) return null;
                if (root is global::PlcDeviceUserControl.MelsecDriverUC uc) return uc;
                foreach (Control child in root.Controls)
                {
                    var found = FindMelsecDriverUC(child);
                    if (found != null) return found;
                }
            }
            catch { }
            return null;
        }
    }
}
