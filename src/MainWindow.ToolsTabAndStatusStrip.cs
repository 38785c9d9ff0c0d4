/*
 * Builds, in code, the window's tools-and-system tab and its bottom status strip, and holds the
 * helpers those panels use. The tab is a two-row grid: a grid of repair tiles on top, then a
 * cockpit with a scrolling hardware passport on the left and cards for the accelerator key and
 * partner links on the right. Building the tab assigns fields such as _passportPanel, the partner
 * link TextBlocks and two tile subtitle blocks. RenderPassportUi, RefreshPartnerLinks and the
 * cache tile therefore only work after the tab is built. PassportRows feeds both the on-screen
 * passport and the clipboard text, so both show the same rows in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SyteTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a root grid with two rows. The Auto row sizes to the tiles, and the star row
        /// gives the cockpit all remaining height. Each tile action calls an existing click handler
        /// with null sender and null arguments.
        /// </summary>
        private FrameworkElement BuildTabToolsAndSystem()
        {
            Grid rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // With three columns, the six tiles fall into two rows of three equal-width cells. The
            // negative horizontal margin cancels the 4-unit side margins of the outer tiles, so
            // the tile edges line up with the cockpit below.
            UniformGrid toolsGrid = new UniformGrid
            {
                Columns = 3,
                Margin = new Thickness(-4, 0, -4, 6)
            };
            // Only the DriverStore and cache tiles keep their subtitle blocks for later updates.
            FrameworkElement t1 = MakeToolTile(IcoVolume, "Починить звук", "Перезапуск Audiosrv + PnP", out _, () => OnFixNoSoundClick(null, null));
            // First-row tiles get a 7-unit bottom margin as the gap between rows. The second row
            // uses 0, so no space is left under the grid.
            t1.Margin = new Thickness(4, 0, 4, 7);
            toolsGrid.Children.Add(t1);

            FrameworkElement t2 = MakeToolTile(IcoWifi, "Сбой сети", "Сброс DNS, Winsock, TCP/IP", out _, () => OnFixNetworkClick(null, null));
            t2.Margin = new Thickness(4, 0, 4, 7);
            toolsGrid.Children.Add(t2);

            FrameworkElement t3 = MakeToolTile(IcoWrench, "Ошибки устройств", "Сброс Код 10 / 22 / 43", out _, () => OnFixAllIssuesClick(null, null));
            t3.Margin = new Thickness(4, 0, 4, 7);
            toolsGrid.Children.Add(t3);

            FrameworkElement t4 = MakeToolTile(IcoDrive, "Чистка DriverStore", "Поиск старых дубликатов OEM", out _lblToolStoreSub, () => OnCleanOldDriversClick(null, null));
            // The subtitle block captured into _lblToolStoreSub stays reachable after the tile is
            // built, so its text can be changed later without finding the tile again.
            t4.Margin = new Thickness(4, 0, 4, 0);
            toolsGrid.Children.Add(t4);

            FrameworkElement t5 = MakeToolTile(IcoShield, "Проверка Windows", "DISM /CheckHealth + PnP", out _, () => OnDismCheckClick(null, null));
            t5.Margin = new Thickness(4, 0, 4, 0);
            toolsGrid.Children.Add(t5);

            // The subtitle starts at zero. The action clears the cache and then calls
            // RefreshCacheSizeUi, so the subtitle shows the new size before the confirmation
            // banner appears.
            FrameworkElement t6 = MakeToolTile(IcoTrash, "Очистить кэш", "Кэш: 0,0 МБ", out _lblToolCacheSub, delegate {
                DriverEngine.ClearDriverCache(AppendLog);
                RefreshCacheSizeUi();
                ShowResultBanner("Кэш загруженных драйверов и каталога очищен.", false);
            });
            t6.Margin = new Thickness(4, 0, 4, 0);
            toolsGrid.Children.Add(t6);

            Grid.SetRow(toolsGrid, 0);
            rootGrid.Children.Add(toolsGrid);

            Grid cockpitGrid = new Grid();
            // Proportional columns 1.18* and 1* with a fixed 11-unit gap. For example, at 1000
            // units wide, 989 units remain after the gap: the passport gets about 535 and the
            // right column about 454.
            cockpitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.18, GridUnitType.Star) });
            cockpitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(11) });
            cockpitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The header is docked to the top, and the scroll viewer added last fills the rest.
            // This is because a DockPanel stretches its last child by default.
            DockPanel leftDock = new DockPanel();
            Grid passportHeader = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            passportHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            passportHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            passportHeader.Children.Add(new TextBlock { Text = "Паспорт ПК", FontSize = 13.8, FontWeight = FontWeights.Bold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center });
            StackPanel passportActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Button btnHtml = MakeAluminumButton(IcoFile, "HTML отчёт", 27, 7);
            btnHtml.Margin = new Thickness(0, 0, 6, 0);
            btnHtml.Click += delegate { ExportHtmlPassportReport(); };
            passportActions.Children.Add(btnHtml);
            Button btnCopy = MakeAluminumButton(IcoCopy, "Копировать", 27, 7);
            btnCopy.Click += delegate { CopyPassportReport(); };
            passportActions.Children.Add(btnCopy);
            Grid.SetColumn(passportActions, 1);
            passportHeader.Children.Add(passportActions);
            DockPanel.SetDock(passportHeader, Dock.Top);
            leftDock.Children.Add(passportHeader);

            ScrollViewer passportScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The passport panel starts empty. RenderPassportUi fills it once a scan with a
            // passport exists.
            _passportPanel = new StackPanel();
            passportScroll.Content = _passportPanel;
            leftDock.Children.Add(passportScroll);

            Grid leftCard = MakeCeramicPlate(leftDock, 13, new Thickness(14, 11, 14, 11), new Thickness(0));
            Grid.SetColumn(leftCard, 0);
            cockpitGrid.Children.Add(leftCard);

            StackPanel rightCol = new StackPanel();

            StackPanel vpnInner = new StackPanel();
            Grid vpnHeader = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            vpnHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            vpnHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            vpnHeader.Children.Add(new TextBlock { Text = "Ускоритель Aura GPN", FontSize = 13.2, FontWeight = FontWeights.Bold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center });
            // Small state label in the card header, right-aligned in the Auto column. It starts
            // with a "ready" text.
            _lblVpnMiniState = new TextBlock { Text = "Готов", FontSize = 10.8, FontWeight = FontWeights.SemiBold, Foreground = B(ColBronzeDark), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_lblVpnMiniState, 1);
            vpnHeader.Children.Add(_lblVpnMiniState);
            vpnInner.Children.Add(vpnHeader);

            // The selection handler is attached while the combo box is still empty, so it fires
            // for items added or selected later.
            _cmbVpnNodes = new ComboBox { Height = 29, Margin = new Thickness(0, 0, 0, 7) };
            _cmbVpnNodes.SelectionChanged += OnVpnNodesSelectionChanged;
            vpnInner.Children.Add(_cmbVpnNodes);

            Grid inputGrid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Border txtBoxBorder = new Border { Height = 29, Background = B(ColRowBg), BorderBrush = B(ColBorder), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 0, 8, 0) };
            _txtVpnInput = new TextBox { Text = "", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = B(ColInk), FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center };
            // The placeholder and the text box share one grid cell. The transparent box lets the
            // placeholder show through, and the placeholder ignores hit tests, so clicks land in
            // the box.
            Grid inputMaskGrid = new Grid();
            TextBlock keyPlaceholder = new TextBlock { Text = "Свой ключ / подписка Aura GPN (опционально)", Foreground = B("#9C9790"), FontSize = 10.4, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            // Any non-empty text hides the placeholder, including spaces only. It shows again only
            // when the box is fully empty. The handler is attached after Text is set to empty, so
            // it does not run during construction.
            _txtVpnInput.TextChanged += delegate { keyPlaceholder.Visibility = string.IsNullOrEmpty(_txtVpnInput.Text) ? Visibility.Visible : Visibility.Collapsed; };
            inputMaskGrid.Children.Add(keyPlaceholder);
            inputMaskGrid.Children.Add(_txtVpnInput);
            txtBoxBorder.Child = inputMaskGrid;
            Grid.SetColumn(txtBoxBorder, 0);
            inputGrid.Children.Add(txtBoxBorder);
            Button btnApply = MakeAluminumButton(IcoCheck, "Применить", 29, 7);
            // Input is trimmed before the empty check, so whitespace-only text is rejected with a
            // banner instead of being sent to the import.
            btnApply.Click += async delegate { string val = (_txtVpnInput.Text ?? "").Trim(); if (string.IsNullOrEmpty(val)) { ShowResultBanner("Сначала вставь свой ключ или ссылку подписки.", false); return; } await ImportVpnKeyOrSubscriptionAsync(); };
            Grid.SetColumn(btnApply, 2);
            inputGrid.Children.Add(btnApply);
            vpnInner.Children.Add(inputGrid);

            // Stretched to the full card width, unlike the buttons next to the text boxes, which
            // keep their Auto column width.
            Button btnInstallVpn = MakeAluminumButton(IcoDownload, "Установить Aura Gen3 клиенту", 29, 7);
            btnInstallVpn.HorizontalAlignment = HorizontalAlignment.Stretch;
            btnInstallVpn.Click += OnDownloadVpnClick;
            vpnInner.Children.Add(btnInstallVpn);

            rightCol.Children.Add(MakeCeramicPlate(vpnInner, 13, new Thickness(13, 11, 13, 11), new Thickness(0, 0, 0, 9)));

            StackPanel partnerInner = new StackPanel();
            partnerInner.Children.Add(new TextBlock { Text = "Экосистема и партнёрка", FontSize = 13.2, FontWeight = FontWeights.Bold, Foreground = B(ColInk), Margin = new Thickness(0, 0, 0, 7) });
            
            Grid rowRef = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            rowRef.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowRef.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            rowRef.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Border refBoxBorder = new Border { Height = 29, Background = B(ColRowBg), BorderBrush = B(ColBorder), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 0, 8, 0) };
            // Starts from the saved partner code, or from "master" when none is saved. The URL
            // builders use the same fallback.
            _txtPartnerRef = new TextBox { Text = _profile.PartnerRefCode ?? "master", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = B(ColInk), FontWeight = FontWeights.SemiBold, FontSize = 11.2, VerticalContentAlignment = VerticalAlignment.Center };
            refBoxBorder.Child = _txtPartnerRef;
            Grid.SetColumn(refBoxBorder, 0);
            rowRef.Children.Add(refBoxBorder);
            Button btnSaveRef = MakeAluminumButton(IcoCheck, "Сохранить", 29, 7);
            // Blank or whitespace-only input is not rejected: it falls back to "master". The
            // profile is saved before RefreshPartnerLinks, so the link labels and the stored code
            // show the same value.
            btnSaveRef.Click += delegate { string val = (_txtPartnerRef.Text ?? "").Trim(); if (string.IsNullOrEmpty(val)) val = "master"; _profile.PartnerRefCode = val; _profile.Save(PortablePaths.RootDir); RefreshPartnerLinks(); ShowResultBanner("Код партнёра сохранён: " + val, false); };
            Grid.SetColumn(btnSaveRef, 2);
            rowRef.Children.Add(btnSaveRef);
            partnerInner.Children.Add(rowRef);

            // The open and copy delegates call the URL builder each time they run, so they always
            // use the current partner code. The link label's text comes only from
            // RefreshPartnerLinks.
            partnerInner.Children.Add(MakeCompactLinkRow("AURA DriverMaster v3.0 PRO", out _lblPartnerDriverMasterLink, delegate { OpenUrl(BuildPartnerDriverMasterUrl()); }, delegate { Clipboard.SetText(BuildPartnerDriverMasterUrl()); ShowResultBanner("Ссылка DriverMaster скопирована.", false); }));
            partnerInner.Children.Add(MakeCompactLinkRow("Aura Gen3 (GPN)", out _lblPartnerAuraLink, delegate { OpenUrl(BuildPartnerAuraUrl()); }, delegate { Clipboard.SetText(BuildPartnerAuraUrl()); ShowResultBanner("Ссылка Aura Gen3 скопирована.", false); }));
            partnerInner.Children.Add(MakeCompactLinkRow("PROMETEY // Аудитор v2.0", out _lblPartnerPrometeyLink, delegate { OpenUrl(BuildPartnerPrometeyUrl()); }, delegate { Clipboard.SetText(BuildPartnerPrometeyUrl()); ShowResultBanner("Ссылка PROMETEY скопирована.", false); }));

            rightCol.Children.Add(MakeCeramicPlate(partnerInner, 13, new Thickness(13, 11, 13, 10), new Thickness(0)));

            // The right column scrolls on its own, apart from the passport's scroll viewer on the
            // left.
            ScrollViewer scrollRight = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rightCol };
            Grid.SetColumn(scrollRight, 2);
            cockpitGrid.Children.Add(scrollRight);

            Grid.SetRow(cockpitGrid, 1);
            rootGrid.Children.Add(cockpitGrid);

            return rootGrid;
        }

        /// <summary>
        /// The passport as label and value pairs, shared by the card and the clipboard text; an
        /// empty value shows as a dash.
        /// </summary>
        private static List<KeyValuePair<string, string>> PassportRows(SystemPassport p)
        {
            var rows = new List<KeyValuePair<string, string>>();
            // Null or whitespace-only values become a dash; other values are trimmed. For example,
            // the board row with an empty vendor and product "X" gives " X", shown as "X". With
            // both empty, it gives " ", shown as a dash.
            Action<string, string> add = (k, v) => rows.Add(new KeyValuePair<string, string>(k, string.IsNullOrWhiteSpace(v) ? "—" : v.Trim()));
            add("Компьютер", p.ComputerName);
            add("Производитель", p.Manufacturer);
            add("Модель", p.Model);
            add("Плата", p.BaseBoardVendor + " " + p.BaseBoardProduct);
            add("BIOS", p.BiosVersion);
            // The core count is appended only when it is positive, so a zero count leaves just the
            // CPU name.
            add("Процессор", p.CpuName + (p.CpuCores > 0 ? " · ядер: " + p.CpuCores : ""));
            // Uses one decimal place with the current culture's separator; for example, 15.94 GB
            // appears as 15,9 or 15.9. This row never shows a dash, because the formatted text is
            // never blank.
            add("ОЗУ", string.Format("{0:0.0} ГБ · загрузка {1}%", p.RamTotalGb, p.MemoryLoadPercent));
            add("Windows", p.OsCaption + " " + p.OsBuild + " " + p.OsArch);
            // An empty list joins to an empty string, so the row shows a dash.
            add("Видео", string.Join(", ", p.Gpus));
            add("Диски", string.Join(", ", p.Disks));
            add("Сеть", string.Join(", ", p.NetworkAdapters));
            add("Диск C:", string.Format("свободно {0:0.0} из {1:0.0} ГБ", p.SystemDriveFreeGb, p.SystemDriveTotalGb));
            add("Secure Boot", p.SecureBootStatus);
            add("TPM", p.TpmStatus);
            add("Аптайм", p.UptimeText);
            add("Отпечаток", p.HardwareFingerprint);
            return rows;
        }

        /// <summary>
        /// Clears the panel first, so repeated calls replace the rows instead of adding duplicates.
        /// With no scan or no passport, the panel is left empty. Each row has a fixed 104-unit
        /// label column and a value column that wraps.
        /// </summary>
        private void RenderPassportUi()
        {
            _passportPanel.Children.Clear();
            if (_scan == null || _scan.Passport == null) return;
            foreach (KeyValuePair<string, string> kv in PassportRows(_scan.Passport))
            {
                Grid row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new TextBlock { Text = kv.Key, FontSize = 10.8, Foreground = B(ColTextMuted) });
                TextBlock val = new TextBlock { Text = kv.Value, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(val, 1);
                row.Children.Add(val);
                _passportPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Needs a completed scan. The file name comes from the passport's slug, so a second export
        /// for the same machine overwrites the earlier file. UTF8Encoding(true) writes a byte order
        /// mark. OpenUrl is given the local file path to open the report. Any failure while writing
        /// or opening shows an error banner instead of propagating.
        /// </summary>
        private void ExportHtmlPassportReport()
        {
            if (_scan == null) { ShowResultBanner("Сначала выполните сканирование ПК.", true); return; }
            try
            {
                string path = System.IO.Path.Combine(PortablePaths.ReportsDir, "Passport_" + _scan.Passport.BuildSafeFolderSlug() + ".html");
                System.IO.File.WriteAllText(path, HardwareEngine.BuildHtmlPassportReport(_scan), new System.Text.UTF8Encoding(true));
                OpenUrl(path);
                ShowResultBanner("HTML-отчёт сохранён: " + System.IO.Path.GetFileName(path), false);
            }
            catch (Exception ex) { ShowResultBanner("Не удалось сохранить HTML-отчёт: " + ex.Message, true); }
        }

        private void CopyPassportReport()
        {
            if (_scan == null) { ShowResultBanner("Сначала выполните сканирование ПК.", true); return; }
            // The text is one header line with the app version, then one "label: value" line per
            // passport row, separated by Environment.NewLine.
            string text = "Паспорт ПК · AURA DriverMaster v" + PortablePaths.AppVersion + Environment.NewLine
                + string.Join(Environment.NewLine, PassportRows(_scan.Passport).Select(kv => kv.Key + ": " + kv.Value));
            // Clipboard access can throw while another process holds the clipboard.
            try { Clipboard.SetText(text); ShowResultBanner("Паспорт ПК скопирован в буфер обмена.", false); }
            catch { ShowResultBanner("Буфер обмена занят другой программой — повторите.", true); }
        }

        private void RefreshPartnerLinks()
        {
            // Works only after BuildTabToolsAndSystem has assigned the three link labels, and must
            // run again whenever the partner code changes.
            _lblPartnerDriverMasterLink.Text = BuildPartnerDriverMasterUrl();
            _lblPartnerAuraLink.Text = BuildPartnerAuraUrl();
            _lblPartnerPrometeyLink.Text = BuildPartnerPrometeyUrl();
        }

        /// <summary>
        /// The partner code is escaped with Uri.EscapeDataString, so a code such as "a b&amp;c" is
        /// sent as "a%20b%26c" and cannot break the query string. A null code uses "master".
        /// </summary>
        private string BuildPartnerDriverMasterUrl() { return "https://app.example/drivermaster?ref=" + Uri.EscapeDataString(_profile.PartnerRefCode ?? "master"); }
        private string BuildPartnerAuraUrl() { return "https://vpnportal.example/?ref=" + Uri.EscapeDataString(_profile.PartnerRefCode ?? "master"); }
        private string BuildPartnerPrometeyUrl() { return "https://auditor.vendor.example/?ref=" + Uri.EscapeDataString(_profile.PartnerRefCode ?? "master"); }

        /// <summary>
        /// A title over a clickable link, with a copy button on the right. The link TextBlock is
        /// returned through link so its text can be rebuilt when the partner code changes.
        /// </summary>
        private FrameworkElement MakeCompactLinkRow(string title, out TextBlock link, Action open, Action copy)
        {
            // Star column for the title and link, which are trimmed with an ellipsis, and an Auto
            // column for the copy button. The link's Text is not set here; the caller fills it.
            Grid g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel textSp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            textSp.Children.Add(new TextBlock { Text = title, FontSize = 11.2, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis });
            link = new TextBlock { FontSize = 10.2, Foreground = B(ColBronzeDark), Cursor = Cursors.Hand, TextDecorations = TextDecorations.Underline, TextTrimming = TextTrimming.CharacterEllipsis };
            // The link opens on mouse-up over the TextBlock, because a plain TextBlock has no
            // Click event.
            link.MouseLeftButtonUp += delegate { open(); };
            textSp.Children.Add(link);
            g.Children.Add(textSp);
            // The copy button has an empty caption, so only its icon shows; the tooltip explains
            // what it does.
            Button btnCopy = MakeAluminumButton(IcoCopy, "", 25, 6);
            btnCopy.Padding = new Thickness(6, 0, 6, 0);
            btnCopy.ToolTip = "Копировать ссылку";
            btnCopy.Click += delegate { copy(); };
            Grid.SetColumn(btnCopy, 1);
            g.Children.Add(btnCopy);
            return g;
        }

        /// <summary>
        /// The whole tile is one button whose content is an icon box beside a title and a subtitle.
        /// The subtitle TextBlock is returned through subBlock so callers can update it; callers
        /// that don't need it discard it with _. The returned element is the button itself.
        /// </summary>
        private FrameworkElement MakeToolTile(string icoPath, string title, string sub, out TextBlock subBlock, Action onClick)
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border iconBorder = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(9),
                Background = B(ColRowBg),
                BorderBrush = B(ColHairline),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = MakeVectorIcon(icoPath, ColBronzeDark, 16, new Thickness(0))
            };
            g.Children.Add(iconBorder);

            StackPanel textSp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textSp.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis });
            subBlock = new TextBlock { Text = sub, FontSize = 10.2, Foreground = B(ColTextMuted), Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            textSp.Children.Add(subBlock);
            Grid.SetColumn(textSp, 1);
            g.Children.Add(textSp);

            // Stretching the content horizontally lets the star text column take the tile's width,
            // so long titles and subtitles are trimmed with an ellipsis instead of widening the
            // tile.
            Button btn = new Button
            {
                Cursor = Cursors.Hand,
                Padding = new Thickness(10, 7, 10, 7),
                Background = MakeVertGrad(ColWhite, "#F8F6F2"),
                BorderBrush = B(ColBorder),
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = g
            };
            ApplySmoothButtonTemplate(btn, 11, false, "#1A1918", 0.16);
            // The action is wrapped in the Click handler, so the caller only supplies a
            // parameterless Action.
            btn.Click += delegate { onClick(); };

            return btn;
        }

        /// <summary>
        /// Two rows: a fixed 28-unit header with the last log line and the drawer toggle, and a
        /// star row for the log body, which starts collapsed. With the 1-unit top border, the
        /// collapsed strip needs 29 units, the height ToggleLogDrawer uses when collapsed.
        /// </summary>
        private Border BuildStatusStrip()
        {
            Border stripBorder = new Border
            {
                Background = _brushedHeader,
                BorderBrush = B(ColBorder),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 0, 12, 0)
            };

            Grid stripGrid = new Grid();
            stripGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            stripGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Shows a "ready" message at first, and long messages are trimmed with an ellipsis so
            // the toggle button keeps its space.
            _lblLastLog = new TextBlock { Text = "Готов к работе", FontSize = 10.8, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(_lblLastLog, 0);
            headerGrid.Children.Add(_lblLastLog);

            _btnToggleLog = new Button
            {
                Content = "Журнал ▲",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = B(ColInk),
                FontSize = 10.8,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            ApplySmoothButtonTemplate(_btnToggleLog, 4, false, "#1A1918", 0.16);
            _btnToggleLog.Click += delegate { ToggleLogDrawer(); };
            Grid.SetColumn(_btnToggleLog, 1);
            headerGrid.Children.Add(_btnToggleLog);

            Grid.SetRow(headerGrid, 0);
            stripGrid.Children.Add(headerGrid);

            _logDrawerBody = new Border
            {
                Visibility = Visibility.Collapsed,
                Background = B(ColWhite),
                BorderBrush = B(ColHairline),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(6, 4, 6, 6)
            };

            // Read-only, monospaced and wrapping, with a vertical scrollbar only when the text
            // overflows.
            _txtLog = new TextBox
            {
                IsReadOnly = true,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = B(ColInk),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10.4,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.Wrap
            };
            _logDrawerBody.Child = _txtLog;

            Grid.SetRow(_logDrawerBody, 1);
            stripGrid.Children.Add(_logDrawerBody);

            stripBorder.Child = stripGrid;
            return stripBorder;
        }

        /// <summary>
        /// The flag, the row height, the drawer's visibility and the button arrow change together,
        /// so they must stay in step. Expanded, the row is 150 units: 29 for the header and border,
        /// leaving 121 for the log body, minus its padding and border. Collapsed, it is 29 units
        /// and the body is hidden.
        /// </summary>
        private void ToggleLogDrawer()
        {
            _logExpanded = !_logExpanded;
            _logRowDef.Height = new GridLength(_logExpanded ? 150 : 29);
            _logDrawerBody.Visibility = _logExpanded ? Visibility.Visible : Visibility.Collapsed;
            _btnToggleLog.Content = _logExpanded ? "Журнал ▼" : "Журнал ▲";
        }

        private bool IsDeviceIgnored(DeviceEntry d)
        {
            // A null device or a null ignore list means the device is not ignored. Otherwise a
            // device is ignored when its DeviceId is in the profile's list.
            if (d == null || _profile.IgnoredDeviceIds == null) return false;
            return _profile.IgnoredDeviceIds.Contains(d.DeviceId);
        }

        private List<DeviceEntry> GetInstallableDevices()
        {
            if (_scan == null) return new List<DeviceEntry>();
            // Without a scan, this returns a new empty list rather than null. A device qualifies
            // when it is not ignored and either has an available update, or is healthy with an
            // offline INF match path. For example, a healthy device with neither is left out,
            // while a faulty device that has an update is included. ToList returns a separate
            // list.
            return _scan.Devices.Where(d => !IsDeviceIgnored(d) && (d.AvailableUpdate != null || (d.Health == DeviceHealthStatus.Healthy && !string.IsNullOrEmpty(d.OfflineInfMatchPath)))).ToList();
        }
    }
}
