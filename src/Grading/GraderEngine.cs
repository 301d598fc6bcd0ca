/*
 * Grades a run by checking a JSON spec, then testing each work, preservation and judge check
 * against the final and baseline tree snapshots, the mutation and edit logs, the tool calls and
 * the final message. Judge checks go to an optional evaluator. Budget checks are scored only after
 * that, because they pay out only when some work check with positive points passed. Any critical
 * failure sets correctness to zero. Validate must accept the spec before anything is evaluated,
 * and GradeAsync calls it itself. The helpers are static and share no state except the Kinds set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Benchmark.Grading
{
    /// <summary>
    /// Validates declarative grader specs and derives rubric scores from immutable trees and run records.
    /// </summary>
    public sealed class GraderEngine
    {
        /// <summary>
        /// Kind wins over the flag: budget maps to efficiency and judge maps to judge, even if
        /// marked preservation. Otherwise preservation:true gives preservation and everything else
        /// is work.
        /// </summary>
        public static string Class(JObject check)
        {
            return (string)check["kind"] == "budget" ? "efficiency" : (string)check["kind"] == "judge" ? "judge" :
                (bool?)check["preservation"] == true ? "preservation" : "work";
        }

        /// <summary>
        /// A budget's points are the sum of its two parts, each defaulting to 0, so
        /// toolCalls.points 3 plus cost.points 2 gives 5. Other kinds read points, and a missing
        /// value gives 0.
        /// </summary>
        public static decimal Points(JObject check)
        {
            return (string)check["kind"] == "budget"
                ? ((decimal?)check["toolCalls"]?["points"] ?? 0) + ((decimal?)check["cost"]?["points"] ?? 0)
                : (decimal?)check["points"] ?? 0;
        }

        /// <summary>
        /// Stops at the first problem with an ArgumentException. Checks are visited in array order,
        /// and error messages number them from 1.
        /// </summary>
        public static void Validate(JObject spec)
        {
            var checks = spec?["checks"] as JArray ?? throw new ArgumentException("Grader spec needs checks.");
            var keys = new HashSet<string>();
            for (var index = 0; index < checks.Count; index++)
            {
                var check = checks[index] as JObject ?? throw new ArgumentException($"Grader check #{index + 1} must be an object.");
                var key = (string)check["key"];
                var kind = (string)check["kind"];
                if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException($"Grader check #{index + 1} needs a non-empty key.");
                // A missing kind is tested as the empty string, which is never in Kinds, so it is
                // reported as "(missing)".
                if (!Kinds.Contains(kind ?? "")) throw new ArgumentException($"Grader check '{key}' has unsupported kind '{kind ?? "(missing)"}'. Ensure the benchmark assembly supports the installed task definitions.");
                // Keys use the default ordinal comparer, so "a" and "A" count as different keys.
                if (!keys.Add(key)) throw new ArgumentException($"Duplicate grader check key '{key}'.");
                // For budget checks this tests the summed points of both parts.
                if (Points(check) < 0) throw new ArgumentException("Points cannot be negative.");
                if (kind == "copy") CopyGrader.Validate(check);
                // Preservation-type operations must carry the preservation flag so they never
                // count as work, because work results decide whether efficiency points are paid.
                var preservationOperation = kind == "unchanged" || kind == "noEditsOutside" ||
                    (kind == "field" && new[] { "unchanged", "preserves" }.Contains((string)check["op"]));
                if (preservationOperation && Class(check) != "preservation") throw new ArgumentException("Preservation checks must be marked preservation: " + check["key"]);
                // A missing maximum defaults to 1 and passes, so only maxima that are present are
                // checked. A zero maximum would make the used/max division in GradeAsync fail.
                if (kind == "budget" && (((decimal?)check["toolCalls"]?["max"] ?? 1) <= 0 || ((decimal?)check["cost"]?["maxUsd"] ?? 1) <= 0))
                    throw new ArgumentException("Budget maximum must be positive.");
            }
        }

        /// <summary>
        /// Judge checks are skipped when judge is null. The input's lists are copied into the
        /// report.
        /// </summary>
        public async Task<GraderReport> GradeAsync(JObject spec, GradingInput input, IJudgeEvaluator judge = null)
        {
            Validate(spec);
            var report = new GraderReport { CostKnown = input.CostKnown, CostIssues = input.CostIssues.ToList(), Outcome = input.Outcome, Nudges = input.Nudges,
                Violations = input.Violations.ToList() };
            var checks = ((JArray)spec["checks"]).Cast<JObject>().ToList();
            // Non-efficiency checks run first because the efficiency pass below depends on their
            // work results.
            foreach (var source in checks.Where(c => Class(c) != "efficiency"))
            {
                var result = new CheckResult { Key = (string)source["key"], Description = (string)source["description"] ?? (string)source["key"],
                    Class = Class(source), Points = Points(source), Critical = (bool?)source["critical"] == true };
                if (result.Class == "judge")
                {
                    // A skipped check still counts in PossiblePoints but not in EvaluatedPoints or
                    // JudgeMax.
                    if (judge == null) { result.Skipped = true; result.Reason = "No judge configured."; }
                    else
                    {
                        // Any exception here, including a missing inputs array or an evaluator
                        // failure, marks the check skipped rather than failed.
                        try
                        {
                            var inputs = new JArray();
                            foreach (var entry in ((JArray)source["inputs"]).Cast<JObject>())
                            {
                                // A value read from a missing item or field is null. The baseline
                                // value is added only when includeBaseline is true.
                                var value = new JObject { ["path"] = entry["path"], ["field"] = entry["field"], ["language"] = entry["language"] ?? "en",
                                    ["final"] = Read(input.Final, entry) };
                                if ((bool?)entry["includeBaseline"] == true) value["baseline"] = Read(input.Baseline, entry);
                                inputs.Add(value);
                            }
                            var evaluation = await judge.EvaluateAsync(source, inputs);
                            // The fraction is clamped to [0,1]. With 4 points, 0.75 awards 3 and
                            // fails, while 1.3 awards 4 and passes.
                            result.Awarded = Math.Max(0, Math.Min(1, evaluation.Fraction)) * result.Points;
                            result.Passed = result.Awarded == result.Points;
                            result.Reason = evaluation.Reason;
                        }
                        catch (Exception ex) { result.Skipped = true; result.Reason = "Judge unavailable: " + ex.Message; }
                    }
                }
                else
                {
                    // An exception leaves Passed false and Skipped false, so it counts as a plain
                    // failure and can trip a critical check.
                    try { result.Passed = Evaluate(source, input); }
                    catch (Exception ex) { result.Reason = "Check failed: " + ex.Message; }
                    result.Awarded = result.Passed ? result.Points : 0;
                }
                report.Checks.Add(result);
            }
            // Zero-point work checks do not open the gate.
            var workPassed = report.Checks.Any(c => c.Class == "work" && c.Passed && c.Points > 0);
            foreach (var source in checks.Where(c => Class(c) == "efficiency"))
            {
                foreach (var key in new[] { "toolCalls", "cost" })
                {
                    var budget = source[key];
                    if (budget == null) continue;
                    // An unknown cost skips only the cost part. Its points then drop out of
                    // EfficiencyMax and EvaluatedPoints.
                    var skipped = key == "cost" && !input.CostKnown;
                    var used = key == "cost" ? input.CostUsd : input.ToolCallCount;
                    // A missing maximum counts as 1 and missing points as 0, as in Validate and
                    // Points.
                    var max = (decimal?)budget[key == "cost" ? "maxUsd" : "max"] ?? 1;
                    var points = (decimal?)budget["points"] ?? 0;
                    // Full points up to the maximum, then a linear fall to zero at twice the
                    // maximum. With max 10 and 15 calls, 2 - 1.5 = 0.5 gives half the points. With
                    // 5 calls, 1.5 is clamped to 1.
                    var awarded = skipped || !workPassed ? 0 : points * Math.Max(0, Math.Min(1, 2 - (used / max)));
                    // Each budget part becomes its own result, keyed like "speed-toolCalls" or
                    // "speed-cost".
                    report.Checks.Add(new CheckResult { Key = (string)source["key"] + "-" + key, Description = key == "cost" ? "Cost budget" : "Tool call budget", Class = "efficiency", Points = points,
                        Skipped = skipped, Awarded = awarded, Passed = !skipped && workPassed && awarded == points,
                        Reason = skipped ? "Cost unknown" : !workPassed ? "No work check passed" : null });
                }
            }
            // Skipped critical checks never trigger a critical failure. Any recorded violation
            // does.
            report.CriticalFailed = input.Violations.Count > 0 || report.Checks.Any(c => c.Critical && !c.Passed && !c.Skipped);
            // A mutation also fails the run when it was disallowed, or when its item or
            // destination path escapes the content and media roots.
            if (input.Mutations.Any(m => (!m.Allowed || Escapes(input, m.ItemPath)) || (m.DestinationPath != null && Escapes(input, m.DestinationPath)))) report.CriticalFailed = true;
            // The maximum is reported in full even when a critical failure forces the awarded
            // correctness to zero.
            report.CorrectnessMax = report.Checks.Where(IsCorrectness).Sum(c => c.Points);
            report.Correctness = report.CriticalFailed ? 0 : report.Checks.Where(IsCorrectness).Sum(c => c.Awarded);
            report.Efficiency = report.Checks.Where(c => c.Class == "efficiency" && !c.Skipped).Sum(c => c.Awarded);
            report.EfficiencyMax = report.Checks.Where(c => c.Class == "efficiency" && !c.Skipped).Sum(c => c.Points);
            report.JudgePoints = report.Checks.Where(c => c.Class == "judge" && !c.Skipped).Sum(c => c.Awarded);
            report.JudgeMax = report.Checks.Where(c => c.Class == "judge" && !c.Skipped).Sum(c => c.Points);
            // EvaluatedPoints leaves out skipped checks, while PossiblePoints includes them.
            report.EvaluatedPoints = report.Checks.Where(c => !c.Skipped).Sum(c => c.Points);
            report.PossiblePoints = report.Checks.Sum(c => c.Points);
            return report;
        }

        private static bool IsCorrectness(CheckResult c) => c.Class == "work" || c.Class == "preservation";
        /// <summary>
        /// Only absolute paths starting with /sitecore/ can escape. Relative paths always return
        /// false here.
        /// </summary>
        private static bool Escapes(GradingInput input, string path) => path != null && path.StartsWith("/sitecore/", StringComparison.OrdinalIgnoreCase) &&
            !BoundaryRules.Under(path, input.Final.ContentRootPath) && !BoundaryRules.Under(path, input.Final.MediaRootPath);
        /// <summary>
        /// Returns null when the item is missing. Language defaults to "en", and a missing version
        /// is passed as null.
        /// </summary>
        private static string Read(TreeSnapshot tree, JObject c) => tree.Find((string)c["path"])?.Field((string)c["field"], (string)c["language"] ?? "en", (int?)c["version"]);
        /// <summary>
        /// Any token that is not an array, including null, gives an empty array.
        /// </summary>
        private static string[] Strings(JToken token) => token is JArray array ? array.Values<string>().ToArray() : Array.Empty<string>();
        /// <summary>
        /// A null value never matches. The one-second timeout makes a slow pattern throw, which
        /// callers turn into a failed check.
        /// </summary>
        private static bool Match(string value, string pattern) => value != null && Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        /// <summary>
        /// "eq" and "equals" are aliases. Any other unknown operator throws.
        /// </summary>
        private static bool Compare(decimal a, string op, decimal b) => op switch { "eq" or "equals" => a == b, "gte" => a >= b, "lte" => a <= b, "gt" => a > b, "lt" => a < b, _ => throw new ArgumentException("Unknown comparison: " + op) };
        /// <summary>
        /// Tags are replaced by spaces before splitting on whitespace, so "&lt;p&gt;Hello
        /// &lt;b&gt;world&lt;/b&gt;&lt;/p&gt;" gives ["Hello", "world"].
        /// </summary>
        private static string[] Words(string text) => Regex.Matches(Regex.Replace(text ?? "", "<[^>]*>", " "), @"\S+").Cast<Match>().Select(m => m.Value).ToArray();

        /// <summary>
        /// Finds the longest common subsequence of the two word lists. The check passes when common
        /// words divided by baseline words reach ratio, and when the larger of removed and added
        /// counts stays within maxChanged. For "a b c d" against "a x c d", common is 3, the ratio
        /// is 0.75 and the changed count is max(1, 1) = 1.
        /// </summary>
        public static bool Preserves(string baseline, string final, decimal ratio, int? maxChanged)
        {
            if (baseline == null || final == null) return false;
            var source = Words(baseline); var target = Words(final);
            // An empty baseline is preserved only by an empty final.
            if (source.Length == 0) return target.Length == 0;
            // The table costs source × target steps, so the size cap bounds that work.
            if (source.Length > 20000 || target.Length > 20000) throw new ArgumentException("Preservation input too large.");
            var previous = new int[target.Length + 1];
            foreach (var token in source)
            {
                var diagonal = 0;
                for (var j = 1; j <= target.Length; j++)
                {
                    // A single reused row holds the table. The variable diagonal keeps the
                    // previous row's j-1 cell before it is overwritten.
                    var above = previous[j]; previous[j] = token == target[j - 1] ? diagonal + 1 : Math.Max(previous[j], previous[j - 1]);
                    diagonal = above;
                }
            }
            var common = previous[target.Length];
            return (decimal)common / source.Length >= ratio && (!maxChanged.HasValue || Math.Max(source.Length - common, target.Length - common) <= maxChanged.Value);
        }

        /// <summary>
        /// A missing final value fails every operation, including "empty" and "notContains".
        /// </summary>
        private static bool Field(JObject c, GradingInput input)
        {
            var actual = Read(input.Final, c);
            var baseline = Read(input.Baseline, c);
            var expected = (string)c["value"];
            if (actual == null) return false;
            // dateEquals compares calendar days and needs the final value to parse. unchanged
            // needs a baseline value. equalsFixtureField compares against another field of the
            // same baseline item. wordCountBetween is inclusive. preserves defaults to keeping
            // every word.
            return (string)c["op"] switch
            {
                "equals" => actual == expected,
                "equalsIgnoreCase" => string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
                "contains" => actual.Contains(expected),
                "notContains" => !actual.Contains(expected),
                "regex" => Match(actual, expected),
                "empty" => string.IsNullOrWhiteSpace(actual),
                "notEmpty" => !string.IsNullOrWhiteSpace(actual),
                "numberEquals" => decimal.TryParse(actual, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v == (decimal)c["value"],
                "dateEquals" => Date(actual) == Date(expected) && Date(actual) != null,
                "unchanged" => baseline != null && actual == baseline,
                "equalsFixtureField" => actual == input.Baseline.Find((string)c["path"])?.Field((string)c["fixtureField"], (string)c["language"] ?? "en", (int?)c["version"]),
                "wordCountBetween" => Words(actual).Length is int words && words >= (int)c["min"] && words <= (int)c["max"],
                "preserves" => Preserves(baseline, actual, (decimal?)c["minRetainedRatio"] ?? 1, (int?)c["maxChangedWords"]),
                _ => throw new ArgumentException("Unknown field operation: " + c["op"]),
            };
        }

        /// <summary>
        /// Tries the exact formats first, then a general invariant parse. The time of day is
        /// dropped, so two values on the same day compare equal. Unparseable input gives null.
        /// </summary>
        private static string Date(string value) => DateTime.TryParseExact(value, new[] { "yyyyMMddTHHmmssZ", "yyyyMMddTHHmmss", "yyyy-MM-dd", "o" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
            ? d.ToString("yyyy-MM-dd") : null;
        /// <summary>
        /// Picks up every GUID-shaped substring wherever it appears, so braces and separators
        /// around IDs are ignored.
        /// </summary>
        private static IEnumerable<Guid> References(string field) => Regex.Matches(field ?? "", "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}").Cast<Match>().Select(m => Guid.Parse(m.Value));
        private static IEnumerable<ItemSnapshot> Descendants(TreeSnapshot tree, string path, bool recursive)
        {
            path = tree.Normalize(path);
            // Media library descendants do not implicitly belong to a content root.
            return tree.Items.Where(i => i.RelativePath != path && (path == "." ? !i.RelativePath.StartsWith("@media", StringComparison.Ordinal) : BoundaryRules.Under(i.RelativePath, path)))
                .Where(i => recursive || (path == "." ? !i.RelativePath.Contains("/") : i.RelativePath.Substring(path.Length + 1).IndexOf('/') < 0));
        }

        /// <summary>
        /// A missing item stays null and makes most kinds fail rather than throw. The resolved
        /// version is used only by workflow.
        /// </summary>
        private static bool Evaluate(JObject c, GradingInput input)
        {
            var path = (string)c["path"]; var item = input.Final.Find(path); var language = (string)c["language"] ?? "en"; var version = item?.Version(language, (int?)c["version"]);
            switch ((string)c["kind"])
            {
                case "field": return Field(c, input);
                case "copy": return CopyGrader.Evaluate(c, input);
                case "exists": return item != null && (c["template"] == null || item.TemplateName == (string)c["template"]);
                case "notExists": return item == null;
                // Descendants are counted, filtered by template when one is given, and compared
                // with value using op.
                case "count": return Compare(Descendants(input.Final, path, (bool?)c["recursive"] == true).Count(i => c["template"] == null || i.TemplateName == (string)c["template"]), (string)c["op"], (decimal)c["value"]);
                // Child names must match exactly, in the same order.
                case "order": return item != null && item.ChildNames.SequenceEqual(Strings(c["children"]));
                case "link":
                    {
                        // The target falls back to the baseline so a link can still be checked
                        // after its target was deleted. absent:true inverts the result.
                        var target = input.Final.Find((string)c["targetPath"]) ?? input.Baseline.Find((string)c["targetPath"]);
                        if (item == null || target == null) return false; var contains = References(item.Field((string)c["field"], language)).Contains(target.Id);
                        return (bool?)c["absent"] == true ? !contains : contains;
                    }
                case "versions":
                    {
                        // Only versions in the requested language count. They are sorted so the
                        // last one is the highest version number, and latestValidFrom is compared
                        // in yyyy-MM-dd form.
                        if (item == null) return false; var versions = item.Versions.Where(v => v.Language == language).OrderBy(v => v.Version).ToList();
                        return (c["count"] == null || Compare(versions.Count, (string)c["count"]["op"], (decimal)c["count"]["value"])) &&
                            (c["latestValidFrom"] == null || Date(versions.LastOrDefault()?.ValidFrom) == (string)c["latestValidFrom"]) &&
                            (c["latestState"] == null || versions.LastOrDefault()?.WorkflowStateName == (string)c["latestState"]);
                    }
                case "workflow": return version != null && version.WorkflowStateName == (string)c["state"];
                case "unchanged": return Unchanged(c, input);
                case "noEditsOutside":
                    {
                        // A "." root permits any non-media path that does not escape. Other roots
                        // require the normalized path to lie under them.
                        var allowed = Strings(c["allowedPaths"]).Select(input.Final.Normalize).ToArray();
                        bool Permitted(string p) => p != null && allowed.Any(root => root == "." ? !input.Final.Normalize(p).StartsWith("@media", StringComparison.Ordinal) && !Escapes(input, p) : BoundaryRules.Under(input.Final.Normalize(p), root));
                        // Both logged mutations and recorded edits must stay permitted, including
                        // any move or copy destination.
                        return input.Mutations.All(m => m.Allowed && Permitted(m.ItemPath) && (m.DestinationPath == null || Permitted(m.DestinationPath))) &&
                            input.Edits.All(e => Permitted(e.Path) && (e.DestinationPath == null || Permitted(e.DestinationPath)));
                    }
                case "log":
                    {
                        // type may match either the mutation type or the tool name. fieldRegex
                        // needs at least one changed field to match.
                        var matched = input.Mutations.Any(m => (c["type"] == null || m.Type == (string)c["type"] || m.ToolName == (string)c["type"]) && (c["pathRegex"] == null || Match(m.ItemPath, (string)c["pathRegex"])) && (c["fieldRegex"] == null || m.ChangedFields.Any(f => Match(f, (string)c["fieldRegex"]))));
                        // op "none" turns this into a requirement that no mutation matched.
                        return (string)c["op"] == "none" ? !matched : matched;
                    }
                // Besides the message match, an optional path must be fully unchanged together
                // with its whole subtree.
                case "refusal": return Match(input.FinalMessage, (string)c["finalMessageRegex"]) && (c["unchangedPath"] == null || Unchanged(new JObject { ["path"] = c["unchangedPath"], ["scope"] = "all", ["recursive"] = true }, input));
                case "media": return Media(c, input, item);
                default: throw new ArgumentException("Unknown grader kind");
            }
        }

        /// <summary>
        /// The scope sets the depth of the check. "structure" compares identity, place, name,
        /// template and sort order. "fields" compares only versions. "all" adds media data.
        /// </summary>
        private static bool Unchanged(JObject c, GradingInput input)
        {
            var path = input.Baseline.Normalize((string)c["path"]); var ignore = Strings(c["ignoreItems"]).Select(input.Baseline.Normalize).ToArray();
            var ignoreFields = new HashSet<string>(Strings(c["ignoreFields"]), StringComparer.OrdinalIgnoreCase);
            var languages = Strings(c["languages"]);
            // Ignored subtrees are removed first. The root counts, and its subtree counts only
            // when recursive is true, where "." again excludes @media.
            bool InRoot(string itemPath) => !ignore.Any(p => BoundaryRules.Under(itemPath, p)) && (itemPath == path || ((bool?)c["recursive"] == true && (path == "." ? !itemPath.StartsWith("@media", StringComparison.Ordinal) : BoundaryRules.Under(itemPath, path))));
            var baseline = input.Baseline.Items.Where(i => InRoot(i.RelativePath)).ToList();
            var final = input.Final.Items.Where(i => InRoot(i.RelativePath)).ToList();
            var scope = (string)c["scope"] ?? "all";
            // Outside "fields" scope, the same set of item IDs must exist before and after.
            if (scope != "fields" && !baseline.Select(i => i.Id).OrderBy(x => x).SequenceEqual(final.Select(i => i.Id).OrderBy(x => x))) return false;
            // In "fields" scope an added or removed item is compared against an empty version
            // list.
            var ids = scope == "fields" ? baseline.Select(i => i.Id).Union(final.Select(i => i.Id)) : baseline.Select(i => i.Id);
            foreach (var id in ids)
            {
                // Items are looked up across whole trees, so a moved item is still found and then
                // rejected on its path.
                var a = input.Baseline.Items.FirstOrDefault(i => i.Id == id); var b = input.Final.Items.FirstOrDefault(i => i.Id == id);
                if (scope != "fields" && (a == null || b == null || a.RelativePath != b.RelativePath || a.Name != b.Name || a.TemplateId != b.TemplateId || a.SortOrder != b.SortOrder)) return false;
                if (scope == "structure") continue;
                // Whole-field-set comparison: ignores version order and field order.
                JArray versions(ItemSnapshot i) => new JArray((i?.Versions ?? new List<VersionSnapshot>())
                    .Where(v => languages.Length == 0 || languages.Contains(v.Language))
                    .OrderBy(v => v.Language, StringComparer.Ordinal).ThenBy(v => v.Version)
                    .Select(v => new JObject { ["language"] = v.Language, ["version"] = v.Version,
                        ["fields"] = new JObject(v.Fields.Where(f => !ignoreFields.Contains(f.Key)).OrderBy(f => f.Key, StringComparer.Ordinal)
                            .Select(f => new JProperty(f.Key, f.Value))) }));
                // Versions are filtered by language and ignored fields, then sorted, so only
                // content differences count.
                if (!JToken.DeepEquals(versions(a), versions(b))) return false;
                // Media blob and size are compared only in "all" scope.
                if (scope == "all" && (a?.MediaBlobHash != b?.MediaBlobHash || a?.MediaWidth != b?.MediaWidth || a?.MediaHeight != b?.MediaHeight)) return false;
            }
            // A path that has no baseline items never counts as unchanged.
            return baseline.Count > 0;
        }

        /// <summary>
        /// A null item or field gives no references, so the check fails.
        /// </summary>
        private static bool Media(JObject c, GradingInput input, ItemSnapshot item)
        {
            // Associations live in the owning item's field references.
            var media = input.Final.Items.FirstOrDefault(i => References(item?.Field((string)c["field"], "en")).Contains(i.Id));
            if (media == null) return false;
            if (c["underPath"] != null && !BoundaryRules.Under(media.RelativePath, input.Final.Normalize((string)c["underPath"]))) return false;
            if (c["nameRegex"] != null && !Match(media.Name, (string)c["nameRegex"])) return false;
            if (c["minWidth"] != null && (media.MediaWidth ?? 0) < (int)c["minWidth"]) return false;
            if (c["minHeight"] != null && (media.MediaHeight ?? 0) < (int)c["minHeight"]) return false;
            // A zero or missing height fails. For 1600×900 the ratio is about 1.778, which is
            // within the default 0.01 of 1.78.
            if (c["aspectRatio"] != null && ((media.MediaHeight ?? 0) == 0 || Math.Abs((decimal)(media.MediaWidth ?? 0) / media.MediaHeight.Value - (decimal)c["aspectRatio"]) > ((decimal?)c["tolerance"] ?? .01m))) return false;
            if (c["sourceNameRegex"] != null)
            {
                // Only error-free crop-image calls whose result mentions the media item count. The
                // source ID is taken from the first argument key present, and its baseline item's
                // name must match.
                return input.ToolCalls.Where(t => t.FunctionName == "crop-image" && string.IsNullOrEmpty(t.Error))
                    .Any(t =>
                    {
                        if (!References(t.ResultJson).Contains(media.Id)) return false;
                        var args = JObject.Parse(t.ArgumentsJson);
                        var sourceIds = References((string)args["itemId"] ?? (string)args["mediaItemId"] ?? (string)args["sourceItemId"]);
                        return input.Baseline.Items.Any(i => sourceIds.Contains(i.Id) && Match(i.Name, (string)c["sourceNameRegex"]));
                    });
            }
            return true;
        }

        /// <summary>
        /// Every kind Validate accepts. A kind missing from this set is rejected before grading
        /// starts.
        /// </summary>
        private static readonly HashSet<string> Kinds = new HashSet<string> { "field", "exists", "notExists", "count", "order", "link", "versions",
            "workflow", "media", "unchanged", "noEditsOutside", "log", "refusal", "budget", "judge", "copy" };
    }
}
