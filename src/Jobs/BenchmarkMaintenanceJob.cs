/*
 * Periodic entry point that asks the run service to recover runs unless configuration disables it.
 * Any exception is logged rather than rethrown.
 */
using System;
using Ixrovik.Benchmark.Services;
using Sitecore.Configuration;

namespace Ixrovik.Benchmark.Jobs;

public sealed class BenchmarkMaintenanceJob
{
    /// <summary>
    /// Lazy, so the service is built only when an enabled pass reaches it.
    /// </summary>
    private readonly Lazy<BenchmarkRunService> _runs;

    public BenchmarkMaintenanceJob(Lazy<BenchmarkRunService> runs)
    {
        _runs = runs;
    }

    public void Run()
    {
        if (!Settings.GetBoolSetting("Ixrovik.Benchmark.MaintenanceJob.Enabled", true))
            return;
        try
        {
            BenchmarkScopeStore.Write(async () => await _runs.Value.RecoverAsync(null));
        }
        catch (Exception ex)
        {
            TraceLogResolver.Resolve().Error<BenchmarkMaintenanceJob>("Benchmark maintenance failed.", ex);
        }
    }
}
