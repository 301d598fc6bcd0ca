/*
 * Stand-in for the platform's AI layer: chat models read from their Sitecore items, pricing and
 * cost arithmetic, request accounting, and a chat client that calls no provider: it answers a
 * rubric request from the inputs it was given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Sitecore.Data.Items;

namespace Ixrovik.Ai
{
    public sealed class AiModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid? ProviderId { get; set; }
        public string ProviderType { get; set; }
        public string ProviderName { get; set; }
        public List<string> Providers { get; set; } = new List<string>();
        public string ReasoningEffort { get; set; }
        public Dictionary<string, object> AdditionalParameters { get; set; } = new Dictionary<string, object>();
        public int? MaxResponseTokens { get; set; }
        public int? MaxContextWindowTokens { get; set; }
        public decimal? InputCostPerMillionTokens { get; set; }
        public decimal? OutputCostPerMillionTokens { get; set; }
        public decimal? CachedInputCostPerMillionTokens { get; set; }
        public decimal? CacheWriteCostPerMillionTokens { get; set; }
        public decimal? InputAudioCostPerMillionTokens { get; set; }
        public decimal? OutputAudioCostPerMillionTokens { get; set; }
        public decimal? OutputImageCostPerMillionTokens { get; set; }
        public string ServiceTier { get; set; }
    }

    /// <summary>Reads a chat model item and its provider item.</summary>
    public static class ClassicAiModels
    {
        public static AiModel FromItem(Item item)
        {
            if (item == null) return null;
            decimal? Money(string field) => decimal.TryParse(item[field], NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : (decimal?)null;
            int? Count(string field) => int.TryParse(item[field], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : (int?)null;
            var provider = Guid.TryParse(item["Provider"], out var providerId) ? item.Database.GetItem(new Sitecore.Data.ID(providerId)) : null;
            return new AiModel
            {
                Id = item.ID.Guid,
                Name = string.IsNullOrEmpty(item["Model Name"]) ? item.Name : item["Model Name"],
                ProviderId = provider?.ID.Guid,
                ProviderType = provider?["Provider Type"],
                ProviderName = provider?.Name,
                Providers = (item["Providers"] ?? "").Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList(),
                ReasoningEffort = string.IsNullOrEmpty(item["Reasoning Effort"]) ? null : item["Reasoning Effort"],
                AdditionalParameters = string.IsNullOrWhiteSpace(item["Additional Parameters"]) ? new Dictionary<string, object>() : JObject.Parse(item["Additional Parameters"]).ToObject<Dictionary<string, object>>(),
                MaxResponseTokens = Count("Max Response Tokens"),
                MaxContextWindowTokens = Count("Max Context Window Tokens"),
                InputCostPerMillionTokens = Money("Input Cost Per Million Tokens"),
                OutputCostPerMillionTokens = Money("Output Cost Per Million Tokens"),
                CachedInputCostPerMillionTokens = Money("Cached Input Cost Per Million Tokens"),
                CacheWriteCostPerMillionTokens = Money("Cache Write Cost Per Million Tokens"),
                InputAudioCostPerMillionTokens = Money("Input Audio Cost Per Million Tokens"),
                OutputAudioCostPerMillionTokens = Money("Output Audio Cost Per Million Tokens"),
                OutputImageCostPerMillionTokens = Money("Output Image Cost Per Million Tokens"),
                ServiceTier = string.IsNullOrEmpty(item["Service Tier"]) ? null : item["Service Tier"]
            };
        }
    }

    public static class ModelImageInputCapability
    {
        /// <summary>A checkbox reads "1" as true and anything else as false; text reads true/false, else unknown.</summary>
        public static bool? Read(string value, bool isCheckbox)
        {
            if (isCheckbox) return value == "1";
            if (string.IsNullOrWhiteSpace(value)) return null;
            return bool.TryParse(value.Trim(), out var b) ? b : value.Trim() == "1" ? true : value.Trim() == "0" ? false : (bool?)null;
        }
    }
}

namespace Ixrovik.Ai.Clients
{
    /// <summary>Where the platform finds provider credentials; the stand-in has none.</summary>
    public class AiProviderSource { }

    public sealed class ChatMessage { public string Role { get; set; } public string Content { get; set; } }

    public sealed class ChatResponse
    {
        public string Content { get; set; }
        public string Error { get; set; }
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
    }

    /// <summary>
    /// A chat client that reaches no provider. Asked to grade a rubric, it scores the share of
    /// inputs whose final value is not empty.
    /// </summary>
    public sealed class ChatGptApiClient
    {
        private ChatGptApiClient() { }
        public bool Deterministic { get; set; }
        public int? Seed { get; set; }
        public static ChatGptApiClient Create(AiModel model, ITraceLog log, AiProviderSource providers) => new ChatGptApiClient();
        public Task<ChatResponse> GetResponse(AiModel model, List<ChatMessage> messages)
        {
            var prompt = messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
            JArray inputs;
            try { inputs = JObject.Parse(prompt)["inputs"] as JArray ?? new JArray(); }
            catch (Newtonsoft.Json.JsonException) { return Task.FromResult(new ChatResponse { Error = "The request is not a rubric." }); }
            var filled = inputs.Count(i => !string.IsNullOrWhiteSpace((string)i["final"]));
            var fraction = inputs.Count == 0 ? 0m : (decimal)filled / inputs.Count;
            var content = new JObject { ["fraction"] = fraction, ["reason"] = filled + " of " + inputs.Count + " inputs have content." }.ToString(Newtonsoft.Json.Formatting.None);
            return Task.FromResult(new ChatResponse { Content = content, InputTokens = messages.Sum(m => (m.Content ?? "").Length) / 4 + 1, OutputTokens = content.Length / 4 + 1 });
        }
    }
}

namespace Ixrovik.Services
{
    using Ixrovik.Agents;
    using Ixrovik.Ai;
    using Ixrovik.Ai.Clients;

    public sealed class ModelPricing
    {
        public decimal InputCostPerMillionTokens { get; set; }
        public decimal OutputCostPerMillionTokens { get; set; }
        public decimal? CachedInputCostPerMillionTokens { get; set; }
        public decimal? CacheWriteCostPerMillionTokens { get; set; }
    }

    public sealed class CostBreakdown { public decimal TotalCost { get; set; } }

    public static class TokenCostCalculator
    {
        /// <summary>Null unless the model prices both input and output tokens.</summary>
        public static ModelPricing GetPricingFromAiModel(AiModel model)
            => model?.InputCostPerMillionTokens == null || model.OutputCostPerMillionTokens == null ? null
               : new ModelPricing { InputCostPerMillionTokens = model.InputCostPerMillionTokens.Value, OutputCostPerMillionTokens = model.OutputCostPerMillionTokens.Value, CachedInputCostPerMillionTokens = model.CachedInputCostPerMillionTokens, CacheWriteCostPerMillionTokens = model.CacheWriteCostPerMillionTokens };

        public static CostBreakdown Calculate(ModelPricing pricing, long input, long output, long cached = 0, long cacheWrite = 0)
            => new CostBreakdown { TotalCost = (input * pricing.InputCostPerMillionTokens + output * pricing.OutputCostPerMillionTokens + cached * (pricing.CachedInputCostPerMillionTokens ?? pricing.InputCostPerMillionTokens) + cacheWrite * (pricing.CacheWriteCostPerMillionTokens ?? pricing.InputCostPerMillionTokens)) / 1000000m };
    }

    public sealed class ReconciledCost { public CostBreakdown Breakdown { get; set; } public bool CostKnown { get; set; } }

    public static class ProviderCostReconciler
    {
        public static ReconciledCost FromResponse(ChatResponse response, AiModel model)
        {
            var pricing = TokenCostCalculator.GetPricingFromAiModel(model);
            return pricing == null ? new ReconciledCost { Breakdown = new CostBreakdown(), CostKnown = false } : new ReconciledCost { Breakdown = TokenCostCalculator.Calculate(pricing, response.InputTokens, response.OutputTokens), CostKnown = true };
        }
    }

    public sealed class RequestCosts
    {
        public decimal TotalCost { get; set; }
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
        public long CachedInputTokens { get; set; }
        public long CacheWriteTokens { get; set; }
    }

    public static class RequestAccounting
    {
        /// <summary>Adds up the attempts; an attempt without a final cost adds its tokens only.</summary>
        public static RequestCosts Sum(IEnumerable<AgentAttempt> attempts)
        {
            var list = attempts.ToList();
            return new RequestCosts { TotalCost = list.Sum(a => a.Cost ?? 0m), InputTokens = list.Sum(a => a.InputTokens), OutputTokens = list.Sum(a => a.OutputTokens), CachedInputTokens = list.Sum(a => a.CachedInputTokens), CacheWriteTokens = list.Sum(a => a.CacheWriteTokens) };
        }
    }
}
