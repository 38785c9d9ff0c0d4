/*
 * Tests how the profile file loads and saves in a fresh temp directory per test, which Dispose
 * deletes. On first run, load writes defaults; it also turns blank settings and null lists into
 * defaults, drops a subscription on a retired host together with its nodes and selection, and
 * leaves a damaged file as it is. Hardware ID lookup is checked for exact matches, vendor-only
 * fallbacks, and the preference for the hardware ID list over the instance ID. The TPM line of the
 * passport is driven through registry keys under HKEY_LOCAL_MACHINE, and the HTML passport is
 * checked for its counts, state classes and escaping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SyteTro.Tests
{
    public class ProfileAndHardwareTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "profile-" + Guid.NewGuid().ToString("N"));

        public ProfileAndHardwareTests()
        {
            PortablePaths.Initialize();
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string ProfileFile { get { return MasterProfile.ProfilePath(_dir); } }

        private static void AssertVpnDefaults(MasterProfile p)
        {
            // The defaults are proxy mode, smart routing, turbo congestion and the master referral
            // code.
            Assert.Equal(new[] { "proxy", "smart", "turbo", "master" }, new[] { p.VpnMode, p.VpnRouting, p.VpnCongestion, p.PartnerRefCode });
        }

        // ---- the profile ----

        [Fact]
        public void LoadProfile_FirstRunWritesTheDefaultFile()
        {
            // With no file present, Load returns defaults and writes them.
            var p = MasterProfile.Load(_dir);

            AssertVpnDefaults(p);
            Assert.Empty(p.SavedNodes);
            Assert.True(File.Exists(ProfileFile));
            // The second load reads back the file the first load wrote.
            AssertVpnDefaults(MasterProfile.Load(_dir));
        }

        [Fact]
        public void LoadProfile_BlankSettingsAndNullListsComeBackAsDefaults()
        {
            // Empty, whitespace-only and null settings and null lists are all treated as missing,
            // while MasterName is kept.
            File.WriteAllText(ProfileFile, "{\"MasterName\":\"Ivan\",\"VpnMode\":\"\",\"VpnRouting\":\"  \",\"VpnCongestion\":null," +
                "\"PartnerRefCode\":\"\",\"SavedNodes\":null,\"IgnoredDeviceIds\":null}");

            var p = MasterProfile.Load(_dir);

            Assert.Equal("Ivan", p.MasterName);
            AssertVpnDefaults(p);
            Assert.NotNull(p.SavedNodes);
            Assert.NotNull(p.IgnoredDeviceIds);
        }

        [Fact]
        public void LoadProfile_RetiredSubscriptionHostDropsUrlNodesAndSelection()
        {
            // The URL's host is one that Load treats as retired. Loading clears the URL, the nodes
            // and the selection, but keeps the other settings.
            var old = new MasterProfile
            {
                AuraSubscriptionUrl = "https://sub.ZOVUE.example/abc",
                SavedNodes = new List<string> { "trojan://pw@tr.node.example:443" },
                SelectedNodeUri = "trojan://pw@tr.node.example:443",
                VpnMode = "tun"
            };
            old.Save(_dir);

            var p = MasterProfile.Load(_dir);

            Assert.Equal("", p.AuraSubscriptionUrl);
            Assert.Empty(p.SavedNodes);
            Assert.Equal("", p.SelectedNodeUri);
            Assert.Equal("tun", p.VpnMode);
        }

        [Fact]
        public void LoadProfile_DamagedFileGivesDefaultsAndIsLeftAlone()
        {
            // The JSON is cut off in the middle of a string.
            const string damaged = "{\"MasterName\":\"Ivan\",\"SavedNodes\":[\"tro";
            File.WriteAllText(ProfileFile, damaged);

            var p = MasterProfile.Load(_dir);

            AssertVpnDefaults(p);
            Assert.Equal(new MasterProfile().MasterName, p.MasterName);
            // The damaged file is not overwritten with defaults.
            Assert.Equal(damaged, File.ReadAllText(ProfileFile));
        }

        // ---- hardware IDs ----

        [Fact]
        public void ResolveHardwareId_KnownPciAndUsbDevicesAreExact()
        {
            // A PCI ID with vendor, device and subsystem parts resolves to an exact device with a
            // vendor name and the Net category.
            var pci = PciUsbHardwareDb.Resolve("PCI\\VEN_8086&DEV_2725&SUBSYS_00248086", null);
            Assert.True(pci.IsExactDevice);
            Assert.Contains("AX210", pci.DeviceName);
            Assert.Equal(new[] { "Intel Corporation", "Net" }, new[] { pci.VendorName, pci.CategoryCode });

            // A USB ID still matches exactly when an instance suffix follows the product ID.
            var usb = PciUsbHardwareDb.Resolve("USB\\VID_0BDA&PID_C811\\00E04C000001", null);
            Assert.True(usb.IsExactDevice);
            Assert.Contains("RTL8811CU", usb.DeviceName);
            Assert.Equal("Realtek USB", usb.VendorName);
        }

        [Fact]
        public void ResolveHardwareId_UnknownDeviceFallsBackToVendorAndRawIds()
        {
            // A known vendor with an unknown device gets a name built from the vendor name, "PCI
            // Controller" and the raw IDs in parentheses.
            var knownVendor = PciUsbHardwareDb.Resolve("PCI\\VEN_10DE&DEV_FFFF", null);
            Assert.False(knownVendor.IsExactDevice);
            Assert.Equal("NVIDIA Corporation", knownVendor.VendorName);
            Assert.Equal("NVIDIA Corporation PCI Controller (10DE:FFFF)", knownVendor.DeviceName);

            // Lowercase input works, and an unknown vendor is named from its upper-cased hex ID.
            var unknownVendor = PciUsbHardwareDb.Resolve("pci\\ven_abcd&dev_0001", null);
            Assert.False(unknownVendor.IsExactDevice);
            Assert.Equal("PCI Vendor ABCD", unknownVendor.VendorName);

            // An unknown USB vendor is named the same way and gets the USB category.
            var unknownUsb = PciUsbHardwareDb.Resolve("USB\\VID_FFFE&PID_0002", null);
            Assert.False(unknownUsb.IsExactDevice);
            Assert.Equal(new[] { "USB Vendor FFFE", "USB" }, new[] { unknownUsb.VendorName, unknownUsb.CategoryCode });
        }

        [Fact]
        public void ResolveHardwareId_PrefersHardwareIdsAndGivesNullWithoutAnyId()
        {
            // The hardware ID list wins over the instance ID. The null and ACPI entries are passed
            // over, and the PCI entry gives the result.
            var fromHwIds = PciUsbHardwareDb.Resolve("USB\\VID_0BDA&PID_C811", new List<string> { null, "ACPI\\PNP0A08", "PCI\\VEN_8086&DEV_2725" });
            Assert.Contains("AX210", fromHwIds.DeviceName);

            // An instance ID and a list where nothing resolves, including a PCI ID with short
            // fields, give null, as does passing nothing at all.
            Assert.Null(PciUsbHardwareDb.Resolve("ROOT\\LEGACY_BEEP\\0000", new List<string> { "ACPI\\PNP0C0A", "PCI\\VEN_80&DEV_1" }));
            Assert.Null(PciUsbHardwareDb.Resolve(null, null));
        }

        // ---- the passport's TPM line ----

        [Fact]
        public void CollectPassport_FindsATpmOnlyWhenADeviceUsesItsDriver()
        {
            // Only the TPM service key exists, so the status reads "not detected".
            const string tpmService = @"SYSTEM\CurrentControlSet\Services\TPM";
            Registry.LocalMachine.CreateSubKey(tpmService).Dispose();
            try
            {
                Assert.Equal("Не обнаружен", HardwareEngine.CollectPassport().TpmStatus);

                // An Enum subkey with Count 1 marks a device using the driver, and the status
                // turns to TPM 2.0 ready.
                using (var devices = Registry.LocalMachine.CreateSubKey(tpmService + @"\Enum"))
                    devices.SetValue("Count", 1, RegistryValueKind.DWord);
                Assert.Equal("TPM 2.0 Готов", HardwareEngine.CollectPassport().TpmStatus);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(tpmService, false); }
        }

        // ---- the HTML passport ----

        private static HardwareScanResult Scan()
        {
            // The counts are set apart from Devices. The device total comes from the list's 3
            // entries, while the other figures come from these fields.
            var scan = new HardwareScanResult { HealthyCount = 7, UpdateReadyCount = 5, ProblemCount = 4, GenericCount = 9 };
            scan.Passport.ComputerName = "WORKSHOP-PC";
            scan.Devices.Add(new DeviceEntry { Name = "Broken NIC", Health = DeviceHealthStatus.Problem, StatusText = "Error 28" });
            scan.Devices.Add(new DeviceEntry { Name = "Old Wi-Fi", Health = DeviceHealthStatus.UpdateReady, StatusText = "Update", DriverVersion = "1.0", AvailableVersion = "2.5.1" });
            scan.Devices.Add(new DeviceEntry { Name = "Good GPU", Health = DeviceHealthStatus.Healthy, StatusText = "OK" });
            return scan;
        }

        [Fact]
        public void PassportReport_ShowsTheCountsAndMarksEachDeviceState()
        {
            string html = HardwareEngine.BuildHtmlPassportReport(Scan());

            Assert.Contains("<b>3</b><span>Устройств PnP</span>", html);
            Assert.Contains("<b>7</b><span>В норме (WHQL)</span>", html);
            Assert.Contains(">5</b><span>Доступно обновлений</span>", html);
            Assert.Contains(">4</b><span>Ошибок / без драйвера</span>", html);
            Assert.Contains("Реестр драйверов PnP (3)", html);
            Assert.Contains("<td class='st-err'>Error 28", html);
            Assert.Contains("<td class='st-upd'>Update", html);
            Assert.Contains("→ v2.5.1", html);
            Assert.Contains("<td class='st-ok'>OK", html);
            // A null Passport gives an empty report.
            Assert.Equal("", HardwareEngine.BuildHtmlPassportReport(new HardwareScanResult { Passport = null }));
        }

        [Fact]
        public void PassportReport_EscapesDeviceAndPassportText()
        {
            var scan = Scan();
            // The device name, GPU entry and CPU name each hold markup, and every one must come
            // out with its characters encoded as HTML entities.
            scan.Devices[0].Name = "<script>alert(1)</script>&\"quotes\"";
            scan.Passport.Gpus.Add("<img src=x onerror=alert(2)>");
            scan.Passport.CpuName = "<b>cpu</b>";

            string html = HardwareEngine.BuildHtmlPassportReport(scan);

            Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;&amp;&quot;quotes&quot;", html);
            Assert.Contains("&lt;img src=x onerror=alert(2)&gt;", html);
            Assert.Contains("&lt;b&gt;cpu&lt;/b&gt;", html);
            Assert.DoesNotContain("<script>", html);
            Assert.DoesNotContain("<img", html);
            Assert.DoesNotContain("<b>cpu", html);
        }
    }
}
