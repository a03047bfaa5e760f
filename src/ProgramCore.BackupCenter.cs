/*
 * Builds and shows the modeless backup and restore window. Its four categories cover manual export
 * and restore, old data folders and rollback, the fixed backup password, and the automatic backup
 * schedule. Every button passes its work to the run helper. run refuses to start while _backupBusy
 * is set and otherwise routes the task through RunBackupOperationAsync with the shared status
 * preview. Every restore path (local file, cloud download or old folder) ends in the stage helper,
 * which plans, asks for confirmation, waits for any automatic backup and then commits. One shared
 * CancellationTokenSource is cancelled when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// initialOld and initialCloud pre-fill the old-folder and cloud lists, and null gives
            /// empty lists; initialMessage seeds the status line.
            /// </summary>
            void ShowBackupCenter(List<string> initialOld=null,PatentCloudIndex initialCloud=null,string initialMessage="")
            {
                // Only one backup window exists at a time, so a second call just brings the open
                // one forward.
                if(_backupWindow!=null){_backupWindow.Activate();return;}
                // These guards run before any state changes, so a running backup, an open settings
                // window or any visible owned window each block opening with their own status
                // message.
                if(_backupBusy){SetStatus("上一项备份操作尚未结束，请稍候。",true);return;}
                if(_settingsWindow!=null){SetStatus("请先保存或关闭设置窗口，再打开备份与恢复。",true);return;}
                if(OwnedWindows.Cast<Window>().Any(w=>w.IsVisible)){SetStatus("请先关闭本动作的其他编辑窗口，再打开备份与恢复。",true);return;}

                // _backupWindow is set at once so re-entrant calls hit the first guard; the Closed
                // handler resets it to null.
                var d=NewDialog("备份与恢复");_backupWindow=d;
                d.EnableCategories();d.SetActionOnly();d.SetCancelText("关闭");
                // The main window stays disabled while this window is open, and its layout timer
                // is stopped; the Closed handler re-enables the main window or closes it.
                IsEnabled=false;_layoutTimer.Stop();Interlocked.Increment(ref _viewSaveVersion);
                // One token source serves every operation in this window; Closed cancels it, so
                // pending lists, downloads and restores stop before touching the UI.
                var cancel=new CancellationTokenSource();
                // old and cloud are reassigned by the refresh buttons, and the later lambdas read
                // the latest lists through these captured variables.
                var old=initialOld??new List<string>();
                var cloud=initialCloud??new PatentCloudIndex();
                d.AddCategory("备份与恢复");
                d.AddInfo("包含已保存的配置、监控申请号、完整台账和登录密码。票据文件、浏览器 Cookie 和登录会话不打包。可使用固定密码、临时密码或不加密备份。");
                var mode=d.AddChoice("backupMode","创建备份方式",new[]{"使用固定密码","本次输入密码","不加密（无密码）"},"本次输入密码");
                var protectionHint=d.AddPreview();
                // Switches the hint between a red plaintext warning and the muted note on fixed
                // and old passwords; it is called once at setup so the initial choice is
                // reflected.
                Action showProtection=()=>
                {
                    bool plain=d.Value("backupMode")=="不加密（无密码）";
                    protectionHint.Foreground=plain?_colors.Danger:_colors.Muted;
                    protectionHint.Text=plain?"不加密备份会包含可直接读取的账号、登录密码、监控申请号及台账。任何取得配置文件或云端备份内容的人都能查看这些信息，也可修改内容。请只保存在自己可信的位置。":"固定密码可在“备份密码”页设置。恢复旧备份时可输入其原密码，留空则尝试固定密码。";
                };
                mode.SelectionChanged+=(s,e)=>showProtection();
                showProtection();
                var password=d.AddPassword("backupPassword","本次密码／解密密码（固定密码方式可留空）");
                var repeat=d.AddPassword("backupRepeat","再次输入（仅本次输入密码备份时）");
                var status=d.AddPreview();status.Text=initialMessage;

                // Shared last step of every restore: value is the decoded backup, and local is
                // true only for old data folders. Closing, visibility and cancellation are checked
                // again after each await, because the user may close the window in between.
                // _backupCommitting makes the Closing handler refuse to close while Restore runs.
                // Awaiting _automaticBackupWork first keeps an automatic backup from overlapping
                // the restore. The outer finally always calls ClearSecrets, even when the user
                // declines or an early return fires.
                Func<PatentBackupDocument,bool,Task> stage=async(value,local)=>
                {
                    try
                    {
                        if(_closed||!d.IsVisible)return;
                        // The plan is computed off the UI thread; its Fingerprint goes to Restore
                        // and its Summary is shown afterwards.
                        var plan=await Task.Run(()=>PatentBackupBrowsers.Plan(_store.DataDirectory,value));
                        if(_closed||!d.IsVisible||cancel.IsCancellationRequested)return;
                        if(!await ConfirmBackupRestoreAsync(d,value,plan))return;
                        if(_closed||!d.IsVisible||cancel.IsCancellationRequested)return;
                        _backupCommitting=true;
                        try
                        {
                            d.SelectCategory("备份与恢复");
                            status.Text="正在恢复配置…";
                            await _automaticBackupWork;
                            await Task.Run(()=>PatentBackup.Restore(_store.DataDirectory,value,local,plan.Fingerprint));
                            // _backupRestored makes the Closed handler close the main window as
                            // well, matching the status text that asks the user to reopen the
                            // action.
                            _backupRestored=true;d.SelectCategory("备份与恢复");
                            status.Text="恢复完成。关闭本窗口后，请重新打开动作。\n"+plan.Summary;
                        }finally{_backupCommitting=false;}
                    }
                    finally{value.ClearSecrets();}
                };
                // Drops the request while _backupBusy is set instead of queueing it; otherwise the
                // task from RunBackupOperationAsync is kept in _backupWork.
                Action<Func<Task>> run=work=>
                {
                    if(_backupBusy)return;
                    _backupWork=RunBackupOperationAsync(d,status,work);
                };

                var localBackupFolder=PatentAutomaticBackup.LocalBackupDirectory(_store.DataDirectory);
                // Declared as null first so the export lambda can refer to it; it is assigned
                // further down, before the window is shown.
                Func<string,Task> refreshLocal=null;
                var cloudWarning=d.AddPreview();
                cloudWarning.Foreground=_colors.Danger;
                cloudWarning.FontWeight=FontWeights.SemiBold;
                cloudWarning.Text="Quicker 免费版的云端存储容量和每日调用额度有限，不建议手动备份到云端。建议导出配置文件。";
                d.AddActionRow("导出配置文件…",(_,__)=>
                {
                    // The mode and both password fields are read on the UI thread before the file
                    // dialog and the async work, so later edits to the fields do not affect this
                    // export.
                    string selected=d.Value("backupMode"),secret=password.Password,again=repeat.Password;
                    // The yyyyMMdd stamp makes the suggested file names sort by day.
                    var picker=new SaveFileDialog{Filter="专利年费配置备份|*.pfbackup",FileName="专利年费配置-"+DateTime.Now.ToString("yyyyMMdd")+".pfbackup"};
                    if(picker.ShowDialog(d)!=true)return;
                    run(async()=>
                    {
                        byte[] bytes=null;string file;
                        try
                        {
                            // A null result ends the export quietly; the false here and the true
                            // in the cloud upload tell the two targets apart.
                            bytes=await CreateBackupForUiAsync(d,selected,secret,again,false,cancel.Token);
                            if(bytes==null)return;
                            // Cancellation is checked just before writing, so a window closed
                            // during backup creation never writes a file.
                            cancel.Token.ThrowIfCancellationRequested();file=picker.FileName;
                            await Task.Run(()=>PatentBackup.WriteAtomic(file,bytes));
                            if(d.IsVisible)status.Text=PatentBackup.IsPlaintext(bytes)?"未加密配置文件已导出，请妥善保管。":"加密配置文件已导出。";
                            // Adding the file to the local list is secondary: a failure there is
                            // appended to the status and does not undo the export already written.
                            try
                            {
                                await Task.Run(()=>PatentBackup.RememberLocalExport(_store.DataDirectory,file));
                            }catch(Exception listException)
                            {
                                if(d.IsVisible)status.Text+=" 未能加入本机备份列表："+listException.Message;
                            }
                            // Reloads the local dropdown and selects the file just written.
                            if(d.IsVisible)await refreshLocal(file);
                        }
                        finally{secret="";again="";if(bytes!=null)Array.Clear(bytes,0,bytes.Length);}
                    });
                },"备份到 Quicker 云端",(_,__)=>
                {
                    string selected=d.Value("backupMode"),secret=password.Password,again=repeat.Password;
                    run(async()=>
                    {
                        byte[] bytes=null;
                        try
                        {
                            bytes=await CreateBackupForUiAsync(d,selected,secret,again,true,cancel.Token);
                            if(bytes==null)return;
                            // A new PatentBackupCloud is made from _context for each call; its
                            // returned message becomes the status, with a plaintext warning
                            // appended when needed.
                            var message=await new PatentBackupCloud(_context).UploadAsync(bytes,cancel.Token);
                            if(d.IsVisible)status.Text=message+(PatentBackup.IsPlaintext(bytes)?" 本次未加密，请注意账号密码可被读取。":"");
                        }
                        finally{secret="";again="";if(bytes!=null)Array.Clear(bytes,0,bytes.Length);}
                    });
                });

                // Items are PatentLocalBackupFile objects filled in later by refreshLocal, and the
                // tooltip shows the selected file's full path.
                var localChoice=d.AddChoice("localVersion","本机配置备份",new string[0]);
                var localHint=d.AddPreview();localHint.Text="正在读取本机备份…";
                localChoice.SelectionChanged+=(_,__)=>
                {
                    var selected=localChoice.SelectedItem as PatentLocalBackupFile;
                    localChoice.ToolTip=selected==null?null:selected.FilePath;
                };
                // preferredPath wins over the current selection. Matching is case-insensitive, as
                // Windows paths are, and falls back to the first file. For example, after an
                // export the new file is selected even if another entry was selected before. The
                // hint is visible only when the list is empty or listing failed.
                refreshLocal=async(preferredPath)=>
                {
                    var selectedBefore=localChoice.SelectedItem as PatentLocalBackupFile;
                    var selectedPath=preferredPath??(selectedBefore==null?null:selectedBefore.FilePath);
                    try
                    {
                        var files=await Task.Run(()=>PatentBackup.ListLocalFiles(_store.DataDirectory));
                        // Leaves the controls alone when the window was closed while the listing
                        // ran.
                        if(!d.IsVisible||cancel.IsCancellationRequested)return;
                        localChoice.ItemsSource=files;
                        localChoice.SelectedItem=files.FirstOrDefault(file=>string.Equals(file.FilePath,selectedPath,StringComparison.OrdinalIgnoreCase))??files.FirstOrDefault();
                        localHint.Text=files.Count==0?"暂无本机备份。也可以浏览其他位置的备份文件。":"";
                        localHint.Foreground=_colors.Muted;localHint.Visibility=files.Count==0?Visibility.Visible:Visibility.Collapsed;
                    }
                    catch(Exception listException)
                    {
                        if(!d.IsVisible||cancel.IsCancellationRequested)return;
                        localHint.Text="读取本机备份列表失败："+listException.Message;
                        localHint.Foreground=_colors.Danger;localHint.Visibility=Visibility.Visible;
                    }
                };
                // Reads a .pfbackup or old .xml file off the UI thread and hands the result to
                // stage; the password is captured once and cleared after decoding.
                Action<string> readLocalFile=(file)=>
                {
                    string secret=password.Password;
                    run(async()=>
                    {
                        PatentBackupDocument document;
                        try
                        {
                            document=await Task.Run(()=>
                            {
                                // The raw bytes are cleared in the finally below, whichever branch
                                // returns.
                                var bytes=PatentBackup.ReadBounded(file);
                                try
                                {
                                    // Any extension other than .xml goes through
                                    // PatentBackupSettings.Decode with the typed password; .xml
                                    // files are read as ledger-only documents.
                                    if(!string.Equals(System.IO.Path.GetExtension(file),".xml",StringComparison.OrdinalIgnoreCase))
                                        return PatentBackupSettings.Decode(_store.DataDirectory,bytes,secret);
                                    // An .xml file holds only the ledger, so LedgerOnly is set and
                                    // CreatedUtc is taken from the file's last write time.
                                    var legacy=new PatentBackupDocument{LedgerOnly=true,CreatedUtc=File.GetLastWriteTimeUtc(file),Ledger=PatentBackup.Deserialize<PatentLedger>(bytes)};
                                    // Gives the document a query state with one ManagedBrowser
                                    // account, since the XML holds no account data, before
                                    // Validate runs.
                                    legacy.Query=new OfficialQueryState{Accounts=new List<OfficialAccountProfile>{new OfficialAccountProfile{ManagedBrowser=true}}};
                                    PatentBackup.Validate(legacy);return legacy;
                                }finally{Array.Clear(bytes,0,bytes.Length);}
                            },cancel.Token);
                        }finally{secret="";}
                        // Files restore with local false; only the old-folder path passes true.
                        await stage(document,false);
                    });
                };
                d.AddActionRow("刷新本机备份",(_,__)=>run(()=>refreshLocal(null)),"读取所选本机备份",(_,__)=>
                {
                    var file=localChoice.SelectedItem as PatentLocalBackupFile;
                    if(file==null){d.ShowError("请选择本机备份，或浏览其他备份文件。");return;}
                    readLocalFile(file.FilePath);
                });
                d.AddAction("浏览其他备份文件…",(_,__)=>
                {
                    var picker=new OpenFileDialog{Filter="专利年费配置备份|*.pfbackup|旧版台账（不含账号密码）|*.xml"};
                    if(Directory.Exists(localBackupFolder))picker.InitialDirectory=localBackupFolder;
                    if(picker.ShowDialog(d)==true)readLocalFile(picker.FileName);
                });

                // Entries are shown by ToString, and the chosen one is found again by index into
                // cloud.Backups, so the displayed list and cloud.Backups must keep the same order.
                var cloudChoice=d.AddChoice("cloudVersion",CloudBackupDestination,cloud.Backups.Select(x=>x.ToString()),cloud.Backups.Count>0?cloud.Backups[0].ToString():null);
                d.AddActionRow("刷新云端备份",(_,__)=>run(async()=>
                {
                    // cloud is replaced as a whole, and the read button indexes into this latest
                    // list.
                    cloud=await new PatentBackupCloud(_context).ListAsync();
                    if(!d.IsVisible)return;
                    cloudChoice.ItemsSource=cloud.Backups.Select(x=>x.ToString()).ToList();
                    cloudChoice.SelectedIndex=cloud.Backups.Count>0?0:-1;
                    status.Text=cloud.Backups.Count==0?"当前 Quicker 账户尚无云端备份。":"已读取云端备份列表。";
                }),"读取所选云端备份",(_,__)=>
                {
                    int index=cloudChoice.SelectedIndex;
                    // Rejects both no selection (-1) and an index past the end of a list that
                    // changed since it was shown.
                    if(index<0||index>=cloud.Backups.Count){d.ShowError("请先刷新并选择云端备份。");return;}
                    var version=cloud.Backups[index];string secret=password.Password;
                    run(async()=>
                    {
                        var bytes=await new PatentBackupCloud(_context).DownloadAsync(version,cancel.Token);
                        cancel.Token.ThrowIfCancellationRequested();
                        // Decoding runs off the UI thread after the cancellation check; the
                        // captured password is cleared right after.
                        PatentBackupDocument document=await Task.Run(()=>PatentBackupSettings.Decode(_store.DataDirectory,bytes,secret));
                        secret="";
                        await stage(document,false);
                    });
                });

                d.AddCategory("本机旧记录");
                d.AddInfo("重装后只查找本机仍保留的专利年费数据目录，不删除旧记录。删除动作时已清除的数据，需要从文件或云端备份恢复。");
                // old may start from initialOld; the find button replaces it.
                var oldChoice=d.AddChoice("oldDirectory","旧配置目录",old,old.FirstOrDefault());
                d.AddActionRow("查找旧记录",(_,__)=>run(async()=>
                {
                    // Only searches for data directories that are still kept; nothing is deleted.
                    old=await Task.Run(()=>PatentBackup.FindOldDirectories(_store.DataDirectory));
                    if(!d.IsVisible)return;
                    oldChoice.ItemsSource=old;oldChoice.SelectedIndex=old.Count>0?0:-1;
                    status.Text=old.Count==0?"未找到保留的旧配置目录。":"找到 "+old.Count+" 份旧记录，请选择后读取摘要。";
                }),"读取所选记录",(_,__)=>
                {
                    var source=oldChoice.SelectedItem as string;
                    if(string.IsNullOrEmpty(source)){d.ShowError("请先选择旧配置目录。");return;}
                    run(async()=>
                    {
                        // Capture reads the chosen folder into a document, which stage restores
                        // with local set to true.
                        var document=await Task.Run(()=>PatentBackup.Capture(source));
                        await stage(document,true);
                    });
                });
                d.AddInfo("旧台账备份 XML 可从“备份与恢复 → 浏览其他备份文件…”导入；仅含台账，不含账号配置和密码。");
                d.AddCheck("confirmRollback","确认撤销上一次恢复，覆盖当前修改",false);
                d.AddAction("回退到上次恢复前",(_,__)=>
                {
                    // The checkbox is required because rollback overwrites every change made since
                    // the last restore.
                    if(!d.BoolValue("confirmRollback")){d.ShowError("回退会覆盖恢复后的修改，请先勾选确认。");return;}
                    run(async()=>
                    {
                        // Same protection as stage: closing is refused, and any automatic backup
                        // finishes before RestorePrevious runs. _backupRestored then makes closing
                        // this window close the main window too.
                        _backupCommitting=true;
                        try
                        {
                            await _automaticBackupWork;
                            await Task.Run(()=>PatentBackup.RestorePrevious(_store.DataDirectory));
                            _backupRestored=true;d.SelectCategory("备份与恢复");
                            status.Text="已回退。关闭本窗口后，请重新打开动作。";
                        }finally{_backupCommitting=false;}
                    });
                });

                d.AddCategory("备份密码");
                var savedProtection=d.AddChoice("savedProtection","默认备份保护方式",new[]{"固定密码加密","不加密（无密码）"},"固定密码加密");
                var fixedPassword=d.AddPassword("fixedBackupPassword","固定备份密码（已设置时留空保留）");
                var fixedRepeat=d.AddPassword("fixedBackupRepeat","再次输入新密码");
                var fixedStatus=d.AddPreview();
                var plainWarning=d.AddPreview();
                plainWarning.Foreground=_colors.Danger;
                // Plain mode disables both fixed-password fields, since they are not saved in that
                // mode.
                Action showSavedProtection=()=>
                {
                    bool plain=d.Value("savedProtection")=="不加密（无密码）";
                    plainWarning.Text=plain?"不加密备份会包含可直接读取的账号、登录密码、监控申请号及台账。任何取得配置文件或云端备份内容的人都能查看这些信息，也可修改内容。请只保存在自己可信的位置。":"";
                    d.SetEnabled("fixedBackupPassword",!plain);d.SetEnabled("fixedBackupRepeat",!plain);
                };
                savedProtection.SelectionChanged+=(s,e)=>showSavedProtection();
                showSavedProtection();
                d.AddInfo("固定密码仅保存在当前 Windows 用户的凭据管理器，手动和自动备份共用。关闭自动备份不会删除固定密码。更改密码只影响以后的备份，旧加密备份仍需要原密码。选择不加密也会保留已有固定密码，便于读取旧备份。");
                d.AddAction("保存备份密码设置",(_,__)=>
                {
                    bool plain=d.Value("savedProtection")=="不加密（无密码）";
                    string secret=fixedPassword.Password;
                    // The repeat check applies only when encrypting; a mismatch stops before any
                    // work starts.
                    if(!plain&&secret!=fixedRepeat.Password){d.ShowError("两次输入的固定密码不一致。");return;}
                    run(async()=>
                    {
                        try
                        {
                            // Only plain mode asks for confirmation, and declining ends the save
                            // with nothing written.
                            bool cancelled=plain;
                            if(cancelled)
                                cancelled=!await ConfirmPlainBackupAsync(d,"保存后，手动备份默认不加密；已启用的自动备份也将按此方式执行。");
                            if(cancelled)return;
                            if(!d.IsVisible)return;
                            await _automaticBackupWork;
                            // plain is passed twice, and the typed password is passed only when
                            // encrypting.
                            await Task.Run(()=>PatentBackupSettings.Save(_store.DataDirectory,plain,plain?"":secret,plain));
                            if(!d.IsVisible)return;
                            fixedPassword.Clear();fixedRepeat.Clear();
                            // The manual backup mode follows the protection just saved.
                            d.SetChoice("backupMode",plain?"不加密（无密码）":"使用固定密码");
                            fixedStatus.Text=plain?"已保存不加密方式；后续自动备份无需逐次确认风险。":"固定密码已保存，可直接备份或恢复，无需反复输入。";
                        }
                        finally{secret="";}
                    });
                });

                d.AddCategory("自动备份");
                d.AddCheck("autoBackupEnabled","启用自动备份",false);
                var autoDestination=d.AddChoice("autoBackupDestination","备份位置",new[]{LocalBackupDestination,CloudBackupDestination},LocalBackupDestination);
                var autoDestinationHint=d.AddPreview();
                // A cloud destination shows a bold red warning; a local one shows the backup
                // folder path.
                Action showAutoDestination=()=>
                {
                    bool toCloud=(string)autoDestination.SelectedItem==CloudBackupDestination;
                    autoDestinationHint.Foreground=toCloud?_colors.Danger:_colors.Muted;
                    autoDestinationHint.FontWeight=toCloud?FontWeights.SemiBold:FontWeights.Normal;
                    autoDestinationHint.Text=toCloud?"Quicker 免费版的云端存储容量和每日调用额度有限，不建议开启自动云备份。建议使用本地备份。云端保留最近两份。":"本机保留最近两份配置备份，可直接从“本机配置备份”下拉列表读取。\n"+localBackupFolder;
                };
                autoDestination.SelectionChanged+=(s,e)=>showAutoDestination();
                showAutoDestination();
                d.AddText("autoBackupDays","每隔几天备份（1–365）","7");
                var autoStatus=d.AddPreview();
                d.AddInfo("首次启用即为备份日。到期日的配置变更或新增专利会触发备份，连续修改合并。错过到期日时，下次打开会补备份。\n自动备份使用“备份密码”页保存的保护方式。关闭动作会完成已触发的备份。恢复后需重新启用，不加密方式需重新确认风险。");
                d.AddAction("保存自动备份设置",(_,__)=>
                {
                    int days;
                    // Accepts whole numbers from 1 to 365; for example "0", "400" and "7.5" are
                    // all rejected before any work starts.
                    if(!int.TryParse(d.Value("autoBackupDays"),out days)||days<1||days>365)
                    {
                        d.ShowError("间隔请输入 1–365 天。");return;
                    }
                    // The policy is built on the UI thread from the current control values before
                    // the async save.
                    var policy=new PatentAutoBackupPolicy
                    {
                        Enabled=d.BoolValue("autoBackupEnabled"),Days=days,
                        UseCloud=(string)autoDestination.SelectedItem==CloudBackupDestination
                    };
                    run(async()=>
                    {
                        // Waits for any automatic backup in progress before the policy changes
                        // underneath it.
                        await _automaticBackupWork;
                        await Task.Run(()=>PatentAutomaticBackup.SavePolicy(_store.DataDirectory,policy,""));
                        if(d.IsVisible)autoStatus.Text=policy.Enabled?"自动备份已启用。关闭备份窗口后，到期的变更会自动备份。":"自动备份已关闭。";
                    });
                });

                d.SelectCategory("备份与恢复");
                // Closing is refused while a restore or rollback is committing.
                d.Closing+=(sender,args)=>{if(_backupCommitting){args.Cancel=true;d.ShowError("正在提交恢复，请稍候。");}};
                // Cancels pending work and clears every password box. After a restore it closes
                // the main window; otherwise it re-enables the main window if that is still open.
                d.Closed+=(_,__)=>
                {
                    cancel.Cancel();
                    password.Clear();repeat.Clear();fixedPassword.Clear();fixedRepeat.Clear();
                    _backupWindow=null;
                    if(_backupRestored)Close();else if(!_closed)IsEnabled=true;
                };
                // Shown before loading so it appears at once; the first refresh and the policy
                // load go through run like any button, which blocks other actions until they
                // finish.
                d.ShowModeless();
                run(async()=>
                {
                    await refreshLocal(null);
                    if(!d.IsVisible)return;
                    // Policy, state and whether a password exists are each read off the UI thread.
                    var policy=await Task.Run(()=>PatentAutomaticBackup.Policy(_store.DataDirectory));
                    var state=await Task.Run(()=>PatentAutomaticBackup.State(_store.DataDirectory));
                    bool hasPassword=await Task.Run(()=>PatentBackupSettings.HasPassword(_store.DataDirectory));
                    if(!d.IsVisible)return;
                    // Default mode: a plaintext policy wins, then the fixed password if one is
                    // saved, else a one-time password.
                    d.SetChoice("backupMode",policy.Unencrypted?"不加密（无密码）":(hasPassword?"使用固定密码":"本次输入密码"));
                    d.SetChoice("savedProtection",policy.Unencrypted?"不加密（无密码）":"固定密码加密");
                    fixedStatus.Text=hasPassword?"已保存固定密码；留空即可沿用，输入新密码可更换。":"尚未设置固定密码。";
                    // A plaintext policy whose risk was not accepted gets an extra note asking to
                    // confirm and save again.
                    if(policy.Unencrypted&&!policy.UnencryptedRiskAccepted)fixedStatus.Text+=" 不加密风险需重新确认并保存。";
                    d.SetCheck("autoBackupEnabled",policy.Enabled);
                    d.SetFieldText("autoBackupDays",policy.Days.ToString());
                    d.SetChoice("autoBackupDestination",policy.UseCloud?CloudBackupDestination:LocalBackupDestination);
                    // An automatic-backup error is shown only when it came from the destination
                    // now configured. Otherwise the status shows the last backup day and target,
                    // or a note that none has run yet.
                    if(!string.IsNullOrEmpty(state.Error)&&state.FailureToCloud==policy.UseCloud)autoStatus.Text=state.Error;
                    else if(state.BackupDay.HasValue)autoStatus.Text="最近一次"+(state.LastBackupToCloud?"云端":"本地")+"备份："+state.BackupDay.Value.ToString("yyyy-MM-dd");
                    else autoStatus.Text="尚未完成自动备份。";
                });
            }
        }
    }
}
