/*
 * Shows a drop-down list over one cell of a ListView so the user can change that cell. A left
 * click on the chosen column moves the hidden ComboBox onto the cell, refills its items and sets
 * its starting value. The click must first pass the activation filter and the group-header check.
 * Picking an item or pressing Enter raises SelectionCommitted with the row and chosen text, then
 * hides the editor. Escape, HideEditor or losing focus hide it without a commit. The index of the
 * row being edited is the state shared between the click handler and the commit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SydeFen.Draleren
{
    /// <summary>
    /// 在 ListView 指定列上展示一个 ComboBox 进行原地编辑的轻量 helper。
    /// 使用方：在某个 ListView 实例上创建该对象并设置 ItemsProvider / 调用 SetColumnIndex/SetColumnByHeader，
    /// 然后监听 SelectionCommitted 事件来获取用户选择的文本。
    /// 通用设计，不与具体业务耦合。
    /// </summary>
    public sealed class ComboBoxOnListView : IDisposable
    {
        /// <summary>
        /// Host list and the combo it carries; the combo is created and disposed by this instance,
        /// while the ListView is only borrowed.
        /// </summary>
        private readonly ListView _listView;
        private readonly ComboBox _combo;
        /// <summary>
        /// A negative value turns editing off, because the click handler returns early when it is
        /// below zero.
        /// </summary>
        private int _columnIndex;
        private bool _disposed = false;

        /// <summary>
        /// 可选的 provider，返回当前单元格对应的候选项。
        /// 使用者可在每次编辑前设置此属性来动态填充下拉项（例如根据当前行数据）。
        /// </summary>
        public Func<ListViewItem, IEnumerable<string>> ItemsProvider { get; set; }

        /// <summary>
        /// 可选的 provider，用于在编辑器打开时返回当前单元格的初始值（优先于 SubItem.Text）。
        /// </summary>
        public Func<ListViewItem, string> InitialValueProvider { get; set; }

        /// <summary>
        /// 可选的命中过滤器，返回 true 表示允许激活编辑器（例如仅在 Text 列命中时允许）。
        /// </summary>
        public Func<ListViewHitTestInfo, bool> ActivationFilter { get; set; }

        /// <summary>
        /// 编辑器已显示时发出，providing the edited item and column index。
        /// </summary>
        public event Action<ListViewItem, int> EditorShown;

        /// <summary>
        /// 编辑器已隐藏时发出。
        /// </summary>
        public event Action EditorHidden;

        /// <summary>
        /// 当用户确认选择时发出（item, columnIndex, 选中文本）
        /// </summary>
        public event Action<ListViewItem, int, string> SelectionCommitted;

        /// <summary>
        /// Row index of the open edit, or -1 when none is open; set when the editor is shown and
        /// reset by CommitSelection and HideEditor.
        /// </summary>
        private int _editingItemIndex = -1;

        /// <summary>
        /// Only listView is checked for null; a null items sequence just leaves the combo empty
        /// until SetItems or ItemsProvider fills it.
        /// </summary>
        public ComboBoxOnListView(ListView listView, int columnIndex, IEnumerable<string> items)
        {
            if (listView == null) throw new ArgumentNullException(nameof(listView));
            _listView = listView;

            // 在该实例内部创建 ComboBox（初始隐藏）
            _combo = new ComboBox()
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Visible = false
            };

            // 预填充传入的 items（避免在使用前为空）
            try
            {
                if (items != null)
                {
                    _combo.Items.AddRange(items.ToArray());
                }
            }
            catch { }

            // 允许外部通过属性或方法设置目标列
            SetColumnIndex(columnIndex);

            // 事件绑定
            _combo.SelectionChangeCommitted += (s, e) => CommitSelection();
            // Focus loss hides the editor without committing, but leaves _editingItemIndex
            // unchanged; IsEditing still turns false because it also requires Visible.
            _combo.LostFocus += (s, e) =>
            {
                try
                {
                    _combo.Visible = false;
                    OnEditorHidden();
                }
                catch { }
            };
            _combo.KeyDown += OnComboKeyDown;

            // 将隐藏的 ComboBox 放到 ListView 的 Controls 中
            try
            {
                // Making the combo a child of the ListView lets SubItem.Bounds, which are in the
                // list's client coordinates, be used directly as its position.
                _listView.Controls.Add(_combo);
            }
            catch { }

            // 监听鼠标点击以检测 SubItem 或仅在第一列（组名/标题）处作为激活区域
            _listView.MouseClick += OnListMouseClick;

            // 默认的激活过滤器：允许编辑命中（除状态图标外的所有位置）。
            ActivationFilter = ht => !PseudoCheckBoxBehavior.HitsPseudoCheck(ht.Location);
        }

        /// <summary>
        /// 只读属性：当前是否正在编辑（ComboBox 可见并且有关联项）
        /// </summary>
        public bool IsEditing => _combo.Visible && _editingItemIndex >= 0;

        /// <summary>
        /// 更改下拉项集合
        /// </summary>
        public void SetItems(IEnumerable<string> items)
        {
            try
            {
                // Items are replaced, not merged; a null argument leaves the combo empty.
                _combo.Items.Clear();
                if (items != null)
                {
                    _combo.Items.AddRange(items.ToArray());
                }
            }
            catch { }
        }

        /// <summary>
        /// 通过列索引设置目标列（接受 -1 表示禁用）
        /// </summary>
        public void SetColumnIndex(int columnIndex)
        {
            _columnIndex = columnIndex;
        }

        /// <summary>
        /// 通过列头文本查找并设置列索引
        /// </summary>
        public void SetColumnByHeader(string header)
        {
            // The first column whose header matches, ignoring case, wins; if no header matches,
            // the current column is kept.
            if (string.IsNullOrWhiteSpace(header) || _listView?.Columns == null) return;
            try
            {
                for (int i = 0; i < _listView.Columns.Count; i++)
                {
                    var col = _listView.Columns[i];
                    var text = col?.Text;
                    if (string.Equals(text, header, StringComparison.OrdinalIgnoreCase))
                    {
                        _columnIndex = i;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 主动隐藏编辑器并取消编辑（不触发提交）
        /// </summary>
        public void HideEditor()
        {
            // EditorHidden fires even when no edit was open, so listeners can see it more than
            // once.
            try
            {
                _combo.Visible = false;
            }
            catch { }
            _editingItemIndex = -1;
            OnEditorHidden();
        }

        // Internals
        private void OnComboKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter commits whatever is selected at that moment; Escape cancels through
                // HideEditor, so SelectionCommitted is not raised.
                if (e.KeyCode == Keys.Enter)
                {
                    CommitSelection();
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    HideEditor();
                    e.Handled = true;
                }
            }
            catch { }
        }

        private void OnListMouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.Button != MouseButtons.Left) return;
                // Right and middle clicks are ignored, and so is every click while the column
                // index is negative.
                if (_columnIndex < 0) return;

                var hit = _listView.HitTest(e.Location);
                if (hit == null || hit.Item == null || hit.SubItem == null) return;

                // 通过过滤器判断是否允许激活编辑器（外部可通过 ActivationFilter 做自定义判断）
                try
                {
                    // If the filter throws, the exception is swallowed and activation goes on as
                    // if the filter had allowed it.
                    if (ActivationFilter != null && !ActivationFilter(hit)) return;
                }
                catch { }

                // 默认情况下忽略组标题等行，调用方可通过 ItemsProvider/ActivationFilter 微调
                try
                {
                    // Rows whose Tag equals this marker string never open the editor, whatever the
                    // filter returned.
                    if (hit.Item.Tag is string s && string.Equals(s, "__ORDER_GROUP_HEADER__", StringComparison.Ordinal)) return;
                }
                catch { }

                // 只在与指定列匹配时激活编辑器（若为第一列，表示点击行标题/组名处）
                int clickedColIndex = hit.Item.SubItems.IndexOf(hit.SubItem);
                // SubItems index 0 is the item's own text, so with _columnIndex 2 only a click on
                // the third cell gets past this point.
                if (clickedColIndex != _columnIndex) return;

                // 准备编辑
                _editingItemIndex = hit.Item.Index;

                // 填充下拉项
                try
                {
                    // The list is rebuilt only when the provider returns a sequence; a null result
                    // keeps the items of the previous edit or SetItems.
                    if (ItemsProvider != null)
                    {
                        var items = ItemsProvider(hit.Item);
                        if (items != null)
                        {
                            _combo.BeginUpdate();
                            _combo.Items.Clear();
                            _combo.Items.AddRange(items.ToArray());
                            _combo.EndUpdate();
                        }
                    }
                }
                catch { }

                // 设置初始值（优先使用 InitialValueProvider）
                try
                {
                    string initVal = null;
                    if (InitialValueProvider != null) initVal = InitialValueProvider(hit.Item);
                    // An empty string from the provider also falls back to the cell's current
                    // text.
                    if (string.IsNullOrEmpty(initVal)) initVal = hit.SubItem.Text;

                    // The selection is cleared first, so a starting value missing from the items
                    // leaves nothing selected instead of the previous row's choice.
                    try { _combo.SelectedIndex = -1; _combo.SelectedItem = initVal; }
                    catch { _combo.Text = initVal ?? string.Empty; }
                }
                catch { }

                // 将 combo 定位到子项单元格
                var cellBounds = hit.SubItem.Bounds;
                // The combo takes the cell's size; its height is governed by ComboBox itself, so
                // it may not match the row height.
                _combo.SetBounds(cellBounds.Left, cellBounds.Top, cellBounds.Width, cellBounds.Height);
                _combo.Visible = true;
                // BringToFront keeps it above the list contents, and Focus routes Enter/Escape to
                // OnComboKeyDown and lets a later focus loss hide it.
                _combo.BringToFront();
                _combo.Focus();
                OnEditorShown(hit.Item, clickedColIndex);
            }
            catch { }
        }

        private void CommitSelection()
        {
            try
            {
                try
                {
                    // If the list shrank while editing, for example from 5 rows to 3 with index 4
                    // open, nothing is committed, but the finally block still hides the editor.
                    if (_editingItemIndex < 0 || _editingItemIndex >= _listView.Items.Count) return;
                    var item = _listView.Items[_editingItemIndex];
                    // A non-string selected item falls through to the combo's Text.
                    string newVal = (_combo.SelectedItem as string) ?? _combo.Text ?? string.Empty;
                    SelectionCommitted?.Invoke(item, _columnIndex, newVal);
                }
                catch { }
            }
            finally
            {
                // This runs on every path, including early returns and listener exceptions, so
                // each commit attempt ends the edit.
                try
                {
                    _combo.Visible = false;
                }
                catch { }
                _editingItemIndex = -1;
                OnEditorHidden();
            }
        }

        private void OnEditorShown(ListViewItem item, int colIndex)
        {
            // Exceptions from listeners are swallowed so that they do not reach the WinForms event
            // dispatch that raised them.
            try { EditorShown?.Invoke(item, colIndex); } catch { }
        }

        private void OnEditorHidden()
        {
            try { EditorHidden?.Invoke(); } catch { }
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_disposed) return;
            _disposed = true;

            try { _listView.MouseClick -= OnListMouseClick; } catch { }
            try { _combo.SelectionChangeCommitted -= (s, e) => CommitSelection(); } catch { }
            try { _combo.KeyDown -= OnComboKeyDown; } catch { }
            try { _combo.LostFocus -= (s, e) => { try { _combo.Visible = false; OnEditorHidden(); } catch { } }; } catch { }

            // Only the combo is disposed; the ListView belongs to the caller.
            try { _combo?.Dispose(); } catch { }
        }

        /// <summary>
        /// 公开内部 ComboBox 引用，允许使用者进行样式/属性调整。
        /// 注意：直接操作 ComboBox 的 DropDownStyle / Items / SelectedItem 可能会影响 helper 的内部状态，请优先使用本类暴露的方法和事件。
        /// </summary>
        public ComboBox EditorControl
        {
            get
            {
                // The live instance is returned, so changes made through it affect what the click
                // handler and commit path read.
                return _combo;
            }
        }
    }
}
