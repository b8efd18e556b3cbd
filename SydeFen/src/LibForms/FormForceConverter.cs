/*
 * Converts a force value between seven units by scaling the input to newtons with _toNewton and
 * dividing by the target unit's factor, and recomputes whenever the value or either unit selection
 * changes. The result box shows a grouped number, while _resultPlainText keeps the ungrouped
 * invariant form that the result box's Copy menu puts on the clipboard. The constructor builds the
 * controls before the menu and the units, because filling the units fires conversions that read
 * those controls.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace LibForms
{
    public class FormForceConverter : Form
    {
        private ContextMenuStrip _resultContextMenu;
        /// <summary>
        /// The last result with no thousands separators; ConvertNow empties it when a conversion
        /// throws.
        /// </summary>
        private string _resultPlainText = string.Empty;
        /// <summary>
        /// Each factor is newtons per one unit, looked up case-insensitively. Any unit added to the
        /// combos must also be added here, or ConvertNow returns without updating. Example: 100 N
        /// to kgf = 100 × 1 / 9.80665 ≈ 10.197162129779.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, double> _toNewton = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "N", 1.0 },
            { "kN", 1000.0 },
            { "gf", 0.00980665 },
            { "kgf", 9.80665 },
            { "lbf", 4.4482216152605 },
            { "dyn", 1e-5 },
            { "kip", 4448.2216152605 }
        };
        public FormForceConverter()
        {
            InitializeComponent();
            InitializeResultContextMenu();
            InitializeUnits();
        }
        private void InitializeResultContextMenu()
        {
            _resultContextMenu = new ContextMenuStrip();
            var copyItem = new ToolStripMenuItem("Copy");
            copyItem.Click += ResultCopyMenu_Click;
            _resultContextMenu.Items.Add(copyItem);
            textBoxResult.ContextMenuStrip = _resultContextMenu;
        }
        /// <summary>
        /// Copies the ungrouped result, or else the displayed text with its commas removed;
        /// clipboard exceptions are swallowed without feedback.
        /// </summary>
        private void ResultCopyMenu_Click(object sender, EventArgs e)
        {
            try
            {
                var text = _resultPlainText;
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = (textBoxResult.Text ?? string.Empty).Replace(",", string.Empty);
                }
                if (!string.IsNullOrWhiteSpace(text))
                {
                    Clipboard.SetText(text);
                }
            }
            catch { }
        }
        private void InitializeUnits()
        {
            string[] units = new string[] { "N", "kN", "gf", "kgf", "lbf", "dyn", "kip" };
            comboBoxFrom.Items.AddRange(units);
            comboBoxTo.Items.AddRange(units);
            // Each assignment raises its change event and calls ConvertNow; the call made while
            // comboBoxTo is still empty returns early.
            comboBoxFrom.SelectedItem = "N";
            comboBoxTo.SelectedItem = "kgf";
            numericUpDownValue.Value = 100m;
            ConvertNow();
        }
        private void comboBoxFrom_SelectedIndexChanged(object sender, EventArgs e)
        {
            ConvertNow();
        }
        private void comboBoxTo_SelectedIndexChanged(object sender, EventArgs e)
        {
            ConvertNow();
        }
        private void numericUpDownValue_ValueChanged(object sender, EventArgs e)
        {
            ConvertNow();
        }
        private void ConvertNow()
        {
            try
            {
                var from = comboBoxFrom.SelectedItem as string;
                var to = comboBoxTo.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
                    return;
                if (!_toNewton.ContainsKey(from) || !_toNewton.ContainsKey(to))
                    return;
                // The value arrives as decimal, bounded to ±1e9 with 4 decimals by the
                // NumericUpDown, and is converted to double for the arithmetic.
                double input = (double)numericUpDownValue.Value;
                double newtons = input * _toNewton[from];
                double result = newtons / _toNewton[to];
                // Rounds to at most 12 fractional digits, so 1 dyn to kip (≈ 2.248e-9) becomes
                // 0.000000002248, and anything below 5e-13 becomes 0.
                _resultPlainText = result.ToString("0.############", CultureInfo.InvariantCulture);
                // Adds comma grouping with a period decimal point regardless of the user's
                // culture; the copy handler falls back to stripping these commas when the plain
                // text is empty.
                textBoxResult.Text = result.ToString("#,0.############", CultureInfo.InvariantCulture);
            }
            catch
            {
                _resultPlainText = string.Empty;
                textBoxResult.Text = string.Empty;
            }
        }

        // Windows Form Designer generated code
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
            labelValue = new Label();
            numericUpDownValue = new NumericUpDown();
            comboBoxFrom = new ComboBox();
            labelFrom = new Label();
            comboBoxTo = new ComboBox();
            labelTo = new Label();
            textBoxResult = new TextBox();
            labelResult = new Label();
            ((System.ComponentModel.ISupportInitialize)numericUpDownValue).BeginInit();
            SuspendLayout();
            // 
            // labelValue
            // 
            labelValue.AutoSize = true;
            labelValue.Location = new System.Drawing.Point(21, 20);
            labelValue.Name = "labelValue";
            labelValue.Size = new System.Drawing.Size(39, 17);
            labelValue.TabIndex = 0;
            labelValue.Text = "Value";
            // 
            // numericUpDownValue
            // 
            numericUpDownValue.DecimalPlaces = 4;
            numericUpDownValue.Location = new System.Drawing.Point(24, 40);
            numericUpDownValue.Maximum = new decimal(new int[] { 1000000000, 0, 0, 0 });
            numericUpDownValue.Minimum = new decimal(new int[] { 1000000000, 0, 0, int.MinValue });
            numericUpDownValue.Name = "numericUpDownValue";
            numericUpDownValue.Size = new System.Drawing.Size(180, 25);
            numericUpDownValue.TabIndex = 1;
            numericUpDownValue.ValueChanged += numericUpDownValue_ValueChanged;
            // 
            // comboBoxFrom
            // 
            comboBoxFrom.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxFrom.FormattingEnabled = true;
            comboBoxFrom.Location = new System.Drawing.Point(24, 104);
            comboBoxFrom.Name = "comboBoxFrom";
            comboBoxFrom.Size = new System.Drawing.Size(180, 25);
            comboBoxFrom.TabIndex = 2;
            comboBoxFrom.SelectedIndexChanged += comboBoxFrom_SelectedIndexChanged;
            // 
            // labelFrom
            // 
            labelFrom.AutoSize = true;
            labelFrom.Location = new System.Drawing.Point(21, 84);
            labelFrom.Name = "labelFrom";
            labelFrom.Size = new System.Drawing.Size(40, 17);
            labelFrom.TabIndex = 3;
            labelFrom.Text = "From";
            // 
            // comboBoxTo
            // 
            comboBoxTo.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxTo.FormattingEnabled = true;
            comboBoxTo.Location = new System.Drawing.Point(224, 104);
            comboBoxTo.Name = "comboBoxTo";
            comboBoxTo.Size = new System.Drawing.Size(180, 25);
            comboBoxTo.TabIndex = 4;
            comboBoxTo.SelectedIndexChanged += comboBoxTo_SelectedIndexChanged;
            // 
            // labelTo
            // 
            labelTo.AutoSize = true;
            labelTo.Location = new System.Drawing.Point(221, 84);
            labelTo.Name = "labelTo";
            labelTo.Size = new System.Drawing.Size(23, 17);
            labelTo.TabIndex = 5;
            labelTo.Text = "To";
            // 
            // textBoxResult
            // 
            textBoxResult.Location = new System.Drawing.Point(24, 168);
            textBoxResult.Name = "textBoxResult";
            textBoxResult.ReadOnly = true;
            textBoxResult.Size = new System.Drawing.Size(380, 25);
            textBoxResult.TabIndex = 6;
            // 
            // labelResult
            // 
            labelResult.AutoSize = true;
            labelResult.Location = new System.Drawing.Point(21, 148);
            labelResult.Name = "labelResult";
            labelResult.Size = new System.Drawing.Size(44, 17);
            labelResult.TabIndex = 7;
            labelResult.Text = "Result";
            // 
            // FormForceConverter
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(433, 224);
            Controls.Add(labelResult);
            Controls.Add(textBoxResult);
            Controls.Add(labelTo);
            Controls.Add(comboBoxTo);
            Controls.Add(labelFrom);
            Controls.Add(comboBoxFrom);
            Controls.Add(numericUpDownValue);
            Controls.Add(labelValue);
            Font = new System.Drawing.Font("Segoe UI", 10F);
            Name = "FormForceConverter";
            Text = "Force Converter";
            ((System.ComponentModel.ISupportInitialize)numericUpDownValue).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private System.ComponentModel.IContainer components = null;
        private Label labelValue;
        private NumericUpDown numericUpDownValue;
        private ComboBox comboBoxFrom;
        private Label labelFrom;
        private ComboBox comboBoxTo;
        private Label labelTo;
        private TextBox textBoxResult;
        private Label labelResult;
    }
}
