/*
 * Turns the outcome of each official fee query into a short failure code, then uses that code and
 * the request context to decide four things: whether the failure blocks, whether only one account
 * is isolated, whether the account may retry, and whether the item may simply be sent again. The
 * coordinator also works out the earliest time the next request may start from retry times,
 * rechecks, rate limits and batch pauses, waits for that time while watching pause and cancel, and
 * publishes progress snapshots to subscribers. Small nested scope classes hold the state for one
 * account lane: claiming the next pending item, counting consecutive bridge timeouts, re-queuing a
 * blocked item for a limited recovery, and recording the current stage of an item query. Their
 * predicate delegates are created on first use and kept in fields, so repeated searches reuse
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Xml.XPath;
using System.Windows.Resources;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryCoordinator
        {
            /// <summary>
            /// Checks run in priority order: a login recovery state beats any HTTP status, an HTTP
            /// status beats the service code, and the service code beats FailureKind. A 401 becomes
            /// auth_expired and a 429 becomes rate_limited. Any other status from 400 to 599
            /// becomes http_ plus the number, so 503 gives http_503. Statuses such as 200 fall
            /// through to the service code and FailureKind checks, and anything unmatched ends as
            /// unknown.
            /// </summary>
            private static string QueryFailureCode(CnipaFeeQueryResult query)
            {
                if (query == null) return "network_error";
                // The recovery state string is returned as it is, which is how browser and login
                // codes such as browser_disconnected reach the account checks below.
                if (!string.IsNullOrEmpty(query.LoginRecoveryState)) return query.LoginRecoveryState;
                // A 408 on a failed, unambiguous request returns timeout here, before the status
                // mapping could turn it into http_408.
                if (IsRequestTimeout(query)) return "timeout";
                if (query.HttpStatusCode.HasValue)
                {
                    int status = query.HttpStatusCode.Value;
                    if (status == 400) return "http_400";
                    if (status == 401) return "auth_expired";
                    if (status == 403) return "permission_denied";
                    if (status == 412) return "http_412";
                    if (status == 429) return "rate_limited";
                    if (status >= 400 && status <= 599) return "http_" + status.ToString();
                }
                if (query.ServiceCode.GetValueOrDefault() == 400) return "service_400";
                if (query.ServiceCode.GetValueOrDefault() == 412) return "service_412";
                switch (query.FailureKind)
                {
                    case CnipaQueryFailureKind.AuthenticationExpired: return "auth_expired";
                    case CnipaQueryFailureKind.MissingAuthentication: return "auth_required";
                    case CnipaQueryFailureKind.RateLimited: return "rate_limited";
                    case CnipaQueryFailureKind.AccessRejected: return "permission_denied";
                    case CnipaQueryFailureKind.ResponseTooLarge:
                    case CnipaQueryFailureKind.InvalidResponse: return "invalid_response";
                    case CnipaQueryFailureKind.ServerUnavailable: return "http_error";
                    case CnipaQueryFailureKind.NetworkError: return "network_error";
                    case CnipaQueryFailureKind.LocalStateError: return "scheduler_write_failed";
                    case CnipaQueryFailureKind.ServiceRejected: return "service_error";
                    case CnipaQueryFailureKind.InvalidApplicationNumber: return "invalid_response";
                }
                return "unknown";
            }
            /// <summary>
            /// Decides whether a failure stops work instead of being skipped. A login recovery
            /// state always blocks and a request timeout never does, and both are checked before
            /// the code list. Codes outside the list, such as http_503 or network_error, block only
            /// when ContinueOnTransientFailure is off, so settings must not be null on that path.
            /// </summary>
            private static bool IsBlockingFailure(CnipaFeeQueryResult query, string code, OfficialQuerySettings settings)
            {
                if (query != null && !string.IsNullOrEmpty(query.LoginRecoveryState)) return true;
                if (IsRequestTimeout(query)) return false;
                if (code == "scheduler_write_failed" || code == "http_400" || code == "service_400" || code == "http_412" || code == "service_412" || code == "auth_expired" || code == "auth_required" || code == "permission_denied" || code == "rate_limited" || code == "schema_changed") return true;
                return !settings.ContinueOnTransientFailure;
            }
            /// <summary>
            /// The listed codes never isolate a single account, even when they block. Every other
            /// code isolates the account when it blocks or is account-local, so auth_expired
            /// isolates while rate_limited does not.
            /// </summary>
            internal static bool ShouldIsolateAccountFailure(string code, bool blockingFailure)
            {
                if (new[] { "scheduler_write_failed", "ledger_write_unknown", "schema_changed", "rate_limited", "account_pool_limited" }.Contains(code)) return false;
                return blockingFailure || IsAccountLocalFailure(code);
            }
            /// <summary>
            /// Allows suspending only the account's connection. The query must be unsuccessful and
            /// unambiguous, the transport must be known, the account must not already be blocked,
            /// and the recovery state must be a connection prerequisite.
            /// </summary>
            internal static bool CanSuspendAccountConnection(CnipaFeeQueryResult query, OfficialRequestContext scope)
            {
                // targetUnlock marks the three target page states that may still be handled after
                // a login attempt, provided no login mutation was dispatched and target readiness
                // has not yet been sent.
                bool targetUnlock = query != null && new[] { "target_page_frozen", "target_page_discarded", "target_page_replacement_failed" }.Contains(query.LoginRecoveryState);
                if (query == null || scope == null || query.Success || query.AmbiguousRequest || scope.UnknownTransport || (scope.LoginAttempted && (!targetUnlock || scope.LoginMutationDispatched || !scope.TargetReadinessUnsent)) || scope.AccountBlockedUntilUtc.HasValue || !IsAccountConnectionPrerequisite(query.LoginRecoveryState)) return false;
                // Browser-level states such as browser_disconnected pass directly.
                // target_status_unavailable, target_page_load_timeout and the targetUnlock states
                // pass only while TargetReadinessUnsent is true. For example,
                // browser_launch_failed with no login attempt returns true, while
                // target_page_load_timeout after readiness was sent returns false.
                return ((query.LoginRecoveryState != "target_status_unavailable" && query.LoginRecoveryState != "target_page_load_timeout") && !targetUnlock) || scope.TargetReadinessUnsent;
            }
            /// <summary>
            /// The account-local set covers every connection prerequisite code plus the login,
            /// credential, slider, cookie store, target tab, window, bridge and token codes listed.
            /// ShouldIsolateAccountFailure relies on this set.
            /// </summary>
            internal static bool IsAccountLocalFailure(string code)
            {
                return IsAccountConnectionPrerequisite(code) || new[] { "login_failed", "login_timeout", "login_not_configured", "login_disabled", "credentials_unreadable", "credentials_rejected", "manual_verification", "login_foreground_required", "login_submission_unknown", "login_environment_rejected", "slider_unavailable", "slider_low_confidence", "slider_result_unknown", "slider_retries_exhausted", "login_elements_missing", "form_fill_failed", "submit_unavailable", "account_type_invalid", "cookies_permission_required", "cookie_store_unavailable", "cookie_store_unassociated", "cookie_store_changed", "target_environment_changed", "target_browser_changed", "target_identity_mismatch", "target_session_changed", "target_window_changed", "target_lookup_failed", "target_url_unsupported", "target_private_session", "no_target_tab", "query_list_required", "no_normal_window", "ambiguous_target_tabs", "ambiguous_login_tabs", "ambiguous_browser_windows", "managed_browser_identity_ambiguous", "managed_browser_record_read_failed", "managed_browser_record_write_failed", "account_configuration_invalid", "bridge_failed", "browser_bridge_unavailable", "query_bridge_timeout", "token_missing", "token_expired", "auth_required", "auth_expired", "login_page" }.Contains(code);
            }
            /// <summary>
            /// Retry on the same account is refused once the account is blocked, when the transport
            /// or request is uncertain, after a login mutation was dispatched, or when only an
            /// authentication recheck is pending.
            /// </summary>
            internal static bool CanRetryAccountFailure(CnipaFeeQueryResult query, OfficialRequestContext scope)
            {
                if (query == null || scope == null || query.Success || query.AmbiguousRequest || scope.UnknownTransport || scope.LoginMutationDispatched || scope.RecheckAuthenticationOnly || scope.AccountBlockedUntilUtc.HasValue) return false;
                string code = QueryFailureCode(query);
                // A 400 is retried only when the diagnostics show a sent, transport-certain basic,
                // search or fee request that got an empty non-JSON body with status 400. Any other
                // 400 stays final.
                if (code == "http_400") return query.BrowserState == "non_json_response" && query.RequestEvents != null && query.RequestEvents.Any(e => e != null && e.HttpStatus == 400 && e.RawState == "non_json_response" && e.ResponseBodyKind == "empty" && e.RequestSent && !e.TransportUncertain && new[] { "basic", "search", "fee" }.Contains(e.Stage));
                // Most of the allowed codes arrive through LoginRecoveryState, because
                // QueryFailureCode returns that state first. auth_expired can also come from
                // status 401, and both auth codes can come from FailureKind.
                return new[] { "browser_disconnected", "connection_metadata_unavailable", "managed_browser_unavailable", "browser_launch_failed", "managed_browser_lock_timeout", "managed_browser_launch_failed", "target_status_unavailable", "target_page_load_timeout", "target_page_frozen", "target_page_discarded", "target_page_replacement_failed", "target_lookup_failed", "no_target_tab", "no_normal_window", "login_failed", "login_timeout", "login_elements_missing", "submit_unavailable", "auth_required", "auth_expired" }.Contains(code);
            }
            /// <summary>
            /// Connection prerequisite codes name a missing or unusable browser, profile or target
            /// page. They gate CanSuspendAccountConnection and are part of the account-local set.
            /// </summary>
            private static bool IsAccountConnectionPrerequisite(string code)
            {
                return new[] { "browser_disconnected", "connection_metadata_unavailable", "managed_browser_unavailable", "managed_browser_setup_required", "browser_profile_not_configured", "browser_profile_unavailable", "browser_launch_failed", "managed_browser_identity_unavailable", "managed_browser_lock_timeout", "managed_browser_launch_failed", "target_status_unavailable", "target_page_load_timeout", "target_page_frozen", "target_page_discarded", "target_page_replacement_failed" }.Contains(code);
            }
            /// <summary>
            /// A timeout is either the browser-reported request_timeout state or HTTP 408, and it
            /// counts only for unsuccessful, unambiguous requests. A null query is never a timeout.
            /// </summary>
            internal static bool IsRequestTimeout(CnipaFeeQueryResult query)
            {
                return query != null && !query.Success && !query.AmbiguousRequest && (query.BrowserState == "request_timeout" || query.HttpStatusCode.GetValueOrDefault() == 408);
            }
            /// <summary>
            /// Decides whether the same item may simply be sent again. Deferred, ambiguous and
            /// login-recovery results are never retried here.
            /// </summary>
            internal static bool CanRetryTransient(CnipaFeeQueryResult query)
            {
                if (query == null || query.AmbiguousRequest || query.DeferredForPause || !string.IsNullOrEmpty(query.LoginRecoveryState)) return false;
                // A successful live answer with HTTP and service code 200 is still retried when
                // not all four sections arrived. The exception is a confirmed terminated or
                // pre-grant patent that shows only the paid and receipt notice sections, with a
                // receipt list and no payable or penalty section; that counts as complete.
                // Cache-only results are not retried.
                if (query.Success)
                {
                    return !query.CacheOnly && query.HttpStatusCode == 200 && query.ServiceCode == 200 && !query.HasAllFourSections &&
                        !((query.ConfirmedTerminated || query.ConfirmedPreGrant) &&
                        !query.HasPayableSection && !query.HasPenaltySection && query.HasPaidSection && query.HasReceiptNoticeSection && query.HasReceiptNoticeList);
                }
                // A failed request with a non-200 status retries only for 408, for 5xx, or for a
                // 404 that returned HTML instead of JSON. A failure with status 200 or no status
                // falls back to FailureKind, where only network and server-unavailable failures
                // retry.
                if (query.HttpStatusCode.HasValue && query.HttpStatusCode != 200) return query.HttpStatusCode == 408 || (query.HttpStatusCode == 404 && query.BrowserState == "non_json_response" && query.ResponseType == "html") || (query.HttpStatusCode >= 500 && query.HttpStatusCode <= 599);
                return query.FailureKind == CnipaQueryFailureKind.NetworkError || query.FailureKind == CnipaQueryFailureKind.ServerUnavailable;
            }
            /// <summary>
            /// The pattern matches exactly http_ followed by a three-digit 5xx number, so http_503
            /// is recoverable while http_5031 is not. A null code is matched as empty and returns
            /// false.
            /// </summary>
            internal static bool IsRecoverableFailure(string code) { return code == "network_error" || code == "timeout" || code == "http_408" || code == "http_404" || code == "partial_information" || code == "partial_response" || Regex.IsMatch(code ?? "", "^http_5[0-9]{2}$"); }
            /// <summary>
            /// The result is the latest of these times: the last request finish, the first pending
            /// item's retry time, the job's automatic recheck and background resume times, the rate
            /// limit end and any batch pause. With no previous request and none of those set, it is
            /// DateTime.MinValue, meaning no wait.
            /// </summary>
            private static DateTime? NextAllowedAtUtc(OfficialQueryState state)
            {
                // A job's own settings snapshot takes precedence, and state.Settings is used only
                // when there is no job.
                var settings = state.Job == null ? state.Settings : state.Job.SettingsSnapshot;
                DateTime last = state.LastRequestFinishedAtUtc ?? DateTime.MinValue;
                // A finish time more than a day ahead is treated as now, so a bad stored clock
                // cannot push the next request a day or more into the future.
                if (last > DateTime.UtcNow.AddDays(1)) last = DateTime.UtcNow;
                DateTime na = last;
                // Only the first pending item in list order is consulted, so a later pending
                // item's retry time does not delay the next request.
                var next = state.Job == null ? null : state.Job.Items.FirstOrDefault(i => i.Status == "pending");
                if (next != null && next.RetryNotBeforeUtc.HasValue && next.RetryNotBeforeUtc.Value > na) na = next.RetryNotBeforeUtc.Value;
                if (state.Job != null && state.Job.AutomaticRecheckNotBeforeUtc.HasValue && state.Job.AutomaticRecheckNotBeforeUtc.Value > na) na = state.Job.AutomaticRecheckNotBeforeUtc.Value;
                if (state.Job != null && state.Job.BackgroundResumeNotBeforeUtc.HasValue && state.Job.BackgroundResumeNotBeforeUtc.Value > na) na = state.Job.BackgroundResumeNotBeforeUtc.Value;
                if (state.RateLimitUntilUtc.HasValue && state.RateLimitUntilUtc.Value > na) na = state.RateLimitUntilUtc.Value;
                // In sequential mode the batch pause applies whenever the number of finished items
                // is a positive multiple of BatchSize. In parallel mode it applies once
                // ParallelBatchClaimed reaches BatchSize and nothing is in flight. For example,
                // BatchSize 10, a 60 second pause, 20 items finished and the last one at 12:00:00
                // gives 12:01:00, unless a later time already applies.
                if (state.Job != null && settings.BatchPauseSeconds > 0)
                {
                    int completedForBatch = state.Job.Items.Count(item => item.Status == "succeeded" || item.Status == "failed" || item.Status == "unknown");
                    if (settings.ParallelAccounts ? state.Job.ParallelBatchClaimed >= settings.BatchSize && !state.Job.Items.Any(i => i.Status == "in_flight") : completedForBatch > 0 && completedForBatch % settings.BatchSize == 0)
                    {
                        DateTime batchNa = last.AddSeconds(settings.BatchPauseSeconds);
                        if (batchNa > na) na = batchNa;
                    }
                }
                return na;
            }
            /// <summary>
            /// Returns early on pause or cancel, when the stored job is gone or no longer running,
            /// or at the deadline. Each pass sleeps at most one second so those checks stay
            /// responsive; with 2.5 seconds remaining it waits 1000 ms, 1000 ms and then 500 ms.
            /// </summary>
            private async Task WaitWithControlAsync(DateTime untilUtc)
            {
                while (!pauseRequested && !cancelRequested)
                {
                    var current = stateStore.Load().Job; if (current == null || current.Status != "running") return;
                    var remaining = untilUtc - DateTime.UtcNow; if (remaining <= TimeSpan.Zero) return;
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(1000, Math.Max(1, remaining.TotalMilliseconds)))).ConfigureAwait(false);
                }
            }
            /// <summary>
            /// The coordinator's in-memory stage is copied only for a running sequential job. With
            /// exactly one account and an active request, that account's row gets the same stage.
            /// </summary>
            private void ApplyCurrentStage(OfficialQueryProgress progress)
            {
                if (!running || progress.ParallelAccounts || progress.Status != "running") return;
                progress.CurrentStage = currentStage;
                if (progress.ActiveRequests > 0 && progress.Accounts.Count == 1) progress.Accounts[0].Stage = currentStage;
            }
            /// <summary>
            /// latestJob is updated even when nobody subscribes. Handlers run through
            /// callbackContext when one is set, otherwise on the calling thread, and their
            /// exceptions are swallowed so a failing handler cannot throw into the caller.
            /// </summary>
            private void Publish(OfficialQueryState state)
            {
                latestJob = state.Job;
                if (ProgressChanged == null) return;
                var progress = OfficialQueryProgress.FromState(state, true);
                ApplyCurrentStage(progress);
                progress.NextAllowedAtUtc = NextAllowedAtUtc(state);
                // The handler is checked again inside the posted callback because it may have been
                // removed before the callback runs.
                if (callbackContext != null) callbackContext.Post(value => { try { if (ProgressChanged != null) ProgressChanged((OfficialQueryProgress)value); } catch { } }, progress);
                else { try { ProgressChanged(progress); } catch { } }
            }
            /// <summary>
            /// Static delegate fields that callers fill on first use with a ?? assignment. Each
            /// predicate is therefore built once and shared by every coordinator, and Instance
            /// supplies the instance methods bound into them.
            /// </summary>
            [Serializable]
            internal sealed class PredicateCache
            {
                public static Func<OfficialQueryItem, bool> ItemHasPendingRetry;
                public static Func<OfficialQueryItem, bool> ItemIsUnknownOutcome;
                public static Func<OfficialQueryItem, bool> ItemIsFinished;
                public static Func<OfficialQueryItem, DateTime?> ItemRetryNotBefore;
                public static Func<OfficialQueryItem, DateTime?> ItemFinishedAt;
                public static Func<OfficialQueryItem, bool> ItemNeedsAuthentication;
                public static Func<OfficialQueryItem, string> ItemAccountId;
                public static Func<OfficialQueryItem, bool> ItemIsClaimable;
                public static Func<OfficialQueryItem, bool> ItemIsRetryable;
                public static Func<OfficialQueryItem, bool> ItemIsBridgeTimeout;
                public static Func<OfficialQueryItem, bool> ItemIsQueued;
                public static Func<OfficialQueryItem, bool> ItemIsRecoveryCandidate;
                public static Func<string, bool> TextIsNonEmpty;
                public static Func<OfficialQueryItem, int> ItemSortIndex;
                public static Func<OfficialQueryItem, DateTime> ItemAttemptStart;
                public static Func<OfficialQueryItem, string> ItemApplicationNumber;
                public static Func<OfficialQueryItem, bool> ItemHasAuthTrigger;
                public static Func<OfficialAccountProfile, OfficialAccountSession> SessionFromProfile;
                public static Func<OfficialQueryItem, bool> ItemIsPendingInLane;
                public static Func<OfficialQueryItem, bool> ItemIsLaneOwned;
                public static Func<OfficialQueryItem, bool> ItemIsLaneClaimed;
                public static Func<OfficialQueryItem, bool> ItemIsLaneFailed;
                public static Func<OfficialQueryItem, bool> ItemIsLaneUnknown;
                public static Func<OfficialQueryItem, bool> ItemIsLaneSucceeded;
                public static Func<OfficialQueryItem, bool> ItemIsLaneQueued;
                public static Func<OfficialQueryItem, bool> ItemIsLaneRetryable;
                public static Func<OfficialAccountSession, string> SessionAccountKey;
                public static Func<OfficialQueryItem, bool> ItemIsInAnyLane;
                public static Func<OfficialAccountSession, string> SessionBlockReason;
                public static Func<string, bool> TextIsBlank;
                public static Func<OfficialQueryItem, bool> InFlightItemFilter;
                public static Func<OfficialQueryItem, bool> ItemIsPendingOrClaimed;
                public static Func<OfficialQueryItem, bool> ItemIsSuspended;
                public static Func<OfficialQueryItem, DateTime> ItemLastAttempt;
                public static Func<OfficialQueryItem, bool> ItemIsRecheckDue;
                public static Func<OfficialQueryDiagnosticEvent, bool> DiagnosticIsRequestSent;
                public static Func<OfficialQueryItem, bool> ItemIsAuthenticationRetry;
                public static Func<OfficialQueryDiagnosticEvent, bool> DiagnosticIsEmptyNonJson;
                public static Func<OfficialQueryItem, bool> ItemIsOpenForRecheck;
                public static Func<OfficialQueryItem, bool> ItemIsUnfinished;
                public static Func<OfficialQueryItem, bool> ItemIsStaleClaim;
                public static readonly PredicateCache Instance = new PredicateCache();
                internal bool IsInFlight(OfficialQueryItem i) { return i.Status == "in_flight"; }
                internal bool IsPending(OfficialQueryItem i) { return i.Status == "pending"; }
            }
            /// <summary>
            /// Binds one account lane to its coordinator and job id. The session and item checks
            /// read Coordinator.laneAccountId at call time, so they follow whatever lane id the
            /// coordinator currently holds.
            /// </summary>
            internal sealed class LaneFilterScope
            {
                public OfficialQueryCoordinator Coordinator;
                public string jobId;
                public Func<OfficialAccountSession, bool> LaneSessionFilter;
                public Func<OfficialAccountSession, bool> LaneSessionSelector;
                public Func<OfficialQueryItem, bool> PendingItemFilter;
                public Func<OfficialAccountSession, bool> CoordinatorSessionFilter;
                internal bool SessionIsLaneAccount(OfficialAccountSession s) { return s.AccountId == Coordinator.laneAccountId; }
                internal bool SessionBelongsToLane(OfficialAccountSession s) { return s.AccountId == Coordinator.laneAccountId; }
                /// <summary>
                /// An item with no AccountId is open to any lane, while an assigned item belongs
                /// only to its own lane.
                /// </summary>
                internal bool ItemIsPendingForLane(OfficialQueryItem i) { return i.Status == "pending" && (string.IsNullOrEmpty(i.AccountId) || i.AccountId == Coordinator.laneAccountId); }
                internal bool SessionOwnsLane(OfficialAccountSession s) { return s.AccountId == Coordinator.laneAccountId; }
            }
            /// <summary>
            /// Holds one claim for a lane: next names the wanted item and must be set before
            /// ClaimNextItem runs, claimedNumber records what was actually claimed, and suspended
            /// reports that the lane hit the bridge timeout limit.
            /// </summary>
            internal sealed class ClaimScope
            {
                public OfficialQueryItem next;
                public string claimedNumber;
                public bool suspended;
                public LaneFilterScope Lane;
                public Func<OfficialQueryItem, bool> CandidateFilter;
                public Func<OfficialQueryItem, bool> ClaimedItemFilter;
                /// <summary>
                /// Changes the state passed in by the caller, in place. It does nothing when
                /// stopping, when the job changed or is not running, or when no matching pending
                /// item exists, and in those cases claimedNumber keeps its previous value.
                /// </summary>
                internal void ClaimNextItem(OfficialQueryState current)
                {
                    if (Lane.Coordinator.pauseRequested || Lane.Coordinator.cancelRequested || current.Job == null || current.Job.Id != Lane.jobId || current.Job.Status != "running") return;
                    var job = current.Job;
                    var settings = job.SettingsSnapshot;
                    // Parallel batch gate: after BatchSize claims, new claims wait until every
                    // in-flight item has finished and BatchPauseSeconds have passed since the last
                    // finish, then the counter restarts. With BatchSize 5 and a 30 second pause,
                    // the sixth claim waits for the first five to finish plus 30 seconds, and
                    // afterwards the counter stands at 1.
                    if (settings.BatchPauseSeconds > 0 && job.ParallelBatchClaimed >= settings.BatchSize)
                    {
                        if (job.Items.Any(PredicateCache.InFlightItemFilter ?? (PredicateCache.InFlightItemFilter = PredicateCache.Instance.IsInFlight))) return;
                        if (current.LastRequestFinishedAtUtc.HasValue && DateTime.UtcNow < current.LastRequestFinishedAtUtc.Value.AddSeconds(settings.BatchPauseSeconds)) return;
                        job.ParallelBatchClaimed = 0;
                    }
                    var item = job.Items.FirstOrDefault(CandidateFilter ?? (CandidateFilter = IsClaimCandidate));
                    if (item == null) return;
                    // Assigning the item to this lane and marking it in flight makes other lanes
                    // skip it, because their candidate checks require a pending status.
                    item.AccountId = Lane.Coordinator.laneAccountId;
                    item.Status = "in_flight";
                    item.AttemptStartedAtUtc = DateTime.UtcNow;
                    job.UpdatedAtUtc = DateTime.UtcNow;
                    job.ParallelBatchClaimed++;
                    claimedNumber = item.ApplicationNumber;
                }
                internal bool IsClaimCandidate(OfficialQueryItem i) { return i.ApplicationNumber == next.ApplicationNumber && i.Status == "pending" && (string.IsNullOrEmpty(i.AccountId) || i.AccountId == Lane.Coordinator.laneAccountId); }
                internal bool MatchesClaimedNumber(OfficialQueryItem i) { return i.ApplicationNumber == claimedNumber; }
                /// <summary>
                /// Counts consecutive unknown outcomes with query_bridge_timeout or bridge_failed
                /// on this lane's session, and any other outcome resets the count. Two in a row
                /// block the session with browser_bridge_unavailable and set suspended, while
                /// timeout, success, timeout leaves the count at 1. First throws when the lane
                /// session or the claimed item is missing.
                /// </summary>
                internal void TrackBridgeTimeouts(OfficialQueryState current)
                {
                    var job = current.Job;
                    if (job == null || job.Id != Lane.jobId) return;
                    var session = job.AccountSessions.First(Lane.CoordinatorSessionFilter ?? (Lane.CoordinatorSessionFilter = Lane.SessionOwnsLane));
                    var item = job.Items.First(ClaimedItemFilter ?? (ClaimedItemFilter = MatchesClaimedItem));
                    session.ConsecutiveBridgeTimeouts = item.Status == "unknown" && (item.ResultCode == "query_bridge_timeout" || item.ResultCode == "bridge_failed") ? session.ConsecutiveBridgeTimeouts + 1 : 0;
                    if (session.ConsecutiveBridgeTimeouts >= 2)
                    {
                        session.QueryBlockReason = "browser_bridge_unavailable";
                        suspended = true;
                    }
                }
                internal bool MatchesClaimedItem(OfficialQueryItem i) { return i.ApplicationNumber == claimedNumber; }
            }
            /// <summary>
            /// Re-queues at most one failed item per scheduled recovery, and only while the lane
            /// session has made fewer than two recovery attempts.
            /// </summary>
            internal sealed class LaneRecoveryScope
            {
                public bool recovered;
                public ClaimScope ClaimContext;
                internal void RecoverBlockedItem(OfficialQueryState current)
                {
                    var job = current.Job;
                    if (ClaimContext.Lane.Coordinator.pauseRequested || ClaimContext.Lane.Coordinator.cancelRequested || job == null || job.Id != ClaimContext.Lane.jobId || job.Status != "running") return;
                    var lane = job.AccountSessions.First(ClaimContext.Lane.LaneSessionSelector ?? (ClaimContext.Lane.LaneSessionSelector = s => s.AccountId == ClaimContext.Lane.Coordinator.laneAccountId));
                    // Recovery needs a scheduled time that has already arrived, and a lane with
                    // two attempts already is left blocked.
                    if (!lane.RecoveryNotBeforeUtc.HasValue || lane.RecoveryNotBeforeUtc.Value > DateTime.UtcNow || lane.RecoveryAttempts >= 2) return;
                    var itemScope = new RecoveryItemScope { lane = lane, RecoveryScope = this };
                    // The item lookup must come before the clearing below, because IsRecoveryItem
                    // reads RecoveryItemNumber and QueryBlockReason from the lane. The schedule is
                    // cleared even when no item matches, so that recovery is not tried again.
                    var item = job.Items.FirstOrDefault(itemScope.IsRecoveryItem);
                    lane.RecoveryNotBeforeUtc = null;
                    lane.RecoveryItemNumber = "";
                    if (item == null) return;
                    // Unblocking the lane and resetting the item to pending, with its result,
                    // finish time, retry time and authentication flags cleared, lets the next
                    // claim pick it up as a fresh attempt. recovered tells the caller this
                    // happened.
                    lane.RecoveryAttempts++;
                    lane.QueryBlockReason = "";
                    lane.ConsecutiveBridgeTimeouts = 0;
                    item.Status = "pending";
                    item.ResultCode = "";
                    item.FinishedAtUtc = null;
                    item.AuthenticationRetryOnly = false;
                    item.AuthenticationRecheckRequested = false;
                    item.AuthenticationTrigger = "";
                    item.AutoRecheckEligible = false;
                    item.RetryNotBeforeUtc = null;
                    job.UpdatedAtUtc = DateTime.UtcNow;
                    recovered = true;
                }
            }
            internal sealed class RecoveryItemScope
            {
                public OfficialAccountSession lane;
                public LaneRecoveryScope RecoveryScope;
                /// <summary>
                /// Matches only the failed item the lane names, owned by this lane, whose result
                /// code equals the lane's block reason, so an item that failed for another reason
                /// is not revived.
                /// </summary>
                internal bool IsRecoveryItem(OfficialQueryItem i) { return i.ApplicationNumber == lane.RecoveryItemNumber && i.AccountId == RecoveryScope.ClaimContext.Lane.Coordinator.laneAccountId && i.Status == "failed" && i.ResultCode == lane.QueryBlockReason; }
            }
            internal sealed partial class ItemQueryContext
            {
                /// <summary>
                /// Per-item state for querying one application number on a lane, plus delegates
                /// that are cached on first use.
                /// </summary>
                public string applicationNumber;
                public OfficialQueryCoordinator Coordinator;
                public string jobId;
                public OfficialQuerySettings settings;
                public Func<OfficialQueryItem, bool> ItemByNumberFilter;
                public Action<OfficialQueryState> AuthTriggerUpdate;
                public Action<OfficialQueryState> StageUpdateAction;
                public Func<OfficialAccountSession, bool> AccountMatcher;
                public Func<OfficialAccountSession, bool> LaneSessionMatch;
                public Func<OfficialAccountSession, bool> LaneSessionSelector;
                internal bool MatchesApplicationNumber(OfficialQueryItem i) { return i.ApplicationNumber == applicationNumber; }
                /// <summary>
                /// The stored item's stage is written only when the phase actually changes and
                /// parent is set, and only while the item is still in flight. The coordinator's
                /// currentStage and a progress publish happen on every call.
                /// </summary>
                internal void SetCurrentStage(string phase)
                {
                    if (Coordinator.currentStage != phase && Coordinator.parent != null)
                    {
                        Coordinator.UpdateState(current =>
                        {
                            if (current.Job == null || current.Job.Id != jobId) return;
                            var item = current.Job.Items.FirstOrDefault(ItemByNumberFilter ?? (ItemByNumberFilter = i => i.ApplicationNumber == applicationNumber));
                            if (item != null && item.Status == "in_flight") item.Stage = phase;
                        }, false);
                    }
                    Coordinator.currentStage = phase;
                    Coordinator.Publish(Coordinator.stateStore.Load());
                }
                internal bool IsStopRequested() { return Coordinator.pauseRequested || Coordinator.cancelRequested; }
                internal bool IsLaneSession(OfficialAccountSession s) { return s.AccountId == Coordinator.laneAccountId; }
                /// <summary>
                /// Copies requestScope.AuthTrigger onto the in-flight item that FindInFlight
                /// returns for this job and number, through UpdateState.
                /// </summary>
                internal void RequestAuthTriggerUpdate() { Coordinator.UpdateState(AuthTriggerUpdate ?? (AuthTriggerUpdate = ApplyAuthTrigger), false); }
                internal void ApplyAuthTrigger(OfficialQueryState current)
                {
                    OfficialQueryCoordinator.FindInFlight(current, jobId, applicationNumber).AuthenticationTrigger = Coordinator.requestScope.AuthTrigger;
                }
                /// <summary>
                /// Runs ClearRecheckFlags through UpdateState, caching the delegate in
                /// StageUpdateAction on first use.
                /// </summary>
                internal void RequestStageUpdate() { Coordinator.UpdateState(StageUpdateAction ?? (StageUpdateAction = ClearRecheckFlags), false); }
            }
        }
    }
}
