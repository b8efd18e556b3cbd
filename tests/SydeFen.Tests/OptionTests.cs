/*
 * Drives the options tab through the shared host: adding, applying and validating projects, cell
 * edits and scan range checks in the project grid, the retention purge, theme storage and
 * application, the log viewer, and net tools settings saved when the form closes. FormMainHost.Run
 * returns the notices shown during the run as strings, which the tests search for validation
 * messages. A second Run reads back what the first one saved on closing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SydeFen.Config;
using SydeFen.Draleren;
using Xunit;

namespace SydeFen.Tests
{
    [Collection("App")]
    public class OptionTests
    {
        public OptionTests() { FormMainHost.Init(); }

        [Fact]
        public void ProjectAddedAndAppliedSwitchesFolderAndSurvivesRestart_DuplicateNameRefused()
        {
            string folder = Path.Combine(FormMainHost.Home, "proj" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string applied = null;
            var notices = FormMainHost.Run(f =>
            {
                var grid = FormMainHost.Get<DataGridView>(f, "dataGridViewProject");
                // The new row is the last non-new row, and selecting it together with CurrentCell
                // is what ApplySelectedProjectFromMenu acts on.
                FormMainHost.Call(f, "AddNewProjectRow");
                var row = grid.Rows.Cast<DataGridViewRow>().Last(r => !r.IsNewRow);
                row.Cells["Folder"].Value = folder;
                grid.ClearSelection();
                row.Selected = true;
                grid.CurrentCell = row.Cells[0];
                FormMainHost.Call(f, "ApplySelectedProjectFromMenu");
                FormMainHost.Pump(1500);
                applied = ConfigPath.GetConfigDirectory();
                // The next samples are recorded under the applied project's folder.
                FileController.Instance.AddSample(61, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, 1);
                for (int i = 0; i < 60 && Directory.GetFiles(folder, "samples_*.bin", SearchOption.AllDirectories).Length == 0; i++) FormMainHost.Pump(100);
                string recording = Directory.GetFiles(folder, "samples_*.bin", SearchOption.AllDirectories).Single();
                Assert.Equal("Recording DB: " + Path.GetFileName(recording), FormMainHost.Get<Label>(f, "labelOnlineRecordingDbFile").Text);

                // The validating event args have no public constructor, so the three-argument one
                // (column, row, proposed value) is found by reflection.
                var ctor = typeof(DataGridViewCellValidatingEventArgs).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .First(c => c.GetParameters().Length == 3);
                // "Default Project" is expected to be an existing name, so validation cancels the
                // edit and posts a "must be unique" notice.
                var e = (DataGridViewCellValidatingEventArgs)ctor.Invoke(new object[] { 0, row.Index, (object)"Default Project" });
                FormMainHost.Call(f, "dataGridViewProject_CellValidating", grid, e);
                Assert.True(e.Cancel);
            });
            Assert.Equal(Path.Combine(folder, "config"), applied);
            Assert.Contains(notices, t => t.Contains("must be unique"));

            string[] folders = null;
            // The second run reopens the form and reads the Folder column, showing the new project
            // was saved.
            FormMainHost.Run(f => folders = FormMainHost.Get<DataGridView>(f, "dataGridViewProject").Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells["Folder"].Value)).ToArray());
            Assert.Contains(folder, folders);
        }

        [Fact]
        public void ProjectCellEditIsKeptAndSaved_ScanOutOfRangeRefused()
        {
            // A random suffix makes the name unique, so exactly one matching Project element is
            // expected in Project.xml.
            string name = "Alpha" + Guid.NewGuid().ToString("N").Substring(0, 6);
            object scan = null;
            var notices = FormMainHost.Run(f =>
            {
                var grid = FormMainHost.Get<DataGridView>(f, "dataGridViewProject");
                FormMainHost.Call(f, "AddNewProjectRow");
                var row = grid.Rows.Cast<DataGridViewRow>().Last(r => !r.IsNewRow);
                // Mimics typing into a cell: begin editing, set the editing control's text, mark
                // the cell dirty, then commit through EndEdit so that validation runs.
                void Type(string column, string text)
                {
                    grid.CurrentCell = row.Cells[column];
                    grid.BeginEdit(true);
                    grid.EditingControl.Text = text;
                    grid.NotifyCurrentCellDirty(true);
                    grid.EndEdit();
                    FormMainHost.Pump(300);
                }
                Type("ProjectName", name);
                scan = row.Cells["Scan"].Value;
                // Five milliseconds is below the 20 ms minimum, so validation refuses it.
                // CancelEdit then restores the earlier value.
                Type("Scan", "5");
                grid.CancelEdit();
                Assert.Equal(scan, row.Cells["Scan"].Value);
                Assert.Equal(name, row.Cells["ProjectName"].Value);
            });
            Assert.Contains(notices, t => t.Contains("Scan range: 20 ~ 300000 ms."));
            var saved = System.Xml.Linq.XDocument.Load(Path.Combine(FormMainHost.Home, "share", "SydeFen", "config", "Project.xml"));
            Assert.Single(saved.Descendants("Project"), p => (string)p.Attribute("Name") == name);
        }

        [Fact]
        public void RetentionPurgeDeletesOnlyFilesOlderThanTheDays()
        {
            string root = Path.Combine(FormMainHost.Home, "ret" + Guid.NewGuid().ToString("N"));
            // Creates a 16-byte samples file at root/yyyyMM/dd/samples_yyyyMMdd_00001.bin for the
            // date daysAgo days before today.
            string Make(int daysAgo)
            {
                var d = DateTime.Now.Date.AddDays(-daysAgo);
                string dir = Path.Combine(root, d.ToString("yyyyMM"), d.ToString("dd"));
                Directory.CreateDirectory(dir);
                string p = Path.Combine(dir, "samples_" + d.ToString("yyyyMMdd") + "_00001.bin");
                File.WriteAllBytes(p, new byte[16]);
                return p;
            }
            string old = Make(10), recent = Make(2);
            FileController.Instance.SetDataRootPath(root);
            // With a five-day limit, the file dated ten days ago is removed and the one dated two
            // days ago is kept.
            FileController.Instance.PurgeOlderThanDaysAsync(5).Wait();
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void ThemeChoiceIsStoredAndAppliedAndLogViewerShowsEntries()
        {
            string logText = null;
            FormMainHost.Run(f =>
            {
                // With this box unchecked, the test expects the theme to take effect at once
                // rather than on the next start.
                FormMainHost.Get<CheckBox>(f, "checkBoxApplyThemeOnRestart").Checked = false;
                // A box outside the tab pages that is hidden while the theme changes has the theme when it is shown.
                var hidden = new TextBox { Visible = false };
                f.Controls.Add(hidden);
                FormMainHost.Get<RadioButton>(f, "radioButtonThemeDark").Checked = true;
                FormMainHost.Pump(300);
                hidden.Visible = true;
                // The shown box must have taken the palette's input background, even though it was
                // hidden when the theme changed.
                Assert.Equal(FormMainHost.Get<SydeFen.Library.UI.Theming.ThemeManager>(f, "_themeManager").Palette.InputBack, hidden.BackColor);
                Assert.Equal("Dark", AppOptionsStore.LoadOrDefault().Theme);
                Assert.Equal(SydeFen.Library.UI.Theming.ThemeKind.Dark,
                    FormMainHost.Get<SydeFen.Library.UI.Theming.ThemeManager>(f, "_themeManager").Palette.Kind);
                // Switching back to Light leaves the stored theme as Light for later runs, which
                // the final assertion confirms.
                FormMainHost.Get<RadioButton>(f, "radioButtonThemeLight").Checked = true;

                LogLibrary.Klog.Info("marker-entry-42");
                FormMainHost.Pump(500);
                var tabLog = FormMainHost.Get<TabPage>(f, "tabLog");
                // The log text is read from every TextBox anywhere under the log tab.
                logText = string.Join("\n", All(tabLog).OfType<TextBox>().Select(t => t.Text));
            });
            Assert.Contains("marker-entry-42", logText);
            Assert.Equal("Light", AppOptionsStore.LoadOrDefault().Theme);
        }

        /// <summary>
        /// Yields every descendant of c depth-first, each control before its children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> All(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        [Fact]
        public void ClosingSavesNetToolsSettingsThatTheNextStartReads()
        {
            FormMainHost.Run(f =>
            {
                // These values are saved when the form closes and are read back in the second run.
                FormMainHost.Get<TextBox>(f, "IpAddressStart").Text = "127.0.0.5";
                FormMainHost.Get<TextBox>(f, "IpAddressEnd").Text = "127.0.0.6";
            });
            string start = null;
            FormMainHost.Run(f => start = FormMainHost.Get<TextBox>(f, "IpAddressStart").Text);
            Assert.Equal("127.0.0.5", start);
        }
    }
}
