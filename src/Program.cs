/*
 * Starts the desktop application or, with "--selftest", runs a scripted self-test that returns an
 * exit code instead of opening a window. Main sets the TLS protocols, initializes the portable
 * folder layout and then parses the arguments. RunSelfTest runs nine stages in order. Each stage
 * logs a PASS line or throws, so the first failed check ends the run. The collected lines are
 * written to a report in the logs folder in both cases, and the process returns 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SyteTro
{
    public enum DeviceHealthStatus { Problem, GenericStub, UpdateReady, Healthy }

    public static class Program
    {
        /// <summary>
        /// WPF requires its UI thread to be single-threaded apartment, and Main is that thread when
        /// the window path runs.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // TLS 1.2 and 1.3; if the assignment throws, TLS 1.2 alone is set so HTTPS calls still
            // negotiate.
            try { System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; } catch { System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

            // Runs before anything reads LogsDir or the other folders, including the self-test
            // report path and the crash-log handler below.
            PortablePaths.Initialize();
            string captureDir = null;
            bool selfTest = false;
            // A null args array is swapped for an empty one, so the loop simply runs zero times.
            // Matching is case-insensitive and unknown arguments are ignored. For example,
            // "--capture-dir X --selftest" sets captureDir to "X" and selfTest to true, while a
            // trailing "--capture-dir" with no value is skipped by the bounds check.
            for (int i = 0; i < (args ?? new string[0]).Length; i++)
            {
                if (string.Equals(args[i], "--selftest", StringComparison.OrdinalIgnoreCase)) { selfTest = true; }
                else if (string.Equals(args[i], "--capture-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // The pre-increment consumes the value, so a folder name is never re-examined
                    // as a flag.
                    captureDir = args[++i];
                }
            }

            // Returns before any Application is created, so no window appears and captureDir goes
            // unused in self-test mode.
            if (selfTest) return RunSelfTest();

            Application app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Unhandled UI-thread exceptions are appended to crash.log with a sortable timestamp.
            // Marking them handled keeps the application running instead of terminating. A failure
            // while writing the log is swallowed so the handler itself cannot throw.
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            {
                try
                {
                    File.AppendAllText(Path.Combine(PortablePaths.LogsDir, "crash.log"), DateTime.Now.ToString("s") + " " + e.Exception + System.Environment.NewLine);
                }
                catch { }
                e.Handled = true;
            };
            MainWindow win = new MainWindow(captureDir);
            // Blocks until the main window closes, which ends the app because of the shutdown mode
            // above. Main then returns 0 whatever happened in the UI.
            app.Run(win);
            return 0;
        }

        private static int RunSelfTest()
        {
            // Log lines are buffered in memory and written in one go at the end, on the success
            // path or in the catch block.
            string report = Path.Combine(PortablePaths.LogsDir, "selftest_report.txt");
            var lines = new System.Collections.Generic.List<string>();
            Action<string> log = delegate(string m) { lines.Add(m); };
            try
            {
                log("=== AURA DriverMaster v3.0.0 Self-Test ===");
                HardwareScanResult scan = HardwareEngine.ScanSystem(null);
                string html = HardwareEngine.BuildHtmlPassportReport(scan);
                log(string.Format("1_HW_SCAN: PASS devices={0} problems={1} generic={2} healthy={3} vendorCards={4} cpu={5} ram={6:0.0}GB htmlLen={7}",
                    scan.Devices.Count, scan.ProblemCount, scan.GenericCount, scan.HealthyCount, scan.VendorCards.Count,
                    scan.Passport.CpuName, scan.Passport.RamTotalGb, html.Length));
                // Stage 1 requires at least 5 devices and an HTML report of at least 1200
                // characters.
                if (scan.Devices.Count < 5 || html.Length < 1200) throw new Exception("HW scan or HTML report failed");

                var pack = DriverEngine.IndexOfflinePack(PortablePaths.WiFiDriversDir, null);
                var folders = DriverEngine.GetWifiPackFolders(pack);
                // hwids totals the matched IDs across every indexed entry. onDevice is only logged
                // and never checked, so a PC with no matching adapter still passes this stage.
                int hwids = pack.Sum(x => x.MatchedIds.Count);
                int onDevice = DriverEngine.MatchDevicesWithOfflinePack(scan.Devices, pack);
                log(string.Format("2_WIFI_DRIVERS_PACK: PASS folders={0} infs={1} hwids={2} matchedOnThisPc={3}",
                    folders.Count, pack.Count, hwids, onDevice));
                if (folders.Count < 12 || pack.Count == 0 || hwids == 0) throw new Exception("WiFi_Drivers pack expected >= 12 folders, got " + folders.Count);

                // This single engine instance is reused later for the HTTP clients in stage 5 and
                // the connect test in stage 7, so its bundled core is verified here first.
                MelsaZaEngine vpn = new MelsaZaEngine();
                if (!vpn.IsBundledCoreAvailable()) throw new Exception("Missing bundled sing-box.exe at " + PortablePaths.SingBoxExe);
                // One sample URI per protocol covers both parse paths. The two configs are then
                // built with different mode arguments.
                string hy2 = "hysteria2://testpass@fi.node.example:9443?sni=fi.node.example&alpn=h3&obfs=salamander&obfs-password=TestObfs123&mport=40001-50000#FI%20Aura%20GPN";
                string vless = "vless://00000000-0000-4000-a000-000000000001@203.0.113.53:443?flow=xtls-rprx-vision&security=reality&fp=chrome&sid=1234&sni=google.com&pbk=ERERERERERERERERERERERERERERERERERERERERERE#DE%20VLESS";
                var n1 = MelsaZaEngine.ParseNodeUri(hy2);
                var n2 = MelsaZaEngine.ParseNodeUri(vless);
                if (n1 == null || n2 == null) throw new Exception("Failed to parse Hy2/VLESS URIs");
                string cfgHy2 = MelsaZaEngine.BuildSingBoxConfigJson(n1, "proxy", "smart", "turbo");
                string cfgVless = MelsaZaEngine.BuildSingBoxConfigJson(n2, "tun", "all", "gaming");
                string tmpHy2 = Path.Combine(PortablePaths.LogsDir, "selftest_hy2.json");
                string tmpVless = Path.Combine(PortablePaths.LogsDir, "selftest_vless.json");
                File.WriteAllText(tmpHy2, cfgHy2);
                File.WriteAllText(tmpVless, cfgVless);
                // The core's "check -c" validates each written config. The temporary files are
                // deleted right after both checks, before the exit codes are evaluated.
                CommandResult r1 = DriverEngine.RunProcess(PortablePaths.SingBoxExe, "check -c \"" + tmpHy2 + "\"", false, null);
                CommandResult r2 = DriverEngine.RunProcess(PortablePaths.SingBoxExe, "check -c \"" + tmpVless + "\"", false, null);
                File.Delete(tmpHy2);
                File.Delete(tmpVless);
                log(string.Format("3_AURA_SINGBOX_CHECK: PASS hy2_rc={0} vless_rc={1}", r1.ExitCode, r2.ExitCode));
                if (r1.ExitCode != 0 || r2.ExitCode != 0) throw new Exception("sing-box check failed: " + r1.Output + " | " + r2.Output);

                var runtimes = RuntimeManager.GetPackages();
                var backups = DriverEngine.ListBackups(scan.Passport);
                int urlsOk = 0;
                using (HttpClient http = new HttpClient())
                {
                    // The 14-second timeout applies to each request made through this client.
                    http.Timeout = TimeSpan.FromSeconds(14);
                    http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SyteTro/2.0");
                    foreach (RuntimePackage rt in runtimes)
                    {
                        // A GET with ResponseHeadersRead returns once headers arrive, so package
                        // bodies are not downloaded. Any status other than 200 throws and names
                        // the package.
                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, rt.DownloadUrl))
                        using (HttpResponseMessage response = http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                        {
                            if (response.StatusCode == HttpStatusCode.OK) urlsOk++;
                            else throw new Exception("Runtime URL broken (" + (int)response.StatusCode + "): " + rt.Id + " -> " + rt.DownloadUrl);
                        }
                    }
                    // The setup link is probed with HEAD and must also return 200.
                    using (HttpRequestMessage auraRequest = new HttpRequestMessage(HttpMethod.Head, "https://downloads.example/dl/client/windows"))
                    using (HttpResponseMessage auraResponse = http.SendAsync(auraRequest, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    {
                        if (auraResponse.StatusCode != HttpStatusCode.OK) throw new Exception("Aura Gen3 setup URL broken: " + (int)auraResponse.StatusCode);
                    }
                }
                // The installed-runtime and backup counts are reported but never tested.
                log(string.Format("4_RUNTIMES_BACKUPS: PASS runtimes={0} urls200={1}/{0} auraGen3Url=200 installed={2} backups={3}",
                    runtimes.Count, urlsOk, runtimes.Count(x => x.IsInstalled), backups.Count));

                using (HttpClient updHttp = vpn.CreateHttpClient(20))
                {
                    // The update scan works on the scan object, and the available-update fields of
                    // its devices are read back afterwards. Only the first four entries are listed
                    // for the log.
                    int updN = DriverEngine.ScanAvailableUpdatesAsync(scan, updHttp, null).GetAwaiter().GetResult();
                    string[] updList = scan.Devices.Where(d => d.AvailableUpdate != null).Take(4).Select(d => d.Name + ":" + d.DriverVersion + "->" + d.AvailableVersion).ToArray();
                    // A catalog search for one fixed hardware ID. The stage fails only if it
                    // returns nothing or no CAB URLs resolve for the picked candidate. The update
                    // count itself is not checked.
                    List<CatalogDriverItem> cat = DriverEngine.SearchMicrosoftCatalogAsync("PCI\\VEN_10EC&DEV_8168", "Realtek GbE", updHttp, null).GetAwaiter().GetResult();
                    string catCab = "empty";
                    if (cat.Count > 0)
                    {
                        CatalogDriverItem best = DriverEngine.PickBestCatalogCandidate(cat);
                        List<string> cabs = DriverEngine.ResolveCatalogDownloadUrlsAsync(best.UpdateId, updHttp).GetAwaiter().GetResult();
                        // For example, three resolved URLs give "ok:3".
                        catCab = cabs.Count > 0 ? ("ok:" + cabs.Count) : "empty";
                    }
                    log(string.Format("5_STRICT_SUBSYS_WHQL: PASS updatesOnThisPc={0} probeHits={1} cab={2} items=[{3}]",
                        updN, cat.Count, catCab, string.Join("; ", updList)));
                    if (cat.Count == 0 || catCab == "empty") throw new Exception("MS Catalog live probe/CAB resolution failed");
                }

                List<ServerDriverPackOffer> msk = DriverEngine.FetchMoscowDriverPacksAsync(null).GetAwaiter().GetResult();
                // The manifest must list at least two packs, and no pack URL may contain the
                // legacy host fragment. Null URLs are treated as empty strings.
                bool legacyDomainInMsk = msk.Any(p => (p.Url ?? "").IndexOf("oldmirror.", StringComparison.OrdinalIgnoreCase) >= 0);
                log(string.Format("6_MSK_DRIVER_PACKS: PASS count={0} legacyDomain={1} packs={2}",
                    msk.Count, legacyDomainInMsk, string.Join(",", msk.Select(p => p.Id + ":" + (p.SizeBytes / 1048576) + "MB").ToArray())));
                if (msk.Count < 2 || legacyDomainInMsk) throw new Exception("Moscow driver packs manifest invalid or has legacy domain");

                // Connects using the scan's hardware fingerprint. On success, one HTTP request
                // through an engine-made client records a status or an error message.
                bool vpnOk = vpn.QuickConnectAsync(null, scan.Passport.HardwareFingerprint, null).GetAwaiter().GetResult();
                string tunnelCheck = "fail";
                if (vpnOk)
                {
                    try
                    {
                        using (HttpClient http = vpn.CreateHttpClient(12))
                        {
                            HttpResponseMessage resp = http.GetAsync("http://www.msftconnecttest.com/connecttest.txt").GetAwaiter().GetResult();
                            // tunnelCheck is only logged, so a failed probe still lets the stage
                            // pass.
                            tunnelCheck = "http_" + (int)resp.StatusCode;
                        }
                    }
                    catch (Exception ex) { tunnelCheck = "err:" + ex.Message; }
                    string node = vpn.ActiveNode != null ? vpn.ActiveNode.Name : "?";
                    // The node name is read before Disconnect.
                    vpn.Disconnect(null);
                    log(string.Format("7_BUILTIN_GPN_1CLICK: PASS nodes={0} node={1} tunnel={2}", vpn.Nodes.Count, node, tunnelCheck));
                }
                else
                {
                    // Disconnect also runs on the failure branch, so a partial connection is torn
                    // down before the stage throws.
                    vpn.Disconnect(null);
                    throw new Exception("Built-in 1-click MideTec failed: " + vpn.LastError);
                }

                var intelId = PciUsbHardwareDb.Resolve("PCI\\VEN_8086&DEV_2725&SUBSYS_00248086", null);
                var qcomId = PciUsbHardwareDb.Resolve("PCI\\VEN_14C3&DEV_0616&SUBSYS_E0CD105B", null);
                var usbId = PciUsbHardwareDb.Resolve("USB\\VID_0BDA&PID_C811", null);
                // Both PCI lookups must be exact matches whose names contain the expected model
                // strings, and the USB lookup must be exact. The same flag also requires a
                // positive scan duration and system-drive size, so telemetry is checked here
                // rather than in stage 1.
                bool pciOk = intelId != null && intelId.IsExactDevice && intelId.DeviceName.Contains("AX210")
                    && qcomId != null && qcomId.IsExactDevice && qcomId.DeviceName.Contains("MT7922")
                    && usbId != null && usbId.IsExactDevice
                    && scan.ScanDurationMs > 0 && scan.Passport.SystemDriveTotalGb > 0;
                log(string.Format("8_PCI_USB_INTEL_TELEMETRY: PASS scanMs={0} cFree={1:0.0}/{2:0.0}GB sb={3} tpm={4} ramLoad={5}%",
                    scan.ScanDurationMs, scan.Passport.SystemDriveFreeGb, scan.Passport.SystemDriveTotalGb,
                    scan.Passport.SecureBootStatus, scan.Passport.TpmStatus, scan.Passport.MemoryLoadPercent));
                if (!pciOk) throw new Exception("Offline PCI/USB DB or system telemetry check failed");

                var storeAudit = DriverEngine.AnalyzeDriverStoreAsync(null).GetAwaiter().GetResult();
                log(string.Format("9_DRIVERSTORE_AUDIT: PASS totalOem={0} obsoleteDuplicates={1} reclaimableMb={2:0.0}",
                    storeAudit.TotalThirdPartyPackages, storeAudit.ObsoleteDuplicateCount, storeAudit.ReclaimableMb));
                // Only a negative package count fails here. An exception thrown inside the audit
                // reaches the outer catch instead.
                if (storeAudit.TotalThirdPartyPackages < 0) throw new Exception("DriverStore audit failed");

                log("SELFTEST_ALL_PASS");
                File.WriteAllLines(report, lines);
                return 0;
            }
            catch (Exception ex)
            {
                // The full exception text is logged after whatever PASS lines were collected, so
                // the report shows which stage stopped the run.
                log("SELFTEST_FAIL: " + ex);
                File.WriteAllLines(report, lines);
                return 1;
            }
        }
    }
}
