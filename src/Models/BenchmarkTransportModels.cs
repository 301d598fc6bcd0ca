/*
 * Plain data carriers with no behaviour: a leaderboard response pairs its entries with a suite
 * hash, and a progress message wraps a run snapshot and a task snapshot. Each class carries the
 * [PreserveNames] attribute.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Benchmark.Grading;

namespace Ixrovik.Benchmark.Models;

[PreserveNames]
public sealed class BenchmarkLeaderboardResponse
{
    public List<LeaderboardEntry> Entries { get; set; }
    public string SuiteHash { get; set; }
}

[PreserveNames]
public sealed class BenchmarkProgressMessage
{
    /// <summary>
    /// Nothing here requires both parts, so either may be null.
    /// </summary>
    public BenchmarkRunProgress Run { get; set; }
    public BenchmarkTaskProgress Task { get; set; }
}

[PreserveNames]
public sealed class BenchmarkRunProgress
{
    public Guid RunId { get; set; }
    public string ModelName { get; set; }
    public RunStatus Status { get; set; }
    public int TaskCount { get; set; }
    public int TasksCompleted { get; set; }
    public decimal CorrectnessPercent { get; set; }
    public bool CostKnown { get; set; }
    public decimal TotalCost { get; set; }
}

[PreserveNames]
public sealed class BenchmarkTaskProgress
{
    public Guid TaskResultId { get; set; }
    public string TaskKey { get; set; }
    public TaskStatus Status { get; set; }
    public ShutdownState ShutdownState { get; set; }
    public Guid? AgentId { get; set; }
}
