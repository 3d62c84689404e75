/*
 * Holds one outgoing invoice item with the product's identification joined in, plus every per-item
 * tax base, rate and value used when writing the NF-e. It is a data holder: no value is derived
 * from another, so valor_total and each tax value, base and rate are kept exactly as loaded.
 */
namespace POJOS
{
    /// <summary>Row of table nf_saida_itens with the product's EAN, name, NCM, CEST and unit.</summary>
    public class NfSaidaItens
    {
        public int produto_id { get; set; }
        /// <summary>
        /// Codes such as cfop, cst, cst_pis_cofins and orig_N11 are strings, which keeps any
        /// leading zeros intact.
        /// </summary>
        public string cfop { get; set; }
        public string cst { get; set; }
        public string cst_pis_cofins { get; set; }
        public string cbenef { get; set; }
        public string EAN { get; set; }
        public string NomeProduto { get; set; }
        public string Ncm { get; set; }
        public string Cest { get; set; }
        public string Unidade { get; set; }
        public string numero_pedido { get; set; }
        public string observacao { get; set; }
        public string orig_N11 { get; set; }
        public string motivo_desoneracao { get; set; }
        public string cclasstrib_codigo { get; set; }
        public string cst_ibs_cbs { get; set; }
        /// <summary>
        /// Nothing here keeps valor_total equal to quantidade times preco_venda. For 3 units at
        /// 2.50, the row itself must hold 7.50.
        /// </summary>
        public decimal quantidade { get; set; }
        public decimal preco_venda { get; set; }
        public decimal valor_total { get; set; }
        public decimal valor_desconto { get; set; }
        public decimal valor_frete { get; set; }
        public decimal valor_seguro { get; set; }
        public decimal valor_despesas { get; set; }
        public decimal percentual_ipi { get; set; }
        public decimal valor_ipi { get; set; }
        public decimal base_calc_icms { get; set; }
        public decimal aliquota_icms_debito { get; set; }
        public decimal valor_icms { get; set; }
        public decimal base_calc_icms_st { get; set; }
        public decimal aliquota_icms_st_debito { get; set; }
        public decimal valor_icms_st { get; set; }
        /// <summary>
        /// The property is spelled reducao_base_caulculo, and any mapper or serializer that matches
        /// by name must use that exact spelling.
        /// </summary>
        public decimal reducao_base_caulculo { get; set; }
        public decimal mva { get; set; }
        public decimal aliquota_icms_desoneracao { get; set; }
        public decimal percentual_diferimento_icms { get; set; }
        public decimal valor_diferimento_icms { get; set; }
        public decimal valor_fcp { get; set; }
        /// <summary>
        /// Rates and values are separate fields, such as aliquota_FCP and valor_fcp. The value is
        /// not recalculated from the rate and base.
        /// </summary>
        public decimal aliquota_FCP { get; set; }
        public decimal base_FCP_ST { get; set; }
        public decimal aliquota_FCP_ST { get; set; }
        public decimal valor_FCP_ST { get; set; }
        public decimal valor_icms_dest { get; set; }
        public decimal aliquota_icms_dest { get; set; }
        public decimal pICMSInterPart { get; set; }
        public decimal valor_icms_rem { get; set; }
        public decimal vFCPUFDest { get; set; }
        public decimal valor_icms_monoret { get; set; }
        public decimal base_pis { get; set; }
        public decimal aliquota_pis { get; set; }
        public decimal valor_pis { get; set; }
        public decimal base_cofins { get; set; }
        public decimal aliquota_cofins { get; set; }
        public decimal valor_cofins { get; set; }
        /// <summary>
        /// cbs_ibs_base is one base shared by the IBS and CBS fields that follow, each of which has
        /// its own rate, reduction and credit.
        /// </summary>
        public decimal cbs_ibs_base { get; set; }
        public decimal ibs_aliquota { get; set; }
        public decimal ibs_valor { get; set; }
        public decimal ibs_reducao_aliquota { get; set; }
        public decimal ibs_percentual_diferimento_uf { get; set; }
        public decimal ibs_valor_diferimento_uf { get; set; }
        public decimal ibs_percentual_diferimento_mun { get; set; }
        public decimal ibs_valor_diferimento_mun { get; set; }
        public decimal ibs_credito_percent { get; set; }
        public decimal ibs_credito_valor { get; set; }
        public decimal cbs_aliquota { get; set; }
        public decimal cbs_valor { get; set; }
        public decimal cbs_reducao_aliquota { get; set; }
        public decimal cbs_credito_percent { get; set; }
        public decimal cbs_credito_valor { get; set; }
        /// <summary>
        /// is_valor is stored per item. NfSaida.is_total_valor is a separate total that this class
        /// does not sum.
        /// </summary>
        public decimal is_valor { get; set; }
    }
}
