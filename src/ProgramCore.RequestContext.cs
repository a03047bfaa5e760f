/*
 * Drives the browser side of a single patent query. An OfficialRequestContext holds the job,
 * patent key, account and bound browser session, and the query code calls its methods in order.
 * PrepareBrowserAsync first waits out the account's not-before time. It then rebinds a managed
 * Chrome process, or probes an existing connection and launches Chrome with a profile, and finally
 * polls the bridge until it reports browser_connection_ready. BeforeAsync gates each HTTP stage on
 * the account wait and on the gap kept by the shared scheduler. LoginEvent, TargetDiagnostic and
 * PageDiagnostic turn progress into diagnostic events, which Diagnostic completes with context
 * defaults before recording them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Linq;
using Math = System.Math;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialRequestContext
        {
            public string ApplicantSearchName = "";
            /// <summary>
            /// Only the "legacy" account may fall back to the "Default" Chrome profile in
            /// PrepareBrowserAsync. Any other account without a profile directory stops with
            /// browser_profile_not_configured.
            /// </summary>
            public string AccountId = "legacy";
            public string AccountEnvironment = "";
            public string Browser = "chrome";
            public readonly HashSet<string> AttemptedAccountIds = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Empty means no explicit profile. A non-empty value makes the launch go through
            /// EnsureProfileChrome instead of EnsureDefaultChrome.
            /// </summary>
            public string ChromeProfileDirectory = "";
            /// <summary>
            /// Holds the connection identities for which a window-creating probe was requested and
            /// not yet settled. Adding to the set limits each identity to one such request. Entries
            /// are removed once the connection is ready, or when the bridge says the bootstrap was
            /// not dispatched.
            /// </summary>
            private readonly HashSet<string> connectionBootstraps = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Copied into target and page diagnostics so each event can be matched to the bridge
            /// call that produced its reply.
            /// </summary>
            public string LastBridgeCallId = "";
            /// <summary>
            /// Set only by BeforeAsync, and only for the basic, search and fee stages. Other stage
            /// names leave the previous value in place.
            /// </summary>
            public string QueryStage = "";
            public string AuthTrigger = "";
            /// <summary>
            /// Overwritten by every LoginEvent, including purely informational states, so it holds
            /// the latest state rather than the latest failure.
            /// </summary>
            public string LastLoginState = "";
            public string LastInspectedPageState = "";
            public string InstalledLoginBaselineIds = "";
            public string InstalledLoginEnvironment = "";
            /// <summary>
            /// SavedStage appends each stage at most once, in the order stages were first saved.
            /// </summary>
            public List<string> CompletedStages = new List<string>();
            public string TransientRetryReason = "server_5xx";
            public int RequestGapSeconds = 2;
            /// <summary>
            /// ReportStage stores a null stage here as empty, while stageChanged still receives the
            /// null.
            /// </summary>
            internal string CurrentReportedStage = "";
            /// <summary>
            /// Key and RunId are taken from logs once, here. Diagnostic later uses them to fill
            /// events that arrive without a patent key or run id.
            /// </summary>
            public OfficialRequestContext(string jobId, string number, bool force, OfficialHttpScheduler scheduler,
                OfficialQueryDiagnostics logs, Action<string> stageChanged, Func<bool> stop)
            {
                JobId = jobId; Number = number; Force = force; this.scheduler = scheduler; this.logs = logs;
                this.stageChanged = stageChanged; this.stop = stop; Key = logs.PatentKey(number); RunId = logs.CurrentRunId;
            }
            /// <summary>
            /// There are two paths. With a ManagedBrowser, the managed process is rebound and its
            /// connection awaited. Otherwise an existing connection may be reused, and if not,
            /// Chrome is launched and its connection awaited. Every path begins with the account
            /// wait, and both waiting paths allow 20000 ms, polled every 400 ms.
            /// </summary>
            public async Task PrepareBrowserAsync(CancellationToken cancel)
            {
                await WaitForAccountAsync(cancel).ConfigureAwait(false);
                if (ManagedBrowser != null)
                {
                    await EnsureManagedBrowserAsync(cancel).ConfigureAwait(false);
                    await WaitForBrowserConnectionAsync(cancel, 20000, 400).ConfigureAwait(false);
                    CheckControl(cancel);
                    return;
                }
                // With an explicit profile or environment, a running browser is probed first, so a
                // ready connection returns without launching anything.
                if (!string.IsNullOrEmpty(ChromeProfileDirectory) || OfficialAccountProfile.ExplicitEnvironment(AccountEnvironment))
                {
                    OfficialBrowserReply probe = await ProbeBrowserConnectionAsync(cancel).ConfigureAwait(false);
                    if (probe.State == "browser_connection_ready")
                        return;
                    // Only the two disconnected-style states justify a launch. Any other probe
                    // state ends the query, using that state as the stop reason.
                    if (!new[] { "browser_disconnected", "connection_metadata_unavailable" }.Contains(probe.State))
                        throw new OfficialLoginStoppedException(probe.State);
                    if (string.IsNullOrEmpty(ChromeProfileDirectory))
                    {
                        // Applied only after a disconnected probe: the legacy account gets the
                        // "Default" profile, and any other account stops.
                        if (AccountId != "legacy")
                            throw new OfficialLoginStoppedException("browser_profile_not_configured");
                        ChromeProfileDirectory = "Default";
                    }
                }
                bool launched;
                try
                {
                    // Launching blocks, so it runs on the thread pool. The launch delegate checks
                    // control again before acting.
                    launched = await Task.Run(() =>
                    {
                        CheckControl(cancel);
                        // When the StartDefaultBrowser hook is set, it replaces the whole launch
                        // and its return value is used as launched.
                        if (StartDefaultBrowser != null)
                            return StartDefaultBrowser();
                        if (LoginRecovery == null)
                            throw new OfficialLoginStoppedException("login_not_configured");
                        LoginEvent("browser_starting", "browser_call", null, null, "启动官网Chrome(无需扩展)");
                        // Returns true when a process object was obtained. The Process handle is
                        // disposed right away, which releases the handle without ending Chrome.
                        Func<string, string, bool> start = (executable, arguments) =>
                        {
                            CheckControl(cancel);
                            using (var process = OfficialManagedBrowser.StartBackgroundChrome(executable, arguments))
                                return process != null;
                        };
                        if (!string.IsNullOrEmpty(ChromeProfileDirectory))
                            return OfficialManagedBrowser.EnsureProfileChrome(ChromeProfileDirectory, start, Browser);
                        return OfficialManagedBrowser.EnsureDefaultChrome(start, Browser);
                    }, cancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (OfficialLoginStoppedException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    LoginEvent("browser_launch_failed", "browser_call", null, error, "启动官网Chrome(无需扩展)");
                    throw new OfficialLoginStoppedException("browser_launch_failed");
                }
                // When launched is false, no launch event is logged and the session is kept. The
                // connection wait below still runs.
                if (launched)
                {
                    LoginEvent("browser_launch_sent", "browser_call", null, null, "启动官网Chrome(无需扩展)");
                    // The new session keeps only the environment and cookie store of the old
                    // binding. Tab and window ids are cleared, and SaveSession re-stamps the
                    // browser name.
                    if (BrowserSession != null)
                        SaveSession(new OfficialBrowserSession
                        {
                            Browser=Browser, Environment=BrowserSession.Environment,
                            EnvironmentKnown=BrowserSession.EnvironmentKnown, CookieStoreId=BrowserSession.CookieStoreId
                        });
                }
                await WaitForBrowserConnectionAsync(cancel, 20000, 400).ConfigureAwait(false);
                CheckControl(cancel);
            }
            /// <summary>
            /// Returns at once while the current managed process is alive. Otherwise it resolves a
            /// process through the ResolveManagedBrowser hook or ManagedBrowser.Ensure, and
            /// forwards Ensure's state callbacks as login events.
            /// </summary>
            internal async Task EnsureManagedBrowserAsync(CancellationToken cancel)
            {
                CheckControl(cancel);
                // Runs before the liveness check, so it runs even when the existing process is
                // reused.
                OfficialBrowserTransport.CheckPending(this);
                if (ManagedBrowserProcess != null && ManagedBrowserProcess.IsAlive)
                    return;
                LoginEvent("managed_browser_rebinding", "browser_call", null, null, "");
                OfficialManagedBrowserProcess process;
                try
                {
                    process = await Task.Run(() =>
                    {
                        CheckControl(cancel);
                        if (ResolveManagedBrowser != null)
                            return ResolveManagedBrowser(cancel);
                        return ManagedBrowser.Ensure(AccountId, false, false, cancel,
                            (state, error) => LoginEvent(state, "browser_call", null, error, ""));
                    }, cancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (OfficialLoginStoppedException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    LoginEvent("managed_browser_unavailable", "browser_call", null, error, "");
                    throw new OfficialLoginStoppedException("managed_browser_unavailable");
                }
                CheckControl(cancel);
                // A null or dead process counts as the same failure as a thrown error.
                if (process == null || !process.IsAlive)
                    throw new OfficialLoginStoppedException("managed_browser_unavailable");
                ManagedBrowserProcess = process;
                // A session that the new process does not own is cleared. This stops tab and
                // window ids from another process being used against it.
                if (BrowserSession != null && !process.OwnsSession(BrowserSession))
                    SaveSession(null);
            }
            /// <summary>
            /// Makes a single bridge call whose script only returns the ready state, so any other
            /// state comes from the bridge itself. The probe session copies the browser and
            /// environment but drops the bound tab, window and cookie-store ids.
            /// </summary>
            private async Task<OfficialBrowserReply> ProbeBrowserConnectionAsync(CancellationToken cancel)
            {
                if (LoginRecovery == null)
                    throw new OfficialLoginStoppedException("login_not_configured");
                OfficialBrowserSession bound = BrowserSession;
                OfficialBrowserSession probe = bound == null ? null : new OfficialBrowserSession
                {
                    Browser=Browser, Environment=bound.Environment, EnvironmentKnown=bound.EnvironmentKnown
                };
                return await LoginRecovery.Browser.CallAsync(() => "return {state:'browser_connection_ready',requestSent:false};",
                    probe, true, 1000, this, cancel, false, false, false, false, false).ConfigureAwait(false);
            }
            /// <summary>
            /// Polls until the bridge reports browser_connection_ready, sleeping retryMilliseconds
            /// between calls. With the defaults this allows about 20000 ms at 400 ms per retry,
            /// plus each call's own time. Without LoginRecovery it returns at once.
            /// </summary>
            internal async Task WaitForBrowserConnectionAsync(CancellationToken cancel, int timeoutMilliseconds = 20000, int retryMilliseconds = 400)
            {
                if (LoginRecovery == null)
                    return;
                Stopwatch startup = Stopwatch.StartNew();
                bool bootstrap = false;
                bool nativeWindowChecked = false;
                // The key for connectionBootstraps. For example, "chrome|legacy||0" is the legacy
                // account with no environment and no managed process.
                string identity = Browser + "|" + AccountId + "|" + AccountEnvironment + "|" +
                    (ManagedBrowserProcess == null ? 0 : ManagedBrowserProcess.Id).ToString(CultureInfo.InvariantCulture);
                while (true)
                {
                    CheckControl(cancel);
                    OfficialBrowserSession bound = BrowserSession;
                    OfficialBrowserSession probe = bound == null ? null : new OfficialBrowserSession
                    {
                        Browser=Browser, Environment=bound.Environment, EnvironmentKnown=bound.EnvironmentKnown
                    };
                    // Window creation is requested only when the previous round asked for a
                    // bootstrap and this identity was newly added to the set.
                    bool createWindow = bootstrap && connectionBootstraps.Add(identity);
                    OfficialBrowserReply ready = await LoginRecovery.Browser.CallAsync(() => "return {state:'browser_connection_ready',requestSent:false};",
                        probe, true, 1000, this, cancel, false, false, createWindow, false, false).ConfigureAwait(false);
                    // A bootstrap that was never dispatched is forgotten, so a later round can
                    // request it again.
                    if (createWindow && ready.True("bootstrapNotDispatched"))
                        connectionBootstraps.Remove(identity);
                    if (ready.State == "browser_connection_ready")
                    {
                        connectionBootstraps.Remove(identity);
                        return;
                    }
                    // Runs at most once per wait, and only for a managed process at least 1200 ms
                    // into startup. It also needs the bridge to report explicitly that no request
                    // was sent, with a disconnected-style state. A missing requestSent does not
                    // trigger it.
                    if (!nativeWindowChecked && ManagedBrowser != null && ManagedBrowserProcess != null &&
                        startup.ElapsedMilliseconds >= 1200 && ready.Boolean("requestSent") == false &&
                        (ready.State == "browser_disconnected" || ready.State == "connection_metadata_unavailable"))
                    {
                        nativeWindowChecked = true;
                        bool opened = await Task.Run(() => ManagedBrowser.EnsureBackgroundWindow(AccountId, ManagedBrowserProcess, cancel), cancel).ConfigureAwait(false);
                        CheckControl(cancel);
                        if (opened)
                            LoginEvent("browser_launch_sent", "browser_call", null, null, "");
                    }
                    // Polling continues only for the three retryable states and within the
                    // timeout. For example, if the state is still browser_disconnected after 20000
                    // ms, the query stops with browser_disconnected.
                    if (!new[] { "browser_disconnected", "connection_metadata_unavailable", "managed_browser_setup_required" }.Contains(ready.State) ||
                        startup.ElapsedMilliseconds >= timeoutMilliseconds)
                        throw new OfficialLoginStoppedException(ready.State);
                    // The next round requests a bootstrap window only for a non-disconnected
                    // retryable state on an identity not already bootstrapping. A plain
                    // browser_disconnected never asks for a window.
                    bootstrap = ready.State != "browser_disconnected" && !connectionBootstraps.Contains(identity);
                    await Task.Delay(retryMilliseconds, cancel).ConfigureAwait(false);
                }
            }
            /// <summary>
            /// Sleeps in slices of at most 500 ms until AccountNotBeforeUtc and reports
            /// waiting:account for each slice. For example, 1200 ms remaining gives 500, 500 and
            /// 200. The 1 ms floor keeps the delay positive if the deadline passes between the
            /// check and the subtraction.
            /// </summary>
            public async Task WaitForAccountAsync(CancellationToken cancel)
            {
                while (AccountNotBeforeUtc.HasValue && DateTime.UtcNow < AccountNotBeforeUtc.Value)
                {
                    CheckControl(cancel);
                    if (stageChanged != null) stageChanged("waiting:account");
                    await Task.Delay((int)Math.Min(500d, Math.Max(1d, (AccountNotBeforeUtc.Value - DateTime.UtcNow).TotalMilliseconds)), cancel).ConfigureAwait(false);
                }
                // Runs even when there was nothing to wait for, so a stop or cancellation is still
                // honored before the caller continues.
                CheckControl(cancel);
            }
            /// <summary>
            /// Fills any fields the caller left empty with this context's account, run, job and
            /// patent key. The event name defaults to "checkpoint", the recovery intent is derived,
            /// and Force is filled only when unset. The event object passed in is changed in place.
            /// </summary>
            public void Diagnostic(OfficialQueryDiagnosticEvent e)
            {
                if (e == null)
                    return;
                try
                {
                    if (string.IsNullOrEmpty(e.AccountId))
                        e.AccountId = AccountId;
                    if (string.IsNullOrEmpty(e.RunId))
                        e.RunId = RunId;
                    if (string.IsNullOrEmpty(e.JobId))
                        e.JobId = JobId;
                    if (string.IsNullOrEmpty(e.PatentKey))
                        e.PatentKey = Key;
                    if (string.IsNullOrEmpty(e.EventName))
                        e.EventName = "checkpoint";
                    // verify_only takes precedence over login_retry. When neither flag is set the
                    // intent is automatic.
                    if (string.IsNullOrEmpty(e.RecoveryIntent))
                        e.RecoveryIntent = RecheckAuthenticationOnly ? "verify_only" : ExplicitLoginRetry ? "login_retry" : "automatic";
                    if (!e.Force.HasValue)
                        e.Force = Force;
                    // Any exception from filling or recording is discarded, so diagnostics never
                    // abort the query that produced them.
                    logs.TryRecord(e);
                }
                catch
                {
                }
            }
            /// <summary>
            /// The stop callback is checked before the token. A pause therefore raises
            /// OfficialPauseBeforeRequestException even if cancellation was also requested.
            /// </summary>
            public void CheckControl(CancellationToken cancel)
            {
                if (stop != null && stop())
                    throw new OfficialPauseBeforeRequestException();
                cancel.ThrowIfCancellationRequested();
            }
            public void ReportStage(string stage)
            {
                CurrentReportedStage = stage ?? "";
                if (stageChanged != null) stageChanged(stage);
            }
            /// <summary>
            /// Binds the session to this context and notifies SessionSaved only when the session
            /// differs from the last one persisted. Saving the same tab twice notifies once. The
            /// passed session is changed in place: its browser name is normalized, and it is
            /// stamped with the managed process id and start ticks when a process exists.
            /// </summary>
            public void SaveSession(OfficialBrowserSession session)
            {
                if (session != null)
                    session.Browser = OfficialManagedBrowser.NormalizeBrowser(Browser);
                if (session != null && ManagedBrowserProcess != null)
                {
                    session.BrowserProcessId = ManagedBrowserProcess.Id;
                    session.BrowserStartedTicks = ManagedBrowserProcess.StartedTicks;
                }
                BrowserSession = session;
                if (_sessionPersisted && SameSession(_persistedSession, session))
                    return;
                if (SessionSaved != null) SessionSaved(session);
                // The snapshot is a copy, so later changes to the caller's object cannot make the
                // next comparison wrongly report that nothing changed.
                _persistedSession = session == null ? null : new OfficialBrowserSession
                {
                    Browser=session.Browser, TabId=session.TabId, WindowId=session.WindowId,
                    BrowserProcessId=session.BrowserProcessId, BrowserStartedTicks=session.BrowserStartedTicks,
                    CookieStoreId=session.CookieStoreId, Environment=session.Environment,
                    EnvironmentKnown=session.EnvironmentKnown, LoginOpenerTabId=session.LoginOpenerTabId,
                    LoginBaselineTabIds=session.LoginBaselineTabIds,
                    LoginTrackingUntilUtc=session.LoginTrackingUntilUtc
                };
                // Without a listener, no save counts as persisted. Each later save then skips the
                // comparison and refreshes the snapshot.
                _sessionPersisted = SessionSaved != null;
            }
            /// <summary>
            /// A null session equals only another null. Otherwise every persisted field must match.
            /// </summary>
            private static bool SameSession(OfficialBrowserSession a,OfficialBrowserSession b) =>
                a==null||b==null?ReferenceEquals(a,b):
                a.Browser==b.Browser&&a.TabId==b.TabId&&a.WindowId==b.WindowId&&
                a.BrowserProcessId==b.BrowserProcessId&&a.BrowserStartedTicks==b.BrowserStartedTicks&&
                a.CookieStoreId==b.CookieStoreId&&a.Environment==b.Environment&&
                a.EnvironmentKnown==b.EnvironmentKnown&&a.LoginOpenerTabId==b.LoginOpenerTabId&&
                a.LoginBaselineTabIds==b.LoginBaselineTabIds&&
                a.LoginTrackingUntilUtc==b.LoginTrackingUntilUtc;
            /// <summary>
            /// StageSaved fires on every call, even for a stage already in CompletedStages.
            /// </summary>
            public void SavedStage(string stage)
            {
                if (!CompletedStages.Contains(stage)) CompletedStages.Add(stage);
                if (StageSaved != null) StageSaved(stage);
            }
            /// <summary>
            /// Records the state as the latest login state, reports "login:" plus the state, and
            /// emits a login-stage event.
            /// </summary>
            public void LoginEvent(string state, string phase, bool? configured = null, Exception error = null, string subprogram = "",
                string browserErrorType = "", string eventName = "", long? bridgeDurationMs = null,
                bool? executionSucceeded = null, bool? resultPresent = null, string decisionCode = "")
            {
                LastLoginState = state;
                if (stageChanged != null) stageChanged("login:" + state);
                // FailureKind is empty for the listed progress states and is the state itself
                // otherwise. Outcome is "skipped" for login_cancelled, "success" for
                // login_verified, query_retried and queue_continued, "info" for the progress list,
                // and "failure" for anything else. For example, login_submitted gives info, while
                // an unlisted state gives a failure named after itself. ExceptionType is the
                // innermost exception type, or browserErrorType when there is no exception.
                Diagnostic(new OfficialQueryDiagnosticEvent
                {
                    JobId=JobId, PatentKey=Key, RequestId=Guid.NewGuid().ToString("N"), Stage="login",
                    Path="", RawState=state, LoginPhase=phase, EventName=eventName,
                    BridgeDurationMs=bridgeDurationMs, ExecutionSucceeded=executionSucceeded,
                    ResultPresent=resultPresent, DecisionCode=decisionCode,
                    TriggerReason=AuthTrigger,
                    DefaultAccountConfigured=configured, ExceptionType=error == null ? browserErrorType : error.GetBaseException().GetType().Name,
                    SubprogramName=subprogram, FailureKind=new[]{
                        "managed_browser_rebinding","managed_browser_reused","managed_browser_record_stale",
                        "managed_browser_launch_handoff","browser_starting","browser_launch_sent",
                        "browser_connection_ready","managed_browser_connected","slider_waiting","slider_loading",
                        "slider_retrying","slider_retry_ready","login_queued",
                        "query_session_preparing","slider_verification","slider_attempted","business_candidate_ready",
                        "installed_login_started","installed_login_finished","installed_login_returned","login_snapshot_ready",
                        "query_page_preparing","target_page_replacing","login_cancelled",
                        "login_preparing","target_selected","account_type_selected","form_filled",
                        "login_submitted","waiting_verification","login_verifying","query_candidate_ready",
                        "login_query_tab_selected","login_unverified_no_patent",
                        "login_form_ready","login_page_preparing","page_loading","target_page_loading",
                        "login_verified","query_retried","queue_continued"}.Contains(state)?"":state,
                    Action=state=="login_cancelled"?"cancelled":"none",
                    Outcome=state=="login_cancelled"?"skipped":
                        new[]{"login_verified","query_retried","queue_continued"}.Contains(state)?"success":
                        new[]{"managed_browser_rebinding","managed_browser_reused","managed_browser_record_stale",
                              "managed_browser_launch_handoff","browser_starting","browser_launch_sent",
                              "browser_connection_ready","managed_browser_connected","slider_waiting","slider_loading",
                              "slider_retrying","slider_retry_ready","login_queued",
                              "query_session_preparing","slider_verification","slider_attempted","business_candidate_ready",
                              "installed_login_started","installed_login_finished","installed_login_returned","login_snapshot_ready",
                              "query_page_preparing","target_page_replacing","login_cancelled",
                              "login_preparing","target_selected","account_type_selected","form_filled","login_submitted",
                              "waiting_verification","login_verifying","query_candidate_ready",
                              "login_query_tab_selected","login_unverified_no_patent",
                              "login_form_ready","login_page_preparing","page_loading","target_page_loading"}.Contains(state)?"info":"failure",
                    AuthenticationVerified=state=="login_verified" ? true : null
                });
            }
            /// <summary>
            /// Records how the query tab was resolved. DecisionSource uses the explicit source
            /// first, then managed_resolution when there is no reply, then the reply's
            /// decisionSource, then background_target. Five target states count as info and all
            /// others as failures named by their state. Counts that are empty or the literal "null"
            /// become absent, and tri-state flags are set only for exact true or false text.
            /// </summary>
            public void TargetDiagnostic(string state, string operation, OfficialBrowserReply reply, string source="")
            {
                OfficialBrowserSession session=BrowserSession;
                Diagnostic(new OfficialQueryDiagnosticEvent
                {
                    JobId=JobId, PatentKey=Key, RequestId=Guid.NewGuid().ToString("N"),
                    BridgeCallId=LastBridgeCallId, Stage="login", Path="", RawState=state,
                    LoginPhase="target_resolution", TriggerReason=AuthTrigger,
                    TargetOperation=operation,
                    DecisionSource=source.Length>0?source:
                        reply==null?"managed_resolution":
                        string.IsNullOrEmpty(reply.Text("decisionSource"))?"background_target":reply.Text("decisionSource"),
                    ObservedTabIdType=reply==null?"":reply.Text("observedTabIdType"),
                    ObservedWindowIdType=reply==null?"":reply.Text("observedWindowIdType"),
                    TargetWindowMatches=reply!=null&&new[]{"true","false"}.Contains(reply.Text("targetWindowMatches"))?reply.True("targetWindowMatches"):(bool?)null,
                    ConnectionOk=ReplyBool(reply,"connectionOk"),
                    TargetLookupOk=ReplyBool(reply,"targetLookupOk"),
                    TargetIdMatches=ReplyBool(reply,"targetIdMatches"),
                    EnvironmentMatches=ReplyBool(reply,"environmentMatches"),
                    ExecutionSucceeded=ReplyBool(reply,"executionSucceeded"),
                    ResultPresent=ReplyBool(reply,"resultPresent"),
                    RecoveryIntent=RecheckAuthenticationOnly?"verify_only":ExplicitLoginRetry?"login_retry":"automatic",
                    BoundTargetPresent=new bool?(session!=null&&session.TabId>0),
                    EnvironmentBound=new bool?(session!=null&&session.EnvironmentKnown||
                        OfficialAccountProfile.ExplicitEnvironment(AccountEnvironment)||ManagedBrowserProcess!=null),
                    LoginTrackingActive=new bool?(session!=null&&session.LoginOpenerTabId>0&&
                        session.LoginTrackingUntilUtc>DateTime.UtcNow),
                    QueryCandidateCount=reply!=null&&!string.IsNullOrEmpty(reply.Text("queryCandidateCount")) &&
                        reply.Text("queryCandidateCount")!="null"?(int?)reply.Integer("queryCandidateCount"):null,
                    LoginCandidateCount=reply!=null&&!string.IsNullOrEmpty(reply.Text("loginCandidateCount")) &&
                        reply.Text("loginCandidateCount")!="null"?(int?)reply.Integer("loginCandidateCount"):null,
                    TargetPageKind=reply==null?"":reply.Text("pageKind"), BrowserTabStatus=reply==null?"":reply.Text("browserTabStatus"),
                    BrowserTabFrozen=ReplyBool(reply,"browserTabFrozen"),
                    BrowserTabDiscarded=ReplyBool(reply,"browserTabDiscarded"),
                    Outcome=state=="target_selected"||state=="target_page_loading"||state=="target_status_pending"||
                        state=="target_rebound"||state=="target_rebind_started"?"info":"failure",
                    FailureKind=state=="target_selected"||state=="target_page_loading"||state=="target_status_pending"||
                        state=="target_rebound"||state=="target_rebind_started"?"":state,
                    WriteResult="preserved"
                });
            }
            /// <summary>
            /// Interlocked.Exchange lets only one caller take and dispose the held turn. Repeated
            /// or concurrent calls after that find null and do nothing.
            /// </summary>
            internal void ReleaseLoginTurn()
            {
                var held=System.Threading.Interlocked.Exchange(ref HeldLoginTurn,null);
                if(held!=null)held.Dispose();
            }
            /// <summary>
            /// Emits two events for one inspection: a login event carrying the page state, then a
            /// page-observation event. The reply must not be null. Empty count fields are recorded
            /// as absent rather than zero.
            /// </summary>
            public void PageDiagnostic(OfficialBrowserReply reply)
            {
                LoginEvent(reply.State, "page_inspection", null, null, "官网浏览器操作(安全)");
                Diagnostic(new OfficialQueryDiagnosticEvent
                {
                    JobId=JobId, PatentKey=Key, BridgeCallId=LastBridgeCallId,
                    Stage="login", Path="", RawState=reply.State, LoginPhase="page_observation",
                    DecisionSource="page_inspection", RecoveryIntent=RecheckAuthenticationOnly?"verify_only":
                        ExplicitLoginRetry?"login_retry":"automatic", PageVisible=ReplyBool(reply,"pageVisible"),
                    PageFocused=ReplyBool(reply,"pageFocused"),
                    TargetPageKind=reply.Text("pageKind"),
                    DocumentComplete=new[]{"true","false"}.Contains(reply.Text("documentComplete"))?reply.True("documentComplete"):(bool?)null,
                    PasswordFieldCount=string.IsNullOrEmpty(reply.Text("passwordFieldCount"))?null:(int?)reply.Integer("passwordFieldCount"),
                    SubmitButtonCount=string.IsNullOrEmpty(reply.Text("submitButtonCount"))?null:
                        (int?)reply.Integer("submitButtonCount"), Outcome="info"
                });
            }
            /// <summary>
            /// The account wait comes first. The stage is then recorded, "waiting:" plus the stage
            /// is reported during the scheduler gap, and the bare stage name is reported once the
            /// request may start.
            /// </summary>
            public async Task BeforeAsync(string stage, int gap, CancellationToken cancel)
            {
                await WaitForAccountAsync(cancel).ConfigureAwait(false);
                if (new[] { "basic", "search", "fee" }.Contains(stage)) QueryStage = stage;
                if (stageChanged != null) stageChanged("waiting:" + stage);
                await scheduler.WaitAsync(gap, stop, cancel).ConfigureAwait(false);
                if (stageChanged != null) stageChanged(stage);
            }
            /// <summary>
            /// "0" until the scheduler has started a request. After that, the Unix milliseconds of
            /// the last start as invariant text.
            /// </summary>
            public string PreviousMilliseconds { get { return scheduler.LastStarted == null ? "0" : OfficialHttpScheduler.UnixMilliseconds(scheduler.LastStarted.Value).ToString(CultureInfo.InvariantCulture); } }
            /// <summary>
            /// The earliest next start, gap seconds after the last start. For a gap of 2 and a last
            /// start at 1000 ms, this gives "3000".
            /// </summary>
            public string NotBeforeMilliseconds(int gap) { return scheduler.LastStarted == null ? "0" : OfficialHttpScheduler.UnixMilliseconds(scheduler.LastStarted.Value.AddSeconds(gap)).ToString(CultureInfo.InvariantCulture); }
            /// <summary>
            /// A missing member gives "". A string value is decoded, and any other kind returns its
            /// raw text, so the number 42 gives "42" and true gives "true".
            /// </summary>
            private static string Text(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key)
            {
                CnipaClient.JsonSpan value;
                if (!json.TryGetMember(obj, key, out value)) return "";
                return value.Kind=='"'?CnipaFeeMapper.DecodeString(json.Slice(value)):json.Slice(value);
            }
            /// <summary>
            /// Parses the same text Text returns, so quoted and unquoted numbers reach the parser
            /// alike. Missing or unparsable values give null.
            /// </summary>
            private static long? NumberValue(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key)
            {
                long value;
                return CnipaClient.TryParseInt64Value(Text(json,obj,key),out value)?value:(long?)null;
            }
            private static int? IntValue(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key)
            {
                int value;
                return CnipaClient.TryParseInt32Value(Text(json,obj,key),out value)?value:(int?)null;
            }
            /// <summary>
            /// Only the exact text "true" or "false" maps to a value. Anything else, including a
            /// missing member, gives null.
            /// </summary>
            private static bool? BoolValue(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key)
            {
                string text=Text(json,obj,key);
                return text=="true"?true:text=="false"?false:(bool?)null;
            }
            /// <summary>
            /// Treats a null reply like a missing key and gives null. Otherwise it uses the same
            /// exact true or false matching as BoolValue.
            /// </summary>
            private static bool? ReplyBool(OfficialBrowserReply reply,string key)
            {
                if(reply==null)return null;
                string text=reply.Text(key);
                return text=="true"?true:text=="false"?false:(bool?)null;
            }
        }
    }
}
