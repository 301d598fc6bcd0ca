/*
 * The platform stand-in's own services configurator: registers its agents, execution, allowance,
 * edit-history, AI, websockets, accounts and settings services, the controller gate, and Lazy<T>
 * and Optional<T> resolution in the site's container.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.DependencyInjection;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Users;
using Sitecore.DependencyInjection;

namespace Ixrovik
{
    public sealed class PlatformServicesConfigurator : IServicesConfigurator
    {
        public void Configure(IServiceCollection services)
        {
            services.AddSingleton<IAgentRepository, InMemoryAgentRepository>();
            services.AddSingleton<AgentOrchestrator>();
            services.AddSingleton<IAgentExecutionService, AgentExecutionService>();
            services.AddSingleton<IOperationAllowanceStore, InMemoryOperationAllowanceStore>();
            services.AddSingleton(_ => new EditOperationSqlStore(IxrovikConnectionStringResolver.GetConnectionString()));
            services.AddSingleton<Ai.Clients.AiProviderSource>();
            services.AddSingleton<Websockets>();
            services.AddSingleton<IAccountIdDirectory, AccountIdDirectory>();
            services.AddSingleton<INativeSettingsDiscovery, NativeSettingsDiscovery>();
            services.AddTransient<ControllerGate>();
            services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));
            services.AddTransient(typeof(Optional<>), typeof(Optional<>));
        }

        private sealed class LazyService<T> : Lazy<T>
        {
            public LazyService(IServiceProvider services) : base(() => services.GetRequiredService<T>()) { }
        }
    }
}
