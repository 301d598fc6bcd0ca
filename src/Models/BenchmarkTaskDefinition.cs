/*
 * Describes one benchmark task: its prompt, grader spec, limits, budgets and fixture references.
 * Because the manifest holds these objects, every serialized property here feeds the manifest
 * hash.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Benchmark.Models;

public sealed class BenchmarkTaskDefinition
{
    public Guid Id { get; set; }
    public string Key { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    public bool IsCore { get; set; }
    public bool Enabled { get; set; } = true;
    public decimal Weight { get; set; } = 1;
    public string Prompt { get; set; }
    public JObject GraderSpec { get; set; }
    public int Seed { get; set; }
    public int TimeoutSeconds { get; set; }
    public int ToolCallBudget { get; set; }
    public decimal CostBudgetUsd { get; set; }
    public bool RequiresJudge { get; set; }
    public bool RequiresVision { get; set; }
    public string FixturePath { get; set; }
    public string FixtureFingerprint { get; set; }
    public string MediaFingerprint { get; set; }
    /// <summary>
    /// Omitted from JSON when null, so tasks without seeded history serialize as if the property
    /// did not exist. FixtureHistory.ForTask returns null for every key but one.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public List<FixtureHistoryEntry> FixtureHistory { get; set; }
}
