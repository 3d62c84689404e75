/*
 * Keeps the company's system configuration in static properties, so a single set of values is
 * shared by the whole process once login fills it. Nothing here loads or checks the values. Before
 * they are set, strings are null and numbers are zero, and most settings, including
 * numeric-looking ones, are held as text.
 */
namespace POJOS
{
    /// <summary>System configuration of the company (table configuracao_sistema), filled at login.</summary>
    public static class ConfiguracaoSistema
    {
        /// <summary>
        /// This is the only decimal setting. AliquotaInterEstadual below is a string and must be
        /// parsed before any arithmetic.
        /// </summary>
        public static decimal AliquotaICMSSimplesNacional { get; set; }
        public static string AliquotaInterEstadual { get; set; }
        /// <summary>
        /// Stays zero until login sets it, which cannot be told apart from an account id of zero.
        /// </summary>
        public static int ContaBancariaIdBoleto { get; set; }
        public static string LocalPagamentoIdBoleto { get; set; }
        /// <summary>
        /// The port is held as text, so it has to be converted before being passed to anything that
        /// expects a number.
        /// </summary>
        public static string PortaEmail { get; set; }
        public static string SenhaEmail { get; set; }
        public static string ServidorEmail { get; set; }
        public static string UsuarioEmail { get; set; }
        public static string TipoEmissaoNFe { get; set; }
        public static string TipoEmpresa { get; set; }
        public static string acbr_aguardar_nfe { get; set; }
        public static string acbr_ajustar_aut_nfe { get; set; }
        public static string acbr_caminho_certificado { get; set; }
        public static string acbr_cript { get; set; }
        public static string acbr_dadospfx_certificado { get; set; }
        public static string acbr_httplib { get; set; }
        public static string acbr_intervalo_nfe { get; set; }
        public static string acbr_numero_certificado { get; set; }
        public static string acbr_senha_certificado { get; set; }
        public static string acbr_tentativas_nfe { get; set; }
        public static string acbr_timeout_nfe { get; set; }
        public static string acbr_xmlsign { get; set; }
        public static string certificado_ssl { get; set; }
        public static string certificado_tsl { get; set; }
        public static string configura_IPI_ou_IPIDevol { get; set; }
        public static string contingencia_nfe_datahora { get; set; }
        public static string contingencia_nfe_justificativa { get; set; }
        public static string exibir_observacao_item_na_devolucao { get; set; }
        public static string ibs_municipio { get; set; }
        public static string info_complementar_nfe { get; set; }
        public static string mudar_regime_devolucao_nota { get; set; }
        public static string reducao_base_calculo_icms { get; set; }
        public static string reforma_tributaria_habilitar { get; set; }
        public static string texto_reducao_base_calculo_icms { get; set; }
    }
}
