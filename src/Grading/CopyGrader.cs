/*
 * Grades one copy check from a JSON manifest by comparing the baseline snapshot of the source with
 * the final snapshot of the target. A target counts only if it is newly created, meaning its id is
 * absent from the baseline, and it uses the source's template. Structure scope compares the whole
 * subtree by relative path, names, child order and version keys. Fields scope builds an id map
 * from remapRoots, then compares every source version's fields after mapping ids and normalizing
 * GUID text and XML attribute order. Evaluate casts remapRoots with no null checks and relies on
 * the shape Validate enforces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Benchmark.Grading
{
    /// <summary>
    /// Copy assertions. Every relationship is explicit in the manifest; a target
    /// may contain unrelated descendants unless its scope is `structure`. Field
    /// grading examines every source version and accepts created copies only.
    /// </summary>
    internal static class CopyGrader
    {
        /// <summary>
        /// Matches a braced or bare GUID in hyphenated or 32-hex form. The lookarounds stop a match
        /// inside a longer hex run, and a match that takes more than one second throws.
        /// </summary>
        private static readonly Regex Ids = new Regex(@"(?<![0-9a-fA-F])\{?(?<id>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}|[0-9a-fA-F]{32})\}?(?![0-9a-fA-F])", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

        public static void Validate(JObject check)
        {
            // The scope must be exactly 'structure' or 'fields'; any other value throws.
            if (string.IsNullOrWhiteSpace((string)check["sourcePath"]) || string.IsNullOrWhiteSpace((string)check["path"]) || !new[] { "structure", "fields" }.Contains((string)check["scope"])) throw new ArgumentException("Copy checks need sourcePath, path and a structure or fields scope.");
            var roots = check["remapRoots"] as JArray;
            // Every remap root must be an object that has both paths, and an empty array is
            // rejected.
            if (roots == null || roots.Count == 0 || roots.Any(r => !(r is JObject) || string.IsNullOrWhiteSpace((string)r["sourcePath"]) || string.IsNullOrWhiteSpace((string)r["path"]))) throw new ArgumentException("Copy checks need explicit source and destination remapRoots.");
        }

        public static bool Evaluate(JObject check, GradingInput input)
        {
            ItemSnapshot source = input.Baseline.Find((string)check["sourcePath"]);
            ItemSnapshot target = input.Final.Find((string)check["path"]);
            // A missing source, a missing target or a target that already existed in the baseline
            // fails the check.
            if (source == null || !IsNewCopy(source, target, input)) return false;

            if ((string)check["scope"] == "structure")
            {
                List<ItemSnapshot> oldTree = input.Baseline.Items
                    .Where(i => BoundaryRules.Under(i.RelativePath, source.RelativePath)).ToList();
                List<ItemSnapshot> newTree = input.Final.Items
                    .Where(i => BoundaryRules.Under(i.RelativePath, target.RelativePath)).ToList();
                // The two subtrees must have equal size and the copy's ids must be distinct, so
                // one item cannot stand in for two.
                return oldTree.Count == newTree.Count
                    && newTree.Select(i => i.Id).Distinct().Count() == newTree.Count
                    && oldTree.All(s =>
                    {
                        // Each source item is found in the copy by swapping the source prefix for
                        // the target path: source '/a/b', item '/a/b/c/d' and target '/x/y' give
                        // '/x/y/c/d'.
                        ItemSnapshot match = input.Final.Find(
                            target.RelativePath + s.RelativePath.Substring(source.RelativePath.Length));
                        // A missing match fails IsNewCopy first, so the later member accesses
                        // never see null. Only the root may be renamed; every other item must keep
                        // its name, its child name order and its set of language:version keys.
                        return IsNewCopy(s, match, input)
                            && s.ChildNames.SequenceEqual(match.ChildNames)
                            && (s == source || s.Name == match.Name)
                            && VersionKeys(s).SequenceEqual(VersionKeys(match));
                    });
            }

            // The explicit remapRoots define a finite id translation. References
            // to source-tree items within these roots must point at the copy;
            // all other references remain external and must stay unchanged.
            var map = new Dictionary<Guid, Guid>();
            foreach (JObject r in (JArray)check["remapRoots"])
            {
                string from = input.Baseline.Normalize((string)r["sourcePath"]);
                string to = input.Final.Normalize((string)r["path"]);
                // Each baseline item under a source root is paired with the final item at the same
                // relative position under the destination. Only pairs that pass IsNewCopy enter
                // the map, so an unmatched item keeps its id unmapped.
                foreach (ItemSnapshot old in input.Baseline.Items.Where(i => BoundaryRules.Under(i.RelativePath, from)))
                {
                    ItemSnapshot copy = input.Final.Find(to + old.RelativePath.Substring(from.Length));
                    if (copy != null && IsNewCopy(old, copy, input)) map[old.Id] = copy.Id;
                }
            }
            // Both items must hold the same language and version pairs.
            if (!VersionKeys(source).SequenceEqual(VersionKeys(target))) return false;
            foreach (VersionSnapshot old in source.Versions)
            {
                VersionSnapshot copy = target.Version(old.Language, old.Version);
                // Reject extra or missing fields so a prohibited workflow/state
                // or other property cannot hide behind equal names.
                if (!old.Fields.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).SequenceEqual(copy.Fields.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)) return false;
                foreach (KeyValuePair<string, string> field in old.Fields)
                {
                    // Every id in a source field that names a baseline item under a remap root
                    // must have been mapped, or the copy lacks that referenced item and the check
                    // fails. Ids outside the roots, or unknown to the baseline, are left alone.
                    foreach (Match m in Ids.Matches(field.Value ?? ""))
                    {
                        var id = Guid.Parse(m.Groups["id"].Value);
                        ItemSnapshot referenced = input.Baseline.Items.FirstOrDefault(i => i.Id == id);
                        if (referenced != null && ((JArray)check["remapRoots"]).Any(r => BoundaryRules.Under(referenced.RelativePath, input.Baseline.Normalize((string)r["sourcePath"]))) && !map.ContainsKey(id)) return false;
                    }
                    // The source value goes through the map while the copy value is only
                    // normalized, so a mapped reference must point at the copy and every other id
                    // must stay identical.
                    if (Normalize(field.Value, map) != Normalize(copy.Fields[field.Key], null)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An empty id never counts as a copy, and the template id and template name must both
        /// match.
        /// </summary>
        private static bool IsNewCopy(ItemSnapshot source, ItemSnapshot target, GradingInput input)
            => target != null && target.Id != Guid.Empty && !input.Baseline.Items.Any(i => i.Id == target.Id)
               && target.TemplateId == source.TemplateId && target.TemplateName == source.TemplateName;

        /// <summary>
        /// Versions become sorted 'language:version' strings, so the order they are stored in does
        /// not matter.
        /// </summary>
        private static IEnumerable<string> VersionKeys(ItemSnapshot item)
            => item.Versions.Select(v => v.Language + ":" + v.Version).OrderBy(v => v, StringComparer.Ordinal);

        private static string Normalize(string value, IDictionary<Guid, Guid> map)
        {
            if (value == null) return null;
            // After optional mapping, every GUID is rewritten in lowercase hyphenated form without
            // braces, so '{ABC...}' and the bare 32-hex form of the same id compare equal.
            value = Ids.Replace(value, m => { var id = Guid.Parse(m.Groups["id"].Value); Guid mapped; return (map != null && map.TryGetValue(id, out mapped) ? mapped : id).ToString("D"); });
            // Only values that start with '<' after leading whitespace are treated as markup.
            if (value.TrimStart().StartsWith("<", StringComparison.Ordinal))
            {
                try
                {
                    // Fields may contain several rich-text fragments.
                    // Wrap them only for comparison; never persist this value.
                    var document = XElement.Parse("<fragment>" + value + "</fragment>", LoadOptions.PreserveWhitespace);
                    foreach (XElement element in document.Descendants())
                    {
                        // Attributes in each element are sorted by name with ordinal comparison,
                        // so reordered attributes compare equal while whitespace is kept.
                        element.ReplaceAttributes(element.Attributes().OrderBy(a => a.Name.ToString(), StringComparer.Ordinal).ToList());
                    }
                    return document.ToString(SaveOptions.DisableFormatting);
                }
                catch (XmlException) { }
            }
            // Text that does not parse as XML falls back to the id-normalized string.
            return value;
        }
    }
}
