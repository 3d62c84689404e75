namespace POJOS
{
    /// <summary>Row of table venda_cartao (card data of a sale).</summary>
    public class VendaCartao
    {
        public string Cnpj { get; set; }
        public string Nsu { get; set; }
        public int bandeira_nfe_id { get; set; }
    }
}
