// Stand-in for the fiscal library's bank-slip component (ACBrLib.Boleto.ACBrBoleto) and for the bank behind it.
// ConfigurarDados reads cedente.ini ([Cedente], [Conta], [Banco]); IncluirTitulos adds the [Titulo1..n] sections of
// titulos.ini to the list. Imprimir appends one line per title to the print log; EnviarEmail mails each slip
// (plain text body) through the pickup folder. GerarRemessa and LerRetorno use the file layout below, which is
// this stand-in's own (CNAB-400-like, not a bank's).
//
// Remittance and return files: lines of 400 characters, CRLF; positions are 1-based and inclusive. Numeric
// fields (N) are zero-filled on the left, text fields (X) are left-aligned and space-filled, dates are ddMMyyyy,
// values are in cents. Columns 395-400 hold the record's sequence number (1 = header). When reading, short lines
// are space-filled to 400 and the sequence number and trailer are not checked.
//   Header (one, first line)
//     001     X  "0"
//     002-008 X  "REMESSA" (remittance) or "RETORNO" (return)
//     009-011 N  bank code                      012-016 N  agency         017 X agency digit
//     018-029 N  account                        030     X  account digit
//     031-050 X  cedente code                   051-064 X  cedente CNPJ/CPF
//     065-104 X  cedente name                   105-112 N  file date      113-120 N remittance number
//   Title (one per title)
//     001     X  "1"
//     002-021 X  nosso número (as in titulos.ini)
//     022-036 X  document number               037-044 N  due date       045-057 N document value
//     058-071 X  payer CNPJ/CPF                 072-111 X  payer name
//     return only (blank in the remittance):
//     112-113 N  occurrence: 02 entry confirmed, 03 entry rejected, 06 paid, 09 written off (others are kept as is)
//     114-121 N  credit date (blank or zeros = none)
//     122-134 N  value received                 135-147 N  discount       148-160 N interest/late charge
//     161-162 N  rejection reason code          163-202 X  rejection reason text (occurrence 03)
//   Trailer (last line)
//     001     X  "9"                            002-007 N  number of title lines
//
// LerRetorno writes dir\Retorno.ini with one section per title line, in file order, keys in this order:
//   [TituloN] Sacado.Nome, Sacado.CNPJCPF, NossoNumero, ValorDocumento, DataCredito (dd/MM/yyyy, 30/12/1899 = none),
//   ValorRecebido, ValorDesconto, ValorMoraJuros (pt-BR "1234,50", "0" for zero), NumeroDocumento,
//   DescricaoTipoOcorrencia ("06-Liquidação Normal"), and for occurrence 03 a last line
//   "MotivoRejeicao1= <code>-<text>" (the value starts after one space).
//   NossoNumero is written as in the file, for bank 237 at Bradesco's nosso número width (11 digits, zero-filled
//   on the left).
// Files: remittance and return in UTF-8 (positions count characters); Retorno.ini in UTF-8 with a BOM, which its
// reader (a StreamReader given Encoding.Default) detects, so accents survive whatever the system's default is.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACBrLib.Core;
using ACBrLib.NFe;

namespace ACBrLib.Boleto
{
    public class ACBrBoleto : ACBrLibBase
    {
        private static readonly CultureInfo ptBR = new CultureInfo("pt-BR");
        private ACBrIniFile cedente = new ACBrIniFile();
        private readonly List<ACBrIniSection> titulos = new List<ACBrIniSection>();

        public ACBrBoleto(string eArqConfig, string eChaveCrypt) : base(eArqConfig, eChaveCrypt) { }

        public void LimparLista() => titulos.Clear();

        public void ConfigurarDados(string eArquivoIni) => cedente = ACBrIniFile.Parse(File.ReadAllText(eArquivoIni));

        /// <summary>Adds [Titulo1], [Titulo2], ... of the file to the list. tpSaida (print/e-mail at once) is not used by the callers.</summary>
        public void IncluirTitulos(string eArquivoIni, string eTpSaida = null)
        {
            var ini = ACBrIniFile.Parse(File.ReadAllText(eArquivoIni));
            for (int n = 1; ini.Contains("Titulo" + n); n++) titulos.Add(ini["Titulo" + n]);
        }

        public void Imprimir(string eNomeImpressora = "")
        {
            foreach (var t in titulos) SaidaStandIn.Imprimir("BOLETO", t["NossoNumero"], eNomeImpressora);
        }

        /// <summary>
        /// One message per title: to ePara, or to the title's Sacado.Email when ePara is ""; eCC goes along as
        /// further recipients. Throws when no title has an address.
        /// </summary>
        public void EnviarEmail(string ePara, string eAssunto, string eMensagem, string eCC)
        {
            var comEndereco = titulos.Where(t => (ePara != "" ? ePara : t["Sacado.Email"]) != "").ToList();
            if (comEndereco.Count == 0) throw new InvalidOperationException("Nenhum título com e-mail do sacado.");
            var copias = (eCC ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim());
            foreach (var t in comEndereco)
            {
                var para = new[] { ePara != "" ? ePara : t["Sacado.Email"] }.Concat(copias).ToArray();
                SaidaStandIn.EnviarEmail(Config(ACBrSessao.Email, "Conta"), Config(ACBrSessao.Email, "Nome"), para, eAssunto,
                    eMensagem + "\r\n\r\n" + Boleto(t), null, null);
            }
        }

        /// <summary>Writes dir\nomeArquivo (the callers pass the name already numbered) in the layout above.</summary>
        public void GerarRemessa(string eDir, int eNumArquivo, string eNomeArq)
        {
            var linhas = new List<string> { Header("REMESSA", eNumArquivo) };
            foreach (var t in titulos)
            {
                linhas.Add("1" + X(t["NossoNumero"], 20) + X(t["NumeroDocumento"], 15)
                    + DateTime.ParseExact(t["Vencimento"], "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("ddMMyyyy")
                    + N(Centavos(decimal.Parse(t["ValorDocumento"], NumberStyles.Number, ptBR)), 13)
                    + X(t["Sacado.CNPJCPF"], 14) + X(t["Sacado.NomeSacado"], 40));
            }
            linhas.Add("9" + N(titulos.Count.ToString(), 6));
            Directory.CreateDirectory(eDir);
            File.WriteAllText(Path.Combine(eDir, eNomeArq),
                string.Join("\r\n", linhas.Select((l, i) => l.PadRight(394).Substring(0, 394) + N((i + 1).ToString(), 6))) + "\r\n", new UTF8Encoding(false));
        }

        /// <summary>Reads dir\nomeArquivo (a return file in the layout above) and writes dir\Retorno.ini.</summary>
        public void LerRetorno(string eDir, string eNomeArq)
        {
            var linhas = File.ReadAllLines(Path.Combine(eDir, eNomeArq), Encoding.UTF8).Where(l => l.Trim() != "")
                .Select(l => l.PadRight(400)).ToList();
            if (linhas.Count == 0 || !linhas[0].StartsWith("0RETORNO"))
                throw new InvalidDataException("Arquivo de retorno inválido: " + eNomeArq);
            string banco = Campo(linhas[0], 9, 3);

            var sb = new StringBuilder();
            int n = 0;
            foreach (var l in linhas.Where(x => x[0] == '1'))
            {
                string nossoNumero = Campo(l, 2, 20);
                if (banco == "237") nossoNumero = nossoNumero.PadLeft(11, '0');
                string ocorrencia = Campo(l, 112, 2);
                string credito = Campo(l, 114, 8);
                sb.Append("[Titulo").Append(++n).Append("]\r\n")
                  .Append("Sacado.Nome=").Append(Campo(l, 72, 40)).Append("\r\n")
                  .Append("Sacado.CNPJCPF=").Append(Campo(l, 58, 14)).Append("\r\n")
                  .Append("NossoNumero=").Append(nossoNumero).Append("\r\n")
                  .Append("ValorDocumento=").Append(Valor(Campo(l, 45, 13))).Append("\r\n")
                  .Append("DataCredito=").Append(credito.Trim('0') == "" ? "30/12/1899"
                      : DateTime.ParseExact(credito, "ddMMyyyy", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy")).Append("\r\n")
                  .Append("ValorRecebido=").Append(Valor(Campo(l, 122, 13))).Append("\r\n")
                  .Append("ValorDesconto=").Append(Valor(Campo(l, 135, 13))).Append("\r\n")
                  .Append("ValorMoraJuros=").Append(Valor(Campo(l, 148, 13))).Append("\r\n")
                  .Append("NumeroDocumento=").Append(Campo(l, 22, 15)).Append("\r\n")
                  .Append("DescricaoTipoOcorrencia=").Append(ocorrencia).Append('-').Append(DescricaoOcorrencia(ocorrencia)).Append("\r\n");
                if (ocorrencia == "03")
                    sb.Append("MotivoRejeicao1= ").Append(Campo(l, 161, 2).PadLeft(2, '0')).Append('-').Append(Campo(l, 163, 40)).Append("\r\n");
                sb.Append("\r\n");
            }
            File.WriteAllText(Path.Combine(eDir, "Retorno.ini"), sb.ToString(), new UTF8Encoding(true));
        }

        private string Header(string tipo, int numero) =>
            "0" + tipo + N(cedente["Banco"]["Numero"], 3) + N(cedente["Conta"]["Agencia"], 5) + X(cedente["Conta"]["DigitoAgencia"], 1)
            + N(cedente["Conta"]["Conta"], 12) + X(cedente["Conta"]["DigitoConta"], 1) + X(cedente["Cedente"]["CodigoCedente"], 20)
            + X(cedente["Cedente"]["CNPJCPF"], 14) + X(cedente["Cedente"]["Nome"], 40) + DateTime.Now.ToString("ddMMyyyy") + N(numero.ToString(), 8);

        /// <summary>The slip as plain text: cedente, account, payer, document and amount.</summary>
        private string Boleto(ACBrIniSection t) =>
            "Cedente: " + cedente["Cedente"]["Nome"] + " - CNPJ/CPF " + cedente["Cedente"]["CNPJCPF"] + "\r\n"
            + "Banco: " + cedente["Banco"]["Numero"] + " - Agência " + cedente["Conta"]["Agencia"] + "-" + cedente["Conta"]["DigitoAgencia"]
            + " - Conta " + cedente["Conta"]["Conta"] + "-" + cedente["Conta"]["DigitoConta"] + "\r\n"
            + "Sacado: " + t["Sacado.NomeSacado"] + " - CNPJ/CPF " + t["Sacado.CNPJCPF"] + "\r\n"
            + "Documento: " + t["NumeroDocumento"] + " - Nosso número: " + t["NossoNumero"] + "\r\n"
            + "Vencimento: " + t["Vencimento"] + " - Valor: R$ " + t["ValorDocumento"] + "\r\n";

        private static string DescricaoOcorrencia(string codigo)
        {
            switch (codigo)
            {
                case "02": return "Entrada Confirmada";
                case "03": return "Entrada Rejeitada";
                case "06": return "Liquidação Normal";
                case "09": return "Baixa";
                default: return "Ocorrência " + codigo;
            }
        }

        private static string Campo(string linha, int inicio, int tamanho) => linha.Substring(inicio - 1, tamanho).Trim();

        private static string X(string valor, int tamanho) => (valor ?? "").PadRight(tamanho).Substring(0, tamanho);

        private static string N(string valor, int tamanho)
        {
            string digitos = NFeXml.Digitos(valor).PadLeft(tamanho, '0');
            return digitos.Substring(digitos.Length - tamanho);
        }

        private static string Centavos(decimal valor) => ((long)Math.Round(valor * 100)).ToString();

        /// <summary>Cents from the file as the return INI writes values: "0" for zero, otherwise "1234,50".</summary>
        private static string Valor(string centavos)
        {
            long c = centavos == "" ? 0 : long.Parse(centavos);
            return c == 0 ? "0" : (c / 100m).ToString("0.00", ptBR);
        }
    }
}
