/*
 * Chooses the spending stop for a run. With model pricing the cap is budget times safety factor,
 * so 10 × 0.9 gives 9. Without pricing, only the token fallback applies, and it fires once tokens
 * reach the limit.
 */
using System.Globalization;

namespace Ixrovik.Benchmark.Services
{
    internal static class BenchmarkBudgetPolicy
    {
        public static decimal? CostLimit(bool hasPricing, decimal budget, decimal safetyFactor)
            => hasPricing ? (decimal?)(budget * safetyFactor) : null;

        public static string TokenLimitReason(bool hasPricing, long tokens, long limit)
            => !hasPricing && tokens >= limit
                ? string.Format(CultureInfo.InvariantCulture,
                    "Stopped automatically: fallback token limit reached ({0:N0} / {1:N0}); model pricing is unavailable.",
                    tokens, limit)
                : null;
    }
}
