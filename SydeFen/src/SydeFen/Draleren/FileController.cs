/*
 * Buffers incoming channel samples in memory and appends them on a background thread to files of
 * fixed 16-byte records, one file per local day and schema version under a switchable data root.
 * AddSample stamps each row with the current schema version under _sync. FlushLoop swaps the
 * buffer out on a timer or size trigger, and FlushBatch appends each group of rows under the write
 * lock and then refreshes a per-file block index kept on disk and in memory. Range queries take
 * the read lock and use that index to skip blocks, falling back to a linear scan. Application
 * state lives in XML files beside the data files, and engine errors trigger a ten-second backoff.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SydeFen.Draleren
{
    /// <summary>
    /// 디스크 저장소 컨트롤 + 샘플 버퍼/디스패치 기능을 제공
    /// </summary>
    internal sealed class FileController : IDisposable
    {
        /// <summary>
        /// Lazy runs the private constructor once, on the first read of Instance, so the data root,
        /// schema version, flush thread and ProcessExit hook are all set up at that moment and not
        /// at type load; the default Lazy mode lets concurrent first callers share one instance.
        /// </summary>
        private static readonly Lazy<FileController> _inst =
            new Lazy<FileController>(() => new FileController());
        public static FileController Instance => _inst.Value;

        // Cached DB path
        private string _dbPath;

        // Persistent data root folder
        private string _dataRootPath;
        // Global DB schema version (persisted to disk; must survive across Date changes)
        private string _schemaVersionPath;
        /// <summary>
        /// Together with the data root, this date and the version below form the key that names the
        /// file new samples are written to; both are changed only under _sync and mirrored to the
        /// schema file as "yyyyMMdd|version".
        /// </summary>
        private DateTime _dbSchemaVersionDate;
        private int _dbSchemaVersion;

        // Dedicated lightweight flush worker (no Task/TP needed)
        private readonly Thread _flushThread;

        // Error/backoff state to avoid flooding log on repeated engine errors
        private long _retryAfterUtcTicks;
        /// <summary>
        /// UTC ticks of the most recent AddSample call, written with Interlocked.Exchange and read
        /// with Interlocked.Read so the 64-bit value is not torn; zero means no sample has been
        /// added since start.
        /// </summary>
        private long _lastSampleAddedUtcTicks;

        // Set on shutdown for deterministic shutdown ordering
        private volatile bool _processExiting;

        // Binary record / scan index layout
        private const int BinarySampleRecordSize = 16;
        /// <summary>
        /// Every .idx file starts with this value and the version below; TryLoadScanIndex rejects a
        /// file whose header differs, and the index is then rebuilt from the data file.
        /// </summary>
        private const int ScanIndexMagic = 1480870193;
        private const int ScanIndexVersion = 1;
        /// <summary>
        /// One index block covers up to 4096 consecutive records, which is 4096 * 16 = 65536 bytes
        /// of data file; query and build buffers start at that size.
        /// </summary>
        private const int ScanIndexBlockRecords = 4096;

        // ---------------------------------------------------------------
        // Binary storage
        // - Record[16]: ChannelId[4] + EpochMs[8] + Value[4]
        // - Legacy format: samples.bin under data root
        // - Day format: yyyyMM\dd\samples_yyyyMMdd_NNNNN.bin (schema version suffix)
        // - DB paths come from _dbPath (legacy) or GetDbPathForDate().
        // ---------------------------------------------------------------
        private bool _enabled = true;               // master switch

        // Logging infrastructure: static and initialized on demand
        private static volatile bool _logWorkerStarted = false;
        /// <summary>
        /// The log queue, thread, writer and flags are static, so all log lines share one file and
        /// one writer thread; _logInitLock serialises the first start in EnsureLogWorkerStarted.
        /// </summary>
        private static volatile bool _logRunning = false;
        private static Thread _logThread;
        private static AutoResetEvent _logSignal = new AutoResetEvent(false);
        private static readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        private static string _logPath;
        private static StreamWriter _logWriter;
        private static readonly object _logInitLock = new object();

        // Checked once at app start
        public static string[] GetMissingRequirements()
        {
            // No external DB client library checks required for binary storage.
            return new string[0];
        }

        // Buffers
        private readonly object _sync = new object();
        /// <summary>
        /// FlushLoop replaces this list instead of clearing it, so the drained list can be written
        /// to disk outside _sync while AddSample keeps filling a fresh one; every read or swap
        /// happens under _sync.
        /// </summary>
        private List<SampleRow> _buffer = new List<SampleRow>(1024);
        // signals the flush worker
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        /// <summary>
        /// Cleared by SafeShutdown; FlushLoop checks it after each wake-up and then runs its final
        /// drain.
        /// </summary>
        private volatile bool _running = true;

        // Tuned for responsiveness with minimal CPU
        private readonly int _flushIntervalMs = 500;  // periodic flush cadence (500 ms)
        /// <summary>
        /// AddSample signals the worker as soon as the buffer holds 500 rows, so a burst is written
        /// before the 500 ms timer expires.
        /// </summary>
        private readonly int _batchThreshold = 500;   // flush early if the buffer grows

        // Concurrency control around disk access
        private readonly ReaderWriterLockSlim _rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Guards only _scanIndexCache, so index lookups never wait on _sync; SetDataRootPath is
        /// the one place that holds both, and it takes _sync first.
        /// </summary>
        private readonly object _scanIndexSync = new object();
        /// <summary>
        /// Keyed by data file path, ignoring case; an entry is used only while its stored length
        /// and last-write ticks equal the file's current values.
        /// </summary>
        private readonly Dictionary<string, FileScanIndex> _scanIndexCache = new Dictionary<string, FileScanIndex>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The last file name AddSample announced in the log; empty means the next sample logs a
        /// "first-sample" selection.
        /// </summary>
        private string _lastLoggedDbPath = string.Empty;

        /// <summary>
        /// The order matters: the schema file path depends on the root,
        /// ResetSchemaVersionIfStorageEmpty must overwrite what LoadDbSchemaVersion read, and
        /// GetDbPathForDate needs both the root and the final version before _dbPath is set.
        /// </summary>
        private FileController()
        {
            // 저장소 루트(로컬/클러스터) 확정
            _dataRootPath = ResolveDataRootPath();
            // A creation failure is swallowed here; later file operations then throw and are
            // handled by their own catch blocks.
            try { if (!Directory.Exists(_dataRootPath)) Directory.CreateDirectory(_dataRootPath); } catch { }
            _schemaVersionPath = Path.Combine(_dataRootPath, "config", "db.schema.version.txt");
            _dbSchemaVersion = LoadDbSchemaVersion(out _dbSchemaVersionDate);
            ResetSchemaVersionIfStorageEmpty();
            // If building the day path throws, the cached path falls back to samples.bin directly
            // under the root.
            try { _dbPath = GetDbPathForDate(DateTime.Now.Date); }
            catch { _dbPath = Path.Combine(_dataRootPath, "samples.bin"); }

            // VerifyClientLibraries leaves _enabled true, so the branch below starts the real
            // flush worker.
            VerifyClientLibraries();

            if (_enabled)
            {
                // Start a lightweight dedicated worker thread
                _flushThread = new Thread(FlushLoop)
                {
                    IsBackground = true,
                    Name = "FirebirdStorageFlush",
                    Priority = ThreadPriority.BelowNormal
                };
                // The worker is a background thread, so it does not keep the process alive by
                // itself; SafeShutdown joins it to let the final drain finish.
                _flushThread.Start();
            }
            else
            {
                // still create an idle thread so Dispose logic works
                _flushThread = new Thread(() => { }) { IsBackground = true };
            }
            try
            {
                // At process exit SafeShutdown wakes the flush worker and waits up to two seconds
                // for it to write what is still buffered.
                AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                {
                    SafeShutdown();
                };
            }
            catch { }
            // logging path is initialized lazily when first Log call runs
        }

        // ---- External target root folder hook ----
        /// <summary>
        /// Switch persistent storage root folder without restart.
        /// Keeps the FileController instance alive.
        /// </summary>
        public void SetDataRootPath(string dataRootPath)
        {
            try
            {
                // Null, empty or whitespace input is ignored, and the comparison below ignores
                // case, so the same folder written with other casing leaves all state untouched.
                string next = (dataRootPath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(next)) return;

                // Holding _sync keeps AddSample from stamping rows and
                // NotifyRecordingSchemaChanged from bumping the version while the root and version
                // change together.
                lock (_sync)
                {
                    if (string.Equals(_dataRootPath ?? string.Empty, next, StringComparison.OrdinalIgnoreCase))
                        return;

                    _dataRootPath = next;
                    try { if (!Directory.Exists(_dataRootPath)) Directory.CreateDirectory(_dataRootPath); } catch { }
                    _schemaVersionPath = Path.Combine(_dataRootPath, "config", "db.schema.version.txt");
                    // The version is reloaded from the new root's own schema file; rows already
                    // buffered keep their stamped version, but FlushBatch resolves their file
                    // under the new root.
                    _dbSchemaVersion = LoadDbSchemaVersion(out _dbSchemaVersionDate);
                    ResetSchemaVersionIfStorageEmpty();

                    try { _dbPath = GetDbPathForDate(DateTime.Now.Date); }
                    catch { _dbPath = Path.Combine(_dataRootPath, "samples.bin"); }

                    // The next AddSample logs as a first selection, and the index cache is emptied
                    // so it only ever holds entries looked up after the switch.
                    _lastLoggedDbPath = string.Empty;
                    lock (_scanIndexSync)
                    {
                        _scanIndexCache.Clear();
                    }
                }

                try
                {
                    // Logged outside _sync; a logging failure cannot undo the switch.
                    Log($"[HistoryRoot] Data root switched to '{_dataRootPath}'");
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// The root counts as empty when no file matching samples*.bin exists anywhere below it,
        /// which covers both the legacy samples.bin and the per-day files; a failed directory scan
        /// also counts as empty. In that case the version is forced to 1, dated today, and saved,
        /// so a fresh root starts with the _00001 file.
        /// </summary>
        private void ResetSchemaVersionIfStorageEmpty()
        {
            try
            {
                bool hasAnyRecord = false;
                if (!string.IsNullOrWhiteSpace(_dataRootPath) && Directory.Exists(_dataRootPath))
                {
                    try
                    {
                        // AllDirectories walks the whole tree under the root, so this check costs
                        // more as day folders accumulate.
                        var files = Directory.GetFiles(_dataRootPath, "samples*.bin", SearchOption.AllDirectories);
                        hasAnyRecord = files != null && files.Length > 0;
                    }
                    catch
                    {
                        hasAnyRecord = false;
                    }
                }

                if (!hasAnyRecord)
                {
                    _dbSchemaVersionDate = DateTime.Now.Date;
                    _dbSchemaVersion = 1;
                    SaveDbSchemaVersion(_dbSchemaVersionDate, _dbSchemaVersion);
                }
            }
            catch { }
        }

        // Resolve base data root path from DataFolder.XML (Local/Cluster) with temp fallback
        private string ResolveDataRootPath()
        {
            // Reads LocalApplicationData\SydeFen\config\DataFolder.XML and uses the trimmed text
            // of the root's Path child; a missing file, a blank or absent element, or an XML error
            // all return the fixed fallback folder.
            try
            {
                var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dataFolderXml = Path.Combine(baseDir, "SydeFen", "config", "DataFolder.XML");
                if (File.Exists(dataFolderXml))
                {
                    var doc = XDocument.Load(dataFolderXml);
                    var p = doc.Root?.Element("Path")?.Value;
                    if (!string.IsNullOrWhiteSpace(p))
                        return p.Trim();
                }
                return @"C:\Temp\DefaultProject"; // fallback shared default
            }
            catch { return @"C:\Temp\DefaultProject"; }
        }

        /// <summary>
        /// Rounds seconds to whole milliseconds, converts through DateTimeOffset to local time and
        /// keeps the date part, so the same instant can fall on a different local day in another
        /// time zone; out-of-range input makes FromUnixTimeMilliseconds throw and today is
        /// returned.
        /// </summary>
        private static DateTime EpochSecToLocalDate(double epochSec)
        {
            try
            {
                long ms = (long)Math.Round(epochSec * 1000.0);
                return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.Date;
            }
            catch { return DateTime.Now.Date; }
        }

        /// <summary>
        /// NaN and infinities become 0; other values round to the nearest millisecond, so 12.3456 s
        /// becomes 12346 ms. FlushBatch and the index code use this same conversion, so stored and
        /// indexed timestamps agree.
        /// </summary>
        private static long SecToEpochMs(double sec)
        {
            try
            {
                if (double.IsNaN(sec) || double.IsInfinity(sec)) return 0L;
                return (long)Math.Round(sec * 1000.0);
            }
            catch { return 0L; }
        }

        /// <summary>
        /// Inverse of SecToEpochMs at millisecond resolution: 12346 ms gives 12.346 s.
        /// </summary>
        private static double EpochMsToSec(long ms)
        {
            try { return ms / 1000.0; }
            catch { return 0.0; }
        }

        /// <summary>
        /// Uses the current in-memory schema version; callers that need a day rollover applied
        /// first call EnsureSchemaVersionForDate before this.
        /// </summary>
        private string GetDbPathForDate(DateTime localDate)
        {
            return GetDbPathForDate(localDate, _dbSchemaVersion);
        }

        /// <summary>
        /// Builds root\yyyyMM\dd\samples_yyyyMMdd_NNNNN.bin, with the version zero-padded to five
        /// digits, so version 3 gives a name ending _00003.bin; negative versions are written as
        /// _00000.
        /// </summary>
        private string GetDbPathForDate(DateTime localDate, int schemaVersion)
        {
            var monthDir = Path.Combine(_dataRootPath, localDate.ToString("yyyyMM"));
            var dayDir = Path.Combine(monthDir, localDate.ToString("dd"));
            if (schemaVersion < 0) schemaVersion = 0;
            return Path.Combine(dayDir, "samples_" + localDate.ToString("yyyyMMdd") + "_" + schemaVersion.ToString("D5") + ".bin");
        }

        /// <summary>
        /// Accepts "yyyyMMdd|N" with N at least 1: for today's date it returns N, for any other
        /// date it returns 1 but still reports the stored date through schemaDate, so the next
        /// EnsureSchemaVersionForDate sees a different day and logs a rollover. A bare integer of
        /// at least 1 is read as a version dated today; a missing file or any other content gives 1
        /// dated today. The config folder is created as a side effect.
        /// </summary>
        private int LoadDbSchemaVersion(out DateTime schemaDate)
        {
            schemaDate = DateTime.Now.Date;
            const int defaultVersion = 1;
            try
            {
                var dir = Path.GetDirectoryName(_schemaVersionPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                if (!File.Exists(_schemaVersionPath)) return defaultVersion;

                string txt = File.ReadAllText(_schemaVersionPath).Trim();
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    var parts = txt.Split('|');
                    if (parts.Length == 2)
                    {
                        if (DateTime.TryParseExact(parts[0], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate) &&
                            int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedVersion) &&
                            parsedVersion >= 1)
                        {
                            schemaDate = parsedDate.Date;
                            // Schema 파일의 날짜가 오늘 이전이면 새로운 날짜이므로 버전 1로 시작
                            if (schemaDate == DateTime.Now.Date)
                                return parsedVersion;
                            else
                                return defaultVersion;  // 새로운 날짜는 버전 1부터 시작
                        }
                    }

                    // 하위 호환: 날짜 정보 없이 저장된 오래된 포맷
                    if (int.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out int legacyVersion) &&
                        legacyVersion >= 1)
                    {
                        schemaDate = DateTime.Now.Date;
                        return legacyVersion;
                    }
                }
            }
            catch { }

            return defaultVersion;
        }

        /// <summary>
        /// Versions below 1 are stored as 1, and the whole file is rewritten each time; write
        /// errors are swallowed, leaving the in-memory version in place.
        /// </summary>
        private void SaveDbSchemaVersion(DateTime schemaDate, int version)
        {
            try
            {
                var dir = Path.GetDirectoryName(_schemaVersionPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                int v = Math.Max(1, version);
                var date = schemaDate.Date;
                File.WriteAllText(_schemaVersionPath, date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|" + v.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>
        /// Runs at the start of AddSample, CheckConnection, GetCurrentRecordingDbFileName and
        /// NotifyRecordingSchemaChanged. When the stored date differs from the given day, the
        /// version restarts at 1 for that day and is saved; doing this under _sync means concurrent
        /// callers around midnight roll over only once.
        /// </summary>
        private void EnsureSchemaVersionForDate(DateTime localDate)
        {
            DateTime d = localDate.Date;
            lock (_sync)
            {
                if (_dbSchemaVersionDate != d)
                {
                    DateTime prevDate = _dbSchemaVersionDate;
                    int prevVersion = _dbSchemaVersion;
                    _dbSchemaVersionDate = d;
                    _dbSchemaVersion = 1;
                    SaveDbSchemaVersion(_dbSchemaVersionDate, _dbSchemaVersion);

                    try
                    {
                        // The previous file name is rebuilt only for the log line; a version below
                        // 1 is shown as 1.
                        string fromDbPath = GetDbPathForDate(prevDate, Math.Max(1, prevVersion));
                        string toDbPath = GetDbPathForDate(_dbSchemaVersionDate, _dbSchemaVersion);
                        Log($"[HistoryRollOver] DB switched (Date changed): '{Path.GetFileName(fromDbPath)}' -> '{Path.GetFileName(toDbPath)}' (reason=date, from={prevDate:yyyy-MM-dd}, to={_dbSchemaVersionDate:yyyy-MM-dd})");
                    }
                    catch { }
                }
                else if (_dbSchemaVersion < 1)
                {
                    // Repairs an in-memory version below 1 for the same day and persists the
                    // repair.
                    _dbSchemaVersion = 1;
                    SaveDbSchemaVersion(_dbSchemaVersionDate, _dbSchemaVersion);
                }
            }
        }

        /// <summary>
        /// Both public notifications funnel into NotifyRecordingSchemaChanged, differing only in
        /// the reason written to the log.
        /// </summary>
        public void NotifyChannelAddressChanged()
        {
            NotifyRecordingSchemaChanged("channel-address");
        }

        public void NotifyRecordingChannelSetChanged()
        {
            NotifyRecordingSchemaChanged("recording-channel-set");
        }

        /// <summary>
        /// Bumps the version only if the current day already has data in the current version: a
        /// buffered row stamped with it, or at least one record in its file. For example, at
        /// version 2 with nothing buffered and no _00002 file the call does nothing; with one
        /// record in _00002 the version becomes 3, is saved, and later samples are stamped 3 and go
        /// to _00003.
        /// </summary>
        private void NotifyRecordingSchemaChanged(string reason)
        {
            if (_processExiting) return;
            EnsureSchemaVersionForDate(DateTime.Now.Date);
            int updatedVersion;

            // Only roll schema version when there is active recording in the current date DB.
            // If nothing has been recorded yet, keep the current schema version.
            try
            {
                int currentVersion;
                bool hasBufferedInCurrentSchema;
                lock (_sync)
                {
                    currentVersion = _dbSchemaVersion;
                    hasBufferedInCurrentSchema = false;
                    try
                    {
                        if (_buffer != null)
                        {
                            for (int i = 0; i < _buffer.Count; i++)
                            {
                                if (_buffer[i].SchemaVersion == currentVersion)
                                {
                                    hasBufferedInCurrentSchema = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                        hasBufferedInCurrentSchema = false;
                    }
                }

                if (!hasBufferedInCurrentSchema)
                {
                    // Reached only when no buffered row carries the current version; the check
                    // then falls back to the file on disk.
                    string currentDbPath = GetDbPathForDate(DateTime.Now.Date, currentVersion);
                    if (!HasAnySampleInDb(currentDbPath))
                        return;
                }
            }
            catch { }

            lock (_sync)
            {
                // The bump uses the live field rather than currentVersion, in its own lock
                // section, and stays at least 1.
                _dbSchemaVersion = Math.Max(1, _dbSchemaVersion + 1);
                updatedVersion = _dbSchemaVersion;
                SaveDbSchemaVersion(_dbSchemaVersionDate, _dbSchemaVersion);
            }

            try
            {
                Log($"DB schema version changed: {updatedVersion} (reason={reason ?? string.Empty})");
            }
            catch { }
        }

        /// <summary>
        /// Active means the last AddSample was within Math.Max(2000, 500 * 2) = 2000 ms: a sample
        /// 1.5 s ago counts, one 2.5 s ago does not.
        /// </summary>
        private bool IsRecordingNow()
        {
            try
            {
                long lastAdd = Interlocked.Read(ref _lastSampleAddedUtcTicks);
                if (lastAdd <= 0) return false;
                int windowMs = Math.Max(2000, _flushIntervalMs * 2);
                long windowTicks = TimeSpan.FromMilliseconds(windowMs).Ticks;
                return (DateTime.UtcNow.Ticks - lastAdd) <= windowTicks;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only the first record is read: the loop body returns on its first pass, so any file of
        /// at least 16 bytes gives true. A missing file, or one shorter than one record, gives
        /// false.
        /// </summary>
        private bool HasAnySampleInDb(string dbPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dbPath)) return false;
                if (!File.Exists(dbPath)) return false;

                using (var fs = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var br = new BinaryReader(fs))
                {
                    while (fs.Position + BinarySampleRecordSize <= fs.Length)
                    {
                        br.ReadInt32(); // channelId
                        br.ReadInt64(); // epochMs
                        br.ReadSingle(); // value
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return true; // on unknown state, avoid breaking active logic
            }
        }

        /// <summary>
        /// Returns only the file name, not the full path, after applying any pending day rollover;
        /// an error gives an empty string.
        /// </summary>
        public string GetCurrentRecordingDbFileName()
        {
            try
            {
                EnsureSchemaVersionForDate(DateTime.Now.Date);
                string dbPath = GetDbPathForDate(DateTime.Now.Date);
                return Path.GetFileName(dbPath);
            }
            catch
            {
                return string.Empty;
            }
        }

        public bool IsRecordingActive()
        {
            try
            {
                return IsRecordingNow();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists the files that can hold samples between t0 and t1 by local date, swapping reversed
        /// bounds first. For each day the order is: the unsuffixed file in the day folder, the
        /// unsuffixed file in the month folder, suffixed files in the day folder, then suffixed
        /// files in the month folder. An error stops the walk and returns what was found so far.
        /// </summary>
        private List<string> GetDbPathsForRange(double t0, double t1)
        {
            var list = new List<string>();
            try
            {
                if (t1 < t0) { var tmp = t0; t0 = t1; t1 = tmp; }
                DateTime d0 = EpochSecToLocalDate(t0);
                DateTime d1 = EpochSecToLocalDate(t1);
                for (DateTime d = d0; d <= d1; d = d.AddDays(1))
                {
                    var monthDir = Path.Combine(_dataRootPath, d.ToString("yyyyMM"));
                    // A day whose month folder is missing adds nothing, since its day folder sits
                    // inside the month folder.
                    if (!Directory.Exists(monthDir)) continue;

                    var dayDir = Path.Combine(monthDir, d.ToString("dd"));
                    string ymd = "samples_" + d.ToString("yyyyMMdd");

                    // Per-day set that stops a path from being added twice when patterns overlap.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // day folder canonical path (no suffix)
                    string dayPlain = Path.Combine(dayDir, ymd + ".bin");
                    if (File.Exists(dayPlain) && seen.Add(dayPlain)) list.Add(dayPlain);

                    // legacy month folder path
                    string monthPlain = Path.Combine(monthDir, ymd + ".bin");
                    if (File.Exists(monthPlain) && seen.Add(monthPlain)) list.Add(monthPlain);

                    // known range query candidates (order: day suffixed, month suffixed)
                    string[] dayConflicts;
                    try
                    {
                        dayConflicts = Directory.Exists(dayDir)
                            ? Directory.GetFiles(dayDir, ymd + "_*.bin")
                            : new string[0];
                    }
                    catch
                    {
                        dayConflicts = new string[0];
                    }

                    string[] legacyConflicts;
                    try
                    {
                        legacyConflicts = Directory.GetFiles(monthDir, ymd + "_*.bin");
                    }
                    catch
                    {
                        legacyConflicts = new string[0];
                    }

                    // The five-digit zero padding makes ordinal name order match version order, so
                    // _00002 comes before _00010.
                    Array.Sort(dayConflicts, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < dayConflicts.Length; i++)
                    {
                        string p = dayConflicts[i];
                        if (seen.Add(p)) list.Add(p);
                    }

                    Array.Sort(legacyConflicts, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < legacyConflicts.Length; i++)
                    {
                        string p = legacyConflicts[i];
                        if (seen.Add(p)) list.Add(p);
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Reports disabled or backoff without touching disk; otherwise applies the rollover,
        /// creates today's folder and opens the current file with OpenOrCreate, which leaves an
        /// empty file behind if none existed. Success shows only that the file can be opened for
        /// read and write; an engine-shutdown error also starts a ten-second backoff.
        /// </summary>
        public bool CheckConnection(out string errorMessage)
        {
            errorMessage = null;
            if (!_enabled) { errorMessage = "Binary storage is disabled."; return false; }
            if (InBackoff()) { errorMessage = "최근 저장소 오류로 재시도 대기 중입니다."; return false; }
            try
            {
                EnsureSchemaVersionForDate(DateTime.Now.Date);
                string dbPath = GetDbPathForDate(DateTime.Now.Date);
                string dir = Path.GetDirectoryName(dbPath);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                using (var fs = new FileStream(dbPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                if (IsEngineShutdown(ex)) BackoffSeconds(10);
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Both branches leave _enabled true.
        /// </summary>
        private void VerifyClientLibraries()
        {
            // Binary file storage has no optional provider detection requirement.
            try
            {
                _enabled = true;
            }
            catch
            {
                _enabled = true;
            }
        }

        // Public API: buffered enqueue only (no DB caches or writes here)
        public void AddSample(int channelId, double epochSec, float value)
        {
            // The file for a sample is not chosen here: FlushBatch later derives it from the
            // sample's own epochSec and the version stamped below, so a sample timed yesterday but
            // added today at version 1 is written to yesterday's _00001 file. The log block only
            // reports when today's target file name changes.
            if (!_enabled) return;
            try
            {
                EnsureSchemaVersionForDate(DateTime.Now.Date);
                try
                {
                    string dbPath = GetDbPathForDate(DateTime.Now.Date);
                    // _lastLoggedDbPath is read and written outside any lock, so concurrent
                    // callers can log the same switch twice.
                    if (!string.Equals(_lastLoggedDbPath ?? string.Empty, dbPath ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    {
                        string prev = _lastLoggedDbPath;
                        _lastLoggedDbPath = dbPath;
                        if (string.IsNullOrWhiteSpace(prev))
                            Log($"[HistoryRollOver] DB selected for recording: '{Path.GetFileName(dbPath)}' (reason=first-sample)");
                        else
                            Log($"[HistoryRollOver] DB switched for recording: '{Path.GetFileName(prev)}' -> '{Path.GetFileName(dbPath)}' (reason=date-or-schema)");
                    }
                }
                catch { }
                // Recorded before buffering; IsRecordingNow measures its two-second window from
                // this value.
                Interlocked.Exchange(ref _lastSampleAddedUtcTicks, DateTime.UtcNow.Ticks);
                lock (_sync)
                {
                    // Each row keeps the version current when it was buffered, even if
                    // NotifyRecordingSchemaChanged bumps it before the flush; that bump also scans
                    // these stamps to see whether the current version already holds data.
                    _buffer.Add(new SampleRow { ChannelId = channelId, EpochSec = epochSec, Value = value, SchemaVersion = _dbSchemaVersion });
                    // flush soon if batch grows
                    if (_buffer.Count >= _batchThreshold) _signal.Set();
                }
            }
            catch { }
        }

        // ---- Range query / stats support ----
        public struct Sample
        {
            /// <summary>
            /// T is seconds since the Unix epoch at millisecond resolution, as restored from the
            /// stored epoch milliseconds; V is the stored float.
            /// </summary>
            public double T;
            public float V;
        }

        /// <summary>
        /// Buffered form of one sample, carrying the schema version that decides which versioned
        /// file it goes to.
        /// </summary>
        private struct SampleRow
        {
            public int ChannelId;
            public double EpochSec;
            public float Value;
            public int SchemaVersion;
        }

        /// <summary>
        /// Block index for one data file, valid only while the file's length and last-write time
        /// equal the two stamps; blocks are in file order.
        /// </summary>
        private sealed class FileScanIndex
        {
            public long FileLength;
            public long LastWriteUtcTicks;
            public List<ScanIndexBlock> Blocks = new List<ScanIndexBlock>();
        }

        /// <summary>
        /// Offset is the byte position of the block's first record. MinTsMs and MaxTsMs bound its
        /// timestamps in epoch milliseconds. The mask bit for channel id k is bit k-1 of
        /// ChannelMaskLo for ids 1 to 64, and bit k-65 of ChannelMaskHi for ids 65 to 128.
        /// </summary>
        private sealed class ScanIndexBlock
        {
            public long Offset;
            public int RecordCount;
            public long MinTsMs;
            public long MaxTsMs;
            public ulong ChannelMaskLo;
            public ulong ChannelMaskHi;
        }

        /// <summary>
        /// The index sits beside its data file with ".idx" appended to the full name, so
        /// PurgeOlderThanAsync's samples_*.bin pattern does not pick it up.
        /// </summary>
        private static string GetScanIndexPath(string dbPath) => (dbPath ?? string.Empty) + ".idx";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void SetChannelMaskBit(int channelId, ref ulong lo, ref ulong hi)
        {
            // Subtracting 1 and casting to uint maps id 1 to bit 0, so id 70 sets bit 5 of hi; id
            // 0 or a negative id wraps to a huge value and, like ids above 128, sets no bit.
            uint bit = unchecked((uint)(channelId - 1));
            if (bit < 64u)
            {
                lo |= (1UL << (int)bit);
            }
            else if (bit < 128u)
            {
                hi |= (1UL << (int)(bit - 64));
            }
        }

        /// <summary>
        /// True when the block and the request share at least one channel bit; it cannot see ids
        /// above 128, which QuerySamplesBlock handles separately.
        /// </summary>
        private static bool HasAnyRequestedChannel(ulong blockLo, ulong blockHi, ulong reqLo, ulong reqHi)
        {
            return ((blockLo & reqLo) != 0UL) || ((blockHi & reqHi) != 0UL);
        }

        /// <summary>
        /// Uses the same rounding FlushBatch applies when writing, so incrementally built bounds
        /// match the timestamps actually stored.
        /// </summary>
        private static void AccumulateScanIndexStats(SampleRow row, ref long minTs, ref long maxTs, ref ulong lo, ref ulong hi)
        {
            long ms = SecToEpochMs(row.EpochSec);
            if (ms < minTs) minTs = ms;
            if (ms > maxTs) maxTs = ms;
            SetChannelMaskBit(row.ChannelId, ref lo, ref hi);
        }

        /// <summary>
        /// Uses the cached index only when both stamps match, otherwise tries the .idx file, which
        /// checks the same stamps; it never scans the data file and does not put a disk hit into
        /// the cache.
        /// </summary>
        private FileScanIndex TryGetCachedOrLoadScanIndex(string dbPath, long expectedLen, long expectedLastWriteUtcTicks)
        {
            if (string.IsNullOrWhiteSpace(dbPath) || expectedLen <= 0)
                return null;

            lock (_scanIndexSync)
            {
                if (_scanIndexCache.TryGetValue(dbPath, out var ex) && ex != null)
                {
                    if (ex.FileLength == expectedLen && ex.LastWriteUtcTicks == expectedLastWriteUtcTicks)
                        return ex;
                }
            }

            FileScanIndex loaded;
            if (TryLoadScanIndex(dbPath, expectedLen, expectedLastWriteUtcTicks, out loaded)) return loaded;
            return null;
        }

        /// <summary>
        /// Extends the index of the file as it was before the append to cover writtenRows without
        /// rereading the data file. It returns null whenever the pieces do not line up, such as a
        /// shrunken file, an appended record count different from the row count, or a block count
        /// that does not fit the old size, and the caller then rebuilds by full scan.
        /// </summary>
        private FileScanIndex BuildScanIndexForWrittenRows(
            string dbPath,
            List<SampleRow> writtenRows,
            long oldFileLen,
            long oldLastWriteUtcTicks,
            long newFileLen,
            long newLastWriteUtcTicks)
        {
            try
            {
                if (writtenRows == null || writtenRows.Count == 0)
                    return TryGetCachedOrLoadScanIndex(dbPath, newFileLen, newLastWriteUtcTicks);

                // Integer division drops any trailing bytes that do not form a whole 16-byte
                // record.
                long oldTotalRecords = oldFileLen / BinarySampleRecordSize;
                long newTotalRecords = newFileLen / BinarySampleRecordSize;
                if (newTotalRecords < oldTotalRecords) return null;

                long appendRecordCount = newTotalRecords - oldTotalRecords;
                // If the file grew by a different number of records than were just written, the
                // old index cannot be extended.
                if (appendRecordCount != writtenRows.Count) return null;

                FileScanIndex idx = TryGetCachedOrLoadScanIndex(dbPath, oldFileLen, oldLastWriteUtcTicks);
                if (idx == null) return null;
                if (idx.Blocks == null) idx.Blocks = new List<ScanIndexBlock>();

                // The old index must hold exactly ceil(old records / 4096) blocks: 5000 old
                // records need (5000 + 4095) / 4096 = 2 blocks.
                long expectedBlockCount = (oldTotalRecords + ScanIndexBlockRecords - 1) / ScanIndexBlockRecords;
                if (idx.Blocks.Count != expectedBlockCount) return null;

                int at = 0;
                long recordIndex = oldTotalRecords;
                while (at < writtenRows.Count)
                {
                    // Worked example: with 5000 old and 5000 new records, the first pass has
                    // localRel 904 and fills the last block with min(5000, 3192) = 3192 rows; the
                    // second starts at record 8192 with localRel 0 and adds a new 1808-record
                    // block at byte offset 8192 * 16 = 131072.
                    long localRel = recordIndex % ScanIndexBlockRecords;
                    int chunk = (int)Math.Min(writtenRows.Count - at, ScanIndexBlockRecords - localRel);
                    if (chunk <= 0) return null;

                    if (localRel != 0)
                    {
                        // Continuing a block requires the last block to be partly filled, holding
                        // between 1 and 4095 records.
                        if (idx.Blocks.Count == 0) return null;
                        ScanIndexBlock b = idx.Blocks[idx.Blocks.Count - 1];
                        if (b == null || b.RecordCount <= 0 || b.RecordCount >= ScanIndexBlockRecords)
                            return null;

                        long minTs = b.MinTsMs;
                        long maxTs = b.MaxTsMs;
                        ulong mLo = b.ChannelMaskLo;
                        ulong mHi = b.ChannelMaskHi;
                        for (int i = 0; i < chunk; i++)
                        {
                            var row = writtenRows[at + i];
                            AccumulateScanIndexStats(row, ref minTs, ref maxTs, ref mLo, ref mHi);
                        }

                        b.RecordCount += chunk;
                        b.MinTsMs = minTs;
                        b.MaxTsMs = maxTs;
                        b.ChannelMaskLo = mLo;
                        b.ChannelMaskHi = mHi;
                    }
                    else
                    {
                        // Starting bounds at the extremes lets the first row set both minimum and
                        // maximum.
                        long minTs = long.MaxValue;
                        long maxTs = long.MinValue;
                        ulong mLo = 0UL;
                        ulong mHi = 0UL;
                        for (int i = 0; i < chunk; i++)
                        {
                            var row = writtenRows[at + i];
                            AccumulateScanIndexStats(row, ref minTs, ref maxTs, ref mLo, ref mHi);
                        }

                        idx.Blocks.Add(new ScanIndexBlock
                        {
                            Offset = recordIndex * BinarySampleRecordSize,
                            RecordCount = chunk,
                            MinTsMs = minTs,
                            MaxTsMs = maxTs,
                            ChannelMaskLo = mLo,
                            ChannelMaskHi = mHi
                        });
                    }

                    recordIndex += chunk;
                    at += chunk;
                }

                // The new stamps make the updated index match the file as it is after the write.
                idx.FileLength = newFileLen;
                idx.LastWriteUtcTicks = newLastWriteUtcTicks;
                return idx;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the file's new length and last-write time, tries the incremental update and falls
        /// back to a full scan, then saves the .idx and caches it. Any failure drops the cache
        /// entry instead, so the next query loads or rebuilds. It runs after FlushBatch has
        /// released the write lock, and a query arriving in between sees mismatched stamps and
        /// builds an index of its own.
        /// </summary>
        private void RefreshScanIndexAfterAppend(string dbPath, List<SampleRow> writtenRows, long oldFileLen, long oldLastWriteUtcTicks)
        {
            if (string.IsNullOrWhiteSpace(dbPath)) return;
            if (writtenRows == null || writtenRows.Count == 0) return;
            try
            {
                if (!File.Exists(dbPath))
                {
                    InvalidateScanIndexCache(dbPath);
                    return;
                }

                long newLen = 0L;
                long newTicks = 0L;
                try
                {
                    newLen = new FileInfo(dbPath).Length;
                    newTicks = File.GetLastWriteTimeUtc(dbPath).Ticks;
                }
                catch
                {
                    InvalidateScanIndexCache(dbPath);
                    return;
                }

                FileScanIndex idx = BuildScanIndexForWrittenRows(
                    dbPath,
                    writtenRows,
                    oldFileLen,
                    oldLastWriteUtcTicks,
                    newLen,
                    newTicks);

                if (idx == null)
                    idx = BuildScanIndex(dbPath, newLen, newTicks);

                // An index that cannot be saved is not cached either, so memory never holds an
                // index that the disk lacks.
                if (idx == null || !TrySaveScanIndex(dbPath, idx))
                {
                    InvalidateScanIndexCache(dbPath);
                    return;
                }

                lock (_scanIndexSync)
                {
                    _scanIndexCache[dbPath] = idx;
                }
            }
            catch
            {
                InvalidateScanIndexCache(dbPath);
            }
        }

        /// <summary>
        /// Lookup order is cache, then .idx file, then a full scan of the data file, whose result
        /// is saved with errors ignored and cached. An empty file gives null, and the query then
        /// scans the file linearly.
        /// </summary>
        private FileScanIndex GetOrBuildScanIndex(string dbPath, long fileLen, long lastWriteUtcTicks)
        {
            if (string.IsNullOrWhiteSpace(dbPath) || fileLen <= 0) return null;

            lock (_scanIndexSync)
            {
                if (_scanIndexCache.TryGetValue(dbPath, out FileScanIndex cached) && cached != null)
                {
                    if (cached.FileLength == fileLen && cached.LastWriteUtcTicks == lastWriteUtcTicks)
                        return cached;
                }
            }

            FileScanIndex built;
            if (!TryLoadScanIndex(dbPath, fileLen, lastWriteUtcTicks, out built))
            {
                built = BuildScanIndex(dbPath, fileLen, lastWriteUtcTicks);
                try { if (built != null) TrySaveScanIndex(dbPath, built); } catch { }
            }
            if (built != null)
            {
                lock (_scanIndexSync)
                {
                    _scanIndexCache[dbPath] = built;
                }
            }

            return built;
        }

        /// <summary>
        /// Header layout: int marker, int version, long length, long ticks, int block count, then
        /// per block a long offset, int count, two long bounds and two ulong masks, 44 bytes each.
        /// A wrong marker or version, stale stamps, a count outside 0 to 2000000, or a truncated
        /// file all return false.
        /// </summary>
        private static bool TryLoadScanIndex(string dbPath, long expectedLen, long expectedLastWriteUtcTicks, out FileScanIndex idx)
        {
            idx = null;
            try
            {
                string path = GetScanIndexPath(dbPath);
                if (!File.Exists(path)) return false;

                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var br = new BinaryReader(fs))
                {
                    int magic = br.ReadInt32();
                    int version = br.ReadInt32();
                    if (magic != ScanIndexMagic || version != ScanIndexVersion)
                        return false;

                    long storedLen = br.ReadInt64();
                    long storedTicks = br.ReadInt64();
                    if (storedLen != expectedLen || storedTicks != expectedLastWriteUtcTicks)
                        return false;

                    int blockCount = br.ReadInt32();
                    if (blockCount < 0 || blockCount > 2000000)
                        return false;

                    var blocks = new List<ScanIndexBlock>(blockCount);
                    for (int i = 0; i < blockCount; i++)
                    {
                        var b = new ScanIndexBlock
                        {
                            Offset = br.ReadInt64(),
                            RecordCount = br.ReadInt32(),
                            MinTsMs = br.ReadInt64(),
                            MaxTsMs = br.ReadInt64(),
                            ChannelMaskLo = br.ReadUInt64(),
                            ChannelMaskHi = br.ReadUInt64(),
                        };
                        blocks.Add(b);
                    }

                    idx = new FileScanIndex
                    {
                        FileLength = storedLen,
                        LastWriteUtcTicks = storedTicks,
                        Blocks = blocks
                    };
                    return true;
                }
            }
            catch
            {
                idx = null;
                return false;
            }
        }

        /// <summary>
        /// FileMode.Create truncates any old index, and Flush(true) asks the OS to put the bytes on
        /// disk; a block list that is null is written as a count of zero.
        /// </summary>
        private static bool TrySaveScanIndex(string dbPath, FileScanIndex idx)
        {
            if (idx == null) return false;
            try
            {
                string path = GetScanIndexPath(dbPath);
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                using (var bw = new BinaryWriter(fs))
                {
                    bw.Write(ScanIndexMagic);
                    bw.Write(ScanIndexVersion);
                    bw.Write(idx.FileLength);
                    bw.Write(idx.LastWriteUtcTicks);
                    bw.Write(idx.Blocks != null ? idx.Blocks.Count : 0);

                    if (idx.Blocks != null)
                    {
                        for (int i = 0; i < idx.Blocks.Count; i++)
                        {
                            var b = idx.Blocks[i];
                            bw.Write(b.Offset);
                            bw.Write(b.RecordCount);
                            bw.Write(b.MinTsMs);
                            bw.Write(b.MaxTsMs);
                            bw.Write(b.ChannelMaskLo);
                            bw.Write(b.ChannelMaskHi);
                        }
                    }

                    bw.Flush();
                    fs.Flush(true);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the file in 65536-byte chunks and turns each chunk into one block, with Offset
        /// taken from the stream position before the read. The masks follow the same bit rule as
        /// SetChannelMaskBit.
        /// </summary>
        private static FileScanIndex BuildScanIndex(string dbPath, long fileLen, long lastWriteUtcTicks)
        {
            try
            {
                int blockBytes = ScanIndexBlockRecords * BinarySampleRecordSize;
                int approxBlocks = 0;
                if (blockBytes > 0 && fileLen > 0)
                {
                    // Capacity guess is ceil(fileLen / 65536): a 200000-byte file gets room for 4
                    // blocks.
                    long approx = (fileLen + blockBytes - 1L) / blockBytes;
                    if (approx > int.MaxValue) approx = int.MaxValue;
                    approxBlocks = (int)approx;
                }

                var idx = new FileScanIndex
                {
                    FileLength = fileLen,
                    LastWriteUtcTicks = lastWriteUtcTicks,
                    Blocks = approxBlocks > 0
                        ? new List<ScanIndexBlock>(approxBlocks)
                        : new List<ScanIndexBlock>()
                };

                using (var fs = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buf = new byte[blockBytes];
                    while (true)
                    {
                        long pos = fs.Position;
                        int n = fs.Read(buf, 0, buf.Length);
                        if (n <= 0) break;

                        int full = (n / BinarySampleRecordSize) * BinarySampleRecordSize;
                        // A read shorter than one record ends the scan without adding a block.
                        if (full <= 0) break;

                        int rec = full / BinarySampleRecordSize;
                        long minTs = long.MaxValue;
                        long maxTs = long.MinValue;
                        ulong mLo = 0UL, mHi = 0UL;

                        for (int at = 0; at < full; at += BinarySampleRecordSize)
                        {
                            int ch = BitConverter.ToInt32(buf, at);
                            long ts = BitConverter.ToInt64(buf, at + 4);
                            if (ts < minTs) minTs = ts;
                            if (ts > maxTs) maxTs = ts;

                            uint bit = unchecked((uint)(ch - 1));
                            if (bit < 64)
                            {
                                mLo |= (1UL << (int)bit);
                            }
                            else if (bit < 128)
                            {
                                mHi |= (1UL << (int)(bit - 64));
                            }
                        }

                        idx.Blocks.Add(new ScanIndexBlock
                        {
                            Offset = pos,
                            RecordCount = rec,
                            MinTsMs = minTs,
                            MaxTsMs = maxTs,
                            ChannelMaskLo = mLo,
                            ChannelMaskHi = mHi
                        });

                        // A trailing partial record ends the scan after the whole records of this
                        // chunk are indexed.
                        if (full < n) break;
                    }
                }

                return idx;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the in-memory entry is removed; a stale .idx on disk is later rejected by its stamp
        /// check.
        /// </summary>
        private void InvalidateScanIndexCache(string dbPath)
        {
            if (string.IsNullOrWhiteSpace(dbPath)) return;
            lock (_scanIndexSync)
            {
                _scanIndexCache.Remove(dbPath);
            }
        }

        // Read samples from binary in-range [t0,t1], ordered by time ascending
        public IEnumerable<Sample> QuerySamples(int channelId, double t0, double t1)
        {
            // As an iterator, this method does no work until enumeration starts. The query runs
            // inside try because a yield return cannot sit in a try with a catch, so results are
            // collected first and yielded after. Errors are logged and end the sequence early.
            if (!_enabled) yield break;
            if (InBackoff()) yield break;
            if (_processExiting) yield break;

            // 채널 하나만 요청한 경우도 공용 호출(QuerySamplesBlock)을 거쳐 단일채널 전용으로 집계한다.
            List<Sample> singleList = null;
            try
            {
                var ids = new[] { channelId };
                var map = QuerySamplesBlock(ids, t0, t1, bufferCapacity: 0, keepLatestWithinRange: true);
                // A missing or empty list, which includes any channelId below 1, yields nothing.
                if (!(map.TryGetValue(channelId, out singleList) && singleList != null) || singleList.Count == 0)
                    yield break;

                // Sorted by time here even though QuerySamplesBlock sorts only the channels it saw
                // out of order.
                singleList.Sort((a, b) => a.T.CompareTo(b.T));
            }
            catch (Exception ex)
            {
                if (IsEngineShutdown(ex)) BackoffSeconds(10);
                Log("QuerySamples failed", ex);
                yield break;
            }

            for (int i = 0; i < singleList.Count; i++)
            {
                yield return singleList[i];
            }
        }

        /// <summary>
        /// Materialises QuerySamples into a list; an error or a disabled store gives an empty list.
        /// </summary>
        public List<Sample> QuerySamplesBuffered(int channelId, double t0, double t1)
        {
            var list = new List<Sample>(1024);
            foreach (var s in QuerySamples(channelId, t0, t1))
                list.Add(s);
            return list;
        }

        /// <summary>
        /// Gathers the samples of the given channels whose millisecond time lies in [t0, t1]. Ids
        /// below 1 are dropped and duplicates merged; each list is sorted only if its times arrived
        /// out of order, then trimmed to bufferCapacity when that is positive. When singleDbPath is
        /// given, only that file is read instead of the date-based list; errors are logged and the
        /// samples gathered so far are still returned.
        /// </summary>
        public Dictionary<int, List<Sample>> QuerySamplesBlock(IReadOnlyList<int> channelIds, double t0, double t1, int bufferCapacity, bool keepLatestWithinRange = true, CancellationToken ct = default, string singleDbPath = null)
        {
            var result = new Dictionary<int, List<Sample>>();
            if (!_enabled) return result;
            if (InBackoff()) return result;
            if (_processExiting) return result;
            if (channelIds == null || channelIds.Count == 0) return result;
            if (ct.IsCancellationRequested) return result;

            var swQuery = Stopwatch.StartNew();
            int dbFileCount = 0;
            long scannedRecords = 0;
            long matchedRecords = 0;

            Dictionary<int, List<Sample>> map = new Dictionary<int, List<Sample>>();
            int maxChannel = 0;
            for (int i = 0; i < channelIds.Count; i++)
            {
                int channelId = channelIds[i];
                if (channelId < 1) continue;

                if (!map.ContainsKey(channelId))
                {
                    // Each requested channel gets a list; bufferCapacity sets its initial size,
                    // with 1024 used when no capacity is given.
                    map[channelId] = new List<Sample>(bufferCapacity > 0 ? bufferCapacity + 8 : 1024);
                    if (channelId > maxChannel) maxChannel = channelId;
                }
            }
            if (map.Count == 0) return result;

            // Arrays indexed by channel id replace dictionary lookups in the hot loop; their
            // length is the largest requested id plus 1, so requesting id 1000000 allocates four
            // arrays of that length.
            var fastByChannel = new List<Sample>[maxChannel + 1];
            var fastHasLast = new bool[maxChannel + 1];
            var fastLastT = new double[maxChannel + 1];
            var fastNeedSort = new bool[maxChannel + 1];
            ulong reqMaskLo = 0UL, reqMaskHi = 0UL;
            bool reqHasUnmaskedChannel = false;
            foreach (var kv in map)
            {
                if (kv.Key >= 1 && kv.Key <= maxChannel)
                {
                    fastByChannel[kv.Key] = kv.Value;
                }
                // An id above 128 has no mask bit, so it switches off the mask test for every
                // block.
                if (kv.Key > 128) reqHasUnmaskedChannel = true;
                SetChannelMaskBit(kv.Key, ref reqMaskLo, ref reqMaskHi);
            }

            // The read lock is held across the whole scan, so FlushBatch and the purge wait until
            // it ends.
            _rwLock.EnterReadLock();
            try
            {
                var dbPaths = !string.IsNullOrWhiteSpace(singleDbPath)
                    ? new List<string>()
                    : GetDbPathsForRange(t0, t1);
                if (!string.IsNullOrWhiteSpace(singleDbPath))
                {
                    try
                    {
                        string single = singleDbPath.Trim();
                        // A rooted path is normalised; a relative path is checked as given,
                        // against the current directory.
                        if (Path.IsPathRooted(single)) single = Path.GetFullPath(single);
                        if (File.Exists(single))
                            dbPaths.Add(single);
                    }
                    catch { }
                }

                // Bounds are rounded the same way stored times were, making both ends inclusive at
                // millisecond precision.
                long t0Ms = SecToEpochMs(t0);
                long t1Ms = SecToEpochMs(t1);
                int recSize = BinarySampleRecordSize;
                // Sized for one full index block, 65536 bytes, and grown below if a block holds
                // more.
                byte[] blockBuf = new byte[recSize * ScanIndexBlockRecords];
                bool cancelled = false;
                for (int di = 0; di < dbPaths.Count && !cancelled; di++)
                {
                    if (ct.IsCancellationRequested) { cancelled = true; break; }

                    string dbPath = dbPaths[di];
                    if (!File.Exists(dbPath)) continue;
                    dbFileCount++;

                    using (var fs = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        long fileLen = 0;
                        long lastWriteUtcTicks = 0;
                        // If the stamps cannot be read, fileLen stays 0, no index is used and the
                        // file is scanned linearly.
                        try { fileLen = fs.Length; lastWriteUtcTicks = File.GetLastWriteTimeUtc(dbPath).Ticks; } catch { }

                        FileScanIndex idx = GetOrBuildScanIndex(dbPath, fileLen, lastWriteUtcTicks);
                        // Indexed files are read block by block; all others fall through to the
                        // linear scan below.
                        bool canUseIndexedQuery = idx != null && idx.Blocks != null && idx.Blocks.Count > 0;
                        if (canUseIndexedQuery)
                        {
                            for (int bi = 0; bi < idx.Blocks.Count; bi++)
                            {
                                if (ct.IsCancellationRequested) { cancelled = true; break; }

                                var b = idx.Blocks[bi];
                                if (b == null || b.RecordCount <= 0) continue;
                                // Blocks whose timestamp bounds lie wholly outside the query are
                                // skipped without being read.
                                if (b.MaxTsMs < t0Ms || b.MinTsMs > t1Ms) continue;
                                // A block is read only if its channel mask shares a bit with the
                                // requested channels. Requested ids above 128 contribute no mask
                                // bit, so when any such id is requested the mask test is not used.
                                if (!reqHasUnmaskedChannel && !HasAnyRequestedChannel(b.ChannelMaskLo, b.ChannelMaskHi, reqMaskLo, reqMaskHi)) continue;

                                int byteCount = b.RecordCount * recSize;
                                if (byteCount <= 0) continue;
                                if (blockBuf.Length < byteCount) blockBuf = new byte[byteCount];

                                fs.Seek(b.Offset, SeekOrigin.Begin);
                                int totalRead = 0;
                                // Reads until the block's bytes are in or the file ends; a short
                                // final read leaves only the whole records it contains.
                                while (totalRead < byteCount)
                                {
                                    int n = fs.Read(blockBuf, totalRead, byteCount - totalRead);
                                    if (n <= 0) break;
                                    totalRead += n;
                                }

                                int fullBytes = (totalRead / recSize) * recSize;
                                int at = 0;
                                while (at < fullBytes)
                                {
                                    // Cancellation is checked every 256 records: the mask is 16 *
                                    // 256 - 1 = 4095, true at every 4096-byte boundary.
                                    if ((at & (recSize * 256 - 1)) == 0 && ct.IsCancellationRequested)
                                    {
                                        cancelled = true;
                                        break;
                                    }

                                    scannedRecords++;
                                    int channelId = BitConverter.ToInt32(blockBuf, at);
                                    if (channelId < 1 || channelId > maxChannel)
                                    {
                                        at += recSize;
                                        continue;
                                    }

                                    var list = fastByChannel[channelId];
                                    if (list == null)
                                    {
                                        at += recSize;
                                        continue;
                                    }

                                    long ms = BitConverter.ToInt64(blockBuf, at + 4);
                                    if (ms < t0Ms || ms > t1Ms)
                                    {
                                        at += recSize;
                                        continue;
                                    }

                                    float v = BitConverter.ToSingle(blockBuf, at + 12);
                                    double sec = EpochMsToSec(ms);
                                    // A time earlier than the channel's previous one flags that
                                    // list for sorting: times 10.0, 12.0, then 11.5 mark the
                                    // channel.
                                    if (fastHasLast[channelId] && sec < fastLastT[channelId])
                                        fastNeedSort[channelId] = true;

                                    fastLastT[channelId] = sec;
                                    fastHasLast[channelId] = true;
                                    list.Add(new Sample { T = sec, V = v });
                                    matchedRecords++;

                                    at += recSize;
                                }
                                if (cancelled) break;
                            }
                            if (cancelled) break;
                            // An indexed file is finished here and skips the linear scan.
                            continue;
                        }

                        // Linear scan that carries partial records between reads: readPos is how
                        // many leftover bytes sit at the front of the buffer.
                        int readPos = 0;
                        while (true)
                        {
                            if (ct.IsCancellationRequested)
                            {
                                cancelled = true;
                                break;
                            }

                            int n = fs.Read(blockBuf, readPos, blockBuf.Length - readPos);
                            if (n <= 0) break;

                            int filled = readPos + n;
                            int validBytes = (filled / recSize) * recSize;
                            int i = 0;

                            while (i < validBytes)
                            {
                                if ((i & (recSize * 256 - 1)) == 0 && ct.IsCancellationRequested)
                                {
                                    cancelled = true;
                                    break;
                                }

                                scannedRecords++;

                                int channelId = BitConverter.ToInt32(blockBuf, i);
                                if (channelId < 1 || channelId > maxChannel)
                                {
                                    i += recSize;
                                    continue;
                                }

                                var list = fastByChannel[channelId];
                                if (list == null)
                                {
                                    i += recSize;
                                    continue;
                                }

                                long ms = BitConverter.ToInt64(blockBuf, i + 4);
                                if (ms < t0Ms || ms > t1Ms)
                                {
                                    i += recSize;
                                    continue;
                                }

                                float v = BitConverter.ToSingle(blockBuf, i + 12);
                                double sec = EpochMsToSec(ms);
                                if (fastHasLast[channelId] && sec < fastLastT[channelId])
                                    fastNeedSort[channelId] = true;

                                fastLastT[channelId] = sec;
                                fastHasLast[channelId] = true;
                                list.Add(new Sample { T = sec, V = v });
                                matchedRecords++;
                                i += recSize;
                            }

                            if (cancelled) break;

                            // If 65530 bytes are in the buffer, 65520 form whole records; the
                            // remaining 10 are moved to the front and the next read continues
                            // after them.
                            readPos = filled - validBytes;
                            if (readPos > 0)
                                Buffer.BlockCopy(blockBuf, validBytes, blockBuf, 0, readPos);
                        }

                        if (cancelled) break;
                    }

                }
            }
            catch (Exception ex)
            {
                if (IsEngineShutdown(ex)) BackoffSeconds(10);
                Log("QuerySamplesBlock failed", ex);
            }
            finally
            {
                _rwLock.ExitReadLock();
            }

            // Sorting and trimming happen after the lock is released. With 1500 samples and
            // capacity 1000, keepLatestWithinRange removes the first 500 (the oldest); otherwise
            // it removes the last 500.
            foreach (var kvp in map)
            {
                var list = kvp.Value;
                if (kvp.Key >= 1 && kvp.Key <= maxChannel && fastNeedSort[kvp.Key])
                    list.Sort((a, b) => a.T.CompareTo(b.T));

                if (bufferCapacity > 0 && list.Count > bufferCapacity)
                {
                    if (keepLatestWithinRange)
                    {
                        int remFront = list.Count - bufferCapacity;
                        if (remFront > 0)
                            list.RemoveRange(0, remFront);
                    }
                    else
                    {
                        int remBack = list.Count - bufferCapacity;
                        if (remBack > 0)
                            list.RemoveRange(bufferCapacity, remBack);
                    }
                }
                result[kvp.Key] = list;
            }

            try
            {
                // Only queries taking 200 ms or more are logged, with file, record and range
                // figures.
                if (swQuery.ElapsedMilliseconds >= 200)
                {
                    Log($"[Perf] QuerySamplesBlock slow: elapsedMs={swQuery.ElapsedMilliseconds}, channels={map.Count}, files={dbFileCount}, scannedRecords={scannedRecords}, matchedRecords={matchedRecords}, bufferCapacity={bufferCapacity}, keepLatest={keepLatestWithinRange}, range=({t0:0.###}~{t1:0.###})");
                }
            }
            catch { }

            return result;
        }

        // 단순 존재 여부 체크: 범위 내 임의의 한 점만 있으면 true (빠른 선조회)
        public bool HasAnySampleInRange(int channelId, double t0, double t1)
        {
            // Walks the files record by record with a BinaryReader, without the block index, and
            // returns at the first record of the channel inside the inclusive millisecond range;
            // errors are logged and give false.
            if (!_enabled) return false;
            if (InBackoff()) return false;
            if (_processExiting) return false;
            int tid = channelId;
            _rwLock.EnterReadLock();
            try
            {
                var dbPaths = GetDbPathsForRange(t0, t1);
                long t0Ms = SecToEpochMs(t0);
                long t1Ms = SecToEpochMs(t1);
                for (int idx = 0; idx < dbPaths.Count; idx++)
                {
                    string dbPath = dbPaths[idx];
                    if (!File.Exists(dbPath)) continue;

                    using (var fs = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var br = new BinaryReader(fs))
                    {
                        while (fs.Position + BinarySampleRecordSize <= fs.Length)
                        {
                            int recordChannelId = br.ReadInt32();
                            long epochMs = br.ReadInt64();
                            br.ReadSingle(); // value
                            if (recordChannelId == tid && epochMs >= t0Ms && epochMs <= t1Ms)
                                return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                if (IsEngineShutdown(ex)) BackoffSeconds(10);
                Log("HasAnySampleInRange failed", ex);
                return false;
            }
            finally { _rwLock.ExitReadLock(); }
        }

        // ---- Background ops ----
        private void FlushLoop()
        {
            // Wakes on the signal or every 500 ms. During backoff it sleeps another 500 ms and
            // leaves the buffer to keep growing; otherwise it swaps the buffer out and writes it.
            // Rows of a batch whose write fails are logged and not put back.
            while (_running)
            {
                _signal.WaitOne(_flushIntervalMs);
                if (!_running) break;
                // The buffer is untouched while in backoff, so rows added meanwhile are written
                // after the backoff ends.
                if (InBackoff()) { try { Thread.Sleep(500); } catch { } continue; }
                if (_processExiting) break;

                List<SampleRow> drain = null;
                lock (_sync)
                {
                    if (_buffer.Count > 0)
                    {
                        // Swapping the reference keeps the _sync hold short; the drained list is
                        // written with no lock on _sync.
                        drain = _buffer;
                        _buffer = new List<SampleRow>(1024);
                    }
                }

                if (drain != null)
                {
                    try { FlushBatch(drain); }
                    catch (Exception ex)
                    {
                        Log("FlushBatch failed", ex);
                        // only back off on engine errors
                        if (IsEngineShutdown(ex))
                        {
                            BackoffSeconds(10);
                        }
                    }
                }
            }

            // Final flush on graceful exit, as long as the process is not force-closing
            List<SampleRow> final = null;
            lock (_sync)
            {
                if (_buffer.Count > 0)
                {
                    final = _buffer;
                    _buffer = new List<SampleRow>(0);
                }
            }

            // SafeShutdown sets _processExiting only after this thread has ended, so the final
            // drain also runs on Dispose and at process exit.
            if (final != null && !_processExiting && !InBackoff())
            {
                try { FlushBatch(final); }
                catch (Exception ex)
                {
                    Log("Final FlushBatch failed", ex);
                }
            }
        }

        /// <summary>
        /// Groups rows by the file derived from each row's own local date and stamped version, then
        /// appends each group under the write lock as 16-byte records: int channel id, long epoch
        /// milliseconds and float value. Pre-append stamps are collected so the block indexes can
        /// be refreshed after the lock is released. In backoff it throws, so the caller logs the
        /// failure.
        /// </summary>
        private void FlushBatch(List<SampleRow> rows)
        {
            if (rows == null || rows.Count == 0) return;
            if (InBackoff()) throw new InvalidOperationException("Backoff in progress due to previous engine error.");
            if (_processExiting) return;

            var appendJobs = new List<Tuple<string, List<SampleRow>, long, long>>();

            _rwLock.EnterWriteLock();
            try
            {
                // Group rows by per-day DB path to keep writes bounded and isolated.
                Dictionary<string, List<SampleRow>> grouped = new Dictionary<string, List<SampleRow>>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    // A row timed yesterday and stamped version 2 goes to yesterday's _00002 file,
                    // regardless of today's date or version.
                    string dbPath = GetDbPathForDate(EpochSecToLocalDate(row.EpochSec), row.SchemaVersion);
                    List<SampleRow> bucket;
                    if (!grouped.TryGetValue(dbPath, out bucket))
                    {
                        bucket = new List<SampleRow>();
                        grouped[dbPath] = bucket;
                    }
                    bucket.Add(row);
                }

                foreach (var kv in grouped)
                {
                    string dbPath = kv.Key;
                    var bucket = kv.Value;
                    if (bucket == null || bucket.Count == 0) continue;

                    string dir = Path.GetDirectoryName(dbPath);
                    if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    long oldLen = 0L;
                    long oldLastWriteUtcTicks = 0L;
                    using (var fs = new FileStream(dbPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                    using (var bw = new BinaryWriter(fs))
                    {
                        // Length and last-write time are read before writing, so
                        // BuildScanIndexForWrittenRows can find the index that describes the file
                        // before this append.
                        oldLen = fs.Length;
                        try { oldLastWriteUtcTicks = File.GetLastWriteTimeUtc(dbPath).Ticks; }
                        catch { oldLastWriteUtcTicks = 0L; }
                        // OpenOrCreate opens at position 0, so the seek to the end is what makes
                        // the writes append.
                        fs.Seek(0, SeekOrigin.End);
                        for (int i = 0; i < bucket.Count; i++)
                        {
                            var r = bucket[i];
                            bw.Write(r.ChannelId);
                            bw.Write(SecToEpochMs(r.EpochSec));
                            bw.Write(r.Value);
                        }
                        bw.Flush();
                        // Flush(false) hands the bytes to the OS without forcing them to disk.
                        fs.Flush(false);
                    }

                    appendJobs.Add(Tuple.Create(dbPath, bucket, oldLen, oldLastWriteUtcTicks));
                }
            }
            finally { _rwLock.ExitWriteLock(); }

            // If a write throws, this loop is never reached, so groups already written keep stale
            // indexes; the stamp check in GetOrBuildScanIndex then rebuilds them on the next
            // query.
            for (int i = 0; i < appendJobs.Count; i++)
            {
                var job = appendJobs[i];
                RefreshScanIndexAfterAppend(job.Item1, job.Item2, job.Item3, job.Item4);
            }
        }

        /// <summary>
        /// The state file is the data file's full name with ".appstate.xml" appended, so each
        /// versioned day file has its own state file.
        /// </summary>
        private static string GetAppStatePath(string samplePath)
        {
            string safe = samplePath ?? string.Empty;
            return safe + ".appstate.xml";
        }

        /// <summary>
        /// Expects a root element holding Entry elements keyed by a Key attribute, compared
        /// case-sensitively; the first matching entry wins, and a blank value counts as not found.
        /// XML errors are not caught here and reach the caller.
        /// </summary>
        private static bool TryLoadAppStateFromPath(string dbPath, string stateKey, out string valueText)
        {
            valueText = null;
            if (string.IsNullOrWhiteSpace(dbPath)) return false;

            string path = GetAppStatePath(dbPath);
            if (!File.Exists(path)) return false;

            XDocument doc = XDocument.Load(path);
            XElement root = doc.Root;
            if (root == null) return false;

            XElement entry = root.Elements("Entry")
                .FirstOrDefault(e => string.Equals((string)e.Attribute("Key"), stateKey, StringComparison.Ordinal));
            if (entry == null) return false;

            valueText = (entry.Value ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(valueText);
        }

        /// <summary>
        /// Inserts or updates one Entry in the state file of the given file or of today's
        /// current-version file, stamping UpdatedAt in round-trip UTC. The write lock is tried for
        /// 200 ms and then 2000 ms before giving up with false. The document is saved to a .tmp
        /// file first, then swapped in with File.Replace, or moved into place if no state file
        /// existed.
        /// </summary>
        public bool TrySaveAppState(string stateKey, string valueText, string targetDbPath = null)
        {
            if (!_enabled) return false;
            if (InBackoff()) return false;
            if (_processExiting) return false;
            if (string.IsNullOrWhiteSpace(stateKey)) return false;

            if (!_rwLock.TryEnterWriteLock(200))
            {
                if (!_rwLock.TryEnterWriteLock(2000))
                    return false;
            }

            try
            {
                string dbPath = string.IsNullOrWhiteSpace(targetDbPath)
                    ? GetDbPathForDate(DateTime.Now.Date)
                    : targetDbPath;
                string path = GetAppStatePath(dbPath);
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                XDocument doc;
                if (File.Exists(path))
                {
                    doc = XDocument.Load(path);
                }
                else
                {
                    doc = new XDocument(
                        new XElement("AppState"));
                }

                // Covers a loaded document without a root element by adding a new AppState root.
                XElement root = doc.Root ?? new XElement("AppState");
                if (doc.Root == null) doc.Add(root);

                XElement entry = null;
                try
                {
                    entry = root.Elements("Entry")
                        .FirstOrDefault(e => string.Equals((string)e.Attribute("Key"), stateKey, StringComparison.Ordinal));
                }
                catch { entry = null; }

                if (entry == null)
                {
                    entry = new XElement("Entry", new XAttribute("Key", stateKey));
                    root.Add(entry);
                }

                entry.SetValue(valueText ?? string.Empty);
                entry.SetAttributeValue("UpdatedAt", DateTime.UtcNow.ToString("o"));

                string tmp = path + ".tmp";
                doc.Save(tmp);
                if (File.Exists(path)) File.Replace(tmp, path, null, true);
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                if (IsEngineShutdown(ex)) BackoffSeconds(10);
                Log("TrySaveAppState failed", ex);
                return false;
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Same as the four-argument form with the archive fallback turned off.
        /// </summary>
        public bool TryLoadAppState(string stateKey, out string valueText, string targetDbPath = null)
        {
            return TryLoadAppState(stateKey, out valueText, targetDbPath, false);
        }

        /// <summary>
        /// True when today's current-version state file is absent, zero bytes long, or its path
        /// cannot be built.
        /// </summary>
        public bool IsCurrentAppStateMissingOrEmpty()
        {
            try
            {
                string dbPath = GetDbPathForDate(DateTime.Now.Date);
                string path = GetAppStatePath(dbPath);
                if (string.IsNullOrWhiteSpace(path)) return true;
                if (!File.Exists(path)) return true;
                return new FileInfo(path).Length <= 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Searches every *.appstate.xml under the root, newest last-write time first with ties
        /// broken by descending path, skips the preferred file, and returns the first non-blank
        /// value for the key while logging its source. Unreadable or empty files are skipped.
        /// </summary>
        private bool TryLoadLatestValidAppStateFromArchive(string stateKey, out string valueText, string preferredDbPath = null)
        {
            valueText = null;
            try
            {
                if (string.IsNullOrWhiteSpace(stateKey)) return false;
                if (string.IsNullOrWhiteSpace(_dataRootPath) || !Directory.Exists(_dataRootPath)) return false;

                string[] files = Directory.GetFiles(_dataRootPath, "*.appstate.xml", SearchOption.AllDirectories);
                if (files == null || files.Length == 0) return false;

                Array.Sort(files, (a, b) =>
                {
                    try
                    {
                        DateTime da = File.GetLastWriteTimeUtc(a);
                        DateTime db = File.GetLastWriteTimeUtc(b);
                        int c0 = db.CompareTo(da);
                        if (c0 != 0) return c0;
                    }
                    catch { }
                    return StringComparer.OrdinalIgnoreCase.Compare(b, a);
                });

                for (int i = 0; i < files.Length; i++)
                {
                    string path = files[i];
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    if (!string.IsNullOrWhiteSpace(preferredDbPath))
                    {
                        try
                        {
                            string preferred = GetAppStatePath(preferredDbPath);
                            if (string.Equals(path, preferred, StringComparison.OrdinalIgnoreCase)) continue;
                        }
                        catch { }
                    }

                    try
                    {
                        var fi = new FileInfo(path);
                        if (!fi.Exists || fi.Length <= 0) continue;

                        XDocument doc = XDocument.Load(path);
                        XElement root = doc.Root;
                        if (root == null) continue;

                        XElement entry = root.Elements("Entry")
                            .FirstOrDefault(e => string.Equals((string)e.Attribute("Key"), stateKey, StringComparison.Ordinal));
                        if (entry == null) continue;

                        string v = (entry.Value ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(v)) continue;

                        try { Log($"[AppStateFallback][ArchiveHit] stateKey='{stateKey}', source='{path}'"); } catch { }
                        valueText = v;
                        return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Lookup order: the target file, or today's current-version file when none is given; then,
        /// for the current-day case, today's other version files in descending name order, so
        /// _00003 is tried before _00001; then the archive when allowed and today's current state
        /// file is missing or empty. The read lock is tried for only 200 ms, and a timeout returns
        /// false.
        /// </summary>
        public bool TryLoadAppState(string stateKey, out string valueText, string targetDbPath, bool allowArchiveFallback)
        {
            valueText = null;
            if (!_enabled) return false;
            if (InBackoff()) return false;
            if (_processExiting) return false;
            if (string.IsNullOrWhiteSpace(stateKey)) return false;

            if (!_rwLock.TryEnterReadLock(200)) return false;
            try
            {
                bool usesCurrentDbPath = string.IsNullOrWhiteSpace(targetDbPath);
                string dbPath = string.IsNullOrWhiteSpace(targetDbPath)
                    ? GetDbPathForDate(DateTime.Now.Date)
                    : targetDbPath;

                string loaded = null;
                if (TryLoadAppStateFromPath(dbPath, stateKey, out loaded))
                {
                    valueText = loaded;
                    return true;
                }

                if (usesCurrentDbPath)
                {
                    try
                    {
                        string monthDir = Path.Combine(_dataRootPath, DateTime.Now.ToString("yyyyMM"));
                        string dayDir = Path.Combine(monthDir, DateTime.Now.ToString("dd"));
                        // The pattern lists today's data files; TryLoadAppStateFromPath appends
                        // the state suffix to each candidate itself.
                        string namePrefix = "samples_" + DateTime.Now.ToString("yyyyMMdd") + "_*.bin";
                        string[] cands = Directory.Exists(dayDir)
                            ? Directory.GetFiles(dayDir, namePrefix)
                            : new string[0];

                        Array.Sort(cands, (a, b) => StringComparer.OrdinalIgnoreCase.Compare(b, a));
                        for (int i = 0; i < cands.Length; i++)
                        {
                            string cand = cands[i];
                            if (string.Equals(cand, dbPath, StringComparison.OrdinalIgnoreCase)) continue;

                            if (TryLoadAppStateFromPath(cand, stateKey, out loaded))
                            {
                                valueText = loaded;
                                return true;
                            }
                        }
                    }
                    catch { }
                }

                // Here dbPath is today's current-version file, the same one
                // IsCurrentAppStateMissingOrEmpty checks, and it is also excluded from the archive
                // search.
                if (allowArchiveFallback && usesCurrentDbPath && IsCurrentAppStateMissingOrEmpty())
                {
                    try
                    {
                        if (TryLoadLatestValidAppStateFromArchive(stateKey, out valueText, dbPath))
                        {
                            return true;
                        }
                    }
                    catch { }
                }

                return false;
            }
            catch (Exception ex)
            {
                if (IsEngineShutdown(ex)) BackoffSeconds(10);
                Log("TryLoadAppState failed", ex);
                valueText = null;
                return false;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// On a thread-pool task under the write lock, deletes sample files whose name carries a
        /// date before the local date of the cutoff. Only files matching samples_*.bin in the
        /// root's subfolders are considered, and a name whose first eight characters after
        /// "samples_" do not parse as yyyyMMdd is kept. Cancellation is checked once per top-level
        /// folder and aborts the purge with OperationCanceledException; single delete failures are
        /// skipped and not counted.
        /// </summary>
        public async Task<int> PurgeOlderThanAsync(double cutoffEpochSec, CancellationToken ct = default)
        {
            if (!_enabled) return 0;
            if (InBackoff()) return 0;
            if (_processExiting) return 0;

            return await Task.Run(() =>
            {
                int deleted = 0;
                DateTime cutoffDate = EpochSecToLocalDate(cutoffEpochSec);
                _rwLock.EnterWriteLock();
                try
                {
                    // 파일명 날짜 기준 삭제
                    if (Directory.Exists(_dataRootPath))
                    {
                        var monthDirs = Directory.GetDirectories(_dataRootPath);
                        for (int di = 0; di < monthDirs.Length; di++)
                        {
                            ct.ThrowIfCancellationRequested();
                            var files = Directory.GetFiles(monthDirs[di], "samples_*.bin", SearchOption.AllDirectories);
                            for (int i = 0; i < files.Length; i++)
                            {
                                string name = Path.GetFileNameWithoutExtension(files[i]);
                                if (string.IsNullOrWhiteSpace(name) || !name.StartsWith("samples_", StringComparison.OrdinalIgnoreCase))
                                    continue;

                                string tail = name.Substring("samples_".Length);
                                // Takes the date from names with or without a version suffix:
                                // "samples_yyyyMMdd_00002" and "samples_yyyyMMdd" both give
                                // yyyyMMdd.
                                if (tail.Length > 8) tail = tail.Substring(0, 8);

                                DateTime fileDate;
                                if (!DateTime.TryParseExact(tail, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fileDate))
                                    continue;

                                // Files dated on the cutoff day itself are kept.
                                if (fileDate >= cutoffDate) continue;
                                try { File.Delete(files[i]); deleted++; } catch { }
                            }
                        }
                    }
                }
                finally
                {
                    try { _rwLock.ExitWriteLock(); }
                    catch { }
                }
                if (deleted > 0)
                    Log($"PurgeOlderThan completed. cutoff={cutoffEpochSec}, deleted={deleted}");
                return deleted;
            }, ct);
        }

        /// <summary>
        /// The cutoff is local midnight of today minus days, converted to epoch seconds: with days
        /// = 7, files dated before that day are deleted and files of that day are kept. Zero or
        /// negative days deletes nothing.
        /// </summary>
        public Task<int> PurgeOlderThanDaysAsync(int days, CancellationToken ct = default)
        {
            if (days <= 0) return Task.FromResult(0);
            DateTime dtCutoffLocal;
            double cutoff;
            {
                dtCutoffLocal = DateTime.Now.Date.AddDays(-days);
                cutoff = new DateTimeOffset(DateTime.SpecifyKind(dtCutoffLocal, DateTimeKind.Local))
                             .ToUnixTimeMilliseconds() * 0.001;
            }
            return PurgeOlderThanAsync(cutoff, ct);
        }

        /// <summary>
        /// The same shutdown also runs from the ProcessExit hook; on a second call, Join returns at
        /// once for the finished thread.
        /// </summary>
        public void Dispose()
        {
            SafeShutdown();
        }

        private void SafeShutdown()
        {
            try
            {
                // The worker is woken and joined first, so FlushLoop's final drain still writes
                // the buffered samples; _processExiting is set after it. The join waits at most 2 seconds.
                _running = false;
                _signal.Set();
                try { _flushThread.Join(2000); } catch { }
                _processExiting = true;
            }
            catch { }

            // The log worker is stopped after the flush worker, so log lines from the final drain
            // are queued before the logger drains and stops.
            try { StopLogWorker(); } catch { }
        }

        // ---- Logging ----
        private static void EnsureLogWorkerStarted()
        {
            // Double-checked start under _logInitLock: the log file sits in the application base
            // directory, and a ProcessExit hook stops the worker.
            if (_logWorkerStarted) return;
            lock (_logInitLock)
            {
                if (_logWorkerStarted) return;
                try
                {
                    _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firebird_storage.log");
                }
                catch { _logPath = "firebird_storage.log"; }
                _logRunning = true;
                _logThread = new Thread(LogWriterLoop) { IsBackground = true, Name = "FirebirdStorageLogWriter" };
                _logThread.Start();
                try
                {
                    AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                    {
                        try { StopLogWorker(); } catch { }
                    };
                }
                catch { }
                _logWorkerStarted = true;
            }
        }

        /// <summary>
        /// The worker keeps draining while the queue has lines, but Join waits at most one second.
        /// Resetting _logWorkerStarted lets a later Log call start a new worker.
        /// </summary>
        private static void StopLogWorker()
        {
            _logRunning = false;
            try { _logSignal.Set(); } catch { }
            try { _logThread?.Join(1000); } catch { }
            try { _logWriter?.Dispose(); } catch { }
            _logThread = null;
            _logWriter = null;
            _logWorkerStarted = false;
        }

        /// <summary>
        /// Writes up to 512 queued lines per pass, opening the append stream on first use. On a
        /// write error the writer is disposed and reopened on the next pass, and lines already
        /// taken from the queue for that pass are lost.
        /// </summary>
        private static void LogWriterLoop()
        {
            while (_logRunning || !_logQueue.IsEmpty)
            {
                if (_logQueue.IsEmpty)
                {
                    try { _logSignal.WaitOne(500); } catch { }
                    if (!_logRunning && _logQueue.IsEmpty)
                        break;
                }

                var drain = new List<string>(256);
                string msg;
                while (drain.Count < 512 && _logQueue.TryDequeue(out msg))
                    drain.Add(msg);

                if (drain.Count == 0)
                    continue;

                try
                {
                    if (_logWriter == null)
                    {
                        var stream = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        _logWriter = new StreamWriter(stream) { AutoFlush = true };
                    }

                    foreach (var line in drain)
                    {
                        _logWriter.WriteLine(line);
                    }
                }
                catch
                {
                    try { _logWriter?.Dispose(); } catch { }
                    _logWriter = null;
                }
            }

            try { _logWriter?.Dispose(); } catch { }
            _logWriter = null;
        }

        /// <summary>
        /// Lines are the local timestamp and the message, plus " | " and the exception's full text
        /// when one is given; every failure inside is swallowed.
        /// </summary>
        private static void Log(string message, Exception ex = null)
        {
            try
            {
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string line = ex == null ? ts + " " + message : string.Format("{0} {1} | {2}", ts, message, ex);
                EnsureLogWorkerStarted();
                _logQueue.Enqueue(line);
                try { _logSignal.Set(); } catch { }
            }
            catch { }
        }

        // ---- Misc ----
        private bool InBackoff()
        {
            // Zero means a backoff was never started; otherwise it lasts until the stored UTC
            // tick.
            long until = Interlocked.Read(ref _retryAfterUtcTicks);
            return until != 0 && DateTime.UtcNow.Ticks < until;
        }

        /// <summary>
        /// Each call moves the deadline to now plus the given seconds, so repeated errors extend
        /// the backoff.
        /// </summary>
        private void BackoffSeconds(int seconds)
        {
            Interlocked.Exchange(ref _retryAfterUtcTicks, DateTime.UtcNow.AddSeconds(seconds).Ticks);
        }

        /// <summary>
        /// Walks the inner-exception chain for either message fragment, ignoring case; only such
        /// errors start the ten-second backoff in the callers.
        /// </summary>
        private static bool IsEngineShutdown(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                var msg = e.Message ?? string.Empty;
                if (msg.IndexOf("connection shutdown", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("Engine is shutdown", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }
}
