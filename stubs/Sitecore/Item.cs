/*
 * Stand-in for Sitecore's Item and the objects hanging off it (fields, paths, axes, versions,
 * editing, appearance, security, children, template). An Item is one language version of an item
 * in the in-memory database; every change goes through the data engine's events (Engines.cs).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sitecore.Data.Engines.DataCommands;
using Sitecore.Globalization;
using Sitecore.Security.AccessControl;
using Sitecore.Data.Fields;

namespace Sitecore.Data.Items
{
    public class Item
    {
        internal readonly ItemData Data;
        private Dictionary<Guid, string> pending;
        internal Item(Database database, ItemData data, Language language, int version) { Database = database; Data = data; Language = language; VersionNumber = version; }
        internal int VersionNumber;

        public Database Database { get; }
        public ID ID => new ID(Data.Id);
        public string Name => Data.Name;
        public ID ParentID => new ID(Data.ParentId);
        public Item Parent => Data.ParentId == Guid.Empty ? null : Database.GetItem(ParentID, Language);
        public ID TemplateID => new ID(Data.TemplateId);
        public TemplateItem Template { get { var t = Database.GetItem(TemplateID); return t == null ? null : new TemplateItem(t); } }
        public string TemplateName => Database.Data(Data.TemplateId)?.Name ?? "";
        public Language Language { get; }
        public Version Version => Version.Parse(VersionNumber);
        public ItemPaths Paths => new ItemPaths(this);
        public ItemAxes Axes => new ItemAxes(this);
        public ChildList Children => new ChildList(Database.ChildrenOf(Data.Id).OrderBy(d => SortKey(Database, d)).Select(d => Database.GetItem(new ID(d.Id), Language)).ToList());
        public FieldCollection Fields => new FieldCollection(this);
        public ItemVersions Versions => new ItemVersions(this);
        public ItemEditing Editing => new ItemEditing(this);
        public ItemAppearance Appearance => new ItemAppearance(this);
        public ItemSecurity Security => new ItemSecurity(this);

        internal static (int, string) SortKey(Database database, ItemData data) => (int.TryParse(database.Raw(data, FieldIDs.Sortorder.Guid), out var n) ? n : 0, data.Name);

        internal List<FieldDefinition> Definitions => Database.Definitions(Data.TemplateId);
        internal Guid FieldId(string name)
        {
            if (Guid.TryParse(name, out var id)) return id;
            return Definitions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ?? Database.NameId(name);
        }
        internal Dictionary<Guid, string> VersionValues => VersionNumber > 0 && Data.Versions.TryGetValue(Language.Name, out var list) && list.Count >= VersionNumber ? list[VersionNumber - 1] : null;
        /// <summary>The value this version holds itself, or null.</summary>
        internal string Own(Guid field)
        {
            lock (Database.Sync)
            {
                if (pending != null && pending.TryGetValue(field, out var p)) return p;
                var values = VersionValues;
                if (values != null && values.TryGetValue(field, out var v)) return v;
                return Data.Shared.TryGetValue(field, out v) ? v : null;
            }
        }

        /// <summary>
        /// Reads only a pending, version or shared value, and gives "" when none is stored. Unlike
        /// Sitecore, this stub never falls back to the template's standard value.
        /// </summary>
        public string this[string fieldName] { get => Own(FieldId(fieldName)) ?? ""; set => Set(FieldId(fieldName), value); }
        public string this[ID fieldId] { get => Own(fieldId.Guid) ?? ""; set => Set(fieldId.Guid, value); }
        private void Set(Guid field, string value)
        {
            if (pending == null) throw new InvalidOperationException("Item " + Paths.FullPath + " is not in editing mode.");
            // A null value leaves the version without a value of its own.
            pending[field] = value;
        }

        internal void BeginEdit() { pending = pending ?? new Dictionary<Guid, string>(); }
        /// <summary>
        /// Keeps only values that differ from what the item already reads, then stamps __Updated
        /// and __Updated by. Sitecore's save also sets a new __Revision, which this stub leaves
        /// alone.
        /// </summary>
        internal void EndEdit()
        {
            var changes = pending; pending = null;
            if (changes == null) return;
            changes = changes.Where(c => Own(c.Key) != c.Value).ToDictionary(c => c.Key, c => c.Value);
            if (changes.Count == 0) return;
            var definitions = Definitions;
            var command = new SaveItemCommand { Item = this, Changes = new ItemChanges(changes.Select(c => new FieldChange(new ID(c.Key), definitions.FirstOrDefault(d => d.Id == c.Key), c.Value)).ToList()) };
            Database.Engines.DataEngine.Run(command, () =>
            {
                lock (Database.Sync)
                {
                    foreach (var change in changes) Write(change.Key, change.Value, definitions);
                    Write(FieldIDs.Updated.Guid, DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ"), definitions);
                    Write(FieldIDs.UpdatedBy.Guid, Context.User.Name, definitions);
                }
                return this;
            });
        }
        private void Write(Guid field, string value, List<FieldDefinition> definitions)
        {
            var values = VersionValues;
            // A field is either shared or stored per version here. Sitecore's unversioned fields,
            // shared by all versions of one language, have no place of their own in this stub.
            if (values == null || definitions.Any(d => d.Id == field && d.Shared)) { Data.Shared[field] = value; if (values != null) values.Remove(field); }
            else values[field] = value;
        }

        internal Item CreateChild(string name, ID templateId, ID id)
        {
            var data = new ItemData { Id = id.Guid, Name = name, ParentId = Data.Id, TemplateId = templateId.Guid };
            data.Versions[Language.Name] = new List<Dictionary<Guid, string>> { new Dictionary<Guid, string> { [FieldIDs.Created.Guid] = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ"), [FieldIDs.CreatedBy.Guid] = Context.User.Name } };
            lock (Database.Sync) { if (Database.Store.ContainsKey(id.Guid)) throw new InvalidOperationException("An item with id " + id + " already exists."); Database.Store[id.Guid] = data; }
            return Database.GetItem(id, Language);
        }

        public Item Add(string name, TemplateID template)
        {
            var command = new CreateItemCommand { Destination = this, ItemName = name, TemplateId = template.ID };
            return Database.Engines.DataEngine.Run(command, () => CreateChild(name, template.ID, ID.NewID));
        }

        public Item CopyTo(Item destination, string copyName)
        {
            var command = new CopyItemCommand { Source = this, Destination = destination, CopyName = copyName };
            return Database.Engines.DataEngine.Run(command, () =>
            {
                var root = Guid.NewGuid();
                lock (Database.Sync)
                {
                    void Copy(ItemData source, Guid id, Guid parent, string name)
                    {
                        var children = Database.Store.Values.Where(d => d.ParentId == source.Id).ToList();
                        Database.Store[id] = source.Clone(id, parent, name);
                        foreach (var child in children) Copy(child, Guid.NewGuid(), id, child.Name);
                    }
                    Copy(Data, root, destination.Data.Id, copyName);
                }
                return Database.GetItem(new ID(root), Language);
            });
        }

        public void Delete()
        {
            Database.Engines.DataEngine.Run(new DeleteItemCommand { Item = this }, () =>
            {
                lock (Database.Sync) foreach (var id in new[] { Data.Id }.Concat(Database.Descendants(Data.Id).Select(d => d.Id)).ToList()) Database.Store.Remove(id);
                return this;
            });
        }

        internal Item AddVersion()
        {
            return Database.Engines.DataEngine.Run(new AddVersionCommand { Item = this }, () =>
            {
                lock (Database.Sync)
                {
                    if (!Data.Versions.TryGetValue(Language.Name, out var list)) Data.Versions[Language.Name] = list = new List<Dictionary<Guid, string>>();
                    list.Add(list.Count == 0 ? new Dictionary<Guid, string>() : new Dictionary<Guid, string>(list.Last()));
                    return new Item(Database, Data, Language, list.Count);
                }
            });
        }
    }

    public sealed class TemplateItem
    {
        private readonly Item item;
        public TemplateItem(Item item) { this.item = item; }
        public ID ID => item.ID;
        public string Name => item.Name;
        public TemplateItem[] BaseTemplates => (item[FieldIDs.BaseTemplate] ?? "").Split('|').Where(ID.IsID).Select(s => item.Database.GetItem(new ID(s))).Where(i => i != null).Select(i => new TemplateItem(i)).ToArray();
    }

    public sealed class ItemPaths
    {
        private readonly Item item;
        internal ItemPaths(Item item) { this.item = item; }
        public string FullPath
        {
            get
            {
                var names = new List<string>(); var data = item.Data;
                while (data != null) { names.Insert(0, data.Name); data = data.ParentId == Guid.Empty ? null : item.Database.Data(data.ParentId); }
                return "/" + string.Join("/", names);
            }
        }
    }

    public sealed class ItemAxes
    {
        private readonly Item item;
        internal ItemAxes(Item item) { this.item = item; }
        public Item[] GetDescendants()
        {
            var all = new List<Item>();
            void Walk(Item parent) { foreach (Item child in parent.Children) { all.Add(child); Walk(child); } }
            Walk(item); return all.ToArray();
        }
    }

    public sealed class ChildList : IEnumerable<Item>
    {
        private readonly List<Item> items;
        internal ChildList(List<Item> items) { this.items = items; }
        public int Count => items.Count;
        public Item this[string name] => items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<Item> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ItemVersions
    {
        private readonly Item item;
        internal ItemVersions(Item item) { this.item = item; }
        public int Count { get { lock (item.Database.Sync) return item.Data.Versions.TryGetValue(item.Language.Name, out var list) ? list.Count : 0; } }
        public Item[] GetVersions(bool includeAllLanguages)
        {
            lock (item.Database.Sync)
                return item.Data.Versions.Where(p => includeAllLanguages || string.Equals(p.Key, item.Language.Name, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(p => Enumerable.Range(1, p.Value.Count).Select(n => new Item(item.Database, item.Data, Language.Parse(p.Key), n))).ToArray();
        }
        public Item AddVersion() => item.AddVersion();
    }

    public sealed class ItemEditing
    {
        private readonly Item item;
        internal ItemEditing(Item item) { this.item = item; }
        public void BeginEdit() => item.BeginEdit();
        /// <summary>
        /// Returns nothing, unlike Sitecore's EndEdit, which returns a bool.
        /// </summary>
        public void EndEdit() => item.EndEdit();
    }

    public sealed class ItemAppearance
    {
        private readonly Item item;
        internal ItemAppearance(Item item) { this.item = item; }
        public int Sortorder => int.TryParse(item[FieldIDs.Sortorder], out var n) ? n : 0;
    }

    public sealed class ItemSecurity
    {
        private readonly Item item;
        internal ItemSecurity(Item item) { this.item = item; }
        public AccessRuleCollection GetAccessRules() => AccessRuleCollection.Parse(item[FieldIDs.Security]);
        /// <summary>Writes the rules into the item's __Security field, through a save.</summary>
        public void SetAccessRules(AccessRuleCollection rules) { item.BeginEdit(); item[FieldIDs.Security] = rules.ToString(); item.EndEdit(); }
    }

    public sealed class FieldChange
    {
        internal FieldChange(ID id, FieldDefinition definition, string value) { FieldID = id; Definition = definition == null ? null : new TemplateFieldItem(definition.Name); Value = value; }
        public ID FieldID { get; }
        public TemplateFieldItem Definition { get; }
        public string Value { get; }
    }
    public sealed class TemplateFieldItem { internal TemplateFieldItem(string name) { Name = name; } public string Name { get; } }

    public sealed class ItemChanges
    {
        internal ItemChanges(List<FieldChange> changes) { FieldChanges = new FieldChangeList(changes); }
        public FieldChangeList FieldChanges { get; }
    }
    public sealed class FieldChangeList : IEnumerable
    {
        private readonly List<FieldChange> changes;
        internal FieldChangeList(List<FieldChange> changes) { this.changes = changes; }
        public int Count => changes.Count;
        public IEnumerator GetEnumerator() => changes.GetEnumerator();
    }
}

namespace Sitecore.Data.Fields
{
    using Sitecore.Data.Items;

    public sealed class Field
    {
        private readonly Item item;
        internal Field(Item item, Guid id, string name, string type) { this.item = item; ID = new ID(id); Name = name; Type = type ?? ""; }
        public ID ID { get; }
        public string Name { get; }
        public string Type { get; }
        /// <summary>
        /// Like the indexer, gives "" rather than Sitecore's standard value when the version holds
        /// none of its own.
        /// </summary>
        public string Value => item.Own(ID.Guid) ?? "";
        /// <summary>
        /// allowStandardValue is ignored. With no own value this gives "" or null, never the
        /// template's standard value as Sitecore can.
        /// </summary>
        public string GetValue(bool allowStandardValue, bool allowDefaultValue) => item.Own(ID.Guid) ?? (allowDefaultValue ? "" : null);
        /// <summary>A blob field holds its bytes as base64 text.</summary>
        public Stream GetBlobStream() { var v = item.Own(ID.Guid); return string.IsNullOrEmpty(v) ? null : new MemoryStream(Convert.FromBase64String(v)); }
    }

    public sealed class FieldCollection : IEnumerable<Field>
    {
        private readonly Item item;
        internal FieldCollection(Item item) { this.item = item; }
        /// <summary>
        /// Does nothing here, because enumeration already yields a field for every definition of
        /// the template and its bases. In Sitecore those fields appear only after ReadAll.
        /// </summary>
        public void ReadAll() { }
        public Field this[string name]
        {
            get
            {
                var definition = item.Definitions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                if (definition != null) return new Field(item, definition.Id, definition.Name, definition.Type);
                var id = Database.NameId(name);
                // A name no template defines still gives a field when a value is stored under its
                // name-derived id. Sitecore gives null for a field the template doesn't define.
                return item.Own(id) == null ? null : new Field(item, id, name, "");
            }
        }
        public Field this[ID id] { get { var d = item.Definitions.FirstOrDefault(x => x.Id == id.Guid); return d == null ? null : new Field(item, d.Id, d.Name, d.Type); } }
        public IEnumerator<Field> GetEnumerator()
        {
            var definitions = item.Definitions;
            return definitions.Select(d => new Field(item, d.Id, d.Name, d.Type)).GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
