/*
 * Recovers the official login inside the account's own browser, one account at a time. RecoverAsync
 * takes the process-wide login turn, brings the browser connection up, opens (or reuses) the login
 * page through the target modes of ResolveTargetAsync, and then steps the page with the bounded
 * login script: observe, select the account type, submit the stored credential once, and, when the
 * site lands on its business page or a query page without a token, run the site's own query
 * authorization. It ends with query_candidate_ready or with the state that stops the login, which
 * the caller raises. The turn stays held in scope.HeldLoginTurn until the caller releases it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed class OfficialLoginRecovery
        {
            private const string Subprogram = "官网浏览器操作(安全)";
            private static readonly SemaphoreSlim loginTurn = new SemaphoreSlim(1, 1);
            private readonly string dataDirectory;
            public OfficialBrowserTransport Browser { get; private set; }
            /// <summary>Whole-login limit, from the first page step to a ready query page.</summary>
            internal int LoginTimeoutMilliseconds = 90000;
            internal int PollMilliseconds = 500;

            public OfficialLoginRecovery(IStepContext context, string dataDirectory)
            {
                this.dataDirectory = dataDirectory;
                Browser = new OfficialBrowserTransport(context);
            }

            private sealed class LoginTurn : IDisposable
            {
                private int released;
                public void Dispose() { if (Interlocked.Exchange(ref released, 1) == 0) loginTurn.Release(); }
            }

            /// <summary>
            /// Takes the login turn for this scope unless it already holds it. While another
            /// account logs in, the scope reports login_queued and waits in 200 ms slices, honouring
            /// pause and cancel.
            /// </summary>
            internal static async Task EnsureLoginTurnAsync(OfficialRequestContext scope, CancellationToken cancel)
            {
                if (scope.HeldLoginTurn != null) return;
                scope.CheckControl(cancel);
                if (!loginTurn.Wait(0))
                {
                    scope.LoginEvent("login_queued", "wait", null, null, "");
                    while (true)
                    {
                        scope.CheckControl(cancel);
                        if (await loginTurn.WaitAsync(200, cancel).ConfigureAwait(false)) break;
                    }
                }
                var turn = new LoginTurn();
                if (Interlocked.CompareExchange(ref scope.HeldLoginTurn, turn, null) != null) turn.Dispose();
            }

            /// <summary>
            /// Logs the scope's account in and returns query_candidate_ready, or the state that
            /// stops the login. With submit false no credential is read or filled, so a login form
            /// ends as login_page. A stop for manual or slider verification leaves the login tab to
            /// the user and starts watch_login on it, so that the next query follows the query tab
            /// the site opens from it; the watch's own result is ignored.
            /// </summary>
            public async Task<string> RecoverAsync(OfficialRequestContext scope, CancellationToken cancel, bool submit)
            {
                string state = await LoginAsync(scope, cancel, submit).ConfigureAwait(false);
                if (state == "manual_verification" || state == "slider_verification")
                {
                    try { await Browser.ResolveTargetAsync("watch_login", scope, cancel, false).ConfigureAwait(false); }
                    catch (OfficialLoginStoppedException) { }
                }
                return state;
            }

            private async Task<string> LoginAsync(OfficialRequestContext scope, CancellationToken cancel, bool submit)
            {
                try
                {
                    await EnsureLoginTurnAsync(scope, cancel).ConfigureAwait(false);
                    scope.LoginEvent("login_preparing", "target_selection", null, null, Subprogram);
                    OfficialLoginCredential credential = null;
                    if (submit)
                    {
                        try
                        {
                            var credentials = new OfficialLoginCredentialStore(dataDirectory, scope.AccountId);
                            credential = credentials.Read();
                        }
                        catch (Exception error) when (!(error is OperationCanceledException))
                        {
                            scope.LoginEvent("credentials_unreadable", "configuration", null, error, Subprogram);
                            return "credentials_unreadable";
                        }
                    }
                    await scope.PrepareBrowserAsync(cancel).ConfigureAwait(false);
                    string target = await Browser.ResolveTargetAsync("prepare_login", scope, cancel, false).ConfigureAwait(false);
                    if (target != "target_selected") return Stop(scope, target);
                    var watch = Stopwatch.StartNew();
                    bool typeSelected = false, submitted = false, authorized = false;
                    while (true)
                    {
                        scope.CheckControl(cancel);
                        if (watch.ElapsedMilliseconds >= LoginTimeoutMilliseconds) return Stop(scope, submitted || authorized ? "login_timeout" : "page_loading");
                        var page = await Browser.PageAsync("inspect", null, scope, cancel).ConfigureAwait(false);
                        switch (page.State)
                        {
                            case "query_candidate_ready":
                                scope.LoginEvent("query_candidate_ready", "authentication", null, null, Subprogram);
                                return "query_candidate_ready";
                            case "business_candidate_ready":
                            case "token_missing":
                                // The site's own authorization gives the query page its token; it
                                // runs once per recovery.
                                if (authorized) break;
                                authorized = true;
                                scope.LoginEvent("query_session_preparing", "query_authorization", null, null, Subprogram);
                                target = await Browser.ResolveTargetAsync("query_authorize", scope, cancel, true).ConfigureAwait(false);
                                if (target != "target_selected" && target != "query_list_required") return Stop(scope, target);
                                break;
                            case "login_form_ready":
                                if (!submit) return Stop(scope, "login_page");
                                if (credential == null) return Stop(scope, "login_not_configured");
                                // One submit per recovery: a form seen again after it waits for the
                                // site's answer until the limit.
                                if (submitted) break;
                                if (!typeSelected)
                                {
                                    var selected = await Browser.PageAsync("select_type", credential, scope, cancel).ConfigureAwait(false);
                                    if (selected.State != "account_type_selected") return Stop(scope, selected.State);
                                    typeSelected = true;
                                    scope.LoginEvent("account_type_selected", "account_type", null, null, Subprogram);
                                    break;
                                }
                                var sent = await Browser.PageAsync("submit", credential, scope, cancel).ConfigureAwait(false);
                                if (sent.State != "login_submitted") return Stop(scope, sent.State);
                                submitted = true;
                                scope.LoginEvent("login_submitted", "submit", true, null, Subprogram);
                                break;
                            case "login_page_preparing":
                            case "page_loading":
                                break;
                            case "slider_verification":
                                return Stop(scope, "manual_verification");
                            default:
                                return Stop(scope, page.State);
                        }
                        await Task.Delay(PollMilliseconds, cancel).ConfigureAwait(false);
                    }
                }
                catch (OfficialLoginStoppedException stopped)
                {
                    return Stop(scope, stopped.State);
                }
            }

            private static string Stop(OfficialRequestContext scope, string state)
            {
                // The caller logs and raises the stop; an empty state is a failed login.
                return string.IsNullOrEmpty(state) ? "login_failed" : state;
            }
        }
    }
}
