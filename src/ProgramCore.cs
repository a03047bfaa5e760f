/*
 * Defines the serialized ledger model for patents and their fees, receipts, decisions and alerts,
 * plus the calculator that grades each patent's next annual fee. Evaluate picks the next fee due
 * from recorded payables. It prefers official ones whose year is not yet confirmed, and otherwise
 * predicts a fee from the application and grant dates. It then maps the days remaining onto the
 * thresholds in RiskSettings. IsOfficiallyConfirmedYear is the shared test that both payable
 * selection and prediction use to skip years already paid. Summarize runs Evaluate over every
 * patent with the ledger's settings and tallies the counts, treating null lists as empty
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PatentRuntime {
    public static partial class ProgramCore {
        /// <summary>
        /// Forwards the step context to ActionEntry.Exec and returns its task unchanged.
        /// </summary>
        public static Task<string> Exec(IStepContext context) { return ActionEntry.Exec(context); }
        // ---- v1 台账数据模型 ----
        [Serializable]
        public sealed class PatentLedger {
            /// <summary>
            /// The constructor sets SchemaVersion to 1 and gives Patents, Settings and
            /// ReceiptArchiveDirectory non-null starting values.
            /// </summary>
            public int SchemaVersion { get; set; }
            public List<PatentRecord> Patents { get; set; }
            public RiskSettings Settings { get; set; }
            public string ReceiptArchiveDirectory { get; set; }
            public DateTime LastUpdatedAtUtc { get; set; }
            public DateTime? LastAutoCheckAtUtc { get; set; }
            public PatentLedger() {
                SchemaVersion = 1;
                Patents = new List<PatentRecord>();
                Settings = new RiskSettings();
                ReceiptArchiveDirectory = "";
            }
        }
        /// <summary>
        /// The constructor sets every string to empty and every collection to an empty list; the
        /// calculator still treats a null Fees, OfficialAnnualYears or OfficialPenaltyTiers list as
        /// empty.
        /// </summary>
        [Serializable]
        public sealed partial class PatentRecord {
            public string ApplicationNumber { get; set; }
            public string Title { get; set; }
            public string PatentType { get; set; }
            public string Applicant { get; set; }
            public string Inventors { get; set; }
            public DateTime? InventorsCheckedAtUtc { get; set; }
            public string Owner { get; set; }
            public string LegalStatus { get; set; }
            public string Notes { get; set; }
            public string PublicationNumber { get; set; }
            public string GrantPublicationNumber { get; set; }
            public string Agency { get; set; }
            public string Agent { get; set; }
            public string CaseStatus { get; set; }
            public string BasicInfoStatus { get; set; }
            public string BasicInfoError { get; set; }
            public DateTime? BasicInfoVerifiedAtUtc { get; set; }
            public List<PatentFieldSource> FieldSources { get; set; }
            public List<PatentChange> Changes { get; set; }
            /// <summary>
            /// ApplicationDate drives the anniversary arithmetic in PredictDue, CurrentAnnualYear
            /// and Evaluate's fallback; GrantDate decides which years PredictDue treats as settled
            /// before grant.
            /// </summary>
            public DateTime? ApplicationDate { get; set; }
            public DateTime? GrantDate { get; set; }
            public DateTime? GrantDateCheckedAtUtc { get; set; }
            public int PartyInfoVersion { get; set; }
            /// <summary>
            /// LastVerifiedAtUtc and LastQueryError gate IsOfficiallyConfirmedYear: an official
            /// payable observed after LastVerifiedAtUtc, or a LastQueryError of partial_response,
            /// keeps that year open, and any non-blank error blocks confirmation by payment
            /// observation alone.
            /// </summary>
            public DateTime? LastVerifiedAtUtc { get; set; }
            public string LastQueryError { get; set; }
            public DateTime? LastQueryErrorAtUtc { get; set; }
            /// <summary>
            /// Evaluate reports an archived patent as archived unless it is officially terminated,
            /// and Summarize leaves it out of the Unknown and DueWithin30Days counts.
            /// </summary>
            public bool IsArchived { get; set; }
            /// <summary>
            /// Payables and manual_paid entries share this list, told apart by Kind (compared
            /// case-insensitively through IsKind) and by Source, where cnipa or official marks an
            /// official entry.
            /// </summary>
            public List<FeeRecord> Fees { get; set; }
            public List<OfficialFeeEvidenceRecord> OfficialFeeEvidence { get; set; }
            public List<CnipaYearAssessment> OfficialAnnualYears { get; set; }
            public List<CnipaReceiptNotice> OfficialReceiptNotices { get; set; }
            public List<CnipaPenaltyTier> OfficialPenaltyTiers { get; set; }
            public List<ReceiptRecord> Receipts { get; set; }
            public List<DecisionRecord> Decisions { get; set; }
            public List<AlertStamp> AlertHistory { get; set; }
            public PatentRecord() {
                ApplicationNumber = ""; Title = ""; PatentType = ""; Applicant = ""; Inventors = "";
                Owner = ""; LegalStatus = ""; Notes = "";
                Agency = Agent = CaseStatus = GrantPublicationNumber = PublicationNumber = "";
                BasicInfoStatus = BasicInfoError = "";
                FieldSources = new List<PatentFieldSource>(); Changes = new List<PatentChange>();
                LastQueryError = "";
                Fees = new List<FeeRecord>(); OfficialFeeEvidence = new List<OfficialFeeEvidenceRecord>();
                OfficialAnnualYears = new List<CnipaYearAssessment>(); OfficialReceiptNotices = new List<CnipaReceiptNotice>();
                OfficialPenaltyTiers = new List<CnipaPenaltyTier>();
                Receipts = new List<ReceiptRecord>(); Decisions = new List<DecisionRecord>(); AlertHistory = new List<AlertStamp>();
            }
        }
        [Serializable]
        public sealed class AlertStamp {
            public string Key { get; set; }
            public DateTime LocalDate { get; set; }
            public DateTime ClaimedAtUtc { get; set; }
            public bool DeliveryTracked { get; set; }
            public DateTime? DeliveredAtUtc { get; set; }
            public AlertStamp() { Key = ""; }
        }
        [Serializable]
        public sealed class FeeRecord {
            /// <summary>
            /// Id starts as a new GUID in its 32-digit form without hyphens; AnnualPayable uses it
            /// to de-duplicate official entries that lack an OfficialRecordId.
            /// </summary>
            public string Id { get; set; }
            public string Kind { get; set; }
            public string FeeType { get; set; }
            public string Source { get; set; }
            public string OfficialRecordId { get; set; }
            public int YearNo { get; set; }
            public decimal Amount { get; set; }
            public bool? AmountKnown { get; set; }
            /// <summary>
            /// IsHistorical entries are ignored by IsOfficiallyConfirmedYear but still take part in
            /// Evaluate's payable selection.
            /// </summary>
            public bool IsHistorical { get; set; }
            /// <summary>
            /// OfficialInsufficient on an official entry keeps its year unconfirmed, hides the
            /// amount in Evaluate and sets HasUnverifiedHistory.
            /// </summary>
            public bool OfficialInsufficient { get; set; }
            public DateTime? DueDate { get; set; }
            public DateTime? PaymentDate { get; set; }
            /// <summary>
            /// Compared with the patent's LastVerifiedAtUtc: an official annual payable observed
            /// later than the last verification, or with none at all, keeps its year unconfirmed.
            /// </summary>
            public DateTime? ObservedAtUtc { get; set; }
            public FeeRecord() {
                Id = Guid.NewGuid().ToString("N"); Kind = ""; FeeType = ""; Source = ""; OfficialRecordId = "";
            }
        }
        [Serializable]
        public sealed class ReceiptRecord {
            public string Id { get; set; }
            public int YearNo { get; set; }
            public string ReceiptNumber { get; set; }
            public DateTime? IssuedAt { get; set; }
            public string LocalPath { get; set; }
            public string Notes { get; set; }
            public string ContentHash { get; set; }
            public ReceiptRecord() {
                Id = Guid.NewGuid().ToString("N"); ReceiptNumber = ""; LocalPath = ""; Notes = "";
            }
        }
        [Serializable]
        public sealed class DecisionRecord {
            public string Id { get; set; }
            public string Decision { get; set; }
            public DateTime DecidedAtUtc { get; set; }
            public string DecidedBy { get; set; }
            public string Reason { get; set; }
            public string ApprovalFilePath { get; set; }
            public DecisionRecord() {
                // Decision defaults to undecided and DecidedAtUtc to construction time; Evaluate
                // reacts only when LatestDecision yields stop.
                Id = Guid.NewGuid().ToString("N"); Decision = "undecided"; DecidedAtUtc = DateTime.UtcNow;
                DecidedBy = ""; Reason = ""; ApprovalFilePath = "";
            }
        }
        /// <summary>
        /// The default 90/30/7 meets the required ordering, so a new RiskSettings passes Evaluate's
        /// check; a loaded one with, for example, UrgentDays 40 and WatchDays 30 makes Evaluate
        /// throw ArgumentException.
        /// </summary>
        [Serializable]
        public sealed class RiskSettings {
            /// <summary>
            /// 预警阈值：天数 ≤ WatchDays 关注，≤ UrgentDays 催办，≤ CriticalDays 紧急（均含边界）。
            /// 取值须满足：0 ≤ CriticalDays ≤ UrgentDays ≤ WatchDays。
            /// </summary>
            public int WatchDays { get; set; }
            public int UrgentDays { get; set; }
            public int CriticalDays { get; set; }
            public string ThemeMode { get; set; }
            public LedgerViewSettings View { get; set; }
            public List<LedgerSavedView> SavedViews { get; set; }
            public PatentAutomaticSettings Automatic { get; set; }
            public RiskSettings() {
                WatchDays = 90; UrgentDays = 30; CriticalDays = 7; ThemeMode = "system";
                View = new LedgerViewSettings(); SavedViews = new List<LedgerSavedView>();
                Automatic = new PatentAutomaticSettings();
            }
        }
        [Serializable]
        public sealed class PatentAutomaticSettings {
            public bool Enabled { get; set; }
            public string Mode { get; set; }
            public int Hours { get; set; }
            public bool Notify { get; set; }
            public bool Sound { get; set; }
            public bool NightMute { get; set; }
            public string SoundPath { get; set; }
            public PatentAutomaticSettings() {
                Enabled = true; Mode = "startup"; Hours = 6; Notify = true; NightMute = true; SoundPath = "";
            }
            /// <summary>
            /// MemberwiseClone gives an independent copy here because every member is a value type
            /// or an immutable string.
            /// </summary>
            public PatentAutomaticSettings Copy() { return (PatentAutomaticSettings)MemberwiseClone(); }
        }
        // ---- 风险评估结果 ----
                public sealed class RiskResult {
            /// <summary>
            /// Level ∈ critical / urgent / watch / overdue / stopped / archived / terminated / not_applicable / unknown / none。
            /// PaymentStatus 表达缴费状态（unverified、official_paid、manual_paid、terminated、not_applicable），与风险等级正交。
            /// DaysRemaining 为 DueDate 与本地「今天」的日差（见 <see cref="PatentRiskCalculator.Evaluate"/> 的口径说明）。
            /// </summary>
            public string Level { get; set; }
            public string PaymentStatus { get; set; }
            public string Basis { get; set; }
            public DateTime? DueDate { get; set; }
            public int YearNo { get; set; }
            public int? DaysRemaining { get; set; }
            public decimal? Amount { get; set; }
            public bool HasUnverifiedHistory { get; set; }
            /// <summary>
            /// The defaults describe a patent with no due date found; Evaluate's fallback branch
            /// sets the same values explicitly.
            /// </summary>
            public RiskResult() { Level = "unknown"; PaymentStatus = "unverified"; Basis = "no_due_date"; }
        }
        public sealed class PatentStats {
            /// <summary>
            /// Total 为全部案件（含归档）；DueWithin30Days / Overdue 不含归档、终止与停止续费的案件。
            /// </summary>
            public int Total { get; set; }
            /// <summary>
            /// Uses a fixed 30-day window rather than RiskSettings.UrgentDays, so changing the
            /// thresholds does not change this figure.
            /// </summary>
            public int DueWithin30Days { get; set; }
            public int Overdue { get; set; }
            public int Unknown { get; set; }
            public int OfficialPaid { get; set; }
            public int StopRenewal { get; set; }
        }
        public sealed class PatentAlert {
            public string ReminderKind { get; set; }
            public int ThresholdDays { get; set; }
            public bool ManualPaymentPending { get; set; }
            public int? PenaltyDaysRemaining { get; set; }
            public bool NeedsVerification { get; set; }
            public string Key { get; set; }
            public string ApplicationNumber { get; set; }
            public string Title { get; set; }
            public string Level { get; set; }
            public string Basis { get; set; }
            public DateTime DueDate { get; set; }
            public int YearNo { get; set; }
            public int DaysRemaining { get; set; }
        }
        public static partial class PatentRiskCalculator {
            #region Risk evaluation
            /// <summary>
            /// 下一应缴年费与风险评估（<see cref="RiskResult.DaysRemaining"/> = DueDate − 本地今天）：
            /// <code>
            ///   天数 &lt; 0            → overdue
            ///   0 ≤ 天数 ≤ Critical   → critical
            ///   天数 ≤ Urgent         → urgent
            ///   天数 ≤ Watch          → watch
            ///   其余                  → none
            /// </code>
            /// 官方终止状态与授权前状态直接返回；「停止」人工决定或归档优先于上述等级。
            /// 官方来源的应缴优先于其他应缴；没有未确认的应缴时，按申请日与授权日推算下一应缴年度。
            /// </summary>

            public static RiskResult Evaluate(PatentRecord patent, DateTime today, RiskSettings settings) {
                // A null settings falls back to the 90/30/7 defaults; thresholds that break 0 ≤
                // Critical ≤ Urgent ≤ Watch throw rather than give overlapping bands, and equal
                // values are allowed.
                if (patent == null) throw new ArgumentNullException("patent");
                if (settings == null) settings = new RiskSettings();
                if (settings.CriticalDays < 0 || settings.UrgentDays < settings.CriticalDays || settings.WatchDays < settings.UrgentDays) throw new ArgumentException("风险阈值须满足 0 ≤ 紧急 ≤ 催办 ≤ 关注。", "settings");
                RiskResult result = new RiskResult();
                // Official termination returns before any fee is read, so even an archived or
                // stop-decided patent reports terminated.
                if (PatentBilling.IsTerminated(patent)) { result.Level = "terminated"; result.PaymentStatus = "terminated"; result.Basis = "official_terminated"; return result; }
                // A non-empty pre-grant status means no annual fee applies yet; this is the only
                // place where archiving sets the level before the final overrides.
                if (PatentBilling.PreGrantStatus(patent).Length > 0) { result.Level = patent.IsArchived ? "archived" : "not_applicable"; result.PaymentStatus = "not_applicable"; result.Basis = "official_pregrant"; return result; }
                List<FeeRecord> fees = patent.Fees ?? new List<FeeRecord>();
                // Collapses annual payables that have a due date into one entry per YearNo. It
                // then sorts official entries first, earliest due date next and lowest year last.
                // An official payable therefore beats a manual one even when the manual one falls
                // due sooner.
                List<FeeRecord> payables = fees.Where(f => f != null && IsKind(f, "payable") && IsAnnual(f) && f.DueDate.HasValue).GroupBy(f => f.YearNo).Select(group => AnnualPayable(group)).OrderBy(f => IsOfficialSource(f.Source) ? 0 : 1).ThenBy(f => f.DueDate.Value).ThenBy(f => f.YearNo).ToList();
                FeeRecord payable = null;
                // Takes the first manual payable, or the first official payable whose year
                // IsOfficiallyConfirmedYear does not yet treat as paid; official payables for
                // confirmed years are skipped.
                foreach (FeeRecord candidate in payables) { if (!IsOfficialSource(candidate.Source) || !IsOfficiallyConfirmedYear(patent, candidate.YearNo)) { payable = candidate; break; } }
                bool predicted = false;
                // Prediction runs only when no recorded payable survives, and only then are older
                // unconfirmed years reported through HasUnverifiedHistory.
                if (payable == null) { bool unverified; payable = PredictDue(patent, today, out unverified); predicted = payable != null; result.HasUnverifiedHistory = unverified; }
                if (payable == null) {
                    // No payables at all gives unknown with no_due_date; payables that were all
                    // confirmed, with nothing predicted, give none with no_next_due.
                    result.Basis = payables.Count == 0 ? "no_due_date" : "no_next_due";
                    result.Level = payables.Count == 0 ? "unknown" : "none"; result.PaymentStatus = "unverified";
                    // Even with nothing due, reports official_paid when the current anniversary
                    // year is confirmed. Example: application 2020-03-15 and today 2024-03-10 give
                    // 2024 − 2020 + 1 = 5, but the anniversary 2024-03-15 is still ahead, so year
                    // 4 is checked.
                    if (patent.ApplicationDate.HasValue && patent.ApplicationDate.Value.Date <= today.Date) {
                        int year = today.Year - patent.ApplicationDate.Value.Year + 1;
                        DateTime candidateDue = patent.ApplicationDate.Value.AddYears(year - 1);
                        if (candidateDue.Date > today.Date) year--;
                        if (year > 0 && IsOfficiallyConfirmedYear(patent, year)) { result.YearNo = year; result.PaymentStatus = "official_paid"; }
                    }
                } else {
                    // The predicted flag is tested first because a predicted fee carries Source
                    // predicted, which would otherwise read as manual_payable.
                    result.Basis = predicted ? "predicted" : IsOfficialSource(payable.Source) ? "official_payable" : "manual_payable";
                    result.DueDate = payable.DueDate.Value.Date; result.YearNo = payable.YearNo;
                    // Counts whole calendar days, so time of day never shifts the result; a due
                    // date of yesterday gives −1.
                    result.DaysRemaining = (payable.DueDate.Value.Date - today.Date).Days;
                    // The amount is withheld when predicted (PredictDue stores 0), when the office
                    // marked it insufficient, or when PatentBilling.Known rejects it.
                    result.Amount = predicted || payable.OfficialInsufficient || !PatentBilling.Known(payable) ? null : payable.Amount;
                    result.HasUnverifiedHistory |= payable.OfficialInsufficient;
                    // manual_paid only records that a user-entered payment exists for the same
                    // year; it does not lower the level, which still follows the due date.
                    result.PaymentStatus = HasManualPayment(fees, payable) ? "manual_paid" : "unverified";
                    // With the default 90/30/7: 7 days gives critical, 8 and 30 give urgent, 31
                    // gives watch, 91 gives none, and −1 gives overdue.
                    int days = result.DaysRemaining.Value; result.Level = days < 0 ? "overdue" : days <= settings.CriticalDays ? "critical" : days <= settings.UrgentDays ? "urgent" : days <= settings.WatchDays ? "watch" : "none";
                }
                // Runs after the level is set, so a stop decision or archiving replaces it while
                // DueDate and DaysRemaining stay filled; archiving is checked last and wins over
                // stopped.
                if (LatestDecision(patent) == "stop") result.Level = "stopped";
                if (patent.IsArchived) result.Level = "archived";
                return result;
            }
            /// <summary>统计：「状态未知」= 无应缴期限、查询出错或历史有未验证应缴（不含归档与不适用案件）。</summary>

            public static PatentStats Summarize(PatentLedger ledger, DateTime today) {
                // Each non-null patent is evaluated with ledger.Settings, so invalid thresholds
                // make the whole summary throw; a null Patents list gives all-zero stats.
                if (ledger == null) throw new ArgumentNullException("ledger");
                PatentStats stats = new PatentStats();
                foreach (PatentRecord patent in ledger.Patents ?? new List<PatentRecord>()) {
                    if (patent == null) continue;
                    stats.Total++;
                    RiskResult risk = Evaluate(patent, today, ledger.Settings);
                    if (risk.Level == "stopped") stats.StopRenewal++;
                    if (risk.PaymentStatus == "official_paid") stats.OfficialPaid++;
                    // Counts non-archived patents that still owe fees when the level is unknown,
                    // when older years are unverified or when the last query left an error, so one
                    // patent can be counted here and also as overdue.
                    if (!patent.IsArchived && risk.PaymentStatus != "not_applicable" && (risk.Level == "unknown" || risk.HasUnverifiedHistory || !string.IsNullOrWhiteSpace(patent.LastQueryError))) stats.Unknown++;
                    // Never includes stopped or archived cases, because Evaluate replaces their
                    // overdue level.
                    if (risk.Level == "overdue") stats.Overdue++;
                    // Terminated and pre-grant patents have no DaysRemaining and drop out on their
                    // own; stopped and archived ones keep DaysRemaining and need the explicit
                    // level test.
                    if (risk.DaysRemaining.HasValue && risk.DaysRemaining.Value >= 0 && risk.DaysRemaining.Value <= 30 && risk.Level != "stopped" && risk.Level != "archived") stats.DueWithin30Days++;
                }
                return stats;
            }

            private static bool IsKind(FeeRecord fee, string kind) { return string.Equals(fee.Kind, kind, StringComparison.OrdinalIgnoreCase); }
            private static bool IsOfficialSource(string source) { return string.Equals(source, "cnipa", StringComparison.OrdinalIgnoreCase) || string.Equals(source, "official", StringComparison.OrdinalIgnoreCase); }
            private static FeeRecord AnnualPayable(IGrouping<int, FeeRecord> group) {
                // Official entries for the year are de-duplicated by OfficialRecordId, falling
                // back to Id when it is blank, so the same office record stored twice counts once.
                List<FeeRecord> official = group.Where(f => IsOfficialSource(f.Source)).GroupBy(f => string.IsNullOrWhiteSpace(f.OfficialRecordId) ? f.Id : f.OfficialRecordId, StringComparer.Ordinal).Select(g => g.First()).ToList();
                // With no official entry, the earliest-due record itself is returned, not a new
                // object.
                if (official.Count == 0) return group.OrderBy(f => f.DueDate.Value).First();
                // Distinct official records for one year merge into a single synthetic cnipa
                // payable. It takes the earliest due date and the summed amount. It is
                // insufficient if any record is, and known only if all are. Example: records of
                // 900 and 100 for year 3 give Amount 1000.
                return new FeeRecord { Kind = "payable", Source = "cnipa", FeeType = "年费", YearNo = group.Key, DueDate = official.Min(f => f.DueDate.Value), Amount = official.Sum(f => f.Amount), OfficialInsufficient = official.Any(f => f.OfficialInsufficient), AmountKnown = official.All(PatentBilling.Known) };
            }

            #endregion
            #region Payment prediction and official-evidence rules

            private static FeeRecord PredictDue(PatentRecord patent, DateTime today, out bool olderUnverified) {
                olderUnverified = false;
                // Needs both dates and a grant date between the application date and today; an
                // unrecognized patent type gives a maximum of 0 and no prediction.
                if (!patent.ApplicationDate.HasValue || !patent.GrantDate.HasValue) return null;
                DateTime application = patent.ApplicationDate.Value.Date, grant = patent.GrantDate.Value.Date;
                if (grant < application || grant > today.Date) return null;
                int max = MaxOrdinaryYear(patent); if (max == 0) return null;
                // Year 1 is never predicted. firstUnpaid is the first year whose anniversary
                // (application date plus year − 1 years) falls after grant. Example: application
                // 2018-05-10, grant 2020-08-01: year 3's 2020-05-10 is before grant and year 4's
                // 2021-05-10 is after, so firstUnpaid is 4.
                int firstUnpaid = 2; for (; firstUnpaid <= max && application.AddYears(firstUnpaid - 1) <= grant; firstUnpaid++) {}
                if (firstUnpaid > max) return null;
                // current is the first year whose anniversary is still after today, and lastDue is
                // the latest anniversary already reached. Continuing with today 2024-07-01: year
                // 7's 2024-05-10 has passed and year 8's 2025-05-10 has not, so current is 8 and
                // lastDue is 7.
                int current = firstUnpaid; for (; current <= max && application.AddYears(current - 1) <= today.Date; current++) {}
                int lastDue = current - 1;
                // For six months after lastDue's anniversary, an unconfirmed lastDue stays the fee
                // due; otherwise the next anniversary is. In the example, 2024-07-01 is before
                // 2024-11-10, so an unconfirmed year 7 is returned due 2024-05-10, and Evaluate
                // reports it overdue at −52 days.
                int due = lastDue >= firstUnpaid && today.Date <= application.AddYears(lastDue - 1).AddMonths(6) && !IsOfficiallyConfirmedYear(patent, lastDue) ? lastDue : current;
                // Any unconfirmed year from firstUnpaid up to the chosen year flags older
                // unverified history; in the example that is years 4 to 6.
                for (int year = firstUnpaid; year < due; year++) if (!IsOfficiallyConfirmedYear(patent, year)) { olderUnverified = true; break; }
                // Nothing is predicted past the type's last ordinary year, although
                // olderUnverified may already be set.
                if (due > max) return null;
                return new FeeRecord { Kind = "payable", Source = "predicted", FeeType = "年费", YearNo = due, Amount = 0M, DueDate = application.AddYears(due - 1) };
            }
            private static int MaxOrdinaryYear(PatentRecord patent) {
                // Type names are matched in Chinese or English in this order, so a type naming
                // both a utility model and a design counts as 10 years. Designs get 10 years
                // before 2021-06-01 and 15 from then on. ApplicationDate.Value is read unchecked
                // because PredictDue has already required it.
                string type = (patent.PatentType ?? "").Trim();
                if (type.IndexOf("实用新型", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("utility model", StringComparison.OrdinalIgnoreCase) >= 0) return 10;
                if (type.IndexOf("外观设计", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("design", StringComparison.OrdinalIgnoreCase) >= 0) return patent.ApplicationDate.Value.Date < new DateTime(2021, 6, 1) ? 10 : 15;
                if (type.IndexOf("发明", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("invention", StringComparison.OrdinalIgnoreCase) >= 0) return 20;
                return 0;
            }
            /// <summary>
            /// 按年判断是否已官方确认缴费：官方缺费或查询后新观察到的官方应缴即为未确认；逐年官方已缴即为确认；
            /// 否则要求最近查询成功、有缴费观察且无滞纳金和未缴应缴。
            /// </summary>
            public static bool IsOfficiallyConfirmedYear(PatentRecord patent, int yearNo) {
                List<CnipaYearAssessment> years = patent.OfficialAnnualYears ?? new List<CnipaYearAssessment>();
                // Checks run in order and the first hit decides; a current official entry marked
                // insufficient for the year always means unconfirmed, even when the year is
                // recorded official_paid.
                if ((patent.Fees ?? new List<FeeRecord>()).Any(f => f != null && !f.IsHistorical && f.YearNo == yearNo && f.OfficialInsufficient && IsOfficialSource(f.Source))) return false;
                // A current official annual payable seen after the last verification, or with none
                // at all, keeps the year open. So does any such payable while the last query
                // returned partial_response.
                if ((patent.Fees ?? new List<FeeRecord>()).Any(f => f != null && !f.IsHistorical && f.YearNo == yearNo && IsKind(f, "payable") && IsOfficialSource(f.Source) && IsAnnual(f) && (patent.LastQueryError == "partial_response" || (f.ObservedAtUtc.HasValue && (!patent.LastVerifiedAtUtc.HasValue || f.ObservedAtUtc.Value > patent.LastVerifiedAtUtc.Value))))) return false;
                bool individual = years.Any(y => y != null && y.YearNo == yearNo && y.Status == "official_paid");
                // A per-year official_paid assessment confirms the year without needing a clean
                // recent query.
                if (individual) return true;
                // Otherwise confirmation needs all of these: a successful verification with no
                // error, and a payment_observed assessment with a positive paid amount and nothing
                // payable. There must also be no penalty tier for this year or for year 0, which
                // applies to every year, and no current annual payable from any source.
                if (!patent.LastVerifiedAtUtc.HasValue || !string.IsNullOrWhiteSpace(patent.LastQueryError)) return false;
                if (!years.Any(y => y != null && y.YearNo == yearNo && y.Status == "payment_observed" && y.PaidAmount > 0M && (!y.PayableAmount.HasValue || y.PayableAmount.Value == 0M))) return false;
                if ((patent.OfficialPenaltyTiers ?? new List<CnipaPenaltyTier>()).Any(t => t != null && (t.YearNo == yearNo || t.YearNo == 0) && t.PenaltyAmount > 0M)) return false;
                return !(patent.Fees ?? new List<FeeRecord>()).Any(f => f != null && !f.IsHistorical && f.YearNo == yearNo && f.Kind == "payable" && IsAnnual(f));
            }
            /// <summary>按申请日周年计算当前年度；无申请日或申请日晚于今天时为 0。</summary>
            public static int CurrentAnnualYear(PatentRecord patent, DateTime today) {
                // Example: application 2019-02-28 and today 2024-02-27 give 2024 − 2019 + 1 = 6,
                // but the anniversary 2024-02-28 is after today, so the result is 5; a day later
                // it is 6.
                if (!patent.ApplicationDate.HasValue || patent.ApplicationDate.Value.Date > today.Date) return 0;
                int result = today.Year - patent.ApplicationDate.Value.Year + 1;
                DateTime due = patent.ApplicationDate.Value.AddYears(result - 1);
                if (due.Date > today.Date) result--;
                return result;
            }
            /// <summary>
            /// An entry counts as an annual fee when YearNo is positive, FeeType does not mention a
            /// late fee, and FeeType is blank or mentions an annual fee; so a blank type counts as
            /// annual while a late fee never does.
            /// </summary>
            private static bool IsAnnual(FeeRecord fee) { return fee.YearNo > 0 && !(!string.IsNullOrWhiteSpace(fee.FeeType) && (fee.FeeType.IndexOf("滞纳", StringComparison.OrdinalIgnoreCase) >= 0 || fee.FeeType.IndexOf("late fee", StringComparison.OrdinalIgnoreCase) >= 0)) && (string.IsNullOrWhiteSpace(fee.FeeType) || fee.FeeType.IndexOf("年费", StringComparison.OrdinalIgnoreCase) >= 0 || fee.FeeType.IndexOf("annual", StringComparison.OrdinalIgnoreCase) >= 0); }
            private static bool SamePeriod(FeeRecord paid, FeeRecord payable) {
                // Only the paid side is tested with IsAnnual; every payable reaching here is
                // annual already, whether filtered, merged or predicted.
                return paid.YearNo > 0 && payable.YearNo > 0 && paid.YearNo == payable.YearNo && IsAnnual(paid);
            }
            private static bool HasManualPayment(IEnumerable<FeeRecord> fees, FeeRecord payable) {
                // Any manual_paid annual entry for the same year counts, whatever its date or
                // amount.
                return fees.Any(f => f != null && IsKind(f, "manual_paid") && SamePeriod(f, payable));
            }
            #endregion
        }
    }
}
