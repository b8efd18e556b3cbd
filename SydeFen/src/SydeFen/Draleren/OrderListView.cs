/*
 * Simulates collapsible groups in a details-view list by inserting synthetic header rows, each
 * marked by a fixed Tag string, ahead of each group's rows, and switches native grouping off. An
 * item's group comes from a column whose header text is "GroupName" or "Group", or column 1 as a
 * fallback. Group state lives in _groups (name to rows and collapsed flag), _extraGroupNames,
 * _customGroupOrder and _collapsedGroupNames. Most public mutators update these and then call
 * RebuildGroupsFromItems, which regenerates the whole Items collection and raises
 * GroupStateChanged with a reason. ResetGroupMetadata, RemoveGroupName, EnsureGroupNameMetadata
 * and MoveItemsToGroup neither rebuild nor always raise the event, so their callers must rebuild.
 * Owner-draw paints the header rows, and mouse and selection overrides keep a selected header
 * exclusive and turn a double-click into a collapse toggle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace SydeFen.Draleren
{
    /// <summary>
    /// Group rows exist only as items in Items, so every mutation of group state ends in a full
    /// rebuild of Items. Header rows are recognised only through IsHeaderItem, by their Tag.
    /// </summary>
    internal sealed class OrderListView : ListView
    {
        /// <summary>
        /// While true, a double-click on a header returns before ToggleGroup runs, so collapse
        /// state cannot be changed with the mouse.
        /// </summary>
        private bool _groupEditLocked;
        /// <summary>
        /// Header text is one caret character, a space and the group name. ExtractNameFromHeader
        /// relies on each caret being a single char, because it strips exactly one char.
        /// </summary>
        private const string Collapsed = "▸";
        private const string Expanded = "▾";

        // Cache: 그룹 헤더(Bold) 폰트 — 매번 생성하여 GDI 로컬 누수(핀 해제 실패/핸들 과다로 인한 간헐 크래시)를 줄임.
        private System.Drawing.Font _headerFontCache;

        // Bold italic font used for the plot-only group header.
        private System.Drawing.Font _headerFilterFontCache;

        // 필터 용도: 특정 그룹을 'PlotOnly'로 표시하기 위한 그룹 헤더 색상 오버라이드.
        private string _plotOnlyGroupName;

        /// <summary>
        /// Re-entrancy guard for OnItemSelectionChanged. Setting Selected on other items there
        /// raises the same event again, and without this flag each nested call would start another
        /// deselect pass.
        /// </summary>
        private bool _fixingSelection;
        /// <summary>
        /// Raised after a change to group layout or metadata. Handlers can read why through
        /// GetLastGroupStateChangeReason, because the reason is stored before the event is invoked.
        /// </summary>
        public event EventHandler GroupStateChanged;

        /// <summary>
        /// True from the start of RebuildGroupsFromItems until its finally block, including while
        /// Items is cleared and refilled. Code outside this class can use it to ignore the item and
        /// selection events that the swap fires.
        /// </summary>
        internal bool IsRebuilding { get; private set; }

        /// <summary>
        /// Holds the trimmed reason string of the most recent RaiseGroupStateChanged call that
        /// passed a non-blank reason.
        /// </summary>
        private string _lastGroupStateChangeReason = string.Empty;
        internal string GetLastGroupStateChangeReason()
        {
            try { return _lastGroupStateChangeReason ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Blank or whitespace input clears the plot-only group, and other input is trimmed. The
        /// full invalidate repaints every header because only the header drawing reads this value.
        /// </summary>
        internal void SetPlotOnlyGroupName(string groupName)
        {
            try
            {
                _plotOnlyGroupName = string.IsNullOrWhiteSpace(groupName) ? null : groupName.Trim();
                // Force redraw so both the original group and filter group reflect current header color.
                this.Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// True only when a plot-only name is set, the item is a header row, and the name parsed
        /// from its caret-prefixed text matches under current-culture, case-insensitive comparison.
        /// </summary>
        internal bool IsPlotOnlyGroupHeader(System.Windows.Forms.ListViewItem item)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_plotOnlyGroupName)) return false;
                if (!IsHeaderItem(item)) return false;
                var name = ExtractNameFromHeader(item.Text);
                if (string.IsNullOrWhiteSpace(name)) return false;
                return string.Equals(name, _plotOnlyGroupName, StringComparison.CurrentCultureIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The lock flag is always overwritten. The message changes only for a non-blank argument,
        /// so passing null keeps the previous message, or the default one.
        /// </summary>
        internal void SetGroupEditLock(bool locked, string message = null)
        {
            try
            {
                _groupEditLocked = locked;
                if (!string.IsNullOrWhiteSpace(message)) _groupEditLockedMessage = message;
            }
            catch { }
        }
        internal bool IsGroupEditLocked()
        {
            try { return _groupEditLocked; }
            catch { return false; }
        }

        /// <summary>
        /// Default text returned by GetGroupEditLockedMessage, also used when the field has been
        /// nulled.
        /// </summary>
        private string _groupEditLockedMessage = "Group editing is locked.";
        internal string GetGroupEditLockedMessage()
        {
            try { return _groupEditLockedMessage ?? "Group editing is locked."; }
            catch { return "Group editing is locked."; }
        }

        internal void ShowGroupEditLockedMessage()
        {
            try
            {
                if (!IsGroupEditLocked()) return;
            }
            catch { }
        }

        /// <summary>
        /// Column headers are not owner-painted. OwnerDraw applies to the whole control, so this
        /// handler has to hand header painting back to the default renderer.
        /// </summary>
        private void OnDrawColumnHeaderCustom(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            try
            {
                e.DrawDefault = true; // leave column headers default
            }
            catch { }
        }

        /// <summary>
        /// For header rows, OnDrawItemCustom paints across the full row bounds. Leaving DrawDefault
        /// false here stops the default sub-item text from being drawn over that band, while
        /// ordinary rows keep default sub-item rendering.
        /// </summary>
        private void OnDrawSubItemCustom(object sender, DrawListViewSubItemEventArgs e)
        {
            try
            {
                if (IsHeaderItem(e.Item))
                {
                    // handled by OnDrawItem; avoid double-drawing
                    e.DrawDefault = false;
                    return;
                }
                e.DrawDefault = true;
            }
            catch { e.DrawDefault = true; }
        }

        /// <summary>
        /// Ordinary rows use default drawing. A header row gets a filled band, its caret and name
        /// text, and a frame whose style depends on selection. Any exception falls back to default
        /// drawing rather than leaving the row blank.
        /// </summary>
        private void OnDrawItemCustom(object sender, DrawListViewItemEventArgs e)
        {
            try
            {
                var it = e.Item;
                if (!IsHeaderItem(it))
                {
                    e.DrawDefault = true;
                    return;
                }
                bool selected = it.Selected;
                // Plot-only groups get their own header color, taking precedence over selection.
                bool forcePlotOnlyHeaderColors = IsPlotOnlyGroupHeader(it);
                int backColorArgb = forcePlotOnlyHeaderColors ? unchecked((int)0xFFB8860B) : (selected ? unchecked((int)0xFF4169E1) : unchecked((int)0xFFFFA500));
                int textColorArgb = forcePlotOnlyHeaderColors ? unchecked((int)0xFFFFFFFF) : (selected ? unchecked((int)0xFFFFFFFF) : unchecked((int)0xFF000000));
                using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(backColorArgb)))
                using (var fg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(textColorArgb)))
                {
                    // Fill the full header row
                    e.Graphics.FillRectangle(bg, e.Bounds);
                    // Draw caret + group name centered with left padding
                    var textRect = e.Bounds;
                    // Shrinks the text rectangle by 2 pixels on both left and right, so the caret
                    // does not touch the row edge.
                    try { textRect.Inflate(-2, 0); } catch { }
                    // Only vertical centring is set. Horizontal alignment stays at the default
                    // near edge, so the caret and name are left-aligned inside the padded
                    // rectangle.
                    var sf = new System.Drawing.StringFormat { LineAlignment = System.Drawing.StringAlignment.Center };
                    System.Drawing.Font headerFont;
                    // Plot-only headers prefer the bold italic cache. Both branches fall back
                    // first to the bold cache and then to the item's own font, so a failed cache
                    // build still draws text.
                    if (!IsPlotOnlyGroupHeader(it))
                        headerFont = _headerFontCache ?? e.Item.Font;
                    else
                        headerFont = _headerFilterFontCache ?? _headerFontCache ?? e.Item.Font;
                    e.Graphics.DrawString(it.Text, headerFont, fg, textRect, sf);
                    // Draw a visible frame around the header item bounds (last segment rect).
                    // Use 1px pen; caller just wants an explicit frame.
                    var rect = e.Bounds;
                    // The width and height are reduced by one because a GDI+ outline rectangle
                    // covers width+1 by height+1 pixels. Without this, the right and bottom edges
                    // would land outside e.Bounds and be clipped or overdrawn by the next row.
                    if (rect.Width > 0) rect.Width -= 1;
                    if (rect.Height > 0) rect.Height -= 1;
                    if (selected)
                    {
                        // A selected header gets a 3-pixel outer frame plus a 1-pixel inner line
                        // inset by 2 pixels. The inner line is skipped when the inset leaves no
                        // positive area, as on very short rows.
                        using (var pen = new System.Drawing.Pen(System.Drawing.Color.RoyalBlue, 3f))
                        using (var halo = new System.Drawing.Pen(System.Drawing.Color.White, 1f))
                        {
                            e.Graphics.DrawRectangle(pen, rect);
                            // Add a subtle inner highlight to make selection unmistakable at a glance.
                            rect.Inflate(-2, -2);
                            if (rect.Width > 0 && rect.Height > 0)
                                e.Graphics.DrawRectangle(halo, rect);
                        }
                    }
                    else
                    {
                        using (var pen = new System.Drawing.Pen(System.Drawing.SystemColors.ControlDarkDark))
                        {
                            e.Graphics.DrawRectangle(pen, rect);
                        }
                    }
                }

                // Draw focus rectangle if needed (safe)
                try
                {
                    // The focus rectangle is drawn only for the focused header. A failure here is
                    // ignored, so the header painting done above is kept.
                    if (it.Focused)
                        e.DrawFocusRectangle();
                }
                catch { }
            }
            catch { e.DrawDefault = true; }
        }
        // Expand all groups and redraw
        public void ExpandAllGroups()
        {
            // RebuildGroupsFromItems recreates every GroupState from _collapsedGroupNames, so
            // clearing that set is what actually expands the groups. Resetting the flags on the
            // old states only matters if the rebuild fails. Each step has its own try, so the
            // event is raised even if the rebuild throws.
            try
            {
                // Mark all known groups expanded
                foreach (var g in _groups.Values) g.Collapsed = false;
                // Clear runtime-collapsed mirror
                _collapsedGroupNames.Clear();
            }
            catch { }
            try { RebuildGroupsFromItems(); } catch { }
            try { RaiseGroupStateChanged("ExpandAllGroups"); } catch { }
        }

        // Collapse all groups and redraw
        public void CollapseAllGroups()
        {
            try
            {
                // Every known group goes into the collapsed set, including extra names that have
                // no rows yet. A group created later from that list then starts out collapsed.
                foreach (var g in _groups.Values) g.Collapsed = true;
                _collapsedGroupNames.Clear();
                foreach (var g in _groups.Keys) _collapsedGroupNames.Add(g);
                foreach (var n in _extraGroupNames) _collapsedGroupNames.Add(n);
            }
            catch { }
            try { RebuildGroupsFromItems(); } catch { }
            try { RaiseGroupStateChanged("CollapseAllGroups"); } catch { }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the live set. The order is that of the HashSet
        /// enumeration and carries no meaning.
        /// </summary>
        public List<string> GetCollapsedGroups()
        {
            try { return _collapsedGroupNames.ToList(); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Replaces the whole collapsed set. A null argument collapses nothing, blank names are
        /// skipped, and names are trimmed. Matching is case-insensitive through the set's comparer.
        /// The rebuild applies the set, then the event fires.
        /// </summary>
        public void SetCollapsedGroups(IEnumerable<string> names)
        {
            try
            {
                _collapsedGroupNames.Clear();
                if (names != null)
                {
                    foreach (var n in names)
                    {
                        if (string.IsNullOrWhiteSpace(n)) continue;
                        _collapsedGroupNames.Add(n.Trim());
                    }
                }
                RebuildGroupsFromItems();
                try { RaiseGroupStateChanged("SetCollapsedGroups"); } catch { }
            }
            catch { }
        }

        // Apply group metadata from history: names, order, collapsed set
        public void ApplyGroupMetadata(IEnumerable<string> groupNames, IEnumerable<string> groupOrder, IEnumerable<string> collapsedGroups)
        {
            // Group names are added to the extra set and appended to the order. A non-null
            // groupOrder then clears the order and replaces it, keeping only its own entries. For
            // example, groupNames [A,B] with groupOrder [B] gives order [B] and extras {A,B}, so A
            // follows B by first appearance. The collapsed set is always replaced, and a null
            // collapsedGroups expands everything.
            try
            {
                if (groupNames != null)
                {
                    foreach (var n in groupNames)
                    {
                        if (string.IsNullOrWhiteSpace(n)) continue;
                        var nn = n.Trim();
                        _extraGroupNames.Add(nn);
                        if (!_customGroupOrder.Contains(nn, StringComparer.OrdinalIgnoreCase))
                            _customGroupOrder.Add(nn);
                    }
                }

                // True only if groupOrder holds at least one non-blank name. An empty, non-null
                // groupOrder still clears the custom order but reports the "NoOrder" reason.
                bool appliedGroupOrder = false;
                if (groupOrder != null)
                {
                    _customGroupOrder.Clear();
                    foreach (var n in groupOrder)
                    {
                        if (string.IsNullOrWhiteSpace(n)) continue;
                        var nn = n.Trim();
                        appliedGroupOrder = true;
                        if (!_customGroupOrder.Contains(nn, StringComparer.OrdinalIgnoreCase))
                            _customGroupOrder.Add(nn);
                        try { _extraGroupNames.Add(nn); } catch { }
                    }
                }

                _collapsedGroupNames.Clear();
                if (collapsedGroups != null)
                {
                    foreach (var n in collapsedGroups)
                    {
                        if (string.IsNullOrWhiteSpace(n)) continue;
                        _collapsedGroupNames.Add(n.Trim());
                    }
                }

                RebuildGroupsFromItems();
                try { RaiseGroupStateChanged(appliedGroupOrder ? "ApplyGroupMetadata" : "ApplyGroupMetadataNoOrder"); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Clears all four collections without rebuilding or raising the event. The header rows
        /// already in Items are untouched, so the next rebuild recreates those groups from the
        /// header rows and from the rows' group column.
        /// </summary>
        internal void ResetGroupMetadata()
        {
            try
            {
                _groups.Clear();
                _extraGroupNames.Clear();
                _customGroupOrder.Clear();
                _collapsedGroupNames.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Names of groups that must exist even when no row carries them. Each one gets a header,
        /// with its rows taken from the previous layout if it had any, on every rebuild.
        /// </summary>
        private readonly HashSet<string> _extraGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Current column index that represents GroupName (if any)
        private int _groupColIndex = -1;

        // Track active column sorting
        private int _sortColumnIndex = -1;
        /// <summary>
        /// Applies to _sortColumnIndex. It is reset to ascending when a different column is
        /// clicked, and flipped when the same column is clicked again.
        /// </summary>
        private bool _sortAscending = true;

        // Collapsed state override 유지
        private readonly HashSet<string> _collapsedGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Custom order: only groups present in this list are ordered; extras keep first-appearance order
        private readonly List<string> _customGroupOrder = new List<string>();

        /// <summary>
        /// Recreated from scratch by each rebuild. It is the only place that still holds the rows
        /// of collapsed groups, because those rows are removed from Items while collapsed.
        /// </summary>
        private readonly Dictionary<string, GroupState> _groups = new Dictionary<string, GroupState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-row sort key, parsed once per sort instead of once per comparison. D is meaningful
        /// only when HasNum is true.
        /// </summary>
        private struct SortEntry
        {
            public ListViewItem Item;
            public string S;
            public double D;
            public bool HasNum;
        }
        /// <summary>
        /// One logical group. Items holds all of its rows, including the hidden ones. Header is the
        /// row generated by the last rebuild.
        /// </summary>
        private sealed class GroupState
        {
            public string Name;
            public ListViewGroup VisualGroup;
            public ListViewItem Header;
            public readonly List<ListViewItem> Items = new List<ListViewItem>();
            public bool Collapsed;
            /// <summary>
            /// The order in which the rebuild first met this group. It breaks ties among groups
            /// with the same custom order index, which in practice means all groups missing from
            /// _customGroupOrder.
            /// </summary>
            public int FirstAppearanceIndex;
        }

        /// <summary>
        /// Each optional property is set in its own try, so one failure does not stop the rest. The
        /// three draw handlers are attached once and stay in effect for the life of the control.
        /// </summary>
        public OrderListView()
        {
            View = View.Details;
            ShowGroups = true;
            // 마우스 오버만으로 선택되지 않도록 설정 (Click 시에만 선택되도록 변경)
            try { HoverSelection = false; } catch { }
            // 폰트 변경(굵게/밑줄) 방지를 위해 핫트래킹 자체를 비활성화
            try { HotTracking = false; } catch { }
            // Use standard activation for predictable selection behavior
            try { Activation = ItemActivation.Standard; } catch { }
            // Full-row selection so clicking ID/state cells also selects the row.
            try { FullRowSelect = true; } catch { }
            // Double buffering cuts flicker from the full-row header fills, which are repainted on
            // every invalidate.
            try { this.DoubleBuffered = true; } catch { }
            // Build a cached header font (avoid leaking Font handles by recreating every redraw)
            try
            {
                // The header fonts follow the control's font size at construction time, defaulting
                // to 9 points. Later font changes do not resize them.
                var baseSize = this.Font != null ? this.Font.Size : 9f;
                // Both fonts are built once and reused on every paint and rebuild, instead of
                // being created per draw. If creation fails, only the bold cache gets the control
                // font, and the filter font may stay null. The draw code falls back through that
                // case.
                _headerFontCache = new System.Drawing.Font("Segoe UI", baseSize, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
                _headerFilterFontCache = new System.Drawing.Font("Segoe UI", baseSize, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point);
            }
            catch { _headerFontCache = this.Font; }
            try { LabelEdit = false; } catch { }
            // Custom draw for full-row header highlight
            try { OwnerDraw = true; } catch { }
            // Only takes effect because OwnerDraw is true. The item handler paints headers, and
            // the sub-item and column handlers leave everything else to default drawing.
            DrawItem += OnDrawItemCustom;
            DrawSubItem += OnDrawSubItemCustom;
            DrawColumnHeader += OnDrawColumnHeaderCustom;
        }

        // Clicking a column sorts items within each group; clicking the same column again reverses the order.
        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            // A null argument skips the sort-state change. Otherwise the sort column and direction
            // are updated and the items regrouped. For example, clicking column 3 twice gives
            // ascending and then descending, and clicking column 4 after that starts ascending
            // again. The base handler runs afterwards in every case.
            try
            {
                if (e == null)
                {
                    base.OnColumnClick(e);
                    return;
                }
                if (_sortColumnIndex == e.Column)
                {
                    _sortAscending = !_sortAscending;
                }
                else
                {
                    _sortColumnIndex = e.Column;
                    _sortAscending = true;
                }
                RebuildGroupsFromItems();
            }
            catch { }
            base.OnColumnClick(e);
        }

        // Public: rebuild virtual groups based on each item's GroupName column

        public void RebuildGroupsFromItems()
        {
            // Rebuilds all groups from the current rows and the previous _groups. It remembers the
            // selection and checked states, buckets the old rows by group name, and orders the
            // visible rows by their current position. It then creates group states, adds
            // header-only, extra and default groups, sorts rows inside groups, orders the groups,
            // and swaps the whole Items list in one batch. Finally it restores checks and
            // selection.
            IsRebuilding = true;
            // 1) Remember the currently selected item (header name or item ID)
            string selHeaderName = null;
            // The selection is remembered by header name or row ID, not by object reference.
            // Header rows are recreated on every rebuild, so the old reference would not be found
            // again.
            int selItemId = -1;
            try
            {
                if (SelectedItems != null && SelectedItems.Count > 0)
                {
                    var si = SelectedItems[0];
                    if (IsHeaderItem(si)) selHeaderName = ExtractNameFromHeader(si.Text);
                    else selItemId = GetItemIdSafe(si);
                }
            }
            catch { selHeaderName = null; selItemId = -1; }

            // 2) Capture checked state by item id
            var checkedById = new Dictionary<int, bool>();
            // Only rows with a positive ID are recorded. Checked state is restored by ID after the
            // swap, so rows without an ID keep whatever state their objects already carry.
            try
            {
                foreach (var it in this.Items.Cast<ListViewItem>())
                {
                    if (IsHeaderItem(it)) continue;
                    int id = GetItemIdSafe(it);
                    if (id > 0) checkedById[id] = it != null && it.Checked;
                }
            }
            catch { }

            // 3) Turn off native ListView grouping
            try { if (this.ShowGroups) this.ShowGroups = false; } catch { }

            // Looked up again on every rebuild, so added or renamed columns take effect. A result
            // of -1 means no row yields a group name from a cell.
            _groupColIndex = FindGroupColumnIndex();

            // 4) Collect the items of the current groups by group name
            var collapsedSet = new HashSet<string>(_collapsedGroupNames, StringComparer.OrdinalIgnoreCase);
            // Built from the previous _groups rather than from Items, so the rows of collapsed
            // groups, which are not in Items, can be put back. The name comes from the row's group
            // cell first, then from its old group key, then "DefaultGroup".
            var bucketsByName = new Dictionary<string, List<ListViewItem>>(StringComparer.OrdinalIgnoreCase);

            // Avoid double-adding the same item into multiple buckets (can happen if IDs/objects repeat).
            var seenIds = new HashSet<int>();
            var seenItems = new HashSet<ListViewItem>();
            // A row with a positive ID is taken only the first time that ID is seen, and a row
            // without an ID only the first time that object is seen. This keeps a row listed in
            // two old groups from landing in two buckets.
            foreach (var kv in _groups)
            {
                if (kv.Value == null || kv.Value.Items == null) continue;
                foreach (var it in kv.Value.Items)
                {
                    if (it == null) continue;
                    if (IsHeaderItem(it)) continue; // headers are regenerated

                    int id = GetItemIdSafe(it);
                    if (id > 0)
                    {
                        if (!seenIds.Add(id)) continue;
                    }
                    else
                    {
                        if (!seenItems.Add(it)) continue;
                    }

                    string name = GetItemGroupName(it);
                    if (string.IsNullOrWhiteSpace(name)) name = kv.Key;
                    if (string.IsNullOrWhiteSpace(name)) name = "DefaultGroup";

                    if (!bucketsByName.TryGetValue(name, out var bucket))
                    {
                        bucket = new List<ListViewItem>();
                        bucketsByName[name] = bucket;
                    }
                    bucket.Add(it);
                }
            }

            // Cleared only after the buckets hold every old row. From here on the groups are
            // rebuilt from the visible rows and the buckets.
            _groups.Clear();

            // 5) Preserve current visual row order as much as possible while rebuilding groups.
            // Keep, at minimum, the current item set (including ungrouped rows).
            var preservedPrior = new List<ListViewItem>(this.Items.Count);
            // Keyed by ID, so when two visible rows share an ID the later one wins and the earlier
            // is dropped.
            var preservedIndexById = new Dictionary<int, (ListViewItem Item, int Index)>();
            var activeGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Header rows contribute only their names, to activeGroupNames, which keeps empty or
            // collapsed groups alive. Every other row is kept either by ID or in the list of rows
            // without one.
            int itemCount = this.Items.Count;
            for (int pi = 0; pi < itemCount; pi++)
            {
                var cur = this.Items[pi];
                if (IsHeaderItem(cur))
                {
                    string hn = ExtractNameFromHeader(cur.Text);
                    if (!string.IsNullOrWhiteSpace(hn)) activeGroupNames.Add(hn);
                    continue;
                }

                int id = GetItemIdSafe(cur);
                if (id > 0)
                {
                    preservedIndexById[id] = (cur, pi);
                }
                else
                {
                    preservedPrior.Add(cur);
                }
            }

            // Rows without an ID come first, followed by rows with an ID in their current visual
            // order. For example, Items [header, 5, x, 3] gives [x, 5, 3].
            if (preservedIndexById.Count > 0)
            {
                var byIndex = preservedIndexById.Values.ToList();
                byIndex.Sort((a, b) => a.Index.CompareTo(b.Index));
                for (int oi = 0; oi < byIndex.Count; oi++) preservedPrior.Add(byIndex[oi].Item);
            }

            // Next fresh appearance index to keep stable synthetic positions
            int nextAppearanceIdx = 0;
            // The rows that are currently visible. Used so a collapsed group's hidden rows are not
            // added a second time when they are also visible.
            var visibleSet = new HashSet<ListViewItem>(preservedPrior);

            // Groups are created in the order their first visible row appears. When a newly
            // created group is collapsed, its hidden bucket rows are added before that first
            // visible row.
            foreach (var it in preservedPrior)
            {
                string name = GetItemGroupName(it) ?? "DefaultGroup";
                if (!_groups.TryGetValue(name, out var gs))
                {
                    gs = new GroupState
                    {
                        Name = name,
                        VisualGroup = EnsureVisualGroup(name),
                        FirstAppearanceIndex = (nextAppearanceIdx++),
                        Collapsed = collapsedSet.Contains(name)
                    };
                    _groups.Add(name, gs);
                    if (gs.Collapsed && bucketsByName.TryGetValue(name, out var hidden))
                    {
                        foreach (var h in hidden)
                            if (!visibleSet.Contains(h)) gs.Items.Add(h);
                    }
                }
                gs.Items.Add(it);
            }

            // Keep groups that currently have a header row, even when they hold no visible items
            foreach (var g in activeGroupNames)
            {
                // Groups known only from a header row, such as collapsed groups or ones just
                // expanded, get their entire previous bucket. Without this, expanding a collapsed
                // group would show no rows.
                if (!_groups.ContainsKey(g))
                {
                    var hg = new GroupState
                    {
                        Name = g,
                        VisualGroup = EnsureVisualGroup(g),
                        FirstAppearanceIndex = (nextAppearanceIdx++),
                        Collapsed = collapsedSet.Contains(g)
                    };
                    List<ListViewItem> bucket;
                    if (bucketsByName.TryGetValue(g, out bucket)) hg.Items.AddRange(bucket);
                    _groups[g] = hg;
                }
            }

            // Add extra groups (TXT + manual)
            foreach (var n in _extraGroupNames)
            {
                // Extra names that did not turn up among the visible rows or header rows still get
                // a group, filled from the matching bucket if one exists.
                if (!_groups.ContainsKey(n))
                {
                    var gs = new GroupState
                    {
                        Name = n,
                        VisualGroup = EnsureVisualGroup(n),
                        FirstAppearanceIndex = (nextAppearanceIdx++),
                        Collapsed = collapsedSet.Contains(n)
                    };
                    List<ListViewItem> bucket;
                    if (bucketsByName.TryGetValue(n, out bucket)) gs.Items.AddRange(bucket);
                    _groups[n] = gs;
                }
            }

            // Ensure at least one default group exists (for display purposes)
            if (_groups.Count == 0)
            {
                // With no rows, headers or extras there would be nothing to draw, so a single
                // "DefaultGroup" header is created.
                var def = new GroupState
                {
                    Name = "DefaultGroup",
                    VisualGroup = EnsureVisualGroup("DefaultGroup"),
                    FirstAppearanceIndex = 0,
                    Collapsed = collapsedSet.Contains("DefaultGroup")
                };
                List<ListViewItem> bucket;
                if (bucketsByName.TryGetValue("DefaultGroup", out bucket)) def.Items.AddRange(bucket);
                _groups["DefaultGroup"] = def;
            }

            // 6) Sort items inside each group
            {
                // Apply item-level sort inside each group only when a non-group column is the active sort key.
                // When sorting by group name itself, the normal group order below is sufficient.
                if (_sortColumnIndex >= 0 && _groupColIndex >= 0 && _sortColumnIndex != _groupColIndex)
                {
                    // Rows are sorted inside each group only when the sort column is a real column
                    // other than the group column. Sorting by the group column reorders the groups
                    // instead.
                    foreach (var gs in _groups.Values)
                        SortGroupItemsFast(gs, _sortColumnIndex, _sortAscending);
                }
            }

            // 7) Determine the group order
            IEnumerable<GroupState> groupOrder;
            // Sorting by the group column orders the groups by name. Otherwise groups follow their
            // index in _customGroupOrder, and unlisted groups share int.MaxValue and fall back to
            // first appearance. For example, order [B, A] with groups met as C, A, B gives B, A,
            // C.
            if (_sortColumnIndex >= 0 && _groupColIndex >= 0 && _sortColumnIndex == _groupColIndex)
            {
                groupOrder = _sortAscending
                    ? _groups.Values.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                    : _groups.Values.OrderByDescending(g => g.Name, StringComparer.CurrentCultureIgnoreCase);
            }
            else
            {
                // Default: apply the persisted group order if available; otherwise first-appearance
                groupOrder = _groups.Values.OrderBy(g => GetOrderIndex(g.Name)).ThenBy(g => g.FirstAppearanceIndex);
            }

            // 8) Replace the whole item list in one update (Begin ~ End)
            this.BeginUpdate();
            try
            {
                // Remove ListView groups not in final ordering
                try { Groups.Clear(); } catch { }

                // The capacity estimate covers the current rows plus one header per group.
                var rebuilt = new List<ListViewItem>(Items.Count + _groups.Count + 8);

                foreach (var g in groupOrder)
                {
                    // A collapsed group emits only its header, with the closed caret. Its rows
                    // stay in g.Items and come back through the buckets on the next rebuild.
                    string caret = g.Collapsed ? Collapsed : Expanded;
                    string display = caret + " " + g.Name;
                    // This Tag value is what IsHeaderItem tests. Its text starts with a caret, so
                    // GetItemIdSafe returns -1 for headers.
                    var header = new ListViewItem(display) { Tag = "__ORDER_GROUP_HEADER__" };
                    // Lets the header's sub-items keep their own styling separate from the item's
                    // header font.
                    header.UseItemStyleForSubItems = false;
                    try
                    {
                        header.Font = _headerFontCache != null ? _headerFontCache : this.Font;
                    }
                    catch { }
                    // Writing the group name into the header's group cell lets ToggleGroup read
                    // the name from the cell, without parsing the caret text.
                    EnsureSubItems(header);
                    SetGroupNameSubItem(header, g.Name);
                    rebuilt.Add(header);
                    g.Header = header;

                    if (!g.Collapsed)
                    {
                        for (int i = 0; i < g.Items.Count; i++)
                        {
                            var it = g.Items[i];
                            EnsureSubItems(it);

                            // Each row's group cell is rewritten to its group's name. A row that
                            // got a fallback name such as "DefaultGroup" or an old key then keeps
                            // that group on the next rebuild, because GetItemGroupName reads the
                            // cell.
                            if (_groupColIndex >= 0)
                            {
                                if (it.SubItems.Count <= _groupColIndex)
                                {
                                    while (it.SubItems.Count <= _groupColIndex) it.SubItems.Add(string.Empty);
                                }
                                if (!string.Equals(it.SubItems[_groupColIndex].Text, g.Name, StringComparison.Ordinal))
                                    it.SubItems[_groupColIndex].Text = g.Name;
                            }

                            // Restore checked state
                            try
                            {
                                // Reapplies the checked state captured before the rebuild to rows
                                // with an ID. Rows without an ID are left as they are.
                                int id = GetItemIdSafe(it);
                                if (id > 0 && checkedById.TryGetValue(id, out bool wasChecked))
                                    it.Checked = wasChecked;
                            }
                            catch { }

                            rebuilt.Add(it);
                        }
                    }
                }

                // Final de-dupe defense: ensure no ListViewItem object appears twice
                List<ListViewItem> unique = new List<ListViewItem>(rebuilt.Count);
                // Header rows always pass. Other rows are removed a second time by ID or by
                // reference, so the same row cannot appear twice in Items even if two groups ended
                // up listing it.
                HashSet<int> uniqueIdSet = new HashSet<int>();
                HashSet<ListViewItem> uniqueObjSet = new HashSet<ListViewItem>();
                foreach (var it in rebuilt)
                {
                    if (it == null) continue;
                    if (IsHeaderItem(it))
                    {
                        unique.Add(it);
                        continue;
                    }

                    int id = GetItemIdSafe(it);
                    if (id > 0)
                    {
                        if (!uniqueIdSet.Add(id)) continue;
                    }
                    else
                    {
                        if (!uniqueObjSet.Add(it)) continue;
                    }
                    unique.Add(it);
                }
                rebuilt = unique;

                // Safer replacement to avoid dropped/duplicated lines due to external mutations
                // Snapshot existing items first, then atomically swap content
                var snapshot = Items.Cast<ListViewItem>().ToArray();
                // If AddRange throws, the old contents are put back from the snapshot and the
                // exception is rethrown. The finally still runs EndUpdate and resets IsRebuilding,
                // and the exception reaches the caller of this method.
                Items.Clear();
                try
                {
                    if (rebuilt.Count > 0) Items.AddRange(rebuilt.ToArray());
                }
                catch
                {
                    // Roll back to snapshot to avoid empty list lengths
                    try
                    {
                        Items.Clear();
                        if (snapshot.Length > 0) Items.AddRange(snapshot);
                    }
                    catch { }
                    throw;
                }

                // Safety: ensure non-header rows regain their stored checked state after the swap.
                try
                {
                    // A second pass after the swap reapplies checked state by ID to every
                    // non-header row in Items.
                    for (int i = 0; i < Items.Count; i++)
                    {
                        var it = Items[i];
                        if (IsHeaderItem(it)) continue;
                        int id = GetItemIdSafe(it);
                        if (id > 0 && checkedById.TryGetValue(id, out bool wasChecked))
                        {
                            it.Checked = wasChecked;
                        }
                    }
                }
                catch { }

                // Selection restore
                try
                {
                    // A header name takes priority over a row ID. If neither is found in the new
                    // list, the selection is not set here.
                    ListViewItem target = null;

                    if (!string.IsNullOrWhiteSpace(selHeaderName))
                    {
                        for (int i = 0; i < this.Items.Count; i++)
                        {
                            var it = this.Items[i];
                            if (IsHeaderItem(it))
                            {
                                string n = ExtractNameFromHeader(it.Text);
                                if (!string.IsNullOrWhiteSpace(n) && string.Equals(n, selHeaderName, StringComparison.OrdinalIgnoreCase))
                                {
                                    target = it;
                                    break;
                                }
                            }
                        }
                    }
                    else if (selItemId > 0)
                    {
                        for (int i = 0; i < this.Items.Count; i++)
                        {
                            var it = this.Items[i];
                            if (IsHeaderItem(it)) continue;
                            int id = GetItemIdSafe(it);
                            if (id == selItemId)
                            {
                                target = it;
                                break;
                            }
                        }
                    }

                    if (target != null)
                    {
                        // All other rows are deselected first, so the restored target ends up as
                        // the only selected and focused item and is scrolled into view.
                        foreach (ListViewItem it in Items) it.Selected = false;
                        target.Selected = true;
                        target.Focused = true;
                        try { this.EnsureVisible(target.Index); } catch { }
                    }
                }
                catch { }
            }
            finally
            {
                this.EndUpdate();
                IsRebuilding = false;
            }
        }

        /// <summary>
        /// Reuses an existing native group whose header matches case-insensitively, or creates and
        /// adds one. The result is only stored in GroupState.VisualGroup, since the rebuild turns
        /// ShowGroups off and clears Groups before filling the rows.
        /// </summary>
        private ListViewGroup EnsureVisualGroup(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) name = "DefaultGroup";

            // 이미 존재하는 ListViewGroup이 있으면 재사용 (헤더 텍스트 기준)
            try
            {
                foreach (ListViewGroup g in this.Groups)
                {
                    if (string.Equals(g.Header, name, StringComparison.OrdinalIgnoreCase))
                        return g;
                }
            }
            catch { }

            // 신규 생성 (헤더 정렬은 기본값; 필요하면 CenterAlign으로 변경)
            var vg = new ListViewGroup(name, HorizontalAlignment.Left);

            // 그룹 컬렉션에 추가 (요구: ListViewGroup 컬렉션에 Add)
            try { this.Groups.Add(vg); } catch { }

            return vg;
        }

        // Expose helpers for external group operations
        internal string ExtractGroupNameFromHeaderItem(ListViewItem header)
        {
            // Returns null for null input and for rows that are not headers. Otherwise it returns
            // the name parsed from the caret text.
            try {
                if (header == null || !IsHeaderItem(header)) return null;
                return ExtractNameFromHeader(header.Text);
            } catch { return null; }
        }

        /// <summary>
        /// Removes the name from the extras, from every case-insensitive entry in the order, and
        /// from the collapsed set. _groups is not touched and nothing is rebuilt, so the group
        /// comes back on the next rebuild while any row's group cell or a header row still carries
        /// the name.
        /// </summary>
        internal void RemoveGroupName(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name)) return;
                var nm = name.Trim();
                try { _extraGroupNames.Remove(nm); } catch { }
                try { for (int i = _customGroupOrder.Count - 1; i >= 0; i--) { if (string.Equals(_customGroupOrder[i], nm, StringComparison.OrdinalIgnoreCase)) _customGroupOrder.RemoveAt(i); } } catch { }
                try { _collapsedGroupNames.Remove(nm); } catch { }
                try { RaiseGroupStateChanged("RemoveGroupName"); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Union of the current group keys and the extra names, compared case-insensitively. Header
        /// rows are parsed only when both are empty. The order of the returned list is not defined.
        /// </summary>
        internal List<string> GetAllGroupNames()
        {
            try
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var k in _groups.Keys) set.Add(k);
                foreach (var n in _extraGroupNames) set.Add(n);

                // Fallback: if group metadata is missing, infer from visible group header rows.
                if (set.Count == 0)
                {
                    try
                    {
                        for (int i = 0; i < Items.Count; i++)
                        {
                            var it = Items[i];
                            if (it == null || !IsHeaderItem(it)) continue;
                            var n = ExtractNameFromHeader(it.Text);
                            if (!string.IsNullOrWhiteSpace(n)) set.Add(n.Trim());
                        }
                    }
                    catch { }
                }

                var result = set.ToList();
                return result;
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// The name is trimmed and then looked up case-insensitively in both the current groups and
        /// the extra names. Blank input is never contained.
        /// </summary>
        internal bool ContainsGroupName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false; else {
                var nm = name.Trim(); return _groups.ContainsKey(nm) || _extraGroupNames.Contains(nm);
            }
        }

        /// <summary>
        /// Reports the current sizes of the three collections. Each output is zero if reading it
        /// fails.
        /// </summary>
        internal void GetGroupMetadataCounts(out int groupsCount, out int extraCount, out int orderCount)
        {
            groupsCount = 0; extraCount = 0; orderCount = 0;
            try
            {
                groupsCount = _groups != null ? _groups.Count : 0;
                extraCount = _extraGroupNames != null ? _extraGroupNames.Count : 0;
                orderCount = _customGroupOrder != null ? _customGroupOrder.Count : 0;
            }
            catch { }
        }

        /// <summary>
        /// Registers the name as an extra group and appends it to the order if missing. Nothing is
        /// rebuilt and no event is raised.
        /// </summary>
        internal void EnsureGroupNameMetadata(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var nm = name.Trim();
            try { _extraGroupNames.Add(nm); } catch { }
            try { if (!_customGroupOrder.Contains(nm, StringComparer.OrdinalIgnoreCase)) _customGroupOrder.Add(nm); } catch { }
        }

        /// <summary>
        /// Returns a copy of the group's rows, including those hidden while it is collapsed. An
        /// unknown or blank name gives an empty list.
        /// </summary>
        internal List<ListViewItem> GetItemsInGroup(string name)
        {
            var list = new List<ListViewItem>();
            try {
                if (string.IsNullOrWhiteSpace(name)) return list;
                var nm = name.Trim();
                if (_groups.TryGetValue(nm, out var gs) && gs != null && gs.Items != null) {
                    list.AddRange(gs.Items);
                }
            } catch { }
            return list;
        }

        /// <summary>
        /// Creates the destination group if needed, takes each row out of every group (the
        /// destination included, so a row already there moves to its end), writes the group cell,
        /// and appends the row. The destination is registered as extra and ordered, but the rows in
        /// Items are not rebuilt. That happens only when the caller calls RebuildGroupsFromItems,
        /// which regroups rows by the cell written here.
        /// </summary>
        internal void MoveItemsToGroup(string destGroupName, IEnumerable<ListViewItem> items)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(destGroupName) || items == null) return;
                var dest = destGroupName.Trim();
                if (!_groups.TryGetValue(dest, out var destGs)) {
                    destGs = new GroupState { Name = dest, VisualGroup = EnsureVisualGroup(dest), FirstAppearanceIndex = _groups.Count, Collapsed = _collapsedGroupNames.Contains(dest) };
                    _groups[dest] = destGs;
                }
                // The column index may still be unset if no rebuild has run yet. Without a group
                // column, only the in-memory lists change, and the next rebuild cannot place the
                // rows by cell.
                if (_groupColIndex < 0) _groupColIndex = FindGroupColumnIndex();
                var list = items.ToList();
                // Remove from any existing groups and add to dest
                foreach (var it in list)
                {
                    foreach (var kv in _groups)
                    {
                        var gs = kv.Value; try { gs.Items.Remove(it); } catch { }
                    }
                    try {
                        if (_groupColIndex >= 0) {
                            while (it.SubItems.Count <= _groupColIndex) it.SubItems.Add(string.Empty);
                            it.SubItems[_groupColIndex].Text = dest;
                        }
                    } catch { }
                    destGs.Items.Add(it);
                }
                try
                {
                    EnsureGroupNameMetadata(dest);
                }
                catch { }
                try
                {
                    var allNow = GetAllGroupNames() ?? new List<string>();
                    // Logs an info entry with the destination and the sizes of the group, extra
                    // and order collections, followed by every known group name, or "-" when there
                    // are none.
                    LogLibrary.Klog.Info(string.Format(
                        "[HistoryGroupState][MoveItemsToGroup][End] dest='{0}', groups={1}, extra={2}, order={3}, all={4}({5})",
                        dest,
                        _groups.Count,
                        _extraGroupNames.Count,
                        _customGroupOrder.Count,
                        allNow.Count,
                        allNow.Count > 0 ? string.Join(",", allNow) : "-"),
                        "MoveItemsToGroup");
                }
                catch { }
                try { RaiseGroupStateChanged("MoveItemsToGroup"); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// A row counts as a header only when its Tag is exactly the marker string. Rows tagged
        /// with an int ID can never match.
        /// </summary>
        public bool IsHeaderItem(ListViewItem it) => it != null && (it.Tag as string) == "__ORDER_GROUP_HEADER__";

        /// <summary>
        /// Find the GroupName column index dynamically (searches by header text). Falls back to 1 (legacy) if none found.
        /// </summary>
        private int FindGroupColumnIndex()
        {
            // Returns the first column titled "GroupName" or "Group", ignoring case. Otherwise it
            // returns 1 when there are at least two columns, and -1 when there are fewer.
            try
            {
                for (int i = 0; i < Columns.Count; i++)
                {
                    var h = Columns[i]?.Text;
                    if (string.Equals(h, "GroupName", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(h, "Group", StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            catch { }
            return Columns.Count > 1 ? 1 : -1;
        }

        // Get group name from the bound GroupName column (if present)
        private string GetItemGroupName(ListViewItem it)
        {
            // Returns the trimmed text of the group cell, or null when the column is unknown, the
            // cell is missing or the text is blank. Callers then supply their own fallback name.
            if (it == null) return null;
            if (_groupColIndex < 0) return null; // group column missing
            try
            {
                if (it.SubItems != null && it.SubItems.Count > _groupColIndex)
                {
                    string gn = it.SubItems[_groupColIndex].Text;
                    if (!string.IsNullOrWhiteSpace(gn)) return gn.Trim();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Pads the row with empty sub-items up to the group column before writing. A blank name is
        /// stored as "DefaultGroup".
        /// </summary>
        private void SetGroupNameSubItem(ListViewItem it, string name)
        {
            if (it == null) return;
            if (_groupColIndex < 0) return; // no group column
            try
            {
                while (it.SubItems.Count <= _groupColIndex)
                    it.SubItems.Add(string.Empty);
                it.SubItems[_groupColIndex].Text = string.IsNullOrWhiteSpace(name) ? "DefaultGroup" : name;
            }
            catch { }
        }

        /// <summary>
        /// Pads the row with empty sub-items up to the column count, so later index-based reads and
        /// writes stay in range.
        /// </summary>
        private void EnsureSubItems(ListViewItem it)
        {
            try
            {
                int cols = Columns.Count;
                if (cols <= 0) return;
                while (it.SubItems.Count < cols) it.SubItems.Add(string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// For example, "▾ Alpha" gives "Alpha", and a bare caret gives null. Text without a caret
        /// is only trimmed, so a plain row's text is returned as it stands.
        /// </summary>
        private string ExtractNameFromHeader(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (text.StartsWith(Collapsed) || text.StartsWith(Expanded))
            {
                string s = text.Substring(1).TrimStart();
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
            return text.Trim();
        }

        /// <summary>
        /// The group is sorted numerically only if every row's cell in that column parses as a
        /// double under the current culture. One non-numeric or missing cell switches the whole
        /// group to case-insensitive string order. For example, "10", "9", "x" sort as "10", "9",
        /// "x", and "10", "9" alone sort as 9, 10. List.Sort is not stable, so equal keys may
        /// change their relative order.
        /// </summary>
        private void SortGroupItemsFast(GroupState gs, int col, bool asc)
        {
            try
            {
                int n = gs.Items.Count;
                if (n <= 1) return;
                
                var entries = new List<SortEntry>(n);
                bool allNumeric = true;
                
                // 1. Pre-parse values to avoid double.TryParse on every comparison
                for (int i = 0; i < n; i++)
                {
                    var item = gs.Items[i];
                    string s = (item.SubItems != null && item.SubItems.Count > col) ? item.SubItems[col].Text : string.Empty;
                    
                    if (double.TryParse(s, out double d))
                    {
                        entries.Add(new SortEntry { Item = item, S = s, D = d, HasNum = true });
                    }
                    else
                    {
                        entries.Add(new SortEntry { Item = item, S = s, D = 0.0, HasNum = false });
                        allNumeric = false;
                    }
                }
                
                // 2. Sort using pre-parsed values
                if (allNumeric)
                {
                    entries.Sort((a, b) => asc ? a.D.CompareTo(b.D) : b.D.CompareTo(a.D));
                }
                else
                {
                    var cmp = StringComparer.CurrentCultureIgnoreCase;
                    entries.Sort((a, b) => asc ? cmp.Compare(a.S, b.S) : cmp.Compare(b.S, a.S));
                }
                
                // 3. Rebuild the internal group item list
                gs.Items.Clear();
                for (int i = 0; i < entries.Count; i++) gs.Items.Add(entries[i].Item);
            }
            catch { }
        }

        /// <summary>
        /// Compares two rows' cells numerically when both parse as doubles, and otherwise as
        /// current-culture case-insensitive strings. The result is negated for descending order,
        /// and any exception compares as equal.
        /// </summary>
        private int CompareSubItem(ListViewItem a, ListViewItem b, int col, bool asc)
        {
            try
            {
                string sa = (a != null && a.SubItems != null && a.SubItems.Count > col) ? a.SubItems[col].Text : string.Empty;
                string sb = (b != null && b.SubItems != null && b.SubItems.Count > col) ? b.SubItems[col].Text : string.Empty;
                double da, db;
                if (double.TryParse(sa, out da) && double.TryParse(sb, out db))
                {
                    int r = da.CompareTo(db);
                    return asc ? r : -r;
                }
                int s = string.Compare(sa, sb, StringComparison.CurrentCultureIgnoreCase);
                return asc ? s : -s;
            }
            catch { return 0; }
        }

        /// <summary>
        /// An int Tag wins first, then Text parsed as an int, and otherwise -1. Callers treat only
        /// positive values as IDs, so zero or a negative parsed ID counts as having no ID.
        /// </summary>
        private int GetItemIdSafe(ListViewItem it)
        {
            try
            {
                if (it == null) return -1;
                if (it.Tag is int t) return t;
                if (int.TryParse(it.Text, out int n)) return n;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Right-clicking a header selects only that header. Right-clicking an ordinary row keeps
        /// an existing selection and selects the row only when nothing was selected. A left click
        /// on a header selects it alone before the base handling. Every path calls the base handler
        /// exactly once.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            try
            {
                var info = HitTest(e.Location);
                if (info.Item != null)
                {
                    if (e.Button == MouseButtons.Right)
                    {
                        if (IsHeaderItem(info.Item))
                        {
                            // Right-click a header = select that header only.
                            SelectSingleItem(info.Item);
                        }
                        else
                        {
                            // Keep an existing selection; only select the right-clicked item when nothing is selected.
                            try
                            {
                                if (SelectedItems == null || SelectedItems.Count == 0)
                                {
                                    info.Item.Selected = true;
                                    this.FocusedItem = info.Item;
                                }
                            }
                            catch { }
                            try { this.Focus(); } catch { }
                        }
                    }
                    else if (e.Button == MouseButtons.Left)
                    {
                        if (IsHeaderItem(info.Item))
                        {
                            // Single left-click on a header selects that header only.
                            // (Double-click still toggles).
                            SelectSingleItem(info.Item);
                            base.OnMouseDown(e);
                            return;
                        }
                    }
                }
            }
            catch { }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Left double-clicking a header selects it and toggles its group. The base handler is
        /// skipped for headers, so no item-activation handling runs for them. While the edit lock
        /// is on, the handler returns without toggling.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            try
            {
                if (e.Button == MouseButtons.Left)
                {
                    var info = HitTest(e.Location);
                    if (info.Item != null && IsHeaderItem(info.Item))
                    {
                        // Lock group toggle while group edit profile is active.
                        if (IsGroupEditLocked())
                        {
                            ShowGroupEditLockedMessage();
                            return;
                        }

                        SelectSingleItem(info.Item);
                        ToggleGroup(info.Item);
                        return;
                    }
                }
            }
            catch { }
            base.OnMouseDoubleClick(e);
        }

        /// <summary>
        /// The update batch hides the flicker of deselecting every row one by one. EndUpdate runs
        /// even if selecting the item throws.
        /// </summary>
        private void SelectSingleItem(ListViewItem it)
        {
            if (it == null) return;
            try
            {
                this.BeginUpdate();
                // Clear all selections and make the given item the only selected one
                try { foreach (ListViewItem x in Items) x.Selected = false; } catch { }
                it.Selected = true;
                it.Focused = true;
                try { this.EnsureVisible(it.Index); } catch { }
                try { this.Focus(); } catch { }
            }
            finally { this.EndUpdate(); }
        }

        /// <summary>
        /// Both branches defer to the base implementation, so key handling is the same whether a
        /// header or an ordinary row is selected.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                if (SelectedItems != null && SelectedItems.Count > 0)
                {
                    var it = SelectedItems[0];
                    if (IsHeaderItem(it))
                    {
                        // Allow Up/Down navigation to move away from a header.
                        return base.ProcessCmdKey(ref msg, keyData);
                    }
                }
            }
            catch { }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Forcing the new value back to the current value keeps a header's checkbox from changing.
        /// The base handler is skipped for headers, so ItemCheck is not raised for them.
        /// </summary>
        protected override void OnItemCheck(ItemCheckEventArgs ice)
        {
            try
            {
                var it = Items[ice.Index];
                if (IsHeaderItem(it))
                {
                    // Headers do not represent real tag items; ignore check changes.
                    ice.NewValue = ice.CurrentValue;
                    return;
                }
            }
            catch { }
            base.OnItemCheck(ice);
        }

        /// <summary>
        /// The name is read from the header's group cell, or parsed from its text when the cell is
        /// empty. A name not in _groups is ignored. Both the state flag and the collapsed set are
        /// flipped, and the set is what the rebuild reads.
        /// </summary>
        private void ToggleGroup(ListViewItem header)
        {
            if (header == null) return;
            // Resolve group by the group column, falling back to the header text
            string name = GetItemGroupName(header) ?? ExtractNameFromHeader(header.Text);
            if (name == null) return;
            if (!_groups.TryGetValue(name, out var gs)) return;
            bool priorCollapsed = false;
            try { priorCollapsed = gs.Collapsed; } catch { }
            // Do NOT restrict toggle by any active group; always allow user to toggle
            gs.Collapsed = !gs.Collapsed;
            if (gs.Collapsed) _collapsedGroupNames.Add(gs.Name);
            else _collapsedGroupNames.Remove(gs.Name);

            // Defer rebuild until the current MouseDoubleClick/MouseUp
            // finishes to avoid re-entrancy.
            if (this.IsHandleCreated)
            {
                try
                {
                    // The rebuild replaces every item, including the header that was just
                    // double-clicked. Posting it to the message queue lets the mouse event finish
                    // first. If the post fails, the rebuild runs immediately, as it does when no
                    // window handle exists yet.
                    this.BeginInvoke(new MethodInvoker(() => { try { RebuildGroupsFromItems(); } catch { } try { RaiseGroupStateChanged("ToggleGroup"); } catch { } }));
                }
                catch
                {
                    try { RebuildGroupsFromItems(); } catch { }
                    try { RaiseGroupStateChanged("ToggleGroup"); } catch { }
                }
            }
            else
            {
                try { RebuildGroupsFromItems(); } catch { }
                try { RaiseGroupStateChanged("ToggleGroup"); } catch { }
            }
        }

        /// <summary>
        /// Keeps headers exclusive. Selecting a header deselects every other row, and selecting a
        /// row deselects any selected header. The guard makes the nested events raised by these
        /// changes go straight to the base handler.
        /// </summary>
        protected override void OnItemSelectionChanged(ListViewItemSelectionChangedEventArgs e)
        {
            if (_fixingSelection) { base.OnItemSelectionChanged(e); return; }
            try
            {
                _fixingSelection = true;
                if (IsHeaderItem(e.Item))
                {
                    // If a header is being selected, deselect every other item.
                    foreach (ListViewItem other in Items)
                    {
                        if (!ReferenceEquals(other, e.Item))
                        {
                            try { other.Selected = false; } catch { }
                        }
                    }
                }
                else
                {
                    // If a tag item is selected (e.g. clicked in the grid), definitively deselect any headers.
                    foreach (ListViewItem other in Items)
                    {
                        if (IsHeaderItem(other) && other.Selected)
                        {
                            try { other.Selected = false; } catch { }
                        }
                    }
                }
            }
            finally
            {
                _fixingSelection = false;
                base.OnItemSelectionChanged(e);
            }
        }

        /// <summary>
        /// The reason is stored before handlers run, so GetLastGroupStateChangeReason reports the
        /// current change inside the handler. A blank reason leaves the previous one in place.
        /// Exceptions thrown by handlers are swallowed.
        /// </summary>
        private void RaiseGroupStateChanged(string reason = null)
        {
            try { if (!string.IsNullOrWhiteSpace(reason)) _lastGroupStateChangeReason = reason.Trim(); } catch { }
            try { GroupStateChanged?.Invoke(this, EventArgs.Empty); }
            catch { }
        }

        // Desired order (custom). If a group is not listed, it will be appended after these according to first appearance.
        private int GetOrderIndex(string name)
        {
            // Linear, case-insensitive search. Unlisted names return int.MaxValue, so they sort
            // after all listed groups, and FirstAppearanceIndex then breaks the tie between them.
            for (int i = 0; i < _customGroupOrder.Count; i++)
                if (string.Equals(_customGroupOrder[i], name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return int.MaxValue;
        }


        // Expose order management for persistence
        public List<string> GetGroupOrder() { try { return new List<string>(_customGroupOrder); } catch { return new List<string>(); } }
        /// <summary>
        /// Replaces the order with the trimmed, non-blank, case-insensitively unique names in the
        /// given sequence. Each name is also registered as an extra group, so ordered groups get a
        /// header even without rows. A null argument leaves the order empty.
        /// </summary>
        public void SetGroupOrder(IEnumerable<string> names)
        {
            try
            {
                _customGroupOrder.Clear();
                if (names != null)
                {
                    foreach (var n in names)
                    {
                        if (!string.IsNullOrWhiteSpace(n))
                        {
                            var nn = n.Trim();
                            if (!_customGroupOrder.Contains(nn, StringComparer.OrdinalIgnoreCase))
                                _customGroupOrder.Add(nn);
                            try { _extraGroupNames.Add(nn); } catch { }
                        }
                    }
                }
                RebuildGroupsFromItems();
                try { RaiseGroupStateChanged("SetGroupOrder"); } catch { }
            }
            catch { }
        }

        // Expose group creation to external callers
        public void EnsureGroupExists(string name)
        {
            // A blank name becomes "DefaultGroup". The name is registered as extra and appended to
            // the order if missing, then the rebuild adds its header and the event fires. Unlike
            // other mutators, an exception from the rebuild propagates to the caller.
            if (string.IsNullOrWhiteSpace(name)) name = "DefaultGroup";
            var nm = name.Trim();
            _extraGroupNames.Add(nm);
            if (!_customGroupOrder.Contains(nm, StringComparer.OrdinalIgnoreCase))
                _customGroupOrder.Add(nm);
            RebuildGroupsFromItems();
            try { RaiseGroupStateChanged("EnsureGroupExists"); } catch { }
        }
    }
}
