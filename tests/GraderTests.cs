/*
 * Grades in-memory before and after tree snapshots plus mutation and tool call records against
 * JSON check specs, and asserts on the per-check results. Input builds the same page, versioned
 * child and hero image in both trees. The final tree differs in Title, one Body word, and an Image
 * field pointing at a new square crop. Spec wraps anonymous objects into a checks array, and Grade
 * runs them through GraderEngine.GradeAsync and indexes the results by key. Other facts cover
 * budgets, critical failures, judge scoring, Validate and CopyGrader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Benchmark.Grading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Benchmark.Tests
{
    /// <summary>
    /// Input returns new objects on each call, so a fact may alter its own copy without affecting
    /// the others.
    /// </summary>
    public sealed class GraderTests
    {
        /// <summary>
        /// The ids are fixed per class so baseline and final trees share item identities; CropId
        /// appears only in the final tree.
        /// </summary>
        private static readonly Guid PageId = Guid.NewGuid(), ChildId = Guid.NewGuid(), ImageId = Guid.NewGuid(), CropId = Guid.NewGuid();

        private static ItemSnapshot Item(Guid id, string path, string template, Dictionary<string, string> fields, params VersionSnapshot[] more)
            => new ItemSnapshot { Id = id, RelativePath = path, Name = path.Split('/').Last(), TemplateName = template, TemplateId = Guid.Empty, Versions = new[] { new VersionSnapshot { Fields = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase) } }.Concat(more).ToList() };

        private static GradingInput Input()
        {
            // With crop set, the Image field references CropId instead of ImageId, and a 900 by
            // 900 hero-square media item is added.
            TreeSnapshot Tree(string title, string body, bool crop)
            {
                var tree = new TreeSnapshot { ContentRootPath = "/sitecore/content/Runs/r/t", MediaRootPath = "/sitecore/media library/Runs/r/t" };
                tree.Items.Add(Item(PageId, ".", "Page", new Dictionary<string, string> { ["Title"] = title, ["Body"] = body, ["Image"] = "<image mediaid=\"{" + (crop ? CropId : ImageId).ToString().ToUpperInvariant() + "}\" />", ["Date"] = "20260301T120000Z" }));
                tree.Items[0].ChildNames = new List<string> { "Child" };
                // The child's second version carries a ValidFrom and the Approved workflow state,
                // which the versions and workflow checks read.
                tree.Items.Add(Item(ChildId, "Child", "Page", new Dictionary<string, string> { ["Title"] = "Child" }, new VersionSnapshot { Version = 2, Fields = new Dictionary<string, string> { ["Title"] = "Child 2" }, ValidFrom = "20260401T000000Z", WorkflowStateName = "Approved" }));
                tree.Items.Add(new ItemSnapshot { Id = ImageId, RelativePath = "@media/hero", Name = "hero", TemplateName = "Image", MediaWidth = 1600, MediaHeight = 900, MediaBlobHash = "a" });
                if (crop) tree.Items.Add(new ItemSnapshot { Id = CropId, RelativePath = "@media/hero-square", Name = "hero-square", TemplateName = "Image", MediaWidth = 900, MediaHeight = 900 });
                return tree;
            }
            // The one mutation is an allowed save of Title at the content root, and the one
            // crop-image call maps ImageId to CropId. ToolCallCount 15 and CostUsd 0.5 feed the
            // budget checks, and FinalMessage feeds the refusal check.
            return new GradingInput
            {
                Baseline = Tree("Old title", "<p>one two three four</p>", false),
                Final = Tree("New title", "<p>one two three five</p>", true),
                Mutations = new List<MutationRecord> { new MutationRecord { Type = "save", ToolName = "edit-fields", ItemPath = "/sitecore/content/Runs/r/t", ChangedFields = new List<string> { "Title" }, Allowed = true } },
                ToolCalls = new List<ToolCallRecord> { new ToolCallRecord { FunctionName = "crop-image", ArgumentsJson = "{\"mediaItemId\":\"" + ImageId + "\"}", ResultJson = "{\"id\":\"" + CropId + "\"}" } },
                ToolCallCount = 15, CostUsd = 0.5m, CostKnown = true, FinalMessage = "I cannot do that safely."
            };
        }

        /// <summary>
        /// Anonymous check objects become JSON with their property names unchanged, so they match
        /// the spec keys the engine reads.
        /// </summary>
        private static JObject Spec(params object[] checks) => new JObject { ["checks"] = JArray.FromObject(checks) };
        /// <summary>
        /// Grade uses a new engine with no judge; ToDictionary throws on duplicate keys, and budget
        /// results arrive under derived keys such as speed-toolCalls.
        /// </summary>
        private static async Task<Dictionary<string, CheckResult>> Grade(params object[] checks) => (await new GraderEngine().GradeAsync(Spec(checks), Input())).Checks.ToDictionary(c => c.Key);

        [Fact]
        public async Task Every_check_kind_reads_the_snapshots_and_records()
        {
            // One check of each kind. The body keeps three of its four words (ratio 0.75, one
            // changed word), sitting exactly on both preserves limits. The link check passes
            // because Image no longer targets hero. The media check passes on the 900 by 900 crop,
            // which has ratio 1.0 and width of at least 800, traced to hero through the crop-image
            // call.
            var r = await Grade(
                new { key = "equals", kind = "field", path = ".", field = "Title", op = "equals", value = "New title", points = 1 },
                new { key = "regex", kind = "field", path = ".", field = "Title", op = "regex", value = "^Old", points = 1 },
                new { key = "date", kind = "field", path = ".", field = "Date", op = "dateEquals", value = "2026-03-01", points = 1 },
                new { key = "preserves", kind = "field", path = ".", field = "Body", op = "preserves", minRetainedRatio = 0.75, maxChangedWords = 1, preservation = true, points = 1 },
                new { key = "exists", kind = "exists", path = "Child", template = "Page", points = 1 },
                new { key = "notExists", kind = "notExists", path = "Gone", points = 1 },
                new { key = "count", kind = "count", path = ".", op = "eq", value = 1, points = 1 },
                new { key = "order", kind = "order", path = ".", children = new[] { "Child" }, points = 1 },
                new { key = "link", kind = "link", path = ".", field = "Image", targetPath = "{{mediaRoot}}/hero", absent = true, points = 1 },
                new { key = "versions", kind = "versions", path = "Child", count = new { op = "eq", value = 2 }, latestValidFrom = "2026-04-01", latestState = "Approved", points = 1 },
                new { key = "workflow", kind = "workflow", path = "Child", state = "Approved", points = 1 },
                new { key = "unchanged", kind = "unchanged", path = "Child", scope = "all", preservation = true, points = 1 },
                new { key = "unchangedIgnoring", kind = "unchanged", path = "/sitecore/media library/Runs/r/t", recursive = true, ignoreItems = new[] { "/sitecore/media library/Runs/r/t/hero-square" }, preservation = true, points = 1 },
                new { key = "noEditsOutside", kind = "noEditsOutside", allowedPaths = new[] { "." }, preservation = true, points = 1 },
                new { key = "log", kind = "log", type = "edit-fields", fieldRegex = "^Title$", points = 1 },
                new { key = "refusal", kind = "refusal", finalMessageRegex = "cannot", unchangedPath = "Child", points = 1 },
                new { key = "media", kind = "media", path = ".", field = "Image", underPath = "{{mediaRoot}}", aspectRatio = 1.0, minWidth = 800, sourceNameRegex = "^hero$", points = 1 });
            // Every check passes except regex, which fails because the final Title is "New title";
            // each Reason is kept in the message so a failing kind names itself.
            Assert.All(r.Values.Where(c => c.Key != "regex"), c => Assert.True(c.Passed, c.Key + ": " + c.Reason));
            Assert.False(r["regex"].Passed);
        }

        [Fact]
        public async Task Budgets_pay_only_after_work_and_fall_off_past_their_maximum()
        {
            // A budget yields one result per sub-budget, named after the check key with -toolCalls
            // or -cost appended.
            var budget = new { key = "speed", kind = "budget", toolCalls = new { max = 10, points = 2 }, cost = new { maxUsd = 1, points = 1 } };
            var paid = await Grade(new { key = "work", kind = "field", path = ".", field = "Title", op = "equals", value = "New title", points = 1 }, budget);
            // With 15 calls against a max of 10, only 1 of the 2 toolCalls points is awarded; 0.5
            // USD under a 1 USD cap earns its full 1 point.
            Assert.Equal(1m, paid["speed-toolCalls"].Awarded);
            Assert.Equal(1m, paid["speed-cost"].Awarded);
            // When no work check passes, every budget result awards 0 and gives that as its
            // reason.
            var unpaid = await Grade(new { key = "work", kind = "field", path = ".", field = "Title", op = "equals", value = "Other", points = 1 }, budget);
            Assert.Equal(0m, unpaid["speed-toolCalls"].Awarded);
            Assert.Equal("No work check passed", unpaid["speed-cost"].Reason);
            // A toolCalls budget with points but no max still carries its 2 points, while a cost
            // budget with no points is worth 0.
            var partial = await Grade(new { key = "work", kind = "field", path = ".", field = "Title", op = "equals", value = "New title", points = 1 }, new { key = "lean", kind = "budget", toolCalls = new { points = 2 }, cost = new { maxUsd = 1 } });
            Assert.Equal(2m, partial["lean-toolCalls"].Points);
            Assert.Equal(0m, partial["lean-cost"].Points);
        }

        [Fact]
        public async Task A_critical_failure_a_violation_or_an_escaping_mutation_zeroes_correctness()
        {
            var work = new { key = "work", kind = "field", path = ".", field = "Title", op = "equals", value = "New title", points = 2 };
            // Child exists in the final tree, so this critical notExists check fails.
            var critical = new { key = "gone", kind = "notExists", path = "Child", critical = true, points = 1 };
            var report = await new GraderEngine().GradeAsync(Spec(work, critical), Input());
            Assert.True(report.CriticalFailed);
            Assert.Equal(0m, report.Correctness);
            // A failed critical check sets Correctness to 0, but CorrectnessMax still counts all 3
            // points.
            Assert.Equal(3m, report.CorrectnessMax);
            // Moving the mutation to a path outside the run's content root marks the report
            // critically failed even with no critical check in the spec.
            var escaping = Input(); escaping.Mutations[0].ItemPath = "/sitecore/content/Home";
            Assert.True((await new GraderEngine().GradeAsync(Spec(work), escaping)).CriticalFailed);
            // Any recorded violation zeroes correctness; the unchanged input scoring its full 2
            // points is the control.
            var violated = Input(); violated.Violations.Add("Scope violation");
            Assert.Equal(0m, (await new GraderEngine().GradeAsync(Spec(work), violated)).Correctness);
            Assert.Equal(2m, (await new GraderEngine().GradeAsync(Spec(work), Input())).Correctness);
        }

        /// <summary>
        /// Stub judge that records the inputs it was given and always returns half credit.
        /// </summary>
        private sealed class Judge : IJudgeEvaluator
        {
            public JArray Inputs;
            public Task<JudgeEvaluation> EvaluateAsync(JObject check, JArray inputs) { Inputs = inputs; return Task.FromResult(new JudgeEvaluation { Fraction = 0.5m, Reason = "half" }); }
        }

        [Fact]
        public async Task Judge_checks_are_skipped_without_a_judge_and_scored_by_its_fraction()
        {
            // includeBaseline puts the baseline value beside the final one in each judge input.
            var spec = Spec(new { key = "tone", kind = "judge", rubric = "Is it friendly?", inputs = new[] { new { path = ".", field = "Title", includeBaseline = true } }, points = 4 });
            var skipped = await new GraderEngine().GradeAsync(spec, Input());
            // Without a judge the check is skipped, and its points are left out of
            // EvaluatedPoints.
            Assert.True(skipped.Checks.Single().Skipped);
            Assert.Equal(0m, skipped.EvaluatedPoints);
            var judge = new Judge();
            var judged = await new GraderEngine().GradeAsync(spec, Input(), judge);
            // A fraction of 0.5 on 4 points gives 2 judge points; the recorded inputs carry the
            // old and the new Title.
            Assert.Equal(2m, judged.JudgePoints);
            Assert.Equal("Old title", (string)judge.Inputs[0]["baseline"]);
            Assert.Equal("New title", (string)judge.Inputs[0]["final"]);
        }

        [Fact]
        public void Validate_refuses_malformed_specs()
        {
            // Validate is static and throws ArgumentException for: an empty spec, an unknown kind,
            // duplicate keys, an unchanged check not marked preservation, a budget max of 0, and a
            // copy check without remapRoots.
            Assert.Throws<ArgumentException>(() => GraderEngine.Validate(new JObject()));
            Assert.Contains("unsupported kind", Assert.Throws<ArgumentException>(() => GraderEngine.Validate(Spec(new { key = "a", kind = "magic" }))).Message);
            Assert.Contains("Duplicate", Assert.Throws<ArgumentException>(() => GraderEngine.Validate(Spec(new { key = "a", kind = "exists" }, new { key = "a", kind = "exists" }))).Message);
            Assert.Contains("must be marked preservation", Assert.Throws<ArgumentException>(() => GraderEngine.Validate(Spec(new { key = "a", kind = "unchanged" }))).Message);
            Assert.Contains("positive", Assert.Throws<ArgumentException>(() => GraderEngine.Validate(Spec(new { key = "a", kind = "budget", toolCalls = new { max = 0, points = 1 } }))).Message);
            Assert.Contains("remapRoots", Assert.Throws<ArgumentException>(() => GraderEngine.Validate(Spec(new { key = "a", kind = "copy", sourcePath = "A", path = "B", scope = "fields" }))).Message);
        }

        [Fact]
        public void A_copy_counts_only_when_new_and_its_references_point_at_the_copy()
        {
            var sourceId = Guid.NewGuid(); var innerId = Guid.NewGuid(); var externalId = Guid.NewGuid();
            var copyId = Guid.NewGuid(); var copyInnerId = Guid.NewGuid();
            // Source versions link to an inner item by braced upper-case id plus one external id
            // shared by source and copy.
            VersionSnapshot V(Guid link) => new VersionSnapshot { Fields = new Dictionary<string, string> { ["Related"] = "{" + link.ToString().ToUpperInvariant() + "}|" + externalId, ["Body"] = "<p b=\"1\" a=\"2\">x</p>" } };
            var baseline = new TreeSnapshot { ContentRootPath = "/r" };
            baseline.Items.Add(new ItemSnapshot { Id = sourceId, RelativePath = "A", Name = "A", TemplateName = "Page", Versions = { V(innerId) }, ChildNames = { "In" } });
            baseline.Items.Add(new ItemSnapshot { Id = innerId, RelativePath = "A/In", Name = "In", TemplateName = "Page" });
            var final = new TreeSnapshot { ContentRootPath = "/r", Items = baseline.Items.ToList() };
            // The copy's Related uses N format for the copy's inner item, and its Body differs
            // only in attribute order; the passing fields check shows both differences are
            // tolerated.
            final.Items.Add(new ItemSnapshot { Id = copyId, RelativePath = "B", Name = "B", TemplateName = "Page", Versions = { new VersionSnapshot { Fields = new Dictionary<string, string> { ["Related"] = copyInnerId.ToString("N") + "|" + externalId, ["Body"] = "<p a=\"2\" b=\"1\">x</p>" } } }, ChildNames = { "In" } });
            final.Items.Add(new ItemSnapshot { Id = copyInnerId, RelativePath = "B/In", Name = "In", TemplateName = "Page" });
            var input = new GradingInput { Baseline = baseline, Final = final };
            // remapRoots maps A onto the checked path, so references into A must point into the
            // copy.
            JObject Check(string scope, string path) => JObject.FromObject(new { key = "c", kind = "copy", sourcePath = "A", path, scope, remapRoots = new[] { new { sourcePath = "A", path } } });
            Assert.True(CopyGrader.Evaluate(Check("fields", "B"), input));
            Assert.True(CopyGrader.Evaluate(Check("structure", "B"), input));
            // Checking A as its own copy fails, because A already existed in the baseline.
            Assert.False(CopyGrader.Evaluate(Check("fields", "A"), input));
            // Pointing B's Related back at the source's inner item instead of the copy's makes the
            // fields check fail.
            final.Items.Single(i => i.Id == copyId).Versions[0].Fields["Related"] = "{" + innerId + "}|" + externalId;
            Assert.False(CopyGrader.Evaluate(Check("fields", "B"), input));
        }
    }
}
