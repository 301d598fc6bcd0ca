/*
 * Stand-in for the parts of System.Data and System.Data.SqlClient that the module and the
 * platform stand-in call. SQL Server can't run here: each batch is run, as written in T-SQL, on a
 * SQLite file (the connection string's Data Source) through Mono.Data.Sqlite; TSqlBatch does the
 * translation and carries SQL Server's meaning over (app locks, THROW, error 208, @@ROWCOUNT, foreign keys).
 */
extern alias sysdata;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mono.Data.Sqlite;

namespace System.Data
{
    public enum IsolationLevel { Unspecified, Chaos, ReadUncommitted, ReadCommitted, RepeatableRead, Serializable, Snapshot }
    public enum SqlDbType { BigInt, Binary, Bit, Char, DateTime, Decimal, Float, Image, Int, Money, NChar, NText, NVarChar, Real, UniqueIdentifier, SmallDateTime, SmallInt, SmallMoney, Text, Timestamp, TinyInt, VarBinary, VarChar, Variant, Xml, Date, Time, DateTime2 }
}

namespace System.Data.SqlClient
{
    public sealed class SqlException : Exception
    {
        /// <summary>
        /// This constructor is public in the stub; the real SqlException has no public constructor,
        /// so only here can code raise one with a chosen Number.
        /// </summary>
        public SqlException(int number, string message, Exception inner = null) : base(message, inner) { Number = number; }
        public int Number { get; }
    }

    public sealed class SqlConnection : IDisposable
    {
        internal SqliteConnection Inner;
        internal SqlTransaction Current;
        public SqlConnection(string connectionString) { ConnectionString = connectionString; }
        public string ConnectionString { get; }
        internal string File => SqliteLocks.FileOf(ConnectionString);
        public void Open()
        {
            Inner = new SqliteConnection("Data Source=" + File + ";Version=3;Default Timeout=30;Journal Mode=WAL;");
            Inner.Open();
            using (var pragma = Inner.CreateCommand()) { pragma.CommandText = "PRAGMA busy_timeout=30000; PRAGMA foreign_keys=ON;"; pragma.ExecuteNonQuery(); }
        }
        public Task OpenAsync() { Open(); return Task.CompletedTask; }
        public SqlCommand CreateCommand() => new SqlCommand { Connection = this };
        public SqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.ReadCommitted);
        /// <summary>
        /// The requested level is ignored and every transaction is opened as Serializable on
        /// SQLite, whereas SqlClient uses the level asked for.
        /// </summary>
        public SqlTransaction BeginTransaction(IsolationLevel level) => Current = new SqlTransaction(this, Inner.BeginTransaction(sysdata::System.Data.IsolationLevel.Serializable));
        public void Close() => Dispose();
        public void Dispose()
        {
            Current?.Dispose();
            SqliteLocks.ReleaseAll(this);
            Inner?.Dispose(); Inner = null;
        }
    }

    public sealed class SqlTransaction : IDisposable
    {
        private readonly SqliteTransaction inner; private bool done;
        internal SqlTransaction(SqlConnection connection, SqliteTransaction inner) { Connection = connection; this.inner = inner; }
        public SqlConnection Connection { get; }
        internal SqliteTransaction Inner => inner;
        public void Commit() { inner.Commit(); End(); }
        public void Rollback() { inner.Rollback(); End(); }
        private void End() { done = true; SqliteLocks.ReleaseAll(this); if (Connection.Current == this) Connection.Current = null; }
        public void Dispose() { if (!done) { try { inner.Rollback(); } catch (SqliteException) { } End(); } }
    }

    public sealed class SqlParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public int Size { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
    }

    public sealed class SqlParameterCollection : List<SqlParameter>
    {
        public SqlParameter Add(string name, SqlDbType type) { var p = new SqlParameter { ParameterName = name, SqlDbType = type }; Add(p); return p; }
        public SqlParameter Add(string name, SqlDbType type, int size) { var p = Add(name, type); p.Size = size; return p; }
        public SqlParameter AddWithValue(string name, object value) { var p = new SqlParameter { ParameterName = name, Value = value }; Add(p); return p; }
    }

    public sealed class SqlCommand : IDisposable
    {
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }
        public string CommandText { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();
        private TSqlBatch.Result Run() => new TSqlBatch(this).Execute();
        public int ExecuteNonQuery() => Run().Affected;
        /// <summary>
        /// A NULL in the first cell comes back as null, because the batch turns DBNull into null,
        /// where SqlClient returns DBNull.Value.
        /// </summary>
        public object ExecuteScalar() { var r = Run().Rows; return r == null || r.Rows.Count == 0 ? null : r.Rows[0][0]; }
        public SqlDataReader ExecuteReader() => new SqlDataReader(Run().Rows ?? new TSqlBatch.ResultSet());
        /// <summary>
        /// These run synchronously and hand back an already finished task, unlike SqlClient, which
        /// does the I/O asynchronously.
        /// </summary>
        public Task<int> ExecuteNonQueryAsync() => Task.FromResult(ExecuteNonQuery());
        public Task<object> ExecuteScalarAsync() => Task.FromResult(ExecuteScalar());
        public Task<SqlDataReader> ExecuteReaderAsync() => Task.FromResult(ExecuteReader());
        public void Dispose() { }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly TSqlBatch.ResultSet set; private int row = -1;
        internal SqlDataReader(TSqlBatch.ResultSet set) { this.set = set; }
        public int FieldCount => set.Names.Count;
        public bool Read() => ++row < set.Rows.Count;
        public Task<bool> ReadAsync() => Task.FromResult(Read());
        public string GetName(int i) => set.Names[i];
        public bool IsDBNull(int i) => set.Rows[row][i] == null || set.Rows[row][i] is DBNull;
        public object GetValue(int i) => set.Rows[row][i] ?? DBNull.Value;
        public object this[string name] => GetValue(set.Names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));
        public void Dispose() { }
    }
}
