/*
 * Holds one received invoice: access key, issuer data, operation, amount, number and series, and
 * the XML text.
 */
using System;

namespace POJOS
{
    /// <summary>Row of table manifestacao_nota (a note addressed to the company).</summary>
    public class ManifestacaoNota
    {
        public string chave_nfe { get; set; }
        public string cpfcnpj_emitente { get; set; }
        public string razao_social { get; set; }
        public string ie { get; set; }
        public string tipo_operacao { get; set; }
        public string natureza_operacao { get; set; }
        public decimal valor_nf { get; set; }
        public DateTime data_emissao { get; set; }
        /// <summary>
        /// numero_nota is an int while serie stays text, and the full XML is kept as a single
        /// string in XML.
        /// </summary>
        public int numero_nota { get; set; }
        public string serie { get; set; }
        public int usuario_cadastro_id { get; set; }
        public string nsu { get; set; }
        public int empresa_id { get; set; }
        public string XML { get; set; }
    }
}
