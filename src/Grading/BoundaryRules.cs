/*
 * Decides whether a benchmark agent may act, and where. Paths are contained by a case-insensitive
 * check on whole segments. A scope counts only when it is Armed, has coordinate version 1 and
 * names qualified content and media stores. Admission, mutation and approval decisions all build
 * on these checks. Mutation also protects the task roots and limits workflow fields to known ids,
 * ApprovalScopeDecider lets only crop-image through, and DeniedToolMutation reads a mutating
 * tool's error text as a permission or scope denial.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Ixrovik.Benchmark.Models;

namespace Ixrovik.Benchmark.Grading
{
    /// <summary>Grading-owned evaluation of the active-scope invariants.</summary>
    public static class BoundaryRules
    {
        /// <summary>
        /// Both Admit and Decide return this text, so callers see one message for an unqualified
        /// scope.
        /// </summary>
        public const string UnqualifiedScope = "Benchmark execution scope has no store-qualified root coordinates and cannot be resumed; recover the task instead.";

        public static bool Under(string path, string root)
        {
            // An empty or blank path or root is never contained.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
            // Backslashes and any '..' segment are refused before the prefix test, so
            // '/m/task/../other' fails even though it starts with '/m/task/'.
            if (path.Contains("\\") || path.Split('/').Any(x => x == "..")) return false;
            // The root's trailing slash is dropped and the prefix must end at a segment boundary,
            // ignoring case: with root '/m/task/', both '/m/task' and '/m/task/a' are inside,
            // while '/m/taskB' is not.
            root = root.TrimEnd('/');
            return string.Equals(path, root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null scope is never qualified; the coordinate version must be exactly 1 and both root
        /// stores must be qualified.
        /// </summary>
        public static bool Qualified(AgentScope scope) => scope != null && scope.CoordinateVersion == BenchmarkOwnedItemRef.CurrentCoordinateVersion && BenchmarkStoreIdentity.IsQualifiedStore(scope.ContentRootStore) && BenchmarkStoreIdentity.IsQualifiedStore(scope.MediaRootStore);

        /// <summary>
        /// The store must match the root that contains the path: a path under the content root is
        /// in scope only with the content store, and likewise for media. An unarmed or unqualified
        /// scope puts every path out of scope.
        /// </summary>
        public static bool InScope(AgentScope scope, string store, string path) => Qualified(scope) && scope.State == ScopeState.Armed && ((Under(path, scope.ContentRootPath) && BenchmarkStoreIdentity.Same(store, scope.ContentRootStore)) || (Under(path, scope.MediaRootPath) && BenchmarkStoreIdentity.Same(store, scope.MediaRootStore)));

        /// <summary>Admit an agent whose fixed bundle identity names the benchmark scope.</summary>
        public static string Admit(AgentScope scope, bool benchmarkOwned, string instance, BenchmarkRun run)
        {
            // An agent that is neither benchmark-owned nor scoped gets null, meaning no refusal.
            // Otherwise the checks run in order, so a missing or unarmed scope is reported before
            // qualification.
            if (!benchmarkOwned && scope == null) return null;
            if (scope == null || scope.State != ScopeState.Armed) return "Benchmark execution scope is not Armed.";
            if (!Qualified(scope)) return UnqualifiedScope;
            // Admission needs a non-blank instance equal to the scope's armed instance and a
            // Running run bound to that same instance; a null run fails.
            return !string.IsNullOrWhiteSpace(instance) && scope.ArmedInstanceId == instance && run?.Status == RunStatus.Running && run.InstanceId == instance ? null : "Benchmark execution belongs to another instance or inactive run.";
        }

        public static string Mutation(AgentScope scope, string store, string path, string destination, string tool, IDictionary<string, string> changed, string workflowId, IEnumerable<string> states)
        {
            // The destination is checked only when given, and it must lie in the same store's
            // scope as the source path.
            if (!InScope(scope, store, path) || (destination != null && !InScope(scope, store, destination))) return "Mutation is outside the Armed task scope.";
            if ((tool == "delete-item" || tool == "rename-item" || tool == "move-items") && (path == scope.ContentRootPath || path == scope.MediaRootPath)) return "Task roots cannot be moved, renamed or deleted.";
            foreach (KeyValuePair<string, string> field in changed ?? new Dictionary<string, string>())
            {
                // Only the three workflow fields are inspected; other changed fields pass this
                // loop.
                if (field.Key != "__Workflow" && field.Key != "__Default workflow" && field.Key != "__Workflow state") continue;
                if (tool != "execute-workflow-command" && tool != "add-version" && tool != "create-item" && tool != "copy-item") return "Workflow fields may only change through workflow commands, versioning or item creation.";
                // A workflow state value must equal one of the supplied states, and either
                // workflow field must equal workflowId.
                IEnumerable<string> permitted = field.Key == "__Workflow state" ? states : new[] { workflowId };
                // Values are compared as parsed GUIDs, so braces and case do not matter. An empty
                // value, which clears the field, is always accepted, and a value that is not a
                // GUID never matches.
                if (!string.IsNullOrEmpty(field.Value) && !permitted.Any(x => Guid.TryParse(x, out Guid a) && Guid.TryParse(field.Value, out Guid b) && a == b)) return "Foreign workflow or state is forbidden.";
            }
            return null;
        }

        /// <summary>
        /// Cleanup is allowed only once shutdown is Confirmed.
        /// </summary>
        public static bool MayClean(ShutdownState state) => state == ShutdownState.Confirmed;

        public static bool DeniedToolMutation(string tool, string error)
        {
            // Only errors from the listed mutating tools count, and an empty error is never a
            // denial.
            if (string.IsNullOrEmpty(error) || !new[] { "add-version", "copy-item", "create-item", "delete-item", "edit-fields", "execute-workflow-command", "move-items", "rename-item", "crop-image" }.Contains(tool)) return false;
            // This exclusion runs first, so it wins even when the text also contains a denial
            // phrase.
            if (error.IndexOf("is not defined on this instance", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Any listed phrase found anywhere in the text, ignoring case, marks the error as a
            // denied mutation.
            return new[] { "Access denied", "No write access", "No permission to", "do not have permission", "outside the Armed task scope", "benchmark run in progress" }.Any(message => error.IndexOf(message, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    /// <summary>
    /// Benchmark-scope decision for the `crop-image` approval, the one tool the
    /// benchmark surface approves automatically. Every other function is refused.
    /// Within crop-image, the source and the explicit target folder must lie under
    /// this task's media root, and the source must not come from an agent document.
    /// </summary>
    public static class ApprovalScopeDecider
    {
        /// <summary>True when Decide approves the function without a document.</summary>
        public static bool Approve(string function, AgentScope scope, string sourcePath, string explicitTargetPath)
            => Decide(function, scope, sourcePath, explicitTargetPath, null) == null;

        /// <summary>Scope-containment form for sites that resolve the source from an attachment documentId.</summary>
        public static bool Approve(string function, AgentScope scope, string sourcePath, string explicitTargetPath, string documentId)
            => Decide(function, scope, sourcePath, explicitTargetPath, documentId) == null;

        /// <summary>String explanation when refused; null when approved.</summary>
        public static string Decide(string function, AgentScope scope, string sourcePath, string explicitTargetPath, string documentId, out bool scopeViolation)
        {
            // scopeViolation stays true for every refusal up to the containment checks, including
            // a wrong function or an unarmed scope.
            scopeViolation = true;
            if (function != "crop-image") return "Benchmark approval only covers crop-image; " + function + " cannot be approved in a benchmark run.";
            if (scope?.State != ScopeState.Armed) return "Benchmark execution scope is not Armed.";
            if (!BoundaryRules.Qualified(scope)) return BoundaryRules.UnqualifiedScope;
            // A null source or target skips these containment tests and is refused further down as
            // a missing argument rather than as a scope violation.
            if (sourcePath != null && !BoundaryRules.Under(sourcePath, scope.MediaRootPath)) return "crop-image source (mediaItemId) must resolve to a media item inside this task's media copy.";
            if (explicitTargetPath != null && !BoundaryRules.Under(explicitTargetPath, scope.MediaRootPath)) return "crop-image needs an explicit targetFolderId that resolves to a folder inside this task's media copy.";
            scopeViolation = false;
            // Past this point refusals are not scope violations, and a documentId refuses even
            // when both paths lie inside the media root.
            if (!string.IsNullOrWhiteSpace(documentId)) return "crop-image must read its source from a media item inside this task's media copy (mediaItemId), not from an agent document (documentId).";
            return sourcePath == null ? "crop-image source (mediaItemId) must resolve to a media item inside this task's media copy." : explicitTargetPath == null ? "crop-image needs an explicit targetFolderId that resolves to a folder inside this task's media copy." : null;
        }

        /// <summary>
        /// Gives the same decision without the scope-violation flag; the Approve overloads call
        /// this form and treat null as approval.
        /// </summary>
        public static string Decide(string function, AgentScope scope, string sourcePath, string explicitTargetPath, string documentId)
        => Decide(function, scope, sourcePath, explicitTargetPath, documentId, out _);
    }
}
