/*
 * Lists Ethernet and Wi-Fi adapters with their first IPv4 address and mask, reads one adapter's
 * current IPv4 settings by Id, and assigns a static IPv4 address and mask to an adapter.
 * GetEthernetAdapters filters interfaces by type and then through IsExcludedAdapter's name and
 * description keywords. SetStaticIPv4 validates its inputs, resolves the adapter by Id or name,
 * and tries WMI's EnableStatic through reflection first. If that returns false, it runs netsh,
 * requesting elevation through the shell when the process is not an administrator. The class keeps
 * no mutable state, and each call enumerates the system's interfaces again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;

namespace IpChangeLibrary
{
    public static class IpChange
    {
        /// <summary>
        /// Keywords are matched as substrings of the lowercased adapter name and description. For
        /// example, "vEthernet (Default Switch)" is excluded because it contains both "vethernet"
        /// and "switch".
        /// </summary>
        private static readonly string[] ExcludedKeywords = new[]
        {
            // 가상/무선/특정 어댑터
            "bluetooth","virtual","hyper-v","vmware","virtualbox","vbox","vethernet","container",
            "npcap","npf","loopback","bridge","switch","miniport","wi-fi direct","wifidirect","hosted network","tap",
            // VPN/터널/PAN 등
            "tunnel","tunneling","wintun","vpn","ras","ppp","anyconnect","zerotier","hamachi","pan gp","pango"
        };

        /// <summary>
        /// Returns true on the first keyword hit or when the interface type is loopback, tunnel or
        /// unknown. Any exception during the check yields false, so the adapter is kept.
        /// </summary>
        private static bool IsExcludedAdapter(NetworkInterface nic)
        {
            try
            {
                // Both texts are lowercased because the keywords are lowercase and string.Contains
                // compares ordinally, which is case-sensitive.
                string name = (nic?.Name ?? string.Empty).ToLowerInvariant();
                string desc = (nic?.Description ?? string.Empty).ToLowerInvariant();
                foreach (var kw in ExcludedKeywords)
                {
                    if (name.Contains(kw) || desc.Contains(kw))
                        return true;
                }
                switch (nic.NetworkInterfaceType)
                {
                    case NetworkInterfaceType.Loopback:
                    case NetworkInterfaceType.Tunnel:
                    case NetworkInterfaceType.Unknown:
                        return true;
                }
            }
            catch {}
            return false;
        }

        public sealed class AdapterInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string CurrentIp { get; set; }
            public string CurrentMask { get; set; }
            /// <summary>
            /// Returning Name lets a list or combo box bound to AdapterInfo objects show the
            /// adapter's name.
            /// </summary>
            public override string ToString()
            {
                return Name ?? base.ToString();
            }
        }

        public static List<AdapterInfo> GetEthernetAdapters()
        {
            var result = new List<AdapterInfo>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    // Only Ethernet and Wi-Fi interfaces reach the add below; every other type
                    // falls out of the switch without being listed.
                    switch (nic.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Ethernet:
                        case NetworkInterfaceType.Wireless80211:
                            // This break leaves the switch, so excluded adapters are skipped
                            // without being added.
                            if (IsExcludedAdapter(nic)) break;

                            string ip = null, mask = null;
                            try
                            {
                                // Takes the first IPv4 unicast address. An adapter with no IPv4
                                // address, or whose lookup throws, is still listed with null
                                // CurrentIp and CurrentMask.
                                var uni = nic.GetIPProperties().UnicastAddresses
                                    .FirstOrDefault(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                                if (uni != null)
                                {
                                    ip = uni.Address?.ToString();
                                    mask = uni.IPv4Mask?.ToString();
                                }
                            }
                            catch {}

                            result.Add(new AdapterInfo
                            {
                                Id = nic.Id,
                                Name = nic.Name,
                                Description = nic.Description,
                                CurrentIp = ip,
                                CurrentMask = mask
                            });
                            break;
                    }
                }
                catch {}
            }

            // Sorts by name using case-insensitive culture rules. If sorting fails, the unsorted
            // list is returned.
            try { result = result.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList(); } catch {}
            return result;
        }

        /// <summary>
        /// Matches the adapter by Id only, ignoring case. Returns false when no adapter matches,
        /// the adapter has no IPv4 address, the address text is empty, or any call throws.
        /// </summary>
        public static bool TryGetCurrentIpv4(string adapterId, out string ip, out string mask)
        {
            ip = null; mask = null;
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Id, adapterId, StringComparison.OrdinalIgnoreCase));
                if (nic == null) return false;
                var uni = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (uni == null) return false;
                ip = uni.Address?.ToString();
                mask = uni.IPv4Mask?.ToString();
                return !string.IsNullOrEmpty(ip);
            }
            catch { return false; }
        }

        public static void SetStaticIPv4(string adapterIdOrName, string ip, string mask)
        {
            // All three inputs are checked before anything on the system is touched, so bad input
            // throws ArgumentException with no partial change.
            if (string.IsNullOrWhiteSpace(adapterIdOrName)) throw new ArgumentException("adapterIdOrName");
            if (!IsValidIPv4(ip)) throw new ArgumentException("Invalid IPv4 address", nameof(ip));
            if (!IsValidIPv4(mask)) throw new ArgumentException("Invalid subnet mask", nameof(mask));

            string ifaceName = adapterIdOrName;
            string adapterId = null;
            try
            {
                // Accepts either the adapter Id or its display name. If nothing matches, the raw
                // argument is used as the netsh interface name and adapterId stays null, so WMI
                // falls back to matching by description.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Id, adapterIdOrName, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(n.Name, adapterIdOrName, StringComparison.OrdinalIgnoreCase));
                if (nic != null)
                {
                    ifaceName = nic.Name;
                    adapterId = nic.Id;
                }
            }
            catch { }

            // Prefer WMI (C#로 IP 주소 변경), fall back to netsh
            if (TrySetStaticViaWmi(adapterId, ifaceName, ip, mask)) return;
            // netsh either succeeds or throws InvalidOperationException, so this method returns
            // only after one of the two paths has applied the address.
            SetStaticViaNetsh(ifaceName, ip, mask);
        }

        /// <summary>
        /// Uses WMI CIM (runtime-bound) to set a static IPv4 address.
        /// Select the adapter by SettingID (adapter GUID) when provided, otherwise by interface description.
        /// </summary>
        private static bool TrySetStaticViaWmi(string adapterId, string ifaceName, string ip, string mask)
        {
            // Every failure inside, from loading the assembly to invoking the method, ends in the
            // outer catch and returns false, which makes the caller use netsh.
            try
            {
                // System.Management is loaded by name at run time, so this library needs no
                // compile-time reference to it.
                var wmiAsm = Assembly.Load("System.Management");
                if (wmiAsm == null) return false;

                var msType = wmiAsm.GetType("System.Management.ManagementObjectSearcher", true);
                var moGet = msType.GetMethod("Get");

                // 1) Get candidate adapter objects
                var searcher = Activator.CreateInstance(msType, new object[] { "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE" });
                // Get runs the WQL query and returns the collection of adapter configuration
                // objects whose IP is enabled.
                var allObjs = (System.Collections.IEnumerable)moGet.Invoke(searcher, null);

                object chosen = null;
                foreach (var mo in allObjs)
                {
                    try
                    {
                        var moType = mo.GetType();
                        // The "Item" indexer reads a WMI property by name; it is used to fetch
                        // SettingID and Description.
                        var item = moType.GetProperty("Item");
                        string settingId = null;
                        string desc = null;
                        if (item != null)
                        {
                            settingId = item.GetValue(mo, new object[] { "SettingID" }) as string;
                            desc = item.GetValue(mo, new object[] { "Description" }) as string;
                        }

                        // When an Id is known, the adapter is chosen by SettingID, which on
                        // Windows holds the same adapter GUID string as NetworkInterface.Id.
                        if (!string.IsNullOrEmpty(adapterId))
                        {
                            if (!string.IsNullOrEmpty(settingId) && string.Equals(settingId, adapterId, StringComparison.OrdinalIgnoreCase))
                            {
                                chosen = mo;
                                break;
                            }
                        }
                        else
                        {
                            // Fallback: use interface description (may match localized name)
                            if (!string.IsNullOrEmpty(desc) && string.Equals(desc, ifaceName, StringComparison.OrdinalIgnoreCase))
                            {
                                chosen = mo;
                                break;
                            }
                        }
                    }
                    catch { }
                }

                // No matching adapter configuration means WMI cannot be used, so false hands the
                // work to netsh.
                if (chosen == null) return false;

                var moType2 = chosen.GetType();
                var getParams = moType2.GetMethod("GetMethodParameters");
                // This asks for the InvokeMethod(string, object, object) signature. When no
                // overload takes exactly those types, the search below picks the three-parameter
                // overload whose first parameter is the method name.
                var invoke = moType2.GetMethod("InvokeMethod", new[] { typeof(string), typeof(object), typeof(object) });
                if (getParams == null) return false;

                if (invoke == null)
                {
                    // Try to find alternative InvokeMethod overload
                    invoke = moType2.GetMethods()
                        .Where(m => m.Name == "InvokeMethod")
                        .ToArray()
                        .FirstOrDefault(m =>
                        {
                            var ps = m.GetParameters();
                            return ps.Length == 3 && ps[0].ParameterType == typeof(string);
                        });
                }
                if (invoke == null) return false;

                // 3) Prepare parameters
                var inParams = getParams.Invoke(chosen, new object[] { "EnableStatic" });
                var inParamsType = inParams.GetType();
                // Setting the Item indexer by name writes into the named input parameter.
                inParamsType.InvokeMember("Item", BindingFlags.SetProperty, null, inParams, new object[] { "IPAddress", new string[] { ip } });
                inParamsType.InvokeMember("Item", BindingFlags.SetProperty, null, inParams, new object[] { "SubnetMask", new string[] { mask } });

                // 4) Invoke EnableStatic
                var res = invoke.Invoke(chosen, new object[] { "EnableStatic", inParams, null });

                // 5) Validate return code
                uint rc = 1;
                // Scans the result's property collection for ReturnValue and converts it to a
                // uint.
                try
                {
                    var resType = res?.GetType();
                    var props = resType?.GetProperty("Properties")?.GetValue(res) as System.Collections.IEnumerable;
                    if (props != null)
                    {
                        foreach (var p in props)
                        {
                            var pType = p.GetType();
                            var name = pType.GetProperty("Name")?.GetValue(p) as string;
                            if (string.Equals(name, "ReturnValue", StringComparison.OrdinalIgnoreCase))
                            {
                                var val = pType.GetProperty("Value")?.GetValue(p);
                                if (val != null) rc = Convert.ToUInt32(val);
                                break;
                            }
                        }
                    }
                }
                catch { }

                // 0 = success, 1 = reboot required
                return rc == 0 || rc == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If the identity cannot be read, the result is false, and netsh is then started with an
        /// elevation request.
        /// </summary>
        private static bool IsAdministrator()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(id);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        private static void SetStaticViaNetsh(string ifaceName, string ip, string mask)
        {
            // Double quotes are removed so the name cannot end the quoted name= argument early.
            string safeName = (ifaceName ?? string.Empty).Replace("\"", string.Empty);
            // Two netsh syntaxes are tried in order: the ipv4 context first, then the older ip
            // context, which also needs a gateway argument ("none").
            var candidates = new[] {
                $"interface ipv4 set address name=\"{safeName}\" static {ip} {mask}",
                $"interface ip set address name=\"{safeName}\" static {ip} {mask} none"
            };

            Exception lastEx = null;
            int exit = -1;
            foreach (var args in candidates)
            {
                try
                {
                    // Without admin rights, the "runas" verb asks Windows for elevation. Verb is
                    // honoured only because UseShellExecute is true.
                    bool isAdmin = IsAdministrator();
                    var psi = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = args,
                        UseShellExecute = true,
                        Verb = isAdmin ? string.Empty : "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    using (var p = Process.Start(psi))
                    {
                        // Blocks until netsh exits. Exit code 0 returns at once, and a nonzero
                        // code moves on to the next syntax.
                        p.WaitForExit();
                        exit = p.ExitCode;
                        if (p.ExitCode == 0) return; // success
                    }
                }
                catch (Exception ex)
                {
                    // An exception, such as a refused elevation prompt, is recorded, and the loop
                    // still tries the remaining syntax.
                    lastEx = ex;
                }
            }

            // Reached only after both syntaxes fail. exit is the last exit code seen, or -1 if no
            // netsh process completed, and the last recorded exception message is appended when
            // there is one.
            var msg = $"netsh failed. 관리자 권한으로 실행했는지 확인하고, 어댑터 이름 및 IP/서브넷 마스크가 올바른지 확인하세요.";
            if (lastEx != null)
                throw new InvalidOperationException($"{msg} (exit={exit}): {lastEx.Message}");
            throw new InvalidOperationException($"{msg} (exit={exit})");
        }

        /// <summary>
        /// IPAddress.TryParse also accepts shortened forms, so "10.1" passes as 10.0.0.1. Only the
        /// address family is checked, and the same check serves for masks.
        /// </summary>
        private static bool IsValidIPv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return false;
            IPAddress addr;
            if (!IPAddress.TryParse(ip, out addr)) return false;
            return addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }
    }
}
