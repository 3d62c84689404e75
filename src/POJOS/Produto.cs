namespace POJOS
{
    /// <summary>Row of table produto.</summary>
    public class Produto
    {
        public string codigo_anp { get; set; }
        public decimal peso { get; set; }
    }
}
