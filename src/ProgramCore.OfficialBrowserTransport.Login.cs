/*
 * Builds the script that runs one bounded login step in the official page and reports only a fixed
 * state code plus a few flags and counts. target_readiness returns early with document readiness
 * and a fixed page category. select_type clicks the one visible leaf element whose text equals the
 * account type. submit fills the account and password inputs and clicks the single enabled login
 * button. Any other operation name returns the shared observation. pageState checks in a fixed
 * order, so a denial page, a rejected-credentials message or a verification challenge outranks a
 * ready password form, and select_type and submit stop on those states without touching the page.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime;

public static partial class ProgramCore
{
    // Shared by both login operations. It observes only the selected official page.
    internal const string LoginSafetyHelpers = @"
  const visible = e => !!e && e.getClientRects().length > 0 && getComputedStyle(e).visibility !== 'hidden';
  const one = selector => { const all = [...document.querySelectorAll(selector)].filter(visible); return all.length === 1 ? all[0] : null; };
  function pageState() {
    // The SSO denial page is terminal, even when it has no login form.
    // Do not poll it as loading or resubmit credentials/verification gestures.
    if (location.hostname === 'sso.cponline.cnipa.gov.cn' && /^\/unsafe\/?$/.test(location.pathname))
      return 'login_environment_rejected';
    const content = one('.login-content') || one('.loginBg');
    const text = (content ? content.innerText : '').slice(0, 12000);
    const notices = [...document.querySelectorAll('[role=""alert""],.el-message,.el-form-item__error,.ant-message-notice')]
      .filter(visible).map(e => e.innerText || '').join(' ').slice(0, 6000);
    // Only known error classes are returned, never the site's message or user values.
    if (/账号或密码错误|用户名或密码错误|密码错误|账户不存在|账号不存在|账号已锁定|账户已锁定/.test(text + notices)) return 'credentials_rejected';
    if (one('.verify-img-panel img') && one('.verify-sub-block img') && one('.verify-move-block')) return 'slider_verification';
    // An alternative ""短信验证码登录"" tab is not an active challenge.
    // Require a visible verification input or an explicit verification prompt.
    if (/向右滑动完成验证|请完成验证|请扫码完成|请使用手机扫码|请完成安全验证|请先完成验证/.test(text + notices) ||
        /短信验证码|手机验证码/.test(notices) ||
        [...document.querySelectorAll('input[placeholder*=""验证码""]')].some(visible)) return 'manual_verification';
    if (one('input[placeholder=""请输入密码""]')) return 'login_form_ready';
    if (location.hostname === 'interactive.cponline.cnipa.gov.cn' && document.readyState === 'complete') return 'business_candidate_ready';
    if (location.origin === 'https://cpquery.cponline.cnipa.gov.cn' &&
        /^\/(chinesepatent|detail)\/index/.test(location.pathname)) {
      try {
        const hasAuthentication = !!(localStorage.getItem('ACCESS_TOKEN') || '').replace(/^Bearer\s+/i, '').trim() &&
          !!(localStorage.getItem('USER_TYPE') || '').trim();
        return hasAuthentication ? 'query_candidate_ready' : 'token_missing';
      } catch (_) { return 'storage_unavailable'; }
    }
    return content ? 'login_page_preparing' : 'page_loading';
  }
  function observation() {
    const state = pageState();
    const count = selector => [...document.querySelectorAll(selector)].filter(visible).length;
    const passwordFieldCount = count('input[placeholder=""请输入密码""]');
    const pageKind = state === 'login_environment_rejected' ? 'identity' : passwordFieldCount > 0 ? 'login' : location.origin === 'https://cpquery.cponline.cnipa.gov.cn' ? 'query' :
      location.hostname === 'tysf.cponline.cnipa.gov.cn' ? 'identity' : location.hostname === 'interactive.cponline.cnipa.gov.cn' ? 'business' : 'official_other';
    return { state, pageKind, documentComplete: document.readyState === 'complete', passwordFieldCount,
      submitButtonCount: count('.login-btn > span'), pageVisible: document.visibilityState === 'visible',
      pageFocused: document.hasFocus(), decisionSource: 'page_inspection', requestSent: false };
  }
";

    // Login scripts execute in the official login page. No credential/identity field leaves
    // the external browser.
    internal const string LoginOperationScript = @"// Each call performs one bounded phase; C# owns waiting, cancellation and verification.
(function () {
  const operation = '__PM_LOGIN_OPERATION__';
  const allowed = location.protocol === 'https:' &&
    (location.hostname === 'cponline.cnipa.gov.cn' || location.hostname.endsWith('.cponline.cnipa.gov.cn'));
  if (!allowed) return { state: 'wrong_page', requestSent: false };
  if (operation === 'target_readiness') {
    // Read-only fallback for browsers/Connector versions omitting Tab.status.
    // Return only readiness and a fixed page category, never URL/query or content.
    const queryHost = location.hostname === 'cpquery.cponline.cnipa.gov.cn';
    const pageKind = queryHost && /^\/chinesepatent\/index\/?$/.test(location.pathname) ? 'list' :
      queryHost && /^\/detail\/index\/?$/.test(location.pathname) ? 'detail' :
      location.hostname === 'tysf.cponline.cnipa.gov.cn' && location.pathname === '/am/' && location.hash.split('?')[0] === '#/user/login' ||
      location.hostname === 'interactive.cponline.cnipa.gov.cn' && location.pathname === '/public-app-zlswfw/zhengmingwjhwjfb/zhengmingwjhwjfbhome' ? 'login' : 'official_other';
    return { state: document.readyState === 'complete' ? 'target_document_ready' : 'target_page_loading',
      requestSent: false, pageKind, documentComplete: document.readyState === 'complete' };
  }
" + LoginSafetyHelpers + @"
  if (operation !== 'select_type' && operation !== 'submit') return observation();
  if (location.hostname !== 'tysf.cponline.cnipa.gov.cn' || location.pathname !== '/am/' ||
      location.hash.split('?')[0] !== '#/user/login') return { state: 'wrong_page', requestSent: false };
  const accountType = __PM_ACCOUNT_TYPE_JSON__;
  const account = __PM_ACCOUNT_JSON__;
  const password = __PM_PASSWORD_JSON__;
  let state = pageState();
  if (state === 'manual_verification' || state === 'slider_verification' || state === 'credentials_rejected' || state === 'login_environment_rejected') return { state, requestSent: false };
  const types = { '自然人登录': '手机号/证件号码', '法人登录': '统一社会信用代码', '代理机构登录': '代理机构代码' };
  if (!types[accountType]) return { state: 'account_type_invalid', requestSent: false };
  const labels = [...document.querySelectorAll('.loginBg *, .login-content *')]
    .filter(e => visible(e) && e.textContent.trim() === accountType && e.children.length === 0);
  if (operation === 'select_type') {
    if (labels.length !== 1) return { state: 'login_elements_missing', requestSent: false };
    labels[0].click();
    return { state: 'account_type_selected', accountTypeSelected: true, requestSent: false };
  }
  const user = one('input[placeholder=""' + types[accountType] + '""]');
  const secret = one('input[placeholder=""请输入密码""]');
  if (!user || !secret) return { state: 'login_elements_missing', accountTypeSelected: false, requestSent: false };
  const set = (element, value) => {
    const setter = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set;
    setter.call(element, value);
    element.dispatchEvent(new Event('input', { bubbles: true }));
    element.dispatchEvent(new Event('change', { bubbles: true }));
    element.dispatchEvent(new Event('blur', { bubbles: true }));
  };
  set(user, account); set(secret, password);
  const filled = user.value === account && secret.value === password;
  if (!filled) return { state: 'form_fill_failed', accountTypeSelected: true, formFilled: false, requestSent: false };
  const submit = one('.login-btn > span');
  if (!submit || submit.closest('button[disabled],.is-disabled,[aria-disabled=""true""]'))
    return { state: 'submit_unavailable', accountTypeSelected: true, formFilled: true, requestSent: false };
  // Mark this exact document before the side effect; a lost reply cannot submit it twice.
  if (window.__patentMonitorLoginSubmitted) return { state: 'login_submission_unknown', requestSent: false };
  window.__patentMonitorLoginSubmitted = true;
  try { submit.click(); } catch (_) { return { state: 'login_submission_unknown', requestSent: true }; }
  return { state: 'login_submitted', accountTypeSelected: true, formFilled: true, submitted: true, requestSent: true };
})();
";

    public sealed partial class OfficialBrowserTransport
    {
        // Read-only readiness probe; it carries no credential values.
        internal static string BuildLoginScript()
        {
            // target_readiness returns before any line that reads these placeholders. The empty
            // string literals keep credential text out of the readiness script while every
            // placeholder is still replaced. Unlike ExecuteLoginOperationAsync, this builder takes
            // no credential and sets no flag on a request scope.
            return LoginOperationScript
                .Replace("__PM_LOGIN_OPERATION__", "target_readiness")
                .Replace("__PM_ACCOUNT_TYPE_JSON__", "\"\"")
                .Replace("__PM_ACCOUNT_JSON__", "\"\"")
                .Replace("__PM_PASSWORD_JSON__", "\"\"");
        }

        /// <summary>
        /// Each call runs one phase of the script and returns its state. The operation name is
        /// inserted into a single-quoted script string without Quote, so it must be one of the
        /// plain names the script compares against; any other name falls through to the read-only
        /// observation. A null credential becomes empty strings. An empty account type matches none
        /// of the three keys in the script's types table, so select_type and submit stop at
        /// account_type_invalid at the latest, before any click or fill. Earlier checks such as
        /// wrong_page or a verification state can stop them sooner.
        /// </summary>
        public Task<OfficialBrowserReply> ExecuteLoginOperationAsync(
               OfficialRequestContext scope, string operation, string accountType,
               OfficialLoginCredential? credential, CancellationToken cancellationToken = default)
        {
            // The script is built only when it is dispatched, so a submit is recorded at that moment.
            return ExecuteSelectedPageScriptAsync(scope, () =>
            {
                // Only submit is recorded as a mutation here, even though select_type also clicks
                // an element in the page.
                if (operation == "submit")
                {
                    // The flag is set when the script text is produced, before the page has run
                    // it. It therefore stays true even if the page then reports wrong_page, a
                    // verification state, submit_unavailable or login_submission_unknown. It
                    // records that a submit was dispatched, not that the button was clicked.
                    scope.LoginMutationDispatched = true;
                }
                // Quote's output stands in for the placeholders that the script assigns directly
                // to accountType, account and password. In the page, both values are written
                // through the input element's native value setter, followed by bubbling input,
                // change and blur events. The script then reads the fields back and returns
                // form_fill_failed, without clicking, unless each field holds exactly the value
                // sent. The click happens only when exactly one visible submit span exists and no
                // disabled ancestor encloses it.
                return LoginOperationScript
                    .Replace("__PM_LOGIN_OPERATION__", operation)
                    .Replace("__PM_ACCOUNT_TYPE_JSON__", Quote(credential == null ? "" : credential.AccountType))
                    .Replace("__PM_ACCOUNT_JSON__", Quote(credential == null ? "" : credential.Account))
                    .Replace("__PM_PASSWORD_JSON__", Quote(credential == null ? "" : credential.Password));
            }, cancellationToken);
        }
    }
}
