/*
 * Builds an analytics page from the window's `_rows` and puts filter buttons into the patent
 * table's column headers. `BuildAnalyticsPage` reads `_rows` once when called and produces a
 * summary, a twelve-month due grid, bar charts through `AnalyticsBars`, and per-year sums of paid
 * official records, each in its own tab, so the page is a snapshot. `InstallColumnFilters` reads
 * `_columnFilters` while it builds each header template, so an icon shows the filter state only as
 * of the last install. A row passes the column filters when, for every filtered column, the text
 * from `ColumnValue` is in that column's chosen set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            FrameworkElement BuildAnalyticsPage()
            {
                DockPanel root = new DockPanel { Margin = new Thickness(18, 16, 18, 18) };
                StackPanel summary = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                DockPanel.SetDock(summary, Dock.Top);
                root.Children.Add(summary);
                // Only rows with `ActivePayable` feed the payable sum and the monthly grid. The
                // counts on the next line and the type and owner tabs use all rows.
                List<PatentRow> active = _rows.Where(r => r.Billing.ActivePayable).ToList();
                summary.Children.Add(Txt("专利 " + _rows.Count + " 件 · 已过截止日 " + _rows.Count(r => MatchesQuick(r, "已逾期")) + " 件 · 有已知滞纳金 " + _rows.Count(r => MatchesQuick(r, "滞纳金")) + " 件", 13));
                // A null `Total` adds zero to the sum and is counted separately, so totals of 100,
                // null and 50 show 150 with one row still to verify.
                summary.Children.Add(Txt("已知待缴 " + Money(active.Sum(r => r.Billing.Total ?? 0m)) + " · 另有 " + active.Count(r => r.Billing.Total == null) + " 件金额待核实", 15, true));
                TextBlock note = Txt("人工已付、已归档及不续费不计入当前待缴；预测期限与官网确认分别列示。", 12, false, "Muted");
                note.TextWrapping = TextWrapping.Wrap;
                summary.Children.Add(note);
                TabControl tabs = new TabControl { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
                root.Children.Add(tabs);
                // Wraps each page in its own `ScrollViewer`, and tabs appear in the order `add` is
                // called.
                Action<string, FrameworkElement> add = (label, content) => {
                    TabItem item = new TabItem { Header = label };
                    ScrollViewer box = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 12, 12, 0) };
                    item.Content = box;
                    tabs.Items.Add(item);
                };
                Grid months = new Grid();
                // Star widths 1.2, 0.8, 1.6, 1 and 1 add up to 5.6, so the amount column gets
                // about 29% of the width.
                foreach (double width in new double[] { 1.2, 0.8, 1.6, 1, 1 }) months.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
                // Each call appends one `RowDefinition`, so callers must pass row indices 0, 1, 2
                // and so on in order, or cells land in the wrong or a missing row.
                Action<int, string[], bool> addMonthRow = (row, values, header) => {
                    months.RowDefinitions.Add(new RowDefinition { Height = new GridLength(header ? 30 : 36) });
                    for (int col = 0; col < values.Length; col++)
                    {
                        // Only the first cell of a data row is bold, and header cells are smaller
                        // and muted.
                        TextBlock text = Txt(values[col], header ? 11.5 : 12.5, !header && col == 0, header ? "Muted" : "Fg");
                        text.VerticalAlignment = VerticalAlignment.Center;
                        text.HorizontalAlignment = col == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                        text.Margin = new Thickness(0, 0, 12, 0);
                        Grid.SetRow(text, row);
                        Grid.SetColumn(text, col);
                        months.Children.Add(text);
                    }
                    if (!header)
                    {
                        // The one-pixel rule spans all five columns and sits at the bottom of the
                        // row's own cell area, so no extra row is needed.
                        Border line = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
                        line.SetResourceReference(Border.BackgroundProperty, "RowLine");
                        Grid.SetRow(line, row);
                        Grid.SetColumnSpan(line, 5);
                        months.Children.Add(line);
                    }
                };
                addMonthRow(0, new[] { "到期月份", "件数", "已知年费", "金额待核实", "预计期限" }, true);
                // The grid covers the current calendar month and the eleven after it, starting
                // from day 1 so that earlier days of this month are included.
                DateTime start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                for (int i = 0; i < 12; i++)
                {
                    DateTime month = start.AddMonths(i);
                    // Each month is a half-open range `[month, next month)`, so a due date on the
                    // first of a month counts only once. Active rows due before `start` or after
                    // the twelfth month appear in no row.
                    List<PatentRow> due = active.Where(r => r.Risk.DueDate >= month && r.Risk.DueDate < month.AddMonths(1)).ToList();
                    // This sums `Annual`, not `Total` as the summary does, and counts rows whose
                    // due date has `Basis` equal to "predicted".
                    addMonthRow(i + 1, new[] { month.ToString("yyyy-MM"), due.Count.ToString(), Money(due.Sum(r => r.Billing.Annual ?? 0m)), due.Count(r => r.Billing.Annual == null).ToString(), due.Count(r => r.Risk.Basis == "predicted").ToString() }, false);
                }
                add("按月到期", months);
                // Groups every row, not only active ones, by the value `Empty` returns for the
                // field. Each group becomes a label with its count.
                add("专利类型", AnalyticsBars(_rows.GroupBy(r => Empty(r.Record.PatentType)).Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))));
                add("权利人", AnalyticsBars(_rows.GroupBy(r => Empty(r.Record.Owner)).Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))));
                StackPanel evidence = new StackPanel();
                // Rows scoring exactly 7 fall in the first bucket, scores 1 to 6 in the second,
                // and 0 in the third. A score outside 0 to 7 is counted in none.
                evidence.Children.Add(Txt("资料完整 7/7：" + _rows.Count(r => PatentMetadata.Completeness(r.Record) == 7) + " 件；部分资料：" + _rows.Count(r => PatentMetadata.Completeness(r.Record) > 0 && PatentMetadata.Completeness(r.Record) < 7) + " 件；无资料：" + _rows.Count(r => PatentMetadata.Completeness(r.Record) == 0) + " 件", 13));
                // A null `Fees` list counts as empty. Only non-null, non-historical fees with
                // `Kind` "paid" and `Source` "cnipa" are kept, and they are grouped by `YearNo` in
                // ascending order.
                foreach (var year in _rows.SelectMany(r => (r.Record.Fees ?? new List<FeeRecord>()).Where(f => f != null && !f.IsHistorical && f.Kind == "paid" && f.Source == "cnipa").Select(f => new { Patent = r.ApplicationNumber, Fee = f })).GroupBy(v => v.Fee.YearNo).OrderBy(v => v.Key))
                {
                    // Duplicates are merged on application number plus `OfficialRecordId`, or plus
                    // `Id` when that is empty, keeping the first. Two 300 entries with the same
                    // key add 300, not 600.
                    var records = year.GroupBy(v => v.Patent + ":" + (String.IsNullOrEmpty(v.Fee.OfficialRecordId) ? v.Fee.Id : v.Fee.OfficialRecordId)).Select(g => g.First()).ToList();
                    AddDetailLine(evidence, "第 " + year.Key + " 年", "官网付款记录 " + Money(records.Sum(v => v.Fee.Amount)) + "（不等于全部缴清）");
                }
                add("核实与付款", evidence);
                return root;
            }
            /// <summary>
            /// Draws one labelled horizontal bar per pair, with length proportional to the largest
            /// count.
            /// </summary>
            static FrameworkElement AnalyticsBars(IEnumerable<KeyValuePair<string, int>> source)
            {
                // Largest counts come first. `OrderByDescending` is stable, so ties keep their
                // source order.
                List<KeyValuePair<string, int>> values = source.OrderByDescending(p => p.Value).ToList();
                StackPanel panel = new StackPanel();
                // `DefaultIfEmpty` keeps `Max` from throwing on empty input, and the floor of 1
                // keeps the star widths from both being zero.
                int max = Math.Max(1, values.Select(p => p.Value).DefaultIfEmpty(0).Max());
                foreach (KeyValuePair<string, int> pair in values)
                {
                    TextBlock label = Txt(pair.Key + " · " + pair.Value + " 件", 13);
                    label.TextWrapping = TextWrapping.Wrap;
                    label.Margin = new Thickness(0, 10, 0, 6);
                    panel.Children.Add(label);
                    Grid bar = new Grid { Height = 6, Margin = new Thickness(0, 0, 0, 8) };
                    // The fill sits in column 0, so its share is `Value` over `max`. With max 8
                    // and value 2 the columns are 2* and 6*, a quarter-length bar, and the largest
                    // group gets a 0* remainder and full length.
                    bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pair.Value, GridUnitType.Star) });
                    bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(max - pair.Value, GridUnitType.Star) });
                    Border fill = new Border { CornerRadius = new CornerRadius(3) }; fill.SetResourceReference(Border.BackgroundProperty, "Accent"); bar.Children.Add(fill);
                    panel.Children.Add(bar);
                }
                return panel;
            }
            static Style KeyboardFocusStyle()
            {
                // Built once and cached in the static `_keyboardFocusStyle`, then reused for every
                // filter button.
                if (_keyboardFocusStyle != null) return _keyboardFocusStyle;
                FrameworkElementFactory pill = new FrameworkElementFactory(typeof(Border));
                pill.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
                pill.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                pill.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
                pill.SetResourceReference(Border.BorderBrushProperty, "Muted");
                Style style = new Style(typeof(Control));
                // The focus visual is only a rounded one-pixel border in the "Muted" brush, inset
                // by 2.
                style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = pill }));
                _keyboardFocusStyle = style;
                return style;
            }
            /// <summary>
            /// Reads the `PatentRow` property whose name equals `key`. A missing property, a null
            /// value or whitespace text all become the same "（空白）" value, so blanks can be picked
            /// in a filter.
            /// </summary>
            static string ColumnValue(PatentRow row, string key) { PropertyInfo p = typeof(PatentRow).GetProperty(key); object v = p == null ? null : p.GetValue(row, null); return v != null && !String.IsNullOrWhiteSpace(Convert.ToString(v)) ? Convert.ToString(v) : "（空白）"; }
            /// <summary>
            /// With no filters set, `All` over the empty dictionary is true and every row passes.
            /// </summary>
            bool MatchesColumnFilters(PatentRow row) { return _columnFilters.All(p => p.Value.Contains(ColumnValue(row, p.Key))); }
            /// <summary>
            /// Falls back to the raw key when no column has that `SortMemberPath`.
            /// </summary>
            string ColumnLabel(string key) { DataGridColumn c = _table.Columns.FirstOrDefault(x => x.SortMemberPath == key); return c != null ? Convert.ToString(c.Header) : key; }
            void InstallColumnFilters()
            {
                // Columns are identified by `SortMemberPath`, which must equal a `PatentRow`
                // property name for `ColumnValue` to find values. The "Actions" column gets no
                // filter.
                foreach (DataGridColumn column in _table.Columns.Where(c => c.SortMemberPath != "Actions"))
                {
                    FrameworkElementFactory host = new FrameworkElementFactory(typeof(DockPanel));
                    host.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                    FrameworkElementFactory filter = new FrameworkElementFactory(typeof(Button));
                    filter.SetValue(DockPanel.DockProperty, Dock.Right);
                    filter.SetValue(FrameworkElement.WidthProperty, 18d);
                    filter.SetValue(FrameworkElement.HeightProperty, 26d);
                    filter.SetValue(Control.PaddingProperty, new Thickness(3));
                    filter.SetValue(Control.BorderThicknessProperty, new Thickness(0));
                    filter.SetValue(Control.BackgroundProperty, Brushes.Transparent);
                    filter.SetResourceReference(Control.ForegroundProperty, "Muted");
                    filter.SetValue(Control.TemplateProperty, RoundedButtonTemplate());
                    // An explicit empty `Style` stops any implicit `Button` style from resources
                    // from applying to this button.
                    filter.SetValue(FrameworkElement.StyleProperty, new Style(typeof(Button)));
                    filter.SetValue(FrameworkElement.FocusVisualStyleProperty, KeyboardFocusStyle());
                    filter.SetValue(FrameworkElement.ToolTipProperty, "筛选此列");
                    // Active state is read now and fixed in the template, so the icon geometry and
                    // brush change only when this method runs again.
                    bool active = _columnFilters.ContainsKey(column.SortMemberPath);
                    FrameworkElementFactory icon = new FrameworkElementFactory(typeof(Path));
                    icon.SetValue(Path.DataProperty, Geometry.Parse(active ? "M1,1 H9 L6,5 V8 L4,9 V5 Z" : "M1,2 L5,6 9,2"));
                    icon.SetValue(Shape.StrokeThicknessProperty, 1.4);
                    icon.SetResourceReference(Shape.StrokeProperty, active ? "Accent" : "Muted");
                    icon.SetValue(FrameworkElement.WidthProperty, 10d);
                    icon.SetValue(FrameworkElement.HeightProperty, 10d);
                    filter.AppendChild(icon);
                    // The handler walks up from the button to its column header and opens the
                    // filter for that column. The event is marked handled only when a header was
                    // found.
                    filter.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, e) => { Button button = (Button)sender; DataGridColumnHeader h = Ancestor<DataGridColumnHeader>(button); if (h != null) { ShowColumnFilter(h.Column, button); e.Handled = true; } }));
                    host.AppendChild(filter);
                    filter.SetValue(AutomationProperties.NameProperty, ColumnLabel(column.SortMemberPath) + "筛选");
                    FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
                    // A `Binding` with no path binds to the header content itself, so the text
                    // shows the column's `Header`.
                    text.SetBinding(TextBlock.TextProperty, new Binding());
                    text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                    text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    text.SetValue(FrameworkElement.HorizontalAlignmentProperty, column.SortMemberPath == "Title" ? HorizontalAlignment.Left : HorizontalAlignment.Center);
                    host.AppendChild(text);
                    // Replaces any earlier header template, so repeated calls don't stack buttons.
                    column.HeaderTemplate = new DataTemplate { VisualTree = host };
                }
            }
            /// <summary>
            /// Keeps the selected values whose text contains the trimmed search, ignoring case
            /// under the current culture. A null or blank search matches everything, because
            /// `IndexOf` of an empty string returns 0.
            /// </summary>
            static HashSet<string> SelectedFilterValues(IEnumerable<string> selected, string search)
            {
                string term = (search ?? "").Trim();
                return new HashSet<string>(selected.Where(v => v.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0));
            }
        }
    }
}
