/*
 * Manages backup passwords and encoding for a data directory. Save checks the password and the
 * plain-backup risk choice, stores a fixed password in the login credential store, and writes the
 * policy file. EncodeFixed, EncodeConfigured and Decode then read that policy and password to
 * build or open backups. Every credential read from the store is blanked in a finally block after
 * use. The remaining types describe a browser restore plan, and PatentBackupBrowsers fingerprints
 * account browser setups and accepts only local, alias-free directories for reuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PatentRuntime {
public static partial class ProgramCore {
    public static class PatentBackupSettings
    {
        public const string PlainWarning = "不加密备份会包含可直接读取的账号、登录密码、监控申请号及台账。任何取得配置文件或云端备份内容的人都能查看这些信息，也可修改内容。请只保存在自己可信的位置。";
        /// <summary>
        /// A saved record in the credential store's backup-password slot means a fixed password exists.
        /// </summary>
        public static bool HasPassword(string directory) => new OfficialLoginCredentialStore(directory, backupPassword: true).HasSavedConfiguration();
        public static void Save(string directory, bool unencrypted, string password, bool riskAccepted)
        {
            // Plain backups need explicit risk acceptance. An empty password skips the length
            // rule; any other must be 10 to 1024 characters.
            if (unencrypted && !riskAccepted) throw new InvalidOperationException("请先确认不加密备份的风险。");
            if (!string.IsNullOrEmpty(password) && (password.Length < 10 || password.Length > 1024))
                throw new InvalidDataException("固定备份密码应为 10–1024 个字符。");
            // The whole update runs while the directory's backup guard is held.
            using (BackupDataGuard.Enter(directory))
            {
            var policy = PatentAutomaticBackup.Policy(directory);
            var store = new OfficialLoginCredentialStore(directory, backupPassword: true);
            OfficialLoginCredential previous = null;
            bool replacedPassword = false;
            try
            {
            // In encrypted mode a new password replaces the stored credential, and the old
            // credential is kept for rollback. Without a new password, a saved one must already
            // exist.
            if (!unencrypted)
            {
                if (!string.IsNullOrEmpty(password))
                {
                    previous = store.Read();
                    // Store the fixed password in the credential store's own backup-password slot,
                    // apart from every account's site login.
                    store.Save(new OfficialLoginCredential { Account = "固定备份密码", Password = password });
                    replacedPassword = true;
                }
                else if (!store.HasSavedConfiguration()) throw new InvalidDataException("请填写固定备份密码；也可以选择不加密并确认风险。");
            }
            policy.Unencrypted = unencrypted;
            // Risk acceptance is stored as true only when plain mode is chosen.
            policy.UnencryptedRiskAccepted = unencrypted && riskAccepted;
            PatentBackup.WriteAtomic(Path.Combine(directory, "auto-backup.xml"), PatentBackup.Serialize(policy));
            PatentAutomaticBackup.MarkChanged(directory);
            }
            catch when (replacedPassword)
            {
                // Keep the safe failure state if replacing the fixed password failed.
                if (previous == null) store.Clear(); else store.Save(previous);
                // The original exception is rethrown after the stored credential is restored or
                // cleared.
                throw;
            }
            finally
            {
                // The kept credential is blanked whether or not the save succeeded.
                if (previous != null) { previous.Account = ""; previous.Password = ""; }
            }
            }
        }
        public static byte[] EncodeFixed(string directory, PatentBackupDocument data)
        {
            // Automatic backups use the saved fixed password.
            var login = new OfficialLoginCredentialStore(directory, backupPassword: true).Read();
            // Throws when no fixed password has been saved, so automatic backups never fall back
            // to plain output.
            if (login == null) throw new InvalidDataException("尚未设置固定备份密码，请先在“备份密码”中保存，或选择本次输入密码／不加密。");
            try { return PatentBackup.Encrypt(data, login.Password); }
            finally { login.Password = ""; login.Account = ""; }
        }
        public static byte[] EncodeConfigured(string directory, PatentBackupDocument data)
        {
            var policy = PatentAutomaticBackup.Policy(directory);
            // Encrypted mode always needs the saved fixed password. Plain mode passes the stored
            // risk flag to the encoder.
            if (!policy.Unencrypted) return EncodeFixed(directory, data);
            return PatentBackup.EncodePlaintext(data, policy.UnencryptedRiskAccepted);
        }
        public static PatentBackupDocument Decode(string directory, byte[] bytes, string password)
        {
            // Existing backups stay portable: ignore this computer's fixed password when the file itself is plain.
            if (PatentBackup.IsPlaintext(bytes)) return PatentBackup.ReadBackup(bytes, "");
            if (!string.IsNullOrEmpty(password)) return PatentBackup.ReadBackup(bytes, password);
            var login = new OfficialLoginCredentialStore(directory, backupPassword: true).Read();
            if (login == null) throw new InvalidDataException("此备份已加密，请输入创建它时使用的密码。");
            try { return PatentBackup.ReadBackup(bytes, login.Password); }
            finally { login.Password = ""; login.Account = ""; }
        }
    }

    public sealed class PatentLocalBrowserBinding
    {
        public string Id;
        public string AccountDirectory;
    }

    public sealed class PatentBrowserOriginAccount
    {
        // Secret-free verification fingerprint: account type plus account/login name, plus browser/profile placement.
        public string Id, Identity, AccountDirectory;
    }

    public sealed class PatentBrowserOrigin
    {
        public string Computer, SourceDirectory;
        public List<PatentBrowserOriginAccount> Accounts = new List<PatentBrowserOriginAccount>();
    }

    public sealed class PatentBrowserRestoreDecision
    {
        public string Id;
        /// <summary>
        /// Managed and Reuse together select the restore case that Summary counts.
        /// </summary>
        public bool Managed, Reuse;
        public string AccountDirectory;
    }

    public sealed class PatentBrowserRestorePlan
    {
        public List<PatentBrowserRestoreDecision> Accounts = new List<PatentBrowserRestoreDecision>();
        /// <summary>
        /// The fingerprint hashes the serialized decision list, so any change to any decision
        /// changes it.
        /// </summary>
        public string Fingerprint => PatentBackup.Hash(PatentBackup.Serialize(Accounts));
        public string Summary
        {
            get
            {
                if (Accounts.Count == 0) return "保留当前浏览器环境。";
                // Decisions are counted in three groups: reused, new managed, and unmatched
                // manual. For example, two reused and one manual give two summary lines.
                int reuse = Accounts.Count(a => a.Reuse);
                int create = Accounts.Count(a => !a.Reuse && a.Managed);
                int manual = Accounts.Count(a => !a.Reuse && !a.Managed);
                var parts = new List<string>();
                if (reuse > 0) parts.Add(reuse + " 个账号复用本机原浏览器环境，无需重新配置扩展。");
                if (create > 0) parts.Add(create + " 个账号的原专用环境不可用，将新建环境并进行首次配置。");
                if (manual > 0) parts.Add(manual + " 个手动环境无法在本机匹配，恢复后需要重新选择。");
                return string.Join("\n", parts);
            }
        }
    }

    public static partial class PatentBackupBrowsers
    {
        private const string BindingsFile = "browser-bindings.xml";
        /// <summary>
        /// The identity hash covers the profile id, browser kind, environments and profile
        /// directories, plus the login's type and trimmed name. No password is included.
        /// </summary>
        private static string Identity(OfficialAccountProfile profile, OfficialLoginCredential login)
            => PatentBackup.Hash(PatentBackup.Serialize(new[]
            {
                profile.Id, profile.ManagedBrowser.ToString(), profile.Environment ?? "",
                profile.EdgeEnvironment ?? "", profile.ChromeProfileDirectory ?? "",
                profile.EdgeProfileDirectory ?? "", login == null ? "" : login.AccountType,
                login == null ? "" : login.Account.Trim()
            }));
        /// <summary>
        /// Returns null when no credential has this id, and Identity then uses empty login fields.
        /// </summary>
        private static OfficialLoginCredential Login(PatentBackupDocument data, string id)
            => data.Credentials.FirstOrDefault(c => c.Id == id)?.Login;
        /// <summary>
        /// Accepts only rooted paths shorter than 1024 characters that do not start with two
        /// backslashes and contain no NUL or line breaks.
        /// </summary>
        private static bool LocalPath(string path)
            => !string.IsNullOrWhiteSpace(path) && path.Length < 1024 && Path.IsPathRooted(path)
               && !path.StartsWith("\\\\", StringComparison.Ordinal)
               && path.IndexOfAny(new[] { '\0', '\r', '\n' }) < 0;
        private static bool ExistingDirectory(string directory)
        {
            // Directory.Exists/File.Exists follow reparse targets (NTFS/APFS aliases or Linux symlinks).
            // Verify the complete reusable browser path is an ordinary, non-alias tree before accepting it.
            if (!LocalPath(directory) || !Directory.Exists(directory)) return false;
            // Every ancestor up to the root is checked, so a reparse point anywhere in the chain
            // rejects the path.
            for (var current = new DirectoryInfo(Path.GetFullPath(directory)); current != null; current = current.Parent)
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            return true;
        }
        private static bool UsableManaged(string root, string browser)
        {
            if (!ExistingDirectory(root)) return false;
            string path = Path.Combine(root, browser);
            // The browser folder must pass the same checks and contain both a Local State file and
            // Default/Preferences.
            return ExistingDirectory(path)
                && File.Exists(Path.Combine(path, "Local State"))
                && File.Exists(Path.Combine(path, "Default", "Preferences"));
        }
    }
}
}
