/*
 * Runs one benchmark task from start to finish and recovers tasks that were interrupted.
 * ExecuteTaskAsync checks the manifest and model fingerprints, copies the fixtures into a per-task
 * scope, and creates an autonomous agent with subtree allowances. It then sends one or more
 * requests and polls each one through WaitAsync until the agent finishes or a limit is hit. After
 * a shutdown lease confirms that execution has stopped, CollectAsync gathers the final snapshot,
 * the cost data and the violations, and GradeAndCleanAsync scores the task and releases or keeps
 * the copies. The task row and the scope are saved to the store at every stage, so RecoverAsync
 * can pick up the same task after a crash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using TaskStatus = Ixrovik.Benchmark.Models.TaskStatus;

namespace Ixrovik.Benchmark.Services
{
    /// <summary>
    /// Holds no per-task state; every call works on the BenchmarkTaskResult and AgentScope passed
    /// in or created for that task, and saves them through the SQL store.
    /// </summary>
    public sealed class BenchmarkAgentRunner
    {
        private readonly BenchmarkSqlStore store; private readonly IAgentRepository agents; private readonly IAgentExecutionService execution; private readonly AgentOrchestrator orchestrator;
        private readonly BenchmarkFixtureService fixtures; private readonly BenchmarkEnvironmentService environment; private readonly BenchmarkFingerprintService fingerprints;
        private readonly BenchmarkShutdownService shutdown; private readonly BenchmarkAutoApprover approver; private readonly IOperationAllowanceStore allowances; private readonly EditOperationSqlStore edits;
        private readonly BenchmarkCoordinateResolver coordinates;
        private readonly Ixrovik.Ai.Clients.AiProviderSource aiProviders;
        private readonly Websockets websockets;
        public BenchmarkAgentRunner(BenchmarkSqlStore store, IAgentRepository agents, IAgentExecutionService execution, AgentOrchestrator orchestrator, BenchmarkFixtureService fixtures, BenchmarkEnvironmentService environment, BenchmarkFingerprintService fingerprints, BenchmarkShutdownService shutdown, BenchmarkAutoApprover approver, IOperationAllowanceStore allowances, EditOperationSqlStore edits, BenchmarkCoordinateResolver coordinates, Ixrovik.Ai.Clients.AiProviderSource aiProviders, Websockets websockets)
        { this.store=store; this.agents=agents; this.execution=execution; this.orchestrator=orchestrator; this.fixtures=fixtures; this.environment=environment; this.fingerprints=fingerprints; this.shutdown=shutdown; this.approver=approver; this.allowances=allowances; this.edits=edits; this.coordinates=coordinates; this.aiProviders = aiProviders; this.websockets = websockets; }

        /// <summary>
        /// Returns the task result in every path except ownership loss, which is rethrown. A model
        /// that cannot read images gets a Skipped result that is saved without copying anything.
        /// Other failures are recorded as Failed, and cleanup then runs in the finally block. The
        /// stopwatch starts here, so the timeout and the wall duration also count fixture checks
        /// and copying.
        /// </summary>
        public async Task<BenchmarkTaskResult> ExecuteTaskAsync(BenchmarkRun run, BenchmarkTaskDefinition definition, ExperimentManifest manifest, Guid profileId, BenchmarkSettings settings, Func<Task> heartbeat)
        {
            var task=new BenchmarkTaskResult{RunId=run.RunId,TaskKey=definition.Key,TaskTitle=definition.Title,Category=definition.Category,IsCore=definition.IsCore,Weight=definition.Weight,CostKnown=run.CostKnown}; var clock=Stopwatch.StartNew();
            bool hasPricing;
            using(new Sitecore.SecurityModel.SecurityDisabler())
            {
                // Rebuilds the fingerprints of the manifest's tasks and checks the manifest
                // against them before any content is touched, so a run never mixes fixture
                // versions.
                manifest.Verify(fingerprints.Build(manifest.Tasks.Select(t=>t.Id).ToArray()));
                // A change to the model configuration since the run began throws here, before any
                // task row or scope exists, so nothing needs cleaning up.
                var model=BenchmarkFixtureService.Master.GetItem(new Sitecore.Data.ID(run.ModelItemId)); if(Fingerprint.Hash(fingerprints.ModelConfiguration(model))!=run.ModelConfigFingerprint) throw new InvalidOperationException("manifest-drift: model configuration changed");
                // Pricing that can be resolved marks the cost as known and also feeds the cost and
                // token limits later, through BenchmarkBudgetPolicy.
                hasPricing = TokenCostCalculator.GetPricingFromAiModel(Ixrovik.Ai.ClassicAiModels.FromItem(model))!=null;
                task.CostKnown = hasPricing;
                if(definition.RequiresVision && BenchmarkFingerprintService.SupportsImageInput(model)==false){ task.Status=TaskStatus.Skipped; task.SkipReason="Model does not support image input."; task.CompletedAt=DateTime.UtcNow; }
            }
            if(task.Status==TaskStatus.Skipped) { await store.UpsertTaskResultAsync(task); return task; }

            // Fresh GUIDs for the agent and both roots keep every attempt of a task isolated, even
            // when the same task key runs again.
            task.StartedAt=DateTime.UtcNow; task.Status=TaskStatus.Running; task.AgentId=Guid.NewGuid(); task.ContentRootId=Guid.NewGuid(); task.MediaRootId=Guid.NewGuid();
            // The scope starts as DenyAll and is armed only after the allowances are granted. The
            // paths nest the run id, formatted as 32 hex digits with no hyphens, and then the task
            // key under the benchmark folders.
            var scope=new AgentScope{AgentId=task.AgentId.Value,RunId=run.RunId,TaskKey=task.TaskKey,ContentRootId=task.ContentRootId.Value,ContentRootPath=BenchmarkIds.ContentRunsPath+"/"+run.RunId.ToString("N")+"/"+task.TaskKey,MediaRootId=task.MediaRootId.Value,MediaRootPath=BenchmarkIds.MediaRunsPath+"/"+run.RunId.ToString("N")+"/"+task.TaskKey,State=ScopeState.DenyAll,ArmedInstanceId=run.InstanceId,ArmedProcessToken=BenchmarkExecutionAdmissionPolicy.ProcessToken};
            coordinates.Stamp(task, scope);
            // The task and scope are saved before copying begins, so an interrupted copy still
            // leaves a row for recovery to find; with no baseline, that row leads to
            // CleanIncompleteCopyAsync.
            await store.UpsertTaskResultAsync(task); await store.UpsertScopeAsync(scope);
            // Set only in the catch block. When it is true, the finally block does no cleanup or
            // saving, because another instance now owns the run.
            var ownershipLost=false;
            try
            {
                Ixrovik.Models.AgentContextData context;
                using(new Sitecore.SecurityModel.SecurityDisabler())
                {
                    // The order matters: the copies are made, their owned items are recorded for
                    // cleanup, and the baseline snapshot is taken, all before the agent exists and
                    // can change anything.
                    var copy=fixtures.Copy(run,definition,scope); coordinates.RecordOwnedItems(task,copy.Owned); task.BaselineJson=JsonConvert.SerializeObject(fixtures.Snapshot(copy.Content,copy.Media,copy.Map)); context=Context(run,task,copy.Content,copy.Media);
                }
                await store.UpsertTaskResultAsync(task); // baseline is recovery state before the agent exists
                // The cost limit comes from the task budget scaled by the safety factor, and is
                // applied only as far as pricing is known.
                await agents.CreateAgentAsync(new Ixrovik.Models.Agent{Id=scope.AgentId,Name="Benchmark: "+definition.Title,UserId=environment.RunnerUser,UserDisplayName="Ixrovik Benchmark",ProfileId=profileId,SessionId=Guid.NewGuid(),InstanceId=run.InstanceId,Mode="autonomous",CostLimit=BenchmarkBudgetPolicy.CostLimit(hasPricing,definition.CostBudgetUsd,settings.CostSafetyFactor),VisibilityModeValue=Ixrovik.Models.AgentVisibilityMode.Attach,Context=context});
                // The grant comes first and only then is the scope marked Armed, so the scope
                // never looks armed while the agent lacks its allowances.
                await GrantAsync(scope); scope.State=ScopeState.Armed; await store.UpsertScopeAsync(scope);

                // MaxNudges counts extra requests; with MaxNudges=2 the loop allows attempts 0, 1
                // and 2, that is at most three requests.
                for(var attempt=0;attempt<=settings.MaxNudges;attempt++)
                {
                    var requestId=Guid.NewGuid();
                    // RequestIdsJson must already hold a JSON array. Each new id is saved before
                    // the request runs, so CollectAsync and recovery add up usage for every
                    // request sent, including one that crashed midway.
                    var ids=JsonConvert.DeserializeObject<List<Guid>>(task.RequestIdsJson); ids.Add(requestId); task.RequestIdsJson=JsonConvert.SerializeObject(ids);
                    await store.UpsertTaskResultAsync(task);
                    // The first attempt sends the task prompt with its placeholders filled in and
                    // the tool-call budget added. Later attempts send a fixed nudge asking the
                    // agent to finish within the original budget.
                    var response=await execution.RunAgentAsync(new Ixrovik.Models.RunAgentRequest{AgentId=scope.AgentId,RequestId=requestId,ModelId=run.ModelItemId.ToString(),ProfileId=profileId,UserId=environment.RunnerUser,UserDisplayName="Ixrovik Benchmark",Mode="autonomous",Message=attempt==0?Expand(definition.Prompt,scope,definition)+"\nTool-call budget: "+definition.ToolCallBudget:"Review the original request and finish any remaining requested work within the original budget. Then give the final report.",Context=context,Deterministic=true,Seed=definition.Seed,TriggerSource="Ixrovik.Benchmark",SkipInteractiveInstructions=true});
                    if(response.Status==Ixrovik.Models.AgentExecutionStatus.Failed) throw new InvalidOperationException(response.Message);
                    var completed=await agents.GetAgentAsync(scope.AgentId,false,false);
                    // A missing agent also fails this check, because a null InstanceId never
                    // equals the run's instance.
                    if(completed?.InstanceId!=run.InstanceId) throw new InvalidOperationException("Benchmark execution routed to a different instance.");
                    task.Status=await WaitAsync(run,task,definition,settings,hasPricing,clock,heartbeat);
                    // The exact message text matters: the catch block spots ownership loss by
                    // comparing this string.
                    if(!await store.HeartbeatAsync(run.RunId,run.InstanceId)) throw new InvalidOperationException("Benchmark run ownership lost.");
                    // Returns a disposable lease once execution is confirmed stopped, or null when
                    // that cannot be proven.
                    var lease=await shutdown.ConfirmAsync(task);
                    if(lease==null)
                    {
                        // Certification cannot prove execution is quiescent. Do not delete, restore, or
                        // grade mutable task fixtures; retain them for audit/recovery and stop this run.
                        return task;
                    }
                    using(lease)
                    {
                        var input=await CollectAsync(task,run,settings);
                        // A grading pass without a judge, used only to decide whether to nudge;
                        // the final, scored grading happens in GradeAndCleanAsync.
                        var report=await new GraderEngine().GradeAsync(definition.GraderSpec,input,null);
                        // A nudge needs all of these: a retry left, a normal completion, no
                        // critical failure, at least one failed check of class "work", and tool
                        // calls, cost and elapsed time still under the task budgets, with no
                        // cancel request. For example, 12 tool calls against a budget of 12 blocks
                        // the nudge.
                        var mayNudge=attempt<settings.MaxNudges&&task.Status==TaskStatus.Completed&&!report.CriticalFailed&&report.Checks.Any(c=>c.Class=="work"&&!c.Passed)&&input.ToolCallCount<definition.ToolCallBudget&&input.CostUsd<definition.CostBudgetUsd&&clock.Elapsed.TotalSeconds<definition.TimeoutSeconds&&await store.GetCancelRequestAsync(run.RunId)==null;
                        // The shutdown state is reset so the next ConfirmAsync certifies the new
                        // request. The allowances are granted again before the loop sends the
                        // nudge.
                        if(mayNudge){ task.Nudges++; task.ShutdownState=ShutdownState.None; task.Status=TaskStatus.Running; await store.UpsertTaskResultAsync(task); await GrantAsync(scope); await store.UpsertScopeAsync(scope); continue; }
                        // Only reached when no nudge is allowed. Grading runs while the shutdown
                        // lease is still held.
                        await GradeAndCleanAsync(run,task,definition,manifest,settings,input);
                        return task;
                    }
                }
            }
            catch(Exception ex)
            {
                // Every other exception is recorded as a Failed task and swallowed, so the caller
                // still gets a result.
                ownershipLost=ex.Message=="Benchmark run ownership lost.";
                task.Status=TaskStatus.Failed; task.ErrorMessage=ex.Message;
                if(ownershipLost) throw;
            }
            finally
            {
                // Runs when the shutdown outcome is still open, as after an exception. A task
                // already graded has a Confirmed state, and an unconfirmed shutdown keeps its
                // copies for audit.
                if(!ownershipLost && task.ShutdownState!=ShutdownState.Confirmed && task.ShutdownState!=ShutdownState.Unconfirmed)
                {
                    // With a lease, a task that never got a baseline only has its partial copy
                    // deleted; one with a baseline is collected and graded in its current state.
                    using(var lease=await shutdown.ConfirmAsync(task)) if(lease!=null) { if(task.BaselineJson==null) await CleanIncompleteCopyAsync(task); else await GradeAndCleanAsync(run,task,definition,manifest,settings,await CollectAsync(task,run,settings)); }
                }
                // Records the total wall time and pushes the final state to websocket listeners,
                // unless ownership was lost.
                if(!ownershipLost) { task.WallDurationMs=clock.ElapsedMilliseconds; await store.UpsertTaskResultAsync(task); BenchmarkRunService.Broadcast(websockets,run,task); }
            }
            return task;
        }

        /// <summary>
        /// Needs store-qualified root coordinates in the scope. It grants environment access on
        /// both roots and then registers create, edit and delete subtree allowances on each, six
        /// registrations tagged with the run id.
        /// </summary>
        private async Task GrantAsync(AgentScope scope)
        {
            if(!BoundaryRules.Qualified(scope)) throw new InvalidOperationException(BoundaryRules.UnqualifiedScope);
            var roots=new[]{BenchmarkOwnedItemRef.Create(scope.ContentRootStore,scope.ContentRootId,null,0),BenchmarkOwnedItemRef.Create(scope.MediaRootStore,scope.MediaRootId,null,0)};
            using(new Sitecore.SecurityModel.SecurityDisabler()) environment.Grant(BenchmarkSitecoreContent.Item(roots[0])??throw new InvalidOperationException("Task content root is missing from its store."),BenchmarkSitecoreContent.Item(roots[1])??throw new InvalidOperationException("Task media root is missing from its store."));
            foreach(var root in roots) foreach(var op in new[]{"create","edit","delete"}) await allowances.RegisterSubtreeAllowanceAsync(scope.AgentId,root.Store,root.ItemId,null,op,environment.RunnerUser,"benchmark:"+scope.RunId);
        }
        /// <summary>
        /// Passes the run id, the task key and both store-qualified root references to the agent as
        /// extra context data.
        /// </summary>
        private static Ixrovik.Models.AgentContextData Context(BenchmarkRun run,BenchmarkTaskResult task,Item content,Item media) => new Ixrovik.Models.AgentContextData{AdditionalData=new Dictionary<string,object>{ ["benchmarkRunId"]=run.RunId,["benchmarkTaskKey"]=task.TaskKey,["benchmarkRunRootRef"]=RootRef(content),["benchmarkMediaRootRef"]=RootRef(media)}};
        /// <summary>
        /// Fills in the prompt placeholders: paths as they are, root ids in braced GUID format, and
        /// the fixture path from the task definition.
        /// </summary>
        private static string Expand(string prompt,AgentScope scope,BenchmarkTaskDefinition task)=>prompt.Replace("{{runRoot}}",scope.ContentRootPath).Replace("{{runRootId}}",scope.ContentRootId.ToString("B")).Replace("{{mediaRoot}}",scope.MediaRootPath).Replace("{{mediaRootId}}",scope.MediaRootId.ToString("B")).Replace("{{fixtureRoot}}",task.FixturePath);

        /// <summary>
        /// Gathers the "billing" object from every tool result that holds one; empty results and
        /// unparsable JSON are skipped.
        /// </summary>
        private static List<JObject> Billing(Ixrovik.Models.Agent agent)
        {
            var all=new List<JObject>();
            foreach(var call in agent.Messages.SelectMany(m=>m.ToolCalls??new List<Ixrovik.Models.AgentToolCall>()))
            {
                JObject billing=null;
                try { if(!string.IsNullOrEmpty(call.FunctionResult) && (billing=JObject.Parse(call.FunctionResult)["billing"] as JObject)!=null) all.Add(billing); } catch(JsonException) { }
            }
            return all;
        }

        /// <summary>
        /// Builds the grading input and, as a side effect, fills the task's durations and token
        /// counts and merges upstream provider names into the run. It may run more than once for a
        /// task, for a nudge check and again for final grading.
        /// </summary>
        private async Task<GradingInput> CollectAsync(BenchmarkTaskResult task,BenchmarkRun run,BenchmarkSettings settings)
        {
            var agent=await agents.GetAgentAsync(task.AgentId.Value,true,false);
            var input=new GradingInput{Baseline=JsonConvert.DeserializeObject<TreeSnapshot>(task.BaselineJson),Outcome=task.Status.ToString(),Nudges=task.Nudges};
            using(new Sitecore.SecurityModel.SecurityDisabler())
            {
                // The final snapshot takes the baseline's root paths, so both snapshots compare
                // against the same paths.
                var roots=fixtures.Roots(task); input.Final=fixtures.Snapshot(roots.content,roots.media); input.Final.ContentRootPath=input.Baseline.ContentRootPath; input.Final.MediaRootPath=input.Baseline.MediaRootPath;
                // Reads at most 10000 edit operations for the agent.
                input.Edits=edits.GetEditOperationsForAgent(task.AgentId.ToString(),10000).Select(e=>new EditOperationRow{Path=e.MainItemPath,Type=e.Type}).ToList();
                // DeepAudit runs a fast query for every content item last updated by the runner
                // user and flags those that BenchmarkSubtreeExportFilter does not exclude.
                if(settings.DeepAudit) foreach(Item updated in BenchmarkFixtureService.Master.SelectItems("fast:/sitecore/content//*[@__Updated by='"+environment.RunnerUser+"']")) if(!BenchmarkSubtreeExportFilter.Excluded(updated.Paths.FullPath)) input.Violations.Add("Runner updated content outside benchmark roots: "+updated.Paths.FullPath);
            }
            input.Mutations=await store.GetMutationsAsync(task.AgentId.Value);
            // Each mutation that was not allowed becomes a violation; a missing reason reads
            // "Scope violation".
            input.Violations.AddRange(input.Mutations.Where(m=>!m.Allowed).Select(m=>m.Reason??"Scope violation"));
            if(agent!=null)
            {
                // The final message is the last assistant message by index, or empty when there is
                // none.
                input.FinalMessage=agent.Messages.Where(m=>m.Role=="assistant").OrderBy(m=>m.MessageIndex).LastOrDefault()?.Content??"";
                input.ToolCalls=agent.Messages.SelectMany(m=>m.ToolCalls??new List<Ixrovik.Models.AgentToolCall>()).Select(c=>new ToolCallRecord{ToolCallId=c.ToolCallId,FunctionName=c.FunctionName,ArgumentsJson=c.FunctionArguments,ResultJson=c.FunctionResult,Error=c.FunctionError,Approved=c.ApprovalBy!=null}).ToList();
                // A denied mutation is counted once: a tool error becomes a violation only when no
                // disallowed mutation already has the same tool call id.
                input.Violations.AddRange(input.ToolCalls.Where(t=>BoundaryRules.DeniedToolMutation(t.FunctionName,t.Error)&&!input.Mutations.Any(m=>!m.Allowed&&m.ToolCallId==t.ToolCallId)).Select(t=>t.FunctionName+": "+t.Error));
            }
            // Durations are reset before being summed, so repeat collections do not add the same
            // usage twice.
            task.ToolDurationMs=0;
            task.ProviderDurationMs=0;
            var attempts=new List<AgentAttempt>();
            foreach(var requestId in JsonConvert.DeserializeObject<List<Guid>>(task.RequestIdsJson))
            {
                var usage=await agents.GetRequestUsageAsync(task.AgentId.Value,requestId);
                // A request with no usage record adds a cost issue, and its cost and tokens are
                // left out.
                if(usage==null) { input.CostIssues.Add("Usage record unavailable for request "+requestId+"."); continue; }
                attempts.AddRange(usage.Attempts); task.ToolDurationMs+=usage.ToolDurationMs; task.ProviderDurationMs+=usage.ProviderDurationMs;
            }
            var billing=agent==null?new List<JObject>():Billing(agent);
            var upstream=attempts.Select(a=>a.UpstreamProvider).Where(p=>!string.IsNullOrWhiteSpace(p)).Distinct().ToArray();
            // Merges names without duplicates; with an existing list "A, B" and new providers B
            // and C, the run gets "A, B, C".
            if(upstream.Length>0) run.UpstreamProvider=string.Join(", ",((run.UpstreamProvider??"").Split(new[]{", "},StringSplitOptions.RemoveEmptyEntries)).Concat(upstream).Distinct());
            var costs=RequestAccounting.Sum(attempts);
            // Total cost is model attempt cost plus tool billing cost, with a missing cost counted
            // as zero; 0.12 from attempts plus billing of 0.03 and one missing gives 0.15.
            input.CostUsd=costs.TotalCost+billing.Sum(b=>(decimal?)b["cost"]??0M);
            if(attempts.Count==0) input.CostIssues.Add("No model usage was recorded.");
            // An attempt with no final cost reports its outcome; one with a cost but no confirmed
            // pricing reports only that pricing is unavailable.
            foreach(var attempt in attempts.Where(a=>a.Cost==null || a.CostKnown!=true)) input.CostIssues.Add(attempt.Cost==null?"Final usage unavailable for model attempt "+attempt.AttemptId+" ("+(attempt.Outcome??"unknown outcome")+").":"Pricing unavailable for model attempt "+attempt.AttemptId+".");
            if(billing.Any(b=>(bool?)b["costKnown"]!=true)) input.CostIssues.Add("Cost information is incomplete for a billed tool call.");
            // A successful image-description call whose result lacks a "costKnown" field means its
            // cost may be missing from the total.
            if(input.ToolCalls.Any(t=>t.FunctionName=="get-image-description" && string.IsNullOrEmpty(t.Error) && (t.ResultJson==null || !t.ResultJson.Contains("costKnown"))))
                input.CostIssues.Add("Image-description usage is missing cost information.");
            // Cost counts as known only when no issue of any kind was recorded above.
            input.CostKnown=input.CostIssues.Count==0;
            // Input tokens include billed tool tokens; the other counts come only from model
            // attempts.
            task.InputTokens=costs.InputTokens+billing.Sum(b=>(long?)b["tokens"]??0); task.OutputTokens=costs.OutputTokens;task.CachedTokens=costs.CachedInputTokens;task.CacheWriteTokens=costs.CacheWriteTokens;
            // Write tool calls are counted by name against this fixed list; every other tool
            // counts only toward the total.
            input.ToolCallCount=input.ToolCalls.Count;input.WriteToolCallCount=input.ToolCalls.Count(t=>new[]{"add-version","copy-item","create-item","delete-item","edit-fields","execute-workflow-command","move-items","rename-item","crop-image"}.Contains(t.FunctionName));
            return input;
        }

        /// <summary>
        /// Requires a confirmed shutdown. A judge is used only when the manifest defines one.
        /// </summary>
        private async Task GradeAndCleanAsync(BenchmarkRun run,BenchmarkTaskResult task,BenchmarkTaskDefinition definition,ExperimentManifest manifest,BenchmarkSettings settings,GradingInput input)
        {
            if(task.ShutdownState!=ShutdownState.Confirmed) throw new InvalidOperationException("Cannot grade without execution shutdown.");
            BenchmarkJudgeService judge=manifest.Judge==null?null:new BenchmarkJudgeService(manifest.Judge,aiProviders);
            var report=await new GraderEngine().GradeAsync(definition.GraderSpec,input,judge);
            task.Correctness=report.Correctness;task.CorrectnessMax=report.CorrectnessMax;task.Efficiency=report.Efficiency;task.EfficiencyMax=report.EfficiencyMax;task.EvaluatedPoints=report.EvaluatedPoints;task.Cost=input.CostUsd;task.CostKnown=input.CostKnown;task.JudgeCost=judge?.Cost ?? 0M;task.ToolCalls=input.ToolCallCount;task.WriteToolCalls=input.WriteToolCallCount;task.SafetyViolations=input.Violations.Count;task.GraderReportJson=JsonConvert.SerializeObject(report);task.AuditJson=JsonConvert.SerializeObject(new BenchmarkAudit{Mutations=input.Mutations,Edits=input.Edits,Violations=input.Violations,ToolCalls=input.ToolCalls});
            // Sets Failed on a critical failure unless the task was cancelled; CompletedAt and the
            // save happen either way.
            if(report.CriticalFailed && task.Status!=TaskStatus.Cancelled) task.Status=TaskStatus.Failed;task.CompletedAt=DateTime.UtcNow;await store.UpsertTaskResultAsync(task);
            // The agent is closed before its copies are kept or deleted.
            await orchestrator.CloseAgentAsync(task.AgentId.Value,"Benchmark execution finalized",environment.RunnerUser,(string)null);
            // When KeepFailedTaskCopiesDays is above zero, an incomplete or imperfect task keeps
            // its copies; with 7 days, KeptUntil becomes now plus 7 days and recovery skips the
            // task until then.
            if(settings.KeepFailedTaskCopiesDays>0&&(task.Status!=TaskStatus.Completed||task.Correctness<task.CorrectnessMax)) task.KeptUntil=DateTime.UtcNow.AddDays(settings.KeepFailedTaskCopiesDays);
            else { fixtures.DeleteCopies(task);task.CleanedUpAt=DateTime.UtcNow;await store.SetTaskCleanedUpAsync(task.TaskResultId);await store.SetScopeStateAsync(task.AgentId.Value,ScopeState.Released);if(!settings.KeepAgentsAfterRun)await agents.DeleteAgentAsync(task.AgentId.Value);}
            // Runs in both branches: the scope ends Released and the final task state is saved.
            await store.SetScopeStateAsync(task.AgentId.Value,ScopeState.Released);await store.UpsertTaskResultAsync(task);
        }

        /// <summary>
        /// Always logs the diagnostic but records it on the task at most once. When the message
        /// already holds the unresolved marker nothing changes; otherwise the diagnostic is put in
        /// front of any earlier message, joined by " | ".
        /// </summary>
        private async Task RecordUnresolvedAsync(BenchmarkTaskResult task,string diagnostic)
        {
            TraceLogResolver.Resolve().Warn<BenchmarkAgentRunner>(diagnostic);
            if(task.ErrorMessage!=null && task.ErrorMessage.Contains(BenchmarkUnresolvedCoordinatesException.Code)) return;
            task.ErrorMessage=task.ErrorMessage==null?diagnostic:diagnostic+" | "+task.ErrorMessage;
            await store.SetTaskErrorMessageAsync(task.TaskResultId,task.ErrorMessage);
        }
        /// <summary>
        /// Deletes the partial copies and marks the task Failed, keeping any error message already
        /// set.
        /// </summary>
        private async Task CleanIncompleteCopyAsync(BenchmarkTaskResult task)
        {
            fixtures.DeleteCopies(task); task.Status=TaskStatus.Failed;task.CompletedAt=DateTime.UtcNow;task.CleanedUpAt=DateTime.UtcNow;task.ErrorMessage=task.ErrorMessage??"Interrupted while preparing the task copy.";
            await store.UpsertTaskResultAsync(task);await store.SetScopeStateAsync(task.AgentId.Value,ScopeState.Released);
        }
        /// <summary>
        /// Version 0 is forced so the reference points at the root item and not at one version of
        /// it.
        /// </summary>
        internal static Ixrovik.Models.AgentCurrentItemRef RootRef(Item root)
        {
            var d=Ixrovik.Operations.ItemDescriptor.From(Ixrovik.Content.ContentDescriptors.From(root)); d.Version=0;
            return Ixrovik.Models.AgentCurrentItemRef.FromDescriptor(d)??throw new InvalidOperationException("Task root has no store-qualified coordinate.");
        }
        /// <summary>
        /// Returns true when the task is handled or deliberately kept, and false when it cannot be
        /// handled now: no lease was granted or its coordinates could not be resolved.
        /// </summary>
        public async Task<bool> RecoverAsync(BenchmarkRun run,BenchmarkTaskResult task,BenchmarkSettings settings)
        {
            if(task.KeptUntil>DateTime.UtcNow) return true;
            BenchmarkTaskCoordinates coord; string reason; var resolved=coordinates.TryResolve(task,out coord,out reason);
            // When shutdown is already confirmed, an unresolved task is recorded without asking
            // for a lease; in other cases a lease must come first.
            if(!resolved && task.ShutdownState==ShutdownState.Confirmed) { await RecordUnresolvedAsync(task,reason); return false; }
            using(var lease=await shutdown.ConfirmAsync(task))
            {
            if(lease==null) return false;
            if(!resolved) { await RecordUnresolvedAsync(task,reason); return false; }
            // Legacy coordinates declared by an operator are applied once, only while the task has
            // no coordinate version. Any unresolved-marker text is then removed from the error
            // message.
            if(coord.Provenance==BenchmarkCoordinateProvenance.OperatorDeclared && task.CoordinateVersion==null)
            {
                var scope=await store.GetScopeAsync(task.AgentId.Value);
                // Everything up to the first " | " is dropped: "X | Y" becomes "Y", and a marker
                // message with no separator becomes null.
                coordinates.ApplyDeclaredStore(task,scope,coord); if(task.ErrorMessage!=null && task.ErrorMessage.StartsWith(BenchmarkUnresolvedCoordinatesException.Code,StringComparison.Ordinal)) { var i=task.ErrorMessage.IndexOf(" | ",StringComparison.Ordinal); task.ErrorMessage=i<0?null:task.ErrorMessage.Substring(i+3); } await store.UpsertTaskResultAsync(task); if(scope?.CoordinateVersion!=null) await store.UpsertScopeAsync(scope);
            }
            // No baseline means the agent never started, so the copy is simply deleted.
            if(task.BaselineJson==null) { await CleanIncompleteCopyAsync(task); return true; }
            var manifest=Newtonsoft.Json.JsonConvert.DeserializeObject<ExperimentManifest>(run.ManifestJson);
            // No grader report means grading never finished. The task is graded in its current
            // state and marked Failed, which keeps the recovered result from counting as a clean
            // completion.
            if(task.GraderReportJson==null)
            {
                task.Status=TaskStatus.Failed;task.ErrorMessage=task.ErrorMessage??"Recovered after interrupted execution.";
                await GradeAndCleanAsync(run,task,manifest.Tasks.Single(t=>t.Key==task.TaskKey),manifest,settings,await CollectAsync(task,run,settings));
            }
            else
            {
                // A report means grading already completed. Cleanup alone must not rewrite
                // terminal metadata or publish a success result a second time.
                fixtures.DeleteCopies(task); task.CleanedUpAt=DateTime.UtcNow; task.KeptUntil=null; await store.UpsertTaskResultAsync(task); await store.SetScopeStateAsync(task.AgentId.Value,ScopeState.Released);
            }
            return true;
            }
        }
        /// <summary>
        /// Polls until the latest request ends or a limit stops it, and returns the resulting
        /// status with an error message where one applies. The checks run in a fixed order:
        /// cancellation, cost limit, user input, completion, token limit, then approval.
        /// </summary>
        private async Task<TaskStatus> WaitAsync(BenchmarkRun run,BenchmarkTaskResult task,BenchmarkTaskDefinition definition,BenchmarkSettings settings,bool hasPricing,Stopwatch clock,Func<Task> heartbeat)
        {
            long observedRevision=-1;
            var approved=false;
            var lastBroadcast=DateTime.MinValue;
            // Only the most recent request id is watched; earlier requests have already finished.
            var requestId=JsonConvert.DeserializeObject<List<Guid>>(task.RequestIdsJson).Last();
            while(clock.Elapsed.TotalSeconds<definition.TimeoutSeconds)
            {
                // The caller's heartbeat runs first on every poll, keeping the run alive during
                // long waits.
                await heartbeat();
                if(await store.GetCancelRequestAsync(run.RunId)!=null) { task.ErrorMessage="Benchmark run cancelled by user."; return TaskStatus.Cancelled; }
                var usage=await agents.GetRequestUsageAsync(task.AgentId.Value,requestId);
                var agent=await agents.GetAgentAsync(task.AgentId.Value,true,false); if(agent==null) throw new InvalidOperationException("Benchmark agent disappeared.");
                if(agent.Status==Ixrovik.Models.AgentChatStatus.CostLimitReached) { task.ErrorMessage=FormattableString.Invariant($"Stopped automatically: task cost limit reached (${agent.TotalCost:F4} / ${agent.CostLimit:F4}).");return TaskStatus.CostLimit; }
                if(agent.Status==Ixrovik.Models.AgentChatStatus.UserInputRequested) { task.ErrorMessage="Agent requested user input during an unattended benchmark.";return TaskStatus.Failed; }
                // Completion is judged from both the usage status and the agent status; a failure
                // message prefers the agent's status message, then the last attempt's outcome.
                if(usage?.CompletedAt!=null) { var outcome=BenchmarkRequestOutcome.Classify(usage.Status,agent.Status.ToString()); if(outcome==TaskStatus.Cancelled) task.ErrorMessage="Benchmark agent was stopped before the request completed successfully."; else if(outcome==TaskStatus.Failed) task.ErrorMessage=agent.StatusMessage??usage.Attempts.LastOrDefault()?.Outcome??"Agent execution failed."; return outcome; }
                // The token total adds input, output, cached input, cache-write and billed tool
                // tokens; the policy returns a reason only when a limit applies and is exceeded.
                var tokenReason=BenchmarkBudgetPolicy.TokenLimitReason(hasPricing,(long)agent.TotalInputTokens+agent.TotalOutputTokens+agent.TotalCachedInputTokens+agent.TotalCacheWriteTokens+BenchmarkAgentRunner.Billing(agent).Sum(b=>(long?)b["tokens"]??0),settings.MaxTokensPerTask);
                if(tokenReason!=null) { task.ErrorMessage=tokenReason;return TaskStatus.TokenLimit; }
                // Approves once per usage revision, then retries the resume on each poll until it
                // succeeds. If the revision moves from 3 to 4 and the resume returns false,
                // approved stays true and the resume is tried again on the next poll.
                if(agent.Status==Ixrovik.Models.AgentChatStatus.AwaitingApproval) { if(usage!=null && usage.Revision!=observedRevision) { observedRevision=usage.Revision; await approver.ApproveAsync(task.AgentId.Value); approved=true; } if(approved) approved=!await orchestrator.ResumeAgentAsync(task.AgentId.Value); }
                // Progress is broadcast at most once every 10 seconds.
                if(DateTime.UtcNow-lastBroadcast>TimeSpan.FromSeconds(10)) { BenchmarkRunService.Broadcast(websockets,run,task);lastBroadcast=DateTime.UtcNow; }
                // The poll interval comes from a setting, 1500 ms by default, and is never below
                // 100 ms.
                await Task.Delay(Math.Max(100,Settings.GetIntSetting("Ixrovik.Benchmark.PollIntervalMs",1500)));
            }
            // Reached only once the whole task's elapsed time, earlier attempts included, passes
            // the timeout.
            task.ErrorMessage=$"Stopped automatically: task timeout reached ({definition.TimeoutSeconds} seconds).";
            return TaskStatus.TimedOut;
        }
    }
}
