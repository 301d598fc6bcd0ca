/*
 * Exercises the benchmark admin API end to end: each fact calls an endpoint by name through the
 * injected host with GET or POST and checks the status code and the parsed JSON body. Facts that
 * need finished work call RunToEnd, then read, cancel, delete, purge or rank the stored runs. All
 * facts belong to the "host" collection and take their host through the constructor. Runs made by
 * one fact can still be visible to a later one, so several checks use at-least bounds or match
 * their own run id.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Benchmark.Tests
{
    /// <summary>The admin API under /ixrovik/benchmark/, over HTTP against the started site.</summary>
    [Collection("host")]
    public sealed class ApiTests
    {
        private readonly HostFixture host;
        public ApiTests(HostFixture host) { this.host = host; }

        [Fact]
        public async Task Status_reports_the_prepared_site_and_refuses_other_callers()
        {
            // With the default caller, status reports applied migrations and a prepared site whose
            // Error stays null when preparation succeeded.
            var status = await host.Get("status");
            Assert.Equal(HttpStatusCode.OK, status.Status);
            Assert.True((bool)status.Body["MigrationsApplied"]);
            Assert.True((bool)status.Body["Prepared"]["Ready"]);
            Assert.Null((string)status.Body["Prepared"]["Error"]);
            // A null caller is expected to get 401, while sitecore\editor is authenticated but
            // refused with 403, so the two refusals stay distinct.
            Assert.Equal(HttpStatusCode.Unauthorized, (await host.Get("status", null)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Get("status", @"sitecore\editor")).Status);
        }

        [Fact]
        public async Task Prepare_answers_prepared_and_only_to_post()
        {
            var prepared = await host.Post("prepare", "{}");
            Assert.True((bool)prepared.Body["Prepared"]);
            // prepare answers only POST; a GET to it is expected to return 404 rather than a
            // method error.
            Assert.Equal(HttpStatusCode.NotFound, (await host.Get("prepare")).Status);
        }

        [Fact]
        public async Task Models_lists_both_chat_models_with_their_pricing()
        {
            // Exactly two models are expected: PricedModel has pricing and UnpricedModel has none,
            // and later facts rely on that difference for cost and skip behaviour.
            var models = (JArray)(await host.Get("models")).Body["Models"];
            Assert.Equal(2, models.Count);
            Assert.True((bool)models.Single(m => (string)m["Id"] == HostFixture.PricedModel)["HasPricing"]);
            Assert.False((bool)models.Single(m => (string)m["Id"] == HostFixture.UnpricedModel)["HasPricing"]);
        }

        [Fact]
        public async Task Tasks_lists_the_enabled_tasks_with_the_suite_hash()
        {
            var tasks = (await host.Get("tasks")).Body;
            // The keys are compared as an ordered sequence, so changing the order of enabled tasks
            // fails this check.
            Assert.Equal(new[] { "hero-crop", "selective-rollback" }, tasks["Tasks"].Select(t => (string)t["Key"]));
            // The suite hash returned by tasks must equal the one in status, so both endpoints
            // describe the same task set.
            Assert.Equal((string)(await host.Get("status")).Body["SuiteHash"], (string)tasks["SuiteHash"]);
            Assert.Equal(3, tasks["Tasks"].Single(t => (string)t["Key"] == "selective-rollback")["FixtureHistory"].Count());
        }

        [Fact]
        public async Task Start_runs_every_task_to_a_graded_and_cleaned_result()
        {
            // The returned document holds a Run object and a Tasks array with one entry per task.
            var run = await host.RunToEnd();
            Assert.Equal("Completed", (string)run["Run"]["Status"]);
            Assert.Equal(2, run["Tasks"].Count());
            foreach (var task in run["Tasks"])
            {
                // Every task must have a confirmed shutdown, a stored grader report and a cleanup
                // time.
                Assert.Equal("Confirmed", (string)task["ShutdownState"]);
                Assert.NotNull((string)task["GraderReportJson"]);
                Assert.NotNull((string)task["CleanedUpAt"]);
            }
            var rollback = run["Tasks"].Single(t => (string)t["TaskKey"] == "selective-rollback");
            // A correctness strictly between zero and its maximum shows that selective-rollback
            // earned partial credit.
            Assert.True((decimal)rollback["Correctness"] > 0 && (decimal)rollback["Correctness"] < (decimal)rollback["CorrectnessMax"]);
            Assert.Equal(1, (int)rollback["Nudges"]);
            // BaselineJson is a tree snapshot: the root item "." must reference the hero media
            // item by its upper-cased id in Image, and Summary and __Valid from must be JSON null
            // rather than empty strings.
            var baseline = JObject.Parse((string)run["Tasks"].Single(t => (string)t["TaskKey"] == "hero-crop")["BaselineJson"]);
            var media = (string)baseline["Items"].Single(i => (string)i["RelativePath"] == "@media/hero")["Id"];
            Assert.Contains(media.ToUpperInvariant(), (string)baseline["Items"].Single(i => (string)i["RelativePath"] == ".")["Versions"][0]["Fields"]["Image"]);
            Assert.All(new[] { "Summary", "__Valid from" }, field => Assert.Equal(JTokenType.Null, baseline["Items"].Single(i => (string)i["RelativePath"] == ".")["Versions"][0]["Fields"][field].Type));
            // RunCount 0 is expected to be a bad request, while starting the unpriced model with
            // defaults is expected to be a conflict.
            Assert.Equal(HttpStatusCode.BadRequest, (await host.Post("start", "{\"ModelItemId\":\"" + HostFixture.PricedModel + "\",\"RunCount\":0}")).Status);
            Assert.Equal(HttpStatusCode.Conflict, (await host.Post("start", "{\"ModelItemId\":\"" + HostFixture.UnpricedModel + "\"}")).Status);
        }

        [Fact]
        public async Task An_unpriced_model_without_vision_skips_the_vision_task()
        {
            var run = await host.RunToEnd(HostFixture.UnpricedModel);
            // For the unpriced model, hero-crop is expected to end Skipped and the run marks its
            // cost as unknown.
            Assert.Equal("Skipped", (string)run["Tasks"].Single(t => (string)t["TaskKey"] == "hero-crop")["Status"]);
            Assert.False((bool)run["Run"]["CostKnown"]);
        }

        [Fact]
        public async Task Cancel_stops_a_queued_run()
        {
            // Three runs are queued together, and only the last one is cancelled.
            var started = await host.Post("start", "{\"ModelItemId\":\"" + HostFixture.PricedModel + "\",\"RunCount\":3}");
            var last = (string)started.Body["RunIds"].Last();
            var cancelled = await host.Post("cancel", "{\"RunId\":\"" + last + "\"}");
            Assert.True((bool)cancelled.Body["Cancelled"]);
            Assert.Equal("Cancelled", (string)cancelled.Body["Status"]);
            // The first two queued runs must still reach Completed after the third is cancelled.
            foreach (var id in started.Body["RunIds"].Take(2)) Assert.Equal("Completed", (string)(await host.Wait((string)id))["Run"]["Status"]);
            // Cancelling an unknown run id yields a body whose Status is null.
            Assert.Equal(JTokenType.Null, (await host.Post("cancel", "{\"RunId\":\"" + System.Guid.NewGuid() + "\"}")).Body["Status"].Type);
        }

        [Fact]
        public async Task Runs_and_run_read_the_stored_runs()
        {
            var finished = await host.RunToEnd();
            var id = (string)finished["Run"]["RunId"];
            // With take=500 the test expects all completed runs on one page, so Total must equal
            // the number of runs returned.
            var page = (await host.Get("runs?status=Completed&take=500")).Body;
            Assert.Contains(page["Runs"], r => (string)r["RunId"] == id);
            Assert.Equal(page["Runs"].Count(), (int)page["Total"]);
            // An unknown runId yields a null Run rather than an error status.
            Assert.Equal(JTokenType.Null, (await host.Get("run?runId=" + System.Guid.NewGuid())).Body["Run"].Type);
        }

        [Fact]
        public async Task Recover_reports_nothing_pending_after_clean_runs()
        {
            await host.RunToEnd();
            // Once a run has finished cleanly, recover is expected to report zero pending items.
            var recovered = await host.Post("recover", "{}");
            Assert.Equal(HttpStatusCode.OK, recovered.Status);
            Assert.Equal(0, (int)recovered.Body["Pending"]);
        }

        [Fact]
        public async Task DeleteRun_deletes_a_finished_run_and_refuses_an_unknown_one()
        {
            var id = (string)(await host.RunToEnd())["Run"]["RunId"];
            Assert.True((bool)(await host.Post("deleteRun", "{\"RunId\":\"" + id + "\"}")).Body["Deleted"]);
            // After deletion the run endpoint returns no tasks for that id, and deleting the same
            // id again is a conflict.
            Assert.Empty((await host.Get("run?runId=" + id)).Body["Tasks"]);
            Assert.Equal(HttpStatusCode.Conflict, (await host.Post("deleteRun", "{\"RunId\":\"" + id + "\"}")).Status);
        }

        [Fact]
        public async Task Purge_deletes_finished_runs_and_their_agents()
        {
            await host.RunToEnd();
            // OlderThanDays 0 makes every finished run eligible, including the one just made; at
            // least two agents are expected to go, matching the run's two tasks.
            var purged = (await host.Post("purge", "{\"OlderThanDays\":0,\"DeleteAgents\":true}")).Body;
            Assert.True((int)purged["DeletedRuns"] >= 1);
            Assert.True((int)purged["DeletedAgents"] >= 2);
            // After the purge no completed runs remain.
            Assert.Equal(0, (int)(await host.Get("runs?status=Completed")).Body["Total"]);
        }

        [Fact]
        public async Task Leaderboard_ranks_the_completed_full_suite_runs()
        {
            await host.RunToEnd();
            var board = (await host.Get("leaderboard")).Body;
            // Entries are picked by model id; the priced model must have at least one run and a
            // known cost, and the board carries the same suite hash as status.
            var entry = board["Entries"].Single(e => (string)e["ModelItemId"] == HostFixture.PricedModel);
            Assert.True((int)entry["RunCount"] >= 1);
            Assert.True((bool)entry["CostKnown"]);
            Assert.Equal((string)(await host.Get("status")).Body["SuiteHash"], (string)board["SuiteHash"]);
        }
    }
}
