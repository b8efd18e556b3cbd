using LogLibrary;
using System;
using System.Collections;          // 새로 추가
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;         // Stopwatch 사용
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using SydeFen.Draleren;

namespace SydeFen
{
    public partial class FormMain
    {
        #region Sample Bin - History DB file dropdown helpers

        /// <summary>
        /// Recursively collects every samples_*.bin under root and returns them newest first; any
        /// failure outside the inner guards returns whatever was collected so far, which may be
        /// unsorted or empty.
        /// </summary>
        private List<string> GetAllHistoryDbFilesNewestFirst(string root)
        {
            var files = new List<string>();
            try
            {
                // A null root becomes empty, and a blank root falls back to the application base
                // directory, or to the current directory if that is null.
                root = (root ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(root))
                    root = AppDomain.CurrentDomain.BaseDirectory ?? Environment.CurrentDirectory;

                if (!Directory.Exists(root))
                    return files;

                string[] all;
                try
                {
                    // Directory.GetFiles with AllDirectories fails as a whole when any subfolder
                    // cannot be read, and that case becomes an empty result rather than a partial
                    // one.
                    all = Directory.GetFiles(root, "samples_*.bin", SearchOption.AllDirectories);
                }
                catch
                {
                    all = new string[0];
                }

                for (int i = 0; i < all.Length; i++)
                {
                    var p = (all[i] ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    // Each path is checked again because a file can be deleted between the scan
                    // and this loop.
                    if (!File.Exists(p)) continue;
                    files.Add(p);
                }

                // Three-level comparator: the day parsed from the file name, then the file
                // creation time, then the full path, each compared with b before a so that larger
                // values sort first.
                files.Sort(new Comparison<string>((a, b) =>
                {
                    // 1) file name date (yyyyMMdd): newest first
                    DateTime da, db;
                    bool oka = false;
                    bool okb = false;
                    try
                    {
                        oka = TryParseDbDateFromFileName(Path.GetFileName(a), out da);
                    }
                    catch
                    {
                        oka = false;
                        da = DateTime.MinValue;
                    }

                    try
                    {
                        okb = TryParseDbDateFromFileName(Path.GetFileName(b), out db);
                    }
                    catch
                    {
                        okb = false;
                        db = DateTime.MinValue;
                    }

                    if (oka && okb)
                    {
                        // The date step is used only when both names parse; if just one parses,
                        // the pair falls through to creation time instead of putting the dated
                        // file first. Time of day is ignored through .Date, so two files named for
                        // the same day tie here.
                        int c = db.Date.CompareTo(da.Date);
                        if (c != 0) return c;
                    }

                    // Keep a consistent ordering even when dates are unavailable.
                    DateTime ca, cb;
                    try { ca = File.GetCreationTime(a); } catch { ca = DateTime.MinValue; }
                    try { cb = File.GetCreationTime(b); } catch { cb = DateTime.MinValue; }

                    int c2 = cb.CompareTo(ca);
                    if (c2 != 0) return c2;

                    // Comparing the full paths in reverse makes the order total, so files with
                    // equal dates and equal creation times still sort the same way on every call.
                    return string.Compare(b, a, StringComparison.OrdinalIgnoreCase);
                }));
            }
            catch
            {
            }
            return files;
        }

        /// <summary>
        /// Returns the first day of the month a file belongs to: the month of the date in its name
        /// when that parses, otherwise the month of its creation time, or the current month when
        /// reading the creation time fails. A blank path or any other failure also yields the first
        /// day of the current month.
        /// </summary>
        private DateTime ResolveHistoryDbFileMonth(string filePath)
        {
            // [변경되는 코드] History DB 목록 구성 시, "선택된 월"에 속하지 않는 파일은 목록에 넣지 않기 위해,
            // 파일의 기준 월(yyyyMM 폴더 + samples_yyyyMMdd.bin)을 산출한다.
            try
            {
                var p = (filePath ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(p))
                {
                    DateTime dt;
                    if (TryParseDbDateFromFileName(Path.GetFileName(p), out dt))
                        return new DateTime(dt.Year, dt.Month, 1);

                    DateTime ct;
                    try { ct = File.GetCreationTime(p); } catch { ct = DateTime.Now; }
                    return new DateTime(ct.Year, ct.Month, 1);
                }
            }
            catch
            {
            }

            var now = DateTime.Now;
            return new DateTime(now.Year, now.Month, 1);
        }

        /// <summary>
        /// Adds the file that FileController reports as currently recording to the dropdown without
        /// rescanning the folder. If the file is already listed, duplicates are collapsed to one
        /// entry and nothing else changes; otherwise the file is appended at the end and the
        /// earlier selection or text is restored.
        /// </summary>
        private void SyncHistoryDbComboWithCurrentOnlineDbFile()
        {
            // [변경되는 코드] 이력 DB 목록(히스토리 콤보박스)이 최신 상태를 보장하도록,
            // File Controller의 "현재 온라인 DB 파일" 정보를 콤보박스에 즉시 동기화한다.
            // - 변경 이유: 월 전환 시점에 이전 월의 Content / FileName으로 목록이 오인되어
            //   다음 월의 첫 파일이 누락(또는 잘못된 항목이 맨 위에 노출)되는 문제를 예방
            try
            {
                var cb = CbHistoryDbFile;
                if (cb == null) return;

                // 현재 선택된 월 문맥
                var selectedMonth = GetSelectedHistoryYearMonth();

                // 온라인(라이브) 표시는 "실제 현재 시간"의 월까지만 허용한다.
                // (미래 월 폴더에 동일 파일명(samples_yyyyMMdd.bin)이 이미 생성돼 있을 수 있으므로)
                var nowMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                // DateTime equality compares the time of day too, so this passes only when
                // GetSelectedHistoryYearMonth returns exactly midnight on the first day of the
                // current month; any other month leaves the list untouched.
                if (selectedMonth != nowMonth)
                    return;

                // DLL 시그니처 고정을 위해 Edit-Control Form 수정은 하지 않고 File Controller를 통해 DB 파일명을 획득한다.
                string currentFileName = null;
                try { currentFileName = SydeFen.Draleren.FileController.Instance.GetCurrentRecordingDbFileName(); }
                catch { currentFileName = null; }

                if (string.IsNullOrWhiteSpace(currentFileName))
                    return;

                // 경로 구성은 반드시 폴더 선택 로직과 동일하게 맞춘다.
                var root = GetHistoryProjectFolderPathOrDefault();
                // The path is built with the same ResolveDbPathForDate call that
                // SelectTodayHistoryDbFile uses, so both routes name the live file identically; a
                // blank result stops here.
                var fullPath = ResolveDbPathForDate(root, selectedMonth, currentFileName);
                if (string.IsNullOrWhiteSpace(fullPath))
                    return;

                // [변경되는 코드] 비교/표시용 값을 동일하게 정규화한다.
                // - 변경 이유: 절대경로 문자열 차이(대소문자/상대경로/경로 구분자)로 인해
                //   Items.Contains()가 실패하여 항목이 누락되던 문제를 방지
                string fullPathNormalized = string.Empty;
                string displayName = string.Empty;
                try
                {
                    // GetFullPath resolves relative segments and unifies separators; if it throws,
                    // the trimmed raw path is compared instead.
                    fullPathNormalized = Path.GetFullPath(fullPath).Trim();
                    displayName = Path.GetFileName(fullPathNormalized);
                }
                catch
                {
                    fullPathNormalized = (fullPath ?? string.Empty).Trim();
                    displayName = Path.GetFileName(fullPathNormalized);
                }

                // 이미 목록에 포함되어 있으면 최상단 유지 정책을 위해 1개만 남기고 정리한다.
                bool exists = false;
                try
                {
                    // Presence test: a typed item matches by normalized full path or by file name
                    // alone, and any other item matches when its text equals either the full path
                    // or the file name. Because a file name match is enough, a same-named file
                    // from another folder also counts as present.
                    for (int i = 0; i < cb.Items.Count; i++)
                    {
                        var it = cb.Items[i] as HistoryDbFileComboItem;
                        if (it != null)
                        {
                            var fp = (it.FullPath ?? string.Empty).Trim();
                            var dn = (it.DisplayName ?? string.Empty).Trim();

                            bool pathSame = false;
                            try { pathSame = string.Equals(Path.GetFullPath(fp), fullPathNormalized, StringComparison.OrdinalIgnoreCase); }
                            catch { pathSame = string.Equals(fp, fullPathNormalized, StringComparison.OrdinalIgnoreCase); }

                            if (pathSame || string.Equals(dn, displayName, StringComparison.OrdinalIgnoreCase))
                            {
                                exists = true;
                                break;
                            }
                        }
                        else
                        {
                            var s = Convert.ToString(cb.Items[i] ?? string.Empty).Trim();
                            if (string.Equals(s, fullPathNormalized, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(s, displayName, StringComparison.OrdinalIgnoreCase))
                            {
                                exists = true;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }

                if (exists)
                {
                    // 중복이 이미 존재하므로, 타입이 다른 Items가 섞여있더라도 동일 항목을 1개만 남기도록 정리한다.
                    // (예: 어떤 코드에서 string을 add한 경우 + HistoryDbFileComboItem을 add한 경우)
                    cb.BeginUpdate();
                    try
                    {
                        bool keptOne = false;
                        // Walking backwards keeps RemoveAt from shifting indexes that are still to
                        // be visited, and it means the matching entry nearest the end of the list
                        // is the one kept while earlier matches are removed.
                        for (int i = cb.Items.Count - 1; i >= 0; i--)
                        {
                            var it = cb.Items[i] as HistoryDbFileComboItem;

                            string fp = null;
                            string dn = null;
                            if (it != null)
                            {
                                fp = (it.FullPath ?? string.Empty).Trim();
                                dn = (it.DisplayName ?? string.Empty).Trim();
                            }
                            else
                            {
                                // An untyped item has no FullPath, so in this pass it matches only
                                // when its text equals the file name, not the full path.
                                dn = Convert.ToString(cb.Items[i] ?? string.Empty).Trim();
                            }

                            bool sameEntry = false;
                            if (!string.IsNullOrWhiteSpace(fp))
                            {
                                try { sameEntry = string.Equals(Path.GetFullPath(fp), fullPathNormalized, StringComparison.OrdinalIgnoreCase); }
                                catch { sameEntry = string.Equals(fp, fullPathNormalized, StringComparison.OrdinalIgnoreCase); }
                            }
                            if (!sameEntry && !string.IsNullOrWhiteSpace(dn))
                                sameEntry = string.Equals(dn, displayName, StringComparison.OrdinalIgnoreCase);

                            if (!sameEntry)
                                continue;

                            if (!keptOne)
                            {
                                keptOne = true;
                                continue;
                            }

                            try { cb.Items.RemoveAt(i); } catch { }
                        }
                    }
                    finally
                    {
                        cb.EndUpdate();
                    }

                    // Returning here leaves the selection and text exactly as they were, apart
                    // from the removed duplicates.
                    return;
                }

                // (수정) 정렬 완화:
                // - 변경 이유: 목록이 항상 "최신이 맨 위"가 되도록 강제하는 정책은
                //   먼저 추가된 라이브 파일이 항상 최상단에 고정되는 현상을 만들 수 있어,
                //   기본 리스트(최신 우선) 뒤에 append만 수행하여 초기 표시 항목이 유지되도록 조정한다.
                // - 기존 선택(수동 선택) 보존은 유지한다.
                var existingSelectedPath = GetSelectedHistoryDbFilePath();
                var currentText = cb.Text;

                cb.BeginUpdate();
                try
                {
                    // The live file goes at the end, so the newest-first order built by
                    // RefreshHistoryDbFileComboItems and the item shown first are kept.
                    cb.Items.Add(new HistoryDbFileComboItem
                    {
                        FullPath = fullPathNormalized,
                        DisplayName = displayName
                    });

                    bool restored = false;
                    if (!string.IsNullOrWhiteSpace(existingSelectedPath))
                    {
                        for (int i = 0; i < cb.Items.Count; i++)
                        {
                            var it = cb.Items[i] as HistoryDbFileComboItem;
                            if (it == null) continue;

                            // The stored FullPath is compared without normalization, so a previous
                            // selection is found again only if its path string matches
                            // case-insensitively.
                            if (string.Equals(it.FullPath ?? string.Empty, existingSelectedPath, StringComparison.OrdinalIgnoreCase))
                            {
                                cb.SelectedIndex = i;
                                restored = true;
                                break;
                            }
                        }
                    }

                    if (!restored)
                    {
                        // When no typed item carries the old path, the text shown before the add
                        // is written back so the visible value does not change.
                        cb.Text = currentText;
                    }
                }
                finally
                {
                    cb.EndUpdate();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Points the dropdown at the file currently being recorded, or at today's dated file name
        /// when FileController reports none, scanning the current month's folder. A missing project
        /// folder leaves the dropdown empty.
        /// </summary>
        private void SelectTodayHistoryDbFile()
        {
            // [변경되는 코드] 현재 기록 중인(없으면 오늘 날짜의) 이력 DB 파일을 선택하도록 변경
            // - 변경 이유: 사용자가 Project나 이력 DB Grid 폼을 열었을 때 '오늘 DB'가 자동 반영되어야 하며,
            //              선택기반 파일명/미선택 코멘트 단계 없이 오늘 파일을 즉시 사용해야 함
            try
            {
                // [변경되는 코드] 이력 DB 목록/선택 동기화는 컨텍스트(Project) 자체가 준비되어 있어야 안정적으로 수행된다.
                // - 처리 방식: 현재 프로젝트 폴더를 읽을 수 없으면 목록을 비우고 조용히 종료한다.
                try
                {
                    // 월 선택 UI가 준비되면 기본값을 이번 달로 유지(초기 "0 dbs"로 보이는 현상 방지)
                    if (dateTimePickerHistoryMonth != null)
                    {
                        var now = DateTime.Now;
                        // The picker is reset to the first day of the current month, so a later
                        // SyncHistoryDbComboWithCurrentOnlineDbFile call passes its month check.
                        SetHistoryMonthSilently(new DateTime(now.Year, now.Month, 1));
                    }
                }
                catch
                {
                }

                var root = GetHistoryProjectFolderPathOrDefault();
                if (string.IsNullOrWhiteSpace(root))
                {
                    // With a blank root, RefreshHistoryDbFileComboItems also finds no root and
                    // clears the items, selection and text.
                    try { RefreshHistoryDbFileComboItems(DateTime.Now, null); } catch { }
                    return;
                }


                // [변경되는 코드] 오늘 날짜 기반 파일명으로 강제하지 않고, FileController가 현재 사용 중인(DB 초기화 완료된) 파일명을 우선 사용한다.
                // - 변경 이유: FormMain이 먼저 DateTime.Now 기반으로 samples_yyyyMMdd.bin를 결정하면,
                //              FileController가 실제로 생성/사용하는 파일명(날짜/시각/어댑터 재시작 정책에 따른 변형)과 어긋나
                //              '온라인'인데 No DB 경고/빈 목록이 발생할 수 있다.
                var fileName = string.Empty;
                // FileController's live name takes priority; only a blank or failed answer falls
                // back to samples_ followed by today's date in yyyyMMdd form.
                try { fileName = SydeFen.Draleren.FileController.Instance.GetCurrentRecordingDbFileName(); }
                catch { fileName = string.Empty; }

                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = $"samples_{DateTime.Now:yyyyMMdd}.bin";

                // The live name is joined with today's date and the project root by
                // ResolveDbPathForDate, so the live file and the month scan use the same folder
                // layout.
                var fullPath = ResolveDbPathForDate(root, DateTime.Now, fileName);

                // 목록 구성과 선택은 RefreshHistoryDbFileComboItems에 맡겨 중복 항목이 쌓이지 않게 한다.
                try { RefreshHistoryDbFileComboItems(DateTime.Now, fullPath); } catch { }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// [변경되는 코드] '이력 DB 파일명(항목)' 드롭다운을 FullPath 기반 항목으로 다시 구성합니다.
        /// - 변경 이유: 콤보 Items에 파일명 string을 혼용 저장하면 폴더/경로가 바뀔 때 항목이 누적되며, 선택 시 임의의 파일을 열게 됩니다.
        /// - 변경 후 효과: 기준월 폴더의 샘플 DB 파일만 표시하며, 선택 항목의 FullPath가 항상 명확해집니다.
        /// </summary>
        private void RefreshHistoryDbFileComboItems(DateTime basisMonthLocal, string preferredPath)
        {
            // Rebuilds the items from scratch: clears them, lists the basis month's files newest
            // created first, puts an existing preferred file at the front if the scan missed it,
            // then selects the preferred path, else the earlier selection, else the first item.
            try
            {
                var cb = CbHistoryDbFile;
                if (cb == null)
                    return;

                // 기존 선택(절대경로)
                var existingSelectedPath = GetSelectedHistoryDbFilePath();

                // With no project root, everything is cleared, including the typed text, so no
                // path from an earlier project stays visible.
                var root = GetHistoryProjectFolderPathOrDefault();
                if (string.IsNullOrWhiteSpace(root))
                {
                    cb.BeginUpdate();
                    try
                    {
                        cb.Items.Clear();
                        cb.SelectedIndex = -1;
                        cb.Text = string.Empty;
                    }
                    finally
                    {
                        cb.EndUpdate();
                    }
                    return;
                }

                // Only this one folder is scanned, named by four year digits followed by two month
                // digits; a missing folder gives an empty list.
                var monthFolder = Path.Combine(root, basisMonthLocal.ToString("yyyyMM"));

                // [변경되는 코드] 스캔 대상 폴더를 "기준월 폴더(yyyyMM)"로 한정한다.
                // - 변경 이유: Simulation 모드에서 과거/미래 월 폴더에 이미 샘플 DB가 존재할 수 있어,
                //              기준월/당월 파일만 표시해야 하는 UX 요구사항을 충족해야 한다.
                // - 동작: monthFolder가 없으면 빈 목록을 반환(기준월/당월 외 파일은 표시하지 않음)
                var files = new List<string>();
                try
                {
                    if (Directory.Exists(monthFolder))
                    {
                        // [변경되는 코드] 하위폴더(samples_YYYY-MM-DD/samples_YYYYMMDD.bin) 포함 스캔
                        files.AddRange(Directory.GetFiles(monthFolder, "samples_*.bin", SearchOption.AllDirectories));
                        // Files are ordered by creation time only, newest first; file names play
                        // no part, unlike GetAllHistoryDbFilesNewestFirst.
                        files.Sort((a, b) =>
                        {
                            DateTime ca, cb2;
                            try { ca = File.GetCreationTime(a); } catch { ca = DateTime.MinValue; }
                            try { cb2 = File.GetCreationTime(b); } catch { cb2 = DateTime.MinValue; }
                            return cb2.CompareTo(ca);
                        });
                    }
                }
                catch
                {
                    // ignore
                }

                // (변경) 현재/후보 선택 경로가 "존재하는 파일"인데 목록에 없으면 목록 맨 앞에 보강
                try
                {
                    // The preferred path is added only if the file exists on disk. The membership
                    // test is a plain case-insensitive string comparison, so a differently spelled
                    // path to a listed file is added a second time.
                    var p = (preferredPath ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
                    {
                        bool exists = false;
                        for (int i = 0; i < files.Count; i++)
                        {
                            if (string.Equals(files[i] ?? string.Empty, p, StringComparison.OrdinalIgnoreCase))
                            {
                                exists = true;
                                break;
                            }
                        }
                        // Inserting at index 0 makes the preferred file the first item, which is
                        // also what the first-item fallback below picks.
                        if (!exists) files.Insert(0, p);
                    }
                }
                catch { }

                cb.BeginUpdate();
                try
                {
                    cb.Items.Clear();

                    // 항목 구성
                    for (int i = 0; i < files.Count; i++)
                    {
                        var fp = files[i];
                        cb.Items.Add(new HistoryDbFileComboItem
                        {
                            FullPath = fp,
                            DisplayName = Path.GetFileName(fp)
                        });
                    }

                    // 선택 결정(항목(절대경로) 기반) 후 비교
                    string desired;
                    // A non-blank preferred path always wins over the earlier selection, even when
                    // it matched no item; in that case the first-item fallback decides.
                    if (!string.IsNullOrWhiteSpace(preferredPath))
                        desired = preferredPath;
                    else
                        desired = existingSelectedPath ?? string.Empty;

                    // [변경되는 코드] desired/selectedPath는 AbsolutePath 기준이므로 비교 대상도 AbsolutePath만 허용한다.
                    // - 변경 이유: FileName(절대경로 아님)까지 Contains 판정에 포함하면 폴더 스캔 목록에 없어도 선택이 잡히는 오류가 재발한다.
                    int selectIndex = -1;
                    // Selection matches on FullPath only, so items without a path never match and
                    // a bare file name cannot select anything.
                    for (int i = 0; i < cb.Items.Count; i++)
                    {
                        var item = cb.Items[i] as HistoryDbFileComboItem;
                        var fp = item?.FullPath;
                        if (string.IsNullOrWhiteSpace(fp))
                            continue;

                        if (!string.IsNullOrWhiteSpace(fp)
                            && string.Equals(fp, desired, StringComparison.OrdinalIgnoreCase))
                        {
                            selectIndex = i;
                            break;
                        }
                    }

                    if (selectIndex >= 0)
                    {
                        cb.SelectedIndex = selectIndex;
                    }
                    else if (cb.Items.Count > 0)
                    {
                        // 기준월 폴더에 파일이 조금이라도 있으면 첫 번째를 자동 선택(운영 맥락 보존)
                        cb.SelectedIndex = 0;
                    }
                    else
                    {
                        // An empty list ends with no selection and empty text.
                        cb.SelectedIndex = -1;
                        cb.Text = string.Empty;
                    }
                }
                finally
                {
                    cb.EndUpdate();
                }
            }
            catch
            {
                // ignore
            }
        }

        #endregion
        #region Data Folder / Profile Persistence (DataFolder.xml)

        /// <summary>
        /// Writes the current project and retention settings through SaveDataFolderTextToXml; the
        /// only folder created on the way is the config folder made by GetDataFolderXmlPath.
        /// </summary>
        private void EnsureDataFolderStructure()
        {
            try
            {
                // 현재 Project/Retention 설정을 Project.xml에 저장한다.
                try { SaveDataFolderTextToXml(null); } catch { }
            }
            catch { }
        }

        private string GetDataFolderXmlPath()
        {
            // The settings file sits in a SydeFen\config folder under the user's local application
            // data; CreateDirectory does nothing when it already exists, so every call can run it
            // before a load or save.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SydeFen", "config");
            Directory.CreateDirectory(path);
            return Path.Combine(path, "Project.xml");
        }

        /// <summary>
        /// Returns the per-project settings path inside projectFolder, or an empty string for a
        /// blank folder or when combining the path fails.
        /// </summary>
        private string GetProjectLocalSettingsPath(string projectFolder)
        {
            try
            {
                string folder = (projectFolder ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(folder))
                    return string.Empty;

                return Path.Combine(folder, ProjectLocalSettingsRelativePath);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The ref arguments carry defaults in and come back overwritten by whatever the project's
        /// settings file holds. Every exit, including a missing, foreign or unreadable file,
        /// normalizes the PLC type and clamps the scan interval, so callers always get usable
        /// values.
        /// </summary>
        private void LoadProjectLocalSettings(string projectFolder, ref string plcType, ref int scanMs, ref string description)
        {
            try
            {
                string path = GetProjectLocalSettingsPath(projectFolder);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    plcType = NormalizeProjectPlcTypeValue(plcType);
                    scanMs = ClampProjectScanIntervalMs(scanMs);
                    return;
                }

                XDocument doc = XDocument.Load(path);
                XElement root = doc.Root;
                // Only a root element named exactly ProjectSettings, case-sensitive, is accepted;
                // any other document leaves the incoming values in place apart from normalization.
                if (root == null || !string.Equals(root.Name.LocalName, "ProjectSettings", StringComparison.Ordinal))
                {
                    plcType = NormalizeProjectPlcTypeValue(plcType);
                    scanMs = ClampProjectScanIntervalMs(scanMs);
                    return;
                }

                string localPlcType = ((string)root.Attribute("PLCType") ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(localPlcType))
                    plcType = localPlcType;

                // An unparsable Scan attribute keeps the incoming interval, which is then clamped.
                if (int.TryParse(((string)root.Attribute("Scan") ?? string.Empty).Trim(), out int localScan))
                    scanMs = localScan;

                string localDescription = ((string)root.Attribute("Description") ?? string.Empty).Trim();
                // Once the file is accepted, Description replaces the incoming value even when the
                // attribute is missing, so a settings file without it clears a description loaded
                // from the central XML.
                description = localDescription;

                plcType = NormalizeProjectPlcTypeValue(plcType);
                scanMs = ClampProjectScanIntervalMs(scanMs);
            }
            catch
            {
                plcType = NormalizeProjectPlcTypeValue(plcType);
                scanMs = ClampProjectScanIntervalMs(scanMs);
            }
        }

        /// <summary>
        /// Writes the PLC type, scan interval and description into the project folder's settings
        /// file, overwriting it completely. Nothing is written when the project folder or the
        /// settings file's parent folder does not exist, because this method creates no folders.
        /// </summary>
        private void SaveProjectLocalSettings(string projectFolder, string plcType, int scanMs, string description)
        {
            try
            {
                string folder = (projectFolder ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(folder))
                    return;

                if (!Directory.Exists(folder))
                    return;

                string path = GetProjectLocalSettingsPath(projectFolder);
                if (string.IsNullOrWhiteSpace(path))
                    return;

                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    return;

                // Values are normalized on save as well as on load, so the file never holds an
                // out-of-range interval or a PLC type missing from the grid column.
                string normalizedPlcType = NormalizeProjectPlcTypeValue(plcType);
                int normalizedScan = ClampProjectScanIntervalMs(scanMs);

                XDocument doc = new XDocument(
                    new XElement("ProjectSettings",
                        new XAttribute("PLCType", normalizedPlcType),
                        new XAttribute("Scan", normalizedScan),
                        new XAttribute("Description", (description ?? string.Empty).Trim())));

                doc.Save(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads the central XML into the retention controls and the project grid, merges each
        /// project's local settings, removes duplicate folders, and selects and applies the last
        /// applied project. With no file yet, a single default project row is created and saved.
        /// </summary>
        private void LoadDataFolderTextFromXml()
        {
            try
            {
                string path = GetDataFolderXmlPath();

                // First run: the grid receives one default row, the default scan interval is
                // applied, and the file is saved so the next start takes the normal path.
                if (!File.Exists(path))
                {
                    // [변경되는 코드] Project.xml이 없으면 "Default Project" 1행만 Project 그리드에 추가
                    // - 변경 이유: Project 그리드가 항상 최소 1행을 갖도록 보장한다.
                    // - 처리 방식: 그리드를 구성한 뒤 기본 Scan 주기를 적용하고 Project.xml을 저장한다.
                    try
                    {
                        if (dataGridViewProject != null)
                        {
                            dataGridViewProject.Rows.Clear();
                            // Positional values fill the first three columns, which the code takes
                            // to be the project name, folder and PLC type in that order.
                            int rowIndex = dataGridViewProject.Rows.Add(
                                DefaultProjectName,
                                DefaultProjectFolder,
                                NormalizeProjectPlcTypeValue("Melsec_Q"));

                            try
                            {
                                dataGridViewProject.Rows[rowIndex].Cells["Scan"].Value = ProjectScanDefaultIntervalMs;
                            }
                            catch
                            {
                            }

                            // PlcDialog 시작 PLCType 결정을 위해 "Default Project"를 선택 상태로 둔다.
                            if (rowIndex >= 0 && rowIndex < dataGridViewProject.Rows.Count)
                            {
                                dataGridViewProject.ClearSelection();
                                dataGridViewProject.CurrentCell = dataGridViewProject.Rows[rowIndex].Cells[0];
                                dataGridViewProject.Rows[rowIndex].Selected = true;
                            }
                        }
                    }
                    catch
                    {
                    }

                    try { ApplyProjectScanInterval(ProjectScanDefaultIntervalMs); } catch { }

                    try { SaveDataFolderTextToXml(null); } catch { }
                    return;
                }

                var doc = XDocument.Load(path);

                // Each tuple holds name, folder, PLC type, scan interval and description, in that
                // order, matching the grid's column order used by Rows.Add below.
                var entries = new List<Tuple<string, string, string, int, string>>();
                int selectedIndex = -1;
                string appliedProjectName = string.Empty;
                bool removeOldData = false;
                // Five days is the retention default when the Retention element or its Days
                // attribute is missing or unparsable.
                int removeOldDataDays = 5;

                try
                {
                    var projectsEl = doc.Root?.Element("Projects");
                    if (projectsEl != null)
                    {
                        if (int.TryParse((string)projectsEl.Attribute("SelectedIndex"), out int si))
                            selectedIndex = si;

                        try
                        {
                            appliedProjectName = ((string)projectsEl.Attribute("AppliedProjectName") ?? string.Empty).Trim();
                        }
                        catch
                        {
                            appliedProjectName = string.Empty;
                        }

                        // [변경되는 코드] Project.xml 로드/정리 정책
                        // - 폴더 중복 제거: 폴더는 프로젝트별 고유 식별값으로 사용
                        // - 변경 이유: Project 목록 무결성 확보
                        var folderSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        foreach (var el in projectsEl.Elements("Project"))
                        {
                            string name = ((string)el.Attribute("Name") ?? string.Empty).Trim();
                            string folder = ((string)el.Attribute("Folder") ?? string.Empty).Trim();

                            // Defaults come first and the project folder's settings file can
                            // override them; the description starts from the central XML's value.
                            string localPlcType = NormalizeProjectPlcTypeValue("Melsec_Q");
                            int localScan = ProjectScanDefaultIntervalMs;
                            string localDescription = ((string)el.Attribute("Description") ?? string.Empty).Trim();

                            LoadProjectLocalSettings(folder, ref localPlcType, ref localScan, ref localDescription);

                            // An entry is dropped only when name, folder and description are all
                            // blank, and that test runs after the local settings load, so a local
                            // description alone keeps it.
                            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(folder) && string.IsNullOrWhiteSpace(localDescription))
                                continue;

                            string folderKey = NormalizeProjectFolderPath(folder);
                            // Folders are compared case-insensitively after
                            // NormalizeProjectFolderPath. The first project using a folder wins
                            // and later ones are logged and skipped, while blank folder keys are
                            // never treated as duplicates.
                            if (!string.IsNullOrWhiteSpace(folderKey) && !folderSeen.Add(folderKey))
                            {
                                // LOG: 폴더 중복으로 요청된 프로젝트 항목 스킵 기록
                                try { Klog.Info($"[Project][DuplicateFolderSkipped] project='{name}', folder='{folder}'", "LoadDataFolderTextFromXml"); } catch { }
                                continue;
                            }

                            entries.Add(Tuple.Create(name, folder, localPlcType, localScan, localDescription));
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    var retentionEl = doc.Root?.Element("Retention");
                    if (retentionEl != null)
                    {
                        if (bool.TryParse((string)retentionEl.Attribute("Enabled"), out bool enabled))
                            removeOldData = enabled;

                        if (int.TryParse((string)retentionEl.Attribute("Days"), out int days))
                            removeOldDataDays = days;
                    }
                }
                catch
                {
                }

                // Days are clamped to 1..365, so a stored 0 loads as 1 and 400 loads as 365.
                removeOldDataDays = Math.Max(1, Math.Min(365, removeOldDataDays));

                // Both flags stay raised while the checkbox, the numeric control and the grid are
                // filled, and they are lowered in the outer finally block even when loading fails.
                _suppressProjectGridEvents = true;
                _suppressRetentionOptionEvents = true;

                try
                {
                    if (checkBoxRemoveOldData != null)
                        checkBoxRemoveOldData.Checked = removeOldData;
                }
                catch
                {
                }

                try
                {
                    // NumericUpDown throws when Value is outside its Minimum and Maximum; that
                    // case is caught and leaves the control's previous value.
                    if (numericUpDownRemoveDayBefore != null)
                        numericUpDownRemoveDayBefore.Value = removeOldDataDays;
                }
                catch
                {
                }

                try
                {
                    if (dataGridViewProject != null)
                    {
                        dataGridViewProject.Rows.Clear();

                        for (int i = 0; i < entries.Count; i++)
                        {
                            var entryItem = entries[i];
                            int rowIndex = dataGridViewProject.Rows.Add(
                                entryItem.Item1,
                                entryItem.Item2,
                                entryItem.Item3,
                                entryItem.Item4,
                                entryItem.Item5);

                        }

                        // A missing or negative SelectedIndex falls back to the first project when
                        // there is one.
                        if (selectedIndex < 0)
                        {
                            if (entries.Count > 0)
                                selectedIndex = 0;
                        }

                        // [변경되는 코드] 선택 프로젝트(AppliedProjectName)를 프로그램 시작 시에도 우선 선택한다.
                        // - 변경 이유: 프로그램 시작 시 '선택된(마지막 Apply) 프로젝트'가 자동 선택되지 않던 문제
                        // - 처리: AppliedProjectName이 있으면 SelectedIndex보다 우선하여 해당 행을 선택/Current로 설정
                        if (!string.IsNullOrWhiteSpace(appliedProjectName))
                        {
                            // A saved AppliedProjectName that matches a row takes priority:
                            // selectedIndex is cleared so the index-based selection below is
                            // skipped.
                            int appliedRow = FindProjectRowIndexByName(appliedProjectName);
                            if (appliedRow >= 0 && appliedRow < dataGridViewProject.Rows.Count)
                            {
                                selectedIndex = -1;
                                dataGridViewProject.ClearSelection();
                                dataGridViewProject.CurrentCell = dataGridViewProject.Rows[appliedRow].Cells[0];
                                dataGridViewProject.Rows[appliedRow].Selected = true;

                                // 메인 폼 런타임 상태도 선택 프로젝트로 동기화한다.(이력 폴더/Polling 경로 기준)
                                try { _currentAppliedProjectName = appliedProjectName; } catch { _currentAppliedProjectName = string.Empty; }

                                // 적용됨 Plain Text 표시 및 PlcDialog 시작 PLCType 결정을 위해 '적용됨' 상태를 확정한다.
                                try { MarkAppliedProjectRow(appliedRow); } catch { }
                            }
                        }

                        // SelectedIndex counts data rows, so it is mapped to a grid row first;
                        // that row's name then becomes the applied project, which makes the
                        // selected row and the applied row agree after start.
                        if (selectedIndex >= 0)
                        {
                            int gridResetIndex = GetGridRowIndexByDataIndex(selectedIndex);
                            if (gridResetIndex >= 0 && gridResetIndex < dataGridViewProject.Rows.Count)
                            {
                                dataGridViewProject.ClearSelection();
                                dataGridViewProject.CurrentCell = dataGridViewProject.Rows[gridResetIndex].Cells[0];
                                dataGridViewProject.Rows[gridResetIndex].Selected = true;

                                try
                                {
                                    _currentAppliedProjectName = Convert.ToString(dataGridViewProject.Rows[gridResetIndex].Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                                }
                                catch
                                {
                                    _currentAppliedProjectName = string.Empty;
                                }

                                try { MarkAppliedProjectRow(gridResetIndex); } catch { }
                            }
                        }

                        // 등록된 프로젝트가 없으면 Default Project 행을 보장하고, 추가된 경우에만 저장한다.
                        if (!HasRegisteredProjects())
                        {
                            // The file is saved again only when a default row was actually added,
                            // which avoids rewriting it on every start.
                            if (EnsureDefaultProjectRowExists())
                            {
                                // [기존] No registered projects -> SaveDataFolderTextToXml()
                                try { SaveDataFolderTextToXml(null); } catch { }
                            }
                        }

                        EnsureDefaultFolderWhenNoProjects();

                        // 시작 시점에도 '선택/적용된 프로젝트'의 Scan 주기를 적용한다.
                        try
                        {
                            // The applied project's scan interval is applied at start; when no row
                            // carries _currentAppliedProjectName, the current interval stays as it
                            // is.
                            int appliedRow = FindProjectRowIndexByName(_currentAppliedProjectName);
                            if (appliedRow >= 0)
                                ApplyProjectScanInterval(GetProjectScanValueFromRow(appliedRow));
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
            catch
            {
            }
            finally
            {
                // Lowering the flags unconditionally here assumes they were lowered before the
                // load began.
                _suppressProjectGridEvents = false;
                _suppressRetentionOptionEvents = false;
            }
        }

        /// <summary>
        /// Commits any pending grid edit, writes each named project's local settings file, and
        /// rewrites the central XML with the selection, applied name, retention options and project
        /// list. The string argument is not read.
        /// </summary>
        private void SaveDataFolderTextToXml(string _unused)
        {
            try
            {
                // [변경되는 코드] Project 편집 중 값 커밋 유도 후 저장
                // - 변경 이유: DataGridView 편집 중 CheckBox/Combo 열이 포함될 때 EndEdit()만으로는
                //   마지막 셀 수정값이 Rows[*].Cells[*].Value 및 CurrentRow 조회값에 즉시 반영되지 않는 경우가 있어
                //   Rows[2].PLCType 스캔 실패를 유발함
                // - 처리 방식: DataGridView 커밋/종료 후 BindingManager까지 확정하여 즉시 저장 대상값을 갱신함
                // EndEdit raises the grid's validation events again under Mono; the guard keeps
                // their handlers from saving (and ending the edit) again, without end.
                bool wasSuppressed = _suppressProjectGridEvents;
                _suppressProjectGridEvents = true;
                try
                {
                    if (dataGridViewProject != null)
                    {
                        // A dirty cell is committed before EndEdit, and the CurrencyManager for a
                        // bound data source is finalized last, so the loop below reads the edited
                        // values from the cells.
                        if (dataGridViewProject.IsCurrentCellDirty)
                            dataGridViewProject.CommitEdit(DataGridViewDataErrorContexts.Commit);

                        dataGridViewProject.EndEdit();

                        if (BindingContext?[dataGridViewProject.DataSource] is CurrencyManager cm)
                            cm.EndCurrentEdit();
                    }
                }
                catch
                {
                }
                finally { _suppressProjectGridEvents = wasSuppressed; }

                string path = GetDataFolderXmlPath();

                // SelectedIndex is stored as a data-row index, ignoring the new-row placeholder,
                // or -1 when no cell is current; LoadDataFolderTextFromXml maps it back to a grid
                // row.
                var projects = new XElement("Projects",
                    new XAttribute("SelectedIndex", GetSelectedProjectDataIndex()));

                try
                {
                    projects.SetAttributeValue("AppliedProjectName", (_currentAppliedProjectName ?? string.Empty).Trim());
                }
                catch
                {
                }

                // 삭제 옵션(View에서 관리) 저장: DataFolder.xml 요구사항
                bool removeOldData = false;
                int removeOldDataDays = 5;
                try
                {
                    // If reading the checkbox fails, retention is saved as disabled.
                    removeOldData = (checkBoxRemoveOldData != null && checkBoxRemoveOldData.Checked);
                }
                catch
                {
                }

                try
                {
                    if (numericUpDownRemoveDayBefore != null)
                        removeOldDataDays = Math.Max(1, Math.Min(365, Convert.ToInt32(numericUpDownRemoveDayBefore.Value)));
                }
                catch
                {
                    removeOldDataDays = 5;
                }

                // The Path element holds the folder of the applied project, chosen as described in
                // GetAppliedProjectFolderPathOrDefault.
                string profileBaseFolder = GetAppliedProjectFolderPathOrDefault();

                try
                {
                    if (dataGridViewProject != null)
                    {
                        for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                        {
                            var r = dataGridViewProject.Rows[i];
                            if (r == null || r.IsNewRow)
                                continue;

                            string name = Convert.ToString(r.Cells[ProjectName.Name]?.Value ?? string.Empty).Trim();
                            string folder = Convert.ToString(r.Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                            string description = Convert.ToString(r.Cells[Description.Name]?.Value ?? string.Empty).Trim();
                            string plcType = NormalizeProjectPlcTypeValue(Convert.ToString(r.Cells["PLCType"]?.Value ?? string.Empty).Trim());
                            // The scan interval is read per row, so each project keeps its own
                            // interval.
                            int scan = GetProjectScanValueFromRow(i);

                            // Rows without a name are skipped entirely, both from the central XML
                            // and from local settings writes.
                            if (string.IsNullOrWhiteSpace(name))
                                continue;

                            // The local settings file is written before the row is added to the
                            // XML, so a project is recorded in its folder even if a later row
                            // fails.
                            SaveProjectLocalSettings(folder, plcType, scan, description);

                            // PLC type and scan interval go only to the project's local file; the
                            // central XML holds name, folder and description.
                            projects.Add(new XElement("Project",
                                new XAttribute("Name", name),
                                new XAttribute("Folder", folder),
                                new XAttribute("Description", description)
                                ));
                        }
                    }
                }
                catch
                {
                }

                // Document shape: a DataFolder root holding Path, Retention with Enabled and Days,
                // and Projects with SelectedIndex, AppliedProjectName and one Project element per
                // row. LoadDataFolderTextFromXml reads only Projects and Retention.
                var doc = new XDocument(
                    new XElement("DataFolder",
                        new XElement("Path", profileBaseFolder ?? string.Empty),
                        new XElement("Retention",
                            new XAttribute("Enabled", removeOldData),
                            new XAttribute("Days", removeOldDataDays)),
                        projects)
                    );

                // The whole file is overwritten; because the grid loop swallows its errors, an
                // exception partway through still saves the rows read before it.
                doc.Save(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the current cell's grid row into a data-row index by counting rows that are not
        /// the new-row placeholder, giving -1 without a grid or current cell.
        /// </summary>
        private int GetSelectedProjectDataIndex()
        {
            try
            {
                if (dataGridViewProject == null) return -1;
                int gridIndex = -1;
                try { gridIndex = dataGridViewProject.CurrentCell?.RowIndex ?? -1; } catch { gridIndex = -1; }
                if (gridIndex < 0) return -1;

                int dataIndex = -1;
                for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                {
                    var r = dataGridViewProject.Rows[i];
                    if (r == null || r.IsNewRow) continue;
                    dataIndex++;
                    // Example: with the placeholder after the data rows and the current cell on
                    // grid row 2, the counter reaches 2 at i == 2 and returns 2; a current cell on
                    // the placeholder itself is never counted and yields -1.
                    if (i == gridIndex) return dataIndex;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Sizes the columns to their contents once, then switches automatic sizing off and lets
        /// the user resize each column.
        /// </summary>
        private void AutoResizeProjectGridColumnsOnce()
        {
            // DataGridView의 AllCells Auto-size 는 셀 수가 많아질수록 느려질 수 있으며,
            // BindingSource(CurrencyManager) 리스트 변경과 결합하면 재귀/프리징이 발생할 수 있다.
            // 따라서 한 번만 자동 사이징한 뒤 자동 사이징을 끄고, 수동 폭 조절을 허용하도록 전환한다.
            try
            {
                if (dataGridViewProject == null)
                    return;

                dataGridViewProject.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
                dataGridViewProject.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
                // Switching back to None stops the grid from re-measuring every cell on later data
                // changes.
                dataGridViewProject.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

                for (int i = 0; i < dataGridViewProject.Columns.Count; i++)
                {
                    var col = dataGridViewProject.Columns[i];
                    if (col == null) continue;

                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    col.Resizable = DataGridViewTriState.True;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the folder of the last applied project, falling back to the current cell's row,
        /// then the first row with a folder, then DefaultProjectFolder. Editing or selecting
        /// another row therefore does not change the folder while an applied project with a folder
        /// exists.
        /// </summary>
        private string GetAppliedProjectFolderPathOrDefault()
        {
            // [변경되는 코드] 프로젝트 적용 경로 판단을 현재 Grid 셀 선택과 분리한다.
            // - 변경 이유: Project 폼에서 새 프로젝트 입력만 수행해도 현재 Sample Bin / Monitor 경로가 자동 변경되던 문제 방지
            // - 처리 방식: FormMain이 마지막으로 Apply된 프로젝트 행(_currentAppliedProjectName)을 기준으로 경로를 구성
            try
            {
                if (dataGridViewProject != null)
                {
                    int appliedRow = FindProjectRowIndexByName(_currentAppliedProjectName);
                    if (appliedRow >= 0 && appliedRow < dataGridViewProject.Rows.Count)
                    {
                        var appliedRowObj = dataGridViewProject.Rows[appliedRow];
                        if (appliedRowObj != null && !appliedRowObj.IsNewRow)
                        {
                            string folder = Convert.ToString(appliedRowObj.Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                            if (!string.IsNullOrWhiteSpace(folder))
                                return folder;
                        }
                    }

                    // This fallback is reached only when no row carries _currentAppliedProjectName
                    // or that row's folder is blank.
                    int gridIndex = dataGridViewProject.CurrentCell?.RowIndex ?? -1;
                    if (gridIndex >= 0 && gridIndex < dataGridViewProject.Rows.Count)
                    {
                        var r = dataGridViewProject.Rows[gridIndex];
                        if (r != null && !r.IsNewRow)
                        {
                            string folder = Convert.ToString(r.Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                            if (!string.IsNullOrWhiteSpace(folder))
                                return folder;
                        }
                    }

                    for (int i = 0; i < dataGridViewProject.Rows.Count; i++)
                    {
                        var r2 = dataGridViewProject.Rows[i];
                        if (r2 == null || r2.IsNewRow)
                            continue;

                        string folder2 = Convert.ToString(r2.Cells[Folder.Name]?.Value ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(folder2))
                            return folder2;
                    }
                }
            }
            catch
            {
            }

            return DefaultProjectFolder;
        }

        /// <summary>
        /// Clamps a scan interval to between ProjectScanMinIntervalMs and 300000 ms, five minutes;
        /// for example, 500000 becomes 300000.
        /// </summary>
        private static int ClampProjectScanIntervalMs(int value)
        {
            return Math.Max(ProjectScanMinIntervalMs, Math.Min(300000, value));
        }

        /// <summary>
        /// Maps a PLC type to an entry of the grid's PLCType combo column, returning the item's own
        /// spelling. A blank value is treated as Melsec_Q, an unknown value becomes the column's
        /// first item, and without such a column the trimmed input is returned.
        /// </summary>
        private string NormalizeProjectPlcTypeValue(string plcType)
        {
            try
            {
                string normalized = (plcType ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(normalized))
                    normalized = "Melsec_Q";

                DataGridViewComboBoxColumn combo = dataGridViewProject?.Columns["PLCType"] as DataGridViewComboBoxColumn;
                if (combo != null && combo.Items != null && combo.Items.Count > 0)
                {
                    for (int i = 0; i < combo.Items.Count; i++)
                    {
                        string item = Convert.ToString(combo.Items[i] ?? string.Empty).Trim();
                        // The match ignores case, so melsec_q comes back as the list's Melsec_Q
                        // when that item exists.
                        if (string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase))
                            return item;
                    }

                    // Returning a listed item keeps the combo cell from holding a value outside
                    // its item list.
                    return Convert.ToString(combo.Items[0] ?? "Melsec_Q");
                }

                return normalized;
            }
            catch
            {
                return "Melsec_Q";
            }
        }

        /// <summary>
        /// Reads and normalizes a row's PLC type, returning Melsec_Q for a missing grid, an
        /// out-of-range index or the new-row placeholder.
        /// </summary>
        private string GetProjectPlcTypeFromRow(int rowIndex)
        {
            try
            {
                if (dataGridViewProject == null)
                    return "Melsec_Q";

                if (rowIndex < 0 || rowIndex >= dataGridViewProject.Rows.Count)
                    return "Melsec_Q";

                var row = dataGridViewProject.Rows[rowIndex];
                if (row == null || row.IsNewRow)
                    return "Melsec_Q";

                var cell = row.Cells["PLCType"];
                string raw = Convert.ToString(cell?.Value ?? string.Empty).Trim();
                return NormalizeProjectPlcTypeValue(raw);
            }
            catch
            {
                return "Melsec_Q";
            }
        }

        /// <summary>
        /// Passes the row's normalized PLC type with true to the PLC dialog's driver control
        /// through SetProjectPlcTypeLock; EnsurePlcDialogInstance supplies the dialog, and a null
        /// dialog or control skips the call.
        /// </summary>
        private void ApplyProjectPlcTypeLock(int rowIndex)
        {
            try
            {
                string plcType = GetProjectPlcTypeFromRow(rowIndex);

                try
                {
                    var dialog = EnsurePlcDialogInstance();
                    dialog?.PlcDriverControl?.SetProjectPlcTypeLock(plcType, true);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
