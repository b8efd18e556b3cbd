/*
 * Converts an energy value between eight units by scaling the input to joules with _toJoule and
 * dividing by the target unit's factor. It recomputes whenever the value box or either unit combo
 * changes. Each result is kept twice: as a grouped string in the result box and as an ungrouped
 * invariant string that the result box's Copy menu puts on the clipboard. The constructor creates
 * the controls before the menu and the units, because InitializeUnits triggers conversions that
 * read those controls.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace LibForms
{
    public class FormEnergyConverter : Form
    {
        private ContextMenuStrip _resultContextMenu;
        /// <summary>
        /// Holds the last result without thousands separators; ConvertNow clears it when a
        /// conversion throws.
        /// </summary>
        private string _resultPlainText = string.Empty;
        /// <summary>
        /// Each factor is joules per one unit, and keys are matched case-insensitively. A combo
        /// item with no key here makes ConvertNow return and leave the previous result. Example: 1
        /// kWh to kJ = 1 × 3600000 / 1000 = 3600.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, double> _toJoule = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "J", 1.0 },
            { "kJ", 1000.0 },
            { "cal", 4.184 },
            { "kcal", 4184.0 },
            { "Wh", 3600.0 },
            { "kWh", 3600000.0 },
            { "BTU", 1055.05585262 },
            { "eV", 1.602176634e-19 }
        };
        public FormEnergyConverter()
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
        /// Prefers the plain text and falls back to the displayed text with its commas stripped;
        /// any exception from the clipboard is swallowed, so a failed copy shows nothing.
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
            string[] units = new string[] { "J", "kJ", "cal", "kcal", "Wh", "kWh", "BTU", "eV" };
            comboBoxFrom.Items.AddRange(units);
            comboBoxTo.Items.AddRange(units);
            // Each of these assignments raises its change event and so reruns ConvertNow; the
            // first of these calls returns early because comboBoxTo has no selection yet.
            comboBoxFrom.SelectedItem = "kWh";
            comboBoxTo.SelectedItem = "kJ";
            numericUpDownValue.Value = 1m;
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
                if (!_toJoule.ContainsKey(from) || !_toJoule.ContainsKey(to))
                    return;
                // The input is limited to ±1e9 with 4 decimals by the NumericUpDown settings in
                // InitializeComponent.
                double input = (double)numericUpDownValue.Value;
                double joules = input * _toJoule[from];
                double result = joules / _toJoule[to];
                // Keeps up to 12 fractional digits and drops trailing zeros; smaller magnitudes
                // round away, so 1 eV converted to J shows 0.
                _resultPlainText = result.ToString("0.############", CultureInfo.InvariantCulture);
                // The display adds thousands separators with a period decimal point regardless of
                // the user's culture, so 3600 shows as 3,600.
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
            // FormEnergyConverter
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
            Name = "FormEnergyConverter";
            Text = "Energy Converter";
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
