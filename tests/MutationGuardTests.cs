/*
 * Saves real items in the master database while an armed benchmark task is active, and checks what
 * the mutation guard lets through, refuses and records. Edits made inside an
 * AgentToolExecutionScope are attributed to that agent and tool call. Each test then reads the
 * recorded mutations from BenchmarkSqlStore and expects the guard's in-flight count to be back at
 * zero.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Ixrovik.Benchmark.Services;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
using Xunit;

namespace Ixrovik.Benchmark.Tests
{
    /// <summary>The mutation guard as Init subscribes it to master's data engine.</summary>
    [Collection("site")]
    public sealed class MutationGuardTests
    {
        private const string Runner = @"sitecore\ixrovik-benchmark";
        private readonly SiteFixture site;
        public MutationGuardTests(SiteFixture site) { this.site = site; }

        /// <summary>
        /// Any refusal by the guard surfaces as an exception thrown out of this helper, which is
        /// what the Assert.Throws calls below catch.
        /// </summary>
        private static void Edit(Item item, string field, string value) { item.Editing.BeginEdit(); item[field] = value; item.Editing.EndEdit(); }

        [Fact]
        public async Task An_agent_edit_inside_its_armed_copy_passes_and_is_recorded()
        {
            using (var task = new ArmedTask(site))
            {
                using (AgentToolExecutionScope.Begin(task.Scope.AgentId, "call-1", "edit-fields", Runner)) Edit(task.Page, "Title", "Changed");
                Assert.Equal("Changed", task.Page["Title"]);
                // The count is zero once the tool scope has closed, so no edit is still counted as
                // running for the agent.
                Assert.Equal(0, site.Get<BenchmarkMutationGuard>().InFlight(task.Scope.AgentId));
                // Single also asserts that exactly one mutation was recorded for the agent.
                var recorded = (await site.Get<BenchmarkSqlStore>().GetMutationsAsync(task.Scope.AgentId)).Single();
                Assert.True(recorded.Allowed);
                Assert.Equal(new[] { "Title" }, recorded.ChangedFields);
                Assert.Equal(task.Page.Paths.FullPath, recorded.ItemPath);
            }
        }

        [Fact]
        public async Task Agent_changes_outside_the_copy_to_its_root_or_its_workflow_are_refused_and_recorded()
        {
            using (var task = new ArmedTask(site))
            {
                // The parent of the task's content root lies outside the copy.
                var outside = task.Content.Parent;
                using (AgentToolExecutionScope.Begin(task.Scope.AgentId, "call-1", "edit-fields", Runner))
                    Assert.Throws<BenchmarkScopeViolationException>(() => Edit(outside, "__Sortorder", "5"));
                using (AgentToolExecutionScope.Begin(task.Scope.AgentId, "call-2", "delete-item", Runner))
                    Assert.Equal("Task roots cannot be moved, renamed or deleted.", Assert.Throws<BenchmarkScopeViolationException>(() => task.Content.Delete()).Message);
                using (AgentToolExecutionScope.Begin(task.Scope.AgentId, "call-3", "execute-workflow-command", Runner))
                    Assert.Equal("Foreign workflow or state is forbidden.", Assert.Throws<BenchmarkScopeViolationException>(() => Edit(task.Page, "__Workflow state", Guid.NewGuid().ToString("B"))).Message);
                // Refused changes leave no trace: the outside field stays empty and the root still
                // exists.
                Assert.Equal("", outside["__Sortorder"]);
                Assert.NotNull(task.Content.Database.GetItem(task.Content.ID));
                var recorded = await site.Get<BenchmarkSqlStore>().GetMutationsAsync(task.Scope.AgentId);
                // Refusals are recorded too, in call order, each with Allowed set to false.
                Assert.Equal(new[] { "call-1", "call-2", "call-3" }, recorded.Select(m => m.ToolCallId));
                Assert.All(recorded, m => Assert.False(m.Allowed));
                Assert.Equal(0, site.Get<BenchmarkMutationGuard>().InFlight(task.Scope.AgentId));
            }
        }

        [Fact]
        public void The_definition_is_frozen_while_a_run_is_running_except_inside_a_write_scope()
        {
            Item settings;
            using (new SecurityDisabler()) settings = Factory.GetDatabase("master").GetItem(BenchmarkIds.ContentPath + "/Settings");
            var before = settings["Judge Seed"];
            using (new ArmedTask(site))
            {
                // While the armed task exists, a plain save of the settings item is refused.
                Assert.StartsWith("benchmark run in progress: save", Assert.Throws<BenchmarkScopeViolationException>(() => Edit(settings, "Judge Seed", "8")).Message);
                // A write scope for the item's own path lets the same save through, and it is also
                // used to restore the old value before the task ends.
                using (new BenchmarkDefinitionWriteScope(settings.Paths.FullPath)) Edit(settings, "Judge Seed", "8");
                Assert.Equal("8", settings["Judge Seed"]);
                using (new BenchmarkDefinitionWriteScope(settings.Paths.FullPath)) Edit(settings, "Judge Seed", before);
            }
            // Once the armed task is disposed, a plain save needs no write scope; this writes the
            // original value back again.
            Edit(settings, "Judge Seed", before);
        }
    }
}
