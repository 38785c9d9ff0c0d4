/*
 * Scans the Windows device tree through WMI and turns it into a sorted list of devices with driver
 * details, a health verdict and vendor links, plus a machine passport and an HTML report.
 * ScanSystem runs three jobs at once: the passport, Win32_PnPSignedDriver and Win32_PnPEntity,
 * each filling its own variable. Only after Parallel.Invoke returns does it join PnP rows to
 * driver rows by device ID. Each kept row may be renamed from the offline PCI/USB ID table, then
 * goes through ClassifyHealth and AssignVendorRadar and is counted. The final list is sorted and
 * fed to BuildVendorCards, while BuildHtmlPassportReport renders a finished result without
 * querying the system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SyteTro
{
    /// <summary>
    /// WMI-сканер оборудования.
    /// Параллельные запросы PnP + WMI, оффлайн-база PCI/USB ID,
    /// паспорт ПК (SMBIOS/UEFI/TPM/GPU/SMART), VendorHint-радар ссылок на сайты производителей,
    /// классификация состояния драйверов и HTML-отчёт.
    /// </summary>
    public static class HardwareEngine
    {
        /// <summary>
        /// Allowlist of PnP class names, compared case-insensitively. A healthy device (error code
        /// 0) with a non-empty class outside this set is dropped from the list, while devices with
        /// an error code or with no class pass regardless. 'System' is in the set but is narrowed
        /// further by IsNotableSystemDevice.
        /// </summary>
        private static readonly HashSet<string> InterestingClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Display", "Net", "MEDIA", "AudioEndpoint", "Bluetooth", "USB", "HDC", "SCSIAdapter", "NVMe",
            "System", "HIDClass", "Biometric", "Camera", "Image", "Modem", "Ports", "Keyboard", "Mouse",
            "Battery", "Unknown", "Monitor", "MTD", "SmartCardReader"
        };

        /// <summary>
        /// Exact display names of built-in bus, timer and virtual devices, in both localized and
        /// English forms. Matching is whole-string and case-insensitive, and it only hides a device
        /// whose error code is 0, so a failing one still shows.
        /// </summary>
        private static readonly HashSet<string> SkipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Корневой перечислитель UMBus", "UMBus Root Bus Enumerator", "Составное устройство",
            "ACPI Fixed Feature Button", "ACPI Power Button", "ACPI Sleep Button", "Programmable interrupt controller",
            "System timer", "System CMOS/real time clock", "Numeric data processor", "High precision event timer",
            "Microsoft ACPI-Compliant System", "PCI Express Root Complex", "Motherboard resources", "Composite Bus Enumerator",
            "Microsoft Virtual Drive Enumerator", "NDIS Virtual Network Adapter Enumerator", "Plug and Play Software Device Enumerator",
            "WAN Miniport (IKEv2)", "WAN Miniport (IP)", "WAN Miniport (IPv6)", "WAN Miniport (L2TP)",
            "WAN Miniport (Network Monitor)", "WAN Miniport (PPPOE)", "WAN Miniport (PPTP)", "WAN Miniport (SSTP)",
            "Microsoft Kernel Debug Network Adapter", "Direct memory access controller", "System speaker",
            "Microsoft System Management BIOS Driver", "PCI-to-PCI Bridge", "PCI standard host CPU bridge",
            "PCI standard ISA bridge"
        };

        /// <summary>
        /// Returns the full scan, and onLog may be null. Each device added by the merge loop
        /// increments exactly one of ProblemCount, GenericCount or HealthyCount, so their sum
        /// equals the number of devices the loop adds.
        /// </summary>
        public static HardwareScanResult ScanSystem(Action<string> onLog)
        {
            // Times the whole scan, including the parallel WMI queries, for ScanDurationMs and the
            // final log line.
            Stopwatch sw = Stopwatch.StartNew();
            var result = new HardwareScanResult();
            Log(onLog, "Турбо-сканирование ПК (параллельный WMI + оффлайн PCI/USB база v3.0)...");

            SystemPassport passport = null;
            // Keyed by PnP device ID, case-insensitive, and a repeated ID in the signed-driver
            // query overwrites the earlier row. Only the second task writes it, and it is read
            // only after Parallel.Invoke returns, so it needs no locking.
            Dictionary<string, Dictionary<string, string>> signedMap = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Filled only by the third task; like signedMap, nothing else touches it until all
            // three tasks finish.
            List<RawPnpRow> rawPnp = new List<RawPnpRow>();

            // Параллельное сканирование WMI
            Parallel.Invoke(
                () => { passport = CollectPassport(); },
                () =>
                {
                    // Each task catches and logs its own failure, so a broken query leaves its
                    // collection empty or partly filled while the other tasks still complete.
                    try
                    {
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                            "SELECT DeviceID, DriverVersion, DriverDate, DriverProviderName, InfName, IsSigned, DeviceClass, Manufacturer FROM Win32_PnPSignedDriver"))
                        {
                            foreach (ManagementObject obj in searcher.Get())
                            {
                                string devId = SafeStr(obj["DeviceID"]);
                                // Rows without a device ID cannot be joined to PnP entities, so
                                // they are skipped.
                                if (string.IsNullOrEmpty(devId)) continue;
                                var info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                info["DriverVersion"] = SafeStr(obj["DriverVersion"]);
                                // Stored already converted to dd.MM.yyyy, the exact format
                                // ClassifyHealth parses when it checks driver age.
                                info["DriverDate"] = ParseWmiDate(SafeStr(obj["DriverDate"]));
                                info["DriverProvider"] = SafeStr(obj["DriverProviderName"]);
                                info["InfName"] = SafeStr(obj["InfName"]);
                                // IsSigned is kept as text, and the merge loop treats only 'True'
                                // (any case) as signed, so a missing value counts as unsigned.
                                info["IsSigned"] = SafeStr(obj["IsSigned"]);
                                info["DeviceClass"] = SafeStr(obj["DeviceClass"]);
                                info["Manufacturer"] = SafeStr(obj["Manufacturer"]);
                                signedMap[devId] = info;
                            }
                        }
                    }
                    catch (Exception ex) { Log(onLog, "Предупреждение WMI PnPSignedDriver: " + ex.Message); }
                },
                () =>
                {
                    try
                    {
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                            "SELECT DeviceID, Name, PNPClass, Manufacturer, ConfigManagerErrorCode, HardwareID, Status FROM Win32_PnPEntity"))
                        {
                            foreach (ManagementObject obj in searcher.Get())
                            {
                                string devId = SafeStr(obj["DeviceID"]);
                                if (string.IsNullOrEmpty(devId)) continue;

                                // Copies the needed fields out of the WMI object into a plain row,
                                // which the merge loop reads after the searcher has been disposed.
                                var raw = new RawPnpRow
                                {
                                    DeviceId = devId,
                                    Name = SafeStr(obj["Name"]),
                                    PnpClass = SafeStr(obj["PNPClass"]),
                                    ErrorCode = SafeInt(obj["ConfigManagerErrorCode"]),
                                    Manufacturer = SafeStr(obj["Manufacturer"]),
                                    HwIds = new List<string>()
                                };

                                // HardwareID is read as a string array, and a failed read only
                                // leaves this device's list empty instead of dropping the row.
                                // Blank entries are skipped and the rest are trimmed and kept in
                                // WMI order, which PickBestHardwareId relies on.
                                try
                                {
                                    var hwIdsObj = obj["HardwareID"] as string[];
                                    if (hwIdsObj != null)
                                        foreach (var hw in hwIdsObj)
                                            if (!string.IsNullOrWhiteSpace(hw)) raw.HwIds.Add(hw.Trim());
                                }
                                catch {}
                                rawPnp.Add(raw);
                            }
                        }
                    }
                    catch (Exception ex) { Log(onLog, "Ошибка сканирования PnP: " + ex.Message); }
                }
            );

            // Guarantees a passport object with at least the machine name, even when the passport
            // task left the variable null.
            result.Passport = passport ?? new SystemPassport { ComputerName = Environment.MachineName };

            // Merge loop: it filters each PnP row, joins it to its signed-driver row, resolves
            // unknown names, builds a DeviceEntry and classifies it. The filters run before the
            // join, so dropped rows never cost a lookup.
            foreach (var raw in rawPnp)
            {
                string devId = raw.DeviceId;
                string name = raw.Name;
                string pnpClass = raw.PnpClass;
                int error = raw.ErrorCode;
                string manuf = raw.Manufacturer;
                var hwIds = raw.HwIds;

                // Строгие фильтры системного мусора и виртуальных виндовых адаптеров
                if (devId.StartsWith(@"HTREE\", StringComparison.OrdinalIgnoreCase)) continue;
                // These enumerator prefixes are hidden only while the device is healthy, so the
                // same device with a nonzero error code stays in the list. HTREE roots and virtual
                // power PDOs are dropped whatever their state.
                if (devId.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase) && error == 0) continue;
                if (devId.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase) && error == 0) continue;
                if (devId.StartsWith(@"STORAGE\", StringComparison.OrdinalIgnoreCase) && error == 0) continue;
                if (devId.StartsWith("DISPLAY\\", StringComparison.OrdinalIgnoreCase) && error == 0) continue;
                if (devId.IndexOf("VIRTUAL_POWER_PDO", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // From here on every filter also requires error code 0, so a failing device
                // reaches the result unless its ID matched one of the two unconditional checks.
                if (error == 0 && SkipNames.Contains(name)) continue;
                // A row with an empty class is not dropped here, because it may still get a class
                // from the driver row or the ID table below.
                if (error == 0 && !string.IsNullOrEmpty(pnpClass) && !InterestingClasses.Contains(pnpClass)) continue;
                // A healthy System-class device survives only when IsNotableSystemDevice matches
                // its name.
                if (error == 0 && string.Equals(pnpClass, "System", StringComparison.OrdinalIgnoreCase) && !IsNotableSystemDevice(name, devId)) continue;

                // Виртуальные и туннельные адаптеры (WAN Miniport, Kernel Debug, Bluetooth PAN, TAP, Wintun, Wi-Fi Direct) пропускаем в чистом списке
                if (error == 0 && string.Equals(pnpClass, "Net", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring checks on the name remove virtual and tunnel adapters of the Net
                    // class. Like the filters above, they hide only devices with error code 0.
                    if (name.IndexOf("WAN Miniport", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Kernel Debug", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Wi-Fi Direct Virtual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Bluetooth Device (Personal Area", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("TAP-", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Wintun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("MideTec", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("ZenriTec", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("MelsaZa", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                }

                // A PnP row with no signed-driver row keeps empty driver fields. The defaults
                // below turn these into the no-driver placeholder, which ClassifyHealth rates as
                // Problem.
                Dictionary<string, string> signedInfo = null;
                signedMap.TryGetValue(devId, out signedInfo);

                // Indexing by key cannot miss, because every signed row was created with all seven
                // keys.
                string driverVersion = signedInfo != null ? signedInfo["DriverVersion"] : "";
                string driverDate = signedInfo != null ? signedInfo["DriverDate"] : "";
                string driverProvider = signedInfo != null ? signedInfo["DriverProvider"] : "";
                string infName = signedInfo != null ? signedInfo["InfName"] : "";
                bool isSigned = signedInfo != null && string.Equals(signedInfo["IsSigned"], "True", StringComparison.OrdinalIgnoreCase);

                // Class and manufacturer come from the driver row only when the PnP row left them
                // empty.
                if (string.IsNullOrEmpty(pnpClass) && signedInfo != null)
                    pnpClass = signedInfo["DeviceClass"];

                if (string.IsNullOrEmpty(manuf) && signedInfo != null)
                    manuf = signedInfo["Manufacturer"];

                // === ОФЛАЙН-БАЗА PCI/USB ID (расшифровка Unknown device → реальный чипсет + производитель) ===
                string resolvedDeviceName = name;
                // The ID table is consulted only for generic-unknown names or for a missing or
                // Unknown class, so ordinary named devices never go through Resolve.
                if (PciUsbHardwareDb.IsGenericUnknownName(name) || string.IsNullOrEmpty(pnpClass) || string.Equals(pnpClass, "Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    HardwareIdLookupResult hit = PciUsbHardwareDb.Resolve(devId, hwIds);
                    if (hit != null)
                    {
                        // A hit renames the device if it matches the exact device, or if the
                        // current name is blank or generic, so a vendor-only hit never overwrites
                        // a real name. The suffix marks only exact matches, and
                        // DecodedUnknownCount counts every rename, exact or not.
                        if (hit.IsExactDevice || string.IsNullOrWhiteSpace(name) || PciUsbHardwareDb.IsGenericUnknownName(name))
                        {
                            resolvedDeviceName = hit.DeviceName + (hit.IsExactDevice ? " [PCI/USB ID]" : "");
                            result.DecodedUnknownCount++;
                        }
                        // Vendor and class from the hit only fill gaps: a manufacturer that is
                        // blank or already a dash, and a class that is blank or Unknown.
                        if (string.IsNullOrWhiteSpace(manuf) || manuf == "—")
                        {
                            if (!string.IsNullOrWhiteSpace(hit.VendorName)) manuf = hit.VendorName;
                        }
                        if (string.IsNullOrWhiteSpace(pnpClass) || string.Equals(pnpClass, "Unknown", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(hit.CategoryCode)) pnpClass = hit.CategoryCode;
                        }
                    }
                }

                // Empty fields get display placeholders here. ClassifyHealth compares
                // DriverVersion with the 'no driver' placeholder text, so the two strings must
                // stay identical.
                var device = new DeviceEntry
                {
                    DeviceId = devId,
                    Name = string.IsNullOrWhiteSpace(resolvedDeviceName) ? "Неизвестное устройство (" + devId + ")" : resolvedDeviceName,
                    CategoryCode = string.IsNullOrWhiteSpace(pnpClass) ? "Unknown" : pnpClass,
                    Category = MapCategoryRu(pnpClass, resolvedDeviceName),
                    Manufacturer = string.IsNullOrWhiteSpace(manuf) ? "—" : manuf,
                    DriverProvider = string.IsNullOrWhiteSpace(driverProvider) ? "—" : driverProvider,
                    DriverVersion = string.IsNullOrWhiteSpace(driverVersion) ? "Нет драйвера" : driverVersion,
                    DriverDate = string.IsNullOrWhiteSpace(driverDate) ? "—" : driverDate,
                    InfName = string.IsNullOrWhiteSpace(infName) ? "—" : infName,
                    IsSigned = isSigned,
                    ErrorCode = error,
                    HardwareIds = hwIds,
                    PrimaryHardwareId = PickBestHardwareId(hwIds, devId)
                };

                // Both calls read only fields set above, and the counting that follows branches on
                // the Health value set by ClassifyHealth.
                ClassifyHealth(device);
                AssignVendorRadar(device);

                // Problem and GenericStub devices start selected, and healthy ones are left as
                // they are.
                if (device.Health == DeviceHealthStatus.Problem)
                {
                    result.ProblemCount++;
                    device.IsSelected = true;
                    // HasNetworkProblem is set by the Net class or by name words in English and
                    // Russian. A failing adapter whose class ended up Unknown still raises it when
                    // its name says Ethernet, Wi-Fi or Network.
                    if (string.Equals(device.CategoryCode, "Net", StringComparison.OrdinalIgnoreCase) ||
                        device.Name.IndexOf("Ethernet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        device.Name.IndexOf("Wi-Fi", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        device.Name.IndexOf("Network", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        device.Name.IndexOf("Сетев", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.HasNetworkProblem = true;
                    }
                }
                else if (device.Health == DeviceHealthStatus.GenericStub)
                {
                    result.GenericCount++;
                    device.IsSelected = true;
                }
                else
                {
                    result.HealthyCount++;
                }

                result.Devices.Add(device);
            }

            // Sorts by Health in its enum numeric order, then by CategorySortRank, then by name
            // with the default string comparer. Vendor cards are built after this sort, so each
            // card takes its device name from the first matching device in this order.
            result.Devices = result.Devices
                .OrderBy(d => d.Health)
                .ThenBy(d => CategorySortRank(d.CategoryCode))
                .ThenBy(d => d.Name)
                .ToList();

            result.VendorCards = BuildVendorCards(result.Devices);

            sw.Stop();
            result.ScanDurationMs = sw.ElapsedMilliseconds;
            // The count of devices decoded by PCI/USB ID is appended only when it is nonzero.
            Log(onLog, $"Турбо-сканирование за {result.ScanDurationMs} мс: устройств {result.Devices.Count} | проблем {result.ProblemCount} | устаревших {result.GenericCount} | в норме {result.HealthyCount}{(result.DecodedUnknownCount > 0 ? " | распознано по PCI/USB ID: " + result.DecodedUnknownCount : "")}.");
            return result;
        }

        /// <summary>
        /// Keeps a healthy System-class device only when its lowercased name contains one of a
        /// fixed set of controller keywords. A null or empty name always returns false.
        /// </summary>
        private static bool IsNotableSystemDevice(string name, string devId)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            if (n.Contains("chipset") || n.Contains("smbus") || n.Contains("management engine") || 
                n.Contains("amd psp") || n.Contains("amd gpio") || n.Contains("intel(r) serial io") ||
                n.Contains("thunderbolt") || n.Contains("realtek") || n.Contains("high definition audio controller"))
                return true;
            return false;
        }

        /// <summary>
        /// Sets Health and StatusText, and the first rule that matches returns. Problem wins over
        /// everything: any error code, the no-driver placeholder, or class Unknown. Error code 28
        /// gets its own text, other codes show their number, and a zero code with no driver gets a
        /// generic 'driver required' text.
        /// </summary>
        private static void ClassifyHealth(DeviceEntry d)
        {
            if (d.ErrorCode != 0 || d.DriverVersion == "Нет драйвера" || string.Equals(d.CategoryCode, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                d.Health = DeviceHealthStatus.Problem;
                d.StatusText = d.ErrorCode == 28 ? "Нет драйвера (Код 28)" : (d.ErrorCode != 0 ? "Ошибка устройства (Код " + d.ErrorCode + ")" : "Требуется драйвер");
                return;
            }

            // Name and provider are lowercased once so the checks below are case-insensitive, and
            // null becomes an empty string.
            string lowName = (d.Name ?? "").ToLowerInvariant();
            string lowProv = (d.DriverProvider ?? "").ToLowerInvariant();

            // A basic display adapter is recognised by name in English or Russian, or as any
            // Display-class device whose provider text contains 'microsoft'.
            if (lowName.Contains("basic display") || lowName.Contains("базовый видеоадаптер") || lowName.Contains("vga compatible") ||
                (string.Equals(d.CategoryCode, "Display", StringComparison.OrdinalIgnoreCase) && lowProv.Contains("microsoft")))
            {
                d.Health = DeviceHealthStatus.GenericStub;
                d.StatusText = "Базовая заглушка Windows (нужен родной драйвер)";
                return;
            }

            DateTime parsedDate;
            // DriverDate is dd.MM.yyyy from ParseWmiDate. The '—' placeholder fails the parse and
            // skips the age check, so a device with no driver date can still end up Healthy.
            if (DateTime.TryParseExact(d.DriverDate, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            {
                // Age counts local days. The limit is 365 * 4 = 1460 days and applies only to the
                // Display and Net classes: a 1500-day-old network driver becomes GenericStub,
                // while the same age on a USB controller stays Healthy.
                int daysOld = (int)(DateTime.Now - parsedDate).TotalDays;
                if (daysOld > 365 * 4 && (d.CategoryCode.Equals("Display", StringComparison.OrdinalIgnoreCase) || d.CategoryCode.Equals("Net", StringComparison.OrdinalIgnoreCase)))
                {
                    d.Health = DeviceHealthStatus.GenericStub;
                    d.StatusText = "Устаревший драйвер (" + d.DriverDate + ")";
                    return;
                }
            }

            // The healthy text depends only on the IsSigned flag taken from the driver row.
            d.Health = DeviceHealthStatus.Healthy;
            d.StatusText = d.IsSigned ? "WHQL Подписан · OK" : "Установлен · OK";
        }

        /// <summary>
        /// Builds one uppercase search string from name, manufacturer and primary hardware ID and
        /// tests it against PCI vendor tokens (VEN_xxxx) and vendor name words. Branches are
        /// checked in order and the first hit wins, so a device whose text matches two vendors gets
        /// the earlier one. The catalog branches put the URL-escaped hardware ID into the search
        /// query.
        /// </summary>
        private static void AssignVendorRadar(DeviceEntry d)
        {
            string hay = ((d.Name ?? "") + " " + (d.Manufacturer ?? "") + " " + (d.PrimaryHardwareId ?? "")).ToUpperInvariant();

            if (hay.Contains("VEN_10DE") || hay.Contains("NVIDIA"))
            {
                d.VendorHint = "NVIDIA GeForce / RTX";
                d.VendorDownloadUrl = "https://www.nvidia.com/en-us/drivers/";
            }
            else if (hay.Contains("VEN_1002") || hay.Contains("VEN_1022") || hay.Contains("AMD ") || hay.Contains("RADEON"))
            {
                d.VendorHint = "AMD Adrenalin / Chipset";
                d.VendorDownloadUrl = "https://www.amd.com/en/support/download/drivers.html";
            }
            else if (hay.Contains("VEN_8086") || hay.Contains("INTEL"))
            {
                d.VendorHint = "Intel Drivers & Support";
                d.VendorDownloadUrl = "https://www.intel.com/content/www/us/en/download-center/home.html";
            }
            else if (hay.Contains("VEN_10EC") || hay.Contains("REALTEK"))
            {
                d.VendorHint = "Realtek LAN / Audio / Wi-Fi";
                d.VendorDownloadUrl = "https://www.realtek.com/Download/Index?cate_id=193";
            }
            else if (hay.Contains("VEN_14C3") || hay.Contains("MEDIATEK"))
            {
                d.VendorHint = "MediaTek Wi-Fi / BT (Microsoft Catalog)";
                d.VendorDownloadUrl = "https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(d.PrimaryHardwareId ?? d.Name);
            }
            else if (hay.Contains("VEN_168C") || hay.Contains("VEN_17CB") || hay.Contains("QUALCOMM") || hay.Contains("ATHEROS"))
            {
                d.VendorHint = "Qualcomm / Atheros (Microsoft Catalog)";
                d.VendorDownloadUrl = "https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(d.PrimaryHardwareId ?? d.Name);
            }
            else
            {
                // Anything unmatched falls back to an update-catalog search, so every device ends
                // with a hint and a URL.
                d.VendorHint = "Microsoft Update Catalog";
                d.VendorDownloadUrl = "https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(d.PrimaryHardwareId ?? d.Name);
            }
        }

        /// <summary>
        /// Produces at most one card per key in 'added': one per GPU vendor among Display devices,
        /// one per network vendor among Net devices, then the chipset cards. Devices arrive sorted,
        /// so the first matching device supplies the card's name and version.
        /// </summary>
        private static List<VendorDriverCard> BuildVendorCards(List<DeviceEntry> devices)
        {
            List<VendorDriverCard> cards = new List<VendorDriverCard>();
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var d in devices)
            {
                // Only name and primary hardware ID are searched here, while AssignVendorRadar
                // also includes the manufacturer.
                string id = (d.Name ?? "") + " " + (d.PrimaryHardwareId ?? "");
                string up = id.ToUpperInvariant();

                if (d.CategoryCode.Equals("Display", StringComparison.OrdinalIgnoreCase))
                {
                    // added.Add returns false for a key already present, which limits each vendor
                    // to one card. It comes after the vendor test, so a device that does not match
                    // does not reserve the key.
                    if ((up.Contains("VEN_10DE") || up.Contains("NVIDIA")) && added.Add("GPU_NVIDIA"))
                        cards.Add(new VendorDriverCard { Vendor = "NVIDIA", DeviceName = d.Name, CurrentVersion = d.DriverVersion + " (" + d.DriverDate + ")", ActionTitle = "Официальные драйверы NVIDIA", OfficialUrl = "https://www.nvidia.com/en-us/drivers/", Badge = "ВИДЕОКАРТА · GPN" });
                    else if ((up.Contains("VEN_1002") || up.Contains("RADEON") || up.Contains("AMD")) && added.Add("GPU_AMD"))
                        cards.Add(new VendorDriverCard { Vendor = "AMD", DeviceName = d.Name, CurrentVersion = d.DriverVersion + " (" + d.DriverDate + ")", ActionTitle = "AMD Software: Adrenalin Edition", OfficialUrl = "https://www.amd.com/en/support/download/drivers.html", Badge = "ВИДЕОКАРТА · GPN" });
                    else if ((up.Contains("VEN_8086") || up.Contains("INTEL")) && added.Add("GPU_INTEL"))
                        cards.Add(new VendorDriverCard { Vendor = "Intel Graphics", DeviceName = d.Name, CurrentVersion = d.DriverVersion + " (" + d.DriverDate + ")", ActionTitle = "Intel Arc & Iris Xe Graphics", OfficialUrl = "https://www.intel.com/content/www/us/en/download/785597/intel-arc-iris-xe-graphics-windows.html", Badge = "ВИДЕО / ГРАФИКА · GPN" });
                }
                else if (d.CategoryCode.Equals("Net", StringComparison.OrdinalIgnoreCase))
                {
                    // Network cards follow the same one-card-per-key rule, and a Net device
                    // matching neither vendor adds no card.
                    if ((up.Contains("VEN_10EC") || up.Contains("REALTEK")) && added.Add("NET_REALTEK"))
                        cards.Add(new VendorDriverCard { Vendor = "Realtek LAN/Wi-Fi", DeviceName = d.Name, CurrentVersion = d.DriverVersion + " (" + d.DriverDate + ")", ActionTitle = "Официальный пакет Realtek PCIe/USB", OfficialUrl = "https://www.realtek.com/Download/List?cate_id=584", Badge = "СЕТЬ LAN / WI-FI" });
                    else if ((up.Contains("VEN_8086") || up.Contains("INTEL")) && added.Add("NET_INTEL"))
                        cards.Add(new VendorDriverCard { Vendor = "Intel Wi-Fi / LAN", DeviceName = d.Name, CurrentVersion = d.DriverVersion + " (" + d.DriverDate + ")", ActionTitle = "Intel Wireless / Ethernet PROSet", OfficialUrl = "https://www.intel.com/content/www/us/en/download/19351/intel-wireless-wi-fi-drivers-for-windows-10-and-windows-11.html", Badge = "СЕТЬ WI-FI / LAN · GPN" });
                }
            }

            // The chipset card is added when any device, in any category, has this vendor token in
            // its primary hardware ID; a single match is enough.
            if (added.Add("CHIPSET_AMD"))
            {
                if (devices.Any(x => (x.PrimaryHardwareId ?? "").ToUpperInvariant().Contains("VEN_1022")))
                    cards.Add(new VendorDriverCard { Vendor = "AMD Chipset", DeviceName = "Системная логика AMD (AM4 / AM5 / Ryzen Mobile)", CurrentVersion = "Рекомендуется пакет чипсета", ActionTitle = "AMD Chipset Drivers (Official)", OfficialUrl = "https://www.amd.com/en/support/download/drivers.html", Badge = "ЧИПСЕТ · GPN" });
            }

            // The same test runs with the other vendor ID. Both chipset cards can appear on one
            // machine, and they are appended after all GPU and network cards.
            if (added.Add("CHIPSET_INTEL"))
            {
                if (devices.Any(x => (x.PrimaryHardwareId ?? "").ToUpperInvariant().Contains("VEN_8086")))
                    cards.Add(new VendorDriverCard { Vendor = "Intel Chipset / DSA", DeviceName = "Системная логика и контроллеры Intel", CurrentVersion = "Официальная утилита и INF", ActionTitle = "Intel Driver & Support Assistant", OfficialUrl = "https://www.intel.com/content/www/us/en/support/detect.html", Badge = "ЧИПСЕТ · GPN" });
            }

            return cards;
        }

        /// <summary>
        /// Fills a SystemPassport from WMI, the registry and DriveInfo. Every source sits in its
        /// own try block, so a failed query leaves only its own fields at their defaults.
        /// Single-instance WMI classes read the first row and break, while GPUs, disks and network
        /// adapters collect every row.
        /// </summary>
        public static SystemPassport CollectPassport()
        {
            var p = new SystemPassport();
            p.ComputerName = Environment.MachineName;
            // Reports the bitness of the OS, not of the running process.
            p.OsArch = Environment.Is64BitOperatingSystem ? "x64 (64-bit)" : "x86 (32-bit)";

            try
            {
                using (var cs = new ManagementObjectSearcher("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    foreach (ManagementObject o in cs.Get())
                    {
                        p.Manufacturer = SafeStr(o["Manufacturer"]);
                        p.Model = SafeStr(o["Model"]);
                        long totalPhys = SafeLong(o["TotalPhysicalMemory"]);
                        // Converts bytes to GiB with one decimal: 17179869184 / 1024^3 = 16.0.
                        if (totalPhys > 0) p.RamTotalGb = Math.Round(totalPhys / (1024.0 * 1024 * 1024), 1);
                        break;
                    }
            }
            catch { }

            try
            {
                using (var bb = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                    foreach (ManagementObject o in bb.Get())
                    {
                        p.BaseBoardVendor = SafeStr(o["Manufacturer"]);
                        p.BaseBoardProduct = SafeStr(o["Product"]);
                        break;
                    }
            }
            catch { }

            try
            {
                using (var bios = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
                    foreach (ManagementObject o in bios.Get())
                    {
                        // Joins the SMBIOS version with the release date converted to dd.MM.yyyy,
                        // and a missing date leaves empty parentheses.
                        p.BiosVersion = SafeStr(o["SMBIOSBIOSVersion"]) + " (" + ParseWmiDate(SafeStr(o["ReleaseDate"])) + ")";
                        break;
                    }
            }
            catch { }

            try
            {
                using (var cpu = new ManagementObjectSearcher("SELECT Name, NumberOfCores FROM Win32_Processor"))
                    foreach (ManagementObject o in cpu.Get())
                    {
                        p.CpuName = SafeStr(o["Name"]);
                        // Reads the core count from the first processor row only, since the loop
                        // breaks after one row.
                        p.CpuCores = SafeInt(o["NumberOfCores"]);
                        break;
                    }
            }
            catch { }

            try
            {
                using (var os = new ManagementObjectSearcher("SELECT Caption, BuildNumber, Version, FreePhysicalMemory, TotalVisibleMemorySize, LastBootUpTime FROM Win32_OperatingSystem"))
                    foreach (ManagementObject o in os.Get())
                    {
                        p.OsCaption = SafeStr(o["Caption"]);
                        p.OsBuild = SafeStr(o["BuildNumber"]);

                        // Both values are in kilobytes, so the units cancel. For example, total
                        // 16000000 and free 4000000 give 12000000 * 100 / 16000000 = 75%. The
                        // result is clamped to 1..99, so 0 still means no data in the report.
                        long free = SafeLong(o["FreePhysicalMemory"]);
                        long total = SafeLong(o["TotalVisibleMemorySize"]);
                        if (total > 0) p.MemoryLoadPercent = Math.Max(1, Math.Min(99, (int)Math.Round(((total - free) * 100.0) / total)));

                        string bootStr = SafeStr(o["LastBootUpTime"]);
                        // A CIM datetime has at least 14 characters (yyyyMMddHHmmss), so shorter
                        // strings are skipped before ManagementDateTimeConverter is called.
                        if (bootStr.Length >= 14)
                        {
                            try
                            {
                                DateTime bootTime = ManagementDateTimeConverter.ToDateTime(bootStr);
                                TimeSpan up = DateTime.Now - bootTime;
                                // A boot time later than now gives negative minutes and leaves
                                // UptimeText unset. Days are shown only when nonzero: 1 day 3 h 5
                                // min gives '1д 3ч 5м', and under a day gives '3ч 5м'.
                                if (up.TotalMinutes >= 0) p.UptimeText = up.Days > 0 ? string.Format("{0}д {1}ч {2}м", up.Days, up.Hours, up.Minutes) : string.Format("{0}ч {1}м", up.Hours, up.Minutes);
                            }
                            catch {}
                        }
                        break;
                    }
            }
            catch { }

            try
            {
                // Secure Boot state comes from the registry. Value 1 means on, a missing value or
                // any other number means off, a missing key means legacy or unavailable, and an
                // exception yields a dash.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("UEFISecureBootEnabled");
                        p.SecureBootStatus = (val != null && Convert.ToInt32(val) == 1) ? "Включён (UEFI)" : "Выключен (UEFI)";
                    }
                    else p.SecureBootStatus = "Legacy / Недоступен";
                }
            }
            catch { p.SecureBootStatus = "—"; }

            try
            {
                // SpecVersion is a comma-separated list and only its first element is shown, so
                // '2.0, 0, 1.59' becomes 'TPM 2.0'. Without a spec value, the device count from
                // HasTpmDevice decides.
                using (var tpmKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TPM\WMI"))
                {
                    if (tpmKey != null)
                    {
                        object spec = tpmKey.GetValue("SpecVersion");
                        string sv = spec != null ? Convert.ToString(spec) : "";
                        p.TpmStatus = !string.IsNullOrWhiteSpace(sv) ? "TPM " + sv.Split(',')[0].Trim() : HasTpmDevice() ? "TPM Активен" : "Не обнаружен";
                    }
                    else
                    {
                        // Without the WMI subkey, a device bound to the TPM driver service is
                        // reported as ready. The service key alone is installed on every machine.
                        p.TpmStatus = HasTpmDevice() ? "TPM 2.0 Готов" : "Не обнаружен";
                    }
                }
            }
            catch { p.TpmStatus = "—"; }

            try
            {
                // The system drive is the root of the system directory path. Free space is what
                // DriveInfo reports as available to the current user, converted to GiB with one
                // decimal.
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                if (!string.IsNullOrEmpty(root))
                {
                    var di = new DriveInfo(root);
                    if (di.IsReady)
                    {
                        p.SystemDriveFreeGb = Math.Round(di.AvailableFreeSpace / (1024.0 * 1024 * 1024), 1);
                        p.SystemDriveTotalGb = Math.Round(di.TotalSize / (1024.0 * 1024 * 1024), 1);
                    }
                }
            }
            catch { }

            try
            {
                using (var gpuQuery = new ManagementObjectSearcher("SELECT Name, DriverVersion FROM Win32_VideoController"))
                    foreach (ManagementObject o in gpuQuery.Get())
                    {
                        string n = SafeStr(o["Name"]);
                        string dv = SafeStr(o["DriverVersion"]);
                        // The driver version is appended in brackets only when WMI returned one.
                        if (!string.IsNullOrEmpty(n)) p.Gpus.Add(n + (string.IsNullOrEmpty(dv) ? "" : " [v" + dv + "]"));
                    }
            }
            catch { }

            try
            {
                using (var diskQuery = new ManagementObjectSearcher("SELECT Model, Size, Status, InterfaceType FROM Win32_DiskDrive"))
                    foreach (ManagementObject o in diskQuery.Get())
                    {
                        string m = SafeStr(o["Model"]);
                        long size = SafeLong(o["Size"]);
                        string status = SafeStr(o["Status"]);
                        // Disk size uses decimal gigabytes (10^9 bytes), unlike RAM above, so
                        // 512110190592 bytes shows as 512 ГБ. The shown status is WMI's Status
                        // property, with 'OK' when it is empty.
                        double gb = size > 0 ? Math.Round(size / 1000000000.0, 0) : 0;
                        if (!string.IsNullOrEmpty(m)) p.Disks.Add(string.Format("{0} ({1:0} ГБ · SMART: {2})", m, gb, string.IsNullOrEmpty(status) ? "OK" : status));
                    }
            }
            catch { }

            try
            {
                // Only physical adapters are queried. NetEnabled 'True' marks an adapter as
                // online, and anything else, including an empty value, marks it as not connected.
                using (var adapterQuery = new ManagementObjectSearcher("SELECT Name, NetEnabled, MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter = True"))
                    foreach (ManagementObject o in adapterQuery.Get())
                    {
                        string n = SafeStr(o["Name"]);
                        string enabled = SafeStr(o["NetEnabled"]);
                        if (!string.IsNullOrEmpty(n)) p.NetworkAdapters.Add(n + (string.Equals(enabled, "True", StringComparison.OrdinalIgnoreCase) ? " [В сети]" : " [Не подключен]"));
                    }
            }
            catch { }

            // The fingerprint input is board vendor, board product, model and CPU name joined with
            // '|' and uppercased. Its SHA-256 hash is cut to the first 8 bytes and written as 16
            // lowercase hex characters, so the same hardware gives the same value regardless of
            // letter case.
            string rawSig = (p.BaseBoardVendor ?? "") + "|" + (p.BaseBoardProduct ?? "") + "|" + (p.Model ?? "") + "|" + (p.CpuName ?? "");
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(rawSig.ToUpperInvariant()));
                p.HardwareFingerprint = BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }

            return p;
        }

        /// <summary>
        /// Returns the first ID, in WMI order, that starts with a PCI vendor, USB vendor or HD
        /// Audio function prefix, and otherwise the first ID. With no IDs it returns the fallback,
        /// or an empty string for a null fallback.
        /// </summary>
        private static string PickBestHardwareId(List<string> hwIds, string fallback)
        {
            if (hwIds == null || hwIds.Count == 0) return fallback ?? "";
            foreach (var hw in hwIds)
                if (hw.StartsWith(@"PCI\VEN_", StringComparison.OrdinalIgnoreCase) || hw.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase) || hw.StartsWith(@"HDAUDIO\FUNC_", StringComparison.OrdinalIgnoreCase))
                    return hw;
            return hwIds[0];
        }

        /// <summary>
        /// Maps a PnP class code to a Russian label, case-insensitively. Unlisted classes return
        /// the code unchanged, and a null or empty code maps to the unknown-device label.
        /// </summary>
        private static string MapCategoryRu(string cls, string name)
        {
            if (string.IsNullOrEmpty(cls)) return "Неизвестное устройство";
            switch (cls.ToLowerInvariant())
            {
                case "display": return "Видеокарта";
                case "net": return "Сеть (LAN / Wi-Fi)";
                case "media":
                case "audioendpoint": return "Аудио / Звук";
                case "bluetooth": return "Bluetooth";
                case "usb": return "Контроллер USB";
                case "hdc":
                case "scsiadapter":
                case "nvme": return "Диски и SATA/NVMe";
                case "system": return "Чипсет и Система";
                case "camera":
                case "image": return "Камера / Сканер";
                case "biometric": return "Биометрия";
                case "hidclass": return "Устройства HID";
                case "ports": return "Порты COM/LPT";
                case "keyboard": return "Клавиатура";
                case "mouse": return "Мышь / Тачпад";
                case "battery": return "Питание / АКБ";
                case "monitor": return "Монитор";
                case "unknown": return "Неизвестное устройство";
                default: return cls;
            }
        }

        /// <summary>
        /// Secondary sort rank within one health group. An empty class comes first (0), then
        /// Unknown, Net, Display, System, Media, Bluetooth, USB and the storage controllers, and
        /// every other class shares rank 20 and falls back to name order.
        /// </summary>
        private static int CategorySortRank(string cls)
        {
            if (string.IsNullOrEmpty(cls)) return 0;
            switch (cls.ToLowerInvariant())
            {
                case "unknown": return 1;
                case "net": return 2;
                case "display": return 3;
                case "system": return 4;
                case "media": return 5;
                case "bluetooth": return 6;
                case "usb": return 7;
                case "scsiadapter":
                case "hdc":
                case "nvme": return 8;
                default: return 20;
            }
        }

        /// <summary>
        /// Turns the leading yyyyMMdd of a CIM datetime into dd.MM.yyyy by slicing characters
        /// without validating them. Input shorter than 8 characters gives an empty string.
        /// </summary>
        private static string ParseWmiDate(string wmi)
        {
            if (string.IsNullOrEmpty(wmi) || wmi.Length < 8) return "";
            try
            {
                string year = wmi.Substring(0, 4);
                string month = wmi.Substring(4, 2);
                string day = wmi.Substring(6, 2);
                return day + "." + month + "." + year;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Null-tolerant WMI value readers: null becomes an empty string or 0, strings are trimmed,
        /// and a value that fails numeric conversion also becomes 0.
        /// </summary>
        private static string SafeStr(object o) { return o == null ? "" : Convert.ToString(o).Trim(); }
        private static int SafeInt(object o) { try { return o == null ? 0 : Convert.ToInt32(o); } catch { return 0; } }
        private static long SafeLong(object o) { try { return o == null ? 0L : Convert.ToInt64(o); } catch { return 0L; } }
        /// <summary>
        /// Lets callers pass null when they want no progress messages.
        /// </summary>
        private static void Log(Action<string> cb, string msg) { if (cb != null) cb(msg); }
        // The service's Enum key counts the devices that the TPM driver runs for.
        private static bool HasTpmDevice() { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TPM\Enum")) return k != null && SafeInt(k.GetValue("Count")) > 0; }

        /// <summary>
        /// Plain copy of one Win32_PnPEntity row, filled by the PnP task and read by the merge loop
        /// in ScanSystem.
        /// </summary>
        private class RawPnpRow
        {
            public string DeviceId;
            public string Name;
            public string PnpClass;
            public int ErrorCode;
            public string Manufacturer;
            public List<string> HwIds;
        }

        /// <summary>
        /// Renders the scan as a standalone HTML page: a header with counters, a passport table and
        /// one row per device in the scan's sorted order. Returns an empty string when the scan or
        /// its passport is null. Values go through HtmlEnc, except the passport lists, whose items
        /// are encoded one by one and then joined with &lt;br&gt;.
        /// </summary>
        public static string BuildHtmlPassportReport(HardwareScanResult scan)
        {
            if (scan == null || scan.Passport == null) return "";

            var p = scan.Passport;
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html lang='ru'><head><meta charset='utf-8'>");
            sb.AppendLine("<title>AURA DriverMaster v3.0.0 PRO — Паспорт ПК " + HtmlEnc(p.ComputerName) + "</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',system-ui,sans-serif;background:#F3F2EF;color:#141312;margin:0;padding:28px;}");
            sb.AppendLine(".wrap{max-width:1040px;margin:0 auto;}");
            sb.AppendLine(".card{background:#FFFFFF;border:1px solid #DCD9D4;border-radius:14px;padding:22px 26px;margin-bottom:16px;box-shadow:0 2px 10px rgba(20,19,18,.05);}");
            sb.AppendLine("h1{margin:0 0 4px 0;font-size:22px;letter-spacing:-.02em;} .sub{color:#6E6A63;font-size:13px;margin:0 0 14px 0;}");
            sb.AppendLine(".badge{display:inline-block;background:#1A1918;color:#EFECE6;font-size:11px;font-weight:700;padding:3px 10px;border-radius:99px;margin-left:8px;vertical-align:middle;}");
            sb.AppendLine(".kpi{display:flex;gap:12px;flex-wrap:wrap;margin-top:12px;} .k{flex:1;min-width:140px;background:#FAF9F7;border:1px solid #E5E2DC;border-radius:10px;padding:12px 14px;}");
            sb.AppendLine(".k b{display:block;font-size:20px;margin-bottom:2px;} .k span{font-size:12px;color:#6E6A63;}");
            sb.AppendLine("table{width:100%;border-collapse:collapse;font-size:12.5px;} th,td{text-align:left;padding:8px 10px;border-bottom:1px solid #ECEAE5;vertical-align:top;}");
            sb.AppendLine("th{background:#FAF9F7;color:#5C5852;font-weight:600;font-size:11.5px;text-transform:uppercase;letter-spacing:.03em;}");
            sb.AppendLine(".mono{font-family:Consolas,monospace;font-size:11.5px;color:#5C5852;}");
            sb.AppendLine(".st-ok{color:#15803D;font-weight:600;} .st-upd{color:#9C6D3B;font-weight:700;} .st-err{color:#B91C1C;font-weight:700;}");
            sb.AppendLine("</style></head><body><div class='wrap'>");
            sb.AppendLine("<div class='card'>");
            sb.AppendLine("<h1>AURA DriverMaster <span class='badge'>v3.0.0 TITANIUM PRO</span></h1>");
            // The timestamp is taken when the report is built, not when the scan ran.
            sb.AppendLine("<p class='sub'>Инженерный паспорт оборудования и аудит драйверов · " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " · Сканирование: " + scan.ScanDurationMs + " мс · Fingerprint: <span class='mono'>" + HtmlEnc(p.HardwareFingerprint) + "</span></p>");
            sb.AppendLine("<div class='kpi'>");
            sb.AppendLine("<div class='k'><b>" + scan.Devices.Count + "</b><span>Устройств PnP</span></div>");
            sb.AppendLine("<div class='k'><b>" + scan.HealthyCount + "</b><span>В норме (WHQL)</span></div>");
            sb.AppendLine("<div class='k'><b style='color:#9C6D3B'>" + scan.UpdateReadyCount + "</b><span>Доступно обновлений</span></div>");
            sb.AppendLine("<div class='k'><b style='color:#B91C1C'>" + scan.ProblemCount + "</b><span>Ошибок / без драйвера</span></div>");
            sb.AppendLine("</div></div>");

            sb.AppendLine("<div class='card'><h2 style='margin:0 0 12px 0;font-size:16px'>Паспорт системы и телеметрия</h2><table>");
            AppendSpecRow(sb, "ПК / Модель", (p.Manufacturer + " " + p.Model).Trim() + " (" + p.ComputerName + ")");
            AppendSpecRow(sb, "Материнская плата", (p.BaseBoardVendor + " " + p.BaseBoardProduct).Trim());
            AppendSpecRow(sb, "BIOS / UEFI", p.BiosVersion);
            AppendSpecRow(sb, "Безопасность", "Secure Boot: " + (p.SecureBootStatus ?? "—") + " · " + (p.TpmStatus ?? "—"));
            AppendSpecRow(sb, "Процессор", p.CpuName + (p.CpuCores > 0 ? " (" + p.CpuCores + " ядер)" : ""));
            // Memory load is shown only when above 0, which matches the 1..99 clamp in
            // CollectPassport.
            AppendSpecRow(sb, "Оперативная память", p.RamTotalGb.ToString("0.0") + " ГБ" + (p.MemoryLoadPercent > 0 ? " (загрузка " + p.MemoryLoadPercent + "%)" : ""));
            AppendSpecRow(sb, "Системный диск C:\\", p.SystemDriveTotalGb > 0 ? string.Format("Свободно {0:0.0} ГБ из {1:0.0} ГБ", p.SystemDriveFreeGb, p.SystemDriveTotalGb) : "—");
            AppendSpecRow(sb, "ОС Windows / Uptime", p.OsCaption + " · Build " + p.OsBuild + " · " + p.OsArch + (string.IsNullOrEmpty(p.UptimeText) ? "" : " · Аптайм: " + p.UptimeText));
            // rawHtml is true because each list item is already encoded; encoding the joined
            // string would turn the <br> separators into visible text.
            AppendSpecRow(sb, "Видеокарты", p.Gpus.Count > 0 ? string.Join("<br>", p.Gpus.Select(HtmlEnc)) : "—", rawHtml: true);
            AppendSpecRow(sb, "Накопители (SMART)", p.Disks.Count > 0 ? string.Join("<br>", p.Disks.Select(HtmlEnc)) : "—", rawHtml: true);
            AppendSpecRow(sb, "Сетевые адаптеры", p.NetworkAdapters.Count > 0 ? string.Join("<br>", p.NetworkAdapters.Select(HtmlEnc)) : "—", rawHtml: true);
            sb.AppendLine("</table></div>");

            sb.AppendLine("<div class='card'><h2 style='margin:0 0 12px 0;font-size:16px'>Реестр драйверов PnP (" + scan.Devices.Count + ")</h2>");
            sb.AppendLine("<table><thead><tr><th>Устройство</th><th>Категория</th><th>Версия / Дата</th><th>Статус / Точность</th><th>Hardware ID</th></tr></thead><tbody>");
            foreach (var d in scan.Devices)
            {
                // Row colour class: Problem is red, UpdateReady is amber, and everything else,
                // GenericStub included, uses the OK style.
                string cls = d.Health == DeviceHealthStatus.Problem ? "st-err" : (d.Health == DeviceHealthStatus.UpdateReady ? "st-upd" : "st-ok");
                // The date line is left out when the date is empty or is the dash placeholder.
                string verCell = HtmlEnc(d.DriverVersion) + (string.IsNullOrEmpty(d.DriverDate) || d.DriverDate == "—" ? "" : "<br><span class='mono'>" + HtmlEnc(d.DriverDate) + "</span>");
                if (d.Health == DeviceHealthStatus.UpdateReady && !string.IsNullOrEmpty(d.AvailableVersion))
                    verCell += "<br><b style='color:#9C6D3B'>→ v" + HtmlEnc(d.AvailableVersion) + "</b>";
                
                // Match tier and confidence are appended only when a tier label is present.
                string confCell = string.IsNullOrEmpty(d.MatchTierLabel) ? "" : "<br><span class='mono'>" + HtmlEnc(d.MatchTierLabel) + " (" + d.MatchConfidence + "%)</span>";
                sb.AppendLine("<tr><td><b>" + HtmlEnc(d.Name) + "</b><br><span class='mono'>" + HtmlEnc(d.DriverProvider) + "</span></td><td>" + HtmlEnc(d.Category) + "</td><td>" + verCell + "</td><td class='" + cls + "'>" + HtmlEnc(d.StatusText) + confCell + "</td><td class='mono'>" + HtmlEnc(d.PrimaryHardwareId) + "</td></tr>");
            }
            sb.AppendLine("</tbody></table></div>");
            sb.AppendLine("<p class='sub' style='text-align:center'>Сформировано в AURA DriverMaster v3.0.0 TITANIUM PRO · app.example · reports.example</p>");
            sb.AppendLine("</div></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one key/value table row. A blank value becomes a dash, and the value is encoded
        /// unless rawHtml says it is already markup.
        /// </summary>
        private static void AppendSpecRow(StringBuilder sb, string key, string val, bool rawHtml = false)
        {
            string rendered = string.IsNullOrWhiteSpace(val) ? "—" : (rawHtml ? val : HtmlEnc(val));
            sb.AppendLine("<tr><th style='width:200px'>" + HtmlEnc(key) + "</th><td>" + rendered + "</td></tr>");
        }

        /// <summary>
        /// Escapes &amp;, &lt;, &gt; and double quotes. &amp; is replaced first so the entities
        /// produced afterwards are not escaped twice.
        /// </summary>
        private static string HtmlEnc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
