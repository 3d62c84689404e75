namespace DAO
{
    /// <summary>Row of table nf_saida_documentos_referenciados (a document the invoice refers to); it lives in DAO because the callers name it DAO.NfSaidaDocumentosReferenciados.</summary>
    public class NfSaidaDocumentosReferenciados
    {
        public string mod { get; set; }
        public string refNFe { get; set; }
        public string UF { get; set; }
        public string AAMM { get; set; }
        public string CNPJ { get; set; }
        public string serie { get; set; }
        public int nNF { get; set; }
        public string ie { get; set; }
    }
}
