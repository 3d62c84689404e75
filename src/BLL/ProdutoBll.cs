/*
 * Looks up rows of the tax-reform tables. Each method opens its own connection, runs a
 * parameterized single-table SELECT and maps the first matching row's flag columns through Logico
 * into a new POJO. Both methods return null when no row matches, so callers must check before
 * reading the flags. Only the selected columns are filled in, and every other property of the
 * returned object keeps its default.
 */
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace BLL
{
    /// <summary>Product rules of the tax reform (IBS/CBS): classification and CST lookups.</summary>
    public class ProdutoBll
    {
        /// <summary>The cClassTrib row (6-digit code) of the IBS/CBS CST, or null when unknown.</summary>
        public POJOS.TribCClasstrib LocalizaTribCClassTrib(string codigoClassTrib, string cstIbsCbs)
        {
            using (SqlConnection conexao = new DB.ConexaoSql().Open())
            using (SqlCommand cmd = new SqlCommand("SELECT ind_trib_regular, ind_credito_pres FROM trib_cclasstrib WITH (NOLOCK) WHERE codigo = @codigo AND cst_codigo = @cst_codigo", conexao))
            {
                // Both keys must match, so a cClassTrib code that exists under a different CST
                // still gives null.
                cmd.Parameters.AddWithValue("@codigo", codigoClassTrib);
                cmd.Parameters.AddWithValue("@cst_codigo", cstIbsCbs);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        POJOS.TribCClasstrib registro = new POJOS.TribCClasstrib();
                        registro.ind_trib_regular = Logico(dr, "ind_trib_regular");
                        registro.ind_credito_pres = Logico(dr, "ind_credito_pres");
                        return registro;
                    }
                }
            }
            return null;
        }

        /// <summary>The IBS/CBS CST row with its group flags, or null when unknown.</summary>
        public POJOS.TribCst LocalizaTribCst(string codigoCst)
        {
            // WITH (NOLOCK) reads without shared locks, so it can see a row that another open
            // transaction has changed but not yet committed.
            using (SqlConnection conexao = new DB.ConexaoSql().Open())
            using (SqlCommand cmd = new SqlCommand("SELECT ind_gDif, ind_gIBSCBS, ind_gIBSCBSMono, ind_gTransfCred FROM trib_cst WITH (NOLOCK) WHERE codigo = @codigo", conexao))
            {
                cmd.Parameters.AddWithValue("@codigo", codigoCst);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        POJOS.TribCst registro = new POJOS.TribCst();
                        // The four group flags are read separately; nothing here enforces any
                        // combination of them.
                        registro.ind_gDif = Logico(dr, "ind_gDif");
                        registro.ind_gIBSCBS = Logico(dr, "ind_gIBSCBS");
                        registro.ind_gIBSCBSMono = Logico(dr, "ind_gIBSCBSMono");
                        registro.ind_gTransfCred = Logico(dr, "ind_gTransfCred");
                        return registro;
                    }
                }
            }
            return null;
        }
    }
}
