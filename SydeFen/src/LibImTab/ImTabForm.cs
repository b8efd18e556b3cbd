/*
 * Builds a borderless window with a strip of tab buttons and a content panel, where each tab
 * button shows one sheet page. AddNewSheet creates a page and a button and links them through a
 * SheetInfo stored in the button's Tag. It adds both to the form and selects the new sheet;
 * SelectSheet restyles every button and hides every page before showing the chosen one. The tab
 * buttons' mouse handlers share four resize fields: a left press near a button's right edge starts
 * a width drag, moves resize it, and the next mouse-up ends it. Otherwise a right-button mouse-up
 * opens a Rename/Delete menu, and F2 renames through the modal Prompt dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LibImTab
{
    public class ImTabForm : Form
    {
        public enum TabButtonLayout
        {
            Top,
            Bottom
        }

        private FlowLayoutPanel flowTabs;
        private Button btnAddSheet;
        private Panel panelContent;

        /// <summary>
        /// Width in pixels, measured in from a tab button's right edge, where a left press starts a
        /// width drag and the cursor shows a resize shape.
        /// </summary>
        private const int TabResizeGripSize = 6;
        /// <summary>
        /// Lower clamp for dragged widths: dragging a 100-pixel button 70 pixels left gives 30,
        /// which Math.Max raises to 50.
        /// </summary>
        private const int MinTabButtonWidth = 50;

        /// <summary>
        /// Drag state: TabButton_MouseDown sets it, TabButton_MouseMove reads it and
        /// TabButton_MouseUp clears it. The start X comes from Cursor.Position in screen
        /// coordinates, so the delta stays right while the button grows under the pointer.
        /// </summary>
        private bool _isResizingTabButton = false;
        private Button _resizingTabButton = null;
        private int _resizeStartX = 0;
        private int _resizeStartWidth = 0;

        /// <summary>
        /// Ties a sheet's title, tab button and page together; handlers reach it from the sender
        /// through the button's Tag.
        /// </summary>
        private class SheetInfo
        {
            public string Title { get; set; }
            public Button TabButton { get; set; }
            public Control PageControl { get; set; }
        }

        /// <summary>
        /// Setting a new value re-docks the strip at once; assigning the current value does
        /// nothing.
        /// </summary>
        public TabButtonLayout TabButtonPosition
        {
            get { return _tabButtonPosition; }
            set
            {
                if (_tabButtonPosition == value)
                    return;

                _tabButtonPosition = value;
                ApplyTabButtonPosition();
            }
        }
        /// <summary>
        /// Because the default is Bottom, the ApplyTabButtonPosition call in InitializeSheetUi
        /// moves the strip from the Top docking set in InitializeComponent to the bottom.
        /// </summary>
        private TabButtonLayout _tabButtonPosition = TabButtonLayout.Bottom;

        /// <summary>
        /// Kept in creation order; DeleteSheet selects the last entry. The counter only grows, so a
        /// deleted sheet's name is not given to a later new sheet.
        /// </summary>
        private readonly List<SheetInfo> _sheets = new List<SheetInfo>();
        private int _sheetIndex = 1;
        private SheetInfo _currentSheet;

        public ImTabForm()
        {
            // Must run first: InitializeSheetUi configures the controls this call creates.
            InitializeComponent();
            InitializeSheetUi();
        }

        // =========================
        // Designer Companion
        // =========================
        private void InitializeComponent()
        {
            this.flowTabs = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAddSheet = new System.Windows.Forms.Button();
            this.panelContent = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // flowTabs
            // 
            this.flowTabs.Dock = System.Windows.Forms.DockStyle.Top;
            this.flowTabs.Height = 40;
            this.flowTabs.Padding = new System.Windows.Forms.Padding(4);
            this.flowTabs.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            // 
            // btnAddSheet
            // 
            this.btnAddSheet.Width = 20;
            this.btnAddSheet.Height = 20;
            this.btnAddSheet.Margin = new System.Windows.Forms.Padding(2, 6, 2, 6);
            this.btnAddSheet.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAddSheet.FlatAppearance.BorderColor = System.Drawing.Color.Silver;
            this.btnAddSheet.Font = new System.Drawing.Font("Noto Sans", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.flowTabs.Controls.Add(this.btnAddSheet);
            // 
            // panelContent
            // 
            this.panelContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelContent.BackColor = System.Drawing.Color.White;
            // 
            // ImTabForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(760, 420);
            this.Font = new System.Drawing.Font("Noto Sans", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.KeyPreview = true;
            this.Controls.Add(this.panelContent);
            this.Controls.Add(this.flowTabs);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "ImTabForm";
            this.ResumeLayout(false);
        }

        // =========================
        // Sheet UI
        // =========================
        private void InitializeSheetUi()
        {
            // No wrapping plus AutoScroll keeps all tabs on one scrollable row, with "+" first
            // because InitializeComponent added it before any tab button.
            flowTabs.WrapContents = false;
            flowTabs.AutoScroll = true;
            flowTabs.FlowDirection = FlowDirection.LeftToRight;

            btnAddSheet.Text = "+";
            btnAddSheet.Click += new EventHandler(btnAddSheet_Click);
            // KeyPreview, set in InitializeComponent, lets this form-level handler see F2 even
            // when a child control has focus.
            this.KeyDown += new KeyEventHandler(ImTabForm_KeyDown);

            ApplyTabButtonPosition();

            // Starts with Sheet1 and Sheet2, leaving Sheet2 selected because each call selects its
            // new sheet.
            AddNewSheet();
            AddNewSheet();
        }

        /// <summary>
        /// Both branches put panelContent at child index 0 and flowTabs at index 1. WinForms docks
        /// higher-index controls first, so the strip claims its edge and the Fill panel takes the
        /// remaining space.
        /// </summary>
        private void ApplyTabButtonPosition()
        {
            if (_tabButtonPosition == TabButtonLayout.Top)
            {
                flowTabs.Dock = DockStyle.Top;

                this.Controls.SetChildIndex(panelContent, 0);
                this.Controls.SetChildIndex(flowTabs, 1);
            }
            else
            {
                flowTabs.Dock = DockStyle.Bottom;

                this.Controls.SetChildIndex(panelContent, 0);
                this.Controls.SetChildIndex(flowTabs, 1);
            }
        }

        private void btnAddSheet_Click(object sender, EventArgs e)
        {
            AddNewSheet();
        }

        private void AddNewSheet()
        {
            // Post-increment: the first call yields "Sheet1" and leaves the counter at 2.
            string title = "Sheet" + (_sheetIndex++);
            Control page = CreateSheetPage(title);
            Button tabButton = CreateTabButton(title);

            SheetInfo sheet = new SheetInfo
            {
                Title = title,
                TabButton = tabButton,
                PageControl = page
            };

            tabButton.Tag = sheet;

            _sheets.Add(sheet);
            flowTabs.Controls.Add(tabButton);
            panelContent.Controls.Add(page);

            SelectSheet(sheet);
        }

        private Control CreateSheetPage(string title)
        {
            Panel page = new Panel();
            page.Dock = DockStyle.Fill;
            // Pages start hidden; only SelectSheet makes one visible.
            page.Visible = false;
            page.BackColor = Color.White;

            return page;
        }

        private Button CreateTabButton(string title)
        {
            Button button = new Button();
            button.Text = title;
            button.Width = 100;
            button.Height = 22;
            button.Margin = new Padding(2, 6, 2, 6);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.Silver;
            button.BackColor = Color.FromArgb(240, 240, 240);
            button.Font = new Font("Noto Sans", 7.5F, FontStyle.Regular);

            //Ortalama 
            button.TextAlign = ContentAlignment.MiddleCenter;
            // Needed together with the one-pixel top padding for the text to look centred in the
            // 22-pixel-high button.
            button.UseCompatibleTextRendering = true;
            button.Padding = new Padding(0, 1, 0, 0);

            button.Click += new EventHandler(TabButton_Click);
            button.MouseDown += new MouseEventHandler(TabButton_MouseDown);
            button.MouseMove += new MouseEventHandler(TabButton_MouseMove);
            button.MouseUp += new MouseEventHandler(TabButton_MouseUp);
            button.KeyDown += new KeyEventHandler(TabButton_KeyDown);

            return button;
        }

        private void TabButton_Click(object sender, EventArgs e)
        {
            Button button = sender as Button;
            SheetInfo sheet = button?.Tag as SheetInfo;

            if (sheet != null)
                SelectSheet(sheet);
        }

        /// <summary>
        /// A null sheet is ignored. Every call gives each button a new Font, regular for the others
        /// and bold for the chosen one.
        /// </summary>
        private void SelectSheet(SheetInfo sheet)
        {
            if (sheet == null)
                return;

            foreach (SheetInfo s in _sheets)
            {
                s.PageControl.Visible = false;
                s.TabButton.BackColor = Color.FromArgb(240, 240, 240);
                s.TabButton.Font = new Font("Noto Sans", 7.5F, FontStyle.Regular);
            }

            sheet.PageControl.Visible = true;
            // All pages fill the same panel, so the visible one is also raised to the top.
            sheet.PageControl.BringToFront();
            sheet.TabButton.BackColor = Color.White;
            sheet.TabButton.Font = new Font("Noto Sans", 7.5F, FontStyle.Bold);

            _currentSheet = sheet;
        }

        private void TabButton_MouseUp(object sender, MouseEventArgs e)
        {
            // A mouse-up that ends a resize returns here, so releasing a drag never opens the
            // menu.
            if (_isResizingTabButton)
            {
                _isResizingTabButton = false;
                _resizingTabButton = null;
                this.Cursor = Cursors.Default;

                return;
            }

            if (e.Button != MouseButtons.Right)
                return;

            Button button = sender as Button;
            SheetInfo sheet = button?.Tag as SheetInfo;

            if (sheet == null)
                return;

            // A new menu is built on each right-click; its item handlers capture this sheet.
            ContextMenuStrip menu = new ContextMenuStrip();

            ToolStripMenuItem renameItem = new ToolStripMenuItem("Rename");
            renameItem.Click += new EventHandler((s, ev) => RenameSheet(sheet));

            ToolStripMenuItem deleteItem = new ToolStripMenuItem("Delete");
            deleteItem.Click += new EventHandler((s, ev) => DeleteSheet(sheet));

            menu.Items.Add(renameItem);
            menu.Items.Add(deleteItem);

            menu.Show(button, e.Location);
        }

        private void TabButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            Button button = sender as Button;

            if (button == null)
                return;

            // For a 100-pixel button, a press at X 95 (5 from the edge) starts a resize, while one
            // at X 90 (10 from the edge) does not.
            if (button.Width - e.X <= TabResizeGripSize)
            {
                _isResizingTabButton = true;
                _resizingTabButton = button;
                _resizeStartX = Cursor.Position.X;
                _resizeStartWidth = button.Width;
                this.Cursor = Cursors.SizeWE;
            }
        }

        private void TabButton_MouseMove(object sender, MouseEventArgs e)
        {
            Button button = sender as Button;

            if (button == null)
                return;

            // Only the button being dragged is resized. Starting from width 100 at screen X 400,
            // moving to X 430 gives 130. Other buttons just switch cursor near their edge.
            if (_isResizingTabButton && _resizingTabButton == button)
            {
                int delta = Cursor.Position.X - _resizeStartX;
                int newWidth = Math.Max(MinTabButtonWidth, _resizeStartWidth + delta);
                button.Width = newWidth;
            }
            else
            {
                button.Cursor = button.Width - e.X <= TabResizeGripSize
                    ? Cursors.SizeWE
                    : Cursors.Default;
            }
        }

        private void TabButton_KeyDown(object sender, KeyEventArgs e)
        {
            // F2 on a focused tab renames that tab's sheet and marks the key handled.
            if (e.KeyCode != Keys.F2)
                return;

            Button button = sender as Button;
            SheetInfo sheet = button?.Tag as SheetInfo;

            if (sheet == null)
                return;

            RenameSheet(sheet);
            e.Handled = true;
        }

        private void ImTabForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Form-level F2 renames the selected sheet.
            if (e.KeyCode != Keys.F2 || _currentSheet == null)
                return;

            RenameSheet(_currentSheet);
            e.Handled = true;
        }

        private void RenameSheet(SheetInfo sheet)
        {
            // Cancel returns the old title, which is simply reapplied; empty or whitespace input
            // leaves the title unchanged.
            string input = Prompt.ShowDialog("Sheet name:", "Rename", sheet.Title);

            if (string.IsNullOrWhiteSpace(input))
                return;

            sheet.Title = input.Trim();
            sheet.TabButton.Text = sheet.Title;

            // PageControl içinde Label varsa güncelle
            var label = sheet.PageControl.Controls.OfType<Label>().FirstOrDefault();
            // Only the first Label directly inside the page is retitled; pages from
            // CreateSheetPage start with none.
            if (label != null)
                label.Text = sheet.Title + " Content";
        }

        private void DeleteSheet(SheetInfo sheet)
        {
            // Refuses to delete the only remaining sheet.
            if (_sheets.Count <= 1)
            {
                MessageBox.Show("At least one sheet must remain.");
                return;
            }

            DialogResult result = MessageBox.Show(
                "Do you want to delete '" + sheet.Title + "'?",
                "Confirm",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );

            if (result != DialogResult.Yes)
                return;

            // Removes the controls from their containers, disposes them, and drops the sheet from
            // the list. Selection then moves to the last sheet in the list, whichever one was
            // current.
            flowTabs.Controls.Remove(sheet.TabButton);
            panelContent.Controls.Remove(sheet.PageControl);

            sheet.TabButton.Dispose();
            sheet.PageControl.Dispose();

            _sheets.Remove(sheet);
            SelectSheet(_sheets.Last());
        }
    }

    public static class Prompt
    {
        /// <summary>
        /// Returns the box text on OK, even if empty, and defaultValue on Cancel or close.
        /// AcceptButton and CancelButton make Enter and Escape act as OK and Cancel.
        /// </summary>
        public static string ShowDialog(string text, string caption, string defaultValue = "")
        {
            Form prompt = new Form()
            {
                Width = 360,
                Height = 150,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = caption,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };

            Label lblText = new Label() { Left = 15, Top = 15, Text = text, AutoSize = true };
            TextBox inputBox = new TextBox() { Left = 15, Top = 40, Width = 310, Text = defaultValue };
            Button btnOk = new Button() { Text = "OK", Left = 170, Width = 75, Top = 75, DialogResult = DialogResult.OK };
            Button btnCancel = new Button() { Text = "Cancel", Left = 250, Width = 75, Top = 75, DialogResult = DialogResult.Cancel };

            prompt.Controls.Add(lblText);
            prompt.Controls.Add(inputBox);
            prompt.Controls.Add(btnOk);
            prompt.Controls.Add(btnCancel);
            prompt.AcceptButton = btnOk;
            prompt.CancelButton = btnCancel;

            return prompt.ShowDialog() == DialogResult.OK ? inputBox.Text : defaultValue;
        }
    }
}
