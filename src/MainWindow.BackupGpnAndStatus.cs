/*
 * Runs the window's actions for network drivers, the network stack reset, driver backups and the
 * VPN connection, and owns the shared status banner and log. Each async action checks _isBusyNow,
 * calls SetBusy(true, title), awaits a DriverEngine or _vpn call with AppendLog as its progress
 * callback, calls SetBusy(false), refreshes the affected view and ends with ShowResultBanner.
 * SetBusy and ShowResultBanner drive the same banner controls, and the _bannerGen counter decides
 * which result banner may hide itself. AppendLog moves lines to the UI thread, so engines may call
 * it from any thread. CaptureAllTabsAndCloseAsync renders each tab to a PNG file and then closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace SyteTro
{
    public partial class MainWindow
    {
        private async Task ExportNetworkDriversFromThisPcAsync()
        {
            if (_isBusyNow) return;
            // A missing scan is run before busy is set, because the export below reads
            // _scan.Devices.
            if(_scan==null) await RunFullScanAsync(false, false);
            
            SetBusy(true, "Экспорт сетевых драйверов этого ПК...");
            // packed counts the driver packages added; 0 selects the not-found text, which is not
            // shown as an error.
            int packed = await DriverEngine.ExportCurrentNetworkDriversToOfflinePackAsync(_scan.Devices, AppendLog);
            SetBusy(false, null);
            RefreshWifiPackUi();
            
            ShowResultBanner(packed > 0 ? $"Добавлено сетевых пакетов в WiFi_Drivers: {packed}" : "Новых сторонних сетевых драйверов не найдено.", false);
        }
        /// <summary>
        /// A failed result puts the exit code into a red banner, e.g. exit code 1 gives the
        /// "completed (code 1)" text.
        /// </summary>
        private async Task RunNetworkQuickFixAsync()
        {
            if(_isBusyNow) return;
            SetBusy(true, "Сброс DNS-кэша, Winsock и стека TCP/IP...");
            CommandResult res = await DriverEngine.RunNetworkQuickFixAsync(AppendLog);
            SetBusy(false, null);
            ShowResultBanner(res.Success ? "Сетевой стек Windows сброшен (DNS + Winsock + TCP/IP)." : $"Сброс сети завершён (код {res.ExitCode}).", !res.Success);
        }

        private async Task CreateBackupNowAsync()
        {
            if(_isBusyNow) return;
            SetBusy(true, "Создание бэкапа драйверов и Wi-Fi...");
            // Works without a scan, passing a null passport. IsChecked == true treats the
            // checkbox's null state as unchecked, so Wi-Fi profiles are then left out.
            var record = await DriverEngine.CreateDriverBackupAsync(_scan?.Passport, _chkBackupWifi.IsChecked == true, AppendLog);
            SetBusy(false, null);
            RefreshBackupsUi();
            // Size is shown in megabytes with one decimal: 5,242,880 bytes / 1024 / 1024 = 5.0. A
            // backup with zero drivers gets the error-colored banner.
            ShowResultBanner($"Бэкап сохранён: {record.InfCount} драйв., {record.WifiProfileCount} Wi-Fi ({record.TotalBytes/1024.0/1024.0:0.0} МБ).", record.InfCount==0);
        }

        private void BackupOpenFolder_Click(BackupRecord record) { OpenFolder(record.FolderPath); }
        /// <summary>
        /// async void because it is called straight from a Click lambda, so nothing awaits it.
        /// </summary>
        private async void BackupRestoreThis_Click(BackupRecord record)
        {
            if(_isBusyNow) return;
            SetBusy(true, $"Восстановление бэкапа: {record.Model}...");
            CommandResult res = await DriverEngine.RestoreDriverBackupAsync(record, _profile.AutoRestorePoint, true, AppendLog);
            SetBusy(false, null);
            // The rescan runs after SetBusy(false) whether or not the restore succeeded, so the
            // device view reflects what is now installed.
            await RunFullScanAsync(false, false);
            ShowResultBanner(res.Success ? $"Бэкап восстановлен ({record.InfCount} драйв.)." : $"Восстановление завершено (код {res.ExitCode}).", !res.Success);
        }
        private void BackupDeleteThis_Click(BackupRecord record)
        {
            // Anything but Yes cancels. Only a delete that DriverEngine reports as done refreshes
            // the list and shows a banner; a failed one leaves the list unchanged.
            if (MessageBox.Show($"Удалить бэкап «{record.Model}»?", "AURA DriverMaster", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (DriverEngine.DeleteBackup(record, AppendLog)) { RefreshBackupsUi(); ShowResultBanner("Бэкап удалён.", false); }
        }

        /// <summary>
        /// One row per backup, newest first, with open, restore and delete buttons; a backup of
        /// this PC is drawn with the bronze outline.
        /// </summary>
        private void RefreshBackupsUi()
        {
            // The list is reloaded on every refresh, with the current passport or null when there
            // is no scan; each record's MatchesCurrentPc flag drives the highlight below.
            _backups = DriverEngine.ListBackups(_scan?.Passport);
            // An empty string clears the navigation badge when there are no backups.
            SetNavBadge(_badgeBackups, _backups.Count > 0 ? _backups.Count.ToString() : "", null);
            // Rows are rebuilt from scratch, so old click handlers go away with their removed
            // rows.
            _backupListPanel.Children.Clear();
            if (_backups.Count == 0)
            {
                _backupListPanel.Children.Add(new TextBlock { Text = "Бэкапов пока нет — нажмите «Снять полный бэкап».", Foreground = B(ColTextDim), FontSize = 11.5, Margin = new Thickness(6, 8, 6, 8), TextWrapping = TextWrapping.Wrap });
                return;
            }
            foreach (BackupRecord record in _backups)
            {
                Border row = new Border { Background = B(record.MatchesCurrentPc ? ColWhite : ColRowBg), BorderBrush = B(record.MatchesCurrentPc ? ColBronzeLine : ColHairline), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 7, 9, 7), Margin = new Thickness(0, 0, 0, 6) };
                Grid g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                // Nulls count as empty and Trim drops the joining space when one part is missing;
                // if both are missing the folder name is shown instead.
                string title = ((record.Manufacturer ?? "") + " " + (record.Model ?? "")).Trim();
                left.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(title) ? record.FolderName : title, FontSize = 11.8, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis });
                // Example: 1,572,864 bytes shows as 1.5 МБ; matching backups also get a this-PC
                // suffix.
                left.Children.Add(new TextBlock { Text = $"{record.CreatedAt} · {record.InfCount} драйв. · {record.WifiProfileCount} Wi-Fi · {record.TotalBytes/1024.0/1024.0:0.0} МБ" + (record.MatchesCurrentPc ? " · этот ПК" : ""), FontSize = 10.2, Foreground = B(ColTextMuted), TextTrimming = TextTrimming.CharacterEllipsis });
                g.Children.Add(left);
                StackPanel right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Button open = MakeAluminumButton(IcoFolder, "", 26, 7);
                open.ToolTip = "Открыть папку бэкапа";
                open.Margin = new Thickness(0, 0, 5, 0);
                // Each lambda captures this iteration's record; C# foreach gives a fresh variable
                // per iteration, so every button acts on its own row.
                open.Click += (s, e) => BackupOpenFolder_Click(record);
                right.Children.Add(open);
                // The out label is discarded; this button keeps its text.
                Button restore = MakeGraphiteButton(IcoRefresh, "Восстановить", 26, 7, out TextBlock _);
                restore.Margin = new Thickness(0, 0, 5, 0);
                restore.Click += (s, e) => BackupRestoreThis_Click(record);
                right.Children.Add(restore);
                Button del = MakeAluminumButton(IcoTrash, "", 26, 7);
                del.ToolTip = "Удалить бэкап";
                del.Foreground = B(ColLedRed);
                del.Click += (s, e) => BackupDeleteThis_Click(record);
                right.Children.Add(del);
                // Buttons sit in the auto-width second column; the title column takes the
                // remaining star width and trims with an ellipsis.
                Grid.SetColumn(right, 1);
                g.Children.Add(right);
                row.Child = g;
                _backupListPanel.Children.Add(row);
            }
        }

        private async Task ImportVpnKeyOrSubscriptionAsync()
        {
            if (_isBusyNow) return;
            // Blank or whitespace-only input returns before busy is set, so nothing is sent.
            string raw = _txtVpnInput.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(raw)) return;
            SetBusy(true, "Загрузка подписки Aura GPN...");
            List<VpnServerNode> nodes = await _vpn.ImportKeyOrSubscriptionAsync(raw, _profile, AppendLog);
            SetBusy(false, null);
            RefreshVpnNodesCombo();
            // An empty node list means the key or link was not recognized and is shown as an
            // error; the node combo is refreshed either way.
            ShowResultBanner(nodes.Count > 0 ? $"Подписка применена · узлов: {nodes.Count}" : "Ключ или ссылка не распознаны.", nodes.Count == 0);
        }

        private async Task ToggleGpnAsync()
        {
            // When connected this disconnects at once, even while another operation is busy,
            // because the busy check comes after it.
            if (_vpn.IsConnected) { _vpn.Disconnect(AppendLog); ShowResultBanner("Ускоритель Aura GPN отключён.", false); return; }
            if(_isBusyNow) return;
            _lblSideGpnBtn.Text = "Подключение...";
            _btnSideGpn.IsEnabled = false;
            SetBusy(true, "Подключение встроенного ускорителя Aura GPN...");
            // Without a scan an empty fingerprint is passed.
            string fp = _scan?.Passport?.HardwareFingerprint ?? "";
            bool ok = await _vpn.QuickConnectAsync(_profile, fp, AppendLog);
            SetBusy(false, null);
            _btnSideGpn.IsEnabled = true;
            RefreshVpnNodesCombo();
            // On failure the button label is restored and _vpn.LastError is shown.
            if (!ok) { _lblSideGpnBtn.Text = "Включить GPN"; ShowResultBanner("Aura GPN не подключён: " + _vpn.LastError, true); }
            else { ShowResultBanner("Aura GPN подключён: " + (_vpn.ActiveNode?.Name ?? "OK"), false); }
        }

        /// <summary>
        /// Any exception ends the capture with no message, and the window closes in every case
        /// because Close sits after the try block.
        /// </summary>
        private async Task CaptureAllTabsAndCloseAsync(string dir)
        {
            try
            {
                if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // Index i in this array is the tab index passed to SwitchTab, so the order must
                // match the tab order.
                string[] tabs = {"01_drivers.png","02_components.png","03_wifi_net.png","04_backup.png","05_tools_system.png"};

                for(int i=0; i<tabs.Length; i++)
                {
                    SwitchTab(i);
                    await Task.Delay(280);
                    // UpdateLayout forces measure and arrange, so ActualWidth and ActualHeight are
                    // current before rendering.
                    UpdateLayout();
                    RenderWindowPng(System.IO.Path.Combine(dir, tabs[i]));
                }

                SwitchTab(0);
                _activityBanner.Visibility = System.Windows.Visibility.Visible;
                // Turning off indeterminate mode lets Value 68 show as a fixed, partly filled bar
                // for the extra image.
                _globalProgress.IsIndeterminate = false;
                _globalProgress.Value = 68;
                _lblProgressTitle.Text = "Загрузка WHQL: MediaTek Wi-Fi 6E MT7922 · 4,6 / 6,8 МБ · 21,4 МБ/с";
                _lblProgressPct.Text = "68%";
                await Task.Delay(220);
                UpdateLayout();
                RenderWindowPng(System.IO.Path.Combine(dir, "01b_progress_active.png"));
                _activityBanner.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch { }

            Close();
        }

        /// <summary>
        /// Renders the window's content at 96 dpi into a PNG file; a window not laid out yet has no
        /// size and writes nothing.
        /// </summary>
        private void RenderWindowPng(string path)
        {
            // The root's actual size in device-independent units becomes the pixel size at 96 dpi,
            // rounded up: a width of 1023.4 gives 1024 pixels.
            FrameworkElement root = (FrameworkElement)Content;
            int w = (int)Math.Ceiling(root.ActualWidth);
            int h = (int)Math.Ceiling(root.ActualHeight);
            if (w <= 0 || h <= 0) return;
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(root);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            // File.Create overwrites an existing file; the using block closes the stream after the
            // PNG is written.
            using (FileStream fs = File.Create(path)) png.Save(fs);
        }

        /// <summary>
        /// Each call takes a new generation number. After nine seconds the banner hides only if no
        /// later banner was shown and nothing is busy, so an older timer cannot hide a newer
        /// message. Each control is touched only when non-null. The bar and percentage are hidden
        /// and the close button shown, which sets a result banner apart from a busy one.
        /// </summary>
        private async void ShowResultBanner(string text, bool isError)
        {
            int gen = ++_bannerGen;
            if (_activityBanner != null) _activityBanner.Visibility = System.Windows.Visibility.Visible;
            if (_globalProgress != null) _globalProgress.Visibility = System.Windows.Visibility.Collapsed;
            if (_lblProgressPct != null) _lblProgressPct.Visibility = System.Windows.Visibility.Collapsed;
            if (_btnBannerClose != null) _btnBannerClose.Visibility = System.Windows.Visibility.Visible;
            if (_bannerLed != null) _bannerLed.Fill = B(isError ? ColLedRed : ColLedGreen);
            if (_lblProgressTitle != null) _lblProgressTitle.Text = text;
            if (_lblLastLog != null) _lblLastLog.Text = text;
            await Task.Delay(9000);
            if (gen == _bannerGen && !_isBusyNow && _activityBanner != null) _activityBanner.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Busy: the banner shows the title with a bronze LED and a running bar, and cannot be
        /// closed. Not busy: the banner and its bar are hidden until the next result banner.
        /// </summary>
        private void SetBusy(bool busy, string title = null)
        {
            _isBusyNow = busy;
            // Ending busy does not restore the percentage label or close button; ShowResultBanner
            // sets those itself.
            if (!busy)
            {
                _globalProgress.Visibility = System.Windows.Visibility.Collapsed;
                _activityBanner.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            _activityBanner.Visibility = System.Windows.Visibility.Visible;
            _bannerLed.Fill = B(ColBronze);
            _globalProgress.Visibility = System.Windows.Visibility.Visible;
            _globalProgress.IsIndeterminate = true;
            _lblProgressPct.Visibility = System.Windows.Visibility.Visible;
            _lblProgressPct.Text = "•••";
            _btnBannerClose.Visibility = System.Windows.Visibility.Collapsed;
            // A null or empty title keeps the previous title and status text.
            if (!string.IsNullOrEmpty(title))
            {
                _lblProgressTitle.Text = title;
                _lblLastLog.Text = title;
            }
        }

        /// <summary>
        /// Engines call this from worker threads, so the line is first handed to the UI thread;
        /// it goes into the log drawer with the time and into the status strip.
        /// </summary>
        private void AppendLog(string msg)
        {
            // Off the UI thread the call re-posts itself without waiting and returns; posts at the
            // same priority keep their order.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => AppendLog(msg)));
                return;
            }
            // Empty messages are dropped only after the thread hop, so they never reach the log.
            if (string.IsNullOrEmpty(msg)) return;
            // Each line gets a local HH:mm:ss stamp and two spaces, e.g. "14:05:09  text", and the
            // box scrolls to show it.
            _txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + msg + Environment.NewLine);
            _txtLog.ScrollToEnd();
            _lblLastLog.Text = msg;
        }
    }
}
