/*
 * Pipeline processor that registers the module, its service account and its route, then applies
 * migrations, subscribes the mutation guard and starts reconciliation after a restart. The
 * dependencies are Lazy, so each one is created only when Process first uses it.
 */
using System;
using Ixrovik.Benchmark.Services;
using Ixrovik.Modules;
using Ixrovik.Mvc;
using Ixrovik.Services;
using Sitecore.Configuration;
using Sitecore.Pipelines;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.Routing;

namespace Ixrovik.Benchmark
{
    public sealed class Init
    {
        private readonly Lazy<BenchmarkMigrationRunner> _migrations;
        private readonly Lazy<BenchmarkMutationGuard> _mutationGuard;
        private readonly Lazy<BenchmarkRunService> _runs;

        public Init(
            Lazy<BenchmarkMigrationRunner> migrations,
            Lazy<BenchmarkMutationGuard> mutationGuard,
            Lazy<BenchmarkRunService> runs)
        {
            _migrations = migrations;
            _mutationGuard = mutationGuard;
            _runs = runs;
        }

        public void Process(PipelineArgs args)
        {
            ModuleRegistry.Register("benchmark", typeof(Init).Assembly.GetName().Version.ToString());
            ModuleRegistry.RegisterServiceAccount(Settings.GetSetting("Ixrovik.Benchmark.RunnerUserName", BenchmarkIds.RunnerUser));
            // Maps ixrovik/benchmark/{action} with status as the default action, checks the
            // action's HTTP method against the controller, and restricts lookup to the
            // Ixrovik.Benchmark namespace.
            RouteTable.Routes.MapRoute(
                "ixrovik.benchmark",
                "ixrovik/benchmark/{action}",
                new { Controller = "Benchmark", action = "status" },
                new { action = new MvcActionHttpMethodConstraint(typeof(BenchmarkController)) },
                new[] { "Ixrovik.Benchmark" });
            // Routes are registered before this try, so endpoints stay reachable and status can
            // report missing tables even if migrations fail.
            try
            {
                // Migrations run unless this setting is false, which it is not by default.
                if (Settings.GetBoolSetting("Ixrovik.Benchmark.ApplyMigrationsOnInit", true))
                    _migrations.Value.ApplyPendingMigrations(null);
                _mutationGuard.Value.Subscribe(BenchmarkFixtureService.Master);
                // Fire-and-forget: Process does not wait for reconciliation, so its failures are
                // caught and logged here, not by the outer catch.
                Task.Run(async () =>
                {
                    try { await _runs.Value.ReconcileAfterRestartAsync(); }
                    catch (Exception ex) { TraceLogResolver.Resolve().Error<Init>("Benchmark recovery failed; admission remains closed for prior arms.", ex); }
                });
            }
            catch (Exception ex)
            {
                TraceLogResolver.Resolve().Error<Init>("Benchmark initialization failed.", ex);
            }
        }
    }
}
