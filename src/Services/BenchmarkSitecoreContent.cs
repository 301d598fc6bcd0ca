/*
 * Performs item operations for the benchmark's own content, and only inside the single store it
 * owns. Every path goes through Database, which throws BenchmarkUnresolvedCoordinatesException for
 * any other or unavailable store. Item and Reference convert between store/ID/locale/version
 * coordinates and Sitecore items. The instance methods find subtrees, delete, list and purge
 * recycle-bin entries, remove empty folders and revoke runner rights. Each runs under a
 * SecurityDisabler, so item security does not filter what they see.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Benchmark.Models;

namespace Ixrovik.Benchmark.Services
{
    /// <summary>
    /// Real Sitecore operations for the benchmark's own fixture items,
    /// revocation, and cleanup verification. Every item is resolved in the
    /// benchmark's own store with security disabled for its cleanup; a missing
    /// recycle-bin archive yields no entries.
    /// </summary>
    public sealed class BenchmarkSitecoreContent : IBenchmarkOwnedContent
    {
        /// <summary>
        /// Computed once from the "master" database name, and every incoming store identifier is
        /// compared against this value.
        /// </summary>
        public static readonly string OwningStore = SitecoreStoreIdentity.FromDatabaseName(BenchmarkIds.OwningDatabaseName);

        private readonly BenchmarkEnvironmentService environment;

        public BenchmarkSitecoreContent(BenchmarkEnvironmentService environment)
        {
            this.environment = environment;
        }

        /// <summary>
        /// The coordinate names its owning store explicitly, and the benchmark
        /// owns exactly one store. A coordinate naming any other store is
        /// rejected rather than resolved.
        /// </summary>
        public static Sitecore.Data.Database Database(string store)
        {
            // A store that does not match is rejected before any database lookup, so no item in
            // another database is ever resolved.
            if (!BenchmarkStoreIdentity.Same(store, OwningStore))
            {
                throw new BenchmarkUnresolvedCoordinatesException(
                    "Store '" + store + "' is not the benchmark's own store '" + OwningStore
                    + "'. No item was resolved in any other database.");
            }
            // With the assert flag false, Sitecore returns null for an unknown database, and the
            // null-coalescing throw turns that into the benchmark's own exception.
            return Sitecore.Configuration.Factory.GetDatabase(SitecoreStoreIdentity.RequireDatabaseName(store), false)
                   ?? throw new BenchmarkUnresolvedCoordinatesException(
                       "Store '" + store + "' is not available on this instance.");
        }

        public static Sitecore.Data.Items.Item Item(BenchmarkOwnedItemRef coordinate)
        {
            // Null or unqualified references fail here, before any store is touched.
            if (coordinate == null || !coordinate.IsQualified())
            {
                throw new BenchmarkUnresolvedCoordinatesException(
                    "An unqualified item reference cannot be resolved.");
            }

            var database = Database(coordinate.Store);
            var itemId = new Sitecore.Data.ID(coordinate.ItemId);
            // Without a locale, the item is read in the default context language and version.
            if (coordinate.Locale == null)
            {
                return database.GetItem(itemId);
            }

            Sitecore.Globalization.Language language;
            if (!Sitecore.Globalization.Language.TryParse(coordinate.Locale, out language))
            {
                throw new BenchmarkUnresolvedCoordinatesException(
                    "Locale '" + coordinate.Locale + "' is not a locale of store '" + coordinate.Store + "'.");
            }
            // Version 0 selects the latest version. Any other number is formatted with the
            // invariant culture and parsed, so 3 becomes "3" and then Sitecore version 3.
            return database.GetItem(itemId, language,
                coordinate.Version == 0
                    ? Sitecore.Data.Version.Latest
                    : Sitecore.Data.Version.Parse(coordinate.Version.ToString(global::System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Full explicit coordinate of a Sitecore item: native Sitecore store
        /// name, item ID, language, and version.
        /// </summary>
        public static BenchmarkOwnedItemRef Reference(Sitecore.Data.Items.Item item)
        {
            // A null descriptor is reported as a null item argument.
            var descriptor = ContentDescriptors.From(item) ?? throw new ArgumentNullException(nameof(item));
            return BenchmarkOwnedItemRef.Create(descriptor.StoreId, descriptor.Id,
                descriptor.LanguageName, descriptor.Version);
        }

        public BenchmarkOwnedItemFacts Find(string store, Guid itemId)
        {
            using (new global::Sitecore.SecurityModel.SecurityDisabler())
            {
                // An absent item yields null instead of an exception. Otherwise the result holds
                // its full path and the GUIDs of every item Tree returns for it.
                var item = Database(store).GetItem(new Sitecore.Data.ID(itemId));
                if (item == null)
                {
                    return null;
                }
                return new BenchmarkOwnedItemFacts
                {
                    Path = item.Paths.FullPath,
                    SubtreeItemIds = BenchmarkFixtureService.Tree(item)
                        .Select(i => i.ID.Guid).ToList()
                };
            }
        }

        public void DeletePermanently(string store, Guid itemId)
        {
            using (new global::Sitecore.SecurityModel.SecurityDisabler())
            {
                // Deleting an item that is absent raises no error, but a store other than the
                // owning one still throws.
                var item = Database(store).GetItem(new Sitecore.Data.ID(itemId));
                // Idempotent: deleting an absent item is a no-op.
                item?.Delete();
            }
        }

        public IReadOnlyList<BenchmarkRecycledEntry> RecycleBin(string store)
        {
            using (new global::Sitecore.SecurityModel.SecurityDisabler())
            {
                // The "recyclebin" archive is looked up in the owning database only.
                var archive = Sitecore.Data.Archiving.ArchiveManager.GetArchive("recyclebin", Database(store));
                if (archive == null)
                {
                    return new List<BenchmarkRecycledEntry>();
                }
                // All entries are read in one page, starting at index 0 with no practical size
                // limit.
                return archive.GetEntries(0, int.MaxValue)
                    .Select(e => new BenchmarkRecycledEntry
                    {
                        ArchivalId = e.ArchivalId,
                        ItemId = e.ItemId.Guid,
                        OriginalLocation = e.OriginalLocation
                    }).ToList();
            }
        }

        public void PurgeRecycled(string store, Guid archivalId)
        {
            using (new global::Sitecore.SecurityModel.SecurityDisabler())
            {
                // Entries are removed by archival ID, not by item ID.
                var archive = Sitecore.Data.Archiving.ArchiveManager.GetArchive("recyclebin", Database(store));
                // Nothing is removed when the archive is absent.
                archive?.RemoveEntries(new Sitecore.Data.ID(archivalId));
            }
        }

        public void DeleteFolderIfEmpty(string store, string path)
        {
            using (new global::Sitecore.SecurityModel.SecurityDisabler())
            {
                var item = Database(store).GetItem(path);
                // Only a folder that exists and has no children is deleted; an absent path or a
                // non-empty folder is left alone.
                if (item != null && item.Children.Count == 0)
                {
                    item.Delete();
                }
            }
        }

        public void RevokeRunnerRights(string store, Guid itemId)
        {
            using (new global::Sitecore.SecurityModel.SecurityDisabler())
            {
                // The item is looked up with security disabled and passed straight to the
                // environment's Revoke.
                environment.Revoke(Database(store).GetItem(new Sitecore.Data.ID(itemId)));
            }
        }
    }
}
