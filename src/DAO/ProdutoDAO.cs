using System;
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>Table produto, and the ANP fuel descriptions (table anp).</summary>
    public class ProdutoDAO
    {
        private readonly SqlConnection conexao;

        // The columns a caller may search by.
        private static readonly string[] Campos =
        {
            "produto_id", "empresa_id", "nome_produto", "ean", "ncm", "cest", "unidade", "cbenef", "codigo_anp", "peso"
        };

        public ProdutoDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>
        /// The company's product whose column campo equals valor, or null. campo must be a column
        /// of produto. The last argument is not used here (its meaning is not visible at the call
        /// sites, which always pass false).
        /// </summary>
        public POJOS.Produto LocalizarRegistro(string valor, string campo, SqlTransaction tran, int empresaId, bool opcao)
        {
            if (Array.IndexOf(Campos, campo) < 0)
            {
                throw new ArgumentException("Campo de produto inválido: " + campo);
            }
            string sql = "SELECT codigo_anp, peso FROM produto WITH (NOLOCK) WHERE " + campo + " = @valor AND empresa_id = @empresa_id";
            using (SqlCommand cmd = new SqlCommand(sql, conexao, tran))
            {
                cmd.Parameters.AddWithValue("@valor", valor);
                cmd.Parameters.AddWithValue("@empresa_id", empresaId);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        POJOS.Produto produto = new POJOS.Produto();
                        produto.codigo_anp = Texto(dr, "codigo_anp");
                        produto.peso = Valor(dr, "peso");
                        return produto;
                    }
                }
            }
            return null;
        }

        /// <summary>Description of the ANP product code, "" when the code is unknown.</summary>
        public string DescricaoAnp(string codigoAnp)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT descricao FROM anp WITH (NOLOCK) WHERE codigo_anp = @codigo_anp", conexao))
            {
                cmd.Parameters.AddWithValue("@codigo_anp", codigoAnp);
                object descricao = cmd.ExecuteScalar();
                return descricao == null || descricao == DBNull.Value ? "" : descricao.ToString();
            }
        }
    }
}
