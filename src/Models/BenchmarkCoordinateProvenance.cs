/*
 * Holds the two string values that record where a benchmark coordinate came from.
 */
namespace Ixrovik.Benchmark.Models;

/// <summary>
/// Where a benchmark coordinate came from.
/// </summary>
public static class BenchmarkCoordinateProvenance
{
    public const string Recorded = "recorded";
    public const string OperatorDeclared = "operator-declared-legacy";
}
