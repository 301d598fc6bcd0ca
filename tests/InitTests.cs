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
            Assert.NotNull(RouteTable.Routes["ixrovik.benchmark"]);
            Assert.Empty(await site.Get<BenchmarkSqlStore>().GetMissingTablesAsync());
        }
    }
}
