/*
 * Exercises the proxy engine from end to end: importing node keys and subscriptions into a
 * profile, parsing node URIs, building the core's JSON config, running the core to connect and
 * disconnect, and pointing both the system proxy and the engine's own HTTP clients at the local
 * port. Imports save the profile under the portable root, so each test instance copies that file
 * in the constructor and puts it back, or deletes it, in Dispose. Local HTTP servers stand in for
 * subscription hosts and target pages. Several tests need the core executable at
 * PortablePaths.SingBoxExe, and some change the current user's Internet Settings values, restoring
 * them in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace SyteTro.Tests
{
    public class GpnTests : IDisposable
    {
        /// <summary>
        /// There is one key per protocol, and each name carries a country the parser reads. VlessFi
        /// is the only Finnish node, which is why the import tests expect it to be the default
        /// selection.
        /// </summary>
        private const string Hy2De = "hysteria2://pw1@de.node.example:8443?sni=de.node.example#DE%20Frankfurt";
        private const string VlessFi = "vless://00000000-0000-4000-a000-000000000001@fi.node.example:443?security=tls&sni=fi.node.example#FI%20Helsinki";
        private const string TrojanPl = "trojan://pw2@pl.node.example:443#PL%20Warsaw";
        private const string SsNl = "ss://YWVzLTI1Ni1nY206c2VjcmV0@198.51.100.7:8388#NL%20Amsterdam";

        // The self-test's own nodes (Program.cs, step 3).
        private const string SelfTestHy2 = "hysteria2://testpass@fi.node.example:9443?sni=fi.node.example&alpn=h3&obfs=salamander&obfs-password=TestObfs123&mport=40001-50000#FI%20Aura%20GPN";
        private const string SelfTestVless = "vless://00000000-0000-4000-a000-000000000001@203.0.113.53:443?flow=xtls-rprx-vision&security=reality&fp=chrome&sid=1234&sni=google.com&pbk=ERERERERERERERERERERERERERERERERERERERERERE#DE%20VLESS";

        /// <summary>
        /// This is the per-user Internet Settings key that holds ProxyServer, ProxyEnable and
        /// ProxyOverride. It is read and written under HKEY_CURRENT_USER.
        /// </summary>
        private const string ProxyRegKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        private readonly string _profilePath;
        /// <summary>
        /// Null means no profile file existed before the test, so Dispose deletes whatever file the
        /// test created instead of writing text back.
        /// </summary>
        private readonly string _profileBefore;

        public GpnTests()
        {
            // PortablePaths is initialized before its RootDir is read to locate the profile.
            PortablePaths.Initialize();
            _profilePath = MasterProfile.ProfilePath(PortablePaths.RootDir);
            _profileBefore = File.Exists(_profilePath) ? File.ReadAllText(_profilePath) : null;
        }

        public void Dispose()
        {
            // The exact earlier text is restored, so nodes and selections saved by one test do not
            // carry into the next.
            if (_profileBefore != null) File.WriteAllText(_profilePath, _profileBefore);
            else if (File.Exists(_profilePath)) File.Delete(_profilePath);
        }

        /// <summary>
        /// Parses the URI, builds the config JSON for the given mode, routing and congestion, and
        /// deserializes it. The result is nested dictionaries that tests can index by key.
        /// </summary>
        private static Dictionary<string, object> Config(string uri, string mode, string routing, string congestion)
        {
            string json = MelsaZaEngine.BuildSingBoxConfigJson(MelsaZaEngine.ParseNodeUri(uri), mode, routing, congestion);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        private static Dictionary<string, object> Obj(object o) { return (Dictionary<string, object>)o; }

        /// <summary>
        /// JavaScriptSerializer returns JSON arrays as ArrayList, so each element is cast to a JSON
        /// object dictionary here.
        /// </summary>
        private static List<Dictionary<string, object>> Objs(object o) { return ((ArrayList)o).Cast<Dictionary<string, object>>().ToList(); }

        // ---- importing keys and subscriptions ----

        [Fact]
        public async Task ImportKeyListAndBase64Subscription_GiveDistinctNodesAndSaveThemWithFinnishSelection()
        {
            // Hy2De appears twice. Import must drop the later copy and keep the order of first
            // appearance, which gives the distinct array.
            string keys = string.Join("\n", Hy2De, TrojanPl, VlessFi, Hy2De, SsNl);
            string[] distinct = { Hy2De, TrojanPl, VlessFi, SsNl };

            var engine = new MelsaZaEngine();
            var profile = new MasterProfile();
            var nodes = await engine.ImportKeyOrSubscriptionAsync(keys, profile, null);

            // Both the returned list and engine.Nodes must hold the deduplicated nodes.
            Assert.Equal(distinct, nodes.Select(n => n.RawUri));
            Assert.Equal(distinct, engine.Nodes.Select(n => n.RawUri));
            // Reloading from disk shows that the import saved the profile, not just the object in
            // memory.
            var saved = MasterProfile.Load(PortablePaths.RootDir);
            Assert.Equal(distinct, saved.SavedNodes);
            // The Finnish node is chosen even though Hy2De comes first in the list.
            Assert.Equal(VlessFi, saved.SelectedNodeUri);

            // The same text as one base64 blob must give the same four nodes, so a base64
            // subscription is decoded before it is split into keys.
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(keys));
            var fromBase64 = await new MelsaZaEngine().ImportKeyOrSubscriptionAsync(base64, new MasterProfile(), null);
            Assert.Equal(distinct, fromBase64.Select(n => n.RawUri));
        }

        [Fact]
        public async Task ImportHttpSubscription_FetchesNodesAndRemembersTheUrl()
        {
            // The body is base64 of CRLF-separated keys with a trailing CRLF. Neither the CR
            // characters nor the final line break may produce extra nodes.
            byte[] body = Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(TrojanPl + "\r\n" + SsNl + "\r\n")));
            using (var server = new LocalHttpServer(ctx => LocalHttpServer.Reply(ctx, body)))
            {
                var engine = new MelsaZaEngine();
                var nodes = await engine.ImportKeyOrSubscriptionAsync(server.BaseUrl + "sub", new MasterProfile(), null);

                Assert.Equal(new[] { TrojanPl, SsNl }, nodes.Select(n => n.RawUri));
                var saved = MasterProfile.Load(PortablePaths.RootDir);
                // Importing from a URL also stores the URL in the profile.
                Assert.Equal(server.BaseUrl + "sub", saved.AuraSubscriptionUrl);
                Assert.Equal(new[] { TrojanPl, SsNl }, saved.SavedNodes);
                // No Finnish node is offered, so the selection falls back to the first node,
                // TrojanPl.
                Assert.Equal(TrojanPl, saved.SelectedNodeUri);
            }
        }

        [Fact]
        public async Task ImportUnrecognisedText_GivesNoNodesAndLeavesProfileAsItWas()
        {
            var engine = new MelsaZaEngine();
            // The profile starts filled in, and text that yields no keys must change neither the
            // node list nor the selection.
            var profile = new MasterProfile { SavedNodes = new List<string> { TrojanPl }, SelectedNodeUri = TrojanPl };

            var nodes = await engine.ImportKeyOrSubscriptionAsync("hello, this is not a key", profile, null);

            Assert.Empty(nodes);
            Assert.Empty(engine.Nodes);
            Assert.Equal(new[] { TrojanPl }, profile.SavedNodes);
            Assert.Equal(TrojanPl, profile.SelectedNodeUri);
        }

        [Fact]
        public async Task Import_KeepsASelectedNodeThatIsStillOffered()
        {
            var profile = new MasterProfile { SelectedNodeUri = TrojanPl };
            // VlessFi, the Finnish node, would be picked otherwise. The existing selection stays
            // because TrojanPl is among the imported nodes.
            await new MelsaZaEngine().ImportKeyOrSubscriptionAsync(VlessFi + "\n" + TrojanPl, profile, null);
            Assert.Equal(TrojanPl, profile.SelectedNodeUri);
        }

        [Fact]
        public async Task EnsureAutoProvisioned_ImportsTheProfileSubscriptionWhenNoNodesAreLoaded()
        {
            byte[] body = Encoding.UTF8.GetBytes(VlessFi + "\n");
            using (var server = new LocalHttpServer(ctx => LocalHttpServer.Reply(ctx, body)))
            {
                var engine = new MelsaZaEngine();
                // The engine has no nodes loaded, so EnsureAutoProvisionedAsync fetches the
                // profile's subscription URL and returns true once it has imported a node.
                var profile = new MasterProfile { AuraSubscriptionUrl = server.BaseUrl };

                Assert.True(await engine.EnsureAutoProvisionedAsync(profile, "hwid", null));
                Assert.Equal(new[] { VlessFi }, engine.Nodes.Select(n => n.RawUri));
            }
        }

        [Fact]
        public async Task EnsureAutoProvisioned_TurnsToTheInitServerWhenTheProfileSubscriptionFails()
        {
            // A 404 with an empty body makes the profile subscription fail. The test checks only
            // that the method returns false and that the log shows the init-server step was
            // reached.
            using (var server = new LocalHttpServer(ctx => LocalHttpServer.Reply(ctx, new byte[0], 404)))
            {
                var log = new List<string>();
                var profile = new MasterProfile { AuraSubscriptionUrl = server.BaseUrl };

                Assert.False(await new MelsaZaEngine().EnsureAutoProvisionedAsync(profile, "hwid", log.Add));
                Assert.Contains("Инициализация ускорителя MideTec...", log);
            }
        }

        // ---- node URIs ----

        private static string Summary(string uri, string secret)
        {
            // Joins protocol, address:port, one chosen parameter and the display name into one
            // string, so each protocol can be checked with one assertion.
            var n = MelsaZaEngine.ParseNodeUri(uri);
            return n.Protocol + " " + n.Address + ":" + n.Port + " " + n.Params[secret] + " " + n.Name;
        }

        [Fact]
        public void ParseNodeUri_ReadsEveryProtocol()
        {
            // Three rules show here. The hy2 scheme maps to hysteria2, a missing port becomes 443,
            // and with no fragment the name is a protocol label followed by host:port.
            Assert.Equal("hysteria2 hy.node.example:443 secret Aura Hy2 hy.node.example:443", Summary("hy2://secret@hy.node.example", "password"));
            Assert.Equal("vless fi.node.example:443 00000000-0000-4000-a000-000000000001 FI Helsinki", Summary(VlessFi, "uuid"));
            // The percent-encoded password is decoded, so %40 becomes @. The name again falls back
            // to a label plus host:port.
            Assert.Equal("trojan tr.node.example:8443 p@ss Trojan tr.node.example:8443", Summary("trojan://p%40ss@tr.node.example:8443", "password"));
            // Shadowsocks with base64 "method:password" userinfo, and with the whole "method:password@host:port" in base64.
            Assert.Equal("ss 198.51.100.7:8388 aes-256-gcm NL Amsterdam", Summary(SsNl, "method"));
            // The password comes from the second half of the decoded userinfo.
            Assert.Equal("secret", MelsaZaEngine.ParseNodeUri(SsNl).Params["password"]);
            // In the whole-key form, host, port and credentials all come from the decoded text,
            // and the name still comes from the URI fragment.
            string whole = Convert.ToBase64String(Encoding.UTF8.GetBytes("chacha20-ietf-poly1305:pw@198.51.100.9:443"));
            Assert.Equal("ss 198.51.100.9:443 pw US Node", Summary("ss://" + whole + "#US%20Node", "password"));
        }

        /// <summary>
        /// The cases are a commented-out line, an unsupported vmess key, vless and trojan keys with
        /// empty userinfo, and an ss key labelled garbage. Each must give null rather than a
        /// partial node.
        /// </summary>
        [Theory]
        [InlineData("# vless://00000000-0000-4000-a000-000000000001@203.0.113.53:443")]
        [InlineData("vmess://eyJhZGQiOiIxLjIuMy40In0=")]
        [InlineData("vless://@203.0.113.53:443#no-uuid")]
        [InlineData("trojan://@tr.node.example:443#no-password")]
        [InlineData("ss://bm90LWEta2V5#garbage")]
        public void ParseNodeUri_RejectsCommentsUnknownSchemesAndMissingCredentials(string uri)
        {
            Assert.Null(MelsaZaEngine.ParseNodeUri(uri));
        }

        [Theory]
        [InlineData("FI Espoo", "FI")]
        [InlineData("DE Frankfurt", "DE")]
        [InlineData("Польша", "PL")]
        [InlineData("NL Amsterdam", "NL")]
        [InlineData("US East", "US")]
        [InlineData("MSK direct", "RU")]
        [InlineData("Somewhere", "EU")]
        public void ParseNodeUri_TellsTheCountryFromTheNodeName(string name, string country)
        {
            // The name is escaped into the fragment so spaces and Cyrillic survive. The cases
            // cover two-letter prefixes, a Russian country name, MSK mapping to RU, and EU as the
            // fallback.
            var node = MelsaZaEngine.ParseNodeUri("trojan://pw@tr.node.example:443#" + Uri.EscapeDataString(name));
            Assert.Equal(country, node.Country);
        }

        // ---- the sing-box config ----

        [Fact]
        public void BuildSingBoxConfig_ModeSetsInboundsAndRoutingSetsDirectRules()
        {
            // Proxy mode gives exactly one inbound: a mixed listener on loopback at
            // LocalMixedPort.
            var proxySmart = Config(TrojanPl, "proxy", "smart", "turbo");
            var inbound = Objs(proxySmart["inbounds"]).Single();
            Assert.Equal(new object[] { "mixed", "127.0.0.1", MelsaZaEngine.LocalMixedPort },
                new object[] { inbound["type"], inbound["listen"], inbound["listen_port"] });
            // Smart routing adds one direct rule that carries domain_suffix, including ru. The DNS
            // section has a single rule that sends to local-dns.
            var direct = Objs(Obj(proxySmart["route"])["rules"]).Single(r => r.ContainsKey("domain_suffix"));
            Assert.Equal("direct", direct["outbound"]);
            Assert.Contains("ru", ((ArrayList)direct["domain_suffix"]).Cast<string>());
            Assert.Equal("local-dns", Objs(Obj(proxySmart["dns"])["rules"]).Single()["server"]);

            // Tun mode adds a tun inbound after the mixed one. Global routing has no domain_suffix
            // rule and no DNS rules key.
            var tunGlobal = Config(TrojanPl, "tun", "global", "turbo");
            Assert.Equal(new[] { "mixed", "tun" }, Objs(tunGlobal["inbounds"]).Select(i => i["type"]));
            Assert.DoesNotContain(Objs(Obj(tunGlobal["route"])["rules"]), r => r.ContainsKey("domain_suffix"));
            Assert.False(Obj(tunGlobal["dns"]).ContainsKey("rules"));
        }

        [Fact]
        public void BuildSingBoxConfig_Hy2PortHoppingAndGamingCongestion()
        {
            // The mport range 40001-50000 becomes server_ports as "40001:50000", with a 45s hop
            // interval. Turbo sets fixed bandwidth of 200 up and 500 down, and the obfs parameters
            // become an obfs object.
            var turbo = Objs(Config(SelfTestHy2, "proxy", "smart", "turbo")["outbounds"])[0];
            Assert.Equal(new[] { "40001:50000" }, ((ArrayList)turbo["server_ports"]).Cast<string>());
            Assert.Equal("45s", turbo["hop_interval"]);
            Assert.Equal(new object[] { 200, 500 }, new[] { turbo["up_mbps"], turbo["down_mbps"] });
            Assert.Equal(new object[] { "salamander", "TestObfs123" }, new[] { Obj(turbo["obfs"])["type"], Obj(turbo["obfs"])["password"] });

            // Gaming congestion leaves out both bandwidth keys.
            var gaming = Objs(Config(SelfTestHy2, "proxy", "smart", "gaming")["outbounds"])[0];
            Assert.False(gaming.ContainsKey("up_mbps") || gaming.ContainsKey("down_mbps"));
        }

        [Fact]
        public void BuildSingBoxConfig_VlessRealityNodeGetsRealityTlsAndFlow()
        {
            // The URI query fields map as follows: flow to flow, sni to tls.server_name, fp to
            // utls.fingerprint, pbk to reality.public_key, and sid to reality.short_id.
            var outbound = Objs(Config(SelfTestVless, "proxy", "smart", "turbo")["outbounds"])[0];
            var tls = Obj(outbound["tls"]);
            var reality = Obj(tls["reality"]);
            Assert.Equal("xtls-rprx-vision", outbound["flow"]);
            Assert.Equal("google.com", tls["server_name"]);
            Assert.Equal("chrome", Obj(tls["utls"])["fingerprint"]);
            Assert.Equal(new object[] { true, "ERERERERERERERERERERERERERERERERERERERERERE", "1234" },
                new[] { reality["enabled"], reality["public_key"], reality["short_id"] });
        }

        /// <summary>
        /// Each case pairs a protocol with a different mode, routing and congestion combination,
        /// and the real core's own check judges the result.
        /// </summary>
        [Theory]
        [InlineData(SelfTestHy2, "proxy", "smart", "turbo")]
        [InlineData(SelfTestVless, "tun", "all", "gaming")]
        [InlineData(TrojanPl, "proxy", "global", "turbo")]
        [InlineData(SsNl, "proxy", "smart", "turbo")]
        public void BuildSingBoxConfig_IsAcceptedByTheCoreCheck(string uri, string mode, string routing, string congestion)
        {
            // A unique temp name keeps cases apart, and finally deletes the file even when an
            // assertion fails.
            string file = Path.Combine(Path.GetTempPath(), "gpn-check-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                File.WriteAllText(file, MelsaZaEngine.BuildSingBoxConfigJson(MelsaZaEngine.ParseNodeUri(uri), mode, routing, congestion));
                // The path is quoted in case it contains spaces. On a nonzero exit, the core's
                // output becomes the failure message.
                var result = DriverEngine.RunProcess(PortablePaths.SingBoxExe, "check -c \"" + file + "\"", false, null);
                Assert.True(result.ExitCode == 0, result.Output);
            }
            finally { File.Delete(file); }
        }

        // ---- connecting through the core ----

        [Fact]
        public async Task QuickConnect_ServesAProxyOn2089UntilDisconnect()
        {
            byte[] body = Encoding.UTF8.GetBytes("through the core");
            using (var server = new LocalHttpServer(ctx => LocalHttpServer.Reply(ctx, body)))
            {
                var engine = new MelsaZaEngine();
                try
                {
                    // Hy2De is listed twice, so the loader reports 2 nodes.
                    var profile = new MasterProfile { SavedNodes = new List<string> { Hy2De, VlessFi, Hy2De } };
                    Assert.Equal(2, engine.LoadNodesFromProfileOrInstalledAura(profile, null));

                    // No node is selected, so the Finnish VlessFi is the one connected.
                    Assert.True(await engine.QuickConnectAsync(profile, "", null), engine.LastError);
                    Assert.True(engine.IsConnected);
                    Assert.Equal(VlessFi, engine.ActiveNode.RawUri);
                    // A real request goes through the core's mixed port to the local server.
                    string reply = ProxyGet(server.BaseUrl + "page");
                    Assert.StartsWith("HTTP/1.1 200", reply);
                    Assert.EndsWith("through the core", reply);

                    engine.Disconnect(null);

                    Assert.False(engine.IsConnected);
                    Assert.Null(engine.ActiveNode);
                    // After Disconnect nothing listens on the port, so connecting throws
                    // SocketException.
                    Assert.Throws<SocketException>(() => ProxyGet(server.BaseUrl + "page"));
                }
                finally { engine.Disconnect(null); }
            }
        }

        [Fact]
        public async Task QuickConnect_WithoutTheCore_FailsAndSaysWhy()
        {
            string exe = PortablePaths.SingBoxExe;
            string aside = exe + ".aside";
            var engine = new MelsaZaEngine();
            // Moving the executable aside makes the core appear missing. Finally moves it back
            // even if an assertion fails, so later tests that need the core still find it.
            File.Move(exe, aside);
            try
            {
                var profile = new MasterProfile { SavedNodes = new List<string> { VlessFi } };
                engine.LoadNodesFromProfileOrInstalledAura(profile, null);

                Assert.False(await engine.QuickConnectAsync(profile, "", null));
                Assert.False(engine.IsConnected);
                // LastError starts with the missing-core message and includes the path where the
                // core was expected.
                Assert.StartsWith("Не найдено ядро MideTec", engine.LastError);
                Assert.Contains(exe, engine.LastError);
            }
            finally
            {
                engine.Disconnect(null);
                File.Move(aside, exe);
            }
        }

        [Fact]
        public async Task QuickConnect_UsesTheSelectedNodeOverTheFinnishOne()
        {
            var engine = new MelsaZaEngine();
            try
            {
                // Both nodes are offered, and the stored selection overrides the Finnish default.
                var profile = new MasterProfile { SavedNodes = new List<string> { VlessFi, TrojanPl }, SelectedNodeUri = TrojanPl };
                engine.LoadNodesFromProfileOrInstalledAura(profile, null);

                Assert.True(await engine.QuickConnectAsync(profile, "", null), engine.LastError);
                Assert.Equal(TrojanPl, engine.ActiveNode.RawUri);
            }
            finally { engine.Disconnect(null); }
        }

        [Fact]
        public async Task Connect_PointsSystemProxyAndOwnClientsAt2089_DisconnectUndoesBoth()
        {
            // A prior, disabled proxy is seeded so the test can see Disconnect restore exactly
            // these values.
            SetProxyValues("127.0.0.1:3128", 0);
            var engine = new MelsaZaEngine();
            try
            {
                // The engine is not connected yet, so its client has no proxy.
                Assert.Null(ProxyOf(engine.CreateHttpClient()));

                Assert.True(await engine.ConnectAsync(MelsaZaEngine.ParseNodeUri(TrojanPl), "proxy", "smart", "turbo", null), engine.LastError);
                // Connecting writes the local port into ProxyServer and sets ProxyEnable to 1. The
                // engine's own clients then use the same address.
                Assert.Equal(new object[] { "127.0.0.1:2089", 1 }, new[] { ProxyValue("ProxyServer"), ProxyValue("ProxyEnable") });
                Assert.Equal(new Uri("http://127.0.0.1:2089/"), ProxyOf(engine.CreateHttpClient()).GetProxy(new Uri("http://203.0.113.1/")));

                engine.Disconnect(null);

                // Disconnect puts back the seeded server and the disabled flag, and clients go
                // back to no proxy.
                Assert.Equal(new object[] { "127.0.0.1:3128", 0 }, new[] { ProxyValue("ProxyServer"), ProxyValue("ProxyEnable") });
                Assert.Null(ProxyOf(engine.CreateHttpClient()));
            }
            finally
            {
                engine.Disconnect(null);
                // Passing null for both arguments removes the values the test created.
                SetProxyValues(null, null);
            }
        }

        [Fact]
        public void CreateHttpClient_UsesTheExternalAuraProxyPortThatAnswersWhenNotConnected()
        {
            // A listener is started on each port in turn. A fresh, unconnected engine's client
            // must proxy through whichever port answers.
            foreach (int port in new[] { 2080, 10808 })
            {
                var external = new TcpListener(IPAddress.Loopback, port);
                external.Start();
                try
                {
                    var proxy = ProxyOf(new MelsaZaEngine().CreateHttpClient());
                    Assert.Equal(new Uri("http://127.0.0.1:" + port + "/"), proxy.GetProxy(new Uri("http://203.0.113.1/")));
                }
                finally { external.Stop(); }
            }
        }

        // .NET's WebProxy never proxies loopback URLs, so the proxy request is written by hand.
        private static string ProxyGet(string url)
        {
            using (var tcp = new TcpClient())
            {
                // The test connects straight to the mixed port and speaks HTTP proxy protocol
                // itself.
                tcp.Connect("127.0.0.1", MelsaZaEngine.LocalMixedPort);
                var stream = tcp.GetStream();
                // The request line uses the absolute URL, as a proxy expects. Connection: close
                // makes the far end finish the stream, so ReadToEnd returns.
                byte[] request = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: " + new Uri(url).Authority + "\r\nConnection: close\r\n\r\n");
                stream.Write(request, 0, request.Length);
                // The 10-second read timeout makes a stalled proxy fail the test instead of
                // hanging it.
                stream.ReadTimeout = 10000;
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }

        /// <summary>
        /// Uses reflection to find HttpMessageInvoker's private field of handler type and casts it
        /// to HttpClientHandler. Then it disposes the client and returns the handler's proxy, or
        /// null when UseProxy is off.
        /// </summary>
        private static IWebProxy ProxyOf(HttpClient http)
        {
            var field = typeof(HttpMessageInvoker).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .First(f => typeof(HttpMessageHandler).IsAssignableFrom(f.FieldType));
            var handler = (HttpClientHandler)field.GetValue(http);
            http.Dispose();
            return handler.UseProxy ? handler.Proxy : null;
        }

        // Mono's registry drops a key's cache when another handle to it closes, so each access opens the key anew.
        private static object ProxyValue(string name)
        {
            // Returns null when the key does not exist.
            using (var key = Registry.CurrentUser.OpenSubKey(ProxyRegKey))
                return key == null ? null : key.GetValue(name);
        }

        /// <summary>
        /// A null argument removes the value. DeleteValue with false does not throw when the value
        /// is absent.
        /// </summary>
        private static void SetProxyValues(string server, int? enable)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ProxyRegKey))
            {
                if (server == null) key.DeleteValue("ProxyServer", false); else key.SetValue("ProxyServer", server, RegistryValueKind.String);
                if (enable == null) key.DeleteValue("ProxyEnable", false); else key.SetValue("ProxyEnable", enable.Value, RegistryValueKind.DWord);
                // Clearing the server also removes ProxyOverride.
                if (server == null) key.DeleteValue("ProxyOverride", false);
            }
        }
    }
}
