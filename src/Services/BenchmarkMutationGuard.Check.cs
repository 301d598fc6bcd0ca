/*
 * The deciding part of the mutation guard. Every before-event of the data engine lands in Check.
 * While a run is Running, a change to the benchmark's definition subtrees is refused unless a
 * definition write scope opens that path. Inside an agent tool execution whose agent has a
 * benchmark scope, or runs as the runner account, the change must pass BoundaryRules.Mutation:
 * a refused change is recorded as a disallowed mutation and thrown, an allowed one is recorded
 * and counted in flight until its after-event or the tool scope's end. Every other change passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Agents.Execution;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using Ixrovik.Content;
using Sitecore.Data.Items;

namespace Ixrovik.Benchmark.Services
{
    public sealed partial class BenchmarkMutationGuard
    {
        /// <summary>
        /// The module's own definition: templates, workflow, content, media and agent profiles
        /// (the per-run profile folder included). The run roots that hold task copies are not part
        /// of it.
        /// </summary>
        private static readonly string[] DefinitionRoots = { BenchmarkIds.TemplatesPath, BenchmarkIds.WorkflowPath, BenchmarkIds.ContentPath, BenchmarkIds.MediaPath, BenchmarkIds.ProfilePath, BenchmarkIds.ProfileRunsPath };

        private void Check(object command, string type, Item item, string destination, IDictionary<string, string> changed)
        {
            // A copy or a create changes only its destination; every other change changes its
            // item, and a move its destination too.
            var touched = (type == "copy" || type == "create" ? new[] { destination } : new[] { item?.Paths.FullPath, destination }).Where(p => p != null).ToArray();
            if (touched.Any(p => DefinitionRoots.Any(root => BoundaryRules.Under(p, root)) && !BenchmarkDefinitionWriteScope.Allows(p)) && RunningRun() != null)
                RejectFrozen(type, item, destination, changed);

            var context = AgentToolExecutionScope.Current;
            if (context?.AgentId == null) return;
            var scope = scopes.Current();
            if (scope == null && !BenchmarkScopeStore.IsRunner(context.UserId)) return;
            var agentId = context.AgentId.Value;
            var store = item?.Database == null ? null : SitecoreStoreIdentity.FromDatabaseName(item.Database.Name);
            var reason = BoundaryRules.Mutation(scope, store, item?.Paths.FullPath, destination, context.ToolName, changed, BenchmarkIds.Workflow.ToString("B"), BenchmarkIds.States.Select(s => s.ToString("B")));
            var record = new MutationRecord { AgentId = agentId, Type = type, ItemId = item?.ID.Guid ?? Guid.Empty, CoordinateVersion = store == null ? (int?)null : BenchmarkOwnedItemRef.CurrentCoordinateVersion, Store = store, ItemPath = item?.Paths.FullPath, DestinationPath = destination, ChangedFields = changed?.Keys.ToList() ?? new List<string>(), ToolCallId = context.ToolCallId, ToolName = context.ToolName, Allowed = reason == null, Reason = reason };
            BenchmarkScopeStore.Write(() => this.store.AppendMutationAsync(agentId, record));
            if (reason != null) throw new BenchmarkScopeViolationException(reason);
            // Counted until the after-event or the end of the tool scope, whichever comes first.
            commands[command] = context;
            inflight.AddOrUpdate(agentId, 1, (_, n) => n + 1);
        }
    }
}
