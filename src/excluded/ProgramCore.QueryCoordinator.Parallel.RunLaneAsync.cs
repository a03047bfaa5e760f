/*
 * Moved out of the build unchanged from ProgramCore.QueryCoordinator.Parallel.cs (OfficialQueryCoordinator.RunLaneAsync).
 * This lane body reads item and state members that exist nowhere (AssignedAccountId,
 * OfficialAccountSession.StatusReady, ParallelWindowRequests, ParallelEnabled, ExperienceProfile,
 * RequestSecondsMinimum, NextRequestAllowedAtUtc, ChinaFirstAuthenticatedSuccessAtUtc,
 * OfficialRiskGroup, item StartedAtUtc, the "success" item status) and is a second copy of the
 * lane run that the existing LaneFilterScope / ClaimScope / LaneRecoveryScope classes carry; the
 * built lane run is in ProgramCore.QueryCoordinator.Item.cs.
 */
namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryCoordinator
        {
            /// <summary>
            /// Loops until this lane has no claimable work, the job leaves running, or pause or
            /// cancel is requested. It returns rather than throwing for normal stops so
            /// RunParallelAsync can judge the combined result.
            /// </summary>
            private async Task RunLaneAsync(string jobId)
            {
                try {
                    // Every pass reloads state, because other lanes and the waits below change it
                    // between iterations.
                    while (!pauseRequested && !cancelRequested) {
                        OfficialQueryState state = stateStore.Load();
                        if (state.Job == null || state.Job.Id != jobId) throw new InvalidOperationException("并行任务已变化。");
                        if (state.Job.Status != "running") return;
                        OfficialAccountSession session = state.Job.AccountSessions.First(s => s.AccountId == accountId);
                        // A blocked session either waits for its scheduled recovery or, without a
                        // schedule or after two attempts, ends the lane and leaves its items
                        // pending for the job-level blocked decision.
                        if (!string.IsNullOrEmpty(session.QueryBlockReason)) {
                            if (!session.RecoveryNotBeforeUtc.HasValue || session.RecoveryAttempts >= 2) return;
                            await WaitWithControlAsync(session.RecoveryNotBeforeUtc.Value).ConfigureAwait(false);
                            bool recovered = false;
                            // The conditions are checked again inside the update because the wait
                            // may have ended early or another writer may have cleared the block.
                            // For example, attempts at 0 with the recovery time passed becomes
                            // attempts 1 with the block cleared. A third block with attempts at 2
                            // ends the lane at the check above.
                            OfficialQueryState afterRecovery = UpdateState(current => {
                                OfficialAccountSession recovering = current.Job.AccountSessions.First(s => s.AccountId == accountId);
                                if (string.IsNullOrEmpty(recovering.QueryBlockReason)) return;
                                if (pauseRequested || cancelRequested || current.Job.Status != "running" || !recovering.RecoveryNotBeforeUtc.HasValue || DateTime.UtcNow < recovering.RecoveryNotBeforeUtc.Value || recovering.RecoveryAttempts >= 2) return;
                                recovering.RecoveryAttempts++; recovering.ConsecutiveOutcomeMismatches = 0; recovering.ConsecutiveBridgeTimeouts = 0;
                                // Notes the first pending item number in the whole job, not just
                                // this lane's, and resets ParallelBatchClaimed so the next claim
                                // may start a new batch.
                                recovering.RecoveryItemNumber = current.Job.Items.Where(i => i.Status == "pending").Select(i => i.ApplicationNumber).FirstOrDefault() ?? "";
                                recovering.QueryBlockReason = ""; current.Job.ParallelBatchClaimed = 0;
                                recovered = true;
                            }, notify: false);
                            if (recovered) { RecordQueue(afterRecovery.Job, "queue_transition", "account_recovery_retry", "running"); Publish(afterRecovery); }
                            continue;
                        }
                        // Only items assigned to this lane's account are considered, so lanes
                        // never compete for the same item.
                        OfficialQueryItem next = state.Job.Items.FirstOrDefault(i => i.Status == "pending" && i.AssignedAccountId == accountId);
                        if (next == null) return;
                        // A skipped item has already been moved out of pending, so continuing
                        // reloads state and picks the next one.
                        if (ShouldSkipChangedItem(state.Job, next)) continue;
                        // Each wait is followed by continue instead of falling through, because a
                        // window may have been extended or the job changed while waiting.
                        if (next.RetryNotBeforeUtc.HasValue && DateTime.UtcNow < next.RetryNotBeforeUtc.Value) { await WaitWithControlAsync(next.RetryNotBeforeUtc.Value).ConfigureAwait(false); continue; }
                        if (state.Job.AutomaticRecheckNotBeforeUtc.HasValue && DateTime.UtcNow < state.Job.AutomaticRecheckNotBeforeUtc.Value) { await WaitWithControlAsync(state.Job.AutomaticRecheckNotBeforeUtc.Value).ConfigureAwait(false); continue; }
                        if (state.Job.BackgroundResumeNotBeforeUtc.HasValue && DateTime.UtcNow < state.Job.BackgroundResumeNotBeforeUtc.Value) { await WaitWithControlAsync(state.Job.BackgroundResumeNotBeforeUtc.Value).ConfigureAwait(false); continue; }
                        if (state.RateLimitUntilUtc.HasValue && DateTime.UtcNow < state.RateLimitUntilUtc.Value) { await WaitWithControlAsync(state.RateLimitUntilUtc.Value).ConfigureAwait(false); continue; }

                        string claimedNumber = null;
                        // The claim re-runs the pause, status, rate-limit and request-spacing
                        // checks on the state passed to UpdateState, so two lanes acting on the
                        // same earlier snapshot cannot both pass a stale check.
                        OfficialQueryState afterClaim = UpdateState(current => {
                            if (current.Job == null || current.Job.Id != jobId) throw new InvalidOperationException("查询任务已变化。");
                            if (pauseRequested || cancelRequested || current.Job.Status != "running" || current.Job.SettingsSnapshot == null) return;
                            if (current.RateLimitUntilUtc.HasValue && DateTime.UtcNow < current.RateLimitUntilUtc.Value) return;
                            DateTime now = DateTime.UtcNow; bool macOptimized = current.Job.SettingsSnapshot.ExperienceProfile == "mac_optimized";
                            if (current.NextRequestAllowedAtUtc.HasValue && !macOptimized && now < current.NextRequestAllowedAtUtc.Value) return;
                            OfficialQueryItem claimed = current.Job.Items.FirstOrDefault(i => i.Status == "pending" && i.AssignedAccountId == accountId && (!i.RetryNotBeforeUtc.HasValue || now >= i.RetryNotBeforeUtc.Value));
                            // No eligible item and no batch in progress while the automatic
                            // recheck window is still open means nothing is claimed yet.
                            if (claimed == null && current.Job.ParallelBatchClaimed == 0 && current.Job.AutomaticRecheckNotBeforeUtc.HasValue && now < current.Job.AutomaticRecheckNotBeforeUtc.Value) return;
                            // A batch claim needs: no eligible item for this lane, no batch in
                            // progress, no resume or recheck window set, parallel enabled, at
                            // least two sessions, all of them ready and unblocked, and at least
                            // one pending patent-group item per session. For example, three such
                            // sessions with five pending patent items start a batch of three.
                            if (claimed == null && current.Job.ParallelBatchClaimed == 0 && !current.Job.BackgroundResumeNotBeforeUtc.HasValue && !current.Job.AutomaticRecheckNotBeforeUtc.HasValue && current.Job.SettingsSnapshot.ParallelEnabled && current.Job.AccountSessions != null && current.Job.AccountSessions.Count >= 2 && current.Job.AccountSessions.All(s => s.Status == OfficialAccountSession.StatusReady) && current.Job.AccountSessions.All(s => string.IsNullOrEmpty(s.QueryBlockReason)) && current.Job.Items.Count(i => i.Status == "pending" && OfficialRiskGroup.ForNumber(i.ApplicationNumber) == "patent") >= current.Job.AccountSessions.Count) {
                                current.Job.ParallelBatchClaimed = current.Job.AccountSessions.Count;
                                foreach (OfficialAccountSession batchSession in current.Job.AccountSessions) {
                                    // Each session gets its own first eligible assigned item
                                    // marked in_flight. Sessions with none are skipped, but
                                    // ParallelBatchClaimed still holds the full session count.
                                    // Only this lane's item is returned through claimedNumber, and
                                    // the other lanes pick up their in_flight items from later
                                    // state.
                                    OfficialQueryItem assigned = current.Job.Items.FirstOrDefault(i => i.Status == "pending" && i.AssignedAccountId == batchSession.AccountId && (!i.RetryNotBeforeUtc.HasValue || now >= i.RetryNotBeforeUtc.Value));
                                    if (assigned == null) continue;
                                    assigned.Status = "in_flight"; assigned.ResultCode = ""; assigned.StartedAtUtc = now;
                                    if (OfficialRiskGroup.ForNumber(assigned.ApplicationNumber) == "patent") batchSession.ParallelWindowRequests++;
                                    if (batchSession.AccountId == accountId) claimedNumber = assigned.ApplicationNumber;
                                }
                                return;
                            }
                            // Outside a batch, a single claim is refused while any ready session
                            // has already made two patent requests in the current parallel window.
                            if (current.Job.AccountSessions != null && current.Job.AccountSessions.Any(s => s.Status == OfficialAccountSession.StatusReady && s.ParallelWindowRequests >= 2)) return;
                            if (claimed == null) return;
                            claimed.Status = "in_flight";
                            claimed.ResultCode = "";
                            claimed.StartedAtUtc = now;
                            // Sets the shared spacing for all lanes. For example, with
                            // RequestSecondsMinimum of 5, no lane may claim until five seconds
                            // after now.
                            current.NextRequestAllowedAtUtc = macOptimized ? null : new DateTime?(now.AddSeconds(current.Job.SettingsSnapshot.RequestSecondsMinimum));
                            claimedNumber = claimed.ApplicationNumber;
                        }, notify: false);
                        // Nothing was claimed because a check inside the update refused or the
                        // item was taken, so the lane polls again after 100 ms instead of
                        // spinning.
                        if (claimedNumber == null) { await Task.Delay(100).ConfigureAwait(false); continue; }
                        // The counter lives on the parent and is shared by lanes running on
                        // separate threads, hence the atomic increment.
                        Interlocked.Increment(ref parent.diagnosticAttemptedCount);
                        RecordItem(afterClaim.Job, afterClaim.Job.Items.First(value => value.ApplicationNumber == claimedNumber), "item_started");
                        Publish(afterClaim);
                        // The query receives a copy of the settings snapshot, so later changes to
                        // the stored snapshot do not affect a request already under way.
                        await QueryOneAsync(jobId, claimedNumber, afterClaim.Job.SettingsSnapshot.Copy()).ConfigureAwait(false);
                        bool suspendedSession = false;
                        OfficialQueryState afterRequest = UpdateState(current => {
                            OfficialQueryItem queried = current.Job.Items.FirstOrDefault(i => i.ApplicationNumber == claimedNumber);
                            if (queried != null && queried.Status == "success" && queried.ResultCode == "" && parent == null) current.ChinaFirstAuthenticatedSuccessAtUtc = DateTime.UtcNow;
                            OfficialAccountSession currentSession = current.Job.AccountSessions.First(s => s.AccountId == accountId);
                            // A block reason set during the query suspends this session for 90
                            // seconds. The lane then exits, and the recovery path above handles
                            // that window when the lane next runs.
                            if (!string.IsNullOrEmpty(currentSession.QueryBlockReason)) { currentSession.RecoveryNotBeforeUtc = DateTime.UtcNow.AddSeconds(90); suspendedSession = true; return; }
                            // Clears the retry time on this account's first pending item whose
                            // window has already passed, so later checks treat it as plainly
                            // pending.
                            OfficialQueryItem retryable = current.Job.Items.FirstOrDefault(i => i.Status == "pending" && i.AssignedAccountId == accountId && i.RetryNotBeforeUtc.HasValue && DateTime.UtcNow >= i.RetryNotBeforeUtc.Value);
                            if (retryable != null) retryable.RetryNotBeforeUtc = null;
                        }, notify: false);
                        if (suspendedSession) {
                            requestScope.Diagnostic(new OfficialQueryDiagnosticEvent{ EventName = "checkpoint", Stage = "session", RawState = "browser_bridge_unavailable", DecisionCode = "browser_bridge_unavailable", Outcome = "failure", WriteResult = "preserved" });
                            Publish(afterRequest);
                            return;
                        }
                    }
                } catch { pauseRequested = true; throw; }
            }
        }
    }
}
