using System;
using System.Configuration;
using System.IO;

namespace ACBrConfig.Tests
{
    /// <summary>Makes a fresh test database from src/DB/schema.sql plus the rows a test needs.</summary>
    public static class BancoTeste
    {
        /// <summary>
        /// Deletes the SQLite file named by the "ERP" connection string and creates it again from
        /// schema.sql followed by sqlExtra (T-SQL, run through the SqlClient stand-in).
        /// </summary>
        public static void Criar(string sqlExtra = "")
        {
            string conexao = ConfigurationManager.ConnectionStrings["ERP"].ConnectionString;
            string arquivo = conexao.Substring(conexao.IndexOf('=') + 1).Trim();
            File.Delete(arquivo);
            File.Delete(arquivo + "-wal");
            File.Delete(arquivo + "-shm");

            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            // var: the test project sees System.Data's SqlClient types too, so it can't name the stand-in's.
            using (var c = new DB.ConexaoSql().Open())
            using (var comando = c.CreateCommand())
            {
                comando.CommandText = schema + Environment.NewLine + sqlExtra;
                comando.ExecuteNonQuery();
            }
        }
    }
}
