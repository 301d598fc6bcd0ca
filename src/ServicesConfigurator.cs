/*
 * Registers the benchmark controller and services in Sitecore's container, with one instance of
 * each service shared for the application's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Benchmark.Services;
using Ixrovik.Export;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Triggers;
using Sitecore.Configuration;
using Sitecore.DependencyInjection;

namespace Ixrovik.Benchmark
{
    public sealed class ServicesConfigurator : IServicesConfigurator
    {
        public void Configure(IServiceCollection services)
        {
            // Transient because an MVC controller instance must not serve more than one request.
            services.AddTransient<BenchmarkController>();
            // A factory resolves the connection string when the store is first requested, not
            // during registration.
            services.AddSingleton(_ => new BenchmarkSqlStore(IxrovikConnectionStringResolver.GetConnectionString()));
            services.AddSingleton(_ => new BenchmarkMigrationRunner(IxrovikConnectionStringResolver.GetConnectionString()));
            // The legacy store setting is passed as a delegate, so it is read each time the
            // resolver invokes it.
            services.AddSingleton(_ => new BenchmarkCoordinateResolver(BenchmarkSitecoreContent.OwningStore, () => Settings.GetSetting(BenchmarkCoordinateResolver.LegacyStoreSetting, null)));
            services.AddSingleton<IBenchmarkOwnedContent, BenchmarkSitecoreContent>();
            services.AddSingleton<BenchmarkEnvironmentService>();
            services.AddSingleton<BenchmarkFixtureService>();
            services.AddSingleton<BenchmarkFingerprintService>();
            services.AddSingleton<BenchmarkScopeStore>();
            services.AddSingleton<BenchmarkMutationGuard>();
            services.AddSingleton<BenchmarkShutdownService>();
            services.AddSingleton<BenchmarkAutoApprover>();
            services.AddSingleton<BenchmarkAgentRunner>();
            services.AddSingleton<BenchmarkRunService>();
            services.AddSingleton<BenchmarkOrphanCleanup>();
            // These interface registrations plug benchmark filters and policies into the export,
            // trigger, admission and workflow services.
            services.AddSingleton<IItemExportFilter, BenchmarkSubtreeExportFilter>();
            services.AddSingleton<IAgentTriggerEventFilter, BenchmarkTriggerEventFilter>();
            services.AddSingleton<IAgentExecutionAdmissionPolicy, BenchmarkExecutionAdmissionPolicy>();
            services.AddSingleton<IWorkflowCommandPolicy, BenchmarkWorkflowCommandPolicy>();
        }
    }
}
