/*
 * Runs the left pane of the plot window as two tabs: a "Group" tab with an OrderListView that
 * lists channels under named group header rows, and a "Channels" tab that hosts the flat channel
 * list the owner already fills. The Group list is rebuilt from the Channels list by copying each
 * displayable row and reading its group column. A signature of row count, IDs and group names lets
 * repeat rebuilds be skipped. Drag and drop, context menus and F2 editing move channels between
 * groups and reorder groups, then push group assignments and channel and group order snapshots to
 * the owning PlotPanelManager and ask it to save. Pseudo check boxes switch channels active
 * through the owner, and selecting a channel asks the chart to center it. The plot-only-group
 * filter and the blue, bold same-DB look are kept here and reapplied after lists change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SydeFen.Draleren
{
    /// <summary>
    /// Holds no channel data of its own. The owner keeps channel state, and this class reads and
    /// writes it through owner calls while keeping the two list views, their group columns and the
    /// chart filter in step. Throughout, a row's channel ID is its Tag when that is an int, else
    /// its text parsed as an int, else -1.
    /// </summary>
    internal sealed class ListViewHandler
    {
        /// <summary>
        /// Environment.TickCount of the last auto-scroll step taken during a drag. Both lists share
        /// it, so scrolling during a drag moves at most one step per 70 ms whichever list is under
        /// the cursor.
        /// </summary>
        private int _lastListDragAutoScrollTick;
        /// <summary>
        /// Set only while SelectChannelIdFromChartView selects rows. The selection events that
        /// follow would otherwise send a center request straight back to the chart that started the
        /// selection.
        /// </summary>
        private bool _suppressSelectionCenterRequest;
        /// <summary>
        /// Created lazily by EnsureOrderF2HeaderGroupEditor and reused for every F2 rename of a
        /// group header row; null until the key handler is wired.
        /// </summary>
        private TextBoxOnListView _orderHeaderEditor;
        private readonly ListView _listViewByID;
        private readonly OrderListView _listViewByOrder;
        private readonly PlotPanelManager _owner;
        /// <summary>
        /// Re-entry guards for the two check mirroring methods further down. While one of them is
        /// copying a check state, the other returns at once, so a change mirrored into one list
        /// cannot bounce back into the other.
        /// </summary>
        private bool _syncingFromOrder;
        private bool _syncingFromId;
        private readonly TabControl _TabByID;
        private readonly TabPage _TabByOrder;
        private readonly TabPage _TabChannels;
        /// <summary>
        /// The DefaultGroup ListViewGroup, created once in the constructor. PopulateOrderList
        /// clears Groups and adds this same instance back, so default-group rows are attached to it
        /// rather than to a new object each rebuild.
        /// </summary>
        private readonly ListViewGroup _groupByOrder;
        private readonly ContextMenuStrip _idCtx;
        private readonly ToolStripMenuItem _miEditChannel;
        private readonly ContextMenuStrip _orderCtx;
        private readonly ToolStripMenuItem _miEditChannelInOrder;
        private readonly ToolStripMenuItem _miAddGroup;
        private readonly ToolStripMenuItem _miRenameGroup;
        private readonly ToolStripMenuItem _miDeleteGroup;
        private readonly ToolStripMenuItem _miPlotOnlyThisGroup;
        private readonly ToolStripMenuItem _miAssignToGroup;
        private readonly ToolStripMenuItem _miExpandAll;
        private readonly ToolStripMenuItem _miCollapseAll;
        /// <summary>
        /// Name of the group whose active channels alone are shown in the chart, or null when no
        /// such filter is set. ApplyPlotOnlyGroupFilter sets it, and RenameGroupName moves it to
        /// the new name.
        /// </summary>
        private string _plotOnlyGroupName;
        /// <summary>
        /// Non-header rows that were selected when an Order drag started. OrderList_DragDrop moves
        /// all of them together; it is reset to null when the drag ends.
        /// </summary>
        private List<ListViewItem> _dragSelectedItems;
        /// <summary>
        /// Channel IDs carried by the drag in progress, null outside a drag.
        /// OnQueryContinueDragMaybeDropToPlot reads it when the button is released over the plot.
        /// </summary>
        private List<int> _draggingChannelIdsForPlot;
        private ComboBoxOnListView _orderViewCombo;
        private PseudoCheckBoxBehavior _idPseudo;
        private PseudoCheckBoxBehavior _orderPseudo;
        /// <summary>
        /// Last requested same-DB look. It is stored even when the lists are not ready or are
        /// disposed, so a later call that passes force can apply it.
        /// </summary>
        private bool _sameDbVisualMode;
        /// <summary>
        /// Fonts and colors of both lists before any same-DB styling. SetSameDbVisualMode captures
        /// each one on its first call and restores these values when the mode is turned off.
        /// </summary>
        private Font _normalIdFont;
        private Font _normalOrderFont;
        private Color _normalIdForeColor;
        private Color _normalOrderForeColor;
        private Font _sameDbIdFont;
        private Font _sameDbOrderFont;
        /// <summary>
        /// Signature from BuildOrderListSignature at the last full rebuild of the Group list.
        /// PopulateOrderList compares against it to skip unneeded rebuilds;
        /// RecoverOrderListIfUnexpectedlyEmpty clears it to force one.
        /// </summary>
        private string _orderListBuildSignature;

        /// <summary>
        /// Returns the first Order column titled "ID" (case-insensitive). If none matches, or the
        /// scan throws, column 0 is used when any column exists, and -1 when there are none.
        /// </summary>
        private int FindOrderIdColumnIndex()
        {
            try
            {
                for (int i = 0; i < _listViewByOrder.Columns.Count; i++)
                {
                    var text = _listViewByOrder.Columns[i]?.Text;
                    if (string.Equals(text, "ID", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(text, "ID", StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            catch { }

            // fallback: 1列目
            return _listViewByOrder.Columns.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// With rows present the column is sized to its widest cell. With no rows there is nothing
        /// to measure, so the header text sets the width instead.
        /// </summary>
        private void AutoResizeOrderIdColumn()
        {
            try
            {
                int col = FindOrderIdColumnIndex();
                if (col < 0) return;

                if (_listViewByOrder.Items.Count > 0)
                {
                    _listViewByOrder.AutoResizeColumn(col, ColumnHeaderAutoResizeStyle.ColumnContent);
                }
                else
                {
                    _listViewByOrder.AutoResizeColumn(col, ColumnHeaderAutoResizeStyle.HeaderSize);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the Channels list column titled "Group" or "GroupName", matched
        /// case-insensitively. Failing that it returns column 1 whenever two or more columns exist,
        /// whatever that column holds. For columns ID, Name, Address it gives 1, the Name column;
        /// with a single column it gives -1 and callers skip group work.
        /// </summary>
        private int FindIdGroupColumnIndex()
        {
            // ヘッダ名を最優先（無ければ 2 列目）
            try
            {
                for (int i = 0; i < _listViewByID.Columns.Count; i++)
                {
                    var text = _listViewByID.Columns[i]?.Text;
                    if (string.Equals(text, "Group", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(text, "GroupName", StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            catch { }
            return _listViewByID.Columns.Count > 1 ? 1 : -1;
        }

        /// <summary>
        /// Same lookup as FindIdGroupColumnIndex, on the Order list's columns. Those columns are
        /// copied from the Channels list, so both usually return the same index.
        /// </summary>
        private int FindOrderGroupColumnIndex()
        {
            try
            {
                for (int i = 0; i < _listViewByOrder.Columns.Count; i++)
                {
                    var text = _listViewByOrder.Columns[i]?.Text;
                    if (string.Equals(text, "Group", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(text, "GroupName", StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            catch { }
            return _listViewByOrder.Columns.Count > 1 ? 1 : -1;
        }

        /// <summary>
        /// Unlike the other column finders this has no fallback: -1 means there is no "View"
        /// column, and UpdateOrderViewText then changes nothing.
        /// </summary>
        private int FindOrderViewColumnIndex()
        {
            try
            {
                for (int i = 0; i < _listViewByOrder.Columns.Count; i++)
                {
                    var text = _listViewByOrder.Columns[i]?.Text;
                    if (string.Equals(text, "View", StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Marked Conditional, so calls to it, along with their argument expressions, are left out
        /// of builds without DEBUG defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void LogOrderDrag(string message)
        {
            try { LogLibrary.Klog.Info("[OrderDrag] " + message); } catch { }
        }

        /// <summary>
        /// Channel ID captured at right-button MouseDown in the Channels list, read when its menu
        /// opens and when Edit is clicked. -1 means no target.
        /// </summary>
        private int _idCtxTargetId = -1;
        /// <summary>
        /// True when that right click landed on a pseudo check box; the Edit item is then disabled
        /// and the menu is cancelled.
        /// </summary>
        private bool _idCtxOnStateImage = false;
        /// <summary>
        /// Same pair for the Order list, set in OnOrderMouseDown. Header rows leave the ID at -1.
        /// </summary>
        private int _orderCtxTargetId = -1;
        private bool _orderCtxOnStateImage = false;
        /// <summary>
        /// Index of the Order row where a drag started, -1 when no Order drag is active. DragEnter
        /// and DragOver allow Move only when it is 0 or more, so the Order list refuses drags that
        /// did not start in itself.
        /// </summary>
        private int _dragIndex = -1;
        /// <summary>
        /// True when the Order drag started on a group header row. OrderList_DragDrop then reorders
        /// whole groups instead of moving channels.
        /// </summary>
        private bool _draggingHeader = false;
        /// <summary>
        /// Sort state for Order column clicks, applied to the Channels list. Clicking the same
        /// column again flips the direction; a different column starts ascending.
        /// </summary>
        private int _idSortColumnIndex = -1;   // 列クリックソート用
        private bool _idSortAscending = true;

        /// <summary>
        /// Moves the given channel list into a new Channels tab, builds the Group tab and its
        /// OrderListView with matching columns, and places both tabs in the owner's split
        /// container. It then wires drag and drop, menus, pseudo checks and the View combo. Null
        /// arguments throw ArgumentNullException before anything is built.
        /// </summary>
        public ListViewHandler(ListView listView, PlotPanelManager owner)
        {
            _listViewByID = listView ?? throw new ArgumentNullException(nameof(listView));
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));

            _TabByID = new TabControl { Dock = DockStyle.Fill };

            // タブヘッダは DrawItem でカスタム描画（青背景に白文字）
            try
            {
                // OwnerDrawFixed hands tab header painting to OnTabDrawItem; if the mode cannot be
                // set, the tabs keep their default look.
                _TabByID.DrawMode = TabDrawMode.OwnerDrawFixed;
                _TabByID.DrawItem += OnTabDrawItem;
            }
            catch { }

            _TabChannels = new TabPage("Channels") { Padding = new Padding(3) };
            // Detaches the existing list from whatever container the form gave it, so the Channels
            // page becomes its only parent and Fill docking sizes it to that page.
            _listViewByID.Parent?.Controls.Remove(_listViewByID);
            _listViewByID.Dock = DockStyle.Fill;
            _TabChannels.Controls.Add(_listViewByID);

            _TabByOrder = new TabPage("Group") { Padding = new Padding(6) };
            // CheckBoxes stays off because checks are drawn by PseudoCheckBoxBehavior.
            // HideSelection false keeps the selection visible while focus is in the chart.
            // ShowGroups lets rows appear under their ListViewGroup.
            _listViewByOrder = new OrderListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                AllowDrop = true,
                CheckBoxes = false,
                ShowGroups = true
            };

            // 左側リストと同じ列構成を再現
            try
            {
                // Copies only the header text and alignment of each column, in the same order.
                // Subitem indexes therefore match between the lists, which PopulateOrderList
                // relies on when it copies subitems by position.
                foreach (ColumnHeader col in _listViewByID.Columns)
                {
                    var cl = new ColumnHeader { Text = col.Text, TextAlign = col.TextAlign };
                    _listViewByOrder.Columns.Add(cl);
                }
            }
            catch { }

            _groupByOrder = new ListViewGroup("DefaultGroup", HorizontalAlignment.Left);
            try { _listViewByOrder.Groups.Add(_groupByOrder); } catch { }
            try
            {
                // Registers DefaultGroup in the Order list's own group name records as well as in
                // its ListViewGroup collection, so it is present before the first rebuild.
                _listViewByOrder.EnsureGroupNameMetadata("DefaultGroup");
            }
            catch { }
            _TabByOrder.Controls.Add(_listViewByOrder);

            // Group is added first, so it is the tab shown when the pane first appears.
            _TabByID.TabPages.Add(_TabByOrder);
            _TabByID.TabPages.Add(_TabChannels);

            // The owner's split container is read from its private "_split" field by reflection.
            // If the field is missing or not a SplitContainer, the tab control is left unplaced
            // and the exception, if any, is swallowed.
            try
            {
                // PlotPanelManager の左ペインへ配置
                var splitField = typeof(PlotPanelManager).GetField("_split", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var split = splitField?.GetValue(_owner) as SplitContainer;
                split?.Panel1.Controls.Add(_TabByID);
                // Brings the tabs in front of anything else already in Panel1 so they are drawn on
                // top.
                _TabByID.BringToFront();
            }
            catch { }

            // OwnerDraw ends up true, yet the header, subitem and item handlers all set
            // DrawDefault, so the OS paints every part and the look comes only from Font and
            // ForeColor, which SetSameDbVisualMode changes.
            try { _listViewByID.OwnerDraw = false; } catch { }
            try { _listViewByID.OwnerDraw = true; } catch { }
            _listViewByID.DrawColumnHeader += (s, e) => {
                e.DrawDefault = true; // 見た目はデフォルト
            };
            _listViewByID.DrawSubItem += (s, e) => {
                e.DrawDefault = true;
            };
            _listViewByID.DrawItem += OnDrawItemIdList;

            // ID 側のチェック UI は使用しない（左端四角を廃止）
            try { _listViewByID.CheckBoxes = false; } catch { }
            // The Channels list neither shows check boxes nor handles ItemCheck; active state is
            // shown and toggled by the pseudo checks attached below.
            try { _listViewByID.ItemCheck -= OnItemCheck; } catch { }
            _listViewByID.MouseDoubleClick += OnMouseDoubleClick;
            _listViewByID.MouseDown += OnIdMouseDown;
            _listViewByID.ItemSelectionChanged += OnChannelListSelectionChanged;
            _listViewByID.ItemDrag += OnIdListItemDrag;
            try { _listViewByID.AllowDrop = true; } catch { }
            // The Channels list reports Move for any drag over it but has no DragDrop handler, so
            // a drop onto it does nothing. DragOver scrolls it when the cursor is near the top or
            // bottom edge.
            _listViewByID.DragEnter += (s,e)=> { try { e.Effect = DragDropEffects.Move; } catch { } };
            _listViewByID.DragOver += (s,e)=>
            {
                try
                {
                    e.Effect = DragDropEffects.Move;
                    AutoScrollListViewDuringDrag(_listViewByID, _listViewByID.PointToClient(new Point(e.X, e.Y)));
                }
                catch { }
            };
            // QueryContinueDrag is raised on the drag source during DoDragDrop. It lets a drag
            // that started here be completed as a drop onto the plot.
            _listViewByID.QueryContinueDrag += OnQueryContinueDragMaybeDropToPlot;

            _idCtx = new ContextMenuStrip();
            _miEditChannel = new ToolStripMenuItem("Edit");
            _idCtx.Items.Add(_miEditChannel);
            // The Channels list's menu holds a single Edit item. OnIdCtxOpening cancels the menu
            // when there is no valid channel under the right click.
            _listViewByID.ContextMenuStrip = _idCtx;
            _idCtx.Opening += OnIdCtxOpening;
            _miEditChannel.Click += (s, e) => OpenEditDialogFromIdContextMenu();

            // Entering the Group tab rebuilds it, or skips the rebuild when the signature is
            // unchanged, then refreshes the pseudo checks and forces the same-DB look onto the
            // rows. Entering Channels carries the Group tab's selected channel across.
            _TabByID.SelectedIndexChanged += (s, e) =>
            {
                if (_TabByID.SelectedTab == _TabByOrder)
                {
                    PopulateOrderList(false);
                    try { _orderPseudo?.SyncFromSource(); } catch { }
                    try { SetSameDbVisualMode(_sameDbVisualMode, force: true); } catch { }
                }
                else if (_TabByID.SelectedTab == _TabChannels)
                {
                    TrySyncSelectionFromGroupToChannels();
                    try { _idPseudo?.SyncFromSource(); } catch { }
                    try { SetSameDbVisualMode(_sameDbVisualMode, force: true); } catch { }
                }
            };

            // Order側の基本ハンドラ
            _listViewByOrder.ItemDrag += OrderList_ItemDrag;
            // Move is offered only when the data holds a ListViewItem and _dragIndex is set.
            // OrderList_ItemDrag is the only place that sets it, so channel drags from the
            // Channels tab are refused here.
            _listViewByOrder.DragEnter += (s, e) => { e.Effect = DragDropEffects.None; try { bool hasListViewItem = false; try { hasListViewItem = e.Data != null && (e.Data.GetDataPresent(typeof(ListViewItem)) || e.Data.GetDataPresent("ListViewItem")); } catch { } if (hasListViewItem && _dragIndex >= 0) e.Effect = DragDropEffects.Move; } catch { } };
            // Same test as DragEnter, repeated on each move so the effect stays right, followed by
            // edge auto-scrolling.
            _listViewByOrder.DragOver += (s, e) => { e.Effect = DragDropEffects.None; try { bool hasListViewItem = e.Data != null && (e.Data.GetDataPresent(typeof(ListViewItem)) || e.Data.GetDataPresent("ListViewItem")); if (hasListViewItem && _dragIndex >= 0) e.Effect = DragDropEffects.Move; Point cd = _listViewByOrder.PointToClient(new Point(e.X, e.Y)); AutoScrollListViewDuringDrag(_listViewByOrder, cd); } catch { } };
            _listViewByOrder.DragDrop += OrderList_DragDrop;
            try { _listViewByOrder.ItemCheck -= OnOrderItemCheck; } catch { }
            _listViewByOrder.MouseDown += OnOrderMouseDown;
            _listViewByOrder.MouseDoubleClick += OnOrderMouseDoubleClick;
            // Both lists share one selection handler, so selecting a channel in either tab asks
            // the chart to center it.
            _listViewByOrder.ItemSelectionChanged += OnChannelListSelectionChanged;
            // A column click on the Group tab sorts the Channels tab by the same column index; the
            // Group list keeps its own order.
            _listViewByOrder.ColumnClick += OnOrderColumnClickSyncChannels;
            // グループ折りたたみ/展開は画面表示のみの変更なので、受け側へ即時通知して永続化（列/行状態）に反映させる
            try
            {
                // Expanding or collapsing groups changes no channel data, but the open or closed
                // state is saved right away so it is kept. Only the reasons ToggleGroup,
                // ExpandAllGroups and CollapseAllGroups lead to a save; other reasons return
                // early. If reading the reason throws, the catch falls through and the state is
                // saved anyway.
                _listViewByOrder.GroupStateChanged += (s, e) =>
                {
                    try
                    {
                        var order = _listViewByOrder;
                        if (order == null) return;

                        string reason = string.Empty;
                        try { reason = order.GetLastGroupStateChangeReason(); } catch { reason = string.Empty; }

                        // グループの開閉操作（Toggle/ExpandAll/CollapseAll）のときだけ保存する
                        if (string.IsNullOrWhiteSpace(reason)) reason = "Unknown";
                        bool isWmInvalidation =
                            string.Equals(reason, "ToggleGroup", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(reason, "ExpandAllGroups", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(reason, "CollapseAllGroups", StringComparison.OrdinalIgnoreCase);

                        if (!isWmInvalidation) return;
                    }
                    catch { }
                    // Goes through PersistHistoryStateNow, so nothing is written while the owner
                    // has state saving suspended.
                    PersistHistoryStateNow();
                };
            }
            catch { }

            // PseudoChecks for both lists (Order側は「Folderアイテム以外」をチェック関数で限定)
            if (!_owner.IsHistoryView())
            {
                // Attaches pseudo checks to the Channels list with four parts: an ID reader, the
                // owner's desired active state as the check value, a toggle callback, and a null
                // row filter so every row gets a box. History views get no pseudo checks.
                try { _idPseudo = PseudoCheckBoxBehavior.Attach(_listViewByID, it =>
                    {
                        if (it?.Tag is int t) return t;
                        return int.TryParse(it?.Text, out int id) ? id : -1;
                    },
                    id => _owner.GetDesiredActive(id),
                    (id, willBeActive) =>
                    {
                        try
                        {
                            // 履歴クエリ実行中は変更しない
                            try
                            {
                                // Checked again at click time because the callback runs long after
                                // it was attached. While a history query is running, the toggle is
                                // refused and a tooltip is shown for 1200 ms.
                                if (_owner != null && _owner.IsHistoryView() && _owner.IsHistoryQueryBusy())
                                {
                                    try { var tip = new ToolTip(); tip.Show("Query in progress...", _listViewByID, 500, 100, 1200); } catch { }
                                    return;
                                }
                            }
                            catch { }

                            if (willBeActive)
                            {
                                // Index -1 because no real row index applies. NewValue Checked and
                                // CurrentValue Unchecked describe the switch to active, and the
                                // args are passed by ref as the owner's AddNewChannel and
                                // RemoveChannel expect.
                                var ea = new ItemCheckEventArgs(-1, CheckState.Checked, CheckState.Unchecked);
                                _owner.AddNewChannel(id, ref ea);
                            }
                            else
                            {
                                var ea = new ItemCheckEventArgs(-1, CheckState.Unchecked, CheckState.Checked);
                                _owner.RemoveChannel(id, ref ea);
                            }
                            
                                // The plot-only filter is built from the group's active channels,
                                // so it is rebuilt after any activation change, and the change is
                                // then saved.
                                try { ReapplyPlotOnlyGroupFilter(); } catch { }
                            
                            
                                // Pseudo-check changes should persist
                                try { _owner?.SaveConfigNow(); } catch { }
                        }
                        catch { }
                    },
                    null); }
                catch { }
            }
            if (!_owner.IsHistoryView())
            {
                try
                {
                    // Same pseudo check setup for the Group list. The last argument excludes group
                    // header rows, so those rows get no box.
                    _orderPseudo = PseudoCheckBoxBehavior.Attach(_listViewByOrder, it =>
                        {
                            if (it?.Tag is int t) return t;
                            return int.TryParse(it?.Text, out int id) ? id : -1;
                        },
                        id => _owner.GetDesiredActive(id),
                        (id, willBeActive) =>
                        {
                            try
                            {
                            
                                // 履歴クエリ実行中は変更しない
                                try
                                {
                                    if (_owner != null && _owner.IsHistoryView() && _owner.IsHistoryQueryBusy())
                                    {
                                        // Tooltip at offset (500, 8) in the Group list for 1200
                                        // ms; otherwise this callback matches the Channels one.
                                        try { var tip = new ToolTip(); tip.Show("Query in progress...", _listViewByOrder, 500, 8, 1200); } catch { }
                                        return;
                                    }
                                }
                                catch { }

                                if (willBeActive)
                                {
                                    var ea = new ItemCheckEventArgs(-1, CheckState.Checked, CheckState.Unchecked);
                                    _owner.AddNewChannel(id, ref ea);
                                }
                                else
                                {
                                    var ea = new ItemCheckEventArgs(-1, CheckState.Unchecked, CheckState.Checked);
                                    _owner.RemoveChannel(id, ref ea);
                                }
                                
                                                                        try { ReapplyPlotOnlyGroupFilter(); } catch { }
                                                                    

                                // Pseudo-check changes should persist
                                try { _owner?.SaveConfigNow(); } catch { }
                            }
                            catch { }
                        },
                        it => _listViewByOrder.IsHeaderItem(it)); // Folder行はバイパス
                }
                catch { }
            }

            // Order 側の右クリックメニュー
            _orderCtx = new ContextMenuStrip();
            _miEditChannelInOrder = new ToolStripMenuItem("Edit");
            _miAddGroup = new ToolStripMenuItem("Add Group");
            _miRenameGroup = new ToolStripMenuItem("Rename Group");
            _miDeleteGroup = new ToolStripMenuItem("Delete Group");
            _miAssignToGroup = new ToolStripMenuItem("Assign Selected To Group");
            _miExpandAll = new ToolStripMenuItem("Expand All");
            _miCollapseAll = new ToolStripMenuItem("Collapse All");

            _miPlotOnlyThisGroup = new ToolStripMenuItem("Plot Only This Group");
            // The Checked mark is not toggled by the click itself. ApplyPlotOnlyGroupFilter sets
            // it only after the owner accepts or clears the filter, and OnOrderCtxOpening sets it
            // for the header under the cursor.
            _miPlotOnlyThisGroup.CheckOnClick = false;
        
            // Menu layout: Edit; the three group editing items; Assign and Plot Only; Expand and
            // Collapse All, with separators between the blocks.
            _orderCtx.Items.AddRange(new ToolStripItem[] { _miEditChannelInOrder, new ToolStripSeparator(), _miAddGroup, _miRenameGroup, _miDeleteGroup, new ToolStripSeparator(), _miAssignToGroup, _miPlotOnlyThisGroup, new ToolStripSeparator(), _miExpandAll, _miCollapseAll });
            _listViewByOrder.ContextMenuStrip = _orderCtx;
            _orderCtx.Opening += OnOrderCtxOpening;
            _miPlotOnlyThisGroup.Click += (s, e) => PlotOnlySelectedGroup();
            _miEditChannelInOrder.Click += (s, e) => OpenEditDialogFromOrderContextMenu();
            _miAddGroup.Click += (s, e) => AddGroup();
            _miRenameGroup.Click += (s, e) => RenameGroup();
            _miDeleteGroup.Click += (s, e) => DeleteGroup();
            // Expand and Collapse All raise GroupStateChanged with the matching reason, which
            // leads to the state save wired above.
            _miExpandAll.Click += (s, e) => { try { _listViewByOrder.ExpandAllGroups(); } catch { } };
            _miCollapseAll.Click += (s, e) => { try { _listViewByOrder.CollapseAllGroups(); } catch { } };

            // 左リストの初期描画（空だとメッセージ表示になるため、必要なら初期化）
            try { if (_listViewByID.Items.Count == 0) _owner.RefreshChannelList(); } catch { }

            // 右リスト（Order）の初期描画
            try { if (_TabByID.SelectedTab == _TabByOrder) PopulateOrderList(false); } catch { }

            // Order タブともリストの可視化イベントにも反応して初期化
            try { _TabByOrder.Enter += (s, e) => { try { PopulateOrderList(false); _orderPseudo?.SyncFromSource(); } catch { } }; } catch { }
            // Becoming visible also triggers a rebuild. The signature check in PopulateOrderList
            // keeps repeat events cheap.
            try { _listViewByOrder.VisibleChanged += (s, e) => { if (_listViewByOrder.Visible) { try { PopulateOrderList(false); _orderPseudo?.SyncFromSource(); } catch { } } }; } catch { }
            // Deferred through the message queue so it runs after the form has finished laying
            // out. If the list has no handle yet, BeginInvoke throws and the catch skips this
            // pass.
            try { _listViewByOrder.BeginInvoke(new Action(() => { if (_TabByID.SelectedTab == _TabByOrder) { try { PopulateOrderList(false); _orderPseudo?.SyncFromSource(); } catch { } } })); } catch { }

            // Order側：ViewコンボをListViewに重ねて「アイテムの上で左クリック編集」を実装
            try
            {
                // The combo's list is the ViewMode names; ItemsProvider then narrows it for each
                // row.
                var modes = Enum.GetNames(typeof(ViewMode));
                _orderViewCombo = new ComboBoxOnListView(_listViewByOrder, -1, modes);
                _orderViewCombo.SetColumnByHeader("View");
                // Decides whether a click opens the View combo. It does not open on the pseudo
                // check area, on empty space, or on group header rows, and any exception counts as
                // "do not open".
                _orderViewCombo.ActivationFilter = ht =>
                {
                    try
                    {
                        if (ht == null) return false;
                        if (PseudoCheckBoxBehavior.HitsPseudoCheck(ht.Location)) return false;
                        var it = ht.Item;
                        if (it == null) return false;
                        if (_listViewByOrder.IsHeaderItem(it)) return false;
                        return true;
                    }
                    catch { return false; }
                };

                // Picks the choices for one row from its Address cell. A bit address offers only
                // Bit, and any other address offers every mode except Bit. With no row the full
                // list is returned, and on error the non-Bit list, or UInt16 and Int16 as a last
                // resort.
                _orderViewCombo.ItemsProvider = (it) =>
                {
                    try
                    {
                        var baseModes = modes.Where(m => !string.Equals(m, nameof(ViewMode.Bit), StringComparison.Ordinal)).ToArray();
                        if (it == null) return modes;

                        // Addressを取得
                        int addrCol = -1;
                        for (int c = 0; c < _listViewByOrder.Columns.Count; c++)
                        {
                            var h = _listViewByOrder.Columns[c]?.Text;
                            if (string.Equals(h, "Address", StringComparison.OrdinalIgnoreCase)) { addrCol = c; break; }
                        }
                        string addrText = null;
                        if (addrCol >= 0 && it.SubItems.Count > addrCol) addrText = it.SubItems[addrCol].Text;

                        if (_owner != null && _owner.IsBitAddress(addrText))
                            return new[] { nameof(ViewMode.Bit) };

                        return baseModes;
                    }
                    catch
                    {
                        try { return modes.Where(m => !string.Equals(m, nameof(ViewMode.Bit), StringComparison.Ordinal)).ToArray(); }
                        catch { return new[] { nameof(ViewMode.UInt16), nameof(ViewMode.Int16) }; }
                    }
                };


                // Runs when a View choice is committed. It parses the mode, with anything
                // unparseable becoming UInt16, then lets the address override it: a bit address
                // forces Bit, and Bit on a non-bit address becomes UInt16. The result goes to the
                // owner, the Order cell and the Channels list. For example, picking Bit for
                // address 40001 when IsBitAddress says no stores and shows UInt16. Rows with ID
                // below 1 are ignored.
                _orderViewCombo.SelectionCommitted += (it, col, text) =>
                {
                    try
                    {
                        int id = it?.Tag is int tagId ? tagId : (int.TryParse(it?.Text, out int parsedId) ? parsedId : -1);
                        if (id < 1) return;
                        if (!Enum.TryParse<ViewMode>(text, out var vm)) vm = ViewMode.UInt16;

                        string addrText = null;
                        try
                        {
                            int addrCol = -1;
                            for (int c = 0; c < _listViewByOrder.Columns.Count; c++)
                            {
                                var h = _listViewByOrder.Columns[c]?.Text;
                                if (string.Equals(h, "Address", StringComparison.OrdinalIgnoreCase)) { addrCol = c; break; }
                            }
                            if (addrCol >= 0 && it != null && it.SubItems.Count > addrCol) addrText = it.SubItems[addrCol].Text;
                        }
                        catch { }

                        if (_owner != null)
                        {
                            if (_owner.IsBitAddress(addrText)) vm = ViewMode.Bit;
                            else if (vm == ViewMode.Bit) vm = ViewMode.UInt16;
                        }

                        _owner.SetChannelViewMode(id, vm);
                        try { if (col >= 0 && it != null && it.SubItems.Count > col) it.SubItems[col].Text = vm.ToString(); } catch { }
                        try { MirrorViewTextToIdList(id, vm.ToString()); } catch { }
                    }
                    catch { }
                };
            }
            catch { }
            // OrderList の F2 ヘッダ編集とキー排他制御を Attach（公開APIを使用）
            try { WireOrderListKeyForHeaderEdit(); } catch { }
        }

        /// <summary>
        /// Sets visibility and enabled state of every Order menu item each time the menu opens.
        /// Edit needs a channel row captured at MouseDown, outside history view and away from the
        /// pseudo check. Rename and Delete appear only on header rows, and group edits are disabled
        /// while the list reports its group edit lock.
        /// </summary>
        private void OnOrderCtxOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // The item under the cursor is found again here. When none is found, the first
                // selected row is used instead, since hit testing can miss on header rows.
                var clientPos = _listViewByOrder.PointToClient(Cursor.Position);
                var it = _listViewByOrder.GetItemAt(clientPos.X, clientPos.Y);

                // GetItemAt で取れない場合（特にヘッダ行でズレる時）は、SelectedItems[0] をフォールバックに使う。
                // ただし「別アイテムの右クリック」では、必ず対象を選択状態へ同期する。
                if (it == null && _listViewByOrder.SelectedItems != null && _listViewByOrder.SelectedItems.Count > 0)
                {
                    it = _listViewByOrder.SelectedItems[0];
                }

                bool isHeader = it != null && _listViewByOrder.IsHeaderItem(it);

                // Uses the ID captured at MouseDown, not the row found here. A header row blocks
                // Edit even if an ID was captured earlier.
                bool hasChannelTarget = !isHeader && _owner != null && !_owner.IsHistoryView() && !_orderCtxOnStateImage && _orderCtxTargetId >= 1 && _orderCtxTargetId <= ChannelConstants.MaxChannels;
                _miEditChannelInOrder.Visible = true;
                _miEditChannelInOrder.Enabled = hasChannelTarget;

                // ロック中は、グループ編集（追加/名称変更/削除）を完全に無効化
                _miRenameGroup.Visible = isHeader;
                _miDeleteGroup.Visible = isHeader;
                _miAddGroup.Visible = true;
                bool allowGroupEdit = true;
                try { allowGroupEdit = !_listViewByOrder.IsGroupEditLocked(); } catch { allowGroupEdit = true; }
                try { _miRenameGroup.Enabled = isHeader && allowGroupEdit; } catch { }
                try { _miDeleteGroup.Enabled = isHeader && allowGroupEdit; } catch { }
                try { _miAddGroup.Enabled = allowGroupEdit; } catch { }

                bool selAnyForLock = false;
                try { selAnyForLock = _listViewByOrder.SelectedItems != null && _listViewByOrder.SelectedItems.Count > 0; } catch { selAnyForLock = false; }
                // When nothing is selected, the row under the cursor is selected, so Assign and
                // Plot Only act on it rather than on an empty selection.
                if (!selAnyForLock && it != null)
                {
                    try
                    {
                        foreach (ListViewItem li in _listViewByOrder.Items) li.Selected = false;
                        it.Selected = true;
                        it.Focused = true;
                    }
                    catch { }
                }
                _miAssignToGroup.Visible = true;
                // The Assign submenu is rebuilt on every opening so it lists the groups as they
                // are right now.
                PopulateAssignSubMenu();
                try { _miAssignToGroup.Enabled = allowGroupEdit; } catch { }
                _miPlotOnlyThisGroup.Visible = isHeader;
                try
                {
                    // Determine group name (for header row only)
                    string gname = isHeader ? _listViewByOrder.ExtractGroupNameFromHeaderItem(it) : null;
                    // Checked when this header's group is the one already being plotted alone;
                    // comparison ignores case using the current culture.
                    _miPlotOnlyThisGroup.Enabled = isHeader && (_owner != null);
                    _miPlotOnlyThisGroup.Checked = isHeader && !string.IsNullOrWhiteSpace(gname)
                        && string.Equals(_plotOnlyGroupName, gname, StringComparison.CurrentCultureIgnoreCase);

                    // Highlight persisted state in OrderListView (for snapshot rebuild)
                    try { _listViewByOrder.SetPlotOnlyGroupName(_plotOnlyGroupName); } catch { }
                }
                catch { _miPlotOnlyThisGroup.Checked = false; }
                // Expand and Collapse All are disabled together with group editing while the lock
                // is on.
                _miExpandAll.Enabled = allowGroupEdit;
                _miCollapseAll.Enabled = allowGroupEdit;
            }
            catch { }
        }

        // 左リストのドラッグ開始：現在の選択（複数）からチャネルIDを拾ってドラッグ情報を作る
        private void OnIdListItemDrag(object sender, ItemDragEventArgs e)
        {
            // The try/finally clears the plot drag IDs however the drag ends. DoDragDrop does not
            // return until the drop or cancel is finished, so the field is set only for the drag's
            // lifetime.
            try
            {
                try
                {
                    _draggingChannelIdsForPlot = null;

                    var item = e?.Item as ListViewItem;
                    if (item == null) return;

                    // Collects IDs from every selected row, in SelectedItems order, dropping
                    // duplicates and anything outside 1..MaxChannels. When that gives nothing, the
                    // dragged row alone is used. For rows 7 and 12 selected, the data carries
                    // ChannelIds {7, 12}, ChannelId 7 and the text "7,12".
                    List<int> ids = new List<int>();

                    // 左リストで複数選択されている場合は、選択されている全部をIDリストにして運ぶ
                    try
                    {
                        if (_listViewByID.SelectedItems != null && _listViewByID.SelectedItems.Count > 0)
                        {
                            foreach (ListViewItem selected in _listViewByID.SelectedItems)
                            {
                                int id = selected.Tag is int t ? t : (int.TryParse(selected.Text, out int selectedId) ? selectedId : -1);
                                if (id >= 1 && id <= ChannelConstants.MaxChannels && !ids.Contains(id))
                                    ids.Add(id);
                            }
                        }
                    }
                    catch { }

                    if (ids.Count == 0)
                    {
                        int id = item.Tag is int t0 ? t0 : (int.TryParse(item.Text, out int parsedId) ? parsedId : -1);
                        if (id >= 1 && id <= ChannelConstants.MaxChannels)
                            ids.Add(id);
                    }

                    if (ids.Count == 0) return;

                    // Stored before DoDragDrop because OnQueryContinueDragMaybeDropToPlot needs
                    // these IDs while the drag loop runs.
                    _draggingChannelIdsForPlot = ids;

                    var data = new DataObject();
                    // The same IDs are offered in several formats: the app's own named formats, a
                    // plain int holding the first ID, and comma-separated text, so the drop target
                    // can read whichever it supports.
                    data.SetData("SydeFen.ChannelId", ids[0]);
                    data.SetData("SydeFen.ChannelIds", ids.ToArray());
                    try { data.SetData(typeof(int), ids[0]); } catch { }
                    try { data.SetText(string.Join(",", ids)); } catch { }

                    _listViewByID.DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move);
                }
                catch { }
            }
            finally
            {
                // 左リスト内で完了したドラッグで右側へ誤って残るのを防ぐ
                _draggingChannelIdsForPlot = null;
            }
        }

        /// <summary>
        /// Scrolls a list by rows while something is dragged over it. The cursor must be within 32
        /// px of the top or bottom edge, inside the list's width, and 70 ms must have passed since
        /// the last step. Within 16 px of an edge the step is two rows. For example, with a client
        /// height of 300, Y = 290 scrolls down two rows, moving the top row from 10 to 12. The new
        /// top row is clamped to the list's range.
        /// </summary>
        private void AutoScrollListViewDuringDrag(ListView listView, Point clientPoint)
        {
            try
            {
                if (listView == null || listView.Items == null || listView.Items.Count == 0)
                    return;

                if (clientPoint.X < 0 || clientPoint.X > listView.ClientSize.Width)
                    return;

                int direction = 0;
                if (clientPoint.Y < 32)
                    direction = -1;
                else if (clientPoint.Y > listView.ClientSize.Height - 32)
                    direction = 1;

                if (direction == 0)
                    return;

                int now = Environment.TickCount;
                if (now - _lastListDragAutoScrollTick < 70)
                    return;

                _lastListDragAutoScrollTick = now;

                int top = 0;
                try { top = listView.TopItem != null ? listView.TopItem.Index : 0; }
                catch { top = 0; }

                int step = direction;
                try
                {
                    if (clientPoint.Y < 16 || clientPoint.Y > listView.ClientSize.Height - 16)
                        step *= 2;
                }
                catch { }

                int nextTop = top + step;
                if (nextTop < 0) nextTop = 0;
                if (nextTop >= listView.Items.Count) nextTop = listView.Items.Count - 1;
                // Nothing to do when clamping left the top row unchanged, as at either end of the
                // list.
                if (nextTop == top) return;

                try
                {
                    // If setting TopItem throws, EnsureVisible is tried instead, which scrolls
                    // only as far as needed to bring the row into view.
                    listView.TopItem = listView.Items[nextTop];
                }
                catch
                {
                    try { listView.Items[nextTop].EnsureVisible(); }
                    catch { }
                }
            }
            catch
            {
            }
        }

        // 左リストのドラッグ中にマウスがPlotへ入ったら、左リストのドラッグを右側へ受け渡す
        private void OnQueryContinueDragMaybeDropToPlot(object sender, QueryContinueDragEventArgs e)
        {
            // Acts only for drags that started in the Channels list and carry plot IDs. Bit 1 of
            // KeyState is the left mouse button, so the rest runs once, on release.
            try
            {
                if (sender != _listViewByID) return;
                if (_draggingChannelIdsForPlot == null || _draggingChannelIdsForPlot.Count == 0) return;
                if (e == null) return;

                // 左ボタンが離れたタイミングのみ処理
                bool leftStillDown = (e.KeyState & 1) == 1;
                if (leftStillDown) return;

                // Control.MousePosition is in screen coordinates, which is what the owner's drop
                // test takes.
                Point local = Control.MousePosition;

                // Plot上でのドロップなら左リスト側の選択解除だけ抑止する。追加処理はPlot側に1回だけ任せる。
                bool handled = false;
                // The owner decides whether the screen point lies on a plot and, if so, adds the
                // channels itself. Cancelling the drag then keeps any other target from also
                // handling the drop. When the owner declines, the drag goes on as normal.
                try { handled = _owner != null && _owner.TryAddChannelsByDropScreenPoint(_draggingChannelIdsForPlot, local); } catch { handled = false; }
                if (handled)
                {
                    e.Action = DragAction.Cancel;
                    try
                    {
                        _dragIndex = -1;
                        _draggingHeader = false;
                        _dragSelectedItems = null;
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Starts a drag from the Group list. It records the start row, whether that row is a group
        /// header, and the selected channel rows. It then builds the IDs: every channel in the
        /// dragged group in display order for a header, otherwise the selected channels, with the
        /// dragged row as the last fallback. The data carries the row itself for OrderList_DragDrop
        /// and the IDs for the plot. The finally block clears all drag state once DoDragDrop
        /// returns.
        /// </summary>
        private void OrderList_ItemDrag(object sender, ItemDragEventArgs e)
        {
            try
            {
                try
                {
                    var item = e.Item as ListViewItem;
                    _dragIndex = item?.Index ?? -1;

                    // Header rows are never added to the moving set; a header drag reorders groups
                    // instead.
                    _draggingHeader = item != null && _listViewByOrder.IsHeaderItem(item);

                    // Ctrl+Shift / Shift の複数選択対応
                    _dragSelectedItems = new List<ListViewItem>();
                    try
                    {
                        foreach (ListViewItem li in _listViewByOrder.SelectedItems)
                        {
                            if (_listViewByOrder.IsHeaderItem(li)) continue;
                            _dragSelectedItems.Add(li);
                        }
                    }
                    catch { _dragSelectedItems.Clear(); }

                    // A drag can start on a row that is not selected, in which case that row alone
                    // moves.
                    if (_dragSelectedItems.Count == 0 && item != null && !_draggingHeader)
                    {
                        _dragSelectedItems.Add(item);
                    }

                    if (_dragIndex >= 0)
                    {
                        try
                        {
                            var ids = new List<int>();
                            if (_draggingHeader)
                            {
                                // フォルダ（グループ）ごとドラッグしている場合：
                                // 現在の表示順でグループ内のチャネルを ID 化しておく。
                                try
                                {
                                    string groupName = _listViewByOrder.ExtractGroupNameFromHeaderItem(item);
                                    if (!string.IsNullOrWhiteSpace(groupName))
                                    {
                                        var groupItems = _listViewByOrder.GetItemsInGroup(groupName);
                                        if (groupItems != null)
                                        {
                                            for (int gi = 0; gi < groupItems.Count; gi++)
                                            {
                                                var li = groupItems[gi];
                                                if (li == null || _listViewByOrder.IsHeaderItem(li)) continue;
                                                int id = li.Tag is int t2 ? t2 : (int.TryParse(li.Text, out int parsedId) ? parsedId : -1);
                                                if (id >= 1 && id <= ChannelConstants.MaxChannels && !ids.Contains(id))
                                                    ids.Add(id);
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }

                            // チャネル複数選択ドラッグ：ドロップ先へ渡すためにID一覧を保持
                            if (!_draggingHeader && _dragSelectedItems != null)
                            {
                                for (int mi = 0; mi < _dragSelectedItems.Count; mi++)
                                {
                                    var li = _dragSelectedItems[mi];
                                    int t = li?.Tag is int tt ? tt : (int.TryParse(li?.Text, out int parsedId) ? parsedId : -1);
                                    if (t >= 1 && t <= ChannelConstants.MaxChannels && !ids.Contains(t))
                                        ids.Add(t);
                                }
                            }

                            if (ids.Count == 0)
                            {
                                int t = item?.Tag is int t2 ? t2 : (int.TryParse(item?.Text, out int id2) ? id2 : -1);
                                if (t >= 1 && t <= ChannelConstants.MaxChannels) ids.Add(t);
                            }

                            // DoDragDrop 呼び出し前に ID 一覧を保存
                            _draggingChannelIdsForPlot = ids;
                        }
                        catch { _draggingChannelIdsForPlot = null; }
                        var data = new DataObject();
                        // Stored both under the ListViewItem type and under the name
                        // "ListViewItem", matching the two formats the DragEnter and DragOver
                        // handlers test for.
                        try { data.SetData(typeof(ListViewItem), e.Item); } catch { }
                        try { data.SetData("ListViewItem", e.Item); } catch { }
                        try
                        {
                            // PlotPanelManager 側で受け取れるよう、チャネルIDも同時に渡す
                            var folderMoveChannelIds = _draggingChannelIdsForPlot;
                            if (folderMoveChannelIds != null && folderMoveChannelIds.Count > 0)
                            {
                                data.SetData("SydeFen.ChannelId", folderMoveChannelIds[0]);
                                data.SetData("SydeFen.ChannelIds", folderMoveChannelIds.ToArray());
                                try { data.SetData(typeof(int), folderMoveChannelIds[0]); } catch { }
                                try { data.SetData(DataFormats.Text, string.Join(",", folderMoveChannelIds)); } catch { }
                                try { data.SetData(DataFormats.UnicodeText, string.Join(",", folderMoveChannelIds)); } catch { }
                            }
                        }
                        catch { }

                        // Modal until the drop or cancel. OrderList_DragDrop runs inside this
                        // call, while the drag fields set above are still valid.
                        _listViewByOrder.DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move);
                    }
                }
                catch (Exception )
                {
                    // On an exception the drag state is cleared here, and the finally block clears
                    // it again together with the plot IDs.
                    _dragIndex = -1;
                    _draggingHeader = false;
                    _dragSelectedItems = null;
                }
            }
            finally
            {
                _draggingChannelIdsForPlot = null;
                _dragIndex = -1;
                _draggingHeader = false;
                _dragSelectedItems = null;
            }
        }

        /// <summary>
        /// Handles a drop onto the Group list. With a header drag it reorders group names. With a
        /// channel drag it moves the dragged channels into the destination group at the drop
        /// position, updates both lists and the owner, and pushes order snapshots. The finally
        /// block restores drawing, recovers an empty list, and after any change reapplies the plot
        /// filter and saves.
        /// </summary>
        private void OrderList_DragDrop(object sender, DragEventArgs e)
        {
            // When group editing is locked, the lock message is shown and the drag state cleared
            // before BeginUpdate, so this early return needs no EndUpdate.
            if (!EnsureGroupEditUnlocked()) { try { _dragIndex = -1; _draggingHeader = false; _dragSelectedItems = null; } catch { } return; }

            bool structureChanged = false;


            _listViewByOrder.BeginUpdate();

            // 本体の処理（ロック解除済みの前提で既存ロジックを実行）
            try
            {
                // Guards against a stale start index, for example when the list was rebuilt while
                // the drag was in progress.
                if (_dragIndex < 0 || _dragIndex >= _listViewByOrder.Items.Count) return;

                var lvo = _listViewByOrder; // ローカルに退避
                var cp = lvo.PointToClient(new Point(e.X, e.Y));
                var destItem = lvo.GetItemAt(cp.X, cp.Y);

                // グループの並べ替え処理
                if (_draggingHeader)
                {
                    var srcItem = lvo.Items[_dragIndex];

                    if (!lvo.IsHeaderItem(srcItem)) return;

                    string srcName = lvo.ExtractGroupNameFromHeaderItem(srcItem);
                    if (string.IsNullOrWhiteSpace(srcName)) return;

                    // The destination group is the header's name when dropped on a header, or the
                    // group column of the channel dropped on. On empty space it stays null and the
                    // group goes to the end.
                    string destName = null;
                    if (destItem != null)
                    {
                        if (lvo.IsHeaderItem(destItem))
                        {
                            destName = lvo.ExtractGroupNameFromHeaderItem(destItem);
                        }
                        else
                        {
                            int groupColIdx = FindOrderGroupColumnIndex();
                            if (groupColIdx >= 0 && destItem.SubItems.Count > groupColIdx)
                                destName = destItem.SubItems[groupColIdx].Text;
                        }
                    }

                    // 現在のヘッダ順をそのまま採用して並べ替えする
                    var order = BuildCurrentGroupHeaderOrder();
                    // With fewer than two groups there is nothing to reorder.
                    if (order == null || order.Count <= 1) return;

                    int srcIdx = order.FindIndex(n => string.Equals(n, srcName, StringComparison.OrdinalIgnoreCase));
                    if (srcIdx < 0) return;

                    // Worked through with order [A, B, C, D]. Dropping C on A gives srcIdx 2 and
                    // destIdx 0; removing C and inserting at 0 gives [C, A, B, D]. Dropping A on C
                    // gives srcIdx 0 and destIdx 2; after removal [B, C, D], inserting at 2 gives
                    // [B, C, A, D], so a group dragged downward lands after its target. A drop on
                    // empty space goes to the end.
                    int destIdx = (destName == null) ? order.Count - 1 : order.FindIndex(n => string.Equals(n, destName, StringComparison.OrdinalIgnoreCase));
                    if (destIdx < 0) destIdx = order.Count - 1;
                    if (srcIdx == destIdx) return;

                    var movedName = order[srcIdx];
                    order.RemoveAt(srcIdx);
                    if (destIdx < 0) destIdx = 0;
                    if (destIdx > order.Count) destIdx = order.Count;
                    order.Insert(destIdx, movedName);

                    // The new order is given to the list and the groups are rebuilt from it. The
                    // order is then handed to the owner too, so its snapshot holds the same
                    // sequence.
                    try { lvo.SetGroupOrder(order); } catch { }
                    try { lvo.RebuildGroupsFromItems(); } catch { }

                    // OrderList 側が順序を再構築する場合があるため、最終的なグループヘッダ順を Owner のスナップショットへ再登録する
                    try { _owner.UpdateGroupOrderSnapshot(order, false); } catch { }

                    structureChanged = true;

                    // 移動後のフォルダ（グループ）ヘッダを選択する
                    try
                    {
                        // Reselects the moved group's header and scrolls to it, so the user can
                        // see where it landed.
                        foreach (ListViewItem li in lvo.Items)
                            li.Selected = false;

                        for (int si = 0; si < lvo.Items.Count; si++)
                        {
                            var li = lvo.Items[si];
                            if (!lvo.IsHeaderItem(li)) continue;
                            string hn = lvo.ExtractGroupNameFromHeaderItem(li);
                            if (string.Equals(hn, movedName, StringComparison.OrdinalIgnoreCase))
                            {
                                li.Selected = true;
                                li.Focused = true;
                                try { lvo.EnsureVisible(si); } catch { }
                                break;
                            }
                        }
                    }
                    catch { }

                    // This return still runs the finally block, which saves because
                    // structureChanged is set.
                    return;
                }

                // チャネル（アイテム）の並べ替え処理
                // 複数選択で一緒に動かせるよう、ドラッグ開始時点での選択状態を優先して移動対象を決める
                var movingItems = (_dragSelectedItems != null && _dragSelectedItems.Count > 0)
                    ? _dragSelectedItems.Where(it => it != null && !lvo.IsHeaderItem(it)).Distinct().ToList()
                    : new List<ListViewItem> { lvo.Items[_dragIndex] };
                if (movingItems.Count == 0) return;

                var srcItem2 = lvo.Items[_dragIndex];
                if (lvo.IsHeaderItem(srcItem2)) return;

                // ドロップ先グループ名の決定（ヘッダ上/アイテム上で切り替え）
                string destGroupName = null;
                int groupCol = FindOrderGroupColumnIndex();

                if (destItem != null)
                {
                    if (lvo.IsHeaderItem(destItem))
                    {
                        destGroupName = lvo.ExtractGroupNameFromHeaderItem(destItem);
                    }
                    else if (groupCol >= 0 && destItem.SubItems.Count > groupCol)
                    {
                        destGroupName = destItem.SubItems[groupCol].Text;
                    }
                }

                if (string.IsNullOrWhiteSpace(destGroupName))
                {
                    if (groupCol >= 0 && srcItem2.SubItems.Count > groupCol)
                        destGroupName = srcItem2.SubItems[groupCol].Text;
                }
                if (string.IsNullOrWhiteSpace(destGroupName))
                    destGroupName = "DefaultGroup";

                // いったん現在のアイテム列を、ヘッダ要素を除外して作る（移動対象は後でまとめて処理する）
                var flat = lvo.Items.Cast<ListViewItem>().Where(it => !lvo.IsHeaderItem(it)).ToList();

                var movedIds = new List<int>(movingItems.Count);


            


                // 移動対象（複数）のグループ列を更新し、ドロップ先ヘッダ配下へまとめて移動する
                foreach (var mi in movingItems)
                {
                    // The group change is written to three places for each moved channel: the
                    // Order row's group column, the Channels row's group column, and the owner's
                    // record.
                    try { SetOrderItemGroupColumn(mi, destGroupName); } catch { }

                    int movedId = mi.Tag is int tt ? tt : (int.TryParse(mi.Text, out int parsedMiId) ? parsedMiId : -1);
                    if (movedId > 0)
                    {
                        movedIds.Add(movedId);
                        TrySetIdListGroupSubItem(movedId, destGroupName);
                        try { _owner.UpdateChannelGroup(movedId, destGroupName); } catch { }
                    }
                }

                // Lets the list move the rows under the new group. The row order is then set again
                // from the snapshot just below.
                try { lvo.MoveItemsToGroup(destGroupName, movingItems); } catch { }

            

                // Example with flat [1, 2, 3, 4, 5], moving {4, 2} and dropping on row 1.
                // Remaining is [1, 3, 5] and the insert index is 0. The moved rows keep their
                // display order, [2, 4], giving [2, 4, 1, 3, 5].
                var remaining = flat.Where(it => !movingItems.Contains(it)).ToList();
                int insertIndex = CalculateDropInsertIndex(remaining, destItem, destGroupName, groupCol, lvo);

                var ordered = flat.Where(it => movingItems.Contains(it)).ToList();
                remaining.InsertRange(insertIndex, ordered);

                // Only channel rows are put back; header rows are not part of this list.
                // RebuildGroupsFromItems then regroups the list from the rows' group data.
                lvo.Items.Clear();
                if (remaining.Count > 0) lvo.Items.AddRange(remaining.ToArray());
                try { lvo.RebuildGroupsFromItems(); } catch { }

                structureChanged = true;

                // 対象を選択してドロップ後に強調表示する
                try
                {
                    foreach (ListViewItem li in lvo.Items)
                        li.Selected = false;

                    // Reselects the moved channels by ID, since their indexes have changed, and
                    // scrolls to the first one.
                    if (movedIds.Count > 0)
                    {
                        for (int si = 0; si < lvo.Items.Count; si++)
                        {
                            var li = lvo.Items[si];
                            int id = li.Tag is int t ? t : (int.TryParse(li.Text, out int parsedId) ? parsedId : -1);
                            if (id > 0 && movedIds.Contains(id))
                                li.Selected = true;
                        }

                        for (int si = 0; si < lvo.Items.Count; si++)
                        {
                            var li = lvo.Items[si];
                            int id = li.Tag is int t ? t : (int.TryParse(li.Text, out int parsedId) ? parsedId : -1);
                            if (id <= 0 || !movedIds.Contains(id)) continue;
                            try { lvo.EnsureVisible(si); } catch { }
                            break;
                        }
                    }

                    lvo.Focus();
                }
                catch { }

                ApplyCurrentOrderToOwner();

                // 左リスト側の順序を右リストのドラッグ結果と同期する
                try
                {
                    // Sends the new channel display order to the owner, keeping only IDs in
                    // 1..MaxChannels and leaving out header rows.
                    var displayIds = lvo.Items
                       .Cast<ListViewItem>()
                       .Where(it => it != null && !lvo.IsHeaderItem(it))
                       .Select(it => { int rid = it.Tag is int t1 ? t1 : (int.TryParse(it.Text, out int parsedRid) ? parsedRid : -1); return rid; })
                       .Where(id => id >= 1 && id <= ChannelConstants.MaxChannels)
                       .ToArray();

                    _owner.UpdateChannelListOrderSnapshot(displayIds);
                }
                catch { }

                // 構造変更時はチャネル順とグループ順のスナップショットも更新する
                try
                {
                    if (structureChanged)
                    {
                        try
                        {
                            var orderIds = _listViewByOrder.Items
                               .Cast<ListViewItem>()
                               .Where(it => it != null && !_listViewByOrder.IsHeaderItem(it))
                               .Select(it => { int oid = it.Tag is int t2 ? t2 : (int.TryParse(it.Text, out int parsedOid) ? parsedOid : -1); return oid; })
                               .Where(id => id >= 1 && id <= ChannelConstants.MaxChannels)
                               .ToArray();

                            _owner.UpdateChannelListOrderSnapshot(orderIds);
                        }
                        catch { }

                        // Group order is read back from the rebuilt list and pushed again, since
                        // the regrouping may have changed which headers exist.
                        var groupOrder = BuildCurrentGroupHeaderOrder();
                        if (groupOrder != null && groupOrder.Count > 0)
                            _owner.UpdateGroupOrderSnapshot(groupOrder, false);
                    }
                }
                catch { }
            }
            catch (Exception )
            {

            }
            finally
            {
                // 例外・早期 return でも確実に再描画を復帰させる
                try { _listViewByOrder.EndUpdate(); } catch { }

                // Runs whether the drop succeeded or not. If the list came out empty while the
                // Channels list still has displayable channels, it is rebuilt from scratch.
                try
                {
                    RecoverOrderListIfUnexpectedlyEmpty();
                }
                catch { }

                try
                {
                    // Pushes the group order one final time after EndUpdate, then reapplies the
                    // plot filter to the new membership and saves.
                    if (structureChanged)
                    {
                        var order = BuildCurrentGroupHeaderOrder();
                        if (order != null && order.Count > 0)
                            _owner.UpdateGroupOrderSnapshot(order, false);

                        try { ReapplyPlotOnlyGroupFilter(); } catch { }
                        PersistHistoryStateNow();
                    }
                }
                catch { }

                _dragIndex = -1;
                _draggingHeader = false;
                _dragSelectedItems = null;
            }
        }

        /// <summary>
        /// Gives the position in the remaining channel rows where the moved rows go. Dropping on a
        /// channel row puts them just before it. Dropping on a header puts them after that group's
        /// last row, or at the end when the group has no rows left. Anything else goes to the end.
        /// An empty list gives 0.
        /// </summary>
        private int CalculateDropInsertIndex(List<ListViewItem> remaining, ListViewItem target, string destGroupName, int groupCol, OrderListView lvo)
        {
            try
            {
                if (remaining == null || remaining.Count == 0) return 0;

                // アイテム同士のドロップ: ターゲットの直前に挿入
                if (target != null && !lvo.IsHeaderItem(target))
                {
                    int idx = remaining.IndexOf(target);
                    if (idx >= 0) return idx;
                }

                // ヘッダ上にドロップ: そのグループの最後に挿入（同グループ項目が無ければ末尾）
                if (target != null && lvo.IsHeaderItem(target))
                {
                    // Example: remaining rows in groups [A, A, B, A, C] with destination A. The
                    // last A is at index 3, so the rows go in at 4.
                    int lastIdx = -1;
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        var it = remaining[i];
                        string g = null;
                        try { if (groupCol >= 0 && it.SubItems.Count > groupCol) g = it.SubItems[groupCol].Text; }
                        catch { }

                        if (string.Equals(g, destGroupName, StringComparison.OrdinalIgnoreCase))
                            lastIdx = i;
                    }
                    return (lastIdx >= 0) ? (lastIdx + 1) : remaining.Count;
                }

                return remaining.Count;
            }
            catch
            {
                // On an exception the rows go to the end; a null list gives 0.
                return remaining?.Count ?? 0;
            }
        }

        /// <summary>
        /// Lists group names in display order. Header rows come first; names found only in channel
        /// rows' group column are appended after them. Duplicates are dropped ignoring case,
        /// keeping the first spelling. An exception gives an empty list.
        /// </summary>
        private List<string> BuildCurrentGroupHeaderOrder()
        {
            try
            {
                var lvo = _listViewByOrder;
                var order = new List<string>();

                // 1) フォルダ（グループヘッダ）として登録されているもの
                for (int i = 0; i < lvo.Items.Count; i++)
                {
                    var it = lvo.Items[i];
                    if (!lvo.IsHeaderItem(it)) continue;
                    string name = lvo.ExtractGroupNameFromHeaderItem(it);
                    if (!string.IsNullOrWhiteSpace(name) && !order.Contains(name, StringComparer.OrdinalIgnoreCase))
                        order.Add(name);
                }

                // 2) チャンネル側のグループ列（フォールバック）
                int gCol = FindOrderGroupColumnIndex();
                if (gCol >= 0)
                {
                    for (int i = 0; i < lvo.Items.Count; i++)
                    {
                        var it = lvo.Items[i];
                        if (it == null) continue;
                        if (lvo.IsHeaderItem(it)) continue;
                        string name = null;
                        if (it.SubItems != null && it.SubItems.Count > gCol)
                            name = (it.SubItems[gCol].Text ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(name) && !order.Contains(name, StringComparer.OrdinalIgnoreCase))
                            order.Add(name);
                    }
                }

                return order;
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Order表示を再構築する
        /// </summary>
        internal void RebuildOrderList()
        {
            // Passes forceRebuild, so the list is rebuilt even when the signature has not changed,
            // and then refreshes the pseudo checks.
            try { PopulateOrderList(true); _orderPseudo?.SyncFromSource(); } catch { }
        }

        /// <summary>
        /// Asks the chart to center a channel when one becomes selected in either list.
        /// Deselection, header rows, IDs outside 1..MaxChannels, and selections made by
        /// SelectChannelIdFromChartView are ignored.
        /// </summary>
        private void OnChannelListSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            try
            {
                if (_suppressSelectionCenterRequest) return;
                if (e == null || !e.IsSelected || e.Item == null)
                    return;

                if (sender == _listViewByOrder && _listViewByOrder != null && _listViewByOrder.IsHeaderItem(e.Item))
                    return;

                int id = e.Item.Tag is int tag ? tag : (int.TryParse(e.Item.Text, out int parsed) ? parsed : -1);
                if (id < 1 || id > ChannelConstants.MaxChannels) return;

                _owner?.CenterSelectedChannelInChartView(id);
            }
            catch { }
        }

        /// <summary>
        /// Selects the chart's channel in both lists without triggering a center request back to
        /// the chart. The finally block resets the flag even if selecting throws.
        /// </summary>
        internal void SelectChannelIdFromChartView(int id)
        {
            if (id < 1 || id > ChannelConstants.MaxChannels) return;
            try
            {
                _suppressSelectionCenterRequest = true;
                SelectChannelItem(_listViewByID, id, null);
                SelectChannelItem(_listViewByOrder, id, item => (_listViewByOrder == null || !_listViewByOrder.IsHeaderItem(item)));
            }
            finally
            {
                _suppressSelectionCenterRequest = false;
            }
        }

        /// <summary>
        /// Selects the first row whose ID matches and deselects every other row, then focuses the
        /// match and scrolls it into view. When nothing matches, the selection is simply cleared.
        /// canSelect, when given, skips rows before they are compared, such as group headers.
        /// </summary>
        private static void SelectChannelItem(ListView listView, int id, Func<ListViewItem, bool> canSelect)
        {
            if (listView == null || id < 1) return;
            listView.BeginUpdate();
            try
            {
                ListViewItem match = null;
                foreach (ListViewItem item in listView.Items)
                {
                    if (item == null) continue;
                    if (canSelect != null && !canSelect(item)) continue;

                    int itemId = item.Tag is int tag ? tag : (int.TryParse(item.Text, out int parsed) ? parsed : -1);
                    if (itemId == id)
                    {
                        match = item;
                        break;
                    }
                }

                foreach (ListViewItem item in listView.Items)
                {
                    try { item.Selected = (item == match); } catch { }
                }

                if (match != null)
                {
                    match.Focused = true;
                    try { match.EnsureVisible(); } catch { }
                }
            }
            finally
            {
                try { listView.EndUpdate(); } catch { }
            }
        }

        /// <summary>
        /// Group編集内部の記憶をリセット（ヘッダ選択参照などに使用）
        /// </summary>
        internal void ResetOrderGroupMetadata()
        {
            try { _listViewByOrder?.ResetGroupMetadata(); } catch { }
        }
        /// <summary>
        /// Returns the group that the first selected row belongs to. A header gives its own name; a
        /// channel row gives its trimmed group column, or its ListViewGroup header when that cell
        /// is blank. No selection gives null.
        /// </summary>
        private string GetSelectedGroupName()
        {
            try
            {
                if (_listViewByOrder.SelectedItems == null || _listViewByOrder.SelectedItems.Count == 0) return null;
                var it = _listViewByOrder.SelectedItems[0];

                if (_listViewByOrder.IsHeaderItem(it))
                {
                    return _listViewByOrder.ExtractGroupNameFromHeaderItem(it);
                }

                int idx = FindOrderGroupColumnIndex();
                if (idx >= 0 && it.SubItems.Count > idx)
                {
                    var name = it.SubItems[idx].Text;
                    if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
                }

                try { return it.Group?.Header; } catch { }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns a group name not yet in use, ignoring case, by adding " 2", " 3" and so on. With
        /// "Group" and "Group 2" taken, "Group" becomes "Group 3". Names come from the list's group
        /// records and Groups, and from header rows only if both of those are empty. After 1998
        /// tries a 4-character Guid suffix is used; a blank base becomes DefaultGroup.
        /// </summary>
        private string MakeUniqueGroupName(string baseName)
        {
            try
            {
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var name in _listViewByOrder.GetAllGroupNames())
                    existing.Add(name);

                foreach (ListViewGroup g in _listViewByOrder.Groups)
                    existing.Add(g.Header);

                if (existing.Count == 0)
                {
                    for (int i = 0; i < _listViewByOrder.Items.Count; i++)
                    {
                        var it = _listViewByOrder.Items[i];
                        if (_listViewByOrder.IsHeaderItem(it))
                        {
                            var name = _listViewByOrder.ExtractGroupNameFromHeaderItem(it);
                            if (!string.IsNullOrWhiteSpace(name))
                                existing.Add(name);
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(baseName)) baseName = "DefaultGroup";
                var candidate = baseName.Trim();

                if (!existing.Contains(candidate)) return candidate;

                for (int i = 2; i < 2000; i++)
                {
                    string name = candidate + " " + i;
                    if (!existing.Contains(name)) return name;
                }

                return candidate + " " + Guid.NewGuid().ToString("N").Substring(0, 4);
            }
            catch
            {
                return baseName ?? "DefaultGroup";
            }
        }
        /// <summary>
        /// Returns the DefaultGroup ListViewGroup, creating and registering it if Groups has none.
        /// Group edits call it first so moved channels always have a default group to go to.
        /// </summary>
        private ListViewGroup EnsureDefaultGroup()
        {
            try
            {
                foreach (ListViewGroup g in _listViewByOrder.Groups)
                {
                    if (string.Equals(g.Header,"DefaultGroup", StringComparison.OrdinalIgnoreCase))
                        return g;
                }
            }
            catch { }

            var dg = new ListViewGroup("DefaultGroup", HorizontalAlignment.Left);
            try { _listViewByOrder.Groups.Add(dg); } catch { }
            try { _listViewByOrder.EnsureGroupNameMetadata("DefaultGroup"); } catch { }
            return dg;
        }

        /// <summary>
        /// Rebuilds the Assign submenu: one item per known group, sorted by current culture
        /// ignoring case, with DefaultGroup always included, then a separator and "New Group". Each
        /// item's Tag holds the ListViewGroup it assigns to, created if needed. Header rows are
        /// scanned only when the list reports no group names.
        /// </summary>
        private void PopulateAssignSubMenu()
        {
            try
            {
                // Ensure default group is available so items can always be assigned back to it
                EnsureDefaultGroup();
        
                _miAssignToGroup.DropDownItems.Clear();
        
                var groupNames = _listViewByOrder.GetAllGroupNames() ?? new List<string>();
                if (groupNames.Count == 0)
                {
                    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < _listViewByOrder.Items.Count; i++)
                    {
                        var it = _listViewByOrder.Items[i];
                        if (_listViewByOrder.IsHeaderItem(it))
                        {
                            var name = _listViewByOrder.ExtractGroupNameFromHeaderItem(it);
                            if (!string.IsNullOrWhiteSpace(name)) set.Add(name);
                        }
                    }
                    groupNames = set.ToList();
                }
        
                // Force always include default
                if (!groupNames.Any(n => string.Equals(n, "DefaultGroup", StringComparison.OrdinalIgnoreCase)))
                    groupNames.Add("DefaultGroup");
        
                groupNames = groupNames.Distinct(StringComparer.OrdinalIgnoreCase)
                                       .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                                       .ToList();
        
                foreach (var gn in groupNames)
                {
                    var grp = GetOrCreateOrderGroup(gn);
                    var mi = new ToolStripMenuItem(gn) { Tag = grp };
                    mi.Enabled = true;
                    mi.Click += (s, e) =>
                    {
                        var target = (ListViewGroup)((ToolStripMenuItem)s).Tag;
                        AssignSelectedToGroup(target);
                    };
                    _miAssignToGroup.DropDownItems.Add(mi);
                }
        
                _miAssignToGroup.DropDownItems.Add(new ToolStripSeparator());
                var miNew = new ToolStripMenuItem("New Group");
                // "New Group" makes a fresh unique name, such as "New Group 2" when "New Group"
                // already exists, and assigns the selection to it.
                miNew.Click += (s, e) =>
                {
                    var name = MakeUniqueGroupName("New Group".Trim());
                    var g = GetOrCreateOrderGroup(name);
                    try { _listViewByOrder.EnsureGroupNameMetadata(name); } catch { }
                    AssignSelectedToGroup(g);
                };
                _miAssignToGroup.DropDownItems.Add(miNew);
            }
            catch { }
        }

        /// <summary>
        /// Moves the selected rows into group g in two passes. Selected headers move their whole
        /// group. Selected channels move one by one, skipping any already moved with their group.
        /// Every source group is then removed if it has no channels left. The finally block
        /// regroups, restores drawing, reapplies the filter and saves.
        /// </summary>
        private void AssignSelectedToGroup(ListViewGroup g)
        {
            if (g == null) return;
            if (!EnsureGroupEditUnlocked()) return;

            var changedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _listViewByOrder.BeginUpdate();

            try
            {
                try
                {
                    string destName = g.Header;
                    int groupCol = FindOrderGroupColumnIndex();

                    var movedItems = new HashSet<ListViewItem>();

                    // フォルダ（グループヘッダ）が選択されている場合は、そのグループ全体を新グループ名へまとめて移動する
                    foreach (ListViewItem it in _listViewByOrder.SelectedItems)
                    {
                        if (!_listViewByOrder.IsHeaderItem(it)) continue;
                        string srcName = _listViewByOrder.ExtractGroupNameFromHeaderItem(it);
                        if (string.IsNullOrWhiteSpace(srcName)) continue;

                        changedGroups.Add(srcName);
                        var groupItems = _listViewByOrder.GetItemsInGroup(srcName);

                        // Each channel of the selected group gets the new name in both lists and
                        // in the owner before the whole group's rows are moved together in one
                        // call, keeping their order.
                        foreach (var moved in groupItems)
                        {
                            if (moved == null || _listViewByOrder.IsHeaderItem(moved)) continue;

                            try { SetOrderItemGroupColumn(moved, destName); } catch { }
                            int mid = moved.Tag is int tt ? tt : (int.TryParse(moved.Text, out int parsedMidGroup) ? parsedMidGroup : -1);
                            if (mid > 0)
                            {
                                TrySetIdListGroupSubItem(mid, destName);
                                try { _owner.UpdateChannelGroup(mid, destName); } catch { }
                            }
                            movedItems.Add(moved);
                        }

                        // 1回のまとめ操作でフォルダ配下を同一順序のまま移動させる
                        try { _listViewByOrder.MoveItemsToGroup(destName, groupItems); } catch { }
                    }

                    // フォルダ以外（項目そのもの）が選択されている場合は、従来どおり項目を更新する
                    foreach (ListViewItem it in _listViewByOrder.SelectedItems)
                    {
                        if (_listViewByOrder.IsHeaderItem(it)) continue;
                        // Rows already moved along with a selected header are not processed a
                        // second time.
                        if (movedItems.Contains(it)) continue;

                        string sourceGroup = null;
                        try
                        {
                            if (groupCol >= 0 && it.SubItems.Count > groupCol) sourceGroup = it.SubItems[groupCol].Text;
                        }
                        catch { }
                        if (!string.IsNullOrWhiteSpace(sourceGroup)) changedGroups.Add(sourceGroup);

                        try { SetOrderItemGroupColumn(it, destName); } catch { }
                        int id = it.Tag is int tt ? tt : (int.TryParse(it.Text, out int parsedId) ? parsedId : -1);
                        if (id > 0)
                        {
                            TrySetIdListGroupSubItem(id, destName);
                            try { _owner.UpdateChannelGroup(id, destName); } catch { }
                        }
                    }

                    // 空になった旧グループは削除する
                    foreach (var oldName in changedGroups) RemoveGroupIfEmpty(oldName);
                }
                catch { }
            }
            finally
            {
                try { _listViewByOrder.RebuildGroupsFromItems(); } catch { }
                try { _listViewByOrder.EndUpdate(); } catch { }
                try { ReapplyPlotOnlyGroupFilter(); } catch { }
                try { PersistHistoryStateNow(); } catch { }
            }
        }

        /// <summary>
        /// Removes a group once no channel row's group column matches it, ignoring case. Its header
        /// rows, ListViewGroup entries and name record are all deleted. Loops run backwards so
        /// removals do not shift rows that have not been checked yet. A blank name does nothing.
        /// </summary>
        private void RemoveGroupIfEmpty(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                int gidx = FindOrderGroupColumnIndex();
                bool anyHasGroup = false;
                for (int i = 0; i < _listViewByOrder.Items.Count; i++)
                {
                    var li = _listViewByOrder.Items[i];
                    if (_listViewByOrder.IsHeaderItem(li)) continue;

                    string g = null;
                    if (gidx >= 0 && li.SubItems.Count > gidx) g = li.SubItems[gidx].Text;
                    if (string.Equals(g ?? string.Empty, name, StringComparison.OrdinalIgnoreCase))
                    {
                        anyHasGroup = true;
                        break;
                    }
                }
                if (anyHasGroup) return;

                for (int i = _listViewByOrder.Items.Count - 1; i >= 0; i--)
                {
                    var li = _listViewByOrder.Items[i];
                    if (_listViewByOrder.IsHeaderItem(li))
                    {
                        var hdrName = _listViewByOrder.ExtractGroupNameFromHeaderItem(li) ?? string.Empty;
                        if (string.Equals(hdrName, name, StringComparison.OrdinalIgnoreCase))
                        {
                            try { _listViewByOrder.Items.RemoveAt(i); } catch { }
                        }
                    }
                }

                try
                {
                    for (int i = _listViewByOrder.Groups.Count - 1; i >= 0; i--)
                    {
                        var grp = _listViewByOrder.Groups[i];
                        if (string.Equals(grp?.Header, name, StringComparison.OrdinalIgnoreCase))
                        {
                            _listViewByOrder.Groups.RemoveAt(i);
                        }
                    }
                }
                catch { }

                try { _listViewByOrder.RemoveGroupName(name); } catch { }
            }
            catch { }
        }

        private void SetOrderItemGroupColumn(ListViewItem it, string groupName)
        {
            try
            {
                // Pads the row with empty subitems up to the group column so the assignment cannot
                // go out of range; a blank name is stored as DefaultGroup.
                int gcol = FindOrderGroupColumnIndex();
                if (gcol < 0) return;
                while (it.SubItems.Count <= gcol) it.SubItems.Add(string.Empty);
                it.SubItems[gcol].Text = string.IsNullOrWhiteSpace(groupName) ? "DefaultGroup" : groupName;
            }
            catch { }
        }

        /// <summary>
        /// Writes the group name into the first Channels row with the given ID, padding subitems
        /// the same way. Nothing happens when the list has no group column or no such row.
        /// </summary>
        private void TrySetIdListGroupSubItem(int id, string groupName)
        {
            try
            {
                int gcol = FindIdGroupColumnIndex();
                if (gcol < 0) return;
                for (int i = 0; i < _listViewByID.Items.Count; i++)
                {
                    var li = _listViewByID.Items[i];
                    int iid = (li.Tag is int t) ? t : (int.TryParse(li.Text, out int parsedRowId) ? parsedRowId : -1);
                    if (iid == id)
                    {
                        while (li.SubItems.Count <= gcol) li.SubItems.Add(string.Empty);
                        li.SubItems[gcol].Text = string.IsNullOrWhiteSpace(groupName) ? "DefaultGroup" : groupName;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Toggles the filter: choosing the group already plotted alone clears it; any other group
        /// replaces it. Both are saved right away.
        /// </summary>
        private void PlotOnlySelectedGroup()
        {
            try
            {
                string gname = GetSelectedGroupName();
                if (string.IsNullOrWhiteSpace(gname)) return;

                var lvo = _listViewByOrder;
                if (lvo == null) return;
                if (_owner == null) return;

                bool isSame = string.Equals(_plotOnlyGroupName, gname, StringComparison.CurrentCultureIgnoreCase);
                if (isSame)
                {
                    ApplyPlotOnlyGroupFilter(null, persist: true);
                    return;
                }

                ApplyPlotOnlyGroupFilter(gname, persist: true);
            }
            catch { }
        }

        internal string GetPlotOnlyGroupNameForPersistence()
        {
            // Returns the trimmed filter name for saving, or null when there is no filter.
            return string.IsNullOrWhiteSpace(_plotOnlyGroupName) ? null : _plotOnlyGroupName.Trim();
        }

        internal void RestorePlotOnlyGroupFilter(string groupName)
        {
            // Used when loading a saved state, so the restore itself is not saved again.
            ApplyPlotOnlyGroupFilter(groupName, persist: false);
        }

        internal void ReapplyPlotOnlyGroupFilter()
        {
            if (string.IsNullOrWhiteSpace(_plotOnlyGroupName)) return;
            // Rebuilds the filter from the group's current members and active flags; with no
            // filter set there is nothing to do.
            ApplyPlotOnlyGroupFilter(_plotOnlyGroupName, persist: false);
        }

        /// <summary>
        /// Shows only the active channels of one group in the chart, or clears that when groupName
        /// is null or blank. A row belongs to the group by its group column, or by its
        /// ListViewGroup header when that cell is blank, compared ignoring case with the current
        /// culture. For example, group "Pumps" with channel 3 active and 8 inactive sends {3}. If
        /// no channel qualifies, the filter is cleared.
        /// </summary>
        private void ApplyPlotOnlyGroupFilter(string groupName, bool persist)
        {
            try
            {
                string normalizedGroupName = string.IsNullOrWhiteSpace(groupName) ? null : groupName.Trim();

                int[] channelIdsInGroup = null;
                if (normalizedGroupName != null)
                {
                    var ids = new List<int>();
                    int idxGroup = FindOrderGroupColumnIndex();

                    for (int i = 0; i < _listViewByOrder.Items.Count; i++)
                    {
                        var it = _listViewByOrder.Items[i];
                        if (_listViewByOrder.IsHeaderItem(it)) continue;

                        string gname = null;
                        if (idxGroup >= 0 && it.SubItems.Count > idxGroup)
                            gname = it.SubItems[idxGroup].Text;

                        if (string.IsNullOrWhiteSpace(gname))
                            gname = it.Group?.Header;

                        if (!string.Equals(gname, normalizedGroupName, StringComparison.CurrentCultureIgnoreCase))
                            continue;

                        int cid = it.Tag is int t ? t : (int.TryParse(it.Text, out int parsedTag) ? parsedTag : -1);
                        if (cid < 1 || cid > ChannelConstants.MaxChannels) continue;

                        bool active = false;
                        try { active = _owner.GetDesiredActive(cid); }
                        catch { active = false; }

                        if (active) ids.Add(cid);
                    }

                    channelIdsInGroup = ids.Distinct().ToArray();
                    if (channelIdsInGroup.Length == 0)
                        normalizedGroupName = null;
                }

                // Apply filter to Owner (ChartView)
                bool applied = false;
                // A null list asks the owner to show all channels again.
                try { applied = _owner.SetOnlyChannelsVisibleInChartView(normalizedGroupName == null ? null : channelIdsInGroup); }
                catch { applied = false; }

                // Local state, the header highlight and the menu check change only when clearing
                // or when the owner reports the filter applied, so a refused filter leaves the
                // previous one in place.
                if (normalizedGroupName == null || applied)
                {
                    _plotOnlyGroupName = normalizedGroupName;

                    // Highlight in OrderListView
                    try { _listViewByOrder.SetPlotOnlyGroupName(normalizedGroupName); } catch { }

                    try { _miPlotOnlyThisGroup.Checked = normalizedGroupName != null; } catch { }
                }

                // Saving happens even when the owner refused the filter.
                if (persist)
                {
                    try { _owner.SaveConfigNow(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies a View mode text into the first Channels row with that ID. Nothing happens when
        /// that list has no "View" column or the row has too few subitems.
        /// </summary>
        private void MirrorViewTextToIdList(int id, string text)
        {
            try
            {
                int viewColIndex = -1;
                for (int i = 0; i < _listViewByID.Columns.Count; i++)
                {
                    var header = _listViewByID.Columns[i]?.Text;
                    if (string.Equals(header, "View", StringComparison.OrdinalIgnoreCase))
                    { viewColIndex = i; break; }
                }
                if (viewColIndex < 0) return;

                for (int i = 0; i < _listViewByID.Items.Count; i++)
                {
                    var li = _listViewByID.Items[i];
                    int iid = (li.Tag is int t) ? t : (int.TryParse(li.Text, out int parsedRowIdView) ? parsedRowIdView : -1);
                    if (iid == id)
                    {
                        if (li.SubItems.Count > viewColIndex) li.SubItems[viewColIndex].Text = text ?? string.Empty;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Carries the Group tab's first selected channel into the Channels tab when switching
        /// tabs. Headers and IDs outside 1..MaxChannels are ignored. Unlike
        /// SelectChannelIdFromChartView it does not suppress center requests, so the new selection
        /// also centers the chart.
        /// </summary>
        private void TrySyncSelectionFromGroupToChannels()
        {
            try
            {
                if (_listViewByOrder.SelectedItems == null || _listViewByOrder.SelectedItems.Count == 0) return;
                var it = _listViewByOrder.SelectedItems[0];

                try
                {
                    if (_listViewByOrder.IsHeaderItem(it)) return;
                }
                catch { }

                int id;
                if (it.Tag is int t) id = t;
                else if (!int.TryParse(it.Text, out id)) return;

                if (id < 1 || id > ChannelConstants.MaxChannels) return;

                _listViewByID.BeginUpdate();
                try
                {
                    // The whole Channels selection is cleared first, then only the matching row is
                    // selected and focused.
                    foreach (ListViewItem li in _listViewByID.Items) li.Selected = false;

                    for (int i = 0; i < _listViewByID.Items.Count; i++)
                    {
                        var li = _listViewByID.Items[i];
                        int lid = (li.Tag is int tt) ? tt : (int.TryParse(li.Text, out int parsedLid) ? parsedLid : -1);
                        if (lid == id)
                        {
                            li.Selected = true;
                            li.Focused = true;
                            try { li.EnsureVisible(); } catch { }
                            _listViewByID.Focus();
                            break;
                        }
                    }
                }
                finally
                {
                    try { _listViewByID.EndUpdate(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks the owner to save unless it reports saving as suspended. If that check throws, the
        /// save goes ahead.
        /// </summary>
        private void PersistHistoryStateNow()
        {
            try
            {
                if (_owner == null) return;
                try { if (_owner.IsStateSaveSuspended()) return; } catch { }
                _owner.SaveConfigNow();
            }
            catch { }
        }

        /// <summary>
        /// Returns false, after the list shows its lock message, while group editing is locked. If
        /// the check throws, editing is allowed.
        /// </summary>
        private bool EnsureGroupEditUnlocked()
        {
            try
            {
                if (_listViewByOrder != null && _listViewByOrder.IsGroupEditLocked())
                {
                    _listViewByOrder.ShowGroupEditLockedMessage();
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Sets up F2 rename of group headers on the Group list. The key is handled in the list's
        /// KeyDown, so a cell overlay on the same list does not take it first. Channel rows are
        /// ignored. DefaultGroup is offered for editing as "default", which RenameGroupName maps
        /// back to DefaultGroup and then refuses to rename.
        /// </summary>
        private void WireOrderListKeyForHeaderEdit()
        {
            try
            {
                // TextBoxOnListView で F2 インプレース編集を用意
                EnsureOrderF2HeaderGroupEditor();

                // F2 がセルオーバーレイに取られるのを防ぐため、OrderList で先に処理
                _listViewByOrder.KeyDown += (s, e) =>
                {
                    if (e.KeyCode != Keys.F2) return;
                    try
                    {
                        // When locked, F2 is marked handled so nothing else reacts to it.
                        if (!EnsureGroupEditUnlocked()) { e.Handled = true; return; }
                        var it = (_listViewByOrder.SelectedItems != null && _listViewByOrder.SelectedItems.Count > 0) ? _listViewByOrder.SelectedItems[0] : null;
                        if (it == null) return;

                        bool isHeader = _listViewByOrder.IsHeaderItem(it);
                        if (!isHeader) return; // ヘッダ行以外は編集しない

                        int col = FindOrderGroupColumnIndex();
                        if (col < 0) col = 0;

                        // ヘッダ行のグループ名を編集
                        string current = _listViewByOrder.ExtractGroupNameFromHeaderItem(it) ?? "DefaultGroup";
                        if (string.Equals(current, "DefaultGroup", StringComparison.OrdinalIgnoreCase)) current = "default";
                        _orderHeaderEditor.BeginEdit(it, col, current);

                        e.Handled = true;
                    }
                    catch { }
                };
            }
            catch { }
        }

        /// <summary>
        /// Refreshes both lists' pseudo checks from the owner's active states and reapplies the
        /// same-DB look only if it has drifted.
        /// </summary>
        internal void SyncPseudoChecks()
        {
            try { _idPseudo?.SyncFromSource(); } catch { }
            try { _orderPseudo?.SyncFromSource(); } catch { }
            try { SetSameDbVisualMode(_sameDbVisualMode, force: false); } catch { }
        }
        /// <summary>
        /// Builds the key PopulateOrderList compares: the Channels row count, then "|id:group" for
        /// each row. Rows with ID 1 in group A and ID 2 with a blank group give "2|1:A|2:". Other
        /// columns and channel visibility are not part of it, and RebuildOrderList's forceRebuild
        /// bypasses the comparison. An exception gives an empty string, which never allows a skip.
        /// </summary>
        private string BuildOrderListSignature()
        {
            try
            {
                int gidx = FindIdGroupColumnIndex();
                var sb = new System.Text.StringBuilder(4096);
                sb.Append(_listViewByID.Items.Count);

                for (int i = 0; i < _listViewByID.Items.Count; i++)
                {
                    var it = _listViewByID.Items[i];
                    if (it == null) continue;

                    int id = (it.Tag is int t) ? t : (int.TryParse(it.Text, out int parsedIdTag) ? parsedIdTag : -1);
                    string g = string.Empty;
                    try { if (gidx >= 0 && it.SubItems != null && it.SubItems.Count > gidx) g = (it.SubItems[gidx].Text ?? string.Empty).Trim(); }
                    catch { g = string.Empty; }

                    sb.Append('|').Append(id).Append(':').Append(g);
                }

                return sb.ToString();
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Fills the Group list from the Channels list. Unless forced, it returns early when the
        /// list has rows and the signature matches the last build. Otherwise it clears rows and
        /// groups and copies each channel the owner says to display. Each channel is put under its
        /// group, with DefaultGroup for a blank one. The rows are added in one AddRange, the list
        /// is regrouped after EndUpdate, and column widths and styling are reapplied later through
        /// the message queue.
        /// </summary>
        private void PopulateOrderList(bool forceRebuild = false)
        {
            bool itemCheckHooked = false;
            string sig = string.Empty;

            try
            {
                // まず署名（対象キー）を計算し、一致する場合は再構築をスキップする
                try { sig = BuildOrderListSignature(); }
                catch { sig = string.Empty; }

                // An empty Group list is always rebuilt, even when the signature matches.
                if (!forceRebuild && _listViewByOrder.Items.Count > 0 && !string.IsNullOrEmpty(sig) &&
                    string.Equals(_orderListBuildSignature, sig, StringComparison.Ordinal))
                {
                    try { _orderPseudo?.SyncFromSource(); } catch { }
                    try { SetSameDbVisualMode(_sameDbVisualMode, force: false); } catch { }
                    return;
                }

                // 再構築中は ItemCheck を外す
                try { _listViewByOrder.ItemCheck -= OnOrderItemCheck; itemCheckHooked = true; } catch { itemCheckHooked = true; }

                _listViewByOrder.BeginUpdate();
                _listViewByOrder.Items.Clear();
                try { _listViewByOrder.Groups.Clear(); } catch { }
                // Groups.Clear drops every ListViewGroup, so the shared DefaultGroup instance is
                // added back before any rows are created.
                try { _listViewByOrder.Groups.Add(_groupByOrder); } catch { }

                // 左リスト未構築ならビルド
                if (_listViewByID.Items.Count < ChannelConstants.MaxChannels)
                {
                    // Fewer rows than MaxChannels is read as a list not yet built, and the owner
                    // is asked to refresh it.
                    try { _owner.RefreshChannelList(); } catch { }
                }


                // At most MaxChannels rows are copied, even if the Channels list holds more.
                int copyCount = Math.Min(ChannelConstants.MaxChannels, _listViewByID.Items.Count);
                // Order 側の Group 列を優先し、無ければ左リストの Group 列を使う
                int idxGroup = FindOrderGroupColumnIndex();
                int idxGroupIdList = FindIdGroupColumnIndex();

                // 大量アイテム挿入時のフリッカーを避ける
                var cachedItems = new System.Collections.Generic.List<ListViewItem>(copyCount);
                for (int i = 0; i < copyCount; i++)
                {
                    var src = _listViewByID.Items[i];
                    int id = (src.Tag is int t) ? t : (int.TryParse(src.Text, out int parsedSrcTag) ? parsedSrcTag : -1);
                    // Hidden channels get no row at all, not a hidden one.
                    if (!_owner.ShouldDisplayChannelInList(id)) continue; // 非表示は行自体を作らない
                    // Text and Tag become the ID when it is positive; otherwise the source row's
                    // text and Tag are kept as they are.
                    var li = new ListViewItem(id > 0 ? id.ToString() : src.Text)
                    {
                        Tag = (id > 0 ? id : src.Tag)
                    };

                    // サブアイテムをコピー
                    for (int si = 1; si < src.SubItems.Count; si++)
                        li.SubItems.Add(src.SubItems[si].Text);

                    // グループ名取得（Order 側の Group 列を優先、なければ左リストの Group 列）
                    if (idxGroup < 0) idxGroup = FindOrderGroupColumnIndex();
                    string groupName = null;
                    // The group name comes from the copied row's group column, then from the
                    // Channels list's group column. Both usually point at the same subitem, since
                    // the columns are copied in order.
                    if (idxGroup >= 0 && li.SubItems.Count > idxGroup) groupName = li.SubItems[idxGroup].Text;
                    if (string.IsNullOrWhiteSpace(groupName) && idxGroupIdList >= 0 && src.SubItems.Count > idxGroupIdList) groupName = src.SubItems[idxGroupIdList].Text;
                    groupName = string.IsNullOrWhiteSpace(groupName) ? "DefaultGroup" : groupName;

                    // DefaultGroup rows attach to the shared instance; any other name reuses or
                    // creates its ListViewGroup.
                    var g = string.Equals(groupName, "DefaultGroup", StringComparison.OrdinalIgnoreCase)
                        ? _groupByOrder
                        : GetOrCreateOrderGroup(groupName);

                    // ListViewGroup に割り当て（キャッシュ後に AddRange する）
                    try { li.Group = g; } catch { }
                    // GroupName 列にもミラー
                    SetOrderItemGroupColumn(li, groupName);

                    cachedItems.Add(li);
                }

                if (cachedItems.Count > 0)
                {
                    _listViewByOrder.Items.AddRange(cachedItems.ToArray());
                }

                // 構築が完了したら署名を保存して、同一キーでの再表示を即時可能にする
                _orderListBuildSignature = sig;
            }
            finally
            {
                try { _listViewByOrder.EndUpdate(); } catch { }
            }

            // 外していた ItemCheck は再登録する
            try
            {
                // メンバースナップショットは EndUpdate（=描画戻し）後に確定させる
                try { _listViewByOrder.RebuildGroupsFromItems(); } catch { }
            }
            finally
            {
                try { if (itemCheckHooked) _listViewByOrder.ItemCheck += OnOrderItemCheck; } catch { }
            }

            // 初期ロード時に列幅が未反映になるケースを、ハンドル確立後に再適用する
            try
            {
                // Column widths can fail to apply on first load. The owner's saved widths, the
                // pseudo checks and the same-DB look are therefore applied again once the queued
                // call runs, and only if the list already has a handle.
                if (_listViewByOrder.IsHandleCreated)
                {
                    _listViewByOrder.BeginInvoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            _owner.ApplyOrderColumnWidthsIfAvailable();
                            _orderPseudo?.SyncFromSource();
                            // 表示（Visible）の切り替えが遅れたケースに備えて、ここで色/太字も再適用する
                            SetSameDbVisualMode(_sameDbVisualMode, force: false);
                        }
                        catch { }
                    }));
                }
            }
            catch { }
        }


        /// <summary>
        /// Rebuilds the Group list when it is empty but at least one Channels row has a positive ID
        /// that the owner says to display. Clearing the signature makes sure the rebuild is not
        /// skipped.
        /// </summary>
        private void RecoverOrderListIfUnexpectedlyEmpty()
        {
            try
            {
                if (_listViewByOrder == null || _listViewByOrder.Items.Count > 0) return;

                bool hasIdCandidate = false;
                for (int i = 0; i < _listViewByID.Items.Count; i++)
                {
                    var li = _listViewByID.Items[i];
                    int id = li?.Tag is int t ? t : (int.TryParse(li?.Text, out int parsed) ? parsed : -1);
                    if (id > 0 && _owner.ShouldDisplayChannelInList(id))
                    {
                        hasIdCandidate = true;
                        break;
                    }
                }

                if (!hasIdCandidate) return;

                _orderListBuildSignature = string.Empty;
                PopulateOrderList(forceRebuild: true);
            }
            catch { }
        }
        /// <summary>
        /// Returns channel IDs in Group list display order, leaving out headers and IDs below 1. By
        /// default only channels the owner wants active are kept. An empty result or an exception
        /// gives null, never an empty array.
        /// </summary>
        internal int[] GetOrderIdsOrNull(bool onlyActive = true)
        {
            try
            {
                if (_listViewByOrder == null || _listViewByOrder.Items.Count == 0) return null;

                var items = _listViewByOrder.Items.Cast<ListViewItem>().ToArray();
                var ids = new List<int>(items.Length);

                foreach (var it in items)
                {
                    if (it == null) continue;
                    if (_listViewByOrder.IsHeaderItem(it)) continue; // グループのヘッダはスキップ

                    int id = (it.Tag is int t) ? t : (int.TryParse(it.Text, out int parsedItTag) ? parsedItTag : -1);
                    if (id < 1) continue;

                    if (onlyActive)
                    {
                        bool active = false;
                        try { active = _owner.GetDesiredActive(id); } catch { }
                        if (!active) continue;
                    }

                    ids.Add(id);
                }

                return ids.Count > 0 ? ids.ToArray() : null;
            }
            catch
            {
                return null;
            }
        }

        private void OnOrderItemCheck(object sender, ItemCheckEventArgs e)
        {

        }


        private void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
        }

        /// <summary>
        /// Records the target of a right click for the Order menu. A click on a row that is not
        /// selected makes it the only selection. The channel ID is taken from the clicked row, or
        /// from the first selected row when the click hit no row. Header rows leave it at -1.
        /// </summary>
        private void OnOrderMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;

            _orderCtxTargetId = -1;
            _orderCtxOnStateImage = false;

            try
            {
                var hit = _listViewByOrder.HitTest(e.Location);
                _orderCtxOnStateImage = PseudoCheckBoxBehavior.HitsPseudoCheck(hit.Location);

                // HitTest が取れない場合（ヘッダ行を含む）は SelectedItems[0] でフォールバック
                var targetItem = (hit.Item ?? (_listViewByOrder.SelectedItems.Count > 0 ? _listViewByOrder.SelectedItems[0] : null));

                // A right-click on a selected row keeps the selection, so the menu acts on all of it.
                if (hit.Item != null && !hit.Item.Selected)
                {
                    foreach (ListViewItem li in _listViewByOrder.Items) li.Selected = false;
                    hit.Item.Selected = true;
                    hit.Item.Focused = true;
                }

                if (targetItem != null && !_listViewByOrder.IsHeaderItem(targetItem))
                {
                    if (targetItem.Tag is int tag) _orderCtxTargetId = tag;
                    else if (int.TryParse(targetItem.Text, out int id)) _orderCtxTargetId = id;
                }
            }
            catch { }
        }

        /// <summary>
        /// Left clicks on a pseudo check return early and otherwise do nothing here. A right click
        /// records the target ID, and a right click on a row always replaces the selection with
        /// that row, even when it was already part of a multi-selection.
        /// </summary>
        private void OnIdMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                // 通常クリックでは状態画像上の場合のみスキップ
                try
                {
                    var hit = _listViewByID.HitTest(e.Location);
                    if (PseudoCheckBoxBehavior.HitsPseudoCheck(hit.Location))
                    {
                        return;
                    }
                }
                catch { }
            }
            else
            {
                _idCtxTargetId = -1;
                _idCtxOnStateImage = false;
                try
                {
                    var hit = _listViewByID.HitTest(e.Location);
                    _idCtxOnStateImage = PseudoCheckBoxBehavior.HitsPseudoCheck(hit.Location);

                    // HitTest が取れない場合は SelectedItems[0] でフォールバック
                    var targetItem = hit.Item ?? (_listViewByID.SelectedItems.Count > 0 ? _listViewByID.SelectedItems[0] : null);

                    if (hit.Item != null)
                    {
                        foreach (ListViewItem li in _listViewByID.Items) li.Selected = false;
                        hit.Item.Selected = true;
                        hit.Item.Focused = true;
                    }

                    if (targetItem != null)
                    {
                        if (targetItem.Tag is int tag) _idCtxTargetId = tag;
                        else if (int.TryParse(targetItem.Text, out int id)) _idCtxTargetId = id;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Cancels the menu outright when there is no channel to edit, so a right click on empty
        /// space, on a pseudo check or in history view shows nothing.
        /// </summary>
        private void OnIdCtxOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            bool hasTarget = false;
            try
            {
                hasTarget = _owner != null && !_owner.IsHistoryView() && !_idCtxOnStateImage && _idCtxTargetId >= 1 && _idCtxTargetId <= ChannelConstants.MaxChannels;
            }
            catch { hasTarget = false; }
            try { _miEditChannel.Enabled = hasTarget; } catch { }
            if (!hasTarget) e.Cancel = true;
        }

        /// <summary>
        /// Opens the owner's edit dialog for the ID captured at right click, checking again that
        /// this is not a history view and the ID is in range.
        /// </summary>
        private void OpenEditDialogFromIdContextMenu()
        {
            if (_owner == null) return;
            if (_owner.IsHistoryView()) return;
            int id = _idCtxTargetId;
            if (id < 1 || id > ChannelConstants.MaxChannels) return;
            _owner.EditChannelViaDialog(id);
        }

        /// <summary>
        /// After the dialog closes the Group list is repopulated so edited values can show. Without
        /// forceRebuild the signature check skips this when IDs and groups are unchanged.
        /// </summary>
        private void OpenEditDialogFromOrderContextMenu()
        {
            if (_owner == null) return;
            if (_owner.IsHistoryView()) return;
            int id = _orderCtxTargetId;
            if (id < 1 || id > ChannelConstants.MaxChannels) return;
            _owner.EditChannelViaDialog(id);
            // Addressの変更が Order 表示にも反映されるよう再構築
            try
            {
                PopulateOrderList(false);
                _orderPseudo?.SyncFromSource();
            }
            catch { }
        }

        /// <summary>
        /// Double click opens the edit dialog, except on a pseudo check, in history view or on a
        /// row without a valid ID. Header rows are not tested here and are stopped only by the ID
        /// parse and range check.
        /// </summary>
        private void OnOrderMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (_owner == null) return;
            if (_owner.IsHistoryView()) return;
            var hit = _listViewByOrder.HitTest(e.Location);
            if (PseudoCheckBoxBehavior.HitsPseudoCheck(hit.Location)) return;

            var targetItem = hit.Item ?? (_listViewByOrder.SelectedItems.Count > 0 ? _listViewByOrder.SelectedItems[0] : null);
            if (targetItem == null) return;

            int id;
            if (targetItem.Tag is int tag) id = tag;
            else if (!int.TryParse(targetItem.Text, out id)) return;
            if (id < 1 || id > ChannelConstants.MaxChannels) return;

            _owner.EditChannelViaDialog(id);
            try
            {
                PopulateOrderList(false);
                _orderPseudo?.SyncFromSource();
            }
            catch { }
        }

        /// <summary>
        /// Double click on the Channels list edits only rows whose Tag holds an int; unlike
        /// elsewhere, the row text is not parsed as a fallback.
        /// </summary>
        private void OnMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (_owner == null) return;
            // HistoryView では無効
            if (_owner.IsHistoryView()) return;
            var hit = _listViewByID.HitTest(e.Location);
            if (PseudoCheckBoxBehavior.HitsPseudoCheck(hit.Location)) return; // active checkbox area

            var targetItem = hit.Item ?? (_listViewByID.SelectedItems.Count > 0 ? _listViewByID.SelectedItems[0] : null);
            int id;
            if (targetItem == null) return;
            if (!(targetItem.Tag is int tag)) return;
            id = tag;
            if (id < 1 || id > ChannelConstants.MaxChannels) return;

            _owner.EditChannelViaDialog(id);
        }

        // Order側のヘッダ（列見出し）クリック時：左リスト(Channel ID)を同じ列で並べ替える
        private void OnOrderColumnClickSyncChannels(object sender, ColumnClickEventArgs e)
        {
            // Sorts the Channels list by the column index clicked in the Group list, which matches
            // because the columns were copied in order. Values compare as numbers when both parse
            // as double, else as current-culture text ignoring case, so "9" sorts before "10".
            // Equal values keep their earlier order through the index tie-break, since List.Sort
            // is not stable. The first previously selected channel is reselected afterwards.
            try
            {
                if (e == null) return;
                // Indexes beyond the Channels list's columns are ignored.
                if (e.Column < 0 || e.Column >= _listViewByID.Columns.Count) return;

                // クリック列でソート方向をトグル（列が変わったら昇順から）
                if (_idSortColumnIndex == e.Column) _idSortAscending = !_idSortAscending;
                else { _idSortColumnIndex = e.Column; _idSortAscending = true; }

                // いま選択されているID（左リスト）を記録
                int selectedId = -1;
                try
                {
                    if (_listViewByID.SelectedItems != null && _listViewByID.SelectedItems.Count > 0)
                    {
                        var sel = _listViewByID.SelectedItems[0];
                        selectedId = (sel.Tag is int t) ? t : (int.TryParse(sel.Text, out int parsedSel) ? parsedSel : -1);
                    }
                }
                catch { selectedId = -1; }

                var rows = new List<(ListViewItem item, int idx)>();
                for (int i = 0; i < _listViewByID.Items.Count; i++) rows.Add((_listViewByID.Items[i], i));

                Func<string, string, int> cmp = (a, b) =>
                {
                    if (double.TryParse(a, out double da) && double.TryParse(b, out double db))
                    {
                        int c = da.CompareTo(db);
                        if (c != 0) return _idSortAscending ? c : -c;
                    }
                    else
                    {
                        int c = string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
                        if (c != 0) return _idSortAscending ? c : -c;
                    }

                    return 0;
                };

                Func<ListViewItem, string> valueOf = it =>
                {
                    try
                    {
                        // Column 0 is the row text itself; missing subitems sort as empty text.
                        if (_idSortColumnIndex == 0) return it?.Text ?? string.Empty;
                        if (it == null || it.SubItems == null) return string.Empty;
                        if (it.SubItems.Count <= _idSortColumnIndex) return string.Empty;
                        return it.SubItems[_idSortColumnIndex].Text ?? string.Empty;
                    }
                    catch { return string.Empty; }
                };

                // 同値の場合は元の並び順を保つ
                rows.Sort((a, b) =>
                {
                    int c = cmp(valueOf(a.item), valueOf(b.item));
                    return c != 0 ? c : a.idx.CompareTo(b.idx);
                });

                _listViewByID.BeginUpdate();
                try
                {
                    // The rows are cleared and added back in sorted order inside BeginUpdate, so
                    // the list is redrawn once.
                    _listViewByID.Items.Clear();
                    var ordered = rows.Select(x => x.item).ToArray();
                    if (ordered.Length > 0) _listViewByID.Items.AddRange(ordered);

                    // 並べ替え後も、クリック前に選択されていたチャネルを選択し直して見えるようにする
                    if (selectedId > 0)
                    {
                        for (int i = 0; i < _listViewByID.Items.Count; i++)
                        {
                            var it = _listViewByID.Items[i];
                            int id = (it.Tag is int t) ? t : (int.TryParse(it.Text, out int parsedIt) ? parsedIt : -1);
                            if (id == selectedId)
                            {
                                it.Selected = true;
                                it.Focused = true;
                                try { it.EnsureVisible(); } catch { }
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    _listViewByID.EndUpdate();
                }

                // Pseudo checks are resynced because the rows now sit at different positions.
                try { _idPseudo?.SyncFromSource(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Writes View text into the first Group row with that ID. Nothing happens when the list
        /// has no "View" column.
        /// </summary>
        internal void UpdateOrderViewText(int id, string text)
        {
            try
            {
                int viewCol = FindOrderViewColumnIndex();
                if (viewCol < 0) return;
                for (int i = 0; i < _listViewByOrder.Items.Count; i++)
                {
                    var it = _listViewByOrder.Items[i];
                    int iid = (it.Tag is int t) ? t : (int.TryParse(it.Text, out int parsedIdText) ? parsedIdText : -1);
                    if (iid == id)
                    {
                        if (it.SubItems.Count > viewCol) it.SubItems[viewCol].Text = text ?? string.Empty;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies a check state to the Channels row with that ID. It returns at once while the
        /// opposite mirror is running and sets its own flag meanwhile, so the two cannot call each
        /// other in a loop.
        /// </summary>
        private void MirrorOrderToIdChecked(int id, bool isChecked)
        {
            if (_syncingFromId) return;
            _syncingFromOrder = true;
            try
            {
                for (int i = 0; i < _listViewByID.Items.Count; i++)
                {
                    var it = _listViewByID.Items[i];
                    int iid = (it.Tag is int t) ? t : (int.TryParse(it.Text, out int parsedRowId) ? parsedRowId : -1);
                    if (iid == id)
                    {
                        it.Checked = isChecked;
                        break;
                    }
                }
            }
            finally { _syncingFromOrder = false; }
        }

        /// <summary>
        /// The reverse of MirrorOrderToIdChecked, guarded the same way with the flags swapped.
        /// </summary>
        private void MirrorIdToOrderChecked(int id, bool isChecked)
        {
            if (_syncingFromOrder) return;
            _syncingFromId = true;
            try
            {
                for (int i = 0; i < _listViewByOrder.Items.Count; i++)
                {
                    var it = _listViewByOrder.Items[i];
                    int iid = (it.Tag is int t) ? t : (int.TryParse(it.Text, out int parsedOrderRowId) ? parsedOrderRowId : -1);
                    if (iid == id)
                    {
                        it.Checked = isChecked;
                        break;
                    }
                }
            }
            finally { _syncingFromId = false; }
        }

        private void ApplyCurrentOrderToOwner()
        {
            try
            {
            }
            catch { }
        }
        internal void ReapplyCurrentOrderToOwner()
        {
            try { ApplyCurrentOrderToOwner(); } catch { }
        }

        /// <summary>
        /// Returns the first selected channel ID, preferring the Group list over the Channels list
        /// and skipping header rows; -1 when neither gives a positive ID.
        /// </summary>
        internal int GetSelectedChannelIdOrDefault()
        {
            try
            {
                // 優先度：Order リストの選択 > Channels リストの選択
                if (_listViewByOrder != null && _listViewByOrder.SelectedItems != null && _listViewByOrder.SelectedItems.Count > 0)
                {
                    var item = _listViewByOrder.SelectedItems[0];
                    if (item != null && !_listViewByOrder.IsHeaderItem(item))
                    {
                        int id = (item.Tag is int t) ? t : (int.TryParse(item.Text, out int parsedId1) ? parsedId1 : -1);
                        if (id > 0) return id;
                    }
                }
            }
            catch { }
            try
            {
                if (_listViewByID != null && _listViewByID.SelectedItems != null && _listViewByID.SelectedItems.Count > 0)
                {
                    var item = _listViewByID.SelectedItems[0];
                    int id = (item?.Tag is int t) ? t : (int.TryParse(item?.Text, out int parsedId2) ? parsedId2 : -1);
                    if (id > 0) return id;
                }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// Returns the selected IDs of the Channels list in row order, or, only when that gives
        /// none, of the Group list in row order without headers. Duplicates are dropped and an
        /// empty array means nothing is selected.
        /// </summary>
        internal int[] GetSelectedChannelIdsInVisibleOrder()
        {
            try
            {
                var ids = new List<int>();

                try
                {
                    if (_listViewByID != null && _listViewByID.SelectedItems != null && _listViewByID.SelectedItems.Count > 0)
                    {
                        var selectedInIdOrder = _listViewByID.SelectedItems
                            .Cast<ListViewItem>()
                            .OrderBy(it => it?.Index ?? int.MaxValue)
                            .ToList();

                        foreach (var it in selectedInIdOrder)
                        {
                            int id = it?.Tag is int t ? t : (int.TryParse(it?.Text, out int parsedId) ? parsedId : -1);
                            if (id > 0 && !ids.Contains(id)) ids.Add(id);
                        }

                        if (ids.Count > 0) return ids.ToArray();
                    }
                }
                catch { }

                try
                {
                    if (_listViewByOrder != null && _listViewByOrder.SelectedItems != null && _listViewByOrder.SelectedItems.Count > 0)
                    {
                        var selectedInViewOrder = _listViewByOrder.SelectedItems
                            .Cast<ListViewItem>()
                            .Where(it => it != null && !_listViewByOrder.IsHeaderItem(it))
                            .OrderBy(it => it?.Index ?? int.MaxValue)
                            .ToList();

                        foreach (var it in selectedInViewOrder)
                        {
                            int id = it?.Tag is int t ? t : (int.TryParse(it?.Text, out int parsedId) ? parsedId : -1);
                            if (id > 0 && !ids.Contains(id)) ids.Add(id);
                        }
                    }
                }
                catch { }
                return ids.ToArray();
            }
            catch { return Array.Empty<int>(); }
        }

        /// <summary>
        /// チャートへのドラッグ用。Channel一覧とGroup一覧の選択IDのうち、件数の多い方を採用する。
        /// </summary>
        internal int[] GetSelectedChannelIdsForVerticalPlotDrag()
        {
            // Reads the selections of both lists in row order and returns the larger set; a tie
            // returns the Channels set. With 2 channels selected on the Channels tab and 5 on the
            // Group tab, the 5 from the Group tab are used.
            try
            {
                var idsFromChannels = new List<int>();
                var idsFromGroup = new List<int>();

                if (_listViewByID != null && _listViewByID.SelectedItems != null)
                {
                    foreach (var item in _listViewByID.SelectedItems.Cast<ListViewItem>().OrderBy(item => item?.Index ?? int.MaxValue))
                    {
                        int id = item?.Tag is int t ? t : (int.TryParse(item?.Text, out int parsed) ? parsed : -1);
                        if (id > 0 && !idsFromChannels.Contains(id)) idsFromChannels.Add(id);
                    }
                }

                if (_listViewByOrder != null && _listViewByOrder.SelectedItems != null)
                {
                    foreach (var item in _listViewByOrder.SelectedItems.Cast<ListViewItem>()
                        .Where(item => item != null && !_listViewByOrder.IsHeaderItem(item))
                        .OrderBy(item => item.Index))
                    {
                        int id = item?.Tag is int t ? t : (int.TryParse(item?.Text, out int parsed) ? parsed : -1);
                        if (id > 0 && !idsFromGroup.Contains(id)) idsFromGroup.Add(id);
                    }
                }

                // グループ側の件数が多い時だけグループ側を使い、それ以外はチャネル一覧を使う
                return (idsFromGroup.Count > idsFromChannels.Count ? idsFromGroup : idsFromChannels).ToArray();
            }
            catch { return Array.Empty<int>(); }
        }


        /// <summary>
        /// Turns the blue, bold same-DB look on or off for both lists and their rows. Calls from
        /// other threads are posted to the UI thread with force set. If the lists are missing or
        /// disposed, only the requested mode is stored. Without force, the restyle is skipped when
        /// the mode is unchanged and the lists already look right. Every request that changes the
        /// mode or is forced is logged.
        /// </summary>
        internal void SetSameDbVisualMode(bool enabled, bool force = false)
        {
            try
            {
                if (force || _sameDbVisualMode != enabled)
                {
                    try { LogLibrary.Klog.Info($"[SameDbVisual] request enabled={enabled}, force={force}, current={_sameDbVisualMode}"); } catch { }
                }
                if (_listViewByID == null || _listViewByOrder == null)
                {
                    _sameDbVisualMode = enabled;
                    try { LogLibrary.Klog.Info($"[SameDbVisual] list views not ready. cached={_sameDbVisualMode}"); } catch { }
                    return;
                }
                if (_listViewByID.IsDisposed || _listViewByOrder.IsDisposed)
                {
                    _sameDbVisualMode = enabled;
                    try { LogLibrary.Klog.Info($"[SameDbVisual] list views disposed. cached={_sameDbVisualMode}"); } catch { }
                    return;
                }

                // UIスレッド以外で変更要求がくると例外になるため、必ず marshaling する
                if (_listViewByID.InvokeRequired)
                {
                    // The posted call passes force true, so the look is applied even though the
                    // mode stored here may already equal the request.
                    try { _listViewByID.BeginInvoke(new MethodInvoker(() => SetSameDbVisualMode(enabled, force: true))); } catch { }
                    try { LogLibrary.Klog.Info("[SameDbVisual] marshaled to UI thread."); } catch { }
                    return;
                }

                bool old = _sameDbVisualMode;

                // ベースライン（Normal）は「現在の表示状態」を毎回上書きせず、一度だけ保存する。
                if (_normalIdFont == null)
                {
                    // The normal fonts and colors are captured only while still unset, so turning
                    // the mode off later restores the lists' look from before any same-DB styling.
                    // An unreadable font falls back to Segoe UI 9 pt regular.
                    try { _normalIdFont = _listViewByID.Font; } catch { }
                    if (_normalIdFont == null) _normalIdFont = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
                }
                if (_normalOrderFont == null)
                {
                    try { _normalOrderFont = _listViewByOrder.Font; } catch { }
                    if (_normalOrderFont == null) _normalOrderFont = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
                }

                // 色も一度だけ ForeColor を採用する。
                if (_normalIdForeColor == default(Color))
                {
                    // default(Color) means the color has not been captured yet; a failed read uses
                    // the system window text color.
                    try { _normalIdForeColor = _listViewByID.ForeColor; }
                    catch { _normalIdForeColor = SystemColors.WindowText; }
                }
                if (_normalOrderForeColor == default(Color))
                {
                    try { _normalOrderForeColor = _listViewByOrder.ForeColor; }
                    catch { _normalOrderForeColor = SystemColors.WindowText; }
                }

                // The bold fonts are created once and reused for the lists and every row.
                if (_sameDbIdFont == null) _sameDbIdFont = new Font("Segoe UI", 9.0F, FontStyle.Bold, GraphicsUnit.Point);
                if (_sameDbOrderFont == null) _sameDbOrderFont = new Font("Segoe UI", 9.0F, FontStyle.Bold, GraphicsUnit.Point);

                // force=false 指定時は、同一モードで見た目も一致していれば再適用をスキップする
                if (!force && old == enabled)
                {
                    // The check reads the live fonts and colors. Enabled mode needs bold text and
                    // blue foreground on both lists; disabled mode needs the stored normal font
                    // styles and colors. Only when all four match is the restyle skipped.
                    bool visuallyInSync = false;
                    try
                    {
                        if (enabled)
                        {
                            bool idBold = _listViewByID.Font != null && (_listViewByID.Font.Style & FontStyle.Bold) == FontStyle.Bold;
                            bool orderBold = _listViewByOrder.Font != null && (_listViewByOrder.Font.Style & FontStyle.Bold) == FontStyle.Bold;
                            bool idColor = _listViewByID.ForeColor.ToArgb() == Color.Blue.ToArgb();
                            bool orderColor = _listViewByOrder.ForeColor.ToArgb() == Color.Blue.ToArgb();
                            visuallyInSync = idBold && orderBold && idColor && orderColor;
                        }
                        else
                        {
                            bool idRestored = _normalIdFont != null && _listViewByID.Font != null && _listViewByID.Font.Style == _normalIdFont.Style;
                            bool orderRestored = _normalOrderFont != null && _listViewByOrder.Font != null && _listViewByOrder.Font.Style == _normalOrderFont.Style;
                            bool idColorRestored = _listViewByID.ForeColor.ToArgb() == _normalIdForeColor.ToArgb();
                            bool orderColorRestored = _listViewByOrder.ForeColor.ToArgb() == _normalOrderForeColor.ToArgb();
                            visuallyInSync = idRestored && orderRestored && idColorRestored && orderColorRestored;
                        }
                    }
                    catch { visuallyInSync = false; }

                    if (visuallyInSync)
                    {
                        return;
                    }
                }

                // Rows get the color and font as well as the lists, since a value set on a row
                // takes precedence over the list's own.
                if (enabled)
                {
                    try { _listViewByID.Font = _sameDbIdFont; } catch { }
                    try { _listViewByOrder.Font = _sameDbOrderFont; } catch { }
                    try { _listViewByID.ForeColor = Color.Blue; } catch { }
                    try { _listViewByOrder.ForeColor = Color.Blue; } catch { }

                    // 現在行の見た目も即時反映する
                    try
                    {
                        if (_listViewByID.Items != null)
                        {
                            for (int rowIndex = 0; rowIndex < _listViewByID.Items.Count; rowIndex++)
                            {
                                var renderedIdItem = _listViewByID.Items[rowIndex];
                                if (renderedIdItem == null) continue;
                                try { renderedIdItem.ForeColor = Color.Blue; } catch { }
                                try { renderedIdItem.Font = _sameDbIdFont; } catch { }
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        if (_listViewByOrder.Items != null)
                        {
                            for (int rowIndex = 0; rowIndex < _listViewByOrder.Items.Count; rowIndex++)
                            {
                                var renderedOrderItem = _listViewByOrder.Items[rowIndex];
                                if (renderedOrderItem == null) continue;
                                // Group header rows are skipped in both directions, so their
                                // appearance is not changed here.
                                if (_listViewByOrder.IsHeaderItem(renderedOrderItem)) continue;
                                try { renderedOrderItem.ForeColor = Color.Blue; } catch { }
                                try { renderedOrderItem.Font = _sameDbOrderFont; } catch { }
                            }
                        }
                    }
                    catch { }
                }
                else
                {
                    try { _listViewByID.Font = _normalIdFont; } catch { }
                    try { _listViewByOrder.Font = _normalOrderFont; } catch { }
                    try { _listViewByID.ForeColor = _normalIdForeColor; } catch { }
                    try { _listViewByOrder.ForeColor = _normalOrderForeColor; } catch { }

                    try
                    {
                        if (_listViewByID.Items != null)
                        {
                            for (int rowIndex = 0; rowIndex < _listViewByID.Items.Count; rowIndex++)
                            {
                                var renderedIdItem = _listViewByID.Items[rowIndex];
                                if (renderedIdItem == null) continue;
                                // Color.Empty removes the row's own color so it follows the list's
                                // restored ForeColor again.
                                try { renderedIdItem.ForeColor = Color.Empty; } catch { }
                                try { renderedIdItem.Font = _normalIdFont; } catch { }
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        if (_listViewByOrder.Items != null)
                        {
                            for (int rowIndex = 0; rowIndex < _listViewByOrder.Items.Count; rowIndex++)
                            {
                                var renderedOrderItem = _listViewByOrder.Items[rowIndex];
                                if (renderedOrderItem == null) continue;
                                if (_listViewByOrder.IsHeaderItem(renderedOrderItem)) continue;
                                try { renderedOrderItem.ForeColor = Color.Empty; } catch { }
                                try { renderedOrderItem.Font = _normalOrderFont; } catch { }
                            }
                        }
                    }
                    catch { }
                }

                // 強制更新時は無変更でも再描画を要求する
                if (old != enabled || force)
                {
                    // Repainting is requested only when the mode changed or force was passed.
                    try { _listViewByID.Invalidate(); } catch { }
                    try { _listViewByOrder.Invalidate(); } catch { }
                }

                _sameDbVisualMode = enabled;
                try
                {
                    bool idBold = _listViewByID.Font != null && (_listViewByID.Font.Style & FontStyle.Bold) == FontStyle.Bold;
                    bool orderBold = _listViewByOrder.Font != null && (_listViewByOrder.Font.Style & FontStyle.Bold) == FontStyle.Bold;
                    LogLibrary.Klog.Info($"[SameDbVisual] applied enabled={enabled}, idBold={idBold}, orderBold={orderBold}, idColor={_listViewByID.ForeColor}, orderColor={_listViewByOrder.ForeColor}");
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Asks the OS to draw each row as usual, so Font and ForeColor alone decide the row's
        /// appearance.
        /// </summary>
        private void OnDrawItemIdList(object sender, DrawListViewItemEventArgs e)
        {
            try
            {
                // 見た目はOS標準＋Font/ForeColor指定で反映する
                e.DrawDefault = true;
            }
            catch 
            { 
                e.DrawDefault = true;
            }
        }

        /// <summary>
        /// Paints one tab header: the selected tab gets a royal blue background with white centered
        /// text, the others the tab control's own colors, and each header gets a dark outline.
        /// </summary>
        private void OnTabDrawItem(object sender, DrawItemEventArgs e)
        {
            try
            {
                var tab = _TabByID;
                if (tab == null || e.Index < 0 || e.Index >= tab.TabPages.Count) return;

                var page = tab.TabPages[e.Index];
                bool selected = (e.Index == tab.SelectedIndex);

                // 選択中：青背景＋白文字、非選択：通常背景＋通常文字
                var back = selected ? System.Drawing.Color.RoyalBlue : tab.BackColor;
                var fore = selected ? System.Drawing.Color.White : tab.ForeColor;

                using (var backBrush = new System.Drawing.SolidBrush(back))
                {
                    e.Graphics.FillRectangle(backBrush, e.Bounds);
                }

                var sf = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                };

                using (var foreBrush = new System.Drawing.SolidBrush(fore))
                {
                    e.Graphics.DrawString(page.Text, e.Font, foreBrush, e.Bounds, sf);
                }

                // 枠線（視認性向上）
                using (var pen = new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark))
                {
                    e.Graphics.DrawRectangle(pen, e.Bounds);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Adds a new group named "Group", or the next free variant such as "Group 2", and shows
        /// its header even with no channels. It is placed just before the selected row's group, or
        /// at the end. Example: with [DefaultGroup, A, B] and A selected, the order becomes
        /// [DefaultGroup, Group, A, B]. The header is then selected and scrolled into view.
        /// </summary>
        private void AddGroup()
        {
            if (!EnsureGroupEditUnlocked()) return;

            string createdGroup = null;
            try
            {
                _listViewByOrder.BeginUpdate();

                EnsureDefaultGroup();

                var name = MakeUniqueGroupName("Group".Trim());
                createdGroup = name;

                // 空グループでも表示できるように、ヘッダ行を追加してメニュー/一覧に必ず出す
                try { _listViewByOrder.EnsureGroupExists(name); } catch { }
                try { GetOrCreateOrderGroup(name); } catch { }

                try { _listViewByOrder.EnsureGroupNameMetadata(name); } catch { }

                // 新規フォルダは、選択中グループの位置（無ければ末尾）に挿入し、そのまま並び替え順の保存対象にする。
                try
                {
                    // Only reorders when some group already exists; otherwise the finally block
                    // still records the new group in the owner's snapshot.
                    var order = BuildCurrentGroupHeaderOrder();
                    if (order != null && order.Count > 0)
                    {
                        order.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                        string selectedGroupName = GetSelectedGroupName();
                        int insertAt = -1;
                        if (!string.IsNullOrWhiteSpace(selectedGroupName))
                        {
                            insertAt = order.FindIndex(n => string.Equals(n, selectedGroupName, StringComparison.OrdinalIgnoreCase));
                        }
                        if (insertAt < 0 || insertAt > order.Count) insertAt = order.Count;
                        order.Insert(insertAt, name);
                        try { _listViewByOrder.SetGroupOrder(order); } catch { }
                        try { _owner.UpdateGroupOrderSnapshot(order, true); } catch { }
                    }
                }
                catch { }

                try { _listViewByOrder.RebuildGroupsFromItems(); } catch { }

                // 追加したグループのヘッダ行を選択して表示する
                try
                {
                    if (!string.IsNullOrWhiteSpace(createdGroup))
                    {
                        var headerItem = FindHeaderItem(_listViewByOrder, createdGroup);
                        if (headerItem != null)
                        {
                            foreach (ListViewItem li in _listViewByOrder.Items) li.Selected = false;
                            headerItem.Selected = true;
                            headerItem.Focused = true;
                            try { _listViewByOrder.EnsureVisible(headerItem.Index); } catch { }
                            try { _listViewByOrder.Focus(); } catch { }
                        }
                    }
                }
                catch { }

                // ヘッダ追加直後にツリーが再計算されないケースがあるため、明示的に再描画する
                try { _listViewByOrder.Invalidate(); _listViewByOrder.Refresh(); } catch { }
            }
            catch { }
            finally
            {
                // The owner's group order is pushed with the new group appended if it did not make
                // it into the list. SaveConfigNow is called directly as well, so the new group is
                // saved even when PersistHistoryStateNow skips because saving is suspended.
                try
                {
                    var order = BuildCurrentGroupHeaderOrder() ?? new System.Collections.Generic.List<string>();
                    if (!string.IsNullOrWhiteSpace(createdGroup) && !order.Contains(createdGroup, StringComparer.OrdinalIgnoreCase))
                    {
                        order.Add(createdGroup);
                    }
                    _owner.UpdateGroupOrderSnapshot(order, true);
                }
                catch { }

                try { _listViewByOrder.EndUpdate(); } catch { }
                try { PersistHistoryStateNow(); } catch { }
                try { _owner.SaveConfigNow(); } catch { }
            }
        }

        /// <summary>
        /// Menu rename: refuses DefaultGroup, asks for a new name with the current one filled in,
        /// and renames through RenameGroupName. A blank answer or a missing header row changes
        /// nothing.
        /// </summary>
        private void RenameGroup()
        {
            if (!EnsureGroupEditUnlocked()) return;
            try
            {
                EnsureDefaultGroup();

                string old = GetSelectedGroupName();
                if (string.IsNullOrWhiteSpace(old)) old = "DefaultGroup";
                if (string.Equals(old, "DefaultGroup", StringComparison.OrdinalIgnoreCase))
                {
                    try { MessageBox.Show(_listViewByOrder.FindForm(), $"{"DefaultGroup"} cannot be renamed.", "Rename Group", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch { }
                    return;
                }
                string _newGroupName = UiPrompt.ShowText(_listViewByOrder.FindForm(), "Rename Group", old);

                if (string.IsNullOrWhiteSpace(_newGroupName)) return;

                var _listViewItem = FindHeaderItem(_listViewByOrder, old);
                if (_listViewItem == null)
                    return;

                RenameGroupName(_listViewItem, _newGroupName);
            }
            catch { }
        }

        /// <summary>
        /// 指定したグループ名のヘッダ行を検索して返す
        /// </summary>
        private ListViewItem FindHeaderItem(OrderListView _listView, string _nameToFind)
        {
            // Returns the first header row of the Group list whose group name matches, ignoring
            // case, or null when there is none.
            ListViewItem itemReturn = null;
            for (int i = 0; i < _listViewByOrder.Items.Count; i++)
            {
                var it = _listViewByOrder.Items[i];
                if (_listViewByOrder.IsHeaderItem(it))
                {
                    string groupName = _listViewByOrder.ExtractGroupNameFromHeaderItem(it);
                    if (!string.IsNullOrWhiteSpace(groupName) && string.Equals(groupName,_nameToFind,StringComparison.OrdinalIgnoreCase))
                    {
                        itemReturn = it;
                        break;
                    }
                }
                    
            }
            return itemReturn;
        }

        /// <summary>
        /// Deletes the selected group after a Yes/No prompt that defaults to No. Its channels move
        /// to DefaultGroup in both lists and the owner, then its headers, ListViewGroup and name
        /// record are removed, and it is dropped from the owner's group order. DefaultGroup itself
        /// cannot be deleted.
        /// </summary>
        private void DeleteGroup()
        {
            if (!EnsureGroupEditUnlocked()) return;

            _listViewByOrder.BeginUpdate();
            try
            {
                try
                {
                    EnsureDefaultGroup();

                    var name = GetSelectedGroupName();
                    if (string.IsNullOrWhiteSpace(name)) return;
                    if (string.Equals(name, "DefaultGroup", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(_listViewByOrder.FindForm(), $"{"DefaultGroup"} cannot be deleted.", "Delete Group", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    var don = MessageBox.Show(_listViewByOrder.FindForm(), $"Delete group '{name}' and move its items to '{"DefaultGroup"}'?", "Delete Group", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    if (don != DialogResult.Yes) return;

                    var defaultGroup = EnsureDefaultGroup();
                    int groupCol = FindOrderGroupColumnIndex();

                    // ①「対象グループに属する Order アイテム」を総当たりで検索し、GroupName を DefaultGroup に付け替える
                    foreach (ListViewItem it in _listViewByOrder.Items)
                    {
                        if (_listViewByOrder.IsHeaderItem(it)) continue;

                        string routedGroup = null;
                        try { if (groupCol >= 0 && it.SubItems.Count > groupCol) routedGroup = it.SubItems[groupCol].Text; }
                        catch { }

                        if (string.IsNullOrWhiteSpace(routedGroup)) continue;

                        if (string.Equals(routedGroup, name, StringComparison.OrdinalIgnoreCase))
                        {
                            try { it.Group = defaultGroup; } catch { }
                            SetOrderItemGroupColumn(it, "DefaultGroup");

                            int id = it.Tag is int tg ? tg : (int.TryParse(it.Text, out int parsedGroupMoveId) ? parsedGroupMoveId : -1);
                            if (id > 0)
                            {
                                TrySetIdListGroupSubItem(id, "DefaultGroup");
                                try { _owner.UpdateChannelGroup(id, "DefaultGroup"); } catch { }
                            }
                        }
                    }

                    // Header rows are removed from the end backwards so earlier indexes stay valid
                    // while rows are deleted.
                    for (int i = _listViewByOrder.Items.Count - 1; i >= 0; i--)
                    {
                        var it = _listViewByOrder.Items[i];
                        if (_listViewByOrder.IsHeaderItem(it))
                        {
                            var nameExtracted = _listViewByOrder.ExtractGroupNameFromHeaderItem(it) ?? string.Empty;
                            if (string.Equals(nameExtracted, name, StringComparison.OrdinalIgnoreCase))
                            {
                                try { _listViewByOrder.Items.RemoveAt(i); } catch { }
                            }
                        }
                    }

                    try
                    {
                        for (int i = _listViewByOrder.Groups.Count - 1; i >= 0; i--)
                        {
                            var grp = _listViewByOrder.Groups[i];
                            if (string.Equals(grp?.Header, name, StringComparison.OrdinalIgnoreCase))
                            {
                                _listViewByOrder.Groups.RemoveAt(i);
                            }
                        }
                    }
                    catch { }

                    try { _listViewByOrder.RemoveGroupName(name); } catch { }

                    // グループ順（Owner Snapshot）からも削除済みグループを除去する
                    try { _owner.RemoveGroupFromOrderSnapshot(name); } catch { }
                }
                catch { }
            }
            finally
            {
                try { _listViewByOrder.RebuildGroupsFromItems(); } catch { }
                try { _listViewByOrder.EndUpdate(); } catch { }
                try { ReapplyPlotOnlyGroupFilter(); } catch { }
                try { PersistHistoryStateNow(); } catch { }
            }
        }

        /// <summary>
        /// Returns the ListViewGroup whose header matches the trimmed name, ignoring case, or
        /// creates and registers one. A blank name means DefaultGroup.
        /// </summary>
        private ListViewGroup GetOrCreateOrderGroup(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) name = "DefaultGroup";
            var trimmed = name.Trim();

            try
            {
                foreach (ListViewGroup g in _listViewByOrder.Groups)
                {
                    if (string.Equals(g.Header, trimmed, StringComparison.OrdinalIgnoreCase))
                        return g;
                }
            }
            catch { }

            var newGroup = new ListViewGroup(trimmed, HorizontalAlignment.Left);
            try { _listViewByOrder.Groups.Add(newGroup); } catch { }
            try { _listViewByOrder.EnsureGroupNameMetadata(trimmed); } catch { }
            return newGroup;
        }

        /// <summary>
        /// Creates the F2 header editor once. A committed edit goes to RenameGroupNameCommitted; a
        /// cancel only returns focus to the Group list.
        /// </summary>
        private void EnsureOrderF2HeaderGroupEditor()
        {
            if (_orderHeaderEditor != null) return;
            try
            {
                _orderHeaderEditor = new TextBoxOnListView(_listViewByOrder);
                _orderHeaderEditor.EditCommitted += RenameGroupNameCommitted;
                _orderHeaderEditor.EditCanceled += (it, col) =>
                {
                    // Cancel時はフォーカスのみ Order へ戻す
                    try { _listViewByOrder.Focus(); }
                    catch { }
                };
            }
            catch { }
        }

        private void RenameGroupNameCommitted(ListViewItem item, int _column, string _newGroupName)
        {
            RenameGroupName(item, _newGroupName);
        }

        /// <summary>
        /// Renames a group header and moves its channels to the new name in both lists and the
        /// owner. "default" means DefaultGroup, DefaultGroup cannot be renamed, and a name equal to
        /// the old one ignoring case does nothing. The group keeps its place in the order and the
        /// plot filter follows the rename. The finally blocks regroup, save and return focus to the
        /// list.
        /// </summary>
        private void RenameGroupName(ListViewItem item, string _newGroupName) 
        {
            if (item == null || !_listViewByOrder.IsHeaderItem(item)) return;

            if (!EnsureGroupEditUnlocked()) return;

            List<string> previousOrder = null;
            try
            {
                try
                {
                    _newGroupName = _newGroupName.Trim();
                    if (string.IsNullOrWhiteSpace(_newGroupName)) return;

                    // "default" 指定を DefaultGroup として正規化
                    string finalName = string.Equals(_newGroupName, "default", StringComparison.OrdinalIgnoreCase)
                        ? "DefaultGroup"
                        : _newGroupName;

                    string oldName = _listViewByOrder.ExtractGroupNameFromHeaderItem(item) ?? "DefaultGroup";
                    bool wasPlotOnly = string.Equals(_plotOnlyGroupName, oldName, StringComparison.CurrentCultureIgnoreCase);

                    if (string.Equals(oldName, "DefaultGroup", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(oldName,"default",StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(_listViewByOrder.FindForm(), $"{"DefaultGroup"} cannot be renamed.", "Rename Group", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (string.Equals(oldName, finalName, StringComparison.OrdinalIgnoreCase)) return;

                    // ヘッダのグループ順を保持するためのスナップショット（失敗時は null）
                    try
                    {
                        // The old name is replaced in place. [A, B, C] with B renamed to X gives
                        // [A, X, C]. If X already exists earlier, as in [X, B, C], the groups
                        // merge and the result is [X, C].
                        var currentOrder = BuildCurrentGroupHeaderOrder() ?? new System.Collections.Generic.List<string>();
                        previousOrder = new System.Collections.Generic.List<string>(currentOrder.Count);
                        for (int i = 0; i < currentOrder.Count; i++)
                        {
                            string g = currentOrder[i];
                            if (string.IsNullOrWhiteSpace(g)) continue;
                            if (string.Equals(g, oldName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!previousOrder.Contains(finalName, StringComparer.OrdinalIgnoreCase)) previousOrder.Add(finalName);
                                continue;
                            }
                            if (!previousOrder.Contains(g, StringComparer.OrdinalIgnoreCase)) previousOrder.Add(g);
                        }
                    }
                    catch { previousOrder = null; }

                    _listViewByOrder.BeginUpdate();
                    try
                    {
                        var itemsInGroup = _listViewByOrder.GetItemsInGroup(oldName);

                        try { _listViewByOrder.EnsureGroupNameMetadata(finalName); } catch { }

                        var newGroup = GetOrCreateOrderGroup(finalName);

                        // 子アイテムを新グループ名の位置へ再配置
                        try { _listViewByOrder.MoveItemsToGroup(finalName, itemsInGroup); } catch { }

                        foreach (var it in itemsInGroup)
                        {
                            if (it == null || _listViewByOrder.IsHeaderItem(it)) continue;

                            try { SetOrderItemGroupColumn(it, finalName); } catch { }
                            try { it.Group = newGroup; } catch { }

                            int id = it.Tag is int tgOld ? tgOld : (int.TryParse(it.Text, out int parsedOldGroupId) ? parsedOldGroupId : -1);
                            if (id > 0)
                            {
                                TrySetIdListGroupSubItem(id, finalName);
                                try { _owner.UpdateChannelGroup(id, finalName); } catch { }
                            }
                        }

                        // 旧グループが空になったらクリーンアップ
                        try { RemoveGroupIfEmpty(oldName); } catch { }
                        try { _listViewByOrder.RemoveGroupName(oldName); } catch { }

                        // PlotOnlyGroupName の参照先が消えないよう、rename に追従させる
                        if (wasPlotOnly) _plotOnlyGroupName = finalName;
                    }
                    finally
                    {
                        try { _listViewByOrder.RebuildGroupsFromItems(); } catch { }

                        // Folder一覧の並び順は、改名前の順序を保つ
                        try
                        {
                            // Regrouping may place the renamed group elsewhere, so the order saved
                            // before the rename is set again and then sent to the owner.
                            if (previousOrder != null && previousOrder.Count > 0)
                                _listViewByOrder.SetGroupOrder(previousOrder);
                        }
                        catch { }
                
                        try { _owner.UpdateGroupOrderSnapshot(BuildCurrentGroupHeaderOrder(), false); } catch { }
                        try { _listViewByOrder.EndUpdate(); } catch { }
                        try { ReapplyPlotOnlyGroupFilter(); } catch { }
                        try { PersistHistoryStateNow(); } catch { }
                        try { _listViewByOrder.Invalidate(); _listViewByOrder.Refresh(); } catch { }
                    }
                }
                catch { }
            }
            finally
            {
                // Focus goes back to the Group list on every path, including early returns and
                // refused renames.
                try { _listViewByOrder.Focus(); } catch { }
            }
        }

    }
}
