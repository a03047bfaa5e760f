/*
 * Classifies recorded request diagnostic events for the task window's log filters. A transport
 * failure is one where the HTTP exchange itself failed: a non-2xx status, or no status at all on a
 * failed request. A business failure is an HTTP 200 whose service code is present and is not 200.
 * A successful row needs HTTP 200 and service code 200 with no failing decision. ClassifyFailure
 * gives the label shown in the failure-type filter, and QueryState the raw state the raw-state
 * filter compares against. Nothing here touches the window, so the rules run anywhere.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        internal static class OfficialRequestDiagnostics
        {
            /// <summary>
            /// Labels of the failure-type filter, in the order the filter lists them after its
            /// "all" entry.
            /// </summary>
            internal static readonly string[] FailureLabels = { "登录失效", "HTTP 412", "频率限制", "服务器错误", "网络或超时", "业务码拒绝", "访问被拒", "浏览器连接", "响应解析", "本地写入", "中断或取消", "其他失败" };

            /// <summary>
            /// Decision codes that record a failed fee result although the HTTP exchange itself
            /// passed.
            /// </summary>
            private static readonly string[] FailingDecisions = { "fee_rows_invalid", "fee_sections_missing", "run_failed", "worker_start_failed", "state_unavailable", "operation_rejected" };

            /// <summary>
            /// A status outside 200–299 is an HTTP failure. A status of 0 counts only when the event
            /// is itself a failure that was sent, or failed on the network or by timeout; events
            /// that never made a request (queue, login and policy events) carry 0 and do not count.
            /// </summary>
            internal static bool IsHttpTransportFailure(OfficialQueryDiagnosticEvent e)
            {
                if (e == null) return false;
                if (e.HttpStatus != 0) return e.HttpStatus < 200 || e.HttpStatus > 299;
                if (e.Outcome != "failure") return false;
                return e.RequestSent || e.TransportUncertain || IsTransportCode(e.FailureKind) || IsTransportCode(e.RawState);
            }

            /// <summary>
            /// The server answered HTTP 200 but its business code rejected the request; a missing
            /// service code is not a business failure.
            /// </summary>
            internal static bool IsBusinessFailure(OfficialQueryDiagnosticEvent e)
            {
                return e != null && e.HttpStatus == 200 && e.ServiceCode.HasValue && e.ServiceCode.Value != 200;
            }

            /// <summary>
            /// A row succeeded when HTTP and the service code are both 200, no local issue was
            /// counted and its decision code does not record a failure. A missing service code
            /// reads as 0 and so is not a success.
            /// </summary>
            internal static bool IsSuccessfulRow(int httpStatus, int? serviceCode, int issueCount, string decisionCode)
            {
                return httpStatus == 200 && serviceCode.GetValueOrDefault() == 200 && issueCount <= 0 && !IsFailingDecision(decisionCode);
            }

            /// <summary>
            /// A row failed when its outcome says so, when HTTP is 400 or above, when HTTP 200
            /// carries a service code other than 200, when local issues were counted, or when its
            /// decision code records a failure.
            /// </summary>
            internal static bool IsFailedRow(int httpStatus, int? serviceCode, int issueCount, string decisionCode, string outcome)
            {
                return outcome == "failure" || httpStatus >= 400
                    || (httpStatus == 200 && serviceCode.HasValue && serviceCode.Value != 200)
                    || issueCount > 0 || IsFailingDecision(decisionCode);
            }

            /// <summary>
            /// Returns one of FailureLabels for a failed row, or an empty string for any other row.
            /// The HTTP status is looked at before the service code, and both before the recorded
            /// failure or decision code, so a 412 page is "HTTP 412" whatever code came with it.
            /// </summary>
            internal static string ClassifyFailure(OfficialQueryDiagnosticEvent e)
            {
                if (e == null || !IsFailedRow(e.HttpStatus, e.ServiceCode, 0, e.DecisionCode, e.Outcome)) return "";
                int status = e.HttpStatus;
                int service = status == 200 ? e.ServiceCode.GetValueOrDefault() : 0;
                string code = !string.IsNullOrEmpty(e.FailureKind) ? e.FailureKind : !string.IsNullOrEmpty(e.DecisionCode) ? e.DecisionCode : (e.RawState ?? "");
                if (status == 401 || service == 401 || OfficialLoginStates.IsAuthentication(code) || code.StartsWith("authentication_", StringComparison.Ordinal)
                    || code.StartsWith("login_", StringComparison.Ordinal) || code.StartsWith("slider_", StringComparison.Ordinal) || code == "credentials_rejected" || code == "manual_verification") return "登录失效";
                if (status == 412 || service == 412 || code == "http_412" || code == "service_412") return "HTTP 412";
                if (status == 429 || service == 429 || code == "rate_limited" || code == "server_retry_after" || code == "rate_backoff") return "频率限制";
                if (status >= 500 || code == "server_error" || code == "http_error" || Regex.IsMatch(code, "^http_5[0-9]{2}$")) return "服务器错误";
                if (status == 403 || service == 403 || code == "permission_denied") return "访问被拒";
                if (IsTransportCode(code)) return "网络或超时";
                if (service != 0 || code == "service_error" || code == "service_400" || status == 400 || code == "http_400") return "业务码拒绝";
                if (code == "write_error" || code == "ledger_write_unknown" || code == "scheduler_write_failed") return "本地写入";
                if (code == "parse_error" || code == "schema_changed" || code == "invalid_response" || code == "non_json_response" || code == "response_too_large"
                    || code == "missing_information" || code == "partial_information" || code == "fee_rows_invalid" || code == "fee_sections_missing") return "响应解析";
                if (code == "cancelled" || code == "interrupted_unknown") return "中断或取消";
                if (OfficialLoginStates.IsTargetRecoveryFailure(code) || code.StartsWith("browser_", StringComparison.Ordinal) || code.StartsWith("managed_browser_", StringComparison.Ordinal)) return "浏览器连接";
                if (status >= 400 && status <= 499) return "业务码拒绝";
                return "其他失败";
            }

            /// <summary>
            /// The raw state as recorded; an event without one reads as "unknown", the value that
            /// sanitizing gives an unrecognised state.
            /// </summary>
            internal static string QueryState(OfficialQueryDiagnosticEvent e)
            {
                return e == null || string.IsNullOrEmpty(e.RawState) ? "unknown" : e.RawState;
            }

            private static bool IsTransportCode(string code)
            {
                return code == "network_error" || code == "timeout" || code == "request_failed" || code == "request_timeout" || code == "http_408" || code == "query_bridge_timeout";
            }

            private static bool IsFailingDecision(string code)
            {
                if (string.IsNullOrEmpty(code)) return false;
                return FailingDecisions.Contains(code) || code == "http_error" || code.StartsWith("service_", StringComparison.Ordinal)
                    || Regex.IsMatch(code, "^http_[45][0-9]{2}$") || code == "network_error" || code == "timeout" || code == "auth_required" || code == "auth_expired"
                    || code == "permission_denied" || code == "rate_limited" || code == "server_error" || code == "parse_error" || code == "invalid_response";
            }
        }
    }
}
