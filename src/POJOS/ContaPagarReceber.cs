/*
 * Plain data holder for a payable or receivable title. It carries due and payment dates, the
 * document, the original, discount, interest, paid and current amounts, and the ids of who settled
 * it and how.
 */
using System;
namespace POJOS
{
    /// <summary>
    /// Título a pagar/receber (tabela conta_pagar_receber). Parcelas e valor_nota só vêm de LocalizarFatura; nome_pessoa e cpfcnpj só de DadosTitulo.
    /// </summary>
    public class ContaPagarReceber
    {
        public int Parcelas { get; set; }
        public decimal valor_nota { get; set; }
        /// <summary>
        /// All dates here are non-nullable, so a date that was never set reads as DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime data_vencimento { get; set; }
        public decimal valor_documento { get; set; }
        public int conta_pagar_receber_id { get; set; }
        public string nome_pessoa { get; set; }
        public string numero_documento { get; set; }
        public string cpfcnpj { get; set; }
        public decimal valor_desconto { get; set; }
        public decimal valor_juros { get; set; }
        public decimal valor_pago { get; set; }
        /// <summary>
        /// valor_atual is stored, not computed here. Nothing in this class relates it to
        /// valor_documento, valor_juros or valor_desconto.
        /// </summary>
        public decimal valor_atual { get; set; }
        public int emitente_id { get; set; }
        public int usuario_baixa_id { get; set; }
        public DateTime data_hora_baixa { get; set; }
        public int conta_bancaria_id { get; set; }
        public DateTime data_pagamento { get; set; }
        public int forma_pagamento_id { get; set; }
        public int local_pagamento_id { get; set; }
        public int pagamento_id { get; set; }
        public int plano_conta_id { get; set; }
        public int centro_receita_id { get; set; }
    }
}
