/*
 * Builds ZIP backups of files on disk and then trims older archives in the destination folder. All
 * three entry points follow the same path. They gather files, either by wildcard patterns relative
 * to zipRoot or from an explicit list of files and folders. They then pick an unused archive name,
 * add each file as an entry named by its path relative to a root, and finally call
 * DeleteOldBackups. Run reports through message boxes. The async variants send plain strings
 * through IProgress with FILES_COUNT:, FILES_SAMPLE:, PERCENT: and ZIP_PATH: prefixes, and delete
 * the partial archive when cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Windows.Forms;             // MessageBox

namespace LibraryBackupZip
{
    /// <summary>
    /// Holds no state; every method works only from its arguments and the file system, so calls may
    /// run in any order.
    /// </summary>
    public static class BackupZip
    {
        // 백업: zipRoot(압축 루트) 기준으로 파일 선택 → zip 생성 + 최대 7개 보관
        public static void Run(
            string zipRoot,
            string destDir,
            string[] includePatterns,
            string[] excludePatterns,
            int keepCount = 7,
            string fileNamePrefix = null)
        {
            // The root is made absolute so the relative-path and trimming steps below work on one
            // canonical form. CreateDirectory does nothing when destDir already exists.
            zipRoot = Path.GetFullPath(zipRoot);
            Directory.CreateDirectory(destDir);

            // 파일 수집
            var files = CollectFiles(zipRoot, includePatterns, excludePatterns);
            // An empty selection shows a message and returns, so no archive is created and no old
            // backups are pruned.
            if (files.Count == 0)
            {
                MessageBox.Show("선택된 파일이 없습니다.", "백업", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 파일명: Backup_폴더명_TIMESTAMP.zip
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string baseName;
            string name;
            // A non-empty prefix gives yyMMdd_prefix.zip, with _1, _2 and so on appended if that
            // name is taken. Otherwise the name is Backup_<root folder
            // name>_<yyyyMMdd_HHmmss>.zip, which is unique only per second.
            if (!string.IsNullOrEmpty(fileNamePrefix))
            {
                // Use yymmdd format for date in prefix mode
                string date = DateTime.Now.ToString("yyMMdd");
                name = GetUniqueNameForPrefix(destDir, fileNamePrefix, date);
            }
            else
            {
                // Trailing separators are stripped first so GetFileName returns the last folder
                // name; for example, C:\Data\Docs\ gives Docs.
                baseName = Path.GetFileName(zipRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                name = "Backup_" + baseName + "_" + ts + ".zip";
            }

            string zipPath = Path.Combine(destDir, name);

            // Create mode opens the file as a new file, so Open throws if an archive with this
            // exact name already exists in destDir.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // Entry names use forward slashes, as ZIP paths expect, and keep the folder
                    // layout under zipRoot; for example, C:\Data\Docs\a\b.txt becomes a/b.txt.
                    string entryName = GetRelativePath(zipRoot, file).Replace(Path.DirectorySeparatorChar, '/');
                    zip.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
                }
            }

            // 보관정책: 가장 오래된 백업 삭제
            DeleteOldBackups(destDir, keepCount);

            // Shown only after pruning has run, so the reported archive is the one just written.
            MessageBox.Show("백업이 완료되었습니다.\n\n" + zipPath, "백업", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// 비동기 백업: 진행률을 보고하면서 ZIP에 파일 추가
        /// cancellationToken을 통해 취소 지원 및 부분 ZIP 정리
        /// </summary>
        public static async System.Threading.Tasks.Task RunAsync(
            string zipRoot,
            string destDir,
            string[] includePatterns,
            string[] excludePatterns,
            int keepCount,
            IProgress<string> progress,
            System.Threading.CancellationToken cancellationToken,
            string fileNamePrefix = null)
        {
            zipRoot = Path.GetFullPath(zipRoot);
            Directory.CreateDirectory(destDir);

            var files = CollectFiles(zipRoot, includePatterns, excludePatterns);
            // Unlike Run, an empty selection is reported as a progress string, and the method
            // returns normally without throwing.
            if (files.Count == 0)
            {
                progress?.Report("선택된 파일이 없습니다.");
                return;
            }

            // Report total files count and a small sample to help caller debug matching issues
            try
            {
                // These diagnostic lines give the total and then at most ten relative paths. Any
                // failure here is swallowed so it never stops the backup.
                progress?.Report(string.Format("FILES_COUNT:{0}", files.Count));
                for (int di = 0; di < Math.Min(10, files.Count); di++)
                {
                    progress?.Report("FILES_SAMPLE:" + GetRelativePath(zipRoot, files[di]));
                }
            }
            catch { }

            string name;
            if (!string.IsNullOrEmpty(fileNamePrefix))
            {
                string date = DateTime.Now.ToString("yyMMdd");
                name = GetUniqueNameForPrefix(destDir, fileNamePrefix, date);
            }
            else
            {
                string tag = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string baseName = Path.GetFileName(zipRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                name = "Backup_" + baseName + "_" + tag + ".zip";
            }
            string zipPath = Path.Combine(destDir, name);

            try
            {
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    int total = files.Count;
                    int processed = 0;

                    foreach (var file in files)
                    {
                        // Checked before each file so that cancellation can land between entries;
                        // AddFileToZipAsync also checks inside each file.
                        cancellationToken.ThrowIfCancellationRequested();

                        string entryName = GetRelativePath(zipRoot, file).Replace(Path.DirectorySeparatorChar, '/');
                        await AddFileToZipAsync(zip, file, entryName, cancellationToken).ConfigureAwait(false);

                        processed++;
                        // The multiplication is done in long so it cannot overflow before the
                        // division. For example, 3 of 8 files gives 300 / 8 = 37 percent,
                        // truncated.
                        int percent = (int)((processed * 100L) / total);
                        progress?.Report($"PERCENT:{percent}|{Path.GetFileName(file)}");

                        // 진행률 표시 기회 제공
                        await System.Threading.Tasks.Task.Yield();
                    }
                }

                // ZIP 경로 보고
                progress?.Report($"ZIP_PATH:{zipPath}");

                // 오래된 백업 삭제
                DeleteOldBackups(destDir, keepCount);
                // ZIP_PATH is sent before pruning, and this completion message is sent after it.
                progress?.Report("완료");
            }
            catch (OperationCanceledException)
            {
                // 부분 생성된 ZIP 제거
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
                // The partial archive is removed only on cancellation and the exception is
                // rethrown to the caller. Other exceptions propagate without this cleanup.
                throw;
            }
        }

        /// <summary>
        /// Backup using an explicit list of file/dir paths.
        /// This allows including files outside of `zipRoot` by using common ancestor logic.
        /// 선정된 파일 목록으로부터 ZIP 생성 및 진행률 보고 (외부 경로 지원)
        /// </summary>
        public static async System.Threading.Tasks.Task RunAsyncFromFileList(
            string zipRoot,
            string destDir,
            List<string> files,
            int keepCount,
            IProgress<string> progress,
            System.Threading.CancellationToken cancellationToken,
            string fileNamePrefix = null)
        {
            zipRoot = System.IO.Path.GetFullPath(zipRoot);
            System.IO.Directory.CreateDirectory(destDir);

            // Normalize and dedupe input paths; expand directories (including empty ones)
            // 입력 경로 정규화 및 중복 제거 (디렉토리 확장 포함)
            var fileSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Both sets compare case-insensitively, so a path given twice or with different casing
            // is stored once. A directory that yields no files is recorded as a folder entry
            // instead.
            var emptyDirs = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var f in files ?? System.Linq.Enumerable.Empty<string>())
            {
                try
                {
                    // An item that is neither an existing file nor an existing directory is
                    // dropped. Any exception, such as a bad path or a null item, skips only that
                    // item.
                    var full = System.IO.Path.GetFullPath(f);
                    if (System.IO.File.Exists(full))
                    {
                        fileSet.Add(full);
                    }
                    else if (System.IO.Directory.Exists(full))
                    {
                        // Lists files recursively and skips folders that deny access. A folder
                        // holding only empty subfolders counts as empty and becomes one folder
                        // entry; its subfolders are not recorded.
                        var contained = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ListFilesSkippingUnreadable(full), (p) => System.IO.Path.GetFullPath(p)));
                        if (contained.Length == 0)
                        {
                            emptyDirs.Add(full);
                        }
                        else
                        {
                            foreach (var cf in contained) fileSet.Add(cf);
                        }
                    }
                }
                catch { }
            }

            if (fileSet.Count == 0 && emptyDirs.Count == 0)
            {
                progress?.Report("선택된 파일이 없습니다.");
                return;
            }

            // Compute a fallback common ancestor only for items OUTSIDE of zipRoot
            // (items inside `zipRoot` stay rooted at zipRoot)
            string commonAncestorForExternal = null;
            try
            {
                // Paths under zipRoot keep their layout relative to zipRoot, while outside paths
                // are laid out relative to their shared ancestor. For example, D:\Work\A\x.txt and
                // D:\Work\B\y.txt share D:\Work and become A/x.txt and B/y.txt.
                var allPaths = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(fileSet, emptyDirs));
                var externals = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(allPaths, (p) => !IsPathUnderRoot(zipRoot, p)));
                if (externals.Count > 0) commonAncestorForExternal = GetCommonAncestor(externals);
            }
            catch { commonAncestorForExternal = null; }

            // Determine output name
            string name;
            if (!string.IsNullOrEmpty(fileNamePrefix))
            {
                string date = System.DateTime.Now.ToString("yyMMdd");
                name = GetUniqueNameForPrefix(destDir, fileNamePrefix, date);
            }
            else
            {
                string tag = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string baseName = System.IO.Path.GetFileName(zipRoot.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
                name = "Backup_" + baseName + "_" + tag + ".zip";
            }
            string zipPath = System.IO.Path.Combine(destDir, name);

            try
            {
                using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // The total counts both files and empty folders, so the percentage reaches 100
                    // only after the folder entries are added.
                    int total = fileSet.Count + emptyDirs.Count;
                    int processed = 0;

                    foreach (var file in fileSet)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        string entryName;
                        // The entry name is relative to zipRoot when the file is inside it, else
                        // relative to the external common ancestor, else just the file name. Any
                        // failure also falls back to the bare file name.
                        try
                        {
                            // If file is under the requested zipRoot, preserve relative path
                            if (IsPathUnderRoot(zipRoot, file))
                            {
                                var rel = GetRelativePath(zipRoot, file);
                                entryName = rel.Replace(System.IO.Path.DirectorySeparatorChar, '/');
                            }
                            else if (!string.IsNullOrEmpty(commonAncestorForExternal))
                            {
                                var rel = GetRelativePath(commonAncestorForExternal, file);
                                entryName = rel.Replace(System.IO.Path.DirectorySeparatorChar, '/');
                            }
                            else
                            {
                                entryName = System.IO.Path.GetFileName(file);
                            }
                        }
                        catch
                        {
                            entryName = System.IO.Path.GetFileName(file);
                        }

                        await AddFileToZipAsync(zip, file, entryName, cancellationToken).ConfigureAwait(false);

                        processed++;
                        int percent = (int)((processed * 100L) / total);
                        progress?.Report($"PERCENT:{percent}|{System.IO.Path.GetFileName(file)}");

                        await System.Threading.Tasks.Task.Yield();
                    }

                    // Add empty directories as zip folder entries
                    foreach (var dir in emptyDirs)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        string entryName;
                        try
                        {
                            if (IsPathUnderRoot(zipRoot, dir))
                            {
                                var rel = GetRelativePath(zipRoot, dir);
                                entryName = rel.Replace(System.IO.Path.DirectorySeparatorChar, '/');
                            }
                            else if (!string.IsNullOrEmpty(commonAncestorForExternal))
                            {
                                var rel = GetRelativePath(commonAncestorForExternal, dir);
                                entryName = rel.Replace(System.IO.Path.DirectorySeparatorChar, '/');
                            }
                            else
                            {
                                entryName = System.IO.Path.GetFileName(dir);
                            }
                        }
                        catch
                        {
                            entryName = System.IO.Path.GetFileName(dir);
                        }

                        // The trailing slash makes CreateEntry produce a directory entry that
                        // holds no data, which preserves the empty folder in the archive.
                        if (!entryName.EndsWith("/")) entryName += "/";
                        var de = zip.CreateEntry(entryName);

                        processed++;
                        int percent = (int)((processed * 100L) / total);
                        progress?.Report($"PERCENT:{percent}|{entryName}");
                        await System.Threading.Tasks.Task.Yield();
                    }
                }

                progress?.Report($"ZIP_PATH:{zipPath}");
                DeleteOldBackups(destDir, keepCount);
                progress?.Report("완료");
            }
            catch (OperationCanceledException)
            {
                // This is the same cancellation cleanup as in RunAsync: the partial file is
                // deleted, errors during deletion are ignored, and the cancellation is rethrown.
                try { if (System.IO.File.Exists(zipPath)) System.IO.File.Delete(zipPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Copies the file into a new entry in 81920-byte chunks and checks the token before every
        /// read, so a large file can be cancelled midway. A null or empty path or entry name adds
        /// nothing. FileShare.Read lets other readers open the file during the copy but blocks
        /// writers.
        /// </summary>
        private static async System.Threading.Tasks.Task AddFileToZipAsync(ZipArchive zip, string filePath, string entryName, System.Threading.CancellationToken token)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(entryName)) return;
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var entryStream = entry.Open())
            {
                byte[] buffer = new byte[81920];
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    int read = await fileStream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                    if (read <= 0) break;
                    await entryStream.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                }
            }
        }

        // ---------- 내부 유틸 ----------
        private static List<string> ListFilesSkippingUnreadable(string dir)
        {
            // Walks depth first: first the files of this folder, then each subfolder in turn. If
            // reading the file list is denied, the subfolders are still tried. Exceptions other
            // than access denial propagate to the caller.
            var result = new List<string>();
            try { result.AddRange(Directory.GetFiles(dir)); } catch (UnauthorizedAccessException) { }
            string[] subs;
            // If reading the subfolder list is denied, the files already found in this folder are
            // returned.
            try { subs = Directory.GetDirectories(dir); } catch (UnauthorizedAccessException) { return result; }
            foreach (var s in subs) result.AddRange(ListFilesSkippingUnreadable(s));
            return result;
        }

        /// <summary>
        /// Returns only a file name, not a full path. Invalid characters and path separators become
        /// underscores, so the prefix My:Docs becomes My_Docs. A prefix that is blank after
        /// trimming, such as "  ", falls back to Backup.
        /// </summary>
        private static string GetUniqueNameForPrefix(string destDir, string prefix, string date)
        {
            // prefix 정리: 파일명에 사용할 수 없는 문자 제거/치환
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder();
            foreach (char c in prefix)
            {
                if (invalid.Contains(c) || c == '/' || c == '\\' || c == ':')
                    sb.Append('_');
                else
                    sb.Append(c);
            }
            string cleaned = sb.ToString().Trim();
            if (string.IsNullOrEmpty(cleaned)) cleaned = "Backup";

            string baseName = date + "_" + cleaned;
            string candidate = baseName + ".zip";
            int i = 0;
            // Counts up from 1 until the name is free in destDir; for example, with yyMMdd_X.zip
            // and yyMMdd_X_1.zip already present, the result is yyMMdd_X_2.zip.
            while (File.Exists(Path.Combine(destDir, candidate)))
            {
                i++;
                candidate = baseName + "_" + i.ToString() + ".zip";
            }
            return candidate;
        }

        /// <summary>
        /// Directory.GetFiles with AllDirectories throws if any folder below zipRoot cannot be
        /// read, unlike ListFilesSkippingUnreadable.
        /// </summary>
        private static List<string> CollectFiles(string zipRoot, string[] includePatterns, string[] excludePatterns)
        {
            var all = Directory.GetFiles(zipRoot, "*", SearchOption.AllDirectories).ToList();

            // include 패턴이 비어 있으면 전체
            var included = all;
            // Each pattern is matched against the whole relative path written with forward
            // slashes. A * also crosses slashes, so *.txt matches a/b.txt. Empty or null include
            // patterns keep every file.
            if (includePatterns != null && includePatterns.Length > 0)
            {
                included = all.Where(f =>
                {
                    var rel = NormalizeSlashes(GetRelativePath(zipRoot, f));
                    for (int i = 0; i < includePatterns.Length; i++)
                    {
                        if (MatchesWildcard(rel, NormalizeSlashes(includePatterns[i]))) return true;
                    }
                    return false;
                }).ToList();
            }

            // Exclusions run after inclusions, so a file matching both an include and an exclude
            // pattern is left out.
            if (excludePatterns != null && excludePatterns.Length > 0)
            {
                included = included.Where(f =>
                {
                    var rel = NormalizeSlashes(GetRelativePath(zipRoot, f));
                    for (int i = 0; i < excludePatterns.Length; i++)
                    {
                        if (MatchesWildcard(rel, NormalizeSlashes(excludePatterns[i]))) return false;
                    }
                    return true;
                }).ToList();
            }

            return included;
        }

        private static bool MatchesWildcard(string text, string pattern)
        {
            // pattern 내 *, ?를 와일드카드로 사용
            string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                                .Replace("\\*", ".*")
                                .Replace("\\?", ".") + "$";

            return System.Text.RegularExpressions.Regex.IsMatch(text, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static string NormalizeSlashes(string path)
        {
            return path.Replace('\\', '/');
        }
        /// <summary>
        /// Does a case-insensitive prefix test on full paths with a separator appended to the base.
        /// Thus C:\Data does not contain C:\Database\x, and the base path does not count as under
        /// itself. Paths on different roots, or any error, give false.
        /// </summary>
        private static bool IsPathUnderRoot(string basePath, string path)
        {
            try
            {
                basePath = System.IO.Path.GetFullPath(basePath).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                path = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                // Ensure same drive
                if (!string.Equals(System.IO.Path.GetPathRoot(basePath), System.IO.Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase)) return false;
                if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) basePath += System.IO.Path.DirectorySeparatorChar.ToString();
                return path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Compares the paths segment by segment and never compares the last segment, so a single
        /// path yields its parent folder. For example, D:\Work\x.txt gives D:\Work. If nothing is
        /// shared, such as on different drives, the result is null.
        /// </summary>
        private static string GetCommonAncestor(List<string> paths)
        {
            if (paths == null || paths.Count == 0) return null;
            var splits = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(paths, (p) => System.IO.Path.GetFullPath(p).TrimEnd(System.IO.Path.DirectorySeparatorChar).Split(System.IO.Path.DirectorySeparatorChar)));
            int minLen = System.Linq.Enumerable.Min(splits, (s) => s.Length);
            var parts = new List<string>();
            for (int i = 0; i < minLen - 1; i++)
            {
                string part = splits[0][i];
                bool all = System.Linq.Enumerable.All(splits, (s) => string.Equals(s[i], part, StringComparison.OrdinalIgnoreCase));
                    if (all) parts.Add(part); else break;
            }
            if (parts.Count == 0) return null;
            string common = string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), parts);
            // If it's just a drive ("C:"), append the separator to make it a root path
            if (common.Length == 2 && common[1] == ':') common += System.IO.Path.DirectorySeparatorChar;
            return common;
        }

        /// <summary>
        /// Builds file URIs and uses Uri.MakeRelativeUri to get the relative path; paths on
        /// different roots fall back to the bare file name. The trailing separator on the base
        /// makes it a folder, so the result is relative inside it. A path outside the base yields
        /// .. segments.
        /// </summary>
        private static string GetRelativePath(string basePath, string path)
        {
            basePath = System.IO.Path.GetFullPath(basePath);
            path = System.IO.Path.GetFullPath(path);

            if (!string.Equals(System.IO.Path.GetPathRoot(basePath), System.IO.Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase))
                return System.IO.Path.GetFileName(path);

            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                basePath += System.IO.Path.DirectorySeparatorChar;

            var baseUri = new System.Uri(basePath);
            var pathUri = new System.Uri(path);
            var rel = baseUri.MakeRelativeUri(pathUri).ToString();
            // Unescaping restores spaces and other characters that the URI form encoded, and the
            // URI slashes are turned back into native separators.
            var relDecoded = System.Uri.UnescapeDataString(rel).Replace('/', System.IO.Path.DirectorySeparatorChar);
            return relDecoded;
        }

        /// <summary>
        /// A keepCount of zero or less turns pruning off. Only Backup_*.zip files at the top of
        /// destDir count, so prefix-named archives are neither counted nor deleted. Files are
        /// sorted newest first by creation time, and the archive just written counts toward the
        /// limit. For example, keepCount 7 with 9 archives deletes the two oldest. A failed delete
        /// throws to the caller.
        /// </summary>
        private static void DeleteOldBackups(string destDir, int keepCount)
        {
            if (keepCount <= 0) return;

            var dirInfo = new DirectoryInfo(destDir);
            var zips = dirInfo.GetFiles("Backup_*.zip", SearchOption.TopDirectoryOnly)
                              .OrderByDescending(f => f.CreationTimeUtc)
                              .ToList();

            for (int i = keepCount; i < zips.Count; i++)
            {
                var f = zips[i];
                f.Delete();
            }
        }

        // 테스트 용도 유틸(필요 시 노출)
        internal static string GetRelativePath_Internal(string basePath, string path) => GetRelativePath(basePath, path);
        internal static void DeleteOldBackups_Internal(string destDir, int keepCount) => DeleteOldBackups(destDir, keepCount);
    }
}
