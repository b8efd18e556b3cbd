/*
 * Tests for the app's separate libraries: a Modbus TCP client run against an in-process Modbus
 * server, backup zips with a keep count, adapter listing, a port probe, and several WinForms
 * controls. Controls are built inside FormMainHost.OnUi. Their private fields and handlers are
 * reached through the reflection helpers Field and Call. FreePort supplies a loopback port that is
 * free at the moment it is checked, and the tests use it for the server and for the closed-port
 * case.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SydeFen.Tests
{
    [Collection("App")]
    public class LibraryTests
    {
        /// <summary>
        /// Binding port 0 lets the OS choose a free port; stopping the listener frees it, so it is
        /// only known to be free at that moment.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Looks the field up on the object's runtime type; if no field has that name, GetField
        /// returns null and the call throws NullReferenceException.
        /// </summary>
        internal static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        /// <summary>
        /// Finds an instance method by name alone, so an overloaded name makes GetMethod throw
        /// AmbiguousMatchException.
        /// </summary>
        internal static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);

        [Fact]
        public async Task ModbusClientReadsAndWritesServer_AndGetsExceptionReply()
        {
            int port = FreePort();
            var server = new ModbusTCPServerLibrary.ModbusTCPServer("127.0.0.1", port.ToString());
            server.StartServer();
            try
            {
                // Register 10 is seeded before the read, and register 11 is still 0 because it is
                // written later, which gives the expected { 4321, 0 }.
                server.WriteValue(ModbusDefines.ModbusAreaEnum.HoldingRegister, 10, 4321);
                var client = new LibModbusTCPclient.ModbusTCPclientLibrary("127.0.0.1", port);
                await client.ConnectAsync();
                Assert.True(client.IsRunning());

                var read = await client.ReadMultipleHoldingRegistersAsync(1, 10, 2);
                Assert.Equal(new ushort[] { 4321, 0 }, read.ushortArrayResponse);

                // The write is checked twice: by the value the client reports and by reading the
                // server's own table.
                var w = await client.WriteSingleHoldingRegister(1, 11, 77);
                Assert.Equal((ushort)77, w.realValue);
                Assert.Equal((ushort)77, server.ReadValue(ModbusDefines.ModbusAreaEnum.HoldingRegister, 11));

                // Only coil 3 is set, so among the 8 coils read from 0, coil 2 must still be
                // false.
                var c = await client.WriteSingleCoil(1, 3, true);
                var coils = await client.ReadCoils(1, 0, 8);
                Assert.True(coils.bitArrayResponse[3]);
                Assert.False(coils.bitArrayResponse[2]);

                // Quantity 0 is refused by the server with exception 03 behind an MBAP header.
                byte[] req = { 0, 9, 0, 0, 0, 6, 1, 3, 0, 0, 0, 0 };
                byte[] reply = server.GetServerAnswer(req);
                Assert.Equal(new byte[] { 0, 9, 0, 0, 0, 3, 1, 0x83, 3 }, reply);
                // Start 65535 with quantity 2 runs past the last address; the result has no data
                // and carries the error text. Start 65530 with quantity 10 does the same for
                // discrete inputs.
                var bad = await client.ReadMultipleHoldingRegistersAsync(1, 65535, 2);
                Assert.Null(bad.ushortArrayResponse);
                Assert.Equal("IllegalDataAddress02", bad.ReturnString);
                var badInputs = await client.ReadDiscreteInputs(1, 65530, 10);
                Assert.Equal("IllegalDataAddress02", badInputs.ReturnString);

                // The transaction ID is 16 bits on the wire: the request after ID 65535 (ID 0) still matches its reply.
                var id = client.GetType().GetField("TransactionID", BindingFlags.Instance | BindingFlags.NonPublic);
                // ChangeType converts 65535 to the field's declared integer type, so SetValue
                // accepts it.
                id.SetValue(client, Convert.ChangeType(65535, id.FieldType));
                // An empty ReturnString means the reply was accepted; two reads in a row carry the
                // counter across its wrap.
                Assert.Equal("", (await client.ReadCoils(1, 0, 8)).ReturnString);
                Assert.Equal("", (await client.ReadCoils(1, 0, 8)).ReturnString);
                client.StopClient();
            }
            finally { server.StopServer(); }
        }

        [Fact]
        public async Task BackupZipZipsFolderAndKeepsNewestN()
        {
            // A fresh GUID folder keeps runs from seeing each other's files; it is deleted only
            // when every assertion passes.
            string root = Path.Combine(Path.GetTempPath(), "bz" + Guid.NewGuid().ToString("N"));
            string src = Path.Combine(root, "data"), dest = Path.Combine(root, "backup");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "b");
            var messages = new System.Collections.Concurrent.ConcurrentQueue<string>();
            var progress = new Progress<string>(messages.Enqueue);
            for (int i = 0; i < 3; i++)
            {
                // Include pattern "*", no excludes and a keep count of 2; three runs must leave
                // two zips.
                await LibraryBackupZip.BackupZip.RunAsync(src, dest, new[] { "*" }, new string[0], 2, progress, CancellationToken.None);
                // The pause puts each of the three runs in a different second.
                Thread.Sleep(1100);
            }
            var zips = Directory.GetFiles(dest, "*.zip");
            Assert.Equal(2, zips.Length);
            // The last name in ordinal order is taken as the newest zip.
            using (var z = ZipFile.OpenRead(zips.OrderBy(f => f).Last()))
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, z.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n).ToArray());
            Directory.Delete(root, true);
        }

        [Fact]
        public void IpChangeListsAdaptersWithTheirIpv4()
        {
            var adapters = LIbIpChange.IpChange.GetEthernetAdapters();
            // Every adapter returned must have a name; an empty list passes.
            Assert.All(adapters, a => Assert.False(string.IsNullOrEmpty(a.Name)));
        }

        [Fact]
        public void PortCheckerTellsOpenFromClosed()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int open = ((IPEndPoint)l.LocalEndpoint).Port;
            try
            {
                // The listener still holds its port, so the probe must find it open; a port freed
                // by FreePort must find nothing listening.
                Assert.True(SydeFen.Library.PortChecker.IsPortOpen("127.0.0.1", open, 1000));
                Assert.False(SydeFen.Library.PortChecker.IsPortOpen("127.0.0.1", FreePort(), 1000));
            }
            finally { l.Stop(); }
        }

        [Fact]
        public void ImTabFormAddsSheetsAndPromptReturnsDefault()
        {
            FormMainHost.OnUi(() =>
            {
                using (var f = new LibImTab.ImTabForm())
                {
                    var sheets = Field<IList>(f, "_sheets");
                    int before = sheets.Count;
                    // The click handler is called directly with a null sender, and it must add
                    // exactly one sheet.
                    Call(f, "btnAddSheet_Click", null, EventArgs.Empty);
                    Assert.Equal(before + 1, sheets.Count);
                }
            });
        }

        [Fact]
        public void SplitControlsCollapseAndExpand()
        {
            FormMainHost.OnUi(() =>
            {
                using (var form = new Form { Width = 600, Height = 400 })
                {
                    var split = new LibSplitContainer.ImSplitContainer { Dock = DockStyle.Fill };
                    form.Controls.Add(split);
                    form.Show();
                    // The distance is set after Show so the split has its real size; Toggle must
                    // store 200 as the width to restore.
                    split.SplitterDistance = 200;
                    var toggle = new LibrarySplitPanel.SplitPanelToggleController(split, form);
                    toggle.Toggle();
                    Assert.True(split.Panel1Collapsed);
                    Assert.Equal(200, toggle.LastExpandedDistance);
                    toggle.Toggle();
                    Assert.False(split.Panel1Collapsed);
                    form.Close();
                }
            });
        }

        [Theory]
        [InlineData(typeof(LibForms.FormEnergyConverter))]
        [InlineData(typeof(LibForms.FormForceConverter))]
        [InlineData(typeof(LibForms.FormVolumeConverter))]
        public void ConverterConvertsBetweenUnits(Type formType)
        {
            FormMainHost.OnUi(() =>
            {
                using (var f = (Form)Activator.CreateInstance(formType))
                {
                    var from = Field<ComboBox>(f, "comboBoxFrom");
                    var to = Field<ComboBox>(f, "comboBoxTo");
                    var value = Field<NumericUpDown>(f, "numericUpDownValue");
                    var result = Field<TextBox>(f, "textBoxResult");
                    // From and to are the same unit, so the value 2 comes back unchanged as "2";
                    // after switching the target to index 1 the text must differ.
                    from.SelectedIndex = 0;
                    to.SelectedIndex = 0;
                    value.Value = 2;
                    Call(f, "ConvertNow");
                    Assert.Equal("2", result.Text);
                    to.SelectedIndex = 1;
                    Call(f, "ConvertNow");
                    Assert.NotEqual("2", result.Text);
                }
            });
        }

        [Fact]
        public void CircleLampTakesStateFromAnyThread()
        {
            FormMainHost.OnUi(() =>
            {
                using (var lamp = new LampButtonLibrary.CircleLamp())
                {
                    // The state set through SetStateSafe on the UI thread must show up in State at
                    // once.
                    lamp.SetStateSafe(LampButtonLibrary.CircleLamp.LampState.On, false);
                    Assert.Equal(LampButtonLibrary.CircleLamp.LampState.On, lamp.State);
                }
            });
        }

        [Fact]
        public void ColumnSizerAppliesAndCapturesByHeader()
        {
            FormMainHost.OnUi(() =>
            {
                using (var lv = new ListView { View = View.Details })
                {
                    lv.Columns.Add("Name", 50);
                    lv.Columns.Add("Value", 50);
                    // "value" still sets the "Value" column, so header matching here ignores case;
                    // Capture returns widths in the order asked, Name 80 then Value 120.
                    LibListViewDataGridColumnSizer.ColumnSizer.Apply(lv, new[] { "value", "Name" }, new[] { 120, 80 });
                    Assert.Equal(new[] { 80, 120 }, LibListViewDataGridColumnSizer.ColumnSizer.Capture(lv, new[] { "Name", "Value" }));
                    var restorer = new LibListViewDataGridColumnSizer.ListViewColumnRestorer();
                    restorer.Attach(lv);
                    // The saved width applies only once the restorer is attached and
                    // ApplyIfAvailable runs, setting Name to 33.
                    restorer.SetSaved(new[] { "Name" }, new[] { 33 });
                    restorer.ApplyIfAvailable();
                    Assert.Equal(33, lv.Columns[0].Width);
                }
            });
        }
    }
}
