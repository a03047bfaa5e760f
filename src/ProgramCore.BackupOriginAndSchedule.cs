/*
 * Backs up and restores the application's data in three parts. The first is a proof, encrypted
 * with DPAPI for the current Windows user, that records which machine, data directory and account
 * logins a backup came from; at restore it decides, per account, whether a browser environment can
 * be kept or must be cleared. The second is an automatic backup scheduler that compares a dirty
 * token with a completed token, captures an encoded backup, and either writes it locally or
 * uploads it. The third is a set of helpers for size-bounded XML, bounded reads and atomic file
 * replacement. Every read-modify-write of settings or state runs inside BackupDataGuard.Enter, and
 * Plan must run before Apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class PatentBackupBrowsers
        {
            /// <summary>
            /// Both CaptureOrigin and ReadOrigin pass these bytes to ProtectedData as secondary
            /// entropy. Changing the string makes every existing proof undecryptable, and
            /// ReadOrigin then returns null for all of them.
            /// </summary>
            private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Stan.PatentFeeMonitor.LocalBrowserOrigin.v1");
            /// <summary>
            /// Used for non-managed accounts. If a profile directory is named, that directory must
            /// exist under the browser kind's user data folder. Otherwise only the "legacy" id or
            /// an environment accepted by ExplicitEnvironment counts as usable.
            /// </summary>
            private static bool UsableManual(OfficialAccountProfile profile)
            {
                if (!string.IsNullOrEmpty(profile.ProfileDirectory))
                    return ExistingDirectory(Path.Combine(OfficialManagedBrowser.UserDataDirectory(profile.BrowserKind), profile.ProfileDirectory));
                return profile.Id == "legacy" || OfficialAccountProfile.ExplicitEnvironment(profile.BrowserEnvironment);
            }
            /// <summary>
            /// Looks up the folder kept for an account in the bindings file that Apply writes. It
            /// returns null when the file is absent or the account has no entry. It throws when the
            /// list is malformed or the bound folder has gone, so callers can tell "nothing bound"
            /// apart from "binding broken".
            /// </summary>
            public static string FindBinding(string directory, string accountId)
            {
                string path = Path.Combine(directory, BindingsFile);
                if (!File.Exists(path)) return null;
                var values = PatentBackup.Deserialize<List<PatentLocalBrowserBinding>>(PatentBackup.ReadBounded(path));
                // One bad entry rejects the whole file. That covers more than 20 entries, a null
                // entry, an id failing ValidId, a folder failing LocalPath, and duplicate ids. For
                // example, two entries with the same id give a Distinct count of 1 against a Count
                // of 2.
                if (values == null || values.Count > 20 || values.Any(x => x == null || !OfficialAccountProfile.ValidId(x.Id) || !LocalPath(x.AccountDirectory)) || values.Select(x => x.Id).Distinct().Count() != values.Count)
                    throw new InvalidDataException("本机浏览器绑定记录无效。");
                var item = values.FirstOrDefault(x => x.Id == accountId);
                if (item == null) return null;
                if (!ExistingDirectory(item.AccountDirectory)) throw new InvalidDataException("保留的浏览器目录已不存在，请重新配置此账号环境。");
                return Path.GetFullPath(item.AccountDirectory);
            }
            /// <summary>
            /// Builds the proof stored in a backup. It records the machine name and the full source
            /// directory. For each account it adds the id, an Identity value derived from the
            /// profile and its saved login, and, for managed browsers, the account's browser
            /// folder.
            /// </summary>
            public static byte[] CaptureOrigin(string directory, PatentBackupDocument data)
            {
                var origin = new PatentBrowserOrigin
                {
                    Computer = Environment.MachineName,
                    SourceDirectory = Path.GetFullPath(directory)
                };
                foreach (var profile in data.Query.Accounts)
                {
                    string folder = null;
                    // A managed folder that cannot be resolved is left null rather than failing
                    // the backup. In Plan, a null recorded folder then never equals the folder
                    // resolved at restore time, so that account is not reused.
                    if (profile.ManagedBrowser) try { folder = new OfficialManagedBrowser(directory, profile.BrowserKind).AccountDirectory(profile.Id); } catch (IOException) { } catch (InvalidDataException) { }
                    origin.Accounts.Add(new PatentBrowserOriginAccount
                    {
                        Id = profile.Id, Identity = Identity(profile, Login(data, profile.Id)), AccountDirectory = folder
                    });
                }
                byte[] xml = PatentBackup.Serialize(origin);
                // The plain XML carries identity data, so it is zeroed in finally whether Protect
                // succeeds or throws. Only the encrypted bytes leave the method.
                try { return ProtectedData.Protect(xml, Entropy, DataProtectionScope.CurrentUser); }
                finally { Array.Clear(xml, 0, xml.Length); }
            }
            /// <summary>
            /// Every failure returns null rather than throwing. That includes a proof that is
            /// missing, empty or over 64 KiB. It also includes a proof this Windows user cannot
            /// decrypt, bad XML, or another machine name. A non-local source directory, or an
            /// account list that has over 20 entries, null or invalid ids, or duplicates, also
            /// returns null. Plan reads null as "no evidence".
            /// </summary>
            private static PatentBrowserOrigin ReadOrigin(byte[] proof)
            {
                if (proof == null || proof.Length == 0 || proof.Length > 65536) return null;
                byte[] xml = null;
                try
                {
                    xml = ProtectedData.Unprotect(proof, Entropy, DataProtectionScope.CurrentUser);
                    var value = PatentBackup.Deserialize<PatentBrowserOrigin>(xml);
                    if (value == null || value.Computer != Environment.MachineName || !LocalPath(value.SourceDirectory) || value.Accounts == null || value.Accounts.Count > 20 ||
                        value.Accounts.Any(p => p == null || !OfficialAccountProfile.ValidId(p.Id)) || value.Accounts.Select(p => p.Id).Distinct().Count() != value.Accounts.Count) return null;
                    return value;
                }
                catch (CryptographicException) { return null; }
                catch (InvalidOperationException) { return null; }
                catch (InvalidDataException) { return null; }
                finally { if (xml != null) Array.Clear(xml, 0, xml.Length); }
            }
            /// <summary>
            /// Checks that the live data in a directory still holds the same account as the backup.
            /// The directory must contain official-query-state.xml and list the account id. The
            /// live profile and its stored login must give the same Identity as the incoming
            /// profile and saved login. With requireCredential, both logins must exist. On success,
            /// root is the managed browser folder, or null for non-managed accounts.
            /// </summary>
            private static bool CurrentMatches(string directory, OfficialAccountProfile incoming, OfficialLoginCredential saved, bool requireCredential, out string root)
            {
                root = null;
                if (!ExistingDirectory(directory) || !File.Exists(Path.Combine(directory, "official-query-state.xml"))) return false;
                OfficialLoginCredential current = null;
                try
                {
                    // Reading under the guard stops a concurrent backup or restore from changing
                    // the state file or the credential store between the two reads.
                    using (BackupDataGuard.Enter(directory))
                    {
                        var profile = OfficialAccountProfile.List(new OfficialQueryStateStore(directory).Load()).FirstOrDefault(p => p.Id == incoming.Id);
                        if (profile == null) return false;
                        current = new OfficialLoginCredentialStore(directory, incoming.Id, false).Read();
                        if (requireCredential && (saved == null || current == null)) return false;
                        if (Identity(profile, current) != Identity(incoming, saved)) return false;
                        if (incoming.ManagedBrowser)
                            root = new OfficialManagedBrowser(directory, incoming.BrowserKind).AccountDirectory(incoming.Id);
                        return true;
                    }
                }
                catch (IOException) { return false; }
                catch (InvalidDataException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
                finally
                {
                    // This clears the live login's account and password on every exit path,
                    // including the exception returns.
                    if (current != null) { current.Password = ""; current.Account = ""; }
                }
            }
            /// <summary>
            /// Builds one decision per backup account; a ledger-only restore reuses nothing. With a
            /// proof, three things must hold: the proof lists the account with an equal Identity,
            /// the original source directory still matches, and for managed browsers the folder
            /// found now equals the recorded one. Only a backup with no proof at all falls back to
            /// checking the target directory, and that check needs both logins. Even after a match,
            /// the account is reused only if its environment is still usable.
            /// </summary>
            public static PatentBrowserRestorePlan Plan(string directory, PatentBackupDocument data)
            {
                var plan = new PatentBrowserRestorePlan();
                if (data.LedgerOnly) return plan;
                var origin = ReadOrigin(data.LocalBrowserProof);
                foreach (var profile in data.Query.Accounts)
                {
                    var decision = new PatentBrowserRestoreDecision { Id = profile.Id, Managed = profile.ManagedBrowser };
                    plan.Accounts.Add(decision);
                    var saved = Login(data, profile.Id);
                    string current = null;
                    // Identity is recomputed from the backup's own profile and login. A proof
                    // captured under a different login for the same id therefore gives no
                    // evidence.
                    var evidence = origin == null ? null : origin.Accounts.FirstOrDefault(x => x.Id == profile.Id && x.Identity == Identity(profile, saved));
                    bool match = evidence != null && CurrentMatches(origin.SourceDirectory, profile, saved, false, out current);
                    if (match && profile.ManagedBrowser) match = string.Equals(current, evidence.AccountDirectory, StringComparison.OrdinalIgnoreCase);
                    // A proof that is present but fails, for example a backup restored on another
                    // machine, does not drop to the weaker check. Such accounts end with Reuse
                    // false.
                    if (!match && (data.LocalBrowserProof == null || data.LocalBrowserProof.Length == 0))
                        match = CurrentMatches(directory, profile, saved, true, out current);
                    if (match && (profile.ManagedBrowser ? UsableManaged(current, profile.BrowserKind) : UsableManual(profile)))
                    {
                        decision.Reuse = true;
                        // current comes from whichever CurrentMatches call succeeded. Non-managed
                        // accounts keep no folder.
                        decision.AccountDirectory = profile.ManagedBrowser ? Path.GetFullPath(current) : null;
                    }
                }
                return plan;
            }
            /// <summary>
            /// Applies a plan from Plan to the backup document. Reused managed accounts get a
            /// binding to their folder. Accounts that are not reused have all environment and
            /// profile-directory fields blanked, and non-managed ones are also disabled. First
            /// throws if a decision's id is not in the document, so the plan and the document must
            /// describe the same data.
            /// </summary>
            public static void Apply(string directory, PatentBackupDocument data, PatentBrowserRestorePlan plan)
            {
                var bindings = new List<PatentLocalBrowserBinding>();
                foreach (var decision in plan.Accounts)
                {
                    var profile = data.Query.Accounts.First(p => p.Id == decision.Id);
                    if (decision.Reuse)
                    {
                        if (decision.Managed) bindings.Add(new PatentLocalBrowserBinding { Id = decision.Id, AccountDirectory = decision.AccountDirectory });
                    }
                    else
                    {
                        profile.Environment = ""; profile.EdgeEnvironment = "";
                        profile.ChromeProfileDirectory = ""; profile.EdgeProfileDirectory = "";
                        if (!profile.ManagedBrowser) profile.Enabled = false;
                    }
                }
                // The bindings file is rewritten every time. Any account not reused therefore
                // loses an earlier binding, and an empty plan writes an empty list.
                PatentBackup.WriteAtomic(Path.Combine(directory, BindingsFile), PatentBackup.Serialize(bindings));
                // Writes a new random generation token only when at least one managed account lost
                // its environment.
                if (plan.Accounts.Any(p => p.Managed && !p.Reuse))
                    PatentBackup.WriteAtomic(Path.Combine(directory, "browser-generation.txt"), Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")));
            }
        }

        /// <summary>
        /// Stored as auto-backup.xml, with Days between 1 and 365 checked on both load and save.
        /// SavePolicy never takes the two unencrypted flags from its caller; it copies them from
        /// the stored policy.
        /// </summary>
        public sealed class PatentAutoBackupPolicy
        {
            public bool Enabled;
            public bool UseCloud;
            public bool Unencrypted;
            public bool UnencryptedRiskAccepted;
            public int Days = 7;
        }

        /// <summary>
        /// Stored as auto-backup-state.xml. Each change gives Dirty a fresh random token, and a
        /// successful backup copies the token it captured into Completed. The two are equal only
        /// when nothing has changed since the last backup. BackupDay is the local date of the last
        /// success. RetryAfterUtc together with FailureToCloud holds back retries to the target
        /// that failed.
        /// </summary>
        public sealed class PatentAutoBackupState
        {
            public DateTime ChangedUtc;
            public DateTime? BackupDay;
            public DateTime? RetryAfterUtc;
            public string Dirty = "";
            public string Completed = "";
            public bool LastBackupToCloud = true;
            public bool FailureToCloud = true;
            public string Error = "";
        }

        public static class PatentAutomaticBackup
        {
            /// <summary>
            /// Holds the message from the latest failure that Enabled or MarkChanged swallowed. It
            /// is shared static state and nothing here clears it.
            /// </summary>
            public static string LastProblem = "";

            public static string LocalBackupDirectory(string directory)
            {
                return Path.Combine(directory, "automatic-backups");
            }

            /// <summary>
            /// A missing file gives the defaults: disabled, local target, 7 days. A file that fails
            /// to parse, or whose Days is outside 1–365, throws.
            /// </summary>
            public static PatentAutoBackupPolicy Policy(string directory)
            {
                string path = Path.Combine(directory, "auto-backup.xml");
                var value = File.Exists(path)
                    ? PatentBackup.Deserialize<PatentAutoBackupPolicy>(PatentBackup.ReadBounded(path))
                    : new PatentAutoBackupPolicy();
                if (value == null || value.Days < 1 || value.Days > 365)
                    throw new InvalidDataException("自动备份间隔应为 1–365 天。");
                return value;
            }

            /// <summary>
            /// No validation is done here. A missing file gives empty Dirty and Completed values,
            /// which Due reads as "nothing pending".
            /// </summary>
            public static PatentAutoBackupState State(string directory)
            {
                string path = Path.Combine(directory, "auto-backup-state.xml");
                return File.Exists(path)
                    ? PatentBackup.Deserialize<PatentAutoBackupState>(PatentBackup.ReadBounded(path))
                    : new PatentAutoBackupState();
            }

            /// <summary>
            /// Any failure to read the policy counts as disabled and is noted in LastProblem rather
            /// than thrown.
            /// </summary>
            public static bool Enabled(string directory)
            {
                try { return Policy(directory).Enabled; }
                catch { LastProblem = "自动备份设置无法读取，请在备份与恢复中重新保存。"; return false; }
            }

            /// <summary>
            /// Marks data as changed by giving Dirty a new token and stamping ChangedUtc, but only
            /// when automatic backup is enabled. Errors are swallowed into LastProblem, so a failed
            /// mark never blocks the edit that called it.
            /// </summary>
            public static void MarkChanged(string directory)
            {
                try
                {
                    using (BackupDataGuard.Enter(directory))
                    {
                        if (!Policy(directory).Enabled) return;
                        var state = State(directory);
                        state.Dirty = Guid.NewGuid().ToString("N");
                        state.ChangedUtc = DateTime.UtcNow;
                        PatentBackup.WriteAtomic(Path.Combine(directory, "auto-backup-state.xml"), PatentBackup.Serialize(state));
                    }
                }
                catch
                {
                    LastProblem = "自动备份待办记录未保存，请检查数据目录权限并手动备份。";
                }
            }

            /// <summary>
            /// Checks run in this order. A disabled policy is never due. A switch between local and
            /// cloud since the last success is due even with no changes. With no pending change, it
            /// is not due. Otherwise it is due if there has never been a backup, if it is the same
            /// day as the last one, or if Days have passed. Example with Days 7 and the last backup
            /// on the 1st: a change on the 5th waits until the 8th, while a change on the 1st is
            /// due that day.
            /// </summary>
            public static bool Due(PatentAutoBackupPolicy policy, PatentAutoBackupState state, DateTime today)
            {
                if (!policy.Enabled) return false;
                if (state.BackupDay != null && state.LastBackupToCloud != policy.UseCloud) return true;
                if (state.Dirty == state.Completed) return false;
                return state.BackupDay == null || today.Date == state.BackupDay.Value.Date || today.Date >= state.BackupDay.Value.Date.AddDays(policy.Days);
            }

            /// <summary>
            /// CooldownUntilUtc is set to null on the listed accounts before hashing. Accounts that
            /// differ only in cooldown therefore give the same signature.
            /// </summary>
            public static string QuerySignature(OfficialQueryState state)
            {
                var copy = new OfficialQueryState { Settings = state.Settings, Accounts = OfficialAccountProfile.List(state) };
                foreach (var account in copy.Accounts) account.CooldownUntilUtc = null;
                return PatentBackup.Hash(PatentBackup.Serialize(copy));
            }

            /// <summary>
            /// If a password is given, it is saved through PatentBackupSettings first and the
            /// policy is reloaded so the flags reflect it. Enabling needs either an accepted
            /// unencrypted risk or a stored password. Otherwise it throws before anything is
            /// written.
            /// </summary>
            public static void SavePolicy(string directory, PatentAutoBackupPolicy policy, string password)
            {
                if (policy.Days < 1 || policy.Days > 365)
                    throw new InvalidDataException("自动备份间隔应为 1–365 天。");
                using (BackupDataGuard.Enter(directory))
                {
                    var current = Policy(directory);
                    if (!string.IsNullOrEmpty(password))
                    {
                        PatentBackupSettings.Save(directory, false, password, false);
                        current = Policy(directory);
                    }
                    policy.Unencrypted = current.Unencrypted;
                    policy.UnencryptedRiskAccepted = current.UnencryptedRiskAccepted;
                    if (policy.Enabled)
                    {
                        if (policy.Unencrypted && !policy.UnencryptedRiskAccepted)
                            throw new InvalidDataException("请先在“备份密码”中确认不加密风险，再启用自动备份。");
                        if (!policy.Unencrypted && !PatentBackupSettings.HasPassword(directory))
                            throw new InvalidDataException("请先设置固定备份密码，或选择不加密并确认风险。");
                    }
                    PatentBackup.WriteAtomic(Path.Combine(directory, "auto-backup.xml"), PatentBackup.Serialize(policy));
                    // Marks a change straight away so the first backup becomes due. MarkChanged
                    // enters the guard again on this same thread, which is a nested entry and
                    // skips recovery.
                    if (policy.Enabled) MarkChanged(directory);
                }
            }

            /// <summary>
            /// Runs one automatic backup if one is due. It returns null when nothing ran, when
            /// another runner holds the lock file, or on success, and returns a message only on
            /// failure. The lock file is held with FileShare.None for the whole run.
            /// BackupDataGuard is held only around the capture and the state update, never during
            /// the upload. flush skips the 10-second quiet period.
            /// </summary>
            public static async Task<string> TryRunAsync(string directory, IStepContext context, bool flush)
            {
                FileStream coordinator;
                try
                {
                    Directory.CreateDirectory(directory);
                    coordinator = new FileStream(Path.Combine(directory, "auto-backup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) { return null; }

                using (coordinator)
                {
                    bool useCloud = false;
                    byte[] backup = null;
                    try
                    {
                        Tuple<string, byte[]> capture = await Task.Run(() =>
                        {
                            using (BackupDataGuard.Enter(directory))
                            {
                                var state = State(directory);
                                var policy = Policy(directory);
                                useCloud = policy.UseCloud;
                                // Skips when not due. Unless flush is set, it also skips when the
                                // last change is under 10 s old. It also skips when the last
                                // failure was to the same target and its retry time is still
                                // ahead. Example: a cloud failure at 10:00 blocks cloud runs until
                                // 11:00, but a switch to local runs at once.
                                if (!Due(policy, state, DateTime.Today) || (!flush && state.ChangedUtc > DateTime.UtcNow.AddSeconds(-10)) ||
                                    state.FailureToCloud == useCloud && state.RetryAfterUtc > DateTime.UtcNow)
                                    return null;
                                PatentBackupDocument data = null;
                                try
                                {
                                    data = PatentBackup.Capture(directory);
                                    // Dirty is read under the same guard as the data it describes.
                                    // It later becomes Completed, so a change made during the
                                    // upload leaves Dirty different and the next run picks it up.
                                    return Tuple.Create(state.Dirty, PatentBackupSettings.EncodeConfigured(directory, data));
                                }
                                finally { if (data != null) data.ClearSecrets(); }
                            }
                        }).ConfigureAwait(false);
                        if (capture == null) return null;
                        backup = capture.Item2;
                        if (useCloud)
                            await new PatentBackupCloud(context).UploadAsync(backup, CancellationToken.None).ConfigureAwait(false);
                        await Task.Run(() =>
                        {
                            // For local backups, File.Replace moves the previous latest file to
                            // the "上一次" name, so two generations are always kept.
                            if (!useCloud)
                            {
                                string local = LocalBackupDirectory(directory);
                                PatentBackup.WriteAtomic(
                                    Path.Combine(local, "专利年费-最近一次.pfbackup"),
                                    backup,
                                    Path.Combine(local, "专利年费-上一次.pfbackup"));
                            }
                            // State is read again rather than reused, so a new Dirty token or
                            // other change made during the upload is kept.
                            using (BackupDataGuard.Enter(directory))
                            {
                                var state = State(directory);
                                state.Completed = capture.Item1;
                                state.BackupDay = DateTime.Today;
                                state.LastBackupToCloud = useCloud;
                                state.Error = "";
                                state.RetryAfterUtc = null;
                                PatentBackup.WriteAtomic(Path.Combine(directory, "auto-backup-state.xml"), PatentBackup.Serialize(state));
                            }
                        }).ConfigureAwait(false);
                        return null;
                    }
                    catch (Exception error)
                    {
                        string message = (useCloud ? "自动云备份未完成：" : "自动备份未完成：") + error.Message;
                        try
                        {
                            using (BackupDataGuard.Enter(directory))
                            {
                                var state = State(directory);
                                state.Error = message;
                                state.FailureToCloud = useCloud;
                                // The one-hour hold applies only to the target recorded in
                                // FailureToCloud.
                                state.RetryAfterUtc = DateTime.UtcNow.AddHours(1);
                                PatentBackup.WriteAtomic(Path.Combine(directory, "auto-backup-state.xml"), PatentBackup.Serialize(state));
                            }
                        }
                        catch { }
                        return message;
                    }
                    finally { if (backup != null) Array.Clear(backup, 0, backup.Length); }
                }
            }
        }

        public sealed class PatentBackupCredential
        {
            public string Id { get; set; }
            public OfficialLoginCredential Login { get; set; }
        }

        /// <summary>
        /// Root of a serialized backup. Credentials pair each login with an account id, which Login
        /// looks up. LedgerOnly and UnencryptedFile are XmlIgnore, so they exist only at runtime
        /// and never reach the file.
        /// </summary>
        public sealed class PatentBackupDocument
        {
            public string Product = "Stan.PatentFeeMonitor";
            public int Version = 1;
            public DateTime CreatedUtc;
            public PatentLedger Ledger;
            public OfficialQueryState Query;
            public PatentAutoBackupPolicy AutomaticBackup = new PatentAutoBackupPolicy();
            public byte[] LocalBrowserProof;
            public List<PatentBackupCredential> Credentials = new List<PatentBackupCredential>();
            [System.Xml.Serialization.XmlIgnore]
            public bool LedgerOnly;
            [System.Xml.Serialization.XmlIgnore]
            public bool UnencryptedFile;
            /// <summary>
            /// Blanks the account and password of each login but keeps the entries. Summary's login
            /// count is therefore unchanged afterwards.
            /// </summary>
            public void ClearSecrets()
            {
                foreach (var entry in Credentials)
                    if (entry.Login != null) { entry.Login.Account = ""; entry.Login.Password = ""; }
            }

            public string Summary
            {
                get
                {
                    // Requires both Ledger and Query to be set; it shows the creation time in
                    // local time.
                    return CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " · " + Ledger.Patents.Count + " 件专利 · " +
                        Query.Accounts.Count + " 个账号 · " + Credentials.Count(c => c.Login != null) + " 份登录配置";
                }
            }
        }

        public sealed class PatentBackupFile { public string Name; public byte[] Data; }
        public sealed class PatentLocalBackupFile
        {
            public readonly string FilePath;
            public readonly DateTime ModifiedUtc;
            /// <summary>
            /// Takes the path and last write time once, when the object is built, and does not
            /// refresh them.
            /// </summary>
            public PatentLocalBackupFile(FileInfo file) { FilePath = file.FullName; ModifiedUtc = file.LastWriteTimeUtc; }
            public override string ToString() { return Path.GetFileName(FilePath) + "  " + ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"); }
        }

        public sealed class PatentRestoreJournal
        {
            public List<PatentBackupFile> Files = new List<PatentBackupFile>();
            public List<PatentBackupCredential> Credentials = new List<PatentBackupCredential>();
        }

        /// <summary>
        /// A per-directory lock that works across processes and can be nested on one thread. The
        /// path is normalized, uppercased and hashed into a Local\ mutex name, so different
        /// spellings of one directory share a mutex. Waiting longer than 20 s throws IOException,
        /// and an abandoned mutex counts as acquired. The outermost entry on a thread runs
        /// RecoverInterrupted before the caller touches any data. Dispose must run on the thread
        /// that entered, because that thread owns the mutex.
        /// </summary>
        internal sealed class BackupDataGuard : IDisposable
        {
            [ThreadStatic]
            private static Dictionary<string, int> depths;
            private readonly Mutex mutex;
            private readonly string directory;
            private BackupDataGuard(string path)
            {
                directory = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
                mutex = new Mutex(false, "Local\\PatentFeeMonitor.Backup." + PatentBackup.Hash(Encoding.UTF8.GetBytes(directory)));
                try
                {
                    try
                    {
                        if (!mutex.WaitOne(TimeSpan.FromSeconds(20)))
                            throw new IOException("配置正在备份或恢复，请稍后重试。");
                    }
                    catch (AbandonedMutexException) { }
                }
                catch { mutex.Dispose(); throw; }
                if (depths == null) depths = new Dictionary<string, int>();
                int depth;
                depths.TryGetValue(directory, out depth);
                depths[directory] = depth + 1;
                try
                {
                    // If recovery throws, Dispose undoes the depth count and releases the mutex
                    // before the exception goes on.
                    if (depth == 0) PatentBackup.RecoverInterrupted(path);
                }
                catch { Dispose(); throw; }
            }
            public static IDisposable Enter(string path) { return new BackupDataGuard(path); }
            public void Dispose()
            {
                depths[directory]--;
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        public static partial class PatentBackup
        {
            /// <summary>
            /// The 64 MiB limit applies to serialized output, deserialized input and bounded reads.
            /// </summary>
            public const int MaxBytes = 64 * 1024 * 1024;
            private const int Iterations = 210000;
            private const string JournalName = "restore-pending.dpapi";
            private const string LocalExportListFile = "local-backup-files.xml";
            private const int MaxRememberedExports = 30;
            public static string Hash(byte[] value)
            {
                // Returns 64 lowercase hex characters, which is also used to form mutex names.
                using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
            }
            public static byte[] Serialize<T>(T value)
            {
                using (var stream = new MemoryStream())
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, value);
                    // The size is checked only after the whole object has been serialized into
                    // memory.
                    if (stream.Length > MaxBytes) throw new InvalidDataException("配置超过 64 MB，请减少历史记录后备份。");
                    return stream.ToArray();
                }
            }
            public static T Deserialize<T>(byte[] value)
            {
                if (value == null || value.Length > MaxBytes) throw new InvalidDataException("备份内容超出限制。");
                // Prohibits DTDs, uses no resolver and caps the character count, so the input
                // cannot pull in external content or expand beyond the limit.
                using (var stream = new MemoryStream(value)) using (var xml = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes }))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(xml);
            }
            public static byte[] ReadBounded(string path)
            {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (file.Length > MaxBytes) throw new InvalidDataException("文件超过 64 MB，未读取。");
                    return ReadBounded(file);
                }
            }
            /// <summary>
            /// Counts bytes while copying, for streams whose length is not known in advance. Each
            /// chunk is checked before it is written. Example: with 100 bytes left under the limit,
            /// the next full 8192-byte chunk throws.
            /// </summary>
            private static byte[] ReadBounded(Stream input)
            {
                using (var output = new MemoryStream())
                {
                    byte[] chunk = new byte[8192]; int read;
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        if (output.Length + read > MaxBytes) throw new InvalidDataException("解压后的备份超过 64 MB。");
                        output.Write(chunk, 0, read);
                    }
                    return output.ToArray();
                }
            }
            public static void WriteAtomic(string path, byte[] bytes)
            {
                WriteAtomic(path, bytes, null);
            }

            /// <summary>
            /// Writes to a uniquely named temp file in the target's own folder, flushes it to disk,
            /// then replaces or moves it into place, so readers see either the old file or the new
            /// one. When the target exists and previousPath is given, previousPath receives the old
            /// contents. finally removes the temp file if it is still there.
            /// </summary>
            internal static void WriteAtomic(string path, byte[] bytes, string previousPath)
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(directory);
                string temp = Path.Combine(directory, "backup-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        output.Write(bytes, 0, bytes.Length); output.Flush(true);
                    }
                    if (File.Exists(path))
                    {
                        File.Replace(temp, path, previousPath);
                    }
                    else
                    {
                        File.Move(temp, path);
                    }
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }

            /// <summary>
            /// A missing file or an XML null gives an empty list; an oversized or malformed file
            /// throws.
            /// </summary>
            private static List<string> ReadLocalExportList(string directory)
            {
                string path = Path.Combine(directory, LocalExportListFile);
                if (!File.Exists(path)) return new List<string>();
                return Deserialize<List<string>>(ReadBounded(path)) ?? new List<string>();
            }
        }
    }
}
