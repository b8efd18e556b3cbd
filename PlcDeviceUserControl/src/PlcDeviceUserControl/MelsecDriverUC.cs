using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using MelsecMcProtocolLibrary;
using static MelsecMcProtocolLibrary.McProtocol;

namespace PlcDeviceUserControl
{
    public enum MelsecLogLevel { Information, Warning, Error }

    /// <summary>
    /// PLC connection panel: the MelsecPlcRuntime.ConnectAsync fields, Connect / Disconnect,
    /// auto-reconnect and signal simulation. Settings are kept per project folder
    /// (&lt;folder&gt;/config/PlcSettings.xml).
    /// </summary>
    public class MelsecDriverUC : UserControl
    {
        private const string SettingsFileName = "PlcSettings.xml";
        private static readonly string[] IqrOnlyDevices = { "LTS", "LTC", "LTN" };

        private readonly TextBox _ip = new TextBox { Text = "127.0.0.1", Width = 120 };
        private readonly NumericUpDown _port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 5000, Width = 80 };
        private readonly ComboBox _transport = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        private readonly ComboBox _format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        private readonly ComboBox _plcType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        private readonly CheckBox _selectedCardOnly = new CheckBox { Text = "Selected adapter only", AutoSize = true };
        private readonly ComboBox _adapter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        private readonly NumericUpDown _netNo = new NumericUpDown { Minimum = 0, Maximum = 255, Width = 60 };
        /// <summary>
        /// Station No is passed to the driver as the PC number, and 255 matches the library's PcNo
        /// default.
        /// </summary>
        private readonly NumericUpDown _staNo = new NumericUpDown { Minimum = 0, Maximum = 255, Value = 255, Width = 60 };
        private readonly NumericUpDown _timeout = new NumericUpDown { Minimum = 1, Maximum = 60, Value = 3, Width = 60 };
        private readonly CheckBox _autoReconnect = new CheckBox { Text = "Auto reconnect", AutoSize = true };
        private readonly CheckBox _simulation = new CheckBox { Text = "Signal simulation", AutoSize = true };
        private readonly Button _connect = new Button { Text = "Connect", AutoSize = true };
        private readonly Button _disconnect = new Button { Text = "Disconnect", AutoSize = true };
        private readonly Label _status = new Label { AutoSize = true, Text = "Disconnected" };
        private readonly Timer _statusTimer = new Timer { Interval = 500 };
        private string _projectFolder;
        private bool _plcTypeLocked;
        private bool _uiUpdatePaused;

        public MelsecDriverUC()
        {
            _transport.Items.AddRange(new object[] { "TCP", "UDP" });
            _format.Items.AddRange(new object[] { "Binary", "ASCII" });
            // The items are the PlcSeries names, so the runtime's Enum.Parse accepts any
            // selection.
            _plcType.Items.AddRange(GetAvailablePlcTypes());
            _transport.SelectedIndex = 0;
            _format.SelectedIndex = 0;
            _plcType.SelectedIndex = 0;
            // When adapters cannot be listed the list stays empty, and a selected-adapter-only
            // connect then throws.
            try { _adapter.Items.AddRange(NetworkInterface.GetAllNetworkInterfaces().Select(n => (object)n.Name).ToArray()); } catch { }

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, AutoScroll = true };
            void Row(string a, Control ca, string b, Control cb)
            {
                grid.Controls.Add(new Label { Text = a, AutoSize = true, Anchor = AnchorStyles.Left });
                grid.Controls.Add(ca);
                grid.Controls.Add(new Label { Text = b, AutoSize = true, Anchor = AnchorStyles.Left });
                grid.Controls.Add(cb);
            }
            Row("IP", _ip, "Port", _port);
            Row("Transport", _transport, "Format", _format);
            Row("PLC type", _plcType, "Timeout (s)", _timeout);
            Row("Network No", _netNo, "Station No", _staNo);
            grid.Controls.Add(_selectedCardOnly);
            grid.Controls.Add(_adapter);
            grid.Controls.Add(_autoReconnect);
            grid.Controls.Add(_simulation);
            grid.Controls.Add(_connect);
            grid.Controls.Add(_disconnect);
            grid.Controls.Add(_status);
            grid.SetColumnSpan(_status, 2);
            Controls.Add(grid);

            // Connect exceptions are caught inside ConnectFromUiAsync, so this async handler does
            // not fault.
            _connect.Click += async (s, e) => await ConnectFromUiAsync();
            // Passing false also clears the library's reconnect target, so auto-reconnect cannot
            // reopen it.
            _disconnect.Click += async (s, e) => await MelsecPlcRuntime.Current.DisconnectAsync(false);
            // The setting is applied at once, not only on the next Connect.
            _autoReconnect.CheckedChanged += (s, e) => MelsecPlcRuntime.Current.SetAutoReconnectAllowed(_autoReconnect.Checked);
            _simulation.CheckedChanged += (s, e) => MelsecPlcRuntime.Current.SetSignalSimulationEnabled(_simulation.Checked);
            _statusTimer.Tick += (s, e) => UpdateStatus();
            _statusTimer.Start();
        }

        public bool IsConneted() => MelsecPlcRuntime.Current.IsConnected();

        public bool IsSignalSimulationEnabled() => MelsecPlcRuntime.Current.IsSignalSimulationEnabled();

        /// <summary>PlcSeries names, as the PLC type list offers them.</summary>
        public string[] GetAvailablePlcTypes() => Enum.GetNames(typeof(Type3E_4E_Base.PlcSeries));

        /// <summary>True for a device address that the selected PLC type has (LTS/LTC/LTN only on iQ-R).</summary>
        public bool IsAddressAllowedForCurrentPlc(string address)
        {
            string dev = Utility.GetDeviceType(address);
            if (string.IsNullOrEmpty(dev)) return false;
            // Uses the selected PLC type, not the connected driver's, so the result follows the
            // selection.
            bool iqr = string.Equals(Convert.ToString(_plcType.SelectedItem), nameof(Type3E_4E_Base.PlcSeries.Melsec_IQ_R), StringComparison.OrdinalIgnoreCase);
            return iqr || !IqrOnlyDevices.Contains(dev);
        }

        public void SetProjectPlcTypeLock(string plcType, bool forceLock)
        {
            // Matched ignoring case and surrounding spaces. An unknown type keeps the current
            // selection, but the lock still applies.
            int i = _plcType.Items.Cast<string>().ToList().FindIndex(t => string.Equals(t, (plcType ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _plcType.SelectedIndex = i;
            _plcTypeLocked = forceLock;
            _plcType.Enabled = !forceLock;
        }

        public bool IsProjectPlcTypeLocked() => _plcTypeLocked;

        public void SetUiUpdatePaused(bool paused) => _uiUpdatePaused = paused;

        /// <summary>
        /// Uses the current scope folder. When that gives no project path, the shared config path
        /// is used.
        /// </summary>
        public void PreloadUiParametersOnStartup() => LoadFrom(GetSettingsPath(_projectFolder));

        /// <summary>Makes the folder the settings scope; with applyVisualHost its saved settings are shown.</summary>
        public void ApplyProjectConfigScope(string folder, bool applyVisualHost)
        {
            _projectFolder = folder;
            if (applyVisualHost) LoadFrom(GetSettingsPath(folder));
        }

        public void SaveProjectConfigByFolder(string folder) => SaveTo(GetSettingsPath(folder));

        private void SaveUiToConfig() => SaveTo(GetSettingsPath(_projectFolder));

        private static string GetSettingsPath(string folder)
        {
            if (SydeFen.Config.ConfigPath.TryPrepareProjectConfigPath(folder, SettingsFileName, out string path)) return path;
            return SydeFen.Config.ConfigPath.Combine(SettingsFileName);
        }

        private void SaveTo(string path)
        {
            try
            {
                // Simulation is not saved. A save error is only logged, so the user sees no
                // message.
                new XElement("PlcSettings",
                    new XElement("Ip", _ip.Text.Trim()), new XElement("Port", _port.Value),
                    new XElement("Transport", _transport.SelectedItem), new XElement("Format", _format.SelectedItem),
                    new XElement("PlcType", _plcType.SelectedItem), new XElement("SelectedCardOnly", _selectedCardOnly.Checked),
                    new XElement("Adapter", _adapter.SelectedItem ?? string.Empty), new XElement("NetworkNo", _netNo.Value),
                    new XElement("StationNo", _staNo.Value), new XElement("TimeoutSec", _timeout.Value),
                    new XElement("AutoReconnect", _autoReconnect.Checked)).Save(path);
            }
            catch (Exception ex) { MelsecDiagnostics.Warning("[MelsecDriverUC] Settings not saved: " + ex.Message); }
        }

        private void LoadFrom(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var x = XElement.Load(path);
                string V(string n) => (string)x.Element(n) ?? string.Empty;
                // Out-of-range numbers are clamped to the control's limits, and unparseable ones
                // keep the current value.
                decimal N(string n, NumericUpDown c) => decimal.TryParse(V(n), out var d) ? Math.Max(c.Minimum, Math.Min(c.Maximum, d)) : c.Value;
                // An unknown value keeps the current selection.
                void Pick(ComboBox c, string value) { int i = c.FindStringExact(value); if (i >= 0) c.SelectedIndex = i; }
                _ip.Text = V("Ip");
                _port.Value = N("Port", _port);
                Pick(_transport, V("Transport"));
                Pick(_format, V("Format"));
                // A locked project PLC type is never overwritten by the file.
                if (!_plcTypeLocked) Pick(_plcType, V("PlcType"));
                // XElement writes booleans as "true" or "false", which this exact comparison
                // matches.
                _selectedCardOnly.Checked = V("SelectedCardOnly") == "true";
                Pick(_adapter, V("Adapter"));
                _netNo.Value = N("NetworkNo", _netNo);
                _staNo.Value = N("StationNo", _staNo);
                _timeout.Value = N("TimeoutSec", _timeout);
                _autoReconnect.Checked = V("AutoReconnect") == "true";
            }
            catch (Exception ex) { MelsecDiagnostics.Warning("[MelsecDriverUC] Settings not loaded: " + ex.Message); }
        }

        private async Task ConnectFromUiAsync()
        {
            string ip = _ip.Text.Trim();
            if (!LibraryIP.LibraryIP.IsValidIPv4(ip))
            {
                MessageBox.Show(this, "Invalid IP address.", "PLC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Disabled while awaiting so a second click cannot start a parallel connect.
            _connect.Enabled = false;
            try
            {
                // Set before connecting so the library's reconnect flag matches the checkbox.
                MelsecPlcRuntime.Current.SetAutoReconnectAllowed(_autoReconnect.Checked);
                await MelsecPlcRuntime.Current.ConnectAsync(ip, (int)_port.Value, Convert.ToString(_transport.SelectedItem) == "UDP",
                    Convert.ToString(_format.SelectedItem) == "ASCII", Convert.ToString(_plcType.SelectedItem), _selectedCardOnly.Checked,
                    Convert.ToString(_adapter.SelectedItem), (int)_netNo.Value, (int)_staNo.Value, (int)_timeout.Value, registerAsGlobalTarget: true);
                // ConnectAsync logs connect failures instead of throwing, so success is checked
                // here. Settings are saved only after a successful connect.
                if (!IsConneted())
                    MessageBox.Show(this, $"Could not connect to {ip}:{_port.Value}.", "PLC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else
                    SaveUiToConfig();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "PLC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _connect.Enabled = true;
                UpdateStatus();
            }
        }

        private void UpdateStatus()
        {
            // While paused the timer keeps ticking, but the label is left unchanged.
            if (_uiUpdatePaused) return;
            bool connected = IsConneted();
            // Connected takes precedence over Simulation.
            _status.Text = connected ? "Connected" : IsSignalSimulationEnabled() ? "Simulation" : "Disconnected";
            _status.ForeColor = connected ? Color.Green : SystemColors.ControlText;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _statusTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
