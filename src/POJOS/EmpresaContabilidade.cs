namespace POJOS
{
    /// <summary>Accounting firm of the company (table empresa_contabilidade).</summary>
    public class EmpresaContabilidade
    {
        public string cnpj_empresa_contabilidade { get; set; }
    }
}
