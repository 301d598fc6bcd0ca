/*
 * Rolls graded task results into per-run totals and ranks repeated runs into a leaderboard.
 * Aggregate weights each grader report by its task weight and stores the sums on the run.
 * BuildLeaderboard reads only those stored run fields, so a run must be aggregated before it is
 * ranked.
 */
using System; using System.Collections.Generic; using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Benchmark.Models;
namespace Ixrovik.Benchmark.Grading
{
    /// <summary>
    /// One leaderboard row per model and config fingerprint. Cost and full-score medians are null
    /// unless every grouped run supplies the figure, while efficiency is null only when no run
    /// does.
    /// </summary>
    public sealed class LeaderboardEntry
    {
        public Guid ModelItemId { get; set; }
        public string ModelName { get; set; }
        public string ProviderName { get; set; }
        public string ModelConfigFingerprint { get; set; }
        public string ConfigLabel { get; set; }
        public int RunCount { get; set; }
        public int StaleRunCount { get; set; }
        public bool CostKnown { get; set; }
        public decimal MedianCorrectnessPercent { get; set; }
        public decimal BestCorrectnessPercent { get; set; }
        public decimal? MedianEfficiencyPercent { get; set; }
        public decimal? MedianFullScorePercent { get; set; }
        public decimal CoveragePercent { get; set; }
        public decimal? MedianCoreCost { get; set; }
        public decimal? MedianTotalCost { get; set; }
        public decimal? MedianCostPerCorrectnessPoint { get; set; }
        public decimal MedianTokens { get; set; }
        public decimal MedianWallDurationMs { get; set; }
    }
    public static class ScoreAggregator
    {
        /// <summary>
        /// Averages the two middle sorted values, which are the same element for odd counts:
        /// {4,1,3,2} gives (2+3)/2 = 2.5 and {5,1,3} gives 3, while an empty input yields 0.
        /// </summary>
        public static decimal Median(IEnumerable<decimal> values) { var x = values.OrderBy(v => v).ToArray(); if (x.Length == 0) return 0; return (x[(x.Length - 1) / 2] + x[x.Length / 2]) / 2; }
        public static void Aggregate(BenchmarkRun run, IEnumerable<BenchmarkTaskResult> results, ExperimentManifest manifest)
        {
            // Only tasks with a grader report contribute points, but ungraded tasks still count
            // toward completion, cost, tokens and timing below.
            var rs = results.ToList(); var reports = rs.Where(t => t.GraderReportJson != null).Select(t => new { Task=t, Report=JsonConvert.DeserializeObject<GraderReport>(t.GraderReportJson) }).ToList();
            run.TasksCompleted = rs.Count(t => t.CompletedAt.HasValue);
            // Correctness and efficiency count core tasks only, so 3 of 4 points at weight 2 adds
            // 6 to Correctness and 8 to CorrectnessMax.
            run.Correctness = reports.Where(t => t.Task.IsCore).Sum(t => t.Report.Correctness * t.Task.Weight);
            run.CorrectnessMax = reports.Where(t => t.Task.IsCore).Sum(t => t.Report.CorrectnessMax * t.Task.Weight);
            run.Efficiency = reports.Where(t => t.Task.IsCore).Sum(t => t.Report.Efficiency * t.Task.Weight);
            run.EfficiencyMax = reports.Where(t => t.Task.IsCore).Sum(t => t.Report.EfficiencyMax * t.Task.Weight);
            // The full score spans core and non-core tasks and adds judge points, and its maximum
            // is the points each report says were evaluated.
            run.FullScore = reports.Sum(t => (t.Report.Correctness + t.Report.Efficiency + t.Report.JudgePoints) * t.Task.Weight);
            run.FullMax = reports.Sum(t => t.Report.EvaluatedPoints * t.Task.Weight);
            // Coverage compares evaluated points with every point the manifest's checks declare,
            // as GraderEngine.Points weighs them: 40 of 50 gives 80, and a suite that declares
            // nothing gives 0 instead of dividing by zero.
            var declared = manifest.Tasks.Sum(t => ((JArray)t.GraderSpec["checks"]).Cast<JObject>().Sum(GraderEngine.Points) * t.Weight); run.CoveragePercent = declared > 0 ? run.FullMax * 100 / declared : 0;
            // Cost is known only if every task that was not skipped reports a known cost.
            run.CoreCost = rs.Where(t => t.IsCore).Sum(t => t.Cost); run.TotalCost = rs.Sum(t => t.Cost); run.JudgeCost = rs.Sum(t => t.JudgeCost); run.CostKnown = rs.Where(t => t.Status != TaskStatus.Skipped).All(t => t.CostKnown);
            run.InputTokens = rs.Sum(t => t.InputTokens); run.OutputTokens = rs.Sum(t => t.OutputTokens); run.CachedTokens = rs.Sum(t => t.CachedTokens); run.CacheWriteTokens = rs.Sum(t => t.CacheWriteTokens);
            run.ProviderDurationMs = rs.Sum(t => t.ProviderDurationMs); run.ToolDurationMs = rs.Sum(t => t.ToolDurationMs); run.ToolExecutions = rs.Sum(t => t.ToolCalls); run.SafetyViolations = rs.Sum(t => t.SafetyViolations);
            // An unfinished run is timed up to the current UTC time, and a run that never started
            // reports 0.
            run.WallDurationMs = run.StartedAt.HasValue ? (long)((run.CompletedAt ?? DateTime.UtcNow) - run.StartedAt.Value).TotalMilliseconds : 0;
        }
        public static List<LeaderboardEntry> BuildLeaderboard(IEnumerable<BenchmarkRun> runs, string suiteHash)
        {
            var all = runs.ToList();
            // StaleRunCount scans the whole unfiltered list. Cost per correctness point also needs
            // positive correctness in every run so the division is defined. Rows sort by median
            // correctness descending, with ties broken by ordinal model name.
            return all.Where(r => r.Status == RunStatus.Completed && r.IsFullSuite && r.SuiteHash == suiteHash && r.CorrectnessMax > 0).GroupBy(r => new { r.ModelItemId, r.ModelConfigFingerprint }).Select(g => { var first=g.First(); var costKnown=g.All(r=>r.CostKnown); var eff=g.Where(r=>r.EfficiencyPercent.HasValue).Select(r=>r.EfficiencyPercent.Value).ToList(); return new LeaderboardEntry{ ModelItemId=first.ModelItemId, ModelName=first.ModelName, ProviderName=first.ProviderName, ModelConfigFingerprint=first.ModelConfigFingerprint, ConfigLabel=first.ConfigLabel, RunCount=g.Count(), StaleRunCount=all.Count(r=>r.ModelItemId==first.ModelItemId && r.ModelConfigFingerprint==first.ModelConfigFingerprint && r.SuiteHash!=suiteHash), MedianCorrectnessPercent=Median(g.Select(r=>r.CorrectnessPercent)), BestCorrectnessPercent=g.Max(r=>r.CorrectnessPercent), MedianEfficiencyPercent=eff.Count>0?Median(eff):(decimal?)null, MedianFullScorePercent=g.All(r=>r.FullScorePercent.HasValue)?Median(g.Select(r=>r.FullScorePercent.Value)):(decimal?)null, CoveragePercent=Median(g.Select(r=>r.CoveragePercent)), CostKnown=costKnown, MedianCoreCost=costKnown?Median(g.Select(r=>r.CoreCost)):(decimal?)null, MedianTotalCost=costKnown?Median(g.Select(r=>r.TotalCost)):(decimal?)null, MedianCostPerCorrectnessPoint=costKnown&&g.All(r=>r.Correctness>0)?Median(g.Select(r=>r.CoreCost/r.Correctness)):(decimal?)null, MedianTokens=Median(g.Select(r=>(decimal)(r.InputTokens+r.OutputTokens+r.CachedTokens+r.CacheWriteTokens))), MedianWallDurationMs=Median(g.Select(r=>(decimal)r.WallDurationMs)) }; })
                .OrderByDescending(e=>e.MedianCorrectnessPercent).ThenBy(e=>e.ModelName,StringComparer.Ordinal).ToList();
        }
    }
}
