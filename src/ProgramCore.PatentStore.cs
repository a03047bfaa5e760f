/*
 * Loads, validates and saves the patent ledger as XML. LoadUnlocked reads through
 * ReadValidatedFile, which deserializes and then runs Validate. Validate both rejects bad ledgers
 * and fills in missing lists, so every loaded ledger has non-null collections. WriteUnlocked
 * serializes to a temporary file next to the data file and swaps it in, keeping the previous file
 * as the backup. ReplaceBackup shows the call order a write needs: enter BackupDataGuard, take the
 * mutex, validate, write, then release.
 */
using System.Linq;
using System.Xml.Serialization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentStore
        {
            /// <summary>
            /// Built once for PatentLedger and shared by ReadValidatedFile and WriteUnlocked.
            /// </summary>
            private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PatentLedger));
            private ProgramCore.PatentLedger LoadUnlocked()
            {
                // A missing data file means a new empty ledger, unless a backup still exists. In
                // that case loading stops, so an empty ledger is never returned while the backup
                // holds data.
                if (!System.IO.File.Exists(this.dataPath))
                {
                    if (System.IO.File.Exists(this.backupPath))
                        throw new System.IO.IOException("台账主文件缺失，备份仍在；请先检查或恢复备份。");
                    return new ProgramCore.PatentLedger();
                }
                try
                {
                    return ReadValidatedFile(this.dataPath);
                }
                catch (System.Exception ex)
                {
                    // I/O errors such as sharing or access failures pass through unchanged.
                    // Everything else, including XML parse errors and the InvalidDataException
                    // from Validate, is wrapped into one data-error type. Nothing is written on
                    // this path.
                    if (ex is System.IO.IOException) throw;
                    throw new System.IO.InvalidDataException("台账无法读取；原文件和备份均未修改。", ex);
                }
            }

            private static ProgramCore.PatentLedger ReadValidatedFile(string path)
            {
                // FileShare.Read lets other readers open the file at the same time but keeps
                // writers out until deserialization ends.
                using (var input = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    var value = (ProgramCore.PatentLedger)Serializer.Deserialize(input);
                    ProgramCore.PatentStore.Validate(value);
                    return value;
                }
            }

            private void WriteUnlocked(ProgramCore.PatentLedger ledger)
            {
                System.IO.Directory.CreateDirectory(this.dataDirectory);
                // A one-time copy of the file taken before the first save made through this
                // method. The existence check plus overwrite false mean that copy is never
                // replaced.
                var beforeUpgrade = this.dataPath + ".before-management-upgrade.bak";
                if (System.IO.File.Exists(this.dataPath) && !System.IO.File.Exists(beforeUpgrade))
                    System.IO.File.Copy(this.dataPath, beforeUpgrade, false);
                // The temporary file sits in the data directory, so the later Replace or Move
                // stays on one volume. The GUID name together with CreateNew makes a name
                // collision fail instead of overwriting a file.
                var temporaryPath = System.IO.Path.Combine(this.dataDirectory, "patents." + System.Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var output = new System.IO.FileStream(temporaryPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                        Serializer.Serialize(output, ledger);
                        // Flush(true) pushes the bytes to disk before the swap, so the data file
                        // is never replaced by a partly written one.
                        output.Flush(true);
                    }
                    // File.Replace moves the current data file to backupPath and puts the new file
                    // in its place. On the very first save there is nothing to replace, so a plain
                    // Move is used and no backup is made.
                    if (System.IO.File.Exists(this.dataPath))
                        System.IO.File.Replace(temporaryPath, this.dataPath, this.backupPath);
                    else System.IO.File.Move(temporaryPath, this.dataPath);
                }
                finally
                {
                    // The temporary file is still present only when serialization or the swap
                    // failed, because a successful Replace or Move consumes it.
                    if (System.IO.File.Exists(temporaryPath)) System.IO.File.Delete(temporaryPath);
                }
            }
            /// <summary>
            /// Turns null lists into empty ones, so Validate and later code can iterate every list
            /// without null checks.
            /// </summary>
            private static void EnsureCollections(ProgramCore.PatentRecord record)
            {
                if (record.FieldSources == null) record.FieldSources = new System.Collections.Generic.List<ProgramCore.PatentFieldSource>();
                if (record.Changes == null) record.Changes = new System.Collections.Generic.List<ProgramCore.PatentChange>();
                if (record.Fees == null) record.Fees = new System.Collections.Generic.List<ProgramCore.FeeRecord>();
                if (record.OfficialFeeEvidence == null) record.OfficialFeeEvidence = new System.Collections.Generic.List<ProgramCore.OfficialFeeEvidenceRecord>();
                if (record.OfficialAnnualYears == null) record.OfficialAnnualYears = new System.Collections.Generic.List<ProgramCore.CnipaYearAssessment>();
                if (record.OfficialReceiptNotices == null) record.OfficialReceiptNotices = new System.Collections.Generic.List<ProgramCore.CnipaReceiptNotice>();
                if (record.OfficialPenaltyTiers == null) record.OfficialPenaltyTiers = new System.Collections.Generic.List<ProgramCore.CnipaPenaltyTier>();
                if (record.Receipts == null) record.Receipts = new System.Collections.Generic.List<ProgramCore.ReceiptRecord>();
                if (record.Decisions == null) record.Decisions = new System.Collections.Generic.List<ProgramCore.DecisionRecord>();
                if (record.AlertHistory == null) record.AlertHistory = new System.Collections.Generic.List<ProgramCore.AlertStamp>();
            }

            internal static void ValidateBackup(ProgramCore.PatentLedger value) { Validate(value); }

            internal void ReplaceBackup(ProgramCore.PatentLedger value)
            {
                // The order is the backup guard, then the named mutex, then validation, then the
                // write. An invalid ledger therefore never reaches disk, and the mutex is released
                // even if either step throws.
                using (ProgramCore.BackupDataGuard.Enter(this.dataDirectory))
                using (var mutex = new System.Threading.Mutex(false, this.mutexName))
                { Lock(mutex); try { ProgramCore.PatentStore.ValidateBackup(value); this.WriteUnlocked(value); } finally { mutex.ReleaseMutex(); } }
            }

            /// <summary>
            /// Changes the ledger as well as checking it: a null patent list or null settings get
            /// defaults, and each record's lists are filled. The thresholds must satisfy 0 &lt;=
            /// CriticalDays &lt;= UrgentDays &lt;= WatchDays. For example, 7, 30, 90 passes, while
            /// CriticalDays 7 with UrgentDays 5 fails.
            /// </summary>
            private static void Validate(ProgramCore.PatentLedger ledger)
            {
                if (ledger == null) throw new System.IO.InvalidDataException("台账内容为空。");
                if (ledger.SchemaVersion != 1) throw new System.IO.InvalidDataException("台账格式版本不受当前动作支持，原文件未改写。");
                if (ledger.Patents == null) ledger.Patents = new System.Collections.Generic.List<ProgramCore.PatentRecord>();
                if (ledger.Settings == null) ledger.Settings = new ProgramCore.RiskSettings();
                if (ledger.Settings.CriticalDays < 0 || ledger.Settings.UrgentDays < ledger.Settings.CriticalDays || ledger.Settings.WatchDays < ledger.Settings.UrgentDays)
                    throw new System.IO.InvalidDataException("台账中的风险阈值无效。");
                // Numbers are compared after NormalizeApplicationNumber, using ordinal comparison,
                // so two spellings that normalize to the same text count as duplicates.
                var numbers = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                foreach (var record in ledger.Patents)
                {
                    if (record == null) throw new System.IO.InvalidDataException("台账包含空的专利记录。");
                    var number = ProgramCore.PatentStore.NormalizeApplicationNumber(record.ApplicationNumber);
                    if (number.Length == 0 || !numbers.Add(number))
                        throw new System.IO.InvalidDataException("台账包含空申请号或重复申请号。");
                    EnsureCollections(record);
                    // Each record may have at most one current manual payable fee. A single one is
                    // then checked against its record by ValidateManualPayable.
                    var payable = record.Fees.Where(IsManualPayable).ToList();
                    if (payable.Count > 1) throw new System.IO.InvalidDataException("同一专利存在多条当前人工年费期限。");
                    if (payable.Count == 1) ValidateManualPayable(payable[0], record);
                }
            }
        }
    }
}
