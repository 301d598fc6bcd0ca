using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Ixrovik.Benchmark.Models;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Managers;
using Sitecore.Data.Items;

namespace Ixrovik.Benchmark.Services
{
    /// <summary>
    /// Effects on benchmark-owned Sitecore items.
    /// </summary>
    public interface IBenchmarkOwnedContent
    {
        /// <summary>
        /// Resolves the test-owned item in the named store.
        /// </summary>
        BenchmarkOwnedItemFacts Find(string store, Guid itemId);

        /// <summary>
        /// Removes the test-owned item permanently.
        /// </summary>
        void DeletePermanently(string store, Guid itemId);

        /// <summary>
        /// Lists the store's recycle-bin entries.
        /// </summary>
        IReadOnlyList<BenchmarkRecycledEntry> RecycleBin(string store);

        /// <summary>
        /// Purges a recycled entry by its Sitecore archival ID.
        /// </summary>
        void PurgeRecycled(string store, Guid archivalId);

        /// <summary>
        /// Removes a folder only when it is empty.
        /// </summary>
        void DeleteFolderIfEmpty(string store, string path);

        /// <summary>
        /// Revokes explicit per-item runner rights.
        /// </summary>
        void RevokeRunnerRights(string store, Guid itemId);
    }
}
