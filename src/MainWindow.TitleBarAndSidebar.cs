/*
 * Builds three pieces of the main window's chrome in code: the custom title bar, the left
 * navigation sidebar and a collapsible progress banner. Each builder creates WPF elements, stores
 * the live ones (status labels, dots, badges, progress bar) in fields so other code can update
 * them later, and returns the root element for the caller to place. Sidebar tab buttons and their
 * active markers are appended to the shared _navItems and _navActiveBars lists, and each button's
 * click calls SwitchTab with its index. The banner and its close button start collapsed and are
 * shown by code outside these builders.
 */
using System;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Documents;

namespace SyteTro
{
    public partial class MainWindow : Window
    {
        // ══════════════════════════════════════════════════════════════════════
// Регион: Элементы строительства верхней панели и левого навигатора
// ══════════════════════════════════════════════════════════════════════
private Border BuildTopTitleBar()
{
// Кварцитная хром-полоска с нижней акцентной линией
var header = new Border
{
Background = _brushedHeader,
BorderBrush = MakeChromeHorizontalStrip(),
BorderThickness = new Thickness(0, 0, 0, 1.5),
Padding = new Thickness(14, 0, 10, 0)
};

// Перетаскивание окна за заголовок, двойной клик разворачивает
header.MouseLeftButtonDown += (s, e) =>
{
// A second click on the bar toggles between maximized and normal, then returns so DragMove is not
// started on a double-click.
if (e.ClickCount == 2)
{
WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
return;
}
// The header subscribes to the bubbling MouseLeftButtonDown event. WPF buttons mark that event
// handled, so clicks on the window buttons do not reach this handler and do not start a drag.
if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
{
// DragMove throws when the left button is no longer down when it runs, so the exception is
// swallowed instead of crashing the window.
try { this.DragMove(); } catch { }
}
};

// Three columns: the brand and window-control columns size to their content, and the star column
// in the middle takes whatever width is left.
var grid = new Grid();
grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Логотип
grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Сведения о системе
grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Управление окном

// ── Зона бренда Aura DriverMaster ──
var leftPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
var appIcon = LoadEmbeddedIcon();
// The icon is optional; if LoadEmbeddedIcon returns null, the brand starts directly with the text.
if (appIcon != null)
{
leftPanel.Children.Add(new System.Windows.Controls.Image { Source = appIcon, Width = 24, Height = 24, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
}
leftPanel.Children.Add(new TextBlock
{
Text = "AURA",
FontSize = 13.5,
FontWeight = FontWeights.ExtraBold,
Foreground = B(ColInk),
VerticalAlignment = VerticalAlignment.Center
});
leftPanel.Children.Add(new TextBlock
{
Text = " DriverMaster",
FontSize = 13,
FontWeight = FontWeights.Medium,
Foreground = B(ColTextMuted),
VerticalAlignment = VerticalAlignment.Center
});
leftPanel.Children.Add(new Border
{
Background = B(ColBronzeSoft),
BorderBrush = B(ColBronzeLine),
BorderThickness = new Thickness(1),
CornerRadius = new CornerRadius(5),
Padding = new Thickness(6, 1, 6, 1),
Margin = new Thickness(8, 0, 0, 0),
VerticalAlignment = VerticalAlignment.Center,
Child = new TextBlock
{
Text = "v3.0 PRO",
FontSize = 9.2,
FontFamily = new System.Windows.Media.FontFamily("Consolas"),
FontWeight = FontWeights.Bold,
Foreground = B(ColBronzeDark)
}
});
Grid.SetColumn(leftPanel, 0);
grid.Children.Add(leftPanel);

// ── Зона идентификации железа (центр) ──
_lblTopPcShort = new TextBlock
{
Text = "Определение системы...",
FontSize = 11.2,
Foreground = B(ColTextDim),
HorizontalAlignment = HorizontalAlignment.Center,
VerticalAlignment = VerticalAlignment.Center,
TextTrimming = TextTrimming.CharacterEllipsis,
Margin = new Thickness(16, 0, 16, 0)
};
// The hardware summary sits in the star column with ellipsis trimming, so a long system name is
// cut short instead of pushing the window buttons off the bar.
Grid.SetColumn(_lblTopPcShort, 1);
grid.Children.Add(_lblTopPcShort);

// ── Зона управления и глобального состояния сети (справа) ──
var rightPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

// Онлайн-статус сети
var statusCap = new Border
{
Background = B(ColWhite),
BorderBrush = B(ColBorder),
BorderThickness = new Thickness(1),
CornerRadius = new CornerRadius(11),
Padding = new Thickness(9, 3, 10, 3),
Margin = new Thickness(0, 0, 10, 0),
VerticalAlignment = VerticalAlignment.Center
};
var statusStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
// _dotNetOnline and _lblNetOnline are kept as fields and start in a neutral "checking" state
// (bronze dot, muted text) until network status code replaces them.
_dotNetOnline = new System.Windows.Shapes.Ellipse { Width = 6.5, Height = 6.5, Fill = B(ColBronze), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
_lblNetOnline = new TextBlock { Text = "Проверка сети...", FontSize = 10.6, FontWeight = FontWeights.SemiBold, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center };
statusStack.Children.Add(_dotNetOnline);
statusStack.Children.Add(_lblNetOnline);
statusCap.Child = statusStack;
rightPanel.Children.Add(statusCap);

// Графитовые клавиши системного окна
var btnMin = MakeWinBtn("—", false);
btnMin.Click += (s, e) => WindowState = WindowState.Minimized;

var btnMax = MakeWinBtn("☐", false);
// Same toggle as the header double-click, so both paths keep WindowState consistent.
btnMax.Click += (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

var btnClose = MakeWinBtn("✕", true);
btnClose.Click += (s, e) => this.Close();

// Buttons are added in minimize, maximize, close order, so close ends up at the far right.
rightPanel.Children.Add(btnMin);
rightPanel.Children.Add(btnMax);
rightPanel.Children.Add(btnClose);

Grid.SetColumn(rightPanel, 2);
grid.Children.Add(rightPanel);

header.Child = grid;
return header;
}

/// <summary>
/// Builds the sidebar as a DockPanel, with the GPN card and cache footer pinned to the bottom and
/// the tab list filling the space above. It also fills the GPN, cache and badge fields that other
/// code updates.
/// </summary>
private Border BuildLeftSidebar()
{
var sidebar = new Border
{
Background = _brushedSidebar,
BorderBrush = B(ColBorder),
BorderThickness = new Thickness(0, 0, 1, 0),
Padding = new Thickness(10, 12, 10, 10)
};

// DockPanel fills its last child into the remaining space, so the order in which children are
// added sets the layout.
var docked = new DockPanel();

// ── Низ левого сайдбара: компактная плашка GPN ──
var sidebarFooterStack = new StackPanel();

var gpnMiniCardBorder = new Border
{
Background = B(ColWhite),
BorderBrush = B(ColBorder),
BorderThickness = new Thickness(1),
CornerRadius = new CornerRadius(11),
Padding = new Thickness(10, 9, 10, 10),
Margin = new Thickness(0, 0, 0, 8)
};

var gpnMiniStack = new StackPanel();
var gpnMiniTopRow = new Grid { Margin = new Thickness(0, 0, 0, 5) };
gpnMiniTopRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
gpnMiniTopRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

// The GPN indicator dot starts in the dim colour and is kept as a field so GPN state changes can
// recolour it.
_dotSideGpn = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = B(ColTextDim), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
gpnMiniTopRow.Children.Add(_dotSideGpn);
var gpnMiniLbl = new TextBlock { Text = "Ускоритель GPN", FontSize = 11.4, FontWeight = FontWeights.Bold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center };
Grid.SetColumn(gpnMiniLbl, 1);
gpnMiniTopRow.Children.Add(gpnMiniLbl);
gpnMiniStack.Children.Add(gpnMiniTopRow);

_lblSideGpnStatus = new TextBlock { Text = "Готов · 1 клик", FontSize = 10.2, Foreground = B(ColTextMuted), Margin = new Thickness(0, 0, 0, 8), TextTrimming = TextTrimming.CharacterEllipsis };
gpnMiniStack.Children.Add(_lblSideGpnStatus);

// MakeGraphiteButton hands back the button's inner label through out _lblSideGpnBtn, so the
// caption can later change without rebuilding the button.
_btnSideGpn = MakeGraphiteButton(IcoBolt, "Включить GPN", 29, 7, out _lblSideGpnBtn);
_btnSideGpn.FontSize = 11;
_btnSideGpn.HorizontalAlignment = HorizontalAlignment.Stretch;
_btnSideGpn.ToolTip = "Быстрое подключение Aura GPN для скачивания драйверов NVIDIA/AMD/Intel";
// The handler is async void; ToggleGpnAsync is awaited so that the UI thread
// stays free while the GPN connects.
_btnSideGpn.Click += async (s, e) =>
{
await ToggleGpnAsync();
};
gpnMiniStack.Children.Add(_btnSideGpn);
gpnMiniCardBorder.Child = gpnMiniStack;
sidebarFooterStack.Children.Add(gpnMiniCardBorder);

// Размер локального кэша и кнопка открытия папки
var cacheFooterGrid = new Grid { Margin = new Thickness(2, 0, 2, 0) };
cacheFooterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
cacheFooterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

// The starting text is only a placeholder until cache size code writes a real value into
// _lblSideCache.
_lblSideCache = new TextBlock { Text = "Кэш: 0,0 МБ", FontSize = 10.2, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center };
cacheFooterGrid.Children.Add(_lblSideCache);

var btnFolder = new System.Windows.Controls.Button
{
Content = "Папка",
Background = System.Windows.Media.Brushes.Transparent,
BorderThickness = new Thickness(0),
Foreground = B(ColBronzeDark),
FontSize = 10.4,
FontWeight = FontWeights.SemiBold,
Cursor = System.Windows.Input.Cursors.Hand
};
ApplySmoothButtonTemplate(btnFolder, 4, false, "#1A1918", 0.16);
// The folder button opens PortablePaths.RootDir, the whole portable root, not a cache-only
// subfolder.
btnFolder.Click += (s, e) => OpenFolder(PortablePaths.RootDir);
Grid.SetColumn(btnFolder, 1);
cacheFooterGrid.Children.Add(btnFolder);

sidebarFooterStack.Children.Add(cacheFooterGrid);

// The footer is docked to the bottom and added before navBlock. That way navBlock, as the last
// child, takes the remaining height; adding it first would let it claim the space instead.
DockPanel.SetDock(sidebarFooterStack, Dock.Bottom);
docked.Children.Add(sidebarFooterStack);

// ── Вертикальные пункты навигации ──
var navBlock = new StackPanel();
navBlock.Children.Add(new TextBlock
{
Text = "ЦЕНТР УПРАВЛЕНИЯ",
FontSize = 9.5,
FontWeight = FontWeights.Bold,
Foreground = B(ColTextDim),
Margin = new Thickness(8, 0, 0, 8)
});

// The indices 0 to 4 are passed in the same order as the calls, so each button's position in
// _navItems and _navActiveBars matches the index it hands to SwitchTab.
navBlock.Children.Add(MakeSidebarNavItem(0, IcoRadar, "Сканирование", out _badgeDrivers));
navBlock.Children.Add(MakeSidebarNavItem(1, IcoBolt, "Компоненты", out _badgeComponents));
navBlock.Children.Add(MakeSidebarNavItem(2, IcoWifi, "Wi-Fi / Сеть", out _badgeWifi));
navBlock.Children.Add(MakeSidebarNavItem(3, IcoShield, "Бэкап и Откат", out _badgeBackups));
// The tools tab has no counter, so its badge TextBlock is discarded.
navBlock.Children.Add(MakeSidebarNavItem(4, IcoWrench, "Инструменты", out _));

docked.Children.Add(navBlock);

sidebar.Child = docked;
return sidebar;
}

/// <summary>
/// Creates one tab button and registers its active marker and the button in _navActiveBars and
/// _navItems. Calling it again, for example by building the sidebar twice, appends duplicate
/// entries to both lists.
/// </summary>
private Button MakeSidebarNavItem(int idx, string icoPath, string label, out TextBlock badgeText)
{
// Сборка пункта меню вкладок
var navBtn = new Button
{
Cursor = System.Windows.Input.Cursors.Hand,
Height = 40,
Margin = new Thickness(0, 0, 0, 4),
Padding = new Thickness(0),
Background = System.Windows.Media.Brushes.Transparent,
BorderBrush = System.Windows.Media.Brushes.Transparent,
BorderThickness = new Thickness(1),
HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch
};

var rowGrid = new Grid();
// Column widths are 4 for the marker, 30 for the icon, star for the label and auto for the badge,
// so the badge only takes space once it has content.
rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) }); // Маркер плашки слева
rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) }); // Иконка
rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Название
rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Значок бейджа

// Вертикальный маркер активной вкладки сбоку
var activeMarker = new Border
{
Width = 3,
Height = 20,
CornerRadius = new CornerRadius(1.5),
Background = B(ColBronze),
HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
VerticalAlignment = VerticalAlignment.Center,
Margin = new Thickness(2, 0, 0, 0),
Visibility = Visibility.Collapsed
};
// The marker starts collapsed; tab switching code can reach it through _navActiveBars to show the
// current tab.
_navActiveBars.Add(activeMarker);
Grid.SetColumn(activeMarker, 0);
rowGrid.Children.Add(activeMarker);

// Создание векторного изображения SVG иконки
var iconBox = MakeVectorIcon(icoPath, ColTextMuted, 15, new Thickness(6, 0, 0, 0));
iconBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
Grid.SetColumn(iconBox, 1);
rowGrid.Children.Add(iconBox);

// Название вкладки меню
var itemLbl = new TextBlock
{
Text = label,
FontSize = 12.0,
FontWeight = FontWeights.SemiBold,
Foreground = B(ColInk),
VerticalAlignment = VerticalAlignment.Center,
Margin = new Thickness(4, 0, 4, 0)
};
Grid.SetColumn(itemLbl, 2);
rowGrid.Children.Add(itemLbl);

// Бейдж счетчика найденных элементов (драйверов и т.д.)
var badgeBorder = new Border
{
Background = B(ColRowHover),
BorderBrush = B(ColHairline),
BorderThickness = new Thickness(1),
CornerRadius = new CornerRadius(8),
Padding = new Thickness(6, 1, 6, 1),
Margin = new Thickness(0, 0, 8, 0),
VerticalAlignment = VerticalAlignment.Center,
Visibility = Visibility.Collapsed
};
// Only the inner TextBlock is returned to the caller; its surrounding badgeBorder stays collapsed
// until something makes it visible.
badgeText = new TextBlock
{
Text = "",
FontSize = 9.8,
FontFamily = new System.Windows.Media.FontFamily("Consolas"),
FontWeight = FontWeights.Bold,
Foreground = B(ColTextMuted)
};
badgeBorder.Child = badgeText;
Grid.SetColumn(badgeBorder, 3);
rowGrid.Children.Add(badgeBorder);

navBtn.Content = rowGrid;
ApplySmoothButtonTemplate(navBtn, 9, false, "#1A1918", 0.16);
// The lambda captures the idx parameter, so each button switches to its own tab.
navBtn.Click += (s, e) => SwitchTab(idx);
_navItems.Add(navBtn);
return navBtn;
}

/// <summary>
/// Builds the activity banner: an LED, a title, a percent label and a close button on one row, with
/// a progress bar under them, all wrapped in a ceramic plate. The parts are stored in fields so
/// long-running operations can update them.
/// </summary>
private FrameworkElement BuildActivityProgressBanner()
{
// Закругленный прогресс-баннер
var stack = new StackPanel();

var topGrid = new Grid();
topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
// The two auto columns after the star title keep the percent text and close button at their
// natural width, while the title shrinks with an ellipsis.
topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

// Индикатор активности
_bannerLed = new System.Windows.Shapes.Ellipse { Width = 7.5, Height = 7.5, Fill = B(ColBronze), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
Grid.SetColumn(_bannerLed, 0);
topGrid.Children.Add(_bannerLed);

// Текст объявления процесса (например, сканирование оборудования, монтаж драйверов)
_lblProgressTitle = new TextBlock
{
Text = "Выполняется операция...",
FontSize = 11.6,
FontWeight = FontWeights.SemiBold,
Foreground = B(ColInk),
VerticalAlignment = VerticalAlignment.Center,
TextTrimming = TextTrimming.CharacterEllipsis
};
Grid.SetColumn(_lblProgressTitle, 1);
topGrid.Children.Add(_lblProgressTitle);

// Текстовый индикатор процента выполнения
_lblProgressPct = new TextBlock
{
Text = "•••",
FontSize = 11.8,
FontWeight = FontWeights.ExtraBold,
FontFamily = new System.Windows.Media.FontFamily("Consolas"),
Foreground = B(ColBronzeDark),
Margin = new Thickness(10, 0, 0, 0),
VerticalAlignment = VerticalAlignment.Center
};
Grid.SetColumn(_lblProgressPct, 2);
topGrid.Children.Add(_lblProgressPct);

// Кнопка закрытия баннера
_btnBannerClose = new Button
{
Content = "✕",
Width = 22,
Height = 22,
Margin = new Thickness(8, 0, 0, 0),
Cursor = System.Windows.Input.Cursors.Hand,
Background = System.Windows.Media.Brushes.Transparent,
BorderThickness = new Thickness(0),
Foreground = B(ColTextMuted),
FontSize = 11,
FontWeight = FontWeights.Bold,
Visibility = Visibility.Collapsed,
VerticalAlignment = VerticalAlignment.Center
};
// The close button starts collapsed, so the banner cannot be dismissed until other code shows the
// button.
ApplySmoothButtonTemplate(_btnBannerClose, 5, false, "#1A1918", 0.16);
_btnBannerClose.Click += (s, e) =>
{
// This hides whatever _activityBanner refers to rather than the plate built here, so it only
// closes this banner when that field holds the returned element.
_activityBanner.Visibility = Visibility.Collapsed;
};
Grid.SetColumn(_btnBannerClose, 3);
topGrid.Children.Add(_btnBannerClose);

stack.Children.Add(topGrid);

// Индикатор прогресса
_globalProgress = new ProgressBar
{
Height = 9,
Minimum = 0,
Maximum = 100,
Value = 0,
IsIndeterminate = true,
Margin = new Thickness(0, 6, 0, 0)
};
stack.Children.Add(_globalProgress);

var plate = MakeCeramicPlate(stack, 10, new Thickness(13, 8, 13, 8), new Thickness(14, 10, 14, 0));
// The plate is returned already collapsed, so the banner takes no space until an operation shows
// it.
plate.Visibility = Visibility.Collapsed;
return plate;
}
}
}
