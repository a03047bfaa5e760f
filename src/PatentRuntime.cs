/*
 * Turns the stored query state into a progress snapshot, decides per patent whether an official
 * query should run, and keeps that state in one XML file shared by processes.
 * OfficialQueryProgress.FromState only reads a loaded state and never writes it back. It counts
 * item statuses, builds one stage row per account, and estimates the remaining time.
 * OfficialQueryPolicy.MakeItem builds one job item per patent and picks a priority and a skip
 * reason; it uses RefreshDays and the Needs* checks to tell whether cached data is still fresh.
 * OfficialQueryStateStore serializes every load, update and backup restore behind a named mutex,
 * validates the state on both read and write, and writes through a temporary file so the previous
 * file is kept as a .bak copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace PatentRuntime {
    public static partial class ProgramCore {
    [Serializable]
    public sealed partial class OfficialQueryDiagnosticEvent {
        public DateTime TimeUtc { get; set; }
        public string JobId { get; set; }
        public string PatentKey { get; set; }
        public string RequestId { get; set; }
        public string RunId { get; set; }
    }
    public sealed partial class OfficialQueryProgress {
        readonly List<OfficialAccountProgress> accounts = new List<OfficialAccountProgress>();
        /// <summary>
        /// A missing job yields status "none" with zero counts, and null Items yields only the
        /// header fields. When workerActive is false, account stages report the job status instead
        /// of live request stages.
        /// </summary>
        internal static OfficialQueryProgress FromState(OfficialQueryState state, bool workerActive = true) {
            var result = new OfficialQueryProgress { JobId = state.Job == null ? "" : state.Job.Id, Status = state.Job == null ? "none" : state.Job.Status, BlockReason = state.Job == null ? "" : state.Job.BlockReason, BlockUntilUtc = state.Job == null ? (DateTime?)null : state.Job.BlockUntilUtc, CurrentApplicationNumber = "" };
            if (state.Job == null || state.Job.Items == null) return result;
            result.FeesOnly = state.Job.SettingsSnapshot != null && state.Job.SettingsSnapshot.FeesOnly;
            result.AutomaticRecheck = state.Job.AutomaticRecheckStarted;
            result.AutomaticRecheckNotBeforeUtc = state.Job.AutomaticRecheckNotBeforeUtc;
            result.ParallelAccounts = state.Job.SettingsSnapshot != null && state.Job.SettingsSnapshot.ParallelAccounts;
            result.ParallelAccountCount = result.ParallelAccounts ? (state.Job.AccountSessions ?? new List<OfficialAccountSession>()).Count : 1;
            var current = OfficialAccountProfile.List(state).FirstOrDefault(p => p.Id == (state.Job.AccountId ?? "legacy"));
            result.AccountName = current == null ? "当前账号" : current.Name;
            // In parallel mode the name lists every session's account, joined with " / ". Session
            // ids that match no profile are left out, so the text can be empty.
            if (result.ParallelAccounts) result.AccountName = string.Join(" / ", (state.Job.AccountSessions ?? new List<OfficialAccountSession>()).Select(s => OfficialAccountProfile.List(state).FirstOrDefault(p => p.Id == s.AccountId)).Where(p => p != null).Select(p => p.Name));
            if (state.Job.Status == "blocked") {
                // Only accounts that own a failed item whose ResultCode equals the job's
                // BlockReason count as blocked. Items with no AccountId belong to the job's
                // AccountId, or to "legacy" when that is null as well.
                var blockedAccounts = state.Job.Items.Where(i => i.Status == "failed" && i.ResultCode == state.Job.BlockReason).Select(i => string.IsNullOrEmpty(i.AccountId) ? (state.Job.AccountId ?? "legacy") : i.AccountId).Distinct().ToList();
                result.BlockedAccountName = string.Join(" / ", OfficialAccountProfile.List(state).Where(p => blockedAccounts.Contains(p.Id)).Select(p => p.Name));
            }
            result.AccountSwitchState = state.Job.AccountSwitchState ?? "";
            if (result.ParallelAccounts) result.AccountSwitchState = "";
            result.AccountWaitUntilUtc = state.Job.AccountWaitUntilUtc; result.AccountWaitReason = state.Job.AccountWaitReason ?? "";
            // A retained rate limit replaces the job's own account wait whenever it ends later, so
            // the later of the two end times is reported.
            if (state.RateLimitUntilUtc.HasValue && (!result.AccountWaitUntilUtc.HasValue || state.RateLimitUntilUtc.Value > result.AccountWaitUntilUtc.Value)) {
                result.AccountWaitUntilUtc = state.RateLimitUntilUtc;
                result.AccountWaitReason = state.RateLimitReason ?? "retained_cooldown";
            }
            if (state.Job.TimingStarted) {
                result.ElapsedSeconds = state.Job.ElapsedAt(DateTime.UtcNow, workerActive);
                // The elapsed time must be at least 1 second, which keeps a very short run from
                // giving a huge rate. Example: 30 measured queries in 600 s gives 30*60/600 = 3
                // per minute.
                if (state.Job.MeasuredQueries > 0 && result.ElapsedSeconds >= 1) result.QueriesPerMinute = (state.Job.MeasuredQueries * 60.0) / result.ElapsedSeconds.Value;
            }
            // Completed counts every terminal status, and Pending takes any status not listed
            // here. When several items are in_flight, the last one in list order sets
            // CurrentApplicationNumber and CurrentStage.
            foreach (var item in state.Job.Items) {
                result.Total++;
                switch (item.Status) {
                    case "succeeded": result.Succeeded++; result.Completed++; break;
                    case "failed": result.Failed++; result.Completed++; break;
                    case "skipped_cached": result.SkippedCached++; result.Completed++; break;
                    case "unknown": result.Unknown++; result.Completed++; break;
                    case "cancelled": case "skipped_policy": case "skipped_review": case "skipped_unsupported": result.SkippedOther++; result.Completed++; break;
                    case "in_flight": result.ActiveRequests++; result.CurrentApplicationNumber = item.ApplicationNumber; result.CurrentStage = item.Stage; break;
                    default: result.Pending++; break;
                }
            }
            // Duration samples come only from succeeded or failed items with both timestamps.
            // Durations under 0.1 s or over 600 s are dropped so that clock jumps and stalled
            // attempts do not skew the average.
            var samples = state.Job.Items.Where(i => (i.Status == "succeeded" || i.Status == "failed") && i.AttemptStartedAtUtc.HasValue && i.FinishedAtUtc.HasValue).Select(i => (i.FinishedAtUtc.Value - i.AttemptStartedAtUtc.Value).TotalSeconds).Where(s => s >= 0.1 && s <= 600).ToList();
            var accountDefinitions = OfficialAccountProfile.List(state);
            // Parallel mode makes one row per distinct session account, and otherwise a single row
            // for the job account or "legacy".
            foreach (var accountId in (result.ParallelAccounts ? (state.Job.AccountSessions ?? new List<OfficialAccountSession>()).Select(s => s.AccountId) : new[] { state.Job.AccountId ?? "legacy" }).Distinct()) {
                var definition = accountDefinitions.FirstOrDefault(p => p.Id == accountId);
                var allocated = state.Job.Items.Where(i => (string.IsNullOrEmpty(i.AccountId) ? (state.Job.AccountId ?? "legacy") : i.AccountId) == accountId).ToList();
                var activeItem = allocated.FirstOrDefault(i => i.Status == "in_flight");
                string accountStage = activeItem == null ? "task:waiting" : (activeItem.Stage ?? "");
                // Stage precedence: a blocked job shows "login:<reason>" on the accounts that
                // caused the block and "task:paused" on the others. An inactive worker, or a
                // status outside running, pausing or cancelling, shows "task:<status>". Pausing
                // and cancelling show their own status. A running job with no active item and
                // nothing pending shows "task:completed".
                if (result.Status == "blocked") accountStage = allocated.Any(i => i.Status == "failed" && i.ResultCode == result.BlockReason) ? "login:" + result.BlockReason : "task:paused";
                else if (!workerActive || !new[] { "running", "pausing", "cancelling" }.Contains(result.Status)) accountStage = "task:" + result.Status;
                else if (result.Status == "pausing" || result.Status == "cancelling") accountStage = "task:" + result.Status;
                else if (activeItem == null && result.Pending == 0) accountStage = "task:completed";
                var session = (state.Job.AccountSessions ?? new List<OfficialAccountSession>()).FirstOrDefault(s => s.AccountId == accountId);
                // These session checks run after the job-level stages and override them, even for
                // a blocked job. A pending recovery time only shows as waiting while the job is
                // running.
                if (result.ParallelAccounts && session != null && session.RecoveryNotBeforeUtc.HasValue && result.Status == "running") accountStage = "waiting:account";
                else if (result.ParallelAccounts && session != null && session.QueryBlockReason == "browser_bridge_unavailable") accountStage = "task:browser_suspended";
                else if (result.ParallelAccounts && session != null && !string.IsNullOrEmpty(session.QueryBlockReason)) accountStage = "login:" + session.QueryBlockReason;
                result.Accounts.Add(new OfficialAccountProgress {
                    AccountId = accountId, Name = definition == null ? "当前账号" : definition.Name,
                    Stage = accountStage, ApplicationNumber = activeItem == null ? "" : activeItem.ApplicationNumber
                });
            }
            // When several accounts are querying at once, no single current number exists, so the
            // per-account rows carry the numbers instead.
            if (result.ParallelAccounts && result.ActiveRequests > 1) { result.CurrentApplicationNumber = ""; result.CurrentStage = ""; }
            result.DurationSampleCount = samples.Count;
            // The Max keeps the divisor at least 1 when parallel mode has no sessions.
            int occupiedForEstimate = Math.Max(1, result.ParallelAccountCount);
            // Example: samples averaging 20 s, 9 pending and 1 active, over 2 accounts, gives
            // ceil(20*10/2) = 100 seconds. No estimate is made until there are 3 samples or while
            // the job is not running.
            if (samples.Count >= 3 && result.Status == "running") result.EstimatedRemainingSeconds = (int)Math.Min(int.MaxValue, Math.Ceiling(samples.Average() * (result.Pending + result.ActiveRequests) / occupiedForEstimate));
            return result;
        }
    }

    public static class OfficialQueryPolicy {
        /// <summary>
        /// The thresholds come from the reminder settings when those are given, and from the query
        /// settings otherwise. Example: with urgent 30 and watch 90, 20 days left returns
        /// NearRefreshDays, 60 returns MediumRefreshDays and 200 returns FarRefreshDays. Overdue
        /// (negative) days fall in the near band, and unknown days use UnknownRefreshDays.
        /// </summary>
        public static int RefreshDays(RiskResult risk, RiskSettings reminders, OfficialQuerySettings settings) {
            if (!risk.DaysRemaining.HasValue) return settings.UnknownRefreshDays;
            var nearby = reminders == null ? settings.NearDueDays : reminders.UrgentDays;
            var medium = reminders == null ? settings.MediumDueDays : reminders.WatchDays;
            if (risk.DaysRemaining.Value <= nearby) return settings.NearRefreshDays;
            if (risk.DaysRemaining.Value <= medium) return settings.MediumRefreshDays;
            return settings.FarRefreshDays;
        }
        /// <summary>
        /// Basic info is needed when party info must be traced and the version is below 1, when
        /// inventors were never checked and none are stored, or when the last basic verification is
        /// at least BasicInfoRefreshDays old.
        /// </summary>
        public static bool NeedsBasic(PatentRecord patent, OfficialQuerySettings settings) {
            if (settings.TraceApplicantChanges && patent.PartyInfoVersion < 1) return true;
            if (!patent.InventorsCheckedAtUtc.HasValue && string.IsNullOrWhiteSpace(patent.Inventors)) return true;
            return !patent.BasicInfoVerifiedAtUtc.HasValue || patent.BasicInfoVerifiedAtUtc.Value.AddDays(settings.BasicInfoRefreshDays) <= DateTime.UtcNow;
        }
        /// <summary>
        /// Grant-date lookup only runs when it is enabled and no grant date is stored yet. A failed
        /// lookup is repeated at most once per BasicInfoRefreshDays.
        /// </summary>
        public static bool NeedsGrantDate(PatentRecord patent, OfficialQuerySettings settings) {
            return settings.FetchGrantDate && patent != null && !patent.GrantDate.HasValue && (!patent.GrantDateCheckedAtUtc.HasValue || patent.GrantDateCheckedAtUtc.Value.AddDays(settings.BasicInfoRefreshDays) <= DateTime.UtcNow);
        }
        /// <summary>
        /// The comparison uses local calendar days. Example: verified on local day 1 with a 7-day
        /// interval, the fee is due again from day 8.
        /// </summary>
        public static bool NeedsFee(PatentRecord patent, DateTime today, RiskSettings riskSettings, OfficialQuerySettings settings) {
            if (!settings.SmartRefreshEnabled || !patent.LastVerifiedAtUtc.HasValue) return true;
            int interval = RefreshDays(PatentRiskCalculator.Evaluate(patent, today, riskSettings), riskSettings, settings);
            return patent.LastVerifiedAtUtc.Value.ToLocalTime().Date.AddDays(interval) <= today.Date;
        }
        /// <summary>
        /// Checks run in a fixed order and the first match wins: unsupported number, archived or
        /// stopped, newer blocking failure, recent transient failure, fresh cache. Force bypasses
        /// all of them except the number-format check.
        /// </summary>
        public static OfficialQueryItem MakeItem(PatentRecord patent, DateTime today, RiskSettings riskSettings, OfficialQuerySettings settings, bool force, bool explicitlySelected = false) {
            if (patent == null) throw new ArgumentNullException("patent");
            if (settings == null) throw new ArgumentNullException("settings");
            var result = new OfficialQueryItem { ApplicationNumber = PatentStore.NormalizeApplicationNumber(patent.ApplicationNumber) };
            // An explicitly selected patent whose last recoverable error is newer than its last
            // successful verification skips the failure pause and the cache check, so the user's
            // retry goes through at once.
            bool explicitTransientRetry = explicitlySelected && OfficialQueryCoordinator.IsRecoverableFailure(patent.LastQueryError)
                && patent.LastQueryErrorAtUtc.HasValue && (!patent.LastVerifiedAtUtc.HasValue || patent.LastQueryErrorAtUtc.Value > patent.LastVerifiedAtUtc.Value);
            RiskResult risk;
            // A failure in risk evaluation is swallowed, and the patent is then ranked with a
            // default RiskResult instead of aborting the whole job.
            try { risk = PatentRiskCalculator.Evaluate(patent, today, riskSettings); }
            catch { risk = new RiskResult(); }
            result.DueDate = risk.DueDate;
            int rank = risk.DaysRemaining.HasValue ? risk.DaysRemaining.Value : int.MaxValue;
            int urgent = riskSettings == null ? settings.NearDueDays : riskSettings.UrgentDays;
            int watch = riskSettings == null ? settings.MediumDueDays : riskSettings.WatchDays;
            // Priority is 0 for overdue, 1 for days within urgent, 2 for days within watch, 3 for
            // unknown days and 4 for anything later. Example: urgent 30, watch 90 and 45 days left
            // gives 2.
            result.Priority = rank < 0 ? 0 : (rank <= urgent ? 1 : (rank <= watch ? 2 : (rank == int.MaxValue ? 3 : 4)));
            if (!IsSupportedApplicationNumber(result.ApplicationNumber)) {
                result.Status = "skipped_unsupported"; result.ResultCode = "unsupported_number"; return result;
            }
            if (!force && (patent.IsArchived || risk.Level == "stopped")) { result.Status = "skipped_policy"; result.ResultCode = patent.IsArchived ? "archived" : "stop_renewal"; return result; }
            if (!force && IsNewerBlockingFailure(patent)) { result.Status = "skipped_review"; result.ResultCode = patent.LastQueryError; return result; }
            // Failures that IsTargetRecoveryFailure reports are not paused here. A newer error
            // than the last verification skips the patent until TransientFailurePauseMinutes have
            // passed since it.
            if (!force && !explicitTransientRetry && !OfficialLoginStates.IsTargetRecoveryFailure(patent.LastQueryError) && patent.LastQueryErrorAtUtc.HasValue && (!patent.LastVerifiedAtUtc.HasValue || patent.LastQueryErrorAtUtc.Value > patent.LastVerifiedAtUtc.Value) && patent.LastQueryErrorAtUtc.Value.AddMinutes(settings.TransientFailurePauseMinutes) > DateTime.UtcNow) {
                result.Status = "skipped_policy"; result.ResultCode = "recent_failure"; return result;
            }
            if (!force && !explicitTransientRetry && settings.SmartRefreshEnabled && patent.LastVerifiedAtUtc.HasValue) {
                int interval = RefreshDays(risk, riskSettings, settings);
                if (patent.LastVerifiedAtUtc.Value.ToLocalTime().Date.AddDays(interval) > today.Date) {
                    // In fees-only mode a fresh fee check is enough to skip the patent. Otherwise
                    // any missing grant date, stale basic info or blank title still forces a
                    // query.
                    if (settings.FeesOnly || (!NeedsGrantDate(patent, settings) && !NeedsBasic(patent, settings) && !string.IsNullOrWhiteSpace(patent.Title))) { result.Status = "skipped_cached"; result.ResultCode = "fresh_cache"; return result; }
                }
            }
            // The flag is only kept on items whose Status is still "pending", so skipped items
            // never carry it.
            result.ExplicitTransientRetry = explicitTransientRetry && result.Status == "pending";
            return result;
        }
        /// <summary>
        /// Priority 0 or 1 means overdue or within the urgent window.
        /// </summary>
        public static bool IsHighRisk(OfficialQueryItem item, OfficialQuerySettings settings) { return item != null && item.Priority <= 1; }
        static bool IsNewerBlockingFailure(PatentRecord patent) {
            // Only errors newer than the last successful verification count, and so does any error
            // on a patent that was never verified. Only the codes listed are blocking, so the item
            // is marked for review rather than retried.
            if (!patent.LastQueryErrorAtUtc.HasValue || (patent.LastVerifiedAtUtc.HasValue && patent.LastQueryErrorAtUtc.Value <= patent.LastVerifiedAtUtc.Value)) return false;
            var code = patent.LastQueryError ?? ""; return code == "http_400" || code == "service_400" || code == "http_412" || code == "service_412" || code == "auth_expired" || code == "auth_required" || code == "permission_denied" || code == "schema_changed";
        }
        /// <summary>
        /// The input is the normalized number and must be 12 digits followed by a digit or an
        /// uppercase 'X'. A lowercase 'x' or any other length is rejected.
        /// </summary>
        static bool IsSupportedApplicationNumber(string value) {
            if (string.IsNullOrEmpty(value) || value.Length != 13) return false;
            for (int i = 0; i < 12; i++) if (value[i] < '0' || value[i] > '9') return false;
            char last = value[12]; return (last >= '0' && last <= '9') || last == 'X';
        }
    }

    internal sealed class OfficialQueryStateStore {
        /// <summary>
        /// 16 MiB limit, applied both before reading and after serializing.
        /// </summary>
        const int MaxStateBytes = 16777216;
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(OfficialQueryState));
        readonly string directory;
        readonly string path;
        readonly string backup;
        readonly string mutexName;
        internal string DataDirectory { get { return directory; } }
        public OfficialQueryStateStore(string dataDirectory) {
            // The full path is uppercased and hashed with SHA-256, and the first 16 bytes become
            // hex, so different spellings or casings of one directory share the same mutex. The
            // Local\ prefix scopes the mutex to the current Windows session.
            directory = Path.GetFullPath(dataDirectory);
            path = Path.Combine(directory, "official-query-state.xml");
            backup = path + ".bak";
            using (var sha = SHA256.Create()) {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
                mutexName = @"Local\PatentFeeMonitor.QueryState." + BitConverter.ToString(hash, 0, 16).Replace("-", "");
            }
        }
        /// <summary>
        /// The returned state has already passed Validate, which also fills in null settings,
        /// sessions and item lists.
        /// </summary>
        public OfficialQueryState Load() {
            using (BackupDataGuard.Enter(directory))
            using (var mutex = new Mutex(false, mutexName)) {
                Acquire(mutex);
                try { return LoadUnlocked(); } finally { mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Read-modify-write all happens under the mutex. Timing is settled before mutate and
        /// resumed afterwards with the same timestamp. The state is validated before writing, so a
        /// mutation that breaks a rule throws and leaves the file untouched. The backup mark is
        /// only set when the query signature changed.
        /// </summary>
        public OfficialQueryState Update(Action<OfficialQueryState> mutate, bool measureTime = false, bool recoverTime = false) {
            if (mutate == null) throw new ArgumentNullException("mutate");
            using (BackupDataGuard.Enter(directory))
            using (var mutex = new Mutex(false, mutexName)) {
                Acquire(mutex);
                try {
                    var state = LoadUnlocked(); var now = DateTime.UtcNow;
                    if (measureTime && state.Job != null) state.Job.SettleTiming(now, recoverTime);
                    bool automaticBackupEnabled = PatentAutomaticBackup.Enabled(directory);
                    string querySignature = automaticBackupEnabled ? PatentAutomaticBackup.QuerySignature(state) : "";
                    mutate(state);
                    if (measureTime && state.Job != null) state.Job.ContinueTiming(now);
                    Validate(state); WriteUnlocked(state);
                    if (automaticBackupEnabled && querySignature != PatentAutomaticBackup.QuerySignature(state)) PatentAutomaticBackup.MarkChanged(directory);
                    return state;
                } finally { mutex.ReleaseMutex(); }
            }
        }
        OfficialQueryState LoadUnlocked() {
            // A main file that is missing while the backup still exists raises an error, so a
            // fresh default state can never be written over data that only needs restoring. With
            // neither file present, the state starts with one managed-browser account.
            if (!File.Exists(path)) {
                if (File.Exists(backup)) throw new IOException("查询状态主文件缺失，备份仍在；请先恢复备份。");
                var fresh = new OfficialQueryState { Accounts = new List<OfficialAccountProfile>() };
                fresh.Accounts.Add(new OfficialAccountProfile { Name = "主账号", ManagedBrowser = true });
                return fresh;
            }
            // The size check runs before deserialization so that an oversized file is never
            // parsed.
            if (new FileInfo(path).Length > MaxStateBytes) throw new InvalidDataException("查询状态文件超过安全大小限制。");
            try {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    var result = (OfficialQueryState)Serializer.Deserialize(stream);
                    Validate(result);
                    return result;
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("查询状态无法读取；原文件和备份均未修改。", ex); }
        }
        void WriteUnlocked(OfficialQueryState state) {
            Directory.CreateDirectory(directory);
            // A unique temp name, together with CreateNew, keeps concurrent writers from sharing
            // one temp file.
            string temp = Path.Combine(directory, "official-query-state." + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    Serializer.Serialize(stream, state);
                    // Flush(true) pushes the bytes to disk before the swap. The size check comes
                    // after writing because the serialized length is only known then.
                    stream.Flush(true);
                    if (stream.Length > MaxStateBytes) throw new InvalidDataException("查询状态超过安全大小限制，未写入。");
                }
                // File.Replace swaps the temp file in and moves the previous main file to .bak.
                // The first write has no main file to replace, so the temp file is moved instead.
                // The finally block removes the temp file when a step before the swap failed.
                if (File.Exists(path)) File.Replace(temp, path, backup); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        internal static void ValidateBackup(OfficialQueryState value) { Validate(value); }
        /// <summary>
        /// The given state becomes the main file under the same locks as Update. The state being
        /// replaced moves to .bak.
        /// </summary>
        internal void ReplaceBackup(OfficialQueryState value) {
            using (BackupDataGuard.Enter(directory))
            using (var mutex = new Mutex(false, mutexName)) {
                Acquire(mutex);
                try { Validate(value); WriteUnlocked(value); }
                finally { mutex.ReleaseMutex(); }
            }
        }
        static void Validate(OfficialQueryState state) {
            // Only schema version 1 is accepted. Null sections are filled with defaults here, so
            // Validate also normalizes the state it checks.
            if (state == null || state.SchemaVersion != 1) throw new InvalidDataException("查询状态格式版本不受支持。");
            if (state.Settings == null) state.Settings = new OfficialQuerySettings();
            state.Settings.Validate();
            OfficialAccountProfile.ValidatePool(OfficialAccountProfile.List(state), false);
            if (state.Job == null) return;
            if (state.Job.SettingsSnapshot == null) state.Job.SettingsSnapshot = state.Settings.Copy();
            state.Job.SettingsSnapshot.Validate();
            if (state.Job.AccountSessions == null) state.Job.AccountSessions = new List<OfficialAccountSession>();
            // A job may have at most 5 sessions, each with a valid, non-null and unique account
            // id.
            if (state.Job.AccountSessions.Count > 5 || state.Job.AccountSessions.Any(s => s == null || !OfficialAccountProfile.ValidId(s.AccountId)) || state.Job.AccountSessions.Select(s => s.AccountId).Distinct().Count() != state.Job.AccountSessions.Count) throw new InvalidDataException("并行账号会话记录无效，原文件未修改。");
            if (state.Job.Items == null) state.Job.Items = new List<OfficialQueryItem>();
            // Recovery attempts must be 0 to 2 per session, and automatic resume attempts 0 to 3
            // per job.
            if (state.Job.AccountSessions.Any(s => s.RecoveryAttempts < 0 || s.RecoveryAttempts > 2)) throw new InvalidDataException("账号自动恢复次数记录无效，原文件未修改。");
            if (state.Job.AutomaticResumeAttempts < 0 || state.Job.AutomaticResumeAttempts > 3) throw new InvalidDataException("后台恢复次数记录无效，原文件未修改。");
            if (state.Job.Items.Count > 10000) throw new InvalidDataException("查询任务项目超过安全限制。");
            // Ordinal comparison means numbers that differ only in case count as distinct. Blank
            // and duplicate numbers are rejected.
            var numbers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in state.Job.Items) {
                if (item == null || string.IsNullOrWhiteSpace(item.ApplicationNumber) || !numbers.Add(item.ApplicationNumber)) throw new InvalidDataException("查询任务包含无效或重复申请号。");
            }
        }
        static void Acquire(Mutex mutex) {
            // A 15-second wait surfaces as a TimeoutException. An abandoned mutex still passes
            // ownership to this thread, so it counts as acquired and the caller's ReleaseMutex
            // stays valid.
            try { if (!mutex.WaitOne(TimeSpan.FromSeconds(15))) throw new TimeoutException("查询状态正在由另一实例写入，请稍后重试。"); }
            catch (AbandonedMutexException) { }
        }
    }
    }
}
