/*
 * Tests the driver engine against real folders, fake HTTP handlers and a local HTTP server.
 * Offline INF packs are indexed, grouped by pack folder and matched to devices. Catalog result
 * pages are turned into update candidates, cached and resolved to download links. Internet status,
 * cache clearing and backup create, list and delete are also covered, along with server packs that
 * are downloaded, hash-checked, resumed and unpacked. Every test class calls
 * PortablePaths.Initialize in its constructor before using WiFiDriversDir, CacheDriversDir or
 * BackupsDir, and tests delete what they create in finally blocks, including cached catalog
 * answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SyteTro.Tests
{
    /// <summary>
    /// Covers offline INF indexing (reading the Version, Manufacturer, model and Strings sections),
    /// grouping INFs by their top folder under WiFiDriversDir, and picking an INF for each device
    /// by hardware ID.
    /// </summary>
    public class DriverEngineOfflinePackTests
    {
        /// <summary>
        /// Its %token% values resolve through [Strings], the model section is the decorated name
        /// given on the Manufacturer line, and both IDs are SUBSYS-level. The test writes it as
        /// UTF-16 and still expects its fields to be read. AX211.Desc has no entry in [Strings].
        /// </summary>
        private const string IntelInf =
            "; Intel Wi-Fi test INF\r\n" +
            "[Version]\r\n" +
            "Signature = \"$WINDOWS NT$\"\r\n" +
            "Class = %NetClass%\r\n" +
            "Provider = %Intel%\r\n" +
            "DriverVer = 03/01/2024,23.30.0.6\r\n" +
            "[Manufacturer]\r\n" +
            "%Intel% = Intel, NTamd64.10.0\r\n" +
            "[Intel.NTamd64.10.0]\r\n" +
            "%AX210.Desc% = Install_AX210, PCI\\VEN_8086&DEV_2725&SUBSYS_00248086\r\n" +
            "%AX211.Desc% = Install_AX211, PCI\\VEN_8086&DEV_51F0&SUBSYS_00908086\r\n" +
            "[Strings]\r\n" +
            "Intel = \"Intel Corporation\"\r\n" +
            "NetClass = \"Net\"\r\n" +
            "AX210.Desc = \"Intel(R) Wi-Fi 6E AX210\"\r\n";

        /// <summary>
        /// ASCII INF without a [Strings] section. Its one model line lists only a VEN&amp;DEV ID,
        /// the same ID the first test device lists second, so this INF competes with the other one
        /// during matching.
        /// </summary>
        private const string GenericInf =
            "[Version]\r\nProvider = Generic\r\n" +
            "[Manufacturer]\r\nGeneric = Models\r\n" +
            "[Models]\r\nGeneric Wi-Fi = Inst, PCI\\VEN_8086&DEV_2725\r\n";

        /// <summary>
        /// Resolves the portable folder paths that every test in this class reads.
        /// </summary>
        public DriverEngineOfflinePackTests()
        {
            PortablePaths.Initialize();
        }

        /// <summary>
        /// Creates the folder if needed and writes the text in the given encoding. It returns the
        /// full path so a test can compare it with a device's match path.
        /// </summary>
        private static string WriteInf(string dir, string name, string text, Encoding encoding)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text, encoding);
            return path;
        }

        /// <summary>
        /// Two tagged folders are created, and _A_Generic sorts before _B_Intel. Both hold an INF
        /// that lists the VEN&amp;DEV ID, yet the first device must match the B folder's INF, the
        /// only one with its SUBSYS ID. So the earlier, more specific device ID wins over an INF
        /// that may be indexed first.
        /// </summary>
        [Fact]
        public void OfflinePack_IndexesFolders_AndMatchesDevicesByMostSpecificId()
        {
            // An eight-character random tag keeps these folders apart from real pack folders and
            // from other runs.
            string tag = "drvtest_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string genericDir = Path.Combine(PortablePaths.WiFiDriversDir, tag + "_A_Generic");
            string intelDir = Path.Combine(PortablePaths.WiFiDriversDir, tag + "_B_Intel");
            try
            {
                WriteInf(genericDir, "generic.inf", GenericInf, Encoding.ASCII);
                string intelPath = WriteInf(intelDir, "netwtw.inf", IntelInf, Encoding.Unicode);

                // This scans the whole shared pack folder, so other INFs may exist. Assertions
                // therefore pick entries by file or folder name, never by total count. The log
                // callback does nothing.
                List<OfflineInfEntry> infs = DriverEngine.IndexOfflinePack(PortablePaths.WiFiDriversDir, m => { });
                List<WifiPackFolderInfo> folders = DriverEngine.GetWifiPackFolders(infs);

                // Provider and Class come from %token% lookups into [Strings] with the quotes
                // stripped. DriverVer is kept exactly as written, comma included.
                OfflineInfEntry intel = infs.Single(x => x.FileName == "netwtw.inf");
                Assert.Equal("Intel Corporation", intel.Provider);
                Assert.Equal("Net", intel.ClassName);
                Assert.Equal("03/01/2024,23.30.0.6", intel.DriverVer);
                // Both model lines produce IDs even though one description has no string entry, so
                // an unresolved description does not drop its line. Assert.Equal checks order,
                // which follows the model section.
                Assert.Equal(new[] { "PCI\\VEN_8086&DEV_2725&SUBSYS_00248086", "PCI\\VEN_8086&DEV_51F0&SUBSYS_00908086" }, intel.MatchedIds);
                WifiPackFolderInfo intelFolder = folders.Single(f => f.FolderName == tag + "_B_Intel");
                // InfCount counts INF files in the folder and HwidCount counts their IDs: one file
                // with two IDs here, and one ID in the A folder.
                Assert.Equal(1, intelFolder.InfCount);
                Assert.Equal(2, intelFolder.HwidCount);
                Assert.Equal(1, folders.Single(f => f.FolderName == tag + "_A_Generic").HwidCount);

                // HardwareIds run from most to least specific. The second entry is the VEN&DEV ID
                // that the A folder's INF also lists.
                var ax210 = new DeviceEntry { HardwareIds = { "PCI\\VEN_8086&DEV_2725&SUBSYS_00248086", "PCI\\VEN_8086&DEV_2725" } };
                var realtek = new DeviceEntry { HardwareIds = { "PCI\\VEN_10EC&DEV_8168" } };
                // The return value is the number of devices that got a match. The other device's
                // ID is in no indexed INF, so only one device is counted and its match path stays
                // null.
                int matched = DriverEngine.MatchDevicesWithOfflinePack(new List<DeviceEntry> { ax210, realtek }, infs);

                Assert.Equal(1, matched);
                Assert.Equal(intelPath, ax210.OfflineInfMatchPath);
                Assert.Null(realtek.OfflineInfMatchPath);
            }
            finally
            {
                // Only the two tagged folders are removed; WiFiDriversDir is shared and stays.
                if (Directory.Exists(genericDir)) Directory.Delete(genericDir, true);
                if (Directory.Exists(intelDir)) Directory.Delete(intelDir, true);
            }
        }

        /// <summary>
        /// A semicolon starts a comment unless it is inside quotes. A commented-out model line adds
        /// nothing, and text after a comment mark on a live model line is dropped. The unsuffixed
        /// [Strings] section wins over a localized one, even when the localized section comes
        /// first.
        /// </summary>
        [Fact]
        public void IndexOfflinePack_IgnoresComments_KeepsQuotedSemicolons_AndPrefersPlainStrings()
        {
            // Uses a temp folder instead of the pack folder, because IndexOfflinePack takes any
            // root.
            string dir = Path.Combine(Path.GetTempPath(), "drvtest_inf_" + Guid.NewGuid().ToString("N"));
            try
            {
                WriteInf(dir, "NET.INF",
                    "[Version]\r\nProvider = %Vendor%   ; trailing comment\r\n" +
                    "[Manufacturer]\r\n%Vendor% = Models\r\n" +
                    "[Models]\r\n; %Old% = Inst, PCI\\VEN_DEAD&DEV_BEEF\r\n" +
                    "%Dev% = Inst, PCI\\VEN_1234&DEV_5678 ; , PCI\\VEN_FFFF&DEV_FFFF\r\n" +
                    "[Strings.0419]\r\nVendor = \"Localized Vendor\"\r\n" +
                    "[Strings]\r\nVendor = \"Acme; Wireless\"\r\n", Encoding.ASCII);

                // A null log callback must be accepted.
                OfflineInfEntry inf = DriverEngine.IndexOfflinePack(dir, null).Single();

                // The trailing comment after %Vendor% is cut before the lookup, while the
                // semicolon inside the quoted value is kept.
                Assert.Equal("Acme; Wireless", inf.Provider);
                // Only the live model line counts, and its commented tail, which looks like a
                // second ID, is discarded.
                Assert.Equal(new[] { "PCI\\VEN_1234&DEV_5678" }, inf.MatchedIds);
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Grouping uses the first folder below WiFiDriversDir. A loose INF in the root has no pack
        /// folder and is skipped, and a nested sub folder rolls into its top folder. A path under a
        /// sibling folder whose name only starts with the root path is treated as outside. The
        /// entries are built in memory, so no files are read.
        /// </summary>
        [Fact]
        public void GetWifiPackFolders_GroupsByTopFolder_AndSkipsRootAndOutsideInfs()
        {
            string root = PortablePaths.WiFiDriversDir;
            var infs = new List<OfflineInfEntry>
            {
                new OfflineInfEntry { InfPath = Path.Combine(root, "loose.inf"), MatchedIds = { "PCI\\VEN_0001&DEV_0001" } },
                new OfflineInfEntry { InfPath = Path.Combine(root, "drvtest_pack", "a.inf"), MatchedIds = { "PCI\\VEN_0002&DEV_0002" } },
                new OfflineInfEntry { InfPath = Path.Combine(root, "drvtest_pack", "sub", "b.inf"), MatchedIds = { "PCI\\VEN_0003&DEV_0003" } },
                new OfflineInfEntry { InfPath = Path.Combine(root + "_old", "pack", "c.inf"), MatchedIds = { "PCI\\VEN_0004&DEV_0004" } }
            };

            // Single proves both exclusions: only drvtest_pack is left.
            WifiPackFolderInfo folder = DriverEngine.GetWifiPackFolders(infs).Single();

            Assert.Equal("drvtest_pack", folder.FolderName);
            // a.inf and sub/b.inf give two INFs with one ID each, so both counts are 2.
            Assert.Equal(2, folder.InfCount);
            Assert.Equal(2, folder.HwidCount);
        }

        /// <summary>
        /// The device has no HardwareIds, only a lowercase PrimaryHardwareId, and it must still
        /// match the uppercase INF ID.
        /// </summary>
        [Fact]
        public void MatchDevicesWithOfflinePack_FallsBackToPrimaryId_IgnoringCase()
        {
            // InfPath need not exist on disk; matching only compares ID strings.
            var infs = new List<OfflineInfEntry> { new OfflineInfEntry { InfPath = "/packs/x.inf", MatchedIds = { "PCI\\VEN_AAAA&DEV_0001" } } };
            var device = new DeviceEntry { PrimaryHardwareId = "pci\\ven_aaaa&dev_0001", DeviceId = "PCI\\VEN_AAAA&DEV_0001\\3&11583659&0&E0" };

            Assert.Equal(1, DriverEngine.MatchDevicesWithOfflinePack(new List<DeviceEntry> { device }, infs));
            Assert.Equal("/packs/x.inf", device.OfflineInfMatchPath);
        }
    }

    /// <summary>
    /// Covers the online catalog: searching per hardware ID, choosing the best driver row, marking
    /// devices for update, caching answers and resolving download links. FakeHandler answers
    /// according to the hwid at the end of the query string.
    /// </summary>
    public class DriverEngineCatalogTests
    {
        public DriverEngineCatalogTests()
        {
            PortablePaths.Initialize();
        }

        /// <summary>
        /// Builds one results row in the layout the catalog parser reads. Each cell id is
        /// {rowId}_C{n}_R1, with classification in cell 3, date in cell 4 and version in cell 5,
        /// and the row id becomes the item's update ID. With id u1, for example, the date cell gets
        /// id u1_C4_R1.
        /// </summary>
        private static string Row(string id, string classification, string date, string version)
        {
            string cell = "<td class=\"resultsbottomBorder\" id=\"" + id + "_C{0}_R1\">{1}</td>";
            return "<tr id=\"" + id + "_R1\">"
                + string.Format(cell, 1, "Driver " + version) + string.Format(cell, 2, "Windows 10 and later drivers")
                + string.Format(cell, 3, classification) + string.Format(cell, 4, date)
                + string.Format(cell, 5, version) + string.Format(cell, 6, "1.2 MB") + "</tr>";
        }

        /// <summary>
        /// Wraps the rows in the results table id the parser looks for; with no rows this is an
        /// empty result page.
        /// </summary>
        private static HttpResponseMessage Page(params string[] rows)
        {
            return FakeHandler.Text("<html><table id=\"ctl00_catalogBody_updateMatches\">" + string.Concat(rows) + "</table></html>");
        }

        /// <summary>
        /// True when the decoded query ends with '=' plus the hwid, ignoring case. Checking the end
        /// keeps a VEN&amp;DEV prefix from matching a longer SUBSYS query that starts with the same
        /// text.
        /// </summary>
        private static bool Asks(HttpRequestMessage req, string hwid)
        {
            return Uri.UnescapeDataString(req.RequestUri.Query).EndsWith("=" + hwid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes a healthy device whose DeviceId is the first ID plus an instance suffix, so at
        /// least one ID is required. DriverVersion is the installed version compared against the
        /// catalog.
        /// </summary>
        private static DeviceEntry Device(string driverVersion, params string[] ids)
        {
            var d = new DeviceEntry { DeviceId = ids[0] + "\\4&1", Name = "Test " + ids[0], DriverVersion = driverVersion, Health = DeviceHealthStatus.Healthy };
            d.HardwareIds.AddRange(ids);
            return d;
        }

        [Fact]
        public async Task UpdateAudit_MarksOutdatedDevice_AndResolvesItsCabLinks()
        {
            const string oldId = "PCI\\VEN_8086&DEV_2725&SUBSYS_00248086";
            const string currentId = "PCI\\VEN_10DE&DEV_2504&SUBSYS_88001043";
            // Id of the newer row; it must come back as CatalogUpdateId and be posted when links
            // are resolved.
            string newest = Guid.NewGuid().ToString();
            string postedBody = null;
            var handler = new FakeHandler(req =>
            {
                // The link request is the only POST. Its form body is URL-decoded and kept so the
                // test can look for the JSON update ID in it.
                if (req.Method == HttpMethod.Post)
                {
                    postedBody = WebUtility.UrlDecode(req.Content.ReadAsStringAsync().Result);
                    // Links come from each files[n].url assignment. The third repeats the first,
                    // so the result must drop duplicates and keep first-seen order.
                    return FakeHandler.Text("var downloadInformation = new Array();\n"
                        + "downloadInformation[0].files[0].url = 'https://dl.example/d/netwtw_1.cab';\n"
                        + "downloadInformation[0].files[1].url = 'https://dl.example/d/netwtw_2.cab';\n"
                        + "downloadInformation[0].files[2].url = 'https://dl.example/d/netwtw_1.cab';\n");
                }
                if (Asks(req, oldId))
                    return Page(Row(Guid.NewGuid().ToString(), "Drivers (Networking)", "1/5/2023", "22.100.0.1"),
                        Row(newest, "Drivers (Networking)", "3/1/2024", "23.30.0.6"),
                        Row(Guid.NewGuid().ToString(), "Firmware Updates", "5/5/2024", "99.0.0.0"));
                if (Asks(req, currentId)) return Page(Row(Guid.NewGuid().ToString(), "Drivers (Display)", "2/2/2024", "31.0.15.5222"));
                // Any other query gets an empty result page.
                return Page();
            });
            var http = new HttpClient(handler);
            DeviceEntry outdated = Device("22.100.0.1", oldId, "PCI\\VEN_8086&DEV_2725");
            DeviceEntry current = Device("31.0.15.5222", currentId);
            var scan = new HardwareScanResult { Devices = { outdated, current } };
            try
            {
                // forceRefresh skips cached answers from earlier runs. The return value counts
                // devices that have a newer driver.
                int found = await DriverEngine.ScanAvailableUpdatesAsync(scan, http, m => { }, forceRefresh: true);

                Assert.Equal(1, found);
                Assert.Equal(1, scan.UpdateReadyCount);
                Assert.Equal("23.30.0.6", outdated.AvailableVersion);
                Assert.Equal(newest, outdated.CatalogUpdateId);
                // The catalog's month/day/year date 3/1/2024 is stored as 2024-03-01.
                Assert.Equal("2024-03-01", outdated.AvailableDate);
                Assert.True(outdated.IsSelected);
                Assert.Equal(DeviceHealthStatus.UpdateReady, outdated.Health);
                Assert.Null(current.AvailableUpdate);
                Assert.False(current.IsSelected);
                Assert.Equal(DeviceHealthStatus.Healthy, current.Health);

                // The update ID chosen above is resolved through the POST branch of the handler.
                List<string> cabs = await DriverEngine.ResolveCatalogDownloadUrlsAsync(outdated.AvailableUpdate.UpdateId, http);

                Assert.Equal(new[] { "https://dl.example/d/netwtw_1.cab", "https://dl.example/d/netwtw_2.cab" }, cabs);
                Assert.Contains("\"updateID\":\"" + newest + "\"", postedBody);
            }
            finally
            {
                // Clearing with a null log drops cached catalog answers, so later tests go to the
                // handler again.
                DriverEngine.ClearDriverCache(null);
            }
        }

        [Fact]
        public async Task UpdateAudit_UsesCachedAnswerUnlessRefreshIsForced()
        {
            const string id = "PCI\\VEN_1234&DEV_0001&SUBSYS_00011234";
            string version = "2.0.0.0";
            var handler = new FakeHandler(req => Page(Row(Guid.NewGuid().ToString(), "Drivers (Other)", "1/1/2024", version)));
            var http = new HttpClient(handler);
            // Each call builds a new scan and device, so only the engine's cache can carry answers
            // between calls.
            Func<bool, Task<string>> audit = async force =>
            {
                var scan = new HardwareScanResult { Devices = { Device("1.0", id) } };
                await DriverEngine.ScanAvailableUpdatesAsync(scan, http, m => { }, force);
                return scan.Devices[0].AvailableVersion;
            };
            try
            {
                Assert.Equal("2.0.0.0", await audit(true));
                version = "3.0.0.0";
                Assert.Equal("2.0.0.0", await audit(false));
                Assert.Single(handler.Requests);
                Assert.Equal("3.0.0.0", await audit(true));
                Assert.Equal(2, handler.Requests.Count);
            }
            finally
            {
                DriverEngine.ClearDriverCache(null);
            }
        }

        /// <summary>
        /// The first device's SUBSYS ID finds nothing, so its VEN&amp;DEV prefix is asked and the
        /// match gets 70. The second is found on its exact ID with 100, and no prefix query is sent
        /// for it. The ROOT device is never queried. That makes three requests: SUBSYS and
        /// VEN&amp;DEV for the first device, SUBSYS for the second.
        /// </summary>
        [Fact]
        public async Task UpdateAudit_AsksVenDevOnlyWhenExactIdFindsNothing_AndSkipsNonBusDevices()
        {
            const string bareId = "PCI\\VEN_AAAA&DEV_0001&SUBSYS_0000AAAA";
            const string exactId = "PCI\\VEN_BBBB&DEV_0002&SUBSYS_0000BBBB";
            var handler = new FakeHandler(req =>
            {
                if (Asks(req, "PCI\\VEN_AAAA&DEV_0001")) return Page(Row(Guid.NewGuid().ToString(), "Drivers", "1/1/2024", "5.0"));
                if (Asks(req, exactId)) return Page(Row(Guid.NewGuid().ToString(), "Drivers", "1/1/2024", "6.0"));
                return Page();
            });
            DeviceEntry fallback = Device("1.0", bareId);
            DeviceEntry exact = Device("1.0", exactId);
            DeviceEntry software = Device("1.0", "ROOT\\VEN_CCCC&DEV_0003&SUBSYS_0000CCCC");
            var scan = new HardwareScanResult { Devices = { fallback, exact, software } };
            try
            {
                // Two devices get updates; the skipped ROOT device is not counted.
                Assert.Equal(2, await DriverEngine.ScanAvailableUpdatesAsync(scan, new HttpClient(handler), m => { }, true));

                Assert.Equal("VEN&DEV", fallback.MatchTierLabel);
                Assert.Equal(70, fallback.MatchConfidence);
                Assert.Equal("SUBSYS", exact.MatchTierLabel);
                Assert.Equal(100, exact.MatchConfidence);
                // An exact hit suppresses the prefix query, so no request asks for the second
                // device's VEN&DEV.
                Assert.DoesNotContain(handler.Requests, r => Asks(r, "PCI\\VEN_BBBB&DEV_0002"));
                Assert.DoesNotContain(handler.Requests, r => r.RequestUri.ToString().Contains("CCCC"));
                Assert.Equal(3, handler.Requests.Count);
            }
            finally
            {
                DriverEngine.ClearDriverCache(null);
            }
        }

        [Fact]
        public void PickBestCatalogCandidate_ComparesVersionsAsNumbers_ThenPrefersLaterDate()
        {
            var items = new List<CatalogDriverItem>
            {
                new CatalogDriverItem { UpdateId = "nine", Version = "9.9", LastUpdated = "1/1/2025" },
                null,
                new CatalogDriverItem { UpdateId = "ten-early", Version = "10.0", LastUpdated = "1/1/2020" },
                new CatalogDriverItem { UpdateId = "ten-late", Version = "10.0", LastUpdated = "6/1/2021" },
                new CatalogDriverItem { UpdateId = "ten-mid", Version = "10.0.0.0", LastUpdated = "3/1/2021" }
            };

            Assert.Equal("ten-late", DriverEngine.PickBestCatalogCandidate(items).UpdateId);
        }
    }

    /// <summary>
    /// Covers the connectivity probe and the clearing of the driver cache.
    /// </summary>
    public class DriverEngineStatusTests
    {
        public DriverEngineStatusTests()
        {
            PortablePaths.Initialize();
        }

        /// <summary>
        /// Only a successful probe reply gives a status containing the online marker. A thrown
        /// HttpRequestException or a 503 reply does not, and the 503 status text includes the code.
        /// </summary>
        [Fact]
        public async Task CheckInternetStatus_OnlineOnlyWhenTheProbeAnswersSuccessfully()
        {
            var online = new HttpClient(new FakeHandler(r => FakeHandler.Text("Microsoft Connect Test")));
            var unreachable = new HttpClient(new FakeHandler(r => { throw new HttpRequestException("no route to host"); }));
            var unavailable = new HttpClient(new FakeHandler(r => FakeHandler.Text("", HttpStatusCode.ServiceUnavailable)));

            Assert.Contains("ОНЛАЙН", await DriverEngine.CheckInternetStatusAsync(online));
            Assert.DoesNotContain("ОНЛАЙН", await DriverEngine.CheckInternetStatusAsync(unreachable));
            string status = await DriverEngine.CheckInternetStatusAsync(unavailable);
            Assert.DoesNotContain("ОНЛАЙН", status);
            Assert.Contains("503", status);
        }

        /// <summary>
        /// After clearing, CacheDriversDir must still exist and be empty, so both files and nested
        /// folders are removed. Anything else cached there is deleted as well.
        /// </summary>
        [Fact]
        public void ClearDriverCache_EmptiesTheCacheButKeepsItsFolder()
        {
            string dir = PortablePaths.CacheDriversDir;
            Directory.CreateDirectory(Path.Combine(dir, "drvtest_update", "files"));
            File.WriteAllText(Path.Combine(dir, "drvtest_pack.zip"), "zip");
            File.WriteAllText(Path.Combine(dir, "drvtest_update", "files", "a.inf"), "[Version]");

            DriverEngine.ClearDriverCache(m => { });

            Assert.True(Directory.Exists(dir));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }
    }

    /// <summary>
    /// Covers creating, listing and deleting driver backups under BackupsDir, and matching them to
    /// a PC by HardwareFingerprint.
    /// </summary>
    public class DriverEngineBackupTests
    {
        public DriverEngineBackupTests()
        {
            PortablePaths.Initialize();
        }

        /// <summary>
        /// The backup must land under BackupsDir with a backup_manifest.json. Listing with the same
        /// passport marks it as this PC, while a different fingerprint does not. After DeleteBackup
        /// the folder is gone and no longer listed.
        /// </summary>
        [Fact]
        public async Task Backup_IsCreatedListedForThisPcAndDeleted()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // A tagged Model and fingerprint let the test check that both values are read back
            // from the manifest.
            var passport = new SystemPassport { Manufacturer = "DrvTest", Model = "Bench " + tag, BaseBoardProduct = "B450", ComputerName = "TESTPC", HardwareFingerprint = "FP-" + tag };
            BackupRecord record = await DriverEngine.CreateDriverBackupAsync(passport, true, m => { });
            try
            {
                Assert.StartsWith(PortablePaths.BackupsDir, record.FolderPath);
                Assert.True(File.Exists(Path.Combine(record.FolderPath, "backup_manifest.json")));
                Assert.Equal(0, record.InfCount);

                BackupRecord listed = DriverEngine.ListBackups(passport).Single(b => b.FolderName == record.FolderName);
                Assert.True(listed.MatchesCurrentPc);
                Assert.Equal("Bench " + tag, listed.Model);
                Assert.Equal("FP-" + tag, listed.HardwareFingerprint);
                var otherPc = new SystemPassport { HardwareFingerprint = "FP-other" };
                Assert.False(DriverEngine.ListBackups(otherPc).Single(b => b.FolderName == record.FolderName).MatchesCurrentPc);

                Assert.True(DriverEngine.DeleteBackup(listed, m => { }));
                Assert.False(Directory.Exists(record.FolderPath));
                Assert.DoesNotContain(DriverEngine.ListBackups(passport), b => b.FolderName == record.FolderName);
            }
            finally
            {
                // Runs even when an assertion fails, so no backup folder is left behind.
                if (Directory.Exists(record.FolderPath)) Directory.Delete(record.FolderPath, true);
            }
        }

        /// <summary>
        /// A manifest that is not valid JSON hides its folder instead of failing the whole listing.
        /// With a null passport, MatchesCurrentPc keeps the value written in the manifest, and
        /// FolderPath is the folder on disk.
        /// </summary>
        [Fact]
        public void ListBackups_SkipsDamagedManifest_AndKeepsManifestMatchWithoutPassport()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string good = Path.Combine(PortablePaths.BackupsDir, "drvtest_good_" + tag);
            string broken = Path.Combine(PortablePaths.BackupsDir, "drvtest_broken_" + tag);
            try
            {
                Directory.CreateDirectory(good);
                Directory.CreateDirectory(broken);
                File.WriteAllText(Path.Combine(good, "backup_manifest.json"), "{\"Model\":\"Good\",\"CreatedAt\":\"2024-01-01 10:00\",\"MatchesCurrentPc\":true}");
                File.WriteAllText(Path.Combine(broken, "backup_manifest.json"), "{ \"Model\" \"Broken\" }");

                List<BackupRecord> list = DriverEngine.ListBackups(null);

                BackupRecord listed = list.Single(b => b.FolderName == "drvtest_good_" + tag);
                Assert.Equal(good, listed.FolderPath);
                Assert.True(listed.MatchesCurrentPc);
                Assert.DoesNotContain(list, b => b.FolderName == "drvtest_broken_" + tag);
            }
            finally
            {
                if (Directory.Exists(good)) Directory.Delete(good, true);
                if (Directory.Exists(broken)) Directory.Delete(broken, true);
            }
        }

        /// <summary>
        /// A folder outside BackupsDir with no manifest is refused: DeleteBackup returns false and
        /// the file inside is kept.
        /// </summary>
        [Fact]
        public void DeleteBackup_RefusesAFolderThatIsNotABackup()
        {
            string dir = Path.Combine(Path.GetTempPath(), "drvtest_notbackup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "keep.txt"), "user data");

                Assert.False(DriverEngine.DeleteBackup(new BackupRecord { FolderPath = dir }, m => { }));
                Assert.True(File.Exists(Path.Combine(dir, "keep.txt")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }

    /// <summary>
    /// Covers downloading a server pack, checking its SHA-256, resuming a .part file in
    /// CacheDriversDir, and unpacking into WiFiDriversDir while skipping entries that would leave
    /// it. LocalHttpServer serves the bytes.
    /// </summary>
    public class DriverEngineServerPackTests
    {
        public DriverEngineServerPackTests()
        {
            PortablePaths.Initialize();
        }

        /// <summary>
        /// Each entry holds a short INF header plus 3000 filler characters, so a half split cuts
        /// partway through the data. The archive is disposed before ToArray so its central
        /// directory is written, and leaveOpen true keeps the stream usable for that.
        /// </summary>
        private static byte[] Zip(params string[] entryNames)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (string name in entryNames)
                        using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                            w.Write("[Version]\r\nProvider = " + name + "\r\n" + new string('x', 3000));
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Uppercase hex with the dashes removed. Tests pass it both lowercased and as is, so the
        /// hash comparison must ignore case.
        /// </summary>
        private static string Sha256Of(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        /// <summary>
        /// Removes the unpacked folder and empties the driver cache, which also removes any
        /// leftover zip or .part file.
        /// </summary>
        private static void Cleanup(string wifiFolder)
        {
            string dir = Path.Combine(PortablePaths.WiFiDriversDir, wifiFolder);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            DriverEngine.ClearDriverCache(null);
        }

        /// <summary>
        /// Entry names begin with the top folder, so unpacking recreates folder/netwtw.inf and
        /// folder/sub/netwtw.cat under WiFiDriversDir. The last progress value must equal the zip
        /// length.
        /// </summary>
        [Fact]
        public async Task ServerPack_IsDownloadedVerifiedAndUnpackedIntoWifiDrivers()
        {
            string folder = "drvtest_msk_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            byte[] zip = Zip(folder + "/netwtw.inf", folder + "/sub/netwtw.cat");
            long progressed = 0;
            try
            {
                using (var server = new LocalHttpServer(ctx => LocalHttpServer.Reply(ctx, zip)))
                {
                    var offer = new ServerDriverPackOffer { Title = "Standard", Url = server.BaseUrl + "driverpacks/standard.zip", Sha256 = Sha256Of(zip).ToLowerInvariant() };
                    // Progress reports bytes read, the total and the speed; only the read count is
                    // kept.
                    Assert.True(await DriverEngine.DownloadAndInstallMoscowPackAsync(offer, (read, total, speed) => progressed = read, m => { }));
                }

                Assert.True(File.Exists(Path.Combine(PortablePaths.WiFiDriversDir, folder, "netwtw.inf")));
                Assert.True(File.Exists(Path.Combine(PortablePaths.WiFiDriversDir, folder, "sub", "netwtw.cat")));
                Assert.Equal(zip.Length, progressed);
            }
            finally
            {
                Cleanup(folder);
            }
        }

        /// <summary>
        /// On a hash mismatch the call returns false and nothing is unpacked. No cache file
        /// starting with the FileName, .part included, may remain.
        /// </summary>
        [Fact]
        public async Task ServerPack_WithWrongSha256_IsRefusedAndRemoved()
        {
            string folder = "drvtest_bad_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            byte[] zip = Zip(folder + "/netwtw.inf");
            try
            {
                using (var server = new LocalHttpServer(ctx => LocalHttpServer.Reply(ctx, zip)))
                {
                    // The hash of three unrelated bytes cannot match. FileName fixes the cache
                    // file name so the check below can look for it.
                    var offer = new ServerDriverPackOffer { Title = "Bad", Url = server.BaseUrl + "bad.zip", FileName = "drvtest_bad.zip", Sha256 = Sha256Of(new byte[] { 1, 2, 3 }) };
                    Assert.False(await DriverEngine.DownloadAndInstallMoscowPackAsync(offer, null, m => { }));
                }

                Assert.False(Directory.Exists(Path.Combine(PortablePaths.WiFiDriversDir, folder)));
                Assert.Empty(Directory.GetFiles(PortablePaths.CacheDriversDir, "drvtest_bad.zip*"));
            }
            finally
            {
                Cleanup(folder);
            }
        }

        /// <summary>
        /// In the first run half the zip is already in the .part file, so one request with Range
        /// bytes={half}- is sent and the 206 tail completes the file. In the second run the server
        /// ignores Range and returns the whole zip with 200, so the engine must restart instead of
        /// appending or the hash fails. For example, a 6000-byte zip gives half 3000 and Range
        /// bytes=3000-.
        /// </summary>
        [Fact]
        public async Task ServerPack_ResumesPartFileOn206_AndRestartsWhenRangeIsIgnored()
        {
            string folder = "drvtest_resume_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            byte[] zip = Zip(folder + "/netwtw.inf");
            int half = zip.Length / 2;
            string part = Path.Combine(PortablePaths.CacheDriversDir, "drvtest_resume.zip.part");
            bool honourRange = true;
            var ranges = new List<string>();
            try
            {
                using (var server = new LocalHttpServer(ctx =>
                {
                    string range = ctx.Request.Headers["Range"];
                    lock (ranges) ranges.Add(range);
                    // Sends only the tail with 206 when the requested range matches; otherwise it
                    // sends the full zip with the default status.
                    if (honourRange && range == "bytes=" + half + "-") LocalHttpServer.Reply(ctx, zip.Skip(half).ToArray(), 206);
                    else LocalHttpServer.Reply(ctx, zip);
                }))
                {
                    var offer = new ServerDriverPackOffer { Title = "Resume", Url = server.BaseUrl + "p.zip", FileName = "drvtest_resume.zip", Sha256 = Sha256Of(zip) };

                    Directory.CreateDirectory(PortablePaths.CacheDriversDir);
                    // Leaves a half-written part, as if an earlier download had been cut off.
                    File.WriteAllBytes(part, zip.Take(half).ToArray());
                    Assert.True(await DriverEngine.DownloadAndInstallMoscowPackAsync(offer, null, m => { }));
                    Assert.Equal("bytes=" + half + "-", ranges.Single());
                    Assert.True(File.Exists(Path.Combine(PortablePaths.WiFiDriversDir, folder, "netwtw.inf")));

                    honourRange = false;
                    // The part has the right length but wrong bytes. The request count rising to 2
                    // shows exactly one more request was made.
                    File.WriteAllBytes(part, new byte[half]);
                    Assert.True(await DriverEngine.DownloadAndInstallMoscowPackAsync(offer, null, m => { }));
                    Assert.Equal(2, ranges.Count);
                }
            }
            finally
            {
                Cleanup(folder);
            }
        }

        /// <summary>
        /// A ../ entry would land beside WiFiDriversDir, so it must be skipped while the normal
        /// entry is unpacked and the call still returns true. No Sha256 is given, and the install
        /// goes ahead without one.
        /// </summary>
        [Fact]
        public async Task ServerPack_SkipsEntriesThatEscapeWifiDrivers()
        {
            string folder = "drvtest_slip_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string escaped = Path.GetFullPath(Path.Combine(PortablePaths.WiFiDriversDir, "..", folder + ".inf"));
            byte[] zip = Zip(folder + "/ok.inf", "../" + folder + ".inf");
            try
            {
                using (var server = new LocalHttpServer(ctx => LocalHttpServer.Reply(ctx, zip)))
                {
                    var offer = new ServerDriverPackOffer { Title = "Slip", Url = server.BaseUrl + "slip.zip" };
                    Assert.True(await DriverEngine.DownloadAndInstallMoscowPackAsync(offer, null, m => { }));
                }

                Assert.True(File.Exists(Path.Combine(PortablePaths.WiFiDriversDir, folder, "ok.inf")));
                Assert.False(File.Exists(escaped));
            }
            finally
            {
                // Deletes the escaped file in case it was written.
                if (File.Exists(escaped)) File.Delete(escaped);
                Cleanup(folder);
            }
        }
    }
}
