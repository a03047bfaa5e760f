/*
 * Moved out of the build unchanged from ProgramCore.core.cs (ActionEntry.QueryBrowserAsync).
 * Its "360" branch names some thirty types and members that exist nowhere (OfficialRunWindow,
 * BrowserAppLaunchInfo, ManagedBrowserProcess.StartAndAttachAsync, OfficialCookieDatabase, ...) for
 * a browser that NormalizeBrowser refuses; its general path sends a URL through RunBrowserJobAsync,
 * OfficialCredential and a dedicated-database identity check that exist nowhere either, and it is a
 * second copy of QueryBrowserWithAccountRouterCoreAsync (same parameters; only the router path sets
 * BrowserAttempt.Event, which every caller reads). Its callers now call the router path.
 */
namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class ActionEntry
        {
            /// <summary>
            /// A 360 browser with no profile path is first tried through a directly managed
            /// process; otherwise the general browser job runs. Either way the stage is claimed on
            /// the scope before anything else.
            /// </summary>
            async static Task<BrowserAttempt> QueryBrowserAsync(IStepContext context,string normalized,string kind,int timeoutSeconds,OfficialQuerySettings options,CancellationToken cancel)
            {
                var scope=options.RequestContext;scope.Claim(kind);
                // Builds the same query string as the general path below, but takes its code from
                // PathForCode. Only "&" is escaped in job, patent and account, while key is fully
                // URI-escaped.
                Func<int,string> headerUrl=delegate(int code)
                {
                    return normalized+"?code="+code.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        +"&job="+scope.JobId.Replace("&","%26")+"&key="+Uri.EscapeDataString(scope.Key)
                        +"&patent="+(normalized+"|"+kind.ToUpperInvariant()).Replace("&","%26")
                        +"&account="+scope.AccountId.Replace("&","%26")
                        +"&alive="+scope.AuthenticationRecheckHappened.ToString().ToLowerInvariant()
                        +"&queried="+scope.QueriedOnline.ToString().ToLowerInvariant();
                };
                OfficialRunWindow immediateWindow=null;
                if(options.BrowserKind=="360"&&string.IsNullOrWhiteSpace(options.BrowserProfilePath))
                    try
                    {
                        immediateWindow=new OfficialRunWindow(System.Security.Principal.WindowsIdentity.GetCurrent().User.Value,scope.EnvironmentId);
                        // Allows two attempts. The second runs only when the first fails with
                        // "load_status_unknown" on a process this call did not start.
                        for(int earlyAccountStart=0;earlyAccountStart<2;earlyAccountStart+=1)
                        {
                            ProgramCore.BrowserAppLaunchInfo immediateLaunch=scope.PrepareLaunchForRequest;
                            bool immediateStarted=false;
                            try
                            {
                                ProgramCore.ManagedBrowserProcess immediate=scope.ManagedBrowserProcess;
                                // A recorded process that fails the match is dropped. If an
                                // account environment is set, the loop then exits to the general
                                // path.
                                if(immediate!=null&&!immediate.Matches(scope.ManagedBrowserProcess,scope.ManagedUserDataDirectory,options.BrowserExecutablePath))
                                    immediate=null;
                                if(immediate==null&&scope.AccountEnvironment.Trim().Length>0)
                                    break;
                                if(immediate==null)
                                {scope.PreparedLaunchUntrustedSourcePid.NewPidForImmediateIdentityCheck=-1;
                                    var immediateStart=await ProgramCore.ManagedBrowserProcess.StartAndAttachAsync(scope.EnvironmentId,"360",options.BrowserExecutablePath,scope.ActionDirectory,timeoutSeconds,scope.CallerIsBackgroundElevated,cancel,immediateWindow,immediateLaunch,scope.PreparedLaunchUntrustedSourcePid).ConfigureAwait(false);
                                    immediateStarted=true;
                                    immediate=immediateStart.Process;
                                }
                                else if(!immediate.MatchesLaunch(immediateLaunch))
                                    throw new OfficialSchedulerWriteException();
                                // A process started here is disposed if cancellation arrives
                                // before the request, and the run becomes a pause.
                                if(cancel.IsCancellationRequested)
                                {
                                    if(immediateStarted)immediate.Dispose();
                                    throw new OfficialPauseBeforeRequestException();
                                }
                                bool cancellationScopeDisposed=false;
                                // The flag is set once the page source has returned, so a late
                                // cancellation no longer calls Cancel on the process.
                                using(var request=cancel.Register(delegate{if(!cancellationScopeDisposed)immediate.Cancel();}))
                                {
                                    scope.AttachManagedBrowser(immediate);
                                    OfficialQueryState immediateState=new ProgramCore.OfficialQueryStateStore(scope.ActionDirectory).Load();
                                    // Falls back to a normalised profile built from settings when
                                    // the scope's account id is not listed.
                                    OfficialAccountProfile immediateAccount=OfficialAccountProfile.List(immediateState).FirstOrDefault(p=>p.Id==scope.AccountId)??OfficialAccountProfile.Normalize(null,immediateState.Settings);
                                    string immediateLocation=OfficialAccountProfile.BrowserLocation(immediateAccount);
                                    string immediateCookiePath=System.IO.Path.Combine(immediateLocation,"Default","Network","Cookies");
                                    var immediateCookieIdentity=new FileInfo(immediateCookiePath).Exists?ProgramCore.OfficialCookieDatabase.Identity(immediateCookiePath):null;
                                    // The request goes ahead only if the cookie file's size,
                                    // timestamp and hash match the process's recorded values, and
                                    // a process with the same pid and start time still exists.
                                    // Checking the start time keeps a reused pid from passing.
                                    if(immediateCookieIdentity==null||immediate.CookieLength!=immediateCookieIdentity.Size||immediate.CookieTicks!=immediateCookieIdentity.Utc.Ticks||!string.Equals(immediate.CookieHash,immediateCookieIdentity.Hash,StringComparison.Ordinal)
                                        ||!System.Diagnostics.Process.GetProcesses().Any(handle=>handle.Id==immediate.Pid&&OfficialAccountProfile.ProcessStarted(handle)==immediate.Started))
                                        throw new ProgramCore.OfficialPauseBeforeRequestException();
                                    string source=await immediate.GetPageSourceAsync(headerUrl(OfficialRequestContext.PathForCode(kind,1)),timeoutSeconds,cancel).ConfigureAwait(false);
                                    cancellationScopeDisposed=true;
                                    scope.ScheduledSourceHasBrowserHeaders=false;
                                    return new BrowserAttempt{RequestedStage=kind,Raw=source,Event=scope.Diagnose("response_received","888","","",600)};
                                }
                            }
                            catch(InvalidOperationException ex)
                            {
                                // Once this call has started a process, any
                                // InvalidOperationException becomes a pause instead of a retry.
                                if(immediateStarted)throw new OfficialPauseBeforeRequestException();
                                if(!string.Equals(ex.Message,"load_status_unknown",StringComparison.Ordinal))throw;
                                if(earlyAccountStart==0)continue;
                                throw new OfficialPauseBeforeRequestException();
                            }
                        }
                    }
                    finally{immediateWindow.Dispose();}
                // The general browser path starts here, and a cancelled token turns into a pause
                // before any request.
                if(cancel.IsCancellationRequested)
                    throw new OfficialPauseBeforeRequestException();
                ProgramCore.OfficialQueryState pageState=new ProgramCore.OfficialQueryStateStore(scope.ActionDirectory).Load();
                string manualLocation=OfficialAccountProfile.BrowserLocation(OfficialAccountProfile.Normalize(null,pageState.Settings));
                // Throws the scheduler write exception unless cancellation was requested or the
                // identity check returns true.
                if(!(cancel.IsCancellationRequested||ProgramCore.OfficialLoginStates.CodeHasOpaqueDedicatedDatabaseIdentityBefore(ProgramCore.OfficialCredential.Resolve(options.BrowserKind,manualLocation,options.BrowserProfilePath,"Default","")
                    .Resolve(scope.DedicatedCheckoutRevision,cancel),scope)))
                    throw new OfficialSchedulerWriteException();
                // Stage codes: basic is 1, search is 2 and every other kind is 3.
                string url=normalized+"?code="+(kind=="basic"?1:kind=="search"?2:3)
                    +"&job="+scope.JobId.Replace("&","%26")+"&key="+Uri.EscapeDataString(scope.Key)
                    +"&patent="+(normalized+"|"+kind.ToUpperInvariant()).Replace("&","%26")
                    +"&account="+scope.AccountId.Replace("&","%26")
                    +"&alive="+scope.AuthenticationRecheckHappened.ToString().ToLowerInvariant()
                    +"&queried="+scope.QueriedOnline.ToString().ToLowerInvariant();
                return new BrowserAttempt{RequestedStage=kind,Raw=await ActionEntry.RunBrowserJobAsync(context,url,timeoutSeconds,options,cancel).ConfigureAwait(false)};
            }
        }
    }
}
