/*
 * Keeps a fixed catalogue of runtime installers, detects whether each one is already installed and
 * whether its installer is already in the local cache, downloads missing installers and runs them
 * silently. GetPackages builds the list and at once calls RefreshStatus, which sets CachePath,
 * IsCached and IsInstalled on every entry. Those fields must be set before the download and
 * install methods run: both read CachePath, and InstallPackageAsync uses IsCached to decide
 * whether to download first. Installation hands process launching to DriverEngine.RunProcess on a
 * thread-pool thread. Progress and log text are reported through optional callbacks that may be
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SyteTro
{
    public static class RuntimeManager
    {
        /// <summary>
        /// Builds a new list on every call and refreshes its status before returning it. The Id
        /// values are the keys that RefreshStatus matches on, so an entry whose Id is not in that
        /// chain never has IsInstalled assigned.
        /// </summary>
        public static List<RuntimePackage> GetPackages()
        {
            var list = new List<RuntimePackage>
            {
                new RuntimePackage
                {
                    // Id must match one of the literal strings tested in RefreshStatus. FileName
                    // also names the cached file in the runtimes cache directory, so two entries
                    // with the same FileName would share one cache file.
                    Id = "vc_x64",
                    Name = "Visual C++ 2015–2022 Redistributable (x64)",
                    Category = "Системные библиотеки",
                    Description = "Базовые DLL для 64-битных приложений и игр (Microsoft).",
                    FileName = "VC_redist.x64.exe",
                    DownloadUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe",
                    SilentArgs = "/install /quiet /norestart",
                    SizeHint = "~24 МБ",
                },
                new RuntimePackage
                {
                    Id = "vc_x86",
                    Name = "Visual C++ 2015–2022 Redistributable (x86)",
                    Category = "Системные библиотеки",
                    Description = "32-битные библиотеки VC++ для программ и лаунчеров.",
                    FileName = "VC_redist.x86.exe",
                    DownloadUrl = "https://aka.ms/vs/17/release/vc_redist.x86.exe",
                    SilentArgs = "/install /quiet /norestart",
                    SizeHint = "~13 МБ",
                },
                new RuntimePackage
                {
                    Id = "dotnet10_x64",
                    Name = ".NET 10.0 Desktop Runtime (x64)",
                    Category = "Платформа Windows",
                    Description = "Современная среда выполнения .NET 10 для ПО 2025–2026.",
                    FileName = "windowsdesktop-runtime-10-x64.exe",
                    DownloadUrl = "https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe",
                    SilentArgs = "/install /quiet /norestart",
                    SizeHint = "~57 МБ",
                },
                new RuntimePackage
                {
                    Id = "dotnet8_x64",
                    Name = ".NET 8.0 Desktop Runtime (LTS x64)",
                    Category = "Платформа Windows",
                    Description = "Среда выполнения LTS для приложений Windows.",
                    FileName = "windowsdesktop-runtime-8-x64.exe",
                    DownloadUrl = "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe",
                    SilentArgs = "/install /quiet /norestart",
                    SizeHint = "~56 МБ",
                },
                new RuntimePackage
                {
                    Id = "webview2_x64",
                    Name = "Microsoft Edge WebView2 Runtime",
                    Category = "Платформа Windows",
                    Description = "Встроенный веб-движок для PROMETEY и современных приложений.",
                    FileName = "MicrosoftEdgeWebview2Setup.exe",
                    DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    SilentArgs = "/silent /install",
                    SizeHint = "~1.8 МБ (веб)",
                },
                new RuntimePackage
                {
                    Id = "dx_web",
                    Name = "DirectX End-User Runtime (DX9 / DX10 / DX11)",
                    Category = "Графические библиотеки",
                    Description = "Недостающие d3dx9/xinput/xaudio DLL для графики и игр.",
                    FileName = "dxwebsetup.exe",
                    DownloadUrl = "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe",
                    SilentArgs = "/Q",
                    SizeHint = "~0.3 МБ (веб)",
                },
                new RuntimePackage
                {
                    Id = "vulkan_rt",
                    Name = "Vulkan Runtime 1.4 (LunarG Official)",
                    Category = "Графические библиотеки",
                    Description = "Официальный загрузчик Vulkan API для ускорения графики.",
                    FileName = "VulkanRT-1.4.309.0-Installer.exe",
                    DownloadUrl = "https://sdk.lunarg.com/sdk/download/1.4.309.0/windows/VulkanRT-1.4.309.0-Installer.exe",
                    SilentArgs = "/S",
                    SizeHint = "~20 МБ",
                },
                new RuntimePackage
                {
                    Id = "7zip_x64",
                    Name = "7-Zip (x64) — архиватор",
                    Category = "Базовый софт",
                    Description = "Быстрый архиватор ZIP/RAR/7z/CAB.",
                    FileName = "7z2409-x64.exe",
                    DownloadUrl = "https://www.7-zip.org/a/7z2409-x64.exe",
                    SilentArgs = "/S",
                    SizeHint = "~1.6 МБ",
                },
            };

            // Status is filled in here so callers can show installed and cached state without
            // making a separate call.
            RefreshStatus(list);
            return list;
        }

        /// <summary>
        /// Each probe runs once before the loop rather than once per package, so a refresh costs
        /// one set of registry and file checks whatever the list length. A partial list is fine,
        /// and an entry with an unrecognised Id only gets its cache fields updated.
        /// </summary>
        public static void RefreshStatus(List<RuntimePackage> packages)
        {
            // The x64 runtime counts as present if the key reports Installed = 1 in either the
            // 64-bit or the 32-bit registry view.
            bool vcX64 = CheckRegKeyView(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", RegistryView.Registry64)
                      || CheckRegKeyView(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", RegistryView.Registry32);
            // For x86 the 32-bit view is tried first, then the WOW6432Node path read through the
            // 64-bit view.
            bool vcX86 = CheckRegKeyView(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86", RegistryView.Registry32)
                      || CheckRegKeyView(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86", RegistryView.Registry64);
            // DirectX is judged only by whether this one DLL exists in the system folder.
            bool dx = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "d3dx9_43.dll"));
            string dnFolder = @"C:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App";
            // Any subfolder whose name starts with the major version, such as 8.0.11, counts as
            // that runtime being installed. Directory.Exists is checked first because
            // GetDirectories throws on a missing folder.
            bool dn8 = Directory.Exists(dnFolder) && Directory.GetDirectories(dnFolder, "8.*").Length > 0;
            bool dn10 = Directory.Exists(dnFolder) && Directory.GetDirectories(dnFolder, "10.*").Length > 0;
            bool wv2 = CheckWebView2Installed();
            bool vulkan = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "vulkan-1.dll"));
            // 7-Zip counts as installed if its executable is in either Program Files location.
            bool zip = File.Exists(@"C:\Program Files\7-Zip\7z.exe") || File.Exists(@"C:\Program Files (x86)\7-Zip\7z.exe");

            foreach (var p in packages)
            {
                // CachePath is recomputed on every refresh, so it always follows the current cache
                // directory.
                p.CachePath = Path.Combine(PortablePaths.CacheRuntimesDir, p.FileName);
                // A file of 10000 bytes or less is treated as not cached, so an empty or truncated
                // leftover leads to a fresh download instead of being run.
                p.IsCached = File.Exists(p.CachePath) && new FileInfo(p.CachePath).Length > 10000;

                if (p.Id == "vc_x64") p.IsInstalled = vcX64;
                else if (p.Id == "vc_x86") p.IsInstalled = vcX86;
                else if (p.Id == "dx_web") p.IsInstalled = dx;
                else if (p.Id == "dotnet8_x64") p.IsInstalled = dn8;
                else if (p.Id == "dotnet10_x64") p.IsInstalled = dn10;
                else if (p.Id == "webview2_x64") p.IsInstalled = wv2;
                else if (p.Id == "vulkan_rt") p.IsInstalled = vulkan;
                else if (p.Id == "7zip_x64") p.IsInstalled = zip;
            }
        }

        /// <summary>
        /// Tries both the WOW6432Node path and the native path of the same client key. For each
        /// path it checks the machine-wide 64-bit view, then the 32-bit view, then the current-user
        /// hive, and returns true on the first hit.
        /// </summary>
        private static bool CheckWebView2Installed()
        {
            string[] roots =
            {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            };
            foreach (string r in roots)
            {
                if (CheckRegPvNonEmpty(RegistryHive.LocalMachine, r, RegistryView.Registry64)) return true;
                if (CheckRegPvNonEmpty(RegistryHive.LocalMachine, r, RegistryView.Registry32)) return true;
                if (CheckRegPvNonEmpty(RegistryHive.CurrentUser, r, RegistryView.Registry64)) return true;
            }
            return false;
        }

        /// <summary>
        /// A key counts only when its pv value is non-empty after trimming and is not 0.0.0.0. A
        /// missing key, a missing value or any registry exception gives false.
        /// </summary>
        private static bool CheckRegPvNonEmpty(RegistryHive hive, string subKey, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey k = baseKey.OpenSubKey(subKey))
                {
                    if (k == null) return false;
                    // A missing value becomes an empty string, so the check below rejects it
                    // instead of throwing.
                    string v = Convert.ToString(k.GetValue("pv") ?? "").Trim();
                    return !string.IsNullOrEmpty(v) && v != "0.0.0.0";
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the Installed value under HKLM in the given view. Only a value that converts to
        /// exactly 1 counts. Any error, including a value that cannot convert to an integer,
        /// returns false.
        /// </summary>
        private static bool CheckRegKeyView(string subKey, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey k = baseKey.OpenSubKey(subKey))
                {
                    if (k == null) return false;
                    object v = k.GetValue("Installed");
                    return v != null && Convert.ToInt32(v) == 1;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Streams the response straight to disk instead of buffering it in memory. The body is
        /// written to CachePath plus .part and renamed only after it has been fully read, so an
        /// interrupted transfer never leaves a file at CachePath. A leftover .part file is
        /// truncated by FileMode.Create on the next attempt. Any exception is logged and returned
        /// as false.
        /// </summary>
        public static async Task<bool> DownloadToCacheAsync(RuntimePackage pkg, HttpClient http, Action<long, long, double> onProgress, Action<string> onLog)
        {
            if (pkg == null) return false;
            try
            {
                if (!Directory.Exists(PortablePaths.CacheRuntimesDir))
                    Directory.CreateDirectory(PortablePaths.CacheRuntimesDir);
                string tmp = pkg.CachePath + ".part";
                if (onLog != null) onLog("Загрузка: " + pkg.Name + "...");
                using (var req = new HttpRequestMessage(HttpMethod.Get, pkg.DownloadUrl))
                using (HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws here and ends in the catch block, which returns
                    // false.
                    resp.EnsureSuccessStatusCode();
                    // Zero when the server sends no length, and progress then reports a total of
                    // 0.
                    long total = resp.Content.Headers.ContentLength ?? 0L;
                    using (Stream inStream = await resp.Content.ReadAsStreamAsync())
                    using (var outStream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
                    {
                        byte[] buf = new byte[128 * 1024];
                        long read = 0L;
                        long lastRead = 0L;
                        DateTime lastUi = DateTime.UtcNow;
                        int n;
                        while ((n = await inStream.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await outStream.WriteAsync(buf, 0, n);
                            read += n;
                            lastRead += n;
                            double elapsed = (DateTime.UtcNow - lastUi).TotalSeconds;
                            // Progress is throttled to about four reports a second, plus one when
                            // the byte count reaches a known total. Speed is the bytes since the
                            // last report divided by the time since then, in MiB per second: for
                            // example, 1048576 bytes over 0.5 seconds gives 2.0.
                            if (elapsed >= 0.25 || (total > 0 && read >= total))
                            {
                                double speed = elapsed > 0 ? (lastRead / 1048576.0) / elapsed : 0.0;
                                if (onProgress != null) onProgress(read, total, speed);
                                lastRead = 0L;
                                lastUi = DateTime.UtcNow;
                            }
                        }
                    }
                }
                // Any older cached copy is deleted first because File.Move does not overwrite an
                // existing target.
                if (File.Exists(pkg.CachePath)) File.Delete(pkg.CachePath);
                File.Move(tmp, pkg.CachePath);
                pkg.IsCached = true;
                long sz = new FileInfo(pkg.CachePath).Length;
                // The size is shown in MiB with one decimal; for example, 25165824 bytes is logged
                // as 24.0.
                if (onLog != null) onLog(string.Format("Загружено ({0:0.0} МБ): {1}", sz / 1048576.0, pkg.FileName));
                return true;
            }
            catch (Exception ex)
            {
                if (onLog != null) onLog("Ошибка загрузки " + pkg.Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Overload without progress reporting, which forwards null as onProgress.
        /// </summary>
        public static Task<CommandResult> InstallPackageAsync(RuntimePackage pkg, HttpClient http, Action<string> onLog)
        {
            return InstallPackageAsync(pkg, http, null, onLog);
        }

        /// <summary>
        /// Downloads first only when IsCached is false; otherwise it runs whatever file is at
        /// CachePath. A failed download returns ExitCode -1 without running anything, and the
        /// download's own error has already gone to onLog.
        /// </summary>
        public static async Task<CommandResult> InstallPackageAsync(RuntimePackage pkg, HttpClient http, Action<long, long, double> onProgress, Action<string> onLog)
        {
            if (pkg == null) return new CommandResult { ExitCode = -1, Output = "Пакет не выбран." };
            if (!pkg.IsCached)
            {
                bool ok = await DownloadToCacheAsync(pkg, http, onProgress, onLog);
                if (!ok) return new CommandResult { ExitCode = -1, Output = "Не удалось скачать пакет (проверьте интернет или ускоритель GPN)." };
            }
            if (onLog != null) onLog("Установка: " + pkg.Name + "...");
            // The installer runs inside Task.Run so the blocking process call stays off the
            // caller's thread. As a result, onLog may be called from a thread-pool thread.
            return await Task.Run(delegate
            {
                // Runs the cached file with the package's silent arguments. The Success and
                // ExitCode of the returned result decide which log line is written.
                CommandResult r = DriverEngine.RunProcess(pkg.CachePath, pkg.SilentArgs, false, onLog);
                if (onLog != null) onLog(r.Success ? "Установлено: " + pkg.Name : "Код возврата " + r.ExitCode + ": " + pkg.Name);
                return r;
            });
        }
    }
}
