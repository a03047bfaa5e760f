/*
 * Exercises the browser bridge, login recovery, account router, HTTP scheduler and diagnostics
 * against a fake host whose run-sub-program callback each test scripts. Each test builds an
 * IStepContext with Host and request scopes with Scope, all sharing one temp folder. It then
 * asserts on replies, thrown stop states and the order of host calls the callback records. xUnit
 * builds a new instance per test, so the constructor and Dispose give every test its own folder.
 * State stores, scheduler records and logs therefore stay within one test, except where a test
 * deliberately puts two objects over the same folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PatentRuntime;
using Xunit;

namespace PatentFeeMonitor.Tests
{
    public class BridgeTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID suffix keeps each test's folder apart from every other run's.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N"));

        public BridgeTests() { Directory.CreateDirectory(folder); }

        /// <summary>
        /// An IOException during deletion is swallowed, so a file still held open does not turn a
        /// passed test into a failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        // The host's side of the bridge: slot 5 answers RunSp as the host sub-programs would.
        private static IStepContext Host(Func<string, IDictionary<string, object>, IDictionary<string, object>> runSp)
        {
            // The array is positional. Besides runSp, its eight slots get a plain object, a fresh
            // id string, a null, and delegates that return null, do nothing or hand back their
            // fallback argument, so a test's behaviour comes only from runSp.
            return new IStepContext(new object[]
            {
                new object(), Guid.NewGuid().ToString(), null,
                (Func<string, object>)(key => null), (Action<string, object>)((key, value) => { }),
                runSp, (Action<string, object, int>)((key, value, seconds) => { }),
                (Func<string, object>)(key => null), (Func<string, object, object>)((key, fallback) => fallback)
            });
        }

        /// <summary>
        /// Wraps a JSON text under the "response" key, the shape the fake host's replies take.
        /// </summary>
        private static IDictionary<string, object> Answer(string response)
        {
            return new Dictionary<string, object> { { "response", response } };
        }

        /// <summary>
        /// Each scope gets a new job id and its own scheduler and diagnostics over the shared test
        /// folder. The default number is the value the diagnostics test later expects to be removed
        /// from logs.
        /// </summary>
        private ProgramCore.OfficialRequestContext Scope(string number = "2023101234567")
        {
            return new ProgramCore.OfficialRequestContext(Guid.NewGuid().ToString("N"), number, false,
                new ProgramCore.OfficialHttpScheduler(folder, null), new ProgramCore.OfficialQueryDiagnostics(folder), null, null);
        }

        [Fact]
        public async Task TwoCallsOnOneActionRunOneAtATime()
        {
            // running counts host calls in progress, and most keeps the highest count seen. With a
            // 150 ms sleep per call, two overlapping calls would push most to 2, so most == 1
            // shows the transport ran them one after another.
            int running = 0, most = 0;
            var names = new List<string>();
            var host = Host((name, args) =>
            {
                int now = Interlocked.Increment(ref running);
                // The lock guards both the shared list and the max update, since the two calls can
                // arrive on different threads.
                lock (names) { names.Add(name + "|" + args["script"]); most = Math.Max(most, now); }
                Thread.Sleep(150);
                Interlocked.Decrement(ref running);
                // The reply is a one-element JSON array, and the asserts below still expect the
                // transport to read State from it.
                return Answer("[{\"state\":\"browser_connection_ready\",\"requestSent\":false}]");
            });
            var transport = new ProgramCore.OfficialBrowserTransport(host);
            var first = Scope();
            var second = Scope();
            // Both calls go through one transport with different scopes and are started before
            // either is awaited, so they contend for the same action.
            var calls = new[]
            {
                transport.CallAsync(() => "one", null, true, 5000, first, CancellationToken.None, false, false, false, false, false),
                transport.CallAsync(() => "two", null, true, 5000, second, CancellationToken.None, false, false, false, false, false)
            };
            var replies = await Task.WhenAll(calls);

            Assert.Equal(1, most);
            Assert.All(replies, r => Assert.Equal("browser_connection_ready", r.State));
            // WhenAll keeps input order, so replies[0] belongs to the first scope, whose
            // LastBridgeCallId must match it. Each call gets its own id.
            Assert.Equal(first.LastBridgeCallId, replies[0].BridgeCallId);
            Assert.NotEqual(replies[0].BridgeCallId, replies[1].BridgeCallId);
            // Sorting makes the check independent of which call ran first. Both scripts reached
            // the host under the same sub-program name.
            Assert.Equal(new[] { "官网浏览器操作(安全)|one", "官网浏览器操作(安全)|two" }, names.OrderBy(n => n));
        }

        [Fact]
        public async Task QueryBridgeFailureGetsOneSessionCheckedRetryThenStopsWithBridgeFailed()
        {
            // Records a label per host call so the exact sequence of bridge steps can be compared
            // at the end.
            var seen = new List<string>();
            var host = Host((name, args) =>
            {
                string script = (string)args["script"], world = (string)args["world"];
                // Classification order matters: the query sub-program by name first, then a probe
                // by its script text, then a user_script world as the session check, and any other
                // world by its own name.
                lock (seen) seen.Add(name == "查询官网费用(浏览器会话)" ? "query" : script.Contains("browser_connection_ready") ? "probe" : world == "user_script" ? "session_check" : world);
                // The query sub-program throws on every call, so each query attempt fails at the
                // bridge.
                if (name == "查询官网费用(浏览器会话)") throw new InvalidOperationException("sub-program failed");
                if (script.Contains("browser_connection_ready")) return Answer("{\"state\":\"browser_connection_ready\",\"requestSent\":false}");
                if (world == "user_script") return Answer("{\"state\":\"session_check_ready\",\"requestSent\":true,\"httpStatus\":200,\"serviceCode\":200}");
                // Target selection answers with a list page on tab 7 and the environment matching
                // the single account stored below.
                return new Dictionary<string, object>
                {
                    { "response", "{\"state\":\"target_selected\",\"tabId\":\"7\",\"windowId\":\"3\",\"cookieStoreId\":\"0\",\"pageKind\":\"list\",\"requestSent\":false}" },
                    { "environment", "工作" }
                };
            });
            // One account whose environment matches the host's reply, and a zero request gap so
            // the scheduler adds no wait between the first query and its retry.
            new ProgramCore.OfficialQueryStateStore(folder).Update(s =>
            {
                s.Accounts = new List<ProgramCore.OfficialAccountProfile> { new ProgramCore.OfficialAccountProfile { Environment = "工作" } };
                s.Settings.RequestGapSeconds = 0;
            }, false, false);

            // The stop is expected to surface as InvalidOperationException carrying the
            // bridge_failed state in its message.
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => ProgramCore.ActionEntry.ExtractApplicantAsync(
                host, new ProgramCore.PatentStore(folder), new ProgramCore.OfficialLoginRecovery(host, folder), "某公司", 1, 1, page => { }, CancellationToken.None));

            Assert.Contains("bridge_failed", failure.Message);
            // Expected trace: probe, target selection, failed query; then target selection and a
            // session check; then the single retry of probe, selection and query, after which the
            // run stops with no third query.
            Assert.Equal(new[] { "probe", "background", "query", "background", "session_check", "probe", "background", "query" }, seen);
        }

        [Fact]
        public async Task QueryTimeoutLeavesTransportUnknownAndBlocksTheNextQuery()
        {
            // Holds the first query inside the host until the test sets it, so the host call
            // outlives the transport's 200 ms timeout. The 10 s wait bounds it if the test fails
            // early.
            var release = new ManualResetEventSlim();
            var host = Host((name, args) =>
            {
                // Only the script "slow" blocks; every "next" query returns at once.
                if (name == "查询官网费用(浏览器会话)" && (string)args["script"] == "slow") release.Wait(10000);
                return Answer("{\"state\":\"response_received\",\"requestSent\":true,\"httpStatus\":200,\"serviceCode\":200}");
            });
            var transport = new ProgramCore.OfficialBrowserTransport(host);
            // Pending queries are kept per browser account for the whole process; this test's
            // own environment keeps other tests' queries out of its way.
            string environment = Guid.NewGuid().ToString("N");
            // Every scope from this factory carries the test's environment, so later calls count
            // as the same browser account as the timed out one.
            Func<ProgramCore.OfficialRequestContext> account = () => { var made = Scope(); made.AccountEnvironment = environment; return made; };
            var scope = account();

            var timeout = await Assert.ThrowsAsync<ProgramCore.OfficialLoginStoppedException>(() =>
                transport.CallAsync(() => "slow", null, false, 200, scope, CancellationToken.None, true, false, false, true, false));
            Assert.Equal("query_bridge_timeout", timeout.State);
            // UnknownTransport records that the outcome of the timed out query is not known.
            Assert.True(scope.UnknownTransport);

            // The lost query still runs in the host: another query for the same browser account
            // and a timeout recovery both wait for it.
            var busy = await Assert.ThrowsAsync<ProgramCore.OfficialLoginStoppedException>(() =>
                transport.CallAsync(() => "next", null, false, 5000, account(), CancellationToken.None, true, false, false, true, false));
            Assert.Equal("query_bridge_busy", busy.State);
            // Timeout recovery cannot begin while the lost query is still running for that
            // account.
            Assert.False(transport.BeginTimeoutRecovery(scope));

            release.Set();
            ProgramCore.OfficialBrowserReply reply = null;
            // After release the lost query ends asynchronously, so the next query is retried every
            // 50 ms while busy. After 40 retries, about 2 s, the filter no longer matches and the
            // busy exception fails the test.
            for (int attempt = 0; reply == null; attempt++)
            {
                try { reply = await transport.CallAsync(() => "next", null, false, 5000, account(), CancellationToken.None, true, false, false, true, false); }
                catch (ProgramCore.OfficialLoginStoppedException stop) when (stop.State == "query_bridge_busy" && attempt < 40) { await Task.Delay(50); }
            }
            Assert.Equal("response_received", reply.State);
            // Once the lost query has ended, recovery can begin for the scope exactly once; the
            // second call returns false.
            Assert.True(transport.BeginTimeoutRecovery(scope));
            Assert.False(transport.BeginTimeoutRecovery(scope));
        }

        [Fact]
        public async Task LoginRecoveryAuthorizesTheQueryPageAndHoldsTheLoginTurn()
        {
            var seen = new List<string>();
            bool authorized = false;
            // Shared tail of target_selected replies. Tab 7 in window 3 is what the asserts expect
            // to find in the scope's browser session.
            const string tab = ",\"tabId\":\"7\",\"windowId\":\"3\",\"cookieStoreId\":\"0\",\"requestSent\":false";
            var host = Host((name, args) =>
            {
                string script = (string)args["script"], world = (string)args["world"];
                if (script.Contains("browser_connection_ready")) return Answer("{\"state\":\"browser_connection_ready\",\"requestSent\":false}");
                if (world == "background")
                {
                    // Background scripts carry their mode as the text after "const mode = '" up to
                    // the next quote, which the fake extracts to record and branch on.
                    string mode = script.Split(new[] { "const mode = '" }, StringSplitOptions.None)[1].Split('\'')[0];
                    lock (seen) seen.Add(mode);
                    if (mode == "query_authorize") authorized = true;
                    // prepare_login selects a login page; any other mode selects a list page.
                    return Answer("{\"state\":\"target_selected\",\"pageKind\":\"" + (mode == "prepare_login" ? "login" : "list") + "\"" + tab + "}");
                }
                // Page-world scripts are read for their operation in the same way.
                string operation = script.Split(new[] { "const operation = '" }, StringSplitOptions.None)[1].Split('\'')[0];
                lock (seen) seen.Add(operation);
                // Until query_authorize has run, the page reports only business_candidate_ready;
                // afterwards it reports query_candidate_ready, the state recovery must return.
                return Answer("{\"state\":\"" + (authorized ? "query_candidate_ready" : "business_candidate_ready") + "\",\"pageKind\":\"business\",\"requestSent\":false}");
            });
            var recovery = new ProgramCore.OfficialLoginRecovery(host, folder);
            var scope = Scope();
            scope.LoginRecovery = recovery;
            // A delegate that only returns false, so starting a default browser has no effect in
            // the test.
            scope.StartDefaultBrowser = () => false;

            var other = Scope();
            // Cancelled in finally, so the waiting task does not linger if an assert fails first.
            var stopWaiting = new CancellationTokenSource();
            try
            {
                string state = await recovery.RecoverAsync(scope, CancellationToken.None, false);

                Assert.Equal("query_candidate_ready", state);
                // Trace: select the login target, inspect and find business only, authorize the
                // query page, inspect again and find the query candidate.
                Assert.Equal(new[] { "prepare_login", "inspect", "query_authorize", "inspect" }, seen);
                Assert.Equal(7, scope.BrowserSession.TabId);
                // Another account waits for the login turn until this scope releases it.
                var waiting = ProgramCore.OfficialLoginRecovery.EnsureLoginTurnAsync(other, stopWaiting.Token);
                // 300 ms gives the waiter time to finish if the turn were free. It must still be
                // pending and report login_queued.
                await Task.Delay(300);
                Assert.False(waiting.IsCompleted);
                Assert.Equal("login_queued", other.LastLoginState);
                scope.ReleaseLoginTurn();
                await waiting;
            }
            finally { stopWaiting.Cancel(); scope.ReleaseLoginTurn(); other.ReleaseLoginTurn(); }
        }

        [Fact]
        public async Task LoginStoppedForVerificationWatchesTheLoginTab()
        {
            var seen = new List<string>();
            var host = Host((name, args) =>
            {
                string script = (string)args["script"], world = (string)args["world"];
                if (script.Contains("browser_connection_ready")) return Answer("{\"state\":\"browser_connection_ready\",\"requestSent\":false}");
                // Every page-world script sees a slider verification on the login page.
                if (world != "background") return Answer("{\"state\":\"slider_verification\",\"pageKind\":\"login\",\"requestSent\":false}");
                lock (seen) seen.Add(script.Split(new[] { "const mode = '" }, StringSplitOptions.None)[1].Split('\'')[0]);
                // baselineTabIds lists tabs open at selection; the asserts expect it kept verbatim
                // as the login baseline.
                return Answer("{\"state\":\"target_selected\",\"pageKind\":\"login\",\"tabId\":\"7\",\"windowId\":\"3\",\"cookieStoreId\":\"0\",\"requestSent\":false,\"baselineTabIds\":\"7,8\"}");
            });
            var scope = Scope();
            scope.LoginRecovery = new ProgramCore.OfficialLoginRecovery(host, folder);
            scope.StartDefaultBrowser = () => false;
            try
            {
                // The slider state becomes manual_verification, and recovery follows prepare_login
                // with watch_login.
                Assert.Equal("manual_verification", await scope.LoginRecovery.RecoverAsync(scope, CancellationToken.None, false));
                Assert.Equal(new[] { "prepare_login", "watch_login" }, seen);
                Assert.Equal(7, scope.BrowserSession.LoginOpenerTabId);
                Assert.Equal("7,8", scope.BrowserSession.LoginBaselineTabIds);
                // The login watch must extend more than 9 minutes ahead of now.
                Assert.True(scope.BrowserSession.LoginTrackingUntilUtc > DateTime.UtcNow.AddMinutes(9));
            }
            finally { scope.ReleaseLoginTurn(); }
        }

        [Fact]
        public async Task RateLimitedAccountHandsTheQueryToTheNextAccountUntilNoneIsLeft()
        {
            var store = new ProgramCore.OfficialQueryStateStore(folder);
            string spare = Guid.NewGuid().ToString("N"), disabled = Guid.NewGuid().ToString("N");
            var scope = Scope();
            store.Update(s =>
            {
                // Three profiles: one with default values, a disabled one, and an enabled spare
                // with its own environment.
                s.Accounts = new List<ProgramCore.OfficialAccountProfile>
                {
                    new ProgramCore.OfficialAccountProfile(),
                    new ProgramCore.OfficialAccountProfile { Id = disabled, Name = "停用", Enabled = false },
                    new ProgramCore.OfficialAccountProfile { Id = spare, Name = "备用", Environment = "备用环境" }
                };
                s.Settings.AutoAccountFailover = true;
                // The job is bound to legacy and has the scope's number in flight, so a switch has
                // a job and an item to record the change on.
                s.Job = new ProgramCore.OfficialQueryJob { Id = scope.JobId, AccountId = "legacy", Status = "running" };
                s.Job.Items.Add(new ProgramCore.OfficialQueryItem { ApplicationNumber = scope.Number, Status = "in_flight" });
            }, false, false);
            var settings = store.Load().Settings;
            var router = new ProgramCore.OfficialAccountRouter(store);
            router.Bind(scope, settings, "legacy", true);
            // A sent request answered 429 with a 120 s Retry-After, which FailureCode classes as
            // rate_limited.
            var limited = new ProgramCore.OfficialQueryDiagnosticEvent { HttpStatus = 429, RetryAfterSeconds = 120, RequestSent = true };

            Assert.Equal("rate_limited", ProgramCore.OfficialAccountRouter.FailureCode(limited));
            // The first switch skips the disabled profile and picks the spare, updating both the
            // scope and the stored job.
            Assert.True(await router.TrySwitchAsync(scope, limited, "rate_limited", CancellationToken.None));
            Assert.Equal(spare, scope.AccountId);
            Assert.Equal("备用环境", scope.AccountEnvironment);
            var state = store.Load();
            Assert.Equal(spare, state.Job.AccountId);
            Assert.Equal("selected", state.Job.AccountSwitchState);
            Assert.Equal(new[] { "legacy", spare }, state.Job.Items.Single().AttemptedAccountIds);
            // legacy is cooled down for roughly the Retry-After time; the check leaves 20 s of
            // slack against 120 s.
            Assert.True(state.Accounts.Single(p => p.Id == "legacy").CooldownUntilUtc > DateTime.UtcNow.AddSeconds(100));

            // With legacy cooling down and the spare already tried for this item, no account is
            // left. The switch fails and the scope gets a block time.
            Assert.False(await router.TrySwitchAsync(scope, limited, "rate_limited", CancellationToken.None));
            Assert.NotNull(scope.AccountBlockedUntilUtc);
            // Binding straight to a disabled profile is refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => router.Bind(Scope(), settings, disabled, false));
        }

        [Fact]
        public async Task SchedulerKeepsTheGapBetweenTwoProcessesStores()
        {
            // Two schedulers over one folder, as two processes would share the same record.
            var first = new ProgramCore.OfficialHttpScheduler(folder, null);
            var second = new ProgramCore.OfficialHttpScheduler(folder, null);

            await first.WaitAsync(1, null, CancellationToken.None);
            var granted = DateTime.UtcNow;
            var watch = Stopwatch.StartNew();
            await second.WaitAsync(1, null, CancellationToken.None);

            // The second scheduler must wait out the 1 s gap measured from the first scheduler's
            // start, read from the shared record. The range allows for timer slack.
            Assert.InRange(watch.ElapsedMilliseconds, 850, 3000);
            // The second store sees the first store's start as its previous request.
            Assert.NotNull(second.LastStarted);
            // granted is taken just after the first wait returned, so LastStarted must lie between
            // 500 ms before and 50 ms after it.
            Assert.InRange((granted - second.LastStarted.Value).TotalMilliseconds, -50, 500);

            // A pause stops the wait before a slot is taken.
            await Assert.ThrowsAsync<ProgramCore.OfficialPauseBeforeRequestException>(() =>
                first.WaitAsync(30, () => true, CancellationToken.None));
        }

        [Fact]
        public async Task SchedulerThatCannotWriteItsRecordStopsTheRequest()
        {
            var blocked = Path.Combine(folder, "not-a-folder");
            // A plain file sits where the scheduler expects its folder, so writing its record
            // fails, and WaitAsync throws rather than letting the request go.
            File.WriteAllText(blocked, "");
            var scheduler = new ProgramCore.OfficialHttpScheduler(blocked, null);

            await Assert.ThrowsAsync<ProgramCore.OfficialSchedulerWriteException>(() =>
                scheduler.WaitAsync(1, null, CancellationToken.None));
        }

        [Fact]
        public void IdentifyingValuesAreSanitisedBeforeWriteAndExport()
        {
            var scope = Scope("2023101234567");
            // One event carries the application number, an account value, a bearer token, and the
            // account value again inside a failure text. Together they cover path, raw state,
            // exception type and failure kind.
            scope.Diagnostic(new ProgramCore.OfficialQueryDiagnosticEvent
            {
                EventName = "response_received", Stage = "fee", AccountId = "13800001111",
                Path = "/api/view/gn/fyxx?zhuanlisqh=2023101234567",
                RawState = "2023101234567", ExceptionType = "Bearer secret-token",
                FailureKind = "密码错误 13800001111", Outcome = "failure"
            });
            // A new diagnostics object reads back what the scope's diagnostics wrote into the
            // shared folder.
            var logs = new ProgramCore.OfficialQueryDiagnostics(folder);

            // Both the raw log files and the exported text must keep the event name but contain
            // none of the identifying values.
            string written = string.Join("\n", Directory.GetFiles(logs.LogDirectory, "requests-*.log").Select(File.ReadAllText));
            string exported = logs.ExportText();

            foreach (var text in new[] { written, exported })
            {
                Assert.Contains("response_received", text);
                Assert.DoesNotContain("2023101234567", text);
                Assert.DoesNotContain("13800001111", text);
                Assert.DoesNotContain("secret-token", text);
            }
            var stored = logs.Read().Single(e => e.EventName == "response_received");
            // The stored record carries the scope's Key in place of the number, and a raw state
            // equal to the number is stored as unknown.
            Assert.Equal(scope.Key, stored.PatentKey);
            Assert.Equal("unknown", stored.RawState);
        }
    }
}
