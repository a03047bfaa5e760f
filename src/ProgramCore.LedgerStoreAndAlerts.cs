/*
 * Keeps a patent ledger file with guarded, lock-protected read and write operations, and decides
 * which fee reminders to raise. Every public read or write enters BackupDataGuard and then a named
 * mutex derived from the data path, so several processes using the same directory take turns.
 * Writes go through Update, which loads the ledger, applies a caller's change, validates it,
 * writes it and may flag an automatic backup. Reminders follow a claim cycle: TakeDueAlerts stamps
 * each alert as claimed, then the caller either confirms delivery with ConfirmAlertClaims or frees
 * the claim with ReleaseAlertClaims so it can be raised again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class PatentRiskCalculator
        {
            /// <summary>
            /// Picks the decision with the newest DecidedAtUtc, skipping a null list or null
            /// entries, and returns it trimmed and lowercased. A missing decision or a null
            /// Decision text both give "undecided". Because OrderByDescending is stable, entries
            /// with equal timestamps resolve to the one listed first.
            /// </summary>
            private static string LatestDecision(PatentRecord patent)
            {
                var latest = (patent.Decisions ?? new List<DecisionRecord>())
                    .Where(d => d != null)
                    .OrderByDescending(d => d.DecidedAtUtc)
                    .FirstOrDefault();
                return (latest == null ? "undecided" : (latest.Decision ?? "undecided").Trim().ToLowerInvariant());
            }
        }

        public sealed partial class PatentStore
        {
            private const int CurrentSchemaVersion = 1;
            private readonly string dataDirectory;
            private readonly string dataPath;
            private readonly string backupPath;
            /// <summary>
            /// Name of the cross-process mutex that serialises every load and write of this
            /// directory's ledger.
            /// </summary>
            private readonly string mutexName;
            public PatentStore(string dataDirectory)
            {
                if (string.IsNullOrWhiteSpace(dataDirectory)) throw new ArgumentException("动作数据目录不能为空。", "dataDirectory");
                // The path is made absolute first, so relative spellings of one directory yield
                // the same data path and therefore the same mutex name.
                this.dataDirectory = Path.GetFullPath(dataDirectory);
                this.dataPath = Path.Combine(this.dataDirectory, "patents.xml");
                this.backupPath = dataPath + ".bak";
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // Hashing the uppercased path makes paths that differ only in letter case
                    // share one lock. The first 16 bytes of the SHA-256 hash become 32 hex
                    // characters after the dashes are removed, and the Local\ prefix scopes the
                    // mutex to the current session.
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(dataPath.ToUpperInvariant()));
                    this.mutexName = @"Local\PatentFeeMonitor." + BitConverter.ToString(hash, 0, 16).Replace("-", "");
                }
            }
            public string DataDirectory { get { return dataDirectory; } }
            /// <summary>
            /// Checks an arbitrary ledger file by reading it through ReadValidatedFile, which
            /// reports problems by throwing. It takes neither the backup guard nor the mutex.
            /// </summary>
            public static void ValidateLedgerFile(string path)
            {
                if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("台账文件路径不能为空。", "path");
                ReadValidatedFile(path);
            }
            public PatentLedger Load()
            {
                // The backup guard is entered before the mutex in Load, Update and TakeDueAlerts
                // alike, so all three acquire them in the same order.
                using (BackupDataGuard.Enter(dataDirectory))
                using (var mutex = new Mutex(false, mutexName))
                {
                    Lock(mutex);
                    try { return LoadUnlocked(); }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            /// <summary>
            /// Every change runs as load, mutate, stamp, validate, write while the lock is held. If
            /// mutate or Validate throws, nothing is written and the mutex is still released.
            /// </summary>
            public PatentLedger Update(Action<PatentLedger> mutate)
            {
                if (mutate == null) throw new ArgumentNullException("mutate");
                using (BackupDataGuard.Enter(dataDirectory))
                using (var mutex = new Mutex(false, mutexName))
                {
                    Lock(mutex);
                    try
                    {
                        var ledger = LoadUnlocked();
                        var backupEnabled = PatentAutomaticBackup.Enabled(dataDirectory);
                        var beforePatents = ledger.Patents.Count;
                        // The settings fingerprint is built only when automatic backup is on. It
                        // is the hash of the serialised settings with the receipt archive
                        // directory appended, so a change to either one shows up as a different
                        // string.
                        var beforeSettings = backupEnabled ? PatentBackup.Hash(PatentBackup.Serialize(ledger.Settings)) + ledger.ReceiptArchiveDirectory : "";
                        mutate(ledger);
                        ledger.LastUpdatedAtUtc = DateTime.UtcNow;
                        Validate(ledger);
                        WriteUnlocked(ledger);
                        // A backup is flagged only when the patent count grew or the fingerprint
                        // changed. Edits to existing patents alone do not flag one.
                        if (backupEnabled && (ledger.Patents.Count > beforePatents || beforeSettings != PatentBackup.Hash(PatentBackup.Serialize(ledger.Settings)) + ledger.ReceiptArchiveDirectory))
                            PatentAutomaticBackup.MarkChanged(dataDirectory);
                        return ledger;
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            public void UpsertPatent(PatentRecord record)
            {
                // Any exception from MergeImported aborts the Update, so a conflicting import
                // leaves the stored ledger untouched.
                Update(delegate(PatentLedger ledger) { MergeImported(ledger, record); });
            }
            /// <summary>
            /// Merges an imported record by normalised application number. A new number adds the
            /// whole record. A known one only fills fields that are blank or missing, never
            /// overwrites them, and can set IsArchived but never clear it. At most one manual
            /// payable fee may come in, and it is added only when no fee conflicts with it.
            /// </summary>
            public static void MergeImported(PatentLedger ledger, PatentRecord record)
            {
                if (ledger == null) throw new ArgumentNullException("ledger");
                if (record == null) throw new ArgumentNullException("record");
                if (ledger.Patents == null) ledger.Patents = new List<PatentRecord>();
                var key = NormalizeApplicationNumber(record.ApplicationNumber);
                if (key.Length == 0) throw new ArgumentException("申请号不能为空。", "record");
                EnsureCollections(record);
                var incomingAll = record.Fees.Where(IsManualPayable).ToList();
                if (incomingAll.Count > 1) throw new InvalidDataException("同一专利只能导入一条当前人工年费期限。");
                // The incoming manual fee is checked against the imported record's own dates here,
                // and again at 118 against the existing patent's dates after the merge, which may
                // have filled in an application or grant date.
                if (incomingAll.Count == 1) ValidateManualPayable(incomingAll[0], record);
                var existing = ledger.Patents.FirstOrDefault(p => NormalizeApplicationNumber(p.ApplicationNumber) == key);
                if (existing == null) { ledger.Patents.Add(record); return; }
                EnsureCollections(existing);
                if (string.IsNullOrWhiteSpace(existing.Title)) existing.Title = record.Title ?? "";
                if (string.IsNullOrWhiteSpace(existing.PatentType)) existing.PatentType = record.PatentType ?? "";
                if (string.IsNullOrWhiteSpace(existing.Applicant)) existing.Applicant = record.Applicant ?? "";
                if (string.IsNullOrWhiteSpace(existing.Inventors)) existing.Inventors = record.Inventors ?? "";
                if (string.IsNullOrWhiteSpace(existing.Owner)) existing.Owner = record.Owner ?? "";
                if (string.IsNullOrWhiteSpace(existing.LegalStatus)) existing.LegalStatus = record.LegalStatus ?? "";
                if (!existing.ApplicationDate.HasValue) existing.ApplicationDate = record.ApplicationDate;
                if (!existing.GrantDate.HasValue) existing.GrantDate = record.GrantDate;
                if (string.IsNullOrWhiteSpace(existing.Notes)) existing.Notes = record.Notes ?? "";
                if (record.IsArchived) existing.IsArchived = true;
                if (incomingAll.Count == 0) return;
                var incoming = incomingAll[0];
                ValidateManualPayable(incoming, existing);
                // Only official payable annual fees for the same year are compared. An existing
                // official record takes priority, so a matching manual fee is dropped silently at
                // 123, and a mismatching one is rejected.
                var officialSameYear = existing.Fees.Where(f => f != null &&
                    String.Equals(f.Kind, "payable", StringComparison.OrdinalIgnoreCase) &&
                    IsOfficialFeeSource(f.Source) && IsAnnualFee(f) && f.YearNo == incoming.YearNo).ToList();
                if (officialSameYear.Any(f => !SameOfficialPayable(f, incoming))) throw new InvalidDataException("申请号 " + record.ApplicationNumber + " 的人工期限与同年度官方应缴记录冲突，请在台账中核对。");
                if (officialSameYear.Count > 0) return;
                var sameSource = existing.Fees.Where(IsManualPayable).ToList();
                // Re-importing an identical manual fee changes nothing, and a different one is
                // refused. For example, an existing year-3 fee of 900 and an incoming year-3 fee
                // of 1200 with the same due date fail SamePayable and throw.
                if (sameSource.Count > 1 || (sameSource.Count == 1 && !SamePayable(sameSource[0], incoming))) throw new InvalidDataException("申请号 " + record.ApplicationNumber + " 已有不同的人工年费期限，请在台账中确认后修改。");
                if (sameSource.Count == 0) existing.Fees.Add(incoming);
            }
            private static bool IsManualPayable(FeeRecord fee)
            { return fee != null && String.Equals(fee.Kind, "payable", StringComparison.OrdinalIgnoreCase) && String.Equals(fee.Source, "manual", StringComparison.OrdinalIgnoreCase); }
            private static bool IsOfficialFeeSource(string source)
            { return String.Equals(source, "cnipa", StringComparison.OrdinalIgnoreCase) || String.Equals(source, "official", StringComparison.OrdinalIgnoreCase); }
            private static bool SamePayable(FeeRecord left, FeeRecord right)
            { return left.YearNo == right.YearNo && left.DueDate.HasValue && right.DueDate.HasValue && left.DueDate.Value.Date == right.DueDate.Value.Date && left.Amount == right.Amount; }
            /// <summary>
            /// Unlike SamePayable, a zero or negative amount on either side counts as unknown and
            /// matches. For example, an official fee of 900 and a manual fee of 0 with the same
            /// year and due date agree.
            /// </summary>
            private static bool SameOfficialPayable(FeeRecord official, FeeRecord manual)
            {
                return official.YearNo == manual.YearNo && official.DueDate.HasValue && manual.DueDate.HasValue && official.DueDate.Value.Date == manual.DueDate.Value.Date && (manual.Amount <= 0 || official.Amount <= 0 || official.Amount == manual.Amount);
            }
            /// <summary>
            /// A blank fee type counts as annual. Otherwise the type must mention the annual-fee
            /// word or "annual" and must not contain the late-fee word.
            /// </summary>
            private static bool IsAnnualFee(FeeRecord fee)
            {
                return String.IsNullOrWhiteSpace(fee.FeeType) ||
                    ((fee.FeeType.IndexOf("滞纳", StringComparison.OrdinalIgnoreCase) < 0) &&
                     ((fee.FeeType.IndexOf("年费", StringComparison.OrdinalIgnoreCase) >= 0) ||
                      (fee.FeeType.IndexOf("annual", StringComparison.OrdinalIgnoreCase) >= 0)));
            }
            private static void ValidateManualPayable(FeeRecord fee, PatentRecord patent)
            {
                // A year must be between 1 and 99, a due date must be present, the amount must not
                // be negative, and the due date must fall strictly after both the application date
                // and the grant date when those are known.
                if (fee.YearNo < 1 || fee.YearNo > 99 || !fee.DueDate.HasValue || fee.Amount < 0 || (patent.ApplicationDate.HasValue && fee.DueDate.Value.Date <= patent.ApplicationDate.Value.Date) || (patent.GrantDate.HasValue && fee.DueDate.Value.Date <= patent.GrantDate.Value.Date))
                    throw new InvalidDataException("人工年费期限的年度、截止日或金额无效。");
            }
            /// <summary>
            /// Claims each reminder due today and saves the claim stamps before returning the
            /// alerts. A key already stamped is skipped if that stamp is untracked, delivered, or
            /// claimed within the last 15 minutes. An undelivered claim older than that is replaced
            /// and raised again.
            /// </summary>
            public List<PatentAlert> TakeDueAlerts(DateTime localToday)
            {
                using (BackupDataGuard.Enter(dataDirectory))
                using (var mutex = new Mutex(false, mutexName))
                {
                    Lock(mutex);
                    try
                    {
                        var ledger = LoadUnlocked();
                        var alerts = new List<PatentAlert>();
                        foreach (var patent in ledger.Patents)
                        {
                            var alert = CreateReminder(patent, localToday, ledger.Settings);
                            if (alert == null) continue;
                            var key = alert.Key;
                            if (patent.AlertHistory.Any(a => a != null && a.Key == key && (!a.DeliveryTracked || a.DeliveredAtUtc.HasValue || a.ClaimedAtUtc > DateTime.UtcNow.AddMinutes(-15)))) continue;
                            // A same-schedule candidate awaiting a durable delivery can be retried.
                            patent.AlertHistory.RemoveAll(a => a != null && a.Key == key);
                            patent.AlertHistory.Add(new AlertStamp { Key = key, LocalDate = localToday.Date, ClaimedAtUtc = DateTime.UtcNow, DeliveryTracked = true });
                            // Stamps whose local date is more than 60 days before today are
                            // pruned, along with null entries.
                            patent.AlertHistory.RemoveAll(a => a == null || a.LocalDate.Date < localToday.Date.AddDays(-60));
                            alerts.Add(alert);
                        }
                        // The ledger is written only when at least one alert was claimed, so a day
                        // with no reminders leaves the file unchanged.
                        if (alerts.Count > 0) { ledger.LastUpdatedAtUtc = DateTime.UtcNow; Validate(ledger); WriteUnlocked(ledger); }
                        return alerts;
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            /// <summary>
            /// Builds at most one reminder per patent from PatentBilling's evaluation. No reminder
            /// is made for archived, stopped, terminated or officially paid patents, or when there
            /// is no due date. The level must end up urgent, critical or overdue, otherwise null is
            /// returned.
            /// </summary>
            internal static PatentAlert CreateReminder(PatentRecord patent, DateTime today, RiskSettings settings)
            {
                var bill = PatentBilling.Evaluate(patent, today, settings);
                var result = bill.Risk;
                if (patent.IsArchived || result.Level == "stopped" || result.Level == "terminated" || bill.OfficialPaid || !result.DueDate.HasValue) return null;
                // A null settings value is replaced with defaults before the thresholds below are
                // read.
                settings = settings ?? new RiskSettings();
                var alert = new PatentAlert { ApplicationNumber = patent.ApplicationNumber, Title = patent.Title, YearNo = result.YearNo, Basis = result.Basis, DueDate = result.DueDate.Value, DaysRemaining = result.DaysRemaining.Value, Level = result.Level, ReminderKind = "due", ManualPaymentPending = result.PaymentStatus == "manual_paid", NeedsVerification = result.HasUnverifiedHistory || result.PaymentStatus == "manual_paid" };
                var scheduleToken = "";
                if (result.Basis == "official_payable" && result.YearNo > 0 && bill.Annual.HasValue && !bill.OfficialPaid)
                {
                    var officialTiers = (patent.OfficialPenaltyTiers ?? new List<CnipaPenaltyTier>()).Where(t => t != null).ToList();
                    var currentPenalty = officialTiers.Where(t => t.YearNo == result.YearNo && t.PeriodStart.Date <= today.Date && t.PeriodEnd.Date >= today.Date).ToList();
                    // A penalty already running needs a positive billed penalty and exactly one
                    // official tier for this year covering today. The alert then points at that
                    // tier's start and is always critical.
                    if ((bill.Penalty ?? 0) > 0 && currentPenalty.Count == 1)
                    {
                        alert.ReminderKind = "penalty_started";
                        alert.Level = "critical";
                        alert.DueDate = currentPenalty[0].PeriodStart.Date;
                        alert.DaysRemaining = (alert.DueDate - today.Date).Days;
                        scheduleToken = "|penalty_started|" + currentPenalty[0].PenaltyAmount.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        var upcoming = officialTiers.Where(t => t.YearNo == result.YearNo && t.PenaltyAmount > 0).OrderBy(t => t.PeriodStart).ToList();
                        var next = upcoming.FirstOrDefault();
                        // An upcoming penalty is trusted only if the earliest positive tier starts
                        // in the future, has a valid range, was computed from the same annual
                        // amount as the bill, and no other tier for this year or for year 0
                        // overlaps its start.
                        if (next != null && next.PeriodStart.Date > today.Date && next.PeriodEnd.Date >= next.PeriodStart.Date && next.AnnualBaseAmount == (bill.Annual ?? 0) && !officialTiers.Any(t => t != next && (t.YearNo == result.YearNo || t.YearNo == 0) && t.PeriodStart.Date <= next.PeriodStart.Date && t.PeriodEnd.Date >= next.PeriodStart.Date))
                        {
                            var watchDays = (next.PeriodStart.Date - today.Date).Days;
                            if (watchDays <= settings.UrgentDays) { alert.PenaltyDaysRemaining = watchDays; scheduleToken = "|penalty_upcoming|" + next.PeriodStart.ToString("yyyyMMdd", CultureInfo.InvariantCulture); }
                            // For example, with UrgentDays 30 and CriticalDays 7, a fee due in 40
                            // days whose penalty starts in 20 becomes penalty_upcoming: the level
                            // is urgent and DaysRemaining is 20. If the penalty started in 35,
                            // only PenaltyDaysRemaining would be set.
                            if (watchDays <= settings.UrgentDays && watchDays < alert.DaysRemaining)
                            {
                                alert.ReminderKind = "penalty_upcoming";
                                alert.DueDate = next.PeriodStart.Date;
                                alert.DaysRemaining = watchDays;
                                alert.Level = watchDays <= settings.CriticalDays ? "critical" : "urgent";
                                scheduleToken = "|penalty_upcoming|" + next.PenaltyAmount.ToString(CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
                if (alert.Level != "urgent" && alert.Level != "critical" && alert.Level != "overdue") return null;
                // Every level other than urgent, including overdue, reports CriticalDays as its
                // threshold.
                alert.ThresholdDays = alert.Level == "urgent" ? settings.UrgentDays : settings.CriticalDays;
                // The key joins the year, due date, level with an optional review suffix plus the
                // schedule token, and today's date. Because today is part of it, the same schedule
                // gets a fresh key each local day, while a change of level, amount or penalty
                // start inside one day also gives a new key.
                alert.Key = String.Join("|", new[] { alert.YearNo.ToString(CultureInfo.InvariantCulture), alert.DueDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture), alert.Level + (alert.NeedsVerification ? "_review" : "") + scheduleToken, today.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) });
                return alert;
            }
            public void ReleaseAlertClaim(string applicationNumber, string alertKey)
            { ReleaseAlertClaims(new[] { new PatentAlert { ApplicationNumber = applicationNumber, Key = alertKey } }); }
            /// <summary>
            /// Marks matching tracked stamps as delivered, which stops TakeDueAlerts from ever
            /// re-raising that key. Alerts whose patent is no longer in the ledger are ignored.
            /// </summary>
            public void ConfirmAlertClaims(IEnumerable<PatentAlert> alerts)
            {
                var pending = alerts.ToList();
                if (pending.Count == 0) return;
                Update(delegate(PatentLedger ledger)
                {
                    foreach (var alert in pending)
                    {
                        var patent = ledger.Patents.FirstOrDefault(p => NormalizeApplicationNumber(p.ApplicationNumber) == NormalizeApplicationNumber(alert.ApplicationNumber));
                        if (patent == null) continue;
                        foreach (var stamp in patent.AlertHistory.Where(a => a != null && a.Key == alert.Key && a.DeliveryTracked)) stamp.DeliveredAtUtc = DateTime.UtcNow;
                    }
                });
            }
            /// <summary>
            /// Removes the stamps for the given keys so the next TakeDueAlerts can claim them
            /// again. Keys are grouped by normalised number before the lock is taken. Null alerts
            /// are skipped, but a blank number or key throws before anything is written.
            /// </summary>
            public void ReleaseAlertClaims(IEnumerable<PatentAlert> alerts)
            {
                if (alerts == null) throw new ArgumentNullException("alerts");
                var claims = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                foreach (var alert in alerts)
                {
                    if (alert == null) continue;
                    var number = NormalizeApplicationNumber(alert.ApplicationNumber);
                    if (number.Length == 0 || String.IsNullOrWhiteSpace(alert.Key)) throw new ArgumentException("提醒标记或申请号为空。", "alerts");
                    HashSet<string> keys;
                    if (!claims.TryGetValue(number, out keys)) { keys = new HashSet<string>(StringComparer.Ordinal); claims.Add(number, keys); }
                    keys.Add(alert.Key);
                }
                if (claims.Count == 0) return;
                Update(delegate(PatentLedger ledger)
                {
                    foreach (var patent in ledger.Patents)
                    {
                        HashSet<string> keys;
                        if (claims.TryGetValue(NormalizeApplicationNumber(patent.ApplicationNumber), out keys)) patent.AlertHistory.RemoveAll(a => a != null && keys.Contains(a.Key));
                    }
                });
            }
            /// <summary>
            /// Stores a sanitised failure kind and a UTC time on the patent. An unknown application
            /// number throws inside the update, so nothing is saved.
            /// </summary>
            public void RecordQueryFailure(string applicationNumber, string failureKind)
            {
                var key = NormalizeApplicationNumber(applicationNumber);
                if (key.Length == 0) throw new ArgumentException("申请号不能为空。", "applicationNumber");
                var safeKind = SafeFailureKind(failureKind);
                Update(delegate(PatentLedger ledger)
                {
                    var patent = ledger.Patents.FirstOrDefault(p => NormalizeApplicationNumber(p.ApplicationNumber) == key);
                    if (patent == null) throw new InvalidOperationException("台账中找不到该申请号。");
                    patent.LastQueryError = safeKind;
                    patent.LastQueryErrorAtUtc = DateTime.UtcNow;
                });
            }
            private static string SafeFailureKind(string value)
            {
                var kind = (value ?? "").Trim().ToLowerInvariant();
                switch (kind)
                {
                    case "auth_required": case "login_required": case "auth_expired": case "challenge_required": case "network_error": case "service_error": case "service_400": case "service_412": case "schema_changed": case "invalid_response": case "rate_limited": case "timeout": case "http_error": case "permission_denied": case "scheduler_write_failed": return kind;
                }
                // Accepts "http_" followed by three digits, for example "http_503".
                if (kind.Length == 8 && kind.StartsWith("http_", StringComparison.Ordinal) && kind.Substring(5).All(Char.IsDigit)) return kind;
                // Any other value is kept only if OfficialLoginStates.Values contains it;
                // everything else becomes "unknown".
                return OfficialLoginStates.Values.Contains(kind) && !String.IsNullOrEmpty(kind) ? kind : "unknown";
            }
            /// <summary>
            /// Reduces the many ways an application number can be written to one comparison key.
            /// NFKC turns full-width characters into their plain forms, a leading apostrophe and
            /// one leading label are dropped, whitespace, dots and hyphens are removed, and one CN
            /// or ZL prefix is stripped. For example, "cn 12-34.5" becomes "12345".
            /// </summary>
            public static string NormalizeApplicationNumber(string value)
            {
                if (String.IsNullOrWhiteSpace(value)) return "";
                string normalized = value.Normalize(NormalizationForm.FormKC).Trim().ToUpperInvariant();
                if (normalized.StartsWith("'", StringComparison.Ordinal)) normalized = normalized.Substring(1).TrimStart();
                foreach (var label in new[] { "专利申请号", "申请编号", "申请号", "专利号" })
                {
                    if (normalized.StartsWith(label, StringComparison.Ordinal)) { normalized = normalized.Substring(label.Length).TrimStart(' ', ':', '：'); break; }
                }
                var builder = new StringBuilder();
                foreach (char ch in normalized) if (!Char.IsWhiteSpace(ch) && ch != '.' && ch != '-') builder.Append(ch);
                normalized = builder.ToString();
                if (normalized.StartsWith("CN", StringComparison.Ordinal) || normalized.StartsWith("ZL", StringComparison.Ordinal)) normalized = normalized.Substring(2);
                return normalized;
            }
            /// <summary>
            /// WaitOne gives up after 15 seconds with a TimeoutException. When it throws
            /// AbandonedMutexException, the caller already owns the mutex, so the operation
            /// continues and the finally blocks still release it.
            /// </summary>
            private static void Lock(Mutex mutex)
            { try { if (!mutex.WaitOne(TimeSpan.FromSeconds(15))) throw new TimeoutException("台账正在由另一实例写入，请稍后重试。"); } catch (AbandonedMutexException) { } }
        }
    }
}
