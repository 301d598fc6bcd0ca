/*
 * Captures everything that defines an experiment and detects drift between a recorded manifest and
 * a current one. Hash serializes the whole object to JSON and fingerprints it, so any change to a
 * property or nested task changes the hash. Verify compares the two hashes. On a mismatch it walks
 * both JSON trees and names up to eight changed paths in the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Benchmark.Models;

public sealed class ExperimentManifest
{
    public string GraderEngineVersion { get; set; } = "1";
    public JObject Profile { get; set; }
    public string VisionToolModelOverride { get; set; } = "";
    public List<BenchmarkTaskDefinition> Tasks { get; set; } = new();
    public string ToolsFingerprint { get; set; }
    public string TemplatesFingerprint { get; set; }
    public string WorkflowFingerprint { get; set; }
    public JObject Judge { get; set; }
    public JObject RunnerSettings { get; set; }

    /// <summary>
    /// Object key order does not affect the hash because Fingerprint sorts keys, but array order,
    /// such as the order of Tasks, still counts.
    /// </summary>
    public string Hash() => Fingerprint.Hash(JObject.FromObject(this));

    public void Verify(ExperimentManifest current)
    {
        if (current is null)
            throw new InvalidOperationException("manifest-drift: missing manifest");
        // Example: if only Tasks[2].Prompt and Tasks[2].Seed differ, the message reads
        // "manifest-drift: Tasks[2].Prompt, Tasks[2].Seed".
        if (Hash() != current.Hash())
        {
            var before = JObject.FromObject(this);
            var after = JObject.FromObject(current);
            var changes = Differences(before, after, "").Take(8);
            throw new InvalidOperationException("manifest-drift: " + string.Join(", ", changes));
        }
    }

    /// <summary>
    /// Lazy and recursive: subtrees with equal hashes are pruned. Objects recurse over the union of
    /// property names, so a key present on one side reaches the null branch and is reported. Arrays
    /// of equal length recurse by index. Arrays of different lengths, or values of different kinds,
    /// are reported at the current path. A difference at the root yields an empty path.
    /// </summary>
    private static IEnumerable<string> Differences(JToken before, JToken after, string path)
    {
        if (before is null || after is null)
        {
            yield return path;
            yield break;
        }
        if (Fingerprint.Hash(before) == Fingerprint.Hash(after))
            yield break;
        if (before is JObject left && after is JObject right)
        {
            foreach (var name in left.Properties().Select(p => p.Name).Union(right.Properties().Select(p => p.Name)))
                foreach (var difference in Differences(left[name], right[name], path.Length == 0 ? name : path + "." + name))
                    yield return difference;
            yield break;
        }
        if (before is JArray beforeArray && after is JArray afterArray && beforeArray.Count == afterArray.Count)
        {
            for (var i = 0; i < beforeArray.Count; i++)
                foreach (var difference in Differences(beforeArray[i], afterArray[i], $"{path}[{i}]"))
                    yield return difference;
            yield break;
        }
        yield return path;
    }
}
