using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>Table cst (ICMS CST and the CSOSN it maps to).</summary>
    public class CstDAO
    {
        private readonly SqlConnection conexao;

        public CstDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>The row of the 3-digit CST, or null when it is unknown.</summary>
        public POJOS.Cst LocalizarRegistro(string codigoCst)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT csosn FROM cst WITH (NOLOCK) WHERE cst = @cst", conexao))
            {
                cmd.Parameters.AddWithValue("@cst", codigoCst);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        POJOS.Cst cst = new POJOS.Cst();
                        cst.csosn = Texto(dr, "csosn");
                        return cst;
                    }
                }
            }
            return null;
        }
    }
}
