/*
 * Builds the patent list's filtering and the detail views for one patent record. A search
 * keystroke restarts a delay timer. Applying filters refreshes the row view, restores the
 * selection by application number, updates the empty-list hint and the filter summary, and then
 * redraws the detail pane. The detail header evaluates billing for today and offers query, payment
 * and menu actions, all routed through UseRecord or StartQueryAsync. Helper methods turn status
 * and reason codes into short display text, create owned auxiliary windows sharing this window's
 * theme resources, and split an overview panel into two columns by element Tag.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;


namespace PatentRuntime;

public static partial class ProgramCore
{
    public sealed partial class PatentWindow : Window
    {
        /// <summary>
        /// Calls that come quickly one after another keep the search from re-filtering on every
        /// keystroke.
        /// </summary>
        private void QueueSearchRefresh()
        {
            // Stopping before starting restarts the countdown from zero, so the timer can only
            // elapse after a pause between calls.
            _searchDelay.Stop();
            _searchDelay.Start();
        }

        /// <summary>
        /// Does nothing until both the row view and the ledger exist, so it is safe to call during
        /// window setup.
        /// </summary>
        private void RefreshFilteredRows()
        {
            if (_rowView == null || _ledger == null) return;
            // Selected application numbers are captured before the view refresh, because the
            // refresh can drop the table's selection.
            var selectedNumbers = new HashSet<string>(SelectedNumbers());
            // The flag stays raised during the refresh and while the selection is restored. The
            // finally block clears it even if the refresh throws.
            _updatingRows = true;
            try
            {
                _rowView.Refresh();
                // Rows are matched by normalized application number, not by object. Previously
                // selected rows that the filter now hides are not selected again.
                foreach (PatentRow row in _rowView)
                    if (selectedNumbers.Contains(PatentStore.NormalizeApplicationNumber(row.ApplicationNumber)) && !_table.SelectedItems.Contains(row))
                        _table.SelectedItems.Add(row);
            }
            finally { _updatingRows = false; }
            _emptyHint.Visibility = _rowView.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
            // Tells an empty ledger apart from a ledger whose rows are all filtered out.
            _emptyHint.Text = _rows.Count == 0
                ? "还没有专利，可添加或导入 CSV。"
                : "没有符合当前筛选的专利。";
            UpdateFilterSummary();
            RenderDetail();
        }

        /// <summary>
        /// Maps long payment statuses to compact labels. Any status not listed is returned
        /// unchanged.
        /// </summary>
        private static string ShortPaymentStatus(string status) => status switch
        {
            "已过正常缴费截止日" => "截止日已过",
            "补缴及滞纳金风险" => "补缴风险",
            "临近截止日" => "临近截止",
            "本期官网确认已缴" => "官网已缴",
            "本期人工已付，待官网核实" => "人工已付 · 待核实",
            "本期待核实" => "待核实",
            _ => status
        };

        /// <summary>
        /// A null value gives the "to be verified" text. The cast to long keeps Math.Abs from
        /// overflowing on int.MinValue. For example, -3 gives "已过截止日 3 天" and 0 gives "今天截止".
        /// </summary>
        private static string DaysDescription(int? days) => days is > 0
            ? $"剩余 {days.Value} 天"
            : days == 0 ? "今天截止"
            : days is < 0 ? $"已过截止日 {Math.Abs((long)days.Value)} 天" : "期限待核实";

        /// <summary>
        /// Edits copies of the live filters inside a popup. Nothing changes in the ledger until
        /// Apply is pressed.
        /// </summary>
        private void ShowAdvancedFilters(Button anchor)
        {
            var popup = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
            var panel = new StackPanel();
            var content = new Border { Width = 360, Padding = new Thickness(16), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = panel, Resources = Resources };
            content.SetResourceReference(Border.BackgroundProperty, "Card");
            content.SetResourceReference(Border.BorderBrushProperty, "Line");
            popup.Child = content;
            panel.Children.Add(Txt("筛选专利", 16, true, "Fg"));
            var labels = new[] { "专利类型", "当前权利人", "缴费状态" };
            var controls = new List<ComboBox>();
            int labelIndex = 0;
            // The order here must match both the labels array and the controls[0..2] indexes used
            // by Apply.
            foreach (var source in new[] { _typeFilter, _ownerFilter, _paymentFilter })
            {
                var lb = Txt(labels[labelIndex++], 12, false, "Muted"); lb.Margin = new Thickness(0, 12, 0, 5);
                panel.Children.Add(lb);
                // Items are copied into a new list, so the popup combo does not share its item
                // collection with the toolbar combo.
                var combo = new ComboBox { ItemsSource = source.Items.Cast<object>().ToList(), SelectedItem = source.SelectedItem };
                StyleCombo(combo); controls.Add(combo); panel.Children.Add(combo);
            }
            // The late-fee option is always offered. Two more options are added only when the
            // window is narrower than 1100 pixels wide.
            var all = new List<string>(_quickFilterOrder) { "滞纳金" };
            if (ActualWidth < 1100) { all.Add("已逾期"); all.Add("待核实"); }
            // If the active quick filter is not already in the list, it is inserted second so the
            // combo can still show it as selected.
            if (!all.Contains(_quickFilter)) all.Insert(1, _quickFilter);
            var qlb = Txt("期限与其他条件", 12, false, "Muted"); qlb.Margin = new Thickness(0, 12, 0, 5);
            panel.Children.Add(qlb);
            var quick = new ComboBox { ItemsSource = all, SelectedItem = _quickFilter }; StyleCombo(quick); panel.Children.Add(quick);
            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            panel.Children.Add(footer);
            footer.Children.Add(UiButton("清除", () => { ClearLedgerFilters(); popup.IsOpen = false; }));
            footer.Children.Add(UiButton("应用", () =>
            {
                // The flag is raised while all four values are assigned. This leads to exactly one
                // RefreshFilteredRows call afterwards.
                _loadingFilters = true;
                try
                {
                    _typeFilter.SelectedItem = controls[0].SelectedItem;
                    _ownerFilter.SelectedItem = controls[1].SelectedItem;
                    _paymentFilter.SelectedItem = controls[2].SelectedItem;
                    // A missing selection falls back to "全部".
                    _quickFilter = quick.SelectedItem as string ?? "全部";
                }
                finally { _loadingFilters = false; }
                RefreshFilteredRows();
                popup.IsOpen = false;
            }, true));
            // Escape closes the popup and marks the key as handled so it goes no further.
            content.PreviewKeyDown += delegate (object _, KeyEventArgs e) { if (e.Key == Key.Escape) { popup.IsOpen = false; e.Handled = true; } };
            popup.IsOpen = true; controls[0].Focus();
        }

        /// <summary>
        /// A null code is treated as empty and shown as a dash. Several codes share one label.
        /// </summary>
        private static string QueryReasonLabel(string code)
        {
            var value = code ?? "";
            return value switch
            {
                "" => "—",
                "recent_failure" => "近期查询失败，本次暂不重复请求",
                "fresh_cache" => "已有近期核查结果，无需重复查询",
                "archived" => "已归档，本次不核查",
                "stop_renewal" => "已记录不再续费，本次不核查",
                "unsupported_number" => "申请号格式暂不支持官网核查",
                "reconciled_success" => "已找到保存的核查结果",
                "ok" or "success" => "核查完成",
                "cancelled" => "已取消，原数据保留",
                "interrupted_unknown" => "中断时请求结果未知，请先核对官网",
                "partial_information" => "已取得部分信息，仍需补全",
                "network_error" => "官网连接未完成，请查看上次原因",
                "timeout" => "官网响应超时",
                "schema_changed" or "parse_failed" => "官网数据格式未能完整核对",
                "service_400" or "http_400" => "官网未接受请求，请核对当前页面",
                "service_412" or "http_412" => "官网暂未接受查询请求，请人工核对",
                "auth_expired" or "auth_required" => "官网查询登录状态需重新核对",
                "rate_limited" => "查询频率受限，请等待后继续",
                "permission_denied" => "官网拒绝访问，请核对权限",
                "skipped_policy" => "已按核查策略跳过",
                "skipped_review" => "需先人工核对，暂未请求",
                "skipped_cached" => "已使用近期核查结果",
                _ when OfficialLoginStates.Values.Contains(value) => OfficialLoginStates.Label(value),
                _ => "本次未能完成核查，请查看对应诊断"
            };
        }

        /// <summary>
        /// A null progress counts as inactive. Only running, pausing and cancelling count as
        /// active.
        /// </summary>
        private static bool QueryIsActive(OfficialQueryProgress p) => p is not null && new[] { "running", "pausing", "cancelling" }.Contains(p.Status);
        /// <summary>
        /// Both kinds of skip are added together. For example, 2 cached plus 1 other shows "跳过 3".
        /// The pending count appears only when it is above zero.
        /// </summary>
        private static string FinishedQuerySummary(OfficialQueryProgress p) => TaskStatus(p) + " · 成功 " + p.Succeeded + " · 失败 " + p.Failed + " · 跳过 " + (p.SkippedCached + p.SkippedOther) + (p.Unknown > 0 ? " · 待核实 " + p.Unknown : "");

        /// <summary>
        /// The window shares this window's Resources, so the Bg and Fg resource references resolve
        /// to the same theme brushes.
        /// </summary>
        private Window AuxiliaryWindow(string title, double width, double height)
        {
            var window = new Window
            {
                Owner = this,
                Title = title,
                Width = width,
                Height = height,
                MinWidth = Math.Min(620, width),
                MinHeight = 460,
                FontFamily = FontFamily,
                FontSize = 13,
                Resources = Resources,
                Icon = Icon,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            window.SetResourceReference(BackgroundProperty, "Bg");
            window.SetResourceReference(ForegroundProperty, "Fg");
            InstallNativeFrame(window);
            return window;
        }

        /// <summary>
        /// The button is built with an empty action, and the handler is attached to Click so it
        /// receives the sender and event arguments.
        /// </summary>
        private Button RecordButton(string title, RoutedEventHandler action)
        {
            var button = UiButton(title, () => { });
            button.Height = 30; button.Padding = new Thickness(9, 0, 9, 0); button.Margin = new Thickness(0, 2, 6, 2);
            button.Click += action; return button;
        }

        /// <summary>
        /// When full is false, the compact drawer form adds pin, expand and close tools, and text
        /// and amounts are drawn smaller.
        /// </summary>
        private FrameworkElement RecordHeader(PatentRecord p, bool full)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            var dock = new DockPanel { LastChildFill = true }; panel.Children.Add(dock);
            if (!full)
            {
                // Right-docked tools are added before the title so the DockPanel's last child, the
                // title, fills the remaining width.
                var tools = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(tools, Dock.Right); dock.Children.Add(tools);
                tools.Children.Add(DetailIcon("pin", _drawerPinned ? "取消固定" : "固定详情", delegate { ToggleDrawerPin(); }));
                tools.Children.Add(DetailIcon("expand", "打开完整详情", delegate { ShowFullDetails(); }));
                tools.Children.Add(DetailIcon("close", "收起详情", delegate { ShowDetail(false); }));
                // Tracked with the drawer's buttons, so a rebuild drops them from _buttons too.
                foreach (Button icon in tools.Children) _detailButtons.Add(icon);
            }
            var title = Txt(Empty(p.Title), full ? 20 : 16, true, "Fg");
            title.TextWrapping = TextWrapping.Wrap; title.TextTrimming = TextTrimming.CharacterEllipsis; title.MaxHeight = full ? 60 : 46;
            title.ToolTip = p.Title; dock.Children.Add(title);
            var numberRow = new DockPanel { Margin = new Thickness(0, 5, 0, 8) };
            // The copy button docks right and is added before the number text, again so the text
            // takes the leftover space.
            var copy = UiButton("", () => Clipboard.SetText(p.ApplicationNumber));
            copy.Content = UiIcon("copy", 15);
            copy.Width = 28; copy.MinWidth = 0; copy.Height = 28; copy.Padding = new Thickness(4); copy.BorderThickness = new Thickness(0); copy.Background = System.Windows.Media.Brushes.Transparent;
            copy.ToolTip = "复制申请号"; DockPanel.SetDock(copy, Dock.Right); numberRow.Children.Add(copy);
            numberRow.Children.Add(CopyText(p.ApplicationNumber + " · " + Empty(p.PatentType)));
            panel.Children.Add(numberRow);
            // Billing is evaluated against today's date and the ledger settings, so the header
            // changes from day to day.
            var billing = PatentBilling.Evaluate(p, DateTime.Today, _ledger.Settings); var risk = billing.Risk;
            var state = Txt(billing.Status, 13, true, "Fg"); state.TextWrapping = TextWrapping.Wrap; panel.Children.Add(state);
            // "（预计）" marks a due date whose basis is "predicted".
            panel.Children.Add(CopyText("截止 " + DateText(risk.DueDate) + (risk.Basis == "predicted" ? "（预计）" : "") + " · " + DaysDescription(risk.DaysRemaining)));
            var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 8) };
            foreach (var item in new[] { new KeyValuePair<string, string>("年费", Money(billing.Annual)), new KeyValuePair<string, string>("滞纳金", Money(billing.Penalty)), new KeyValuePair<string, string>("合计", Money(billing.Total)) })
            {
                var cell = new StackPanel(); cell.Children.Add(Txt(item.Key, 11.5, false, "Muted"));
                var amount = Txt(item.Value, full ? 18 : 14, true, "Fg");
                // With DownOnly, the Viewbox shrinks long amounts to fit the cell but never
                // enlarges short ones.
                cell.Children.Add(new Viewbox { Child = amount, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Height = full ? 26 : 22, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
                grid.Children.Add(cell);
            }
            panel.Children.Add(grid);
            var actions = new StackPanel { Orientation = Orientation.Horizontal }; panel.Children.Add(actions);
            // The query covers only this patent's application number. The button is disabled while
            // no coordinator exists.
            var query = UiButton("核查官网", async () => await StartQueryAsync(OfficialQueryMode.All, new[] { p.ApplicationNumber }, true));
            query.IsEnabled = _coordinator is not null; actions.Children.Add(query);
            actions.Children.Add(UiButton("登记缴费", () => UseRecord(p, AddManualPayment)));
            var more = UiButton("更多", () => { });
            more.Content = IconLabel("更多", "down");
            // The menu is built anew on each click and shares the window's Resources for its
            // styling.
            more.Click += delegate
            {
                var menu = new ContextMenu { Resources = Resources, PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                AddMenu(menu, "关联票据", delegate { UseRecord(p, AddReceipt); });
                AddMenu(menu, "续费决定", delegate { UseRecord(p, AddDecision); });
                menu.Items.Add(new Separator());
                AddMenu(menu, "编辑资料", delegate { UseRecord(p, EditPatent); });
                AddMenu(menu, "恢复官网资料", delegate { RestoreOfficialMetadata(p); });
                menu.IsOpen = true;
            };
            actions.Children.Add(more);
            // A legal status containing "终止" adds a warning, but it does not change the billing
            // shown above.
            if (!string.IsNullOrWhiteSpace(p.LegalStatus) && p.LegalStatus.Contains("终止"))
            {
                var warning = Txt("法律状态为“" + p.LegalStatus + "”。法律状态、费用记录与续费决定需分别复核。", 12, false, "Warning");
                warning.TextWrapping = TextWrapping.Wrap; warning.Margin = new Thickness(0, 8, 0, 0); panel.Children.Add(warning);
            }
            return panel;
        }

        /// <summary>
        /// The header is docked at the top before the tabs are added, so the tabs fill the rest of
        /// the page.
        /// </summary>
        private FrameworkElement FullDetailPage(PatentRecord p)
        {
            var page = new DockPanel { Margin = new Thickness(24, 20, 24, 20) };
            var header = RecordHeader(p, true); DockPanel.SetDock(header, Dock.Top); page.Children.Add(header);
            page.Children.Add(BuildDetailTabs(p, true));
            return page;
        }

        /// <summary>
        /// Moves every child of the given panel into two columns with a 24-pixel gap between them.
        /// </summary>
        private static FrameworkElement TwoColumnOverview(StackPanel original)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var left = new StackPanel(); var right = new StackPanel();
            grid.Children.Add(left); Grid.SetColumn(right, 2); grid.Children.Add(right);
            left.Children.Add(Txt("基础资料", 14, true, "Fg"));
            right.Children.Add(Txt("费用与核实", 14, true, "Fg"));
            var rightTags = new[] { "本期缴费", "下次截止日", "应缴年费", "当前滞纳金", "应缴合计", "剩余/超期", "费用依据", "资料状态", "资料核实", "费用核实" };
            // Children are first copied into an array and the original panel is cleared, because a
            // WPF element can have only one parent at a time.
            var children = original.Children.Cast<UIElement>().ToArray(); original.Children.Clear();
            foreach (var child in children)
            {
                // Elements tagged with one of the fee or verification tags go to the right column.
                // All others, including untagged ones, go to the left. Each column keeps the
                // original order.
                var target = child is FrameworkElement f && rightTags.Contains(f.Tag as string) ? right : left;
                target.Children.Add(child);
            }
            return grid;
        }
    }

}
