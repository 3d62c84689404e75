/*
 * Static holder of the logged-in company's data, filled from the empresa row by
 * CarregaConfiguracoes.Carregar. Values last for the whole process and stay at their defaults (0
 * or null) until that call. Columns that are NULL in the database arrive as empty strings.
 */
namespace UTEIS
{
    /// <summary>Data of the logged-in company, filled at login.</summary>
    public static class UteisEmpresa
    {
        public static int IdEmpresa { get; set; }
        public static int CodigoUf { get; set; }
        public static string Cnpj { get; set; }
        public static string Ie { get; set; }
        public static string Im { get; set; }
        public static string RazaoSocial { get; set; }
        public static string NomeEmpresa { get; set; }
        public static string Telefone { get; set; }
        public static string Cep { get; set; }
        public static string Logradouro { get; set; }
        public static string Numero { get; set; }
        public static string complemento { get; set; }
        public static string Bairro { get; set; }
        public static string CodIbge { get; set; }
        public static string Cidade { get; set; }
        public static string Estado { get; set; }
        /// <summary>
        /// Holds the nfe_ambiente column as text, exactly as read; nothing here converts it to a
        /// number.
        /// </summary>
        public static string NFEAMBIENTE { get; set; }
        public static string IdToken { get; set; }
        public static string Token { get; set; }
        public static string Email { get; set; }
        public static string WebSite { get; set; }
    }
}
