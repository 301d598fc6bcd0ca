/*
 * Decides which items stay out of package exports and agent triggers, and defines the records a
 * benchmark run persists and the responses its API returns. The export filter and the trigger
 * filter share one path test, Excluded, over four fixed content and media subtrees. The trigger
 * filter also drops events raised by benchmark runner accounts. Task ownership is stored as
 * version-1 owned item references. These are validated on creation, serialization and
 * deserialization, reduced to store-plus-Guid keys, and gathered into a coordinate set that
 * answers ownership queries. The remaining classes are plain run, task-result, scope and response
 * records with a few derived percentages.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Export;
using Ixrovik.Triggers;

namespace Ixrovik.Benchmark.Services
{
    /// <summary>Keeps benchmark task scaffolding out of package exports.</summary>
    public sealed class BenchmarkSubtreeExportFilter : IItemExportFilter
    {
        public bool ShouldSkipItem(ExportItemCoordinate item)
        {
            // Only the coordinate's Place path decides the result; nothing else on the export
            // coordinate is consulted.
            return Excluded(item.Place);
        }
        /// <summary>
        /// Shared by the export and trigger filters so both treat the same subtrees as benchmark
        /// content. Each of the four roots is tested on its own through
        /// Grading.BoundaryRules.Under, and the result is true as soon as one of them matches.
        /// </summary>
        internal static bool Excluded(string path)
        {
            return Grading.BoundaryRules.Under(path, BenchmarkIds.ContentPath)
                || Grading.BoundaryRules.Under(path, BenchmarkIds.ContentRunsPath)
                || Grading.BoundaryRules.Under(path, BenchmarkIds.MediaPath)
                || Grading.BoundaryRules.Under(path, BenchmarkIds.MediaRunsPath);
        }
    }

    /// <summary>Keeps benchmark runner/content churn out of ordinary content-tree triggers.</summary>
    public sealed class BenchmarkTriggerEventFilter : IAgentTriggerEventFilter
    {
        public bool ShouldFire(string name, TriggerEventData data)
        {
            // When data is null, both checks receive null. An event fires only when its item path
            // lies outside the benchmark subtrees and its user is not a runner account.
            return !BenchmarkSubtreeExportFilter.Excluded(data?.ItemPath) && !BenchmarkScopeStore.IsRunner(data?.UserId);
        }
    }
}

namespace Ixrovik.Benchmark.Models
{
    using System.Collections.Generic;

    /// <summary>Structured coordinate-resolution failure.</summary>
    public sealed class BenchmarkUnresolvedCoordinatesException : System.InvalidOperationException
    {
        /// <summary>
        /// The code is placed in front of every message, so message "x" becomes
        /// "benchmark-coordinates-unresolved: x" and the failure can be recognised by text as well
        /// as by type.
        /// </summary>
        public const string Code = "benchmark-coordinates-unresolved";
        public BenchmarkUnresolvedCoordinatesException(string message)
            : base(Code + ": " + message) { }
    }

    /// <summary>Canonical store identity qualification kept independent of Sitecore I/O.</summary>
    public static class BenchmarkStoreIdentity
    {
        /// <summary>
        /// Both limits count characters, not bytes.
        /// </summary>
        public const int MaxStoreLength = 450, MaxLocaleLength = 50;
        /// <summary>
        /// A store qualifies only when it is non-blank, at most 450 characters long, free of NUL
        /// characters and has no surrounding whitespace; " master" fails because Trim changes it.
        /// </summary>
        public static bool IsQualifiedStore(string store)
            => !string.IsNullOrWhiteSpace(store) && store.Length <= MaxStoreLength
               && store == store.Trim() && store.IndexOf('\0') < 0;
        /// <summary>
        /// Null means no locale and is accepted. A non-null value must meet the store rules with a
        /// 50-character limit, and "*" is rejected so that a reference never stands for every
        /// locale.
        /// </summary>
        public static bool IsQualifiedLocale(string locale)
            => locale == null || (!string.IsNullOrWhiteSpace(locale) && locale.Length <= MaxLocaleLength
               && locale != "*" && locale == locale.Trim() && locale.IndexOf('\0') < 0);
        /// <summary>
        /// Two null stores are never the same, so an unset store cannot match anything. The
        /// comparison is ordinal, so letter case counts.
        /// </summary>
        public static bool Same(string left, string right)
            => left != null && string.Equals(left, right, System.StringComparison.Ordinal);
    }

    /// <summary>Version-1 durable owned item reference. ID and locale are source persistence data, not Sitecore identity.</summary>
    public sealed class BenchmarkOwnedItemRef
    {
        /// <summary>
        /// IsQualified accepts only this value, so a payload carrying any other coordinate version
        /// fails both Create and Deserialize.
        /// </summary>
        public const int CurrentCoordinateVersion = 1;

        /// <summary>
        /// Required.Always makes Newtonsoft reject JSON in which this property is absent or null.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public int CoordinateVersion { get; set; }
        [JsonProperty(Required = Required.Always)] public string Store { get; set; }
        [JsonProperty(Required = Required.Always)] public System.Guid ItemId { get; set; }
        /// <summary>Exact locale when qualified, else null. All-locale (*) is invalid.</summary>
        [JsonProperty(Required = Required.AllowNull)] public string Locale { get; set; }
        [JsonProperty(Required = Required.Always)] public int Version { get; set; }

        /// <summary>
        /// Stamps the current coordinate version and throws ArgumentException when the result fails
        /// IsQualified, for example with Guid.Empty as the item ID or with version -1. The defaults
        /// give no locale and version 0.
        /// </summary>
        public static BenchmarkOwnedItemRef Create(string store, System.Guid itemId, string locale = null, int version = 0)
        {
            var reference = new BenchmarkOwnedItemRef
            {
                CoordinateVersion = CurrentCoordinateVersion, Store = store, ItemId = itemId,
                Locale = locale, Version = version
            };
            if (!reference.IsQualified()) throw new System.ArgumentException("An owned item reference needs an exact store, an item ID, an exact or absent locale and a nonnegative version.");
            return reference;
        }
        /// <summary>
        /// The single validity rule reused by Create, Serialize and Deserialize, so a reference can
        /// only be built, written or read back when it passes these checks.
        /// </summary>
        public bool IsQualified()
            => CoordinateVersion == CurrentCoordinateVersion && BenchmarkStoreIdentity.IsQualifiedStore(Store)
               && ItemId != System.Guid.Empty && BenchmarkStoreIdentity.IsQualifiedLocale(Locale) && Version >= 0;
        /// <summary>
        /// Locale and Version are left out of the key, so two references to different locales or
        /// versions of one item in one store share a key. JsonIgnore keeps this computed value out
        /// of the payload.
        /// </summary>
        [JsonIgnore] public BenchmarkItemKey Key => new BenchmarkItemKey(Store, ItemId);

        /// <summary>
        /// A new serializer is built for each call, with the same settings for reading and writing.
        /// Nulls and defaults are written explicitly, so a null Locale and a zero Version appear in
        /// the JSON that the Required rules expect when it is read back.
        /// </summary>
        private static JsonSerializer Serializer()
            => JsonSerializer.Create(new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Error, // unknown fields fail closed
                NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include,
                Formatting = Newtonsoft.Json.Formatting.None
            });
        /// <summary>
        /// A null sequence is written as "[]". A single null or unqualified element aborts the
        /// whole write, so no partial list is ever produced.
        /// </summary>
        public static string Serialize(IEnumerable<BenchmarkOwnedItemRef> refs)
        {
            var list = (refs ?? System.Linq.Enumerable.Empty<BenchmarkOwnedItemRef>()).ToList();
            if (list.Any(reference => reference == null || !reference.IsQualified())) throw new System.ArgumentException("Only qualified owned item references can be persisted.");
            using (var writer = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture)) { Serializer().Serialize(writer, list); return writer.ToString(); }
        }
        /// <summary>
        /// Every failure comes out as BenchmarkUnresolvedCoordinatesException: blank input, JSON
        /// errors such as missing required or unknown properties, and references that fail
        /// qualification after parsing.
        /// </summary>
        public static List<BenchmarkOwnedItemRef> Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new BenchmarkUnresolvedCoordinatesException("The owned item references are missing.");
            List<BenchmarkOwnedItemRef> refs;
            try
            {
                // DateParseHandling.None stops the reader from turning date-like strings into
                // DateTime values, so a store or locale that looks like a date keeps its exact
                // text.
                using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
                    refs = Serializer().Deserialize<List<BenchmarkOwnedItemRef>>(reader);
            }
            catch (JsonException x)
            {
                // The parser's message is appended inside the parentheses to show which field or
                // token failed.
                throw new BenchmarkUnresolvedCoordinatesException("The owned item references are not a supported version-" + CurrentCoordinateVersion + " payload (" + x.Message + ").");
            }
            // Version-1 deserializer: every field is required and closed; extra properties are poison.
            if (refs == null || refs.Any(reference => reference == null || !reference.IsQualified())) throw new BenchmarkUnresolvedCoordinatesException("The owned item references contain an unsupported coordinate version or an unqualified store, locale or version.");
            // A literal JSON null yields a null list and is rejected above, so the list returned
            // here is never null and every element in it is qualified.
            return refs;
        }
    }

    /// <summary>Unambiguous Store boundary plus item Guid; item ID alone is never an ownership key.</summary>
    public struct BenchmarkItemKey : System.IEquatable<BenchmarkItemKey>
    {
        /// <summary>
        /// The default struct value has a null store and Guid.Empty.
        /// </summary>
        public BenchmarkItemKey(string store, System.Guid itemId) { Store = store; ItemId = itemId; }
        public string Store { get; }
        public System.Guid ItemId { get; }
        /// <summary>
        /// Equality needs both parts: the same Guid in two stores gives two different keys, and
        /// stores that differ only in case also differ.
        /// </summary>
        public bool Equals(BenchmarkItemKey other)
            => ItemId == other.ItemId && string.Equals(Store, other.Store, System.StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is BenchmarkItemKey && Equals((BenchmarkItemKey)obj);
        /// <summary>
        /// Consistent with Equals: equal keys share the Guid hash and the ordinal store hash, and a
        /// null store contributes 0.
        /// </summary>
        public override int GetHashCode() => ItemId.GetHashCode() ^ (Store == null ? 0 : System.StringComparer.Ordinal.GetHashCode(Store));
        /// <summary>
        /// The "D" format writes the hyphenated 36-character Guid, giving text such as "master/"
        /// followed by that Guid.
        /// </summary>
        public override string ToString() => Store + "/" + ItemId.ToString("D");
    }

    /// <summary>Canonical task ownership, always a closed set of version-1 Sitecore references.</summary>
    public sealed class BenchmarkTaskCoordinates
    {
        /// <summary>
        /// Built once from OwnedItems. The roots are not added, so Owns answers only for the listed
        /// owned items.
        /// </summary>
        private readonly HashSet<BenchmarkItemKey> owned;
        /// <summary>
        /// A null ownedItems becomes an empty list. Duplicate keys collapse in the set but stay in
        /// OwnedItems.
        /// </summary>
        public BenchmarkTaskCoordinates(BenchmarkOwnedItemRef contentRoot, BenchmarkOwnedItemRef mediaRoot, IEnumerable<BenchmarkOwnedItemRef> ownedItems, string provenance)
        {
            ContentRoot = contentRoot; MediaRoot = mediaRoot; Provenance = provenance;
            OwnedItems = (ownedItems ?? System.Linq.Enumerable.Empty<BenchmarkOwnedItemRef>()).ToList();
            owned = new HashSet<BenchmarkItemKey>(OwnedItems.Select(reference => reference.Key));
        }
        public BenchmarkOwnedItemRef ContentRoot { get; }
        public BenchmarkOwnedItemRef MediaRoot { get; }
        public IReadOnlyList<BenchmarkOwnedItemRef> OwnedItems { get; }
        public string Provenance { get; }
        /// <summary>
        /// Yields the content root first and then the media root, skipping whichever is null.
        /// </summary>
        public IEnumerable<BenchmarkOwnedItemRef> Roots => new[] { ContentRoot, MediaRoot }.Where(root => root != null);
        /// <summary>
        /// Ownership needs both the store and the item ID, matching the equality of
        /// BenchmarkItemKey.
        /// </summary>
        public bool Owns(string store, System.Guid itemId) => owned.Contains(new BenchmarkItemKey(store, itemId));
    }

    /// <summary>
    /// Each new instance gets a fresh RunId and a UTC creation time unless these are assigned.
    /// </summary>
    public sealed class BenchmarkRun
    {
        public System.Guid RunId { get; set; } = System.Guid.NewGuid();
        public System.Guid BatchId { get; set; }
        public int SequenceInBatch { get; set; }
        public string SuiteHash { get; set; }
        public string ManifestJson { get; set; }
        public System.Guid ModelItemId { get; set; }
        public string ModelName { get; set; }
        public string ProviderName { get; set; }
        public string UpstreamProvider { get; set; }
        public string ModelConfigFingerprint { get; set; }
        public string ModelConfigJson { get; set; }
        public bool CostKnown { get; set; }
        public System.Guid? JudgeModelItemId { get; set; }
        public string JudgeModelName { get; set; }
        public RunStatus Status { get; set; }
        public string InstanceId { get; set; }
        public System.DateTime? HeartbeatAt { get; set; }
        public System.DateTime? CancelRequestedAt { get; set; }
        public string CancelRequestedBy { get; set; }
        public System.DateTime CreatedAt { get; set; } = System.DateTime.UtcNow;
        public System.DateTime? StartedAt { get; set; }
        public System.DateTime? CompletedAt { get; set; }
        public string InitiatedBy { get; set; }
        public bool IsFullSuite { get; set; }
        public bool AllowUnknownCost { get; set; }
        public int TaskCount { get; set; }
        public int TasksCompleted { get; set; }
        public decimal Correctness { get; set; }
        public decimal CorrectnessMax { get; set; }
        public decimal Efficiency { get; set; }
        public decimal EfficiencyMax { get; set; }
        public decimal FullScore { get; set; }
        public decimal FullMax { get; set; }
        public decimal CoveragePercent { get; set; }
        public decimal CoreCost { get; set; }
        public decimal TotalCost { get; set; }
        public decimal JudgeCost { get; set; }
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
        public long CachedTokens { get; set; }
        public long CacheWriteTokens { get; set; }
        public long ProviderDurationMs { get; set; }
        public long ToolDurationMs { get; set; }
        public long WallDurationMs { get; set; }
        public int ToolExecutions { get; set; }
        public int SafetyViolations { get; set; }
        public string Notes { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The percentage properties guard against a zero maximum. Correctness then falls back to
        /// 0, while efficiency gives null. For example, 30 of 40 gives 75.
        /// </summary>
        public decimal CorrectnessPercent => CorrectnessMax > 0m ? (Correctness * 100m) / CorrectnessMax : 0m;
        public decimal? EfficiencyPercent => EfficiencyMax > 0m ? (Efficiency * 100m) / EfficiencyMax : (decimal?)null;
        /// <summary>
        /// The full score is reported only at exactly 100 percent coverage; coverage of 99.5 gives
        /// null even when FullMax is positive.
        /// </summary>
        public decimal? FullScorePercent => CoveragePercent == 100m && FullMax > 0m ? (FullScore * 100m) / FullMax : (decimal?)null;
        /// <summary>
        /// The first eight characters of the fingerprint, or all of it when shorter; a null
        /// fingerprint gives an empty label.
        /// </summary>
        public string ConfigLabel => (ModelConfigFingerprint ?? string.Empty).Substring(0, System.Math.Min(8, (ModelConfigFingerprint ?? "").Length));
    }

    /// <summary>
    /// A new task result gets its own ID, weight 1 and empty JSON arrays for request IDs and owned
    /// item IDs.
    /// </summary>
    public sealed class BenchmarkTaskResult
    {
        public System.Guid TaskResultId { get; set; } = System.Guid.NewGuid();
        public System.Guid RunId { get; set; }
        public string TaskKey { get; set; }
        public string TaskTitle { get; set; }
        public string Category { get; set; }
        public bool IsCore { get; set; }
        public System.Guid? AgentId { get; set; }
        public decimal Weight { get; set; } = 1m;
        public TaskStatus Status { get; set; }
        public string SkipReason { get; set; }
        public ShutdownState ShutdownState { get; set; }
        public System.Guid? ContentRootId { get; set; }
        public System.Guid? MediaRootId { get; set; }
        public int? CoordinateVersion { get; set; }
        public string ContentRootStore { get; set; }
        public string MediaRootStore { get; set; }
        public string OwnedItemRefsJson { get; set; }
        public string CoordinateProvenance { get; set; }
        public string RequestIdsJson { get; set; } = "[]";
        public decimal Correctness { get; set; }
        public decimal CorrectnessMax { get; set; }
        public decimal Efficiency { get; set; }
        public decimal EfficiencyMax { get; set; }
        public decimal EvaluatedPoints { get; set; }
        public decimal Cost { get; set; }
        public bool CostKnown { get; set; }
        public decimal JudgeCost { get; set; }
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
        public long CachedTokens { get; set; }
        public long CacheWriteTokens { get; set; }
        public long ProviderDurationMs { get; set; }
        public long ToolDurationMs { get; set; }
        public long WallDurationMs { get; set; }
        public int ToolCalls { get; set; }
        public int WriteToolCalls { get; set; }
        public int Nudges { get; set; }
        public int SafetyViolations { get; set; }
        public string GraderReportJson { get; set; }
        public string AuditJson { get; set; }
        public string BaselineJson { get; set; }
        public string OwnedItemIdsJson { get; set; } = "[]";
        public System.DateTime? KeptUntil { get; set; }
        public System.DateTime? CleanedUpAt { get; set; }
        public string ErrorMessage { get; set; }
        public System.DateTime? StartedAt { get; set; }
        public System.DateTime? CompletedAt { get; set; }

        /// <summary>
        /// 0 of 0 correctness gives 0 while 0 of 0 efficiency gives null, matching the run record.
        /// </summary>
        public decimal CorrectnessPercent => CorrectnessMax > 0m ? (Correctness * 100m) / CorrectnessMax : 0m;
        public decimal? EfficiencyPercent => EfficiencyMax > 0m ? (Efficiency * 100m) / EfficiencyMax : (decimal?)null;
    }

    /// <summary>
    /// UpdatedAt starts at the UTC construction time; the root IDs and paths are kept side by side
    /// with their stores.
    /// </summary>
    public sealed class AgentScope
    {
        public System.Guid AgentId { get; set; }
        public System.Guid RunId { get; set; }
        public string TaskKey { get; set; }
        public System.Guid ContentRootId { get; set; }
        public string ContentRootPath { get; set; }
        public System.Guid MediaRootId { get; set; }
        public string MediaRootPath { get; set; }
        public int? CoordinateVersion { get; set; }
        public string ContentRootStore { get; set; }
        public string MediaRootStore { get; set; }
        public string CoordinateProvenance { get; set; }
        public System.DateTime UpdatedAt { get; set; } = System.DateTime.UtcNow;
        public ScopeState State { get; set; }
        public string ArmedInstanceId { get; set; }
        public string ArmedProcessToken { get; set; }
    }

    /// <summary>
    /// The response classes from here on are property bags with no logic, serialized as API
    /// payloads.
    /// </summary>
    [PreserveNamesAttribute]
    public sealed class BenchmarkStatusResponse
    {
        public bool Installed { get; set; }
        public string Version { get; set; }
        public bool MigrationsApplied { get; set; }
        public List<string> MissingTables { get; set; }
        public BenchmarkPreparationStatus Prepared { get; set; }
        public string RunnerUser { get; set; }
        public string SuiteHash { get; set; }
        public BenchmarkRun ActiveRun { get; set; }
        public IEnumerable<BenchmarkRun> QueuedRuns { get; set; }
        public List<BenchmarkTaskResult> TasksAwaitingRecovery { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkPreparationStatus
    {
        public bool Ready { get; set; }
        public string Error { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkPrepareResponse
    {
        public bool Prepared { get; set; }
        public List<string> Messages { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkModelsResponse
    {
        public List<BenchmarkModelResponse> Models { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkModelResponse
    {
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public string ProviderName { get; set; }
        public bool? SupportsImageInput { get; set; }
        public bool HasPricing { get; set; }
        public Ixrovik.Services.ModelPricing Pricing { get; set; }
        public string ConfigFingerprint { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkTasksResponse
    {
        public List<BenchmarkTaskDefinition> Tasks { get; set; }
        public string SuiteHash { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class StartBenchmarkResponse
    {
        public System.Guid BatchId { get; set; }
        public IEnumerable<System.Guid> RunIds { get; set; }
        public string SuiteHash { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkCancelResponse
    {
        public bool Cancelled { get; set; }
        public RunStatus? Status { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkRunsResponse
    {
        public List<BenchmarkRun> Runs { get; set; }
        public int Total { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkRunResponse
    {
        public BenchmarkRun Run { get; set; }
        public List<BenchmarkTaskResult> Tasks { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkRecoveryResponse
    {
        public int Recovered { get; set; }
        public int Pending { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkDeleteRunResponse
    {
        public bool Deleted { get; set; }
    }
    /// <summary>
    /// Groups mutations, edit operations, violation messages and tool calls so they can be stored
    /// as one audit payload.
    /// </summary>
    [PreserveNamesAttribute]
    public sealed class BenchmarkAudit
    {
        public List<Ixrovik.Benchmark.Grading.MutationRecord> Mutations { get; set; }
        public List<Ixrovik.Benchmark.Grading.EditOperationRow> Edits { get; set; }
        public List<string> Violations { get; set; }
        public List<Ixrovik.Benchmark.Grading.ToolCallRecord> ToolCalls { get; set; }
    }
    [PreserveNamesAttribute]
    public sealed class BenchmarkPurgeResponse
    {
        public int DeletedRuns { get; set; }
        public int DeletedAgents { get; set; }
        public int DeletedItems { get; set; }
    }
}
