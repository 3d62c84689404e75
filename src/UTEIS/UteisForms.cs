using DB;
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using static DAO.LeitorDados;

namespace UTEIS
{
    /// <summary>General helpers of the ERP: logs, files, server clock, text and numbers.</summary>
    public static class UteisForms
    {
        // Characters kept by removeCaracteresEspeciais(texto): letters and digits without accents,
        // space and plain punctuation.
        private const string PadraoCaracteresEspeciais = "[^a-zA-Z0-9 \\(\\)\\{\\}\\[\\]\\.,%*$!:/\\-]";

        /// <summary>Appends a timestamped line to the log file, creating its folder. Never throws.</summary>
        public static void ArquivoLog(string caminhoArquivo, string mensagem)
        {
            try
            {
                string pasta = Path.GetDirectoryName(caminhoArquivo);
                if (!string.IsNullOrEmpty(pasta))
                    Directory.CreateDirectory(pasta);
                File.AppendAllText(caminhoArquivo, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " - " + mensagem + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Date and time of the database server.</summary>
        public static DateTime DataServidor()
        {
            using (SqlConnection conexao = new ConexaoSql().Open())
            using (SqlCommand comando = new SqlCommand("SELECT GETDATE()", conexao))
            {
                return Convert.ToDateTime(comando.ExecuteScalar());
            }
        }

        /// <summary>Time of day of the database server.</summary>
        public static TimeSpan HoraServidor()
        {
            return DataServidor().TimeOfDay;
        }

        /// <summary>Date text (as DateTime.ToString() gives it) as dd/MM/yyyy.</summary>
        public static string formataData(string data)
        {
            return Convert.ToDateTime(data).ToString("dd/MM/yyyy");
        }

        /// <summary>Drops accents and every character other than letters, digits, space and plain punctuation.</summary>
        public static string removeCaracteresEspeciais(string texto)
        {
            return removeCaracteresEspeciais(PadraoCaracteresEspeciais, texto);
        }

        /// <summary>Drops accents, then every character that matches padraoRegexRemover.</summary>
        public static string removeCaracteresEspeciais(string padraoRegexRemover, string texto)
        {
            if (texto == null)
                return "";
            StringBuilder semAcento = new StringBuilder();
            foreach (char c in texto.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    semAcento.Append(c);
            }
            return Regex.Replace(semAcento.ToString().Normalize(NormalizationForm.FormC), padraoRegexRemover, "");
        }

        /// <summary>GZip of the UTF-8 text, as Base64.</summary>
        public static string ComprimirXML(string xml)
        {
            byte[] dados = Encoding.UTF8.GetBytes(xml);
            using (MemoryStream saida = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(saida, CompressionMode.Compress))
                {
                    gzip.Write(dados, 0, dados.Length);
                }
                return Convert.ToBase64String(saida.ToArray());
            }
        }

        /// <summary>Inverse of ComprimirXML.</summary>
        public static string DescomprimirXML(string xmlComprimido)
        {
            byte[] dados = Convert.FromBase64String(xmlComprimido);
            using (GZipStream gzip = new GZipStream(new MemoryStream(dados), CompressionMode.Decompress))
            using (StreamReader leitor = new StreamReader(gzip, Encoding.UTF8))
            {
                return leitor.ReadToEnd();
            }
        }

        /// <summary>Whole text of the file; "" when the file does not exist.</summary>
        public static string LerArquivoTXT(string caminho)
        {
            if (!File.Exists(caminho))
                return "";
            return File.ReadAllText(caminho);
        }

        /// <summary>Writes the text to the file, creating its folder.</summary>
        public static void GravaArquivoTxt(string caminho, string conteudo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllText(caminho, conteudo);
        }

        /// <summary>Writes a copy of the XML to the given file in the temp folder.</summary>
        public static void ArqXmlTemp(string caminho, string xml)
        {
            GravaArquivoTxt(caminho, xml);
        }

        public static string SoNumeros(string texto)
        {
            return Regex.Replace(texto, "[^0-9]", "");
        }

        /// <summary>True when the text is all digits, whatever its length (a 44-digit key too).</summary>
        public static bool IsNumeric(string texto)
        {
            return !string.IsNullOrEmpty(texto) && texto.All(c => c >= '0' && c <= '9');
        }

        public static bool IsInteiro(string texto)
        {
            int numero;
            return int.TryParse(texto, out numero);
        }

        public static bool ValidaConvertStringTOInt(string texto)
        {
            return IsInteiro(texto);
        }

        /// <summary>First run of 44 digits (an access key) in a SEFAZ message; "" when there is none.</summary>
        public static string ExtrairChaveNFe(string texto)
        {
            Match chave = Regex.Match(texto, "[0-9]{44}");
            return chave.Success ? chave.Value : "";
        }

        public static string RemoverZerosAEsquerda(string texto)
        {
            return texto.TrimStart('0');
        }

        /// <summary>File name (with extension) of a full path.</summary>
        public static string RetornaNomeArquivoPathInteiro(string caminho)
        {
            return Path.GetFileName(caminho);
        }

        public static decimal ArredonaDecimal(decimal valor, int casas)
        {
            return Math.Round(valor, casas);
        }

        /// <summary>Cuts (does not round) to the given decimals: 1.249875 gives 1.24.</summary>
        public static decimal TruncateDecimal(decimal valor, int casas)
        {
            decimal fator = (decimal)Math.Pow(10, casas);
            return Math.Truncate(valor * fator) / fator;
        }

        /// <summary>Percentual of the base: 200 at 12% gives 24.</summary>
        public static decimal calculaValor(decimal baseCalculo, decimal percentual)
        {
            return baseCalculo * percentual / 100;
        }

        /// <summary>Waits up to parametro minutes for the file; false when it does not appear.</summary>
        public static bool VerficaRetorno(string arquivo, int parametro)
        {
            DateTime limite = DateTime.Now.AddMinutes(parametro);
            while (DateTime.Now < limite)
            {
                if (File.Exists(arquivo))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>Accounting firm of the logged-in company, or null when it has none.</summary>
        public static POJOS.EmpresaContabilidade LocalizarEmpresaContabilidade()
        {
            using (SqlConnection conexao = new ConexaoSql().Open())
            using (SqlCommand comando = new SqlCommand("SELECT cnpj_empresa_contabilidade FROM empresa_contabilidade WHERE empresa_id = @empresa_id", conexao))
            {
                comando.Parameters.AddWithValue("@empresa_id", UteisEmpresa.IdEmpresa);
                using (SqlDataReader dr = comando.ExecuteReader())
                {
                    if (!dr.Read())
                        return null;
                    POJOS.EmpresaContabilidade registro = new POJOS.EmpresaContabilidade();
                    registro.cnpj_empresa_contabilidade = Texto(dr, "cnpj_empresa_contabilidade");
                    return registro;
                }
            }
        }
    }
}
