/*
 * Stores channel configuration (a ChannelsFileDto) as XML in a plain file, a per-database history
 * layout file, or an AppState entry reached through FileController.Instance. Save and Load choose
 * the route from two things: whether the file name is channels.history.xml and whether a database
 * path was given. AppState keys are built from the lower-cased configuration file name plus
 * SHA-256 signatures of the full configuration and database paths. Loading tries the current key
 * first and then older key shapes. Every DTO read from storage passes through Sanitize, which
 * trims lists, drops bad ids and names, and fills defaults. Failures are mostly swallowed and
 * become an empty DTO or a false result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using SydeFen;

namespace SydeFen.Draleren
{
    public static class ChannelPersistence
    {
        /// <summary>
        /// Width of one record in the sample log that BuildDbSequenceSignature reads. It sets the
        /// record count (a 1600-byte file counts as 100 records) and where the last record starts.
        /// </summary>
        private const int BinarySampleRecordSize = 16;
        /// <summary>
        /// Only a blank path throws, and a null data is saved as an empty DTO. In history mode only
        /// the layout file is written. Otherwise the plain file is written only when there is no
        /// database path, and the AppState write is always attempted. With a null targetDbPath that
        /// AppState key simply has no database part.
        /// </summary>
        public static void Save(string path, ChannelsFileDto data, string targetDbPath = null)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException("path");
            if (data == null) data = new ChannelsFileDto();
            // History mode returns before the AppState write, so Save never puts history layout
            // into the database.
            if (IsHistoryStatePath(path, targetDbPath))
            {
                var historyCfgPath = GetHistoryLayoutPath(path, targetDbPath);
                var okCfg = TrySaveToFile(historyCfgPath, data);
                try { LogLibrary.Klog.Info(string.Format("[HistoryLayout][Save] cfg='{0}', db='{1}', ok={2}", historyCfgPath, targetDbPath, okCfg), "Save"); } catch { }
                return;
            }
            if (string.IsNullOrWhiteSpace(targetDbPath))
            {
                // With no database path the same data goes both to the file and to the AppState
                // key. A failure in either one is silent, and one does not stop the other.
                try { TrySaveToFile(path, data); } catch { }
            }
            try { TrySaveToDb(path, data, targetDbPath); } catch { }
        }
        /// <summary>
        /// Tries the sources in order: the history layout file, then the plain file (only without a
        /// database path), then AppState with its key fallbacks. If the layout file is missing in
        /// history mode, the plain-file step is skipped because a database path is present, so
        /// loading goes straight to AppState.
        /// </summary>
        public static ChannelsFileDto Load(string path, string targetDbPath = null)
        {
            if (string.IsNullOrWhiteSpace(path)) return new ChannelsFileDto();
            ChannelsFileDto dto;
            if (IsHistoryStatePath(path, targetDbPath))
            {
                var historyCfgPath = GetHistoryLayoutPath(path, targetDbPath);
                if (TryLoadFromFile(historyCfgPath, out dto))
                {
                    try { LogLibrary.Klog.Info("[HistoryLayout][Load] cfg='" + historyCfgPath + "', db='" + targetDbPath + "'", "Load"); } catch { }
                    return Sanitize(dto);
                }
            }
            // Thanks to short-circuit evaluation, the plain file is never even opened when a
            // database path is given.
            if (string.IsNullOrWhiteSpace(targetDbPath) && TryLoadFromFile(path, out dto)) return Sanitize(dto);
            // Merging happens before Sanitize, so values copied from the online snapshot are also
            // trimmed and clamped.
            if (TryLoadFromDb(path, out dto, targetDbPath))
            {
                // 歷史圖外觀設定優先落在 AppState(channels.history.xml)；若該資料集的歷史檔未包含
                // 設定/群組欄位，使用線上快照補齊，確保「設備名稱/一次=深淺 1」以設定為準，而非歷史值。
                try { MergeMissingHistoryChannelMetadataFromOnlineSnapshot(path, targetDbPath, dto); } catch { }
                return Sanitize(dto);
            }
            // Returned when every source failed. Unlike the other returns, it does not go through
            // Sanitize.
            return new ChannelsFileDto();
        }

        /// <summary>
        /// Reads one AppState entry directly, with no file step. Without a database path it
        /// delegates to Load. Any exception, including malformed XML, gives an empty DTO.
        /// </summary>
        public static ChannelsFileDto LoadProjectSnapshotFromDbAppState(string path, string targetDbPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return new ChannelsFileDto();
                if (string.IsNullOrWhiteSpace(targetDbPath)) return Load(path, null);

                string xml;
                // The key is built with a null database, so it holds only the file name and, for
                // rooted paths, the configuration path signature. An example is
                // "channels.online.xml|cfgp:" followed by 64 hex digits. The entry is still read
                // from the given database.
                var key = MakeStateKey(path, null);
                try { LogLibrary.Klog.Info("[ChannelStateKey][LoadProjectSnapshotTry] cfg='" + path + "', db='" + targetDbPath + "', key='" + key + "'", "LoadProjectSnapshotFromDbAppState"); } catch { }
                if (!FileController.Instance.TryLoadAppState(key, out xml, targetDbPath))
                {
                    // A rooted channels.online.xml or channels.shared.xml path gets no fallback to
                    // the bare file-name key.
                    if (IsRootedOnlineProjectStatePath(path)) return new ChannelsFileDto();
                    var legacyKey = MakeLegacyStateKey(path);
                    try { LogLibrary.Klog.Info("[ChannelStateKey][LoadProjectSnapshotLegacyTry] cfg='" + path + "', db='" + targetDbPath + "', key='" + legacyKey + "'", "LoadProjectSnapshotFromDbAppState"); } catch { }
                    if (!FileController.Instance.TryLoadAppState(legacyKey, out xml, targetDbPath))
                        return new ChannelsFileDto();
                }

                // A stored value that is empty or whitespace counts the same as a missing one.
                if (string.IsNullOrWhiteSpace(xml)) return new ChannelsFileDto();

                var serializer = new XmlSerializer(typeof(ChannelsFileDto));
                using (var reader = new StringReader(xml))
                {
                    var dto = (ChannelsFileDto)serializer.Deserialize(reader);
                    return Sanitize(dto);
                }
            }
            catch
            {
                return new ChannelsFileDto();
            }
        }

        // 判斷此 path 是否為「channels.history.xml」（用於歷史模式）
        private static bool IsHistoryStatePath(string path, string targetDbPath)
        {
            // Requires a non-blank database path. If Path.GetFileName throws on an invalid path,
            // the result is false.
            try
            {
                return !string.IsNullOrWhiteSpace(targetDbPath)
                    && string.Equals(Path.GetFileName(path) ?? string.Empty, "channels.history.xml", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // 歷史模式：優先將「CSV 回看期間」專屬的外觀/欄寬/折疊/欄位設定，落在選定的 CSV 檔名旁。
        private static string GetHistoryLayoutPath(string path, string targetDbPath)
        {
            var dir = Path.GetDirectoryName(path) ?? string.Empty;
            // 不要把整個路徑塞進檔名(會超長且含非法字元);改用 DB 絕對路徑的簡短簽章(SHA-256),
            // 仍然對應到「同一個 CSV」。若連 DB 路徑都沒有,退回使用固定名稱。
            var sig = BuildDbPathSignature(targetDbPath);
            // BuildDbPathSignature gives an empty string for a blank database path or a hashing
            // failure. All such cases in one directory share channels.history.unknown.layout.xml.
            if (string.IsNullOrWhiteSpace(sig)) sig = "unknown";
            return Path.Combine(dir, "channels.history." + sig + ".layout.xml");
        }

        // 直寫 XML 設定檔（原子交換）
        private static bool TrySaveToFile(string path, ChannelsFileDto data)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var serializer = new XmlSerializer(typeof(ChannelsFileDto));
                // Serializes to a sibling ".tmp" file and only then swaps it in. If serialization
                // fails, the existing file is left as it was.
                var tmp = path + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(fs, data ?? new ChannelsFileDto());
                }
                // File.Replace is called with no backup file and with metadata errors ignored.
                // Move is used for a first save because Replace needs an existing destination.
                if (File.Exists(path)) File.Replace(tmp, path, null, true);
                else File.Move(tmp, path);
                return true;
            }
            catch { return false; }
        }

        // 直讀 XML 設定檔
        private static bool TryLoadFromFile(string path, out ChannelsFileDto dto)
        {
            dto = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                if (!File.Exists(path)) return false;
                var serializer = new XmlSerializer(typeof(ChannelsFileDto));
                // FileShare.ReadWrite lets the read go ahead while another handle has the file
                // open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    dto = (ChannelsFileDto)serializer.Deserialize(fs);
                }
                return dto != null;
            }
            catch
            {
                // Any failure after the existence check gets a backup copy, whether it is bad XML
                // or an I/O error. The original stays in place and the caller moves on to the next
                // source.
                try { TryBackupCorrupt(path); } catch { }
                dto = null;
                return false;
            }
        }

        // 將 XML 存到 SQLite 的 AppState 表中（以 key=path 檔名，valueText=XML）
        private static bool TrySaveToDb(string path, ChannelsFileDto data, string targetDbPath)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ChannelsFileDto));
                string xml;
                using (var sw = new StringWriter())
                {
                    serializer.Serialize(sw, data ?? new ChannelsFileDto());
                    xml = sw.ToString();
                }
                // This is the same key that TryLoadFromDb tries first: the file name, then the
                // cfgp part for rooted paths, then the dbp part. It is not the bare file name.
                var key = MakeStateKey(path, targetDbPath);
                try { LogLibrary.Klog.Info("[ChannelStateKey][Save] cfg='" + path + "', db='" + (targetDbPath ?? string.Empty) + "', key='" + key + "'", "TrySaveToDb"); } catch { }
                var ok = FileController.Instance.TrySaveAppState(key, xml, targetDbPath);
                return ok;
            }
            catch { return false; }
        }

        // 從 SQLite 的 AppState 表讀取 XML，以 key=path 的檔名尋找
        private static bool TryLoadFromDb(string path, out ChannelsFileDto dto, string targetDbPath)
        {
            dto = null;
            try
            {
                string xml;
                // Up to three keys are tried. First the current key, then the legacy key scoped by
                // database file name and sequence signature, and last the bare file name, which is
                // used only when no database path was given.
                var key = MakeStateKey(path, targetDbPath);
                try { LogLibrary.Klog.Info("[ChannelStateKey][LoadTry] cfg='" + path + "', db='" + (targetDbPath ?? string.Empty) + "', key='" + key + "'", "TryLoadFromDb"); } catch { }
                // True only for channels.online.xml and channels.shared.xml. The flag goes to the
                // first two lookups but not to the bare-name lookup.
                var allowEmptyOnlinePlaceholder = IsOnlineStatePath(path);
                if (!FileController.Instance.TryLoadAppState(key, out xml, targetDbPath, allowEmptyOnlinePlaceholder))
                {
                    // 有 ProjectRoot 的設定檔必須只讀其年代內嵌的資料庫狀態。
                    // 舊版 setting db 可能在開啟設定檔時被誤存成某張線上表的狀態；
                    // 讀取年代1 設定檔時仍套用該快照會造成年代1/年代2把設定互相覆蓋。
                    // DLL 端命名為資料年代 x 設定年代 x；設定年代=0/-1 代表專案自身 root/影子設定。
                    if (IsRootedOnlineProjectStatePath(path))
                        return false;
                    var legacyKey = MakeLegacyDbScopedStateKey(path, targetDbPath);
                    try { LogLibrary.Klog.Info("[ChannelStateKey][LoadLegacyDbTry] cfg='" + path + "', db='" + (targetDbPath ?? string.Empty) + "', key='" + legacyKey + "'", "TryLoadFromDb"); } catch { }
                    if (!FileController.Instance.TryLoadAppState(legacyKey, out xml, targetDbPath, allowEmptyOnlinePlaceholder))
                    {
                        // 向前相容：沒有 DB 時保留舊版共享狀態可讀(demo/test 載入不同工程)。
                        // 有明確 DB 路徑時不可退回共享 key；舊版不同工程的顏色/群組會在首次讀取時被搬到新年代。
                        bool hasExplicitDb = !string.IsNullOrWhiteSpace((targetDbPath ?? string.Empty).Trim());
                        // A database path made only of whitespace counts as absent, which matches
                        // how MakeStateKey trims it.
                        if (hasExplicitDb)
                        {
                            return false;
                        }
                        var legacyKey2 = MakeLegacyStateKey(path);
                        try { LogLibrary.Klog.Info("[ChannelStateKey][LoadLegacyTry] cfg='" + path + "', db='" + (targetDbPath ?? string.Empty) + "', key='" + legacyKey2 + "'", "TryLoadFromDb"); } catch { }
                        if (!FileController.Instance.TryLoadAppState(legacyKey2, out xml, targetDbPath))
                        {
                            return false;
                        }
                    }
                }
                // The hit is logged before the content is checked. An entry that was found but is
                // empty still returns false just below.
                try { LogLibrary.Klog.Info("[ChannelStateKey][LoadHit] cfg='" + path + "', db='" + (targetDbPath ?? string.Empty) + "'", "TryLoadFromDb"); } catch { }
                if (string.IsNullOrWhiteSpace(xml)) return false;
                var serializer = new XmlSerializer(typeof(ChannelsFileDto));
                using (var sr = new StringReader(xml))
                {
                    dto = (ChannelsFileDto)serializer.Deserialize(sr);
                }
                return dto != null;
            }
            catch { dto = null; return false; }
        }

        /// <summary>
        /// Matches only the file name, case-insensitively, and ignores the directory. So a relative
        /// "channels.online.xml" matches too.
        /// </summary>
        private static bool IsOnlineStatePath(string path)
        {
            try
            {
                var name = Path.GetFileName(path) ?? string.Empty;
                return string.Equals(name, "channels.online.xml", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "channels.shared.xml", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// True only when the name matches and the path is absolute. Both AppState readers use this
        /// to refuse fallback to older, less specific keys.
        /// </summary>
        private static bool IsRootedOnlineProjectStatePath(string path)
        {
            try { return IsOnlineStatePath(path) && Path.IsPathRooted(path ?? string.Empty); }
            catch { return false; }
        }

        /// <summary>
        /// Fills gaps in history channels from the online snapshot, matching them by list position
        /// and not by Id. With 10 history and 8 online channels, only the first 8 pairs are looked
        /// at. PlcAddress and Description are filled only when blank. GroupName is replaced when it
        /// is blank or "DefaultGroup", or when either of the first two fields was blank. ViewMode
        /// is replaced only in that last case.
        /// </summary>
        private static void MergeMissingHistoryChannelMetadataFromOnlineSnapshot(string path, string targetDbPath, ChannelsFileDto historyDto)
        {
            try
            {
                if (historyDto == null || historyDto.Channels == null) return;
                if (string.IsNullOrWhiteSpace(targetDbPath)) return;
                var fileName = Path.GetFileName(path) ?? string.Empty;
                if (!string.Equals(fileName, "channels.history.xml", StringComparison.OrdinalIgnoreCase)) return;

                var dir = Path.GetDirectoryName(path) ?? string.Empty;
                // The online snapshot is looked up as a sibling channels.online.xml in the same
                // directory as the history file.
                var onlinePath = string.IsNullOrWhiteSpace(dir)
                    ? "channels.online.xml"
                    : Path.Combine(dir, "channels.online.xml");
                // Because this call builds its key without a database part, it reads the online
                // entry stored under the configuration path alone, inside the chosen database.
                var onlineDto = LoadProjectSnapshotFromDbAppState(onlinePath, targetDbPath);
                if (onlineDto == null || onlineDto.Channels == null || onlineDto.Channels.Count == 0) return;

                var count = Math.Min(historyDto.Channels.Count, onlineDto.Channels.Count);
                for (var i = 0; i < count; i++)
                {
                    var h = historyDto.Channels[i];
                    var o = onlineDto.Channels[i];
                    if (h == null || o == null) continue;

                    var plcMissing = string.IsNullOrWhiteSpace(h.PlcAddress);
                    var descMissing = string.IsNullOrWhiteSpace(h.Description);
                    var groupMissing = string.IsNullOrWhiteSpace(h.GroupName)
                        || string.Equals(h.GroupName.Trim(), "DefaultGroup", StringComparison.OrdinalIgnoreCase);

                    if (plcMissing && !string.IsNullOrWhiteSpace(o.PlcAddress)) h.PlcAddress = o.PlcAddress;
                    if (descMissing && !string.IsNullOrWhiteSpace(o.Description)) h.Description = o.Description;
                    if ((plcMissing || descMissing || groupMissing) && !string.IsNullOrWhiteSpace(o.GroupName)) h.GroupName = o.GroupName;
                    if ((plcMissing || descMissing) && !string.IsNullOrWhiteSpace(o.ViewMode)) h.ViewMode = o.ViewMode;
                    // The negated comparison also catches NaN, since NaN > 0f is false.
                    if (!(h.HeightWeight > 0f) && o.HeightWeight > 0f) h.HeightWeight = o.HeightWeight;
                }

                // 歷史若完全缺少群組資訊，開啟時便會視為「全部新群組」。
                // 若線上資料年代有群組資訊可供自己年代對接，就把群組資訊補回歷史快照和 layout。(清空==false 條件所以只在缺資訊時才補)
                if ((historyDto.GroupNames == null || historyDto.GroupNames.Count == 0) && onlineDto.GroupNames != null)
                    historyDto.GroupNames = new List<string>(onlineDto.GroupNames);
                // New lists are made, so later edits to the history DTO do not change the online
                // DTO's lists.
                if ((historyDto.GroupOrder == null || historyDto.GroupOrder.Count == 0) && onlineDto.GroupOrder != null)
                    historyDto.GroupOrder = new List<string>(onlineDto.GroupOrder);
            }
            catch { }
        }

        /// <summary>
        /// Builds the key in stages. It starts with the lower-cased file name, or "channels.shared"
        /// when there is none. Next comes "|cfgp:" plus the path hash when the path is rooted. Then
        /// comes "|dbp:" plus the database path hash. For example, a rooted channels.online.xml
        /// with a database gives "channels.online.xml|cfgp:H1|dbp:H2", where H1 and H2 are 64 hex
        /// digits each.
        /// </summary>
        private static string MakeStateKey(string path, string targetDbPath)
        {
            try
            {
                var fileName = Path.GetFileName(path) ?? string.Empty;
                var baseKey = fileName.Length == 0 ? "channels.shared" : fileName.ToLowerInvariant();

                // 線上設定是跟著專案資料年代走，不同專案(含 demo 與真實)的 (Setting, Year) 設定年代-資料年代 不同(=4-4)已見於 log 的 'years=4-4'。
                // 若 UI 能提供專案絕對路徑
                // (例如專案存檔資料夾下直接放的 channels.online.xml)，Key 必須把絕對目錄納入，不可只用固定檔名，
                // 否則 Add Group、折疊、顏色、粗細等都會寫到目前 DB 的共享 ChannelsConfig，下一個專案開起來就是上一個的設定。
                // 舊版沒有資料年代 x 設定年代 的 DB(瑕疵)，因此仍保留固定檔名 fallback，讓 Setting 0-0 可以搬到 Data 4-4。
                try
                {
                    bool isRootedPath = false;
                    try { isRootedPath = Path.IsPathRooted(path ?? string.Empty); } catch { isRootedPath = false; }
                    if (isRootedPath)
                    {
                        var cfgSig = BuildDbPathSignature(path);
                        if (!string.IsNullOrWhiteSpace(cfgSig))
                        {
                            baseKey += "|cfgp:" + cfgSig;
                        }
                    }
                }
                catch { }

                // A blank or whitespace database path leaves the key without any database part.
                // That is the form Load uses when no database is given.
                var dbIdentity = (targetDbPath ?? string.Empty).Trim();
                if (dbIdentity.Length == 0) return baseKey;

                // 真正的 per-project identity 是完整絕對路徑，不可只用檔名。
                // enter_MELSE 的 demo 工程也稱 Setting0.db/Data1.db；只用檔名會讓 demo ChannelsConfig 寫進
                // Draleren 自己的 Setting0_Data1.db，下次跳回 enter_MELSE Setting0.db 時就讀到 demo GroupOrder。
                var dbSig = BuildDbPathSignature(dbIdentity);
                // If the hash comes back empty, the key falls back to the lower-cased database
                // file name, plus a "|seq:" part when a sequence signature is available.
                if (string.IsNullOrWhiteSpace(dbSig))
                {
                    // 沒有可解析的絕對路徑(例如少數呼叫端傳檔名) 時，只能用文字簽章+demo DataSeq 接受 fallback。
                    var fileNameSig = (Path.GetFileName(dbIdentity) ?? string.Empty).ToLowerInvariant();
                    var dbSeqSig = BuildDbSequenceSignature(dbIdentity);
                    if (string.IsNullOrWhiteSpace(dbSeqSig)) return baseKey + "|db:" + fileNameSig;
                    return baseKey + "|db:" + fileNameSig + "|seq:" + dbSeqSig;
                }
                return baseKey + "|dbp:" + dbSig;
            }
            catch { return "channels.shared"; }
        }

        // 舊版讀取時所使用的 DB-scoped key，保留一次性搬移支援。這個 key 不含 full path，
        // 因此不再作為 hard scope；見 MakeStateKey() 的說明。
        private static string MakeLegacyDbScopedStateKey(string path, string targetDbPath)
        {
            // Has the same shape as the fallback branch of MakeStateKey but never adds the cfgp
            // part. The sequence signature includes the database file's length and last write
            // time, so this key matches only until that file is written again.
            try
            {
                var fileName = Path.GetFileName(path) ?? string.Empty;
                var baseKey = fileName.Length == 0 ? "channels.shared" : fileName.ToLowerInvariant();
                var dbIdentity = (targetDbPath ?? string.Empty).Trim();
                if (dbIdentity.Length == 0) return baseKey;
                var dbKey = (Path.GetFileName(dbIdentity) ?? string.Empty).ToLowerInvariant();
                var dbSeqSig = BuildDbSequenceSignature(dbIdentity);
                if (string.IsNullOrWhiteSpace(dbSeqSig)) return baseKey + "|db:" + dbKey;
                return baseKey + "|db:" + dbKey + "|seq:" + dbSeqSig;
            }
            catch { return MakeLegacyStateKey(path); }
        }

        /// <summary>
        /// Resolves the full path, turns '/' into '\', lower-cases it, and hashes its UTF-8 bytes
        /// with SHA-256. The result is 64 upper-case hex digits without dashes. So "C:/A/x.db" and
        /// "c:\a\X.DB" give the same signature. A relative path is resolved against the current
        /// directory, so its signature depends on that directory.
        /// </summary>
        private static string BuildDbPathSignature(string dbPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dbPath)) return string.Empty;
                string full;
                try { full = Path.GetFullPath(dbPath).Trim(); }
                catch { full = dbPath.Trim(); }
                if (string.IsNullOrWhiteSpace(full)) return string.Empty;

                // 使用 SHA256 確保 Key 的唯一性，避免特殊字元導致解析失敗
                // 這比單純使用 full path 字串更安全，且避免了 key 長度過長的問題
                full = full.Replace('/', '\\').ToLowerInvariant();
                var bytes = System.Text.Encoding.UTF8.GetBytes(full);
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha256.ComputeHash(bytes);
                    return BitConverter.ToString(hash).Replace("-", string.Empty);
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns the lower-cased file name alone. Every directory and database therefore maps to
        /// the same key for a given file name.
        /// </summary>
        private static string MakeLegacyStateKey(string path)
        {
            try
            {
                var fileName = Path.GetFileName(path) ?? string.Empty;
                if (fileName.Length == 0) return "channels.shared";
                return fileName.ToLowerInvariant();
            }
            catch { return "channels.shared"; }
        }

        /// <summary>
        /// Returns "" for a blank path and "none" for a missing file. Otherwise it returns four hex
        /// fields: length, record count, last write ticks (UTC), and an Int64 read from the tail.
        /// For example, a 1600-byte file starts "L640-C64-".
        /// </summary>
        private static string BuildDbSequenceSignature(string dbPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dbPath)) return string.Empty;
                if (!File.Exists(dbPath)) return "none";

                // 簽章由檔案長度、記錄筆數、最後寫入時間與最後一筆記錄的內容組成，
                // 避免 demo 與現場資料撞成同一個 AppState key。

                long l = 0, recordCount = 0;
                // If FileInfo fails, the length and ticks stay 0. Then the count is 0 and no tail
                // read happens, so the signature is "L0-C0-W0-T0".
                long lastWriteTicksUtc = 0;
                long stableHash = 0;

                try
                {
                    var fi = new FileInfo(dbPath);
                    l = fi.Length;
                    lastWriteTicksUtc = fi.LastWriteTimeUtc.Ticks;
                }
                catch
                {
                }

                // 依 BinarySampleLogger.DataSeqLogEx 的固定格式：Time(Int64)+Seq(Int64)。

                if (l > 0) recordCount = l / BinarySampleRecordSize;

                // The division truncates. A 1610-byte file counts 100 records, and its tail read
                // is still measured from the end of the file.
                try
                {
                    if (l >= BinarySampleRecordSize)
                    {
                        using (var fs = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var reader = new BinaryReader(fs))
                        {
                            // Seeks to offset length minus 12, which is 4 bytes into the last
                            // 16-byte block counted from the end. It then reads 8 bytes in
                            // little-endian order. A read failure leaves the T field at 0.
                            fs.Seek(l - BinarySampleRecordSize + 4, SeekOrigin.Begin);
                            stableHash = reader.ReadInt64();
                        }
                    }
                }
                catch
                {
                }

                return string.Format("L{0:X}-C{1:X}-W{2:X}-T{3:X}", l, recordCount, lastWriteTicksUtc, stableHash);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Ids run from 1 to max, with matching "M&lt;i&gt;" addresses and "Channel &lt;i&gt;"
        /// descriptions. A max below 1 falls back to MaxChannels and does not give an empty array.
        /// </summary>
        internal static ChannelMeta[] BuildDefaultChannels(int max = ChannelConstants.MaxChannels)
        {
            if (max < 1) max = ChannelConstants.MaxChannels;
            var arr = new ChannelMeta[max];
            for (int i = 1; i <= max; i++)
            {
                arr[i - 1] = new ChannelMeta
                {
                    Id = i,
                    PlcAddress = "M" + i,
                    Description = "Channel " + i,
                    GroupName = "DefaultGroup",
                    Mode = ViewMode.UInt16,
                    DesiredActive = false,
                    HeightWeight = 1f,
                    VerticalWidth = 320f
                };
            }
            return arr;
        }

        /// <summary>
        /// Calls Load with no database path, so it reads the plain file first and then the AppState
        /// key without a database part. If loading or applying fails, the defaults built first are
        /// returned.
        /// </summary>
        internal static ChannelMeta[] LoadChannelsWithDefaults(string path, int max = ChannelConstants.MaxChannels)
        {
            ChannelMeta[] arr = BuildDefaultChannels(max);
            ChannelsFileDto dto = null;
            try { dto = SydeFen.Draleren.ChannelPersistence.Load(path); } catch { dto = new ChannelsFileDto(); }
            try { ApplyDtoToChannels(dto, arr); } catch { }
            return arr;
        }

        /// <summary>
        /// Copies fields by position. Text fields are trimmed and applied only when not blank. Mode
        /// and DesiredActive are always overwritten, so a blank ViewMode resets the channel to
        /// UInt16.
        /// </summary>
        private static void ApplyDtoToChannels(ChannelsFileDto dto, ChannelMeta[] channels)
        {
            if (dto == null || channels == null) return;
            int n = Math.Min(channels.Length, (dto.Channels != null) ? dto.Channels.Count : 0);
            for (int i = 0; i < n; i++)
            {
                var src = dto.Channels[i];
                if (src == null) continue;
                var ch = channels[i];
                if (!string.IsNullOrWhiteSpace(src.PlcAddress)) ch.PlcAddress = src.PlcAddress.Trim();
                if (!string.IsNullOrWhiteSpace(src.Description)) ch.Description = src.Description.Trim();
                if (!string.IsNullOrWhiteSpace(src.GroupName)) ch.GroupName = src.GroupName.Trim();
                ch.Mode = ParseViewModeOrDefault(src.ViewMode);
                ch.DesiredActive = src.Active;
                try { if (src.HeightWeight > 0f) ch.HeightWeight = src.HeightWeight; } catch { }
                // This accepts any width from 150 up. Widths that came through Sanitize are
                // already limited to 150..4096.
                try { if (src.VerticalWidth >= 150f) ch.VerticalWidth = src.VerticalWidth; } catch { }
            }
        }

        /// <summary>
        /// Keeps at most MaxChannels channels and normalizes each one. For each id list it keeps
        /// the first copy of every id in 1..MaxChannels; for example, Order [3,0,3,2] becomes
        /// [3,2]. It also makes sure no list is null.
        /// </summary>
        private static ChannelsFileDto Sanitize(ChannelsFileDto dto)
        {
            const int max = ChannelConstants.MaxChannels;
            if (dto == null) dto = new ChannelsFileDto();
            dto.Channels = dto.Channels ?? new List<ChannelConfigDto>();
            if (dto.Channels.Count > max) dto.Channels = dto.Channels.Take(max).ToList();
            for (int i = 0; i < dto.Channels.Count; i++) dto.Channels[i] = NormalizeChannel(dto.Channels[i]);

            // Order
            dto.Order = dto.Order ?? new List<int>();
            var seenO = new HashSet<int>();
            var order = new List<int>(dto.Order.Count);
            foreach (var id in dto.Order)
            {
                // This range check uses MaxChannels and not the actual channel count. An id beyond
                // the loaded channels survives as long as it is within MaxChannels.
                if (id < 1 || id > max) continue;
                if (seenO.Add(id)) order.Add(id);
            }
            dto.Order = order;

            // PlotOrder / VerticalPlotOrder
            dto.PlotOrder = dto.PlotOrder ?? new List<int>();
            var seenP = new HashSet<int>();
            var plot = new List<int>(dto.PlotOrder.Count);
            foreach (var id in dto.PlotOrder)
            {
                if (id < 1 || id > max) continue;
                if (seenP.Add(id)) plot.Add(id);
            }
            dto.PlotOrder = plot;

            dto.VerticalPlotOrder = dto.VerticalPlotOrder ?? new List<int>();
            var seenV = new HashSet<int>();
            var vplot = new List<int>(dto.VerticalPlotOrder.Count);
            foreach (var id in dto.VerticalPlotOrder)
            {
                if (id < 1 || id > max) continue;
                if (seenV.Add(id)) vplot.Add(id);
            }
            dto.VerticalPlotOrder = vplot;

            // 群組狀態與方向
            dto.PlotOnlyGroupName = string.IsNullOrWhiteSpace(dto.PlotOnlyGroupName) ? null : dto.PlotOnlyGroupName.Trim();
            // Any value other than 1, including negatives or 2, becomes 0.
            dto.VerticalTimeDirection = (dto.VerticalTimeDirection == 1) ? 1 : 0;

            // 折疊群組與順序
            var cg = new List<string>();
            if (dto.CollapsedGroups != null)
            {
                // Names are compared case-insensitively and the first spelling is kept. For
                // example, ["A"," a ","B"] becomes ["A","B"]. Blank entries are dropped.
                var seenC = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var n in dto.CollapsedGroups)
                {
                    var name = (n ?? string.Empty).Trim();
                    if (name.Length == 0) continue;
                    if (seenC.Add(name)) cg.Add(name);
                }
            }
            dto.CollapsedGroups = cg;

            var gOrder = new List<string>();
            if (dto.GroupOrder != null)
            {
                var seenG = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in dto.GroupOrder)
                {
                    var name = (g ?? string.Empty).Trim();
                    if (name.Length == 0) continue;
                    if (seenG.Add(name)) gOrder.Add(name);
                }
            }
            dto.GroupOrder = gOrder;

            // GroupNames: normalize and deduplicate
            var gNames = new List<string>();
            if (dto.GroupNames != null)
            {
                var seenG2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in dto.GroupNames)
                {
                    var name = (g ?? string.Empty).Trim();
                    if (name.Length == 0) continue;
                    if (seenG2.Add(name)) gNames.Add(name);
                }
            }
            dto.GroupNames = gNames;

            // 欄位 headers/widths
            dto.ChannelsColumnHeaderNames = dto.ChannelsColumnHeaderNames ?? new List<string>();
            // Header name lists are only made non-null; their entries are not trimmed or
            // deduplicated.
            dto.OrderColumnHeaderNames = dto.OrderColumnHeaderNames ?? new List<string>();
            dto.ChannelsColumnWidths = NormalizeWidths(dto.ChannelsColumnWidths);
            dto.OrderColumnWidths = NormalizeWidths(dto.OrderColumnWidths);
            // Only the lower bound is enforced here; the splitter distance has no upper limit.
            if (dto.SplitterDistance < 0) dto.SplitterDistance = 0;

            return dto;
        }

        /// <summary>
        /// Always returns a new list of the same length, with negative values set to 0. For
        /// example, [-5,80] becomes [0,80].
        /// </summary>
        private static List<int> NormalizeWidths(List<int> widths)
        {
            var w = new List<int>();
            if (widths != null) { foreach (var x in widths) w.Add(x < 0 ? 0 : x); }
            return w;
        }

        /// <summary>
        /// A null channel becomes a new one. A HeightWeight that is NaN, infinite or not positive
        /// becomes 1. A VerticalWidth outside 150..4096 becomes 320. A blank group becomes
        /// "DefaultGroup".
        /// </summary>
        private static ChannelConfigDto NormalizeChannel(ChannelConfigDto c)
        {
            if (c == null) c = new ChannelConfigDto();
            c.PlcAddress = c.PlcAddress ?? string.Empty;
            c.Description = c.Description ?? string.Empty;
            c.ViewMode = NormalizeViewMode(c.ViewMode);
            if (float.IsNaN(c.HeightWeight) || float.IsInfinity(c.HeightWeight) || c.HeightWeight <= 0f) c.HeightWeight = 1f;
            if (float.IsNaN(c.VerticalWidth) || float.IsInfinity(c.VerticalWidth) || c.VerticalWidth < 150f || c.VerticalWidth > 4096f) c.VerticalWidth = 320f;
            c.GroupName = string.IsNullOrWhiteSpace(c.GroupName) ? "DefaultGroup" : c.GroupName.Trim();
            return c;
        }

        /// <summary>
        /// Parsing ignores case, and blank or unknown text gives UInt16.
        /// </summary>
        internal static ViewMode ParseViewModeOrDefault(string text)
        {
            try { ViewMode m; if (!string.IsNullOrWhiteSpace(text) && Enum.TryParse(text, true, out m)) return m; } catch { }
            return ViewMode.UInt16;
        }
        /// <summary>
        /// Round-trips through the enum so the stored text takes its canonical spelling. For
        /// example, "uint16" is stored as "UInt16".
        /// </summary>
        private static string NormalizeViewMode(string text) { try { var m = ParseViewModeOrDefault(text); return m.ToString(); } catch { var m = ViewMode.UInt16; return m.ToString(); } }

        // 備份損毀檔案
        private static void TryBackupCorrupt(string path)
        {
            // Copies the file without moving it, to path plus ".corrupt-yyyyMMdd-HHmmss.xml" in
            // local time. Two failures in the same second overwrite the same backup.
            try
            {
                var now = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var backupPath = path + ".corrupt-" + now + ".xml";
                File.Copy(path, backupPath, overwrite: true);
            }
            catch { }
        }
    }
}
