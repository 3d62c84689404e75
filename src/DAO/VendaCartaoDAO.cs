/*
 * Looks up the card details stored for one payment form of an invoice and maps at most one row
 * into a POJOS.VendaCartao. The connection comes from the caller and must already be open.
 */
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>Table venda_cartao (card data of a sale: acquirer CNPJ, NSU, brand).</summary>
    public class VendaCartaoDAO
    {
        private readonly SqlConnection conexao;

        public VendaCartaoDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>The card data of the invoice for this payment form, or null when none.</summary>
        public POJOS.VendaCartao DadosCartao(int nfSaidaId, int formaPagamentoId)
        {
            // ORDER BY venda_cartao_id makes the result predictable when an invoice has several
            // card rows for the same payment form. The row with the lowest id is returned and the
            // rest are ignored.
            string sql = "SELECT cnpj, nsu, bandeira_nfe_id FROM venda_cartao WITH (NOLOCK) " +
                         " WHERE nf_saida_id = @nf_saida_id AND forma_pagamento_id = @forma_pagamento_id ORDER BY venda_cartao_id";
            using (SqlCommand cmd = new SqlCommand(sql, conexao))
            {
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.Parameters.AddWithValue("@forma_pagamento_id", formaPagamentoId);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        POJOS.VendaCartao cartao = new POJOS.VendaCartao();
                        cartao.Cnpj = Texto(dr, "cnpj");
                        cartao.Nsu = Texto(dr, "nsu");
                        cartao.bandeira_nfe_id = Inteiro(dr, "bandeira_nfe_id");
                        return cartao;
                    }
                }
            }
            return null;
        }
    }
}
