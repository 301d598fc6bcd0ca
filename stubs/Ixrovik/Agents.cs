/*
 * Stand-in for the platform's agents: the agent repository, execution service and orchestrator,
 * kept in memory (agents, messages, tool calls, approvals, request usage with attempts, execution
 * leases, close, stop and resume), the tool execution scope and admission contracts, and the
 * allowance store. The stand-in agent makes no tool calls: it answers each request with one
 * assistant message and one completed attempt whose usage comes from the request, priced from the
 * model's item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Models
{
    public enum AgentChatStatus { Idle, Running, AwaitingApproval, UserInputRequested, CostLimitReached, Completed, Error, Closed }
    public enum AgentExecutionStatus { Completed, Failed, Queued }
    public enum AgentVisibilityMode { Private, Attach, Shared }

    public sealed class AgentContextData { public Dictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>(); }

    public sealed class AgentToolCall
    {
        public Guid MessageId { get; set; }
        public string ToolCallId { get; set; }
        public string FunctionName { get; set; }
        public string FunctionArguments { get; set; }
        public string FunctionResult { get; set; }
        public string FunctionError { get; set; }
        public string ApprovalBy { get; set; }
        public bool? Approved { get; set; }
    }

    public sealed class AgentMessage
    {
        public int MessageIndex { get; set; }
        public string Role { get; set; }
        public string Content { get; set; }
        public Guid? RequestId { get; set; }
        public List<AgentToolCall> ToolCalls { get; set; }
    }

    public sealed class Agent
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string UserId { get; set; }
        public string UserDisplayName { get; set; }
        public Guid? ProfileId { get; set; }
        public Guid SessionId { get; set; }
        public string InstanceId { get; set; }
        public string Mode { get; set; }
        public decimal? CostLimit { get; set; }
        public AgentVisibilityMode VisibilityModeValue { get; set; }
        public AgentContextData Context { get; set; }
        public AgentChatStatus Status { get; set; }
        public string StatusMessage { get; set; }
        public decimal TotalCost { get; set; }
        public long TotalInputTokens { get; set; }
        public long TotalOutputTokens { get; set; }
        public long TotalCachedInputTokens { get; set; }
        public long TotalCacheWriteTokens { get; set; }
        public List<AgentMessage> Messages { get; set; } = new List<AgentMessage>();
        internal Agent Copy(bool messages) { var copy = (Agent)MemberwiseClone(); copy.Messages = messages ? Messages.ToList() : new List<AgentMessage>(); return copy; }
    }

    public sealed class AgentCurrentItemRef
    {
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
        public static AgentCurrentItemRef FromDescriptor(ItemDescriptor descriptor) => descriptor?.Database == null ? null : new AgentCurrentItemRef { Store = descriptor.Database, ItemId = descriptor.Id, Language = descriptor.Language, Version = descriptor.Version };
    }

    public sealed class RunAgentRequest
    {
        public Guid AgentId { get; set; }
        public Guid RequestId { get; set; }
        public string ModelId { get; set; }
        public Guid? ProfileId { get; set; }
        public string UserId { get; set; }
        public string UserDisplayName { get; set; }
        public string Mode { get; set; }
        public string Message { get; set; }
        public AgentContextData Context { get; set; }
        public bool Deterministic { get; set; }
        public int? Seed { get; set; }
        public string TriggerSource { get; set; }
        public bool SkipInteractiveInstructions { get; set; }
    }

    public sealed class RunAgentResponse { public AgentExecutionStatus Status { get; set; } public string Message { get; set; } }

    public sealed class StopAgentRequest { public Guid AgentId { get; set; } public string Source { get; set; } public string RequestedBy { get; set; } public string Reason { get; set; } }
}

namespace Ixrovik.Agents
{
    public sealed class AgentAttempt
    {
        public string AttemptId { get; set; }
        public string Outcome { get; set; }
        public decimal? Cost { get; set; }
        public bool? CostKnown { get; set; }
        public string UpstreamProvider { get; set; }
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
        public long CachedInputTokens { get; set; }
        public long CacheWriteTokens { get; set; }
    }

    public sealed class AgentRequestUsage
    {
        public Guid RequestId { get; set; }
        public string Status { get; set; }
        public DateTime? CompletedAt { get; set; }
        public long Revision { get; set; }
        public long ToolDurationMs { get; set; }
        public long ProviderDurationMs { get; set; }
        public List<AgentAttempt> Attempts { get; set; } = new List<AgentAttempt>();
        internal AgentRequestUsage Copy() { var c = (AgentRequestUsage)MemberwiseClone(); c.Attempts = Attempts.ToList(); return c; }
    }

    public interface IAgentRepository
    {
        Task CreateAgentAsync(Agent agent);
        Task<Agent> GetAgentAsync(Guid agentId, bool includeMessages, bool includeClosed);
        Task<bool> DeleteAgentAsync(Guid agentId);
        Task<List<Agent>> GetAgentsForOwnerAsync(string ownerId, string search, int take, bool includeMessages, bool includeClosed);
        Task<List<AgentToolCall>> GetUnapprovedToolCallsAsync(Guid agentId);
        Task ApproveToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string user);
        Task RejectToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string user, string reason);
        Task<AgentRequestUsage> GetRequestUsageAsync(Guid agentId, Guid? requestId = null);
        Task SetRequestStatusAsync(Guid agentId, Guid requestId, string status, bool completed);
        Task<IDisposable> TryAcquireAgentExecutionLeaseAsync(Guid agentId, CancellationToken cancellationToken = default);
    }

    /// <summary>Agents, their messages and request usage, in memory.</summary>
    public sealed class InMemoryAgentRepository : IAgentRepository
    {
        private readonly object sync = new object();
        internal readonly Dictionary<Guid, Agent> Agents = new Dictionary<Guid, Agent>();
        internal readonly Dictionary<Guid, List<AgentRequestUsage>> Usage = new Dictionary<Guid, List<AgentRequestUsage>>();
        private readonly HashSet<Guid> leases = new HashSet<Guid>();

        internal T With<T>(Func<T> action) { lock (sync) return action(); }

        public Task CreateAgentAsync(Agent agent) { lock (sync) { if (Agents.ContainsKey(agent.Id)) throw new InvalidOperationException("Agent exists."); Agents[agent.Id] = agent.Copy(true); Usage[agent.Id] = new List<AgentRequestUsage>(); } return Task.CompletedTask; }
        public Task<Agent> GetAgentAsync(Guid agentId, bool includeMessages, bool includeClosed) { lock (sync) return Task.FromResult(Agents.TryGetValue(agentId, out var a) ? a.Copy(includeMessages) : null); }
        public Task<bool> DeleteAgentAsync(Guid agentId) { lock (sync) { Usage.Remove(agentId); return Task.FromResult(Agents.Remove(agentId)); } }
        public Task<List<Agent>> GetAgentsForOwnerAsync(string ownerId, string search, int take, bool includeMessages, bool includeClosed)
        { lock (sync) return Task.FromResult(Agents.Values.Where(a => string.Equals(a.UserId, ownerId, StringComparison.OrdinalIgnoreCase) && (includeClosed || a.Status != AgentChatStatus.Closed) && (search == null || (a.Name ?? "").Contains(search))).Take(take).Select(a => a.Copy(includeMessages)).ToList()); }
        private IEnumerable<AgentToolCall> Calls(Guid agentId) => Agents.TryGetValue(agentId, out var a) ? a.Messages.SelectMany(m => m.ToolCalls ?? new List<AgentToolCall>()) : Enumerable.Empty<AgentToolCall>();
        public Task<List<AgentToolCall>> GetUnapprovedToolCallsAsync(Guid agentId) { lock (sync) return Task.FromResult(Calls(agentId).Where(c => c.Approved == null).ToList()); }
        public Task ApproveToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string user) => Decide(agentId, toolCallId, user, true, null);
        public Task RejectToolCallAsync(Guid agentId, Guid messageId, string toolCallId, string user, string reason) => Decide(agentId, toolCallId, user, false, reason);
        private Task Decide(Guid agentId, string toolCallId, string user, bool approve, string reason)
        {
            lock (sync)
            {
                var call = Calls(agentId).FirstOrDefault(c => c.ToolCallId == toolCallId) ?? throw new InvalidOperationException("Tool call not found.");
                call.Approved = approve; call.ApprovalBy = approve ? user : null;
                if (!approve) call.FunctionError = "Rejected by " + user + ": " + reason;
                if (Agents[agentId].Status == AgentChatStatus.AwaitingApproval && Calls(agentId).All(c => c.Approved != null)) Agents[agentId].Status = AgentChatStatus.Running;
            }
            return Task.CompletedTask;
        }
        public Task<AgentRequestUsage> GetRequestUsageAsync(Guid agentId, Guid? requestId = null)
        { lock (sync) return Task.FromResult(Usage.TryGetValue(agentId, out var list) ? (requestId == null ? list.LastOrDefault() : list.FirstOrDefault(u => u.RequestId == requestId))?.Copy() : null); }
        public Task SetRequestStatusAsync(Guid agentId, Guid requestId, string status, bool completed)
        {
            lock (sync)
            {
                var usage = Usage.TryGetValue(agentId, out var list) ? list.FirstOrDefault(u => u.RequestId == requestId) : null;
                if (usage != null) { usage.Status = status; usage.Revision++; if (completed && usage.CompletedAt == null) usage.CompletedAt = DateTime.UtcNow; }
            }
            return Task.CompletedTask;
        }
        public Task<IDisposable> TryAcquireAgentExecutionLeaseAsync(Guid agentId, CancellationToken cancellationToken = default)
        { lock (sync) return Task.FromResult<IDisposable>(leases.Add(agentId) ? new Lease(this, agentId) : null); }
        private sealed class Lease : IDisposable
        {
            private InMemoryAgentRepository owner; private readonly Guid id;
            public Lease(InMemoryAgentRepository owner, Guid id) { this.owner = owner; this.id = id; }
            public void Dispose() { var o = Interlocked.Exchange(ref owner, null); if (o != null) lock (o.sync) o.leases.Remove(id); }
        }
    }

    public interface IAgentExecutionService
    {
        Task<RunAgentResponse> RunAgentAsync(RunAgentRequest request);
        Task StopAgentAsync(StopAgentRequest request);
    }

    /// <summary>
    /// Runs a request: asks every admission policy first, then lets the stand-in agent answer while
    /// the agent's execution lease is held.
    /// </summary>
    public sealed class AgentExecutionService : IAgentExecutionService
    {
        private readonly InMemoryAgentRepository agents; private readonly IEnumerable<IAgentExecutionAdmissionPolicy> policies; private readonly AgentOrchestrator orchestrator;
        public AgentExecutionService(IAgentRepository agents, IEnumerable<IAgentExecutionAdmissionPolicy> policies, AgentOrchestrator orchestrator) { this.agents = (InMemoryAgentRepository)agents; this.policies = policies; this.orchestrator = orchestrator; }

        public async Task<RunAgentResponse> RunAgentAsync(RunAgentRequest request)
        {
            var agent = await agents.GetAgentAsync(request.AgentId, false, false);
            if (agent == null) return new RunAgentResponse { Status = AgentExecutionStatus.Failed, Message = "Agent not found." };
            foreach (var policy in policies)
            {
                var decision = await policy.AdmitAsync(new AdmissionRequest { AgentId = request.AgentId, Agent = agent, UserId = request.UserId, InstanceId = orchestrator.GetCurrentClusterInstanceId() });
                if (!decision.Allowed) return new RunAgentResponse { Status = AgentExecutionStatus.Failed, Message = decision.Reason };
            }
            using (var lease = await agents.TryAcquireAgentExecutionLeaseAsync(request.AgentId))
            {
                if (lease == null) return new RunAgentResponse { Status = AgentExecutionStatus.Failed, Message = "Agent is already running." };
                var model = Ai.ClassicAiModels.FromItem(Guid.TryParse(request.ModelId, out var modelId) ? Sitecore.Configuration.Factory.GetDatabase("master").GetItem(new Sitecore.Data.ID(modelId)) : null);
                var pricing = Services.TokenCostCalculator.GetPricingFromAiModel(model);
                var answer = "Stand-in agent: the request was read; no tools were called.";
                var attempt = new AgentAttempt { AttemptId = request.RequestId.ToString("N") + "-1", Outcome = "completed", InputTokens = (request.Message ?? "").Length / 4 + 1, OutputTokens = answer.Length / 4 + 1, UpstreamProvider = model?.ProviderName };
                attempt.Cost = pricing == null ? (decimal?)null : Services.TokenCostCalculator.Calculate(pricing, attempt.InputTokens, attempt.OutputTokens).TotalCost;
                attempt.CostKnown = pricing != null;
                agents.With(() =>
                {
                    var stored = agents.Agents[request.AgentId];
                    stored.Messages.Add(new AgentMessage { MessageIndex = stored.Messages.Count, Role = "user", Content = request.Message, RequestId = request.RequestId });
                    stored.Messages.Add(new AgentMessage { MessageIndex = stored.Messages.Count, Role = "assistant", Content = answer, RequestId = request.RequestId });
                    stored.TotalInputTokens += attempt.InputTokens; stored.TotalOutputTokens += attempt.OutputTokens; stored.TotalCost += attempt.Cost ?? 0m;
                    stored.Status = AgentChatStatus.Idle;
                    agents.Usage[request.AgentId].Add(new AgentRequestUsage { RequestId = request.RequestId, Status = "completed", CompletedAt = DateTime.UtcNow, Revision = 1, ProviderDurationMs = 1, Attempts = new List<AgentAttempt> { attempt } });
                    return true;
                });
            }
            return new RunAgentResponse { Status = AgentExecutionStatus.Completed };
        }

        public async Task StopAgentAsync(StopAgentRequest request)
        {
            var usage = await agents.GetRequestUsageAsync(request.AgentId);
            if (usage != null && usage.CompletedAt == null) await agents.SetRequestStatusAsync(request.AgentId, usage.RequestId, "cancelled", true);
        }
    }

    public class AgentOrchestrator
    {
        private readonly InMemoryAgentRepository agents;
        public AgentOrchestrator(IAgentRepository agents) { this.agents = (InMemoryAgentRepository)agents; }
        public virtual string GetCurrentClusterInstanceId() => Sitecore.Configuration.Settings.GetSetting("Ixrovik.InstanceName", Environment.MachineName);
        public Task CloseAgentAsync(Guid agentId, string reason, string user, string details = null)
        { agents.With(() => { if (agents.Agents.TryGetValue(agentId, out var a)) { a.Status = AgentChatStatus.Closed; a.StatusMessage = reason; } return true; }); return Task.CompletedTask; }
        /// <summary>Resumes an agent whose tool calls were all decided; false while it still waits.</summary>
        public Task<bool> ResumeAgentAsync(Guid agentId)
            => Task.FromResult(agents.With(() => agents.Agents.TryGetValue(agentId, out var a) && a.Status != AgentChatStatus.AwaitingApproval && a.Status != AgentChatStatus.Closed));
    }
}

namespace Ixrovik.Agents.Execution
{
    public sealed class AdmissionRequest { public Guid AgentId { get; set; } public Agent Agent { get; set; } public string UserId { get; set; } public string InstanceId { get; set; } }
    public sealed class AdmissionDecision
    {
        public bool Allowed { get; private set; }
        public string Reason { get; private set; }
        public static AdmissionDecision Allow() => new AdmissionDecision { Allowed = true };
        public static AdmissionDecision Deny(string reason) => new AdmissionDecision { Reason = reason };
    }
    public interface IAgentExecutionAdmissionPolicy { Task<AdmissionDecision> AdmitAsync(AdmissionRequest request); }

    /// <summary>The tool call an agent is running on this flow.</summary>
    public sealed class ToolExecutionScope
    {
        public Guid? AgentId { get; set; }
        public string ToolCallId { get; set; }
        public string ToolName { get; set; }
        public string UserId { get; set; }
    }

    /// <summary>Entered by the platform around each tool call; Completed fires when it ends.</summary>
    public static class AgentToolExecutionScope
    {
        private static readonly AsyncLocal<ToolExecutionScope> current = new AsyncLocal<ToolExecutionScope>();
        public static ToolExecutionScope Current => current.Value;
        public static event Action<ToolExecutionScope> Completed;
        public static IDisposable Begin(Guid agentId, string toolCallId, string toolName, string userId)
        {
            var previous = current.Value; var scope = new ToolExecutionScope { AgentId = agentId, ToolCallId = toolCallId, ToolName = toolName, UserId = userId };
            current.Value = scope;
            return new End(() => { current.Value = previous; Completed?.Invoke(scope); });
        }
        private sealed class End : IDisposable { private Action action; public End(Action action) { this.action = action; } public void Dispose() { Interlocked.Exchange(ref action, null)?.Invoke(); } }
    }
}

namespace Ixrovik.Agents.Allowances
{
    public sealed class OperationAllowance { public Guid AgentId; public string Store; public Guid RootId; public string Language; public string Operation; public string User; public string Source; }

    public interface IOperationAllowanceStore
    {
        Task RegisterSubtreeAllowanceAsync(Guid agentId, string store, Guid rootId, string language, string operation, string user, string source);
        Task RevokeAllowancesBySourcePrefixAsync(Guid agentId, string sourcePrefix);
    }

    public sealed class InMemoryOperationAllowanceStore : IOperationAllowanceStore
    {
        public readonly List<OperationAllowance> Allowances = new List<OperationAllowance>();
        public Task RegisterSubtreeAllowanceAsync(Guid agentId, string store, Guid rootId, string language, string operation, string user, string source)
        { lock (Allowances) Allowances.Add(new OperationAllowance { AgentId = agentId, Store = store, RootId = rootId, Language = language, Operation = operation, User = user, Source = source }); return Task.CompletedTask; }
        public Task RevokeAllowancesBySourcePrefixAsync(Guid agentId, string sourcePrefix)
        { lock (Allowances) Allowances.RemoveAll(a => a.AgentId == agentId && (a.Source ?? "").StartsWith(sourcePrefix, StringComparison.Ordinal)); return Task.CompletedTask; }
    }
}
