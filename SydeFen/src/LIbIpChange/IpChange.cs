/*
 * Lists the machine's physical wired and wireless network interfaces and switches one of them
 * between a static IPv4 address/mask and DHCP. Callers name an adapter by interface Id or friendly
 * name, and each setter resolves that to a name, an Id and an IPv4 interface index. It first tries
 * the adapter's WMI configuration methods, loading System.Management by reflection, and falls back
 * to running netsh after an administrator check. The static path then polls the live interface
 * until the requested address and mask appear. _lastWmiLoadError is the only shared state: each
 * WMI attempt writes it, and the administrator check reads it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;

namespace LIbIpChange {
    /// <summary>
    /// 유선/무선 인터페이스만 나열하고 IP(4)/서브넷을 변경하는 기능을 제공합니다.
    /// </summary>
    public static class IpChange {
        /// <summary>
        /// Holds the message of the most recent failed System.Management load, or null after a
        /// successful load; each WMI attempt overwrites it, so the error text reports only the
        /// latest attempt.
        /// </summary>
        private static string _lastWmiLoadError = null;
        /// <summary>
        /// 유선/무선(이더넷/WiFi) 인터페이스 정보
        /// </summary>
        public sealed class AdapterInfo {
            /// <summary>
            /// Compared case-insensitively against WMI SettingID and used by TryGetCurrentIpv4 to
            /// find the interface again.
            /// </summary>
            public string Id { get; set; } // e.g. GUID used as WMI SettingID
            public string Name { get; set; } // friendly interface name
            public string NetworkInterfaceDescription { get; set; }
            /// <summary>
            /// Stays null when the interface exposes no IPv4 properties; when present it lets netsh
            /// address the interface by number instead of by name.
            /// </summary>
            public int? Ipv4IfIndex { get; set; }
            /// <summary>
            /// Only the first IPv4 unicast address is captured; null if the interface has none or
            /// reading its properties failed.
            /// </summary>
            public string CurrentIp { get; set; }
            public string CurrentMask { get; set; }
            /// <summary>
            /// Falls back to the type name when Name is null, so list bindings never show an empty
            /// entry.
            /// </summary>
            public override string ToString() => Name ?? base.ToString();
        }

        // Keywords to exclude virtual / tunnel / wireless-special adapters
        private static readonly string[] ExcludedKeywords = new[] {
            "bluetooth", "virtual", "hyper-v", "vmware", "virtualbox", "vbox", "vethernet", "container",
            "npcap", "npf", "loopback", "bridge", "switch", "miniport", "wi-fi direct", "wifidirect", "hosted network",
            "tap", "tunnel", "tunneling", "wintun", "vpn", "ras", "ppp", "anyconnect", "zerotier", "hamachi", "pan gp", "pango"
        };

        /// <summary>
        /// Matches each keyword as a substring of the lowercased name and description, so a keyword
        /// anywhere in either string excludes the adapter.
        /// </summary>
        private static bool IsExcludedAdapter(NetworkInterface nic) {
            try {
                var name = (nic?.Name ?? string.Empty).ToLowerInvariant();
                var desc = (nic?.Description ?? string.Empty).ToLowerInvariant();

                foreach (var kw in ExcludedKeywords) {
                    // One hit in either the name or the description is enough; the remaining
                    // keywords are not checked.
                    if (name.Contains(kw) || desc.Contains(kw)) return true;
                }

                // Exclude loopback/tunnel/common virtual types
                switch (nic.NetworkInterfaceType) {
                    // GetEthernetAdapters has already kept only Ethernet and Wireless80211 before
                    // calling, so for that caller these type cases never change the result.
                    case NetworkInterfaceType.Loopback:
                    case NetworkInterfaceType.Tunnel:
                    case NetworkInterfaceType.Unknown:
                        return true;
                }
            } catch { }
            // Reached when nothing matched or reading the adapter threw; a null nic throws at the
            // type switch, is caught, and is reported as not excluded.
            return false;
        }

        /// <summary>
        /// 시스템의 이더넷/WiFi 어댑터들을 반환합니다.
        /// </summary>
        public static List<AdapterInfo> GetEthernetAdapters() {
            // The result is never null; with no qualifying adapters an empty list comes back.
            var list = new List<AdapterInfo>();

            // Reads live OS state on every call, so the list is a snapshot that later address
            // changes won't update.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
                try {
                    var type = nic.NetworkInterfaceType;
                    // Only allow physical general-purpose wired/wireless adapters
                    if (type != NetworkInterfaceType.Ethernet && type != NetworkInterfaceType.Wireless80211)
                        continue;

                    // Skip virtual/tunnel/bluetooth/ras etc.
                    if (IsExcludedAdapter(nic)) continue;

                    // These null defaults survive when reading IP properties throws, so the
                    // adapter is still listed but has no address, mask or index.
                    string ip = null, mask = null;
                    int? idx = null;
                    try {
                        var ipProps = nic.GetIPProperties();
                        var v4 = ipProps.GetIPv4Properties();
                        // This index is what the netsh fallback uses as name=<index>.
                        if (v4 != null) idx = v4.Index;

                        // IPv6 link-local/global addresses를 제외하고 IPv4만 선택
                        var ipv4 = ipProps.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                        // With several IPv4 addresses, only the first one enumerated is reported.
                        if (ipv4 != null) {
                            ip = ipv4.Address?.ToString();
                            mask = ipv4.IPv4Mask != null ? ipv4.IPv4Mask.ToString() : null;
                        }
                    }
                    catch { }

                    // The outer try skips, without any report, an adapter whose type or properties
                    // throw before it is added.
                    list.Add(new AdapterInfo {
                        Id = nic.Id,
                        Name = nic.Name,
                        NetworkInterfaceDescription = nic.Description,
                        Ipv4IfIndex = idx,
                        CurrentIp = ip,
                        CurrentMask = mask
                    });
                } catch { }
            }

            // Sorts by friendly name case-insensitively under the current culture; if sorting
            // throws, the list stays in enumeration order.
            try {
                // Prefer interface name sorted
                list = list.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            } catch { }

            return list;
        }

        /// <summary>
        /// 현재 IPv4/마스크 조회 (adapter.Id 기반)
        /// </summary>
        public static bool TryGetCurrentIpv4(string adapterId, out string ip, out string mask) {
            // Both outputs are cleared first, so every false return leaves them null.
            ip = null; mask = null;
            try {
                // Matches on Id only, never on friendly name; WaitForStaticApply resolves a name
                // to an Id before calling here.
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => string.Equals(n.Id, adapterId, StringComparison.OrdinalIgnoreCase));
                if (nic == null) return false;
                var ipProps = nic.GetIPProperties();
                var ipv4 = ipProps.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                // An interface that is up but has no IPv4 address yields false, not an empty
                // string.
                if (ipv4 == null) return false;
                ip = ipv4.Address?.ToString();
                mask = ipv4.IPv4Mask != null ? ipv4.IPv4Mask.ToString() : null;
                // True needs a non-empty IP; the mask may still be null on a true result.
                return !string.IsNullOrEmpty(ip);
            }
            catch { return false; }
        }

        /// <summary>
        /// 인터페이스 이름(또는 Id)과 IPv4/서브넷마스크 설정
        /// </summary>
        public static void SetStaticIPv4(string adapterIdOrName, string ip, string mask) {
            // All three checks run before any system change, so bad input never leaves the adapter
            // half-configured.
            if (string.IsNullOrWhiteSpace(adapterIdOrName)) throw new ArgumentException("adapterIdOrName");
            // IsValidIPv4 only checks for an IPv4 literal, so the mask is validated by format, not
            // for contiguous bits.
            if (!IsValidIPv4(ip)) throw new ArgumentException("Invalid IPv4 address", nameof(ip));
            if (!IsValidIPv4(mask)) throw new ArgumentException("Invalid subnet mask", nameof(mask));

            // Resolve adapter: prefer interface name; resolve friendly/id to NetworkInterface when possible
            string resolvedName = adapterIdOrName;
            // These defaults remain when no interface matches: the raw input is used as the name,
            // and Id and index stay null.
            string resolvedId = null;
            int? resolvedIndex = null;

            try {
                // Matches either Id or Name, and the first interface in enumeration order wins.
                var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Id, adapterIdOrName, StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(n.Name, adapterIdOrName, StringComparison.OrdinalIgnoreCase));
                if (nic != null) {
                    // The friendly name is kept for netsh name="..." arguments and for the WMI
                    // description match when no Id is found.
                    resolvedName = nic.Name; // prefer friendly name for netsh
                    resolvedId = nic.Id;    // often GUID

                    try {
                        var ipProps = nic.GetIPProperties();
                        var v4 = ipProps?.GetIPv4Properties();
                        // The index is optional; if IPv4 properties can't be read, netsh uses only
                        // the name-based attempts.
                        if (v4 != null) resolvedIndex = v4.Index;
                    } catch { }
                }
            } catch { }

            // Try WMI via reflection (System.Management may not be referenced)
            if (TrySetStaticViaWmi(resolvedId, resolvedName, ip, mask)) {
                // A WMI success is still confirmed by polling, 8 × 250 ms ≈ 2 s. If the address
                // doesn't appear, control falls through to netsh instead of failing.
                if (WaitForStaticApply(resolvedId ?? adapterIdOrName, ip, mask, retries: 8, delayMs: 250)) {
                    return;
                }
            }

            // The administrator check guards only the netsh path; the WMI attempt above runs
            // without it.
            EnsureCanModifyNetwork();
            SetStaticViaNetsh(resolvedName, ip, mask, resolvedIndex);

            // netsh gets a longer window, 12 × 250 ms ≈ 3 s. Only here does a missing address
            // raise an error.
            if (!WaitForStaticApply(resolvedId ?? adapterIdOrName, ip, mask, retries: 12, delayMs: 250)) {
                throw new InvalidOperationException($"정적 IP 적용 확인에 실패했습니다. expected={ip}/{mask}");
            }
        }

        /// <summary>
        /// Returns true as soon as the interface reports the expected IP and an equivalent mask;
        /// otherwise it sleeps and retries.
        /// </summary>
        private static bool WaitForStaticApply(string adapterIdOrName, string expectedIp, string expectedMask, int retries, int delayMs) {
            // Blank input gives false at once, with no polling.
            if (string.IsNullOrWhiteSpace(adapterIdOrName)) return false;

            // TryGetCurrentIpv4 uses adapter Id (GUID). If caller gave friendly name, resolve first.
            string adapterId = ResolveAdapterId(adapterIdOrName) ?? adapterIdOrName;

            // The sleep also follows the last failed attempt, so a full miss waits retries ×
            // delayMs, e.g. 12 × 250 = 3000 ms.
            for (int i = 0; i < retries; i++) {
                // A failed read counts as a miss for this attempt and does not end the loop.
                if (TryGetCurrentIpv4(adapterId, out var ip, out var mask)) {
                    if (string.Equals(ip ?? string.Empty, expectedIp ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                        AreEquivalentIpv4(mask, expectedMask)) {
                        return true;
                    }
                }

                System.Threading.Thread.Sleep(delayMs);
            }

            return false;
        }

        /// <summary>
        /// Turns a friendly name or Id into the interface Id, matching the way the setters resolve
        /// adapters.
        /// </summary>
        private static string ResolveAdapterId(string adapterIdOrName) {
            try {
                var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Id, adapterIdOrName, StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(n.Name, adapterIdOrName, StringComparison.OrdinalIgnoreCase));
                // Null when nothing matched; the caller then falls back to the original input.
                return nic?.Id;
            } catch {
                // Enumeration failures give null as well, so the caller's fallback also covers
                // errors.
                return null;
            }
        }

        /// <summary>
        /// Compares two address strings first by trimmed text, then by parsed value.
        /// </summary>
        private static bool AreEquivalentIpv4(string a, string b) {
            // Fast path: two nulls, or two blanks, compare equal as empty strings.
            if (string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            // Both strings must parse for a value comparison. IPv4 and IPv6 forms of different
            // families never compare equal.
            if (IPAddress.TryParse((a ?? string.Empty).Trim(), out var aa) &&
                IPAddress.TryParse((b ?? string.Empty).Trim(), out var bb)) {
                return aa.Equals(bb);
            }
            // Differing text where either side fails to parse counts as a mismatch.
            return false;
        }

        /// <summary>
        /// DHCP 전환
        /// </summary>
        public static void SetDhcpIPv4(string adapterIdOrName) {
            // Only a blank identifier is rejected; an unknown one is passed on unchanged to WMI
            // and netsh.
            if (string.IsNullOrWhiteSpace(adapterIdOrName)) throw new ArgumentException("adapterIdOrName");

            // Resolve adapter: prefer interface name; resolve friendly/id to NetworkInterface when possible
            string resolvedName = adapterIdOrName;
            // Stays null when no interface matches, which makes the WMI lookup fall back to a
            // description match on the raw input.
            string resolvedId = null;
            int? resolvedIndex = null;

            try {
                var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Id, adapterIdOrName, StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(n.Name, adapterIdOrName, StringComparison.OrdinalIgnoreCase));
                if (nic != null) {
                    resolvedName = nic.Name;
                    resolvedId = nic.Id;

                    try {
                        var ipProps = nic.GetIPProperties();
                        var v4 = ipProps?.GetIPv4Properties();
                        if (v4 != null) resolvedIndex = v4.Index;
                    } catch { }
                }
            } catch { }

            // Unlike the static path, a WMI success returns at once, with no check that DHCP took
            // effect.
            if (TrySetDhcpViaWmi(resolvedId, resolvedName)) return;

            // The administrator check guards only the netsh fallback.
            EnsureCanModifyNetwork();
            // netsh failures surface as InvalidOperationException from here.
            SetDhcpViaNetsh(resolvedName, resolvedIndex);
        }

        /// <summary>
        /// Throws unless the process token is in the Administrators role, so netsh is never started
        /// without elevation.
        /// </summary>
        private static void EnsureCanModifyNetwork() {
            // Only rely on Administrator token check. WMI may be unavailable unless System.Management is referenced.
            if (IsAdministrator()) return;

            // The base message is always included; WMI load details are appended only when the
            // last load failed.
            var msg = new StringBuilder();
            msg.Append("관리자 권한이 필요합니다. 프로그램을 관리자 권한으로 다시 실행하세요.");
            // _lastWmiLoadError reflects whichever WMI attempt ran last, which in the setters is
            // the one just before this call.
            if (!string.IsNullOrWhiteSpace(_lastWmiLoadError)) {
                msg.Append(" WMI 경로를 사용할 수 없습니다(System.Management 로드 실패): ");
                msg.Append(_lastWmiLoadError);
            }

            // Callers see InvalidOperationException for missing elevation, the same type netsh
            // failures use.
            throw new InvalidOperationException(msg.ToString());
        }

        #region WMI (System.Management via reflection)
        /// <summary>
        /// Returns false instead of throwing on any failure, so SetStaticIPv4 can fall back to
        /// netsh.
        /// </summary>
        private static bool TrySetStaticViaWmi(string adapterId, string ifaceName, string ip, string mask) {
            try {
                // Load System.Management assembly at runtime so compilation doesn't require the reference
                System.Reflection.Assembly mgmtAssembly = null;
                try {
                    // Loading by simple name at runtime keeps the project buildable without a
                    // System.Management reference.
                    mgmtAssembly = System.Reflection.Assembly.Load("System.Management");
                    // A successful load clears the previous error, so EnsureCanModifyNetwork won't
                    // report a stale one.
                    _lastWmiLoadError = null;
                } catch (Exception alEx) {
                    _lastWmiLoadError = alEx.Message;
                    return false;
                }
                // Kept as a guard even though a failed load already returned above.
                if (mgmtAssembly == null) return false;

                // throwOnError is true, so a missing type throws and the outer catch turns that
                // into false.
                var searcherType = mgmtAssembly.GetType("System.Management.ManagementObjectSearcher", true);
                // Only IP-enabled configurations are searched, so an adapter without IP enabled is
                // never found here and goes to netsh.
                var searcher = Activator.CreateInstance(searcherType, new object[] { "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE" });
                var getMethod = searcherType.GetMethod("Get");
                // Invoking Get runs the query; a null or non-enumerable result ends the attempt.
                var results = getMethod.Invoke(searcher, null) as System.Collections.IEnumerable;
                if (results == null) return false;

                object target = null;
                // Stops at the first match; configurations whose properties throw are skipped by
                // the inner catch.
                foreach (var item in results) {
                    try {
                        var itemType = item.GetType();
                        // Use indexer property "Item" to access properties
                        var indexer = itemType.GetProperty("Item");
                        string settingId = null, description = null;
                        if (indexer != null) {
                            settingId = indexer.GetValue(item, new object[] { "SettingID" }) as string;
                            description = indexer.GetValue(item, new object[] { "Description" }) as string;
                        }

                        // When an Id is known, only SettingID is compared. Description is compared
                        // with ifaceName only when no Id was resolved.
                        if (!string.IsNullOrEmpty(adapterId)) {
                            if (!string.IsNullOrEmpty(settingId) && string.Equals(settingId, adapterId, StringComparison.OrdinalIgnoreCase)) {
                                target = item; break;
                            }
                        } else {
                            if (!string.IsNullOrEmpty(description) && string.Equals(description, ifaceName, StringComparison.OrdinalIgnoreCase)) {
                                target = item; break;
                            }
                        }
                    }
                    catch { }
                }

                // With no matching configuration, the caller falls back to netsh.
                if (target == null) return false;

                var objType = target.GetType();
                // GetMethodParameters builds the input-parameter object that EnableStatic needs.
                var getMethodParams = objType.GetMethod("GetMethodParameters");

                // InvokeMethod has two signatures: (string, params object[]) and (string, object, object)
                var invoke2 = objType.GetMethod("InvokeMethod", new[] { typeof(string), typeof(object), typeof(object) });
                // Without GetMethodParameters, no input object can be built, so the attempt stops.
                if (getMethodParams == null) return false;
                // Fallback lookup: the first InvokeMethod overload with three parameters and a
                // string first parameter.
                if (invoke2 == null) {
                    // fallback: find any InvokeMethod with 3 params
                    var candidates = objType.GetMethods().Where(m => m.Name == "InvokeMethod").ToArray();
                    invoke2 = candidates.FirstOrDefault(m => { var ps = m.GetParameters(); return ps.Length == 3 && ps[0].ParameterType == typeof(string); });
                }

                // If no usable overload exists, WMI can't be called and netsh takes over.
                if (invoke2 == null) return false;

                // Returns an in-parameter object whose properties are set by name through the same
                // "Item" indexer.
                var parameters = getMethodParams.Invoke(target, new object[] { "EnableStatic" });
                var paramType = parameters.GetType();
                // EnableStatic takes arrays. One-element arrays pair this single IP with the mask
                // set on the next line at the same position.
                paramType.InvokeMember("Item", System.Reflection.BindingFlags.SetProperty, null, parameters, new object[] { "IPAddress", new string[] { ip } });
                paramType.InvokeMember("Item", System.Reflection.BindingFlags.SetProperty, null, parameters, new object[] { "SubnetMask", new string[] { mask } });

                // The third argument, the invoke options, is null; the call returns the
                // out-parameter object holding ReturnValue.
                var outObj = invoke2.Invoke(target, new object[] { "EnableStatic", parameters, null });
                // Starting at 1 makes a missing or unreadable ReturnValue count as failure.
                uint ret = 1;
                try {
                    var outType = outObj?.GetType();
                    // Walks the out-parameters' Properties collection by reflection to find the
                    // property named ReturnValue.
                    var propsObj = outType?.GetProperty("Properties")?.GetValue(outObj) as System.Collections.IEnumerable;
                    if (propsObj != null) {
                        foreach (var p in propsObj) {
                            var pType = p.GetType();
                            var name = pType.GetProperty("Name")?.GetValue(p) as string;
                            if (string.Equals(name, "ReturnValue", StringComparison.OrdinalIgnoreCase)) {
                                var pValueProp = pType.GetProperty("Value");
                                var pVal = pValueProp?.GetValue(p);
                                // Convert.ToUInt32 accepts the boxed numeric type WMI returns; a
                                // conversion error is swallowed and leaves ret at 1.
                                if (pVal != null) ret = Convert.ToUInt32(pVal);
                                break;
                            }
                        }
                    }
                } catch { }

                // Only 0 counts as success; any other code sends the caller to netsh.
                return ret == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same lookup as the static variant, but it calls EnableDHCP, which needs no input
        /// parameters.
        /// </summary>
        private static bool TrySetDhcpViaWmi(string adapterId, string ifaceName) {
            try {
                System.Reflection.Assembly mgmtAssembly = null;
                try {
                    // Each attempt reloads the assembly by name and refreshes _lastWmiLoadError.
                    mgmtAssembly = System.Reflection.Assembly.Load("System.Management");
                    _lastWmiLoadError = null;
                } catch (Exception alEx) {
                    _lastWmiLoadError = alEx.Message;
                    return false;
                }
                // Kept as a guard even though a failed load already returned above.
                if (mgmtAssembly == null) return false;

                var searcherType = mgmtAssembly.GetType("System.Management.ManagementObjectSearcher", true);
                // Only IP-enabled configurations can be matched, as in the static path.
                var searcher = Activator.CreateInstance(searcherType, new object[] { "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE" });
                var getMethod = searcherType.GetMethod("Get");
                var results = getMethod.Invoke(searcher, null) as System.Collections.IEnumerable;
                if (results == null) return false;

                object target = null;
                foreach (var item in results) {
                    try {
                        var itemType = item.GetType();
                        // The "Item" indexer returns WMI property values by name.
                        var indexer = itemType.GetProperty("Item");
                        string settingId = null, description = null;
                        if (indexer != null) {
                            settingId = indexer.GetValue(item, new object[] { "SettingID" }) as string;
                            description = indexer.GetValue(item, new object[] { "Description" }) as string;
                        }

                        // SettingID is compared when an Id is known; otherwise Description is
                        // compared with the resolved or raw name.
                        if (!string.IsNullOrEmpty(adapterId)) {
                            if (!string.IsNullOrEmpty(settingId) && string.Equals(settingId, adapterId, StringComparison.OrdinalIgnoreCase)) {
                                target = item; break;
                            }
                        } else {
                            if (!string.IsNullOrEmpty(description) && string.Equals(description, ifaceName, StringComparison.OrdinalIgnoreCase)) {
                                target = item; break;
                            }
                        }
                    }
                    catch { }
                }

                // No match returns false, so SetDhcpIPv4 falls back to netsh.
                if (target == null) return false;

                var objType = target.GetType();
                // find InvokeMethod(string, object, object) variant
                var invoke = objType.GetMethod("InvokeMethod", new[] { typeof(string), typeof(object), typeof(object) });
                // Fallback: the first three-parameter InvokeMethod overload whose first parameter
                // is a string.
                if (invoke == null) {
                    var cands = objType.GetMethods().Where(m => m.Name == "InvokeMethod").ToArray();
                    invoke = cands.FirstOrDefault(m => { var ps = m.GetParameters(); return ps.Length == 3 && ps[0].ParameterType == typeof(string); });
                }
                if (invoke == null) return false;
                // Both the in-parameters and the options are null, because EnableDHCP takes no
                // arguments.
                var outObj = invoke.Invoke(target, new object[] { "EnableDHCP", null, null });

                // Starting at 1 means an unreadable result counts as failure.
                uint ret = 1;
                try {
                    var outType = outObj?.GetType();
                    var propsObj = outType?.GetProperty("Properties")?.GetValue(outObj) as System.Collections.IEnumerable;
                    if (propsObj != null) {
                        foreach (var p in propsObj) {
                            var pType = p.GetType();
                            var name = pType.GetProperty("Name")?.GetValue(p) as string;
                            if (string.Equals(name, "ReturnValue", StringComparison.OrdinalIgnoreCase)) {
                                var pValueProp = pType.GetProperty("Value");
                                var pVal = pValueProp?.GetValue(p);
                                if (pVal != null) ret = Convert.ToUInt32(pVal);
                                break;
                            }
                        }
                    }
                } catch { }

                // Any nonzero WMI code sends the caller to netsh.
                return ret == 0;
            }
            catch { return false; }
        }
        #endregion

        #region helpers
        /// <summary>
        /// Any failure reading the token counts as not administrator.
        /// </summary>
        private static bool IsAdministrator() {
            try {
                // The using block disposes the identity token after the role check.
                using (var id = WindowsIdentity.GetCurrent()) {
                    var principal = new WindowsPrincipal(id);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries netsh syntaxes in order and returns on the first one that exits 0 with empty
        /// stderr; otherwise it throws with details from the last attempt.
        /// </summary>
        private static void SetStaticViaNetsh(string ifaceName, string ip, string mask, int? ifIndex) {
            // Quotes would break out of the quoted name argument
            ifaceName = (ifaceName ?? string.Empty).Replace("\"", string.Empty);

            // Try multiple netsh syntaxes. Some Windows versions differ.
            var attempts = new List<string> {
                $"interface ipv4 set address name=\"{ifaceName}\" source=static address={ip} mask={mask}",
                $"interface ipv4 set address name=\"{ifaceName}\" static {ip} {mask}",
                $"interface ip set address name=\"{ifaceName}\" static {ip} {mask} none"
            };

            // Two Insert(0) calls put the index attempts first, in this order: source= form,
            // positional form, then the name-based ones. With ifIndex 12, the first attempt is
            // "name=12 source=static address=... mask=...".
            if (ifIndex.HasValue) {
                attempts.Insert(0, $"interface ipv4 set address name={ifIndex.Value} static {ip} {mask}");
                attempts.Insert(0, $"interface ipv4 set address name={ifIndex.Value} source=static address={ip} mask={mask}");
            }

            // These keep only the latest attempt's outcome for the final error message.
            Exception lastEx = null;
            int lastExit = -1;
            string lastStdOut = null;
            string lastStdErr = null;

            // Each attempt is a separate netsh process; a failure just moves on to the next
            // syntax.
            foreach (var a in attempts) {
                try {
                    // Both streams are redirected so netsh output can feed the success check and
                    // the error text.
                    var psi = new ProcessStartInfo {
                        FileName = "netsh",
                        Arguments = a,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (var p = Process.Start(psi)) {
                        // Both streams are read to the end before waiting, so all output is
                        // captured before ExitCode is read.
                        var stdout = p.StandardOutput.ReadToEnd();
                        var stderr = p.StandardError.ReadToEnd();
                        p.WaitForExit();
                        // Overwritten on every attempt, so the error reflects the last syntax
                        // tried.
                        lastExit = p.ExitCode;
                        lastStdOut = stdout;
                        lastStdErr = stderr;

                        // Treat exit code 0 with empty stderr as success
                        if (p.ExitCode == 0 && string.IsNullOrWhiteSpace(stderr)) return;
                    }
                }
                catch (Exception ex) {
                    // A start or read failure is recorded and the loop continues. lastExit keeps
                    // the previous attempt's code, or -1.
                    lastEx = ex;
                }
            }

            // Reached only after every syntax failed.
            var msg = "netsh failed. 관리자 권한으로 실행했는지 확인하고, 어댑터 이름 및 IP/서브넷 마스크가 올바른지 확인하세요.";
            // Any recorded exception takes precedence, even when a later attempt ran and produced
            // output.
            if (lastEx != null) {
                throw new InvalidOperationException($"{msg} (exit={lastExit}): {lastEx.Message}");
            }

            // stderr is preferred; stdout is reported only when stderr is blank.
            var details = string.Empty;
            if (!string.IsNullOrWhiteSpace(lastStdErr)) details = $" stderr={lastStdErr.Trim()}";
            else if (!string.IsNullOrWhiteSpace(lastStdOut)) details = $" stdout={lastStdOut.Trim()}";
            // The exit code shown is from the last attempt that actually ran.
            throw new InvalidOperationException($"{msg} (exit={lastExit}){details}");
        }

        /// <summary>
        /// Same attempt loop as the static version, using DHCP syntaxes.
        /// </summary>
        private static void SetDhcpViaNetsh(string ifaceName, int? ifIndex) {
            // Quotes would break out of the quoted name argument
            ifaceName = (ifaceName ?? string.Empty).Replace("\"", string.Empty);

            // The ipv4-context form comes first, then the older "interface ip" form.
            var attempts = new List<string> {
                $"interface ipv4 set address name=\"{ifaceName}\" source=dhcp",
                $"interface ip set address name=\"{ifaceName}\" dhcp"
            };

            // With a known index, the index-based attempt is tried before any name-based one.
            if (ifIndex.HasValue) {
                attempts.Insert(0, $"interface ipv4 set address name={ifIndex.Value} source=dhcp");
            }

            // Only the last attempt's outcome reaches the error message.
            Exception lastEx = null;
            int lastExit = -1;
            string lastStdOut = null;
            string lastStdErr = null;
            // Each syntax runs in its own netsh process, stopping at the first success.
            foreach (var a in attempts) {
                try {
                    var psi = new ProcessStartInfo {
                        FileName = "netsh",
                        Arguments = a,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (var p = Process.Start(psi)) {
                        var stdout = p.StandardOutput.ReadToEnd();
                        var stderr = p.StandardError.ReadToEnd();
                        p.WaitForExit();
                        lastExit = p.ExitCode;
                        lastStdOut = stdout;
                        lastStdErr = stderr;
                        // Success needs exit code 0 and blank stderr together.
                        if (p.ExitCode == 0 && string.IsNullOrWhiteSpace(stderr)) return;
                    }
                }
                catch (Exception ex) {
                    lastEx = ex;
                }
            }

            // Reached only after every DHCP syntax failed.
            var msg = "netsh failed. 관리자 권한으로 실행했는지 확인하고, 어댑터 이름/인터페이스 인덱스가 올바른지 확인하세요.";
            // A recorded exception takes precedence over captured output.
            if (lastEx != null) {
                throw new InvalidOperationException($"{msg} (exit={lastExit}): {lastEx.Message}");
            }

            // stderr is preferred over stdout as the error detail.
            var details = string.Empty;
            if (!string.IsNullOrWhiteSpace(lastStdErr)) details = $" stderr={lastStdErr.Trim()}";
            else if (!string.IsNullOrWhiteSpace(lastStdOut)) details = $" stdout={lastStdOut.Trim()}";
            // Callers get InvalidOperationException, matching the static path.
            throw new InvalidOperationException($"{msg} (exit={lastExit}){details}");
        }

        /// <summary>
        /// Used for both addresses and masks before any change is attempted.
        /// </summary>
        private static bool IsValidIPv4(string ip) {
            // Null or whitespace fails before parsing.
            if (string.IsNullOrWhiteSpace(ip)) return false;
            // Anything IPAddress.TryParse rejects is invalid.
            if (!IPAddress.TryParse(ip, out var addr)) return false;
            // IPv6 literals parse but are rejected here.
            return addr.AddressFamily == AddressFamily.InterNetwork;
        }
        #endregion
    }
}
