/*
 * Finds ledger data folders left by earlier installs and keeps backups in the host's cloud key
 * store as checked chunks. FindOldDirectories scans two local roots and keeps each GUID-named
 * folder whose ledger loads and validates. PatentBackupCloud writes a backup's Base64 text in
 * fixed-size chunks, reads them back to check length and SHA-256, and only then publishes an index
 * listing at most two versions, newest first. When the window opens it starts a 15-second
 * automatic-backup timer. On a first start it also looks for local and cloud backups and opens the
 * backup center if any exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Data;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class PatentBackup
        {
            static readonly byte[] Magic = Encoding.ASCII.GetBytes("SPFB0001");
            /// <summary>
            /// Fixed list of file names: the ledger, the query-state file, their .bak copies, and a
            /// few state and binding files.
            /// </summary>
            static readonly string[] DataFiles = { "patents.xml", "patents.xml.bak", "official-query-state.xml", "official-query-state.xml.bak", "auto-backup.xml", "auto-backup-state.xml", "browser-generation.txt", "browser-bindings.xml" };


            /// <summary>
            /// Returns candidate folders, never including current, each at most once
            /// (case-insensitive). Both roots sit under the user's LocalApplicationData. At most
            /// 1000 subfolders per root are examined.
            /// </summary>
            public static List<string> FindOldDirectories(string current)
            {
                var result = new List<string>();
                string action = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quicker", "action-data");
                string legacy = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quicker", "专利年费监控");
                foreach (string root in new[] { action, legacy })
                {
                    // Missing roots and roots that are reparse points (junctions or symlinks) are
                    // skipped, so the scan never follows a link out of the expected tree.
                    if (!Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) continue;
                    foreach (string directory in Directory.EnumerateDirectories(root).Take(1000))
                    {
                        Guid actionId;
                        // Only folders whose name parses as a GUID count. The current data folder
                        // is compared by full path, ignoring case, so a differently cased or
                        // relative spelling of it is still excluded.
                        if (!Guid.TryParse(System.IO.Path.GetFileName(directory), out actionId) || string.Equals(System.IO.Path.GetFullPath(directory), System.IO.Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            string ledgerPath = System.IO.Path.Combine(directory, "patents.xml");
                            // The folder and its patents.xml must both be real entries, not
                            // reparse points, before the file is read.
                            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || !File.Exists(ledgerPath) || (File.GetAttributes(ledgerPath) & FileAttributes.ReparsePoint) != 0) continue;
                            // The ledger is read through ReadBounded, then deserialized and passed
                            // to PatentStore.ValidateBackup. A folder is silently skipped when any
                            // of these steps throws one of the four caught exception types.
                            PatentLedger ledger = Deserialize<PatentLedger>(ReadBounded(ledgerPath));
                            PatentStore.ValidateBackup(ledger);
                            // A valid but empty ledger still qualifies when the folder also holds
                            // official-query-state.xml.
                            if (ledger.Patents.Count > 0 || File.Exists(System.IO.Path.Combine(directory, "official-query-state.xml"))) result.Add(directory);
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        catch (InvalidOperationException) { }
                        catch (InvalidDataException) { }
                    }
                }
                // Distinct merges duplicates that differ only in case.
                return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
        /// <summary>
        /// One entry in the cloud index. Chunks, Bytes and Sha256 must agree with each other, as
        /// enforced by ValidateVersion, before anything is downloaded.
        /// </summary>
        public sealed class PatentCloudVersion
        {
            public string Id;
            public int Chunks;
            public int Bytes;
            public string Sha256;
            public DateTime CreatedUtc;
            /// <summary>
            /// Shows the creation time converted to local time, for example "2024-01-05 14:30:00".
            /// </summary>
            public override string ToString() { return CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"); }
        }

        /// <summary>
        /// Only Version 1 is accepted by ListAsync, and Backups may hold at most two entries.
        /// </summary>
        public sealed class PatentCloudIndex
        {
            public int Version = 1;
            public List<PatentCloudVersion> Backups = new List<PatentCloudVersion>();
        }

        /// <summary>
        /// All keys share Prefix. The index is stored under Prefix + "index", and chunk i of a
        /// version under Prefix + id + "." + i.
        /// </summary>
        public sealed class PatentBackupCloud
        {
            const string Prefix = "stan.patentfee.backup.v1.";
            /// <summary>
            /// Each stored chunk holds 60000 Base64 characters. Only the last chunk of a version
            /// may be shorter.
            /// </summary>
            const int ChunkChars = 60000;

            /// <summary>
            /// 2 MB cap on raw backup bytes. Its Base64 form is 2796204 characters, which is
            /// exactly 47 chunks. That is why ValidateVersion allows at most 47.
            /// </summary>
            const int MaxCloudBytes = 2 * 1024 * 1024;
            readonly Func<string, Task<string>> read;
            readonly Func<string, string, Task> write;
            /// <summary>
            /// Takes the read and write delegates directly. read must return null for a missing
            /// key.
            /// </summary>
            public PatentBackupCloud(Func<string, Task<string>> read, Func<string, string, Task> write) { this.read = read; this.write = write; }
            /// <summary>
            /// Builds read and write on top of two host actions. read maps the "NoSuchKey" error
            /// code to null, so ListAsync can treat a missing index as empty. Any other failure
            /// throws IOException, adding the error code when one is present.
            /// </summary>
            public PatentBackupCloud(IStepContext context)
            {
                read = async key =>
                {
                    var output = await ActionEntry.RunSpCompatAsync(context, "读取年费云备份", new Dictionary<string, object> { { "cloudKey", key } }).ConfigureAwait(false);
                    if (Value(output, "errCode") == "NoSuchKey") return null;
                    if (!Success(output)) throw new IOException("Quicker 云端读取失败，请检查登录、网络和云状态额度。" + (Value(output, "errCode").Length > 0 ? "（" + Value(output, "errCode") + "）" : ""));
                    return Value(output, "cloudValue");
                };
                write = async (key, value) =>
                {
                    // A write counts as done only when the host reports isSuccess as true.
                    // Anything else throws, which stops an upload.
                    if (!Success(await ActionEntry.RunSpCompatAsync(context, "写入年费云备份", new Dictionary<string, object> { { "cloudKey", key }, { "cloudValue", value } }).ConfigureAwait(false))) throw new IOException("Quicker 云端写入未确认，请检查登录、网络和云状态额度。");
                };
            }
            /// <summary>
            /// Returns "" when output is null, the key is missing, or the value converts to null,
            /// so callers never have to null-check.
            /// </summary>
            static string Value(IDictionary<string, object> output, string key) { object value; return output != null && output.TryGetValue(key, out value) ? Convert.ToString(value) ?? "" : ""; }
            /// <summary>
            /// Success requires isSuccess to parse as a boolean true. A missing, empty or
            /// unparsable value counts as failure.
            /// </summary>
            static bool Success(IDictionary<string, object> output) { bool ok; return bool.TryParse(Value(output, "isSuccess"), out ok) && ok; }

            /// <summary>
            /// A missing index yields an empty PatentCloudIndex. A stored index longer than 16000
            /// characters, with the wrong version, or with more than two entries throws
            /// InvalidDataException. Each entry is then checked by ValidateVersion.
            /// </summary>
            public async Task<PatentCloudIndex> ListAsync()
            {
                string raw = await read(Prefix + "index").ConfigureAwait(false);
                if (raw == null) return new PatentCloudIndex();
                if (raw.Length > 16000) throw new InvalidDataException("云端备份索引无效。");
                var index = PatentBackup.Deserialize<PatentCloudIndex>(Encoding.UTF8.GetBytes(raw));
                if (index == null || index.Version != 1 || index.Backups == null || index.Backups.Count > 2) throw new InvalidDataException("云端备份索引版本不受支持。");
                foreach (var item in index.Backups) ValidateVersion(item);
                return index;
            }
            static void ValidateVersion(PatentCloudVersion item)
            {

                const int maximumBytes = MaxCloudBytes;
                Guid id;
                // Rejects an entry unless: its Id is a 32-digit GUID without dashes; it has 1 to
                // 47 chunks and 104 bytes up to MaxCloudBytes; its Sha256 is 64 hex characters;
                // and Chunks equals the chunk count derived from Bytes. Example: 100000 bytes give
                // 4*((100002)/3) = 133336 Base64 characters, and (133336 + 59999) / 60000 = 3
                // chunks.
                if (item == null || !Guid.TryParseExact(item.Id, "N", out id) || item.Chunks < 1 || item.Chunks > 47 || item.Bytes < 104 || item.Bytes > maximumBytes || item.Sha256 == null || item.Sha256.Length != 64 || item.Sha256.Any(c => !Uri.IsHexDigit(c)) || item.Chunks != ((4 * ((item.Bytes + 2) / 3)) + ChunkChars - 1) / ChunkChars) throw new InvalidDataException("云端备份分块信息无效。");
            }
            static string Key(PatentCloudVersion item, int i) { return Prefix + item.Id + "." + i; }
            /// <summary>
            /// Reads the chunks in order. It checks for cancellation before each read.
            /// </summary>
            public async Task<byte[]> DownloadAsync(PatentCloudVersion item, CancellationToken cancel)
            {
                ValidateVersion(item);
                var text = new StringBuilder();
                for (int i = 0; i < item.Chunks; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    string chunk = await read(Key(item, i)).ConfigureAwait(false);
                    // A missing or empty chunk, one longer than ChunkChars, or a non-final chunk
                    // shorter than ChunkChars means the version is incomplete, so nothing is
                    // decoded.
                    if (string.IsNullOrEmpty(chunk) || chunk.Length > ChunkChars || (i < item.Chunks - 1 && chunk.Length != ChunkChars)) throw new InvalidDataException("云端备份缺少分块，请选择另一份备份。");
                    text.Append(chunk);
                }
                byte[] bytes = Convert.FromBase64String(text.ToString());
                // The decoded length and the SHA-256 must both match the index entry. Only then
                // are the bytes returned.
                if (bytes.Length != item.Bytes || PatentBackup.Hash(bytes) != item.Sha256) throw new InvalidDataException("云端备份校验未通过，未恢复任何数据。");
                return bytes;
            }
            /// <summary>
            /// The order is: upload chunks, verify them by download, check the index has not moved,
            /// publish the new index, confirm it, then clear older chunks. The index is written
            /// last, so readers never see an entry whose chunks are not yet stored and verified.
            /// </summary>
            public async Task<string> UploadAsync(byte[] bytes, CancellationToken cancel)
            {

                const int maximumBytes = MaxCloudBytes;
                if (bytes.Length > maximumBytes) throw new InvalidDataException("备份文件超过 2 MB，请使用文件备份。云端分块兼容免费账户的单条限制。");
                // The index read here is the baseline. It is compared again before publishing to
                // detect another device's concurrent upload.
                var previous = await ListAsync().ConfigureAwait(false);
                string content = Convert.ToBase64String(bytes);
                // Each upload gets a fresh GUID, so its chunk keys never overwrite chunks of a
                // listed version.
                var item = new PatentCloudVersion { Id = Guid.NewGuid().ToString("N"), Chunks = (content.Length + ChunkChars - 1) / ChunkChars, Bytes = bytes.Length, Sha256 = PatentBackup.Hash(bytes), CreatedUtc = DateTime.UtcNow };
                int attempted = 0;
                bool publishing = false;
                try
                {
                    // attempted counts chunks whose write was started. The failure handler uses it
                    // to overwrite only keys this upload may have touched.
                    for (int i = 0; i < item.Chunks; i++) { cancel.ThrowIfCancellationRequested(); attempted = i + 1; await write(Key(item, i), content.Substring(i * ChunkChars, Math.Min(ChunkChars, content.Length - i * ChunkChars))).ConfigureAwait(false); }
                    // Downloading the new version back runs the same length and hash checks a
                    // restore would, before the index points to it.
                    await DownloadAsync(item, cancel).ConfigureAwait(false); cancel.ThrowIfCancellationRequested();
                    var current = await ListAsync().ConfigureAwait(false);
                    // The sequence of listed Ids must equal the baseline. Otherwise another writer
                    // changed the index, and publishing would drop its entry.
                    if (string.Join(",", current.Backups.Select(x => x.Id)) != string.Join(",", previous.Backups.Select(x => x.Id))) throw new IOException("另一设备更新了云备份，请刷新后重新备份。");
                    var index = new PatentCloudIndex();
                    // The new index lists this upload first plus only the newest previous version,
                    // so at most two are kept.
                    index.Backups.Add(item); index.Backups.AddRange(previous.Backups.Take(1));
                    // Set before the index write. From here on the new chunks may already be
                    // referenced, so the failure handler must leave them in place.
                    publishing = true;
                    await write(Prefix + "index", Encoding.UTF8.GetString(PatentBackup.Serialize(index))).ConfigureAwait(false);
                    var actual = await ListAsync().ConfigureAwait(false);
                    // The index is read back to confirm this upload is now first. A mismatch means
                    // the write did not take effect or was overtaken.
                    if (actual.Backups.Count == 0 || actual.Backups[0].Id != item.Id) throw new IOException("云端索引未确认或已被其他设备更新；请刷新云备份列表核对。");
                    bool cleaned = true;
                    // Every previous version beyond the first is no longer in the index. Its
                    // chunks are overwritten with the marker text "*NULL*". Failures here only
                    // turn cleaned false and do not fail the backup.
                    foreach (var old in previous.Backups.Skip(1)) for (int i = 0; i < old.Chunks; i++) { try { await write(Key(old, i), "*NULL*").ConfigureAwait(false); } catch { cleaned = false; } }
                    return cleaned ? "已备份到 Quicker 云端，保留最近两份。" : "新备份已验证；旧版本分块清理未完成，可能占用额外云额度。";
                }
                catch (Exception failure) { if (!publishing) for (int i = 0; i < attempted; i++) { try { await write(Key(item, i), "*NULL*").ConfigureAwait(false); } catch { } } ExceptionDispatchInfo.Capture(failure).Throw(); throw new InvalidOperationException("云端备份未完成。"); }
            }
        }
        public sealed partial class PatentWindow : Window
        {
            const string BackupQuotaNotice = "Quicker 免费版的云端存储容量和每日调用额度有限，";
            const string LocalBackupDestination = "本地备份";
            const string CloudBackupDestination = "Quicker 云端备份";
            /// <summary>
            /// Non-null while the backup window is open. The automatic-backup timer skips its ticks
            /// during that time.
            /// </summary>
            FormDialog _backupWindow;
            Task _backupWork;
            /// <summary>
            /// The automatic backup currently running. A tick starts a new one only after this one
            /// has completed.
            /// </summary>
            Task _automaticBackupWork;
            Task _backupFinalLayout;
            /// <summary>
            /// _backupFirstStart decides whether DiscoverBackupOnOpenAsync probes for earlier local
            /// and cloud backups.
            /// </summary>
            bool _backupBusy, _backupCommitting, _backupRestored, _backupFirstStart;
            /// <summary>
            /// Created once by StartBackupTimer and stopped when the window closes.
            /// </summary>
            DispatcherTimer _backupTimer;
            readonly PatentStore _store;
            readonly IStepContext _context;
            readonly Func<string, string, string, OfficialQuerySettings, CancellationToken, Task<CnipaFeeQueryResult>> _queryAsync;
            readonly OfficialQueryCoordinator _coordinator;
            readonly OfficialQueryDiagnostics _diagnostics;
            readonly OfficialLoginRecovery _loginRecovery;
            PatentLedger _ledger;
            readonly DataGrid _table;
            readonly TextBlock _emptyHint; readonly TextBox _search;
            readonly ComboBox _filter;
            readonly PasswordBox _token; readonly PasswordBox _userType;
            readonly TextBlock _status;
            readonly TextBlock _sessionHint;
            readonly TextBox _queryResult;
            readonly DockPanel _detail;
            readonly List<TextBlock> _statValues;
            readonly List<Button> _buttons;
            readonly List<Button> _detailButtons;
            Grid _likeArea; Button _likeButton, _likeClose; readonly TextBlock _likeError; bool _likeBusy;
            Button _pauseQueryButton;
            Button _resumeQueryButton;
            Button _cancelQueryButton;
            readonly TextBlock _queueStatus;
            readonly ProgressBar _queueProgress;
            DispatcherTimer _queueTimer;
            Task<IDictionary<string, object>> _manualObservation;
            int _lastQueueCompleted;
            string _lastQueueJobId;
            int _pendingQueryCount;
            int _highRiskPendingCount;
            Button _themeButton;
            int _requestVersion;
            bool _closed, _refreshing, _diagnosing;
            int _diagnosticVersion;
            bool _updatingRows;
            string _sessionDiagnostic;
            string _themeMode;
            ThemeColors _colors;
            string _appliedThemeMode;
            Task _localLoadTask;
            bool _localLoadAgain;
            bool _readingProgress;
            OfficialQueryProgress _latestProgress;
            readonly DispatcherTimer _searchDelay;
            Window _columnManager;
            readonly Dictionary<string, HashSet<string>> _columnFilters;
            readonly StackPanel _filterTokens;
            string _headerFilterSignature;
            static Style _keyboardFocusStyle;
            double _rememberedWidth, _rememberedHeight;
            bool _rememberedMaximized;
            Grid _ledgerBody;
            GridSplitter _drawerSplitter;
            ColumnDefinition _splitterColumn;
            bool _drawerPinned, _drawerSingleClick;
            double _drawerWidth;
            string _tableDensity;
            readonly TextBlock _filterSummary, _selectionCount;
            readonly List<Button> _selectionButtons;
            readonly List<Button> _selectionSecondary;
            int _selectionMode;
            StackPanel _extraFilters;
            readonly TextBlock _headingCount, _queueCount;
            readonly ContentControl _queueIcon;
            Button _compactTaskAction;
            Button _clearFilters;
            Grid _filterRow;
            readonly List<string> _quickFilterOrder;
            StackPanel _shortcutStrip;
            ScrollViewer _shortcutScroll;
            Border _insertionMark;
            Button _addShortcut;
            Grid _ledgerHeader;
            Grid _headerStats;
            StackPanel _headerTools;
            readonly Dictionary<string, Button> _statFilters;
            FormDialog _settingsWindow;
            int _settingsSessionVersion;
            string _requestedSettingsCategory;
            readonly ObservableCollection<PatentRow> _rows;
            ListCollectionView _rowView;
            readonly Dictionary<string, Button> _quickFilters;
            readonly ComboBox _typeFilter, _ownerFilter, _paymentFilter;
            readonly StackPanel _batchBar;
            Border _detailHost;
            ColumnDefinition _detailColumn;
            string _quickFilter;
            string _sortKey; bool _sortDescending;
            long _viewSaveVersion;
            bool _layoutLoaded;
            bool _applyingLayout;
            bool _loadingFilters;
            string _detailSignature;
            int _detailTab;
            int _ledgerNotificationQueued;
            bool _ledgerScrollDragging;
            bool _renderRowsAfterScroll, _refreshViewAfterScroll;
            DispatcherTimer _layoutTimer;
            readonly Dictionary<string, double> _defaultWidths;
            Button _smartQueryButton, _failureLogButton;
            readonly Stopwatch _progressDisplayClock;
            int _queuePollTicks;
            bool _showQueryTasks;
            Window _taskWindow;
            int _taskViewVersion;
            int _logFilterVersion;
            Task _pendingLogFilter;
            DataGrid _queueTable;
            ComboBox _queueFilter;
            readonly ObservableCollection<QueueRow> _queueRows;
            TextBlock _taskSummary;
            readonly TextBlock _queueResults;
            readonly WrapPanel _accountProgressPanel;
            readonly Dictionary<string, TextBlock> _accountProgressLabels;
            ProgressBar _taskProgress;
            Button _taskPause, _taskResume, _taskCancel, _taskLogin;
            TabControl _queryTaskTabs;
            TextBox _logText;
            FrameworkElement _failureEmpty;
            TextBlock _failureCount;
            readonly Dictionary<string, Button> _logScopes;
            DataGrid _failureTable;
            TextBlock _taskHint, _logHint, _compareText;
            string _unrecognizedImportLines;
            TextBox _unrecognizedImportBox;
            ComboBox _logHttp, _logFailure, _logStage, _logRawState;
            TextBox _logDate, _logPatent, _logJob;
            string _diagnosticFocusJob, _diagnosticFocusKey;
            IList<OfficialQueryDiagnosticEvent> _loadedRequestEvents;
            List<OfficialQueryDiagnosticEvent> _filteredRequestEvents;
            List<FailureChoice> _failureChoices;
            bool _loadingTaskDetails;
            int _lastQueueTextCompleted;
            bool _autoFocusFailureLog;
            readonly List<Button> _taskButtons;
            bool _startingQuery;
            Button _configureLoginButton, _openLoginPageButton;
            Button _retryAuthenticationButton;
            CancellationTokenSource _loginTestCancellation;
            bool _diagnosticWarningShown;
            bool _onlyFailedLogs, _preparingBrowser;
            Expander _advancedLogFilters;
            bool _loginSetupChecked;
            /// <summary>
            /// Multi-line text of six numbered steps joined by \n, covering browser choice,
            /// extension install, user-script and cookie permissions, and the final save-and-test.
            /// </summary>
            const string LoginSetupSteps = "1  选择浏览器模式：Chrome 或 Edge 对所有账号统一生效。填写账户类型、国知局账号和密码；保留“登录失效后自动恢复”和“使用独立浏览器环境”。密码仅保存在当前Windows用户的凭据管理器。\n" +
                "2  保存并配置浏览器：首次保存账号后会自动打开所选浏览器；也可点击“打开专用浏览器／安装扩展”。电脑需先安装所选浏览器；每个账号都在自己的专用窗口配置一次。切换浏览器后需重新配置扩展和登录，原环境保留。\n" +
                "3  安装并连接扩展：在该窗口的 getquicker.net/Download 安装入口添加 Quicker Connector，保持 Quicker 运行，点击扩展图标按提示连接本机。\n" +
                "4  开启用户脚本：Chrome 打开 chrome://extensions，Edge 打开 edge://extensions → Quicker Connector → 详情，开启“允许运行用户脚本”。没有此开关时，按Quicker说明开启扩展页“开发者模式”。\n" +
                "5  允许 cookies：点击同一窗口的 Quicker 扩展图标，在“可选权限”中允许 cookies，用于核对登录会话；无需允许全部权限，也无需填写环境名。\n" +
                "6  保存并验证：点击“保存账号并测试登录”。完整验证需先在台账添加至少一个有效申请号；空台账会提示尚未验证检索。配置完成后，日常启动、登录和检索在后台进行，官网要求人工验证时再处理。";
            Window _extensionSetupGuide;
            string _extensionSetupBrowser, _extensionSetupIncident;
            [DllImport("dwmapi.dll")]
            static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
            /// <summary>
            /// Always starts the backup timer first. Returns true when the backup center was shown
            /// or the window closed during the probes, and false otherwise.
            /// </summary>
            async Task<bool> DiscoverBackupOnOpenAsync()
            {
                StartBackupTimer();
                if (!_backupFirstStart) return false;
                List<string> old = null;
                PatentCloudIndex cloud = null;
                string problem = "";
                try
                {
                    // The folder scan reads files, so it runs on the thread pool. Any failure only
                    // records a status message.
                    old = await Task.Run(() => PatentBackup.FindOldDirectories(_store.DataDirectory));
                }
                catch
                {
                    problem = "本机旧配置查找未完成，可在备份与恢复中重试。";
                }
                // The window may have closed while awaiting. Returning here skips the cloud
                // request and any UI work.
                if (_closed) return true;
                try
                {
                    cloud = await new PatentBackupCloud(_context).ListAsync();
                }
                catch
                {
                    // A cloud failure replaces any earlier local-scan message, so only the last
                    // problem is shown.
                    problem = "云端备份暂时无法读取，可在备份与恢复中重试。";
                }
                if (_closed) return true;
                // Either source is enough to open the backup center, which receives both results.
                // The unused one may be null.
                if ((old != null && old.Count > 0) || (cloud != null && cloud.Backups.Count > 0))
                {
                    ShowBackupCenter(old, cloud, "发现以往配置。选择来源并核对摘要后恢复；也可以关闭此窗口继续使用当前台账。");
                    return true;
                }
                // A problem is reported only when nothing was found, since the backup center
                // offers the retry.
                if (problem.Length > 0) SetStatus(problem, true);
                return false;
            }
            void StartBackupTimer()
            {
                // Repeated calls are ignored, so only one timer and one Closed handler ever exist.
                if (_backupTimer != null) return;
                _backupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                _backupTimer.Tick += async (sender, e) =>
                {
                    // A tick is skipped while the window is closed, the backup window is open, or
                    // the previous automatic run has not finished. This prevents overlapping runs.
                    if (_closed || _backupWindow != null || !_automaticBackupWork.IsCompleted) return;
                    _automaticBackupWork = RunAutomaticBackupAsync(false);
                    await _automaticBackupWork;
                };
                // Stopping on Closed keeps ticks from starting backups after the window is gone.
                Closed += (sender, e) => _backupTimer.Stop();
                _backupTimer.Start();
            }
            /// <summary>
            /// Passes flush through to PatentAutomaticBackup.TryRunAsync. While the window is open,
            /// it shows the returned warning and then LastProblem as error statuses.
            /// </summary>
            async Task RunAutomaticBackupAsync(bool flush)
            {
                string warning = await PatentAutomaticBackup.TryRunAsync(_store.DataDirectory, _context, flush);
                if (!_closed && !string.IsNullOrEmpty(warning)) SetStatus(warning, true);
                if (!_closed && !string.IsNullOrEmpty(PatentAutomaticBackup.LastProblem)) SetStatus(PatentAutomaticBackup.LastProblem, true);
            }
        }
    }
}
