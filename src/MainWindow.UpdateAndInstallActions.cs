/*
 * Wires the window's buttons for batch driver updates, power-plan switching, runtime-library
 * installs, server driver-pack downloads and offline Wi-Fi/LAN driver installs. Each handler
 * returns at once while `_isBusyNow` is set, then raises the busy state with a status message,
 * awaits the engine call, refreshes the matching UI and shows a result banner. Network work goes
 * through HTTP clients from `_vpn.CreateHttpClient`, and download progress and log lines flow back
 * through `ReportTransferProgress` and `AppendLog`.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace SyteTro
{
    public partial class MainWindow
    {
        private async void BtnQuickUpdateAll_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusyNow) return;
            // Without an earlier scan there is no passport or device list to update, so a full
            // scan runs first.
            if (_scan == null) await RunFullScanAsync(true, false);

            // The backup is taken before the update request is built, so it captures the drivers
            // as they are before any change.
            if (_profile.AutoBackupBeforeUpdate)
            {
                SetBusy(true, "Авто-бэкап драйверов перед пакетным обновлением...");
                await DriverEngine.CreateDriverBackupAsync(_scan.Passport, false, AppendLog);
                RefreshBackupsUi();
            }

            SetBusy(true, "Пакетное обновление выбранных драйверов...");
            UpdateAllSummary summary;
            using (var client = _vpn.CreateHttpClient(300))
            {
                // The engine gets a new scan result with the same passport and only the devices
                // not marked as ignored, so ignored devices are left out of the batch.
                summary = await DriverEngine.UpdateAllDriversAsync(
                    new HardwareScanResult { Passport = _scan.Passport, Devices = _scan.Devices.Where(d => !IsDeviceIgnored(d)).ToList() },
                    _wifiInfs,
                    client,
                    _profile.AutoRestorePoint,
                    ReportTransferProgress,
                    AppendLog,
                    _profile.TransactionalAutoRollback);
            }

            // A rescan after the update makes the device list and versions show what is now
            // installed.
            await RunFullScanAsync(true, true);
            // Only the first non-empty line of the summary message goes into the banner.
            string shortMsg = (summary.Message ?? "Готово.").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
            // The banner is marked as an error only when something failed and nothing was
            // installed, so a partial success is not shown as a failure.
            ShowResultBanner(shortMsg, summary.FailedCount > 0 && summary.InstalledCount == 0);

            if (_profile.AutoRebootAfterUpdate && summary.InstalledCount > 0)
            {
                var msg = summary.Message ?? "";
                // A reboot is offered only when the message contains the stem meaning "reboot",
                // matched without regard to case, and the user must confirm it. The restart itself
                // runs after a five-second delay.
                bool needReboot = msg.IndexOf("перезагруз", StringComparison.OrdinalIgnoreCase) >= 0;
                if (needReboot && MessageBox.Show("Обновление завершено. Выполнить перезагрузку ПК сейчас?", "AURA DriverMaster", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo { FileName = "shutdown.exe", Arguments = "/r /t 5", CreateNoWindow = true, UseShellExecute = false });
            }
        }

        private async void BtnPowerPlanToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusyNow) return;
            // The button toggles: if the high-performance plan is active, the balanced plan is
            // restored, otherwise high performance is turned on.
            bool wantHigh = !DriverEngine.IsHighPerformancePowerPlanActive();
            SetBusy(true, wantHigh ? "Активация схемы «Высокая производительность»..." : "Возврат схемы «Сбалансированная»...");
            var result = await DriverEngine.SetPowerPlanAsync(wantHigh, AppendLog);
            RefreshPowerPlanUi();
            SetBusy(false);
            ShowResultBanner(result.Success
                ? (wantHigh ? "Режим «Высокая производительность» активирован." : "Возвращена схема «Сбалансированная».")
                : "Схема питания не переключена (возможно, ограничено Modern Standby).", !result.Success);
        }

        private async void BtnInstallAllRuntimes_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusyNow) return;
            // Only packages not yet installed are queued, and they are installed one after another
            // on a shared client.
            var missing = _runtimes.Where(x => !x.IsInstalled).ToList();
            if (missing.Count == 0) { ShowResultBanner("Все 8 базовых библиотек уже установлены.", false); return; }
            SetBusy(true, $"Установка недостающих библиотек ({missing.Count})...");
            int installed = 0;
            using (var client = _vpn.CreateHttpClient(180))
            {
                foreach (var pkg in missing)
                {
                    var result = await RuntimeManager.InstallPackageAsync(pkg, client, ReportTransferProgress, AppendLog);
                    // A failed package does not stop the loop. It only leaves the installed count
                    // lower, so the banner may read "3 of 5".
                    if (result.Success) installed++;
                }
            }
            // The package list is read again so the install flags reflect what is on the system
            // now.
            _runtimes = RuntimeManager.GetPackages();
            RenderRuntimesUi();
            SetBusy(false);
            ShowResultBanner($"Библиотеки установлены: {installed} из {missing.Count}.", installed == 0);
        }

        private async void BtnInstallRuntime_Click(object sender, RoutedEventArgs e)
        {
            // The handler needs a Button whose Tag holds a RuntimePackage, and it does nothing
            // while another operation is busy.
            if (sender is not Button b || b.Tag is not RuntimePackage cap || _isBusyNow) return;
            SetBusy(true, $"Установка: {cap.Name}...");
            CommandResult result;
            using (var client = _vpn.CreateHttpClient(180))
                result = await RuntimeManager.InstallPackageAsync(cap, client, ReportTransferProgress, AppendLog);
            _runtimes = RuntimeManager.GetPackages();
            RenderRuntimesUi();
            SetBusy(false);
            ShowResultBanner(result.Success ? $"Установлено: {cap.Name}" : $"Ошибка установки {cap.Name} (код {result.ExitCode})", !result.Success);
        }

        private async System.Threading.Tasks.Task RenderMoscowOffersAsync()
        {
            _mskOffers = await DriverEngine.FetchMoscowDriverPacksAsync(AppendLog);
            _mskPacksPanel.Children.Clear();
            if (_mskOffers.Count == 0)
            {
                _mskPacksPanel.Children.Add(new TextBlock { Text = "Офлайн — используются локальные паки из WiFi_Drivers\\.", Foreground = B(ColTextDim), FontSize = 11 });
                return;
            }
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // At most two offers get buttons. The first goes in column 0 and the second in column
            // 2, with the 10-pixel column 1 as a gap.
            for (int i = 0; i < Math.Min(2, _mskOffers.Count); i++)
            {
                var offer = _mskOffers[i];
                // Bytes become mebibytes: 52,428,800 bytes / 1,048,576 = 50, shown as "50 МБ".
                double mb = offer.SizeBytes / 1048576.0;
                // Only the id "standard" gets the standard label, and any other id is labelled as
                // the maximum tier.
                bool isStandard = offer.Id == "standard";
                string tierName = isStandard ? "Стандартный" : "Максимальный";
                string shortSize = $"{offer.PacksCount} паков · {mb:0} МБ";
                var b = MakeAluminumButton(IcoDownload, $"{tierName} ({shortSize})", 32, 8);
                b.HorizontalAlignment = HorizontalAlignment.Stretch;
                // Each lambda captures the `offer` declared inside that loop pass, so each button
                // downloads its own pack.
                b.Click += async (s, e) => await DownloadMoscowPackAsync(offer);
                Grid.SetColumn(b, i == 0 ? 0 : 2);
                grid.Children.Add(b);
            }
            _mskPacksPanel.Children.Add(grid);
        }

        private async System.Threading.Tasks.Task DownloadMoscowPackAsync(ServerDriverPackOffer offer)
        {
            if (_isBusyNow) return;
            SetBusy(true, $"Загрузка архива {offer.Title} (Москва)...");
            bool ok = await DriverEngine.DownloadAndInstallMoscowPackAsync(offer, ReportTransferProgress, AppendLog);
            SetBusy(false);
            // The Wi-Fi pack view is refreshed whether the download succeeded or not.
            RefreshWifiPackUi();
            ShowResultBanner(ok ? "Архив загружен, проверен SHA-256 и распакован в WiFi_Drivers\\." : "Ошибка загрузки архива с packs.driverhub.example.", !ok);
        }

        private async void BtnOfflineWifi_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusyNow) return;
            if (_wifiInfs.Count == 0)
                ShowResultBanner("Папка WiFi_Drivers пуста — скачайте архив выше.", true);
            else
            {
                SetBusy(true, "Установка сетевых драйверов из WiFi_Drivers...");
                // The file installs run on a worker thread so the window stays responsive, and the
                // rescan waits until they finish.
                await System.Threading.Tasks.Task.Run(InstallOfflineDriverFiles);
                await RunFullScanAsync(false);
                ShowResultBanner("Офлайн-установка Wi-Fi / LAN драйверов завершена.", false);
            }
        }
    }
}
