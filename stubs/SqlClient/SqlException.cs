// Stand-in for SQL Server's client (System.Data.SqlClient.SqlException): SQL Server can't run here,
// so the errors SQLite raises through Mono.Data.Sqlite come out as this exception.
using System;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>A database error, carrying SQLite's message.</summary>
    public class SqlException : Exception
    {
        internal SqlException(SqliteException erro) : base(erro.Message, erro)
        {
        }

        internal static T Traduzir<T>(Func<T> chamada)
        {
            try
            {
                return chamada();
            }
            catch (SqliteException e)
            {
                throw new SqlException(e);
            }
        }

        internal static void Traduzir(Action chamada)
        {
            Traduzir(() => { chamada(); return 0; });
        }
    }
}
