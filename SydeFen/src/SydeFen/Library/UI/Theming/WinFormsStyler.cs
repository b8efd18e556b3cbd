/*
 * Applies a ThemePalette's colors, fonts and metrics to a WinForms control tree rooted at the
 * control given to the constructor. Apply moves itself onto the UI thread when needed and suspends
 * layout. It then runs a cheap color-only walk over the whole tree that skips controls on
 * unselected tab pages, followed by a full recursive pass over each TabControl's selected page.
 * Selection-change handlers style other pages when they are opened, reading the newest palette
 * from _latestPalette. Weak tables keyed by control remember every attached handler so a later
 * pass detaches it before attaching a replacement instead of stacking them. Exceptions are caught
 * per control, so one failing control does not stop the rest of a pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using BrightIdeasSoftware;

namespace SydeFen.Library.UI.Theming
{
    /// <summary>
    /// Holds one root control for its whole life; nothing is styled until Apply runs, and the lazy
    /// tab handlers read the palette saved by the most recent Apply.
    /// </summary>
    public sealed class WinFormsStyler : IThemedStyler, IDisposable
    {
        /// <summary>
        /// Start point of every walk; the constructor guarantees it is non-null, so Apply only
        /// checks its disposal and handle state.
        /// </summary>
        private readonly Control _root;
        /// <summary>
        /// Written at the start of each Apply. The lazy selection handlers read this field when
        /// they fire, not the palette current when they were attached, so a page opened after a
        /// theme switch gets the newest palette. While it is null, those handlers do nothing.
        /// </summary>
        private ThemePalette _latestPalette;

        // Track handlers per-control to allow removal later
        private readonly ConditionalWeakTable<Button, EventHandler> _btnHandlers = new ConditionalWeakTable<Button, EventHandler>();
        /// <summary>
        /// Same detach-then-attach rule as the button table: each full pass on a check box removes
        /// the stored handler before adding a new one, so each check box has at most one themed
        /// EnabledChanged handler.
        /// </summary>
        private readonly ConditionalWeakTable<CheckBox, EventHandler> _chkHandlers = new ConditionalWeakTable<CheckBox, EventHandler>();
        /// <summary>
        /// DrawItem handler per TabControl, replaced on every full pass over that TabControl so
        /// only the newest palette paints its headers.
        /// </summary>
        private readonly ConditionalWeakTable<TabControl, DrawItemEventHandler> _tabDrawHandlers = new ConditionalWeakTable<TabControl, DrawItemEventHandler>();
        /// <summary>
        /// SelectedIndexChanged handler that repaints the tab headers; kept separate from the
        /// lazy-apply handler, which is registered only once per TabControl.
        /// </summary>
        private readonly ConditionalWeakTable<TabControl, EventHandler> _tabSelHandlers = new ConditionalWeakTable<TabControl, EventHandler>();

        // Lazy TabPage styling
        private readonly ConditionalWeakTable<TabControl, EventHandler> _tabLazyApplyHandlers = new ConditionalWeakTable<TabControl, EventHandler>();
        /// <summary>
        /// Records pages that have had a full pass; only membership matters, so the value is null.
        /// ConditionalWeakTable.Add throws on an existing key, which is why every Add here is
        /// preceded by TryGetValue.
        /// </summary>
        private readonly ConditionalWeakTable<TabPage, object> _styledPages = new ConditionalWeakTable<TabPage, object>();

        // Skip the full styling pass for PlotHostPanel controls; only font and foreground are kept aligned.
        private readonly bool _skipHeavyControlFullApply = true;

        /// <summary>
        /// Throws ArgumentNullException for a null root; no styling happens until Apply is called.
        /// </summary>
        public WinFormsStyler(Control root)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
        }


        /// <summary>
        /// Styling is split in two passes: a light surface pass over the whole tree, hidden controls
        /// included, except unselected tab pages, then a full pass only over each TabControl's
        /// selected page. Other pages are styled when they become selected.
        /// </summary>
        public void Apply(ThemePalette p)
        {
            // Ensure execution on UI thread
            try
            {
                // Marshals only once a handle exists; without a handle the pass runs on the
                // calling thread. BeginInvoke queues the call and returns at once, and the
                // re-entered Apply on the UI thread sees InvokeRequired as false. If marshaling
                // throws, the empty catch lets styling continue on the current thread.
                if (_root != null && !_root.IsDisposed && _root.IsHandleCreated && _root.InvokeRequired)
                {
                    _root.BeginInvoke((Action)(() => Apply(p)));
                    return;
                }
            }
            catch { /* ignore marshal issues */ }

            // Avoid expensive whole-tree relayout passes while rebinding theme.
            if (_root.IsHandleCreated) _root.SuspendLayout();
            // The finally block resumes layout under the same handle test and forces a single
            // layout for all changes made during the pass.
            try
            {
                // Saved before any styling so handlers fired during this pass already see the new
                // palette.
                _latestPalette = p;

                // The light pass covers the entire tree, hidden controls included, but leaves
                // unselected tab pages alone. Its exceptions are swallowed so the tab pass below
                // still runs.
                try
                {
                    // Apply the root container's own surface/fore color first
                    ApplyVisibleOnly(_root, p);
                }
                catch
                {
                }

                // TabControls: style container, selected tab's current content, and sync
                // with selection changes; keep the rest lazy until user opens a tab.
                try
                {
                    // Collects TabControls at every depth, including those nested inside pages
                    // that are not selected. Each one's selected page gets a full pass even if an
                    // outer page hiding it is unselected.
                    var tabs = new List<TabControl>();
                    CollectTabControls(_root, tabs);
                    foreach (var tab in tabs)
                    {
                        // Each TabControl is handled in its own try, so a failure on one does not
                        // skip the others.
                        try
                        {
                            // Only style the currently selected tab page subtree
                            var selected = tab.SelectedTab;
                            if (selected != null)
                            {
                                try
                                {
                                    // Equals p here because the field was set above; the full pass
                                    // overwrites the light pass's colors on this subtree and also
                                    // sets fonts, sizes, margins and handlers.
                                    var latest = _latestPalette ?? p;
                                    ApplyRecursive(selected, latest);
                                    // Mark as styled to avoid redundant re-apply on next sweep
                                    if (!_styledPages.TryGetValue(selected, out _))
                                        _styledPages.Add(selected, null);
                                }
                                catch { }
                            }

                            // Register a SelectedIndexChanged to lazily style the newly selected tab
                            try
                            {
                                // Attached once per TabControl for the styler's lifetime. Later
                                // Apply calls skip this block and rely on the handler reading
                                // _latestPalette.
                                if (!_tabLazyApplyHandlers.TryGetValue(tab, out _))
                                {
                                    // Runs a full pass on the newly selected page on every
                                    // selection change, including pages styled before, so a page
                                    // always matches the latest palette when it is shown.
                                    EventHandler handler = (s, e) =>
                                    {
                                        try
                                        {
                                            var tc = s as TabControl;
                                            var sel = tc?.SelectedTab;
                                            // Read at fire time rather than captured, so one
                                            // handler serves every later theme change.
                                            var latest = _latestPalette;
                                            if (sel != null && latest != null)
                                            {
                                                try
                                                {
                                                    ApplyRecursive(sel, latest);
                                                    if (!_styledPages.TryGetValue(sel, out _))
                                                        _styledPages.Add(sel, null);
                                                }
                                                catch { }
                                            }
                                        }
                                        catch { }
                                    };

                                    try
                                    {
                                        // Only TabControls present when Apply ran get this
                                        // handler; a TabControl added to the tree later gets one
                                        // on the next Apply.
                                        tab.SelectedIndexChanged += handler;
                                        _tabLazyApplyHandlers.Add(tab, handler);
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            finally
            {
                // ResumeLayout(true) performs one layout pass covering every property change made
                // while layout was suspended.
                if (_root.IsHandleCreated) _root.ResumeLayout(performLayout: true);
            }
        }

        /// <summary>
        /// Iterative depth-first walk with an explicit stack instead of recursion. Because the
        /// stack is LIFO, siblings come out in reverse order, so the list is not in Controls order.
        /// </summary>
        private void CollectTabControls(Control root, List<TabControl> outList)
        {
            // A null root or list makes this a no-op.
            if (root == null || outList == null) return;
            try
            {
                var stack = new Stack<Control>();
                stack.Push(root);
                while (stack.Count > 0)
                {
                    var c = stack.Pop();
                    try { if (c is TabControl tc) outList.Add(tc); } catch { }
                    // A TabControl's children are its TabPages, so TabControls nested in any page,
                    // selected or not, are found.
                    foreach (Control ch in c.Controls) stack.Push(ch);
                }
            }
            catch { }
        }

        /// <summary>
        /// Color-only pass: no fonts, sizes, padding, margins or event handlers, so it stays cheap
        /// enough to run over the whole tree on each Apply. It checks types in the same order as
        /// ApplyRecursive, but has no GroupBox or SplitContainer branch, so those fall to the
        /// catch-all here.
        /// </summary>
        private void ApplyVisibleOnly(Control root, ThemePalette p)
        {
            if (root == null || p == null) return;
            try
            {
                var stack = new Stack<Control>();
                stack.Push(root);

                while (stack.Count > 0)
                {
                    var c = stack.Pop();
                    try
                    {
                        // A null entry is skipped and has no children to push.
                        if (c == null) continue;

                        // Controls on an unselected tab page are skipped here (they are styled
                        // when their page is selected), but their children are still traversed.
                        if (!IsVisibleOrInSelectedTab(c))
                        {
                            // Controls inside them then fail the test themselves, so nothing on an
                            // unselected page gets styled here.
                            foreach (Control child in c.Controls) stack.Push(child);
                            // This continue skips the push at the bottom of the loop, so the
                            // children are pushed once, on the line above.
                            continue;
                        }

                        // Minimal, surface-level styling only (avoid fonts/children heavy work)
                        if (c is Label lbl)
                        {
                            if (lbl.ForeColor != p.Text) lbl.ForeColor = p.Text;
                        }
                        else if (c is Button btn)
                        {
                            var isCollapseHeader = false;
                            try
                            {
                                var tagText = btn.Tag as string;
                                // Same rule as the full pass: a string Tag starting with "0"
                                // exempts the button from theming. A non-string Tag, a null Tag or
                                // an empty string does not.
                                isCollapseHeader = !string.IsNullOrEmpty(tagText) && tagText.StartsWith("0");
                            }
                            catch { }

                            if (isCollapseHeader)
                            {
                                // collapse headers keep their own appearance
                            }
                            else if (p.Kind == ThemeKind.Light)
                            {
                                // Light themes leave painting to the system and set only text
                                // color. This pass attaches no EnabledChanged handler; that
                                // happens in the full pass.
                                btn.FlatStyle = FlatStyle.System;
                                btn.UseVisualStyleBackColor = true;
                                if (btn.ForeColor != p.Text) btn.ForeColor = p.Text;
                            }
                            else
                            {
                                btn.FlatStyle = FlatStyle.Flat;
                                btn.UseVisualStyleBackColor = false;
                                // For example, a disabled button in a dark theme gets
                                // BtnDisabledBack and BtnDisabledText; an enabled one gets BtnBack
                                // and BtnText.
                                var backColor = btn.Enabled ? p.BtnBack : p.BtnDisabledBack;
                                var foreColor = btn.Enabled ? p.BtnText : p.BtnDisabledText;
                                if (btn.BackColor != backColor) btn.BackColor = backColor;
                                if (btn.ForeColor != foreColor) btn.ForeColor = foreColor;
                            }
                        }
                        else if (c is TextBox tb)
                        {
                            if (tb.BackColor != p.InputBack) tb.BackColor = p.InputBack;
                            if (tb.ForeColor != p.InputText) tb.ForeColor = p.InputText;
                        }
                        else if (c is ComboBox cb)
                        {
                            if (cb.BackColor != p.InputBack) cb.BackColor = p.InputBack;
                            if (cb.ForeColor != p.InputText) cb.ForeColor = p.InputText;
                        }
                        else if (c is CheckBox chk)
                        {
                            // The two check boxes matched by exact name keep whatever foreground
                            // they already have.
                            if (IsNetToolsStateStyledCheckBox(chk))
                            {
                                // Only the surface is synced; the foreground is left unchanged.
                                if (chk.BackColor != p.Surface) chk.BackColor = p.Surface;
                            }
                            else
                            {
                                // A disabled check box gets dimmed text. Its Enabled state is read
                                // only now, and this pass adds no handler for later toggles.
                                var fore = chk.Enabled ? p.Text : p.TextDim;
                                if (chk.BackColor != p.Surface) chk.BackColor = p.Surface;
                                if (chk.ForeColor != fore) chk.ForeColor = fore;
                            }
                        }
                        else if (c is DataGridView dgv)
                        {
                            // Only the grid background and default cell colors are set here.
                            // Headers, grid lines, selection colors and fonts are set in the full
                            // pass.
                            if (dgv.BackgroundColor != p.GridBack) dgv.BackgroundColor = p.GridBack;
                            if (dgv.DefaultCellStyle.BackColor != p.GridBack) dgv.DefaultCellStyle.BackColor = p.GridBack;
                            if (dgv.DefaultCellStyle.ForeColor != p.GridText) dgv.DefaultCellStyle.ForeColor = p.GridText;
                        }
                        else if (c is ObjectListView olv)
                        {
                            // ObjectListView derives from ListView, so this branch must come
                            // before the ListView branch. Otherwise it would get Surface colors
                            // instead of grid colors.
                            if (olv.BackColor != p.GridBack) olv.BackColor = p.GridBack;
                            if (olv.ForeColor != p.GridText) olv.ForeColor = p.GridText;
                            try
                            {
                                olv.UseAlternatingBackColors = true;
                                olv.AlternateRowBackColor = p.GridAltRowBack;
                            }
                            catch { }
                            try
                            {
                                olv.HeaderUsesThemes = false; // allow custom header colors
                            }
                            catch { }
                        }
                        else if (c is ListView lv)
                        {
                            if (lv.BackColor != p.Surface) lv.BackColor = p.Surface;
                            if (lv.ForeColor != p.Text) lv.ForeColor = p.Text;
                        }
                        else if (c is TabControl tc)
                        {
                            if (tc.BackColor != p.Surface) tc.BackColor = p.Surface;
                            if (tc.ForeColor != p.Text) tc.ForeColor = p.Text;
                        }
                        else if (string.Equals(c.GetType().Name, "PlotHostPanel", StringComparison.Ordinal))
                        {
                            // Skip heavy panel; only keep the foreground aligned.
                            if (c.ForeColor != p.Text) c.ForeColor = p.Text;
                        }
                        else if (c is Form frm)
                        {
                            // Forms use WindowBack; every other container in this pass uses
                            // Surface.
                            if (frm.BackColor != p.WindowBack) frm.BackColor = p.WindowBack;
                            if (frm.ForeColor != p.Text) frm.ForeColor = p.Text;
                        }
                        else
                        {
                            // Catch-all for panels, TabPages, GroupBoxes, SplitContainers, user
                            // controls and any other unmatched type.
                            if (c.BackColor != p.Surface) c.BackColor = p.Surface;
                            if (c.ForeColor != p.Text) c.ForeColor = p.Text;
                        }
                    }
                    catch
                    {
                        // swallow per-control exceptions
                    }

                    // Push children so we style nested surfaces as well
                    foreach (Control ch in c.Controls) stack.Push(ch);
                }
            }
            catch
            {
                // swallow unexpected recursion exceptions
            }
        }

        /// <summary>
        /// A control counts unless its nearest TabPage ancestor is not the selected page of its
        /// TabControl. Only the innermost TabPage is checked, so an outer unselected page is not
        /// considered. Hidden controls count too (also all of them before the form is shown): no
        /// later pass styles them when they are shown.
        /// </summary>
        private bool IsVisibleOrInSelectedTab(Control c)
        {
            // The walk starts at c itself, so an unselected TabPage fails the test for its own
            // styling too.
            try
            {
                if (c == null) return false;

                // The nearest TabPage whose parent is a TabControl decides the result. A TabPage
                // not hosted in a TabControl is passed over and the walk continues upward. For
                // example, a button on page 2 while page 1 is shown returns false, and a button on
                // page 1 returns true.
                for (Control parent = c; parent != null; parent = parent.Parent)
                {
                    if (parent is TabPage page && page.Parent is TabControl tabControl)
                    {
                        return ReferenceEquals(tabControl.SelectedTab, page);
                    }
                }

                // With no TabPage ancestor the control counts, whatever its Visible value.
                return true;
            }
            catch
            {
                // Any exception returns false, so the light pass leaves that control unstyled.
                return false;
            }
        }


        /// <summary>
        /// Full pass: fonts, colors, sizes, padding, margins and event handlers, then real
        /// recursion into the children, unlike the stack walks above. Branch order matters here:
        /// PlotHostPanel comes first, ObjectListView before ListView, and Form before the
        /// catch-all. A null control or palette does nothing.
        /// </summary>
        private void ApplyRecursive(Control c, ThemePalette p)
        {
            if (c == null || p == null) return;

            // Remove extra padding for key tabs
            if (c is TabPage tabPage)
            {
                try
                {
                    // A null title is treated as empty, and the match ignores case. Only padding
                    // changes here; the page still falls through to the catch-all branch for font
                    // and colors.
                    var title = tabPage.Text ?? string.Empty;
                    if (string.Equals(title, "Online", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(title, "History", StringComparison.OrdinalIgnoreCase))
                    {
                        tabPage.Padding = Padding.Empty;
                    }
                }
                catch { }
            }

            // PlotHostPanel: do not re-run full font/dock/margin work or recurse into
            // children on every theme sweep — only keep font and foreground aligned.
            if (_skipHeavyControlFullApply &&
                string.Equals(c.GetType().Name, "PlotHostPanel", StringComparison.Ordinal))
            {
                try
                {
                    // The return below skips the margin tweak and the recursion. Children of such
                    // a panel are colored only by the light pass and get no fonts or handlers.
                    SetFontIfNeeded(c, p.Fonts.Body);
                    if (c.ForeColor != p.Text) c.ForeColor = p.Text;
                }
                catch { }
                return;
            }
            else if (c is Label lbl)
            {
                SetFontIfNeeded(lbl, p.Fonts.Body);
                if (lbl.ForeColor != p.Text) lbl.ForeColor = p.Text;
            }
            else if (c is Button btn)
            {
                // Check if it's a collapse button (identified by Tag starting with "0")
                bool isCollapseButton = false;
                // Same "0"-prefix rule as the light pass. The font below is still applied to
                // exempt buttons.
                if (btn.Tag != null && btn.Tag is string tagStr)
                {
                    isCollapseButton = tagStr.StartsWith("0");
                }

                SetFontIfNeeded(btn, p.Fonts.Body);

                // For collapse buttons, don't change styling to preserve original flat-system appearance
                if (isCollapseButton)
                {
                    // Remove any existing handlers that might have been added
                    // to prevent theme from affecting this button
                    try
                    {
                        // Detaches a handler left by an earlier dark pass, so later Enabled
                        // toggles no longer recolor this button.
                        if (_btnHandlers.TryGetValue(btn, out var existingHandler))
                        {
                            try { btn.EnabledChanged -= existingHandler; } catch { }
                            try { _btnHandlers.Remove(btn); } catch { }
                        }
                    }
                    catch { }
                    // Don't apply theme styling to collapse buttons - let them use their default appearance
                }
                else
                {
                    // Light theme: the stored handler is removed as well, so the system's own
                    // drawing shows the disabled state.
                    if (p.Kind == ThemeKind.Light)
                    {
                        btn.FlatStyle = FlatStyle.System;
                        btn.UseVisualStyleBackColor = true;
                        if (btn.ForeColor != p.Text) btn.ForeColor = p.Text;

                        // remove any custom dynamic handler we previously added
                        try
                        {
                            if (_btnHandlers.TryGetValue(btn, out var existingHandler))
                            {
                                try { btn.EnabledChanged -= existingHandler; } catch { }
                                try { _btnHandlers.Remove(btn); } catch { }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        try
                        {
                            btn.FlatStyle = FlatStyle.Flat;
                            btn.UseVisualStyleBackColor = false; // avoid native paint overriding colors
                            btn.FlatAppearance.BorderSize = 1;
                            // Height is forced to the DPI-scaled metric, overwriting any designer
                            // height. For example, 28 px at 120 DPI becomes 35.
                            btn.Height = Dpi(p.Metrics.ButtonHeightPx, c);
                            // Back, text and border colors each follow the Enabled state at the
                            // time of this pass; the handler below keeps them in step afterwards.
                            var back = btn.Enabled ? p.BtnBack : p.BtnDisabledBack;
                            var fore = btn.Enabled ? p.BtnText : p.BtnDisabledText;
                            var border = btn.Enabled ? p.BtnBorder : p.BtnDisabledBorder;
                            if (btn.BackColor != back) btn.BackColor = back;
                            if (btn.ForeColor != fore) btn.ForeColor = fore;
                            if (btn.FlatAppearance.BorderColor != border) btn.FlatAppearance.BorderColor = border;
                            // Hover and pressed colors are the same whether or not the button is
                            // enabled.
                            btn.FlatAppearance.MouseOverBackColor = p.BtnHoverBack;
                            btn.FlatAppearance.MouseDownBackColor = p.BtnDownBack;
                        }
                        catch { }

                        // ensure dynamic EnabledChanged handler is registered (so runtime Enabled changes stay themed)
                        try
                        {
                            // remove previous handler if present
                            if (_btnHandlers.TryGetValue(btn, out var existingHandler))
                            {
                                try { btn.EnabledChanged -= existingHandler; } catch { }
                                try { _btnHandlers.Remove(btn); } catch { }
                            }

                            // The closure captures this pass's palette. Because the old handler
                            // was detached just above, the most recent dark pass decides the
                            // colors used on each toggle.
                            EventHandler handler = (sender, e) =>
                            {
                                try
                                {
                                    var b = sender as Button;
                                    if (b == null) return;
                                    if (b.Enabled)
                                    {
                                        b.BackColor = p.BtnBack;
                                        b.ForeColor = p.BtnText;
                                        b.FlatAppearance.BorderColor = p.BtnBorder;
                                    }
                                    else
                                    {
                                        b.BackColor = p.BtnDisabledBack;
                                        b.ForeColor = p.BtnDisabledText;
                                        b.FlatAppearance.BorderColor = p.BtnDisabledBorder;
                                    }
                                }
                                catch { }
                            };
                            try
                            {
                                btn.EnabledChanged += handler;
                                _btnHandlers.Add(btn, handler);
                            }
                            catch { }
                        }
                        catch { }
                    }
                }
            }
            else if (c is TextBox tb)
            {
                SetFontIfNeeded(tb, p.Fonts.Body);
                if (tb.BackColor != p.InputBack) tb.BackColor = p.InputBack;
                if (tb.ForeColor != p.InputText) tb.ForeColor = p.InputText;
                // The border style is set only in the full pass, not in the light pass.
                tb.BorderStyle = BorderStyle.FixedSingle;
            }
            else if (c is ComboBox cb)
            {
                SetFontIfNeeded(cb, p.Fonts.Body);
                cb.FlatStyle = FlatStyle.Flat;
                if (cb.BackColor != p.InputBack) cb.BackColor = p.InputBack;
                if (cb.ForeColor != p.InputText) cb.ForeColor = p.InputText;
            }
            else if (c is CheckBox chk)
            {
                if (IsNetToolsStateStyledCheckBox(chk))
                {
                    // Only the surface is synced; no further styling or recursion.
                    if (chk.BackColor != p.Surface) chk.BackColor = p.Surface;
                    return;
                }

                SetFontIfNeeded(chk, p.Fonts.Body);
                // The dark and light branches differ only in FlatStyle and
                // UseVisualStyleBackColor; the color choices are identical.
                if (p.Kind == ThemeKind.Dark)
                {
                    // Standard flat style without visual-style back color so custom colors apply.
                    chk.FlatStyle = FlatStyle.Standard;
                    chk.UseVisualStyleBackColor = false;
                    var darkFore = chk.Enabled ? p.Text : p.TextDim;
                    if (chk.BackColor != p.Surface) chk.BackColor = p.Surface;
                    if (chk.ForeColor != darkFore) chk.ForeColor = darkFore;
                }
                else
                {
                    chk.FlatStyle = FlatStyle.System;
                    chk.UseVisualStyleBackColor = true;
                    var fore = chk.Enabled ? p.Text : p.TextDim;
                    if (chk.BackColor != p.Surface) chk.BackColor = p.Surface;
                    if (chk.ForeColor != fore) chk.ForeColor = fore;
                }

                // Register EnabledChanged once so runtime Enabled toggles stay readable.
                try
                {
                    // The previous handler is detached first so toggles don't run several stale
                    // handlers. The new handler updates only ForeColor.
                    if (_chkHandlers.TryGetValue(chk, out var old))
                    {
                        try { chk.EnabledChanged -= old; } catch { }
                        try { _chkHandlers.Remove(chk); } catch { }
                    }
                    EventHandler chkHandler = (s, e) =>
                    {
                        try
                        {
                            var cb = s as CheckBox;
                            if (cb == null) return;
                            cb.ForeColor = cb.Enabled ? p.Text : p.TextDim;
                        }
                        catch { }
                    };
                    try
                    {
                        chk.EnabledChanged += chkHandler;
                        _chkHandlers.Add(chk, chkHandler);
                    }
                    catch { }
                }
                catch { }
            }
            else if (c is DataGridView dgv)
            {
                // While header visual styles are enabled, the grid ignores colors in
                // ColumnHeadersDefaultCellStyle. Turning them off first lets the header writes
                // below take effect.
                dgv.EnableHeadersVisualStyles = false;
                if (dgv.BackgroundColor != p.GridBack) dgv.BackgroundColor = p.GridBack;
                if (dgv.GridColor != p.GridLine) dgv.GridColor = p.GridLine;

                // Default cell styles
                if (dgv.DefaultCellStyle.BackColor != p.GridBack) dgv.DefaultCellStyle.BackColor = p.GridBack;
                if (dgv.DefaultCellStyle.ForeColor != p.GridText) dgv.DefaultCellStyle.ForeColor = p.GridText;

                // Odd-indexed rows use GridAltRowBack, and the rest use GridBack from
                // DefaultCellStyle.
                if (dgv.AlternatingRowsDefaultCellStyle.BackColor != p.GridAltRowBack)
                    dgv.AlternatingRowsDefaultCellStyle.BackColor = p.GridAltRowBack;

                // Apply header colors accurately by writing the grid's column header styles
                if (dgv.ColumnHeadersDefaultCellStyle.BackColor != p.GridHeaderBack)
                    dgv.ColumnHeadersDefaultCellStyle.BackColor = p.GridHeaderBack;
                if (dgv.ColumnHeadersDefaultCellStyle.ForeColor != p.GridHeaderText)
                    dgv.ColumnHeadersDefaultCellStyle.ForeColor = p.GridHeaderText;

                // Selection colors
                if (dgv.DefaultCellStyle.SelectionBackColor != p.SelectionBack)
                    dgv.DefaultCellStyle.SelectionBackColor = p.SelectionBack;
                if (dgv.DefaultCellStyle.SelectionForeColor != p.SelectionText)
                    dgv.DefaultCellStyle.SelectionForeColor = p.SelectionText;
                // Header selection colors are set too, so a selected header cell matches selected
                // data cells.
                if (dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor != p.SelectionBack)
                    dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = p.SelectionBack;
                if (dgv.ColumnHeadersDefaultCellStyle.SelectionForeColor != p.SelectionText)
                    dgv.ColumnHeadersDefaultCellStyle.SelectionForeColor = p.SelectionText;

                // Cells use the body font and column headers use the header font; both go through
                // the cell-style overload.
                SetFontIfNeeded(dgv.DefaultCellStyle, p.Fonts.Body);
                SetFontIfNeeded(dgv.ColumnHeadersDefaultCellStyle, p.Fonts.Header);
            }
            else if (c is ObjectListView olv)
            {
                if (olv.BackColor != p.GridBack) olv.BackColor = p.GridBack;
                if (olv.ForeColor != p.GridText) olv.ForeColor = p.GridText;
                try
                {
                    olv.UseAlternatingBackColors = true;
                    olv.AlternateRowBackColor = p.GridAltRowBack;
                }
                catch { }

                // OLV-specific header appearance via HeaderFormatStyle for reliability
                try
                {
                    olv.HeaderUsesThemes = false;
                    // A new HeaderFormatStyle is built on every pass. Normal, Hot and Pressed
                    // share one state object, so headers keep the same colors on hover and click.
                    var style = new BrightIdeasSoftware.HeaderFormatStyle();
                    var normal = new BrightIdeasSoftware.HeaderStateStyle { BackColor = p.GridHeaderBack, ForeColor = p.GridHeaderText };
                    style.Normal = normal;
                    style.Hot = normal;
                    style.Pressed = normal;
                    olv.HeaderFormatStyle = style;
                }
                catch { }

                // Make OLV selection colors match
                try
                {
                    // Unfocused selection uses the same colors, so selected rows look the same
                    // whether or not the list has focus.
                    olv.SelectedBackColor = p.SelectionBack;
                    olv.SelectedForeColor = p.SelectionText;
                    olv.UnfocusedSelectedBackColor = p.SelectionBack;
                    olv.UnfocusedSelectedForeColor = p.SelectionText;
                }
                catch { }

                SetFontIfNeeded(olv, p.Fonts.Body);
            }
            else if (c is ListView lv)
            {
                // A plain ListView uses Surface colors rather than grid colors.
                SetFontIfNeeded(lv, p.Fonts.Body);
                if (lv.BackColor != p.Surface) lv.BackColor = p.Surface;
                if (lv.ForeColor != p.Text) lv.ForeColor = p.Text;
            }
            else if (c is TabControl tab)
            {
                SetFontIfNeeded(tab, p.Fonts.Body);
                // Tab header padding is scaled from 12 by 6 px; at 144 DPI it becomes 18 by 9.
                tab.Padding = new Point(Dpi(12, c), Dpi(6, c));

                // Match page background to theme surface + main text color
                if (c.BackColor != p.Surface) c.BackColor = p.Surface;
                if (c.ForeColor != p.Text) c.ForeColor = p.Text; // ensure label text readable everywhere

                try
                {
                    // Every page, not just the selected one, gets its own colors here. The
                    // controls on unselected pages wait for the lazy handler.
                    foreach (TabPage tp in tab.TabPages)
                    {
                        // stop WinForms from mixing native theme colors into our tab headers
                        tp.UseVisualStyleBackColor = false;
                        if (tp.BackColor != p.Surface) tp.BackColor = p.Surface;
                        if (tp.ForeColor != p.Text) tp.ForeColor = p.Text;
                    }
                }
                catch { }

                // Owner draw tabs so selected tab is clearly highlighted
                try { tab.DrawMode = TabDrawMode.OwnerDrawFixed; } catch { }

                // Unregister old handlers if present
                if (_tabDrawHandlers.TryGetValue(tab, out var oldDraw))
                {
                    // Old draw and selection handlers are detached before new ones are attached,
                    // so repeated passes never paint a header twice or with an old palette.
                    try { tab.DrawItem -= oldDraw; } catch { }
                    try { _tabDrawHandlers.Remove(tab); } catch { }
                }
                if (_tabSelHandlers.TryGetValue(tab, out var oldSel))
                {
                    try { tab.SelectedIndexChanged -= oldSel; } catch { }
                    try { _tabSelHandlers.Remove(tab); } catch { }
                }

                DrawItemEventHandler drawHandler = (sender, e) =>
                {
                    try
                    {
                        var tc = sender as TabControl;
                        if (tc == null) return;
                        // The tab counts as selected by comparing the index with SelectedIndex at
                        // paint time, not when the handler was made.
                        var rect = tc.GetTabRect(e.Index);
                        var selected = (e.Index == tc.SelectedIndex);

                        // Colors
                        var back = selected ? p.Accent : p.SurfaceAlt; // highlighted selection
                        // Unselected tabs pick white or normal text from the darkness of
                        // SurfaceAlt. For example, SurfaceAlt (45,45,48) has luminance of about
                        // 45.2, which is under 140, so its text is white.
                        var fore = selected ? p.SelectionText : (IsDark(back) ? Color.White : p.Text);

                        using (var backBrush = new SolidBrush(back))
                        {
                            e.Graphics.FillRectangle(backBrush, rect);
                        }

                        // Draw text centered
                        var text = tc.TabPages[e.Index].Text ?? string.Empty;
                        // e.Font is the TabControl font set just above, and the text is centered
                        // both ways in the header rectangle.
                        TextRenderer.DrawText(e.Graphics, text, e.Font, rect, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                        // Border around each tab
                        using (var pen = new Pen(p.Border))
                        {
                            var borderRect = rect;
                            // DrawRectangle covers width plus one pixel, so shrinking by one keeps
                            // the right and bottom edges inside the tab rectangle.
                            borderRect.Width -= 1; borderRect.Height -= 1;
                            e.Graphics.DrawRectangle(pen, borderRect);
                        }
                    }
                    catch { }
                };

                EventHandler selHandler = (sender, e2) =>
                {
                    // Invalidating repaints every header, so the old and new selected tabs swap
                    // their colors.
                    try { ((TabControl)sender).Invalidate(); } catch { }
                };

                try
                {
                    tab.DrawItem += drawHandler;
                    _tabDrawHandlers.Add(tab, drawHandler);
                }
                catch { }
                try
                {
                    tab.SelectedIndexChanged += selHandler;
                    _tabSelHandlers.Add(tab, selHandler);
                }
                catch { }
            }
            else if (c is GroupBox grp)
            {
                // The caption uses the header font, and padding is the DPI-scaled container metric
                // on all four sides.
                SetFontIfNeeded(grp, p.Fonts.Header);
                if (grp.ForeColor != p.Text) grp.ForeColor = p.Text;   // titles
                if (grp.BackColor != p.Surface) grp.BackColor = p.Surface;
                grp.Padding = new Padding(Dpi(p.Metrics.ContainerPaddingPx, c));
            }
            else if (c is SplitContainer sc)
            {
                SetFontIfNeeded(sc, p.Fonts.Body);
                // The SplitContainer's own BackColor shows in the splitter bar, so Border acts as
                // the divider color while both panels get Surface.
                if (sc.BackColor != p.Border) sc.BackColor = p.Border;
                if (sc.ForeColor != p.Text) sc.ForeColor = p.Text;
                sc.BorderStyle = BorderStyle.FixedSingle;

                try
                {
                    if (sc.Panel1.BackColor != p.Surface) sc.Panel1.BackColor = p.Surface;
                    if (sc.Panel2.BackColor != p.Surface) sc.Panel2.BackColor = p.Surface;
                }
                catch { }
            }
            else if (string.Equals(c.GetType().Name, "PlotHostPanel", StringComparison.Ordinal))
            {
                // Custom owner-draw host: font and foreground only.
                // Must run before Form/else.
                SetFontIfNeeded(c, p.Fonts.Body);
                if (c.ForeColor != p.Text) c.ForeColor = p.Text;
            }
            else if (c is Form frm)
            {
                SetFontIfNeeded(frm, p.Fonts.Body);
                if (frm.BackColor != p.WindowBack) frm.BackColor = p.WindowBack;
                if (frm.ForeColor != p.Text) frm.ForeColor = p.Text;
            }
            else
            {
                // Catch-all for containers; TabPages reach here after the padding tweak above.
                SetFontIfNeeded(c, p.Fonts.Body);
                if (c.BackColor != p.Surface) c.BackColor = p.Surface;
                if (c.ForeColor != p.Text) c.ForeColor = p.Text; // catch-all for containers
            }


            // Host spacing tweaks (always)
            if (c.Parent is Panel || c.Parent is TabPage)
            {
                // Applies to children of any Panel subclass, which include TabPage, SplitterPanel,
                // FlowLayoutPanel and TableLayoutPanel; Margin only changes placement inside the
                // layout panels. Docked children get no margin. Undocked ones get ControlSpacingPx
                // scaled on every side, for example 4 px becomes 6 at 144 DPI.
                if (c.Dock != DockStyle.None) c.Margin = Padding.Empty;
                else c.Margin = new Padding(Dpi(p.Metrics.ControlSpacingPx, c));
            }

            // Every branch reaches here except the PlotHostPanel and name-matched check box cases,
            // which return early. Children are styled after their parent, so a child's own branch
            // overrides inherited colors.
            foreach (Control child in c.Controls) ApplyRecursive(child, p);
        }

        /// <summary>
        /// Exact, case-sensitive match on two control names; a null Name is treated as empty and
        /// returns false.
        /// </summary>
        private static bool IsNetToolsStateStyledCheckBox(CheckBox chk)
        {
            if (chk == null) return false;
            var n = chk.Name ?? string.Empty;
            return string.Equals(n, "checkBoxOnlyOneTime", StringComparison.Ordinal)
                || string.Equals(n, "checkBoxOnlyOneAddress", StringComparison.Ordinal);
        }


        /// <summary>
        /// Scales a 96-DPI pixel value by the control's DeviceDpi. Math.Round rounds halves to
        /// even, so 10 px at 120 DPI is 12.5 and rounds to 12. If reading the DPI throws, the
        /// unscaled value is returned.
        /// </summary>
        private static int Dpi(int px, Control c)
        {
            try
            {
                var dpi = c.DeviceDpi;          // e.g., 96/120/144
                return (int)Math.Round(px * (dpi / 96.0));
            }
            catch { return px; }
        }

        /// <summary>
        /// Weighted sum of the 0–255 channels with Rec. 709 luma weights, ignoring alpha. Pure red
        /// scores about 54 and counts as dark, pure green scores about 182 and does not, and mid
        /// gray 128 counts as dark.
        /// </summary>
        private static bool IsDark(Color color)
        {
            // Perceived luminance approximation
            double lum = 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B;
            return lum < 140;
        }

        /// <summary>
        /// The clone gives the control its own Font instance instead of the palette's shared one.
        /// Skipping on a matching spec avoids a new Font and a font-change relayout on every theme
        /// pass.
        /// </summary>
        private void SetFontIfNeeded(Control control, Font nextFont)
        {
            if (control == null || nextFont == null) return;
            try
            {
                var current = control.Font;
                if (HasSameFontSpec(current, nextFont)) return;
                var clone = (Font)nextFont.Clone();
                control.Font = clone;
            }
            catch { }
        }

        /// <summary>
        /// Cell-style version of the control overload above, with the same skip-if-equal rule and
        /// the same cloning.
        /// </summary>
        private void SetFontIfNeeded(DataGridViewCellStyle style, Font nextFont)
        {
            if (style == null || nextFont == null) return;
            try
            {
                var current = style.Font;
                if (HasSameFontSpec(current, nextFont)) return;
                var clone = (Font)nextFont.Clone();
                style.Font = clone;
            }
            catch { }
        }

        /// <summary>
        /// Compares fonts by value, not by reference. If either font is null the result is false,
        /// so a missing current font is always replaced. Family names are compared without regard
        /// to case.
        /// </summary>
        private static bool HasSameFontSpec(Font a, Font b)
        {
            if (a == null || b == null) return false;
            try
            {
                return string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                    && a.Size == b.Size
                    && a.Style == b.Style
                    && a.Unit == b.Unit
                    && a.GdiCharSet == b.GdiCharSet
                    && a.GdiVerticalFont == b.GdiVerticalFont;
            }
            catch
            {
                // Any exception counts as different, so the caller assigns a fresh clone.
                return false;
            }
        }

        public void Dispose()
        {
            // Styler-managed event handlers are not detached here.
        }
    }
}
