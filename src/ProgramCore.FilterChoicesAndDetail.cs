/*
 * Fills the type, owner and payment-status combo boxes from the loaded rows, writes six stat
 * labels and quick-filter button styles, and rebuilds the detail pane for the current selection.
 * UpdateFilterChoices raises _loadingFilters for the whole repopulation, and the finally block
 * clears it even if a call throws. SetChoices keeps the current selection even when it has left
 * the new list. RenderDetail compares a signature string with the last one rendered and only
 * clears and rebuilds the header and tabs when it differs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PatentRuntime
{
public static partial class ProgramCore
{
    public sealed partial class PatentWindow : Window
    {
        private void UpdateFilterChoices()
        {
            _loadingFilters = true;
            try
            {
                // Each list starts with a fixed "all" entry followed by distinct values in sorted
                // order. Blank types are dropped here, while owners are passed through Empty
                // instead.
                SetChoices(_typeFilter, new[] { "全部类型" }.Concat(_rows.Select(r => r.Record.PatentType).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().OrderBy(v => v)));
                SetChoices(_ownerFilter, new[] { "全部权利人" }.Concat(_rows.Select(r => Empty(r.Record.Owner)).Distinct().OrderBy(v => v)));
                SetChoices(_paymentFilter, new[] { "全部缴费状态" }.Concat(_rows.Select(r => r.PaymentStatus).Distinct().OrderBy(v => v)));
            }
            finally { _loadingFilters = false; }
        }
        private static void SetChoices(ComboBox combo, IEnumerable<string> source)
        {
            var selected = combo.SelectedItem as string;
            var values = source.ToArray();
            // If the item array is unchanged, the method returns before touching ItemsSource, so
            // the selection is left alone.
            if (combo.ItemsSource is string[] old && old.SequenceEqual(values)) return;
            // A previous selection missing from the new values is appended at the end. For
            // example, selection "X" with new values ["全部类型","A"] becomes ["全部类型","A","X"].
            if (!string.IsNullOrEmpty(selected) && !values.Contains(selected)) values = values.Concat(new[] { selected }).ToArray();
            // With no prior selection, the first item, the "all" entry, is selected.
            combo.ItemsSource = values; combo.SelectedItem = selected ?? values.FirstOrDefault();
        }
        private void RenderStats()
        {
            // At least six stat labels are required, since indexes 0 to 5 are written below.
            if (_statValues.Count < 6) return;
            _statValues[0].Text = _rows.Count.ToString(); _statValues[1].Text = _rows.Count(r => MatchesQuick(r, "30天内")).ToString(); _statValues[2].Text = _rows.Count(r => MatchesQuick(r, "已逾期")).ToString(); _statValues[3].Text = _rows.Count(r => MatchesQuick(r, "待核实")).ToString();
            // Only rows flagged ActivePayable are summed. Null amounts add zero, and the tooltips
            // report how many were skipped.
            var payable = _rows.Where(r => r.Billing.ActivePayable).ToList();
            _statValues[4].Text = Money(payable.Sum(r => r.Billing.Annual ?? 0));
            _statValues[5].Text = Money(payable.Sum(r => r.Billing.Penalty ?? 0));
            _statValues[4].ToolTip = "仅合计已知待缴年费，不含滞纳金；未计入 " + payable.Count(r => r.Billing.Annual == null) + " 件年费金额待核实的专利。人工已付待核实、已归档、不续费不计入待缴。";
            _statValues[5].ToolTip = "仅合计已知本期当前档位；未计入 " + payable.Count(r => r.Billing.Penalty == null) + " 件滞纳金待核实的专利。";
            // If every payable row lacks an amount, the zero total is replaced by the pending
            // text. With no payable rows, the total stays at 0.
            if (payable.Count > 0 && payable.All(r => r.Billing.Annual == null)) _statValues[4].Text = "待核实";
            if (payable.Count > 0 && payable.All(r => r.Billing.Penalty == null)) _statValues[5].Text = "待核实";
            _statValues[3].ToolTip = "仅统计费用、期限、历史缴费或查询异常；权利人、授权日缺项不计入。";
            _headingCount.Text = "";
            foreach (var item in _quickFilters)
            {
                item.Value.Content = item.Key;
                item.Value.FontWeight = item.Key == _quickFilter ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
        private void RenderDetail()
        {
            UpdateRefreshState();
            RenderSelectionBar();
            if (_detailHost == null || _detailHost.Visibility != Visibility.Visible) return;
            var selected = SelectedRecord();
            // The signature holds either the selection count or the record's fields, fee list and
            // theme mode. Any change to these forces a rebuild.
            var signature = selected == null ? "selection:" + _table.SelectedItems.Count : selected.ApplicationNumber + "|" + string.Join("|", PatentMetadata.Fields.Select(k => PatentMetadata.Read(selected, k))) + "|" + selected.LastVerifiedAtUtc + "|" + selected.LastQueryError + "|" + selected.BasicInfoStatus + "|" + selected.BasicInfoError + "|" + selected.Receipts.Count + "|" + selected.Decisions.Count + "|" + selected.Changes.Count + "|" + string.Join("|", selected.Fees.Select(f => f.Id + ":" + f.Amount + ":" + f.AmountKnown + ":" + f.DueDate)) + "|" + _themeMode;
            if (_detailSignature == signature) return;
            _detailSignature = signature;
            // Buttons made for the previous detail view are removed from the shared _buttons list
            // before the pane is cleared.
            foreach (var old in _detailButtons) _buttons.Remove(old);
            _detailButtons.Clear(); _detail.Children.Clear();
            var record = SelectedRecord();
            if (record == null) { _detail.Children.Add(Txt(_table.SelectedItems.Count > 1 ? "已选择 " + _table.SelectedItems.Count + " 件，可使用上方批量工具。" : "选择一件专利查看详情。", 13, false, "Muted")); return; }
            var header = RecordHeader(record, false); DockPanel.SetDock(header, Dock.Top); _detail.Children.Add(header);
            // The selected tab index is written back to _detailTab so the same tab is restored on
            // the next rebuild.
            var tabs = BuildDetailTabs(record, false); tabs.SelectedIndex = _detailTab; tabs.SelectionChanged += (s, e) => _detailTab = tabs.SelectedIndex;
            _detail.Children.Add(tabs);
        }
    }
}
}
