/*
 * Manages the project grid on the main form. Each row holds a project name, folder, PLC type and
 * scan interval, and the applied project is the row whose name matches _currentAppliedProjectName.
 * InitializeProjectGridUi wires extra handlers, fills the PLC type combo and attaches a context
 * menu for add, delete and apply. An edit passes through CellBeginEdit, which records the applied
 * row's folder into _projectFolderEditOriginalPath. CellValidating then rejects bad values, and
 * CellValidated live-applies the scan interval, PLC type lock and folder change to the running
 * session before clearing that recorded path. Changes are persisted through
 * SaveDataFolderTextToXml, and most steps sit in empty catch blocks, so a failure in one is
 * swallowed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using SydeFen.Config;
using SydeFen.Draleren;

namespace SydeFen
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Reads the row's Scan cell as milliseconds and passes it through
        /// ClampProjectScanIntervalMs. Any failure falls back to the clamped current
        /// _projectScanIntervalMs, so callers always get a usable interval. Failures include an
        /// out-of-range index, the new-row placeholder, a missing Scan column, unparsable text or
        /// an exception. For example, a cell holding " 250 " trims and parses to 250 before
        /// clamping, while "abc" yields the current interval.
        /// </summary>
        private int GetProjectScanValueFromRow(int rowIndex)
        {
            try
            {
                if (dataGridViewProject == null) return ClampProjectScanIntervalMs(this._projectScanIntervalMs);
                if (rowIndex < 0 || rowIndex >= dataGridViewProject.Rows.Count)
                    return ClampProjectScanIntervalMs(this._projectScanIntervalMs);

                var row = dataGridViewProject.Rows[rowIndex];
                if (row == null || row.IsNewRow)
                    return ClampProjectScanIntervalMs(this._projectScanIntervalMs);

                var scanCell = row.Cells["Scan"];
                if (scanCell == null)
                    return ClampProjectScanIntervalMs(this._projectScanIntervalMs);

                int parsed;
                // A null Value becomes empty text, which fails TryParse and takes the fallback;
                // trimming lets values with surrounding spaces parse.
                var raw = (Convert.ToString(scanCell.Value ?? string.Empty) ?? string.Empty).Trim();
                if (!int.TryParse(raw, out parsed))
                    return ClampProjectScanIntervalMs(this._projectScanIntervalMs);

                return ClampProjectScanIntervalMs(parsed);
            }
            catch { return ClampProjectScanIntervalMs(this._projectScanIntervalMs); }
        }

        /// <summary>
        /// Stores the clamped interval first, then pushes it to the online plot if one exists. A
        /// failure inside the plot call is swallowed on its own, so the field keeps the new value
        /// even when the plot did not accept it.
        /// </summary>
        private void ApplyProjectScanInterval(int intervalMs)
        {
            try
            {
                this._projectScanIntervalMs = ClampProjectScanIntervalMs(intervalMs);
                try { _onlinePlot?.SetSamplingIntervalMs(this._projectScanIntervalMs); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Maps a position among real data rows to a grid row index by counting only rows that are
        /// neither null nor the new-row placeholder. Returns -1 for a negative index, a missing
        /// grid, an index past the last data row or any exception. With no skipped rows ahead of
        /// it, data index 2 maps to grid row 2.
        /// </summary>
        private int GetGridRowIndexByDataIndex(int dataIndex)
        {
            if (dataIndex < 0) return -1;
            try
            {
                if (dataGridViewProject == null) return -1;
                int counter = -1;
                for (int r = 0; r < dataGridViewProject.Rows.Count; r++)
                {
                    var row = dataGridViewProject.Rows[r];
                    if (row == null || row.IsNewRow) continue;
                    counter++;
                    if (counter == dataIndex) return r;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Skipped while _suppressProjectGridEvents is set, so programmatic grid changes do not
        /// trigger these refreshes. Each refresh has its own try, so one failing does not stop the
        /// ones after it.
        /// </summary>
        private void dataGridViewProject_SelectionChanged(object sender, EventArgs e)
        {
            if (_suppressProjectGridEvents) return;

            try { EnsureDefaultFolderWhenNoProjects(); } catch { }
            try { RefreshHistoryProjectComboItems(null); } catch { }
            try { SaveDataFolderTextToXml(null); } catch { }
            try { UpdateFormTitleWithCurrentProjectName(); } catch { }
        }

        private void dataGridViewProject_CellValidated(object sender, DataGridViewCellEventArgs e)
        {
            if (_suppressProjectGridEvents) return;

            try
            {
                // Handles a rename of the ProjectName column. When the lookup for the applied name
                // returns a negative index, the edited row's trimmed new name becomes the applied
                // name, and a blank name is ignored. For example, with the applied name Project1
                // and the lookup returning -1, editing a name cell to LineA makes LineA the
                // applied name.
                if (e != null && e.RowIndex >= 0 && e.ColumnIndex >= 0 && dataGridViewProject != null)
                {
                    var col = dataGridViewProject.Columns[e.ColumnIndex];
                    if (col != null && string.Equals(col.Name, this.ProjectName.Name, StringComparison.Ordinal))
                    {
                        var activeRow = FindProjectRowIndexByName(_currentAppliedProjectName);
                        if (activeRow < 0)
                        {
                            var editedRow = dataGridViewProject.Rows[e.RowIndex];
                            if (editedRow != null && !editedRow.IsNewRow)
                            {
                                var newName = (Convert.ToString(editedRow.Cells[this.ProjectName.Name]?.Value ?? string.Empty) ?? string.Empty).Trim();
                                if (!string.IsNullOrWhiteSpace(newName)) _currentAppliedProjectName = newName;
                            }
                        }
                    }
                }

                // Live-apply scan/PLC type changes from Project grid.
                if (e != null && e.RowIndex >= 0)
                {
                    // Runs for an edit in any column. When the row has a non-blank folder and is
                    // the applied row, the scan interval and PLC type lock are re-read from the
                    // row, so a validated Scan or PLCType change takes effect immediately.
                    var row = dataGridViewProject?.Rows[e.RowIndex];
                    var folder = (Convert.ToString(row?.Cells[this.Folder.Name]?.Value ?? string.Empty) ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(folder))
                    {
                        if (IsCurrentAppliedProjectRow(e.RowIndex))
                        {
                            ApplyProjectScanInterval(GetProjectScanValueFromRow(e.RowIndex));
                            ApplyProjectPlcTypeLock(e.RowIndex);
                        }
                    }

                    // When Project Folder is changed manually in grid, re-scan project/plot data for a live session.
                    try
                    {
                        // A Folder edit on the applied row is live-applied only while
                        // CanChangeProjectNow(false) allows it. Otherwise the new path stays in
                        // the grid without switching the session.
                        var col = (e.ColumnIndex >= 0 && dataGridViewProject != null && e.ColumnIndex < dataGridViewProject.Columns.Count)
                            ? dataGridViewProject.Columns[e.ColumnIndex]
                            : null;
                        if (col != null && string.Equals(col.Name, this.Folder.Name, StringComparison.Ordinal))
                        {
                            if (IsCurrentAppliedProjectRow(e.RowIndex))
                            {
                                if (CanChangeProjectNow(false))
                                {
                                    try
                                    {
                                        // oldName is the path CellBeginEdit recorded for the
                                        // applied row before editing. When both paths are set and
                                        // differ ignoring case, the old folder and the plot
                                        // configuration are saved before the switch, so settings
                                        // stay with the folder they were made under.
                                        var asgilname = (Convert.ToString(row?.Cells[this.Folder.Name]?.Value ?? string.Empty) ?? string.Empty).Trim();
                                        var oldName = (_projectFolderEditOriginalPath ?? string.Empty).Trim();
                                        if (!string.IsNullOrWhiteSpace(oldName)
                                            && !string.IsNullOrWhiteSpace(asgilname)
                                            && !string.Equals(oldName, asgilname, StringComparison.OrdinalIgnoreCase))
                                        {
                                            try { SydeFen.Config.ConfigPath.SaveDataFolder(oldName); } catch { }
                                            try { _onlinePlot?.SaveConfigNow(); } catch { }
                                        }

                                        // If switching to the new folder fails, the cell is set
                                        // back to the recorded path. The return leaves the whole
                                        // handler, so the guard reset, column resize and XML save
                                        // further down do not run for this edit.
                                        if (!TrySetActiveProjectDataFolder(asgilname, oldName, true))
                                        {
                                            // Restore to the previous valid folder (applied project path).
                                            try { row.Cells[this.Folder.Name].Value = oldName; } catch { }
                                            return;
                                        }

                                        // On success the PLC driver configuration is rescoped to
                                        // the new folder. The scan, PLC lock and rebuild calls
                                        // below sit outside this inner try, so they still run if
                                        // anything in it throws.
                                        var plcDlg = EnsurePlcDialogInstance();
                                        plcDlg?.PlcDriverControl?.ApplyProjectConfigScope(asgilname, true);
                                    }
                                    catch { }

                                    ApplyProjectScanInterval(GetProjectScanValueFromRow(e.RowIndex));
                                    ApplyProjectPlcTypeLock(e.RowIndex);
                                    // The string argument labels what triggered the rebuild; the
                                    // folder picker path in CellClick passes its own label.
                                    RebuildOnlineChannelAndPlotSettingsForAppliedProject("ProjectFolderCellValidated");
                                }
                            }
                        }
                    }
                    catch { }

                    // Clear guard after edit ends.
                    try
                    {
                        // Clears the recorded original path once a Folder cell has been validated,
                        // so the next edit compares against a value freshly recorded by
                        // CellBeginEdit.
                        var col = (e.ColumnIndex >= 0 && dataGridViewProject != null && e.ColumnIndex < dataGridViewProject.Columns.Count)
                            ? dataGridViewProject.Columns[e.ColumnIndex]
                            : null;
                        if (col != null && string.Equals(col.Name, this.Folder.Name, StringComparison.Ordinal))
                            _projectFolderEditOriginalPath = string.Empty;
                    }
                    catch { }
                }
            }
            catch { }

            // After the column-specific work, the resize runs for real cell positions, and the
            // default-folder check and XML save run for every validated cell that did not take the
            // early return above.
            try { if (e != null && e.RowIndex >= 0 && e.ColumnIndex >= 0) AutoResizeProjectGridColumnsOnce(); } catch { }

            try { EnsureDefaultFolderWhenNoProjects(); } catch { }
            try { SaveDataFolderTextToXml(null); } catch { }
        }

        /// <summary>
        /// Follows the same persistence path as a selection change. After the user deletes a row, a
        /// default folder is ensured if no projects remain, and the grid is saved.
        /// </summary>
        private void dataGridViewProject_UserDeletedRow(object sender, DataGridViewRowEventArgs e)
        {
            if (_suppressProjectGridEvents) return;
            try { EnsureDefaultFolderWhenNoProjects(); } catch { }
            try { SaveDataFolderTextToXml(null); } catch { }
        }

        /// <summary>
        /// Opens a folder picker when a Folder cell is clicked. On the applied row, any click is
        /// first gated by CanChangeProjectNow(true), before the column is checked. A row whose
        /// project name is blank is refused through EnsureProjectNameNotBlank.
        /// </summary>
        private void dataGridViewProject_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (dataGridViewProject == null) return;

                var row = dataGridViewProject.Rows[e.RowIndex];
                if (row == null || row.IsNewRow) return;

                if (IsCurrentAppliedProjectRow(e.RowIndex) && !CanChangeProjectNow(true))
                    return;

                var col = dataGridViewProject.Columns[e.ColumnIndex];
                if (col == null || !string.Equals(col.Name, this.Folder.Name, StringComparison.Ordinal)) return;

                if (!EnsureProjectNameNotBlank(e.RowIndex, true))
                    return;

                // current serves twice: as the picker's starting folder and as the old folder
                // whose settings are saved and restored further down. A blank cell falls back to
                // the applied project's folder, then to DefaultProjectFolder.
                var current = (Convert.ToString(row.Cells[this.Folder.Name]?.Value ?? string.Empty) ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(current))
                    current = GetAppliedProjectFolderPathOrDefault();
                if (string.IsNullOrWhiteSpace(current))
                    current = DefaultProjectFolder;

                string selectedPath = string.Empty;
                using (var dlg = new FolderBrowserDialog())
                {
                    try { dlg.Description = "Select existing project folder."; } catch { }
                    // Creating a new folder is hidden, and the start path is preselected only when
                    // it exists, keeping to the rule that a project folder must already exist.
                    try { dlg.ShowNewFolderButton = false; } catch { }
                    try { if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current)) dlg.SelectedPath = current; } catch { }

                    DialogResult dr = DialogResult.None;
                    try { dr = dlg.ShowDialog(this); } catch { dr = DialogResult.None; }
                    // Cancelling or closing the dialog, or an exception while showing it, ends the
                    // click with no change.
                    if (dr != DialogResult.OK) return;

                    try { selectedPath = (dlg.SelectedPath ?? string.Empty).Trim(); } catch { selectedPath = string.Empty; }
                }

                if (string.IsNullOrWhiteSpace(selectedPath)) return;
                if (!Directory.Exists(selectedPath)) return;

                // The chosen path is checked against the other rows before being written, so the
                // picker cannot put a folder already used by another project into this cell.
                if (ProjectFolderExistsExceptRow(selectedPath, e.RowIndex))
                {
                    try { MessageBox.Show(this, "Each project must use a different folder. This folder is already assigned to another project.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                    return;
                }

                row.Cells[this.Folder.Name].Value = selectedPath;
                try { dataGridViewProject.CurrentCell = row.Cells[this.Folder.Name]; } catch { }

                // Clicking Project Folder should update the active/display folder immediately (live project), not wait for cell-validated.
                try
                {
                    // The picker applies the change to the live session at once, using current as
                    // the old folder. When the paths differ ignoring case, the old folder's
                    // settings are saved first, and a failed switch writes current back into the
                    // cell. If the cell was blank, current is the fallback folder, so that
                    // folder's settings are the ones saved.
                    if (IsCurrentAppliedProjectRow(e.RowIndex) && CanChangeProjectNow(false))
                    {
                        // When editing the currently applied project, persist the old folder's settings first.
                        if (!string.IsNullOrWhiteSpace(current)
                            && !string.IsNullOrWhiteSpace(selectedPath)
                            && !string.Equals(current, selectedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            try { SydeFen.Config.ConfigPath.SaveDataFolder(current); } catch { }
                            try { _onlinePlot?.SaveConfigNow(); } catch { }
                        }

                        if (!TrySetActiveProjectDataFolder(selectedPath, current, true))
                        {
                            try { row.Cells[this.Folder.Name].Value = current; } catch { }
                            return;
                        }

                        try
                        {
                            var plcDlg = EnsurePlcDialogInstance();
                            plcDlg?.PlcDriverControl?.ApplyProjectConfigScope(selectedPath, true);
                        }
                        catch { }

                        // Re-apply scan/plc after changing active project.
                        ApplyProjectScanInterval(GetProjectScanValueFromRow(e.RowIndex));
                        ApplyProjectPlcTypeLock(e.RowIndex);
                        RebuildOnlineChannelAndPlotSettingsForAppliedProject("ProjectFolderChangedByPicker");
                    }
                }
                catch { }

                // Runs whether or not the row was the applied one, so a folder picked on any row
                // is persisted.
                try { SaveDataFolderTextToXml(null); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// On a right-click over a data row, replaces the selection with that row and moves the
        /// current cell there. This matters because DeleteSelectedProjectRow acts on the
        /// CurrentCell's row, not on the highlighted rows. A click with column index -1 puts the
        /// current cell in the first column.
        /// </summary>
        private void dataGridViewProject_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                if (e.Button != MouseButtons.Right) return;
                if (dataGridViewProject == null) return;

                // Select / focus the row under the cursor so context menu controls target the right row.
                if (e.RowIndex < 0 || e.RowIndex >= dataGridViewProject.Rows.Count)
                    return;

                var row = dataGridViewProject.Rows[e.RowIndex];
                if (row == null || row.IsNewRow) return;

                dataGridViewProject.ClearSelection();
                row.Selected = true;

                if (e.ColumnIndex >= 0 && e.ColumnIndex < dataGridViewProject.Columns.Count)
                    dataGridViewProject.CurrentCell = row.Cells[e.ColumnIndex];
                else
                    dataGridViewProject.CurrentCell = row.Cells[0];
            }
            catch { }
        }

        /// <summary>
        /// Each column has its own try block, which checks only the edited cell of its own column;
        /// a block that cancels the edit returns from the handler.
        /// </summary>
        private void dataGridViewProject_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            try
            {
                if (dataGridViewProject == null) return;
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

                var row = dataGridViewProject.Rows[e.RowIndex];
                if (row == null || row.IsNewRow) return;

                var col = dataGridViewProject.Columns[e.ColumnIndex];
                if (col != null && string.Equals(col.Name, this.ProjectName.Name, StringComparison.Ordinal))
                {
                    // Trimming first means a whitespace-only name is rejected as empty. Setting
                    // Cancel keeps the user in the cell, and the return stops the later column
                    // blocks from running.
                    var newValue = (Convert.ToString(e.FormattedValue ?? string.Empty) ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(newValue))
                    {
                        e.Cancel = true;
                        try { MessageBox.Show(this, "Project name cannot be empty.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                        return;
                    }

                    if (ProjectNameExistsExceptRow(newValue, e.RowIndex))
                    {
                        e.Cancel = true;
                        try { MessageBox.Show(this, "Project name must be unique.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                        return;
                    }
                }
            }
            catch { }

            // Scan validation
            try
            {
                if (dataGridViewProject == null) return;
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

                var row = dataGridViewProject.Rows[e.RowIndex];
                if (row == null || row.IsNewRow) return;

                var col = dataGridViewProject.Columns[e.ColumnIndex];
                if (col != null && string.Equals(col.Name, "Scan", StringComparison.Ordinal))
                {
                    var raw = (Convert.ToString(e.FormattedValue ?? string.Empty) ?? string.Empty).Trim();
                    int v;
                    if (!int.TryParse(raw, out v))
                    {
                        e.Cancel = true;
                        try { MessageBox.Show(this, "Scan must be a number (ms).", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                        return;
                    }

                    // Range is checked by comparing the value with its clamped form, so any value
                    // ClampProjectScanIntervalMs would change is rejected rather than silently
                    // adjusted. For example, if the clamp raised 5 to the minimum, 5 differs from
                    // cl and the edit is cancelled.
                    int cl = ClampProjectScanIntervalMs(v);
                    if (v != cl)
                    {
                        e.Cancel = true;
                        try { MessageBox.Show(this, string.Format("Scan range: {0} ~ {1} ms.", ProjectScanMinIntervalMs, 300000), "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                        return;
                    }
                }
            }
            catch { }

            // PLC Type validation
            try
            {
                if (dataGridViewProject == null) return;
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

                var row = dataGridViewProject.Rows[e.RowIndex];
                if (row == null || row.IsNewRow) return;

                var col = dataGridViewProject.Columns[e.ColumnIndex];
                if (col != null && string.Equals(col.Name, "PLCType", StringComparison.Ordinal))
                {
                    // A blank PLC type, or one that NormalizeProjectPlcTypeValue changes in more
                    // than letter case, is refused without a message box, unlike the other
                    // columns.
                    var raw = (Convert.ToString(e.FormattedValue ?? string.Empty) ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        e.Cancel = true;
                        return;
                    }

                    var normalized = NormalizeProjectPlcTypeValue(raw);
                    if (!string.Equals(normalized, raw, StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
            catch { }

            // Project folder must be an existing folder - validate folder existence and only block duplicates.
            try
            {
                if (dataGridViewProject == null) return;
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

                var row = dataGridViewProject.Rows[e.RowIndex];
                if (row == null || row.IsNewRow) return;

                var col = dataGridViewProject.Columns[e.ColumnIndex];
                if (col == null || !string.Equals(col.Name, this.Folder.Name, StringComparison.Ordinal)) return;

                // The folder must be non-blank, exist on disk and not be assigned to another row.
                // Each failure cancels the edit with its own warning.
                var path = (Convert.ToString(e.FormattedValue ?? string.Empty) ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(path))
                {
                    e.Cancel = true;
                    try { MessageBox.Show(this, "Project folder cannot be empty.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                    return;
                }

                if (!Directory.Exists(path))
                {
                    e.Cancel = true;
                    try { MessageBox.Show(this, "Only existing folders can be used. Please select an existing folder.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                    return;
                }

                if (ProjectFolderExistsExceptRow(path, e.RowIndex))
                {
                    e.Cancel = true;
                    try { MessageBox.Show(this, "Each project must use a different folder. This folder is already assigned to another project.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Each extra handler is removed before it is added, so calling this more than once still
        /// leaves each one attached a single time.
        /// </summary>
        private void InitializeProjectGridUi()
        {
            try
            {
                if (dataGridViewProject == null) return;

                try { dataGridViewProject.CellBeginEdit -= new DataGridViewCellCancelEventHandler(dataGridViewProject_CellBeginEdit); dataGridViewProject.CellBeginEdit += new DataGridViewCellCancelEventHandler(dataGridViewProject_CellBeginEdit); } catch { }

                try { dataGridViewProject.KeyDown -= new KeyEventHandler(dataGridViewProject_KeyDown); dataGridViewProject.KeyDown += new KeyEventHandler(dataGridViewProject_KeyDown); } catch { }

                try
                {
                    // Fills the PLCType combo from the driver's available types, trimmed, with
                    // blanks and duplicates dropped. If the driver cannot be reached or gives
                    // nothing usable, Melsec_Q is the only choice, so the list is not left empty.
                    // That is also the type AddNewProjectRow gives new rows.
                    if (dataGridViewProject.Columns["PLCType"] is DataGridViewComboBoxColumn plcCol)
                    {
                        plcCol.Items.Clear();
                        string[] types = null;
                        try { var dlg = EnsurePlcDialogInstance(); types = dlg?.PlcDriverControl?.GetAvailablePlcTypes(); } catch { types = null; }
                        if (types == null || types.Length == 0) types = new[] { "Melsec_Q" };
                        for (int i = 0; i < types.Length; i++)
                        {
                            var t = (types[i] ?? string.Empty).Trim();
                            if (string.IsNullOrWhiteSpace(t)) continue;
                            if (!plcCol.Items.Contains(t)) plcCol.Items.Add(t);
                        }
                        if (plcCol.Items.Count <= 0) plcCol.Items.Add("Melsec_Q");
                    }
                }
                catch { }

                try { dataGridViewProject.CellToolTipTextNeeded -= new DataGridViewCellToolTipTextNeededEventHandler(dataGridViewProject_CellToolTipTextNeeded); dataGridViewProject.CellToolTipTextNeeded += new DataGridViewCellToolTipTextNeededEventHandler(dataGridViewProject_CellToolTipTextNeeded); } catch { }
                try { dataGridViewProject.DataError -= new DataGridViewDataErrorEventHandler(dataGridViewProject_DataError); dataGridViewProject.DataError += new DataGridViewDataErrorEventHandler(dataGridViewProject_DataError); } catch { }

                // Set tooltip for Scan column.
                try
                {
                    var scanCol = dataGridViewProject.Columns["Scan"];
                    if (scanCol != null)
                    {
                        scanCol.ToolTipText = string.Format("Range for Scan time: {0} ~ {1} ms",
                            ProjectScanMinIntervalMs, 300000);
                    }
                }
                catch { }

                // The context menu is built once and reused; its three items call
                // AddNewProjectRow, DeleteSelectedProjectRow and ApplySelectedProjectFromMenu
                // below.
                if (_projectMenu == null)
                {
                    _projectMenu = new ContextMenuStrip();
                    _projectMenu.Items.Add("Add New Project", null, (s, e) => AddNewProjectRow());
                    _projectMenu.Items.Add("Delete Project", null, (s, e) => DeleteSelectedProjectRow());
                    _projectMenu.Items.Add("Apply this as Active Project", null, (s, e) => ApplySelectedProjectFromMenu());
                }

                dataGridViewProject.ContextMenuStrip = _projectMenu;
            }
            catch { }
        }

        /// <summary>
        /// Marks data errors as not thrown, so a value the grid cannot format or parse, such as a
        /// PLC type missing from the combo items, does not raise an exception out of the grid.
        /// </summary>
        private void dataGridViewProject_DataError(object sender, System.Windows.Forms.DataGridViewDataErrorEventArgs e)
        {
            try { if (e != null) e.ThrowException = false; } catch { }
        }

        /// <summary>
        /// Supplies the range tooltip for Scan data cells only. Header cells (row -1) are skipped
        /// and keep the column ToolTipText set during initialization.
        /// </summary>
        private void dataGridViewProject_CellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            try
            {
                if (dataGridViewProject == null) return;
                if (e == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var col = dataGridViewProject.Columns[e.ColumnIndex];
                if (col == null || !string.Equals(col.Name, "Scan", StringComparison.Ordinal)) return;
                e.ToolTipText = string.Format("프로젝트 스캔 주기 범위: {0} ~ {1} ms",
                    ProjectScanMinIntervalMs, 300000);
            }
            catch { }
        }

        /// <summary>
        /// Runs before an edit starts. For the applied row's Folder cell, it records the current
        /// path that CellValidated later compares against and restores on failure. The record is
        /// taken before the CanChangeProjectNow check, so it is stored even when the edit is then
        /// cancelled.
        /// </summary>
        private void dataGridViewProject_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            try
            {
                if (dataGridViewProject == null) return;
                if (e == null || e.RowIndex < 0) return;

                // Remember original Project Folder value before editing.
                try
                {
                    var col = (e.ColumnIndex >= 0 && e.ColumnIndex < dataGridViewProject.Columns.Count) ? dataGridViewProject.Columns[e.ColumnIndex] : null;
                    if (col != null && string.Equals(col.Name, this.Folder.Name, StringComparison.Ordinal) && IsCurrentAppliedProjectRow(e.RowIndex))
                    {
                        _projectFolderEditOriginalPath = (Convert.ToString(dataGridViewProject.Rows[e.RowIndex].Cells[this.Folder.Name]?.Value ?? string.Empty) ?? string.Empty).Trim();
                    }
                }
                catch { }

                // Blocks in-grid editing of every column of the applied row while
                // CanChangeProjectNow(false) refuses.
                if (IsCurrentAppliedProjectRow(e.RowIndex) && !CanChangeProjectNow(false))
                {
                    e.Cancel = true;
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts editing on F2 for a ProjectName cell that is not already in edit mode, and marks
        /// the key handled once the edit begins. The applied row first goes through
        /// CanChangeProjectNow(true), as in CellClick. A refusal also swallows the key, so no edit
        /// begins.
        /// </summary>
        private void dataGridViewProject_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e == null) return;
                if (e.KeyCode != Keys.F2) return;

                if (dataGridViewProject == null) return;
                if (dataGridViewProject.IsCurrentCellInEditMode) return;

                var cur = dataGridViewProject.CurrentCell;
                if (cur == null) return;
                if (cur.RowIndex < 0 || cur.ColumnIndex < 0) return;
                var row = dataGridViewProject.Rows[cur.RowIndex];
                if (row == null || row.IsNewRow) return;
                var col = dataGridViewProject.Columns[cur.ColumnIndex];
                if (col == null || !string.Equals(col.Name, this.ProjectName.Name, StringComparison.Ordinal)) return;

                if (IsCurrentAppliedProjectRow(cur.RowIndex) && !CanChangeProjectNow(true))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }

                if (dataGridViewProject.BeginEdit(true))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// A row is the applied project when its trimmed name equals _currentAppliedProjectName
        /// ignoring case, so Project1 and project1 match. A blank name on either side, the new row
        /// or a bad index gives false.
        /// </summary>
        private bool IsCurrentAppliedProjectRow(int rowIndex)
        {
            try
            {
                if (dataGridViewProject == null) return false;
                if (rowIndex < 0 || rowIndex >= dataGridViewProject.Rows.Count) return false;
                var row = dataGridViewProject.Rows[rowIndex];
                if (row == null || row.IsNewRow) return false;

                var name = (Convert.ToString(row.Cells[this.ProjectName.Name]?.Value ?? string.Empty) ?? string.Empty).Trim();
                var applied = (_currentAppliedProjectName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(applied)) return false;
                return string.Equals(name, applied, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Picks the first name in the sequence Project1, Project2 and so on that ProjectNameExists
        /// reports as unused; with Project1 and Project2 present, the loop yields Project3. The
        /// values passed to Rows.Add follow the grid's column order: name, empty folder, normalized
        /// Melsec_Q type, default scan interval and an empty last cell.
        /// </summary>
        private void AddNewProjectRow()
        {
            try
            {
                if (dataGridViewProject == null) return;

                // Generate next numbered project name.
                int index = 1;
                string name;
                do { name = "Project" + index.ToString(); index++; } while (ProjectNameExists(name));

                // Project folder must be an existing folder. Leave empty until the user selects a folder.
                string path = string.Empty;
                int newIndex = dataGridViewProject.Rows.Add(name, path, NormalizeProjectPlcTypeValue("Melsec_Q"), ProjectScanDefaultIntervalMs, string.Empty);

                // Explicitly set Scan so it is visible in the grid.
                try { dataGridViewProject.Rows[newIndex].Cells["Scan"].Value = ProjectScanDefaultIntervalMs; } catch { }

                // Make sure the newly added row is selectable for context menu operations.
                if (newIndex >= 0 && newIndex < dataGridViewProject.Rows.Count)
                {
                    dataGridViewProject.ClearSelection();
                    dataGridViewProject.Rows[newIndex].Selected = true;
                    dataGridViewProject.CurrentCell = dataGridViewProject.Rows[newIndex].Cells[0];
                }

                try { AutoResizeProjectGridColumnsOnce(); } catch { }

                // Refresh topbar Project combobox so the new Project appears too.
                try { RefreshHistoryProjectComboItems(name); } catch { }

                // The new row is saved at once, even though its folder is still empty until the
                // user picks one.
                try { SaveDataFolderTextToXml(null); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the row of the current cell, which right-click and AddNewProjectRow both move to
        /// their target row. The applied project, matched by trimmed name ignoring case, is refused
        /// with a message. After a deletion, a default folder is ensured if no projects remain, and
        /// the project combo, XML and window title are refreshed.
        /// </summary>
        private void DeleteSelectedProjectRow()
        {
            try
            {
                if (dataGridViewProject == null) return;
                int sel = dataGridViewProject.CurrentCell?.RowIndex ?? -1;
                if (sel < 0 || sel >= dataGridViewProject.Rows.Count) return;

                var row = dataGridViewProject.Rows[sel];
                if (row == null || row.IsNewRow) return;

                bool isApplied = false;
                try
                {
                    var name = (Convert.ToString(row.Cells[this.ProjectName.Name]?.Value ?? string.Empty) ?? string.Empty).Trim();
                    isApplied = string.Equals(name, (_currentAppliedProjectName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
                }
                catch { isApplied = false; }

                if (isApplied)
                {
                    try { MessageBox.Show(this, "The active project cannot be deleted.", "Project", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
                    return;
                }

                dataGridViewProject.Rows.RemoveAt(sel);
                try { AutoResizeProjectGridColumnsOnce(); } catch { }

                if (isApplied)
                {
                    try { _currentAppliedProjectName = string.Empty; } catch { }
                }

                EnsureDefaultFolderWhenNoProjects();
                try { RefreshHistoryProjectComboItems(null); } catch { }
                try { SaveDataFolderTextToXml(null); } catch { }
                try { UpdateFormTitleWithCurrentProjectName(); } catch { }
            }
            catch { }
        }

        private void ApplySelectedProjectFromMenu()
        {
            // The returned task is discarded, so the menu click does not wait for the apply to
            // finish, and this try covers only what the call throws directly.
            try { _ = ApplySelectedProjectFromMenuAsync(); } catch { }
        }
    }
}
