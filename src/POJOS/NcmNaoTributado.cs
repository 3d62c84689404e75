namespace POJOS
{
    /// <summary>Row of table ncm_nao_tributado.</summary>
    public class NcmNaoTributado
    {
        public decimal percentual_pis_cofins { get; set; }
    }
}
