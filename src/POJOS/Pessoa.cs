namespace POJOS
{
    /// <summary>
    /// Pessoa (tabela pessoa) com documento, endereço e contato.
    /// </summary>
    public class Pessoa
    {
        public string nome_pessoa { get; set; }
        public string razao_social { get; set; }
        public PessoaDocumento DocumentoPessoa { get; set; }
        public PessoaEndereco EnderecoPessoa { get; set; }
        public PessoaContato ContatoPessoa { get; set; }
    }
}
