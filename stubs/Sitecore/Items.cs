/*
 * Stand-in for Sitecore's item API: an in-memory database of items (id, name, parent, template,
 * shared values and versions per language), their fields as the template and its base templates
 * define them, the data engine's before and after events around every change, the recycle bin
 * archive and the item manager. Item files in plain JSON fill a database at start (ItemFiles).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sitecore.Data.Engines;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Sitecore.Data
{
    internal sealed class ItemData
    {
        public Guid Id; public string Name; public Guid ParentId; public Guid TemplateId;
        public Dictionary<Guid, string> Shared = new Dictionary<Guid, string>();
        public Dictionary<string, List<Dictionary<Guid, string>>> Versions = new Dictionary<string, List<Dictionary<Guid, string>>>(StringComparer.OrdinalIgnoreCase);
        public ItemData Clone(Guid id, Guid parent, string name) => new ItemData { Id = id, ParentId = parent, Name = name, TemplateId = TemplateId, Shared = new Dictionary<Guid, string>(Shared), Versions = Versions.ToDictionary(p => p.Key, p => p.Value.Select(v => new Dictionary<Guid, string>(v)).ToList(), StringComparer.OrdinalIgnoreCase) };
    }

    /// <summary>A field definition: a Template field item under a template.</summary>
    internal sealed class FieldDefinition { public Guid Id; public string Name; public string Type; public bool Shared; }

    public sealed class Database
    {
        internal readonly object Sync = new object();
        internal readonly Dictionary<Guid, ItemData> Store = new Dictionary<Guid, ItemData>();
        internal readonly Dictionary<string, Archiving.Archive> Archives = new Dictionary<string, Archiving.Archive>(StringComparer.OrdinalIgnoreCase);
        public Database(string name) { Name = name; Engines = new DatabaseEngines(); }
        public string Name { get; }
        public DatabaseEngines Engines { get; }

        internal ItemData Data(Guid id) { lock (Sync) return Store.TryGetValue(id, out var d) ? d : null; }
        internal List<ItemData> ChildrenOf(Guid id) { lock (Sync) return Store.Values.Where(d => d.ParentId == id && d.Id != id).ToList(); }

        public Item GetRootItem() => GetItem("/sitecore");
        public Item GetItem(ID id) => GetItem(id, Context.Language);
        public Item GetItem(ID id, Language language) => Wrap(Data(id.Guid), language, 0);
        public Item GetItem(ID id, Language language, Version version)
        {
            var data = Data(id.Guid); if (data == null) return null;
            if (version.Number == 0) return Wrap(data, language, 0);
            lock (Sync) return data.Versions.TryGetValue(language.Name, out var list) && list.Count >= version.Number ? new Item(this, data, language, version.Number) : null;
        }
        public Item GetItem(string pathOrId)
        {
            if (string.IsNullOrWhiteSpace(pathOrId)) return null;
            if (Guid.TryParse(pathOrId, out var id)) return GetItem(new ID(id));
            var names = pathOrId.Trim('/').Split('/');
            ItemData current;
            lock (Sync)
            {
                current = Store.Values.FirstOrDefault(d => d.ParentId == Guid.Empty && string.Equals(d.Name, names[0], StringComparison.OrdinalIgnoreCase));
                foreach (var name in names.Skip(1))
                {
                    if (current == null) return null;
                    var parent = current.Id;
                    current = Store.Values.Where(d => d.ParentId == parent && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)).OrderBy(d => Item.SortKey(this, d)).FirstOrDefault();
                }
            }
            return Wrap(current, Context.Language, 0);
        }
        private Item Wrap(ItemData data, Language language, int version)
        {
            if (data == null) return null;
            lock (Sync) return new Item(this, data, language, version != 0 ? version : data.Versions.TryGetValue(language.Name, out var list) ? list.Count : 0);
        }

        /// <summary>The fast query DeepAudit sends: descendants of a path whose field equals a value.</summary>
        public Item[] SelectItems(string query)
        {
            var m = System.Text.RegularExpressions.Regex.Match(query, @"^(fast:)?(?<path>/[^\[]*?)//\*\[@(?<field>[^=]+)='(?<value>[^']*)'\]$");
            if (!m.Success) throw new NotSupportedException("Query not supported: " + query);
            var root = GetItem(m.Groups["path"].Value);
            // Compares through the item's indexer, so a field that has only a standard value in
            // Sitecore never matches here.
            return root == null ? new Item[0] : root.Axes.GetDescendants().Where(i => i[m.Groups["field"].Value] == m.Groups["value"].Value).ToArray();
        }

        // ---- field definitions ----
        internal static readonly Guid TypeField = new Guid("5e0c2ba1-0003-4d6a-9c11-7a1f00000001");
        internal static readonly Guid SharedField = new Guid("5e0c2ba1-0003-4d6a-9c11-7a1f00000002");
        internal List<FieldDefinition> Definitions(Guid templateId)
        {
            var result = new List<FieldDefinition>(); var seen = new HashSet<Guid>();
            void Walk(Guid id)
            {
                if (!seen.Add(id)) return;
                var template = Data(id); if (template == null) return;
                foreach (var field in Descendants(id).Where(d => d.TemplateId == TemplateIDs.TemplateField.Guid))
                    result.Add(new FieldDefinition { Id = field.Id, Name = field.Name, Type = Raw(field, TypeField) ?? "", Shared = Raw(field, SharedField) == "1" });
                foreach (var baseId in (Raw(template, FieldIDs.BaseTemplate.Guid) ?? "").Split('|').Where(s => Guid.TryParse(s, out _))) Walk(Guid.Parse(baseId));
                if (id != TemplateIDs.StandardTemplate.Guid) Walk(TemplateIDs.StandardTemplate.Guid);
            }
            Walk(templateId);
            return result;
        }
        internal IEnumerable<ItemData> Descendants(Guid id) { foreach (var child in ChildrenOf(id)) { yield return child; foreach (var d in Descendants(child.Id)) yield return d; } }
        internal string Raw(ItemData data, Guid field)
        {
            lock (Sync)
            {
                if (data.Shared.TryGetValue(field, out var v)) return v;
                var version = data.Versions.TryGetValue("en", out var list) ? list.LastOrDefault() : data.Versions.Values.SelectMany(l => l).LastOrDefault();
                return version != null && version.TryGetValue(field, out v) ? v : null;
            }
        }
        /// <summary>An undefined field name still gets a stable id of its own.</summary>
        internal static Guid NameId(string name) { using (var md5 = MD5.Create()) return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("field:" + name.ToLowerInvariant()))); }
    }

    public sealed class DatabaseEngines { public DataEngine DataEngine { get; } = new DataEngine(); }

    namespace Managers
    {
        public static class ItemManager
        {
            public static Item AddFromTemplate(string name, ID templateId, Item destination, ID newId)
            {
                var command = new Engines.DataCommands.AddFromTemplateCommand { Destination = destination, ItemName = name, TemplateId = templateId, NewId = newId };
                return destination.Database.Engines.DataEngine.Run(command, () => destination.CreateChild(name, templateId, newId));
            }
        }
    }

    namespace Archiving
    {
        public sealed class ArchiveEntry
        {
            public Guid ArchivalId { get; set; }
            public ID ItemId { get; set; }
            public string OriginalLocation { get; set; }
        }
        /// <summary>A database's archive, such as the recycle bin.</summary>
        public sealed class Archive
        {
            private readonly List<ArchiveEntry> entries = new List<ArchiveEntry>();
            /// <summary>
            /// Nothing here adds entries, so every page comes back empty. In Sitecore the recycle
            /// bin fills as items are recycled.
            /// </summary>
            public IEnumerable<ArchiveEntry> GetEntries(int pageIndex, int pageSize) { lock (entries) return entries.Skip(pageIndex * pageSize).Take(pageSize).ToList(); }
            public void RemoveEntries(ID archivalId) { lock (entries) entries.RemoveAll(e => e.ArchivalId == archivalId.Guid); }
        }
        public static class ArchiveManager
        {
            public static Archive GetArchive(string name, Database database)
            {
                // Only recyclebin gives an archive. Any other name, even Sitecore's own archive,
                // gives null.
                if (!string.Equals(name, "recyclebin", StringComparison.OrdinalIgnoreCase)) return null;
                lock (database.Archives) return database.Archives.TryGetValue(name, out var a) ? a : database.Archives[name] = new Archive();
            }
        }
    }

    /// <summary>Loads item files: {"items":[{"id","path","template","fields":{..},"versions":[{"language","fields"}]}]}.</summary>
    public static class ItemFiles
    {
        public static void Load(Database database, string file)
        {
            var items = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["items"];
            var pending = new List<(ItemData, Newtonsoft.Json.Linq.JObject)>();
            lock (database.Sync)
            {
                foreach (Newtonsoft.Json.Linq.JObject entry in items)
                {
                    var path = ((string)entry["path"]).TrimEnd('/');
                    var index = path.LastIndexOf('/');
                    var parent = index <= 0 ? null : database.GetItem(path.Substring(0, index)) ?? throw new InvalidDataException("Parent missing for " + path + " in " + file);
                    var template = (string)entry["template"];
                    var templateId = Guid.TryParse(template, out var t) ? t : database.GetItem(template)?.ID.Guid ?? throw new InvalidDataException("Template missing for " + path + ": " + template);
                    var data = new ItemData { Id = entry["id"] == null ? Guid.NewGuid() : Guid.Parse((string)entry["id"]), Name = path.Substring(index + 1), ParentId = parent?.ID.Guid ?? Guid.Empty, TemplateId = templateId };
                    if (database.Store.ContainsKey(data.Id)) throw new InvalidDataException("Duplicate item id " + data.Id + " in " + file);
                    data.Versions["en"] = new List<Dictionary<Guid, string>> { new Dictionary<Guid, string>() };
                    database.Store[data.Id] = data;
                    pending.Add((data, entry));
                }
            }
            // Field names resolve once every template of the file is in place.
            foreach (var (data, entry) in pending.OrderBy(p => p.Item1.TemplateId == TemplateIDs.TemplateField.Guid ? 0 : 1))
            {
                var definitions = database.Definitions(data.TemplateId);
                void Put(Dictionary<Guid, string> version, Newtonsoft.Json.Linq.JObject fields)
                {
                    foreach (var field in fields?.Properties() ?? Enumerable.Empty<Newtonsoft.Json.Linq.JProperty>())
                    {
                        var definition = definitions.FirstOrDefault(d => string.Equals(d.Name, field.Name, StringComparison.OrdinalIgnoreCase));
                        var id = definition?.Id ?? Database.NameId(field.Name);
                        var value = field.Value.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)field.Value : field.Value.ToString(Newtonsoft.Json.Formatting.None);
                        if (definition?.Shared == true) data.Shared[id] = value; else version[id] = value;
                    }
                }
                lock (database.Sync)
                {
                    Put(data.Versions["en"][0], (Newtonsoft.Json.Linq.JObject)entry["fields"]);
                    foreach (Newtonsoft.Json.Linq.JObject version in (Newtonsoft.Json.Linq.JArray)entry["versions"] ?? new Newtonsoft.Json.Linq.JArray())
                    {
                        var language = (string)version["language"] ?? "en";
                        if (!data.Versions.TryGetValue(language, out var list)) data.Versions[language] = list = new List<Dictionary<Guid, string>>();
                        var values = new Dictionary<Guid, string>(); list.Add(values); Put(values, (Newtonsoft.Json.Linq.JObject)version["fields"]);
                    }
                }
            }
        }
    }
}
