/*
 * Keeps every benchmark task's coordinates tied to the one store this instance serves. Stamp marks
 * a newly allocated task and its scope as version 1 in that store, and RecordOwnedItems records
 * the two roots as owned items. Resolve later turns a task back into root and owned-item
 * references, and refuses anything that is in another store, uses an unknown version or cannot be
 * read. Version-less legacy rows take their store only from the operator's setting, and
 * ApplyDeclaredStore can write that store back onto the row. Every failure is raised as
 * BenchmarkUnresolvedCoordinatesException, which TryResolve turns into false plus a diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Benchmark.Models;

namespace Ixrovik.Benchmark.Services
{
    /// <summary>
    /// The single owner of exact coordinate safety: every task's roots and owned items are
    /// resolved against the one store this instance serves.
    /// </summary>
    public sealed class BenchmarkCoordinateResolver
    {
        public const string LegacyStoreSetting = "Ixrovik.Benchmark.LegacyStore";

        /// <summary>
        /// Called on every legacy resolution, so whatever it returns at that moment is used. A null
        /// delegate is replaced by one that returns null, which leaves every legacy task
        /// unresolved.
        /// </summary>
        private readonly Func<string> legacyStoreDeclaration;

        public BenchmarkCoordinateResolver(string servedStore, Func<string> legacyStoreDeclaration)
        {
            if (!BenchmarkStoreIdentity.IsQualifiedStore(servedStore)) throw new ArgumentException("The benchmark needs an exact owning store identity.", nameof(servedStore));
            ServedStore = servedStore;
            this.legacyStoreDeclaration = legacyStoreDeclaration ?? (() => null);
        }

        public string ServedStore { get; }

        /// <summary>
        /// The scope's roots must equal the task's by ID before anything is written. Both objects
        /// then get the same version, store and provenance, so they agree when ScopeMismatch
        /// compares them later.
        /// </summary>
        public void Stamp(BenchmarkTaskResult task, AgentScope scope)
        {
            if (task == null || task.ContentRootId == null || task.MediaRootId == null
                || scope == null || scope.ContentRootId != task.ContentRootId.Value || scope.MediaRootId != task.MediaRootId.Value)
                throw new InvalidOperationException("Task and scope must name the same allocated roots before ownership is recorded.");
            task.CoordinateVersion = scope.CoordinateVersion = BenchmarkOwnedItemRef.CurrentCoordinateVersion;
            task.ContentRootStore = scope.ContentRootStore = ServedStore;
            task.MediaRootStore = scope.MediaRootStore = ServedStore;
            task.CoordinateProvenance = scope.CoordinateProvenance = BenchmarkCoordinateProvenance.Recorded;
            // Records the two roots as the first owned set. A later call to RecordOwnedItems
            // replaces the whole set and must list both roots again.
            RecordOwnedItems(task, new[]
            {
                BenchmarkOwnedItemRef.Create(ServedStore, task.ContentRootId.Value, null, 0),
                BenchmarkOwnedItemRef.Create(ServedStore, task.MediaRootId.Value, null, 0)
            });
        }

        public void RecordOwnedItems(BenchmarkTaskResult task, IEnumerable<BenchmarkOwnedItemRef> refs)
        {
            if (task == null || task.CoordinateVersion != BenchmarkOwnedItemRef.CurrentCoordinateVersion) throw new InvalidOperationException("Owned items can only be recorded on a store-qualified task.");
            var list = (refs ?? Enumerable.Empty<BenchmarkOwnedItemRef>()).ToList();
            // A single reference that is null, unqualified or from another store fails the whole
            // call, and nothing on the task is changed.
            if (list.Any(r => r == null || !r.IsQualified() || !BenchmarkStoreIdentity.Same(r.Store, ServedStore)))
                throw new InvalidOperationException("Owned item references must be qualified and belong to the benchmark's own store.");
            // The required root keys are built from the task's own store fields and IDs, so a set
            // that names a root under a different store fails.
            var keys = new HashSet<BenchmarkItemKey>(list.Select(r => r.Key));
            foreach (var required in new[]
            {
                new BenchmarkItemKey(task.ContentRootStore, task.ContentRootId ?? Guid.Empty),
                new BenchmarkItemKey(task.MediaRootStore, task.MediaRootId ?? Guid.Empty)
            })
                if (!keys.Contains(required))
                    throw new InvalidOperationException("The owned set must include both task roots.");
            // Writes both forms: the store-qualified references, and a distinct list of plain item
            // IDs in the shape that the legacy path of Resolve reads.
            task.OwnedItemRefsJson = BenchmarkOwnedItemRef.Serialize(list);
            task.OwnedItemIdsJson = JsonConvert.SerializeObject(list.Select(r => r.ItemId).Distinct().ToList());
        }

        /// <summary>
        /// Version 1 rows are checked field by field, a null version means a legacy row, and any
        /// other version is refused. Roots may come back null when the task has none, but no owned
        /// item from a foreign store ever reaches the caller.
        /// </summary>
        public BenchmarkTaskCoordinates Resolve(BenchmarkTaskResult task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            if (task.CoordinateVersion == BenchmarkOwnedItemRef.CurrentCoordinateVersion)
            {
                var content = Root(task, task.ContentRootId, task.ContentRootStore, "content");
                var media = Root(task, task.MediaRootId, task.MediaRootStore, "media");
                IReadOnlyList<BenchmarkOwnedItemRef> owned;
                // A deserialization failure is rethrown with the task named, keeping the original
                // message without its prefix.
                try { owned = BenchmarkOwnedItemRef.Deserialize(task.OwnedItemRefsJson); }
                catch (BenchmarkUnresolvedCoordinatesException ex)
                { throw new BenchmarkUnresolvedCoordinatesException(Describe(task) + " " + Strip(ex.Message) + " Nothing was revoked, graded or deleted."); }
                // Owned items need their own store check, because Root only examines the two root
                // fields.
                var foreign = owned.FirstOrDefault(r => !BenchmarkStoreIdentity.Same(r.Store, ServedStore));
                if (foreign != null) throw NotServed(task, foreign.Store);
                return new BenchmarkTaskCoordinates(content, media, owned, task.CoordinateProvenance ?? BenchmarkCoordinateProvenance.Recorded);
            }

            if (task.CoordinateVersion != null)
                // A future (or corrupt) version is never legacy and is never guessed away.
                throw new BenchmarkUnresolvedCoordinatesException(Describe(task) + " uses coordinate version " + task.CoordinateVersion
                    + ", which this module version does not understand. Nothing was revoked, graded or deleted; upgrade the benchmark module before recovering it.");

            // Legacy rows name no store. The store is declared by the operator, never read
            // from the row and never defaulted.
            var declared = DeclaredLegacyStore(task);
            var ids = new List<Guid>();
            // A null list reads as empty, and a JSON null result keeps the empty list. Below,
            // duplicates are removed, so [a, b, a] gives references to a and b in the declared
            // store.
            try { ids = JsonConvert.DeserializeObject<List<Guid>>(task.OwnedItemIdsJson ?? "[]") ?? ids; }
            catch (JsonException) { throw new BenchmarkUnresolvedCoordinatesException(Describe(task) + " has an unreadable legacy owned-item list. Nothing was revoked, graded or deleted."); }
            // Each root becomes a reference in the declared store, or null when the row has no
            // root ID.
            return new BenchmarkTaskCoordinates(
                task.ContentRootId == null ? null : BenchmarkOwnedItemRef.Create(declared, task.ContentRootId.Value, null, 0),
                task.MediaRootId == null ? null : BenchmarkOwnedItemRef.Create(declared, task.MediaRootId.Value, null, 0),
                ids.Where(id => id != Guid.Empty).Distinct().Select(id => BenchmarkOwnedItemRef.Create(declared, id, null, 0)),
                BenchmarkCoordinateProvenance.OperatorDeclared);
        }

        /// <summary>True only when the task's coordinates resolve in this store.</summary>
        public bool TryResolve(BenchmarkTaskResult task, out BenchmarkTaskCoordinates coordinates, out string diagnostic)
        {
            // Only the unresolved-coordinates exception becomes false; a null task still throws
            // ArgumentNullException.
            try { coordinates = Resolve(task); diagnostic = null; return true; }
            catch (BenchmarkUnresolvedCoordinatesException ex) { coordinates = null; diagnostic = ex.Message; return false; }
        }

        /// <summary>
        /// Backfills a legacy task with its operator-declared store. Already-qualified tasks
        /// are never changed; the scope is updated only when it belongs to the task, is legacy
        /// and names the same roots.
        /// </summary>
        public bool ApplyDeclaredStore(BenchmarkTaskResult task, AgentScope scope, BenchmarkTaskCoordinates coordinates)
        {
            // Acts only on a task that is still legacy and on coordinates from the legacy path of
            // Resolve. Otherwise it returns false and changes nothing.
            if (task == null || coordinates == null || task.CoordinateVersion != null
                || coordinates.Provenance != BenchmarkCoordinateProvenance.OperatorDeclared) return false;
            // A scope that belongs to another agent, or is already versioned, is left alone, but
            // the task is still backfilled.
            if (scope != null && (scope.AgentId != task.AgentId || scope.CoordinateVersion != null)) scope = null;
            task.CoordinateVersion = BenchmarkOwnedItemRef.CurrentCoordinateVersion;
            task.ContentRootStore = coordinates.ContentRoot?.Store;
            task.MediaRootStore = coordinates.MediaRoot?.Store;
            // Only the qualified references are written; OwnedItemIdsJson keeps its legacy list.
            task.OwnedItemRefsJson = BenchmarkOwnedItemRef.Serialize(coordinates.OwnedItems);
            // The provenance stays legacy-declared, so Resolve keeps reporting it and
            // ScopeMismatch still accepts this task's scope if that scope was not backfilled.
            task.CoordinateProvenance = BenchmarkCoordinateProvenance.OperatorDeclared;
            // The scope gets the store only when both roots exist and its IDs equal them. True is
            // returned either way, because the task itself was changed.
            if (scope != null && coordinates.ContentRoot != null && coordinates.MediaRoot != null
                && scope.ContentRootId == coordinates.ContentRoot.ItemId && scope.MediaRootId == coordinates.MediaRoot.ItemId)
            {
                scope.CoordinateVersion = BenchmarkOwnedItemRef.CurrentCoordinateVersion;
                scope.ContentRootStore = coordinates.ContentRoot.Store;
                scope.MediaRootStore = coordinates.MediaRoot.Store;
                scope.CoordinateProvenance = BenchmarkCoordinateProvenance.OperatorDeclared;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the scope agrees with the coordinates or when either is null;
        /// otherwise returns the reason.
        /// </summary>
        public static string ScopeMismatch(AgentScope scope, BenchmarkTaskCoordinates coordinates)
        {
            if (scope == null || coordinates == null) return null;
            if (scope.CoordinateVersion == null)
                // A legacy scope is consistent only with an equally legacy task.
                return coordinates.Provenance == BenchmarkCoordinateProvenance.OperatorDeclared ? null : "The task is store-qualified but its scope is not.";
            if (scope.CoordinateVersion != BenchmarkOwnedItemRef.CurrentCoordinateVersion) return "The scope uses an unsupported coordinate version.";
            // A root absent from the coordinates is not compared, so a task with only a media root
            // is checked on the media side only.
            if (coordinates.ContentRoot != null && (scope.ContentRootId != coordinates.ContentRoot.ItemId
                || !BenchmarkStoreIdentity.Same(scope.ContentRootStore, coordinates.ContentRoot.Store))) return "The scope's content root is not the task's content root.";
            if (coordinates.MediaRoot != null && (scope.MediaRootId != coordinates.MediaRoot.ItemId
                || !BenchmarkStoreIdentity.Same(scope.MediaRootStore, coordinates.MediaRoot.Store))) return "The scope's media root is not the task's media root.";
            return null;
        }

        private BenchmarkOwnedItemRef Root(BenchmarkTaskResult task, Guid? id, string store, string kind)
        {
            // A missing root is allowed and yields null. A present root with an empty GUID or an
            // unqualified store is refused, as is one in another store.
            if (id == null) return null;
            if (id == Guid.Empty || !BenchmarkStoreIdentity.IsQualifiedStore(store))
                throw new BenchmarkUnresolvedCoordinatesException(Describe(task) + " has no exact owning store for its " + kind + " root. Nothing was revoked, graded or deleted.");
            if (!BenchmarkStoreIdentity.Same(store, ServedStore)) throw NotServed(task, store);
            return BenchmarkOwnedItemRef.Create(store, id.Value, null, 0);
        }

        private string DeclaredLegacyStore(BenchmarkTaskResult task)
        {
            // The setting is taken as is. An absent value, a value failing the exact-identity
            // check and a value naming another store each stop resolution with their own message.
            var declared = legacyStoreDeclaration();
            if (declared == null)
                throw new BenchmarkUnresolvedCoordinatesException(Describe(task) + " was written before benchmark coordinates were store-qualified. Its root and owned item IDs name no owning store, so no permission was revoked, nothing was graded and nothing was deleted. Declare the store that held these copies in the setting '" + LegacyStoreSetting + "' (the exact store identity, for example 'sitecore:master' on a standard installation; there is no default), then choose Recover again. The rows and any remaining copies stay untouched until then.");
            if (!BenchmarkStoreIdentity.IsQualifiedStore(declared))
                throw new BenchmarkUnresolvedCoordinatesException("The setting '" + LegacyStoreSetting + "' is present but is not an exact store identity (empty, padded, overlong or containing NUL). It is not normalized and no store is inferred; " + Describe(task) + " stays untouched.");
            if (!BenchmarkStoreIdentity.Same(declared, ServedStore))
                throw new BenchmarkUnresolvedCoordinatesException("The setting '" + LegacyStoreSetting + "' declares '" + declared + "', but this benchmark instance only serves '" + ServedStore + "'. " + Describe(task) + " stays untouched; recover it from an instance that serves the declared store.");
            return declared;
        }

        private BenchmarkUnresolvedCoordinatesException NotServed(BenchmarkTaskResult task, string store)
            => new BenchmarkUnresolvedCoordinatesException(Describe(task) + " belongs to store '" + store + "', but this benchmark instance only serves '" + ServedStore + "'. Nothing was revoked, graded or deleted.");

        private static string Describe(BenchmarkTaskResult task) => "Benchmark task '" + task.TaskKey + "' of run " + task.RunId.ToString("D");
        /// <summary>
        /// Drops a leading 'benchmark-coordinates-unresolved: ', so
        /// 'benchmark-coordinates-unresolved: bad list' becomes 'bad list'. Other messages pass
        /// through unchanged.
        /// </summary>
        private static string Strip(string message)
            => message != null && message.StartsWith(BenchmarkUnresolvedCoordinatesException.Code + ": ", StringComparison.Ordinal)
                ? message.Substring(BenchmarkUnresolvedCoordinatesException.Code.Length + 2) : message;
    }
}
