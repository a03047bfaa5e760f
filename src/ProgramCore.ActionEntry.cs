/*
 * Runs one query against the patent office site through a browser bridge, and recovers the login
 * in place when the session lapses, a request times out or the bridge fails. QueryBrowserCoreAsync
 * loops on a shared OfficialRequestContext. Each pass resolves a browser target, optionally
 * prepares the query page or its authorization, sends one query and reads it into a diagnostic
 * event. A `continue` restarts the pass after a login recovery or an account switch.
 * RecoverTimedOutAuthenticationAsync is the one-shot recovery for timeouts and bridge failures.
 * TestAutomaticLoginAsync logs in with its own context and proves the login by querying one stored
 * patent. RunAutomaticAsync runs the automatic ledger check through AutomaticRunState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Windows.Threading;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        #region ActionEntry.cs
        public static partial class ActionEntry
        {
            // 单次官网会话。恢复入口、已保存身份确认与常规查询都复用它；已知请求未发出时仍必须先恢复登录再同次重试一次。
            private static async Task<BrowserAttempt> QueryBrowserCoreAsync(
                IStepContext context,
                string normalized,
                string kind,
                int timeoutSeconds,
                OfficialQuerySettings options,
                CancellationToken cancel)
            {
                // Every flag read or written below lives on this shared context, so outcomes such
                // as LoginAttempted and LoginVerified carry over to later calls that use the same
                // scope.
                var scope = options.RequestContext;
                if (scope.LoginRecovery == null) throw new OfficialLoginStoppedException("login_not_configured");
                // A login verified by an earlier call is reset here. That makes this call earn its
                // own verification, and it re-arms the single login recovery, because
                // RecoverTimedOutAuthenticationAsync refuses once LoginAttempted is set. Unknown
                // transport and recheck-only runs keep the earlier flags.
                if (scope.LoginVerified && !scope.UnknownTransport && !scope.RecheckAuthenticationOnly)
                {
                    scope.LoginAttempted = false;
                    scope.LoginVerified = false;
                }
                scope.RequestGapSeconds = options.EffectiveRequestGapSeconds;
                scope.UseInstalledLoginAction = false;
                // verifying becomes true after a successful login in this call. It marks the final
                // event as retried and lets a full success set LoginVerified. The two prepared
                // flags keep prepare_query and query_authorize to one run each until an account
                // switch clears them. recoveryUsed caps timeout recovery at one.
                bool verifying = false;
                bool queryPagePrepared = false;
                bool queryAuthorizationPrepared = false;
                bool recoveryUsed = false;
                var queryArgs = new OfficialQueryArgs { normalized = normalized, kind = kind, scope = scope, options = options };
                // Setting LoginAttempted before the first request means a later token rejection in
                // this call takes the no-second-login branch below.
                if (scope.ExplicitLoginRetry && !scope.RecheckAuthenticationOnly && !scope.LoginAttempted)
                {
                    scope.LoginAttempted = true;
                    if (scope.AuthenticationAttemptStarted != null) scope.AuthenticationAttemptStarted();
                    string recovered = await scope.LoginRecovery.RecoverAsync(scope, cancel, true).ConfigureAwait(false);
                    if (recovered != "query_candidate_ready") throw new OfficialLoginStoppedException(recovered);
                    verifying = true;
                }
                OfficialBrowserReply reply;
                OfficialQueryDiagnosticEvent e;
                while (true)
                {
                    scope.CheckControl(cancel);
                    scope.ReportStage("browser:connecting");
                    await scope.PrepareBrowserAsync(cancel).ConfigureAwait(false);
                    string target;
                    // A stop raised while resolving the target becomes the target state when it
                    // can be reconnected or prepared; any other stop propagates.
                    try { target = await scope.LoginRecovery.Browser.ResolveQueryTargetAsync(scope, cancel).ConfigureAwait(false); }
                    catch (OfficialLoginStoppedException ex)
                    {
                        if (!CanReconnectTarget(ex.State, scope, options) && !CanPrepareQueryPage(ex.State, scope, options)) throw;
                        target = ex.State;
                    }
                    // For preparation the session is replaced by one carrying only browser,
                    // environment, EnvironmentKnown and cookie store id. Other fields of the
                    // previous session are not copied. The previous session comes back if
                    // preparation throws or selects no target.
                    if (!queryPagePrepared && CanPrepareQueryPage(target, scope, options))
                    {
                        queryPagePrepared = true;
                        var previousSession = scope.BrowserSession;
                        if (previousSession != null) scope.BrowserSession = new OfficialBrowserSession
                        {
                            Browser = scope.Browser,
                            Environment = previousSession.Environment,
                            EnvironmentKnown = true,
                            CookieStoreId = previousSession.CookieStoreId
                        };
                        scope.LoginEvent("query_page_preparing", "target_selection", null, null, "官网浏览器操作(安全)");
                        try { target = await scope.LoginRecovery.Browser.ResolveTargetAsync("prepare_query", scope, cancel, true).ConfigureAwait(false); }
                        catch { scope.BrowserSession = previousSession; throw; }
                        if (target != "target_selected") scope.BrowserSession = previousSession;
                    }
                    // When a query list is required, the page is inspected first. Authorization
                    // runs once, and only for business or query candidates or token_missing. In
                    // recheck-only runs any other page state stops with its RecheckBlock state.
                    if (target == "query_list_required" && !queryAuthorizationPrepared && !scope.UnknownTransport && scope.BrowserSession != null)
                    {
                        var authorizationPage = await scope.LoginRecovery.Browser.PageAsync("inspect", null, scope, cancel).ConfigureAwait(false);
                        if (authorizationPage.State == "business_candidate_ready" || authorizationPage.State == "query_candidate_ready" || authorizationPage.State == "token_missing")
                        {
                            queryAuthorizationPrepared = true;
                            await OfficialLoginRecovery.EnsureLoginTurnAsync(scope, cancel).ConfigureAwait(false);
                            scope.LoginEvent("query_session_preparing", "query_authorization", null, null, "官网浏览器操作(安全)");
                            target = await scope.LoginRecovery.Browser.ResolveTargetAsync("query_authorize", scope, cancel, true).ConfigureAwait(false);
                        }
                        else if (scope.RecheckAuthenticationOnly) throw new OfficialLoginStoppedException(OfficialLoginStates.RecheckBlock(authorizationPage.State));
                    }
                    // A reconnectable target resets the session as above, but without a later
                    // restore, and logs in. It then restarts the pass so the target is resolved
                    // again on the recovered session.
                    if (CanReconnectTarget(target, scope, options))
                    {
                        scope.TargetDiagnostic(target, "locate", null, "managed_validation");
                        var previousSession = scope.BrowserSession;
                        if (previousSession != null) scope.BrowserSession = new OfficialBrowserSession
                        {
                            Browser = scope.Browser,
                            Environment = previousSession.Environment,
                            EnvironmentKnown = true,
                            CookieStoreId = previousSession.CookieStoreId
                        };
                        scope.LoginAttempted = true;
                        if (scope.AuthenticationAttemptStarted != null) scope.AuthenticationAttemptStarted();
                        string reconnected = await scope.LoginRecovery.RecoverAsync(scope, cancel, true).ConfigureAwait(false);
                        if (reconnected != "query_candidate_ready") throw new OfficialLoginStoppedException(reconnected);
                        verifying = true;
                        continue;
                    }
                    // Any target still not selected at this point is logged and ends the call with
                    // that target as the stop state.
                    if (target != "target_selected")
                    {
                        scope.LoginEvent(target, "target_selection", null, null, "官网浏览器操作(安全)");
                        throw new OfficialLoginStoppedException(target);
                    }
                    // Recheck-only runs confirm the page is query-ready before any request is
                    // sent. A login form, manual verification, rejected credentials or unavailable
                    // storage stop at once. A slider is reported as manual_verification.
                    if (scope.RecheckAuthenticationOnly && scope.BrowserSession != null)
                    {
                        var page = await scope.LoginRecovery.Browser.PageAsync("inspect", null, scope, cancel).ConfigureAwait(false);
                        if (new[] { "manual_verification", "login_form_ready", "credentials_rejected", "storage_unavailable" }.Contains(page.State)) throw new OfficialLoginStoppedException(OfficialLoginStates.RecheckBlock(page.State));
                        if (page.State == "slider_verification") throw new OfficialLoginStoppedException("manual_verification");
                        if (page.State != "query_candidate_ready")
                        {
                            // business_candidate_ready and token_missing need the query_authorize
                            // target, which may run only once and not under unknown transport.
                            // Other states just select the plain query target.
                            bool authorize = page.State == "business_candidate_ready" || page.State == "token_missing";
                            if (authorize && (queryAuthorizationPrepared || scope.UnknownTransport)) throw new OfficialLoginStoppedException(OfficialLoginStates.RecheckBlock(page.State));
                            if (authorize)
                            {
                                await OfficialLoginRecovery.EnsureLoginTurnAsync(scope, cancel).ConfigureAwait(false);
                                queryAuthorizationPrepared = true;
                                scope.LoginEvent("query_session_preparing", "query_authorization", null, null, "官网浏览器操作(安全)");
                            }
                            string authorization = await scope.LoginRecovery.Browser.ResolveTargetAsync(authorize ? "query_authorize" : "query", scope, cancel, authorize).ConfigureAwait(false);
                            if (authorization != "target_selected") throw new OfficialLoginStoppedException(authorization);
                            // Polls up to 10 times, 500 ms apart, so about 5 seconds. It stops
                            // early on query-ready, manual verification or a login form. Only
                            // query-ready lets the recheck continue.
                            for (int attempt = 0; attempt < 10; attempt++)
                            {
                                await Task.Delay(500, cancel).ConfigureAwait(false);
                                scope.CheckControl(cancel);
                                page = await scope.LoginRecovery.Browser.PageAsync("inspect", null, scope, cancel).ConfigureAwait(false);
                                if (page.State == "query_candidate_ready" || page.State == "manual_verification" || page.State == "login_form_ready") break;
                            }
                            if (page.State != "query_candidate_ready") throw new OfficialLoginStoppedException(OfficialLoginStates.RecheckBlock(page.State));
                        }
                    }
                    // BeforeAsync is given the stage kind and the effective gap, and it runs
                    // before every send, including retries after recovery.
                    await scope.BeforeAsync(kind, options.EffectiveRequestGapSeconds, cancel).ConfigureAwait(false);
                    scope.Diagnostic(new OfficialQueryDiagnosticEvent { EventName = "request_prepared", Stage = kind, TransportChannel = "main", Outcome = "info" });
                    // started and the stopwatch time the whole bridge call, and ReadAttempt
                    // records that time in the event.
                    var started = DateTime.UtcNow;
                    var watch = Stopwatch.StartNew();
                    // The bridge waits 5000 ms longer than the query's own timeout. For example, a
                    // 30000 ms query timeout gives a 35000 ms bridge limit, so the query can fail
                    // on its own terms first.
                    var queryTimeout = OfficialBrowserTransport.QueryTimeoutMilliseconds(timeoutSeconds);
                    // The query script is built by the browser call when it dispatches, so the
                    // granted start time and the expiry are read at sending time; its reply
                    // comes back as the reply's Raw.
                    var loop = new LoopState { queryTimeout = queryTimeout, queryArgs = queryArgs };
                    Func<string> query = loop.BuildScript;
                    reply = null;
                    string bridgeFailure = null;
                    // Only query_bridge_timeout and bridge_failed are caught; every other stop
                    // state propagates unchanged.
                    try { reply = await scope.LoginRecovery.Browser.CallAsync(query, scope.BrowserSession, false, queryTimeout + 5000, scope, cancel, true, false, false, true, false).ConfigureAwait(false); }
                    catch (OfficialLoginStoppedException ex) { if (ex.State != "query_bridge_timeout" && ex.State != "bridge_failed") throw; bridgeFailure = ex.State; }
                    if (bridgeFailure != null)
                    {
                        // The first bridge failure gets one timeout recovery. After it, verifying
                        // follows whether that recovery actually logged in. A second failure, or a
                        // recovery that declines, ends the call with the bridge state.
                        if (!recoveryUsed)
                        {
                            recoveryUsed = true;
                            if (await RecoverTimedOutAuthenticationAsync(scope, options, cancel).ConfigureAwait(false)) { verifying = scope.LoginAttempted; scope.ReportStage("query:retrying"); continue; }
                        }
                        throw new OfficialLoginStoppedException(bridgeFailure);
                    }
                    e = scope.ReadAttempt(reply.Raw, kind, false, started, watch.ElapsedMilliseconds);
                    if (scope.AccountRouter != null) scope.AccountRouter.ObserveResponse(scope, e);
                    // An empty failure code means the response gives no routing reason. A
                    // successful switch clears the per-session flags so the new account prepares
                    // its page and authorization again.
                    string routeFailure = OfficialAccountRouter.FailureCode(e);
                    if (scope.AccountRouter != null && routeFailure.Length > 0 && await scope.AccountRouter.TrySwitchAsync(scope, e, routeFailure, cancel).ConfigureAwait(false))
                    {
                        verifying = false;
                        queryPagePrepared = false;
                        queryAuthorizationPrepared = false;
                        continue;
                    }
                    // query_retried is logged only when a request actually went out after a
                    // recovered login.
                    if (verifying && e.RequestSent) scope.LoginEvent("query_retried", "retry", true, null, "查询官网费用(浏览器会话)");
                    // RetryReason is login_recovered when this call logged in, otherwise
                    // authentication_retry for recheck, explicit or timeout-recovered passes.
                    if (verifying || scope.RecheckAuthenticationOnly || scope.ExplicitLoginRetry || recoveryUsed) { e.Retried = true; e.RetryReason = verifying ? "login_recovered" : "authentication_retry"; }
                    // HTTP 401, or HTTP 200 with service code 401, maps to token_expired. Reply
                    // state authentication_unavailable maps to token_missing and login_page to
                    // login_page. Anything else gives an empty trigger. So HTTP 200 with service
                    // 401 counts as token_expired even when the reply state is response_received.
                    string trigger = e.HttpStatus == 401 || (e.HttpStatus == 200 && e.ServiceCode == 401) ? "token_expired" : reply.State == "authentication_unavailable" ? "token_missing" : reply.State == "login_page" ? "login_page" : "";
                    if (trigger.Length > 0)
                    {
                        scope.AuthTrigger = trigger;
                        scope.Record(e, "not_attempted", "preserved");
                        // After a login in this call, or in a recheck, a further rejection is not
                        // answered with another login. Only an account switch is tried, never in
                        // recheck, before stopping. Outside recheck, token_expired is reported as
                        // query_authentication_rejected.
                        if (verifying || scope.LoginAttempted || scope.RecheckAuthenticationOnly)
                        {
                            if (!scope.RecheckAuthenticationOnly && scope.AccountRouter != null && await scope.AccountRouter.TrySwitchAsync(scope, e, "authentication_rejected", cancel).ConfigureAwait(false))
                            {
                                verifying = false;
                                queryPagePrepared = false;
                                queryAuthorizationPrepared = false;
                                continue;
                            }
                            string id = !scope.RecheckAuthenticationOnly && trigger == "token_expired" ? "query_authentication_rejected" : trigger;
                            scope.LoginEvent(id, "authentication");
                            throw new OfficialLoginStoppedException(id);
                        }
                        // Without automatic recovery or an explicit retry, a rejected session ends
                        // as login_disabled and no login is started.
                        if (!options.AutoLoginRecovery && !scope.ExplicitLoginRetry)
                        {
                            scope.LoginEvent("login_disabled", "finish");
                            throw new OfficialLoginStoppedException("login_disabled");
                        }
                        // This is the only in-loop login for a rejected session. Because
                        // LoginAttempted is set, the next rejection goes to the branch above.
                        scope.LoginAttempted = true;
                        if (scope.AuthenticationAttemptStarted != null) scope.AuthenticationAttemptStarted();
                        string recovered = await scope.LoginRecovery.RecoverAsync(scope, cancel, true).ConfigureAwait(false);
                        scope.LastLoginState = recovered;
                        if (recovered != "query_candidate_ready")
                        {
                            scope.LoginEvent(recovered, "finish");
                            throw new OfficialLoginStoppedException(recovered);
                        }
                        scope.CheckControl(cancel);
                        verifying = true;
                        continue;
                    }
                    // Operator precedence groups this as full success, or recovery already used,
                    // or HTTP 429. Any of these exits the loop with the current reply, so a pass
                    // after recovery is never retried again.
                    if (e.HttpStatus == 200 && e.ServiceCode == 200 && reply.State == "response_received" || recoveryUsed || e.HttpStatus == 429) break;
                    // Service code 429, or a reply state outside the listed transient ones, also
                    // exits. Listed states, including response_received with non-success codes,
                    // get one timeout recovery.
                    if (e.ServiceCode == 429 || !new[] { "request_timeout", "request_failed", "non_json_response", "http_error", "response_received", "bridge_failed", "page_loading", "wrong_page" }.Contains(reply.State)) break;
                    // recoveryUsed is set before recovering, so the next pass exits at the first
                    // check whatever it returns.
                    recoveryUsed = true;
                    if (!await RecoverTimedOutAuthenticationAsync(scope, options, cancel).ConfigureAwait(false)) break;
                    scope.Record(e, "not_attempted", "preserved");
                    verifying = scope.LoginAttempted;
                    scope.ReportStage("query:retrying");
                }
                // Only a call that logged in, rechecked or was explicit can mark the login
                // verified, and only on HTTP 200, service 200 and response_received.
                if (verifying || scope.RecheckAuthenticationOnly || scope.ExplicitLoginRetry)
                {
                    if (e.HttpStatus == 200 && e.ServiceCode == 200 && reply.State == "response_received")
                    {
                        scope.LoginVerified = true;
                        if (scope.AuthenticationVerified != null) scope.AuthenticationVerified();
                        scope.LoginEvent("login_verified", "authentication", null, null, "查询官网费用(浏览器会话)");
                    }
                }
                // A known login state with HTTP status 0 is recorded and raised as a stop with
                // that state instead of being returned.
                if (reply.State != "response_received" && OfficialLoginStates.Values.Contains(reply.State) && e.HttpStatus == 0)
                {
                    scope.Record(e, "not_attempted", "preserved");
                    throw new OfficialLoginStoppedException(reply.State);
                }
                // Everything else returns, including 429s and failures left after recovery;
                // callers judge success from Event.
                return new BrowserAttempt { Raw = reply.Raw, Event = e };
            }

            /// <summary>
            /// Returns true only when the caller may retry the same request. It needs a recovery
            /// object, automatic recovery, no login yet in this call, a non-recheck run and a
            /// session with a positive TabId and known environment. BeginTimeoutRecovery may still
            /// refuse.
            /// </summary>
            internal static async Task<bool> RecoverTimedOutAuthenticationAsync(
                OfficialRequestContext scope,
                OfficialQuerySettings options,
                CancellationToken cancel)
            {
                if (scope.LoginRecovery == null || !options.AutoLoginRecovery || scope.LoginAttempted || scope.RecheckAuthenticationOnly || scope.BrowserSession == null || scope.BrowserSession.TabId <= 0 || !scope.BrowserSession.EnvironmentKnown) return false;
                if (!scope.LoginRecovery.Browser.BeginTimeoutRecovery(scope)) return false;
                // UnknownTransport is cleared only on paths that can lead to a retry. The finally
                // block restores it and calls ReleaseLoginTurn whenever no retry is ready; on
                // true, ReleaseLoginTurn is skipped.
                bool previousUnknown = scope.UnknownTransport;
                bool retryReady = false;
                try
                {
                    // session_check_ready means the session survived the timeout, so the retry
                    // goes ahead without a login.
                    var check = await scope.LoginRecovery.Browser.CheckTimedOutSessionAsync(scope, cancel).ConfigureAwait(false);
                    if (check.State == "session_check_ready")
                    {
                        scope.CheckControl(cancel);
                        scope.UnknownTransport = false;
                        retryReady = true;
                        return true;
                    }
                    // token_expired, token_missing and login_page pass through unchanged, and
                    // session_user_unavailable becomes auth_required. Any other check state gives
                    // no trigger and no retry.
                    string trigger = check.State == "token_expired" ? "token_expired" : check.State == "token_missing" ? "token_missing" : check.State == "login_page" ? "login_page" : check.State == "session_user_unavailable" ? "auth_required" : "";
                    // LoginAttempted is checked again after the await, since the session check may
                    // have run concurrently with another login.
                    if (trigger.Length == 0 || scope.LoginAttempted) return false;
                    scope.AuthTrigger = trigger;
                    scope.LoginEvent(check.State, "authentication", null, null, "官网浏览器操作(安全)");
                    scope.UnknownTransport = false;
                    scope.LoginAttempted = true;
                    if (scope.AuthenticationAttemptStarted != null) scope.AuthenticationAttemptStarted();
                    // The login result is kept in LastLoginState. Only query_candidate_ready
                    // allows the retry; any other state is logged as a finish.
                    scope.LastLoginState = await scope.LoginRecovery.RecoverAsync(scope, cancel, true).ConfigureAwait(false);
                    scope.CheckControl(cancel);
                    retryReady = scope.LastLoginState == "query_candidate_ready";
                    if (!retryReady) scope.LoginEvent(scope.LastLoginState, "finish", null, null, "官网浏览器操作(安全)");
                    return retryReady;
                }
                catch (OfficialPauseBeforeRequestException) { throw; }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    scope.LoginEvent("session_check_unavailable", "authentication", null, ex, "官网浏览器操作(安全)");
                }
                finally { if (!retryReady) { scope.UnknownTransport = previousUnknown; scope.ReleaseLoginTurn(); } }
                return false;
            }

            /// <summary>
            /// Candidates are job items with an authentication trigger first, then every stored
            /// patent; with no job only the store is used. The first normalized number of twelve
            /// digits followed by a digit or X is chosen. An empty string means no usable patent.
            /// </summary>
            internal static async Task<string> TestAutomaticLoginAsync(IStepContext context, PatentStore store, OfficialLoginRecovery recovery, OfficialQuerySettings settings, OfficialQueryJob job, Action<string> phase, CancellationToken cancel, OfficialQueryDiagnostics runDiagnostics = null)
            {
                var diagnostics = runDiagnostics ?? new OfficialQueryDiagnostics(store.DataDirectory);
                var candidates = (job == null ? Enumerable.Empty<string>() : job.Items.Where(i => OfficialLoginStates.IsAuthentication(i.AuthenticationTrigger)).Select(i => i.ApplicationNumber)).Concat(store.Load().Patents.Select(p => p.ApplicationNumber));
                string number = candidates.Select(CnipaClient.NormalizeApplicationNumber).FirstOrDefault(n => Regex.IsMatch(n ?? "", "^[0-9]{12}[0-9X]$")) ?? "";
                // Progress stages starting with login: are forwarded without that prefix, so
                // login:waiting becomes waiting. Every other stage is reported as login_verifying.
                var scope = new OfficialRequestContext(Guid.NewGuid().ToString("N"), number, false, new OfficialHttpScheduler(store.DataDirectory, null), diagnostics, value => { if (phase != null) phase(value.StartsWith("login:", StringComparison.Ordinal) ? value.Substring(6) : "login_verifying"); }, () => cancel.IsCancellationRequested);
                new OfficialAccountRouter(new OfficialQueryStateStore(store.DataDirectory)).Bind(scope, settings, settings.DefaultAccountId, false);
                scope.LoginRecovery = recovery;
                scope.UseInstalledLoginAction = false;
                // The token_missing trigger and ExplicitLoginRetry make the later query treat this
                // run as an explicit login retry.
                scope.AuthTrigger = "token_missing";
                scope.LoginAttempted = false;
                scope.ExplicitLoginRetry = true;
                scope.RequestGapSeconds = settings.EffectiveRequestGapSeconds;

                try
                {
                    scope.LoginEvent("login_preparing", "target_selection", null, null, "官网浏览器操作(安全)");
                    // Login runs before any query. A state other than query-ready is returned as
                    // the result instead of being thrown.
                    scope.LoginAttempted = true;
                    string beginState = await recovery.RecoverAsync(scope, cancel, true).ConfigureAwait(false);
                    if (beginState != "query_candidate_ready") return beginState;
                    scope.LoginEvent("target_selected", "target_selection", null, null, "官网浏览器操作(安全)");
                    // The page is inspected after login. storage_unavailable is returned directly,
                    // and any other non-ready state gets one more login attempt.
                    var page = await recovery.Browser.PageAsync("inspect", null, scope, cancel).ConfigureAwait(false);
                    if (page.State != "query_candidate_ready")
                    {
                        if (page.State == "storage_unavailable") return page.State;
                        scope.LoginAttempted = true;
                        string state = await recovery.RecoverAsync(scope, cancel, true).ConfigureAwait(false);
                        if (state != "query_candidate_ready")
                        {
                            scope.LoginEvent(state, "finish");
                            return state;
                        }
                    }
                    // The query runs with the object returned by Copy, carrying this scope as its
                    // RequestContext.
                    settings = settings.Copy();
                    settings.RequestContext = scope;
                    // Without a valid patent number the login has succeeded but cannot be proven
                    // by a query.
                    if (number.Length == 0)
                    {
                        scope.LoginEvent("login_unverified_no_patent", "authentication");
                        return "login_unverified_no_patent";
                    }
                    var item = job == null ? null : job.Items.FirstOrDefault(i => i.ApplicationNumber == number && OfficialLoginStates.IsAuthentication(i.AuthenticationTrigger));
                    // The stage comes from the matching job item when it is basic, search or fee;
                    // otherwise basic is used.
                    string stage = item != null && new[] { "basic", "search", "fee" }.Contains(item.Stage) ? item.Stage : "basic";
                    var attempt = await QueryBrowserWithAccountRouterCoreAsync(context, CnipaClient.NormalizeApplicationNumber(number), stage, settings.RequestTimeoutSeconds, settings, cancel).ConfigureAwait(false);
                    // The same full-success test as the query loop: HTTP 200, service 200 and a
                    // response_received reply.
                    bool verified = attempt.Event != null && attempt.Event.HttpStatus == 200 && attempt.Event.ServiceCode == 200 && new OfficialBrowserReply(attempt.Raw).State == "response_received";
                    scope.Record(attempt.Event, verified ? "ok" : "failed", "preserved");
                    scope.LoginEvent(verified ? "login_verified" : "login_failed", "authentication", null, null, "查询官网费用(浏览器会话)");
                    return verified ? "login_verified" : "login_failed";
                }
                catch (OfficialLoginStoppedException ex)
                {
                    scope.LoginEvent(ex.State, "finish");
                    return ex.State;
                }
                catch (OperationCanceledException)
                {
                    scope.LoginEvent("login_cancelled", "cancel");
                    throw;
                }
                finally { scope.ReleaseLoginTurn(); }
            }

            /// <summary>
            /// Looks through the interfaces of NativeContext for a RunSpAsync(string, IDictionary)
            /// method and uses the first one returning Task&lt;IDictionary&lt;string,
            /// object&gt;&gt;. Otherwise it runs the synchronous RunSp on the thread pool.
            /// Exceptions from the reflected method arrive wrapped in TargetInvocationException.
            /// </summary>
            internal static Task<IDictionary<string, object>> RunSpCompatAsync(
                IStepContext context, string name, IDictionary<string, object> args)
            {
                foreach (var iface in context.NativeContext.GetType().GetInterfaces())
                {
                    var method = iface.GetMethod("RunSpAsync", new[] { typeof(string), typeof(IDictionary<string, object>) });
                    if (method == null) continue;
                    var result = method.Invoke(context.NativeContext, new object[] { name, args }) as Task<IDictionary<string, object>>;
                    if (result != null) return result;
                }
                return Task.Run(() => context.RunSp(name, args));
            }

            /// <summary>
            /// Runs the automatic ledger check: AutomaticRunState takes the run's store, input mode,
            /// host context and UI dispatcher, and its RunAsync returns the problem text, or an
            /// empty string, once the check, its notice and any ledger windows it opened are done.
            /// </summary>
            private static Task<string> RunAutomaticAsync(PatentStore store, IStepContext context, string input, Dispatcher dispatcher)
            {
                return new AutomaticRunState { store = store, input = input, context = context, dispatcher = dispatcher }.RunAsync();
            }
        }
        #endregion
    }
}
