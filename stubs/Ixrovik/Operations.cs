/*
 * Stand-in for the platform's edit operations (the edit history that its tools write and read,
 * kept over the SQL stand-in in [Ixrovik.EditOperations], created by the platform's own script),
 * item descriptors and the workflow command policy contract.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    public sealed class User { public string Name { get; set; } public bool Ai { get; set; } }

    public sealed class ItemDescriptor
    {
        public ItemDescriptor(Guid id, string language, int version) { Id = id; Language = language; Version = version; }
        public Guid Id { get; }
        public string Language { get; }
        public int Version { get; set; }
        public string Database { get; set; }
        public static ItemDescriptor From(ContentDescriptor descriptor) => descriptor == null ? null : new ItemDescriptor(descriptor.Id, descriptor.LanguageName, descriptor.Version) { Database = descriptor.StoreId };
    }

    public sealed class EditFieldOperation
    {
        public string Id { get; set; }
        public Guid SessionId { get; set; }
        public string AgentId { get; set; }
        public string Type { get; set; }
        public User User { get; set; }
        public ItemDescriptor MainItem { get; set; }
        public string MainItemPath { get; set; }
        public ContentEditCoordinate ExpectedCoordinate { get; set; }
        public Guid ItemId { get; set; }
        public Guid FieldId { get; set; }
        public string FieldName { get; set; }
        public DateTime Date { get; set; }
        public string OldValue { get; set; }
        public string Value { get; set; }
        public bool Undone { get; set; }
        public DateTime? UndoDate { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }

    /// <summary>The edit history, one row per field edit.</summary>
    public sealed class EditOperationSqlStore
    {
        private readonly string connectionString;
        public EditOperationSqlStore(string connectionString) { this.connectionString = connectionString; }

        /// <summary>Runs the platform's create script; the site does this at start.</summary>
        public void EnsureTable()
        {
            string script;
            using (var stream = typeof(EditOperationSqlStore).Assembly.GetManifestResourceStream(typeof(EditOperationSqlStore).Assembly.GetManifestResourceNames().Single(n => n.EndsWith("EditOperations.sql", StringComparison.Ordinal))))
            using (var reader = new StreamReader(stream)) script = reader.ReadToEnd();
            using (var connection = new SqlConnection(connectionString)) { connection.Open(); using (var command = connection.CreateCommand()) { command.CommandText = script; command.ExecuteNonQuery(); } }
        }

        public void AddEditOperations(IEnumerable<EditFieldOperation> operations)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var o in operations)
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "INSERT INTO [Ixrovik.EditOperations] (Id,SessionId,AgentId,Type,UserName,UserAi,ItemStore,ItemId,Language,Version,MainItemPath,FieldId,FieldName,Date,OldValue,Value,Undone,UndoDate,Title,Description) VALUES (@Id,@SessionId,@AgentId,@Type,@UserName,@UserAi,@ItemStore,@ItemId,@Language,@Version,@MainItemPath,@FieldId,@FieldName,@Date,@OldValue,@Value,@Undone,@UndoDate,@Title,@Description)";
                            var values = new Dictionary<string, object> { ["@Id"] = o.Id, ["@SessionId"] = o.SessionId, ["@AgentId"] = o.AgentId, ["@Type"] = o.Type, ["@UserName"] = o.User?.Name, ["@UserAi"] = o.User?.Ai ?? false, ["@ItemStore"] = o.MainItem?.Database ?? o.ExpectedCoordinate?.Item.Store, ["@ItemId"] = o.ItemId, ["@Language"] = o.MainItem?.Language, ["@Version"] = o.MainItem?.Version ?? 0, ["@MainItemPath"] = o.MainItemPath, ["@FieldId"] = o.FieldId, ["@FieldName"] = o.FieldName, ["@Date"] = o.Date, ["@OldValue"] = o.OldValue, ["@Value"] = o.Value, ["@Undone"] = o.Undone, ["@UndoDate"] = o.UndoDate, ["@Title"] = o.Title, ["@Description"] = o.Description };
                            foreach (var v in values) command.Parameters.AddWithValue(v.Key, v.Value ?? DBNull.Value);
                            command.ExecuteNonQuery();
                        }
                    transaction.Commit();
                }
            }
        }

        public List<EditFieldOperation> GetFieldHistory(string store, Guid itemId, string language, Guid fieldId, int take)
            => Query("SELECT TOP(@take) * FROM [Ixrovik.EditOperations] WHERE ItemStore=@store AND ItemId=@itemId AND Language=@language AND FieldId=@fieldId ORDER BY Date DESC", new Dictionary<string, object> { ["@take"] = take, ["@store"] = store, ["@itemId"] = itemId, ["@language"] = language, ["@fieldId"] = fieldId });

        public List<EditFieldOperation> GetEditOperationsForAgent(string agentId, int take)
            => Query("SELECT TOP(@take) * FROM [Ixrovik.EditOperations] WHERE AgentId=@agentId ORDER BY Date", new Dictionary<string, object> { ["@take"] = take, ["@agentId"] = agentId });

        private List<EditFieldOperation> Query(string sql, Dictionary<string, object> args)
        {
            var list = new List<EditFieldOperation>();
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var a in args) command.Parameters.AddWithValue(a.Key, a.Value ?? DBNull.Value);
                    using (var r = command.ExecuteReader())
                        while (r.Read())
                        {
                            string S(string name) => r[name] is DBNull ? null : Convert.ToString(r[name]);
                            DateTime? D(string name) => S(name) == null ? (DateTime?)null : DateTime.Parse(S(name), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                            list.Add(new EditFieldOperation
                            {
                                Id = S("Id"), SessionId = Guid.Parse(S("SessionId")), AgentId = S("AgentId"), Type = S("Type"), User = new User { Name = S("UserName"), Ai = Convert.ToInt64(r["UserAi"]) == 1 },
                                MainItem = new ItemDescriptor(Guid.Parse(S("ItemId")), S("Language"), Convert.ToInt32(r["Version"])) { Database = S("ItemStore") }, MainItemPath = S("MainItemPath"),
                                ItemId = Guid.Parse(S("ItemId")), FieldId = S("FieldId") == null ? Guid.Empty : Guid.Parse(S("FieldId")), FieldName = S("FieldName"), Date = D("Date").Value,
                                OldValue = S("OldValue"), Value = S("Value"), Undone = Convert.ToInt64(r["Undone"]) == 1, UndoDate = D("UndoDate"), Title = S("Title"), Description = S("Description")
                            });
                        }
                }
            }
            return list;
        }
    }

    public sealed class WorkflowCommandDecision { public bool Allowed { get; set; } public string Reason { get; set; } }

    public interface IWorkflowCommandPolicy
    {
        WorkflowCommandDecision Evaluate(Sitecore.Data.Items.Item item, Sitecore.Workflows.IWorkflow workflow, Sitecore.Workflows.WorkflowCommand command, string executingUser);
    }
}
