/*
 * Holds one account movement entry with the ids it links to (chart of accounts, bank account,
 * payment, invoices, transfer) and its credit amount.
 */
using System;
namespace POJOS
{
    /// <summary>
    /// Lançamento de movimentação de conta (tabela conta_movimentacao).
    /// </summary>
    public class ContaMovimentacao
    {
        public int plano_conta_id { get; set; }
        public int conta_bancaria_id { get; set; }
        public int pagamento_id { get; set; }
        public int centro_receita_id { get; set; }
        public int centro_custo_id { get; set; }
        /// <summary>
        /// Only the two dates are nullable. An unset date reads as null, while an unset id reads as
        /// 0.
        /// </summary>
        public DateTime? data_lancamento { get; set; }
        public decimal valor_credito { get; set; }
        public string observacao { get; set; }
        public int historico_id { get; set; }
        public int usuario_cadastro_id { get; set; }
        public int conta_pagar_receber_id { get; set; }
        public int nf_entrada_id { get; set; }
        public int nf_saida_id { get; set; }
        public DateTime? data_competencia { get; set; }
        public int conta_movimentacao_transferencia_id { get; set; }
        public int empresa_id { get; set; }
        public int forma_pagamento_id { get; set; }
    }
}
