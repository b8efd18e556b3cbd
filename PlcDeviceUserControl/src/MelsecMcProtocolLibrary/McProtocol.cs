using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelsecMcProtocolLibrary
{
    /// <summary>
    /// Device codes of the MC protocol binary frames (the names are the device prefixes).
    /// </summary>
    public enum MelsecDeviceEnum
    {
        /// <summary>
        /// Each value is written as the device-code byte of binary requests, and each name is
        /// matched as an address prefix, so renaming a member changes which addresses parse.
        /// </summary>
        SM = 0x91, SD = 0xA9, X = 0x9C, Y = 0x9D, M = 0x90, L = 0x92, F = 0x93, V = 0x94, B = 0xA0,
        D = 0xA8, W = 0xB4, TS = 0xC1, TC = 0xC0, TN = 0xC2, STS = 0xC7, STC = 0xC6, STN = 0xC8,
        CS = 0xC4, CC = 0xC3, CN = 0xC5, SB = 0xA1, SW = 0xB5, DX = 0xA2, DY = 0xA3, R = 0xAF, ZR = 0xB0,
        LTS = 0x51, LTC = 0x50, LTN = 0x52
    }

    /// <summary>
    /// MC protocol client: 3E and 4E frames, binary and ASCII, over TCP or UDP. One process-wide
    /// target is registered; the instance calls read through it.
    /// </summary>
    public class McProtocol
    {
        /// <summary>
        /// Guards the single target shared by every McProtocol instance. It is registered and
        /// cleared by the runtime while reads run on worker threads.
        /// </summary>
        private static readonly object _targetSync = new object();
        private static Type3E_4E_Base _target;
        private static volatile bool _autoReConnectAllowed;

        public static void RegisterConnectTarget(Type3E_4E_Base target)
        {
            lock (_targetSync) _target = target;
        }

        /// <summary>Clears the registered target when it is the given one (or when null is given).</summary>
        public static void ClearConnectTarget(Type3E_4E_Base target)
        {
            lock (_targetSync)
            {
                // A null argument clears whatever is registered. Otherwise only the same instance
                // is cleared, so a caller holding an older driver cannot remove a newer
                // registration.
                if (target == null || ReferenceEquals(_target, target))
                    _target = null;
            }
        }

        public static Type3E_4E_Base GetTarget()
        {
            lock (_targetSync) return _target;
        }

        public static void SetAutoReConnectAllowed(bool allowed) => _autoReConnectAllowed = allowed;

        public bool IsConnected()
        {
            var t = GetTarget();
            return t != null && (t.IsConnected || TryReconnect(t));
        }

        public void Disconnect()
        {
            // Only the socket is closed and the target stays registered, so a later IsConnected or
            // ReadMixed can reopen it when auto-reconnect is allowed.
            try { GetTarget()?.AbortCurrentOperation(); } catch { }
        }

        /// <summary>Reads each address (bit devices as 0/1, word devices as one 16-bit word), in order.</summary>
        public List<Tag> ReadMixed(string[] addresses)
        {
            var t = GetTarget();
            var tags = new List<Tag>();
            // When not connected, every address gets a tag with Error set and Value 0, so the
            // count matches the input. A null array gives an empty list.
            if (t == null || !(t.IsConnected || TryReconnect(t)))
            {
                foreach (var a in addresses ?? new string[0]) tags.Add(new Tag { Name = a, Error = "Not connected" });
                return tags;
            }
            foreach (var a in addresses ?? new string[0])
            {
                var tag = new Tag { Name = a };
                // Each address is its own request. A failure is recorded on that tag, and the
                // remaining addresses are still read.
                try { tag.Value = t.ReadOne(a); }
                catch (Exception ex) { tag.Error = ex.Message; }
                tags.Add(tag);
            }
            return tags;
        }

        private static bool TryReconnect(Type3E_4E_Base t)
        {
            // A target that never completed a Connect is not retried, so a failed first connect
            // stays failed until Connect is called again.
            if (!_autoReConnectAllowed || !t.HasConnectedOnce) return false;
            try { t.Connect(t.IP, t.Port); return t.IsConnected; }
            catch { return false; }
        }

        public class Tag
        {
            public string Name { get; set; }
            public ushort Value { get; set; }
            public string Error { get; set; }
        }

        public static class Utility
        {
            /// <summary>
            /// Longest names are tried first, so a prefix such as DX, ZR or LTS wins over a shorter
            /// name it begins with.
            /// </summary>
            private static readonly string[] _prefixes = Enum.GetNames(typeof(MelsecDeviceEnum)).OrderByDescending(n => n.Length).ToArray();

            /// <summary>The device prefix of an address ("W" for "W1C0", "ZR" for "ZR10"); null when the text is no device.</summary>
            public static string GetDeviceType(string address)
            {
                string a = (address ?? string.Empty).Trim().ToUpperInvariant();
                foreach (var p in _prefixes)
                {
                    // The length test requires at least one digit after the prefix, and the rest
                    // must parse in the device's base, so "W" alone is no device.
                    if (a.Length > p.Length && a.StartsWith(p, StringComparison.Ordinal) && TryParseNumber(p, a.Substring(p.Length), out _))
                        return p;
                }
                return null;
            }

            internal static bool TryParseNumber(string device, string text, out int number)
            {
                // Hex-numbered devices read "1C0" as 0x1C0, the others accept decimal digits only.
                // Signs, spaces, a "0x" prefix and int overflow all fail.
                bool hex = DeviceHelpers.GetAsciiDeviceCode(string.Empty, device).FromBase == 16;
                return int.TryParse(text, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out number);
            }
        }

        public class Type3E_4E_Base
        {
            public enum PlcSeries { Melsec_Q, Melsec_L, Melsec_QnA, Melsec_IQ_R }
            public enum CommTypeEnum { ASCII, BINARY }
            public enum TransportTypeTcpUdp { Tcp, Udp }

            /// <summary>
            /// Serializes Connect and Exchange so requests and responses never interleave on one
            /// socket.
            /// </summary>
            private readonly object _io = new object();
            private Socket _socket;
            private ushort _serial;

            public Type3E_4E_Base(string ip, int port, PlcSeries plcType)
            {
                IP = ip;
                Port = port;
                PlcType = plcType;
            }

            public string IP { get; private set; }
            public int Port { get; private set; }
            public PlcSeries PlcType { get; set; }
            public string LocalBindIp { get; set; }
            public CommTypeEnum CommType { get; private set; } = CommTypeEnum.BINARY;
            public TransportTypeTcpUdp TransportModeTcpUdp { get; private set; } = TransportTypeTcpUdp.Tcp;
            public int NetworkNo { get; private set; }
            public int PcNo { get; private set; } = 0xFF;
            public int ModuleIo { get; private set; } = 0x03FF;
            public int ModuleStation { get; private set; }
            public int TimeoutSec { get; private set; } = 3;
            internal bool HasConnectedOnce { get; private set; }
            protected virtual bool Is4E => false;

            public bool IsConnected
            {
                get { var s = _socket; return s != null && (TransportModeTcpUdp == TransportTypeTcpUdp.Udp || s.Connected); }
            }

            public void SetAccessOptions(CommTypeEnum comm, TransportTypeTcpUdp transport, int networkNo, int? moduleIo, int? moduleStation, int pcNo, int timeoutSec)
            {
                CommType = comm;
                TransportModeTcpUdp = transport;
                NetworkNo = networkNo;
                ModuleIo = moduleIo ?? 0x03FF;
                ModuleStation = moduleStation ?? 0;
                PcNo = pcNo;
                // The timeout is at least 1 second. It sets both the socket timeouts and the
                // request timer: 3 gives 3000 ms and a timer value of 12.
                TimeoutSec = Math.Max(1, timeoutSec);
            }

            /// <summary>Opens the socket; throws when the PLC cannot be reached.</summary>
            public void Connect(string ip, int port)
            {
                lock (_io)
                {
                    CloseSocket();
                    IP = ip;
                    Port = port;
                    bool udp = TransportModeTcpUdp == TransportTypeTcpUdp.Udp;
                    var s = new Socket(AddressFamily.InterNetwork, udp ? SocketType.Dgram : SocketType.Stream, udp ? ProtocolType.Udp : ProtocolType.Tcp);
                    s.ReceiveTimeout = s.SendTimeout = TimeoutSec * 1000;
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(LocalBindIp))
                            s.Bind(new IPEndPoint(IPAddress.Parse(LocalBindIp), 0));
                        var ep = new IPEndPoint(IPAddress.Parse(ip), port);
                        // UDP connect only fixes the remote endpoint. TCP uses BeginConnect so the
                        // timeout also bounds the handshake.
                        if (udp) s.Connect(ep);
                        else if (!s.BeginConnect(ep, null, null).AsyncWaitHandle.WaitOne(TimeoutSec * 1000) || !s.Connected)
                            throw new SocketException((int)SocketError.TimedOut);
                    }
                    catch
                    {
                        // On failure _socket stays null, since it was cleared above, and
                        // HasConnectedOnce keeps its value.
                        s.Close();
                        throw;
                    }
                    _socket = s;
                    HasConnectedOnce = true;
                }
            }

            /// <summary>Cancels a pending exchange by closing the socket.</summary>
            public void AbortCurrentOperation()
            {
                // Not taken under _io, so it can run while Exchange is blocked in Receive. The
                // blocked call then fails and Exchange throws.
                CloseSocket();
            }

            private void CloseSocket()
            {
                var s = _socket;
                _socket = null;
                try { s?.Close(); } catch { }
            }

            /// <summary>Reads one point: a bit device as 0/1, a word device as its 16-bit word.</summary>
            internal ushort ReadOne(string address)
            {
                string a = (address ?? string.Empty).Trim().ToUpperInvariant();
                string dev = Utility.GetDeviceType(a);
                if (string.IsNullOrEmpty(dev) || !Utility.TryParseNumber(dev, a.Substring(dev.Length), out int number))
                    throw new ArgumentException("Not a device: " + address);
                bool bit = DeviceHelpers.GetDeviceType(string.Empty, dev) == DeviceHelpers.BIT_DEVICE;
                bool iqr = PlcType == PlcSeries.Melsec_IQ_R;
                // Batch read (0401); subcommand bit 0 = bit units, bit 1 = iQ-R device specification.
                int sub = (bit ? 1 : 0) | (iqr ? 2 : 0);
                byte[] data = Exchange(0x0401, sub, BuildDevice(dev, number, iqr), 1);
                if (CommType == CommTypeEnum.BINARY)
                    return bit ? (ushort)((data[0] >> 4) & 1) : (ushort)(data[0] | (data[1] << 8));
                string text = Encoding.ASCII.GetString(data);
                return bit ? (ushort)(text[0] == '1' ? 1 : 0) : ushort.Parse(text.Substring(0, 4), NumberStyles.HexNumber);
            }

            private byte[] BuildDevice(string dev, int number, bool iqr)
            {
                if (CommType == CommTypeEnum.ASCII)
                {
                    var code = DeviceHelpers.GetAsciiDeviceCode(iqr ? DeviceHelpers.IQR_SERIES : string.Empty, dev);
                    // The number is padded to 6 characters, or 8 for iQ-R, in the device's base;
                    // W1C0 gives "0001C0" outside iQ-R.
                    string num = code.FromBase == 16 ? number.ToString(iqr ? "X8" : "X6") : number.ToString(iqr ? "D8" : "D6");
                    return Encoding.ASCII.GetBytes(code.StandardDevice + num);
                }
                var code2 = (int)(MelsecDeviceEnum)Enum.Parse(typeof(MelsecDeviceEnum), dev);
                // The binary device number is little-endian, 3 bytes or 4 for iQ-R. The device
                // code follows, with an extra zero byte for iQ-R.
                var b = new List<byte> { (byte)number, (byte)(number >> 8), (byte)(number >> 16) };
                if (iqr) b.Add((byte)(number >> 24));
                b.Add((byte)code2);
                if (iqr) b.Add(0);
                return b.ToArray();
            }

            /// <summary>Sends one request and returns the response data after the end code; a non-zero end code throws.</summary>
            private byte[] Exchange(int command, int subcommand, byte[] device, int points)
            {
                lock (_io)
                {
                    // Null after AbortCurrentOperation or a socket error, so reads fail until
                    // Connect runs again.
                    var s = _socket ?? throw new InvalidOperationException("Not connected");
                    ushort serial = ++_serial;
                    byte[] req = CommType == CommTypeEnum.BINARY
                        ? BuildBinary(serial, command, subcommand, device, points)
                        : BuildAscii(serial, command, subcommand, device, points);
                    try
                    {
                        s.Send(req);
                        byte[] resp = Receive(s);
                        return ParseResponse(resp, serial);
                    }
                    catch (SocketException)
                    {
                        // Closing on a socket error makes IsConnected false, so TryReconnect can
                        // reopen the connection.
                        CloseSocket();
                        throw;
                    }
                    catch (ObjectDisposedException)
                    {
                        throw new InvalidOperationException("Connection closed");
                    }
                }
            }

            private byte[] BuildBinary(ushort serial, int command, int subcommand, byte[] device, int points)
            {
                var body = new List<byte>();
                int timer = TimeoutSec * 4;
                body.AddRange(new[] { (byte)timer, (byte)(timer >> 8), (byte)command, (byte)(command >> 8), (byte)subcommand, (byte)(subcommand >> 8) });
                body.AddRange(device);
                body.AddRange(new[] { (byte)points, (byte)(points >> 8) });
                var f = new List<byte>();
                if (Is4E) f.AddRange(new byte[] { 0x54, 0x00, (byte)serial, (byte)(serial >> 8), 0, 0 });
                else f.AddRange(new byte[] { 0x50, 0x00 });
                // The data length counts only the body, from the timer to the point count.
                f.AddRange(new[] { (byte)NetworkNo, (byte)PcNo, (byte)ModuleIo, (byte)(ModuleIo >> 8), (byte)ModuleStation, (byte)body.Count, (byte)(body.Count >> 8) });
                f.AddRange(body);
                return f.ToArray();
            }

            private byte[] BuildAscii(ushort serial, int command, int subcommand, byte[] device, int points)
            {
                string body = (TimeoutSec * 4).ToString("X4") + command.ToString("X4") + subcommand.ToString("X4") + Encoding.ASCII.GetString(device) + points.ToString("X4");
                string head = Is4E ? "5400" + serial.ToString("X4") + "0000" : "5000";
                head += NetworkNo.ToString("X2") + PcNo.ToString("X2") + ModuleIo.ToString("X4") + ModuleStation.ToString("X2") + body.Length.ToString("X4");
                return Encoding.ASCII.GetBytes(head + body);
            }

            private byte[] Receive(Socket s)
            {
                var buf = new byte[4096];
                if (TransportModeTcpUdp == TransportTypeTcpUdp.Udp)
                {
                    int n = s.Receive(buf);
                    return buf.Take(n).ToArray();
                }
                // TCP: read the header up to the data length field, then the rest it announces.
                bool ascii = CommType == CommTypeEnum.ASCII;
                // Length field offset and header size: binary 3E 7 and 9, binary 4E 11 and 13,
                // ASCII 3E 14 and 18, ASCII 4E 22 and 26.
                int lenPos = (ascii ? 14 : 7) + (Is4E ? (ascii ? 8 : 4) : 0);
                int headLen = lenPos + (ascii ? 4 : 2);
                ReadExactly(s, buf, 0, headLen);
                int len = ascii
                    ? int.Parse(Encoding.ASCII.GetString(buf, lenPos, 4), NumberStyles.HexNumber)
                    : buf[lenPos] | (buf[lenPos + 1] << 8);
                if (headLen + len > buf.Length) throw new InvalidOperationException("Response too long");
                ReadExactly(s, buf, headLen, len);
                return buf.Take(headLen + len).ToArray();
            }

            private static void ReadExactly(Socket s, byte[] buf, int offset, int count)
            {
                while (count > 0)
                {
                    int n = s.Receive(buf, offset, count, SocketFlags.None);
                    // Receive returns 0 once the peer has closed. Raising it as a socket error
                    // makes Exchange close the socket.
                    if (n <= 0) throw new SocketException((int)SocketError.ConnectionReset);
                    offset += n;
                    count -= n;
                }
            }

            private byte[] ParseResponse(byte[] r, ushort serial)
            {
                bool ascii = CommType == CommTypeEnum.ASCII;
                // The binary subheader is read low byte first, so bytes D0 00 become "00D0"; both
                // orders are accepted.
                string sub = ascii ? Encoding.ASCII.GetString(r, 0, 4) : (r[0] | (r[1] << 8)).ToString("X4");
                if (sub != (Is4E ? "00D4" : "00D0") && sub != (Is4E ? "D400" : "D000"))
                    throw new InvalidOperationException("Unexpected response subheader " + sub);
                if (Is4E)
                {
                    int got = ascii ? int.Parse(Encoding.ASCII.GetString(r, 4, 4), NumberStyles.HexNumber) : r[2] | (r[3] << 8);
                    // Rejects a late response to an earlier request. 3E frames carry no serial, so
                    // they are not checked.
                    if (got != serial) throw new InvalidOperationException("Serial number mismatch");
                }
                int endPos = (ascii ? 18 : 9) + (Is4E ? (ascii ? 8 : 4) : 0);
                int end = ascii ? int.Parse(Encoding.ASCII.GetString(r, endPos, 4), NumberStyles.HexNumber) : r[endPos] | (r[endPos + 1] << 8);
                // A non-zero end code throws but leaves the socket open, because it is no
                // SocketException.
                if (end != 0) throw new InvalidOperationException("PLC end code 0x" + end.ToString("X4"));
                int dataPos = endPos + (ascii ? 4 : 2);
                return r.Skip(dataPos).ToArray();
            }
        }

        public class Type4E : Type3E_4E_Base
        {
            public Type4E(string ip, int port, string series)
                : base(ip, port, (PlcSeries)Enum.Parse(typeof(PlcSeries), series, true))
            {
            }

            protected override bool Is4E => true;
        }
    }
}
