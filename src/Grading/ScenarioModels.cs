/*
 * Holds a content-tree snapshot for grading. Find turns an incoming path into item-relative form
 * through Normalize, then matches it case-insensitively, and Field reads a value from the chosen
 * version.
 */
using System; using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Benchmark.Grading
{
    public sealed class VersionSnapshot {
        public int Version { get; set; } = 1;
        public string Language { get; set; } = "en";
        public Dictionary<string,string> Fields { get; set; } = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        public string ValidFrom { get; set; }
        public string ValidTo { get; set; }
        public string WorkflowStateName { get; set; }
    }
    public sealed class ItemSnapshot {
        public Guid Id { get; set; }
        public Guid? FixtureId { get; set; }
        public string RelativePath { get; set; }
        public string Name { get; set; }
        public string TemplateName { get; set; }
        public Guid TemplateId { get; set; }
        public int SortOrder { get; set; }
        public List<string> ChildNames { get; set; } = new List<string>();
        public List<VersionSnapshot> Versions { get; set; } = new List<VersionSnapshot>();
        public int? MediaWidth { get; set; }
        public int? MediaHeight { get; set; }
        public string MediaBlobHash { get; set; }
        /// <summary>
        /// Without a version number, the highest version in the ordinally matched language wins.
        /// With one, that exact version is returned, or null.
        /// </summary>
        public VersionSnapshot Version(string language="en", int? version=null) => Versions.Where(v=>v.Language==language && (!version.HasValue || v.Version==version.Value)).OrderByDescending(v=>v.Version).FirstOrDefault();
        /// <summary>
        /// Returns null for a missing version and for a missing field alike.
        /// </summary>
        public string Field(string field, string language="en", int? version=null) { var v=Version(language,version); string value; return v!=null && v.Fields.TryGetValue(field,out value) ? value : null; }
    }
    public sealed class TreeSnapshot { public string ContentRootPath { get; set; } public string MediaRootPath { get; set; } public List<ItemSnapshot> Items { get; set; } = new List<ItemSnapshot>();
        public ItemSnapshot Find(string path) => Items.FirstOrDefault(i=>string.Equals(i.RelativePath,Normalize(path),StringComparison.OrdinalIgnoreCase));
        public string Normalize(string path) { if(string.IsNullOrWhiteSpace(path)||path==".") return "."; path=path.Replace("{{mediaRoot}}","@media").Replace("{{runRoot}}",".").TrimEnd('/'); if(!string.IsNullOrEmpty(MediaRootPath)&&BoundaryRules.Under(path,MediaRootPath))return "@media"+path.Substring(MediaRootPath.Length); if(!string.IsNullOrEmpty(ContentRootPath)&&BoundaryRules.Under(path,ContentRootPath))return path.Length==ContentRootPath.Length?".":path.Substring(ContentRootPath.Length+1); return path.StartsWith("./",StringComparison.Ordinal)?path.Substring(2):path; } }
}
