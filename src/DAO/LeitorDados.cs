/*
 * Turns one named column of the reader's current row into a .NET value, substituting "", 0,
 * DateTime.MinValue or false for DBNull so the Carregar methods need no null checks. The name must
 * be in the SELECT or the reader's indexer throws.
 */
using System;
using System.Data.SqlClient;

namespace DAO
{
    /// <summary>Reads a column of the current row, with the type's empty value when it is NULL.</summary>
    internal static class LeitorDados
    {
        public static string Texto(SqlDataReader dr, string campo)
        {
            return dr[campo] == DBNull.Value ? "" : dr[campo].ToString();
        }

        public static int Inteiro(SqlDataReader dr, string campo)
        {
            return dr[campo] == DBNull.Value ? 0 : Convert.ToInt32(dr[campo]);
        }

        public static decimal Valor(SqlDataReader dr, string campo)
        {
            return dr[campo] == DBNull.Value ? 0 : Convert.ToDecimal(dr[campo]);
        }

        public static DateTime Data(SqlDataReader dr, string campo)
        {
            return dr[campo] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dr[campo]);
        }

        public static bool Logico(SqlDataReader dr, string campo)
        {
            // The && short-circuits, so Convert.ToBoolean never receives DBNull.
            return dr[campo] != DBNull.Value && Convert.ToBoolean(dr[campo]);
        }
    }
}
