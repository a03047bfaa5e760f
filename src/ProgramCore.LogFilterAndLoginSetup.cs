/*
 * Filters the loaded request diagnostic events on a background thread, keeps the newest 200
 * matches for a compact preview, and lets copy and export wait for the latest pending filter
 * before taking a snapshot. It also applies a status filter to the queue view and refreshes the
 * task progress controls from a progress record. On window open it checks once whether login setup
 * is needed, and it builds the automatic-login part of the settings dialog by wiring a handler
 * object to its controls. The counters _logFilterVersion, _taskViewVersion and
 * _settingsSessionVersion, together with _closed, let late async results be dropped. Browser
 * preparation holds the shared _preparingBrowser flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : System.Windows.Window
        {
            private async System.Threading.Tasks.Task FilterLogsAsync()
            {
                // Returns without changing any state when any of the log controls is null, so
                // filtering only runs once all of them exist.
                if (_logDate == null || _logJob == null || _logPatent == null || _logHttp == null || _logFailure == null || _logStage == null || _logRawState == null || _logText == null)
                {
                    return;
                }
                // Incrementing the counter marks this call as the newest. Earlier calls that are
                // still in the delay or in Task.Run see a mismatch and discard their results. For
                // example, three quick edits produce versions 5, 6 and 7, and only version 7
                // writes output.
                var filterVersion = ++_logFilterVersion;
                var viewVersion = _taskViewVersion;
                var start = DateTime.MinValue;
                // The date must match the exact format, so a month or day typed without its
                // leading zero fails. On failure the filtered list and the text are cleared, so
                // copy and export cannot pick up rows from an older filter.
                if (!DateTime.TryParseExact(_logDate.Text.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out start))
                {
                    _filteredRequestEvents.Clear();
                    _logText.Clear();
                    if (_logHint != null) { _logHint.Text = "日期请使用 yyyy-MM-dd。"; }
                    return;
                }
                var key = _logPatent.Text.Trim();
                // If the normalized text looks like a full application number (8 or 12 digits
                // followed by a digit or X), it is converted through _diagnostics.PatentKey before
                // matching. Any other text is used as a plain case-insensitive substring.
                if (System.Text.RegularExpressions.Regex.IsMatch(PatentStore.NormalizeApplicationNumber(key), "^\\d{8}[\\dX]$|^\\d{12}[\\dX]$"))
                {
                    key = _diagnostics.PatentKey(key);
                }
                // Hyphens are stripped from the typed job id before the substring match against
                // JobId.
                var job = _logJob.Text.Trim().Replace("-", "");
                // All control values are read here on the UI thread, before the first await,
                // because the background lambda cannot touch controls. Each default label means
                // "no filter", and a null rawState disables the raw-state test.
                var http = ((_logHttp.SelectedItem as string) ?? "全部HTTP");
                var failure = ((_logFailure.SelectedItem as string) ?? "全部失败类型");
                var stage = ((_logStage.SelectedItem as string) ?? "全部接口");
                var rawState = (_logRawState.SelectedItem as string);
                var onlyFailed = _onlyFailedLogs;
                try
                {
                    // The 120 ms pause debounces rapid edits: a newer call bumps the version while
                    // this one waits.
                    await System.Threading.Tasks.Task.Delay(120);
                    // Re-checks after the pause that the window is still open, the task view is
                    // still shown and unchanged, and this is still the newest filter.
                    if (_closed || !_showQueryTasks || viewVersion != _taskViewVersion || filterVersion != _logFilterVersion) { return; }
                    // The list reference is captured once, so the background work reads one
                    // consistent list even if _loadedRequestEvents is reassigned in the meantime.
                    var source = _loadedRequestEvents;
                    var result = await System.Threading.Tasks.Task.Run(() =>
                    {
                        // Walks the source from its end, so the last-loaded events come first. The
                        // day window is [start, start+1 day) in local time and is compared with
                        // TimeUtc converted to local time. Stage labels map to internal stage
                        // names, and unmapped labels are lowercased. An HTTP label such as
                        // "HTTP 412" must equal "HTTP " plus the status.
                        var matched = System.Linq.Enumerable.Where(System.Linq.Enumerable.Reverse(source), e =>
                            e != null && e.TimeUtc.ToLocalTime() >= start && e.TimeUtc.ToLocalTime() < start.AddDays(1)
                            && (key.Length == 0 || (e.PatentKey ?? "").IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                            && (job.Length == 0 || (e.JobId ?? "").IndexOf(job, StringComparison.OrdinalIgnoreCase) >= 0)
                            && (http == "全部HTTP" || http == ("HTTP " + e.HttpStatus)
                                || (http == "仅HTTP本身失败" && OfficialRequestDiagnostics.IsHttpTransportFailure(e))
                                || (http == "仅业务码失败" && OfficialRequestDiagnostics.IsBusinessFailure(e)))
                            && (failure == "全部失败类型" || OfficialRequestDiagnostics.ClassifyFailure(e) == failure || (e.DecisionCode ?? "").IndexOf(failure, StringComparison.OrdinalIgnoreCase) >= 0)
                            && (stage == "全部接口" || e.Stage == (stage == "费用接口" ? "fee" : stage == "登录接口" ? "login" : stage == "出现滑块验证" ? "authentication" : stage == "登录表单" ? "login-form" : stage == "页面准备" ? "page-preparation" : stage == "专业人员页面" ? "page" : stage == "验证码核对" ? "captcha" : stage == "会话核对" ? "session" : stage == "扩展心跳" ? "bridge-heartbeat" : stage == "扩展命令" ? "bridge-command" : stage == "快速检查" ? "quick-page" : stage.ToLowerInvariant()))
                            && (rawState == null || OfficialRequestDiagnostics.QueryState(e) == rawState)
                            && (!onlyFailed || OfficialRequestDiagnostics.IsFailedRow(e.HttpStatus, e.ServiceCode, 0, e.DecisionCode, e.Outcome)));
                        // Takes 201 rows so it can tell whether there are more than 200 without
                        // enumerating every match. For example, 350 matches gives all.Count 201
                        // and rows of 200, and the narrowing notice is appended.
                        var all = System.Linq.Enumerable.Take(matched, 201).ToList();
                        var rows = all.Count > 200 ? System.Linq.Enumerable.Take(all, 200).ToList() : all;
                        // The rows stay newest-first for _filteredRequestEvents, but are reversed
                        // to oldest-first for the preview text, which is built here off the UI
                        // thread.
                        return new { Events = rows, Text = CompactLogPreview(System.Linq.Enumerable.Reverse(rows).ToList()) + (all.Count > 200 ? "当前时间、专利、任务和HTTP筛选已完成；请继续收窄以载入更多。（完整匹配运算将在后台继续限定范围）" : "") };
                    });
                    // Checked again because the background filter may have outlived the window,
                    // the view, or a newer filter call.
                    if (_closed || !_showQueryTasks || viewVersion != _taskViewVersion || filterVersion != _logFilterVersion) { return; }
                    // Copy and export read this list, so they see at most the 200 newest matches.
                    _filteredRequestEvents = result.Events;
                    _logText.Text = result.Events.Count == 0 ? "当前筛选下暂无日志。" : result.Text;
                    foreach (var item in _logScopes)
                    {
                        // Highlights the scope chips. The "all" chip is active only when no
                        // failed-only, job, patent, HTTP, failure or stage filter is set; rawState
                        // is not part of that test.
                        var active = item.Key == "仅失败" ? onlyFailed :
                            item.Key == "当前任务" ? job.Length > 0 :
                            item.Key == "当前专利" ? key.Length > 0 :
                            !onlyFailed && job.Length == 0 && key.Length == 0 && http == "全部HTTP" && failure == "全部失败类型" && stage == "全部接口";
                        item.Value.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, active ? "Selected" : "Transparent");
                    }
                    // The count shown comes from the capped list, so it never exceeds 200.
                    _logHint.Text = "匹配 " + _filteredRequestEvents.Count + " 条 · 显示最近 " + Math.Min(200, _filteredRequestEvents.Count) + " 条摘要，完整内容可复制或导出。" + (job != "" || key != "" || stage != "全部接口" ? " 当前已筛选。" : "") + (_onlyFailedLogs ? " 仅失败。" : "") + (String.IsNullOrEmpty(_diagnostics.Warning) ? "" : "\n" + _diagnostics.Warning);
                    // Looks for the last successful manual fee request: an observed one (stage
                    // "manual"), or a fee request marked manual by actor or decision code. This
                    // search covers all loaded events, not only the filtered rows.
                    var manual = System.Linq.Enumerable.LastOrDefault(_loadedRequestEvents, e => e != null && (e.Stage == "manual" || e.Stage == "fee"
                        && (e.Actor == "manual" || string.Equals(e.DecisionCode, "official_manual_activity", StringComparison.Ordinal)))
                        && OfficialRequestDiagnostics.IsSuccessfulRow(e.HttpStatus, e.ServiceCode, 0, e.DecisionCode));
                    // Looks for the last non-manual fee request with a business failure. It is
                    // paired with the manual row for the side-by-side comparison text.
                    var automatic = System.Linq.Enumerable.LastOrDefault(_loadedRequestEvents, e => e != null && e.Stage == "fee"
                        && !string.Equals(e.DecisionCode, "official_manual_activity", StringComparison.Ordinal)
                        && OfficialRequestDiagnostics.IsBusinessFailure(e));
                    if (_compareText != null)
                    {
                        _compareText.Text = automatic == null ? "暂无当前范围的自动费用失败记录。" : (manual == null ? "已定位自动失败；可观察一次官网手动成功费用请求进行脱敏对照。" : ("对照：自动 HTTP " + automatic.HttpStatus + " / 业务 " + automatic.ServiceCode + "；手动 HTTP " + manual.HttpStatus + " / 业务 " + manual.ServiceCode + "\n响应类型：" + automatic.ResponseType + " / " + manual.ResponseType + "；认证可用：" + BoolLabel(automatic.AuthenticationPresent) + " / " + BoolLabel(manual.AuthenticationPresent) + "；与页面令牌一致：" + BoolLabel(automatic.TokenMatchesPage) + " / " + BoolLabel(manual.TokenMatchesPage) + "\n自动动态参数/头：" + BoolLabel(automatic.DynamicParameterPresent) + "/" + BoolLabel(automatic.DynamicHeaderPresent) + "；手动：" + BoolLabel(manual.DynamicParameterPresent) + "/" + BoolLabel(manual.DynamicHeaderPresent) + "。自动发送后的动态字段可能未知；差异仅作线索，不能确定412原因。手动专利身份以官网所选为准。"));
                    }
                }
                catch
                {
                    // Only the newest still-visible filter reports the failure. The existing log
                    // text is left as it is.
                    if (!_closed && _showQueryTasks && viewVersion == _taskViewVersion && filterVersion == _logFilterVersion)
                    {
                        _logHint.Text = "日志筛选未完成，请稍后刷新；原日志保留。";
                    }
                }
            }
            /// <summary>
            /// Writes one line per event and keeps only the last 200; the Skip count is clamped at
            /// 0 for short lists. Times are converted to local time. FailureKind is used when
            /// DecisionCode is empty, and the duration is blank when it has no value.
            /// </summary>
            internal static string CompactLogPreview(System.Collections.Generic.IList<OfficialQueryDiagnosticEvent> events)
            {
                var builder = new StringBuilder();
                foreach (var item in System.Linq.Enumerable.Skip(events, Math.Max(0, events.Count - 200)))
                {
                    builder.Append(item.TimeUtc.ToLocalTime().ToString("HH:mm:ss.fff")).Append("  ")
                        .Append(item.Stage).Append(" / ").Append(item.EventName).Append("  HTTP ").Append(item.HttpStatus)
                        .Append("  ").Append(item.Outcome).Append("  ").Append(string.IsNullOrEmpty(item.DecisionCode) ? item.FailureKind : item.DecisionCode)
                        .Append("  ").Append(item.DurationMilliseconds.HasValue ? item.DurationMilliseconds + " ms" : "")
                        .Append("  ").Append(item.PatentKey).AppendLine();
                }
                return builder.ToString();
            }
            /// <summary>
            /// Waits for the filter snapshot, formats it off the UI thread, and skips the clipboard
            /// if the window closed or the task view was hidden in the meantime.
            /// </summary>
            private async System.Threading.Tasks.Task CopyFilteredLogsAsync()
            {
                try
                {
                    // Any exception from the snapshot or the formatting falls through to the hint
                    // message below.
                    var rows = await FilteredLogSnapshotAsync();
                    var text = await System.Threading.Tasks.Task.Run(() => _diagnostics.ExportText(rows));
                    if (_closed || !_showQueryTasks) { return; }
                    CopyDiagnosticText(text);
                }
                catch
                {
                    if (_logHint != null) { _logHint.Text = "日志复制未完成，请稍后重试。"; }
                }
            }
            /// <summary>
            /// Awaits the pending filter, then loops if another filter was assigned while it
            /// waited. This repeats until no new filter appears, so the snapshot reflects the
            /// latest filter. The array copy keeps later reassignment of the list from changing the
            /// returned rows.
            /// </summary>
            private async System.Threading.Tasks.Task<OfficialQueryDiagnosticEvent[]> FilteredLogSnapshotAsync()
            {
                System.Threading.Tasks.Task pending;
                do
                {
                    pending = _pendingLogFilter;
                    if (pending != null) { await pending; }
                }
                while (!ReferenceEquals(pending, _pendingLogFilter));
                return _filteredRequestEvents.ToArray();
            }
            /// <summary>
            /// Maps the three states null, true and false to unknown, present and not seen.
            /// </summary>
            private static string BoolLabel(bool? value)
            {
                return value == null ? "未知" : (value.Value ? "存在" : "未见");
            }
            /// <summary>
            /// An async void event method: everything after the dialog runs inside the try, so a
            /// failed snapshot or write only sets a status message.
            /// </summary>
            private async void ExportFilteredLogs()
            {
                var picker = new Microsoft.Win32.SaveFileDialog();
                picker.Filter = "脱敏日志|*.txt";
                picker.FileName = "官网请求诊断.txt";
                // The task window owns the dialog when it exists; otherwise this window does.
                if (picker.ShowDialog(_taskWindow ?? this) != true)
                {
                    return;
                }
                try
                {
                    var rows = await FilteredLogSnapshotAsync();
                    // The file is written off the UI thread as UTF-8 with a byte order mark.
                    await System.Threading.Tasks.Task.Run(() => System.IO.File.WriteAllText(picker.FileName, _diagnostics.ExportText(rows), new System.Text.UTF8Encoding(true)));
                }
                catch
                {
                    SetStatus("日志导出失败，原日志保留。", true);
                }
            }
            /// <summary>
            /// The predicate captures the label selected at the time of the call, so this must run
            /// again whenever the selection changes.
            /// </summary>
            private void ApplyQueueFilter()
            {
                if (_queueTable == null || _queueFilter == null) { return; }
                string filter = (_queueFilter.SelectedItem as string) ?? "全部状态";
                // Setting Filter on the default view makes every row be evaluated again. Every
                // item is cast to QueueRow.
                System.Windows.Data.CollectionViewSource.GetDefaultView(_queueRows).Filter = value =>
                {
                    var row = (QueueRow)value;
                    if (filter == "全部状态") { return true; }
                    // Some labels group several statuses. "失败 / 需登录" also shows 官网拒绝, "跳过" matches
                    // any status containing 跳过 plus two others, and "查询中" also shows 等待发送. Any
                    // other label needs an exact status match.
                    if (filter == "失败 / 需登录" && (row.Status == "失败" || row.Status == "需登录" || row.Status == "官网拒绝")) { return true; }
                    if (filter == "跳过" && (row.Status.Contains("跳过") || row.Status == "核对后再查" || row.Status == "格式不支持")) { return true; }
                    if (filter == "人工待核实" && (row.Status == "人工待核实" || row.Status == "信息待补全")) { return true; }
                    if (row.Status == filter) { return true; }
                    return filter == "查询中" && row.Status == "等待发送";
                };
            }
            private void UpdateTaskOverview(OfficialQueryProgress p, string label)
            {
                if (!_showQueryTasks || _taskSummary == null) { return; }
                // While a query is active or blocked, the given label is shown. Otherwise the
                // finished summary is shown. The all-skipped note needs every processed item to be
                // skipped: for example, Total 10 with 7 cached and 3 other skips, and no
                // successes, failures or unknowns.
                _taskSummary.Text = QueryIsActive(p) || p.Status == "blocked" ? label : (FinishedQuerySummary(p) + "\n计划核查 " + p.Total + " 件。" + (p.Succeeded == 0 && p.Failed == 0 && p.Unknown == 0 && p.SkippedCached + p.SkippedOther == p.Total && p.Total > 0 ? "本次全部跳过，未再次向官网发起请求。" : "可在下方查看逐项结果。"));
                _taskProgress.Visibility = QueryIsActive(p) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // The maximum is at least 1 so the bar has a range when Total is 0, and the value
                // is clamped so it never passes Total.
                _taskProgress.Maximum = Math.Max(1, p.Total); _taskProgress.Value = Math.Min(p.Completed, p.Total);
                // Timing is appended only if the text does not already contain it, so repeated
                // updates do not duplicate it.
                if (p.ElapsedSeconds.HasValue && !_taskSummary.Text.Contains("耗时 ")) { _taskSummary.Text += "\n" + QueryTimingText(p, 0); }
                // Pause stays visible while the query is pausing but is enabled only while it is
                // running.
                _taskPause.Visibility = p.Status == "running" || p.Status == "pausing" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                _taskPause.IsEnabled = p.Status == "running";
                _taskResume.Visibility = new[] { "paused", "blocked", "interrupted" }.Contains(p.Status) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                _taskCancel.Visibility = new[] { "running", "pausing", "paused", "blocked", "interrupted" }.Contains(p.Status) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // The task window's login button mirrors the visibility of the
                // retry-authentication button, and stays collapsed when that button is null.
                _taskLogin.Visibility = _retryAuthenticationButton == null ? System.Windows.Visibility.Collapsed : _retryAuthenticationButton.Visibility;
                _taskResume.Content = QueryResumeLabel(p);
            }
            private async System.Threading.Tasks.Task GuideLoginSetupOnOpenAsync()
            {
                // The flag is set before the first await, so this runs at most once, even if it is
                // called again while the check is pending.
                if (_loginSetupChecked || _closed || _ledger == null || _coordinator == null) { return; }
                _loginSetupChecked = true;
                int settingsVersion = _settingsSessionVersion;
                try
                {
                    // Loads the saved state and probes each account's credential store off the UI
                    // thread.
                    bool unconfigured = await System.Threading.Tasks.Task.Run(() =>
                    {
                        var loaded = new OfficialQueryStateStore(_store.DataDirectory).Load();
                        return OfficialAccountProfile.NeedsLoginSetup(loaded, id => new OfficialLoginCredentialStore(_store.DataDirectory, id, false).HasSavedConfiguration());
                    });
                    // Aborts when any of these hold: the settings session changed, the settings
                    // window is already open, a refresh or diagnosis is running, or the worker is
                    // active. This keeps the settings page from opening over those activities.
                    if (_closed || !IsVisible || _settingsSessionVersion != settingsVersion
                        || _settingsWindow != null || _refreshing || _diagnosing || _coordinator.WorkerActive)
                    {
                        return;
                    }
                    if (unconfigured) { ShowSettingsCenter("官网账号", true); }
                }
                catch
                {
                    // A read failure is reported only if the settings session is unchanged; the
                    // existing configuration is not touched.
                    if (!_closed && _settingsSessionVersion == settingsVersion)
                    {
                        SetStatus("账号配置暂时无法读取，已有配置保留；请到“设置 → 官网账号”检查。", true);
                    }
                }
            }
            private static string ParallelAccountLabel(OfficialAccountProfile profile)
            {
                // The "legacy" id shows the default label. Any other id is shortened to its first
                // 8 characters, so it must be at least 8 long or Substring throws.
                return profile.Name + " · " + (profile.Id == "legacy" ? "默认" : profile.Id.Substring(0, 8)) + (profile.ManagedBrowser ? " · 独立环境" : "");
            }
            /// <summary>
            /// Builds the browser-mode, multi-account and per-account sections of the dialog. The
            /// handler object holds the settings, the dialog and the owner, and receives the
            /// controls and delegates it needs. The order matters: the parallel selection is filled
            /// before its checklist is rebuilt, and the account list is refreshed only after its
            /// events are wired.
            /// </summary>
            private void AddAutomaticLoginSettings(FormDialog dialog, OfficialQuerySettings settings, SettingsLoadSnapshot loaded, bool firstAccountSetup = false)
            {
                var handlers = new LoginDialogHandlers();
                handlers.settings = settings;
                handlers.dialog = dialog;
                handlers.Owner = this;
                // On first setup the steps are shown openly under their own heading; otherwise
                // they sit in a collapsed advanced block.
                if (firstAccountSetup)
                {
                    dialog.AddSection("首次账号配置");
                    dialog.AddInfo("尚未配置可用于自动登录的账号，请按下面顺序完成一次设置。");
                    dialog.AddInfo(LoginSetupSteps);
                }
                else
                {
                    dialog.BeginAdvanced("账号配置步骤与扩展权限");
                    dialog.AddInfo(LoginSetupSteps);
                    dialog.EndAdvanced();
                }
                dialog.AddSection("浏览器模式");
                var browserBox = dialog.AddChoice("browserMode", "所有账号统一使用", new[] { "Chrome", "Edge" }, OfficialManagedBrowser.DisplayName(OfficialAccountProfile.ResolveBrowserMode(loaded.State)));
                dialog.AddInfo("统一选择 Chrome 或 Edge，所有账号的登录、查询与连接诊断都使用此模式。两种浏览器的资料分别保留，账号和已保存密码共用；首次切换需在对应专用窗口配置扩展。");
                dialog.AddSection("自动登录与多账号");
                dialog.AddCheck("autoRecovery", "登录失效后自动恢复", settings.AutoLoginRecovery);
                var parallelBox = dialog.AddChoice("accountQueryMode", "多账号查询模式", new[] { "串行切换", "多账号并行" }, settings.ParallelAccounts ? "多账号并行" : "串行切换");
                dialog.AddCheck("accountFailover", "账号受限后按顺序尝试其他可用账号", settings.AutoAccountFailover);
                dialog.AddInfo("勾选2至5个已配置账号参与并行，勾选几个就运行几路。仅使用勾选的账号，不自动加入默认账号或其他账号。各路分别遵守请求间隔；暂停、取消与官网限流同时作用于所有路。更改选择仅用于新任务，继续旧任务保持原账号与路数。");
                var loginState = loaded.State;
                dialog.LoginDrafts = loaded.Accounts;
                // An explicit saved selection is used as stored. Otherwise the selection is
                // derived from the state. If that derivation throws InvalidDataException, every
                // selectable draft is preselected instead.
                if (settings.ParallelSelectionExplicit)
                {
                    dialog.ParallelLoginAccountIds.UnionWith(settings.ParallelAccountIds ?? new System.Collections.Generic.List<string>());
                }
                else
                {
                    try { dialog.ParallelLoginAccountIds.UnionWith(System.Linq.Enumerable.Select(OfficialAccountProfile.SelectedParallelAccounts(loginState, settings), profile => profile.Id)); }
                    catch (InvalidDataException) { foreach (var draft in System.Linq.Enumerable.Where(dialog.LoginDrafts, handlers.IsSelectableDraft)) { dialog.ParallelLoginAccountIds.Add(draft.Profile.Id); } }
                }
                handlers.parallelChoices = dialog.AddCheckList("参与并行的账号（勾选2至5个）");
                handlers.parallelHint = dialog.AddPreview();
                handlers.updateParallelHint = handlers.UpdateParallelSelectionHint;
                handlers.refreshParallel = handlers.RebuildParallelChoices;
                handlers.updateParallelControls = handlers.UpdateParallelEnabled;
                // Enabled state is applied before the checklist is rebuilt, so the first build
                // matches the current query mode.
                parallelBox.SelectionChanged += handlers.OnQueryModeChanged;
                handlers.updateParallelControls();
                handlers.refreshParallel();
                string storeProblem = loaded.CredentialProblem;
                handlers.recentLogin = new System.Collections.Generic.List<OfficialQueryDiagnosticEvent>();
                handlers.accountSummary = dialog.AddPreview();
                dialog.DefaultLoginProfileId = settings.DefaultAccountId ?? "legacy";
                // The configured default account is preselected only if some draft matches it;
                // otherwise "legacy" is used.
                dialog.LoginProfileId = System.Linq.Enumerable.Any(dialog.LoginDrafts, handlers.IsDefaultProfileDraft) ? dialog.DefaultLoginProfileId : "legacy";
                handlers.choices = dialog.AddChoice("loginProfile", "编辑账号", new string[0], "");
                dialog.AddText("profileName", "账号备注", "");
                var managed = dialog.AddCheck("profileManaged", "使用独立浏览器环境（后台自动启动，推荐）", false);
                dialog.AddInfo("各账号统一使用上方的浏览器模式，独立环境分别保留各自登录状态。共享日常浏览器的手动环境重新打开时仍可能弹到前台。官网要求人工验证时，仍需手动处理。");
                dialog.AddText("profileEnvironment", "手动模式：扩展环境名", "");
                // Per-browser profile maps keyed "chrome" and "msedge", with case-insensitive
                // inner keys. They start empty and are filled after the dialog is shown.
                handlers.profileLists = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
                {
                    { "chrome", new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) },
                    { "msedge", new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) }
                };
                handlers.chromeProfiles = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                handlers.chromeChoice = dialog.AddChoice("profileChrome", "手动模式：自动启动的个人资料", new[] { "未绑定（环境已连接时仍可使用）" }, "未绑定（环境已连接时仍可使用）");
                var enabled = dialog.AddCheck("profileEnabled", "启用此账号", true);
                dialog.AddCheck("profileDefault", "设为新任务默认账号（勾选生效）", true);
                dialog.AddChoice("loginType", "账户类型", new[] { "自然人登录", "法人登录", "代理机构登录" }, "自然人登录");
                dialog.AddText("loginAccount", "登录账号", "");
                dialog.AddPassword("loginPassword", "密码（留空保留此账号已保存密码）");
                dialog.AddInfo("首次配置独立环境会显示浏览器窗口：安装Quicker扩展，开启“允许运行用户脚本”，并在扩展图标的可选权限中允许 cookies（用于核对登录会话，不读取Cookie值）。配置完成后日常任务后台启动，无需填写环境名。切换为独立环境可沿用本动作保存的账号密码，但不会搬迁日常浏览器的登录态，也不会修改原环境。\n下方保存账号或测试登录会同时保存全局浏览器模式，立即生效；清除凭据也是独立操作。关闭设置不撤销已执行的操作；其他设置仅在右下角保存时提交。已创建的浏览器数据不会因取消设置而删除。");
                handlers.hint = dialog.AddPreview();
                handlers.hint.Text = storeProblem;
                handlers.loading = false;
                // The same capture delegate is given to the dialog, so the dialog can save the
                // form into the current draft.
                handlers.capture = handlers.SaveLoginDraft;
                dialog.CaptureLoginDraft = handlers.capture;
                enabled.Checked += handlers.OnLoginFieldChanged;
                enabled.Unchecked += handlers.OnLoginFieldCommitted;
                handlers.show = handlers.LoadLoginDraftIntoForm;
                // Recent login events and browser profile lists load asynchronously only after the
                // dialog is shown.
                dialog.AfterShown(handlers.LoadRecentLoginAsync);
                dialog.AfterShown(handlers.LoadProfileListsAsync);
                browserBox.SelectionChanged += handlers.OnBrowserModeChanged;
                handlers.refresh = handlers.RefreshAccountChoices;
                handlers.choices.SelectionChanged += handlers.OnAccountChoiceChanged;
                managed.Checked += handlers.DisableProfileEditing;
                managed.Unchecked += handlers.EnableProfileEditing;
                // Called once after the choice, browser and managed-environment events are wired,
                // so the first account fills the form with its handlers in place.
                handlers.refresh();
                dialog.Closed += handlers.OnDialogClosing;
                dialog.AddAction("新增账号", handlers.AddLoginAccount);
                dialog.AddAction("打开专用浏览器／安装扩展", handlers.OnPrepareBrowserClicked);
                dialog.AddAction("保存账号与登录配置", handlers.OnSaveLoginClicked);
                dialog.AddAction("保存账号并测试登录", handlers.OnTestLoginClicked);
                dialog.AddAction("清除当前账号凭据", handlers.ClearLoginCredentials);
            }
            private void QueueFirstAccountBrowserSetup(FormDialog dialog, OfficialAccountProfile profile)
            {
                // The flag is set at once rather than when the deferred work runs, so it is
                // already true when this method returns.
                _preparingBrowser = true;
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // If the window closed before the dispatcher ran this, the flag is cleared
                    // here, because PrepareAccountBrowserAsync will not run to clear it.
                    if (_closed) { _preparingBrowser = false; return; }
                    // The settings dialog owns the browser setup while it is visible; otherwise
                    // this window does.
                    var owner = dialog.IsVisible ? dialog : (System.Windows.Window)this;
                    await PrepareAccountBrowserAsync(owner, profile, null, null);
                }));
            }
            private async System.Threading.Tasks.Task PrepareAccountBrowserAsync(System.Windows.Window dialog, OfficialAccountProfile profile, System.Windows.Controls.ComboBox choices, System.Windows.Controls.TextBlock hint)
            {
                // The flag stays true until the finally block. The account choices are disabled so
                // the profile cannot change during preparation.
                _preparingBrowser = true;
                if (choices != null) { choices.IsEnabled = false; }
                bool closed = false;
                // A local flag records whether the owner dialog closed while the browser was being
                // prepared. The handler is removed in finally.
                EventHandler onClosed = (s, e) => closed = true;
                dialog.Closed += onClosed;
                // Sends messages to the hint while the dialog is open, then to the dialog's error
                // display if it is an open FormDialog, and otherwise to the status bar. Nothing is
                // sent to the dialog or status bar once this window has closed.
                Action<string, bool> report = (text, failed) =>
                {
                    if (!closed && hint != null) { hint.Text = text; return; }
                    if (_closed) { return; }
                    var options = dialog as FormDialog;
                    if (!closed && options != null) { options.ShowError(text); return; }
                    SetStatus(text, failed);
                };
                var browser = profile.BrowserKind;
                if (hint != null) { hint.Text = "正在创建并打开此账号专用" + OfficialManagedBrowser.DisplayName(browser) + "…"; }
                var profileId = profile.Id;
                try
                {
                    // The browser kind and profile id are captured before Task.Run, so the
                    // thread-pool work does not read the profile object.
                    await System.Threading.Tasks.Task.Run(() => new OfficialManagedBrowser(_store.DataDirectory, browser).Ensure(profileId, true, false, default(System.Threading.CancellationToken), null));
                    if (!_closed)
                    {
                        if (!closed && hint != null) { hint.Text = "专用" + OfficialManagedBrowser.DisplayName(browser) + "已打开，请完成扩展连接后再测试登录。"; }
                        // If the dialog closed meanwhile, the extension guide is owned by this
                        // window instead.
                        ShowExtensionSetupGuide(closed ? (System.Windows.Window)this : dialog, browser);
                    }
                }
                catch (Exception ex)
                {
                    // An InvalidDataException message is shown as it is. Any other exception shows
                    // only its type name along with a retry hint.
                    report(ex is InvalidDataException ? ex.Message : "专用浏览器准备失败（" + ex.GetType().Name + "），已保存的账号保留，可点击“打开专用浏览器／安装扩展”重试。", true);
                }
                finally
                {
                    _preparingBrowser = false;
                    dialog.Closed -= onClosed;
                    // The choices are re-enabled only while the dialog is still open.
                    if (!closed && choices != null) { choices.IsEnabled = true; }
                }
            }
        }
    }
}
