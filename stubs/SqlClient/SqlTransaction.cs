// Stand-in for SQL Server's client (System.Data.SqlClient.SqlTransaction): SQL Server can't run here,
// so the transaction is a SQLite transaction opened through Mono.Data.Sqlite.
using System;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>Transaction on one SqlConnection.</summary>
    public class SqlTransaction : IDisposable
    {
        internal readonly SqliteTransaction Sqlite;

        internal SqlTransaction(SqlConnection conexao, SqliteTransaction transacao)
        {
            Connection = conexao;
            Sqlite = transacao;
        }

        public SqlConnection Connection { get; }

        public void Commit()
        {
            SqlException.Traduzir(Sqlite.Commit);
        }

        public void Rollback()
        {
            SqlException.Traduzir(Sqlite.Rollback);
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }
    }
}
