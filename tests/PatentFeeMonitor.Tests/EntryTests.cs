/*
 * Drives the automatic run through AutomaticRunCallbacks against a fake host whose sub-program
 * delegate answers browser scripts by reading their text, and checks ApplicantSearchPage.Parse and
 * ResolveDataDirectory directly. Ledger seeds the query settings and one patent in a per-instance
 * folder, and Browser or a custom Host supplies the IStepContext. Each run test calls
 * PrepareCoordinator, which must return "", and then awaits RunInBackground. The fake records the
 * query kind and number, or the locate mode, that each script carries, so the tests can check
 * which requests were sent and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PatentRuntime;
using Xunit;

namespace PatentFeeMonitor.Tests
{
    // One step below ActionEntry.Exec (which names Dispatcher): the automatic run's coordinator
    // callbacks reaching QueryOfficialAsync through the host's browser sub-programs, the applicant
    // page check and the data folder's identity rule. RunAutomaticCoreAsync names PatentWindow (a
    // WPF Window) and so cannot be compiled by the JIT here; its due rules are checked by reading.
    public class EntryTests : IDisposable
    {
        private const string Number = "2023101234567";
        /// <summary>
        /// Every fee query gets this body: a year-3 annual fee of 900 paid, a year-4 annual fee of
        /// 1200 due 2026-03-01, an empty late-fee list, and one receipt.
        /// </summary>
        private const string FeeBody = "{\"code\":200,\"data\":{"
            + "\"yijiaofei\":[{\"feiyongzl\":\"发明专利第3年年费\",\"jine\":\"900\",\"jiaofeirq\":\"2025-01-10\"}],"
            + "\"yingjiaofei\":[{\"feiyongzl\":\"发明专利第4年年费\",\"jine\":\"1200\",\"jiaofeijzr\":\"2026-03-01\"}],"
            + "\"zhinajin\":[],"
            + "\"shoujufawen\":{\"shoujufawenList\":[{\"shoujuh\":\"R001\",\"feiyongzl\":\"发明专利第3年年费\",\"jine\":\"900\",\"jiaofeirq\":\"2025-01-10\"}]}}}";

        private readonly string folder = Path.Combine(Path.GetTempPath(), "entry-tests-" + Guid.NewGuid().ToString("N"));

        public EntryTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        private static IStepContext Host(string actionId, Func<string, IDictionary<string, object>, IDictionary<string, object>> runSp)
        {
            // Only the action id and runSp carry behavior. The other delegates return null or do
            // nothing, and the last one returns its fallback.
            return new IStepContext(new object[]
            {
                new object(), actionId, null,
                (Func<string, object>)(key => null), (Action<string, object>)((key, value) => { }),
                runSp, (Action<string, object, int>)((key, value, seconds) => { }),
                (Func<string, object>)(key => null), (Func<string, object, object>)((key, fallback) => fallback)
            });
        }

        private static string Between(string text, string before)
        {
            // Returns the text after the first occurrence of the marker, up to the next single
            // quote; for example, "const queryKind = 'fee';" gives "fee". It throws
            // IndexOutOfRangeException if the marker is missing.
            return text.Split(new[] { before }, StringSplitOptions.None)[1].Split('\'')[0];
        }

        // The host's browser sub-programs: the connection probe and the target locate answer as a
        // ready list page; the query script is answered by the kind and number built into it.
        private static IStepContext Browser(List<string> queries, string searchBody)
        {
            return Host(Guid.NewGuid().ToString(), (name, args) =>
            {
                string script = (string)args["script"];
                if (name == "查询官网费用(浏览器会话)")
                {
                    string kind = Between(script, "const queryKind = '");
                    // The lock guards the shared list, since the run calls this delegate from its
                    // background work.
                    lock (queries) queries.Add(kind + "|" + Between(script, "const applicationNumber = '"));
                    // Fee queries get FeeBody; every other kind, such as the search, gets the
                    // test's own body.
                    string body = kind == "fee" ? FeeBody : searchBody;
                    return new Dictionary<string, object> { { "response", "{\"state\":\"response_received\",\"requestSent\":true,\"httpStatus\":200,\"serviceCode\":200,\"body\":" + body + "}" } };
                }
                // The connection probe is recognized by a marker inside its script.
                if (script.Contains("browser_connection_ready"))
                    return new Dictionary<string, object> { { "response", "{\"state\":\"browser_connection_ready\",\"requestSent\":false}" } };
                // Every other script is treated as locating the target and lands on a list page in
                // the "工作" environment, the same environment as the single account Ledger seeds.
                return new Dictionary<string, object>
                {
                    { "response", "{\"state\":\"target_selected\",\"tabId\":\"7\",\"windowId\":\"3\",\"cookieStoreId\":\"0\",\"pageKind\":\"list\",\"requestSent\":false}" },
                    { "environment", "工作" }
                };
            });
        }

        private ProgramCore.PatentStore Ledger(string title)
        {
            new ProgramCore.OfficialQueryStateStore(folder).Update(s =>
            {
                s.Accounts = new List<ProgramCore.OfficialAccountProfile> { new ProgramCore.OfficialAccountProfile { Environment = "工作" } };
                // A zero request gap and zero retries keep the run from waiting or repeating
                // requests.
                s.Settings.RequestGapSeconds = 0;
                s.Settings.MaxServerRetries = 0;
            }, false, false);
            var store = new ProgramCore.PatentStore(folder);
            // Basic info is fresh, so only the title decides whether the search stage runs.
            store.Update(ledger => ledger.Patents.Add(new ProgramCore.PatentRecord
            {
                ApplicationNumber = Number, Title = title, Inventors = "某人", PartyInfoVersion = 1,
                InventorsCheckedAtUtc = DateTime.UtcNow, BasicInfoVerifiedAtUtc = DateTime.UtcNow,
                GrantDate = new DateTime(2024, 5, 1)
            }));
            return store;
        }

        private static ProgramCore.ActionEntry.AutomaticRunCallbacks Callbacks(ProgramCore.PatentStore store, IStepContext context)
        {
            // Each test passes "--scan" as the run's input.
            return new ProgramCore.ActionEntry.AutomaticRunCallbacks
            {
                owner = new ProgramCore.ActionEntry.AutomaticRunState { store = store, input = "--scan", context = context },
                panelTasks = new List<Task<string>>()
            };
        }

        [Fact]
        public async Task AutomaticQueryOfOnePatentPutsTheHostsFeesInTheLedger()
        {
            var store = Ledger("一种装置");
            var queries = new List<string>();
            var callbacks = Callbacks(store, Browser(queries, "{\"code\":200,\"data\":{\"records\":[]}}"));

            Assert.Equal("", callbacks.PrepareCoordinator());
            // A fresh folder has no interrupted run to resume.
            Assert.False(callbacks.HasPendingResume());
            var progress = await callbacks.RunInBackground();

            Assert.Equal("completed", progress.Status);
            // The title is filled in, so only the fee query is sent.
            Assert.Equal(new[] { "fee|" + Number }, queries);
            var patent = store.Load().Patents.Single();
            Assert.NotNull(patent.LastVerifiedAtUtc);
            // The host's year-4 payable of 1200 is stored as an office fee.
            Assert.Contains(patent.Fees, f => f.Source == "cnipa" && f.Kind == "payable" && f.YearNo == 4 && f.Amount == 1200M);
            Assert.Contains(patent.Fees, f => f.Source == "cnipa" && f.Kind == "paid" && f.YearNo == 3);
        }

        [Fact]
        public async Task QueryAuthorizationThatEndsOffTheListStillQueries()
        {
            var store = Ledger("一种装置");
            var modes = new List<string>();
            bool authorized = false;
            // Reused only for the query and the probe, so they answer as in Browser.
            var fees = Browser(new List<string>(), "");
            // A detail page needs the site's authorization, which navigates to its own bridge page.
            var context = Host(Guid.NewGuid().ToString(), (name, args) =>
            {
                string script = (string)args["script"];
                // Sub-programs that are not part of the locate step are passed to the ordinary
                // fake.
                if (name == "查询官网费用(浏览器会话)" || script.Contains("browser_connection_ready")) return fees.RunSp(name, args);
                // Scripts outside the background world are answered as a ready business page.
                if ((string)args["world"] != "background")
                    return new Dictionary<string, object> { { "response", "{\"state\":\"business_candidate_ready\",\"pageKind\":\"business\",\"requestSent\":false}" } };
                string mode = Between(script, "const mode = '");
                lock (modes) modes.Add(mode);
                // After authorizing, every later locate reports "official_other" instead of the
                // detail page.
                if (mode == "query_authorize") authorized = true;
                string state = mode == "query_authorize" ? "target_page_loading" : "target_selected";
                return new Dictionary<string, object>
                {
                    { "response", "{\"state\":\"" + state + "\",\"tabId\":\"7\",\"windowId\":\"3\",\"cookieStoreId\":\"0\",\"pageKind\":\"" + (authorized ? "official_other" : "detail") + "\",\"requestSent\":false}" },
                    { "environment", "工作" }
                };
            });
            var callbacks = Callbacks(store, context);

            Assert.Equal("", callbacks.PrepareCoordinator());
            var progress = await callbacks.RunInBackground();

            Assert.Equal("completed", progress.Status);
            // The first locate finds a detail page, which triggers authorization. The second
            // locate lands off the list, and the fee query still follows.
            Assert.Equal(new[] { "locate", "query_authorize", "locate" }, modes);
            Assert.Contains(store.Load().Patents.Single().Fees, f => f.Source == "cnipa" && f.YearNo == 4);
        }

        [Fact]
        public async Task FailedBasicInfoSearchMarksThePatentsBasicInfoFailed()
        {
            // An empty title makes the search stage run before the fee query.
            var store = Ledger("");
            var queries = new List<string>();
            var callbacks = Callbacks(store, Browser(queries, "{\"code\":200,\"data\":{\"records\":[]}}"));

            Assert.Equal("", callbacks.PrepareCoordinator());
            await callbacks.RunInBackground();

            // The search runs before the fee query, and the fee query is still sent after the
            // search fails.
            Assert.Equal(new[] { "search|" + Number, "fee|" + Number }, queries);
            var patent = store.Load().Patents.Single();
            // The search returned no records, so the match is not unique and basic info is marked
            // failed.
            Assert.Equal("failed", patent.BasicInfoStatus);
            Assert.Equal("官网搜索未唯一匹配申请号，资料待核实", patent.BasicInfoError);
        }

        private static string SearchPage(int total, int pages, params string[] numbers)
        {
            // Record entries carry only the number field.
            string records = "[" + string.Join(",", numbers.Select(n => "{\"zhuanlisqh\":\"" + n + "\"}")) + "]";
            return "{\"state\":\"response_received\",\"httpStatus\":200,\"serviceCode\":200,\"body\":{\"code\":200,\"data\":{\"total\":"
                + total + ",\"pages\":" + pages + ",\"records\":" + records + "}}}";
        }

        [Fact]
        public void ApplicantPageIsTakenOnlyWhenItsCountMatchesTheTotal()
        {
            // Page 2 of a 52-result, two-page search holds the remaining 2 numbers, and the number
            // ending in "X" is accepted.
            var page = ProgramCore.ApplicantSearchPage.Parse(SearchPage(52, 2, "2023101234567", "202320123456X"), 2);

            Assert.Equal(new[] { "2023101234567", "202320123456X" }, page.Numbers);
            Assert.Equal(2, page.Page);
            Assert.Equal(2, page.Pages);
            Assert.Equal(52, page.Total);

            // Page 1 of 52 must hold 50 numbers, not 2.
            var short1 = Assert.Throws<InvalidDataException>(() => ProgramCore.ApplicantSearchPage.Parse(SearchPage(52, 2, "2023101234567", "202320123456X"), 1));
            // The message asks for this page to be retried.
            Assert.Equal("本页条数与官网总数不符，请重试本页。", short1.Message);
        }

        [Fact]
        public void DataFolderIsRefusedForAnActionIdThatIsNotAGuid()
        {
            // The method is private and static, so it is reached through reflection.
            var resolve = typeof(ProgramCore.ActionEntry).GetMethod("ResolveDataDirectory", BindingFlags.NonPublic | BindingFlags.Static);

            // Guid.Empty parses as a GUID but is refused all the same.
            foreach (string id in new[] { "not-a-guid", Guid.Empty.ToString() })
            {
                // Invoke wraps whatever the method throws in TargetInvocationException, so the
                // real exception is checked through InnerException.
                var refused = Assert.Throws<TargetInvocationException>(() => resolve.Invoke(null, new object[] { Host(id, (name, args) => null) }));
                Assert.IsType<InvalidOperationException>(refused.InnerException);
            }
        }
    }
}
