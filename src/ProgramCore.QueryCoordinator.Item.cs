/*
 * Queries one in-flight item of the job and settles it. The request context is rebuilt from the
 * stored item; its stage, stop, session and stage-saved callbacks are the item's ItemQueryContext,
 * so every write lands on the stored item through UpdateState. At most one transient retry runs
 * per request stage after a timed wait (RetryWaitContext). The result then takes one of four
 * exits: a pause puts the item back to pending; a bridge timeout is kept as unknown; an
 * interruption is kept as unknown and stops further dispatch; a normal completion writes the fees
 * or a failure record, schedules the item's retries (FailedQueryHandler) and completes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryCoordinator
        {
            /// <summary>
            /// The item must be in flight in the stored job. The request's cancellation source is
            /// published as activeRequest under gate and withdrawn when the item is settled.
            /// </summary>
            private async Task QueryOneAsync(string jobId, string applicationNumber, OfficialQuerySettings settings)
            {
                var context = new ItemQueryContext { Coordinator = this, jobId = jobId, applicationNumber = applicationNumber, settings = settings };
                var cancellation = new CancellationTokenSource();
                lock (gate)
                {
                    activeRequest = cancellation;
                    if (pauseRequested || cancelRequested) cancellation.Cancel();
                }
                try
                {
                    OfficialQueryJob job = stateStore.Load().Job;
                    OfficialQueryItem item = job.Items.First(context.MatchesApplicationNumber);
                    // A forced job, or an item requeued for its automatic recheck, queries even
                    // when the ledger looks fresh.
                    bool force = job.Force || item.ExplicitTransientRetry;
                    requestScope = new OfficialRequestContext(jobId, applicationNumber, force, httpScheduler, diagnostics,
                        context.SetCurrentStage, context.IsStopRequested);
                    requestScope.ForceMetadata = job.Force;
                    requestScope.AccountSwitchUsed = item.AccountSwitchUsed;
                    foreach (string id in item.AttemptedAccountIds ?? new List<string>())
                        if (OfficialAccountProfile.ValidId(id)) requestScope.AttemptedAccountIds.Add(id);
                    requestScope.CompletedStages = new List<string>(item.CompletedStages ?? new List<string>());
                    requestScope.AuthTrigger = item.AuthenticationTrigger ?? "";
                    // The foreground uses the job's browser session, a lane its account's.
                    requestScope.BrowserSession = parent == null ? job.BrowserSession
                        : job.AccountSessions.First(context.LaneSessionMatch ?? (context.LaneSessionMatch = context.IsLaneSession)).Session;
                    requestScope.RecheckAuthenticationOnly = item.AuthenticationRetryOnly;
                    requestScope.ExplicitLoginRetry = !item.AuthenticationRetryOnly && !string.IsNullOrEmpty(item.AuthenticationTrigger);
                    // A login attempt records its trigger on the item, so an interrupted login is
                    // retried as one; a verified login clears the item's recheck flags.
                    requestScope.AuthenticationAttemptStarted = context.RequestAuthTriggerUpdate;
                    requestScope.AuthenticationVerified = context.RequestStageUpdate;
                    requestScope.SessionSaved = context.AssignBrowserSessionToJob;
                    requestScope.StageSaved = context.RecordCompletedStage;
                    settings.RequestContext = requestScope;
                    int? secondsSinceFinished = SecondsSince(stateStore.Load().LastRequestFinishedAtUtc);
                    CnipaFeeQueryResult query = null;
                    string errorCode = "";
                    // Stages retried in earlier runs of this item count, so the one-retry-per-stage
                    // rule holds across runs.
                    var failure = new FailedQueryHandler
                    {
                        Context = context,
                        retriedStages = new HashSet<string>(item.TransientRetriedStages ?? new List<string>(), StringComparer.Ordinal)
                    };
                    while (string.IsNullOrEmpty(errorCode))
                    {
                        try
                        {
                            var router = new OfficialAccountRouter(stateStore);
                            try
                            {
                                router.Bind(requestScope, settings,
                                    parent == null ? (stateStore.Load().Job.AccountId ?? "legacy") : laneAccountId,
                                    parent == null);
                            }
                            catch (InvalidDataException)
                            {
                                // An unusable account configuration is a failure of its own, and
                                // nothing is sent.
                                query = new CnipaFeeQueryResult
                                {
                                    ApplicationNumber = applicationNumber,
                                    LoginRecoveryState = "account_configuration_invalid",
                                    FailureKind = CnipaQueryFailureKind.NetworkError
                                };
                                break;
                            }
                            query = null;
                            query = await queryAsync(applicationNumber, settings.Copy(), cancellation.Token).ConfigureAwait(false);
                            if (query == null) errorCode = "network_error";
                        }
                        catch (OperationCanceledException error)
                        {
                            RecordItemException(error);
                            errorCode = "interrupted_unknown";
                            break;
                        }
                        catch (Exception error)
                        {
                            RecordItemException(error);
                            errorCode = "network_error";
                            break;
                        }
                        string retryStage = new[] { "basic", "search", "fee" }.Contains(requestScope.QueryStage)
                            ? requestScope.QueryStage : "request";
                        // A timeout is never sent again; other transient results are retried once
                        // per stage, only with a known transport and no pause or cancel pending.
                        if (IsRequestTimeout(query) || !CanRetryTransient(query) || requestScope.UnknownTransport
                            || item.AutoRecheckUsed || settings.MaxServerRetries <= 0
                            || failure.retriedStages.Contains(retryStage)
                            || pauseRequested || cancelRequested)
                            break;
                        failure.retriedStages.Add(retryStage);
                        requestScope.TransientRetryReason = query.Success ? "missing_information"
                            : query.HttpStatusCode == 404 ? "http_404"
                            : query.FailureKind == CnipaQueryFailureKind.ServerUnavailable ? "server_5xx"
                            : query.BrowserState == "request_timeout" ? "timeout" : "network_error";
                        RecordDiagnostic(query, secondsSinceFinished, "failure", "retry_once", "http");
                        DateTime finished = DateTime.UtcNow;
                        // The larger of 5 seconds and the request gap, plus any Retry-After.
                        var wait = new RetryWaitContext
                        {
                            FailureHandler = failure,
                            finished = finished,
                            retryAt = finished.AddSeconds(Math.Max(5, settings.EffectiveRequestGapSeconds) + (query.RetryAfterSeconds ?? 0))
                        };
                        UpdateState(wait.ApplyTransientRetryState, false);
                        await WaitWithControlAsync(wait.retryAt).ConfigureAwait(false);
                        if (pauseRequested || cancelRequested)
                        {
                            query = new CnipaFeeQueryResult { ApplicationNumber = applicationNumber, DeferredForPause = true };
                            break;
                        }
                        secondsSinceFinished = SecondsSince(finished);
                    }
                    failure.query = query;
                    if (query != null && query.DeferredForPause)
                    {
                        // Nothing was sent for this attempt: the item goes back to pending and a
                        // running job to pausing.
                        OfficialQueryState paused = UpdateState(context.MarkItemPending, false);
                        pauseRequested = true;
                        Publish(paused);
                    }
                    else if (query != null && query.AmbiguousRequest
                        && !pauseRequested && !cancelRequested
                        && (query.LoginRecoveryState == "query_bridge_timeout"
                            || (query.LoginRecoveryState == "bridge_failed"
                                && requestScope.UnknownTransport
                                && new[] { "basic", "search", "fee" }.Contains(requestScope.QueryStage))))
                    {
                        // The request may have reached the site: the item is kept as unknown with
                        // the bridge state, and the queue goes on.
                        CompleteItem(jobId, applicationNumber, "unknown", query.LoginRecoveryState, false, null);
                        RecordDiagnostic(query, secondsSinceFinished, "failure", "preserved", "request");
                    }
                    else if (errorCode == "interrupted_unknown" ||
                        (query != null && (query.AmbiguousRequest || query.FailureKind == CnipaQueryFailureKind.Cancelled)))
                    {
                        if (parent != null && !pauseRequested && !cancelRequested
                            && errorCode != "interrupted_unknown"
                            && query != null
                            && query.AmbiguousRequest
                            && query.FailureKind != CnipaQueryFailureKind.Cancelled
                            && IsAccountLocalFailure(query.LoginRecoveryState))
                        {
                            // A lane keeps its account quarantined with the login state and the
                            // item as unknown, without stopping the other lanes.
                            UpdateState(failure.ApplyLoginRecoveryBlock, false);
                            CompleteItem(jobId, applicationNumber, "unknown", query.LoginRecoveryState, false, null);
                            RecordDiagnostic(query, secondsSinceFinished, "failure", "preserved", "request");
                        }
                        else
                        {
                            CompleteItem(jobId, applicationNumber, "unknown", "interrupted_unknown", false, null);
                            RecordDiagnostic(query, secondsSinceFinished, "failure", "cancelled", "request");
                            // No further request is dispatched after an unknown boundary.
                            pauseRequested = true;
                        }
                    }
                    else
                    {
                        bool applied = false;
                        if (query != null && query.Success)
                        {
                            // A reply for another number than the one asked is not written.
                            if (!string.Equals(PatentStore.NormalizeApplicationNumber(query.ApplicationNumber), applicationNumber, StringComparison.Ordinal))
                            {
                                errorCode = "schema_changed";
                            }
                            else
                            {
                                try
                                {
                                    if (query.CacheOnly)
                                        applied = true;
                                    else
                                    {
                                        var synchronization = OfficialFeeSync.Apply(store, query);
                                        applied = synchronization.Applied;
                                        // Only a complete mapping marks the fee stage done.
                                        if (applied && synchronization.Mapping.Complete)
                                            requestScope.SavedStage("fee");
                                        requestScope.Diagnostic(new OfficialQueryDiagnosticEvent
                                        {
                                            EventName = "parse_result",
                                            Stage = "fee",
                                            Outcome = synchronization.Mapping.Complete ? "success" : "failure",
                                            FailureKind = synchronization.Mapping.Complete ? "" : "missing_information",
                                            DecisionCode = query.HasAllFourSections
                                                ? synchronization.Mapping.Issues.Count > 0 ? "fee_rows_invalid" : "fee_sections_complete"
                                                : "fee_sections_missing",
                                            MappingIssueCount = synchronization.Mapping.Issues.Count,
                                            MissingSectionCount = (query.HasPaidSection ? 0 : 1)
                                                + (query.HasPayableSection ? 0 : 1)
                                                + (query.HasPenaltySection ? 0 : 1)
                                                + (query.HasReceiptNoticeSection && query.HasReceiptNoticeList ? 0 : 1),
                                            WriteResult = synchronization.Applied
                                                ? synchronization.Mapping.Complete ? "saved" : "partial" : "preserved",
                                            ParseResult = synchronization.Mapping.Complete ? "ok" : "partial"
                                        });
                                        query.FeeDataPartial = !synchronization.Mapping.Complete;
                                        query.FeeMappingFailed = !synchronization.Applied;
                                        if (synchronization.Applied && !synchronization.Mapping.Complete)
                                            query.PartialInformation = true;
                                    }
                                    if (!applied) errorCode = "schema_changed";
                                }
                                catch
                                {
                                    // A failed ledger write leaves the outcome unknown and stops
                                    // the queue.
                                    CompleteItem(jobId, applicationNumber, "unknown", "ledger_write_unknown", false, null);
                                    RecordDiagnostic(query, secondsSinceFinished, "failure", "failed_to_save", "sync");
                                    pauseRequested = true;
                                    return;
                                }
                            }
                        }
                        else if (errorCode.Length == 0)
                            errorCode = QueryFailureCode(query);

                        if (!applied)
                        {
                            try { store.RecordQueryFailure(applicationNumber, errorCode); }
                            catch
                            {
                                CompleteItem(jobId, applicationNumber, "unknown", "ledger_write_unknown", false, null);
                                RecordDiagnostic(query, secondsSinceFinished, "failure", "failed_to_save", "sync");
                                pauseRequested = true;
                                return;
                            }
                        }

                        bool blocks = !applied && IsBlockingFailure(query, errorCode, settings);
                        // A lane isolates its account instead of stopping the whole queue.
                        bool suspendAccount = parent != null && !applied && ShouldIsolateAccountFailure(errorCode, blocks);
                        bool blocked = blocks && !suspendAccount;
                        DateTime? blockedUntil = null;
                        // HTTP 429 with Retry-After holds every later request until it ends.
                        if (blocked && errorCode == "rate_limited"
                            && query != null && query.RetryAfterSeconds.HasValue
                            && query.RetryAfterSeconds.Value > 0)
                            blockedUntil = DateTime.UtcNow.AddSeconds(query.RetryAfterSeconds.Value);
                        // An exhausted account pool blocks the queue until its wait ends.
                        if (requestScope.AccountBlockedUntilUtc.HasValue)
                        {
                            blocked = true;
                            errorCode = "account_pool_limited";
                            blockedUntil = requestScope.AccountBlockedUntilUtc;
                        }
                        failure.errorCode = errorCode;
                        failure.applied = applied;
                        failure.blocked = blocked;
                        failure.suspendAccount = suspendAccount;
                        // The retry times are written while the item is still in flight.
                        UpdateState(failure.ScheduleRetries, false);
                        CompleteItem(jobId, applicationNumber, applied
                            ? query.PartialInformation ? "unknown" : (query.CacheOnly && !query.DataApplied) ? "skipped_cached" : "succeeded"
                            : "failed", applied ? (query.PartialInformation ? "partial_information" : "ok") : errorCode, blocked, blockedUntil);
                        string outcome = applied ? "saved" : !blocked ? "none"
                            : errorCode == "rate_limited" && blockedUntil.HasValue ? "retry_after"
                            : errorCode == "auth_expired" || errorCode == "auth_required" ? "reauth_required"
                            : "stopped";
                        string failureKind = applied ? "sync"
                            : errorCode == "schema_changed" ? "parse"
                            : errorCode == "auth_expired" || errorCode == "auth_required" ? "auth" : "http";
                        RecordDiagnostic(query, secondsSinceFinished, applied && !query.PartialInformation ? "success" : "failure",
                            outcome, failureKind);
                        if (requestScope.LoginVerified && applied && !pauseRequested && !cancelRequested
                            && stateStore.Load().Job.Items.Any(i => i.Status == "pending"))
                            requestScope.LoginEvent("queue_continued", "continue");
                    }
                }
                finally
                {
                    lock (gate)
                    {
                        if (ReferenceEquals(activeRequest, cancellation)) activeRequest = null;
                    }
                    cancellation.Dispose();
                }
            }

            /// <summary>
            /// One lane's run: it claims pending items open to its account one at a time, queries
            /// them and counts bridge timeouts on its session. A suspended session waits for its
            /// scheduled recovery, at most twice. The lane returns on normal stops so
            /// RunParallelAsync can judge the combined result.
            /// </summary>
            private async Task RunLaneAsync(string jobId)
            {
                var lane = new LaneFilterScope { Coordinator = this, jobId = jobId };
                try
                {
                    while (!pauseRequested && !cancelRequested)
                    {
                        OfficialQueryState state = stateStore.Load();
                        if (state.Job == null || state.Job.Id != jobId) throw new InvalidOperationException("并行任务已变化。");
                        if (state.Job.Status != "running") return;
                        OfficialAccountSession session = state.Job.AccountSessions.First(lane.LaneSessionFilter ?? (lane.LaneSessionFilter = lane.SessionIsLaneAccount));
                        var claim = new ClaimScope { Lane = lane };
                        if (!string.IsNullOrEmpty(session.QueryBlockReason))
                        {
                            // A session blocked without a schedule, or after two recoveries, ends
                            // the lane and leaves its items for the job-level decision.
                            if (!session.RecoveryNotBeforeUtc.HasValue || session.RecoveryAttempts >= 2) return;
                            await WaitWithControlAsync(session.RecoveryNotBeforeUtc.Value).ConfigureAwait(false);
                            var recovery = new LaneRecoveryScope { ClaimContext = claim };
                            OfficialQueryState afterRecovery = UpdateState(recovery.RecoverBlockedItem, false);
                            if (recovery.recovered)
                            {
                                RecordQueue(afterRecovery.Job, "queue_transition", "account_recovery_retry", "running");
                                Publish(afterRecovery);
                            }
                            continue;
                        }
                        OfficialQueryItem next = state.Job.Items.FirstOrDefault(lane.PendingItemFilter ?? (lane.PendingItemFilter = lane.ItemIsPendingForLane));
                        if (next == null) return;
                        if (ShouldSkipChangedItem(state.Job, next)) continue;
                        DateTime delayUntil = NextAllowedAtUtc(state) ?? DateTime.MinValue;
                        if (next.RetryNotBeforeUtc.HasValue && next.RetryNotBeforeUtc.Value > delayUntil) delayUntil = next.RetryNotBeforeUtc.Value;
                        if (DateTime.UtcNow < delayUntil)
                        {
                            await WaitWithControlAsync(delayUntil).ConfigureAwait(false);
                            continue;
                        }
                        claim.next = next;
                        OfficialQueryState afterClaim = UpdateState(claim.ClaimNextItem, false);
                        // Another lane took the item, or the batch gate is closed: poll again.
                        if (claim.claimedNumber == null)
                        {
                            await Task.Delay(100).ConfigureAwait(false);
                            continue;
                        }
                        Interlocked.Increment(ref parent.diagnosticAttemptedCount);
                        RecordItem(afterClaim.Job, afterClaim.Job.Items.First(claim.MatchesClaimedNumber), "item_started");
                        Publish(afterClaim);
                        await QueryOneAsync(jobId, claim.claimedNumber, afterClaim.Job.SettingsSnapshot.Copy()).ConfigureAwait(false);
                        OfficialQueryState afterRequest = UpdateState(claim.TrackBridgeTimeouts, false);
                        if (claim.suspended)
                        {
                            requestScope.Diagnostic(new OfficialQueryDiagnosticEvent { EventName = "checkpoint", Stage = "session", RawState = "browser_bridge_unavailable", DecisionCode = "browser_bridge_unavailable", Outcome = "failure", WriteResult = "preserved" });
                            Publish(afterRequest);
                            return;
                        }
                    }
                }
                catch { pauseRequested = true; throw; }
            }
        }
    }
}
