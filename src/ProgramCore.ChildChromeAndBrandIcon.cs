/*
 * Gives non-main dialogs a borderless rounded frame with a drawn title bar, and builds the brand
 * icon from two vector paths, choosing its dark or light form from the theme background.
 * InstallCompactChildChrome sets WindowChrome at once but rebuilds the visual tree only on Loaded,
 * when the dialog's own content and title exist. LoadBrandGeometry yields frozen path geometries
 * that CreateBrandIcon composes into a fixed-size drawing. LoadWorkbenchIcon reads _colors to pick
 * between BrandDarkIcon and BrandLightIcon.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            private static void InstallCompactChildChrome(Window window)
            {
                // PatentWindow instances are skipped, so only other windows get this frame.
                if (window is PatentWindow) return;
                window.WindowStyle = WindowStyle.None;
                // CaptionHeight 40 equals the height of the bar built below, so dragging works
                // across the whole drawn title strip and nowhere lower.
                var chrome = new System.Windows.Shell.WindowChrome
                {
                    CaptionHeight = 40,
                    ResizeBorderThickness = new Thickness(6),
                    CornerRadius = new CornerRadius(12),
                    GlassFrameThickness = new Thickness(0),
                    UseAeroCaptionButtons = false
                };
                System.Windows.Shell.WindowChrome.SetWindowChrome(window, chrome);
                // Wrapping waits for Loaded because Content and Title are usually set after
                // construction; the chrome above applies right away.
                window.Loaded += delegate
                {
                    var original = window.Content as UIElement;
                    // The Tag marker stops a second Loaded event from wrapping the frame again. A
                    // window whose Content is null or not a UIElement keeps the borderless chrome
                    // with no drawn bar. Any earlier Tag value is overwritten.
                    if (original == null || window.Tag as string == "compact-framed") return;
                    window.Tag = "compact-framed";
                    // The original element must leave the window before it becomes the Border's
                    // child, because a UIElement can have only one logical parent.
                    window.Content = null;
                    var root = new DockPanel();
                    // SetResourceReference keeps these backgrounds linked to the theme resources,
                    // so they follow a theme switch without being rebuilt.
                    root.SetResourceReference(Panel.BackgroundProperty, "Input");
                    var bar = new DockPanel { Height = 40 };
                    bar.SetResourceReference(Panel.BackgroundProperty, "Input");
                    DockPanel.SetDock(bar, Dock.Top);
                    root.Children.Add(bar);
                    // Clicking only closes the window; the empty caption text is replaced by the
                    // icon on the next line.
                    var close = UiButton("", delegate { window.Close(); }, false);
                    close.Content = UiIcon("close", 16);
                    close.Width = 40;
                    close.MinWidth = 0;
                    close.Height = 32;
                    close.Margin = new Thickness(0, 4, 6, 4);
                    close.Padding = new Thickness(6);
                    close.BorderThickness = new Thickness(0);
                    close.Background = Brushes.Transparent;
                    close.ToolTip = "关闭";
                    // Without this flag the button sits inside the caption area and WindowChrome
                    // takes its clicks as title-bar drags.
                    System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(close, true);
                    // The close button is added before the title so it docks right; the title, as
                    // the last child, fills the remaining width and trims with an ellipsis.
                    DockPanel.SetDock(close, Dock.Right);
                    bar.Children.Add(close);
                    // The title is copied once at load, so later changes to window.Title do not
                    // show in the bar.
                    var title = Txt(window.Title, 13, true, "Fg");
                    title.Margin = new Thickness(16, 0, 8, 0);
                    title.VerticalAlignment = VerticalAlignment.Center;
                    title.TextTrimming = TextTrimming.CharacterEllipsis;
                    bar.Children.Add(title);
                    // Top corners round to 12 to match the chrome radius; the bottom stays square.
                    var clipped = new Border { CornerRadius = new CornerRadius(12, 12, 0, 0), Child = original };
                    clipped.SetResourceReference(Border.BackgroundProperty, "Bg");
                    // Added after the top-docked bar, this border fills the rest of the root
                    // panel.
                    root.Children.Add(clipped);
                    var frame = RoundSurface(root, 12);
                    window.Content = frame;
                    // This is subscribed once, inside the guarded handler. A maximized window
                    // drops to square corners and any other state returns to 12.
                    window.StateChanged += delegate
                    {
                        chrome.CornerRadius = new CornerRadius(window.WindowState == WindowState.Maximized ? 0 : 12);
                    };
                };
            }

            private static Geometry[] LoadBrandGeometry()
            {
                // F1 selects the nonzero fill rule. Clone gives a copy whose Transform can be
                // assigned before freezing.
                var top = Geometry.Parse("F1 M 134.34,241.14 C 110.77,243.25 101.21,255.04 106.53,275.46 C 110.34,290.09 120.41,301.68 137.71,311.35 C 152.55,319.66 162.93,327.68 176.56,341.38 C 193.89,358.79 204.81,373.30 220.96,400.35 C 236.07,425.65 245.37,447.72 248.51,465.72 C 250.25,475.72 250.43,492.09 248.95,505.79 C 247.60,519.80 244.40,539.00 238.95,544.60 C 236.80,547.10 233.90,549.40 230.50,550.50 C 225.80,552.00 217.00,552.55 180.05,553.07 C 128.57,553.61 125.07,553.76 117.83,555.76 C 106.93,558.77 102.28,561.38 95.92,568.08 C 89.27,575.09 85.60,581.51 83.44,589.91 C 82.16,594.91 82.07,597.10 82.96,601.23 C 84.41,608.03 86.77,611.62 94.52,618.87 C 101.54,625.44 111.22,630.65 122.00,633.68 C 127.75,635.29 132.73,635.50 165.04,635.50 C 206.45,635.50 205.96,635.41 208.02,643.06 C 209.03,646.83 208.70,648.34 203.58,663.21 C 200.54,672.06 197.29,680.12 196.37,681.14 C 195.10,683.30 192.60,684.20 188.60,684.50 C 182.00,685.00 166.00,684.99 150.34,684.99 C 122.49,685.00 111.34,685.35 105.84,686.41 C 89.26,689.60 80.80,695.05 75.18,706.17 C 71.14,714.15 68.65,725.74 69.53,732.48 C 71.14,744.92 80.12,755.90 94.39,762.91 C 106.08,768.64 114.76,770.12 135.66,769.93 C 150.08,769.80 153.41,770.04 155.45,771.37 C 158.37,773.29 160.16,778.96 159.06,782.77 C 156.17,792.78 127.37,853.23 113.46,878.50 C 97.38,907.69 85.78,926.14 55.13,971.26 C 46.48,984.00 44.11,990.44 45.46,997.62 C 46.42,1002.77 52.19,1008.23 58.62,1010.06 C 65.91,1012.15 78.27,1011.64 91.70,1008.70 C 98.19,1007.28 108.45,1005.16 114.50,1003.99 C 143.74,998.34 171.94,984.07 196.00,962.75 C 223.82,938.09 247.64,901.76 264.35,858.50 C 266.90,851.90 274.20,830.30 280.58,810.50 C 286.95,790.70 292.80,773.51 293.58,772.30 C 295.16,769.82 300.55,768.02 306.50,767.99 C 316.80,767.95 328.80,762.39 337.54,753.62 C 350.55,740.57 354.39,722.53 347.45,707.07 C 344.31,700.07 339.04,694.69 331.27,690.56 C 323.50,686.00 321.50,683.80 321.60,679.00 C 322.00,674.00 324.70,668.00 329.47,660.15 C 333.04,649.34 336.66,639.50 337.51,638.29 C 339.49,635.46 344.77,634.01 353.14,634.01 C 372.31,633.99 388.43,621.81 395.15,602.27 C 398.42,592.77 398.40,580.59 395.09,573.22 C 392.14,566.63 384.63,559.70 378.09,557.53 C 370.60,554.60 367.20,552.10 366.50,546.50 C 366.10,542.00 369.80,540.30 371.61,535.05 C 377.55,517.59 397.96,461.17 402.01,451.00 C 420.81,403.89 442.38,361.77 468.14,321.87 C 472.98,314.37 478.48,305.15 480.37,301.37 C 490.90,280.32 491.60,262.21 482.29,251.89 C 477.97,247.12 474.86,245.38 468.03,243.91 C 460.55,242.31 450.96,244.22 440.71,249.37 C 429.06,255.21 404.25,274.77 387.91,291.00 C 367.26,311.50 353.97,329.00 333.92,362.09 C 320.29,384.58 316.00,392.00 311.00,394.00 C 306.00,396.00 300.00,391.00 296.60,386.20 C 293.20,381.40 289.22,374.95 278.03,356.69 C 261.68,330.01 242.44,305.53 219.17,281.82 C 197.66,259.90 181.93,248.77 164.99,243.52 C 158.18,241.40 143.83,240.29 134.34,241.14 Z").Clone();
                top.Transform = new MatrixTransform(1.135, 0, 0.2951, 1.18, -66.824, -113.000);
                // Freezing makes the geometry immutable, so it can be shared by every icon built
                // from it.
                top.Freeze();
                // F0 selects the even-odd rule, so the second figure inside this path is cut out
                // of the first as a hole.
                var bottom = Geometry.Parse("F0 M 466.00,463.02 C 425.86,464.95 390.07,473.41 361.54,487.70 C 324.70,506.16 293.00,537.25 275.57,572.00 C 265.17,592.73 265.19,592.69 234.56,711.50 C 218.79,772.67 218.30,774.56 211.56,801.00 C 204.51,828.69 180.37,922.63 176.35,938.00 C 174.99,943.23 172.15,954.25 170.04,962.50 C 166.36,976.94 158.64,1006.37 151.95,1031.50 C 149.04,1042.43 146.88,1050.60 135.63,1093.30 C 130.34,1113.40 130.76,1124.74 137.24,1137.51 C 140.88,1144.66 149.00,1152.47 156.98,1156.49 L 163.80,1159.92 176.65,1156.41 C 207.16,1148.07 225.81,1141.19 249.50,1129.54 C 281.25,1113.93 304.68,1095.85 321.53,1073.96 C 324.12,1070.60 329.14,1062.82 332.69,1056.67 C 337.38,1048.57 339.98,1042.62 342.16,1035.00 C 351.56,1002.23 355.48,991.00 362.21,977.49 C 379.92,941.93 405.62,918.76 443.33,904.38 C 454.18,900.23 471.98,895.69 485.50,893.62 C 491.00,892.77 497.07,891.81 499.00,891.49 C 500.93,891.16 538.73,890.51 583.00,890.04 C 670.63,889.10 678.76,888.62 711.50,882.35 C 737.74,877.33 772.37,863.83 797.03,849.02 C 809.98,841.24 814.81,837.81 827.50,827.39 C 854.43,805.28 875.08,778.89 890.38,747.00 C 903.04,720.61 910.79,692.15 913.17,663.27 C 915.32,637.15 911.47,608.02 902.39,581.88 C 889.47,544.67 867.93,515.62 838.64,495.90 C 814.22,479.46 791.61,470.65 760.00,465.25 L 744.50,462.60 613.00,462.44 C 540.67,462.34 474.52,462.61 466.00,463.02 Z M 713.20,588.10 C 727.50,590.32 742.08,597.28 751.96,606.60 C 768.40,622.11 774.92,640.43 773.61,667.50 C 772.89,682.54 771.23,691.80 766.97,704.60 C 760.64,723.59 749.82,741.13 735.50,755.59 C 722.22,769.01 712.20,775.80 693.97,783.76 C 683.89,788.16 664.83,793.28 651.50,795.16 C 646.04,795.93 603.85,796.42 518.75,796.71 L 394.00,797.13 394.00,795.00 C 394.00,793.83 395.99,784.01 398.42,773.18 C 400.85,762.36 404.70,744.95 406.98,734.50 C 419.04,679.25 421.26,669.76 424.08,661.50 C 431.32,640.33 445.30,620.72 461.50,609.03 C 480.78,595.12 499.30,589.27 528.00,588.01 C 555.32,586.81 705.38,586.89 713.20,588.10 Z").Clone();
                bottom.Transform = new MatrixTransform(0.795, 0, 0, 1.31, 478, -437);
                bottom.Freeze();
                return new Geometry[] { top, bottom };
            }

            private static ImageSource CreateBrandIcon(Brush color)
            {
                // This transform applies to both geometries after their own transforms, as one
                // shared scale and offset.
                var group = new DrawingGroup { Transform = new MatrixTransform(1.0, 0, 0, 1.11, 0, -43.97) };
                foreach (var geometry in BrandGeometry)
                    group.Children.Add(new GeometryDrawing(color, null, geometry));
                // The transparent 1254×1254 rectangle fixes the drawing bounds to the full square,
                // so the image does not shrink to the paths' tight bounds; the clip cuts off
                // anything that falls outside.
                var clipped = new DrawingGroup
                {
                    ClipGeometry = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 1254, 1254))
                };
                clipped.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                    new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 1254, 1254))));
                clipped.Children.Add(group);
                // Both the drawing and the image are frozen, so the result is read-only and can be
                // reused.
                clipped.Freeze();
                var image = new DrawingImage(clipped);
                image.Freeze();
                return image;
            }

            private ImageSource LoadWorkbenchIcon()
            {
                // Only the red channel of the background is tested: Bg of #1E1E1E gives R 30,
                // below 100, so the dark icon is used; #FFFFFF gives R 255, so the light icon is
                // used. When _colors is null the light icon is returned. The cast requires Bg to
                // be a SolidColorBrush.
                return _colors != null && ((SolidColorBrush)_colors.Bg).Color.R < 100 ? BrandDarkIcon : BrandLightIcon;
            }

            /// <summary>
            /// Bindings and styles set the dependency property directly rather than through this
            /// wrapper, so the accessors must only call GetValue and SetValue.
            /// </summary>
            public bool ShowInlineNumber
            {
                get { return (bool)GetValue(ShowInlineNumberProperty); }
                set { SetValue(ShowInlineNumberProperty, value); }
            }
        }
    }
}
