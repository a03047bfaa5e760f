/*
 * Builds the content of the patent window: the drawn caption with its metrics on top, a narrow
 * navigation rail on the left and the ledger workbench beside it. The workbench stacks the heading
 * with its tools (like area, smart query, import/export, views, more, theme, add patent at the top
 * right), the filter row (search, the three filter boxes, the advanced filter popup and the quick
 * filter strip), the filter chips and summary, the selection bar, the official diagnostics panel
 * (hidden until asked for) and the query progress bar at the bottom. BuildWindow adds the ledger
 * grid as the last child, which fills the rest. Every window job without another entry is reached
 * from here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Sets the window's Content and returns the workbench panel into which BuildWindow
            /// adds the ledger grid; the panel's last child fills the remaining space.
            /// </summary>
            private Panel BuildWorkbenchShell()
            {
                var root = new DockPanel();
                root.SetResourceReference(Panel.BackgroundProperty, "Bg");
                var caption = BuildWorkbenchCaption();
                DockPanel.SetDock(caption, Dock.Top);
                root.Children.Add(caption);
                var rail = BuildNavigationRail();
                DockPanel.SetDock(rail, Dock.Left);
                root.Children.Add(rail);
                var shell = new DockPanel { Margin = new Thickness(16, 12, 16, 10), LastChildFill = true };
                root.Children.Add(shell);

                var header = BuildLedgerHeader();
                DockPanel.SetDock(header, Dock.Top);
                shell.Children.Add(header);
                var filters = BuildFilterRow();
                DockPanel.SetDock(filters, Dock.Top);
                shell.Children.Add(filters);
                var tokens = BuildFilterTokenRow();
                DockPanel.SetDock(tokens, Dock.Top);
                shell.Children.Add(tokens);
                // RenderSelectionBar fills and shows the bar once rows are selected.
                _batchBar.Orientation = Orientation.Horizontal;
                _batchBar.Margin = new Thickness(0, 0, 0, 6);
                _batchBar.Visibility = Visibility.Collapsed;
                DockPanel.SetDock(_batchBar, Dock.Top);
                shell.Children.Add(_batchBar);
                var progress = BuildQueryProgressBar();
                DockPanel.SetDock(progress, Dock.Bottom);
                shell.Children.Add(progress);
                var diagnostics = BuildDiagnosticPanel();
                DockPanel.SetDock(diagnostics, Dock.Bottom);
                shell.Children.Add(diagnostics);

                // Search keystrokes and filter-box changes are debounced through _searchDelay;
                // changes made in code while _loadingFilters is set are ignored.
                _search.TextChanged += (_, __) => { if (!_loadingFilters) QueueSearchRefresh(); };
                foreach (var box in new[] { _typeFilter, _ownerFilter, _paymentFilter })
                    box.SelectionChanged += (_, __) => { if (!_loadingFilters) QueueSearchRefresh(); };
                _searchDelay.Tick += (_, __) => { _searchDelay.Stop(); if (!_closed) RefreshFilteredRows(); };
                SizeChanged += (_, __) => { RememberWindowSize(); UpdateFilterOverflow(); UpdateSelectionOverflow(); UpdateShellWidth(); };

                Content = root;
                return shell;
            }

            /// <summary>
            /// The rail's first button stands for the ledger shown here; the others open the task
            /// centre, analytics and settings in their own windows.
            /// </summary>
            private FrameworkElement BuildNavigationRail()
            {
                var rail = new StackPanel { Width = 56, Margin = new Thickness(0, 0, 0, 0) };
                rail.SetResourceReference(Panel.BackgroundProperty, "Input");
                var ledger = NavButton("专利台账", null, () => { _table.Focus(); });
                ledger.Tag = "nav-selected";
                ledger.Margin = new Thickness(8, 12, 8, 8);
                rail.Children.Add(ledger);
                rail.Children.Add(NavButton("查询任务", null, () => ShowQueryTasks(0, null, null)));
                rail.Children.Add(NavButton("统计分析", null, ShowAnalytics));
                rail.Children.Add(NavButton("设置", null, EditSettings));
                return rail;
            }

            /// <summary>
            /// Heading and count on the left; the tools on the right end with "添加专利", the
            /// button the empty-ledger hint points to.
            /// </summary>
            private FrameworkElement BuildLedgerHeader()
            {
                _ledgerHeader = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                _ledgerHeader.ColumnDefinitions.Add(new ColumnDefinition());
                _ledgerHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var heading = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                heading.Children.Add(Txt("专利台账", 20, true));
                _headingCount.Margin = new Thickness(10, 0, 0, 0);
                _headingCount.VerticalAlignment = VerticalAlignment.Center;
                _headingCount.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                heading.Children.Add(_headingCount);
                _ledgerHeader.Children.Add(heading);

                _headerTools = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(_headerTools, 1);
                _ledgerHeader.Children.Add(_headerTools);
                _headerTools.Children.Add(BuildLikeArea());
                // LikeAsync shows its failures here, beside the like button.
                _likeError.FontSize = 11.5; _likeError.VerticalAlignment = VerticalAlignment.Center; _likeError.Margin = new Thickness(6, 0, 8, 0);
                _likeError.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
                _likeError.Visibility = Visibility.Collapsed;
                _headerTools.Children.Add(_likeError);
                _headerTools.Children.Add(BuildSmartQueryButton());
                _headerTools.Children.Add(ToolMenu("导入导出", menu =>
                {
                    AddMenu(menu, "从 CSV 导入…", ImportCsv);
                    AddMenu(menu, "导出全部台账 CSV…", ExportCsv);
                    AddMenu(menu, "导出当前筛选 CSV…", ExportFilteredLedger);
                    menu.Items.Add(new Separator());
                    AddMenu(menu, "导出台账文件副本…", () => { var message = ExportBackup(this); if (message != null) SetStatus(message, true); });
                }));
                _headerTools.Children.Add(ToolMenu("视图", menu =>
                {
                    AddMenu(menu, "列设置…", ManageColumns);
                    menu.Items.Add(new Separator());
                    AddMenu(menu, "标准列", () => ApplyViewPreset("标准"));
                    AddMenu(menu, "精简列", () => ApplyViewPreset("精简"));
                    AddMenu(menu, "完整列", () => ApplyViewPreset("完整"));
                    AddMenu(menu, "权利人视图", ApplyPartyView);
                    AddSavedViewsToMenu(menu);
                }));
                _headerTools.Children.Add(ToolMenu("更多", menu =>
                {
                    AddMenu(menu, "查询任务中心", () => ShowQueryTasks(0, null, null));
                    AddMenu(menu, "统计分析", ShowAnalytics);
                    menu.Items.Add(new Separator());
                    AddMenu(menu, "备份与恢复…", () => ShowBackupCenter(null, null, ""));
                    AddMenu(menu, "设置中心…", EditSettings);
                    AddMenu(menu, "官网账号设置…", EditQuerySettings);
                    AddMenu(menu, "官网诊断与手动备用", ToggleDiagnosticPanel);
                }));
                _themeButton = WorkbenchButton("主题", "secondary", (_, __) => CycleTheme());
                _themeButton.ToolTip = "切换主题：跟随系统 → 浅色 → 深色";
                _headerTools.Children.Add(_themeButton);
                var add = WorkbenchButton("添加专利", "primary", (_, __) => AddPatent());
                add.Content = IconLabel("添加专利", "plus");
                add.ToolTip = "添加专利（Ctrl+N），可粘贴多个申请号或从 CSV 导入";
                add.Margin = new Thickness(0);
                _headerTools.Children.Add(add);
                return _ledgerHeader;
            }

            private Button ToolMenu(string text, Action<ContextMenu> populate)
            {
                var button = MenuButton(text, populate);
                MakeWorkbenchRole(button, "secondary");
                return button;
            }

            /// <summary>
            /// Search, the three filter boxes (shown on wide windows; the "筛选" popup edits the
            /// same boxes), the quick-filter strip and the button that adds a deadline filter.
            /// </summary>
            private FrameworkElement BuildFilterRow()
            {
                _filterRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                foreach (var width in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                    _filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = width });

                _search.Width = 240; _search.Height = 34;
                _search.Padding = new Thickness(10, 0, 10, 0);
                _search.VerticalContentAlignment = VerticalAlignment.Center;
                _search.Margin = new Thickness(0, 0, 8, 0);
                _search.ToolTip = "搜索名称、申请号、权利人、申请人、发明人或备注（Ctrl+F）";
                System.Windows.Automation.AutomationProperties.SetName(_search, "搜索专利");
                _filterRow.Children.Add(_search);

                _extraFilters = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                foreach (var box in new[] { _typeFilter, _ownerFilter, _paymentFilter })
                {
                    box.Width = 132; box.Height = 34; box.Margin = new Thickness(0, 0, 8, 0);
                    box.VerticalContentAlignment = VerticalAlignment.Center;
                    _extraFilters.Children.Add(box);
                }
                Grid.SetColumn(_extraFilters, 1);
                _filterRow.Children.Add(_extraFilters);

                Button advanced = null;
                advanced = WorkbenchButton("筛选", "secondary", (_, __) => ShowAdvancedFilters(advanced));
                advanced.Content = IconLabel("筛选", "filter");
                advanced.ToolTip = "按类型、权利人、缴费状态和期限筛选";
                Grid.SetColumn(advanced, 2);
                _filterRow.Children.Add(advanced);

                _shortcutStrip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                _shortcutScroll = new ScrollViewer
                {
                    Content = _shortcutStrip, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                // The scroll bar is hidden, so the wheel scrolls the strip sideways.
                _shortcutScroll.PreviewMouseWheel += (_, e) => { if (e.Delta > 0) _shortcutScroll.LineLeft(); else _shortcutScroll.LineRight(); e.Handled = true; };
                Grid.SetColumn(_shortcutScroll, 3);
                _filterRow.Children.Add(_shortcutScroll);

                _addShortcut = DetailIcon("plus", "添加天数按钮", (_, __) => ShowDeadlineEditor());
                Grid.SetColumn(_addShortcut, 4);
                _filterRow.Children.Add(_addShortcut);
                RenderQuickShortcuts();
                return _filterRow;
            }

            /// <summary>
            /// The chips of the active filters, the matched/total summary and "清除筛选"; the
            /// row takes no height while nothing is filtered.
            /// </summary>
            private FrameworkElement BuildFilterTokenRow()
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = false };
                _filterTokens.Margin = new Thickness(0);
                _filterTokens.Visibility = Visibility.Collapsed;
                row.Children.Add(_filterTokens);
                _filterSummary.Margin = new Thickness(8, 0, 8, 0);
                _filterSummary.VerticalAlignment = VerticalAlignment.Center;
                _filterSummary.FontSize = 12;
                _filterSummary.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                _filterSummary.Visibility = Visibility.Collapsed;
                row.Children.Add(_filterSummary);
                _clearFilters = WorkbenchButton("清除筛选", "ghost", (_, __) => ClearLedgerFilters());
                _clearFilters.Height = 28;
                _clearFilters.Visibility = Visibility.Collapsed;
                row.Children.Add(_clearFilters);
                return row;
            }

            /// <summary>
            /// The official diagnostics and the manual fallback credentials: hidden until opened
            /// from "更多". It holds the session hint, the result box, the token and userType boxes
            /// and the single-patent check and manual-request observation.
            /// </summary>
            private FrameworkElement BuildDiagnosticPanel()
            {
                var panel = new StackPanel();
                var surface = Card(new Thickness(0, 6, 0, 0), 12);
                surface.Child = panel;
                surface.Visibility = Visibility.Collapsed;
                _diagnosticPanel = surface;
                var title = new DockPanel();
                var close = DetailIcon("close", "收起诊断", (_, __) => ToggleDiagnosticPanel());
                DockPanel.SetDock(close, Dock.Right);
                title.Children.Add(close);
                title.Children.Add(Txt("官网诊断与手动备用凭据", 13, true));
                panel.Children.Add(title);
                _sessionHint.Margin = new Thickness(0, 4, 0, 6);
                panel.Children.Add(_sessionHint);
                var credentials = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                foreach (var field in new[] { new Tuple<string, PasswordBox>("令牌", _token), new Tuple<string, PasswordBox>("userType", _userType) })
                {
                    var label = Txt(field.Item1, 12, false, "Muted");
                    label.VerticalAlignment = VerticalAlignment.Center; label.Margin = new Thickness(0, 0, 6, 0);
                    credentials.Children.Add(label);
                    field.Item2.Width = 200; field.Item2.Margin = new Thickness(0, 0, 14, 0);
                    System.Windows.Automation.AutomationProperties.SetName(field.Item2, field.Item1);
                    credentials.Children.Add(field.Item2);
                }
                panel.Children.Add(credentials);
                var actions = new WrapPanel();
                actions.Children.Add(MakeButton("显示选中专利官网结果", false, async (_, __) => await RefreshOfficialAsync(false)));
                actions.Children.Add(MakeButton("强制核查选中专利", false, async (_, __) => await RefreshOfficialAsync(true)));
                actions.Children.Add(MakeButton("观察官网手动请求", false, async (_, __) => await ObserveManualRequestAsync()));
                actions.Children.Add(MakeButton("查询诊断日志", false, (_, __) => ShowQueryDiagnostics(this)));
                panel.Children.Add(actions);
                _queryResult.IsReadOnly = true;
                _queryResult.TextWrapping = TextWrapping.Wrap;
                _queryResult.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                _queryResult.MaxHeight = 160;
                _queryResult.Margin = new Thickness(0, 4, 0, 0);
                _queryResult.Visibility = Visibility.Collapsed;
                panel.Children.Add(_queryResult);
                return surface;
            }

            Border _diagnosticPanel;

            private void ToggleDiagnosticPanel()
            {
                bool show = _diagnosticPanel.Visibility != Visibility.Visible;
                _diagnosticPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                _sessionHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// Below 1280 pixels the three filter boxes leave the row (the "筛选" popup still edits
            /// them); below 1100 the caption drops its overdue and to-verify counters, which the
            /// popup then offers as quick filters.
            /// </summary>
            private void UpdateShellWidth()
            {
                if (_extraFilters != null) _extraFilters.Visibility = ActualWidth < 1280 ? Visibility.Collapsed : Visibility.Visible;
                foreach (var key in new[] { "已逾期", "待核实" })
                {
                    Button stat;
                    if (_statFilters.TryGetValue(key, out stat)) stat.Visibility = ActualWidth < 1100 ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }
    }
}
