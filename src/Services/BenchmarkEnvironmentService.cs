/*
 * Sets up and checks a locked-down benchmark sandbox in the master database, always working under
 * a SecurityDisabler. Prepare makes the runner role and user, removes the user's other roles,
 * writes deny rules and grants, creates the run folders with fixed IDs, and fills in an unlimited
 * quota item. Prepared makes the same checks without changing anything and returns false at the
 * first one that fails. Once the environment is prepared, Grant opens one content item and one
 * media item to the runner user for a run, and Revoke closes them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Security.AccessControl;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;
using Ixrovik.Agents.Execution;
using Ixrovik.Benchmark.Grading;
using Ixrovik.Benchmark.Models;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Benchmark.Services
{
    public sealed class BenchmarkEnvironmentService
    {
        /// <summary>
        /// Prepare throws if no discovery is registered or it finds no Ixrovik settings item.
        /// </summary>
        private readonly Optional<INativeSettingsDiscovery> _discovery;

        public BenchmarkEnvironmentService(Optional<INativeSettingsDiscovery> discovery)
        {
            _discovery = discovery;
        }

        /// <summary>
        /// Both names are read from settings each time. All checks compare account names as
        /// strings, so renaming either setting makes Prepared false until Prepare runs again.
        /// </summary>
        public string RunnerUser => Settings.GetSetting("Ixrovik.Benchmark.RunnerUserName", BenchmarkIds.RunnerUser);
        public string RunnerRole => Settings.GetSetting("Ixrovik.Benchmark.RunnerRoleName", BenchmarkIds.RunnerRole);

        public bool Prepared()
        {
            using (new SecurityDisabler()) {
                var master = BenchmarkFixtureService.Master;
                if (!User.Exists(RunnerUser) || !Role.Exists(RunnerRole)) return false;
                var user = User.FromName(RunnerUser, false);
                // Any role other than the runner role and Sitecore Client Authoring fails the
                // check, matching the roles Prepare removes.
                if (user.Roles.Any(r => r.Name != RunnerRole && r.Name != @"sitecore\Sitecore Client Authoring")) return false;
                if (!user.Roles.Any(r => r.Name == RunnerRole)) return false;
                // Each root needs deny rules for the runner role covering 4 rights at 2
                // propagations, which is 8 rules per root.
                foreach (var path in new[] { "/sitecore/content", "/sitecore/media library", "/sitecore/system", "/sitecore/templates", "/sitecore/layout" })
                {
                    var rules = master.GetItem(path)?.Security.GetAccessRules();
                    if (rules == null) return false;
                    foreach (var right in new[] { AccessRight.ItemWrite, AccessRight.ItemCreate, AccessRight.ItemDelete, AccessRight.ItemRename })
                        foreach (var propagation in new[] { PropagationType.Entity, PropagationType.Descendants })
                            if (!rules.Any(r => r.Account?.Name == RunnerRole && r.AccessRight == right && r.PropagationType == propagation && r.SecurityPermission == SecurityPermission.DenyAccess)) return false;
                    // Any direct allow for the user on a root, other than read, fails the check;
                    // Grant places its allows only on the per-run items.
                    if (rules.Any(r => r.Account?.Name == RunnerUser && r.SecurityPermission == SecurityPermission.AllowAccess && r.AccessRight != AccessRight.ItemRead)) return false;
                }
                // State and language allows are checked at entity propagation only, because
                // Prepare writes them with descendants set to false.
                foreach (var stateId in BenchmarkIds.States)
                    if (!HasAllow(master.GetItem(new ID(stateId)), RunnerRole, AccessRight.WorkflowStateWrite)) return false;
                foreach (var key in Languages)
                    if (!HasAllow(master.GetItem("/sitecore/system/Languages/" + key), RunnerRole, AccessRight.LanguageWrite)) return false;
                // The run folders must sit at their expected paths under the fixed IDs, and the
                // benchmark workflow must still pass ActionFree.
                return User.Exists(RunnerUser) && !User.FromName(RunnerUser, false).IsAdministrator
                    && Role.Exists(RunnerRole)
                    && master.GetItem(new ID(BenchmarkIds.ContentRuns))?.Paths.FullPath == BenchmarkIds.ContentRunsPath
                    && master.GetItem(new ID(BenchmarkIds.MediaRuns))?.Paths.FullPath == BenchmarkIds.MediaRunsPath
                    && BenchmarkWorkflowCommandPolicy.ActionFree(master.GetItem(BenchmarkIds.WorkflowPath));
            }
        }

        /// <summary>
        /// Returns false for a null item, so a missing state or language makes Prepared fail.
        /// </summary>
        private static bool HasAllow(Item item, string account, AccessRight right)
        {
            return item != null && item.Security.GetAccessRules().Any(r => r.Account?.Name == account && r.AccessRight == right && r.PropagationType == PropagationType.Entity && r.SecurityPermission == SecurityPermission.AllowAccess);
        }
        /// <summary>
        /// Prepare skips a language item that is missing, but Prepared then returns false for it.
        /// </summary>
        private static readonly string[] Languages = { "en", "de-DE" };

        public List<string> Prepare()
        {
            using (new SecurityDisabler()) {
                var master = BenchmarkFixtureService.Master;
                // The workflow is checked first, so nothing has changed yet when this throws.
                if (!BenchmarkWorkflowCommandPolicy.ActionFree(master.GetItem(BenchmarkIds.WorkflowPath)))
                    throw new InvalidOperationException("Install the action-free benchmark workflow first.");
                if (!Role.Exists(RunnerRole)) System.Web.Security.Roles.CreateRole(RunnerRole);
                // The password is a random GUID in hex plus a fixed suffix with upper case, lower
                // case, a digit and a symbol; it is never returned or stored here.
                if (!User.Exists(RunnerUser)) User.Create(RunnerUser, Guid.NewGuid().ToString("N") + "!aA9");
                var user = User.FromName(RunnerUser, false);
                if (user.IsAdministrator) throw new InvalidOperationException("Benchmark account must not be an administrator.");
                // ToArray copies the roles so the loop does not enumerate the collection it
                // removes from.
                foreach (var currentRole in user.Roles.ToArray())
                    if (currentRole.Name != RunnerRole && currentRole.Name != @"sitecore\Sitecore Client Authoring") user.Roles.Remove(currentRole);
                user.Roles.Add(Role.FromName(RunnerRole));
                user.Roles.Add(Role.FromName(@"sitecore\Sitecore Client Authoring"));
                var role = Role.FromName(RunnerRole);
                foreach (var path in new[] { "/sitecore/content", "/sitecore/media library", "/sitecore/system", "/sitecore/templates", "/sitecore/layout" })
                    SetRules(master.GetItem(path), role, false, new[] { AccessRight.ItemWrite, AccessRight.ItemCreate, AccessRight.ItemDelete, AccessRight.ItemRename });
                // Tasks and Settings get read deny rules for the role, at entity and descendants;
                // Prepared does not check these.
                foreach (var path in new[] { BenchmarkIds.ContentPath + "/Tasks", BenchmarkIds.ContentPath + "/Settings" })
                    SetRules(master.GetItem(path), role, false, new[] { AccessRight.ItemRead });
                // EnsureFolder throws if a folder already exists at this path with a different ID.
                EnsureFolder(BenchmarkIds.ContentRunsPath, false, BenchmarkIds.ContentRuns);
                EnsureFolder(BenchmarkIds.MediaRunsPath, true, BenchmarkIds.MediaRuns);
                foreach (var stateId in BenchmarkIds.States)
                {
                    // Prepare makes no rollback, so a throw here leaves the account, role and rule
                    // changes made above in place.
                    var state = master.GetItem(new ID(stateId)) ?? throw new InvalidOperationException("Benchmark workflow state missing.");
                    using (new BenchmarkDefinitionWriteScope(state.Paths.FullPath))
                        SetRules(state, role, true, new[] { AccessRight.WorkflowStateWrite }, false);
                }
                foreach (var key in Languages)
                {
                    var language = master.GetItem("/sitecore/system/Languages/" + key);
                    if (language != null) SetRules(language, role, true, new[] { AccessRight.LanguageWrite }, false);
                }
                // Only the first settings item that discovery returns is used.
                var root = _discovery.Value?.GetSettingsItems("Ixrovik", master.GetRootItem())?.FirstOrDefault();
                if (root == null)
                {
                    throw new InvalidOperationException("Initialize Ixrovik settings before preparing the benchmark.");
                }
                var quotas = root.Children["Ai Quotas"];
                if (quotas == null) {
                    var folderTemplate = master.GetItem("/sitecore/templates/Ixrovik/AI Infrastructure/Ai Quotas") ?? throw new InvalidOperationException("AI quotas template missing.");
                    quotas = root.Add("Ai Quotas", new TemplateID(folderTemplate.ID));
                }
                // The quota is found by name under Ai Quotas and created only if missing; its
                // fields are overwritten on every run.
                var quota = quotas.Children.FirstOrDefault(i => i.Name == "Ixrovik Benchmark");
                if (quota == null) {
                    var quotaTemplate = master.GetItem("/sitecore/templates/Ixrovik/AI Infrastructure/Ai Quota") ?? throw new InvalidOperationException("AI quota template missing.");
                    quota = quotas.Add("Ixrovik Benchmark", new TemplateID(quotaTemplate.ID));
                }
                quota.Editing.BeginEdit();
                quota["Roles"] = RunnerRole; quota["__Sortorder"] = "-1000";
                // Setting -1 on every cost and image limit is what makes this quota unlimited.
                foreach (var v in new[] { "Total cost", "Cost per day", "Cost per month", "Total images", "Images per day", "Images per month" })
                    quota[v] = "-1";
                quota.Editing.EndEdit();
                return new List<string> { "Benchmark service account, role, deny rules, runtime roots and quota are ready." };
            }
        }

        /// <summary>
        /// Makes the account's rules for the given rights match exactly, at entity propagation and,
        /// if descendants is set, descendants propagation. If they already match, it writes
        /// nothing. Otherwise it drops every rule the account has for those rights, whatever their
        /// propagation or permission, adds fresh ones, and writes the whole list back. A null item
        /// throws.
        /// </summary>
        private static void SetRules(Item item, Account account, bool allow, AccessRight[] rights, bool descendants = true)
        {
            if (item == null) throw new InvalidOperationException("ACL item missing.");
            var rules = item.Security.GetAccessRules();
            var permission = allow ? AccessPermission.Allow : AccessPermission.Deny;
            var expected = allow ? SecurityPermission.AllowAccess : SecurityPermission.DenyAccess;
            var propagations = descendants ? new[] { PropagationType.Entity, PropagationType.Descendants } : new[] { PropagationType.Entity };
            var existing = rules.Where(r => r.Account?.Name == account.Name && rights.Contains(r.AccessRight)).ToArray();
            // Example: 4 rights with descendants set need exactly 8 rules; a ninth rule or one
            // allow where deny is expected forces a rewrite.
            if (existing.Length == rights.Length * propagations.Length && rights.All(right => propagations.All(propagation => existing.Any(r => r.AccessRight == right && r.PropagationType == propagation && r.SecurityPermission == expected)))) return;
            foreach (var rule in existing) rules.Remove(rule);
            foreach (var right in rights)
            {
                    foreach (var propagation in propagations) rules.Add(AccessRule.Create(account, right, propagation, permission));
            }
            item.Security.SetAccessRules(rules);
        }

        /// <summary>
        /// Throws through SetRules if either item is null.
        /// </summary>
        public void Grant(Item content, Item media)
        {
            using (new SecurityDisabler()) {
                var user = User.FromName(RunnerUser, false);
                foreach (var item in new[] { content, media })
                {
                    // The user gets read, write and create on the run item and its descendants.
                    SetRules(item, user, true, new[] { AccessRight.ItemRead, AccessRight.ItemWrite, AccessRight.ItemCreate }); var rules = item.Security.GetAccessRules(); var changed = false;
                    // Delete and rename are added only at descendants propagation, so the user can
                    // delete or rename children but not the run item itself.
                    foreach (var right in new[] { AccessRight.ItemDelete, AccessRight.ItemRename })
                    {
                        // Rules that already exist are skipped, and the list is written back only
                        // if something was added.
                        if (rules.Any(r => r.Account?.Name == user.Name && r.AccessRight == right && r.PropagationType == PropagationType.Descendants && r.SecurityPermission == SecurityPermission.AllowAccess)) continue;
                        rules.Add(AccessRule.Create(user, right, PropagationType.Descendants, AccessPermission.Allow)); changed = true;
                    }
                    if (changed) item.Security.SetAccessRules(rules);
                }
            }
        }

        /// <summary>
        /// Removes every rule for the runner user on the item, whatever the right; a null item, or
        /// one with no such rules, leads to no write.
        /// </summary>
        public void Revoke(Item item)
        {
            if (item == null) return;
            using (new SecurityDisabler()) {
                var rules = item.Security.GetAccessRules();
                var mine = rules.Where(r => r.Account?.Name == RunnerUser).ToArray();
                if (mine.Length == 0) return;
                foreach (var rule in mine) rules.Remove(rule);
                item.Security.SetAccessRules(rules);
            }
        }

        /// <summary>
        /// Not security-disabled itself; Prepare calls it inside its own SecurityDisabler.
        /// </summary>
        public static Item EnsureFolder(string path, bool media = false, Guid? fixedId = null)
        {
            var database = BenchmarkFixtureService.Master;
            var existing = database.GetItem(path);
            if (existing != null) {
                if (fixedId.HasValue && existing.ID.Guid != fixedId.Value) throw new InvalidOperationException("Runtime root ID conflict.");
                return existing;
            }
            // Example: "/sitecore/media library/Ixrovik Benchmark Runs" splits into the parent
            // "/sitecore/media library" and the name "Ixrovik Benchmark Runs".
            var index = path.LastIndexOf('/');
            // Missing ancestors are created recursively and get new IDs; only the last segment
            // receives fixedId.
            var parent = database.GetItem(path.Substring(0, index)) ?? EnsureFolder(path.Substring(0, index), media);
            return ItemManager.AddFromTemplate(path.Substring(index + 1), media ? global::Sitecore.TemplateIDs.MediaFolder : global::Sitecore.TemplateIDs.Folder, parent, fixedId.HasValue ? new ID(fixedId.Value) : ID.NewID);
        }
    }
}
