using System;
using System.IO;
using System.Linq;
using Ixrovik.Benchmark.Services;
using Microsoft.Extensions.DependencyInjection;
using Sitecore.Configuration;
using Sitecore.Hosting;
using Xunit;

namespace Ixrovik.Benchmark.Tests
{
    /// <summary>The site as it joins the module, in this process: includes, container, items, start.</summary>
    public sealed class SiteFixture : IDisposable
    {
        public SiteFixture()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            DatabaseFile = Path.Combine(Path.GetTempPath(), "ixrovik-tests-" + Guid.NewGuid().ToString("N") + ".db");
            Runtime = new SiteRuntime(new[] { Path.Combine(folder, "Ixrovik.config"), Path.Combine(folder, "App_Config", "Include", "Ixrovik.Benchmark.config") },
                new[] { Path.Combine(folder, "sitecore.items.json"), Path.Combine(folder, "Items", "Ixrovik.Benchmark.items.json") });
            Settings.Set("Ixrovik.ConnectionString", "Data Source=" + DatabaseFile);
            Settings.Set("Ixrovik.Benchmark.PollIntervalMs", "100");
            Settings.Set("Ixrovik.Benchmark.ShutdownConfirmTimeoutSeconds", "1");
            Runtime.Services.GetRequiredService<Ixrovik.Operations.EditOperationSqlStore>().EnsureTable();
            Runtime.Initialize();
        }

        public string DatabaseFile { get; }
        public SiteRuntime Runtime { get; }
        public T Get<T>() => Runtime.Services.GetRequiredService<T>();

        public void Dispose() { Runtime.Dispose(); }
    }

    [CollectionDefinition("site")]
    public sealed class SiteCollection : ICollectionFixture<SiteFixture> { }
}
