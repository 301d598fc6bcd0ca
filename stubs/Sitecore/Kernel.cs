/*
 * Stand-in for the Sitecore CMS API that the module and the platform stand-in call: ids,
 * languages, versions, settings, databases, the current user and security switching. The CMS
 * can't be had here; everything lives in memory (see Items.cs for the item store).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Sitecore.Data;
using Sitecore.Globalization;
using Sitecore.Security.Accounts;

namespace Sitecore
{
    public static class Context
    {
        private static readonly AsyncLocal<User> user = new AsyncLocal<User>();
        /// <summary>The signed-in user of this request; anonymous when nobody signed in.</summary>
        public static User User { get => user.Value ?? User.FromName(@"extranet\Anonymous", false); set => user.Value = value; }
        /// <summary>
        /// Always English, unlike Sitecore, where the context language follows the site and
        /// request.
        /// </summary>
        public static Language Language => Language.Parse("en");
    }

    public static class FieldIDs
    {
        /// <summary>
        /// These ids are this stub's own, not Sitecore's, so field ids copied from a real instance
        /// won't match them.
        /// </summary>
        public static readonly ID Security = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F00000001}");
        public static readonly ID Updated = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F00000002}");
        public static readonly ID UpdatedBy = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F00000003}");
        public static readonly ID Revision = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F00000004}");
        public static readonly ID Created = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F00000005}");
        public static readonly ID CreatedBy = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F00000006}");
        public static readonly ID Workflow = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F00000007}");
        public static readonly ID WorkflowState = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F00000008}");
        public static readonly ID DefaultWorkflow = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F00000009}");
        public static readonly ID Sortorder = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F0000000A}");
        public static readonly ID BaseTemplate = new ID("{5E0C2BA1-0001-4D6A-9C11-7A1F0000000B}");
    }

    public static class TemplateIDs
    {
        public static readonly ID StandardTemplate = new ID("{5E0C2BA1-0002-4D6A-9C11-7A1F00000001}");
        public static readonly ID Template = new ID("{5E0C2BA1-0002-4D6A-9C11-7A1F00000002}");
        public static readonly ID TemplateSection = new ID("{5E0C2BA1-0002-4D6A-9C11-7A1F00000003}");
        public static readonly ID TemplateField = new ID("{5E0C2BA1-0002-4D6A-9C11-7A1F00000004}");
        public static readonly ID Folder = new ID("{5E0C2BA1-0002-4D6A-9C11-7A1F00000005}");
        public static readonly ID MediaFolder = new ID("{5E0C2BA1-0002-4D6A-9C11-7A1F00000006}");
        public static readonly ID WorkflowState = new ID("{5E0C2BA1-0002-4D6A-9C11-7A1F00000007}");
        public static readonly ID WorkflowCommand = new ID("{5E0C2BA1-0002-4D6A-9C11-7A1F00000008}");
    }

    public static class Globals
    {
        public static readonly Links.LinkDatabase LinkDatabase = new Links.LinkDatabase();
    }
}

namespace Sitecore.Links
{
    /// <summary>Which items each item's fields point at, kept as the item's references.</summary>
    public sealed class LinkDatabase
    {
        private readonly Dictionary<Guid, Guid[]> references = new Dictionary<Guid, Guid[]>();
        /// <summary>
        /// Counts any guid-shaped text in any field as a reference, whatever the field's type.
        /// Sitecore reads links according to each field's type.
        /// </summary>
        public void UpdateReferences(Data.Items.Item item)
        {
            item.Fields.ReadAll();
            var ids = item.Fields.SelectMany(f => System.Text.RegularExpressions.Regex.Matches(f.Value ?? "", "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}").Cast<System.Text.RegularExpressions.Match>()).Select(m => Guid.Parse(m.Value)).Distinct().ToArray();
            lock (references) references[item.ID.Guid] = ids;
        }
    }
}

namespace Sitecore.Data
{
    public sealed class ID : IEquatable<ID>
    {
        public ID(Guid guid) { Guid = guid; }
        public ID(string text) : this(System.Guid.Parse(text)) { }
        public Guid Guid { get; }
        public static ID NewID => new ID(System.Guid.NewGuid());
        public static bool IsID(string text) => System.Guid.TryParse(text, out _);
        public bool Equals(ID other) => !(other is null) && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as ID);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(ID a, ID b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ID a, ID b) => !(a == b);
        public override string ToString() => "{" + Guid.ToString("D").ToUpperInvariant() + "}";
    }

    public sealed class TemplateID
    {
        public TemplateID(ID id) { ID = id; }
        public ID ID { get; }
    }

    public sealed class Version
    {
        private Version(int number) { Number = number; }
        public int Number { get; }
        public static readonly Version Latest = new Version(0);
        public static Version Parse(string text) => new Version(int.Parse(text, System.Globalization.CultureInfo.InvariantCulture));
        public static Version Parse(int number) => new Version(number);
        public override string ToString() => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is Version v && v.Number == Number;
        public override int GetHashCode() => Number;
    }
}

namespace Sitecore.Globalization
{
    public sealed class Language
    {
        private Language(string name) { Name = name; }
        public string Name { get; }
        public static Language Parse(string name) => TryParse(name, out var language) ? language : throw new ArgumentException("Invalid language: " + name);
        public static bool TryParse(string name, out Language language)
        {
            language = null;
            if (string.IsNullOrWhiteSpace(name) || name == "*") return false;
            try { System.Globalization.CultureInfo.GetCultureInfo(name); } catch (System.Globalization.CultureNotFoundException) { return false; }
            language = new Language(name); return true;
        }
        public override bool Equals(object obj) => obj is Language l && string.Equals(l.Name, Name, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => Name.ToLowerInvariant().GetHashCode();
        public override string ToString() => Name;
    }
}

namespace Sitecore.Configuration
{
    /// <summary>Settings from the site's configuration: the include files' &lt;setting&gt; elements, loaded by the site at start.</summary>
    public static class Settings
    {
        private static readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static void Load(XElement configuration)
        {
            lock (values) foreach (var setting in configuration.Descendants("setting").Where(e => e.Attribute("name") != null))
                values[(string)setting.Attribute("name")] = (string)setting.Attribute("value") ?? setting.Value;
        }
        public static void Set(string name, string value) { lock (values) { if (value == null) values.Remove(name); else values[name] = value; } }
        public static string GetSetting(string name) => GetSetting(name, "");
        public static string GetSetting(string name, string defaultValue) { lock (values) return values.TryGetValue(name, out var v) ? v : defaultValue; }
        public static bool GetBoolSetting(string name, bool defaultValue) => bool.TryParse(GetSetting(name, null), out var v) ? v : defaultValue;
        public static int GetIntSetting(string name, int defaultValue) => int.TryParse(GetSetting(name, null), out var v) ? v : defaultValue;
    }

    public static class Factory
    {
        private static readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        public static Database GetDatabase(string name) => GetDatabase(name, true);
        public static Database GetDatabase(string name, bool assert)
        {
            lock (databases)
            {
                // Only master is created, on first request. Any other name gives null, or throws
                // when assert is true, where Sitecore gives each configured database.
                if (!databases.TryGetValue(name ?? "", out var database) && name == "master") databases[name] = database = new Database(name);
                if (database == null && assert) throw new InvalidOperationException("Could not find database: " + name);
                return database;
            }
        }
    }
}

namespace Sitecore.SecurityModel
{
    /// <summary>Switches item security off for its lifetime (the stand-in enforces none).</summary>
    public sealed class SecurityDisabler : IDisposable
    {
        private static readonly AsyncLocal<int> depth = new AsyncLocal<int>();
        public SecurityDisabler() { depth.Value++; }
        public static bool Active => depth.Value > 0;
        public void Dispose() { depth.Value--; }
    }
}

namespace Sitecore.Pipelines
{
    public class PipelineArgs { }
}

namespace Sitecore.DependencyInjection
{
    public interface IServicesConfigurator
    {
        void Configure(Microsoft.Extensions.DependencyInjection.IServiceCollection serviceCollection);
    }
}

namespace Sitecore.Diagnostics
{
    public static class Log
    {
        /// <summary>
        /// Writes to standard error and ignores owner, unlike Sitecore, which writes to its log
        /// files.
        /// </summary>
        public static void Info(string message, object owner) => Console.Error.WriteLine("INFO " + message);
    }
}

namespace Sitecore.Workflows
{
    public interface IWorkflow { string WorkflowID { get; } }
    public sealed class WorkflowCommand
    {
        public WorkflowCommand(string commandId, string displayName) { CommandID = commandId; DisplayName = displayName; }
        public string CommandID { get; }
        public string DisplayName { get; }
    }
    /// <summary>The workflow an item's __Workflow field names.</summary>
    public sealed class Workflow : IWorkflow
    {
        public Workflow(string workflowId) { WorkflowID = workflowId; }
        public string WorkflowID { get; }
    }
}
