/*
 * Runs the official-query queue so that only one run is active at a time across all windows. A run
 * is guarded by an in-process running flag and by an exclusive lock on the worker lock file. Every
 * run goes through BeginRun, then the work, then EndRun. BeginRun resets the per-run diagnostic
 * fields, and EndRun combines them with the stored job to pick a final decision code. Pause,
 * cancel and enqueue change the persisted state through UpdateState, then cancel the in-flight
 * request on this coordinator and its child lanes. Diagnostic recording swallows its own errors,
 * so logging never changes how a run ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryCoordinator
        {
            /// <summary>
            /// Adapts a parameterless test to the overload that receives the diagnostics logger,
            /// and ignores the logger argument.
            /// </summary>
            public Task RunExclusiveLoginTestAsync(Func<Task> test)
            {
                return RunExclusiveLoginTestAsync(delegate(OfficialQueryDiagnostics logs)
                {
                    return test();
                });
            }

            /// <summary>
            /// Runs the test under the same worker lock as a queue run, so it cannot overlap a
            /// query in this window or another one. Because the operation is "login_test", the
            /// queue diagnostics leave out job details.
            /// </summary>
            public async Task RunExclusiveLoginTestAsync(Func<OfficialQueryDiagnostics, Task> test)
            {
                // BeginRun sits outside the try block: if it throws, no lock is held and EndRun
                // must not run.
                FileStream worker = BeginRun("login_test");
                try
                {
                    await test(diagnostics).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    RecordRunException(exception);
                    throw;
                }
                finally
                {
                    EndRun(worker);
                }
            }

            public Task<OfficialQueryProgress> ResumeAsync()
            {
                return ResumeAsync(false);
            }

            public async Task<OfficialQueryProgress> EnqueueAsync(IEnumerable<string> numbers)
            {
                // Input is normalized before deduplication, so two spellings that normalize to the
                // same number become one entry.
                string[] added = numbers.Select(PatentStore.NormalizeApplicationNumber).Distinct().ToArray();
                bool appended = false;
                List<Tuple<OfficialQueryItem, PatentRecord>> decisions = new List<Tuple<OfficialQueryItem, PatentRecord>>();
                // The state update runs on the thread pool because UpdateState and store.Load
                // touch disk. The delegate fills the captured appended flag and decisions list.
                OfficialQueryState state = await Task.Run(() => UpdateState(delegate(OfficialQueryState value)
                {
                    // Only a live job can be extended. With no job, or a terminal one, appended
                    // stays false and the call falls through to starting a new job.
                    if (value.Job == null || IsTerminal(value.Job.Status)) return;
                    PatentLedger ledger = store.Load();
                    foreach (string number in added)
                    {
                        // Numbers already in the job are skipped, and so are numbers with no
                        // matching ledger record.
                        if (value.Job.Items.Any(existing => existing.ApplicationNumber == number)) continue;
                        PatentRecord patent = ledger.Patents.FirstOrDefault(candidate => PatentStore.NormalizeApplicationNumber(candidate.ApplicationNumber) == number);
                        if (patent == null) continue;
                        OfficialQueryItem item = OfficialQueryPolicy.MakeItem(patent, DateTime.Today, ledger.Settings, value.Job.SettingsSnapshot, false, false);
                        value.Job.Items.Add(item);
                        decisions.Add(Tuple.Create(item, patent));
                    }
                    // appended becomes true even when nothing new was added. If every number is
                    // already queued or unknown, the call extends the job by nothing and does not
                    // start a new one.
                    value.Job.UpdatedAtUtc = DateTime.UtcNow;
                    appended = true;
                }, false)).ConfigureAwait(false);
                // With no live job, starts a new All-mode job for the same normalized numbers.
                if (!appended) return await StartAsync(OfficialQueryMode.All, added, false, false).ConfigureAwait(false);
                // Diagnostics are written after UpdateState returns, so the state write is not
                // held up by logging.
                RecordQueue(state.Job, "queue_transition", "items_appended", state.Job.Status, "enqueue");
                foreach (Tuple<OfficialQueryItem, PatentRecord> decision in decisions)
                {
                    RecordItem(state.Job, decision.Item1, "policy_decision", decision.Item2, "enqueue");
                }
                Publish(state);
                return OfficialQueryProgress.FromState(state, true);
            }

            public async Task<OfficialQueryProgress> ResumeAsync(bool acknowledgeBlock)
            {
                FileStream workerLock = BeginRun("resume", acknowledgeBlock);
                try
                {
                    OfficialQueryState state = await Task.Run(() => PrepareResume(acknowledgeBlock)).ConfigureAwait(false);
                    // The session event records the recovery intent of the first pending item. It
                    // is "verify_only" for an authentication-retry-only item and "automatic"
                    // otherwise. With no pending items it defaults to "verify_only".
                    diagnostics.TryRecord(new OfficialQueryDiagnosticEvent
                    {
                        JobId = state.Job.Id, RequestId = Guid.NewGuid().ToString("N"), Stage = "session", Path = "",
                        RawState = "queue_continued", LoginPhase = "resume",
                        RecoveryIntent = state.Job.Items.Where(item => item.Status == "pending").Select(item => item.AuthenticationRetryOnly ? "verify_only" : "automatic").FirstOrDefault() ?? "verify_only",
                        Outcome = "info"
                    });
                    Publish(state);
                    // The whole loop runs while the worker lock is held. The finally block
                    // releases the lock only after the loop ends or throws.
                    return await RunLoopAsync(state.Job.Id).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    RecordRunException(exception);
                    throw;
                }
                finally
                {
                    EndRun(workerLock);
                }
            }

            public void Pause()
            {
                PauseCore("pause");
            }

            /// <summary>
            /// pauseRequested is set before the state write, so RecordRunException classifies a
            /// later cancellation as a pause even if the job was not "running". Only a running job
            /// moves to "pausing". For any other status the state is unchanged, but the checkpoint
            /// is still recorded.
            /// </summary>
            private void PauseCore(string operation)
            {
                pauseRequested = true;
                string previousStatus = null;
                OfficialQueryState state = UpdateState(delegate(OfficialQueryState value)
                {
                    previousStatus = value.Job == null ? "" : value.Job.Status;
                    if (value.Job == null || value.Job.Status != "running") return;
                    value.Job.Status = "pausing";
                    value.Job.UpdatedAtUtc = DateTime.UtcNow;
                }, false);
                RecordControlRequest(state.Job, previousStatus, operation, "pause_requested");
            }

            public void PauseForClose()
            {
                // ownerClosed is set under gate, so any later BeginRun refuses to start. If this
                // coordinator does not hold the worker lock, nothing else happens. Otherwise the
                // run is paused, and the in-flight request is cancelled even if PauseCore throws.
                lock (gate)
                {
                    ownerClosed = true;
                    if (!ownsWorker) return;
                    try
                    {
                        PauseCore("close");
                    }
                    finally
                    {
                        CancelActiveRequest();
                    }
                }
            }

            public async Task<bool> WaitForIdleAsync(TimeSpan timeout)
            {
                // A negative timeout is rejected up front. With a zero timeout, the method returns
                // true only if the run is already idle.
                if (timeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException("timeout");
                Task wait;
                // idle is read under gate because BeginRun replaces it. A waiter that captured the
                // old source before a new run started sees it as already completed.
                lock (gate) { wait = idle.Task; }
                if (wait.IsCompleted) return true;
                return await Task.WhenAny(wait, Task.Delay(timeout)).ConfigureAwait(false) == wait;
            }

            public void Cancel()
            {
                Cancel(null);
            }

            private void Cancel(string expectedJobId)
            {
                // The file-lock probe runs before the state update. If any window holds the
                // worker, the job becomes "cancelling" for that worker to finish. Otherwise the
                // pending items are cancelled directly.
                bool active = IsWorkerActive();
                string previousStatus = null;
                OfficialQueryState state = UpdateState(delegate(OfficialQueryState value)
                {
                    previousStatus = value.Job == null ? "" : value.Job.Status;
                    // Throwing inside the update aborts the whole cancel when the current job is
                    // not the expected one, so a different job is never cancelled.
                    if (expectedJobId != null && (value.Job == null || value.Job.Id != expectedJobId)) throw new InvalidOperationException("任务已变化，请重新选择要开始的查询。");
                    if (value.Job == null || IsTerminal(value.Job.Status)) return;
                    if (active) value.Job.Status = "cancelling";
                    else CancelPending(value.Job);
                    value.Job.UpdatedAtUtc = DateTime.UtcNow;
                }, false);
                // cancelRequested is set after the state write. RecordRunException checks it first
                // when labelling an OperationCanceledException.
                cancelRequested = true;
                CancelActiveRequest();
                RecordControlRequest(state.Job, previousStatus, "cancel", "cancel_requested");
                Publish(state);
            }

            /// <summary>
            /// Cancels the named job, then polls the persisted state every 200 ms until no worker
            /// holds the lock and the job is terminal. For example, a 5-second timeout allows about
            /// 25 polls. It throws if the job is replaced while waiting or the timeout passes
            /// first.
            /// </summary>
            public async Task CancelForReplacementAsync(string expectedJobId, TimeSpan timeout)
            {
                if (string.IsNullOrEmpty(expectedJobId)) throw new ArgumentException("缺少原任务身份。");
                await Task.Run(delegate { Cancel(expectedJobId); }).ConfigureAwait(false);
                System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
                while (true)
                {
                    OfficialQueryState state = await Task.Run(() => stateStore.Load()).ConfigureAwait(false);
                    if (state.Job == null || state.Job.Id != expectedJobId) throw new InvalidOperationException("任务已变化，未覆盖其他查询。");
                    if (!IsWorkerActive() && IsTerminal(state.Job.Status)) return;
                    if (elapsed.Elapsed >= timeout) throw new InvalidOperationException("旧任务仍在结束当前请求，未启动新任务；请稍后重试。");
                    await Task.Delay(200).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// Exclusivity has two levels: the running flag inside this process, then an exclusive
            /// file lock across processes. The optional arguments are used only in diagnostic
            /// events.
            /// </summary>
            private FileStream BeginRun(string operation, bool? acknowledgeBlock = default(bool?), OfficialQueryMode? mode = default(OfficialQueryMode?), bool? force = default(bool?))
            {
                lock (gate)
                {
                    if (ownerClosed) throw new InvalidOperationException("面板已关闭，未启动新的查询。");
                    if (running)
                    {
                        RecordRejectedRun(operation, "local_worker_busy", null, acknowledgeBlock, mode, force);
                        throw new InvalidOperationException("官网查询任务已在运行。");
                    }
                    running = true;
                    // A fresh, uncompleted idle source makes WaitForIdleAsync wait for this run.
                    idle = new TaskCompletionSource<bool>();
                    pauseRequested = false;
                    cancelRequested = false;
                }
                FileStream workerLock;
                try
                {
                    Directory.CreateDirectory(store.DataDirectory);
                    // FileShare.None makes the open fail with IOException while another window
                    // holds the file. The outer catch maps that to "worker_busy".
                    workerLock = new FileStream(workerLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    try
                    {
                        lock (gate)
                        {
                            // ownerClosed is checked again because the window may close while the
                            // file is being opened. PauseForClose would then have seen ownsWorker
                            // as false and skipped the pause.
                            if (ownerClosed)
                            {
                                throw new InvalidOperationException("面板已关闭，未启动新的查询。");
                            }
                            ownsWorker = true;
                        }
                        // The scheduler reload and these field resets happen once per run. EndRun
                        // and RecordRunException read the fields back.
                        httpScheduler.Reload();
                        diagnosticOperation = operation;
                        diagnosticAcknowledgeBlock = acknowledgeBlock;
                        diagnosticAttemptedCount = 0;
                        diagnosticRunFailed = false;
                        diagnosticInterruptionDecision = "";
                        try
                        {
                            diagnostics.BeginRun();
                            OfficialQueryJob job = SafeReadDiagnosticJob();
                            OfficialQueryDiagnosticEvent start = QueueEvent(
                                operation == "start" || operation == "login_test" ? null : job,
                                "run_started", "eligible");
                            start.PreviousJobStatus = job == null || operation == "login_test" ? "" : job.Status;
                            if (mode.HasValue) start.QueryMode = mode.Value.ToString();
                            if (force.HasValue) start.Force = force.Value;
                            diagnostics.TryRecord(start);
                        }
                        catch { }
                    }
                    catch
                    {
                        // Releases the file lock before rethrowing. The outer catch blocks then
                        // clear running and complete idle.
                        lock (gate)
                        {
                            ownsWorker = false;
                            workerLock.Dispose();
                        }
                        throw;
                    }
                }
                catch (IOException exception)
                {
                    RecordRejectedRun(operation, "worker_busy", exception, acknowledgeBlock, mode, force);
                    lock (gate)
                    {
                        ownsWorker = false;
                        running = false;
                        idle.TrySetResult(true);
                    }
                    throw new InvalidOperationException("另一窗口正在执行官网查询任务，请在该窗口查看进度。");
                }
                catch (Exception exception)
                {
                    RecordRejectedRun(operation, "worker_start_failed", exception, acknowledgeBlock, mode, force);
                    lock (gate)
                    {
                        ownsWorker = false;
                        running = false;
                        idle.TrySetResult(true);
                    }
                    throw;
                }
                return workerLock;
            }

            /// <summary>
            /// The final decision is chosen in this order: a recorded interruption, then a failure,
            /// then login-test completion, then the stored job status, then whether any item was
            /// attempted. For example, a paused cancellation yields "run_paused" whatever the
            /// stored status says.
            /// </summary>
            private void EndRun(FileStream workerLock)
            {
                try
                {
                    OfficialQueryJob job = diagnosticOperation == "login_test"
                        ? null : SafeReadDiagnosticJob();
                    string decision = !string.IsNullOrEmpty(diagnosticInterruptionDecision) ? diagnosticInterruptionDecision :
                        diagnosticRunFailed ? "run_failed" :
                        diagnosticOperation == "login_test" ? "run_completed" :
                        job == null ? "state_unavailable" :
                        job.Status == "blocked" ? "run_blocked" :
                        job.Status == "paused" || job.Status == "pausing" ? "run_paused" :
                        job.Status == "cancelled" || job.Status == "cancelling" ? "run_cancelled" :
                        diagnosticAttemptedCount == 0 ? "no_items_attempted" : "run_completed";
                    RecordQueue(job, "run_finished", decision);
                }
                catch { }
                // ownsWorker, the lock release and running change together under gate. Completing
                // idle wakes any WaitForIdleAsync callers, and the request flags are cleared for
                // the next run.
                lock (gate)
                {
                    ownsWorker = false;
                    if (workerLock != null) workerLock.Dispose();
                    running = false;
                    idle.TrySetResult(true);
                    pauseRequested = false;
                    cancelRequested = false;
                }
            }

            /// <summary>
            /// Builds a queue event from the run-level fields and adds job counts only when a job
            /// is given. The outcome is "failure" only for "run_failed".
            /// </summary>
            private OfficialQueryDiagnosticEvent QueueEvent(OfficialQueryJob job,
                string eventName, string decision)
            {
                OfficialQueryDiagnosticEvent item = new OfficialQueryDiagnosticEvent
                {
                    EventName = eventName, Operation = diagnosticOperation,
                    AcknowledgeBlock = diagnosticAcknowledgeBlock,
                    AttemptedCount = diagnosticAttemptedCount,
                    DecisionCode = decision, Stage = "queue", Path = "",
                    Outcome = decision == "run_failed" ? "failure" : "info"
                };
                if (job == null) return item;
                item.JobId = job.Id; item.JobStatus = job.Status;
                item.QueryMode = job.Mode.ToString(); item.Force = job.Force;
                item.TotalCount = job.Items.Count;
                item.PendingCount = job.Items.Count(value => value.Status == "pending");
                // All four skipped_ statuses are counted together.
                item.SkippedCount = job.Items.Count(value => value.Status == "skipped_cached" || value.Status == "skipped_policy" || value.Status == "skipped_review" || value.Status == "skipped_unsupported");
                item.FailedCount = job.Items.Count(value => value.Status == "failed");
                item.SucceededCount = job.Items.Count(value => value.Status == "succeeded");
                item.UnknownCount = job.Items.Count(value => value.Status == "unknown");
                return item;
            }

            private OfficialQueryJob SafeReadDiagnosticJob()
            {
                // A load error becomes null, which EndRun reports as "state_unavailable".
                try { return stateStore.Load().Job; } catch { return null; }
            }

            private void RecordQueue(OfficialQueryJob job, string eventName, string decision,
                string previousStatus = null, string operation = null)
            {
                try
                {
                    OfficialQueryDiagnosticEvent item = QueueEvent(job, eventName, decision);
                    // PreviousJobStatus is always overwritten, with null when the caller omits it.
                    // A non-null operation replaces the run's operation, as with "enqueue" or
                    // "cancel".
                    item.PreviousJobStatus = previousStatus;
                    if (operation != null) item.Operation = operation;
                    diagnostics.TryRecord(item);
                }
                catch { }
            }

            private void RecordRejectedRun(string operation, string decision, Exception error,
                bool? acknowledgeBlock, OfficialQueryMode? mode, bool? force)
            {
                try
                {
                    // A rejected run gets its own fresh RunId and an attempted count of zero.
                    diagnostics.TryRecord(new OfficialQueryDiagnosticEvent
                    {
                        RunId = Guid.NewGuid().ToString("N"), EventName = "run_rejected", Operation = operation,
                        DecisionCode = decision, Stage = "queue", Path = "",
                        AcknowledgeBlock = acknowledgeBlock, QueryMode = mode.HasValue ? mode.Value.ToString() : "",
                        Force = force, AttemptedCount = 0, Outcome = "failure",
                        ExceptionType = error == null ? "" : error.GetType().Name
                    });
                }
                catch { }
            }

            private void RecordControlRequest(OfficialQueryJob job,
                string previousStatus, string operation, string decision)
            {
                // During a login test, job details and previous status are dropped, so the
                // checkpoint is not tied to a queue job.
                bool login = diagnosticOperation == "login_test";
                RecordQueue(login ? null : job, "checkpoint", decision,
                    login ? null : previousStatus, operation);
            }

            private void RecordRunException(Exception error)
            {
                // OperationCanceledException counts as an interruption, not a failure. An explicit
                // cancel wins first; then a pause request or OfficialPauseBeforeRequestException
                // gives "run_paused"; anything else gives "run_cancelled". The stored decision
                // takes precedence in EndRun.
                bool interruption = error is OperationCanceledException;
                diagnosticRunFailed = !interruption;
                diagnosticInterruptionDecision = interruption
                    ? (cancelRequested ? "run_cancelled" :
                       pauseRequested || error is OfficialPauseBeforeRequestException ? "run_paused" : "run_cancelled")
                    : "";
                try
                {
                    OfficialQueryDiagnosticEvent item = QueueEvent(
                        diagnosticOperation == "login_test" ? null : SafeReadDiagnosticJob(),
                        "exception", interruption ? diagnosticInterruptionDecision : "operation_rejected");
                    item.ExceptionType = error.GetType().Name;
                    item.Outcome = interruption ? "info" : "failure";
                    diagnostics.TryRecord(item);
                }
                catch { }
            }

            private void RecordItem(OfficialQueryJob job, OfficialQueryItem item, string eventName, PatentRecord patent = null, string operation = null)
            {
                try
                {
                    // The decision code is the item's ResultCode, or "eligible" when that is
                    // empty. The account falls back to the job's account.
                    OfficialQueryDiagnosticEvent log = QueueEvent(job, eventName, string.IsNullOrEmpty(item.ResultCode) ? "eligible" : item.ResultCode);
                    if (operation != null) log.Operation = operation;
                    log.PatentKey = diagnostics.PatentKey(item.ApplicationNumber);
                    log.AccountId = string.IsNullOrEmpty(item.AccountId) ? job.AccountId : item.AccountId;
                    log.ItemStatus = item.Status;
                    log.CacheUsed = item.Status == "skipped_cached";
                    log.WorkflowPhase = item.Stage;
                    // Any skipped_ status is logged as "skipped", "failed" and "unknown" as
                    // "failure", and everything else as "info".
                    log.Outcome = item.Status.StartsWith("skipped_", StringComparison.Ordinal) ? "skipped" : (item.Status == "failed" || item.Status == "unknown" ? "failure" : "info");
                    if (patent != null)
                    {
                        log.LastFailureCode = patent.LastQueryError;
                        log.LastFailureAtUtc = patent.LastQueryErrorAtUtc;
                        log.LastVerifiedAtUtc = patent.LastVerifiedAtUtc;
                        log.BasicVerifiedAtUtc = patent.BasicInfoVerifiedAtUtc;
                        if (item.ResultCode == "recent_failure" && patent.LastQueryErrorAtUtc.HasValue)
                            log.PolicyUntilUtc = patent.LastQueryErrorAtUtc.Value.AddMinutes(job.SettingsSnapshot.TransientFailurePauseMinutes);
                    }
                    diagnostics.TryRecord(log);
                }
                catch { }
            }

            private static TaskCompletionSource<bool> CompletedIdle()
            {
                // Returns an already-completed source, so waiting for idle succeeds at once when
                // no run has started.
                TaskCompletionSource<bool> source = new TaskCompletionSource<bool>();
                source.SetResult(true);
                return source;
            }

            private void CancelActiveRequest()
            {
                // Child lanes are cancelled first, recursively. The field is copied to a local so
                // the loop uses one array throughout.
                OfficialQueryCoordinator[] childLanes = lanes;
                if (childLanes != null)
                {
                    foreach (OfficialQueryCoordinator lane in childLanes) lane.CancelActiveRequest();
                }
                CancellationTokenSource source;
                // The token source is read under gate, but Cancel is called outside it.
                // ObjectDisposedException is ignored for a source that has already been disposed.
                lock (gate) { source = activeRequest; }
                if (source == null) return;
                try { source.Cancel(); }
                catch (ObjectDisposedException) { }
            }

            private bool IsWorkerActive()
            {
                // A missing lock file means no worker. Otherwise an exclusive open is tried:
                // success means nobody holds the lock, and IOException or access denial means
                // someone does, including this process's own run.
                if (!File.Exists(workerLockPath)) return false;
                try
                {
                    using (new FileStream(workerLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false;
                }
                catch (IOException) { return true; }
                catch (UnauthorizedAccessException) { return true; }
            }

            private OfficialQueryState CreateJob(OfficialQueryMode mode, string[] applicationNumbers, bool force)
            {
                // Passes false for the last flag of CreateJobCore.
                return CreateJobCore(mode, applicationNumbers, force, false);
            }
        }
    }
}
