/*
 * Blocks Sitecore item mutations while a benchmark run is active and counts the item commands each
 * agent has in progress. Subscribe routes every before-event of the data engine into Check with
 * the operation type, the item, a destination path and any changed fields, and routes every
 * after-event into End. When an agent tool scope completes, it also ends any commands still
 * recorded for that scope. RejectFrozen stores the refused mutation for the agent that caused it
 * and then throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Agents.Execution;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using Ixrovik.Content;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Engines.DataCommands;
using Sitecore.Data.Events;
using Sitecore.Data.Items;

namespace Ixrovik.Benchmark.Services
{
    /// <summary>
    /// Thrown to refuse a content change during a benchmark run; its message is the reason text
    /// built by RejectFrozen.
    /// </summary>
    public sealed class BenchmarkScopeViolationException : InvalidOperationException
    {
        public BenchmarkScopeViolationException(string message) : base(message) { }
    }

    public sealed partial class BenchmarkMutationGuard
    {
        private readonly BenchmarkSqlStore store;
        private readonly BenchmarkScopeStore scopes;
        private bool subscribed;
        /// <summary>
        /// Per-agent count of item commands in progress, read by InFlight and lowered by End, never
        /// below zero.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, int> inflight = new ConcurrentDictionary<Guid, int>();
        /// <summary>
        /// Maps a data-engine command object to the tool scope it ran under, so End can find the
        /// agent when the matching after-event arrives.
        /// </summary>
        private readonly ConcurrentDictionary<object, ToolExecutionScope> commands = new ConcurrentDictionary<object, ToolExecutionScope>();

        public BenchmarkMutationGuard(BenchmarkSqlStore store, BenchmarkScopeStore scopes) { this.store = store; this.scopes = scopes; }

        public int InFlight(Guid agentId) => inflight.TryGetValue(agentId, out var n) ? n : 0;

        public void Subscribe(Database master)
        {
            // A second call returns without adding the handlers again.
            if (subscribed) return;
            AgentToolExecutionScope.Completed += context =>
            {
                // Ending every command still mapped to the completed scope keeps an agent from
                // staying counted when a command's after-event never fires.
                foreach (var entry in commands.Where(p => ReferenceEquals(p.Value, context)).Select(p => p.Key).ToArray())
                    End(entry);
            };
            var engine = master.Engines.DataEngine;
            // Save passes the changed fields keyed by name; for example, editing the Title field
            // gives the key Title.
            engine.SavingItem += (s, a) => Check(a.Command, "save", a.Command.Item, null, a.Command.Changes.FieldChanges.Cast<FieldChange>().ToDictionary(FieldName, f => f.Value));
            // Create and add-from-template both pass the parent item plus the new child's full
            // path, such as /sitecore/content/Home/News.
            engine.CreatingItem += (s, a) => Check(a.Command, "create", a.Command.Destination, a.Command.Destination.Paths.FullPath + "/" + a.Command.ItemName, null);
            engine.AddingFromTemplate += (s, a) => Check(a.Command, "create", a.Command.Destination, a.Command.Destination.Paths.FullPath + "/" + a.Command.ItemName, null);
            engine.DeletingItem += (s, a) => Check(a.Command, "delete", a.Command.Item, null, null);
            engine.MovingItem += (s, a) => Check(a.Command, "move", a.Command.Item, a.Command.Destination.Paths.FullPath + "/" + a.Command.Item.Name, null);
            engine.CopyingItem += (s, a) => Check(a.Command, "copy", a.Command.Source, a.Command.Destination.Paths.FullPath + "/" + a.Command.CopyName, null);
            engine.AddingVersion += (s, a) => Check(a.Command, "add-version", a.Command.Item, null, null);
            engine.RemovingVersion += (s, a) => Check(a.Command, "remove-version", a.Command.Item, null, null);
            engine.SavedItem += (s, a) => End(a.Command);
            engine.CreatedItem += (s, a) => End(a.Command);
            engine.AddedFromTemplate += (s, a) => End(a.Command);
            engine.DeletedItem += (s, a) => End(a.Command);
            engine.MovedItem += (s, a) => End(a.Command);
            engine.CopiedItem += (s, a) => End(a.Command);
            engine.AddedVersion += (s, a) => End(a.Command);
            engine.RemovedVersion += (s, a) => End(a.Command);
            subscribed = true;
        }

        private void End(object command)
        {
            // TryRemove makes End idempotent, so a command already ended by the scope handler does
            // not lower the count twice; an absent agent key is added as 0.
            if (commands.TryRemove(command, out var context) && context.AgentId.HasValue)
                inflight.AddOrUpdate(context.AgentId.Value, 0, (_, n) => Math.Max(0, n - 1));
        }

        private static string FieldName(FieldChange field)
        {
            // Standard fields map to their usual names; any other field uses its definition name,
            // or the ID text when there is no definition.
            if (field.FieldID == FieldIDs.Security) return "__Security";
            if (field.FieldID == FieldIDs.Updated) return "__Updated";
            if (field.FieldID == FieldIDs.UpdatedBy) return "__Updated by";
            if (field.FieldID == FieldIDs.Revision) return "__Revision";
            if (field.FieldID == FieldIDs.Created) return "__Created";
            if (field.FieldID == FieldIDs.CreatedBy) return "__Created by";
            if (field.FieldID == FieldIDs.Workflow) return "__Workflow";
            if (field.FieldID == FieldIDs.WorkflowState) return "__Workflow state";
            if (field.FieldID == FieldIDs.DefaultWorkflow) return "__Default workflow";
            return field.Definition?.Name ?? field.FieldID.ToString();
        }

        private BenchmarkRun RunningRun()
        {
            // Only one row is requested: the first run with status Running, or null when there is
            // none.
            try { return BenchmarkScopeStore.Read(() => store.ListRunsAsync(0, 1, null, "Running")).FirstOrDefault(); }
            catch (System.Data.SqlClient.SqlException exception)
            {
                // A database outage must not make unrelated Sitecore editing fail, but it also
                // must not silently erase the information needed to diagnose a corrupted freeze.
                TraceLogResolver.Resolve().Error<BenchmarkMutationGuard>("Benchmark run lookup failed; definition freeze not applied for this mutation.", exception);
                return null;
            }
        }

        private void RejectFrozen(string type, Item item, string destination, IDictionary<string, string> changed)
        {
            // For example, moving /sitecore/content/A under /sitecore/content/B gives "benchmark
            // run in progress: move /sitecore/content/A -> /sitecore/content/B/A".
            Guid agentId = default(Guid); string reason = "benchmark run in progress: " + type + " " + item?.Paths.FullPath + (destination == null ? "" : " -> " + destination) + (changed == null ? "" : " (" + string.Join(", ", changed.Keys) + ")");
            var context = AgentToolExecutionScope.Current;
            // The refused attempt is stored only when the current tool scope carries an agent id;
            // the exception is thrown either way.
            if (context?.AgentId != null)
            {
                agentId = context.AgentId.Value;
                // The record sets Allowed to false and uses Guid.Empty for a null item. Store and
                // coordinate version 1 are set only when the item has a database.
                BenchmarkScopeStore.Write(() => store.AppendMutationAsync(agentId, new MutationRecord { AgentId = context.AgentId, Type = type, ItemId = item?.ID.Guid ?? Guid.Empty, CoordinateVersion = item?.Database == null ? (int?)null : BenchmarkOwnedItemRef.CurrentCoordinateVersion, Store = item?.Database == null ? null : SitecoreStoreIdentity.FromDatabaseName(item.Database.Name), ItemPath = item?.Paths.FullPath, DestinationPath = destination, ChangedFields = changed?.Keys.ToList() ?? new System.Collections.Generic.List<string>(), ToolCallId = context.ToolCallId, ToolName = context.ToolName, Allowed = false, Reason = reason }));
            }
            throw new BenchmarkScopeViolationException(reason);
        }
    }
}
