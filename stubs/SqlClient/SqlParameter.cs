// Stand-in for SQL Server's client (System.Data.SqlClient.SqlParameter): SQL Server can't run here,
// so the parameter's value is handed to SQLite through Mono.Data.Sqlite.
using System;
using System.Data;

namespace System.Data.SqlClient
{
    /// <summary>A named value of a SqlCommand.</summary>
    public class SqlParameter
    {
        public SqlParameter()
        {
        }

        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }

        public SqlDbType SqlDbType { get; set; }
    }
}
