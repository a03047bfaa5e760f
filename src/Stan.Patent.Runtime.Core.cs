/*
 * Holds the evidence, trace and settings logic for official fee queries. OfficialFeeSync turns one
 * fee query's four JSON row lists into hashed evidence records and merges them into a patent's
 * stored evidence, capped near 512 rows. It also offers copy helpers for fee, assessment, notice
 * and penalty values. CnipaManualTrace reads one captured manual request from a bounded JSON
 * array, keeping only vetted ASCII strings, ranged integers and booleans. The remaining
 * serializable classes hold the query settings and their range checks, the job and its items and
 * sessions, and the progress snapshot; OfficialQueryJob also tracks elapsed running time across
 * pauses and restarts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class OfficialFeeSync
        {
            /// <summary>
            /// Builds one evidence record per distinct row across the four sections, in a fixed
            /// order. The &amp;&amp; chain stops at the first failing section, so the output list
            /// may hold only part of the rows when the result is false. It fails if any list is
            /// null, any row is blank or longer than MaxRawRowChars, or more than 512 records
            /// result. Callers should discard the list on false.
            /// </summary>
            private static bool BuildCurrentEvidence(CnipaFeeQueryResult query, out List<OfficialFeeEvidenceRecord> evidence)
            {
                evidence = new List<OfficialFeeEvidenceRecord>();
                // One key set is shared by all four sections, so a row repeated within a section
                // is kept once. Because StableKey includes the section name, identical text in two
                // sections still gives two records.
                var keys = new HashSet<string>(StringComparer.Ordinal);
                // QueriedAtUtc becomes both the first-seen and last-seen time of every new record.
                return AddSection(evidence, keys, "yijiaofei", query.PaidRecordsJson, query.QueriedAtUtc) &&
                       AddSection(evidence, keys, "yingjiaofei", query.PayableRecordsJson, query.QueriedAtUtc) &&
                       AddSection(evidence, keys, "zhinajin", query.PenaltyRecordsJson, query.QueriedAtUtc) &&
                       AddSection(evidence, keys, "shoujufawen", query.ReceiptNoticeRecordsJson, query.QueriedAtUtc) &&
                       evidence.Count <= 512;
            }

            /// <summary>
            /// Appends rows to the shared list and key set. Rows whose key is already in the set
            /// are skipped without error. A null list, a blank row or an overlong row rejects the
            /// whole section. The list and set are changed in place, so records added before a
            /// failure stay in them.
            /// </summary>
            private static bool AddSection(List<OfficialFeeEvidenceRecord> evidence, HashSet<string> seen, string section, IList<string> rows, DateTime observed)
            {
                if (rows == null) return false;
                foreach (string raw in rows)
                {
                    if (string.IsNullOrWhiteSpace(raw) || raw.Length > MaxRawRowChars) return false;
                    string key = StableKey(section, raw);
                    if (!seen.Add(key)) continue;
                    evidence.Add(new OfficialFeeEvidenceRecord
                    {
                        Key = key,
                        Section = section,
                        RawJson = raw,
                        FirstSeenAtUtc = observed,
                        LastSeenAtUtc = observed,
                        IsCurrent = true
                    });
                    // Checked after each add, so the 513th distinct record is the one that ends
                    // the section with false.
                    if (evidence.Count > 512) return false;
                }
                return true;
            }

            /// <summary>
            /// Folds freshly built records into the patent's stored evidence. Matching keys only
            /// refresh IsCurrent and LastSeenAtUtc, so FirstSeenAtUtc keeps the earliest sighting.
            /// Unknown keys are appended as the same objects the caller passed. When complete is
            /// true, rows absent from this query end up not current. Otherwise, earlier flags are
            /// left as they were, because a partial query proves nothing about missing rows.
            /// </summary>
            private static void MergeEvidence(PatentRecord patent, IList<OfficialFeeEvidenceRecord> current, DateTime observed, bool complete)
            {
                // If the patent already has a list, it is changed in place rather than replaced by
                // a copy.
                List<OfficialFeeEvidenceRecord> evidence = patent.OfficialFeeEvidence ?? new List<OfficialFeeEvidenceRecord>();
                Dictionary<string, OfficialFeeEvidenceRecord> existing = new Dictionary<string, OfficialFeeEvidenceRecord>(StringComparer.Ordinal);
                foreach (OfficialFeeEvidenceRecord row in evidence)
                {
                    // Null rows and rows with blank keys are not indexed, so they are never
                    // matched or re-flagged, but they stay in the list.
                    if (row == null || string.IsNullOrWhiteSpace(row.Key)) continue;
                    if (complete) row.IsCurrent = false;
                    // When stored keys repeat, the first row wins and later duplicates are never
                    // updated.
                    if (!existing.ContainsKey(row.Key)) existing.Add(row.Key, row);
                }
                foreach (OfficialFeeEvidenceRecord row in current)
                {
                    OfficialFeeEvidenceRecord existingRow;
                    if (existing.TryGetValue(row.Key, out existingRow))
                    {
                        existingRow.IsCurrent = true;
                        existingRow.LastSeenAtUtc = observed;
                    }
                    else
                    {
                        evidence.Add(row);
                        existing.Add(row.Key, row);
                    }
                }
                // Over the cap, the excess is trimmed from the oldest non-current rows of the
                // yingjiaofei and zhinajin sections only. For example, 515 rows gives excess 3,
                // and the three such rows with the earliest LastSeenAtUtc are removed. Current
                // rows and rows from other sections are never trimmed, so the list can stay above
                // 512 when too few candidates exist.
                int excess = evidence.Count - 512;
                if (excess > 0)
                {
                    foreach (OfficialFeeEvidenceRecord stale in evidence
                        .Where(e => e != null && !e.IsCurrent && (e.Section == "yingjiaofei" || e.Section == "zhinajin"))
                        .OrderBy(e => e.LastSeenAtUtc)
                        .Take(excess)
                        .ToList())
                    {
                        evidence.Remove(stale);
                    }
                }
                // This assignment matters when the patent started with a null list and a new one
                // was created above.
                patent.OfficialFeeEvidence = evidence;
            }

            /// <summary>
            /// Makes a new FeeRecord with every listed property copied from source, so later edits
            /// to the copy's scalar fields do not touch the original. Source must be non-null.
            /// </summary>
            private static FeeRecord CloneFee(FeeRecord source)
            {
                return new FeeRecord
                {
                    Id = source.Id,
                    Kind = source.Kind,
                    FeeType = source.FeeType,
                    Source = source.Source,
                    OfficialRecordId = source.OfficialRecordId,
                    YearNo = source.YearNo,
                    Amount = source.Amount,
                    AmountKnown = source.AmountKnown,
                    IsHistorical = source.IsHistorical,
                    OfficialInsufficient = source.OfficialInsufficient,
                    DueDate = source.DueDate,
                    PaymentDate = source.PaymentDate,
                    ObservedAtUtc = source.ObservedAtUtc
                };
            }

            /// <summary>
            /// Copies the year number, status and both amounts into a new assessment. Source must
            /// be non-null.
            /// </summary>
            private static CnipaYearAssessment CloneAssessment(CnipaYearAssessment source)
            {
                return new CnipaYearAssessment
                {
                    YearNo = source.YearNo,
                    Status = source.Status,
                    PaidAmount = source.PaidAmount,
                    PayableAmount = source.PayableAmount
                };
            }

            /// <summary>
            /// Copies every listed receipt notice field into a new instance. Source must be
            /// non-null.
            /// </summary>
            private static CnipaReceiptNotice CloneNotice(CnipaReceiptNotice source)
            {
                return new CnipaReceiptNotice
                {
                    ReceiptNumber = source.ReceiptNumber,
                    FeeType = source.FeeType,
                    YearNo = source.YearNo,
                    Amount = source.Amount,
                    PaymentDate = source.PaymentDate,
                    IssuedAt = source.IssuedAt
                };
            }

            /// <summary>
            /// Copies the period bounds, amounts and year number into a new penalty tier. Source
            /// must be non-null.
            /// </summary>
            private static CnipaPenaltyTier ClonePenaltyTier(CnipaPenaltyTier source)
            {
                return new CnipaPenaltyTier
                {
                    PeriodStart = source.PeriodStart,
                    PeriodEnd = source.PeriodEnd,
                    AnnualBaseAmount = source.AnnualBaseAmount,
                    PenaltyAmount = source.PenaltyAmount,
                    TotalAmount = source.TotalAmount,
                    YearNo = source.YearNo
                };
            }

            /// <summary>
            /// Derives a record key as the lowercase hex SHA-256 of UTF-8 section, U+001F, then the
            /// row text, always 64 characters. The same section and row always give the same key
            /// across runs, which is what lets MergeEvidence match rows between queries. The
            /// separator keeps the section and row apart inside the hashed text.
            /// </summary>
            private static string StableKey(string section, string row)
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(section + "\u001F" + row);
                using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Sanitized summary of one captured manual fee request. All values come from Parse and
        /// cannot be set from outside. Nullable flags stay null when the field was missing or of
        /// the wrong JSON type, so "unknown" is kept apart from false.
        /// </summary>
        public sealed class CnipaManualTrace
        {
            public bool Captured { get; private set; }
            public string StatusText { get; private set; }
            public int HttpStatus { get; private set; }
            public string ResponseType { get; private set; }
            public bool? AuthorizationPresent { get; private set; }
            public bool? TokenMatchesStorage { get; private set; }
            public bool? UserTypeMatchesStorage { get; private set; }
            public bool? UserIdPresent { get; private set; }
            public bool? DynamicParameterPresent { get; private set; }
            public bool? DynamicHeaderPresent { get; private set; }
            public int? ServiceCode { get; private set; }
            public string MessageClass { get; private set; }

            /// <summary>
            /// The default text reports that no comparison was obtained. Both string
            /// classifications start as "unknown", so any early return from Parse yields an
            /// uncaptured trace with these values.
            /// </summary>
            private CnipaManualTrace()
            {
                StatusText = "未取得官网手动请求对照。";
                ResponseType = "unknown"; MessageClass = "unknown";
            }

            /// <summary>
            /// Accepts only a JSON array holding exactly one object, at most 16384 characters in
            /// all. Anything else, or a FormatException from the scanner, returns the default
            /// instance rather than throwing. The "timeout" and "already_observing" states change
            /// only StatusText. Captured stays false unless the state is "captured" and the path
            /// and method match the fee endpoint exactly.
            /// </summary>
            public static CnipaManualTrace Parse(string raw)
            {
                CnipaManualTrace result = new CnipaManualTrace();
                if (string.IsNullOrWhiteSpace(raw) || raw.Length > 16 * 1024) return result;
                try
                {
                    CnipaClient.JsonScanner response = new CnipaClient.JsonScanner(raw);
                    CnipaClient.JsonSpan batch = response.ParseDocument();
                    if (batch.Kind != '[') return result;
                    IList<string> items = response.GetArrayItems(batch);
                    if (items.Count != 1) return result;
                    // The single array item is scanned on its own, so member lookups below run
                    // against that object's text and not the outer array.
                    CnipaClient.JsonScanner itemScanner = new CnipaClient.JsonScanner(items[0]);
                    CnipaClient.JsonSpan item = itemScanner.ParseDocument();
                    if (item.Kind != '{') return result;
                    string state = SafeString(itemScanner, item, "state");
                    if (state == "timeout") { result.StatusText = "90 秒内没有观察到新的官网费用请求；本次未得到对照。"; return result; }
                    if (state == "already_observing") { result.StatusText = "官网请求观察已在进行，请完成当前一次查询。"; return result; }
                    if (state != "captured") return result;
                    if (SafeString(itemScanner, item, "path") != "/api/view/gn/fyxx" || SafeString(itemScanner, item, "method") != "POST") return result;
                    result.Captured = true;
                    // A missing status, or one outside 100–599, is stored as 0, which
                    // ToDisplayText shows as unknown.
                    result.HttpStatus = SafeInteger(itemScanner, item, "httpStatus", 100, 599) ?? 0;
                    string responseType = SafeString(itemScanner, item, "responseType");
                    // Only these five labels are accepted. Any other value leaves "unknown", so
                    // free text from the trace never reaches the display.
                    if (responseType == "json" || responseType == "html" || responseType == "text" || responseType == "other" || responseType == "missing") result.ResponseType = responseType;
                    result.AuthorizationPresent = SafeBool(itemScanner, item, "authorizationPresent");
                    result.TokenMatchesStorage = SafeBool(itemScanner, item, "authorizationMatchesStorage");
                    result.UserTypeMatchesStorage = SafeBool(itemScanner, item, "userTypeMatchesStorage");
                    result.UserIdPresent = SafeBool(itemScanner, item, "userIdPresent");
                    result.DynamicParameterPresent = SafeBool(itemScanner, item, "dynamicParameterPresent");
                    result.DynamicHeaderPresent = SafeBool(itemScanner, item, "dynamicHeaderPresent");
                    // A business code that is absent, non-integral or outside 0–999999 leaves
                    // ServiceCode null, and the display then omits it.
                    result.ServiceCode = SafeInteger(itemScanner, item, "serviceCode", 0, 999999);
                    string messageClass = SafeString(itemScanner, item, "messageClass");
                    // MessageClass follows the same allow-list rule as ResponseType.
                    if (messageClass == "success" || messageClass == "authentication" || messageClass == "challenge" || messageClass == "rate_limit" || messageClass == "access_denied" || messageClass == "service_error" || messageClass == "missing" || messageClass == "other") result.MessageClass = messageClass;
                    result.StatusText = "已取得官网手动请求的脱敏对照。";
                    return result;
                }
                catch (FormatException) { return result; }
            }

            /// <summary>
            /// An uncaptured trace shows only its status text. A captured one shows a single line
            /// with HTTP status, response type, an optional business code and each tri-state flag
            /// rendered through BoolText. Numbers are formatted with the invariant culture, so
            /// digits do not vary with the user's locale.
            /// </summary>
            public string ToDisplayText()
            {
                if (!Captured) return StatusText;
                return "官网手动查询：POST /api/view/gn/fyxx · HTTP " + (HttpStatus == 0 ? "未知" : HttpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture)) + " · 响应 " + ResponseType + (ServiceCode.HasValue ? " · 业务码 " + ServiceCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "") + "。动态查询参数：" + BoolText(DynamicParameterPresent) + "；同名请求头：" + BoolText(DynamicHeaderPresent) + "；Authorization：" + BoolText(AuthorizationPresent) + "；与页面存储的令牌一致：" + BoolText(TokenMatchesStorage) + "；userType 一致：" + BoolText(UserTypeMatchesStorage) + "；userId 请求头：" + BoolText(UserIdPresent) + "。这些是页面脚本可观察到的字段；浏览器后加的 Cookie 或请求头仍需以 Network 为准。";
            }

            /// <summary>
            /// Returns the member's text without its surrounding quotes, or null when the member is
            /// missing or is not a string.
            /// </summary>
            private static string SafeString(CnipaClient.JsonScanner scanner, CnipaClient.JsonSpan item, string key)
            {
                CnipaClient.JsonSpan value;
                if (!scanner.TryGetMember(item, key, out value) || value.Kind != '"') return null;
                string raw = scanner.Slice(value);
                // The helper returns only values with no escapes, control bytes, or non-ASCII bytes.
                if (raw.Length < 2 || raw.Length > 100) return null;
                for (int i = 1; i < raw.Length - 1; i++)
                    if (raw[i] == '\\' || raw[i] < 32 || raw[i] > 126) return null;
                return raw.Substring(1, raw.Length - 2);
            }
            /// <summary>
            /// Returns null unless the member is a JSON number that parses as an Int32 within the
            /// given inclusive range. NumberStyles.Integer rejects fractions and exponents, so
            /// 200.0 or 2e2 yields null even though the value is 200.
            /// </summary>
            private static int? SafeInteger(CnipaClient.JsonScanner scanner, CnipaClient.JsonSpan item, string key, int minimum, int maximum)
            {
                CnipaClient.JsonSpan value;
                int number;
                if (!scanner.TryGetMember(item, key, out value) || value.Kind != 'n' || !int.TryParse(scanner.Slice(value), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number) || number < minimum || number > maximum) return null;
                return number;
            }
            /// <summary>
            /// Returns null unless the member is a JSON true or false literal. A string such as
            /// "true" does not count.
            /// </summary>
            private static bool? SafeBool(CnipaClient.JsonScanner scanner, CnipaClient.JsonSpan item, string key)
            {
                CnipaClient.JsonSpan value;
                if (!scanner.TryGetMember(item, key, out value) || (value.Kind != 't' && value.Kind != 'f')) return null;
                return value.Kind == 't';
            }
            /// <summary>
            /// Maps true, false and null to three display labels, so a missing flag never reads as
            /// "no".
            /// </summary>
            private static string BoolText(bool? value)
            {
                return value == true ? "有 / 是" : value == false ? "无 / 否" : "未知";
            }
        }

        // Persisted official-query settings.
        [Serializable]
        public sealed class OfficialQuerySettings
        {
            /// <summary>
            /// Defaults: smart refresh and login recovery on, two parallel accounts,
            /// DefaultAccountId "legacy", a 2-second gap, batches of 20, a 20-second timeout, one
            /// server retry and a 60-minute transient pause.
            /// </summary>
            public bool SmartRefreshEnabled { get; set; }
            public bool TraceApplicantChanges { get; set; }
            public bool FetchGrantDate { get; set; }
            public bool FeesOnly { get; set; }
            public bool AutoLoginRecovery { get; set; }
            public bool AutoAccountFailover { get; set; }
            public bool ParallelAccounts { get; set; }
            /// <summary>
            /// Validate requires 2–5. When explicit parallel selection is on and parallel mode is
            /// enabled, it must also equal the number of ParallelAccountIds.
            /// </summary>
            public int ParallelAccountCount { get; set; }
            public string ParallelSecondAccountId { get; set; }
            public bool ParallelSelectionExplicit { get; set; }
            /// <summary>
            /// Checked only when ParallelSelectionExplicit is set: at most 5 entries, each passing
            /// OfficialAccountProfile.ValidId, and no repeats.
            /// </summary>
            public List<string> ParallelAccountIds { get; set; }
            public string DefaultAccountId { get; set; }
            public string BrowserMode { get; set; }
            /// <summary>
            /// Validate allows only 0 or 1. Zero with AutoAccountFailover raises the effective gap
            /// to at least 2 seconds.
            /// </summary>
            public int RequestPacingVersion { get; set; }
            [System.Xml.Serialization.XmlIgnore]
            public int EffectiveRequestGapSeconds
            {
                // For example, version 0 with failover on and RequestGapSeconds 0 gives 2, while
                // version 1 gives 0. Since this value is derived and marked XmlIgnore, it is
                // recomputed after loading.
                get { return RequestPacingVersion == 0 && AutoAccountFailover ? Math.Max(2, RequestGapSeconds) : RequestGapSeconds; }
            }
            public bool UseInstalledLoginAction { get; set; }
            public bool AutoStartOnOpen { get; set; }
            public bool KeepRunningAfterClose { get; set; }
            public int NearDueDays { get; set; }
            public int MediumDueDays { get; set; }
            public int NearRefreshDays { get; set; }
            public int MediumRefreshDays { get; set; }
            public int FarRefreshDays { get; set; }
            public int UnknownRefreshDays { get; set; }
            public int BasicInfoRefreshDays { get; set; }
            public int RequestGapSeconds { get; set; }
            public int BatchSize { get; set; }
            public int BatchPauseSeconds { get; set; }
            public int RequestTimeoutSeconds { get; set; }
            public int MaxServerRetries { get; set; }
            public int TransientFailurePauseMinutes { get; set; }
            public bool ContinueOnTransientFailure { get; set; }
            [System.Xml.Serialization.XmlIgnore]
            public OfficialRequestContext RequestContext { get; set; }

            public OfficialQuerySettings()
            {
                SmartRefreshEnabled = true;
                AutoLoginRecovery = true;
                ParallelAccountCount = 2;
                DefaultAccountId = "legacy";
                UseInstalledLoginAction = false;
                AutoStartOnOpen = false;
                KeepRunningAfterClose = false;
                NearDueDays = 30;
                MediumDueDays = 90;
                NearRefreshDays = 1;
                MediumRefreshDays = 3;
                FarRefreshDays = 30;
                UnknownRefreshDays = 3;
                BasicInfoRefreshDays = 30;
                RequestGapSeconds = 2;
                BatchSize = 20;
                BatchPauseSeconds = 0;
                RequestTimeoutSeconds = 20;
                MaxServerRetries = 1;
                TransientFailurePauseMinutes = 60;
                ContinueOnTransientFailure = true;
            }

            /// <summary>
            /// MemberwiseClone copies every field. ParallelAccountIds then gets its own list, so
            /// editing the copy's selection does not affect the original. Any other reference-type
            /// member, such as RequestContext, is still shared with the original.
            /// </summary>
            public OfficialQuerySettings Copy()
            {
                OfficialQuerySettings copy = (OfficialQuerySettings)MemberwiseClone();
                copy.ParallelAccountIds = ParallelAccountIds == null
                    ? null
                    : new List<string>(ParallelAccountIds);
                return copy;
            }

            /// <summary>
            /// Throws InvalidDataException and changes no fields, so callers can validate a copy
            /// before committing it. MediumDueDays must be at least NearDueDays and at most 365.
            /// Every refresh interval must be 1–365. The timeout must be 5–120 seconds, and the gap
            /// and batch pause 0–3600 seconds.
            /// </summary>
            public void Validate()
            {
                OfficialManagedBrowser.NormalizeBrowser(BrowserMode);
                if (ParallelAccountCount < 2 || ParallelAccountCount > 5)
                    throw new InvalidDataException("并行路数须为2至5路，原设置未改写。");
                if (ParallelSelectionExplicit)
                {
                    if (ParallelAccountIds == null ||
                        ParallelAccountIds.Count > 5 ||
                        ParallelAccountIds.Any(id => !OfficialAccountProfile.ValidId(id)) ||
                        ParallelAccountIds.Distinct().Count() != ParallelAccountIds.Count ||
                        (ParallelAccounts &&
                            (ParallelAccountIds.Count < 2 ||
                             ParallelAccountIds.Count != ParallelAccountCount)))
                        throw new InvalidDataException("请勾选2至5个不同账号参与并行，原设置未改写。");
                }
                if (BasicInfoRefreshDays < 1 || BasicInfoRefreshDays > 365 ||
                    NearDueDays < 1 || MediumDueDays < NearDueDays || MediumDueDays > 365 ||
                    NearRefreshDays < 1 || NearRefreshDays > 365 ||
                    MediumRefreshDays < 1 || MediumRefreshDays > 365 ||
                    FarRefreshDays < 1 || FarRefreshDays > 365 ||
                    UnknownRefreshDays < 1 || UnknownRefreshDays > 365 ||
                    RequestGapSeconds < 0 || RequestGapSeconds > 3600 ||
                    RequestPacingVersion < 0 || RequestPacingVersion > 1 ||
                    BatchSize < 1 || BatchSize > 1000 ||
                    BatchPauseSeconds < 0 || BatchPauseSeconds > 3600 ||
                    RequestTimeoutSeconds < 5 || RequestTimeoutSeconds > 120 ||
                    MaxServerRetries < 0 || MaxServerRetries > 1 ||
                    TransientFailurePauseMinutes < 0 || TransientFailurePauseMinutes > 1440)
                    throw new InvalidDataException("官网查询设置超出允许范围，原设置未改写。");
            }
        }

        /// <summary>
        /// One application number in a job. A new item is "pending" with empty strings and empty
        /// lists rather than nulls. The stage lists record which stages finished or have already
        /// used a transient retry.
        /// </summary>
        [Serializable]
        public sealed class OfficialQueryItem
        {
            public string ApplicationNumber { get; set; }
            public string Status { get; set; }
            public string ResultCode { get; set; }
            public int Priority { get; set; }
            public DateTime? DueDate { get; set; }
            public DateTime? AttemptStartedAtUtc { get; set; }
            public DateTime? FinishedAtUtc { get; set; }
            public string Stage { get; set; }
            public List<string> CompletedStages { get; set; }
            public bool AuthenticationRetryOnly { get; set; }
            public bool AuthenticationRecheckRequested { get; set; }
            public bool ExplicitTransientRetry { get; set; }
            public List<string> TransientRetriedStages { get; set; }
            public bool AutoRecheckEligible { get; set; }
            public bool AutoRecheckUsed { get; set; }
            public DateTime? RetryNotBeforeUtc { get; set; }
            public bool AccountSwitchUsed { get; set; }
            public List<string> AttemptedAccountIds { get; set; }
            public string AuthenticationTrigger { get; set; }
            public string AccountId { get; set; }

            public OfficialQueryItem()
            {
                ApplicationNumber = "";
                Status = "pending";
                CompletedStages = new List<string>();
                TransientRetriedStages = new List<string>();
                AttemptedAccountIds = new List<string>();
                ResultCode = "";
            }
        }

        /// <summary>
        /// Per-account runtime state within a job, holding its browser session, bridge-timeout
        /// count, block reason and recovery backoff.
        /// </summary>
        [Serializable]
        public sealed class OfficialAccountSession
        {
            public string AccountId { get; set; }
            public OfficialBrowserSession Session { get; set; }
            public int ConsecutiveBridgeTimeouts { get; set; }
            public string QueryBlockReason { get; set; }
            public int RecoveryAttempts { get; set; }
            public DateTime? RecoveryNotBeforeUtc { get; set; }
            public string RecoveryItemNumber { get; set; }
        }

        /// <summary>
        /// Persisted state of one query run. A new job is "paused" with a 32-character hex Id from
        /// a Guid in "N" format, empty item and session lists, and a default settings snapshot.
        /// Timing is kept as settled seconds plus an optional open interval starting at
        /// ActiveSinceUtc.
        /// </summary>
        [Serializable]
        public sealed class OfficialQueryJob
        {
            public string Id { get; set; }
            public OfficialQueryMode Mode { get; set; }
            public bool Force { get; set; }
            public string Status { get; set; }
            public string BlockReason { get; set; }
            public OfficialBrowserSession BrowserSession { get; set; }
            public string AccountId { get; set; }
            public List<OfficialAccountSession> AccountSessions { get; set; }
            public int ParallelBatchClaimed { get; set; }
            public bool AutomaticRecheckStarted { get; set; }
            public DateTime? AutomaticRecheckNotBeforeUtc { get; set; }
            public int AutomaticResumeAttempts { get; set; }
            public DateTime? LastAutomaticResumeAtUtc { get; set; }
            public DateTime? BackgroundResumeNotBeforeUtc { get; set; }
            public string AccountSwitchState { get; set; }
            public DateTime? AccountWaitUntilUtc { get; set; }
            public string AccountWaitReason { get; set; }
            public DateTime? BlockUntilUtc { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            public DateTime UpdatedAtUtc { get; set; }
            public bool TimingStarted { get; set; }
            public double ElapsedSeconds { get; set; }
            public DateTime? ActiveSinceUtc { get; set; }
            public DateTime? TimingObservedAtUtc { get; set; }
            public int MeasuredQueries { get; set; }
            public OfficialQuerySettings SettingsSnapshot { get; set; }
            public List<OfficialQueryItem> Items { get; set; }

            public OfficialQueryJob()
            {
                Id = Guid.NewGuid().ToString("N");
                Status = "paused";
                BlockReason = "";
                SettingsSnapshot = new OfficialQuerySettings();
                Items = new List<OfficialQueryItem>();
                AccountSessions = new List<OfficialAccountSession>();
            }

            /// <summary>
            /// Only these three statuses accrue elapsed time. For example, "paused" stops the
            /// clock.
            /// </summary>
            internal static bool IsTimingActive(string status)
            {
                return status == "running" ||
                       status == "pausing" ||
                       status == "cancelling";
            }

            /// <summary>
            /// Returns settled seconds plus the open interval up to a checkpoint. While the worker
            /// is active the checkpoint is now. Otherwise it is the last observed time, so time
            /// after that point is not counted. For example, ElapsedSeconds 100 with ActiveSinceUtc
            /// 30 seconds before now and an active worker gives 130. Negative parts are clamped to
            /// 0, so a clock moving backwards cannot lower the total.
            /// </summary>
            internal double ElapsedAt(DateTime now, bool workerActive)
            {
                DateTime checkpoint = workerActive ? now : (TimingObservedAtUtc ?? ActiveSinceUtc ?? now);
                double settled = Math.Max(0.0, ElapsedSeconds);
                double current = ActiveSinceUtc == null ? 0.0 : Math.Max(0.0, (checkpoint - ActiveSinceUtc.Value).TotalSeconds);
                return settled + current;
            }

            /// <summary>
            /// Adds the open interval into ElapsedSeconds and closes it. When recovering, the
            /// interval ends at TimingObservedAtUtc instead of now, so a gap while nothing ran is
            /// not counted. Calling it twice is harmless, because ActiveSinceUtc is null after the
            /// first call.
            /// </summary>
            internal void SettleTiming(DateTime now, bool recovering)
            {
                ElapsedSeconds = ElapsedAt(now, !recovering);
                ActiveSinceUtc = null;
            }

            /// <summary>
            /// Opens a new interval at now only when Status is a timing status, so SettleTiming
            /// should run before any status change to keep the earlier interval.
            /// </summary>
            internal void ContinueTiming(DateTime now)
            {
                TimingStarted = true;
                TimingObservedAtUtc = now;
                ActiveSinceUtc = IsTimingActive(Status) ? now : (DateTime?)null;
            }
        }

        /// <summary>
        /// Root of the persisted query data, at schema version 1. Job stays null until a job is
        /// created.
        /// </summary>
        [Serializable]
        public sealed class OfficialQueryState
        {
            public int SchemaVersion { get; set; }
            public List<OfficialAccountProfile> Accounts { get; set; }
            public OfficialQuerySettings Settings { get; set; }
            public OfficialQueryJob Job { get; set; }
            public DateTime? LastRequestFinishedAtUtc { get; set; }
            public DateTime? RateLimitUntilUtc { get; set; }
            public string RateLimitReason { get; set; }

            public OfficialQueryState()
            {
                SchemaVersion = 1;
                Accounts = new List<OfficialAccountProfile>();
                Settings = new OfficialQuerySettings();
            }
        }

        /// <summary>
        /// Per-account line in a progress snapshot, holding the account's name, current stage and
        /// application number.
        /// </summary>
        public sealed class OfficialAccountProgress
        { public string AccountId { get; internal set; } public string Name { get; internal set; } public string Stage { get; internal set; } public string ApplicationNumber { get; internal set; } }
        public sealed partial class OfficialQueryProgress
        {
            public string JobId { get; internal set; }
            public string Status { get; internal set; }
            public string BlockReason { get; internal set; }
            public DateTime? BlockUntilUtc { get; internal set; }
            public int Total { get; internal set; }
            public int Completed { get; internal set; }
            public int Succeeded { get; internal set; }
            public int Failed { get; internal set; }
            public int SkippedCached { get; internal set; }
            public int SkippedOther { get; internal set; }
            public int Unknown { get; internal set; }
            public int Pending { get; internal set; }
            public bool FeesOnly { get; internal set; }
            public bool ParallelAccounts { get; internal set; }
            public int ParallelAccountCount { get; internal set; }
            public bool AutomaticRecheck { get; internal set; }
            public DateTime? AutomaticRecheckNotBeforeUtc { get; internal set; }
            public int ActiveRequests { get; internal set; }
            public string AccountName { get; internal set; }
            public string BlockedAccountName { get; internal set; }
            public string AccountSwitchState { get; internal set; }
            public DateTime? AccountWaitUntilUtc { get; internal set; }
            public string AccountWaitReason { get; internal set; }
            public string CurrentApplicationNumber { get; internal set; }
            public DateTime? NextAllowedAtUtc { get; internal set; }
            public string CurrentStage { get; internal set; }
            /// <summary>
            /// Returns the accounts field itself, so callers get the live list rather than a copy.
            /// </summary>
            public List<OfficialAccountProgress> Accounts { get { return accounts; } }
            public int? EstimatedRemainingSeconds { get; internal set; }
            public int DurationSampleCount { get; internal set; }
            public double? ElapsedSeconds { get; internal set; }
            public double? QueriesPerMinute { get; internal set; }
        }
    }
}
