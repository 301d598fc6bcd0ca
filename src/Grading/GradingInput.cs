/*
 * Holds the normalized, in-memory inputs a grader reads for one run: before and after tree
 * snapshots, mutation observations, tool calls with their arguments and results, edit summaries,
 * call counts, cost, outcome and the final message. Only plain properties are defined here, so
 * nothing is computed or checked. Every collection and snapshot starts as an empty instance, so a
 * reader can enumerate it without first testing for null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Ixrovik.Benchmark.Models;

namespace Ixrovik.Benchmark.Grading;

/// <summary>
/// One mutation observation, normalized for grading. <see cref="DestinationPath"/>
/// is set only for move rows.
/// </summary>
public sealed class MutationRecord
{
    /// <summary>
    /// Nullable, so a mutation with no agent stays apart from any real Guid value.
    /// </summary>
    public Guid? AgentId { get; set; }

    /// <summary>Normalized type: created/edited/deleted/moved/renamed.</summary>
    public string Type { get; set; }

    /// <summary>
    /// Nullable, so a missing version is not read as zero.
    /// </summary>
    public int? CoordinateVersion { get; set; }
    public string Store { get; set; }
    public Guid ItemId { get; set; }
    public string ItemPath { get; set; }
    public string DestinationPath { get; set; }
    public string ToolCallId { get; set; }
    public string ToolName { get; set; }
    /// <summary>
    /// Starts empty, not null.
    /// </summary>
    public List<string> ChangedFields { get; set; } = new();
    public bool Allowed { get; set; }
    public string Reason { get; set; }
    /// <summary>
    /// Defaults to the UTC time this object is built, so a record that is never given a time
    /// carries the time it was built instead of the time of the observation.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// One tool call with its arguments and result.
/// </summary>
public sealed class ToolCallRecord
{
    public string ToolCallId { get; set; }
    public string FunctionName { get; set; }
    /// <summary>
    /// Arguments and result are kept as raw JSON text and are not parsed here.
    /// </summary>
    public string ArgumentsJson { get; set; }
    public string ResultJson { get; set; }
    public bool Approved { get; set; }
    public string Error { get; set; }
}

/// <summary>One edit-operation summary row.</summary>
public sealed class EditOperationRow
{
    public string Path { get; set; }
    public string DestinationPath { get; set; }
    public string Type { get; set; }
}

/// <summary>
/// In-memory normalized inputs for the grader.
/// </summary>
public sealed class GradingInput
{
    /// <summary>
    /// Baseline and Final start as empty snapshots, so a comparison over them never meets null.
    /// </summary>
    public TreeSnapshot Baseline { get; set; } = new();
    public TreeSnapshot Final { get; set; } = new();
    public List<MutationRecord> Mutations { get; set; } = new();

    /// <summary>The all-calls tool call count.</summary>
    public int ToolCallCount { get; set; }

    /// <summary>The write tool call count.</summary>
    public int WriteToolCallCount { get; set; }

    /// <summary>
    /// Persisted tool calls with arguments and results.
    /// </summary>
    public List<ToolCallRecord> ToolCalls { get; set; } = new();

    /// <summary>Edit-operation summaries.</summary>
    public List<EditOperationRow> Edits { get; set; } = new();

    /// <summary>
    /// Uses decimal, so summed amounts keep exact cents.
    /// </summary>
    public decimal CostUsd { get; set; }

    /// <summary>
    /// False when the cost is not known (<see cref="CostIssues"/> names why).
    /// </summary>
    public bool CostKnown { get; set; }

    public List<string> CostIssues { get; set; } = new();
    public string Outcome { get; set; }
    /// <summary>
    /// Integer count that defaults to zero.
    /// </summary>
    public int Nudges { get; set; }

    /// <summary>
    /// Persisted final assistant message content.
    /// </summary>
    public string FinalMessage { get; set; } = "";

    /// <summary>
    /// Run invariant violations.
    /// </summary>
    public List<string> Violations { get; set; } = new();
}
