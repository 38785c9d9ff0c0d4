/*
 * Turns PnP hardware ID strings such as PCI\VEN_8086&DEV_2723 into a vendor name, device name and
 * category, and separately tests whether a display name is a generic placeholder. The lookup
 * matches PCI VEN_/DEV_ or USB VID_/PID_ pairs against four static, case-insensitive tables.
 * Resolve walks the hardware IDs and then the device ID, and tries the PCI pattern before the USB
 * pattern on each string. It returns on the first string either pattern matches: an exact entry
 * when the vendor:device key is listed, and a built fallback otherwise. The tables and compiled
 * regexes are built once at type initialization and are only read afterwards, so the two methods
 * share no changing state.
 */
namespace SyteTro
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Professional built-in PCI & USB Device ID decoder database.
    /// Decodes unrecognized hardware into exact vendor name and precise device description.
    /// </summary>
    public static class PciUsbHardwareDb
    {
        // 🏭 1. OFFICIAL PCI-SIG VENDOR REGISTRY (VEN_XXXX)
        private static readonly Dictionary<string, string> PciVendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "8086", "Intel Corporation" },
            { "10DE", "NVIDIA Corporation" },
            { "1002", "AMD / ATI Technologies" },
            { "1022", "AMD (Advanced Micro Devices)" },
            { "10EC", "Realtek Semiconductor" },
            { "14C3", "MediaTek Inc." },
            { "168C", "Qualcomm Atheros" },
            { "17CB", "Qualcomm Technologies" },
            { "14E4", "Broadcom Inc." },
            { "1814", "Ralink / MediaTek" },
            { "1B21", "ASMedia Technology" },
            { "1912", "Renesas Electronics" },
            { "1B4B", "Marvell Technology" },
            { "11AB", "Marvell Semiconductor" },
            { "144D", "Samsung Electronics" },
            { "15B7", "Western Digital / SanDisk" },
            { "1987", "Phison Electronics" },
            { "C0A9", "Micron / Crucial" },
            { "1E0F", "KIOXIA Corporation" },
            { "1CC1", "ADATA Technology" },
            { "2646", "Kingston Technology" },
            { "1C5C", "SK hynix" },
            { "1179", "Toshiba / KIOXIA" },
            { "126F", "Silicon Motion" },
            { "1043", "ASUSTeK Computer" },
            { "1025", "Acer Incorporated" },
            { "17AA", "Lenovo Group" },
            { "103C", "HP Inc." },
            { "1028", "Dell Inc." },
            { "1462", "Micro-Star International (MSI)" },
            { "1458", "GIGABYTE Technology" },
            { "1849", "ASRock Incorporation" },
            { "1D6A", "Aquantia / Marvell Multi-Gig" },
            { "1969", "Qualcomm Atheros Killer LAN" },
            { "1095", "Silicon Image" },
            { "1102", "Creative Labs" },
            { "14F1", "Conexant / Synaptics Audio" },
            { "06CB", "Synaptics Touchpad" },
            { "04F3", "ELAN Microelectronics" },
            { "15AD", "VMware Virtual Hardware" },
            { "1AF4", "Red Hat / VirtIO" },
            { "1414", "Microsoft Hyper-V" }
        };

        // 🏭 2. OFFICIAL USB-IF VENDOR REGISTRY (VID_XXXX)
        private static readonly Dictionary<string, string> UsbVendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "0BDA", "Realtek USB" },
            { "8087", "Intel Wireless Bluetooth" },
            { "0E8D", "MediaTek USB Wi-Fi / BT" },
            { "0B95", "ASIX Electronics USB LAN" },
            { "2357", "TP-Link USB Adapter" },
            { "148F", "Ralink / MediaTek USB Wi-Fi" },
            { "0CF3", "Qualcomm Atheros USB" },
            { "0489", "Foxconn / Hon Hai Wireless" },
            { "13D3", "IMC Networks (ASUS/Acer BT/Wi-Fi)" },
            { "046D", "Logitech" },
            { "1532", "Razer Inc." },
            { "045E", "Microsoft Hardware" },
            { "05AC", "Apple Inc." },
            { "04E8", "Samsung Electronics" },
            { "18D1", "Google Android" },
            { "2717", "Xiaomi Inc." },
            { "12D1", "Huawei / Honor" },
            { "04F2", "Chicony Electronics (Camera)" },
            { "5986", "Bison Electronics (Camera)" },
            { "138A", "Validity / Synaptics Fingerprint" },
            { "27C6", "Goodix Fingerprint Sensor" },
            { "1A86", "QinHeng Electronics (CH340 Serial)" },
            { "10C4", "Silicon Labs (CP210x UART)" },
            { "0403", "FTDI USB Serial" },
            { "0781", "SanDisk USB" },
            { "0951", "Kingston USB" }
        };

        // 🎯 3. HIGH-PRECISION REAL WORLD PCI DEVICES ACCORDING TO PCI-SIG CODES
        private static readonly Dictionary<string, string> KnownPciDevices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // --- INTEL WI-FI 6 / 6E / 7 (PCI 802.11ax/be) ---
            { "8086:2723", "Intel Wi-Fi 6 AX200 160MHz|Net" },
            { "8086:2725", "Intel Wi-Fi 6E AX210 160MHz|Net" },
            { "8086:272B", "Intel Wi-Fi 7 BE200 320MHz|Net" },
            { "8086:06F0", "Intel Wi-Fi 6 AX201 CNVi|Net" },
            { "8086:A0F0", "Intel Wi-Fi 6 AX201 (Tiger Lake)|Net" },
            { "8086:51F0", "Intel Wi-Fi 6E AX211 CNVi|Net" },
            { "8086:51F1", "Intel Wi-Fi 6E AX211 160MHz|Net" },
            { "8086:54F0", "Intel Wi-Fi 6E AX211 (Alder/Raptor Lake)|Net" },
            { "8086:7AF0", "Intel Wi-Fi 6E AX211 (600/700 Series)|Net" },
            { "8086:2526", "Intel Wireless-AC 9260 160MHz|Net" },
            { "8086:9DF0", "Intel Wireless-AC 9560|Net" },
            { "8086:24FD", "Intel Dual Band Wireless-AC 8265|Net" },
            { "8086:24F3", "Intel Dual Band Wireless-AC 8260|Net" },
            { "8086:095A", "Intel Dual Band Wireless-AC 7265|Net" },
            { "8086:3165", "Intel Dual Band Wireless-AC 3165|Net" },

            // --- INTEL ETHERNET WIRED (PCI 802.3 GbE / 2.5GbE) ---
            { "8086:15F3", "Intel Ethernet Controller I225-V (2.5GbE)|Net" },
            { "8086:125C", "Intel Ethernet Controller I226-V (2.5GbE)|Net" },
            { "8086:15BC", "Intel Ethernet Connection I219-V|Net" },
            { "8086:15B8", "Intel Ethernet Connection I219-V|Net" },
            { "8086:0D4F", "Intel Ethernet Connection I219-V|Net" },
            { "8086:1A1F", "Intel Ethernet Connection I219-V|Net" },

            // --- REALTEK ETHERNET & WI-FI PCIe ---
            { "10EC:8168", "Realtek PCIe GbE Family Controller (RTL8111/8168)|Net" },
            { "10EC:8136", "Realtek PCIe FE Family Controller (RTL810xE)|Net" },
            { "10EC:8125", "Realtek Gaming 2.5GbE Family Controller (RTL8125)|Net" },
            { "10EC:8126", "Realtek Gaming 5GbE Family Controller (RTL8126)|Net" },
            { "10EC:2600", "Killer E2600 Gigabit Ethernet Controller|Net" },
            { "10EC:3000", "Killer E3100G 2.5 Gigabit Ethernet Controller|Net" },
            { "10EC:C821", "Realtek RTL8821CE 802.11ac PCIe Wi-Fi|Net" },
            { "10EC:C822", "Realtek RTL8822CE 802.11ac PCIe Wi-Fi|Net" },
            { "10EC:B822", "Realtek RTL8822BE 802.11ac PCIe Wi-Fi|Net" },
            { "10EC:8852", "Realtek RTL8852AE Wi-Fi 6 802.11ax|Net" },
            { "10EC:B852", "Realtek RTL8852BE Wi-Fi 6 802.11ax|Net" },
            { "10EC:C852", "Realtek RTL8852CE Wi-Fi 6E 802.11ax|Net" },
            { "10EC:8922", "Realtek RTL8922AE Wi-Fi 7 802.11be|Net" },
            { "10EC:D723", "Realtek RTL8723DE 802.11b/g/n PCIe Wi-Fi|Net" },

            // --- MEDIATEK WI-FI PCIe ---
            { "14C3:7961", "MediaTek Wi-Fi 6 MT7921 Wireless LAN|Net" },
            { "14C3:7920", "MediaTek Wi-Fi 6 MT7920 Wireless LAN|Net" },
            { "14C3:7922", "MediaTek Wi-Fi 6E MT7922 / RZ616 160MHz|Net" },
            { "14C3:0616", "AMD RZ616 / MediaTek MT7922 Wi-Fi 6E|Net" },
            { "14C3:0608", "AMD RZ608 / MediaTek MT7921K Wi-Fi 6E|Net" },
            { "14C3:7925", "MediaTek Wi-Fi 7 MT7925 Wireless LAN|Net" },

            // --- QUALCOMM ATHEROS WI-FI PCIe ---
            { "168C:003E", "Qualcomm Atheros QCA61x4A Wireless Network Adapter|Net" },
            { "168C:0042", "Qualcomm Atheros QCA9377 Wireless Network Adapter|Net" },
            { "17CB:1103", "Qualcomm FastConnect 6900 (WCN685x Wi-Fi 6E)|Net" },
            { "17CB:1107", "Qualcomm FastConnect 7800 (WCN785x Wi-Fi 7)|Net" },

            // --- BROADCOM PCIe ---
            { "14E4:43A0", "Broadcom BCM4360 802.11ac Wireless Adapter|Net" },

            // --- INTEL SYSTEM MANAGEMENT & VMD (NVMe SSD ELIMINATION) ---
            { "8086:51E0", "Intel Management Engine Interface (MEI)|System" },
            { "8086:7AE8", "Intel Management Engine Interface (MEI)|System" },
            { "8086:A0E0", "Intel Management Engine Interface (MEI)|System" },
            { "8086:43E0", "Intel Management Engine Interface (MEI)|System" },
            { "8086:51A3", "Intel SMBus Controller (Alder/Raptor Lake)|System" },
            { "8086:7AA3", "Intel SMBus Controller (600/700 Series)|System" },
            { "8086:51A4", "Intel SPI (flash) Controller|System" },
            { "8086:467F", "Intel Volume Management Device (VMD NVMe)|SCSIAdapter" },
            { "8086:A77F", "Intel Volume Management Device (VMD NVMe)|SCSIAdapter" },
            { "8086:9A0B", "Intel Volume Management Device (VMD NVMe)|SCSIAdapter" },
            { "8086:461D", "Intel Dynamic Tuning Technology (DTT)|System" },
            { "8086:A71D", "Intel Innovation Platform Framework / DTT|System" },
            { "8086:51C8", "Intel Smart Sound Technology (ISST Audio)|MEDIA" },
            { "8086:51CA", "Intel Smart Sound Technology (ISST Audio)|MEDIA" },
            { "8086:7AD0", "Intel High Definition Audio Controller|MEDIA" },

            // --- AMD SYSTEM & PLATFORM SECURITY ---
            { "1022:1486", "AMD Platform Security Processor (PSP 11.0)|System" },
            { "1022:1649", "AMD Platform Security Processor (PSP)|System" },
            { "1022:15DF", "AMD Platform Security Processor (PSP)|System" },
            { "1022:790B", "AMD FCH SMBus Controller|System" },
            { "1022:145A", "AMD PCI Encryption/Decryption Controller|System" },
            { "1022:15E2", "AMD Audio CoProcessor (ACP)|MEDIA" },

            // --- NVIDIA GPU DISCRETE DEVICES ---
            { "10DE:2504", "NVIDIA GeForce RTX 3060|Display" },
            { "10DE:2520", "NVIDIA GeForce RTX 3060 Laptop GPU|Display" },
            { "10DE:2484", "NVIDIA GeForce RTX 3070|Display" },
            { "10DE:2206", "NVIDIA GeForce RTX 3080|Display" },
            { "10DE:2882", "NVIDIA GeForce RTX 4060|Display" },
            { "10DE:28E0", "NVIDIA GeForce RTX 4060 Laptop GPU|Display" },
            { "10DE:28A0", "NVIDIA GeForce RTX 4060 Laptop GPU|Display" },
            { "10DE:28E1", "NVIDIA GeForce RTX 4050 Laptop GPU|Display" },
            { "10DE:2786", "NVIDIA GeForce RTX 4070|Display" },
            { "10DE:2704", "NVIDIA GeForce RTX 4080|Display" },
            { "10DE:2684", "NVIDIA GeForce RTX 4090|Display" },
            { "10DE:2D18", "NVIDIA GeForce RTX 5050 Laptop GPU|Display" },
            { "10DE:2D19", "NVIDIA GeForce RTX 5050 Laptop GPU|Display" },
            { "10DE:2C18", "NVIDIA GeForce RTX 5070 Laptop GPU|Display" },

            // --- INTEL INTEGRATED GPU (IRIS XE / UHD) ---
            { "8086:A7A0", "Intel Iris Xe / UHD Graphics (13th Gen)|Display" },
            { "8086:A7A8", "Intel UHD Graphics (13th Gen)|Display" },
            { "8086:46A6", "Intel Iris Xe Graphics (12th Gen)|Display" },
            { "8086:9A49", "Intel Iris Xe Graphics (11th Gen)|Display" },

            // --- AMD DISCRETE & INTEGRATED GPU ---
            { "1002:73DF", "AMD Radeon RX 6700 XT|Display" },
            { "1002:744C", "AMD Radeon RX 7900 XTX / XT|Display" },
            { "1002:15BF", "AMD Radeon 780M Integrated Graphics|Display" },
            { "1002:1681", "AMD Radeon 680M Integrated Graphics|Display" }
        };

        // 🎯 4. HIGH-PRECISION REAL WORLD USB DEVICES (WIRELESS & BLUETOOTH ADAPTERS)
        private static readonly Dictionary<string, string> KnownUsbDevices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "0BDA:8179", "Realtek RTL8188EU Wireless LAN 802.11n USB|Net" },
            { "0BDA:C811", "Realtek RTL8811CU / 8821CU AC600 USB Wi-Fi|Net" },
            { "0BDA:B812", "Realtek RTL8812BU / 8822BU AC1200 USB Wi-Fi|Net" },
            { "0BDA:8153", "Realtek USB GbE Family Controller (RTL8153)|Net" },
            { "0BDA:8156", "Realtek USB 2.5GbE Family Controller (RTL8156)|Net" },
            { "0B95:1790", "ASIX AX88179 USB 3.0 Gigabit Ethernet|Net" },
            { "0B95:772B", "ASIX AX88772B USB 2.0 Fast Ethernet|Net" },
            { "2357:010C", "TP-Link TL-WN722N v2/v3 USB Wi-Fi|Net" },
            { "2357:011E", "TP-Link Archer T2U Plus AC600 USB Wi-Fi|Net" },
            { "2357:012D", "TP-Link Archer T3U AC1300 USB Wi-Fi|Net" },
            { "0E8D:7961", "MediaTek MT7921 Bluetooth Adapter|Bluetooth" },
            { "0E8D:0616", "MediaTek RZ616 / MT7922 Bluetooth Adapter|Bluetooth" },
            { "8087:0029", "Intel Wireless Bluetooth (AX200)|Bluetooth" },
            { "8087:0032", "Intel Wireless Bluetooth (AX210)|Bluetooth" },
            { "8087:0033", "Intel Wireless Bluetooth (AX211)|Bluetooth" },
            { "8087:0036", "Intel Wireless Bluetooth (BE200)|Bluetooth" }
        };

        // 🕵️ REGEX FOR EXTRACTING VENDOR AND DEVICE IDS WITHOUT MICROSOFT QUERIES
        private static readonly Regex PciRegex = new Regex("VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Both patterns are unanchored and capture exactly four hex digits per group, so they find
        /// the pair anywhere in the string and ignore any trailing parts. For
        /// USB\VID_046D&amp;PID_C52B&amp;REV_1200 the groups are 046D and C52B. Compiled mode costs
        /// more at startup but speeds up repeated matching.
        /// </summary>
        private static readonly Regex UsbRegex = new Regex("VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Returns null when no candidate contains either pattern, including when both arguments
        /// are null or blank. Otherwise IsExactDevice tells whether the pair was found in a device
        /// table or the name was built from the vendor name and raw codes.
        /// </summary>
        public static HardwareIdLookupResult Resolve(string deviceId, List<string> hwIds)
        {
            // Hardware IDs go first and the device ID last, so the device ID is used only when no
            // hardware ID matches either pattern.
            var candidates = new List<string>();
            // A null list is accepted and simply adds no candidates.
            if (hwIds != null)
            {
                candidates.AddRange(hwIds);
            }

            // A blank device ID is left out, so with null hwIds and a blank deviceId the loop
            // never runs and null is returned.
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                candidates.Add(deviceId);
            }

            foreach (string hw in candidates)
            {
                // Null or blank entries inside hwIds are skipped here, because Regex.Match throws
                // on a null input.
                if (string.IsNullOrWhiteSpace(hw)) continue;

                // 1. Process PCI Devices (PCI\VEN_XXXX&DEV_XXXX)
                var pciMatch = PciRegex.Match(hw);
                // A PCI match returns from the method even when only the fallback applies, so a
                // later candidate with a listed device is never reached. USB matching runs only on
                // strings without a PCI pair.
                if (pciMatch.Success)
                {
                    // Upper-casing does not change lookups, which are already case-insensitive,
                    // but it keeps the codes in keys and fallback names uniform: ven_10ec becomes
                    // 10EC.
                    string vendor = pciMatch.Groups[1].Value.ToUpperInvariant();
                    string device = pciMatch.Groups[2].Value.ToUpperInvariant();
                    // The vendor:device format mirrors the table keys, so VEN_8086&DEV_2723 gives
                    // 8086:2723.
                    string key = vendor + ":" + device;

                    string vendorName;
                    if (!PciVendors.TryGetValue(vendor, out vendorName))
                    {
                        // An unlisted vendor keeps its raw code; for example, ABCD becomes PCI
                        // Vendor ABCD.
                        vendorName = "PCI Vendor " + vendor;
                    }

                    string deviceInfo;
                    // Example: key 8086:2723 maps to an entry whose name part is Intel Wi-Fi 6
                    // AX200 160MHz and whose category part is Net.
                    if (KnownPciDevices.TryGetValue(key, out deviceInfo))
                    {
                        // Table values pack name and category as name|category, and only the first
                        // two pieces are used.
                        string[] parts = deviceInfo.Split('|');
                        string devName = parts[0];
                        // An entry without a pipe would get the category Unknown, the same as the
                        // fallback below.
                        string category = parts.Length > 1 ? parts[1] : "Unknown";
                        
                        return new HardwareIdLookupResult
                        {
                            VendorName = vendorName,
                            DeviceName = devName,
                            CategoryCode = category,
                            IsExactDevice = true
                        };
                    }

                    // Device ID unknown, produce a highly precise generic fallback
                    string finalDevName = vendorName + " PCI Controller (" + vendor + ":" + device + ")";
                    // Fallback for an unlisted device, whether or not its vendor is listed.
                    // PCI\VEN_8086&DEV_FFFF yields DeviceName Intel Corporation PCI Controller
                    // (8086:FFFF) with IsExactDevice false.
                    return new HardwareIdLookupResult
                    {
                        VendorName = vendorName,
                        DeviceName = finalDevName,
                        CategoryCode = "Unknown",
                        IsExactDevice = false
                    };
                }

                // 2. Process USB Devices (USB\VID_XXXX&PID_XXXX)
                var usbMatch = UsbRegex.Match(hw);
                // Mirrors the PCI branch but uses the USB tables, with USB as the default
                // category.
                if (usbMatch.Success)
                {
                    string vendor = usbMatch.Groups[1].Value.ToUpperInvariant();
                    string device = usbMatch.Groups[2].Value.ToUpperInvariant();
                    string key = vendor + ":" + device;

                    string vendorName;
                    // An unlisted USB vendor becomes USB Vendor followed by its code.
                    if (!UsbVendors.TryGetValue(vendor, out vendorName))
                    {
                        vendorName = "USB Vendor " + vendor;
                    }

                    string deviceInfo;
                    // Example: USB\VID_8087&PID_0032 resolves to vendor Intel Wireless Bluetooth
                    // and device Intel Wireless Bluetooth (AX210), with category Bluetooth.
                    if (KnownUsbDevices.TryGetValue(key, out deviceInfo))
                    {
                        string[] parts = deviceInfo.Split('|');
                        string devName = parts[0];
                        // An entry without a pipe defaults to the category USB rather than
                        // Unknown.
                        string category = parts.Length > 1 ? parts[1] : "USB";
                        
                        return new HardwareIdLookupResult
                        {
                            VendorName = vendorName,
                            DeviceName = devName,
                            CategoryCode = category,
                            IsExactDevice = true
                        };
                    }

                    // USB device unknown, fallback
                    string finalDevName = vendorName + " USB Device (" + vendor + ":" + device + ")";
                    // Example: USB\VID_046D&PID_C52B gives vendor Logitech and DeviceName Logitech
                    // USB Device (046D:C52B), with category USB, marked not exact.
                    return new HardwareIdLookupResult
                    {
                        VendorName = vendorName,
                        DeviceName = finalDevName,
                        CategoryCode = "USB",
                        IsExactDevice = false
                    };
                }
            }

            // No candidate held a PCI or USB pair, as with an ACPI-style ID, so callers must
            // handle a null result.
            return null;
        }

        /// <summary>
        /// Determines if a device name is generic, unknown, or system internal,
        /// specifically Russian or English PCI bus controllers.
        /// </summary>
        public static bool IsGenericUnknownName(string name)
        {
            // A missing or blank name counts as generic, so an unnamed device is treated like an
            // unknown one.
            if (string.IsNullOrWhiteSpace(name)) return true;
            // Every pattern below is lowercase, so lowering the input once makes the matching
            // case-insensitive; ToLowerInvariant lowers Cyrillic letters too.
            string n = name.ToLowerInvariant();

            // These are substring tests, not whole-name matches. Intel(R) Ethernet Controller
            // I225-V returns true because it contains "ethernet controller", while Realtek PCIe
            // GbE Family Controller returns false. The list holds Cyrillic and English forms of
            // placeholder names, and any single hit is enough.
            return n.Contains("неизвестное устройство") ||
                   n.Contains("unknown device") ||
                   n.Contains("сетевой контроллер") ||
                   n.Contains("network controller") ||
                   n.Contains("ethernet-контроллер") ||
                   n.Contains("ethernet controller") ||
                   n.Contains("pci simple communications") ||
                   n.Contains("pci-контроллер") ||
                   n.Contains("sm контроллер шины") ||
                   n.Contains("sm bus controller") ||
                   n.Contains("контроллер шифрования") ||
                   n.Contains("pci encryption") ||
                   n.Contains("pci data acquisition") ||
                   n.Contains("базовый видеоадаптер") ||
                   n.Contains("microsoft basic display");
        }
    }
}
