/*
 * Settles an agent's pending tool calls without a human reviewer. Each call's arguments are
 * parsed, and the media item and target folder they name are looked up as full paths in the
 * scope's media store. ApprovalScopeDecider then turns the tool name, scope, paths and document ID
 * into a rejection message, or null. Null approves the call; anything else rejects it under the
 * benchmark account, and rejections flagged as scope violations are also appended to the store as
 * mutation records.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;

namespace Ixrovik.Benchmark.Services
{
    public sealed class BenchmarkAutoApprover
    {
        private readonly IAgentRepository agents;
        private readonly BenchmarkSqlStore store;

        public BenchmarkAutoApprover(IAgentRepository agents, BenchmarkSqlStore store)
        {
            this.agents = agents;
            this.store = store;
        }

        public async Task ApproveAsync(Guid agentId)
        {
            var unapproved = await agents.GetUnapprovedToolCallsAsync(agentId);
            foreach (var call in unapproved)
            {
                var scope = await store.GetScopeAsync(agentId);
                // Starts true, so a call whose arguments fail to parse, or whose lookup throws
                // before the decider runs, is both rejected and recorded as a violation.
                bool scopeViolation = true;
                string rejection;
                try
                {
                    var arguments = JObject.Parse(call.FunctionArguments);
                    using (new SecurityDisabler())
                    {
                        // Without a qualified scope no database is opened, so both paths reach the
                        // decider as null.
                        var database = BoundaryRules.Qualified(scope) ? BenchmarkSitecoreContent.Database(scope.MediaRootStore) : null;
                        Guid sourceId = Guid.Empty, targetId = Guid.Empty;
                        // An ID that is missing, is not a GUID or names no item also yields a null
                        // path.
                        Item source = database != null && Guid.TryParse((string)arguments["mediaItemId"], out sourceId) ? database.GetItem(new ID(sourceId)) : null;
                        Item target = database != null && Guid.TryParse((string)arguments["targetFolderId"], out targetId) ? database.GetItem(new ID(targetId)) : null;
                        rejection = ApprovalScopeDecider.Decide(
                            call.FunctionName,
                            scope,
                            source?.Paths.FullPath,
                            target?.Paths.FullPath,
                            (string)arguments["documentId"],
                            out scopeViolation);
                    }
                }
                catch (Exception ex)
                {
                    rejection = "Benchmark approval could not evaluate the tool call arguments: " + ex.Message;
                }

                if (rejection == null) await agents.ApproveToolCallAsync(agentId, call.MessageId, call.ToolCallId, BenchmarkIds.RunnerUser);
                else
                {
                    await agents.RejectToolCallAsync(agentId, call.MessageId, call.ToolCallId, BenchmarkIds.RunnerUser, rejection);
                    if (scopeViolation) await store.AppendMutationAsync(agentId, new MutationRecord { AgentId = agentId, ToolCallId = call.ToolCallId, ToolName = call.FunctionName, Type = "approval-rejected", Allowed = false, Reason = rejection });
                }
            }
        }
    }
}
