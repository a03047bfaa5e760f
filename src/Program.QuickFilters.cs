/*
 * Builds and maintains the quick-filter strip of the patent window, along with the styled buttons,
 * menus and filter summary around it. _quickFilterOrder is the single ordered list of filter keys.
 * RenderQuickShortcuts rebuilds the strip and the _quickFilters lookup from it, and every change
 * to the order goes through that method. Dragging a button and adding a deadline button both edit
 * _quickFilterOrder, re-render the strip and then call ScheduleLayoutSave. ClearLedgerFilters and
 * UpdateFilterSummary reset or report the combined filter state, and the workbench helpers give
 * each button its look based on a role string.
 */
using System;using System.Collections.Generic;using System.Collections.ObjectModel;using System.ComponentModel;using System.Globalization;using System.IO;using System.Linq;using System.Security.Cryptography;using System.Text;using System.Windows;using System.Windows.Automation;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Data;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.TextFormatting;
#pragma warning disable CA1416
#pragma warning disable CS0109

namespace PatentRuntime;
public static partial class ProgramCore
{
    public sealed partial class PatentWindow:Window
    {
        /// <summary>
        /// Clears both the strip and the _quickFilters dictionary before rebuilding, so the
        /// dictionary always holds exactly one button per key in _quickFilterOrder, in the same
        /// order as the strip's children.
        /// </summary>
        private void RenderQuickShortcuts()
        {
            _shortcutStrip.Children.Clear();_quickFilters.Clear();
            foreach(var key in _quickFilterOrder){
                var holder=new Grid{VerticalAlignment=VerticalAlignment.Center};
                var b=WorkbenchButton(key,"chip",(_,__)=>SetQuickFilter(key));b.Height=30;b.Padding=new Thickness(9,0,9,0);b.Margin=new Thickness(0,0,3,0);b.ToolTip=key+" · 拖动可调整顺序";
                _quickFilters[key]=b;holder.Children.Add(b);
                // Only keys outside DefaultQuickFilters get a remove button. It sits in the same
                // Grid cell as the chip, so it overlaps the chip's top-right corner.
                if(!DefaultQuickFilters.Contains(key)){
                    // The strip is re-rendered before SetQuickFilter runs, because the removed key
                    // no longer has a button. If the removed key was the active one, the filter
                    // falls back to "全部"; otherwise the current filter is reapplied.
                    var remove=DetailIcon("close","移除“"+key+"”按钮",(_,__)=>{_quickFilterOrder.Remove(key);RenderQuickShortcuts();SetQuickFilter(_quickFilter==key?"全部":_quickFilter);ScheduleLayoutSave();});
                    remove.Content=UiIcon("close",10);remove.Width=remove.Height=15;remove.Padding=new Thickness(0);remove.Margin=new Thickness(0);remove.HorizontalAlignment=HorizontalAlignment.Right;remove.VerticalAlignment=VerticalAlignment.Top;
                    remove.SetResourceReference(Control.BackgroundProperty,"Card");remove.Visibility=Visibility.Hidden;holder.Children.Add(remove);
                    // Checks keyboard focus as well as the mouse, so the remove button also
                    // appears while tabbing through the chips.
                    var reveal=new Action(()=>
                    {
                        remove.Visibility=holder.IsMouseOver||holder.IsKeyboardFocusWithin
                            ?Visibility.Visible:Visibility.Hidden;
                    });
                    holder.MouseEnter+=(_,__)=>reveal();holder.MouseLeave+=(_,__)=>reveal();
                    holder.IsKeyboardFocusWithinChanged+=(_,__)=>reveal();
                }
                _shortcutStrip.Children.Add(holder);
                EnableShortcutDrag(b,key);
            }
            // The colour palette may not exist yet on an early render, so highlighting is skipped
            // until _colors is set.
            if(_colors is not null)
                foreach(var item in _quickFilters)
                {var active=item.Key==_quickFilter;item.Value.Background=active?_colors.Selected:Brushes.Transparent;item.Value.Foreground=active?_colors.Accent:_colors.Muted;item.Value.FontWeight=active?FontWeights.SemiBold:FontWeights.Normal;}
        }
        /// <summary>
        /// The mark is always a child of one holder Grid, so it is removed through its Parent.
        /// </summary>
        private void ClearInsertionMark(){if(_insertionMark is null)return;((Grid)_insertionMark.Parent).Children.Remove(_insertionMark);_insertionMark=null;}
        /// <summary>
        /// Returns an insertion index from 0 to Count, meaning "insert before child at that index",
        /// found by comparing the pointer X with each holder's midpoint in scroll-viewer
        /// coordinates. For example, with midpoints at 40, 120 and 200 and a pointer at X=130, the
        /// result is 2. A point outside the viewport returns -1 and clears the mark.
        /// </summary>
        private int ShortcutDropIndex(Point position,bool showMark)
        {
            if(position.X<0||position.X>_shortcutScroll.ActualWidth||position.Y<0||position.Y>_shortcutScroll.ActualHeight){ClearInsertionMark();return-1;}
            int index=0;for(;index<_shortcutStrip.Children.Count;index++){var child=(Grid)_shortcutStrip.Children[index];if(position.X<child.TranslatePoint(new Point(child.ActualWidth/2,0),_shortcutScroll).X)break;}
            // The mark is drawn on the left edge of the holder at the index, or on the right edge
            // of the last holder when dropping at the end. It is only rebuilt when the target
            // holder or side changes.
            if(showMark){
                var after=index==_shortcutStrip.Children.Count;
                var item=(Grid)_shortcutStrip.Children[after?index-1:index];
                var alignment=after?HorizontalAlignment.Right:HorizontalAlignment.Left;
                if(_insertionMark is null||_insertionMark.Parent!=item||_insertionMark.HorizontalAlignment!=alignment)
                {ClearInsertionMark();_insertionMark=new Border{Width=2,Height=23,HorizontalAlignment=alignment,IsHitTestVisible=false};_insertionMark.SetResourceReference(Border.BackgroundProperty,"Accent");item.Children.Add(_insertionMark);}
            }
            return index;
        }
        /// <summary>
        /// Drag state lives in this button's closure. A drag only starts while the button holds
        /// mouse capture and after horizontal movement passes the system minimum drag distance, so
        /// an ordinary click still selects the filter.
        /// </summary>
        private void EnableShortcutDrag(Button button,string key)
        {
            Point? origin=null;bool dragging=false;
            button.PreviewMouseLeftButtonDown+=(_,e)=>{origin=e.GetPosition(_shortcutScroll);};
            button.PreviewMouseMove+=(_,e)=>
            {
                if(!_layoutLoaded||origin is null||!button.IsMouseCaptured||e.LeftButton!=MouseButtonState.Pressed)return;
                var position=e.GetPosition(_shortcutScroll);
                if(!dragging&&Math.Abs(position.X-origin.Value.X)<SystemParameters.MinimumHorizontalDragDistance)return;
                dragging=true;button.Cursor=Cursors.SizeWE;
                // Within 16 pixels of either edge of the viewport, the strip scrolls one line per
                // move so hidden chips can be reached.
                if(position.Y>=0&&position.Y<=_shortcutScroll.ActualHeight&&position.X>=0&&position.X<=_shortcutScroll.ActualWidth)
                {if(position.X<16)_shortcutScroll.LineLeft();else if(position.X>_shortcutScroll.ActualWidth-16)_shortcutScroll.LineRight();}
                ShortcutDropIndex(position,true);e.Handled=true;
            };
            // Every way a drag ends (drop, Escape, or capture taken elsewhere) passes through here
            // and resets the state and the mark.
            button.LostMouseCapture+=(_,__)=>{origin=null;dragging=false;ClearInsertionMark();button.ClearValue(FrameworkElement.CursorProperty);};
            button.PreviewKeyDown+=(_,e)=>{if(dragging&&e.Key==Key.Escape){button.ReleaseMouseCapture();e.Handled=true;}};
            // Marking the preview event handled keeps the button's own mouse-up from treating the
            // drop as a click.
            button.PreviewMouseLeftButtonUp+=(_,e)=>
            {
                if(!dragging)return;
                var to=ShortcutDropIndex(e.GetPosition(_shortcutScroll),false);e.Handled=true;button.ReleaseMouseCapture();
                var from=_quickFilterOrder.IndexOf(key);
                // The index counts slots in the list before removal, so to==from and to==from+1
                // are both the current position. For example, with [A,B,C,D], dragging B (from=1)
                // to 3 removes B and inserts it at 2, giving [A,C,B,D].
                if(to<0||to==from||to==from+1)return;
                _quickFilterOrder.RemoveAt(from);_quickFilterOrder.Insert(to>from?to-1:to,key);
                RenderQuickShortcuts();
                // Re-rendering replaced every button, so focus goes to the new button for the
                // dragged key.
                _quickFilters[key].Focus();ScheduleLayoutSave();
            };
        }
        /// <summary>
        /// The popup is a separate visual tree, so the panel is given the window's Resources for
        /// its resource references to resolve.
        /// </summary>
        private void ShowDeadlineEditor()
        {
            var popup=new Popup{PlacementTarget=_addShortcut,Placement=PlacementMode.Bottom,AllowsTransparency=true,StaysOpen=false};
            var body=new StackPanel();
            var panel=new Border{Resources=Resources,Width=228,Padding=new Thickness(14),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Child=body};
            panel.SetResourceReference(Border.BackgroundProperty,"Card");panel.SetResourceReference(Border.BorderBrushProperty,"Line");
            popup.Child=panel;
            body.Children.Add(Txt("添加天数按钮",14,true,"Fg"));
            var row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,10)};body.Children.Add(row);
            row.Children.Add(Txt("截止期在",13));
            var input=new TextBox{Width=75,Height=30,Text="45",Margin=new Thickness(6,0,6,0),VerticalContentAlignment=VerticalAlignment.Center,Padding=new Thickness(6,0,6,0)};StyleInput(input);AutomationProperties.SetName(input,"天数");row.Children.Add(input);row.Children.Add(Txt("天内",13));
            var error=Txt("请输入大于 0 的整数",12,false,"Danger");error.Visibility=Visibility.Collapsed;body.Children.Add(error);
            input.TextChanged+=(_,__)=>error.Visibility=Visibility.Collapsed;
            Action save=()=>{
                // The days suffix is appended so the typed number goes through the same parser
                // used for day-filter text.
                if(!TryDeadlineFilter(input.Text.Trim()+"天内",out var days)){error.Visibility=Visibility.Visible;input.Focus();return;}
                var key=DeadlineKey(days);
                // An existing key is not added again; saving a duplicate just selects its button.
                if(!_quickFilterOrder.Contains(key))
                {
                    _quickFilterOrder.Add(key);RenderQuickShortcuts();ScheduleLayoutSave();
                }
                // The popup is closed first so that focus can move to the chip in the main window.
                popup.IsOpen=false;
                SetQuickFilter(key);
                _quickFilters[key].Focus();
                _quickFilters[key].BringIntoView();
            };
            var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};body.Children.Add(actions);actions.Children.Add(UiButton("取消",()=>popup.IsOpen=false));actions.Children.Add(UiButton("保存并筛选",save,true));
            input.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;save();}};
            panel.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape){e.Handled=true;popup.IsOpen=false;}};
            // Selecting all lets typing replace the default 45 directly.
            popup.IsOpen=true;input.Focus();Keyboard.Focus(input);input.SelectAll();
        }
        /// <summary>
        /// Any label other than the three listed gets the settings icon. The second ToolTip
        /// assignment overrides the first, adding the separate-window note to every label except
        /// the ledger.
        /// </summary>
        private Button NavButton(string label,string geometry,Action action){var b=WorkbenchButton("", "icon",(_,__)=>action());b.Width=40;b.Height=40;b.Padding=new Thickness(10);b.Margin=new Thickness(8,0,8,8);b.ToolTip=label;b.Content=UiIcon(label=="专利台账"?"table-filled":label=="查询任务"?"tasks":label=="统计分析"?"chart":"settings",20);b.ToolTip=label=="专利台账"?label:label+" · 打开独立窗口";return b;}
        /// <summary>
        /// The menu is rebuilt on every click, so populate always sees current state.
        /// </summary>
        private Button MenuButton(string text,Action<ContextMenu> populate)
        {
            var button=MakeButton(text,false,(_,__)=>{});button.Content=IconLabel(text,"down");
            button.Click+=(_,__)=>
            {
                var menu=new ContextMenu{PlacementTarget=button,Placement=PlacementMode.Bottom,Resources=Resources};
                menu.SetResourceReference(Control.BackgroundProperty,"Card");
                menu.SetResourceReference(Control.ForegroundProperty,"Fg");
                populate(menu);menu.Placement=PlacementMode.Custom;
                // Aligns the menu's right edge with the button's right edge, just below it. For
                // example, a 100-wide button and a 160-wide menu give an offset of (-60, button
                // height).
                menu.CustomPopupPlacementCallback=(popupSize,targetSize,_)=>new[]{
                    new CustomPopupPlacement(new Point(targetSize.Width-popupSize.Width,targetSize.Height),PopupPrimaryAxis.Horizontal)};
                menu.IsOpen=true;
            };
            return button;
        }
        private void ClearLedgerFilters()
        {
            // _loadingFilters stays true while the search box and pickers are reset, and
            // try/finally clears it even if a reset throws. The rows are rendered once afterwards.
            _loadingFilters=true;try{_columnFilters.Clear();_quickFilter="全部";_search.Clear();_typeFilter.SelectedIndex=0;_ownerFilter.SelectedIndex=0;_paymentFilter.SelectedIndex=0;}finally{_loadingFilters=false;}RenderRows();
        }
        private void UpdateFilterSummary()
        {
            // Each active filter adds one part. A picker at index 0 counts as unfiltered, and
            // column filters are listed by their column label.
            var parts=new List<string>();
            if(_quickFilter!="全部")parts.Add(_quickFilter);
            if(!string.IsNullOrWhiteSpace(_search.Text))parts.Add("搜索："+_search.Text.Trim());
            foreach(var picker in new[]{_typeFilter,_ownerFilter,_paymentFilter})if(picker.SelectedIndex>0)parts.Add(Convert.ToString(picker.SelectedItem));
            foreach(var filter in _columnFilters)parts.Add(ColumnLabel(filter.Key));
            // The visible text only shows matched versus total rows, and a missing _rowView counts
            // as 0. The individual filter parts go into the tooltip.
            _filterSummary.Text=parts.Count>0?$"已筛选 {_rowView?.Count??0} / {_rows.Count} 件":"";
            _filterSummary.ToolTip=string.Join(" / ",parts);
            RenderFilterTokens();
            _filterSummary.Visibility=parts.Count>0?Visibility.Visible:Visibility.Collapsed;
            _clearFilters.Visibility=parts.Count>0?Visibility.Visible:Visibility.Collapsed;
            foreach(var button in _quickFilters)button.Value.Background=button.Key==_quickFilter?_colors.Selected:Brushes.Transparent;
            foreach(var button in _quickFilters)button.Value.Foreground=button.Key==_quickFilter?_colors.Accent:_colors.Muted;
            // Stat buttons are highlighted only for a specific filter, never for "全部".
            foreach(var button in _statFilters){button.Value.BorderThickness=new Thickness(0);button.Value.BorderBrush=Brushes.Transparent;button.Value.Background=button.Key==_quickFilter&&_quickFilter!="全部"?_colors.Selected:Brushes.Transparent;}
        }
        private void UpdateFilterOverflow()
        {
            // Every quick-filter chip is made visible; the strip's scroll viewer handles any
            // overflow.
            foreach(var button in _quickFilters)
                button.Value.Visibility=Visibility.Visible;
        }
        private Button WorkbenchButton(string title,string role,RoutedEventHandler click)
        {
            var button=MakeButton(title,role=="primary",click);
            MakeWorkbenchRole(button,role);
            return button;
        }
        /// <summary>
        /// Replacing Style with an empty Style stops theme styles from overriding these settings.
        /// The role is kept in Tag. Any role other than primary or secondary uses the "Transparent"
        /// background resource, and only "icon" gets uniform padding.
        /// </summary>
        private void MakeWorkbenchRole(Button button,string role)
        {
            button.Style=new Style(typeof(Button));button.FocusVisualStyle=KeyboardFocusStyle();button.Tag=role;button.Template=RoundedButtonTemplate();button.Height=36;button.MinHeight=0;button.MinWidth=0;button.FontSize=13;button.FontWeight=FontWeights.Normal;button.Padding=role=="icon"?new Thickness(6):new Thickness(12,0,12,0);button.Margin=new Thickness(0,0,8,0);button.VerticalAlignment=VerticalAlignment.Center;button.VerticalContentAlignment=VerticalAlignment.Center;button.BorderThickness=new Thickness(role=="secondary"?1:0);button.SetResourceReference(Control.BackgroundProperty,role=="primary"?"Primary":role=="secondary"?"Card":"Transparent");button.SetResourceReference(Control.ForegroundProperty,role=="primary"?"AccentText":"Fg");button.SetResourceReference(Control.BorderBrushProperty,"Line");
        }
        /// <summary>
        /// Turns off ShowInlineNumber and restores the header of the column sorted by Title, if
        /// that column exists.
        /// </summary>
        private void UpdateInlineNumber(){ShowInlineNumber=false;var first=_table.Columns.FirstOrDefault(c=>c.SortMemberPath=="Title");if(first is not null)first.Header="专利名称";}
    }
}
