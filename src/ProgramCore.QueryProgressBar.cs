/*
 * Builds and refreshes the bottom status strip for batch lookups on the official site.
 * BuildQueryProgressBar lays out the strip once and wires clicks on the status texts to
 * ShowQueryTasks. The Render and Update methods are then called with each OfficialQueryProgress
 * snapshot to rewrite the texts, the per-account labels and the single visible action button.
 * Status words come from a chain of pure label functions: TaskStatus joins the run mode,
 * TaskStateLabel and AccountProgressText, and PhaseLabel turns prefixed stage strings such as
 * "waiting:fee" into readable phases. The compact action button has no action of its own: it
 * mirrors, and forwards clicks to, whichever hidden action button is currently visible, so those
 * buttons' Visibility decides what the user can press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PatentRuntime;

public static partial class ProgramCore
{
    public sealed partial class PatentWindow : Window
    {
        /// <summary>
        /// Lays out a grid of four columns and two rows inside a Border with a top line. Column 0
        /// holds the clock icon, column 1 the status and result lines, column 2 the counter and
        /// progress bar, and column 3 the action buttons. Row 1 carries the per-account panel
        /// across all columns. This must run before UpdateCompactTaskAction, which dereferences
        /// _compactTaskAction without a null check. Brushes are set by resource reference, so they
        /// follow resource changes at runtime.
        /// </summary>
        private FrameworkElement BuildQueryProgressBar()
        {
            var shell = new System.Windows.Controls.Border
            {
                MinHeight = 46,
                Margin = new Thickness(0, 6, 0, 0),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            shell.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Line");
            var grid = new System.Windows.Controls.Grid();
            shell.Child = grid;
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            // MinHeight 45 keeps the main row at least that tall even when the detail line below
            // the status has no text.
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto, MinHeight = 45 });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            // The per-account panel starts collapsed; RenderAccountProgress shows it only while a
            // run with accounts is active.
            _accountProgressPanel.Margin = new Thickness(24, 0, 0, 3);
            _accountProgressPanel.Visibility = Visibility.Collapsed;
            System.Windows.Controls.Grid.SetRow(_accountProgressPanel, 1);
            System.Windows.Controls.Grid.SetColumnSpan(_accountProgressPanel, 4);
            grid.Children.Add(_accountProgressPanel);
            _queueIcon.Content = UiIcon("clock", 16);
            _queueIcon.Margin = new Thickness(2, 0, 8, 0);
            _queueIcon.VerticalAlignment = VerticalAlignment.Center;
            _queueIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Muted");
            grid.Children.Add(_queueIcon);

            var primaryActions = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(primaryActions, 3);
            grid.Children.Add(primaryActions);
            // Pause, resume and the login-related buttons below are created but never placed in
            // the visual tree here. They hold the Visibility, Content and IsEnabled state that the
            // compact button copies, and their Click is what the compact button triggers.
            _pauseQueryButton = MakeButton("暂停", false, async (_, _) => await PauseQueryAsync());
            _resumeQueryButton = MakeButton("继续", false, async (_, _) => await ResumeQueryAsync());
            _cancelQueryButton = MakeButton("取消任务", false, async (_, _) => await CancelQueryAsync());
            // The click looks up the source again at click time rather than reusing the one found
            // by the last UpdateCompactTaskAction. It raises ButtonBase.ClickEvent on that source
            // so the source's own handler runs; a missing or disabled source makes the click do
            // nothing.
            _compactTaskAction = WorkbenchButton("", "ghost", (_, _) =>
            {
                var source = CompactTaskActionSource();
                if (source is not null && source.IsEnabled)
                {
                    source.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
            });
            _compactTaskAction.Visibility = Visibility.Collapsed;
            _compactTaskAction.Height = 32;
            primaryActions.Children.Add(_compactTaskAction);
            MakeWorkbenchRole(_cancelQueryButton, "ghost");
            _cancelQueryButton.Height = 32;
            _cancelQueryButton.Visibility = Visibility.Collapsed;
            _cancelQueryButton.ToolTip = "结束本次任务，保留已保存结果；在途请求结果不明时保留待核实记录。";
            primaryActions.Children.Add(_cancelQueryButton);
            // Opens the task dialog with argument 2 and the latest job id; before any progress has
            // arrived, the id passed is null.
            _failureLogButton = MakeButton("查看本次日志", false, (_, _) => ShowQueryTasks(2, _latestProgress?.JobId));
            _failureLogButton.Visibility = Visibility.Collapsed;
            _configureLoginButton = MakeButton("去配置", false, (_, _) => EditQuerySettings()); _configureLoginButton.Visibility = Visibility.Collapsed;
            _openLoginPageButton = MakeButton("查看官网页面", false, async (_, _) => await OpenCurrentLoginPageAsync());
            _retryAuthenticationButton = MakeButton("重新登录", false, async (_, _) => await RetryAuthenticationFailuresAsync()); _retryAuthenticationButton.Visibility = Visibility.Collapsed;
            _queueStatus.Text = "尚未启动官网查询";
            _queueStatus.Cursor = System.Windows.Input.Cursors.Hand;
            // Clicking the main status line passes 0 to ShowQueryTasks, while the result and
            // status lines below pass 1.
            _queueStatus.MouseLeftButtonUp += (_, _) => ShowQueryTasks(0);
            _queueStatus.TextWrapping = TextWrapping.NoWrap;
            _queueStatus.TextTrimming = TextTrimming.CharacterEllipsis;
            _queueStatus.VerticalAlignment = VerticalAlignment.Center;
            _queueStatus.FontSize = 12;
            _queueStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
            var progressText = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(progressText, 1);
            grid.Children.Add(progressText);
            progressText.Children.Add(_queueStatus);
            _queueResults.FontSize = 11.5;
            _queueResults.Margin = new Thickness(0, 3, 0, 0);
            _queueResults.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
            // LastChildFill gives _status whatever width _queueResults leaves, and its ellipsis
            // trimming cuts _status first when space runs short.
            var detailLine = new System.Windows.Controls.DockPanel { LastChildFill = true };
            System.Windows.Controls.DockPanel.SetDock(_queueResults, System.Windows.Controls.Dock.Left);
            detailLine.Children.Add(_queueResults);
            _status.Margin = new Thickness(8, 3, 0, 0);
            _status.FontSize = 11.5;
            _status.TextWrapping = TextWrapping.NoWrap;
            _status.TextTrimming = TextTrimming.CharacterEllipsis;
            detailLine.Children.Add(_status);
            progressText.Children.Add(detailLine);
            _queueResults.Cursor = System.Windows.Input.Cursors.Hand;
            _queueResults.ToolTip = "查看失败与待核实记录";
            _queueResults.MouseLeftButtonUp += (_, _) => ShowQueryTasks(1);
            _status.Cursor = System.Windows.Input.Cursors.Hand;
            _status.MouseLeftButtonUp += (_, _) => ShowQueryTasks(1);
            _sessionHint.TextWrapping = TextWrapping.Wrap;
            _sessionHint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
            // 手动凭据已转为隐藏备用字段；右侧保留唯一主状态，避免遮挡进度和操作。
            _sessionHint.Visibility = Visibility.Collapsed;

            var timing = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 16, 0)
            };
            System.Windows.Controls.Grid.SetColumn(timing, 2);
            grid.Children.Add(timing);
            _queueCount.FontSize = 11.5;
            _queueCount.Margin = new Thickness(0, 0, 10, 0);
            _queueCount.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
            timing.Children.Add(_queueCount);
            // Assigning an empty Style explicitly means no implicit ProgressBar style from the
            // application resources applies, so the bar uses the theme default look at the 3-pixel
            // height set here.
            _queueProgress.Style = new System.Windows.Style(typeof(System.Windows.Controls.ProgressBar));
            _queueProgress.Height = 3;
            _queueProgress.Width = 88;
            _queueProgress.BorderThickness = new Thickness(0);
            _queueProgress.VerticalAlignment = VerticalAlignment.Center;
            // With Maximum 1, the bar's Value is read as a completed fraction from 0 to 1.
            _queueProgress.Maximum = 1;
            timing.Children.Add(_queueProgress);
            _pauseQueryButton.Visibility = Visibility.Collapsed;
            _resumeQueryButton.Visibility = Visibility.Collapsed;
            // Both credential boxes report changes to CredentialChanged; UpdateSmartQueryButton
            // separately checks that they are filled or cleared together.
            _token.PasswordChanged += (_, _) => CredentialChanged();
            _userType.PasswordChanged += (_, _) => CredentialChanged();
            return shell;
        }

        /// <summary>
        /// Returns the first visible button in a fixed priority order: configure login, open login
        /// page, re-login, resume, pause. When a login problem and a paused run coexist, the login
        /// action therefore wins the single compact slot. Returns null when none is visible, which
        /// hides the compact button.
        /// </summary>
        private System.Windows.Controls.Button? CompactTaskActionSource()
        {
            System.Windows.Controls.Button?[] actions =
            {
                _configureLoginButton, _openLoginPageButton, _retryAuthenticationButton,
                _resumeQueryButton, _pauseQueryButton
            };
            foreach (var action in actions)
            {
                if (action is not null && action.Visibility == Visibility.Visible)
                {
                    return action;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the chosen source's content and enabled state onto the compact button. The
        /// tooltip comes from _queueStatus, so hovering explains the current task state rather than
        /// the button. Nothing here listens for changes to the source buttons, so this must be
        /// called again after their Visibility or IsEnabled changes.
        /// </summary>
        private void UpdateCompactTaskAction()
        {
            var source = CompactTaskActionSource();
            _compactTaskAction!.Visibility = source is null ? Visibility.Collapsed : Visibility.Visible;
            if (source is not null)
            {
                _compactTaskAction.Content = source.Content;
                _compactTaskAction.IsEnabled = source.IsEnabled;
                _compactTaskAction.ToolTip = _queueStatus.ToolTip;
            }
        }

        /// <summary>
        /// Returns early until the smart-query button exists. A negative _pendingQueryCount is
        /// shown as a dash in the tooltip, so -1 gives a dash and 12 gives 12. The button is
        /// enabled only when both _coordinator and _ledger are set and neither a start nor a
        /// diagnosis is in progress.
        /// </summary>
        private void UpdateSmartQueryButton()
        {
            if (_smartQueryButton is null)
            {
                return;
            }
            _smartQueryButton.Content = "智能核查";
            _smartQueryButton.ToolTip = "待更新 " + (_pendingQueryCount < 0 ? "—" : _pendingQueryCount.ToString()) +
                " 件；下拉菜单可选择范围或快速模式（仅查费用，不更新基本资料）。";
            _smartQueryButton.IsEnabled = _coordinator is not null && _ledger is not null && !_startingQuery && !_diagnosing;
            // True when exactly one of the two password boxes is empty, such as a filled token
            // with a blank userType. When both are filled or both are blank, _sessionHint is left
            // unchanged.
            if ((_token.Password.Length == 0) != (_userType.Password.Length == 0))
            {
                _sessionHint.Text = "手动备用凭据需同时填写令牌和userType，清空两项可使用自动会话。";
            }
        }

        /// <summary>
        /// Turns a raw stage string into a label, and null or empty gives the idle label. Exact
        /// stages are matched before the prefix rules so that "waiting:account" gets its own text
        /// instead of falling into the generic waiting branch.
        /// </summary>
        private static string PhaseLabel(string? stage)
        {
            if (string.IsNullOrEmpty(stage)) return "等待";
            if (stage == "waiting:account") return "账号切换／限频冷却中（可暂停）";
            if (stage == "browser:connecting") return "正在连接账号浏览器";
            if (stage == "browser:queued") return "等待其他账号完成浏览器操作";
            if (stage == "query:retrying") return "会话已就绪，正在重新查询";
            if (stage.StartsWith("query_wait:", StringComparison.Ordinal))
            {
                // Strips the 11-character "query_wait:" prefix and labels the rest recursively.
                // For example, "query_wait:waiting:fee" yields the returned-wait text, then the
                // pending-send marker, then the fee label.
                return "等待官网返回 · " + PhaseLabel(stage[11..]);
            }
            if (stage.StartsWith("login:", StringComparison.Ordinal))
            {
                // After the 6-character "login:" prefix, states starting with http_ or service_ go
                // to QueryReasonLabel; every other state goes to OfficialLoginStates.Label.
                var loginState = stage[6..];
                return loginState.StartsWith("http_", StringComparison.Ordinal) ||
                       loginState.StartsWith("service_", StringComparison.Ordinal)
                    ? QueryReasonLabel(loginState)
                    : OfficialLoginStates.Label(loginState);
            }
            // An optional 8-character "waiting:" prefix adds the pending-send marker before the
            // step name, so "waiting:basic" gives the marker plus the basic-data label. Any
            // unknown step, such as "xyz" or "waiting:xyz", gets the generic pending label.
            var waiting = stage.StartsWith("waiting:", StringComparison.Ordinal);
            var currentStage = waiting ? stage[8..] : stage;
            var label = currentStage == "basic" ? "基本资料"
                : currentStage == "search" ? "名称搜索"
                : currentStage == "fee" ? "费用"
                : currentStage == "login_submit" ? "提交登录"
                : "等待处理";
            return (waiting ? "等待发送 · " : "") + label;
        }

        /// <summary>
        /// Adds the per-account "task:" states on top of PhaseLabel; any other stage, including
        /// plain query stages, goes through PhaseLabel.
        /// </summary>
        internal static string AccountPhaseLabel(string stage)
        {
            return stage switch
            {
                "task:waiting" => "等待查询",
                "task:browser_suspended" => "本轮已暂挂 · 浏览器连续回传超时",
                "task:paused" => "已暂停",
                "task:pausing" => "正在暂停",
                "task:cancelling" => "正在取消",
                "task:cancelled" => "已取消",
                "task:completed" => "本轮已结束",
                "task:interrupted" => "中断待核实",
                _ => PhaseLabel(stage)
            };
        }

        /// <summary>
        /// Keeps one TextBlock per AccountId in _accountProgressLabels and reconciles it against
        /// each snapshot instead of rebuilding, so labels keep their place in the panel. The panel
        /// is shown only when the snapshot has accounts and the status is not none, completed or
        /// cancelled. Labels are still updated while the panel is hidden.
        /// </summary>
        private void RenderAccountProgress(OfficialQueryProgress progress)
        {
            var active = progress.Accounts.Count > 0 && !new[] { "none", "completed", "cancelled" }.Contains(progress.Status);
            _accountProgressPanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            var currentIds = new HashSet<string>(progress.Accounts.Select(a => a.AccountId));
            // ToArray copies the stale keys first, because removing entries from the dictionary
            // while enumerating its Keys would throw.
            foreach (var staleId in _accountProgressLabels.Keys.Where(id => !currentIds.Contains(id)).ToArray())
            {
                _accountProgressPanel.Children.Remove(_accountProgressLabels[staleId]);
                _accountProgressLabels.Remove(staleId);
            }
            // New accounts are appended at the end, and an existing label keeps its position even
            // if its account moves in the list. If the same AccountId appears twice, both passes
            // write to the same label and the later entry's text wins.
            foreach (var account in progress.Accounts)
            {
                if (!_accountProgressLabels.TryGetValue(account.AccountId, out var label))
                {
                    label = new System.Windows.Controls.TextBlock
                    {
                        FontSize = 11.5,
                        MaxWidth = 360,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 18, 2)
                    };
                    label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
                    _accountProgressLabels.Add(account.AccountId, label);
                    _accountProgressPanel.Children.Add(label);
                }
                label.Text = account.Name + " · " + AccountPhaseLabel(account.Stage);
                // The tooltip repeats the text and adds the application number on a second line
                // only when one is set.
                label.ToolTip = label.Text + (string.IsNullOrEmpty(account.ApplicationNumber)
                    ? "" : "\n" + account.ApplicationNumber);
            }
        }

        /// <summary>
        /// Builds the account part of the status line against the given time, so every countdown
        /// uses the same instant. Checks run in priority order and the first match returns:
        /// finished run, blocked named account, automatic-recheck wait, no usable account, account
        /// wait, selected account, parallel mode, then verified switch. Anything else yields an
        /// empty string, which TaskStatus then leaves out.
        /// </summary>
        internal static string AccountProgressText(OfficialQueryProgress? p, DateTime now)
        {
            if (p is null || p.Status is "none" or "completed" or "cancelled")
            {
                return "";
            }
            // 账号尚未知晓时不追加泛化说明；阻断行已经提供稳定的恢复动作。
            if (p.Status == "blocked" && !string.IsNullOrWhiteSpace(p.BlockedAccountName))
            {
                return "需处理账号：" + p.BlockedAccountName;
            }
            // 自动补查等待已由任务行给出唯一时间；账号提示仅说明账号暂无额外冷却。
            if (p.Status == "running" && p.AutomaticRecheckNotBeforeUtc is {} recheckAt &&
                recheckAt > now)
            {
                // 两者取较晚值：补查延后时以延后为准；独立安全等待仍自然胜出。
                var recheckUntil = p.NextAllowedAtUtc is {} nextAt && nextAt > recheckAt
                    ? nextAt : recheckAt;
                // Seconds are rounded up, so 4.1 seconds left shows as 5, and the countdown never
                // reads 0 while the wait is still ahead. With a recheck due in 10 s and the next
                // allowed send in 30 s, this shows 30.
                return "临时失败项补查等待 · 剩 " +
                    Math.Ceiling((recheckUntil - now).TotalSeconds)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture) + " 秒";
            }
            var account = string.IsNullOrWhiteSpace(p.AccountName) ? "当前账号" : p.AccountName;
            // Checked before any account wait, so an unavailable environment hides a cooldown that
            // is still running.
            if (p.AccountSwitchState == "unavailable")
            {
                return account + "环境不可用 · 本轮无可继续的备用账号";
            }
            if (p.AccountWaitUntilUtc is {} waitUntil && waitUntil > now)
            {
                // Unknown or missing wait reasons fall back to the retained-cooldown wording
                // rather than being shown raw.
                var reason = p.AccountWaitReason == "server_retry_after" ? "官网要求等待"
                    : p.AccountWaitReason == "rate_backoff" ? "限流保护等待"
                    : p.AccountWaitReason == "switch_backoff" ? "切换间隔"
                    : p.AccountWaitReason == "account_cooldown" ? "账号冷却"
                    : "保留的冷却";
                // The prefix tells whether the waiting account was just selected for a switch or
                // is the account already in use.
                return (p.AccountSwitchState == "selected" ? "已选 " : "账号 ") + account +
                    " · " + reason + "，剩 " + Math.Ceiling((waitUntil - now).TotalSeconds)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture) + " 秒";
            }
            if (p.AccountSwitchState == "selected")
            {
                // While running, a "login:" stage is reported as logging in and any other stage as
                // preparing the session. A selected account under any other status is reported as
                // not yet switched.
                return "已选 " + account + " · " +
                    (p.Status == "running"
                        ? ((p.CurrentStage ?? "").StartsWith("login:", StringComparison.Ordinal)
                            ? "正在登录／核验会话" : "正在准备／核验会话")
                        : "尚未完成切换");
            }
            // 不把“本会话内背靠背”事后称为账号冷却；并行轮次有自己的活动状态。
            if (p.ParallelAccounts)
            {
                return account + " · " + p.ActiveRequests + " 路处理中";
            }
            // Blocked or paused runs name the verified account as the current one, and other
            // statuses say the run has switched to it. Any other switch state returns empty.
            return p.AccountSwitchState == "verified"
                ? (p.Status is "blocked" or "paused" ? "当前账号 " : "已切换至 ") + account
                : "";
        }

        /// <summary>
        /// A three-way parallel, fees-only run that is querying, with no account text, reads as the
        /// mode, the fees-only marker and the running label joined by dots. This reads
        /// DateTime.UtcNow separately from TaskStateLabel, so the two parts may see slightly
        /// different instants.
        /// </summary>
        private static string TaskStatus(OfficialQueryProgress p)
        {
            var accountText = AccountProgressText(p, DateTime.UtcNow);
            return (p.ParallelAccounts ? p.ParallelAccountCount + "路并行 · " : "串行 · ")
                + (p.FeesOnly ? "快速费用 · " : "")
                + TaskStateLabel(p)
                + (accountText.Length > 0 ? " · " + accountText : "");
        }

        /// <summary>
        /// Maps the run status to one label, and the order of checks matters. Cancelling wins over
        /// everything, and the automatic-recheck case must come before plain running. For plain
        /// running, a "login:" stage gives the login-state label, a "waiting:" stage gives the
        /// pending-send label, and anything else gives the querying label.
        /// </summary>
        private static string TaskStateLabel(OfficialQueryProgress p)
        {
            if (p.Status == "cancelling")
            {
                return "正在取消";
            }
            if (p.Status == "running" && p.AutomaticRecheck)
            {
                return p.AutomaticRecheckNotBeforeUtc is {} recheck && recheck > DateTime.UtcNow
                    ? "等待自动补查"
                    : "补查临时失败项";
            }
            if (p.Status == "running")
            {
                return string.IsNullOrEmpty(p.CurrentStage) || !p.CurrentStage.StartsWith("login:", StringComparison.Ordinal)
                    ? (string.IsNullOrEmpty(p.CurrentStage) || !p.CurrentStage.StartsWith("waiting:", StringComparison.Ordinal) ? "查询中" : "等待发送")
                    : OfficialLoginStates.Label(p.CurrentStage[6..]);
            }
            if (p.Status == "pausing")
            {
                return "正在暂停";
            }
            if (p.Status == "paused")
            {
                return "已暂停";
            }
            if (p.Status == "interrupted")
            {
                return "中断待核实";
            }
            // A block reason that is itself a known login state is labelled as that state; the
            // specific reasons below are reached only when it is not.
            if (p.Status == "blocked" && OfficialLoginStates.Values.Contains(p.BlockReason) && !string.IsNullOrEmpty(p.BlockReason))
            {
                return OfficialLoginStates.Label(p.BlockReason);
            }
            if (p.Status == "blocked")
            {
                if (p.BlockReason is "auth_expired" or "auth_required")
                {
                    return "需登录";
                }
                if (p.BlockReason is "http_412" or "service_412")
                {
                    return "官网未接受请求（412）";
                }
                if (p.BlockReason == "permission_denied")
                {
                    return "官网拒绝";
                }
                if (p.BlockReason == "rate_limited")
                {
                    // Without BlockUntilUtc there is no resume time, so the rate-limit block is
                    // labelled as needing a check rather than as a timed wait.
                    return p.BlockUntilUtc is null ? "频率受限待核对" : "等待官网指定时间";
                }
                // Any other block reason, including null, falls through to manual verification.
                return "人工待核实";
            }
            if (p.Status == "completed")
            {
                return "已结束";
            }
            if (p.Status == "cancelled")
            {
                return "已取消";
            }
            return "等待";
        }

        /// <summary>
        /// Formats elapsed time and speed, and returns empty when the snapshot has no elapsed time.
        /// additionalSeconds extends the stored elapsed time with live time, and the sum is clamped
        /// at zero.
        /// </summary>
        private static string QueryTimingText(OfficialQueryProgress p, double additionalSeconds = 0d)
        {
            if (p.ElapsedSeconds is null)
            {
                return "";
            }
            var seconds = Math.Max(0d, p.ElapsedSeconds.Value + additionalSeconds);
            var elapsed = TimeSpan.FromSeconds(seconds);
            // Hours appear only from one hour up, shown as total hours. So 3725 s gives 01:02:05,
            // 90000 s gives 25:00:00, and anything under an hour is mm:ss.
            var time = (elapsed.TotalHours >= 1 ? ((int)elapsed.TotalHours).ToString("00") + ":" : "") +
                elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
            // Speed is rescaled so that the query count implied by the stored rate is spread over
            // the longer live time. At 6 per minute over 600 s with 120 s added, this gives 6 ×
            // 600 / 720 = 5.0. With no rate, or zero seconds, a dash is shown.
            var speed = p.QueriesPerMinute is not null && seconds > 0
                ? (p.QueriesPerMinute.Value * p.ElapsedSeconds.Value / seconds)
                : (double?)null;
            return "耗时 " + time + " · " + (speed?.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) ?? "—") + " 件/分钟";
        }

        /// <summary>
        /// Ignores a null snapshot. Live seconds from _progressDisplayClock are added only while
        /// OfficialQueryJob.IsTimingActive accepts the status; otherwise the stored elapsed time is
        /// shown as is.
        /// </summary>
        private void RenderQueryTiming(OfficialQueryProgress? p)
        {
            if (p is null)
            {
                return;
            }
            // 仅当前运行期间推算 UI 显示；不得伪装成已保存的完成态统计。
            var timing = QueryTimingText(p, OfficialQueryJob.IsTimingActive(p.Status) ? _progressDisplayClock.Elapsed.TotalSeconds : 0d);
            // The completed/total counter, such as 3 / 40, is prefixed only while QueryIsActive
            // holds and Total is positive. Otherwise only the timing text is shown, and it may be
            // empty.
            _queueCount.Text = (QueryIsActive(p) && p.Total > 0 ? p.Completed.ToString() + " / " + p.Total.ToString() + (timing.Length > 0 ? " · " : "") : "") + timing;
            _queueCount.ToolTip = "本次任务累计运行时间，含请求间隔和自动重试等待；暂停、人工处理和离线时间不计。" +
                "速度按已结束的查询计算（含失败、信息不全及再次查询），不含缓存、策略跳过和结果未知的中断。" +
                "旧任务从升级后继续时开始统计。";
            // Only in-progress statuses rewrite the main status line; for any other status the
            // previous text stays. The current application number and its phase are appended when
            // a number is set.
            if (p.Status is "running" or "pausing" or "paused" or "cancelling")
            {
                _queueStatus.Text = TaskStatus(p) + (string.IsNullOrEmpty(p.CurrentApplicationNumber) ? "" : " · " + p.CurrentApplicationNumber + " · " + PhaseLabel(p.CurrentStage));
            }
        }
    }
}
