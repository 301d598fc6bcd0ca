/*
 * Checks the store and migration runner against a database private to each test. xUnit builds a
 * new instance per test, so each test gets its own connection string to a uniquely named temporary
 * file. Store() opens a new store object on that connection every time it is called, and Run()
 * builds a queued one-task run at a given place in a batch. Tests apply migrations before using
 * the store, except the first, which inspects the empty database before migrating, and the lease
 * test, which runs without migrations.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Benchmark.Models;
using Ixrovik.Benchmark.Services;
using Xunit;

namespace Ixrovik.Benchmark.Tests
{
    /// <summary>The module's store and migrations on a fresh database of their own.</summary>
    public sealed class SqlStoreTests
    {
        private readonly string connection = "Data Source=" + Path.Combine(Path.GetTempPath(), "ixrovik-store-" + Guid.NewGuid().ToString("N") + ".db");
        private BenchmarkSqlStore Store() => new BenchmarkSqlStore(connection);
        private static BenchmarkRun Run(Guid batch, int sequence) => new BenchmarkRun { BatchId = batch, SequenceInBatch = sequence, Status = RunStatus.Queued, ManifestJson = "{}", TaskCount = 1 };

        [Fact]
        public async Task Migrations_create_the_tables_once_and_refuse_a_changed_script()
        {
            // On a fresh database all five tables are reported missing, in this order.
            Assert.Equal(new[] { "Runs", "TaskResults", "AgentScopes", "Mutations", "DbJournal" }, await Store().GetMissingTablesAsync());
            // Reading a scope before migrations returns null instead of failing.
            Assert.Null(await new BenchmarkScopeStore(Store()).GetAsync(Guid.NewGuid()));
            var runner = new BenchmarkMigrationRunner(connection);
            runner.ApplyPendingMigrations();
            // A second run does not fail and leaves the tables in place.
            runner.ApplyPendingMigrations();
            Assert.Empty(await Store().GetMissingTablesAsync());
            // Scripts taken from the test assembly are refused with a checksum mismatch against
            // those already applied.
            var changed = Assert.Throws<InvalidOperationException>(() => runner.ApplyPendingMigrations(typeof(SqlStoreTests).Assembly));
            Assert.Contains("checksum mismatch", changed.Message);
        }

        [Fact]
        public async Task Runs_queue_one_batch_at_a_time_and_are_claimed_oldest_first()
        {
            new BenchmarkMigrationRunner(connection).ApplyPendingMigrations();
            var store = Store(); var batch = Guid.NewGuid();
            // Equal CreatedAt leaves SequenceInBatch to order the runs; passing the second run
            // first shows input order does not decide.
            var first = Run(batch, 1); var second = Run(batch, 2); second.CreatedAt = first.CreatedAt;
            Assert.True(await store.TryCreateQueuedRunsAsync(new[] { second, first }));
            // A new batch is refused while this batch still has queued runs.
            Assert.False(await store.TryCreateQueuedRunsAsync(new[] { Run(Guid.NewGuid(), 1) }));
            var claimed = await store.TryClaimNextQueuedRunAsync("node-a");
            Assert.Equal(first.RunId, claimed.RunId);
            Assert.Equal(RunStatus.Running, claimed.Status);
            // No second claim while the first run is Running, even though run 2 is still queued.
            Assert.Null(await store.TryClaimNextQueuedRunAsync("node-a"));
            Assert.True(await store.HeartbeatAsync(first.RunId, "node-a"));
            // A heartbeat counts only from the instance that claimed the run.
            Assert.False(await store.HeartbeatAsync(first.RunId, "node-b"));
            // Cancelling a queued run sets it straight to Cancelled; the Running first run is
            // unaffected.
            await store.RequestCancelAsync(second.RunId, "sitecore\\admin");
            Assert.Equal(RunStatus.Cancelled, (await store.GetRunAsync(second.RunId)).Status);
            Assert.True(await store.HasRunningRunAsync());
        }

        [Fact]
        public async Task A_run_is_deleted_only_when_finished_and_cleaned_up()
        {
            new BenchmarkMigrationRunner(connection).ApplyPendingMigrations();
            var store = Store(); var run = Run(Guid.NewGuid(), 1);
            await store.TryCreateQueuedRunsAsync(new[] { run });
            run = await store.TryClaimNextQueuedRunAsync("node-a");
            var agent = Guid.NewGuid();
            // The run gets a task whose shutdown is only Requested, a Released scope and one
            // mutation, so there is history for the delete to remove.
            var task = new BenchmarkTaskResult { RunId = run.RunId, TaskKey = "t", AgentId = agent, ShutdownState = ShutdownState.Requested };
            await store.UpsertTaskResultAsync(task);
            await store.UpsertScopeAsync(new AgentScope { AgentId = agent, RunId = run.RunId, State = ScopeState.Released });
            await store.AppendMutationAsync(agent, new Grading.MutationRecord { AgentId = agent, Type = "save", Allowed = true });
            // Refused while the run is Running.
            Assert.False(await store.DeleteRunAsync(run.RunId));
            run.Status = RunStatus.Completed; run.CompletedAt = DateTime.UtcNow; await store.CompleteRunAsync(run);
            // Still refused after completion, because its task is neither confirmed shut down nor
            // cleaned up.
            Assert.False(await store.DeleteRunAsync(run.RunId));
            // Deleting the agent's fixture history directly is refused by the database with error
            // number 51000.
            var refused = Assert.Throws<SqlException>(() => store.DeleteFixtureHistory(agent));
            Assert.Equal(51000, refused.Number);
            await store.SetTaskShutdownStateAsync(task.TaskResultId, ShutdownState.Confirmed);
            await store.SetTaskCleanedUpAsync(task.TaskResultId);
            // With shutdown Confirmed and cleanup recorded the delete succeeds and removes the
            // run's mutations too.
            Assert.True(await store.DeleteRunAsync(run.RunId));
            Assert.Empty(await store.GetMutationsAsync(agent));
            Assert.Null(await store.GetRunAsync(run.RunId));
        }

        [Fact]
        public async Task A_second_maintenance_lease_is_refused_while_the_first_is_held()
        {
            var store = Store();
            using (var first = await store.TryAcquireMaintenanceLeaseAsync())
            {
                Assert.NotNull(first);
                // A second acquire returns null while the first lease is held; after disposal a
                // new acquire succeeds.
                Assert.Null(await store.TryAcquireMaintenanceLeaseAsync());
            }
            using (var again = await store.TryAcquireMaintenanceLeaseAsync()) Assert.NotNull(again);
        }
    }
}
