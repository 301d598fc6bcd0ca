/*
 * Loads benchmark tuning values from a content item, falls back to defaults, and clamps each
 * number to a range. SettingsItem finds the item through a configurable path, and Read turns it
 * into a settings object. Read throws when the item is absent, so the lookup result can be passed
 * straight in.
 */
using System;
using System.Globalization;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.Data;

namespace Ixrovik.Benchmark.Models;

public sealed class BenchmarkSettings
{
    /// <summary>
    /// The path comes from the configuration setting when one is present, otherwise from the
    /// built-in default. GetItem gives null when no item exists there, and Read then rejects it.
    /// </summary>
    public static Item SettingsItem(Database database) =>
        database.GetItem(Settings.GetSetting("Ixrovik.Benchmark.SettingsItemPath", BenchmarkIds.ContentPath + "/Settings"));

    public Guid? JudgeModelId { get; set; }
    public int JudgeSeed { get; set; } = 7;
    public int DefaultTaskTimeoutSeconds { get; set; } = 900;
    public decimal CostSafetyFactor { get; set; } = 1.5m;
    public int MaxTokensPerTask { get; set; } = 400000;
    public int MaxNudges { get; set; } = 1;
    /// <summary>
    /// This initializer applies only to objects built directly. Read yields false unless the field
    /// is exactly "1".
    /// </summary>
    public bool KeepAgentsAfterRun { get; set; } = true;
    public int KeepFailedTaskCopiesDays { get; set; }
    public int RunRetentionDays { get; set; }
    public bool DeepAudit { get; set; }

    public static BenchmarkSettings Read(Item item)
    {
        if (item is null)
            throw new InvalidOperationException("Benchmark settings item is missing.");
        // Clamps: the timeout is at least 30 (a field of 10 gives 30), the cost factor at least 1,
        // tokens at least 1, and nudges are held to 0 or 1 (3 becomes 1, -2 becomes 0). Day counts
        // are at least 0. The cost factor parses with the invariant culture.
        return new BenchmarkSettings
        {
            JudgeModelId = Guid.TryParse(item["Judge Model"], out var modelId) ? modelId : null,
            JudgeSeed = Int("Judge Seed", 7),
            DefaultTaskTimeoutSeconds = Math.Max(30, Int("Default Task Timeout Seconds", 900)),
            CostSafetyFactor = decimal.TryParse(item["Cost Safety Factor"], NumberStyles.Number, CultureInfo.InvariantCulture, out var factor)
                ? Math.Max(1m, factor) : 1.5m,
            MaxTokensPerTask = Math.Max(1, Int("Max Tokens Per Task", 400000)),
            MaxNudges = Math.Max(0, Math.Min(1, Int("Max Nudges", 1))),
            KeepAgentsAfterRun = item["Keep Agents After Run"] == "1",
            KeepFailedTaskCopiesDays = Math.Max(0, Int("Keep Failed Task Copies Days", 0)),
            RunRetentionDays = Math.Max(0, Int("Run Retention Days", 0)),
            DeepAudit = item["Deep Audit"] == "1"
        };

        // A blank, missing or non-numeric field yields the fallback. Parsing uses the current
        // culture, unlike the cost factor.
        int Int(string field, int fallback) => int.TryParse(item[field], out var value) ? value : fallback;
    }
}
