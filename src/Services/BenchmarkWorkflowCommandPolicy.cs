/*
 * Decides whether a workflow command may run while benchmarks are in use. Evaluate reads the
 * current scope and checks whether an agent tool call is running as a runner account; when there
 * is no scope, accounts other than runners are allowed. Otherwise the scope must be Armed. The
 * run's manifest is then loaded so that the live workflow definition, read with security disabled,
 * can be checked against its expected shape in ActionFree and against the fingerprint recorded in
 * the manifest.
 */
using System;
using System.Linq;
using Ixrovik.Agents.Execution;
using Ixrovik.Benchmark.Models;
using Ixrovik.Operations;

namespace Ixrovik.Benchmark.Services
{
    /// <summary>Blocks benchmark workflow commands unless the run scope is Armed and the workflow definition is unchanged.</summary>
    public sealed class BenchmarkWorkflowCommandPolicy : IWorkflowCommandPolicy
    {
        private readonly BenchmarkScopeStore scopes;
        private readonly BenchmarkSqlStore store;
        private readonly BenchmarkFingerprintService fingerprints;
        public BenchmarkWorkflowCommandPolicy(BenchmarkScopeStore scopes, BenchmarkSqlStore store,
            BenchmarkFingerprintService fingerprints)
        {
            this.scopes = scopes;
            this.store = store;
            this.fingerprints = fingerprints;
        }
        public WorkflowCommandDecision Evaluate(global::Sitecore.Data.Items.Item item, global::Sitecore.Workflows.IWorkflow workflow, global::Sitecore.Workflows.WorkflowCommand command, string executingUser)
        {
            var scope = scopes.Current();
            var agentBoundUser = BenchmarkScopeStore.IsRunner(AgentToolExecutionScope.Current?.UserId);
            // Without a scope, only the benchmark runner accounts (directly or through an agent
            // tool call) are checked; every other account is allowed.
            if (scope == null && !BenchmarkScopeStore.IsRunner(executingUser) && !agentBoundUser)
                return new WorkflowCommandDecision { Allowed = true };
            // With no scope, this point is reached only for runner accounts, so such a runner is
            // refused, as is any scope that is not Armed. A decision that sets only Reason leaves
            // Allowed false.
            if (scope == null || scope.State != ScopeState.Armed)
                return new WorkflowCommandDecision { Reason = "Benchmark scope is not Armed." };
            var run = BenchmarkScopeStore.Read(() => store.GetRunAsync(scope.RunId));
            // With security disabled, the definition is read whatever the executing user's rights
            // are.
            using (new global::Sitecore.SecurityModel.SecurityDisabler())
            {
                var workflowDefinition = item.Database.GetItem(BenchmarkIds.WorkflowPath);
                var manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<ExperimentManifest>(run.ManifestJson);
                // The command's workflow ID must parse and equal the benchmark workflow, the
                // definition must have the exact shape, and its tree fingerprint must match the
                // manifest. Any failure gives the same reason.
                if (!Guid.TryParse(workflow.WorkflowID, out var workflowId)
                    || workflowId != BenchmarkIds.Workflow
                    || !ActionFree(workflowDefinition)
                    || fingerprints.TreeFingerprint(workflowDefinition) != manifest.WorkflowFingerprint)
                    return new WorkflowCommandDecision { Reason = "Benchmark workflow definition changed or contains actions." };
                return new WorkflowCommandDecision { Allowed = true };
            }
        }

        /// <summary>
        /// Exact workflow shape that makes the benchmark workflow state authoritative:
        /// the contract states, Submit/Approve/Reject with their exact endpoints,
        /// and no command actions or extra definition children anywhere in the graph.
        /// </summary>
        public static bool ActionFree(global::Sitecore.Data.Items.Item workflow)
        {
            // A null item fails because the null-conditional comparison yields null, which differs
            // from the expected Guid.
            if (workflow?.ID.Guid != BenchmarkIds.Workflow
                || !Guid.TryParse(workflow["Initial state"], out var initialState)
                || initialState != BenchmarkIds.Draft) return false;
            var descendants = workflow.Axes.GetDescendants();
            var agentStates = BenchmarkIds.States;
            var expectedIds = agentStates.Concat(new[] { BenchmarkIds.Submit, BenchmarkIds.Approve, BenchmarkIds.Reject }).OrderBy(g => g).ToArray();
            // The sorted comparison requires exactly the states plus the three commands, with none
            // extra and none missing.
            if (!descendants.Select(i => i.ID.Guid).OrderBy(g => g).SequenceEqual(expectedIds)) return false;
            foreach (var state in descendants.Where(i => agentStates.Contains(i.ID.Guid)))
                if (state.ParentID != workflow.ID) return false;
            var transitions = new[] {
                new { Id = BenchmarkIds.Submit, From = BenchmarkIds.Draft, To = BenchmarkIds.AwaitingApproval },
                new { Id = BenchmarkIds.Approve, From = BenchmarkIds.AwaitingApproval, To = BenchmarkIds.Approved },
                new { Id = BenchmarkIds.Reject, From = BenchmarkIds.AwaitingApproval, To = BenchmarkIds.Draft }
            };
            foreach (var transition in transitions)
            {
                // The ID set check above guarantees exactly one match here.
                var command = descendants.Single(i => i.ID.Guid == transition.Id);
                if (command.ParentID.Guid != transition.From
                    || !Guid.TryParse(command["Next state"], out var target)
                    || target != transition.To) return false;
            }
            // Each state must use the workflow state template and be Final ("1") exactly when it
            // is Approved. Each command must use the command template and have no children.
            return descendants.Where(i => agentStates.Contains(i.ID.Guid)).All(i => i.TemplateID == global::Sitecore.TemplateIDs.WorkflowState
                    && (i["Final"] == "1") == (i.ID.Guid == BenchmarkIds.Approved))
                && descendants.Where(i => !agentStates.Contains(i.ID.Guid)).All(i => i.TemplateID == global::Sitecore.TemplateIDs.WorkflowCommand
                    && i.Children.Count == 0);
        }
    }
}
