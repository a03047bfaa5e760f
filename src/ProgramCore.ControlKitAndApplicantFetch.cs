/*
 * Builds the window's controls in code and gives them a shared rounded look, and wires up the
 * section of a form dialog that pulls an applicant's application numbers in page batches. Most
 * helpers take brushes either from the `_colors` palette or through dynamic resource keys such as
 * Card, Line, Fg, Input and Accent, so those controls pick up new values when the resources
 * change. The extraction section keeps its state in local variables captured by its handlers:
 * busy, closeAfter, closed and the cancellation source. The fetch button both starts and cancels a
 * run. Each page result is passed to the UI thread, where it is merged into the numbers box
 * without duplicates, and the dialog may only close once the run has finished.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32.SafeHandles;
using PatentRuntime;
namespace PatentRuntime {
public static partial class ProgramCore {
    public sealed partial class PatentWindow : Window {
        /// <summary>
        /// Every text column gets the same cell style, which centres the text vertically and adds 8
        /// units of margin on each side, so rows line up with the rest of the layout.
        /// </summary>
        private void AddColumn(string header, string property, DataGridLength width) { _table.Columns.Add(new DataGridTextColumn { Header=header, Binding=new Binding(property), Width=width, ElementStyle=new Style(typeof(TextBlock)){Setters={new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center), new Setter(FrameworkElement.MarginProperty, new Thickness(8,0,8,0))}} }); }
        /// <summary>
        /// Background and border use resource references rather than fixed brushes, so an existing
        /// card repaints when the Card or Line resource is replaced.
        /// </summary>
        private static Border Card(Thickness margin, double padding) { var b=new Border{Margin=margin,Padding=new Thickness(padding),CornerRadius=new CornerRadius(8),BorderThickness=new Thickness(1)}; b.SetResourceReference(Border.BackgroundProperty,"Card"); b.SetResourceReference(Border.BorderBrushProperty,"Line"); return b; }
        /// <summary>
        /// A null value becomes an empty string, and the foreground follows the named resource key,
        /// which defaults to Fg.
        /// </summary>
        private static TextBlock Txt(string value, double size, bool bold = false, string brush = "Fg") { var t = new TextBlock{Text=value ?? "",FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal}; t.SetResourceReference(TextBlock.ForegroundProperty,brush); return t; }
        /// <summary>
        /// Every button is registered in `_buttons`; colors are applied here only when `_colors`
        /// already exists, otherwise the button keeps whatever the template bindings give it until
        /// colors are set elsewhere.
        /// </summary>
        private Button MakeButton(string title, bool primary, RoutedEventHandler action) { var button = new Button{Content=title,Tag=primary?"primary":"secondary",MinHeight=34,MinWidth=72,Padding=new Thickness(12,7,12,7),Margin=new Thickness(0,0,6,6),BorderThickness=new Thickness(1),HorizontalContentAlignment=HorizontalAlignment.Center}; button.Template=RoundedButtonTemplate(); button.FocusVisualStyle=KeyboardFocusStyle(); button.Click += action; _buttons.Add(button); if (_colors != null) { button.Background = primary ? _colors.Primary : _colors.Input; button.Foreground = primary ? _colors.AccentText : _colors.Fg; button.BorderBrush = _colors.Line; } return button; }
        /// <summary>
        /// Same as a secondary button, but also tracked in `_detailButtons` so detail actions can
        /// be handled as a group.
        /// </summary>
        private Button DetailButton(string title, RoutedEventHandler action) { var button=MakeButton(title,false,action); _detailButtons.Add(button); return button; }
        /// <summary>
        /// Layers a background border, a non-hit-testable overlay, the content and a focus border
        /// inside a Grid; background, border and padding come from the button through template
        /// bindings.
        /// </summary>
        private static ControlTemplate RoundedButtonTemplate() {
            var root = new FrameworkElementFactory(typeof(Grid));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            root.AppendChild(border);
            // The overlay stays transparent until a trigger sets its background, so hover and
            // press tints are drawn over the button's own color instead of replacing it.
            var state = new FrameworkElementFactory(typeof(Border), "hoverOverlay");
            state.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            state.SetValue(UIElement.IsHitTestVisibleProperty, false);
            root.AppendChild(state);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            root.AppendChild(content);
            var focus = new FrameworkElementFactory(typeof(Border), "focusRing");
            focus.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            focus.SetValue(UIElement.IsHitTestVisibleProperty, false);
            focus.SetResourceReference(Border.BorderBrushProperty, "Accent");
            root.AppendChild(focus);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
            // Later triggers in the collection win, so when the button is both hovered and pressed
            // the PressOverlay brush from the next trigger is shown.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverOverlay"), "hoverOverlay"));
            template.Triggers.Add(hover);
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PressOverlay"), "hoverOverlay"));
            template.Triggers.Add(pressed);
            // This setter has no target name, so it dims the whole button to 45% opacity while
            // disabled.
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            template.Triggers.Add(disabled);
            return template;
        }
        /// <summary>
        /// Shared by text and password boxes; the part named PART_ContentHost is where the text box
        /// or password box places its editing area.
        /// </summary>
        private static ControlTemplate RoundedInputTemplate(Type target, Brush focusBrush, bool contentOwnsPadding = false) {
            var root = new FrameworkElementFactory(typeof(Border)){Name="inputBorder"};
            root.SetValue(Border.CornerRadiusProperty,new CornerRadius(8)); root.SetValue(Border.BackgroundProperty,new TemplateBindingExtension(Control.BackgroundProperty));
            root.SetValue(Border.BorderBrushProperty,new TemplateBindingExtension(Control.BorderBrushProperty)); root.SetValue(Border.BorderThicknessProperty,new TemplateBindingExtension(Control.BorderThicknessProperty));
            // When the content owns the padding, the border adds none of its own, so the padding
            // is not applied twice.
            if (!contentOwnsPadding) root.SetValue(Border.PaddingProperty,new TemplateBindingExtension(Control.PaddingProperty));
            var host=new FrameworkElementFactory(typeof(ScrollViewer)){Name="PART_ContentHost"}; root.AppendChild(host);
            var template=new ControlTemplate(target){VisualTree=root};
            // While the box has keyboard focus, its border switches to the Accent resource and
            // falls back to the bound BorderBrush when focus leaves.
            var focus=new Trigger{Property=UIElement.IsKeyboardFocusedProperty,Value=true}; focus.Setters.Add(new Setter(Border.BorderBrushProperty,new DynamicResourceExtension("Accent"),"inputBorder")); template.Triggers.Add(focus);
            return template;
        }
        /// <summary>
        /// Passes contentOwnsPadding only for `_search`; with a null palette the box keeps its
        /// default template.
        /// </summary>
        private void StyleInput(TextBox box) { if (_colors == null) return; box.Background=_colors.Input; box.Foreground=_colors.Fg; box.CaretBrush=_colors.Fg; box.BorderBrush=_colors.Line; box.SelectionBrush=_colors.Selected; box.Template=RoundedInputTemplate(typeof(TextBox),_colors.Accent,box==_search); }
        /// <summary>
        /// Height and padding are set before the palette check, so they apply even when `_colors`
        /// is null.
        /// </summary>
        private void StylePassword(PasswordBox box) { box.MinHeight=34; box.Padding=new Thickness(10,7,10,7); if (_colors == null) return; box.Background=_colors.Input; box.Foreground=_colors.Fg; box.CaretBrush=_colors.Fg; box.BorderBrush=_colors.Line; box.Template=RoundedInputTemplate(typeof(PasswordBox),_colors.Accent); }
        /// <summary>
        /// The item style is based on any existing ComboBoxItem resource style and adds a highlight
        /// background; dynamic resources keep the items in step with theme changes.
        /// </summary>
        private void StyleCombo(ComboBox box) { if (_colors == null) return; box.Style=Resources[typeof(ComboBox)] as Style; box.FocusVisualStyle=null; box.Background=_colors.Input; box.Foreground=_colors.Fg; box.BorderBrush=_colors.Line; box.MinHeight=34; var item=new Style(typeof(ComboBoxItem), Resources[typeof(ComboBoxItem)] as Style); item.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension("Input"))); item.Setters.Add(new Setter(Control.ForegroundProperty,new DynamicResourceExtension("Fg"))); var highlighted=new Trigger{Property=ComboBoxItem.IsHighlightedProperty,Value=true}; highlighted.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension("Selected"))); item.Triggers.Add(highlighted); box.ItemContainerStyle=item; }
/// <summary>
/// Adds the name field, fetch button, page range and status line to `host`, and appends fetched
/// numbers to `numbers`. The returned function reports whether a fetch is running, so the caller
/// can check it.
/// </summary>
private System.Func<bool> ConfigureApplicantExtraction(PatentWindow.FormDialog dialog, System.Windows.Controls.StackPanel host, System.Windows.Controls.TextBox numbers)
{
    host.Children.Add(Txt("申请人名称", 12, false, "Muted"));
    // Every box made here uses resource references, so it follows theme changes without going
    // through StyleInput.
    System.Func<string, System.Windows.Controls.TextBox> make = value =>
    {
        var box = new System.Windows.Controls.TextBox{Text=value, MinHeight=34, Padding=new System.Windows.Thickness(8,5,8,5), VerticalContentAlignment=System.Windows.VerticalAlignment.Center};
        box.Template = RoundedInputTemplate(typeof(System.Windows.Controls.TextBox), _colors.Accent);
        box.SetResourceReference(System.Windows.Controls.TextBox.BackgroundProperty, "Input");
        box.SetResourceReference(System.Windows.Controls.TextBox.ForegroundProperty, "Fg");
        box.SetResourceReference(System.Windows.Controls.TextBox.CaretBrushProperty, "Fg");
        box.SetResourceReference(System.Windows.Controls.TextBox.BorderBrushProperty, "Line");
        return box;
    };
    var name = make(""); name.MaxLength = 200;
    var nameRow = new System.Windows.Controls.Grid{Margin=new System.Windows.Thickness(0,4,0,8)};
    nameRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
    nameRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=System.Windows.GridLength.Auto});
    nameRow.Children.Add(name);
    // The action passed here does nothing; the real work is attached later through `fetch.Click`.
    var fetch = UiButton("提取申请号", () => { }, false);
    fetch.Margin = new System.Windows.Thickness(8,0,0,0);
    System.Windows.Controls.Grid.SetColumn(fetch, 1);
    nameRow.Children.Add(fetch);
    host.Children.Add(nameRow);
    var rangeRow = new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new System.Windows.Thickness(0,0,0,6)};
    var from = make("1"); var to = make("10"); from.Width = to.Width = 56;
    System.Action<string> label = text => { var t=Txt(text,12,false,"Muted"); t.Margin=new System.Windows.Thickness(6,0,6,0); t.VerticalAlignment=System.Windows.VerticalAlignment.Center; rangeRow.Children.Add(t); };
    label("提取页码"); rangeRow.Children.Add(from); label("—"); rangeRow.Children.Add(to); label("每页50条 · 每批最多10页");
    host.Children.Add(rangeRow);
    var status = Txt("按官网检索结果追加，自动去重。",12,false,"Muted");
    status.TextWrapping=System.Windows.TextWrapping.Wrap; status.Margin=new System.Windows.Thickness(0,0,0,10); host.Children.Add(status);
    // Shared state for all handlers below. `cancellation` is non-null only while `busy` is true.
    bool busy=false, closeAfter=false, closed=false; System.Threading.CancellationTokenSource cancellation=null;
    // Changing the applicant while idle resets the range to pages 1–10 and restores the default
    // status, so a new name starts from the first page.
    name.TextChanged += (_, __) => { if(!busy){from.Text="1";to.Text="10";status.Text="按官网检索结果追加，自动去重。";} };
    // Closing during a run is refused for now: the close is recorded, the run is cancelled, and
    // the finally block closes the dialog once cleanup is done.
    dialog.Closing += (_, e) => { if(busy){e.Cancel=true;closeAfter=true;cancellation.Cancel();status.Text="正在结束提取…";} };
    dialog.Closed += (_, __) => closed=true;
    // Enter raises the fetch button's Click, so it starts a run or cancels the current one, the
    // same as clicking.
    name.PreviewKeyDown += (_, e) => { if(e.Key==System.Windows.Input.Key.Enter){e.Handled=true;fetch.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));} };
    fetch.Click += async (_, __) =>
    {
        // While a run is active, the same button acts as cancel; the awaiting task then ends
        // through the cancellation path.
        if (busy) { cancellation.Cancel(); status.Text="正在取消提取…"; return; }
        int firstPage, lastPage;
        // Accepts at most 10 pages, from page 1 up to page 1000000. For example, 1–10 passes,
        // while 1–11 fails because 11−1=10.
        if (string.IsNullOrWhiteSpace(name.Text) || !int.TryParse(from.Text,out firstPage) || !int.TryParse(to.Text,out lastPage) || firstPage<1 || lastPage<firstPage || lastPage-firstPage>=10 || lastPage>1000000)
        { status.Text="请输入申请人名称和有效页码，每批最多10页。"; return; }
        string applicant=name.Text.Trim(); int added=0,completed=0,officialPages=0,officialTotal=0;
        busy=true; cancellation=new System.Threading.CancellationTokenSource(); var token=cancellation.Token;
        // Inputs and submit stay locked for the whole run so the range and the numbers box can't
        // change underneath it.
        from.IsEnabled=to.IsEnabled=name.IsEnabled=false; dialog.SetSubmitEnabled(false); fetch.Content="取消提取"; status.Text="正在连接官网，准备读取第 "+firstPage+" 页…";
        try
        {
            // The extraction runs on a worker thread. Each page result is handed to the UI thread
            // through the synchronous `Dispatcher.Invoke`, so the worker waits until that page has
            // been merged.
            await System.Threading.Tasks.Task.Run(() => ProgramCore.ActionEntry.ExtractApplicantAsync(_context,_store,_loginRecovery,applicant,firstPage,lastPage,result =>
            {
                dialog.Dispatcher.Invoke(() =>
                {
                    // Results that arrive after close or cancel are dropped, so the numbers box is
                    // never touched after the user has stopped the run.
                    if(closed || closeAfter || token.IsCancellationRequested) return;
                    officialPages=result.Pages; officialTotal=result.Total;
                    // The official totals are stored first, so the summary below still sees them
                    // when a page is empty or beyond the last page; such pages don't count as
                    // completed.
                    if(result.Total==0 || result.Page>result.Pages) return;
                    // The known set is rebuilt from the current box text for every page, so
                    // numbers the user typed or removed between pages are taken into account;
                    // `Add` also filters duplicates within the batch.
                    var known=new System.Collections.Generic.HashSet<string>(ScanPastedNumbers(numbers.Text).Numbers,System.StringComparer.Ordinal);
                    var batch=result.Numbers.Where(n=>known.Add(n)).ToList(); added+=batch.Count;
                    // A line break is inserted only when the existing text is non-empty and
                    // doesn't already end with one.
                    if(batch.Count>0) numbers.AppendText((numbers.Text.Length>0 && !numbers.Text.EndsWith("\n",System.StringComparison.Ordinal) ? System.Environment.NewLine:"")+string.Join(System.Environment.NewLine,batch));
                    // The start page moves forward after each page, so after a cancel or error the
                    // range already points at the page to resume from.
                    completed++; from.Text=(result.Page+1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    status.Text="官网共 "+result.Total+" 条 / "+result.Pages+" 页 · 已读取第 "+result.Page+" 页 · 新增 "+added+" 个号码";
                });
            },token));
            if(!closed && !closeAfter)
            {
                // For the next batch: start 1, 10 pages done, 25 official pages gives next=11 and
                // to=min(25,20)=20. With 7 official pages and 7 done, next=8>7, so both fields are
                // set to 7 and the last-page message is shown.
                if(officialTotal==0) status.Text="官网未查到结果，原有申请号已保留。";
                else if(firstPage>officialPages) status.Text="官网共 "+officialPages+" 页，起始页超出范围。";
                else { int next=firstPage+completed; to.Text=Math.Min(officialPages,next+9).ToString(System.Globalization.CultureInfo.InvariantCulture); if(next>officialPages){from.Text=officialPages.ToString(System.Globalization.CultureInfo.InvariantCulture);to.Text=from.Text;} status.Text="本批已完成 "+completed+" 页 · 新增 "+added+" 个号码 · 官网共 "+officialTotal+" 条 / "+officialPages+" 页"+(next>officialPages?"（已到末页）":"，可继续提取下一批。"); }
            }
        }
        catch(System.OperationCanceledException){ if(!closed) status.Text="已停止提取，已取得号码保留，可从当前起始页继续。"; }
        catch(System.Exception ex){ if(!closed) status.Text=ex.GetBaseException().Message+" 当前起始页可重试。"; }
        finally
        {
            // Runs on every outcome; the source is disposed and cleared so a later Closing no
            // longer reaches it, because busy is already false.
            busy=false; cancellation.Dispose(); cancellation=null;
            if(!closed)
            {
                from.IsEnabled=to.IsEnabled=name.IsEnabled=true; dialog.SetSubmitEnabled(true); fetch.Content="提取申请号";
                // Completes a close that was refused while busy; because busy is now false, the
                // Closing handler lets it through.
                if(closeAfter) dialog.Close();
            }
        }
    };
    // Reads the captured flag each time it is called, so it reflects the current state rather than
    // a copy.
    return () => busy;
}
    }
}
}
