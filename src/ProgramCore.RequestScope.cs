/*
 * The state that one patent query carries through the browser bridge: the job and patent it
 * belongs to, the bound account and browser, the flags that the login recovery and the transport
 * set along the way, and the callbacks through which the coordinator hears about saved sessions,
 * completed stages and login attempts. ReadAttempt turns the raw reply of one query call into its
 * diagnostic event and records the real start with the shared scheduler; Record completes that
 * event with the parse and write results and stores it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialRequestContext
        {
            public readonly string JobId;
            public readonly string Number;
            public readonly bool Force;
            /// <summary>Keyed hash of Number; the application number itself never reaches a log.</summary>
            public readonly string Key;
            public readonly string RunId;
            private readonly OfficialHttpScheduler scheduler;
            private readonly OfficialQueryDiagnostics logs;
            private readonly Action<string> stageChanged;
            private readonly Func<bool> stop;

            public OfficialBrowserSession BrowserSession;
            public OfficialManagedBrowser ManagedBrowser;
            public OfficialManagedBrowserProcess ManagedBrowserProcess;
            /// <summary>Replaces ManagedBrowser.Ensure when set.</summary>
            public Func<CancellationToken, OfficialManagedBrowserProcess> ResolveManagedBrowser;
            /// <summary>Replaces the profile launch in PrepareBrowserAsync when set.</summary>
            public Func<bool> StartDefaultBrowser;
            public OfficialLoginRecovery LoginRecovery;
            public OfficialAccountRouter AccountRouter;
            /// <summary>No request for the account may start before this time.</summary>
            public DateTime? AccountNotBeforeUtc;
            /// <summary>Set when the account is cooling down and no other account could take over.</summary>
            public DateTime? AccountBlockedUntilUtc;

            public Action<OfficialBrowserSession> SessionSaved;
            public Action<string> StageSaved;
            public Action AuthenticationAttemptStarted;
            public Action AuthenticationVerified;

            private OfficialBrowserSession _persistedSession;
            private bool _sessionPersisted;
            /// <summary>The process-wide login turn, held from the first login step until ReleaseLoginTurn.</summary>
            internal IDisposable HeldLoginTurn;

            public bool ExplicitLoginRetry;
            public bool RecheckAuthenticationOnly;
            /// <summary>A query call ended without knowing whether its request went out.</summary>
            public bool UnknownTransport;
            public bool LoginAttempted;
            public bool LoginVerified;
            public bool LoginMutationDispatched;
            public bool TargetReadinessUnsent;
            public bool FrozenQueryReplacementAttempted;
            public bool UseInstalledLoginAction;
            public bool ForceMetadata;
            public bool AnyBasicFailure;
            public bool AccountSwitchUsed;
            public int ApplicantSearchPage = 1;

            /// <summary>
            /// The API path of a query kind; anything other than basic or search is the fee path.
            /// </summary>
            public static string PathFor(string kind)
            {
                return kind == "basic" ? "/api/view/gn/sqxx" : kind == "search" ? "/api/search/undomestic/publicSearch" : "/api/view/gn/fyxx";
            }

            /// <summary>
            /// Failure code of one answered request, in the coordinator's vocabulary. A full success
            /// (HTTP 200, service 200 or none) gives "". The reply state decides first when it names a
            /// transport or login outcome.
            /// </summary>
            public static string Failure(int http, int? service, string state)
            {
                switch (state ?? "")
                {
                    case "request_timeout": return "timeout";
                    case "request_failed": return "network_error";
                    case "non_json_response": case "response_too_large": return "invalid_response";
                    case "authentication_unavailable": return "auth_required";
                    case "authentication_expired": return "auth_expired";
                }
                if (!string.IsNullOrEmpty(state) && state != "response_received" && state != "http_error" && OfficialLoginStates.Values.Contains(state)) return state;
                if (http == 401) return "auth_expired";
                if (http == 403) return "permission_denied";
                if (http == 429) return "rate_limited";
                if (http >= 400 && http <= 599) return "http_" + http.ToString(CultureInfo.InvariantCulture);
                if (http != 0 && http != 200) return "http_error";
                if (service == 401) return "auth_expired";
                if (service == 429) return "rate_limited";
                if (service == 400) return "service_400";
                if (service == 412) return "service_412";
                if (service.HasValue && service.Value != 200) return "service_error";
                return http == 0 && !string.IsNullOrEmpty(state) && state != "response_received" ? "invalid_response" : "";
            }

            /// <summary>
            /// Records a stage answered from the ledger without a request.
            /// </summary>
            public void Cache(string stage)
            {
                Diagnostic(new OfficialQueryDiagnosticEvent { EventName = "parse_result", Stage = stage, Path = PathFor(stage), CacheUsed = true, RequestSent = false, Outcome = "skipped", Action = "cached", ParseResult = "not_applicable", WriteResult = "not_attempted" });
            }

            /// <summary>
            /// Records the real start of a request sent outside the browser, after BeforeAsync
            /// granted it.
            /// </summary>
            public void CommitManual(DateTime started)
            {
                scheduler.Commit(started);
            }

            /// <summary>
            /// Builds the event of one query call from the reply that the bridge returned. The reply
            /// carries only timing, status and shape; the body stays in raw for the parser. A
            /// request that went out moves the shared scheduler's record to its real start.
            /// </summary>
            public OfficialQueryDiagnosticEvent ReadAttempt(string raw, string kind, bool cacheUsed, DateTime started, long elapsedMilliseconds)
            {
                var reply = new OfficialBrowserReply(raw);
                bool? sent = reply.Boolean("requestSent");
                string httpText = reply.Text("httpStatus"), serviceText = reply.Text("serviceCode");
                int http = reply.Integer("httpStatus");
                int? service = serviceText.Length == 0 || serviceText == "null" ? (int?)null : reply.Integer("serviceCode");
                long startedMs;
                if (sent == true && long.TryParse(reply.Text("startedUtcMs"), NumberStyles.Integer, CultureInfo.InvariantCulture, out startedMs) && startedMs > 0)
                {
                    scheduler.Commit(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(startedMs));
                }
                var e = new OfficialQueryDiagnosticEvent
                {
                    EventName = "response_received", TimeUtc = started, JobId = JobId, PatentKey = Key,
                    RequestId = Guid.NewGuid().ToString("N"), BridgeCallId = LastBridgeCallId,
                    Stage = kind, Path = PathFor(kind), TransportChannel = "main", RawState = reply.State,
                    HttpStatus = http, ServiceCode = service,
                    HttpStatusValueKind = ValueKind(reply, "httpStatus", httpText), ServiceCodeValueKind = ValueKind(reply, "serviceCode", serviceText),
                    RetryAfterSeconds = reply.Text("retryAfterSeconds").Length == 0 || reply.Text("retryAfterSeconds") == "null" ? (int?)null : reply.Integer("retryAfterSeconds"),
                    DurationMilliseconds = LongValue(reply, "durationMs"), IntervalMilliseconds = LongValue(reply, "intervalMs"),
                    BridgeDurationMs = elapsedMilliseconds, CacheUsed = cacheUsed,
                    RequestSent = sent == true, TransportUncertain = UnknownTransport || !sent.HasValue,
                    EnvelopeShape = OfficialBrowserReply.EnvelopeShape(raw), EnvelopeLength = raw == null ? 0 : raw.Length,
                    ResponseType = reply.Text("responseType").Length == 0 ? "unknown" : reply.Text("responseType"),
                    ResponseBodyKind = reply.Text("responseBodyKind"),
                    ResponseLength = reply.Text("responseLength").Length == 0 ? (int?)null : reply.Integer("responseLength"),
                    ResponseCodePresent = reply.Boolean("responseCodePresent"),
                    AuthenticationPresent = reply.Boolean("authPresent"), AuthenticationRefreshed = reply.Boolean("authRefreshed"),
                    TriggerReason = AuthTrigger, Force = Force
                };
                e.FailureKind = Failure(http, service, reply.State);
                e.Outcome = e.FailureKind.Length == 0 && http == 200 && reply.State == "response_received" ? "success" : "failure";
                return e;
            }

            /// <summary>
            /// Completes an attempt's event with what became of its response and stores it. A null
            /// event, as from a result that never reached a request, is ignored.
            /// </summary>
            public void Record(OfficialQueryDiagnosticEvent e, string parseResult, string writeResult)
            {
                if (e == null) return;
                e.ParseResult = parseResult;
                e.WriteResult = writeResult;
                if (parseResult == "failed" && e.Outcome == "success") { e.Outcome = "failure"; e.FailureKind = "parse_error"; }
                Diagnostic(e);
            }

            private static string ValueKind(OfficialBrowserReply reply, string key, string text)
            {
                if (reply.State == "bridge_failed" && reply.Raw.Length == 0) return "missing";
                if (text.Length == 0) return "missing";
                if (text == "null") return "null";
                string shape = reply.StringValue(key);
                if (shape.Length > 0 || text.StartsWith("\"", StringComparison.Ordinal)) return "string";
                if (text.IndexOfAny(new[] { 'e', 'E' }) >= 0) return "number_exponent";
                if (text.IndexOf('.') >= 0) return "number_decimal";
                long value;
                return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? "number_integer" : "invalid";
            }

            private static long? LongValue(OfficialBrowserReply reply, string key)
            {
                long value;
                return long.TryParse(reply.Text(key), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? value : (long?)null;
            }
        }
    }
}
