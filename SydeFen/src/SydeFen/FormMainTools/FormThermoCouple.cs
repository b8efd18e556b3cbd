using System;
using System.Globalization;
using System.Windows.Forms;

namespace SydeFen.FormMainTools
{
    /// <summary>
    /// Thermocouple table: pick the type (K, J, T) and see the EMF against temperature over the
    /// type's range, one row per 10 °C.
    /// </summary>
    public class FormThermoCouple : Form
    {
        private const int StepC = 10;
        private System.Windows.Forms.ComboBox comboBoxType;
        private System.Windows.Forms.DataGridView dgvTable;
        private System.Windows.Forms.Label lblStatus;
        private System.ComponentModel.IContainer components = null;
        private string _language = "en-US";

        public FormThermoCouple()
        {
            InitializeComponent();
            try
            {
                // Any failure while loading options is swallowed, so SetLanguage is skipped and
                // the title and the "°C"/"mV" headers from InitializeComponent stay.
                var opts = SydeFen.Config.AppOptionsStore.LoadOrDefault(null);
                SetLanguage(opts?.Language ?? "en-US");
            }
            catch { }
            // Setting the index raises SelectedIndexChanged and so fills the table. The FillTable
            // inside SetLanguage above returned early because nothing was selected yet.
            comboBoxType.SelectedIndex = 0;
        }

        private void InitializeComponent()
        {
            comboBoxType = new System.Windows.Forms.ComboBox();
            dgvTable = new System.Windows.Forms.DataGridView();
            lblStatus = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)this.dgvTable).BeginInit();
            this.SuspendLayout();

            this.comboBoxType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxType.Dock = DockStyle.Top;
            this.comboBoxType.Items.AddRange(new object[] { TcType.K, TcType.J, TcType.T });
            this.comboBoxType.Name = "comboBoxType";
            this.comboBoxType.SelectedIndexChanged += (s, e) => FillTable();

            this.dgvTable.AllowUserToAddRows = false;
            this.dgvTable.AllowUserToDeleteRows = false;
            this.dgvTable.ReadOnly = true;
            this.dgvTable.RowHeadersVisible = false;
            this.dgvTable.Dock = DockStyle.Fill;
            this.dgvTable.Name = "dgvTable";
            this.dgvTable.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvTable.Columns.Add("colTemp", "°C");
            this.dgvTable.Columns.Add("colEmf", "mV");

            this.lblStatus.Dock = DockStyle.Bottom;
            this.lblStatus.Name = "lblStatus";

            this.ClientSize = new System.Drawing.Size(420, 600);
            this.Controls.Add(this.dgvTable);
            this.Controls.Add(this.comboBoxType);
            this.Controls.Add(this.lblStatus);
            this.Name = "FormThermoCouple";
            this.Text = "Thermocouple Table";
            ((System.ComponentModel.ISupportInitialize)this.dgvTable).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>Rows of the picked type from the bottom to the top of its range (Thermo.IsInRange).</summary>
        private void FillTable()
        {
            // Returns without touching the grid while no item is selected.
            if (!(comboBoxType.SelectedItem is TcType type)) return;
            dgvTable.Rows.Clear();
            // Walks up one degree at a time to the lowest in-range temperature: -270 for K and T,
            // -210 for J.
            int start = -300;
            while (!Thermo.IsInRange(type, start)) start++;
            int count = 0;
            // Steps to the next multiple of StepC, so only the first row may be off the grid. For
            // example -215 goes to floor(-21.5)*10+10 = -210. The last row is the highest multiple
            // of 10 in range, so K stops at 1370 and 1372 is not listed.
            for (int t = start; Thermo.IsInRange(type, t); t = (int)Math.Floor(t / (double)StepC) * StepC + StepC)
            {
                // EMF returns µV; dividing by 1000 shows mV with three decimals, invariant
                // culture.
                dgvTable.Rows.Add(t.ToString(CultureInfo.InvariantCulture), (Thermo.EMF(type, t) / 1000.0).ToString("0.000", CultureInfo.InvariantCulture));
                count++;
            }
            lblStatus.Text = _language.StartsWith("ko", StringComparison.OrdinalIgnoreCase)
                ? $"{type} 타입: {count}행 (EMF mV, 기준접점 0 °C)"
                : $"Type {type}: {count} rows (EMF in mV, reference junction 0 °C)";
        }

        public void SetLanguage(string culture)
        {
            // Null or empty falls back to en-US. Any culture starting with "ko" selects the Korean
            // texts.
            _language = string.IsNullOrEmpty(culture) ? "en-US" : culture;
            bool ko = _language.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
            this.Text = ko ? "열전대 표" : "Thermocouple Table";
            dgvTable.Columns[0].HeaderText = ko ? "온도 (°C)" : "Temperature (°C)";
            dgvTable.Columns[1].HeaderText = "EMF (mV)";
            // Refilled so the status line follows the new language.
            FillTable();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
