/*
 * Runs a benchmark agent's shutdown in a fixed order and returns proof that it finished. It
 * records the request, denies the sandbox scope, revokes root rights and "benchmark:" allowances,
 * stops the run and rejects pending tool calls. It then passes four delegates to
 * ShutdownLeaseProof: acquire the execution lease, check in-flight mutations, settle the open
 * request, and mark the task confirmed. On success the caller gets the acquired lease and owns its
 * disposal. Any failure after the agent-ID check marks the task unconfirmed, keeps the scope
 * denied and returns null.
 */
using System;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Benchmark.Models;
using Ixrovik.Models;

namespace Ixrovik.Benchmark.Services
{
    /// <summary>
    /// Shutdown confirmation. Denies the agent's sandbox scope, revokes the
    /// benchmark's root rights and allowances, stops the run and rejects its
    /// pending tool calls, and only then reports <c>confirmed</c> once the run's
    /// execution lease could be acquired within a wall-clock bound.
    /// </summary>
    public sealed class BenchmarkShutdownService
    {
        private readonly BenchmarkSqlStore store;
        private readonly IAgentRepository agents;
        private readonly IAgentExecutionService execution;
        private readonly BenchmarkMutationGuard guard;
        private readonly BenchmarkEnvironmentService environment;
        private readonly IOperationAllowanceStore allowances;
        private readonly BenchmarkCoordinateResolver coordinates;
        private readonly IBenchmarkOwnedContent ownedContent;

        public BenchmarkShutdownService(BenchmarkSqlStore store, IAgentRepository agents,
            IAgentExecutionService execution, BenchmarkMutationGuard guard,
            BenchmarkEnvironmentService environment, IOperationAllowanceStore allowances,
            BenchmarkCoordinateResolver coordinates, IBenchmarkOwnedContent ownedContent)
        {
            this.store = store;
            this.agents = agents;
            this.execution = execution;
            this.guard = guard;
            this.environment = environment;
            this.allowances = allowances;
            this.coordinates = coordinates;
            this.ownedContent = ownedContent;
        }

        public async Task<IDisposable> ConfirmAsync(BenchmarkTaskResult task)
        {
            // This check runs before the try block, so a missing agent ID reaches the caller as an
            // exception and changes no state.
            if (!task.AgentId.HasValue)
            {
                throw new InvalidOperationException("Shutdown requires an owned agent ID.");
            }

            Guid agentId = task.AgentId.Value;
            // Holds the lease only until it is handed to the caller; while it is still set, the
            // finally block disposes it.
            IDisposable retainedBoundaryLease = null;
            try
            {
                // The requested state is written to the store first and only then mirrored onto
                // the in-memory result.
                await store.SetTaskShutdownStateAsync(task.TaskResultId, ShutdownState.Requested);
                task.ShutdownState = ShutdownState.Requested;

                // 1. Sandbox mutations fail closed from the moment shutdown begins.
                await store.SetScopeStateAsync(agentId, ScopeState.DenyAll);

                // 2. Revoke the root rights and every benchmark-sourced allowance of this agent.
                string defaultRightsError;
                // A failed root-rights revocation is only logged, and the remaining shutdown steps
                // still run.
                if (!BenchmarkCopyCleanup.RevokeRootRights(task, coordinates, ownedContent, out defaultRightsError))
                {
                    TraceLogResolver.Resolve().Warn<BenchmarkShutdownService>(
                        "Benchmark root permissions were not revoked: " + defaultRightsError);
                }
                // Only allowances whose source starts with "benchmark:" are revoked; the agent's
                // other allowances stay.
                await allowances.RevokeAllowancesBySourcePrefixAsync(agentId, "benchmark:");

                // 3. Stop the run cooperatively.
                try
                {
                    // The stop reason is the task's error message when it has one, otherwise the
                    // task status, for example "Benchmark task ended: Failed".
                    await execution.StopAgentAsync(new StopAgentRequest
                    {
                        AgentId = agentId,
                        Source = "Ixrovik.Benchmark",
                        RequestedBy = environment.RunnerUser,
                        Reason = task.ErrorMessage ?? "Benchmark task ended: " + task.Status
                    });
                }
                catch
                {
                    // Already stopped/mid-finalization: proof is taken from the
                    // lease drain below, never trusted to this call alone.
                }

                // Each pending call is rejected in the runner user's name, so nothing queued can
                // be approved after the stop.
                foreach (var pending in await agents.GetUnapprovedToolCallsAsync(agentId))
                {
                    await agents.RejectToolCallAsync(agentId, pending.MessageId, pending.ToolCallId,
                        environment.RunnerUser, "benchmark stopped");
                }

                // 4. Proof: the run's lease must actually drain.
                retainedBoundaryLease = await Ixrovik.Benchmark.Grading.ShutdownLeaseProof.AcquireAsync(
                    async () =>
                    {
                        // With the default of 120 seconds and a 250 ms pause between tries, this
                        // makes about 480 lease attempts. Because it is a do-while loop, a timeout
                        // of zero still gets one attempt.
                        int timeout = Sitecore.Configuration.Settings.GetIntSetting(
                            "Ixrovik.Benchmark.ShutdownConfirmTimeoutSeconds", 120);
                        var clock = System.Diagnostics.Stopwatch.StartNew();
                        do
                        {
                            var candidate = await agents.TryAcquireAgentExecutionLeaseAsync(agentId);
                            if (candidate != null)
                            {
                                return candidate;
                            }
                            await Task.Delay(250);
                        }
                        while (clock.Elapsed < TimeSpan.FromSeconds(timeout));
                        // When the time runs out this returns null instead of throwing, and
                        // ShutdownLeaseProof handles the missing lease.
                        return null;
                    },
                    () => guard.InFlight(agentId),
                    async () =>
                    {
                        // An open request is cancelled and then read again. Completion counts only
                        // from the fresh read, and having no request at all also counts as
                        // complete.
                        var request = await agents.GetRequestUsageAsync(agentId);
                        if (request != null && !request.CompletedAt.HasValue)
                        {
                            await agents.SetRequestStatusAsync(agentId, request.RequestId, "cancelled", true);
                        }
                        request = await agents.GetRequestUsageAsync(agentId);
                        return request == null || request.CompletedAt.HasValue;
                    },
                    async () =>
                    {
                        // This is the only place the task is marked Confirmed, and it runs only
                        // when ShutdownLeaseProof invokes it.
                        await store.SetTaskShutdownStateAsync(task.TaskResultId, ShutdownState.Confirmed);
                        task.ShutdownState = ShutdownState.Confirmed;
                    });
                // Clearing the field before returning keeps the finally block from disposing the
                // lease the caller now owns.
                var retained = retainedBoundaryLease;
                retainedBoundaryLease = null;
                return retained;
            }
            catch (Exception ex)
            {
                // Any earlier error message is overwritten with the "shutdown-unconfirmed:" prefix
                // and the exception text.
                task.ErrorMessage = "shutdown-unconfirmed: " + ex.Message;
                task.ShutdownState = ShutdownState.Unconfirmed;
                try
                {
                    // The scope is denied again because the failure may have happened before step
                    // 1 ran. Store errors here are swallowed so the original failure stays the
                    // result.
                    await store.SetScopeStateAsync(agentId, ScopeState.DenyAll);
                    await store.SetTaskShutdownStateAsync(task.TaskResultId, ShutdownState.Unconfirmed);
                }
                catch
                {
                    // Report-only; the result already carries the failure.
                }
            }
            finally
            {
                retainedBoundaryLease?.Dispose();
            }
            return null;
        }
    }
}
