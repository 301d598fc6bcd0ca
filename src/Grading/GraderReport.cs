/*
 * Carries the scored result of one run: one CheckResult per check, and totals split into
 * correctness, efficiency and judge points, each with its maximum, plus overall evaluated and
 * possible points. The cost, outcome, nudge and violation fields repeat the fields of the same
 * names on GradingInput.
 */
using System.Collections.Generic;

namespace Ixrovik.Benchmark.Grading;

/// <summary>
/// One check result.
/// </summary>
public sealed class CheckResult
{
    public string Key { get; set; }
    public string Description { get; set; }

    /// <summary>effect or doNot.</summary>
    public string Class { get; set; }

    public bool Passed { get; set; }
    public bool Critical { get; set; }
    /// <summary>
    /// A skipped check is still listed, with this flag set.
    /// </summary>
    public bool Skipped { get; set; }
    /// <summary>
    /// Awarded is the score earned, and Points is what the check could earn.
    /// </summary>
    public decimal Awarded { get; set; }
    public decimal Points { get; set; }
    public string Reason { get; set; }
}

/// <summary>
/// The final grade for one benchmark run.
/// </summary>
public sealed class GraderReport
{
    public decimal Correctness { get; set; }
    public decimal CorrectnessMax { get; set; }
    public decimal Efficiency { get; set; }
    public decimal EfficiencyMax { get; set; }
    public decimal JudgePoints { get; set; }
    public decimal JudgeMax { get; set; }
    public decimal EvaluatedPoints { get; set; }
    public decimal PossiblePoints { get; set; }

    /// <summary>
    /// Any critical check failed.
    /// </summary>
    public bool CriticalFailed { get; set; }

    public bool CostKnown { get; set; }

    public List<string> CostIssues { get; set; } = new();
    public string Outcome { get; set; }
    public int Nudges { get; set; }
    /// <summary>
    /// Unlike the other lists here, this one has no initializer, so it is null until it is
    /// assigned.
    /// </summary>
    public List<string> Violations { get; set; }

    public List<CheckResult> Checks { get; set; } = new();
}
