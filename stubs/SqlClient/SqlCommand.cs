// Stand-in for SQL Server's client (System.Data.SqlClient.SqlCommand): SQL Server can't run here,
// so the command runs on SQLite through Mono.Data.Sqlite, after rewriting the few T-SQL constructs
// the project uses into SQLite's dialect.
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>A T-SQL text run on a SqlConnection, with its parameters.</summary>
    public class SqlCommand : IDisposable
    {
        public SqlCommand() : this(null, null, null)
        {
        }

        public SqlCommand(string cmdText) : this(cmdText, null, null)
        {
        }

        public SqlCommand(string cmdText, SqlConnection connection) : this(cmdText, connection, null)
        {
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction)
        {
            CommandText = cmdText;
            Connection = connection;
            Transaction = transaction;
            CommandType = CommandType.Text;
            Parameters = new SqlParameterCollection();
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public SqlConnection Connection { get; set; }

        public SqlTransaction Transaction { get; set; }

        public SqlParameterCollection Parameters { get; }

        public SqlDataReader ExecuteReader()
        {
            SqliteCommand comando = Preparar();
            try
            {
                return new SqlDataReader(Connection, comando, comando.ExecuteReader());
            }
            catch (SqliteException e)
            {
                comando.Dispose();
                throw new SqlException(e);
            }
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand comando = Preparar())
            {
                return SqlException.Traduzir(comando.ExecuteNonQuery);
            }
        }

        public object ExecuteScalar()
        {
            using (SqlDataReader leitor = ExecuteReader())
            {
                return leitor.Read() ? leitor.GetValue(0) : null;
            }
        }

        public void Dispose()
        {
        }

        private SqliteCommand Preparar()
        {
            SqliteCommand comando = Connection.Sqlite.CreateCommand();
            comando.CommandText = TraduzirSql(CommandText);
            if (Transaction != null)
                comando.Transaction = Transaction.Sqlite;
            foreach (SqlParameter p in Parameters.Lista)
            {
                string nome = p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName;
                comando.Parameters.Add(new SqliteParameter(nome, ValorSqlite(p)));
            }
            return comando;
        }

        /// <summary>Rewrites the T-SQL constructs the project uses into SQLite; nothing else.</summary>
        internal static string TraduzirSql(string sql)
        {
            const RegexOptions opcoes = RegexOptions.IgnoreCase;
            // Table hints: "WITH (NOLOCK)", "(NOLOCK)", also glued to an alias as in "D(NOLOCK) ON(".
            sql = Regex.Replace(sql, @"(\bWITH\s*)?\(\s*NOLOCK\s*\)", " ", opcoes);
            sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY\b", "INTEGER PRIMARY KEY AUTOINCREMENT", opcoes);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", opcoes);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "datetime('now','localtime')", opcoes);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", opcoes);
            // "SELECT TOP n ..." of a single query becomes "SELECT ... LIMIT n".
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", opcoes);
            if (top.Success)
                sql = "SELECT " + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return sql;
        }

        /// <summary>The value as SQLite should store it: dates as 'yyyy-MM-dd HH:mm:ss', decimals as numbers.</summary>
        private static object ValorSqlite(SqlParameter p)
        {
            object valor = p.Value;
            if (valor == null)
                return DBNull.Value;
            if (valor is DateTime)
            {
                DateTime data = (DateTime)valor;
                if (p.SqlDbType == SqlDbType.Date)
                    data = data.Date;
                return data.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (valor is decimal)
                return Convert.ToDouble((decimal)valor);
            if (valor is bool)
                return (bool)valor ? 1 : 0;
            return valor;
        }
    }
}
