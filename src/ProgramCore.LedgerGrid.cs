/*
 * Implements part of the patent ledger window: building and wiring the ledger grid, redrawing its
 * rows, and deciding which rows the search box, drop-down filters and quick filters show.
 * BuildWindow configures the virtualized grid and connects the mouse, keyboard, sorting and
 * layout-save handlers. RenderRowsCore reconciles the visible row objects with the current ledger
 * and re-applies filter and sort through MatchesRow and MatchesQuick. It also restores selection
 * and scroll position afterwards. NotifyLedgerChanged and the scroll-drag flags coalesce or
 * postpone redraws, so bursts of changes or a dragged scrollbar cause only one render.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;

namespace PatentRuntime {
public static partial class ProgramCore {
    public sealed partial class PatentWindow : Window {
        /// <summary>
        /// Shows an error in the given dialog and returns when the path is blank or the directory
        /// does not exist. Otherwise it hands the directory to the shell, and any exception from
        /// the shell is also reported in the dialog rather than thrown.
        /// </summary>
        void OpenSettingsDirectory(FormDialog dialog, string path) {
            try {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) {
                    dialog.ShowError("目录尚不存在，请选择已有目录或在首次归档后打开。");
                    return;
                }
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            } catch (Exception ex) {
                dialog.ShowError("目录无法打开：" + ex.Message);
            }
        }

        /// <summary>
        /// Pushes the current theme to every owned window and then to this window. Each FormDialog
        /// gets RefreshTheme with _colors. Every owned window also receives the background,
        /// foreground, icon and a copy of this window's resource entries, unless it shares this
        /// window's dictionary.
        /// </summary>
        void RefreshChildThemes() {
            Icon = LoadWorkbenchIcon();
            foreach (Window owned in OwnedWindows) {
                if (owned is FormDialog dialog) dialog.RefreshTheme(_colors);
                owned.Background = _colors.Bg;
                owned.Foreground = _colors.Fg;
                owned.Icon = Icon;
                if (!ReferenceEquals(owned.Resources, Resources)) {
                    foreach (DictionaryEntry entry in Resources) owned.Resources[entry.Key] = entry.Value;
                }
                UpdateNativeFrame(owned);
            }
            UpdateNativeFrame(this);
        }

        // Used after the ledger changes underneath this window.
        public void NotifyLedgerChanged() {
            // The Interlocked flag merges repeated calls into one queued reload. While a reload is
            // pending, further calls return at once, and nothing is queued after the window has
            // closed.
            if (_closed || Interlocked.Exchange(ref _ledgerNotificationQueued, 1) != 0) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(async () => {
                // The flag is cleared before the reload starts, so a change reported during
                // LoadLocalAsync queues one more reload instead of being lost.
                Interlocked.Exchange(ref _ledgerNotificationQueued, 0);
                if (!_closed) await LoadLocalAsync();
            }));
        }

        void BuildWindow() {
            Width = 1360; Height = 820; MinWidth = 920; MinHeight = 640;
            var shell = BuildWorkbenchShell();

            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition());
            shell.Children.Add(content);

            // The grid is read-only and row creation is disabled. Edits and deletes go through the
            // window's own commands, and the grid only displays _rowView.
            _table.AutoGenerateColumns = false; _table.IsReadOnly = true;
            _table.CanUserAddRows = false; _table.CanUserDeleteRows = false;
            _table.CanUserReorderColumns = true;
            _table.CanUserResizeColumns = true; _table.SelectionMode = DataGridSelectionMode.Extended;
            _table.SelectionUnit = DataGridSelectionUnit.FullRow;
            _table.IsSynchronizedWithCurrentItem = false;
            _table.HeadersVisibility = DataGridHeadersVisibility.Column; _table.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            _table.RowHeight = 42; _table.ColumnHeaderHeight = 36; _table.FontSize = 12.5;
            _table.FontWeight = FontWeights.Normal; _table.BorderThickness = new Thickness(0);
            _table.EnableRowVirtualization = true;
            _table.EnableColumnVirtualization = true;
            VirtualizingPanel.SetIsVirtualizing(_table, true);
            VirtualizingPanel.SetVirtualizationMode(_table, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(_table, true);
            ScrollViewer.SetHorizontalScrollBarVisibility(_table, ScrollBarVisibility.Auto);
            // With deferred scrolling, the content moves only when the thumb is released. The drag
            // handlers below hold back row rendering until then as well.
            ScrollViewer.SetIsDeferredScrollingEnabled(_table, true);
            // Registered with handledEventsToo set to true, so the handler still runs when the
            // scrollbar has already marked the event handled. Only drags whose source lies inside
            // a ScrollBar set the flag.
            _table.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((sender, e) => {
                if (Ancestor<ScrollBar>(e.OriginalSource as DependencyObject) != null)
                    _ledgerScrollDragging = true;
            }), true);
            _table.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((sender, e) => {
                if (!_ledgerScrollDragging) return;
                _ledgerScrollDragging = false;
                // RenderRowsCore records renders requested during the drag instead of running
                // them. This runs one deferred render at Background priority, passing on whether
                // any of those requests asked for a full view refresh.
                if (_renderRowsAfterScroll) {
                    bool refresh = _refreshViewAfterScroll;
                    _renderRowsAfterScroll = _refreshViewAfterScroll = false;
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                        if (!_closed) RenderRowsCore(refresh);
                    }));
                }
            }), true);
            _rowView = new ListCollectionView(_rows);
            _table.ItemsSource = _rowView;
            _table.SelectionChanged += (object a, SelectionChangedEventArgs b) => {
                // RenderRowsCore sets _updatingRows while it rebuilds rows and re-adds the
                // selection. Those programmatic selection changes must not open the drawer or
                // redraw the detail.
                if (_updatingRows) return;
                if (_drawerSingleClick && _table.SelectedItems.Count == 1) ShowDetail(true);
                RenderDetail();
            };
            _table.MouseDoubleClick += (sender, e) => {
                // Only a double click on a data row opens the drawer. A double click on a button
                // inside a row, such as the actions column, is left to the button.
                if (Ancestor<DataGridRow>(e.OriginalSource as DependencyObject) != null &&
                    SelectedRecord() != null &&
                    Ancestor<System.Windows.Controls.Button>(e.OriginalSource as DependencyObject) == null) {
                    ShowDetail(true);
                    e.Handled = true;
                }
            };
            _table.PreviewMouseRightButtonDown += (sender, e) => {
                var row = Ancestor<DataGridRow>(e.OriginalSource as DependencyObject);
                // Right-clicking an unselected row makes it the only selection, so the context
                // menu acts on that row. Right-clicking inside an existing multi-selection keeps
                // the whole selection.
                if (row != null && !row.IsSelected) {
                    _table.SelectedItems.Clear();
                    row.IsSelected = true;
                }
            };
            // The grid's own sorting is cancelled. Sorting is applied through RowComparer in
            // RenderRowsCore, and the choice is saved with the layout.
            _table.Sorting += (sender, e) => { e.Handled = true;
                _sortKey = e.Column.SortMemberPath;
                // Cycles through the column's current glyph. No direction or descending gives
                // ascending, and ascending gives descending. For example, clicking a fresh column
                // twice gives ascending, then descending.
                _sortDescending = e.Column.SortDirection != System.ComponentModel.ListSortDirection.Descending && e.Column.SortDirection.HasValue;
                RenderRows(); ScheduleLayoutSave(); };
            AddRichLedgerColumn("专利名称", "Title", 210, true);
            AddRichLedgerColumn("申请号", "ApplicationNumber", 140, true);
            AddRichLedgerColumn("当前权利人", "Owner", 160, true);
            AddRichLedgerColumn("缴费年度", "YearLabel", 78, true);
            AddRichLedgerColumn("截止日期", "DueLabel", 106, true);
            AddRichLedgerColumn("剩余天数", "DaysLabel", 86, true);
            AddRichLedgerColumn("应缴年费", "AnnualLabel", 94, true);
            AddRichLedgerColumn("滞纳金", "PenaltyLabel", 84, true);
            AddRichLedgerColumn("应缴合计", "TotalLabel", 102, true);
            AddRichLedgerColumn("缴费状态", "PaymentStatus", 160, true);
            AddRichLedgerColumn("最近核查时间", "VerifiedLabel", 145, false);
            AddRichLedgerColumn("类型", "PatentType", 105, false);
            AddRichLedgerColumn("申请人", "Applicant", 180, false);
            AddRichLedgerColumn("法律状态", "LegalStatus", 110, false);
            AddRichLedgerColumn("发明人姓名", "Inventors", 220, false);
            AddRichLedgerColumn("申请日", "ApplicationDateLabel", 115, false);
            AddRichLedgerColumn("授权日", "GrantDateLabel", 115, false);
            AddRichLedgerColumn("最近缴费日期", "LastPaymentLabel", 120, false);
            AddRichLedgerColumn("最近已缴金额", "LastPaidLabel", 115, false);
            AddRichLedgerColumn("续费决定", "Decision", 120, false);
            AddRichLedgerColumn("票据数量", "ReceiptCount", 90, false);
            AddRichLedgerColumn("资料完整度", "Completeness", 100, false);
            AddRowActionsColumn();
            InstallColumnFilters();
            // First throws if no column has the sort path "ApplicationNumber". Showing or hiding
            // that column calls UpdateInlineNumber.
            var numberColumn = _table.Columns.First(c => c.SortMemberPath == "ApplicationNumber");
            System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn))
                .AddValueChanged(numberColumn, (a, b) => UpdateInlineNumber());
            // The first column starts frozen. Once the user reorders columns, freezing is turned
            // off so the frozen column does not hold whatever column was moved into first place.
            // Reorders caused by applying a saved layout are ignored.
            _table.FrozenColumnCount = 1;
            _table.ColumnReordered += (a, b) => {
                if (!_applyingLayout) { _table.FrozenColumnCount = 0; ScheduleLayoutSave(); }
            };
            BuildLedgerContextMenu();
            var workbench = new Grid();
            workbench.Children.Add(_table);
            // The hint sits in the same grid cell as the table, on top of it. RenderRowsCore
            // changes its text and shows it only when the view is empty.
            _emptyHint.Text = "正在读取台账…";
            _emptyHint.HorizontalAlignment = HorizontalAlignment.Center; _emptyHint.VerticalAlignment = VerticalAlignment.Center;
            _emptyHint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            workbench.Children.Add(_emptyHint);
            var workbenchSurface = RoundSurface(workbench, 9);
            content.Children.Add(workbenchSurface);
            ConfigureDrawer(content);

            // PreviewKeyDown runs on the window before focused controls see the key, so these
            // shortcuts work from any child. Ctrl+F and Ctrl+N need exactly the Control modifier.
            PreviewKeyDown += (sender, e) => {
                if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F) { _search.Focus(); _search.SelectAll(); e.Handled = true; }
                else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.N) { AddPatent(); e.Handled = true; }
                else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && _table.IsKeyboardFocusWithin &&
                         !(Keyboard.FocusedElement is TextBoxBase) && !(Keyboard.FocusedElement is PasswordBox) &&
                         !(Keyboard.FocusedElement is ComboBox) && _table.SelectedItems.Count > 0) {
                    e.Handled = true;
                    // Auto-repeat is marked handled but ignored, so holding Delete starts only one
                    // delete. Delete itself only counts when the table has focus and no text box,
                    // password box or combo box is focused.
                    if (!e.IsRepeat) {
                        if (_table.SelectedItems.Count > 1) DeleteSelectedPatents();
                        else DeletePatent();
                    }
                }
                else if (e.Key == Key.F5) { LoadLocalAsync(); e.Handled = true; }
                else if (e.Key == Key.Enter && _table.IsKeyboardFocusWithin && !(Keyboard.FocusedElement is TextBox) &&
                         !(Keyboard.FocusedElement is System.Windows.Controls.Button) && SelectedRecord() != null) {
                    ShowDetail(true); e.Handled = true;
                } else if (e.Key == Key.Escape && _detailHost.Visibility == Visibility.Visible) {
                    ShowDetail(false); e.Handled = true;
                }
            };
            // Layout saves are debounced. Each tick stops the timer before saving, so a series of
            // width or order changes leads to a single save after 650 ms without new events.
            _layoutTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
            _layoutTimer.Tick += async (a, b) => { _layoutTimer.Stop(); await SaveLayoutAsync(); };
            Closed += async (a, b) => {
                // On close, any pending debounced save is cancelled and one final save runs at
                // once. Its task is kept in _backupFinalLayout.
                _layoutTimer.Stop();
                _backupFinalLayout = SaveLayoutAsync();
                await _backupFinalLayout;
            };
        }

        /// <summary>
        /// Walks up the visual tree starting at the node itself and returns the first node of type
        /// T. It returns null when the chain ends or the start is null.
        /// </summary>
        static T Ancestor<T>(DependencyObject node) where T : DependencyObject {
            for (; node != null; node = VisualTreeHelper.GetParent(node)) {
                if (node is T match) return match;
            }
            return null;
        }

        void AddLedgerColumn(string title, string key, double width, bool visible) {
            AddColumn(title, key, new DataGridLength(width));
            var column = _table.Columns.Last();
            column.SortMemberPath = key;
            column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            column.MinWidth = 65;
            // Default widths record default visibility in the sign. For example, a hidden 115-wide
            // column is stored as -115 and a visible 94-wide column as 94.
            _defaultWidths[key] = visible ? width : -width;
            ((DataGridTextColumn)column).ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            // Inventor lists can be long, so this column is left-aligned, trimmed with an
            // ellipsis, and shows the full text as a tooltip.
            if (key == "Inventors") {
                var style = ((DataGridTextColumn)column).ElementStyle;
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left));
                style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(key)));
            }
            // Every width change, whether made by the user or in code, schedules a layout save
            // through the debounce timer.
            System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn))
                .AddValueChanged(column, (a, b) => ScheduleLayoutSave());
        }

        void ShowDetail(bool show) {
            if (_detailHost == null) return;
            // Opening is true only when the drawer changes from hidden to visible, so the slide
            // animation does not replay when the drawer is already open.
            bool opening = show && _detailHost.Visibility != Visibility.Visible;
            _detailHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // A hidden drawer also stops taking mouse input.
            _detailHost.IsHitTestVisible = show;
            ResizeDrawer();
            if (show) {
                RenderDetail();
                if (opening) AnimateDrawer();
            }
            RenderSelectionBar();
            ScheduleLayoutSave();
        }

        void SetQuickFilter(string key) {
            _quickFilter = key; RefreshFilteredRows();
        }

        /// <summary>
        /// Always rebuilds filter and sort. RenderRowsCore(false) is for callers that only need row
        /// data updated.
        /// </summary>
        void RenderRows() { RenderRowsCore(true); }

        void RenderRowsCore(bool refreshView) {
            if (_ledger == null || _rowView == null) return;
            // While the scrollbar thumb is dragged, only a note is kept. The refresh request is
            // ORed in, so one full-refresh request during the drag is enough to make the later
            // render refresh the view.
            if (_ledgerScrollDragging) { _renderRowsAfterScroll = true; _refreshViewAfterScroll |= refreshView; return; }
            bool rowDataChanged = false;
            // Selection is remembered by application number, not by row object. Rows can be
            // re-filtered or re-sorted, and the selection must be restored after that.
            var selected = new HashSet<string>(SelectedNumbers(), StringComparer.Ordinal);
            var scroller = FindVisualChild<ScrollViewer>(_table);
            double scrollY = scroller == null ? 0 : scroller.VerticalOffset;
            double scrollX = scroller == null ? 0 : scroller.HorizontalOffset;
            _updatingRows = true;
            try {
                // Rows are matched to ledger records by normalized application number. Existing
                // PatentRow objects are updated in place, which keeps their identity for selection
                // and virtualized containers. Only new numbers get new rows.
                var existing = _rows.ToDictionary(r => PatentStore.NormalizeApplicationNumber(r.ApplicationNumber), StringComparer.Ordinal);
                var keep = new HashSet<string>(StringComparer.Ordinal);
                foreach (var record in _ledger.Patents) {
                    var number = PatentStore.NormalizeApplicationNumber(record.ApplicationNumber);
                    keep.Add(number);
                    PatentRow row;
                    if (existing.TryGetValue(number, out row)) rowDataChanged |= row.Update(record, _ledger.Settings);
                    else { _rows.Add(new PatentRow(record, _ledger.Settings)); rowDataChanged = true; }
                }
                // Rows whose number no longer appears in the ledger are removed. The loop runs
                // backwards so removals do not shift indices that are still to be visited.
                for (int i = _rows.Count - 1; i >= 0; i--)
                    if (!keep.Contains(PatentStore.NormalizeApplicationNumber(_rows[i].ApplicationNumber))) { _rows.RemoveAt(i); rowDataChanged = true; }
                // DeferRefresh batches the filter and comparer changes into one view refresh. The
                // refresh is skipped when neither a refresh was requested nor any row changed.
                if (refreshView || rowDataChanged) using (_rowView.DeferRefresh()) {
                    _rowView.Filter = (object item) => MatchesRow((PatentRow)item);
                    _rowView.CustomSort = new RowComparer(_sortKey, _sortDescending);
                }
                foreach (var item in _rowView) {
                    var row = (PatentRow)item;
                    // Re-selects rows whose numbers were selected before, provided they still pass
                    // the filter.
                    if (selected.Contains(PatentStore.NormalizeApplicationNumber(row.ApplicationNumber)) && !_table.SelectedItems.Contains(row))
                        _table.SelectedItems.Add(row);
                }
            } finally { _updatingRows = false; }
            // Refreshing the view resets the scroll position, so both saved offsets are restored
            // afterwards.
            if (scroller != null && (refreshView || rowDataChanged)) { scroller.ScrollToVerticalOffset(scrollY); scroller.ScrollToHorizontalOffset(scrollX); }
            _emptyHint.Visibility = (_rowView != null && _rowView.IsEmpty) ? Visibility.Visible : Visibility.Collapsed;
            // The text separates an empty ledger from a ledger whose rows are all filtered out.
            _emptyHint.Text = _rows.Count == 0 ? "还没有专利，点击右上角“添加专利”或导入 CSV。" : "没有符合当前筛选的专利，可点击“清除筛选”。";
            LoadViewLayout(); UpdateFilterChoices(); RenderStats(); UpdateFilterSummary(); RenderDetail();
            // Sets each column's sort glyph to match the current sort state, because the grid's
            // own sorting is cancelled.
            foreach (var column in _table.Columns) column.SortDirection = column.SortMemberPath == _sortKey ? (_sortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending) : (ListSortDirection?)null;
        }

        /// <summary>
        /// Depth-first search through visual children that returns the first descendant of type T,
        /// or null when there is none.
        /// </summary>
        static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T ?? FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        bool MatchesRow(PatentRow row) {
            string search = (_search.Text ?? "").Trim();
            PatentRecord r = row.Record;
            // The trimmed search text must appear in at least one of title, application number,
            // owner, applicant, inventors or notes. An empty search matches every row.
            if (search.Length > 0 && !new[] { r.Title, r.ApplicationNumber, r.Owner, r.Applicant, r.Inventors, r.Notes }.Any(v => Contains(v, search))) return false;
            string type = _typeFilter.SelectedItem as string, owner = _ownerFilter.SelectedItem as string,
                   payment = _paymentFilter.SelectedItem as string;
            // All criteria must hold. Each drop-down accepts any value when nothing is selected or
            // when its "全部…" entry is chosen.
            return MatchesColumnFilters(row) && MatchesQuick(row, _quickFilter) &&
                   (string.IsNullOrEmpty(type) || type == "全部类型" || type == r.PatentType) &&
                   (string.IsNullOrEmpty(owner) || owner == "全部权利人" || owner == Empty(r.Owner)) &&
                   (string.IsNullOrEmpty(payment) || payment == "全部缴费状态" || payment == row.PaymentStatus);
        }

        static bool MatchesQuick(PatentRow row, string filter) {
            PatentBilling b = row.Billing; RiskResult risk = b.Risk;
            // The checks run in order. "全部" matches every row, "已归档" matches only archived rows,
            // and every later filter rejects archived rows first.
            if (filter == "全部") return true;
            if (filter == "已归档") return row.Record.IsArchived;
            // Every non-archive filter only concerns active patents.
            if (row.Record.IsArchived) return false;
            if (filter == "不再续费") return risk.Level == "stopped";
            if (filter == "本期已缴") return b.OfficialPaid || b.CurrentPeriodPaid;
            if (filter == "待核实") return b.NeedsReview;
            if (filter == "滞纳金") return b.ActivePayable && b.Penalty > 0;
            if (filter == "待缴") return b.ActivePayable;
            // DaysRemaining is nullable, so a row with no known deadline fails the overdue test.
            if (filter == "已逾期") return b.ActivePayable && risk.DaysRemaining < 0;
            int days;
            // Any other filter is a deadline window. TryDeadlineFilter parses a day count, and the
            // row matches if it is payable with 0 to that many days left. For example, with 30
            // days, 12 remaining matches, while -3 does not because it belongs to the overdue
            // filter. A filter that TryDeadlineFilter rejects matches nothing.
            return b.ActivePayable && risk.DaysRemaining.HasValue && risk.DaysRemaining.Value >= 0 &&
                TryDeadlineFilter(filter, out days) && risk.DaysRemaining.Value <= days;
        }
    }
}
}
