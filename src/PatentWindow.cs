/*
 * Builds the official-query part of the settings dialog, reads it back into validated settings,
 * and drives single and batch queries against the patent office site through the coordinator.
 * AddQuerySettingsFields registers fields under string keys, and TryReadQuerySettings reads those
 * same keys into a copy of the settings. Query starts pass through StartQueryAsync, which sets the
 * _startingQuery, _refreshing and _diagnosing flags that UpdateRefreshState reads. Progress
 * arrives either as pushed events through OnQueryProgressChanged or by polling in
 * UpdateQueryProgress; both end in ApplyQueryProgress, which reloads the ledger as the completed
 * count rises. Both exports write a temporary sibling file first and then move or replace it into
 * place.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PatentRuntime {
public static partial class ProgramCore {
    public sealed partial class PatentWindow : Window {
        /// <summary>
        /// The keys passed to AddCheck and AddText are the only link to TryReadQuerySettings, so
        /// renaming a key on one side makes the reader pick up a different field or fail to parse.
        /// </summary>
        private void AddQuerySettingsFields(FormDialog d,OfficialQuerySettings settings,SettingsLoadSnapshot loaded,bool firstAccountSetup=false){
            d.AddCategory("官网账号");
            AddAutomaticLoginSettings(d,settings,loaded,firstAccountSetup);
            d.BeginAdvanced("连接诊断与手动备用");
            d.AddInfo("每次查询都会从账号所选浏览器的已登录官网页面读取当前认证信息。Token与Cookie只在页面会话中使用；配置的默认登录凭据仅保存在当前Windows用户的凭据管理器。");
            var sessionState=d.AddPreview();sessionState.Text="官网连接尚未检查。";
            // The probe result is written only into the sessionState preview created just above;
            // nothing is saved to settings.
            d.AddAction("检查默认账号官网连接",async(a,b)=>await CheckOfficialSessionAsync(sessionState));
            d.AddAction("打开国知局官网",async(a,b)=>{try{
                // Unsaved edits to the login draft are captured first so the browser kind of the
                // selected profile is current. If no draft matches LoginProfileId, First throws
                // and the generic catch shows the manual-open message.
                if(d.CaptureLoginDraft!=null)d.CaptureLoginDraft();
                var profile=d.LoginDrafts.First(p=>p.Profile.Id==d.LoginProfileId).Profile.Copy();
                await Task.Run(()=>new OfficialManagedBrowser(_store.DataDirectory,profile.BrowserKind).OpenQueryPage(profile,false));
            }catch(OfficialLoginStoppedException error){d.ShowError(OfficialLoginStates.Label(error.State));}
            catch(System.IO.InvalidDataException error){d.ShowError(error.Message);}
            catch{d.ShowError("无法打开官网，请在账号所选浏览器中手动打开国知局查询页。");}});
            // This clears both manual fallback fields together, matching StartQueryAsync's rule
            // that they must be both empty or both filled.
            d.AddAction("清除本次手动备用凭据",(a,b)=>{_token.Clear();_userType.Clear();});
            d.EndAdvanced();
            d.AddCategory("智能核查");
            d.AddCheck("smart","智能使用近期核查结果",settings.SmartRefreshEnabled);
            d.AddCheck("traceApplicant","追溯著录变更，核对初始申请人",settings.TraceApplicantChanges);
            d.AddCheck("fetchGrant","补查缺失的授权日",settings.FetchGrantDate);
            d.AddInfo("授权日补查默认关闭：不为缺失授权日额外搜索，已有日期保留。开启后会对缺失日期增加一次官网搜索，并按资料周期复核；不影响年费查询。首次缺少专利名称时仍需搜索补齐名称。");
            d.AddInfo("默认只更新当前权利人；无著录变更时申请人等于当前权利人，有变更时保留已有初始申请人。开启后按变更链追溯初始申请人；首次可能补查资料，解析本身不额外请求官网。两种模式都核查年费与当前权利人，不影响费用规则。");
            d.AddText("nearRefresh","紧急范围内：隔几天核查",settings.NearRefreshDays.ToString(CultureInfo.InvariantCulture));
            d.AddText("mediumRefresh","关注范围内：隔几天核查",settings.MediumRefreshDays.ToString(CultureInfo.InvariantCulture));
            d.AddText("basicRefresh","基本资料复核周期（天）",settings.BasicInfoRefreshDays.ToString(CultureInfo.InvariantCulture));
            d.AddText("farRefresh","关注范围外：隔几天核查",settings.FarRefreshDays.ToString(CultureInfo.InvariantCulture));
            // When no ledger is loaded, default RiskSettings supply the urgent and watch days used
            // for the band labels.
            var risk=_ledger==null?new RiskSettings():_ledger.Settings;UpdateQueryBandLabels(d,risk.UrgentDays,risk.WatchDays);
            d.AddInfo("核查分段跟随“提醒规则”的紧急、关注天数；最高提醒包含在紧急范围内。各分段的核查间隔独立设置。");
            d.AddInfo("普通查看不会自动批量请求官网。单件强制核查会跳过智能缓存；任务仍按顺序执行。");
            d.AddInfo("智能核查下拉菜单提供“快速核查费用”：只更新费用，不补查名称、权利人、授权日或法律状态；只作用本次任务，暂停继续保留选择。资料不全时仍显示待核实，建议定期运行普通核查补齐资料。");
            d.AddCategory("高级设置");
            d.BeginAdvanced("请求间隔、超时与失败处理");
            d.AddText("unknownRefresh","期限未知：隔几天核查",settings.UnknownRefreshDays.ToString(CultureInfo.InvariantCulture));
            // The field shows the effective gap rather than the raw value; on save
            // TryReadQuerySettings writes RequestGapSeconds and sets RequestPacingVersion to 1.
            d.AddText("gap","每次HTTP请求最小间隔（秒，推荐2）",settings.EffectiveRequestGapSeconds.ToString(CultureInfo.InvariantCulture));
            d.AddInfo("间隔与自动切换账号独立，按此处数值执行；0 为不主动等待。旧版低间隔且开启账号切换的设置改按 2 秒起步。异常重试和官网要求的冷却另行保留。");
            d.AddText("batchSize","每批件数",settings.BatchSize.ToString(CultureInfo.InvariantCulture));
            d.AddText("batchPause","批次间额外等待（秒，0 为不额外等待）",settings.BatchPauseSeconds.ToString(CultureInfo.InvariantCulture));
            // The displayed timeout is capped at 20, so a stored 30 appears as 20 and is saved
            // back as 20.
            d.AddText("timeout","单次接口超时（秒）",Math.Min(20,settings.RequestTimeoutSeconds).ToString(CultureInfo.InvariantCulture));
            d.AddCheck("continueTransient","网络及临时故障后继续下一件",settings.ContinueOnTransientFailure);
            d.AddText("serverRetry","每个接口的临时错误补试次数（0 或 1）",settings.MaxServerRetries.ToString(CultureInfo.InvariantCulture));
            d.AddInfo("开启补试时，基本资料、搜索、费用各有一次补试机会；整轮结束后，临时失败项距上次失败至少30秒再自动补查一轮，只补未完成阶段。更长的官网等待照常保留；设为0时关闭这两类自动补试。");
            d.AddText("failurePause","临时失败后多久再纳入智能核查（分钟）",settings.TransientFailurePauseMinutes.ToString(CultureInfo.InvariantCulture));
            d.AddInfo("自动查询单次接口最多等待20秒，浏览器回传最多30秒。明确超时后先查下一条，开启自动补查时在本轮末尾再查一次；回传结果不明的条目保留待核实。各账号查询可并行，登录轮流进行。官网要求等待时遵守 Retry-After；HTTP 412 停批待核对。");
            d.EndAdvanced();
            d.AddSection("诊断");
            var diagnosticSummary=d.AddPreview();diagnosticSummary.Text="正在读取最近诊断…";
            // Loading runs after the dialog is shown so awaiting the diagnostic events does not
            // delay it opening. The IsVisible checks skip the update if the dialog closed while
            // waiting.
            d.AfterShown(async()=>{
                try{var events=await d.DiagnosticEvents;if(!d.IsVisible)return;diagnosticSummary.Text=RecentDiagnosticSummary(events);}
                catch{if(d.IsVisible)diagnosticSummary.Text="最近诊断暂时无法读取，其他设置可正常使用。";}});
            d.AddInfo("诊断日志、失败记录与手动请求对照均可在独立查询任务中心中查看。");
            d.AddAction("打开日志目录",(a,b)=>d.ShowError(OpenLogLocation(false)));
            // ExportQueryDiagnostics returns null on success or cancel and otherwise a message,
            // which is handed to ShowError.
            d.AddAction("导出脱敏日志",(a,b)=>d.ShowError(ExportQueryDiagnostics(d)));
        }

        /// <summary>
        /// Returns null on success or an error message otherwise. The candidate always starts as a
        /// copy of original, and it stays partly filled when an early check returns.
        /// </summary>
        private static string TryReadQuerySettings(FormDialog form,OfficialQuerySettings original,out OfficialQuerySettings candidate){
            candidate=original.Copy();
            candidate.AutoLoginRecovery=form.BoolValue("autoRecovery");
            candidate.AutoAccountFailover=form.BoolValue("accountFailover");
            candidate.ParallelAccounts=form.Value("accountQueryMode")=="多账号并行";
            candidate.ParallelSelectionExplicit=true;
            candidate.ParallelAccountIds=form.ParallelLoginAccountIds.ToList();
            // Stored at least 2 whatever the selection; for example, one ticked account still
            // records 2.
            candidate.ParallelAccountCount=Math.Max(2,candidate.ParallelAccountIds.Count);
            // This range is enforced only in parallel mode. Ticking 6 accounts returns the message
            // before any later field is read.
            if(candidate.ParallelAccounts&&(candidate.ParallelAccountIds.Count<2||candidate.ParallelAccountIds.Count>5))return "请勾选2至5个账号参与并行。";
            if(form.CaptureLoginDraft!=null)form.CaptureLoginDraft();
            // The draft is captured before DefaultLoginProfileId is read; a null id falls back to
            // "legacy".
            candidate.DefaultAccountId=form.DefaultLoginProfileId??"legacy";
            candidate.UseInstalledLoginAction=false;
            candidate.SmartRefreshEnabled=form.BoolValue("smart");
            candidate.TraceApplicantChanges=form.BoolValue("traceApplicant");
            candidate.FetchGrantDate=form.BoolValue("fetchGrant");
            candidate.ContinueOnTransientFailure=form.BoolValue("continueTransient");
            // Unlike the loop below, this field is parsed untrimmed and with the current culture.
            int basic;if(!int.TryParse(form.Value("basicRefresh"),out basic))return "基本资料周期须为整数。";candidate.BasicInfoRefreshDays=basic;
            var intFields=new[]{"nearRefresh","mediumRefresh","farRefresh","unknownRefresh","gap","batchSize","batchPause","timeout","serverRetry","failurePause"};var values=new int[intFields.Length];
            // The values slots follow the order of intFields: index 4 is gap, 7 is timeout and 9
            // is failurePause. The first non-integer returns the shared message.
            for(int i=0;i<intFields.Length;i++)if(!int.TryParse(form.Value(intFields[i]).Trim(),NumberStyles.Integer,CultureInfo.InvariantCulture,out values[i]))return "请将查询频率、等待及批次填写为整数。";
            candidate.NearRefreshDays=values[0];candidate.MediumRefreshDays=values[1];candidate.FarRefreshDays=values[2];
            // The urgent and watch fields are optional here. Unparsable text leaves the existing
            // NearDueDays and MediumDueDays unchanged.
            int urgentDays,watchDays;if(int.TryParse(form.Value("urgent"),out urgentDays))candidate.NearDueDays=urgentDays;if(int.TryParse(form.Value("watch"),out watchDays))candidate.MediumDueDays=watchDays;
            candidate.UnknownRefreshDays=values[3];candidate.RequestGapSeconds=values[4];candidate.RequestPacingVersion=1;candidate.BatchSize=values[5];candidate.BatchPauseSeconds=values[6];candidate.RequestTimeoutSeconds=values[7];candidate.MaxServerRetries=values[8];candidate.TransientFailurePauseMinutes=values[9];
            // Range checks live in Validate. Any exception it throws becomes one generic
            // out-of-range message.
            try{candidate.Validate();return null;}catch{return "查询设置超出允许范围，请核对进阶参数。";}
        }

        /// <summary>
        /// Runs the probe action and takes the state token from its "probe" payload. If the payload
        /// has no JSON state field, the whole raw string is compared instead. For example,
        /// {"state":"no_cpquery_tab"} yields the tab-not-found message.
        /// </summary>
        private async Task CheckOfficialSessionAsync(TextBlock status) {
            if (_context == null) { status.Text = "无法读取浏览器会话。"; return; }
            status.Text = "正在检查默认账号所选浏览器的官网会话…";
            try {
                var probe=await ActionEntry.RunSpCompatAsync(_context,"探测官网会话",ActionEntry.DiagnosticBrowserInputs(_store.DataDirectory));
                // A missing key or null payload yields an empty string, which falls through to the
                // last, unconfirmed-session message.
                object payload;var raw=probe!=null&&probe.TryGetValue("probe",out payload)&&payload!=null?Convert.ToString(payload,CultureInfo.InvariantCulture):"";
                var state=Regex.Match(raw,@"""state""\s*:\s*""([a-z_]+)""");
                var value=state.Success?state.Groups[1].Value:raw;
                status.Text=value=="token_cookie_present"?"已找到官网标签与认证 Cookie；正式查询会重新读取页面认证。":
                    value=="token_cookie_missing"?"已找到官网标签，但未见认证 Cookie；可在所选浏览器官网确认登录。":
                    value=="no_cpquery_tab"?"未找到国知局标签页，请先在默认账号所选浏览器中打开官网。":
                    value=="ambiguous_cpquery_tabs"?"发现多个官网标签页，请保留当前要查询的详情页后重试。":
                    "无法确认会话，请检查 浏览器扩展与官网登录状态。";
            } catch { status.Text="会话检查未完成；请在所选浏览器官网确认登录状态。"; }
        }

        /// <summary>
        /// Picks the last success and the last failure in list order. An empty list gives the
        /// no-record text for both, and an HTTP code is appended only when it is positive.
        /// </summary>
        private static string RecentDiagnosticSummary(IList<OfficialQueryDiagnosticEvent> events) {
            var success=events.LastOrDefault(e=>e.Outcome=="success");
            var failure=events.LastOrDefault(e=>e.Outcome=="failure");
            return "最近成功："+(success==null?"暂无":success.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))+
                "；最近失败："+(failure==null?"暂无":failure.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")+(failure.HttpStatus>0?" · HTTP "+failure.HttpStatus:""))+"。";
        }

        private void ShowQueryDiagnostics(Window owner=null) {
            // Opens the task center, focusing the latest job when any progress has been seen.
            ShowQueryTasks(2,_latestProgress==null?null:_latestProgress.JobId,null);
        }

        /// <summary>
        /// Returns null when saved or cancelled, and a message on failure.
        /// </summary>
        private string ExportQueryDiagnostics(Window owner) {
            var dialog=new SaveFileDialog{Filter="脱敏文本 (*.txt)|*.txt",FileName="官网查询诊断_"+DateTime.Today.ToString("yyyyMMdd")+".txt",OverwritePrompt=true};
            if(dialog.ShowDialog(owner)!=true)return null;
            // The random suffix keeps the temp file apart from the target, so a failed write never
            // truncates an existing file. The finally block removes any leftover temp file.
            string target=dialog.FileName,temp=target+".tmp-"+Guid.NewGuid().ToString("N");
            try{
                System.IO.File.WriteAllText(temp,_diagnostics.ExportText(),new UTF8Encoding(false));
                // Replace handles an existing target; Move handles a new one, because Replace
                // needs the destination to exist.
                if(System.IO.File.Exists(target))System.IO.File.Replace(temp,target,null);else System.IO.File.Move(temp,target);
                return null;
            }catch{return "脱敏日志导出失败，请选择可写入的位置。";}
            finally{if(System.IO.File.Exists(temp))try{System.IO.File.Delete(temp);}catch{}}
        }

        /// <summary>
        /// Copies the on-disk ledger file as it currently stands. It returns a message when there
        /// is nothing to export, null on success or cancel, and the error text on failure.
        /// </summary>
        private string ExportBackup(Window owner) {
            var source=System.IO.Path.Combine(_store.DataDirectory,"patents.xml");
            if(!System.IO.File.Exists(source))return "当前还没有可导出的台账文件。";
            var dialog=new SaveFileDialog{Filter="台账备份 (*.xml)|*.xml",FileName="专利台账备份_"+DateTime.Today.ToString("yyyyMMdd")+".xml",OverwritePrompt=true};
            if(dialog.ShowDialog(owner)!=true)return null;
            string target=dialog.FileName;
            // Both paths are normalised and compared case-insensitively, so choosing the live
            // ledger file itself is refused.
            if(string.Equals(System.IO.Path.GetFullPath(source),System.IO.Path.GetFullPath(target),StringComparison.OrdinalIgnoreCase))return "请选择不同于当前台账的位置保存备份。";
            string temp=target+".tmp-"+Guid.NewGuid().ToString("N");
            try{
                // overwrite is false; the GUID-suffixed name should not already exist.
                System.IO.File.Copy(source,temp,false);
                if(System.IO.File.Exists(target))System.IO.File.Replace(temp,target,null);else System.IO.File.Move(temp,target);
                return null;
            }catch(Exception error){return "备份导出失败："+error.Message;}
            finally{if(System.IO.File.Exists(temp))try{System.IO.File.Delete(temp);}catch{}}
        }

        /// <summary>
        /// Waits up to the action's limit for one manual fee request and records only its redacted
        /// shape. It is refused while a job is running, pausing or cancelling, and returns silently
        /// if the window is closed or busy.
        /// </summary>
        private async Task ObserveManualRequestAsync() {
            if(_latestProgress!=null&&(new[]{"running","pausing","cancelling"}).Contains(_latestProgress.Status)){
                SetStatus("请先暂停自动核查，待当前请求结束后再观察官网手动请求。",true);return;}
            if(_closed||_diagnosing||_refreshing)return;
            // Each call bumps _diagnosticVersion. A result returning after a newer observation has
            // started or the window has closed is dropped rather than shown.
            _diagnosing=true;int version=++_diagnosticVersion;UpdateRefreshState();
            _sessionHint.Text="请在 90 秒内切到默认账号所选浏览器中已登录的官网详情页，手动重新查询一次费用。动作只记录脱敏请求形状。";
            _queryResult.Text="正在等待官网手动费用请求…";_queryResult.Visibility=Visibility.Visible;
            try{
                // The pending task is kept in _manualObservation while it runs and cleared in
                // finally.
                _manualObservation=ActionEntry.RunSpCompatAsync(_context,"观察官网手动费用请求",ActionEntry.DiagnosticBrowserInputs(_store.DataDirectory));
                var result=await _manualObservation;
                if(_closed||version!=_diagnosticVersion)return;
                // A missing or null "response" value passes null to Parse.
                object payload;var trace=CnipaManualTrace.Parse(result!=null&&result.TryGetValue("response",out payload)&&payload!=null?Convert.ToString(payload,CultureInfo.InvariantCulture):null);
                _sessionDiagnostic=trace.StatusText;_queryResult.Text=trace.ToDisplayText();
                // Only captured traces are logged. Each gets a fresh request id and is tied to the
                // current focus job and patent key.
                if(trace.Captured)_diagnostics.TryRecord(new OfficialQueryDiagnosticEvent{Stage="manual",JobId=_diagnosticFocusJob,PatentKey=_diagnosticFocusKey,RequestId=Guid.NewGuid().ToString("N"),HttpStatus=trace.HttpStatus,ServiceCode=trace.ServiceCode,ResponseType=trace.ResponseType,AuthenticationPresent=trace.AuthorizationPresent,TokenMatchesPage=trace.TokenMatchesStorage,UserTypeMatchesPage=trace.UserTypeMatchesStorage,DynamicParameterPresent=trace.DynamicParameterPresent,DynamicHeaderPresent=trace.DynamicHeaderPresent,Outcome="info",Action="manual_review"});
            }catch{if(!_closed&&version==_diagnosticVersion){_sessionDiagnostic="官网请求观察未完成；请确认已打开详情页且 Quicker 浏览器扩展可用。";_queryResult.Text=_sessionDiagnostic;}}
            finally{_manualObservation=null;_diagnosing=false;if(!_closed)UpdateRefreshState();}
        }

        private async Task RefreshOfficialAsync(bool forceRefresh){
            if(_coordinator==null)return;var selected=SelectedRecord();
            if(selected==null){_sessionHint.Text="请先选择一件专利。";return;}
            // Unless forced, a result saved today is shown from the ledger without contacting the
            // site.
            if(!forceRefresh&&HasTodayOfficialResult(selected)){_sessionDiagnostic="显示今天保存的官网核实结果。";_queryResult.Text=FormatSavedOfficialSummary(selected);_queryResult.Visibility=Visibility.Visible;UpdateRefreshState();return;}
            await StartQueryAsync(OfficialQueryMode.All,new[]{selected.ApplicationNumber},forceRefresh);
        }

        /// <summary>
        /// The guards run in order: missing coordinator, a start already in progress, an active
        /// manual observation, then mismatched manual credentials.
        /// </summary>
        private async Task StartQueryAsync(OfficialQueryMode mode,IEnumerable<string> numbers,bool force,bool retryFailures=false,bool? feesOnly=null){
            if(_coordinator==null)return;
            if(_startingQuery)return;
            if(_diagnosing){ShowQueryTasks(0,_latestProgress==null?null:_latestProgress.JobId,null);SetStatus("正在观察官网手动请求，请先完成观察。",false);return;}
            // Compares the two emptiness flags. A filled token with a blank userType, or the
            // reverse, is rejected.
            if(_token.Password.Trim().Length==0 != (_userType.Password.Trim().Length==0)){
                _sessionHint.Text="手动凭据需同时填写令牌和 userType；清空两项可使用自动会话。";return;}
            // A null numbers value is passed on as null, while an explicit list is de-duplicated.
            // An explicit list that ends up empty refuses to start.
            string[] snapshot=numbers==null?null:numbers.Distinct().ToArray();
            if(snapshot!=null&&snapshot.Length==0){
                SetStatus("请先选中要核查的专利；当前范围为空，未启动查询。",false);return;}
            // Kept so a single-patent run can show its saved summary when it finishes.
            string singleNumber=snapshot!=null&&snapshot.Length==1?snapshot[0]:null;
            _startingQuery=true;UpdateRefreshState();
            // _startingQuery blocks re-entry while CanStartNewQueryAsync is awaited. It is reset
            // in finally even on refusal or an exception, and a window closed meanwhile stops
            // here.
            try{if(!await CanStartNewQueryAsync())return;}finally{_startingQuery=false;if(!_closed)UpdateRefreshState();}if(_closed)return;
            _refreshing=true;_sessionDiagnostic="";_queryResult.Clear();_queryResult.Visibility=Visibility.Collapsed;UpdateRefreshState();
            try{
                var progress=await _coordinator.StartAsync(mode,snapshot,force,retryFailures,feesOnly);
                if(_closed)return;
                await LoadLocalAsync();
                if(_closed)return;
                UpdateQueryProgress();
                // The status text follows a fixed priority: blocked, paused, cancelled, then any
                // failed or unknown items, then successes. Otherwise nothing needed the site.
                if(progress.Status=="blocked")_sessionDiagnostic=QueryBlockedText(progress.BlockReason);
                else if(progress.Status=="paused")_sessionDiagnostic="查询任务已暂停；已完成的记录已保存，可继续剩余项目。";
                else if(progress.Status=="cancelled")_sessionDiagnostic="查询任务已取消；已完成的记录已保存。";
                else if(progress.Failed>0||progress.Unknown>0)_sessionDiagnostic="部分官网核验未完成；已有缴费记录保留。请到任务详情 → 失败记录，重查可恢复项或勾选重查。";
                else if(progress.Succeeded>0)_sessionDiagnostic=progress.FeesOnly?"官网费用已核对并保存；本次快速核查未更新基本资料及法律状态。":"官网费用记录已核对并逐件保存。";
                else _sessionDiagnostic="没有需要重新请求官网的专利；已使用本地记录。";
                // The summary appears only if the saved record has a verification time.
                if(singleNumber!=null){var saved=Find(_ledger,singleNumber);if(saved!=null&&saved.LastVerifiedAtUtc.HasValue){_queryResult.Text=FormatSavedOfficialSummary(saved);_queryResult.Visibility=Visibility.Visible;}}
                SetStatus("",false);
            }catch(Exception error){if(_closed)return;_sessionDiagnostic="查询任务未能启动或继续；本地台账未被清除。";SetStatus(KnownQueryError(error),true);}
            finally{_refreshing=false;if(!_closed){UpdateQueryProgress();UpdateRefreshState();}}
        }

        private static string KnownQueryError(Exception error) {
            string text=error==null?"":error.Message??"";
            // These coordinator messages are shown verbatim, matched by substring, so changing
            // their wording elsewhere sends them to the generic text.
            if (text.Contains("已有未完成的官网查询任务") || text.Contains("另一窗口正在执行官网查询任务") || text.Contains("当前没有符合条件的专利") || text.Contains("官网要求的等待时间尚未结束")) return text;
            return "查询任务状态或本地文件读取失败，请刷新台账后重试。";
        }

        private static string QueryBlockedText(string reason) {
            if (reason=="scheduler_write_failed") return "本地请求间隔记录暂时无法写入，已暂停查询。请稍后重试；这不是官网登录过期或网络错误。";
            // Login-state reasons are checked after the scheduler case, and an empty reason is
            // excluded.
            if (OfficialLoginStates.Values.Contains(reason)&&!String.IsNullOrEmpty(reason)) return OfficialLoginStates.Label(reason);
            if(reason=="http_412"||reason=="service_412") return "官网未接受本次自动查询，已停止连续请求。已有数据保留；请对照官网手动查询并查看脱敏诊断。";
            if(reason=="auth_expired"||reason=="auth_required") return "查询接口未接受当前认证，请重新完成查询系统授权后继续任务。";
            if(reason=="rate_limited") return "官网要求降低请求频率；任务已暂停，请按页面提示等待后继续。";
            if(reason=="permission_denied") return "官网拒绝本次查询；请在官网确认访问权限后继续。";
            if(reason=="schema_changed") return "官网费用数据格式未能完整核对，已停止批量请求；原记录保留。";
            return "官网查询已停止；原记录保留，请查看脱敏诊断。";
        }

        private void OnQueryProgressChanged(OfficialQueryProgress progress) {
            if(_closed)return;
            // Calls from other threads are posted to the UI thread, re-entering this method, which
            // checks _closed again there.
            if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(new Action<OfficialQueryProgress>(OnQueryProgressChanged),progress);return;}
            ApplyQueryProgress(progress);
        }

        /// <summary>
        /// The _readingProgress flag stops overlapping reads. Errors are caught inside because this
        /// is async void.
        /// </summary>
        private async void UpdateQueryProgress() {
            if (_coordinator == null || _closed || _readingProgress) return;
            _readingProgress = true;
            try {
                var progress = await Task.Run(()=>_coordinator.GetProgress());
                if (_closed) return;
                ApplyQueryProgress(progress);
            } catch { if (!_closed) _queueStatus.Text="查询任务状态暂时无法读取；台账仍可使用。"; }
            finally { _readingProgress=false; }
        }

        private void ApplyQueryProgress(OfficialQueryProgress progress) {
            _latestProgress=progress;
            // A new job id resets the watermark to -1, so the new job's first progress report is
            // always compared afresh.
            if(_lastQueueJobId!=progress.JobId){_lastQueueJobId=progress.JobId;_lastQueueCompleted=-1;}
            RenderQueryProgress(progress);
            // A reload starts only when the completed count rises above zero, and it is not
            // awaited.
            if(_ledger!=null&&progress.Completed>_lastQueueCompleted){_lastQueueCompleted=progress.Completed;if(progress.Completed>0)LoadLocalAsync();}
            UpdateRefreshState();
        }

        private void RenderQueryProgress(OfficialQueryProgress progress) {
            RenderCompactQueryProgress(progress);
        }

        /// <summary>
        /// Counts ledger patents whose policy status is pending and, among them, the high-risk
        /// ones. Both counts are set to -1 if any step throws.
        /// </summary>
        private void UpdatePendingQueryCounts() {
            _pendingQueryCount=0;_highRiskPendingCount=0;
            if(_coordinator==null||_ledger==null){return;}
            try{
                var settings=_coordinator.LoadSettings();
                foreach(var record in _ledger.Patents){if(record==null)continue;var item=OfficialQueryPolicy.MakeItem(record,DateTime.Today,_ledger.Settings,settings,false,false);if(item.Status!="pending")continue;_pendingQueryCount++;if(OfficialQueryPolicy.IsHighRisk(item,settings))_highRiskPendingCount++;}
            }catch{_pendingQueryCount=-1;_highRiskPendingCount=-1;}
            UpdateSmartQueryButton();
        }

        private async Task PauseQueryAsync() {
            if (_coordinator == null) return;
            // The coordinator's Pause runs off the UI thread. Progress is re-read whether or not
            // it succeeded.
            try { await Task.Run(()=>_coordinator.Pause()); } catch { SetStatus("暂停任务失败，请刷新台账后重试。",true); }
            if(!_closed)UpdateQueryProgress();
        }

        private string QueryResumeLabel(OfficialQueryProgress progress) {
            var job=_coordinator==null?null:_coordinator.LatestJob;
            // Auto-login recovery is read from the job's settings snapshot, so the label follows
            // the settings the job started with rather than the current ones.
            return OfficialLoginStates.ResumeLabel(progress.Status,progress.BlockReason,job!=null&&job.SettingsSnapshot.AutoLoginRecovery);
        }
    }
}
}
