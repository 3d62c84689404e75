/*
 * Carries one outgoing invoice header used to build an NF-e: identification, buyer UF and city
 * code, flags, and every tax total the invoice stores. It holds values only. No total is
 * recomputed or checked against the items, so valor_nf is whatever the row holds.
 */
using System;

namespace POJOS
{
    /// <summary>Row of table nf_saida with the recipient's UF (Estado) and city (cod_mun) and the name of the operation nature.</summary>
    public class NfSaida
    {
        public int nf_saida_id { get; set; }
        public int pessoa_id { get; set; }
        public string modelo { get; set; }
        public string serie { get; set; }
        public int numero_nota { get; set; }
        public DateTime data_emissao { get; set; }
        /// <summary>
        /// The identification and indicator fields (Tipo, indPres, indFinal, finNFe, tipo_frete)
        /// are strings, so their codes are compared as text.
        /// </summary>
        public string Tipo { get; set; }
        public string Estado { get; set; }
        public string indPres { get; set; }
        public string indFinal { get; set; }
        public string finNFe { get; set; }
        public string nome_natureza { get; set; }
        public string tipo_frete { get; set; }
        public string cod_mun { get; set; }
        /// <summary>
        /// ind_compra_gov is the only boolean, and it is false when not set.
        /// </summary>
        public bool ind_compra_gov { get; set; }
        public string observacao { get; set; }
        public decimal base_icms { get; set; }
        public decimal valor_icms { get; set; }
        public decimal base_icms_st { get; set; }
        public decimal valor_icms_st { get; set; }
        public decimal valor_produtos { get; set; }
        public decimal valor_frete { get; set; }
        public decimal valor_seguro { get; set; }
        public decimal valor_desconto { get; set; }
        public decimal valor_iss { get; set; }
        public decimal valor_ipi { get; set; }
        public decimal valor_pis { get; set; }
        public decimal valor_cofins { get; set; }
        public decimal valor_despesas { get; set; }
        public decimal valor_nf { get; set; }
        public decimal valor_fcp { get; set; }
        public decimal valor_fcp_st { get; set; }
        public decimal valor_icms_monoret { get; set; }
        public decimal FCPUFDest { get; set; }
        public decimal ICMSUFDest { get; set; }
        public decimal ICMSUFRemet { get; set; }
        /// <summary>
        /// From is_total_valor down are the IS, IBS and CBS totals. Like the other decimals they
        /// default to zero, which a reader cannot tell apart from a row that stored zero.
        /// </summary>
        public decimal is_total_valor { get; set; }
        public decimal cbs_ibs_total_base { get; set; }
        public decimal ibs_total_valor { get; set; }
        public decimal ibs_total_credito { get; set; }
        public decimal ibs_total_diferimento_uf { get; set; }
        public decimal ibs_total_dev_tributos_uf { get; set; }
        public decimal cbs_total_diferimento { get; set; }
        public decimal cbs_total_dev_tributos { get; set; }
        public decimal cbs_total_valor { get; set; }
        public decimal cbs_total_credito { get; set; }
    }
}
