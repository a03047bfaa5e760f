/*
 * Drives OfficialQueryCoordinator through jobs of one to three patents. A delegate takes the place
 * of the browser query and returns parsed fee replies, stopped results or timeouts. Each test
 * seeds a PatentStore ledger in its own temp folder, then starts or resumes the coordinator. It
 * checks the returned progress, the job items read back with ReadJob, and the fees or errors
 * written into the ledger. Pause, Cancel and ProgressChanged are called from inside the delegate
 * or a handler to stop a run at a chosen point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PatentRuntime;
using Xunit;

namespace PatentFeeMonitor.Tests
{
    // The coordinator driven through its delegate constructor, as the window and the automatic run
    // build it: the delegate stands where the browser query would answer, and the replies go
    // through the fee reply parser.
    public class CoordinatorTests : IDisposable
    {
        private const string First = "2023101234567";
        private const string Second = "2023101234568";
        /// <summary>
        /// A successful reply with one paid third-year fee, one payable fourth-year fee of 1200, no
        /// late fees and one receipt. The first test expects a payable fee with YearNo 4 and a paid
        /// one with YearNo 3.
        /// </summary>
        private const string FeeReply = "{\"code\":200,\"data\":{"
            + "\"yijiaofei\":[{\"feiyongzl\":\"发明专利第3年年费\",\"jine\":\"900\",\"jiaofeirq\":\"2025-01-10\"}],"
            + "\"yingjiaofei\":[{\"feiyongzl\":\"发明专利第4年年费\",\"jine\":\"1200\",\"jiaofeijzr\":\"2026-03-01\"}],"
            + "\"zhinajin\":[],"
            + "\"shoujufawen\":{\"shoujufawenList\":[{\"shoujuh\":\"R001\",\"feiyongzl\":\"发明专利第3年年费\",\"jine\":\"900\",\"jiaofeirq\":\"2025-01-10\"}]}}}";

        /// <summary>
        /// xUnit creates an instance per test, so each test gets its own folder and ledger.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "coordinator-tests-" + Guid.NewGuid().ToString("N"));

        public CoordinatorTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        /// <summary>
        /// Seeds the ledger with one record per number, titled from the number, and returns the
        /// store the coordinator writes to.
        /// </summary>
        private ProgramCore.PatentStore Ledger(params string[] numbers)
        {
            var store = new ProgramCore.PatentStore(folder);
            store.Update(ledger => { foreach (string number in numbers) ledger.Patents.Add(new ProgramCore.PatentRecord { ApplicationNumber = number, Title = "专利" + number }); });
            return store;
        }

        /// <summary>
        /// Runs FeeReply through the real parser, so the coordinator receives a fully parsed
        /// successful result.
        /// </summary>
        private static ProgramCore.CnipaFeeQueryResult Fees(string number)
        {
            return ProgramCore.CnipaClient.ParseResponse(new ProgramCore.CnipaFeeQueryResult
            {
                ApplicationNumber = number, QueriedAtUtc = DateTime.UtcNow, HttpStatusCode = 200, ResponseType = "json"
            }, FeeReply);
        }

        /// <summary>
        /// A login-stopped result whose recovery state decides how the coordinator blocks or keeps
        /// the item.
        /// </summary>
        private static ProgramCore.CnipaFeeQueryResult Stopped(string number, string state)
        {
            return new ProgramCore.CnipaFeeQueryResult
            {
                ApplicationNumber = number, QueriedAtUtc = DateTime.UtcNow, LoginRecoveryState = state,
                FailureKind = ProgramCore.CnipaQueryFailureKind.LoginPageRequired
            };
        }

        /// <summary>
        /// Single throws if the number is missing or duplicated in the job, which fails the test.
        /// </summary>
        private static ProgramCore.OfficialQueryItem Item(ProgramCore.OfficialQueryCoordinator coordinator, string number)
        {
            return coordinator.ReadJob().Items.Single(i => i.ApplicationNumber == number);
        }

        [Fact]
        public async Task OnePatentIsQueriedToACompletedJobWithItsFeesInTheLedger()
        {
            var store = Ledger(First);
            var asked = new List<string>();
            // Records each number asked and checks that a request context was attached to the
            // settings.
            var coordinator = new ProgramCore.OfficialQueryCoordinator(store, (number, settings, cancel) =>
            {
                asked.Add(number);
                Assert.NotNull(settings.RequestContext);
                return Task.FromResult(Fees(number));
            });

            var progress = await coordinator.StartAsync(ProgramCore.OfficialQueryMode.All, new[] { First }, true, false);

            Assert.Equal("completed", progress.Status);
            Assert.Equal(1, progress.Succeeded);
            Assert.Equal(new[] { First }, asked);
            Assert.Equal("succeeded", Item(coordinator, First).Status);
            Assert.Contains("fee", Item(coordinator, First).CompletedStages);
            // WorkerActive is false once StartAsync returns, so no work outlives the job.
            Assert.False(coordinator.WorkerActive);
            var patent = store.Load().Patents.Single();
            Assert.NotNull(patent.LastVerifiedAtUtc);
            // Reply fees land in the ledger tagged cnipa: the payable fourth-year fee of 1200 and
            // the paid third-year fee.
            Assert.Contains(patent.Fees, f => f.Source == "cnipa" && f.Kind == "payable" && f.YearNo == 4 && f.Amount == 1200M);
            Assert.Contains(patent.Fees, f => f.Source == "cnipa" && f.Kind == "paid" && f.YearNo == 3);
        }

        [Fact]
        public async Task BridgeFailureBlocksTheJobAndTheResumeQueriesTheSameItemAgain()
        {
            var store = Ledger(First);
            int calls = 0;
            // calls counts queries: the first stops with bridge_failed and every later one
            // succeeds.
            var coordinator = new ProgramCore.OfficialQueryCoordinator(store, (number, settings, cancel) =>
                Task.FromResult(Interlocked.Increment(ref calls) == 1 ? Stopped(number, "bridge_failed") : Fees(number)));

            var blocked = await coordinator.StartAsync(ProgramCore.OfficialQueryMode.All, new[] { First }, true, false);

            Assert.Equal("blocked", blocked.Status);
            Assert.Equal("bridge_failed", blocked.BlockReason);
            Assert.Equal("failed", Item(coordinator, First).Status);
            // The block reason is also copied onto the patent as its last query error.
            Assert.Equal("bridge_failed", store.Load().Patents.Single().LastQueryError);
            // A blocked job stays with the user until the block is acknowledged.
            await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.ResumeAsync(false));

            // ResumeAsync(true) acknowledges the block and queries the failed item again, making
            // the second call.
            var resumed = await coordinator.ResumeAsync(true);

            Assert.Equal("completed", resumed.Status);
            Assert.Equal(2, calls);
            Assert.Equal("succeeded", Item(coordinator, First).Status);
        }

        [Fact]
        public async Task AmbiguousBridgeTimeoutIsKeptUnknownAndTheQueueGoesOn()
        {
            var store = Ledger(First, Second);
            // Only the first number times out ambiguously; the second gets fees, which shows the
            // queue continues past it.
            var coordinator = new ProgramCore.OfficialQueryCoordinator(store, (number, settings, cancel) =>
            {
                if (number != First) return Task.FromResult(Fees(number));
                var timeout = Stopped(number, "query_bridge_timeout");
                timeout.AmbiguousRequest = true;
                return Task.FromResult(timeout);
            });

            var progress = await coordinator.StartAsync(ProgramCore.OfficialQueryMode.All, new[] { First, Second }, true, false);

            Assert.Equal("completed", progress.Status);
            // An ambiguous timeout is neither failed nor resent. The item stays unknown with the
            // timeout code, and the job still completes.
            Assert.Equal("unknown", Item(coordinator, First).Status);
            Assert.Equal("query_bridge_timeout", Item(coordinator, First).ResultCode);
            Assert.Equal("succeeded", Item(coordinator, Second).Status);
        }

        [Fact]
        public async Task RequestTimeoutIsNotResentButRequeuedForTheAutomaticRecheck()
        {
            var store = Ledger(First);
            int calls = 0;
            ProgramCore.OfficialQueryCoordinator coordinator = null;
            coordinator = new ProgramCore.OfficialQueryCoordinator(store, (number, settings, cancel) =>
            {
                Interlocked.Increment(ref calls);
                // Every call reports a timeout of the request itself as a network error.
                return Task.FromResult(new ProgramCore.CnipaFeeQueryResult
                {
                    ApplicationNumber = number, QueriedAtUtc = DateTime.UtcNow, BrowserState = "request_timeout",
                    FailureKind = ProgramCore.CnipaQueryFailureKind.NetworkError
                });
            });
            // The recheck waits at least 30 seconds; pausing then ends the run with the item kept.
            coordinator.ProgressChanged += progress => { if (progress.AutomaticRecheck && progress.Status == "running") coordinator.Pause(); };

            var paused = await coordinator.StartAsync(ProgramCore.OfficialQueryMode.All, new[] { First }, true, false);

            // The run pauses during the recheck wait after exactly one call. The item is pending
            // with the recheck marked used, a retry-not-before time set, and timeout as the ledger
            // error.
            Assert.Equal("paused", paused.Status);
            Assert.Equal(1, calls);
            var item = Item(coordinator, First);
            Assert.Equal("pending", item.Status);
            Assert.True(item.AutoRecheckUsed);
            Assert.True(item.ExplicitTransientRetry);
            Assert.NotNull(item.RetryNotBeforeUtc);
            Assert.Equal("timeout", store.Load().Patents.Single().LastQueryError);
        }

        [Fact]
        public async Task PauseStopsAfterTheCurrentItemAndResumeFinishesTheRest()
        {
            var store = Ledger(First, Second);
            var asked = new List<string>();
            ProgramCore.OfficialQueryCoordinator coordinator = null;
            // Pausing from inside the first query lets that item finish, and the worker stops
            // before the second.
            coordinator = new ProgramCore.OfficialQueryCoordinator(store, (number, settings, cancel) =>
            {
                lock (asked) asked.Add(number);
                if (asked.Count == 1) coordinator.Pause();
                return Task.FromResult(Fees(number));
            });

            var paused = await coordinator.StartAsync(ProgramCore.OfficialQueryMode.All, new[] { First, Second }, true, false);

            Assert.Equal("paused", paused.Status);
            Assert.Equal(1, paused.Succeeded);
            Assert.Equal(1, paused.Pending);
            Assert.False(coordinator.WorkerActive);

            // Resume queries only the remaining item, so each number is asked exactly once.
            var resumed = await coordinator.ResumeAsync();

            Assert.Equal("completed", resumed.Status);
            Assert.Equal(2, resumed.Succeeded);
            Assert.Equal(2, asked.Distinct().Count());
            Assert.Equal(2, asked.Count);
        }

        [Fact]
        public async Task CancelInterruptsTheRequestAndCancelsThePendingItems()
        {
            var store = Ledger(First, Second);
            // Completes once the first query is in flight. Continuations run asynchronously, so
            // the test does not resume inside the delegate.
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var coordinator = new ProgramCore.OfficialQueryCoordinator(store, async (number, settings, cancel) =>
            {
                started.TrySetResult(true);
                // Waits only until the coordinator's token is cancelled.
                await Task.Delay(Timeout.Infinite, cancel);
                return Fees(number);
            });

            var run = coordinator.StartAsync(ProgramCore.OfficialQueryMode.All, new[] { First, Second }, true, false);
            await started.Task;
            // Cancel while the first item's request is open: that item becomes unknown with
            // interrupted_unknown, and the untouched item is cancelled.
            coordinator.Cancel();
            var progress = await run;

            Assert.Equal("cancelled", progress.Status);
            var job = coordinator.ReadJob();
            Assert.Contains(job.Items, i => i.Status == "unknown" && i.ResultCode == "interrupted_unknown");
            Assert.Contains(job.Items, i => i.Status == "cancelled");
            // A zero wait returning true shows the worker had already finished.
            Assert.True(await coordinator.WaitForIdleAsync(TimeSpan.Zero));
        }

        [Fact]
        public async Task ParallelLanesEachClaimItemsForTheirOwnAccount()
        {
            var store = Ledger(First, Second, "2023101234569");
            string other = Guid.NewGuid().ToString("N");
            // Two enabled managed-browser accounts and parallel mode with two lanes.
            new ProgramCore.OfficialQueryStateStore(folder).Update(state =>
            {
                state.Accounts = new List<ProgramCore.OfficialAccountProfile>
                {
                    new ProgramCore.OfficialAccountProfile { Id = "legacy", Name = "甲", Enabled = true, ManagedBrowser = true },
                    new ProgramCore.OfficialAccountProfile { Id = other, Name = "乙", Enabled = true, ManagedBrowser = true }
                };
                state.Settings.ParallelAccounts = true;
                state.Settings.ParallelAccountCount = 2;
            });
            var askedBy = new Dictionary<string, string>();
            var coordinator = new ProgramCore.OfficialQueryCoordinator(store, async (number, settings, cancel) =>
            {
                // Records which account's context queried each number. The 300 ms delay keeps
                // lanes busy at once, so both claim items.
                lock (askedBy) askedBy[number] = settings.RequestContext.AccountId;
                await Task.Delay(300, cancel);
                return Fees(number);
            });

            // With no number list the job takes every ledger patent, three here.
            var progress = await coordinator.StartAsync(ProgramCore.OfficialQueryMode.All, null, true, false);

            Assert.Equal("completed", progress.Status);
            Assert.Equal(3, progress.Succeeded);
            var job = coordinator.ReadJob();
            // One account session per lane, compared sorted because lane order is not fixed.
            Assert.Equal(new[] { "legacy", other }.OrderBy(a => a), job.AccountSessions.Select(s => s.AccountId).OrderBy(a => a));
            // Every item was queried by the lane that claimed it, and both lanes took part.
            Assert.All(job.Items, i => Assert.Equal(askedBy[i.ApplicationNumber], i.AccountId));
            Assert.Equal(2, askedBy.Values.Distinct().Count());
        }

        [Fact]
        public async Task BackgroundResumeTakesOnlyBlocksItMayRetryWithoutTheUser()
        {
            var store = Ledger(First);
            // Captured by the delegate, so changing it below changes the state the next stopped
            // result reports.
            string state = "manual_verification";
            int calls = 0;
            var coordinator = new ProgramCore.OfficialQueryCoordinator(store, (number, settings, cancel) =>
                Task.FromResult(Interlocked.Increment(ref calls) == 1 ? Stopped(number, state) : Fees(number)));

            await coordinator.StartAsync(ProgramCore.OfficialQueryMode.All, new[] { First }, true, false);
            // manual_verification needs the user, so background resume is refused.
            Assert.False(coordinator.CanResumeInBackground());

            // Cancel ends the blocked job before a fresh start. calls is reset so the count below
            // covers only the new run.
            coordinator.Cancel();
            calls = 0;
            state = "browser_disconnected";
            var blocked = await coordinator.StartAsync(ProgramCore.OfficialQueryMode.All, new[] { First }, true, false);
            Assert.Equal("browser_disconnected", blocked.BlockReason);
            // A disconnected browser is a block the background resume may retry on its own.
            Assert.True(coordinator.CanResumeInBackground());

            // The first background resume waits out its 30 second cooldown before it queries.
            var resuming = coordinator.RunInBackgroundAsync(true);
            while (coordinator.ReadJob().AutomaticResumeAttempts == 0 && !resuming.IsCompleted) await Task.Delay(20);
            // The attempt is counted, and the next background resume is set at least about 30 s
            // after it, with 1 s of slack.
            var job = coordinator.ReadJob();
            Assert.Equal(1, job.AutomaticResumeAttempts);
            Assert.True(job.BackgroundResumeNotBeforeUtc >= job.LastAutomaticResumeAtUtc.Value.AddSeconds(29));
            // Still one call after 300 ms, so the resume did not query during its cooldown.
            await Task.Delay(300);
            Assert.Equal(1, calls);

            // Pausing during the cooldown ends the resume with the item left pending.
            coordinator.Pause();
            Assert.Equal("paused", (await resuming).Status);
            Assert.Equal("pending", Item(coordinator, First).Status);
        }
    }
}
