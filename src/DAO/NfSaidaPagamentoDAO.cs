using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>
    /// Table nf_saida_pagamento, aliased E, joined to forma_pagamento for the NF-e payment code,
    /// the card flag and the SAT card administrator code.
    /// </summary>
    public class NfSaidaPagamentoDAO
    {
        private readonly SqlConnection conexao;

        private const string SqlBase =
            "SELECT E.forma_pagamento_id, E.valor, E.troco, " +
            " F.forma_pagamento_nfe_id, F.cartao, F.codigo_adm_mfe_sat " +
            " FROM nf_saida_pagamento E WITH (NOLOCK) " +
            " LEFT JOIN forma_pagamento F WITH (NOLOCK) ON F.forma_pagamento_id = E.forma_pagamento_id ";

        public NfSaidaPagamentoDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>The payments selected by the caller's " WHERE E...." text.</summary>
        public List<POJOS.NfSaidaPagamento> TodosRegistros(string filtro, SqlTransaction tran)
        {
            List<POJOS.NfSaidaPagamento> lista = new List<POJOS.NfSaidaPagamento>();
            using (SqlCommand cmd = new SqlCommand(SqlBase + filtro, conexao, tran))
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    POJOS.NfSaidaPagamento pag = new POJOS.NfSaidaPagamento();
                    pag.forma_pagamento_id = Inteiro(dr, "forma_pagamento_id");
                    pag.valor = Valor(dr, "valor");
                    pag.Troco = Valor(dr, "troco");
                    pag.forma_pagamento_nfe_id = Texto(dr, "forma_pagamento_nfe_id");
                    pag.Cartao = Texto(dr, "cartao");
                    pag.codigo_adm_mfe_sat = Texto(dr, "codigo_adm_mfe_sat");
                    lista.Add(pag);
                }
            }
            return lista;
        }

        /// <summary>
        /// (Sum of the payments - sum of the change) - valorNf: 0 when the payments match the
        /// invoice, positive when they exceed it.
        /// </summary>
        public decimal CompararValorPagamentoComNf(int nfSaidaId, decimal valorNf)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT ISNULL(SUM(valor), 0) - ISNULL(SUM(troco), 0) FROM nf_saida_pagamento WITH (NOLOCK) WHERE nf_saida_id = @nf_saida_id", conexao))
            {
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                return Convert.ToDecimal(cmd.ExecuteScalar()) - valorNf;
            }
        }

        /// <summary>Total change of the invoice's payments (0 when none).</summary>
        public decimal RetornaValorTroco(int nfSaidaId)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT ISNULL(SUM(troco), 0) FROM nf_saida_pagamento WITH (NOLOCK) WHERE nf_saida_id = @nf_saida_id", conexao))
            {
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                return Convert.ToDecimal(cmd.ExecuteScalar());
            }
        }
    }
}
