/*
 * Runs a multi-account official fee query job by starting one lane coordinator per account
 * session, letting every lane claim and query its own assigned pending items against shared
 * persisted state, then deciding the job's outcome once all lanes return. Every state change goes
 * through UpdateState with a callback that re-checks the freshly handed-in state, so decisions
 * based on an earlier Load are confirmed before anything is written. Lanes wait out per-item
 * retry, automatic recheck, background resume and rate-limit windows. Sessions that lose their
 * query path get up to two delayed recovery attempts. When nothing is left pending, failed items
 * eligible for recheck are requeued once and the lanes run again. Item, queue and diagnostic
 * events are recorded and published after each change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryCoordinator
        {
            /// <summary>
            /// Only the top coordinator should call this, since it builds the lane coordinators and
            /// stores them in lanes until the run ends. Lanes run inside Task.Run and are awaited
            /// together, so the outcome checks below see the state only after every lane has
            /// stopped.
            /// </summary>
            private async Task<OfficialQueryProgress> RunParallelAsync(string jobId)
            {
                OfficialQueryState state = stateStore.Load();
                var sessions = state.Job.AccountSessions ?? new List<OfficialAccountSession>();
                // A valid job has 2 to 5 sessions, as many as the snapshot's ParallelAccountCount,
                // with no account repeated. For example, three sessions with a snapshot count of 3
                // pass, but three sessions where two share an AccountId fail the Distinct check.
                if (sessions.Count < 2 || sessions.Count > 5 || sessions.Count != state.Job.SettingsSnapshot.ParallelAccountCount
                    || sessions.Select(s => s.AccountId).Distinct().Count() != sessions.Count)
                    throw new InvalidDataException("并行任务账号与原路数不一致，原任务已保留。");
                // Only enabled profiles whose Id matches a session are kept, so a shorter roster
                // means a session's account was disabled or removed.
                List<OfficialAccountProfile> roster = OfficialAccountProfile.List(state).Where(p => sessions.Any(s => s.AccountId == p.Id) && p.Enabled).ToList();
                if (roster.Count != sessions.Count)
                    throw new InvalidDataException("原并行账号已停用或移除，请恢复原账号后继续；原任务已保留。");
                OfficialAccountProfile.ValidateParallelGroup(roster);
                // Clears bridge timeout counters on every session. Block reason and recovery
                // counters are cleared only on sessions without a scheduled recovery time, so a
                // resumed job starts clean while a recovery that is still pending keeps its window
                // and attempt count.
                UpdateState(current => {
                    if (current.Job == null || current.Job.Id != jobId) throw new InvalidOperationException("并行任务已变化。");
                    foreach (OfficialAccountSession session in current.Job.AccountSessions) {
                        session.ConsecutiveBridgeTimeouts = 0;
                        if (!session.RecoveryNotBeforeUtc.HasValue) {
                            session.QueryBlockReason = "";
                            session.RecoveryAttempts = 0;
                            session.RecoveryItemNumber = "";
                        }
                    }
                }, recoverTime: false);
                // Each lane is built with this coordinator as its first constructor argument and
                // one session's AccountId, so lanes only ever claim items assigned to that
                // account.
                lanes = sessions.Select(s => new OfficialQueryCoordinator(this, s.AccountId)).ToArray();
                try {
                do {
                    // Task.WhenAll waits for every lane even if one throws, then rethrows, which
                    // skips the outcome checks and goes straight to the finally block.
                    await Task.WhenAll(lanes.Select(lane => Task.Run(() => lane.RunLaneAsync(jobId)))).ConfigureAwait(false);
                    OfficialQueryState result = stateStore.Load();
                    // The checks run in priority order: cancellation first, then a job already
                    // blocked by a lane, then pause, then leftover pending items. A cancel
                    // therefore wins even if the job was also blocked.
                    if (cancelRequested || result.Job.Status == "cancelling") return FinishJob(jobId, "cancelled", cancelPending: true);
                    if (result.Job.Status == "blocked") return OfficialQueryProgress.FromState(result, workerActive: true);
                    if (pauseRequested || result.Job.Status == "pausing" || result.Job.Status == "paused") return FinishJob(jobId, "paused", cancelPending: false);
                    // All lanes have returned yet items remain pending, which happens when lanes
                    // stopped on suspended sessions or exhausted recovery attempts, so the job is
                    // marked blocked rather than completed.
                    if (result.Job.Items.Any(i => i.Status == "pending")) {
                        // Takes the first session block reason that is neither empty nor
                        // browser_bridge_unavailable. If every session is clear or only shows
                        // browser_bridge_unavailable, that code is used as the job's block reason.
                        string reason = result.Job.AccountSessions.Select(s => s.QueryBlockReason).FirstOrDefault(code => !string.IsNullOrEmpty(code) && code != "browser_bridge_unavailable") ?? "browser_bridge_unavailable";
                        OfficialQueryState blocked = UpdateState(current => { current.Job.Status = "blocked"; current.Job.BlockReason = reason; current.Job.UpdatedAtUtc = DateTime.UtcNow; }, recoverTime: false);
                        RecordQueue(blocked.Job, "queue_blocked", reason, "running");
                        Publish(blocked); return OfficialQueryProgress.FromState(blocked, workerActive: true);
                    }
                } while (TryScheduleAutomaticRecheck(jobId));
                return FinishJob(jobId, "completed", cancelPending: false);
                } finally { foreach (OfficialQueryCoordinator lane in lanes) lane.running = false; lanes = null; }
            }

            /// <summary>
            /// Requeues failed items for one automatic recheck once the job is running with nothing
            /// pending or in flight. It returns true only when items were requeued, which drives
            /// the do-while in RunParallelAsync.
            /// </summary>
            private bool TryScheduleAutomaticRecheck(string jobId)
            {
                bool scheduled = false;
                OfficialQueryState state = UpdateState(current => {
                    OfficialQueryJob job = current.Job;
                    // A MaxServerRetries of zero or less disables the recheck, and
                    // AutomaticRecheckStarted limits it to once per job.
                    if (pauseRequested || cancelRequested || job == null || job.Id != jobId || job.Status != "running" || job.AutomaticRecheckStarted || job.SettingsSnapshot.MaxServerRetries <= 0) return;
                    if (job.Items.Any(i => i.Status == "pending" || i.Status == "in_flight")) return;
                    List<OfficialQueryItem> candidates = job.Items.Where(i => i.Status == "failed" && i.AutoRecheckEligible && !i.AutoRecheckUsed).ToList();
                    if (candidates.Count == 0) return;
                    job.AutomaticRecheckStarted = true;
                    // The window opens at the latest of the candidates' times: each item's own
                    // retry time, or 30 seconds after it finished, or 30 seconds from now if it
                    // has no finish time. For example, items with a retry time at T+60 and a
                    // finish at T give T+60.
                    job.AutomaticRecheckNotBeforeUtc = candidates.Max(i => i.RetryNotBeforeUtc ?? (i.FinishedAtUtc ?? DateTime.UtcNow).AddSeconds(30));
                    foreach (OfficialQueryItem item in candidates) {
                        // Marking AutoRecheckUsed and clearing AutoRecheckEligible keeps these
                        // items out of any later candidate list, and ExplicitTransientRetry flags
                        // them for the query.
                        item.Status = "pending"; item.ResultCode = ""; item.AutoRecheckUsed = true; item.AutoRecheckEligible = false; item.ExplicitTransientRetry = true;
                        item.FinishedAtUtc = null;
                    }
                    job.ParallelBatchClaimed = 0;
                    job.UpdatedAtUtc = DateTime.UtcNow;
                    scheduled = true;
                }, recoverTime: false);
                if (scheduled) { RecordQueue(state.Job, "queue_transition", "automatic_recheck", "running"); Publish(state); }
                return scheduled;
            }

            /// <summary>
            /// Decides whether a pending item should be dropped because the ledger changed after
            /// the job began, and if so marks it skipped. A return of true tells the lane to reload
            /// and move on.
            /// </summary>
            private bool ShouldSkipChangedItem(OfficialQueryJob job, OfficialQueryItem next)
            {
                var ledger = store.Load();
                // Ledger numbers are normalized before comparison, while the item's number is
                // compared as stored.
                PatentRecord current = ledger.Patents.FirstOrDefault(p => PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == next.ApplicationNumber);
                // A missing ledger entry gives removed_from_ledger. Otherwise the item is queried
                // (empty code) when the job is forced, the item has an authentication trigger, the
                // entry was never verified, or its last verification is at or before the job's
                // creation. For example, with a job created at T and the entry verified at T plus
                // ten minutes, the code is updated_elsewhere.
                string code = current == null ? "removed_from_ledger" : job.Force || !string.IsNullOrEmpty(next.AuthenticationTrigger) || !current.LastVerifiedAtUtc.HasValue || current.LastVerifiedAtUtc.Value <= job.CreatedAtUtc ? "" : "updated_elsewhere";
                if (code.Length == 0) return false;
                OfficialQueryState state = UpdateState(current_ => {
                    // The job and item are rechecked against fresh state, and the method returns
                    // quietly if another writer already moved the item out of pending.
                    if (current_.Job == null || current_.Job.Id != job.Id || current_.Job.Status != "running") return;
                    OfficialQueryItem item = current_.Job.Items.FirstOrDefault(value => value.ApplicationNumber == next.ApplicationNumber);
                    if (item == null || item.Status != "pending") return;
                    OfficialQueryItem target = FindPending(current_, job.Id, next.ApplicationNumber);
                    target.Status = code == "updated_elsewhere" ? "skipped_cached" : "skipped_policy";
                    target.ResultCode = code; target.FinishedAtUtc = DateTime.UtcNow;
                    current_.Job.UpdatedAtUtc = DateTime.UtcNow;
                }, recoverTime: false);
                // An item carrying this result code is logged as a policy decision, which excludes
                // the case where another writer set a different outcome. State is published and
                // true returned either way, so the lane reloads.
                OfficialQueryItem decidedItem = state.Job == null ? null : state.Job.Items.FirstOrDefault(i => i.ApplicationNumber == next.ApplicationNumber && i.ResultCode == code);
                if (decidedItem != null) RecordItem(state.Job, decidedItem, "policy_decision", current);
                Publish(state);
                return true;
            }

            /// <summary>
            /// Whole seconds elapsed since prior, or null when prior is missing, lies in the
            /// future, or is too far back for an int. Math.Round rounds halves to even, so 2.5
            /// seconds gives 2 and 3.5 gives 4.
            /// </summary>
            private static int? SecondsSince(DateTime? prior)
            {
                if (!prior.HasValue) return null;
                double seconds = (DateTime.UtcNow - prior.Value).TotalSeconds;
                if (seconds < 0 || seconds > int.MaxValue) return null;
                return (int)Math.Round(seconds);
            }

            /// <summary>
            /// Records the exception type with the current operation and stage when a request scope
            /// exists. Any failure while recording is swallowed, so diagnostics never replace the
            /// error being handled.
            /// </summary>
            private void RecordItemException(Exception error)
            {
                try {
                    if (requestScope != null)
                        requestScope.Diagnostic(new OfficialQueryDiagnosticEvent { EventName = "exception", Operation = diagnosticOperation, Stage = "request", Path = "", WorkflowPhase = currentStage, ExceptionType = error.GetType().Name, Outcome = "failure" });
                } catch { }
            }

            /// <summary>
            /// Flushes the query's request events into the request scope with result and write
            /// labels, then records one parse_result event summarizing the outcome.
            /// </summary>
            private void RecordDiagnostic(CnipaFeeQueryResult query, int? intervalSeconds, string outcome, string action, string stage)
            {
                // A request counts as sent if an HTTP status came back or any request event says
                // it was sent.
                bool requestSent = query != null && (query.HttpStatusCode.HasValue || (query.RequestEvents != null && query.RequestEvents.Any(e => e.RequestSent)));
                if (query != null && query.RequestEvents != null) {
                    // Events are labelled ok, partial or failed from the query result, and saved,
                    // partial, failed or preserved from the action. They are then cleared so a
                    // later call does not record them again.
                    foreach (OfficialQueryDiagnosticEvent requestEvent in query.RequestEvents)
                        requestScope.Record(requestEvent,
                            query.Success && !query.FeeMappingFailed ? (query.FeeDataPartial ? "partial" : "ok") : "failed",
                            action == "saved" ? (query.FeeDataPartial ? "partial" : "saved") : action == "failed_to_save" ? "failed" : "preserved");
                    query.RequestEvents.Clear();
                }
                diagnostics.TryRecord(new OfficialQueryDiagnosticEvent {
                    EventName = "parse_result",
                    AccountId = requestScope == null ? "" : requestScope.AccountId,
                    Operation = diagnosticOperation,
                    JobId = requestScope == null ? "" : requestScope.JobId,
                    PatentKey = requestScope == null ? "" : requestScope.Key,
                    Path = "",
                    Stage = stage,
                    RawState = query != null && !string.IsNullOrEmpty(query.LoginRecoveryState) ? query.LoginRecoveryState
                        : query != null && !string.IsNullOrEmpty(query.BrowserState) ? query.BrowserState
                        : query != null && query.CacheOnly ? "cache_hit"
                        : outcome == "success" ? "query_complete" : "query_failed",
                    FailureKind = outcome == "failure" ? (query != null && query.Success && query.PartialInformation ? "partial_information" : QueryFailureCode(query)) : "",
                    RequestSent = requestSent,
                    TransportUncertain = (query != null && query.AmbiguousRequest) || (requestScope != null && requestScope.UnknownTransport),
                    CacheUsed = query != null && query.CacheOnly,
                    HttpStatus = query != null && query.HttpStatusCode.HasValue ? query.HttpStatusCode.Value : 0,
                    ServiceCode = query?.ServiceCode,
                    RetryAfterSeconds = query?.RetryAfterSeconds,
                    ResponseType = query == null ? "unknown" : query.ResponseType,
                    AuthenticationPresent = query?.AuthenticationPresent,
                    AuthenticationRefreshed = query?.AuthenticationRefreshed,
                    TokenMatchesPage = query?.TokenMatchesPage,
                    DynamicParameterPresent = query?.DynamicParameterPresent,
                    DynamicHeaderPresent = query?.DynamicHeaderPresent,
                    IntervalSeconds = intervalSeconds,
                    Outcome = outcome,
                    Action = action
                });
            }

            /// <summary>
            /// Moves an in_flight item to its final status and, when blocked, marks the job blocked
            /// and may extend the shared rate limit. FindInFlight throws if the item is no longer
            /// in flight, which keeps the item from being completed twice.
            /// </summary>
            private ProgramCore.OfficialQueryProgress CompleteItem(
                string jobId,
                string applicationNumber,
                string itemStatus,
                string resultCode,
                bool blocked,
                DateTime? blockUntil)
            {
                var state = UpdateState(current => {
                    OfficialQueryItem item = FindInFlight(current, jobId, applicationNumber);
                    // Only succeeded, failed, and unknown with partial_information add to
                    // MeasuredQueries. Other outcomes are not counted.
                    if (itemStatus == "succeeded" || itemStatus == "failed"
                        || (itemStatus == "unknown" && resultCode == "partial_information"))
                        current.Job.MeasuredQueries++;
                    item.Status = itemStatus;
                    item.ResultCode = resultCode;
                    item.Stage = requestScope == null || string.IsNullOrEmpty(requestScope.QueryStage) ? currentStage : requestScope.QueryStage;
                    if (requestScope != null && OfficialLoginStates.IsAuthentication(requestScope.AuthTrigger))
                        item.AuthenticationTrigger = requestScope.AuthTrigger;
                    item.FinishedAtUtc = DateTime.UtcNow;
                    current.LastRequestFinishedAtUtc = item.FinishedAtUtc;
                    current.Job.UpdatedAtUtc = DateTime.UtcNow;
                    if (blocked) {
                        // The first block reason is kept, except that a rate_limited block always
                        // replaces it along with its BlockUntilUtc.
                        if (current.Job.Status != "blocked" || resultCode == "rate_limited") {
                            current.Job.Status = "blocked";
                            current.Job.BlockReason = resultCode;
                            current.Job.BlockUntilUtc = blockUntil;
                        }
                        if (resultCode == "rate_limited" && blockUntil.HasValue) {
                            // The shared rate limit only moves later. For example, an existing
                            // limit at T+60 is kept when a new block ends at T+30.
                            if (!current.RateLimitUntilUtc.HasValue || blockUntil.Value > current.RateLimitUntilUtc.Value) {
                                current.RateLimitUntilUtc = blockUntil;
                                current.RateLimitReason = "server_retry_after";
                            }
                        }
                    }
                }, recoverTime: false);
                // On a coordinator with a parent, a block also stops that coordinator's own loop.
                if (blocked && parent != null) pauseRequested = true;
                OfficialQueryItem completed = state.Job.Items.FirstOrDefault(i => i.ApplicationNumber == applicationNumber);
                if (completed != null) RecordItem(state.Job, completed, "item_finished");
                if (blocked) RecordQueue(state.Job, "queue_blocked", resultCode, "running");
                Publish(state);
                return OfficialQueryProgress.FromState(state, workerActive: true);
            }
            /// <summary>
            /// Moves the job to its final status for this run and records the transition with the
            /// status it had before. When cancelPending is true, the status argument only selects
            /// the queue reason, because CancelPending sets cancelled itself.
            /// </summary>
            private ProgramCore.OfficialQueryProgress FinishJob(
                string jobId,
                string status,
                bool cancelPending)
            {
                string previousStatus = null;
                var state = UpdateState(current => {
                    if (current.Job == null || current.Job.Id != jobId)
                        throw new InvalidOperationException("查询任务状态已变化。");
                    previousStatus = current.Job.Status;
                    if (cancelPending)
                        CancelPending(current.Job); else current.Job.Status = status;
                    current.Job.UpdatedAtUtc = DateTime.UtcNow;
                }, recoverTime: false);
                RecordQueue(state.Job, "queue_transition", status == "completed" ? "no_pending_items" : (status == "paused" ? "run_paused" : "run_cancelled"), previousStatus);
                Publish(state);
                return OfficialQueryProgress.FromState(state, workerActive: true);
            }
            /// <summary>
            /// Only pending items become cancelled. Items still in flight keep their status.
            /// </summary>
            private static void CancelPending(OfficialQueryJob job)
            {
                foreach (OfficialQueryItem item in job.Items.Where(value => value.Status == "pending")) {
                    item.Status = "cancelled";
                    item.ResultCode = "cancelled";
                    item.FinishedAtUtc = DateTime.UtcNow;
                }
                job.Status = "cancelled";
            }
            /// <summary>
            /// Returns the named item only while the job is neither blocked nor cancelled and the
            /// item is still pending. Otherwise it throws, so callers never overwrite an item
            /// another writer has already decided.
            /// </summary>
            private static OfficialQueryItem FindPending(
                OfficialQueryState state,
                string jobId,
                string applicationNumber)
            {
                if (state.Job == null || state.Job.Id != jobId || state.Job.Status == "blocked" || state.Job.Status == "cancelled") throw new InvalidOperationException("查询任务已变化。");
                OfficialQueryItem item = state.Job.Items.FirstOrDefault(value => value.ApplicationNumber == applicationNumber);
                if (item == null || item.Status != "pending") throw new InvalidOperationException("查询项目已变化。");
                return item;
            }
            /// <summary>
            /// Like FindPending, but requires the item to be in flight and places no condition on
            /// the job status, so a blocked or pausing job can still record results for requests
            /// already sent.
            /// </summary>
            private static OfficialQueryItem FindInFlight(
                OfficialQueryState state,
                string jobId,
                string applicationNumber)
            {
                if (state.Job == null || state.Job.Id != jobId) throw new InvalidOperationException("查询任务已变化。");
                OfficialQueryItem item = state.Job.Items.FirstOrDefault(value => value.ApplicationNumber == applicationNumber);
                if (item == null || item.Status != "in_flight") throw new InvalidOperationException("查询项目已变化。");
                return item;
            }
            /// <summary>
            /// Only completed and cancelled count as terminal, so paused and blocked jobs can still
            /// be resumed.
            /// </summary>
            private static bool IsTerminal(string status) { return status == "completed" || status == "cancelled"; }
        }
    }
}
