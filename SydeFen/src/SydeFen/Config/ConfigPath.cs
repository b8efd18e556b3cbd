/*
 * Resolves where config files live. A per-user DataFolder.XML under LocalAppData\SydeFen\config
 * holds a project folder in Root/Path, config files go in that folder's "config" subfolder, and
 * C:\Temp\DefaultProject is the fallback. The first Combine call starts a shared static
 * FileSystemWatcher on DataFolder.XML. Its events re-read the file after 50 ms and raise
 * DataFolderChanged. SaveDataFolder writes the file and also raises the event directly. Almost
 * every method catches its exceptions and returns a fallback path or false.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SydeFen.Config
{
    public static class ConfigPath
    {
        /// <summary>
        /// Used when DataFolder.XML is missing, unreadable or has a blank Path element.
        /// </summary>
        private const string DefaultDataFolder = @"C:\Temp\DefaultProject";
        /// <summary>
        /// Raised on the caller's thread by SaveDataFolder and on a thread-pool thread by watcher
        /// callbacks. Once the watcher runs, one save can notify twice. Handler exceptions are
        /// swallowed.
        /// </summary>
        public static event Action<string> DataFolderChanged;

        private static FileSystemWatcher _watcherConfig;

        /// <summary>
        /// Never throws and never returns blank. For example, &lt;Root&gt;&lt;Path&gt;  D:\Proj
        /// &lt;/Path&gt;&lt;/Root&gt; yields "D:\Proj", and a missing Path element yields the
        /// default.
        /// </summary>
        private static string GetDataFolderFromXml()
        {
            try
            {
                string xmlPath = GetDataFolderXmlPath();
                if (!File.Exists(xmlPath)) return DefaultDataFolder;
                var doc = XDocument.Load(xmlPath);
                // Root 내부에 <Path>C:\MyProject</Path>
                string xmlPathValue = doc.Root?.Element("Path")?.Value;
                if (string.IsNullOrWhiteSpace(xmlPathValue)) return DefaultDataFolder;
                return xmlPathValue.Trim();
            }
            catch
            {
                return DefaultDataFolder;
            }
        }

        // FileSystemWatcher 초기화: Combine 호출 시에 진행
        private static void EnsureWatcher()
        {
            try
            {
                string cfgDir = GetUserConfigDirectory();
                // If creation fails, the field stays null, so the next Combine call tries again.
                if (_watcherConfig == null)
                {
                    try
                    {
                        // FileSystemWatcher requires an existing directory, so the folder is
                        // created first.
                        Directory.CreateDirectory(cfgDir); // 존재하지 않으면 생성
                        _watcherConfig = new FileSystemWatcher(cfgDir, "DataFolder.XML")
                        {
                            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.CreationTime
                        };
                        // Changed, Created and Deleted all lead to the same re-read. Deletion
                        // therefore reports the default folder.
                        _watcherConfig.Changed += (s, e) => OnDataFolderFileChanged();
                        _watcherConfig.Created += (s, e) => OnDataFolderFileChanged();
                        _watcherConfig.Deleted += (s, e) => OnDataFolderFileChanged();
                        _watcherConfig.EnableRaisingEvents = true;
                    }
                    catch
                    {
                        _watcherConfig = null;
                    }
                }
            }
            catch
            {
                // swallow
            }
        }

        private static void OnDataFolderFileChanged()
        {
            try
            {
                // 단순 디바운스: 이벤트가 연달아 들어오는 경우 약간 지연 후 현재 값을 다시 읽어서 알림
                Task.Delay(50).ContinueWith(_ =>
                {
                    try
                    {
                        string cur = GetDataFolderFromXml();
                        try { DataFolderChanged?.Invoke(cur); } catch { }
                    }
                    catch { }
                });
            }
            catch
            {
                // swallow
            }
        }

        /// <summary>
        /// Re-reads DataFolder.XML and creates the directory on every call. The fallbacks are
        /// project\config, then default\config, then the default folder itself.
        /// </summary>
        public static string GetConfigDirectory()
        {
            try
            {
                // DataFolder.XML에서 프로젝트 경로 읽기
                string dataFolder = GetDataFolderFromXml();
                if (string.IsNullOrWhiteSpace(dataFolder))
                {
                    dataFolder = DefaultDataFolder;
                }
                string configDir = Path.Combine(dataFolder, "config");
                Directory.CreateDirectory(configDir);
                return configDir;
            }
            catch
            {
                try
                {
                    // fallback: 기본 DataFolder의 config
                    string configDir = Path.Combine(DefaultDataFolder, "config");
                    Directory.CreateDirectory(configDir);
                    return configDir;
                }
                catch
                {
                    // 최후 fallback: 기본 프로젝트
                    return DefaultDataFolder;
                }
            }
        }

        /// <summary>
        /// A blank fileName returns just the directory. Because GetConfigDirectory re-reads the XML
        /// each time, a changed data folder applies to the next call.
        /// </summary>
        public static string Combine(string fileName)
        {
            try
            {
                EnsureWatcher();
            }
            catch
            {
                // ignore watcher init failures
            }

            if (string.IsNullOrWhiteSpace(fileName))
                return GetConfigDirectory(); // 디렉터리만 요청하는 경우
            return Path.Combine(GetConfigDirectory(), fileName);
        }

        /// <summary>
        /// Unlike GetConfigDirectory, this has no default fallback. The project folder must already
        /// exist, and only its config subfolder is created. Relative paths resolve against the
        /// current directory.
        /// </summary>
        public static bool TryPrepareProjectConfigPath(string projectFolder, string fileName, out string fullPath)
        {
            fullPath = string.Empty;
            try
            {
                string raw = (projectFolder ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(raw))
                    return false;

                string fullProject = Path.GetFullPath(raw);
                if (!Directory.Exists(fullProject))
                    return false;

                string configDir = Path.Combine(fullProject, "config");
                Directory.CreateDirectory(configDir);

                fullPath = string.IsNullOrWhiteSpace(fileName)
                    ? configDir
                    : Path.Combine(configDir, fileName);
                return true;
            }
            catch
            {
                fullPath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Returns false, not the default, when DataFolder.XML is missing, its Path is empty, or
        /// the folder does not exist. An empty Path reaches TryPrepareProjectConfigPath as "" and
        /// fails there.
        /// </summary>
        public static bool TryCombineProjectScoped(string fileName, out string fullPath)
        {
            fullPath = string.Empty;
            try
            {
                string xmlPath = GetDataFolderXmlPath();
                if (!File.Exists(xmlPath)) return false;

                var doc = XDocument.Load(xmlPath);
                string project = doc.Root?.Element("Path")?.Value?.Trim() ?? string.Empty;
                return TryPrepareProjectConfigPath(project, fileName, out fullPath);
            }
            catch
            {
                fullPath = string.Empty;
                return false;
            }
        }

        // DataFolder.XML 갱신
        public static bool SaveDataFolder(string folderPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderPath)) return false;
                string folder = folderPath.Trim();
                string xmlPath = GetDataFolderXmlPath();
                // The second choice applies only if GetDirectoryName returns null.
                Directory.CreateDirectory(Path.GetDirectoryName(xmlPath) ?? GetUserConfigDirectory());
                var doc = new XDocument(
                    new XElement("Root",
                        new XElement("Path", folder)
                    )
                );
                doc.Save(xmlPath);

                // 명시적으로 외부 리스너에 알림
                try { DataFolderChanged?.Invoke(folder); } catch { }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string GetDataFolderXmlPath()
        {
            return Path.Combine(GetUserConfigDirectory(), "DataFolder.XML");
        }

        /// <summary>
        /// Only builds the path. EnsureWatcher and SaveDataFolder create the folder.
        /// </summary>
        private static string GetUserConfigDirectory()
        {
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(lad, "SydeFen", "config");
        }
    }
}
