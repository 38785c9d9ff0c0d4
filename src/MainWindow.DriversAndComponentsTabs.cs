/*
 * Builds, in code, the WPF visual trees for two tabs of the main window: a drivers tab and a
 * components tab. Each builder returns a Grid whose rows hold stacked plates. While building, it
 * stores controls in window fields (arc path, percentage label, KPI value labels, filter buttons,
 * search box, device list panel, runtime card grid and others) so other code can fill or restyle
 * them later. On the drivers tab, the filter pills, three of the KPI chips and the search box
 * write _activeFilter or _searchQuery and then call RenderDevicesList. The four install-option
 * check boxes mirror flags of _profile and save it on every change. _profile and _filterButtons
 * must already exist before BuildTabDrivers runs, because it reads and writes them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SyteTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Вкладка «Драйверы»: сводка состояния, фильтры, поиск, параметры установки и список устройств.
        /// </summary>
        private FrameworkElement BuildTabDrivers()
        {
            // There are three auto-height rows for the header card, the filters and the bulk
            // options. The last row is star-sized so the device list gets the remaining height and
            // can scroll inside it.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ── Ряд 1: AURA Health Chronometer & Grand CTAs ──
            var operatorCardGrid = new Grid();
            // The gauge and button columns size to their content and the middle column takes the
            // rest. A long status line is therefore trimmed with an ellipsis instead of pushing
            // the buttons out of view.
            operatorCardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            operatorCardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            operatorCardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Слева: индикатор здоровья (хромированный безель + дуга индекса)
            var gaugeBorder = new Grid
            {
                Width = 74,
                Height = 74,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // A corner radius of 37 is half of the 74-unit gauge size, so this bordered square
            // renders as a circle with the chrome bezel as its rim.
            gaugeBorder.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(37),
                BorderBrush = MakeChromeBezelBrush(),
                BorderThickness = new Thickness(3.2),
                Background = MakeVertGrad(ColWhite, "#EDEAE5"),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString("#1C1B1A"), BlurRadius = 10, ShadowDepth = 2, Opacity = 0.14 }
            });

            // At 62 units the ring leaves 6 units on each side inside the 74-unit gauge, which
            // clears the 3.2-unit bezel stroke.
            var innerRingGrid = new Grid
            {
                Width = 62,
                Height = 62,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // This grey full ellipse is the empty track; the arc path added next is drawn over it
            // with the same 4.5 stroke so both line up.
            innerRingGrid.Children.Add(new Ellipse { Stroke = B("#E2DDD6"), StrokeThickness = 4.5 });
            // The path is created without Data, so it draws nothing and only the grey track shows
            // until other code assigns the arc geometry to _healthArcPath.
            _healthArcPath = new Path { Stroke = B(ColInk), StrokeThickness = 4.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            innerRingGrid.Children.Add(_healthArcPath);

            var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The dash is a placeholder shown until a percentage is written into _lblHealthPct.
            _lblHealthPct = new TextBlock { Text = "—", FontSize = 16.5, FontWeight = FontWeights.ExtraBold, Foreground = B(ColInk), HorizontalAlignment = HorizontalAlignment.Center };
            inner.Children.Add(_lblHealthPct);
            // The negative top margin pulls the caption up against the percentage so both fit
            // inside the 62-unit ring.
            var lblIndexSub = new TextBlock { Text = "ИНДЕКС", FontSize = 7.8, FontWeight = FontWeights.Bold, Foreground = B(ColTextDim), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -2, 0, 0) };
            inner.Children.Add(lblIndexSub);
            // Grid children render in insertion order, so the text stack is added after the track
            // and the arc to stay on top of them.
            innerRingGrid.Children.Add(inner);
            gaugeBorder.Children.Add(innerRingGrid);

            Grid.SetColumn(gaugeBorder, 0);
            operatorCardGrid.Children.Add(gaugeBorder);

            // По центру: статус, подзаголовок и KPI-чипы
            var centerPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            // This initial text stays visible until other code replaces _lblHeroStatus with a scan
            // result.
            _lblHeroStatus = new TextBlock { Text = "Сканирование оборудования...", FontSize = 15.5, FontWeight = FontWeights.Bold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis };
            centerPanel.Children.Add(_lblHeroStatus);
            
            _lblPcSubtitle = new TextBlock { Text = "Точный поиск WHQL по OEM SUBSYS · Microsoft Catalog + локальная база", FontSize = 11.0, Foreground = B(ColTextMuted), Margin = new Thickness(0, 2, 0, 8), TextTrimming = TextTrimming.CharacterEllipsis };
            centerPanel.Children.Add(_lblPcSubtitle);

            var kpiRow = new StackPanel { Orientation = Orientation.Horizontal };
            // The out argument keeps the chip's value TextBlock in a field so the count can be
            // updated later. Clicking the chip switches the filter, restyles the pills and
            // re-renders the list, the same sequence a filter pill performs.
            kpiRow.Children.Add(MakeKpiChip("Обновить", "0", ColBronze, out _kpiUpdVal, () => { _activeFilter = "updates"; UpdateFilterPillsStyle(); RenderDevicesList(); }));
            kpiRow.Children.Add(MakeKpiChip("Ошибки", "0", ColLedRed, out _kpiProbVal, () => { _activeFilter = "problems"; UpdateFilterPillsStyle(); RenderDevicesList(); }));
            // This chip resets the filter to "all" rather than selecting a filter of its own.
            kpiRow.Children.Add(MakeKpiChip("WHQL OK", "0", ColLedGreen, out _kpiOkVal, () => { _activeFilter = "all"; UpdateFilterPillsStyle(); RenderDevicesList(); }));
            // Unlike the other chips, this one does not touch the filter; it switches to tab index
            // 1.
            kpiRow.Children.Add(MakeKpiChip("Модули", "0/8", ColTextMuted, out _kpiRtVal, () => SwitchTab(1)));
            centerPanel.Children.Add(kpiRow);
            
            Grid.SetColumn(centerPanel, 1);
            operatorCardGrid.Children.Add(centerPanel);

            // Справа: основная кнопка обновления и кнопка сканирования
            var actionButtonsPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The caption TextBlock comes back through the out parameter into _lblUpdateAllText so
            // the button text can be changed without rebuilding the button.
            _btnUpdateAll = MakeBronzeObsidianButton(IcoDownload, "Обновить всё", 37, 9, out _lblUpdateAllText);
            _btnUpdateAll.MinWidth = 172;
            _btnUpdateAll.Margin = new Thickness(0, 0, 0, 6);
            _btnUpdateAll.Click += BtnQuickUpdateAll_Click;
            actionButtonsPanel.Children.Add(_btnUpdateAll);

            var btnScan = MakeAluminumButton(IcoRefresh, "Сканировать ПК", 31, 8);
            btnScan.MinWidth = 172;
            // The handler is an async lambda, so the UI thread is released while
            // RunFullScanAsync(true, true) runs.
            btnScan.Click += async (s, e) => await RunFullScanAsync(true, true);
            actionButtonsPanel.Children.Add(btnScan);

            Grid.SetColumn(actionButtonsPanel, 2);
            operatorCardGrid.Children.Add(actionButtonsPanel);

            // The bottom margin of 9 separates the header plate from the filter row below it.
            var operatorCardPlate = MakeCeramicPlate(operatorCardGrid, 13, new Thickness(16, 12, 16, 12), new Thickness(0, 0, 0, 9));
            Grid.SetRow(operatorCardPlate, 0);
            grid.Children.Add(operatorCardPlate);

            // ── Ряд 2: Плиточные фильтры + Поиск ──
            var filterSearchGrid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            filterSearchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filterSearchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var segBorder = new Border { Height = 32, Background = MakeVertGrad("#DBD8D2", "#E6E3DE"), BorderBrush = B("#C7C2BA"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(2.5) };
            var segPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // Each row pairs a filter key with its caption. Keys go into _activeFilter verbatim,
            // so their exact letter case ("Net", "Display", "MEDIA" versus lowercase "all",
            // "updates", "problems", "ignored") is what list rendering receives.
            string[,] filterList = {
                {"all",      "Все"}, {"updates",  "Обновить"}, {"problems", "Ошибки"},
                {"Net",   "Сеть"}, {"Display",      "Видео"}, {"MEDIA",   "Звук"}, {"ignored",  "Скрытые"}
            };

            // GetLength(0) counts rows, giving 7 pills here; GetLength(1) would be the 2 columns.
            for (int i = 0; i < filterList.GetLength(0); i++)
            {
                // The key is copied into a loop-local variable so each click lambda captures its
                // own value. Capturing i instead would read i = 7 at click time, after the loop
                // ends, which is out of range.
                string fKey = filterList[i, 0];
                var fBtn = new Button
                {
                    Content = filterList[i, 1],
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Height = 25,
                    Padding = new Thickness(9, 0, 9, 0),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderBrush = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    Foreground = B(ColTextMuted),
                    VerticalAlignment = VerticalAlignment.Center
                };
                ApplySmoothButtonTemplate(fBtn, 6.5, false, "#1A1918", 0.16);
                fBtn.Click += (s, e) => { _activeFilter = fKey; UpdateFilterPillsStyle(); RenderDevicesList(); };
                // The indexer assignment replaces any existing entry for the same key instead of
                // throwing, so building the tab again points each key at the new button.
                _filterButtons[fKey] = fBtn;
                segPanel.Children.Add(fBtn);
            }

            segBorder.Child = segPanel;
            Grid.SetColumn(segBorder, 0);
            filterSearchGrid.Children.Add(segBorder);

            // The left margin of 9 spaces the search box from the pill strip; the star column lets
            // it take the remaining width.
            var searchBorder = new Border { Height = 32, Background = B(ColWhite), BorderBrush = B(ColBorder), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Margin = new Thickness(9, 0, 0, 0), Padding = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            
            _txtSearch = new TextBox { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = B(ColInk), CaretBrush = B(ColInk), FontSize = 11.4, VerticalContentAlignment = VerticalAlignment.Center };
            var searchContainer = new Grid();
            // The placeholder shares the grid cell with the text box and is added first, so it
            // sits underneath the transparent text box. IsHitTestVisible = false lets clicks reach
            // the text box.
            var searchPlaceholder = new TextBlock { Text = "Поиск устройства, вендора или Hardware ID...", Foreground = B("#9C9790"), FontSize = 11.1, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            // Every text change re-renders the list. Visibility checks the raw text, but the query
            // is trimmed: typing "  nvidia " hides the placeholder and searches for "nvidia",
            // while typing only spaces hides the placeholder yet gives an empty query. The ?? ""
            // turns a null Text into an empty string.
            _txtSearch.TextChanged += (s, e) => { searchPlaceholder.Visibility = string.IsNullOrEmpty(_txtSearch.Text) ? Visibility.Visible : Visibility.Collapsed; _searchQuery = (_txtSearch.Text ?? "").Trim(); RenderDevicesList(); };
            searchContainer.Children.Add(searchPlaceholder);
            searchContainer.Children.Add(_txtSearch);
            searchBorder.Child = searchContainer;
            Grid.SetColumn(searchBorder, 1);
            filterSearchGrid.Children.Add(searchBorder);

            Grid.SetRow(filterSearchGrid, 1);
            grid.Children.Add(filterSearchGrid);
            // This runs after every pill has been registered in _filterButtons, so the initial
            // highlight reflects the current _activeFilter.
            UpdateFilterPillsStyle();

            // ── Ряд 3: Глобальная панель операций + чекбоксы ──
            var bulkBorder = new Border { Background = B(ColCeramic), BorderBrush = B(ColHairline), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(11, 5, 11, 5), Margin = new Thickness(0, 0, 0, 8) };
            var bulkGrid = new Grid();
            bulkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bulkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // IsChecked is set in the initializer before the Checked handler is attached, so
            // ToggleSelectAllUpdates is not called while the tab is being built.
            _chkSelectAll = new CheckBox { Content = "Выбрать все к обновлению", IsChecked = true, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            _chkSelectAll.Checked += (s, e) => ToggleSelectAllUpdates(true);
            _chkSelectAll.Unchecked += (s, e) => ToggleSelectAllUpdates(false);
            bulkGrid.Children.Add(_chkSelectAll);

            var bulkToggles = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            
            // The initial state comes from _profile before the handlers are attached, so building
            // the tab does not trigger a save. Each toggle afterwards updates its flag and
            // immediately saves the whole profile to PortablePaths.RootDir.
            _chkQuickAutoRollback = new CheckBox { Content = "Авто-откат", ToolTip = "Автоматически возвращает прежний стабильный драйвер, если после установки устройство выдаст ошибку", IsChecked = _profile.TransactionalAutoRollback, Margin = new Thickness(0, 0, 12, 0) };
            _chkQuickAutoRollback.Checked += (s, e) => { _profile.TransactionalAutoRollback = true; _profile.Save(PortablePaths.RootDir); };
            _chkQuickAutoRollback.Unchecked += (s, e) => { _profile.TransactionalAutoRollback = false; _profile.Save(PortablePaths.RootDir); };
            bulkToggles.Children.Add(_chkQuickAutoRollback);

            _chkQuickRestorePt = new CheckBox { Content = "Точка восст.", ToolTip = "Создать системную точку восстановления Windows перед установкой", IsChecked = _profile.AutoRestorePoint, Margin = new Thickness(0, 0, 12, 0) };
            _chkQuickRestorePt.Checked += (s, e) => { _profile.AutoRestorePoint = true; _profile.Save(PortablePaths.RootDir); };
            _chkQuickRestorePt.Unchecked += (s, e) => { _profile.AutoRestorePoint = false; _profile.Save(PortablePaths.RootDir); };
            bulkToggles.Children.Add(_chkQuickRestorePt);

            _chkQuickAutoBackup = new CheckBox { Content = "Авто-бэкап", ToolTip = "Сохранить резервную копию всех текущих драйверов перед установкой", IsChecked = _profile.AutoBackupBeforeUpdate, Margin = new Thickness(0, 0, 12, 0) };
            _chkQuickAutoBackup.Checked += (s, e) => { _profile.AutoBackupBeforeUpdate = true; _profile.Save(PortablePaths.RootDir); };
            _chkQuickAutoBackup.Unchecked += (s, e) => { _profile.AutoBackupBeforeUpdate = false; _profile.Save(PortablePaths.RootDir); };
            bulkToggles.Children.Add(_chkQuickAutoBackup);

            // This is the last toggle, so it has no right margin.
            _chkQuickAutoReboot = new CheckBox { Content = "Перезагрузка", ToolTip = "Предложить перезагрузку ПК после установки драйверов, требующих рестарта", IsChecked = _profile.AutoRebootAfterUpdate };
            _chkQuickAutoReboot.Checked += (s, e) => { _profile.AutoRebootAfterUpdate = true; _profile.Save(PortablePaths.RootDir); };
            _chkQuickAutoReboot.Unchecked += (s, e) => { _profile.AutoRebootAfterUpdate = false; _profile.Save(PortablePaths.RootDir); };
            bulkToggles.Children.Add(_chkQuickAutoReboot);

            Grid.SetColumn(bulkToggles, 1);
            bulkGrid.Children.Add(bulkToggles);

            bulkBorder.Child = bulkGrid;
            Grid.SetRow(bulkBorder, 2);
            grid.Children.Add(bulkBorder);

            // ── Ряд 4: Основной список устройств ──
            var scrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The panel starts empty; _deviceListPanel keeps it so device rows can be added later.
            _deviceListPanel = new StackPanel();
            scrollViewer.Content = _deviceListPanel;

            var tableOuter = MakeCeramicPlate(scrollViewer, 13, new Thickness(10, 8, 10, 8), new Thickness(0));
            Grid.SetRow(tableOuter, 3);
            grid.Children.Add(tableOuter);

            return grid;
        }

        /// <summary>
        /// Компактный KPI-чип в шапке: цветная точка, подпись и значение; по клику выполняет действие.
        /// </summary>
        private Border MakeKpiChip(string label, string val, string accentHex, out TextBlock valLbl, Action onClick)
        {
            // The right margin of 7 spaces neighbouring chips in the horizontal KPI row.
            var brd = new Border
            {
                Background = B(ColRowBg),
                BorderBrush = B(ColHairline),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(9, 4, 10, 4),
                Margin = new Thickness(0, 0, 7, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = B(accentHex), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = label + ": ", FontSize = 10.6, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center });
            // The monospaced font keeps digit widths equal, so the chip does not jitter in width
            // as its count changes. The label is returned through valLbl for later updates.
            valLbl = new TextBlock { Text = val, FontSize = 11.2, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(ColInk), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(valLbl);
            brd.Child = row;
            // The action runs when the left button is released over the chip. onClick is invoked
            // without a null check, so callers must pass a delegate; every caller here passes a
            // lambda.
            brd.MouseLeftButtonUp += (s, e) => onClick();
            return brd;
        }

        /// <summary>
        /// Вкладка компонентов: переключатель схемы питания, установка всех модулей и сетка системных библиотек.
        /// </summary>
        private FrameworkElement BuildTabComponents()
        {
            // The hero card row sizes to its content, and the star row gives the card grid the
            // remaining height.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ── Ряд 1: карточка игрового режима и кнопки действий ──
            var heroGrid = new Grid();
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // No column is set, so the icon falls into column 0, the auto-width column.
            var iconBorder = new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(10), Background = B(ColBronzeSoft), BorderBrush = B(ColBronzeLine), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 12, 0), Child = MakeVectorIcon(IcoBolt, ColBronzeDark, 20) };
            heroGrid.Children.Add(iconBorder);

            var txtStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            txtStack.Children.Add(new TextBlock { Text = "Игровой режим и компоненты Windows", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = B(ColInk), TextTrimming = TextTrimming.CharacterEllipsis });
            _lblPowerPlanState = new TextBlock { Text = "Схема питания Windows: определение...", FontSize = 11.2, Foreground = B(ColTextMuted), Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            txtStack.Children.Add(_lblPowerPlanState);
            Grid.SetColumn(txtStack, 1);
            heroGrid.Children.Add(txtStack);

            var btnsStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // _lblPowerBtnText keeps the caption so the power-plan button text can be changed
            // later.
            _btnPowerToggle = MakeBronzeObsidianButton(IcoBolt, "Высокая производительность", 34, 8, out _lblPowerBtnText);
            _btnPowerToggle.Margin = new Thickness(0, 0, 8, 0);
            _btnPowerToggle.Click += BtnPowerPlanToggle_Click;
            btnsStack.Children.Add(_btnPowerToggle);

            // The caption is discarded with out _ because nothing changes this button's text
            // later.
            var btnInstallAll = MakeGraphiteButton(IcoDownload, "Поставить все", 34, 8, out TextBlock _);
            btnInstallAll.Click += BtnInstallAllRuntimes_Click;
            btnsStack.Children.Add(btnInstallAll);

            Grid.SetColumn(btnsStack, 2);
            heroGrid.Children.Add(btnsStack);

            var heroPlate = MakeCeramicPlate(heroGrid, 13, new Thickness(15, 11, 15, 11), new Thickness(0, 0, 0, 10));
            Grid.SetRow(heroPlate, 0);
            grid.Children.Add(heroPlate);

            // ── Ряд 2: Карточная сетка компонентов ──
            var gridContainer = new DockPanel();
            _lblRtSummary = new TextBlock { Text = "Официальные системные и игровые библиотеки (8 модулей · прямые серверы Microsoft / LunarG)", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B(ColTextMuted), Margin = new Thickness(4, 0, 0, 9) };
            // DockPanel fills the remaining space with its last child by default, so the scroll
            // viewer added next takes everything below this summary line.
            DockPanel.SetDock(_lblRtSummary, Dock.Top);
            gridContainer.Children.Add(_lblRtSummary);

            var cardScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // UniformGrid derives its row count from the number of children; for example, 8 cards
            // in 2 columns give 4 rows, and an odd count leaves the last cell empty. Top alignment
            // stops the cells from stretching to the full height.
            _runtimeGridPanel = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, VerticalAlignment = VerticalAlignment.Top };
            cardScroll.Content = _runtimeGridPanel;
            gridContainer.Children.Add(cardScroll);

            var gridPlate = MakeCeramicPlate(gridContainer, 13, new Thickness(12, 11, 12, 10), new Thickness(0));
            Grid.SetRow(gridPlate, 1);
            grid.Children.Add(gridPlate);

            return grid;
        }
    }
}
