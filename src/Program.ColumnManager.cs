/*
 * Builds a non-modal column manager for the main DataGrid `_table` and writes the chosen layout
 * back to it. Changes go to a list of `ColumnDraft` copies of the grid's columns until save. The
 * search box and checkboxes, sorted into three groups by `ColumnGroup`, set each draft's
 * `Visible`. The order list and the move buttons swap `Order` values. Presets rebuild every draft
 * from `_defaultWidths`. On save, width, visibility and `DisplayIndex` are written to the real
 * columns while `_applyingLayout` is true, and a layout save is scheduled. `ShowColumnManager`
 * keeps at most one dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            private Window CreateColumnManager()
            {
                Window window = AuxiliaryWindow("管理表格列", 760.0, 600.0);
                // Snapshots every grid column into a draft so Cancel can discard edits by dropping
                // the list. Width uses `ActualWidth` when it is at least 65, else the declared
                // `Width.Value`: a column rendered at 40 px keeps its declared width. `Order`
                // starts as the current `DisplayIndex`.
                List<ColumnDraft> draft = _table.Columns.Select(c => new ColumnDraft
                {
                    Key = c.SortMemberPath,
                    Label = Convert.ToString(c.Header),
                    Visible = c.Visibility == Visibility.Visible,
                    Width = c.ActualWidth >= 65.0 ? c.ActualWidth : c.Width.Value,
                    Order = c.DisplayIndex
                }).ToList();
                // Header, toolbar and footer are docked before `content` is added, so `content`,
                // the last child, fills the space left between them.
                DockPanel root = new DockPanel { Margin = new Thickness(20.0) };
                window.Content = root;

                TextBlock header = Txt("选择显示字段与排列顺序", 12.0, false, "Muted");
                DockPanel.SetDock(header, Dock.Top);
                root.Children.Add(header);

                StackPanel toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0.0, 14.0, 0.0, 12.0) };
                DockPanel.SetDock(toolbar, Dock.Top);
                root.Children.Add(toolbar);

                DockPanel footer = new DockPanel { Margin = new Thickness(0.0, 14.0, 0.0, 0.0) };
                DockPanel.SetDock(footer, Dock.Bottom);
                root.Children.Add(footer);

                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(actions, Dock.Right);
                footer.Children.Add(actions);

                // `refreshOrder` keeps this label up to date, and the save button reuses it for
                // its validation message.
                TextBlock count = Txt("", 12.0, false, "Muted");
                count.VerticalAlignment = VerticalAlignment.Center;
                footer.Children.Add(count);

                // The 24 px middle column is a gutter: the search and checkboxes sit in column 0,
                // the order list in column 2.
                Grid content = new Grid();
                content.ColumnDefinitions.Add(new ColumnDefinition());
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24.0) });
                content.ColumnDefinitions.Add(new ColumnDefinition());
                root.Children.Add(content);

                DockPanel left = new DockPanel();
                content.Children.Add(left);
                TextBox search = new TextBox
                {
                    Height = 34.0,
                    Margin = new Thickness(0.0, 0.0, 0.0, 10.0),
                    ToolTip = "搜索列名称",
                    Padding = new Thickness(10.0, 0.0, 10.0, 0.0),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                StyleInput(search);
                DockPanel.SetDock(search, Dock.Top);
                left.Children.Add(search);
                StackPanel choices = new StackPanel();
                left.Children.Add(new ScrollViewer { Content = choices, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

                DockPanel right = new DockPanel();
                Grid.SetColumn(right, 2);
                content.Children.Add(right);
                TextBlock orderTitle = Txt("显示顺序 · 可在主表拖动列宽", 12.0, false, "Muted");
                orderTitle.Margin = new Thickness(0.0, 0.0, 0.0, 10.0);
                DockPanel.SetDock(orderTitle, Dock.Top);
                right.Children.Add(orderTitle);

                StackPanel reorderButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0.0, 10.0, 0.0, 0.0) };
                DockPanel.SetDock(reorderButtons, Dock.Bottom);
                right.Children.Add(reorderButtons);

                // Added after the docked title and buttons, so the list fills the space between
                // them.
                ListBox order = new ListBox { BorderThickness = new Thickness(1.0), Padding = new Thickness(5.0) };
                order.SetResourceReference(Control.BackgroundProperty, "Card");
                order.SetResourceReference(Control.ForegroundProperty, "Fg");
                order.SetResourceReference(Control.BorderBrushProperty, "Line");
                right.Children.Add(order);
                // The item style is based on the window's implicit `ListBoxItem` style, so it adds
                // padding and keeps the inherited look.
                Style itemStyle = new Style(typeof(ListBoxItem), Resources[typeof(ListBoxItem)] as Style);
                itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8.0)));
                order.ItemContainerStyle = itemStyle;

                // `ItemsSource` is replaced by a fresh list of visible drafts sorted by `Order`.
                // The previous selection is reassigned so a highlighted item that is still visible
                // stays selected after reordering.
                Action refreshOrder = () =>
                {
                    object selected = order.SelectedItem;
                    order.ItemsSource = draft.Where(d => d.Visible).OrderBy(d => d.Order).ToList();
                    order.SelectedItem = selected;
                    count.Text = "已选 " + draft.Count(d => d.Visible).ToString() + " / " + draft.Count.ToString() + " 列";
                };

                Action rebuild = null;
                // Recreates the checkbox list on every search or preset. A group with no matching
                // drafts gets no heading. It ends with `refreshOrder` so the order list and count
                // match the drafts.
                rebuild = () =>
                {
                    choices.Children.Clear();
                    string term = search.Text.Trim();
                    foreach (string group in new[] { "基本信息", "期限与费用", "管理信息" })
                    {
                        // An empty term matches every draft. Otherwise the match is a
                        // case-insensitive substring test on the label, so "DUE" matches a label
                        // containing "Due". Group names must equal the strings `ColumnGroup`
                        // returns, or the drafts are never listed.
                        List<ColumnDraft> keys = draft.Where(d => ColumnGroup(d.Key) == group && (term.Length == 0 || d.Label.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(d => d.Order).ToList();
                        if (keys.Count != 0)
                        {
                            TextBlock heading = Txt(group, 12.0, true, "Muted");
                            heading.Margin = new Thickness(0.0, 10.0, 0.0, 6.0);
                            choices.Children.Add(heading);
                            foreach (ColumnDraft item in keys)
                            {
                                // `IsChecked` is set in the initializer before the handlers are
                                // attached, so building the list does not fire them. Each handler
                                // captures its own `item`, because the foreach variable is fresh
                                // per iteration.
                                CheckBox check = new CheckBox { Content = item.Label, IsChecked = item.Visible, Margin = new Thickness(0.0, 2.0, 0.0, 2.0) };
                                check.Checked += (s, e) => { item.Visible = true; refreshOrder(); };
                                check.Unchecked += (s, e) => { item.Visible = false; refreshOrder(); };
                                choices.Children.Add(check);
                            }
                        }
                    }
                    refreshOrder();
                };

                // Walks the grid's columns in collection order, so `Order` becomes 0, 1, 2 and so
                // on, ignoring current display positions. A negative default width marks a column
                // hidden in the standard view; the stored width is its absolute value, so -120
                // gives a hidden column 120 wide. The full view shows all columns and the compact
                // view shows five fixed keys. Any other name hides everything.
                Action<string> preset = name =>
                {
                    int next = 0;
                    foreach (DataGridColumn column in _table.Columns)
                    {
                        ColumnDraft d = draft.First(x => x.Key == column.SortMemberPath);
                        double width = _defaultWidths[d.Key];
                        bool visible;
                        if (name == "完整")
                            visible = true;
                        else if (name == "标准" && width > 0.0)
                            visible = true;
                        else if (name == "精简")
                            visible = new[] { "Title", "DueLabel", "DaysLabel", "TotalLabel", "PaymentStatus" }.Contains(d.Key);
                        else
                            visible = false;
                        d.Visible = visible;
                        d.Width = Math.Abs(width);
                        d.Order = next++;
                    }
                    rebuild();
                };
                foreach (string name in new[] { "精简", "标准", "完整" })
                {
                    toolbar.Children.Add(UiButton(name + "视图", () => preset(name), false));
                }
                // The recommend button just reapplies the standard preset.
                toolbar.Children.Add(UiButton("恢复推荐", () => preset("标准"), false));
                // Swaps `Order` with the neighbour in the visible, sorted list. Hidden drafts keep
                // their values, so orders stay a unique set. For visible orders 0, 2 and 5, moving
                // the 5 up swaps it with the 2. Moving past either end does nothing.
                Action<int> move = delta =>
                {
                    ColumnDraft selected = order.SelectedItem as ColumnDraft;
                    if (selected == null)
                        return;
                    List<ColumnDraft> ordered = draft.Where(d => d.Visible).OrderBy(d => d.Order).ToList();
                    int index = ordered.IndexOf(selected) + delta;
                    if (index < 0 || index >= ordered.Count)
                        return;
                    int current = selected.Order;
                    selected.Order = ordered[index].Order;
                    ordered[index].Order = current;
                    refreshOrder();
                    // Reselects the moved item so repeated clicks keep moving the same column.
                    order.SelectedItem = selected;
                };
                reorderButtons.Children.Add(UiButton("上移", () => move(-1), false));
                reorderButtons.Children.Add(UiButton("下移", () => move(1), false));

                actions.Children.Add(UiButton("取消", () => window.Close(), false));
                actions.Children.Add(UiButton("保存并应用", () =>
                {
                    // Saving with no visible columns is refused; the message replaces the count
                    // and the dialog stays open.
                    if (!draft.Any(d => d.Visible))
                    {
                        count.Text = "至少保留一列。";
                        return;
                    }
                    // The flag is true only while the columns are being changed, and `finally`
                    // clears it even if an assignment throws.
                    _applyingLayout = true;
                    try
                    {
                        // Clears any frozen columns before display positions are reassigned, so
                        // none stay frozen after applying.
                        _table.FrozenColumnCount = 0;
                        // Assigning `DisplayIndex` in ascending order leaves each column at its
                        // draft position. This works because the orders are always a permutation
                        // of 0 to n-1: the starting `DisplayIndex` values, preset indices and
                        // swaps all keep that true.
                        foreach (ColumnDraft item in draft.OrderBy(d => d.Order))
                        {
                            DataGridColumn column = _table.Columns.First(c => c.SortMemberPath == item.Key);
                            column.Width = new DataGridLength(item.Width);
                            column.Visibility = item.Visible ? Visibility.Visible : Visibility.Collapsed;
                            column.DisplayIndex = item.Order;
                        }
                    }
                    finally
                    {
                        _applyingLayout = false;
                    }
                    // The layout is persisted through `ScheduleLayoutSave` only after the grid
                    // holds the final widths, visibility and order.
                    UpdateInlineNumber();
                    ScheduleLayoutSave();
                    window.Close();
                }, true));
                // Every keystroke re-filters by rebuilding the checkbox list.
                search.TextChanged += (s, e) => rebuild();
                // Escape closes the dialog the same way as Cancel, leaving the grid unchanged.
                window.PreviewKeyDown += (s, e) =>
                {
                    if (e.Key == Key.Escape)
                        window.Close();
                };
                // The first build fills the checkboxes, the order list and the count before the
                // window is returned.
                rebuild();
                return window;
            }

            /// <summary>
            /// Keys not in the first two lists fall into the third group, so every draft appears
            /// under some heading in `rebuild`.
            /// </summary>
            private static string ColumnGroup(string key)
            {
                if (new[] { "Title", "ApplicationNumber", "PatentType", "Owner", "Applicant", "Inventors", "LegalStatus", "ApplicationDateLabel", "GrantDateLabel" }.Contains(key))
                    return "基本信息";
                if (new[] { "YearLabel", "DueLabel", "DaysLabel", "AnnualLabel", "PenaltyLabel", "TotalLabel", "PaymentStatus", "LastPaymentLabel", "LastPaidLabel" }.Contains(key))
                    return "期限与费用";
                return "管理信息";
            }

            /// <summary>
            /// If a dialog is already open it is brought to the front instead of creating a second
            /// one. The `Closed` handler clears the field so the next call builds a fresh dialog
            /// from the grid's current state.
            /// </summary>
            private void ShowColumnManager()
            {
                if (_columnManager != null)
                {
                    _columnManager.Activate();
                    return;
                }
                _columnManager = CreateColumnManager();
                _columnManager.Closed += (s, e) => _columnManager = null;
                _columnManager.Show();
            }
        }
    }
}
