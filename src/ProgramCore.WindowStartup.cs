/*
 * Handles the patent ledger window's backup and restore confirmations, its construction, the
 * optional like entry, local ledger loading and pasted application-number intake. Validation and
 * dialogs run on the UI thread. Store reads, store writes and backup encoding go to the thread
 * pool through Task.Run. Each continuation rechecks _closed, dialog visibility or a version
 * counter before it touches the UI. Shared flags such as _backupBusy, _likeBusy, _localLoadAgain
 * and _requestVersion keep overlapping calls from interleaving. The constructor fills every field
 * before BuildWindow runs, and the Loaded handler fixes the startup order: load the ledger, look
 * for a backup or guide login setup, then query the like entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Serialization;

using PatentRuntime;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow:Window
        {
            /// <summary>
            /// Returns the encoded backup bytes, or null when the owner dialog was closed, the
            /// token was cancelled or the user declined the plain-text warning. Password rules are
            /// checked synchronously and throw InvalidDataException. The plain path also reads the
            /// automatic backup policy. Capture and encoding then run on the thread pool.
            /// </summary>
            async Task<byte[]> CreateBackupForUiAsync(FormDialog owner,string mode,string password,string repeat,bool cloud,CancellationToken cancel)
            {
                // The mode is matched against the exact option text shown in the dialog: no
                // encryption, fixed password, or password entered for this backup. Any other text,
                // including an empty selection, throws at the next check.
                bool plain=mode=="不加密（无密码）",fixedPassword=mode=="使用固定密码";
                if(!plain&&!fixedPassword)
                {
                    if(mode!="本次输入密码")
                        throw new InvalidDataException("请选择备份方式。");
                    if(password!=repeat)
                        throw new InvalidDataException("两次输入的备份密码不一致。");
                    // Runs only after both entries match. An empty password is rejected here too,
                    // so a backup without a password has to use the explicit no-encryption option.
                    // For example, 9 characters fails and 10 passes.
                    if(password.Length<10||password.Length>1024)
                        throw new InvalidDataException("本次备份密码应为 10–1024 个字符；不设密码请明确选择“不加密”。");
                }
                if(plain)
                {
                    // The policy is read off the UI thread. The user can close the dialog during
                    // this await, so visibility and cancellation are checked again right after it.
                    var automaticPolicy = await Task.Run(() =>
                        PatentAutomaticBackup.Policy(_store.DataDirectory));
                    if(!owner.IsVisible||cancel.IsCancellationRequested)
                        return null;
                    // The warning is skipped only when the automatic backup policy both allows
                    // unencrypted backups and records that the risk was accepted. Otherwise the
                    // confirmation dialog decides, and the empty branch means continue. The cloud
                    // flag changes only the wording, which is either uploading to the current
                    // account's cloud or exporting a file.
                    if((automaticPolicy.Unencrypted&&
                            automaticPolicy.UnencryptedRiskAccepted)||
                            await ConfirmPlainBackupAsync(
                                owner,cloud?
                                "本次会将未加密配置备份到当前 Quicker 账户云端。":
                                "本次会导出未加密配置文件。"))
                    {}
                    else
                        return null;
                }
                // This repeats the check for the password modes, which had no earlier await, and
                // for the plain path after its confirmation dialog closed.
                if(!owner.IsVisible||cancel.IsCancellationRequested)
                    return null;
                return await Task.Run(() =>
                {
                    // Cancellation is observed only once, before capture. After capture starts,
                    // encoding runs to completion.
                    cancel.ThrowIfCancellationRequested();
                    // The guard is disposed only after encoding returns, so it spans both the
                    // capture of the data directory and the encoding.
                    using(BackupDataGuard.Enter(_store.DataDirectory))
                    {
                        PatentBackupDocument data=PatentBackup.Capture(_store.DataDirectory);
                        try
                        {
                            // Exactly one encoder runs, chosen by the two mode flags. ClearSecrets
                            // runs in the finally block, so it is called on the captured document
                            // even when encoding throws.
                            return plain?PatentBackup.EncodePlaintext(data,true):fixedPassword?PatentBackupSettings.EncodeFixed(_store.DataDirectory,data):PatentBackup.Encrypt(data,password);
                        }
                        finally { data.ClearSecrets(); }
                    }
                });
            }

            /// <summary>
            /// Imitates a modal dialog without blocking the dispatcher. The owner is disabled, the
            /// warning is shown modeless, and its close callback completes a TaskCompletionSource.
            /// The result is true only when the user chooses to continue without encryption.
            /// </summary>
            async Task<bool> ConfirmPlainBackupAsync(FormDialog owner,string scope)
            {
                var warning=new FormDialog(owner,"确认不加密备份",_colors);
                warning.Width=560;
                warning.SetSubmitText("仍然不加密");
                warning.SetCancelText("取消");
                warning.AddInfo(scope);
                var warningText=warning.AddPreview();
                warningText.Foreground=_colors.Danger;
                warningText.Text="不加密备份会包含可直接读取的账号、登录密码、监控申请号及台账。任何取得配置文件或云端备份内容的人都能查看这些信息，也可修改内容。请只保存在自己可信的位置。";
                warning.AddInfo("如果希望保护这些信息，请取消并选择固定密码或本次输入密码。");
                var answer=new TaskCompletionSource<bool>();
                owner.IsEnabled=false;
                try
                {
                    // TrySetResult keeps a second callback invocation from throwing on an already
                    // completed task.
                    warning.ShowModeless(accepted=>answer.TrySetResult(accepted));
                    return await answer.Task;
                }
                finally
                {
                    // A closed owner is left alone. Only a still-visible owner is re-enabled.
                    if(owner.IsVisible)
                        owner.IsEnabled=true;
                }
            }

            /// <summary>
            /// Uses the same modeless-await pattern as the plain-backup warning. A ledger-only
            /// backup shows its patent count and says that only the ledger is replaced. A full
            /// backup shows its summary and says settings and login configuration are replaced too.
            /// Returns true only on confirm.
            /// </summary>
            async Task<bool> ConfirmBackupRestoreAsync(FormDialog owner,PatentBackupDocument data,PatentBrowserRestorePlan plan)
            {
                var dialog=new FormDialog(owner,"确认恢复备份",_colors);
                dialog.Width=560;
                dialog.SetSubmitText("确认恢复");
                dialog.SetCancelText("取消");
                dialog.AddSection("即将恢复");
                dialog.AddInfo(data.LedgerOnly?"旧版台账 · "+data.Ledger.Patents.Count.ToString()+" 件专利":data.Summary);
                if(data.UnencryptedFile)
                    dialog.AddInfo("这是未加密备份，文件中的账号和登录密码可直接读取，请妥善保管。");
                dialog.AddSection("浏览器环境");
                dialog.AddInfo(plan.Summary);
                dialog.AddSection("恢复范围");
                dialog.AddInfo(data.LedgerOnly?"替换当前台账，保留现有官网账号、密码和浏览器环境。":"替换当前台账、设置和登录配置。自动核查和自动备份恢复后暂停，可在设置中重新启用。");
                dialog.AddInfo("恢复前会自动保留当前数据的回退副本。取消不会修改任何配置。");
                var answer=new TaskCompletionSource<bool>();
                owner.IsEnabled=false;
                try
                {
                    dialog.ShowModeless(accepted=>answer.TrySetResult(accepted));
                    return await answer.Task;
                }
                finally
                {
                    if(owner.IsVisible)
                        owner.IsEnabled=true;
                }
            }

            /// <summary>
            /// Runs one backup operation at a time. Calls made while another is running, or after a
            /// restore has completed, are ignored. Cancellation ends silently. Other exceptions are
            /// shown on the dialog only if it is still visible.
            /// </summary>
            async Task RunBackupOperationAsync(FormDialog d,TextBlock status,Func<Task> work)
            {
                if(_backupBusy||_backupRestored)
                    return;
                _backupBusy=true;
                d.SetContentLoading(true);
                d.ShowError(null);
                try
                {
                    await work();
                    return;
                }
                catch(OperationCanceledException) { return; }
                catch(Exception exception)
                {
                    if(d.IsVisible)
                        d.ShowError("操作未完成："+exception.Message);
                    return;
                }
                finally
                {
                    // The busy flag is cleared before the UI updates. Loading stays on when a
                    // restore has completed, which keeps the fields locked and the status line
                    // readable. The submit button is disabled after every operation, whether it
                    // succeeded or failed.
                    _backupBusy=false;
                    if(d.IsVisible)
                    {
                        d.SetContentLoading(_backupRestored);
                        d.SetSubmitEnabled(false);
                    }
                }
            }

            /// <summary>
            /// Every field is created before BuildWindow, the timers and the event handlers read
            /// them. The three backup tasks start as completed tasks, so awaiting them before any
            /// backup work has started returns at once. A null store throws. Both query delegates
            /// are optional, and the coordinator exists only when coordinatorQueryAsync is given.
            /// </summary>
            public PatentWindow(PatentStore store,IStepContext context,Func<string,string,string,OfficialQuerySettings,CancellationToken,Task<CnipaFeeQueryResult>> queryAsync=null,Func<string,OfficialQuerySettings,CancellationToken,Task<CnipaFeeQueryResult>> coordinatorQueryAsync=null,PatentLedger initialLedger=null,string initialLoadError=null)
            {
                _backupWork=Task.FromResult(true);
                _automaticBackupWork=Task.FromResult(true);
                _backupFinalLayout=Task.FromResult(true);
                _table=new DataGrid();
                _emptyHint=new TextBlock();
                _search=new TextBox();
                _filter=new ComboBox();
                _token=new PasswordBox();
                _userType=new PasswordBox();
                _status=new TextBlock();
                _sessionHint=new TextBlock();
                _queryResult=new TextBox();
                _detail=new DockPanel();
                _statValues=new List<TextBlock>();
                _buttons=new List<Button>();
                _detailButtons=new List<Button>();
                _likeError=new TextBlock();
                _queueStatus=new TextBlock();
                _queueProgress=new ProgressBar();
                // These counters and markers start at -1, a value that no real count or completion
                // index takes.
                _lastQueueCompleted=-1;
                _lastQueueJobId="";
                _pendingQueryCount=-1;
                _highRiskPendingCount=-1;
                _sessionDiagnostic="";
                _themeMode="system";
                _searchDelay=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(150)};
                _columnFilters=new Dictionary<string,HashSet<string>>();
                _filterTokens=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(6,0,0,0)};
                _headerFilterSignature="";
                _rememberedWidth=1360;
                _rememberedHeight=820;
                _drawerWidth=420;
                _tableDensity="standard";
                _filterSummary=new TextBlock();
                _selectionCount=new TextBlock();
                _selectionButtons=new List<Button>();
                _selectionSecondary=new List<Button>();
                _selectionMode=-1;
                _headingCount=new TextBlock();
                _queueCount=new TextBlock();
                _queueIcon=new ContentControl();
                _quickFilterOrder=new List<string>(DefaultQuickFilters);
                _statFilters=new Dictionary<string,Button>();
                _rows=new ObservableCollection<PatentRow>();
                _quickFilters=new Dictionary<string,Button>();
                _typeFilter=new ComboBox();
                _ownerFilter=new ComboBox();
                _paymentFilter=new ComboBox();
                _batchBar=new StackPanel();
                _quickFilter="全部";
                _sortKey="";
                _detailSignature="";
                _defaultWidths=new Dictionary<string,double>();
                _progressDisplayClock=Stopwatch.StartNew();
                _queueRows=new ObservableCollection<QueueRow>();
                _queueResults=new TextBlock();
                _accountProgressPanel=new WrapPanel();
                _accountProgressLabels=new Dictionary<string,TextBlock>();
                _logScopes=new Dictionary<string,Button>();
                _unrecognizedImportLines="";
                _diagnosticFocusJob="";
                _diagnosticFocusKey="";
                _loadedRequestEvents=new List<OfficialQueryDiagnosticEvent>();
                _filteredRequestEvents=new List<OfficialQueryDiagnosticEvent>();
                _failureChoices=new List<FailureChoice>();
                _lastQueueTextCompleted=-1;
                _taskButtons=new List<Button>();
                _extensionSetupIncident="";
                if(store==null)
                    throw new ArgumentNullException("store");
                _store=store;
                // Counts as a first start only when neither the ledger file nor the query state
                // file exists yet in the data directory. This is checked before anything is
                // loaded.
                _backupFirstStart=!File.Exists(Path.Combine(store.DataDirectory,"patents.xml"))&&!File.Exists(Path.Combine(store.DataDirectory,"official-query-state.xml"));
                // Closing is cancelled while a backup commit is in progress, so the window cannot
                // close partway through it.
                Closing+=(sender,args)=>
                {
                    if(_backupCommitting)
                        args.Cancel=true;
                };
                _context=context;
                _queryAsync=queryAsync;
                _diagnostics=new OfficialQueryDiagnostics(store.DataDirectory);
                _loginRecovery=new OfficialLoginRecovery(context,store.DataDirectory);
                if(coordinatorQueryAsync!=null)
                {
                    // The coordinator calls this delegate once per application number and may do
                    // so off the UI thread, so the password boxes are read through
                    // Dispatcher.Invoke. Each request's settings get the shared login recovery.
                    // The token and user type must both be filled or both be empty. For example, a
                    // token with an empty user type throws. When both are present and _queryAsync
                    // exists, the manual query is used. Otherwise the coordinator query runs.
                    _coordinator=new OfficialQueryCoordinator(store,async(number,settings,cancellation)=>
                    {
                        settings.RequestContext.LoginRecovery=_loginRecovery;
                        string bearer="",userType="";
                        Dispatcher.Invoke(()=>
                        {
                            bearer=_token.Password.Trim();
                            userType=_userType.Password.Trim();
                        });
                        if((bearer.Length==0)!=(userType.Length==0))
                            throw new InvalidOperationException("手动凭据不完整。");
                        if(bearer.Length>0&&_queryAsync!=null)
                            return await _queryAsync(number,bearer,userType,settings,cancellation);
                        return await coordinatorQueryAsync(number,settings,cancellation);
                    });
                    _coordinator.ProgressChanged+=OnQueryProgressChanged;
                }
                Title="专利年费监控";
                Width=1360;
                Height=820;
                MinWidth=970;
                MinHeight=640;
                WindowStartupLocation=WindowStartupLocation.CenterScreen;
                FontFamily=new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
                FontSize=13;
                UseLayoutRounding=true;
                SnapsToDevicePixels=true;
                _ledger=initialLedger;
                // A preloaded ledger with no settings falls back to the system theme.
                if(initialLedger!=null)
                    _themeMode=initialLedger.Settings==null?"system":initialLedger.Settings.ThemeMode;
                BuildWindow();
                ApplyTheme();
                // Ticks once per second to refresh the timing display. Every fifth tick (ticks 5,
                // 10, 15 and so on) it also polls queue progress and diagnostic warnings.
                _queueTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
                _queueTimer.Tick+=(sender,args)=>
                {
                    if(_closed)
                        return;
                    RenderQueryTiming(_latestProgress);
                    if(++_queuePollTicks%5==0)
                    {
                        UpdateQueryProgress();
                        CheckDiagnosticWarning();
                    }
                };
                _queueTimer.Start();
                // With a preloaded ledger, the window renders at once. Otherwise the rows are
                // filled by LoadLocalAsync in the Loaded handler.
                if(initialLedger!=null)
                {
                    UpdatePendingQueryCounts();
                    RenderRows();
                    UpdateQueryProgress();
                }
                if(initialLoadError!=null)
                    SetStatus("本地台账读取失败："+initialLoadError,true);
                // The order matters. The ledger is loaded only when nothing was preloaded and no
                // preload error was given. The login setup guide runs only when backup discovery
                // returns false. The like entry is queried last.
                Loaded+=async(sender,args)=>
                {
                    if(initialLedger==null&&initialLoadError==null)
                        await LoadLocalAsync();
                    if(!await DiscoverBackupOnOpenAsync())
                        await GuideLoginSetupOnOpenAsync();
                    await QueryLikeAsync();
                };
                // _closed is set first so pending continuations stop before touching the UI.
                // Raising both version counters makes in-flight loads discard their results.
                // Exceptions from pausing the coordinator are swallowed so closing always
                // finishes.
                Closed+=(sender,args)=>
                {
                    _closed=true;
                    if(_loginTestCancellation!=null)
                        _loginTestCancellation.Cancel();
                    _requestVersion++;
                    _diagnosticVersion++;
                    if(_queueTimer!=null)
                        _queueTimer.Stop();
                    if(_coordinator!=null)
                        _coordinator.ProgressChanged-=OnQueryProgressChanged;
                    if(_coordinator!=null)
                    {
                        try { _coordinator.PauseForClose(); }
                        catch { }
                    }
                };
            }

            /// <summary>
            /// The like area stays collapsed until QueryLikeAsync reports it as ready. The small
            /// close button appears on hover, but not while a like operation is running.
            /// </summary>
            FrameworkElement BuildLikeArea()
            {
                _likeArea=new Grid{Width=94,Height=36,Margin=new Thickness(8,0,0,0),Visibility=Visibility.Collapsed};
                _likeButton=MakeButton("♡ 喜欢",false,async(sender,args)=>await LikeAsync("like"));
                _likeButton.Width=94;
                _likeButton.Height=34;
                _likeButton.Margin=new Thickness(0);
                _likeButton.ToolTip="点赞本动作";
                _likeArea.Children.Add(_likeButton);
                _likeClose=MakeButton("×",false,async(sender,args)=>await LikeAsync("hide"));
                _likeClose.Width=17;
                _likeClose.Height=17;
                _likeClose.MinWidth=0;
                _likeClose.MinHeight=0;
                _likeClose.Padding=new Thickness(0);
                _likeClose.Margin=new Thickness(0);
                _likeClose.HorizontalAlignment=HorizontalAlignment.Right;
                _likeClose.VerticalAlignment=VerticalAlignment.Top;
                _likeClose.Visibility=Visibility.Collapsed;
                _likeClose.ToolTip="不再显示点赞入口";
                _likeArea.Children.Add(_likeClose);
                _likeArea.MouseEnter+=(sender,args)=>
                {
                    if(!_likeBusy)
                        _likeClose.Visibility=Visibility.Visible;
                };
                _likeArea.MouseLeave+=(sender,args)=>_likeClose.Visibility=Visibility.Collapsed;
                return _likeArea;
            }

            /// <summary>
            /// Asks the host action with the query operation. The area is shown only when the
            /// result is not hidden, is supported and has an rtn of exactly READY. Any exception
            /// hides it. Nothing happens when there is no context or the area was never built.
            /// </summary>
            async Task QueryLikeAsync()
            {
                if(_context==null||_likeArea==null)
                    return;
                try
                {
                    var arguments=new Dictionary<string,object>();
                    arguments.Add("operation","query");
                    arguments.Add("legacyHidden",false);
                    IDictionary<string,object> result=await ActionEntry.RunSpCompatAsync(_context,"点赞本动作(动作内副本)",arguments);
                    if(_closed)
                        return;
                    _likeArea.Visibility=!LikeBool(result,"hidden")&&LikeBool(result,"supported")&&LikeText(result,"rtn")=="READY"?Visibility.Visible:Visibility.Collapsed;
                }
                catch
                {
                    if(!_closed)
                        _likeArea.Visibility=Visibility.Collapsed;
                }
            }

            /// <summary>
            /// Runs one like or hide call at a time, guarded by _likeBusy, and disables both
            /// buttons during the call. A hidden or unsupported result collapses the area.
            /// Otherwise the error line shows rtn or a retry hint. An rtn starting with FAIL or
            /// UNKNOWN, in any case, replaces that text with rtn itself. The finally block
            /// re-enables the buttons unless the window has closed.
            /// </summary>
            async Task LikeAsync(string operation)
            {
                if(_context==null||_likeBusy)
                    return;
                _likeBusy=true;
                _likeButton.IsEnabled=false;
                _likeClose.IsEnabled=false;
                _likeError.Text="";
                _likeError.Visibility=Visibility.Collapsed;
                try
                {
                    var arguments=new Dictionary<string,object>();
                    arguments.Add("operation",operation);
                    arguments.Add("legacyHidden",false);
                    IDictionary<string,object> result=await ActionEntry.RunSpCompatAsync(_context,"点赞本动作(动作内副本)",arguments);
                    if(_closed)
                        return;
                    string rtn=LikeText(result,"rtn");
                    if(LikeBool(result,"hidden")||!LikeBool(result,"supported"))
                        _likeArea.Visibility=Visibility.Collapsed;
                    else
                    {
                        _likeError.Text="点赞入口操作未完成："+(string.IsNullOrWhiteSpace(rtn)?"请稍后重试。":rtn);
                        _likeError.Visibility=Visibility.Visible;
                    }
                    if(rtn.StartsWith("FAIL",StringComparison.OrdinalIgnoreCase)||rtn.StartsWith("UNKNOWN",StringComparison.OrdinalIgnoreCase))
                    {
                        _likeError.Text=rtn;
                        _likeError.Visibility=Visibility.Visible;
                    }
                }
                catch
                {
                    if(!_closed)
                    {
                        _likeError.Text="点赞入口操作失败，请稍后重试。";
                        _likeError.Visibility=Visibility.Visible;
                    }
                }
                finally
                {
                    _likeBusy=false;
                    if(!_closed)
                    {
                        _likeButton.IsEnabled=true;
                        _likeClose.IsEnabled=true;
                    }
                }
            }

            /// <summary>
            /// Scans the pairs with a case-insensitive key comparison, so lookups work whatever
            /// comparer the result dictionary uses. A null dictionary or a missing key gives null.
            /// </summary>
            static object LikeValue(IDictionary<string,object> data,string key)
            {
                if(data==null)
                    return null;
                foreach(var pair in data)
                {
                    if(string.Equals(pair.Key,key,StringComparison.OrdinalIgnoreCase))
                        return pair.Value;
                }
                return null;
            }

            /// <summary>
            /// True only when the value's invariant string parses as a boolean true. For example,
            /// true or "True" gives true, while "1", "yes" or a missing key give false.
            /// </summary>
            static bool LikeBool(IDictionary<string,object> data,string key)
            {
                object value=LikeValue(data,key);
                return value!=null&&bool.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),out bool parsed)&&parsed;
            }

            /// <summary>
            /// A missing key gives an empty string rather than null, so callers can use StartsWith
            /// and string comparison directly.
            /// </summary>
            static string LikeText(IDictionary<string,object> data,string key)
            {
                object value=LikeValue(data,key);
                return value!=null?Convert.ToString(value,CultureInfo.InvariantCulture):"";
            }

            /// <summary>
            /// Coalesces load requests. While a load is running, another request only sets
            /// _localLoadAgain and returns the running task, and that task then makes one more
            /// pass. Several requests during one pass collapse into a single extra pass.
            /// </summary>
            Task LoadLocalAsync()
            {
                if(_localLoadTask!=null&&!_localLoadTask.IsCompleted)
                {
                    _localLoadAgain=true;
                    return _localLoadTask;
                }
                return _localLoadTask=LoadLocalCoreAsync();
            }

            /// <summary>
            /// Each pass clears the flag before loading, so a request that arrives during the pass
            /// triggers another pass. If the window closed or another version bump happened during
            /// the load, the result is discarded and the loop exits, even if a new pass was
            /// requested. The theme is reapplied only when no colors exist yet or the mode changed.
            /// A failed pass shows an error status, and the loop still repeats if it was flagged.
            /// </summary>
            async Task LoadLocalCoreAsync()
            {
                do
                {
                    _localLoadAgain=false;
                    int version=++_requestVersion;
                    try
                    {
                        PatentLedger ledger=await Task.Run(()=>_store.Load());
                        if(_closed||version!=_requestVersion)
                            break;
                        _ledger=ledger;
                        _themeMode=ledger.Settings==null?"system":ledger.Settings.ThemeMode;
                        UpdatePendingQueryCounts();
                        if(_colors==null||_appliedThemeMode!=_themeMode)
                            ApplyTheme();
                        RenderRowsCore(false);
                        UpdateQueryProgress();
                        SetStatus("",false);
                    }
                    catch(Exception exception)
                    {
                        if(!_closed)
                            SetStatus("本地台账读取失败："+exception.Message,true);
                    }
                }
                while(_localLoadAgain&&!_closed);
            }

            /// <summary>
            /// Returns a record only for exactly one selected row that is a PatentRow. No selection
            /// or several selected rows give null.
            /// </summary>
            PatentRecord SelectedRecord()
            {
                if(_table.SelectedItems.Count!=1)
                    return null;
                var row=_table.SelectedItems[0] as PatentRow;
                return row!=null?row.Record:null;
            }

            /// <summary>
            /// An async void UI entry point, so failures after the dialog are caught here and shown
            /// as a status. The dialog shows a live preview. Validate keeps the last scan. After
            /// the dialog closes, the store update adds only numbers not yet in the ledger. Filters
            /// are then cleared so the new rows are visible, the first one is selected, and the
            /// added numbers are queued for fee lookup.
            /// </summary>
            async void AddPastedNumbers()
            {
                if(_ledger==null)
                {
                    SetStatus("台账尚未读取，请稍后再添加。",true);
                    return;
                }
                FormDialog dialog=NewDialog("添加专利");
                // Choosing CSV import closes this dialog without a true result, so the method
                // returns before adding anything.
                dialog.AddAction("从 CSV 导入…",(sender,args)=>
                {
                    dialog.Close();
                    ImportCsv();
                });
                dialog.SetSubmitText("添加并查询");
                var extraction=new StackPanel();
                dialog.AddContent(extraction);
                dialog.AddInfo("每行粘贴一个申请号，支持 CN / ZL 前缀、校验位前的点号、空格及短横线。旧制 9 位申请号可入台账；当前官网自动核费仅支持 13 位申请号。公开号不能直接当申请号。");
                TextBox input=dialog.AddMultiText("numbers","申请号（单个或多行粘贴）","");
                Func<bool> extracting=ConfigureApplicantExtraction(dialog,extraction,input);
                TextBlock preview=dialog.AddPreview();
                BatchNumberScan accepted=null;
                Action updatePreview=()=>
                {
                    BatchNumberScan scan=ScanPastedNumbers(input.Text);
                    int existing=CountExisting(scan.Numbers,_ledger);
                    preview.Text=BatchPreview(scan,existing);
                    preview.Foreground=scan.InvalidLines.Count>0?_colors.Danger:_colors.Muted;
                };
                input.TextChanged+=(sender,args)=>updatePreview();
                updatePreview();
                // The text is scanned again on every submit instead of reusing the preview.
                // accepted is assigned on every validation run. A true dialog result is what
                // decides whether it is used.
                dialog.Validate=form=>
                {
                    if(extracting())
                        return "正在提取申请号，请先完成或取消提取。";
                    accepted=ScanPastedNumbers(form.Value("numbers"));
                    if(accepted.Numbers.Count==0)
                        return "请粘贴申请号，每行一个。";
                    if(CountExisting(accepted.Numbers,_ledger)==accepted.Numbers.Count)
                        return "这些申请号都已在台账中。";
                    return null;
                };
                dialog.Loaded+=(sender,args)=>input.Focus();
                if(!dialog.ShowDialog().GetValueOrDefault()||accepted==null)
                    return;
                try
                {
                    int added=0,skipped=0;
                    string firstAdded=null;
                    var addedNumbers=new List<string>();
                    // The existing-number check is repeated against the ledger as it stands at
                    // write time. The counters are changed inside the lambda on the pool thread
                    // and read only after the await. Throwing when nothing was added turns that
                    // case into a failure status.
                    _ledger=await Task.Run(()=>_store.Update(ledger=>
                    {
                        HashSet<string> existing=ExistingCanonicalNumbers(ledger);
                        foreach(string number in accepted.Numbers)
                        {
                            if(!existing.Add(number))
                                skipped++;
                            else
                            {
                                ledger.Patents.Add(QuickPatent(number));
                                addedNumbers.Add(number);
                                if(firstAdded==null)
                                    firstAdded=number;
                                added++;
                            }
                        }
                        if(added==0)
                            throw new InvalidOperationException("这些申请号都已在台账中。");
                    }));
                    if(_closed)
                        return;
                    ClearLedgerFilters();
                    RenderRows();
                    SelectNumber(firstAdded);
                    await QueueAddedAsync(addedNumbers);
                    _unrecognizedImportLines=string.Join("\n",accepted.InvalidLines);
                    // The duplicate count combines numbers already present in the ledger with
                    // repeats inside the paste. For example, pasting A, A and B when B already
                    // exists gives Numbers A and B with 1 in-paste duplicate. That yields 1 added
                    // and 1 skipped, so the status reports 2 duplicates.
                    SetStatus("新增 "+added.ToString()+" 件 · 重复 "+(skipped+accepted.Duplicates).ToString()+" 件 · 无法识别 "+accepted.InvalidLines.Count.ToString()+" 行",accepted.InvalidLines.Count>0);
                }
                catch(Exception exception)
                {
                    SetStatus("批量添加失败："+exception.Message,true);
                }
            }

            static BatchNumberScan ScanPastedNumbers(string value)
            {
                var scan=new BatchNumberScan();
                var seen=new HashSet<string>(StringComparer.Ordinal);
                string[] lines=(value??"").Replace("\r\n","\n").Replace('\r','\n').Split('\n');
                for(int i=0;i<lines.Length;i++)
                {
                    string line=lines[i].Trim();
                    if(line.Length==0)
                        continue;
                    string number;
                    if(!TryNormalizePastedNumber(line,out number))
                        scan.InvalidLines.Add("第 "+(i+1).ToString()+" 行："+(line.Length>44?line.Substring(0,44)+"…":line));
                    else if(!seen.Add(number))
                        scan.Duplicates++;
                    else
                        scan.Numbers.Add(number);
                }
                return scan;
            }
    }
    }
}
