namespace POJOS
{
    /// <summary>Result of an NF-e operation (status, reason, protocol, receipt, XML).</summary>
    public class DadoNFeRetorno
    {
        public string cStat { get; set; }
        public string Motivo { get; set; }
        public string protocolo { get; set; }
        public string recibo { get; set; }
        public string xml { get; set; }
        public string xml_evento { get; set; }
    }
}
