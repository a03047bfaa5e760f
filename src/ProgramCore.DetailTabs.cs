/*
 * Builds the detail view for one patent as four tabs: an overview of billing figures and field
 * sources, fee records grouped by year with official tiers and raw evidence, receipt attachments
 * with drag and drop, and a history of changes and decisions. The tab content is rebuilt from the
 * PatentRecord on every call. Billing figures come from PatentBilling.Evaluate, using today's date
 * and the ledger settings. Buttons inside the tabs go through UseRecord, which selects the patent
 * in the table first so the shared window commands act on that row. The same commands are also
 * wired into the table's right-click menu, and the full view can open in its own window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PatentRuntime;

public static partial class ProgramCore
{
public sealed partial class PatentWindow : Window
{
    /// <summary>
    /// Assembles the tab control for one patent. The full flag reaches only DenseOverview for the
    /// overview tab; the other three tabs ignore it.
    /// </summary>
    private TabControl BuildDetailTabs(PatentRecord p, bool full)
    {
        TabControl tabs = new TabControl { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(0, 8, 0, 0) };
        tabs.SetResourceReference(Control.ForegroundProperty, "Fg");
        StackPanel overview = new StackPanel();
        // Evaluated once per build, so every billing line in the overview uses the same snapshot
        // of today's date. risk carries the due date, the days remaining and the basis used.
        PatentBilling patentBilling = PatentBilling.Evaluate(p, DateTime.Today, _ledger.Settings);
        RiskResult risk = patentBilling.Risk;
        AddDetailLine(overview, "申请号", p.ApplicationNumber);
        AddDetailLine(overview, "专利类型", p.PatentType);
        AddDetailLine(overview, "法律状态", p.LegalStatus);
        AddDetailLine(overview, "本期缴费", patentBilling.Status);
        // When risk.Basis is "predicted", the due date gets a suffix showing it was estimated
        // rather than read from an official record.
        AddDetailLine(overview, "下次截止日", DateText(risk.DueDate) + ((risk.Basis == "predicted") ? "（预计）" : ""));
        AddDetailLine(overview, "应缴年费", Money(patentBilling.Annual));
        AddDetailLine(overview, "当前滞纳金", Money(patentBilling.Penalty));
        AddDetailLine(overview, "应缴合计", Money(patentBilling.Total));
        AddDetailLine(overview, "剩余/超期", DaysDescription(risk.DaysRemaining));
        AddDetailLine(overview, "费用依据", DueSource(risk) + "；" + patentBilling.PenaltyBasis);
        AddDetailLine(overview, "当前权利人", p.Owner);
        AddDetailLine(overview, "初始申请人", p.Applicant);
        AddDetailLine(overview, "发明人姓名", p.Inventors);
        AddDetailLine(overview, "申请日", DateText(p.ApplicationDate));
        AddDetailLine(overview, "授权日", DateText(p.GrantDate));
        AddDetailLine(overview, "授权公告号", p.GrantPublicationNumber);
        AddDetailLine(overview, "公开号", p.PublicationNumber);
        AddDetailLine(overview, "代理机构", p.Agency);
        AddDetailLine(overview, "代理人", p.Agent);
        AddDetailLine(overview, "案件状态", p.CaseStatus);
        AddDetailLine(overview, "资料状态", PatentMetadata.Status(p));
        AddDetailLine(overview, "资料核实", p.BasicInfoVerifiedAtUtc.HasValue ? p.BasicInfoVerifiedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "尚未核实");
        AddDetailLine(overview, "费用核实", p.LastVerifiedAtUtc.HasValue ? p.LastVerifiedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "尚未核实");
        // One line per field source, and a null list shows nothing. Any source value other than
        // official, manual or inferred falls into the not-yet-verified label.
        foreach (PatentFieldSource source in p.FieldSources ?? new List<PatentFieldSource>())
        {
            string text = ((source.Source == "official") ? "官网获取" : ((source.Source == "manual") ? "用户填写" : ((source.Source == "inferred") ? "规则推测" : "尚未核实")));
            // An official Owner source gets a more specific label, because the value shown is the
            // currently registered holder.
            if (source.Field == "Owner" && source.Source == "official")
            {
                text = "官网当前登记主体（申请信息）";
            }
            // The official value is appended only when it is non-blank and differs from the value
            // the record holds, as read by PatentMetadata.Read. For example, an Owner kept as A
            // with official value B shows the source label plus B, flagged as different; equal
            // values add nothing.
            string value = text + ((!string.IsNullOrWhiteSpace(source.OfficialValue) && PatentMetadata.Read(p, source.Field) != source.OfficialValue) ? ("；官网值：" + source.OfficialValue + "（与保留值不同）") : "");
            AddDetailLine(overview, source.Field, value);
        }
        WrapPanel wrapPanel = new WrapPanel
        {
            Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
        };
        // Each button goes through UseRecord, so the table selection moves to this patent before
        // the shared command runs.
        wrapPanel.Children.Add(RecordButton("编辑资料", delegate
        {
            UseRecord(p, EditPatent);
        }));
        wrapPanel.Children.Add(RecordButton("恢复官网资料", delegate
        {
            UseRecord(p, delegate { RestoreOfficialMetadata(p); });
        }));
        wrapPanel.Children.Add(RecordButton("复制申请号", delegate
        {
            UseRecord(p, delegate
            {
                Clipboard.SetText(p.ApplicationNumber);
            });
        }));
        overview.Children.Add(wrapPanel);
        StackPanel feePanel = new StackPanel();
        // CurrentDueEstimate rows are left out, so only stored fee records are listed. The rest
        // are grouped by YearNo with the newest year first, and a key of 0 or below appears under
        // the catch-all other-fees heading.
        foreach (IGrouping<int, FeeRecord> yearGroup in (p.Fees ?? new List<FeeRecord>()).Where((FeeRecord x) => x.Kind != "CurrentDueEstimate").GroupBy((FeeRecord x) => x.YearNo).OrderByDescending((IGrouping<int, FeeRecord> g) => g.Key))
        {
            feePanel.Children.Add(Txt((yearGroup.Key > 0) ? ("第 " + yearGroup.Key + " 年") : "其他费用 / 未标注年度", 14.0, bold: true, "Fg"));
            // Looks up the official assessment for the same year. With none, the year reads as
            // pending verification, and any status other than official_paid or payment_observed
            // reads as not confirmed paid.
            CnipaYearAssessment cnipaYearAssessment = (p.OfficialAnnualYears ?? new List<CnipaYearAssessment>()).FirstOrDefault((CnipaYearAssessment x) => x.YearNo == yearGroup.Key);
            AddDetailLine(feePanel, "年度核实", (cnipaYearAssessment == null) ? "待核实" : ((cnipaYearAssessment.Status == "official_paid") ? "官网确认已缴清" : ((cnipaYearAssessment.Status == "payment_observed") ? "观察到付款，是否缴清待核实" : "未确认缴清")));
            // Within a year, later due dates come first, and ties are ordered by payment date
            // ascending.
            foreach (FeeRecord fee in yearGroup.OrderByDescending((FeeRecord x) => x.DueDate).ThenBy((FeeRecord x) => x.PaymentDate))
            {
                string label = (fee.OfficialInsufficient ? "官方应缴（费不足）" : FeeKind(fee.Kind));
                // The seven parts are joined in order: amount, insufficiency note, separator,
                // source label, historical-snapshot note, due date and payment date. The optional
                // parts are empty strings when they don't apply, so they drop out.
                string[] parts = new string[7];
                // An amount is shown only when PatentBilling.Known accepts the fee; otherwise
                // Money receives null.
                decimal? value = (PatentBilling.Known(fee) ? new decimal?(fee.Amount) : ((decimal?)null));
                parts[0] = Money(value);
                parts[1] = (fee.OfficialInsufficient ? " · 官网原始应缴金额，剩余应补金额待核实" : "");
                parts[2] = " · ";
                // Source codes other than cnipa, manual and predicted are shown as they stand.
                parts[3] = ((fee.Source == "cnipa") ? "官网核实" : ((fee.Source == "manual") ? "人工登记" : ((fee.Source == "predicted") ? "规则预测" : fee.Source)));
                parts[4] = (fee.IsHistorical ? " · 历史快照，未用于本期已缴判断" : "");
                parts[5] = (fee.DueDate.HasValue ? " · 截止 " + DateText(fee.DueDate) : "");
                parts[6] = (fee.PaymentDate.HasValue ? " · 实缴 " + DateText(fee.PaymentDate) : "");
                AddDetailLine(feePanel, label, string.Concat(parts));
            }
            // Official penalty tiers for this year are listed under the year. Tiers with no year
            // are handled after the loop.
            foreach (CnipaPenaltyTier tier in (p.OfficialPenaltyTiers ?? new List<CnipaPenaltyTier>()).Where((CnipaPenaltyTier x) => x.YearNo == yearGroup.Key))
            {
                AddDetailLine(feePanel, "官网备选区间", FormatPenaltyTier(tier, DateTime.Today));
            }
            StackPanel evidencePanel = new StackPanel();
            // Raw evidence whose text names a fee type of the year goes into a collapsed
            // expander as selectable read-only text. The expander is added even when there is no evidence for the year.
            foreach (OfficialFeeEvidenceRecord evidence in (p.OfficialFeeEvidence ?? new List<OfficialFeeEvidenceRecord>()).Where(new FeeYearGroupContext { group = yearGroup }.HasMatchingFeeType))
            {
                evidencePanel.Children.Add(CopyText(evidence.Section + (evidence.IsCurrent ? " · 当前" : " · 历史") + "\n" + evidence.RawJson));
            }
            feePanel.Children.Add(new Expander
            {
                Header = "官网原始记录",
                Content = evidencePanel,
                Margin = new Thickness(0.0, 3.0, 0.0, 8.0)
            });
        }
        // Tiers whose YearNo is 0 name no year, so they are listed at the end under a
        // pending-year label.
        foreach (CnipaPenaltyTier unassignedTier in (p.OfficialPenaltyTiers ?? new List<CnipaPenaltyTier>()).Where((CnipaPenaltyTier x) => x.YearNo == 0))
        {
            AddDetailLine(feePanel, "年度待核实", FormatPenaltyTier(unassignedTier, DateTime.Today));
        }
        // Checked before the payment button is added, so the placeholder appears only when no year
        // group and no unassigned tier produced anything.
        if (feePanel.Children.Count == 0)
        {
            feePanel.Children.Add(Txt("尚无费用记录，核查或登记后显示。", 13.0, bold: false, "Muted"));
        }
        feePanel.Children.Add(RecordButton("登记已付款", delegate
        {
            UseRecord(p, AddManualPayment);
        }));
        // A transparent background, rather than none, lets the whole panel area receive drag
        // events and not only its children.
        StackPanel receiptPanel = new StackPanel
        {
            AllowDrop = true,
            MinHeight = 150.0,
            Background = Brushes.Transparent
        };
        receiptPanel.Children.Add(Txt("可拖入 PDF 或图片；原文件保留。", 13.0, bold: false, "Muted"));
        // Shows the copy effect only for file-drop data and refuses anything else. Marking the
        // event handled keeps later handlers from changing the effect.
        receiptPanel.PreviewDragOver += delegate (object _, DragEventArgs args)
        {
            args.Effects = (args.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None);
            args.Handled = true;
        };
        receiptPanel.PreviewDrop += delegate (object _, DragEventArgs args)
        {
            // Data that isn't a file list gives null, and the drop is ignored.
            string[] files = args.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null)
            {
                return;
            }
            // Dropped files take the same path as 关联票据: hashed, copied into the receipt archive
            // and merged in one store update, where a file already attached (same content hash)
            // is skipped.
            _ = AttachReceiptsAsync(p, files);
        };
        receiptPanel.Children.Add(RecordButton("添加票据文件", delegate
        {
            UseRecord(p, AddReceipt);
        }));
        // Each attached receipt gets a title, a file-name line and action buttons, and every
        // closure captures that receipt.
        foreach (ReceiptRecord receipt in p.Receipts ?? new List<ReceiptRecord>())
        {
            StackPanel receiptItem = new StackPanel
            {
                Margin = new Thickness(0.0, 5.0, 0.0, 3.0)
            };
            // A year of 0 or below shows as pending year, and the receipt number passes through
            // Empty.
            TextBlock titleText = Txt(((receipt.YearNo > 0) ? ("第 " + receipt.YearNo + " 年") : "年度待核实") + " · " + Empty(receipt.ReceiptNumber), 13.0, bold: true, "Fg");
            titleText.Cursor = Cursors.Hand;
            // Clicking the title does the same as the open button below: it opens the file with
            // its associated program, or reports that it is missing.
            titleText.MouseLeftButtonDown += delegate
            {
                UseRecord(p, delegate
                {
                    if (File.Exists(receipt.LocalPath))
                    {
                        // UseShellExecute lets the shell choose the program for the file type.
                        Process.Start(new ProcessStartInfo(receipt.LocalPath)
                        {
                            UseShellExecute = true
                        });
                    }
                    else
                    {
                        SetStatus("票据文件不存在，请重新关联", error: true);
                    }
                });
            };
            receiptItem.Children.Add(titleText);
            // Missing files are still listed, with a missing marker, so their link can be edited.
            // The tooltip shows the full path that is trimmed here.
            TextBlock fileText = Txt(Path.GetFileName(receipt.LocalPath) + (File.Exists(receipt.LocalPath) ? "" : "（文件缺失）"), 12.0, bold: false, "Muted");
            fileText.TextTrimming = TextTrimming.CharacterEllipsis;
            fileText.ToolTip = receipt.LocalPath;
            receiptItem.Children.Add(fileText);
            // Shares the window's resources, so the menu picks up the same theme keys.
            ContextMenu contextMenu = new ContextMenu
            {
                Resources = base.Resources
            };
            AddMenu(contextMenu, "复制完整路径", delegate
            {
                UseRecord(p, delegate
                {
                    Clipboard.SetText(receipt.LocalPath);
                });
            });
            fileText.ContextMenu = contextMenu;
            WrapPanel receiptButtons = new WrapPanel();
            receiptButtons.Children.Add(RecordButton("打开", delegate
            {
                UseRecord(p, delegate
                {
                    if (File.Exists(receipt.LocalPath))
                    {
                        Process.Start(new ProcessStartInfo(receipt.LocalPath)
                        {
                            UseShellExecute = true
                        });
                    }
                    else
                    {
                        SetStatus("票据文件不存在，请重新关联", error: true);
                    }
                });
            }));
            receiptButtons.Children.Add(RecordButton("定位", delegate
            {
                UseRecord(p, delegate
                {
                    if (File.Exists(receipt.LocalPath))
                    {
                        // Explorer's /select switch opens the folder with the file highlighted.
                        // The path is quoted so spaces in it survive.
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + receipt.LocalPath + "\"")
                        {
                            UseShellExecute = true
                        });
                    }
                    else
                    {
                        SetStatus("票据文件不存在，请重新关联", error: true);
                    }
                });
            }));
            receiptButtons.Children.Add(RecordButton("修改关联信息", delegate
            {
                UseRecord(p, delegate
                {
                    // Only the receipt's link details are edited; EditReceipt saves, rebuilds
                    // these tabs and confirms that the file itself is not overwritten.
                    EditReceipt(p, receipt);
                });
            }));
            receiptItem.Children.Add(receiptButtons);
            receiptPanel.Children.Add(receiptItem);
        }
        // Official receipt notices are metadata only, so they are listed as lines rather than as
        // files that can be opened.
        foreach (CnipaReceiptNotice officialReceiptNotice in p.OfficialReceiptNotices ?? new List<CnipaReceiptNotice>())
        {
            AddDetailLine(receiptPanel, "官网收据发文", Empty(officialReceiptNotice.ReceiptNumber) + " · 第 " + officialReceiptNotice.YearNo + " 年（元数据，尚非下载文件）");
        }
        StackPanel historyPanel = new StackPanel();
        // Blank error values show as pending, through AddDetailLine.
        AddDetailLine(historyPanel, "最近查询失败", QueryReasonLabel(p.LastQueryError));
        AddDetailLine(historyPanel, "资料获取说明", p.BasicInfoError);
        // Changes and renewal decisions are each listed newest first.
        foreach (PatentChange change in (p.Changes ?? new List<PatentChange>()).OrderByDescending((PatentChange x) => x.AtUtc))
        {
            AddDetailLine(historyPanel, change.AtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), change.Field + " · " + change.Before + " → " + change.After + " · " + change.Source);
        }
        foreach (DecisionRecord decision in (p.Decisions ?? new List<DecisionRecord>()).OrderByDescending((DecisionRecord x) => x.DecidedAtUtc))
        {
            AddDetailLine(historyPanel, "续费决定", decision.DecidedAtUtc.ToLocalTime().ToString("yyyy-MM-dd") + " · " + decision.Decision + " · " + decision.DecidedBy + " · " + decision.Reason);
        }
        // Each distinct observation time in the official evidence counts as one check run, listed
        // newest first.
        foreach (DateTime observedAt in (from x in p.OfficialFeeEvidence ?? new List<OfficialFeeEvidenceRecord>() select x.LastSeenAtUtc).Distinct().OrderByDescending((DateTime x) => x))
        {
            AddDetailLine(historyPanel, "官网核查记录", observedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
        }
        KeyValuePair<string, StackPanel>[] sections = new KeyValuePair<string, StackPanel>[4]
        {
            new KeyValuePair<string, StackPanel>("概览", overview),
            new KeyValuePair<string, StackPanel>("费用记录", feePanel),
            new KeyValuePair<string, StackPanel>("票据", receiptPanel),
            new KeyValuePair<string, StackPanel>("变更历史", historyPanel)
        };
        foreach (KeyValuePair<string, StackPanel> section in sections)
        {
            TabItem tabItem = new TabItem
            {
                Header = section.Key
            };
            // Only the overview passes through DenseOverview. Horizontal scrolling is disabled so
            // long values wrap within the width.
            ScrollViewer scrollViewer = new ScrollViewer
            {
                Content = ((section.Key == "概览") ? DenseOverview(section.Value, full) : section.Value),
                Padding = new Thickness(0.0, 4.0, 8.0, 0.0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            tabItem.Content = scrollViewer;
            // Resource references, rather than fixed brushes, let the tabs follow theme changes.
            tabItem.SetResourceReference(Control.ForegroundProperty, "Fg");
            tabItem.SetResourceReference(Control.BackgroundProperty, "Input");
            tabs.Items.Add(tabItem);
        }
        return tabs;
    }

    /// <summary>
    /// A read-only borderless TextBox, so values look like plain text but can be selected and
    /// copied. The explicit empty Style replaces any implicit TextBox style, and null text becomes
    /// an empty string.
    /// </summary>
    private static TextBox CopyText(string text)
    {
        TextBox textBox = new TextBox
        {
            Text = text ?? "",
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0.0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0.0),
            Margin = new Thickness(0.0, 1.0, 0.0, 1.0),
            Style = new Style(typeof(TextBox)),
            FontSize = 12.5
        };
        textBox.SetResourceReference(Control.ForegroundProperty, "Fg");
        return textBox;
    }

    /// <summary>
    /// Adds a two-column row: a fixed 90-pixel label column and a value column that takes the rest.
    /// The label is also stored in Tag, and blank or null values display as pending verification.
    /// </summary>
    private static void AddDetailLine(Panel panel, string label, string value)
    {
        Grid grid = new Grid
        {
            Tag = label,
            Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(90.0)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        TextBlock textBlock = Txt(label, 12.0, bold: false, "Muted");
        textBlock.TextWrapping = TextWrapping.Wrap;
        textBlock.Margin = new Thickness(0.0, 1.0, 8.0, 0.0);
        grid.Children.Add(textBlock);
        TextBox element = CopyText(string.IsNullOrWhiteSpace(value) ? "待核实" : value);
        Grid.SetColumn(element, 1);
        grid.Children.Add(element);
        panel.Children.Add(grid);
    }

    /// <summary>
    /// Selects the patent by its application number, then runs the action only if a record is
    /// selected afterwards. If the patent is outside the current filter, nothing runs and an error
    /// status asks the user to switch to all.
    /// </summary>
    private void UseRecord(PatentRecord p, Action action)
    {
        SelectNumber(p.ApplicationNumber);
        if (SelectedRecord() != null)
        {
            action();
        }
        else
        {
            SetStatus("该专利已不在当前筛选结果，请先切换到全部。", error: true);
        }
    }

    /// <summary>
    /// Does nothing when no record is selected. The details window is non-modal and closes on
    /// Escape.
    /// </summary>
    private void ShowFullDetails()
    {
        PatentRecord patentRecord = SelectedRecord();
        if (patentRecord != null)
        {
            Window w = AuxiliaryWindow((Empty(patentRecord.Title) + " · 完整详情"), 960.0, 780.0);
            w.Content = FullDetailPage(patentRecord);
            // PreviewKeyDown sees Escape before any focused child control can handle it.
            w.PreviewKeyDown += delegate (object _, KeyEventArgs args)
            {
                if (args.Key == Key.Escape)
                {
                    w.Close();
                }
            };
            w.Show();
        }
    }

    /// <summary>
    /// Attaches the menu to the table. Most entries call window commands that act on the current
    /// selection.
    /// </summary>
    private void BuildLedgerContextMenu()
    {
        ContextMenu contextMenu = new ContextMenu
        {
            Resources = base.Resources
        };
        _table.ContextMenu = contextMenu;
        AddMenu(contextMenu, "查看详情", delegate
        {
            ShowDetail(show: true);
        });
        AddMenu(contextMenu, "登记缴费", AddManualPayment);
        AddMenu(contextMenu, "核查此专利", async delegate
        {
            await QuerySelectedAsync(feesOnly: false);
        });
        AddMenu(contextMenu, "查看最近查询失败原因", delegate
        {
            ShowFailureForSelection();
        });
        AddMenu(contextMenu, "编辑资料", EditPatent);
        AddMenu(contextMenu, "复制申请号", delegate
        {
            // Copies every selected application number, one per line, while the detail tab's
            // button copies only its own patent.
            Clipboard.SetText(string.Join(Environment.NewLine, SelectedNumbers()));
        });
        AddMenu(contextMenu, "打开官网查询", delegate
        {
            Process.Start(new ProcessStartInfo("https://cpquery.cponline.cnipa.gov.cn/chinesepatent/index")
            {
                UseShellExecute = true
            });
        });
        AddMenu(contextMenu, "关联票据", AddReceipt);
        AddMenu(contextMenu, "记录续费决定", AddDecision);
        AddMenu(contextMenu, "归档 / 恢复监控", ToggleArchive);
        // With more than one row selected, the bulk delete runs; otherwise the single-record
        // delete runs.
        AddMenu(contextMenu, "删除", delegate
        {
            if (_table.SelectedItems.Count > 1)
            {
                DeleteSelectedPatents();
            }
            else
            {
                DeletePatent();
            }
        });
        contextMenu.SetResourceReference(Control.BackgroundProperty, "Input");
        contextMenu.SetResourceReference(Control.ForegroundProperty, "Fg");
    }
}
}
