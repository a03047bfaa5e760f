/*
 * The small UI kit of the patent window: plain buttons, stroke icons drawn from 24×24 path data,
 * icon labels, menu glyphs, the brand icons, the native title-bar colouring of child windows, the
 * inline-number property and the quick-filter keys. A deadline quick filter is "N天内" (N days or
 * fewer left); DeadlineKey and TryDeadlineFilter convert between the key and N. The quick-filter
 * rules name no WPF type and stand on ProgramCore itself, where the window's code reaches them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        /// <summary>
        /// The built-in quick filters, in their default order. They cannot be removed from the
        /// strip; deadline filters added by the user can.
        /// </summary>
        internal static readonly string[] DefaultQuickFilters = { "全部", "30天内", "90天内", "待缴", "本期已缴", "不再续费", "已归档" };

        /// <summary>
        /// Reads "N天内" with N from 1 to 3650 (ASCII digits, no sign or spaces); anything else is
        /// not a deadline filter.
        /// </summary>
        internal static bool TryDeadlineFilter(string key, out int days)
        {
            days = 0;
            if (key == null || !key.EndsWith("天内", StringComparison.Ordinal)) return false;
            var number = key.Substring(0, key.Length - 2);
            if (number.Length == 0 || number.Length > 4 || !number.All(c => c >= '0' && c <= '9')) return false;
            int value = int.Parse(number, CultureInfo.InvariantCulture);
            if (value < 1 || value > 3650) return false;
            days = value;
            return true;
        }

        internal static string DeadlineKey(int days) { return days.ToString(CultureInfo.InvariantCulture) + "天内"; }

        public sealed partial class PatentWindow : Window
        {
            public static readonly DependencyProperty ShowInlineNumberProperty =
                DependencyProperty.Register("ShowInlineNumber", typeof(bool), typeof(PatentWindow), new PropertyMetadata(false));

            // BrandGeometry must be set before the two icons that draw it.
            static readonly Geometry[] BrandGeometry = LoadBrandGeometry();
            static readonly ImageSource BrandDarkIcon = CreateBrandIcon(ThemeColors.Brush("#E6E6E6"));
            static readonly ImageSource BrandLightIcon = CreateBrandIcon(ThemeColors.Brush("#2F5BD3"));

            static readonly Dictionary<string, string> IconPaths = new Dictionary<string, string>
            {
                ["close"] = "M6,6 L18,18 M18,6 L6,18",
                ["copy"] = "M9,9 H20 V20 H9 Z M5,15 V4 H15 V6",
                ["down"] = "M6,9 L12,15 L18,9",
                ["clock"] = "M12,3 A9,9 0 1 1 11.99,3 Z M12,7 V12 L15.5,14",
                ["warning"] = "M12,3 L22,20 H2 Z M12,9 V14 M12,17 V17.6",
                ["check"] = "M5,12.5 L10,17 L19,7",
                ["table-filled"] = "M3,5 H21 V19 H3 Z M3,10 H21 M3,14.5 H21 M9,10 V19",
                ["tasks"] = "M10,6 H20 M10,12 H20 M10,18 H20 M4,6 L5.5,7.5 L7.5,4.5 M4,12 L5.5,13.5 L7.5,10.5 M4,18 L5.5,19.5 L7.5,16.5",
                ["chart"] = "M4,20 H20 M7,20 V12 M12,20 V6 M17,20 V14",
                ["settings"] = "M12,8.5 A3.5,3.5 0 1 1 11.99,8.5 Z M12,2.5 V5.5 M12,18.5 V21.5 M2.5,12 H5.5 M18.5,12 H21.5 M5.3,5.3 L7.4,7.4 M16.6,16.6 L18.7,18.7 M5.3,18.7 L7.4,16.6 M16.6,7.4 L18.7,5.3",
                ["pin"] = "M9,3 H15 L14,9 L18,13 H6 L10,9 Z M12,13 V21",
                ["expand"] = "M14,4 H20 V10 M20,4 L13,11 M10,20 H4 V14 M4,20 L11,13",
                ["plus"] = "M12,5 V19 M5,12 H19",
                ["search"] = "M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.5,15.5 L20,20",
                ["filter"] = "M4,5 H20 L14,12 V19 L10,17 V12 Z",
                ["columns"] = "M4,4 H20 V20 H4 Z M10,4 V20 M15,4 V20",
                ["delete"] = "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7",
                ["export"] = "M12,4 V15 M7,10 L12,15 L17,10 M5,20 H19",
                ["import"] = "M12,15 V4 M7,9 L12,4 L17,9 M5,20 H19",
                ["archive"] = "M3,4 H21 V8 H3 Z M5,8 V20 H19 V8 M10,12 H14",
                ["refresh"] = "M20,12 A8,8 0 1 1 17.7,6.3 M20,4 V9 H15",
                ["edit"] = "M4,20 H8 L19,9 L15,5 L4,16 Z",
                ["open"] = "M14,4 H20 V10 M20,4 L11,13 M18,14 V20 H4 V6 H10",
                ["receipt"] = "M6,3 H18 V21 L15,19 L12,21 L9,19 L6,21 Z M9,8 H15 M9,12 H15",
                ["detail"] = "M4,5 H20 M4,10 H20 M4,15 H14 M4,20 H11",
                ["theme"] = "M12,3 A9,9 0 1 0 21,12 A7,7 0 0 1 12,3 Z",
                ["backup"] = "M7,18 H17 A4,4 0 0 0 17,10 A6,6 0 0 0 6,11 A3.5,3.5 0 0 0 7,18 Z",
                ["decision"] = "M5,4 H19 V20 H5 Z M8,12 L11,15 L16,9",
            };

            /// <summary>
            /// A square stroke icon. Without a brush the stroke follows the inherited text colour,
            /// so the icon takes the foreground of the button or menu item holding it. An unknown
            /// or empty name gives null (no icon).
            /// </summary>
            static object UiIcon(string name, double size, Brush brush = null)
            {
                string data;
                if (string.IsNullOrEmpty(name) || !IconPaths.TryGetValue(name, out data)) return null;
                var path = new Path
                {
                    Data = Geometry.Parse(data), StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
                };
                if (brush != null) path.Stroke = brush;
                else path.SetBinding(Shape.StrokeProperty, new Binding { Path = new PropertyPath(TextElement.ForegroundProperty), RelativeSource = RelativeSource.Self });
                var canvas = new Canvas { Width = 24, Height = 24 };
                canvas.Children.Add(path);
                return new Viewbox { Width = size, Height = size, Child = canvas, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
            }

            /// <summary>
            /// Chooses the menu icon from the words of a menu title; a title with none of them has
            /// no icon.
            /// </summary>
            static string MenuGlyph(string title)
            {
                title = title ?? "";
                if (title.Contains("删除")) return "delete";
                if (title.Contains("复制")) return "copy";
                if (title.Contains("导出")) return "export";
                if (title.Contains("导入")) return "import";
                if (title.Contains("归档")) return "archive";
                if (title.Contains("票据")) return "receipt";
                if (title.Contains("决定")) return "decision";
                if (title.Contains("编辑")) return "edit";
                if (title.Contains("任务")) return "tasks";
                if (title.Contains("详情")) return "detail";
                if (title.Contains("布局") || title.Contains("视图") || title.Contains("列")) return "columns";
                if (title.Contains("打开官网")) return "open";
                if (title.Contains("核查") || title.Contains("重试") || title.Contains("恢复")) return "refresh";
                return "";
            }

            /// <summary>
            /// A plain rounded button for dialogs and popups. It is not registered in _buttons:
            /// its colours follow the window's resources.
            /// </summary>
            static Button UiButton(string text, Action click, bool primary = false)
            {
                var button = new Button
                {
                    Content = text, MinHeight = 34, MinWidth = 72, Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(6, 0, 0, 0), BorderThickness = new Thickness(1),
                    HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Template = RoundedButtonTemplate(), FocusVisualStyle = KeyboardFocusStyle()
                };
                button.SetResourceReference(Control.BackgroundProperty, primary ? "Primary" : "Input");
                button.SetResourceReference(Control.ForegroundProperty, primary ? "AccentText" : "Fg");
                button.SetResourceReference(Control.BorderBrushProperty, primary ? "Primary" : "Line");
                if (!string.IsNullOrEmpty(text)) AutomationProperties.SetName(button, text);
                if (click != null) button.Click += (_, __) => click();
                return button;
            }

            /// <summary>
            /// A small transparent icon button of the detail drawer and the filter chips.
            /// </summary>
            Button DetailIcon(string icon, string tooltip, RoutedEventHandler click)
            {
                var button = WorkbenchButton("", "icon", click);
                button.Content = UiIcon(icon, 16);
                button.Width = 30; button.Height = 30; button.Padding = new Thickness(6); button.Margin = new Thickness(2, 0, 0, 0);
                button.ToolTip = tooltip;
                AutomationProperties.SetName(button, tooltip ?? icon);
                return button;
            }

            /// <summary>
            /// Text with an icon: a "down" chevron follows the text (drop-down buttons), any other
            /// icon leads it.
            /// </summary>
            static object IconLabel(string text, string icon)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var label = new TextBlock { Text = text ?? "", VerticalAlignment = VerticalAlignment.Center };
                var glyph = UiIcon(icon, icon == "down" ? 12 : 15) as FrameworkElement;
                if (glyph != null && icon != "down") { glyph.Margin = new Thickness(0, 0, 6, 0); row.Children.Add(glyph); }
                row.Children.Add(label);
                if (glyph != null && icon == "down") { glyph.Margin = new Thickness(6, 0, 0, 0); row.Children.Add(glyph); }
                return row;
            }

            /// <summary>
            /// Keeps the system title bar and colours it after the window: dark mode when the
            /// background is dark, and the caption in the background colour. Applied once the
            /// window has a handle and again on every theme change (RefreshChildThemes).
            /// </summary>
            static void InstallNativeFrame(Window window)
            {
                window.SourceInitialized += delegate { UpdateNativeFrame(window); };
            }

            static void UpdateNativeFrame(Window window)
            {
                var handle = new WindowInteropHelper(window).Handle;
                var background = window.Background as SolidColorBrush;
                if (handle == IntPtr.Zero || background == null) return;
                // 20 is the immersive dark mode attribute and 35 the caption colour (0x00BBGGRR).
                // Older Windows versions refuse them, which leaves the default frame.
                int dark = background.Color.R < 100 ? 1 : 0;
                int caption = background.Color.R | (background.Color.G << 8) | (background.Color.B << 16);
                try
                {
                    DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
                    DwmSetWindowAttribute(handle, 35, ref caption, sizeof(int));
                }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
            }

            /// <summary>
            /// Rebuilds _quickFilterOrder from the saved order: valid saved keys first (built-in or
            /// deadline filters, each once), then any built-in filter the saved order lacks. No
            /// saved order gives the defaults.
            /// </summary>
            void RestoreQuickFilterOrder(List<string> saved)
            {
                var order = new List<string>();
                foreach (var key in saved ?? new List<string>())
                {
                    int days;
                    if (key != null && !order.Contains(key) && (DefaultQuickFilters.Contains(key) || TryDeadlineFilter(key, out days))) order.Add(key);
                }
                foreach (var key in DefaultQuickFilters) if (!order.Contains(key)) order.Add(key);
                _quickFilterOrder.Clear();
                _quickFilterOrder.AddRange(order);
                RenderQuickShortcuts();
            }
        }
    }
}
