/*
 * Shows codes 0 to 127 in a read-only grid of four side-by-side blocks, each giving decimal, hex,
 * octal and a character label, and lets the user copy a cell by double-clicking it or through a
 * right-click menu. The constructor builds the controls in Init and then fills the grid in
 * InitializeAsciiTable, which needs the grid that Init creates. Single clicks only update the
 * status label. Copying goes through ResolveCopyText, which turns a cell into text, and then
 * TrySetClipboard, which retries when the clipboard call fails. After each copy attempt, a
 * two-second timer restores the label's default hint and colour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SydeFen.FormMainTools
{
    public class FormAscCode : Form
    {
        private System.Windows.Forms.DataGridView dgvAscii;
        private System.Windows.Forms.Label lblStatus;
        /// <summary>
        /// One shared menu attached to the grid; DgvAscii_MouseDown shows it by hand and rewrites
        /// _miCopy's caption each time, so the caption reflects the last right-clicked cell.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip _cellMenu;
        private System.Windows.Forms.ToolStripMenuItem _miCopy;
        private System.ComponentModel.IContainer components = null;

        public FormAscCode()
        {
            // Init must run first, since InitializeAsciiTable sets ColumnCount and RowCount on the
            // grid that Init creates; in the other order dgvAscii would still be null.
            Init();
            InitializeAsciiTable();
            Load += FormAscCode_Load;
        }

        private void FormAscCode_Load(object sender, EventArgs e)
        {
        }

        private void Init()
        {
            dgvAscii = new System.Windows.Forms.DataGridView();
            lblStatus = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)this.dgvAscii).BeginInit();
            // Layout is suspended and the grid's BeginInit is called so the property changes below
            // take effect together at EndInit and ResumeLayout at the end of this method.
            this.SuspendLayout();

            // DGV Settings
            this.dgvAscii.AllowUserToAddRows = false;
            this.dgvAscii.AllowUserToDeleteRows = false;
            this.dgvAscii.AllowUserToResizeRows = false;
            this.dgvAscii.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvAscii.Dock = DockStyle.Fill;
            this.dgvAscii.Location = new System.Drawing.Point(0, 0);
            // Only one cell can be selected at a time, so CurrentCell is the single cell that a
            // menu copy acts on.
            this.dgvAscii.MultiSelect = false;
            this.dgvAscii.Name = "dgvAscii";
            this.dgvAscii.ReadOnly = true;
            this.dgvAscii.RowHeadersVisible = false;
            this.dgvAscii.SelectionMode = DataGridViewSelectionMode.CellSelect;
            this.dgvAscii.Size = new System.Drawing.Size(900, 500);
            this.dgvAscii.TabIndex = 0;
            this.dgvAscii.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.DgvAscii_CellClick);
            this.dgvAscii.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.DgvAscii_CellDoubleClick);
            // MouseDown is handled so the right-clicked cell becomes current before the menu
            // appears.
            this.dgvAscii.MouseDown += new System.Windows.Forms.MouseEventHandler(this.DgvAscii_MouseDown);

            // ContextMenu for copying
            _cellMenu = new System.Windows.Forms.ContextMenuStrip();
            _miCopy = new System.Windows.Forms.ToolStripMenuItem("Copy");
            // The menu item copies whatever CurrentCell is when it is clicked, which MouseDown has
            // set to the cell under the pointer.
            _miCopy.Click += (s, e) => CopyCurrentCell();
            _cellMenu.Items.Add(_miCopy);
            this.dgvAscii.ContextMenuStrip = _cellMenu;

            // Label Settings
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

            // Form Settings
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(900, 525);
            // The fill-docked grid is added before the bottom-docked label; WinForms docks the
            // later-added control first, so the label takes the bottom strip and the grid fills
            // what remains.
            this.Controls.Add(this.dgvAscii);
            this.Controls.Add(this.lblStatus);
            this.Name = "FormAscCode";
            this.Text = "ASCII Table";
            this.StartPosition = FormStartPosition.CenterScreen;

            ((System.ComponentModel.ISupportInitialize)this.dgvAscii).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Lays out the 128 codes column-major: row r of block g holds code r + 32*g, so the blocks
        /// cover 0–31, 32–63, 64–95 and 96–127. Each block spans four columns starting at 4*g, with
        /// the character label in column 4*g+3.
        /// </summary>
        private void InitializeAsciiTable()
        {
            // 4열(Dec, Hex, Oct, Char) * 4묶음 = 16열 구성, 0~127(총 128개) / 4 = 32행
            dgvAscii.ColumnCount = 16;
            dgvAscii.RowCount = 32;

            string[] headers = { "Dec", "Hex", "Oct", "Char", "Dec", "Hex", "Oct", "Char",
                                "Dec", "Hex", "Oct", "Char", "Dec", "Hex", "Oct", "Char" };

            // 헤더 및 열 너비 설정
            for (int i = 0; i < 16; i++)
            {
                dgvAscii.Columns[i].HeaderText = headers[i];
                dgvAscii.Columns[i].Width = 55;
                dgvAscii.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                dgvAscii.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
            }

            // 데이터 채우기
            for (int r = 0; r < 32; r++)
            {
                for (int group = 0; group < 4; group++)
                {
                    // Example: row 1, group 2 gives 1 + 64 = 65, written to columns 8–11 as 65,
                    // 41, 101 and A.
                    int asciiVal = r + (group * 32);
                    int colBase = group * 4;

                    dgvAscii.Rows[r].Cells[colBase].Value = asciiVal; // Dec
                    // Format "X" has no padding, so 10 shows as A rather than 0A; the status bar
                    // later uses X2.
                    dgvAscii.Rows[r].Cells[colBase + 1].Value = asciiVal.ToString("X"); // Hex
                    dgvAscii.Rows[r].Cells[colBase + 2].Value = Convert.ToString(asciiVal, 8); // Oct

                    // 제어문자 매핑 (0 ~ 31, 127)
                    if (asciiVal < 32) // 0~31: 제어 문자
                    {
                        // The array index equals the code, so controls[asciiVal] is in range only
                        // inside this asciiVal < 32 branch.
                        string[] controls = { "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI",
                                              "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US" };
                        dgvAscii.Rows[r].Cells[colBase + 3].Value = controls[asciiVal];
                        dgvAscii.Rows[r].Cells[colBase + 3].Style.ForeColor = Color.Gray;
                    }
                    else if (asciiVal == 32) // 32: 공백
                    {
                        dgvAscii.Rows[r].Cells[colBase + 3].Value = "[space]";
                        dgvAscii.Rows[r].Cells[colBase + 3].Style.ForeColor = Color.Gray;
                    }
                    else if (asciiVal == 127) // 127: DEL
                    {
                        dgvAscii.Rows[r].Cells[colBase + 3].Value = "DEL";
                        dgvAscii.Rows[r].Cells[colBase + 3].Style.ForeColor = Color.Gray;
                    }
                    else // 33 ~ 126: 일반 표시 문자
                    {
                        // Codes 33–126 show the character itself in bold; the grey branches above
                        // mark cells whose label is a name rather than a glyph.
                        dgvAscii.Rows[r].Cells[colBase + 3].Value = ((char)asciiVal).ToString();
                        dgvAscii.Rows[r].Cells[colBase + 3].Style.Font = new System.Drawing.Font("Segoe UI", 9.0F, FontStyle.Bold);
                    }

                    // Tag에 원래의 정수값을 저장 (Char 열 클릭 시 사용)
                    dgvAscii.Rows[r].Cells[colBase + 3].Tag = asciiVal;
                }

                // 행 높이 조절 감각 향상
                dgvAscii.Rows[r].Height = 25;
            }

            // 구분선 배경 색상 처리 (Char 열들 약간 강조)
            for (int i = 3; i < 16; i += 4)
            {
                // Starting at 3 and stepping by 4 hits columns 3, 7, 11 and 15, the Char column of
                // each block.
                dgvAscii.Columns[i].DefaultCellStyle.BackColor = Color.LightYellow;
            }
        }

        /// <summary>
        /// Only writes the status label; nothing is copied on a single click. Header clicks arrive
        /// with index -1 and are ignored.
        /// </summary>
        private void DgvAscii_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            var cell = dgvAscii.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (cell == null) return;
            // If clicked on Char column, show the character and its code in the status bar
            if ((e.ColumnIndex + 1) % 4 == 0)
            {
                // The condition (ColumnIndex+1) % 4 == 0 selects columns 3, 7, 11 and 15. A cell
                // without an int Tag yields -1, which prints '-' and '--' in place of the code.
                int intVal = (cell.Tag is int) ? (int)cell.Tag : -1;
                string charText;
                // For -1 and 127 the cell label is shown; 32–126 show the real character, so 32
                // appears as an actual space rather than the [space] label; 0–31 show the control
                // name stored in the cell.
                if (intVal < 0 || intVal == 127) charText = cell.Value?.ToString() ?? string.Empty;
                else if (intVal >= 32) charText = ((char)intVal).ToString();
                else charText = cell.Value?.ToString() ?? "(제어문자)";

                string char_ = charText;
                // X2 pads to two digits, so 10 appears as 0x0A.
                lblStatus.Text = "선택: ASCII " + (intVal>=0?intVal.ToString():"-") + " (0x" + (intVal>=0?intVal.ToString("X2"):"--") + ") = '" + char_ + "' | 더블클릭 또는 우클릭 메뉴로 복사";
                return;
            }

            // 일반 클릭: 셀 내용과 타입을 상태창에 표시만 함 (자동 복사하지 않음)
            lblStatus.Text = "선택: " + (cell.Value?.ToString() ?? string.Empty) + " | 더블클릭 또는 우클릭 메뉴로 복사";
        }

        /// <summary>
        /// Acts only on the right button: it moves the selection and CurrentCell to the cell under
        /// the pointer before showing the menu, so CopyCurrentCell copies that cell. Hits on
        /// headers or empty area (index -1) show nothing from here, and any exception is swallowed.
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

                    // 컨텍스트 메뉴 항목의 텍스트를 현재 셀 값으로 갱신
                    try
                    {
                        var cell = dgvAscii.CurrentCell;
                        string valueText = ResolveCopyText(cell, hit.ColumnIndex);
                        // The caption preview is cut to 20 characters plus an ellipsis; an empty
                        // result leaves the plain 'Copy' caption.
                        if (valueText != null && valueText.Length > 20) valueText = valueText.Substring(0, 20) + "\u2026";
                        _miCopy.Text = string.IsNullOrEmpty(valueText) ? "Copy" : "Copy '" + valueText + "'";
                    }
                    catch { _miCopy.Text = "Copy"; }

                    // The point is relative to the grid, so the menu opens at the pointer.
                    _cellMenu.Show(dgvAscii, new Point(e.X, e.Y));
                }
            }
            catch { }
        }

        // 클립보드 설정 시 간단한 재시도 로직 포함(다른 앱이 잠시 점유할 수 있음)
        private bool TrySetClipboard(string text, int attempts = 5, int delayMs = 50)
        {
            // Null returns false before any clipboard call is made.
            if (text == null) return false;
            // Makes up to the given number of SetText tries, sleeping delayMs on the UI thread
            // after each failure; with the defaults 5 and 50 this can block for 250 ms before the
            // fallback.
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    Clipboard.SetText(text, TextDataFormat.UnicodeText);
                    return true;
                }
                catch
                {
                    // 잠시 대기 후 재시도
                    System.Threading.Thread.Sleep(delayMs);
                }
            }

            // 마지막 시도: Clipboard.SetDataObject 사용 (다른 형식으로 강제)
            try
            {
                // The fallback passes copy=true so the data stays after the app exits, and lets
                // SetDataObject make its own 5 retries, delayMs apart.
                Clipboard.SetDataObject(text, true, 5, delayMs);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 셀에서 복사할 문자열 추출(정수 Tag 또는 일반 텍스트)
        private string ResolveCopyText(System.Windows.Forms.DataGridViewCell cell, int columnIndex)
        {
            // A null cell gives an empty string, which MouseDown turns into the plain 'Copy'
            // caption.
            if (cell == null) return string.Empty;
            string s = cell.Value?.ToString() ?? string.Empty;
            // Non-Char columns and untagged cells copy their displayed value, so a Hex cell for 65
            // copies 41.
            if ((columnIndex + 1) % 4 == 0 && cell.Tag is int)
            {
                int val = (int)cell.Tag;
                // Codes 32–126 copy the character itself, so code 32 copies a real space rather
                // than the '[space]' label.
                if (val >= 32 && val <= 126)
                {
                    s = ((char)val).ToString();
                }
                else
                {
                    // 제어문자/특수문자는 문자 자체를 복사하지 않음: 안전한 표기로 대체
                    switch (val)
                    {
                        // Tab, line feed, carriage return and ESC become two-character escape text
                        // such as \t instead of the control byte; other codes fall back to the
                        // cell label, so 0 copies NUL.
                        case 9: s = "\\t"; break;
                        case 10: s = "\\n"; break;
                        case 13: s = "\\r"; break;
                        case 27: s = "\\e"; break; // ESC as backslash-e
                        case 127: s = "DEL"; break;
                        // The <0x..> form is used only when the cell has no value.
                        default: s = cell.Value?.ToString() ?? string.Format("<0x{0:X2}>", val); break;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Target of the Copy menu item; copies CurrentCell using that cell's own ColumnIndex, then
        /// reports the result in the status label in green or red.
        /// </summary>
        private void CopyCurrentCell()
        {
            try
            {
                var cell = dgvAscii.CurrentCell;
                if (cell == null) return;

                int columnIndex = cell.ColumnIndex;
                string valueToCopy = ResolveCopyText(cell, columnIndex);

                bool ok = TrySetClipboard(valueToCopy, attempts: 5, delayMs: 50);
                if (ok)
                {
                    lblStatus.Text = "클립보드에 복사됨: '" + valueToCopy + "'";
                    lblStatus.ForeColor = Color.Green;
                }
                else
                {
                    lblStatus.Text = "복사 실패: 클립보드에 접근할 수 없습니다. 다시 시도하세요.";
                    lblStatus.ForeColor = Color.Red;
                }

                // Each copy starts a new two-second one-shot timer that restores the hint text and
                // colour and then disposes itself; when copies follow in quick succession, each
                // gets its own timer and the earliest to fire resets the label.
                var timer = new System.Windows.Forms.Timer();
                timer.Interval = 2000;
                timer.Tick += (s, args) =>
                {
                    lblStatus.ForeColor = SystemColors.ControlText;
                    lblStatus.Text = "셀을 클릭하여 문자를 선택하고, 더블클릭 또는 우클릭 메뉴로 복사할 수 있습니다.";
                    timer.Stop();
                    timer.Dispose();
                };
                timer.Start();
            }
            catch { }
        }

        // 더블 클릭 시에도 복사(두 동작 모두 사용 가능)
        private void DgvAscii_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Follows the same copy flow as CopyCurrentCell, but for the double-clicked cell and
            // using the event's column index.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            var cell = dgvAscii.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (cell == null) return;

            string valueToCopy = ResolveCopyText(cell, e.ColumnIndex);

            bool ok = TrySetClipboard(valueToCopy, attempts: 5, delayMs: 50);
            if (ok)
            {
                lblStatus.Text = "클립보드에 복사됨: '" + valueToCopy + "'";
                lblStatus.ForeColor = Color.Green;
            }
            else
            {
                lblStatus.Text = "복사 실패: 클립보드에 접근할 수 없습니다. 다시 시도하세요.";
                lblStatus.ForeColor = Color.Red;
            }

            var timer = new System.Windows.Forms.Timer();
            timer.Interval = 2000;
            timer.Tick += (s, args) =>
            {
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
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 562);
            this.ControlBox = false;
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "FormAscCode";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "ASCII Table";
            this.Load += new System.EventHandler(this.FormAscCode_Load);
            this.ResumeLayout(false);

        }
    }
}
