/*
 * Records diagnostic events for official fee queries, keeps the most recent ones in memory, and
 * appends each event as one XML line to size-limited daily segment files under a shared lock file.
 * Before an event is stored, TryRecord stamps it with the current version, a run id and a
 * per-instance sequence number. PatentKey turns an application number into a short keyed hash,
 * using a salt that is persisted once per log directory. Rotate runs after each write and deletes
 * old or excess segments. Read merges the segments, the legacy XML log and the in-memory events,
 * then removes duplicates and returns the last fourteen UTC days in time order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryDiagnosticEvent
        {
            /// <summary>
            /// Defaults keep the never-null text fields at empty strings rather than null, so a
            /// partly filled event still serializes and still groups cleanly in Read.
            /// </summary>
            public OfficialQueryDiagnosticEvent() {
                Stage = ResponseType = "unknown";
                Path = "/api/view/gn/fyxx";
                Outcome = "info";
                Action = "none";
                RetryReason = ParseResult = WriteResult = FailureKind = "";
                JobId = PatentKey = RequestId = "";
            }

            /// <summary>
            /// Whatever a caller puts here is overwritten with CurrentVersion by TryRecord.
            /// </summary>
            public string DiagnosticVersion { get; set; }
            public long? Sequence { get; set; }
            /// <summary>
            /// Each ShouldSerializeX method follows the naming convention that XmlSerializer
            /// honours, so a null nullable or an empty string is left out of the XML line instead
            /// of being written as an empty element.
            /// </summary>
            public bool ShouldSerializeSequence() { return Sequence.HasValue; }
            public string EventName { get; set; }
            public string AccountId { get; set; }
            public bool ShouldSerializeAccountId() { return !String.IsNullOrEmpty(AccountId); }
            public string Operation { get; set; }
            public string JobStatus { get; set; }
            public string PreviousJobStatus { get; set; }
            public string QueryMode { get; set; }
            public bool? Force { get; set; }
            public bool ShouldSerializeForce() { return Force.HasValue; }
            public bool? AcknowledgeBlock { get; set; }
            public bool ShouldSerializeAcknowledgeBlock() { return AcknowledgeBlock.HasValue; }
            public int? TotalCount { get; set; }
            public bool ShouldSerializeTotalCount() { return TotalCount.HasValue; }
            public int? PendingCount { get; set; }
            public bool ShouldSerializePendingCount() { return PendingCount.HasValue; }
            public int? SkippedCount { get; set; }
            public bool ShouldSerializeSkippedCount() { return SkippedCount.HasValue; }
            public int? FailedCount { get; set; }
            public bool ShouldSerializeFailedCount() { return FailedCount.HasValue; }
            public int? SucceededCount { get; set; }
            public bool ShouldSerializeSucceededCount() { return SucceededCount.HasValue; }
            public int? UnknownCount { get; set; }
            public bool ShouldSerializeUnknownCount() { return UnknownCount.HasValue; }
            public int? AttemptedCount { get; set; }
            public bool ShouldSerializeAttemptedCount() { return AttemptedCount.HasValue; }
            public string WorkflowPhase { get; set; }
            public string ItemStatus { get; set; }
            public string DecisionCode { get; set; }
            public string LastFailureCode { get; set; }
            public DateTime? PolicyUntilUtc { get; set; }
            public bool ShouldSerializePolicyUntilUtc() { return PolicyUntilUtc.HasValue; }
            public DateTime? LastVerifiedAtUtc { get; set; }
            public bool ShouldSerializeLastVerifiedAtUtc() { return LastVerifiedAtUtc.HasValue; }
            public DateTime? LastFailureAtUtc { get; set; }
            public bool ShouldSerializeLastFailureAtUtc() { return LastFailureAtUtc.HasValue; }
            public DateTime? BasicVerifiedAtUtc { get; set; }
            public bool ShouldSerializeBasicVerifiedAtUtc() { return BasicVerifiedAtUtc.HasValue; }
            public string BridgeCallId { get; set; }
            public bool ShouldSerializeBridgeCallId() { return !String.IsNullOrEmpty(BridgeCallId); }
            public string TransportChannel { get; set; }
            public bool ShouldSerializeTransportChannel() { return !String.IsNullOrEmpty(TransportChannel); }
            public long? BridgeDurationMs { get; set; }
            public bool ShouldSerializeBridgeDurationMs() { return BridgeDurationMs.HasValue; }
            public bool? ConnectionOk { get; set; }
            public bool ShouldSerializeConnectionOk() { return ConnectionOk.HasValue; }
            public bool? TargetLookupOk { get; set; }
            public bool ShouldSerializeTargetLookupOk() { return TargetLookupOk.HasValue; }
            public bool? TargetIdMatches { get; set; }
            public bool ShouldSerializeTargetIdMatches() { return TargetIdMatches.HasValue; }
            public bool? EnvironmentMatches { get; set; }
            public bool ShouldSerializeEnvironmentMatches() { return EnvironmentMatches.HasValue; }
            public bool? ExecutionSucceeded { get; set; }
            public bool ShouldSerializeExecutionSucceeded() { return ExecutionSucceeded.HasValue; }
            public bool? ResultPresent { get; set; }
            public bool ShouldSerializeResultPresent() { return ResultPresent.HasValue; }
            public string EnvelopeShape { get; set; }
            public bool ShouldSerializeEnvelopeShape() { return !String.IsNullOrEmpty(EnvelopeShape); }
            public int? EnvelopeLength { get; set; }
            public bool ShouldSerializeEnvelopeLength() { return EnvelopeLength.HasValue; }
            public string HttpStatusValueKind { get; set; }
            public bool ShouldSerializeHttpStatusValueKind() { return !String.IsNullOrEmpty(HttpStatusValueKind); }
            public string ServiceCodeValueKind { get; set; }
            public bool ShouldSerializeServiceCodeValueKind() { return !String.IsNullOrEmpty(ServiceCodeValueKind); }
            public int? ResponseLength { get; set; }
            public bool ShouldSerializeResponseLength() { return ResponseLength.HasValue; }
            public string ResponseBodyKind { get; set; }
            public bool ShouldSerializeResponseBodyKind() { return !String.IsNullOrEmpty(ResponseBodyKind); }
            public bool? ResponseCodePresent { get; set; }
            public bool ShouldSerializeResponseCodePresent() { return ResponseCodePresent.HasValue; }
            public bool ShouldSerializeRunId() { return !String.IsNullOrEmpty(RunId); }
            public bool ShouldSerializeEventName() { return !String.IsNullOrEmpty(EventName); }
            public bool ShouldSerializeOperation() { return !String.IsNullOrEmpty(Operation); }
            public bool ShouldSerializeJobStatus() { return !String.IsNullOrEmpty(JobStatus); }
            public bool ShouldSerializePreviousJobStatus() { return !String.IsNullOrEmpty(PreviousJobStatus); }
            public bool ShouldSerializeQueryMode() { return !String.IsNullOrEmpty(QueryMode); }
            public bool ShouldSerializeItemStatus() { return !String.IsNullOrEmpty(ItemStatus); }
            public bool ShouldSerializeDecisionCode() { return !String.IsNullOrEmpty(DecisionCode); }
            public bool ShouldSerializeLastFailureCode() { return !String.IsNullOrEmpty(LastFailureCode); }
            public bool ShouldSerializeWorkflowPhase() { return !String.IsNullOrEmpty(WorkflowPhase); }
            public string Stage { get; set; }
            public string Path { get; set; }
            public int HttpStatus { get; set; }
            public int? ServiceCode { get; set; }
            public long? DurationMilliseconds { get; set; }
            public long? IntervalMilliseconds { get; set; }
            public bool Retried { get; set; }
            public string RetryReason { get; set; }
            public bool CacheUsed { get; set; }
            public bool RequestSent { get; set; }
            public string RawState { get; set; }
            public string LoginPhase { get; set; }
            public string DecisionSource { get; set; }
            public string ObservedTabIdType { get; set; }
            public string ObservedWindowIdType { get; set; }
            public string BrowserTabStatus { get; set; }
            public bool? BrowserTabFrozen { get; set; }
            public bool ShouldSerializeBrowserTabFrozen() { return BrowserTabFrozen.HasValue; }
            public bool? BrowserTabDiscarded { get; set; }
            public bool ShouldSerializeBrowserTabDiscarded() { return BrowserTabDiscarded.HasValue; }
            public bool? TargetWindowMatches { get; set; }
            public bool? DocumentComplete { get; set; }
            public bool? PageVisible { get; set; }
            public bool? PageFocused { get; set; }
            public int? PasswordFieldCount { get; set; }
            public int? SubmitButtonCount { get; set; }
            public string TargetOperation { get; set; }
            public string RecoveryIntent { get; set; }
            public string TargetPageKind { get; set; }
            public bool? BoundTargetPresent { get; set; }
            public bool? EnvironmentBound { get; set; }
            public bool? LoginTrackingActive { get; set; }
            public int? QueryCandidateCount { get; set; }
            public int? LoginCandidateCount { get; set; }
            public string TriggerReason { get; set; }
            public bool? DefaultAccountConfigured { get; set; }
            public bool? AuthenticationVerified { get; set; }
            public string ExceptionType { get; set; }
            public string SubprogramName { get; set; }
            public bool TransportUncertain { get; set; }
            public int? RetryAfterSeconds { get; set; }
            public string ParseResult { get; set; }
            public string WriteResult { get; set; }
            public string FailureKind { get; set; }
            public int? MappingIssueCount { get; set; }
            public bool ShouldSerializeMappingIssueCount() { return MappingIssueCount.HasValue; }
            public int? MissingSectionCount { get; set; }
            public bool ShouldSerializeMissingSectionCount() { return MissingSectionCount.HasValue; }
            public string ResponseType { get; set; }
            public bool? AuthenticationPresent { get; set; }
            public bool? AuthenticationRefreshed { get; set; }
            public bool? TokenMatchesPage { get; set; }
            public bool? UserTypeMatchesPage { get; set; }
            public bool? DynamicParameterPresent { get; set; }
            public bool? DynamicHeaderPresent { get; set; }
            public int? IntervalSeconds { get; set; }
            public int ConsecutiveSuccesses { get; set; }
            public int ConsecutiveFailures { get; set; }
            public string Outcome { get; set; }
            public string Action { get; set; }
        }

        /// <summary>
        /// Container for the older single-file XML log, which Read still deserializes and merges
        /// with the segment files.
        /// </summary>
        [Serializable]
        public sealed class OfficialQueryDiagnosticLog
        {
            public OfficialQueryDiagnosticLog() {
                Events = new List<OfficialQueryDiagnosticEvent>();
            }

            public List<OfficialQueryDiagnosticEvent> Events { get; set; }
        }

        public sealed partial class OfficialQueryDiagnostics
        {
            /// <summary>
            /// Stamped onto every recorded event, so exported events show which writer produced
            /// them.
            /// </summary>
            public const string CurrentVersion = "20261116-http-account-isolation-1";
            /// <summary>
            /// Cap on the combined size of all segment files plus the legacy file and its .bak;
            /// Rotate deletes the oldest segments until the total is at or below this.
            /// </summary>
            private const long MaxTotalBytes = 67104768L;
            /// <summary>
            /// A segment rolls over to the next number once an append would push it past 512,000
            /// bytes; Read skips any segment larger than this plus 8 KiB.
            /// </summary>
            private const long MaxSegmentBytes = 500L * 1024L;
            private readonly string directory;
            /// <summary>
            /// Path of the legacy single-file log; it is read and counted toward the size cap but
            /// never written here.
            /// </summary>
            private readonly string legacy;
            /// <summary>
            /// Cross-process mutex file; AcquireLock holds it open with no sharing while salt
            /// creation or a segment append runs.
            /// </summary>
            private readonly string lockPath;
            /// <summary>
            /// Guards the lazy load of identitySalt, so concurrent PatentKey calls load or create
            /// the salt only once per instance.
            /// </summary>
            private readonly object saltGate = new object();
            private readonly object runGate = new object();
            /// <summary>
            /// 32-byte HMAC key; stays null until the first PatentKey call, then stays set for the
            /// life of the instance.
            /// </summary>
            private byte[] identitySalt;
            private string currentRunId;
            /// <summary>
            /// Incremented before use, so the first event of an instance gets 1; BeginRun does not
            /// reset it, so numbering continues across runs.
            /// </summary>
            private long sequence;
            public OfficialQueryDiagnostics(string dataDirectory)
            {
                directory = Path.Combine(dataDirectory, "official-query-logs");
                legacy = Path.Combine(dataDirectory, "official-query-diagnostics.xml");
                lockPath = Path.Combine(directory, "writer.lock");
            }
            public string LogDirectory { get { return directory; } }
            /// <summary>
            /// Lazily creates a 32-character hex run id on first read, so events recorded before
            /// any BeginRun still share one id.
            /// </summary>
            public string CurrentRunId { get { lock (runGate) { if (String.IsNullOrEmpty(currentRunId)) currentRunId = Guid.NewGuid().ToString("N"); return currentRunId; } } }
            /// <summary>
            /// Replaces the run id for events recorded afterwards; events that already carry a
            /// RunId keep it, because TryRecord only fills an empty one.
            /// </summary>
            public string BeginRun() { lock (runGate) { currentRunId = Guid.NewGuid().ToString("N"); return currentRunId; } }
            /// <summary>
            /// Looks up the RecentLog kept for this log directory path in the Recent dictionary,
            /// creating it on first access; it holds the recent events, the warning text and the
            /// fallback salt.
            /// </summary>
            private RecentLog Memory { get { lock (RecentGate) { RecentLog log; if (!Recent.TryGetValue(directory, out log)) Recent[directory] = log = new RecentLog(); return log; } } }
            public string Warning { get { lock (RecentGate) return Memory.Warning; } }
            /// <summary>
            /// Only the first failure is kept: once Warning is non-empty, later calls leave it
            /// unchanged, so the message names the first operation that failed.
            /// </summary>
            private void Warn(string operation, Exception error)
            {
                lock (RecentGate)
                    if (Memory.Warning.Length == 0)
                        Memory.Warning = "诊断日志" + operation + "失败（" + error.GetType().Name + "）；近期诊断保留在内存，可复制；台账保存不受影响。";
            }
            /// <summary>
            /// Computes HMAC-SHA256 over the UTF-8 bytes of the normalized number, hex-encodes the
            /// 32-byte hash as 64 characters, drops the dashes that BitConverter inserts,
            /// lowercases it and keeps the first 24 characters (96 bits). With the same salt, the
            /// same normalized number always gives the same key.
            /// </summary>
            public string PatentKey(string number)
            {
                lock (saltGate)
                {
                    // Checked under saltGate, so only one thread reads or creates the file; after
                    // a success or a fallback the field is non-null and later calls skip this
                    // block.
                    if (identitySalt == null)
                    {
                        try
                        {
                            Directory.CreateDirectory(directory);
                            string path = Path.Combine(directory, "identity.salt");
                            // The file lock keeps two processes from each creating a different
                            // random salt for the same directory.
                            using (AcquireLock())
                            {
                                if (File.Exists(path)) identitySalt = File.ReadAllBytes(path);
                                else
                                {
                                    identitySalt = new byte[32];
                                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(identitySalt);
                                    File.WriteAllBytes(path, identitySalt);
                                }
                            }
                            // A salt file of the wrong length is rejected. identitySalt already
                            // holds the bad bytes at this point, but the catch below replaces
                            // them.
                            if (identitySalt.Length != 32) throw new InvalidDataException("日志匿名标识配置损坏。");
                        }
                        catch (Exception error)
                        {
                            // Falls back to a random salt kept in memory for this directory. Keys
                            // made with it will not match keys made with the persisted salt, so
                            // the same number hashes differently across process restarts while the
                            // fallback is in use.
                            Warn("匿名标识配置", error);
                            lock (RecentGate)
                            {
                                if (Memory.Salt == null)
                                {
                                    Memory.Salt = new byte[32];
                                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(Memory.Salt);
                                }
                                identitySalt = Memory.Salt;
                            }
                        }
                    }
                }
                // A new HMAC instance is created for every call and disposed afterwards; only the
                // salt is reused.
                using (HMACSHA256 hmac = new HMACSHA256(identitySalt))
                    return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(PatentStore.NormalizeApplicationNumber(number)))).Replace("-", "").ToLowerInvariant().Substring(0, 24);
            }
            /// <summary>
            /// Returns true only when the event was appended to a segment file. The event enters
            /// the in-memory list first, so it stays available to Read even when the disk write
            /// fails or the line is too long.
            /// </summary>
            public bool TryRecord(OfficialQueryDiagnosticEvent candidate)
            {
                if (candidate == null) return false;
                candidate.DiagnosticVersion = CurrentVersion;
                if (String.IsNullOrEmpty(candidate.RunId)) candidate.RunId = CurrentRunId;
                // The sequence is taken before the file lock, so under concurrent callers the
                // order of lines in a file can differ from sequence order.
                candidate.Sequence = Interlocked.Increment(ref sequence);
                // What is kept and written is the result of Sanitize, not the caller's object; the
                // RequestId below is set on that result.
                OfficialQueryDiagnosticEvent entry = Sanitize(candidate);
                // RequestId is the main key for removing duplicates in Read, so every stored event
                // gets one.
                if (String.IsNullOrEmpty(entry.RequestId)) entry.RequestId = Guid.NewGuid().ToString("N");
                lock (RecentGate)
                {
                    Memory.Items.Add(entry);
                    // Keeps only the newest 300 events; for example, at 305 items the oldest 5 are
                    // removed.
                    if (Memory.Items.Count > 300) Memory.Items.RemoveRange(0, Memory.Items.Count - 300);
                }
                try
                {
                    Directory.CreateDirectory(directory);
                    // The lock covers segment choice, the append and the rotation together, so two
                    // processes cannot pick the same rollover file or delete a file while the
                    // other is choosing it.
                    using (AcquireLock())
                    {
                        StringBuilder xml = new StringBuilder();
                        // No declaration and no indentation, so each serialized event fits on one
                        // line of the segment file.
                        using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false, NewLineHandling = NewLineHandling.None }))
                            EventSerializer.Serialize(writer, entry);
                        string line = xml.ToString();
                        // An event over 8,192 UTF-8 bytes is not written to disk; it stays only in
                        // memory and raises a warning.
                        if (Encoding.UTF8.GetByteCount(line) > 8192) { Warn("写入", new InvalidDataException()); return false; }
                        string prefix = "requests-" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-";
                        // Finds today's segment with the highest number. The prefix uses the UTC
                        // date, so files change at UTC midnight, not local midnight.
                        var existing = Segments().Where(f => f.Name.StartsWith(prefix, StringComparison.Ordinal)).OrderByDescending(SegmentNumber).FirstOrDefault();
                        // With no segment yet for today, numbering starts at 000000.
                        long number = existing == null ? 0 : SegmentNumber(existing);
                        string output = existing == null ? Path.Combine(directory, prefix + number.ToString("D6") + ".log") : existing.FullName;
                        // The extra 2 bytes count the line break WriteLine adds. For example, a
                        // 511,000-byte segment plus a 1,200-byte line gives 512,202, which is over
                        // 512,000, so the line goes to the next number instead.
                        if (File.Exists(output) && new FileInfo(output).Length + Encoding.UTF8.GetByteCount(line) + 2 > MaxSegmentBytes)
                            output = Path.Combine(directory, prefix + (number + 1).ToString("D6") + ".log");
                        // FileShare.Read lets Read open the segment while this append is in
                        // progress.
                        using (FileStream stream = new FileStream(output, FileMode.Append, FileAccess.Write, FileShare.Read))
                        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.WriteLine(line);
                        // Rotation runs after every successful append, still under the lock; the
                        // file just written is passed in so it is never deleted.
                        Rotate(output);
                    }
                    return true;
                }
                catch (Exception error)
                {
                    Warn("写入", error);
                    return false;
                }
            }
            /// <summary>
            /// Returns oldest first: by last-write time, then by the date in the name, then by
            /// segment number. Rotate depends on this order so that the size pass deletes the
            /// oldest files first.
            /// </summary>
            private IEnumerable<FileInfo> Segments()
            {
                if (!Directory.Exists(directory)) return new FileInfo[0];
                // The pattern accepts two or more digits, although this writer always uses six.
                return new DirectoryInfo(directory).GetFiles("requests-*.log")
                    .Where(f => Regex.IsMatch(f.Name, "^requests-\\d{8}-\\d{2,}\\.log$"))
                    .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name.Substring(9, 8), StringComparer.Ordinal).ThenBy(SegmentNumber);
            }
            /// <summary>
            /// "requests-" is 9 characters and the date 8 more, so the number starts after the dash
            /// at index 18; a name that does not parse is treated as 0.
            /// </summary>
            private static long SegmentNumber(FileInfo file) { long n; return long.TryParse(Path.GetFileNameWithoutExtension(file.Name).Substring(18), out n) ? n : 0L; }
            /// <summary>
            /// Runs two passes: first an age pass, then a size pass over whatever files remain.
            /// </summary>
            private void Rotate(string active)
            {
                var files = Segments().ToList();
                // Keeps fourteen UTC days including today: with today as day D, a file dated D-13
                // is kept and one dated D-14 is deleted.
                DateTime cutoff = DateTime.UtcNow.Date.AddDays(-13);
                foreach (var file in files.ToList())
                {
                    DateTime date;
                    if (DateTime.TryParseExact(file.Name.Substring(9, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && date < cutoff && file.FullName != active)
                    { file.Delete(); files.Remove(file); }
                }
                // The legacy file and its .bak count toward the total but are never deleted here,
                // so when they are large, the segment files are reduced to make room.
                long legacyBytes = new[] { legacy, legacy + ".bak" }.Where(File.Exists).Sum(f => new FileInfo(f).Length);
                long total = files.Sum(f => f.Length) + legacyBytes;
                foreach (var file in files)
                {
                    // Stops as soon as the total is within the cap, so only as many of the oldest
                    // files as needed are removed.
                    if (total <= MaxTotalBytes) return;
                    if (file.FullName != active) { long length = file.Length; file.Delete(); total -= length; }
                }
            }
            /// <summary>
            /// Tries to open the lock file exclusively up to 8 times, sleeping 25 ms after each of
            /// the first 7 failures, so it waits about 175 ms in total. On the eighth failure the
            /// IOException is rethrown. The caller releases the lock by disposing the returned
            /// stream.
            /// </summary>
            private FileStream AcquireLock()
            {
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException) { if (attempt == 7) throw; Thread.Sleep(25); }
                }
                throw new IOException("日志正被其他进程写入。");
            }
            /// <summary>
            /// Collects events from segment files, then from the legacy log, then from memory. Any
            /// per-line or per-file failure adds a warning and is skipped, so a partial list is
            /// still returned.
            /// </summary>
            public IList<OfficialQueryDiagnosticEvent> Read()
            {
                List<OfficialQueryDiagnosticEvent> items = new List<OfficialQueryDiagnosticEvent>();
                try
                {
                    foreach (FileInfo file in Segments())
                    {
                        // An oversized segment is skipped whole instead of being read line by
                        // line.
                        if (file.Length > MaxSegmentBytes + 8L * 1024L) continue;
                        foreach (string line in File.ReadLines(file.FullName))
                        {
                            // Lines longer than the 8,192 limit that TryRecord enforces are
                            // skipped without parsing.
                            if (line.Length > 8192) continue;
                            // DTDs are prohibited and no resolver is set, so a line cannot expand
                            // entities or pull in external resources while it is parsed.
                            try { using (StringReader text = new StringReader(line)) using (XmlReader reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) items.Add(Sanitize((OfficialQueryDiagnosticEvent)EventSerializer.Deserialize(reader))); }
                            catch (Exception error) { Warn("读取", error); }
                        }
                    }
                    // Reads the legacy file when it exists and its .bak only otherwise, never
                    // both, and only when the chosen file is at most 2 MiB.
                    string old = File.Exists(legacy) ? legacy : legacy + ".bak";
                    if (File.Exists(old) && new FileInfo(old).Length <= 2L * 1024L * 1024L)
                        try { using (FileStream input = File.OpenRead(old)) { var log = (OfficialQueryDiagnosticLog)LegacySerializer.Deserialize(input); if (log.Events != null) items.AddRange(log.Events.Select(Sanitize)); } }
                        catch (Exception error) { Warn("读取旧日志", error); }
                }
                catch (Exception error) { Warn("读取", error); }
                // Memory events are added last. GroupBy keeps the first event in each group, so a
                // copy read from disk wins over the same event held in memory.
                lock (RecentGate) items.AddRange(Memory.Items);
                // Events without a RequestId are grouped by ticks, job, stage and outcome instead,
                // for example "638000000000000000:job7:send:ok". The same fourteen-day UTC window
                // as Rotate is then applied, and the result is ordered by time.
                return items.GroupBy(e => String.IsNullOrEmpty(e.RequestId) ? e.TimeUtc.Ticks.ToString() + ":" + e.JobId + ":" + e.Stage + ":" + e.Outcome : e.RequestId).Select(g => g.First()).Where(e => e.TimeUtc >= DateTime.UtcNow.Date.AddDays(-13)).OrderBy(e => e.TimeUtc).ToList().AsReadOnly();
            }
            /// <summary>
            /// Exports the same merged, deduplicated list that Read returns.
            /// </summary>
            public string ExportText() { return ExportText(Read()); }
        }
    }
}
