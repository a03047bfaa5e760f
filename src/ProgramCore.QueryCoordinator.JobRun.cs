/*
 * Builds, resumes and drives the sequential run of the single official-site query job kept in the
 * coordinator's state store, checked against the patent ledger. Job creation validates the
 * selection against the ledger, turns each chosen patent into a prioritised item and can carry
 * stage progress over from a previous failed run. Resume reconciles items left in flight, requeues
 * failures according to the block reason, refreshes the job's settings snapshot and decides
 * between running and completed. The run loop reloads state on every pass, so pause, cancel and
 * status changes written elsewhere take effect between items. Every state change goes through
 * UpdateState, and queue and item events are recorded only after it returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryCoordinator
        {
            /// <summary>
            /// Builds a new job and stores it in place of the previous one, which must be terminal.
            /// A null applicationNumbers list means every ledger patent; a non-null list restricts
            /// the job to those normalized numbers.
            /// </summary>
            private ProgramCore.OfficialQueryState CreateJobCore(ProgramCore.OfficialQueryMode mode, string[] applicationNumbers, bool force, bool retryFailures, bool? feesOnly = default(bool?))
            {
                // Rejects casts of undefined integers to the mode enum before anything is loaded.
                if (!Enum.IsDefined(typeof(ProgramCore.OfficialQueryMode), mode))
                {
                    throw new ArgumentOutOfRangeException("mode");
                }
                // Stays null when no list is given, and the code below reads null as "whole
                // ledger".
                HashSet<string> selected = null;
                if (applicationNumbers != null)
                {
                    selected = new HashSet<string>(StringComparer.Ordinal);
                    string[] array = applicationNumbers;
                    foreach (string text in array)
                    {
                        // Any entry that normalizes to an empty string aborts the whole request.
                        // Duplicates collapse, so ["A", "A"] yields one entry.
                        string item = ProgramCore.PatentStore.NormalizeApplicationNumber(text);
                        if (item.Length == 0)
                        {
                            throw new ArgumentException("查询列表含无效申请号。", "applicationNumbers");
                        }
                        selected.Add(item);
                    }
                    // Every blank entry has already thrown, so only an empty input array reaches
                    // this check.
                    if (selected.Count == 0)
                    {
                        throw new ArgumentException("查询列表为空。", "applicationNumbers");
                    }
                }
                // Retrying failures needs both an explicit selection and force; a whole-ledger
                // retry or an unforced retry is refused.
                if (retryFailures && (selected == null || !force))
                {
                    throw new ArgumentException("失败重查必须明确选中范围。");
                }
                // The ledger is read once, outside the state update, and the same snapshot is used
                // for validation, item building and event recording.
                ProgramCore.PatentLedger ledger = store.Load();
                HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
                foreach (ProgramCore.PatentRecord patent in ledger.Patents)
                {
                    known.Add(ProgramCore.PatentStore.NormalizeApplicationNumber(patent.ApplicationNumber));
                }
                // A single number missing from the ledger rejects the request, so no job is ever
                // built for part of a selection.
                if (selected != null && selected.Any((string key) => !known.Contains(key)))
                {
                    throw new InvalidOperationException("部分申请号已不在台账，未建立查询任务。");
                }
                string previousStatus = null;
                ProgramCore.OfficialQueryState result = UpdateState(delegate (ProgramCore.OfficialQueryState state)
                {
                    // Only one unfinished job may exist at a time; it must be resumed or cancelled
                    // first.
                    if (state.Job != null && !IsTerminal(state.Job.Status))
                    {
                        throw new InvalidOperationException("已有未完成的官网查询任务，请先继续或取消。");
                    }
                    ProgramCore.OfficialQueryJob job = state.Job;
                    // Captured inside the update for the queue event written afterwards; it is an
                    // empty string when there was no earlier job.
                    previousStatus = ((job == null) ? "" : job.Status);
                    // The job keeps its own copy of the settings so later edits do not change a
                    // running job until resume copies them in.
                    ProgramCore.OfficialQuerySettings settingsSnapshot = state.Settings.Copy();
                    // An explicit feesOnly wins. Otherwise fees-only is inherited only when
                    // retrying failures and the previous job was fees-only; in every other case it
                    // is false.
                    settingsSnapshot.FeesOnly = feesOnly ?? (retryFailures && state.Job != null && state.Job.SettingsSnapshot.FeesOnly);
                    settingsSnapshot.RequestGapSeconds = state.Settings.EffectiveRequestGapSeconds;
                    settingsSnapshot.RequestPacingVersion = 1;
                    settingsSnapshot.Validate();
                    // The account pool is checked against the failover setting before any item is
                    // built, so an unusable pool stops job creation.
                    ProgramCore.OfficialAccountProfile.ValidatePool(ProgramCore.OfficialAccountProfile.List(state), settingsSnapshot.AutoAccountFailover);
                    List<ProgramCore.OfficialQueryItem> items = new List<ProgramCore.OfficialQueryItem>();
                    foreach (ProgramCore.PatentRecord patent in ledger.Patents)
                    {
                        string match = ProgramCore.PatentStore.NormalizeApplicationNumber(patent.ApplicationNumber);
                        if (selected == null || selected.Contains(match))
                        {
                            // Each item's initial status, stages and priority come from the
                            // policy, using today's date, ledger settings and whether the user
                            // gave an explicit selection.
                            ProgramCore.OfficialQueryItem item = ProgramCore.OfficialQueryPolicy.MakeItem(patent, DateTime.Today, ledger.Settings, settingsSnapshot, force, selected != null);
                            // In retry mode a patent gets an item only if it previously failed in
                            // the old job or the ledger still shows a query or basic-info failure.
                            if (retryFailures)
                            {
                                ProgramCore.OfficialQueryItem previous = (state.Job == null) ? null : state.Job.Items.FirstOrDefault((ProgramCore.OfficialQueryItem i) => i.ApplicationNumber == match);
                                // Items that ended unknown, for example after ReconcileInFlight
                                // could not decide, count as failures here.
                                bool previouslyFailed = previous != null && (previous.Status == "failed" || previous.Status == "unknown");
                                if (!previouslyFailed && string.IsNullOrEmpty(patent.LastQueryError) && patent.BasicInfoStatus != "failed")
                                {
                                    continue;
                                }
                                if (previouslyFailed)
                                {
                                    // Only the known stage names basic, search and fee are carried
                                    // over from the old item, so finished stages are not queried
                                    // again.
                                    item.CompletedStages = new List<string>((previous.CompletedStages ?? new List<string>()).Where((string s) => s == "basic" || s == "search" || s == "fee"));
                                    // The fee stage is redone unless the patent was verified at or
                                    // after the old attempt began and that verification was not a
                                    // partial response. Example: attempt started 10:00, last
                                    // verified 09:30, so fee is removed and queried again.
                                    if (!patent.LastVerifiedAtUtc.HasValue || !previous.AttemptStartedAtUtc.HasValue || patent.LastVerifiedAtUtc.Value < previous.AttemptStartedAtUtc.Value || patent.LastQueryError == "partial_response")
                                    {
                                        item.CompletedStages.Remove("fee");
                                    }
                                    // A ledger basic-info failure always forces the basic stage to
                                    // run again.
                                    if (patent.BasicInfoStatus == "failed")
                                    {
                                        item.CompletedStages.Remove("basic");
                                    }
                                    // Carries the account failover history over from the failed
                                    // item rather than starting it fresh.
                                    item.AccountSwitchUsed = previous.AccountSwitchUsed;
                                    item.AttemptedAccountIds = new List<string>(previous.AttemptedAccountIds ?? new List<string>());
                                }
                            }
                            // High-risk mode keeps only items the policy classifies as high risk;
                            // every other mode keeps them all.
                            if (mode != ProgramCore.OfficialQueryMode.HighRisk || ProgramCore.OfficialQueryPolicy.IsHighRisk(item, settingsSnapshot))
                            {
                                items.Add(item);
                            }
                        }
                    }
                    // Sorts by priority, then earliest due date with missing dates last, then
                    // application number. The sequential loop takes the first pending item, so
                    // this order is the query order.
                    items = items.OrderBy((ProgramCore.OfficialQueryItem item) => item.Priority).ThenBy((ProgramCore.OfficialQueryItem item) => item.DueDate ?? DateTime.MaxValue).ThenBy((ProgramCore.OfficialQueryItem item) => item.ApplicationNumber, StringComparer.Ordinal)
                        .ToList();
                    // Covers an empty ledger, a high-risk filter that removed everything, and a
                    // retry that found no failures.
                    if (items.Count == 0)
                    {
                        throw new InvalidOperationException("当前没有符合条件的专利。");
                    }
                    // The job starts as running only if some item is pending. If the policy made
                    // every item non-pending, it is created already completed.
                    ProgramCore.OfficialQueryJob newJob = new ProgramCore.OfficialQueryJob
                    {
                        Mode = mode,
                        Force = force,
                        Status = (items.Any((ProgramCore.OfficialQueryItem item) => item.Status == "pending") ? "running" : "completed"),
                        CreatedAtUtc = DateTime.UtcNow,
                        UpdatedAtUtc = DateTime.UtcNow,
                        SettingsSnapshot = settingsSnapshot,
                        AccountId = settingsSnapshot.DefaultAccountId,
                        Items = items
                    };
                    // Replaces the earlier terminal job, so its items are reachable only through
                    // the lookups made above during this update.
                    state.Job = newJob;
                    // Parallel mode gets one session lane per selected account, each starting with
                    // only its account id.
                    if (settingsSnapshot.ParallelAccounts)
                    {
                        newJob.AccountSessions = ProgramCore.OfficialAccountProfile.SelectedParallelAccounts(state, settingsSnapshot).Select((ProgramCore.OfficialAccountProfile p) => new ProgramCore.OfficialAccountSession
                        {
                            AccountId = p.Id
                        })
                            .ToList();
                    }
                }, false);
                // Events are written after UpdateState returns, so they describe the state that
                // was actually stored.
                RecordQueue(result.Job, "queue_transition", "queue_created", previousStatus, null);
                foreach (ProgramCore.OfficialQueryItem item in result.Job.Items)
                {
                    // Each item's policy decision is logged together with its ledger record,
                    // matched on the normalized number.
                    RecordItem(result.Job, item, "policy_decision", ledger.Patents.FirstOrDefault((ProgramCore.PatentRecord p) => ProgramCore.PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == item.ApplicationNumber), null);
                }
                return result;
            }

            /// <summary>
            /// Foreground resume entry point that enforces the block rules and waiting time.
            /// </summary>
            private ProgramCore.OfficialQueryState PrepareResume(bool acknowledgeBlock)
            {
                return PrepareResumeCore(acknowledgeBlock, false);
            }

            /// <summary>
            /// Background resume skips the wait-time and acknowledgement checks but must pass
            /// BackgroundResumeEligible, and it requeues only failures that BackgroundRetryable
            /// accepts.
            /// </summary>
            private ProgramCore.OfficialQueryState PrepareResumeCore(bool acknowledgeBlock, bool background)
            {
                // Loaded before the update so ReconcileInFlight can compare ledger timestamps with
                // each item's attempt start.
                ProgramCore.PatentLedger ledger = store.Load();
                string previousStatus = null;
                ProgramCore.OfficialQueryState result = UpdateState(delegate (ProgramCore.OfficialQueryState state)
                {
                    ProgramCore.OfficialQueryJob job = state.Job;
                    if (job == null || IsTerminal(job.Status))
                    {
                        throw new InvalidOperationException("当前没有可继续的查询任务。");
                    }
                    // A refusal here throws from inside the update and leaves the job's progress
                    // as it was.
                    if (background && !BackgroundResumeEligible(state, DateTime.UtcNow, true))
                    {
                        throw new InvalidOperationException("任务尚未满足后台恢复条件，已保留原进度。");
                    }
                    // The next background resume time is computed before any items or status
                    // change in this update.
                    DateTime? backgroundNotBefore = background ? new DateTime?(BackgroundResumeAtUtc(state)) : null;
                    previousStatus = job.Status;
                    if (job.Status == "blocked")
                    {
                        // A foreground resume cannot cut short a wait the site imposed; it fails
                        // until BlockUntilUtc has passed.
                        if (!background && job.BlockUntilUtc.HasValue && DateTime.UtcNow < job.BlockUntilUtc.Value)
                        {
                            throw new InvalidOperationException("官网要求的等待时间尚未结束。");
                        }
                        // Without acknowledgement, a block may resume only if the login rules
                        // allow automatic recovery or it is a rate limit with a known end time.
                        if (!background && !acknowledgeBlock && !ProgramCore.OfficialLoginStates.CanResumeAutomatically(job.BlockReason, state.Settings.AutoLoginRecovery) && (job.BlockReason != "rate_limited" || !job.BlockUntilUtc.HasValue))
                        {
                            throw new InvalidOperationException("请先核对官网状态，再明确继续此任务。");
                        }
                    }
                    // Login tracking is renewed before in-flight items are reconciled and failures
                    // are requeued.
                    RenewLoginTargetTracking(job, acknowledgeBlock);
                    // Items still marked in_flight from an interrupted run are settled from the
                    // ledger before any requeue decision.
                    ReconcileInFlight(job, ledger);
                    // Updated before the requeue branches run, so the job passed to them already
                    // carries the current auto-login setting.
                    job.SettingsSnapshot.AutoLoginRecovery = state.Settings.AutoLoginRecovery;
                    // With automatic login recovery on, pending items that were not asked for an
                    // authentication recheck lose their authentication-only flags and run as
                    // normal queries.
                    if (state.Settings.AutoLoginRecovery)
                    {
                        foreach (ProgramCore.OfficialQueryItem item in job.Items.Where((ProgramCore.OfficialQueryItem i) => i.Status == "pending" && !i.AuthenticationRecheckRequested))
                        {
                            item.AuthenticationRetryOnly = false;
                            item.AuthenticationTrigger = "";
                        }
                    }
                    if (job.Status == "blocked")
                    {
                        if (background)
                        {
                            // Background resume fully resets each retryable failure, including its
                            // account attempts, so failover starts again from scratch.
                            foreach (ProgramCore.OfficialQueryItem item in job.Items.Where((ProgramCore.OfficialQueryItem i) => i.Status == "failed" && BackgroundRetryable(i.ResultCode, state.Settings.AutoLoginRecovery, job.BlockUntilUtc.HasValue)))
                            {
                                item.Status = "pending";
                                item.AuthenticationRetryOnly = false;
                                item.AuthenticationRecheckRequested = false;
                                item.AuthenticationTrigger = "";
                                item.ResultCode = "";
                                item.FinishedAtUtc = null;
                                item.AccountSwitchUsed = false;
                                item.AttemptedAccountIds = new List<string>();
                            }
                        }
                        else if ((acknowledgeBlock || ProgramCore.OfficialLoginStates.CanResumeAutomatically(job.BlockReason, state.Settings.AutoLoginRecovery)) && ProgramCore.OfficialLoginStates.IsTargetRecoveryFailure(job.BlockReason))
                        {
                            // If the blocked browser item cannot be found, the resume throws
                            // instead of running without it.
                            if (!RequeueTargetRecovery(job))
                            {
                                throw new InvalidOperationException("未找到原浏览器阻断项，任务已保留，请查看失败记录。");
                            }
                        }
                        else if (acknowledgeBlock && job.SettingsSnapshot.ParallelAccounts && new string[5]
                        {
                            "http_400",
                            "service_400",
                            "http_412",
                            "service_412",
                            "permission_denied"
                        }.Contains(job.BlockReason))
                        {
                            // An acknowledged parallel block for rejected requests or denied
                            // permission requeues every item that failed with that same code.
                            // Their account attempt history is kept.
                            foreach (ProgramCore.OfficialQueryItem item in job.Items.Where((ProgramCore.OfficialQueryItem i) => i.Status == "failed" && i.ResultCode == job.BlockReason))
                            {
                                item.Status = "pending";
                                item.ResultCode = "";
                                item.FinishedAtUtc = null;
                                item.AuthenticationRetryOnly = false;
                                item.AuthenticationRecheckRequested = false;
                                item.AuthenticationTrigger = "";
                            }
                        }
                        else if (job.BlockReason == "account_pool_limited")
                        {
                            // Only the most recent item that hit the account pool limit is
                            // requeued, and its account attempts are cleared so it can try every
                            // account again.
                            ProgramCore.OfficialQueryItem item = job.Items.LastOrDefault((ProgramCore.OfficialQueryItem i) => i.Status == "failed" && i.ResultCode == "account_pool_limited");
                            if (item != null)
                            {
                                item.Status = "pending";
                                item.ResultCode = "";
                                item.AccountSwitchUsed = false;
                                item.AttemptedAccountIds = new List<string>();
                            }
                        }
                        else if (job.BlockReason == "scheduler_write_failed")
                        {
                            // Only the last item whose scheduler write failed is requeued; its
                            // account history stays as it was.
                            ProgramCore.OfficialQueryItem failed = job.Items.LastOrDefault((ProgramCore.OfficialQueryItem i) => i.Status == "failed" && i.ResultCode == "scheduler_write_failed");
                            if (failed != null)
                            {
                                failed.Status = "pending";
                                failed.ResultCode = "";
                                failed.FinishedAtUtc = null;
                            }
                        }
                        else
                        {
                            // Every other block reason is treated as an authentication block.
                            RequeueAuthentication(job, true, false);
                        }
                    }
                    // Copies the live settings into the snapshot. Creation stores
                    // EffectiveRequestGapSeconds and pacing version 1, while resume copies the raw
                    // RequestGapSeconds and the settings' RequestPacingVersion.
                    job.SettingsSnapshot.AutoLoginRecovery = state.Settings.AutoLoginRecovery;
                    job.SettingsSnapshot.UseInstalledLoginAction = state.Settings.UseInstalledLoginAction;
                    job.SettingsSnapshot.AutoAccountFailover = state.Settings.AutoAccountFailover;
                    job.SettingsSnapshot.RequestGapSeconds = state.Settings.RequestGapSeconds;
                    job.SettingsSnapshot.RequestPacingVersion = state.Settings.RequestPacingVersion;
                    job.SettingsSnapshot.BatchSize = state.Settings.BatchSize;
                    job.SettingsSnapshot.BatchPauseSeconds = state.Settings.BatchPauseSeconds;
                    string next;
                    // The job counts as completed only if no item is pending, no lane is waiting
                    // to recover a failed item on its own account, and no automatic recheck
                    // remains. No recheck remains when one has already started, retries are set to
                    // zero or below, or no eligible failure is left unused. Example: one failed
                    // item that is eligible and not yet used, with MaxServerRetries 2, gives
                    // running.
                    if (!job.Items.Any((ProgramCore.OfficialQueryItem item) => item.Status == "pending")
                        && !(job.AccountSessions ?? new List<ProgramCore.OfficialAccountSession>()).Any((ProgramCore.OfficialAccountSession lane) => lane.RecoveryNotBeforeUtc.HasValue
                            && job.Items.Any((ProgramCore.OfficialQueryItem item) => item.ApplicationNumber == lane.RecoveryItemNumber && item.AccountId == lane.AccountId && item.Status == "failed"))
                        && (job.AutomaticRecheckStarted || job.SettingsSnapshot.MaxServerRetries <= 0
                            || !job.Items.Any((ProgramCore.OfficialQueryItem i) => i.Status == "failed" && i.AutoRecheckEligible && !i.AutoRecheckUsed)))
                    {
                        next = "completed";
                    }
                    else
                    {
                        next = "running";
                    }
                    // Any successful resume clears the block, even when the result is completed.
                    job.Status = next;
                    job.BlockReason = "";
                    job.BlockUntilUtc = null;
                    job.UpdatedAtUtc = DateTime.UtcNow;
                    // Background resumes are counted and timestamped so later eligibility checks
                    // can space them out.
                    if (background)
                    {
                        job.AutomaticResumeAttempts++;
                        job.LastAutomaticResumeAtUtc = job.UpdatedAtUtc;
                        job.BackgroundResumeNotBeforeUtc = backgroundNotBefore;
                    }
                }, true);
                // A background resume is logged as unacknowledged unless acknowledgeBlock was also
                // passed.
                RecordQueue(result.Job, "queue_transition", acknowledgeBlock ? "resume_acknowledged" : "resume_unacknowledged", previousStatus, null);
                return result;
            }

            /// <summary>
            /// Gives login tracking a fresh ten-minute window, but only on an acknowledged block
            /// and only for sessions whose browser environment and opener tab are known.
            /// </summary>
            private static void RenewLoginTargetTracking(ProgramCore.OfficialQueryJob job, bool acknowledgeBlock)
            {
                // In parallel mode, a lane is renewed only if one of its own account's items was
                // stopped by an authentication trigger.
                if (acknowledgeBlock && job.Status == "blocked" && job.SettingsSnapshot.ParallelAccounts)
                {
                    foreach (ProgramCore.OfficialAccountSession lane in job.AccountSessions ?? new List<ProgramCore.OfficialAccountSession>())
                    {
                        if (lane.Session != null && lane.Session.EnvironmentKnown && lane.Session.LoginOpenerTabId > 0 && job.Items.Any((ProgramCore.OfficialQueryItem i) => i.AccountId == lane.AccountId && ProgramCore.OfficialLoginStates.IsAuthentication(i.AuthenticationTrigger)))
                        {
                            lane.Session.LoginTrackingUntilUtc = DateTime.UtcNow.AddMinutes(10.0);
                        }
                    }
                }
                // The shared browser session is renewed if any item in the job was stopped by
                // authentication.
                if (acknowledgeBlock && job.Status == "blocked" && job.BrowserSession != null && job.BrowserSession.EnvironmentKnown && job.BrowserSession.LoginOpenerTabId > 0 && job.Items.Any((ProgramCore.OfficialQueryItem i) => ProgramCore.OfficialLoginStates.IsAuthentication(i.AuthenticationTrigger)))
                {
                    job.BrowserSession.LoginTrackingUntilUtc = DateTime.UtcNow.AddMinutes(10.0);
                }
            }

            /// <summary>
            /// Settles each in_flight item using only ledger outcomes recorded at or after that
            /// item's attempt start. Earlier outcomes are ignored as stale.
            /// </summary>
            private static void ReconcileInFlight(ProgramCore.OfficialQueryJob job, ProgramCore.PatentLedger ledger)
            {
                foreach (ProgramCore.OfficialQueryItem item in from value in job.Items
                                                               where value.Status == "in_flight"
                                                               select value)
                {
                    ProgramCore.PatentRecord patent = ledger.Patents.FirstOrDefault((ProgramCore.PatentRecord p) => ProgramCore.PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == item.ApplicationNumber);
                    // An item with no recorded attempt start falls back to the job's creation
                    // time.
                    DateTime attemptStart = item.AttemptStartedAtUtc ?? job.CreatedAtUtc;
                    // DateTime.MinValue marks "no outcome in this attempt". A patent missing from
                    // the ledger leaves both values at MinValue and ends as unknown.
                    DateTime verified = ((patent != null && patent.LastVerifiedAtUtc.HasValue && patent.LastVerifiedAtUtc.Value >= attemptStart) ? patent.LastVerifiedAtUtc.Value : DateTime.MinValue);
                    DateTime failed = ((patent != null && patent.LastQueryErrorAtUtc.HasValue && patent.LastQueryErrorAtUtc.Value >= attemptStart) ? patent.LastQueryErrorAtUtc.Value : DateTime.MinValue);
                    // A success wins ties. Example: start 10:00, verified 10:05 and error 10:03
                    // gives succeeded; with the error at 10:06 instead, the item fails.
                    if (verified > DateTime.MinValue && verified >= failed)
                    {
                        item.Status = "succeeded";
                        item.ResultCode = "reconciled_success";
                    }
                    else if (failed > DateTime.MinValue)
                    {
                        // Reached only when failed is above MinValue, which requires a ledger
                        // record, so patent is non-null here.
                        item.Status = "failed";
                        item.ResultCode = (patent.LastQueryError ?? "unknown");
                    }
                    else
                    {
                        // Unknown items are treated as failures later by the retry selection in
                        // CreateJobCore.
                        item.Status = "unknown";
                        item.ResultCode = "interrupted_unknown";
                    }
                    // Every reconciled item gets a finish time, whatever its outcome.
                    item.FinishedAtUtc = DateTime.UtcNow;
                }
            }

            /// <summary>
            /// Runs items one at a time, reloading stored state on each pass so changes written
            /// elsewhere are seen between items. Parallel jobs go to RunParallelAsync instead.
            /// </summary>
            private async Task<ProgramCore.OfficialQueryProgress> RunLoopAsync(string jobId)
            {
                if (stateStore.Load().Job.SettingsSnapshot.ParallelAccounts)
                {
                    return await RunParallelAsync(jobId).ConfigureAwait(continueOnCapturedContext: false);
                }
                while (true)
                {
                    // Checks run in order: cancel flag, job identity, cancelling status, completed
                    // or blocked, pausing status, pause flag.
                    if (cancelRequested)
                    {
                        return FinishJob(jobId, "cancelled", true);
                    }
                    ProgramCore.OfficialQueryState current = stateStore.Load();
                    // A job that was replaced or removed stops the loop with an error instead of
                    // querying for the wrong job.
                    if (current.Job == null || current.Job.Id != jobId)
                    {
                        throw new InvalidOperationException("查询任务状态已变化，已停止继续请求。");
                    }
                    if (current.Job.Status == "cancelling")
                    {
                        return FinishJob(jobId, "cancelled", true);
                    }
                    // Completed and blocked jobs return their progress as they are, without going
                    // through FinishJob.
                    if (current.Job.Status == "completed" || current.Job.Status == "blocked")
                    {
                        return ProgramCore.OfficialQueryProgress.FromState(current, true);
                    }
                    if (current.Job.Status == "pausing")
                    {
                        return FinishJob(jobId, "paused", false);
                    }
                    if (pauseRequested)
                    {
                        return FinishJob(jobId, "paused", false);
                    }
                    // Takes the first pending item in the order set when the job was created.
                    ProgramCore.OfficialQueryItem next = current.Job.Items.FirstOrDefault((ProgramCore.OfficialQueryItem item) => item.Status == "pending");
                    if (next == null)
                    {
                        // When nothing is pending, a scheduled automatic recheck restarts the
                        // loop; otherwise the job finishes as completed.
                        if (TryScheduleAutomaticRecheck(jobId))
                        {
                            continue;
                        }
                        return FinishJob(jobId, "completed", false);
                    }
                    // When this returns true, the loop starts over with fresh state instead of
                    // querying this item.
                    if (ShouldSkipChangedItem(current.Job, next))
                    {
                        continue;
                    }
                    // No pacing time means no wait. After a wait the loop starts over, so pause,
                    // cancel and status are checked again before the query.
                    DateTime delayUntil = NextAllowedAtUtc(current) ?? DateTime.MinValue;
                    if (DateTime.UtcNow < delayUntil)
                    {
                        await WaitWithControlAsync(delayUntil).ConfigureAwait(continueOnCapturedContext: false);
                        continue;
                    }
                    // The item is marked in_flight only if the job is still running, still the
                    // same job, and no pause or cancel was requested. AttemptStartedAtUtc is what
                    // ReconcileInFlight and the fee-stage check in CreateJobCore compare against.
                    ProgramCore.OfficialQueryState markState = UpdateState(delegate (ProgramCore.OfficialQueryState state)
                    {
                        if (!pauseRequested && !cancelRequested && state.Job != null && !(state.Job.Id != jobId) && !(state.Job.Status != "running"))
                        {
                            ProgramCore.OfficialQueryItem candidate = FindPending(state, jobId, next.ApplicationNumber);
                            candidate.Status = "in_flight";
                            candidate.AttemptStartedAtUtc = DateTime.UtcNow;
                            state.Job.UpdatedAtUtc = DateTime.UtcNow;
                        }
                    }, false);
                    // The item is read back from the stored result. If the guard refused to mark
                    // it, nothing is queried and the next pass handles the reason.
                    ProgramCore.OfficialQueryItem started = ((markState.Job == null) ? null : markState.Job.Items.FirstOrDefault((ProgramCore.OfficialQueryItem item) => item.ApplicationNumber == next.ApplicationNumber));
                    if (started != null && !(started.Status != "in_flight"))
                    {
                        diagnosticAttemptedCount++;
                        RecordItem(markState.Job, started, "item_started", null, null);
                        Publish(markState);
                        // QueryOneAsync gets its own copy of the job's settings snapshot, and the
                        // loop waits for it before choosing the next item.
                        await QueryOneAsync(jobId, next.ApplicationNumber, markState.Job.SettingsSnapshot.Copy()).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
            }
        }
    }
}
