/*
 * Builds a read-only 32-row by 16-column grid that lists codes 0 to 127, four codes per row, each
 * as decimal, hex, octal and a character column, and lets the user copy any cell. The constructor
 * runs Init to create the grid, status label and context menu, then InitializeAsciiTable to fill
 * the cells and stamp each character cell's Tag with its code. A single click describes the cell
 * in the status label. A double-click or the Copy menu item turns the cell into copy text through
 * ResolveCopyText, writes it with TrySetClipboard, and then starts a two-second timer that
 * restores the hint text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LibForms
{
    public class FormAscCode : Form
    {
        private DataGridView dgvAscii;
        private Label lblStatus;
        /// <summary>
        /// Attached to the grid in Init and shown explicitly by DgvAscii_MouseDown at the pointer;
        /// _miCopy's caption is rewritten on every right-click to preview what will be copied.
        /// </summary>
        private ContextMenuStrip _cellMenu;
        private ToolStripMenuItem _miCopy;
        private System.ComponentModel.IContainer components = null;

        public FormAscCode()
        {
            // Init must run first, because InitializeAsciiTable sets the column and row counts on
            // the grid that Init creates.
            Init();
            InitializeAsciiTable();
            this.Load += FormAscCode_Load;
        }

        private void FormAscCode_Load(object sender, EventArgs e)
        {
        }

        private void Init()
        {
            this.dgvAscii = new DataGridView();
            this.lblStatus = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.dgvAscii)).BeginInit();
            this.SuspendLayout();
            
            // dgvAscii
            this.dgvAscii.AllowUserToAddRows = false;
            this.dgvAscii.AllowUserToDeleteRows = false;
            this.dgvAscii.AllowUserToResizeRows = false;
            this.dgvAscii.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvAscii.Dock = DockStyle.Fill;
            this.dgvAscii.Location = new System.Drawing.Point(0, 0);
            this.dgvAscii.MultiSelect = false;
            this.dgvAscii.Name = "dgvAscii";
            this.dgvAscii.ReadOnly = true;
            this.dgvAscii.RowHeadersVisible = false;
            this.dgvAscii.SelectionMode = DataGridViewSelectionMode.CellSelect;
            this.dgvAscii.Size = new System.Drawing.Size(900, 500);
            this.dgvAscii.TabIndex = 0;
            this.dgvAscii.CellClick += DgvAscii_CellClick;
            this.dgvAscii.CellDoubleClick += DgvAscii_CellDoubleClick;
            this.dgvAscii.MouseDown += DgvAscii_MouseDown;

            // Context menu for cells (Copy)
            _cellMenu = new ContextMenuStrip();
            _miCopy = new ToolStripMenuItem("Copy");
            // The item copies CurrentCell, which DgvAscii_MouseDown moves to the right-clicked
            // cell before the menu appears.
            _miCopy.Click += (s, e) => CopyCurrentCell();
            _cellMenu.Items.Add(_miCopy);
            dgvAscii.ContextMenuStrip = _cellMenu;

            // lblStatus
            this.lblStatus.AutoSize = false;
            this.lblStatus.BorderStyle = BorderStyle.Fixed3D;
            this.lblStatus.Dock = DockStyle.Bottom;
            this.lblStatus.Location = new System.Drawing.Point(0, 500);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(900, 25);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "셀을 클릭하여 문자를 선택하고, 더블클릭 또는 우클릭 메뉴로 복사할 수 있습니다.";
            this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            this.lblStatus.Padding = new Padding(5, 0, 0, 0);

            // FormAscCode
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(900, 525);
            // The label is added after the grid, so it is docked first and takes the bottom strip,
            // and the Fill grid gets the rest; reversing the order would let the grid cover the
            // label.
            this.Controls.Add(this.dgvAscii);
            this.Controls.Add(this.lblStatus);
            this.Name = "FormAscCode";
            this.Text = "ASCII Table";
            this.StartPosition = FormStartPosition.CenterScreen;

            ((System.ComponentModel.ISupportInitialize)(this.dgvAscii)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Lays codes out column-major in four blocks of 32: row r holds codes r, r+32, r+64 and
        /// r+96, and each block occupies four columns (dec, hex, oct, char) starting at
        /// blockIndex*4.
        /// </summary>
        private void InitializeAsciiTable()
        {
            dgvAscii.ColumnCount = 16;
            dgvAscii.RowCount = 32;

            string[] headers = { 
                "Dec", "Hex", "Oct", "Char",  // 0-31
                "Dec", "Hex", "Oct", "Char",  // 32-63
                "Dec", "Hex", "Oct", "Char",  // 64-95
                "Dec", "Hex", "Oct", "Char"   // 96-127
            };

            for (int i = 0; i < 16; i++)
            {
                dgvAscii.Columns[i].HeaderText = headers[i];
                dgvAscii.Columns[i].Width = 55;
                dgvAscii.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                dgvAscii.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
            }

            for (int r = 0; r < 32; r++)
            {
                for (int blockIndex = 0; blockIndex < 4; blockIndex++)
                {
                    // Example: r = 1 and blockIndex = 2 give code 65, written to columns 8 to 11
                    // as 65, "41", "101" and "A".
                    int asciiVal = r + (blockIndex * 32);
                    int colOffset = blockIndex * 4;

                    dgvAscii.Rows[r].Cells[colOffset].Value = asciiVal;
                    // The "X" format gives uppercase hex without padding, so code 10 shows "A";
                    // the status label uses "X2" instead and shows "0A".
                    dgvAscii.Rows[r].Cells[colOffset + 1].Value = asciiVal.ToString("X");
                    dgvAscii.Rows[r].Cells[colOffset + 2].Value = Convert.ToString(asciiVal, 8);

                    // Codes below 32 show a mnemonic read from controlChars by the code itself, so
                    // that array must keep its 32 entries in code order.
                    if (asciiVal < 32)
                    {
                        string[] controlChars = { "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI", "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US" };
                        dgvAscii.Rows[r].Cells[colOffset + 3].Value = controlChars[asciiVal];
                        dgvAscii.Rows[r].Cells[colOffset + 3].Style.ForeColor = Color.Gray;
                    }
                    else if (asciiVal == 32)
                    {
                        // Space and DEL get gray text placeholders, like the control codes,
                        // because they have no visible glyph.
                        dgvAscii.Rows[r].Cells[colOffset + 3].Value = "[space]";
                        dgvAscii.Rows[r].Cells[colOffset + 3].Style.ForeColor = Color.Gray;
                    }
                    else if (asciiVal == 127)
                    {
                        dgvAscii.Rows[r].Cells[colOffset + 3].Value = "DEL";
                        dgvAscii.Rows[r].Cells[colOffset + 3].Style.ForeColor = Color.Gray;
                    }
                    else
                    {
                        dgvAscii.Rows[r].Cells[colOffset + 3].Value = ((char)asciiVal).ToString();
                        // Only printable codes 33 to 126 reach this branch and get the bold
                        // monospace font.
                        dgvAscii.Rows[r].Cells[colOffset + 3].Style.Font = new Font("Consolas", 10F, FontStyle.Bold);
                    }
                    
                    // The Tag keeps the numeric code even where the cell shows a mnemonic such as
                    // "NUL" or "[space]"; the click and copy handlers read it from here.
                    dgvAscii.Rows[r].Cells[colOffset + 3].Tag = asciiVal;
                }
                dgvAscii.Rows[r].Height = 25;
            }

            // These are the char columns of the four blocks; the handlers find the same columns
            // with the test (index + 1) % 4 == 0.
            foreach (int i in new int[] { 3, 7, 11, 15 })
            {
                dgvAscii.Columns[i].DefaultCellStyle.BackColor = Color.LightYellow;
            }
        }

        /// <summary>
        /// For a char column, the status label shows the code in decimal and two-digit hex plus the
        /// character, so code 65 gives ASCII 65 (0x41) = 'A'; any other column just echoes the cell
        /// value.
        /// </summary>
        private void DgvAscii_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicks on a header report index -1 and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            DataGridViewCell cell = dgvAscii.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (cell == null) return;

            // Only character columns: 3,7,11,15
            if ((e.ColumnIndex + 1) % 4 == 0)
            {
                // A missing or non-int Tag yields -1, which prints "-" and "--" in place of the
                // numbers.
                int asciiVal = cell.Tag is int ? (int)cell.Tag : -1;
                string charRep;
                // For -1 and for DEL the displayed text is used; codes 32 to 126 use the character
                // itself, so code 32 shows a real space rather than "[space]"; codes below 32 fall
                // back to the mnemonic.
                if (asciiVal < 0 || asciiVal == 127) charRep = cell.Value?.ToString() ?? string.Empty;
                else if (asciiVal >= 32) charRep = ((char)asciiVal).ToString();
                else charRep = cell.Value?.ToString() ?? "(제어문자)";

                lblStatus.Text = $"선택: ASCII {(asciiVal >= 0 ? asciiVal.ToString() : "-")} (0x{(asciiVal >= 0 ? asciiVal.ToString("X2") : "--")}) = '{charRep}' | 더블클릭 또는 우클릭 메뉴로 복사";
            }
            else
            {
                lblStatus.Text = $"선택: {cell.Value?.ToString() ?? string.Empty} | 더블클릭 또는 우클릭 메뉴로 복사";
            }
        }

        /// <summary>
        /// On a right-click inside a cell, selects that cell and makes it CurrentCell so that
        /// CopyCurrentCell copies it, relabels the menu item with the copy text, and shows the menu
        /// at the pointer.
        /// </summary>
        private void DgvAscii_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            try
            {
                var hit = dgvAscii.HitTest(e.X, e.Y);
                if (hit.RowIndex >= 0 && hit.ColumnIndex >= 0)
                {
                    dgvAscii.ClearSelection();
                    dgvAscii.CurrentCell = dgvAscii.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
                    dgvAscii.Rows[hit.RowIndex].Cells[hit.ColumnIndex].Selected = true;

                    try
                    {
                        var cell = dgvAscii.CurrentCell;
                        string t = ResolveCopyText(cell, hit.ColumnIndex);
                        // A preview longer than 20 characters is cut to 20 plus an ellipsis to
                        // keep the menu caption short.
                        if (t != null && t.Length > 20) t = t.Substring(0, 20) + "…";
                        // An empty or null preview leaves the plain "Copy" caption.
                        _miCopy.Text = string.IsNullOrEmpty(t) ? "Copy" : $"Copy '{t}'";
                    }
                    catch { _miCopy.Text = "Copy"; }

                    _cellMenu.Show(dgvAscii, new Point(e.X, e.Y));
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries Clipboard.SetText up to attempts times and sleeps delayMs on the calling thread
        /// after each failure (5 × 50 ms by default), then makes one final try through
        /// SetDataObject. Returns false for null text or when every try fails.
        /// </summary>
        private bool TrySetClipboard(string text, int attempts = 5, int delayMs = 50)
        {
            if (text == null) return false;
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    // UnicodeText 포맷으로 시도
                    Clipboard.SetText(text, TextDataFormat.UnicodeText);
                    return true;
                }
                catch
                {
                    // 클립보드 잠김 또는 다른 프로세스에 의해 차단됨 — 잠시 대기 후 재시도
                    System.Threading.Thread.Sleep(delayMs);
                }
            }

            try
            {
                // 대안: IDataObject를 통해 시도
                Clipboard.SetDataObject(text, true, 5, delayMs);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses the text to copy. Non-char columns copy their displayed value, so a hex cell
        /// copies "41". Char columns with an int Tag copy the real character for codes 32 to 126,
        /// escape text for tab, LF, CR and ESC, "DEL" for 127, and the shown mnemonic for the other
        /// control codes.
        /// </summary>
        private string ResolveCopyText(DataGridViewCell cell, int columnIndex)
        {
            if (cell == null) return string.Empty;
            string text = cell.Value?.ToString() ?? string.Empty;
            if ((columnIndex + 1) % 4 == 0 && cell.Tag is int code)
            {
                // Code 32 copies an actual space here, not the "[space]" shown in the cell.
                if (code >= 32 && code <= 126)
                {
                    text = ((char)code).ToString();
                }
                else
                {
                    switch (code)
                    {
                        // These are two-character backslash escapes: copying code 9 puts a
                        // backslash and a 't' on the clipboard, not a tab.
                        case 9: text = "\\t"; break;
                        case 10: text = "\\n"; break;
                        case 13: text = "\\r"; break;
                        case 27: text = "\\e"; break;
                        case 127: text = "DEL"; break;
                        // Other control codes copy their mnemonic, so code 0 copies "NUL"; the hex
                        // placeholder is used only when the cell has no value.
                        default: text = cell.Value?.ToString() ?? $"<0x{code:X2}>"; break;
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Runs from the Copy menu item and copies CurrentCell, which the right-click handler has
        /// already moved to the clicked cell.
        /// </summary>
        private void CopyCurrentCell()
        {
            try
            {
                var cell = dgvAscii.CurrentCell;
                if (cell == null) return;

                int col = cell.ColumnIndex;
                string text = ResolveCopyText(cell, col);

                bool ok = TrySetClipboard(text, 5, 50);
                if (ok) { lblStatus.Text = $"클립보드에 복사됨: '{text}'"; lblStatus.ForeColor = Color.Green; }
                else { lblStatus.Text = "복사 실패: 클립보드에 접근할 수 없습니다. 다시 시도하세요."; lblStatus.ForeColor = Color.Red; }

                // Each copy starts its own one-shot timer, which stops and disposes itself on its
                // first tick; after overlapping copies, each timer resets the label when it fires.
                var timer = new System.Windows.Forms.Timer();
                timer.Interval = 2000;
                timer.Tick += (s, args) => {
                    lblStatus.ForeColor = SystemColors.ControlText;
                    lblStatus.Text = "셀을 클릭하여 문자를 선택하고, 더블클릭 또는 우클릭 메뉴로 복사할 수 있습니다.";
                    timer.Stop();
                    timer.Dispose();
                };
                timer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Copies the double-clicked cell directly from the event's indices, using the same
        /// resolve-and-retry path and status colours as CopyCurrentCell.
        /// </summary>
        private void DgvAscii_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewCell cell = dgvAscii.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (cell == null) return;

            string text = ResolveCopyText(cell, e.ColumnIndex);
            bool ok = TrySetClipboard(text, 5, 50);
            if (ok) { lblStatus.Text = $"클립보드에 복사됨: '{text}'"; lblStatus.ForeColor = Color.Green; }
            else { lblStatus.Text = "복사 실패: 클립보드에 접근할 수 없습니다. 다시 시도하세요."; lblStatus.ForeColor = Color.Red; }

            var timer = new System.Windows.Forms.Timer();
            timer.Interval = 2000;
            timer.Tick += (s, args) => {
                lblStatus.ForeColor = SystemColors.ControlText;
                lblStatus.Text = "셀을 클릭하여 문자를 선택하고, 더블클릭 또는 우클릭 메뉴로 복사할 수 있습니다.";
                timer.Stop();
                timer.Dispose();
            };
            timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // FormAscCode
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.ControlBox = false;
            this.Name = "FormAscCode";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "ASCII Table";
            this.Load += new System.EventHandler(this.FormAscCode_Load);
            this.ResumeLayout(false);
        }
    }
}
