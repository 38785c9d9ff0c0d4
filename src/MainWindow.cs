/*
 * Builds the main window entirely in code. The constructor loads the profile from the portable
 * root, creates three cached titanium brushes, sizes a borderless but resizable window, merges a
 * XAML style dictionary and then calls BuildLayout. BuildLayout nests a three-row root grid (title
 * bar, body, status strip) inside a bezel frame. The body holds the sidebar and a content column
 * with an activity banner and five stacked tab panels, and BuildLayout ends by showing tab 0.
 * SwitchTab relies on _tabPanels and _navItems sharing one index order. Colour constants are hex
 * strings and icon constants are path-geometry strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SyteTro {
    /// <summary>
    /// Главное окно AURA DriverMaster v3.0 — «Precision Graphite Titanium» / Industrial Power OS.
    /// </summary>
    public partial class MainWindow : Window {
        // === ПАЛИТРА (в точности из макета) ===
        // Графитные метал-карты и тонкие бронзовые линии без лишних теней и яркого свечения.
        private const string ColWhite = "#FFFFFF";
        /// <summary>
        /// Colours are #RRGGBB hex strings; SwitchTab, for example, passes ColWhite and ColBorder
        /// to B for the active sidebar item and uses plain transparent brushes for the rest.
        /// </summary>
        private const string ColCeramic = "#FAF9F7";
        private const string ColRowBg = "#F6F4F1";
        private const string ColRowHover = "#EFECE7";
        private const string ColBorder = "#CFCAC2";
        private const string ColHairline = "#E6E2DC";
        private const string ColInk = "#161514";
        private const string ColTextMuted = "#625E57";
        private const string ColTextDim = "#8C877F";

        private const string ColGraphite1 = "#2B2927";
        private const string ColGraphite2 = "#141312";

        private const string ColBronze = "#9C6D3B";
        private const string ColBronzeDark = "#7E552A";
        private const string ColBronzeSoft = "#F7EFE5";
        private const string ColBronzeLine = "#D7B996";

        /// <summary>
        /// The red LED colour has a pale "Soft" background partner (ColRedSoft), and ColGreenSoft
        /// is the pale counterpart to the green, but the amber LED colour has no soft partner.
        /// </summary>
        private const string ColLedGreen = "#15803D";
        private const string ColGreenSoft = "#EEF8F1";
        private const string ColLedAmber = "#B45309";
        private const string ColLedRed = "#B91C1C";
        private const string ColRedSoft = "#FDF2F2";

        // === SVG-ПУТИ ИКОНОК (из макета) ===
        private const string IcoRadar = "M12,2 A10,10 0 1,0 22,12 M12,6 A6,6 0 1,0 18,12 M12,12 L19,5 M12,12 m-1.5,0 a1.5,1.5 0 1,0 3,0 a1.5,1.5 0 1,0 -3,0";
        /// <summary>
        /// Each icon string uses WPF path markup: M moves, L draws a line, H and V draw horizontal
        /// and vertical lines, A draws an elliptical arc, C draws a cubic curve and Z closes the
        /// figure. Lowercase letters, as in IcoRadar, are relative to the previous point. No
        /// coordinate exceeds 22, so the icons share one small square frame.
        /// </summary>
        private const string IcoRefresh = "M21,12 A9,9 0 1,1 18.36,5.64 L21,8 M21,3 V8 H16";
        private const string IcoDownload = "M12,3 V15 M7,10 L12,15 L17,10 M4,20 H20";
        private const string IcoLink = "M14,3 H21 V10 M10,14 L21,3 M18,13 V19 A2,2 0 0,1 16,21 H5 A2,2 0 0,1 3,19 V8 A2,2 0 0,1 5,6 H11";
        private const string IcoTrash = "M3,6 H21 M8,6 V4 A1,1 0 0,1 9,3 H15 A1,1 0 0,1 16,4 V6 M19,6 L18,20 A2,2 0 0,1 16,22 H8 A2,2 0 0,1 6,20 L5,6";
        private const string IcoCopy = "M9,9 H20 V20 H9 Z M5,15 H4 A1,1 0 0,1 3,14 V4 A1,1 0 0,1 4,3 H14 A1,1 0 0,1 15,4 V5";
        private const string IcoWifi = "M5,12.55 A11,11 0 0,1 19,12.55 M8.5,16.1 A6,6 0 0,1 15.5,16.1 M12,20 H12.01";
        private const string IcoCheck = "M5,13 L9,17 L19,7";
        private const string IcoShield = "M12,3 L20,6 V12 C20,16.5 16.5,20 12,21.5 C7.5,20 4,16.5 4,12 V6 Z";
        private const string IcoFile = "M14,2 H6 A2,2 0 0,0 4,4 V20 A2,2 0 0,0 6,22 H18 A2,2 0 0,0 20,20 V8 Z M14,2 V8 H20";
        private const string IcoFolder = "M3,7 A2,2 0 0,1 5,5 H9 L11,7 H19 A2,2 0 0,1 21,9 V18 A2,2 0 0,1 19,20 H5 A2,2 0 0,1 3,18 Z";
        private const string IcoBolt = "M13,2 L4,14 H12 L11,22 L20,10 H12 Z";
        private const string IcoWrench = "M14.7,6.3 A4.5,4.5 0 0,0 8.3,12.7 L3.5,17.5 A1.5,1.5 0 0,0 5.6,19.6 L10.4,14.8 A4.5,4.5 0 0,0 16.8,8.4 L14,11.2 L12,9.2 Z";
        private const string IcoDisplay = "M3,4 H21 V16 H3 Z M8,20 H16 M12,16 V20";
        private const string IcoVolume = "M11,5 L6,9 H2 V15 H6 L11,19 Z M15.5,8.5 A5,5 0 0,1 15.5,15.5 M18.5,5.5 A9,9 0 0,1 18.5,18.5";
        private const string IcoCpu = "M7,7 H17 V17 H7 Z M9,3 V7 M15,3 V7 M9,17 V21 M15,17 V21 M3,9 H7 M3,15 H7 M17,9 H21 M17,15 H21";
        private const string IcoDrive = "M4,6 H20 V18 H4 Z M4,13 H20 M16,15.5 H17";
        private const string IcoUsb = "M12,3 V18 M12,3 L9,6 M12,3 L15,6 M8,12 L12,15 L16,12 M10,19 A2,2 0 1,0 14,19 A2,2 0 1,0 10,19";
        /// <summary>
        /// The leading M3,3 L21,21 draws the diagonal strike across the eye outline.
        /// </summary>
        private const string IcoEyeOff = "M3,3 L21,21 M10.6,10.6 A2,2 0 0,0 13.4,13.4 M9.9,5.1 A10,10 0 0,1 21,12 A10,10 0 0,1 18,16 M6,8 A10,10 0 0,0 3,12 A10,10 0 0,0 14.1,18.9";

        /// <summary>
        /// Readonly, so it is assigned exactly once, in the constructor, from MasterProfile.Load on
        /// PortablePaths.RootDir.
        /// </summary>
        private readonly MasterProfile _profile;
        /// <summary>
        /// Created with the window; the constructor subscribes OnVpnStateChanged to its
        /// StateChanged event and the Closing handler disposes it.
        /// </summary>
        private readonly MelsaZaEngine _vpn = new MelsaZaEngine();
        /// <summary>
        /// Starts as null and stays null until something assigns a scan result, so readers of _scan
        /// must allow for null.
        /// </summary>
        private HardwareScanResult _scan;
        /// <summary>
        /// These lists start empty rather than null, so code that reads them before any data
        /// arrives sees zero items.
        /// </summary>
        private List<OfflineInfEntry> _wifiInfs = new List<OfflineInfEntry>();
        private List<WifiPackFolderInfo> _wifiFolders = new List<WifiPackFolderInfo>();
        private List<BackupRecord> _backups = new List<BackupRecord>();
        private List<RuntimePackage> _runtimes = new List<RuntimePackage>();
        private List<ServerDriverPackOffer> _mskOffers = new List<ServerDriverPackOffer>();
        /// <summary>
        /// Start values: filter "all" and an empty search string.
        /// </summary>
        private string _activeFilter = "all";
        private string _searchQuery = "";
        /// <summary>
        /// Mirrors the last index passed to SwitchTab; BuildLayout sets it to 0.
        /// </summary>
        private int _activeTab = 0;
        private bool _logExpanded = false;
        private bool _healthyCollapsed = false;
        private bool _suppressSelectAllEvent = false;
        /// <summary>
        /// Null when the window is constructed without an argument.
        /// </summary>
        private readonly string _captureDir;

        // --- Верхняя панель ---
        private TextBlock _lblTopPcShort;
        private Ellipse _dotNetOnline;
        private TextBlock _lblNetOnline;

        // --- Навигация ---
        private readonly List<Button> _navItems = new List<Button>();
        /// <summary>
        /// Parallel to _navItems: the bar at index i belongs to the nav button at index i, and
        /// SwitchTab shows only the bar whose index matches the active tab.
        /// </summary>
        private readonly List<Border> _navActiveBars = new List<Border>();
        private TextBlock _badgeDrivers, _badgeComponents, _badgeWifi, _badgeBackups;

        // --- Боковой VPN-контроллер ---
        private Ellipse _dotSideGpn;
        private TextBlock _lblSideGpnStatus;
        private Button _btnSideGpn;
        private TextBlock _lblSideGpnBtn;
        private TextBlock _lblSideCache;

        // --- Вкладки ---
        private readonly List<FrameworkElement> _tabPanels = new List<FrameworkElement>();

        // --- Геро-карточка ---
        private TextBlock _lblHealthPct;
        private System.Windows.Shapes.Path _healthArcPath;
        private TextBlock _lblHeroStatus;
        private TextBlock _lblPcSubtitle;

        // --- Дашборд KPI ---
        private TextBlock _kpiUpdVal, _kpiProbVal, _kpiOkVal, _kpiRtVal;

        // --- Операционные фильтры ---
        private Button _btnUpdateAll;
        private TextBlock _lblUpdateAllText;
        private CheckBox _chkSelectAll;
        private CheckBox _chkQuickRestorePt, _chkQuickAutoRollback, _chkQuickAutoBackup, _chkQuickAutoReboot;
        private TextBox _txtSearch;
        private readonly Dictionary<string, Button> _filterButtons = new Dictionary<string, Button>();

        // --- Таблица драйверов ---
        private StackPanel _deviceListPanel;

        // --- Максимальная производительность ---
        private TextBlock _lblPowerPlanState;
        private Button _btnPowerToggle;
        private TextBlock _lblPowerBtnText;

        // --- Сетевое ядро ---
        private TextBlock _lblRtSummary;
        private UniformGrid _runtimeGridPanel;
        private TextBlock _lblWifiSummary;
        private StackPanel _mskPacksPanel;
        private UniformGrid _wifiFoldersPanel;

        // --- Резервирование ---
        private CheckBox _chkBackupWifi;
        private TextBlock _lblBackupPcHint;
        private StackPanel _backupListPanel;

        // --- Инженерные утилиты ---
        private TextBlock _lblToolCacheSub, _lblToolStoreSub;
        private StackPanel _passportPanel;

        // --- VPN Mini ---
        private ComboBox _cmbVpnNodes;
        private TextBox _txtVpnInput;
        private TextBlock _lblVpnMiniState;
        private bool _suppressVpnComboEvent = false;
        private TextBox _txtPartnerRef;
        private TextBlock _lblPartnerDriverMasterLink;
        private TextBlock _lblPartnerAuraLink;
        private TextBlock _lblPartnerPrometeyLink;

        // --- Прогресс-баннер ---
        private FrameworkElement _activityBanner;
        private Ellipse _bannerLed;
        private TextBlock _lblProgressTitle;
        private TextBlock _lblProgressPct;
        private Button _btnBannerClose;
        private ProgressBar _globalProgress;
        private bool _isBusyNow = false;
        private int _bannerGen = 0;

        // --- Визуальная консоль событий ---
        private RowDefinition _logRowDef;
        private TextBlock _lblLastLog;
        private Button _btnToggleLog;
        private Border _logDrawerBody;
        private TextBox _txtLog;

        // --- BRUSHED TITANIUM ---
        private readonly Brush _brushedChassis;
        private readonly Brush _brushedHeader;
        private readonly Brush _brushedSidebar;

        /// <summary>
        /// The order of steps matters. The brushes must exist before BuildLayout, because the frame
        /// reads _brushedChassis. Styles are merged and the layout built before Loaded is hooked,
        /// so the whole tree is in place when Window_Loaded runs.
        /// </summary>
        public MainWindow(string captureDir = null) {
            _captureDir = captureDir;
            _profile = MasterProfile.Load(PortablePaths.RootDir);
            _vpn.StateChanged += OnVpnStateChanged;

            // Кэширование титановых кистей
            _brushedChassis = CreateBrushedTitaniumBrush(234, 224, 229, 5);
            _brushedHeader = CreateBrushedTitaniumBrush(246, 237, 240, 3);
            _brushedSidebar = CreateBrushedTitaniumBrush(240, 232, 236, 4);

            Title = "AURA DriverMaster v3.0.0";
            // The window takes the work area minus 40, clamped to 960–1080 wide and 600–680 high.
            // For example, a 1366×728 work area gives width min(1080, max(960, 1326)) = 1080 and
            // height min(680, max(600, 688)) = 680. An 900-pixel-wide work area still gives 960,
            // wider than the screen.
            Rect work = SystemParameters.WorkArea;
            Width = Math.Min(1080, Math.Max(960, work.Width - 40));
            Height = Math.Min(680, Math.Max(600, work.Height - 40));
            MinWidth = 960;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WindowStyle.None removes the system frame and title bar. The WindowChrome set below
            // keeps resizing working on the borderless window.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            Background = _brushedChassis;
            Foreground = B(ColInk);
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            // Безрамочное окно с сохранением изменения размера через WindowChrome
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome() {
                CaptionHeight = 0,
                CornerRadius = new CornerRadius(0),
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(6),
                UseAeroCaptionButtons = false
            });
            ApplyIndustrialStyles();
            BuildLayout();
            // Disposing the VPN engine on Closing ties its lifetime to the window.
            Closing += (s, e) => _vpn.Dispose();
            Loaded += Window_Loaded;
        }

        /// <summary>
        /// Parses an inline XAML ResourceDictionary and merges it into the window resources. Its
        /// styles have no x:Key, so each one applies implicitly to every ScrollBar, ComboBoxItem,
        /// ComboBox, CheckBox and ProgressBar inside this window that has no explicit Style.
        /// </summary>
        private void ApplyIndustrialStyles() {
            // The empty catch means a parse or cast failure merges nothing, and those controls
            // simply keep the system look.
            try {
                // The ScrollBar template is just a Track with a rounded thumb and no arrow
                // buttons. IsDirectionReversed puts the minimum at the top, as a vertical bar
                // expects. In the ComboBox template, a ToggleButton is bound two-way to
                // IsDropDownOpen, and the selection presenter is not hit-testable, so clicks reach
                // the toggle. The Popup's StackPanel with IsItemsHost holds the items, scrolling
                // past 210 pixels. ProgressBar finds PART_Track and PART_Indicator by name to size
                // the indicator from Value; PART_GlowRect is the named glow part the control
                // animates.
                Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style TargetType='ScrollBar'>
    <Setter Property='Width' Value='6'/>
    <Setter Property='MinWidth' Value='6'/>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ScrollBar'>
          <Grid Background='Transparent' Margin='2,4,0,4'>
            <Track x:Name='PART_Track' IsDirectionReversed='True'>
              <Track.Thumb>
                <Thumb>
                  <Thumb.Template>
                    <ControlTemplate TargetType='Thumb'>
                      <Border Background='#BEB9B1' CornerRadius='3'/>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
            </Track>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ComboBoxItem'>
    <Setter Property='Background' Value='#FFFFFF'/>
    <Setter Property='Foreground' Value='#161514'/>
    <Setter Property='Padding' Value='9,6'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBoxItem'>
          <Border x:Name='Bd' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}' CornerRadius='6' Margin='2,1'>
            <ContentPresenter VerticalAlignment='Center'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsHighlighted' Value='True'>
              <Setter TargetName='Bd' Property='Background' Value='#F2EFEA'/>
            </Trigger>
            <Trigger Property='IsSelected' Value='True'>
              <Setter TargetName='Bd' Property='Background' Value='#1D1B1A'/>
              <Setter Property='Foreground' Value='#FFFFFF'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ComboBox'>
    <Setter Property='Foreground' Value='#161514'/>
    <Setter Property='Background' Value='#F6F4F1'/>
    <Setter Property='BorderBrush' Value='#CFCAC2'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='FontSize' Value='11.5'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBox'>
          <Grid>
            <ToggleButton Focusable='False'
                          IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'
                          ClickMode='Press'
                          Background='{TemplateBinding Background}'
                          BorderBrush='{TemplateBinding BorderBrush}'
                          BorderThickness='{TemplateBinding BorderThickness}'>
              <ToggleButton.Template>
                <ControlTemplate TargetType='ToggleButton'>
                  <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8'>
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='24'/>
                      </Grid.ColumnDefinitions>
                      <Path Grid.Column='1' HorizontalAlignment='Center' VerticalAlignment='Center' Fill='#625E57' Data='M 0 0 L 4 4.5 L 8 0 Z'/>
                    </Grid>
                  </Border>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter IsHitTestVisible='False'
                              Content='{TemplateBinding SelectionBoxItem}'
                              ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                              Margin='9,0,24,0' VerticalAlignment='Center' HorizontalAlignment='Left'/>
            <Popup Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False' PopupAnimation='Fade'>
              <Border Margin='0,4,0,0' MinWidth='{TemplateBinding ActualWidth}' MaxHeight='210'
                      Background='#FFFFFF' BorderBrush='#CFCAC2' BorderThickness='1' CornerRadius='8' Padding='2'>
                <ScrollViewer VerticalScrollBarVisibility='Auto'>
                  <StackPanel IsItemsHost='True'/>
                </ScrollViewer>
              </Border>
            </Popup>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='CheckBox'>
    <Setter Property='Foreground' Value='#3D3A35'/>
    <Setter Property='FontSize' Value='11.2'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='VerticalContentAlignment' Value='Center'/>
  </Style>
  <Style TargetType='ProgressBar'>
    <Setter Property='Height' Value='9'/>
    <Setter Property='Background' Value='#E3DFDA'/>
    <Setter Property='BorderBrush' Value='#CCC6BE'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ProgressBar'>
          <Grid x:Name='TemplateRoot' SnapsToDevicePixels='True'>
            <Border x:Name='PART_Track'
                    Background='{TemplateBinding Background}'
                    BorderBrush='{TemplateBinding BorderBrush}'
                    BorderThickness='{TemplateBinding BorderThickness}'
                    CornerRadius='4.5'/>
            <Border CornerRadius='4' Margin='1' ClipToBounds='True'>
              <Grid>
                <Decorator x:Name='PART_Indicator' HorizontalAlignment='Left'>
                  <Grid>
                    <Border CornerRadius='4'>
                      <Border.Background>
                        <LinearGradientBrush StartPoint='0,0' EndPoint='1,0'>
                          <GradientStop Color='#855829' Offset='0.0'/>
                          <GradientStop Color='#AD7A42' Offset='0.55'/>
                          <GradientStop Color='#CFA06B' Offset='1.0'/>
                        </LinearGradientBrush>
                      </Border.Background>
                    </Border>
                    <Border x:Name='PART_GlowRect' Width='140' HorizontalAlignment='Left' CornerRadius='4'>
                      <Border.Background>
                        <LinearGradientBrush StartPoint='0,0' EndPoint='1,0'>
                          <GradientStop Color='#00FFFFFF' Offset='0.0'/>
                          <GradientStop Color='#95FFFFFF' Offset='0.5'/>
                          <GradientStop Color='#00FFFFFF' Offset='1.0'/>
                        </LinearGradientBrush>
                      </Border.Background>
                    </Border>
                  </Grid>
                </Decorator>
              </Grid>
            </Border>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>"));
            } catch { }
        }

        /// <summary>
        /// Assembles the visual tree and sets it as Content. Afterward it shows tab 0, so the
        /// window opens on the first panel with its nav item highlighted.
        /// </summary>
        private void BuildLayout() {
            Border frame = new Border() {
                BorderBrush = MakeChromeBezelBrush(),
                BorderThickness = new Thickness(1.5),
                Background = _brushedChassis
            };
            Grid rootGrid = new Grid();
            // The title bar row is 44 pixels and the status-strip row 29, and the body row in
            // between takes all remaining height.
            rootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(44) });
            rootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            _logRowDef = new RowDefinition() { Height = new GridLength(29) };
            rootGrid.RowDefinitions.Add(_logRowDef);

            // 1. Chrome Header Bar (spans whole width)
            Border chromeHeader = BuildTopTitleBar();
            Grid.SetRow(chromeHeader, 0);
            rootGrid.Children.Add(chromeHeader);

            // 2. ТЕЛО: ДВУХКОЛОНОЧНЫЙ ИНЖЕНЕРНЫЙ МАКЕТ
            Grid bodyGrid = new Grid();
            // The sidebar column is fixed at 196 pixels; the content column takes the rest of the
            // width.
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(196) });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            // ЛЕВАЯ НАВИГАЦИОННАЯ ПАНЕЛЬ
            Border sideBar = BuildLeftSidebar();
            Grid.SetColumn(sideBar, 0);
            bodyGrid.Children.Add(sideBar);

            // ПРАВАЯ КОНТЕНТНАЯ ОБЛАСТЬ (Banner + Inner Panels)
            Grid contentGrid = new Grid();
            // The banner row is Auto, so it is exactly as tall as the banner needs, and the tab
            // area fills what remains.
            contentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

            _activityBanner = BuildActivityProgressBanner();
            Grid.SetRow(_activityBanner, 0);
            contentGrid.Children.Add(_activityBanner);

            // All five tab panels go into this one grid cell on top of each other; only
            // Visibility, set by SwitchTab, decides which one is seen.
            Grid mainContent = new Grid() { Margin = new Thickness(14, 11, 14, 11) };
            // The order of these Add calls defines each tab's index for SwitchTab. Inserting or
            // reordering a panel here shifts every later index, and the nav items must follow the
            // same order.
            _tabPanels.Add(BuildTabDrivers());
            _tabPanels.Add(BuildTabComponents());
            _tabPanels.Add(BuildTabWifiAndNet());
            _tabPanels.Add(BuildTabBackup());
            _tabPanels.Add(BuildTabToolsAndSystem());
            foreach (FrameworkElement pane in _tabPanels) mainContent.Children.Add(pane);
            Grid.SetRow(mainContent, 1);
            contentGrid.Children.Add(mainContent);

            Grid.SetColumn(contentGrid, 1);
            bodyGrid.Children.Add(contentGrid);

            Grid.SetRow(bodyGrid, 1);
            rootGrid.Children.Add(bodyGrid);

            // 3. СВЕРХКОМПАКТНЫЙ ИНЖЕНЕРНЫЙ РЕГИСТРАТОР СОБЫТИЙ
            Border statusStrip = BuildStatusStrip();
            Grid.SetRow(statusStrip, 2);
            rootGrid.Children.Add(statusStrip);

            // The bezel frame wraps the whole root grid, so its 1.5-pixel border surrounds title
            // bar, body and status strip alike.
            frame.Child = rootGrid;
            Content = frame;
            // This must come after the panels are added to _tabPanels; called earlier, its loop
            // would find no panels to show or hide.
            SwitchTab(0);
        }

        /// <summary>
        /// Shows the tab panel with this index and marks its sidebar item; every other panel is
        /// collapsed and every other item drawn plain.
        /// </summary>
        private void SwitchTab(int idx) {
            // The index is stored even if it is out of range; in that case the loops below
            // collapse every panel and unmark every nav item.
            _activeTab = idx;
            for (int i = 0; i < _tabPanels.Count; i++)
                _tabPanels[i].Visibility = i == idx ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < _navItems.Count; i++) {
                bool active = i == idx;
                // The active item gets a white background with a border-colour outline, while
                // inactive items get transparent background and border, so only one item looks
                // raised.
                _navItems[i].Background = active ? B(ColWhite) : Brushes.Transparent;
                _navItems[i].BorderBrush = active ? B(ColBorder) : Brushes.Transparent;
                // The bound check allows _navActiveBars to be shorter than _navItems; items
                // without a bar are just recoloured.
                if (i < _navActiveBars.Count) _navActiveBars[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The exe's own icon for the title bar; null when the icon cannot be read, so the title
        /// bar shows the wordmark alone.
        /// </summary>
        private static ImageSource LoadEmbeddedIcon() {
            try {
                // The entry assembly's file path is used so the icon comes from the running exe.
                // If GetEntryAssembly returns null, the resulting exception lands in the catch and
                // the method returns null.
                string exe = System.Reflection.Assembly.GetEntryAssembly().Location;
                using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(exe)) {
                    if (icon == null) return null;
                    // Int32Rect.Empty takes the whole icon, and empty size options keep its native
                    // size. The using block then disposes the System.Drawing.Icon once the WPF
                    // image has been created.
                    ImageSource src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes the ImageSource read-only, so WPF can share it without change
                    // tracking and other threads may read it.
                    src.Freeze();
                    return src;
                }
            } catch {
                return null;
            }
        }
    }
}
