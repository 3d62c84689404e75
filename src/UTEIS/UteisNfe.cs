using DB;
using System;
using System.Data.SqlClient;
using System.Linq;

namespace UTEIS
{
    /// <summary>NF-e helpers of the ERP: masks, UF codes, tax regime, approximate taxes, barcodes.</summary>
    public static class UteisNfe
    {
        /// <summary>Drops ( ) - . / and spaces: "(81) 3333-4444" gives "8133334444".</summary>
        public static string removerMascara(string texto)
        {
            return texto.Replace("(", "").Replace(")", "").Replace("-", "").Replace(".", "").Replace("/", "").Replace(" ", "");
        }

        public static string trocaCaracter(string texto, string de, string para)
        {
            return texto.Replace(de, para);
        }

        /// <summary>Numeric text rounded to casas decimals, without thousands separator: "12,3456" gives "12,35".</summary>
        public static string Arredonda(string valor, int casas)
        {
            return Math.Round(Convert.ToDecimal(valor), casas).ToString("F" + casas);
        }

        /// <summary>Approximate taxes (IBPT rates by NCM) of the invoice's items; 0 for items without a rate.</summary>
        public static decimal GeraTotalTributos(int nfSaidaId)
        {
            string sql = "SELECT ISNULL(SUM((I.valor_total - I.valor_desconto) * " +
                         "(ISNULL(T.aliquota_nacional, 0) + ISNULL(T.aliquota_estadual, 0) + ISNULL(T.aliquota_municipal, 0)) / 100.0), 0) AS total_tributos " +
                         "FROM nf_saida_itens I " +
                         "INNER JOIN produto P ON P.produto_id = I.produto_id " +
                         "LEFT JOIN ibpt T ON T.ncm = P.ncm " +
                         "WHERE I.nf_saida_id = @nf_saida_id";
            using (SqlConnection conexao = new ConexaoSql().Open())
            using (SqlCommand comando = new SqlCommand(sql, conexao))
            {
                comando.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                return Math.Round(Convert.ToDecimal(comando.ExecuteScalar()), 2);
            }
        }

        /// <summary>UF letters to the 2-digit IBGE code: "PE" gives "26"; "" for an unknown UF.</summary>
        public static string ObterCodigoUF(string uf)
        {
            switch (uf)
            {
                case "RO": return "11";
                case "AC": return "12";
                case "AM": return "13";
                case "RR": return "14";
                case "PA": return "15";
                case "AP": return "16";
                case "TO": return "17";
                case "MA": return "21";
                case "PI": return "22";
                case "CE": return "23";
                case "RN": return "24";
                case "PB": return "25";
                case "PE": return "26";
                case "AL": return "27";
                case "SE": return "28";
                case "BA": return "29";
                case "MG": return "31";
                case "ES": return "32";
                case "RJ": return "33";
                case "SP": return "35";
                case "PR": return "41";
                case "SC": return "42";
                case "RS": return "43";
                case "MS": return "50";
                case "MT": return "51";
                case "GO": return "52";
                case "DF": return "53";
                default: return "";
            }
        }

        /// <summary>CRT of the company from ConfiguracaoSistema.TipoEmpresa.</summary>
        public static string RetornaCRT()
        {
            // TipoEmpresa "2" (Simples Nacional) gives CRT 1, "3" (MEI) gives CRT 4, any other type gives CRT 3 (regime normal).
            switch (POJOS.ConfiguracaoSistema.TipoEmpresa)
            {
                case "2": return "1";
                case "3": return "4";
                default: return "3";
            }
        }

        /// <summary>True for a GTIN-8, GTIN-12, GTIN-13 or GTIN-14 with a right check digit.</summary>
        public static bool ValidadaGTIN(string ean)
        {
            if (string.IsNullOrEmpty(ean) || !ean.All(c => c >= '0' && c <= '9'))
                return false;
            if (ean.Length != 8 && ean.Length != 12 && ean.Length != 13 && ean.Length != 14)
                return false;
            return DigitoVerificador(ean.Substring(0, ean.Length - 1)) == ean[ean.Length - 1] - '0';
        }

        /// <summary>
        /// True for a GTIN padded with zeros on the left beyond 14 digits ("0007891234567895"):
        /// the extra digits are all zeros and the last 14 make a valid GTIN-14.
        /// </summary>
        public static bool ValidaEAN_EX(string ean)
        {
            if (string.IsNullOrEmpty(ean) || ean.Length <= 14)
                return false;
            string zeros = ean.Substring(0, ean.Length - 14);
            return zeros.All(c => c == '0') && ValidadaGTIN(ean.Substring(ean.Length - 14));
        }

        /// <summary>True for an EAN-13 with a right check digit; false for "" and other lengths.</summary>
        public static bool verificaDigito(string ean)
        {
            return ean.Length == 13 && ValidadaGTIN(ean);
        }

        // GTIN check digit of the digits before it: weights 3,1,3,... from the right.
        private static int DigitoVerificador(string digitos)
        {
            int soma = 0;
            for (int i = 0; i < digitos.Length; i++)
            {
                int peso = (digitos.Length - i) % 2 == 1 ? 3 : 1;
                soma += (digitos[i] - '0') * peso;
            }
            return (10 - soma % 10) % 10;
        }
    }
}
