// STAND-IN for a MELSEC PLC (a device, not rebuilt). It answers the MC protocol batch-read frames
// that SydeFen's McProtocol sends (3E and 4E, binary and ASCII, TCP and UDP) on 127.0.0.1 only,
// from an in-memory device table given on the command line; devices not given read 0.
// Usage: mono PlcStandIn.exe <port> [D100=1234 M5=1 ...]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MelsecMcProtocolLibrary;

namespace PlcStandIn
{
    public sealed class PlcStandInServer : IDisposable
    {
        /// <summary>Points per device; a read past it is refused with end code 0xC056.</summary>
        public const int DevicePoints = 65536;
        private readonly ConcurrentDictionary<string, ushort> _devices = new ConcurrentDictionary<string, ushort>();
        private TcpListener _tcp;
        private UdpClient _udp;
        private volatile bool _stopped;

        public int Port { get; private set; }

        public static void Main(string[] args)
        {
            var server = new PlcStandInServer();
            server.Start(args.Length > 0 ? int.Parse(args[0]) : 5000, args.Skip(1));
            Console.WriteLine("PLC stand-in listening on 127.0.0.1:" + server.Port + " (TCP and UDP). Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Values like "D100=1234" or "M5=1"; a port of 0 takes a free one.</summary>
        public void Start(int port, IEnumerable<string> values)
        {
            foreach (var v in values ?? Enumerable.Empty<string>())
            {
                var kv = v.Split('=');
                string dev = McProtocol.Utility.GetDeviceType(kv[0]) ?? throw new ArgumentException("Not a device: " + kv[0]);
                McProtocol.Utility.TryParseNumber(dev, kv[0].Trim().ToUpperInvariant().Substring(dev.Length), out int n);
                _devices[dev + ":" + n] = (ushort)int.Parse(kv[1]);
            }
            _tcp = new TcpListener(IPAddress.Loopback, port);
            _tcp.Start();
            Port = ((IPEndPoint)_tcp.LocalEndpoint).Port;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            new Thread(UdpLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            try { _tcp?.Stop(); } catch { }
            try { _udp?.Close(); } catch { }
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient c;
                try { c = _tcp.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient c)
        {
            using (c)
            {
                var s = c.GetStream();
                var buf = new byte[4096];
                int have = 0;
                while (!_stopped)
                {
                    int n;
                    try { n = s.Read(buf, have, buf.Length - have); } catch { return; }
                    if (n <= 0) return;
                    have += n;
                    int used;
                    while ((used = FrameLength(buf, have)) > 0)
                    {
                        byte[] reply = Answer(buf.Take(used).ToArray());
                        s.Write(reply, 0, reply.Length);
                        Array.Copy(buf, used, buf, 0, have - used);
                        have -= used;
                    }
                }
            }
        }

        private void UdpLoop()
        {
            while (!_stopped)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] req;
                try { req = _udp.Receive(ref from); } catch { return; }
                try { byte[] reply = Answer(req); _udp.Send(reply, reply.Length, from); } catch { }
            }
        }

        /// <summary>The whole request's length once it is in the buffer, else 0.</summary>
        private static int FrameLength(byte[] b, int have)
        {
            bool ascii = have >= 2 && b[0] == '5';
            bool is4E = ascii ? have >= 2 && b[1] == '4' : have >= 1 && b[0] == 0x54;
            int lenPos = (ascii ? 14 : 7) + (is4E ? (ascii ? 8 : 4) : 0);
            int head = lenPos + (ascii ? 4 : 2);
            if (have < head) return 0;
            int len = ascii ? int.Parse(Encoding.ASCII.GetString(b, lenPos, 4), NumberStyles.HexNumber) : b[lenPos] | (b[lenPos + 1] << 8);
            return have >= head + len ? head + len : 0;
        }

        private byte[] Answer(byte[] q)
        {
            bool ascii = q[0] == '5';
            bool is4E = ascii ? q[1] == '4' : q[0] == 0x54;
            string a = ascii ? Encoding.ASCII.GetString(q) : null;
            int p = (ascii ? 18 : 9) + (is4E ? (ascii ? 8 : 4) : 0);  // after the length field: monitoring timer
            int Hex(int at, int len) => int.Parse(a.Substring(at, len), NumberStyles.HexNumber);
            int Le(int at, int len) { int v = 0; for (int i = len - 1; i >= 0; i--) v = (v << 8) | q[at + i]; return v; }
            int command = ascii ? Hex(p + 4, 4) : Le(p + 2, 2);
            int sub = ascii ? Hex(p + 8, 4) : Le(p + 4, 2);
            bool bits = (sub & 1) != 0, iqr = (sub & 2) != 0;
            int d = p + (ascii ? 12 : 6);
            string dev; int number, points;
            if (ascii)
            {
                int cl = iqr ? 4 : 2, nl = iqr ? 8 : 6;
                dev = a.Substring(d, cl).TrimEnd('*');
                if (!iqr) dev = dev == "SS" ? "STS" : dev == "SC" ? "STC" : dev == "SN" ? "STN" : dev;
                bool hex = DeviceHelpers.GetAsciiDeviceCode(string.Empty, dev).FromBase == 16;
                number = int.Parse(a.Substring(d + cl, nl), hex ? NumberStyles.HexNumber : NumberStyles.None);
                points = Hex(d + cl + nl, 4);
            }
            else
            {
                int nl = iqr ? 4 : 3;
                number = Le(d, nl);
                dev = Enum.GetName(typeof(MelsecDeviceEnum), q[d + nl]);
                points = Le(d + nl + (iqr ? 2 : 1), 2);
            }
            int end = 0;
            if (command != 0x0401) end = 0xC059;
            else if (dev == null) end = 0xC05B;
            else if (number + points > DevicePoints) end = 0xC056;
            var values = new List<ushort>();
            for (int i = 0; end == 0 && i < points; i++)
            {
                _devices.TryGetValue(dev + ":" + (number + i), out ushort v);
                values.Add(v);
            }
            return Reply(q, ascii, is4E, end, bits, values);
        }

        private static byte[] Reply(byte[] q, bool ascii, bool is4E, int end, bool bits, List<ushort> values)
        {
            int route = is4E ? (ascii ? 12 : 6) : (ascii ? 4 : 2);   // net, pc, module i/o and station follow the subheader
            if (ascii)
            {
                string data = end != 0 ? "" : bits ? string.Concat(values.Select(v => v != 0 ? "1" : "0")) : string.Concat(values.Select(v => v.ToString("X4")));
                string head = (is4E ? "D4" : "D0") + Encoding.ASCII.GetString(q, 2, route - 2 + 10);
                return Encoding.ASCII.GetBytes(head + (4 + data.Length).ToString("X4") + end.ToString("X4") + data);
            }
            var body = new List<byte>();
            if (end == 0 && bits)
                for (int i = 0; i < values.Count; i += 2)
                    body.Add((byte)((values[i] != 0 ? 0x10 : 0) | (i + 1 < values.Count && values[i + 1] != 0 ? 1 : 0)));
            else if (end == 0)
                foreach (var v in values) body.AddRange(new[] { (byte)v, (byte)(v >> 8) });
            var r = new List<byte> { (byte)(is4E ? 0xD4 : 0xD0) };
            r.AddRange(q.Skip(1).Take(route - 1 + 5));
            r.AddRange(new[] { (byte)(body.Count + 2), (byte)((body.Count + 2) >> 8), (byte)end, (byte)(end >> 8) });
            r.AddRange(body);
            return r.ToArray();
        }
    }
}
