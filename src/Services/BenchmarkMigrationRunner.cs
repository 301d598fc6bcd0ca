/*
 * Applies embedded SQL scripts to the database at most once each, all inside one transaction. An
 * exclusive application lock owned by that transaction keeps concurrent runners from working at
 * the same time. A journal table stores each script's name with a checksum of its text. Each
 * script is skipped if it is already journalled with a matching checksum, and otherwise it is run
 * and then journalled. Any failure, including a changed script, rolls back every script applied in
 * that call.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Ixrovik.Benchmark.Models;

namespace Ixrovik.Benchmark.Services
{
    public sealed class BenchmarkMigrationRunner
    {
        private readonly string connectionString;

        public BenchmarkMigrationRunner(string connectionString) => this.connectionString = connectionString;

        public void ApplyPendingMigrations(Assembly assembly = null)
        {
            // With no assembly given, scripts are read from the assembly that defines this class.
            assembly = assembly ?? typeof(BenchmarkMigrationRunner).Assembly;
            using (var cn = new SqlConnection(connectionString))
            {
                cn.Open();
                using (var tx = cn.BeginTransaction())
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DECLARE @r int; EXEC @r=sp_getapplock @Resource=N'Ixrovik.Benchmark.Migrations',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=30000; IF @r<0 THROW 51001,'Cannot acquire migration lock',1;\nIF OBJECT_ID(N'[dbo].[Ixrovik.Benchmark.DbJournal]',N'U') IS NULL CREATE TABLE [dbo].[Ixrovik.Benchmark.DbJournal](ScriptName nvarchar(255) NOT NULL PRIMARY KEY,Checksum varchar(64) NOT NULL,Applied datetime2 NOT NULL);";
                    cmd.ExecuteNonQuery();
                    // Resources are ordered by ordinal text comparison, so ixrovikBenchmark.10.sql
                    // sorts before ixrovikBenchmark.2.sql.
                    foreach (var resource in assembly.GetManifestResourceNames().Where(n => Regex.IsMatch(n, @"ixrovikBenchmark\.\d+\.sql$")).OrderBy(n => n, StringComparer.Ordinal))
                    {
                        string sql;
                        using (var stream = assembly.GetManifestResourceStream(resource))
                        using (var reader = new StreamReader(stream)) sql = reader.ReadToEnd();
                        // The journal key is only the matched suffix, so a resource's namespace
                        // prefix does not affect whether it counts as applied.
                        var name = Regex.Match(resource, @"ixrovikBenchmark\.\d+\.sql$").Value;
                        var hash = Fingerprint.Hash(Encoding.UTF8.GetBytes(sql));
                        cmd.Parameters.Clear(); cmd.Parameters.AddWithValue("@name", name);
                        cmd.CommandText = "SELECT Checksum FROM [Ixrovik.Benchmark.DbJournal] WHERE ScriptName=@name";
                        // A script whose text changed after being journalled throws instead of
                        // running again, which rolls back the whole call.
                        if (cmd.ExecuteScalar() is string checksum) { if (checksum != hash) throw new InvalidOperationException("Benchmark migration checksum mismatch: " + name); continue; }
                        cmd.Parameters.Clear(); cmd.CommandText = sql; cmd.ExecuteNonQuery();
                        // The journal row is written in the same transaction, so a script and its
                        // record commit or roll back together.
                        cmd.Parameters.AddWithValue("@name", name); cmd.Parameters.AddWithValue("@hash", hash); cmd.CommandText = "INSERT INTO [Ixrovik.Benchmark.DbJournal] VALUES(@name,@hash,SYSUTCDATETIME())"; cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }
    }
}
