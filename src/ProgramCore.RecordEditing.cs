/*
 * Implements the patent window's record-editing commands: add/edit forms, single and batch delete,
 * archive toggling, CSV import and export, manual payments, renewal decisions and receipt opening,
 * plus the parsing behind the pasted-number preview. Every change to the ledger goes through
 * _store.Update with a lambda that looks the patent up again by application number in the ledger
 * passed to it. Values captured before a dialog opens are compared inside that lambda, and an
 * exception thrown there aborts the change and is reported through SetStatus. After a successful
 * update, _ledger is replaced, RenderRows redraws the table, and usually the edited number is
 * reselected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Reduces a pasted value to a bare digit string or returns false. It applies
            /// compatibility normalization, trims and upper-cases the value, drops a leading
            /// apostrophe, strips one known label prefix and then removes spaces, dots and dashes.
            /// Example: "ZL202310123456.X" becomes "ZL202310123456X", then "202310123456X" after
            /// the prefix is stripped: 13 characters, 12 digits and an X check character, so it is
            /// accepted.
            /// </summary>
            private static bool TryNormalizePastedNumber(string value, out string number)
            {
                number = "";
                if (string.IsNullOrWhiteSpace(value)) return false;
                string raw = value.Normalize(NormalizationForm.FormKC).Trim().ToUpperInvariant();
                // A leading apostrophe is dropped before the label check so that "'申请号…" still
                // matches a label.
                if (raw.StartsWith("'", StringComparison.Ordinal)) raw = raw.Substring(1).TrimStart();
                // Only the first matching label is stripped; longer labels come before their
                // shorter prefixes so that the whole label is removed.
                foreach (string label in new[] { "专利申请号", "申请编号", "申请号", "专利号" })
                    if (raw.StartsWith(label, StringComparison.Ordinal))
                    {
                        raw = raw.Substring(label.Length).TrimStart(' ', ':', '：');
                        break;
                    }
                var builder = new StringBuilder(raw.Length);
                foreach (char c in raw)
                {
                    if (char.IsWhiteSpace(c) || c == '.' || c == '-') continue;
                    // Any character other than an ASCII digit or letter (after skipping the
                    // separators) rejects the whole value rather than being ignored.
                    if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')) builder.Append(c);
                    else return false;
                }
                string s = builder.ToString();
                // CN is stripped before ZL, so "CNZL…" loses both prefixes but "ZLCN…" keeps CN
                // and fails the digit check.
                if (s.StartsWith("CN", StringComparison.Ordinal)) s = s.Substring(2);
                if (s.StartsWith("ZL", StringComparison.Ordinal)) s = s.Substring(2);
                // Only 13- or 9-character results are valid; every character but the last must be
                // a digit, and the last may be a digit or X.
                if (s.Length != 13 && s.Length != 9) return false;
                for (int i = 0; i < s.Length - 1; i++) if (s[i] < '0' || s[i] > '9') return false;
                char check = s[s.Length - 1];
                if ((check < '0' || check > '9') && check != 'X') return false;
                number = s;
                return true;
            }
            /// <summary>
            /// Ledger entries whose stored number does not normalize are left out, so they never
            /// count as "already in the ledger" in the preview.
            /// </summary>
            private static HashSet<string> ExistingCanonicalNumbers(PatentLedger ledger)
            {
                var existing = new HashSet<string>(StringComparer.Ordinal);
                if (ledger == null || ledger.Patents == null) return existing;
                foreach (var patent in ledger.Patents)
                {
                    string number;
                    if (patent != null && TryNormalizePastedNumber(patent.ApplicationNumber, out number))
                        existing.Add(number);
                }
                return existing;
            }

            /// <summary>
            /// Each input number that appears in the canonical ledger set is counted, so the input
            /// is expected to be already normalized by TryNormalizePastedNumber.
            /// </summary>
            private static int CountExisting(IEnumerable<string> numbers, PatentLedger ledger)
            {
                var known = ExistingCanonicalNumbers(ledger);
                return numbers.Count(number => known.Contains(number));
            }

            /// <summary>
            /// Builds the preview text for a pasted batch. Example: 8 recognized numbers, 2 already
            /// in the ledger and no invalid lines give "待添加 6 件 · 台账已有 2 件", then the first 5 new
            /// numbers followed by "等 6 件". When any line is invalid, up to 5 invalid lines are
            /// listed instead of the numbers to add.
            /// </summary>
            private string BatchPreview(BatchNumberScan scan, int existing)
            {
                // existing must count only members of scan.Numbers, or newCount goes wrong.
                int newCount = scan.Numbers.Count - existing;
                var builder = new StringBuilder();
                builder.Append(scan.InvalidLines.Count > 0 ? "可识别待添加 " : "待添加 ").Append(newCount).Append(" 件");
                if (scan.Duplicates > 0) builder.Append(" · 粘贴内容重复 ").Append(scan.Duplicates).Append(" 件");
                if (existing > 0) builder.Append(" · 台账已有 ").Append(existing).Append(" 件");
                if (scan.InvalidLines.Count > 0)
                {
                    builder.AppendLine().Append("无法识别 ").Append(scan.InvalidLines.Count).Append(" 行：");
                    foreach (string error in scan.InvalidLines.Take(5)) builder.AppendLine().Append(error);
                    if (scan.InvalidLines.Count > 5) builder.Append("其余 ").Append(scan.InvalidLines.Count - 5).Append(" 行请检查输入。");
                }
                else if (newCount > 0)
                {
                    builder.AppendLine().Append("将添加：");
                    // The numbers listed are filtered against the current _ledger, so they match
                    // the count above only if existing was computed from the same ledger.
                    var known = ExistingCanonicalNumbers(_ledger);
                    builder.Append(string.Join("、", scan.Numbers.Where(number => !known.Contains(number)).Take(5)));
                    if (newCount > 5) builder.Append(" 等 ").Append(newCount).Append(" 件");
                }
                return builder.ToString();
            }
            /// <summary>
            /// All baselines are captured before the dialog opens: the original number, the id of
            /// the manual due date, the metadata field values, the prefilled due-date text and a
            /// signature of the manual due date. Inside Update these baselines detect edits made by
            /// other windows while the dialog was open.
            /// </summary>
            private void EditPatent()
            {
                PatentRecord current = SelectedRecord();
                if (current == null) return;
                string oldNumber = current.ApplicationNumber;
                FeeRecord manual = ManualDue(current);
                string originalManualId = manual == null ? null : manual.Id;
                FormDialog dialog = PatentForm(current);
                var originalFields = PatentMetadata.Fields.ToDictionary(key => key, key => PatentMetadata.Read(current, key));
                // These are the texts PatentForm prefilled. Comparing them after the dialog closes
                // shows whether the user touched the manual due date at all.
                var originalDue = new[] { "nextYear", "nextDue", "nextAmount" }.ToDictionary(key => key, key => dialog.Value(key).Trim());
                string originalDueSignature = ManualDueSignature(manual);
                if (dialog.ShowDialog() != true) return;
                string number = NormalizeNumber(dialog.Value("number"));
                try
                {
                    _ledger = _store.Update(l =>
                    {
                        // This rejects a number that another record already uses, while excluding
                        // the record being edited.
                        if (l.Patents.Any(p => !SameNumber(p.ApplicationNumber, oldNumber) && SameNumber(p.ApplicationNumber, number)))
                            throw new InvalidOperationException("申请号已在台账中。");
                        PatentRecord target = Find(l, oldNumber);
                        if (target == null) throw new InvalidOperationException("专利已被其他窗口移除，请刷新台账。");
                        ReadPatentForm(dialog, target, oldNumber, number, originalFields);
                        // The manual due date is rewritten only when one of its three fields
                        // changed. Even then the change is refused if the ledger's current manual
                        // due date no longer matches the signature taken before the dialog, so
                        // another window's newer due date is never overwritten.
                        if (originalDue.Any(pair => pair.Value != dialog.Value(pair.Key).Trim()))
                        {
                            if (ManualDueSignature(ManualDue(target)) != originalDueSignature)
                                throw new InvalidOperationException("手工缴费期限已被其他窗口更新，请重新打开编辑窗口；本次未覆盖。");
                            UpdateManualDue(dialog, target, originalManualId);
                        }
                    });
                    // This runs only if Update did not throw; on an exception, _ledger keeps its
                    // previous value.
                    RenderRows(); SelectNumber(number); SetStatus("", false);
                }
                catch (Exception ex) { SetStatus("编辑失败：" + ex.Message, true); }
            }
            /// <summary>
            /// Builds the add/edit form; a null patent gives an empty add form. When editing, the
            /// number field is disabled so that the record's lookup key cannot change through the
            /// form.
            /// </summary>
            private FormDialog PatentForm(PatentRecord patent)
            {
                FormDialog dialog = NewDialog(patent == null ? "添加专利" : "编辑专利");
                dialog.AddText("number", "申请号 / 专利号", patent == null ? "" : patent.ApplicationNumber);
                if (patent != null) dialog.SetFieldEnabled("number", false);
                dialog.AddText("title", "专利名称", patent == null ? "" : patent.Title);
                dialog.AddText("type", "专利类型", patent == null ? "" : patent.PatentType);
                dialog.AddText("applicant", "申请人", patent == null ? "" : patent.Applicant);
                dialog.AddText("inventors", "发明人姓名", patent == null ? "" : patent.Inventors);
                dialog.AddText("owner", "当前权利人", patent == null ? "" : patent.Owner);
                dialog.AddText("applicationDate", "申请日（yyyy-MM-dd）", patent == null ? "" : DateText(patent.ApplicationDate));
                dialog.AddText("grantDate", "授权日（yyyy-MM-dd）", patent == null ? "" : DateText(patent.GrantDate));
                FeeRecord manual = ManualDue(patent);
                dialog.AddInfo("下一期年费可留空，由申请日和授权日预测期限；手工期限仅用于提醒。编辑时清空以下三项只删除当前手工期限，不动官网缴费记录。");
                dialog.AddText("nextYear", "下一年费年度（可选）", manual == null ? "" : manual.YearNo.ToString(CultureInfo.InvariantCulture));
                dialog.AddText("nextDue", "下一截止日（yyyy-MM-dd，可选）", manual == null ? "" : DateText(manual.DueDate));
                // The amount is prefilled only when PatentBilling.Known accepts the fee, so an
                // unknown amount shows as blank rather than 0.
                dialog.AddText("nextAmount", "应缴金额（元，可选）", manual == null || !PatentBilling.Known(manual) ? "" : manual.Amount.ToString(CultureInfo.CurrentCulture));
                dialog.AddText("legal", "官方法律状态（未知可留空）", patent == null ? "" : patent.LegalStatus);
                dialog.AddText("notes", "备注", patent == null ? "" : patent.Notes);
                dialog.Validate = f =>
                {
                    // The number must keep at least 5 characters after PatentStore normalization.
                    if (PatentStore.NormalizeApplicationNumber(f.Value("number")).Length < 5) return "请填写有效的申请号。";
                    DateTime d;
                    if (!ValidDate(f.Value("applicationDate"), out d)) return "申请日请用 yyyy-MM-dd 格式。";
                    if (!ValidDate(f.Value("grantDate"), out d)) return "授权日请用 yyyy-MM-dd 格式。";
                    string y = f.Value("nextYear").Trim(), due = f.Value("nextDue").Trim(), amount = f.Value("nextAmount").Trim();
                    // The three manual due-date fields are all-or-nothing. If any one is filled,
                    // the year (1 to 30) and a valid due date become required, while the amount
                    // stays optional but must be non-negative. Filling only the amount is
                    // therefore rejected on the year.
                    if (y.Length > 0 || due.Length > 0 || amount.Length > 0)
                    {
                        int year;
                        if (!int.TryParse(y, out year) || year < 1 || year > 30) return "手工期限请填写正确的年费年度。";
                        if (due.Length == 0 || !ValidDate(due, out d)) return "手工期限请填写 yyyy-MM-dd 格式的截止日。";
                        if (amount.Length > 0) { decimal value; if (!TryAmount(amount, out value) || value < 0) return "手工期限的应缴金额无效。"; }
                    }
                    return null;
                };
                return dialog;
            }

            /// <summary>
            /// keys and fields are parallel arrays matched by index: keys[i] is the metadata name
            /// and fields[i] is the form field that feeds it. They must be reordered or extended
            /// together. The baseline and the trimmed current values both go to
            /// PatentMetadata.ApplyManualEdits.
            /// </summary>
            private static PatentRecord ReadPatentForm(FormDialog f, PatentRecord target, string originalNumber,
                string number, IDictionary<string, string> baseline)
            {
                var keys = new[] { "Title", "PatentType", "Applicant", "Inventors", "Owner",
                    "ApplicationDate", "GrantDate", "LegalStatus", "Notes" };
                var fields = new[] { "title", "type", "applicant", "inventors", "owner",
                    "applicationDate", "grantDate", "legal", "notes" };
                var current = new Dictionary<string, string>();
                for (int i = 0; i < keys.Length; i++) current[keys[i]] = f.Value(fields[i]).Trim();
                PatentMetadata.ApplyManualEdits(target, originalNumber, number, baseline, current);
                return target;
            }

            /// <summary>
            /// Any difference in id, year, due date, amount or known-flag changes the signature; no
            /// manual due date gives "".
            /// </summary>
            private static string ManualDueSignature(FeeRecord fee)
            {
                return fee == null ? "" : string.Join("|", fee.Id, fee.YearNo.ToString(CultureInfo.InvariantCulture),
                    DateText(fee.DueDate), fee.Amount.ToString(CultureInfo.InvariantCulture), Convert.ToString(fee.AmountKnown));
            }

            /// <summary>
            /// When a patent has several manual payable fees, the one observed most recently counts
            /// as the current manual due date.
            /// </summary>
            private static FeeRecord ManualDue(PatentRecord patent)
            {
                return patent == null || patent.Fees == null ? null : patent.Fees
                    .Where(f => f != null && f.Kind == "payable" && f.Source == "manual")
                    .OrderByDescending(f => f.ObservedAtUtc).FirstOrDefault();
            }

            /// <summary>
            /// The fee is located by the id captured when the dialog opened, not by the latest
            /// manual due date, so the record the user saw is the one edited. Clearing all three
            /// fields removes only that record.
            /// </summary>
            private static void UpdateManualDue(FormDialog form, PatentRecord patent, string previousId)
            {
                if (patent.Fees == null) patent.Fees = new List<FeeRecord>();
                var existing = previousId == null ? null : patent.Fees
                    .FirstOrDefault(f => f != null && f.Id == previousId && f.Kind == "payable" && f.Source == "manual");
                string y = form.Value("nextYear").Trim();
                string d = form.Value("nextDue").Trim();
                string a = form.Value("nextAmount").Trim();
                if (y.Length == 0 && d.Length == 0 && a.Length == 0)
                {
                    if (existing != null) patent.Fees.Remove(existing);
                    return;
                }
                // The parses rely on the form's Validate having required the year and a due date
                // whenever any field is filled.
                int year = int.Parse(y, CultureInfo.InvariantCulture);
                DateTime due = ParseOptionalDate(d).Value;
                // A blank amount is stored as 0 with AmountKnown false.
                decimal amount = 0; if (a.Length > 0) TryAmount(a, out amount);
                // An unchanged entry returns early, so its ObservedAtUtc stays the same and its
                // ordering in ManualDue does not move.
                if (existing != null && existing.YearNo == year && existing.DueDate == due
                    && existing.Amount == amount && existing.AmountKnown == (a.Length > 0)) return;
                if (existing == null) { existing = new FeeRecord(); patent.Fees.Add(existing); }
                existing.Kind = "payable"; existing.Source = "manual"; existing.FeeType = "年费"; existing.YearNo = year;
                existing.DueDate = due; existing.Amount = amount; existing.AmountKnown = a.Length > 0;
                existing.ObservedAtUtc = DateTime.UtcNow;
            }
            /// <summary>
            /// Maps the basis of a risk result to the label shown for its due date. Both
            /// "manual_payable" and "manual" share one label, and a null result or an unlisted
            /// basis falls back to the "no reliable due date" text.
            /// </summary>
            private static string DueSource(RiskResult risk)
            {
                if (risk == null) return "尚无可靠期限"; if (risk.Basis == "predicted") return "按申请日预测，缴费未核实";
                if (risk.Basis == "manual_payable" || risk.Basis == "manual") return "手工录入期限，缴费未核实";
                if (risk.Basis == "official_payable") return "官网应缴记录；缴费需另行核实";
                if (risk.Basis == "no_next_due") return "暂无下一期应缴记录"; return "尚无可靠期限";
            }

            private void DeletePatent()
            {
                PatentRecord patent = SelectedRecord(); if (patent == null) return;
                if (MessageBox.Show(this, "从本地台账删除“" + Empty(patent.Title) + "”？该专利的缴费和票据关联记录也会从台账移除，原始票据文件不会删除。", "确认删除", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                // RemoveAll with SameNumber also drops any other record whose number SameNumber
                // treats as equal.
                try { _ledger = _store.Update(l => l.Patents.RemoveAll(p => SameNumber(p.ApplicationNumber, patent.ApplicationNumber))); RenderRows(); SetStatus("", false); }
                catch (Exception ex) { SetStatus("删除失败：" + ex.Message, true); }
            }

            /// <summary>
            /// Acts only on multi-row selections. Selected numbers are normalized into a key set,
            /// and duplicates after normalization or blank keys abort before any confirmation is
            /// shown.
            /// </summary>
            private void DeleteSelectedPatents()
            {
                var selected = _table.SelectedItems.OfType<PatentRow>().Select(r => r.ApplicationNumber).ToList();
                if (selected.Count < 2) return;
                var keys = new HashSet<string>(selected.Select(PatentStore.NormalizeApplicationNumber), StringComparer.Ordinal);
                if (keys.Count != selected.Count || keys.Any(string.IsNullOrWhiteSpace))
                { SetStatus("所选申请号存在重复或无效值，未删除台账。", true); return; }
                string preview = string.Join("、", selected.Take(5));
                string message = "确定从本地台账删除所选 " + selected.Count + " 件专利？\n\n" + preview + (selected.Count > 5 ? " 等" : "") + "\n\n其缴费、票据关联和续费决定记录会一并从台账移除；原始票据文件不会删除。";
                if (MessageBox.Show(this, message, "确认批量删除", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                try
                {
                    _ledger = _store.Update(l =>
                    {
                        // 不按列表索引删，否则后台窗口在对话框期间改动台账会错位
                        if (l.Patents.Count(p => keys.Contains(PatentStore.NormalizeApplicationNumber(p.ApplicationNumber))) != keys.Count)
                            throw new InvalidOperationException("台账已变化，请刷新后重新选择；本次未删除。");
                        l.Patents.RemoveAll(p => keys.Contains(PatentStore.NormalizeApplicationNumber(p.ApplicationNumber)));
                    });
                    RenderRows(); SetStatus("", false);
                }
                catch (Exception ex) { SetStatus("批量删除失败：" + ex.Message, true); }
            }

            private void ToggleArchive()
            {
                PatentRecord patent = SelectedRecord(); if (patent == null) return;
                // If the patent is no longer in the ledger, nothing is toggled and no error is
                // shown.
                try { _ledger = _store.Update(l => { PatentRecord p = Find(l, patent.ApplicationNumber); if (p != null) p.IsArchived = !p.IsArchived; }); RenderRows(); SelectNumber(patent.ApplicationNumber); }
                catch (Exception ex) { SetStatus("更新监控状态失败：" + ex.Message, true); }
            }
            private void ImportCsv()
            {
                var dialog = new OpenFileDialog { Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*", Multiselect = false };
                if (dialog.ShowDialog(this) != true) return;
                List<PatentRecord> imported;
                try { imported = PatentCsv.Import(dialog.FileName); }
                catch (Exception ex) { SetStatus("CSV 读取失败：" + ex.Message, true); return; }
                // The new/existing split shown for confirmation is computed against the in-memory
                // _ledger, while the merge itself runs against the ledger that Update supplies.
                // Duplicate rows in the file each count as new.
                var existing = new HashSet<string>((_ledger == null ? new List<PatentRecord>() : _ledger.Patents).Select(p => PatentStore.NormalizeApplicationNumber(p.ApplicationNumber)), StringComparer.Ordinal);
                int added = imported.Count(p => !existing.Contains(PatentStore.NormalizeApplicationNumber(p.ApplicationNumber)));
                int updated = imported.Count - added;
                if (imported.Count == 0) { SetStatus("CSV 中没有可导入的专利。", true); return; }
                string message = string.Format("准备新增 {0} 件，已有 {1} 件只补齐空白资料或导入无冲突的手工期限。若发现期限冲突，整批不会写入。现有人工备注、缴费、票据和续费决定不会被覆盖。", added, updated);
                if (MessageBox.Show(this, message, "确认导入", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                // All imported records are merged inside one Update lambda, and each one goes
                // through PatentStore.MergeImported.
                try { _ledger = _store.Update(l => { foreach (var item in imported) PatentStore.MergeImported(l, item); }); RenderRows(); SetStatus("", false); }
                catch (Exception ex) { SetStatus("CSV 导入失败：" + ex.Message, true); }
            }
            private void ExportCsv()
            {
                // The export writes _rows, the rows as currently rendered, not the raw ledger.
                if (_ledger == null) return;
                var dialog = new SaveFileDialog { Filter = "CSV 文件 (*.csv)|*.csv", FileName = "专利台账.csv" };
                if (dialog.ShowDialog(this) != true) return;
                try { ExportManagementCsv(dialog.FileName, _rows); }
                catch (Exception ex) { SetStatus("CSV 导出失败：" + ex.Message, true); }
            }
            /// <summary>
            /// Records a payment as a separate fee with Kind "manual_paid". ManualDue selects only
            /// "payable" fees, so a payment never replaces the manual due date.
            /// </summary>
            private void AddManualPayment()
            {
                PatentRecord patent = SelectedRecord(); if (patent == null) return;
                FormDialog dialog = NewDialog("登记已付款 · 待官方核实");
                dialog.AddText("year", "年费年度", "");
                dialog.AddText("amount", "付款金额（元）", "");
                dialog.AddText("date", "付款日期（yyyy-MM-dd）", DateTime.Today.ToString("yyyy-MM-dd"));
                dialog.AddText("type", "费用名称", "年费");
                dialog.Validate = f =>
                {
                    int year; if (!int.TryParse(f.Value("year"), out year) || year < 1 || year > 30) return "请填写正确的年费年度。";
                    decimal amount; if (!TryAmount(f.Value("amount"), out amount) || amount < 0) return "请填写正确的付款金额。";
                    // The second test makes the payment date required: a blank date is rejected
                    // whatever ValidDate returns for it.
                    DateTime date; if (!ValidDate(f.Value("date"), out date) || string.IsNullOrWhiteSpace(f.Value("date"))) return "付款日期请用 yyyy-MM-dd 格式。";
                    return null;
                };
                if (dialog.ShowDialog() != true) return;
                // The amount was already checked by Validate, so it is parsed once here outside
                // the update lambda.
                decimal paid; TryAmount(dialog.Value("amount"), out paid);
                try { _ledger = _store.Update(l => { PatentRecord p = Require(l, patent.ApplicationNumber); if (p.Fees == null) p.Fees = new List<FeeRecord>(); p.Fees.Add(new FeeRecord { Id = Guid.NewGuid().ToString("N"), Kind = "manual_paid", Source = "manual", FeeType = dialog.Value("type").Trim(), YearNo = int.Parse(dialog.Value("year"), CultureInfo.InvariantCulture), Amount = paid, AmountKnown = true, PaymentDate = ParseOptionalDate(dialog.Value("date")), ObservedAtUtc = DateTime.UtcNow }); }); RenderRows(); SelectNumber(patent.ApplicationNumber); SetStatus("", false); }
                catch (Exception ex) { SetStatus("付款登记失败：" + ex.Message, true); }
            }
            private void AddDecision()
            {
                PatentRecord patent = SelectedRecord(); if (patent == null) return;
                FormDialog dialog = NewDialog("记录续费决定");
                dialog.AddChoice("decision", "续费决定", new[] { "继续维持", "暂未决定", "决定不再续费" }, "暂未决定");
                dialog.AddText("person", "决定人", "");
                dialog.AddText("reason", "原因 / 备注", "");
                dialog.AddText("approval", "审批文件路径（可留空）", "");
                dialog.Validate = f => f.Value("decision") == "决定不再续费" && string.IsNullOrWhiteSpace(f.Value("person")) ? "请填写决定人，便于日后追溯。" : null;
                if (dialog.ShowDialog() != true) return;
                // Only the two explicit choices map to "continue" and "stop"; any other value is
                // stored as "undecided".
                string key = dialog.Value("decision") == "继续维持" ? "continue" : dialog.Value("decision") == "决定不再续费" ? "stop" : "undecided";
                try { _ledger = _store.Update(l => { PatentRecord p = Require(l, patent.ApplicationNumber); if (p.Decisions == null) p.Decisions = new List<DecisionRecord>(); p.Decisions.Add(new DecisionRecord { Id = Guid.NewGuid().ToString("N"), Decision = key, DecidedBy = dialog.Value("person").Trim(), Reason = dialog.Value("reason").Trim(), ApprovalFilePath = dialog.Value("approval").Trim(), DecidedAtUtc = DateTime.UtcNow }); }); RenderRows(); SelectNumber(patent.ApplicationNumber); SetStatus("", false); }
                catch (Exception ex) { SetStatus("续费决定保存失败：" + ex.Message, true); }
            }
            private void OpenReceipt(ReceiptRecord receipt)
            {
                // A missing or moved file is reported as a status message instead of being
                // launched.
                if (receipt == null || !File.Exists(receipt.LocalPath)) { SetStatus("票据文件已移动或不存在，请核对原始路径。", true); return; }
                // UseShellExecute opens the receipt with whatever program the system associates
                // with its file type.
                try { Process.Start(new ProcessStartInfo(receipt.LocalPath) { UseShellExecute = true }); }
                catch (Exception ex) { SetStatus("打开票据失败：" + ex.Message, true); }
            }

            /// <summary>
            /// Opens the settings center on its general tab.
            /// </summary>
            private void EditSettings()
            {
                ShowSettingsCenter("常规", false);
            }

            /// <summary>
            /// Opens the settings center on the official-site account tab.
            /// </summary>
            private void EditQuerySettings()
            {
                ShowSettingsCenter("官网账号", false);
            }
        }
    }
}
