/*
 * Keeps one reusable PLC dialog and finds the driver control inside the UI. Recursive depth-first
 * searches over the control tree locate the MelsecDriverUC control, select the tab that hosts it
 * and resume its updates after a theme is applied. EnsurePlcDialogInstance creates the dialog
 * lazily and caches it in _plcDialog. A user close becomes a hide, so the instance survives
 * between shows, and while the dialog is visible it swaps its own PLCType lock for the applied
 * project's. ShowPlcDialog and the startup preload both reuse that single instance.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO.Compression;

using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;
using System.Drawing;
using SydeFen.Config;
using SydeFen.Draleren;
namespace SydeFen
{
    partial class FormMain
    {
        /// <summary>
        /// Searches this form first and then the PLC dialog for the driver control, and resumes its
        /// UI updates. Then restarts the history clock timer and calls ResumeLayout(true) to force
        /// a layout pass.
        /// </summary>
        private void ThemeManager_ThemeApplied(object sender, EventArgs e)
        {
            try
            {
                var uc = FindMelsecUC(this);
                if (uc == null) uc = FindMelsecUC(_plcDialog);
                uc?.SetUiUpdatePaused(false);
            }
            catch { }
            // Command/history status text is active again after the immediate repaint.
            try { _historyClockTimer?.Start(); } catch { }
            try { ResumeLayout(true); } catch { }
        }

        /// <summary>
        /// Selects the first page, in the first TabControl found depth-first, that contains a
        /// MelsecDriverUC at any depth. Does nothing when either one is missing.
        /// </summary>
        private void AutoSwitchToPlcTab()
        {
            TabControl tab = FindFirstTabControl(this);
            if (tab == null) return;

            TabPage plcTab = FindTabPageWithMelsecUC(tab);
            if (plcTab == null) return;

            tab.SelectedTab = plcTab;
        }

        /// <summary>
        /// Pre-order search: root itself is returned when it is a TabControl, so a TabControl
        /// nested inside its pages is never returned before the outer one.
        /// </summary>
        private static TabControl FindFirstTabControl(Control root)
        {
            if (root == null) return null;
            TabControl direct = root as TabControl;
            if (direct != null) return direct;

            foreach (Control child in root.Controls)
            {
                TabControl found = FindFirstTabControl(child);
                if (found != null) return found;
            }

            return null;
        }

        private static TabPage FindTabPageWithMelsecUC(TabControl tab)
        {
            foreach (TabPage page in tab.TabPages)
            {
                if (FindMelsecUC(page) != null)
                    return page;
            }
            return null;
        }

        /// <summary>
        /// Returns the first MelsecDriverUC at or below parent, in Controls order. A null parent
        /// returns null, so callers may pass a dialog that was never created.
        /// </summary>
        private static PlcDeviceUserControl.MelsecDriverUC FindMelsecUC(Control parent)
        {
            if (parent == null) return null;
            var found = parent as PlcDeviceUserControl.MelsecDriverUC;
            if (found != null) return found;

            foreach (Control child in parent.Controls)
            {
                var childResult = FindMelsecUC(child);
                if (childResult != null) return childResult;
            }
            return null;
        }

        /// <summary>
        /// Moves the language combo into groupBoxLanguage only when it sits elsewhere, then fixes
        /// its position and width in pixels inside that box. Top-left anchoring keeps that position
        /// when the box resizes.
        /// </summary>
        private void MoveLanguageButtonsToOptionTab()
        {
            try
            {
                var host = groupBoxLanguage as Control;
                if (host == null) return;

                var combo = comboBoxLanguage;

                if (combo != null)
                {
                    if (!ReferenceEquals(combo.Parent, host)) combo.Parent = host;
                    combo.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    combo.Left = 18;
                    combo.Top = 33;
                    combo.Width = 164;
                }
                // Keep language controls on the Option tab. Do not place them in the top navigation strip.
            }
            catch
            {
            }
        }

        private void buttonMelsecConnection_Click(object sender, EventArgs e)
        {
            ShowPlcDialog();
        }

        /// <summary>
        /// Preloads parameters and re-centers the cached dialog on every call. Shows it modeless,
        /// with this form as owner, only when it is hidden. BringToFront and Activate bring a
        /// dialog that is already visible forward.
        /// </summary>
        private void ShowPlcDialog()
        {
            try
            {
                var dlg = EnsurePlcDialogInstance();
                if (dlg == null) return;

                // Preload UI parameters before showing the dialog.
                try { dlg.PlcDriverControl?.PreloadUiParametersOnStartup(); }
                catch { }

                // Center the dialog on the same monitor as this MDI parent form so it stays visible on multi-monitor setups
                CenterPlcDialogOnScreen(dlg);

                if (!dlg.Visible) dlg.Show(this);
                dlg.BringToFront();
                dlg.Activate();
            }
            catch
            {
            }
        }

        private void CenterPlcDialogOnScreen(FormPlcDialog dlg)
        {
            if (dlg == null || dlg.IsDisposed) return;
            try
            {
                // Working area of the monitor where this parent form is currently displayed
                var screenArea = Screen.FromControl(this).WorkingArea;

                // Example: a 1920x1040 working area at Left 0 with an 800x600 dialog gives x = 560
                // and y = 220. A dialog larger than the area gets a negative offset.
                int x = screenArea.Left + (screenArea.Width - dlg.Width) / 2;
                int y = screenArea.Top + (screenArea.Height - dlg.Height) / 2;

                // Switch to a Manual position so even the first Show centers properly
                dlg.StartPosition = FormStartPosition.Manual;
                dlg.Location = new Point(x, y);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the cached dialog while it exists and is not disposed; otherwise it creates a
        /// new one, wires its handlers and caches it. Returns null if construction throws, and the
        /// callers here check for null.
        /// </summary>
        private FormPlcDialog EnsurePlcDialogInstance()
        {
            try
            {
                if (_plcDialog != null && !_plcDialog.IsDisposed && _plcDialog is FormPlcDialog existing)
                    return existing;

                var dlg = new FormPlcDialog();

                // [ADDED] Apply current project's PLCType lock whenever the dialog is shown,
                // and restore the previous lock state when it is hidden.
                bool prevDlgLocked = false;   // 記住 dlg 本來的 lock 狀態
                // prevDlgLocked is captured by this lambda, so each dialog instance keeps its own
                // remembered lock state. The PLCType is looked up again on every visibility
                // change, so it follows project switches made between show and hide.
                dlg.VisibleChanged += (s, e) =>
                {
                    try
                    {
                        string dlgPlcType = GetProjectPlcTypeFromRow(FindProjectRowIndexByName(_currentAppliedProjectName));
                        if (dlg.Visible)
                        {
                            // 進入 dlg 視窗：先記住 dlg 原狀態，再強制依當前 project 套用
                            try { prevDlgLocked = dlg.PlcDriverControl != null && dlg.PlcDriverControl.IsProjectPlcTypeLocked(); }
                            catch { prevDlgLocked = false; }
                            try { dlg.PlcDriverControl?.SetProjectPlcTypeLock(dlgPlcType, forceLock: true); }
                            catch { }
                        }
                        else
                        {
                            // 離開 dlg 視窗：還原 dlg 本來狀態 (保留原 on/off)
                            try { dlg.PlcDriverControl?.SetProjectPlcTypeLock(dlgPlcType, forceLock: prevDlgLocked); }
                            catch { }
                        }
                    }
                    catch { }
                };

                // Only a user close is cancelled and turned into Hide, so the instance and its
                // state stay for the next ShowPlcDialog. Other close reasons, such as the owner
                // closing, go ahead and dispose the dialog, after which EnsurePlcDialogInstance
                // builds a new one.
                dlg.FormClosing += (s, e) =>
                {
                    if (e.CloseReason == CloseReason.UserClosing)
                    {
                        e.Cancel = true;
                        try { dlg.Hide(); } catch { }
                    }
                };

                _plcDialog = dlg;
                return dlg;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the dialog without showing it and preloads its parameters. It then scopes the
        /// driver configuration to the applied project's folder when that row and folder exist, the
        /// same scope call that SyncPlcConfigScopeForAppliedProject makes.
        /// </summary>
        private void PreloadPlcDialogParametersOnStartup()
        {
            try
            {
                var dlg = EnsurePlcDialogInstance();
                if (dlg == null) return;

                // Ensure the dialog handle exists before preloading.
                try { if (!dlg.IsHandleCreated) dlg.CreateControl(); } catch { }

                try { dlg.PlcDriverControl?.PreloadUiParametersOnStartup(); } catch { }

                try
                {
                    int rowIndex = FindProjectRowIndexByName(_currentAppliedProjectName);
                    if (dataGridViewProject != null && rowIndex >= 0 && rowIndex < dataGridViewProject.Rows.Count)
                    {
                        string folder = Convert.ToString(dataGridViewProject.Rows[rowIndex].Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(folder))
                            dlg.PlcDriverControl?.ApplyProjectConfigScope(folder, applyVisualHost: true);
                    }
                }
                catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Standard designer dispose pattern: the components container is released only on an
        /// explicit Dispose, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
