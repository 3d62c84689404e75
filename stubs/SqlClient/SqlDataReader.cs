// Stand-in for SQL Server's client (System.Data.SqlClient.SqlDataReader): SQL Server can't run here,
// so the rows come from SQLite through Mono.Data.Sqlite, typed as SQL Server would type them
// from each column's declared type.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>Forward-only rows of a SqlCommand.</summary>
    public class SqlDataReader : IDisposable
    {
        private readonly SqlConnection conexao;
        private readonly SqliteCommand comando;
        private readonly SqliteDataReader leitor;
        private bool fechado;

        internal SqlDataReader(SqlConnection conexao, SqliteCommand comando, SqliteDataReader leitor)
        {
            this.conexao = conexao;
            this.comando = comando;
            this.leitor = leitor;
            conexao.LeitoresAbertos.Add(this);
        }

        public bool HasRows
        {
            get { return leitor.HasRows; }
        }

        public int FieldCount
        {
            get { return leitor.FieldCount; }
        }

        public object this[int i]
        {
            get { return GetValue(i); }
        }

        public object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public bool Read()
        {
            return SqlException.Traduzir(leitor.Read);
        }

        public string GetName(int i)
        {
            return leitor.GetName(i);
        }

        public int GetOrdinal(string name)
        {
            return leitor.GetOrdinal(name);
        }

        public bool IsDBNull(int i)
        {
            return leitor.IsDBNull(i);
        }

        /// <summary>
        /// The value typed from the column's declared type: INT -> int, BIGINT -> long,
        /// DECIMAL/NUMERIC/MONEY -> decimal, DATETIME/DATE -> DateTime, BIT -> bool,
        /// CHAR/VARCHAR/TEXT -> string; NULL -> DBNull. Expressions keep SQLite's value.
        /// </summary>
        public object GetValue(int i)
        {
            object valor = leitor.GetValue(i);
            if (valor == DBNull.Value)
                return valor;
            string tipo = leitor.GetDataTypeName(i).ToUpperInvariant();
            int parentese = tipo.IndexOf('(');
            if (parentese >= 0)
                tipo = tipo.Substring(0, parentese);
            switch (tipo.Trim())
            {
                case "INT":
                case "INTEGER":
                    return Convert.ToInt32(valor, CultureInfo.InvariantCulture);
                case "BIGINT":
                    return Convert.ToInt64(valor, CultureInfo.InvariantCulture);
                case "DECIMAL":
                case "NUMERIC":
                case "MONEY":
                    return Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
                case "DATETIME":
                case "DATE":
                    return Convert.ToDateTime(valor, CultureInfo.InvariantCulture);
                case "BIT":
                    return Convert.ToBoolean(valor, CultureInfo.InvariantCulture);
                case "CHAR":
                case "VARCHAR":
                case "TEXT":
                    return Convert.ToString(valor, CultureInfo.InvariantCulture);
                default:
                    return valor;
            }
        }

        /// <summary>
        /// This getter and GetDecimal, GetDateTime and GetBoolean run the value through Convert, so
        /// a BIGINT or text column is converted or fails by Convert's rules. SqlClient's typed
        /// getters throw InvalidCastException unless the column already has that type.
        /// </summary>
        public int GetInt32(int i)
        {
            return Convert.ToInt32(GetValue(i), CultureInfo.InvariantCulture);
        }

        public string GetString(int i)
        {
            // A NULL column makes this cast throw InvalidCastException. SqlClient throws
            // SqlNullValueException instead.
            return (string)GetValue(i);
        }

        public decimal GetDecimal(int i)
        {
            return Convert.ToDecimal(GetValue(i), CultureInfo.InvariantCulture);
        }

        public DateTime GetDateTime(int i)
        {
            return Convert.ToDateTime(GetValue(i), CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(int i)
        {
            return Convert.ToBoolean(GetValue(i), CultureInfo.InvariantCulture);
        }

        public void Close()
        {
            if (fechado)
                return;
            fechado = true;
            conexao.LeitoresAbertos.Remove(this);
            leitor.Close();
            comando.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
