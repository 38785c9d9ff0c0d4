/*
 * Turns the current scan result into the window's driver summary and device list.
 * UpdateHeroAndLists is the central refresh: it computes counts and a health percentage, then
 * writes them to the headline, health ring, KPI tiles, nav badge, update button and select-all
 * checkbox before rebuilding the device list and the passport and backup panels.
 * ToggleSelectAllUpdates changes device selection and calls that refresh again. RenderDevicesList
 * filters devices by _activeFilter and _searchQuery and groups them into sections headed by
 * MakeSectionHeader. Shared state includes _scan, _healthyCollapsed and _suppressSelectAllEvent,
 * which prevents the select-all checkbox from re-entering the refresh while it is being written.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Shell;
using System.Timers;

namespace SyteTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works only on devices that are not ignored. The health percentage counts installable
        /// updates and problem devices as "bad". For example, 20 visible devices with 3 installable
        /// and 2 problems give badMetric 5 and healthPct round(15 * 100 / 20) = 75. The two counts
        /// can overlap, so badMetric may exceed total; Math.Max(0, ...) then clamps the result to
        /// 0%.
        /// </summary>
        private void UpdateHeroAndLists()
        {
            if (_scan == null) return;
            var visibleDevices = _scan.Devices.Where(d => !IsDeviceIgnored(d)).ToList();
            var installableDevices = GetInstallableDevices();
            int installableCount = installableDevices.Count(d => d.IsSelected);
            int problemsCount = visibleDevices.Count(d => d.Health == DeviceHealthStatus.Problem);
            int healthyCount = visibleDevices.Count(d => d.Health == DeviceHealthStatus.Healthy);
            int ignoredCount = _scan.Devices.Count - visibleDevices.Count;
            // The floor of 1 avoids dividing by zero when every device is ignored or the scan
            // found none.
            int total = Math.Max(1, visibleDevices.Count);
            int badMetric = installableDevices.Count + problemsCount;
            int healthPct = (int)Math.Round((Math.Max(0, total - badMetric)) * 100.0 / total);
            _lblHealthPct.Text = healthPct + "%";
            UpdateHealthArc(healthPct, problemsCount > 0);
            if (_scan.Passport != null)
            {
                string pcNameClean = (_scan.Passport.Manufacturer + " " + _scan.Passport.Model).Trim();
                // Falls back to the computer name when manufacturer and model are both blank.
                if (string.IsNullOrWhiteSpace(pcNameClean)) pcNameClean = _scan.Passport.ComputerName;
                _lblTopPcShort.Text = pcNameClean + " · " + _scan.Passport.OsCaption;
                _lblBackupPcHint.Text = pcNameClean + " · " + _scan.Passport.OsCaption;
                // TPM status is appended only when its text contains "TPM" in any letter case;
                // otherwise the part is empty.
                string tpmPart = !string.IsNullOrEmpty(_scan.Passport.TpmStatus) && _scan.Passport.TpmStatus.IndexOf("TPM", StringComparison.OrdinalIgnoreCase) >= 0 ? " · " + _scan.Passport.TpmStatus : "";
                // Converts the duration to seconds with one decimal, with a floor of 0.1. A 40 ms
                // scan therefore shows "0.1" instead of "0.0".
                _lblPcSubtitle.Text = "⚡ " + string.Format("{0:0.0}", Math.Max(0.1, _scan.ScanDurationMs / 1000.0)) + " с · " + visibleDevices.Count + " устр. · Strict SUBSYS WHQL · 🛡 Авто-откат" + tpmPart;
            }
            // The headline has a fixed priority: available updates first, then device errors, then
            // the all-clear text.
            if (installableDevices.Count > 0)
            {
                _lblHeroStatus.Text = "Доступно обновлений драйверов: " + installableDevices.Count;
            }
            else if (problemsCount > 0)
            {
                _lblHeroStatus.Text = "Обнаружены ошибки устройств: " + problemsCount;
            }
            else
            {
                _lblHeroStatus.Text = "Все драйверы в идеальном состоянии";
            }
            _kpiUpdVal.Text = installableDevices.Count.ToString();
            _kpiProbVal.Text = problemsCount.ToString();
            _kpiOkVal.Text = healthyCount.ToString();
            int installedRt = _runtimes.Count(x => x.IsInstalled);
            _kpiRtVal.Text = installedRt.ToString() + "/" + _runtimes.Count;
            // An empty string hides the badge through SetNavBadge. The badge turns red when there
            // are problems and bronze when there are only updates.
            SetNavBadge(_badgeDrivers, badMetric > 0 ? badMetric.ToString() : "", problemsCount > 0 ? ColLedRed : ColBronze);
            _btnUpdateAll.IsEnabled = installableCount > 0;
            _btnUpdateAll.Opacity = installableCount > 0 ? 1.0 : 0.48;
            // Three states: a count of selected updates, a prompt to select when updates exist but
            // none is chosen, or the up-to-date text.
            _lblUpdateAllText.Text = installableCount > 0 ? "Обновить выбранные (" + installableCount + ")" : (installableDevices.Count > 0 ? "Выберите драйверы" : "Всё актуально");
            if (_filterButtons.ContainsKey("ignored"))
            {
                _filterButtons["ignored"].Content = ignoredCount > 0 ? ("Скрытые (" + ignoredCount + ")") : "Скрытые";
            }
            // The flag stays set while the checkbox is written, so ToggleSelectAllUpdates returns
            // early instead of rewriting selections and refreshing recursively.
            _suppressSelectAllEvent = true;
            // Checked only when there is at least one installable device and all of them are
            // selected; with none it stays unchecked.
            _chkSelectAll.IsChecked = installableDevices.Count > 0 && (installableCount == installableDevices.Count);
            _chkSelectAll.Content = installableDevices.Count > 0 ? string.Format("Выбрать все к обновлению ({0} из {1})", installableCount, installableDevices.Count) : "Нет доступных обновлений для выбора";
            _suppressSelectAllEvent = false;
            RenderDevicesList();
            RenderPassportUi();
            RefreshBackupsUi();
        }

        /// <summary>
        /// Sets IsSelected on every installable device, then redraws everything so the counters and
        /// button reflect the new selection.
        /// </summary>
        private void ToggleSelectAllUpdates(bool selectAll)
        {
            if (_suppressSelectAllEvent || _scan == null) return;
            var installableDevices = GetInstallableDevices();
            foreach (var d in installableDevices)
            {
                d.IsSelected = selectAll;
            }
            UpdateHeroAndLists();
        }

        /// <summary>
        /// Expects the TextBlock to sit directly inside a Border and does nothing otherwise. Empty
        /// text collapses the Border. A colour gives a solid badge with white text; without one the
        /// badge uses neutral row and hairline tones.
        /// </summary>
        private void SetNavBadge(TextBlock tb, string text, string bgHex = null)
        {
            if (tb == null || !(tb.Parent is Border)) return;
            var bd = (Border)tb.Parent;
            if (string.IsNullOrEmpty(text))
            {
                bd.Visibility = Visibility.Collapsed;
                return;
            }
            tb.Text = text;
            if (!string.IsNullOrEmpty(bgHex))
            {
                bd.Background = B(bgHex);
                bd.BorderBrush = B(bgHex);
                tb.Foreground = B(ColWhite);
            }
            else
            {
                bd.Background = B(ColRowHover);
                bd.BorderBrush = B(ColHairline);
                tb.Foreground = B(ColTextMuted);
            }
            bd.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Draws the health ring as a single arc that starts at 12 o'clock and runs clockwise. The
        /// percentage is clamped to 4..99.9. At 100% the start and end points would coincide, and
        /// WPF draws nothing for such an arc. The lower bound keeps a visible stub at 0%.
        /// </summary>
        private void UpdateHealthArc(int pct, bool hasProblem)
        {
            double safePct = Math.Max(4, Math.Min(99.9, pct));
            double angle = (safePct * 360.0) / 100.0;
            // Subtracting 90° moves angle 0 from 3 o'clock to 12 o'clock. For example, 75% gives
            // 270°, then 180° in the rotated frame, so the end point is (2.5, 31) on the left of
            // the circle.
            double angleRad = (angle - 90.0) * Math.PI / 180.0;

            double centerX = 31;
            double centerY = 31;
            double r = 28.5;
            double startX = centerX;
            double startY = centerY - r;
            double endX = centerX + r * Math.Cos(angleRad);
            double endY = centerY + r * Math.Sin(angleRad);
            // Past 180° the large-arc flag is needed; otherwise WPF picks the short way between
            // the two points.
            var isLargeArc = angle > 180;

            var figure = new System.Windows.Media.PathFigure
            {
                StartPoint = new System.Windows.Point(startX, startY),
                IsClosed = false
            };
            figure.Segments.Add(new System.Windows.Media.ArcSegment(
                new System.Windows.Point(endX, endY),
                new System.Windows.Size(r, r),
                0,
                isLargeArc,
                System.Windows.Media.SweepDirection.Clockwise,
                true
            ));
            var geom = new System.Windows.Media.PathGeometry();
            geom.Figures.Add(figure);
            _healthArcPath.Data = geom;

            // The colour uses the unclamped pct: red whenever there are problems, bronze below 95,
            // green otherwise.
            string hex = hasProblem ? ColLedRed : (pct < 95 ? ColBronze : ColLedGreen);
            _healthArcPath.Stroke = B(hex);
        }

        /// <summary>
        /// Restyles every filter pill from _activeFilter. The active pill gets a white fill, the
        /// bezel brush and ink text; the others are transparent with muted text.
        /// </summary>
        private void UpdateFilterPillsStyle()
        {
            foreach (var kv in _filterButtons)
            {
                bool active = kv.Key == _activeFilter;
                kv.Value.Background = active ? B(ColWhite) : Brushes.Transparent;
                kv.Value.BorderBrush = active ? MakeChromeBezelBrush() : (Brush)Brushes.Transparent;
                kv.Value.Foreground = B(active ? ColInk : ColTextMuted);
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. Ignored devices appear only under the
        /// "ignored" filter and are hidden from every other filter.
        /// </summary>
        private void RenderDevicesList()
        {
            _deviceListPanel.Children.Clear();
            // With no scan or no devices, the panel is left empty with no placeholder message.
            if (_scan == null || _scan.Devices.Count == 0) return;

            bool showIgnoredOnly = (_activeFilter == "ignored");

            var filtered = _scan.Devices.Where(d =>
            {
                bool isIgnored = IsDeviceIgnored(d);
                if (showIgnoredOnly && !isIgnored) return false;
                if (!showIgnoredOnly && isIgnored) return false;

                if (_activeFilter == "updates")
                {
                    // "updates" covers devices with problems, ready updates and generic stub
                    // drivers.
                    if (d.Health != DeviceHealthStatus.Problem && d.Health != DeviceHealthStatus.UpdateReady && d.Health != DeviceHealthStatus.GenericStub) return false;
                }
                if (_activeFilter == "problems" && d.Health != DeviceHealthStatus.Problem) return false;
                // Any filter key other than the four reserved ones is treated as a category code
                // and compared without regard to case.
                if (_activeFilter != "all" && _activeFilter != "updates" && _activeFilter != "problems" && _activeFilter != "ignored")
                {
                    if (!string.Equals(d.CategoryCode, _activeFilter, StringComparison.OrdinalIgnoreCase)) return false;
                }
                if (!string.IsNullOrEmpty(_searchQuery))
                {
                    // Search is a case-insensitive substring match over name, hardware ID,
                    // category and provider; missing fields count as empty text.
                    string searchBlob = ((d.Name ?? "") + " " + (d.PrimaryHardwareId ?? "") + " " + (d.Category ?? "") + " " + (d.DriverProvider ?? "")).ToLowerInvariant();
                    if (!searchBlob.Contains(_searchQuery.ToLowerInvariant())) return false;
                }
                return true;
            }).ToList();

            if (filtered.Count == 0)
            {
                _deviceListPanel.Children.Add(new TextBlock { Text = showIgnoredOnly ? "Список скрытых устройств пуст." : "В этой категории устройств не найдено.", Foreground = B(ColTextDim), FontSize = 11.8, Margin = new Thickness(10, 14, 10, 10) });
                return;
            }

            // The hidden view is one flat section, and its rows are built with the flag set to
            // true.
            if (showIgnoredOnly)
            {
                _deviceListPanel.Children.Add(MakeSectionHeader("СКРЫТЫЕ / ИГНОРИРУЕМЫЕ УСТРОЙСТВА", filtered.Count, ColTextMuted, false, null));
                foreach (var d in filtered)
                {
                    _deviceListPanel.Children.Add(BuildDeviceRow(d, true));
                }
                return;
            }

            // Every status except Healthy goes to the attention section, so updates, stubs and
            // problems are listed together above the healthy drivers.
            var problematic = filtered.Where(d => d.Health != DeviceHealthStatus.Healthy).ToList();
            var healthy = filtered.Where(d => d.Health == DeviceHealthStatus.Healthy).ToList();

            if (problematic.Count > 0)
            {
                _deviceListPanel.Children.Add(MakeSectionHeader("ТРЕБУЮТ ВНИМАНИЯ И ОБНОВЛЕНИЯ", problematic.Count, ColBronzeDark, false, null));
                foreach (var d in problematic)
                {
                    _deviceListPanel.Children.Add(BuildDeviceRow(d, false));
                }
            }

            if (healthy.Count > 0)
            {
                // Only the healthy section can collapse. The toggle flips _healthyCollapsed and
                // re-renders the whole list. The header and its count stay visible while the
                // section is collapsed.
                _deviceListPanel.Children.Add(MakeSectionHeader("АКТУАЛЬНЫЕ ДРАЙВЕРЫ · WHQL", healthy.Count, ColLedGreen, true, () =>
                {
                    _healthyCollapsed = !_healthyCollapsed;
                    RenderDevicesList();
                }));

                if (!_healthyCollapsed)
                {
                    foreach (var d in healthy)
                    {
                        _deviceListPanel.Children.Add(BuildDeviceRow(d, false));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a three-column header: an accent bar, the title and a count pill on the left, a
        /// stretching hairline in the middle, and an optional toggle on the right.
        /// </summary>
        private FrameworkElement MakeSectionHeader(string title, int count, string accentHex, bool collapsible, Action onToggle)
        {
            var grid = new Grid { Margin = new Thickness(4, 6, 4, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            leftStack.Children.Add(new Border { Width = 3, Height = 12, CornerRadius = new CornerRadius(1.5), Background = B(accentHex), Margin = new Thickness(0, 0, 7, 0) });
            leftStack.Children.Add(new TextBlock { Text = title, FontSize = 10.2, FontWeight = FontWeights.Bold, Foreground = B(ColTextMuted), VerticalAlignment = VerticalAlignment.Center });
            leftStack.Children.Add(new Border { Background = B(ColRowHover), CornerRadius = new CornerRadius(7), Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(7, 0, 0, 0), Child = new TextBlock { Text = count.ToString(), FontSize = 9.8, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(accentHex) } });
            grid.Children.Add(leftStack);

            var bezel = new Border { Height = 1, Background = B(ColHairline), Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(bezel, 1);
            grid.Children.Add(bezel);

            // The toggle appears only when the header is collapsible and a callback is given. Its
            // label reads _healthyCollapsed directly, so it always reflects the healthy section's
            // state.
            if (collapsible && onToggle != null)
            {
                var togBtn = new Button
                {
                    Content = _healthyCollapsed ? "Показать ▼" : "Свернуть ▲",
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = B(ColTextMuted),
                    FontSize = 10.2,
                    FontWeight = FontWeights.SemiBold,
                    Cursor = Cursors.Hand
                };
                ApplySmoothButtonTemplate(togBtn, 4, false, "#1A1918", 0.16);
                // The label is not updated here; it changes because the callback re-renders the
                // list and creates a new header.
                togBtn.Click += (s, e) => onToggle();
                Grid.SetColumn(togBtn, 2);
                grid.Children.Add(togBtn);
            }
            return grid;
        }
    }
}
