/*
 * Keeps benchmark runs, task results, agent scopes and recorded mutations in SQL Server tables
 * whose names start with "Ixrovik.Benchmark.", reading and writing them through plain ADO.NET
 * commands. Model objects go out as parameters built from their writable properties, and rows come
 * back by being turned into JSON objects that Json.NET maps onto the model types. A run moves
 * Queued → Running → a finished state. At most one run is Running or NeedsRecovery at a time,
 * which is enforced by an exclusive queue app lock taken inside serializable transactions. Workers
 * must keep heartbeating a claimed run, since runs silent for more than 15 minutes are treated as
 * stale. Deleting a run or cleaning fixture history only goes ahead once agent shutdown and
 * cleanup have been confirmed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using System.Reflection;

namespace Ixrovik.Benchmark.Services
{
    public sealed class BenchmarkSqlStore
    {
        private readonly string connectionString;
        /// <summary>
        /// Prefixed to queue statements. LockTimeout=0 makes sp_getapplock fail at once instead of
        /// waiting, and the THROW turns that failure into a SqlException. Because the lock is owned
        /// by the transaction, commit or rollback releases it.
        /// </summary>
        private const string QueueLock = "DECLARE @r int; EXEC @r=sp_getapplock @Resource=N'Ixrovik.Benchmark.Queue', @LockMode='Exclusive', @LockOwner='Transaction', @LockTimeout=0; IF @r<0 THROW 51000, 'Benchmark queue is busy', 1;";

        public BenchmarkSqlStore(string connectionString) { this.connectionString = connectionString; }
        internal SqlConnection Connection() => new SqlConnection(connectionString);

        /// <summary>
        /// Deletes only edit operations with no AgentId whose Id starts with the agent's
        /// fixture-history prefix, and only once some task result for that agent has ShutdownState
        /// 'Confirmed'. Otherwise the batch throws error 51000 and nothing is deleted.
        /// </summary>
        public void DeleteFixtureHistory(Guid agentId)
        {
            if (agentId == Guid.Empty) throw new ArgumentException("Fixture history cleanup needs an owned agent ID.");
            using (var connection = Connection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "IF NOT EXISTS (SELECT 1 FROM [Ixrovik.Benchmark.TaskResults] WHERE AgentId = @SessionId AND ShutdownState = 'Confirmed')\n    THROW 51000, 'Fixture history cleanup requires confirmed shutdown.', 1;\nDELETE FROM [Ixrovik.EditOperations]\nWHERE SessionId = @SessionId AND Id LIKE @Prefix AND AgentId IS NULL";
                // The one @SessionId value is matched against TaskResults.AgentId in the check and
                // against EditOperations.SessionId in the delete.
                command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = agentId;
                command.Parameters.Add("@Prefix", SqlDbType.NVarChar, 100).Value = FixtureHistory.OperationPrefix(agentId) + "%";
                connection.Open(); command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null right away if another session holds the maintenance lock. Otherwise it
        /// returns a lease whose open connection keeps the session-owned lock alive until the lease
        /// is disposed, so the caller must dispose it.
        /// </summary>
        public async Task<IDisposable> TryAcquireMaintenanceLeaseAsync()
        {
            var connection = Connection();
            try
            {
                await connection.OpenAsync();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "DECLARE @r int; EXEC @r=sp_getapplock @Resource=N'Ixrovik.Benchmark.Maintenance',@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0; SELECT @r;";
                    // A negative return code from sp_getapplock means the lock was not granted.
                    // The connection is closed so that no half-open lease is left behind.
                    if ((int)await command.ExecuteScalarAsync() < 0) { connection.Dispose(); return null; }
                }
                return new MaintenanceLease(connection);
            }
            catch { connection.Dispose(); throw; }
        }

        private sealed class MaintenanceLease : IDisposable
        {
            private SqlConnection connection;
            public MaintenanceLease(SqlConnection connection) { this.connection = connection; }
            public void Dispose()
            {
                // Interlocked.Exchange makes Dispose idempotent: only the first call gets the
                // connection, and later or concurrent calls return without doing anything.
                var c = System.Threading.Interlocked.Exchange(ref connection, null); if (c == null) return;
                // The lock is released explicitly before the connection is disposed, and the
                // finally block closes the connection even if the release fails.
                try { using (var command = c.CreateCommand()) { command.CommandText = "EXEC sp_releaseapplock @Resource=N'Ixrovik.Benchmark.Maintenance',@LockOwner='Session'"; command.ExecuteNonQuery(); } } finally { c.Dispose(); }
            }
        }

        /// <summary>
        /// Every public writable property is treated as a column, so each one on a saved model
        /// needs a matching column in its table.
        /// </summary>
        private static PropertyInfo[] Columns<T>() => typeof(T).GetProperties().Where(p => p.CanWrite).ToArray();
        /// <summary>
        /// Enums are stored by name, and null becomes DBNull. Strings are sent as NVARCHAR(MAX) so
        /// that plans do not vary with string length. Decimals are fixed at precision 18 and scale
        /// 6.
        /// </summary>
        private static void Parameter(SqlCommand command, string name, object value)
        {
            if (value is Enum) value = value.ToString();
            var parameter = command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            if (value is string) { parameter.SqlDbType = SqlDbType.NVarChar; parameter.Size = -1; }
            if (value is decimal) { parameter.Precision = 18; parameter.Scale = 6; }
        }

        private async Task<int> Execute(string sql, object args = null)
        {
            using (var c = Connection()) { await c.OpenAsync(); using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; Args(cmd, args); return await cmd.ExecuteNonQueryAsync(); } }
        }

        private static void Args(SqlCommand cmd, object args)
        {
            if (args == null) return;
            // Each property of the anonymous args object becomes an @-parameter with the same
            // name.
            foreach (var p in args.GetType().GetProperties()) Parameter(cmd, "@" + p.Name, p.GetValue(args));
        }

        private async Task<List<T>> Query<T>(string sql, object args = null)
        {
            using (var c = Connection()) { await c.OpenAsync(); using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; Args(cmd, args); return await Read<T>(cmd); } }
        }

        /// <summary>
        /// Each row becomes a JObject keyed by column name, with SQL NULL mapped to a JSON null,
        /// and Json.NET then binds it to T by name. Columns with no matching property are dropped.
        /// </summary>
        private static async Task<List<T>> Read<T>(SqlCommand cmd)
        {
            var rows = new List<T>();
            using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync())
            {
                var j = new JObject();
                for (int i = 0; i < r.FieldCount; i++) j[r.GetName(i)] = r.IsDBNull(i) ? JValue.CreateNull() : JToken.FromObject(r.GetValue(i));
                rows.Add(j.ToObject<T>());
            }
            return rows;
        }

        private static async Task Save<T>(SqlConnection c, SqlTransaction tx, string table, string key, T row, bool insertOnly = false)
        {
            var columns = Columns<T>(); using (var cmd = c.CreateCommand()) { cmd.Transaction = tx;
                string names = string.Join(",", columns.Select(p => "[" + p.Name + "]"));
                string values = string.Join(",", columns.Select(p => "@" + p.Name));
                string insert = "INSERT INTO [Ixrovik.Benchmark." + table + "] (" + names + ") VALUES (" + values + ");";
                cmd.CommandText = insertOnly ? insert : "UPDATE [Ixrovik.Benchmark." + table + "] SET " + string.Join(",", columns.Where(p => p.Name != key).Select(p => "[" + p.Name + "]=@" + p.Name)) + " WHERE [" + key + "]=@" + key + "; IF @@ROWCOUNT=0 " + insert;
                foreach (var p in columns) Parameter(cmd, "@" + p.Name, p.GetValue(row)); await cmd.ExecuteNonQueryAsync(); } }

        public async Task<bool> TryCreateQueuedRunsAsync(IReadOnlyList<BenchmarkRun> runs)
        {
            using (var c = Connection()) { await c.OpenAsync(); using (var tx = c.BeginTransaction(IsolationLevel.Serializable)) {
                // If any run is already queued or active, it returns false without committing, so
                // disposing the transaction rolls it back and releases the queue lock. A busy lock
                // throws instead of returning false.
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = QueueLock + "SELECT COUNT(*) FROM [Ixrovik.Benchmark.Runs] WHERE Status IN (N'Queued',N'Running',N'NeedsRecovery');"; if ((int)await cmd.ExecuteScalarAsync() > 0) return false; }
                // The whole batch is inserted in one transaction, so either all the given runs are
                // queued or none are.
                foreach (var run in runs) await Save(c, tx, "Runs", "RunId", run, true); tx.Commit(); return true; } }
        }

        /// <summary>
        /// Returns null when a run is already Running or NeedsRecovery, or when nothing is queued.
        /// Otherwise it marks the oldest queued run (by CreatedAt, then SequenceInBatch) as Running
        /// for this instance and returns the updated row read from OUTPUT inserted.*.
        /// </summary>
        public async Task<BenchmarkRun> TryClaimNextQueuedRunAsync(string instance)
        {
            using (var c = Connection()) { await c.OpenAsync(); using (var tx = c.BeginTransaction(IsolationLevel.Serializable)) {
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; Parameter(cmd, "@instance", instance); cmd.CommandText = QueueLock + "\nIF NOT EXISTS(SELECT 1 FROM [Ixrovik.Benchmark.Runs] WHERE Status IN (N'Running',N'NeedsRecovery'))\nBEGIN\n;WITH nextRun AS (SELECT TOP(1) * FROM [Ixrovik.Benchmark.Runs] WITH(UPDLOCK) WHERE Status=N'Queued' ORDER BY CreatedAt,SequenceInBatch)\nUPDATE nextRun SET Status=N'Running',InstanceId=@instance,StartedAt=SYSUTCDATETIME(),HeartbeatAt=SYSUTCDATETIME() OUTPUT inserted.*;\nEND";
                    var rows = await Read<BenchmarkRun>(cmd); tx.Commit(); return rows.FirstOrDefault(); } } }
        }

        /// <summary>
        /// Returns true only if exactly one row was updated. False means the run is no longer
        /// Running or is owned by another instance, so the caller should stop working on it.
        /// </summary>
        public async Task<bool> HeartbeatAsync(Guid runId, string instance) => await Execute("UPDATE [Ixrovik.Benchmark.Runs] SET HeartbeatAt=SYSUTCDATETIME() WHERE RunId=@runId AND InstanceId=@instance AND Status=N'Running'", new { runId, instance }) == 1;
        /// <summary>
        /// SET expressions see the values from before the update. A Queued run therefore becomes
        /// Cancelled with CompletedAt stamped, while a Running run keeps its status and only
        /// records the request, which its worker has to notice. Runs in any other status are left
        /// untouched.
        /// </summary>
        public Task RequestCancelAsync(Guid runId, string user) => Execute("UPDATE [Ixrovik.Benchmark.Runs] SET CancelRequestedAt=SYSUTCDATETIME(),CancelRequestedBy=@user,Status=CASE WHEN Status=N'Queued' THEN N'Cancelled' ELSE Status END,CompletedAt=CASE WHEN Status=N'Queued' THEN SYSUTCDATETIME() ELSE CompletedAt END WHERE RunId=@runId AND Status IN (N'Queued',N'Running')", new { runId, user });
        public async Task<DateTime?> GetCancelRequestAsync(Guid runId) => (await GetRunAsync(runId))?.CancelRequestedAt;

        public async Task UpdateRunProgressAsync(BenchmarkRun run)
        {
            // Ownership, cancellation, heartbeat, manifest and suite-hash columns are never
            // written here. This stops a worker's progress save from overwriting a cancel request
            // or a newer heartbeat.
            var columns = Columns<BenchmarkRun>().Where(p => !new[] { "RunId", "InstanceId", "CancelRequestedAt", "CancelRequestedBy", "HeartbeatAt", "ManifestJson", "SuiteHash" }.Contains(p.Name)).ToArray();
            using (var c = Connection()) { await c.OpenAsync(); using (var cmd = c.CreateCommand()) {
                cmd.CommandText = "UPDATE [Ixrovik.Benchmark.Runs] SET " + string.Join(",", columns.Select(p => "[" + p.Name + "]=@" + p.Name)) + " WHERE RunId=@RunId AND InstanceId=@InstanceId AND Status IN (N'Running',N'NeedsRecovery')";
                foreach (var p in columns) Parameter(cmd, "@" + p.Name, p.GetValue(run));
                Parameter(cmd, "@RunId", run.RunId); Parameter(cmd, "@InstanceId", run.InstanceId);
                // The update matches only while this instance still owns the run in Running or
                // NeedsRecovery. Any other row count throws, so a worker that lost the run cannot
                // keep writing to it.
                if (await cmd.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Benchmark run ownership lost."); } }
        }

        /// <summary>
        /// Completion uses the same ownership-checked update, so the final status only lands while
        /// the run is still owned.
        /// </summary>
        public Task CompleteRunAsync(BenchmarkRun run) => UpdateRunProgressAsync(run);
        /// <summary>
        /// Has no instance or status condition and can set any status on any run.
        /// </summary>
        public Task MarkRunAsync(Guid runId, RunStatus status) => Execute("UPDATE [Ixrovik.Benchmark.Runs] SET Status=@status WHERE RunId=@runId", new { runId, status = status.ToString() });
        /// <summary>
        /// Fifteen minutes without a heartbeat marks a run as stale. The same threshold is used by
        /// GetTasksAwaitingRecoveryAsync and GetStaleRunsAsync.
        /// </summary>
        public Task MarkStaleRunsForRecoveryAsync() => Execute("UPDATE [Ixrovik.Benchmark.Runs] SET Status=N'NeedsRecovery' WHERE Status=N'Running' AND HeartbeatAt<DATEADD(minute,-15,SYSUTCDATETIME())");
        public Task<List<BenchmarkRun>> GetFinishedRunsBeforeAsync(DateTime cutoff) => Query<BenchmarkRun>("SELECT * FROM [Ixrovik.Benchmark.Runs] WHERE CompletedAt<@cutoff AND Status NOT IN(N'Running',N'NeedsRecovery',N'Queued')", new { cutoff });
        public async Task UpsertTaskResultAsync(BenchmarkTaskResult task) { using (var c = Connection()) { await c.OpenAsync(); await Save(c, null, "TaskResults", "TaskResultId", task); } }
        public Task SetTaskShutdownStateAsync(Guid id, ShutdownState state) => Execute("UPDATE [Ixrovik.Benchmark.TaskResults] SET ShutdownState=@state WHERE TaskResultId=@id", new { id, state = state.ToString() });
        public Task SetTaskErrorMessageAsync(Guid id, string message) => Execute("UPDATE [Ixrovik.Benchmark.TaskResults] SET ErrorMessage=@message WHERE TaskResultId=@id", new { id, message });
        /// <summary>
        /// Only sets CleanedUpAt once shutdown is Confirmed. For other states the call matches no
        /// rows.
        /// </summary>
        public Task SetTaskCleanedUpAsync(Guid id) => Execute("UPDATE [Ixrovik.Benchmark.TaskResults] SET CleanedUpAt=SYSUTCDATETIME() WHERE TaskResultId=@id AND ShutdownState=N'Confirmed'", new { id });
        public async Task<BenchmarkRun> GetRunAsync(Guid runId) => (await Query<BenchmarkRun>("SELECT * FROM [Ixrovik.Benchmark.Runs] WHERE RunId=@runId", new { runId })).FirstOrDefault();
        /// <summary>
        /// Paging is clamped before the query runs: skip=-5 becomes 0, take=0 becomes 1 and
        /// take=1000 becomes 500. A null modelItemId or status turns that filter off.
        /// </summary>
        public Task<List<BenchmarkRun>> ListRunsAsync(int skip=0,int take=50,Guid? modelItemId=null,string status=null) => Query<BenchmarkRun>("SELECT * FROM [Ixrovik.Benchmark.Runs] WHERE (@modelItemId IS NULL OR ModelItemId=@modelItemId) AND (@status IS NULL OR Status=@status) ORDER BY CreatedAt DESC,SequenceInBatch OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY", new { skip=Math.Max(0,skip), take=Math.Max(1,Math.Min(500,take)), modelItemId, status });
        public async Task<int> CountRunsAsync(Guid? modelItemId=null,string status=null) => (await Query<JObject>("SELECT COUNT(*) total FROM [Ixrovik.Benchmark.Runs] WHERE (@modelItemId IS NULL OR ModelItemId=@modelItemId) AND (@status IS NULL OR Status=@status)", new { modelItemId, status })).Select(x=>(int)x["total"]).Single();
        public Task<List<BenchmarkTaskResult>> GetTaskResultsAsync(Guid runId) => Query<BenchmarkTaskResult>("SELECT * FROM [Ixrovik.Benchmark.TaskResults] WHERE RunId=@runId ORDER BY StartedAt,TaskKey", new { runId });
        public Task<List<BenchmarkRun>> GetCompletedRunsForLeaderboardAsync() => Query<BenchmarkRun>("SELECT * FROM [Ixrovik.Benchmark.Runs] WHERE Status=N'Completed' AND IsFullSuite=1");
        public async Task<List<Guid>> GetAgentIdsForRunAsync(Guid runId) => (await GetTaskResultsAsync(runId)).Where(t=>t.AgentId.HasValue).Select(t=>t.AgentId.Value).ToList();
        /// <summary>
        /// Lists tasks with an agent whose shutdown is unconfirmed or whose cleanup is not done, as
        /// long as their run is no longer Running or has gone 15 minutes without a heartbeat.
        /// </summary>
        public Task<List<BenchmarkTaskResult>> GetTasksAwaitingRecoveryAsync() => Query<BenchmarkTaskResult>("SELECT t.* FROM [Ixrovik.Benchmark.TaskResults] t JOIN [Ixrovik.Benchmark.Runs] r ON r.RunId=t.RunId\nWHERE t.AgentId IS NOT NULL AND (t.ShutdownState<>N'Confirmed' OR t.CleanedUpAt IS NULL)\nAND (r.Status<>N'Running' OR r.HeartbeatAt<DATEADD(minute,-15,SYSUTCDATETIME())) ORDER BY t.StartedAt");
        public Task<List<BenchmarkRun>> GetStaleRunsAsync() => Query<BenchmarkRun>("SELECT * FROM [Ixrovik.Benchmark.Runs] WHERE Status=N'Running' AND HeartbeatAt<DATEADD(minute,-15,SYSUTCDATETIME())");
        /// <summary>
        /// Lists unreleased scopes of finished runs whose agent's task has confirmed shutdown and
        /// has either been cleaned up or has KeptUntil set.
        /// </summary>
        public Task<List<AgentScope>> GetScopesAwaitingReleaseAsync() => Query<AgentScope>("SELECT s.* FROM [Ixrovik.Benchmark.Runs] r\nJOIN [Ixrovik.Benchmark.AgentScopes] s ON s.RunId=r.RunId\nJOIN [Ixrovik.Benchmark.TaskResults] t ON t.AgentId=s.AgentId\nWHERE r.Status NOT IN(N'Running',N'Queued',N'NeedsRecovery') AND s.State<>N'Released'\nAND t.ShutdownState=N'Confirmed' AND (t.CleanedUpAt IS NOT NULL OR t.KeptUntil IS NOT NULL)");

        public async Task<bool> DeleteRunAsync(Guid runId)
        {
            // This is a single batch under XACT_ABORT, so any error rolls everything back. UPDLOCK
            // with HOLDLOCK keeps the run row locked while the checks run. Deletion happens only
            // when the run is finished, every agent task is confirmed and cleaned up, and every
            // scope is released. Mutations are then removed through their scopes, followed by the
            // scopes and the run.
            var rows = await Query<JObject>("SET XACT_ABORT ON; BEGIN TRANSACTION;\nDECLARE @deleted int=0;\nIF EXISTS(SELECT 1 FROM [Ixrovik.Benchmark.Runs] WITH(UPDLOCK,HOLDLOCK) WHERE RunId=@runId AND Status NOT IN(N'Running',N'NeedsRecovery',N'Queued'))\nAND NOT EXISTS(SELECT 1 FROM [Ixrovik.Benchmark.TaskResults] WHERE RunId=@runId AND AgentId IS NOT NULL AND (ShutdownState<>N'Confirmed' OR CleanedUpAt IS NULL))\nAND NOT EXISTS(SELECT 1 FROM [Ixrovik.Benchmark.AgentScopes] WHERE RunId=@runId AND State<>N'Released')\nBEGIN\nDELETE m FROM [Ixrovik.Benchmark.Mutations] m JOIN [Ixrovik.Benchmark.AgentScopes] s ON s.AgentId=m.AgentId WHERE s.RunId=@runId;\nDELETE FROM [Ixrovik.Benchmark.AgentScopes] WHERE RunId=@runId;\nDELETE FROM [Ixrovik.Benchmark.Runs] WHERE RunId=@runId; SET @deleted=@@ROWCOUNT;\nEND\nCOMMIT; SELECT @deleted deleted;", new { runId });
            // @deleted stays 0 when a check fails or the run is missing, so false covers both
            // cases.
            return (int)rows.Single()["deleted"] == 1;
        }

        /// <summary>
        /// Each run is deleted in its own transaction. Runs that fail DeleteRunAsync's checks are
        /// skipped, so the count returned can be lower than the number selected.
        /// </summary>
        public async Task<int> DeleteRunsOlderThanAsync(DateTime cutoff) { var rows = await Query<BenchmarkRun>("SELECT * FROM [Ixrovik.Benchmark.Runs] WHERE CompletedAt<@cutoff AND Status NOT IN(N'Running',N'NeedsRecovery',N'Queued')", new { cutoff }); int n=0; foreach(var row in rows)if(await DeleteRunAsync(row.RunId))n++; return n; }
        public async Task UpsertScopeAsync(AgentScope scope) { using (var c=Connection()) { await c.OpenAsync(); await Save(c,null,"AgentScopes","AgentId",scope); } }
        public Task SetScopeStateAsync(Guid agentId, ScopeState state) => Execute("UPDATE [Ixrovik.Benchmark.AgentScopes] SET State=@state,UpdatedAt=SYSUTCDATETIME() WHERE AgentId=@agentId", new { agentId, state = state.ToString() });
        public async Task<AgentScope> GetScopeAsync(Guid agentId) => (await Query<AgentScope>("SELECT * FROM [Ixrovik.Benchmark.AgentScopes] WHERE AgentId=@agentId", new { agentId })).FirstOrDefault();
        public Task<List<AgentScope>> GetScopesForRunAsync(Guid runId) => Query<AgentScope>("SELECT * FROM [Ixrovik.Benchmark.AgentScopes] WHERE RunId=@runId", new { runId });
        public async Task<bool> HasRunningRunAsync() => (await Query<JObject>("SELECT TOP(1) RunId FROM [Ixrovik.Benchmark.Runs] WHERE Status=N'Running'")).Count > 0;
        /// <summary>
        /// The server sets Timestamp. Records are stored as JSON and read back in MutationId order.
        /// </summary>
        public Task AppendMutationAsync(Guid agentId, MutationRecord mutation) => Execute("INSERT INTO [Ixrovik.Benchmark.Mutations] (AgentId,Timestamp,RecordJson) VALUES(@agentId,SYSUTCDATETIME(),@json)", new { agentId, json = JsonConvert.SerializeObject(mutation) });
        public async Task<List<MutationRecord>> GetMutationsAsync(Guid agentId) => (await Query<JObject>("SELECT RecordJson FROM [Ixrovik.Benchmark.Mutations] WHERE AgentId=@agentId ORDER BY MutationId", new { agentId })).Select(j=>JsonConvert.DeserializeObject<MutationRecord>((string)j["RecordJson"])).ToList();
        /// <summary>
        /// These are columns checked individually by GetMissingTablesAsync, keyed by table suffix.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, string[]> CoordinateColumns = new Dictionary<string, string[]> { ["TaskResults"]=new[]{"CoordinateVersion","ContentRootStore","MediaRootStore","OwnedItemRefsJson","CoordinateProvenance"}, ["AgentScopes"]=new[]{"CoordinateVersion","ContentRootStore","MediaRootStore","CoordinateProvenance"} };
        public async Task<List<string>> GetMissingTablesAsync()
        {
            var missing = new List<string>();
            // OBJECT_ID with type 'U' returns NULL when no user table of that name exists in dbo.
            foreach (var name in new[]{"Runs","TaskResults","AgentScopes","Mutations","DbJournal"})
                if ((await Query<JObject>("SELECT OBJECT_ID(@table,'U') id", new {table="[dbo].[Ixrovik.Benchmark." + name + "]"})).All(j => j["id"].Type == JTokenType.Null)) missing.Add(name);
            // Columns are checked only on tables that exist, and COL_LENGTH returns NULL for a
            // missing column. A result could be ["Mutations", "AgentScopes.CoordinateVersion"].
            foreach (var column in CoordinateColumns.Where(c=>!missing.Contains(c.Key)).SelectMany(c=>c.Value.Select(v=>new{Table=c.Key,Column=v})))
                if ((await Query<JObject>("SELECT COL_LENGTH(@table,@column) size", new{table="[dbo].[Ixrovik.Benchmark." + column.Table + "]",column.Column})).All(j=>j["size"].Type==JTokenType.Null)) missing.Add(column.Table+"."+column.Column);
            return missing;
        }
    }
}
