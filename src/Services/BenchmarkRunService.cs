/*
 * Queues benchmark runs and drives each one to a final status. StartAsync checks its inputs, the
 * environment, any pending recoveries and the model, then stores one queued run per repetition and
 * wakes the worker. A five-second timer and Wake both start WorkerAsync, which claims queued runs
 * one at a time and executes them: it copies a per-run agent profile, runs the manifest's tasks
 * with ownership heartbeats, aggregates scores and broadcasts progress to administrators.
 * RecoverAsync takes the same gate, so in one process recovery never overlaps execution.
 * ReconcileAfterRestartAsync marks this instance's running runs for recovery and then starts the
 * timer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Benchmark.Services
{
  public sealed class BenchmarkRunService : IDisposable
  {
    /// <summary>
    /// The gate is static, so every instance in the process shares one slot. Callers use
    /// WaitAsync(0), so they skip instead of queueing.
    /// </summary>
    private static readonly SemaphoreSlim WorkerGate = new SemaphoreSlim(1, 1);
    private readonly BenchmarkSqlStore store;
    private readonly BenchmarkAgentRunner runner;
    private readonly BenchmarkEnvironmentService environment;
    private readonly BenchmarkFingerprintService fingerprints;
    private readonly AgentOrchestrator orchestrator;
    private readonly BenchmarkOrphanCleanup orphanCleanup;
    private readonly BenchmarkCoordinateResolver coordinates;
    private readonly Websockets websockets;
    private Timer timer;
    private bool disposed;
    /// <summary>
    /// Used to claim runs, to prove ownership in heartbeats and, after a restart, to find the runs
    /// this instance was running.
    /// </summary>
    public string InstanceId => orchestrator.GetCurrentClusterInstanceId() ?? Environment.MachineName;

    public BenchmarkRunService(BenchmarkSqlStore store, BenchmarkAgentRunner runner, BenchmarkEnvironmentService environment, BenchmarkFingerprintService fingerprints, AgentOrchestrator orchestrator, BenchmarkOrphanCleanup orphanCleanup, BenchmarkCoordinateResolver coordinates, Websockets websockets)
    { this.websockets = websockets; this.store = store; this.runner = runner; this.environment = environment; this.fingerprints = fingerprints; this.orchestrator = orchestrator; this.orphanCleanup = orphanCleanup; this.coordinates = coordinates; }

    /// <summary>
    /// The first tick comes five seconds after start, but the direct Wake call starts the worker at
    /// once.
    /// </summary>
    public void Initialize() { timer = new Timer(_ => Wake(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)); Wake(); }
    /// <summary>
    /// This is fire-and-forget. Overlapping wakes return at the gate.
    /// </summary>
    public void Wake() { if (!disposed) Task.Run((Func<Task>)WorkerAsync); }

    public async Task<StartBenchmarkResponse> StartAsync(Guid modelItemId, int runCount, Guid[] taskIds, bool allowUnknownCost, string initiatedBy)
    {
      // For example, 0 or 11 throws before the store or Sitecore is touched.
      if (runCount < 1 || runCount > 10) throw new ArgumentException("Run count must be between 1 and 10.");
      if (!environment.Prepared()) throw new InvalidOperationException("not-prepared");
      // Tasks that have KeptUntil set do not block a new start. An unresolvable pending task
      // throws with its own message; if all resolve but any remain, the start fails with
      // recovery-pending.
      var awaiting = (await store.GetTasksAwaitingRecoveryAsync()).Where(t => !t.KeptUntil.HasValue).ToList();
      foreach (var pending in awaiting) if (!coordinates.TryResolve(pending, out _, out var unresolved)) throw new InvalidOperationException(unresolved);
      if (awaiting.Count > 0) throw new InvalidOperationException("recovery-pending");
      ExperimentManifest manifest; AiModel model; JObject config;
      using (new SecurityDisabler())
      {
        var item = BenchmarkFixtureService.Master.GetItem(new ID(modelItemId));
        // The model item must exist and sit under the AI models settings folder.
        if (item == null || !BoundaryRules.Under(item.Paths.FullPath, "/sitecore/system/Ixrovik/Settings/Ai Models")) throw new ArgumentException("Select an installed model.");
        model = ClassicAiModels.FromItem(item) ?? throw new ArgumentException("Invalid model."); if (!BenchmarkFingerprintService.IsChatModel(item) || string.IsNullOrWhiteSpace(model.ProviderType)) throw new ArgumentException("Select a chat model with an installed provider.");
        // Missing pricing blocks the start unless allowUnknownCost is set. Each run also records
        // CostKnown.
        if (Ixrovik.Services.TokenCostCalculator.GetPricingFromAiModel(model) == null && !allowUnknownCost) throw new InvalidOperationException("unknown-cost");
        manifest = fingerprints.Build(taskIds);
        config = fingerprints.ModelConfiguration(item);
      }
      var batchId = Guid.NewGuid();
      var hash = manifest.Hash();
      var now = DateTime.UtcNow;
      // All runs share the batch id, manifest and hash. SequenceInBatch is 1-based, so runCount 3
      // gives 1, 2 and 3. A null taskIds marks the batch as the full suite.
      List<BenchmarkRun> runs = Enumerable.Range(0, runCount).Select(i => new BenchmarkRun
      {
        BatchId = batchId,
        SequenceInBatch = i + 1,
        SuiteHash = hash,
        ManifestJson = JsonConvert.SerializeObject(manifest),
        ModelItemId = modelItemId,
        ModelName = model.Name,
        ProviderName = model.ProviderName,
        ModelConfigFingerprint = Fingerprint.Hash(config),
        ModelConfigJson = config.ToString(Formatting.None),
        CostKnown = Ixrovik.Services.TokenCostCalculator.GetPricingFromAiModel(model) != null,
        JudgeModelItemId = (Guid?)manifest.Judge?["id"],
        JudgeModelName = (string)manifest.Judge?["name"],
        Status = RunStatus.Queued,
        CreatedAt = now,
        InitiatedBy = initiatedBy,
        IsFullSuite = taskIds == null,
        AllowUnknownCost = allowUnknownCost,
        TaskCount = manifest.Tasks.Count
      }).ToList();
      // If the store refuses to create the runs, the start fails as run-active and no wake is
      // sent.
      if (!await store.TryCreateQueuedRunsAsync(runs)) throw new InvalidOperationException("run-active");
      Wake();
      return new StartBenchmarkResponse { BatchId = batchId, RunIds = runs.Select(r => r.RunId), SuiteHash = hash };
    }

    private async Task WorkerAsync()
    {
      if (!await WorkerGate.WaitAsync(0)) return;
      try
      {
        // If any table is missing, the worker stops quietly until the next wake.
        if ((await store.GetMissingTablesAsync()).Count > 0) return;
        // Claims and executes runs one after another until none is queued or the service is
        // disposed.
        for (BenchmarkRun run; !disposed && (run = await store.TryClaimNextQueuedRunAsync(InstanceId)) != null;)
          await ExecuteAsync(run);
      }
      catch (Exception ex) { TraceLogResolver.Resolve().Error<BenchmarkRunService>("Benchmark worker failed", ex); }
      finally { WorkerGate.Release(); }
    }

    private async Task ExecuteAsync(BenchmarkRun run)
    {
      var manifest = JsonConvert.DeserializeObject<ExperimentManifest>(run.ManifestJson);
      Guid? profileId = null;
      var lost = false;
      BenchmarkSettings settings;
      using (new SecurityDisabler()) settings = BenchmarkSettings.Read(BenchmarkSettings.SettingsItem(BenchmarkFixtureService.Master));
      var lastHeartbeat = DateTime.MinValue;
      // Calls the store at most once every 30 seconds. It is also handed to the runner so long
      // tasks keep ownership. A refused heartbeat throws the exact message that the catch compares
      // against.
      async Task Heartbeat() { if (DateTime.UtcNow - lastHeartbeat < TimeSpan.FromSeconds(30)) return; if (!await store.HeartbeatAsync(run.RunId, InstanceId)) throw new InvalidOperationException("Benchmark run ownership lost."); lastHeartbeat = DateTime.UtcNow; }
      try
      {
        await Heartbeat();
        using (new SecurityDisabler())
        {
          manifest.Verify(fingerprints.Build(manifest.Tasks.Select(t => t.Id).ToArray()));
          var source = BenchmarkFixtureService.Master.GetItem(new ID(BenchmarkIds.Profile));
          var parent = BenchmarkEnvironmentService.EnsureFolder(BenchmarkIds.ProfileRunsPath, false, null);
          using (new BenchmarkDefinitionWriteScope(BenchmarkIds.ProfileRunsPath + "/" + run.RunId.ToString("N"), true))
          {
            // The copy is named by the run id in N format, inside a write scope for that same
            // path.
            var profile = source.CopyTo(parent, run.RunId.ToString("N"));
            profile.Editing.BeginEdit(); profile["Default Model"] = run.ModelItemId.ToString("B"); profile["Hidden from Overview"] = "1"; profile.Editing.EndEdit();
            profileId = profile.ID.Guid;
            // The copy's tools and instructions must equal the source's, otherwise the run fails.
            if (profile["Default Tools"] != source["Default Tools"] || profile["Instructions"] != source["Instructions"]) throw new InvalidOperationException("Run profile copy mismatch.");
          }
        }
        BenchmarkRunService.Broadcast(websockets, run);
        foreach (var task in manifest.Tasks)
        {
          // Cancellation is only checked between tasks, so a task already in progress finishes
          // first.
          if (await store.GetCancelRequestAsync(run.RunId) != null) { run.Status = RunStatus.Cancelled; break; }
          await Heartbeat();
          var result = await runner.ExecuteTaskAsync(run, task, manifest, profileId.Value, settings, Heartbeat);
          // Totals are rebuilt from every stored result each time, not incremented.
          ScoreAggregator.Aggregate(run, await store.GetTaskResultsAsync(run.RunId), manifest);
          await store.UpdateRunProgressAsync(run); BenchmarkRunService.Broadcast(websockets, run, result);
          // An agent whose shutdown is not confirmed stops the run for recovery.
          if (result.AgentId.HasValue && result.ShutdownState != ShutdownState.Confirmed) { run.Status = RunStatus.NeedsRecovery; break; }
          if (result.Status == Models.TaskStatus.Cancelled) { run.Status = RunStatus.Cancelled; run.ErrorMessage = result.ErrorMessage; break; }
        }
        // Only a run that is still Running (no break occurred) gets here. It completes only if
        // CorrectnessMax is above zero; otherwise it fails.
        if (run.Status == RunStatus.Running) run.Status = run.CorrectnessMax > 0 ? RunStatus.Completed : RunStatus.Failed;
      }
      catch (Exception ex) { lost = ex.Message == "Benchmark run ownership lost."; run.Status = RunStatus.Failed; run.ErrorMessage = ex.Message; }
      finally
      {
        // When ownership was lost nothing is written, because another instance may now own the
        // run.
        if (!lost)
        {
          var tasks = await store.GetTaskResultsAsync(run.RunId);
          // Any agent that is unconfirmed, or neither cleaned up nor kept, overrides Completed,
          // Cancelled or Failed with NeedsRecovery.
          if (tasks.Any(t => t.AgentId.HasValue && (t.ShutdownState != ShutdownState.Confirmed || (!t.CleanedUpAt.HasValue && !t.KeptUntil.HasValue)))) run.Status = RunStatus.NeedsRecovery;
          // The profile stays while recovery is pending. RecoverAsync later deletes it by path.
          if (profileId.HasValue && run.Status != RunStatus.NeedsRecovery) using (new SecurityDisabler()) using (new BenchmarkDefinitionWriteScope(BenchmarkIds.ProfileRunsPath + "/" + run.RunId.ToString("N"), true)) BenchmarkFixtureService.Master.GetItem(new ID(profileId.Value))?.Delete();
          run.CompletedAt = DateTime.UtcNow;
          ScoreAggregator.Aggregate(run, tasks, manifest);
          await store.CompleteRunAsync(run);
          BenchmarkRunService.Broadcast(websockets, run);
        }
      }
    }

    /// <summary>
    /// Only records the request. The worker acts on it before its next task.
    /// </summary>
    public Task CancelAsync(Guid runId, string user) => store.RequestCancelAsync(runId, user);
    public async Task<BenchmarkRecoveryResponse> RecoverAsync(Guid? runId = null)
    {
      // While the worker holds the gate, nothing is done. The count returned here includes kept
      // tasks.
      if (!await WorkerGate.WaitAsync(0)) return new BenchmarkRecoveryResponse { Recovered = 0, Pending = (await store.GetTasksAwaitingRecoveryAsync()).Count };
      try
      {
        // A null lease means recovery cannot run now. The using block disposes the lease on every
        // path.
        using (var maintenance = await store.TryAcquireMaintenanceLeaseAsync())
        {
          if (maintenance == null) return new BenchmarkRecoveryResponse { Recovered = 0, Pending = (await store.GetTasksAwaitingRecoveryAsync()).Count };
          await store.MarkStaleRunsForRecoveryAsync();
          BenchmarkSettings settings; using (new SecurityDisabler()) settings = BenchmarkSettings.Read(BenchmarkSettings.SettingsItem(BenchmarkFixtureService.Master));
          var recovered = 0;
          var tasks = await store.GetTasksAwaitingRecoveryAsync();
          foreach (var task in tasks.Where(t => !runId.HasValue || t.RunId == runId.Value))
          {
            // Tasks kept until a future time are skipped; those whose keep time has passed are
            // retried.
            if (task.KeptUntil.HasValue && task.KeptUntil.Value > DateTime.UtcNow) continue;
            var run = await store.GetRunAsync(task.RunId);
            // Tasks of a run still Running are left alone.
            if (run.Status == RunStatus.Running) continue;
            if (await runner.RecoverAsync(run, task, settings)) recovered++;
          }
          var interrupted = await store.ListRunsAsync(0, 500, null, "NeedsRecovery");
          // Run ids come from the pending tasks plus up to 500 NeedsRecovery runs, deduplicated
          // and then filtered by runId.
          foreach (var id in tasks.Select(t => t.RunId).Concat(interrupted.Select(r => r.RunId)).Distinct().Where(id => !runId.HasValue || id == runId.Value))
          {
            var run = await store.GetRunAsync(id);
            var results = await store.GetTaskResultsAsync(id);
            if (run.Status == RunStatus.NeedsRecovery && results.All(t => !t.AgentId.HasValue || (t.ShutdownState == ShutdownState.Confirmed && (t.CleanedUpAt.HasValue || t.KeptUntil.HasValue))))
            {
              run.Status = RunStatus.Failed;
              run.CompletedAt = DateTime.UtcNow;
              ScoreAggregator.Aggregate(run, results, JsonConvert.DeserializeObject<ExperimentManifest>(run.ManifestJson));
              await store.CompleteRunAsync(run);
              var profilePath = BenchmarkIds.ProfileRunsPath + "/" + id.ToString("N");
              using (new SecurityDisabler()) using (new BenchmarkDefinitionWriteScope(profilePath, true)) BenchmarkFixtureService.Master.GetItem(profilePath)?.Delete();
            }
          }
          await orphanCleanup.RunAsync();
          // Zero or negative days disables deletion. With 30, runs older than 30 days before now
          // are removed.
          if (settings.RunRetentionDays > 0) await store.DeleteRunsOlderThanAsync(DateTime.UtcNow.AddDays(-settings.RunRetentionDays));
          // Unlike the early returns, this count excludes kept tasks.
          return new BenchmarkRecoveryResponse { Recovered = recovered, Pending = (await store.GetTasksAwaitingRecoveryAsync()).Count(t => !t.KeptUntil.HasValue) };
        }
      }
      finally { WorkerGate.Release(); }
    }

    public async Task ReconcileAfterRestartAsync()
    {
      // Only runs claimed by this instance are marked, and at most 500 of them.
      foreach (var run in await store.ListRunsAsync(0, 500, null, "Running")) if (run.InstanceId == InstanceId) await store.MarkRunAsync(run.RunId, RunStatus.NeedsRecovery);
      // Initialize is in finally, so the timer starts even if recovery throws.
      try { await RecoverAsync(); }
      finally { Initialize(); }
    }

    /// <summary>
    /// Sends a snapshot of the run's fields. The task part is null when no task is given.
    /// </summary>
    public static void Broadcast(Websockets websockets, BenchmarkRun run, BenchmarkTaskResult task = null)
      => websockets.BroadcastMessageToAdministrators("benchmark-run-status", new BenchmarkProgressMessage { Run = new BenchmarkRunProgress { RunId = run.RunId, ModelName = run.ModelName, Status = run.Status, TaskCount = run.TaskCount, TasksCompleted = run.TasksCompleted, CorrectnessPercent = run.CorrectnessPercent, CostKnown = run.CostKnown, TotalCost = run.TotalCost }, Task = task == null ? null : new BenchmarkTaskProgress { TaskResultId = task.TaskResultId, TaskKey = task.TaskKey, Status = task.Status, ShutdownState = task.ShutdownState, AgentId = task.AgentId } });

    /// <summary>
    /// Stops new wakes, and stops the worker loop after its current run; it does not wait for that
    /// run.
    /// </summary>
    public void Dispose() { disposed = true; timer?.Dispose(); }
  }
}
