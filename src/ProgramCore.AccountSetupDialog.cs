/*
 * Runs the account setup dialog: each saved account is a login draft, and one draft at a time is
 * shown in the form. Selecting, loading and saving go through the current profile id, and a shared
 * `loading` flag stops field and selection events from acting while the code fills controls
 * itself. Async loaders fill in recent login verification records and the Chrome and Edge profile
 * lists after the dialog is shown; if the dialog has closed by then, they do nothing. Actions that
 * touch browsers or credentials are refused while any background task is running.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            internal sealed partial class LoginDialogHandlers
            {
                /// <summary>
                /// Builds one checkbox per draft, then one for each parallel id that has no draft,
                /// using a placeholder profile named by its id. For example, drafts A and B with
                /// parallel ids {B, X} give A unchecked, B checked and X checked (labelled "X").
                /// Each box gets its own handler object holding the box, profile and id, so its
                /// check events know which account they belong to.
                /// </summary>
                internal void RebuildParallelChoices()
                {
                    parallelChoices.Children.Clear();
                    foreach (var item in dialog.LoginDrafts.Select(d => d.Profile).Concat(dialog.ParallelLoginAccountIds.Where(id => !dialog.LoginDrafts.Any(d => d.Profile.Id == id)).Select(id => new OfficialAccountProfile { Id = id, Name = id })))
                    {
                        var id = item.Id;
                        var handler = new ParallelAccountCheckHandler { Window = this, profile = item, AccountId = id };
                        var box = new CheckBox
                        {
                            Content = ParallelAccountLabel(item) + (item.Enabled ? "" : " · 已停用"),
                            IsChecked = dialog.ParallelLoginAccountIds.Contains(id),
                            Foreground = Owner._colors.Fg,
                            Margin = new Thickness(0, 2, 0, 8)
                        };
                        handler.box = box;
                        box.Checked += handler.OnParallelAccountChecked;
                        box.Unchecked += handler.OnParallelAccountUnchecked;
                        parallelChoices.Children.Add(box);
                    }
                    updateParallelHint();
                }

                /// <summary>
                /// The parallel list is usable only when the query mode is exactly the
                /// multi-account parallel option; any other mode disables it without changing the
                /// ticks.
                /// </summary>
                internal void UpdateParallelEnabled()
                {
                    parallelChoices.IsEnabled = dialog.Value("accountQueryMode") == "多账号并行";
                }

                internal void OnQueryModeChanged(object sender, SelectionChangedEventArgs e)
                {
                    updateParallelControls();
                }

                /// <summary>
                /// Returns at once while `loading` is set, so setting fields in code never writes
                /// half-filled values back. It requires a draft whose id matches `LoginProfileId`,
                /// because `First` throws if there is none.
                /// </summary>
                internal void SaveLoginDraft()
                {
                    if (loading) return;
                    var draft = dialog.LoginDrafts.First(d => d.Profile.Id == dialog.LoginProfileId);
                    draft.Profile.Name = dialog.Value("profileName").Trim();
                    draft.Profile.BrowserEnvironment = dialog.Value("profileEnvironment").Trim();
                    draft.Profile.ManagedBrowser = dialog.BoolValue("profileManaged");
                    string chromeValue = dialog.Value("profileChrome");
                    // The unbound entry clears the directory. Any other text is matched back to
                    // its directory key by display text; if nothing matches, the stored directory
                    // is kept.
                    if (chromeValue == "未绑定（环境已连接时仍可使用）") draft.Profile.ProfileDirectory = "";
                    else
                    {
                        var match = chromeProfiles.FirstOrDefault(p => p.Value == chromeValue);
                        if (match.Key != null) draft.Profile.ProfileDirectory = match.Key;
                    }
                    draft.Profile.Enabled = dialog.BoolValue("profileEnabled");
                    draft.Type = dialog.Value("loginType");
                    draft.Account = dialog.Value("loginAccount").Trim();
                    draft.Password = dialog.PasswordValue("loginPassword");
                    // Unticking "default" never clears `DefaultLoginProfileId`; only ticking it
                    // changes which account is the default.
                    if (dialog.BoolValue("profileDefault")) dialog.DefaultLoginProfileId = draft.Profile.Id;
                }

                internal void OnLoginFieldChanged(object sender, RoutedEventArgs e)
                {
                    if (!loading) { capture(); refreshParallel(); }
                }

                internal void OnLoginFieldCommitted(object sender, RoutedEventArgs e)
                {
                    if (!loading) { capture(); refreshParallel(); }
                }

                /// <summary>
                /// Sets `loading` for the whole fill so the change handlers ignore these
                /// programmatic edits. The parallel list is refreshed only after the flag is
                /// cleared.
                /// </summary>
                internal void LoadLoginDraftIntoForm()
                {
                    loading = true;
                    var draft = dialog.LoginDrafts.First(d => d.Profile.Id == dialog.LoginProfileId);
                    dialog.SetFieldText("profileName", draft.Profile.Name);
                    dialog.SetFieldText("profileEnvironment", draft.Profile.BrowserEnvironment);
                    chromeProfiles = profileLists[draft.Profile.BrowserKind];
                    dialog.SetCheck("profileManaged", draft.Profile.ManagedBrowser);
                    dialog.SetEnabled("profileEnvironment", !draft.Profile.ManagedBrowser);
                    string directory = draft.Profile.ProfileDirectory;
                    // A saved directory that is missing from the browser's current list is added
                    // with a "saved" suffix. This keeps it selectable, and the lookup below cannot
                    // miss.
                    if (directory.Length > 0 && !chromeProfiles.ContainsKey(directory)) chromeProfiles[directory] = directory + "（已保存）";
                    chromeChoice.ItemsSource = new[] { "未绑定（环境已连接时仍可使用）" }.Concat(chromeProfiles.Values).ToList();
                    dialog.SetChoice("profileChrome", directory.Length == 0 ? "未绑定（环境已连接时仍可使用）" : chromeProfiles[directory]);
                    dialog.SetEnabled("profileChrome", !draft.Profile.ManagedBrowser);
                    dialog.SetCheck("profileEnabled", draft.Profile.Enabled);
                    dialog.SetCheck("profileDefault", draft.Profile.Id == dialog.DefaultLoginProfileId);
                    dialog.SetChoice("loginType", draft.Type);
                    dialog.SetFieldText("loginAccount", draft.Account);
                    dialog.SetPassword("loginPassword", draft.Password);
                    // `recentLogin` is sorted newest first, so the first match is this account's
                    // latest verification. Its UTC time is shown as local time to the minute.
                    var latest = recentLogin.FirstOrDefault(e => e.AccountId == draft.Profile.Id);
                    accountSummary.Text = "当前编辑：" + draft.Profile.Name + (draft.Profile.Id == dialog.DefaultLoginProfileId ? " · 新任务默认账号" : "") + "\n" + (latest == null ? "暂无该账号的成功验证记录。" : "最近验证：" + latest.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "（历史结果，当前在线状态尚未检查）");
                    loading = false;
                    refreshParallel();
                }

                /// <summary>
                /// `ConfigureAwait(true)` resumes on the UI thread so the controls can be touched.
                /// The visibility check skips all work if the dialog closed during the await. On
                /// failure only the summary text changes; drafts are left as they were.
                /// </summary>
                internal async Task LoadRecentLoginAsync()
                {
                    try
                    {
                        var records = await dialog.DiagnosticEvents.ConfigureAwait(true);
                        if (!dialog.IsVisible) return;
                        capture();
                        // Only `login_verified` events are kept, newest first.
                        recentLogin = records.Where(e => e.RawState == "login_verified").OrderByDescending(e => e.TimeUtc).ToList();
                        show();
                    }
                    catch
                    {
                        if (dialog.IsVisible) accountSummary.Text = "历史验证记录暂时无法读取；账号草稿保留。";
                    }
                }

                /// <summary>
                /// Each browser has its own try block, so a failure reading Chrome still lets Edge
                /// load. Profiles are read on the thread pool and merged into the existing map by
                /// key, so earlier entries and saved bindings stay.
                /// </summary>
                internal async Task LoadProfileListsAsync()
                {
                    foreach (var browser in new[] { "chrome", "msedge" })
                    {
                        try
                        {
                            var profiles = await Task.Run(() => OfficialManagedBrowser.ExistingProfiles(browser)).ConfigureAwait(true);
                            if (!dialog.IsVisible) return;
                            capture();
                            foreach (var item in profiles) profileLists[browser][item.Key] = item.Value;
                            show();
                        }
                        catch
                        {
                            if (dialog.IsVisible) hint.Text = OfficialManagedBrowser.DisplayName(browser) + "个人资料列表暂时无法读取；已有绑定保留。";
                        }
                    }
                }

                internal void OnBrowserModeChanged(object sender, SelectionChangedEventArgs e)
                {
                    if (loading) return;
                    capture();
                    // Only "Edge" maps to `msedge`; every other value maps to `chrome`. The chosen
                    // browser is applied to every draft, not only the one being edited.
                    string browser = dialog.Value("browserMode") == "Edge" ? "msedge" : "chrome";
                    foreach (var draft in dialog.LoginDrafts) draft.Profile.Browser = browser;
                    show();
                    hint.Text = "保存后所有账号统一使用" + OfficialManagedBrowser.DisplayName(browser) + "。测试登录会打开对应官网页面；原浏览器资料保留。";
                }

                /// <summary>
                /// `loading` stops the `SelectedIndex` assignment from firing
                /// `OnAccountChoiceChanged`. Entries read like "2 · name". If the current id is not
                /// found, `FindIndex` gives -1 and nothing is selected.
                /// </summary>
                internal void RefreshAccountChoices()
                {
                    loading = true;
                    choices.ItemsSource = dialog.LoginDrafts.Select((d, i) => (i + 1) + " · " + d.Profile.Name).ToList();
                    choices.SelectedIndex = dialog.LoginDrafts.FindIndex(d => d.Profile.Id == dialog.LoginProfileId);
                    loading = false;
                    show();
                }

                internal void OnAccountChoiceChanged(object sender, SelectionChangedEventArgs e)
                {
                    // A negative index, which happens when the list is emptied or reset, is
                    // ignored. `capture` runs before `LoginProfileId` changes, so it still sees
                    // the account being left.
                    if (loading || choices.SelectedIndex < 0) return;
                    capture();
                    dialog.LoginProfileId = dialog.LoginDrafts[choices.SelectedIndex].Profile.Id;
                    show();
                }

                internal void DisableProfileEditing(object sender, RoutedEventArgs e)
                {
                    dialog.SetEnabled("profileEnvironment", false);
                    dialog.SetEnabled("profileChrome", false);
                }

                internal void EnableProfileEditing(object sender, RoutedEventArgs e)
                {
                    dialog.SetEnabled("profileEnvironment", true);
                    dialog.SetEnabled("profileChrome", true);
                }

                /// <summary>
                /// On close, account names and passwords are wiped from the in-memory drafts and
                /// the capture callback is dropped.
                /// </summary>
                internal void OnDialogClosing(object sender, EventArgs e)
                {
                    foreach (var draft in dialog.LoginDrafts) { draft.Password = ""; draft.Account = ""; }
                    dialog.CaptureLoginDraft = null;
                }

                internal void AddLoginAccount(object sender, RoutedEventArgs e)
                {
                    // Adding is refused while a browser is being prepared, a refresh, diagnosis or
                    // login test is running, or the worker is active.
                    if (Owner._preparingBrowser || Owner._refreshing || Owner._diagnosing || Owner._loginTestCancellation != null || Owner._coordinator.WorkerActive) { hint.Text = "请先暂停并等待当前任务结束。"; return; }
                    capture();
                    // At most 20 accounts. A new one is named by its position: with 2 existing
                    // drafts it becomes "账号3". It gets a fresh GUID without dashes, a managed
                    // browser, and the current browser mode.
                    if (dialog.LoginDrafts.Count >= 20) { hint.Text = "最多配置20个账号。"; return; }
                    var draft = new LoginProfileDraft { Profile = new OfficialAccountProfile { Id = Guid.NewGuid().ToString("N"), Name = "账号" + (dialog.LoginDrafts.Count + 1), ManagedBrowser = true, Browser = dialog.Value("browserMode") == "Edge" ? "msedge" : "chrome" } };
                    dialog.LoginDrafts.Add(draft);
                    dialog.LoginProfileId = draft.Profile.Id;
                    refresh();
                    hint.Text = "新增账号沿用上方统一浏览器模式。填写账号后保存，或点击“打开专用浏览器／安装扩展”。";
                }

                internal async void OnPrepareBrowserClicked(object sender, RoutedEventArgs e)
                {
                    if (Owner._preparingBrowser || Owner._refreshing || Owner._diagnosing || Owner._loginTestCancellation != null || Owner._coordinator.WorkerActive) { hint.Text = "请先等待当前任务结束。"; return; }
                    capture();
                    var profile = dialog.LoginDrafts.First(d => d.Profile.Id == dialog.LoginProfileId).Profile;
                    // Only managed-browser accounts can be prepared here; manual environments are
                    // turned away with a hint.
                    if (!profile.ManagedBrowser) { hint.Text = "此账号使用已有手动环境；需要自动创建时请勾选上方自动模式。"; return; }
                    await Owner.PrepareAccountBrowserAsync(dialog, profile, choices, hint).ConfigureAwait(true);
                }

                internal void OnSaveLoginClicked(object sender, RoutedEventArgs e)
                {
                    // `SaveLoginConfiguration` returns null on success or an error message. The
                    // form is refreshed only after a successful save.
                    string error = Owner.SaveLoginConfiguration(dialog, true, null, null, null, true); hint.Text = error ?? "账号配置已保存，密码保存在Windows凭据管理器。"; if (error == null) refresh();
                }

                /// <summary>
                /// Posts the update through `Owner`'s dispatcher, so callers on other threads can
                /// report login phases.
                /// </summary>
                internal void ShowLoginPhase(string phase)
                {
                    Owner.Dispatcher.BeginInvoke(new Action(delegate { hint.Text = OfficialLoginStates.Label(phase); }));
                }

                /// <summary>
                /// Clears the stored credentials for the current profile id first, then blanks the
                /// draft and the form fields. On any exception only the exception type name is
                /// shown, and the draft is left unchanged.
                /// </summary>
                internal void ClearLoginCredentials(object sender, RoutedEventArgs e)
                {
                    if (Owner._preparingBrowser || Owner._refreshing || Owner._diagnosing || Owner._loginTestCancellation != null || Owner._coordinator.WorkerActive) { hint.Text = "请先暂停并等待当前任务结束。"; return; }
                    try
                    {
                        var protectedStore = new OfficialLoginCredentialStore(Owner._store.DataDirectory, dialog.LoginProfileId, false);
                        protectedStore.Clear();
                        var draft = dialog.LoginDrafts.First(d => d.Profile.Id == dialog.LoginProfileId);
                        draft.Account = ""; draft.Password = "";
                        dialog.SetFieldText("loginAccount", "");
                        dialog.ClearPassword("loginPassword");
                        hint.Text = "当前账号凭据已清除；官网已有登录态仍由对应Profile管理。";
                    }
                    catch (Exception ex) { hint.Text = "清除失败（" + ex.GetType().Name + "），请核对后重试。"; }
                }
            }
        }
    }
}
