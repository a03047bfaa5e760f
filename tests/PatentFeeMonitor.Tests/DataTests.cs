/*
 * Exercises the ledger store, CSV import and export, risk grading, reminder claims, official fee
 * and basic-info reply handling, the JSON scanner and encrypted backups. xUnit builds a new
 * instance of the class for each test, so every test gets its own temporary folder and empty
 * PatentStore, and Dispose deletes that folder afterwards. The helpers AddPatent and Document seed
 * one invention patent under Number through store.Update, the same mutation path the tests check.
 * Results are read back through Load or a fresh PatentStore over the same folder, so the
 * assertions see what was persisted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PatentRuntime;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentFeeMonitor.Tests
{
    public class DataTests : IDisposable
    {
        private const string Number = "2020101234567";
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so repeated or parallel runs never
        /// share a folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "data-tests-" + Guid.NewGuid().ToString("N"));
        private readonly PatentStore store;

        /// <summary>
        /// The folder exists before the store is built over it, and each test starts with an empty
        /// ledger there.
        /// </summary>
        public DataTests() { Directory.CreateDirectory(folder); store = new PatentStore(folder); }

        /// <summary>
        /// Only IOException is swallowed, such as a file still held open, so a failed cleanup does
        /// not fail a passing test; other exceptions still propagate.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        /// <summary>
        /// Invariant culture keeps the reply JSON independent of the machine's settings; for
        /// example, 1 June 2024 becomes "2024-06-01".
        /// </summary>
        private static string D(DateTime date) { return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        private void AddPatent(DateTime applicationDate)
        {
            // Seeds the single invention patent that the fee, basic-info and backup tests build
            // on.
            store.Update(l => l.Patents.Add(new PatentRecord { ApplicationNumber = Number, PatentType = "发明", ApplicationDate = applicationDate }));
        }

        [Fact]
        public void StoreAddsEditsAndDeletesThroughUpdate()
        {
            store.Update(l => { l.Patents.Add(new PatentRecord { ApplicationNumber = "CN 202010123456.7", Title = "旧名称" }); l.Patents.Add(new PatentRecord { ApplicationNumber = "2021201234568" }); });
            // Values the editor saw before editing; ApplyManualEdits compares them with the record
            // before writing.
            var baseline = new Dictionary<string, string> { { "Title", "旧名称" }, { "Owner", "" } };
            store.Update(l => PatentMetadata.ApplyManualEdits(l.Patents.Single(p => PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == Number), "202010123456.7", Number, baseline, new Dictionary<string, string> { { "Title", "新名称" }, { "Owner", "甲公司" } }));
            store.Update(l => l.Patents.RemoveAll(p => PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == "2021201234568"));

            var ledger = new PatentStore(folder).Load();
            var record = Assert.Single(ledger.Patents);
            // No PatentType was ever set on this record, so "发明" here is derived from the stored
            // number alone.
            Assert.Equal(("新名称", "甲公司", "发明"), (record.Title, record.Owner, PatentMetadata.TypeFromNumber(record.ApplicationNumber)));
            Assert.Contains(record.FieldSources, s => s.Field == "Title" && s.Source == "manual");
            // A stale editor (baseline no longer matches) changes nothing.
            Assert.Throws<InvalidOperationException>(() => store.Update(l => PatentMetadata.ApplyManualEdits(l.Patents[0], Number, Number, baseline, new Dictionary<string, string> { { "Title", "第三个" }, { "Owner", "甲公司" } })));
            // A load after the thrown Update still shows the first edit, so a failing delegate
            // leaves the stored ledger as it was.
            Assert.Equal("新名称", store.Load().Patents[0].Title);
        }

        [Fact]
        public void CsvImportMergesExportsAndRefusesMalformedRows()
        {
            string input = Path.Combine(folder, "in.csv"), output = Path.Combine(folder, "out.csv");
            // The first row quotes a title that contains a comma. The second uses a "ZL" prefix
            // and leaves every fee column blank. UTF8Encoding(true) writes a byte order mark,
            // which Import has to get past.
            File.WriteAllText(input, "申请号,专利名称,申请日,下一年费年度,下次缴费截止日,应缴金额\n" + Number + ",\"名称,带逗号\",2020-06-01,5,2024-06-01,1200\nZL2021201234568,实用新型甲,2021-03-02,,,\n", new UTF8Encoding(true));
            var imported = PatentCsv.Import(input);
            // All imported records are merged within one Update, so they are saved together.
            store.Update(l => { foreach (var record in imported) PatentStore.MergeImported(l, record); });
            PatentCsv.Export(output, store.Load().Patents);

            var again = PatentCsv.Import(output);
            // Both numbers come back exactly as written, "ZL" prefix included, after import,
            // merge, export and a second import.
            Assert.Equal(new[] { Number, "ZL2021201234568" }, again.Select(p => p.ApplicationNumber));
            Assert.Equal("名称,带逗号", again[0].Title);
            var fee = Assert.Single(again[0].Fees);
            // The three fee columns collapse into one fee: year 5, due 2024-06-01, amount 1200,
            // with AmountKnown true.
            Assert.Equal((5, new DateTime(2024, 6, 1), 1200m, true), (fee.YearNo, fee.DueDate.Value, fee.Amount, fee.AmountKnown.Value));
            // Blank fee columns give no fee at all, rather than a fee with empty values.
            Assert.Empty(again[1].Fees);

            // This row's due date, 2019-01-01, falls before its application date, 2020-06-01.
            File.WriteAllText(input, "申请号,申请日,下一年费年度,下次缴费截止日\n" + Number + ",2020-06-01,5,2019-01-01\n");
            var refused = Assert.Throws<InvalidDataException>(() => PatentCsv.Import(input));
            // The message counts the header as row 1, so the first data row is reported as "第 2
            // 行".
            Assert.Contains("第 2 行", refused.Message);
        }

        [Fact]
        public void RiskGradesPaidDueAndOverdueYears()
        {
            var today = DateTime.Today;
            // An invention patent filed four years and ten days ago, with one manual year-5 annual
            // fee of 1500 due dueInDays from today; a negative value puts the due date in the
            // past.
            PatentRecord Patent(int dueInDays) => new PatentRecord { ApplicationNumber = Number, PatentType = "发明", ApplicationDate = today.AddYears(-4).AddDays(-10), Fees = { new FeeRecord { Kind = "payable", Source = "manual", FeeType = "年费", YearNo = 5, DueDate = today.AddDays(dueInDays), Amount = 1500m } } };

            var due = PatentRiskCalculator.Evaluate(Patent(20), today, null);
            // Twenty days before the due date grades "urgent" and carries the year, days remaining
            // and amount of the manual fee.
            Assert.Equal(("urgent", "manual_payable", 5, 20, 1500m), (due.Level, due.Basis, due.YearNo, due.DaysRemaining.Value, due.Amount.Value));
            // Three days past the due date grades "overdue", with DaysRemaining at -3.
            Assert.Equal(("overdue", -3), (PatentRiskCalculator.Evaluate(Patent(-3), today, null).Level, PatentRiskCalculator.Evaluate(Patent(-3), today, null).DaysRemaining.Value));

            // An official payable seen before the last complete verification, for a year the
            // office lists as paid, no longer bills.
            var paid = Patent(-10);
            // The fee becomes an office observation made two hours ago.
            paid.Fees[0].Source = "cnipa"; paid.Fees[0].ObservedAtUtc = DateTime.UtcNow.AddHours(-2);
            // Verification one hour ago postdates that observation, which is what allows the paid
            // year to outweigh the fee.
            paid.LastVerifiedAtUtc = DateTime.UtcNow.AddHours(-1);
            paid.OfficialAnnualYears.Add(new CnipaYearAssessment { YearNo = 5, Status = "official_paid", PaidAmount = 1500m });
            var settled = PatentRiskCalculator.Evaluate(paid, today, null);
            // The fee is ten days past due, yet the level is "none" and the payment status reads
            // official_paid for year 5.
            Assert.Equal(("none", "official_paid", 5), (settled.Level, settled.PaymentStatus, settled.YearNo));
            // CreateReminder returns null for the same record, so a settled year raises no
            // reminder.
            Assert.Null(ProgramCore.PatentStore.CreateReminder(paid, today, null));
        }

        [Fact]
        public void ReminderClaimsAreTakenReleasedAndConfirmed()
        {
            var today = DateTime.Today;
            // The only fee is a manual payable due in five days.
            store.Update(l => l.Patents.Add(new PatentRecord { ApplicationNumber = Number, Fees = { new FeeRecord { Kind = "payable", Source = "manual", FeeType = "年费", YearNo = 3, DueDate = today.AddDays(5), Amount = 900m } } }));

            var alert = Assert.Single(store.TakeDueAlerts(today));
            // Five days out grades "critical", compared with "urgent" at twenty days in the risk
            // test.
            Assert.Equal(("critical", 5), (alert.Level, alert.DaysRemaining));
            // The first take claimed the alert, so a second take on the same day returns nothing.
            Assert.Empty(store.TakeDueAlerts(today));
            store.ReleaseAlertClaim(alert.ApplicationNumber, alert.Key);
            // After the release, the same alert can be taken again.
            var retaken = Assert.Single(store.TakeDueAlerts(today));
            store.ConfirmAlertClaims(new[] { retaken });
            // Confirmed claims stay taken, so nothing is offered again.
            Assert.Empty(store.TakeDueAlerts(today));
            // Confirmation leaves exactly one history entry, stamped with its delivery time.
            Assert.NotNull(store.Load().Patents[0].AlertHistory.Single().DeliveredAtUtc);
        }

        /// <summary>
        /// Builds a one-element envelope array. Its body holds a paid year-3 fee of 900 and an
        /// application fee; a year-4 fee with amount "1200.00" as a string, due yearFourDue, in
        /// state payableState; optionally a late-fee row of 60 running from the day after that due
        /// date to a month later; and a receipt notice for year 3.
        /// </summary>
        private static string FeeReply(DateTime yearFourDue, bool withPenaltySection, string payableState)
        {
            string data = "\"yijiaofei\":[{\"feiyongzl\":\"发明专利第3年年费\",\"jine\":900,\"jiaofeirq\":\"2023-04-01\"},{\"feiyongzl\":\"发明专利申请费\",\"jine\":900,\"jiaofeirq\":\"2020-06-01\"}]," +
                "\"yingjiaofei\":[{\"feiyongzl\":\"发明专利第4年年费\",\"jine\":\"1200.00\",\"jiaofeijzr\":\"" + D(yearFourDue) + "\",\"feiyongzt\":\"" + payableState + "\"}]," +
                (withPenaltySection ? "\"zhinajin\":[{\"feiyongzl\":\"发明专利第4年年费滞纳金\",\"qishirq\":\"" + D(yearFourDue.AddDays(1)) + "\",\"zhongzhirq\":\"" + D(yearFourDue.AddMonths(1)) + "\",\"nianfeije\":1200,\"zhinajinje\":60}]," : "") +
                "\"shoujufawen\":{\"isShow\":true,\"shoujufawenList\":[{\"shoujuh\":\"A123456789\",\"feiyongzl\":\"发明专利第3年年费\",\"jine\":900,\"fawenrq\":\"2023-04-10\"}]}";
            return "[{\"state\":\"response_received\",\"httpStatus\":200,\"serviceCode\":200,\"phase\":\"http\",\"authPresent\":true,\"authRefreshed\":false,\"responseType\":\"json\",\"retryAfterSeconds\":null," +
                "\"body\":{\"code\":200,\"data\":{" + data + "}}}]";
        }

        [Fact]
        public void FeeReplyIsMappedAndAppliedCompleteThenPartial()
        {
            var today = DateTime.Today;
            // Filing three years less twenty days ago puts the next anniversary twenty days from
            // now, the same day as the year-4 due date in the reply.
            AddPatent(today.AddYears(-3).AddDays(20));
            var client = new CnipaClient();
            var query = client.ParseBrowserEnvelope(Number, FeeReply(today.AddDays(20), true, "未缴费"), CancellationToken.None);
            // The late-fee section is included, so all four sections are present.
            Assert.True(query.Success && query.HasAllFourSections);
            var complete = OfficialFeeSync.Apply(store, query);
            Assert.True(complete.Applied && complete.Mapping.Complete);
            Assert.Empty(complete.Mapping.Issues);

            var patent = store.Load().Patents[0];
            // The year-3 fee and the application fee both map to "paid", and the year-4 fee maps
            // to "payable".
            Assert.Equal(new[] { "paid", "paid", "payable" }, patent.Fees.Select(f => f.Kind).OrderBy(k => k));
            Assert.Equal(("official_paid", 900m), (patent.OfficialAnnualYears.Single().Status, patent.OfficialAnnualYears.Single().PaidAmount));
            // The late-fee row becomes a penalty tier for year 4 with an amount of 60.
            Assert.Equal((4, 60m), (patent.OfficialPenaltyTiers.Single().YearNo, patent.OfficialPenaltyTiers.Single().PenaltyAmount));
            Assert.Equal("A123456789", patent.OfficialReceiptNotices.Single().ReceiptNumber);
            // Five evidence entries, matching the five rows across the four sections.
            Assert.Equal(5, patent.OfficialFeeEvidence.Count);
            // The verification time is the query's own timestamp, not the time Apply ran.
            Assert.Equal(query.QueriedAtUtc, patent.LastVerifiedAtUtc);
            var risk = PatentRiskCalculator.Evaluate(patent, today, null);
            // Risk now rests on the office's year-4 payable of 1200, which was given as the string
            // "1200.00".
            Assert.Equal(("official_payable", 4, 1200m), (risk.Basis, risk.YearNo, risk.Amount.Value));

            // Without the late-fee section the reply may only fill gaps: the same payable now
            // short of money is flagged, nothing is replaced and the error is kept.
            var partialQuery = client.ParseBrowserEnvelope(Number, FeeReply(today.AddDays(20), false, "费不足"), CancellationToken.None);
            // Same payable, now in state "费不足", and no late-fee section.
            var partial = OfficialFeeSync.Apply(store, partialQuery);
            Assert.True(partial.Applied);
            Assert.False(partial.Mapping.Complete);
            patent = store.Load().Patents[0];
            // The error is recorded, but LastVerifiedAtUtc keeps the first query's time because a
            // partial reply does not count as verification.
            Assert.Equal(("partial_response", query.QueriedAtUtc), (patent.LastQueryError, patent.LastVerifiedAtUtc));
            // The short-of-money state marks the existing payable instead of replacing it.
            Assert.True(patent.Fees.Single(f => f.Kind == "payable").OfficialInsufficient);
            // The penalty tier from the complete reply survives, because the partial reply had no
            // section to replace it.
            Assert.Single(patent.OfficialPenaltyTiers);
            // Once the payable is flagged as insufficient, risk no longer states an amount.
            Assert.Null(PatentRiskCalculator.Evaluate(patent, today, null).Amount);
        }

        [Fact]
        public void FeeReplyFailuresMapToTheirKinds()
        {
            var client = new CnipaClient();
            var expired = client.ParseBrowserEnvelope(Number, "[{\"state\":\"http_error\",\"httpStatus\":401,\"retryAfterSeconds\":30}]", CancellationToken.None);
            // A transport-level 401 maps to AuthenticationExpired and keeps the retry delay of 30
            // seconds.
            Assert.Equal((CnipaQueryFailureKind.AuthenticationExpired, 401, 30), (expired.FailureKind, expired.HttpStatusCode.Value, expired.RetryAfterSeconds.Value));
            var rejected = client.ParseBrowserEnvelope(Number, "[{\"state\":\"response_received\",\"httpStatus\":200,\"body\":{\"code\":429,\"data\":null}}]", CancellationToken.None);
            // HTTP 200 with body code 429 is still RateLimited, and the code is reported as
            // ServiceCode.
            Assert.Equal((CnipaQueryFailureKind.RateLimited, 429), (rejected.FailureKind, rejected.ServiceCode.Value));
            // An already-cancelled token gives Cancelled even though the reply text is null.
            Assert.Equal(CnipaQueryFailureKind.Cancelled, client.ParseBrowserEnvelope(Number, null, new CancellationToken(true)).FailureKind);
            Assert.Equal(CnipaQueryFailureKind.InvalidApplicationNumber, client.ParseBrowserEnvelope("12", "[{\"state\":\"invalid_application_number\"}]", CancellationToken.None).FailureKind);
            // The direct query refuses bad input before any network use.
            Assert.Equal(CnipaQueryFailureKind.MissingAuthentication, client.Query(Number, "Bearer ", "1", null, CancellationToken.None).FailureKind);
            Assert.Equal(CnipaQueryFailureKind.InvalidApplicationNumber, client.Query("abc", "token", "1", null, CancellationToken.None).FailureKind);
            // A reply with no readable section cannot be committed.
            var empty = client.ParseBrowserEnvelope(Number, "{\"state\":\"response_received\",\"httpStatus\":200,\"body\":{\"code\":200,\"data\":{}}}", CancellationToken.None);
            // This reply is a bare object rather than an array, and its data is empty, so Map will
            // not allow a commit.
            Assert.False(CnipaFeeMapper.Map(empty).CanCommit);
        }

        [Fact]
        public void BasicInfoIsParsedAndApplied()
        {
            AddPatent(new DateTime(2020, 6, 1));
            const string data = "{\"zhuluxmxx\":{\"isShow\":true,\"zhuluxmxx\":{\"zhuanlisqh\":\"" + Number + "\",\"zhuanlimc\":\"一种\\\"测试\\\"装置\",\"shenqingr\":\"2020-06-01\",\"falvzt\":\"专利权维持\"}}," +
                "\"shenqingren\":{\"isShow\":true,\"shenqingrenList\":[{\"shenqingrxm\":\"乙公司\"}]}," +
                "\"famingren\":{\"isShow\":true,\"famingrenList\":[{\"famingrxm\":\"张三\"},{\"famingrxm\":\"李四\"}]}," +
                "\"dailijg\":{\"isShow\":false,\"dailijgList\":[{\"dailijgdm\":\"11001\",\"diyidlrxm\":\"王五\"}]}," +
                "\"zhuluxmbg\":{\"isShow\":true,\"zhuluxmbgList\":[{\"zhulubgq\":\"甲公司\",\"zhulubgh\":\"乙公司\",\"zhulubgsx\":\"申请人变更\",\"zhulubgsxr\":\"20210301\"}]}}";
            // Wraps a data body in the same one-element envelope array that FeeReply uses.
            string Envelope(string body) => "[{\"state\":\"response_received\",\"httpStatus\":200,\"body\":{\"code\":200,\"data\":" + body + "}}]";

            var result = CnipaBasicInfo.Parse(Number, Envelope(data), false);
            Assert.True(result.Success);
            // The escaped quotes in the title are decoded, Owner is taken from the list holding
            // 乙公司, Applicant is the 甲公司 found only in the change entry, and the two inventors are
            // joined with a full-width "；".
            Assert.Equal(("一种\"测试\"装置", "乙公司", "甲公司", "张三；李四"), (result.Fields["Title"], result.Fields["Owner"], result.Fields["Applicant"], result.Fields["Inventors"]));
            // The block whose isShow is false is skipped, so no Agency field appears.
            Assert.False(result.Fields.ContainsKey("Agency"));
            CnipaBasicInfo.Apply(store, result, true);
            var record = store.Load().Patents[0];
            // Applying stores the title and applicant and sets the status to "partial".
            Assert.Equal(("一种\"测试\"装置", "甲公司", "partial"), (record.Title, record.Applicant, record.BasicInfoStatus));

            // Only the number inside the reply changes, and that mismatch alone makes Parse fail.
            var other = CnipaBasicInfo.Parse(Number, Envelope(data.Replace(Number, "2020101234568")), false);
            Assert.False(other.Success);
            Assert.Contains("不匹配", other.Error);
        }

        [Fact]
        public void JsonScannerReadsSpansAndRefusesMalformedText()
        {
            // In order: empty text, an unclosed object, a trailing comma, a missing comma, a bad
            // escape, a truncated literal, a leading zero, trailing text, a raw control character,
            // an unquoted key, and 301 unclosed brackets.
            foreach (var bad in new[] { "", "{", "{\"a\":1,}", "[1 2]", "\"bad\\q\"", "tru", "01", "{\"a\":1} x", "\"a\u0001\"", "{a:1}", "[" + new string('[', 300) })
                Assert.Throws<FormatException>(() => new CnipaClient.JsonScanner(bad).ParseDocument());
            Assert.Throws<FormatException>(() => CnipaFeeMapper.DecodeString("\"\\u00\""));

            // The key "k" appears twice: first as 1, then as an array.
            var scanner = new CnipaClient.JsonScanner(" {\"k\":1, \"s\":\"a\\u0041\\n\", \"k\":[true, null, {\"x\":-1.5e3}]} ");
            var root = scanner.ParseDocument();
            // The lookup finds the later "k", the array.
            Assert.True(scanner.TryGetMember(root, "k", out var list));
            // Items come back as raw text spans, so the nested object keeps its exponent as
            // written.
            Assert.Equal(new[] { "true", "null", "{\"x\":-1.5e3}" }, scanner.GetArrayItems(list));
            Assert.True(scanner.TryGetMember(root, "s", out var text));
            Assert.Equal("aA\n", CnipaFeeMapper.DecodeString(scanner.Slice(text)));
            // Looking up a member on an array, rather than an object, returns false.
            Assert.False(scanner.TryGetMember(list, "k", out _));

            // A truncated envelope gives this fixed message, which says existing data is kept.
            Assert.Equal("官网基本资料结构变化，已有资料保留", CnipaBasicInfo.Parse(Number, "[{\"state\":\"response_received\",", false).Error);
            Assert.Equal(CnipaQueryFailureKind.InvalidResponse, new CnipaClient().ParseBrowserEnvelope(Number, "[{\"state\":", CancellationToken.None).FailureKind);
        }

        private PatentBackupDocument Document()
        {
            AddPatent(new DateTime(2020, 6, 1));
            // Wraps the seeded ledger with an empty query state and the current time.
            return new PatentBackupDocument { CreatedUtc = DateTime.UtcNow, Ledger = store.Load(), Query = new OfficialQueryState() };
        }

        [Fact]
        public void BackupIsEncryptedAndOnlyTheRightPasswordOpensIt()
        {
            var document = Document();
            var bytes = PatentBackup.Encrypt(document, "correct horse battery");
            Assert.False(PatentBackup.IsPlaintext(bytes));
            Assert.Equal(Number, PatentBackup.ReadBackup(bytes, "correct horse battery").Ledger.Patents.Single().ApplicationNumber);
            // A wrong password surfaces as InvalidDataException, the same type used for damaged
            // data.
            Assert.Throws<InvalidDataException>(() => PatentBackup.ReadBackup(bytes, "wrong horse battery"));
            // A password that is too short is refused before anything is encrypted.
            Assert.Throws<InvalidDataException>(() => PatentBackup.Encrypt(document, "short"));
        }

        [Fact]
        public async Task CloudBackupUploadsListsAndDownloadsThroughDelegates()
        {
            var cloud = new Dictionary<string, string>();
            // The cloud is a dictionary behind two delegates: a get that returns null for missing
            // keys and a put that overwrites.
            var backup = new PatentBackupCloud(key => Task.FromResult(cloud.TryGetValue(key, out var value) ? value : null), (key, value) => { cloud[key] = value; return Task.CompletedTask; });
            var document = Document();
            var first = PatentBackup.Encrypt(document, "correct horse battery");
            var second = PatentBackup.Encrypt(document, "correct horse battery");

            Assert.Empty((await backup.ListAsync()).Backups);
            await backup.UploadAsync(first, CancellationToken.None);
            await backup.UploadAsync(second, CancellationToken.None);
            var index = await backup.ListAsync();
            // Both uploads are listed separately, even though they hold the same document and
            // password.
            Assert.Equal(2, index.Backups.Count);
            // The index lists the newest upload first.
            Assert.Equal(second, await backup.DownloadAsync(index.Backups[0], CancellationToken.None));
            Assert.Equal(first, await backup.DownloadAsync(index.Backups[1], CancellationToken.None));

            // A damaged chunk is refused rather than restored.
            cloud["stan.patentfee.backup.v1." + index.Backups[0].Id + ".0"] = Convert.ToBase64String(new byte[second.Length]);
            // The newest backup's first chunk was replaced with zero bytes of the backup's full
            // length, and the download throws instead of returning them.
            await Assert.ThrowsAsync<InvalidDataException>(() => backup.DownloadAsync(index.Backups[0], CancellationToken.None));
        }
    }
}
