namespace POJOS
{
    /// <summary>
    /// Contato da pessoa (tabela pessoa_contato).
    /// </summary>
    public class PessoaContato
    {
        public string telefone_celular { get; set; }
    }
}
