/*
 * Part of the SQL Server stand-in: runs one T-SQL batch on SQLite. The batch is split into
 * statements (IF [NOT] EXISTS ... BEGIN ... END, DECLARE/SET, EXEC sp_getapplock/sp_releaseapplock,
 * THROW, transaction words), and each data statement is rewritten into SQLite's dialect: bracketed
 * names, N'' strings, TOP/OFFSET-FETCH, SYSUTCDATETIME and DATEADD, OBJECT_ID and COL_LENGTH,
 * OUTPUT inserted.*, the CTE update, DELETE with JOIN and the column types of CREATE TABLE.
 */
extern alias sysdata;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal sealed class TSqlBatch
    {
        internal sealed class ResultSet { public List<string> Names = new List<string>(); public List<object[]> Rows = new List<object[]>(); public int Affected; }
        internal sealed class Result { public int Affected; public ResultSet Rows; }
        private sealed class Token { public char Kind; public string Text; public string Upper => Text.ToUpperInvariant(); public override string ToString() => Text; }
        private sealed class ThrowSignal : Exception { public ThrowSignal(SqlException e) : base(e.Message, e) { } }

        private readonly SqlCommand command;
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Result result = new Result();
        private List<Token> tokens;
        private int pos;
        private SqliteTransaction transaction;
        internal const string DateFormat = "yyyy-MM-ddTHH:mm:ss.fffffff";

        public TSqlBatch(SqlCommand command)
        {
            this.command = command;
            foreach (var p in command.Parameters) variables[p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName] = p.Value;
            variables["@@ROWCOUNT"] = 0;
        }

        public Result Execute()
        {
            var connection = command.Connection;
            if (connection?.Inner == null) throw new InvalidOperationException("The connection is not open.");
            tokens = Tokenize(command.CommandText);
            var explicitTx = command.Transaction ?? connection.Current;
            transaction = explicitTx?.Inner;
            var own = false;
            // Outside a caller's transaction the whole batch runs in one BEGIN IMMEDIATE
            // transaction and is rolled back as a whole on any error, whereas SQL Server in
            // autocommit mode commits each statement on its own.
            if (transaction == null) { Raw("BEGIN IMMEDIATE"); own = true; }
            try
            {
                pos = 0;
                while (pos < tokens.Count) Statement(true);
                if (own) Raw("COMMIT");
                return result;
            }
            catch (Exception ex)
            {
                if (own) try { Raw("ROLLBACK"); } catch (SqliteException) { }
                if (ex is ThrowSignal signal) throw (SqlException)signal.InnerException;
                if (ex is SqlException) throw;
                // Only SQLite's no-such-table failure gets SQL Server's number 208; any other
                // SQLite error, such as a unique or foreign key violation, surfaces as 50000
                // rather than SQL Server's own numbers like 2627 or 547.
                if (ex is SqliteException sqlite) throw new SqlException(sqlite.Message.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0 ? 208 : 50000, sqlite.Message, sqlite);
                throw;
            }
        }

        private void Raw(string sql) { using (var c = command.Connection.Inner.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); } }

        // ---- tokens ----
        private static List<Token> Tokenize(string sql)
        {
            var list = new List<Token>(); var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    var sb = new StringBuilder(); i++;
                    while (i < sql.Length) { if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(sql[i++]); }
                    list.Add(new Token { Kind = 's', Text = sb.ToString() }); continue;
                }
                if (c == '[') { var end = sql.IndexOf(']', i); list.Add(new Token { Kind = 'i', Text = sql.Substring(i + 1, end - i - 1) }); i = end + 1; continue; }
                if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    var start = i; i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#')) i++;
                    var word = sql.Substring(start, i - start);
                    list.Add(new Token { Kind = word.StartsWith("@") ? 'v' : 'w', Text = word }); continue;
                }
                if (char.IsDigit(c)) { var start = i; while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++; list.Add(new Token { Kind = 'n', Text = sql.Substring(start, i - start) }); continue; }
                var two = i + 1 < sql.Length ? sql.Substring(i, 2) : null;
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=") { list.Add(new Token { Kind = 'p', Text = two }); i += 2; continue; }
                list.Add(new Token { Kind = 'p', Text = c.ToString() }); i++;
            }
            // Table hints such as WITH(UPDLOCK,HOLDLOCK) have no meaning on SQLite.
            for (var k = 0; k + 2 < list.Count; k++)
                if (list[k].Kind == 'w' && list[k].Upper == "WITH" && list[k + 1].Text == "(" && new[] { "UPDLOCK", "HOLDLOCK", "NOLOCK", "ROWLOCK", "READPAST", "XLOCK" }.Contains(list[k + 2].Upper))
                { var end = k + 1; while (list[end].Text != ")") end++; list.RemoveRange(k, end - k + 1); k--; }
            return list;
        }

        private Token Peek(int offset = 0) => pos + offset < tokens.Count ? tokens[pos + offset] : null;
        private bool IsWord(Token t, string word) => t != null && t.Kind == 'w' && t.Upper == word;
        private static readonly HashSet<string> Starters = new HashSet<string> { "IF", "BEGIN", "END", "DECLARE", "SET", "THROW", "EXEC", "EXECUTE", "COMMIT", "ROLLBACK", "ELSE", "INSERT", "UPDATE", "DELETE", "SELECT", "CREATE", "WITH", "RETURN", "ALTER", "DROP" };

        // Reads one simple statement's tokens up to ';' or the next statement at depth 0.
        private List<Token> Until(bool condition)
        {
            var list = new List<Token>(); int depth = 0, cases = 0; var first = pos; var dmlSeen = false;
            var head = Peek()?.Upper;
            while (pos < tokens.Count)
            {
                var t = tokens[pos];
                if (depth == 0 && cases == 0 && t.Text == ";") break;
                if (t.Text == "(") depth++;
                if (t.Text == ")") depth--;
                if (t.Kind == 'w' && t.Upper == "CASE") cases++;
                if (t.Kind == 'w' && t.Upper == "END" && cases > 0) { cases--; list.Add(t); pos++; continue; }
                if (depth == 0 && cases == 0 && pos != first && t.Kind == 'w' && Starters.Contains(t.Upper))
                {
                    var u = t.Upper;
                    var partOf = !condition && (((head == "UPDATE" || head == "WITH" && dmlSeen) && u == "SET") || (head == "WITH" && !dmlSeen && (u == "UPDATE" || u == "SELECT" || u == "DELETE" || u == "INSERT")) || (head == "INSERT" && u == "SELECT"));
                    if (!partOf) break;
                    if (head == "WITH") dmlSeen = true;
                }
                list.Add(t); pos++;
            }
            return list;
        }

        private void Statement(bool run)
        {
            var t = Peek();
            if (t.Text == ";") { pos++; return; }
            var u = t.Kind == 'w' ? t.Upper : "";
            if (u == "BEGIN" && !IsWord(Peek(1), "TRANSACTION") && !IsWord(Peek(1), "TRAN"))
            {
                pos++;
                while (!IsWord(Peek(), "END")) Statement(run);
                pos++; return;
            }
            if (u == "IF")
            {
                pos++;
                var cond = Until(true);
                var yes = run && Truth(cond);
                Statement(yes);
                while (Peek()?.Text == ";") pos++;
                if (IsWord(Peek(), "ELSE")) { pos++; Statement(run && !yes); }
                return;
            }
            var body = Until(false);
            if (!run) return;
            Simple(body);
        }

        private void Simple(List<Token> s)
        {
            var head = s[0].Upper;
            // BEGIN TRAN, COMMIT, ROLLBACK and SET options such as SET NOCOUNT ON or SET
            // XACT_ABORT ON are skipped without effect, where SQL Server would open or end a
            // transaction or change the session's settings.
            if (head == "BEGIN" || head == "COMMIT" || head == "ROLLBACK" || (head == "SET" && s.Count > 1 && s[1].Kind == 'w')) return;
            if (head == "DECLARE")
            {
                var i = 1;
                while (i < s.Count)
                {
                    var name = s[i].Text; i++;
                    var depth = 0; while (i < s.Count && !(depth == 0 && (s[i].Text == "=" || s[i].Text == ","))) { if (s[i].Text == "(") depth++; if (s[i].Text == ")") depth--; i++; }
                    object value = null;
                    if (i < s.Count && s[i].Text == "=") { i++; var start = i; depth = 0; while (i < s.Count && !(depth == 0 && s[i].Text == ",")) { if (s[i].Text == "(") depth++; if (s[i].Text == ")") depth--; i++; } value = Scalar(s.GetRange(start, i - start)); }
                    variables[name] = value;
                    if (i < s.Count && s[i].Text == ",") i++;
                }
                return;
            }
            if (head == "SET") { variables[s[1].Text] = Scalar(s.Skip(3).ToList()); return; }
            if (head == "THROW")
            {
                var parts = Split(s.Skip(1).ToList());
                // THROW here takes only the number and message, leaves the state unused, and does
                // not check that the number is at least 50000 as SQL Server requires.
                throw new ThrowSignal(new SqlException(Convert.ToInt32(Scalar(parts[0]), CultureInfo.InvariantCulture), Convert.ToString(Scalar(parts[1]), CultureInfo.InvariantCulture)));
            }
            if (head == "EXEC" || head == "EXECUTE") { Exec(s); return; }
            Data(s);
        }

        private static List<List<Token>> Split(List<Token> s)
        {
            var parts = new List<List<Token>> { new List<Token>() }; var depth = 0;
            foreach (var t in s) { if (t.Text == "(") depth++; if (t.Text == ")") depth--; if (depth == 0 && t.Text == ",") parts.Add(new List<Token>()); else parts.Last().Add(t); }
            return parts;
        }

        private void Exec(List<Token> s)
        {
            var i = 1; string target = null;
            if (s[i].Kind == 'v' && s[i + 1].Text == "=") { target = s[i].Text; i += 2; }
            var procedure = s[i].Text.ToLowerInvariant(); i++;
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in Split(s.Skip(i).ToList()).Where(p => p.Count >= 3)) args[part[0].Text] = Scalar(part.Skip(2).ToList());
            // A call without @LockOwner fails on the dictionary lookup, while SQL Server's
            // sp_getapplock defaults the owner to Transaction; @LockMode is never read, so every
            // lock here is exclusive.
            var owner = string.Equals(Convert.ToString(args["@LockOwner"]), "Session", StringComparison.OrdinalIgnoreCase) ? (object)command.Connection : (object)(command.Transaction ?? command.Connection.Current ?? throw new SqlException(1223, "Transaction-owned app lock needs a transaction."));
            int code;
            // A return of 1 here means the same owner already held the lock, whereas SQL Server
            // returns 1 for a lock granted after waiting; a lock won after waiting returns 0 here.
            if (procedure == "sp_getapplock") code = SqliteLocks.Acquire(command.Connection.File, Convert.ToString(args["@Resource"]), owner, args.TryGetValue("@LockTimeout", out var timeout) ? Convert.ToInt32(timeout) : -1);
            else if (procedure == "sp_releaseapplock") code = SqliteLocks.Release(command.Connection.File, Convert.ToString(args["@Resource"]), owner);
            else throw new SqlException(2812, "Could not find stored procedure '" + procedure + "'.");
            if (target != null) variables[target] = code;
        }

        private bool Truth(List<Token> cond)
        {
            var value = Scalar(new List<Token> { W("CASE"), W("WHEN"), P("(") }.Concat(cond).Concat(new[] { P(")"), W("THEN"), new Token { Kind = 'n', Text = "1" }, W("ELSE"), new Token { Kind = 'n', Text = "0" }, W("END") }).ToList());
            return Convert.ToInt64(value) == 1;
        }
        private static Token W(string w) => new Token { Kind = 'w', Text = w };
        private static Token P(string p) => new Token { Kind = 'p', Text = p };

        private object Scalar(List<Token> expression)
        {
            var set = Run(new List<Token> { W("SELECT") }.Concat(expression).ToList(), true);
            return set.Rows.Count == 0 ? null : set.Rows[0][0];
        }

        private void Data(List<Token> s)
        {
            var head = s[0].Upper;
            var returns = head == "SELECT" || s.Any(t => t.Kind == 'w' && t.Upper == "OUTPUT");
            var set = Run(s, returns);
            variables["@@ROWCOUNT"] = returns ? set.Rows.Count : set.Affected;
            // A batch of only SELECT or CREATE statements reports 0 affected rows, while
            // SqlClient's ExecuteNonQuery gives -1 for statements that are not INSERT, UPDATE or
            // DELETE.
            if (head != "SELECT" && head != "CREATE") result.Affected += returns ? set.Rows.Count : set.Affected;
            // Only the first result set is kept; rows of later SELECTs or OUTPUT clauses in the
            // same batch are dropped, while SqlClient lets a reader move on to each with
            // NextResult.
            if (returns && result.Rows == null) result.Rows = set;
        }

        private ResultSet Run(List<Token> s, bool returns)
        {
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var sql = Translate(s, parameters);
            using (var c = command.Connection.Inner.CreateCommand())
            {
                c.CommandText = sql;
                if (transaction != null) c.Transaction = transaction;
                foreach (var p in parameters) c.Parameters.Add(new SqliteParameter(p.Key, Bind(p.Value)));
                var set = new ResultSet();
                if (!returns) { set.Affected = c.ExecuteNonQuery(); return set; }
                using (var r = c.ExecuteReader())
                {
                    for (var i = 0; i < r.FieldCount; i++) set.Names.Add(r.GetName(i));
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        for (var i = 0; i < r.FieldCount; i++)
                        {
                            var v = r.IsDBNull(i) ? null : r.GetValue(i);
                            var declared = (r.GetDataTypeName(i) ?? "").ToUpperInvariant();
                            // Beyond this narrowing, values keep SQLite's storage types: BIT reads
                            // back as int rather than bool, and GUIDs, dates and decimals come
                            // back as string or double rather than Guid, DateTime and decimal.
                            if (v is long l && declared != "BIGINT" && l >= int.MinValue && l <= int.MaxValue) v = (int)l;
                            row[i] = v;
                        }
                        set.Rows.Add(row);
                    }
                }
                return set;
            }
        }

        private static object Bind(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case DBNull _: return value;
                case Guid g: return g.ToString("D");
                case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
                case bool b: return b ? 1 : 0;
                case decimal m: return (double)m;
                case Enum e: return e.ToString();
                default: return value;
            }
        }

        // ---- dialect ----
        private string Translate(List<Token> s, Dictionary<string, object> parameters)
        {
            s = Rewrite(s);
            var head = s[0].Upper;
            var output = new StringBuilder(); string limit = null; string offset = null; var returning = false; var depth = 0; var create = head == "CREATE";
            for (var i = 0; i < s.Count; i++)
            {
                var t = s[i];
                if (t.Text == "(") depth++;
                if (t.Text == ")") depth--;
                var u = t.Kind == 'w' ? t.Upper : null;
                if (t.Kind != 's' && t.Upper == "DBO" && i + 1 < s.Count && s[i + 1].Text == ".") { i++; continue; }
                if (u == "SYSUTCDATETIME") { i += 2; output.Append(Param(parameters, DateTime.UtcNow)).Append(' '); continue; }
                if (u == "DATEADD")
                {
                    var close = Close(s, i + 1); var args = Split(s.GetRange(i + 2, close - i - 2));
                    var amount = Convert.ToDouble(Scalar(args[1]), CultureInfo.InvariantCulture);
                    var now = DateTime.UtcNow; var unit = args[0][0].Upper;
                    // DATEADD here always counts from this machine's current UTC time and ignores
                    // the date argument, and parts such as month or year raise error 155, whereas
                    // SQL Server adds to the given date in any part.
                    var at = unit.StartsWith("MI") ? now.AddMinutes(amount) : unit.StartsWith("HOUR") ? now.AddHours(amount) : unit.StartsWith("D") ? now.AddDays(amount) : unit.StartsWith("S") ? now.AddSeconds(amount) : throw new SqlException(155, "Unsupported DATEADD part " + unit);
                    output.Append(Param(parameters, at)).Append(' '); i = close; continue;
                }
                if (u == "OBJECT_ID" || u == "COL_LENGTH")
                {
                    var close = Close(s, i + 1); var args = Split(s.GetRange(i + 2, close - i - 2));
                    var table = TableName(Convert.ToString(Scalar(args[0])));
                    var exists = u == "OBJECT_ID" ? Exists(table, null) : Exists(table, Convert.ToString(Scalar(args[1])));
                    output.Append(exists ? "1 " : "NULL "); i = close; continue;
                }
                if (u == "TOP" && depth == 0 && head == "SELECT")
                {
                    if (s[i + 1].Text == "(") { limit = s[i + 2].Text; i += 3; } else { limit = s[i + 1].Text; i++; }
                    continue;
                }
                if (u == "OFFSET" && depth == 0) { offset = s[i + 1].Text; i += 2; continue; }
                if (u == "FETCH" && depth == 0) { limit = s[i + 2].Text; i += 4; continue; }
                if (u == "OUTPUT" && depth == 0) { returning = true; i += 3; continue; }
                if (create && u != null) { var mapped = ColumnType(s, ref i); if (mapped != null) { output.Append(mapped).Append(' '); continue; } }
                if (t.Kind == 'v') { var name = t.Text.StartsWith("@@") ? "@__" + t.Text.Substring(2).ToLowerInvariant() : t.Text; parameters[name] = variables.TryGetValue(t.Text, out var v) ? v : throw new SqlException(137, "Must declare the scalar variable \"" + t.Text + "\"."); output.Append(name).Append(' '); continue; }
                if (t.Kind == 's') { output.Append('\'').Append(t.Text.Replace("'", "''")).Append("' "); continue; }
                if (t.Kind == 'i') { output.Append('"').Append(t.Text).Append("\" "); continue; }
                output.Append(t.Text).Append(t.Text == "." ? "" : " ");
            }
            var sql = output.ToString().Replace(" . ", ".").Replace(" .", ".");
            if (limit != null) sql += " LIMIT " + Value(limit, parameters);
            if (offset != null) sql += " OFFSET " + Value(offset, parameters);
            if (returning) sql += " RETURNING *";
            return sql;
        }

        private string Value(string token, Dictionary<string, object> parameters)
        {
            if (!token.StartsWith("@")) return token;
            parameters[token] = variables[token]; return token;
        }

        private static string Param(Dictionary<string, object> parameters, object value)
        {
            var name = "@__p" + parameters.Count; parameters[name] = value; return name;
        }

        private static int Close(List<Token> s, int open)
        {
            var depth = 0;
            for (var i = open; i < s.Count; i++) { if (s[i].Text == "(") depth++; if (s[i].Text == ")" && --depth == 0) return i; }
            throw new SqlException(102, "Incorrect syntax near '('.");
        }

        private static string TableName(string name)
        {
            var joined = name.Replace("[dbo].", "").Replace("dbo.", "");
            return joined.Trim('[', ']');
        }

        private bool Exists(string table, string column)
        {
            using (var c = command.Connection.Inner.CreateCommand())
            {
                if (transaction != null) c.Transaction = transaction;
                c.CommandText = column == null ? "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@t" : "SELECT COUNT(*) FROM pragma_table_info(@t) WHERE name=@c";
                c.Parameters.Add(new SqliteParameter("@t", table));
                if (column != null) c.Parameters.Add(new SqliteParameter("@c", column));
                return Convert.ToInt64(c.ExecuteScalar()) > 0;
            }
        }

        private static string ColumnType(List<Token> s, ref int i)
        {
            var u = s[i].Upper;
            var hasSize = i + 1 < s.Count && s[i + 1].Text == "(";
            if (i + 1 < s.Count && s[i + 1].Kind == 'w' && s[i + 1].Upper == "IDENTITY")
            {
                // SQLite numbers rows itself only for INTEGER PRIMARY KEY; the rest of the column
                // definition (sizes, NOT NULL, PRIMARY KEY) is implied.
                var depth = 0;
                // Seed and increment are dropped and the identity column always becomes the
                // table's primary key, unlike SQL Server, where IDENTITY implies no key and
                // honours its seed.
                while (i + 1 < s.Count && !(depth == 0 && (s[i + 1].Text == "," || s[i + 1].Text == ")"))) { i++; if (s[i].Text == "(") depth++; if (s[i].Text == ")") depth--; }
                return "INTEGER PRIMARY KEY AUTOINCREMENT";
            }
            string mapped;
            switch (u)
            {
                case "UNIQUEIDENTIFIER": case "NVARCHAR": case "VARCHAR": case "NCHAR": case "CHAR": case "DATETIME2": case "DATETIME": case "DATE": case "NTEXT": mapped = "TEXT"; break;
                case "BIT": case "INT": case "SMALLINT": case "TINYINT": mapped = "INT"; break;
                case "BIGINT": mapped = "BIGINT"; break;
                case "DECIMAL": case "NUMERIC": case "FLOAT": case "MONEY": mapped = "REAL"; break;
                case "CLUSTERED": case "NONCLUSTERED": return "";
                default: return null;
            }
            if (hasSize && (mapped == "TEXT" || mapped == "REAL")) i = Close(s, i + 1);
            return mapped;
        }

        // Statement shapes SQLite lacks: the CTE update and DELETE with JOIN.
        private static List<Token> Rewrite(List<Token> s)
        {
            var head = s[0].Upper;
            if (head == "WITH")
            {
                // WITH cte AS (SELECT TOP(n) * FROM t WHERE ... ORDER BY ...) UPDATE cte SET ... [OUTPUT inserted.*]
                var open = 3; var close = Close(s, open); var inner = s.GetRange(open + 1, close - open - 1);
                var from = inner.FindIndex(t => t.Kind == 'w' && t.Upper == "FROM");
                var top = inner.FindIndex(t => t.Kind == 'w' && t.Upper == "TOP");
                var n = inner[top + 1].Text == "(" ? inner[top + 2] : inner[top + 1];
                var table = inner[from + 1];
                var rest = inner.Skip(from + 2).ToList();
                var update = s.Skip(close + 1).ToList();
                var output = new List<Token> { update[0], table };
                var where = update.FindIndex(t => t.Kind == 'w' && t.Upper == "OUTPUT");
                var set = update.Skip(2).Take((where < 0 ? update.Count : where) - 2).ToList();
                output.AddRange(set);
                output.AddRange(new[] { W("WHERE"), W("rowid"), W("IN"), P("("), W("SELECT"), W("rowid"), W("FROM"), table });
                output.AddRange(rest);
                output.AddRange(new[] { W("LIMIT"), n, P(")") });
                if (where >= 0) output.AddRange(update.Skip(where));
                return output;
            }
            if (head == "DELETE" && s.Count > 2 && s[1].Upper != "FROM")
            {
                // DELETE alias FROM t alias JOIN ... WHERE ...
                var alias = s[1]; var table = s[3];
                var output = new List<Token> { W("DELETE"), W("FROM"), table, W("WHERE"), W("rowid"), W("IN"), P("("), W("SELECT"), alias, P("."), W("rowid") };
                output.AddRange(s.Skip(2)); output.Add(P(")"));
                return output;
            }
            return s;
        }
    }

    /// <summary>sp_getapplock for the stand-in: one holder a resource, owned by a transaction or a connection.</summary>
    internal static class SqliteLocks
    {
        private sealed class Held { public object Owner; public int Count; }
        /// <summary>
        /// App locks live in this process's memory, keyed by database file and lower-cased
        /// resource, so other processes on the same file do not see them, unlike SQL Server, where
        /// app locks hold across all sessions.
        /// </summary>
        private static readonly Dictionary<string, Held> locks = new Dictionary<string, Held>();

        public static string FileOf(string connectionString)
        {
            foreach (var part in (connectionString ?? "").Split(';'))
            {
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && new[] { "data source", "datasource", "filename" }.Contains(kv[0].Trim().ToLowerInvariant()))
                {
                    // |DataDirectory| and relative names resolve under the site's folder.
                    var file = kv[1].Trim().Replace("|DataDirectory|", (AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('/') + "/");
                    return System.IO.Path.IsPathRooted(file) ? file : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                }
            }
            return connectionString;
        }

        public static int Acquire(string file, string resource, object owner, int timeoutMs)
        {
            var key = file + "|" + resource.ToLowerInvariant();
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs < 0 ? int.MaxValue / 2 : timeoutMs);
            while (true)
            {
                lock (locks)
                {
                    if (!locks.TryGetValue(key, out var held)) { locks[key] = new Held { Owner = owner, Count = 1 }; return 0; }
                    if (ReferenceEquals(held.Owner, owner)) { held.Count++; return 1; }
                }
                if (DateTime.UtcNow >= deadline) return -1;
                Thread.Sleep(20);
            }
        }

        public static int Release(string file, string resource, object owner)
        {
            var key = file + "|" + resource.ToLowerInvariant();
            lock (locks)
            {
                if (!locks.TryGetValue(key, out var held) || !ReferenceEquals(held.Owner, owner)) return -999;
                if (--held.Count == 0) locks.Remove(key);
                return 0;
            }
        }

        public static void ReleaseAll(object owner)
        {
            lock (locks) foreach (var key in locks.Where(p => ReferenceEquals(p.Value.Owner, owner)).Select(p => p.Key).ToList()) locks.Remove(key);
        }
    }
}
