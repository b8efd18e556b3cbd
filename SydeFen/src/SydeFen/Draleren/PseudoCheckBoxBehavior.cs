/*
 * Replaces a ListView's built-in check boxes with a drawn on/off box held in the state image slot,
 * whose state lives in an outside data source reached through caller-supplied delegates. Attach
 * builds the behavior. Setup turns CheckBoxes off, installs a three-image list (blank, off, on),
 * swallows Space and listens for double-clicks. A left double-click on the box flips that row, or
 * the whole selection, through the toggle callback. SyncFromSource then rereads each item's state
 * and sets its image index, and nearly every step swallows exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SydeFen.Draleren
{
    /// <summary>
    /// Instances keep no per-item on/off state; the data source behind getIsActive is the only
    /// record, and the images just mirror it.
    /// </summary>
    internal sealed class PseudoCheckBoxBehavior
    {
        private readonly ListView _lv;
        /// <summary>
        /// Ids below 1 count as having no data: they are never toggled and are always shown as off.
        /// </summary>
        private readonly Func<ListViewItem, int> _getIdFromItem;
        private readonly Func<int, bool> _getIsActive;
        /// <summary>
        /// Called once per distinct id with the new state; images do not change until
        /// SyncFromSource rereads getIsActive.
        /// </summary>
        private readonly Action<int, bool> _onToggle;
        /// <summary>
        /// Items for which this returns true are neither toggled nor repainted.
        /// </summary>
        private readonly Func<ListViewItem, bool> _skipItem;

        /// <summary>
        /// Index 0 is a blank, 1 the off box and 2 the on box; SyncFromSource writes exactly these
        /// indices.
        /// </summary>
        private ImageList _stateImages;
        // Mono's ListView neither draws nor hit-tests state images without CheckBoxes, so there the
        // same images also serve as the item image (first column).
        private static readonly bool MirrorToItemImage = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// SetImageSize falls back to 16x16 when either dimension is zero or negative.
        /// </summary>
        private Size _imageSize = new Size(16, 16);

        private PseudoCheckBoxBehavior(
            ListView lv,
            Func<ListViewItem, int> getIdFromItem,
            Func<int, bool> getIsActive,
            Action<int, bool> onToggle,
            Func<ListViewItem, bool> skipItem)
        {
            _lv = lv ?? throw new ArgumentNullException("lv");
            _getIdFromItem = getIdFromItem ?? throw new ArgumentNullException("getIdFromItem");
            _getIsActive = getIsActive ?? throw new ArgumentNullException("getIsActive");
            _onToggle = onToggle ?? throw new ArgumentNullException("onToggle");
            _skipItem = skipItem ?? (_ => false);

            // Initialize sets no item image, so items show their real states only after the first
            // SyncFromSource call.
            Initialize();
        }

        /// <summary>True where a hit test lands on the on/off box.</summary>
        internal static bool HitsPseudoCheck(ListViewHitTestLocations location)
        {
            // Under Mono the box is also drawn as the item image, so a hit on the first-column
            // icon counts there but not on .NET.
            return (location & ListViewHitTestLocations.StateImage) != 0
                || (MirrorToItemImage && (location & ListViewHitTestLocations.Image) != 0);
        }

        public static PseudoCheckBoxBehavior Attach(
            ListView lv,
            Func<ListViewItem, int> getIdFromItem,
            Func<int, bool> getIsActive,
            Action<int, bool> onToggle,
            Func<ListViewItem, bool> skipItem = null)
        {
            return new PseudoCheckBoxBehavior(lv, getIdFromItem, getIsActive, onToggle, skipItem);
        }

        private void Initialize()
        {
            // Each setup step is guarded on its own, so one failing assignment does not stop the
            // rest.
            try { _lv.CheckBoxes = false; } catch { }
            EnsureStateImages();

            try { _lv.StateImageList = _stateImages; } catch { }
            if (MirrorToItemImage) try { _lv.SmallImageList = _stateImages; } catch { }

            // Space is swallowed, leaving a double-click on the box as the only way to toggle.
            try { _lv.KeyDown += OnKeyDownSuppress; } catch { }

            // Для режима без CheckBoxes(true) WinForms не всегда сам переключает state images,
            // поэтому перехватываем именно клик по состоянию.
            try { _lv.MouseDoubleClick += OnMouseDoubleClickToggleIfStateImage; } catch { }
        }

        private void OnKeyDownSuppress(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Space)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            }
            catch { }
        }

        private void OnMouseDoubleClickToggleIfStateImage(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.Button != MouseButtons.Left) return;
                // A left double-click is required; right or middle buttons and zero-click events
                // are ignored.
                if (e.Clicks < 1) return;

                var hit = _lv.HitTest(e.Location);
                var it = hit.Item;
                if (it == null) return;
                // Skipped rows cannot be toggled even when they are the row clicked.
                if (_skipItem(it)) return;

                // Double click'ом эмулируем toggle по state image
                bool stateClicked = HitsPseudoCheck(hit.Location);
                if (!stateClicked) return;

                // Если пользователь выбрал несколько строк — переключаем их все в одном шаге
                var its = new List<ListViewItem>();
                try
                {
                    var clickedSel = false;
                    try { clickedSel = it.Selected; } catch { clickedSel = false; }

                    // The selection is used only when the clicked row belongs to a selection of
                    // two or more. A double-click on an unselected row toggles just that row, even
                    // if other rows are selected.
                    if (clickedSel && _lv.SelectedItems != null && _lv.SelectedItems.Count > 1)
                    {
                        foreach (ListViewItem s in _lv.SelectedItems)
                        {
                            if (s == null) continue;
                            if (_skipItem(s)) continue;
                            its.Add(s);
                        }
                    }
                    else
                    {
                        its.Add(it);
                    }
                }
                catch { }

                if (its.Count == 0) return;

                // Стабильный порядок — по индексам (без Linq)
                try
                {
                    // Sorting by Index makes the onToggle calls run in row order; a null entry
                    // would sort last via int.MaxValue.
                    its.Sort(delegate (ListViewItem a, ListViewItem b)
                    {
                        int ia = a != null ? a.Index : int.MaxValue;
                        int ib = b != null ? b.Index : int.MaxValue;
                        return ia.CompareTo(ib);
                    });
                }
                catch { }

                var ids = new List<int>();
                bool? groupTarget = null; // null = не смогли вычислить

                foreach (var li in its)
                {
                    int id;
                    try { id = _getIdFromItem(li); } catch { id = -1; }
                    if (id < 1) continue;

                    bool cur = false;
                    try { cur = _getIsActive(id); } catch { cur = false; }

                    // The first valid row's state becomes the group state, and any later row that
                    // differs cancels the whole click. Example: states on, on, off return without
                    // calling onToggle; on, on give newState false.
                    if (!groupTarget.HasValue) groupTarget = cur;
                    else if (groupTarget.Value != cur)
                    {
                        // смешанное состояние — не трогаем
                        return;
                    }

                    // Two rows mapping to the same id produce a single onToggle call.
                    if (!ids.Contains(id)) ids.Add(id);
                }

                if (ids.Count == 0 || !groupTarget.HasValue) return;

                bool newState = !groupTarget.Value;

                // НЕ обновляем GUI локально до isActive: состояние берётся из источника данных.
                foreach (int id in ids)
                {
                    // A throwing toggle for one id does not stop the others, and the resync still
                    // runs afterward.
                    try { _onToggle(id, newState); }
                    catch { }
                }

                // Перечитываем isActive из источника данных
                SyncFromSource();
            }
            catch { }
        }

        /// <summary>
        /// Sets every non-skipped item's state image to 2 when getIsActive reports on, and to 1
        /// otherwise, including when the id is below 1 or a delegate throws. BeginUpdate is called
        /// lazily on the first item that changes, so a pass with nothing to change never suspends
        /// painting.
        /// </summary>
        public void SyncFromSource()
        {
            bool bulk = false;
            try
            {
                try
                {
                    if (_lv == null || _lv.IsDisposed) return;
                    if (_lv.Items == null || _lv.Items.Count == 0) return;

                    foreach (ListViewItem it in _lv.Items)
                    {
                        if (it == null) continue;
                        if (_skipItem(it)) continue;

                        int id;
                        try { id = _getIdFromItem(it); } catch { id = -1; }

                        bool isActive = false;
                        if (id >= 1)
                        {
                            try { isActive = _getIsActive(id); }
                            catch { isActive = false; }
                        }

                        int wantIndex = isActive ? 2 : 1; // 1 = off, 2 = on
                        int curIndex = 0;
                        try { curIndex = it.StateImageIndex; } catch { curIndex = 0; }

                        // Items already showing the right image are left untouched, which keeps
                        // repeated syncs cheap.
                        if (curIndex == wantIndex) continue;

                        if (!bulk)
                        {
                            try { _lv.BeginUpdate(); bulk = true; }
                            catch { bulk = false; }
                        }

                        try { it.StateImageIndex = wantIndex; } catch { }
                        if (MirrorToItemImage) try { it.ImageIndex = wantIndex; } catch { }
                    }
                }
                catch { }
            }
            finally
            {
                // EndUpdate runs only if BeginUpdate succeeded, even when the loop exits early or
                // throws.
                if (bulk)
                {
                    try { _lv.EndUpdate(); } catch { }
                }
            }
        }

        /// <summary>
        /// The ImageList object is replaced, so it must be reassigned to the list, and items are
        /// resynced against the new images.
        /// </summary>
        public void SetImageSize(Size sz)
        {
            _imageSize = (sz.Width > 0 && sz.Height > 0) ? sz : new Size(16, 16);
            EnsureStateImages(rebuild: true);
            try { _lv.StateImageList = _stateImages; } catch { }
            if (MirrorToItemImage) try { _lv.SmallImageList = _stateImages; } catch { }
            SyncFromSource();
        }

        private void EnsureStateImages(bool rebuild = false)
        {
            // Without rebuild the existing list is kept; the first call, from Initialize, creates
            // it.
            if (_stateImages != null && !rebuild) return;

            try
            {
                var il = new ImageList
                {
                    ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit,
                    ImageSize = _imageSize
                };

                il.Images.Add(new Bitmap(_imageSize.Width, _imageSize.Height)); // 0 unused
                il.Images.Add(MakePseudoCheck(false, _imageSize));              // 1 = off
                il.Images.Add(MakePseudoCheck(true, _imageSize));               // 2 = on

                _stateImages = il;
            }
            catch
            {
                // On failure an empty list is installed, so indices 1 and 2 have no images and no
                // box is shown.
                _stateImages = new ImageList();
            }
        }

        private static Bitmap MakePseudoCheck(bool isChecked, Size sz)
        {
            var bmp = new Bitmap(sz.Width, sz.Height);
            try
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    // The box is inset by 1 and shrunk by 3 so the one-pixel border stays inside
                    // the bitmap. Example: at 16x16, r is (1,1,13,13), and its border spans pixels
                    // 1 to 14.
                    var r = new Rectangle(1, 1, Math.Max(1, sz.Width - 3), Math.Max(1, sz.Height - 3));

                    using (var bg = new SolidBrush(Color.White))
                        g.FillRectangle(bg, r);

                    using (var border = new Pen(Color.Gray))
                        g.DrawRectangle(border, r);

                    if (isChecked)
                    {
                        // Pen width scales with the width: 16 px gives 1.6, and anything under 10
                        // px stays at 1.
                        using (var pen = new Pen(Color.SeaGreen, Math.Max(1f, sz.Width / 10f)))
                        {
                            // The tick runs left-middle, bottom-center, upper-right. With r =
                            // (1,1,13,13) and integer division, the points are (3,7), (7,11) and
                            // (12,4).
                            var p1 = new Point(r.Left + r.Width / 6, r.Top + r.Height / 2);
                            var p2 = new Point(r.Left + r.Width / 2, r.Bottom - r.Height / 4);
                            var p3 = new Point(r.Right - r.Width / 6, r.Top + r.Height / 4);
                            g.DrawLines(pen, new[] { p1, p2, p3 });
                        }
                    }
                }
            }
            catch { }

            // The bitmap is returned even if drawing threw, so it may be blank or partly drawn.
            return bmp;
        }

        /// <summary>
        /// Sets one item's image directly from the given state, without consulting the data source;
        /// under Mono the item image is set too.
        /// </summary>
        private static void SetPseudoChecked(ListViewItem it, bool checkedState)
        {
            try
            {
                int wantIndex = checkedState ? 2 : 1;
                if (it.StateImageIndex == wantIndex) return;
                it.StateImageIndex = wantIndex;
                if (MirrorToItemImage) it.ImageIndex = wantIndex;
            }
            catch { }
        }
    }
}
