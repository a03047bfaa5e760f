/*
 * Handlers for the login-setup dialog and the main window's lifetime live here as small nested
 * classes, each holding the state its event or predicate needs. The login test saves the dialog's
 * settings first, runs one exclusive automatic-login attempt for the selected profile, and writes
 * the outcome back to the dialog hint on the UI thread. The window handlers pick manual or
 * coordinated credentials for fee queries, poll progress on a timer, and tear down the coordinator
 * link on close. `_refreshing`, `_diagnosing` and `_loginTestCancellation` are shared flags that
 * keep these tasks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Xml.Linq;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            internal sealed partial class LoginDialogHandlers
            {
                /// <summary>
                /// Runs only when no refresh, diagnosis or earlier test is active and the dialog's
                /// settings saved without error; otherwise it writes a reason into the hint and
                /// returns.
                /// </summary>
                private async void LoginTestAccount()
                {
                    if (Owner._refreshing || Owner._diagnosing)
                    {
                        hint.Text = "当前任务或手动观察仍在执行，请先暂停并等待结束。"; return;
                    }
                    // A non-null return is an error message to show; the test goes ahead only on
                    // null.
                    var persist = Owner.SaveLoginConfiguration(dialog, true, null, null, null, false);
                    if (persist != null)
                    {
                        hint.Text = persist; return;
                    }
                    // The cancellation source doubles as the "test running" marker, so a second
                    // click is refused until the finally block clears it.
                    if (Owner._loginTestCancellation != null)
                    {
                        hint.Text = "已有登录测试正在执行。"; return;
                    }
                    Owner._loginTestCancellation = new CancellationTokenSource();
                    var cancellation = Owner._loginTestCancellation;
                    // Closing the dialog cancels the test through this token; the handler is
                    // detached again in the finally block.
                    EventHandler closeCancel = delegate { cancellation.Cancel(); };
                    dialog.Closed += closeCancel;
                    // Setting the refresh flag blocks other queries and a second test for the
                    // whole run.
                    Owner._refreshing = true;
                    try
                    {
                        var settingsNow = Owner._coordinator.LoadSettings();
                        // Pinning the default account to the dialog's selection and turning off
                        // failover makes the result describe that profile alone.
                        settingsNow.DefaultAccountId = dialog.LoginProfileId;
                        settingsNow.AutoAccountFailover = false;
                        // `First` throws when no draft has the selected ID; that lands in the
                        // general catch and is reported by exception type name.
                        var testProfile = dialog.LoginDrafts.First(d=>d.Profile.Id==dialog.LoginProfileId).Profile.Copy();
                        var job = Owner._coordinator.ReadJob();
                        await Owner._coordinator.RunExclusiveLoginTestAsync(async runDiagnostics=>{
                        cancellation.Token.ThrowIfCancellationRequested();
                        // `ConfigureAwait(false)` lets the rest of the lambda run off the UI
                        // thread, so the hint update below is marshalled through `BeginInvoke`.
                        var state = await ActionEntry.TestAutomaticLoginAsync(Owner._context,Owner._store,Owner._loginRecovery,
                                settingsNow,job,ShowLoginPhase,
                                cancellation.Token,runDiagnostics).ConfigureAwait(false);
                        Owner.Dispatcher.BeginInvoke((Action)delegate
                        {
                            // The dialog may have been closed while the test ran, and then there
                            // is nothing to update.
                            if (!dialog.IsVisible) return;
                            hint.Text=state=="login_verified"?"登录验证成功；原只读请求已确认认证有效。":OfficialLoginStates.Label(state);
                            // Only managed-browser profiles that end in a setup-required or
                            // disconnected state get the extension setup guide.
                            if(testProfile.ManagedBrowser && new[]{"managed_browser_setup_required","browser_disconnected"}.Contains(state))
                                Owner.ShowExtensionSetupGuide(dialog,testProfile.BrowserKind);
                        });
                        });
                    }
                    catch (OperationCanceledException) { hint.Text = "登录测试已取消。"; }
                    catch (InvalidDataException ex) { hint.Text = ex.Message; }
                    catch (Exception ex) { hint.Text = "登录测试未完成（" + ex.GetType().Name + "），请查看本次日志。"; }
                    finally
                    {
                        // Cleanup runs on every outcome: clear the flag, detach the close handler,
                        // dispose the source, then drop the marker so a new test can start.
                        Owner._refreshing=false;
                        dialog.Closed -= closeCancel;
                        cancellation.Dispose();
                        Owner._loginTestCancellation=null;
                        Owner.UpdateQueryProgress();
                    }
                }
            }

            /// <summary>
            /// Predicate over login drafts that keeps only the enabled profile with the given ID.
            /// </summary>
            internal sealed class ProfileIdEnabledFilter
            {
                public string ProfileId;

                internal bool MatchesEnabledProfileId(LoginProfileDraft d)
                {
                    return d.Profile.Id == ProfileId && d.Profile.Enabled;
                }
            }

            /// <summary>
            /// Captures one login phase so the dialog hint can be set to its label later.
            /// </summary>
            internal sealed class PhaseHintUpdater
            {
                public string phase;
                public LoginDialogHandlers Flow;

                internal void UpdateHintFromPhase()
                {
                    Flow.hint.Text = OfficialLoginStates.Label(phase);
                }
            }

            /// <summary>
            /// Predicate that matches a draft by profile ID, whether or not the profile is enabled.
            /// </summary>
            internal sealed class ProfileIdMatcher
            {
                public string ProfileId;

                internal bool MatchesProfileId(LoginProfileDraft d)
                {
                    return d.Profile.Id == ProfileId;
                }
            }

            /// <summary>
            /// One instance per account checkbox; it keeps the dialog's parallel selection in step
            /// with the box and caps it at five accounts.
            /// </summary>
            internal sealed class ParallelAccountCheckHandler
            {
                public OfficialAccountProfile profile;
                public string AccountId;
                public CheckBox box;
                public LoginDialogHandlers Window;

                internal void OnParallelAccountChecked(object sender, RoutedEventArgs e)
                {
                    // A disabled profile is always rejected. An enabled one is rejected only when
                    // five IDs are already chosen and this ID is not among them. For example, with
                    // five selected, ticking a sixth box unticks it again.
                    if (!profile.Enabled || Window.dialog.ParallelLoginAccountIds.Count >= 5 && !Window.dialog.ParallelLoginAccountIds.Contains(AccountId))
                    {
                        box.IsChecked = false;
                        Window.parallelHint.Text = !profile.Enabled ? "此账号已停用，请先启用后再勾选。" : "最多勾选5个账号，请先取消一个已有选择。";
                        return;
                    }
                    Window.dialog.ParallelLoginAccountIds.Add(AccountId);
                    Window.updateParallelHint();
                }

                internal void OnParallelAccountUnchecked(object sender, RoutedEventArgs e)
                {
                    Window.dialog.ParallelLoginAccountIds.Remove(AccountId);
                    Window.updateParallelHint();
                }
            }

            /// <summary>
            /// Matches a key-value pair whose value equals the stored string.
            /// </summary>
            internal sealed class ChromeValueMatcher
            {
                public string chromeValue;

                internal bool MatchesChromeValue(KeyValuePair<string, string> p)
                {
                    return p.Value == chromeValue;
                }
            }

            /// <summary>
            /// Selects diagnostic events that belong to the draft's account.
            /// </summary>
            internal sealed class DiagnosticAccountMatcher
            {
                public LoginProfileDraft draft;

                internal bool MatchesDiagnosticAccount(OfficialQueryDiagnosticEvent e)
                {
                    return e.AccountId == draft.Profile.Id;
                }
            }

            /// <summary>
            /// Lists existing profiles for the captured browser kind.
            /// </summary>
            internal sealed class BrowserProfileLister
            {
                public string browser;

                internal Dictionary<string, string> GetExistingProfiles()
                {
                    return OfficialManagedBrowser.ExistingProfiles(browser);
                }
            }

            /// <summary>
            /// Holds the window and the values captured at startup; `initialLedger` and
            /// `initialLoadError` decide whether loading is still needed.
            /// </summary>
            internal sealed class WindowEventHandlers
            {
                public PatentWindow Window;
                public Func<string, OfficialQuerySettings, CancellationToken, Task<CnipaFeeQueryResult>> coordinatorQueryAsync;
                public PatentLedger initialLedger;
                public string initialLoadError;

                internal void OnClosing(object sender, CancelEventArgs args)
                {
                    // Closing is refused while a backup commit is in progress.
                    if (Window._backupCommitting)
                        args.Cancel = true;
                }

                /// <summary>
                /// Manual credentials are read on the UI thread because they live in password
                /// boxes. The manual query path is used only when a token is present and
                /// `_queryAsync` is set; otherwise the coordinator handles the query.
                /// </summary>
                internal async Task<CnipaFeeQueryResult> QueryFeeAsync(string number, OfficialQuerySettings settings, CancellationToken cancellation)
                {
                    settings.RequestContext.LoginRecovery = Window._loginRecovery;
                    string bearer = "";
                    string userType = "";
                    Window.Dispatcher.Invoke(() =>
                    {
                        bearer = Window._token.Password.Trim();
                        userType = Window._userType.Password.Trim();
                    });
                    // Both fields must be filled or both left empty; a token without a user type,
                    // for example, throws.
                    if ((bearer.Length == 0) != (userType.Length == 0))
                        throw new InvalidOperationException("手动凭据不完整。");
                    if (bearer.Length > 0 && Window._queryAsync != null)
                        return await Window._queryAsync(number, bearer, userType, settings, cancellation);
                    return await coordinatorQueryAsync(number, settings, cancellation);
                }

                /// <summary>
                /// Timing is redrawn on every tick, but progress and diagnostic warnings are
                /// refreshed only every fifth tick (ticks 5, 10, 15 and so on).
                /// </summary>
                internal void OnQueueTimerTick(object sender, EventArgs e)
                {
                    if (Window._closed)
                        return;
                    Window.RenderQueryTiming(Window._latestProgress);
                    Window._queuePollTicks = Window._queuePollTicks + 1;
                    if (Window._queuePollTicks % 5 == 0)
                    {
                        Window.UpdateQueryProgress();
                        Window.CheckDiagnosticWarning();
                    }
                }

                /// <summary>
                /// Local data loads only when startup supplied neither a ledger nor an error. The
                /// login guide appears only when backup discovery returns false, and the query step
                /// always runs last.
                /// </summary>
                internal async void OnLoaded(object sender, RoutedEventArgs e)
                {
                    if (initialLedger == null && initialLoadError == null)
                        await Window.LoadLocalAsync();
                    if (!await Window.DiscoverBackupOnOpenAsync())
                        await Window.GuideLoginSetupOnOpenAsync();
                    await Window.QueryLikeAsync();
                }

                /// <summary>
                /// `_closed` makes later timer ticks return at once, and any running login test is
                /// cancelled.
                /// </summary>
                internal void OnClosed(object sender, EventArgs e)
                {
                    Window._closed = true;
                    if (Window._loginTestCancellation != null)
                        Window._loginTestCancellation.Cancel();
                    // Bumping both counters leaves any request or diagnosis started before the
                    // close with an older version than the current one.
                    Window._requestVersion = Window._requestVersion + 1;
                    Window._diagnosticVersion = Window._diagnosticVersion + 1;
                    if (Window._queueTimer != null)
                        Window._queueTimer.Stop();
                    if (Window._coordinator != null)
                        Window._coordinator.ProgressChanged -= Window.OnQueryProgressChanged;
                    if (Window._coordinator != null)
                    {
                        try
                        {
                            // Any failure while pausing the coordinator is swallowed so that the
                            // close still finishes.
                            Window._coordinator.PauseForClose();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
