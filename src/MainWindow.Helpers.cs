/*
 * Builds the window's look in code and holds a few small window and system helpers. Colours come
 * in as hex strings and become solid or gradient brushes. Each button factory sets those brushes,
 * the padding and an optional icon, then calls ApplySmoothButtonTemplate, which replaces the
 * default chrome with a rounded border and a content presenter bound to the button's own
 * properties. Loading runs startup and then an optional capture of every tab. Closing disposes the
 * VPN object. The remaining helpers start pnputil, Explorer or the shell, and the URL and folder
 * openers swallow any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Web.Script.Serialization;

namespace SyteTro
{
    public partial class MainWindow : Window
    {
        private static Viewbox MakeVectorIcon(string pathData, string strokeHex, double size, Thickness margin = default)
        {
            // The path data is drawn in a 24 by 24 coordinate space and only stroked, never
            // filled. Geometry.Parse throws on malformed data, so a bad icon string fails when the
            // button is built.
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(pathData),
                Stroke = B(strokeHex),
                StrokeThickness = 1.9,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(path);
            // The Viewbox scales the fixed 24-unit canvas to the requested size. For example, size
            // 13 draws the icon at 13/24 of its design size, and the stroke thins by the same
            // factor.
            return new Viewbox { Width = size, Height = size, Child = canvas, Margin = margin, VerticalAlignment = VerticalAlignment.Center };
        }

        private static Button MakeBronzeObsidianButton(string icoPath, string text, double height, double radius, out TextBlock lbl)
        {
            var btn = new Button
            {
                Cursor = Cursors.Hand, Height = height, Padding = new Thickness(14, 0, 14, 0),
                Background = MakeVertGrad("#AD7B43", "#835729"),
                BorderBrush = MakeTopHighlightBorder("#CFA26F", "#5F3E1C"),
                BorderThickness = new Thickness(1),
                Foreground = B(ColWhite), FontWeight = FontWeights.Bold, FontSize = 11.6,
                VerticalAlignment = VerticalAlignment.Center
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrEmpty(icoPath)) stack.Children.Add(MakeVectorIcon(icoPath, "#FFF8EE", 13, new Thickness(0,0,6,0)));
            // The label is handed back through the out parameter so the caller can change the
            // button text later without walking the StackPanel.
            lbl = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(lbl);
            btn.Content = stack;
            // The template must be applied after Background, BorderBrush and Padding are set,
            // because it shows them only through template bindings.
            ApplySmoothButtonTemplate(btn, radius, true, "#5F3E1C", 0.22);
            return btn;
        }

        private static Button MakeGraphiteButton(string icoPath, string text, double height, double radius, out TextBlock lbl)
        {
            var btn = new Button
            {
                Cursor = Cursors.Hand, Height = height, Padding = new Thickness(12, 0, 12, 0),
                Background = MakeVertGrad(ColGraphite1, ColGraphite2),
                BorderBrush = MakeTopHighlightBorder("#5C5852", "#0E0D0C"),
                BorderThickness = new Thickness(1),
                Foreground = B(ColWhite), FontWeight = FontWeights.SemiBold, FontSize = 11.4,
                VerticalAlignment = VerticalAlignment.Center
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrEmpty(icoPath)) stack.Children.Add(MakeVectorIcon(icoPath, "#ECE8E1", 12.5, new Thickness(0,0,6,0)));
            lbl = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(lbl);
            btn.Content = stack;
            ApplySmoothButtonTemplate(btn, radius, true, "#1A1918", 0.16);
            return btn;
        }

        private static Button MakeAluminumButton(string icoPath, string text, double height, double radius)
        {
            var btn = new Button
            {
                Cursor = Cursors.Hand, Height = height, Padding = new Thickness(11, 0, 11, 0),
                Background = MakeVertGrad(ColWhite, "#EAE7E2"),
                BorderBrush = MakeTopHighlightBorder(ColWhite, "#C4BFB7"),
                BorderThickness = new Thickness(1),
                Foreground = B(ColInk), FontWeight = FontWeights.SemiBold, FontSize = 11.2,
                VerticalAlignment = VerticalAlignment.Center
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // With no text the icon gets zero margin, so an icon-only button keeps its glyph
            // centred. With text, a 5-unit right gap separates the icon from the label.
            if (!string.IsNullOrEmpty(icoPath)) stack.Children.Add(MakeVectorIcon(icoPath, "#4A4640", 12.2, string.IsNullOrEmpty(text) ? new Thickness(0) : new Thickness(0,0,5,0)));
            if (!string.IsNullOrEmpty(text)) stack.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            btn.Content = stack;
            ApplySmoothButtonTemplate(btn, radius, false, "#1A1918", 0.16);
            return btn;
        }

        private static Button MakeWinBtn(string sym, bool isClose = false)
        {
            // Content is a plain string, so these caption buttons carry a text symbol instead of a
            // vector icon. Only the close variant takes the red foreground.
            var btn = new Button
            {
                Content = sym, Width = 26, Height = 26, Margin = new Thickness(1, 0, 0, 0),
                Cursor = Cursors.Hand, Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent, Foreground = B(isClose ? ColLedRed : ColTextMuted),
                FontSize = 11, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center
            };
            ApplySmoothButtonTemplate(btn, 6, false, "#1A1918", 0.16);
            return btn;
        }

        private static void ApplySmoothButtonTemplate(Button btn, double cornerRadius, bool elevatedShadow = false, string shadowHex = "#1A1918", double shadowOpacity = 0.16)
        {
            var template = new ControlTemplate(typeof(Button));

            var grid = new FrameworkElementFactory(typeof(Grid));

            // The border is named "bd" so the triggers below can target it and fade only the
            // background. The content presenter is a sibling, not a child, so neither the fade nor
            // the drop shadow touches the text.
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            border.SetValue(Border.SnapsToDevicePixelsProperty, true);
            if (elevatedShadow)
            {
                border.SetValue(Border.EffectProperty, new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString(shadowHex),
                    BlurRadius = 10,
                    ShadowDepth = 2.0,
                    Opacity = shadowOpacity
                });
            }

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            // The button's Padding becomes the presenter's margin, so the padding each factory
            // sets is what insets the content from the rounded edge.
            content.SetValue(ContentPresenter.MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Button.HorizontalContentAlignmentProperty));
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, new TemplateBindingExtension(Button.VerticalContentAlignmentProperty));
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

            // Both elements share the grid's single cell. The presenter is appended second, so it
            // draws on top of the border.
            grid.AppendChild(border);
            grid.AppendChild(content);

            template.VisualTree = grid;

            var hoverTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Button.OpacityProperty, 0.88, "bd"));
            template.Triggers.Add(hoverTrigger);

            // The pressed trigger is added after the hover trigger. A press always happens while
            // hovering, and in WPF the later trigger wins, so a pressed button shows 0.74 rather
            // than 0.88.
            var pressedTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressedTrigger.Setters.Add(new Setter(Button.OpacityProperty, 0.74, "bd"));
            template.Triggers.Add(pressedTrigger);

            btn.Template = template;
        }

        /// <summary>
        /// ColorConverter accepts forms such as "#RRGGBB" and "#AARRGGBB". An unparsable string
        /// throws instead of falling back to a default colour.
        /// </summary>
        private static SolidColorBrush B(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        private static LinearGradientBrush MakeVertGrad(string topHex, string botHex)
        {
            // The start and end points are relative to the painted element, so the blend runs from
            // the top edge to the bottom edge whatever the element's height.
            return new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(topHex),
                (Color)ColorConverter.ConvertFromString(botHex),
                new Point(0.5, 0), new Point(0.5, 1));
        }

        /// <summary>
        /// The body is the same top-to-bottom two-colour blend as MakeVertGrad. The button
        /// factories pass it a lighter top colour and a darker bottom colour for the border.
        /// </summary>
        private static LinearGradientBrush MakeTopHighlightBorder(string topHex, string botHex)
        {
            return new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(topHex),
                (Color)ColorConverter.ConvertFromString(botHex),
                new Point(0.5, 0), new Point(0.5, 1));
        }

        private static LinearGradientBrush MakeChromeBezelBrush()
        {
            // The points run from the top-left to the bottom-right corner, so the six stops below
            // blend diagonally across the element.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColWhite), 0.0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#D6D3CE"), 0.24));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#76726C"), 0.48));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColCeramic), 0.68));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#ABA69E"), 0.86));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColWhite), 1.0));
            return brush;
        }

        private static LinearGradientBrush MakeChromeHorizontalStrip()
        {
            // Both points sit at mid-height, so the bands change only from left to right and every
            // row looks the same.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#C2BDB5"), 0.0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColWhite), 0.22));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#7D7972"), 0.48));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(ColWhite), 0.74));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#BDB8B0"), 1.0));
            return brush;
        }

        /// <summary>
        /// The rounded card every tab is built from. The shadow is drawn by its own layer under the
        /// card, so the card's text is not rendered through the effect and stays sharp.
        /// </summary>
        private static Grid MakeCeramicPlate(UIElement child, double radius, Thickness padding, Thickness margin)
        {
            var plate = new Grid { Margin = margin };
            // The shadow layer is added first, so it sits underneath. It needs its own solid
            // background because a drop shadow follows the shape of what the element actually
            // paints.
            plate.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(radius),
                Background = B(ColCeramic),
                Effect = new DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString("#1C1B1A"), BlurRadius = 12, ShadowDepth = 1.5, Opacity = 0.10 }
            });
            // Using the same corner radius as the shadow layer lets this face cover the shadow
            // exactly, leaving only the blurred edge visible around it.
            plate.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(radius),
                Background = MakeVertGrad(ColWhite, ColCeramic),
                BorderBrush = B(ColBorder),
                BorderThickness = new Thickness(1),
                Padding = padding,
                Child = child
            });
            return plate;
        }

        /// <summary>
        /// A frozen, tiled 256 by 64 brush of horizontal hairlines over the base grey; each line
        /// takes the dark or the mid grey, and strength (0 to 10) sets how many of ten rows get a
        /// line. The pseudo-random layout is seeded from the arguments, so a brush looks the same on
        /// every start.
        /// </summary>
        private static Brush CreateBrushedTitaniumBrush(int baseLevel, int darkLevel, int midLevel, int strength)
        {
            // The seed mixes all four arguments. For example, base 200, dark 150, mid 180 and
            // strength 4 give 6200 + 1050 + 180 + 4 = 7434. Adding, removing or reordering any rnd
            // call below changes every existing pattern.
            var rnd = new Random(baseLevel * 31 + darkLevel * 7 + midLevel + strength);
            var group = new DrawingGroup();
            // The base fill covers the whole 256 by 64 tile, so rows left without a line still
            // show the base grey.
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb((byte)baseLevel, (byte)baseLevel, (byte)baseLevel)), null, new RectangleGeometry(new Rect(0, 0, 256, 64))));
            for (int y = 0; y < 64; y++)
            {
                // Next(10) returns 0 to 9 and a line is drawn only when the value is below
                // strength. Strength 0 therefore draws no rows, 10 draws every row, and 4 draws
                // about four rows in ten.
                if (rnd.Next(10) >= strength) continue;
                byte level = (byte)(rnd.Next(2) == 0 ? darkLevel : midLevel);
                // An alpha of 110 out of 255 keeps each line partly see-through, so it tints the
                // base grey instead of replacing it.
                var pen = new Pen(new SolidColorBrush(Color.FromArgb(110, level, level, level)), 1);
                double x0 = rnd.Next(0, 192);
                // The line starts between x 0 and 191 and runs 64 to 255 units long. The
                // half-pixel y offset centres the 1-unit pen on a whole pixel row, so the line is
                // not smeared across two rows.
                group.Children.Add(new GeometryDrawing(null, pen, new LineGeometry(new Point(x0, y + 0.5), new Point(x0 + 64 + rnd.Next(0, 192), y + 0.5))));
            }
            var brush = new DrawingBrush(group)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 256, 64),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None
            };
            // Freezing makes the brush read-only, and a frozen brush can be shared between
            // elements and threads.
            brush.Freeze();
            return brush;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Capture starts only after startup has finished, and only when a capture directory
            // was set. Because this is an async void handler, an exception in either step is not
            // returned to any caller.
            await StartupAsync();
            if (!string.IsNullOrWhiteSpace(_captureDir)) await CaptureAllTabsAndCloseAsync(_captureDir);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This handler never sets e.Cancel, so the window always closes after the VPN object
            // is disposed.
            _vpn.Dispose();
        }

        private HardwareScanResult ScanHardwareOnly()
        {
            // AppendLog is passed as the progress callback, so scan messages reach the window's
            // log.
            return HardwareEngine.ScanSystem(AppendLog);
        }

        private static bool IsPackageMissing(RuntimePackage x)
        {
            // The check is negated so it can be passed directly wherever a filter for packages
            // still to install is needed.
            return !x.IsInstalled;
        }

        private void InstallOfflineDriverFiles()
        {
            // The wildcard path, together with /subdirs, adds every .inf file in the Wi-Fi drivers
            // folder and its subfolders. /install also installs each driver on matching devices,
            // and its output goes to the log.
            DriverEngine.RunProcess("pnputil.exe", $"/add-driver \"{System.IO.Path.Combine(PortablePaths.WiFiDriversDir, "*.inf")}\" /subdirs /install", false, AppendLog);
            // Rescanning lets devices that were waiting for a driver pick up the newly added
            // packages. Its output is not logged.
            DriverEngine.RunProcess("pnputil.exe", "/scan-devices", false, null);
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute is required so the shell opens the URL with its default handler
                // instead of treating the URL as an executable. Any failure is swallowed silently.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        private static void OpenFolder(string path)
        {
            try
            {
                // A missing folder is created first so Explorer opens it instead of reporting an
                // error. The quotes keep paths that contain spaces as a single argument.
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{path}\"", UseShellExecute = true });
            }
            catch { }
        }
    }
}
