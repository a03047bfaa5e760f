/*
 * Parses the patent office's JSON envelopes into a basic-info result and writes it into the
 * matching ledger record. Fee query results are mapped the same way, then merged into that
 * record's fees, annual assessments, receipt notices, penalty tiers and raw evidence. Parse only
 * reads the envelope, so its result has no effect until Apply is called with it. Both Apply
 * methods find the record by normalized application number and make every change inside one
 * PatentStore.Update callback. A complete fee mapping supersedes earlier official data, while a
 * partial one only fills gaps and marks affected years.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class CnipaBasicInfo {
            /// <summary>
            /// Returns a result whose Success stays false on every early exit, and Error is set
            /// only for some of them. In search mode the data must hold a records list, and exactly
            /// one record must carry the same normalized number. Otherwise it reads the detail,
            /// applicant, inventor and agency blocks, and an optional trace back to the initial
            /// applicant.
            /// </summary>
            public static CnipaBasicInfoResult Parse(string number, string envelope, bool search, bool traceChanges = true) {
                var result = new CnipaBasicInfoResult { Number = PatentStore.NormalizeApplicationNumber(number) };
                // Blank envelopes and envelopes longer than 4194304 characters are rejected before
                // any scanning.
                if (string.IsNullOrWhiteSpace(envelope) || envelope.Length > 4194304) return result;
                try {
                    var outer = new CnipaClient.JsonScanner(envelope);
                    var first = outer.ParseDocument();
                    // An envelope wrapped in an array is accepted only when the array has exactly
                    // one item, which is then parsed as the real envelope.
                    if (first.Kind == '[') {
                        var items = outer.GetArrayItems(first);
                        if (items.Count != 1) return result;
                        outer = new CnipaClient.JsonScanner(items[0]);
                        first = outer.ParseDocument();
                    }
                    // The outer state must be response_received with httpStatus 200, and the body
                    // must also carry code 200 before data is read.
                    if (Text(outer, first, "state") != "response_received" || !NumberEquals(outer, first, "httpStatus", 200)) return result;
                    CnipaClient.JsonSpan body, data;
                    if (!Member(outer, first, "body", out body) || !NumberEquals(outer, body, "code", 200) || !Member(outer, body, "data", out data)) return result;
                    if (search) {
                        CnipaClient.JsonSpan records;
                        if (!Member(outer, data, "records", out records) || records.Kind != '[') return result;
                        var matches = new List<string>();
                        foreach (var item in outer.GetArrayItems(records)) {
                            var candidate = new CnipaClient.JsonScanner(item);
                            // Each record is scanned on its own, and its number is normalized the
                            // same way as result.Number before the comparison.
                            if (PatentStore.NormalizeApplicationNumber(Text(candidate, candidate.ParseDocument(), "zhuanlisqh")) == result.Number) matches.Add(item);
                        }
                        // Zero matches and several matches both fail, so details are never taken
                        // from an ambiguous search row.
                        if (matches.Count != 1) { result.Error = "官网搜索未唯一匹配申请号，资料待核实"; return result; }
                        var scanner = new CnipaClient.JsonScanner(matches[0]); var row = scanner.ParseDocument();
                        Add(result, "Title", Text(scanner, row, "zhuanlimc"));
                        Add(result, "ApplicationDate", Text(scanner, row, "shenqingr"));
                        Add(result, "GrantPublicationNumber", Text(scanner, row, "shouquanggh"));
                        // GrantDate is added only when the grant publication number has an
                        // optional CN, digits, one of B, C, U, Y or S and at most one trailing
                        // digit, and the date parses exactly as yyyy-MM-dd. For example,
                        // CN1234567B with 2020-05-01 yields 2020-05-01, while an application-style
                        // number adds nothing.
                        if (Regex.IsMatch(Text(scanner, row, "shouquanggh"), @"^(CN)?\d+[BCUYS]\d?$", RegexOptions.IgnoreCase) && DateTime.TryParseExact(Text(scanner, row, "gongkaiggr"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var grantDate)) Add(result, "GrantDate", grantDate.ToString("yyyy-MM-dd"));
                        // Set even when no grant date was added, so Apply still stamps the check
                        // time.
                        result.GrantDateChecked = true;
                        Add(result, "PublicationNumber", Text(scanner, row, "gongkaiggh"));
                        Add(result, "LegalStatus", Text(scanner, row, "falvzt"));
                        Add(result, "CaseStatus", Text(scanner, row, "anjianywzt"));
                        // Only type code 2 sets PatentType here. Other codes leave it to the
                        // inference step in Apply.
                        if (CnipaClient.TryParseInt32Value(Text(scanner, row, "zhuanlilx"), out var patentTypeCode) && patentTypeCode == 2) Add(result, "PatentType", "实用新型");
                        result.Success = true; result.Error = ""; return result;
                    }
                    CnipaClient.JsonSpan detail, detailData; CnipaClient.JsonSpan block;
                    if (!Member(outer, data, "zhuluxmxx", out detail)) return result;
                    if (!Shown(outer, detail)) { result.Error = "未公开或当前会话无权查看基本资料"; return result; }
                    if (!Member(outer, detail, "zhuluxmxx", out detailData)) return result;
                    // A detail whose number differs from the requested one is refused, so one
                    // patent's data cannot land on another record.
                    if (PatentStore.NormalizeApplicationNumber(Text(outer, detailData, "zhuanlisqh")) != result.Number) { result.Error = "官网返回申请号不匹配，资料未写入"; return result; }
                    Add(result, "Title", Text(outer, detailData, "zhuanlimc"));
                    Add(result, "ApplicationDate", Text(outer, detailData, "shenqingr"));
                    Add(result, "LegalStatus", Text(outer, detailData, "falvzt"));
                    Add(result, "CaseStatus", Text(outer, detailData, "anjianywzt"));
                    if (Member(outer, data, "shenqingren", out block) && Shown(outer, block) && Member(outer, block, "shenqingrenList", out var applicants) && applicants.Kind == '[') {
                        bool complete = true; var values = new List<string>();
                        // A single row with an empty name marks the list incomplete, and then no
                        // Owner is written at all.
                        foreach (var item in outer.GetArrayItems(applicants)) { var row = new CnipaClient.JsonScanner(item); var value = Text(row, row.ParseDocument(), "shenqingrxm"); if (value.Length > 0) values.Add(value); else complete = false; }
                        if (complete && values.Count > 0) {
                            // Names are joined with the full-width semicolon, which
                            // ResolveInitialApplicant later splits on.
                            var current = string.Join("；", values.Distinct());
                            Add(result, "Owner", current);
                            // With traceChanges false, resolution runs only when no changes are
                            // recorded, and the initial applicant then equals the current owner.
                            if (traceChanges || !HasRecordedChanges(outer, data)) {
                                bool resolved;
                                var initial = ResolveInitialApplicant(outer, data, current, out resolved);
                                result.PartyInfoChecked = true;
                                // ApplicantUnresolved lets Apply clear a previously stored
                                // official applicant instead of keeping a value that can no longer
                                // be confirmed.
                                result.ApplicantUnresolved = !resolved;
                                if (resolved) Add(result, "Applicant", initial);
                            }
                        }
                    }
                    // Set before the block is checked, so the inventors check is stamped even when
                    // the block is absent or hidden.
                    result.InventorsChecked = true;
                    if (Member(outer, data, "famingren", out block) && Shown(outer, block) && Member(outer, block, "famingrenList", out var inventors) && inventors.Kind == '[') {
                        bool complete = true; var values = new List<string>();
                        foreach (var item in outer.GetArrayItems(inventors)) { var row = new CnipaClient.JsonScanner(item); var value = Text(row, row.ParseDocument(), "famingrxm"); if (value.Length > 0) values.Add(value); else complete = false; }
                        if (complete && values.Count > 0) Add(result, "Inventors", string.Join("；", values));
                    }
                    if (Member(outer, data, "dailijg", out block) && Shown(outer, block) && Member(outer, block, "dailijgList", out var agencies) && agencies.Kind == '[') {
                        var codes = new List<string>(); var names = new List<string>();
                        // Unlike applicants, agency rows tolerate an empty code or name. Empty
                        // values are simply skipped.
                        foreach (var item in outer.GetArrayItems(agencies)) { var row = new CnipaClient.JsonScanner(item); var scan = row.ParseDocument(); var code = Text(row, scan, "dailijgdm"); var name = Text(row, scan, "diyidlrxm"); if (code.Length > 0) codes.Add(code); if (name.Length > 0) names.Add(name); }
                        Add(result, "Agency", string.Join("；", codes.Distinct()));
                        Add(result, "Agent", string.Join("；", names.Distinct()));
                    }
                    // Success means at least one field was collected. Partial data still counts as
                    // success.
                    result.Success = result.Fields.Count > 0;
                    result.Error = result.Success ? "" : "官网未返回可识别的基本资料";
                } catch (FormatException) { result.Error = "官网基本资料结构变化，已有资料保留"; }
                return result;
            }

            /// <summary>
            /// One recorded name change: the name before it, the name after it, and the date it
            /// took effect.
            /// </summary>
            private sealed class PartyChange { public string Before; public string After; public DateTime Date; }

            /// <summary>
            /// Compares names after removing ASCII and ideographic spaces and turning full-width
            /// parentheses into ASCII ones. For example, "A Co（X）" and "ACo(X)" give the same key.
            /// </summary>
            private static string PartyKey(string name) {
                return (name ?? "").Replace(" ", "").Replace("\u3000", "").Replace("（", "(").Replace("）", ")");
            }

            /// <summary>
            /// Changes count as recorded when the block exists, isShow is not the literal false,
            /// and the list is either non-empty or not a usable array. A missing list therefore
            /// counts as changes, which makes the trace unresolved.
            /// </summary>
            private static bool HasRecordedChanges(CnipaClient.JsonScanner json, CnipaClient.JsonSpan data) {
                CnipaClient.JsonSpan change;
                if (!Member(json, data, "zhuluxmbg", out change)) return false;
                CnipaClient.JsonSpan isShow;
                if (Member(json, change, "isShow", out isShow) && json.Slice(isShow) == "false") return false;
                CnipaClient.JsonSpan list;
                return !Member(json, change, "zhuluxmbgList", out list) || list.Kind != '[' || json.GetArrayItems(list).Count > 0;
            }

            /// <summary>一组姓名可能经多轮变更；只有每条有效变更链唯一收敛到当前姓名，才返回确定申请人。</summary>
            private static string ResolveInitialApplicant(CnipaClient.JsonScanner json, CnipaClient.JsonSpan data, string current, out bool resolved) {
                resolved = true; CnipaClient.JsonSpan change;
                // With nothing recorded, the current owner is taken as the initial applicant and
                // the result is resolved.
                if (!HasRecordedChanges(json, data) || !Member(json, data, "zhuluxmbg", out change)) return current;
                CnipaClient.JsonSpan list;
                if (!Member(json, change, "zhuluxmbgList", out list) || list.Kind != '[') { resolved = false; return ""; }
                var changes = new List<PartyChange>();
                foreach (var item in json.GetArrayItems(list)) {
                    var row = new CnipaClient.JsonScanner(item); var scan = row.ParseDocument();
                    var before = Text(row, scan, "zhulubgq"); var after = Text(row, scan, "zhulubgh"); var type = Text(row, scan, "zhulubgsx");
                    // Rows whose before and after names share a key are skipped. So are rows with
                    // a non-empty type that contains none of the listed party or name keywords.
                    if (PartyKey(before) == PartyKey(after) || (type.Length > 0 && !type.Contains("申请人") && !type.Contains("专利权人") && !type.Contains("姓名") && !type.Contains("名称"))) continue;
                    // An undated change that does not end at the current owner string is ignored.
                    // One that does would make the ordering unknowable, so the whole trace fails.
                    DateTime date; if (!DateTime.TryParseExact(Text(row, scan, "zhulubgsxr"), new[] { "yyyyMMdd", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) { if (PartyKey(after) != PartyKey(current)) continue; resolved = false; return ""; }
                    // Rows missing either name are dropped and cannot extend a chain.
                    if (before.Length > 0 && after.Length > 0) changes.Add(new PartyChange { Before = before, After = after, Date = date });
                }
                var names = new List<string>();
                // Each current name is walked backwards through the changes that produced it.
                // Example: A→B dated 2019-01-01 and B→C dated 2021-06-01, with current C. C
                // matches the 2021 change and becomes B, B matches the 2019 change and becomes A,
                // and A has no earlier match, so the result is A.
                foreach (var raw in current.Split(new[] { '；' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var value = raw; var until = DateTime.MaxValue; var seen = new HashSet<string>();
                    while (true) {
                        // Reaching a name whose key was already seen means the changes form a
                        // loop, so the trace fails rather than looping forever.
                        if (!seen.Add(PartyKey(value))) { resolved = false; return ""; }
                        // Only changes strictly earlier than the previous step count, so the same
                        // change cannot be reused and the walk always moves back in time.
                        var matches = changes.Where(c => c.Date < until && PartyKey(c.After) == PartyKey(value)).OrderByDescending(c => c.Date).ToList();
                        if (matches.Count == 0) break;
                        var latest = matches[0];
                        // Several changes on the latest date must agree on one earlier name.
                        // Otherwise the origin is ambiguous.
                        if (matches.Where(c => c.Date == latest.Date).Select(c => PartyKey(c.Before)).Distinct().Count() != 1) { resolved = false; return ""; }
                        value = latest.Before; until = latest.Date;
                    }
                    names.Add(value);
                }
                // Distinct collapses current names that trace back to the same origin.
                return string.Join("；", names.Distinct());
            }

            /// <summary>
            /// Does nothing when no ledger record matches. A failed result changes the record only
            /// when primary is true.
            /// </summary>
            public static void Apply(PatentStore store, CnipaBasicInfoResult result, bool primary) {
                store.Update(ledger => {
                    var record = ledger.Patents.FirstOrDefault(v => PatentStore.NormalizeApplicationNumber(v.ApplicationNumber) == result.Number);
                    if (record == null) return;
                    if (result.Success) {
                        if (result.GrantDateChecked) record.GrantDateCheckedAtUtc = DateTime.UtcNow;
                        if (result.InventorsChecked) record.InventorsCheckedAtUtc = DateTime.UtcNow;
                        if (result.PartyInfoChecked) {
                            record.PartyInfoVersion = 1;
                            // Only an applicant whose source is official is cleared. A change
                            // entry is logged if it held a value, and manually entered applicants
                            // are kept.
                            if (result.ApplicantUnresolved) {
                                var sources = record.FieldSources ?? new List<PatentFieldSource>();
                                var applicant = sources.FirstOrDefault(item => item.Field == "Applicant");
                                if (applicant != null && applicant.Source == "official") {
                                    if (!string.IsNullOrEmpty(record.Applicant)) record.Changes.Add(new PatentChange { AtUtc = DateTime.UtcNow, Field = "Applicant", Before = record.Applicant, After = "", Source = "official" });
                                    record.Applicant = ""; applicant.OfficialValue = ""; applicant.UpdatedAtUtc = DateTime.UtcNow;
                                }
                            }
                        }
                        // A non-primary result overwrites LegalStatus, CaseStatus and Applicant
                        // only when they are blank. Every other field is always written with the
                        // official source.
                        foreach (var item in result.Fields) if (primary || ((item.Key != "LegalStatus" && item.Key != "CaseStatus" && item.Key != "Applicant") || string.IsNullOrWhiteSpace(PatentMetadata.Read(record, item.Key)))) PatentMetadata.Write(record, item.Key, item.Value, "official");
                        // A blank type after the write falls back to inference from the
                        // application number and is marked as inferred.
                        if (string.IsNullOrWhiteSpace(record.PatentType)) { var inferred = PatentMetadata.TypeFromNumber(record.ApplicationNumber); if (inferred.Length > 0) PatentMetadata.Write(record, "PatentType", inferred, "inferred"); }
                        // When a non-primary success follows a primary failure, the earlier error
                        // is kept as a prefix, and the record can then only be partial.
                        var preserved = !primary && record.BasicInfoStatus == "failed" ? record.BasicInfoError + "；" : "";
                        var missing = new List<string>();
                        if (string.IsNullOrWhiteSpace(record.Owner)) missing.Add("当前登记主体");
                        if (string.IsNullOrWhiteSpace(record.Applicant)) missing.Add("初始申请人");
                        if (!record.GrantDate.HasValue) missing.Add("授权日");
                        // Complete requires PatentMetadata.Completeness to return exactly 7 and no
                        // preserved error. Otherwise the status is partial.
                        record.BasicInfoStatus = PatentMetadata.Completeness(record) == 7 && preserved.Length == 0 ? "complete" : "partial";
                        record.BasicInfoError = preserved + (missing.Count == 0 ? "" : string.Join("、", missing) + "尚未取得，可手工补充。");
                        record.BasicInfoVerifiedAtUtc = DateTime.UtcNow;
                    } else if (primary) {
                        // A non-primary failure leaves status and error untouched.
                        record.BasicInfoStatus = "failed"; record.BasicInfoError = result.Error;
                    }
                });
            }
        }

        /// <summary>
        /// One raw official row stored under Key, with a section, the times it was first and last
        /// seen, and whether it is current. The constructor starts the strings empty, never null.
        /// </summary>
        [Serializable]
        public sealed class OfficialFeeEvidenceRecord
        {
            public string Key { get; set; }
            public string Section { get; set; }
            public string RawJson { get; set; }
            public DateTime FirstSeenAtUtc { get; set; }
            public DateTime LastSeenAtUtc { get; set; }
            public bool IsCurrent { get; set; }

            public OfficialFeeEvidenceRecord() { Key = ""; Section = ""; RawJson = ""; }
        }

        /// <summary>
        /// Applied becomes true only after the store update returns. Refusals before it leave
        /// Applied false and give the reason.
        /// </summary>
        public sealed class OfficialFeeSyncResult
        {
            public bool Applied { get; internal set; }
            public string Reason { get; internal set; }
            public string ApplicationNumber { get; internal set; }
            public DateTime? VerifiedAtUtc { get; internal set; }
            public int CurrentFeeCount { get; internal set; }
            public int CurrentEvidenceCount { get; internal set; }
            public CnipaFeeMapResult Mapping { get; internal set; }

            public OfficialFeeSyncResult() { }
        }

        /// <summary>本地解析官网响应，并在一次台账更新中整体应用。</summary>
        public static partial class OfficialFeeSync
        {
            private const int MaxRawRowChars = 16 * 1024;
            private const int MaxCurrentRows = 512;
            private const int TargetHistoryRows = 512;

            /// <summary>
            /// Convenience overload that cannot be cancelled.
            /// </summary>
            public static OfficialFeeSyncResult Apply(PatentStore store, CnipaFeeQueryResult query)
            {
                return Apply(store, query, CancellationToken.None);
            }

            /// <summary>
            /// Mapping, commit check and evidence building all happen before the store is touched,
            /// so every refusal returns without changing the ledger. Exceptions thrown inside the
            /// Update callback are not caught here.
            /// </summary>
            public static OfficialFeeSyncResult Apply(PatentStore store, CnipaFeeQueryResult query, CancellationToken cancellationToken) {
                if (store == null) throw new ArgumentNullException("store");
                cancellationToken.ThrowIfCancellationRequested();
                var mapped = CnipaFeeMapper.Map(query);
                var result = new OfficialFeeSyncResult { ApplicationNumber = mapped.ApplicationNumber, Mapping = mapped, Reason = mapped.CanCommit ? "" : "官网费用数据未完整核对，台账未更新。" };
                if (!mapped.CanCommit) return result;
                cancellationToken.ThrowIfCancellationRequested();
                List<OfficialFeeEvidenceRecord> current;
                if (!BuildCurrentEvidence(query, out current)) { result.Reason = "官网原始记录超出本地安全限制，台账未更新。"; return result; }
                var key = PatentStore.NormalizeApplicationNumber(mapped.ApplicationNumber);
                if (key.Length == 0) { result.Reason = "申请号无法匹配台账，未更新。"; return result; }
                cancellationToken.ThrowIfCancellationRequested();
                store.Update(delegate(PatentLedger ledger) {
                    cancellationToken.ThrowIfCancellationRequested();
                    var patent = (ledger.Patents ?? new List<PatentRecord>()).FirstOrDefault(p => p != null && PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == key);
                    if (patent == null) throw new InvalidOperationException("台账中找不到该申请号，官网数据未写入。");
                    // A query older than the last complete verification is refused. For example, a
                    // record verified at 10:05 rejects a query made at 10:00, so a late reply
                    // cannot roll newer data back.
                    if (patent.LastVerifiedAtUtc.HasValue && patent.LastVerifiedAtUtc.Value > query.QueriedAtUtc) throw new InvalidOperationException("已有更新的官网核实结果，旧查询未写入。");
                    var incomingKeys = new HashSet<string>(mapped.OfficialFees.Select(f => f.OfficialRecordId), StringComparer.Ordinal);
                    // Non-office fees and null entries are always kept, and so are all fees when
                    // the mapping is partial. With a complete mapping, office fees survive only as
                    // paid or penalty_paid entries whose id is absent from the incoming set, so
                    // all office payable fees are replaced.
                    var retained = (patent.Fees ?? new List<FeeRecord>()).Where(f => f == null || !String.Equals(f.Source, "cnipa", StringComparison.OrdinalIgnoreCase) || !mapped.Complete || ((f.Kind == "paid" || f.Kind == "penalty_paid") && !incomingKeys.Contains(f.OfficialRecordId))).ToList();
                    // 旧官网缴费凭据只能保留为历史，不能继续显示为当前。
                    if (mapped.Complete) foreach (var old in retained.Where(f => f != null && f.Source == "cnipa")) old.IsHistorical = true;
                    // In partial mode, an incoming fee that matches a retained office fee by id,
                    // or as a payable fee with the same year and type, is not added. Its
                    // insufficient flag can only be raised on the matching entries, never cleared.
                    // Every other fee is appended through CloneFee.
                    foreach (var fee in mapped.OfficialFees)
                        // 超时或中途失败的补偿查询只能补缺或升级不足标记；不能把旧账面当作当前官网账单。
                        if (!mapped.Complete && retained.Any(f => f != null && f.Source == "cnipa" && (f.OfficialRecordId == fee.OfficialRecordId || (fee.Kind == "payable" && f.Kind == "payable" && f.YearNo == fee.YearNo && f.FeeType == fee.FeeType)))) { if (fee.OfficialInsufficient) foreach (var old in retained.Where(f => f != null && f.Source == "cnipa" && f.Kind == "payable" && f.YearNo == fee.YearNo && f.FeeType == fee.FeeType)) old.OfficialInsufficient = true; continue; }
                        else retained.Add(CloneFee(fee));
                    patent.Fees = retained;
                    if (mapped.Complete) {
                        // A complete mapping replaces the assessment, notice and penalty lists
                        // with ones built through the Clone helpers.
                        patent.OfficialAnnualYears = mapped.AnnualYears.Select(CloneAssessment).ToList();
                        patent.OfficialReceiptNotices = mapped.ReceiptNotices.Select(CloneNotice).ToList();
                        patent.OfficialPenaltyTiers = mapped.PenaltyTiers.Select(ClonePenaltyTier).ToList();
                    } else {
                        // Disputed years come from incoming payable fees with a positive year and
                        // from penalty tiers with a positive amount. A tier without a year marks
                        // every known year.
                        var disputedYears = new HashSet<int>(mapped.OfficialFees.Where(f => f.Kind == "payable" && f.YearNo > 0).Select(f => f.YearNo));
                        foreach (var tier in mapped.PenaltyTiers.Where(t => t.PenaltyAmount > decimal.Zero)) {
                            if (tier.YearNo > 0) disputedYears.Add(tier.YearNo);
                            else foreach (var year in patent.OfficialAnnualYears.Where(y => y != null)) disputedYears.Add(year.YearNo);
                        }
                        foreach (var year in patent.OfficialAnnualYears.Where(y => y != null && disputedYears.Contains(y.YearNo))) year.Status = "partial_or_adjusted";
                        // Notices are only appended when their receipt number and year are not
                        // already present. Partial data never removes an existing notice.
                        foreach (var notice in mapped.ReceiptNotices)
                            if (!patent.OfficialReceiptNotices.Any(n => n.ReceiptNumber == notice.ReceiptNumber && n.YearNo == notice.YearNo)) patent.OfficialReceiptNotices.Add(CloneNotice(notice));
                    }
                    MergeEvidence(patent, current, query.QueriedAtUtc, mapped.Complete);
                    // Only complete responses advance LastVerifiedAtUtc, so the stale-query check
                    // above compares against complete verifications only.
                    if (mapped.Complete) patent.LastVerifiedAtUtc = query.QueriedAtUtc;
                    // 完整官网响应即使台账与账面一致也要清除旧错误；不完整时把错误和时间一起留下。
                    patent.LastQueryError = mapped.Complete ? "" : "partial_response";
                    patent.LastQueryErrorAtUtc = mapped.Complete ? (DateTime?)null : query.QueriedAtUtc;
                    cancellationToken.ThrowIfCancellationRequested();
                });
                // The counts describe the incoming mapped fees and evidence rows, not the totals
                // held in the ledger afterwards.
                result.Applied = true; result.Reason = ""; result.VerifiedAtUtc = query.QueriedAtUtc; result.CurrentFeeCount = mapped.OfficialFees.Count; result.CurrentEvidenceCount = current.Count;
                return result;
            }
        }
    }
}
