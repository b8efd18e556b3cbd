/*
 * Switches the active project to the grid's selected row, and provides the grid lookups and checks
 * behind that switch. ApplySelectedProjectFromMenuAsync runs one switch at a time and refuses
 * while the PLC is connected or signal simulation runs. It checks the row's name and folder, loads
 * folder-local settings off the UI thread into the row, and saves the previous project's settings
 * when the name changes. It then records the new data folder, rolling back on failure, and applies
 * scan interval, highlight, PLC configuration scope, PLCType lock, channel rebuild and title in
 * that order. _currentAppliedProjectName is the shared state: MarkAppliedProjectRow writes it, and
 * the other helpers find the applied row by it with case-insensitive matching that skips the
 * grid's new-row placeholder.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;

using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;
using System.Threading;
using System.Drawing;
using System.Threading.Tasks;
using SydeFen.Config;
using SydeFen.Draleren;
namespace SydeFen
{
    partial class FormMain
    {
        /// <summary>
        /// Applies the project in the grid's current row. Each check that fails returns before
        /// anything is changed. Once the folder checks pass, steps run in a fixed order, so every
        /// later step sees the row values and the data folder already written by the earlier ones.
        /// </summary>
        private async Task ApplySelectedProjectFromMenuAsync()
        {
            // [ADDED] Prevent re-entry/double-trigger (e.g., same row clicked repeatedly or event raised twice)
            if (Interlocked.Exchange(ref _projectSwitchInProgress, 1) == 1)
            {
                try { LogLibrary.Klog.Info("[Project] Switch request ignored because another switch is already running.", nameof(ApplySelectedProjectFromMenuAsync)); } catch { }
                // Interlocked.Exchange wrote 1 and returned the old value. This early return sits
                // outside the try, so the finally block does not reset the flag that the running
                // switch still owns.
                return;
            }

            try
            {
                // Every return from here on passes through the finally block, which clears the
                // busy UI and releases the guard. When that happens before the UI was marked busy,
                // it only re-enables controls that were already enabled.
                if (dataGridViewProject == null) return;
                // Project cannot change while the PLC is connected or the signal simulation is running.
                if (!CanChangeProjectNow(true)) return;

                // CurrentCell is null when no cell has focus; -1 then fails the range check below.
                int selectedRowIndex = dataGridViewProject.CurrentCell?.RowIndex ?? -1;
                if (selectedRowIndex < 0 || selectedRowIndex >= dataGridViewProject.Rows.Count) return;

                var row = dataGridViewProject.Rows[selectedRowIndex];
                if (row == null || row.IsNewRow) return;

                // Convert.ToString plus the null fallback turns a null or DBNull cell into an
                // empty string, so blank checks work instead of throwing.
                string nextProjectName = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                string nextProjectFolder = System.Convert.ToString(row.Cells[Folder.Name]?.Value ?? string.Empty).Trim();

                // [ADDED] Capture previous project identity before switching (used for safe save-on-switch).
                string prevProjectName = (_currentAppliedProjectName ?? string.Empty).Trim();
                // The previous folder is found by looking up the previously applied name in the
                // grid. It stays empty when no row has that name, and the saves and rollback below
                // then receive an empty folder.
                string prevProjectFolder = string.Empty;
                try
                {
                    int prevRowIndex = FindProjectRowIndexByName(prevProjectName);
                    if (prevRowIndex >= 0 && prevRowIndex < dataGridViewProject.Rows.Count)
                        prevProjectFolder = System.Convert.ToString(dataGridViewProject.Rows[prevRowIndex].Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                }
                catch { prevProjectFolder = string.Empty; }

                // Runs before any side effect. A blank name moves the current cell to the name
                // column and aborts the switch.
                if (!EnsureProjectNameNotBlank(selectedRowIndex, true)) return;

                // [ADDED] Required Folder rule: project selection must always have a valid Folder.
                if (string.IsNullOrWhiteSpace(nextProjectFolder) || !Directory.Exists(nextProjectFolder))
                {
                    try
                    {
                        MessageBox.Show(this, "The selected project folder does not exist, so the Active Project was not changed.\r\nPlease select an existing folder and try again.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch { }
                    // Moving the current cell to the Folder column puts the user on the value that
                    // has to change.
                    try { dataGridViewProject.CurrentCell = row.Cells[Folder.Name]; } catch { }
                    return;
                }

                // [ADDED] Block selecting a Folder already assigned to another project.
                if (ProjectFolderExistsExceptRow(nextProjectFolder, selectedRowIndex))
                {
                    try
                    {
                        MessageBox.Show(this, "The selected folder is already assigned to another project. Choose a different project folder.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch { }
                    // The current cell goes to Folder here as well, because the conflict is
                    // resolved by choosing another folder for this row.
                    try { dataGridViewProject.CurrentCell = row.Cells[Folder.Name]; } catch { }
                    return;
                }

                // From here on the grid and the project menu are disabled, so another selection
                // cannot start while the awaits below yield to the message loop.
                SetProjectSwitchUiBusy(true);

                // 1) 读取项目本地设置
                try
                {
                    // The row's current values are the defaults. LoadProjectLocalSettings receives
                    // copies by ref, and whatever it leaves in them is taken as the project's
                    // settings.
                    string nextPlcType = NormalizeProjectPlcTypeValue(System.Convert.ToString(row.Cells["PLCType"]?.Value ?? string.Empty).Trim());
                    int nextScanMs = GetProjectScanValueFromRow(selectedRowIndex);
                    string nextDescription = System.Convert.ToString(row.Cells["Description"]?.Value ?? string.Empty).Trim();

                    // ref arguments must be variables, so the lambda copies the values into its
                    // own locals, runs the load on a worker thread and returns all three as a
                    // tuple. The await resumes on the UI thread, where the grid may be written. If
                    // the load throws, the catch swallows it, the row keeps its old values and the
                    // switch continues.
                    var loaded = await Task.Run(() =>
                    {
                        string pType = nextPlcType;
                        int pScan = nextScanMs;
                        string pDesc = nextDescription;
                        LoadProjectLocalSettings(nextProjectFolder, ref pType, ref pScan, ref pDesc);
                        return Tuple.Create(pType, pScan, pDesc);
                    });
                    // These values are written into the grid row next, because later steps such as
                    // GetProjectScanValueFromRow and ApplyProjectPlcTypeLock read the row, not
                    // these locals.
                    nextPlcType = loaded.Item1;
                    nextScanMs = loaded.Item2;
                    nextDescription = loaded.Item3;

                    // [KEY] 关键：先把读取到的值回写到 Grid 当前行
                    row.Cells["PLCType"].Value = nextPlcType;
                    row.Cells["Scan"].Value = nextScanMs;
                    row.Cells["Description"].Value = nextDescription;
                }
                catch { }

                // [ADDED] Safety: only save previous project config when an actual project switch happened.
                try
                {
                    // Saving runs only when both names are non-blank and differ
                    // case-insensitively, so 'Line1' followed by 'line1' counts as a re-apply and
                    // saves nothing. It happens before the new data folder is recorded at the next
                    // step.
                    if (!string.IsNullOrWhiteSpace(prevProjectName) && !string.IsNullOrWhiteSpace(nextProjectName) && !string.Equals(prevProjectName, nextProjectName, StringComparison.OrdinalIgnoreCase))
                    {
                        // [ADDED] Persist the previous project's data folder
                        try { SydeFen.Config.ConfigPath.SaveDataFolder(prevProjectFolder); } catch { }
                        // [ADDED] Save previous project's plot settings before switching
                        try { _onlinePlot?.SaveConfigNow(); } catch { }
                        // [ADDED] Save previous project's communication settings before switching (scoped to prevProjectFolder)
                        var dlg = EnsurePlcDialogInstance();
                        dlg?.PlcDriverControl?.SaveProjectConfigByFolder(prevProjectFolder);
                    }
                }
                catch { }

                // On failure the catch has already written the previous folder back when it was
                // known. The method then returns before the highlight, _currentAppliedProjectName,
                // scan interval and title change, so those stay on the previous project. The
                // previous project's settings saved above stay saved.
                if (!TrySetActiveProjectDataFolder(nextProjectFolder, prevProjectFolder, showMessage: true)) return;

                // 3) 应用 scan 间隔到主驱动
                ApplyProjectScanInterval(GetProjectScanValueFromRow(selectedRowIndex));

                // 4) 更新当前 project 行颜色
                MarkAppliedProjectRow(selectedRowIndex);

                // The next samples are recorded under the applied project's folder.
                try { ValidateHistoryStorageConnectionAfterProjectLoad(); } catch { }
                // This runs after MarkAppliedProjectRow, which is where _currentAppliedProjectName
                // changes to the new name.
                try { UpdateOnlineRecordingDbFileLabel(); } catch { }

                // [ADDED] Apply project-isolated communication settings to PLC UI/driver
                try
                {
                    var dlg = EnsurePlcDialogInstance();
                    // Runs only after TrySetActiveProjectDataFolder succeeded, so the
                    // communication scope moves only to a folder whose config path was prepared.
                    dlg?.PlcDriverControl?.ApplyProjectConfigScope(nextProjectFolder, applyVisualHost: true);
                }
                catch { }

                // 5) 应用 PLCType 锁定
                ApplyProjectPlcTypeLock(selectedRowIndex);

                await Task.Yield(); // 让 UI 有机会刷新正在选中的行

                // 6) 重建通道/绘图区设置
                await RebuildOnlineChannelAndPlotSettingsForAppliedProjectAsync("ProjectApply");

                try { RefreshHistoryProjectComboItems(nextProjectName); } catch { }
                SaveDataFolderTextToXml(null);
                // The title prefers the grid's current-row name, which here is the row just
                // applied.
                UpdateFormTitleWithCurrentProjectName();

                // [ADDED] Project log: distinguish a real switch from a repeated same-project apply
                try
                {
                    if (!string.IsNullOrWhiteSpace(nextProjectName))
                    {
                        // prevProjectName was captured before MarkAppliedProjectRow overwrote the
                        // field. An empty previous name, as on the first apply, therefore logs as
                        // a switch from ''.
                        bool isSwitch = !string.Equals(prevProjectName, nextProjectName, StringComparison.OrdinalIgnoreCase);
                        if (isSwitch)
                            LogLibrary.Klog.Info("[Project] Switched: '" + prevProjectName + "' -> '" + nextProjectName + "' (Folder: " + nextProjectFolder + ")", nameof(ApplySelectedProjectFromMenuAsync));
                        else
                            LogLibrary.Klog.Info("[Project] Applied: '" + nextProjectName + "' (Folder: " + nextProjectFolder + ")", nameof(ApplySelectedProjectFromMenuAsync));
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
            finally
            {
                SetProjectSwitchUiBusy(false);

                // [ADDED] Release reentry guard
                try { Interlocked.Exchange(ref _projectSwitchInProgress, 0); } catch { }
            }
        }
        /// <summary>
        /// Turns the busy state on or off for both the project grid and the project menu, which
        /// together prevent a second selection during a switch. UseWaitCursor shows the wait cursor
        /// over child controls, and Cursor covers the form itself. Passing false enables both
        /// controls unconditionally.
        /// </summary>
        private void SetProjectSwitchUiBusy(bool busy)
        {
            try
            {
                if (dataGridViewProject != null)
                    dataGridViewProject.Enabled = !busy;

                if (_projectMenu != null)
                    _projectMenu.Enabled = !busy;

                UseWaitCursor = busy;
                Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Points the PLC driver control's configuration scope at the applied project's folder,
        /// found through its name. Does nothing when no row matches or that row's folder is blank;
        /// this path does not test whether the folder exists.
        /// </summary>
        private void SyncPlcConfigScopeForAppliedProject()
        {
            try
            {
                var rowIndex = FindProjectRowIndexByName(_currentAppliedProjectName);
                if (rowIndex < 0 || dataGridViewProject == null || rowIndex >= dataGridViewProject.Rows.Count) return;

                string folder = System.Convert.ToString(dataGridViewProject.Rows[rowIndex].Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(folder)) return;

                try
                {
                    var dlg = EnsurePlcDialogInstance();
                    dlg?.PlcDriverControl?.ApplyProjectConfigScope(folder, applyVisualHost: true);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when neither a PLC connection nor signal simulation is active. The
        /// shared static state is read first; only when it reports both idle is the dialog's driver
        /// control asked as well, which creates the dialog through EnsurePlcDialogInstance if
        /// needed. A single read that throws counts as idle, but an exception anywhere else returns
        /// false.
        /// </summary>
        private bool CanChangeProjectNow(bool showMessage)
        {
            try
            {
                bool connected = false;
                bool simulationRunning = false;

                try { connected = PlcDeviceUserControl.MelsecDriverSharedState.IsConnected; }
                catch { connected = false; }

                try { simulationRunning = PlcDeviceUserControl.MelsecDriverSharedState.IsSignalSimulationEnabled; }
                catch { simulationRunning = false; }

                // One active source is enough to block. For example, shared state idle but the
                // dialog control connected still returns false.
                if (!connected && !simulationRunning)
                {
                    // Fall back to querying the dialog's driver control directly.
                    try
                    {
                        var dlg = EnsurePlcDialogInstance();
                        connected = dlg?.PlcDriverControl?.IsConneted() ?? false;
                    }
                    catch
                    {
                    }

                    try
                    {
                        var dlg = EnsurePlcDialogInstance();
                        simulationRunning = dlg?.PlcDriverControl?.IsSignalSimulationEnabled() ?? false;
                    }
                    catch
                    {
                    }
                }

                if (!connected && !simulationRunning) return true;

                if (showMessage)
                {
                    try
                    {
                        MessageBox.Show(this, "The currently active project cannot be changed.\r\nDisconnect the PLC or stop the simulation, then try again.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch
                    {
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resets every row to system colors, then paints the given row orange and records its
        /// trimmed name in _currentAppliedProjectName. An out-of-range index such as -1 only clears
        /// the highlights and leaves the field unchanged.
        /// </summary>
        private void MarkAppliedProjectRow(int rowIndex)
        {
            try
            {
                if (dataGridViewProject == null) return;

                // 先全部恢复默认颜色（避免上一次的高亮残留）
                // Rows use system colors; the applied row gets an explicit color.
                for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                {
                    var r2 = dataGridViewProject.Rows[i];
                    if (r2 == null || r2.IsNewRow) continue;
                    r2.DefaultCellStyle.BackColor = SystemColors.Window;
                    r2.DefaultCellStyle.ForeColor = SystemColors.ControlText;
                }

                if (rowIndex < 0 || rowIndex >= dataGridViewProject.Rows.Count) return;

                var row = dataGridViewProject.Rows[rowIndex];
                if (row == null || row.IsNewRow) return;

                // [ADDED] Track current applied project by project name only (not by PLC type)
                try
                {
                    // The name is stored rather than the index, so a later
                    // FindProjectRowIndexByName still finds the row after rows are added or moved.
                    _currentAppliedProjectName = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                }
                catch { _currentAppliedProjectName = string.Empty; }

                row.DefaultCellStyle.BackColor = Color.Orange;
                row.DefaultCellStyle.ForeColor = Color.Black;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first row whose trimmed name matches case-insensitively. Returns -1 for a
        /// null or blank name, a missing grid, no match or an exception. When two names differ only
        /// by case, the upper row wins.
        /// </summary>
        private int FindProjectRowIndexByName(string projectName)
        {
            try
            {
                if (dataGridViewProject == null) return -1;
                string targetProjectName = (projectName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(targetProjectName)) return -1;

                for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                {
                    var row = dataGridViewProject.Rows[i];
                    if (row == null || row.IsNewRow) continue;

                    string rowProjectName = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                    if (string.Equals(rowProjectName, targetProjectName, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Prepares the project config path for the file name channels.online.xml and then records
        /// the folder as the data folder; either step failing goes to the catch. The catch writes
        /// rollbackFolder back only when it is non-blank, so with a blank rollback nothing is
        /// restored. Returns true only when both steps succeed.
        /// </summary>
        private bool TrySetActiveProjectDataFolder(string folder, string rollbackFolder, bool showMessage)
        {
            try
            {
                string projectConfigFolder;
                if (!SydeFen.Config.ConfigPath.TryPrepareProjectConfigPath(folder, "channels.online.xml", out projectConfigFolder) || string.IsNullOrWhiteSpace(projectConfigFolder))
                    throw new InvalidOperationException("The project config folder is not available.");

                if (!SydeFen.Config.ConfigPath.SaveDataFolder(folder))
                    throw new InvalidOperationException("DataFolder.XML could not be updated.");

                return true;
            }
            catch
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(rollbackFolder))
                        SydeFen.Config.ConfigPath.SaveDataFolder(rollbackFolder);
                }
                catch
                {
                }

                if (showMessage)
                {
                    try
                    {
                        MessageBox.Show(this, "The project configuration path could not be prepared.\r\nThe project was not applied.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    catch
                    {
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Gives a folder a comparable form: trimmed, made absolute against the current directory,
        /// with trailing separators stripped, so 'D:\Data\' and 'D:\Data' both become 'D:\Data'.
        /// Null or blank input returns an empty string.
        /// </summary>
        private static string NormalizeProjectFolderPath(string folder)
        {
            try
            {
                string p = (folder ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(p)) return string.Empty;
                string full = Path.GetFullPath(p);

                string root = Path.GetPathRoot(full) ?? string.Empty;
                // A drive root is returned as is, because stripping 'C:\' to 'C:' would turn it
                // into a drive-relative path.
                if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                    return root;

                return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                // When GetFullPath throws, for example on invalid path characters, only trimming
                // and separator stripping apply.
                return (folder ?? string.Empty).Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Compares normalized paths case-insensitively, so 'd:\data\' in another row collides with
        /// 'D:\Data'. exceptRowIndex skips the row being applied or edited, and rows with blank
        /// folders never collide.
        /// </summary>
        private bool ProjectFolderExistsExceptRow(string folder, int exceptRowIndex)
        {
            try
            {
                if (dataGridViewProject == null) return false;
                string target = NormalizeProjectFolderPath(folder);
                if (string.IsNullOrWhiteSpace(target)) return false;

                for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                {
                    if (i == exceptRowIndex) continue;
                    var row = dataGridViewProject.Rows[i];
                    if (row == null || row.IsNewRow) continue;

                    string rowFolder = NormalizeProjectFolderPath(System.Convert.ToString(row.Cells[Folder.Name]?.Value ?? string.Empty));
                    if (string.IsNullOrWhiteSpace(rowFolder)) continue;

                    if (string.Equals(rowFolder, target, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Compares trimmed text only, without path normalization, so 'D:\Data\' does not match
        /// 'D:\Data'. Rows without a name are never returned.
        /// </summary>
        private int FindProjectRowIndexByFolder(string folder)
        {
            try
            {
                if (dataGridViewProject == null) return -1;
                string target = (folder ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(target)) return -1;

                for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                {
                    var row = dataGridViewProject.Rows[i];
                    if (row == null || row.IsNewRow) continue;

                    string rowProjectName = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(rowProjectName)) continue; // Rows without a project name are not usable project identifiers.

                    string rowFolder = System.Convert.ToString(row.Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                    if (string.Equals(rowFolder, target, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Returns true only for an in-range, non-placeholder row with a non-blank name. For a
        /// blank name it moves the current cell to the name column whether or not the message is
        /// shown. Out-of-range and placeholder rows return false without a message.
        /// </summary>
        private bool EnsureProjectNameNotBlank(int rowIndex, bool showMessage)
        {
            try
            {
                if (dataGridViewProject == null) return false;
                if (rowIndex < 0 || rowIndex >= dataGridViewProject.Rows.Count) return false;

                var row = dataGridViewProject.Rows[rowIndex];
                if (row == null || row.IsNewRow) return false;

                string name = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(name)) return true;

                if (showMessage)
                {
                    try { MessageBox.Show(this, "Project name cannot be empty.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                }
                try { dataGridViewProject.CurrentCell = row.Cells[ProjectName.Name]; } catch { }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Expects an already trimmed name, because only row values are trimmed: ' A' does not
        /// match a row named 'A'. A null name compares as empty and so matches rows with blank
        /// names.
        /// </summary>
        private bool ProjectNameExists(string projectName)
        {
            try
            {
                if (dataGridViewProject == null) return false;
                for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                {
                    var row = dataGridViewProject.Rows[i];
                    if (row == null || row.IsNewRow) continue;
                    string v = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                    if (string.Equals(v, projectName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Trims the target itself and treats a blank target as no conflict. exceptRowIndex leaves
        /// out the row being renamed, so it cannot collide with its own name.
        /// </summary>
        private bool ProjectNameExistsExceptRow(string projectName, int exceptRowIndex)
        {
            try
            {
                if (dataGridViewProject == null) return false;
                string target = (projectName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(target)) return false;

                for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                {
                    if (i == exceptRowIndex) continue;
                    var row = dataGridViewProject.Rows[i];
                    if (row == null || row.IsNewRow) continue;
                    string v = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                    if (string.Equals(v, target, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// A row counts only when its trimmed name is non-blank. Rows that have only a folder, and
        /// the new-row placeholder, do not count.
        /// </summary>
        private bool HasRegisteredProjects()
        {
            try
            {
                if (dataGridViewProject == null) return false;
                for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                {
                    var row = dataGridViewProject.Rows[i];
                    if (row == null || row.IsNewRow) continue;
                    string name = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(name)) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// With named rows present, puts the orange highlight back on the applied project's row
        /// when that row still exists. With none, it clears all highlights and updates the title,
        /// which then falls back to the Default Project text because no row has a name.
        /// </summary>
        private void EnsureDefaultFolderWhenNoProjects()
        {
            try
            {
                if (HasRegisteredProjects())
                {
                    // [ADDED] Restore orange only when an actual current project row exists.
                    int rowIndex = FindProjectRowIndexByName(_currentAppliedProjectName);
                    if (rowIndex >= 0) MarkAppliedProjectRow(rowIndex);
                    return;
                }

                MarkAppliedProjectRow(-1); // [ADDED] Empty no-project state is not "current project".
                try { UpdateFormTitleWithCurrentProjectName(); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the name in the grid's current row, so selecting a row shows its name before it
        /// is applied. Only when that name is blank or missing is the applied project's row used,
        /// and otherwise the Default Project text. The leading space is part of the returned title.
        /// </summary>
        private string GetCurrentProjectNameForTitle()
        {
            try
            {
                if (dataGridViewProject != null)
                {
                    int selectedRowIndex = dataGridViewProject.CurrentCell?.RowIndex ?? -1;
                    if (selectedRowIndex >= 0 && selectedRowIndex < dataGridViewProject.Rows.Count)
                    {
                        var row = dataGridViewProject.Rows[selectedRowIndex];
                        if (row != null && !row.IsNewRow)
                        {
                            string selectedName = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                            if (!string.IsNullOrWhiteSpace(selectedName))
                                return " Project : " + selectedName;
                        }
                    }

                    int rowIndex = FindProjectRowIndexByName(_currentAppliedProjectName);
                    if (rowIndex >= 0 && rowIndex < dataGridViewProject.Rows.Count)
                    {
                        var row = dataGridViewProject.Rows[rowIndex];
                        if (row != null && !row.IsNewRow)
                        {
                            string name = System.Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                            if (!string.IsNullOrWhiteSpace(name))
                                return " Project : " + name;
                        }
                    }
                }
            }
            catch
            {
            }

            return " Project : Default Project";
        }

        private void UpdateFormTitleWithCurrentProjectName()
        {
            try
            {
                this.Text = GetCurrentProjectNameForTitle();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one default row only when no row has a name, then makes it the current and selected
        /// row, where ApplySelectedProjectFromMenuAsync reads it. Returns true only when a row was
        /// added. The value array is ordered name, folder, PLC type, scan, description.
        /// </summary>
        private bool EnsureDefaultProjectRowExists()
        {
            try
            {
                if (dataGridViewProject == null) return false;
                if (HasRegisteredProjects()) return false;

                int newRowIndex = dataGridViewProject.Rows.Add(new object[] { DefaultProjectName, DefaultProjectFolder, NormalizeProjectPlcTypeValue("Melsec_Q"), ProjectScanDefaultIntervalMs, string.Empty });
                // [KEY] 避免 ValueType 绑定在某些情况下直接赋 Object 导致 InvalidCastException
                try { dataGridViewProject.Rows[newRowIndex].Cells["Scan"].Value = ProjectScanDefaultIntervalMs; } catch { }

                if (newRowIndex >= 0 && newRowIndex < dataGridViewProject.Rows.Count)
                {
                    dataGridViewProject.ClearSelection();
                    dataGridViewProject.CurrentCell = dataGridViewProject.Rows[newRowIndex].Cells[0];
                    dataGridViewProject.Rows[newRowIndex].Selected = true;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows a status message, yields once so it can paint, and then refreshes the DB file list
        /// for the picked month, logging the old and new selected paths. Setting
        /// _suppressHistoryMonthValueChanged lets code change the picker without this refresh.
        /// Every step catches its own exceptions, because an exception escaping an async void
        /// handler is raised on the UI synchronization context.
        /// </summary>
        private async void dateTimePickerHistoryMonth_ValueChanged(object sender, EventArgs e)
        {
            if (_suppressHistoryMonthValueChanged) return;

            try
            {
                // Captured before the refresh, so the log can show the previous path next to the
                // new one.
                string previousPath = string.Empty;
                try { previousPath = GetSelectedHistoryDbFilePath(); } catch { previousPath = string.Empty; }

                try
                {
                    SetHistoryStatusText("Month changed. Refreshing DB file list...", Color.DarkOrange);
                    // Refresh paints the status strip now, because the UI thread stays busy until
                    // the yield below.
                    try { statusStripHistory?.Refresh(); } catch { }
                }
                catch { }

                try
                {
                    await Task.Yield();
                }
                catch
                {
                }

                try
                {
                    // BeginInvoke queues the refresh behind pending messages, so the status text
                    // paints first. If BeginInvoke throws, for example because the window handle
                    // is not created, the catch runs the same refresh synchronously.
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            DateTime selectedMonth = GetSelectedHistoryYearMonth();
                            RefreshHistoryDbFileComboItems(selectedMonth, null);

                            try
                            {
                                string currentPath = GetSelectedHistoryDbFilePath();
                                LogLibrary.Klog.Info($"[History] DB refreshed (Month changed): '{previousPath}' -> '{currentPath}' (Month: {selectedMonth:yyyy-MM})", nameof(dateTimePickerHistoryMonth_ValueChanged));
                            }
                            catch
                            {
                            }
                        }
                        catch { }
                    }));
                }
                catch
                {
                    DateTime selectedMonth = GetSelectedHistoryYearMonth();
                    RefreshHistoryDbFileComboItems(selectedMonth, null);

                    try
                    {
                        string currentPath = GetSelectedHistoryDbFilePath();
                        LogLibrary.Klog.Info($"[History] DB refreshed (Month changed): '{previousPath}' -> '{currentPath}' (Month: {selectedMonth:yyyy-MM})", nameof(dateTimePickerHistoryMonth_ValueChanged));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
