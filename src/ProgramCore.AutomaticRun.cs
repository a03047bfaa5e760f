/*
 * Runs one automatic ledger check and delivers the fee reminders that result. It also holds the
 * helper types that feed the official-site query and decide where the ledger lives. An automatic
 * run takes an exclusive lock file, uses the input mode and the last successful check time to
 * decide whether a query is due, asks the callbacks whether an existing query job blocks a new
 * one, runs the background query, and then shows a grouped summary of urgent, critical and overdue
 * alerts. Alert claims taken from the store are confirmed only after a notice is shown and are
 * released otherwise, so an undelivered reminder is offered again later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Threading;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class ActionEntry
        {
            /// <summary>
            /// Returns the problem text for the caller, or an empty string when the check is
            /// disabled, the ledger is empty or everything succeeded. queryHold is always called
            /// before resumePending and query, so callbacks that prepare state in queryHold can
            /// rely on that order. A thrown query failure becomes problem text. A failure to show
            /// the notice is rethrown as InvalidOperationException.
            /// </summary>
            internal static async Task<string> RunAutomaticCoreAsync(
                PatentStore store,
                string input,
                Func<string> queryHold,
                Func<Task<OfficialQueryProgress>> query,
                Func<string, PatentAutomaticSettings, string, Task<bool>> notify,
                Func<bool> resumePending = null)
            {
                // The folder must exist before the lock file inside it can be opened on the first
                // run.
                Directory.CreateDirectory(store.DataDirectory);
                FileStream guard;
                try
                {
                    // FileShare.None makes a second concurrent open fail with IOException, so an
                    // overlapping run returns the busy message at once instead of querying twice.
                    // The lock lasts until the using block disposes the stream, and the file
                    // itself stays on disk.
                    guard = new FileStream(Path.Combine(store.DataDirectory, "automatic-scan.lock"),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) { return "已有后台检测正在运行"; }
                using (guard)
                {
                    var ledger = store.Load();
                    var settings = ledger.Settings.Automatic ?? new PatentAutomaticSettings();
                    // A disabled or empty ledger produces no query and no notice, and the lock is
                    // released on return.
                    if (!settings.Enabled || ledger.Patents.Count == 0) return "";
                    var now = DateTime.UtcNow;
                    // In interval mode, Math.Max keeps the period at one hour or more. With Hours
                    // = 6 and a last check at 08:00 UTC, the run is due from 14:00 UTC. Startup
                    // mode is due once per local calendar day. Any other input is always due, and
                    // so is a ledger that has never been checked.
                    var due = input == "--smart-interval"
                        ? !ledger.LastAutoCheckAtUtc.HasValue ||
                          ledger.LastAutoCheckAtUtc.Value.AddHours(Math.Max(1, settings.Hours)) <= now
                        : input == "--smart-startup"
                            ? !ledger.LastAutoCheckAtUtc.HasValue ||
                              ledger.LastAutoCheckAtUtc.Value.ToLocalTime().Date != DateTime.Today
                        : true;
                    string problem = "";
                    bool attempted = false;
                    try
                    {
                        // The hold is read even when no query is due, so a blocking job message is
                        // still returned on a run that would not have queried.
                        string hold = queryHold();
                        // resumePending is consulted only after queryHold has run, and it lets an
                        // interrupted job continue even when the schedule says the run is not due.
                        if (due || resumePending != null && resumePending())
                        {
                            if (string.IsNullOrEmpty(hold))
                            {
                                // attempted is set before the await, so a query that throws still
                                // counts as attempted, and the notice then shows fresh ledger
                                // status together with the failure text.
                                attempted = true;
                                var result = await query().ConfigureAwait(false);
                                if (result.Status == "completed")
                                {
                                    // Only a completed query advances LastAutoCheckAtUtc. A
                                    // blocked or failed run leaves it unchanged, so the next
                                    // interval or startup run tries again.
                                    store.Update(l => l.LastAutoCheckAtUtc = DateTime.UtcNow);
                                }
                                else
                                {
                                    problem = "后台核查未完成：" +
                                        PatentWindow.AutomaticBlockReason(result.BlockReason) + "。请到任务中心处理。";
                                }
                            }
                            else
                            {
                                problem = hold;
                            }
                        }
                        else
                        {
                            problem = hold;
                        }
                    }
                    catch { problem = "后台核查失败，本地台账已保留。请到任务中心查看原因。"; }
                    try
                    {
                        // showProblem is true only when a query ran and left a problem.
                        // currentStatus equals attempted, so a run that queried lists the current
                        // reminders of every patent instead of claiming due ones.
                        await NotifyLocalRisksAsync(store, problem, attempted && problem.Length > 0, notify, attempted)
                            .ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        // By this point NotifyLocalRisksAsync has already released any claims it
                        // took, which is why the message says the pending-reminder state was kept.
                        throw new InvalidOperationException(
                            "本地风险提醒未能显示，已保留待提醒状态，请打开台账查看。", error);
                    }
                    return problem;
                }
            }

            /// <summary>
            /// Works in one of two modes. With currentStatus it reports reminders computed fresh
            /// for every patent and touches no claims. Without it, it claims today's due alerts,
            /// shows them, and then either confirms or releases those claims.
            /// </summary>
            private static async Task NotifyLocalRisksAsync(PatentStore store, string problem,
                bool showProblem, Func<string, PatentAutomaticSettings, string, Task<bool>> notify,
                bool currentStatus = false)
            {
                var ledger = store.Load();
                var settings = ledger.Settings.Automatic ?? new PatentAutomaticSettings();
                if (!settings.Enabled || !settings.Notify) return;
                // CreateReminder returns null for patents that need no reminder, and those are
                // dropped. TakeDueAlerts, by contrast, claims what it returns, and the claims must
                // later be confirmed or released.
                var alerts = currentStatus
                    ? ledger.Patents.Select(p => PatentStore.CreateReminder(p, DateTime.Today, ledger.Settings))
                        .Where(a => a != null).ToList()
                    : store.TakeDueAlerts(DateTime.Today);
                // When there are no claimed alerts and no problem to show, no window opens. A hold
                // message passed with showProblem false therefore appears only when alerts exist.
                if (alerts.Count == 0 && !showProblem && !currentStatus) return;
                string summary = BuildAlertSummary(alerts);
                if (currentStatus && summary.Length == 0)
                    summary = "当前台账暂无达到紧急或最高提醒条件的记录。";
                // The suffix states that the reminder comes from the local ledger and that the
                // official payment status still needs checking. It is added only when some summary
                // text exists.
                if (summary.Length > 0) summary += "\n依据本地台账提醒，当前官网缴费状态仍需核实。";
                if (!string.IsNullOrEmpty(problem)) summary += (summary.Length > 0 ? "\n" : "") + problem;
                bool delivered = false;
                try
                {
                    delivered = await notify(summary, settings, ledger.Settings.ThemeMode).ConfigureAwait(false);
                    // A false result counts as failure, so the finally block releases the claims
                    // and the caller wraps the exception.
                    if (!delivered) throw new InvalidOperationException("提醒窗口未显示。");
                    if (!currentStatus) store.ConfirmAlertClaims(alerts);
                }
                finally
                {
                    // delivered is still false when notify throws or returns false, so claims are
                    // released in both cases. Claims are confirmed only after a window has
                    // actually been shown.
                    if (!currentStatus && !delivered && alerts.Count > 0) store.ReleaseAlertClaims(alerts);
                }
            }

            /// <summary>
            /// Keeps only critical, urgent and overdue alerts and returns an empty string when none
            /// remain. Alerts that would produce the same line apart from their names are merged
            /// into one line.
            /// </summary>
            internal static string BuildAlertSummary(IList<PatentAlert> alerts)
            {
                var lines = new List<string>();
                // The sort puts penalty_started first (0), then overdue (1), critical (2) and
                // urgent (3), with fewer days remaining earlier within each rank. GroupBy keeps
                // groups in the order of their first element, so the lines follow that ranking.
                // The key holds every field the line text reads except the names, which is why
                // reading only the first alert of a group is enough.
                foreach (var group in alerts
                    .Where(a => a.Level == "critical" || a.Level == "urgent" || a.Level == "overdue")
                    .OrderBy(a => a.ReminderKind == "penalty_started" ? 0
                        : a.Level == "overdue" ? 1 : a.Level == "critical" ? 2 : 3)
                    .ThenBy(a => a.DaysRemaining)
                    .GroupBy(a => new { a.Level, a.ReminderKind, a.DaysRemaining, a.ThresholdDays,
                        a.Basis, a.ManualPaymentPending, a.NeedsVerification, a.PenaltyDaysRemaining }))
                {
                    var first = group.First();
                    // penalty_started and overdue both get the highest emphasis label without a
                    // threshold. The other levels show their ThresholdDays, for example "≤30天".
                    string label = first.ReminderKind == "penalty_started" || first.Level == "overdue"
                        ? "【最高·重点】"
                        : first.Level == "critical" ? "【最高·≤" + first.ThresholdDays + "天】"
                        : "【紧急·≤" + first.ThresholdDays + "天】";
                    // For penalty_started, DaysRemaining is zero or negative. A value of -3 gives
                    // "本档已开始 3 天". A due alert with DaysRemaining -2 and no PenaltyDaysRemaining
                    // reads "截止日已过 2 天（滞纳金待核实）".
                    string timing = first.ReminderKind == "penalty_started" ? "已进入滞纳金档位"
                        + (first.DaysRemaining == 0 ? "（今天开始）"
                            : "（本档已开始 " + (-first.DaysRemaining) + " 天）")
                        : first.ReminderKind == "penalty_upcoming"
                            ? "距触发滞纳金剩余 " + first.DaysRemaining + " 天"
                        : first.DaysRemaining < 0 ? "截止日已过 " + (-first.DaysRemaining) + " 天"
                            + (first.PenaltyDaysRemaining.HasValue ? "" : "（滞纳金待核实）")
                        : first.DaysRemaining == 0 ? "今天截止"
                        : "距缴费截止剩余 " + first.DaysRemaining + " 天";
                    string status = first.ManualPaymentPending ? "人工已付，待官网核实"
                        : first.Basis == "official_payable" ? "本地官网待缴记录"
                        : first.Basis == "predicted" ? "预计期限，缴费待核实" : "手工期限，缴费待核实";
                    // The distance to the penalty is added only to plain due alerts, because the
                    // penalty kinds already express their timing in penalty days.
                    if (first.ReminderKind == "due" && first.PenaltyDaysRemaining.HasValue)
                        timing += "；距触发滞纳金 " + first.PenaltyDaysRemaining.Value + " 天";
                    // At most four names are listed. Five alerts give four names followed by "等 5
                    // 件", and three give all three followed by "，共 3 件". Splitting with a null
                    // separator breaks a title on any whitespace, so line breaks and runs of
                    // spaces collapse to single spaces.
                    string names = string.Join("、", group.Take(4).Select(item =>
                        string.IsNullOrWhiteSpace(item.Title)
                            ? (string.IsNullOrWhiteSpace(item.ApplicationNumber) ? "未命名专利"
                                : "专利 " + item.ApplicationNumber)
                            : string.Join(" ", item.Title.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))))
                        + (group.Count() > 4 ? "等 " : "，共 ") + group.Count() + " 件";
                    // The checks run in priority order. A manual payment awaiting confirmation
                    // overrides the penalty and overdue actions, and a plain "pay the fee" action
                    // remains only for verified official payable records.
                    string action = first.ManualPaymentPending ? "需核实官网入账"
                        : first.ReminderKind == "penalty_started" ? "需核实并补缴年费及滞纳金"
                        : first.ReminderKind == "penalty_upcoming" ? "需在滞纳金触发前核实并缴费"
                        : first.PenaltyDaysRemaining.HasValue ? "需在滞纳金触发前核实并缴费"
                        : first.Level == "overdue" ? "需核实补缴金额并尽快处理"
                        : first.NeedsVerification || first.Basis != "official_payable"
                            ? "需核实缴费状态及应缴金额" : "需核实并缴纳年费";
                    lines.Add(label + names + "，" + timing + "，" + action + " · " + status
                        + (first.NeedsVerification && !first.ManualPaymentPending ? "（缴费或历史尚未核实）" : ""));
                }
                return string.Join("\n", lines);
            }

            /// <summary>
            /// Delivers due alerts through a host step instead of a window and returns an empty
            /// string on every path that does not throw.
            /// </summary>
            private static string Scan(PatentStore store, IStepContext context)
            {
                var alerts = store.TakeDueAlerts(DateTime.Today);
                if (alerts.Count == 0) return string.Empty;
                var body = new StringBuilder(BuildAlertSummary(alerts));
                var delivery = context.RunSp(
                    "年费风险通知",
                    new Dictionary<string, object> { { "message", body.ToString() } });
                // A missing or null result leaves the claims held instead of releasing them, so an
                // alert that may already have gone out is not sent again.
                if (delivery == null || !delivery.TryGetValue("delivered", out var deliveredValue)
                    || deliveredValue == null)
                {
                    throw new InvalidOperationException(
                        "年费风险通知的结果不明，已保留本次提醒认领以避免重复。");
                }
                // Convert.ToBoolean accepts a bool, a numeric value or the strings "True"/"False".
                // Other strings throw FormatException, which also leaves the claims held.
                bool delivered = Convert.ToBoolean(deliveredValue);
                if (delivered) store.ConfirmAlertClaims(alerts);
                if (!delivered) store.ReleaseAlertClaims(alerts);
                if (!delivered)
                    throw new InvalidOperationException("年费风险通知未能发送，提醒认领已释放。");
                return string.Empty;
            }

            private sealed class BrowserAttempt
            {
                public string Raw;
                public OfficialQueryDiagnosticEvent Event;
            }

            /// <summary>
            /// The ledger folder is the platform's shared action folder when the host provides one,
            /// and otherwise a per-action folder under local application data keyed by the action's
            /// Guid.
            /// </summary>
            private static string ResolveDataDirectory(IStepContext context)
            {
                Guid instance;
                // Any ActionId that is not a usable Guid stops the action before any ledger path
                // is built.
                if (!Guid.TryParse(context.ActionId, out instance) || instance == Guid.Empty)
                    throw new InvalidOperationException("无法确认当前动作身份，未读取或写入专利台账。");
                // The "D" format is the lowercase hyphenated form, so the same Guid always maps to
                // the same folder name, however ActionId was written.
                string exact = instance.ToString("D");
                string isolated = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Quicker",
                    "专利年费监控", exact);
                string shared = TryGetPlatformDataDirectory(context);
                // Without a shared folder there is nothing to migrate into, so the per-action
                // folder is used as it stands.
                if (string.IsNullOrWhiteSpace(shared)) return isolated;
                string sharedLedger = Path.Combine(shared, "patents.xml");
                string sharedBackup = sharedLedger + ".bak";
                string legacy = Path.Combine(isolated, "patents.xml");
                string legacyBackup = legacy + ".bak";
                // The exact-only identity predates the shared directory.  Copy a complete old
                // ledger the first time it is seen; never overwrite the shared data thereafter.
                if (!File.Exists(sharedLedger) && !File.Exists(sharedBackup) && File.Exists(legacy))
                {
                    string temporary = null;
                    bool committed = false;
                    try
                    {
                        Directory.CreateDirectory(shared);
                        // The temporary name lives inside the shared folder, so the final Move is
                        // a rename within one folder and a partial copy never appears under the
                        // ledger's real name.
                        temporary = Path.Combine(shared,
                            "patents.xml.migrate-" + Guid.NewGuid().ToString("N"));
                        // Overwrite is false here. File.Move below also refuses to overwrite, so a
                        // ledger that appeared meanwhile makes the move throw while committed is
                        // still false.
                        File.Copy(legacy, temporary, false);
                        // The copy is checked before it is committed, so an unreadable file never
                        // becomes the shared ledger.
                        PatentStore.ValidateLedgerFile(temporary);
                        File.Move(temporary, sharedLedger);
                        committed = true;
                        // The backup is copied only when the shared folder has none, so an
                        // existing shared backup is never replaced.
                        if (File.Exists(legacyBackup) && !File.Exists(sharedBackup))
                            File.Copy(legacyBackup, sharedBackup, false);
                        // Loading through a new store tests the committed ledger. If this throws,
                        // the catch still returns the shared folder because committed is already
                        // true.
                        new PatentStore(shared).Load();
                    }
                    catch
                    {
                        if (temporary != null && File.Exists(temporary))
                        {
                            try { File.Delete(temporary); } catch { }
                        }
                        // A validated shared ledger is authoritative even when a later step
                        // of the migration fails.
                        if (committed) return shared;
                        // Keep an existing legacy identity usable if the shared ledger is invalid.
                        return isolated;
                    }
                }
                return shared;
            }

            private static string TryGetPlatformDataDirectory(IStepContext context)
            {
                // Resolve the public GetActionDataDirectory from the loaded host assembly.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    // ReflectionTypeLoadException still supplies the types that did load, with
                    // nulls in place of the failed ones, hence the null check below. Any other
                    // failure, such as a dynamic assembly that cannot list exported types, skips
                    // that assembly.
                    try { types = assembly.GetExportedTypes(); }
                    catch (ReflectionTypeLoadException error) { types = error.Types; }
                    catch { continue; }
                    foreach (Type type in types)
                    {
                        // Static classes appear in metadata as both abstract and sealed, so this
                        // keeps only public static classes under the expected namespace prefix.
                        if (type == null || type.Namespace == null
                            || !type.Namespace.StartsWith("Quicker.Public", StringComparison.Ordinal)
                            || !type.IsAbstract || !type.IsSealed)
                            continue;
                        foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                        {
                            if (method.Name != "GetActionDataDirectory"
                                || method.ReturnType != typeof(string)) continue;
                            ParameterInfo[] parameters = method.GetParameters();
                            // Requiring the parameter type to accept NativeContext ensures that
                            // Invoke receives an argument of a matching type.
                            if (parameters.Length != 1
                                || !parameters[0].ParameterType.IsInstanceOfType(context.NativeContext))
                                continue;
                            try
                            {
                                string value = method.Invoke(null, new object[]
                                {
                                    context.NativeContext
                                }) as string;
                                // The first non-blank path wins. A blank result or an exception
                                // lets the search continue, and null is returned when nothing
                                // matches.
                                if (!string.IsNullOrWhiteSpace(value)) return value;
                            }
                            catch { /* Fall back to the exact-action identity in the caller. */ }
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Carries the values substituted into the browser script: the normalized application
            /// number, the query kind ("fee", "basic" or "search"), the request scope that supplies
            /// timing and applicant-search data, and the options that supply the request gap.
            /// </summary>
            internal sealed class OfficialQueryArgs
            {
                public string normalized;
                public string kind;
                public OfficialRequestContext scope;
                public OfficialQuerySettings options;
            }

            internal sealed class LoopState
            {
                /// <summary>
                /// Timeout in milliseconds. The script clamps it to between 5000 and 20000, falling
                /// back to 20000 when it is missing or zero.
                /// </summary>
                public int queryTimeout;
                public OfficialQueryArgs queryArgs;

                /// <summary>
                /// Fills the script placeholders by plain text replacement. The quoted applicant
                /// name is inserted last, so text inside the name is never scanned by the other
                /// replacements. The expiry is queryTimeout + 5000 ms from now, independent of the
                /// clamp. A queryTimeout of 30000, for example, gives a 35-second expiry while the
                /// fetch aborts after 20 seconds.
                /// </summary>
                internal string BuildScript()
                {
                    // The script returns a state object instead of throwing. It rejects a login
                    // page, a detail page or any other page before reading storage, and it
                    // validates the query kind and the 13-character application number unless an
                    // applicant search is requested. It waits in steps of at most 200 ms until the
                    // granted start time and sends exactly one POST using the stored bearer token.
                    // Only a successful JSON response returns its body. Every other outcome
                    // returns timing, status and response shape only.
                    return @"//.js
// 对选中的台账申请号只读查询官网费用。认证值只在 cpquery 页面内使用。
// 构建时替换申请号和查询设置占位符；Quicker 接收的结果不含认证信息。
(async function () {
  const base = 'https://cpquery.cponline.cnipa.gov.cn';
  const officialLogin = location.protocol === 'https:' && (location.hostname === 'cponline.cnipa.gov.cn' || location.hostname.endsWith('.cponline.cnipa.gov.cn'));
  if (officialLogin && document.querySelector('.loginBg input[placeholder=\""请输入密码\""],.login-content input[placeholder=\""请输入密码\""]'))
    return { state: 'login_page', requestSent: false };
  if (location.origin === base && /^\/detail\/index\/?$/.test(location.pathname))
    return { state: 'query_list_required', requestSent: false };
  if (location.origin !== base || !/^\/chinesepatent\/index\/?$/.test(location.pathname))
    return { state: 'wrong_page', requestSent: false };
  const applicationNumber = '__PM_APPLICATION_NUMBER__';
  const applicantName = __PM_APPLICANT_JSON__;
  const applicantPage = __PM_APPLICANT_PAGE__;
  const queryKind = '__PM_QUERY_KIND__';
  if (!['fee', 'basic', 'search'].includes(queryKind)) return { state: 'invalid_query_kind' };
  const endpoint = queryKind === 'basic' ? '/api/view/gn/sqxx' :
    queryKind === 'search' ? '/api/search/undomestic/publicSearch' : '/api/view/gn/fyxx';
  const payload = queryKind === 'search' ? { zhuanlilx: '', page: 1, size: 10,
    zhuanlimc: null, sortDataName: '', sortType: '', zhuanlisqh: applicationNumber } :
    { zhuanlisqh: applicationNumber };
  if (applicantName) {
    if (queryKind !== 'search' || applicantName.length > 200 || !Number.isInteger(applicantPage) || applicantPage < 1)
      return { state: 'invalid_query_kind', requestSent: false };
    payload.shenqingrxm = applicantName; payload.zhuanlisqh = null;
    payload.page = applicantPage; payload.size = 50;
  }
  if (!applicantName && !/^\d{12}[\dX]$/.test(applicationNumber))
    return { state: 'invalid_application_number' };
  function readSession() {
    const token = (localStorage.getItem('ACCESS_TOKEN') || '')
      .replace(/^Bearer\s+/i, '').trim();
    const userType = (localStorage.getItem('USER_TYPE') || '').trim();
    return token && userType && token.length <= 8192 && userType.length <= 64 &&
      !/[\r\n]/.test(token + userType) ? { token, userType } : null;
  }
  let session;
  try { session = readSession(); }
  catch (error) { return { state: 'storage_unavailable', requestSent: false, phase: 'auth', authPresent: false }; }
  if (!session)
    return { state: 'authentication_unavailable', requestSent: false, phase: 'auth', authPresent: false };
  const timeoutMilliseconds = Math.max(5000, Math.min(20000, Number('__PM_TIMEOUT_MS__') || 20000));
  const expiresAt = Number('__PM_QUERY_EXPIRES_UTC_MS__') || Date.now() + timeoutMilliseconds + 5000;
  const notBefore = Number('__PM_NOT_BEFORE_UTC_MS__') || 0;
  const previousHttp = Number('__PM_PREVIOUS_HTTP_UTC_MS__') || 0;
  function responseType(value) {
    const kind = String(value || '').toLowerCase();
    if (!kind) return 'unknown';
    if (kind.includes('json')) return 'json';
    if (kind.includes('html')) return 'html';
    if (kind.startsWith('text/')) return 'text';
    return 'other';
  }
  function retryAfter(value) {
    if (!value) return null;
    const seconds = /^\d+$/.test(value.trim()) ? Number(value.trim()) :
      Math.ceil((Date.parse(value) - Date.now()) / 1000);
    return Number.isSafeInteger(seconds) && seconds >= 0 && seconds <= 2147483647 ? seconds : null;
  }
  // One actual fetch per invocation. C# grants each attempt (including a
  // token-change retry) through the same serial scheduler. Browser startup
  // latency can only make the interval longer, never shorter.
  while (Date.now() < notBefore && Date.now() < expiresAt)
    await new Promise(resolve => setTimeout(resolve, Math.min(200, notBefore - Date.now())));
  if (Date.now() >= expiresAt)
    return { state: 'request_timeout', requestSent: false, phase: 'request', authPresent: true };
  const controller = new AbortController();
  const timeout = setTimeout(() => controller.abort(),
    Math.max(1, Math.min(expiresAt - Date.now(), timeoutMilliseconds)));
  async function requestOnce(credentials, refreshed) {
    let started = null, responseMeta = {};
    const timing = () => ({ requestSent: started !== null, startedUtcMs: started,
      durationMs: started === null ? null : Date.now() - started,
      intervalMs: started !== null && previousHttp > 0 ? Math.max(0, started - previousHttp) : null });
    try {
      const headers = { 'Content-Type': 'application/json;charset=utf-8',
        'Accept': 'application/json, text/plain, */*',
        'Authorization': 'Bearer ' + credentials.token,
        'userType': credentials.userType };
      started = Date.now();
      const response = await fetch(base + endpoint, {
        method: 'POST', credentials: 'include', redirect: 'error', headers,
        body: JSON.stringify(payload),
        signal: controller.signal
      });
      const meta = { ...timing(), httpStatus: response.status, phase: 'http', authPresent: true,
        authRefreshed: refreshed,
        responseType: responseType(response.headers.get('content-type')),
        retryAfterSeconds: retryAfter(response.headers.get('retry-after')) };
      responseMeta = meta;
      // Keep known HTTP status/Retry-After even if reading an error body fails.
      if (response.status === 401)
        return { ...meta, state: 'authentication_expired' };
      const text = await response.text();
      // Shape-only evidence; never return HTML text, login values or URLs.
      meta.responseLength = text.length;
      meta.responseBodyKind = !text.trim() ? 'empty' : /^\s*</.test(text) ? 'html' : 'text';
      if (text.length > 4 * 1024 * 1024)
        return { ...meta, state: 'response_too_large' };
      let body;
      try { body = JSON.parse(text); }
      catch (error) { return { ...meta, state: 'non_json_response' }; }
      meta.responseBodyKind = Array.isArray(body) ? 'json_array' : body && typeof body === 'object' ? 'json_object' : 'other';
      meta.responseCodePresent = !!(body && typeof body === 'object' && Object.prototype.hasOwnProperty.call(body, 'code'));
      if (response.status !== 200)
        return { ...meta, ...timing(), state: 'http_error',
          serviceCode: Number.isInteger(body && body.code) ? body.code : null };
      return { ...meta, ...timing(), state: 'response_received',
        serviceCode: Number.isInteger(body && body.code) ? body.code : null, body };
    } catch (error) {
      return { ...responseMeta, ...timing(), state: controller.signal.aborted ? 'request_timeout' : 'request_failed',
        phase: 'request', authPresent: true, authRefreshed: refreshed };
    }
  }
  try {
    return await requestOnce(session, false);
  } finally { clearTimeout(timeout); }
})();
".Replace("__PM_APPLICATION_NUMBER__", queryArgs.normalized)
 .Replace("__PM_QUERY_KIND__", queryArgs.kind)
 .Replace("__PM_TIMEOUT_MS__", queryTimeout.ToString(CultureInfo.InvariantCulture))
 .Replace("__PM_QUERY_EXPIRES_UTC_MS__",
     OfficialHttpScheduler.UnixMilliseconds(DateTime.UtcNow
         .AddMilliseconds(queryTimeout + 5000)).ToString(CultureInfo.InvariantCulture))
 .Replace("__PM_NOT_BEFORE_UTC_MS__",
     queryArgs.scope.NotBeforeMilliseconds(queryArgs.options.EffectiveRequestGapSeconds))
 .Replace("__PM_PREVIOUS_HTTP_UTC_MS__", queryArgs.scope.PreviousMilliseconds)
 .Replace("__PM_APPLICANT_PAGE__", queryArgs.scope.ApplicantSearchPage
     .ToString(CultureInfo.InvariantCulture))
 .Replace("__PM_APPLICANT_JSON__", OfficialBrowserTransport.Quote(queryArgs.scope.ApplicantSearchName));
                }
            }

            /// <summary>
            /// Runs the automatic check with the UI-bound callbacks and waits for any ledger
            /// windows opened from the notice before finishing.
            /// </summary>
            internal sealed class AutomaticRunState
            {
                public PatentStore store;
                public string input;
                public IStepContext context;
                public Dispatcher dispatcher;

                internal async Task<string> RunAsync()
                {
                    var callbacks = new AutomaticRunCallbacks();
                    callbacks.owner = this;
                    callbacks.coordinator = null;
                    callbacks.resumePending = false;
                    callbacks.panelTasks = new List<Task<string>>();
                    string result = null;
                    Exception failure = null;
                    try
                    {
                        // The four callbacks map to queryHold, query, notify and resumePending.
                        // They share state through the callbacks object, so PrepareCoordinator
                        // must run before RunInBackground and HasPendingResume.
                        result = await RunAutomaticCoreAsync(store, input, callbacks.PrepareCoordinator,
                            callbacks.RunInBackground, callbacks.ShowNotice, callbacks.HasPendingResume)
                            .ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        failure = error;
                    }
                    // Window tasks are awaited even after a failure, so the run does not end while
                    // a ledger window it opened is still working.
                    if (callbacks.panelTasks.Count > 0)
                        await Task.WhenAll(callbacks.panelTasks).ConfigureAwait(false);
                    if (failure != null)
                        ExceptionDispatchInfo.Capture(failure).Throw();
                    return result;
                }
            }

            internal sealed class AutomaticRunCallbacks
            {
                public OfficialQueryCoordinator coordinator;
                public bool resumePending;
                public List<Task<string>> panelTasks;
                public AutomaticRunState owner;
                public Action noticeAction;

                /// <summary>
                /// Returns a non-empty message when an existing query job should block a new query,
                /// and an empty string when a fresh or resumed background run may start. Each query
                /// made by the coordinator gets the same login-recovery object attached to its
                /// request context.
                /// </summary>
                internal string PrepareCoordinator()
                {
                    var login = new OfficialLoginRecovery(owner.context, owner.store.DataDirectory);
                    coordinator = new OfficialQueryCoordinator(owner.store,
                        async (string number, OfficialQuerySettings options, CancellationToken cancellation) =>
                        {
                            options.RequestContext.LoginRecovery = login;
                            return await QueryOfficialAsync(owner.context, number, "", "", cancellation,
                                options, owner.store, null).ConfigureAwait(false);
                        });
                    if (coordinator.WorkerActive) return "官网查询正在进行";
                    // A resumable job clears the hold and sets resumePending, which makes
                    // RunAutomaticCoreAsync query even when no run is due.
                    resumePending = coordinator.CanResumeInBackground();
                    if (resumePending) return "";
                    var job = coordinator.ReadJob();
                    // An unfinished job that cannot resume in the background blocks the query
                    // until it is handled in the task center. Finished jobs, and the absence of a
                    // job, do not block it.
                    if (job == null || !new[] { "running", "paused", "pausing", "blocked", "interrupted", "cancelling" }
                        .Contains(job.Status))
                        return "";
                    return "官网查询尚未完成，请到任务中心处理";
                }

                internal Task<OfficialQueryProgress> RunInBackground()
                {
                    return coordinator.RunInBackgroundAsync(resumePending);
                }

                /// <summary>
                /// Invoke runs synchronously on the UI thread, so the notice has been created
                /// before the returned task is handed back.
                /// </summary>
                internal Task<bool> ShowNotice(string summary, PatentAutomaticSettings settings, string theme)
                {
                    Task<bool> showing = null;
                    owner.dispatcher.Invoke(() =>
                    {
                        // The action is created once per run, so every notice shares it, and each
                        // use records its ledger-window task for RunAsync to await.
                        if (noticeAction == null)
                        {
                            noticeAction = () => panelTasks.Add(
                                OpenWindowAsync(owner.store, owner.context, owner.dispatcher));
                        }
                        showing = PatentWindow.ShowAutomaticNotice(summary, settings, theme, noticeAction, false);
                    });
                    return showing;
                }

                internal bool HasPendingResume()
                {
                    return resumePending;
                }
            }

            /// <summary>
            /// Matches ledger records against a number that must already be in normalized form,
            /// normalizing the record's number before an exact string comparison.
            /// </summary>
            internal sealed class ApplicationNumberFilter
            {
                public OfficialRequestContext scope;
                public OfficialQuerySettings options;
                public CancellationToken cancellationToken;
                public string normalized;
                public Func<PatentRecord, bool> matchPredicate;

                internal bool MatchesApplication(PatentRecord p)
                {
                    return PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == normalized;
                }

                internal bool MatchesApplicationNumber(PatentRecord p)
                {
                    return PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == normalized;
                }
            }

            internal sealed class ManualQueryState
            {
                public DateTime started;
                public long? interval;
                public Stopwatch watch;
                public ApplicationNumberFilter matcher;

                /// <summary>
                /// Blocks the calling thread until the scope grants a fee request slot under the
                /// effective gap, then records the start and commits it to the scope. interval is
                /// filled only when the previous request time parses as a positive number. A
                /// previous time of 1,000,000 ms and a start of 1,004,500 ms give 4500. watch and
                /// matcher must be set before this is called.
                /// </summary>
                internal void WaitForSlot()
                {
                    matcher.scope.BeforeAsync("fee", matcher.options.EffectiveRequestGapSeconds,
                        matcher.cancellationToken).GetAwaiter().GetResult();
                    started = DateTime.UtcNow;
                    long previousHttp;
                    if (long.TryParse(matcher.scope.PreviousMilliseconds, out previousHttp) && previousHttp > 0)
                    {
                        interval = OfficialHttpScheduler.UnixMilliseconds(started) - previousHttp;
                    }
                    matcher.scope.CommitManual(started);
                    watch.Start();
                }
            }

            internal sealed partial class BasicInfoLookup
            {
                public CnipaBasicInfoResult search;
                public ApplicationNumberFilter Filter;
            }
        }
    }
}
