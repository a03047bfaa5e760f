/*
 * Resolves one browser tab on the official website for a given operation by repeatedly running a
 * generated extension background script through the bridge and interpreting the single snapshot
 * object it returns. Before each call, the C# loop fills the script's placeholders from the saved
 * session: tab, window, cookie store, login opener and baseline tab IDs, plus a one-use
 * document-ready flag. Each reply's tab, window and store are checked against that session, which
 * is then rebuilt and carried into the next pass. Loading, cookie-store-pending and status-pending
 * replies are polled every 250 ms within an operation-specific budget, and the reply's
 * resumeOperation chooses the next mode. A sleeping list page may be replaced once per scope by a
 * new background tab, which then has its own 5-second budget built from bridge time and delays.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime {
    public static partial class ProgramCore {
        public sealed partial class OfficialBrowserTransport {
            /// <summary>
            /// Returns a state string, and only a fully verified pass returns "target_selected". It
            /// also has side effects on scope: it clears and sometimes sets TargetReadinessUnsent,
            /// sets FrozenQueryReplacementAttempted, logs events and diagnostics, and saves the
            /// rebuilt session. requireQueryList makes any final page other than the list page a
            /// "query_list_required" result, except when query_authorize is the operation.
            /// </summary>
            public async Task<string> ResolveTargetAsync(string operation, OfficialRequestContext scope, CancellationToken cancel, bool requireQueryList) {
            // Cleared on entry so a value from an earlier call cannot survive. Only the timeout
            // and freeze paths below set it to true, and only when the reply shows no request was
            // sent.
            scope.TargetReadinessUnsent = false;
            // Starts as the saved binding and is replaced after every accepted reply. Later passes
            // therefore compare against the binding verified by the previous pass, not the one
            // saved before the call.
            var session = scope.BrowserSession;
            bool prepareQuery = operation == "prepare_query";
            bool isPrepareLogin = operation == "prepare_login";
            // prepare_query may only start from a binding that is environment-only, with a known
            // environment and no tab, window or login opener. Otherwise the call ends before any
            // bridge call; the script repeats the same check.
            if (prepareQuery && session != null && (!session.EnvironmentKnown || session.TabId > 0 || session.WindowId > 0 || session.LoginOpenerTabId > 0)) return "target_session_changed";
            bool isAfterLogin = operation == "after_login";
            bool isRebinding = operation == "rebind" || isAfterLogin;
            // after_login needs both the installed login action and a recorded login attempt in
            // this scope.
            if (isAfterLogin && (!scope.UseInstalledLoginAction || !scope.LoginAttempted)) return "target_session_changed";
            // A plain rebind is allowed only for an authentication recheck or an explicit login
            // retry, and only with a session whose environment is known. This guarantees session
            // is non-null when rebind builds its bridge session below.
            if (isRebinding && !isAfterLogin && (!(scope.RecheckAuthenticationOnly || scope.ExplicitLoginRetry) || session == null || !session.EnvironmentKnown)) return "target_session_changed";
            // mode is what the next script run does and changes between passes, while operation
            // keeps the caller's request. For example, prepare may create a tab on the first pass
            // and then poll it as locate.
            string mode = operation;
            // documentReady carries one probe result into exactly one script run.
            // lastDocumentReady and lastPageKind record the latest readiness probe during a
            // frozen-page replacement, so the final selected reply can be matched against it.
            bool followedLogin = false, waitEventRaised = false, documentReady = false, isReplacing = false, lastDocumentReady = false;
            string lastPageKind = "";
            // Counts only during replacement, adding bridge-reported time and the 250 ms delays
            // rather than wall-clock time. Example: passes taking 1200, 1300 and 1250 ms of bridge
            // time, each followed by a 250 ms delay, reach 4500 ms. One more 1200 ms call pushes
            // the total past 5000, so the next check fails the replacement.
            long waitedMilliseconds = 0;
            var stopwatch = Stopwatch.StartNew();
            // Example budgets: query_authorize waits 30000 ms, prepare, prepare_query and
            // prepare_login wait 15000 ms, and every other operation waits 5000 ms. Status-pending
            // waits are further capped at 5000 ms below.
            int timeoutMilliseconds = operation == "query_authorize" ? 30000 : operation == "prepare" || prepareQuery || isPrepareLogin ? 15000 : 5000;
            // One script run per pass. The script itself never waits, so all pacing, timeouts and
            // cancellation live in this loop.
            while (true) {
                // Runs at the top of every pass, before the replacement budget check and before
                // any bridge call.
                scope.CheckControl(cancel);
                // Checked before another bridge call, so an exhausted replacement budget never
                // starts a new probe.
                if (isReplacing && waitedMilliseconds >= 5000) return ReplacementFailed(scope);
                // Tracking is active only while an opener tab is recorded and its deadline has not
                // passed. Otherwise the script receives opener 0 and an empty baseline, so it
                // never follows a new login tab.
                bool loginTrackingActive = session != null && session.LoginOpenerTabId > 0 && session.LoginTrackingUntilUtc > DateTime.UtcNow;
                // Placeholders are filled by plain text replacement, with numbers formatted
                // invariantly. A null session becomes tab 0, window 0 and an empty store. The
                // account environment counts as bound when the scope has an explicit environment
                // or a managed browser process. The baseline IDs come from the installed login
                // action for after_login and from the tracking session otherwise. The C# side
                // reads tabId, windowId, cookieStoreId, followedLoginTab, requestSent, pageKind,
                // resumeOperation, replacedTabId and baselineTabIds from the returned object.
                string script = @"// Runs on the connected Chrome profile. No credential or URL query is returned.
const mode = '__PM_TARGET_MODE__';
const prepareQuery = mode === 'prepare_query';
const prepareLogin = mode === 'prepare_login';
const resumeLogin = mode === 'resume_login';
const replaceFrozenQuery = mode === 'replace_frozen_query';
// One-use evidence from a read-only probe of this exact bound document.
const documentReady = '__PM_DOCUMENT_READY__' === 'true';
// Only enabled by C# after binding an explicit account environment.
const accountEnvironmentBound = '__PM_ACCOUNT_ENVIRONMENT_BOUND__' === 'true';
const pinnedId = Number('__PM_TAB_ID__');
const pinnedWindow = Number('__PM_WINDOW_ID__');
const pinnedStore = '__PM_STORE_ID__';
const loginOpener = Number('__PM_LOGIN_TAB_ID__');
const beforeLogin = '__PM_BASELINE_TAB_IDS__'.split(',').filter(Boolean).map(Number);
const queryBase = 'https://cpquery.cponline.cnipa.gov.cn/';
// Start through the business entry used by the installed login action so the
// website owns the SSO redirect/callback context. The bare identity URL is a destination.
const loginEntry = 'https://interactive.cponline.cnipa.gov.cn/public-app-zlswfw/zhengmingwjhwjfb/zhengmingwjhwjfbhome';
const referenceLoginEntry = loginEntry;
const official = url => { try { const u = new URL(url); return u.protocol === 'https:' &&
  (u.hostname === 'cponline.cnipa.gov.cn' || u.hostname.endsWith('.cponline.cnipa.gov.cn')); } catch (_) { return false; } };
let failurePhase = 'target_selection';
try {
  let tab, pageCreated = false, freshLoginWindow = 0;
  let queryCandidateCount = null, loginCandidateCount = null;
  const failure = state => ({ state, requestSent: false, queryCandidateCount, loginCandidateCount,
    decisionSource: ""background_target"", failurePhase, observedTabIdType: typeof (tab && tab.id), observedWindowIdType: typeof (tab && tab.windowId),
    targetWindowMatches: tab && pinnedWindow > 0 ? tab.windowId === pinnedWindow : null });
  const loginPage = url => { try { const u = new URL(url); return url.split('?')[0].split('#')[0] === referenceLoginEntry ||
    u.origin === 'https://tysf.cponline.cnipa.gov.cn' && u.pathname === '/am/' && u.hash.split('?')[0] === '#/user/login'; } catch (_) { return false; } };
  const queryPage = url => { try { const u = new URL(url); return u.origin === queryBase.slice(0, -1) &&
    /^\/(chinesepatent|detail)\/index\/?$/.test(u.pathname); } catch (_) { return false; } };
  const listPage = url => { try { const u = new URL(url); return u.origin === queryBase.slice(0, -1) &&
    /^\/chinesepatent\/index\/?$/.test(u.pathname); } catch (_) { return false; } };
  // Current open-source implementations use the list page as API context.
  // Prefer that page without navigating or closing a user's detail tab.
  const queryChoices = tabs => { const lists = tabs.filter(t => listPage(t.pendingUrl || t.url));
    return lists.length ? lists : tabs.filter(t => queryPage(t.pendingUrl || t.url)); };
  // Multiple lists in an explicitly bound account are interchangeable API
  // contexts, not multiple identities. Keep the pinned list, otherwise bind a
  // stable list and run the existing environment/store checks before any query.
  const boundList = tabs => accountEnvironmentBound ? tabs.filter(t => listPage(t.pendingUrl || t.url))
    .sort((a, b) => (a.id === pinnedId ? -1 : b.id === pinnedId ? 1 : a.id - b.id))[0] : null;
  // Environment/cookie-store-only bindings survive a browser restart. They may
  // create a new work tab; an existing tab/window binding must first be resolved.
  if (prepareQuery && (pinnedId > 0 || pinnedWindow > 0 || loginOpener > 0))
    return failure('target_session_changed');
  if (resumeLogin && !(pinnedId > 0 && pinnedWindow > 0))
    return failure('target_session_changed');
  // Replacement is an explicit, one-use recovery of this exact bound list tab.
  // It must not fall back to discovery or a login-tracking candidate.
  if (replaceFrozenQuery && (!accountEnvironmentBound || !Number.isInteger(pinnedId) || pinnedId <= 0 ||
      !Number.isInteger(pinnedWindow) || pinnedWindow <= 0 || !pinnedStore))
    return failure('target_session_changed');
  // A login may open a new query tab. Follow only a new, unique query page in
  // the pinned ordinary window and cookie store; never replace an unrelated tab.
  let followed = false;
  if (mode === 'login_snapshot') return { state: 'login_snapshot_ready', requestSent: false,
    baselineTabIds: (await chrome.tabs.query({})).filter(t => Number.isInteger(t.id)).map(t => t.id).join(',') };
  if (loginOpener > 0 && !replaceFrozenQuery && mode !== 'rebind' && mode !== 'after_login' && mode !== 'watch_login' && mode !== 'login' && mode !== 'activate') {
    const candidates = (await chrome.tabs.query({ windowId: pinnedWindow }))
      .filter(t => t.windowId === pinnedWindow && t.incognito === false && Number.isInteger(t.id) &&
        t.id !== pinnedId && !beforeLogin.includes(t.id) && queryPage(t.pendingUrl || t.url));
    const related = candidates.filter(t => t.openerTabId === loginOpener);
    const choices = queryChoices(related.length ? related : candidates);
    if (choices.length > 1 && !boundList(choices)) return failure('ambiguous_login_tabs');
    if (choices.length) { tab = choices.length === 1 ? choices[0] : boundList(choices); followed = true; }
  }
  if (prepareLogin) {
    const available = (await chrome.tabs.query({})).filter(t => t.incognito === false && Number.isInteger(t.id) &&
      (!pinnedWindow || t.windowId === pinnedWindow) && loginPage(t.pendingUrl || t.url));
    loginCandidateCount = available.length;
    if (available.length > 1 && !accountEnvironmentBound) return failure('ambiguous_login_tabs');
    // In a verified account environment, create our own work tab when old
    // login pages are ambiguous. Leave every existing page untouched.
    tab = available.find(t => t.id === pinnedId) || (available.length === 1 ? available[0] : null);
    // This is a new attempt, before any submission. Keep a sleeping old login
    // document intact and prepare our own page in the same existing window.
    // Resume/inspection paths must never replace a possibly submitted form.
    if (tab && (tab.frozen === true || tab.discarded === true)) {
      if (!Number.isInteger(tab.windowId) || tab.windowId <= 0) return failure('target_window_id_unreadable');
      freshLoginWindow = tab.windowId;
      tab = null;
      followed = false;
    }
  } else if (mode === 'rebind' || mode === 'after_login') {
    // Explicit resume: read-only discovery in the already verified browser environment.
    const available = (await chrome.tabs.query({})).filter(t => t.incognito === false && Number.isInteger(t.id));
    const queries = queryChoices(available);
    const logins = available.filter(t => loginPage(t.pendingUrl || t.url));
    queryCandidateCount = queries.length; loginCandidateCount = logins.length;
    let choices = queries.length ? queries : logins;
    if (mode === 'after_login') {
      const fresh = available.filter(t => !beforeLogin.includes(t.id));
      const freshQueries = queryChoices(fresh);
      const freshLogins = fresh.filter(t => loginPage(t.pendingUrl || t.url));
      const freshBusiness = fresh.filter(t => { try { return new URL(t.pendingUrl || t.url).origin === 'https://interactive.cponline.cnipa.gov.cn'; } catch (_) { return false; } });
      if (freshQueries.length || freshLogins.length || freshBusiness.length)
        choices = freshQueries.length ? freshQueries : freshLogins.length ? freshLogins : freshBusiness;
    }
    if (choices.length > 1 && !boundList(choices)) return failure('ambiguous_target_tabs');
    if (!choices.length) return failure('no_target_tab');
    tab = choices.length === 1 ? choices[0] : boundList(choices);
  } else if (pinnedId > 0) {
    failurePhase = 'target_lookup';
    try { if (!tab) tab = await chrome.tabs.get(pinnedId); }
    catch (_) { if (mode !== 'prepare') return failure('no_target_tab'); }
  } else {
    const available = (await chrome.tabs.query({})).filter(t => t.incognito === false && Number.isInteger(t.id));
    // Initial preparation has no target to recover yet. Reuse only a list
    // that is not explicitly asleep; missing lifecycle fields remain compatible.
    const tabs = prepareQuery ? available.filter(t => listPage(t.pendingUrl || t.url) &&
      t.frozen !== true && t.discarded !== true) : queryChoices(available);
    queryCandidateCount = tabs.length; loginCandidateCount = available.filter(t => loginPage(t.pendingUrl || t.url)).length;
    if (tabs.length > 1 && !(prepareQuery && accountEnvironmentBound) && !boundList(tabs)) return failure('ambiguous_target_tabs');
    tab = tabs.length === 1 ? tabs[0] : prepareQuery ? null : boundList(tabs);
  }
  if (!tab && (mode === 'prepare' || prepareQuery || prepareLogin)) {
    // Login testing may reuse a unique login page. Initial query preparation
    // creates its own list page and leaves login, business and detail tabs alone.
    if (!prepareLogin && !prepareQuery && !(pinnedId > 0)) {
      const loginTabs = (await chrome.tabs.query({}))
        .filter(t => {
          if (t.incognito !== false || !Number.isInteger(t.id) || typeof t.url !== 'string') return false;
          try { const u = new URL(t.url); return t.url.split('?')[0].split('#')[0] === referenceLoginEntry ||
            u.origin === 'https://tysf.cponline.cnipa.gov.cn' && u.pathname === '/am/' && u.hash.split('?')[0] === '#/user/login'; }
          catch (_) { return false; }
        });
      if (loginTabs.length > 1) return failure('ambiguous_target_tabs');
      tab = loginTabs[0];
    }
    if (!tab) {
      const ordinary = (await chrome.windows.getAll({ populate: false }))
        .filter(w => w.type === 'normal' && w.incognito === false && Number.isInteger(w.id));
      const focused = ordinary.filter(w => w.focused === true);
      let chosen = freshLoginWindow > 0 ? ordinary.find(w => w.id === freshLoginWindow) :
        pinnedWindow > 0 ? ordinary.find(w => w.id === pinnedWindow) :
        ordinary.length === 1 ? ordinary[0] : focused.length === 1 ? focused[0] :
        accountEnvironmentBound ? ordinary.slice().sort((a, b) => a.id - b.id)[0] : null;
      if (!chosen && ordinary.length === 0 && !(freshLoginWindow > 0) && !(pinnedWindow > 0) && !(pinnedId > 0) && !pinnedStore && !(loginOpener > 0)) {
        // Cold start has no window. Create only our work window without desktop focus.
        // Do not minimize an existing user window or replace an established target.
        chosen = await chrome.windows.create({ url: 'about:blank', type: 'normal', incognito: false, focused: false, state: 'minimized' });
        if (!chosen || !Number.isInteger(chosen.id) || chosen.incognito !== false || chosen.state !== 'minimized' || chosen.focused === true)
          return failure('no_normal_window');
      }
      // All windows here belong to the selected extension profile. With no
      // pinned target, create a new tab in a stable ordinary window; never
      // navigate an unrelated tab or depend on Chrome owning desktop focus.
      if (!chosen) return failure(pinnedWindow > 0 || freshLoginWindow > 0 ? 'target_window_changed' :
        ordinary.length === 0 ? 'no_normal_window' : 'ambiguous_browser_windows');
      tab = await chrome.tabs.create({ windowId: chosen.id, url: prepareLogin ? loginEntry : queryBase + 'chinesepatent/index', active: false });
      if (!tab || !Number.isInteger(tab.id)) return failure('no_target_tab');
      pageCreated = true;
    }
  }
  if (!tab) return failure('no_target_tab');
  failurePhase = 'target_lookup';
  try { tab = await chrome.tabs.get(tab.id); } catch (_) { return failure('no_target_tab'); }
  if (replaceFrozenQuery && tab.id !== pinnedId) return failure('target_session_changed');
  if (tab.incognito === true) return failure('target_private_session');
  if (tab.incognito !== false) return failure('target_privacy_unavailable');
  if (mode !== 'rebind' && mode !== 'after_login' && pinnedWindow > 0 && tab.windowId !== pinnedWindow) return failure('target_window_changed');
  if (!Number.isInteger(tab.windowId) || tab.windowId <= 0) return failure('target_window_id_unreadable');
  // A fresh tab can temporarily report about:blank/complete before its first navigation.
  const loading = tab.status === 'loading' || !!tab.pendingUrl && tab.pendingUrl !== tab.url ||
    (tab.url === 'about:blank' || !tab.url) && (pageCreated || mode === 'bootstrap_login');
  const statusPending = !loading && tab.status !== 'complete' &&
    !(documentReady && tab.id === pinnedId && tab.windowId === pinnedWindow);
  if (!loading) {
    if (typeof tab.url !== 'string' || !tab.url) return failure('target_url_unavailable');
    if (!official(tab.url)) return failure('target_url_unsupported');
    if (followed && !queryPage(tab.url)) return failure('target_url_unsupported');
  } else if (tab.pendingUrl && !official(tab.pendingUrl)) {
    return failure('target_url_unsupported');
  }
  failurePhase = 'target_snapshot';
  // Connector may return an error object instead of rejecting the promise.
  // Only read store/tab associations; never read or log cookie values.
  const missingCookiePermission = error => {
    const message = typeof error === 'string' ? error : error && (error.error || error.message) || '';
    return /(?:没有|缺少|未授予).*cookies.*权限|cookies.*permission|permission.*cookies/i.test(String(message));
  };
  let storeResult;
  try { storeResult = await chrome.cookies.getAllCookieStores(); }
  catch (error) { return failure(missingCookiePermission(error) ? 'cookies_permission_required' : 'cookie_store_unavailable'); }
  if (!Array.isArray(storeResult))
    return failure(missingCookiePermission(storeResult) ? 'cookies_permission_required' : 'cookie_store_unavailable');
  const stores = storeResult.filter(s => s && Array.isArray(s.tabIds) && s.tabIds.includes(tab.id));
  // Tab/store associations can lag behind tab creation and navigation. The host
  // waits on this exact tab; the retained store is a constraint, never proof.
  if (stores.length === 0)
    return { state: 'cookie_store_pending', tabId: String(tab.id), windowId: String(tab.windowId),
      cookieStoreId: pinnedStore, followedLoginTab: followed, requestSent: false,
      resumeOperation: (prepareLogin && !pageCreated || resumeLogin) ? 'resume_login' : mode === 'query_authorize' ? 'query_authorize' : 'locate' };
  if (stores.length !== 1) return failure('cookie_store_unassociated');
  if (stores[0].id == null || String(stores[0].id).length === 0) return failure('target_store_id_unreadable');
  const storeId = String(stores[0].id);
  if (pinnedStore && storeId !== pinnedStore) return failure('cookie_store_changed');
  const identity = { tabId: String(tab.id), windowId: String(tab.windowId), cookieStoreId: storeId,
    followedLoginTab: followed, pageCreated, requestSent: false, queryCandidateCount, loginCandidateCount,
    decisionSource: ""background_target"", observedTabIdType: typeof tab.id, observedWindowIdType: typeof tab.windowId,
    browserTabStatus: ['complete', 'loading', 'unloaded'].includes(tab.status) ? tab.status : typeof tab.status === 'undefined' ? 'missing' : 'other',
    browserTabFrozen: typeof tab.frozen === 'boolean' ? tab.frozen : null,
    browserTabDiscarded: typeof tab.discarded === 'boolean' ? tab.discarded : null,
    targetWindowMatches: pinnedWindow > 0 ? tab.windowId === pinnedWindow : null,
    pageKind: listPage(tab.pendingUrl || tab.url) ? 'list' : queryPage(tab.pendingUrl || tab.url) ? 'detail' : loginPage(tab.pendingUrl || tab.url) ? 'login' : 'official_other' };
  const resumeOperation = (prepareLogin && !pageCreated || resumeLogin) ? 'resume_login' :
    prepareLogin && pageCreated ? 'bootstrap_login' :
    ['query_authorize', 'watch_login', 'login', 'query', 'activate'].includes(mode) ? mode : 'locate';
  if (replaceFrozenQuery) {
    // A new background list shares only the verified profile/store. Leave the
    // user's old document, active tab and window focus unchanged.
    if (!listPage(tab.url) || tab.pendingUrl && tab.pendingUrl !== tab.url)
      return { ...failure('query_list_required'), ...identity };
    if (tab.frozen === true || tab.discarded === true) {
      const window = await chrome.windows.get(pinnedWindow, { populate: false });
      if (!window || window.id !== pinnedWindow) return failure('target_window_changed');
      if (window.type !== 'normal' || window.incognito !== false) return failure('no_normal_window');
      failurePhase = 'target_replacement';
      const created = await chrome.tabs.create({ windowId: pinnedWindow, url: queryBase + 'chinesepatent/index', active: false });
      if (!created || !Number.isInteger(created.id) || created.id <= 0)
        return { ...failure('no_target_tab'), pageCreated: true, replacedTabId: String(pinnedId) };
      if (created.id === pinnedId)
        return { ...failure('target_session_changed'), pageCreated: true, replacedTabId: String(pinnedId) };
      if (created.windowId !== pinnedWindow || created.incognito !== false)
        return { ...failure(created.windowId !== pinnedWindow ? 'target_window_changed' : 'target_privacy_unavailable'),
          pageCreated: true, replacedTabId: String(pinnedId) };
      // The old store is a constraint, not proof of the new association. The
      // host must poll only this returned ID through locate and verify its store.
      return { ...identity, state: 'target_page_loading', tabId: String(created.id), windowId: String(created.windowId),
        followedLoginTab: false, pageCreated: true, replacedTabId: String(pinnedId), resumeOperation: 'locate',
        observedTabIdType: typeof created.id, observedWindowIdType: typeof created.windowId,
        browserTabStatus: ['complete', 'loading', 'unloaded'].includes(created.status) ? created.status : typeof created.status === 'undefined' ? 'missing' : 'other',
        browserTabFrozen: typeof created.frozen === 'boolean' ? created.frozen : null,
        browserTabDiscarded: typeof created.discarded === 'boolean' ? created.discarded : null,
        pageKind: listPage(created.pendingUrl || created.url) ? 'list' : 'official_other' };
    }
  }
  // Loading completion is not execution readiness: a sleeping document can
  // still report complete. Manual activate retains its explicit UI behavior.
  if (mode !== 'activate' && (tab.frozen === true || tab.discarded === true))
    return { ...identity, state: tab.discarded === true ? 'target_page_discarded' : 'target_page_frozen', resumeOperation };
  // MV3 BackgroundScript runs in Quicker's PC parser, not a browser window.
  // Return one snapshot; C# owns bounded waiting and cancellation, with no timers here.
  if (loading) return { state: 'target_page_loading', ...identity };
  // Missing/unsupported Tab.status is not proof that the document is unusable.
  // Keep all identity/store checks and let the host read document.readyState.
  // No navigation or submission has happened when returning this snapshot.
  if (statusPending) return { state: 'target_status_pending', ...identity,
    resumeOperation };
  if ((mode === 'locate' || mode === 'rebind') && queryPage(tab.url) && !listPage(tab.url))
    return { ...failure('query_list_required'), pageKind: 'detail' };
  let baselineTabIds = '';
  if (mode === 'watch_login') {
    baselineTabIds = (await chrome.tabs.query({ windowId: tab.windowId }))
      .filter(t => t.windowId === tab.windowId && t.incognito === false && Number.isInteger(t.id))
      .map(t => t.id).join(',');
  }
  failurePhase = 'target_navigation';
  if (prepareLogin && !pageCreated || resumeLogin) {
    // An explicit new attempt starts a new document, clearing an old submission
    // or gesture marker without duplicating tabs or replaying the old request.
    await chrome.tabs.update(tab.id, { url: loginEntry, active: false });
    return { state: 'target_page_loading', ...identity };
  }
  if (mode === 'query_authorize') {
    // Verified 2026-11-06 in the site's /bridge component: obtain its own
    // public-inquiry SSO authorization, replace ACCESS_TOKEN, then return to the list.
    // A bare list navigation would reuse any old cpquery token after business login.
    await chrome.tabs.update(tab.id, { url: queryBase + 'bridge', active: false });
    return { state: 'target_page_loading', ...identity };
  }
  if (mode === 'login') await chrome.tabs.update(tab.id, { url: loginEntry, active: false });
  else if (mode === 'query') await chrome.tabs.update(tab.id, { url: queryBase + 'chinesepatent/index', active: false });
  else if (mode === 'activate') { await chrome.tabs.update(tab.id, { active: true }); await chrome.windows.update(tab.windowId, { focused: true }); }
  // Keep bridge identifiers textual so PC-side serializers cannot add .0.
  return { state: 'target_selected', ...identity, baselineTabIds };
} catch (error) {
  const errorType = ['ReferenceError', 'TypeError', 'RangeError', 'SyntaxError', 'Error'].includes(error && error.name) ? error.name : 'Error';
  return { state: 'target_script_failed', failurePhase, errorType, requestSent: false };
}
".Replace("__PM_TARGET_MODE__", mode)
.Replace("__PM_DOCUMENT_READY__", documentReady ? "true" : "false")
.Replace("__PM_ACCOUNT_ENVIRONMENT_BOUND__", OfficialAccountProfile.ExplicitEnvironment(scope.AccountEnvironment) || scope.ManagedBrowserProcess != null ? "true" : "false")
.Replace("__PM_TAB_ID__", session == null ? "0" : session.TabId.ToString(CultureInfo.InvariantCulture))
.Replace("__PM_WINDOW_ID__", session == null ? "0" : session.WindowId.ToString(CultureInfo.InvariantCulture))
.Replace("__PM_STORE_ID__", session == null ? "" : session.CookieStoreId)
.Replace("__PM_LOGIN_TAB_ID__", loginTrackingActive ? session.LoginOpenerTabId.ToString(CultureInfo.InvariantCulture) : "0")
.Replace("__PM_BASELINE_TAB_IDS__", mode == "after_login" ? scope.InstalledLoginBaselineIds : loginTrackingActive ? session.LoginBaselineTabIds : "");
                // True only when locating during active login tracking in a known environment. It
                // is passed to CallAsync as one of its positional flags.
                bool followLoginTab = mode == "locate" && loginTrackingActive && session.EnvironmentKnown;
                // prepare sends no session, so the bridge is not tied to any old binding.
                // prepare_login sends only the browser and environment, leaving out the old tab,
                // window and store.
                var bridgeSession = mode == "prepare" ? null : session;
                if (mode == "prepare_login") bridgeSession = session == null ? null : new OfficialBrowserSession { Browser = scope.Browser, Environment = session.Environment, EnvironmentKnown = session.EnvironmentKnown };
                // Rebinding sends a session marked as known whose only binding is the environment:
                // the installed login environment for after_login, the saved one for rebind.
                if (mode == "rebind" || mode == "after_login")
                    bridgeSession = new OfficialBrowserSession { Browser = scope.Browser,
                        Environment = isAfterLogin ? scope.InstalledLoginEnvironment : session.Environment, EnvironmentKnown = true };
                // Reset after the script string is built, so a readiness result affects only the
                // run that was just prepared and must be proven again before the next one.
                documentReady = false;
                OfficialBrowserReply reply;
                try {
                    // A replacement pass gets a 3000 ms bridge timeout instead of 10000 ms. During
                    // replacement, a bridge failure becomes a replacement failure; any other
                    // exception propagates to the caller.
                    reply = await CallAsync(() => script, bridgeSession, true, isReplacing ? 3000 : 10000, scope, cancel, false, followLoginTab, false, true, false).ConfigureAwait(false);
                } catch (OfficialLoginStoppedException exception) when (isReplacing && exception.State == "bridge_failed") {
                    return ReplacementFailed(scope);
                }
                // Negative elapsed values are clamped to zero, so the replacement budget can only
                // grow.
                if (isReplacing) waitedMilliseconds += Math.Max(0, reply.BridgeElapsedMilliseconds);
                // Setup and rebind operations always log a diagnostic. Other operations log one
                // only for states other than selected or loading, which keeps routine polling
                // quiet.
                if (mode == "prepare_query" || mode == "prepare_login" || mode == "rebind" || mode == "after_login" || (reply.State != "target_selected" && reply.State != "target_page_loading")) scope.TargetDiagnostic(reply.State, mode, reply, "");
                if (reply.State == "target_script_failed") {
                    // Logs the script's failure phase and error type with the fixed label used by
                    // every event in this method; the error message itself is never returned by
                    // the script.
                    scope.LoginEvent(reply.State, reply.Text("failurePhase"), null, null, "官网浏览器操作(安全)", reply.Text("errorType"), "");
                    // During replacement any script failure becomes a replacement failure;
                    // otherwise the raw state is returned.
                    return isReplacing ? ReplacementFailed(scope) : reply.State;
                }
                // These two states, together with loading, are the waits that loop instead of
                // ending the call.
                bool cookieStorePending = reply.State == "cookie_store_pending", statusPending = reply.State == "target_status_pending";
                // A frozen or discarded page ends the call unless a one-time replacement is
                // allowed below.
                bool terminalFreeze = reply.State == "target_page_frozen" || reply.State == "target_page_discarded";
                // A replacement tab that lands in another window means the binding itself moved,
                // so this is reported as a session change rather than a replacement failure.
                if (isReplacing && reply.State == "target_window_changed") { scope.TargetReadinessUnsent = false; scope.TargetDiagnostic(reply.State, mode, reply, ""); return "target_session_changed"; }
                // Every other state is final. During replacement, lookup, URL, list-page and
                // bridge failures are converted to the replacement failure result.
                if (reply.State != "target_selected" && reply.State != "target_page_loading" && !cookieStorePending && !statusPending && !terminalFreeze) return isReplacing && (new[] { "bridge_failed", "no_target_tab", "target_lookup_failed", "query_list_required", "target_url_unsupported" }).Contains(reply.State) ? ReplacementFailed(scope) : reply.State;

                int observedTabId = reply.Integer("tabId"), observedWindow = reply.Integer("windowId");
                string storeId = reply.StringValue("cookieStoreId");
                // Tab and window IDs must be positive before any comparison with the session.
                if (observedTabId <= 0) return "target_tab_id_unreadable";
                if (observedWindow <= 0) return "target_window_id_unreadable";
                // A missing store ID is tolerated only while the store is pending or the page is
                // loading, and only when the session retains no store. Example: a new prepare tab
                // that is still loading, with no saved store, passes. The same reply with a saved
                // store returns target_store_id_unreadable.
                if (string.IsNullOrEmpty(storeId) && (!cookieStorePending && reply.State != "target_page_loading" || session != null && !string.IsNullOrEmpty(session.CookieStoreId))) return "target_store_id_unreadable";
                // Only rebind and after_login may move to another window. A replacement that moves
                // clears the readiness flag, logs a diagnostic and reports a session change.
                if (session != null && session.WindowId > 0 && session.WindowId != observedWindow && mode != "rebind" && mode != "after_login") {
                    if (!isReplacing) return "target_window_changed";
                    scope.TargetReadinessUnsent = false; scope.TargetDiagnostic("target_window_changed", mode, reply, "");
                    return "target_session_changed";
                }
                // A retained store must match exactly; a session without a store accepts the
                // observed one, which then becomes retained.
                if (session != null && !string.IsNullOrEmpty(session.CookieStoreId) && session.CookieStoreId != storeId) return "cookie_store_changed";
                bool frozenReplacement = false;
                // A replacement reply is accepted in only two shapes, and every other shape is
                // treated as a changed session.
                if (mode == "replace_frozen_query") {
                    if (session == null || !session.EnvironmentKnown || session.TabId <= 0 || session.WindowId <= 0 || string.IsNullOrEmpty(session.CookieStoreId)) return "target_session_changed";
                    // The first accepted shape is the pinned tab itself, selected, with no
                    // replacedTabId, meaning it was found awake.
                    if (!(reply.State == "target_selected" && observedTabId == session.TabId && reply.Integer("replacedTabId") == 0)) {
                        // The second is a loading new tab that names the pinned tab as replaced,
                        // in the same window and store, with no request sent.
                        if (!(reply.State == "target_page_loading" && observedTabId != session.TabId && reply.Integer("replacedTabId") == session.TabId &&
                              observedWindow == session.WindowId && storeId == session.CookieStoreId && reply.Boolean("requestSent") == false)) return "target_session_changed";
                        // Lets the tab ID differ from the session below and clears login tracking
                        // in the rebuilt session.
                        frozenReplacement = true;
                    }
                }
                // The tab must stay the same unless this is setup, rebinding, an accepted
                // replacement or a followed login tab during active tracking. For example, a
                // locate that finds a different tab with no tracking returns
                // target_session_changed.
                if (session != null && session.TabId != observedTabId && !frozenReplacement && operation != "prepare" && mode != "prepare_query" && mode != "prepare_login" && mode != "rebind" && mode != "after_login" && (!loginTrackingActive || !reply.True("followedLoginTab"))) return "target_session_changed";
                // Rebuilt on every accepted reply and marked as a known environment. The
                // environment comes from the installed login action for after_login, from the
                // reply for a first binding, and otherwise from the old session. Rebinding or
                // replacement drops the login opener, baseline and deadline.
                session = new OfficialBrowserSession { Browser = scope.Browser, TabId = observedTabId,
                    WindowId = observedWindow, CookieStoreId = storeId,
                    Environment = isAfterLogin ? scope.InstalledLoginEnvironment : session == null ? reply.Environment ?? "" : session.Environment,
                    EnvironmentKnown = true,
                    LoginOpenerTabId = session == null || isRebinding || frozenReplacement ? 0 : session.LoginOpenerTabId,
                    LoginBaselineTabIds = session == null || isRebinding || frozenReplacement ? "" : session.LoginBaselineTabIds,
                    LoginTrackingUntilUtc = session == null || isRebinding || frozenReplacement ? DateTime.MinValue : session.LoginTrackingUntilUtc };
                // Kept across passes, so a follow seen on an early pass still clears tracking when
                // the final reply arrives.
                followedLogin |= reply.True("followedLoginTab");
                // Later passes poll the new tab as an ordinary locate, never as another
                // replacement.
                if (mode == "replace_frozen_query") mode = "locate";
                if (terminalFreeze) {
                    // The state counts as before-request only when the script saw no request and
                    // the scope records no unknown transport and no dispatched login mutation.
                    bool beforeRequest = reply.Boolean("requestSent") == false && !scope.UnknownTransport && !scope.LoginMutationDispatched;
                    scope.TargetReadinessUnsent = beforeRequest;
                    // A page already being replaced that falls asleep again is not replaced a
                    // second time.
                    if (isReplacing) return ReplacementFailed(scope);
                    bool paidRunner = scope.ManagedBrowserProcess != null || OfficialAccountProfile.ExplicitEnvironment(scope.AccountEnvironment);
                    // Replacement happens only when all of these hold: no request was sent, a
                    // query list is required, the original operation was locate or rebind, and the
                    // page is a list. The runner must also have an explicit environment or managed
                    // process, the environment must be known, and no replacement may have been
                    // tried in this scope. Otherwise the freeze state is returned.
                    if (!beforeRequest || !requireQueryList || (operation != "locate" && operation != "rebind") ||
                        reply.Text("pageKind") != "list" || !paidRunner || !session.EnvironmentKnown ||
                        scope.FrozenQueryReplacementAttempted) return reply.State;
                    // Marked before the retry so the freeze path runs at most once per scope.
                    // Readiness is cleared so a failed replacement does not report an unsent
                    // target.
                    scope.FrozenQueryReplacementAttempted = true; scope.TargetReadinessUnsent = false;
                    // Starts a fresh 5000 ms budget and forgets earlier readiness. The session now
                    // holds the frozen tab, which the next script run uses as its pinned target.
                    isReplacing = true; lastDocumentReady = false; waitedMilliseconds = 0;
                    mode = "replace_frozen_query";
                    scope.LoginEvent("target_page_replacing", "target_wait", null, null, "官网浏览器操作(安全)", "", "");
                    continue;
                }
                // Status pending means the page is neither loading nor complete, so the document
                // is probed directly before deciding.
                if (statusPending) {
                    // The wait event is logged once per call, however many passes follow.
                    if (!waitEventRaised) { scope.LoginEvent(reply.State, "target_wait", null, null, "官网浏览器操作(安全)", "", ""); waitEventRaised = true; }
                    // Outside replacement the limit is min(timeout, 5000). Example:
                    // query_authorize, with its 30000 ms budget, still gives up here after 5000
                    // ms.
                    bool statusExpired = isReplacing ? waitedMilliseconds >= 5000 : stopwatch.ElapsedMilliseconds >= Math.Min(timeoutMilliseconds, 5000);
                    if (statusExpired) {
                        if (isReplacing) return ReplacementFailed(scope);
                        // Reports no request sent only when the script's reply confirms it.
                        scope.TargetReadinessUnsent = reply.Boolean("requestSent") == false; return "target_status_unavailable"; }
                    OfficialBrowserReply readiness;
                    try {
                        // Probes the bound document of the rebuilt session for readiness and page
                        // kind.
                        readiness = await TargetReadinessAsync(session, scope, cancel).ConfigureAwait(false);
                    } catch (OfficialLoginStoppedException exception) when (isReplacing && exception.State == "bridge_failed") {
                        return ReplacementFailed(scope);
                    }
                    if (isReplacing) waitedMilliseconds += Math.Max(0, readiness.BridgeElapsedMilliseconds);
                    // A probe that finds the wrong page ends the call as an unsupported URL.
                    if (readiness.State == "wrong_page") return isReplacing ? ReplacementFailed(scope) : "target_url_unsupported";
                    if (readiness.State != "target_document_ready" && readiness.State != "target_page_loading") return isReplacing && readiness.State == "bridge_failed" ? ReplacementFailed(scope) : readiness.State;
                    // A probe that does not confirm that no request was sent ends the wait.
                    if (readiness.Boolean("requestSent") != false) return "target_status_unavailable";
                    // True only when the probe saw a ready document of the same page kind as the
                    // tab snapshot. The next script run then accepts the pinned tab despite its
                    // incomplete status.
                    documentReady = readiness.State == "target_document_ready" && readiness.Boolean("requestSent") == false &&
                        readiness.Text("pageKind") == reply.Text("pageKind");
                    if (isReplacing) { lastDocumentReady = documentReady; lastPageKind = readiness.Text("pageKind"); }
                    string resumeOperation = reply.Text("resumeOperation");
                    // Retries the step the script postponed, such as a navigation, when the reply
                    // named one of these steps. Replacement, and every other resumeOperation,
                    // polls as locate.
                    mode = !isReplacing && new[] { "resume_login", "query_authorize", "watch_login", "login", "query", "activate" }.Contains(resumeOperation) ? resumeOperation : "locate";
                    await Task.Delay(250, cancel).ConfigureAwait(false); scope.CheckControl(cancel);
                    if (isReplacing) waitedMilliseconds += 250;
                    continue;
                }
                // Loading and cookie-store waits share one budget measured on the stopwatch, or on
                // the replacement counter during replacement.
                if (reply.State == "target_page_loading" || cookieStorePending) {
                    if (isReplacing) lastDocumentReady = false;
                    if (!waitEventRaised) { scope.LoginEvent(reply.State, "target_wait", null, null, "官网浏览器操作(安全)", "", ""); waitEventRaised = true; }
                    bool waitExpired = isReplacing ? waitedMilliseconds >= 5000 : stopwatch.ElapsedMilliseconds >= timeoutMilliseconds;
                    if (waitExpired) {
                        if (isReplacing) return ReplacementFailed(scope);
                        // Cookie timeouts report cookie_store_unassociated, load timeouts report
                        // target_page_load_timeout. Readiness is marked unsent only for a load
                        // timeout with a known store and no request sent.
                        scope.TargetReadinessUnsent = !cookieStorePending && reply.Boolean("requestSent") == false && !string.IsNullOrEmpty(storeId); return cookieStorePending ? "cookie_store_unassociated" : "target_page_load_timeout"; }
                    await Task.Delay(250, cancel).ConfigureAwait(false); scope.CheckControl(cancel);
                    if (isReplacing) waitedMilliseconds += 250;
                    // Creating or navigating modes switch to locate, so later passes only observe
                    // the tab they started and never create or navigate again.
                    if (mode == "prepare" || mode == "prepare_query" || mode == "rebind" || mode == "after_login" || mode == "query_authorize") mode = "locate";
                    // bootstrap_login makes the script treat a blank page in the new login tab as
                    // still loading.
                    if (isPrepareLogin) mode = "bootstrap_login";
                    // The script returns cookie_store_pending before it navigates. A pending
                    // resume_login or query_authorize step is therefore run again rather than
                    // downgraded to locate.
                    if (cookieStorePending && ((reply.Text("resumeOperation") == "resume_login" && isPrepareLogin) || (reply.Text("resumeOperation") == "query_authorize" && operation == "query_authorize"))) mode = reply.Text("resumeOperation");
                    continue;
                }
                // A selected replacement page is accepted only after a readiness probe has shown a
                // ready document of this same page kind. Until then, this branch probes and polls
                // again.
                if (isReplacing && (!lastDocumentReady || lastPageKind != reply.Text("pageKind"))) {
                    OfficialBrowserReply readiness;
                    try {
                        readiness = await TargetReadinessAsync(session, scope, cancel).ConfigureAwait(false);
                    } catch (OfficialLoginStoppedException exception) when (exception.State == "bridge_failed") {
                        return ReplacementFailed(scope);
                    }
                    waitedMilliseconds += Math.Max(0, readiness.BridgeElapsedMilliseconds);
                    // Any wrong page, unconfirmed request state or unexpected probe state fails
                    // the replacement.
                    if (readiness.State == "wrong_page" || readiness.Boolean("requestSent") != false ||
                        (readiness.State != "target_document_ready" && readiness.State != "target_page_loading")) return ReplacementFailed(scope);
                    lastDocumentReady = readiness.State == "target_document_ready" &&
                        readiness.Text("pageKind") == reply.Text("pageKind");
                    lastPageKind = readiness.Text("pageKind");
                    documentReady = lastDocumentReady;
                    // The next pass re-reads the tab, handing it the one-use readiness flag.
                    mode = "locate";
                    await Task.Delay(250, cancel).ConfigureAwait(false); scope.CheckControl(cancel);
                    waitedMilliseconds += 250;
                    continue;
                }
                // A replacement must end on a list or login page.
                if (isReplacing && reply.Text("pageKind") != "list" && reply.Text("pageKind") != "login") return ReplacementFailed(scope);
                // watch_login starts 10 minutes of tracking, with this tab as opener and the
                // returned window tab IDs as baseline. A followed login tab then clears the opener
                // and baseline and logs the selection. The session is saved on every path that
                // reaches this point.
                if (operation == "watch_login") { session.LoginOpenerTabId = observedTabId; session.LoginBaselineTabIds = reply.Text("baselineTabIds"); session.LoginTrackingUntilUtc = DateTime.UtcNow.AddMinutes(10); } if (followedLogin) { session.LoginOpenerTabId = 0; session.LoginBaselineTabIds = ""; scope.LoginEvent("login_query_tab_selected", "target_selection", null, null, "官网浏览器操作(安全)", "", ""); } scope.SaveSession(session);
                if (isRebinding) scope.TargetDiagnostic("target_rebound", operation, reply, "");
                // query_authorize is exempt because its script navigates to the authorization page
                // instead of the list.
                if (requireQueryList && operation != "query_authorize" && reply.Text("pageKind") != "list") { scope.TargetDiagnostic("query_list_required", operation, reply, ""); return "query_list_required"; }
                // Every other state has returned or looped above, so this is always
                // "target_selected".
                return reply.State;
            }
            }
        }
    }
}
