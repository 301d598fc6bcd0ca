/*
 * Starts one in-process site for the tests and gives them a claimed run to work in. The fixture
 * builds the runtime from two config files and two item files in the output folder. Before
 * Initialize it points the connection string at a new temporary database file, shortens polling
 * and the shutdown confirm timeout, and ensures the edit-operation table; it then prepares the
 * benchmark environment and disposes the run service. ArmedTask queues and claims one run, creates
 * its content and media folders and a page, and stores an Armed scope for them; disposing it marks
 * the run Completed.
 */
using System;
using System.IO;
using System.Linq;
using Ixrovik.Benchmark.Models;
using Ixrovik.Benchmark.Services;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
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
            // A new GUID per fixture gives each test process its own database file, so nothing
            // carries over from an earlier session.
            DatabaseFile = Path.Combine(Path.GetTempPath(), "ixrovik-tests-" + Guid.NewGuid().ToString("N") + ".db");
            Runtime = new SiteRuntime(new[] { Path.Combine(folder, "Ixrovik.config"), Path.Combine(folder, "App_Config", "Include", "Ixrovik.Benchmark.config") },
                new[] { Path.Combine(folder, "sitecore.items.json"), Path.Combine(folder, "Items", "Ixrovik.Benchmark.items.json") });
            Settings.Set("Ixrovik.ConnectionString", "Data Source=" + DatabaseFile);
            // Polling every 100 ms and a 1 second shutdown confirm timeout keep waits inside tests
            // short.
            Settings.Set("Ixrovik.Benchmark.PollIntervalMs", "100");
            Settings.Set("Ixrovik.Benchmark.ShutdownConfirmTimeoutSeconds", "1");
            // The edit-operation table is ensured before Initialize starts the site.
            Runtime.Services.GetRequiredService<Ixrovik.Operations.EditOperationSqlStore>().EnsureTable();
            Runtime.Initialize();
            Get<BenchmarkEnvironmentService>().Prepare();
            // The worker stays off in this process: the started site runs whole benchmarks.
            System.Threading.Thread.Sleep(1500);
            Get<BenchmarkRunService>().Dispose();
        }

        public string DatabaseFile { get; }
        public SiteRuntime Runtime { get; }
        /// <summary>
        /// GetRequiredService throws when T is not registered, so a test fails on a missing
        /// registration instead of working with null.
        /// </summary>
        public T Get<T>() => Runtime.Services.GetRequiredService<T>();

        public void Dispose() { Runtime.Dispose(); }
    }

    /// <summary>A claimed run with one armed task scope and its content and media roots in master.</summary>
    public sealed class ArmedTask : IDisposable
    {
        private readonly BenchmarkSqlStore store;
        /// <summary>
        /// manifestJson becomes the run's manifest; tests that check workflow fingerprints or run
        /// maintenance pass a serialized ExperimentManifest.
        /// </summary>
        public ArmedTask(SiteFixture site, string manifestJson = "{}")
        {
            store = site.Get<BenchmarkSqlStore>();
            var run = new BenchmarkRun { BatchId = Guid.NewGuid(), SequenceInBatch = 1, Status = RunStatus.Queued, ManifestJson = manifestJson };
            BenchmarkScopeStore.Write(() => store.TryCreateQueuedRunsAsync(new[] { run }));
            // The claim stamps the run with the run service's InstanceId, which the scope below
            // copies as ArmedInstanceId.
            Run = BenchmarkScopeStore.Read(() => store.TryClaimNextQueuedRunAsync(site.Get<BenchmarkRunService>().InstanceId));
            // The "N" format gives the run id as 32 hex digits without hyphens; the trailing
            // "task" matches the scope's TaskKey.
            var folder = Run.RunId.ToString("N") + "/task";
            using (new SecurityDisabler())
            {
                Content = BenchmarkEnvironmentService.EnsureFolder(BenchmarkIds.ContentRunsPath + "/" + folder);
                Media = BenchmarkEnvironmentService.EnsureFolder(BenchmarkIds.MediaRunsPath + "/" + folder, true);
                Page = Content.Add("Page", new TemplateID(Content.Database.GetItem(BenchmarkIds.TemplatesPath + "/Fixture Page").ID));
            }
            // The scope binds the agent id to this run and to the ids and paths of both roots in
            // master; State Armed, this instance and the current process token are what admission
            // compares, and SiteJobsTests shows a changed token being rejected.
            Scope = new AgentScope { AgentId = Guid.NewGuid(), RunId = Run.RunId, TaskKey = "task", ContentRootId = Content.ID.Guid, ContentRootPath = Content.Paths.FullPath, MediaRootId = Media.ID.Guid, MediaRootPath = Media.Paths.FullPath, CoordinateVersion = 1, ContentRootStore = "sitecore:master", MediaRootStore = "sitecore:master", State = ScopeState.Armed, ArmedInstanceId = Run.InstanceId, ArmedProcessToken = BenchmarkExecutionAdmissionPolicy.ProcessToken };
            BenchmarkScopeStore.Write(() => store.UpsertScopeAsync(Scope));
        }
        public BenchmarkRun Run { get; }
        public AgentScope Scope { get; }
        public Item Content { get; }
        public Item Media { get; }
        public Item Page { get; }
        /// <summary>
        /// Completing the run frees the queue: the store tests show a new batch and a second claim
        /// are refused while a run is outstanding, so the next ArmedTask depends on this.
        /// </summary>
        public void Dispose() => BenchmarkScopeStore.Write(() => store.MarkRunAsync(Run.RunId, RunStatus.Completed));
    }

    /// <summary>
    /// xUnit creates one SiteFixture for every class marked with this collection name and does not
    /// run those classes in parallel, so they share one site and one database.
    /// </summary>
    [CollectionDefinition("site")]
    public sealed class SiteCollection : ICollectionFixture<SiteFixture> { }
}
