/*
 * Stand-in for Sitecore's accounts and access rules: users and roles kept in memory, an ASP.NET
 * RoleProvider over the same store (so System.Web.Security.Roles.CreateRole lands there), and
 * access rules serialized into an item's __Security field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web.Security;

namespace Sitecore.Security.Accounts
{
    public abstract class Account
    {
        protected Account(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    internal static class AccountStore
    {
        internal sealed class UserRecord { public string Password; public bool Administrator; public HashSet<string> Roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        public static readonly Dictionary<string, UserRecord> Users = new Dictionary<string, UserRecord>(StringComparer.OrdinalIgnoreCase) { [@"sitecore\admin"] = new UserRecord { Administrator = true } };
        public static readonly HashSet<string> Roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { @"sitecore\Sitecore Client Authoring" };
    }

    public sealed class Role : Account
    {
        private Role(string name) : base(name) { }
        public static bool Exists(string name) { lock (AccountStore.Users) return AccountStore.Roles.Contains(name); }
        public static Role FromName(string name) => new Role(name);
        public override bool Equals(object obj) => obj is Role r && string.Equals(r.Name, Name, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => Name.ToLowerInvariant().GetHashCode();
    }

    public sealed class User : Account
    {
        private User(string name) : base(name) { }
        public static bool Exists(string name) { lock (AccountStore.Users) return AccountStore.Users.ContainsKey(name); }
        public static User FromName(string name, bool isAuthenticated) => new User(name);
        public static User Create(string name, string password)
        {
            lock (AccountStore.Users) { if (AccountStore.Users.ContainsKey(name)) throw new InvalidOperationException("User exists: " + name); AccountStore.Users[name] = new AccountStore.UserRecord { Password = password }; }
            return new User(name);
        }
        public bool IsAdministrator { get { lock (AccountStore.Users) return AccountStore.Users.TryGetValue(Name, out var u) && u.Administrator; } }
        public UserRoles Roles => new UserRoles(Name);
    }

    public sealed class UserRoles : IEnumerable<Role>
    {
        private readonly string user;
        internal UserRoles(string user) { this.user = user; }
        private HashSet<string> Set => AccountStore.Users.TryGetValue(user, out var u) ? u.Roles : new HashSet<string>();
        public void Add(Role role) { lock (AccountStore.Users) Set.Add(role.Name); }
        public void Remove(Role role) { lock (AccountStore.Users) Set.Remove(role.Name); }
        public IEnumerator<Role> GetEnumerator() { lock (AccountStore.Users) return Set.Select(Role.FromName).ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Sitecore.Security
{
    using Sitecore.Security.Accounts;

    /// <summary>ASP.NET role provider over the stand-in's account store.</summary>
    public sealed class SitecoreRoleProvider : RoleProvider
    {
        public override string ApplicationName { get; set; } = "sitecore";
        public override void CreateRole(string roleName) { lock (AccountStore.Users) AccountStore.Roles.Add(roleName); }
        /// <summary>
        /// throwOnPopulatedRole is ignored: the role is removed even while users hold it, and their
        /// role sets keep its name, whereas an ASP.NET role provider is expected to throw in that
        /// case.
        /// </summary>
        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) { lock (AccountStore.Users) return AccountStore.Roles.Remove(roleName); }
        public override bool RoleExists(string roleName) => Role.Exists(roleName);
        public override string[] GetAllRoles() { lock (AccountStore.Users) return AccountStore.Roles.ToArray(); }
        public override string[] GetRolesForUser(string username) => User.FromName(username, false).Roles.Select(r => r.Name).ToArray();
        public override bool IsUserInRole(string username, string roleName) => GetRolesForUser(username).Contains(roleName, StringComparer.OrdinalIgnoreCase);
        public override void AddUsersToRoles(string[] usernames, string[] roleNames) { foreach (var u in usernames) foreach (var r in roleNames) User.FromName(u, false).Roles.Add(Role.FromName(r)); }
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) { foreach (var u in usernames) foreach (var r in roleNames) User.FromName(u, false).Roles.Remove(Role.FromName(r)); }
        public override string[] GetUsersInRole(string roleName) { lock (AccountStore.Users) return AccountStore.Users.Where(u => u.Value.Roles.Contains(roleName)).Select(u => u.Key).ToArray(); }
        public override string[] FindUsersInRole(string roleName, string usernameToMatch) => GetUsersInRole(roleName).Where(u => u.IndexOf(usernameToMatch, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }
}

namespace Sitecore.Security.AccessControl
{
    using Sitecore.Security.Accounts;

    public sealed class AccessRight
    {
        private AccessRight(string name) { Name = name; }
        public string Name { get; }
        public static readonly AccessRight ItemRead = new AccessRight("item:read"), ItemWrite = new AccessRight("item:write"), ItemCreate = new AccessRight("item:create"),
            ItemDelete = new AccessRight("item:delete"), ItemRename = new AccessRight("item:rename"), WorkflowStateWrite = new AccessRight("workflowState:write"), LanguageWrite = new AccessRight("language:write");
        /// <summary>
        /// Only these seven rights exist in this stub, so Parse's Single throws on any other right
        /// name, while Sitecore defines further rights such as item:admin.
        /// </summary>
        internal static readonly AccessRight[] All = { ItemRead, ItemWrite, ItemCreate, ItemDelete, ItemRename, WorkflowStateWrite, LanguageWrite };
        public override string ToString() => Name;
    }
    public enum PropagationType { Any, Entity, Descendants }
    public enum SecurityPermission { NotSet, AllowAccess, DenyAccess, AllowInheritance, DenyInheritance }
    public enum AccessPermission { NotSet, Allow, Deny }

    public sealed class AccessRule
    {
        private AccessRule(Account account, AccessRight right, PropagationType propagation, SecurityPermission permission) { Account = account; AccessRight = right; PropagationType = propagation; SecurityPermission = permission; }
        public Account Account { get; }
        public AccessRight AccessRight { get; }
        public PropagationType PropagationType { get; }
        public SecurityPermission SecurityPermission { get; }
        public static AccessRule Create(Account account, AccessRight right, PropagationType propagation, AccessPermission permission)
            => new AccessRule(account, right, propagation, permission == AccessPermission.Allow ? SecurityPermission.AllowAccess : permission == AccessPermission.Deny ? SecurityPermission.DenyAccess : SecurityPermission.NotSet);
        /// <summary>
        /// Rules are written one per line as r or u, account, right, propagation and permission
        /// joined by bars, a layout of this stub and not Sitecore's own __Security text, so field
        /// values written by Sitecore itself will not parse here.
        /// </summary>
        internal string Serialize() => (Account is Role ? "r" : "u") + "|" + Account.Name + "|" + AccessRight.Name + "|" + PropagationType + "|" + SecurityPermission;
        internal static AccessRule Parse(string line)
        {
            var p = line.Split('|');
            Account account = p[0] == "r" ? (Account)Role.FromName(p[1]) : User.FromName(p[1], false);
            return new AccessRule(account, AccessRight.All.Single(r => r.Name == p[2]), (PropagationType)Enum.Parse(typeof(PropagationType), p[3]), (SecurityPermission)Enum.Parse(typeof(SecurityPermission), p[4]));
        }
    }

    public sealed class AccessRuleCollection : List<AccessRule>
    {
        internal static AccessRuleCollection Parse(string text)
        {
            var rules = new AccessRuleCollection();
            foreach (var line in (text ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) rules.Add(AccessRule.Parse(line));
            return rules;
        }
        public override string ToString() => string.Join("\n", this.Select(r => r.Serialize()));
    }
}
