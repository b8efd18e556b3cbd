using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace SydeFen.NetTools
{
    /// <summary>
    /// Scans the /24 network of an IPv4 address with ping and reports one line per address:
    /// "&lt;address&gt; Reply in N ms", "&lt;address&gt; &lt;IPStatus&gt;" or "&lt;address&gt; Error: ...".
    /// </summary>
    public static class PingTest
    {
        public static async Task ScanAsync(string target, Action<string> onLine, int timeoutMs, int intervalMs, CancellationToken ct)
        {
            string[] parts = (target ?? string.Empty).Trim().Split('.');
            if (parts.Length != 4) { onLine?.Invoke(target + " Error: invalid address"); return; }
            string prefix = string.Join(".", parts, 0, 3) + ".";
            for (int i = 1; i <= 254 && !ct.IsCancellationRequested; i++)
            {
                string ip = prefix + i;
                try
                {
                    using (var pinger = new Ping())
                    {
                        PingReply reply = await pinger.SendPingAsync(ip, timeoutMs);
                        onLine?.Invoke(reply.Status == IPStatus.Success ? ip + " Reply in " + reply.RoundtripTime + " ms" : ip + " " + reply.Status);
                    }
                }
                catch (Exception ex) { onLine?.Invoke(ip + " Error: " + ex.Message); }
                try { await Task.Delay(intervalMs, ct); } catch (TaskCanceledException) { return; }
            }
        }
    }
}
