/*
 * The helpers behind CnipaClient.Query and the browser path: input checks (application number,
 * token, header values), HTTP classification (Retry-After, content type, status to failure
 * kind), the bounded body read, and the two readers of the fyxx fee reply. ParseResponse reads
 * the service body {code, data:{yijiaofei, yingjiaofei, zhinajin, shoujufawen}} into the four
 * section flags and raw row lists; ParseBrowserEnvelope first reads the state object that the
 * browser query script returns ({state, httpStatus, serviceCode, phase, authPresent, ..., body})
 * and hands the body to ParseResponse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class CnipaClient
        {
            /// <summary>The four fee sections of the fyxx reply, in the order the evidence keeps them.</summary>
            internal const string PaidSection = "yijiaofei", PayableSection = "yingjiaofei", PenaltySection = "zhinajin", ReceiptNoticeSection = "shoujufawen";

            /// <summary>
            /// The ledger normalization, then only a number the query service accepts: twelve
            /// digits and a digit or X check character. Anything else gives null.
            /// </summary>
            public static string NormalizeApplicationNumber(string value)
            {
                string normalized = PatentStore.NormalizeApplicationNumber(value);
                return Regex.IsMatch(normalized, "^[0-9]{12}[0-9X]$") ? normalized : null;
            }

            /// <summary>Marks the result failed with the given kind and message, and returns the same object.</summary>
            internal static CnipaFeeQueryResult Fail(CnipaFeeQueryResult result, CnipaQueryFailureKind kind, string message)
            {
                result.Success = false;
                result.FailureKind = kind;
                result.Message = message;
                return result;
            }

            /// <summary>
            /// Strips a leading "Bearer" and blanks, as the page script does with the stored token.
            /// Null when nothing is left, the token is over 8192 characters or holds a line break.
            /// </summary>
            internal static string NormalizeToken(string value)
            {
                string token = Regex.Replace(value ?? "", @"^Bearer\s+", "", RegexOptions.IgnoreCase).Trim();
                return token.Length == 0 || !IsSafeHeaderValue(token, 8192) ? null : token;
            }

            /// <summary>A header value must be non-empty, at most max characters, and hold only printable ASCII.</summary>
            internal static bool IsSafeHeaderValue(string value, int max)
            {
                if (string.IsNullOrEmpty(value) || value.Length > max) return false;
                foreach (char c in value) if (c < ' ' || c > '~') return false;
                return true;
            }

            /// <summary>
            /// Retry-After as whole seconds: either the delta-seconds form or an HTTP date, rounded
            /// up from now. Blank, past dates and unreadable values give null.
            /// </summary>
            internal static int? ParseRetryAfter(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return null;
                string text = value.Trim();
                long seconds;
                if (Regex.IsMatch(text, "^[0-9]+$"))
                {
                    if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) return null;
                }
                else
                {
                    DateTimeOffset date;
                    if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date)) return null;
                    seconds = (long)Math.Ceiling((date.UtcDateTime - DateTime.UtcNow).TotalSeconds);
                }
                return seconds >= 0 && seconds <= int.MaxValue ? (int?)seconds : null;
            }

            /// <summary>json, html, text or other by the Content-Type, as the page script names them; blank gives unknown.</summary>
            internal static string ClassifyContentType(string contentType)
            {
                string kind = (contentType ?? "").ToLowerInvariant();
                if (kind.Length == 0) return "unknown";
                if (kind.Contains("json")) return "json";
                if (kind.Contains("html")) return "html";
                if (kind.StartsWith("text/", StringComparison.Ordinal)) return "text";
                return "other";
            }

            /// <summary>Maps a non-200 HTTP status onto a failure kind and message.</summary>
            internal static CnipaFeeQueryResult FailForHttpStatus(CnipaFeeQueryResult result, int status)
            {
                result.HttpStatusCode = status;
                if (status == 401) return Fail(result, CnipaQueryFailureKind.AuthenticationExpired, "官网登录已失效，请重新登录");
                if (status == 403) return Fail(result, CnipaQueryFailureKind.AccessRejected, "官网拒绝访问（403）");
                if (status == 429) return Fail(result, CnipaQueryFailureKind.RateLimited, "官网限制访问频率（429），请稍后再试");
                if (status >= 500 && status <= 599) return Fail(result, CnipaQueryFailureKind.ServerUnavailable, "官网服务暂时不可用（" + status.ToString(CultureInfo.InvariantCulture) + "）");
                return Fail(result, CnipaQueryFailureKind.ServiceRejected, "官网返回 HTTP " + status.ToString(CultureInfo.InvariantCulture));
            }

            /// <summary>Reads the whole body, throwing ResponseTooLargeException past MaxResponseBytes.</summary>
            internal static byte[] ReadBounded(HttpWebResponse response)
            {
                if (response.ContentLength > MaxResponseBytes) throw new ResponseTooLargeException("官方响应超过安全大小限制");
                using (Stream stream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    var chunk = new byte[16384];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        if (buffer.Length + read > MaxResponseBytes) throw new ResponseTooLargeException("官方响应超过安全大小限制");
                        buffer.Write(chunk, 0, read);
                    }
                    return buffer.ToArray();
                }
            }

            /// <summary>
            /// Reads the fyxx service body. A code other than 200 fails by that code; with code
            /// 200 the data object's four sections set the section flags and row lists, and the
            /// result succeeds even when some are missing (the mapper then judges completeness).
            /// Text that is not the expected shape throws FormatException.
            /// </summary>
            internal static CnipaFeeQueryResult ParseResponse(CnipaFeeQueryResult result, string json)
            {
                var scanner = new JsonScanner(json);
                JsonSpan root = scanner.ParseDocument();
                if (root.Kind != '{') throw new FormatException("官网响应不是对象");
                JsonSpan code, data;
                int serviceCode;
                if (!scanner.TryGetMember(root, "code", out code) || code.Kind != 'n' || !TryParseInt32Value(scanner.Slice(code), out serviceCode))
                    throw new FormatException("官网响应缺少业务代码");
                result.ServiceCode = serviceCode;
                if (serviceCode == 401) return Fail(result, CnipaQueryFailureKind.AuthenticationExpired, "官网登录已失效，请重新登录");
                if (serviceCode == 403) return Fail(result, CnipaQueryFailureKind.AccessRejected, "官网拒绝访问");
                if (serviceCode == 429) return Fail(result, CnipaQueryFailureKind.RateLimited, "官网限制访问频率，请稍后再试");
                if (serviceCode != 200) return Fail(result, CnipaQueryFailureKind.ServiceRejected, "官网业务返回代码 " + serviceCode.ToString(CultureInfo.InvariantCulture));
                if (!scanner.TryGetMember(root, "data", out data) || data.Kind != '{') throw new FormatException("官网响应缺少费用数据");
                string sectionJson; IList<string> rows; bool hasList;
                result.HasPaidSection = ReadSection(scanner, data, PaidSection, out sectionJson, out rows, out hasList) && hasList;
                result.PaidSectionJson = sectionJson; result.PaidRecordsJson = rows;
                result.HasPayableSection = ReadSection(scanner, data, PayableSection, out sectionJson, out rows, out hasList) && hasList;
                result.PayableSectionJson = sectionJson; result.PayableRecordsJson = rows;
                result.HasPenaltySection = ReadSection(scanner, data, PenaltySection, out sectionJson, out rows, out hasList) && hasList;
                result.PenaltySectionJson = sectionJson; result.PenaltyRecordsJson = rows;
                // The receipt-notice block counts apart from its nested list, so a block that
                // arrives without the list is reported as present but incomplete.
                result.HasReceiptNoticeSection = ReadSection(scanner, data, ReceiptNoticeSection, out sectionJson, out rows, out hasList);
                result.HasReceiptNoticeList = hasList;
                result.ReceiptNoticeSectionJson = sectionJson; result.ReceiptNoticeRecordsJson = rows;
                result.Success = true;
                result.FailureKind = CnipaQueryFailureKind.None;
                result.Message = result.HasAllFourSections ? "" : "官网费用信息不完整";
                return result;
            }

            /// <summary>
            /// A section is the data member of that name, either the row array itself or an object
            /// holding it as name + "List" (the shape of the other blocks of the same service).
            /// Returns whether the member is there; hasList says whether its rows could be read.
            /// </summary>
            private static bool ReadSection(JsonScanner scanner, JsonSpan data, string name, out string sectionJson, out IList<string> rows, out bool hasList)
            {
                sectionJson = null; rows = new List<string>().AsReadOnly(); hasList = false;
                JsonSpan section, list;
                if (!scanner.TryGetMember(data, name, out section) || (section.Kind != '[' && section.Kind != '{')) return false;
                sectionJson = scanner.Slice(section);
                if (section.Kind == '[') list = section;
                else if (!scanner.TryGetMember(section, name + "List", out list) || list.Kind != '[') return true;
                rows = new List<string>(scanner.GetArrayItems(list)).AsReadOnly();
                hasList = true;
                return true;
            }

            /// <summary>
            /// Turns the browser query script's reply into a fee result. A null reply under a
            /// cancelled token is a cancellation; the script's own states map onto failure kinds;
            /// response_received with HTTP 200 goes through ParseResponse with the reply's body.
            /// </summary>
            internal CnipaFeeQueryResult ParseBrowserEnvelope(string number, string raw, CancellationToken cancellationToken)
            {
                var result = new CnipaFeeQueryResult
                {
                    QueriedAtUtc = DateTime.UtcNow,
                    FailureKind = CnipaQueryFailureKind.None,
                    QueryStage = "request",
                    ResponseType = "unknown",
                    ApplicationNumber = NormalizeApplicationNumber(number)
                };
                if (raw == null && cancellationToken.IsCancellationRequested) return Fail(result, CnipaQueryFailureKind.Cancelled, "查询已取消");
                try
                {
                    var scanner = new JsonScanner(raw);
                    JsonSpan reply = scanner.ParseDocument();
                    // The bridge wraps the script's object in a one-item array.
                    if (reply.Kind == '[')
                    {
                        IList<string> items = scanner.GetArrayItems(reply);
                        if (items.Count != 1) throw new FormatException("浏览器回传格式错误");
                        scanner = new JsonScanner(items[0]);
                        reply = scanner.ParseDocument();
                    }
                    if (reply.Kind != '{') throw new FormatException("浏览器回传格式错误");
                    string state = Member(scanner, reply, "state");
                    result.BrowserState = state;
                    int value;
                    if (TryParseInt32Value(Member(scanner, reply, "httpStatus"), out value) && value > 0) result.HttpStatusCode = value;
                    if (TryParseInt32Value(Member(scanner, reply, "serviceCode"), out value)) result.ServiceCode = value;
                    if (TryParseInt32Value(Member(scanner, reply, "retryAfterSeconds"), out value) && value >= 0) result.RetryAfterSeconds = value;
                    string phase = Member(scanner, reply, "phase");
                    if (phase.Length > 0) result.QueryStage = phase;
                    string responseType = Member(scanner, reply, "responseType");
                    if (responseType.Length > 0) result.ResponseType = responseType;
                    string flag = Member(scanner, reply, "authPresent");
                    if (flag == "true" || flag == "false") result.AuthenticationPresent = flag == "true";
                    flag = Member(scanner, reply, "authRefreshed");
                    if (flag == "true" || flag == "false") result.AuthenticationRefreshed = flag == "true";
                    switch (state)
                    {
                        case "response_received":
                            if (!result.HttpStatusCode.HasValue) throw new FormatException("浏览器回传缺少 HTTP 状态");
                            if (result.HttpStatusCode != 200) return FailForHttpStatus(result, result.HttpStatusCode.Value);
                            JsonSpan body;
                            if (!scanner.TryGetMember(reply, "body", out body) || body.Kind != '{') throw new FormatException("浏览器回传缺少官网响应");
                            return ParseResponse(result, scanner.Slice(body));
                        case "http_error":
                        case "authentication_expired":
                            return FailForHttpStatus(result, result.HttpStatusCode ?? 401);
                        case "non_json_response":
                            if (result.HttpStatusCode.HasValue && result.HttpStatusCode != 200) return FailForHttpStatus(result, result.HttpStatusCode.Value);
                            return Fail(result, CnipaQueryFailureKind.InvalidResponse, "官网返回的不是费用数据");
                        case "response_too_large":
                            return Fail(result, CnipaQueryFailureKind.ResponseTooLarge, "官方响应超过安全大小限制");
                        case "authentication_unavailable":
                        case "storage_unavailable":
                            return Fail(result, CnipaQueryFailureKind.MissingAuthentication, "本次会话缺少有效登录信息");
                        case "request_timeout":
                            return Fail(result, CnipaQueryFailureKind.NetworkError, "官网查询超时");
                        case "request_failed":
                        case "browser_unavailable":
                            return Fail(result, CnipaQueryFailureKind.NetworkError, "浏览器查询官网失败");
                        case "invalid_application_number":
                            return Fail(result, CnipaQueryFailureKind.InvalidApplicationNumber, "申请号格式无法识别");
                        default:
                            return Fail(result, CnipaQueryFailureKind.InvalidResponse, "浏览器查询返回未知状态");
                    }
                }
                catch (FormatException)
                {
                    return Fail(result, CnipaQueryFailureKind.InvalidResponse, "官方响应结构已变化，未更新缴费核实状态");
                }
            }

            /// <summary>A member's text: strings decoded, other values as written, "" when absent.</summary>
            private static string Member(JsonScanner scanner, JsonSpan obj, string key)
            {
                JsonSpan value;
                if (!scanner.TryGetMember(obj, key, out value)) return "";
                return value.Kind == '"' ? CnipaFeeMapper.DecodeString(scanner.Slice(value)) : scanner.Slice(value);
            }
        }
    }
}
