/*
 * Wires the main window's tool buttons, server-picker selection and startup sequence to the
 * driver, network, backup and VPN engines, and keeps the related sidebar labels current. Nearly
 * every tool handler follows the same pattern: it checks `_isBusyNow`, calls `SetBusy`, awaits one
 * engine call that logs through `AppendLog`, then reports through `ShowResultBanner`, whose second
 * argument is the failure condition. `_vpn.Nodes`, `_profile.SelectedNodeUri` and the server combo
 * box share one index order. `_suppressVpnComboEvent` keeps rebuilding the combo from triggering
 * the selection handler. Startup loads VPN nodes before filling the combo, and scans hardware
 * before trying VPN auto-provisioning.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SyteTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handlers are `async void` to match the event signature; the reset and fix-network
        /// buttons both run the same quick-fix routine.
        /// </summary>
        private async void OnNetworkResetClick(object sender, RoutedEventArgs e) => await RunNetworkQuickFixAsync();
        private async void OnCreateBackupClick(object sender, RoutedEventArgs e) => await CreateBackupNowAsync();
        private async void OnFixNetworkClick(object sender, RoutedEventArgs e) => await RunNetworkQuickFixAsync();
        private async void OnImportVpnKeyClick(object sender, RoutedEventArgs e) => await ImportVpnKeyOrSubscriptionAsync();

        private async void OnCreateRestorePointClick(object sender, RoutedEventArgs e)
        {
            // Clicks that arrive while `_isBusyNow` is set are ignored rather than queued.
            if (!_isBusyNow)
            {
                SetBusy(true, "Создание точки восстановления Windows...");
                CommandResult res = await DriverEngine.CreateRestorePointAsync("AURA DriverMaster v3.0", AppendLog);
                SetBusy(false);
                // A failed result is reported as skipped and flagged as a failure, with a hint to
                // enable System Protection.
                ShowResultBanner(res.Success ? "Точка восстановления Windows успешно создана." : "Точка восстановления пропущена (включите Защиту системы в настройках Windows).", !res.Success);
            }
        }

        private async void OnFixNoSoundClick(object sender, RoutedEventArgs e)
        {
            if (!_isBusyNow)
            {
                SetBusy(true, "Перезапуск аудиослужб Windows...");
                var cmdRes = await DriverEngine.FixNoSoundAsync(AppendLog);
                // The full rescan runs after the audio services restart, so the device view
                // reflects the restarted state.
                await RunFullScanAsync(false, false);
                ShowResultBanner(cmdRes.Success ? "Службы звука перезапущены и устройства обновлены." : "Аудиослужбы обработаны (код " + cmdRes.ExitCode + ").", false);
            }
        }

        private async void OnFixAllIssuesClick(object sender, RoutedEventArgs e)
        {
            if (!_isBusyNow)
            {
                SetBusy(true, "Исправление ошибок контроллеров (PnP)...");
                // The fix works on the devices in the current `_scan` result, so it only covers
                // problems found by the latest scan.
                string res = await DriverEngine.FixAllProblemDevicesAsync(_scan, AppendLog);
                await RunFullScanAsync(false, false);
                ShowResultBanner(res, false);
            }
        }

        private async void OnCleanOldDriversClick(object sender, RoutedEventArgs e)
        {
            if (!_isBusyNow)
            {
                SetBusy(true, "Анализ и безопасная очистка дубликатов Windows DriverStore...");
                string res = await DriverEngine.CleanOldDriverStoreDuplicatesAsync(AppendLog);
                SetBusy(false);
                // The DriverStore tile subtitle is updated whatever text the cleanup returned.
                if (_lblToolStoreSub != null) _lblToolStoreSub.Text = "Проверено · безопасно";
                ShowResultBanner(res, false);
            }
        }

        private async void OnDismCheckClick(object sender, RoutedEventArgs e)
        {
            if (!_isBusyNow)
            {
                SetBusy(true, "Проверка целостности компонентов Windows (DISM)...");
                string res = await DriverEngine.RunSystemIntegrityCheckAsync(AppendLog);
                SetBusy(false);
                // A result string that starts with "!" marks the banner as a failure.
                ShowResultBanner(res, res.StartsWith("!"));
            }
        }

        private async void OnVpnNodesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The flag is set while `RefreshVpnNodesCombo` rebuilds the items, so programmatic
            // changes neither save the profile nor reconnect.
            if (_suppressVpnComboEvent) return;
            // The bounds check relies on combo items mirroring `_vpn.Nodes` index for index; it
            // also rejects -1 when nothing is selected.
            if (_cmbVpnNodes.SelectedIndex >= 0 && _cmbVpnNodes.SelectedIndex < _vpn.Nodes.Count)
            {
                VpnServerNode selectedNode = _vpn.Nodes[_cmbVpnNodes.SelectedIndex];
                _profile.SelectedNodeUri = selectedNode.RawUri;
                // The choice is saved even when disconnected, so the next connect and the next
                // combo rebuild use this node.
                _profile.Save(PortablePaths.RootDir);
                // Reconnects only when a tunnel is up and the pick differs from the active node.
                // Example: connected to A, picking B reconnects; picking A again only saves.
                if (_vpn.IsConnected && !_isBusyNow && (_vpn.ActiveNode == null || _vpn.ActiveNode.RawUri != selectedNode.RawUri))
                {
                    SetBusy(true, "Переключение Aura GPN на " + selectedNode.Name + "...");
                    bool success = await _vpn.ConnectAsync(selectedNode, _profile.VpnMode, _profile.VpnRouting, _profile.VpnCongestion, AppendLog);
                    SetBusy(false);
                    ShowResultBanner(success ? "Aura GPN переключён: " + selectedNode.Name : "Ошибка Aura GPN: " + _vpn.LastError, !success);
                }
            }
        }

        private async void OnDownloadVpnClick(object sender, RoutedEventArgs e)
        {
            if (!_isBusyNow)
            {
                SetBusy(true, "Загрузка и запуск Aura Gen3 (vpnportal.example)...");
                string localExe = await _vpn.InstallAuraGen3ForClientAsync(ReportTransferProgress, AppendLog);
                SetBusy(false);
                // A null or empty path means the download failed, and the banner is flagged as a
                // failure.
                ShowResultBanner(!string.IsNullOrEmpty(localExe) ? "Установщик Aura Gen3 готов (" + Path.GetFileName(localExe) + ")." : "Не удалось загрузить Aura Gen3 — проверьте интернет.", string.IsNullOrEmpty(localExe));
            }
        }

        private async Task StartupAsync()
        {
            AppendLog("AURA DriverMaster v3.0.0 PRO запущен.");
            RefreshPartnerLinks();
            RefreshCacheSizeUi();
            RefreshPowerPlanUi();
            _vpn.LoadNodesFromProfileOrInstalledAura(_profile, AppendLog);
            RefreshVpnNodesCombo();
            _runtimes = RuntimeManager.GetPackages();
            RenderRuntimesUi();
            RefreshWifiPackUi();
            // The title-bar internet check is started without awaiting, so it runs alongside the
            // scan.
            _ = CheckInternetInTitleBarAsync();
            // The scan must finish first, because auto-provisioning below needs the hardware
            // fingerprint from `_scan.Passport`.
            await RunFullScanAsync(true, false);
            await RenderMoscowOffersAsync();
            // Provisioning is attempted only when no nodes came from the profile or an installed
            // client.
            if (_vpn.Nodes.Count == 0 && _scan != null && _scan.Passport != null)
            {
                try
                {
                    // Any exception here is swallowed, and the combo is refreshed only when
                    // provisioning returns normally.
                    await _vpn.EnsureAutoProvisionedAsync(_profile, _scan.Passport.HardwareFingerprint, null);
                    RefreshVpnNodesCombo();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The engine raises this from its worker thread, so the sidebar and the GPN card are
        /// updated on the UI thread.
        /// </summary>
        private void OnVpnStateChanged(bool connected, string nodeName)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // All four labels are null-checked, so the handler works even if a control was not
                // created.
                if (_dotSideGpn != null) _dotSideGpn.Fill = B(connected ? ColLedGreen : ColTextDim);
                if (_lblSideGpnStatus != null) _lblSideGpnStatus.Text = connected ? "Подключён · " + nodeName : "Готов · 1 клик";
                if (_lblSideGpnBtn != null) _lblSideGpnBtn.Text = connected ? "Отключить GPN" : "Включить GPN";
                if (_lblVpnMiniState != null) _lblVpnMiniState.Text = connected ? "Подключён · " + nodeName : "Готов";
            }));
        }

        /// <summary>
        /// Items follow the order of _vpn.Nodes, because the selection handler maps the selected
        /// index back into that list; the saved node is selected, else the first one.
        /// </summary>
        private void RefreshVpnNodesCombo()
        {
            _suppressVpnComboEvent = true;
            _cmbVpnNodes.Items.Clear();
            int selected = -1;
            for (int i = 0; i < _vpn.Nodes.Count; i++)
            {
                VpnServerNode node = _vpn.Nodes[i];
                _cmbVpnNodes.Items.Add(node.Name + " · " + node.Protocol);
                // With duplicate URIs, the first matching index wins.
                if (selected < 0 && node.RawUri == _profile.SelectedNodeUri) selected = i;
            }
            // If there is no saved match, the first node is selected; an empty list gives -1,
            // which the selection handler's bounds check skips.
            _cmbVpnNodes.SelectedIndex = selected >= 0 ? selected : (_vpn.Nodes.Count > 0 ? 0 : -1);
            _suppressVpnComboEvent = false;
        }

        /// <summary>
        /// Downloaded drivers, catalog answers and runtime installers together, shown in the
        /// sidebar and on the cache tile.
        /// </summary>
        private void RefreshCacheSizeUi()
        {
            long bytes = 0;
            foreach (string dir in new[] { PortablePaths.CacheDriversDir, PortablePaths.CacheRuntimesDir })
            {
                try
                {
                    // Each directory has its own try, and the sum is added only after enumeration
                    // succeeds, so an unreadable directory contributes zero without losing the
                    // other's total.
                    if (Directory.Exists(dir)) bytes += new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                }
                catch { }
            }
            // 1048576 is 1024×1024. For example, 3,145,728 bytes gives 3.0 MB, formatted in the
            // current culture.
            string text = string.Format("Кэш: {0:0.0} МБ", bytes / 1048576.0);
            if (_lblSideCache != null) _lblSideCache.Text = text;
            if (_lblToolCacheSub != null) _lblToolCacheSub.Text = text;
        }
    }
}
