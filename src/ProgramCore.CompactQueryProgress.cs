/*
 * Turns a query job's progress snapshot into the window's compact status area, and decides whether
 * a new query may start while an earlier job is unfinished. RenderCompactQueryProgress maps one
 * OfficialQueryProgress onto the status text, tooltip, progress bar, icon and the pause, resume,
 * cancel, login and retry buttons. It then refreshes the task overview and, while the task list is
 * shown, the queue table. CanStartNewQueryAsync reads progress off the UI thread, asks the user
 * before replacing an active job, cancels it through the coordinator, and waits for the window's
 * _refreshing flag to clear. ShowFailureForSelection opens the task view for the selected patent.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Formats.Asn1;
using NetHttpClient = System.Net.Http.HttpClient;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace PatentRuntime
{
public static partial class ProgramCore
{
    public sealed partial class PatentWindow : Window
    {
        void RenderCompactQueryProgress(OfficialQueryProgress p)
        {
            // A null snapshot leaves every control as it was.
            if (p == null)
            {
                return;
            }
            RenderAccountProgress(p);
            // The display clock restarts on every rendered snapshot, whatever its status, so it
            // measures time since the latest progress arrived.
            _progressDisplayClock.Restart();
            // The setup guide opens once per job and reason. The stored "jobId:reason" key stops
            // repeated blocked snapshots of the same job from reopening it, but a new job blocked
            // for the same reason opens it again.
            if (p.Status == "blocked" &&
                p.BlockReason == "managed_browser_setup_required" &&
                _extensionSetupIncident != p.JobId + ":" + p.BlockReason)
            {
                _extensionSetupIncident = p.JobId + ":" + p.BlockReason;
                ShowExtensionSetupGuide(this, null);
            }
            // Skipped combines both counters: with SkippedCached 2 and SkippedOther 1, the text
            // shows 跳过 3.
            string status = TaskStatus(p) + " · " + p.Completed + "/" + p.Total + " · 成功 " + p.Succeeded
              + " · 失败 " + p.Failed + " · 跳过 " + (p.SkippedCached + p.SkippedOther);
            if (p.Unknown > 0) status += " · 人工待核实 " + p.Unknown;
            foreach (OfficialAccountProgress account in p.Accounts)
            {
                status += "\n" + account.Name + " · " + AccountPhaseLabel(account.Stage);
            }
            if (p.ElapsedSeconds.HasValue)
            {
                status += "\n" + QueryTimingText(p, 0);
            }
            if (!string.IsNullOrEmpty(p.CurrentApplicationNumber))
            {
                // The ledger title is preferred. It falls back to the application number when
                // there is no ledger, no matching record, or an empty title.
                PatentRecord currentRecord = _ledger == null ? null : Find(_ledger, p.CurrentApplicationNumber);
                status += "\n当前：" + (currentRecord == null || string.IsNullOrEmpty(currentRecord.Title)
                    ? p.CurrentApplicationNumber : currentRecord.Title) + " · " + PhaseLabel(p.CurrentStage);
            }
            else
            {
                status += "\n当前：— · 阶段：" + (p.Status == "blocked" ? "已暂停，等待处理" : "等待");
            }
            if (p.EstimatedRemainingSeconds.HasValue)
            {
                // The cast to long drops fractional seconds: 3725.9 seconds is shown as 01:02:05.
                status += " · 预计剩余 " + TimeSpan.FromSeconds((long)p.EstimatedRemainingSeconds.Value)
                  .ToString("hh\\:mm\\:ss") + "（" + p.DurationSampleCount + "个有效样本）";
            }
            if (p.Status == "blocked" && p.BlockUntilUtc.HasValue)
            {
                status += "\n官网等待至：" + p.BlockUntilUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
            // The tooltip carries the full multi-line status, followed by the block explanation
            // only when the job is blocked.
            _queueStatus.ToolTip = status + "\n" + (p.Status == "blocked" ? QueryBlockedText(p.BlockReason) : "");
            string summary = TaskStatus(p);
            // Line breaks are flattened so the block explanation fits the single-line label.
            string blockText = p.Status == "blocked" ? QueryBlockedText(p.BlockReason).Replace("\r", " ").Replace("\n", " ") : "";
            string accountProgress = AccountProgressText(p, DateTime.UtcNow);
            // When blocked, the label shows the block reason and per-account progress instead of
            // the summary, prefixed when the job is fees-only.
            _queueStatus.Text = p.Status == "blocked"
              ? (p.FeesOnly ? "快速费用 · " : "") + blockText + (accountProgress.Length == 0 ? "" : " · " + accountProgress)
              : summary + (string.IsNullOrEmpty(p.CurrentApplicationNumber) ? ""
                  : " · " + p.CurrentApplicationNumber + " · " + PhaseLabel(p.CurrentStage));
            // Maximum is at least 1 so a job with Total 0 still gives a valid range, and Value is
            // clamped so Completed never overshoots Total.
            _queueProgress.Maximum = Math.Max(1, p.Total);
            _queueProgress.Value = Math.Min(p.Completed, p.Total);
            RenderQueryTiming(p);
            _queueProgress.Visibility = QueryIsActive(p) && p.Total > 0
              ? Visibility.Visible : Visibility.Collapsed;
            _queueIcon.Content = UiIcon(p.Status == "blocked" ? "warning" : QueryIsActive(p) ? "clock" : "check", 16, null);
            _queueIcon.SetResourceReference(Control.ForegroundProperty,
              p.Status == "blocked" ? "Warning" : "Muted");
            _queueResults.Text = "成功 " + p.Succeeded + " · 失败 " + p.Failed + " · 待核实 " + p.Unknown
              + " · 跳过 " + (p.SkippedCached + p.SkippedOther);
            // Finished jobs overwrite the label set above with the final status and item count.
            if (p.Status == "completed" || p.Status == "cancelled")
            {
                _queueStatus.Text = TaskStatus(p) + " · 共 " + p.Total + " 件";
            }
            _pauseQueryButton.Visibility = (p.Status == "running" || p.Status == "pausing")
              ? Visibility.Visible : Visibility.Collapsed;
            // Pause stays visible while pausing but is disabled, so it cannot be requested a
            // second time.
            _pauseQueryButton.IsEnabled = p.Status == "running";
            _resumeQueryButton.Visibility = p.Status == "paused" || p.Status == "blocked"
              || p.Status == "interrupted" ? Visibility.Visible : Visibility.Collapsed;
            _resumeQueryButton.Content = QueryResumeLabel(p);
            _cancelQueryButton.Visibility = (p.Status == "running" || p.Status == "pausing"
              || p.Status == "paused" || p.Status == "blocked"
              || p.Status == "interrupted" || p.Status == "cancelling")
              ? Visibility.Visible : Visibility.Collapsed;
            // Cancel stays visible but disabled while cancelling, and its caption shows that
            // cancellation is under way.
            _cancelQueryButton.IsEnabled = p.Status != "cancelling";
            _cancelQueryButton.Content = p.Status == "cancelling" ? "正在取消…" : "取消任务";
            _configureLoginButton.Visibility = p.BlockReason == "login_not_configured"
                || p.BlockReason == "credentials_unreadable"
                || p.BlockReason == "login_disabled"
              ? Visibility.Visible : Visibility.Collapsed;
            _openLoginPageButton.Visibility = OfficialLoginStates.IsAuthentication(p.BlockReason)
                || p.BlockReason == "manual_verification" || p.BlockReason == "credentials_rejected"
                || p.BlockReason == "login_timeout" || p.BlockReason == "login_environment_rejected"
              ? Visibility.Visible : Visibility.Collapsed;
            OfficialQueryJob activeJob = _coordinator == null ? null : _coordinator.LatestJob;
            // Failed items only count when the coordinator's latest job is the one this snapshot
            // describes. A snapshot of another job ignores them.
            bool hasAuthenticationFailure = activeJob != null && activeJob.Id == p.JobId
              && activeJob.Items.Any(i => i.Status == "failed" &&
                OfficialLoginStates.CanRetryItem(i.ResultCode, i.AuthenticationTrigger));
            // Retry is offered only in the blocked state, either for retryable authentication
            // failures or for listed login-related block reasons.
            _retryAuthenticationButton.Visibility = p.Status == "blocked"
              && (hasAuthenticationFailure || OfficialLoginStates.IsAuthentication(p.BlockReason)
                  || (OfficialLoginStates.Values.Contains(p.BlockReason)
                      && new[] { "login_failed", "credentials_rejected", "manual_verification", "login_timeout",
                          "login_not_configured", "credentials_unreadable", "login_disabled" }.Contains(p.BlockReason)))
              ? Visibility.Visible
              : Visibility.Collapsed;
            UpdateCompactTaskAction();
            UpdateTaskOverview(p, status);
            CheckDiagnosticWarning();
            _failureLogButton.Visibility = (p.Failed > 0 || p.Unknown > 0 || p.Status == "blocked")
              ? Visibility.Visible : Visibility.Collapsed;
            // While diagnosing, the session hint is left for the diagnostic to fill.
            if (!_diagnosing)
            {
                _sessionHint.Text = p.Status == "blocked" ? QueryBlockedText(p.BlockReason)
                  : p.Status == "none" ? "未启动查询；打开窗口、筛选和查看详情不会请求官网。"
                  : p.Status == "paused" ? "未完成队列已保留，可继续剩余任务。" : "";
            }
            if (_showQueryTasks && _queueTable != null && _coordinator != null)
            {
                RenderQueueSnapshot(_coordinator.LatestJob);
                // Task details reload only when the completed count changes, not on every
                // snapshot; _lastQueueTextCompleted holds the last count loaded.
                if (p.Completed != _lastQueueTextCompleted)
                {
                    _lastQueueTextCompleted = p.Completed;
                    // The load is started without awaiting, so rendering does not wait for it.
                    LoadQueryTaskDetailsAsync();
                }
            }
            UpdateSmartQueryButton();
        }

        /// <summary>
        /// Returns false with no coordinator or unreadable progress, and true at once for none,
        /// completed or cancelled jobs. Any other status needs the user's consent and a finished
        /// cancellation first.
        /// </summary>
        async Task<bool> CanStartNewQueryAsync()
        {
            if (_coordinator == null)
            {
                return false;
            }
            OfficialQueryProgress current;
            try
            {
                // GetProgress runs on a pool thread to keep the UI responsive. Any exception is
                // reported and no task is created.
                current = await Task.Run(() => _coordinator.GetProgress());
            }
            catch
            {
                SetStatus("查询任务读取失败，未创建任务。", true);
                return false;
            }
            if (current.Status != "none" && current.Status != "completed" && current.Status != "cancelled")
            {
                FormDialog choice = NewDialog("替换当前查询任务？");
                // The dialog is owned by the task window when it is visible, so it appears above
                // it.
                if (_taskWindow != null && _taskWindow.IsVisible)
                {
                    choice.Owner = _taskWindow;
                }
                choice.SetSubmitText("取消旧任务并开始");
                choice.SetCancelText("保留原任务");
                choice.AddInfo("当前任务：" + TaskStatus(current) + "，已完成 " + current.Completed
                  + " / " + current.Total + " 件。"
                  + "\n将结束旧任务并开始本次选择的查询。已保存的官网结果、缴费记录和备注会保留；结果不明的请求仍保留待核实记录。");
                TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();
                // The modeless dialog reports through a callback, and the TaskCompletionSource
                // turns that into an awaitable answer. TrySetResult ignores any second callback.
                choice.ShowModeless(accepted => answer.TrySetResult(accepted));
                // Closing the window while the dialog is open also stops the start.
                if (!await answer.Task || _closed)
                {
                    return false;
                }
                SetStatus("正在结束旧任务，完成后自动开始本次查询…", false);
                try
                {
                    // The coordinator is given the old job's id and 150 seconds for the
                    // replacement cancel.
                    await _coordinator.CancelForReplacementAsync(current.JobId, TimeSpan.FromSeconds(150));
                    Stopwatch wait = Stopwatch.StartNew();
                    // After the cancel, this polls every 50 ms for up to 30 seconds for the
                    // window's refresh to finish. If it is still refreshing, the start is refused.
                    while (_refreshing && !_closed && wait.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        await Task.Delay(50);
                    }
                    if (_closed)
                    {
                        return false;
                    }
                    if (_refreshing)
                    {
                        SetStatus("旧任务界面仍在收尾，未启动新任务，请稍后重试。", true);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during cancellation or waiting returns false. The message is
                    // shown only if the window is still open.
                    if (!_closed)
                    {
                        SetStatus(ex.Message, true);
                    }
                    return false;
                }
            }
            return true;
        }
        void ShowFailureForSelection()
        {
            PatentRecord selected = SelectedRecord();
            if (selected == null) { SetStatus("请先选择一件专利。", false); return; }
            // The task view is opened with the diagnostics key built from the selected patent's
            // application number.
            ShowQueryTasks(2, null, _diagnostics.PatentKey(selected.ApplicationNumber));
        }
    }
}
}
