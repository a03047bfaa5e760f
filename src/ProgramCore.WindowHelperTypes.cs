/*
 * Defines the nested helper types behind the patent window: field, action-row and contact-card
 * builders for the form dialog, a payment-status converter, view models for ledger and query-queue
 * rows, a column comparer for sorting, and snapshots of settings and login drafts. AddField
 * registers each editor control under a key, and Value later reads the text or selection back by
 * that same key. PatentRow recomputes billing whenever Update is called and raises one
 * all-properties notification only when a displayed value has changed. RowComparer sorts on those
 * same row properties, so rows should be updated before a view is re-sorted.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            internal sealed partial class FormDialog : Window
            {
                /// <summary>
                /// Adds two side-by-side buttons as a single row to whichever panel ActiveFields
                /// returns. The second button gets an 8-pixel left gap, and the row gets the same
                /// 10-pixel bottom margin that AddField gives to single fields.
                /// </summary>
                public void AddActionRow(
                    string firstTitle,
                    RoutedEventHandler firstHandler,
                    string secondTitle,
                    RoutedEventHandler secondHandler)
                {
                    StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    row.Margin = new Thickness(0, 0, 0, 10);
                    Button first = DialogButton(firstTitle, false, firstHandler);
                    Button second = DialogButton(secondTitle, false, secondHandler);
                    first.Margin = new Thickness(0);
                    second.Margin = new Thickness(8, 0, 0, 0);
                    row.Children.Add(first);
                    row.Children.Add(second);
                    ActiveFields().Children.Add(row);
                }

                /// <summary>
                /// Builds a rounded card with accent-coloured heading and body text and a
                /// left-aligned primary button. The colours are set with SetResourceReference, so
                /// they follow later changes to the theme resources instead of being fixed when the
                /// card is built.
                /// </summary>
                public void AddHighlightedContact(string title, string text,
                    string buttonTitle, RoutedEventHandler handler)
                {
                    StackPanel content = new StackPanel();
                    TextBlock heading = new TextBlock { Text = title, FontSize = 15,
                        FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                    heading.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                    content.Children.Add(heading);
                    TextBlock body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 7, 0, 12) };
                    body.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                    content.Children.Add(body);
                    Button button = DialogButton(buttonTitle, true, handler);
                    button.HorizontalAlignment = HorizontalAlignment.Left;
                    button.Margin = new Thickness(0);
                    button.SetResourceReference(Control.BackgroundProperty, "Primary");
                    button.SetResourceReference(Control.ForegroundProperty, "AccentText");
                    button.SetResourceReference(Control.BorderBrushProperty, "Primary");
                    content.Children.Add(button);
                    Border border = new Border { Child = content, CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(14), Margin = new Thickness(0, 4, 0, 0) };
                    border.SetResourceReference(Border.BackgroundProperty, "Selected");
                    ActiveFields().Children.Add(border);
                }

                /// <summary>
                /// Stores the control under its key, so a later call with the same key replaces the
                /// earlier entry and Value reads only the newest control. The control is then laid
                /// out in one of two styles.
                /// </summary>
                private void AddField(string key, string label, Control control)
                {
                    _values[key] = control;
                    // Picks the unit suffix from the key: autoHours gets hours; gap, batchPause
                    // and timeout get seconds; failurePause gets minutes; serverRetry gets a
                    // count; batchSize gets items; the refresh, due and threshold keys get days.
                    // Every other key gets null, which means no unit column is added.
                    string unit = key == "autoHours" ? "小时" :
                        new[] { "gap", "batchPause", "timeout" }.Contains(key) ? "秒" :
                        key == "failurePause" ? "分钟" :
                        key == "serverRetry" ? "次" :
                        key == "batchSize" ? "件" :
                        new[] { "nearRefresh", "mediumRefresh", "farRefresh", "basicRefresh",
                                "unknownRefresh", "nearDue", "mediumDue",
                                "watch", "urgent", "critical" }.Contains(key) ? "天" : null;
                    // The compact two-column row is used only when category navigation exists and
                    // the field either has a unit or is a combo box. Every other field falls
                    // through to the stacked layout below, with the label placed above the
                    // control.
                    if (_categoryNavigation != null && (unit != null || control is ComboBox))
                    {
                        Grid row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                        row.ColumnDefinitions.Add(new ColumnDefinition());
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        // A lazy match removes each full-width parenthesised part separately. For
                        // example, "x（a）y（b）" becomes "xy", whereas a greedy match would also
                        // remove the y.
                        string simpleLabel = System.Text.RegularExpressions.Regex.Replace(label, "（.*?）", "");
                        TextBlock caption = new TextBlock { Text = simpleLabel, TextWrapping = TextWrapping.Wrap,
                            Foreground = _theme.Fg, VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 14, 0) };
                        // Both layouts record their caption in _fieldLabels under the same key, so
                        // the label can be found by key whichever layout was used.
                        _fieldLabels[key] = caption;
                        row.Children.Add(caption);
                        StackPanel editor = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                        Grid.SetColumn(editor, 1);
                        row.Children.Add(editor);
                        // A field with a unit is narrowed to 104 pixels. With the 8-pixel margin
                        // and the 34-pixel unit text, the editor is 146 pixels wide, while a combo
                        // box with no unit gets 196.
                        control.Width = unit == null ? 196 : 104;
                        control.Height = 36;
                        control.MinHeight = 36;
                        control.Padding = new Thickness(10, 0, 10, 0);
                        control.VerticalContentAlignment = VerticalAlignment.Center;
                        // Only text boxes get centred text and the rounded input template; combo
                        // boxes keep their default template.
                        if (control is TextBox textBox)
                        {
                            textBox.TextAlignment = TextAlignment.Center;
                            textBox.Template = RoundedInputTemplate(typeof(TextBox), _theme.Accent, true);
                        }
                        editor.Children.Add(control);
                        if (unit != null) editor.Children.Add(new TextBlock { Text = unit, Width = 34,
                            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                            Foreground = _theme.Muted });
                        ActiveFields().Children.Add(row);
                        return;
                    }
                    // The stacked fallback shows the full label, including any parenthesised part,
                    // in the muted colour.
                    StackPanel holder = new StackPanel();
                    holder.Margin = new Thickness(0, 0, 0, 10);
                    TextBlock labelControl = new TextBlock { Text = label, Foreground = _theme.Muted,
                        Margin = new Thickness(0, 0, 0, 4) };
                    _fieldLabels[key] = labelControl;
                    holder.Children.Add(labelControl);
                    holder.Children.Add(control);
                    ActiveFields().Children.Add(holder);
                }

                /// <summary>
                /// Returns "" for an unregistered key, a combo box with no selection, or any
                /// control that is neither a TextBox nor a ComboBox. A combo box yields its
                /// SelectedItem's ToString(), not an index.
                /// </summary>
                public string Value(string key)
                {
                    Control control;
                    if (!_values.TryGetValue(key, out control)) return "";
                    if (control is TextBox textBox) return textBox.Text ?? "";
                    ComboBox combo = control as ComboBox;
                    if (combo != null && combo.SelectedItem != null) return combo.SelectedItem.ToString();
                    return "";
                }

                /// <summary>
                /// A null or whitespace message collapses the error block, so passing "" or null
                /// clears a previous error without leaving blank space.
                /// </summary>
                public void ShowError(string message)
                {
                    _error.Text = message ?? "";
                    _error.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
                }
            }

            /// <summary>
            /// Converts in one direction only. ConvertBack throws, so any binding that uses this
            /// converter must not write values back to the source.
            /// </summary>
            private sealed class PaymentLabelConverter : IValueConverter
            {
                public object Convert(object value, Type type, object parameter, CultureInfo culture)
                {
                    // System.Convert.ToString turns a null status into an empty string before it
                    // is shortened.
                    return ShortPaymentStatus(System.Convert.ToString(value));
                }

                public object ConvertBack(object value, Type type, object parameter, CultureInfo culture)
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Holds an editable copy of one column's settings. ToString returns Label, so list and
            /// combo controls show the label, and Value returns the label for a selected draft.
            /// </summary>
            private sealed class ColumnDraft
            {
                public string Key;
                public string Label;
                public bool Visible;
                public double Width;
                public int Order;
                public override string ToString() { return Label; }
            }

            /// <summary>
            /// Raises PropertyChanged for Selected only when the value actually changes, so setting
            /// the same value again sends no notification. Value raises no notification at all.
            /// </summary>
            private sealed class FilterChoice : System.ComponentModel.INotifyPropertyChanged
            {
                private bool _selected;
                public string Value { get; set; }

                public bool Selected
                {
                    get { return _selected; }
                    set
                    {
                        if (_selected == value) return;
                        _selected = value;
                        // The handler is copied to a local first, so an unsubscribe between the
                        // null check and the call cannot lead to a call on null.
                        var changed = PropertyChanged;
                        if (changed != null) changed(this, new System.ComponentModel.PropertyChangedEventArgs("Selected"));
                    }
                }

                public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            }

            /// <summary>
            /// Carries the loaded query state, account drafts and any credential problem text.
            /// CredentialProblem starts as "" rather than null.
            /// </summary>
            private sealed class SettingsLoadSnapshot
            {
                public OfficialQueryState State;
                public List<LoginProfileDraft> Accounts;
                /// <summary>
                /// Blanks the account and password of every draft in place, and skips the loop when
                /// the list is null.
                /// </summary>
                public void ClearAccounts()
                {
                    if (Accounts != null)
                        foreach (LoginProfileDraft draft in Accounts) { draft.Account = ""; draft.Password = ""; }
                }

                public string CredentialProblem = "";
            }

            /// <summary>
            /// Captures the automatic, threshold, theme, archive and view settings when it is
            /// built, so Restore can later write those same values back onto a ledger.
            /// </summary>
            private sealed class UiSettingsSnapshot
            {
                private readonly PatentAutomaticSettings automatic;
                private readonly int watch;
                private readonly int urgent;
                private readonly int critical;
                private readonly string theme;
                private readonly string archive;
                private readonly string density;
                private readonly bool pinned;
                private readonly bool single;

                public UiSettingsSnapshot(PatentLedger l)
                {
                    // A null Automatic is captured as a new default instance. Copy keeps later
                    // edits to the live settings from reaching the snapshot.
                    automatic = (l.Settings.Automatic ?? new PatentAutomaticSettings()).Copy();
                    watch = l.Settings.WatchDays;
                    urgent = l.Settings.UrgentDays;
                    critical = l.Settings.CriticalDays;
                    theme = l.Settings.ThemeMode;
                    archive = l.ReceiptArchiveDirectory;
                    // Settings.View is read here without a null check, so it must be non-null when
                    // the snapshot is taken. Restore, by contrast, recreates View if it has become
                    // null in the meantime.
                    density = l.Settings.View.Density;
                    pinned = l.Settings.View.DetailPinned;
                    single = l.Settings.View.SingleClickDetail;
                }

                public void Restore(PatentLedger l)
                {
                    l.Settings.Automatic = automatic;
                    l.Settings.WatchDays = watch;
                    l.Settings.UrgentDays = urgent;
                    l.Settings.CriticalDays = critical;
                    l.Settings.ThemeMode = theme;
                    l.ReceiptArchiveDirectory = archive;
                    if (l.Settings.View == null) l.Settings.View = new LedgerViewSettings();
                    l.Settings.View.Density = density;
                    l.Settings.View.DetailPinned = pinned;
                    l.Settings.View.SingleClickDetail = single;
                }
            }

            /// <summary>
            /// Casts both arguments to PatentRow, so comparing any other type throws
            /// InvalidCastException. The descending flag negates the final result, including the
            /// tie-break.
            /// </summary>
            private sealed class RowComparer : System.Collections.IComparer
            {
                private readonly string key;
                private readonly bool descending;
                /// <summary>
                /// Lower ranks sort first when ascending: error or review 0, danger 1, urgent 2,
                /// other 3, upcoming 5, paid 6, terminated 8, stopped 9, archived 10. The order of
                /// the checks decides overlaps. For example, an archived record that also has a
                /// query error ranks 10, and a terminated archived record ranks 8.
                /// </summary>
                private static int PaymentPriority(PatentRow r)
                {
                    if (PatentBilling.IsTerminated(r.Record)) return 8;
                    if (r.Record.IsArchived) return 10;
                    if (!string.IsNullOrEmpty(r.Record.LastQueryError) || r.Billing.NeedsReview) return 0;
                    if (r.Risk.Level == "stopped") return 9;
                    if (r.Billing.Severity == "danger") return 1;
                    if (r.Billing.Severity == "urgent") return 2;
                    if (r.Billing.Severity == "upcoming") return 5;
                    if (r.Billing.Severity == "paid") return 6;
                    return 3;
                }
                public RowComparer(string sortKey, bool desc) { key = sortKey; descending = desc; }
                public int Compare(object left, object right)
                {
                    PatentRow a = (PatentRow)left;
                    PatentRow b = (PatentRow)right;
                    int result;
                    switch (key)
                    {
                    case "Title": result = String.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase); break;
                    // Nullable.Compare ranks null below any value, so rows with an unknown day
                    // count, date or amount come first in ascending order.
                    case "DaysLabel": result = Nullable.Compare(a.Risk.DaysRemaining, b.Risk.DaysRemaining); break;
                    case "LastPaidLabel": result = Nullable.Compare(a.Record.LastPaidAtUtc, b.Record.LastPaidAtUtc); break;
                    case "YearLabel": result = a.Risk.YearNo.CompareTo(b.Risk.YearNo); break;
                    case "AnnualLabel": result = Nullable.Compare(a.Billing.Annual, b.Billing.Annual); break;
                    case "PenaltyLabel": result = Nullable.Compare(a.Billing.Penalty, b.Billing.Penalty); break;
                    case "TotalLabel": result = Nullable.Compare(a.Billing.Total, b.Billing.Total); break;
                    case "DueLabel": result = Nullable.Compare(a.Risk.DueDate, b.Risk.DueDate); break;
                    case "VerifiedLabel": result = Nullable.Compare(a.Record.LastVerifiedAtUtc, b.Record.LastVerifiedAtUtc); break;
                    case "ReceiptCount": result = a.ReceiptCount.CompareTo(b.ReceiptCount); break;
                    case "PaymentStatus": {
                        int ra = PaymentPriority(a), rb = PaymentPriority(b);
                        result = ra.CompareTo(rb);
                        // Ties in payment priority are broken by fewer days remaining, with
                        // unknown days treated as int.MaxValue and placed last. This is the
                        // opposite of the DaysLabel sort. For example, two danger rows with 3 and
                        // 10 days sort as 3 then 10.
                        if (result == 0) result = (a.Risk.DaysRemaining ?? int.MaxValue)
                            .CompareTo(b.Risk.DaysRemaining ?? int.MaxValue);
                        break;
                    }
                    default: {
                        // Any other key is looked up as a PatentRow property and compared as
                        // culture-aware, case-insensitive text. A key that matches no property
                        // gives 0, so only the tie-break below decides the order.
                        PropertyInfo info = typeof(PatentRow).GetProperty(key);
                        result = info == null ? 0 : String.Compare(
                            Convert.ToString(info.GetValue(a, null)),
                            Convert.ToString(info.GetValue(b, null)),
                            StringComparison.CurrentCultureIgnoreCase);
                        break;
                    }
                    }
                    // Equal rows fall back to the application number, compared ordinally and
                    // ignoring case, so the order is deterministic whatever the sort key.
                    if (result == 0) result = String.Compare(a.ApplicationNumber, b.ApplicationNumber, StringComparison.OrdinalIgnoreCase);
                    return descending ? -result : result;
                }
            }

            /// <summary>
            /// Wraps one patent record for display, caching its billing result and latest payment
            /// so the labels do not recompute them on every read.
            /// </summary>
            private sealed class PatentRow : System.ComponentModel.INotifyPropertyChanged
            {
                private object[] _displaySnapshot;
                private FeeRecord _lastPayment;
                public PatentRecord Record { get; private set; }
                public PatentBilling Billing { get; private set; }
                public RiskResult Risk { get { return Billing.Risk; } }

                public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

                public PatentRow(PatentRecord record, RiskSettings settings)
                {
                    Update(record, settings);
                }

                /// <summary>
                /// Recomputes billing and the latest payment, then compares every displayed value
                /// with the previous snapshot. It returns true, and raises a change event with an
                /// empty property name to mean that all properties changed, only when something
                /// differs. The first call, made from the constructor, always returns true.
                /// </summary>
                public bool Update(PatentRecord record, RiskSettings settings)
                {
                    Record = record;
                    // Billing is evaluated against DateTime.Today, so calling Update on a later
                    // day can change the days, severity and labels even when the record itself is
                    // unchanged.
                    Billing = PatentBilling.Evaluate(record, DateTime.Today, settings);
                    // The latest payment is the newest fee of kind "paid" that has a payment date.
                    // A null fee list and null entries are skipped, and among equal dates the
                    // first one in list order wins.
                    _lastPayment = (record.Fees ?? new List<FeeRecord>())
                        .Where(f => f != null && f.Kind == "paid" && f.PaymentDate.HasValue)
                        .OrderByDescending(f => f.PaymentDate).FirstOrDefault();
                    // The label properties read Billing and _lastPayment, so both must be assigned
                    // before this array is built. Any new displayed value has to be added to this
                    // array, or changes to it will never raise a notification.
                    object[] now = new object[] { Title, ApplicationNumber, PatentType, Owner, Applicant, Inventors,
                        LegalStatus, Record.Notes, Record.IsArchived, Record.LastQueryError,
                        DueLabel, YearLabel, AnnualLabel, PenaltyLabel, TotalLabel, DaysLabel, PaymentStatus,
                        ApplicationDateLabel, GrantDateLabel, VerifiedLabel, LastPaymentLabel, LastPaidLabel, ReceiptCount,
                        Completeness, Decision, Record.LastVerifiedAtUtc, Billing.Annual, Billing.Penalty, Billing.Total,
                        Billing.Severity, Billing.ActivePayable, Billing.NeedsReview, Billing.OfficialPaid,
                        Billing.CurrentPeriodPaid, Risk.DueDate, Risk.YearNo, Risk.DaysRemaining, Risk.Level, PatentBilling.IsTerminated(Record) };
                    // SequenceEqual uses Equals on each element, so boxed dates, decimals and
                    // flags compare by value rather than by reference.
                    bool changed = _displaySnapshot == null || !_displaySnapshot.SequenceEqual(now);
                    _displaySnapshot = now;
                    var handler = PropertyChanged;
                    if (changed && handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(""));
                    return changed;
                }
                /// <summary>
                /// A blank title is shown as a fixed placeholder, but the comparer's Title sort
                /// also sorts by this placeholder text.
                /// </summary>
                public string Title { get { return String.IsNullOrWhiteSpace(Record.Title) ? "资料待补充" : Record.Title; } }
                public string ApplicationNumber { get { return Record.ApplicationNumber; } }
                public string PatentType { get { return Empty(Record.PatentType); } }
                /// <summary>
                /// Uses the stored patent type when it is present, otherwise the type derived from
                /// the application number. Returns one of three fixed type names, or "" when none
                /// of them is contained in the text.
                /// </summary>
                public string NumberBadgeType {
                    get {
                        string t = (Record.PatentType ?? "").Trim();
                        if (t.Length == 0) t = PatentMetadata.TypeFromNumber(ApplicationNumber);
                        if (t.Contains("实用新型")) return "实用新型";
                        if (t.Contains("外观设计")) return "外观设计";
                        if (t.Contains("发明")) return "发明";
                        return "";
                    }
                }
                public string NumberBadgeTip {
                    get { return ApplicationNumber + " · " + (NumberBadgeType.Length > 0 ? NumberBadgeType : PatentType); }
                }
                public string PaymentStatus { get { return Billing.Status; } }
                public string RiskLevel { get { return Billing.Status; } }
                /// <summary>
                /// Shows a dash when no payment applies and a to-be-verified placeholder when there
                /// is no due date. Otherwise it shows a yyyy-MM-dd date, with a predicted suffix
                /// when the basis is "predicted".
                /// </summary>
                public string DueLabel { get { return Risk.PaymentStatus == "not_applicable" ? "—" : (!Risk.DueDate.HasValue ? "待核实" : Risk.DueDate.Value.ToString("yyyy-MM-dd") + (Risk.Basis == "predicted" ? " 预计" : "")); } }
                public string YearLabel { get { return Risk.PaymentStatus == "not_applicable" ? "—" : (Risk.YearNo <= 0 ? "待核实" : "第" + Risk.YearNo + "年"); } }
                /// <summary>
                /// A missing amount becomes a dash only when no payment applies, the due date has
                /// passed, or the patent is terminated; every other amount goes to Money. For
                /// example, a null annual fee with -5 days shows "—", but with 30 days it goes to
                /// Money(null).
                /// </summary>
                private string LedgerAmount(decimal? amount)
                {
                    return !amount.HasValue && (Risk.PaymentStatus == "not_applicable" ||
                        (Risk.DaysRemaining.HasValue && Risk.DaysRemaining.Value < 0) ||
                        PatentBilling.IsTerminated(Record)) ? "—" : Money(amount);
                }
                public string AnnualLabel { get { return LedgerAmount(Billing.Annual); } }
                public string PenaltyLabel { get { return LedgerAmount(Billing.Penalty); } }
                public string TotalLabel { get { return LedgerAmount(Billing.Total); } }
                public string DaysLabel { get { return Risk.DaysRemaining.HasValue ? Risk.DaysRemaining.Value.ToString() : "—"; } }
                public string Owner { get { return Empty(Record.Owner); } }
                public string Applicant { get { return Empty(Record.Applicant); } }
                public string Inventors { get { return Empty(Record.Inventors); } }
                public string LegalStatus { get { return Empty(Record.LegalStatus); } }
                public string ApplicationDateLabel { get { return DateText(Record.ApplicationDate); } }
                public string GrantDateLabel { get { return DateText(Record.GrantDate); } }
                /// <summary>
                /// Converts the stored UTC verification time to local time before formatting it.
                /// </summary>
                public string VerifiedLabel { get { return Record.LastVerifiedAtUtc.HasValue ? Record.LastVerifiedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—"; } }
                private FeeRecord LastPayment { get { return _lastPayment; } }
                public string LastPaymentLabel { get { FeeRecord f = LastPayment; return f != null ? DateText(f.PaymentDate) : "—"; } }
                /// <summary>
                /// Passes null to Money when PatentBilling.Known rejects the fee, so an unknown
                /// amount is never shown as a number.
                /// </summary>
                public string LastPaidLabel { get { FeeRecord f = LastPayment; return f != null ? Money(PatentBilling.Known(f) ? (decimal?)f.Amount : null) : "待核实"; } }
                public int ReceiptCount { get { return (Record.Receipts ?? new List<ReceiptRecord>()).Count; } }
                /// <summary>
                /// The denominator is always 7, whatever count PatentMetadata.Completeness returns.
                /// </summary>
                public string Completeness { get { return PatentMetadata.Completeness(Record).ToString() + "/7"; } }
                /// <summary>
                /// Only "stop" and "continue" get their own wording. Any other value, or the
                /// absence of a decision, shows the undecided text.
                /// </summary>
                public string Decision { get { DecisionRecord d = LatestDecision(Record); return d == null ? "暂未决定" : (d.Decision == "stop" ? "不再续费" : (d.Decision == "continue" ? "继续维持" : "暂未决定")); } }
            }

            /// <summary>
            /// Holds one official query job for display. Number can be set freely without raising a
            /// notification.
            /// </summary>
            private sealed class QueueRow : System.ComponentModel.INotifyPropertyChanged
            {
                public string Number { get; set; }
                public string JobId { get; private set; }
                public string Label { get; private set; }
                public string Stage { get; private set; }
                public string Status { get; private set; }
                public string Result { get; private set; }

                public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

                /// <summary>
                /// Does nothing when all five values are unchanged, compared with ordinal string
                /// equality. Otherwise it replaces all five together and raises a single
                /// all-properties notification.
                /// </summary>
                public void Update(string job, string label, string stage, string status, string result)
                {
                    if (JobId == job && Label == label && Stage == stage && Status == status && Result == result)
                        return;
                    JobId = job;
                    Label = label;
                    Stage = stage;
                    Status = status;
                    Result = result;
                    var changed = PropertyChanged;
                    if (changed != null) changed(this, new System.ComponentModel.PropertyChangedEventArgs(""));
                }
            }

            /// <summary>
            /// A plain bag of values with no change notification, so code that changes Selected
            /// after binding will not update a bound view.
            /// </summary>
            private sealed class FailureChoice
            {
                public bool Selected { get; set; }
                public string Number { get; set; }
                public string Label { get; set; }
                public string Reason { get; set; }
                public string Key { get; set; }
                public string JobId { get; set; }
                public bool Rejected { get; set; }
                public bool Recoverable { get; set; }
            }

            /// <summary>
            /// Account and Password default to "" rather than null, and Type starts as a fixed
            /// login type.
            /// </summary>
            internal sealed class LoginProfileDraft
            {
                public OfficialAccountProfile Profile;
                public string Type = "自然人登录";
                public string Account = "";
                public string Password = "";
            }
        }
    }
}
