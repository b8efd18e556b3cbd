/*
 * Builds the Tools tab. It fills an ObjectListView with the `tools` collection, creating one
 * column per public instance property of `Tools` except the first in declaration order.
 * Double-clicking a row picks a dedicated form by the tool's `Kind` and embeds it in Panel2 of
 * `splitContainerToolsTab`. `_hostedAscForm` records the one embedded form: asking again for the
 * same form type brings it forward, while any other type replaces it. Before the new form is
 * shown, a UI language is resolved and passed to the form's `SetLanguage` method when the form has
 * one, and then the tool list panel is collapsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrightIdeasSoftware;
using SydeFen.Draleren;
using LibrarySplitPanel;

namespace SydeFen
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Safe to call more than once, because it clears existing rows and columns first and
        /// re-subscribes the double-click handler without duplicating it.
        /// </summary>
        private void InitToolItems()
        {
            try
            {
                // Each clearing step swallows its own failure, so a problem with the old contents
                // does not stop the rebuild.
                try { ObjectListViewTools.ClearObjects(); } catch { }
                try { ObjectListViewTools.AllColumns.Clear(); ObjectListViewTools.Columns.Clear(); } catch { }

                // 첫 번째 속성을 제외하고 Tools 클래스의 공개 인스턴스 속성을 열로 설정
                var toolProperties = typeof(Tools).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .OrderBy(p => p.MetadataToken)
                    .ToArray();
                List<ColumnHeader> listColumn = new List<ColumnHeader>();
                // Starting at index 1 skips the first property in metadata-token order. For
                // example, with properties Kind, Name and Path, only Name and Path become columns.
                // `AspectName` makes each column read that property from every `Tools` row.
                for (int i = 1; i < toolProperties.Length; i++)
                {
                    var property = toolProperties[i];
                    OLVColumn column = new()
                    {
                        Text = property.Name,
                        AspectName = property.Name,
                    };
                    // 설정된 열을 목록의 열로 추가
                    ObjectListViewTools.AllColumns.Add(column);
                    // Each column goes into `AllColumns`, ObjectListView's master list, and is
                    // also collected here so it can be added to the visible `Columns` in one
                    // batch.
                    listColumn.Add(column);
                }
                // ObjectListViewTools에 열 추가                
                ObjectListViewTools.Columns.AddRange(listColumn.ToArray());
                // 생성된 도구목록들을 ObjectListViewTools에 추가
                ObjectListViewTools.SetObjects(tools);
                // 컬럼 너비
                try { ObjectListViewTools.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent); } catch { }
                try
                {
                    // The last column stretches into the remaining width. When `Tools` has at most
                    // one public property, no column exists and this step is skipped.
                    OLVColumn? lastCol = ObjectListViewTools.AllColumns.Count > 0 ? ObjectListViewTools.AllColumns[ObjectListViewTools.AllColumns.Count - 1] : null;
                    if (lastCol != null) lastCol.FillsFreeSpace = true;
                }
                catch { }
                // 전체 행 선택
                ObjectListViewTools.FullRowSelect = true;
                // 격자선 표시
                ObjectListViewTools.GridLines = true;
                ObjectListViewTools.View = View.Details;
                // 더블 클릭 이벤트 구독
                ObjectListViewTools.DoubleClick -= new EventHandler(ObjectListViewTools_DoubleClick);
                ObjectListViewTools.DoubleClick += new EventHandler(ObjectListViewTools_DoubleClick);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the list may stay partly configured.
                LogLibrary.Klog.Error($"도구 목록 초기화 오류: {ex.Message}", "InitToolItems");
            }
        }

        // 선택된 도구를 더블 클릭 시 폼 표시
        private void ObjectListViewTools_DoubleClick(object? sender, EventArgs e)
        {
            // 선택된 객체가 있는지 확인
            if (ObjectListViewTools.SelectedObject != null)
            {
                // 선택된 항목을 Tools 타입으로 변환
                Tools selectedTool = (Tools)ObjectListViewTools.SelectedObject;

                // Tools.Kind에 따라 전용 폼을 Panel2에 호스팅하여 표시한다
                switch (selectedTool.Kind)
                {
                    // Every matching case builds a new form instance. If a form of that type is
                    // already hosted, `ShowFormToSplitPanel2` keeps the existing one and does not
                    // host the new instance.
                    case ToolKind.FileExplorer:
                        ShowFormToSplitPanel2(new FormMainTools.FormFileExplorer());
                        break;
                    case ToolKind.AscII:
                        // show embedded form to the right panel (non-modal)
                        ShowFormToSplitPanel2(new FormMainTools.FormAscCode());
                        break;
                    case ToolKind.ExpressionCalculator:
                        ShowFormToSplitPanel2(new FormMainTools.FormExpressionCalculator());
                        break;
                    case ToolKind.Volt_mA_pts:
                        ShowFormToSplitPanel2(new FormMainTools.FormVolt_mA_pts());
                        break;
                    case ToolKind.ThermoCouple:
                        ShowFormToSplitPanel2(new FormMainTools.FormThermoCouple());
                        break;
                    // A kind with no case here only shows a message naming the tool.
                    default:
                        MessageBox.Show($"'{selectedTool.Name}' 도구는 아직 구현되지 않았습니다.");
                        break;
                }
            }
        }

        // 폼을 Panel2에 호스팅하고 표시
        private void ShowFormToSplitPanel2(Form form)
        {
            try
            {
                // A null form leaves the panel unchanged.
                if (form == null) return;
                // 이미 Panel2에 같은 타입의 폼이 호스팅된 경우 다시 표시
                if (_hostedAscForm != null && !_hostedAscForm.IsDisposed)
                {
                    // Comparing exact runtime types means reopening the same tool keeps the
                    // existing form and its state.
                    if (_hostedAscForm.GetType() == form.GetType())
                    {
                        _hostedAscForm.BringToFront();
                        return;
                    }
                    // 다른 폼이면 닫기
                    try { _hostedAscForm.Close(); } catch { }
                    // The reference is cleared even when `Close` threw, so a failed close is not
                    // reused later.
                    _hostedAscForm = null;
                }

                // Panel2의 기존 Form들(예전 탭으로 추가된 뷰 폼 등)을 뷰에서 제거
                try
                {
                    // Every child `Form` in Panel2 is closed. The following `Clear` then removes
                    // all remaining controls, including non-form ones.
                    foreach (Control c in splitContainerToolsTab.Panel2.Controls)
                    {
                        Form? existing = c as Form;
                        if (existing != null)
                        {
                            try { existing.Close(); } catch { }
                        }
                    }
                    splitContainerToolsTab.Panel2.Controls.Clear();
                }
                catch { }

                // 부모가 있으면 떼어냄
                try { if (form.Parent != null) { form.Parent.Controls.Remove(form); } } catch { }

                // 폼 설정 후 Panel2에 추가
                form.TopLevel = false;
                // With `TopLevel` off, as set on the line above, the form can be added as a child
                // control. Removing the border and filling the panel make it look like part of the
                // tab.
                form.FormBorderStyle = FormBorderStyle.None;
                form.Dock = DockStyle.Fill;
                splitContainerToolsTab.Panel2.Controls.Add(form);
                // 현재 호스팅 폼으로 기록
                _hostedAscForm = form;
                // Apply current application UI language to hosted tool form (if supported)
                try
                {
                    // prefer platform-specific options store if available via reflection
                    string? lang = null;
                    // Any reflection failure is swallowed, leaving `lang` null so that the culture
                    // fallback applies.
                    try
                    {
                        // attempt to find AppOptionsStore type in loaded assemblies
                        Type? optType = Type.GetType("AppOptionsStore") ?? Assembly.GetEntryAssembly()?.GetType("AppOptionsStore") ?? Assembly.GetExecutingAssembly().GetType("AppOptionsStore");
                        if (optType != null)
                        {
                            // A static `Language` property is preferred. Otherwise the code reads
                            // an instance `Language` property through a static `Instance`
                            // property.
                            var langProp = optType.GetProperty("Language", BindingFlags.Public | BindingFlags.Static);
                            if (langProp != null)
                            {
                                lang = langProp.GetValue(null) as string;
                            }
                            else
                            {
                                var instProp = optType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                                if (instProp != null)
                                {
                                    var inst = instProp.GetValue(null);
                                    if (inst != null)
                                    {
                                        var langInst = optType.GetProperty("Language", BindingFlags.Public | BindingFlags.Instance);
                                        if (langInst != null) lang = langInst.GetValue(inst) as string;
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // This falls back to the thread's UI culture name, or to "en-US" if reading it
                    // throws. The invariant culture yields an empty name, which passes through
                    // unchanged.
                    if (string.IsNullOrEmpty(lang))
                    {
                        try { lang = Thread.CurrentThread.CurrentUICulture.Name; } catch { lang = "en-US"; }
                    }
                    // Only the prefix decides the result. For example, "ko" or "KO-kr" become
                    // "ko-KR", "en-GB" becomes "en-US", and "fr-FR" is passed as is.
                    if (lang!.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) lang = "ko-KR";
                    else if (lang.StartsWith("en", StringComparison.OrdinalIgnoreCase)) lang = "en-US";

                    // `GetMethod` by name alone throws when `SetLanguage` is overloaded; the outer
                    // catch swallows that. A form without this method is shown in its default
                    // language.
                    var mi = form.GetType().GetMethod("SetLanguage", BindingFlags.Public | BindingFlags.Instance);
                    if (mi != null)
                    {
                        // `Invoke` passes a single string argument. Any exception from an
                        // incompatible signature or from inside the method is ignored.
                        try { mi.Invoke(form, new object[] { lang }); } catch { }
                    }
                }
                catch { }
                //폼 보이기
                try { form.Show(); } catch { }
                // 접기 스플릿패널(도구 목록 패널)
                _splitToolsToggleController?.Collapse();
            }
            catch (Exception ex)
            {
                // Failures not caught by the inner handlers end up here and are shown in an error
                // dialog, not rethrown.
                try { MessageBox.Show($"도구 표시 실패: {ex.Message}", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
            }
        }

        /// <summary>
        /// Pairs a full path with a display name. List controls that show items through `ToString`
        /// display `DisplayName`, or empty text when it is null.
        /// </summary>
        private sealed class HistoryDbFileComboItem
        {
            public string FullPath { get; set; }
            public string DisplayName { get; set; }

            public override string ToString()
            {
                return DisplayName ?? string.Empty;
            }
        }

        /// <summary>
        /// Pairs a project name with its folder. `ToString` supplies the shown text, which is empty
        /// when `ProjectName` is null.
        /// </summary>
        private sealed class HistoryProjectComboItem
        {
            public string ProjectName { get; set; }
            public string ProjectFolder { get; set; }

            public override string ToString()
            {
                return ProjectName ?? string.Empty;
            }
        }
    }
}
