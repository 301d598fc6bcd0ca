/*
 * Unit tests that need no running site and cover the pure benchmark rules. They exercise scope
 * boundaries and admission, crop approval, store coordinates and owned references, cleanup of task
 * copies, fixture history, scoring, request outcomes, budgets and manifest drift. Scope builds
 * fresh ids on every call, and cleanup runs against the in-memory Content class, which logs each
 * action it is asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using Ixrovik.Benchmark.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Benchmark.Tests
{
    public sealed class RulesTests
    {
        private const string Master = "sitecore:master";
        /// <summary>
        /// Both roots live in the store named by Master with coordinate version 1, and the armed
        /// instance is "node", matching the InstanceId of the runs passed to Admit.
        /// </summary>
        private static AgentScope Scope(ScopeState state = ScopeState.Armed) => new AgentScope { AgentId = Guid.NewGuid(), RunId = Guid.NewGuid(), ContentRootId = Guid.NewGuid(), ContentRootPath = "/sitecore/content/Runs/r/task", MediaRootId = Guid.NewGuid(), MediaRootPath = "/sitecore/media library/Runs/r/task", CoordinateVersion = 1, ContentRootStore = Master, MediaRootStore = Master, State = state, ArmedInstanceId = "node" };

        [Fact]
        public void Boundary_rules_contain_paths_by_segment_and_guard_roots_and_workflow_fields()
        {
            // Under compares case-insensitively and ignores a trailing slash on the root, but
            // matches whole segments only. So taskB is not under task, and a path containing a ..
            // segment does not count as under it.
            Assert.True(BoundaryRules.Under("/m/Task/a", "/m/task/"));
            Assert.False(BoundaryRules.Under("/m/taskB", "/m/task"));
            Assert.False(BoundaryRules.Under("/m/task/../other", "/m/task"));
            var scope = Scope();
            // A null result means the mutation is allowed, here a field edit under the content
            // root in the scope's own store.
            Assert.Null(BoundaryRules.Mutation(scope, Master, scope.ContentRootPath + "/Page", null, "edit-fields", new Dictionary<string, string> { ["Title"] = "x" }, null, null));
            Assert.Equal("Mutation is outside the Armed task scope.", BoundaryRules.Mutation(scope, "sitecore:web", scope.ContentRootPath + "/Page", null, "edit-fields", null, null, null));
            // A move whose second path lies outside the roots is refused as out of scope.
            Assert.Equal("Mutation is outside the Armed task scope.", BoundaryRules.Mutation(scope, Master, scope.ContentRootPath + "/Page", "/sitecore/content/Home/Page", "move-items", null, null, null));
            // The roots themselves are protected even though they lie inside the scope.
            Assert.Equal("Task roots cannot be moved, renamed or deleted.", BoundaryRules.Mutation(scope, Master, scope.MediaRootPath, null, "rename-item", null, null, null));
            var workflow = Guid.NewGuid().ToString("B");
            // Setting __Workflow through a field edit is refused even when the value equals the
            // workflow passed in.
            Assert.Equal("Workflow fields may only change through workflow commands, versioning or item creation.", BoundaryRules.Mutation(scope, Master, scope.ContentRootPath, null, "edit-fields", new Dictionary<string, string> { ["__Workflow"] = workflow }, workflow, new string[0]));
            // Item creation may set it, and the same GUID in upper case without braces is still
            // accepted.
            Assert.Null(BoundaryRules.Mutation(scope, Master, scope.ContentRootPath, null, "create-item", new Dictionary<string, string> { ["__Workflow"] = workflow.ToUpperInvariant().Trim('{', '}') }, workflow, new string[0]));
            Assert.Equal("Mutation is outside the Armed task scope.", BoundaryRules.Mutation(Scope(ScopeState.DenyAll), Master, scope.ContentRootPath, null, "edit-fields", null, null, null));
            // Only a mutating tool with an access-denied message counts; a read tool does not
            // count, and neither does the field-not-defined message.
            Assert.True(BoundaryRules.DeniedToolMutation("edit-fields", "Access denied to item"));
            Assert.False(BoundaryRules.DeniedToolMutation("get-items", "Access denied"));
            Assert.False(BoundaryRules.DeniedToolMutation("edit-fields", "Access denied: field is not defined on this instance"));
        }

        [Fact]
        public void Admission_and_crop_approval_need_an_armed_qualified_scope()
        {
            var scope = Scope();
            var run = new BenchmarkRun { Status = RunStatus.Running, InstanceId = "node" };
            // With the second argument false no scope is needed; with it true, a missing scope is
            // refused.
            Assert.Null(BoundaryRules.Admit(null, false, "node", null));
            Assert.Equal("Benchmark execution scope is not Armed.", BoundaryRules.Admit(null, true, "node", run));
            Assert.Null(BoundaryRules.Admit(scope, true, "node", run));
            // A store name with a leading space and no prefix makes the scope unqualified.
            scope.MediaRootStore = " master";
            Assert.Equal(BoundaryRules.UnqualifiedScope, BoundaryRules.Admit(scope, true, "node", run));
            scope = Scope();
            // Cropping within the media root into the media root itself is approved, but passing
            // doc-1 as a fifth argument withdraws the approval.
            Assert.True(ApprovalScopeDecider.Approve("crop-image", scope, scope.MediaRootPath + "/hero", scope.MediaRootPath));
            Assert.False(ApprovalScopeDecider.Approve("crop-image", scope, scope.MediaRootPath + "/hero", scope.MediaRootPath, "doc-1"));
            // A source outside the media root is flagged as a violation, while a missing target
            // folder only yields a message asking for one.
            ApprovalScopeDecider.Decide("crop-image", scope, "/sitecore/media library/Other/hero", scope.MediaRootPath, null, out var violation);
            Assert.True(violation);
            Assert.StartsWith("crop-image needs an explicit targetFolderId", ApprovalScopeDecider.Decide("crop-image", scope, scope.MediaRootPath + "/hero", null, null, out violation));
            Assert.False(violation);
            Assert.False(ApprovalScopeDecider.Approve("delete-item", scope, scope.MediaRootPath, scope.MediaRootPath));
        }

        private static BenchmarkTaskResult Task(AgentScope scope) => new BenchmarkTaskResult { RunId = scope.RunId, TaskKey = "task", AgentId = scope.AgentId, ContentRootId = scope.ContentRootId, MediaRootId = scope.MediaRootId };

        [Fact]
        public void Coordinates_resolve_only_in_the_served_store_and_a_declared_legacy_store_backfills()
        {
            // The lambda reads legacy at each call, so later assignments change the declared
            // legacy store that the resolver sees.
            string legacy = null;
            var resolver = new BenchmarkCoordinateResolver(Master, () => legacy);
            // Stamping works even when the scope carries no coordinate version or stores, and the
            // result is owned only in the served store.
            var scope = Scope(); scope.CoordinateVersion = null; scope.ContentRootStore = scope.MediaRootStore = null;
            var task = Task(scope);
            resolver.Stamp(task, scope);
            var coordinates = resolver.Resolve(task);
            Assert.True(coordinates.Owns(Master, scope.ContentRootId));
            Assert.False(coordinates.Owns("sitecore:web", scope.ContentRootId));
            Assert.Equal("recorded", coordinates.Provenance);
            // Changing a stored coordinate after stamping makes TryResolve fail with a reason that
            // names the foreign store.
            var foreign = Task(scope); resolver.Stamp(foreign, scope); foreign.MediaRootStore = "sitecore:web";
            Assert.False(resolver.TryResolve(foreign, out _, out var reason));
            Assert.Contains("belongs to store 'sitecore:web'", reason);
            var future = Task(scope); future.CoordinateVersion = 2;
            Assert.Contains("coordinate version 2", Assert.Throws<BenchmarkUnresolvedCoordinatesException>(() => resolver.Resolve(future)).Message);
            // This task has only the older owned-id list, with the content root listed twice. With
            // no declared legacy store it cannot resolve, and the reason names the setting.
            var old = Task(Scope()); old.OwnedItemIdsJson = JsonConvert.SerializeObject(new[] { old.ContentRootId, old.ContentRootId, old.MediaRootId });
            Assert.False(resolver.TryResolve(old, out _, out reason));
            Assert.Contains(BenchmarkCoordinateResolver.LegacyStoreSetting, reason);
            // A declared legacy store other than the one the resolver serves is refused.
            legacy = "sitecore:web";
            Assert.Contains("only serves", Assert.Throws<BenchmarkUnresolvedCoordinatesException>(() => resolver.Resolve(old)).Message);
            legacy = Master;
            // Once the served store is declared, the three listed ids collapse to two owned items
            // because of the duplicate.
            var declared = resolver.Resolve(old);
            Assert.Equal(2, declared.OwnedItems.Count);
            var oldScope = Scope(); oldScope.AgentId = old.AgentId.Value; oldScope.ContentRootId = old.ContentRootId.Value; oldScope.MediaRootId = old.MediaRootId.Value; oldScope.CoordinateVersion = null;
            // The first application records coordinate version 1 on both the task and the scope
            // and returns true. After that, the provenance reads operator-declared-legacy and a
            // second application returns false.
            Assert.True(resolver.ApplyDeclaredStore(old, oldScope, declared));
            Assert.Equal(1, old.CoordinateVersion);
            Assert.Equal(1, oldScope.CoordinateVersion);
            Assert.Equal("operator-declared-legacy", resolver.Resolve(old).Provenance);
            Assert.False(resolver.ApplyDeclaredStore(old, oldScope, declared));
        }

        [Fact]
        public void Owned_references_refuse_unqualified_or_unknown_payloads()
        {
            var reference = BenchmarkOwnedItemRef.Create(Master, Guid.NewGuid(), "en", 1);
            var json = BenchmarkOwnedItemRef.Serialize(new[] { reference });
            Assert.Equal(reference.Key, BenchmarkOwnedItemRef.Deserialize(json).Single().Key);
            Assert.Throws<ArgumentException>(() => BenchmarkOwnedItemRef.Create(Master, Guid.NewGuid(), "*"));
            // Deserialize refuses a payload with an unknown property, with coordinate version 2,
            // or with only whitespace.
            Assert.Throws<BenchmarkUnresolvedCoordinatesException>(() => BenchmarkOwnedItemRef.Deserialize(json.Replace("\"Version\":1", "\"Version\":1,\"Extra\":1")));
            Assert.Throws<BenchmarkUnresolvedCoordinatesException>(() => BenchmarkOwnedItemRef.Deserialize(json.Replace("\"CoordinateVersion\":1", "\"CoordinateVersion\":2")));
            Assert.Throws<BenchmarkUnresolvedCoordinatesException>(() => BenchmarkOwnedItemRef.Deserialize(" "));
        }

        /// <summary>
        /// Keeps items and the recycle bin in memory for any store, and logs each delete, purge,
        /// folder check and revoke in Done, so tests can assert which actions cleanup took and in
        /// what order.
        /// </summary>
        private sealed class Content : IBenchmarkOwnedContent
        {
            public Dictionary<Guid, BenchmarkOwnedItemFacts> Items = new Dictionary<Guid, BenchmarkOwnedItemFacts>();
            public List<BenchmarkRecycledEntry> Bin = new List<BenchmarkRecycledEntry>();
            public List<string> Done = new List<string>();
            public BenchmarkOwnedItemFacts Find(string store, Guid itemId) => Items.TryGetValue(itemId, out var f) ? f : null;
            public void DeletePermanently(string store, Guid itemId) { Done.Add("delete " + itemId); Items.Remove(itemId); }
            public IReadOnlyList<BenchmarkRecycledEntry> RecycleBin(string store) => Bin;
            public void PurgeRecycled(string store, Guid archivalId) => Done.Add("purge " + archivalId);
            public void DeleteFolderIfEmpty(string store, string path) => Done.Add("folder " + path);
            public void RevokeRunnerRights(string store, Guid itemId) => Done.Add("revoke " + itemId);
        }

        [Fact]
        public void Cleanup_deletes_only_owned_roots_under_the_run_and_purges_their_recycled_items()
        {
            var resolver = new BenchmarkCoordinateResolver(Master, null);
            var scope = Scope(); var task = Task(scope); resolver.Stamp(task, scope);
            var run = task.RunId.ToString("N"); var child = Guid.NewGuid();
            var content = new Content();
            // The content root sits in the run's folder, named by the run id in N format, and its
            // subtree holds the root and one child.
            content.Items[scope.ContentRootId] = new BenchmarkOwnedItemFacts { Path = "/sitecore/content/Ixrovik Benchmark Runs/" + run + "/task", SubtreeItemIds = new List<Guid> { scope.ContentRootId, child } };
            // ours is the recycled child of the owned subtree; theirs is an unrelated item from
            // elsewhere that must survive cleanup.
            var ours = new BenchmarkRecycledEntry { ArchivalId = Guid.NewGuid(), ItemId = child }; var theirs = new BenchmarkRecycledEntry { ArchivalId = Guid.NewGuid(), ItemId = Guid.NewGuid(), OriginalLocation = "/sitecore/content/Home" };
            content.Bin.AddRange(new[] { ours, theirs });
            // Cleanup is refused until the task's shutdown is Confirmed, and even then it is
            // refused for another agent's scope.
            Assert.Throws<InvalidOperationException>(() => BenchmarkCopyCleanup.DeleteCopies(task, scope, resolver, content));
            task.ShutdownState = ShutdownState.Confirmed;
            var stranger = Scope(); Assert.Contains("another agent", Assert.Throws<InvalidOperationException>(() => BenchmarkCopyCleanup.DeleteCopies(task, stranger, resolver, content)).Message);
            BenchmarkCopyCleanup.DeleteCopies(task, scope, resolver, content);
            // The owned root is deleted permanently first and the recycled child is purged next;
            // the unrelated recycled item is left alone.
            Assert.Equal(new[] { "delete " + scope.ContentRootId, "purge " + ours.ArchivalId }, content.Done.Take(2));
            Assert.DoesNotContain("purge " + theirs.ArchivalId, content.Done);
            var moved = Task(scope); resolver.Stamp(moved, scope); moved.ShutdownState = ShutdownState.Confirmed;
            // The content root is already gone from Items, and the media root is now found outside
            // the runs folder, so cleanup stops with an ownership mismatch.
            content.Items[scope.MediaRootId] = new BenchmarkOwnedItemFacts { Path = "/sitecore/media library/Elsewhere" };
            Assert.Equal("Cleanup ownership mismatch.", Assert.Throws<InvalidOperationException>(() => BenchmarkCopyCleanup.DeleteCopies(moved, scope, resolver, content)).Message);
        }

        private static TreeSnapshot Article(string title) => new TreeSnapshot { ContentRootPath = "/r/task", Items = { new ItemSnapshot { Id = Guid.NewGuid(), RelativePath = "Article", Versions = { new VersionSnapshot { Fields = new Dictionary<string, string> { ["Title"] = title } } } } } };
        /// <summary>
        /// Every entry touches the Title of Article. day picks a day of a fixed month in UTC, and
        /// undoDay, when given, marks the entry as undone on that day.
        /// </summary>
        private static FixtureHistoryEntry Entry(string old, string value, int day, int? undoDay = null) => new FixtureHistoryEntry { Path = "Article", Field = "Title", FieldId = Guid.NewGuid(), User = "benchmark-fixture/a", Date = new DateTime(2026, 3, day, 0, 0, 0, DateTimeKind.Utc), OldValue = old, Value = value, UndoDate = undoDay == null ? (DateTime?)null : new DateTime(2026, 3, undoDay.Value, 0, 0, 0, DateTimeKind.Utc) };

        [Fact]
        public void Fixture_history_resolves_a_chain_that_ends_at_the_copied_value()
        {
            var scope = Scope(ScopeState.DenyAll); scope.ContentRootPath = "/r/task";
            // The chain runs A to B, B to C (undone later), then B to D; skipping the undone step,
            // it ends at D, which matches the copied Title.
            var entries = new[] { Entry("A", "B", 1), Entry("B", "C", 2, 3), Entry("B", "D", 4) };
            var resolved = FixtureHistory.Resolve(entries, Article("D"), scope);
            // Operation ids are the agent's prefix plus the entry index padded to four digits, so
            // the third entry gets 0002.
            Assert.Equal(FixtureHistory.OperationPrefix(scope.AgentId) + "0002", resolved[2].OperationId);
            Assert.Equal("/r/task/Article", resolved[0].ItemPath);
            // With C copied, the chain ending at D does not match; a step whose old value X does
            // not follow B is inconsistent.
            Assert.Contains("does not end", Assert.Throws<InvalidOperationException>(() => FixtureHistory.Resolve(entries, Article("C"), scope)).Message);
            Assert.Contains("inconsistent", Assert.Throws<InvalidOperationException>(() => FixtureHistory.Resolve(new[] { Entry("A", "B", 1), Entry("X", "D", 4) }, Article("D"), scope)).Message);
            var local = Entry("A", "D", 1); local.Date = DateTime.SpecifyKind(local.Date, DateTimeKind.Local);
            Assert.Throws<InvalidOperationException>(() => FixtureHistory.Resolve(new[] { local }, Article("D"), scope));
            // Resolve passes with the DenyAll scope above and throws once the scope is Armed.
            scope.State = ScopeState.Armed;
            Assert.Throws<InvalidOperationException>(() => FixtureHistory.Resolve(entries, Article("D"), scope));
            Assert.Equal(3, FixtureHistory.ForTask("selective-rollback").Count);
            Assert.Null(FixtureHistory.ForTask("hero-crop"));
        }

        /// <summary>
        /// Each result is completed now with a known cost of 0.1, and its EvaluatedPoints equal its
        /// CorrectnessMax.
        /// </summary>
        private static BenchmarkTaskResult Graded(bool core, decimal correctness, decimal max, decimal weight = 1) => new BenchmarkTaskResult { IsCore = core, Weight = weight, CompletedAt = DateTime.UtcNow, CostKnown = true, Cost = 0.1m, GraderReportJson = JsonConvert.SerializeObject(new GraderReport { Correctness = correctness, CorrectnessMax = max, EvaluatedPoints = max }) };

        [Fact]
        public void Scores_aggregate_core_tasks_and_rank_complete_suites()
        {
            var manifest = new ExperimentManifest { Tasks = { new BenchmarkTaskDefinition { Weight = 2, GraderSpec = JObject.Parse("{\"checks\":[{\"key\":\"a\",\"kind\":\"exists\",\"points\":4}]}") }, new BenchmarkTaskDefinition { Weight = 1, GraderSpec = JObject.Parse("{\"checks\":[{\"key\":\"b\",\"kind\":\"budget\",\"toolCalls\":{\"max\":1,\"points\":2}}]}") } } };
            var run = new BenchmarkRun { Status = RunStatus.Completed, IsFullSuite = true, SuiteHash = "s", ModelItemId = Guid.NewGuid(), ModelName = "m" };
            // Only the core task counts toward correctness, scaled by its weight of 2: 3 x 2 = 6
            // out of 4 x 2 = 8. All points were evaluated, so coverage is 100, and cost sums both
            // tasks: 0.1 + 0.1 = 0.2.
            ScoreAggregator.Aggregate(run, new[] { Graded(true, 3, 4, 2), Graded(false, 1, 2) }, manifest);
            Assert.Equal(6m, run.Correctness);
            Assert.Equal(8m, run.CorrectnessMax);
            Assert.Equal(100m, run.CoveragePercent);
            Assert.Equal(0.2m, run.TotalCost);
            var better = new BenchmarkRun { Status = RunStatus.Completed, IsFullSuite = true, SuiteHash = "s", ModelItemId = Guid.NewGuid(), ModelName = "b", Correctness = 8, CorrectnessMax = 8, CostKnown = true };
            var stale = new BenchmarkRun { Status = RunStatus.Completed, IsFullSuite = true, SuiteHash = "old", ModelItemId = run.ModelItemId, ModelName = "m", Correctness = 8, CorrectnessMax = 8 };
            // b with 8/8 ranks above m with 6/8. The run for m's model under another suite hash is
            // not listed, but it is counted as stale on m's entry.
            var board = ScoreAggregator.BuildLeaderboard(new[] { run, better, stale }, "s");
            Assert.Equal(new[] { "b", "m" }, board.Select(e => e.ModelName));
            Assert.Equal(1, board[1].StaleRunCount);
            // With an even count the two middle values are averaged: 1, 2, 3, 4 gives (2 + 3) / 2
            // = 2.5.
            Assert.Equal(2.5m, ScoreAggregator.Median(new[] { 4m, 1m, 3m, 2m }));
        }

        [Fact]
        public void Request_outcomes_and_budget_stops_follow_pricing()
        {
            Assert.Equal(TaskStatus.Cancelled, BenchmarkRequestOutcome.Classify("Error", "Closed"));
            Assert.Equal(TaskStatus.Failed, BenchmarkRequestOutcome.Classify("completed", "error"));
            Assert.Equal(TaskStatus.Completed, BenchmarkRequestOutcome.Classify(null, null));
            // A priced model's limit is the budget times the factor, 10 x 0.9 = 9; without pricing
            // there is no cost limit.
            Assert.Equal(9m, BenchmarkBudgetPolicy.CostLimit(true, 10m, 0.9m));
            Assert.Null(BenchmarkBudgetPolicy.CostLimit(false, 10m, 0.9m));
            // The token fallback applies only without pricing and stops a run when used tokens
            // reach the limit: 9 of 10 passes, while 10 of 10 stops.
            Assert.Null(BenchmarkBudgetPolicy.TokenLimitReason(true, 500, 10));
            Assert.Null(BenchmarkBudgetPolicy.TokenLimitReason(false, 9, 10));
            Assert.Contains("fallback token limit reached (10 / 10)", BenchmarkBudgetPolicy.TokenLimitReason(false, 10, 10));
        }

        [Fact]
        public void Manifest_drift_names_the_changed_paths()
        {
            var recorded = new ExperimentManifest { Tasks = { new BenchmarkTaskDefinition { Key = "a", Prompt = "p", Seed = 1 } } };
            recorded.Verify(JsonConvert.DeserializeObject<ExperimentManifest>(JsonConvert.SerializeObject(recorded)));
            var current = new ExperimentManifest { Tasks = { new BenchmarkTaskDefinition { Key = "a", Prompt = "q", Seed = 2 } } };
            // Drift lists the differing paths in one message; a null manifest is reported as
            // missing.
            Assert.Equal("manifest-drift: Tasks[0].Prompt, Tasks[0].Seed", Assert.Throws<InvalidOperationException>(() => recorded.Verify(current)).Message);
            Assert.Equal("manifest-drift: missing manifest", Assert.Throws<InvalidOperationException>(() => recorded.Verify(null)).Message);
        }
    }
}
