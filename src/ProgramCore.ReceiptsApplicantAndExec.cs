/*
 * Attaches fee receipt files to a patent, waits for the window's background work before it
 * finishes, and pulls applicant application numbers page by page from the official site.
 * AddReceiptsAsync makes sure an archive directory is known and builds one set of content hashes,
 * hashing older receipts that lack one. It then reads metadata from each new file name, copies the
 * file and saves everything in a single ledger update. ExtractApplicantAsync holds an exclusive
 * lock file, queries each requested page through a scoped request context and records any rate
 * limit. It checks every reply with ApplicantSearchPage.Parse and hands good pages to a callback;
 * Exec picks a probe, an automatic run or the window from the input mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Hashing, copying and saving run on the thread pool through Task.Run, and each ledger
            /// call returns a ledger that replaces _ledger.
            /// </summary>
            private async Task AddReceiptsAsync(PatentRecord patent, string[] paths)
            {
                var batch = new ImportBatch { Window = this, patent = patent };
                string directory = _ledger.ReceiptArchiveDirectory;
                // With no remembered directory the user must pick a rooted path; cancelling the
                // dialog ends the whole add before any file is read or copied.
                if (string.IsNullOrWhiteSpace(directory))
                {
                    var dialog = NewDialog("选择票据归档目录");
                    dialog.AddInfo("票据将复制归档，保留原文件；目录记住后无需重复填写。");
                    dialog.AddText("archive", "归档目录", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "专利票据归档"));
                    dialog.Validate = f => string.IsNullOrWhiteSpace(f.Value("archive")) || !System.IO.Path.IsPathRooted(f.Value("archive")) ? "请输入完整目录路径。" : null;
                    if (dialog.ShowDialog() != true) return;
                    directory = dialog.Value("archive").Trim();
                    // The directory is saved before any file is handled, so it stays remembered
                    // even if every file is later skipped; if saving fails, nothing is added.
                    try { var archive = new ArchiveDirectoryUpdate { archiveToSave = directory, Merge = batch }; _ledger = await Task.Run(() => archive.SaveArchiveDirectory()); }
                    catch (Exception ex) { SetStatus("归档目录未能保存：" + ex.Message, true); return; }
                }
                // Because HashSet.Add returns false for a repeat, two identical files in the same
                // batch are also caught, not only files already linked.
                var existingHashes = new HashSet<string>((patent.Receipts ?? new List<ReceiptRecord>()).Select(r => r.ContentHash).Where(s => !String.IsNullOrWhiteSpace(s)));
                var legacyHashes = new Dictionary<string, string>();
                // Older receipts without a stored hash are hashed from their resolved path, keyed
                // by Id for later write-back; a failure such as a missing file is ignored, so that
                // receipt simply cannot match.
                foreach (var old in (patent.Receipts ?? new List<ReceiptRecord>()).Where(r => String.IsNullOrWhiteSpace(r.ContentHash)))
                {
                    try { string h = await Task.Run(() => Sha256(PatentStore.ResolvePath(old.LocalPath))); existingHashes.Add(h); legacyHashes[old.Id] = h; }
                    catch { }
                }
                var prepared = new List<ReceiptRecord>();
                var skipped = new List<string>();
                foreach (var file in paths ?? new string[0])
                {
                    try
                    {
                        string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                        // Only the lower-cased extension is checked, so ".PDF" passes and file
                        // content is not inspected.
                        if (!new[] { ".pdf", ".png", ".jpg", ".jpeg" }.Contains(ext)) { skipped.Add(System.IO.Path.GetFileName(file) + "：仅支持PDF或图片"); continue; }
                        string hash = await Task.Run(() => Sha256(file));
                        // A file is skipped if its hash was already seen (existing, older or
                        // earlier in this batch) or if its exact path is already linked, compared
                        // case-insensitively.
                        if (!existingHashes.Add(hash) || (patent.Receipts ?? new List<ReceiptRecord>()).Any(r => string.Equals(r.LocalPath, file, StringComparison.OrdinalIgnoreCase)))
                        { skipped.Add(System.IO.Path.GetFileName(file) + "：已关联"); continue; }
                        string name = System.IO.Path.GetFileNameWithoutExtension(file);
                        // Year is 1 to 99 with no leading zero, for example "第 3 年" gives 3; no
                        // match leaves 0.
                        var yearMatch = Regex.Match(name, @"第\s*([1-9][0-9]?)\s*年");
                        int year = yearMatch.Success ? int.Parse(yearMatch.Groups[1].Value) : 0;
                        // Takes 6 to 30 letters, digits or hyphens after one of the three labels,
                        // for example "票据号_AB12345" gives "AB12345".
                        var receiptNumberMatch = Regex.Match(name, @"(?:票据号|发票号|收据号)[_\s：:]*([A-Za-z0-9-]{6,30})");
                        // The lookarounds stop a match inside a longer digit run; "2024.03.15"
                        // becomes "2024-03-15", and TryParseExact turns an impossible date such as
                        // 2024-02-30 into null.
                        var dateMatch = Regex.Match(name, @"(?<!\d)(20\d{2})[-_.年](\d{2})[-_.月](\d{2})(?!\d)");
                        DateTime? issued = dateMatch.Success && DateTime.TryParseExact(dateMatch.Groups[1].Value + "-" + dateMatch.Groups[2].Value + "-" + dateMatch.Groups[3].Value,
                            "yyyy-MM-dd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedIssued) ? parsedIssued : (DateTime?)null;
                        string local = file;
                        // LocalPath points at the archived copy, and the original file is left in
                        // place; its name survives only in Notes.
                        if (!string.IsNullOrWhiteSpace(directory)) local = await Task.Run(() => new ReceiptArchiveCopier { archive = directory, year = year, name = name, ext = ext, HashMatcher = new FileHashMatcher { file = file, MergeContext = batch } }.CopyReceiptToArchive());
                        prepared.Add(new ReceiptRecord
                        {
                            LocalPath = local,
                            YearNo = year,
                            ReceiptNumber = receiptNumberMatch.Success ? receiptNumberMatch.Groups[1].Value : "",
                            IssuedAt = issued,
                            ContentHash = hash,
                            Notes = "文件名识别结果待核实；原文件：" + System.IO.Path.GetFileName(file)
                        });
                    }
                    catch (Exception ex) { skipped.Add(System.IO.Path.GetFileName(file) + "：" + ex.Message); }
                }
                if (prepared.Count > 0)
                {
                    try
                    {
                        // Association and the older-hash write-back happen in one background call
                        // that yields a single new ledger. Older hashes are written only when at
                        // least one new receipt was prepared, and only blank hashes are filled.
                        batch.prepared = prepared; batch.legacyHashes = legacyHashes;
                        _ledger = await Task.Run(() => batch.MergeReceipts());
                        // _closed guards against the window having closed during the awaits.
                        if (!_closed) RenderRows();
                    }
                    catch (Exception ex) { skipped.Add("关联保存失败，已复制文件保留供恢复：" + ex.Message); }
                }
                // All skip reasons go into one error status line.
                if (!_closed && skipped.Count > 0) SetStatus(string.Join("；", skipped), true);
            }

            /// <summary>
            /// Waits in three-minute rounds until the coordinator reports idle, with no upper
            /// limit. It then awaits manual observation, ignoring its errors, followed by the
            /// backup tasks in order. A final automatic backup runs if none was restored, and
            /// _token and _userType are cleared only after all of this has finished.
            /// </summary>
            internal async Task DrainBackgroundWorkAsync()
            {
                if (_coordinator != null)
                {
                    while (!await _coordinator.WaitForIdleAsync(TimeSpan.FromMinutes(3))) { }
                }
                if (_manualObservation != null)
                {
                    try { await _manualObservation; }
                    catch { }
                }
                // Unlike _manualObservation, a fault in these awaited tasks propagates to the
                // caller.
                await _backupWork;
                await _automaticBackupWork;
                await _backupFinalLayout;
                if (!_backupRestored) await RunAutomaticBackupAsync(true);
                _token.Clear();
                _userType.Clear();
            }
        }

        /// <summary>
        /// One validated page of application numbers with the page index, page count and total;
        /// Parse assumes 50 records per page.
        /// </summary>
        public sealed class ApplicantSearchPage
        {
            public List<string> Numbers = new List<string>();
            public int Page;
            public int Pages;
            public int Total;

            /// <summary>
            /// The reply is unwrapped in three levels: the outer reply must be received with HTTP
            /// and service code 200, its body holds an envelope, and the envelope's data holds the
            /// frame.
            /// </summary>
            public static ApplicantSearchPage Parse(string raw, int page)
            {
                var result = new OfficialBrowserReply(raw);
                if (result.State != "response_received" || result.Integer("httpStatus") != 200 || result.Integer("serviceCode") != 200)
                    throw new System.IO.InvalidDataException("官网未返回有效查询结果，请检查登录状态或稍后继续提取。");
                var envelope = new OfficialBrowserReply(result.Text("body"));
                var frame = new OfficialBrowserReply(envelope.Text("data"));
                int total;
                int pages;
                // Pages must equal total divided by 50 rounded up, computed in long: total 101
                // gives (101+49)/50 = 3, and total 0 gives 0.
                if (!CnipaClient.TryParseInt32Value(frame.Text("total"), out total) || total < 0 ||
                    !CnipaClient.TryParseInt32Value(frame.Text("pages"), out pages) || pages < 0 || pages != (int)((total + 49L) / 50L))
                    throw new System.IO.InvalidDataException("官网分页总数无法核对，未推进页码。");
                var records = new CnipaClient.JsonScanner(frame.Text("records"));
                var root = records.ParseDocument();
                if (root.Kind != '[') throw new System.IO.InvalidDataException("官网申请号列表格式异常，未推进页码。");
                var items = records.GetArrayItems(root);
                // The expected count is 50, or fewer on the last page, and never below 0: total
                // 101 gives 1 on page 3 and 0 on page 4. A mismatch rejects the page instead of
                // accepting a partial one.
                int expected = (int)Math.Max(0, Math.Min(50L, total - (page - 1L) * 50L));
                if (items.Count != expected) throw new System.IO.InvalidDataException("本页条数与官网总数不符，请重试本页。");
                var parsed = new ApplicantSearchPage { Page = page, Pages = pages, Total = total };
                foreach (var sourceRaw in items)
                {
                    var source = new OfficialBrowserReply(sourceRaw);
                    var number = PatentStore.NormalizeApplicationNumber(source.StringValue("zhuanlisqh"));
                    // After normalization a number must be 8 or 12 digits plus a final digit or X;
                    // one bad number rejects the whole page.
                    if (!Regex.IsMatch(number ?? "", "^(?:\\d{8}|\\d{12})[\\dX]$")) throw new System.IO.InvalidDataException("本页包含无法识别的申请号，未推进页码。");
                    parsed.Numbers.Add(number);
                }
                return parsed;
            }
        }

        public static partial class ActionEntry
        {
            /// <summary>
            /// Reads at most 10 consecutive pages, first through last, for a name of up to 200
            /// characters, passing each page to received as soon as it is checked.
            /// </summary>
            internal static async Task ExtractApplicantAsync(IStepContext context, PatentStore store, OfficialLoginRecovery recovery,
                string name, int first, int last, Action<ApplicantSearchPage> received, CancellationToken cancel)
            {
                if (context == null) throw new System.InvalidOperationException("当前没有可用的动作浏览器会话。");
                if (string.IsNullOrWhiteSpace(name) || name.Length > 200 || first < 1 || last < first || last - first >= 10)
                    throw new System.ArgumentException("请输入申请人名称，每批选择连续1至10页。");
                // Opening the lock file with FileShare.None excludes other holders, including
                // other processes; an IOException means one is running, and disposing the stream
                // at the end releases it.
                System.IO.FileStream owner;
                try
                {
                    owner = new System.IO.FileStream(System.IO.Path.Combine(store.DataDirectory, "official-query-worker.lock"),
                        System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                }
                catch (System.IO.IOException)
                {
                    throw new System.InvalidOperationException("官网查询任务正在运行，请暂停并等待当前请求结束后再提取。");
                }
                using (owner)
                {
                    var states = new OfficialQueryStateStore(store.DataDirectory);
                    var options = states.Load().Settings.Copy();
                    options.Validate();
                    var scope = new OfficialRequestContext(System.Guid.NewGuid().ToString("N"), "", false,
                        new OfficialHttpScheduler(store.DataDirectory, null), new OfficialQueryDiagnostics(store.DataDirectory), null,
                        () => cancel.IsCancellationRequested);
                    // Applicant names are carried only in this ephemeral request scope, never in the query input.
                    new OfficialAccountRouter(states).Bind(scope, options, options.DefaultAccountId, false);
                    scope.LoginRecovery = recovery;
                    scope.ApplicantSearchName = name;
                    // The request scope, including the applicant name and current page, reaches
                    // QueryBrowserWithAccountRouterCoreAsync only through options.
                    options.RequestContext = scope;
                    // total detects the site total changing between pages, and signatures detects
                    // the same page content coming back twice.
                    int? total = null;
                    var signatures = new HashSet<string>(StringComparer.Ordinal);
                    try
                    {
                        for (int page = first; page <= last; page++)
                        {
                            cancel.ThrowIfCancellationRequested();
                            scope.ApplicantSearchPage = page;
                            var attempt = await QueryBrowserWithAccountRouterCoreAsync(context, "", "search", options.RequestTimeoutSeconds, options,
                                cancel).ConfigureAwait(false);
                            var evidence = attempt.Event;
                            // Any 429 or positive Retry-After sets a wait clamped to 60 to 86400
                            // seconds: Retry-After 30 becomes 60, and a bare 429 gives 60. The
                            // stored limit is only extended, never shortened, and the reply is
                            // still parsed afterwards.
                            if (evidence.HttpStatus == 429 || evidence.ServiceCode == 429 || (evidence.RetryAfterSeconds ?? 0) > 0)
                            {
                                int seconds = Math.Max(60, Math.Min(86400, evidence.RetryAfterSeconds ?? 60));
                                states.Update(s =>
                                {
                                    var until = DateTime.UtcNow.AddSeconds(seconds);
                                    if (!s.RateLimitUntilUtc.HasValue || s.RateLimitUntilUtc.Value < until)
                                    {
                                        s.RateLimitUntilUtc = until;
                                        s.RateLimitReason = "applicant_search_rate_limit";
                                    }
                                }, false, false);
                            }
                            ApplicantSearchPage parsed;
                            try { parsed = ApplicantSearchPage.Parse(attempt.Raw, page); }
                            catch { scope.Record(evidence, "failed", "preserved"); throw; }
                            scope.Record(evidence, "ok", "preserved");
                            cancel.ThrowIfCancellationRequested();
                            if (total.HasValue && total.Value != parsed.Total)
                                throw new System.IO.InvalidDataException("查询期间官网总数发生变化，请重新选择页段核对；已取得的号码保留。");
                            total = parsed.Total;
                            // Empty pages are not checked for repeats.
                            if (parsed.Numbers.Count > 0 && !signatures.Add(string.Join("|", parsed.Numbers)))
                                throw new System.IO.InvalidDataException("官网返回了重复页面，请稍后重试本页。");
                            // Each page is delivered before the next query, so numbers already
                            // received survive a later failure.
                            received(parsed);
                            // Stops early once the site's last page is reached, even if last is
                            // higher.
                            if (page >= parsed.Pages) break;
                        }
                    }
                    catch (OfficialLoginStoppedException error)
                    {
                        throw new System.InvalidOperationException("官网连接或登录未完成（" + error.State + "）。请检查默认查询账号后继续，已提取号码保留。");
                    }
                    finally { scope.ReleaseLoginTurn(); }
                }
            }
            public static Task<string> Exec(IStepContext context)
            {
                // The three check modes are matched after trimming and ignoring case, but the
                // automatic modes must match exactly; an AutoRun host trigger also starts an
                // automatic run, and anything else opens the window.
                string mode = Convert.ToString(context.GetVarValue("quicker_in_param")) ?? string.Empty;
                if (string.Equals(mode.Trim(), "--selfcheck", StringComparison.OrdinalIgnoreCase)) return Task.FromResult("已完成脚本入口检查");
                if (string.Equals(mode.Trim(), "--authcheck", StringComparison.OrdinalIgnoreCase))
                {
                    var probe = context.RunSp("探测官网会话", DiagnosticBrowserInputs(ResolveDataDirectory(context)));
                    object code;
                    // Returns the probe's "probe" value as text, or a fixed fallback code when
                    // there is no result.
                    return Task.FromResult(probe != null && probe.TryGetValue("probe", out code) && code != null ? Convert.ToString(code) : "browser_probe_no_result");
                }
                if (string.Equals(mode.Trim(), "--feecheck", StringComparison.OrdinalIgnoreCase))
                {
                    var probe = context.RunSp("探测官网费用会话", DiagnosticBrowserInputs(ResolveDataDirectory(context)));
                    object code;
                    return Task.FromResult(probe != null && probe.TryGetValue("probe", out code) && code != null ? Convert.ToString(code) : "fee_probe_no_result");
                }
                var store = new PatentStore(ResolveDataDirectory(context));
                if (string.Equals(Convert.ToString(context.GetVarValue("hostTrigger")), "AutoRun", StringComparison.OrdinalIgnoreCase) ||
                    new[] { "--scan", "--smart-auto", "--smart-startup", "--smart-interval" }.Contains(mode.Trim()))
                    return RunAutomaticAsync(store, context, mode.Trim(), Dispatcher.CurrentDispatcher);
                return OpenWindowAsync(store, context, Dispatcher.CurrentDispatcher);
            }
        }
    }
}
