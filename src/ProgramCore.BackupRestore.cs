/*
 * Backs up and restores this tool's settings, login credentials and ledger, and keeps a short list
 * of recent local backup files. Capture gathers the live data under BackupDataGuard and strips
 * transient query state. Encrypt/EncodePlaintext turn the result into file bytes, and
 * ReadBackup/Decrypt turn them back, with Validate checked on both sides. Restore snapshots the
 * current files and credentials into a DPAPI-protected journal before overwriting anything, and
 * Rollback replays that journal when a restore fails. RecoverInterrupted replays a journal left by
 * a restore that stopped part-way, and RestorePrevious replays the kept pre-restore copy on
 * request.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class PatentBackup
        {
            public static void RememberLocalExport(String directory, String file)
            {
                // Only .pfbackup exports are remembered; any other extension returns without
                // touching the list.
                if (!String.Equals(Path.GetExtension(file), ".pfbackup", StringComparison.OrdinalIgnoreCase)) return;
                using (BackupDataGuard.Enter(directory))
                {
                    // The new full path is placed first, then duplicates are removed
                    // case-insensitively and the list is cut to MaxRememberedExports. For example,
                    // with [A, B, C] remembered and a limit of 3, remembering B gives [B, A, C].
                    List<String> next = new[] { Path.GetFullPath(file) }.Concat(ReadLocalExportList(directory)).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxRememberedExports).ToList();
                    // The list is replaced with WriteAtomic while the guard is held, so concurrent
                    // remembers cannot interleave their read and write.
                    WriteAtomic(Path.Combine(directory, LocalExportListFile), Serialize(next));
                }
            }
            /// <summary>
            /// Merges the .pfbackup files found in the automatic-backup folder with the remembered
            /// export paths. It returns one entry per existing file, newest first.
            /// </summary>
            public static List<PatentLocalBackupFile> ListLocalFiles(String directory)
            {
                String local = PatentAutomaticBackup.LocalBackupDirectory(directory);
                IEnumerable<String> actual = Directory.Exists(local) ? Directory.EnumerateFiles(local, "*.pfbackup") : Enumerable.Empty<String>();
                List<String> remembered;
                // An unreadable or corrupt remembered list is treated as empty, so the listing
                // still shows the files that are actually in the folder.
                try { remembered = ReadLocalExportList(directory); }
                catch (IOException) { remembered = new List<String>(); }
                catch (UnauthorizedAccessException) { remembered = new List<String>(); }
                catch (InvalidOperationException) { remembered = new List<String>(); }
                catch (InvalidDataException) { remembered = new List<String>(); }
                // Remembered paths may have been deleted or renamed since export, so each entry is
                // checked with File.Exists and its extension is checked again. Grouping by full
                // path drops a file that is both in the folder and in the list, and equal
                // timestamps are ordered by path.
                return actual.Concat(remembered.Take(MaxRememberedExports))
                    .Where(File.Exists).Select(path => new FileInfo(path))
                    .Where(file => String.Equals(file.Extension, ".pfbackup", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new PatentLocalBackupFile(group.First()))
                    .OrderByDescending(file => file.ModifiedUtc)
                    .ThenBy(file => file.FilePath, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            public static void Validate(PatentBackupDocument data)
            {
                // The product tag, format version 1 and the ledger, query and credential sections
                // are all required. Any mismatch rejects the whole document before deeper checks
                // run.
                if (data == null || data.Product != "Stan.PatentFeeMonitor" || data.Version != 1 || data.Ledger == null || data.Query == null || data.Credentials == null) throw new InvalidDataException("不是受支持的专利年费配置备份。");
                // An automatic-backup interval must fall between 1 and 365 days inclusive, so 0 is
                // rejected.
                if (data.AutomaticBackup != null && (data.AutomaticBackup.Days < 1 || data.AutomaticBackup.Days > 365)) throw new InvalidDataException("自动备份间隔无效。");
                if (data.LocalBrowserProof != null && data.LocalBrowserProof.Length > 65536) throw new InvalidDataException("本机浏览器记录超出限制。");
                PatentStore.ValidateBackup(data.Ledger);
                OfficialQueryStateStore.ValidateBackup(data.Query);
                // Capture clears Job before validating, so a document that still has a running job
                // did not come from Capture unaltered.
                if (data.Query.Job != null) throw new InvalidDataException("备份包含运行中任务，不能导入。");
                // There can be at most 20 credentials, each with a valid Id, and no Id may repeat;
                // duplicates show up when the distinct count is smaller than the total.
                if (data.Query.Accounts == null || data.Credentials.Count > 20 || data.Credentials.Any(c => c == null || !OfficialAccountProfile.ValidId(c.Id)) || data.Credentials.Select(c => c.Id).Distinct().Count() != data.Credentials.Count) throw new InvalidDataException("备份账号记录无效。");
                foreach (var credential in data.Credentials)
                {
                    // Every credential must belong to an account in the query state, so a backup
                    // cannot carry logins for accounts it does not define.
                    if (!data.Query.Accounts.Any(a => a.Id == credential.Id)) throw new InvalidDataException("登录配置与账号不匹配。");
                    var login = credential.Login;
                    // A null login is allowed and means no saved login. A present login needs a
                    // known type, an account of at most 450 characters with no CR, LF or NUL, and
                    // a non-empty password of at most 1280 characters with no NUL.
                    if (login != null && (!OfficialLoginCredentialStore.ValidType(login.AccountType) || String.IsNullOrWhiteSpace(login.Account) || login.Account.Length > 450 || login.Account.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 || String.IsNullOrEmpty(login.Password) || login.Password.Length > 1280 || login.Password.Contains("\0"))) throw new InvalidDataException("备份登录配置无效。");
                }
            }
            public static PatentBackupDocument Capture(String directory)
            {
                // The guard keeps the ledger, query state and credentials from changing between
                // the separate loads below.
                using (BackupDataGuard.Enter(directory))
                {
                    var store = new PatentStore(directory);
                    var query = new OfficialQueryStateStore(directory);
                    var backup = new PatentBackupDocument {
                        CreatedUtc = DateTime.UtcNow,
                        Ledger = store.Load(),
                        Query = query.Load()
                    };
                    backup.AutomaticBackup = PatentAutomaticBackup.Policy(directory);
                    // The account list is rebuilt from the loaded query state before credentials
                    // are read for each account.
                    backup.Query.Accounts = OfficialAccountProfile.List(backup.Query);
                    // Running job, rate-limit and cooldown data describe the live session, not
                    // settings. They are cleared so a restore does not bring back stale waits or a
                    // job that Validate would reject.
                    backup.Query.Job = null;
                    backup.Query.LastRequestFinishedAtUtc = null;
                    backup.Query.RateLimitUntilUtc = null;
                    backup.Query.RateLimitReason = "";
                    try
                    {
                        foreach(var account in backup.Query.Accounts)
                        {
                            account.CooldownUntilUtc=null;
                            var login = new OfficialLoginCredentialStore(directory,account.Id,false).Read();
                            backup.Credentials.Add(new PatentBackupCredential { Id = account.Id, Login = login });
                        }
                        // Validation runs before the browser record is captured, so an invalid
                        // capture never reaches CaptureOrigin.
                        Validate(backup);
                        backup.LocalBrowserProof = PatentBackupBrowsers.CaptureOrigin(directory,backup);
                        return backup;
                    }
                    catch { backup.ClearSecrets(); throw; }
                }
            }
            private static Byte[] Random(Int32 length)
            {
                Byte[] result = new Byte[length];
                // Salt and IV come from the cryptographic random generator, not System.Random.
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(result);
                return result;
            }
            /// <summary>
            /// Zeroes a buffer in place so plaintext and key bytes do not linger after use; null is
            /// ignored.
            /// </summary>
            private static void Clear(Byte[] value) { if (value != null) Array.Clear(value,0,value.Length); }
            public static bool IsPlaintext(Byte[] file)
            {
                // A plaintext backup starts with exactly the 9 ASCII bytes "SPFP0001\n". Anything
                // else, including null or a shorter array, is treated as encrypted.
                return file != null && file.Length >= 9 && Encoding.ASCII.GetString(file,0,9)=="SPFP0001\n";
            }
            public static Byte[] EncodePlaintext(PatentBackupDocument data, bool riskAccepted)
            {
                // Refuses to build a plaintext backup unless the caller has passed the risk
                // confirmation.
                if(!riskAccepted) throw new InvalidOperationException("未确认不加密备份的风险，未创建备份。");
                Validate(data);
                Byte[] json=Serialize(data);
                try
                {
                    // The layout is the 9-byte prefix, the Hash of the JSON and a newline, then
                    // the JSON; ReadBackup expects exactly 64 hash characters ending at offset 73.
                    Byte[] header=Encoding.ASCII.GetBytes("SPFP0001\n"+Hash(json)+"\n");
                    // The size limit covers the header plus the body, and this check runs before
                    // the result array is allocated.
                    if(header.Length+json.Length>MaxBytes) throw new InvalidDataException("备份超过 64 MB。");
                    Byte[] result=new Byte[header.Length+json.Length];
                    Buffer.BlockCopy(header,0,result,0,header.Length);
                    Buffer.BlockCopy(json,0,result,header.Length,json.Length);
                    return result;
                }
                finally { Clear(json); }
            }
            public static PatentBackupDocument ReadBackup(Byte[] file,String password)
            {
                // Anything without the plaintext prefix is passed to Decrypt, which does its own
                // format and password checks.
                if(!IsPlaintext(file)) return Decrypt(file,password);
                // The minimum of 75 bytes is 9 prefix bytes, 64 hash characters, the newline at
                // offset 73 and at least one JSON byte at offset 74 onward.
                if(file.Length<9+64+1+1 || file.Length>MaxBytes || file[73]!=(Byte)'\n') throw new InvalidDataException("未加密备份格式不正确或已截断。");
                Byte[] json=new Byte[file.Length-74];
                Buffer.BlockCopy(file,74,json,0,json.Length);
                PatentBackupDocument document=null;
                try
                {
                    // The content check is plain string equality between the recomputed hash and
                    // the stored one. A mismatch means the body was altered or damaged, and
                    // nothing is deserialized.
                    if(Hash(json)!=Encoding.ASCII.GetString(file,9,64)) throw new InvalidDataException("未加密备份内容校验失败，未恢复数据。");
                    document=Deserialize<PatentBackupDocument>(json);
                    Validate(document);
                    // Marks the result as coming from an unencrypted file so callers can tell it
                    // apart from a decrypted one.
                    document.UnencryptedFile=true;
                    return document;
                }
                catch { if(document!=null) document.ClearSecrets(); throw; }
                finally { Clear(json); }
            }
            public static Byte[] Encrypt(PatentBackupDocument data, String password)
            {
                // The password length must be between 10 and 1024 characters, stricter than
                // Decrypt, which accepts any non-empty password up to 1024.
                if (String.IsNullOrEmpty(password) || password.Length < 10 || password.Length > 1024) throw new InvalidDataException("请使用 10–1024 个字符的独立备份密码。");
                Validate(data);
                Byte[] json = null, compressed = null, key = null;
                try
                {
                    json = Serialize(data);
                    using (var buffer = new MemoryStream())
                    {
                        // The JSON is gzip-compressed before encryption. The stream is left open
                        // so the compressed bytes can be read after the GZipStream is disposed and
                        // flushed.
                        using (var gzip = new System.IO.Compression.GZipStream(buffer, System.IO.Compression.CompressionMode.Compress, true)) gzip.Write(json, 0, json.Length);
                        compressed = buffer.ToArray();
                    }
                    Byte[] salt = Random(32);
                    Byte[] iv = Random(16);
                    // PBKDF2 with SHA-256 yields 64 bytes: the first 32 become the AES key and the
                    // last 32 the HMAC key, so one password feeds two independent keys.
                    using (var derive = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256)) key = derive.GetBytes(64);
                    Byte[] cipher;
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = key.Take(32).ToArray();
                        aes.IV = iv;
                        // Aes.Create defaults to CBC with PKCS7 padding, so the ciphertext is
                        // always a whole number of 16-byte blocks. For example, 100 compressed
                        // bytes become 112.
                        using (ICryptoTransform transform = aes.CreateEncryptor()) cipher = transform.TransformFinalBlock(compressed, 0, compressed.Length);
                    }
                    using (var result = new MemoryStream())
                    {
                        // The file is the 8-byte Magic, then the 32-byte salt, the 16-byte IV and
                        // the ciphertext, then a 32-byte HMAC over everything before it. With 112
                        // cipher bytes the file is 8+32+16+112+32 = 200 bytes.
                        result.Write(Magic, 0, Magic.Length);
                        result.Write(salt, 0, salt.Length);
                        result.Write(iv, 0, iv.Length);
                        result.Write(cipher, 0, cipher.Length);
                        Byte[] header = result.ToArray();
                        using (var mac = new HMACSHA256(key.Skip(32).ToArray())) { Byte[] digest = mac.ComputeHash(header); result.Write(digest, 0, digest.Length); }
                        // The limit is checked on the finished length, MAC included, so Decrypt's
                        // MaxBytes check will accept any file this returns.
                        if (result.Length > MaxBytes) throw new InvalidDataException("加密备份超过 64 MB。");
                        return result.ToArray();
                    }
                }
                finally { Clear(json); Clear(compressed); Clear(key); }
            }
            public static PatentBackupDocument Decrypt(Byte[] file, String password)
            {
                // The minimum of 104 bytes allows one cipher block. After removing the 88 fixed
                // bytes of header and MAC the rest must divide by 16; in the 200-byte example,
                // 200-88 = 112 passes.
                if (file == null || file.Length < 8 + 32 + 16 + 32 + 16 || file.Length > MaxBytes || !file.Take(8).SequenceEqual(Magic) || (file.Length - 88) % 16 != 0) throw new InvalidDataException("备份格式不正确或文件已截断。");
                if (String.IsNullOrEmpty(password) || password.Length > 1024) throw new InvalidDataException("请输入备份密码。");
                Byte[] key = null, compressed = null, json = null;
                PatentBackupDocument document = null;
                try
                {
                    Byte[] salt = file.Skip(8).Take(32).ToArray();
                    Byte[] iv = file.Skip(40).Take(16).ToArray();
                    // The key is derived from the stored salt, so the same password reproduces the
                    // same AES and HMAC halves that Encrypt used.
                    using (var derive = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256)) key = derive.GetBytes(64);
                    Byte[] expected;
                    // The MAC is recomputed over every byte except the trailing 32, which covers
                    // Magic, salt, IV and ciphertext.
                    using (var mac = new HMACSHA256(key.Skip(32).ToArray())) expected = mac.ComputeHash(file, 0, file.Length - 32);
                    int diff = 0;
                    // Every byte is compared and the differences are ORed together, so the loop
                    // takes the same time wherever a mismatch occurs.
                    for (int i = 0; i < 32; i++) diff |= expected[i] ^ file[file.Length - 32 + i];
                    // The MAC is checked before any decryption, so a wrong password and a modified
                    // file give the same error and no padding or gzip error is ever reached.
                    if (diff != 0) throw new InvalidDataException("备份密码不正确，或文件内容已被修改；未恢复任何数据。");
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = key.Take(32).ToArray();
                        aes.IV = iv;
                        // The ciphertext starts at offset 56, after Magic, salt and IV, and runs
                        // up to the trailing MAC.
                        using (ICryptoTransform transform = aes.CreateDecryptor()) compressed = transform.TransformFinalBlock(file, 56, file.Length - 88);
                    }
                    using (var input = new MemoryStream(compressed))
                    using (var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress)) json = ReadBounded(gzip);
                    document = Deserialize<PatentBackupDocument>(json);
                    Validate(document);
                    return document;
                }
                catch { if (document != null) document.ClearSecrets(); throw; }
                finally { Clear(key); Clear(compressed); Clear(json); }
            }
            private static Byte[] Protect(PatentRestoreJournal journal)
            {
                Byte[] json = Serialize(journal);
                // DPAPI in CurrentUser scope with Magic as extra entropy means only the same
                // Windows user can read the journal back.
                try { return ProtectedData.Protect(json, Magic, DataProtectionScope.CurrentUser); }
                finally { Clear(json); }
            }
            private static PatentRestoreJournal Unprotect(Byte[] bytes)
            {
                Byte[] json = ProtectedData.Unprotect(bytes, Magic, DataProtectionScope.CurrentUser);
                try { return Deserialize<PatentRestoreJournal>(json); }
                finally { Clear(json); }
            }
            private static void ClearJournal(PatentRestoreJournal journal)
            {
                // Wipes file bytes and credential strings in place after a journal has been used.
                foreach (var file in journal.Files) Clear(file.Data);
                foreach (var credential in journal.Credentials) if (credential.Login != null){credential.Login.Password="";credential.Login.Account="";}
            }
            private static void Rollback(String directory, PatentRestoreJournal journal)
            {
                // Rejects a damaged journal before anything is written. It needs at least 7 and at
                // most DataFiles.Length entries, only known and unique names, and all of the first
                // 7 DataFiles present.
                if (journal.Files == null || journal.Files.Count < 7 || journal.Files.Count > DataFiles.Length || journal.Files.Any(f => f == null || !DataFiles.Contains(f.Name)) || journal.Files.Select(f => f.Name).Distinct().Count() != journal.Files.Count || DataFiles.Take(7).Any(name => !journal.Files.Any(f => f.Name == name))) throw new InvalidDataException("恢复保护记录损坏，已停止读取配置。");
                foreach (var credential in journal.Credentials)
                {
                    var login = new OfficialLoginCredentialStore(directory, credential.Id, false);
                    // Credentials are restored first. A null saved login means none existed
                    // before, so the current one is cleared.
                    if (credential.Login == null) login.Clear(); else login.Save(credential.Login);
                }
                foreach(String name in DataFiles)
                {
                    PatentBackupFile file=journal.Files.FirstOrDefault(x=>x.Name==name);
                    String path=Path.Combine(directory,name);
                    // A missing or null entry means the file did not exist before the restore, so
                    // any file created since is deleted; otherwise the old bytes are written back
                    // atomically.
                    if(file==null || file.Data==null){if(File.Exists(path)) File.Delete(path);}
                    else WriteAtomic(path,file.Data);
                }
            }
            internal static void RecoverInterrupted(String directory)
            {
                // A journal file on disk means a restore stopped after saving its snapshot but
                // before finishing or rolling back.
                String path=Path.Combine(directory,JournalName);
                if(!File.Exists(path)) return;
                PatentRestoreJournal journal=null;
                try{
                    journal=Unprotect(ReadBounded(path));
                    Rollback(directory,journal);
                    // The journal is deleted only after Rollback succeeds, so if this run fails
                    // the next call retries from the same snapshot.
                    File.Delete(path);
                }catch(Exception ex){throw new IOException("上次恢复未完成，自动回退未能结束；原保护副本仍在，暂时停止读写配置。",ex);}
                finally{if(journal!=null)ClearJournal(journal);}
            }
            public static void Restore(String directory, PatentBackupDocument data, Boolean localSource, String expectedBrowserPlan=null)
            {
                Validate(data);
                Directory.CreateDirectory(directory);
                // The three lock files are opened with FileShare.None, so while they are held any
                // other process that opens them gets an IOException. Together with the guard this
                // keeps automatic backup, scanning and queries out for the whole restore.
                using (var autoLock=new FileStream(Path.Combine(directory,"auto-backup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                using (var scanLock=new FileStream(Path.Combine(directory,"automatic-scan.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                using (var queryLock=new FileStream(Path.Combine(directory,"official-query-worker.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                using (BackupDataGuard.Enter(directory))
                {
                    OfficialQueryState current;
                    // Corrupt current query state is treated as empty, so a restore can still
                    // replace a damaged configuration.
                    try { current = new OfficialQueryStateStore(directory).Load(); }
                    catch (InvalidDataException) { current = new OfficialQueryState(); }
                    PatentBrowserRestorePlan browserPlan=PatentBackupBrowsers.Plan(directory,data);
                    // When the caller confirmed a particular browser plan, its fingerprint must
                    // still match. A changed local browser setup stops the restore before anything
                    // is written.
                    if(expectedBrowserPlan!=null && expectedBrowserPlan!=browserPlan.Fingerprint) throw new InvalidOperationException("本机浏览器配置已变化，请重新读取备份后确认。");
                    var journal = new PatentRestoreJournal();
                    String journalPath=Path.Combine(directory,JournalName);
                    try
                    {
                        foreach (String name in DataFiles)
                        {
                            String path = Path.Combine(directory, name);
                            // Every known data file is snapshotted, and a file that does not exist
                            // is recorded as null so Rollback can delete it later.
                            journal.Files.Add(new PatentBackupFile { Name = name, Data = File.Exists(path) ? ReadBounded(path) : null });
                        }
                        // Logins are saved for the union of current and incoming accounts. An
                        // account that exists only in the backup is then recorded with its current
                        // login, or null if it has none, so Rollback can put it back or clear it.
                        foreach (String id in OfficialAccountProfile.List(current).Select(p => p.Id).Concat(data.Query.Accounts.Select(p => p.Id)).Distinct())
                        {
                            journal.Credentials.Add(new PatentBackupCredential { Id = id, Login = new OfficialLoginCredentialStore(directory, id, false).Read() });
                        }
                        Byte[] encoded = Protect(journal);
                        // The same encrypted snapshot is written twice: before-restore.dpapi stays
                        // for RestorePrevious, while the journal file marks a restore in progress.
                        // Both exist before any live data changes.
                        WriteAtomic(Path.Combine(directory, "before-restore.dpapi"), encoded);
                        WriteAtomic(journalPath, encoded);
                        try
                        {
                            if (!data.LedgerOnly)
                            {
                                foreach (var credential in journal.Credentials)
                                {
                                    PatentBackupCredential wanted = data.Credentials.FirstOrDefault(x => x.Id == credential.Id);
                                    var validated = new OfficialLoginCredentialStore(directory,credential.Id,false);
                                    // Each account in the snapshot ends up with the backup's
                                    // login, or none when the backup has no login for it.
                                    if (wanted == null || wanted.Login == null) validated.Clear(); else validated.Save(wanted.Login);
                                }
                            }
                            // The restored configuration always starts with auto-start, automatic
                            // checks and automatic backup turned off, and the unencrypted-risk
                            // confirmation is reset. These flags are changed on the caller's
                            // document.
                            data.Query.Settings.AutoStartOnOpen = false;
                            if (data.Ledger.Settings.Automatic != null) data.Ledger.Settings.Automatic.Enabled = false;
                            data.Ledger.LastAutoCheckAtUtc = null;
                            if(!data.LedgerOnly)
                            {
                                if (data.AutomaticBackup == null) data.AutomaticBackup = new PatentAutoBackupPolicy();
                                data.AutomaticBackup.Enabled = false;
                                data.AutomaticBackup.UnencryptedRiskAccepted = false;
                                // The automatic-backup schedule state is replaced with a fresh
                                // PatentAutoBackupState.
                                WriteAtomic(Path.Combine(directory,"auto-backup.xml"),Serialize(data.AutomaticBackup));
                                WriteAtomic(Path.Combine(directory,"auto-backup-state.xml"),Serialize(new PatentAutoBackupState()));
                                PatentBackupBrowsers.Apply(directory,data,browserPlan);
                            }
                            // The ledger is always replaced. Query state, credentials,
                            // automatic-backup settings and browser data are replaced only when
                            // the document is not LedgerOnly.
                            new PatentStore(directory).ReplaceBackup(data.Ledger);
                            if(!data.LedgerOnly) new OfficialQueryStateStore(directory).ReplaceBackup(data.Query);
                            // Deleting the journal is the last step and marks the restore as
                            // complete.
                            File.Delete(journalPath);
                        }
                        catch
                        {
                            // On any failure the snapshot is written back and the journal removed
                            // before rethrowing. If Rollback itself throws, the journal stays on
                            // disk for RecoverInterrupted.
                            Rollback(directory,journal);
                            File.Delete(journalPath);
                            throw;
                        }
                    }
                    finally
                    {
                        // The snapshot's file bytes and passwords are wiped whether the restore
                        // succeeded or failed.
                        ClearJournal(journal);
                    }
                }
            }
            public static void RestorePrevious(String directory)
            {
                // Takes the same locks as Restore so that no background work runs during the
                // rollback.
                using (var autoLock=new FileStream(Path.Combine(directory,"auto-backup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                using (var scanLock=new FileStream(Path.Combine(directory,"automatic-scan.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                using (var queryLock=new FileStream(Path.Combine(directory,"official-query-worker.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                using (BackupDataGuard.Enter(directory))
                {
                    Byte[] encoded = ReadBounded(Path.Combine(directory,"before-restore.dpapi"));
                    PatentRestoreJournal journal = Unprotect(encoded);
                    // The kept snapshot is first copied into the journal path, so an interrupted
                    // rollback is finished later by RecoverInterrupted. before-restore.dpapi
                    // itself is kept, so this can be repeated.
                    try { WriteAtomic(Path.Combine(directory,JournalName),encoded); Rollback(directory,journal); File.Delete(Path.Combine(directory,JournalName)); }
                    finally { ClearJournal(journal); }
                }
            }
        }
    }
}
