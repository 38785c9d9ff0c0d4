using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SyteTro
{
    /// <summary>
    /// Runs the bundled sing-box core as a child process and, in proxy mode, points the current
    /// user's system proxy at it. The instance owns both and undoes them on Disconnect or Dispose.
    /// </summary>
    public class MelsaZaEngine : IDisposable
    {
        /// <summary>
        /// Must stay the same for the config's mixed inbound, the readiness probe, the system proxy
        /// and CreateHttpClient.
        /// </summary>
        public const int LocalMixedPort = 2089;
        public const int LocalClashApiPort = 9099;
        public const string DriverMasterGpnInitUrl = "https://vendor.example/api/drivermaster/vpn-init";
        public const string AuraGen3SetupUrl = "https://vendor.example/dl/client/windows";
        
        private const string ProxyRegKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        /// <summary>
        /// Written to ProxyOverride. "&lt;local&gt;" makes WinInet bypass the proxy for host names
        /// without a dot.
        /// </summary>
        private const string ProxyBypass = "localhost;127.*;10.*;192.168.*;<local>";

        private Process _singBoxProc;
        private bool _proxyOwnedByUs;
        private string _activeConfigPath;
        private readonly object _lock = new object();
        private int _externalProxyPort = 2080;

        public bool IsConnected { get; private set; }
        public VpnServerNode ActiveNode { get; private set; }
        public string ActiveMode { get; private set; }
        public string LastError { get; private set; }
        public List<VpnServerNode> Nodes { get; private set; }
        public event Action<bool, string> StateChanged;

        public MelsaZaEngine()
        {
            Nodes = new List<VpnServerNode>();
            ActiveMode = "proxy";
        }

        public bool IsBundledCoreAvailable()
        {
            return File.Exists(PortablePaths.SingBoxExe);
        }

        public bool IsBundledAuraAppAvailable()
        {
            return File.Exists(PortablePaths.AuraGen3Exe);
        }

        public bool DetectExternalAuraProxy()
        {
            // Ports are tried in this order, 160 ms each, and the first that accepts is
            // remembered. If none does, _externalProxyPort keeps its previous value.
            int[] ports = new int[] { 2080, 10808 };
            foreach (int port in ports)
            {
                try
                {
                    using (var tcp = new TcpClient())
                    {
                        var result = tcp.BeginConnect("127.0.0.1", port, null, null);
                        bool success = result.AsyncWaitHandle.WaitOne(160);
                        if (success && tcp.Connected) { _externalProxyPort = port; return true; }
                    }
                }
                catch { }
            }
            return false;
        }

        public HttpClient CreateHttpClient(int timeoutSeconds = 25)
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this affects every later
            // request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            var handler = new HttpClientHandler();
            // An active session is preferred. Otherwise the local ports are probed on every call,
            // which adds up to 2 × 160 ms before a direct client is returned.
            if (this.IsConnected)
            {
                handler.UseProxy = true;
                handler.Proxy = new WebProxy("http://127.0.0.1:" + LocalMixedPort);
            }
            else if (DetectExternalAuraProxy())
            {
                handler.UseProxy = true;
                handler.Proxy = new WebProxy("http://127.0.0.1:" + _externalProxyPort);
            }

            var http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SyteTro/2.0.0 (MideTec/3.0)");
            return http;
        }

        public int LoadNodesFromProfileOrInstalledAura(MasterProfile profile, Action<string> onLog)
        {
            var parsed = new List<VpnServerNode>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // Saved profile nodes take precedence. The installed-client state files are read only
            // when none of them parse.
            if (profile != null && profile.SavedNodes != null)
            {
                foreach (string uri in profile.SavedNodes)
                {
                    var node = ParseNodeUri(uri);
                    if (node != null && seen.Add(node.RawUri)) parsed.Add(node);
                }
            }

            // Авто-импорт из установленного Aura Gen3, если ключей ещё нет
            if (parsed.Count == 0)
            {
                try
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string[] statePaths = new[]
                    {
                        Path.Combine(appData, "AuraGen3", "state.json"),
                        Path.Combine(appData, "MelsaZa", "data.json")
                    };
                    // Files are tried in order, and the loop stops at the first one that yields
                    // nodes. Read or parse errors are swallowed.
                    foreach (string stateFile in statePaths)
                    {
                        if (!File.Exists(stateFile)) continue;
                        string json = File.ReadAllText(stateFile, Encoding.UTF8);
                        var ser = new JavaScriptSerializer();
                        Dictionary<string, object> dict;
                        try { dict = ser.Deserialize<Dictionary<string, object>>(json); } catch { continue; }
                        if (dict == null) continue;

                        if (dict.ContainsKey("nodes") && dict["nodes"] is System.Collections.ArrayList)
                        {
                            foreach (object item in (System.Collections.ArrayList)dict["nodes"])
                            {
                                var nodeDict = item as Dictionary<string, object>;
                                if (nodeDict != null)
                                {
                                    // raw_uri is preferred, and uri is used only when raw_uri is
                                    // missing or empty.
                                    string rawUri = nodeDict.ContainsKey("raw_uri") && nodeDict["raw_uri"] != null ? Convert.ToString(nodeDict["raw_uri"]) : "";
                                    if (string.IsNullOrEmpty(rawUri) && nodeDict.ContainsKey("uri") && nodeDict["uri"] != null)
                                        rawUri = Convert.ToString(nodeDict["uri"]);
                                    if (rawUri.IndexOf("zovue.", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                    var node = ParseNodeUri(rawUri);
                                    if (node != null && seen.Add(node.RawUri)) parsed.Add(node);
                                }
                            }
                        }
                        // A subscription URL is copied only while the profile has none. Once one
                        // file sets it, later files do not replace it, even if that file gave no
                        // nodes.
                        if (profile != null && string.IsNullOrWhiteSpace(profile.AuraSubscriptionUrl) && dict.ContainsKey("subscriptions") && dict["subscriptions"] is System.Collections.ArrayList)
                        {
                            foreach (object subItem in (System.Collections.ArrayList)dict["subscriptions"])
                            {
                                var subDict = subItem as Dictionary<string, object>;
                                if (subDict != null)
                                {
                                    string subUrl = subDict.ContainsKey("url") && subDict["url"] != null ? Convert.ToString(subDict["url"]) : "";
                                    if (!string.IsNullOrWhiteSpace(subUrl) && subUrl.IndexOf("zovue.", StringComparison.OrdinalIgnoreCase) < 0)
                                    {
                                        profile.AuraSubscriptionUrl = subUrl;
                                        break;
                                    }
                                }
                            }
                        }

                        if (parsed.Count > 0)
                        {
                            if (onLog != null) onLog("Автоимпорт узлов из установленного Aura Gen3: " + parsed.Count + " серв.");
                            break;
                        }
                    }
                }
                catch { }
            }

            // Nodes is always replaced, with an empty list when nothing was found.
            Nodes = parsed;
            return parsed.Count;
        }

        public async Task<bool> EnsureAutoProvisionedAsync(MasterProfile profile, string hwid, Action<string> onLog)
        {
            // 1. Узлы уже загружены
            if (Nodes != null && Nodes.Count > 0) return true;

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // 2. Если есть явная пользовательская подписка из профиля — импортируем её без ограничений zovue
                if (profile != null && !string.IsNullOrWhiteSpace(profile.AuraSubscriptionUrl) && profile.AuraSubscriptionUrl.IndexOf("zovue.", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // A failing profile subscription only records LastError, then provisioning
                    // continues with the init server.
                    try
                    {
                        var importedList = await ImportKeyOrSubscriptionAsync(profile.AuraSubscriptionUrl, profile, onLog);
                        if (importedList.Count > 0) return true;
                    }
                    catch (Exception ex) { LastError = ex.Message; }
                }

                // 3. Получение официальной ссылки подписки через сервер инициализации
                string clientHwid = string.IsNullOrWhiteSpace(hwid) ? ("pc-" + Environment.MachineName.GetHashCode().ToString("x8")) : hwid.Trim();
                if (onLog != null) onLog("Инициализация ускорителя MideTec...");

                var http = new HttpClient();
                try
                {
                    http.Timeout = TimeSpan.FromSeconds(15);
                    http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Aura/3.0.0 (DriverMaster)");
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-RSS-App", "Aura/3.0.0");

                    // POST JSON {"hwid":"..."}
                    string reqBody = "{\"hwid\":\"" + clientHwid.Replace("\"", "") + "\"}";
                    var resp = await http.PostAsync(DriverMasterGpnInitUrl, new StringContent(reqBody, Encoding.UTF8, "application/json"));
                    string rawJson = await resp.Content.ReadAsStringAsync();

                    if (!resp.IsSuccessStatusCode)
                    {
                        LastError = "Сервер MideTec вернул " + (int)resp.StatusCode;
                        if (onLog != null) onLog(LastError);
                        return false;
                    }

                    var ser = new JavaScriptSerializer();
                    var dict = ser.Deserialize<Dictionary<string, object>>(rawJson);
                    string official = dict != null && dict.ContainsKey("sub_url") && dict["sub_url"] != null ? Convert.ToString(dict["sub_url"]) : "";
                    if (string.IsNullOrWhiteSpace(official))
                    {
                        return false;
                    }
                    else
                    {
                        var imported = await ImportKeyOrSubscriptionAsync(official, profile, onLog);
                        if (imported.Count > 0) return true;
                    }
                }
                finally
                {
                    http.Dispose();
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                if (onLog != null) onLog("Ошибка инициализации MideTec: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Node choice: the profile's saved selection, else the first FI, PL, DE node in that
        /// order, else the first node. Without a profile, proxy mode, smart routing and turbo
        /// congestion are used.
        /// </summary>
        public async Task<bool> QuickConnectAsync(MasterProfile profile, string hwid, Action<string> onLog)
        {
            if (!await EnsureAutoProvisionedAsync(profile, hwid, onLog)) return false;
            if (Nodes == null || Nodes.Count == 0)
            {
                LastError = "Нет доступных узлов MideTec.";
                return false;
            }

            VpnServerNode target = null;
            if (profile != null && !string.IsNullOrWhiteSpace(profile.SelectedNodeUri))
            {
                target = Nodes.FirstOrDefault(n => n.RawUri == profile.SelectedNodeUri);
            }

            if (target == null)
            {
                target = Nodes.FirstOrDefault(n => n.Country == "FI") ??
                         Nodes.FirstOrDefault(n => n.Country == "PL") ??
                         Nodes.FirstOrDefault(n => n.Country == "DE") ??
                         Nodes[0];
            }

            string mode = profile != null ? profile.VpnMode : "proxy";
            string routing = profile != null ? profile.VpnRouting : "smart";
            string congestion = profile != null ? profile.VpnCongestion : "turbo";
            return await ConnectAsync(target, mode, routing, congestion, onLog);
        }

        public async Task<List<VpnServerNode>> ImportKeyOrSubscriptionAsync(string input, MasterProfile profile, Action<string> onLog)
        {
            var parsed = new List<VpnServerNode>();
            if (string.IsNullOrWhiteSpace(input)) return parsed;

            string text = input.Trim();
            if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                if (onLog != null) onLog("Обновление узлов MideTec...");
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                var http = new HttpClient();
                try
                {
                    http.Timeout = TimeSpan.FromSeconds(15);
                    http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Aura/3.0.0 (DriverMaster)");
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-RSS-App", "Aura/3.0.0");

                    // A failed download throws out of this method, so the profile keeps its
                    // previous URL. A successful fetch stores the URL even if no nodes parse from
                    // it.
                    var resp = await http.GetStringAsync(text);
                    parsed = ParseSubscriptionBody(resp);
                }
                finally
                {
                    http.Dispose();
                }

                if (profile != null)
                {
                    profile.AuraSubscriptionUrl = text;
                }
            }
            else
            {
                parsed = ParseSubscriptionBody(text);
            }

            // An import that yields nothing leaves the current Nodes and saved profile untouched.
            if (parsed.Count > 0)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var safe = new List<VpnServerNode>();
                foreach (var n in parsed)
                {
                    if (seen.Add(n.RawUri)) safe.Add(n);
                }
                Nodes = safe;
                parsed = safe;

                if (profile != null)
                {
                    profile.SavedNodes = safe.Select(x => x.RawUri).ToList();
                    // The saved selection is kept only if it is still among the imported nodes.
                    // Otherwise the first Finnish node is chosen, or the first node.
                    if (string.IsNullOrWhiteSpace(profile.SelectedNodeUri) || !seen.Contains(profile.SelectedNodeUri))
                    {
                        var best = safe.FirstOrDefault(x => x.Country == "FI") ?? safe[0];
                        profile.SelectedNodeUri = best.RawUri;
                    }
                    profile.Save(PortablePaths.RootDir);
                }

                if (onLog != null) onLog("Узлы MideTec готовы: " + safe.Count + " серв.");
            }

            return parsed;
        }

        public static List<VpnServerNode> ParseSubscriptionBody(string body)
        {
            var nodes = new List<VpnServerNode>();
            if (string.IsNullOrWhiteSpace(body)) return nodes;

            string content = body.Trim();
            // A body without "://" is treated as a base64-encoded list. If decoding fails, the
            // original text is parsed line by line as is.
            if (!content.Contains("://"))
            {
                string decoded = DecodeBase64Flexible(content);
                if (!string.IsNullOrEmpty(decoded)) content = decoded;
            }

            // Blank lines are dropped and unparsable lines are skipped. Duplicates are not removed
            // here; ImportKeyOrSubscriptionAsync does that.
            string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                var node = ParseNodeUri(line);
                if (node != null) nodes.Add(node);
            }
            return nodes;
        }

        public static VpnServerNode ParseNodeUri(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) return null;
            string raw = uri.Trim();
            // Lines starting with '#' are treated as comments.
            if (raw.StartsWith("#")) return null;

            if (raw.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase))
            {
                return ParseHy2Uri(raw);
            }
            if (raw.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            {
                return ParseVlessUri(raw);
            }
            if (raw.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase))
            {
                return ParseTrojanUri(raw);
            }
            if (raw.StartsWith("ss://", StringComparison.OrdinalIgnoreCase))
            {
                return ParseSsUri(raw);
            }
            return null;
        }

        private static VpnServerNode ParseHy2Uri(string raw)
        {
            try
            {
                string assumed = raw.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase) ? "https://" + raw.Substring(6) : "https://" + raw.Substring(12);
                var u = new Uri(assumed);
                string password = Uri.UnescapeDataString(u.UserInfo ?? "");
                var query = ParseQuery(u.Query);
                // The password from userinfo overrides any "password" query parameter. Unlike
                // VLESS and Trojan, an empty password is accepted here.
                query["password"] = password;

                string title = !string.IsNullOrEmpty(u.Fragment) ? Uri.UnescapeDataString(u.Fragment.TrimStart(new[] { '#' })) : "Aura Hy2 " + u.Host + ":" + u.Port;
                return new VpnServerNode
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                    Name = title,
                    Protocol = "hysteria2",
                    Address = u.Host,
                    Port = u.IsDefaultPort ? 443 : u.Port,
                    Country = DetectCountry(title),
                    RawUri = raw,
                    Params = query
                };
            }
            catch { return null; }
        }

        private static VpnServerNode ParseVlessUri(string raw)
        {
            try
            {
                var u = new Uri("https://" + raw.Substring(8));
                string uuid = Uri.UnescapeDataString(u.UserInfo ?? "");
                if (string.IsNullOrEmpty(uuid)) return null;
                var query = ParseQuery(u.Query);
                query["uuid"] = uuid;

                string title = !string.IsNullOrEmpty(u.Fragment) ? Uri.UnescapeDataString(u.Fragment.TrimStart(new[] { '#' })) : "VLESS " + u.Host + ":" + u.Port;
                return new VpnServerNode
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                    Name = title,
                    Protocol = "vless",
                    Address = u.Host,
                    Port = u.IsDefaultPort ? 443 : u.Port,
                    Country = DetectCountry(title),
                    RawUri = raw,
                    Params = query
                };
            }
            catch { return null; }
        }

        private static VpnServerNode ParseTrojanUri(string raw)
        {
            try
            {
                var u = new Uri("https://" + raw.Substring(9));
                string pwd = Uri.UnescapeDataString(u.UserInfo ?? "");
                if (string.IsNullOrEmpty(pwd)) return null;
                var query = ParseQuery(u.Query);
                query["password"] = pwd;

                string title = !string.IsNullOrEmpty(u.Fragment) ? Uri.UnescapeDataString(u.Fragment.TrimStart(new[] { '#' })) : "Trojan " + u.Host + ":" + u.Port;
                return new VpnServerNode
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                    Name = title,
                    Protocol = "trojan",
                    Address = u.Host,
                    Port = u.IsDefaultPort ? 443 : u.Port,
                    Country = DetectCountry(title),
                    RawUri = raw,
                    Params = query
                };
            }
            catch { return null; }
        }

        private static VpnServerNode ParseSsUri(string raw)
        {
            try
            {
                string data = raw.Substring(5);
                string title = "";
                int hashIdx = data.IndexOf('#');
                if (hashIdx >= 0)
                {
                    title = Uri.UnescapeDataString(data.Substring(hashIdx + 1));
                    data = data.Substring(0, hashIdx);
                }

                int qIdx = data.IndexOf('?');
                if (qIdx >= 0) data = data.Substring(0, qIdx);

                string method = "", pass = "", host = "";
                int port = 443;

                if (data.Contains("@"))
                {
                    // LastIndexOf because the decoded password may itself contain '@'.
                    int atIdx = data.LastIndexOf('@');
                    string userInfo = data.Substring(0, atIdx);
                    string hostPort = data.Substring(atIdx + 1);

                    if (!userInfo.Contains(":"))
                    {
                        string dec = DecodeBase64Flexible(userInfo);
                        if (!string.IsNullOrEmpty(dec)) userInfo = dec;
                    }

                    int colonIdx = userInfo.IndexOf(':');
                    if (colonIdx > 0)
                    {
                        method = userInfo.Substring(0, colonIdx);
                        pass = userInfo.Substring(colonIdx + 1);
                    }

                    int hpColon = hostPort.LastIndexOf(':');
                    if (hpColon > 0)
                    {
                        host = hostPort.Substring(0, hpColon);
                        int.TryParse(hostPort.Substring(hpColon + 1), out port);
                    }
                }
                else
                {
                    string dec = DecodeBase64Flexible(data);
                    if (!string.IsNullOrEmpty(dec) && dec.Contains("@"))
                    {
                        // The fully base64 form is re-parsed as the decoded URI with the title
                        // re-escaped. The returned node then carries that decoded form as RawUri,
                        // not the original text.
                        return ParseSsUri("ss://" + dec + (string.IsNullOrEmpty(title) ? "" : "#" + Uri.EscapeDataString(title)));
                    }
                }

                // A node without a host or cipher method is rejected.
                if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(method)) return null;

                var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                query["method"] = method;
                query["password"] = pass;

                string finalTitle = string.IsNullOrWhiteSpace(title) ? ("SS " + host + ":" + port) : title;
                return new VpnServerNode
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                    Name = finalTitle,
                    Protocol = "ss",
                    Address = host,
                    Port = port,
                    Country = DetectCountry(finalTitle),
                    RawUri = raw,
                    Params = query
                };
            }
            catch { return null; }
        }

        public static string BuildSingBoxConfigJson(VpnServerNode node, string mode, string routing, string congestion)
        {
            if (node == null) throw new ArgumentNullException("node");

            var outbound = BuildProxyOutbound(node, congestion);

            // The mixed inbound is always present, even in TUN mode. ConnectAsync probes this port
            // to detect readiness, and CreateHttpClient and the system proxy point at it.
            var inbounds = new List<object>();
            inbounds.Add(new Dictionary<string, object>
            {
                { "type", "mixed" },
                { "tag", "mixed-in" },
                { "listen", "127.0.0.1" },
                { "listen_port", LocalMixedPort }
            });

            if (string.Equals(mode, "tun", StringComparison.OrdinalIgnoreCase))
            {
                inbounds.Add(new Dictionary<string, object>
                {
                    { "type", "tun" },
                    { "tag", "tun-in" },
                    { "interface_name", "AuraDriverGPN" },
                    { "address", new[] { "172.19.0.1/30" } },
                    { "mtu", 1380 },
                    { "auto_route", true },
                    { "strict_route", true },
                    { "stack", "mixed" },
                    { "udp_timeout", "5m" }
                });
            }

            string[] ruDomains = new[] { "ru", "su", "xn--p1ai", "yandex.net", "vk.com", "gos.ru", "sberbank.ru", "vendor.example", "auditor.vendor.example" };

            // Rule order matters: sniffing must run first so the later domain_suffix rule can see
            // the sniffed domain. DNS is hijacked next, and private addresses always go direct.
            var rules = new List<object>
            {
                new Dictionary<string, object> { { "action", "sniff" }, { "timeout", "50ms" } },
                new Dictionary<string, object> { { "protocol", "dns" }, { "action", "hijack-dns" } },
                new Dictionary<string, object> { { "ip_is_private", true }, { "outbound", "direct" } }
            };

            if (string.Equals(routing, "smart", StringComparison.OrdinalIgnoreCase))
            {
                rules.Add(new Dictionary<string, object> { { "domain_suffix", ruDomains }, { "outbound", "direct" } });
            }

            var dnsConfig = new Dictionary<string, object>
            {
                { "servers", new object[]
                    {
                        new Dictionary<string, object> { { "tag", "remote-dns" }, { "type", "udp" }, { "server", "1.1.1.1" }, { "server_port", 53 }, { "detour", "proxy" } },
                        new Dictionary<string, object> { { "tag", "local-dns" }, { "type", "udp" }, { "server", "77.88.8.8" } }
                    }
                },
                { "final", "remote-dns" },
                { "strategy", "prefer_ipv4" },
                { "optimistic", true },
                { "cache_capacity", 4096 }
            };

            if (string.Equals(routing, "smart", StringComparison.OrdinalIgnoreCase))
            {
                // In smart routing, the same suffix list that routes direct also resolves through
                // local-dns, so these names are resolved and reached outside the tunnel.
                dnsConfig["rules"] = new object[]
                {
                    new Dictionary<string, object> { { "domain_suffix", ruDomains }, { "server", "local-dns" } }
                };
            }

            var config = new Dictionary<string, object>
            {
                { "log", new Dictionary<string, object> { { "level", "info" }, { "timestamp", true } } },
                { "dns", dnsConfig },
                { "inbounds", inbounds },
                { "outbounds", new object[]
                    {
                        outbound,
                        new Dictionary<string, object> { { "type", "direct" }, { "tag", "direct" }, { "tcp_fast_open", true } }
                    }
                },
                { "route", new Dictionary<string, object>
                    {
                        { "rules", rules },
                        { "final", "proxy" },
                        { "auto_detect_interface", true },
                        { "default_domain_resolver", "local-dns" }
                    }
                },
                { "experimental", new Dictionary<string, object>
                    {
                        { "clash_api", new Dictionary<string, object>
                            {
                                { "external_controller", "127.0.0.1:" + LocalClashApiPort }
                            }
                        }
                    }
                }
            };

            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(config);
        }

        /// <summary>
        /// Every branch tags its outbound "proxy". Parsers produce only these four protocol
        /// strings, so the NotSupportedException is reached only for nodes built elsewhere.
        /// </summary>
        private static Dictionary<string, object> BuildProxyOutbound(VpnServerNode node, string congestion)
        {
            if (node.Protocol == "hysteria2")
            {
                string password = GetP(node, "password", "");
                string sni = GetP(node, "sni", node.Address);
                bool insecure = IsTrue(GetP(node, "insecure", ""));
                bool gamingBbr = string.Equals(congestion, "gaming", StringComparison.OrdinalIgnoreCase) || IsTrue(GetP(node, "bbr", ""));

                var outbound = new Dictionary<string, object>
                {
                    { "type", "hysteria2" },
                    { "tag", "proxy" },
                    { "server", node.Address },
                    { "server_port", node.Port },
                    { "password", password },
                    { "tls", new Dictionary<string, object>
                        {
                            { "enabled", true },
                            { "server_name", sni },
                            { "insecure", insecure }
                        }
                    }
                };

                // With congestion "gaming" or a node flag bbr=1/true, the up/down bandwidth hints
                // are left out. Otherwise they default to 200 up and 500 down unless the node
                // supplies positive values.
                if (!gamingBbr)
                {
                    int upMbps = ParseIntDef(GetP(node, "upmbps", ""), 200);
                    int downMbps = ParseIntDef(GetP(node, "downmbps", ""), 500);
                    outbound["up_mbps"] = upMbps;
                    outbound["down_mbps"] = downMbps;
                }

                string portRange = GetP(node, "mport", "");
                if (!string.IsNullOrEmpty(portRange))
                {
                    var ranges = new List<string>();
                    foreach (string r in portRange.Split(','))
                    {
                        // Port-hop list, for example "20000-30000,443" becomes ["20000:30000",
                        // "443:443"]. A single port is doubled into a one-port range.
                        string trimmed = r.Trim().Replace('-', ':');
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            ranges.Add(trimmed.Contains(":") ? trimmed : (trimmed + ":" + trimmed));
                        }
                    }
                    if (ranges.Count > 0)
                    {
                        outbound["server_ports"] = ranges;
                        // hopInterval wins over hop_interval; 45s is used when neither is set.
                        outbound["hop_interval"] = GetP(node, "hopInterval", GetP(node, "hop_interval", "45s"));
                    }
                }

                string obfs = GetP(node, "obfs", "");
                string obfsPass = GetP(node, "obfs-password", GetP(node, "obfs_password", ""));
                // obfs is added only when both the type and the password are present.
                if (!string.IsNullOrEmpty(obfs) && !string.IsNullOrEmpty(obfsPass))
                {
                    outbound["obfs"] = new Dictionary<string, object> { { "type", obfs }, { "password", obfsPass } };
                }

                return outbound;
            }
            else if (node.Protocol == "vless")
            {
                var outbound = new Dictionary<string, object>
                {
                    { "type", "vless" },
                    { "tag", "proxy" },
                    { "server", node.Address },
                    { "server_port", node.Port },
                    { "uuid", GetP(node, "uuid", "") },
                    { "tcp_fast_open", true }
                };
                string flow = GetP(node, "flow", "");
                if (!string.IsNullOrEmpty(flow)) outbound["flow"] = flow;

                // Without security=tls or reality the VLESS outbound gets no TLS block. Reality
                // defaults the uTLS fingerprint to "chrome", plain TLS only when fp is given.
                string security = GetP(node, "security", "none").ToLowerInvariant();
                if (security == "tls" || security == "reality")
                {
                    var tls = new Dictionary<string, object>
                    {
                        { "enabled", true },
                        { "server_name", GetP(node, "sni", GetP(node, "host", node.Address)) }
                    };
                    if (IsTrue(GetP(node, "allowInsecure", GetP(node, "insecure", "")))) tls["insecure"] = true;
                    string fp = GetP(node, "fp", security == "reality" ? "chrome" : "");
                    if (!string.IsNullOrEmpty(fp)) tls["utls"] = new Dictionary<string, object> { { "enabled", true }, { "fingerprint", fp } };

                    if (security == "reality")
                    {
                        tls["reality"] = new Dictionary<string, object>
                        {
                            { "enabled", true },
                            { "public_key", GetP(node, "pbk", "") },
                            { "short_id", GetP(node, "sid", "") }
                        };
                    }
                    outbound["tls"] = tls;
                }

                string transportType = GetP(node, "type", "tcp").ToLowerInvariant();
                if (transportType == "ws")
                {
                    var ws = new Dictionary<string, object> { { "type", "ws" } };
                    string path = GetP(node, "path", "");
                    if (!string.IsNullOrEmpty(path)) ws["path"] = path;
                    string host = GetP(node, "host", "");
                    if (!string.IsNullOrEmpty(host)) ws["headers"] = new Dictionary<string, object> { { "Host", host } };
                    outbound["transport"] = ws;
                }
                else if (transportType == "grpc")
                {
                    var grpc = new Dictionary<string, object> { { "type", "grpc" } };
                    // The gRPC service name falls back to the path parameter.
                    string svcName = GetP(node, "serviceName", GetP(node, "path", ""));
                    if (!string.IsNullOrEmpty(svcName)) grpc["service_name"] = svcName;
                    outbound["transport"] = grpc;
                }

                return outbound;
            }
            else if (node.Protocol == "trojan")
            {
                var outbound = new Dictionary<string, object>
                {
                    { "type", "trojan" },
                    { "tag", "proxy" },
                    { "server", node.Address },
                    { "server_port", node.Port },
                    { "password", GetP(node, "password", "") },
                    { "tcp_fast_open", true },
                    { "tls", new Dictionary<string, object>
                        {
                            { "enabled", true },
                            { "server_name", GetP(node, "sni", node.Address) },
                            { "insecure", IsTrue(GetP(node, "allowInsecure", GetP(node, "insecure", ""))) }
                        }
                    }
                };
                return outbound;
            }
            else if (node.Protocol == "ss")
            {
                return new Dictionary<string, object>
                {
                    { "type", "shadowsocks" },
                    { "tag", "proxy" },
                    { "server", node.Address },
                    { "server_port", node.Port },
                    { "method", GetP(node, "method", "") },
                    { "password", GetP(node, "password", "") },
                    { "tcp_fast_open", true }
                };
            }

            throw new NotSupportedException("Протокол не поддерживается: " + node.Protocol);
        }

        public Task<bool> ConnectAsync(VpnServerNode node, string mode, string routing, string congestion, Action<string> onLog)
        {
            return Task.Run(() =>
            {
                // Connect and Disconnect share _lock, so only one core process and one proxy
                // change exist at a time. The whole body runs inside Task.Run because the port
                // probe below blocks with waits and Sleep.
                lock (_lock)
                {
                    // Any previous session is torn down first. Reconnecting therefore raises
                    // StateChanged(false) before the new StateChanged(true).
                    DisconnectInternal(onLog);

                    if (!IsBundledCoreAvailable())
                    {
                        LastError = "Не найдено ядро MideTec: " + PortablePaths.SingBoxExe;
                        if (onLog != null) onLog("ОШИБКА GPN: " + LastError);
                        return false;
                    }

                    if (node == null)
                    {
                        LastError = "Сначала добавьте ключ или подписку MideTec.";
                        return false;
                    }

                    string actualMode = mode;
                    if (string.Equals(actualMode, "tun", StringComparison.OrdinalIgnoreCase) && !DriverEngine.IsAdministrator())
                    {
                        if (onLog != null) onLog("Для режима TUN нужны права администратора — переключаюсь на системный прокси (127.0.0.1:" + LocalMixedPort + ").");
                        actualMode = "proxy";
                    }

                    try
                    {
                        string json = BuildSingBoxConfigJson(node, actualMode, routing, congestion);
                        _activeConfigPath = Path.Combine(PortablePaths.LogsDir, "aura_singbox_runtime.json");
                        File.WriteAllText(_activeConfigPath, json, new UTF8Encoding(false));

                        // Running "check" first reports a bad config together with the core's own
                        // message, instead of surfacing later as a port timeout.
                        var checkRes = DriverEngine.RunProcess(PortablePaths.SingBoxExe, "check -c \"" + _activeConfigPath + "\"", false, null);
                        if (checkRes.ExitCode != 0)
                        {
                            LastError = "Ошибка конфигурации sing-box: " + checkRes.Output;
                            if (onLog != null) onLog("ОШИБКА GPN: " + LastError);
                            return false;
                        }

                        if (onLog != null) onLog("Запуск ядра MideTec (" + node.Name + " · " + actualMode.ToUpperInvariant() + ")...");

                        var startInfo = new ProcessStartInfo
                        {
                            FileName = PortablePaths.SingBoxExe,
                            Arguments = "run -c \"" + _activeConfigPath + "\"",
                            WorkingDirectory = Path.GetDirectoryName(PortablePaths.SingBoxExe),
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            CreateNoWindow = true
                        };

                        var p = Process.Start(startInfo);
                        // The redirected stdout and stderr are read and discarded so the child
                        // cannot stall on a full pipe buffer.
                        p.OutputDataReceived += (s, e) => { };
                        p.ErrorDataReceived += (s, e) => { };
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();

                        bool portReady = false;
                        // Readiness probe: up to 20 attempts, each waiting at most 180 ms for a
                        // connect and then sleeping 150 ms, so the worst case is about 20 × 330 ms
                        // = 6.6 s. It stops early once the core exits.
                        for (int i = 0; i < 20; i++)
                        {
                            if (p.HasExited) break;
                            try
                            {
                                using (var tcp = new TcpClient())
                                {
                                    var result = tcp.BeginConnect("127.0.0.1", LocalMixedPort, null, null);
                                    bool success = result.AsyncWaitHandle.WaitOne(180);
                                    if (success && tcp.Connected)
                                    {
                                        portReady = true;
                                        break;
                                    }
                                }
                            }
                            catch { }
                            System.Threading.Thread.Sleep(150);
                        }

                        if (!portReady || p.HasExited)
                        {
                            try { if (!p.HasExited) p.Kill(); } catch { }
                            try { p.Dispose(); } catch { }
                            LastError = "Ядро MideTec не смогло открыть локальный порт " + LocalMixedPort + ".";
                            if (onLog != null) onLog("ОШИБКА GPN: " + LastError);
                            return false;
                        }

                        _singBoxProc = p;
                        ActiveNode = node;
                        ActiveMode = actualMode;

                        // Only proxy mode changes the system proxy. In TUN mode traffic is
                        // captured by the tun inbound's auto_route instead.
                        if (string.Equals(actualMode, "proxy", StringComparison.OrdinalIgnoreCase))
                        {
                            EnableSystemProxy(LocalMixedPort);
                        }

                        IsConnected = true;
                        LastError = "";

                        if (onLog != null) onLog("MIDETEC ПОДКЛЮЧЁН! Узел: " + node.Name + " (прокси 127.0.0.1:" + LocalMixedPort + ").");
                        if (StateChanged != null) StateChanged(true, node.Name);

                        return true;
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                        if (onLog != null) onLog("ОШИБКА запуска MideTec: " + ex.Message);
                        // Undoes whatever was set before the exception, including a system proxy
                        // that EnableSystemProxy may already have switched on.
                        DisconnectInternal(onLog);
                        return false;
                    }
                }
            });
        }

        public void Disconnect(Action<string> onLog)
        {
            lock (_lock)
            {
                DisconnectInternal(onLog);
            }
        }

        private void DisconnectInternal(Action<string> onLog)
        {
            bool wasActive = IsConnected || _singBoxProc != null || _proxyOwnedByUs;

            if (_proxyOwnedByUs)
            {
                DisableSystemProxy();
            }

            if (_singBoxProc != null)
            {
                try
                {
                    if (!_singBoxProc.HasExited)
                    {
                        _singBoxProc.Kill();
                        _singBoxProc.WaitForExit(3000);
                    }
                }
                catch { }
                try { _singBoxProc.Dispose(); } catch { }
                _singBoxProc = null;
            }

            IsConnected = false;
            ActiveNode = null;

            if (wasActive)
            {
                if (onLog != null) onLog("MideTec отключён. Системные настройки сети восстановлены.");
                if (StateChanged != null) StateChanged(false, "");
            }
        }

        /// <summary>
        /// Kept on disk so a restore is still possible after a crash or restart of the app.
        /// </summary>
        private string ProxyBackupFile()
        {
            return Path.Combine(PortablePaths.LogsDir, "proxy-backup.json");
        }

        private void EnableSystemProxy(int port)
        {
            try
            {
                DisableSystemProxy();
                using (var key = Registry.CurrentUser.OpenSubKey(ProxyRegKey, true))
                {
                    if (key == null) return;

                    var backup = new Dictionary<string, object>
                    {
                        { "address", "127.0.0.1:" + port },
                        { "enabled", key.GetValue("ProxyEnable") },
                        { "server", key.GetValue("ProxyServer") },
                        { "bypass", key.GetValue("ProxyOverride") }
                    };
                    
                    var ser = new JavaScriptSerializer();
                    // The backup is written before the registry is touched, so a crash after the
                    // SetValue calls still leaves enough on disk for the next DisableSystemProxy
                    // to restore.
                    File.WriteAllText(ProxyBackupFile(), ser.Serialize(backup), Encoding.UTF8);

                    key.SetValue("ProxyServer", "127.0.0.1:" + port, RegistryValueKind.String);
                    key.SetValue("ProxyOverride", ProxyBypass, RegistryValueKind.String);
                    // ProxyEnable is set last, so the proxy is switched on only after the server
                    // and bypass list are in place.
                    key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                    
                    NotifyWinInet();
                    // Set only after every registry write succeeded. If the key is missing this
                    // stays false, which DisableSystemProxy already set.
                    _proxyOwnedByUs = true;
                }
            }
            catch { }
        }

        public void DisableSystemProxy()
        {
            try
            {
                string backupPath = ProxyBackupFile();
                if (!File.Exists(backupPath))
                {
                    _proxyOwnedByUs = false;
                    return;
                }

                string json = File.ReadAllText(backupPath, Encoding.UTF8);
                var ser = new JavaScriptSerializer();
                var backup = ser.Deserialize<Dictionary<string, object>>(json);

                using (var key = Registry.CurrentUser.OpenSubKey(ProxyRegKey, true))
                {
                    if (key != null && backup != null)
                    {
                        string boundAddr = backup.ContainsKey("address") ? Convert.ToString(backup["address"]) : "";
                        string currentAddr = Convert.ToString(key.GetValue("ProxyServer") ?? "");
                        // Restore only while the registry still points at the address we wrote. If
                        // the user or another program changed the proxy in the meantime, their
                        // setting is left alone. The backup file is deleted either way.
                        if (string.Equals(currentAddr, boundAddr, StringComparison.OrdinalIgnoreCase))
                        {
                            RestoreRegVal(key, "ProxyEnable", backup.ContainsKey("enabled") ? backup["enabled"] : null, RegistryValueKind.DWord);
                            RestoreRegVal(key, "ProxyServer", backup.ContainsKey("server") ? backup["server"] : null, RegistryValueKind.String);
                            RestoreRegVal(key, "ProxyOverride", backup.ContainsKey("bypass") ? backup["bypass"] : null, RegistryValueKind.String);
                            NotifyWinInet();
                        }
                    }
                }
                File.Delete(backupPath);
            }
            catch { }
            finally
            {
                // Cleared even when reading the backup or the registry throws, so a failed restore
                // is never retried from this instance.
                _proxyOwnedByUs = false;
            }
        }

        private static void RestoreRegVal(RegistryKey key, string name, object val, RegistryValueKind kind)
        {
            try
            {
                // A null backup value means the value did not exist before we enabled the proxy,
                // so it is deleted rather than written empty.
                if (val == null) key.DeleteValue(name, false);
                else if (kind == RegistryValueKind.DWord) key.SetValue(name, Convert.ToInt32(val), kind);
                else key.SetValue(name, Convert.ToString(val), kind);
            }
            catch { }
        }

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        /// <summary>
        /// WinInet option ids: settings-changed followed by refresh makes running WinInet clients
        /// re-read the proxy settings.
        /// </summary>
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        private static void NotifyWinInet()
        {
            try
            {
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch { }
        }

        public async Task<string> InstallAuraGen3ForClientAsync(Action<long, long, double> onProgress, Action<string> onLog)
        {
            try
            {
                // 1. Если портативная сборка Aura Gen3 распакована — разворачиваем её вместо официальной установки
                if (Directory.Exists(PortablePaths.AuraGpnDir) && IsBundledAuraAppAvailable())
                {
                    Func<string> installAction = () =>
                    {
                        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        string targetDir = Path.Combine(appData, "AuraGen3");
                        if (onLog != null) onLog("Установка Aura Gen3 клиенту в " + targetDir + " ...");
                        
                        // Existing files are overwritten. Files that throw IOException, such as
                        // ones held by a running copy, are skipped so the copy continues.
                        CopyDirectoryRecursive(PortablePaths.AuraGpnDir, targetDir);

                        try
                        {
                            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                            string shortcutPath = Path.Combine(desktopPath, "Aura Gen3.lnk");
                            string exePath = Path.Combine(targetDir, "AuraGen3.exe");

                            // The desktop shortcut uses the late-bound WScript.Shell COM object.
                            // Any failure only skips the shortcut.
                            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                            if (shellType != null)
                            {
                                dynamic shell = Activator.CreateInstance(shellType);
                                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                                shortcut.TargetPath = exePath;
                                shortcut.WorkingDirectory = targetDir;
                                shortcut.Description = "Aura Gen3 — Игровой и сетевой ускоритель (GPN)";
                                shortcut.Save();
                            }
                        }
                        catch { }

                        if (onLog != null) onLog("Готово! Aura Gen3 установлен клиенту (" + targetDir + ").");
                        return targetDir;
                    };

                    return await Task.Run(installAction);
                }

                // 2. Иначе берём кешированный или скачиваем официальный установщик
                Directory.CreateDirectory(PortablePaths.CacheRuntimesDir);
                string setupPath = Path.Combine(PortablePaths.CacheRuntimesDir, "AuraGen3-Setup-x64.exe");
                
                // A cached installer under 1 MiB counts as incomplete and is downloaded again.
                if (!File.Exists(setupPath) || new FileInfo(setupPath).Length < 1024 * 1024)
                {
                    if (onLog != null) onLog("Загрузка официального установщика Aura Gen3 (vendor.example)...");
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                    // The download goes to a ".part" file and is moved into place only after the
                    // stream ends, so an interrupted download never replaces setupPath.
                    string tmpExe = setupPath + ".part";
                    using (var http = new HttpClient())
                    {
                        http.Timeout = TimeSpan.FromMinutes(15);
                        http.DefaultRequestHeaders.UserAgent.ParseAdd("SyteTro/2.0");

                        using (var req = new HttpRequestMessage(HttpMethod.Get, AuraGen3SetupUrl))
                        using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
                        {
                            resp.EnsureSuccessStatusCode();
                            // 0 when the server sends no Content-Length; progress then reports a
                            // total of 0.
                            long totalBytes = resp.Content.Headers.ContentLength ?? 0;
                            using (var stream = await resp.Content.ReadAsStreamAsync())
                            using (var fs = new FileStream(tmpExe, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                            {
                                byte[] buf = new byte[131072];
                                long totalRead = 0;
                                long intervalBytes = 0;
                                DateTime lastTick = DateTime.UtcNow;

                                while (true)
                                {
                                    int read = await stream.ReadAsync(buf, 0, buf.Length);
                                    if (read <= 0) break;
                                    await fs.WriteAsync(buf, 0, read);
                                    totalRead += read;
                                    intervalBytes += read;

                                    double elapsed = (DateTime.UtcNow - lastTick).TotalSeconds;
                                    // Progress fires at most every 0.25 s, plus once when the
                                    // announced size is reached.
                                    if (elapsed >= 0.25 || (totalBytes > 0 && totalRead >= totalBytes))
                                    {
                                        // Speed in MiB/s over the last interval, for example
                                        // 5,242,880 bytes in 0.5 s gives 10.0.
                                        double speedMbPerSec = elapsed > 0 ? ((intervalBytes / 1048576.0) / elapsed) : 0.0;
                                        if (onProgress != null) onProgress(totalRead, totalBytes, speedMbPerSec);
                                        intervalBytes = 0;
                                        lastTick = DateTime.UtcNow;
                                    }
                                }
                            }
                        }
                    }
                    if (File.Exists(setupPath)) File.Delete(setupPath);
                    File.Move(tmpExe, setupPath);
                    if (onLog != null) onLog("Установщик Aura Gen3 сохранён в кэш: " + setupPath);
                }
                else
                {
                    if (onLog != null) onLog("Запуск Aura Gen3 из локального кэша: " + setupPath);
                }

                var psi = new ProcessStartInfo();
                psi.FileName = setupPath;
                // Shell execution lets the system handle an installer that requests elevation.
                psi.UseShellExecute = true;
                Process.Start(psi);
                
                return setupPath;
            }
            catch (Exception ex)
            {
                if (onLog != null) onLog("Ошибка загрузки Aura Gen3: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Measures only the TCP connect time, capped at 2200 ms. On timeout, failure or a null
        /// node the result is -1, and the value is also stored on the node.
        /// </summary>
        public async Task<int> PingNodeTcpAsync(VpnServerNode node)
        {
            if (node == null) return -1;
            try
            {
                var sw = Stopwatch.StartNew();
                using (var t = new TcpClient())
                {
                    var conn = t.ConnectAsync(node.Address, node.Port);
                    var timeoutTask = Task.Delay(2200);
                    var res = await Task.WhenAny(conn, timeoutTask);
                    if (res == conn && t.Connected)
                    {
                        sw.Stop();
                        node.PingMs = (int)sw.ElapsedMilliseconds;
                        return node.PingMs;
                    }
                }
            }
            catch { }
            node.PingMs = -1;
            return -1;
        }

        private static void CopyDirectoryRecursive(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string file in Directory.GetFiles(src))
            {
                string destFile = Path.Combine(dst, Path.GetFileName(file));
                try { File.Copy(file, destFile, true); }
                catch (IOException) { }
            }
            foreach (string dir in Directory.GetDirectories(src))
            {
                CopyDirectoryRecursive(dir, Path.Combine(dst, Path.GetFileName(dir)));
            }
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return dict;
            string clean = query.TrimStart(new[] { '?' });
            foreach (string pair in clean.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int idx = pair.IndexOf('=');
                if (idx > 0)
                {
                    string k = Uri.UnescapeDataString(pair.Substring(0, idx));
                    // '+' becomes a space only in values, before unescaping. Pairs without '=' or
                    // with an empty key are skipped, and a later duplicate key wins regardless of
                    // case, for example "?sni=a&SNI=b" gives sni=b.
                    string v = Uri.UnescapeDataString(pair.Substring(idx + 1).Replace('+', ' '));
                    dict[k] = v;
                }
            }
            return dict;
        }

        private static string DecodeBase64Flexible(string input)
        {
            try
            {
                var sb = new StringBuilder();
                foreach (char c in input) { if (!char.IsWhiteSpace(c)) sb.Append(c); }
                // Accepts URL-safe base64 and missing padding, for example "YWI" (3 chars) is
                // padded to "YWI=". A length of 4n+1 cannot be valid and ends in the catch. An
                // empty result means "not base64" to every caller.
                string clean = sb.ToString().Replace('-', '+').Replace('_', '/');
                int mod = clean.Length % 4;
                if (mod == 2) clean += "==";
                else if (mod == 3) clean += "=";
                byte[] bytes = Convert.FromBase64String(clean);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return ""; }
        }

        private static string DetectCountry(string name)
        {
            string up = (name ?? "").ToUpperInvariant();
            // Checked in this order on the upper-cased name, and the first match wins. Most codes
            // need a trailing space or arrow, for example "FI Helsinki 1" gives FI. Anything
            // unmatched becomes "EU".
            if (up.Contains("→FI") || up.Contains("FI ") || up.Contains("ФИНЛЯНД") || up.Contains("HELSINKI")) return "FI";
            if (up.Contains("→DE") || up.Contains("DE ") || up.Contains("ГЕРМАН") || up.Contains("FRANKFURT")) return "DE";
            if (up.Contains("PL ") || up.Contains("ПОЛЬШ") || up.Contains("WARSAW")) return "PL";
            if (up.Contains("NL ") || up.Contains("НИДЕРЛАНД")) return "NL";
            if (up.Contains("US ") || up.Contains("США")) return "US";
            if (up.Contains("МСК") || up.Contains("MSK")) return "RU";
            return "EU";
        }

        private static string GetP(VpnServerNode n, string k, string def = "")
        {
            string v;
            // Empty values count as missing, so nested defaults such as GetP("sni", GetP("host",
            // address)) fall through. Lookups are case-insensitive for Params built by ParseQuery.
            if (n.Params != null && n.Params.TryGetValue(k, out v) && !string.IsNullOrEmpty(v)) return v;
            return def;
        }

        private static bool IsTrue(string v)
        {
            // Only "1" and "true" (any case) count as true.
            return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static int ParseIntDef(string s, int def)
        {
            int val;
            // Zero, negative or unparsable values fall back to the default.
            if (!int.TryParse(s, out val) || val <= 0) return def;
            return val;
        }

        public void Dispose()
        {
            // Dispose goes through the lock, so it also restores the system proxy and stops the
            // core.
            Disconnect(null);
        }
    }
}
