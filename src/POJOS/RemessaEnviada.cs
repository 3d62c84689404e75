namespace POJOS
{
    /// <summary>
    /// Remessa de boletos enviada ao banco (tabela remessa_enviada).
    /// </summary>
    public class RemessaEnviada
    {
        public int numero_remessa { get; set; }
        public int empresa_id { get; set; }
        public int usuario_cadastro_id { get; set; }
    }
}
