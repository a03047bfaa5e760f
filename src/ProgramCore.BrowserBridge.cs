/*
 * The one door from the query engine to the browser. CallAsync hands a script to the host
 * sub-program that the engine's own log labels name: "查询官网费用(浏览器会话)" for the fee, basic
 * and search query, "官网浏览器操作(安全)" for target, page and session operations. Every call
 * holds the action's OfficialV1BrowserTurn until the host really returns, gets a fresh call id in
 * scope.LastBridgeCallId, and reads the host's "response" output as an OfficialBrowserReply. A host
 * failure stops with bridge_failed; a query that outlives its limit stops with
 * query_bridge_timeout, marks the transport unknown and stays in pendingQueries until the host
 * finishes it, so no second query for the same browser account starts meanwhile.
 *
 * Arguments sent to the sub-program: script, world ("background", "main" or "user_script"),
 * timeoutMs, callId, browser, environment, environmentKnown, tabId, windowId, cookieStoreId,
 * browserProcessId, followLoginTab, createWindow. Outputs read: response (the script's value),
 * environment (the extension environment that ran it), elapsedMs (optional bridge time).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialBrowserTransport
        {
            internal const string QuerySubprogram = "查询官网费用(浏览器会话)";
            internal const string OperationSubprogram = "官网浏览器操作(安全)";
            private static readonly object pendingGate = new object();
            /// <summary>Native query calls by PendingKey; a completed task no longer blocks.</summary>
            private static readonly Dictionary<string, Task> pendingQueries = new Dictionary<string, Task>(StringComparer.Ordinal);
            /// <summary>Browser account key to the last "JobId|Key|QueryStage" that began a timeout recovery.</summary>
            private static readonly Dictionary<string, string> timeoutRecoveryJobs = new Dictionary<string, string>(StringComparer.Ordinal);

            public OfficialBrowserTransport(IStepContext context)
            {
                if (context == null) throw new ArgumentNullException("context");
                this.context = context;
            }

            /// <summary>
            /// Runs one script through the host. backgroundScript runs it in the extension's
            /// background context, userScript in the page's USER_SCRIPT world, otherwise in the
            /// page's main world. httpQuery marks the official query call: it is refused while an
            /// earlier one for the same account is pending, and its timeout leaves the transport
            /// unknown. followLoginTab and createWindow are passed to the host; logBridge records
            /// the call's bridge event even when it succeeds.
            /// </summary>
            public async Task<OfficialBrowserReply> CallAsync(Func<string> script, OfficialBrowserSession session, bool backgroundScript,
                int timeoutMilliseconds, OfficialRequestContext scope, CancellationToken cancel, bool httpQuery, bool followLoginTab,
                bool createWindow, bool logBridge, bool userScript)
            {
                scope.CheckControl(cancel);
                if (httpQuery) CheckPending(scope);
                string subprogram = httpQuery ? QuerySubprogram : OperationSubprogram;
                string world = backgroundScript ? "background" : userScript ? "user_script" : "main";
                using (var turn = await OfficialV1BrowserTurn.AcquireAsync(context.ActionId, scope, cancel).ConfigureAwait(false))
                {
                    scope.CheckControl(cancel);
                    string callId = Guid.NewGuid().ToString("N");
                    scope.LastBridgeCallId = callId;
                    var args = new Dictionary<string, object>
                    {
                        { "script", script() }, { "world", world },
                        { "timeoutMs", timeoutMilliseconds }, { "callId", callId },
                        { "browser", OfficialManagedBrowser.NormalizeBrowser(session == null ? scope.Browser : session.Browser) },
                        { "environment", session == null ? scope.AccountEnvironment ?? "" : session.Environment ?? "" },
                        { "environmentKnown", session != null && session.EnvironmentKnown },
                        { "tabId", session == null ? 0 : session.TabId }, { "windowId", session == null ? 0 : session.WindowId },
                        { "cookieStoreId", session == null ? "" : session.CookieStoreId ?? "" },
                        { "browserProcessId", scope.ManagedBrowserProcess == null ? 0 : scope.ManagedBrowserProcess.Id },
                        { "followLoginTab", followLoginTab }, { "createWindow", createWindow }
                    };
                    var watch = Stopwatch.StartNew();
                    Task<IDictionary<string, object>> native;
                    lock (pendingGate)
                    {
                        if (httpQuery) CheckPending(scope);
                        native = Dispatch(subprogram, args);
                        if (httpQuery) pendingQueries[PendingKey(scope)] = native;
                    }
                    turn.HoldUntil(native);
                    if (httpQuery) scope.ReportStage("query_wait:" + scope.QueryStage);
                    Task finished;
                    using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    {
                        finished = await Task.WhenAny(native, Task.Delay(Math.Max(1, timeoutMilliseconds), limit.Token)).ConfigureAwait(false);
                        limit.Cancel();
                    }
                    if (finished != native)
                    {
                        // The host still runs the call: whether a query went out is unknown until it
                        // returns, and the turn stays held until then.
                        if (httpQuery) scope.UnknownTransport = true;
                        cancel.ThrowIfCancellationRequested();
                        BridgeEvent(scope, subprogram, world, callId, watch.ElapsedMilliseconds, false, false, null, "TimeoutException");
                        throw new OfficialLoginStoppedException(httpQuery ? "query_bridge_timeout" : "bridge_failed");
                    }
                    if (native.IsFaulted || native.IsCanceled)
                    {
                        var error = native.Exception == null ? null : native.Exception.GetBaseException();
                        if (error is System.Reflection.TargetInvocationException && error.InnerException != null) error = error.InnerException;
                        BridgeEvent(scope, subprogram, world, callId, watch.ElapsedMilliseconds, false, false, null, error == null ? "TaskCanceledException" : error.GetType().Name);
                        throw new OfficialLoginStoppedException("bridge_failed");
                    }
                    var outputs = native.Result;
                    object value = null, environment = null, elapsed = null;
                    if (outputs != null)
                    {
                        outputs.TryGetValue("response", out value);
                        outputs.TryGetValue("environment", out environment);
                        outputs.TryGetValue("elapsedMs", out elapsed);
                    }
                    var reply = new OfficialBrowserReply(RawText(value));
                    reply.BridgeCallId = callId;
                    reply.Environment = environment as string;
                    long reported;
                    reply.BridgeElapsedMilliseconds = elapsed != null && long.TryParse(Convert.ToString(elapsed, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out reported) && reported >= 0
                        ? reported : watch.ElapsedMilliseconds;
                    if (logBridge || reply.State == "bridge_failed")
                        BridgeEvent(scope, subprogram, world, callId, reply.BridgeElapsedMilliseconds, true, reply.Raw.Length > 0, reply, "");
                    return reply;
                }
            }

            /// <summary>
            /// Host failures that happen while the call is being started still reach the caller as a
            /// faulted task, so the timeout and failure handling above sees one shape.
            /// </summary>
            private Task<IDictionary<string, object>> Dispatch(string subprogram, IDictionary<string, object> args)
            {
                try { return ActionEntry.RunSpCompatAsync(context, subprogram, args) ?? Task.FromResult<IDictionary<string, object>>(null); }
                catch (Exception error) { return Task.FromException<IDictionary<string, object>>(error); }
            }

            private static string RawText(object value)
            {
                if (value == null) return "";
                var text = value as string;
                if (text != null) return text;
                try { return System.Text.Json.JsonSerializer.Serialize(value); }
                catch (Exception) { return ""; }
            }

            private static void BridgeEvent(OfficialRequestContext scope, string subprogram, string world, string callId, long elapsed,
                bool executed, bool resultPresent, OfficialBrowserReply reply, string errorType)
            {
                scope.Diagnostic(new OfficialQueryDiagnosticEvent
                {
                    EventName = "bridge_finished", Stage = subprogram == QuerySubprogram ? "request" : "login",
                    BridgeCallId = callId, TransportChannel = world, SubprogramName = subprogram,
                    BridgeDurationMs = elapsed, ExecutionSucceeded = executed, ResultPresent = resultPresent,
                    EnvelopeShape = reply == null ? "" : OfficialBrowserReply.EnvelopeShape(reply.Raw),
                    EnvelopeLength = reply == null ? (int?)null : reply.Raw.Length,
                    RawState = reply == null ? "bridge_failed" : reply.State, ExceptionType = errorType,
                    TransportUncertain = scope.UnknownTransport,
                    Outcome = reply != null && reply.State != "bridge_failed" ? "info" : "failure",
                    FailureKind = reply != null && reply.State != "bridge_failed" ? "" : "bridge_failed",
                    WriteResult = "preserved"
                });
            }

            /// <summary>
            /// Locates the bound list page for a query.
            /// </summary>
            public Task<string> ResolveQueryTargetAsync(OfficialRequestContext scope, CancellationToken cancel)
            {
                return ResolveTargetAsync("locate", scope, cancel, true);
            }

            /// <summary>
            /// Runs one login-script phase in the selected page and records what it saw. "inspect",
            /// like any name other than select_type and submit, only observes.
            /// </summary>
            public async Task<OfficialBrowserReply> PageAsync(string operation, OfficialLoginCredential credential, OfficialRequestContext scope, CancellationToken cancel)
            {
                var reply = await ExecuteLoginOperationAsync(scope, operation, credential == null ? "" : credential.AccountType, credential, cancel).ConfigureAwait(false);
                scope.LastInspectedPageState = reply.State;
                scope.PageDiagnostic(reply);
                return reply;
            }

            /// <summary>
            /// Read-only readiness probe of the document bound by session, which may be a session
            /// the caller has not saved yet.
            /// </summary>
            public Task<OfficialBrowserReply> TargetReadinessAsync(OfficialBrowserSession session, OfficialRequestContext scope, CancellationToken cancel)
            {
                return CallAsync(BuildLoginScript, session, false, 3000, scope, cancel, false, false, false, false, false);
            }

            /// <summary>
            /// Runs a page script, built only at dispatch, in the selected official page.
            /// </summary>
            public Task<OfficialBrowserReply> ExecuteSelectedPageScriptAsync(OfficialRequestContext scope, Func<string> script, CancellationToken cancel)
            {
                return CallAsync(script, scope.BrowserSession, false, 10000, scope, cancel, false, false, false, false, false);
            }

            /// <summary>
            /// A frozen list page could not be replaced. TargetReadinessUnsent is left as the
            /// target resolution set it: cleared when the replacement began, so a failed
            /// replacement does not report an unsent target.
            /// </summary>
            internal static string ReplacementFailed(OfficialRequestContext scope)
            {
                scope.LoginEvent("target_page_replacement_failed", "target_replacement", null, null, OperationSubprogram);
                return "target_page_replacement_failed";
            }

            /// <summary>
            /// A JSON string literal, also valid as a JavaScript expression: quotes, backslashes,
            /// control characters and the two JavaScript line separators are escaped. Null gives "".
            /// </summary>
            public static string Quote(string value)
            {
                var s = new StringBuilder("\"");
                foreach (char c in value ?? "")
                {
                    switch (c)
                    {
                        case '"': s.Append("\\\""); break;
                        case '\\': s.Append("\\\\"); break;
                        case '\n': s.Append("\\n"); break;
                        case '\r': s.Append("\\r"); break;
                        case '\t': s.Append("\\t"); break;
                        default:
                            if (c < ' ' || c == '\u2028' || c == '\u2029') s.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else s.Append(c);
                            break;
                    }
                }
                return s.Append('"').ToString();
            }
        }
    }
}
