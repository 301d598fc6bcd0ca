/*
 * Declares the lifecycle states of tasks and runs, the scope states and the shutdown witness
 * states. Each enum carries StringEnumConverter, so Newtonsoft.Json writes member names instead of
 * numbers. Renaming a member changes its stored form, and JSON stored under the old name then
 * fails to read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Ixrovik.Benchmark.Models;

/// <summary>
/// Task lifecycle.
/// Serialized as readable text so stored JSON stays inspectable.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum TaskStatus
{
    /// <summary>
    /// As the first member, Pending is the default value of an unset TaskStatus.
    /// </summary>
    Pending,
    Running,
    Grading,
    Completed,
    Failed,
    TimedOut,
    CostLimit,
    TokenLimit,
    Cancelled,
    Skipped,
}

/// <summary>
/// Run lifecycle.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum RunStatus
{
    /// <summary>
    /// Queued is the default value of an unset RunStatus.
    /// </summary>
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled,
    NeedsRecovery,
}

/// <summary>
/// A run's scope state.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ScopeState
{
    Armed,
    DenyAll,
    Released,
}

/// <summary>
/// Evidence states for the shutdown witness.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ShutdownState
{
    /// <summary>
    /// None is the default value of an unset ShutdownState.
    /// </summary>
    None,
    Requested,
    Confirmed,
    Unconfirmed,
}
