/*
 * Defines the asynchronous contract for a model judge that scores one check, returning a fraction
 * of the check's weight with a reason.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Benchmark.Grading;

/// <summary>
/// The judge's result: a <see cref="Fraction"/> of the check's weight plus an
/// explanation.
/// </summary>
public sealed class JudgeEvaluation
{
    public decimal Fraction { get; set; }
    public string Reason { get; set; }
}

/// <summary>
/// A model evaluation of a check over its inputs.
/// </summary>
public interface IJudgeEvaluator
{
    /// <summary>
    /// The check and its inputs arrive as raw JSON.
    /// </summary>
    Task<JudgeEvaluation> EvaluateAsync(JObject check, JArray inputs);
}
