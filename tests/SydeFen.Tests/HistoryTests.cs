/*
 * Tests for FormMain's history tab, driven through FormMainHost. Each test first builds sample
 * data, either through FileController.Instance.AddSample or by writing a day file straight under
 * FormMainHost.Home. It then picks that file and an end time on the tab and presses buttons.
 * Finally it reads the status label and the newest exported CSV. ApplyAt runs PickFile, sets the
 * time picker and clicks APPLY. Everything read from the form is captured into locals inside
 * FormMainHost.Run, and the assertions run after Run returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SydeFen.Draleren;
using Xunit;

namespace SydeFen.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one at a time, so these tests and LibraryTests, which
    /// shares the "App" collection, never drive the shared application at the same time.
    /// </summary>
    [Collection("App")]
    public class HistoryTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Init runs before each one.
        /// </summary>
        public HistoryTests() { FormMainHost.Init(); }

        /// <summary>
        /// Unix time in seconds with a millisecond fraction, taking the local offset; a time 250 ms
        /// past a whole second gives a value ending in .25.
        /// </summary>
        private static double Sec(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds() / 1000.0;

        /// <summary>
        /// Takes the CSV in Home's top folder with the latest write time as the one just exported;
        /// Last throws if the folder holds no CSV.
        /// </summary>
        private static string NewestCsv() => new DirectoryInfo(FormMainHost.Home).GetFiles("*.csv").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;

        /// <summary>
        /// Yields Home/project/yyyyMM/dd for the given day, the folder that WriteDayFile fills and
        /// that the combo's FullPath is compared against.
        /// </summary>
        private static string DayDir(DateTime day) => Path.Combine(FormMainHost.Home, "project", day.ToString("yyyyMM"), day.ToString("dd"));

        /// <summary>A day's samples file as FileController lays it out: channel id, epoch ms, value per record.</summary>
        private static string WriteDayFile(DateTime day, int id, DateTime first, int count, float value)
        {
            // Each record is a 4-byte int id, an 8-byte long of epoch milliseconds and a 4-byte
            // float, written back to back; record i is stamped at first plus i seconds.
            string dir = DayDir(day);
            Directory.CreateDirectory(dir);
            // The full path returned here must equal the FullPath of a combo item, or PickFile's
            // First throws.
            string path = Path.Combine(dir, "samples_" + day.ToString("yyyyMMdd") + "_00001.bin");
            using (var bw = new BinaryWriter(File.Create(path)))
                for (int i = 0; i < count; i++) { bw.Write(id); bw.Write((long)(Sec(first.AddSeconds(i)) * 1000)); bw.Write(value); }
            return path;
        }

        /// <summary>
        /// Switches to the history tab, then sets the month, then picks the file; the month goes
        /// first so the file combo is searched after the day's month is chosen.
        /// </summary>
        private static void PickFile(FormMain f, DateTime day, string path)
        {
            FormMainHost.Get<TabControl>(f, "tabConPLC").SelectedTab = FormMainHost.Get<TabPage>(f, "TabHistory");
            FormMainHost.Pump(1000);
            FormMainHost.Get<DateTimePicker>(f, "dateTimePickerHistoryMonth").Value = new DateTime(day.Year, day.Month, 1);
            FormMainHost.Pump(1000);
            var combo = FormMainHost.Get<ComboBox>(f, "CbHistoryDbFile");
            // Items are matched by reflecting on a FullPath property, so any item type that
            // exposes it works; with no match, First throws and the test fails.
            combo.SelectedItem = combo.Items.Cast<object>().First(it => string.Equals((string)it.GetType().GetProperty("FullPath").GetValue(it), path));
            FormMainHost.Pump(2000);
        }

        private static string Status(FormMain f) => FormMainHost.Get<ToolStripStatusLabel>(f, "toolStripStatusLabelHistory").Text;

        /// <summary>Picks the file, sets the time picker and presses APPLY; returns the status line.</summary>
        private static string ApplyAt(FormMain f, DateTime day, string path, DateTime end)
        {
            // Both the file and the end time are set before the click, so APPLY reads this file
            // with this end time.
            PickFile(f, day, path);
            FormMainHost.Get<DateTimePicker>(f, "dateTimePickerHistoryTime").Value = end;
            FormMainHost.Get<Button>(f, "applyButton").PerformClick();
            FormMainHost.Pump(3000);
            return Status(f);
        }

        private static string ExportCsv(FormMain f)
        {
            // The export lands in Home, where NewestCsv finds it by write time.
            FormMainHost.Get<Button>(f, "buttonCSV").PerformClick();
            FormMainHost.Pump(2000);
            return NewestCsv();
        }

        [Fact]
        public void ApplyLoadsExactlyTheRecordedSamplesOfThePickedWindowAndCsvExportsThem()
        {
            // End is today's midnight plus whole seconds, one hour before now but never under 11
            // s, so end minus 10 s stays within today; at 00:30 the hour-back value is negative,
            // so end is 00:00:11.
            var end = DateTime.Today.AddSeconds(Math.Floor(Math.Max(11, (DateTime.Now - DateTime.Today).TotalSeconds - 3600)));
            string status = null, csv = null;
            FormMainHost.Run(f =>
            {
                for (int i = 0; i < 10; i++)
                {
                    // Channel 21 gets 0,1,2,0,… at end−10 s … end−1 s, and channel 22 gets 0 at
                    // the first four stamps, giving the 14 samples awaited and expected below.
                    FileController.Instance.AddSample(21, Sec(end.AddSeconds(i - 10)), i % 3);
                    if (i < 4) FileController.Instance.AddSample(22, Sec(end.AddSeconds(i - 10)), 0);
                }
                OnlineTests.WaitForSamples(new[] { 21, 22 }, Sec(end) - 10, Sec(end), r => r.TotalLoadedSamples >= 14);
                // The file being recorded now sits in today's day folder under the name
                // FileController reports.
                string today = Path.Combine(DayDir(DateTime.Today), FileController.Instance.GetCurrentRecordingDbFileName());
                status = ApplyAt(f, DateTime.Today, today, end);
                csv = ExportCsv(f);
            });
            Assert.StartsWith("14 samples loaded (2 ch)", status);
            var lines = File.ReadAllLines(csv);
            // The file may begin with a UTF-8 byte order mark, so it is trimmed before the header
            // is compared.
            Assert.Equal("dateTime,\"M21(21, Channel 21)\",\"M22(22, Channel 22)\"", lines[0].TrimStart('\uFEFF'));
            // M devices show as bits: raw 2 is exported as 1; a channel without a sample at a time stamp leaves its cell empty.
            var expected = Enumerable.Range(0, 10).Select(i => end.AddSeconds(i - 10).ToString("yyyy-MM-dd HH:mm:ss.fff") + "," + (i % 3 == 0 ? 0 : 1) + "," + (i < 4 ? "0" : ""));
            Assert.Equal(expected, lines.Skip(1));
        }

        /// <summary>The count and the range of a "N samples loaded (k ch). Range: a ~ b" status.</summary>
        private static (int Count, DateTime From, DateTime To) Loaded(string status)
        {
            // Group 1 is the count, group 2 the start's date and time, and group 3 only the end's
            // time of day.
            var m = System.Text.RegularExpressions.Regex.Match(status, @"^(\d+) samples loaded .*Range: (\S+ \S+) ~ (\S+)");
            var from = DateTime.ParseExact(m.Groups[2].Value, "yyyy-MM-dd HH:mm:ss.fff", null);
            // The end time is laid on the start's date, so for 10:00 ~ 10:25 both ends fall on the
            // start's day.
            return (int.Parse(m.Groups[1].Value), from, from.Date + TimeSpan.Parse(m.Groups[3].Value));
        }

        [Fact]
        public void BwdStepsShowEveryRecordOfAFileBeforeMovingToThePreviousFile()
        {
            // The file holds records from 10:00:00.250 to 10:24:59.250, one per second, and the
            // apply ends at 10:25, just after its last record.
            DateTime day = DateTime.Today.AddDays(-3), first = day.AddHours(10).AddMilliseconds(250);
            string current = WriteDayFile(day, 33, first, 1500, 1);
            // The previous day holds five records at 18:00 with value 2, which the last status
            // must report once BWD has crossed into that file.
            string previous = WriteDayFile(day.AddDays(-1), 33, day.AddDays(-1).AddHours(18), 5, 2);
            var shown = new System.Collections.Generic.List<string>();
            string selected = null, last = null;
            FormMainHost.Run(f =>
            {
                ApplyAt(f, day, current, day.AddHours(10).AddMinutes(25));
                // The loop stops once the selected path is no longer the current file, or after
                // ten presses; selected keeps the last path read, which is the file BWD moved to.
                for (int i = 0; i < 10 && (selected = (string)FormMainHost.Call(f, "GetSelectedHistoryDbFilePath")) == current; i++)
                {
                    shown.Add(Status(f));
                    FormMainHost.Get<Button>(f, "bwdButton").PerformClick();
                    FormMainHost.Pump(3000);
                }
                last = Status(f);
            });
            // Each step's count is that of the file's records in its range; each range overlaps the one after it,
            // and the last one on this file holds its first record.
            var ranges = shown.Select(Loaded).ToList();
            foreach (var r in ranges)
                Assert.Equal(Enumerable.Range(0, 1500).Count(i => first.AddSeconds(i) >= r.From && first.AddSeconds(i) <= r.To), r.Count);
            // Three or more ranges show that the 1500 records did not fit in a single window.
            Assert.True(ranges.Count >= 3);
            for (int i = 1; i < ranges.Count; i++) Assert.True(ranges[i].To > ranges[i - 1].From, shown[i - 1] + " / " + shown[i]);
            Assert.True(ranges.Last().From <= first);
            Assert.Equal(previous, selected);
            Assert.StartsWith("5 samples loaded (1 ch)", last);
        }

        [Fact]
        public void ApplyAfterTheDataShowsTheEarlierDataThatItLoads()
        {
            DateTime day = DateTime.Today.AddDays(-5), first = day.AddHours(9).AddMilliseconds(250);
            string current = WriteDayFile(day, 34, first, 100, 1);
            string status = null, csv = null, afterRefused = null;
            bool enabledAfterRefused = false;
            int pansRun = 0;
            FormMainHost.Run(f =>
            {
                status = ApplyAt(f, day, current, day.AddHours(9).AddMinutes(45));
                csv = ExportCsv(f);

                // A refresh that the file's day refuses, asked while another still runs, leaves that one to end.
                FormMainHost.Call(f, "CoreHistoryRefreshAfterDbOpenCoreAsync", false, Sec(day.AddHours(9)), Sec(day.AddHours(9).AddMinutes(10)));
                // This second call asks for a range two days before the file's day while the first
                // call is still running.
                FormMainHost.Call(f, "CoreHistoryRefreshAfterDbOpenCoreAsync", false, Sec(day.AddDays(-2)), Sec(day.AddDays(-2).AddMinutes(10)));
                FormMainHost.Pump(3000);
                // The button is read after the wait; the refused call must not leave APPLY
                // disabled while the first refresh finishes.
                enabledAfterRefused = FormMainHost.Get<Button>(f, "applyButton").Enabled;
                afterRefused = Status(f);

                // Pans while a pan's apply still runs start no second apply; one after it does.
                var applyField = typeof(FormMain).GetField("_historyRunApplyAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // The original delegate is saved so the wrapper can call it and so it can be put
                // back at the end.
                var apply = (Func<System.Threading.Tasks.Task>)applyField.GetValue(f);
                var gate = new System.Threading.Tasks.TaskCompletionSource<bool>();
                // The wrapper counts each run and then waits on the gate, so every pan made before
                // SetResult finds an apply still running.
                applyField.SetValue(f, (Func<System.Threading.Tasks.Task>)(async () => { pansRun++; await gate.Task; await apply(); }));
                for (int i = 1; i <= 3; i++)
                {
                    // The three pans at 09:01, 09:02 and 09:03 all happen while the first one's
                    // run is held at the gate.
                    FormMainHost.Call(f, "TryRunApplyFromPan", Sec(day.AddHours(9).AddMinutes(i)), double.NaN);
                    FormMainHost.Pump(300);
                }
                gate.SetResult(true);
                FormMainHost.Pump(3000);
                // This pan comes after the held run has been released and given time to end, so it
                // may start a new run.
                FormMainHost.Call(f, "TryRunApplyFromPan", Sec(day.AddHours(9).AddMinutes(4)), double.NaN);
                FormMainHost.Pump(3000);
                // Restores the real delegate so that the form no longer waits on this test's gate.
                applyField.SetValue(f, apply);
            });
            Assert.True(enabledAfterRefused, afterRefused);
            // Two counts the first held pan plus the one after release; a count of four would mean
            // the held pans each started a run.
            Assert.Equal(2, pansRun);
            var r = Loaded(status);
            // The 100 records run from 09:00:00.250 to 09:01:39.250, all before the 09:45 end
            // time.
            Assert.True(r.From <= first && r.To >= first.AddSeconds(99), status);
            Assert.Equal(100, r.Count);
            // The CSV is a header plus one row per record.
            Assert.Equal(101, File.ReadAllLines(csv).Length);
        }
    }
}
