/*
 * Maps a request status and an agent status, compared case-insensitively, to a task outcome.
 * Cancellation beats error, so ("Error", "Closed") gives Cancelled, and two nulls give Completed.
 */
using Ixrovik.Benchmark.Models;

namespace Ixrovik.Benchmark.Services
{
    internal static class BenchmarkRequestOutcome
    {
        public static TaskStatus Classify(string requestStatus, string agentStatus)
        {
            if (Is(requestStatus, "cancelled") || Is(requestStatus, "Closed") || Is(agentStatus, "Closed")) return TaskStatus.Cancelled;
            if (Is(requestStatus, "Error") || Is(agentStatus, "Error")) return TaskStatus.Failed;
            return TaskStatus.Completed;
        }

        private static bool Is(string value, string expected) => string.Equals(value, expected, System.StringComparison.OrdinalIgnoreCase);
    }
}
