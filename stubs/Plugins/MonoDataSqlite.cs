// Stand-in for Mono.Data.Sqlite (Unity's bundled SQLite provider): thin subclasses and a wrapper over Microsoft.Data.Sqlite
// that take Mono's connection strings (`URI=file:<path>`, `Data Source=<path>`, `Timeout=<s>`; not pooled, as in Mono).
using System.Data;
using System.Data.Common;
using System.Linq;
using M = Microsoft.Data.Sqlite;

namespace Mono.Data.Sqlite
{
    public class SqliteConnection : M.SqliteConnection
    {
        public SqliteConnection(string connectionString) : base(Translate(connectionString)) { }

        static string Translate(string mono) => string.Join(";", mono.Split(';', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2)).Where(kv => kv[0].Trim().ToLowerInvariant() != "version").Select(kv => kv[0].Trim().ToLowerInvariant() switch
            {
                "uri" => "Data Source=" + (kv[1].StartsWith("file:") ? kv[1].Substring(5) : kv[1]),
                "timeout" => "Default Timeout=" + kv[1],
                _ => string.Join("=", kv),
            }).Append("Pooling=False"));

        public new SqliteCommand CreateCommand()
        {
            using var probe = base.CreateCommand(); // carries the connection's pending transaction, as Mono's commands join it
            var command = new SqliteCommand { Connection = this, CommandTimeout = DefaultTimeout };
            ((M.SqliteCommand)command).Transaction = probe.Transaction;
            return command;
        }
        public new SqliteTransaction BeginTransaction() => new(base.BeginTransaction());
    }

    public class SqliteCommand : M.SqliteCommand
    {
        SqliteTransaction transaction;
        public new SqliteTransaction Transaction
        {
            get => transaction;
            set { transaction = value; base.Transaction = value?.inner; }
        }
    }

    public class SqliteTransaction : DbTransaction
    {
        internal readonly M.SqliteTransaction inner;
        internal SqliteTransaction(M.SqliteTransaction inner) => this.inner = inner;
        public override IsolationLevel IsolationLevel => inner.IsolationLevel;
        protected override DbConnection DbConnection => inner.Connection;
        public override void Commit() => inner.Commit();
        public override void Rollback() => inner.Rollback();
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
