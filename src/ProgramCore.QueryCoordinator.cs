/*
 * The coordinator's construction, its shared fields and its public entry points. The top
 * coordinator is built by the window and the automatic run with the ledger store and the query
 * delegate; a lane coordinator is built by RunParallelAsync for one account and shares the
 * parent's stores, diagnostics, scheduler and worker lock. Every state change goes through
 * UpdateState, which measures the job's running time. StartAsync and RunInBackgroundAsync hold the
 * worker lock for the whole run, like ResumeAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryCoordinator
        {
            private readonly PatentStore store;
            private readonly OfficialQueryStateStore stateStore;
            private readonly Func<string, OfficialQuerySettings, CancellationToken, Task<CnipaFeeQueryResult>> queryAsync;
            private readonly OfficialQueryDiagnostics diagnostics;
            private readonly OfficialHttpScheduler httpScheduler;
            private readonly string workerLockPath;
            private readonly object gate = new object();
            private readonly SynchronizationContext callbackContext;
            // Set only on a lane: the coordinator that built it and the account it queries for.
            private readonly OfficialQueryCoordinator parent;
            private readonly string laneAccountId;
            private TaskCompletionSource<bool> idle = CompletedIdle();
            private bool running;
            private bool ownsWorker;
            private bool ownerClosed;
            private volatile bool pauseRequested;
            private volatile bool cancelRequested;
            private string diagnosticOperation = "";
            private bool? diagnosticAcknowledgeBlock;
            private int diagnosticAttemptedCount;
            private bool diagnosticRunFailed;
            private string diagnosticInterruptionDecision = "";
            private CancellationTokenSource activeRequest;
            private OfficialQueryCoordinator[] lanes;
            private OfficialRequestContext requestScope;
            private string currentStage = "";
            private OfficialQueryJob latestJob;

            /// <summary>
            /// Raised after every published state change; handlers run on the synchronization
            /// context that was current when the coordinator was built.
            /// </summary>
            public event Action<OfficialQueryProgress> ProgressChanged;

            /// <summary>
            /// The query state, diagnostics, request pacing and worker lock all live in the
            /// ledger's data directory, so every window and the automatic run share them.
            /// </summary>
            public OfficialQueryCoordinator(PatentStore store, Func<string, OfficialQuerySettings, CancellationToken, Task<CnipaFeeQueryResult>> queryAsync)
            {
                this.store = store;
                this.queryAsync = queryAsync;
                stateStore = new OfficialQueryStateStore(store.DataDirectory);
                diagnostics = new OfficialQueryDiagnostics(store.DataDirectory);
                httpScheduler = new OfficialHttpScheduler(store.DataDirectory, null);
                workerLockPath = Path.Combine(store.DataDirectory, "official-query-worker.lock");
                callbackContext = SynchronizationContext.Current;
            }

            /// <summary>
            /// A lane runs inside its parent's run: it is marked running until RunParallelAsync
            /// clears it, and its progress is published through the parent, whose subscribers
            /// are the window's.
            /// </summary>
            private OfficialQueryCoordinator(OfficialQueryCoordinator parent, string laneAccountId)
            {
                this.parent = parent;
                this.laneAccountId = laneAccountId;
                store = parent.store;
                stateStore = parent.stateStore;
                queryAsync = parent.queryAsync;
                diagnostics = parent.diagnostics;
                httpScheduler = parent.httpScheduler;
                workerLockPath = parent.workerLockPath;
                diagnosticOperation = parent.diagnosticOperation;
                running = true;
                ProgressChanged += delegate { parent.Publish(parent.stateStore.Load()); };
            }

            /// <summary>
            /// The job most recently published or read by GetProgress, or null before either.
            /// </summary>
            public OfficialQueryJob LatestJob { get { return latestJob; } }

            /// <summary>
            /// True while any window or process holds the worker lock, this one included.
            /// </summary>
            public bool WorkerActive { get { return IsWorkerActive(); } }

            public OfficialQuerySettings LoadSettings()
            {
                return stateStore.Load().Settings;
            }

            public OfficialQueryJob ReadJob()
            {
                return stateStore.Load().Job;
            }

            /// <summary>
            /// Reads the stored state; account stages show live request stages only while a
            /// worker holds the lock.
            /// </summary>
            public OfficialQueryProgress GetProgress()
            {
                OfficialQueryState state = stateStore.Load();
                latestJob = state.Job;
                OfficialQueryProgress progress = OfficialQueryProgress.FromState(state, IsWorkerActive());
                ApplyCurrentStage(progress);
                progress.NextAllowedAtUtc = NextAllowedAtUtc(state);
                return progress;
            }

            /// <summary>
            /// Every write of the query state passes here. The job's running time is measured on
            /// each write; recoverTime closes an interval left open by a run that ended without
            /// settling it at its last observed time, as a resume does.
            /// </summary>
            private OfficialQueryState UpdateState(Action<OfficialQueryState> update, bool recoverTime)
            {
                return stateStore.Update(update, true, recoverTime);
            }

            /// <summary>
            /// Creates the job and runs it to its end under the worker lock. A job that the
            /// policy created already completed returns at once from the loop.
            /// </summary>
            public Task<OfficialQueryProgress> StartAsync(OfficialQueryMode mode, string[] applicationNumbers, bool force, bool retryFailures, bool? feesOnly = null)
            {
                return RunPreparedAsync(BeginRun("start", null, mode, force), () => CreateJobCore(mode, applicationNumbers, force, retryFailures, feesOnly));
            }

            /// <summary>
            /// The automatic run either resumes the stored job in the background, when
            /// CanResumeInBackground allowed it, or starts the smart (due) check of the ledger.
            /// </summary>
            public Task<OfficialQueryProgress> RunInBackgroundAsync(bool resume)
            {
                if (!resume) return StartAsync(OfficialQueryMode.Due, null, false, false);
                return RunPreparedAsync(BeginRun("resume", false), () => PrepareResumeCore(false, true));
            }

            /// <summary>
            /// Prepares the job's state off the caller's thread, publishes it and runs the queue,
            /// all under the worker lock taken by BeginRun, which is released when the run ends.
            /// </summary>
            private async Task<OfficialQueryProgress> RunPreparedAsync(FileStream workerLock, Func<OfficialQueryState> prepare)
            {
                try
                {
                    OfficialQueryState state = await Task.Run(prepare).ConfigureAwait(false);
                    Publish(state);
                    return await RunLoopAsync(state.Job.Id).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    RecordRunException(exception);
                    throw;
                }
                finally
                {
                    EndRun(workerLock);
                }
            }

            /// <summary>
            /// Asked by the automatic run before it decides to query: the stored job must be
            /// eligible for a background resume and no worker may be running.
            /// </summary>
            public bool CanResumeInBackground()
            {
                return BackgroundResumeEligible(stateStore.Load(), DateTime.UtcNow, false);
            }

            /// <summary>
            /// A background resume takes only an interrupted job (still "running" with no worker)
            /// or a blocked one whose site wait has ended and whose block reason is retryable
            /// without the user, and at most three times per job. workerHeld is true when the
            /// caller already holds the worker lock, so the lock is not probed again.
            /// </summary>
            private bool BackgroundResumeEligible(OfficialQueryState state, DateTime now, bool workerHeld)
            {
                OfficialQueryJob job = state.Job;
                if (job == null || IsTerminal(job.Status) || job.AutomaticResumeAttempts >= 3) return false;
                if (!workerHeld && IsWorkerActive()) return false;
                if (job.Status == "running") return true;
                if (job.Status != "blocked") return false;
                if (job.BlockUntilUtc.HasValue && now < job.BlockUntilUtc.Value) return false;
                return BackgroundRetryable(job.BlockReason, state.Settings.AutoLoginRecovery, job.BlockUntilUtc.HasValue);
            }

            /// <summary>
            /// The earliest time a background-resumed job may send its next request: the cooldown
            /// of 30, 60 then 120 seconds for the job's first, second and third background resume,
            /// or the end of a site wait still kept on the job or on the shared rate limit if later.
            /// </summary>
            private static DateTime BackgroundResumeAtUtc(OfficialQueryState state)
            {
                int attempts = state.Job == null ? 0 : state.Job.AutomaticResumeAttempts;
                DateTime at = DateTime.UtcNow.AddSeconds(30 << attempts);
                if (state.Job != null && state.Job.BlockUntilUtc.HasValue && state.Job.BlockUntilUtc.Value > at) at = state.Job.BlockUntilUtc.Value;
                if (state.RateLimitUntilUtc.HasValue && state.RateLimitUntilUtc.Value > at) at = state.RateLimitUntilUtc.Value;
                return at;
            }

            /// <summary>
            /// A failure may be retried without the user when the login rules allow an automatic
            /// resume, when it is transient, or when it was a timed site or account wait.
            /// </summary>
            private static bool BackgroundRetryable(string code, bool autoLoginRecovery, bool timed)
            {
                return OfficialLoginStates.CanResumeAutomatically(code, autoLoginRecovery)
                    || IsRecoverableFailure(code)
                    || (timed && (code == "rate_limited" || code == "account_pool_limited"));
            }

            /// <summary>
            /// Requeues the last item that failed with the job's browser block reason, keeping its
            /// completed stages and account history. Returns false when no such item exists.
            /// </summary>
            private static bool RequeueTargetRecovery(OfficialQueryJob job)
            {
                OfficialQueryItem item = job.Items.LastOrDefault(i => i.Status == "failed" && i.ResultCode == job.BlockReason);
                if (item == null) return false;
                item.Status = "pending";
                item.ResultCode = "";
                item.FinishedAtUtc = null;
                return true;
            }

            /// <summary>
            /// Requeues the items that stopped the job for authentication: those that failed with
            /// the block reason or an authentication code. loginRetry keeps a trigger on each item
            /// so the next query logs in again; verifyOnly makes it only check the session.
            /// </summary>
            private static void RequeueAuthentication(OfficialQueryJob job, bool loginRetry, bool verifyOnly)
            {
                foreach (OfficialQueryItem item in job.Items.Where(i => i.Status == "failed" && (i.ResultCode == job.BlockReason || OfficialLoginStates.IsAuthentication(i.ResultCode))))
                {
                    if (string.IsNullOrEmpty(item.AuthenticationTrigger)) item.AuthenticationTrigger = item.ResultCode;
                    item.Status = "pending";
                    item.ResultCode = "";
                    item.FinishedAtUtc = null;
                    item.AuthenticationRetryOnly = verifyOnly;
                    item.AuthenticationRecheckRequested = loginRetry || verifyOnly;
                }
            }
        }
    }
}
