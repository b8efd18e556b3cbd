/*
 * Finds and loads a named native DLL once per instance, and provides helpers for passing UTF-8
 * strings to and from native code. Derived classes call EnsureLoaded or Touch before native calls.
 * The first call runs TryLoadNativeLibrary, which checks whether the module is already in the
 * process, then probes paths built from environment-variable folders and the assembly's folder,
 * and finally tries the OS search. Every probe is recorded in _attemptLog, which feeds both the
 * failure exception and GetLoadStatusSummaryInternal. The string helpers allocate unmanaged memory
 * with AllocHGlobal, which the caller must release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SydeFen.Draleren
{
    /// <summary>
    /// The constructor only stores names; nothing is searched or loaded until EnsureLoaded runs.
    /// </summary>
    internal abstract class NativePlotBase
    {
        /// <summary>
        /// May be given with or without ".dll". The search appends the extension only when it is
        /// missing, but the failure message always appends it.
        /// </summary>
        private readonly string _dllName;
        private readonly string _envVarDirPrimary;
        private readonly string _envVarDirFallback;

        /// <summary>
        /// Once this is set, a failed load is never retried, so every later EnsureLoaded throws
        /// again with the same log.
        /// </summary>
        private bool _loadAttempted;
        private bool _loaded;
        /// <summary>
        /// Holds the full path that loaded, or a marker text for the already-loaded and OS-search
        /// outcomes; only the status summary reads it.
        /// </summary>
        private string _loadedPath;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        /// <summary>
        /// Together these make LoadLibraryEx search the DLL's own folder plus the default set,
        /// which includes folders added with AddDllDirectory, so dependencies placed beside the DLL
        /// can resolve.
        /// </summary>
        const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
        const uint LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000100;

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint DirectoryFlags);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr AddDllDirectory(string NewDirectory);
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        private readonly List<string> _attemptLog = new List<string>();

        /// <summary>
        /// envVarDirFallback is read only when the primary variable is unset, empty or whitespace.
        /// </summary>
        protected NativePlotBase(string dllName, string envVarDirPrimary, string envVarDirFallback = null)
        {
            _dllName = dllName;
            _envVarDirPrimary = envVarDirPrimary;
            _envVarDirFallback = envVarDirFallback;
        }

        protected void EnsureLoaded()
        {
            if (_loaded) return;

            if (!_loadAttempted)
                TryLoadNativeLibrary();

            // Reached both right after a fresh failed search and on every later call after that
            // failure.
            if (!_loaded)
            {
                string attempts = string.Join(Environment.NewLine, _attemptLog);
                string msg =
                    "네이티브 라이브러리 로드 실패: " + _dllName + ".dll" + "\n" +
                    "시도 경로:" + "\n" +
                    attempts + "\n" +
                    "OS 기본 검색 실패: " + _dllName + ".dll" + "\n" +
                    "환경변수 " + _envVarDirPrimary + " (또는 " + _envVarDirFallback + ") 를 확인하세요.";
                throw new DllNotFoundException(msg);
            }
        }

        private void TryLoadNativeLibrary()
        {
            if (_loadAttempted) return;
            _loadAttempted = true;

            // For example, "foo" becomes "foo.dll", while "Foo.DLL" is kept as is.
            string dllFileName = _dllName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                ? _dllName
                : (_dllName + ".dll");

            try
            {
                // 프로세스 내에서 이미 로드되어 있으면 성공
                var hLoaded = GetModuleHandle(dllFileName);
                // GetModuleHandle matches by file name, so a same-named DLL already mapped from
                // any folder counts as success and no paths are probed.
                if (hLoaded != IntPtr.Zero)
                {
                    _loaded = true;
                    _loadedPath = "(already loaded in process)";
                    _attemptLog.Add("Found already loaded: " + dllFileName);
                    return;
                }
            }
            catch
            {
                // GetModuleHandle 실패는 로직 진행에 영향 없음
            }

            // For example, a 64-bit process probes "x64" subfolders and runtimes\win-x64\native.
            string arch = Environment.Is64BitProcess ? "x64" : "x86";

            // Stays null when reading the assembly location throws; the later null-or-empty check
            // then drops every assembly-relative candidate.
            string baseDir = null;
            try
            {
                // 어셈블리 로컬이 Assembly 경로가 외부/섀도 복사 시 빈 문자열일 수 있음 -> try-catch
                baseDir = Path.GetDirectoryName(typeof(NativePlotBase).Assembly.Location);
            }
            catch
            {
                // ignore
            }

            // 환경변수 경로 우선
            string envDir = Environment.GetEnvironmentVariable(_envVarDirPrimary);
            if (string.IsNullOrWhiteSpace(envDir) && !string.IsNullOrEmpty(_envVarDirFallback))
                envDir = Environment.GetEnvironmentVariable(_envVarDirFallback);

            // 후보 나열
            var candidates = new List<string>();

            // Environment-variable folders are listed first, so they win over copies next to the
            // assembly. The full order is: env root, env\arch, base, base\arch, base\native,
            // base\native\arch, base\runtimes\win-arch\native.
            if (!string.IsNullOrWhiteSpace(envDir))
            {
                candidates.Add(Path.Combine(envDir, dllFileName));
                candidates.Add(Path.Combine(envDir, arch, dllFileName));
            }

            if (!string.IsNullOrEmpty(baseDir))
            {
                candidates.Add(Path.Combine(baseDir, dllFileName));
                candidates.Add(Path.Combine(baseDir, arch, dllFileName));
                candidates.Add(Path.Combine(baseDir, "native", dllFileName));
                candidates.Add(Path.Combine(baseDir, "native", arch, dllFileName));
                candidates.Add(Path.Combine(baseDir, "runtimes", "win-" + arch, "native", dllFileName));
            }

            // 중복 제거
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each path is compared case-insensitively after GetFullPath, so an env folder that
            // equals the assembly folder is probed once. If GetFullPath throws, the raw path is
            // used instead.
            foreach (var c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                string normalized = c;
                try { normalized = Path.GetFullPath(c); } catch { /* ignore */ }

                if (!unique.Add(normalized)) continue;

                // Every unique path is logged as existing or missing before any load, so the log
                // can show files that were present but still failed to load.
                _attemptLog.Add(normalized + (File.Exists(normalized) ? " (exists)" : " (missing)"));
                if (!File.Exists(normalized)) continue;

                // Registers the candidate's folder for dependency lookup before loading it.
                TryEnableDllDirSafe(Path.GetDirectoryName(normalized));

                IntPtr h = IntPtr.Zero;
                try
                {
                    h = LoadLibraryEx(
                        normalized,
                        IntPtr.Zero,
                        LOAD_LIBRARY_SEARCH_DEFAULT_DIRS | LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR);
                }
                catch
                {
                    // ignore and try fallback below
                }

                // When LoadLibraryEx returns zero, plain LoadLibrary is tried with the same full
                // path.
                if (h == IntPtr.Zero)
                {
                    try
                    {
                        h = LoadLibrary(normalized);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                if (h != IntPtr.Zero)
                {
                    _loaded = true;
                    _loadedPath = normalized;
                    return;
                }

                // Reads the code left by the most recent kernel32 call made with SetLastError,
                // normally the LoadLibrary fallback.
                int err = Marshal.GetLastWin32Error();
                _attemptLog.Add("  -> LoadLibrary/Ex 실패 Win32Error=" + err);
            }

            // Reached only when no candidate loaded. A bare file name uses the process's current
            // search order, which earlier TryEnableDllDirSafe calls may have changed.
            IntPtr hDefault = IntPtr.Zero;
            try { hDefault = LoadLibrary(dllFileName); } catch { /* ignore */ }
            if (hDefault != IntPtr.Zero)
            {
                _loaded = true;
                _loadedPath = dllFileName + " (OS default search)";
                return;
            }
            _attemptLog.Add("OS 기본 검색 실패: " + dllFileName);
        }

        /// <summary>
        /// Useful after a success as well, since the log still lists every path probed.
        /// </summary>
        public string GetLoadStatusSummaryInternal()
        {
            return
                "Loaded=" + _loaded +
                "\nLoadedPath=" + (_loadedPath ?? "(none)") +
                "\nTried:\n" + string.Join(Environment.NewLine, _attemptLog);
        }
        // DLL 검색 경로 등록 (실패 시 SetDllDirectory 폴백)
        private static void TryEnableDllDirSafe(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            try
            {
                // SetDefaultDllDirectories changes the search for later loads in the whole
                // process. When it succeeds, the folder is added with AddDllDirectory. Otherwise
                // SetDllDirectory replaces the single extra search folder with this one.
                if (!SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS))
                {
                    // 2012 R2 미만 등으로 실패하면 폴백
                    SetDllDirectory(dir);
                    return;
                }
                AddDllDirectory(dir);
            }
            catch
            {
                try { SetDllDirectory(dir); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Forces loading, throwing DllNotFoundException when the search fails.
        /// </summary>
        protected void Touch()
        {
            EnsureLoaded();
        }

        // --- string marshalling helpers ---

        protected static IntPtr AllocUtf8String(string value)
        {
            // Null becomes empty, so the buffer always holds at least the terminator. For example,
            // "é" gives two UTF-8 bytes plus the zero, three bytes in all. Free the result with
            // Marshal.FreeHGlobal.
            string text = value ?? string.Empty;
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            return ptr;
        }

        protected static string ReadUtf8StringFromPtr(IntPtr ptr, int maxBytes)
        {
            if (ptr == IntPtr.Zero || maxBytes <= 0) return string.Empty;

            // Scans at most maxBytes for a zero. If none is found, exactly maxBytes bytes are
            // decoded, and a multi-byte character split at that limit becomes a replacement
            // character.
            int len = 0;
            while (len < maxBytes)
            {
                byte b = Marshal.ReadByte(ptr, len);
                if (b == 0) break;
                len++;
            }
            if (len == 0) return string.Empty;

            byte[] buf = new byte[len];
            Marshal.Copy(ptr, buf, 0, len);
            return Encoding.UTF8.GetString(buf);
        }

        protected static IntPtr AllocUtf8StringPointerArray(string[] names, int count, out IntPtr[] namePtrs)
        {
            // The size follows count, not names.Length. Entries missing because names is null or
            // too short become empty strings; for example, count 3 with two names makes the third
            // pointer a lone zero byte.
            namePtrs = new IntPtr[count];
            IntPtr arrayPtr = Marshal.AllocHGlobal(IntPtr.Size * count);

            for (int i = 0; i < count; ++i)
            {
                IntPtr p = AllocUtf8String(names != null && i < names.Length ? names[i] : string.Empty);
                namePtrs[i] = p;
                Marshal.WriteIntPtr(arrayPtr, i * IntPtr.Size, p);
            }

            return arrayPtr;
        }

        protected static void FreeUtf8StringPointerArray(IntPtr arrayPtr, IntPtr[] namePtrs)
        {
            // Frees each string first, skipping zero entries, then the array. Exceptions are
            // swallowed so that the array free is still attempted.
            try
            {
                if (namePtrs != null)
                {
                    for (int i = 0; i < namePtrs.Length; ++i)
                    {
                        if (namePtrs[i] != IntPtr.Zero) Marshal.FreeHGlobal(namePtrs[i]);
                    }
                }
            }
            catch { /* ignore */ }

            try
            {
                if (arrayPtr != IntPtr.Zero) Marshal.FreeHGlobal(arrayPtr);
            }
            catch { /* ignore */ }
        }
    }
}
