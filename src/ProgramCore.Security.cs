/*
 * Turns raw diagnostic events into filtered copies and renders them as a labelled text export, and
 * it also holds per-account browser settings. Sanitize builds a new event in which every field
 * passes a filter: identifiers are normalized GUIDs, patent keys must match a strict pattern, text
 * codes must come from fixed lists, numbers must fall in ranges and times must be checked UTC
 * instants. Anything that fails its filter becomes empty, null, zero or the list's fallback value.
 * ExportText prints whatever events it is given, so these guarantees hold only for events that
 * went through Sanitize first. OfficialAccountProfile keeps separate Chrome and Edge fields and
 * picks between them by the normalized browser kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryDiagnostics
        {
            /// <summary>
            /// Built once in the static initializer and shared by every instance; it is tied to the
            /// OfficialQueryDiagnosticEvent type only.
            /// </summary>
            private static readonly XmlSerializer EventSerializer = new XmlSerializer(typeof(OfficialQueryDiagnosticEvent));
            /// <summary>
            /// A second serializer, built once, for the OfficialQueryDiagnosticLog type rather than
            /// the single event type.
            /// </summary>
            private static readonly XmlSerializer LegacySerializer = new XmlSerializer(typeof(OfficialQueryDiagnosticLog));
            /// <summary>
            /// Lock object shared across all instances, kept separate from the dictionary it sits
            /// beside.
            /// </summary>
            private static readonly object RecentGate = new object();
            /// <summary>
            /// Keys are compared with OrdinalIgnoreCase, so two keys that differ only in letter
            /// case reach the same RecentLog entry.
            /// </summary>
            private static readonly Dictionary<string, RecentLog> Recent = new Dictionary<string, RecentLog>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Each entry pairs a salt byte array with its own event list and a warning string; the
            /// warning starts as an empty string, not null, and the list is created with the entry
            /// and cannot be replaced.
            /// </summary>
            private sealed class RecentLog { public byte[] Salt; public readonly List<OfficialQueryDiagnosticEvent> Items = new List<OfficialQueryDiagnosticEvent>(); public string Warning = ""; }
            /// <summary>
            /// Writes a fixed two-line header, then exactly one CRLF-terminated line per event,
            /// with fields joined by " | ". If the sequence is empty, only the header comes back.
            /// Null strings and null nullable numbers append nothing, which leaves an empty slot
            /// between the separators. Nullable booleans go through BoolText, so an unset flag
            /// reads as 未知 rather than 否.
            /// </summary>
            public string ExportText(IEnumerable<OfficialQueryDiagnosticEvent> events)
            {
                // The header ends with CRLF and is written before the loop, so it always comes
                // first, even when there are no events.
                StringBuilder s = new StringBuilder("官网查询诊断（脱敏）\r\n仅匿名标识与白名单元数据；不含完整号码、认证值、正文。自动请求的动态校验字段未知时不能据此认定未发送。\r\n");
                // The leading timestamp is shown in local time, while the other timestamps on the
                // line use TimeText and stay in UTC. The seven counts are joined by slashes in the
                // order total/pending/skipped/failed/succeeded/unknown/attempted, for example
                // 10/4/3/1/2/0/3. TokenMatchesPage prints 未检查 when it is null, which keeps "not
                // checked" apart from a false result. RequestSent is replaced by 未知 whenever
                // TransportUncertain is true, and an empty DiagnosticVersion prints as 旧记录.
                foreach (OfficialQueryDiagnosticEvent item in events)
                    s.Append(item.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"))
                        .Append(" | 运行 ").Append(item.RunId).Append(" #").Append(item.Sequence)
                        .Append(" | 操作 ").Append(item.Operation)
                        .Append(" | 事件 ").Append(item.EventName)
                        .Append(" | 账号标识 ").Append(item.AccountId)
                        .Append(" | 任务 ").Append(item.JobId).Append(" | 专利 ").Append(item.PatentKey)
                        .Append(" | 队列 ").Append(item.PreviousJobStatus).Append("→").Append(item.JobStatus)
                        .Append(" | 模式 ").Append(item.QueryMode).Append(" | 强制 ").Append(BoolText(item.Force))
                        .Append(" | 已确认阻断 ").Append(BoolText(item.AcknowledgeBlock))
                        .Append(" | 总/待查/跳过/失败/成功/未知/已尝试 ").Append(item.TotalCount).Append("/").Append(item.PendingCount).Append("/").Append(item.SkippedCount).Append("/").Append(item.FailedCount).Append("/").Append(item.SucceededCount).Append("/").Append(item.UnknownCount).Append("/").Append(item.AttemptedCount)
                        .Append(" | 项目状态 ").Append(item.ItemStatus)
                        .Append(" | 判定 ").Append(item.DecisionCode)
                        .Append(" | 上次失败 ").Append(item.LastFailureCode)
                        .Append(" | 策略截止UTC ").Append(TimeText(item.PolicyUntilUtc))
                        .Append(" | 核实UTC ").Append(TimeText(item.LastVerifiedAtUtc))
                        .Append(" | 失败UTC ").Append(TimeText(item.LastFailureAtUtc))
                        .Append(" | 基本资料核实UTC ").Append(TimeText(item.BasicVerifiedAtUtc))
                        .Append(" | 请求 ").Append(item.RequestId).Append(" | ").Append(item.Stage).Append(" ").Append(item.Path)
                        .Append(" | 工作阶段 ").Append(item.WorkflowPhase)
                        .Append(" | 桥接 ").Append(item.BridgeCallId)
                        .Append(" | 通道 ").Append(item.TransportChannel)
                        .Append(" | 桥接耗时ms ").Append(item.BridgeDurationMs)
                        .Append(" | 连接 ").Append(BoolText(item.ConnectionOk)).Append(" | 找到目标 ").Append(BoolText(item.TargetLookupOk))
                        .Append(" | 标签一致 ").Append(BoolText(item.TargetIdMatches)).Append(" | 环境一致 ").Append(BoolText(item.EnvironmentMatches))
                        .Append(" | 执行成功 ").Append(BoolText(item.ExecutionSucceeded))
                        .Append(" | 返回存在 ").Append(BoolText(item.ResultPresent)).Append(" | 包装形态/字符数 ").Append(item.EnvelopeShape).Append("/").Append(item.EnvelopeLength)
                        .Append(" | HTTP值类型 ").Append(item.HttpStatusValueKind).Append(" | 业务值类型 ").Append(item.ServiceCodeValueKind)
                        .Append(" | 正文类型/字符数 ").Append(item.ResponseBodyKind).Append("/").Append(item.ResponseLength)
                        .Append(" | 业务码存在 ").Append(BoolText(item.ResponseCodePresent))
                        .Append(" | HTTP ").Append(item.HttpStatus)
                        .Append(" | 业务 ").Append(item.ServiceCode).Append(" | 耗时ms ").Append(item.DurationMilliseconds).Append(" | 间隔ms ").Append(item.IntervalMilliseconds)
                        .Append(" | 认证 ").Append(BoolText(item.AuthenticationPresent))
                        .Append(" | 页面令牌一致 ").Append(item.TokenMatchesPage.HasValue ? BoolText(item.TokenMatchesPage) : "未检查")
                        .Append(" | userType一致 ").Append(BoolText(item.UserTypeMatchesPage))
                        .Append(" | 动态参数 ").Append(BoolText(item.DynamicParameterPresent))
                        .Append(" | 动态头 ").Append(BoolText(item.DynamicHeaderPresent))
                        .Append(" | 发送状态不明 ").Append(item.TransportUncertain)
                        .Append(" | Retry-After秒 ").Append(item.RetryAfterSeconds)
                        .Append(" | 已发送 ").Append(item.TransportUncertain ? "未知" : item.RequestSent.ToString())
                        .Append(" | 重试 ").Append(item.Retried).Append(" ").Append(item.RetryReason).Append(" | 缓存 ").Append(item.CacheUsed)
                        .Append(" | 诊断版本 ").Append(string.IsNullOrEmpty(item.DiagnosticVersion) ? "旧记录" : item.DiagnosticVersion)
                        .Append(" | 原始状态 ").Append(item.RawState).Append(" | 登录阶段 ").Append(item.LoginPhase).Append(" | 触发 ").Append(item.TriggerReason)
                        .Append(" | 默认账号已配置 ").Append(BoolText(item.DefaultAccountConfigured))
                        .Append(" | 认证已验证 ").Append(BoolText(item.AuthenticationVerified))
                        .Append(" | 恢复意图 ").Append(item.RecoveryIntent)
                        .Append(" | 定位操作 ").Append(item.TargetOperation)
                        .Append(" | 已绑定目标 ").Append(BoolText(item.BoundTargetPresent))
                        .Append(" | 环境已绑定 ").Append(BoolText(item.EnvironmentBound))
                        .Append(" | 登录跟踪有效 ").Append(BoolText(item.LoginTrackingActive))
                        .Append(" | 查询候选数 ").Append(item.QueryCandidateCount).Append(" | 登录候选数 ").Append(item.LoginCandidateCount)
                        .Append(" | 页面类别 ").Append(item.TargetPageKind).Append(" | 判定来源 ").Append(item.DecisionSource)
                        .Append(" | 标签编号类型 ").Append(item.ObservedTabIdType).Append(" | 窗口编号类型 ").Append(item.ObservedWindowIdType)
                        .Append(" | 浏览器标签状态 ").Append(item.BrowserTabStatus).Append(" | 标签冻结 ").Append(BoolText(item.BrowserTabFrozen)).Append(" | 标签已丢弃 ").Append(BoolText(item.BrowserTabDiscarded))
                        .Append(" | 窗口一致 ").Append(BoolText(item.TargetWindowMatches))
                        .Append(" | 文档就绪 ").Append(BoolText(item.DocumentComplete))
                        .Append(" | 页面可见 ").Append(BoolText(item.PageVisible))
                        .Append(" | 页面焦点 ").Append(BoolText(item.PageFocused))
                        .Append(" | 密码框数 ").Append(item.PasswordFieldCount)
                        .Append(" | 登录按钮数 ").Append(item.SubmitButtonCount)
                        .Append(" | 异常类型 ").Append(item.ExceptionType).Append(" | 子程序 ").Append(item.SubprogramName)
                        .Append(" | 解析 ").Append(item.ParseResult).Append(" | 写入 ").Append(item.WriteResult).Append(" | 缺分组数/异常行数 ").Append(item.MissingSectionCount).Append("/").Append(item.MappingIssueCount)
                        .Append(" | 结果 ").Append(item.Outcome).Append(" ").Append(item.FailureKind).Append(" | 处理 ").Append(item.Action).AppendLine();
                // Returns the whole export as a single string; no state is kept between calls.
                return s.ToString();
            }
            /// <summary>
            /// Accepts any format that Guid.TryParse understands and always re-emits it as 32 hex
            /// digits with no hyphens or braces. For example, "{…}" and hyphenated forms of the
            /// same GUID both become the same plain form. Null or unparsable input becomes an empty
            /// string.
            /// </summary>
            private static string Id(string value) { Guid g; return Guid.TryParse(value, out g) ? g.ToString("N") : ""; }
            /// <summary>
            /// Keeps the value only if it is exactly 24 lowercase hex characters; uppercase hex,
            /// any other length, or null all become an empty string.
            /// </summary>
            private static string Key(string value) { return value != null && Regex.IsMatch(value, @"^[0-9a-f]{24}$") ? value : ""; }
            /// <summary>
            /// Returns null when the input is missing, negative, or above max; zero and max
            /// themselves are kept. For example, Range(600001, 600000) gives null.
            /// </summary>
            private static long? Range(long? value, long max) { return value.HasValue && value >= 0 && value <= max ? value : null; }
            /// <summary>
            /// Same rule as Range for int values, with a default ceiling of 1,000,000; Count(-1)
            /// gives null and Count(0) gives 0.
            /// </summary>
            private static int? Count(int? value, int max = 1000000) { return value.HasValue && value >= 0 && value <= max ? value : null; }
            // 日志只保存明确UTC瞬间（实例或诊断标识），不能让本机本地时间被误读为UTC。
            private static DateTime? Utc(DateTime? value) { return value.HasValue && value.Value.Year >= 1900 && value.Value.Year <= 2200 ? (DateTime?)(value.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value.Value.ToUniversalTime()) : null; }
            // 导出显式保留UTC时区标记。
            private static string TimeText(DateTime? value) { return value.HasValue ? value.Value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) : ""; }
            /// <summary>
            /// Unknown, null or differently cased states fall back to an empty string, because Pick
            /// returns the last list entry when nothing matches.
            /// </summary>
            private static string JobState(string value) { return Pick(value, "running", "pausing", "paused", "blocked", "interrupted", "cancelling", "cancelled", "completed", ""); }
            // 只保留数值表示形态；标记权威旧日志缺少该字段，绝不能当成非法值。
            private static string NumericKind(string value) { return Pick(value, "number_integer", "number_decimal", "number_exponent", "string", "null", "missing", "invalid", ""); }
            /// <summary>
            /// Never changes the input; it returns a new event in which each field is copied
            /// through its own filter. The caller must pass a non-null event, because every field
            /// is read directly from it.
            /// </summary>
            public static OfficialQueryDiagnosticEvent Sanitize(OfficialQueryDiagnosticEvent s)
            {
                // A TimeUtc equal to DateTime.MinValue, which is the default for an unset
                // DateTime, is replaced by the current UTC time. Note that TimeUtc does not go
                // through Utc(). AccountId is kept only when OfficialAccountProfile.ValidId
                // accepts it, meaning "legacy" or a 32-digit hex GUID. QueryMode lists both cased
                // spellings because Pick matches exactly. Boolean flags are copied unchanged.
                // HttpStatus outside 100–599 becomes 0 rather than null. RetryAfterSeconds has a
                // lower bound but no upper bound. MissingSectionCount is capped at 4.
                // ExceptionType must be a letter followed by up to 80 letters, digits or
                // underscores, so a dotted name such as System.IO.IOException becomes empty.
                // Stage, ResponseType, Outcome and Action fall back to unknown, unknown, info and
                // none instead of an empty string.
                return new OfficialQueryDiagnosticEvent
                {
                    TimeUtc = s.TimeUtc == DateTime.MinValue ? DateTime.UtcNow : s.TimeUtc,
                    JobId = Id(s.JobId), RequestId = Id(s.RequestId), PatentKey = Key(s.PatentKey),
                    RunId = Id(s.RunId), Sequence = Range(s.Sequence, long.MaxValue), BridgeCallId = Id(s.BridgeCallId), AccountId = OfficialAccountProfile.ValidId(s.AccountId) ? s.AccountId : "",
                    EventName = Pick(s.EventName, "account_switch", "run_started", "run_finished", "run_rejected", "policy_decision", "item_started", "item_finished", "queue_blocked", "queue_transition", "bridge_started", "bridge_prepared", "bridge_finished", "login_started", "login_returned", "request_prepared", "response_received", "parse_result", "exception", "checkpoint", ""), Operation = Pick(s.Operation, "start", "resume", "retry_auth", "verify_auth", "login_test", "enqueue", "pause", "cancel", "close", "start_failed", ""),
                    JobStatus = JobState(s.JobStatus), PreviousJobStatus = JobState(s.PreviousJobStatus),
                    QueryMode = Pick(s.QueryMode, "Due", "HighRisk", "All", "due", "high_risk", "all", ""), Force = s.Force, AcknowledgeBlock = s.AcknowledgeBlock,
                    TotalCount = Count(s.TotalCount), PendingCount = Count(s.PendingCount), SkippedCount = Count(s.SkippedCount), FailedCount = Count(s.FailedCount), SucceededCount = Count(s.SucceededCount), UnknownCount = Count(s.UnknownCount), AttemptedCount = Count(s.AttemptedCount),
                    WorkflowPhase = Pick(s.WorkflowPhase, "normalize", "manual_request", "ledger_read", "basic", "search", "fee", "basic_request", "basic_parse", "basic_write", "search_request", "search_parse", "search_write", "fee_request", "fee_parse", ""),
                    ItemStatus = Pick(s.ItemStatus, "pending", "in_flight", "succeeded", "failed", "skipped_cached", "skipped_policy", "skipped_review", "skipped_unsupported", "unknown", "cancelled", ""), DecisionCode = SafeDecision(s.DecisionCode), LastFailureCode = SafeFailure(s.LastFailureCode),
                    PolicyUntilUtc = Utc(s.PolicyUntilUtc), LastVerifiedAtUtc = Utc(s.LastVerifiedAtUtc), LastFailureAtUtc = Utc(s.LastFailureAtUtc), BasicVerifiedAtUtc = Utc(s.BasicVerifiedAtUtc),
                    TransportChannel = Pick(s.TransportChannel, "background", "main", "user_script", "manual", ""), BridgeDurationMs = Range(s.BridgeDurationMs, 600000), ConnectionOk = s.ConnectionOk,
                    TargetLookupOk = s.TargetLookupOk, TargetIdMatches = s.TargetIdMatches, EnvironmentMatches = s.EnvironmentMatches,
                    ExecutionSucceeded = s.ExecutionSucceeded, ResultPresent = s.ResultPresent,
                    EnvelopeShape = Pick(s.EnvelopeShape, "array", "object", "string", "empty", "invalid", ""), EnvelopeLength = Count(s.EnvelopeLength, 8 * 1048576),
                    HttpStatusValueKind = NumericKind(s.HttpStatusValueKind), ServiceCodeValueKind = NumericKind(s.ServiceCodeValueKind), ResponseLength = Count(s.ResponseLength, 8 * 1048576), ResponseBodyKind = Pick(s.ResponseBodyKind, "json_object", "json_array", "html", "empty", "text", "other", ""), ResponseCodePresent = s.ResponseCodePresent,
                    Stage = Pick(s.Stage, "basic", "search", "fee", "cache", "session", "auth", "request", "http", "parse", "complete", "sync", "manual", "login", "queue", "unknown"),
                    RawState = SafeState(s.RawState),
                    TriggerReason = Pick(s.TriggerReason, "token_missing", "token_expired", "login_page", "auth_required", "auth_expired", ""),
                    LoginPhase = Pick(s.LoginPhase, "query_authorization", "integrated_login", "graphic_verification", "installed_action", "page_observation", "target_resolution", "trigger", "configuration", "target_selection", "login_page", "page_inspection", "account_type", "form_fill", "submit", "wait", "authentication", "finish", "cancel", "browser_call", "connection_metadata", "target_lookup", "target_validation", "target_snapshot", "target_navigation", "target_replacement", "target_wait", "cache_cleanup", "resume", "retry", "continue", ""),
                    DiagnosticVersion = Pick(s.DiagnosticVersion, CurrentVersion, "20261116-account-local-recovery-1", "20261116-connection-window-recovery-1", "20261111-frozen-query-recovery-1", "20261111-background-readiness-1", "20261111-managed-browser-rebind-1", "20261110-auto-query-recovery-1", "20261110-v1-browser-serial-1", "20261110-timeout-session-recovery-1", "20261110-query-timeout-progress-1", "20261110-login-handoff-2", "20261110-login-observation-1", "20261109-login-serial-retry-1", "20261108-background-audit-1", "20261106-failure-retry-1", "20261106-managed-profile-1", "20261106-profile-window-1", "20261106-account-failover-1", "20261106-query-sso-1", "20261106-integrated-login-1", "20261105-background-login-1", "20261105-query-prepare-1", "20261105-diagnostics-2", "20261105-monitor-recovery-1", "20261105-installed-login-2", "20261105-target-rebind-1", ""),
                    DecisionSource = Pick(s.DecisionSource, "native_preflight", "background_target", "managed_resolution", "managed_validation", "page_inspection", ""),
                    ObservedTabIdType = Pick(s.ObservedTabIdType, "number", "string", "object", "undefined", "boolean", ""), ObservedWindowIdType = Pick(s.ObservedWindowIdType, "number", "string", "object", "undefined", "boolean", ""), BrowserTabStatus = Pick(s.BrowserTabStatus, "complete", "loading", "unloaded", "missing", "other", ""),
                    BrowserTabFrozen = s.BrowserTabFrozen, BrowserTabDiscarded = s.BrowserTabDiscarded, TargetWindowMatches = s.TargetWindowMatches, DocumentComplete = s.DocumentComplete, PageVisible = s.PageVisible, PageFocused = s.PageFocused,
                    PasswordFieldCount = s.PasswordFieldCount >= 0 && s.PasswordFieldCount <= 100 ? s.PasswordFieldCount : (int?)null,
                    SubmitButtonCount = s.SubmitButtonCount >= 0 && s.SubmitButtonCount <= 100 ? s.SubmitButtonCount : (int?)null,
                    TargetOperation = Pick(s.TargetOperation, "replace_frozen_query", "query_authorize", "prepare_login", "bootstrap_login", "login_snapshot", "after_login", "locate", "rebind", "prepare", "prepare_query", "watch_login", "login", "query", "activate", ""),
                    RecoveryIntent = Pick(s.RecoveryIntent, "verify_only", "login_retry", "automatic", ""),
                    TargetPageKind = Pick(s.TargetPageKind, "list", "detail", "query", "login", "identity", "business", "official_other", ""),
                    BoundTargetPresent = s.BoundTargetPresent,
                    EnvironmentBound = s.EnvironmentBound,
                    LoginTrackingActive = s.LoginTrackingActive,
                    QueryCandidateCount = s.QueryCandidateCount >= 0 && s.QueryCandidateCount <= 10000 ? s.QueryCandidateCount : (int?)null,
                    LoginCandidateCount = s.LoginCandidateCount >= 0 && s.LoginCandidateCount <= 10000 ? s.LoginCandidateCount : (int?)null,
                    DefaultAccountConfigured = s.DefaultAccountConfigured,
                    AuthenticationVerified = s.AuthenticationVerified,
                    ExceptionType = Regex.IsMatch(s.ExceptionType ?? "", @"^[A-Za-z][A-Za-z0-9_]{0,80}$") ? s.ExceptionType : "",
                    SubprogramName = Pick(s.SubprogramName, "调用本机专利登录", "官网浏览器操作(安全)", "官网浏览器操作(内部)", "查询官网费用(浏览器会话)", ""), Path = Pick(s.Path, "/connect/user", "/api/view/gn/sqxx", "/api/search/undomestic/publicSearch", "/api/view/gn/fyxx", ""),
                    HttpStatus = s.HttpStatus >= 100 && s.HttpStatus <= 599 ? s.HttpStatus : 0, ServiceCode = s.ServiceCode >= 0 && s.ServiceCode <= 999999 ? s.ServiceCode : (int?)null,
                    DurationMilliseconds = Range(s.DurationMilliseconds, 600000), IntervalMilliseconds = Range(s.IntervalMilliseconds, 86400000),
                    Retried = s.Retried, RetryReason = Pick(s.RetryReason, "token_changed", "login_recovered", "authentication_retry", "server_5xx", "network_error", "timeout", "http_404", "missing_information", "none", ""), CacheUsed = s.CacheUsed, RequestSent = s.RequestSent, TransportUncertain = s.TransportUncertain, RetryAfterSeconds = s.RetryAfterSeconds >= 0 ? s.RetryAfterSeconds : (int?)null,
                    ParseResult = Pick(s.ParseResult, "ok", "partial", "failed", "not_attempted", "not_applicable", ""), WriteResult = Pick(s.WriteResult, "saved", "partial", "failed", "preserved", "not_attempted", "not_applicable", ""),
                    FailureKind = SafeFailure(s.FailureKind), MappingIssueCount = Count(s.MappingIssueCount), MissingSectionCount = Count(s.MissingSectionCount, 4),
                    ResponseType = Pick(s.ResponseType, "json", "html", "text", "empty", "other", "unknown"),
                    AuthenticationPresent = s.AuthenticationPresent, AuthenticationRefreshed = s.AuthenticationRefreshed, TokenMatchesPage = s.TokenMatchesPage, UserTypeMatchesPage = s.UserTypeMatchesPage, DynamicParameterPresent = s.DynamicParameterPresent, DynamicHeaderPresent = s.DynamicHeaderPresent,
                    IntervalSeconds = s.IntervalSeconds, Outcome = Pick(s.Outcome, "success", "failure", "skipped", "info"),
                    Action = Pick(s.Action, "saved", "cached", "stopped", "manual_review", "retry_once", "reauth_required", "retry_after", "cancelled", "failed_to_save", "none")
                };
            }
            /// <summary>
            /// The allowed set is every value in OfficialLoginStates.Values plus the fixed result
            /// codes listed here. Any other input, including null, becomes "unknown", never an
            /// empty string.
            /// </summary>
            private static string SafeState(string value) { return OfficialLoginStates.Values.Concat(new[] { "response_received", "authentication_unavailable", "authentication_expired", "request_failed", "request_timeout", "non_json_response", "response_too_large", "http_error", "invalid_application_number", "invalid_query_kind", "cache_hit", "cache_skipped", "query_complete", "query_failed", "unknown" }).Contains(value) ? value : "unknown"; }
            /// <summary>
            /// Seven codes are accepted directly. Everything else goes through a Pick list that
            /// falls back to an empty string, and an empty result is then retried as a failure
            /// code. For example, "timeout" is not a decision code, so r is empty and SafeFailure
            /// returns "timeout". An input that is neither a decision code nor a failure code ends
            /// as an empty string.
            /// </summary>
            private static string SafeDecision(string value) { if (value == "submitted" || value == "already_ready" || value == "fee_rows_invalid" || value == "fee_sections_missing" || value == "fee_sections_complete" || value == "automatic_recheck" || value == "account_recovery_retry") return value; string r = Pick(value, "account_connection_unavailable", "account_switch_verified", "server_retry_after", "rate_backoff", "switch_backoff", "account_cooldown", "retained_cooldown", "account_pool_stopped", "account_fallback_selected", "eligible", "no_items_attempted", "run_completed", "run_blocked", "run_paused", "run_cancelled", "pause_requested", "cancel_requested", "run_failed", "local_worker_busy", "worker_busy", "worker_start_failed", "operation_rejected", "state_unavailable", "no_pending_items", "queue_created", "items_appended", "resume_acknowledged", "resume_unacknowledged", "recent_failure", "fresh_cache", "archived", "stop_renewal", "unsupported_number", "removed_from_ledger", "updated_elsewhere", "ok", "reconciled_success", "query_required", "completed_stage", "record_missing", "fresh_basic", "title_present", "fresh_fee", "fee_only_mode", ""); return r.Length > 0 ? r : SafeFailure(value); }
            /// <summary>
            /// Checks run in order. First, "scheduler_write_failed" is kept. Next, any login state
            /// or any code of the form http_ followed by a 4xx or 5xx number is kept, so "http_503"
            /// survives but "http_302" does not. Last comes the fixed list, whose fallback is an
            /// empty string.
            /// </summary>
            private static string SafeFailure(string value) { if (value == "scheduler_write_failed") return value; if (!string.IsNullOrEmpty(value) && (OfficialLoginStates.Values.Contains(value) || Regex.IsMatch(value, @"^http_[45][0-9]{2}$"))) return value; return Pick(value, "auth_required", "auth_expired", "permission_denied", "http_error", "service_error", "service_400", "service_412", "rate_limited", "server_error", "network_error", "timeout", "parse_error", "schema_changed", "invalid_response", "missing_information", "partial_information", "write_error", "ledger_write_unknown", "interrupted_unknown", "cancelled", "unknown", ""); }
            /// <summary>
            /// The last entry in allowed acts as the fallback, so every caller must put its default
            /// value at the end of the list. Matching is exact and case-sensitive. Because none of
            /// the lists contain null, a null input always gets the fallback.
            /// </summary>
            private static string Pick(string value, params string[] allowed) { return allowed.Contains(value) ? value : allowed.Last(); }
            /// <summary>
            /// Three-way text: null gives 未知, true gives 是, false gives 否.
            /// </summary>
            private static string BoolText(bool? value) { return !value.HasValue ? "未知" : (value.Value ? "是" : "否"); }
        }

        // BindingKey把浏览器类型与托管账号或浏览器环境一起绑定。
        [System.SerializableAttribute()]
        public sealed partial class OfficialAccountProfile
        {
            /// <summary>
            /// Environment holds the Chrome environment; Edge uses the separate EdgeEnvironment
            /// field. Enabled and ManagedBrowser are plain flags, and their meaning is applied in
            /// NeedsLoginSetup and BindingKey.
            /// </summary>
            public string Id { get; set; } public string Name { get; set; } public string Environment { get; set; } public bool Enabled { get; set; } public bool ManagedBrowser { get; set; }
            /// <summary>
            /// Browser holds the raw stored browser name; all reads go through BrowserKind, which
            /// normalizes it.
            /// </summary>
            public string ChromeProfileDirectory { get; set; } public string Browser { get; set; }
            /// <summary>
            /// Edge-only settings kept beside the Chrome ones, so switching Browser does not erase
            /// the other browser's values.
            /// </summary>
            public string EdgeProfileDirectory { get; set; } public string EdgeEnvironment { get; set; }
            /// <summary>
            /// Not serialized. It is recomputed from Browser each time it is read, and only the
            /// result "msedge" selects the Edge fields; any other result selects the Chrome fields.
            /// </summary>
            [XmlIgnore] public string BrowserKind { get { return OfficialManagedBrowser.NormalizeBrowser(Browser); } }
            /// <summary>
            /// The setter writes to whichever field the current Browser selects. Set Browser before
            /// ProfileDirectory; otherwise the value lands in the other browser's field. The getter
            /// never returns null.
            /// </summary>
            [XmlIgnore] public string ProfileDirectory { get { return (BrowserKind == "msedge" ? EdgeProfileDirectory : ChromeProfileDirectory) ?? ""; } set { if (BrowserKind == "msedge") EdgeProfileDirectory = value; else ChromeProfileDirectory = value; } }
            /// <summary>
            /// Follows the same routing as ProfileDirectory: for Edge it reads and writes
            /// EdgeEnvironment, and for any other kind it uses Environment. A missing value reads
            /// as an empty string.
            /// </summary>
            [XmlIgnore] public string BrowserEnvironment { get { return (BrowserKind == "msedge" ? EdgeEnvironment : Environment) ?? ""; } set { if (BrowserKind == "msedge") EdgeEnvironment = value; else Environment = value; } }
            /// <summary>
            /// For example, with Browser normalizing to "msedge", ManagedBrowser true and Id
            /// "legacy", the key is "msedge|managed:legacy". With ManagedBrowser false and an empty
            /// EdgeEnvironment, it is "msedge|environment:".
            /// </summary>
            [XmlIgnore] public string BindingKey { get { return BrowserKind + "|" + (ManagedBrowser ? "managed:" + Id : "environment:" + BrowserEnvironment); } }
            /// <summary>
            /// Stored as a nullable time and not interpreted here; null means no cooldown value is
            /// recorded.
            /// </summary>
            public DateTime? CooldownUntilUtc { get; set; }
            /// <summary>
            /// XmlSerializer runs this constructor before it applies the elements it reads, so any
            /// property missing from stored XML keeps these defaults. Browser stays null and
            /// ManagedBrowser stays false.
            /// </summary>
            public OfficialAccountProfile() { Id = "legacy"; Name = "原默认账号"; Environment = ""; Enabled = true; }
            /// <summary>
            /// A shallow clone is enough here because every member is a string, a bool or a
            /// nullable DateTime, so the copy shares no mutable state with the source.
            /// </summary>
            public OfficialAccountProfile Copy() { return (OfficialAccountProfile)MemberwiseClone(); }
            /// <summary>
            /// Returns true when no profile from List(state) is both enabled and reported as
            /// configured by the callback, which includes the case where the list is empty. The
            /// callback receives the profile Id.
            /// </summary>
            public static bool NeedsLoginSetup(OfficialQueryState state, Func<string, bool> configured) { return !List(state).Any(p => p.Enabled && configured(p.Id)); }
            /// <summary>
            /// Accepts only the literal "legacy" or exactly 32 hex digits with no hyphens or
            /// braces. Sanitize relies on this rule for AccountId.
            /// </summary>
            public static bool ValidId(string id) { Guid g; return id == "legacy" || Guid.TryParseExact(id, "N", out g); }
            /// <summary>
            /// Rejects null, blank, or padded strings such as " Default", and any string that
            /// contains '*', '?', a carriage return, a line feed or a NUL character.
            /// </summary>
            public static bool ExplicitEnvironment(string env) { return !string.IsNullOrWhiteSpace(env) && env == env.Trim() && env.IndexOfAny(new[] { '*', '?', '\r', '\n', '\0' }) < 0; }
        }
    }
}
