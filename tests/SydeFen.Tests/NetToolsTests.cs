using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using SydeFen.NetTools;
using Xunit;

namespace SydeFen.Tests
{
    [Collection("App")]
    public class NetToolsTests
    {
        [Fact]
        public void PingRangeOnLoopbackFillsGridAndToolDoubleClickHostsForm()
        {
            PingLibrary.PingRow[] rows = null;
            Form hosted = null;
            FormMainHost.Run(f =>
            {
                FormMainHost.Get<TextBox>(f, "IpAddressStart").Text = "127.0.0.1";
                FormMainHost.Get<TextBox>(f, "IpAddressEnd").Text = "127.0.0.3";
                // A single round stops the grid from changing while it is read.
                FormMainHost.Get<CheckBox>(f, "checkBoxOnlyOneTime").Checked = true;
                FormMainHost.Call(f, "ButtonPing_Click", null, EventArgs.Empty);
                FormMainHost.Pump(3000);
                rows = FormMainHost.Get<PingLibrary>(f, "_pingLib").Rows.ToArray();

                // A range across two /24 networks is refused: the refusal stays and no ping runs.
                FormMainHost.Get<TextBox>(f, "IpAddressEnd").Text = "127.0.1.5";
                FormMainHost.Call(f, "ButtonPing_Click", null, EventArgs.Empty);
                FormMainHost.Pump(1000);
                Assert.StartsWith("Start and end must be in the same /24", FormMainHost.Get<ToolStripStatusLabel>(f, "toolStripStatusLabelNettools").Text);
                // Still the three rows of the first run.
                Assert.Equal(3, FormMainHost.Get<PingLibrary>(f, "_pingLib").Rows.Count);

                var list = FormMainHost.Get<BrightIdeasSoftware.ObjectListView>(f, "ObjectListViewTools");
                Assert.Equal(new[] { "Group", "Name", "Description" }, list.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray());
                var tabs = FormMainHost.Get<TabControl>(f, "tabConPLC");
                tabs.SelectedTab = FormMainHost.Get<TabPage>(f, "tabPageTools");
                FormMainHost.Pump(300);
                // The hosted type asserted below depends on the third item of the list being that
                // tool.
                list.Items[2].Selected = true;
                FormMainHost.Call(f, "ObjectListViewTools_DoubleClick", list, EventArgs.Empty);
                hosted = FormMainHost.Get<Form>(f, "_hostedAscForm");
            });
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3" }, rows.Select(r => r.Ip).ToArray());
            Assert.Equal("Success", rows[0].LastStatus);
            Assert.IsType<SydeFen.FormMainTools.FormThermoCouple>(hosted);
        }

        [Theory]
        [InlineData("127.0.0.9", "127.0.0.2", true, "127.0.0.2", "127.0.0.9")]
        [InlineData("127.0.0.1", "127.0.1.1", false, null, null)]
        [InlineData("127.0.0.1", "bad", false, null, null)]
        public void PingRangeMustStayInOneSlash24(string a, string b, bool ok, string start, string end)
        {
            // Out parameters: index 2 receives the error text, 3 the start and 4 the end. Invoke
            // writes them back into this array.
            var args = new object[] { a, b, null, null, null };
            bool result = (bool)typeof(FormMain).GetMethod("TryValidatePingRange", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);
            Assert.Equal(ok, result);
            if (ok) { Assert.Equal(start, args[3]); Assert.Equal(end, args[4]); }
            else Assert.False(string.IsNullOrEmpty((string)args[2]));
        }

        [Fact]
        public void PortTestTellsOpenFromClosed()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port;
            PingLibrary.PingRow[] rows = null;
            try
            {
                FormMainHost.Run(f =>
                {
                    FormMainHost.Get<TextBox>(f, "IpAddressStart").Text = "127.0.0.1";
                    FormMainHost.Get<NumericUpDown>(f, "numericUpDownPortNumberEnd").Value = open + 1;
                    FormMainHost.Get<NumericUpDown>(f, "numericUpDownPortNumberStart").Value = open;
                    FormMainHost.Call(f, "buttonPortOpenTest_Click", null, EventArgs.Empty);
                    FormMainHost.Pump(2500);
                    rows = FormMainHost.Get<PingLibrary>(f, "_pingLib").Rows.ToArray();
                });
            }
            finally { listener.Stop(); }
            // For port tests ReplyIp holds the port number as text.
            Assert.Equal("Open", rows.Single(r => r.ReplyIp == open.ToString()).LastStatus);
            Assert.Equal("Closed", rows.Single(r => r.ReplyIp == (open + 1).ToString()).LastStatus);
        }
    }
}
