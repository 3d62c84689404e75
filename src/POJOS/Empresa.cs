namespace POJOS
{
    /// <summary>Row of table empresa (the CNPJs allowed to download the XML).</summary>
    public class Empresa
    {
        public string cnpj_autorizado1 { get; set; }
        public string cnpj_autorizado2 { get; set; }
        public string cnpj_autorizado3 { get; set; }
    }
}
