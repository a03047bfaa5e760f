/*
 * Finds, starts or reuses one browser process per login account and records its identity, and
 * keeps each account's login details in the Windows credential store. Ensure is the entry point.
 * Under an exclusive lock file in the account directory, it first trusts a saved
 * process-id/start-time record if the live process still matches. Failing that, it searches
 * running processes through WMI for one whose command line carries the account's profile. Only
 * then does it launch a new browser and poll until that owner appears. Identity is always a
 * process id paired with UTC start ticks and an executable path, so a recycled id alone does not
 * match. OfficialLoginCredentialStore keeps account type and account in the credential user name
 * and the password in the blob, and takes BackupDataGuard on every access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialManagedBrowser
        {
            /// <summary>
            /// One row of the WMI process query. Executable and CommandLine are empty when WMI
            /// returns no value, and StartedTicks is 0 when the creation date does not parse;
            /// FindOwner treats both as unreadable rather than as a mismatch.
            /// </summary>
            internal sealed class ProcessCandidate
            {
                public int Id;
                public long StartedTicks;
                public string Executable;
                public string CommandLine;
            }

            /// <summary>
            /// Handoff is set when no live child can be tied to the launch: the start call returned
            /// null or threw ArgumentException, the child exited within 700 ms, or its native
            /// identity could not be read. In those cases StartedTicks stays 0.
            /// </summary>
            internal sealed class LaunchResult
            {
                public int Id;
                public long StartedTicks;
                public bool Handoff;
            }

            private static readonly object WorkWindowGate = new object();
            /// <summary>
            /// Attempt keys compare with ordinal-ignore-case, so two spellings that differ only in
            /// letter case count as the same entry.
            /// </summary>
            private static readonly HashSet<string> WorkWindowAttempts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private static readonly object DefaultLaunchGate = new object();
            /// <summary>
            /// Keyed with ordinal-ignore-case like WorkWindowAttempts, so profile paths differing
            /// only in case share one launch time.
            /// </summary>
            private static readonly Dictionary<string, DateTime> profileLaunches = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            private static readonly Dictionary<string, DateTime> defaultLaunches = new Dictionary<string, DateTime>();

            /// <summary>
            /// Calls a COM automation member by name through reflection. Invariant culture keeps
            /// argument conversion independent of the user's locale.
            /// </summary>
            private static object ComCall(object target, string member, BindingFlags flags, params object[] arguments)
            {
                return target.GetType().InvokeMember(member, flags,
                    null, target, arguments, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Drops the runtime wrapper's reference now instead of waiting for garbage collection.
            /// Nulls and non-COM values are ignored and release errors are swallowed, so it can run
            /// in finally blocks without replacing the exception already in flight.
            /// </summary>
            private static void ReleaseCom(object value)
            {
                if (value != null && Marshal.IsComObject(value))
                {
                    try { Marshal.ReleaseComObject(value); } catch { }
                }
            }

            /// <summary>
            /// Reads one named property of a WMI row through its Properties_ collection. The
            /// intermediate collection and item objects are released even when the read throws.
            /// </summary>
            private static object WmiProperty(object row, string name)
            {
                object properties = null; object item = null;
                try
                {
                    properties = ComCall(row, "Properties_", BindingFlags.GetProperty);
                    item = ComCall(properties, "Item", BindingFlags.InvokeMethod, name, 0);
                    return ComCall(item, "Value", BindingFlags.GetProperty);
                }
                finally { ReleaseCom(item); ReleaseCom(properties); }
            }

            private static long WmiCreationTicks(string value)
            {
                // WMI DateTime format: yyyyMMddHHmmss.ffffff+mmm (UTC offset in minutes).
                if (string.IsNullOrEmpty(value) || value.Length != 25) return 0;
                DateTime local; int offsetMinutes;
                // Characters 0–20 are the local timestamp, 21 is the sign and 22–24 are the offset
                // magnitude in minutes. NumberStyles.None rejects a sign or spaces inside those
                // three digits.
                if (!DateTime.TryParseExact(value.Substring(0, 21), "yyyyMMddHHmmss.ffffff",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out local)
                    || !int.TryParse(value.Substring(22, 3), NumberStyles.None, CultureInfo.InvariantCulture, out offsetMinutes)
                    || (value[21] != '+' && value[21] != '-')) return 0;
                try
                {
                    // The offset is applied by building a DateTimeOffset: local 10:00:00 with
                    // "+060" becomes 09:00:00 UTC, and "-060" gives 11:00:00. An offset beyond ±14
                    // hours makes the constructor throw, which yields 0.
                    var utc = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified),
                        TimeSpan.FromMinutes(value[21] == '-' ? -offsetMinutes : offsetMinutes)).UtcDateTime;
                    return utc.Ticks;
                }
                catch (ArgumentException) { return 0; }
            }

            /// <summary>
            /// Runs a WQL query on the local root\cimv2 namespace for every process whose image
            /// name is the normalized browser name plus .exe, and copies each row into a
            /// ProcessCandidate. Cancellation is checked before connecting and around each row. The
            /// locator, services and result set are released in finally blocks whether the loop
            /// finishes or throws.
            /// </summary>
            private static ProcessCandidate[] ReadWmiCandidates(string browser, CancellationToken cancel)
            {
                object locator = null, services = null, rows = null;
                var result = new List<ProcessCandidate>();
                try
                {
                    cancel.ThrowIfCancellationRequested();
                    locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true));
                    services = ComCall(locator, "ConnectServer", BindingFlags.InvokeMethod, ".", "root\\cimv2");
                    rows = ComCall(services, "ExecQuery", BindingFlags.InvokeMethod,
                        "SELECT ProcessId,ExecutablePath,CommandLine,CreationDate FROM Win32_Process WHERE Name='" +
                        NormalizeBrowser(browser) + ".exe'", "WQL", 0x10);
                    // Rows are walked by index up to Count, and each row is released before the
                    // next one is fetched.
                    int count = Convert.ToInt32(ComCall(rows, "Count", BindingFlags.GetProperty), CultureInfo.InvariantCulture);
                    for (int i = 0; i < count; i++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        object row = ComCall(rows, "ItemIndex", BindingFlags.InvokeMethod, i);
                        try
                        {
                            cancel.ThrowIfCancellationRequested();
                            result.Add(new ProcessCandidate { Id = Convert.ToInt32(WmiProperty(row, "ProcessId"), CultureInfo.InvariantCulture),
                                Executable = Convert.ToString(WmiProperty(row, "ExecutablePath"), CultureInfo.InvariantCulture),
                                CommandLine = Convert.ToString(WmiProperty(row, "CommandLine"), CultureInfo.InvariantCulture),
                                StartedTicks = WmiCreationTicks(Convert.ToString(WmiProperty(row, "CreationDate"), CultureInfo.InvariantCulture))});
                        }
                        finally { ReleaseCom(row); }
                    }
                    return result.ToArray();
                }
                finally { ReleaseCom(rows); ReleaseCom(services); ReleaseCom(locator); }
            }

            /// <summary>
            /// Runs the WMI read on a thread-pool task so that a hung WMI call cannot hold the
            /// caller past IdentityTimeoutMilliseconds (at least 1 ms). It polls every 50 ms for
            /// completion or cancellation and throws TimeoutException on expiry, leaving the worker
            /// to finish on its own.
            /// </summary>
            private ProcessCandidate[] ReadCandidatesBounded(string browser, CancellationToken cancel)
            {
                // The task is created with CancellationToken.None so it always starts;
                // cancellation is observed inside ReadWmiCandidates through the captured token.
                var worker = Task.Factory.StartNew(() => ReadWmiCandidates(browser, cancel), CancellationToken.None,
                    TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
                // Reading Exception on a faulted task marks it observed, so a worker abandoned
                // after a timeout that fails later does not surface as an unobserved task
                // exception.
                worker.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                var timer = Stopwatch.StartNew();
                while (!worker.IsCompleted)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (timer.ElapsedMilliseconds >= Math.Max(1, IdentityTimeoutMilliseconds))
                        throw new TimeoutException("managed_browser_identity_unavailable");
                    cancel.WaitHandle.WaitOne(50);
                }
                cancel.ThrowIfCancellationRequested();
                // GetResult rethrows the worker's own exception rather than wrapping it in an
                // AggregateException.
                return worker.GetAwaiter().GetResult();
            }

            /// <summary>
            /// Picks the single running browser that belongs to this profile. Its executable must
            /// match, its command line must carry the profile marker, and its WMI start time must
            /// agree with the native process record. Returns null when nothing matches. Throws
            /// unavailable when nothing matched but some candidate could not be fully read, and
            /// throws ambiguous when two different processes both qualify.
            /// </summary>
            internal OfficialManagedBrowserProcess FindOwner(string profile, string executable, CancellationToken cancel)
            {
                cancel.ThrowIfCancellationRequested();
                ProcessCandidate[] candidates;
                // Any enumeration failure other than cancellation becomes an identity-unavailable
                // stop. An empty list would instead mean that no owner exists, which could lead to
                // a duplicate launch.
                try { candidates = ProcessCandidates(Browser, cancel); }
                catch (OperationCanceledException) { throw; }
                catch { throw new OfficialLoginStoppedException("managed_browser_identity_unavailable"); }
                if (candidates == null) throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
                OfficialManagedBrowserProcess owner = null;
                bool unavailable = false;
                foreach (var candidate in candidates)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (candidate == null || candidate.Id <= 0) continue;
                    // One failed identity read must not reject another browser's positive signature.
                    // Wait until all candidates are examined, then fail closed only when no verified
                    // owner exists and an unreadable candidate might have been ours.
                    if (!string.IsNullOrWhiteSpace(candidate.Executable) && !SamePath(candidate.Executable, executable)) continue;
                    // A blank command line can neither prove nor rule out ownership, so the row is
                    // remembered as possibly ours instead of being skipped as foreign.
                    if (string.IsNullOrWhiteSpace(candidate.CommandLine)) { unavailable = true; continue; }
                    if (!MatchesProfileCommandLine(candidate.CommandLine, profile)) continue;
                    // WMI executable strings need not match the native image path's canonical case.
                    // Use the verified PID/start-time identity as the commit boundary, then require the
                    // native image and exact account profile marker to agree before trusting the record.
                    if (string.IsNullOrWhiteSpace(candidate.Executable) || candidate.StartedTicks <= 0)
                    {
                        unavailable = true;
                        continue;
                    }
                    OfficialManagedBrowserProcess native;
                    try { native = ProcessIdentity(candidate.Id); }
                    catch (OperationCanceledException) { throw; }
                    catch { unavailable = true; continue; }
                    // Start ticks are compared after dividing by 10, that is at microsecond
                    // resolution, because the WMI creation date carries only six fractional
                    // digits. For example, native ticks 1234567 and WMI ticks 1234560 both give
                    // 123456 and match.
                    if (native == null || native.Id != candidate.Id || native.StartedTicks <= 0 ||
                        native.StartedTicks / 10 != candidate.StartedTicks / 10 || !SamePath(native.Executable, executable)) continue;
                    // A repeat of the same id and start time is the same process and is accepted
                    // again. A different process that also qualifies leaves no single owner, so
                    // the search stops instead of choosing one.
                    if (owner != null && (owner.Id != native.Id || owner.StartedTicks != native.StartedTicks))
                        throw new OfficialLoginStoppedException("managed_browser_identity_ambiguous");
                    owner = native;
                }
                // Fails closed only after every candidate was examined, so a positively verified
                // owner takes precedence over unreadable rows.
                if (owner == null && unavailable) throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
                return owner;
            }

            private struct LastInputInfo { public uint size; public uint tick; }

            /// <summary>
            /// Starts the browser directly when visible, otherwise through StartBackgroundChrome,
            /// then watches the child for up to 700 ms in 50 ms steps. A child that exits in that
            /// window, a null process or an ArgumentException is reported as a handoff rather than
            /// a failure, leaving Ensure to find the real owner by polling. Otherwise the native
            /// start time is read so the caller gets an id plus start-time pair.
            /// </summary>
            private LaunchResult LaunchNative(string executable, string arguments, bool visible, CancellationToken cancel)
            {
                cancel.ThrowIfCancellationRequested();
                Process process;
                try
                {
                    process = visible
                        ? Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false })
                        : StartBackgroundChrome(executable, arguments);
                }
                catch (ArgumentException) { return new LaunchResult { Handoff = true }; }
                // Disposing releases only the Process object; the browser itself keeps running.
                using (process)
                {
                    if (process == null) return new LaunchResult { Handoff = true };
                    int id = process.Id;
                    var timer = Stopwatch.StartNew();
                    while (timer.ElapsedMilliseconds < 700 && !process.HasExited)
                    {
                        cancel.ThrowIfCancellationRequested();
                        cancel.WaitHandle.WaitOne(50);
                    }
                    cancel.ThrowIfCancellationRequested();
                    if (process.HasExited) return new LaunchResult { Id = id, Handoff = true };
                    var identity = ReadNativeProcessIdentity(id);
                    return new LaunchResult { Id = id, StartedTicks = identity == null ? 0 : identity.StartedTicks, Handoff = identity == null };
                }
            }

            private static void Report(Action<string, Exception> diagnostic, string state, Exception error = null)
            {
                // Diagnostics are optional, and a null callback drops the state silently.
                if (diagnostic != null) diagnostic(state, error);
            }

            /// <summary>
            /// Returns rather than throws, so call sites write throw Stopped(...), and the state
            /// reported to diagnostics always equals the exception's State.
            /// </summary>
            private static OfficialLoginStoppedException Stopped(Action<string, Exception> diagnostic, string state, Exception error = null)
            {
                Report(diagnostic, state, error);
                return new OfficialLoginStoppedException(state);
            }

            // Keep the launcher locked through unknown reads and the record commit. Without this
            // lock two independent callers could each miss the other's not-yet-recorded owner.
            private FileStream AcquireLauncher(string path, CancellationToken cancel, Action<string, Exception> diagnostic)
            {
                var timer = Stopwatch.StartNew();
                while (true)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Opening with FileShare.None is the lock itself. The returned stream is held
                    // by Ensure's using block, so the lock lasts through the record commit.
                    try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException exception)
                    {
                        // Only codes 32 and 33 in the low word of HResult are retried, until
                        // LockTimeoutMilliseconds passes. Any other IO error, or an access denial,
                        // stops at once as a write failure.
                        int code = exception.HResult & 0xffff;
                        if (code != 32 && code != 33) throw Stopped(diagnostic, "managed_browser_record_write_failed", exception);
                        if (timer.ElapsedMilliseconds >= Math.Max(1, LockTimeoutMilliseconds))
                            throw Stopped(diagnostic, "managed_browser_lock_timeout", exception);
                    }
                    catch (UnauthorizedAccessException exception) { throw Stopped(diagnostic, "managed_browser_record_write_failed", exception); }
                    // Retries are spaced by PollMilliseconds, clamped to between 1 and 100 ms.
                    cancel.WaitHandle.WaitOne(Math.Max(1, Math.Min(PollMilliseconds, 100)));
                }
            }

            /// <summary>
            /// Rechecks that the owner is still the same live process before committing. It then
            /// writes the id and start ticks as two invariant-culture lines to a uniquely named
            /// temporary file and swaps that file into place instead of overwriting the record
            /// directly.
            /// </summary>
            private void SaveRecord(string record, OfficialManagedBrowserProcess owner, CancellationToken cancel, Action<string, Exception> diagnostic)
            {
                cancel.ThrowIfCancellationRequested();
                // An identity mismatch or any read error stops as identity-unavailable.
                // Cancellation and already-classified stops pass through unchanged.
                try { if (!MatchesIdentity(ProcessIdentity(owner.Id), owner.Id, owner.StartedTicks, owner.Executable)) throw Stopped(diagnostic, "managed_browser_identity_unavailable"); }
                catch (OperationCanceledException) { throw; }
                catch (OfficialLoginStoppedException) { throw; }
                catch (Exception exception) { throw Stopped(diagnostic, "managed_browser_identity_unavailable", exception); }
                string temporary = record + ".tmp." + Guid.NewGuid().ToString("N");
                // The finally block deletes the temporary file when the write or the swap failed;
                // after a successful swap it no longer exists.
                try
                {
                    cancel.ThrowIfCancellationRequested();
                    File.WriteAllLines(temporary, new[] { owner.Id.ToString(CultureInfo.InvariantCulture), owner.StartedTicks.ToString(CultureInfo.InvariantCulture) });
                    cancel.ThrowIfCancellationRequested();
                    // File.Replace keeps the previous record as .bak and ignores metadata merge
                    // errors, while Move covers the first write for an account.
                    if (File.Exists(record)) File.Replace(temporary, record, record + ".bak", true);
                    else File.Move(temporary, record);
                }
                catch (OperationCanceledException) { throw; }
                catch (OfficialLoginStoppedException) { throw; }
                catch (Exception exception) { throw Stopped(diagnostic, "managed_browser_record_write_failed", exception); }
                finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
            }

            /// <summary>
            /// Sends the setup or query pages to an already owned browser by launching again with
            /// the same profile; with neither requested, nothing is launched. The launch result is
            /// discarded because ownership is already established.
            /// </summary>
            private void OpenExisting(string executable, string profile, bool openSetup, bool openQuery, CancellationToken cancel, Action<string, Exception> diagnostic)
            {
                if (!openSetup && !openQuery) return;
                cancel.ThrowIfCancellationRequested();
                try { Launch(executable, Arguments(profile, openSetup, openQuery), true, cancel); }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { throw Stopped(diagnostic, "managed_browser_launch_failed", exception); }
            }

            /// <summary>
            /// Returns the browser process that owns accountId's profile, starting one when needed.
            /// Without a setup or query request, an account whose profile directory does not exist
            /// is refused as setup-required, so a plain background use does not create a fresh
            /// profile.
            /// </summary>
            public OfficialManagedBrowserProcess Ensure(string accountId, bool openSetup, bool openQuery = false,
                CancellationToken cancel = default(CancellationToken), Action<string, Exception> diagnostic = null)
            {
                cancel.ThrowIfCancellationRequested();
                if (!openSetup && !openQuery && !Directory.Exists(ProfileDirectory(accountId)))
                    throw new OfficialLoginStoppedException("managed_browser_setup_required");
                string executable;
                try { executable = ResolveExecutable(); }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { throw Stopped(diagnostic, "managed_browser_launch_failed", exception); }
                string directory = AccountDirectory(accountId);
                try { Directory.CreateDirectory(directory); }
                catch (Exception exception) { throw Stopped(diagnostic, "managed_browser_record_write_failed", exception); }
                string profile = ProfileDirectory(accountId);
                // Record and lock names differ per browser, so the two browsers keep separate
                // owner records for the same account.
                string record = Path.Combine(directory, Browser == "chrome" ? "process.txt" : "msedge-process.txt");
                string lockName = Browser == "chrome" ? "launcher.lock" : "msedge-launcher.lock";
                using (var launcherLock = AcquireLauncher(Path.Combine(directory, lockName), cancel, diagnostic))
                {
                    // A read error is kept rather than thrown, so a verified running owner can
                    // still be rebound. It stops the call only when no owner is found.
                    Exception recordFault = null;
                    // Existing and missing reads prove different things. A stable unreadable record is
                    // an identity fault before replacement. A record that disappears between the checks
                    // is stale, and the locked rebinding path owns it.
                    if (File.Exists(record))
                    {
                        string[] saved = null;
                        try { saved = File.ReadAllLines(record); }
                        catch (Exception exception) { recordFault = exception; Report(diagnostic, "managed_browser_record_read_failed", exception); }
                        // A valid record is exactly two lines: a positive process id and positive
                        // start ticks.
                        if (saved != null && saved.Length == 2 && int.TryParse(saved[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int processId)
                            && long.TryParse(saved[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long started) && processId > 0 && started > 0)
                        {
                            OfficialManagedBrowserProcess existing = null;
                            try { existing = ProcessIdentity(processId); }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception exception) { Report(diagnostic, "managed_browser_identity_unavailable", exception); }
                            // Reuse requires the live process to be checked against the saved id,
                            // start time and executable. A recycled id after the old browser
                            // exited therefore falls through to rebinding.
                            if (MatchesIdentity(existing, processId, started, executable))
                            {
                                OpenExisting(executable, profile, openSetup, openQuery, cancel, diagnostic);
                                Report(diagnostic, "managed_browser_reused");
                                return existing;
                            }
                        }
                        else if (saved != null)
                        {
                            // A readable file with the wrong shape is reported but not kept as a
                            // fault, so it is simply overwritten later.
                            Report(diagnostic, "managed_browser_record_read_failed", new InvalidDataException("managed_browser_record_invalid"));
                        }
                        Report(diagnostic, "managed_browser_record_stale");
                    }
                    Report(diagnostic, "managed_browser_rebinding");
                    OfficialManagedBrowserProcess owner;
                    try { owner = FindOwner(profile, executable, cancel); }
                    catch (OfficialLoginStoppedException exception) { Report(diagnostic, exception.State, exception); throw; }
                    // An owner found without a usable record, such as after the record file was
                    // lost, is written back to the record before returning.
                    if (owner != null)
                    {
                        SaveRecord(record, owner, cancel, diagnostic);
                        OpenExisting(executable, profile, openSetup, openQuery, cancel, diagnostic);
                        Report(diagnostic, "managed_browser_reused");
                        return owner;
                    }
                    // With no owner running, an unreadable record stops the call instead of being
                    // replaced by a new launch.
                    if (recordFault != null) throw Stopped(diagnostic, "managed_browser_record_read_failed", recordFault);
                    try { Directory.CreateDirectory(profile); }
                    catch (Exception exception) { throw Stopped(diagnostic, "managed_browser_record_write_failed", exception); }
                    // queryWindow means a background start with no pages requested. The startup
                    // arguments are swapped for the background-window ones, and the launch is not
                    // visible.
                    bool queryWindow = !openSetup && !openQuery;
                    string launchArguments = Arguments(profile, openSetup, openQuery);
                    if (queryWindow) launchArguments = launchArguments.Replace(StartupArguments, BackgroundWindowArguments);
                    Report(diagnostic, "browser_starting");
                    // The last-input tick is captured before launching and later handed to
                    // FinishWindow together with the new owner.
                    uint? inputTick = LastInputTick();
                    LaunchResult launched; try { launched = Launch(executable, launchArguments, openSetup || openQuery, cancel); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exception) { throw Stopped(diagnostic, "managed_browser_launch_failed", exception); }
                    // A handoff is only reported; the polling loop below still searches for the
                    // owner either way.
                    if (launched == null || launched.Handoff) Report(diagnostic, "managed_browser_launch_handoff");
                    else Report(diagnostic, "browser_launch_sent");
                    var timer = Stopwatch.StartNew();
                    // last holds the most recent stop state from FindOwner and is reset after a
                    // clean search, so a timeout reports the latest reason the owner could not be
                    // confirmed.
                    string last = "managed_browser_launch_failed";
                    while (true)
                    {
                        cancel.ThrowIfCancellationRequested();
                        try { owner = FindOwner(profile, executable, cancel); last = "managed_browser_launch_failed"; }
                        catch (OfficialLoginStoppedException exception) { last = exception.State; owner = null; }
                        if (owner != null)
                        {
                            if (queryWindow) FinishWindow(owner, cancel, inputTick);
                            // NewlyStarted tells the caller this browser was launched by this call
                            // rather than reused.
                            owner.NewlyStarted = true;
                            SaveRecord(record, owner, cancel, diagnostic);
                            return owner;
                        }
                        // Polls every PollMilliseconds, clamped to between 1 and 250 ms, until
                        // OwnerTimeoutMilliseconds (at least 1 ms) has elapsed.
                        if (timer.ElapsedMilliseconds >= Math.Max(1, OwnerTimeoutMilliseconds))
                            throw Stopped(diagnostic, last);
                        cancel.WaitHandle.WaitOne(Math.Max(1, Math.Min(PollMilliseconds, 250)));
                    }
                }
            }

            private struct ProcessInfo { public IntPtr process; public IntPtr thread; public int processId; public int threadId; }

            /// <summary>
            /// Sequential layout with Unicode strings follows the native startup-information
            /// structure, so field order must be kept and cb must carry the structure size before
            /// use.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct StartupInfo
            {
                public int cb; public string reserved; public string desktop; public string title;
                public int x; public int y; public int xSize; public int ySize; public int xCount; public int yCount;
                public int fill; public int flags; public short show; public short reservedSize; public IntPtr reservedPtr;
                public IntPtr input; public IntPtr output; public IntPtr error;
            }
            private delegate bool WindowVisitor(IntPtr window, IntPtr parameter);
        }

        /// <summary>
        /// Identifies a browser by its id plus start ticks, the same pair that SaveRecord writes to
        /// the record file.
        /// </summary>
        public sealed class OfficialManagedBrowserProcess
        {
            public int Id;
            public long StartedTicks;
            public string Executable;
            public bool NewlyStarted;
            public bool OwnsSession(OfficialBrowserSession session)
            {
                // A session belongs to this browser only when both its process id and start ticks
                // match, so a session from an earlier browser that happened to have the same id is
                // rejected.
                return session != null && session.BrowserProcessId == Id && session.BrowserStartedTicks == StartedTicks;
            }
            /// <summary>
            /// Evaluated live on each read through IsSameProcess, not cached.
            /// </summary>
            public bool IsAlive { get { return ProgramCore.OfficialManagedBrowser.IsSameProcess(Id, StartedTicks, Executable); } }
        }

        /// <summary>
        /// Defaults to one of the three account types that ValidType accepts, with an empty account
        /// and password that SaveUnlocked rejects until they are filled in.
        /// </summary>
        public sealed class OfficialLoginCredential
        {
            public string AccountType = "自然人登录";
            public string Account = "";
            public string Password = "";
        }

        public sealed class OfficialLoginCredentialStore
        {
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct NativeCredential
            {
                public uint Flags; public uint Type; public string TargetName; public string Comment;
                public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
                public uint CredentialBlobSize; public IntPtr CredentialBlob; public uint Persist;
                public uint AttributeCount; public IntPtr Attributes; public string TargetAlias; public string UserName;
            }
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool CredWrite(ref NativeCredential credential, uint flags);
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool CredDelete(string target, uint type, uint flags);
            [DllImport("advapi32.dll")]
            private static extern void CredFree(IntPtr credential);
            private readonly string target;
            private readonly string dataDirectory;
            private readonly bool isBackupPassword;

            /// <summary>
            /// The target name is the SHA-256 of the upper-cased full data path, so each data
            /// directory gets its own credential regardless of letter case. The account id and the
            /// backup flag then add suffixes. An empty account id falls back to "legacy", which
            /// adds no suffix.
            /// </summary>
            public OfficialLoginCredentialStore(string directory, string accountId = "legacy", bool backupPassword = false)
            {
                dataDirectory = Path.GetFullPath(directory);
                isBackupPassword = backupPassword;
                if (string.IsNullOrEmpty(accountId)) accountId = "legacy";
                if (!OfficialAccountProfile.ValidId(accountId)) throw new InvalidDataException("无效的账号标识。");
                using (var sha = System.Security.Cryptography.SHA256.Create())
                target = "Quicker.PatentFeeMonitor.Login." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(directory).ToUpperInvariant()))).Replace("-", "");
                // The original schema remains the legacy record. Additional account records
                // use their own target suffix.
                if (accountId != "legacy") target += "." + accountId;
                if (backupPassword) target += ".BackupPassword";
            }
            public bool HasSavedConfiguration()
            {
                // Taking BackupDataGuard keeps this check from interleaving with a backup or
                // restore of the same directory.
                using (BackupDataGuard.Enter(dataDirectory)) return HasSavedConfigurationUnlocked();
            }
            private bool HasSavedConfigurationUnlocked()
            {
                IntPtr value;
                if (!CredRead(target, 1, 0, out value))
                {
                    int error = Marshal.GetLastWin32Error();
                    // Error 1168 from CredRead is treated as no saved record; every other failure
                    // is thrown as a Win32Exception.
                    if (error == 1168) return false;
                    throw new Win32Exception(error);
                }
                try
                {
                    var native = (NativeCredential)Marshal.PtrToStructure(value, typeof(NativeCredential));
                    // The user name holds the account type and the account, split at the first
                    // newline. The password blob is UTF-16, so its byte size must be even and at
                    // most 2560, which matches the 1280-character limit in SaveUnlocked.
                    string[] parts = (native.UserName ?? "").Split(new[] { '\n' }, 2);
                    if (parts.Length != 2 || !ValidType(parts[0]) || native.CredentialBlobSize > 2560 || native.CredentialBlobSize % 2 != 0)
                        throw new InvalidDataException("保存的登录配置无法读取，请重新配置。");
                    // Counts as saved only with a non-blank account and a non-empty password blob.
                    // A malformed record throws instead of returning false.
                    return !string.IsNullOrWhiteSpace(parts[1]) && native.CredentialBlobSize > 0 && native.CredentialBlob != IntPtr.Zero;
                }
                finally { CredFree(value); }
            }
            public OfficialLoginCredential Read()
            {
                using (BackupDataGuard.Enter(dataDirectory)) return ReadUnlocked();
            }
            private OfficialLoginCredential ReadUnlocked()
            {
                IntPtr value;
                if (!CredRead(target, 1, 0, out value))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 1168) return null;
                    throw new Win32Exception(error);
                }
                try
                {
                    var native = (NativeCredential)Marshal.PtrToStructure(value, typeof(NativeCredential));
                    string[] parts = (native.UserName ?? "").Split(new[] { '\n' }, 2);
                    if (parts.Length != 2 || !ValidType(parts[0]) || native.CredentialBlobSize > 2560 || native.CredentialBlobSize % 2 != 0) throw new InvalidDataException("保存的登录配置无法读取，请重新配置。");
                    // The blob length in bytes is halved to get the character count for the UTF-16
                    // decode; for example, 10 bytes give a 5-character password.
                    return new OfficialLoginCredential { AccountType = parts[0], Account = parts[1], Password = Marshal.PtrToStringUni(native.CredentialBlob, (int)native.CredentialBlobSize / 2) ?? "" };
                }
                finally { CredFree(value); }
            }
            /// <summary>
            /// Only these three exact strings are accepted, both when saving and when reading a
            /// stored record.
            /// </summary>
            public static bool ValidType(string value) { return value == "自然人登录" || value == "法人登录" || value == "代理机构登录"; }
            public void Save(OfficialLoginCredential credential)
            {
                // Keep the user-visible secret mutation inside the same exclusive envelope as backup/restore.
                using (BackupDataGuard.Enter(dataDirectory))
                {
                    SaveUnlocked(credential);
                    // Backup passwords do not mark the data as changed.
                    if (!isBackupPassword) PatentAutomaticBackup.MarkChanged(dataDirectory);
                }
            }
            private void SaveUnlocked(OfficialLoginCredential credential)
            {
                // The account may have up to 450 characters and no line breaks or NUL, because a
                // newline would corrupt the type/account split. The password must be non-empty, at
                // most 1280 characters and free of NUL. The length check counts the untrimmed
                // account even though the trimmed form is stored.
                if (credential == null || !ValidType(credential.AccountType) || string.IsNullOrWhiteSpace(credential.Account) || credential.Account.Length > 450
                    || credential.Account.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 || string.IsNullOrEmpty(credential.Password) || credential.Password.Length > 1280 || credential.Password.Contains("\0")) throw new InvalidDataException("请填写有效的账户类型、默认账号和密码。");
                // Encoded as UTF-16 with no terminator, so 1280 characters become at most 2560
                // bytes, matching the read-side limit.
                byte[] bytes = Encoding.Unicode.GetBytes(credential.Password);
                // The blob lives in unmanaged memory for CredWrite. The finally block zeroes it
                // byte by byte before freeing it, and it also clears the managed byte array.
                IntPtr blob = Marshal.AllocHGlobal(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, blob, bytes.Length);
                    // The same Type value is used by CredRead and CredDelete, so all three calls
                    // address the same record under target.
                    var native = new NativeCredential { Type = 1, TargetName = target, UserName = credential.AccountType + "\n" + credential.Account.Trim(),
                        CredentialBlobSize = (uint)bytes.Length, CredentialBlob = blob, Persist = 2, Comment = "Quicker 专利年费监控默认登录账号" };
                    if (!CredWrite(ref native, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally { for (int i = 0; i < bytes.Length; i++) Marshal.WriteByte(blob, i, 0); Marshal.FreeHGlobal(blob); Array.Clear(bytes, 0, bytes.Length); }
            }
            public void Clear()
            {
                // Follows the same guard and change-marker rule as Save, so clearing a backup
                // password leaves the change marker alone.
                using (BackupDataGuard.Enter(dataDirectory)) { ClearUnlocked(); if (!isBackupPassword) PatentAutomaticBackup.MarkChanged(dataDirectory); }
            }
            private void ClearUnlocked()
            {
                // Deleting a record that does not exist (error 1168) is not treated as a failure,
                // so Clear can be called repeatedly.
                if (!CredDelete(target, 1, 0) && Marshal.GetLastWin32Error() != 1168) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        [Serializable]
        public sealed class OfficialBrowserSession
        {
            public string Browser = "chrome";
            public int TabId, WindowId, BrowserProcessId;
            public long BrowserStartedTicks;
            public string CookieStoreId = "";
            public bool EnvironmentKnown;
            public string Environment = "";
            public int LoginOpenerTabId;
            public DateTime LoginTrackingUntilUtc;
            public string LoginBaselineTabIds = "";
        }

        public sealed class OfficialLoginStoppedException : Exception
        {
            /// <summary>
            /// Carries a machine-readable code such as managed_browser_lock_timeout; the Stopped
            /// helper reports the same code to diagnostics before it is thrown.
            /// </summary>
            public readonly string State;
            public OfficialLoginStoppedException(string state) { State = state; }
        }

        public static partial class OfficialLoginStates
        {
            /// <summary>
            /// Groups the codes that mean the official site needs a fresh login, as opposed to the
            /// managed-browser and record failure codes.
            /// </summary>
            public static bool IsAuthentication(string code)
            {
                return code == "auth_required" || code == "auth_expired" || code == "token_missing"
                    || code == "token_expired" || code == "login_page";
            }
        }
    }
}
