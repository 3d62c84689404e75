namespace POJOS
{
    /// <summary>Row of table trib_cclasstrib (tax-reform classification).</summary>
    public class TribCClasstrib
    {
        public bool ind_trib_regular { get; set; }
        public bool ind_credito_pres { get; set; }
    }
}
