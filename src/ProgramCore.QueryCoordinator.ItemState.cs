/*
 * Holds small changes to the shared query state for one patent item and its job. Some methods act
 * directly on a state passed in. Others belong to helper objects that carry their inputs as
 * fields, and their methods are passed to Coordinator.UpdateState as callbacks. Each helper has a
 * Context pointing back at the ItemQueryContext, which supplies jobId, applicationNumber, settings
 * and the Coordinator's lane account and request scope. Item lookups go through FindInFlight with
 * the context's job and application number. Account-level changes pick the session whose AccountId
 * equals laneAccountId.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryCoordinator
        {
            internal sealed partial class ItemQueryContext
            {
                /// <summary>
                /// Resets all three re-check markers together, so the item keeps no leftover
                /// authentication retry request or trigger text.
                /// </summary>
                internal void ClearRecheckFlags(OfficialQueryState current)
                {
                    var item = FindInFlight(current, jobId, applicationNumber);
                    item.AuthenticationRetryOnly = false;
                    item.AuthenticationRecheckRequested = false;
                    item.AuthenticationTrigger = "";
                }

                /// <summary>
                /// Wraps the session in a BrowserSessionAssigner and passes its
                /// AssignBrowserSession method as the callback for UpdateState.
                /// </summary>
                internal void AssignBrowserSessionToJob(OfficialBrowserSession session)
                {
                    Coordinator.UpdateState(new BrowserSessionAssigner { session = session, Context = this }.AssignBrowserSession, false);
                }

                /// <summary>
                /// Same pattern as the session assignment: the stage is carried in a
                /// CompletedStageRecorder whose AddCompletedStage method is the UpdateState
                /// callback.
                /// </summary>
                internal void RecordCompletedStage(string savedStage)
                {
                    Coordinator.UpdateState(new CompletedStageRecorder { savedStage = savedStage, Context = this }.AddCompletedStage, false);
                }

                /// <summary>
                /// Moves the item back to pending at the coordinator's current stage. A running job
                /// is switched to pausing, and any other job status is left as it is.
                /// </summary>
                internal void MarkItemPending(OfficialQueryState state)
                {
                    var item = FindInFlight(state, jobId, applicationNumber);
                    item.Status = "pending";
                    item.Stage = Coordinator.currentStage;
                    if (state.Job.Status == "running")
                    {
                        state.Job.Status = "pausing";
                    }
                }
            }

            /// <summary>
            /// Carries the outcome of a failed query for one item. Its flags decide below whether
            /// the lane account is blocked and whether timed retries are scheduled.
            /// </summary>
            internal sealed class FailedQueryHandler
            {
                public HashSet<string> retriedStages;
                public CnipaFeeQueryResult query;
                public bool suspendAccount;
                public string errorCode;
                public bool blocked;
                public bool applied;
                public ItemQueryContext Context;

                internal void ApplyLoginRecoveryBlock(OfficialQueryState current)
                {
                    // LINQ First throws if no session matches, so the lane's account must already
                    // be present in AccountSessions.
                    var session = current.Job.AccountSessions.First(s => s.AccountId == Context.Coordinator.laneAccountId);
                    session.QueryBlockReason = query.LoginRecoveryState;
                    session.RecoveryNotBeforeUtc = null;
                    session.RecoveryItemNumber = "";
                }

                internal void ScheduleRetries(OfficialQueryState state)
                {
                    var item = FindInFlight(state, Context.jobId, Context.applicationNumber);
                    // Blocks the lane account with errorCode and first clears any earlier recovery
                    // time and item.
                    if (suspendAccount)
                    {
                        var session = state.Job.AccountSessions.First(s => s.AccountId == Context.Coordinator.laneAccountId);
                        session.QueryBlockReason = errorCode;
                        session.RecoveryNotBeforeUtc = null;
                        session.RecoveryItemNumber = "";
                        // Recovery is scheduled only when not blocked, auto recovery is on, fewer
                        // than two attempts were made and CanRetryAccountFailure allows it.
                        // Otherwise the account stays blocked with no recovery time.
                        if (!blocked && Context.settings.AutoLoginRecovery && session.RecoveryAttempts < 2 && CanRetryAccountFailure(query, Context.Coordinator.requestScope))
                        {
                            // The first attempt waits at least 30 seconds and later ones at least
                            // 90, raised to RetryAfterSeconds when that is larger. For example,
                            // with one attempt made and RetryAfterSeconds 60, the wait is max(90,
                            // 60) = 90 seconds. A missing value counts as 0.
                            session.RecoveryNotBeforeUtc = DateTime.UtcNow.AddSeconds(Math.Max(session.RecoveryAttempts == 0 ? 30 : 90, query.RetryAfterSeconds.GetValueOrDefault()));
                            session.RecoveryItemNumber = Context.applicationNumber;
                        }
                    }
                    // Eligibility is recomputed on every call, so an earlier true becomes false
                    // once any condition fails, such as AutoRecheckUsed being set.
                    item.AutoRecheckEligible = !applied && !blocked && !item.AutoRecheckUsed && CanRetryTransient(query) && !query.Success && !Context.Coordinator.requestScope.UnknownTransport;
                    if (item.AutoRecheckEligible)
                    {
                        // The wait is at least 30 seconds: RetryAfterSeconds of 45 gives 45, while
                        // 10 or none gives 30. When the item is not eligible, RetryNotBeforeUtc is
                        // left unchanged.
                        item.RetryNotBeforeUtc = DateTime.UtcNow.AddSeconds(Math.Max(30, query.RetryAfterSeconds.GetValueOrDefault()));
                    }
                }
            }

            internal sealed class StagePhaseUpdater
            {
                public string phase;
                public ItemQueryContext Context;

                internal void ApplyStage(OfficialQueryState current)
                {
                    // Unlike the FindInFlight callers, this does nothing if the job id differs,
                    // the item is missing or its status is not in_flight. A late stage update
                    // therefore cannot overwrite an item in another status.
                    if (current.Job != null && current.Job.Id == Context.jobId)
                    {
                        var item = current.Job.Items.FirstOrDefault(i => i.ApplicationNumber == Context.applicationNumber);
                        if (item != null && item.Status == "in_flight")
                        {
                            item.Stage = phase;
                        }
                    }
                }
            }

            internal sealed class BrowserSessionAssigner
            {
                public OfficialBrowserSession session;
                public ItemQueryContext Context;

                internal void AssignBrowserSession(OfficialQueryState current)
                {
                    if (current.Job == null || current.Job.Id != Context.jobId)
                    {
                        return;
                    }
                    // Without a parent coordinator the session belongs to the job itself. With
                    // one, it goes to the lane account's session entry, and First throws if that
                    // entry is absent.
                    if (Context.Coordinator.parent == null)
                    {
                        current.Job.BrowserSession = session;
                    }
                    else
                    {
                        current.Job.AccountSessions.First(s => s.AccountId == Context.Coordinator.laneAccountId).Session = session;
                    }
                }
            }

            internal sealed class CompletedStageRecorder
            {
                public string savedStage;
                public ItemQueryContext Context;

                internal void AddCompletedStage(OfficialQueryState current)
                {
                    var item = FindInFlight(current, Context.jobId, Context.applicationNumber);
                    // Creates the list on first use and skips duplicates, so recording the same
                    // stage twice leaves one entry.
                    if (item.CompletedStages == null) item.CompletedStages = new List<string>();
                    if (!item.CompletedStages.Contains(savedStage)) item.CompletedStages.Add(savedStage);
                }
            }

            internal sealed class RetryWaitContext
            {
                public DateTime retryAt;
                public DateTime finished;
                public FailedQueryHandler FailureHandler;

                internal void ApplyTransientRetryState(OfficialQueryState state)
                {
                    // ToList copies the retried stages into a new list, so the item does not hold
                    // the handler's HashSet.
                    FindInFlight(state, FailureHandler.Context.jobId, FailureHandler.Context.applicationNumber).TransientRetriedStages = FailureHandler.retriedStages.ToList();
                    FindInFlight(state, FailureHandler.Context.jobId, FailureHandler.Context.applicationNumber).RetryNotBeforeUtc = retryAt;
                    // One finish time stamps both the state's last finished request and the job's
                    // update time.
                    state.LastRequestFinishedAtUtc = finished;
                    state.Job.UpdatedAtUtc = finished;
                }
            }
        }
    }
}
