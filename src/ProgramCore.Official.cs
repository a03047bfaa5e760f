/*
 * Maps the login and recovery state codes that browser replies carry onto recovery decisions and
 * Chinese user-facing labels, and reads those replies out of JSON that may arrive wrapped in a
 * one-element array or encoded as a string. OfficialBrowserReply parses a reply once and then
 * answers typed lookups by key, so later code reads State and fields without touching the raw
 * text. OfficialV1BrowserTurn lets only one browser operation per action id run at a time. It
 * keeps the turn held until the native call really finishes, even after its owner disposes it.
 * OfficialBrowserTransport checks a per-account table of pending queries before a new query starts
 * or timeout recovery begins, and after a timeout it checks the session with one short user-script
 * call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using Action = System.Action;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class OfficialLoginStates
        {
            /// <summary>
            /// Turns the page state seen on a recheck into the state that blocks the item. A ready
            /// login form is reported as "login_page", so the item still counts as needing login.
            /// Null, empty or unrecognised codes fall back to "login_failed", and any other code
            /// listed in Values passes through unchanged. For example, "slider_loading" stays
            /// "slider_loading", while "xyz" becomes "login_failed".
            /// </summary>
            public static string RecheckBlock(string pageState)
            {
                if (pageState == "login_form_ready") return "login_page";
                // IsNullOrEmpty is tested first because Values itself lists "", so an empty state
                // must not pass the Contains check.
                return string.IsNullOrEmpty(pageState) || !Values.Contains(pageState) ? "login_failed" : pageState;
            }

            /// <summary>
            /// An item may be retried when its own code passes IsAuthentication, or when the
            /// triggering code passes IsAuthentication and the item's code is a known, non-empty
            /// member of Values. For example, a recognised code such as "slider_loading" qualifies
            /// only through an authentication trigger, while "", null and unknown codes never
            /// qualify through the trigger.
            /// </summary>
            public static bool CanRetryItem(string code, string trigger)
            {
                return IsAuthentication(code) || (IsAuthentication(trigger) && Values.Contains(code) && !string.IsNullOrEmpty(code));
            }

            /// <summary>
            /// These target codes come from the tab-location step failing. CanResumeAutomatically
            /// accepts them only when automatic recovery is enabled.
            /// </summary>
            public static bool IsAutomaticTargetRecoveryFailure(string code)
            {
                return code == "no_target_tab"
                    || code == "target_lookup_failed"
                    || code == "target_window_changed"
                    || code == "target_url_unsupported"
                    || code == "query_list_required";
            }

            /// <summary>
            /// These codes are browser or extension connection failures, which are resumed
            /// automatically only when enabled. IsTargetRecoveryFailure also includes this whole
            /// set.
            /// </summary>
            public static bool IsAutomaticConnectionRecoveryFailure(string code)
            {
                return code == "browser_disconnected"
                    || code == "connection_metadata_unavailable"
                    || code == "managed_browser_unavailable"
                    || code == "managed_browser_setup_required"
                    || code == "browser_profile_not_configured"
                    || code == "browser_profile_unavailable"
                    || code == "browser_launch_failed"
                    || code == "managed_browser_identity_unavailable"
                    || code == "managed_browser_lock_timeout"
                    || code == "managed_browser_launch_failed";
            }

            /// <summary>
            /// "query_bridge_busy" is resumable even when recovery is disabled, because it only
            /// means an earlier browser call is still running. All other accepted codes need
            /// enabled to be true. For example, ("no_target_tab", false) gives false, and
            /// ("query_bridge_busy", false) gives true.
            /// </summary>
            public static bool CanResumeAutomatically(string code, bool enabled)
            {
                return code == "query_bridge_busy"
                    || (enabled && (IsAutomaticTargetRecoveryFailure(code)
                       || IsAutomaticConnectionRecoveryFailure(code)
                       || code == "ambiguous_target_tabs"
                       || code == "ambiguous_login_tabs"));
            }

            /// <summary>
            /// These codes are prerequisites such as cookie permission or a page that is still
            /// loading. After they are cleared, login may proceed, but only when enabled is true;
            /// with enabled false the result is always false.
            /// </summary>
            public static bool CanLoginAfterPrerequisiteResume(string code, bool enabled)
            {
                return enabled
                    && (code == "cookies_permission_required"
                        || code == "cookie_store_unavailable"
                        || code == "cookie_store_unassociated"
                        || code == "target_status_unavailable"
                        || code == "target_page_load_timeout"
                        || code == "target_page_loading"
                        || code == "target_page_frozen"
                        || code == "target_page_discarded"
                        || code == "target_page_replacement_failed"
                        || code == "page_loading");
            }

            /// <summary>
            /// Chooses the resume button text. Any status other than "blocked", and any code that
            /// can resume automatically, gets the generic continue label. Otherwise cookie
            /// permission and manual verification get their own labels, and everything else asks
            /// the user to check first. For example, ("blocked", "manual_verification", true) is
            /// not auto-resumable, so it returns the verification label.
            /// </summary>
            public static string ResumeLabel(string status, string code, bool enabled)
            {
                if (status != "blocked" || CanResumeAutomatically(code, enabled)) return "继续任务";
                if (code == "cookies_permission_required") return "授权后继续";
                if (code == "manual_verification") return "验证后继续";
                return "核对后继续";
            }

            /// <summary>
            /// Broad test for codes that mean the target tab, browser connection, cookie store,
            /// page load, credentials or slider step failed. It includes every code of
            /// IsAutomaticConnectionRecoveryFailure and the target-lookup codes, listed here one by
            /// one.
            /// </summary>
            public static bool IsTargetRecoveryFailure(string code)
            {
                return IsAutomaticConnectionRecoveryFailure(code)
                    || code == "browser_disconnected" || code == "no_target_tab" || code == "query_list_required"
                    || code == "ambiguous_target_tabs" || code == "ambiguous_login_tabs"
                    || code == "ambiguous_browser_windows" || code == "no_normal_window"
                    || code == "managed_browser_unavailable" || code == "managed_browser_setup_required"
                    || code == "target_lookup_failed" || code == "target_window_changed"
                    || code == "connection_metadata_unavailable" || code == "target_metadata_unavailable"
                    || code == "target_page_load_timeout" || code == "target_page_loading"
                    || code == "target_page_frozen" || code == "target_page_discarded" || code == "target_page_replacement_failed"
                    || code == "page_loading" || code == "wrong_page"
                    || code == "target_url_unavailable" || code == "target_url_unsupported"
                    || code == "target_status_unavailable" || code == "target_script_failed"
                    || code == "cookie_store_unavailable" || code == "cookies_permission_required"
                    || code == "cookie_store_unassociated" || code == "storage_unavailable"
                    || code == "query_bridge_busy"
                    || code == "manual_verification"
                    || code == "credentials_rejected" || code == "login_environment_rejected"
                    || code == "slider_loading" || code == "slider_unavailable" || code == "slider_low_confidence"
                    || code == "slider_result_unknown" || code == "slider_retries_exhausted";
            }

            /// <summary>
            /// Returns the user-facing text for a state code. Codes without a case fall to the
            /// default "check the log" text, and this includes several members of Values such as
            /// "login_failed", "not_checked", "account_type_invalid" and "".
            /// </summary>
            public static string Label(string state)
            {
                switch (state)
                {
                    case "login_preparing": return "正在准备登录";
                    case "login_page_preparing": return "正在打开登录页面";
                    case "login_form_ready": return "登录表单已就绪";
                    case "account_type_selected": return "已选择账号类型";
                    case "form_filled": return "已填写登录表单";
                    case "login_submitted": return "已提交登录，等待官网响应";
                    case "waiting_verification": return "正在等待官网验证";
                    case "target_selected": return "已定位官网页面";
                    case "target_status_pending": return "正在核对官网页面就绪状态";
                    case "target_document_ready": return "官网页面已就绪";
                    case "target_page_frozen": return "官网页面已被浏览器冻结，本账号暂挂";
                    case "target_page_discarded": return "官网页面已被浏览器释放，本账号暂挂";
                    case "target_page_replacing": return "官网旧页面已休眠，正在准备新的后台查询页";
                    case "target_page_replacement_failed": return "新的后台查询页未能就绪，本账号暂挂，可稍后继续";
                    case "query_bridge_timeout": return "浏览器查询回传超时，本条待核实";
                    case "browser_bridge_busy": return "前一浏览器操作仍未结束，请稍后继续";
                    case "browser_bridge_unavailable": return "账号浏览器连续回传超时，请单独测试登录后继续";
                    case "query_bridge_busy": return "上一条浏览器调用尚未结束，稍后继续";
                    case "session_checking": return "查询未成功，正在核验登录状态";
                    case "session_check_ready": return "官网会话可用，准备重新查询";
                    case "session_check_unavailable": return "暂时无法核验登录状态，查询结果待核实";
                    case "session_user_unavailable": return "官网会话未识别到有效用户，需要重新登录";
                    case "login_query_tab_selected": return "已关联登录后打开的查询页，正在验证认证";
                    case "login_unverified_no_patent": return "登录页面已就绪，尚未验证检索；请先在台账添加至少一个有效申请号，再点“保存账号并测试登录”。";
                    case "login_verifying":
                    case "query_candidate_ready":
                    case "query_retried":
                        return "登录页面已就绪，正在验证原查询";
                    case "queue_continued":
                    case "login_verified": return "登录成功，正在恢复查询";
                    case "managed_browser_connected": return "专用浏览器扩展已连接";
                    case "managed_browser_setup_required": return "请到账号设置点击“打开专用浏览器／安装扩展”，在该窗口安装并连接Quicker扩展、开启用户脚本和 cookies 权限，然后测试登录；无需填写环境名";
                    case "managed_browser_unavailable": return "暂时无法确认此账号的专用浏览器，进度已保留；可继续任务重新连接";
                    case "managed_browser_rebinding": return "正在重新识别此账号的专用浏览器";
                    case "managed_browser_reused": return "已找到此账号的浏览器，正在连接扩展";
                    case "managed_browser_record_stale": return "旧浏览器进程已变更，正在重新连接";
                    case "managed_browser_launch_handoff": return "启动请求已转交，正在识别实际浏览器进程";
                    case "managed_browser_identity_unavailable": return "此账号的浏览器进程信息暂时无法读取，进度已保留；可稍后继续，反复失败时再检查浏览器与 Quicker 的权限";
                    case "managed_browser_identity_ambiguous": return "发现多个匹配此账号的浏览器进程，暂未绑定；请核对该账号专用窗口后继续";
                    case "managed_browser_record_read_failed": return "此账号浏览器记录暂时无法读取，进度已保留；请检查动作数据目录访问权限";
                    case "managed_browser_record_write_failed": return "无法保存此账号的新浏览器记录，进度已保留；请检查动作数据目录访问权限";
                    case "managed_browser_lock_timeout": return "此账号的浏览器仍在准备中，本轮暂挂；可稍后继续任务";
                    case "managed_browser_launch_failed": return "此账号的浏览器启动后未能就绪，本轮暂挂；可继续任务重试，或在账号设置中打开专用浏览器检查";
                    case "account_pool_limited": return "备用账号也受阻或暂无可用账号，已保存进度；冷却结束后可继续当前项";
                    case "account_configuration_invalid": return "账号或浏览器环境配置无效，请在查询设置中核对启用账号与环境名";
                    case "login_not_configured": return "尚未配置自动登录";
                    case "credentials_rejected": return "账号或密码被官网拒绝";
                    case "login_environment_rejected": return "官网拒绝当前登录环境，自动登录已停止。请按官网要求在方便时退出并重新打开该账号的浏览器，再继续任务；已有查询结果已保留";
                    case "manual_verification": return "需完成官网验证";
                    case "login_queued": return "正在等待前一个账号完成后台登录";
                    case "slider_retrying": return "正在后台重新准备拼图验证";
                    case "slider_retry_ready": return "官网已更换拼图，正在自动重试";
                    case "slider_retries_exhausted": return "已自动尝试4轮拼图仍未通过，进度已保留；可稍后继续或在官网完成验证";
                    case "slider_waiting": return "拼图页面正在更新，正在等待官网确认";
                    case "slider_verification": return "正在处理官网拼图验证";
                    case "slider_dragging": return "正在完成拼图拖动";
                    case "slider_attempted": return "拼图操作已完成，正在核对官网结果";
                    case "slider_loading": return "验证图片尚未加载完成，可继续任务重新检查";
                    case "slider_unavailable": return "验证图片暂时无法读取，可在官网刷新验证图片后继续";
                    case "slider_low_confidence": return "无法可靠确定拼图缺口，尚未拖动；可刷新验证图片后继续，或手动完成验证";
                    case "slider_result_unknown": return "上次拼图操作结果未确认，请先查看官网状态后继续，避免重复提交";
                    case "login_foreground_required": return "请将官网登录标签保持可见，再核对继续";
                    case "business_candidate_ready": return "业务页已就绪，正在验证查询认证";
                    case "query_session_preparing": return "网页登录已完成，正在衔接查询系统授权";
                    case "query_authentication_rejected": return "网页登录已完成，但查询接口未接受当前认证（401）；请在查询官网核对后继续";
                    case "login_timeout": return "登录超时";
                    case "installed_login_started": return "正在运行本机“登录专利系统”动作";
                    case "installed_login_finished": return "登录动作已结束，正在验证官网查询";
                    case "installed_login_returned": return "后台登录步骤已结束，正在核对官网状态";
                    case "installed_login_failed": return "本机“登录专利系统”动作未正常结束，请查看该动作提示";
                    case "installed_login_protocol_mismatch": return "本机登录动作未返回约定的后台结果，请更新登录动作后重试";
                    case "browser_disconnected": return "浏览器未连接";
                    case "browser_profile_not_configured": return "此账号的扩展环境未连接，且尚未绑定可自动启动的浏览器个人资料；请在账号设置中选择一次";
                    case "browser_profile_unavailable": return "此账号绑定的浏览器个人资料不存在，请在账号设置中重新选择";
                    case "browser_starting": return "正在后台启动此账号的浏览器";
                    case "browser_launch_sent": return "已请求启动此账号的浏览器，正在等待扩展连接";
                    case "browser_launch_failed": return "此账号的浏览器启动失败，请查看日志中的启动结果";
                    case "no_normal_window": return "已连接的浏览器没有普通窗口，请打开一个普通窗口后测试登录";
                    case "ambiguous_browser_windows": return "多个浏览器窗口无法确定所属账号，请在查询设置中绑定该账号的扩展环境名，或先在目标窗口打开官网查询页";
                    case "target_page_load_timeout": return "官网页面打开超时，请查看已打开的官网标签页后重试";
                    case "target_page_loading": return "官网页面正在加载";
                    case "query_page_preparing": return "正在准备官网查询页";
                    case "target_rebind_started": return "正在重新核对官网标签页";
                    case "target_rebound": return "已重新关联官网标签页，正在核对登录";
                    case "target_script_failed": return "官网标签定位脚本执行失败，请查看本次日志";
                    case "no_target_tab": return "未找到官网查询标签页，请在已连接的浏览器普通窗口打开查询页";
                    case "ambiguous_target_tabs": return "多个官网标签页无法确定，请保留目标查询页后重试";
                    case "target_session_changed": return "目标会话未通过安全核对，已停止本次操作；请查看本次日志";
                    case "target_metadata_unavailable": return "官网标签缺少必要页面信息，已停止本次操作；请查看本次日志";
                    case "connection_metadata_unavailable": return "无法读取浏览器扩展环境信息，请确认Quicker浏览器扩展已连接";
                    case "target_lookup_failed": return "原官网标签已不可用，请打开查询列表页后在原任务中核对继续";
                    case "query_list_required": return "自动查询需要官网查询列表页，请打开中国及多国专利审查信息查询首页后核对继续";
                    case "target_identity_mismatch": return "浏览器返回的标签与指定目标不同，已停止本次操作";
                    case "target_tab_id_unreadable": return "浏览器返回的官网标签编号无法识别，已停止本次操作";
                    case "target_window_id_unreadable": return "浏览器返回的官网窗口编号无法识别，已停止本次操作";
                    case "target_store_id_unreadable": return "浏览器未返回官网标签的Cookie会话标识，已停止本次操作";
                    case "target_url_unavailable": return "无法读取官网标签的页面地址，已停止本次操作";
                    case "target_privacy_unavailable": return "无法确认官网标签是否为普通会话，已停止本次操作";
                    case "target_status_unavailable": return "无法读取官网标签的加载状态，已停止本次操作";
                    case "target_window_changed": return "原目标窗口已关闭或标签已移到其他窗口，已停止本次操作";
                    case "target_private_session": return "目标属于无痕会话，已停止本次操作";
                    case "target_url_unsupported": return "目标标签已离开核对过的官网地址，已停止本次操作";
                    case "target_environment_changed": return "目标浏览器环境与原会话不一致，已停止本次操作";
                    case "target_browser_changed": return "目标浏览器不是原浏览器会话，已停止本次操作";
                    case "cookie_store_unassociated": return "暂时无法确认目标标签的Cookie会话，请等待页面加载完成后重试";
                    case "cookie_store_pending": return "正在等待官网标签的会话关联";
                    case "cookie_store_changed": return "目标Cookie会话与原会话不同，已停止本次操作";
                    case "ambiguous_login_tabs": return "登录后出现多个可能的查询页，无法安全确定目标，请保留要使用的查询页后重试测试登录";
                    case "cookies_permission_required": return "此账号的Quicker扩展未授权 cookies；请在对应独立浏览器窗口点击扩展图标，在可选权限中允许 cookies，然后继续任务";
                    case "cookie_store_unavailable": return "无法核对浏览器登录会话，请检查此账号扩展的 cookies 权限与连接状态后继续";
                    case "storage_unavailable": return "官网页面存储不可读，未发起自动登录";
                    case "credentials_unreadable": return "Windows安全存储中的登录配置读取失败，请重新配置";
                    case "login_disabled": return "自动登录已关闭";
                    case "login_elements_missing": return "官网登录元素未匹配，未提交登录";
                    case "form_fill_failed": return "官网登录表单填写失败，未提交登录";
                    case "submit_unavailable": return "官网登录按钮不可用";
                    case "login_cancelled": return "登录恢复已取消，原任务已保留";
                    case "login_submission_unknown": return "登录提交结果不明确，请核对官网页面后继续";
                    case "token_missing": return "官网页面缺少认证信息";
                    case "token_expired": return "查询接口未接受当前认证（401），需要重新完成查询系统授权";
                    case "login_page": return "官网仍需登录，请点击“重新登录并重试认证失败项”或在官网完成登录后再核对继续";
                    case "page_loading": return "官网页面尚未就绪，尚未验证登录";
                    case "wrong_page": return "目标标签未处于已核对的官网页面";
                    case "bridge_failed": return "浏览器子程序执行失败，请查看本次日志";
                    default: return "登录恢复未完成，请查看本次日志";
                }
            }

            /// <summary>
            /// The set of recognised state codes. RecheckBlock and CanRetryItem check membership
            /// with a linear LINQ Contains, and the trailing "" makes an empty state a recognised
            /// value.
            /// </summary>
            public static readonly string[] Values = {
                "browser_profile_not_configured", "browser_profile_unavailable", "browser_starting",
                "browser_launch_sent", "browser_launch_failed", "browser_disconnected", "browser_connection_ready",
                "no_target_tab", "query_list_required", "ambiguous_target_tabs", "target_session_changed", "cookie_store_unavailable",
                "cookies_permission_required", "no_normal_window", "ambiguous_browser_windows", "target_page_load_timeout",
                "target_page_loading", "target_status_pending", "target_document_ready", "target_page_frozen", "target_page_discarded",
                "target_page_replacing", "target_page_replacement_failed",
                "query_page_preparing", "target_script_failed",
                "target_rebind_started", "target_rebound", "installed_login_started", "installed_login_finished", "installed_login_returned",
                "installed_login_failed", "installed_login_protocol_mismatch", "login_snapshot_ready",
                "target_metadata_unavailable", "target_window_changed", "target_private_session",
                "target_url_unsupported", "connection_metadata_unavailable", "target_lookup_failed", "target_identity_mismatch",
                "target_tab_id_unreadable", "target_window_id_unreadable", "target_store_id_unreadable", "target_url_unavailable", "target_privacy_unavailable", "target_status_unavailable",
                "target_environment_changed", "target_browser_changed", "cookie_store_unassociated", "cookie_store_pending",
                "cookie_store_changed", "ambiguous_login_tabs", "login_query_tab_selected",
                "login_unverified_no_patent", "storage_unavailable",
                "token_missing", "token_expired", "login_page", "login_not_configured", "credentials_unreadable",
                "login_disabled", "login_failed", "credentials_rejected", "login_environment_rejected", "manual_verification",
                "login_timeout", "login_cancelled", "login_submission_unknown", "login_queued", "slider_retrying", "slider_retry_ready", "slider_retries_exhausted",
                "slider_verification", "slider_waiting", "slider_loading", "slider_dragging",
                "slider_attempted", "slider_unavailable", "slider_low_confidence", "slider_result_unknown",
                "login_foreground_required",
                "business_candidate_ready", "query_session_preparing", "query_authentication_rejected",
                "account_configuration_invalid", "account_pool_limited", "managed_browser_unavailable", "managed_browser_setup_required",
                "managed_browser_connected", "managed_browser_rebinding", "managed_browser_reused",
                "managed_browser_record_stale", "managed_browser_launch_handoff",
                "managed_browser_identity_unavailable", "managed_browser_identity_ambiguous",
                "managed_browser_record_read_failed", "managed_browser_record_write_failed",
                "managed_browser_lock_timeout", "managed_browser_launch_failed",
                "login_preparing", "account_type_selected", "form_filled", "login_submitted", "waiting_verification",
                "query_candidate_ready", "login_verifying", "login_verified", "query_retried", "queue_continued",
                "target_selected", "login_elements_missing", "form_fill_failed", "submit_unavailable",
                "account_type_invalid", "login_form_ready", "login_page_preparing", "page_loading", "wrong_page",
                "query_bridge_timeout", "query_bridge_busy", "browser_bridge_busy", "browser_bridge_unavailable", "session_checking", "session_check_ready",
                "session_check_unavailable", "session_user_unavailable", "bridge_failed", "bridge_factory_missing",
                "not_checked", ""
            };
        }

        /// <summary>
        /// Holds one parsed browser reply. The parsed scanner and root span are kept so that later
        /// key lookups do not parse Raw again, and State is taken from the "state" member.
        /// </summary>
        public sealed class OfficialBrowserReply
        {
            public string Raw;
            public string State;
            public string Environment;
            public string BridgeCallId;
            internal long BridgeElapsedMilliseconds;
            private CnipaClient.JsonScanner json;
            private CnipaClient.JsonSpan root;

            /// <summary>
            /// State starts as "bridge_failed", so every early return or parse failure leaves the
            /// reply marked as a failed bridge. A null raw string is stored as "" and then fails
            /// parsing in the same way.
            /// </summary>
            public OfficialBrowserReply(string raw)
            {
                Raw = raw ?? "";
                State = "bridge_failed";
                try
                {
                    json = new CnipaClient.JsonScanner(Raw);
                    root = json.ParseDocument();
                    // The bridge may wrap the reply in an array. Only an array with exactly one
                    // item is unwrapped, and any other count returns with State still
                    // "bridge_failed".
                    if (root.Kind == '[')
                    {
                        var items = json.GetArrayItems(root);
                        if (items.Count != 1) return;
                        json = new CnipaClient.JsonScanner(items[0]);
                        root = json.ParseDocument();
                    }
                    // A reply can also arrive as a JSON string that holds JSON. It is decoded and
                    // parsed again, so a value like ["{\"state\":\"x\"}"] goes through both steps
                    // and yields State "x".
                    if (root.Kind == '"')
                    {
                        json = new CnipaClient.JsonScanner(CnipaFeeMapper.DecodeString(json.Slice(root)));
                        root = json.ParseDocument();
                    }
                    // If the object has no "state" member, or the root is not an object, State
                    // becomes "" instead of "bridge_failed". Only FormatException is caught here,
                    // so other exceptions from the scanner reach the caller.
                    State = Text("state");
                }
                catch (FormatException) { State = "bridge_failed"; }
            }

            /// <summary>
            /// Returns "" when the reply is not an object or lacks the key. String members are
            /// unescaped, and any other member comes back as its JSON text, so 200 gives "200" and
            /// null gives "null".
            /// </summary>
            public string Text(string key)
            {
                CnipaClient.JsonSpan span;
                if (json == null || root.Kind != '{' || !json.TryGetMember(root, key, out span)) return "";
                return span.Kind == '"' ? CnipaFeeMapper.DecodeString(json.Slice(span)) : json.Slice(span);
            }

            /// <summary>
            /// Unlike Text, this returns "" for members that are not strings, so a number 5 gives
            /// "" here but "5" from Text.
            /// </summary>
            public string StringValue(string key)
            {
                CnipaClient.JsonSpan span;
                if (json == null || root.Kind != '{' || !json.TryGetMember(root, key, out span) || span.Kind != '"') return "";
                return CnipaFeeMapper.DecodeString(json.Slice(span));
            }

            /// <summary>
            /// Missing or unparsable members both give 0, so a caller cannot tell an absent value
            /// from a real zero.
            /// </summary>
            public int Integer(string key)
            {
                int value;
                return CnipaClient.TryParseInt32Value(Text(key), out value) ? value : 0;
            }

            /// <summary>
            /// Because Text unescapes strings, both the literal true and the string "true" make
            /// this return true.
            /// </summary>
            public bool True(string key) { return Text(key) == "true"; }

            /// <summary>
            /// Gives null for anything other than "true" or "false", which lets callers tell a
            /// missing or malformed flag apart from false.
            /// </summary>
            public bool? Boolean(string key)
            {
                var text = Text(key);
                return text == "true" ? true : text == "false" ? false : (bool?)null;
            }

            /// <summary>
            /// Names the top-level JSON kind for diagnostics. Blank input gives "empty". A number,
            /// true, false or null, or any exception during parsing, gives "invalid".
            /// </summary>
            public static string EnvelopeShape(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return "empty";
                try
                {
                    var scanner = new CnipaClient.JsonScanner(value);
                    var span = scanner.ParseDocument();
                    return span.Kind == '[' ? "array" : span.Kind == '{' ? "object" : span.Kind == '"' ? "string" : "invalid";
                }
                catch { return "invalid"; }
            }
        }

        // The gate is scoped to the action AppDomain. Waiting is bounded so
        // cancellation remains responsive.
        internal sealed class OfficialV1BrowserTurn : IDisposable
        {
            /// <summary>
            /// Semaphore with a single slot, shared by every turn for the same action id through
            /// AppDomain data.
            /// </summary>
            private readonly SemaphoreSlim gate;
            /// <summary>
            /// The operation recorded by HoldUntil. Dispose waits for it before it releases the
            /// gate.
            /// </summary>
            private Task native;
            /// <summary>
            /// Set to 1 by the first Dispose so the gate is released at most once.
            /// </summary>
            private int disposed;
            private OfficialV1BrowserTurn(SemaphoreSlim gate) { this.gate = gate; }
            /// <summary>
            /// Gets or creates the action's gate, then tries to take it at once. If it is taken,
            /// the caller waits in slices of 100 ms and re-checks control between them. After
            /// 150000 ms of waiting it gives up with "browser_bridge_busy", which
            /// CanResumeAutomatically does not accept. While waiting it reports "browser:queued"
            /// and puts the earlier stage back afterwards.
            /// </summary>
            internal static async Task<OfficialV1BrowserTurn> AcquireAsync(string actionId, OfficialRequestContext scope, CancellationToken cancel)
            {
                var key = "PatentFeeMonitor.V1BrowserTurn.v1|" + actionId;
                SemaphoreSlim gate;
                // Locks the interned string so that every caller in the process shares one lock
                // object, which keeps two callers from creating separate gates for the same key.
                lock (string.Intern("PatentFeeMonitor.V1BrowserTurn.Registry"))
                {
                    gate = AppDomain.CurrentDomain.GetData(key) as SemaphoreSlim;
                    if (gate == null) AppDomain.CurrentDomain.SetData(key, gate = new SemaphoreSlim(1, 1));
                }
                scope.CheckControl(cancel);
                // On the fast path no queued stage is reported, so callers that do not wait never
                // see the queued state.
                if (gate.Wait(0)) return new OfficialV1BrowserTurn(gate);
                var restoreStage = scope.CurrentReportedStage;
                scope.ReportStage("browser:queued");
                var waited = Stopwatch.StartNew();
                var acquired = false;
                try
                {
                    while (true)
                    {
                        scope.CheckControl(cancel);
                        // The limit is checked before each wait, so a turn can still be taken on
                        // the slice that starts just before 150000 ms.
                        if (waited.ElapsedMilliseconds >= 150000) throw new OfficialLoginStoppedException("browser_bridge_busy");
                        // WaitAsync with the token throws when cancelled, and CheckControl runs
                        // again before the turn is handed out. If that check throws, the slot just
                        // taken is released.
                        if (await gate.WaitAsync(100, cancel).ConfigureAwait(false))
                        {
                            try
                            {
                                scope.CheckControl(cancel);
                                acquired = true;
                                return new OfficialV1BrowserTurn(gate);
                            }
                            catch { gate.Release(); throw; }
                        }
                    }
                }
                finally { try { scope.ReportStage(restoreStage); } catch { if (acquired) gate.Release(); throw; } }
            }

            // Holds the browser turn until the native bridge call returns,
            // without blocking the UI thread.
            internal void HoldUntil(Task operation) { native = operation; }
            public void Dispose()
            {
                // Interlocked.Exchange makes a second or concurrent Dispose do nothing.
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                // While the recorded operation is still running, the release is deferred to a
                // continuation. Reading done.Exception marks a fault as observed, so a failed
                // native call does not leave an unobserved task exception.
                if (native != null && !native.IsCompleted)
                    native.ContinueWith(done => { var retained = done.Exception; gate.Release(); }, TaskScheduler.Default);
                else gate.Release();
            }
        }

        public sealed partial class OfficialBrowserTransport
        {
            private readonly IStepContext context;
            /// <summary>
            /// Returns true only for the first timeout recovery of a given job, key and query stage
            /// on this browser account. It returns false while a query for the account is still
            /// pending, and false when the same marker is already recorded. A new stage overwrites
            /// the marker: after "J|K|list" is stored, a second "J|K|list" gives false, while
            /// "J|K|detail" gives true. The locks are taken with pendingGate first, then
            /// timeoutRecoveryJobs.
            /// </summary>
            internal bool BeginTimeoutRecovery(OfficialRequestContext scope)
            {
                lock (pendingGate)
                {
                    var account = scope.Browser + "|" + scope.AccountId + "|" + scope.AccountEnvironment;
                    Task pending;
                    // A query that has not finished must complete before recovery can start. Tasks
                    // that faulted or were cancelled count as completed.
                    if (pendingQueries.TryGetValue(PendingKey(scope), out pending) && !pending.IsCompleted) return false;
                    string job;
                    lock (timeoutRecoveryJobs)
                    {
                        var marker = scope.JobId + "|" + scope.Key + "|" + scope.QueryStage;
                        if (timeoutRecoveryJobs.TryGetValue(account, out job) && job == marker) return false;
                        timeoutRecoveryJobs[account] = marker;
                        return true;
                    }
                }
            }

            /// <summary>
            /// Locates the target tab and, only when it is selected, runs the query-client script
            /// in the browser session to read the current user. A failed lookup is returned as a
            /// synthetic reply that carries the lookup state and requestSent false, so callers
            /// handle both cases through the same reply type. The result is always logged as a
            /// diagnostic and then returned unchanged.
            /// </summary>
            internal async Task<OfficialBrowserReply> CheckTimedOutSessionAsync(OfficialRequestContext scope, CancellationToken cancel)
            {
                scope.ReportStage("login:session_checking");
                var located = await ResolveTargetAsync("locate", scope, cancel, false).ConfigureAwait(false);
                // No browser script runs unless the tab lookup reported "target_selected".
                if (located != "target_selected")
                    return new OfficialBrowserReply("{\"state\":" + Quote(located) + ",\"requestSent\":false}");
                var session = await CallAsync(() => BuildSessionCheckScript(),
                    scope.BrowserSession, false, 5000, scope, cancel, false, false, false, false, true).ConfigureAwait(false);
                // ServiceCode is null when the member is missing or JSON null. The transport is
                // marked uncertain when the bridge failed or requestSent was not a real boolean,
                // and only "session_check_ready" counts as success.
                scope.Diagnostic(new OfficialQueryDiagnosticEvent
                {
                    EventName = "response_received",
                    Stage = "session",
                    Path = "/connect/user",
                    BridgeCallId = session.BridgeCallId,
                    TransportChannel = "user_script",
                    RawState = session.State,
                    HttpStatus = session.Integer("httpStatus"),
                    ServiceCode = string.IsNullOrEmpty(session.Text("serviceCode")) || session.Text("serviceCode") == "null" ? (int?)null : session.Integer("serviceCode"),
                    RequestSent = session.True("requestSent"),
                    TransportUncertain = session.State == "bridge_failed" || !session.Boolean("requestSent").HasValue,
                    Outcome = session.State == "session_check_ready" ? "success" : "failure",
                    WriteResult = "preserved"
                });
                return session;
            }
            /// <summary>
            /// Clamps the setting to 5–20 seconds and converts it to milliseconds. For example, 3
            /// gives 5000, 12 gives 12000, and 60 gives 20000; zero and negative values give 5000.
            /// </summary>
            internal static int QueryTimeoutMilliseconds(int seconds)
            {
                return Math.Max(5, Math.Min(20, seconds)) * 1000;
            }
            /// <summary>
            /// The key combines browser, account id and environment. BeginTimeoutRecovery builds
            /// the same string, so its recovery table and the pending-query table refer to the same
            /// accounts.
            /// </summary>
            private static string PendingKey(OfficialRequestContext scope)
            {
                return scope.Browser + "|" + scope.AccountId + "|" + scope.AccountEnvironment;
            }

            /// <summary>
            /// Stops a new query with "query_bridge_busy" while an earlier query for the same
            /// browser account has not finished. CanResumeAutomatically accepts that code even when
            /// recovery is disabled.
            /// </summary>
            internal static void CheckPending(OfficialRequestContext scope)
            {
                lock (pendingGate)
                {
                    Task pending;
                    if (pendingQueries.TryGetValue(PendingKey(scope), out pending) && !pending.IsCompleted)
                        throw new OfficialLoginStoppedException("query_bridge_busy");
                }
            }
        }
    }
}
