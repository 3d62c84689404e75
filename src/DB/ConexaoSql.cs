using System.Configuration;
using System.Data.SqlClient;

namespace DB
{
    /// <summary>Opens connections to the ERP database named in the host's App.config.</summary>
    public class ConexaoSql
    {
        private SqlConnection conexao;

        public SqlConnection Open()
        {
            conexao = new SqlConnection(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);
            conexao.Open();
            return conexao;
        }

        public void Close()
        {
            if (conexao != null) conexao.Dispose();
        }
    }
}
