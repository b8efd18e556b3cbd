/*
 * Exercises the online side through the shared application host: saving and loading the channel
 * layout, the sample recorder and its range queries, simulated signals being recorded and loaded
 * by History NOW, group edits in the order list, and raw word conversion by view mode. Private
 * members of the form and its helpers are reached by name through FormMainHost.Get and
 * FormMainHost.Call, so renaming one of them breaks these tests only at run time. The recorder
 * writes samples to disk on its own schedule, so reads poll through WaitForSamples. Consecutive
 * FormMainHost.Run calls stand for restarts, and state carries between them only through the files
 * the form saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PlcDeviceUserControl;
using SydeFen.Draleren;
using Xunit;

namespace SydeFen.Tests
{
    /// <summary>
    /// Tests in the same xunit collection never run in parallel, which matters because they share
    /// FileController.Instance and the files under FormMainHost.Home.
    /// </summary>
    [Collection("App")]
    public class OnlineTests
    {
        /// <summary>
        /// xunit creates a new class instance for each test, so Init runs before every test.
        /// </summary>
        public OnlineTests() { FormMainHost.Init(); }

        /// <summary>
        /// Unix time in seconds with millisecond resolution, the unit that AddSample and
        /// FetchRangeAsync take; for example, 1700000000123 ms becomes 1700000000.123.
        /// </summary>
        internal static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        /// <summary>Waits until the recorder's flush makes the samples readable.</summary>
        internal static HistoryDbQuery.Result WaitForSamples(IReadOnlyList<int> ids, double t0, double t1, Func<HistoryDbQuery.Result, bool> done)
        {
            HistoryDbQuery.Result r = null;
            for (int i = 0; i < 60; i++)
            {
                // Blocking on Result is acceptable because the pump between attempts lets the UI
                // thread and the recorder's flush progress.
                r = new HistoryDbQuery().FetchRangeAsync(ids, t0, t1, 0, null, CancellationToken.None).Result;
                if (done(r)) break;
                FormMainHost.Pump(100);
            }
            return r;
        }

        [Fact]
        public void ChannelLayoutRoundTripsAndCorruptFileIsSetAside()
        {
            // A fresh directory keeps the file listing at the end limited to files this test
            // produced.
            string dir = Path.Combine(FormMainHost.Home, "layout" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "channels.online.xml");
            var dto = new ChannelsFileDto { GroupOrder = { "Pumps", "DefaultGroup" }, GroupNames = { "Pumps" }, Order = { 3, 1, 2 }, PlotOrder = { 2, 3 }, PlotOnlyGroupName = "Pumps" };
            dto.Channels.Add(new ChannelConfigDto { PlcAddress = "D100", Description = "Flow", GroupName = "Pumps", ViewMode = "Int16", Active = true });
            dto.Channels.Add(new ChannelConfigDto { PlcAddress = "M5", GroupName = "DefaultGroup", ViewMode = "Bit" });
            ChannelPersistence.Save(path, dto);

            var back = ChannelPersistence.Load(path);
            Assert.Equal("D100", back.Channels[0].PlcAddress);
            Assert.True(back.Channels[0].Active);
            Assert.Equal("Pumps", back.Channels[0].GroupName);
            Assert.Equal(new[] { 3, 1, 2 }, back.Order);
            Assert.Equal(new[] { 2, 3 }, back.PlotOrder);
            Assert.Contains("Pumps", back.GroupOrder);
            Assert.Equal("Pumps", back.PlotOnlyGroupName);

            // This truncated XML cannot be parsed. Load must still return an object, and the
            // broken text must end up in another file in the same directory.
            File.WriteAllText(path, "<ChannelsFileDto><Channels>broken");
            var fallback = ChannelPersistence.Load(path);
            Assert.NotNull(fallback);
            // Every file in the directory except the layout file is a candidate for the set-aside
            // copy.
            var aside = Directory.GetFiles(dir).Where(f => f != path).ToArray();
            Assert.Contains(aside, f => File.ReadAllText(f).Contains("broken"));
        }

        [Fact]
        public void RecordedSamplesAreReadBackByRangeAndChannel()
        {
            string root = Path.Combine(FormMainHost.Home, "rec" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            FileController.Instance.SetDataRootPath(root);
            // Flooring to a whole second and going 30 s back keeps all ten samples, at t through
            // t+9, in the past and exactly representable.
            double t = Math.Floor(Now) - 30;
            for (int i = 0; i < 10; i++)
            {
                FileController.Instance.AddSample(41, t + i, 100 + i);
                FileController.Instance.AddSample(42, t + i, -i);
            }
            // The range t+2..t+5 includes both ends, so each channel has four samples (i = 2..5),
            // eight in total.
            var r = WaitForSamples(new[] { 41, 42 }, t + 2, t + 5, x => x.TotalLoadedSamples >= 8);
            // Channel 41 stores 100+i at t+i, so i = 2..5 gives 102 to 105.
            Assert.Equal(new[] { 102f, 103f, 104f, 105f }, r.PerChannel[41].Select(s => s.V).ToArray());
            Assert.Equal(4, r.PerChannel[42].Count);
            // GlobalT0 and GlobalT1 are the times of the first and last loaded samples, compared
            // to three decimal places.
            Assert.Equal(t + 2, r.GlobalT0, 3);
            Assert.Equal(t + 5, r.GlobalT1, 3);
            // A window 400 to 500 s before the first sample holds nothing, while t..t+1 holds the
            // samples for i = 0 and 1.
            Assert.False(new HistoryDbQuery().HasAnyDataInRangeAsync(new[] { 41 }, t - 500, t - 400, null, CancellationToken.None).Result);
            Assert.True(new HistoryDbQuery().HasAnyDataInRangeAsync(new[] { 41 }, t, t + 1, null, CancellationToken.None).Result);

            // Shutting a recorder down (Dispose, as at process exit) writes the samples it still buffers.
            string closedRoot = Path.Combine(FormMainHost.Home, "closed" + Guid.NewGuid().ToString("N"));
            // A separate instance is built through the non-public constructor so that disposing it
            // leaves the shared Instance running.
            var recorder = (FileController)Activator.CreateInstance(typeof(FileController), nonPublic: true);
            recorder.SetDataRootPath(closedRoot);
            for (int i = 0; i < 3; i++) recorder.AddSample(43, t + i, i);
            recorder.Dispose();
            // Three samples are expected to take 48 bytes, which is 16 bytes per sample, summed
            // over every samples_*.bin file under the root.
            Assert.Equal(3 * 16, Directory.GetFiles(closedRoot, "samples_*.bin", SearchOption.AllDirectories).Sum(p => new FileInfo(p).Length));
        }

        [Fact]
        public void SimulationRecordsOnlyTheActiveChannelsAndHistoryNowLoadsThem()
        {
            // Start is captured before the form opens, so the later query covers the whole
            // simulation.
            double start = Now;
            string historyStatus = null;
            FormMainHost.Run(f =>
            {
                var plot = FormMainHost.Get<PlotPanelManager>(f, "_onlinePlot");
                foreach (int id in new[] { 3, 7 })
                {
                    // The event args describe an item going from Unchecked to Checked, as if the
                    // channel's box had been ticked.
                    var ea = new ItemCheckEventArgs(-1, CheckState.Checked, CheckState.Unchecked);
                    plot.AddNewChannel(id, ref ea);
                }
                // The finally block turns simulation off even if pumping throws, so it is not left
                // running for later tests.
                MelsecPlcRuntime.Current.SetSignalSimulationEnabled(true);
                try { FormMainHost.Pump(3000); }
                finally { MelsecPlcRuntime.Current.SetSignalSimulationEnabled(false); }
                FormMainHost.Pump(1500);

                // History: NOW loads the recorded window of today's file for the two channels.
                FormMainHost.Get<TabControl>(f, "tabConPLC").SelectedTab = FormMainHost.Get<TabPage>(f, "TabHistory");
                FormMainHost.Pump(1500);
                FormMainHost.Get<Button>(f, "nowButton").PerformClick();
                FormMainHost.Pump(3000);
                historyStatus = FormMainHost.Get<ToolStripStatusLabel>(f, "toolStripStatusLabelHistory").Text;
            });
            // The expected status text looks like "1234 samples loaded (2 ch)".
            Assert.Matches(@"^\d+ samples loaded \(2 ch\)", historyStatus);
            // Querying all ids from 1 to 90 shows that only the two activated channels received
            // samples.
            var r = WaitForSamples(Enumerable.Range(1, 90).ToList(), start, Now + 1, x => x.PerChannel.Count >= 2);
            Assert.Equal(new[] { 3, 7 }, r.PerChannel.Keys.OrderBy(k => k).ToArray());
        }

        /// <summary>
        /// Reaches the order list view through two private fields: _onlinePlot on the form, then
        /// _listHandler. The handler comes back as object because its members are also called only
        /// by name.
        /// </summary>
        private static OrderListView OrderList(FormMain f, out object handler)
        {
            handler = FormMainHost.Get<object>(FormMainHost.Get<PlotPanelManager>(f, "_onlinePlot"), "_listHandler");
            return FormMainHost.Get<OrderListView>(handler, "_listViewByOrder");
        }

        /// <summary>
        /// Rows without an int Tag are skipped, so only channel ids remain, in display order.
        /// </summary>
        private static int[] OrderIds(OrderListView order) =>
            order.Items.Cast<ListViewItem>().Where(it => it.Tag is int).Select(it => (int)it.Tag).ToArray();

        [Fact]
        public void GroupRenameAssignSelectedAndCollapsedOrderSurviveRestart()
        {
            string cfg = Path.Combine(FormMainHost.Home, "project", "config", "channels.online.xml");
            FormMainHost.Run(f =>
            {
                var order = OrderList(f, out object handler);
                // The new group gets the name "Group" and is renamed at once. The saved file and
                // the group list are checked later to confirm that name is gone.
                FormMainHost.Call(handler, "AddGroup");
                var header = (ListViewItem)FormMainHost.Call(handler, "FindHeaderItem", order, "Group");
                FormMainHost.Call(handler, "RenameGroupName", header, "Pumps");
                // Channels 3, 5 and 8 selected, right-click on 8, Assign Selected To Group > Pumps.
                foreach (ListViewItem it in order.Items) it.Selected = it.Tag is int id && (id == 3 || id == 5 || id == 8);
                var eight = order.Items.Cast<ListViewItem>().First(it => it.Tag is int id && id == 8);
                // The click lands 40 px into channel 8's row, half way down. Because all of 3, 5
                // and 8 must end up in Pumps, the right-click must not reduce the selection to the
                // clicked row.
                var at = new System.Drawing.Point(eight.Bounds.X + 40, eight.Bounds.Y + eight.Bounds.Height / 2);
                FormMainHost.Call(order, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, at.X, at.Y, 0));
                var group = (ListViewGroup)FormMainHost.Call(handler, "GetOrCreateOrderGroup", "Pumps");
                FormMainHost.Call(handler, "AssignSelectedToGroup", group);

                // Pumps collapsed, channel 10 assigned to it, Pumps expanded: 3, 5 and 8 are still there.
                Func<ListViewItem> pumps = () => (ListViewItem)FormMainHost.Call(handler, "FindHeaderItem", order, "Pumps");
                // Collapsing hides the group's members. Assigning channel 10 while they are
                // hidden, then expanding, checks that the hidden members are not lost.
                FormMainHost.Call(order, "ToggleGroup", pumps());
                FormMainHost.Pump(300);
                foreach (ListViewItem it in order.Items) it.Selected = it.Tag is int id && id == 10;
                FormMainHost.Call(handler, "AssignSelectedToGroup", group);
                FormMainHost.Call(order, "ToggleGroup", pumps());
                FormMainHost.Pump(300);
                Assert.Equal(new[] { 3, 5, 8, 10 }, order.GetItemsInGroup("Pumps").Select(it => (int)it.Tag).OrderBy(id => id));
            });
            var saved = ChannelPersistence.Load(cfg);
            Assert.DoesNotContain("Group", saved.GroupOrder.Concat(saved.GroupNames));
            // Saved.Channels is indexed by id - 1, so channel 3 is at index 2.
            Assert.Equal(new[] { "Pumps" }, Enumerable.Range(1, 90).Where(id => new[] { 3, 5, 8 }.Contains(id)).Select(id => saved.Channels[id - 1].GroupName).Distinct());

            // DefaultGroup ordered 20, 21, 1, 2, ... (as a drag leaves it), then collapsed when the window closes.
            saved.Order = new List<int> { 20, 21 }.Concat(saved.Order.Where(id => id != 20 && id != 21)).ToList();
            ChannelPersistence.Save(cfg, saved);
            int[] before = null;
            FormMainHost.Run(f =>
            {
                var order = OrderList(f, out _);
                before = OrderIds(order);
                FormMainHost.Call(order, "ToggleGroup", order.Items.Cast<ListViewItem>().First(it => order.IsHeaderItem(it) && it.Text.EndsWith("DefaultGroup")));
                FormMainHost.Pump(300);
            });
            // Channel 3 is absent here because it was moved into Pumps. DefaultGroup's channels
            // are expected to be listed first.
            Assert.Equal(new[] { 20, 21, 1, 2, 4 }, before.Take(5));
            // Closing with DefaultGroup collapsed must still save all 90 ids, including the hidden
            // ones.
            Assert.Equal(90, ChannelPersistence.Load(cfg).Order.Count);

            string[] groups = null;
            int[] after = null;
            FormMainHost.Run(f =>
            {
                var order = OrderList(f, out _);
                groups = order.GetAllGroupNames().ToArray();
                FormMainHost.Call(order, "ToggleGroup", order.Items.Cast<ListViewItem>().First(it => order.IsHeaderItem(it) && it.Text.EndsWith("DefaultGroup")));
                FormMainHost.Pump(300);
                after = OrderIds(order);
            });
            Assert.DoesNotContain("Group", groups);
            // After the group is expanded in the third run, the order must match the one shown
            // before it was collapsed.
            Assert.Equal(before, after);
        }

        /// <summary>
        /// Raw word 65535 is 0xFFFF: as Int16 it reads -1 in two's complement, as UInt16 it stays
        /// 65535, and as Bit any nonzero value gives 1.
        /// </summary>
        [Theory]
        [InlineData(ViewMode.Int16, 65535, -1)]
        [InlineData(ViewMode.UInt16, 65535, 65535)]
        [InlineData(ViewMode.Bit, 65535, 1)]
        [InlineData(ViewMode.Bit, 0, 0)]
        public void ViewModeConvertsRawWord(ViewMode mode, double raw, float expected)
        {
            // ConvertByViewMode is a private static method taking (double, ViewMode) and returning
            // float, so it is invoked by reflection.
            var m = typeof(PlotPanelManager).GetMethod("ConvertByViewMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(expected, (float)m.Invoke(null, new object[] { raw, mode }));
        }
    }
}
