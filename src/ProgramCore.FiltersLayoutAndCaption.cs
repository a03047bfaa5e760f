/*
 * Builds the ledger window's filter, layout and title-bar pieces, all reading and writing the
 * window's shared state. The column filter popup and the chip row both change _columnFilters, the
 * search box, the combo boxes or _quickFilter, then call RefreshFilteredRows. Sort, column and
 * window-size changes set their fields and call ScheduleLayoutSave, which persists them.
 * _applyingLayout is raised while code moves columns, so RememberWindowSize skips those moments.
 * DenseOverview and RoundSurface rearrange and frame detail content, and BuildCaptionMetrics fills
 * _statValues and _statFilters in a fixed order for later count updates and quick-filter clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Xml.Linq;

namespace PatentRuntime;

public static partial class ProgramCore
{
    public sealed partial class PatentWindow : Window
    {
        /// <summary>
        /// Columns are keyed by SortMemberPath, and the same key is used for sorting, filter
        /// storage and labels. Every choice starts unchecked when the popup opens.
        /// </summary>
        private void ShowColumnFilter(DataGridColumn column, Button anchor)
        {
            var key = column.SortMemberPath;
            _columnFilters.TryGetValue(key, out var selected);
            // Choices come from all of _rows, not just the visible ones. Distinct is
            // case-sensitive while the ordering ignores case, so owners "A", "a" and "B" give
            // three entries, with "A" and "a" next to each other.
            var choices = _rows.Select(r => ColumnValue(r, key)).Distinct()
                .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase)
                .Select(v => new FilterChoice { Value = v, Selected = false })
                .ToList();
            // StaysOpen false closes the popup on any outside click. AllowsTransparency lets the
            // rounded corners of the border show over the window.
            var popup = new Popup
            {
                PlacementTarget = anchor,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true
            };
            var body = new DockPanel();
            // The popup is not placed in the window's tree, so the window's dictionary is handed
            // over here. Without it, the "Card", "Line" and CheckBox style lookups in the popup
            // would not resolve.
            var border = new Border
            {
                Width = 330, Padding = new Thickness(14), CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1), Child = body, Resources = Resources
            };
            border.SetResourceReference(Border.BackgroundProperty, "Card");
            border.SetResourceReference(Border.BorderBrushProperty, "Line");
            popup.Child = border;

            var top = new StackPanel();
            DockPanel.SetDock(top, Dock.Top);
            body.Children.Add(top);
            top.Children.Add(Txt(ColumnLabel(key), 14, true, "Fg"));
            var sort = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 8) };
            top.Children.Add(sort);
            // The loop yields the ascending button first, then the descending one. Each button
            // replaces the whole sort, redraws the rows and saves the layout.
            foreach (var direction in new[] { false, true })
            {
                sort.Children.Add(UiButton(direction ? "降序排列" : "升序排列", () =>
                {
                    _sortKey = key;
                    _sortDescending = direction;
                    RenderRows();
                    ScheduleLayoutSave();
                    popup.IsOpen = false;
                }));
            }

            var search = new TextBox
            {
                Height = 34,
                Padding = new Thickness(10, 0, 10, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "搜索筛选值"
            };
            StyleInput(search);
            top.Children.Add(search);
            // An empty search matches every choice, because IndexOf of an empty string returns 0.
            var view = new ListCollectionView(choices) { Filter = o => ((FilterChoice)o).Value.IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0 };

            var visibleButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            top.Children.Add(visibleButtons);
            // These two buttons touch only the choices that pass the current search, so hidden
            // values keep their checked state.
            visibleButtons.Children.Add(UiButton("全选结果", () => { foreach (var c in view.Cast<FilterChoice>()) c.Selected = true; }));
            visibleButtons.Children.Add(UiButton("清空结果", () => { foreach (var c in view.Cast<FilterChoice>()) c.Selected = false; }));
            var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(bottom, Dock.Bottom);
            body.Children.Add(bottom);
            var count = Txt("", 12, false, "Muted");
            bottom.Children.Add(count);
            // The counter covers all choices, including hidden ones. It updates through each
            // choice's PropertyChanged, so it follows both checkbox clicks and changes made in
            // code.
            void Update() => count.Text = "已选 " + choices.Count(c => c.Selected) + " / " + choices.Count + " 项";
            foreach (var choice in choices) choice.PropertyChanged += (_, _) => Update();
            Update();
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            bottom.Children.Add(actions);
            actions.Children.Add(UiButton("清除此列", () => { _columnFilters.Remove(key); RefreshFilteredRows(); popup.IsOpen = false; }));
            actions.Children.Add(UiButton("取消", () => popup.IsOpen = false));
            actions.Children.Add(UiButton("应用", () =>
            {
                // If the chosen set covers every choice, the column filter is dropped instead of
                // stored, since it would exclude nothing. For example, 5 of 5 values removes the
                // key.
                var chosen = SelectedFilterValues(choices.Where(c => c.Selected).Select(c => c.Value), search.Text);
                if (chosen.Count == choices.Count) _columnFilters.Remove(key);
                else _columnFilters[key] = chosen;
                RefreshFilteredRows();
                popup.IsOpen = false;
            }, true));

            // Each item gets 42 px plus 8, held between 54 and 230. Three choices give 134 px; ten
            // would give 428, which is held to 230 and scrolls.
            var list = new ListBox
            {
                ItemsSource = view,
                Height = Math.Min(230, Math.Max(54, choices.Count * 42 + 8)),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent
            };
            list.SetResourceReference(Control.ForegroundProperty, "Fg");
            VirtualizingPanel.SetIsVirtualizing(list, true);
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            // Each item is a DockPanel with a checkbox on the left. The checkbox is bound two-way
            // to Selected and updates on every change, so the counter moves at once.
            var itemPanel = new FrameworkElementFactory(typeof(DockPanel));
            var checkFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkFactory.SetValue(StyleProperty, Resources[typeof(CheckBox)]);
            checkFactory.SetValue(DockPanel.DockProperty, Dock.Left);
            checkFactory.SetValue(WidthProperty, 26.0);
            checkFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Selected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            itemPanel.AppendChild(checkFactory);
            var textFactory = new FrameworkElementFactory(typeof(Button));
            // The empty Style replaces the window's implicit Button style, leaving only the
            // rounded template and a transparent, left-aligned look for the value text.
            textFactory.SetValue(StyleProperty, new Style(typeof(Button)));
            textFactory.SetValue(Control.TemplateProperty, RoundedButtonTemplate());
            textFactory.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            textFactory.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            textFactory.SetResourceReference(Control.ForegroundProperty, "Fg");
            textFactory.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
            textFactory.SetBinding(ContentControl.ContentProperty, new Binding("Value"));
            // Clicking a value's text skips the checkboxes: the column is filtered to that single
            // value right away and the popup closes.
            textFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                var row = ((Button)sender).DataContext as FilterChoice;
                if (row == null) return;
                _columnFilters[key] = new HashSet<string> { row.Value };
                RefreshFilteredRows();
                popup.IsOpen = false;
                e.Handled = true;
            }));
            itemPanel.AppendChild(textFactory);
            list.ItemTemplate = new DataTemplate { VisualTree = itemPanel };
            body.Children.Add(list);
            // Typing checks exactly the choices that contain the keyword and unchecks all the
            // others. Clearing the box unchecks everything. The view is refreshed last so the list
            // shows the same matches.
            search.TextChanged += (_, _) =>
            {
                var keyword = search.Text.Trim();
                foreach (var choice in choices)
                    choice.Selected = keyword.Length > 0 && choice.Value.IndexOf(keyword, StringComparison.CurrentCultureIgnoreCase) >= 0;
                view.Refresh();
            };
            // Escape is handled at the border on the preview pass, so it closes the popup even
            // while the search box has focus.
            border.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { popup.IsOpen = false; e.Handled = true; } };
            popup.IsOpen = true;
            search.Focus();
        }

        private void RenderFilterTokens()
        {
            // The signature covers only the filtered column keys, sorted: keys Title and Owner
            // give "Owner|Title". Column headers are rebuilt only when that set changes, not when
            // a column's chosen values change.
            var signature = string.Join("|", _columnFilters.Keys.OrderBy(k => k));
            if (signature != _headerFilterSignature)
            {
                _headerFilterSignature = signature;
                InstallColumnFilters();
            }
            _filterTokens.Children.Clear();
            // Each chip is a compact button whose click runs the clear action supplied with it.
            // Long labels are cut off with an ellipsis at 220 px.
            Action<string, Action> add = (label, clear) =>
            {
                var b = UiButton(label, clear);
                b.Height = 26;
                b.MinWidth = 0;
                b.MaxWidth = 220;
                b.Content = new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis };
                b.Padding = new Thickness(8, 0, 8, 0);
                b.Margin = new Thickness(0, 0, 5, 0);
                b.BorderThickness = new Thickness(0);
                b.SetResourceReference(Control.BackgroundProperty, "Selected");
                b.ToolTip = label + " · 点击移除这个条件";
                _filterTokens.Children.Add(b);
            };
            // "全部" is the quick-filter value that filters nothing, so it gets no chip, and
            // clearing the chip restores it.
            if (_quickFilter != "全部") add(_quickFilter, () => { _quickFilter = "全部"; RefreshFilteredRows(); });
            if (!string.IsNullOrWhiteSpace(_search.Text)) add("搜索：" + _search.Text.Trim(), () => { _search.Clear(); RefreshFilteredRows(); });
            foreach (ComboBox combo in new[] { _typeFilter, _ownerFilter, _paymentFilter })
                if (combo.SelectedIndex > 0) { var target = combo; add(Convert.ToString(combo.SelectedItem), () => { _loadingFilters = true; target.SelectedIndex = 0; _loadingFilters = false; RefreshFilteredRows(); }); }
            foreach (var item in _columnFilters)
            {
                // key is copied so each chip removes its own column. The chip shows how many
                // values that column keeps.
                var key = item.Key; add(ColumnLabel(key) + "：" + item.Value.Count + " 项", () => { _columnFilters.Remove(key); RefreshFilteredRows(); });
            }
            // The chip bar takes no space when no filter is active.
            _filterTokens.Visibility = _filterTokens.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows only the eight listed columns, in this order and with these widths, and unfreezes
        /// all columns. keys and widths are paired by index. First throws if any key has no column
        /// in the table.
        /// </summary>
        private void ApplyPartyView()
        {
            string[] keys =
            {
                "Title", "ApplicationNumber", "Owner", "Applicant", "PatentType", "LegalStatus",
                "DueLabel", "PaymentStatus"
            };
            double[] widths = { 230, 145, 150, 180, 85, 110, 110, 160 };
            // The flag is cleared in finally so that a failed lookup cannot leave window-size
            // remembering switched off.
            _applyingLayout = true;
            try
            {
                _table.FrozenColumnCount = 0;
                foreach (var column in _table.Columns)
                    column.Visibility = keys.Contains(column.SortMemberPath)
                        ? Visibility.Visible : Visibility.Collapsed;
                for (var index = 0; index < keys.Length; index++)
                {
                    var column = _table.Columns.First(c => c.SortMemberPath == keys[index]);
                    column.DisplayIndex = index;
                    column.Width = new DataGridLength(widths[index]);
                }
            }
            finally { _applyingLayout = false; }
            UpdateInlineNumber();
            ScheduleLayoutSave();
        }

        /// <summary>
        /// Moves the StackPanel's children into a grid with two equal columns and a 14 px gap. The
        /// StackPanel is emptied first, because an element can have only one parent.
        /// </summary>
        private static FrameworkElement DenseOverview(StackPanel original, bool full)
        {
            var compact = new Grid();
            compact.ColumnDefinitions.Add(new ColumnDefinition());
            compact.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            compact.ColumnDefinitions.Add(new ColumnDefinition());
            var row = 0;
            var column = 0;
            var children = original.Children.Cast<UIElement>().ToArray();
            original.Children.Clear();
            foreach (var child in children)
            {
                var g = child as Grid;
                var box = g == null ? null : g.Children.OfType<TextBox>().FirstOrDefault();
                var tag = g == null ? null : g.Tag as string;
                // A child takes a full row if it is not a Grid, has no TextBox, holds text longer
                // than 45 characters (full) or 24 (compact), or is tagged with either listed tag.
                var wide = g == null || box == null || box.Text.Length > (full ? 45 : 24) ||
                    new[] { "费用依据", "资料状态" }.Contains(tag);
                // A wide child after a half-filled row starts a new row, leaving the right cell
                // empty. With narrow, narrow, wide, narrow the rows are: 0 with two cells, 1
                // spanning, 2 left only.
                if (wide && column != 0) { row++; column = 0; }
                // Rows are added on demand, all sized to their content.
                while (compact.RowDefinitions.Count <= row)
                    compact.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (g != null)
                {
                    g.ColumnDefinitions.Clear();
                    g.RowDefinitions.Clear();
                    g.Margin = new Thickness(0, 3, 0, full ? 3 : 5);
                    // In full mode the label sits in an 84 px column beside the box. In compact
                    // mode the label is stacked above the box.
                    if (full)
                    {
                        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
                        g.ColumnDefinitions.Add(new ColumnDefinition());
                        foreach (UIElement cell in g.Children)
                        {
                            Grid.SetRow(cell, 0);
                            Grid.SetColumn(cell, cell is TextBox ? 1 : 0);
                        }
                    }
                    else
                    {
                        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        foreach (UIElement cell in g.Children)
                        {
                            Grid.SetColumn(cell, 0);
                            Grid.SetRow(cell, cell is TextBox ? 1 : 0);
                        }
                    }
                    var label = g.Children.OfType<TextBlock>().FirstOrDefault();
                    if (label != null)
                    {
                        label.FontSize = full ? 12 : 11.5;
                        label.Margin = full ? new Thickness(0, 0, 8, 0) : new Thickness(0, 0, 0, 1);
                    }
                    if (box != null) box.Margin = new Thickness(0);
                }
                Grid.SetRow(child, row);
                // Narrow children go to column 0 or 2, skipping the gap column. Wide children span
                // all three columns.
                Grid.SetColumn(child, column == 0 ? 0 : 2);
                if (wide) Grid.SetColumnSpan(child, 3);
                compact.Children.Add(child);
                if (wide || column == 1) { row++; column = 0; } else { column = 1; }
            }
            return compact;
        }

        private static Border RoundSurface(UIElement child, double radius)
        {
            var surface = new Border { Child = child, CornerRadius = new CornerRadius(radius) };
            surface.SetResourceReference(Border.BackgroundProperty, "Card");
            // The clip is rebuilt on every resize. CornerRadius rounds only the border's own
            // background, and the clip keeps child content inside the rounded corners.
            surface.SizeChanged += (_, _) => surface.Clip = new RectangleGeometry(
                new Rect(0, 0, surface.ActualWidth, surface.ActualHeight), radius, radius);
            return surface;
        }

        private void RestoreWindowSize(LedgerViewSettings view)
        {
            var workArea = SystemParameters.WorkArea;
            // The fallback is 1360×820, held to the work area. The remembered fields are seeded so
            // a save made before any resize writes these same values.
            Width = ValidWindowExtent(view.WindowWidth, 1360, MinWidth, workArea.Width);
            Height = ValidWindowExtent(view.WindowHeight, 820, MinHeight, workArea.Height);
            _rememberedWidth = Width;
            _rememberedHeight = Height;
            _rememberedMaximized = view.WindowMaximized;
            if (view.WindowMaximized) WindowState = WindowState.Maximized;
        }

        private static double ValidWindowExtent(double value, double fallback, double min, double max)
        {
            // An invalid or too-small value uses the fallback, and the result is then held between
            // min and max. With min 900 and a work area of 1920: NaN gives 1360, 500 gives 1360,
            // and 3000 gives 1920. If max is below min, min wins.
            return Math.Max(min, Math.Min(max, double.IsNaN(value) || double.IsInfinity(value) || value < min ? fallback : value));
        }

        private void RememberWindowSize()
        {
            // Nothing is recorded before the saved layout has loaded, while code is moving
            // columns, or while the window is minimized.
            if (!_layoutLoaded || _applyingLayout || WindowState == WindowState.Minimized) return;
            // Size is taken only in the normal state, so maximizing does not overwrite the size to
            // restore. The maximized flag is updated in either state.
            if (WindowState == WindowState.Normal)
            {
                _rememberedWidth = ActualWidth;
                _rememberedHeight = ActualHeight;
            }
            _rememberedMaximized = WindowState == WindowState.Maximized;
            ScheduleLayoutSave();
        }

        private FrameworkElement BuildCaptionMetrics()
        {
            var stats = new Grid
            {
                Margin = new Thickness(8, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            _headerStats = stats;
            // labels and filters are paired by index. _statValues receives the value blocks in the
            // same order, so later count updates must index it the same way.
            var labels = new[] { "总数", "30天内", "已逾期", "待核实", "年费", "滞纳金" };
            var filters = new[] { "全部", "30天内", "已逾期", "待核实", "待缴", "滞纳金" };
            // Both collections are cleared so a rebuild leaves no buttons from an earlier header.
            _statValues.Clear(); _statFilters.Clear();
            for (var index = 0; index < labels.Length; index++)
            {
                stats.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var group = new Grid();
                group.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                group.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var l = Txt(labels[index], 11.5, false, "Muted") as TextBlock;
                l.Margin = new Thickness(0, 0, 5, 0); l.VerticalAlignment = VerticalAlignment.Center;
                group.Children.Add(l);
                var v = Txt("—", 12.5, true, "Fg") as TextBlock;
                // Indexes 4 and 5 allow 138 px before cutting off with an ellipsis; the count
                // cells allow 68.
                v.MaxWidth = index >= 4 ? 138 : 68; v.TextTrimming = TextTrimming.CharacterEllipsis;
                v.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(v, 1);
                group.Children.Add(v); _statValues.Add(v);
                // The filter name is copied per pass. A lambda reading filters[index] would see
                // index after the loop ends, which is out of range.
                var filter = filters[index];
                var b = WorkbenchButton("", "ghost", (_, _) => SetQuickFilter(filter));
                b.Content = group;
                b.Height = 28;
                b.MinWidth = 0;
                b.Padding = new Thickness(4, 0, 4, 0);
                b.Margin = new Thickness(1, 0, 1, 0);
                b.HorizontalAlignment = HorizontalAlignment.Left;
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                b.FocusVisualStyle = null;
                b.Margin = new Thickness(0, 0, 10, 0);
                b.ToolTip = labels[index] + " · 全台账口径，点击筛选";
                // Without this, clicks in the caption area would go to the window chrome, for
                // example to drag the window, instead of to the button.
                System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(b, true);
                _statFilters[filter] = b; Grid.SetColumn(b, index); stats.Children.Add(b);
            }
            return stats;
        }
    }
}
