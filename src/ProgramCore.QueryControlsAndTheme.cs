/*
 * Runs the ledger window's query controls, saved-result summaries and theme. ResumeQueryAsync and
 * CancelQueryAsync pass work to the shared _coordinator, then reload the local ledger and refresh
 * the progress display. The _refreshing and _closed flags stop overlapping runs and skip UI
 * updates after the window closes. FormatSavedOfficialSummary counts a patent's fee records whose
 * Source is "cnipa" and hands penalty tiers to AppendPenaltySummary, which formats today's tier
 * with FormatPenaltyTier. CycleTheme saves the next theme through _store, then ApplyTheme rebuilds
 * every resource brush, button colour and DataGrid style from the chosen ThemeColors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Returns at once when there is no coordinator or a run is already active. _refreshing
            /// is set before the first await, so a second click during the run is ignored, and the
            /// finally block clears it whatever happens.
            /// </summary>
            private async Task ResumeQueryAsync()
            {
                if (_coordinator == null || _refreshing) return;
                // While a manual observation is active, the resume is refused with a status
                // message and _refreshing is never set, so no cleanup is needed.
                if (_diagnosing)
                {
                    SetStatus("正在观察官网手动请求，请先完成观察再继续任务。", false);
                    return;
                }
                _refreshing = true;
                try
                {
                    // The progress read before resuming decides the argument. True is passed only
                    // when the task is blocked and OfficialLoginStates reports that its block
                    // reason cannot resume automatically under the AutoLoginRecovery setting.
                    // Paused tasks, and blocked tasks that can recover, pass false.
                    var blocked = _coordinator.GetProgress();
                    var canAuto = OfficialLoginStates.CanResumeAutomatically(blocked.BlockReason,
                        _coordinator.LoadSettings().AutoLoginRecovery);
                    var result = await _coordinator.ResumeAsync(
                        blocked.Status == "blocked" && !canAuto);
                    // The window may close during the await. Returning here skips the reload, but
                    // the finally block still runs and clears _refreshing.
                    if (_closed) return;
                    await LoadLocalAsync();
                    // Maps the final status to the text kept in _sessionDiagnostic. A blocked
                    // result uses QueryBlockedText for its reason, paused and cancelled get fixed
                    // messages, and any other status clears the text. Errors from any step reach
                    // the status bar through KnownQueryError only while the window is open.
                    _sessionDiagnostic = result.Status == "blocked"
                        ? QueryBlockedText(result.BlockReason)
                        : result.Status == "paused" ? "查询任务已暂停；已完成的记录已保存。"
                        : result.Status == "cancelled" ? "查询任务已取消；已完成的记录已保存。" : "";
                }
                catch (Exception exception) { if (!_closed) SetStatus(KnownQueryError(exception), true); }
                finally
                {
                    _refreshing = false;
                    // Runs after _refreshing is cleared, so the progress display sees the run as
                    // finished.
                    if (!_closed) UpdateQueryProgress();
                }
            }
            /// <summary>
            /// Cancel is called through Task.Run so the call does not run on the UI thread. A
            /// failure is reported as a status error, and progress is refreshed afterwards either
            /// way while the window is open.
            /// </summary>
            private async Task CancelQueryAsync()
            {
                if (_coordinator == null) return;
                try
                {
                    await Task.Run(() =>
                    {
                        _coordinator.Cancel();
                    });
                }
                catch { SetStatus("取消任务失败，请刷新台账后重试。", true); }
                if (!_closed) UpdateQueryProgress();
            }


            /// <summary>
            /// True only when the verification timestamp, converted to local time, falls on today's
            /// local date. A null patent or a missing timestamp gives false. A UTC time late in the
            /// day can land on the next local date, so the conversion comes before the comparison.
            /// </summary>
            private static bool HasTodayOfficialResult(PatentRecord patent)
            {
                return patent != null && patent.LastVerifiedAtUtc.HasValue &&
                    patent.LastVerifiedAtUtc.Value.ToLocalTime().Date == DateTime.Today;
            }

            /// <summary>
            /// Reads LastVerifiedAtUtc.Value directly, so it expects a verified patent. A null Fees
            /// list counts as empty, null entries are skipped, and only records with Source "cnipa"
            /// are counted, split by Kind into paid and payable.
            /// </summary>
            private static string FormatSavedOfficialSummary(PatentRecord patent)
            {
                var fees = patent.Fees ?? new List<FeeRecord>();
                var text = new StringBuilder("本地保存的官网核实时间：")
                    .Append(patent.LastVerifiedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
                    .AppendLine().Append("官网已缴记录 ").Append(fees.Count(f =>
                        f != null && f.Source == "cnipa" && f.Kind == "paid"))
                    .Append(" 条；应缴记录 ").Append(fees.Count(f =>
                        f != null && f.Source == "cnipa" && f.Kind == "payable"))
                    .Append(" 条。");
                // The penalty-paid line is written only when at least one such record exists. Its
                // text notes that these records are not part of the paid annual fee amount.
                var penaltyPaid = fees.Count(f =>
                    f != null && f.Source == "cnipa" && f.Kind == "penalty_paid");
                if (penaltyPaid > 0)
                    text.AppendLine().Append("官网已缴滞纳金记录 ").Append(penaltyPaid)
                        .Append(" 条（不计入年费已缴金额）。");
                AppendPenaltySummary(text, patent.OfficialPenaltyTiers, DateTime.Today);
                return text.ToString();
            }

            /// <summary>
            /// Adds nothing for a null or empty tier list, or for a list holding only nulls.
            /// Otherwise it writes the tier count, the single tier that covers today, and a warning
            /// when any tier has no patent year.
            /// </summary>
            private static void AppendPenaltySummary(StringBuilder text, IList<CnipaPenaltyTier> tiers, DateTime today)
            {
                if (tiers == null || tiers.Count == 0) return;
                var list = tiers.Where(t => t != null).ToList();
                if (list.Count == 0) return;
                text.AppendLine().Append("官网滞纳金缴费区间 ").Append(list.Count)
                    .Append(" 档；按缴费日期选用一档，不相加。完整区间见右侧详情。");
                // Compares dates only, inclusive at both ends, so a tier running from day A to day
                // B matches on A and on B. The today line is written only when exactly one tier
                // matches; no match or overlapping matches add nothing.
                var range = list.Where(t => t.PeriodStart.Date <= today.Date && t.PeriodEnd.Date >= today.Date).ToList();
                if (range.Count == 1)
                {
                    text.AppendLine().Append("今日对应档：").Append(FormatPenaltyTier(range[0], today)).Append("。实际应缴请以官网为准。");
                }
                // A YearNo of 0 marks a tier that is not tied to one patent year. Any such tier
                // adds the note asking for a check on the official site.
                if (list.Any(t => t.YearNo == 0))
                    text.AppendLine().Append("部分档位无法唯一对应专利年度，需在官网核对。");
            }

            /// <summary>
            /// Builds one tier line: a "第 N 年" prefix when YearNo is positive, otherwise the
            /// to-be-checked prefix, then the period, the today marker when the period covers
            /// today, then the amounts with two decimals in the current culture. With base 900,
            /// penalty 45 and total 945, the amounts read ¥900.00 + ¥45.00 = ¥945.00 where the
            /// culture uses a period for decimals. TotalAmount is shown as stored, not summed here.
            /// </summary>
            private static string FormatPenaltyTier(CnipaPenaltyTier tier, DateTime today)
            {
                var year = tier.YearNo > 0 ? "第 " + tier.YearNo + " 年 · " : "年度待核对 · ";
                var current = tier.PeriodStart.Date <= today.Date && tier.PeriodEnd.Date >= today.Date ? " · 今日所在区间" : "";
                return year + tier.PeriodStart.ToString("yyyy-MM-dd") + " 至 " + tier.PeriodEnd.ToString("yyyy-MM-dd") + current +
                    string.Format(CultureInfo.CurrentCulture, " · 年费 ¥{0:N2} + 滞纳金 ¥{1:N2} = 合计 ¥{2:N2}",
                        tier.AnnualBaseAmount, tier.PenaltyAmount, tier.TotalAmount);
            }
            private void UpdateRefreshState() { UpdateSmartQueryButton(); }
            /// <summary>
            /// Clears the session diagnostic and hides the result box; the box is shown again by
            /// whatever fills it.
            /// </summary>
            private void ClearQueryResult()
            {
                _sessionDiagnostic = "";
                _queryResult.Clear(); _queryResult.Visibility = Visibility.Collapsed;
            }
            /// <summary>Pauses during a query and clears the now-stale
            /// result area when official credentials are edited.</summary>
            private void CredentialChanged()
            {
                // Pauses only while a run is active. Exceptions from Pause are ignored, so the
                // clear and the button refresh below always run.
                if (_refreshing && _coordinator != null)
                {
                    try { _coordinator.Pause(); } catch { }
                }
                ClearQueryResult();
                UpdateRefreshState();
            }
            private void SelectNumber(string number)
            {
                // Does nothing when the table has no items. Otherwise it drops any multi-selection
                // and selects the first row whose number matches under SameNumber. When no row
                // matches, the selection is left empty.
                var rows = _table.ItemsSource == null ? null : _table.ItemsSource.Cast<PatentRow>();
                if (rows == null) return; _table.SelectedItems.Clear();
                _table.SelectedItem = rows.FirstOrDefault(r => SameNumber(r.ApplicationNumber, number));
            }
            /// <summary>
            /// Null text is shown as empty, and whitespace text hides the status line. The colour
            /// is set by resource reference to the "Danger" or "Muted" key, so it follows later
            /// theme changes made by ApplyTheme.
            /// </summary>
            private void SetStatus(string text, bool error = false)
            {
                _status.Text = text ?? ""; _status.ToolTip = _status.Text;
                _status.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
                _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Danger" : "Muted");
            }
            private static PatentRecord Find(PatentLedger ledger, string number)
            {
                return ledger.Patents.FirstOrDefault(p => SameNumber(p.ApplicationNumber, number));
            }
            /// <summary>
            /// Same lookup as Find, but a missing patent throws InvalidOperationException with a
            /// message asking the user to refresh the ledger.
            /// </summary>
            private static PatentRecord Require(PatentLedger ledger, string number)
            {
                var patent = Find(ledger, number);
                if (patent == null) throw new InvalidOperationException("专利已被其他窗口移除，请刷新台账。");
                return patent;
            }
            /// <summary>
            /// Newest decision by DecidedAtUtc. A null or empty Decisions list gives null.
            /// OrderByDescending is stable, so among equal timestamps the earliest in the list
            /// wins.
            /// </summary>
            private static DecisionRecord LatestDecision(PatentRecord patent)
            {
                return (patent.Decisions ?? new List<DecisionRecord>()).OrderByDescending(d => d.DecidedAtUtc).FirstOrDefault();
            }
            /// <summary>
            /// Only trims; matching uses PatentStore.NormalizeApplicationNumber in SameNumber
            /// instead.
            /// </summary>
            private static string NormalizeNumber(string raw) { return (raw ?? "").Trim(); }
            /// <summary>
            /// Both sides are normalised by the store. An empty normalised left side never matches,
            /// so two blank numbers are not treated as the same patent.
            /// </summary>
            private static bool SameNumber(string left, string right)
            {
                var a = PatentStore.NormalizeApplicationNumber(left);
                return a.Length > 0 && a == PatentStore.NormalizeApplicationNumber(right);
            }
            /// <summary>
            /// Display helper that shows the "not entered" placeholder for null or whitespace
            /// values.
            /// </summary>
            private static string Empty(string value)
            {
                return string.IsNullOrWhiteSpace(value) ? "未录入" : value;
            }
            /// <summary>
            /// A null value is searched as empty text. An empty query matches everything, because
            /// IndexOf of an empty string returns 0.
            /// </summary>
            private static bool Contains(string value, string query)
            {
                return (value ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }
            private static string DateText(DateTime? date) { return date.HasValue ? date.Value.ToString("yyyy-MM-dd") : ""; }
            /// <summary>
            /// Blank input counts as valid and leaves date at DateTime.MinValue. Other input must
            /// match yyyy-MM-dd exactly after trimming, so a month without zero padding fails.
            /// </summary>
            private static bool ValidDate(string value, out DateTime date)
            {
                date = DateTime.MinValue;
                return string.IsNullOrWhiteSpace(value) || DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
            }
            /// <summary>
            /// Returns null for both blank and malformed text. ValidDate is what tells these two
            /// cases apart.
            /// </summary>
            private static DateTime? ParseOptionalDate(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return null;
                DateTime date;
                return DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out date) ? date : (DateTime?)null;
            }
            /// <summary>
            /// Tries the current culture first, then the invariant culture. NumberStyles.Number
            /// accepts signs, group separators and a decimal point, but not currency symbols.
            /// </summary>
            private static bool TryAmount(string value, out decimal amount)
            {
                return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out amount) ||
                    decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
            }
            /// <summary>
            /// Maps stored fee kinds to display labels. An unknown kind is shown as stored, and a
            /// blank kind shows the placeholder.
            /// </summary>
            private static string FeeKind(string kind)
            {
                switch (kind)
                {
                    case "payable": return "官方应缴";
                    case "payable_settled": return "官方应缴（费足）";
                    case "penalty": return "滞纳金";
                    case "penalty_paid": return "官方已缴滞纳金";
                    case "paid": return "官方已缴";
                    case "manual_paid": return "人工登记待核实";
                    default: return Empty(kind);
                }
            }

            /// <summary>
            /// Passes the current _colors, so a dialog takes the theme in force when it is created.
            /// </summary>
            private FormDialog NewDialog(string title)
            {
                return new FormDialog(this, title, _colors);
            }


            /// <summary>
            /// Cycles system → light → dark → system. With no ledger loaded, the change stays in
            /// memory only. Otherwise it is saved first, and _themeMode changes only after the
            /// store update succeeds, so a failed save keeps the old theme.
            /// </summary>
            private void CycleTheme()
            {
                var next = _themeMode == "system" ? "light" : _themeMode == "light" ? "dark" : "system";
                if (_ledger == null) { _themeMode = next; ApplyTheme(); return; }
                try
                {
                    _ledger = _store.Update(l => { l.Settings.ThemeMode = next; });
                    _themeMode = next; ApplyTheme();
                }
                catch (Exception exception) { SetStatus("主题设置失败：" + exception.Message, true); }
            }
            /// <summary>
            /// ThemeName and ThemeKey are inverses for the three modes. Any unknown key or name
            /// maps to the system mode.
            /// </summary>
            private static string ThemeName(string key) { return key == "light" ? "浅色" : key == "dark" ? "深色" : "跟随系统"; }
            private static string ThemeKey(string name) { return name == "浅色" ? "light" : name == "深色" ? "dark" : "system"; }
            /// <summary>
            /// Must run again after any theme change, because it writes fixed brushes into window
            /// resources, buttons, inputs and newly built DataGrid styles.
            /// </summary>
            private void ApplyTheme()
            {
                _colors = ThemeColors.For(_themeMode);
                _appliedThemeMode = _themeMode;
                Resources["Bg"] = _colors.Bg; Resources["Fg"] = _colors.Fg; Resources["Muted"] = _colors.Muted;
                Resources["Card"] = _colors.Card; Resources["Input"] = _colors.Input; Resources["Line"] = _colors.Line;
                Resources["Accent"] = _colors.Accent; Resources["Primary"] = _colors.Primary;
                Resources["AccentText"] = _colors.AccentText; Resources["Transparent"] = System.Windows.Media.Brushes.Transparent;
                Resources["Selected"] = _colors.Selected;
                // Treats the theme as dark when the red channel of the background is below 100.
                // The cast assumes Bg is a SolidColorBrush. The overlay, row-line and patent-type
                // brushes below are chosen from this flag.
                var dark = ((System.Windows.Media.SolidColorBrush)_colors.Bg).Color.R < 100;
                Resources["HoverOverlay"] = ThemeColors.Brush(dark ? "#12FFFFFF" : "#0C2038B1");
                Resources["PressOverlay"] = ThemeColors.Brush(dark ? "#20FFFFFF" : "#182038B1");
                Resources["RowLine"] = ThemeColors.Brush(dark ? "#2B2B2B" : "#F0F2F6");
                Resources["Danger"] = _colors.Danger;
                // Patent-type colors: invention blue / utility green / design violet.
                Resources["PatentInventionFg"] = ThemeColors.Brush(dark ? "#B9C9F4" : "#45649B");
                Resources["PatentInventionBg"] = ThemeColors.Brush(dark ? "#2D374B" : "#EDF2FC");
                Resources["PatentUtilityFg"] = ThemeColors.Brush(dark ? "#AAD7CC" : "#34786B");
                Resources["PatentUtilityBg"] = ThemeColors.Brush(dark ? "#283F3A" : "#EAF5F1");
                Resources["PatentDesignFg"] = ThemeColors.Brush(dark ? "#D0BFE8" : "#7B629D");
                Resources["PatentDesignBg"] = ThemeColors.Brush(dark ? "#3B3248" : "#F3EEF8");
                Resources["Success"] = _colors.Success; Resources["SuccessBg"] = _colors.SuccessBg;
                Resources["Warning"] = _colors.Warning; Resources["WarningBg"] = _colors.WarningBg;
                Resources["DangerBg"] = _colors.DangerBg;
                Background = _colors.Bg; Foreground = _colors.Fg;
                _themeButton.Content = "主题：" + ThemeName(_themeMode);
                // A button's role comes from its Tag. "primary" gets the primary fill with accent
                // text, "nav-selected" gets the selected fill with accent text, "ghost", "icon"
                // and "chip" are transparent, and the rest use the card colour.
                foreach (var b in _buttons)
                {
                    var role = Convert.ToString(b.Tag);
                    var isPrimary = role == "primary";
                    b.Background = isPrimary ? _colors.Primary
                        : role == "nav-selected" ? _colors.Selected
                        : (role == "ghost" || role == "icon" || role == "chip") ? System.Windows.Media.Brushes.Transparent
                        : _colors.Card;
                    b.Foreground = isPrimary ? _colors.AccentText : role == "nav-selected" ? _colors.Accent : _colors.Fg;
                    b.BorderBrush = _colors.Line;
                }
                StyleInput(_search); _search.Background = _colors.Card;
                StyleInput(_queryResult);
                _queueProgress.Background = _colors.Input; _queueProgress.Foreground = _colors.Accent; _queueProgress.BorderBrush = _colors.Line;
                StyleCombo(_filter); StyleCombo(_typeFilter);
                StyleCombo(_ownerFilter); StyleCombo(_paymentFilter);
                StylePassword(_token); StylePassword(_userType);
                _table.Background = _colors.Card; _table.Foreground = _colors.Fg;
                _table.BorderBrush = _colors.Line;
                _table.HorizontalGridLinesBrush = (System.Windows.Media.Brush)Resources["RowLine"];
                _table.VerticalGridLinesBrush = _colors.Line; _table.RowBackground = _colors.Card; _table.AlternatingRowBackground = _colors.Card;
                // The hover trigger is added before the selected trigger. WPF applies later
                // triggers over earlier ones, so a selected row keeps its selected background
                // while hovered.
                var rowStyle = new Style(typeof(DataGridRow));
                rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, _colors.Fg)); rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, _colors.Card));
                var selectedRow = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
                selectedRow.Setters.Add(new Setter(Control.BackgroundProperty, _colors.Selected)); selectedRow.Setters.Add(new Setter(Control.ForegroundProperty, _colors.Fg));
                var hoverRow = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true }; hoverRow.Setters.Add(new Setter(Control.BackgroundProperty, _colors.Input));
                rowStyle.Triggers.Add(hoverRow); rowStyle.Triggers.Add(selectedRow); _table.RowStyle = rowStyle;

                // The payment column is found by its SortMemberPath. If the table has no such
                // column, the severity colouring is skipped.
                var paymentColumn = _table.Columns.FirstOrDefault(c => c.SortMemberPath == "PaymentStatus") as DataGridTextColumn;
                if (paymentColumn != null)
                {
                    var paymentStyle = new Style(typeof(TextBlock));
                    paymentStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0)));
                    paymentStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                    foreach (var severity in new[] { "paid", "urgent", "danger", "muted" })
                    {
                        // Colours payment text by Billing.Severity on the row item. Severity
                        // values outside the four listed keep the inherited foreground.
                        var trigger = new DataTrigger { Binding = new System.Windows.Data.Binding("Billing.Severity"), Value = severity };
                        trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, severity == "danger" ? _colors.Danger
                            : severity == "paid" ? _colors.Accent
                            : severity == "urgent" ? ThemeColors.Brush("#C87915") : _colors.Muted));
                        paymentStyle.Triggers.Add(trigger);
                    }
                    paymentColumn.ElementStyle = paymentStyle;
                }
                var header = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
                header.Setters.Add(new Setter(Control.BackgroundProperty, _colors.Card));
                header.Setters.Add(new Setter(Control.ForegroundProperty, _colors.Muted));
                header.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Normal));
                header.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
                header.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
                header.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
                header.Setters.Add(new Setter(Control.BorderBrushProperty, _colors.Line));
                header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
                _table.ColumnHeaderStyle = header;
                var cellStyle = new Style(typeof(DataGridCell));
                cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0))); cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
                cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, _colors.Fg)); cellStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Normal));
                cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
                // Replaces the default focus visual with a thin rounded border whose colour
                // follows the "Muted" resource.
                var cellFocus = new FrameworkElementFactory(typeof(Border));
                cellFocus.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                cellFocus.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
                cellFocus.SetResourceReference(Border.BorderBrushProperty, "Muted");
                cellFocus.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
                var noCellFocus = new Style(typeof(Control));
                noCellFocus.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = cellFocus }));
                cellStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, noCellFocus));
                // The cell template is a Border whose background is template-bound to the cell's
                // Background. This lets the hover and selected triggers below show through the
                // plain ContentPresenter.
                var cellBorder = new FrameworkElementFactory(typeof(Border));
                cellBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                var cellContent = new FrameworkElementFactory(typeof(ContentPresenter));
                cellBorder.AppendChild(cellContent);
                cellStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(DataGridCell)) { VisualTree = cellBorder }));
                // Cell hover follows the whole row, found as the nearest ancestor DataGridRow. The
                // selected trigger is added later, so it wins when both apply.
                var cellHover = new DataTrigger { Binding = new System.Windows.Data.Binding("IsMouseOver") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) }, Value = true };
                cellHover.Setters.Add(new Setter(Control.BackgroundProperty, _colors.Input)); cellStyle.Triggers.Add(cellHover);
                var cellSelected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
                cellSelected.Setters.Add(new Setter(Control.BackgroundProperty, _colors.Selected)); cellSelected.Setters.Add(new Setter(Control.ForegroundProperty, _colors.Fg));
                cellStyle.Triggers.Add(cellSelected); _table.CellStyle = cellStyle;
                StyleQueryTaskControls();
                RefreshChildThemes();
                _detailSignature = ""; RenderDetail();
                // The filter summary is refreshed only when a ledger has been loaded.
                if (_ledger != null) UpdateFilterSummary();
            }
        }
    }
}
