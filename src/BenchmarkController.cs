/*
 * Serves administrator-only JSON endpoints that report benchmark readiness, list chat models and
 * tasks, and start, cancel, recover, list, delete and purge runs, plus a leaderboard. Every action
 * first passes OnActionExecuting, which applies the base gate, then the administrator check, then
 * the feature check. Actions refuse a request by throwing: OnException turns ArgumentException
 * into 400 and InvalidOperationException into 409, with the exception message as the reply. Run
 * state is read from the SQL store, while starting, cancelling and recovering go through the run
 * service. Task manifest reads share one short-lived cached build made with security disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using Ixrovik.Benchmark.Services;
using Ixrovik.Services;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;

namespace Ixrovik.Benchmark
{
    /// <summary>
    /// Request body for start; its fields are passed unchanged to the run service, which does any
    /// validation.
    /// </summary>
    public sealed class StartBenchmarkRequest
    {
        public Guid ModelItemId { get; set; }
        /// <summary>
        /// The default of 1 applies only when the bound request leaves RunCount out.
        /// </summary>
        public int RunCount { get; set; } = 1;
        public Guid[] TaskIds { get; set; }
        public bool AllowUnknownCost { get; set; }
    }

    public sealed class BenchmarkRunRequest
    {
        public Guid RunId { get; set; }
    }

    public sealed class BenchmarkRecoveryRequest
    {
        /// <summary>
        /// A null RunId, or a missing request body, reaches RecoverAsync as null.
        /// </summary>
        public Guid? RunId { get; set; }
    }

    public sealed class BenchmarkPurgeRequest
    {
        /// <summary>
        /// Null or negative values count as zero days in purge, which sets the cutoff to the
        /// current time.
        /// </summary>
        public int? OlderThanDays { get; set; }
        public bool DeleteAgents { get; set; }
    }

    /// <summary>
    /// With session state disabled, ASP.NET's per-session lock does not make concurrent requests
    /// from one browser wait on each other.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public sealed class BenchmarkController : BaseController
    {
        /// <summary>
        /// Passed to BuildCached as its cache lifetime, so repeated status, tasks and leaderboard
        /// polls can reuse one manifest build.
        /// </summary>
        private static readonly TimeSpan ReadManifestTtl = TimeSpan.FromSeconds(5);
        private readonly BenchmarkSqlStore store;
        private readonly BenchmarkRunService runsService;
        private readonly BenchmarkEnvironmentService environment;
        private readonly BenchmarkFingerprintService fingerprints;
        private readonly IAgentRepository agents;

        public BenchmarkController(
            BenchmarkSqlStore store,
            BenchmarkRunService runsService,
            BenchmarkEnvironmentService environment,
            BenchmarkFingerprintService fingerprints,
            IAgentRepository agents,
            ControllerGate controllerGate = null)
            : base(controllerGate)
        {
            this.store = store;
            this.runsService = runsService;
            this.environment = environment;
            this.fingerprints = fingerprints;
            this.agents = agents;
        }

        protected override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);
            // The base gate has already produced a response, such as a denial, and that response
            // must not be overwritten.
            if (context.Result != null) return;
            // The administrator check runs before the feature check, so a non-administrator gets
            // 403 whatever the feature state.
            if (!EnsureAdministrator()) context.Result = ErrorResult(HttpStatusCode.Forbidden, "Administrator access required.");
            else EnsureFeature("ai");
        }

        protected override void OnException(ExceptionContext context)
        {
            // ArgumentNullException derives from ArgumentException, so it also becomes 400; all
            // other exception types fall through to the base handler.
            if (context.Exception is InvalidOperationException || context.Exception is ArgumentException)
            {
                context.Result = ErrorResult(context.Exception is ArgumentException ? HttpStatusCode.BadRequest : HttpStatusCode.Conflict, context.Exception.Message);
                context.ExceptionHandled = true;
                return;
            }

            base.OnException(context);
        }

        [HttpGet]
        public async Task<ActionResult> status()
        {
            // Missing tables gate the rest: with any table missing, the runs and recovery lists
            // are empty and the store is not queried for them.
            var missing = await store.GetMissingTablesAsync();
            string suiteHash = null;
            string preparationError = null;
            try
            {
                // A failed manifest build does not fail status; its message appears as
                // Prepared.Error and forces Ready to false.
                using (new SecurityDisabler())
                    suiteHash = fingerprints.BuildCached(ReadManifestTtl).Hash();
            }
            catch (Exception ex)
            {
                preparationError = ex.Message;
            }
            // Only the first 500 rows returned by ListRunsAsync are searched for the active run
            // and the queued runs.
            var runs = missing.Count == 0 ? await store.ListRunsAsync(0, 500) : new List<BenchmarkRun>();
            var recovery = missing.Count == 0 ? await store.GetTasksAwaitingRecoveryAsync() : new List<BenchmarkTaskResult>();
            return JsonResult(new BenchmarkStatusResponse
            {
                Installed = true,
                Version = typeof(Init).Assembly.GetName().Version.ToString(),
                MigrationsApplied = missing.Count == 0,
                MissingTables = missing,
                Prepared = new BenchmarkPreparationStatus { Ready = missing.Count == 0 && preparationError == null && environment.Prepared(), Error = preparationError },
                RunnerUser = environment.RunnerUser,
                SuiteHash = suiteHash,
                ActiveRun = runs.FirstOrDefault(r => r.Status == RunStatus.Running),
                QueuedRuns = runs.Where(r => r.Status == RunStatus.Queued),
                TasksAwaitingRecovery = recovery.Where(t => !t.KeptUntil.HasValue).ToList()
            });
        }

        [HttpPost]
        public async Task<ActionResult> prepare()
        {
            // Preparation is refused with 409 "run-active" while any run is running.
            if (await store.HasRunningRunAsync()) throw new InvalidOperationException("run-active");
            var messages = environment.Prepare();
            return JsonResult(new BenchmarkPrepareResponse { Prepared = environment.Prepared(), Messages = messages });
        }

        [HttpGet]
        public ActionResult models()
        {
            using (new SecurityDisabler())
            {
                // Each item under this settings root is offered only if it is a chat model whose
                // AI model has a provider type.
                var root = BenchmarkFixtureService.Master.GetItem("/sitecore/system/Ixrovik/Settings/Ai Models");
                var models = new List<BenchmarkModelResponse>();
                foreach (Item item in BenchmarkFixtureService.Tree(root))
                {
                    try
                    {
                        if (!BenchmarkFingerprintService.IsChatModel(item))
                            continue;

                        var aiModel = ClassicAiModels.FromItem(item);
                        if (string.IsNullOrWhiteSpace(aiModel?.ProviderType))
                            continue;

                        // GetPricingFromAiModel is called twice, once for HasPricing and once for
                        // Pricing. ConfigFingerprint hashes the item's model configuration.
                        models.Add(new BenchmarkModelResponse
                        {
                            Id = item.ID.Guid,
                            Name = aiModel.Name,
                            ProviderName = aiModel.ProviderName,
                            SupportsImageInput = BenchmarkFingerprintService.SupportsImageInput(item),
                            HasPricing = TokenCostCalculator.GetPricingFromAiModel(aiModel) != null,
                            Pricing = TokenCostCalculator.GetPricingFromAiModel(aiModel),
                            ConfigFingerprint = Fingerprint.Hash(fingerprints.ModelConfiguration(item))
                        });
                    }
                    catch (Exception ex)
                    {
                        TraceLogResolver.Resolve().Error<BenchmarkController>("Skipping benchmark model candidate " + item.ID + ": " + ex.Message, ex);
                        // A malformed candidate must not hide other valid models.
                    }
                }
                return JsonResult(new BenchmarkModelsResponse { Models = models });
            }
        }

        [HttpGet]
        public ActionResult tasks()
        {
            using (new SecurityDisabler())
            {
                // Tasks and SuiteHash come from the same manifest instance, so the hash always
                // matches the listed tasks.
                var manifest = fingerprints.BuildCached(ReadManifestTtl);
                return JsonResult(new BenchmarkTasksResponse { Tasks = manifest.Tasks, SuiteHash = manifest.Hash() });
            }
        }

        [HttpPost]
        public async Task<ActionResult> start(StartBenchmarkRequest request)
        {
            if (request == null) throw new ArgumentException("A request is required.");
            // The current Sitecore user's name is passed to the run service as the acting user.
            var data = await runsService.StartAsync(request.ModelItemId, request.RunCount, request.TaskIds, request.AllowUnknownCost, Sitecore.Context.User.Name);
            // Replies 202 Accepted instead of the default 200.
            Response.StatusCode = (int)HttpStatusCode.Accepted;
            return JsonResult(data);
        }

        [HttpPost]
        public async Task<ActionResult> cancel(BenchmarkRunRequest request)
        {
            if (request == null) throw new ArgumentException("A request is required.");
            await runsService.CancelAsync(request.RunId, Sitecore.Context.User.Name);
            // The status is read again from the store after cancelling, and it is null when no run
            // has that id.
            return JsonResult(new BenchmarkCancelResponse { Cancelled = true, Status = (await store.GetRunAsync(request.RunId))?.Status });
        }

        [HttpGet]
        public async Task<ActionResult> runs(int skip = 0, int take = 25, Guid? modelItemId = null, string status = null)
        {
            // Total uses the same model and status filters as the page, so clients can work out
            // paging from skip, take and Total.
            return JsonResult(new BenchmarkRunsResponse
            {
                Runs = await store.ListRunsAsync(skip, take, modelItemId, status),
                Total = await store.CountRunsAsync(modelItemId, status)
            });
        }

        [HttpGet]
        public async Task<ActionResult> run(Guid runId)
        {
            // Run is null for an unknown id; Tasks is whatever the store returns for that id.
            return JsonResult(new BenchmarkRunResponse
            {
                Run = await store.GetRunAsync(runId),
                Tasks = await store.GetTaskResultsAsync(runId)
            });
        }

        [HttpPost]
        public async Task<ActionResult> recover(BenchmarkRecoveryRequest request)
        {
            return JsonResult(await runsService.RecoverAsync(request?.RunId));
        }

        [HttpPost]
        public async Task<ActionResult> deleteRun(BenchmarkRunRequest request)
        {
            if (request == null) throw new ArgumentException("A request is required.");
            // A false result becomes 409 carrying the refusal reasons in the message.
            var deleted = await store.DeleteRunAsync(request.RunId);
            if (!deleted) throw new InvalidOperationException("Run is active, needs recovery, or retains copies.");
            return JsonResult(new BenchmarkDeleteRunResponse { Deleted = true });
        }

        [HttpPost]
        public async Task<ActionResult> purge(BenchmarkPurgeRequest request)
        {
            int deletedRuns = 0;
            int deletedAgents = 0;
            // Example: OlderThanDays 30 sets the cutoff to 30 days before now; null or -5 is
            // clamped to 0, so the cutoff is now.
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(0, request?.OlderThanDays ?? 0));
            var rows = await store.GetFinishedRunsBeforeAsync(cutoff);
            // Cutoff, Running and NeedsRecovery are checked again here, whatever the store query
            // has already filtered.
            foreach (var row in rows.Where(r => r.CompletedAt < cutoff && r.Status != RunStatus.Running && r.Status != RunStatus.NeedsRecovery))
            {
                var tasks = await store.GetTaskResultsAsync(row.RunId);
                // A run is skipped, leaving both its agents and its row in place, if any task with
                // an agent lacks confirmed shutdown or a cleanup time.
                if (tasks.Any(t => t.AgentId.HasValue && (t.ShutdownState != ShutdownState.Confirmed || !t.CleanedUpAt.HasValue)))
                    continue;
                if (request?.DeleteAgents ?? false)
                    foreach (var id in tasks.Where(t => t.AgentId.HasValue).Select(t => t.AgentId.Value))
                    {
                        // An agent is deleted only while its execution lease is held; a null lease
                        // means no delete and no count, and the lease is disposed afterwards.
                        using (var lease = await agents.TryAcquireAgentExecutionLeaseAsync(id))
                        {
                            if (lease != null && await agents.DeleteAgentAsync(id)) deletedAgents++;
                        }
                    }
                // The run is deleted even when some of its agents were not, and only successful
                // deletions are counted.
                if (await store.DeleteRunAsync(row.RunId)) deletedRuns++;
            }
            // DeletedItems is always reported as 0.
            return JsonResult(new BenchmarkPurgeResponse { DeletedRuns = deletedRuns, DeletedAgents = deletedAgents, DeletedItems = 0 });
        }

        [HttpGet]
        public async Task<ActionResult> leaderboard(string metric = null)
        {
            string suite;
            using (new SecurityDisabler()) suite = fingerprints.BuildCached(ReadManifestTtl).Hash();
            // The leaderboard is built from all completed runs together with the current suite
            // hash.
            var entries = ScoreAggregator.BuildLeaderboard(await store.GetCompletedRunsForLeaderboardAsync(), suite);
            return JsonResult(new BenchmarkLeaderboardResponse { Entries = entries, SuiteHash = suite });
        }
    }
}
