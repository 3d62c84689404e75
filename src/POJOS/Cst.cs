namespace POJOS
{
    /// <summary>Row of table cst (ICMS CST and the CSOSN it maps to).</summary>
    public class Cst
    {
        public string csosn { get; set; }
    }
}
