/*
 * Builds and refreshes the patent window's query task view. Small factory methods create uniformly
 * styled buttons, tabs and log filter controls, and every filter control reruns the log filter
 * whenever it is edited. LoadQueryTaskDetailsAsync reads the current job and the diagnostic events
 * off the UI thread, then rebuilds the queue table, the failure list and the task hint, keeping
 * the user's retry ticks across reloads. A snapshot of _taskViewVersion makes the method drop
 * results from a load that another change to the view has overtaken. RetryChosenFailuresAsync
 * commits pending grid edits, asks for confirmation when rejected items are ticked, starts a query
 * for the ticked numbers and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
namespace PatentRuntime;
public static partial class ProgramCore
{
    public sealed partial class PatentWindow : Window
    {
        /// <summary>
        /// Every button made here is recorded in _taskButtons. When an icon is given, IconLabel's
        /// content replaces the content that MakeButton set.
        /// </summary>
        Button TaskButton(string text, RoutedEventHandler action, string role = "secondary", string icon = null)
        {
            var b = MakeButton(text, false, action);
            MakeWorkbenchRole(b, role);
            b.Height = 32;
            b.FontSize = 12;
            b.FontFamily = FontFamily;
            b.Padding = new Thickness(10, 0, 10, 0);
            if (icon != null) b.Content = IconLabel(text, icon);
            _taskButtons.Add(b);
            return b;
        }
        /// <summary>
        /// Returns a new style on each call. Character ellipsis trimming keeps long titles on one
        /// line inside narrow cells.
        /// </summary>
        Style TaskCellText()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, FontFamily));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
            style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(8, 0, 8, 0)));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            return style;
        }
        /// <summary>
        /// _logScopes is keyed by the button text, so two scopes with the same text leave only the
        /// later button in the map, while both stay in the panel.
        /// </summary>
        void AddLogScope(Panel panel, string text, RoutedEventHandler action)
        {
            var b = TaskButton(text, action, "ghost");
            _logScopes[text] = b;
            panel.Children.Add(b);
        }
        /// <summary>
        /// Each field gets its own stack panel, so its label and box stay together as one block
        /// with a gap below it.
        /// </summary>
        TextBox TaskLogField(Panel parent, string label, string value)
        {
            var box = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            parent.Children.Add(box);
            return LogField(box, label, value);
        }
        ComboBox TaskLogChoice(Panel parent, string label, string[] values)
        {
            var box = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
            parent.Children.Add(box);
            box.Children.Add(Txt(label, 12, false, "Muted"));
            return LogChoice(box, values);
        }
        /// <summary>
        /// Foreground and background are bound as resource references, so the tab follows later
        /// changes to "Fg" and "Input" without being restyled.
        /// </summary>
        void AddTaskTab(string title, object content)
        {
            var tab = new TabItem { Header = title, Content = content };
            tab.SetResourceReference(Control.ForegroundProperty, "Fg");
            tab.SetResourceReference(Control.BackgroundProperty, "Input");
            _queryTaskTabs.Items.Add(tab);
        }
        TextBox LogField(Panel parent, string label, string text)
        {
            parent.Children.Add(Txt(label, 13, false, "Muted"));
            var box = new TextBox { Text = text, MinHeight = 30 };
            StyleInput(box);
            // The filter reruns on every keystroke, so filtering is live and needs no apply
            // button.
            box.TextChanged += (_, _) => ApplyLogFilters();
            parent.Children.Add(box);
            return box;
        }
        ComboBox LogChoice(Panel parent, string[] values)
        {
            // The first value starts selected. The handler is attached after this initializer
            // runs, so creating the combo does not trigger a filter pass.
            var combo = new ComboBox { ItemsSource = values, SelectedIndex = 0, MinHeight = 30, Margin = new Thickness(0, 3, 0, 3) };
            StyleCombo(combo);
            combo.SelectionChanged += (_, _) => ApplyLogFilters();
            parent.Children.Add(combo);
            return combo;
        }
        async Task LoadQueryTaskDetailsAsync()
        {
            // Overlapping calls are dropped rather than queued: a second call made while a load is
            // running returns at once.
            if (!_showQueryTasks || _loadingTaskDetails) return;
            _loadingTaskDetails = true;
            // If _taskViewVersion changes during the await, the results are discarded, and the
            // finally block leaves _loadingTaskDetails set.
            var version = _taskViewVersion;
            try
            {
                // The job and the events are read together on a pool thread. A null _coordinator
                // gives a null job, and every later use of the job allows for that.
                var payload = await Task.Run(() => (Job: _coordinator?.ReadJob(), Events: _diagnostics.Read()));
                if (_closed || !_showQueryTasks || version != _taskViewVersion) return;
                _loadedRequestEvents = payload.Events;
                var job = payload.Job;
                RenderQueueSnapshot(job);
                if (_unrecognizedImportBox != null)
                {
                    _unrecognizedImportBox.Text = "导入时无法识别的行（未加入台账）：\n" + _unrecognizedImportLines;
                    _unrecognizedImportBox.Visibility = string.IsNullOrWhiteSpace(_unrecognizedImportLines) ? Visibility.Collapsed : Visibility.Visible;
                }
                // These sets record which numbers were listed before and which were ticked, so the
                // ticks can be restored after the list is rebuilt.
                var oldNumbers = new HashSet<string>(_failureChoices.Select(f => f.Number));
                var oldSelected = new HashSet<string>(_failureChoices.Where(f => f.Selected).Select(f => f.Number));
                _failureChoices = [];
                foreach (var p in _ledger?.Patents ?? [])
                {
                    // A ledger patent counts as failed when it has a last query error or its basic
                    // info status is "failed".
                    if (string.IsNullOrWhiteSpace(p.LastQueryError) && p.BasicInfoStatus != "failed") continue;
                    var key = _diagnostics.PatentKey(p.ApplicationNumber);
                    // This is the last non-sync failure event for the patent. It is used only for
                    // JobId, and only when the current job has no failed or unknown item for the
                    // number.
                    var recentFailure = payload.Events.LastOrDefault(v => v.PatentKey == key && v.Outcome == "failure" && v.Stage != "sync");
                    var queueItem = job?.Items.FirstOrDefault(i => SameNumber(i.ApplicationNumber, p.ApplicationNumber) && (i.Status is "failed" or "unknown"));
                    // The result code is taken from the queue item first, then from
                    // LastQueryError, then from BasicInfoError.
                    var resultCode = queueItem != null ? queueItem.ResultCode : !string.IsNullOrWhiteSpace(p.LastQueryError) ? p.LastQueryError : p.BasicInfoError;
                    var recoverable = OfficialQueryCoordinator.IsRecoverableFailure(resultCode);
                    _failureChoices.Add(new FailureChoice
                    {
                        Number = p.ApplicationNumber,
                        Label = (string.IsNullOrWhiteSpace(p.Title) ? p.ApplicationNumber : p.Title) + "\n" + p.ApplicationNumber,
                        Reason = QueryReasonLabel(resultCode),
                        Key = key,
                        JobId = queueItem != null ? job.Id : recentFailure == null ? "" : recentFailure.JobId,
                        Rejected = !recoverable,
                        Recoverable = recoverable
                    });
                }
                // This adds failed or unknown queue items that no ledger patent already covers.
                // SameNumber is the test used to avoid duplicates.
                if (job != null)
                    foreach (var item in job.Items.Where(i => i.Status is "unknown" or "failed"))
                        if (!_failureChoices.Any(f => SameNumber(f.Number, item.ApplicationNumber)))
                        {
                            var recoverable = OfficialQueryCoordinator.IsRecoverableFailure(item.ResultCode);
                            _failureChoices.Add(new FailureChoice { Number = item.ApplicationNumber, Label = item.ApplicationNumber, Reason = QueryReasonLabel(item.ResultCode), Key = _diagnostics.PatentKey(item.ApplicationNumber), JobId = job.Id, Rejected = !recoverable, Recoverable = recoverable });
                        }
                // New entries start ticked, and entries seen before keep their earlier tick.
                // Example: before {A ticked, B not ticked}, now {A, B, C} gives A ticked, B not
                // ticked, C ticked.
                foreach (var f in _failureChoices)
                    f.Selected = !oldNumbers.Contains(f.Number) || oldSelected.Contains(f.Number);
                _failureTable.ItemsSource = _failureChoices;
                if (_failureEmpty != null) _failureEmpty.Visibility = _failureChoices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_failureCount != null)
                    _failureCount.Text = _failureChoices.Count == 0
                        ? "失败记录"
                        : _failureChoices.Count + " 件 · 勾选需要重试的专利";
                if (_autoFocusFailureLog)
                {
                    // The flag is cleared before the search, so the focus jump happens at most
                    // once per request, even when no event matches.
                    _autoFocusFailureLog = false;
                    // An empty focus job or key matches any event. Dashes are removed from the
                    // focus job before the comparison, so a dashed id still matches the event's
                    // JobId.
                    var firstFailure = payload.Events.LastOrDefault(e => e.Outcome == "failure" && new[] { "basic", "search", "fee", "login" }.Contains(e.Stage) && (_diagnosticFocusJob.Length == 0 || e.JobId == _diagnosticFocusJob.Replace("-", "")) && (_diagnosticFocusKey.Length == 0 || e.PatentKey == _diagnosticFocusKey));
                    if (firstFailure != null) { _diagnosticFocusJob = firstFailure.JobId; _diagnosticFocusKey = firstFailure.PatentKey; _logJob.Text = firstFailure.JobId; _logPatent.Text = firstFailure.PatentKey; _logStage.SelectedItem = "全部接口"; }
                }
                // The hint appears only while the job is in one of these unfinished states. In
                // every other case it is cleared.
                _taskHint.Text = job != null && new[] { "blocked", "paused", "interrupted", "running", "pausing" }.Contains(job.Status)
                    ? "已有未完成任务，保留原队列。请先继续剩余任务或明确取消，再选择失败项重试。"
                    : "";
                ApplyLogFilters();
            }
            catch
            {
                // All errors are swallowed. The hint is written only when this load is still the
                // current one.
                if (version == _taskViewVersion && _taskHint != null) _taskHint.Text = "任务或日志读取失败，原队列未修改。";
            }
            finally { if (version == _taskViewVersion) _loadingTaskDetails = false; }
        }
        string QueueItemStatus(OfficialQueryItem item)
        {
            if (item.Status == "pending") return "等待";
            // An in-flight item shows as waiting to send while the latest progress stage starts
            // with "waiting:". Otherwise it shows as being queried.
            if (item.Status == "in_flight")
                return _latestProgress != null && !string.IsNullOrEmpty(_latestProgress.CurrentStage) && _latestProgress.CurrentStage.StartsWith("waiting:", StringComparison.Ordinal) ? "等待发送" : "查询中";
            if (item.Status == "succeeded") return "成功";
            if (item.Status == "unknown") return item.ResultCode == "partial_information" ? "信息待补全" : "人工待核实";
            if (item.Status == "skipped_cached") return "缓存跳过";
            if (item.Status == "failed")
                return item.ResultCode is "auth_expired" or "auth_required" ? "需登录" :
                    item.ResultCode is "permission_denied" or "http_412" or "service_412" ? "官网拒绝" : "失败";
            if (item.Status == "skipped_policy") return "策略跳过";
            if (item.Status == "skipped_review") return "核对后再查";
            if (item.Status == "skipped_unsupported") return "格式不支持";
            if (item.Status == "cancelled") return "已取消";
            // Any status not listed above falls through to the generic to-be-verified label.
            return "待核实";
        }
        void RenderQueueSnapshot(OfficialQueryJob job)
        {
            if (_queueTable == null) return;
            // Rows are reconciled in place by number instead of being recreated. ToDictionary
            // throws if _queueRows already holds the same number twice.
            var byNumber = _queueRows.ToDictionary(r => r.Number, StringComparer.Ordinal);
            var seen = new HashSet<string>();
            // A null job leaves seen empty, so the loop below removes every row.
            foreach (var item in job?.Items ?? [])
            {
                var number = item.ApplicationNumber;
                seen.Add(number);
                if (!byNumber.TryGetValue(number, out var row))
                {
                    row = new QueueRow { Number = number };
                    _queueRows.Add(row);
                }
                var patent = _ledger == null ? null : Find(_ledger, number);
                // The live progress stage replaces an in-flight item's own stage only when
                // accounts do not run in parallel.
                row.Update(job.Id, (patent == null ? "" : patent.Title) + "\n" + number,
                    PhaseLabel(item.Status == "in_flight" && _latestProgress != null && !job.SettingsSnapshot.ParallelAccounts ? _latestProgress.CurrentStage : item.Stage),
                    QueueItemStatus(item), QueryReasonLabel(item.ResultCode));
            }
            // The loop runs backwards so that RemoveAt does not shift indices that are still to be
            // visited.
            for (var i = _queueRows.Count - 1; i >= 0; i--)
                if (!seen.Contains(_queueRows[i].Number)) _queueRows.RemoveAt(i);
            ApplyQueueFilter();
        }
        /// <summary>
        /// Walks the visual tree recursively and skips _logText. Only children that have already
        /// been created are reached, so this affects only controls whose templates are applied.
        /// </summary>
        void ApplyTaskTypography(DependencyObject root)
        {
            if (root is Control control && control != _logText) control.FontFamily = FontFamily;
            if (root is TextBlock text) text.FontFamily = FontFamily;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                ApplyTaskTypography(VisualTreeHelper.GetChild(root, i));
        }
        void StyleQueryTaskControls()
        {
            // Each control is checked for null, because some of them may not have been built yet.
            foreach (var box in new[] { _logText, _logDate, _logJob, _logPatent })
                if (box != null) StyleInput(box);
            foreach (var combo in new[] { _logHttp, _logFailure, _logStage, _logRawState })
                if (combo != null) StyleCombo(combo);
            if (_taskWindow != null)
            {
                _taskWindow.Background = _colors.Bg;
                _taskWindow.Foreground = _colors.Fg;
            }
            if (_logText != null) _logText.SetResourceReference(TextBox.BackgroundProperty, "Card");
            if (_queueTable != null)
            {
                _queueTable.ColumnHeaderHeight = 34;
                _queueTable.FontFamily = FontFamily;
            }
            if (_queueTable != null)
            {
                _queueTable.Background = _colors.Card;
                _queueTable.Foreground = _colors.Fg;
                _queueTable.RowStyle = _table.RowStyle;
                _queueTable.CellStyle = _table.CellStyle;
                _queueTable.HorizontalGridLinesBrush = _colors.Line;
                _queueTable.ColumnHeaderStyle = _table.ColumnHeaderStyle;
                _queueTable.BorderBrush = _colors.Line;
            }
            if (_queueFilter != null) StyleCombo(_queueFilter);
            if (_failureTable != null)
            {
                _failureTable.Background = _colors.Card;
                _failureTable.Foreground = _colors.Fg;
                _failureTable.BorderBrush = _colors.Line;
                _failureTable.RowBackground = _colors.Card;
                _failureTable.AlternatingRowBackground = _colors.Card;
                _failureTable.CellStyle = _table.CellStyle;
                _failureTable.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
                _failureTable.HorizontalGridLinesBrush = _colors.Line;
                _failureTable.RowStyle = _table.RowStyle;
                _failureTable.ColumnHeaderStyle = _table.ColumnHeaderStyle;
            }
        }
        async Task RetryChosenFailuresAsync()
        {
            // Committing the cell and then the row pushes a checkbox that was just clicked into
            // Selected before the choices are read.
            _failureTable.CommitEdit(DataGridEditingUnit.Cell, true); _failureTable.CommitEdit(DataGridEditingUnit.Row, true);
            var chosen = _failureChoices.Where(f => f.Selected).ToArray();
            if (chosen.Length == 0) { _taskHint.Text = "请先勾选一件或多件失败专利。"; return; }
            // The confirmation dialog appears only when at least one ticked item is rejected. Any
            // answer other than OK aborts the retry.
            if (chosen.Any(f => f.Rejected) && MessageBox.Show(this, "所选项目包含官网明确拒绝或结果不明的记录。请先在官网核对登录、权限和记录。本次只重试勾选的 " + chosen.Length + " 件，遇到拒绝仍停批。是否已核对并继续？", "核对后重试", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            await StartQueryAsync(OfficialQueryMode.All, chosen.Select(f => f.Number).ToArray(), true, true);
            // Reloads afterwards so that the queue and failure lists reflect the new run.
            await LoadQueryTaskDetailsAsync();
        }
        void ApplyLogFilters()
        {
            // The filter task is not awaited. Each call replaces the task reference held in
            // _pendingLogFilter.
            _pendingLogFilter = FilterLogsAsync();
        }
    }
}
