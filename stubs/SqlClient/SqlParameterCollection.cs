// Stand-in for SQL Server's client (System.Data.SqlClient.SqlParameterCollection): SQL Server can't run here,
// so the parameters are kept for SqlCommand to hand to SQLite through Mono.Data.Sqlite.
using System.Collections.Generic;
using System.Data;

namespace System.Data.SqlClient
{
    /// <summary>The parameters of a SqlCommand.</summary>
    public class SqlParameterCollection
    {
        internal readonly List<SqlParameter> Lista = new List<SqlParameter>();

        public SqlParameter Add(SqlParameter value)
        {
            Lista.Add(value);
            return value;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return Add(new SqlParameter(parameterName, sqlDbType));
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return Add(new SqlParameter(parameterName, sqlDbType));
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }
    }
}
