/*
 * Saves, applies, renames and deletes named table layouts, and manages payment receipts and the
 * split button for official fee checks. CaptureSavedView takes a snapshot of the table,
 * PersistSavedView writes it through _store.Update and then copies the result into
 * _ledger.Settings, and ApplySavedView restores columns first and filters second. ApplySavedView
 * then re-renders the rows and schedules a layout save. Receipt edits also go through
 * _store.Update and end with RenderRows. Every query menu entry ends up in StartQueryAsync, and
 * only the mode, the application numbers and the fees-only flag change between entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Markup;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

#pragma warning disable CA1416
#pragma warning disable CS1573
namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        // 专利界面
        public sealed partial class PatentWindow : Window
        {
            private void ApplySavedView(LedgerSavedView view)
            {
                // Null entries are dropped, and a duplicated Key keeps its first entry, so a
                // layout listing "fee" twice uses the earlier width and visibility; the rest are
                // ordered by Order.
                var layouts = (view.Columns ?? new List<LedgerColumnLayout>()).Where(c => c != null).GroupBy(c => c.Key).Select(g => g.First()).OrderBy(c => c.Order).ToList();
                // Returns before touching the grid when no visible entry matches an existing
                // column, so a stale layout cannot collapse every column.
                if (!layouts.Any(l => l.Visible && _table.Columns.Any(c => c.SortMemberPath == l.Key)))
                {
                    SetStatus("布局没有可显示的字段，请重新保存布局。", true);
                    return;
                }
                // The flag is held true only while columns are rewritten, and the finally block
                // clears it even if a column setter throws.
                _applyingLayout = true;
                try
                {
                    // Freezing is cleared before DisplayIndex is reassigned and set again at the
                    // end, so the frozen count applies to the final column order.
                    _table.FrozenColumnCount = 0;
                    int display = 0;
                    foreach (var item in layouts)
                    {
                        var column = _table.Columns.FirstOrDefault(c => c.SortMemberPath == item.Key);
                        if (column == null) continue;
                        column.Visibility = item.Visible ? Visibility.Visible : Visibility.Collapsed;
                        // Widths outside 65–2000 are ignored, and the column keeps its current
                        // width.
                        if (item.Width >= 65 && item.Width <= 2000) column.Width = new DataGridLength(item.Width);
                        // Indices count only the entries that matched a column, so keys A, X (no
                        // such column), B give A index 0 and B index 1, with no gap.
                        column.DisplayIndex = display++;
                    }
                    // Columns the layout does not mention are hidden, but their display order is
                    // left as it is.
                    foreach (var column in _table.Columns.Where(c => !layouts.Any(l => l.Key == c.SortMemberPath))) column.Visibility = Visibility.Collapsed;
                    // The saved count is clamped to the range from 0 to the column count, so 5
                    // with 3 columns becomes 3 and -1 becomes 0.
                    _table.FrozenColumnCount = Math.Max(0, Math.Min(view.FrozenColumnCount, _table.Columns.Count));
                    _sortKey = string.IsNullOrEmpty(view.SortKey) ? "" : view.SortKey;
                    _sortDescending = view.SortDescending;
                    // Any density other than "compact", including null, falls back to standard,
                    // which gives rows of 42 instead of 38.
                    _tableDensity = view.Density == "compact" ? "compact" : "standard";
                    _table.RowHeight = _tableDensity == "compact" ? 38 : 42;
                }
                finally { _applyingLayout = false; }
                // Filters are restored only when the snapshot recorded them; otherwise the current
                // search and filters stay in place.
                if (view.FiltersCaptured)
                {
                    _loadingFilters = true;
                    try
                    {
                        _search.Text = view.SearchText ?? "";
                        _quickFilter = view.QuickFilter ?? "全部";
                        // Column filters are replaced, not merged: entries with a null key are
                        // skipped, and null value lists become empty ordinal sets.
                        _columnFilters.Clear();
                        foreach (var filter in view.Filters ?? new List<LedgerSavedFilter>())
                        {
                            if (filter != null && filter.Key != null)
                                _columnFilters[filter.Key] = new HashSet<string>(filter.Values ?? new List<string>(), StringComparer.Ordinal);
                        }
                        foreach (var pair in new[] { new KeyValuePair<ComboBox, string>(_typeFilter, view.TypeFilter), new KeyValuePair<ComboBox, string>(_ownerFilter, view.OwnerFilter), new KeyValuePair<ComboBox, string>(_paymentFilter, view.PaymentFilter) })
                        {
                            // A saved value that is no longer among the items is appended to a new
                            // ItemsSource, as SetChoices does, so it can still be selected. A null
                            // value selects nothing, and the next line then falls back to the first item.
                            if (pair.Value != null && !pair.Key.Items.Contains(pair.Value)) pair.Key.ItemsSource = pair.Key.Items.Cast<string>().Concat(new[] { pair.Value }).ToArray();
                            pair.Key.SelectedItem = pair.Value;
                            if (pair.Key.SelectedIndex < 0) pair.Key.SelectedIndex = 0;
                        }
                    }
                    finally { _loadingFilters = false; }
                }
                // Both phases are done before rows are rendered once and the restored layout is
                // scheduled for saving.
                UpdateInlineNumber();
                RenderRows();
                ScheduleLayoutSave();
            }

            /// <summary>
            /// Returns null on success or a message on failure, so the result can serve directly as
            /// a dialog's Validate result.
            /// </summary>
            private string PersistSavedView(LedgerSavedView snapshot, string replacedId)
            {
                try
                {
                    List<LedgerSavedView> saved = null;
                    _store.Update(l =>
                    {
                        // Removes the entry being replaced, matched by Id, and any view with the
                        // same name ignoring case, so each name maps to one view. A null
                        // replacedId removes by name only.
                        var existing = (l.Settings.SavedViews ?? new List<LedgerSavedView>()).Where(v => v != null && v.Id != replacedId && !string.Equals(v.Name, snapshot.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                        // Sorts newest first by UpdatedAt read as UTC, with unparsable dates
                        // sorting last as MinValue and ties broken by name. Keeping 30 drops the
                        // oldest, so a 31st save removes the least recent.
                        saved = existing.Append(snapshot).OrderByDescending(v => DateTime.TryParse(v.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time) ? time.ToUniversalTime() : DateTime.MinValue).ThenBy(v => v.Name, StringComparer.CurrentCulture).Take(30).ToList();
                        l.Settings.SavedViews = saved;
                    });
                    // The in-memory list changes only after the store update returned, so on an
                    // exception both copies keep the old layouts.
                    _ledger.Settings.SavedViews = saved;
                    return null;
                }
                catch { return "布局保存失败，原布局保留。"; }
            }

            private void SaveNamedView(Action changed)
            {
                if (_ledger == null) return;
                // The snapshot is taken before the modeless dialog opens, so later table changes
                // do not alter what gets saved.
                var snapshot = CaptureSavedView("");
                var dialog = NewDialog("保存当前布局"); dialog.AddText("name", "布局名称", "");
                dialog.AddInfo("保存列显示、顺序、宽度、排序、行距、冻结列，以及当前搜索、快捷筛选和表头筛选。切换时一起恢复。");
                dialog.Validate = form => {
                    string name = form.Value("name").Trim();
                    // The name is checked after trimming and must be 1 to 30 characters.
                    if (name.Length == 0 || name.Length > 30) return "请输入 1–30 字的布局名称。";
                    var existing = SavedViews().FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                    // An existing name must be confirmed; on cancel a message comes back instead
                    // of saving, and on OK existing?.Id makes the save replace that entry.
                    if (existing != null && MessageBox.Show(form, "已存在同名布局，是否更新为当前布局？", "更新布局", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return "已保留原布局，可更换名称。";
                    snapshot.Name = name;
                    return PersistSavedView(snapshot, existing?.Id);
                };
                // The callback runs only when the dialog reports that it saved.
                dialog.ShowModeless(saved => { if (saved) changed?.Invoke(); });
            }

            private void ManageSavedViews()
            {
                var owner = AuxiliaryWindow("我的布局", 560, 460);
                var root = new DockPanel { Margin = new Thickness(18) }; owner.Content = root;
                var hint = Txt("选择布局后可应用、更新或重命名。", 12, false, "Muted"); DockPanel.SetDock(hint, Dock.Top); root.Children.Add(hint);
                var actionPanel = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(actionPanel, Dock.Bottom); root.Children.Add(actionPanel);
                var list = new ListBox { Margin = new Thickness(0, 12, 0, 0), BorderThickness = new Thickness(0) };
                list.SetResourceReference(Control.BackgroundProperty, "Card");
                root.Children.Add(RoundSurface(list, 8));
                // Re-selects the previous view by Id once the source is reset, because the old
                // object may not be in the new list.
                Action reload = () => { var chosen = list.SelectedItem as LedgerSavedView; list.ItemsSource = SavedViews(); if (chosen != null) list.SelectedItem = SavedViews().FirstOrDefault(v => v.Id == chosen.Id); };
                // Applying closes the manager window; the other actions keep it open and reload
                // the list.
                actionPanel.Children.Add(UiButton("应用", () => { if (!(list.SelectedItem is LedgerSavedView view)) return; ApplySavedView(view); owner.Close(); }, false));
                actionPanel.Children.Add(UiButton("更新为当前布局", () => {
                    if (!(list.SelectedItem is LedgerSavedView view)) return;
                    if (MessageBox.Show(owner, "将用主表当前布局更新“" + view.Name + "”。是否继续？", "更新布局", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                    // Captures the current table under the same name and replaces the old entry by
                    // Id. A null result restores the default hint, and a failure message is shown
                    // instead.
                    hint.Text = PersistSavedView(CaptureSavedView(view.Name), view.Id) ?? "选择布局后可应用、更新或重命名。"; reload();
                }, false));
                actionPanel.Children.Add(UiButton("重命名", () => {
                    if (!(list.SelectedItem is LedgerSavedView selected)) return;
                    var dialog = NewDialog("重命名布局"); dialog.AddText("name", "布局名称", selected.Name);
                    dialog.Validate = form => {
                        string name = form.Value("name").Trim();
                        if (name.Length == 0 || name.Length > 30) return "请输入 1–30 字的布局名称。";
                        // The view being renamed is excluded from the duplicate check, so changing
                        // only the case of its own name is allowed.
                        if (SavedViews().Any(v => v.Id != selected.Id && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))) return "已存在同名布局。";
                        // The copy carries every layout and filter field, and PersistSavedView
                        // then drops the old entry by its Id.
                        var renamed = new LedgerSavedView { Name = name, Columns = selected.Columns, SortKey = selected.SortKey, SortDescending = selected.SortDescending, Density = selected.Density, FrozenColumnCount = selected.FrozenColumnCount, FiltersCaptured = selected.FiltersCaptured, SearchText = selected.SearchText, QuickFilter = selected.QuickFilter, TypeFilter = selected.TypeFilter, OwnerFilter = selected.OwnerFilter, PaymentFilter = selected.PaymentFilter, Filters = selected.Filters };
                        return PersistSavedView(renamed, selected.Id);
                    };
                    dialog.ShowModeless(saved => { if (saved) reload(); });
                }, false));
                actionPanel.Children.Add(UiButton("删除", () => {
                    if (!(list.SelectedItem is LedgerSavedView selected)) return;
                    if (MessageBox.Show(owner, "删除保存的布局“" + selected.Name + "”？当前表格和专利数据不会被删除。", "删除布局", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                    // The entry is removed from the store first and from _ledger afterwards, so a
                    // failing update leaves both lists unchanged and only the hint changes.
                    try { _store.Update(l => { l.Settings.SavedViews?.RemoveAll(v => v.Id == selected.Id); }); _ledger.Settings.SavedViews = SavedViews().Where(v => v.Id != selected.Id).ToList(); reload(); }
                    catch { hint.Text = "删除失败，原布局保留。"; }
                }, false));
                // Fills the list before the window appears.
                reload(); owner.Show();
            }

            private void ManageColumns()
            {
                ShowColumnManager();
            }

            private void ShowAnalytics()
            {
                var window = AuxiliaryWindow("统计分析", 820, 700);
                window.Content = BuildAnalyticsPage();
                window.Show();
            }

            private async void AddReceipt()
            {
                // Nothing happens without a selected patent; several PDF or image files can be
                // picked at once.
                var patent = SelectedRecord(); if (patent == null) return;
                var dialog = new OpenFileDialog { Filter = "票据文件|*.pdf;*.png;*.jpg;*.jpeg", Multiselect = true };
                if (dialog.ShowDialog(this) == true) await AttachReceiptsAsync(patent, dialog.FileNames);
            }

            private async Task AttachReceiptsAsync(PatentRecord patent, string[] paths)
            {
                try
                {
                    // AddReceiptsAsync hashes, archives and merges the files in one store update
                    // and reports skipped files; any other exception's message goes to the status bar.
                    await AddReceiptsAsync(patent, paths);
                }
                catch (Exception error) { SetStatus(error.Message, true); }
            }

            private void LocateReceipt(ReceiptRecord receipt)
            {
                try
                {
                    // The /select argument opens Explorer with the file highlighted, and the
                    // quotes keep paths with spaces together.
                    if (File.Exists(receipt.LocalPath)) Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + receipt.LocalPath + "\"") { UseShellExecute = true });
                    else
                    {
                        // When the file is missing, its folder is opened if it still exists, and
                        // the record is kept either way.
                        var folder = System.IO.Path.GetDirectoryName(receipt.LocalPath);
                        if (Directory.Exists(folder)) Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                        SetStatus("票据文件缺失，记录已保留。", true);
                    }
                }
                catch (Exception error) { SetStatus(error.Message, true); }
            }

            private void EditReceipt(PatentRecord patent, ReceiptRecord receipt)
            {
                var dialog = NewDialog("票据关联信息");
                dialog.AddText("year", "缴费年度（不明确可留空）", receipt.YearNo > 0 ? receipt.YearNo.ToString() : "");
                dialog.AddText("number", "票据号", receipt.ReceiptNumber);
                dialog.AddText("date", "开票日期 yyyy-MM-dd", DateText(receipt.IssuedAt));
                dialog.AddText("notes", "备注", receipt.Notes);
                // Passes when the year is blank or a whole number from 1 to 99 and ValidDate
                // accepts the date; both failures give the same message.
                dialog.Validate = f => string.IsNullOrWhiteSpace(f.Value("year")) || (int.TryParse(f.Value("year"), out var y) && y >= 1 && y <= 99) ? ValidDate(f.Value("date"), out _) ? null : "请核对年度和日期格式。" : "请核对年度和日期格式。";
                if (dialog.ShowDialog() != true) return;
                // The receipt is looked up again by Id inside the store update and throws if it
                // has been removed since the dialog opened. A blank year is stored as 0, the
                // returned ledger replaces _ledger, and _detailSignature is cleared before the
                // rows are re-rendered.
                try { _ledger = _store.Update(l => { var target = Require(l, patent.ApplicationNumber).Receipts.FirstOrDefault(r => r.Id == receipt.Id) ?? throw new InvalidOperationException("票据关联已变化。"); target.YearNo = string.IsNullOrWhiteSpace(dialog.Value("year")) ? 0 : int.Parse(dialog.Value("year")); target.ReceiptNumber = dialog.Value("number"); target.IssuedAt = ParseOptionalDate(dialog.Value("date")); target.Notes = dialog.Value("notes"); }); _detailSignature = ""; RenderRows(); SetStatus("票据关联已更新；票据文件未被覆盖"); }
                catch (Exception error) { SetStatus(error.Message, true); }
            }

            /// <summary>
            /// A missing amount shows a to-be-verified text; 1234.5 is shown as ¥ followed by the
            /// amount with two decimals and the culture's grouping, such as ¥1,234.50.
            /// </summary>
            private static string Money(decimal? amount) => amount.HasValue ? string.Format(CultureInfo.CurrentCulture, "¥{0:N2}", amount.Value) : "待核实";

            private FrameworkElement BuildSmartQueryButton()
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                var splitBorder = new Border { CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Height = 36, Margin = new Thickness(0,0,8,0), Child = panel, VerticalAlignment = VerticalAlignment.Center };
                splitBorder.SetResourceReference(Border.BackgroundProperty, "Card"); splitBorder.SetResourceReference(Border.BorderBrushProperty, "Line");
                // The main half of the split button runs the Due check with no number list and no
                // fees-only flag.
                _smartQueryButton = WorkbenchButton("智能核查", "ghost", async (s,e) => await StartQueryAsync(OfficialQueryMode.Due, null, false, false, null));
                _smartQueryButton.Height = 34; _smartQueryButton.Margin = new Thickness(0);
                panel.Children.Add(_smartQueryButton);
                var divider = new Border { Width = 1, Height = 16, VerticalAlignment = VerticalAlignment.Center };
                divider.SetResourceReference(Border.BackgroundProperty, "Line");
                panel.Children.Add(divider);
                // The arrow half does nothing on its own click handler; the handler added at the
                // end opens the menu.
                var drop = WorkbenchButton("", "icon", (s,e)=>{}); drop.Content = UiIcon("down", 16, null); drop.Width = 30; drop.Height = 34; drop.Margin = new Thickness(0); drop.Padding = new Thickness(0); drop.ToolTip = "选择核查范围";
                panel.Children.Add(drop);
                var menu = new ContextMenu { Resources = Resources };
                menu.SetResourceReference(Control.BackgroundProperty, "Input"); menu.SetResourceReference(Control.ForegroundProperty, "Fg");
                AddMenu(menu, "智能核查", async () => await StartQueryAsync(OfficialQueryMode.Due, null, false, false, null));
                AddMenu(menu, "优先核查高风险", async () => await StartQueryAsync(OfficialQueryMode.HighRisk, null, false, false, null));
                // Filtered numbers are read from _rowView when the entry is clicked, so they match
                // the rows visible at that moment.
                AddMenu(menu, "核查当前筛选结果", async () => { var numbers = _rowView.Cast<PatentRow>().Select(r => r.ApplicationNumber).ToArray(); await StartQueryAsync(OfficialQueryMode.All, numbers, false, false, null); });
                AddMenu(menu, "核查选中专利", async () => await QuerySelectedAsync());
                menu.Items.Add(new Separator());
                // The three fee entries repeat the checks above with the last argument set to
                // true.
                AddMenu(menu, "快速核查费用（待更新）", async () => await StartQueryAsync(OfficialQueryMode.Due, null, false, false, true));
                AddMenu(menu, "快速核查选中费用", async () => await QuerySelectedAsync(feesOnly: true));
                AddMenu(menu, "快速核查筛选费用", async () => { var numbers = _rowView.Cast<PatentRow>().Select(r => r.ApplicationNumber).ToArray(); await StartQueryAsync(OfficialQueryMode.All, numbers, false, false, true); });
                menu.Items.Add(new Separator());
                AddMenu(menu, "查看查询任务", () => ShowQueryTasks(0, null, null));
                AddMenu(menu, "重试失败项", () => ShowQueryTasks(1, null, null));
                // Places the menu under the arrow button each time it is opened.
                drop.Click += (_, __) => { menu.PlacementTarget = drop; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true; };
                return splitBorder;
            }
            /// <summary>
            /// Selected numbers are de-duplicated ordinally, and the third argument is true only
            /// for this selection path.
            /// </summary>
            private Task QuerySelectedAsync(bool feesOnly = false) => StartQueryAsync(OfficialQueryMode.All, SelectedNumbers().Distinct(StringComparer.Ordinal).ToArray(), true, false, feesOnly);
        }
    }
}
#pragma warning restore CS1573
#pragma warning restore CA1416
