/*
 * Supplies the small handler and closure objects behind the patent fee ledger window. Each class
 * holds the state one callback needs and forwards to PatentWindow or to the ledger store. Ledger
 * writes go through Window._store.Update with a callback kept in a field on first use, so repeated
 * saves reuse one delegate and read the object's current fields when it runs. Receipt pieces hash
 * files with SHA-256, copy them into a per-application, per-year archive folder and merge them by
 * content hash, so one file is stored once. Diagnostic filtering and login-account checks read
 * filter fields and dialog state at call time, so these must be set before a predicate runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PatentRuntime {
public static partial class ProgramCore {

public sealed partial class PatentWindow : Window {

    /// <summary>
    /// Static delegate slots typed for the window's grid, ledger and diagnostic lambdas, plus
    /// instance methods on the single Instance that such slots can point at. Because the slots are
    /// static, every one is shared by all windows in the process.
    /// </summary>
    internal sealed class ColumnLayoutDelegates {
        public static Func<Window, bool> WindowFilter;
        public static Func<PatentCloudVersion, string> CloudVersionLabel;
        public static Func<PatentCloudVersion, string> CloudVersionKey;
        public static Func<string, string> StringNormalizer;
        public static Func<string, string> StringFormatter;
        public static Func<FeeRecord, bool> FeeRecordFilter;
        public static Func<FeeRecord, DateTime?> FeePaymentDateSelector;
        public static Func<PatentRecord, string> PatentKeySelector;
        public static Func<OfficialQueryDiagnosticEvent, bool> ErrorEventPredicate;
        public static Func<OfficialQueryDiagnosticEvent, bool> ManualEventPredicate;
        public static Func<FeeRecord, bool> FeeUnpaidFilter;
        public static Func<FeeRecord, bool> FeeOpenFilter;
        public static Func<FeeRecord, bool> FeeDueFilter;
        public static Func<CnipaPenaltyTier, bool> PenaltyTierFilter;
        public static Func<CnipaPenaltyTier, bool> PenaltyTierYearFilter;
        public static Func<DecisionRecord, DateTime> DecisionDateSelector;
        public static Func<DataGridColumn, bool> ColumnVisibleFilter;
        public static Action ReloadAction;
        public static Action RefreshAction;
        public static Action ClearAction;
        public static Func<FeeRecord, bool> FeeCurrentFilter;
        public static Func<KeyedRecord<string, FeeRecord>, int> KeyedRecordCount;
        public static Func<IGrouping<int, KeyedRecord<string, FeeRecord>>, int> GroupYearSelector;
        public static Func<KeyedRecord<string, FeeRecord>, string> KeyedRecordKeySelector;
        public static Func<IGrouping<string, KeyedRecord<string, FeeRecord>>, KeyedRecord<string, FeeRecord>> GroupFirstSelector;
        public static Func<KeyedRecord<string, FeeRecord>, decimal> KeyedRecordAmount;
        public static Func<KeyValuePair<string, int>, int> PairCountSelector;
        public static Func<KeyValuePair<string, int>, int> PairValueSelector;
        public static Func<DataGridColumn, bool> ColumnHeaderFilter;
        public static Func<string, string> TextTrimmer;
        public static Func<string, string> TextLowerer;
        public static RoutedEventHandler RowClickHandler;
        public static RoutedEventHandler ResetHandler;
        public static CustomPopupPlacementCallback PopupPlacementCallback;
        public static Func<DataGridColumn, bool> HiddenColumnFilter;
        public static Action ApplyAction;
        public static RoutedEventHandler SaveViewHandler;
        public static RoutedEventHandler DeleteViewHandler;
        public static Func<DataGridColumn, bool> ResizableColumnFilter;
        public static Func<string, bool> NonEmptyTextFilter;
        public static Func<string, string> TextNormalizer;
        public static Func<string, string> TextTruncator;
        public static Func<string, string> TextCompactor;
        public static Func<FeeRecord, string> FeeLabelSelector;
        public static Func<FeeRecord, bool> FeeActiveFilter;
        public static Func<FeeRecord, int> FeeYearSelector;
        public static Func<IGrouping<int, FeeRecord>, int> GroupYearCountSelector;
        public static Func<FeeRecord, DateTime?> FeeStartDateSelector;
        public static Func<FeeRecord, DateTime?> FeeEndDateSelector;
        public static Func<CnipaPenaltyTier, bool> PenaltyTierActiveFilter;
        public static DragEventHandler FileDropHandler;
        public static Func<PatentChange, DateTime> ChangeTimestampSelector;
        public static Func<DecisionRecord, DateTime> DecisionTimestampSelector;
        public static Func<OfficialFeeEvidenceRecord, DateTime> EvidenceTimestampSelector;
        public static Func<DateTime, DateTime> DateIdentity;
        public static Action SaveLayoutAction;
        public static Func<LedgerColumnLayout, bool> LayoutVisibleFilter;
        public static Func<LedgerColumnLayout, string> LayoutKeySelector;
        public static Func<IGrouping<string, LedgerColumnLayout>, LedgerColumnLayout> LayoutGroupFirstSelector;
        public static Func<LedgerColumnLayout, int> LayoutOrderSelector;
        public static Func<DataGridColumn, bool> ColumnSortableFilter;
        public static Func<DataGridColumn, bool> ColumnReadOnlyFilter;
        public static Func<LedgerColumnLayout, bool> LayoutWidthFilter;
        public static Func<DataGridColumn, bool> ColumnFrozenFilter;
        public static Func<DataGridColumn, int> ColumnDisplayOrder;
        public static Func<DataGridColumn, string> ColumnSortKey;
        public static Func<DataGridColumn, LedgerColumnLayout> ColumnToLayout;
        public static Func<LedgerSavedView, bool> SavedViewActiveFilter;
        public static Func<KeyValuePair<string, HashSet<string>>, LedgerSavedFilter> FilterFromPairSelector;
        public static Func<DataGridColumn, LedgerColumnLayout> ColumnToLayoutSelector;
        public static Func<LedgerColumnLayout, bool> LayoutSelectedFilter;
        public static Func<LedgerColumnLayout, string> LayoutLabelSelector;
        public static Func<IGrouping<string, LedgerColumnLayout>, LedgerColumnLayout> LayoutGroupPicker;
        public static Func<LedgerColumnLayout, int> LayoutIndexSelector;
        public static Func<ReceiptRecord, string> ReceiptHashSelector;
        public static Func<string, bool> HashTextFilter;
        public static Func<ReceiptRecord, bool> ReceiptHashEmptyFilter;
        public static RoutedEventHandler ReceiptDoubleClickHandler;
        public static Func<OfficialAccountProgress, string> OfficialProgressLabel;
        public static Func<OfficialQueryItem, bool> QueryItemFilter;
        public static Func<string, bool> TextPresenceFilter;
        public static Func<string, bool> TextEmptyFilter;
        public static Func<OfficialQueryItem, bool> QueryItemStatusFilter;
        public static Func<OfficialAccountProfile, string> ProfileLabelSelector;
        public static Func<string, OfficialAccountProfile> ProfileFromIdSelector;
        public static Func<OfficialQueryDiagnosticEvent, bool> DiagnosticLoginFilter;
        public static Func<OfficialQueryDiagnosticEvent, DateTime> DiagnosticTimeSelector;
        public static Func<OfficialAccountProfile, string> ProfileIdSelector;
        public static Func<FileInfo, bool> FileExistsFilter;
        public static Func<FileInfo, DateTime> FileWriteTimeSelector;
        /// <summary>
        /// Single shared receiver for the instance methods below; the class has no instance fields,
        /// so every caller gets the same behaviour.
        /// </summary>
        public static readonly ColumnLayoutDelegates Instance = new ColumnLayoutDelegates();

        internal bool IsFeeRecordPresent(FeeRecord f) {
            return f != null;
        }

        internal int GetFeeYearNo(FeeRecord f) {
            return f.YearNo;
        }

        internal int GetGroupKey(IGrouping<int, FeeRecord> g) {
            return g.Key;
        }

        internal DateTime? GetFeePaymentDate(FeeRecord f) {
            return f.PaymentDate;
        }

        internal DateTime? GetFeeDueDate(FeeRecord f) {
            return f.DueDate;
        }

        /// <summary>
        /// Matches only the tier with YearNo 0, which MatchesPenaltyYear in FeeYearGroupContext
        /// never matches because it requires a positive year.
        /// </summary>
        internal bool IsFirstYearPenalty(CnipaPenaltyTier t) {
            return t.YearNo == 0;
        }

        /// <summary>
        /// Offers a copy effect only when the drag carries files; any other data gets None, and
        /// marking the event handled keeps the effect set here.
        /// </summary>
        internal void OnFileDragOver(object sender, DragEventArgs e) {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        internal DateTime GetChangeTime(PatentChange c) {
            return c.AtUtc;
        }

        internal DateTime GetDecisionTime(DecisionRecord d) {
            return d.DecidedAtUtc;
        }

        internal DateTime GetEvidenceLastSeen(OfficialFeeEvidenceRecord e) {
            return e.LastSeenAtUtc;
        }

        internal DateTime GetDateValue(DateTime d) {
            return d;
        }

        /// <summary>
        /// Captures a column for saving, with SortMemberPath as the key and DisplayIndex as the
        /// order. Width prefers the rendered width when it is at least 65, else the declared width
        /// value: a column rendered at 120 saves 120, while one with ActualWidth 0 (not yet laid
        /// out) saves its Width.Value.
        /// </summary>
        internal LedgerColumnLayout CreateLedgerColumnLayout(DataGridColumn c) {
            return new LedgerColumnLayout { Key = c.SortMemberPath, Visible = c.Visibility == Visibility.Visible, Width = c.ActualWidth >= 65d ? c.ActualWidth : c.Width.Value, Order = c.DisplayIndex };
        }

        /// <summary>
        /// Returns null when the "archive" field is non-blank and rooted, and otherwise a message
        /// asking for a full directory path; so "D:\Receipts" passes while "Receipts" or spaces are
        /// rejected.
        /// </summary>
        internal string ValidateArchiveDirectory(FormDialog f) {
            if (!string.IsNullOrWhiteSpace(f.Value("archive")) && Path.IsPathRooted(f.Value("archive"))) return null;
            return "请输入完整目录路径。";
        }

        internal string GetReceiptHash(ReceiptRecord r) {
            return r.ContentHash;
        }

        internal bool IsNonBlankText(string s) {
            return !string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        /// True for receipts with no stored hash, which are the ones ImportBatch fills from
        /// legacyHashes.
        /// </summary>
        internal bool IsReceiptHashMissing(ReceiptRecord r) {
            return string.IsNullOrWhiteSpace(r.ContentHash);
        }

        internal string GetProfileId(OfficialAccountProfile p) {
            return p.Id;
        }

        internal OfficialAccountProfile GetDraftProfile(LoginProfileDraft d) {
            return d.Profile;
        }

        /// <summary>
        /// Builds a disabled placeholder for an account id no longer in the list, so it can still
        /// be shown but fails the Enabled check in IsSelectableDraft.
        /// </summary>
        internal OfficialAccountProfile CreateRemovedProfile(string id) {
            return new OfficialAccountProfile { Id = id, Name = "已移除的账号", Enabled = false };
        }

        /// <summary>
        /// Exact, case-sensitive match on the raw state; no other login state counts.
        /// </summary>
        internal bool IsLoginVerifiedEvent(OfficialQueryDiagnosticEvent e) {
            return e.RawState == "login_verified";
        }

        internal DateTime GetEventTimeUtc(OfficialQueryDiagnosticEvent e) {
            return e.TimeUtc;
        }

        /// <summary>
        /// Labels are one-based: index 0 for a profile named A gives "1 · A".
        /// </summary>
        internal string FormatDraftLabel(LoginProfileDraft d, int i) {
            return (i + 1) + " · " + d.Profile.Name;
        }
    }

    /// <summary>
    /// Per-patent closure for the detail tabs: each handler forwards the captured Patent to a
    /// PatentWindow action, so Window and Patent must be set before any handler is attached.
    /// </summary>
    internal sealed class DetailTabsContext {
        public PatentWindow Window;
        public PatentRecord Patent;
        public Func<IGrouping<int, FeeRecord>, int> GroupRankSelector;

        internal void OnUseRecordEdit(object sender, RoutedEventArgs e) {
            Window.UseRecord(Patent, Window.EditPatent);
        }

        internal void OnRestoreMetadataClick(object sender, RoutedEventArgs e) {
            Window.RestoreOfficialMetadata(Patent);
        }

        internal void OnCopyApplicationNumberClick(object sender, RoutedEventArgs e) {
            Clipboard.SetText(Patent.ApplicationNumber);
        }

        /// <summary>
        /// Orders annual-fee groups with the current year first (0), future years next (1) and past
        /// years last (2). If CurrentAnnualYear gives 5 for today, group 5 ranks 0, group 7 ranks 1
        /// and group 3 ranks 2. DateTime.Today is read on every call, so a sort that spans midnight
        /// may rank against two dates.
        /// </summary>
        internal int GetAnnualYearRank(IGrouping<int, FeeRecord> g) {
            return g.Key == PatentRiskCalculator.CurrentAnnualYear(Patent, DateTime.Today) ? 0 : g.Key > PatentRiskCalculator.CurrentAnnualYear(Patent, DateTime.Today) ? 1 : 2;
        }

        internal void OnUseRecordManualPayment(object sender, RoutedEventArgs e) {
            Window.UseRecord(Patent, Window.AddManualPayment);
        }

        /// <summary>
        /// Marks the drop handled before checking its format, so non-file drops are swallowed
        /// without action; file paths go to AttachReceiptsAsync as dropped. Because the method is
        /// async void, a failure in the import is not returned to the caller.
        /// </summary>
        internal async void OnReceiptsDropped(object sender, DragEventArgs e) {
            e.Handled = true;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            await Window.AttachReceiptsAsync(Patent, (string[])e.Data.GetData(DataFormats.FileDrop));
        }

        internal void OnUseRecordAddReceipt(object sender, RoutedEventArgs e) {
            Window.UseRecord(Patent, Window.AddReceipt);
        }
    }

    /// <summary>
    /// Matches official data to one year's fee group, whose Key is the annual year number.
    /// </summary>
    internal sealed class FeeYearGroupContext {
        public IGrouping<int, FeeRecord> group;
        public Func<CnipaPenaltyTier, bool> PenaltyMatchFilter;
        public Func<OfficialFeeEvidenceRecord, bool> EvidenceMatchFilter;

        internal bool MatchesAssessmentYear(CnipaYearAssessment y) {
            return y.YearNo == group.Key;
        }

        /// <summary>
        /// Also requires a positive key, so a group keyed 0 never picks up a penalty tier; the
        /// year-0 tier is reached through IsFirstYearPenalty instead.
        /// </summary>
        internal bool MatchesPenaltyYear(CnipaPenaltyTier t) {
            return t.YearNo == group.Key && group.Key > 0;
        }

        /// <summary>
        /// Evidence counts when its raw JSON text contains the fee type of any fee in the group as
        /// a plain substring, not a parsed field. Fees with an empty FeeType are skipped, and
        /// evidence without RawJson never matches.
        /// </summary>
        internal bool HasMatchingFeeType(OfficialFeeEvidenceRecord e) {
            return e.RawJson != null && group.Any(f => !string.IsNullOrEmpty(f.FeeType) && e.RawJson.Contains(f.FeeType));
        }
    }

    internal sealed class ReceiptItemContext {
        public ReceiptRecord receipt;
        public DetailTabsContext Owner;

        /// <summary>
        /// Opens only on the second click of a double click; the first click reaching this handler
        /// does nothing.
        /// </summary>
        internal void OnReceiptDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.ClickCount == 2) Owner.Window.OpenReceipt(receipt);
        }

        /// <summary>
        /// A receipt with no local path puts an empty string on the clipboard.
        /// </summary>
        internal void CopyReceiptPath() {
            Clipboard.SetText(receipt.LocalPath ?? "");
        }

        internal void OnOpenReceiptClick(object sender, RoutedEventArgs e) {
            Owner.Window.OpenReceipt(receipt);
        }

        internal void OnLocateReceiptClick(object sender, RoutedEventArgs e) {
            Owner.Window.LocateReceipt(receipt);
        }

        internal void OnEditReceiptClick(object sender, RoutedEventArgs e) {
            Owner.Window.EditReceipt(Owner.Patent, receipt);
        }
    }

    /// <summary>
    /// Saves the grid's view settings with a version stamp; saveVersion holds the value of
    /// Window._viewSaveVersion at the moment snapshot was taken.
    /// </summary>
    internal sealed class LayoutSaveState {
        public PatentWindow Window;
        public long saveVersion;
        public LedgerViewSettings snapshot;
        public Action<PatentLedger> ApplySnapshotCallback;

        internal PatentLedger SaveViewSettings() {
            return Window._store.Update(ApplySnapshotCallback ?? (ApplySnapshotCallback = ApplySnapshotIfCurrent));
        }

        /// <summary>
        /// Writes snapshot only if no newer save has bumped the window counter since. A snapshot
        /// stamped 3 that runs after the counter reached 4 leaves the ledger unchanged, so the last
        /// requested view wins. Interlocked.Read gives an untorn 64-bit read of the shared counter.
        /// </summary>
        internal void ApplySnapshotIfCurrent(PatentLedger l) {
            if (saveVersion == Interlocked.Read(ref Window._viewSaveVersion)) l.Settings.View = snapshot;
        }
    }

    internal sealed class SavedViewReplacement {
        public string replacedId;
        public LedgerSavedView snapshot;
        public Func<LedgerSavedView, bool> ViewIdMatcher;
    }

    internal sealed class SavedViewUpserter {
        public List<LedgerSavedView> saved;
        public SavedViewReplacement Replacement;

        /// <summary>
        /// Upserts the saved view by id inside a store update. A view with replacedId keeps its
        /// stored Id and is put back at the same index, so list order is kept; otherwise the
        /// snapshot is appended. saved receives a copy of the list for use after the update, and
        /// the matcher, made once, reads replacedId when it runs.
        /// </summary>
        internal void ApplyViewReplacement(PatentLedger l) {
            // A ledger with no list yet gets an empty one, so its first save always appends.
            if (l.Settings.SavedViews == null) l.Settings.SavedViews = new List<LedgerSavedView>();
            var matcher = Replacement.ViewIdMatcher ?? (Replacement.ViewIdMatcher = v => v.Id == Replacement.replacedId);
            var existing = l.Settings.SavedViews.FirstOrDefault(matcher);
            if (existing != null) {
                Replacement.snapshot.Id = existing.Id;
                l.Settings.SavedViews[l.Settings.SavedViews.IndexOf(existing)] = Replacement.snapshot;
            } else {
                l.Settings.SavedViews.Add(Replacement.snapshot);
            }
            saved = l.Settings.SavedViews.ToList();
        }
    }

    /// <summary>
    /// Carries one patent's prepared receipts and the hashes computed for its older receipts into a
    /// single store update.
    /// </summary>
    internal sealed class ImportBatch {
        public PatentWindow Window;
        public PatentRecord patent;
        public Dictionary<string, string> legacyHashes;
        public List<ReceiptRecord> prepared;
        public Action<PatentLedger> MergeCallback;

        internal PatentLedger MergeReceipts() {
            return Window._store.Update(MergeCallback ?? (MergeCallback = MergeReceiptsIntoLedger));
        }

        /// <summary>
        /// Backfills hashes first, so older receipts take part in the duplicate check that follows;
        /// only blank hashes are filled, from legacyHashes keyed by receipt Id. A prepared receipt
        /// is added only if no receipt on the record has the same ContentHash, including ones added
        /// earlier in this loop, so two dropped copies of one file add a single receipt.
        /// </summary>
        internal void MergeReceiptsIntoLedger(PatentLedger l) {
            var record = Require(l, patent.ApplicationNumber);
            foreach (var existing in record.Receipts) {
                if (string.IsNullOrWhiteSpace(existing.ContentHash) && legacyHashes.ContainsKey(existing.Id)) existing.ContentHash = legacyHashes[existing.Id];
            }
            foreach (var receipt in prepared) {
                if (!record.Receipts.Any(r => r.ContentHash == receipt.ContentHash)) record.Receipts.Add(receipt);
            }
        }
    }

    internal sealed class ArchiveDirectoryUpdate {
        public string archiveToSave;
        public ImportBatch Merge;
        public Action<PatentLedger> ArchiveCallback;

        internal PatentLedger SaveArchiveDirectory() {
            return Merge.Window._store.Update(ArchiveCallback ?? (ArchiveCallback = ApplyArchiveDirectory));
        }

        internal void ApplyArchiveDirectory(PatentLedger l) {
            l.ReceiptArchiveDirectory = archiveToSave;
        }
    }

    internal sealed class HashRequest {
        public ReceiptRecord old;

        /// <summary>
        /// Hashes the whole file at LocalPath with SHA-256 and returns 64 upper-case hex digits
        /// with BitConverter's dashes removed. This is the same form ComputeFileHashHex gives, so
        /// the two can be compared with ==. File.OpenRead throws if the file is gone.
        /// </summary>
        internal string ComputeReceiptHash() {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(old.LocalPath)) {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }
    }

    internal sealed class FileHashMatcher {
        public string file;
        public ImportBatch MergeContext;

        internal string ComputeFileHashHex() {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file)) {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Compares paths ordinally, ignoring case, so C:\A.pdf and c:\a.PDF count as the same
        /// file; the paths are not normalised first.
        /// </summary>
        internal bool IsSameFilePath(ReceiptRecord r) {
            return string.Equals(r.LocalPath, file, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class ReceiptArchiveCopier {
        public string archive;
        public int year;
        public string name;
        public string ext;
        public FileHashMatcher HashMatcher;

        /// <summary>
        /// Copies into archive\&lt;normalised application number&gt;\&lt;year folder&gt;: a year
        /// above 0 gives a folder named 第N年, and 0 or less goes to the 年度待核实 folder. The file name
        /// gets an underscore and the first 8 hex digits of a new GUID before ext, so "receipt"
        /// with ".pdf" becomes receipt_, eight digits, then .pdf. Copy refuses to overwrite an
        /// existing file, and the target path is returned for the new record.
        /// </summary>
        internal string CopyReceiptToArchive() {
            var folder = Path.Combine(archive, PatentStore.NormalizeApplicationNumber(HashMatcher.MergeContext.patent.ApplicationNumber), year > 0 ? "第" + year + "年" : "年度待核实");
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
            File.Copy(HashMatcher.file, target, false);
            return target;
        }
    }

    internal sealed class ReceiptHashMatcher {
        public ReceiptRecord receipt;

        internal bool MatchesReceiptHash(ReceiptRecord r) {
            return r.ContentHash == receipt.ContentHash;
        }
    }

    /// <summary>
    /// Filter values for the diagnostic log. An empty job or key means no filter on that field,
    /// while http, failure, stage and rawState each hold either a value or the "all" option text
    /// that turns that test off.
    /// </summary>
    internal sealed class DiagnosticEventFilter {
        public DateTime start;
        public string job;
        public string key;
        public string http;
        public string failure;
        public string stage;
        public bool onlyFailed;
        public string rawState;
        public Func<OfficialQueryDiagnosticEvent, bool> DiagnosticPredicate;

        /// <summary>
        /// Selects failed fee-stage events; unlike the log query, key must equal PatentKey exactly
        /// rather than be contained in it.
        /// </summary>
        internal bool MatchesFeeFailure(OfficialQueryDiagnosticEvent e) {
            return e.Stage == "fee" && e.Outcome == "failure" && (key.Length == 0 || e.PatentKey == key) && (job.Length == 0 || e.JobId == job);
        }

        /// <summary>
        /// Needs HTTP 200 and a service code of 200; a missing ServiceCode reads as 0 and fails.
        /// </summary>
        internal bool MatchesManualSuccess(OfficialQueryDiagnosticEvent e) {
            return e.Stage == "manual" && e.HttpStatus == 200 && e.ServiceCode.GetValueOrDefault() == 200 && (key.Length == 0 || e.PatentKey == key) && (job.Length == 0 || e.JobId == job);
        }
    }

    internal sealed class DiagnosticLogQuery {
        public IList<OfficialQueryDiagnosticEvent> source;
        public DiagnosticEventFilter Filter;

        /// <summary>
        /// Builds a filtered page of events plus a compact text preview. The predicate is made once
        /// and reads Filter's fields each time it runs, so later changes to Filter apply on the
        /// next query. Dates compare by local calendar date, so an event at 23:30 UTC may fall on
        /// the next day. For http, "5xx" matches 500 to 599, the no-HTTP option matches status 0,
        /// and any other value is compared with the status as text, so "404" matches 404.
        /// </summary>
        internal EventLogPage<List<OfficialQueryDiagnosticEvent>, string> QueryDiagnostics() {
            var predicate = Filter.DiagnosticPredicate ?? (Filter.DiagnosticPredicate = e =>
                e.TimeUtc.ToLocalTime().Date >= Filter.start.Date
                && (Filter.job.Length == 0 || e.JobId == Filter.job)
                && (Filter.key.Length == 0 || e.PatentKey.Contains(Filter.key))
                && (Filter.http == "全部HTTP" || (Filter.http == "5xx" && e.HttpStatus >= 500 && e.HttpStatus <= 599) || (Filter.http == "无HTTP" && e.HttpStatus == 0) || e.HttpStatus.ToString() == Filter.http)
                && (Filter.failure == "全部失败类型" || e.FailureKind == Filter.failure)
                && (Filter.stage == "全部接口" || e.Stage == Filter.stage)
                && (!Filter.onlyFailed || e.Outcome == "failure")
                && (Filter.rawState == "全部原始状态" || e.RawState == Filter.rawState));
            // ToList fixes the result, so the page does not change when source changes later.
            var events = source.Where(predicate).ToList();
            return new EventLogPage<List<OfficialQueryDiagnosticEvent>, string>(events, CompactLogPreview(events));
        }
    }

    internal sealed partial class LoginDialogHandlers {
        public OfficialQuerySettings settings;
        public TextBlock parallelHint;
        public StackPanel parallelChoices;
        public PatentWindow Owner;
        public Action updateParallelHint;
        public Action updateParallelControls;
        public bool loading;
        public Dictionary<string, string> chromeProfiles;
        public Action capture;
        public Action refreshParallel;
        public Dictionary<string, Dictionary<string, string>> profileLists;
        public ComboBox chromeChoice;
        public List<OfficialQueryDiagnosticEvent> recentLogin;
        public TextBlock accountSummary;
        public Action show;
        public TextBlock hint;
        public ComboBox choices;
        public Action refresh;
        public Func<string, bool> AccountIdEnabledFilter;
        public Func<string, bool> AccountIdFilter;

        /// <summary>
        /// A draft is selectable only when it is enabled and is either the default account or the
        /// second parallel account.
        /// </summary>
        internal bool IsSelectableDraft(LoginProfileDraft d) {
            return d.Profile.Enabled && (d.Profile.Id == settings.DefaultAccountId || d.Profile.Id == settings.ParallelSecondAccountId);
        }

        /// <summary>
        /// Shows the ticked count and, for 2 to 5 accounts, the number of parallel lanes: 3 gives
        /// "已选 3 个账号 · 3 路并行", while 1 or 6 asks the user to tick between 2 and 5. A warning is
        /// appended when any ticked id is disabled or has no draft.
        /// </summary>
        internal void UpdateParallelSelectionHint() {
            var count = dialog.ParallelLoginAccountIds.Count;
            parallelHint.Text = "已选 " + count + " 个账号" + (count >= 2 && count <= 5 ? " · " + count + " 路并行" : " · 请勾选2至5个账号");
            if (dialog.ParallelLoginAccountIds.Any(AccountIdEnabledFilter ?? (AccountIdEnabledFilter = IsAccountEnabled))) parallelHint.Text += " · 已选账号中有停用或缺失项，请重新选择";
        }

        /// <summary>
        /// Returns true when no enabled draft has this id, that is for ids that are disabled or
        /// missing; UpdateParallelSelectionHint relies on this to raise its warning.
        /// </summary>
        internal bool IsAccountEnabled(string id) {
            return !dialog.LoginDrafts.Any(d => d.Profile.Id == id && d.Profile.Enabled);
        }
    }
}
}
}
