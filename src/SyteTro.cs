using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SyteTro
{
    /// <summary>
    /// Запись об одном PnP-устройстве: Device ID, статус, код ошибки, класс, производитель,
    /// версия драйвера и дата.
    /// </summary>
    public class DeviceEntry
    {
        public string DeviceId { get; set; }            // PCI\VEN_8086&DEV_7520&SUBSYS_...
        public string Name { get; set; }                // Имя устройства
        public string Category { get; set; }            // Локализованное имя категории (Сеть/Видео/и т.п.)
        public string CategoryCode { get; set; }        // Код категории (NET/GPU/USB/и т.п.)
        public string Manufacturer { get; set; }        // Производитель устройства
        public string DriverProvider { get; set; }      // Поставщик драйвера
        public string DriverVersion { get; set; }       // Версия драйвера
        public string DriverDate { get; set; }          // Дата драйвера
        public string InfName { get; set; }             // Имя INF-файла
        public bool IsSigned { get; set; }              // Подписан
        public int ErrorCode { get; set; }              // Код ошибки диспетчера устройств
        public string StatusText { get; set; }          // Человекочитаемый статус
        public DeviceHealthStatus Health { get; set; }  // Здоров/Отключено/Проблема/Аппаратный сбой
        public List<string> HardwareIds { get; set; }   // Все HardwareID
        public string PrimaryHardwareId { get; set; }   // Первый HardwareID (для сопоставления)
        public string VendorDownloadUrl { get; set; }   // Подсказка с сайта вендора
        public string VendorHint { get; set; }          // Где искать драйвер
        public string OfflineInfMatchPath { get; set; } // Путь к найденному в WiFi_Drivers/локальной базе INF
        public string CatalogUpdateTitle { get; set; }  // Название обновления в Каталоге
        public string CatalogUpdateId { get; set; }     // GUID обновления Каталога
        public string CatalogDownloadUrl { get; set; }  // Прямая ссылка на CAB

        public CatalogDriverItem AvailableUpdate { get; set; } // Объект обновления из Microsoft Update Catalog
        public string AvailableVersion { get; set; } // Доступная версия драйвера (напр. 10.29.0.3549)
        public string AvailableDate { get; set; }    // Дата обновления (напр. 2023-11-08)
        public string AvailableSizeText { get; set; } // Размер (напр. 245.3 MB)
        public int MatchConfidence { get; set; }     // Оценка точности совпадения
        public string MatchTierLabel { get; set; }   // Уровень совпадения
        public bool IsSelected { get; set; }         // Для множественной установки (Select All)

        /// <summary>
        /// HardwareIds is never null on a new entry, so callers can add to it without a check.
        /// </summary>
        public DeviceEntry() { HardwareIds = new List<string>(); }
    }

    /// <summary>
    /// Карточка с прямой ссылкой на страницу поддержки/драйверов OEM-производителя.
    /// </summary>
    public class VendorDriverCard
    {
        public string Vendor { get; set; }          // ASUS / GIGABYTE / HP / Lenovo / Dell / Acer / MSI / Generic
        public string DeviceName { get; set; }      // Имя устройства
        public string CurrentVersion { get; set; }  // Текущая версия драйвера
        public string ActionTitle { get; set; }     // Текст кнопки действия
        public string OfficialUrl { get; set; }     // Прямая ссылка на страницу вендора
        public string Badge { get; set; }           // "ASUS"
    }


    /// <summary>
    /// Системные данные компьютера (Паспорт ПК).
    /// </summary>
    public class SystemPassport
    {
        public string ComputerName { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string BaseBoardVendor { get; set; }
        public string BaseBoardProduct { get; set; }
        public string BiosVersion { get; set; }
        public string CpuName { get; set; }
        public int CpuCores { get; set; }
        public double RamTotalGb { get; set; }
        public string OsCaption { get; set; }
        public string OsBuild { get; set; }
        public string OsArch { get; set; }
        public List<string> Gpus { get; set; }
        public List<string> Disks { get; set; }
        public List<string> NetworkAdapters { get; set; }
        public string HardwareFingerprint { get; set; }

        /// <summary>
        /// Совместимость с Windows 11 (Secure Boot + TPM 2.0).
        /// </summary>
        public string SecureBootStatus { get; set; }
        public string TpmStatus { get; set; }

        /// <summary>
        /// Здоровье ОС и ресурсы (Аптайм, Диск C:, RAM Load).
        /// </summary>
        public string UptimeText { get; set; }
        public double SystemDriveFreeGb { get; set; }
        public double SystemDriveTotalGb { get; set; }
        public int MemoryLoadPercent { get; set; }

        /// <summary>
        /// The lists start empty rather than null, so a passport that is only partly filled can
        /// still be read safely.
        /// </summary>
        public SystemPassport()
        {
            Gpus = new List<string>();
            Disks = new List<string>();
            NetworkAdapters = new List<string>();
        }

        /// <summary>
        /// Builds a folder name from the maker, model and board, made safe for the file system and
        /// followed by a local time stamp in "_yyyyMMdd_HHmm" form. For example, "ASUS", null and
        /// "PRIME B450" give "ASUS_PRIME_B450_" plus the stamp.
        /// </summary>
        public string BuildSafeFolderSlug()
        {
            string baseStr = (Manufacturer ?? "") + "_" + (Model ?? "") + "_" + (BaseBoardProduct ?? "");
            // With some parts null or empty, the joining underscores sit at the ends. Trimming
            // them lets an all-empty name count as blank in the check below.
            baseStr = baseStr.Trim('_');
            // A blank name, or one holding the "To Be Filled" placeholder text that some firmware
            // reports, is replaced by board vendor plus board product. The fallbacks are "PC" for
            // the vendor, then the computer name, then "Client".
            if (string.IsNullOrWhiteSpace(baseStr) || baseStr.IndexOf("To Be Filled", StringComparison.OrdinalIgnoreCase) >= 0)
                baseStr = (BaseBoardVendor ?? "PC") + "_" + (BaseBoardProduct ?? ComputerName ?? "Client");
            baseStr = baseStr.Trim('_');
            var invalidChars = Path.GetInvalidFileNameChars();
            // Every character Windows forbids in a file name becomes an underscore, so the result
            // can be used directly as one path segment.
            foreach (char c in invalidChars) baseStr = baseStr.Replace(c, '_');
            baseStr = baseStr.Replace(' ', '_').Replace("__", "_");
            // The name is capped at 42 characters before the stamp is added. The trim after the
            // cut can make it shorter still, so the whole result stays at or below 56 characters.
            if (baseStr.Length > 42) baseStr = baseStr.Substring(0, 42);
            return baseStr.Trim('_') + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
        }
    }

    /// <summary>
    /// Одиночная запись резервной копии для UI-списка.
    /// </summary>
    public class BackupRecord
    {
        public string FolderName { get; set; }
        public string FolderPath { get; set; }
        public string CreatedAt { get; set; }
        public string ComputerName { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string BaseBoardProduct { get; set; }
        public string OsCaption { get; set; }
        public string HardwareFingerprint { get; set; }
        public int InfCount { get; set; }
        public long TotalBytes { get; set; }
        public bool HasWifiProfiles { get; set; }
        public int WifiProfileCount { get; set; }
        public bool MatchesCurrentPc { get; set; }
    }

    /// <summary>
    /// INF-файл, найденный автономным сопоставлением.
    /// </summary>
    public class OfflineInfEntry
    {
        public string InfPath { get; set; }
        public string FileName { get; set; }
        public string Provider { get; set; }
        public string DriverVer { get; set; }
        public string ClassName { get; set; }
        public List<string> MatchedIds { get; set; }

        /// <summary>
        /// MatchedIds starts empty, so matches can be added straight away.
        /// </summary>
        public OfflineInfEntry() { MatchedIds = new List<string>(); }
    }

    /// <summary>
    /// Одиночный найденный драйвер в Microsoft Update Catalog.
    /// </summary>
    public class CatalogDriverItem
    {
        public string UpdateId { get; set; }
        public string Title { get; set; }
        public string Products { get; set; }
        public string Classification { get; set; }
        public string LastUpdated { get; set; }
        public string Version { get; set; }
        public string SizeText { get; set; }
        public string HardwareIdQuery { get; set; }
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Результат поиска обновлений драйверов через Windows Update Agent.
    /// </summary>
    public class WuaDriverUpdate
    {
        public string Title { get; set; }
        public string DriverClass { get; set; }
        public string DriverManufacturer { get; set; }
        public string DriverModel { get; set; }
        public string DriverVerDate { get; set; }
        public long MaxDownloadSize { get; set; }
        public string UpdateId { get; set; }
        public bool IsDownloaded { get; set; }
    }

    /// <summary>
    /// Пакет среды выполнения (runtime) для загрузки и тихой установки.
    /// </summary>
    public class RuntimePackage
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string DownloadUrl { get; set; }
        public string SilentArgs { get; set; }
        public string SizeHint { get; set; }
        public bool IsCached { get; set; }
        public bool IsInstalled { get; set; }
        public string CachePath { get; set; }
    }

    /// <summary>
    /// Структура одного VPN-узла из ссылки подписки.
    /// </summary>
    public class VpnServerNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Protocol { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public string Country { get; set; }
        public string RawUri { get; set; }
        public int PingMs { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public VpnServerNode()
        {
            // Parameter keys match without regard to case, so "SNI" and "sni" name the same entry.
            Params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // -1 means the node has not been measured yet. Any value of 0 or more is a real ping
            // in milliseconds.
            PingMs = -1;
        }
    }

    /// <summary>
    /// Профиль Мастера AURA.
    /// Сохраняется в MasterProfile.json.
    /// </summary>
    public class MasterProfile
    {
        public string MasterName { get; set; }
        public string PartnerRefCode { get; set; }
        public string AuraSubscriptionUrl { get; set; }
        public string SelectedNodeUri { get; set; }
        public string VpnMode { get; set; } // "proxy" или "tun"
        public string VpnRouting { get; set; } // "global", "direct", "smart"
        public string VpnCongestion { get; set; } // "turbo", "stable", "compatible"
        public bool AutoRestorePoint { get; set; }
        public bool AutoBackupBeforeUpdate { get; set; }
        public bool AutoRebootAfterUpdate { get; set; }
        public bool TransactionalAutoRollback { get; set; }
        public bool AutoGpnFailover { get; set; }
        public bool CacheDownloads { get; set; }
        public List<string> SavedNodes { get; set; }
        public List<string> IgnoredDeviceIds { get; set; }

        /// <summary>
        /// These are also the values Load falls back to when the file is missing, unreadable or has
        /// blank fields.
        /// </summary>
        public MasterProfile()
        {
            MasterName = "Мастер AURA";
            PartnerRefCode = "master";
            AuraSubscriptionUrl = "";
            SelectedNodeUri = "";
            VpnMode = "proxy";
            VpnRouting = "smart";
            VpnCongestion = "turbo";
            AutoRestorePoint = true;
            AutoBackupBeforeUpdate = false;
            AutoRebootAfterUpdate = false;
            TransactionalAutoRollback = true;
            AutoGpnFailover = true;
            CacheDownloads = true;
            SavedNodes = new List<string>();
            IgnoredDeviceIds = new List<string>();
        }

        public static string ProfilePath(string rootDir)
        {
            return Path.Combine(rootDir, "MasterProfile.json");
        }

        public static MasterProfile Load(string rootDir)
        {
            string path = ProfilePath(rootDir);
            // On first run the default profile is written to disk at once, so the file exists
            // after Load. If that write fails, the defaults are still returned.
            if (!File.Exists(path))
            {
                var p = new MasterProfile();
                p.Save(rootDir);
                return p;
            }
            try
            {
                string json = File.ReadAllText(path);
                var serializer = new JavaScriptSerializer();
                var p = serializer.Deserialize<MasterProfile>(json);
                // The deserializer can return null, for example for a file that holds just "null".
                // Falling back to defaults keeps callers from ever getting a null profile.
                if (p == null) p = new MasterProfile();
                // A file that sets a list to null would otherwise leave it null. Callers can rely
                // on both lists being non-null after Load.
                if (p.SavedNodes == null) p.SavedNodes = new List<string>();
                if (p.IgnoredDeviceIds == null) p.IgnoredDeviceIds = new List<string>();
                // Сброс старых конфигураций, ссылавшихся на прежний сервер подписки
                if (!string.IsNullOrWhiteSpace(p.AuraSubscriptionUrl) && p.AuraSubscriptionUrl.IndexOf("zovue.", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    p.AuraSubscriptionUrl = "";
                    p.SavedNodes.Clear();
                    p.SelectedNodeUri = "";
                }
                // Keys missing from the file keep the constructor defaults. Explicit empty or
                // whitespace values are put back to the same defaults here.
                if (string.IsNullOrWhiteSpace(p.VpnMode)) p.VpnMode = "proxy";
                if (string.IsNullOrWhiteSpace(p.VpnRouting)) p.VpnRouting = "smart";
                if (string.IsNullOrWhiteSpace(p.VpnCongestion)) p.VpnCongestion = "turbo";
                if (string.IsNullOrWhiteSpace(p.PartnerRefCode)) p.PartnerRefCode = "master";
                return p;
            }
            catch
            {
                // A read or parse failure returns defaults without touching the file. The damaged
                // file stays until the next Save overwrites it.
                return new MasterProfile();
            }
        }

        public void Save(string rootDir)
        {
            // Failures to create the folder or write the file are swallowed. Save never throws,
            // and the caller cannot tell whether the profile was stored.
            try
            {
                if (!Directory.Exists(rootDir))
                    Directory.CreateDirectory(rootDir);
                string path = ProfilePath(rootDir);
                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(this);
                File.WriteAllText(path, json);
            }
            catch { }
        }
    }

    /// <summary>
    /// Описание папки с Wi-Fi драйверами (подпапка внутри WiFi_Drivers).
    /// Каждая папка — отдельный OEM-пакет.
    /// </summary>
    public class WifiPackFolderInfo
    {
        public string FolderName { get; set; }
        public string FolderPath { get; set; }   // Полный путь к папке
        public int InfCount { get; set; }        // Сколько INF-файлов в папке
        public int HwidCount { get; set; }       // Сколько HardwareID суммарно
        public double SizeMb { get; set; }       // Размер папки в МБ
    }

    /// <summary>
    /// Описание серверного пакета драйверов.
    /// Один пакет = один ZIP с INF-файлами.
    /// </summary>
    public class ServerDriverPackOffer
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }          // Прямая ссылка на .zip на сервере
        public long SizeBytes { get; set; }      // 0 если неизвестно
        public string Sha256 { get; set; }       // Опционально — проверка целостности
        public int PacksCount { get; set; }      // Сколько INF-пакетов в ZIP (для справки)
        public bool Recommended { get; set; }    // Помечен сервером как «избранный»

        public ServerDriverPackOffer() { }
    }

    /// <summary>
    /// Итог пакетного обновления драйверов.
    /// </summary>
    public class UpdateAllSummary
    {
        public int CandidatesCount { get; set; }
        public int InstalledCount { get; set; }
        public int WuaInstalledCount { get; set; }
        public int FailedCount { get; set; }
        public string Message { get; set; }

        public UpdateAllSummary() { }
    }

    /// <summary>
    /// Итог аудита Windows DriverStore (pnputil /enum-drivers): сторонние пакеты oemNN.inf и их
    /// устаревшие дубликаты (старшие версии того же исходного INF того же поставщика остаются).
    /// </summary>
    public class DriverStoreAudit
    {
        public int TotalThirdPartyPackages { get; set; }      // Сколько пакетов oemNN.inf в хранилище
        public int ObsoleteDuplicateCount { get; set; }       // Сколько из них — устаревшие дубликаты
        public double ReclaimableMb { get; set; }             // Размер их папок в FileRepository, МБ
        public List<string> ObsoletePublishedNames { get; set; } // oemNN.inf устаревших дубликатов

        public DriverStoreAudit() { ObsoletePublishedNames = new List<string>(); }
    }

    /// <summary>
    /// Пути, определяемые относительно расположения самого .exe.
    /// </summary>
    public static class PortablePaths
    {
        /// <summary>
        /// Fixed version string kept in code, not read from the assembly.
        /// </summary>
        public const string AppVersion = "3.0.0";

        public static string AppDir { get; private set; }
        public static string RootDir { get; private set; }      // =AppDir при успешной записи, иначе ProgramData
        public static string AuraGpnDir { get; private set; }
        public static string SingBoxExe { get; private set; }
        public static string AuraGen3Exe { get; private set; }
        public static string WiFiDriversDir { get; private set; }
        public static string BackupsDir { get; private set; }
        public static string CacheDriversDir { get; private set; }
        public static string CacheRuntimesDir { get; private set; }
        public static string LogsDir { get; private set; }
        public static string ReportsDir { get; private set; }

        /// <summary>
        /// Writability is tested by really creating and deleting a file, which also catches folders
        /// that are blocked by permissions. A folder that does not exist counts as not writable.
        /// </summary>
        private static bool IsDirectoryWritable(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return false;
                // A random suffix keeps two running instances from writing the same probe file.
                string probe = Path.Combine(dir, ".aura_write_probe_" + Guid.NewGuid().ToString("N").Substring(0, 6));
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Initialize()
        {
            // BaseDirectory normally ends with a separator. Trimming it gives a bare folder path,
            // so later Combine calls and comparisons stay consistent.
            AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            bool writable = IsDirectoryWritable(AppDir);

            // When the exe folder cannot be written, all working data moves to a shared "AURA
            // DriverMaster" folder under the common application data folder.
            RootDir = writable ? AppDir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AURA DriverMaster");

            string newGpn = Path.Combine(AppDir, "AuraGPN");
            string legacyGpn = Path.Combine(AppDir, "MelsaZa");
            // Prefers "AuraGPN", and uses "MelsaZa" only when that is the one present. If neither
            // exists, the path still points at "AuraGPN" even though it is missing.
            AuraGpnDir = Directory.Exists(newGpn) ? newGpn : (Directory.Exists(legacyGpn) ? legacyGpn : newGpn);

            string newCorePath = Path.Combine(newGpn, "core", "sing-box.exe");
            string legacyCorePath = Path.Combine(legacyGpn, "core", "sing-box.exe");
            // Checked on its own, apart from AuraGpnDir, so the executable can be found in the
            // legacy folder even when AuraGpnDir resolved to the new one. If neither file exists,
            // the new path is returned.
            SingBoxExe = File.Exists(newCorePath) ? newCorePath : (File.Exists(legacyCorePath) ? legacyCorePath : newCorePath);
            // Only the new location is used, with no existence check, so this path may not exist.
            AuraGen3Exe = Path.Combine(newGpn, "AuraGen3.exe");

            string appWifiDir = Path.Combine(AppDir, "WiFi_Drivers");
            // The driver folder stays beside the exe when the exe folder is writable, or when that
            // folder already exists even on read-only media, so shipped packs are still found.
            // Otherwise it goes under RootDir.
            WiFiDriversDir = writable || Directory.Exists(appWifiDir) ? appWifiDir : Path.Combine(RootDir, "WiFi_Drivers");
            BackupsDir = Path.Combine(RootDir, "Backups");
            CacheDriversDir = Path.Combine(RootDir, "Cache", "Drivers");
            CacheRuntimesDir = Path.Combine(RootDir, "Cache", "Runtimes");
            LogsDir = Path.Combine(RootDir, "Cache", "Logs");
            ReportsDir = Path.Combine(RootDir, "Reports");

            // RootDir comes first so that later entries have a parent in place. Each creation
            // failure is swallowed on its own, so any of these paths may still be missing after
            // Initialize.
            string[] needed = { RootDir, WiFiDriversDir, BackupsDir, CacheDriversDir, CacheRuntimesDir, LogsDir, ReportsDir };
            foreach (string dir in needed)
            {
                try
                {
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Результат сопоставления Device ID с офлайн-базой производителей.
    /// </summary>
    public class HardwareIdLookupResult
    {
        public string VendorName { get; set; }
        public string DeviceName { get; set; }
        public string CategoryCode { get; set; }
        public bool IsExactDevice { get; set; }
    }
}
