/*
 * Finalises benchmark leftovers in four passes. It releases scopes awaiting release once the
 * agent's execution lease can be taken and no item commands are in flight. It stops and closes
 * runner-owned agents that have no scope. It deletes run folders under the content and media run
 * roots whose name is a run id with no run record, no scopes and no owning agent. Finally, it
 * deletes per-run agent profiles once the run is over and every agent using the profile can be
 * leased.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Agents;
using Ixrovik.Benchmark.Models;
using Ixrovik.Models;
using Ixrovik.Users;
using Sitecore.Data;
using Sitecore.SecurityModel;

namespace Ixrovik.Benchmark.Services
{
    public sealed class BenchmarkOrphanCleanup
    {
        private readonly BenchmarkSqlStore store;
        private readonly IAgentRepository agents;
        private readonly AgentOrchestrator orchestrator;
        private readonly IAgentExecutionService execution;
        private readonly BenchmarkEnvironmentService environment;
        private readonly BenchmarkMutationGuard guard;
        private readonly IAccountIdDirectory accounts;
        public BenchmarkOrphanCleanup(BenchmarkSqlStore store, IAgentRepository agents, AgentOrchestrator orchestrator, IAgentExecutionService execution, BenchmarkEnvironmentService environment, BenchmarkMutationGuard guard, IAccountIdDirectory accounts)
        { this.accounts = accounts; this.store = store; this.agents = agents; this.orchestrator = orchestrator; this.execution = execution; this.environment = environment; this.guard = guard; }

        public async System.Threading.Tasks.Task RunAsync()
        {
            foreach (var scope in await store.GetScopesAwaitingReleaseAsync())
            {
                // A null lease means the agent is busy; using accepts null, and the scope stays
                // awaiting release for a later pass.
                using (var lease = await agents.TryAcquireAgentExecutionLeaseAsync(scope.AgentId, System.Threading.CancellationToken.None))
                    if (lease != null && guard.InFlight(scope.AgentId) == 0) await store.SetScopeStateAsync(scope.AgentId, ScopeState.Released);
            }

            var runnerId = await AccountReferences.IdOfAsync(accounts, environment.RunnerUser);
            var ownedAgents = await agents.GetAgentsForOwnerAsync(runnerId, null, int.MaxValue, false, false);
            foreach (var agent in ownedAgents)
            {
                // Agents with any scope record are skipped in this pass.
                if (await store.GetScopeAsync(agent.Id) != null) continue;
                // Stop errors are swallowed so one agent cannot halt the cleanup; the lease check
                // below still decides whether the agent is finalised.
                try { await execution.StopAgentAsync(new StopAgentRequest { AgentId = agent.Id }); } catch { }
                using (var lease = await agents.TryAcquireAgentExecutionLeaseAsync(agent.Id, System.Threading.CancellationToken.None))
                {
                    if (lease == null || guard.InFlight(agent.Id) != 0) continue;
                    // Pending tool calls are rejected and an unfinished request is marked
                    // cancelled before the agent is closed, all while the lease is held.
                    foreach (var call in await agents.GetUnapprovedToolCallsAsync(agent.Id)) await agents.RejectToolCallAsync(agent.Id, call.MessageId, call.ToolCallId, environment.RunnerUser, "Orphan benchmark execution stopped");
                    var request = await agents.GetRequestUsageAsync(agent.Id, null);
                    if (request != null && !request.CompletedAt.HasValue) await agents.SetRequestStatusAsync(agent.Id, request.RequestId, "cancelled", true);
                    await orchestrator.CloseAgentAsync(agent.Id, "Orphan benchmark execution finalized", environment.RunnerUser);
                }
            }

            foreach (var rootId in new[] { BenchmarkIds.ContentRuns, BenchmarkIds.MediaRuns })
            {
                Guid[] folders;
                using (new SecurityDisabler())
                    folders = BenchmarkFixtureService.Master.GetItem(new ID(rootId))?.Children.Select(i => i.ID.Guid).ToArray() ?? Array.Empty<Guid>();
                foreach (var folderId in folders)
                {
                    Guid runId; string name;
                    using (new SecurityDisabler()) name = BenchmarkFixtureService.Master.GetItem(new ID(folderId))?.Name;
                    // A folder name must be a run id in N format, 32 hex digits without hyphens;
                    // other names, known runs and runs with scopes are kept.
                    if (!Guid.TryParseExact(name, "N", out runId) || await store.GetRunAsync(runId) != null || (await store.GetScopesForRunAsync(runId)).Count != 0) continue;
                    // A runner-owned agent whose context data carries a benchmarkRunId equal to
                    // this id also keeps the folder.
                    if (ownedAgents.Any(a => a.Context?.AdditionalData is Dictionary<string, object> data && data.TryGetValue("benchmarkRunId", out var value) && Guid.TryParse(value?.ToString(), out var owned) && owned == runId)) continue;
                    using (new SecurityDisabler())
                    {
                        var item = BenchmarkFixtureService.Master.GetItem(new ID(folderId));
                        // The item is read again and its parent checked, so a folder moved since
                        // listing is not deleted.
                        if (item != null && item.ParentID.Guid == rootId) item.Delete();
                    }
                }
            }

            Guid[] profiles;
            using (new SecurityDisabler())
                profiles = BenchmarkFixtureService.Master.GetItem(BenchmarkIds.ProfileRunsPath)?.Children.Select(i => i.ID.Guid).ToArray() ?? Array.Empty<Guid>();
            foreach (var profileId in profiles)
            {
                Guid runId; string name;
                using (new SecurityDisabler()) name = BenchmarkFixtureService.Master.GetItem(new ID(profileId))?.Name;
                if (!Guid.TryParseExact(name, "N", out runId)) continue;
                var run = await store.GetRunAsync(runId);
                // Profiles of runs that are running, have an unset status or need recovery are
                // kept; a profile with no run record passes this check.
                if (run != null && (run.Status == RunStatus.Running || run.Status == default(RunStatus) || run.Status == RunStatus.NeedsRecovery)) continue;
                // Any task whose agent has not confirmed shutdown keeps the profile.
                if ((await store.GetTaskResultsAsync(runId)).Any(t => t.AgentId.HasValue && t.ShutdownState != ShutdownState.Confirmed)) continue;
                var leases = new System.Collections.Generic.List<IDisposable>();
                try
                {
                    bool locked = true;
                    foreach (var agent in ownedAgents.Where(a => a.ProfileId == profileId))
                    {
                        var lease = await agents.TryAcquireAgentExecutionLeaseAsync(agent.Id, System.Threading.CancellationToken.None);
                        // One unavailable lease skips the whole profile, and leases already taken
                        // are disposed in the finally block.
                        if (lease == null) { locked = false; break; }
                        leases.Add(lease);
                    }
                    if (locked) using (new SecurityDisabler()) using (new BenchmarkDefinitionWriteScope(BenchmarkIds.ProfileRunsPath + "/" + name, true)) { var item = BenchmarkFixtureService.Master.GetItem(new ID(profileId)); if (item != null) item.Delete(); }
                }
                finally { foreach (var lease in leases) lease.Dispose(); }
            }
        }
    }
}
