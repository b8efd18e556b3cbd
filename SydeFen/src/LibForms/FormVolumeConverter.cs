/*
 * Converts a volume typed in the number box from one unit to another by scaling it to cubic meters
 * and back. The value box and both unit lists each call ConvertNow when they change, and
 * ConvertNow writes the result twice: once with thousands separators for display, and once without
 * them for copying. The copy menu on the result box puts the ungrouped string on the clipboard.
 * The constructor's order matters, because the menu and unit setup use controls that only exist
 * after InitializeComponent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace LibForms
{
    public class FormVolumeConverter : Form
    {
        private ContextMenuStrip _resultContextMenu;
        /// <summary>
        /// Holds the last result without thousands separators so a copied value can be parsed back
        /// as a number; it is set to empty when a conversion throws.
        /// </summary>
        private string _resultPlainText = string.Empty;

        private Label labelValue;
        private NumericUpDown numericUpDownValue;
        private ComboBox comboBoxFrom;
        private Label labelFrom;
        private ComboBox comboBoxTo;
        private Label labelTo;
        private TextBox textBoxResult;
        private Label labelResult;

        /// <summary>
        /// Maps each unit to the number of cubic meters in one of that unit. The keys must match
        /// the strings added to the combo boxes, and lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, double> _toCubicMeter = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "m³", 1.0 },
            { "L", 0.001 },
            { "mL", 0.000001 },
            { "cm³", 0.000001 },
            { "in³", 0.000016387064 },
            { "ft³", 0.028316846592 },
            { "gal(US)", 0.003785411784 },
            { "qt(US)", 0.000946352946 }
        };

        private IContainer components = null;

        public FormVolumeConverter()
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
            this.textBoxResult.ContextMenuStrip = _resultContextMenu;
        }

        private void ResultCopyMenu_Click(object sender, EventArgs e)
        {
            try
            {
                string value = _resultPlainText;
                if (string.IsNullOrWhiteSpace(value))
                {
                    // Falls back to the displayed text, removing the grouping commas, when no
                    // plain result has been stored.
                    value = (this.textBoxResult.Text ?? string.Empty).Replace(",", string.Empty);
                }
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // Any clipboard failure is caught by the empty catch below, so a Copy click
                    // never raises.
                    Clipboard.SetText(value);
                }
            }
            catch
            {
            }
        }

        private void InitializeUnits()
        {
            string[] units = { "m³", "L", "mL", "cm³", "in³", "ft³", "gal(US)", "qt(US)" };
            this.comboBoxFrom.Items.AddRange(units);
            this.comboBoxTo.Items.AddRange(units);
            // Setting this raises SelectedIndexChanged, but ConvertNow returns early because the
            // To list has no selection yet.
            this.comboBoxFrom.SelectedItem = "L";
            this.comboBoxTo.SelectedItem = "gal(US)";
            this.numericUpDownValue.Value = 1;
            // Runs the conversion explicitly so the default 1 L to gal(US) result is shown when
            // the form opens.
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
                string fromUnit = this.comboBoxFrom.SelectedItem as string;
                string toUnit = this.comboBoxTo.SelectedItem as string;
                // Returning here leaves the previous result on screen.
                if (string.IsNullOrWhiteSpace(fromUnit) || string.IsNullOrWhiteSpace(toUnit))
                {
                    return;
                }
                if (!_toCubicMeter.ContainsKey(fromUnit) || !_toCubicMeter.ContainsKey(toUnit))
                {
                    return;
                }

                double input = (double)this.numericUpDownValue.Value;
                // Example: 1 L gives 1 × 0.001 = 0.001 m³, and 0.001 / 0.003785411784 ≈
                // 0.2641720524 gal(US).
                double volumeM3 = input * _toCubicMeter[fromUnit];
                double output = volumeM3 / _toCubicMeter[toUnit];
                // Uses at most twelve decimals and drops trailing zeros. The invariant culture
                // keeps '.' as the decimal point, so the comma stripping in the copy handler only
                // removes grouping separators.
                this._resultPlainText = output.ToString("0.############", CultureInfo.InvariantCulture);
                this.textBoxResult.Text = output.ToString("#,0.############", CultureInfo.InvariantCulture);
            }
            catch
            {
                this._resultPlainText = string.Empty;
                this.textBoxResult.Text = string.Empty;
            }
        }

        #region 框架生成代码

        private void InitializeComponent()
        {
            this.labelValue = new Label();
            this.numericUpDownValue = new NumericUpDown();
            this.comboBoxFrom = new ComboBox();
            this.labelFrom = new Label();
            this.comboBoxTo = new ComboBox();
            this.labelTo = new Label();
            this.textBoxResult = new TextBox();
            this.labelResult = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownValue)).BeginInit();
            this.SuspendLayout();
            // 
            // labelValue
            // 
            this.labelValue.AutoSize = true;
            this.labelValue.Location = new System.Drawing.Point(21, 20);
            this.labelValue.Name = "labelValue";
            this.labelValue.Size = new System.Drawing.Size(39, 17);
            this.labelValue.TabIndex = 0;
            this.labelValue.Text = "Value";
            // 
            // numericUpDownValue
            // 
            this.numericUpDownValue.DecimalPlaces = 4;
            this.numericUpDownValue.Location = new System.Drawing.Point(24, 40);
            this.numericUpDownValue.Maximum = new decimal(new int[] { 1000000000, 0, 0, 0 });
            this.numericUpDownValue.Minimum = new decimal(new int[] { 1000000000, 0, 0, -2147483648 });
            this.numericUpDownValue.Name = "numericUpDownValue";
            this.numericUpDownValue.Size = new System.Drawing.Size(180, 25);
            this.numericUpDownValue.TabIndex = 1;
            this.numericUpDownValue.ValueChanged += new System.EventHandler(this.numericUpDownValue_ValueChanged);
            // 
            // comboBoxFrom
            // 
            this.comboBoxFrom.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxFrom.FormattingEnabled = true;
            this.comboBoxFrom.Location = new System.Drawing.Point(24, 104);
            this.comboBoxFrom.Name = "comboBoxFrom";
            this.comboBoxFrom.Size = new System.Drawing.Size(180, 25);
            this.comboBoxFrom.TabIndex = 2;
            this.comboBoxFrom.SelectedIndexChanged += new System.EventHandler(this.comboBoxFrom_SelectedIndexChanged);
            // 
            // labelFrom
            // 
            this.labelFrom.AutoSize = true;
            this.labelFrom.Location = new System.Drawing.Point(21, 84);
            this.labelFrom.Name = "labelFrom";
            this.labelFrom.Size = new System.Drawing.Size(40, 17);
            this.labelFrom.TabIndex = 3;
            this.labelFrom.Text = "From";
            // 
            // comboBoxTo
            // 
            this.comboBoxTo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxTo.FormattingEnabled = true;
            this.comboBoxTo.Location = new System.Drawing.Point(224, 104);
            this.comboBoxTo.Name = "comboBoxTo";
            this.comboBoxTo.Size = new System.Drawing.Size(180, 25);
            this.comboBoxTo.TabIndex = 4;
            this.comboBoxTo.SelectedIndexChanged += new System.EventHandler(this.comboBoxTo_SelectedIndexChanged);
            // 
            // labelTo
            // 
            this.labelTo.AutoSize = true;
            this.labelTo.Location = new System.Drawing.Point(221, 84);
            this.labelTo.Name = "labelTo";
            this.labelTo.Size = new System.Drawing.Size(23, 17);
            this.labelTo.TabIndex = 5;
            this.labelTo.Text = "To";
            // 
            // textBoxResult
            // 
            this.textBoxResult.Location = new System.Drawing.Point(24, 168);
            this.textBoxResult.Name = "textBoxResult";
            this.textBoxResult.ReadOnly = true;
            this.textBoxResult.Size = new System.Drawing.Size(380, 25);
            this.textBoxResult.TabIndex = 6;
            // 
            // labelResult
            // 
            this.labelResult.AutoSize = true;
            this.labelResult.Location = new System.Drawing.Point(21, 148);
            this.labelResult.Name = "labelResult";
            this.labelResult.Size = new System.Drawing.Size(44, 17);
            this.labelResult.TabIndex = 7;
            this.labelResult.Text = "Result";
            // 
            // FormVolumeConverter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(433, 224);
            this.Controls.Add(this.labelResult);
            this.Controls.Add(this.textBoxResult);
            this.Controls.Add(this.labelTo);
            this.Controls.Add(this.comboBoxTo);
            this.Controls.Add(this.labelFrom);
            this.Controls.Add(this.comboBoxFrom);
            this.Controls.Add(this.numericUpDownValue);
            this.Controls.Add(this.labelValue);
            this.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.Name = "FormVolumeConverter";
            this.Text = "Volume Converter";
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownValue)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
