namespace POJOS
{
    /// <summary>Row of table trib_cst (tax-reform CST and its groups).</summary>
    public class TribCst
    {
        public bool ind_gDif { get; set; }
        public bool ind_gIBSCBS { get; set; }
        public bool ind_gIBSCBSMono { get; set; }
        public bool ind_gTransfCred { get; set; }
    }
}
