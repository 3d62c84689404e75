namespace POJOS
{
    /// <summary>A stored XML found by number and series, with its access key.</summary>
    public class RetornoRecuperarXml
    {
        public string xml { get; set; }
        public string chaveNfe { get; set; }
    }
}
