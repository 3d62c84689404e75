namespace POJOS
{
    /// <summary>
    /// Documento da pessoa (tabela pessoa_documento).
    /// </summary>
    public class PessoaDocumento
    {
        public string cpfCnpj { get; set; }
        public string ie { get; set; }
    }
}
