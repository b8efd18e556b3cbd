using System.Drawing;
using System.Windows.Forms;

namespace SydeFen
{
    /// <summary>Licence dialog: the request text, mail, where the licence is stored, and a serial key to apply.</summary>
    public class FormLicense : Form
    {
        private readonly TextBox _request = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };
        private readonly TextBox _mail = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox _storage = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };
        private readonly TextBox _serial = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox _status = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
        private readonly Button _apply = new Button { Text = "Apply", AutoSize = true };

        public FormLicense()
        {
            Text = "License";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 300);
            MinimizeBox = false;
            // Six rows hold five labelled fields plus the Apply row. Only the first three get
            // fixed heights: 70 px for the multi-line request, 30 for mail and 60 for the
            // multi-line storage box.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, Padding = new Padding(8) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            // TableLayoutPanel fills cells left to right, so each label and its control share one
            // row across the two columns.
            void Row(string label, Control c) { grid.Controls.Add(new Label { Text = label, AutoSize = true }); grid.Controls.Add(c); }
            Row("Request", _request);
            Row("Mail", _mail);
            Row("Storage", _storage);
            Row("Serial key", _serial);
            Row("Status", _status);
            // An empty label fills the first column, so Apply lands in the second column under the
            // fields.
            grid.Controls.Add(new Label());
            grid.Controls.Add(_apply);
            Controls.Add(grid);
            RequestFormText = "Request code: " + LicenseManager.GetRequestCode() + "\r\nSend it by mail to obtain a serial key for this PC.";
            LicenseValueText = LicenseManager.GetLicenseStorageDisplay();
            _apply.Click += (s, e) =>
            {
                // The returned status is shown whether or not registration succeeded. Green marks
                // success and red marks failure.
                bool ok = LicenseManager.TryRegisterSerialKey(_serial.Text, out string status);
                KeyStatusText = status;
                _status.ForeColor = ok ? Color.DarkGreen : Color.Firebrick;
                _status.BackColor = ok ? Color.Honeydew : Color.MistyRose;
                // Storage is read again after applying, because a successful registration can
                // change what is stored.
                LicenseValueText = LicenseManager.GetLicenseStorageDisplay();
            };
        }

        public string KeyStatusText { get => _status.Text; set => _status.Text = value ?? string.Empty; }
        public string LicenseValueText { get => _storage.Text; set => _storage.Text = value ?? string.Empty; }
        public string MailText { get => _mail.Text; set => _mail.Text = value ?? string.Empty; }
        public string RequestFormText { get => _request.Text; set => _request.Text = value ?? string.Empty; }
        public Color KeyStatusForeColor => _status.ForeColor;
        public Color KeyStatusBackColor => _status.BackColor;
    }
}
