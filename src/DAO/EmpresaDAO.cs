/*
 * Looks up one company by id and returns its three authorized CNPJ columns, each read through
 * LeitorDados.Texto so that a NULL column comes back as an empty string rather than null.
 */
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>Table empresa (the CNPJs allowed to download the company's XML).</summary>
    public class EmpresaDAO
    {
        /// <summary>
        /// The caller opens and closes this connection; LocalizarRegistro only runs a command on
        /// it.
        /// </summary>
        private readonly SqlConnection conexao;

        public EmpresaDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>The company, or null when it does not exist.</summary>
        public POJOS.Empresa LocalizarRegistro(int empresaId)
        {
            string sql = "SELECT cnpj_autorizado1, cnpj_autorizado2, cnpj_autorizado3 FROM empresa WITH (NOLOCK) WHERE empresa_id = @empresa_id";
            using (SqlCommand cmd = new SqlCommand(sql, conexao))
            {
                cmd.Parameters.AddWithValue("@empresa_id", empresaId);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Only the first matching row is read. With no row, the reader is disposed and
                    // the method falls through to return null.
                    if (dr.Read())
                    {
                        POJOS.Empresa empresa = new POJOS.Empresa();
                        empresa.cnpj_autorizado1 = Texto(dr, "cnpj_autorizado1");
                        empresa.cnpj_autorizado2 = Texto(dr, "cnpj_autorizado2");
                        empresa.cnpj_autorizado3 = Texto(dr, "cnpj_autorizado3");
                        return empresa;
                    }
                }
            }
            return null;
        }
    }
}
