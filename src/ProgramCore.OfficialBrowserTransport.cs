/*
 * Builds a read-only session probe for the official query page and stamps it with a short
 * deadline. The script first rejects any page outside the official site. It then reports the login
 * page, or a page still loading, without making a request. Next it reads the stored access token,
 * user type and user id, and rejects empty, oversized or multi-line values. Only then does it send
 * one GET to the site's own session endpoint. BuildSessionCheckScript fills the deadline
 * placeholder; if it is left unfilled, Number yields NaN and the script falls back to five seconds
 * after its own start.
 */
using System;
using System.Globalization;

namespace PatentRuntime;

public static partial class ProgramCore
{
    public sealed partial class OfficialBrowserTransport
    {
        // Read-only probe run in the selected official page. Only fixed state codes and the
        // HTTP/service status are returned; the stored token never leaves the page.
        internal const string SessionCheckScript = @"//.js
// Read-only timeout recovery probe. Runs in USER_SCRIPT; never returns identity data.
// /connect/user is the website's own GET session endpoint (chunk-common.fba77062.js).
(async function () {
  const operation = 'session_check';
  const base = 'https://cpquery.cponline.cnipa.gov.cn';
  const official = location.protocol === 'https:' &&
    (location.hostname === 'cponline.cnipa.gov.cn' || location.hostname.endsWith('.cponline.cnipa.gov.cn'));
  const result = (state, extra = {}) => ({ state, requestSent: false, ...extra });
  if (!official) return result('wrong_page');
  if (location.origin === base && location.pathname === '/user/login' ||
      document.querySelector('.loginBg input[placeholder=""请输入密码""],.login-content input[placeholder=""请输入密码""]'))
    return result('login_page');
  if (location.origin !== base) return result('page_loading');
  let token, userType, userId;
  try {
    token = (localStorage.getItem('ACCESS_TOKEN') || '').replace(/^Bearer\s+/i, '').trim();
    userType = (localStorage.getItem('USER_TYPE') || '').trim();
    userId = (localStorage.getItem('USER_ID') || '').trim();
  } catch (_) { return result('storage_unavailable'); }
  if (!token || !userType) return result('token_missing');
  if (token.length > 8192 || userType.length > 64 || userId.length > 256 || /[\r\n]/.test(token + userType + userId))
    return result('session_check_unavailable');
  const expires = Number('__PM_SESSION_EXPIRES_UTC_MS__') || Date.now() + 5000;
  if (Date.now() >= expires) return result('session_check_unavailable');
  const controller = new AbortController();
  const timer = setTimeout(() => controller.abort(), Math.min(3500, expires - Date.now()));
  let started = false;
  try {
    const headers = { Authorization: 'Bearer ' + token, userType, Accept: 'application/json' };
    if (userId) headers.userId = userId;
    started = true;
    const response = await fetch(base + '/connect/user', { method: 'GET', headers,
      credentials: 'include', redirect: 'error', signal: controller.signal });
    const meta = { requestSent: true, httpStatus: response.status };
    if (response.status === 401) return result('token_expired', meta);
    if (response.status !== 200) return result('session_check_unavailable', meta);
    const body = await response.json();
    const code = Number(body && body.code);
    meta.serviceCode = Number.isSafeInteger(code) ? code : null;
    if (code === 401) return result('token_expired', meta);
    // Observed endpoint rejection. Do not treat arbitrary 5xx/business errors as login expiry.
    if (code === 50004 && body.msg === '用户不存在') return result('session_user_unavailable', meta);
    return result(code === 200 ? 'session_check_ready' : 'session_check_unavailable', meta);
  } catch (_) { return result('session_check_unavailable', { requestSent: started }); }
  finally { clearTimeout(timer); }
})();
";

        // Each build carries a fresh five-second deadline for the probe.
        internal static string BuildSessionCheckScript()
        {
            // The deadline is absolute and taken from the UTC clock when the script is built. If
            // the page starts running the script five seconds or more later, it returns
            // session_check_unavailable without sending anything. Otherwise the fetch is aborted
            // after the shorter of 3,500 ms and the time left: with 4,000 ms left it aborts at
            // 3,500, and with 2,000 ms left it aborts at 2,000. InvariantCulture keeps culture
            // settings from changing the digits that Number parses in the page.
            return SessionCheckScript.Replace(
                "__PM_SESSION_EXPIRES_UTC_MS__",
                OfficialHttpScheduler.UnixMilliseconds(DateTime.UtcNow.AddSeconds(5))
                    .ToString(CultureInfo.InvariantCulture));
        }
    }
}
