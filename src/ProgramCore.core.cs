/*
 * Opens or reuses one panel window per action and data folder, and refreshes one patent through
 * manual credentials or browser-driven stages. OpenWindowAsync keeps a process-wide registry of
 * pending windows, so concurrent callers share one window instead of creating two.
 * CreateWindowAsync loads the ledger off the UI thread, builds the window with query delegates,
 * and finishes only after the window closes and its queries are idle. QueryOfficialAsync runs the
 * basic, search and fee stages in order, skipping any stage already completed in the shared
 * request context or still fresh in the ledger. QueryBrowserWithAccountRouterCoreAsync performs each stage, and
 * QueryOfficialAsync turns most failures into result objects instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Input;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class ActionEntry
        {
            /// <summary>
            /// Loads the query state from the folder, finds the default account profile and returns
            /// its browser kind. It throws InvalidDataException when no profile matches, so callers
            /// never work from a missing account.
            /// </summary>
            internal static Dictionary<string, object> DiagnosticBrowserInputs(string directory)
            {
                ProgramCore.OfficialQueryState state=new ProgramCore.OfficialQueryStateStore(directory).Load();
                // Only a null DefaultAccountId falls back to the "legacy" profile id; any other
                // value must match a listed profile exactly.
                var account=System.Linq.Enumerable.FirstOrDefault(ProgramCore.OfficialAccountProfile.List(state),p=>p.Id==(state.Settings.DefaultAccountId??"legacy"));
                if(account==null)
                    throw new System.IO.InvalidDataException("默认账号不存在，请在官网账号设置中重新选择。");
                return new Dictionary<string, object>
                {
                    {"browserKind",account.BrowserKind}
                };
            }
            /// <summary>
            /// Returns an empty string on success, or a message when an existing panel could not be
            /// brought forward. The caller that creates the window waits here until the window
            /// closes. Later callers return as soon as they have activated the window.
            /// </summary>
            async static Task<string> OpenWindowAsync(ProgramCore.PatentStore store,IStepContext context,Dispatcher dispatcher)
            {
                // Case and relative paths are normalised, so "C:\Data" and "c:\data" share one
                // key. Each action id still gets its own window.
                string key="PatentFeeMonitor.Panel.v1|"+context.ActionId+"|"+System.IO.Path.GetFullPath(store.DataDirectory).ToUpperInvariant();
                // string.Intern returns the one shared instance of this literal, so every caller
                // in the process locks on the same object.
                object gate=string.Intern("PatentFeeMonitor.Panel.Registry");
                TaskCompletionSource<Window> ready;
                bool created=false;
                lock(gate)
                {
                    // AppDomain data acts as the registry. The first caller stores a pending
                    // completion source and becomes the creator; everyone else receives that same
                    // source.
                    ready=System.AppDomain.CurrentDomain.GetData(key) as TaskCompletionSource<Window>;
                    if(ready==null)
                    {
                        ready=new TaskCompletionSource<Window>();
                        System.AppDomain.CurrentDomain.SetData(key,ready);
                        created=true;
                    }
                }
                if(!created)
                {
                    // Completes once the creator publishes the window, or null if creation failed.
                    // The continuation may run on a pool thread, so activation is marshalled to
                    // the window's dispatcher.
                    Window existing=await ready.Task.ConfigureAwait(false);
                    if(existing==null)
                        throw new InvalidOperationException("主面板打开失败，请重试。");
                    bool activated=false;
                    existing.Dispatcher.Invoke(new Action(delegate{activated=ActivatePanel(existing);}));
                    return activated?string.Empty:"主面板未取得前台，请从任务栏打开。";
                }
                // Clears the entry only while it still holds this completion source, so a newer
                // registration made after a close is not erased.
                Action release=delegate
                {
                    lock(gate)
                    {
                        if(System.AppDomain.CurrentDomain.GetData(key)==(object)ready)
                            System.AppDomain.CurrentDomain.SetData(key,null);
                    }
                };
                try
                {
                    // The callback runs on the UI thread right after Show. Closed is hooked before
                    // the window is published, so waiters only ever see a window whose registry
                    // cleanup is already wired.
                    return await CreateWindowAsync(store,context,dispatcher,delegate(Window window)
                    {
                        window.Closed+=delegate{release();};
                        ready.TrySetResult(window);
                    }).ConfigureAwait(false);
                }
                catch
                {
                    // Waiters receive null and throw their own error. Releasing the key lets the
                    // next call try again instead of waiting on a failed entry.
                    ready.TrySetResult(null);
                    release();
                    throw;
                }
            }
            /// <summary>
            /// Must run on the window's dispatcher thread. Returns false without touching the
            /// window once that dispatcher is shutting down.
            /// </summary>
            public static bool ActivatePanel(Window window)
            {
                if(window.Dispatcher.HasShutdownStarted)return false;
                if(!window.IsVisible)window.Show();
                if(window.WindowState==WindowState.Minimized)window.WindowState=WindowState.Normal;
                var screen=new Rect(SystemParameters.VirtualScreenLeft,SystemParameters.VirtualScreenTop,SystemParameters.VirtualScreenWidth,SystemParameters.VirtualScreenHeight);
                // Only a position lying wholly outside the virtual screen is moved. For example,
                // Left 5000 on a 1920-wide desktop becomes WorkArea.Left+20. Math.Max gives an
                // unmeasured window a 1×1 rectangle so the intersection test still works.
                if(!double.IsNaN(window.Left)&&!double.IsNaN(window.Top)&&!screen.IntersectsWith(new Rect(window.Left,window.Top,Math.Max(1,window.ActualWidth),Math.Max(1,window.ActualHeight))))
                {
                    var area=SystemParameters.WorkArea;
                    window.Left=area.Left+20;
                    window.Top=area.Top+20;
                }
                Window target=window;
                // When the panel is disabled, the last visible window in OwnedWindows becomes the
                // target, so an open owned window is the one brought forward.
                if(!window.IsEnabled)
                    foreach(Window owned in window.OwnedWindows)
                        if(owned.IsVisible)target=owned;
                if(target.WindowState==WindowState.Minimized)target.WindowState=WindowState.Normal;
                bool ok=target.Activate();
                // Focus is requested only after activation succeeded, and that activation result
                // is what the caller reports.
                if(ok)target.Focus();
                return ok;
            }
            /// <summary>
            /// The returned task completes only when the window has closed and its queries have
            /// gone idle. The opened callback receives the window on the UI thread immediately
            /// after Show.
            /// </summary>
            async static Task<string> CreateWindowAsync(ProgramCore.PatentStore store,IStepContext context,Dispatcher dispatcher,Action<Window> opened)
            {
                PatentLedger initialLedger=null;
                string loadError=null;
                // A load failure does not stop the panel from opening: the message is handed to
                // the window together with a null ledger.
                try{initialLedger=await Task.Run<PatentLedger>(delegate{return store.Load();}).ConfigureAwait(false);}
                catch(Exception ex){loadError=ex.Message;}
                Task<string> lifetime=null;
                // The Invoke call is synchronous, so lifetime has been assigned by the time it is
                // awaited below, unless building the window throws.
                dispatcher.Invoke(new Action(delegate
                {
                    ProgramCore.PatentWindow window=null;
                    // Used for manual credential queries. It passes no change callback, so the
                    // window is not notified between stages.
                    Func<string,string,string,ProgramCore.OfficialQuerySettings,System.Threading.CancellationToken,System.Threading.Tasks.Task<ProgramCore.CnipaFeeQueryResult>> query=delegate(string applicationNumber,string bearer,string userType,ProgramCore.OfficialQuerySettings settings,System.Threading.CancellationToken cancellationToken)
                    {
                        return QueryOfficialAsync(context,applicationNumber,bearer,userType,cancellationToken,settings,store);
                    };
                    // Passes empty bearer and user type, which always selects the browser workflow
                    // in QueryOfficialAsync. The callback tells the window after each stage has
                    // written to the ledger.
                    Func<string,ProgramCore.OfficialQuerySettings,System.Threading.CancellationToken,System.Threading.Tasks.Task<ProgramCore.CnipaFeeQueryResult>> monitorQuery=delegate(string applicationNumber,ProgramCore.OfficialQuerySettings settings,System.Threading.CancellationToken cancellationToken)
                    {
                        return QueryOfficialAsync(
                            context,
                            applicationNumber,
                            string.Empty,
                            string.Empty,
                            cancellationToken,
                            settings,
                            store,
                            delegate
                            {
                                // The closure reads the window variable, which is assigned only
                                // after construction, so a call arriving before then is ignored.
                                if(window!=null)
                                    window.NotifyLedgerChanged();
                            });
                    };
                    window=new ProgramCore.PatentWindow(store,context,query,monitorQuery,initialLedger,loadError);
                    var closed=new System.Threading.Tasks.TaskCompletionSource<string>();
                    // The lifetime completes only after running queries drain, so OpenWindowAsync
                    // does not return while queries are still running.
                    window.Closed+=async delegate(object sender,System.EventArgs e)
                    {
                        try
                        {
                            await window.DrainBackgroundWorkAsync().ConfigureAwait(false);
                            closed.TrySetResult(string.Empty);
                        }
                        catch(Exception ex){closed.TrySetException(ex);}
                    };
                    window.Show();opened(window);lifetime=closed.Task;
                }));
                return await lifetime.ConfigureAwait(false);
            }
            /// <summary>
            /// The manual path sends exactly one fee request and attaches a synthetic diagnostic
            /// event to the result. The browser path reads the ledger and decides which stages are
            /// needed. Each stage is written to the store, recorded in the scope and can end the
            /// run early. The method returns cached results when the fee data is still fresh. Login
            /// stops, pauses, scheduler write failures, cancellation and other exceptions each map
            /// to a distinct result.
            /// </summary>
            async static Task<CnipaFeeQueryResult> QueryOfficialAsync(IStepContext context,string applicationNumber,string bearer,string userType,CancellationToken cancellationToken,OfficialQuerySettings settings=null,PatentStore store=null,Action changed=null)
            {
                var client=new CnipaClient();
                OfficialQuerySettings options=settings??new OfficialQuerySettings();
                // Clamps the timeout to 5–120 seconds: 0 becomes 5, 300 becomes 120 and 30 stays
                // 30.
                int timeoutSeconds=Math.Max(5,Math.Min(120,options.RequestTimeoutSeconds));
                string normalized=CnipaClient.NormalizeApplicationNumber(applicationNumber);
                var scope=options.RequestContext;string workflowPhase="normalize";
                // Accepts 13 characters: twelve digits followed by a digit or X. Invalid input is
                // turned into a result from a fixed state, using the number as the caller gave it
                // and making no request.
                if(normalized==null||!Regex.IsMatch(normalized,@"^\d{12}[\dX]$"))
                    return client.ParseBrowserEnvelope(applicationNumber,"[{\"state\":\"invalid_application_number\"}]",cancellationToken);
                try
                {
                    // This check sits inside the try, so a missing context falls into the general
                    // catch below. There it yields a browser_unavailable result with no diagnostic
                    // event, because scope is null.
                    if(scope==null)throw new InvalidOperationException("缺少HTTP请求调度上下文。");
                    // Finds this patent's ledger record by its normalized application number.
                    var filter=new ApplicationNumberFilter{scope=scope,options=options,cancellationToken=cancellationToken,normalized=normalized};
                    filter.matchPredicate=filter.MatchesApplication;
                    // A non-blank value in either bearer or userType selects the single manual
                    // request.
                    if(!string.IsNullOrWhiteSpace(bearer)||!string.IsNullOrWhiteSpace(userType))
                    {
                        if(options.ParallelAccounts)
                            return new CnipaFeeQueryResult{ApplicationNumber=normalized,LoginRecoveryState="account_configuration_invalid",FailureKind=CnipaQueryFailureKind.MissingAuthentication,Message="多账号并行需要各账号自己的浏览器会话，请清空手动认证输入。"};
                        workflowPhase="manual_request";
                        var slot=new ManualQueryState{started=DateTime.UtcNow,watch=new System.Diagnostics.Stopwatch(),matcher=filter};
                        // The callback waits for the scope's request slot, records the start and
                        // the interval since the previous request, and starts the stopwatch. If it
                        // never fires, duration stays null and RequestSent is false.
                        var manual=await client.QueryAsync(normalized,bearer,userType,null,cancellationToken,timeoutSeconds,slot.WaitForSlot).ConfigureAwait(false);
                        var started=slot.started;long? interval=slot.interval;var watch=slot.watch;
                        manual.RequestEvents=new List<OfficialQueryDiagnosticEvent>{
                            new OfficialQueryDiagnosticEvent{
                                EventName="response_received",TransportChannel="manual",TimeUtc=started,JobId=scope.JobId,PatentKey=scope.Key,RequestId=Guid.NewGuid().ToString("N"),Stage="fee",
                                Path=OfficialRequestContext.PathFor("fee"),HttpStatus=manual.HttpStatusCode??0,ServiceCode=manual.ServiceCode,RetryAfterSeconds=manual.RetryAfterSeconds,
                                DurationMilliseconds=watch.IsRunning?(long?)watch.ElapsedMilliseconds:null,IntervalMilliseconds=interval,RequestSent=watch.IsRunning,
                                AuthenticationPresent=!string.IsNullOrEmpty(bearer),Outcome=manual.Success?"success":"failure",
                                FailureKind=OfficialRequestContext.Failure(manual.HttpStatusCode??0,manual.ServiceCode,"")
                            }
                        };
                        return manual;
                    }
                    workflowPhase="ledger_read";
                    // Without a store, patent is null. Basic is then skipped and the fee request
                    // runs unless the fee stage was already completed.
                    PatentLedger ledger=store==null?null:store.Load();
                    PatentRecord patent=ledger==null?null:System.Linq.Enumerable.FirstOrDefault(ledger.Patents,filter.matchPredicate);
                    // Basic data is refreshed only for a patent already in the ledger, and never
                    // in fees-only mode.
                    bool basicNeeded=!options.FeesOnly&&patent!=null&&!scope.CompletedStages.Contains("basic")
                        &&(scope.ForceMetadata||patent.BasicInfoStatus=="failed"||OfficialQueryPolicy.NeedsBasic(patent,options));
                    // When patent is null the || stops before ledger.Settings is read, so a
                    // missing ledger is not dereferenced here.
                    bool needFee=!scope.CompletedStages.Contains("fee")&&(patent==null||scope.Force||OfficialQueryPolicy.NeedsFee(patent,DateTime.Today,ledger.Settings,options));
                    bool applied=false,partial=false,hasTitle=patent!=null&&!string.IsNullOrWhiteSpace(patent.Title);
                    bool needGrantDate=!options.FeesOnly&&OfficialQueryPolicy.NeedsGrantDate(patent,options);
                    // The decision code is picked in priority order: fees-only, query needed,
                    // stage already completed, record missing, then fresh data.
                    scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="policy_decision",Stage="basic",Outcome="info",DecisionCode=options.FeesOnly?"fee_only_mode":basicNeeded?"query_required":scope.CompletedStages.Contains("basic")?"completed_stage":patent==null?"record_missing":"fresh_basic",BasicVerifiedAtUtc=patent==null?null:patent.BasicInfoVerifiedAtUtc,CacheUsed=!basicNeeded&&!options.FeesOnly});
                    if(basicNeeded)
                    {
                        workflowPhase="basic_request";
                        BrowserAttempt job=await QueryBrowserWithAccountRouterCoreAsync(context,normalized,"basic",timeoutSeconds,options,cancellationToken).ConfigureAwait(false);
                        workflowPhase="basic_parse";
                        CnipaBasicInfoResult basic=CnipaBasicInfo.Parse(normalized,job.Raw,false,options.TraceApplicantChanges);
                        workflowPhase="basic_write";
                        // The write outcome is recorded before a failure is rethrown, so the
                        // diagnostic log shows the failed save even though the general catch
                        // handles it.
                        try{CnipaBasicInfo.Apply(store,basic,true);scope.Record(job.Event,basic.Success?"ok":"failed",basic.Success?"saved":"preserved");}
                        catch{scope.Record(job.Event,basic.Success?"ok":"failed","failed");throw;}
                        // A stage is marked saved only on success, so a retry with the same
                        // context will query basic data again after a failure.
                        if(basic.Success)scope.SavedStage("basic");
                        applied=basic.Success;partial=!basic.Success;
                        hasTitle=hasTitle||basic.Fields.ContainsKey("Title");
                        // Finding a grant date, or confirming one was checked, removes the only
                        // reason left for the search stage when a title is present.
                        if(basic.Fields.ContainsKey("GrantDate")||basic.GrantDateChecked)needGrantDate=false;
                        if(changed!=null)changed();
                        CnipaFeeQueryResult basicEnvelope=client.ParseBrowserEnvelope(normalized,job.Raw,cancellationToken);
                        basicEnvelope.RequestEvents=new List<OfficialQueryDiagnosticEvent>{job.Event};
                        // Stops when the transport state is uncertain or the response is a hard
                        // failure; otherwise the workflow moves on to the next stage.
                        if(scope.UnknownTransport||HardFailure(basicEnvelope)){basicEnvelope.AmbiguousRequest=scope.UnknownTransport;return basicEnvelope;}
                    }
                    else if(!options.FeesOnly)scope.Cache("basic");
                    scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="policy_decision",Stage="search",Outcome="info",DecisionCode=options.FeesOnly?"fee_only_mode":scope.CompletedStages.Contains("search")?"completed_stage":hasTitle&&!needGrantDate?"title_present":"query_required",CacheUsed=!options.FeesOnly&&((hasTitle&&!needGrantDate)||scope.CompletedStages.Contains("search"))});
                    // Search runs when the title is missing or the grant date is still needed,
                    // unless this context already completed search.
                    if(!options.FeesOnly&&((!hasTitle)||needGrantDate)&&!scope.CompletedStages.Contains("search"))
                    {
                        workflowPhase="search_request";
                        BrowserAttempt searchJob=await QueryBrowserWithAccountRouterCoreAsync(context,normalized,"search",timeoutSeconds,options,cancellationToken).ConfigureAwait(false);
                        workflowPhase="search_parse";
                        CnipaBasicInfoResult search=CnipaBasicInfo.Parse(normalized,searchJob.Raw,true,true);
                        workflowPhase="search_write";
                        try{CnipaBasicInfo.Apply(store,search,false);scope.Record(searchJob.Event,search.Success?"ok":"failed",search.Success?"saved":"preserved");}
                        catch{scope.Record(searchJob.Event,search.Success?"ok":"failed","failed");throw;}
                        if(search.Success)scope.SavedStage("search");
                        applied|=search.Success;partial|=!search.Success;
                        // A search failure marks the record's basic info as failed with its reason
                        // only when the record still has no title.
                        if(!search.Success)store.Update(new BasicInfoLookup{search=search,Filter=filter}.MarkBasicInfoFailed);
                        if(changed!=null)changed();
                        CnipaFeeQueryResult searchEnvelope=client.ParseBrowserEnvelope(normalized,searchJob.Raw,cancellationToken);
                        searchEnvelope.RequestEvents=new List<OfficialQueryDiagnosticEvent>{searchJob.Event};
                        if(scope.UnknownTransport||HardFailure(searchEnvelope)){searchEnvelope.AmbiguousRequest=scope.UnknownTransport;return searchEnvelope;}
                    }
                    else if(!options.FeesOnly)scope.Cache("search");
                    // Records whether either metadata stage failed, even when the fee stage later
                    // succeeds.
                    scope.AnyBasicFailure=partial;
                    scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="policy_decision",Stage="fee",Outcome="info",DecisionCode=needFee?"query_required":scope.CompletedStages.Contains("fee")?"completed_stage":"fresh_fee",LastVerifiedAtUtc=patent==null?null:patent.LastVerifiedAtUtc,CacheUsed=!needFee});
                    if(!needFee)
                    {
                        scope.Cache("fee");
                        // No fee request is made here. The result still reports whether earlier
                        // stages changed data or only partly succeeded.
                        return new CnipaFeeQueryResult{Success=true,CacheOnly=true,DataApplied=applied,PartialInformation=partial,ApplicationNumber=normalized,QueriedAtUtc=DateTime.UtcNow};
                    }
                    workflowPhase="fee_request";
                    BrowserAttempt feeJob=await QueryBrowserWithAccountRouterCoreAsync(context,normalized,"fee",timeoutSeconds,options,cancellationToken).ConfigureAwait(false);
                    workflowPhase="fee_parse";
                    CnipaFeeQueryResult parsed=client.ParseBrowserEnvelope(normalized,feeJob.Raw,cancellationToken);
                    if(store!=null)
                    {
                        // Reloads the ledger so the flags below see basic data written by the
                        // stages above.
                        PatentRecord local=System.Linq.Enumerable.FirstOrDefault(store.Load().Patents,filter.matchPredicate);
                        // Confirmed only if basic data was verified within BasicInfoRefreshDays.
                        // For example, data verified 3 days ago with a 7-day window counts; data
                        // verified 8 days ago does not.
                        parsed.ConfirmedTerminated=local!=null&&PatentBilling.IsTerminated(local)&&local.BasicInfoVerifiedAtUtc!=null&&local.BasicInfoVerifiedAtUtc.Value.AddDays(options.BasicInfoRefreshDays)>DateTime.UtcNow;
                        parsed.ConfirmedPreGrant=local!=null&&PatentBilling.PreGrantStatus(local).Length>0
                            &&local.BasicInfoVerifiedAtUtc!=null&&local.BasicInfoVerifiedAtUtc.Value.AddDays(options.BasicInfoRefreshDays)>DateTime.UtcNow;
                    }
                    parsed.AmbiguousRequest=scope.UnknownTransport;parsed.RequestEvents=new List<OfficialQueryDiagnosticEvent>{feeJob.Event};parsed.PartialInformation=partial;
                    return parsed;
                }
                catch(OfficialLoginStoppedException stop)
                {
                    // Becomes SessionInvalid when an authentication trigger was recorded, and
                    // LoginPageRequired otherwise.
                    return new CnipaFeeQueryResult
                    {
                        ApplicationNumber=normalized,
                        FailureKind=scope!=null&&scope.AuthTrigger.Length>0?CnipaQueryFailureKind.SessionInvalid:CnipaQueryFailureKind.LoginPageRequired,
                        LoginRecoveryState=stop.State,
                        AmbiguousRequest=scope!=null&&scope.UnknownTransport,
                        BrowserState=scope==null?"":scope.AuthTrigger,
                        Message=OfficialLoginStates.Label(stop.State)
                    };
                }
                catch(OfficialPauseBeforeRequestException)
                {
                    // A pause counts as deferred only when it is known whether a request went out.
                    // Otherwise the result is marked ambiguous instead.
                    return new CnipaFeeQueryResult{ApplicationNumber=normalized,DeferredForPause=scope==null||!scope.UnknownTransport,AmbiguousRequest=scope!=null&&scope.UnknownTransport};
                }
                catch(OfficialSchedulerWriteException ex)
                {
                    if(scope!=null)scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="exception",Stage="request",WorkflowPhase=workflowPhase,ExceptionType=ex.GetType().Name,Outcome="failure",FailureKind="scheduler_write_failed"});
                    // Becomes a local state error and keeps the transport-uncertainty flag for the
                    // caller.
                    return new CnipaFeeQueryResult{ApplicationNumber=normalized,FailureKind=CnipaQueryFailureKind.LocalStateError,AmbiguousRequest=scope!=null&&scope.UnknownTransport};
                }
                catch(OperationCanceledException){return client.ParseBrowserEnvelope(applicationNumber,null,new CancellationToken(true));}
                catch(Exception ex)
                {
                    // The base exception type is logged, so wrapped failures show their underlying
                    // cause.
                    if(scope!=null)scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="exception",Stage="request",WorkflowPhase=workflowPhase,ExceptionType=ex.GetBaseException().GetType().Name,Outcome="failure",TransportUncertain=scope.UnknownTransport});
                    CnipaFeeQueryResult failed=client.ParseBrowserEnvelope(applicationNumber,"[{\"state\":\"browser_unavailable\"}]",cancellationToken);
                    failed.AmbiguousRequest=scope!=null&&scope.UnknownTransport;return failed;
                }
            }
            /// <summary>
            /// Any HTTP status other than 200 counts as hard, as do the listed service codes,
            /// missing authentication and network errors. For example, no HTTP status with service
            /// code 429 is hard; HTTP 200 with service code 500 is not.
            /// </summary>
            static bool HardFailure(CnipaFeeQueryResult result)
            {
                return (result.HttpStatusCode.HasValue&&result.HttpStatusCode.Value!=200)||
                    result.ServiceCode==400||result.ServiceCode==401||result.ServiceCode==403||result.ServiceCode==412||
                    result.ServiceCode==429||result.FailureKind==CnipaQueryFailureKind.MissingAuthentication||
                    result.FailureKind==CnipaQueryFailureKind.NetworkError;
            }
            /// <summary>
            /// Allows at most one automatic reconnect per context, because LoginAttempted blocks
            /// further tries. It is refused during authentication-only rechecks, under uncertain
            /// transport, or when the browser environment is unknown.
            /// </summary>
            internal static bool CanReconnectTarget(string state,OfficialRequestContext scope,OfficialQuerySettings options)
            {
                return (options.AutoLoginRecovery||scope.ExplicitLoginRetry)
                    &&!scope.RecheckAuthenticationOnly
                    &&!scope.LoginAttempted
                    &&!scope.UnknownTransport
                    &&(scope.BrowserSession==null||scope.BrowserSession.EnvironmentKnown)
                    &&OfficialLoginStates.IsAutomaticTargetRecoveryFailure(state);
            }
            /// <summary>
            /// Ambiguous-tab states qualify only for an explicit account environment or a managed
            /// browser process. Unlike reconnecting, an authentication-only recheck is allowed
            /// here.
            /// </summary>
            internal static bool CanPrepareQueryPage(string state,OfficialRequestContext scope,OfficialQuerySettings options)
            {
                bool managed=OfficialAccountProfile.ExplicitEnvironment(scope.AccountEnvironment)||scope.ManagedBrowserProcess!=null;
                return (state=="no_target_tab"||state=="target_lookup_failed"||(managed&&(state=="ambiguous_target_tabs"||state=="ambiguous_login_tabs")))
                    &&!scope.UnknownTransport
                    &&(options.AutoLoginRecovery||scope.ExplicitLoginRetry||scope.RecheckAuthenticationOnly)
                    &&(scope.BrowserSession==null||scope.BrowserSession.EnvironmentKnown);
            }
        }
    }
}
