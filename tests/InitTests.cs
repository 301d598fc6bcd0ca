/*
 * Checks, against the shared site, what module initialisation registers and how the benchmark
 * settings item is read and bounded.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Web.Routing;
using Ixrovik.Benchmark.Services;
using Xunit;

namespace Ixrovik.Benchmark.Tests
{
    [Collection("site")]
    public sealed class InitTests
    {
        private readonly SiteFixture site;
        public InitTests(SiteFixture site) { this.site = site; }

        [Fact]
        public async Task Init_registers_the_module_route_and_applies_migrations()
        {
            Assert.True(Ixrovik.Modules.ModuleRegistry.Modules.ContainsKey("benchmark"));
            Assert.Contains(BenchmarkIds.RunnerUser, Ixrovik.Modules.ModuleRegistry.ServiceAccounts);
            Assert.NotNull(RouteTable.Routes["ixrovik.benchmark"]);
            Assert.Empty(await site.Get<BenchmarkSqlStore>().GetMissingTablesAsync());
            Assert.True(site.Get<BenchmarkEnvironmentService>().Prepared());
        }

        [Fact]
        public void Settings_are_read_from_the_settings_item_and_clamped()
        {
            Sitecore.Data.Items.Item item;
            // Security is disabled only while the item is fetched, so the lookup does not depend
            // on the test's context user.
            using (new Sitecore.SecurityModel.SecurityDisabler()) item = Models.BenchmarkSettings.SettingsItem(Sitecore.Configuration.Factory.GetDatabase("master"));
            var shipped = Models.BenchmarkSettings.Read(item);
            Assert.Null(shipped.JudgeModelId);
            Assert.True(shipped.DeepAudit);
            Assert.Equal(300, shipped.DefaultTaskTimeoutSeconds);
            // Writes out-of-range values to the shared settings item; the finally block puts back
            // 1, 300 and 1.5 so later tests read the same values again.
            item.Editing.BeginEdit(); item["Max Nudges"] = "3"; item["Default Task Timeout Seconds"] = "10"; item["Cost Safety Factor"] = "0.5"; item.Editing.EndEdit();
            try
            {
                // Read bounds each value: a Max Nudges of 3 reads as 1, a 10 second timeout reads
                // as 30, and a cost safety factor of 0.5 reads as 1.
                var clamped = Models.BenchmarkSettings.Read(item);
                Assert.Equal(1, clamped.MaxNudges);
                Assert.Equal(30, clamped.DefaultTaskTimeoutSeconds);
                Assert.Equal(1m, clamped.CostSafetyFactor);
            }
            finally { item.Editing.BeginEdit(); item["Max Nudges"] = "1"; item["Default Task Timeout Seconds"] = "300"; item["Cost Safety Factor"] = "1.5"; item.Editing.EndEdit(); }
            // A missing settings item is an error rather than a set of defaults.
            Assert.Throws<System.InvalidOperationException>(() => Models.BenchmarkSettings.Read(null));
        }
    }
}
