namespace POJOS
{
    /// <summary>
    /// Endereço da pessoa (tabela pessoa_endereco, com nome da cidade e UF da tabela cidade).
    /// </summary>
    public class PessoaEndereco
    {
        public string logradouro { get; set; }
        public string numero { get; set; }
        public string complemento { get; set; }
        public string bairro { get; set; }
        public string codibge { get; set; }
        public string Cidade { get; set; }
        public string Estado { get; set; }
        public string cep { get; set; }
        public int codigo_pais { get; set; }
        public string nome_pais { get; set; }
    }
}
