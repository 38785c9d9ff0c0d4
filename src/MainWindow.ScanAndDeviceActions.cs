/*
 * Handles hardware scans and per-device actions for the main window. Each device tile gets a
 * DeviceTileActions object whose click handlers change selection or the profile's hidden-device
 * list, start an install, update or controller restart, and then refresh the lists. Most actions
 * end in RunFullScanAsync. It scans hardware off the UI thread, matches devices against the
 * offline driver pack, optionally checks online for WHQL updates, and clears the busy state. The
 * single-device update and restart return early while the window is busy, and rely on that rescan
 * to clear the busy state they set.
 */
namespace SyteTro;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Binds one device tile's event handlers to its device and the owning window; both fields must
    /// be set before any handler runs.
    /// </summary>
    private sealed class DeviceTileActions
    {
        public DeviceEntry Device;

        public MainWindow Owner;

        public void TileToggleSelect(object s, System.Windows.RoutedEventArgs e)
        {
            Device.IsSelected = true;
            Owner.UpdateHeroAndLists();
        }

        public void TileToggleDeselect(object s, System.Windows.RoutedEventArgs e)
        {
            Device.IsSelected = false;
            Owner.UpdateHeroAndLists();
        }

        public void TileUnhideDevice(object s, System.Windows.RoutedEventArgs e)
        {
            // Unhiding removes the id, saves the profile right away so the change persists, and
            // then redraws the lists so the device reappears.
            Owner._profile.IgnoredDeviceIds.Remove(Device.DeviceId);
            Owner._profile.Save(PortablePaths.RootDir);
            Owner.UpdateHeroAndLists();
            Owner.ShowResultBanner("Устройство возвращено в список: " + Device.Name, false);
        }

        public void TileCopyHardwareId(object s, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // A clipboard failure is swallowed, so the banner below still reports the ID as
                // copied.
                System.Windows.Clipboard.SetText(Device.PrimaryHardwareId);
            }
            catch
            {
            }

            Owner.ShowResultBanner("Hardware ID скопирован: " + Device.PrimaryHardwareId, false);
        }

        public void TileHideDevice(object s, System.Windows.RoutedEventArgs e)
        {
            // The check keeps the id from being added twice when a device is hidden again.
            if (!Owner._profile.IgnoredDeviceIds.Contains(Device.DeviceId))
            {
                Owner._profile.IgnoredDeviceIds.Add(Device.DeviceId);
            }

            Owner._profile.Save(PortablePaths.RootDir);
            Owner.UpdateHeroAndLists();
            Owner.ShowResultBanner("Устройство скрыто в «Скрытые»: " + Device.Name, false);
        }

        public async void TileUpdateOneDevice(object s, System.Windows.RoutedEventArgs e)
        {
            await Owner.UpdateSingleDeviceFromUiAsync(Device);
        }

        public async void TileRestartController(object s, System.Windows.RoutedEventArgs e)
        {
            await Owner.RestartSingleDeviceAsync(Device);
        }

        public async void TileInstallOfflineMatch(object s, System.Windows.RoutedEventArgs e)
        {
            Owner.SetBusy(true, "Офлайн-установка драйвера: " + Device.Name + "...");
            // The offline match install honours the profile's restore-point setting. The rescan
            // afterwards shows the new driver state and clears the busy state set above.
            await DriverEngine.InstallOfflineInfAsync(Device.OfflineInfMatchPath, Owner._profile.AutoRestorePoint, Owner.AppendLog);
            await Owner.RunFullScanAsync(checkOnlineWhql: false);
        }

        public void OpenSupport(object s, System.Windows.RoutedEventArgs e)
        {
            OpenUrl(Device.VendorDownloadUrl);
        }

        public async void TileInstallOffline(object s, System.Windows.RoutedEventArgs e)
        {
            Owner.SetBusy(true, "Установка из WiFi_Drivers...");
            // Unlike the matched install above, this path always passes false for the
            // restore-point argument.
            await DriverEngine.InstallOfflineInfAsync(Device.OfflineInfMatchPath, false, Owner.AppendLog);
            await Owner.RunFullScanAsync(checkOnlineWhql: false);
        }

        public void OpenVendorPage(object s, System.Windows.RoutedEventArgs e)
        {
            OpenUrl(Device.VendorDownloadUrl);
        }
    }

    private async System.Threading.Tasks.Task CheckInternetInTitleBarAsync()
    {
        // http is declared outside the try, so finally can dispose it even when the status check
        // throws. Any failure leaves the title bar unchanged.
        System.Net.Http.HttpClient http = null;
        try
        {
            // The client gets a 6-second argument for this quick connectivity probe.
            http = _vpn.CreateHttpClient(6);
            string status = await DriverEngine.CheckInternetStatusAsync(http);
            // The device counts as online only if the status text contains the online marker,
            // compared case-insensitively.
            bool online = status.IndexOf("ОНЛАЙН", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // The LED colour and label are updated through the dispatcher so the controls are
            // touched only on the UI thread.
            await Dispatcher.BeginInvoke(new System.Action(() =>
            {
                _dotNetOnline.Fill = B(online ? ColLedGreen : ColLedRed);
                _lblNetOnline.Text = status;
            }));
        }
        catch
        {
        }
        finally
        {
            if (http != null)
            {
                http.Dispose();
            }
        }
    }

    private async System.Threading.Tasks.Task RunFullScanAsync(bool checkOnlineWhql, bool forceRefresh = false)
    {
        SetBusy(true, "Турбо-сканирование оборудования ПК (параллельный WMI + PCI/USB ID)...");
        // Hardware enumeration runs on the thread pool to keep the window responsive; the result
        // replaces the previous scan.
        _scan = await System.Threading.Tasks.Task.Run(ScanHardwareOnly);
        if (_wifiInfs.Count > 0)
        {
            // Offline matching runs only when WiFi INFs were loaded, so an empty pack leaves
            // devices unmatched.
            DriverEngine.MatchDevicesWithOfflinePack(_scan.Devices, _wifiInfs);
        }

        // The lists are redrawn once before the online audit, so hardware results appear without
        // waiting for the network.
        UpdateHeroAndLists();
        if (checkOnlineWhql)
        {
            // Scan time is shown in seconds with one decimal, e.g. 12345 ms becomes 12.3.
            _lblPcSubtitle.Text = $"⚡ {_scan.ScanDurationMs / 1000.0:0.0} с · {_scan.Devices.Count} устр. · Проверка WHQL по OEM SUBSYS...";
            SetBusy(true, "Интеллектуальный WHQL-аудит по точному OEM Hardware ID (SUBSYS)...");
            System.Net.Http.HttpClient httpSearch = _vpn.CreateHttpClient(18);
            try
            {
                await DriverEngine.ScanAvailableUpdatesAsync(_scan, httpSearch, AppendLog, forceRefresh);
            }
            finally
            {
                if (httpSearch != null)
                {
                    httpSearch.Dispose();
                }
            }

            UpdateHeroAndLists();
        }

        SetBusy(false);
        RefreshCacheSizeUi();
    }

    private async System.Threading.Tasks.Task UpdateSingleDeviceFromUiAsync(DeviceEntry dev)
    {
        if (_isBusyNow)
        {
            return;
        }

        if (_profile.AutoBackupBeforeUpdate)
        {
            SetBusy(true, "Авто-бэкап драйверов перед установкой...");
            // The backup runs before anything is installed; _scan may still be null, so a null
            // passport is passed on in that case.
            await DriverEngine.CreateDriverBackupAsync(_scan?.Passport, false, AppendLog);
            RefreshBackupsUi();
        }

        SetBusy(true, "Обновление: " + dev.Name + "...");
        System.Net.Http.HttpClient http = _vpn.CreateHttpClient(300);
        string result;
        try
        {
            result = await DriverEngine.UpdateSingleDeviceAsync(dev, http, _profile.AutoRestorePoint, ReportTransferProgress, AppendLog, _profile.TransactionalAutoRollback);
        }
        finally
        {
            if (http != null)
            {
                http.Dispose();
            }
        }

        // A full rescan with the online check refreshes the device's status and clears the busy
        // state.
        await RunFullScanAsync(checkOnlineWhql: true, forceRefresh: true);
        // A result that starts with ✕ is shown as an error banner.
        ShowResultBanner(result, result.StartsWith("✕"));
    }

    private async System.Threading.Tasks.Task RestartSingleDeviceAsync(DeviceEntry dev)
    {
        if (_isBusyNow)
        {
            return;
        }

        SetBusy(true, "Сброс контроллера: " + dev.Name + "...");
        CommandResult result = await DriverEngine.RestartDeviceAsync(dev.DeviceId, dev.Name, AppendLog);
        await RunFullScanAsync(checkOnlineWhql: false);
        // On failure, the banner includes the device's error code and suggests a PC reboot or a
        // BIOS update.
        string text = !result.Success ? "«" + dev.Name + "» (Код " + dev.ErrorCode + "): требуется перезагрузка ПК или обновление BIOS." : "Контроллер «" + dev.Name + "» перезапущен.";
        ShowResultBanner(text, !result.Success);
    }
}
