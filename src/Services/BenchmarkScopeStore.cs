/*
 * Looks up a benchmark agent's stored scope, returning null when SQL Server reports a missing
 * table (error 208), and wraps async store calls so synchronous callers can block on them.
 */
using Ixrovik.Agents.Execution;
using Ixrovik.Benchmark.Models;
using Sitecore.Configuration;
using System;
using System.Threading.Tasks;

namespace Ixrovik.Benchmark.Services
{
  public sealed class BenchmarkScopeStore
  {
    private readonly BenchmarkSqlStore store;
    public BenchmarkScopeStore(BenchmarkSqlStore store) { this.store = store; }
    public async Task<AgentScope> GetAsync(Guid agentId)
    {
      try { return await store.GetScopeAsync(agentId); }
      catch (System.Data.SqlClient.SqlException ex) when (ex.Number == 208) { return null; }
    }
    public AgentScope Current()
    {
      var id = AgentToolExecutionScope.Current?.AgentId;
      // Returns null outside an agent tool execution.
      return id == null ? null : Read(() => GetAsync(id.Value));
    }
    public static T Read<T>(Func<Task<T>> operation) => Task.Run(operation).GetAwaiter().GetResult();
    public static void Write(Func<Task> operation) => Task.Run(operation).GetAwaiter().GetResult();
    /// <summary>
    /// Compares without regard to case against a configurable runner user name.
    /// </summary>
    public static bool IsRunner(string user) => string.Equals(user, Settings.GetSetting("Ixrovik.Benchmark.RunnerUserName", BenchmarkIds.RunnerUser), StringComparison.OrdinalIgnoreCase);
  }
}
