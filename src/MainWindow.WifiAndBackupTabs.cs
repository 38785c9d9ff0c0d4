/*
 * Builds the visual trees for two tabs of the main window: one for offline network drivers and
 * network reset, and one for driver and Wi-Fi backups. Each builder lays out a Grid, wraps each
 * section in a plate from MakeCeramicPlate, wires button clicks to handlers and returns the root
 * for the caller to place. The summary and hint labels, the backup check box and the three list
 * panels are kept in window fields, so they stay reachable after the tree is returned. Each field
 * is assigned only when its builder runs, so calling a builder again points the field at the new
 * elements.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SyteTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Three rows: an auto-height toolbar plate, an auto-height CDN pack plate, and a star row.
        /// The star row gives the folder list all remaining height, so its ScrollViewer scrolls
        /// instead of growing the tab.
        /// </summary>
        private FrameworkElement BuildTabWifiAndNet()
        {
            Grid g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid controls = new Grid();
            // The title column takes the leftover width while the button column sizes to its
            // buttons, which pins the buttons to the right edge.
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel titleSp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            // Starts with placeholder text and is kept in a field, so the summary can be replaced
            // after this method returns.
            _lblWifiSummary = new TextBlock { Text = "Офлайн-база WiFi_Drivers · сканирование...", FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = B(ColInk) };
            titleSp.Children.Add(_lblWifiSummary);
            titleSp.Children.Add(new TextBlock { Text = "Мгновенная установка сетевых драйверов даже на чистый ПК без интернета", FontSize = 11.0, Foreground = B(ColTextMuted), Margin = new Thickness(0, 2, 0, 0) });
            controls.Children.Add(titleSp);

            StackPanel btnSp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // The out value from MakeBronzeObsidianButton is discarded; only the button itself is
            // used here.
            Button instBtn = MakeBronzeObsidianButton(IcoWifi, "Установить Wi-Fi", 33, 8, out _);
            instBtn.Margin = new Thickness(0, 0, 6, 0);
            instBtn.Click += BtnOfflineWifi_Click;
            btnSp.Children.Add(instBtn);

            Button exportBtn = MakeAluminumButton(IcoDownload, "С этого ПК", 33, 8);
            exportBtn.Margin = new Thickness(0, 0, 6, 0);
            // The lambda is async void, so the click handler returns at the first await and the
            // export continues without blocking the UI thread.
            exportBtn.Click += async (s, e) => { await ExportNetworkDriversFromThisPcAsync(); };
            btnSp.Children.Add(exportBtn);

            Button resetBtn = MakeAluminumButton(IcoRefresh, "Сброс сети", 33, 8);
            resetBtn.Margin = new Thickness(0, 0, 6, 0);
            resetBtn.ToolTip = "Сброс DNS-кэша, Winsock и стека TCP/IP Windows";
            resetBtn.Click += OnNetworkResetClick;
            btnSp.Children.Add(resetBtn);

            // An empty caption gives an icon-only button, so the tooltip is what names its action;
            // the red foreground sets it apart from the other buttons.
            Button delBtn = MakeAluminumButton(IcoTrash, "", 33, 8);
            delBtn.Padding = new Thickness(9, 0, 9, 0);
            delBtn.Foreground = B(ColLedRed);
            delBtn.ToolTip = "Очистить папку WiFi_Drivers\\";
            delBtn.Click += (s, e) => { ClearWifiFolderAction(); };
            btnSp.Children.Add(delBtn);

            // Column 1 is the auto-width column; without this the button strip would sit in column
            // 0 on top of the title.
            Grid.SetColumn(btnSp, 1);
            controls.Children.Add(btnSp);

            Grid topPlate = MakeCeramicPlate(controls, 13, new Thickness(15, 11, 15, 11), new Thickness(0, 0, 0, 9));
            Grid.SetRow(topPlate, 0);
            g.Children.Add(topPlate);

            StackPanel mskContent = new StackPanel();
            mskContent.Children.Add(new TextBlock { Text = "CDN обновлений сетевых архивов (Москва · updates.example · 3 зеркала · HTTP Range · SHA-256)", FontSize = 11.2, FontWeight = FontWeights.SemiBold, Foreground = B(ColTextMuted), Margin = new Thickness(0, 0, 0, 7) });
            // Added empty; only the field gives later access to this panel.
            _mskPacksPanel = new StackPanel();
            mskContent.Children.Add(_mskPacksPanel);

            Grid mskPlate = MakeCeramicPlate(mskContent, 12, new Thickness(14, 10, 14, 10), new Thickness(0, 0, 0, 9));
            Grid.SetRow(mskPlate, 1);
            g.Children.Add(mskPlate);

            ScrollViewer svWifi = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Two fixed columns, and UniformGrid sizes every folder cell equally, so an odd folder
            // count leaves the last row half filled.
            _wifiFoldersPanel = new UniformGrid { Columns = 2, VerticalAlignment = VerticalAlignment.Top };
            svWifi.Content = _wifiFoldersPanel;
            // Zero outer margin because this is the last row and no plate follows it.
            Grid folderPlate = MakeCeramicPlate(svWifi, 13, new Thickness(10, 9, 10, 9), new Thickness(0));
            Grid.SetRow(folderPlate, 2);
            g.Children.Add(folderPlate);

            return g;
        }

        /// <summary>
        /// A fixed 310-unit action column, a 12-unit gap column, and a star column so the archive
        /// list takes the rest of the width.
        /// </summary>
        private FrameworkElement BuildTabBackup()
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel left = new StackPanel();
            left.Children.Add(new TextBlock { Text = "Бэкап и защита системы", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = B(ColInk) });
            left.Children.Add(new TextBlock { Text = "Полный экспорт всех сторонних драйверов и Wi-Fi профилей на флешку перед переустановкой Windows или обновлением.", FontSize = 11.2, Foreground = B(ColTextMuted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 11) });

            Border pcHintBorder = new Border { Background = B(ColRowBg), BorderBrush = B(ColHairline), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 10) };
            // Placeholder text; the field lets the PC description be filled in after the tree is
            // built.
            _lblBackupPcHint = new TextBlock { Text = "Определение ПК...", FontSize = 11.0, FontWeight = FontWeights.SemiBold, Foreground = B(ColInk), TextWrapping = TextWrapping.Wrap };
            pcHintBorder.Child = _lblBackupPcHint;
            left.Children.Add(pcHintBorder);

            // Starts checked and is kept in a field; this method never reads its state.
            _chkBackupWifi = new CheckBox { Content = "Сохранить пароли Wi-Fi сетей", IsChecked = true, Margin = new Thickness(2, 0, 0, 12) };
            left.Children.Add(_chkBackupWifi);

            Button backBtn = MakeBronzeObsidianButton(IcoDownload, "Снять полный бэкап", 36, 9, out _);
            backBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            backBtn.Margin = new Thickness(0, 0, 0, 8);
            backBtn.Click += OnCreateBackupClick;
            left.Children.Add(backBtn);

            Button restBtn = MakeAluminumButton(IcoShield, "Создать точку восстановления", 33, 8);
            restBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            restBtn.Click += OnCreateRestorePointClick;
            left.Children.Add(restBtn);

            Grid leftPlate = MakeCeramicPlate(left, 13, new Thickness(15, 13, 15, 13), new Thickness(0));
            // Top alignment lets the left plate fit its content instead of stretching to the row
            // height, which the right plate can make taller.
            leftPlate.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(leftPlate, 0);
            g.Children.Add(leftPlate);

            // The title docks to the top, and the ScrollViewer, added last, fills the remaining
            // space because LastChildFill defaults to true. That bounded height is what lets the
            // backup list scroll.
            DockPanel right = new DockPanel();
            TextBlock rt = new TextBlock { Text = "Сохранённые архивы драйверов (офлайн-восстановление в 1 клик)", FontSize = 12.2, FontWeight = FontWeights.Bold, Foreground = B(ColInk), Margin = new Thickness(2, 0, 0, 9) };
            DockPanel.SetDock(rt, Dock.Top);
            right.Children.Add(rt);

            ScrollViewer backScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _backupListPanel = new StackPanel();
            backScroll.Content = _backupListPanel;
            right.Children.Add(backScroll);

            Grid rightPlate = MakeCeramicPlate(right, 13, new Thickness(14, 13, 14, 13), new Thickness(0));
            Grid.SetColumn(rightPlate, 2);
            g.Children.Add(rightPlate);

            return g;
        }
    }
}
