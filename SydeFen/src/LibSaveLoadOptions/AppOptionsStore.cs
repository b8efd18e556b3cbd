using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using SydeFen;

namespace LibSaveLoadOptions
{
    /// <summary>
    /// Simple load/save helpers for AppOptions.
    /// Provides a small, best-effort file-system based storage for the
    /// application's options. Loading suppresses errors and falls back to
    /// defaults; saving cleans up after itself and rethrows failures.
    /// </summary>
    public static class AppOptionsStore
    {
        // Simple lock to serialize the read-modify-write pattern in Update()
        private static readonly object _sync = new object();

        /// <summary>
        /// Return the default path where AppOptions XML should be stored.
        /// </summary>
        public static string GetDefaultPath()
        {
            // Prefer the configuration location resolved by ConfigPath.
            try
            {
                return ConfigPath.Combine("app.options.xml");
            }
            catch
            {
                // Fallback: place alongside the executable (best-effort).
                try
                {
                    var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    return Path.Combine(baseDir, "Config", "app.options.xml");
                }
                catch
                {
                    // Last resort is a bare file name, resolved against the current working
                    // directory.
                    return "app.options.xml";
                }
            }
        }

        /// <summary>
        /// Load AppOptions from the provided path or return a new instance on error.
        /// </summary>
        public static AppOptions LoadOrDefault(string path = null)
        {
            try
            {
                return ReadOptionsFile(path ?? GetDefaultPath());
            }
            catch
            {
                // A missing, unreadable or malformed file yields defaults, so a later Save
                // overwrites the broken file.
                return new AppOptions();
            }
        }

        /// <summary>
        /// Save AppOptions to the given path. Performs a simple atomic write: serialize to
        /// a temporary file then replace the destination file. On any exception this
        /// method will remove the temporary file (best-effort) and rethrow so the caller
        /// can decide how to handle failures.
        /// </summary>
        public static void Save(AppOptions opts, string path = null)
        {
            // A null argument is saved as default options rather than rejected.
            if (opts == null) opts = new AppOptions();
            path = path ?? GetDefaultPath();
            var ser = new XmlSerializer(typeof(AppOptions));

            // Ensure parent directory exists
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                // If creation fails, the File.Create below throws and reports the real error.
                try { Directory.CreateDirectory(dir); }
                catch { /* best-effort */ }
            }

            // The temp file sits next to the target so the move or replace stays on one volume.
            var tmpPath = path + ".tmp";
            var bakPath = path + ".bak"; // optional backup when replacing
            try
            {
                using (var fs = File.Create(tmpPath))
                {
                    ser.Serialize(fs, opts);
                }

                // If destination exists, attempt an atomic replace, otherwise move
                if (File.Exists(path))
                {
                    try
                    {
                        // File.Replace swaps the files in one step and keeps the previous file as
                        // the .bak copy; the final true ignores metadata merge errors.
                        File.Replace(tmpPath, path, bakPath, true);
                    }
                    catch
                    {
                        // Fallback when the replace is not possible
                        try { File.Copy(path, bakPath, true); } catch { }
                        // This fallback is not atomic: a failure mid-copy can leave the
                        // destination partly written, with the .bak copy as the only intact
                        // version.
                        File.Copy(tmpPath, path, true);
                        try { File.Delete(tmpPath); } catch { }
                    }
                }
                else
                {
                    // Move throws if the destination appeared after the Exists check; the outer
                    // handler then deletes the temp file and rethrows.
                    File.Move(tmpPath, path);
                }
            }
            catch
            {
                // Cleanup temp file if something went wrong and re-throw
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Perform a locked read-modify-write operation on AppOptions.
        /// The callback receives the loaded AppOptions instance and may modify it.
        /// </summary>
        public static void Update(Action<AppOptions> update, string path = null)
        {
            if (update == null) return;
            // The lock only orders callers inside this process; other processes writing the same
            // file are not excluded.
            lock (_sync)
            {
                var p = path ?? GetDefaultPath();
                var opts = ReadOptionsFile(p);
                // Exceptions from the callback propagate to the caller and nothing is saved.
                update(opts);
                Save(opts, p);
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
                try { return (AppOptions)ser.Deserialize(fs); }
                catch (InvalidOperationException) { return new AppOptions(); }
            }
        }
    }
}
