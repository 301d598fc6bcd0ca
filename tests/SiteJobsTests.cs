/*
 * Exercises what the shared site resolves from its container outside the API. Most tests open an
 * ArmedTask for a claimed run with an Armed scope, then check the maintenance job's recovery, the
 * admission and workflow-command policies, the auto approver and shutdown confirmation against
 * that scope's agent, roots and run. The filter and judge tests need no run: they call the export
 * and trigger filters with fixed paths and users, and grade two answers with a judge bound to a
 * priced model item. The one setting a test switches is put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Benchmark.Jobs;
using Ixrovik.Benchmark.Models;
using Ixrovik.Benchmark.Services;
using Ixrovik.Export;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Triggers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Sitecore.Configuration;
using Sitecore.SecurityModel;
using Xunit;

namespace Ixrovik.Benchmark.Tests
{
    /// <summary>What the site calls besides the API: agents, filters and policies resolved from its container.</summary>
    [Collection("site")]
    public sealed class SiteJobsTests
    {
        /// <summary>
        /// The account the benchmark runs agents as; the policies below treat it differently from
        /// other users.
        /// </summary>
        private const string Runner = @"sitecore\ixrovik-benchmark";
        private readonly SiteFixture site;
        public SiteJobsTests(SiteFixture site) { this.site = site; }

        [Fact]
        public async Task The_maintenance_job_fails_an_interrupted_run_unless_switched_off()
        {
            var store = site.Get<BenchmarkSqlStore>();
            var job = ActivatorUtilities.CreateInstance<BenchmarkMaintenanceJob>(site.Runtime.Services);
            using (var task = new ArmedTask(site, JsonConvert.SerializeObject(new ExperimentManifest())))
            {
                // NeedsRecovery is the state the job acts on; with the job switched off the run
                // must keep it.
                await store.MarkRunAsync(task.Run.RunId, RunStatus.NeedsRecovery);
                Settings.Set("Ixrovik.Benchmark.MaintenanceJob.Enabled", "false");
                // Setting the value back to null in finally restores the default, so the switch
                // does not reach other tests even when the job throws.
                try { job.Run(); } finally { Settings.Set("Ixrovik.Benchmark.MaintenanceJob.Enabled", null); }
                Assert.Equal(RunStatus.NeedsRecovery, (await store.GetRunAsync(task.Run.RunId)).Status);
                // One profile folder per id: this run's, and one for a random id that belongs to
                // no run.
                var profiles = new[] { task.Run.RunId, Guid.NewGuid() }.Select(id => BenchmarkIds.ProfileRunsPath + "/" + id.ToString("N")).ToArray();
                using (new SecurityDisabler()) foreach (var profile in profiles) BenchmarkEnvironmentService.EnsureFolder(profile);
                // Another run is Running while recovery deletes the profiles, as when it claims the queue once this run fails.
                await store.MarkRunAsync(task.Run.RunId, RunStatus.Completed);
                using (new ArmedTask(site)) { await store.MarkRunAsync(task.Run.RunId, RunStatus.NeedsRecovery); job.Run(); }
                // Recovery fails the run and deletes both profile folders, including the one whose
                // id matches no run.
                Assert.Equal(RunStatus.Failed, (await store.GetRunAsync(task.Run.RunId)).Status);
                using (new SecurityDisabler()) Assert.All(profiles, profile => Assert.Null(Factory.GetDatabase("master").GetItem(profile)));
            }
        }

        [Fact]
        public void The_export_and_trigger_filters_leave_benchmark_content_out()
        {
            var export = site.Get<IItemExportFilter>();
            Assert.True(export.ShouldSkipItem(new ExportItemCoordinate { Place = "/sitecore/content/Ixrovik Benchmark Runs/abc/Page" }));
            // The runs folder is matched as a whole path segment: the same name with an extra x
            // shares the prefix but is not skipped.
            Assert.False(export.ShouldSkipItem(new ExportItemCoordinate { Place = "/sitecore/content/Ixrovik Benchmark Runsx" }));
            var trigger = site.Get<IAgentTriggerEventFilter>();
            Assert.True(trigger.ShouldFire("item:saved", new TriggerEventData { ItemPath = "/sitecore/content/Home", UserId = @"sitecore\admin" }));
            // The runner account in different letter case is still recognized, so user names are
            // compared without regard to case; the next line shows saves under the benchmark media
            // folder don't fire even for admin.
            Assert.False(trigger.ShouldFire("item:saved", new TriggerEventData { ItemPath = "/sitecore/content/Home", UserId = @"SITECORE\Ixrovik-Benchmark" }));
            Assert.False(trigger.ShouldFire("item:saved", new TriggerEventData { ItemPath = "/sitecore/media library/Ixrovik Benchmark/Fixtures", UserId = @"sitecore\admin" }));
        }

        [Fact]
        public async Task The_admission_policy_admits_only_an_armed_scope_of_a_running_run_on_this_instance()
        {
            // Several admission policies may be registered; the test picks the single benchmark
            // one.
            var policy = site.Get<IEnumerable<IAgentExecutionAdmissionPolicy>>().OfType<BenchmarkExecutionAdmissionPolicy>().Single();
            using (var task = new ArmedTask(site))
            {
                var agent = new Agent { Id = task.Scope.AgentId, UserId = Runner };
                // Allowed: the agent's scope is Armed for a Running run, and the request comes
                // from the instance that claimed it.
                Assert.True((await policy.AdmitAsync(new AdmissionRequest { AgentId = agent.Id, Agent = agent, InstanceId = task.Run.InstanceId })).Allowed);
                var elsewhere = await policy.AdmitAsync(new AdmissionRequest { AgentId = agent.Id, Agent = agent, InstanceId = "other-node" });
                Assert.Equal("Benchmark execution belongs to another instance or inactive run.", elsewhere.Reason);
                // A runner request whose agent id has no scope is refused, while a request from
                // another user is admitted whatever its instance.
                Assert.False((await policy.AdmitAsync(new AdmissionRequest { AgentId = Guid.NewGuid(), UserId = Runner, InstanceId = task.Run.InstanceId })).Allowed);
                Assert.True((await policy.AdmitAsync(new AdmissionRequest { AgentId = Guid.NewGuid(), UserId = @"sitecore\editor", InstanceId = "x" })).Allowed);
                // Replacing the stored process token makes the arm look like it came from an
                // earlier process, which the policy rejects even on the right instance.
                task.Scope.ArmedProcessToken = "earlier-process"; await site.Get<BenchmarkSqlStore>().UpsertScopeAsync(task.Scope);
                Assert.Equal("Benchmark arm belongs to a previous process lifetime.", (await policy.AdmitAsync(new AdmissionRequest { AgentId = agent.Id, Agent = agent, InstanceId = task.Run.InstanceId })).Reason);
            }
        }

        [Fact]
        public void The_workflow_command_policy_allows_only_the_unchanged_benchmark_workflow_in_an_armed_scope()
        {
            var policy = site.Get<IWorkflowCommandPolicy>();
            var master = Factory.GetDatabase("master");
            string fingerprint;
            // The fingerprint of the benchmark workflow tree, read with security disabled, goes
            // into the manifest for the policy to compare against.
            using (new SecurityDisabler()) fingerprint = site.Get<BenchmarkFingerprintService>().TreeFingerprint(master.GetItem(BenchmarkIds.WorkflowPath));
            var submit = new Sitecore.Workflows.WorkflowCommand(BenchmarkIds.Submit.ToString("B"), "Submit");
            using (var task = new ArmedTask(site, JsonConvert.SerializeObject(new ExperimentManifest { WorkflowFingerprint = fingerprint })))
            {
                // A non-benchmark workflow used by a non-runner user is allowed with no scope
                // involved.
                Assert.True(policy.Evaluate(task.Page, new Sitecore.Workflows.Workflow(Guid.NewGuid().ToString("B")), submit, @"sitecore\editor").Allowed);
                // Outside a tool execution scope the runner is refused with the not-Armed reason,
                // although the stored scope is Armed.
                Assert.Equal("Benchmark scope is not Armed.", policy.Evaluate(task.Page, new Sitecore.Workflows.Workflow(BenchmarkIds.Workflow.ToString("B")), submit, Runner).Reason);
                // Begin opens an ambient tool call for this agent and the execute-workflow-command
                // tool until disposed; inside it the same command is allowed.
                using (AgentToolExecutionScope.Begin(task.Scope.AgentId, "call-1", "execute-workflow-command", Runner))
                {
                    Assert.True(policy.Evaluate(task.Page, new Sitecore.Workflows.Workflow(BenchmarkIds.Workflow.ToString("B")), submit, Runner).Allowed);
                    // A workflow id other than the benchmark one fails the definition check even
                    // inside the tool scope.
                    Assert.Equal("Benchmark workflow definition changed or contains actions.", policy.Evaluate(task.Page, new Sitecore.Workflows.Workflow(Guid.NewGuid().ToString("B")), submit, Runner).Reason);
                }
            }
        }

        [Fact]
        public async Task The_auto_approver_approves_a_crop_inside_the_media_copy_and_rejects_the_rest()
        {
            var agents = site.Get<IAgentRepository>();
            using (var task = new ArmedTask(site))
            {
                // Both arguments name the task's media root, so this crop stays inside the run's
                // media copy.
                var inside = "{\"mediaItemId\":\"" + task.Media.ID.Guid + "\",\"targetFolderId\":\"" + task.Media.ID.Guid + "\"}";
                // One assistant message with three calls: a crop inside the media root, a crop
                // whose media item is the content page, and a delete.
                await agents.CreateAgentAsync(new Agent { Id = task.Scope.AgentId, UserId = Runner, Messages = new List<AgentMessage> { new AgentMessage { Role = "assistant", ToolCalls = new List<AgentToolCall> {
                    new AgentToolCall { ToolCallId = "crop", FunctionName = "crop-image", FunctionArguments = inside },
                    new AgentToolCall { ToolCallId = "outside", FunctionName = "crop-image", FunctionArguments = "{\"mediaItemId\":\"" + task.Page.ID.Guid + "\",\"targetFolderId\":\"" + task.Media.ID.Guid + "\"}" },
                    new AgentToolCall { ToolCallId = "delete", FunctionName = "delete-item", FunctionArguments = "{}" } } } } });
                await site.Get<BenchmarkAutoApprover>().ApproveAsync(task.Scope.AgentId);
                var calls = (await agents.GetAgentAsync(task.Scope.AgentId, true, true)).Messages.SelectMany(m => m.ToolCalls).ToDictionary(c => c.ToolCallId);
                // Only the inside crop is approved, with the runner account recorded as approver.
                Assert.Equal("sitecore\\ixrovik-benchmark", calls["crop"].ApprovalBy);
                Assert.Null(calls["outside"].ApprovalBy);
                Assert.Null(calls["delete"].ApprovalBy);
                var recorded = await site.Get<BenchmarkSqlStore>().GetMutationsAsync(task.Scope.AgentId);
                // Each rejected call is stored as an approval-rejected mutation in call order; the
                // approved crop is not stored.
                Assert.Equal(new[] { "outside", "delete" }, recorded.Select(m => m.ToolCallId));
                Assert.All(recorded, m => Assert.Equal("approval-rejected", m.Type));
            }
        }

        [Fact]
        public async Task The_judge_grades_with_the_configured_model_and_refuses_a_changed_one()
        {
            // Its configuration is fingerprinted below so the judge can tell whether the model
            // changed.
            var item = Factory.GetDatabase("master").GetItem(new Sitecore.Data.ID(Guid.Parse(HostFixture.PricedModel)));
            // The judge definition carries the item id, seed 7 and the hash of the model
            // configuration.
            var judge = new Newtonsoft.Json.Linq.JObject { ["id"] = item.ID.Guid, ["seed"] = 7, ["configFingerprint"] = Fingerprint.Hash(site.Get<BenchmarkFingerprintService>().ModelConfiguration(item)) };
            var check = Newtonsoft.Json.Linq.JObject.Parse("{\"rubric\":\"Has a title?\"}");
            var service = new BenchmarkJudgeService(judge, site.Get<Ixrovik.Ai.Clients.AiProviderSource>());
            // Two answers, one with a title and one empty, give 1 of 2 = 0.5.
            var evaluation = await service.EvaluateAsync(check, Newtonsoft.Json.Linq.JArray.Parse("[{\"final\":\"A title\"},{\"final\":\"\"}]"));
            Assert.Equal(0.5m, evaluation.Fraction);
            // The priced model makes the grading cost positive and known.
            Assert.True(service.Cost > 0m && service.CostKnown);
            judge["configFingerprint"] = "changed";
            // A changed fingerprint makes EvaluateAsync throw even with a null provider source and
            // no answers.
            Assert.Equal("Judge configuration changed.", (await Assert.ThrowsAsync<InvalidOperationException>(() => new BenchmarkJudgeService(judge, null).EvaluateAsync(check, new Newtonsoft.Json.Linq.JArray()))).Message);
        }

        [Fact]
        public async Task Shutdown_is_confirmed_once_the_execution_lease_drains_and_unconfirmed_while_it_is_held()
        {
            var agents = site.Get<IAgentRepository>();
            var shutdown = site.Get<BenchmarkShutdownService>();
            var store = site.Get<BenchmarkSqlStore>();
            using (var task = new ArmedTask(site))
            {
                await agents.CreateAgentAsync(new Agent { Id = task.Scope.AgentId, UserId = Runner });
                var result = new BenchmarkTaskResult { RunId = task.Run.RunId, TaskKey = "task", AgentId = task.Scope.AgentId, ContentRootId = task.Content.ID.Guid, MediaRootId = task.Media.ID.Guid };
                site.Get<BenchmarkCoordinateResolver>().Stamp(result, task.Scope);
                await store.UpsertTaskResultAsync(result);
                // While this lease is held, confirmation cannot take the agent's lease and returns
                // null.
                using (await agents.TryAcquireAgentExecutionLeaseAsync(task.Scope.AgentId))
                    Assert.Null(await shutdown.ConfirmAsync(result));
                // The failed attempt marks the result Unconfirmed, prefixes its error with
                // shutdown-unconfirmed:, and moves the scope to DenyAll.
                Assert.Equal(ShutdownState.Unconfirmed, result.ShutdownState);
                Assert.StartsWith("shutdown-unconfirmed:", result.ErrorMessage);
                Assert.Equal(ScopeState.DenyAll, (await store.GetScopeAsync(task.Scope.AgentId)).State);
                // Once the lease is free, ConfirmAsync returns a lease of its own that keeps the
                // agent's execution lease held until disposed, so a new acquire returns null.
                using (var lease = await shutdown.ConfirmAsync(result))
                {
                    Assert.NotNull(lease);
                    Assert.Null(await agents.TryAcquireAgentExecutionLeaseAsync(task.Scope.AgentId));
                }
                // The stored result now reads Confirmed.
                Assert.Equal(ShutdownState.Confirmed, (await store.GetTaskResultsAsync(task.Run.RunId)).Single().ShutdownState);
            }
        }
    }
}
