/*
 * Marks a pending account switch as verified once a fully successful official query reply arrives,
 * and manages per-account Chrome or Edge processes for the official query site. The router
 * promotes the stored job only inside store.Update, and only while the job, account and "selected"
 * state still match. The browser class finds the executable, builds quoted command lines for
 * isolated user-data folders or named existing profiles, and launches them. A process is
 * identified by pid, creation time and image path read through Win32, so a reused pid or a
 * different executable is rejected before its windows are used or minimized.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialAccountRouter
        {
            /// <summary>
            /// Runs after each query reply. Only the first qualifying reply after a switch can
            /// verify it, because switchPending is cleared whether or not the stored job matched.
            /// </summary>
            public void ObserveResponse(OfficialRequestContext scope, OfficialQueryDiagnosticEvent response)
            {
                // Every condition must hold: a pending switch, known transport, a request actually
                // sent, HTTP 200 and a service code of 200. A missing service code reads as 0 and
                // fails.
                if (!switchPending || scope.UnknownTransport || response == null || response.TransportUncertain ||
                    !response.RequestSent || response.HttpStatus != 200 || response.ServiceCode.GetValueOrDefault() != 200) return;
                bool verified = false;
                store.Update(state =>
                {
                    // The job may have changed between the switch and this reply, so only the same
                    // job id whose same account is still "selected" is promoted. Anything else
                    // leaves the stored state unchanged.
                    if (state.Job != null && state.Job.Id == scope.JobId && state.Job.AccountId == scope.AccountId && state.Job.AccountSwitchState == "selected")
                    {
                        state.Job.AccountSwitchState = "verified";
                        // Verification ends any wait set for the account, so the wait deadline and
                        // reason are cleared with it.
                        state.Job.AccountWaitUntilUtc = null;
                        state.Job.AccountWaitReason = "";
                        verified = true;
                    }
                }, false, false);
                // Cleared even when nothing matched, so later replies are not checked against this
                // switch.
                switchPending = false;
                // The diagnostic is sent only when the store actually changed, after the update
                // has returned.
                if (verified) scope.Diagnostic(new OfficialQueryDiagnosticEvent { EventName = "account_switch", Stage = "session", AccountId = scope.AccountId, DecisionCode = "account_switch_verified", Outcome = "success" });
            }
        }
        public sealed partial class OfficialManagedBrowser
        {
            public const string SetupUrl = "https://getquicker.net/Download";
            /// <summary>
            /// Base options for a profile process started with no window. Callers swap this exact
            /// substring for other options with Replace, so Arguments must keep emitting it
            /// verbatim.
            /// </summary>
            public const string StartupArguments = "--no-first-run --no-default-browser-check --no-startup-window";
            /// <summary>
            /// Replaces StartupArguments to open one minimized blank window in a profile that is
            /// already running.
            /// </summary>
            internal const string BackgroundWindowArguments = "--no-first-run --no-default-browser-check --new-window --start-minimized about:blank";
            public const string QueryUrl = "https://cpquery.cponline.cnipa.gov.cn/chinesepatent/index";
            /// <summary>
            /// Full path of the data directory; AccountDirectory places per-account profiles
            /// beneath it.
            /// </summary>
            readonly string directory;
            public readonly string Browser;
            /// <summary>
            /// These delegates are set to the native members in the constructor and can be
            /// replaced, so EnsureBackgroundWindow can run without real processes or windows.
            /// </summary>
            internal Func<string> ResolveExecutable;
            internal Func<string, CancellationToken, ProcessCandidate[]> ProcessCandidates;
            internal Func<int, OfficialManagedBrowserProcess> ProcessIdentity;
            internal Func<string, string, bool, CancellationToken, LaunchResult> Launch;
            internal Func<int, bool> HasWindow;
            internal Action<OfficialManagedBrowserProcess, CancellationToken, uint?> FinishWindow;
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CreateProcess(string app, StringBuilder command, IntPtr pa, IntPtr ta, bool inherit, int flags, IntPtr env, string directory, ref StartupInfo startup, out ProcessInfo result);
            [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
            [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(int access, bool inherit, int id);
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetExitCodeProcess(IntPtr process, out int code);
            [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr CommandLineToArgvW(string commandLine, out int count);
            [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);
            [DllImport("user32.dll", SetLastError = true)] static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter);
            [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
            [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window); [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow(); [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
            [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInputInfo info);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int maximum);
            /// <summary>
            /// Returns the system tick of the last user input, or null when the call fails. The
            /// struct size must be filled in before the call.
            /// </summary>
            internal static uint? LastInputTick() { var info = new LastInputInfo { size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) }; return GetLastInputInfo(ref info) ? info.tick : (uint?)null; }
            /// <summary>
            /// A window that is not in the foreground may always be minimized. A foreground one
            /// only when both input ticks are known and equal, so the user has not acted since
            /// launch: before=1000, after=1000 gives true; after=1200 gives false.
            /// </summary>
            internal static bool CanMinimizeNewWindow(bool foreground, uint? before, uint? after) { return !foreground || (before.HasValue && after.HasValue && before.Value == after.Value); }
            internal static bool HasBrowserWindow(int processId)
            {
                return BrowserWindows(processId).Length != 0;
            }
            /// <summary>
            /// Collects the visible top-level windows of the given pid whose class name is
            /// Chrome_WidgetWin_1.
            /// </summary>
            static IntPtr[] BrowserWindows(int processId)
            {
                var windows = new List<IntPtr>(); bool unreadable = false;
                if (!EnumWindows((window, parameter) =>
                {
                    uint ownerId; GetWindowThreadProcessId(window, out ownerId);
                    if ((int)ownerId == processId && IsWindowVisible(window))
                    {
                        var name = new StringBuilder(256);
                        // A class name that cannot be read fails the whole scan rather than
                        // silently skipping a window that might belong to the browser.
                        if (GetClassName(window, name, name.Capacity) == 0) unreadable = true;
                        if (name.ToString() == "Chrome_WidgetWin_1") windows.Add(window);
                    }
                    // Returning true keeps the enumeration going over all windows.
                    return true;
                }, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
                if (unreadable) throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
                return windows.ToArray();
            }
            /// <summary>
            /// Polls every 100 ms for up to 3 seconds until the owner process shows a browser
            /// window, then may minimize it. If none appears in time, the method returns without
            /// error.
            /// </summary>
            void MinimizeNewWindow(OfficialManagedBrowserProcess owner, CancellationToken cancel, uint? inputBeforeLaunch)
            {
                var timer = Stopwatch.StartNew();
                while (timer.ElapsedMilliseconds < 3000)
                {
                    cancel.ThrowIfCancellationRequested();
                    // The owner is rechecked on every pass, so a pid taken over by another process
                    // stops the wait.
                    if (!MatchesIdentity(ProcessIdentity(owner.Id), owner.Id, owner.StartedTicks, owner.Executable))
                        throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
                    var owned = BrowserWindows(owner.Id);
                    if (owned.Length != 0)
                    {
                        // Only a single window is minimized; with several it cannot be told which
                        // one is new, so none is touched. Either way the loop ends once any window
                        // is seen.
                        if (owned.Length == 1 && CanMinimizeNewWindow(GetForegroundWindow() == owned[0], inputBeforeLaunch, LastInputTick())) ShowWindowAsync(owned[0], 7);
                        return;
                    }
                    // Waiting on the token's handle lets cancellation wake the poll early; the
                    // next pass then throws.
                    cancel.WaitHandle.WaitOne(100);
                }
            }
            /// <summary>
            /// Starts the executable through CreateProcess with the startup flags and show value
            /// set in StartupInfo. The executable path is quoted as the first argument of the
            /// command line.
            /// </summary>
            internal static Process StartBackgroundChrome(string executable, string arguments)
            {
                var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), flags = 0x01 | 0x80, show = 7 };
                ProcessInfo info;
                if (!CreateProcess(executable, new StringBuilder("\"" + executable + "\" " + arguments), IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startup, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // Both native handles are always closed. The Process is looked up by id
                // afterwards, so the lookup fails if the process has already exited.
                try { return Process.GetProcessById(info.processId); } finally { CloseHandle(info.thread); CloseHandle(info.process); }
            }
            internal int LockTimeoutMilliseconds = 5000;
            internal int OwnerTimeoutMilliseconds = 6000;
            internal int PollMilliseconds = 150;
            internal int IdentityTimeoutMilliseconds = 2500;
            /// <summary>
            /// The browser name is normalized once here, so an unsupported name throws at
            /// construction.
            /// </summary>
            public OfficialManagedBrowser(string dataDirectory, string browser = "chrome")
            {
                directory = Path.GetFullPath(dataDirectory);
                Browser = NormalizeBrowser(browser);
                ResolveExecutable = () => FindChrome(Browser);
                ProcessCandidates = ReadCandidatesBounded;
                ProcessIdentity = ReadNativeProcessIdentity;
                Launch = LaunchNative;
                HasWindow = HasBrowserWindow;
                FinishWindow = MinimizeNewWindow;
            }
            /// <summary>
            /// Gives an already running managed profile a minimized window when it has none.
            /// Returns false when nothing is done: no expected process, no profile folder, a window
            /// already present, or this owner already tried.
            /// </summary>
            internal bool EnsureBackgroundWindow(string accountId, OfficialManagedBrowserProcess expected, CancellationToken cancel)
            {
                cancel.ThrowIfCancellationRequested();
                if (expected == null || !Directory.Exists(ProfileDirectory(accountId))) return false;
                var profile = ProfileDirectory(accountId); var executable = ResolveExecutable();
                // The per-account launcher lock, named per browser, serializes work on the same
                // profile while the owner is found and checked.
                using (AcquireLauncher(Path.Combine(AccountDirectory(accountId), Browser == "chrome" ? "launcher.lock" : "msedge-launcher.lock"), cancel, null))
                {
                    var owner = FindOwner(profile, executable, cancel);
                    // The process running the profile must be exactly the one the caller recorded
                    // (pid, start time, executable), otherwise the window would open in another
                    // instance.
                    if (owner == null || !MatchesIdentity(owner, expected.Id, expected.StartedTicks, executable))
                        throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
                    if (HasWindow(owner.Id)) return false;
                    // Key joins profile, pid and start ticks, so a restarted browser gets a fresh
                    // attempt while one instance is tried once: profile P, pid 4120, ticks 5000
                    // gives "P|4120|5000".
                    var attemptKey = profile + "|" + owner.Id.ToString(CultureInfo.InvariantCulture) + "|" + owner.StartedTicks.ToString(CultureInfo.InvariantCulture);
                    cancel.ThrowIfCancellationRequested();
                    // WorkWindowAttempts is shared under WorkWindowGate. The key is added before
                    // launching, so a failed launch is never retried for the same owner.
                    lock (WorkWindowGate) if (!WorkWindowAttempts.Add(attemptKey)) return false;
                    // Swaps the windowless start options for the minimized blank-window options.
                    var arguments = Arguments(profile, false).Replace(StartupArguments, BackgroundWindowArguments);
                    // Read before the launch so MinimizeNewWindow can tell whether the user acted
                    // in between.
                    var inputBeforeLaunch = LastInputTick();
                    // Cancellation and identity stops pass through unchanged; any other failure
                    // becomes managed_browser_launch_failed.
                    try { Launch(executable, arguments, false, cancel); FinishWindow(owner, cancel, inputBeforeLaunch); }
                    catch (OperationCanceledException) { throw; }
                    catch (OfficialLoginStoppedException) { throw; }
                    catch { throw new OfficialLoginStoppedException("managed_browser_launch_failed"); }
                    return true;
                }
            }
            /// <summary>
            /// Null or empty means chrome. Matching ignores case and only chrome and msedge are
            /// accepted; anything else throws.
            /// </summary>
            public static string NormalizeBrowser(string browser)
            {
                if (string.IsNullOrEmpty(browser) || string.Equals(browser, "chrome", StringComparison.OrdinalIgnoreCase)) return "chrome";
                if (string.Equals(browser, "msedge", StringComparison.OrdinalIgnoreCase)) return "msedge";
                throw new InvalidDataException("浏览器设置无效，请选择 Chrome 或 Edge。");
            }
            public static string DisplayName(string browser) { return NormalizeBrowser(browser) == "msedge" ? "Edge" : "Chrome"; }
            /// <summary>
            /// Each browser gets its own subfolder, so an account's Chrome and Edge profiles stay
            /// apart.
            /// </summary>
            public string ProfileDirectory(string accountId) { return Path.Combine(AccountDirectory(accountId), Browser); }
            /// <summary>
            /// Managed profiles go through Ensure. Others start the browser with the chosen
            /// existing profile, or Default when none is set, and open a new window on the query
            /// page.
            /// </summary>
            public void OpenQueryPage(OfficialAccountProfile profile, bool forLoginTest = false)
            {
                // The account's browser must match this instance's browser.
                if (profile.BrowserKind != Browser) throw new InvalidDataException("浏览器配置不一致，请重新打开账号设置。");
                if (profile.ManagedBrowser) { Ensure(profile.Id, false, true, default(CancellationToken)); return; }
                // With an explicit browser environment and no profile chosen there is nothing to
                // launch. A login test returns quietly instead of throwing.
                if (string.IsNullOrEmpty(profile.ProfileDirectory) && OfficialAccountProfile.ExplicitEnvironment(profile.BrowserEnvironment))
                    { if (forLoginTest) return; throw new InvalidDataException("请先为此账号选择自动启动的个人资料，或在对应浏览器环境中打开官网。"); }
                var arguments = ProfileArguments(string.IsNullOrEmpty(profile.ProfileDirectory) ? "Default" : profile.ProfileDirectory, Browser)
                    .Replace(StartupArguments, "--no-first-run --no-default-browser-check --new-window " + QueryUrl);
                var start = new ProcessStartInfo(FindChrome(Browser), arguments);
                // The Process object is disposed at once; the browser keeps running.
                start.UseShellExecute = false; using (Process.Start(start)) { }
            }
            /// <summary>
            /// A backup binding wins. Otherwise the account folder is browser-profiles under the
            /// data directory, inside a restore-&lt;value&gt; folder when the generation file
            /// exists.
            /// </summary>
            public string AccountDirectory(string accountId)
            {
                if (!OfficialAccountProfile.ValidId(accountId)) throw new InvalidDataException("无效的账号标识。");
                string parent = Path.GetFullPath(Path.Combine(directory, "browser-profiles"));
                // Binding and generation file are read under the backup guard, so backup code
                // using the same guard cannot change them during the read.
                using (BackupDataGuard.Enter(directory)) { var bound = PatentBackupBrowsers.FindBinding(directory, accountId); if (bound != null) return bound;
                string generationPath = Path.Combine(directory, "browser-generation.txt"); 
                // The generation text must parse in Guid "N" form, 32 hex digits with no braces or
                // whitespace, or the restored environment is rejected.
                if (File.Exists(generationPath)) { string value = Encoding.ASCII.GetString(PatentBackup.ReadBounded(generationPath)); Guid g; if (!Guid.TryParseExact(value, "N", out g)) throw new InvalidDataException("恢复后的浏览器环境标识无效。"); parent = Path.Combine(parent, "restore-" + value); } }
                string path = Path.GetFullPath(Path.Combine(parent, accountId));
                // The resolved path must sit strictly inside the parent, ignoring case, so an id
                // that resolves outside it is refused.
                if (!path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("浏览器目录无效。");
                return path;
            }
            /// <summary>
            /// openQuery wins over setup: it opens the query page in a new window; setup opens the
            /// setup page; otherwise StartupArguments is used.
            /// </summary>
            public static string Arguments(string profileDirectory, bool setup, bool openQuery = false)
            {
                string path = Path.GetFullPath(profileDirectory);
                // The path is wrapped in quotes, so a quote, line break or NUL would break the
                // argument.
                if (path.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0) throw new InvalidDataException("浏览器目录无效。");
                return "--user-data-dir=\"" + path + "\" " + (openQuery ? "--no-first-run --no-default-browser-check --new-window " + QueryUrl :
                    setup ? "--no-first-run --no-default-browser-check " + SetupUrl : StartupArguments);
            }
            /// <summary>
            /// Tries the App Paths key under the current user, then the local machine, then the
            /// standard install folders under Program Files, Program Files (x86) and local
            /// application data. The first existing file wins; otherwise it throws.
            /// </summary>
            public static string FindChrome(string browser = "chrome")
            {
                browser = NormalizeBrowser(browser);
                foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
                using (var key = root.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + browser + ".exe"))
                {
                    var value = key == null ? "" : Convert.ToString(key.GetValue(""));
                    // The registry default value may be quoted, so quotes are stripped before the
                    // existence check.
                    if (!string.IsNullOrWhiteSpace(value) && File.Exists(value.Trim('"'))) return Path.GetFullPath(value.Trim('"'));
                }
                foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
                {
                    if (string.IsNullOrEmpty(folder)) continue;
                    var candidate = Path.Combine(folder, browser == "msedge" ? "Microsoft" : "Google", browser == "msedge" ? "Edge" : "Chrome", "Application", browser + ".exe");
                    if (File.Exists(candidate)) return candidate;
                }
                throw new InvalidDataException("未找到已安装的" + DisplayName(browser) + "，请安装后重试，或在账号设置中选择已安装的浏览器。");
            }
            public static string ChromeUserDataDirectory { get { return UserDataDirectory("chrome"); } }
            /// <summary>
            /// Default user-data folder of the installed browser under local application data.
            /// </summary>
            public static string UserDataDirectory(string browser) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NormalizeBrowser(browser) == "msedge" ? "Microsoft" : "Google", NormalizeBrowser(browser) == "msedge" ? "Edge" : "Chrome", "User Data"); }
            /// <summary>
            /// Must be one folder name: not blank, no surrounding whitespace, not . or .., and no
            /// separators, quotes or control characters that would break the quoted argument or
            /// leave the user-data folder.
            /// </summary>
            public static bool ValidProfileDirectory(string value) { return !string.IsNullOrWhiteSpace(value) && value == value.Trim() && value != "." && value != ".." && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && value.IndexOfAny(new[] { '"', '\\', '/', '\r', '\n', '\0' }) < 0; }
            public static string ProfileArguments(string profile, string browser = "chrome") { if (!ValidProfileDirectory(profile)) throw new InvalidDataException("浏览器个人资料目录无效。"); return "--profile-directory=\"" + profile + "\" " + Arguments(UserDataDirectory(browser), false); }
            /// <summary>
            /// Lists subfolders of the user-data root that have a valid name and a Preferences
            /// file. The label comes from Local State profile.info_cache.&lt;id&gt;.name when that
            /// file is at most 4 MiB and parses, else the folder name. The result maps id to
            /// "label（id）" with case-insensitive keys.
            /// </summary>
            public static Dictionary<string, string> ExistingProfiles(string browser = "chrome") { var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var root = UserDataDirectory(browser); if (!Directory.Exists(root)) return result; CnipaClient.JsonScanner local = null; CnipaClient.JsonSpan cache = default(CnipaClient.JsonSpan); var localPath = Path.Combine(root, "Local State"); if (File.Exists(localPath) && new FileInfo(localPath).Length <= 4194304L) { try { local = new CnipaClient.JsonScanner(File.ReadAllText(localPath)); CnipaClient.JsonSpan profile; if (!local.TryGetMember(local.ParseDocument(), "profile", out profile) || !local.TryGetMember(profile, "info_cache", out cache)) local = null; } catch { local = null; } } foreach (var directory in Directory.GetDirectories(root)) { var id = Path.GetFileName(directory); if (!ValidProfileDirectory(id) || !File.Exists(Path.Combine(directory, "Preferences"))) continue; var label = id; CnipaClient.JsonSpan entry, value; if (local != null && local.TryGetMember(cache, id, out entry) && local.TryGetMember(entry, "name", out value) && value.Kind=='"') label = CnipaFeeMapper.DecodeString(local.Slice(value)); result[id] = label + "（" + id + "）"; } return result; }
            /// <summary>
            /// Starts the browser with a named existing profile unless the same browser and profile
            /// were launched within the last 20 seconds. Returns true only when launch was called
            /// and succeeded.
            /// </summary>
            public static bool EnsureProfileChrome(string profile, Func<string, string, bool> launch, string browser = "chrome")
            {
                browser = NormalizeBrowser(browser); var arguments = ProfileArguments(profile, browser);
                var key = browser + "|" + profile;
                // A profile without a Preferences file is treated as unavailable before anything
                // is launched.
                if (!File.Exists(Path.Combine(UserDataDirectory(browser), profile, "Preferences"))) throw new OfficialLoginStoppedException("browser_profile_unavailable");
                lock (DefaultLaunchGate)
                {
                    DateTime startedAt;
                    if (profileLaunches.TryGetValue(key, out startedAt) && DateTime.UtcNow - startedAt < TimeSpan.FromSeconds(20)) return false;
                    // The timestamp is recorded before the launch, so a failed launch also blocks
                    // retries for 20 seconds.
                    var executable = FindChrome(browser); profileLaunches[key] = DateTime.UtcNow;
                    if (!launch(executable, arguments)) throw new OfficialLoginStoppedException("browser_launch_failed"); return true;
                }
            }
            /// <summary>
            /// Starts the browser with no profile argument when none of its processes has a main
            /// window and it was not started within 20 seconds. Uses DefaultLaunchGate, the same
            /// lock as profile launches.
            /// </summary>
            public static bool EnsureDefaultChrome(Func<string, string, bool> launch, string browser = "chrome")
            {
                browser = NormalizeBrowser(browser);
                lock (DefaultLaunchGate)
                {
                    if (HasChromeWindow(browser)) return false;
                    DateTime startedAt;
                    if (defaultLaunches.TryGetValue(browser, out startedAt) && DateTime.UtcNow - startedAt < TimeSpan.FromSeconds(20)) return false;
                    var executable = FindChrome(browser); defaultLaunches[browser] = DateTime.UtcNow;
                    if (!launch(executable, StartupArguments)) throw new InvalidDataException(DisplayName(browser) + "未能启动。"); return true;
                }
            }
            /// <summary>
            /// Processes whose window cannot be read count as windowless; every process object is
            /// disposed afterwards.
            /// </summary>
            internal static bool HasChromeWindow(string browser = "chrome")
            {
                var processes = Process.GetProcessesByName(NormalizeBrowser(browser));
                try { return processes.Any(process => { try { return process.MainWindowHandle != IntPtr.Zero; } catch { return false; } }); }
                finally { foreach (var process in processes) process.Dispose(); }
            }
            /// <summary>
            /// Never throws: invalid input and any read error both give false.
            /// </summary>
            public static bool IsSameProcess(int id, long startedTicks, string executable)
            {
                if (id <= 0 || startedTicks <= 0 || string.IsNullOrEmpty(executable)) return false;
                try { return MatchesIdentity(ReadNativeProcessIdentity(id), id, startedTicks, executable); }
                catch { return false; }
            }
            /// <summary>
            /// Pid alone can be reused, so the creation ticks and image path must also match.
            /// </summary>
            internal static bool MatchesIdentity(OfficialManagedBrowserProcess process, int id, long ticks, string executable)
            {
                return process != null && process.Id == id && process.StartedTicks == ticks && SamePath(process.Executable, executable);
            }
            /// <summary>
            /// Compares full paths ignoring case and trailing separators. Blank or unparsable paths
            /// never count as equal.
            /// </summary>
            static bool SamePath(string left, string right)
            {
                if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
                try { return string.Equals(Path.GetFullPath(left).TrimEnd('\\', '/'), Path.GetFullPath(right).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            }
            /// <summary>
            /// Returns null when the pid is absent or the process has exited; any other failure
            /// throws.
            /// </summary>
            static OfficialManagedBrowserProcess ReadNativeProcessIdentity(int id)
            {
                if (id <= 0) return null;
                // The open handle keeps this process object alive, so every read below refers to
                // the same process even if the pid is freed meanwhile.
                var process = OpenProcess(0x1000, false, id);
                if (process == IntPtr.Zero)
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error == 87) return null; // ERROR_INVALID_PARAMETER: the pid is absent.
                    throw new Win32Exception(error);
                }
                try
                {
                    int code;
                    if (!GetExitCodeProcess(process, out code)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    if (code != 259) return null; // STILL_ACTIVE is the only running state for this process object.
                    long creation, exit, kernel, user;
                    if (!GetProcessTimes(process, out creation, out exit, out kernel, out user)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // 32768 characters fits the longest extended-length path; size goes in as
                    // capacity and comes back as length.
                    var path = new StringBuilder(32768); var size = path.Capacity;
                    if (!QueryFullProcessImageName(process, 0, path, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // Re-check the same process object before a recycled pid can be accepted.
                    if (!GetExitCodeProcess(process, out code)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    if (code != 259) return null;
                    // Creation time is a FILETIME, turned into UTC DateTime ticks to match stored
                    // StartedTicks.
                    return new OfficialManagedBrowserProcess { Id = id, StartedTicks = DateTime.FromFileTimeUtc(creation).Ticks, Executable = path.ToString() };
                }
                finally { CloseHandle(process); }
            }
            /// <summary>
            /// True only for a top-level browser process of the given user-data folder: exactly one
            /// rooted --user-data-dir equal to profile and no --type option.
            /// </summary>
            internal static bool MatchesProfileCommandLine(string commandLine, string profile)
            {
                if (string.IsNullOrWhiteSpace(commandLine) || string.IsNullOrWhiteSpace(profile)) return false;
                IntPtr argv = IntPtr.Zero;
                try
                {
                    // Splits with the Windows argument rules. Index 0 is the executable, so at
                    // least one more argument is required.
                    int count; argv = CommandLineToArgvW(commandLine, out count); if (argv == IntPtr.Zero || count < 2) return false;
                    string dataDirectory = null; bool foundDataDirectory = false;
                    for (int index = 1; index < count; index++)
                    {
                        var argument = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, index * IntPtr.Size)) ?? "";
                        // Arguments after "--" are not options, so scanning stops there.
                        if (argument == "--") break;
                        // Child processes carry --type, so they are never taken as the profile
                        // owner.
                        if (string.Equals(argument, "--type", StringComparison.OrdinalIgnoreCase) || argument.StartsWith("--type=", StringComparison.OrdinalIgnoreCase)) return false;
                        // Both the separate form and the = form are read, but a second occurrence
                        // or a missing value rejects the line.
                        if (string.Equals(argument, "--user-data-dir", StringComparison.OrdinalIgnoreCase)) { if (foundDataDirectory || ++index >= count) return false; dataDirectory = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, index * IntPtr.Size)); foundDataDirectory = true; }
                        else if (argument.StartsWith("--user-data-dir=", StringComparison.OrdinalIgnoreCase)) { if (foundDataDirectory) return false; dataDirectory = argument.Substring("--user-data-dir=".Length); foundDataDirectory = true; }
                    }
                    var root = string.IsNullOrWhiteSpace(dataDirectory) ? "" : Path.GetPathRoot(dataDirectory);
                    // The folder must be rooted: its root ends in a separator (C:\) or is a UNC
                    // root longer than two characters. A drive-relative "C:foo" gives root "C:"
                    // and is rejected.
                    if (!foundDataDirectory || string.IsNullOrEmpty(root) || (!root.EndsWith("\\", StringComparison.Ordinal) && !root.EndsWith("/", StringComparison.Ordinal) && (!dataDirectory.StartsWith("\\\\", StringComparison.Ordinal) || root.Length <= 2))) return false;
                    // Compared with SamePath, so case and trailing separators do not matter.
                    return SamePath(dataDirectory, profile);
                }
                catch (ArgumentException) { return false; }
                catch (IOException) { return false; }
                catch (NotSupportedException) { return false; }
                finally { if (argv != IntPtr.Zero) LocalFree(argv); }
            }
        }
    }
}
