/*
 * Runs one queued application through the official fee query. It rebuilds a request context from
 * the stored job, binds an account, awaits the query, and allows at most one transient retry per
 * request stage after a timed wait. The result then takes exactly one of four exits. A pause
 * returns running items to pending and tries to keep the browser session. Ambiguous requests are
 * kept as unknown. Interruptions are marked unknown and halt further dispatch. A normal completion
 * writes fees or a failure record and decides whether the queue blocks. State is shared through
 * stateStore, store and the pauseRequested and cancelRequested flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime {
public static partial class ProgramCore {
public sealed partial class OfficialQueryCoordinator {
    /// <summary>
    /// The application number must match an item in the stored job, or First throws. The run's
    /// cancellation source is published as activeRequest under gate, and the finally block always
    /// withdraws and disposes it.
    /// </summary>
    public async Task RunItemAsync(string applicationNumber, string jobId, OfficialQuerySettings settings)
    {
        var cancellation = new CancellationTokenSource();
        lock (gate)
        {
            activeRequest = cancellation;
            // Preserves pause/cancel actions arriving while the worker lane is starting.
            if (pauseRequested || cancelRequested) cancellation.Cancel();
        }
        try
        {
            var job = stateStore.Load().Job;
            var item = job.Items.First(i => i.ApplicationNumber == applicationNumber);
            // force is true when the whole job was forced or when this item was explicitly queued
            // for a transient retry.
            bool force = job.Force || item.ExplicitTransientRetry;
            // The last argument is a live check of the two flags, so the context sees pause or
            // cancel requests made after it is built.
            requestScope = new OfficialRequestContext(jobId, applicationNumber,
                force, httpScheduler, diagnostics, AuthenticationRequired,
                () => pauseRequested || cancelRequested);
            requestScope.ForceMetadata = job.Force;
            requestScope.AccountSwitchUsed = item.AccountSwitchUsed;
            // A null list behaves as empty, and only ids that pass ValidId are carried into the
            // context.
            foreach (var id in item.AttemptedAccountIds ?? new List<string>())
                if (OfficialAccountProfile.ValidId(id)) requestScope.AttemptedAccountIds.Add(id);
            // Only resume request-level stages recorded by the durable ledger.
            requestScope.CompletedStages = new List<string>(item.CompletedStages ?? new List<string>());
            requestScope.AuthTrigger = item.AuthenticationTrigger ?? "";
            // In the foreground (parent is null) the job-wide session is used. A lane takes its
            // account's session, or the one for legacy when laneAccountId is null, and First
            // throws if that account has no entry.
            requestScope.BrowserSession = parent == null ? job.BrowserSession : job.AccountSessions.First(profile => profile.AccountId == (laneAccountId ?? "legacy")).Session;
            requestScope.RecheckAuthenticationOnly = item.AuthenticationRetryOnly;
            // A login retry is explicit only when a trigger is recorded and the item is not a
            // recheck-only retry, so this flag and RecheckAuthenticationOnly are never both true.
            requestScope.ExplicitLoginRetry = !item.AuthenticationRetryOnly && !string.IsNullOrEmpty(item.AuthenticationTrigger);
            requestScope.AuthenticationAttemptStarted = () => stateStore.RecordAccountAction(OfficialAccountAction.LoginAttempt("queue", "start"));
            requestScope.AuthenticationVerified = () => stateStore.RecordAccountAction(OfficialAccountAction.LoginVerified("queue", "verify"));
            // Sessions are saved to the same place they were read from: the job-wide session in
            // the foreground, the lane account's session otherwise.
            requestScope.SessionSaved = session =>
            {
                if (parent == null)
                    stateStore.UpdateBrowserSession(session);
                else
                    stateStore.SaveAccountSession(laneAccountId ?? "legacy", session);
            };
            requestScope.StageSaved = stage => stateStore.RecordCompletedStage(stage);
            settings.RequestContext = requestScope;
            // This is the idle gap before the first attempt. It is reset after each retry wait, so
            // every diagnostic reports the gap before its own attempt.
            int? secondsSinceFinished = SecondsSince(stateStore.Load().LastRequestFinishedAtUtc);
            CnipaFeeQueryResult query = null;
            string errorCode = "";
            // Stages retried in earlier runs of this item are preloaded, so the
            // one-retry-per-stage rule holds across runs.
            var retriedStages = new HashSet<string>(
                item.TransientRetriedStages ?? new List<string>(),
                StringComparer.Ordinal);
            // The loop test only stops on an error code. Results that may not be retried, and the
            // pause or configuration cases, leave through break.
            while (string.IsNullOrEmpty(errorCode))
            {
                try
                {
                    // A new router binds the account on every attempt, including the retry.
                    var securityRouter = new OfficialAccountRouter(stateStore);
                    try
                    {
                        // The foreground binds the job's account id, or legacy, with the last flag
                        // true. A lane binds its own laneAccountId with the flag false.
                        securityRouter.Bind(requestScope, settings,
                                parent == null ? (stateStore.Load().Job.AccountId ?? "legacy") : laneAccountId,
                                parent == null);
                    }
                    catch (InvalidDataException)
                    {
                        // An invalid account configuration becomes a synthetic network-error
                        // result with its own recovery state, and the query is never sent.
                        query = new CnipaFeeQueryResult
                        {
                            ApplicationNumber = applicationNumber,
                            LoginRecoveryState = "account_configuration_invalid",
                            FailureKind = CnipaQueryFailureKind.NetworkError
                        };
                        break;
                    }
                    query = null;
                    // The token comes from the source registered as activeRequest, so cancelling
                    // that source interrupts this await.
                    query = await queryAsync(applicationNumber, settings.Copy(), cancellation.Token)
                        .ConfigureAwait(false);
                    // A null result without an exception is treated as a network error, which also
                    // ends the loop.
                    if (query == null) errorCode = "network_error";
                }
                catch (OperationCanceledException error)
                {
                    // Cancellation maps to interrupted_unknown, which later routes the item to the
                    // interrupted branch and sets pauseRequested.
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
                // A timeout produces a failed report containing no rows; never auto-resubmit it.
                // Every parser ends at one of these four explicit terminal request stages.
                string currentStage = new[] { "basic", "search", "fee" }.Contains(requestScope.QueryStage)
                    ? requestScope.QueryStage : "request";
                // A retry happens only when every gate passes. The result must not be a timeout
                // and must pass CanRetryTransient, transport must be known, no automatic recheck
                // may have been used, and retries must be enabled. The stage must also be
                // unretried, with no pause or cancel pending. For example, a first 5xx in search
                // retries; a second 5xx in search breaks.
                if (IsRequestTimeout(query) || !CanRetryTransient(query) || requestScope.UnknownTransport
                    || item.AutoRecheckUsed || settings.MaxServerRetries <= 0
                    || retriedStages.Contains(currentStage)
                    || pauseRequested || cancelRequested)
                    break;
                // The stage is marked before waiting, so a repeat failure in the same stage always
                // exits.
                retriedStages.Add(currentStage);
                requestScope.ServerRetry = 1;
                requestScope.ServerRetryStage = currentStage;
                // Exactly one item-level reason: 404/network/5xx are mutually exclusive by classification.
                requestScope.TransientRetryReason = query.Success ? "missing_information"
                    : query.HttpStatusCode == 404 ? "http_404"
                    : query.FailureKind == CnipaQueryFailureKind.ServerUnavailable ? "server_5xx"
                    : query.BrowserState == "request_timeout" ? "timeout" : "network_error";
                RecordDiagnostic(query, secondsSinceFinished, "failure", "retry_once", "http");
                DateTime finished = DateTime.UtcNow;
                // The delay is the larger of 5 seconds and the request gap, plus any Retry-After
                // value. With a gap of 3 and Retry-After of 10, this gives 5 + 10 = 15 seconds
                // from now.
                DateTime retryAt = finished.AddSeconds(Math.Max(5, settings.EffectiveRequestGapSeconds)
                    + (query.RetryAfterSeconds ?? 0));
                // During the wait the request is shown as not in progress, and the retry time is
                // stored in state.
                UpdateState(state => { state.RequestInProgress = false; state.RetryAfterUtc = retryAt; }, false);
                await WaitWithControlAsync(retryAt).ConfigureAwait(false);
                // A pause or cancel that arrives during the wait becomes a pause-deferred result
                // instead of a second attempt.
                if (pauseRequested || cancelRequested)
                {
                    query = new CnipaFeeQueryResult { DeferredForPause = true };
                    break;
                }
                // The next attempt's gap is measured from when the failed attempt finished.
                secondsSinceFinished = SecondsSince(finished);
            }
            if (query != null && query.DeferredForPause)
            {
                // Pause branch: running items go back to pending and retry times are cleared, all
                // inside a single state update.
                var paused = UpdateState(state =>
                {
                    state.RequestInProgress = false;
                    state.Job.Status = "paused";
                    string activeId = state.Job.Items.FirstOrDefault(i => i.Status == "running")?.ApplicationNumber;
                    foreach (var entry in state.Job.Items)
                    {
                        if (entry.Status == "running")
                        {
                            entry.Status = "pending";
                            // Reverting undoes this run's execution count, floored at zero. The
                            // item also restarts with no account bound and no attempted accounts.
                            entry.AutoExecutionCount =
                                Math.Max(0, (entry.AutoExecutionCount ?? 0) - 1);
                            entry.AccountSwitchUsed = false;
                            entry.AccountId = "";
                            entry.AttemptedAccountIds?.Clear();
                        }
                        // Retry times are cleared on every item, not just the running one.
                        entry.RetryAfterUtc = null;
                    }
                    // Restore only the renewed foreground bundle if this item already owns one.
                    BrowserSessionGuard d = null;
                    try
                    {
                        // The foreground tries to hold the job-wide session. A lane tries only
                        // when a running item exists.
                        if (parent == null)
                            d = BrowserSessionGuard.TryEnter(state.Job.BrowserSession, out _);
                        else if (!string.IsNullOrEmpty(activeId))
                        {
                            // With no job account id, lanes stays null. Otherwise the first lane
                            // listing this application is used, falling back to this application
                            // alone.
                            var lanes = state.Job.AccountId == null ? null
                                : state.Job.AccountLanes.Values.FirstOrDefault(
                                    lane => lane.Contains(applicationNumber))?.ToArray()
                                    ?? new[] { applicationNumber };
                            d = BrowserSessionGuard.TryEnterIsolatedAccount(
                                state.Job, lanes, activeId ?? "legacy", out _);
                        }
                        else
                            d = parent == null ? BrowserSessionGuard.TryEnter(state.Job.BrowserSession, out _) : null;
                        // PausedSessionPreserved reports whether a guard was obtained; an
                        // InvalidOperationException sets it back to false.
                        query.PausedSessionPreserved = d != null;
                        // The foreground item has no job/ledger claim; stale leftovers are cleared under the job lock.
                        CnipaFeeExtractor.ClearSingleJobBrowserTransport(d != null
                            ? new OfficialBrowserSession(state.Job.BrowserSession) : null);
                    }
                    catch (InvalidOperationException)
                    {
                        query.PausedSessionPreserved = false;
                    }
                    finally
                    {
                        // The guard is released on every path, after the transport has been
                        // cleared.
                        d?.Dispose();
                    }
                }, false);
                // The flag is set after the state write, so later checks in this coordinator see
                // the pause.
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
                // A bridge timeout, or a failed bridge with unknown transport inside a named
                // stage, is stored as unknown with its recovery state, and pauseRequested is left
                // unset.
                CompleteItem(jobId, applicationNumber, "unknown", query.LoginRecoveryState, false);
                RecordDiagnostic(query, secondsSinceFinished, "failure", "preserved", "request");
            }
            else if (errorCode == "interrupted_unknown" ||
                (query != null && (query.AmbiguousRequest || query.FailureKind == CnipaQueryFailureKind.Cancelled)))
            {
                // In a lane, an ambiguous result that was not cancelled and whose recovery state
                // is account-local is kept as unknown without pausing. Every other case here marks
                // the item interrupted and pauses.
                if (parent != null && !pauseRequested && !cancelRequested
                    && errorCode != "interrupted_unknown"
                    && query != null
                    && query.AmbiguousRequest
                    && query.FailureKind != CnipaQueryFailureKind.Cancelled
                    && IsAccountLocalFailure(query.LoginRecoveryState))
                {
                    // Another account's confirmed account-local failure owns the active item.
                    // Keep the account quarantined and the active request durable; do not
                    // converge this unaffected request into a user-visible interruption.
                    UpdateState(state => state.RequestInProgress = false, false);
                    CompleteItem(jobId, applicationNumber, "unknown", query.LoginRecoveryState, false);
                    RecordDiagnostic(query, secondsSinceFinished, "failure", "preserved", "request");
                }
                else
                {
                    CompleteItem(jobId, applicationNumber, "unknown", "interrupted_unknown", false);
                    RecordDiagnostic(query, secondsSinceFinished, "failure", "cancelled", "request");
                    pauseRequested = true; // Prevent dispatching another CNIPA request after an unknown boundary.
                }
            }
            else
            {
                // applied becomes true only for a written result or a cache-only one.
                bool applied = false;
                if (query != null && query.Success)
                {
                    // The normalized returned number must equal the requested one exactly. A
                    // mismatch counts as schema_changed and nothing is written.
                    if (!string.Equals(PatentStore.NormalizeApplicationNumber(query.ApplicationNumber),
                        applicationNumber, StringComparison.Ordinal))
                    {
                        errorCode = "schema_changed";
                    }
                    else
                    {
                        try
                        {
                            // Cache-only results count as applied without any write.
                            if (query.CacheOnly)
                                applied = true;
                            else
                            {
                                var synchronization = OfficialFeeSync.Apply(store, query);
                                applied = synchronization.Applied;
                                // The fee stage is recorded as completed only for a complete
                                // mapping, so a partial write is never marked done.
                                if (applied && synchronization.Mapping.Complete)
                                    requestScope.SavedStage("fee");
                                // The missing-section count adds one for each absent section, and
                                // the receipt notice counts as present only when both its section
                                // and its list exist. For example, with payable missing and a
                                // receipt section but no list, the count is 2.
                                requestScope.Diagnostic(new OfficialQueryDiagnosticEvent
                                {
                                    EventName = "parse_result",
                                    Stage = "fee",
                                    Outcome = synchronization.Mapping.Complete ? "success" : "failure",
                                    FailureKind = synchronization.Mapping.Complete ? "" : "missing_information",
                                    DecisionCode = query.HasAllFourSections
                                        ? synchronization.Mapping.Issues.Count > 0
                                          ? "fee_rows_invalid" : "fee_sections_complete"
                                        : "fee_sections_missing",
                                    MappingIssueCount = synchronization.Mapping.Issues.Count,
                                    MissingSectionCount = (query.HasPaidSection ? 0 : 1)
                                        + (query.HasPayableSection ? 0 : 1)
                                        + (query.HasPenaltySection ? 0 : 1)
                                        + (query.HasReceiptNoticeSection
                                           && query.HasReceiptNoticeList ? 0 : 1),
                                    WriteResult = synchronization.Applied
                                        ? synchronization.Mapping.Complete ? "saved" : "partial" : "preserved",
                                    ParseResult = synchronization.Mapping.Complete ? "ok" : "partial"
                                });
                                // A complete mapping clears both flags. An applied but incomplete
                                // mapping also sets PartialInformation, which later marks the item
                                // unknown instead of succeeded.
                                query.FeeDataPartial = !synchronization.Mapping.Complete;
                                query.FeeMappingFailed = !synchronization.Applied;
                                if (synchronization.Applied && !synchronization.Mapping.Complete)
                                    query.PartialInformation = true;
                            }
                            if (!applied) errorCode = "schema_changed";
                        }
                        catch
                        {
                            // Any exception during the write records ledger_write_unknown, pauses,
                            // and returns before the failure record and block logic; the finally
                            // block still runs.
                            CompleteItem(jobId, applicationNumber, "unknown", "ledger_write_unknown", false);
                            RecordDiagnostic(query, secondsSinceFinished, "failure", "failed_to_save", "sync");
                            pauseRequested = true;
                            return;
                        }
                    }
                }
                else if (errorCode.Length == 0)
                    errorCode = QueryFailureCode(query);

                // Every unapplied outcome, including a number mismatch, is written as a query
                // failure. If that write fails, the run ends the same way as a failed fee write.
                if (!applied)
                {
                    try { store.RecordQueryFailure(applicationNumber, errorCode); }
                    catch
                    {
                        CompleteItem(jobId, applicationNumber, "unknown", "ledger_write_unknown", false);
                        RecordDiagnostic(query, secondsSinceFinished, "failure", "failed_to_save", "sync");
                        pauseRequested = true;
                        return;
                    }
                }

                // Account changes, manual verification, and malformed/unmatched results
                // stop the queue. Server-origin transient failures are exhausted above.
                bool blocks = !applied && IsBlockingFailure(query, errorCode, settings);
                // In a lane, a failure that ShouldIsolateAccountFailure accepts suspends that
                // account instead of stopping the queue. blocked is true only for a blocking
                // failure that is not isolated.
                bool suspendAccount = parent != null && !applied && ShouldIsolateAccountFailure(errorCode, blocks);
                bool blocked = blocks && !suspendAccount;
                DateTime? blockedUntil = null;
                // HTTP 429 constrains all future CNIPA requests, including other queued items.
                if (blocked && errorCode == "rate_limited"
                    && query != null && query.RetryAfterSeconds.HasValue
                    && query.RetryAfterSeconds.Value > 0)
                    blockedUntil = DateTime.UtcNow.AddSeconds(query.RetryAfterSeconds.Value);
                // An account-pool limit from the context overrides everything else. The queue
                // blocks with account_pool_limited until that time, even when the result was
                // applied.
                if (requestScope.AccountBlockedUntilUtc.HasValue)
                {
                    blocked = true;
                    errorCode = "account_pool_limited";
                    blockedUntil = requestScope.AccountBlockedUntilUtc;
                }
                // LastError is cleared unless the queue blocks. An auth error also flags the
                // browser session for attention.
                UpdateState(state =>
                {
                    state.RequestInProgress = false;
                    state.RetryAfterUtc = blockedUntil;
                    state.LastError = blocked ? errorCode : "";
                    if (state.LastError == "auth_expired" || state.LastError == "auth_required")
                        state.BrowserSessionNeedsAttention = true;
                }, false);
                // Unapplied results give failed. Partial results give unknown. A cache-only result
                // with no data applied gives skipped_cached, and anything else gives succeeded.
                // The reason is ok, partial_information or the error code.
                CompleteItem(jobId, applicationNumber, applied
                    ? query.PartialInformation ? "unknown" : (query.CacheOnly && !query.DataApplied)
                      ? "skipped_cached" : "succeeded"
                    : "failed", applied ? (query.PartialInformation ? "partial_information" : "ok") : errorCode, blocked, blockedUntil);
                // For example, rate_limited with a positive Retry-After gives retry_after with
                // kind http. A blocking schema_changed gives stopped with kind parse.
                string outcome = applied ? "saved" : !blocked ? "none"
                    : errorCode == "rate_limited" && blockedUntil.HasValue ? "retry_after"
                    : errorCode == "auth_expired" || errorCode == "auth_required" ? "reauth_required"
                    : "stopped";
                string failureKind = applied ? "sync"
                    : errorCode == "schema_changed" ? "parse"
                    : errorCode == "auth_expired" || errorCode == "auth_required" ? "auth" : "http";
                RecordDiagnostic(query, secondsSinceFinished, applied && !query.PartialInformation ? "success" : "failure",
                    outcome, failureKind);
                // The continue event is logged only when this request verified login, wrote its
                // result, nothing is pausing or cancelling, and pending items remain.
                if (requestScope.LoginVerified && applied && !pauseRequested && !cancelRequested
                    && stateStore.Load().Job.Items.Any(i => i.Status == "pending"))
                    requestScope.LoginEvent("queue_continued", "continue");
            }
        }
        finally
        {
            lock (gate)
            {
                // The field is cleared only if it still holds this run's source, so a newer run's
                // registration survives.
                if (ReferenceEquals(activeRequest, cancellation)) activeRequest = null;
            }
            cancellation.Dispose();
        }
    }
}
}
}
