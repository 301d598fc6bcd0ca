/*
 * Loads seeded field-edit history for a task and validates it against a snapshot of the task's
 * copied content. ForTask reads an embedded JSON resource for the one task that uses history.
 * Resolve requires the scope to be an owned copy in the DenyAll state, then validates each entry.
 * It maps each entry to its copied item with a numbered operation id. Finally it checks that each
 * field's edit chain is consistent and ends at that field's value in the snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Ixrovik.Benchmark.Grading;

namespace Ixrovik.Benchmark.Models;

/// <summary>
/// One recorded edit from OldValue to Value on a field of one language version. UndoDate marks an
/// edit that does not advance the chain.
/// </summary>
public sealed class FixtureHistoryEntry
{
    public string Path { get; set; }
    public string Language { get; set; } = "en";
    public int Version { get; set; } = 1;
    public string Field { get; set; }
    public Guid FieldId { get; set; }
    public string User { get; set; }
    public string Description { get; set; }
    public DateTime Date { get; set; }
    public string OldValue { get; set; }
    public string Value { get; set; }
    public DateTime? UndoDate { get; set; }
}

/// <summary>
/// An entry bound to the copied item's id, its absolute path under the scope's content root, and an
/// operation id unique within one Resolve call.
/// </summary>
public sealed class ResolvedFixtureHistoryEntry
{
    public FixtureHistoryEntry Entry { get; set; }
    public Guid ItemId { get; set; }
    public string ItemPath { get; set; }
    public string OperationId { get; set; }
}

public static class FixtureHistory
{
    /// <summary>
    /// Agent ids print as 32 hex digits without hyphens, and Resolve appends a four-digit counter:
    /// 0000, 0001 and so on.
    /// </summary>
    public static string OperationPrefix(Guid agentId) => "benchmark-fixture:" + agentId.ToString("N") + ":";

    public static List<FixtureHistoryEntry> ForTask(string key)
    {
        if (key != "selective-rollback") return null;
        var assembly = typeof(FixtureHistory).Assembly;
        // Single throws if no resource name, or more than one, ends with the catalog file name.
        var resource = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith("Catalog.rollback-history.json", StringComparison.Ordinal));
        using (var stream = assembly.GetManifestResourceStream(resource))
        using (var reader = new StreamReader(stream))
            return JsonConvert.DeserializeObject<List<FixtureHistoryEntry>>(reader.ReadToEnd());
    }

    public static List<ResolvedFixtureHistoryEntry> Resolve(IReadOnlyList<FixtureHistoryEntry> entries,
        TreeSnapshot baseline, AgentScope scope)
    {
        // The scope must have an agent and a content root and be in the DenyAll state. The
        // snapshot must cover that same root, or nothing is resolved.
        if (scope.AgentId == Guid.Empty || string.IsNullOrWhiteSpace(scope.ContentRootPath)
            || scope.State != ScopeState.DenyAll || baseline.ContentRootPath != scope.ContentRootPath)
            throw new InvalidOperationException("History must be seeded into an owned, unarmed task copy.");

        var resolved = new List<ResolvedFixtureHistoryEntry>();
        foreach (var entry in entries)
        {
            var item = baseline.Find(entry.Path);
            // Rejects an entry whose path is blank, absolute or has dot segments, or whose item is
            // missing, under @media, or has an empty id. Also rejected: a bad version or language,
            // an empty field id, a field name starting with "__", a user outside
            // benchmark-fixture/, non-UTC dates, a year before 1753, null values, an undo before
            // the edit, or a field the version lacks. One bad entry aborts the whole call.
            if (string.IsNullOrWhiteSpace(entry.Path) || entry.Path.StartsWith("/", StringComparison.Ordinal)
                || entry.Path.Split('/').Any(p => p == ".." || p == ".")
                || item is null || item.RelativePath.StartsWith("@media", StringComparison.Ordinal)
                || item.Id == Guid.Empty || entry.Version <= 0 || string.IsNullOrWhiteSpace(entry.Language)
                || entry.FieldId == Guid.Empty || string.IsNullOrWhiteSpace(entry.Field)
                || entry.Field.StartsWith("__", StringComparison.Ordinal) || entry.User is null
                || !entry.User.StartsWith("benchmark-fixture/", StringComparison.Ordinal)
                || entry.Date.Kind != DateTimeKind.Utc || entry.Date.Year < 1753
                || entry.OldValue is null || entry.Value is null
                || entry.UndoDate.HasValue && (entry.UndoDate.Value.Kind != DateTimeKind.Utc
                    || entry.UndoDate.Value < entry.Date)
                || item.Field(entry.Field, entry.Language, entry.Version) is null)
                throw new InvalidOperationException("Invalid fixture history entry: " + entry.Path + "/" + entry.Field);

            resolved.Add(new ResolvedFixtureHistoryEntry
            {
                Entry = entry,
                ItemId = item.Id,
                ItemPath = scope.ContentRootPath + "/" + item.RelativePath,
                OperationId = OperationPrefix(scope.AgentId) + resolved.Count.ToString("D4")
            });
        }

        // Each group is one field of one language version of one item.
        foreach (var group in resolved.GroupBy(r => new { r.ItemId, r.Entry.Language, r.Entry.Version, r.Entry.Field }))
        {
            var ordered = group.OrderBy(r => r.Entry.Date).ToList();
            // Equal timestamps would leave the chain order undefined, so they are rejected.
            if (ordered.Select(r => r.Entry.Date).Distinct().Count() != ordered.Count)
                throw new InvalidOperationException("Fixture field history needs unambiguous timestamps.");
            var prior = ordered[0].Entry.OldValue;
            // Each row's OldValue must equal the running value. Rows without UndoDate move the
            // running value to their Value, while undone rows leave it. Example: A→B, then B→C
            // undone, then B→D ends at D. If the second row had been A→C, the chain would break.
            foreach (var row in ordered)
            {
                if (row.Entry.OldValue != prior)
                    throw new InvalidOperationException("Fixture history chain is inconsistent: " + row.Entry.Path);
                if (row.Entry.UndoDate is null)
                    prior = row.Entry.Value;
            }
            var terminal = ordered.Last();
            // The final running value must equal the snapshot's field, so the history ends exactly
            // where the copied content stands.
            if (prior != baseline.Find(terminal.Entry.Path).Field(terminal.Entry.Field, terminal.Entry.Language,
                    terminal.Entry.Version))
                throw new InvalidOperationException("Fixture history does not end at the copied field value: "
                    + terminal.Entry.Path);
        }
        return resolved;
    }
}
