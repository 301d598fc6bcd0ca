/*
 * Decides whether an agent run may start by loading the benchmark scope stored for the agent. It
 * denies a scope that was armed under a different process token. Otherwise it loads the scope's
 * run and passes the scope, ownership, instance and run to BoundaryRules.Admit, where a null
 * reason means allow.
 */
using System;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Ixrovik.Benchmark.Grading;

namespace Ixrovik.Benchmark.Services
{
    public sealed class BenchmarkExecutionAdmissionPolicy : IAgentExecutionAdmissionPolicy
    {
        /// <summary>
        /// A new token is made each time the type loads, so scopes armed before a restart no longer
        /// match it.
        /// </summary>
        public static readonly string ProcessToken = Guid.NewGuid().ToString("N");
        private readonly BenchmarkSqlStore store;
        public BenchmarkExecutionAdmissionPolicy(BenchmarkSqlStore store) { this.store = store; }

        public async Task<AdmissionDecision> AdmitAsync(AdmissionRequest request)
        {
            var scope = await new BenchmarkScopeStore(store).GetAsync(request.AgentId);
            // The request counts as owned if any one of the agent's user, the request user or the
            // context user is the runner account.
            var owned = BenchmarkScopeStore.IsRunner(request.Agent?.UserId) || BenchmarkScopeStore.IsRunner(request.UserId)
                || BenchmarkScopeStore.IsRunner(global::Sitecore.Context.User?.Name);
            if (scope != null && scope.ArmedProcessToken != ProcessToken) return AdmissionDecision.Deny("Benchmark arm belongs to a previous process lifetime.");
            var run = scope == null ? null : await store.GetRunAsync(scope.RunId);
            // When the request has no InstanceId, the machine name is used.
            var reason = BoundaryRules.Admit(scope, owned, request.InstanceId ?? Environment.MachineName, run);
            return reason == null ? AdmissionDecision.Allow() : AdmissionDecision.Deny(reason);
        }
    }
}
