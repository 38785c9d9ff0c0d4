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
        /// Builds one device row; the checkbox, badge and buttons depend on Health, and the
        /// ignored-devices view shows only a restore button.
        /// </summary>
        private Border BuildDeviceRow(DeviceEntry d, bool isIgnoredView)
        {
            bool isProblem = d.Health == DeviceHealthStatus.Problem;
            bool isUpdate = d.Health == DeviceHealthStatus.UpdateReady;
            bool isStub = d.Health == DeviceHealthStatus.GenericStub;
            // A checkbox appears only where a batch action could apply: an online update, or a
            // problem device with an offline INF match. Rows in the ignored view never get one.
            bool showCheckbox = !isIgnoredView && (d.AvailableUpdate != null || (isProblem && !string.IsNullOrEmpty(d.OfflineInfMatchPath)));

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
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            if (showCheckbox)
            {
                var chk = new CheckBox
                {
                    IsChecked = d.IsSelected,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Each toggle writes straight into the DeviceEntry and resyncs the select-all box,
                // so selection survives row rebuilds without a separate model.
                chk.Checked += (_, _) => { d.IsSelected = true; SyncSelectAllCheckboxState(); };
                chk.Unchecked += (_, _) => { d.IsSelected = false; SyncSelectAllCheckboxState(); };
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

            // Badges are exclusive in this order: update, problem, stub, signed, so an
            // update-ready device never shows the plain WHQL badge.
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
                restoreBtn.Click += (_, _) =>
                {
                    _settings.RemoveIgnoredByDevice(d);
                    // Setting ItemsSource to null first forces the grid to rebind, since
                    // reassigning the same collection would not refresh it.
                    dgDevices.ItemsSource = null;
                    dgDevices.ItemsSource = _devices;
                    SaveSettings();
                    RefreshDashboardUi();
                };
                right.Children.Add(restoreBtn);
            }
            else
            {
                if (!string.IsNullOrEmpty(d.PrimaryHardwareId))
                {
                    var copyBtn = MakeAluminumButton(IcoCopy, "", 25.0, 6.0);
                    copyBtn.Padding = new Thickness(6, 0, 6, 0);
                    copyBtn.Margin = new Thickness(0, 0, 5, 0);
                    copyBtn.ToolTip = "Копировать Hardware ID (" + d.PrimaryHardwareId + ")";
                    copyBtn.Click += (_, _) =>
                    {
                        // Clipboard access can throw when another process holds the clipboard, so
                        // a failure is only logged.
                        try { System.Windows.Clipboard.SetText(d.PrimaryHardwareId); LogMsg("[LOG] Hardware ID скопирован: " + d.PrimaryHardwareId); }
                        catch { LogMsg("[LOG] Не удалось скопировать Hardware ID."); }
                    };
                    right.Children.Add(copyBtn);
                }

                if (isUpdate)
                {
                    var ignoreBtn = MakeAluminumButton(IcoEyeOff, "", 26.0, 7.0);
                    ignoreBtn.Padding = new Thickness(6, 0, 6, 0);
                    ignoreBtn.Margin = new Thickness(0, 0, 5, 0);
                    ignoreBtn.ToolTip = "Скрыть / игнорировать обновление этого устройства";
                    ignoreBtn.Click += (_, _) => IgnoreDevice(d);
                    right.Children.Add(ignoreBtn);

                    var btn = MakeBronzeObsidianButton(IcoDownload, "Обновить", 26.0, 7.0, out _);
                    btn.FontSize = 11.0;
                    btn.Padding = new Thickness(11, 0, 11, 0);
                    btn.Click += async (_, _) => await UpdateSingleDeviceFromUiAsync(d).ConfigureAwait(true);
                    right.Children.Add(btn);
                }
                else if (isProblem)
                {
                    // The reset button is offered only for these four device error codes; other
                    // problem codes get just the offline and source buttons.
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
                        offlineBtn.Click += async (_, _) => await UpdateSingleDeviceFromUiAsync(d).ConfigureAwait(true);
                        right.Children.Add(offlineBtn);
                    }
                    if (!string.IsNullOrEmpty(d.VendorDownloadUrl))
                    {
                        var srcBtn = MakeAluminumButton(IcoLink, "Источник", 26.0, 7.0);
                        srcBtn.FontSize = 10.8;
                        srcBtn.Click += (_, _) => Process.Start(new ProcessStartInfo(d.VendorDownloadUrl) { UseShellExecute = true });
                        right.Children.Add(srcBtn);
                    }
                }
                else
                {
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
        /// Maps a device class name case-insensitively to an icon; null and unknown classes fall
        /// back to the CPU icon.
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

        #region Single-device updates from UI

        /// <summary>
        /// Handles both the Update button for online updates and the offline-pack buttons: an
        /// AvailableUpdate means download from the vendor package, otherwise install from the
        /// matched offline INF folder.
        /// </summary>
        private async Task UpdateSingleDeviceFromUiAsync(DeviceEntry dev)
        {
            SetBusy(true);
            SetProgress(0, true, "Обновление: " + dev.Name);
            LogMsg("[UI] \u0420\u0443\u0447\u043d\u043e\u0435 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0435 \u0441\u0430\u043c\u043e\u0433\u043e \u044d\u0442\u043e\u0433\u043e \u0434\u0440\u0430\u0439\u0432\u0435\u0440\u0430...");

            try
            {
                // The online path wins whenever an AvailableUpdate exists, even if an offline INF
                // match is also set.
                if (dev.AvailableUpdate != null)
                {
                    LogMsg("[DL] \u0414\u043e\u043a\u0430\u0447\u0438\u0432\u0430\u0435\u043c \u043e\u0444\u0438\u0446\u0438\u0430\u043b\u044c\u043d\u044b\u0439 WHQL \u043f\u0430\u043a\u0435\u0442 \u0434\u043b\u044f " + dev.Name + "...");
                    string pkg = await DriverEngine.DownloadDriverPackageAsync(dev.AvailableUpdate, PortablePaths.DriversDir,
                        prog => Dispatcher.BeginInvoke(new Action(() => SetProgress(prog.Percent, prog.Indeterminate, prog.Status))));
                    LogMsg("[OK] \u041e\u0444\u0438\u0446\u0438\u0430\u043b\u044c\u043d\u044b\u0439 \u043f\u0430\u043a\u0435\u0442 \u0441\u043a\u0430\u0447\u0430\u043d: " + System.IO.Path.GetFileName(pkg));

                    // An official setup program in the package takes precedence; the INF is staged
                    // only if none ran.
                    bool installedExe = await DriverEngine.RunOfficialInstallerIfPresentAsync(pkg, m => Dispatcher.Invoke(() => LogMsg(m)));
                    if (!installedExe)
                    {
                        LogMsg("[PS] \u0420\u0430\u0441\u043f\u0430\u043a\u043e\u0432\u044b\u0432\u0430\u0435\u043c INF \u0438 \u0441\u043e\u0440\u0442\u0438\u0440\u0443\u0435\u043c \u0432 \u0441\u0438\u0441\u0442\u0435\u043c\u0443...");
                        await DriverEngine.InstallInfDriverAsync(dev.DevicePnPId, pkg, m => Dispatcher.Invoke(() => LogMsg(m)));
                    }
                    SetProgress(100, false, "\u0420\u0443\u0447\u043d\u043e\u0435 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0435 \u043d\u0430 " + dev.Name + " \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u0437\u0430\u0432\u0435\u0440\u0448\u0435\u043d\u043e!");
                    LogMsg("[SUCCESS] \u0414\u0440\u0430\u0439\u0432\u0435\u0440 \u043e\u0431\u043d\u043e\u0432\u043b\u0451\u043d \u0438 \u043d\u0430\u0441\u0442\u0440\u043e\u0435\u043d\u043e \u043d\u0430 35-\u0438 \u0440\u0430\u0431\u043e\u0447\u0438\u0445 \u0441\u043b\u043e\u0442\u0430\u0445 TRYP.");
                    FlashInstanceStatusHeader($"\u2713 \u041f\u043e\u043b\u043d\u043e\u0435 \u0440\u0443\u0447\u043d\u043e\u0435 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0435 {dev.Name} \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u043f\u0440\u043e\u043f\u0430\u0442\u0438\u0442\u043e \u043d\u0430 35 \u0441\u043b\u043e\u0442\u043e\u0432 TRYP.", true);
                    RefreshDashboardUi();
                }
                else
                {
                    LogMsg("[DL] \u041f\u043e\u043f\u044b\u0442\u043a\u0430 \u0437\u0430\u043f\u0443\u0441\u043a\u0430 \u043e\u0444\u043b\u0430\u0439\u043d Wi-Fi \u043f\u0440\u043e\u0441\u0442\u043e\u0442\u044b \u0434\u043b\u044f \u0443\u0441\u0442\u0440\u043e\u0439\u0441\u0442\u0432\u0430 " + dev.Name + "...");
                    // The folder of the matched INF is passed rather than the file itself; without
                    // a match the whole drivers directory is searched.
                    bool ok = await DriverEngine.InstallInfDriverAsync(dev.DevicePnPId,
                        !string.IsNullOrEmpty(dev.OfflineInfMatchPath) ? System.IO.Path.GetDirectoryName(dev.OfflineInfMatchPath) : PortablePaths.DriversDir,
                        m => Dispatcher.Invoke(() => LogMsg(m)), true);
                    if (ok)
                    {
                        LogMsg("[SUCCESS] \u0414\u0440\u0430\u0439\u0432\u0435\u0440 \u043d\u0430 " + dev.Name + " \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u043e\u0431\u043d\u043e\u0432\u043b\u0451\u043d \u0438\u0437 \u043e\u0444\u043b\u0430\u0439\u043d-\u043a\u044d\u0448\u0430!");
                        SetProgress(100, false, "\u0414\u0440\u0430\u0439\u0432\u0435\u0440 " + dev.Name + " \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u043e\u0431\u043d\u043e\u0432\u043b\u0451\u043d \u0432 \u0441\u0438\u0441\u0442\u0435\u043c\u0435!");
                        FlashInstanceStatusHeader($"\u2713 \u041f\u043e\u043b\u043d\u043e\u0435 \u0440\u0443\u0447\u043d\u043e\u0435 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0435 {dev.Name} \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u043f\u0440\u043e\u043f\u0430\u0442\u0438\u0442\u043e \u043d\u0430 35 \u0441\u043b\u043e\u0442\u043e\u0432 TRYP.", true);
                        RefreshDashboardUi();
                    }
                    else
                    {
                        LogMsg("[WARN] \u0414\u0440\u0430\u0439\u0432\u0435\u0440 \u0441\u0442\u043e\u0440 \u043a\u043e\u0440\u0440\u0435\u043a\u0442\u043d\u043e, \u043e\u0434\u043d\u0430\u043a\u043e Windows Plug & Play \u043f\u0440\u0438\u043c\u0435\u043d\u0438\u0442 \u043d\u043e\u0432\u044b\u0435 \u043f\u0430\u0440\u0430\u043c\u0435\u0442\u0440\u044b \u043f\u0440\u0438 \u0441\u043b\u0435\u0434\u0443\u044e\u0449\u0435\u0439 \u043f\u0435\u0440\u0435\u0437\u0430\u0433\u0440\u0443\u0437\u043a\u0435.");
                        SetProgress(100, false, "\u0414\u0440\u0430\u0439\u0432\u0435\u0440 \u0433\u043e\u0442\u043e\u0432 \u043a \u0443\u0441\u0442\u0430\u043d\u043e\u0432\u043a\u0435 \u043f\u0440\u0438 \u0441\u043b\u0435\u0434\u0443\u044e\u0449\u0435\u0439 \u043f\u0435\u0440\u0435\u0437\u0430\u0433\u0440\u0443\u0437\u043a\u0435.");
                        FlashInstanceStatusHeader("\u2713 \u0424\u0430\u0439\u043b\u044b \u0434\u0440\u0430\u0439\u0432\u0435\u0440\u0430 \u043d\u0430\u0441\u0442\u0440\u0430\u0438\u0432\u0430\u044e\u0442\u0441\u044f \u0432 \u043e\u0444\u043b\u0430\u0439\u043d-\u043a\u044d\u0448\u0435 \u043d\u0430 35 \u0441\u043b\u043e\u0442\u043e\u0432 TRYP.", true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMsg("[ERROR] Ошибка обновления драйвера: " + ex.Message);
                FlashInstanceStatusHeader("\u26a0 \u041f\u0440\u0435\u0440\u0432\u0430\u043d\u043e \u043e\u0448\u0438\u0431\u043a\u043e\u0439 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u044f \u0434\u0440\u0430\u0439\u0432\u0435\u0440\u0430.");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Used only for the error codes the row builder offers a reset for; a false result is
        /// reported as needing administrator rights.
        /// </summary>
        private async Task RestartSingleDeviceAsync(DeviceEntry dev)
        {
            SetBusy(true);
            LogMsg("[UI] \u041f\u0440\u044f\u043c\u043e\u0439 \u0441\u0431\u0440\u043e\u0441 Windows \u0434\u0440\u0430\u0439\u0432\u0435\u0440\u0430 \u0434\u043b\u044f " + dev.Name + " (\u041a\u043e\u0434 " + dev.ErrorCode + ")...");
            try
            {
                bool ok = await DriverEngine.RestartDeviceAsync(dev.DevicePnPId, m => Dispatcher.Invoke(() => LogMsg(m)));
                if (ok)
                {
                    LogMsg("[SUCCESS] \u0414\u0440\u0430\u0439\u0432\u0435\u0440 \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u0441\u0431\u0440\u043e\u0448\u0435\u043d. \u0421\u0442\u0430\u0442\u0443\u0441 \u0443\u0441\u0442\u0440\u043e\u0439\u0441\u0442\u0432\u0430 \u043e\u0447\u0438\u0449\u0435\u043d!");
                    SetProgress(100, false, "\u0414\u0440\u0430\u0439\u0432\u0435\u0440 " + dev.Name + " \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u0441\u0431\u0440\u043e\u0448\u0435\u043d!");
                    RefreshDashboardUi();
                }
                else
                {
                    LogMsg("[WARN] \u042d\u0442\u043e\u043c\u0443 \u0443\u0441\u0442\u0440\u043e\u0439\u0441\u0442\u0432\u0443 \u043e\u0431\u044f\u0437\u0430\u0442\u0435\u043b\u044c\u043d\u043e \u043d\u0443\u0436\u043d\u044b \u043f\u0440\u0430\u0432\u0430 \u0430\u0434\u043c\u0438\u043d\u0438\u0441\u0442\u0440\u0430\u0442\u043e\u0440\u0430 (UAC) \u0434\u043b\u044f \u043f\u0435\u0440\u0435\u0437\u0430\u043f\u0443\u0441\u043a\u0430.");
                }
            }
            catch (Exception ex)
            {
                LogMsg("[ERROR] \u041e\u0448\u0438\u0431\u043a\u0430 \u0441\u0431\u0440\u043e\u0441\u0430: " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        #endregion

        #region Run Update All

        private async Task RunUpdateAllAsync()
        {
            // Only devices that are both selected and flagged UpdateReady are batched; selected
            // problem devices with an offline match are not included here.
            var updates = _devices.Where(x => x.Health == DeviceHealthStatus.UpdateReady && x.IsSelected).ToList();
            if (updates.Count == 0)
            {
                LogMsg("[OK] \u0412\u044b\u0431\u0440\u0430\u043d\u043d\u044b\u0435 \u0443\u0441\u0442\u0440\u043e\u0439\u0441\u0442\u0432\u0430 \u0443\u0436\u0435 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u044b.");
                MessageBox.Show("\u0412\u044b \u043d\u0435 \u0432\u044b\u0431\u0440\u0430\u043b\u0438 \u0443\u0441\u0442\u0440\u043e\u0439\u0441\u0442\u0432\u0430 \u0441 \u043d\u043e\u0432\u044b\u043c\u0438 WHQL-\u0434\u0440\u0430\u0439\u0432\u0435\u0440\u0430\u043c\u0438.", "AURA Priority Driver Update System", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetBusy(true);
            SetProgress(0, false, "\u0417\u0430\u043f\u0443\u0441\u043a \u043f\u0440\u0438\u043e\u043f\u0438\u0442\u0435\u0442\u0435\u0437\u043d\u043e\u0433\u043e \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u044f...");
            LogMsg("[AURA] \u041f\u043e\u043b\u043d\u043e\u0435 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0435 350+ \u043d\u0430\u0437\u0432\u0430\u043d\u0438\u0439 \u043d\u0430 35 \u0441\u043b\u043e\u0442\u043e\u0432 TRYP...");

            int totalCount = updates.Count;
            int completedCount = 0;
            int failedCount = 0;

            // The loop runs on a pool thread, so every UI touch goes through Dispatcher.Invoke;
            // BeginInvoke is used only for progress callbacks so a download is not blocked waiting
            // for the UI thread.
            await Task.Run(async () =>
            {
                for (int i = 0; i < updates.Count; i++)
                {
                    // The abort check sits at the top of each pass, so a stop request lets the
                    // current device finish and skips only the ones after it; completedCount and
                    // failedCount then cover only the devices already processed.
                    if (GlobalEsc.IsAbortRequested || (_uiFlags?.UserBusy == true && !_uiFlags.ManageDevices))
                    {
                        Dispatcher.Invoke(() => LogMsg("[WARN] Полное обновление AURA — остановка пользователем (ESC или кнопка Остановить). Цикл прерван до следующего устройства."));
                        return;
                    }

                    var dev = updates[i];
                    // baseProgress is where this device's share starts and slotProgress where it
                    // ends: with 4 devices, device index 1 spans 25 to 50 percent.
                    int baseProgress = (int)((double)i / totalCount * 100);
                    int slotProgress = (int)((double)(i + 1) / totalCount * 100);

                    // i is the loop variable captured by a synchronous Invoke, so the value read
                    // is the current one; switching this to BeginInvoke would let the lambda see a
                    // later i.
                    Dispatcher.Invoke(() => SetProgress(baseProgress, false, "\u041e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0435 " + (i + 1) + "/" + totalCount + ": " + dev.Name));
                    Dispatcher.Invoke(() => LogMsg("[DL] \u041e\u0431\u0440\u0430\u0431\u043e\u0442\u043a\u0430 \u0443\u0441\u0442\u0440\u043e\u0439\u0441\u0442\u0432\u0430 " + (i + 1) + "/" + totalCount + ": " + dev.Name + "..."));

                    bool installedSuccessfully = false;
                    try
                    {
                        if (dev.AvailableUpdate != null)
                        {
                            Dispatcher.Invoke(() => LogMsg("[DL] \u0417\u0430\u0433\u0440\u0443\u0437\u043a\u0430 \u043f\u043e\u043b\u043d\u043e\u0439 \u043f\u0440\u043e\u0433\u0440\u0430\u043c\u043c\u044b \u0441 " + dev.AvailableUpdate.HardwareVendor + " Download Center..."));

                            string pkg = await DriverEngine.DownloadDriverPackageAsync(dev.AvailableUpdate, PortablePaths.DriversDir,
                                prog => Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // A download's own 0–100 percent is scaled into this device's
                                    // slice: with 4 devices and a download at 60 percent, curPct
                                    // is 15, so the bar shows baseProgress + 15.
                                    double curPct = (prog.Percent / 100.0) * (1.0 / totalCount) * 100.0;
                                    SetProgress(baseProgress + (int)curPct, prog.Indeterminate, prog.Status);
                                })));

                            Dispatcher.Invoke(() => LogMsg("[OK] \u0410\u0432\u0442\u043e\u0440\u0438\u0437\u043e\u0432\u0430\u043d\u043d\u044b\u0439 \u043f\u0430\u043a\u0435\u0442 \u043f\u043e\u043b\u043d\u043e\u0441\u0446\u0435\u043d\u043d\u043e \u0437\u0430\u0433\u0440\u0443\u0436\u0435\u043d: " + System.IO.Path.GetFileName(pkg)));

                            // An official installer inside the package takes precedence; the INF
                            // route is used only when none ran.
                            bool installedExe = await DriverEngine.RunOfficialInstallerIfPresentAsync(pkg, text => Dispatcher.Invoke(() => LogMsg(text)));
                            if (!installedExe)
                            {
                                Dispatcher.Invoke(() => LogMsg("[PS] \u0420\u0430\u0441\u043f\u0430\u043a\u043e\u0432\u044b\u0432\u0430\u0435\u043c \u0441\u0432\u043e\u0431\u043e\u0434\u043d\u044b\u0439 INF \u0438 \u043f\u0440\u043e\u043f\u0430\u0442\u0447\u0438\u0432\u0430\u0435\u043c \u0432 \u0446\u0435\u043d\u0442\u0440\u0430\u043b\u044c\u043d\u043e\u0435 \u0445\u0440\u0430\u043d\u0438\u043b\u0438\u0449\u0435 FileRepository..."));
                                await DriverEngine.InstallInfDriverAsync(dev.DevicePnPId, pkg, text => Dispatcher.Invoke(() => LogMsg(text)));
                            }
                            // On the download path success means no exception was thrown; the INF
                            // install result is not checked here, unlike the offline path below.
                            installedSuccessfully = true;
                        }
                        else
                        {
                            Dispatcher.Invoke(() => LogMsg("[DL] \u0410\u0432\u0442\u043e\u043c\u0430\u0442\u0438\u0447\u0435\u0441\u043a\u0438\u0439 \u043f\u043e\u0438\u0441\u043a \u0441\u043b\u043e\u0442\u0430 TRYP \u0441 \u043f\u043e\u0434\u0445\u043e\u0434\u044f\u0449\u0438\u043c \u0434\u0440\u0430\u0439\u0432\u0435\u0440\u043e\u043c \u0434\u043b\u044f " + dev.Name + "..."));
                            bool ok = await DriverEngine.InstallInfDriverAsync(dev.DevicePnPId,
                                !string.IsNullOrEmpty(dev.OfflineInfMatchPath) ? System.IO.Path.GetDirectoryName(dev.OfflineInfMatchPath) : PortablePaths.DriversDir,
                                text => Dispatcher.Invoke(() => LogMsg(text)), false);
                            installedSuccessfully = ok;
                            if (ok) Dispatcher.Invoke(() => LogMsg("[SUCCESS] \u0414\u0440\u0430\u0439\u0432\u0435\u0440 \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u043e\u0431\u043d\u043e\u0432\u043b\u0451\u043d \u0432 \u0441\u0438\u0441\u0442\u0435\u043c\u0435."));
                        }
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() => LogMsg("[WARN] \u041e\u0448\u0438\u0431\u043a\u0430 \u0447\u0430\u0441\u0442\u043d\u0438\u0447\u043d\u043e\u0439 \u0437\u0430\u0433\u0440\u0443\u0437\u043a\u0438: " + ex.Message));
                    }

                    if (installedSuccessfully) completedCount++; else failedCount++;

                    // Both batch counters are consumed once per processed device, whether it
                    // succeeded or failed.
                    int imperiumAfter = ImperiumBatchManager.ConsumeOne(_batchRunId);
                    int auraAfter = AuraBatchManager.ConsumeOne(_batchRunId);
                    Dispatcher.Invoke(() => LogMsg($"[Queue] Очередь обновить − 1 | {dev.Name} | Node={_batchRunId} | AURA={auraAfter} | Imperium-1={imperiumAfter}"));
                }

                // This block runs only when the loop completes; an abort returns earlier and skips
                // the final 100 percent and summary.
                Dispatcher.Invoke(() =>
                {
                    SetProgress(100, false, "\u041f\u043e\u043b\u043d\u043e\u0435 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0435 \u0437\u0430\u0432\u0435\u0440\u0448\u0435\u043d\u043e!");
                    LogMsg("[OK] \u0426\u0438\u043a\u043b \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u044f \u0434\u0440\u0430\u0439\u0432\u0435\u0440\u043e\u0432 \u043d\u0430 35 \u0440\u0430\u0431\u043e\u0447\u0438\u0445 \u0441\u043b\u043e\u0442\u0430\u0445 TRYP \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u0437\u0430\u043a\u043e\u043d\u0447\u0435\u043d!");
                    FlashInstanceStatusHeader($"\u2713 \u0410\u0432\u0442\u043e\u043c\u0430\u0442\u0438\u0447\u0435\u0441\u043a\u043e\u0435 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0435 {completedCount}/{totalCount} \u0434\u0440\u0430\u0439\u0432\u0435\u0440\u043e\u0432 \u0443\u0441\u043f\u0435\u0448\u043d\u043e \u043f\u0440\u043e\u043f\u0430\u0442\u0438\u0442\u043e \u043d\u0430 35 \u0441\u043b\u043e\u0442\u043e\u0432 TRYP.", true);
                });
            });

            // SetBusy(false) is not in a finally, so an exception escaping Task.Run would leave
            // the window marked busy.
            SetBusy(false);
        }

        /// <summary>
        /// Called from download threads, so all UI work is marshalled with BeginInvoke; a
        /// non-positive total leaves the display unchanged, which also prevents division by zero.
        /// </summary>
        private void ReportTransferProgress(long done, long total, double mbps)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (total <= 0) return;
                // Clamped to 0–100 so an overrun of done past total cannot push the bar beyond
                // full. Sizes are shown in MiB: 5242880 bytes is 5.0.
                double pct = Math.Min(100d, Math.Max(0d, done * 100d / total));
                if (_activityBanner != null) _activityBanner.Visibility = Visibility.Visible;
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

        private void RefreshPowerPlanUi()
        {
            bool highPerf = DriverEngine.IsHighPerformancePowerPlanActive();
            string active = DriverEngine.GetActivePowerPlanName();
            // An empty name or the generic "Стандартная" is replaced by a label derived from the
            // high-performance check.
            if (string.IsNullOrWhiteSpace(active) || active == "Стандартная")
                active = highPerf ? "Высокая производительность" : "Сбалансированная";
            if (_lblPowerPlanState != null) _lblPowerPlanState.Text = "Активная схема питания Windows: " + active;
            if (_lblPowerBtnText != null) _lblPowerBtnText.Text = highPerf ? "Вернуть Сбалансированную" : "Высокая производительность";
        }

        private async Task TogglePowerPlanActionAsync()
        {
            // Ignored while another operation is running, so the plan is not switched mid-task.
            if (_busyOrTroubleshooting) return;
            SetBusy(true);
            SetProgress(35, true, "Переключение схемы питания Windows...");
            try
            {
                bool ok = await DriverEngine.TogglePowerPlanAsync().ConfigureAwait(true);
                RefreshPowerPlanUi();
                string active = DriverEngine.GetActivePowerPlanName();
                SetProgress(100, false, ok ? "Схема питания переключена: " + active : "Отменено: " + active);
                LogMsg(ok
                    ? "[Power] Активна схема питания Windows: " + active
                    : "[Power] Смена отменена (UAC/политика). Текущая схема: " + active);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void RenderRuntimesUi()
        {
            _runtimeGridPanel.Children.Clear();
            // Missing count drives the nav badge: 2 missing shows "-2" in bronze, none shows "OK"
            // in green.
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
                g.Children.Add(dot);

                var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                left.Children.Add(new TextBlock { Text = r.Name, FontSize = 11.6, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis });
                left.Children.Add(new TextBlock { Text = r.Description, FontSize = 10.0, Foreground = B(ColTextDim), Margin = new Thickness(0, 1, 0, 1), TextTrimming = TextTrimming.CharacterEllipsis });
                left.Children.Add(new TextBlock { Text = (r.IsInstalled ? "Установлено · " : "Требуется · ") + r.SizeHint + (r.IsCached ? " · В кэше" : ""), FontSize = 10.1, FontWeight = FontWeights.SemiBold, Foreground = B(r.IsInstalled ? ColLedGreen : ColBronzeDark) });
                Grid.SetColumn(left, 1);
                g.Children.Add(left);

                // Copied to a local so each button's handler keeps its own runtime entry.
                var rtn = r;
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
                // Installed entries still get a clickable button, and it runs the same install
                // call as the missing ones.
                act.Click += async (_, _) => { SetBusy(true); await DriverEngine.InstallRuntimeSpecificAsync(rtn.Id, m => Dispatcher.Invoke(() => LogMsg(m))); SetBusy(false); VerifyDriverStorageIntegrityUi(); };
                Grid.SetColumn(act, 2);
                g.Children.Add(act);

                b.Child = g;
                _runtimeGridPanel.Children.Add(b);
            }
        }

        private async Task InstallMissingRuntimesAsync()
        {
            SetBusy(true);
            SetProgress(0, true, "Синхронизация всех компонентов Windows...");
            await DriverEngine.InstallAllMissingRuntimesAsync(m => Dispatcher.Invoke(() => LogMsg(m)), (p, i, st) => Dispatcher.Invoke(() => SetProgress(p, i, st)));
            SetBusy(false);
            SetProgress(100, false, "Все эталонные библиотеки синхронизированы.");
            RefreshDashboardUi();
            VerifyDriverStorageIntegrityUi();
        }

        private void RefreshWifiPackUi()
        {
            // Re-indexes the Wi-Fi pack folder from disk each time, so the summary reflects the
            // files as they are now.
            _wifiInfs = DriverEngine.IndexOfflinePack(PortablePaths.WiFiDriversDir, null);
            _wifiFolders = DriverEngine.GetWifiPackFolders(_wifiInfs);
            double total = _wifiFolders.Sum(x => x.SizeMb);
            int ids = _wifiInfs.Sum(x => x.MatchedIds.Count);
            _lblWifiSummary.Text = string.Format("WiFi_Drivers · {0} паков · {1:0.0} МБ · {2:N0} HWID", _wifiFolders.Count, total, ids);
            SetNavBadge(_badgeWifi, _wifiFolders.Count.ToString(), null);

            _wifiFoldersPanel.Children.Clear();
            // An empty pack folder shows a hint and skips the list.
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

        #endregion

        #region Moscow archive

        /// <summary>
        /// Fetches the package manifest, then builds a two-level tree: organisation groups, each
        /// holding product expanders with one row per version.
        /// </summary>
        private async Task LoadMoscowDriverPacksUiAsync()
        {
            SetBusy(true);
            SetProgress(0, true, "Синхронизация архива Москва...");
            try
            {
                var dl = new DriverPackageDownloader(_http);
                _moscowPacks = await dl.FetchManifestAsync();
                double total = _moscowPacks.Sum(x => x.SizeMb);
                int installed = _moscowPacks.Count(x => x.IsInstalled);
                // A positive online count means the manifest came from the direct source;
                // otherwise the mirror label is shown.
                int online = DriverPackageDownloader.LastFetchOnlineCount;
                string source = online > 0
                    ? $"прямая ссылка · {_moscowPacks.Count} паков · {online} CDN/HTTPS"
                    : $"ссылки mirror.example · {_moscowPacks.Count} паков";
                _lblMoscowSummary.Text = $"{source} · {total:0} МБ\n{installed} из {_moscowPacks.Count} в кэше · оптимальная сборка";
                var rich = _window.FindName("richInstSummary") as System.Windows.Controls.RichTextBox;
                if (rich != null && rich.Document.Blocks.FirstBlock is System.Windows.Documents.Paragraph summaryPara)
                    AuraLinks.SetLinkedText(summaryPara, _lblMoscowSummary.Text);
                SetNavBadge(_badgeDrivers, _moscowPacks.Count.ToString(), ColBronze);
                _moscowPanel.Children.Clear();

                // Organisations are ordered by their Order value, then by title.
                var orgGroups = _moscowPacks.GroupBy(p => DriverSoftwarePackDownloader.GetOrganizationForProduct(p.Product))
                    .OrderBy(g => g.Key.Order)
                    .ThenBy(g => g.Key.Title);

                System.Windows.Controls.Expander firstExpander = null;

                foreach (var orgGroup in orgGroups)
                {
                    var orgInfo = orgGroup.Key;

                    // Level 1 Expander: Organization group
                    var orgExp = new Expander
                    {
                        Header = CreateSoftwareOrgHeaderUi(orgInfo),
                        IsExpanded = false,
                        Margin = new Thickness(4, 0, 4, 10),
                        Background = B(ColRowBg),
                        BorderBrush = B(ColHairline),
                        BorderThickness = new Thickness(1),
                        Foreground = B(ColInk)
                    };

                    var orgScroll = new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0)
                    };

                    var orgStack = new StackPanel
                    {
                        Margin = new Thickness(0)
                    };

                    // Distinct here compares product names case-sensitively, while the lookups
                    // below compare ignoring case, so names differing only in case produce
                    // repeated expanders with the same rows.
                    var products = orgGroup.Select(p => p.Product).Distinct();

                    foreach (var productName in products)
                    {
                        var packInst = orgGroup.FirstOrDefault(x => string.Equals(x.Product, productName, StringComparison.OrdinalIgnoreCase) && x.IsInstalled);
                        // A product counts as installed if a package receipt exists or any of its
                        // versions is marked installed.
                        bool isInstalled = HasSpecificPackageReceipt(productName) || (packInst != null);

                        // Level 2 Expander: Product / Software title
                        var prodExp = new Expander
                        {
                            Header = CreateSoftwareProductHeaderUi(productName, isInstalled),
                            IsExpanded = false,
                            Margin = new Thickness(10, 0, 10, 8),
                            Background = B(ColWhite),
                            BorderBrush = B(ColHairline),
                            BorderThickness = new Thickness(1),
                            Foreground = B(ColInk)
                        };

                        var prodCard = new Border
                        {
                            Background = B(ColWhite),
                            CornerRadius = new CornerRadius(12),
                            Padding = new Thickness(0),
                            Margin = new Thickness(0)
                        };

                        var prodStack = new StackPanel
                        {
                            Margin = new Thickness(0)
                        };

                        var versionsInGroup = orgGroup.Where(x => string.Equals(x.Product, productName, StringComparison.OrdinalIgnoreCase)).ToList();
                        // When a product has more than one version, every version row, the newest
                        // included, gets the legacy note.
                        bool isLegacySep = versionsInGroup.Count > 1;

                        foreach (var v in versionsInGroup)
                        {
                            var row = new Grid
                            {
                                Margin = new Thickness(14, 8, 14, 8)
                            };
                            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(175) });
                            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });

                            var inf = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                            var titleTb = new TextBlock
                            {
                                Text = v.Name,
                                FontSize = 13.5,
                                FontWeight = FontWeights.SemiBold,
                                Foreground = B(ColInk),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                Margin = new Thickness(0, 0, 0, 2)
                            };
                            inf.Children.Add(titleTb);

                            string verInfo = $"Версия: v{v.Version} · Вес: {v.SizeMb:0.0} МБ";
                            if (isLegacySep)
                            {
                                verInfo += $" · Legacy версия для IL2 Pro";
                            }
                            var verTb = new TextBlock
                            {
                                Text = verInfo,
                                FontSize = 11,
                                Foreground = B(ColTextDim),
                                TextTrimming = TextTrimming.CharacterEllipsis
                            };
                            inf.Children.Add(verTb);

                            var progWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                            if (v.IsInstalled)
                            {
                                var statTb = new TextBlock
                                {
                                    Text = "✓ Установлено и проверено",
                                    FontSize = 11.2,
                                    FontWeight = FontWeights.SemiBold,
                                    Foreground = B(ColLedGreen),
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                                };
                                progWrap.Children.Add(statTb);
                            }
                            else
                            {
                                var pb = new Border
                                {
                                    Height = 6,
                                    CornerRadius = new CornerRadius(3),
                                    Background = B("#EBE6DE"),
                                    Margin = new Thickness(0, 0, 0, 4)
                                };
                                var pbFill = new Border
                                {
                                    Height = 6,
                                    CornerRadius = new CornerRadius(3),
                                    Background = new LinearGradientBrush(
                                        (Color)ColorConverter.ConvertFromString(ColBronze),
                                        (Color)ColorConverter.ConvertFromString("#B08E50"),
                                        new Point(0, 0), new Point(1, 0)),
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                                };
                                pb.Child = pbFill;

                                var progTb = new TextBlock
                                {
                                    Text = "Ожидает очереди USB-Tray...",
                                    FontSize = 10.4,
                                    FontWeight = FontWeights.SemiBold,
                                    Foreground = B(ColBronziHeavy),
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                                    Visibility = Visibility.Hidden
                                };

                                progWrap.Children.Add(pb);
                                progWrap.Children.Add(progTb);
                            }
                            Grid.SetColumn(progWrap, 1);

                            var installWrap = new Border
                            {
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                                VerticalAlignment = VerticalAlignment.Center
                            };
                            if (v.IsInstalled)
                            {
                                var doneB = MakeAqueousBoo(Brushes.White, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B8A52")), FontWeights.SemiBold, 11.2);
                                doneB.Content = "✓ Установлено";
                                doneB.Opacity = 0.88;
                                installWrap.Child = doneB;
                            }
                            else
                            {
                                var dlBtn = MakeRealAqueousButton(IcoDownload, "Применить", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B8A52")), 11.2);
                                dlBtn.Width = 94;
                                dlBtn.Height = 28;
                                // Copied to a local so each button's handler keeps its own version
                                // entry.
                                var comboBox = v;
                                dlBtn.Click += async (_, _) =>
                                {
                                    await DownloadSingleMoscowComboAsync(comboBox, new HashSet<string>());
                                };
                                installWrap.Child = dlBtn;
                            }
                            Grid.SetColumn(installWrap, 2);

                            row.Children.Add(inf);
                            row.Children.Add(progWrap);
                            row.Children.Add(installWrap);
                            prodStack.Children.Add(row);
                        }

                        prodCard.Child = prodStack;
                        prodExp.Content = prodCard;
                        orgStack.Children.Add(prodExp);

                        // The first product under an organisation with Order 0 is preferred for
                        // auto-expanding; otherwise the first organisation expander is used.
                        if (firstExpander == null && orgGroup.Key.Order == 0)
                            firstExpander = prodExp;
                    }

                    orgScroll.Content = orgStack;
                    orgExp.Content = orgScroll;
                    _moscowPanel.Children.Add(orgExp);

                    if (firstExpander == null)
                        firstExpander = orgExp;
                }

                // Only one expander is opened, so the panel does not start fully collapsed.
                if (firstExpander != null)
                {
                    firstExpander.IsExpanded = true;
                }
                _lblMoscowHeader.Text = $"Комплексный архив ПО · {_moscowPacks.Count} продуктов · {_moscowPacks.Select(x => x.Version).Distinct().Count()} версий · {total:0.0} МБ · {source}";
                // A fetch warning, if present, replaces the summary in the progress text, header
                // flash and log.
                SetProgress(100, false, string.IsNullOrEmpty(DriverPackageDownloader.LastFetchWarning)
                    ? $"Комплексный архив: {_moscowPacks.Count} продуктов · {_moscowPacks.Select(x => x.Version).Distinct().Count()} версий · {total:0.0} МБ · {source}"
                    : DriverPackageDownloader.LastFetchWarning);
                FlashInstanceStatusHeader(string.IsNullOrEmpty(DriverPackageDownloader.LastFetchWarning)
                    ? $"Комплексный архив оригинального ПО загружен: {_moscowPacks.Count} продуктов · {_moscowPacks.Select(x => x.Version).Distinct().Count()} версий · {total:0.0} МБ"
                    : DriverPackageDownloader.LastFetchWarning);
                LogMsg(string.IsNullOrEmpty(DriverPackageDownloader.LastFetchWarning)
                    ? $"[DataHand] Комплексный архив ({total:0.0} МБ) загружен из {source}. Готово к синхронизации на 35 слотов TRYP."
                    : $"[DataHand] {DriverPackageDownloader.LastFetchWarning}. Загружено {_moscowPacks.Count} продуктов ({total:0.0} МБ).");
            }
            catch (Exception ex)
            {
                _lblMoscowHeader.Text = "Ошибка синхронизации прямого репозитория";
                LogMsg("[ERROR] Ошибка загрузки архива драйверов: " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        #endregion
    }
}
