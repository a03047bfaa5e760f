/*
 * Builds the settings section for unattended fee checks and the corner alert card shown after each
 * check. AddAutomaticFields fills a FormDialog from the saved automatic settings. Its buttons go
 * through ReadAutomaticFields, which checks the input, or through SaveSettingsDraft before
 * anything is copied or previewed. BuildAutomaticConfig turns the saved settings into a Quicker
 * auto-run rule for the clipboard. ShowAutomaticNotice draws the card, runs its close timer, and
 * uses ShouldPlayAutomaticSound and ResolveAutomaticSoundPath to decide whether to play a sound
 * and which file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PatentRuntime
{
public static partial class ProgramCore
{
    public sealed partial class PatentWindow : System.Windows.Window
    {
        /// <summary>
        /// Field keys such as "autoHours" and "autoSoundPath" must match the keys that
        /// ReadAutomaticFields reads back.
        /// </summary>
        private void AddAutomaticFields(FormDialog d)
        {
            // When no automatic settings are stored, a fresh PatentAutomaticSettings supplies the
            // initial values shown in the form.
            var a = _ledger.Settings.Automatic ?? new PatentAutomaticSettings(); d.AddCategory("自动运行与提醒");
            d.AddCheck("autoEnabled", "允许自动运行入口进行后台智能核查", a.Enabled);
            // Only the stored mode "interval" selects the hourly choice; any other value,
            // including null, shows the startup choice. ReadAutomaticFields maps the choice back
            // the other way.
            d.AddChoice("autoMode", "触发方式", new[] { "随 Quicker 启动，每天一次", "每隔 X 小时" }, a.Mode == "interval" ? "每隔 X 小时" : "随 Quicker 启动，每天一次");
            d.AddText("autoHours", "间隔小时（1–168）", a.Hours.ToString());
            d.AddInfo("自动入口由 Quicker 自动运行规则触发，不打开主窗口。暂时受阻的原任务按30、60、120秒冷却，最多自动恢复3次；官网要求更长等待时遵守官网时间。人工暂停、人工验证及结果不明的任务保留待处理，不启动第二批。关闭查看面板不影响独立后台任务。间隔模式每小时唤醒一次，到期才开始新核查。");
            // The clipboard text is built from _ledger.Settings.Automatic, and only after
            // SaveSettingsDraft returns no error. An invalid action id or hour count makes
            // BuildAutomaticConfig throw, and the catch shows that as a copy failure.
            d.AddAction("保存设置并复制自动运行配置", (_, __) => { var error = SaveSettingsDraft(d, _coordinator == null ? null : _coordinator.LoadSettings()); if (error != null) { d.ShowError(error); return; } try { System.Windows.Clipboard.SetText(BuildAutomaticConfig(_context.ActionId, _ledger.Settings.Automatic)); Process.Start(new ProcessStartInfo("quicker:settings:AutoRunActions") { UseShellExecute = true }); d.ShowError("已复制。请在 Quicker 自动运行列表粘贴并保存；切换方式时替换原有规则。"); } catch (Exception ex) { d.ShowError("复制或打开设置失败：" + ex.Message); } });
            d.AddCheck("autoNotify", "每次后台核查结束后提醒当前情况", a.Notify); d.AddCheck("autoSound", "提醒时播放音效", a.Sound); d.AddCheck("autoNightMute", "22:00–08:00 静音", a.NightMute); d.AddText("autoSoundPath", "自定义音效路径（留空使用系统提示音）", a.SoundPath);
            d.AddAction("选择音效文件…", (_, __) => { var file = new Microsoft.Win32.OpenFileDialog { Filter = "音频文件|*.wav;*.mp3;*.wma|所有文件|*.*" }; if (file.ShowDialog(d) == true) d.SetFieldText("autoSoundPath", file.FileName); });
            // Preview uses the unsaved form values from ReadAutomaticFields and passes preview as
            // true. The sample lines show the current "critical" and "urgent" field values, and
            // the card can open the main panel.
            d.AddAction("预览提醒和试听音效", async (_, __) => { PatentAutomaticSettings preview; string error = ReadAutomaticFields(d, out preview); if (error != null) { d.ShowError(error); return; } await ShowAutomaticNotice("示例\n【最高·重点】一种定位装置，共 1 件，已进入滞纳金档位，需核实并补缴年费及滞纳金\n【最高·≤" + d.Value("critical") + "天】一种检测方法，共 1 件，今天截止，需核实并缴纳年费\n【紧急·≤" + d.Value("urgent") + "天】一种连接结构、一种控制系统，共 2 件，距缴费截止剩余 " + d.Value("urgent") + " 天，需核实并缴纳年费", preview, _themeMode, () => ActionEntry.ActivatePanel(this), true); });
            d.AddInfo("试听不受声音开关和夜间静音影响，不改变已保存设置。正式提醒仍遵守上述开关。\n每次实际后台核查结束后汇总提醒一次，失败或未完成也说明当前台账情况；同日多次检索分别提醒。没有紧急风险时说明暂无符合条件的记录。\n按设置的紧急、最高天数逐组列出专利名称，关注级别只在台账显示。官网滞纳金档位单独说明，最高优先突出；人工已付、预测期限仍注明待核实。未实际检索的定时唤醒沿用每日风险去重。点击卡片打开主面板；卡片停留12秒，悬停可滚动查看并暂停关闭。");
        }
        /// <summary>
        /// Returns null on success or a message for the first invalid field. On error, a is left as
        /// an unfilled default object, so callers must check the return value first.
        /// </summary>
        private static string ReadAutomaticFields(FormDialog d, out PatentAutomaticSettings a)
        {
            a = new PatentAutomaticSettings();
            // Hours must parse as an integer from 1 to 168 inclusive. For example, "0", "169" and
            // "2.5" are all rejected.
            int hours; if (!int.TryParse(d.Value("autoHours"), out hours) || hours < 1 || hours > 168) return "间隔小时请输入 1–168 的整数。";
            // An empty path is allowed and means the system sound is used. A non-empty path must
            // be absolute and must exist, so a relative name like "a.wav" is rejected even if that
            // file exists.
            string sound = d.Value("autoSoundPath").Trim(); if (sound.Length > 0 && (!Path.IsPathRooted(sound) || !File.Exists(sound))) return "自定义音效文件不存在。";
            a.Enabled = d.BoolValue("autoEnabled"); a.Mode = d.Value("autoMode") == "每隔 X 小时" ? "interval" : "startup"; a.Hours = hours; a.Notify = d.BoolValue("autoNotify"); a.Sound = d.BoolValue("autoSound");
            a.NightMute = d.BoolValue("autoNightMute"); a.SoundPath = sound; return null;
        }
        internal static string BuildAutomaticConfig(string actionId, PatentAutomaticSettings a)
        {
            // Both checks throw rather than return a message, so callers must catch. In interval
            // mode the rule's schedule is fixed at "0 0 * * * *", and a.Hours appears only in the
            // Note text.
            Guid id; if (!Guid.TryParse(actionId, out id)) throw new ArgumentException("动作身份无效"); if (a.Hours < 1 || a.Hours > 168) throw new ArgumentOutOfRangeException("Hours"); bool interval = a.Mode == "interval";
            // The JSON is built by string concatenation, and the only values inserted are the
            // formatted GUID, the hour number and fixed text. The startup rule sets
            // OnlyFirstStartInSameDay to true; the interval rule sets it to false.
            return "[{\"TaskType\":" + (interval ? "2" : "1") + ",\"Data\":\"" + (interval ? "0 0 * * * *" : "") + "\",\"ActionIdOrName\":\"" + id.ToString("D") + "\",\"ActionParam\":\"" + (interval ? "--smart-interval" : "--smart-startup") + "\",\"Note\":\"专利年费监控 · " + (interval ? "每 " + a.Hours + " 小时智能核查" : "每天随 Quicker 启动智能核查") + "\",\"IsEnabled\":true,\"ValidForMachines\":\"\",\"DelaySeconds\":15,\"OnlyFirstStartInSameDay\":" + (interval ? "false" : "true") + ",\"OnlyAutoRunQuicker\":false}]";
        }
        public static string AutomaticBlockReason(string reason) { return QueryBlockedText(reason); }
        /// <summary>
        /// Preview always plays. Otherwise Sound must be on, and with NightMute on the hour must be
        /// 8 through 21. For example, 23:30 gives false, 07:59 gives false, and 08:00 and 21:59
        /// give true.
        /// </summary>
        internal static bool ShouldPlayAutomaticSound(PatentAutomaticSettings settings, bool preview, DateTime now) { return preview || (settings.Sound && (!settings.NightMute || (now.Hour >= 8 && now.Hour < 22))); }
        internal static string ResolveAutomaticSoundPath(string customPath)
        {
            // A custom path is only made absolute here, with no existence check. A missing file
            // then surfaces later as a media failure or the load timeout.
            if (!string.IsNullOrWhiteSpace(customPath)) return Path.GetFullPath(customPath); string media = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");
            // The Windows Media folder is searched in this fixed order, and the first file that
            // exists is used.
            foreach (string name in new[] { "Windows Notify System Generic.wav", "Windows Notify.wav", "notify.wav" }) { string path = Path.Combine(media, name); if (File.Exists(path)) return path; }
            throw new FileNotFoundException("系统提示音文件不可用，请选择自定义音效。");
        }
        /// <summary>
        /// The returned task completes when the card closes. Its result is true only if the content
        /// was rendered, and false if Show threw or the card closed before rendering.
        /// </summary>
        public static System.Threading.Tasks.Task<bool> ShowAutomaticNotice(string summary, PatentAutomaticSettings settings, string theme, Action openPanel = null, bool preview = false) {
            var done = new System.Threading.Tasks.TaskCompletionSource<bool>(); var c = ThemeColors.For(theme); var window = new System.Windows.Window { Title = "专利年费提醒", Width = 380, SizeToContent = System.Windows.SizeToContent.Height, MaxHeight = 360, WindowStyle = System.Windows.WindowStyle.None, ResizeMode = System.Windows.ResizeMode.NoResize, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, ShowActivated = false, ShowInTaskbar = false, Topmost = true, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI") };
            var shell = new System.Windows.Controls.StackPanel(); var cardBorder = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(14), Padding = new System.Windows.Thickness(18), Background = c.Card, BorderBrush = c.Line, BorderThickness = new System.Windows.Thickness(1), Child = shell }; window.Content = cardBorder;
            var header = new System.Windows.Controls.DockPanel(); var close = new System.Windows.Controls.Button { Content = "×", Width = 26, Height = 26, Background = System.Windows.Media.Brushes.Transparent, Foreground = c.Muted, BorderThickness = new System.Windows.Thickness(0), Style = new System.Windows.Style(typeof(System.Windows.Controls.Button)), Template = RoundedButtonTemplate(), ToolTip = "关闭提醒" }; System.Windows.Controls.DockPanel.SetDock(close, System.Windows.Controls.Dock.Right); header.Children.Add(close); close.Click += (_, e) => { e.Handled = true; window.Close(); }; header.Children.Add(new System.Windows.Controls.TextBlock { Text = "专利年费监控", FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = c.Fg, VerticalAlignment = System.Windows.VerticalAlignment.Center }); shell.Children.Add(header);
            // A null summary becomes one empty line. Each line that starts with "【最高" is drawn
            // semibold in the danger colour.
            var body = new System.Windows.Controls.StackPanel(); foreach (var line in (summary ?? "").Split('\n')) { System.Windows.Media.Brush color = line.StartsWith("【最高", StringComparison.Ordinal) ? c.Danger : c.Fg; body.Children.Add(new System.Windows.Controls.TextBlock { Text = line, FontSize = 13, FontWeight = line.StartsWith("【最高", StringComparison.Ordinal) ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, Foreground = color, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 6), LineHeight = 21 }); }
            var scroll = new System.Windows.Controls.ScrollViewer { Content = body, MaxHeight = 210, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled, Margin = new System.Windows.Thickness(0, 12, 0, 8) };
            // The wheel scrolls by Delta/3 pixels, so a 120-unit notch moves 40 pixels. Marking
            // the event handled keeps the wheel from reaching other handlers.
            scroll.PreviewMouseWheel += (_, e) => { scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta / 3.0); e.Handled = true; }; shell.Children.Add(scroll);
            shell.Children.Add(new System.Windows.Controls.TextBlock { Text = openPanel == null ? "悬停保留" : "点击打开主面板 · 悬停保留", FontSize = 11.5, Foreground = c.Muted });
            var soundError = new System.Windows.Controls.TextBlock { FontSize = 12, Foreground = c.Danger, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 0), Visibility = System.Windows.Visibility.Collapsed }; shell.Children.Add(soundError);
            // The card closes 12 seconds after it is shown. Hovering stops the timer and leaving
            // starts it again, and the sound gets 8 seconds to open.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(12) }; var soundTimeout = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) }; timer.Tick += (_, __) => window.Close(); window.MouseEnter += (_, __) => timer.Stop(); window.MouseLeave += (_, __) => timer.Start(); bool rendered = false, closed = false, opening = false; System.Windows.Media.MediaPlayer audio = null;
            // Messages that arrive after the card has closed are dropped.
            Action<string> report = message => { if (closed) return; soundError.Text = message; soundError.Visibility = System.Windows.Visibility.Visible; };
            soundTimeout.Tick += delegate { soundTimeout.Stop(); if (audio != null) audio.Close(); report("音效加载超时，请选择其他音效文件。"); };
            // The opening flag blocks repeat clicks, and clicks over the close button are ignored.
            // If openPanel throws, the flag is reset and the card stays open with the error shown.
            if (openPanel != null) { cardBorder.Cursor = System.Windows.Input.Cursors.Hand; cardBorder.MouseLeftButtonUp += (_, e) => { if (opening || close.IsMouseOver) return; e.Handled = true; opening = true; try { openPanel(); window.Close(); } catch (Exception ex) { opening = false; report("主面板未能打开：" + ex.Message); } }; }
            // The rendered flag makes this run once. The card is placed 18 pixels from the
            // bottom-right corner of the work area, using the actual height after it has sized to
            // its content.
            window.ContentRendered += delegate { if (rendered) return; rendered = true; var work = System.Windows.SystemParameters.WorkArea; window.Left = work.Right - window.ActualWidth - 18; window.Top = work.Bottom - window.ActualHeight - 18; window.BeginAnimation(System.Windows.UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))); timer.Start();
                // The timeout starts before Open, so a file that never raises MediaOpened or
                // MediaFailed still gets reported. Playback is skipped if the card has already
                // closed, and the player is closed when playback ends. Errors from resolving the
                // path are reported on the card instead of being thrown.
                if (ShouldPlayAutomaticSound(settings, preview, System.DateTime.Now)) try { string path = ResolveAutomaticSoundPath(settings.SoundPath); audio = new System.Windows.Media.MediaPlayer { Volume = 1 }; audio.MediaOpened += delegate { soundTimeout.Stop(); if (closed) return; try { audio.Play(); } catch (Exception ex) { report("音效无法播放：" + ex.Message); } }; audio.MediaFailed += delegate { soundTimeout.Stop(); report("音效无法播放，请检查文件格式和音频设备。" + (preview ? " 如仍无声，请检查系统音量及 Quicker 音量。" : "")); }; audio.MediaEnded += delegate { audio.Close(); }; soundTimeout.Start(); audio.Open(new Uri(path, UriKind.Absolute)); } catch (Exception ex) { soundTimeout.Stop(); report("音效无法播放：" + ex.Message); } };
            // Closing stops both timers and releases the player. TrySetResult lets this and the
            // Show failure path both complete the task without throwing.
            window.Closed += delegate(object s, EventArgs a) { closed = true; timer.Stop(); soundTimeout.Stop(); if (audio != null) audio.Close(); done.TrySetResult(rendered); }; try { window.Show(); timer.Start(); } catch { timer.Stop(); soundTimeout.Stop(); done.TrySetResult(false); } return done.Task; }
    }
}
}
