/*
 * Builds the WPF visuals for the driver list, the runtime library grid, the Wi-Fi pack folder list
 * and the power plan labels, and reports download progress. Each builder creates its controls in
 * code from the current data. List renderers clear their panel first, so they can be called again
 * after any change to rebuild it. Row buttons are bound to handlers in closures or through a
 * per-row actions object, and those handlers start the device, runtime and folder actions.
 * Progress updates can come from any thread because they are queued onto the window's dispatcher
 * before any control is touched.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace SyteTro
{
    public partial class MainWindow : Window
    {
        #region UI Helpers

        /// <summary>
        /// Builds one device row as a four-column grid: an optional checkbox, the category icon,
        /// the name and version text (this column stretches), then the action buttons. The health
        /// value picks the colours, badge, subtitle and buttons. Problem is checked before
        /// UpdateReady in every ternary and if-chain, so it takes precedence. When isIgnoredView is
        /// true, the only button is "Вернуть" and no checkbox is shown.
        /// </summary>
        private Border BuildDeviceRow(DeviceEntry d, bool isIgnoredView)
        {
            bool isProblem = d.Health == DeviceHealthStatus.Problem;
            bool isUpdate = d.Health == DeviceHealthStatus.UpdateReady;
            bool isStub = d.Health == DeviceHealthStatus.GenericStub;
            // A row can be selected only when it can act on the selection: it has an available
            // update, or it is a problem device with an offline INF match. Rows in the ignored
            // view are never selectable.
            bool showCheckbox = !isIgnoredView && (d.AvailableUpdate != null || (isProblem && !string.IsNullOrEmpty(d.OfflineInfMatchPath)));
            // One handler object per row binds the row's buttons to this device.
            var tile = new DeviceTileActions { Device = d, Owner = this };

            var row = new Border
            {
                Background = B(isProblem ? ColRedSoft : isUpdate ? ColWhite : ColRowBg),
                BorderBrush = B(isProblem ? "#E5B4B4" : isUpdate ? ColBronzeLine : ColHairline),
                BorderThickness = new Thickness(isUpdate ? 1.2 : 1.0),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 7, 9, 7),
                Margin = new Thickness(0, 0, 0, 5),
                ToolTip = string.IsNullOrEmpty(d.PrimaryHardwareId) ? null
                    : "Hardware ID: " + d.PrimaryHardwareId + "\nПровайдер: " + d.DriverProvider
            };
            // Column 0 is Auto, so it takes no width when no checkbox is added, and the icon then
            // sits at the left edge.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            if (showCheckbox)
            {
                // IsChecked is set in the initializer, before the handlers are attached below.
                // Restoring the saved selection therefore does not fire TileToggleSelect while the
                // row is being built.
                var chk = new CheckBox
                {
                    IsChecked = d.IsSelected,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                chk.Checked += tile.TileToggleSelect;
                chk.Unchecked += tile.TileToggleDeselect;
                Grid.SetColumn(chk, 0);
                g.Children.Add(chk);
            }

            // Статус-иконка устройства
            var iconBorder = new Border
            {
                Width = 30, Height = 30,
                CornerRadius = new CornerRadius(7),
                Background = B(isProblem ? "#FCE7E7" : isUpdate ? ColBronzeSoft : "#ECE9E4"),
                BorderBrush = B(isProblem ? "#E5B4B4" : isUpdate ? ColBronzeLine : "#DFDBD4"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = MakeVectorIcon(GetCategoryIconPath(d.CategoryCode),
                    isProblem ? ColLedRed : isUpdate ? ColBronzeDark : ColTextMuted,
                    15, new Thickness(0))
            };
            Grid.SetColumn(iconBorder, 1);
            g.Children.Add(iconBorder);

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            var titleStack = new StackPanel { Orientation = Orientation.Horizontal };
            titleStack.Children.Add(new TextBlock { Text = d.Name, FontSize = 12.0, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 });
            titleStack.Children.Add(new TextBlock { Text = " · " + d.Category, FontSize = 10.6, Foreground = B(ColTextDim), VerticalAlignment = VerticalAlignment.Center });

            // The title gets at most one status badge, chosen in this order: update, problem,
            // outdated stub, signed. An update can add a second badge for its match tier. A
            // problem device with ErrorCode 0 shows "НЕТ ДРАЙВЕРА" instead of a code.
            if (isUpdate)
            {
                titleStack.Children.Add(MakeMicroBadge("НОВАЯ WHQL", ColBronzeSoft, ColBronzeLine, ColBronzeDark));
                if (!string.IsNullOrEmpty(d.MatchTierLabel))
                    titleStack.Children.Add(MakeMicroBadge(d.MatchTierLabel, ColGreenSoft, "#C5E3CE", ColLedGreen));
            }
            else if (isProblem)
                titleStack.Children.Add(MakeMicroBadge(d.ErrorCode != 0 ? "КОД " + d.ErrorCode : "НЕТ ДРАЙВЕРА", "#FCE7E7", "#E5B4B4", ColLedRed));
            else if (isStub)
                titleStack.Children.Add(MakeMicroBadge("УСТАРЕЛ", "#FEF3E2", "#E5C18A", ColLedAmber));
            else if (d.IsSigned)
                titleStack.Children.Add(MakeMicroBadge("WHQL", ColGreenSoft, "#C5E3CE", ColLedGreen));

            left.Children.Add(titleStack);

            var subStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            // The subtitle shows "current → new" only when an update exists and its version is
            // known. Without AvailableVersion, an update row falls through to the plain
            // version/date/provider line, because the problem branch does not apply to it.
            if (isUpdate && !string.IsNullOrEmpty(d.AvailableVersion))
            {
                subStack.Children.Add(new TextBlock { Text = "Текущая: v" + d.DriverVersion, FontSize = 10.5, Foreground = B(ColTextMuted) });
                subStack.Children.Add(new TextBlock { Text = "  →  ", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = B(ColBronze) });
                subStack.Children.Add(new TextBlock
                {
                    Text = "Новая: v" + d.AvailableVersion + (string.IsNullOrEmpty(d.AvailableSizeText) ? "" : " · " + d.AvailableSizeText),
                    FontSize = 10.6, FontWeight = FontWeights.Bold, Foreground = B(ColBronzeDark)
                });
            }
            else if (isProblem)
            {
                subStack.Children.Add(new TextBlock { Text = d.StatusText + " · Текущая: v" + d.DriverVersion, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = B(ColLedRed) });
            }
            else
            {
                subStack.Children.Add(new TextBlock
                {
                    Text = "v" + d.DriverVersion + (string.IsNullOrEmpty(d.DriverDate) ? "" : " · " + d.DriverDate) + " · " + d.DriverProvider,
                    FontSize = 10.4, Foreground = B(ColTextMuted), TextTrimming = TextTrimming.CharacterEllipsis
                });
            }

            left.Children.Add(subStack);
            Grid.SetColumn(left, 2);
            g.Children.Add(left);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            if (isIgnoredView)
            {
                var restoreBtn = MakeAluminumButton(IcoRefresh, "Вернуть", 26.0, 7.0);
                restoreBtn.Click += tile.TileUnhideDevice;
                right.Children.Add(restoreBtn);
            }
            else
            {
                // The copy button appears only when there is a Hardware ID to copy. This is the
                // same condition that gives the row its tooltip.
                if (!string.IsNullOrEmpty(d.PrimaryHardwareId))
                {
                    var copyBtn = MakeAluminumButton(IcoCopy, "", 25.0, 6.0);
                    copyBtn.Padding = new Thickness(6, 0, 6, 0);
                    copyBtn.Margin = new Thickness(0, 0, 5, 0);
                    copyBtn.ToolTip = "Копировать Hardware ID (" + d.PrimaryHardwareId + ")";
                    copyBtn.Click += tile.TileCopyHardwareId;
                    right.Children.Add(copyBtn);
                }

                if (isUpdate)
                {
                    var ignoreBtn = MakeAluminumButton(IcoEyeOff, "", 26.0, 7.0);
                    ignoreBtn.Padding = new Thickness(6, 0, 6, 0);
                    ignoreBtn.Margin = new Thickness(0, 0, 5, 0);
                    ignoreBtn.ToolTip = "Скрыть / игнорировать обновление этого устройства";
                    ignoreBtn.Click += tile.TileHideDevice;
                    right.Children.Add(ignoreBtn);

                    var btn = MakeBronzeObsidianButton(IcoDownload, "Обновить", 26.0, 7.0, out _);
                    btn.FontSize = 11.0;
                    btn.Padding = new Thickness(11, 0, 11, 0);
                    // Each lambda captures this row's DeviceEntry. ConfigureAwait(true) resumes on
                    // the UI thread, so code that runs after the await may touch controls.
                    btn.Click += async (_, _) => await UpdateSingleDeviceFromUiAsync(d).ConfigureAwait(true);
                    right.Children.Add(btn);
                }
                else if (isProblem)
                {
                    // The reset button is offered only for these four error codes. Other problem
                    // codes get only the offline-install and source buttons, when those are
                    // available.
                    if (d.ErrorCode == 10 || d.ErrorCode == 43 || d.ErrorCode == 22 || d.ErrorCode == 31)
                    {
                        var restartBtn = MakeAluminumButton(IcoRefresh, "Сбросить", 26.0, 7.0);
                        restartBtn.FontSize = 10.8;
                        restartBtn.Foreground = B(ColLedRed);
                        restartBtn.Margin = new Thickness(0, 0, 5, 0);
                        restartBtn.Click += async (_, _) => await RestartSingleDeviceAsync(d).ConfigureAwait(true);
                        right.Children.Add(restartBtn);
                    }
                    if (!string.IsNullOrEmpty(d.OfflineInfMatchPath))
                    {
                        var offlineBtn = MakeGraphiteButton(IcoWifi, "Поставить из базы", 26.0, 7.0, out _);
                        offlineBtn.FontSize = 10.8;
                        offlineBtn.Margin = new Thickness(0, 0, 5, 0);
                        // The offline install uses the same UpdateSingleDeviceFromUiAsync entry
                        // point as the update button. That method is therefore expected to handle
                        // both an online update and an offline INF match for the device.
                        offlineBtn.Click += async (_, _) => await UpdateSingleDeviceFromUiAsync(d).ConfigureAwait(true);
                        right.Children.Add(offlineBtn);
                    }
                    if (!string.IsNullOrEmpty(d.VendorDownloadUrl))
                    {
                        var srcBtn = MakeAluminumButton(IcoLink, "Источник", 26.0, 7.0);
                        srcBtn.FontSize = 10.8;
                        // UseShellExecute = true makes the shell open the URL with its default
                        // handler. Without it, Process.Start would try to run the URL as an
                        // executable file.
                        srcBtn.Click += (_, _) => Process.Start(new ProcessStartInfo(d.VendorDownloadUrl) { UseShellExecute = true });
                        right.Children.Add(srcBtn);
                    }
                }
                else
                {
                    // Healthy and stub devices can still offer a Wi-Fi pack install and a source
                    // link when those are known. These buttons are slightly smaller than the ones
                    // in the problem branch (25/6 instead of 26/7).
                    if (!string.IsNullOrEmpty(d.OfflineInfMatchPath))
                    {
                        var srcBtn = MakeAluminumButton(IcoWifi, "Wi-Fi пак", 25.0, 6.0);
                        srcBtn.FontSize = 10.4;
                        srcBtn.Margin = new Thickness(0, 0, 5, 0);
                        srcBtn.Click += async (_, _) => await UpdateSingleDeviceFromUiAsync(d).ConfigureAwait(true);
                        right.Children.Add(srcBtn);
                    }
                    if (!string.IsNullOrEmpty(d.VendorDownloadUrl))
                    {
                        var srcBtn = MakeAluminumButton(IcoLink, "Источник", 25.0, 6.0);
                        srcBtn.FontSize = 10.4;
                        srcBtn.Click += (_, _) => Process.Start(new ProcessStartInfo(d.VendorDownloadUrl) { UseShellExecute = true });
                        right.Children.Add(srcBtn);
                    }
                }
            }

            Grid.SetColumn(right, 3);
            g.Children.Add(right);
            row.Child = g;
            return row;
        }

        /// <summary>
        /// Creates a small outlined label for the title line. The 6-unit left margin separates it
        /// from the element before it in the horizontal title stack.
        /// </summary>
        private static Border MakeMicroBadge(string text, string bgHex, string borderHex, string fgHex) =>
            new Border
            {
                Background = B(bgHex),
                BorderBrush = B(borderHex),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontSize = 8.8, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(fgHex) }
            };

        /// <summary>
        /// Maps a device class name to an icon, ignoring case. For example, "Display" and "MONITOR"
        /// both give IcoDisplay. Null, an empty string and any class not listed fall back to
        /// IcoCpu.
        /// </summary>
        private static string GetCategoryIconPath(string cls)
        {
            var c = (cls ?? "").ToLowerInvariant();
            if (c == "display" || c == "monitor") return IcoDisplay;
            if (c == "net" || c == "bluetooth") return IcoWifi;
            if (c == "media" || c == "audioendpoint") return IcoVolume;
            if (c == "usb" || c == "hidclass") return IcoUsb;
            if (c == "hdc" || c == "scsiadapter" || c == "nvme") return IcoDrive;
            return IcoCpu;
        }

        #endregion

        #region Transfer progress

        /// <summary>
        /// May be called from a background download thread. The work is queued with BeginInvoke, so
        /// the caller does not wait for the UI to update.
        /// </summary>
        private void ReportTransferProgress(long done, long total, double mbps)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A non-positive total would make the percentage meaningless or divide by zero, so
                // such reports are dropped. The check runs inside the queued action, which means a
                // dispatcher call is still scheduled for them.
                if (total <= 0) return;
                // The percentage is clamped to 0–100 so an overshooting byte count cannot push the
                // bar past its range. For example, done = 52428800 and total = 104857600 gives 50.
                // The text line then shows "50.0 / 100.0 МБ" because the byte counts are divided
                // by 1048576 (1024 × 1024).
                double pct = Math.Min(100d, Math.Max(0d, done * 100d / total));
                if (_activityBanner != null) _activityBanner.Visibility = Visibility.Visible;
                // The bar is switched out of indeterminate mode so that the value set next is
                // actually drawn.
                _globalProgress.IsIndeterminate = false;
                _globalProgress.Value = pct;
                string text = string.Format("Загрузка: {0:0.0} / {1:0.0} МБ · {2:0.0} МБ/с", done / 1048576d, total / 1048576d, mbps);
                if (_lblProgressTitle != null) _lblProgressTitle.Text = text;
                if (_lblProgressPct != null) _lblProgressPct.Text = (int)Math.Round(pct) + "%";
                if (_lblLastLog != null) _lblLastLog.Text = text;
            }));
        }

        #endregion

        #region Runtimes / Wi-Fi pack / Power plan UI

        /// <summary>
        /// Shows the active power plan and labels the toggle button with the opposite action. If
        /// the high-performance plan is active, the button offers to return to balanced.
        /// </summary>
        private void RefreshPowerPlanUi()
        {
            bool highPerf = DriverEngine.IsHighPerformancePowerPlanActive();
            string active = DriverEngine.GetActivePowerPlanName();
            // An empty name or the generic "Стандартная" is replaced with a label inferred from
            // the high-performance flag, so the user always sees a concrete plan name.
            if (string.IsNullOrWhiteSpace(active) || active == "Стандартная")
                active = highPerf ? "Высокая производительность" : "Сбалансированная";
            if (_lblPowerPlanState != null) _lblPowerPlanState.Text = "Активная схема питания Windows: " + active;
            if (_lblPowerBtnText != null) _lblPowerBtnText.Text = highPerf ? "Вернуть Сбалансированную" : "Высокая производительность";
        }

        /// <summary>
        /// Rebuilds the runtime grid from _runtimes and updates the summary, the KPI and the nav
        /// badge. For example, with 3 of 5 installed, the badge reads "-2" in the bronze colour,
        /// the KPI reads "3/5", and once all are installed the badge shows "OK" in green.
        /// </summary>
        private void RenderRuntimesUi()
        {
            _runtimeGridPanel.Children.Clear();
            int installed = _runtimes.Count(x => x.IsInstalled);
            int missing = _runtimes.Count - installed;
            SetNavBadge(_badgeComponents, missing > 0 ? "-" + missing : "OK", missing > 0 ? ColBronze : ColLedGreen);
            if (_kpiRtVal != null) _kpiRtVal.Text = installed + "/" + _runtimes.Count;
            if (_lblRtSummary != null) _lblRtSummary.Text = "Официальные библиотеки Windows: установлено " + installed + " из " + _runtimes.Count + " · прямые CDN Microsoft / LunarG";

            foreach (var r in _runtimes)
            {
                var b = new Border
                {
                    Background = B(r.IsInstalled ? ColRowBg : ColWhite),
                    BorderBrush = B(r.IsInstalled ? ColHairline : ColBronzeLine),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(11, 9, 10, 9),
                    Margin = new Thickness(4, 0, 4, 8)
                };
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var dot = new Ellipse { Width = 8, Height = 8, Fill = B(r.IsInstalled ? ColLedGreen : ColBronze), Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
                // The status dot gets no column setting, so it stays in column 0, the Auto column
                // at the left.
                g.Children.Add(dot);

                var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                left.Children.Add(new TextBlock { Text = r.Name, FontSize = 11.6, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis });
                left.Children.Add(new TextBlock { Text = r.Description, FontSize = 10.0, Foreground = B(ColTextDim), Margin = new Thickness(0, 1, 0, 1), TextTrimming = TextTrimming.CharacterEllipsis });
                left.Children.Add(new TextBlock { Text = (r.IsInstalled ? "Установлено · " : "Требуется · ") + r.SizeHint + (r.IsCached ? " · В кэше" : ""), FontSize = 10.1, FontWeight = FontWeights.SemiBold, Foreground = B(r.IsInstalled ? ColLedGreen : ColBronzeDark) });
                Grid.SetColumn(left, 1);
                g.Children.Add(left);

                Button act;
                if (!r.IsInstalled)
                {
                    act = MakeBronzeObsidianButton(IcoDownload, "Поставить", 27.0, 7.0, out _);
                    act.FontSize = 10.8;
                }
                else
                {
                    act = MakeAluminumButton(IcoCheck, "ОК", 27.0, 7.0);
                    act.FontSize = 10.8;
                }
                // Every button shares BtnInstallRuntime_Click. The runtime entry is carried in Tag
                // so the handler can tell which card was clicked. Installed runtimes keep a
                // clickable "ОК" button that also goes through that handler.
                act.Tag = r;
                act.Click += BtnInstallRuntime_Click;
                Grid.SetColumn(act, 2);
                g.Children.Add(act);

                b.Child = g;
                _runtimeGridPanel.Children.Add(b);
            }
        }

        /// <summary>
        /// Re-indexes the Wi-Fi pack directory from disk on every call and replaces _wifiInfs and
        /// _wifiFolders with the results. Other code therefore always sees the set of packs that
        /// was last drawn here.
        /// </summary>
        private void RefreshWifiPackUi()
        {
            _wifiInfs = DriverEngine.IndexOfflinePack(PortablePaths.WiFiDriversDir, null);
            _wifiFolders = DriverEngine.GetWifiPackFolders(_wifiInfs);
            double total = _wifiFolders.Sum(x => x.SizeMb);
            // The HWID count adds the matched IDs of every indexed INF. An ID that appears in two
            // INFs is counted twice.
            int ids = _wifiInfs.Sum(x => x.MatchedIds.Count);
            _lblWifiSummary.Text = string.Format("WiFi_Drivers · {0} паков · {1:0.0} МБ · {2:N0} HWID", _wifiFolders.Count, total, ids);
            SetNavBadge(_badgeWifi, _wifiFolders.Count.ToString(), null);

            _wifiFoldersPanel.Children.Clear();
            // An empty folder shows a hint instead of rows and returns early. The summary and
            // badge above have already been set to zero.
            if (_wifiFolders.Count == 0)
            {
                _wifiFoldersPanel.Children.Add(new TextBlock { Text = "Папка пуста — скачайте архив с сервера выше.", Foreground = B(ColTextDim), FontSize = 11.5, Margin = new Thickness(8) });
                return;
            }

            foreach (var f in _wifiFolders)
            {
                var b = new Border { Background = B(ColRowBg), BorderBrush = B(ColHairline), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(4, 0, 4, 6) };
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                // Underscores in folder names are shown as spaces for display only. The stored
                // FolderName keeps its original form.
                left.Children.Add(new TextBlock { Text = f.FolderName.Replace("_", " "), FontSize = 11.2, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis });
                left.Children.Add(new TextBlock { Text = string.Format("{0} INF · {1} Hardware ID", f.InfCount, f.HwidCount), FontSize = 9.9, Foreground = B(ColTextDim) });
                g.Children.Add(left);

                var size = new TextBlock { Text = string.Format("{0:0.0} МБ", f.SizeMb), FontSize = 10.6, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.SemiBold, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(size, 1);
                g.Children.Add(size);

                b.Child = g;
                _wifiFoldersPanel.Children.Add(b);
            }
        }

        /// <summary>
        /// Empties the Wi-Fi driver directory but keeps the directory itself. Subfolders are
        /// deleted recursively, then loose files.
        /// </summary>
        private void ClearWifiFolderAction()
        {
            // Nothing is deleted without an explicit Yes.
            if (MessageBox.Show("Удалить все драйверы из папки WiFi_Drivers?", "AURA DriverMaster", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var root = new DirectoryInfo(PortablePaths.WiFiDriversDir);
                // If the directory does not exist, nothing is deleted, yet the list is still
                // refreshed and the success banner is shown.
                if (root.Exists)
                {
                    foreach (var dir in root.GetDirectories()) dir.Delete(true);
                    foreach (var file in root.GetFiles()) file.Delete();
                }
                RefreshWifiPackUi();
                ShowResultBanner("Папка WiFi_Drivers очищена.", false);
            }
            catch (Exception ex)
            {
                // A failure can happen after some items are already gone, so the list is
                // re-indexed here too. The UI then shows what actually remains beside the error
                // message.
                RefreshWifiPackUi();
                ShowResultBanner("Не удалось очистить WiFi_Drivers: " + ex.Message, true);
            }
        }

        #endregion
    }
}
