/*
 * Fixed Sitecore paths, database name, runner account and role, item ids and tool names shared
 * across the benchmark module.
 */
using System;

namespace Ixrovik.Benchmark
{
    public static class BenchmarkIds
    {
        /// <summary>
        /// Fixture locations; each area also has a separate "Runs" path.
        /// </summary>
        public const string TemplatesPath = "/sitecore/templates/Ixrovik Benchmark";
        public const string WorkflowPath = "/sitecore/system/Workflows/Ixrovik Benchmark Workflow";
        public const string ContentPath = "/sitecore/content/Ixrovik Benchmark";
        public const string MediaPath = "/sitecore/media library/Ixrovik Benchmark";
        public const string ProfilePath = "/sitecore/system/Ixrovik/System/System Agent Profiles/Ixrovik Benchmark";
        public const string ContentRunsPath = "/sitecore/content/Ixrovik Benchmark Runs";
        public const string MediaRunsPath = "/sitecore/media library/Ixrovik Benchmark Runs";
        public const string ProfileRunsPath = "/sitecore/system/Ixrovik/Settings/Agent Profiles/Ixrovik Benchmark Runs";
        /// <summary>
        /// The name of the database that owns benchmark content.
        /// </summary>
        public const string OwningDatabaseName = "master";
        /// <summary>
        /// Default runner account, used when the Ixrovik.Benchmark.RunnerUserName setting
        /// is absent.
        /// </summary>
        public const string RunnerUser = @"sitecore\ixrovik-benchmark";
        public const string RunnerRole = @"sitecore\Ixrovik Benchmark";

        /// <summary>
        /// Guid cannot be a C# const, so ids are static readonly fields.
        /// </summary>
        public static readonly Guid Workflow = new Guid("b322e01f-fd17-40f9-9261-a0ba9d3d7b8b");
        public static readonly Guid Draft = new Guid("fe622c63-4632-4faa-bedf-302a3f0f5d66");
        public static readonly Guid AwaitingApproval = new Guid("596add04-3a7a-44f6-a9fa-fc663b3c1990");
        public static readonly Guid Approved = new Guid("3b7100cc-6597-4b55-b488-356ab1a6a4b9");
        public static readonly Guid Submit = new Guid("e5151637-e1a7-4558-a35f-e6562634ae3d");
        public static readonly Guid Approve = new Guid("5700c860-3f4a-4108-bc21-c6c644d04d4c");
        public static readonly Guid Reject = new Guid("deb0ab9d-7157-47d6-a6ab-cc32162b7c8c");
        public static readonly Guid ContentRuns = new Guid("c2ba1319-a513-4ff2-a2ca-9d9b23a32c1b");
        public static readonly Guid MediaRuns = new Guid("9f3f0836-9733-4a78-b74a-055bfaf802f4");
        public static readonly Guid Profile = new Guid("7175f13d-f87b-4d51-9430-4ca13d96eb85");
        public static readonly Guid Settings = new Guid("1fadecc3-5bf2-4374-90f5-2a87d18947fc");
        /// <summary>
        /// Holds the three workflow state ids in the order Draft, AwaitingApproval, Approved.
        /// </summary>
        public static readonly Guid[] States = { Draft, AwaitingApproval, Approved };

        /// <summary>
        /// Holds 22 tool names as plain strings, which are matched exactly as spelled.
        /// </summary>
        public static readonly string[] AllowedTools =
        {
            "add-version", "copy-item", "create-item", "delete-item", "edit-fields",
            "execute-workflow-command", "get-children", "get-descendants", "get-edit-history",
            "get-insertoptions", "get-item-outgoing-links", "get-item-referrers", "get-items",
            "get-languages-and-versions", "get-workflow-state", "move-items", "rename-item", "get-image-description",
            "crop-image", "attach-media-item", "todo-write", "update-agent-info"
        };
    }
}
