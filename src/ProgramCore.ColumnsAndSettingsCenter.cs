/*
 * Builds the patent ledger grid's custom columns, applies the column view presets and runs the
 * modeless settings centre. The column builders record each column's default width in
 * _defaultWidths, using a negative value for a column that starts hidden, and hook width changes
 * to ScheduleLayoutSave. ApplyViewPreset then reads those widths back to reset widths, order and
 * visibility. ShowSettingsCenter opens its form at once and fills in the official-query settings
 * later, from a snapshot that ReadSettingsSnapshot builds on a background thread. Saving runs
 * through SaveSettingsDraft, which validates the form, writes the ledger through _store.Update and
 * keeps a snapshot of the old values so the write can be rolled back.
 */
namespace PatentRuntime {
    public static partial class ProgramCore {
        public sealed partial class PatentWindow : System.Windows.Window {
            private void AddRichLedgerColumn(string title, string key, double width, bool visible) {
                // Only the title, payment-status and application-number columns get a rich
                // template. Every other key goes to the plain AddLedgerColumn builder and nothing
                // below runs for it.
                if (key != "Title" && key != "PaymentStatus" && key != "ApplicationNumber") { AddLedgerColumn(title, key, width, visible); return; }
                var panel = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
                panel.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(10, 0, 10, 0));
                panel.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                if (key == "Title") {
                    var text = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                    text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("Title"));
                    text.SetBinding(System.Windows.Controls.TextBlock.ToolTipProperty, new System.Windows.Data.Binding("Title"));
                    text.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 13.0);
                    text.SetValue(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.SemiBold);
                    text.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
                    panel.AppendChild(text);
                    // The title cell also carries an application-number badge. It is bound to the
                    // window's own ShowInlineNumber rather than to the row, so one window-level
                    // switch shows or hides it on every row at once.
                    var inline = ApplicationNumberBadge(true);
                    inline.SetBinding(System.Windows.UIElement.VisibilityProperty, new System.Windows.Data.Binding("ShowInlineNumber") { Source = this, Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
                    panel.AppendChild(inline);
                } else if (key == "ApplicationNumber") {
                    // The number column replaces the 10-pixel side margin set above with 4 pixels.
                    panel.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(4, 0, 4, 0));
                    panel.AppendChild(ApplicationNumberBadge(false));
                } else {
                    // The remaining key is PaymentStatus. Its cell is a rounded badge whose
                    // background follows the row's Billing.Severity.
                    var badge = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                    badge.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(5));
                    badge.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(7, 3, 7, 3));
                    badge.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
                    var badgeStyle = new System.Windows.Style(typeof(System.Windows.Controls.Border));
                    // The Input background is the fallback when Severity matches none of the four
                    // trigger values.
                    badgeStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("Input")));
                    foreach (var severity in new[] { "paid", "upcoming", "urgent", "danger" }) {
                        var trigger = new System.Windows.DataTrigger { Binding = new System.Windows.Data.Binding("Billing.Severity"), Value = severity };
                        // Severity values map to background resources as follows: paid to
                        // SuccessBg, upcoming to Selected, urgent to WarningBg and anything else
                        // in the list (danger) to DangerBg.
                        trigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.DynamicResourceExtension(severity == "upcoming" ? "Selected" : severity == "paid" ? "SuccessBg" : severity == "urgent" ? "WarningBg" : "DangerBg")));
                        badgeStyle.Triggers.Add(trigger);
                    }
                    badge.SetValue(System.Windows.FrameworkElement.StyleProperty, badgeStyle);
                    var text = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                    // The visible text goes through PaymentLabelConverter, while the tooltip below
                    // binds the same key unconverted, so hovering shows the raw value.
                    text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding(key) { Converter = new ProgramCore.PatentWindow.PaymentLabelConverter() });
                    text.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 12.0);
                    text.SetValue(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.Normal);
                    text.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, System.Windows.TextWrapping.Wrap);
                    text.SetValue(System.Windows.Controls.TextBlock.LineHeightProperty, 14.0);
                    text.SetBinding(System.Windows.Controls.TextBlock.ToolTipProperty, new System.Windows.Data.Binding(key));
                    var foregroundStyle = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
                    foregroundStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.DynamicResourceExtension("Muted")));
                    foreach (var severity in new[] { "paid", "upcoming", "urgent", "danger" }) {
                        var trigger = new System.Windows.DataTrigger { Binding = new System.Windows.Data.Binding("Billing.Severity"), Value = severity };
                        // Foreground uses the same severity mapping as the badge, except that
                        // upcoming stays Muted like the default.
                        trigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.DynamicResourceExtension(severity == "upcoming" ? "Muted" : severity == "paid" ? "Success" : severity == "urgent" ? "Warning" : "Danger")));
                        foregroundStyle.Triggers.Add(trigger);
                    }
                    text.SetValue(System.Windows.FrameworkElement.StyleProperty, foregroundStyle);
                    badge.AppendChild(text);
                    panel.AppendChild(badge);
                }
                var cell = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                // Only the title column gets a 3-pixel left border. The style below keeps it
                // transparent until the owning DataGridRow is selected and then paints it with
                // Accent, which marks the selected row at its title.
                cell.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(key == "Title" ? 3 : 0, 0, 0, 0));
                var style = new System.Windows.Style(typeof(System.Windows.Controls.Border));
                style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, System.Windows.Media.Brushes.Transparent));
                // FindAncestor at level 1 resolves to the nearest DataGridRow above the cell, so
                // the trigger follows that row's selection state.
                var selection = new System.Windows.DataTrigger { Binding = new System.Windows.Data.Binding("IsSelected") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.DataGridRow), 1) }, Value = true };
                selection.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.DynamicResourceExtension("Accent")));
                style.Triggers.Add(selection);
                cell.SetValue(System.Windows.FrameworkElement.StyleProperty, style);
                cell.AppendChild(panel);
                // PaymentStatus keeps a 160-pixel minimum width so its wrapped badge stays
                // readable, and every other rich column allows 65.
                var column = new System.Windows.Controls.DataGridTemplateColumn {
                    Header = title,
                    SortMemberPath = key,
                    Width = width,
                    MinWidth = key == "PaymentStatus" ? 160 : 65,
                    Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                    CellTemplate = new System.Windows.DataTemplate { VisualTree = cell },
                };
                _table.Columns.Add(column);
                // The sign records default visibility for ApplyViewPreset. For example, width 120
                // with visible false is stored as -120, meaning the column is hidden in the 标准
                // preset and restored at 120 wide.
                _defaultWidths[key] = visible ? width : -width;
                // Any later width change on this column, including a user drag, schedules a layout
                // save.
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.DataGridColumn.WidthProperty, typeof(System.Windows.Controls.DataGridColumn)).AddValueChanged(column, delegate (object a, System.EventArgs b) { ScheduleLayoutSave(); });
            }

            private void ApplyViewPreset(string preset) {
                // The flag stays set while columns are rewritten and is cleared in the finally
                // block even if a step throws.
                _applyingLayout = true;
                try {
                    // Frozen columns are cleared before display indexes are rewritten and set back
                    // to one afterwards, so the column at index 0 stays pinned.
                    _table.FrozenColumnCount = 0;
                    var index = 0;
                    // These keys make up the 精简 preset. Actions is not among them, so the
                    // row-action column is hidden there.
                    var compactKeys = new[] { "Title", "ApplicationNumber", "DueLabel", "DaysLabel", "TotalLabel", "PaymentStatus" };
                    foreach (System.Windows.Controls.DataGridColumn column in _table.Columns) {
                        // Every column in the grid must have an entry in _defaultWidths under its
                        // SortMemberPath, because the indexer throws for a missing key.
                        var defaultWidth = _defaultWidths[column.SortMemberPath];
                        // The width is restored from the absolute stored value, so a column that
                        // is hidden by default still gets its real width back.
                        column.Width = new System.Windows.Controls.DataGridLength(System.Math.Abs(defaultWidth));
                        column.DisplayIndex = index++;
                        // && binds tighter than ||, so 完整 shows every column, 精简 shows only
                        // compactKeys, and 标准 shows columns with a positive default width. Any
                        // other preset string collapses all columns. For example, Actions (stored
                        // as -80) appears only under 完整.
                        column.Visibility = preset == "完整" || preset == "精简" && System.Linq.Enumerable.Contains<string>((System.Collections.Generic.IEnumerable<string>)compactKeys, column.SortMemberPath) || preset == "标准" && defaultWidth > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    }
                    // Clearing the sort key and direction returns the rows to unsorted order for
                    // the RenderRows call below.
                    _sortKey = "";
                    _sortDescending = false;
                    _table.FrozenColumnCount = 1;
                } finally {
                    _applyingLayout = false;
                }
                // These calls run after the finally block, so _applyingLayout is already false
                // when the rows are redrawn and the new layout is scheduled for saving.
                UpdateInlineNumber();
                RenderRows();
                ScheduleLayoutSave();
            }

            private void AddRowActionsColumn() {
                var panel = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
                panel.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
                panel.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                var panelStyle = new System.Windows.Style(typeof(System.Windows.Controls.StackPanel));
                // The action buttons start fully transparent. Any one of the three row triggers
                // below raises opacity to 1, so the buttons show on hover, selection or keyboard
                // focus inside the row.
                panelStyle.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.0));
                foreach (var trigger in new[] { "IsMouseOver", "IsSelected", "IsKeyboardFocusWithin" }) {
                    var visible = new System.Windows.DataTrigger {
                        Binding = new System.Windows.Data.Binding(trigger) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.DataGridRow), 1) },
                        Value = true
                    };
                    visible.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 1.0));
                    panelStyle.Triggers.Add(visible);
                }
                panel.SetValue(System.Windows.FrameworkElement.StyleProperty, panelStyle);
                // Each command string doubles as the button's content and as the value the click
                // handler branches on.
                foreach (var command in new[] { "核查", "···" }) {
                    var button = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Button));
                    button.SetValue(System.Windows.Controls.Button.ContentProperty, command);
                    button.SetValue(System.Windows.Controls.Button.FontSizeProperty, 12.0);
                    button.SetValue(System.Windows.Controls.Button.PaddingProperty, new System.Windows.Thickness(5, 5, 5, 5));
                    button.SetValue(System.Windows.Controls.Button.TemplateProperty, RoundedButtonTemplate());
                    button.SetResourceReference(System.Windows.Controls.Button.BackgroundProperty, "Input");
                    button.SetResourceReference(System.Windows.Controls.Button.ForegroundProperty, "Fg");
                    button.SetResourceReference(System.Windows.Controls.Button.BorderBrushProperty, "Line");
                    button.SetValue(System.Windows.Controls.Button.ToolTipProperty, command == "核查" ? "核查此专利" : "更多操作");
                    // The handler is async void on the UI thread. Marking the event handled first
                    // stops the click from bubbling further up to the grid.
                    button.AddHandler(System.Windows.Controls.Button.ClickEvent, (System.Windows.RoutedEventHandler)(async delegate (object sender, System.Windows.RoutedEventArgs e) {
                        e.Handled = true;
                        var clicked = (System.Windows.Controls.Button)sender;
                        var row = clicked.DataContext as ProgramCore.PatentWindow.PatentRow;
                        if (row == null) return;
                        // The clicked row becomes the only selection, so the context menu and the
                        // query act on that row and not on an earlier multi-selection.
                        _table.SelectedItems.Clear(); _table.SelectedItem = row;
                        // 核查 starts a query for this row's application number alone. The other
                        // button opens the grid's shared context menu under the button instead of
                        // at the mouse pointer.
                        if (command == "核查") await StartQueryAsync(ProgramCore.OfficialQueryMode.All, new[] { row.ApplicationNumber }, true, false, null);
                        else { _table.ContextMenu.PlacementTarget = clicked; _table.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; _table.ContextMenu.IsOpen = true; }
                    }));
                    panel.AppendChild(button);
                }
                var column = new System.Windows.Controls.DataGridTemplateColumn {
                    Header = "操作", SortMemberPath = "Actions", CanUserSort = false, Width = 80, MinWidth = 75,
                    CellTemplate = new System.Windows.DataTemplate { VisualTree = panel }, Visibility = System.Windows.Visibility.Collapsed,
                };
                _table.Columns.Add(column);
                // The action column starts hidden, so it is recorded as -80. The 完整 preset shows
                // it at 80 pixels, and 标准 and 精简 keep it hidden.
                _defaultWidths["Actions"] = -80;
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.DataGridColumn.WidthProperty, typeof(System.Windows.Controls.DataGridColumn)).AddValueChanged(column, delegate (object a, System.EventArgs b) { ScheduleLayoutSave(); });
            }

            private static ProgramCore.PatentWindow.SettingsLoadSnapshot ReadSettingsSnapshot(string directory) {
                // Called through Task.Run, so it only touches the store classes and the objects it
                // creates here, never window fields.
                var snapshot = new ProgramCore.PatentWindow.SettingsLoadSnapshot { State = new ProgramCore.OfficialQueryStateStore(directory).Load() };
                // Each saved account profile becomes a draft. Type and Account are filled in only
                // where a credential can be read.
                snapshot.Accounts = System.Linq.Enumerable.ToList<ProgramCore.PatentWindow.LoginProfileDraft>(System.Linq.Enumerable.Select<ProgramCore.OfficialAccountProfile, ProgramCore.PatentWindow.LoginProfileDraft>((System.Collections.Generic.IEnumerable<ProgramCore.OfficialAccountProfile>)ProgramCore.OfficialAccountProfile.List(snapshot.State), (ProgramCore.OfficialAccountProfile p) => new ProgramCore.PatentWindow.LoginProfileDraft { Profile = p }));
                foreach (var account in snapshot.Accounts) {
                    ProgramCore.OfficialLoginCredential credential = null;
                    try {
                        // Only the account type and account name are copied into the draft. The
                        // password is never taken from the credential.
                        credential = new ProgramCore.OfficialLoginCredentialStore(directory, account.Profile.Id, false).Read();
                        if (credential != null) { account.Type = credential.AccountType; account.Account = credential.Account; }
                    } catch (System.Exception error) {
                        // Only the exception type name goes into the message, and a later failure
                        // overwrites an earlier one. The loop still continues to the remaining
                        // accounts.
                        snapshot.CredentialProblem = "部分凭据读取失败（" + error.GetType().Name + "），请核对后重新保存。";
                    } finally {
                        // The credential's password and account are blanked after every attempt,
                        // whether the read succeeded or failed. The draft keeps its own copy of
                        // the account name.
                        if (credential != null) { credential.Password = ""; credential.Account = ""; }
                    }
                }
                return snapshot;
            }

            private async void ShowSettingsCenter(string category, bool firstAccountSetup = false) {
                // _requestedSettingsCategory is a field, not a local, so a second call made while
                // the first is still loading changes the category the first call selects when
                // loading finishes.
                _settingsSessionVersion++;
                _requestedSettingsCategory = category;
                // With no ledger loaded, the backup centre opens instead and no settings window is
                // created.
                if (_ledger == null) { ShowBackupCenter(null, null, "台账读取失败，可从备份恢复。原文件将保留到恢复前副本。"); return; }
                // An already visible settings window is reused: it switches category, is restored
                // if minimized and brought to the front.
                if (_settingsWindow != null && _settingsWindow.IsVisible) { _settingsWindow.SelectCategory(category); if (_settingsWindow.WindowState == System.Windows.WindowState.Minimized) _settingsWindow.WindowState = System.Windows.WindowState.Normal; _settingsWindow.Activate(); return; }
                // query stays null until the background load finishes. The save closures capture
                // the variable itself, so a save made before then skips the login configuration,
                // and a save made afterwards sees the copy assigned below.
                ProgramCore.OfficialQuerySettings query = null;
                var d = NewDialog("设置中心");
                _settingsWindow = d;
                d.EnableCategories();
                d.AddCategory("常规"); d.AddChoice("theme", "界面主题", new[] { "跟随系统", "浅色", "深色" }, ThemeName(_themeMode));
                d.AddChoice("density", "表格密度", new[] { "标准", "紧凑" }, _tableDensity == "compact" ? "紧凑" : "标准");
                d.AddCheck("singleClick", "单击专利时展开详情", _drawerSingleClick); d.AddCheck("pinDetail", "固定详情，使用左右分栏", _drawerPinned);
                d.AddInfo("默认双击或按 Enter 查看详情；Esc 收起。F5 只刷新本地台账。表头可排序、拖动和调整列宽。");
                d.AddCategory("提醒规则"); var r = _ledger.Settings;
                d.AddText("watch", "关注提醒（提前天数）", r.WatchDays.ToString(System.Globalization.CultureInfo.InvariantCulture)); d.AddText("urgent", "紧急提醒（提前天数）", r.UrgentDays.ToString(System.Globalization.CultureInfo.InvariantCulture)); d.AddText("critical", "最高提醒（提前天数）", r.CriticalDays.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The preview line shows either the validation error or the ordering hint, and the
                // band labels are updated only when the three values are valid.
                var riskHint = d.AddPreview();
                System.Action refreshRiskHint = delegate {
                    var error = ValidateRiskSettings(d);
                    riskHint.Text = error ?? "期限从近到远：最高提醒 → 紧急提醒 → 关注提醒。智能核查分段同步使用这些界限。";
                    if (error == null) UpdateQueryBandLabels(d, int.Parse(d.Value("urgent")), int.Parse(d.Value("watch")));
                };
                // Each edit of any of the three day fields re-runs the hint. The immediate call
                // below fills it once with the current values.
                foreach (var key in new[] { "watch", "urgent", "critical" }) d.WatchText(key, refreshRiskHint);
                refreshRiskHint();
                d.AddCategory("文件与备份"); d.AddText("archive", "票据归档目录", _ledger.ReceiptArchiveDirectory); d.AddInfo("台账数据目录：" + _store.DataDirectory);
                d.AddAction("打开台账数据目录", delegate { OpenSettingsDirectory(d, _store.DataDirectory); });
                d.AddAction("打开票据目录", delegate { OpenSettingsDirectory(d, d.Value("archive")); });
                // Settings are saved first and the backup centre opens only when the save returns
                // no error. AcceptSaved is called before the backup centre opens.
                d.AddAction("保存设置并打开备份与恢复…", delegate {
                    var settingsError = SaveSettingsDraft(d, query);
                    if (settingsError != null) { d.ShowError(settingsError); return; }
                    d.AcceptSaved(); ShowBackupCenter(null, null, "");
                });
                d.AddInfo("进入备份与恢复前会保存当前设置；支持加密文件、Quicker 云端、旧记录找回及自动备份。");
                d.AddInfo("备份包含已保存的监控申请号、台账和登录配置。");
                AddAutomaticFields(d);
                // The dialog's own save path runs the same SaveSettingsDraft, so a null result
                // means accepted and a string is shown as the error.
                d.Validate = delegate (ProgramCore.PatentWindow.FormDialog form) {
                    return SaveSettingsDraft(form, query);
                };
                // The field is cleared only if it still points at this dialog, so closing an old
                // window cannot clear a newer one.
                d.Closed += delegate { if (object.ReferenceEquals(_settingsWindow, d)) _settingsWindow = null; };
                // The category order is set now for the categories that exist, and set again after
                // loading adds the query-related categories.
                d.OrderCategories(new[] { "常规", "官网账号", "智能核查", "提醒规则", "自动运行与提醒", "文件与备份", "高级设置" });
                d.SelectCategory("常规");
                d.SetContentLoading(true);
                // The callback runs when the dialog closes. Only a saved close, while the main
                // window is still open, copies the stored settings back into the window fields and
                // re-applies row height (38 compact, 42 standard), theme, drawer size, rows and
                // query counters.
                d.ShowModeless(delegate(bool saved) {
                    if (_closed || !saved) return;
                    _themeMode = _ledger.Settings.ThemeMode; _tableDensity = _ledger.Settings.View.Density == "compact" ? "compact" : "standard"; _drawerPinned = _ledger.Settings.View.DetailPinned; _drawerSingleClick = _ledger.Settings.View.SingleClickDetail;
                    _table.RowHeight = _tableDensity == "compact" ? 38 : 42; ApplyTheme(); ResizeDrawer(); RenderRows(); UpdatePendingQueryCounts(); UpdateQueryProgress(); SetStatus("", false);
                });
                ProgramCore.PatentWindow.SettingsLoadSnapshot loaded = null;
                try {
                    // Without a coordinator, no snapshot is read and no account or query fields
                    // are added. query stays null, so saving writes only the ledger settings.
                    if (_coordinator != null) {
                        loaded = await System.Threading.Tasks.Task.Run<ProgramCore.PatentWindow.SettingsLoadSnapshot>(delegate { return ReadSettingsSnapshot(_store.DataDirectory); });
                        // If the window closed or a newer settings window replaced it during the
                        // read, the loaded account drafts are cleared and the load is abandoned.
                        if (_closed || !d.IsVisible || !object.ReferenceEquals(_settingsWindow, d)) { loaded.ClearAccounts(); return; }
                        // The form edits a copy, so the loaded state's own settings object is left
                        // unchanged until a save.
                        query = loaded.State.Settings.Copy();
                        // The diagnostic read starts in the background and the dialog receives the
                        // pending task, not the result.
                        d.DiagnosticEvents = System.Threading.Tasks.Task.Run<System.Collections.Generic.IList<ProgramCore.OfficialQueryDiagnosticEvent>>(delegate { return _diagnostics.Read(); });
                        AddQuerySettingsFields(d, query, loaded, firstAccountSetup);
                    }
                    if (_closed || !d.IsVisible) return;
                    d.OrderCategories(new[] { "常规", "官网账号", "智能核查", "提醒规则", "自动运行与提醒", "文件与备份", "高级设置" });
                    // The latest requested category is selected, which may differ from the one
                    // passed to this call.
                    d.SelectCategory(_requestedSettingsCategory);
                    d.RefreshTheme(_colors);
                    d.SetContentLoading(false);
                } catch {
                    // Any failure while loading clears the loaded account drafts. The error is
                    // shown only if the window is still open.
                    if (loaded != null) loaded.ClearAccounts();
                    if (!_closed && d.IsVisible) d.ShowError("设置读取未完成，原配置已保留。请关闭此窗口后重新打开。");
                }
            }

            private static string ValidateRiskSettings(ProgramCore.PatentWindow.FormDialog d) {
                int watch, urgent, critical;
                // All three fields must parse as integers and satisfy 1 ≤ critical ≤ urgent ≤
                // watch ≤ 365. For example, 90/30/7 passes, while critical 0, urgent above watch,
                // watch 400 or any non-numeric value fails with the message below.
                if (int.TryParse(d.Value("watch"), out watch) && int.TryParse(d.Value("urgent"), out urgent) && int.TryParse(d.Value("critical"), out critical) && critical >= 1 && urgent >= critical && watch >= urgent && watch <= 365) return null;
                return "请设置 1 ≤ 最高提醒 ≤ 紧急提醒 ≤ 关注提醒 ≤ 365 天。";
            }

            private static void UpdateQueryBandLabels(ProgramCore.PatentWindow.FormDialog d, int urgent, int watch) {
                d.SetFieldLabel("nearRefresh", urgent + " 天内及逾期：隔几天核查");
                // For urgent 30 and watch 90, the bands read 30 天内, 31–90 and 90 天以上. When watch
                // equals urgent, the middle band has no days, so it is relabelled and disabled.
                d.SetFieldLabel("mediumRefresh", watch > urgent ? (urgent + 1) + "–" + watch + " 天到期：隔几天核查" : "关注与紧急范围重合：本段暂不使用");
                d.SetFieldEnabled("mediumRefresh", watch > urgent);
                d.SetFieldLabel("farRefresh", watch + " 天以上：隔几天核查");
            }

            private string SaveSettingsDraft(ProgramCore.PatentWindow.FormDialog form, ProgramCore.OfficialQuerySettings query) {
                // Each failed check switches the form to the category holding the bad field before
                // returning its message. The checks run in this order, and the first failure stops
                // the save.
                var riskError = ValidateRiskSettings(form);
                if (riskError != null) { form.SelectCategory("提醒规则"); return riskError; }
                ProgramCore.PatentAutomaticSettings automatic;
                var automaticError = ReadAutomaticFields(form, out automatic);
                if (automaticError != null) { form.SelectCategory("自动运行与提醒"); return automaticError; }
                // An empty archive path is accepted. A non-empty one must be absolute.
                var archive = form.Value("archive").Trim();
                if (archive.Length > 0 && !System.IO.Path.IsPathRooted(archive)) { form.SelectCategory("文件与备份"); return "票据目录请输入完整路径。"; }
                ProgramCore.OfficialQuerySettings nextQuery = null;
                // Query settings are read only when the background load has produced them.
                if (query != null) {
                    var queryError = TryReadQuerySettings(form, query, out nextQuery);
                    if (queryError != null) return queryError;
                }
                ProgramCore.PatentWindow.UiSettingsSnapshot before = null;
                // The ledger write is held in a delegate so SaveLoginConfiguration can decide when
                // to run it. int.Parse is reached only after ValidateRiskSettings passed, so the
                // three day fields parse.
                System.Action mutateSettings = delegate {
                    // The pending layout-save timer is stopped and the view save counter advanced
                    // before the ledger is rewritten.
                    _layoutTimer.Stop();
                    System.Threading.Interlocked.Increment(ref _viewSaveVersion);
                    _ledger = _store.Update(delegate (ProgramCore.PatentLedger l) {
                        // A missing View object is created first, so both the snapshot and the
                        // view writes below have one to work with.
                        if (l.Settings.View == null) l.Settings.View = new ProgramCore.LedgerViewSettings();
                        // The snapshot is taken inside the update from the stored ledger, before
                        // any field is changed, and is what a rollback restores.
                        before = new ProgramCore.PatentWindow.UiSettingsSnapshot(l);
                        l.Settings.Automatic = automatic;
                        l.Settings.WatchDays = int.Parse(form.Value("watch")); l.Settings.UrgentDays = int.Parse(form.Value("urgent")); l.Settings.CriticalDays = int.Parse(form.Value("critical"));
                        l.Settings.ThemeMode = ThemeKey(form.Value("theme")); l.ReceiptArchiveDirectory = archive;
                        l.Settings.View.Density = form.Value("density") == "紧凑" ? "compact" : "standard";
                        l.Settings.View.DetailPinned = form.BoolValue("pinDetail"); l.Settings.View.SingleClickDetail = form.BoolValue("singleClick");
                    });
                };
                // A rollback is a no-op if the update never reached the point where the snapshot
                // is taken.
                System.Action rollbackSettings = delegate { if (before != null) _ledger = _store.Update(before.Restore); };
                // With query settings loaded, the login configuration save receives both delegates
                // and its result is returned as this method's result.
                if (query != null) return SaveLoginConfiguration(form, false, nextQuery, mutateSettings, rollbackSettings, true);
                // Without query settings, the ledger is written directly, and any exception is
                // returned as a message instead of being thrown.
                try { mutateSettings(); return null; } catch (System.Exception error) { return "设置未能保存：" + error.Message; }
            }
        }
    }
}
