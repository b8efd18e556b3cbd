/*
 * A single shared instance that owns one MC Protocol driver object. ConnectAsync builds or reuses
 * a driver, swaps it into _driver under a lock, aborts any replaced instance, and then connects on
 * a thread-pool thread. ReadRawWordsAsync reads one word per address through the McProtocol
 * instance _mcp, not through _driver directly; it retries on UDP, or returns generated waveforms
 * when simulation is on. DisconnectAsync detaches and aborts the driver and bumps a stop
 * generation counter, which makes reads already in flight return null instead of data. After
 * connect, disconnect, a simulation toggle or a final failed read, SyncSharedState copies the
 * connection and simulation flags into MelsecDriverSharedState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsecMcProtocolLibrary;
using static MelsecMcProtocolLibrary.McProtocol;
using PlcDeviceUserControl;
namespace PlcDeviceUserControl
{
    /// <summary>
    /// Central MC Protocol driver facade.
    /// </summary>
    public sealed class MelsecPlcRuntime
    {
        /// <summary>
        /// The constructor is private, so every caller shares the same _driver, simulation flag and
        /// stop generation.
        /// </summary>
        public static MelsecPlcRuntime Current { get; } = new MelsecPlcRuntime();

        /// <summary>
        /// Counts the extra attempts after the first, and applies only to UDP. With 2, a UDP read
        /// makes up to 3 attempts, while a TCP read makes 1.
        /// </summary>
        private const int UdpReadRetryCount = 2;

        /// <summary>
        /// Guards _driver only; the other fields are read and written without it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly McProtocol _mcp = new McProtocol();
        private Type3E_4E_Base _driver;
        /// <summary>
        /// Written by SetSignalSimulationEnabled and read by ReadRawWordsAsync and SyncSharedState,
        /// including from thread-pool threads.
        /// </summary>
        private volatile bool _signalSimulationEnabled;
        /// <summary>
        /// Null means it has never been set; the log messages treat null as false.
        /// </summary>
        private bool? _autoReconnectAllowed;
        /// <summary>
        /// Advances by 0.03 on every simulated read, so repeated reads drift even within the same
        /// second. It is not guarded by the lock.
        /// </summary>
        private double _simulationPhase;

        // Incremented by DisconnectAsync. In-flight background read tasks
        // compare against this value before returning, so stale cycle values
        // are not published after Stop.
        private int _stopGeneration;

        private MelsecPlcRuntime()
        {
        }

        public Type3E_4E_Base CurrentDriver
        {
            get
            {
                lock (_sync)
                {
                    return _driver;
                }
            }
        }

        /// <summary>
        /// The driver reference is fetched under the lock, but IsConnected is queried outside it,
        /// so the answer can lag a concurrent swap.
        /// </summary>
        public bool IsConnected()
        {
            var driver = CurrentDriver;
            return driver != null && driver.IsConnected;
        }


        /// <summary>
        /// Only calls AbortCurrentOperation, tolerates null, and ignores any exception.
        /// </summary>
        private static void DisconnectDriver(Type3E_4E_Base driver)
        {
            try { driver?.AbortCurrentOperation(); } catch { }
        }

        /// <summary>
        /// Returns true when DisconnectAsync has run since the caller captured observedGeneration.
        /// Volatile.Read ensures a thread-pool thread sees the increment.
        /// </summary>
        private bool IsStopRequested(int observedGeneration)
        {
            return Volatile.Read(ref _stopGeneration) != observedGeneration;
        }

        /// <summary>
        /// The blocking Connect runs on the thread pool. Failures are logged as warnings and never
        /// thrown, so callers must check IsConnected afterwards.
        /// </summary>
        private static Task ConnectDriverInBackgroundAsync(Type3E_4E_Base driver, string ip, int port)
        {
            return Task.Run(() =>
            {
                if (driver == null)
                    return;

                try
                {
                    if (!driver.IsConnected)
                        driver.Connect(ip, port);
                }
                catch (Exception ex)
                {
                    try { MelsecDiagnostics.Warning("[MelsecRuntime] MC Protocol connect failed: " + ex.Message); } catch { }
                }
            });
        }

        public async Task DisconnectAsync(bool preserveReconnectTarget)
        {
            // This runs before anything else, so reads in flight see the stop at their next check
            // even while the abort below is still running.
            Interlocked.Increment(ref _stopGeneration);

            Type3E_4E_Base driver;

            // After this swap, CurrentDriver returns null while the method keeps working with its
            // local copy.
            lock (_sync)
            {
                driver = _driver;
                _driver = null;
            }

            try { MelsecDiagnostics.Info($"[MelsecRuntime] Disconnect requested: preserveReconnectTarget={preserveReconnectTarget}, hadDriver={driver != null}, simulation={_signalSimulationEnabled}, autoReconnect={_autoReconnectAllowed ?? false}"); } catch { }
            // When preserveReconnectTarget is true, the library's registered connect target is
            // left in place.
            if (!preserveReconnectTarget)
            {
                try { MelsecMcProtocolLibrary.McProtocol.ClearConnectTarget(driver); } catch { }
            }

            // Abort/close the exact driver first.
            try { driver?.AbortCurrentOperation(); } catch { }

            // The same driver is aborted again on the thread pool. Then the library's global
            // target is aborted too, but only when it is a different object from this driver.
            await Task.Run(() =>
            {
                DisconnectDriver(driver);
                try
                {
                    var target = MelsecMcProtocolLibrary.McProtocol.GetTarget();
                    if (target != null && !ReferenceEquals(target, driver))
                        target.AbortCurrentOperation();
                }
                catch { }
            }).ConfigureAwait(false);

            try { MelsecDiagnostics.Info("[MelsecRuntime] Disconnect completed."); } catch { }
            // Runs after _driver was cleared, so IsConnected reports false here.
            SyncSharedState();
        }

        /// <summary>
        /// On success the task yields exactly addresses.Count values, padded with 0 if needed. It
        /// yields an empty list for an empty or all-blank input. It yields null when a stop was
        /// requested, when _mcp is not connected, or when every attempt failed.
        /// </summary>
        public Task<List<ushort>> ReadRawWordsAsync(List<string> addresses)
        {
            var signals = new List<ushort>();
            int expectedCount = addresses != null ? addresses.Count : 0;

            if (expectedCount <= 0)
            {
                MelsecDiagnostics.Warning("[MelsecRuntime] ReadRawWords called with empty address list.");
                return Task.FromResult(signals);
            }

            // Blank entries are dropped and the rest are trimmed, but expectedCount still counts
            // them. For example, ["D0", " ", "D2"] reads two addresses and returns [D0, D2, 0], so
            // the values no longer line up with the original positions.
            string[] addrs = (addresses ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .ToArray();

            if (addrs.Length == 0)
                return Task.FromResult(signals);

            // In simulation mode the method returns synchronously, without touching the PLC or the
            // stop generation.
            if (_signalSimulationEnabled)
            {
                var simulated = GenerateSimulatedSignals(addrs, expectedCount)
                    .Select(v => NormalizeRawWord(v))
                    .ToList();

                return Task.FromResult(simulated);
            }

            // Captured before the task starts, so a DisconnectAsync that happens before the task
            // runs is still detected.
            int stopGeneration = Volatile.Read(ref _stopGeneration);

            return Task.Run(() =>
            {
                if (IsStopRequested(stopGeneration))
                    return null;

                if (!_mcp.IsConnected())
                {
                    SyncSharedState();
                    return null;
                }

                var currentDriver = CurrentDriver;
                // CurrentDriver may be null after a disconnect; in that case one TCP-style attempt
                // is made.
                bool useUdp = currentDriver != null && currentDriver.TransportModeTcpUdp == Type3E_4E_Base.TransportTypeTcpUdp.Udp;
                int maxAttempts = useUdp ? UdpReadRetryCount + 1 : 1;
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    if (IsStopRequested(stopGeneration))
                        return null;

                    // Cleared on every attempt so that values from a failed attempt are not
                    // carried over.
                    signals.Clear();

                    List<McProtocol.Tag> tags;
                    try
                    {
                        // Any exception from the library is treated like an empty result and
                        // counts as a failed attempt.
                        tags = _mcp.ReadMixed(addrs);
                    }
                    catch
                    {
                        tags = null;
                    }

                    if (IsStopRequested(stopGeneration))
                        return null;

                    if (tags != null && tags.Count > 0)
                    {
                        bool hasReadError = false;
                        foreach (var tag in tags)
                        {
                            // The first tag that is null or has error text fails the whole
                            // attempt; partial results are never returned.
                            if (tag != null && string.IsNullOrEmpty(tag.Error))
                                signals.Add(NormalizeRawWord(tag.Value));
                            else
                            {
                                hasReadError = true;
                                break;
                            }
                        }

                        if (!hasReadError)
                        {
                            // Pads with zeros or truncates so the length equals expectedCount.
                            if (signals.Count < expectedCount)
                            {
                                while (signals.Count < expectedCount)
                                    signals.Add(0);
                            }
                            else if (signals.Count > expectedCount)
                            {
                                signals = signals.Take(expectedCount).ToList();
                            }

                            return signals;
                        }

                        MelsecDiagnostics.Warning($"[MelsecRuntime] PLC read error. attempt={attempt}/{maxAttempts}, transport={(useUdp ? "UDP" : "TCP")}");
                    }
                    else
                    {
                        MelsecDiagnostics.Warning($"[MelsecRuntime] PLC read returned no data. attempt={attempt}/{maxAttempts}, transport={(useUdp ? "UDP" : "TCP")}");
                    }

                    if (IsStopRequested(stopGeneration))
                        return null;

                    if (attempt < maxAttempts)
                    {
                        continue;
                    }

                    // After the last failed attempt _mcp is disconnected and the shared state is
                    // refreshed, so later calls return null at the connection check until a
                    // reconnect.
                    _mcp.Disconnect();
                    SyncSharedState();
                    return null;
                }

                // Reached only if maxAttempts were below 1.
                return null;
            });
        }

        /// <summary>
        /// Validates the IP and the network adapter, then picks the frame type from the PLC series.
        /// If the current driver has the same frame type it is reconfigured in place; otherwise a
        /// new one is built. On the reuse path, ip and port are not applied to the object;
        /// ConnectAsync passes them to Connect instead.
        /// </summary>
        private Type3E_4E_Base CreateOrReuseDriverFromValues(
            string ip,
            int port,
            bool useUdp,
            bool useAscii,
            string plcTypeText,
            bool selectedCardOnly,
            string selectedNicName,
            int netNo,
            int staNo,
            int timeoutSec,
            bool registerAsGlobalTarget)
        {
            if (string.IsNullOrWhiteSpace(ip))
                throw new InvalidOperationException("IP is empty");

            if (!LibraryIP.LibraryIP.IsValidIPv4(ip))
                throw new InvalidOperationException("Invalid IP");

            // Select a 4E frame for the iQ-R series.
            Type3E_4E_Base.PlcSeries plcType = Type3E_4E_Base.PlcSeries.Melsec_Q;
            // Parsing ignores case. Text that fails to parse leaves the series at Melsec_Q.
            try
            {
                if (!string.IsNullOrWhiteSpace(plcTypeText))
                    plcType = (Type3E_4E_Base.PlcSeries)Enum.Parse(
                        typeof(Type3E_4E_Base.PlcSeries),
                        plcTypeText,
                        true);
            }
            catch
            {
            }

            // Only Melsec_IQ_R selects the 4E frame; every other series uses the base class.
            bool use4E = plcType == Type3E_4E_Base.PlcSeries.Melsec_IQ_R;

            var comm = useAscii
                ? Type3E_4E_Base.CommTypeEnum.ASCII
                : Type3E_4E_Base.CommTypeEnum.BINARY;

            var transport = useUdp
                ? Type3E_4E_Base.TransportTypeTcpUdp.Udp
                : Type3E_4E_Base.TransportTypeTcpUdp.Tcp;

            string localBindIp = null;
            // The adapter's IPv4 address becomes the local bind address. A missing adapter name or
            // address throws instead of falling back to the default route.
            if (selectedCardOnly)
            {
                if (string.IsNullOrWhiteSpace(selectedNicName))
                    throw new InvalidOperationException("A network adapter must be selected when selected-card-only communication is enabled.");

                localBindIp = NetworkLIbrary.NetLib.GetIpFromNameOfNIC(selectedNicName);
                if (string.IsNullOrWhiteSpace(localBindIp))
                    throw new InvalidOperationException($"The selected network adapter has no usable IPv4 address: '{selectedNicName}'");
            }

            var existing = CurrentDriver;
            // For example, switching from Q to iQ-R changes use4E, so a new object is created
            // instead of reusing the old one.
            if (CanReuseDriverInstance(existing, use4E))
            {
                // The operation in progress is aborted before the options on the live instance are
                // changed.
                DisconnectDriver(existing);
                existing.PlcType = plcType;
                existing.SetAccessOptions(comm, transport, netNo, null, null, staNo, timeoutSec);
                existing.LocalBindIp = string.IsNullOrWhiteSpace(localBindIp) ? null : localBindIp;

                if (registerAsGlobalTarget)
                {
                    try { MelsecMcProtocolLibrary.McProtocol.RegisterConnectTarget(existing); } catch { }
                }

                return existing;
            }

            Type3E_4E_Base item;
            if (use4E)
            {
                item = new Type4E(ip, port, "Melsec_Q")
                {
                    PlcType = plcType
                };
            }
            else
            {
                item = new Type3E_4E_Base(ip, port, plcType);
            }

            item.SetAccessOptions(comm, transport, netNo, null, null, staNo, timeoutSec);
            item.LocalBindIp = string.IsNullOrWhiteSpace(localBindIp) ? null : localBindIp;

            // Registration failures are ignored.
            if (registerAsGlobalTarget)
            {
                try { MelsecMcProtocolLibrary.McProtocol.RegisterConnectTarget(item); } catch { }
            }

            return item;
        }

        /// <summary>
        /// Validation errors throw InvalidOperationException before any state changes. Otherwise
        /// the method returns the driver whether or not the connection succeeded, so callers must
        /// check IsConnected.
        /// </summary>
        public async Task<Type3E_4E_Base> ConnectAsync(
            string ip,
            int port,
            bool useUdp,
            bool useAscii,
            string plcTypeText,
            bool selectedCardOnly,
            string selectedNicName,
            int netNo,
            int staNo,
            int timeoutSec,
            bool registerAsGlobalTarget)
        {
            Type3E_4E_Base oldDriver;

            try { MelsecDiagnostics.Info($"[MelsecRuntime] Connect requested: {ip}:{port}, plcType={plcTypeText}, transport={(useUdp ? "UDP" : "TCP")}, format={(useAscii ? "ASCII" : "Binary")}, autoReconnect={_autoReconnectAllowed ?? false}, simulation={_signalSimulationEnabled}"); } catch { }

            var newDriver = CreateOrReuseDriverFromValues(
                ip,
                port,
                useUdp,
                useAscii,
                plcTypeText,
                selectedCardOnly,
                selectedNicName,
                netNo,
                staNo,
                timeoutSec,
                registerAsGlobalTarget);

            if (newDriver == null)
                return null;

            // The swap happens before the old driver is aborted, so CurrentDriver already reports
            // the new instance while the old one is still shutting down.
            lock (_sync)
            {
                oldDriver = _driver;
                _driver = newDriver;
            }

            if (oldDriver != null && !ReferenceEquals(oldDriver, newDriver))
            {
                try { MelsecDiagnostics.Info("[MelsecRuntime] Replacing previous PLC driver instance."); } catch { }
                // Skipped on reuse, because CreateOrReuseDriverFromValues has already aborted that
                // instance.
                await Task.Run(() => DisconnectDriver(oldDriver)).ConfigureAwait(false);
            }
            else if (oldDriver != null)
            {
                try { MelsecDiagnostics.Info("[MelsecRuntime] Reusing current PLC driver instance."); } catch { }
            }

            // Waits for the background connect to finish; connect errors are logged inside it, not
            // thrown here.
            await ConnectDriverInBackgroundAsync(newDriver, ip, port).ConfigureAwait(false);

            try
            {
                if (newDriver.IsConnected)
                    MelsecDiagnostics.Info($"[MelsecRuntime] Connect completed: {ip}:{port}");
                else
                    MelsecDiagnostics.Warning($"[MelsecRuntime] Connect finished without active session: {ip}:{port}");
            }
            catch { }

            SyncSharedState();

            return newDriver;
        }
        /// <summary>
        /// Logs only when the value changes, but always refreshes the shared state.
        /// </summary>
        public void SetSignalSimulationEnabled(bool enabled)
        {
            var changed = _signalSimulationEnabled != enabled;
            _signalSimulationEnabled = enabled;
            if (changed)
            {
                try { MelsecDiagnostics.Info("[MelsecRuntime] Signal simulation " + (enabled ? "enabled" : "disabled")); } catch { }
            }
            SyncSharedState();
        }

        public bool IsSignalSimulationEnabled()
        {
            return _signalSimulationEnabled;
        }

        /// <summary>
        /// The first call always logs, because null counts as a change. The library setting is
        /// pushed on every call.
        /// </summary>
        public void SetAutoReconnectAllowed(bool allowed)
        {
            var changed = !_autoReconnectAllowed.HasValue || _autoReconnectAllowed.Value != allowed;
            _autoReconnectAllowed = allowed;
            if (changed)
            {
                try { MelsecDiagnostics.Info("[MelsecRuntime] Auto reconnect " + (allowed ? "enabled" : "disabled")); } catch { }
            }
            MelsecMcProtocolLibrary.McProtocol.SetAutoReConnectAllowed(allowed);
        }

        private static bool CanReuseDriverInstance(Type3E_4E_Base driver, bool use4E)
        {
            if (driver == null)
                return false;

            return (driver is Type4E) == use4E;
        }

        /// <summary>
        /// Exceptions are swallowed so that syncing the state never breaks the connect, disconnect
        /// or read paths.
        /// </summary>
        private void SyncSharedState()
        {
            try
            {
                MelsecDriverSharedState.Set(IsConnected(), _signalSimulationEnabled);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Integer types keep their low 16 bits, so 70000 becomes 4464 and -1 becomes 65535.
        /// Floating values are rounded first to the nearest even, so 2.5 becomes 2. Strings are
        /// parsed with the current culture. Null, any other type, or a failure gives 0.
        /// </summary>
        private static ushort NormalizeRawWord(object value)
        {
            try
            {
                if (value == null)
                    return 0;

                if (value is bool) return (ushort)((bool)value ? 1 : 0);
                if (value is byte) return (byte)value;
                if (value is sbyte) return (ushort)(sbyte)value;
                if (value is short) return (ushort)(short)value;
                if (value is ushort) return (ushort)value;
                if (value is int) return (ushort)(int)value;
                if (value is uint) return (ushort)(uint)value;
                if (value is long) return (ushort)(long)value;
                if (value is ulong) return (ushort)(ulong)value;
                if (value is float) return (ushort)(int)Math.Round((double)(float)value);
                if (value is double) return (ushort)(int)Math.Round((double)value);

                // Strings or decoded values from the library are accepted as a
                // final fallback.
                if (value is string s && double.TryParse(s, out double parsed))
                    return (ushort)(int)Math.Round(parsed);
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Produces one value per address from a hash of the upper-cased address plus the current
        /// UTC time of day. Bit devices give 0 or 1, and word devices give a value from 0 to 65535
        /// centred on 32767.5. The list is then padded or truncated to expectedCount.
        /// </summary>
        private List<double> GenerateSimulatedSignals(string[] addrs, int expectedCount)
        {
            var signals = new List<double>();

            try
            {
                // Simulation is local-only and must not touch PLC/network objects.
                // Keep it intentionally simple: a small per-address sinusoid with
                // a per-cycle phase offset.
                var now = DateTime.UtcNow;
                double time = now.TimeOfDay.TotalSeconds;
                _simulationPhase += 0.03d;

                for (int i = 0; i < addrs.Length; i++)
                {
                    string addr = (addrs[i] ?? string.Empty).Trim().ToUpperInvariant();

                    // A multiply-by-31 string hash, masked to be non-negative so the modulo
                    // results below are never negative. The same address always yields the same
                    // offsets.
                    int hash = 17;
                    for (int c = 0; c < addr.Length; c++)
                        hash = unchecked((hash * 31) + addr[c]);
                    hash &= int.MaxValue;

                    // True when the hash is even; it only chooses between the sine and cosine
                    // variants.
                    bool oddAddress = (hash % 2) == 0;
                    // For example, hash 725 gives 725 % 360 = 5 degrees, about 0.087 radians.
                    double phaseOffset = (hash % 360) * (Math.PI / 180.0);
                    double secondaryOffset = ((hash / 7) % 360) * (Math.PI / 180.0);

                    bool isBitDevice = false;
                    try
                    {
                        string devType = null;
                        try { devType = MelsecMcProtocolLibrary.McProtocol.Utility.GetDeviceType(addr); }
                        catch { devType = null; }
                        // An address counts as a bit device only when DeviceHelpers maps the
                        // library's device type to "BIT_DEVICE". Any lookup failure falls back to
                        // word output.
                        isBitDevice = string.Equals(
                            DeviceHelpers.GetDeviceType(string.Empty, devType ?? string.Empty),
                            "BIT_DEVICE",
                            StringComparison.Ordinal);
                    }
                    catch
                    {
                        isBitDevice = false;
                    }

                    if (isBitDevice)
                    {
                        double bitWave = oddAddress
                            ? Math.Sin((time * 2.2d) + phaseOffset + _simulationPhase)
                            : Math.Cos((time * 1.6d) + phaseOffset + (_simulationPhase * 0.7d));
                        // Turns the wave into a square wave: a non-negative value gives 1, a
                        // negative one gives 0.
                        signals.Add(bitWave >= 0d ? 1d : 0d);
                    }
                    else
                    {
                        // The weights 0.78 and 0.22 sum to 1, which keeps wave within -1 to 1.
                        double wave = oddAddress
                            ? (0.78d * Math.Sin((time * 0.65d) + phaseOffset + _simulationPhase))
                              + (0.22d * Math.Cos((time * 1.1d) + secondaryOffset))
                            : (0.78d * Math.Cos((time * 0.65d) + phaseOffset + (_simulationPhase * 0.9d)))
                              + (0.22d * Math.Sin((time * 1.1d) + secondaryOffset));

                        // Maps -1..1 onto 0..65535. For example, a wave of 0 gives 32767.5, which
                        // NormalizeRawWord rounds to the even value 32768.
                        double raw = 32767.5d + (32767.5d * wave);
                        if (raw < 0d) raw = 0d;
                        if (raw > 65535d) raw = 65535d;
                        signals.Add(raw);
                    }
                }
            }
            catch
            {
            }

            // If the loop throws partway, the values generated so far are kept and the rest become
            // zeros.
            if (signals.Count < expectedCount)
            {
                while (signals.Count < expectedCount)
                    signals.Add(0);
            }
            else if (signals.Count > expectedCount)
            {
                signals = signals.Take(expectedCount).ToList();
            }

            return signals;
        }


    }

}
