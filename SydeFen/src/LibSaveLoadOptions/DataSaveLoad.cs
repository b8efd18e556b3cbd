/*
 * Builds paths inside a Config folder next to the running program, creating the folder on demand.
 * It also declares two serializable data holders, one for application options and one for address
 * entries; their field initializers supply the defaults.
 */
using System;
using System.IO;

namespace LibSaveLoadOptions
{
    public static class ConfigPath
    {
        // 프로그램 폴더 아래 Config 폴더 반환
        public static string GetConfigDirectory()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var cfgDir = Path.Combine(baseDir, "Config");
                // CreateDirectory does nothing when the folder already exists. Any failure in this
                // block falls back to the base directory.
                Directory.CreateDirectory(cfgDir);
                return cfgDir;
            }
            catch
            {
                // 실패 시 폴백: 기본 경로
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }


        /// <summary>Config 폴더 + fileName 조합</summary>
        public static string Combine(string fileName)
        {
            // A null, empty or whitespace name yields the folder itself rather than a file path.
            if (string.IsNullOrWhiteSpace(fileName))
                return GetConfigDirectory();
            return Path.Combine(GetConfigDirectory(), fileName);
        }
    }

    [Serializable]
    public class AppOptions
    {
        public String Theme = "Dark";
        public bool RemoveOldData = false;
        public int RemoveDayBefore = 0;
        public String Language = "en-US";
        public bool ApplyThemeOnRestart = false;
    }

    [Serializable]
    public class IpItem
    {
        public string Ip;
        public string Mask;
        public string Desc;
    }
}
