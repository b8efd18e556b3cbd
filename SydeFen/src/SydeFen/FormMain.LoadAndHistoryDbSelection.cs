/*
 * Runs the main form's startup sequence and the History view's project and database-file
 * selection. OnLoad chains guarded steps in a fixed order. The data path is loaded first, then an
 * active project is chosen, its folder is checked, the History project list is rebuilt and the
 * storage root is checked. After that come theme, language, retention, the close-time save hook,
 * the title and the version text. The History methods share state: the selected DB file path, a
 * sequence counter for overlapping project changes, and the `_suppressHistoryDbFileAutoApplyOnce`
 * / `_historyDbFileChangeReason` pair, which marks the next DB-file combo change as programmatic.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

using SydeFen.Library;
using SydeFen.Library.UI.Theming;
using SydeFen.Draleren;
using SydeFen.Config;
using LogLibrary;

namespace SydeFen
{
    public partial class FormMain : Form
    {
        #region 오버라이드/이벤트 핸들러

        /// <summary>
        /// Each startup step has its own empty catch, so a failure in one step does not stop the
        /// later ones. The order still matters: later steps read `_currentAppliedProjectName` and
        /// the project grid as the earlier steps left them.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // License-block popup at startup (once per run).
            try
            {
                // The warning is shown only when the license check returns true and supplies a
                // message. A failure while showing the dialog is ignored, and startup continues.
                if (TryGetStartupLicenseBlockMessage(out string licenseBlockMsg))
                {
                    try
                    {
                        MessageBox.Show(this, licenseBlockMsg + "\r\nYou can use it for only 1 hour without a license..", "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch { }
                }
            }
            catch { }

            // Start persistent grace timer after 1 hour if not licensed.
            try { StartNoLicenseGraceTimerIfNeeded(); } catch { }

            // =========================================================
            // ✅ Project grid 초기화 (파트너 PR 에 있던 안전화)
            // =========================================================
            try { InitializeProjectGridUi(); } catch { }

            // 1) data.path (프로젝트 폴더 포인터) 로드 — 반드시 DB 검증 "이전"에 수행.
            //    DB 연결 실패 메시지는 최초 1회만, 이후 검증은 이 값을 그대로 재사용한다.
            try { LoadDataFolderTextFromXml(); } catch { }

            // (추가) v1.1.9283.4589 기준: data.path(또는 마지막으로 적용한 값)를 기준으로 적용되는 Active Project 결정
            //        + 폐기 폴더 fallback 노출을 방지하기 위해 "DB 연결/검증 이전"에 수행
            try { EnsureActiveProjectAssignedOnStartup(); } catch { }

            // This step runs after the active project is assigned, because it finds that project's
            // row by `_currentAppliedProjectName`. The History project combo is then rebuilt
            // around the same name. Only after both does the storage check run, so it sees the
            // folder as it may have been replaced here.
            try { EnsureActiveProjectFolderFallbackOnStartup(); } catch { }
            try { RefreshHistoryProjectComboItems(_currentAppliedProjectName); } catch { }
            // This call sets the FileController data root from the applied project folder and then
            // tests the connection. It reports a failure once here and stores the text in
            // `_dbError`.
            try { ValidateHistoryStorageConnectionAfterProjectLoad(); } catch { }

            // ✅ 시작(Active Project 적용) 직후 PLC 설정 스코프를, 파라미터 창이 열리기 전에 맞춘다.
            //    - Polling retention 은 화면이 닫혀 있어도 SaveAllConfiguration()으로 저장될 수 있으므로,
            //      PLC 장비가 추가되기 전에도 초기 DB 스코프를 명확히 고정해 둔다.
            try { SyncPlcConfigScopeForAppliedProject(); } catch { }

            // ✅ 시작(Active Project 적용) 직후 PLC 파라미터 창 백그라운드 프리로드
            //    - PLC장비 프로토콜 선택 목록(XML) + Config(plc.config.json / tags.runtime.bin) 읽기
            //    - 사용자가 첫 클릭한 "읽기(Load)" 처럼 보이던 50~100ms 대기를 화면이 열리기 전에 완료
            //    - UI를 절대 블로킹하지 않도록, 폼을 띄우지 않은 상태에서 private 핸들러만 실행한다.
            try { PreloadPlcDialogParametersOnStartup(); } catch { }

            // ✅ 런타임 주기 저장 폴더 미리 구성(DB_File 등) — C:\Temp\DefaultProject\DB_File
            //    주의: loadDataFiles / DB_File JSON 생성 로직을 건드리지 않는다.
            try { EnsureDataFolderStructure(); } catch { }

            // ✅ History 모드의 Db File 선택을 오늘 기준 DB로 맞춘다.
            try { SelectTodayHistoryDbFile(); } catch { }

            // The theme is built from the saved options and the form's current font. The radio
            // buttons are then synced to it without running their handlers.
            try
            {
                // 현재 폰트 크기를 읽어 테마 팔레트의 FontSize 로 사용한다.
                var font = this.Font;
                // If the form has no font, 9 points is used as the palette font size.
                float sizePt = font?.SizeInPoints ?? 9f;

                AppOptions loadedOptions = AppOptionsStore.LoadOrDefault();
                // The match is case-insensitive and only "Dark" selects the dark theme. For
                // example, "dark" gives Dark, while "Blue", an empty value or missing options give
                // Light.
                ThemeKind savedTheme = (loadedOptions != null && string.Equals(loadedOptions.Theme, "Dark", StringComparison.OrdinalIgnoreCase))
                    ? ThemeKind.Dark
                    : ThemeKind.Light;

                // The chosen kind is stored before the manager exists, so other code can read the
                // current theme even if palette creation throws below.
                _currentThemeKind = savedTheme;

                // A new ThemeManager is built on each load with a palette sized to `sizePt`. The
                // WinForms styler for this form is registered as its target.
                _themeManager = new ThemeManager(ThemePalette.Create(savedTheme, sizePt));
                _styler = new WinFormsStyler(this);
                _themeManager.Register(_styler);

                try
                {
                    // Removing a handler before adding it keeps exactly one subscription, even if
                    // this block runs more than once on the same manager.
                    _themeManager.ThemeApplying -= ThemeManager_ThemeApplying;
                    _themeManager.ThemeApplying += ThemeManager_ThemeApplying;

                    _themeManager.ThemeApplied -= ThemeManager_ThemeApplied;
                    _themeManager.ThemeApplied += ThemeManager_ThemeApplied;
                }
                catch
                {
                }

                // 하단 테마 라디오 이벤트(생성자에서는 미바인딩 - 여기서 1회만 연결)
                try
                {
                    // The radio handlers are attached here and not in the constructor. The same
                    // remove-then-add pattern prevents duplicate CheckedChanged calls.
                    if (this.radioButtonThemeDark != null)
                    {
                        this.radioButtonThemeDark.CheckedChanged -= RadioButtonThemeDark_CheckedChanged;
                        this.radioButtonThemeDark.CheckedChanged += RadioButtonThemeDark_CheckedChanged;
                    }

                    if (this.radioButtonThemeLight != null)
                    {
                        this.radioButtonThemeLight.CheckedChanged -= RadioButtonThemeLight_CheckedChanged;
                        this.radioButtonThemeLight.CheckedChanged += RadioButtonThemeLight_CheckedChanged;
                    }

                    // 라디오버튼을 현재 테마로 동기화 (이벤트 미발사).
                    _suppressThemeEvents = true;
                    // The handlers are already attached at this point, so `_suppressThemeEvents`
                    // brackets these two assignments. Only the radio that matches `savedTheme`
                    // ends up checked.
                    if (this.radioButtonThemeDark != null) this.radioButtonThemeDark.Checked = savedTheme == ThemeKind.Dark;
                    if (this.radioButtonThemeLight != null) this.radioButtonThemeLight.Checked = savedTheme == ThemeKind.Light;
                    _suppressThemeEvents = false;
                }
                catch
                {
                }
                try
                {
                    // Relocating the language buttons is inside the theme block, so it is skipped
                    // if theme setup throws before this point.
                    MoveLanguageButtonsToOptionTab();
                }
                catch
                {
                }
            }
            catch 
            { 
   
            }

            // Options are loaded again here, independently of the theme block. A failure there
            // does not stop the saved language from being applied.
            try
            {
                // ✅ 저장된 언어가 있으면 UI 스레드(폼/컨트롤 리소스)부터 적용하고 UI를 재구성한다.
                AppOptions savedOptionsForUi = AppOptionsStore.LoadOrDefault();
                string savedLang = savedOptionsForUi != null ? savedOptionsForUi.Language : null;
                // A missing, empty or whitespace-only language leaves the UI culture unchanged.
                if (!string.IsNullOrWhiteSpace(savedLang))
                {
                    // The culture changes before the presentation updates below, so those texts
                    // are rebuilt in the newly applied language.
                    ChangeUiCulture(savedLang);
                }

                try
                {
                    // This presentation update and the next one have their own catches, so one can
                    // fail without skipping the language button colors.
                    UpdateOnlyOneTimePresentation();
                }
                catch
                {
                }

                try
                {
                    UpdateOnlyOneAddressPresentation();
                }
                catch
                {
                }

                // The language button colors are refreshed last, after any culture change above.
                UpdateLanguageButtonColors();
            }
            catch
            {
            }

            // This builds the retention option controls and runs the startup purge of databases
            // past their retention period, once per load.
            try
            {
                // ✅ Data Retention: 옵션 UI 구성 + "앱 시작 시" 보관기간 초과 DB 삭제 1회 실행
                SetupRetentionOptionsAndRunStartupPurge();
            }
            catch
            {
            }

            // The "apply theme on restart" checkbox is set from the stored options only when they
            // load. Otherwise it keeps its designer value.
            try
            {
                AppOptions loadedOptions = AppOptionsStore.LoadOrDefault();
                if (loadedOptions != null)
                {
                    // NOTE: Apply-on-restart 플래그는 설정 탭 로드 중 바인딩되므로 여기서만 초기 동기화한다.
                    try { this.checkBoxApplyThemeOnRestart.Checked = loadedOptions.ApplyThemeOnRestart; } catch { }
                }
            }
            catch
            {

            }

            // With this handler, configuration is saved on every form close, not only when the
            // user saves explicitly. Remove-then-add keeps it from running twice.
            try
            {
                // ✅ 프로그램 종료 시 설정 파일 저장(사용자가 Save Config 버튼을 누르지 않아도)
                this.FormClosing -= FormMain_SaveConfigOnClosing;
                this.FormClosing += FormMain_SaveConfigOnClosing;
            }
            catch
            {
                
            }

            // The title is updated near the end, after any project change made above, so it shows
            // the final applied project name.
            try
            {
                UpdateFormTitleWithCurrentProjectName();
            }
            catch
            {
            }

            try
            {
                // The version text is filled in last. It does not depend on any of the project or
                // theme state set above.
                UpdateVersionInformationText();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the version box text from assembly metadata, with a fallback at each step. The
        /// entry assembly is preferred, and the executing assembly is used when there is none. The
        /// name falls back to a fixed string, and the version falls back to
        /// Application.ProductVersion.
        /// </summary>
        private void UpdateVersionInformationText()
        {
            try
            {
                if (this.textBoxVersionInfomation == null) return;

                // GetEntryAssembly can return null when the code is not started from a managed
                // executable, which is why the executing assembly is the fallback.
                var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                AssemblyName an = asm?.GetName();

                string appTitle = null;
                try { appTitle = an?.Name; } catch { appTitle = null; }
                if (string.IsNullOrWhiteSpace(appTitle)) appTitle = "SydeFen";

                string assemblyVersion = null;
                try { assemblyVersion = an?.Version?.ToString(); } catch { assemblyVersion = null; }
                if (string.IsNullOrWhiteSpace(assemblyVersion))
                {
                    try { assemblyVersion = Application.ProductVersion; } catch { assemblyVersion = null; }
                }

                // (추가) v1.1.9745.30674 기준: 버전 라벨 끝쪽에 빌드 시각을 표시한다.
                string buildTime = null;
                try
                {
                    // The first AssemblyInformationalVersionAttribute found is shown as it stands
                    // in the build-time slot. Its text is not parsed or checked.
                    object[] attrs = asm?.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                    if (attrs != null)
                    {
                        for (int i = 0; i < attrs.Length; i++)
                        {
                            var v = attrs[i] as AssemblyInformationalVersionAttribute;
                            if (v != null)
                            {
                                buildTime = v.InformationalVersion;
                                break;
                            }
                        }
                    }
                }
                catch { buildTime = null; }

                if (!string.IsNullOrWhiteSpace(buildTime))
                    textBoxVersionInfomation.Text = appTitle + "  Ver : " + assemblyVersion + "  (" + buildTime + ")";
                else
                    textBoxVersionInfomation.Text = appTitle + "  Ver : " + assemblyVersion;
                // The box is taken out of the tab order, so keyboard focus moves past it.
                try { this.textBoxVersionInfomation.TabStop = false; } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses the startup active project. The grid row named by `_currentAppliedProjectName`
        /// is used first. If there is none, a Default Project is created when no projects exist.
        /// Then the first row with a non-blank name is used. As a last resort the Default Project
        /// row is ensured and looked up. Only the fallback paths select the row, persist the
        /// choice, update the title and show a notice.
        /// </summary>
        private void EnsureActiveProjectAssignedOnStartup()
        {
            /* Startup default project normalization v1.1.9279.3968 (v1.1.9735.30496 refined) */
            try
            {
                if (dataGridViewProject == null) return;

                // v1.1.9277.3959 / v1.1.9279.3968 기준:
                // 1) data.path / 마지막으로 적용된 프로젝트 이름이 있으면 그 프로젝트를 우선 적용한다.
                // 2) 프로젝트 리스트가 비어 있으면 Default Project를 생성한다. (Row0 Default Project 고정 정책 금지)
                // 3) 리스트의 첫 번째 프로젝트는 우선 선택값이 아니라, 선택 대상을 찾지 못했을 때의 fallback으로만 사용한다.
                int preferredIndex = FindProjectRowIndexByName(_currentAppliedProjectName);
                // The index is bounds-checked because the lookup may return -1 or a stale index.
                if (preferredIndex >= 0 && preferredIndex < dataGridViewProject.Rows.Count)
                {
                    var preferredRow = dataGridViewProject.Rows[preferredIndex];
                    if (preferredRow != null && !preferredRow.IsNewRow)
                    {
                        // A matching row with a blank name does not count. The code then falls
                        // through to the fallback search.
                        string preferredName = Convert.ToString(preferredRow.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(preferredName))
                        {
                            // On this path the applied project is kept quietly: nothing is saved,
                            // selected or shown to the user.
                            try { MarkAppliedProjectRow(preferredIndex); } catch { }
                            return;
                        }
                    }
                }

                // Records whether a Default Project was created, which picks the wording of the
                // notice below.
                bool createdDefaultProject = false;

                // 비어 있는 경우는 Default Project라는 실제 프로젝트 1건을 생성한다.
                // "항상 첫 row를 Default Project로 강제"하지 않도록 존재 여부를 먼저 확인한다.
                if (!HasRegisteredProjects())
                {
                    // The method's result tells whether a row was actually added, so an existing
                    // Default Project does not count as newly created.
                    try { createdDefaultProject = EnsureDefaultProjectRowExists(); } catch { createdDefaultProject = false; }
                }

                // 리스트에 남아 있는 실제 프로젝트 row를 fallback으로 사용한다.
                int targetIndex = -1;
                try
                {
                    // The new-row placeholder and rows with blank names are skipped. For example,
                    // with rows "", "Line A" and "Line B", index 1 is chosen.
                    for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                    {
                        var r = dataGridViewProject.Rows[i];
                        if (r == null || r.IsNewRow) continue;

                        string pn = Convert.ToString(r.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(pn)) continue;

                        targetIndex = i;
                        break;
                    }
                }
                catch { targetIndex = -1; }

                // If no usable row was found, even after the first creation attempt, the Default
                // Project is ensured again and its row found by name.
                if (targetIndex < 0)
                {
                    // The OR keeps `true` from the earlier creation attempt if this second call
                    // adds nothing.
                    try { createdDefaultProject = EnsureDefaultProjectRowExists() || createdDefaultProject; } catch { }
                    try { targetIndex = FindProjectRowIndexByName(DefaultProjectName); } catch { targetIndex = -1; }
                }

                // If the row still cannot be found, the method returns with nothing marked or
                // saved.
                if (targetIndex < 0 || targetIndex >= dataGridViewProject.Rows.Count) return;

                try
                {
                    // The selection is cleared first, so only the target row stays highlighted.
                    // Its first cell becomes current, which also scrolls it into view.
                    dataGridViewProject.ClearSelection();
                    dataGridViewProject.CurrentCell = dataGridViewProject.Rows[targetIndex].Cells[0];
                    dataGridViewProject.Rows[targetIndex].Selected = true;
                }
                catch
                {
                }

                // Marking the row updates the applied-project state that the following save and
                // title update read.
                try { MarkAppliedProjectRow(targetIndex); } catch { }

                // The choice is persisted, so the next startup finds this project through the
                // preferred-name path.
                try { SaveDataFolderTextToXml(null); } catch { }
                try { UpdateFormTitleWithCurrentProjectName(); } catch { }

                // The name is read again from the grid, so the notice and the log show the row
                // actually applied.
                string chosenName = string.Empty;
                try { chosenName = Convert.ToString(dataGridViewProject.Rows[targetIndex].Cells[ProjectName.Name]?.Value ?? string.Empty).Trim(); } catch { chosenName = string.Empty; }

                // v1.1.9279.3968: 시작 시 비어 있으면 Default Project 생성 결과가 선택된다. 관리자 고지는 유지한다.
                try
                {
                    // The message says "created" only when a Default Project row was actually
                    // added. A blank row name falls back to DefaultProjectName in the text.
                    string mb = createdDefaultProject
                        ? "No project was registered at startup. A Default Project was created and set as the active project.\r\nProject: " + (string.IsNullOrWhiteSpace(chosenName) ? DefaultProjectName : chosenName)
                        : "No active project was set at startup. The first available project was set as the active project.\r\nProject: " + (string.IsNullOrWhiteSpace(chosenName) ? DefaultProjectName : chosenName);
                    MessageBox.Show(this, mb, "Project", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch
                {
                }

                try
                {
                    // The log records whether a default was created and the applied name, so
                    // startup fallbacks can be traced later.
                    LogLibrary.Klog.Info(string.Format("[Project][StartupActiveFallback] createdDefault={0}, appliedProject='{1}'", createdDefaultProject, chosenName), "EnsureActiveProjectAssignedOnStartup");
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
        /// Replaces the active project's folder with DefaultProjectFolder when the folder is blank
        /// or does not exist on disk. Only the applied project's row is checked or changed.
        /// </summary>
        private void EnsureActiveProjectFolderFallbackOnStartup()
        {
            /* Startup project folder fallback v1.1.9735.30496 */
            try
            {
                if (dataGridViewProject == null) return;

                int idx = FindProjectRowIndexByName(_currentAppliedProjectName);
                // If no row matches the applied project name, nothing is changed.
                if (idx < 0 || idx >= dataGridViewProject.Rows.Count) return;

                var row = dataGridViewProject.Rows[idx];
                if (row == null || row.IsNewRow) return;

                string pn = Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                string pf = Convert.ToString(row.Cells[Folder.Name]?.Value ?? string.Empty).Trim();

                // v1.1.9735.30496: 폐기된 온라인 폴더는 selected_db + 프로젝트 폴더 키로 기억하지 않는다.
                // 시작 시 프로젝트 폴더가 없으면 Default project 폴더로 교체한다.
                if (!string.IsNullOrWhiteSpace(pf) && Directory.Exists(pf)) return;

                // Reaching here means the folder cell is empty or names a directory that is
                // absent, for example a removed drive. The grid cell is overwritten in place.
                row.Cells[Folder.Name].Value = DefaultProjectFolder;

                // The replacement folder is saved both through ConfigPath and to the XML data
                // path, so the next startup does not hit the missing folder again.
                try { ConfigPath.SaveDataFolder(DefaultProjectFolder); } catch { }
                try { SaveDataFolderTextToXml(null); } catch { }

                try
                {
                    // The notice shows the project name, or DefaultProjectName if it is blank,
                    // together with the new folder.
                    MessageBox.Show(this,
                        "At startup, the Active Project folder was not found, so it was changed to the Default Project folder.\r\nProject: " + (string.IsNullOrWhiteSpace(pn) ? DefaultProjectName : pn) + "\r\nFolder: " + DefaultProjectFolder,
                        "Project",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                catch { }

                try
                {
                    // The log keeps the original missing folder value, which the grid no longer
                    // holds.
                    LogLibrary.Klog.Info("[Project][StartupFallback] activeProject='" + pn + "', missingFolder='" + pf + "', fallbackFolder='" + DefaultProjectFolder + "'", "EnsureActiveProjectFolderFallbackOnStartup");
                }
                catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Points the FileController storage root at the applied project folder before testing the
        /// connection, so the check runs against the current project. Any failure, whether from the
        /// check or an exception, is stored in `_dbError` and shown as a warning.
        /// </summary>
        private void ValidateHistoryStorageConnectionAfterProjectLoad()
        {
            // History 실행 시 사용하는 DB/폴더 경로가 존재하는지 확인한다.

            try
            {
                string sqliteErr;
                // v1.1.9735.30490 고도화:
                // 시작 시점/프로젝트 전환 시마다 항상 명시된 Project Folder를 FileController 저장 루트에 세팅한다.
                try
                {
                    // If the applied folder path comes back blank, the root is left as it was, and
                    // the check below runs against that earlier root.
                    string root = GetAppliedProjectFolderPathOrDefault();
                    if (!string.IsNullOrWhiteSpace(root))
                    {
                        FileController.Instance.SetDataRootPath(root);
                        try { Klog.Info("[History][StorageRoot] FileController root set to '" + root + "'", "ValidateHistoryStorageConnectionAfterProjectLoad"); } catch { }
                    }
                }
                catch { }
                // When the check fails without error text, "unknown" is stored, so the formatted
                // message is never built from null.
                if (!FileController.Instance.CheckConnection(out sqliteErr))
                {
                    _dbError = sqliteErr ?? "unknown";
                    // ✅ 지적 #10: 사용자 도달 가능한 예외 경로 - 잘못된 저장 상태로 조용히 진행하지 않도록 팝업 표시
                    try
                    {
                        ShowMessageSafe(this, string.Format(SydeFen.Properties.Resources.DbConnectionFailedFormat, _dbError), "Database", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // An exception from the check is treated like a failed connection and shown with
                // the same resource message.
                _dbError = ex.Message;
                // ✅ 지적 #10: 사용자 도달 가능한 예외 경로 - 팝업 표시
                try
                {
                    ShowMessageSafe(this, string.Format(SydeFen.Properties.Resources.DbConnectionFailedFormat, _dbError), "Database", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch { }
            }
        }

        /// <summary>
        /// Close-time save hooked in OnLoad. A failed save is ignored and does not cancel the
        /// close.
        /// </summary>
        private void FormMain_SaveConfigOnClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // The close event arguments are not changed, so the form closes whether or not the
                // save succeeds.
                SaveAllConfiguration();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs before the theme is applied. Layout is suspended, the History clock timer is
        /// stopped and UI updates are paused on the device control, so restyling does not compete
        /// with periodic repaints.
        /// </summary>
        private void ThemeManager_ThemeApplying(object sender, EventArgs e)
        {
            // 테마 적용 시작.
            // v1.1.9735.30494: Dark theme first-switch hang guard.
            try { this.SuspendLayout(); } catch { }

            try
            {
                // ✅ Dark 테마 전환 중 첫 실행시 프리징/행 방지
                _historyClockTimer?.Stop();
            }
            catch
            {
            }

            try
            {
                // The control is searched first in this form and then in `_plcDialog`. If it is in
                // neither, nothing is paused.
                var plcUc = FindMelsecUC(this) ?? FindMelsecUC(_plcDialog);
                plcUc?.SetUiUpdatePaused(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the folder for the project selected in the History combo. The folder stored on
        /// the combo item is used first. Then the folder of the grid row with the same name.
        /// Otherwise the result is string.Empty, and any exception also gives string.Empty.
        /// </summary>
        private string GetHistoryProjectFolderPathOrDefault()
        {
            /* History selected project improvement v1.1.9735.30496 */
            try
            {
                var cb = this.CbProject;
                var selected = cb?.SelectedItem as FormMain.HistoryProjectComboItem;
                string pf = (selected?.ProjectFolder ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(pf)) return pf;

                // The grid lookup covers items whose folder was blank when the combo was built but
                // has since been filled in on the grid.
                string pn = (selected?.ProjectName ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(pn))
                {
                    int idx = FindProjectRowIndexByName(pn);
                    if (this.dataGridViewProject != null && idx >= 0 && idx < this.dataGridViewProject.Rows.Count)
                    {
                        var row = this.dataGridViewProject.Rows[idx];
                        pf = Convert.ToString(row?.Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(pf)) return pf;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Rebuilds the History project combo from the grid and reselects a project. The name
        /// passed in is tried first, then the current selection or text, then the applied project.
        /// The first item is selected when none of these match.
        /// </summary>
        private void RefreshHistoryProjectComboItems(string preferredProjectName)
        {
            /* History selected project improvement v1.1.9735.30496 */
            try
            {
                var cb = this.CbProject;
                if (cb == null) return;

                string current = string.Empty;
                // The selected item's name is preferred, and the combo text is used when no item
                // is selected.
                try { current = ((cb.SelectedItem as FormMain.HistoryProjectComboItem)?.ProjectName ?? cb.Text ?? string.Empty).Trim(); }
                catch { current = string.Empty; }

                string desired = (preferredProjectName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(desired)) desired = current;
                if (string.IsNullOrWhiteSpace(desired)) desired = (_currentAppliedProjectName ?? string.Empty).Trim();

                // The flag is raised before the items are cleared, so the change events fired
                // during the rebuild return at once in CbProject_SelectedIndexChanged. The finally
                // block lowers it even if the rebuild throws.
                _suppressHistoryProjectSelectionChanged = true;
                cb.BeginUpdate();
                try
                {
                    cb.Items.Clear();
                    if (this.dataGridViewProject != null)
                    {
                        for (int i = 0; i < this.dataGridViewProject.Rows.Count; i++)
                        {
                            var row = this.dataGridViewProject.Rows[i];
                            if (row == null || row.IsNewRow) continue;
                            string pn = Convert.ToString(row.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                            if (string.IsNullOrWhiteSpace(pn)) continue;
                            string pf = Convert.ToString(row.Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                            // Rows without a name are left out, but a blank folder is kept.
                            // GetHistoryProjectFolderPathOrDefault then looks it up again on the
                            // grid.
                            cb.Items.Add(new FormMain.HistoryProjectComboItem { ProjectName = pn, ProjectFolder = pf });
                        }
                    }

                    int selectedIndexToApply = -1;
                    if (!string.IsNullOrWhiteSpace(desired))
                    {
                        for (int i = 0; i < cb.Items.Count; i++)
                        {
                            var it = cb.Items[i] as FormMain.HistoryProjectComboItem;
                            if (it == null) continue;
                            // Matching ignores case and the first match wins, so duplicate names
                            // resolve to the earlier row.
                            if (string.Equals(it.ProjectName ?? string.Empty, desired, StringComparison.OrdinalIgnoreCase))
                            {
                                selectedIndexToApply = i;
                                break;
                            }
                        }
                    }

                    // For example, if "B" is wanted and the items are "A" and "B", index 1 is
                    // selected. If "C" is wanted, index 0 is selected. If the list is empty, the
                    // selection is cleared.
                    if (selectedIndexToApply >= 0) cb.SelectedIndex = selectedIndexToApply;
                    else if (cb.Items.Count > 0) cb.SelectedIndex = 0;
                    else cb.SelectedIndex = -1;
                }
                finally
                {
                    cb.EndUpdate();
                    _suppressHistoryProjectSelectionChanged = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles a History project change. A sequence number is taken, the UI is marked busy,
        /// pending queries are cancelled, and the DB list is rescanned. The newest DB is then
        /// picked, plot state is reloaded and the view anchors are reset. Finally APPLY is run if
        /// the selected DB has a last record.
        /// </summary>
        private async void CbProject_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressHistoryProjectSelectionChanged) return;

            // v1.1.9735.30488: CbProject 변경 순서를 명시적으로 보장한다.
            // 1) 선택 즉시 UI busy
            // 2) 프로젝트 폴더 기준으로 전체 접두사 DB/월/조회기간 재스캔 + 드롭다운 갱신 (동기, await 전에 완료)
            // 3) 현재 월 DB를 graph 상태 경로로 끌어와 checkbox/보호채널/두께 포함 설정을 화면에 적용
            // 4) 그 뒤 시작 시점을 최신 레코드 기준으로 계산해 APPLY 실행
            long selectionSequence = 0;
            bool hasLatestRecordForSelectedProject = false;
            try
            {
                // Each selection gets a new number. After the await below, and in the finally
                // block, it is compared again, so a newer selection wins and older runs stop
                // without touching the UI.
                selectionSequence = ++_historyProjectSelectionSequence;
                SetHistorySelectionUiBusy(true);
                // The flag is raised before the combo refresh, so the DB-file change event caused
                // by the refresh does not start its own APPLY.
                _suppressHistoryDbFileAutoApplyOnce = true;
                _historyDbFileChangeReason = "CbProject";

                // Queries and pan prefetches still running for the old project are cancelled, so
                // they do not draw into the new project's view.
                try { _historyQueryCts?.Cancel(); } catch { }
                try { _historyPanPrefetchCts?.Cancel(); } catch { }

                // 새로 선택한 프로젝트 경로에서 전체 접두사 DB(2026-03, 2026-04 등) 목록을 즉시 다시 조회/반영한다.
                DateTime projectInitialMonth = GetSelectedHistoryYearMonth();
                // The DB list is refreshed for the currently selected month with no preferred
                // file. The newest-DB pick below may change it again.
                RefreshHistoryDbFileComboItems(projectInitialMonth, null);
                bool latestDbSelectionChanged = false;
                bool latestDbSelected = false;
                try
                {
                    // The pick uses the online file first, then the newest file, then the existing
                    // selection. An exception counts as no pick.
                    latestDbSelected = TrySelectLatestHistoryDbForNow(out latestDbSelectionChanged);
                }
                catch
                {
                    latestDbSelected = false;
                }

                if (!latestDbSelected)
                {
                    // 현재 idPC, recorderNumber와 무관하게, 인자로 넘어가는 프로젝트 경로의 접두사(2026-04 등) DB 전체 선택/표시
                    DateTime selectedMonth = GetSelectedHistoryYearMonth();
                    RefreshHistoryDbFileComboItems(selectedMonth, null);
                    // Without a change event the one-time flag would swallow the user's next pick.
                    _suppressHistoryDbFileAutoApplyOnce = false;
                }

                // The state-storage policy is updated after the DB selection settles, because it
                // may depend on the selected file.
                try { UpdateHistoryStateStoragePolicy(); }
                catch { }

                try
                {
                    // The wanted channels are emptied first. The plot's state then comes from the
                    // newly selected file's stored configuration, not from the previous project's
                    // channel set.
                    if (_historyPlot != null)
                    {
                        // v1.1.9278.3967: 하나의 DB 안에 여러 채널이 섞여 기록되어 있으므로,
                        // wantedChannels는 프로젝트 전환 시 비우고 graph.path 상태를 먼저 로드해 채널 체크/보호채널/선색을 반영한다.
                        try { _historyPlot.ApplyHistoryDataChannelSet(Array.Empty<int>()); } catch { }
                        try { _historyPlot.SetStateStorageDbPath((GetSelectedHistoryDbFilePath() ?? string.Empty).Trim()); } catch { }
                        try { _historyPlot.ReloadConfigurationFromStorage(); } catch { }
                        try { _historyPlot.SyncPseudoChecksNow(); } catch { }
                    }

                    // Cursor, window and view-sync anchors are reset to NaN or invalid, so no
                    // range from the previous project carries over.
                    _historyCursorT0Sec = double.NaN;
                    _historyCursorT1Sec = double.NaN;
                    _historyLastWindowSec = double.NaN;
                    _historyViewSyncPrevV0Sec = double.NaN;
                    _historyViewSyncPrevV1Sec = double.NaN;
                    _historyViewSyncPrevValid = false;

                    // 보조 최신기록 confirmed APPLY 경로와 동일하게 마지막 기록 - 5분을 표시 종료로 고정한다.
                    string selectedDbPath = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                    double lastRecordSec = double.NaN;
                    // All three conditions must hold: the path is non-blank, a last record time
                    // can be read, and that time is finite. If any fails, no override is set and
                    // APPLY is skipped below.
                    hasLatestRecordForSelectedProject = !string.IsNullOrWhiteSpace(selectedDbPath)
                        && TryGetLastRecordTimeSecFromBinFile(selectedDbPath, out lastRecordSec)
                        && IsFiniteDouble(lastRecordSec);
                    if (hasLatestRecordForSelectedProject)
                    {
                        // The end of the next APPLY is pinned to the last recorded second, with
                        // HistoryMaxWindowSec as the window length.
                        _historyApplyOverrideEndSec = lastRecordSec;
                        _historyApplyOverrideWindowSec = HistoryMaxWindowSec;
                    }

                    // Clearing the last meta path and setting the pending flag make the next query
                    // reload metadata, even if the DB path is unchanged.
                    _historyLastMetaLoadedDbPath = string.Empty;
                    _historyMetaReloadPending = true;
                    InvalidateHistoryBoundaryCache();
                }
                catch
                {
                }

                // 보조 최신기록 APPLY 경로에서는 표시창을 유지한 채 cached source만 짧게 쿼리한다.
                // CbProject도 동일하게 버튼을 비우지 않고 즉시 APPLY 성격으로 실행한다.
                SetHistorySelectionUiBusy(true);
                // Yielding lets the busy state paint before APPLY. If another selection started in
                // the meantime, this run stops here.
                await Task.Yield();
                if (selectionSequence != _historyProjectSelectionSequence) return;

                // APPLY runs only when a last record was found, and only if the delegate has been
                // assigned.
                if (hasLatestRecordForSelectedProject)
                {
                    var applyAsync = _historyRunApplyAsync;
                    if (applyAsync != null) await applyAsync();
                }
            }
            catch
            {
            }
            finally
            {
                // Only the newest selection clears the busy state, and only when the plot is not
                // still running a query. Otherwise busy stays as it is.
                if (selectionSequence == _historyProjectSelectionSequence)
                {
                    bool queryBusy = false;
                    try { queryBusy = _historyPlot != null && _historyPlot.IsHistoryQueryBusy(); } catch { }
                    if (!queryBusy) SetHistorySelectionUiBusy(false);
                }
            }
        }

        /// <summary>
        /// Picks the DB to show for "now". The first choice is the file currently being recorded,
        /// resolved for the current month. Then the newest DB in the project folder. Then the
        /// existing selection, if the file still exists. The result is false when none exists.
        /// Otherwise the month is set silently and the DB combo is refreshed with the chosen file.
        /// </summary>
        private bool TrySelectLatestHistoryDbForNow(out bool onlineDbSelectionChanged)
        {
            onlineDbSelectionChanged = false;

            try
            {
                string folderPath = GetHistoryProjectFolderPathOrDefault();
                try { Klog.Info("[History][NowSelect] root='" + (folderPath ?? string.Empty) + "'", "TrySelectLatestHistoryDbForNow"); } catch { }
                // The month starts as the first day of the current month, which is used to resolve
                // the online file. It is replaced below by the month of the file actually chosen.
                DateTime targetMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                string previous = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                string target = null;

                try
                {
                    // 1순위: 현재 온라인(기록 중) DB.
                    string onlineFileName = FileController.Instance.GetCurrentRecordingDbFileName();
                    try { Klog.Info("[History][NowSelect] onlineFile='" + (onlineFileName ?? string.Empty) + "'", "TrySelectLatestHistoryDbForNow"); } catch { }
                    if (!string.IsNullOrWhiteSpace(onlineFileName))
                    {
                        // The online file name is resolved against the current month's location
                        // for the project folder. A file from another month never matches this
                        // candidate.
                        string onlineCandidate = ResolveDbPathForDate(folderPath, targetMonth, onlineFileName);
                        try { Klog.Info($"[History][NowSelect] onlineCandidate='{onlineCandidate}', exists={File.Exists(onlineCandidate)}", "TrySelectLatestHistoryDbForNow"); } catch { }
                        if (File.Exists(onlineCandidate)) target = onlineCandidate;
                    }
                }
                catch
                {
                }

                // 2순위: 전체 접두사 DB 중 최신 파일을 대상으로 한다.
                if (string.IsNullOrWhiteSpace(target))
                {
                    try
                    {
                        // The list is newest first, so index 0 is the latest DB across every
                        // prefix in the folder.
                        List<string> dbFiles = GetAllHistoryDbFilesNewestFirst(folderPath);
                        try { Klog.Info($"[History][NowSelect] fallbackAllCount={(dbFiles != null ? dbFiles.Count : 0)}", "TrySelectLatestHistoryDbForNow"); } catch { }
                        if (dbFiles != null && dbFiles.Count > 0)
                            target = dbFiles[0];
                    }
                    catch
                    {
                    }
                }

                // 3순위: 최신/온라인 대상 산정 실패 시 현재 선택값 유지.
                if (string.IsNullOrWhiteSpace(target))
                {
                    try
                    {
                        // The previous selection is kept only if it still exists, so a deleted
                        // file is never reselected.
                        if (!string.IsNullOrWhiteSpace(previous) && File.Exists(previous))
                        {
                            target = previous;
                            try { Klog.Info("[History][NowSelect] fallbackPrevious selected. path='" + (previous ?? string.Empty) + "'", "TrySelectLatestHistoryDbForNow"); } catch { }
                        }
                    }
                    catch
                    {
                    }
                }

                // A final existence check covers a file that disappeared between being chosen and
                // now.
                if (string.IsNullOrWhiteSpace(target) || !File.Exists(target)) return false;
                try { Klog.Info("[History][NowSelect] selectedTarget='" + (target ?? string.Empty) + "'", "TrySelectLatestHistoryDbForNow"); } catch { }

                try
                {
                    // If the month cannot be read from the file, the current month is kept.
                    targetMonth = ResolveHistoryDbFileMonth(target);
                }
                catch
                {
                }

                try
                {
                    // ✅ Jump Now 이 DB 선택을 바꾸더라도 월 변경 이벤트를 연쇄 실행하지 않는다.
                    if (this.dateTimePickerHistoryMonth != null)
                        SetHistoryMonthSilently(targetMonth);
                }
                catch
                {
                }

                try
                {
                    // The comparison ignores case. Both branches raise the one-time suppression
                    // flag and differ only in the recorded reason. An unchanged DB also blocks the
                    // next automatic APPLY.
                    onlineDbSelectionChanged = !string.Equals(previous, target, StringComparison.OrdinalIgnoreCase);
                    if (onlineDbSelectionChanged)
                    {
                        _suppressHistoryDbFileAutoApplyOnce = true;
                        _historyDbFileChangeReason = "NOW switched to latest DB.";
                    }
                    else
                    {
                        // ✅ NOW 직후 Apply가 FirstSelect로 다시 최신 구간/자동범위를 적용하지 않도록
                        // 같은 DB를 유지하는 경우에도 다음 선택 변경 1회는 자동 Apply를 억제한다.
                        _suppressHistoryDbFileAutoApplyOnce = true;
                        _historyDbFileChangeReason = "NOW keeps current DB.";
                    }
                }
                catch
                {
                    onlineDbSelectionChanged = false;
                }
                try { Klog.Info($"[History][NowSelect] previous='{previous}', target='{target}', changed={onlineDbSelectionChanged}, suppressAutoApplyOnce={_suppressHistoryDbFileAutoApplyOnce}, reason='{_historyDbFileChangeReason}'", "TrySelectLatestHistoryDbForNow"); } catch { }

                // 일반 DB 선택 로직과 같은 기준으로 Db File 드롭다운 목록/선택을 갱신한다.
                RefreshHistoryDbFileComboItems(targetMonth, target);
                // Without a change event the one-time flag would swallow the user's next pick.
                _suppressHistoryDbFileAutoApplyOnce = false;

                try
                {
                    if (onlineDbSelectionChanged)
                    {
                        Klog.Info(
                            $"[History] DB switched (NOW): '{previous}' -> '{target}' (Month: {targetMonth:yyyy-MM})",
                            "TrySelectLatestHistoryDbForNow");
                    }
                    else
                    {
                        Klog.Info(
                            $"[History] DB selected (NOW): '{target}' (Month: {targetMonth:yyyy-MM})",
                            "TrySelectLatestHistoryDbForNow");
                    }
                }
                catch
                {
                }

                // True means a file exists and is selected. `onlineDbSelectionChanged` tells
                // whether it differs from the earlier selection.
                return true;
            }
            catch (Exception ex)
            {
                // On an exception the method logs the message and reports no selection and no
                // change.
                try { Klog.Info("[History][NowSelect] exception: " + (ex != null ? ex.Message : string.Empty), "TrySelectLatestHistoryDbForNow"); } catch { }
                onlineDbSelectionChanged = false;
                return false;
            }
        }

        /// <summary>
        /// Makes sure a DB is selected before stepping backward. An existing valid selection is
        /// kept as it is. Otherwise the same online-then-newest order is used as for "now", without
        /// the fall-back to the previous selection. The one-time flag is raised only when the
        /// selection actually changes, and it is not lowered here.
        /// </summary>
        private bool TryEnsureHistoryDbSelectionForBwd(out bool selectionChanged)
        {
            /* Edge current-db stabilization v1.1.9735.30495 */
            selectionChanged = false;

            try
            {
                string previous = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                // Returns true with `selectionChanged` false, so the caller goes on with the
                // current file.
                if (!string.IsNullOrWhiteSpace(previous) && File.Exists(previous))
                {
                    // 이미 유효한 DB가 선택되어 있으면 현재 조회/표시 대상을 유지한다.
                    return true;
                }

                string folderPath = GetHistoryProjectFolderPathOrDefault();
                DateTime targetMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                string target = null;

                try
                {
                    string onlineFileName = FileController.Instance.GetCurrentRecordingDbFileName();
                    if (!string.IsNullOrWhiteSpace(onlineFileName))
                    {
                        string onlineCandidate = ResolveDbPathForDate(folderPath, targetMonth, onlineFileName);
                        if (File.Exists(onlineCandidate)) target = onlineCandidate;
                    }
                }
                catch { }

                if (string.IsNullOrWhiteSpace(target))
                {
                    try
                    {
                        List<string> dbFiles = GetAllHistoryDbFilesNewestFirst(folderPath);
                        if (dbFiles != null && dbFiles.Count > 0) target = dbFiles[0];
                    }
                    catch { }
                }

                // With no existing target, the method returns false and leaves the combo and month
                // as they are.
                if (string.IsNullOrWhiteSpace(target) || !File.Exists(target)) return false;

                try { targetMonth = ResolveHistoryDbFileMonth(target); } catch { }

                try
                {
                    // The previous path is blank or missing on this path, so any found target
                    // normally counts as a change.
                    selectionChanged = !string.Equals(previous, target, StringComparison.OrdinalIgnoreCase);
                    if (selectionChanged)
                    {
                        _suppressHistoryDbFileAutoApplyOnce = true;
                        _historyDbFileChangeReason = "BWD prepared DB selection.";
                    }
                }
                catch { selectionChanged = false; }

                // The month is set silently before the combo is refreshed, so the refresh lists
                // the target month's files with the target preselected.
                try { SetHistoryMonthSilently(targetMonth); } catch { }
                RefreshHistoryDbFileComboItems(targetMonth, target);
                return true;
            }
            catch
            {
                selectionChanged = false;
                return false;
            }
        }

        /// <summary>
        /// Steps back to the next older DB in the folder's full file list, regardless of month or
        /// prefix. The current file's state is saved and its selection captured first. Then the
        /// month and combo switch to the older file. The result is false when the current file is
        /// not in the list or is already the oldest.
        /// </summary>
        private bool TrySelectPreviousHistoryDbFileGlobal(out string previousPath, out bool selectionChanged)
        {
            /* Strict BWD switch over full DB-file timeline v1.1.9735.30495 */
            previousPath = string.Empty;
            selectionChanged = false;

            try
            {
                string current = (GetSelectedHistoryDbFilePath() ?? string.Empty).Trim();
                // A backward step needs a selected file that exists, because its place in the list
                // is the reference point.
                if (string.IsNullOrWhiteSpace(current) || !File.Exists(current)) return false;

                string folderPath = GetHistoryProjectFolderPathOrDefault();
                List<string> allDbFiles = GetAllHistoryDbFilesNewestFirst(folderPath);
                if (allDbFiles == null || allDbFiles.Count <= 0) return false;

                int idx = -1;
                for (int i = 0; i < allDbFiles.Count; i++)
                {
                    if (string.Equals(allDbFiles[i], current, StringComparison.OrdinalIgnoreCase))
                    {
                        idx = i;
                        break;
                    }
                }

                // 현재 DB보다 더 오래된 DB는 반드시 준비되어 있지 않아도 된다.
                // 즉, 이 함수는 DB 버퍼 미로딩과 BWD 가능 여부를 분리한다.
                if (idx < 0 || idx >= allDbFiles.Count - 1) return false;

                // The list is newest first, so the older file is at idx + 1. For example, with
                // files A, B, C and current B, C is chosen. With current C, or a current file not
                // in the list, the method returns false.
                previousPath = allDbFiles[idx + 1];
                if (string.IsNullOrWhiteSpace(previousPath) || !File.Exists(previousPath)) return false;

                // 오래된 DB로 이동하기 전 현재 파일의 graph.path를 즉시 저장한다.
                // 오래된 파일의 graph.path를 읽고 APPLY하면 현재 보려던 파일의
                // 체크/두께 상태가 이전 파일의 값으로 덮일 수 있었다.
                try { TryPersistHistoryStateBeforeFileSwitch(current, "BWD switch"); } catch { }
                // The selection before the switch is captured after the state is saved and before
                // the combo changes, while the current file is still selected.
                try { CaptureHistoryPreSwitchSelection(current, "BWD switch"); } catch { }

                // The month comes from the older file, so the silent month change and the refresh
                // below show that file's month.
                DateTime previousMonth = ResolveHistoryDbFileMonth(previousPath);
                // The paths differ whenever the list has no duplicates, so the one-time
                // suppression flag is normally raised here with the backward-step reason.
                selectionChanged = !string.Equals(current, previousPath, StringComparison.OrdinalIgnoreCase);
                if (selectionChanged)
                {
                    _suppressHistoryDbFileAutoApplyOnce = true;
                    _historyDbFileChangeReason = "BWD switched DB file.";
                }

                try { Klog.Info($"[History][BwdSelect] current='{current}', previous='{previousPath}', changed={selectionChanged}, suppressAutoApplyOnce={_suppressHistoryDbFileAutoApplyOnce}, reason='{_historyDbFileChangeReason}'", "TrySelectPreviousHistoryDbFileGlobal"); } catch { }

                // ComboBox 이벤트 재진입 없이 선택 인덱스만 변경한다.
                try { SetHistoryMonthSilently(previousMonth); } catch { }
                // The combo is refreshed with the older file preferred, under the suppression flag
                // raised above.
                RefreshHistoryDbFileComboItems(previousMonth, previousPath);

                try
                {
                    Klog.Info(
                        $"[History] DB switched (BWD): '{current}' -> '{previousPath}' (Month: {previousMonth:yyyy-MM})",
                        "TrySelectPreviousHistoryDbFileGlobal");
                }
                catch
                {
                }

                // True tells the caller that `previousPath` is now selected and its month shown.
                return true;
            }
            catch
            {
                // On any exception both out values are reset, so the caller never gets a partial
                // path together with `true`.
                previousPath = string.Empty;
                selectionChanged = false;
                return false;
            }
        }
        #endregion
    }
}
