/*
 * AppOptions is a settings record saved as XML through its public fields, with defaults that apply
 * when the file lacks an element. AppOptionsStore finds the file path, loads it with a fallback to
 * defaults, saves it through a temp file swapped in with a .bak backup, and offers a locked
 * read-modify-write through Update. The path comes from ConfigPath.Combine, so it follows the
 * project data folder. If that throws, the path is LocalAppData\SydeFen\config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SydeFen.Config
{
    [Serializable]
    public class AppOptions
    {
        public string Theme = "Light"; // "Light" | "Dark"
        public bool RemoveOldData = false;
        public int RemoveDayBefore = 0;  // 오늘 날짜에서 빼야할 일수
        public string NetToolsIp = string.Empty;
        public string NetToolsIpEnd = string.Empty;
        public bool NetToolsOnlyOne = false;
        public bool NetToolsOnlyOneTime = false;
        public int NetToolsIntervalX100Ms = 10;
        /// <summary>
        /// 49152 is the first port of the IANA dynamic/private range.
        /// </summary>
        public int NetToolsPortStart = 49152;
        public int NetToolsPortEnd = 49162;

        /// <summary>
        /// The initializer keeps the list non-null for new or defaulted instances. XmlSerializer
        /// adds the items it reads to this existing list.
        /// </summary>
        public List<IpItem> IpList = new List<IpItem>();

        // Application language: "ko-KR" / "en-US"
        public string Language = "en-US";

        // Theme 적용 시점: false=즉시 적용, true=재시작 후 적용
        public bool ApplyThemeOnRestart = false;
    }

    [Serializable]
    public class IpItem
    {
        public string Ip;
        public string Mask;
        public string Desc;
    }

    public static class AppOptionsStore
    {
        public static string GetDefaultPath()
        {
            // 통일: ConfigPath.Combine 사용
            try
            {
                // Combine also starts ConfigPath's watcher and creates the config directory. Any
                // failure there falls through to the LocalAppData path below.
                return ConfigPath.Combine("app.options.xml");
            }
            catch { }

            // 폴백: LocalAppData
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Same folder that ConfigPath uses for DataFolder.XML.
            string folder = Path.Combine(lad, "SydeFen", "config");
            try
            {
                // A failure is ignored here. Save tries to create the directory again before
                // writing.
                Directory.CreateDirectory(folder);
            }
            catch { }
            return Path.Combine(folder, "app.options.xml");
        }

        /// <summary>
        /// Swallows every exception, including I/O errors on a file that exists, so callers always
        /// get an object. Update instead lets such errors escape.
        /// </summary>
        public static AppOptions LoadOrDefault(string path = null)
        {
            try
            {
                return ReadOptionsFile(path ?? GetDefaultPath());
            }
            catch
            {
                return new AppOptions();
            }
        }

        public static void Save(AppOptions opts, string path = null)
        {
            // A null argument writes a file of defaults instead of failing.
            if (opts == null) opts = new AppOptions();
            path = path ?? GetDefaultPath();
            var ser = new XmlSerializer(typeof(AppOptions));
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch { }
            }

            // Serializing to the temp file first means an error mid-write leaves the existing
            // options file intact.
            var tmp = path + ".tmp";
            var bak = path + ".bak";
            try
            {
                using (var fs = File.Create(tmp))
                {
                    ser.Serialize(fs, opts);
                }

                // Windows/.NET Framework에서는 File.Replace를 사용하는 것이 가장 안전하다.
                if (File.Exists(path))
                {
                    try
                    {
                        // Swaps the temp file in and moves the old file to .bak in one call. true
                        // ignores metadata merge errors.
                        File.Replace(tmp, path, bak, true);
                    }
                    catch
                    {
                        // Fallback when Replace fails. The backup copy is best-effort, but a
                        // failure copying tmp over path is not caught here and reaches the outer
                        // catch.
                        try { File.Copy(path, bak, true); } catch { }
                        File.Copy(tmp, path, true);
                        try { File.Delete(tmp); } catch { }
                    }
                }
                else
                {
                    // First save: there is no old file to back up, so the temp file is simply
                    // renamed.
                    File.Move(tmp, path);
                }
            }
            catch
            {
                // Removes the partial temp file, then rethrows so the caller sees the failure.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        // "현재 파일을 로드하여 수정 → 저장" 패턴 지원
        public static void Update(Action<AppOptions> update, string path = null)
        {
            // A null callback returns without reading or writing anything.
            if (update == null) return;
            // Serializes Update calls within this process only. Direct Save or LoadOrDefault calls
            // do not take the lock.
            lock (_sync)
            {
                string p = path ?? GetDefaultPath();
                // Uses ReadOptionsFile rather than LoadOrDefault, so an unreadable file throws
                // here instead of being overwritten with defaults.
                var cur = ReadOptionsFile(p);
                // An exception in the callback propagates to the caller and nothing is saved.
                update(cur);
                Save(cur, p);
            }
        }

        // A missing or malformed file yields defaults; a file that exists and cannot be read
        // throws, so Update does not save defaults over it.
        private static AppOptions ReadOptionsFile(string path)
        {
            if (!File.Exists(path)) return new AppOptions();
            var ser = new XmlSerializer(typeof(AppOptions));
            using (var fs = File.OpenRead(path))
            {
                // XmlSerializer reports malformed XML as InvalidOperationException, which is why
                // only that type maps to defaults.
                try { return (AppOptions)ser.Deserialize(fs); }
                catch (InvalidOperationException) { return new AppOptions(); }
            }
        }

        private static readonly object _sync = new object();
    }
}
