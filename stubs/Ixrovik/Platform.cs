/*
 * Stand-in for the site's AI-agent platform (every Ixrovik.* type the module calls outside
 * Ixrovik.Benchmark): logging, websockets broadcast, settings discovery, accounts, modules,
 * content descriptors and store identity, the subtree copier, AI models and pricing, export and
 * trigger filter contracts. The platform can't be had here; state is kept in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.Data.Items;

namespace Ixrovik
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PreserveNamesAttribute : Attribute { }

    public interface ITraceLog
    {
        void Error<T>(string message, Exception exception = null);
        void Warn<T>(string message);
        void Info<T>(string message);
    }

    public static class TraceLogResolver
    {
        private sealed class ConsoleLog : ITraceLog
        {
            public void Error<T>(string message, Exception exception = null) => Console.Error.WriteLine("ERROR " + typeof(T).Name + ": " + message + (exception == null ? "" : " " + exception));
            public void Warn<T>(string message) => Console.Error.WriteLine("WARN " + typeof(T).Name + ": " + message);
            public void Info<T>(string message) => Console.Error.WriteLine("INFO " + typeof(T).Name + ": " + message);
        }
        private static readonly ITraceLog log = new ConsoleLog();
        public static ITraceLog Resolve() => log;
    }

    /// <summary>Pushes messages to signed-in administrators; the stand-in keeps the latest ones.</summary>
    public class Websockets
    {
        public List<(string Type, object Message)> Sent { get; } = new List<(string, object)>();
        public virtual void BroadcastMessageToAdministrators(string type, object message) { lock (Sent) { Sent.Add((type, message)); if (Sent.Count > 200) Sent.RemoveAt(0); } }
    }

    public static class IxrovikConnectionStringResolver
    {
        public static string GetConnectionString()
            => System.Configuration.ConfigurationManager.ConnectionStrings["Ixrovik"]?.ConnectionString
               ?? Sitecore.Configuration.Settings.GetSetting("Ixrovik.ConnectionString", null)
               ?? throw new InvalidOperationException("The Ixrovik connection string is not configured.");
    }

    public interface INativeSettingsDiscovery { IEnumerable<Item> GetSettingsItems(string module, Item root); }

    /// <summary>Finds the platform's settings root under the given root.</summary>
    public sealed class NativeSettingsDiscovery : INativeSettingsDiscovery
    {
        public IEnumerable<Item> GetSettingsItems(string module, Item root)
        {
            var item = root?.Database.GetItem("/sitecore/system/" + module + "/Settings");
            return item == null ? Enumerable.Empty<Item>() : new[] { item };
        }
    }
}

namespace Ixrovik.DependencyInjection
{
    /// <summary>A service that may not be registered: Value is null then.</summary>
    public sealed class Optional<T> where T : class
    {
        public Optional(IServiceProvider services) { Value = (T)services.GetService(typeof(T)); }
        public T Value { get; }
    }
}

namespace Ixrovik.Modules
{
    public static class ModuleRegistry
    {
        public static readonly Dictionary<string, string> Modules = new Dictionary<string, string>();
        public static readonly HashSet<string> ServiceAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static void Register(string name, string version) { lock (Modules) Modules[name] = version; }
        public static void RegisterServiceAccount(string name) { lock (Modules) ServiceAccounts.Add(name); }
    }
}

namespace Ixrovik.Users
{
    public interface IAccountIdDirectory { Task<string> GetAccountIdAsync(string accountName); }
    /// <summary>Account ids of the stand-in are the lower-cased account names.</summary>
    public sealed class AccountIdDirectory : IAccountIdDirectory { public Task<string> GetAccountIdAsync(string accountName) => Task.FromResult(accountName?.ToLowerInvariant()); }
    public static class AccountReferences { public static Task<string> IdOfAsync(IAccountIdDirectory directory, string accountName) => directory.GetAccountIdAsync(accountName); }
}

namespace Ixrovik.Export
{
    public sealed class ExportItemCoordinate { public string Place { get; set; } }
    public interface IItemExportFilter { bool ShouldSkipItem(ExportItemCoordinate item); }
}

namespace Ixrovik.Triggers
{
    public sealed class TriggerEventData { public string ItemPath { get; set; } public string UserId { get; set; } }
    public interface IAgentTriggerEventFilter { bool ShouldFire(string name, TriggerEventData data); }
}

namespace Ixrovik.Content
{
    public static class SitecoreStoreIdentity
    {
        public static string FromDatabaseName(string name) => "sitecore:" + name;
        public static string RequireDatabaseName(string store) => store != null && store.StartsWith("sitecore:", StringComparison.Ordinal) && store.Length > 9 ? store.Substring(9) : throw new ArgumentException("Not a Sitecore store: " + store);
    }

    public sealed class ContentDescriptor
    {
        public string StoreId { get; set; }
        public Guid Id { get; set; }
        public string LanguageName { get; set; }
        public int Version { get; set; }
    }

    public static class ContentDescriptors
    {
        public static ContentDescriptor From(Item item) => item == null ? null : new ContentDescriptor { StoreId = SitecoreStoreIdentity.FromDatabaseName(item.Database.Name), Id = item.ID.Guid, LanguageName = item.Language.Name, Version = item.Version.Number };
    }

    public sealed class ContentItemAddress { public ContentItemAddress(string store, Guid id) { Store = store; Id = id; } public string Store { get; } public Guid Id { get; } }
    public sealed class ContentEditCoordinate { public ContentEditCoordinate(ContentItemAddress item, string language, int version) { Item = item; Language = language; Version = version; } public ContentItemAddress Item { get; } public string Language { get; } public int Version { get; } }

    /// <summary>Points references inside copied trees at the copies instead of their sources.</summary>
    public sealed class SitecoreSubtreeCopier
    {
        private readonly string store; private readonly Sitecore.Data.Database database;
        public SitecoreSubtreeCopier(string store, Sitecore.Data.Database database) { this.store = store; this.database = database; }
        public void RebindCopies(IEnumerable<(Item Source, Item Copy)> pairs)
        {
            var list = pairs.ToList();
            var map = list.ToDictionary(p => p.Source.ID.Guid, p => p.Copy.ID.Guid);
            string Rebind(string value)
            {
                foreach (var pair in map)
                    foreach (var format in new[] { "B", "D", "N" })
                    {
                        value = value.Replace(pair.Key.ToString(format).ToUpperInvariant(), pair.Value.ToString(format).ToUpperInvariant());
                        value = value.Replace(pair.Key.ToString(format), pair.Value.ToString(format));
                    }
                return value;
            }
            foreach (var (_, copy) in list)
                foreach (var version in database.GetItem(copy.ID).Versions.GetVersions(true))
                {
                    version.Fields.ReadAll();
                    var changes = version.Fields.Select(f => (f.ID, Old: f.Value, New: Rebind(f.Value))).Where(c => c.Old != c.New).ToList();
                    if (changes.Count == 0) continue;
                    version.Editing.BeginEdit(); foreach (var change in changes) version[change.ID] = change.New; version.Editing.EndEdit();
                }
        }
    }
}
