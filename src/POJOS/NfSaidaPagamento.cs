/*
 * Holds one invoice payment: its payment form ids, amount, change and card data, with the form's
 * NF-e code kept as text.
 */
namespace POJOS
{
    /// <summary>Row of table nf_saida_pagamento with its forma_pagamento.</summary>
    public class NfSaidaPagamento
    {
        public int forma_pagamento_id { get; set; }
        public string forma_pagamento_nfe_id { get; set; }
        public decimal valor { get; set; }
        public decimal Troco { get; set; }
        public string Cartao { get; set; }
        public string codigo_adm_mfe_sat { get; set; }
    }
}
