using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>Table ncm_nao_tributado (NCMs with a zero PIS/COFINS rate and their percentage).</summary>
    public class NcmNaoTributadoDAO
    {
        private readonly SqlConnection conexao;

        public NcmNaoTributadoDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>The row of the NCM, or null when it is not listed.</summary>
        public POJOS.NcmNaoTributado LocalizarRegistro(string ncm)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT percentual_pis_cofins FROM ncm_nao_tributado WITH (NOLOCK) WHERE ncm = @ncm", conexao))
            {
                cmd.Parameters.AddWithValue("@ncm", ncm);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        POJOS.NcmNaoTributado registro = new POJOS.NcmNaoTributado();
                        registro.percentual_pis_cofins = Valor(dr, "percentual_pis_cofins");
                        return registro;
                    }
                }
            }
            return null;
        }
    }
}
