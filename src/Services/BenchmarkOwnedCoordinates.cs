/*
 * Carries out the cleanup side of task ownership through IBenchmarkOwnedContent. DeleteCopies
 * resolves a task's coordinates and checks that each recorded root still present is owned and lies
 * under the run's content or media folder. It then deletes those roots permanently, purges the
 * matching recycle-bin entries and removes the run folders if they are empty. RevokeRootRights
 * uses the same resolution but reports unresolved coordinates as false instead of throwing.
 * BenchmarkDefinitionWriteScope is a separate guard: it holds the path open for definition writes
 * in async-local state, which Allows consults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;

namespace Ixrovik.Benchmark.Services
{
    /// <summary>What cleanup needs to know about one content item in its own store: its
    /// path and the IDs of its subtree.</summary>
    public sealed class BenchmarkOwnedItemFacts
    {
        public string Path { get; set; }
        /// <summary>
        /// Starts as an empty list, so facts without a subtree add no keys.
        /// </summary>
        public IReadOnlyList<Guid> SubtreeItemIds { get; set; } = new List<Guid>();
    }

    /// <summary>A recycle-bin entry. The archival ID is what gets purged; the item ID is
    /// the original item's.</summary>
    public sealed class BenchmarkRecycledEntry
    {
        public Guid ArchivalId { get; set; }
        public Guid ItemId { get; set; }
        public string OriginalLocation { get; set; }
    }

    /// <summary>Deletes a task's benchmark copies and revokes runner rights, always from
    /// resolved coordinates.</summary>
    public static class BenchmarkCopyCleanup
    {
        public static BenchmarkTaskCoordinates DeleteCopies(
            BenchmarkTaskResult persisted,
            AgentScope scope,
            BenchmarkCoordinateResolver resolver,
            IBenchmarkOwnedContent content)
        {
            if (persisted == null) throw new ArgumentNullException(nameof(persisted));
            // Cleanup runs only once shutdown is confirmed on the persisted row.
            if (!BoundaryRules.MayClean(persisted.ShutdownState)) throw new InvalidOperationException("Cleanup requires persisted ShutdownConfirmed.");
            // Resolution comes first: an unresolved or foreign root is refused before any
            // scope comparison.
            var coordinates = resolver.Resolve(persisted);
            // A given scope must belong to the task's own agent before its roots are compared.
            if (scope != null && scope.AgentId != persisted.AgentId) throw new InvalidOperationException("Cleanup ownership mismatch: the scope belongs to another agent.");
            var mismatch = BenchmarkCoordinateResolver.ScopeMismatch(scope, coordinates);
            if (mismatch != null) throw new InvalidOperationException("Cleanup ownership mismatch: " + mismatch);
            // The run folder name uses the N format: 32 hex digits with no hyphens.
            var run = persisted.RunId.ToString("N");
            // Starts with every owned item key. The subtree IDs of each root are added below, and
            // the set later decides which recycle-bin entries are purged.
            var ownedKeys = new HashSet<BenchmarkItemKey>(coordinates.OwnedItems.Select(r => r.Key));
            var roots = new List<BenchmarkOwnedItemRef>();
            // Resolve, verify ownership and enumerate every recorded root before a
            // destructive step, so a bad root aborts cleanup with nothing deleted.
            foreach (var root in coordinates.Roots)
            {
                var found = content.Find(root.Store, root.ItemId);
                // A root that no longer exists is skipped, so a repeated cleanup does not fail on
                // roots that are already gone.
                if (found == null) continue;
                if (!coordinates.Owns(root.Store, root.ItemId) || !(BoundaryRules.Under(found.Path, BenchmarkIds.ContentRunsPath + "/" + run)
                    || BoundaryRules.Under(found.Path, BenchmarkIds.MediaRunsPath + "/" + run))) throw new InvalidOperationException("Cleanup ownership mismatch.");
                // Subtree IDs are gathered before any deletion, while the items can still be
                // found.
                foreach (var id in found.SubtreeItemIds ?? new List<Guid>()) ownedKeys.Add(new BenchmarkItemKey(root.Store, id));
                roots.Add(root);
            }
            // Only roots that were found and verified are deleted.
            foreach (var root in roots) content.DeletePermanently(root.Store, root.ItemId);
            foreach (var store in coordinates.Roots.Select(r => r.Store).Distinct(StringComparer.Ordinal))
            {
                var protectedPaths = new List<string>();
                // A scope root path is protected only in the store of its own root, and only when
                // a scope was given.
                if (scope != null && coordinates.ContentRoot != null && BenchmarkStoreIdentity.Same(coordinates.ContentRoot.Store, store)) protectedPaths.Add(scope.ContentRootPath);
                if (scope != null && coordinates.MediaRoot != null && BenchmarkStoreIdentity.Same(coordinates.MediaRoot.Store, store)) protectedPaths.Add(scope.MediaRootPath);
                // Only entries of this task's owned items and subtrees, or from under its
                // scope roots, are this benchmark's to purge.
                foreach (var entry in content.RecycleBin(store) ?? new List<BenchmarkRecycledEntry>())
                    if (ownedKeys.Contains(new BenchmarkItemKey(store, entry.ItemId)) || protectedPaths.Any(p => BoundaryRules.Under(entry.OriginalLocation, p)))
                        content.PurgeRecycled(store, entry.ArchivalId);
            }
            // The folders are removed only when empty, so anything else left in them keeps them in
            // place.
            if (coordinates.ContentRoot != null) content.DeleteFolderIfEmpty(coordinates.ContentRoot.Store, BenchmarkIds.ContentRunsPath + "/" + run);
            if (coordinates.MediaRoot != null) content.DeleteFolderIfEmpty(coordinates.MediaRoot.Store, BenchmarkIds.MediaRunsPath + "/" + run);
            return coordinates;
        }

        /// <summary>Revokes runner rights on each recorded root when the task's coordinates
        /// resolve; otherwise returns false with the diagnostic and touches nothing.</summary>
        public static bool RevokeRootRights(BenchmarkTaskResult task, BenchmarkCoordinateResolver resolver, IBenchmarkOwnedContent content, out string diagnostic)
        {
            if (!resolver.TryResolve(task, out var coordinates, out diagnostic)) return false;
            foreach (var root in coordinates.Roots) content.RevokeRunnerRights(root.Store, root.ItemId);
            return true;
        }
    }

    /// <summary>Opt-in definition writes inside the benchmark-owned profile subtree only.</summary>
    internal sealed class BenchmarkDefinitionWriteScope : IDisposable
    {
        /// <summary>
        /// AsyncLocal values flow into awaited calls and into tasks started inside the scope, but a
        /// change made inside an async callee does not flow back to its caller.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<string> Path = new System.Threading.AsyncLocal<string>();
        private static readonly System.Threading.AsyncLocal<bool> Descendants = new System.Threading.AsyncLocal<bool>();
        /// <summary>
        /// Values in force before this scope, restored on Dispose, so nested scopes unwind
        /// correctly when they are disposed in reverse order.
        /// </summary>
        private readonly string previous;
        private readonly bool previousDescendants;

        public BenchmarkDefinitionWriteScope(string path, bool includeDescendants = false)
        {
            // Only subtree grants are confined to the benchmark profile folder; a single exact
            // path may be opened anywhere.
            if (includeDescendants && !BoundaryRules.Under(path, BenchmarkIds.ProfileRunsPath))
                throw new ArgumentException("Subtree writes are limited to private benchmark profiles.");
            previous = Path.Value;
            previousDescendants = Descendants.Value;
            Path.Value = path;
            Descendants.Value = includeDescendants;
        }

        /// <summary>
        /// An exact match ignores case, and descendants count only when the open scope allowed
        /// them. With no scope open, nothing is allowed.
        /// </summary>
        public static bool Allows(string path)
            => path != null && (string.Equals(Path.Value, path, StringComparison.OrdinalIgnoreCase)
                || (Descendants.Value && BoundaryRules.Under(path, Path.Value)));

        public void Dispose()
        {
            Path.Value = previous;
            Descendants.Value = previousDescendants;
        }
    }
}
