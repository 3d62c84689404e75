// Stand-in for SQL Server's client (System.Data.SqlClient.SqlConnection): SQL Server can't run here,
// so the connection opens a SQLite database file through Mono.Data.Sqlite instead.
using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>Connection to the SQLite file named by "Data Source=&lt;file&gt;".</summary>
    public class SqlConnection : IDisposable
    {
        internal readonly SqliteConnection Sqlite;
        internal readonly List<SqlDataReader> LeitoresAbertos = new List<SqlDataReader>();

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
            // WAL lets a second connection read while this one holds a transaction; the default timeout
            // (seconds) makes a writer wait for another connection's lock instead of failing at once.
            Sqlite = new SqliteConnection(connectionString.TrimEnd(';') + ";Journal Mode=WAL;Default Timeout=10");
        }

        public string ConnectionString { get; }

        public ConnectionState State
        {
            get { return Sqlite.State; }
        }

        public void Open()
        {
            SqlException.Traduzir(Sqlite.Open);
        }

        public SqlTransaction BeginTransaction()
        {
            return BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public SqlTransaction BeginTransaction(IsolationLevel iso)
        {
            // SQLite has no isolation levels to choose; a deferred BEGIN takes its locks only when needed.
            return new SqlTransaction(this, SqlException.Traduzir(() => Sqlite.BeginTransaction(IsolationLevel.ReadCommitted)));
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(null, this);
        }

        public void Close()
        {
            // As with SQL Server, closing the connection closes its open readers.
            foreach (SqlDataReader leitor in LeitoresAbertos.ToArray())
                leitor.Close();
            SqlException.Traduzir(Sqlite.Close);
        }

        public void Dispose()
        {
            Close();
            Sqlite.Dispose();
        }
    }
}
