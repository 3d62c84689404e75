/*
 * Plain data holder for one row of the carrier and volumes table: carrier id, vehicle plate and
 * its UF, volume fields, and net and gross weights.
 */
namespace POJOS
{
    /// <summary>Row of table nf_saida_transportador (carrier and volumes).</summary>
    public class NfSaidaTransportador
    {
        public int transportador_id { get; set; }
        public string placa { get; set; }
        public string uf_placa { get; set; }
        public string esp { get; set; }
        public int qvol { get; set; }
        public string marca { get; set; }
        public string vol { get; set; }
        public decimal peso_liquido { get; set; }
        public decimal peso_bruto { get; set; }
    }
}
