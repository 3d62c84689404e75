// Stand-in for the fiscal library's SAT component (ACBrLib.Sat.ACBrSat) and for the SAT device behind it.
// - The device has a fixed serial number (NumeroSerie): it is the device's identity and goes into every
//   key as the series (nserieSAT). Its CF-e numbers (nCFe) come from a counter kept in sat_numeracao.txt
//   beside the executable; sales and cancellations both take the next number.
// - The CF-e INI carries no UF. The device takes it from the shared configuration file (session DFe, key
//   UF, written by the ERP's CarregaConfig); when that is missing it is registered in SP (35).
// - CriarEnviarCFe builds CFe/infCFe from the INI, computes the 44-digit key
//   (cUF, yyMM, CNPJ, 59, nserieSAT, nCFe, cNF, mod-11 digit), writes VENDAS\<CNPJ>\AD<key>.xml beside the
//   executable and answers 6000. It refuses with 6010 (field 2 of Resultado: 0207 CNPJ, 0215 missing items or
//   payments or a bad number, 0408 payments below the total). It raises no alerts: field 2 is "0000".
// - CancelarCFe answers 7000 and writes CANCELAMENTOS\<CNPJ>\ADC<sale key>.xml (a CFeCanc with its own key and
//   chCanc = the sale); 7002 for a missing file or one this device did not issue; 7007 when already cancelled.
// - ConsultarSAT answers 8000 (in operation). The device calls throw before Inicializar; printing does not
//   need the device and appends to the print log (SaidaStandIn).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ACBrLib.Core;
using ACBrLib.NFe;

namespace ACBrLib.Sat
{
    public class ACBrSat : ACBrLibBase
    {
        /// <summary>Serial number of the stand-in device: its identity, used as the series of every key.</summary>
        public const string NumeroSerie = "900000001";

        private static readonly Random aleatorio = new Random();
        private bool inicializado;

        public ACBrSat(string eArqConfig, string eChaveCrypt) : base(eArqConfig, eChaveCrypt) { }

        public void Inicializar() => inicializado = true;

        public void DesInicializar() => inicializado = false;

        public SatResposta ConsultarSAT()
        {
            VerificaInicializado();
            return new SatResposta("ENVIO", 8000, Sessao() + "|8000|SAT em operação.", "");
        }

        public SatResposta CriarEnviarCFe(string iniText)
        {
            VerificaInicializado();
            var ini = ACBrIniFile.Parse(iniText);
            var sessao = Sessao();

            string cnpj = ini["Emitente"]["CNPJ"];
            if (cnpj.Length != 14 || !cnpj.All(char.IsDigit))
                return Recusa(sessao, "0207", "Rejeição: CNPJ do emitente inválido");
            if (!ini.Contains(Secao("Produto", 1)))
                return Recusa(sessao, "0215", "Rejeição: CF-e sem itens");
            if (!ini.Contains(Secao("Pagto", 1)))
                return Recusa(sessao, "0215", "Rejeição: CF-e sem meio de pagamento");

            var dets = new List<XElement>();
            var mps = new List<XElement>();
            decimal vProdT = 0, vDescT = 0, vOutroT = 0, vICMST = 0, vPIST = 0, vCOFINST = 0, vCFe = 0, pago = 0;
            try
            {
                for (int n = 1; ini.Contains(Secao("Produto", n)); n++)
                {
                    var p = ini[Secao("Produto", n)];
                    var icms = ini[Secao("ICMS", n)];
                    var pis = ini[Secao("PIS", n)];
                    var cofins = ini[Secao("COFINS", n)];
                    decimal q = Num(p["qCom"]), vUn = Num(p["vUnCom"]), vDesc = Num(p["vDesc"]), vOutro = Num(p["vOutro"]);
                    decimal vProd = Math.Round(q * vUn, 2), vItem = vProd - vDesc + vOutro;
                    vProdT += vProd; vDescT += vDesc; vOutroT += vOutro; vCFe += vItem;
                    vICMST += Num(icms["vICMS"]); vPIST += Num(pis["vPIS"]); vCOFINST += Num(cofins["vCOFINS"]);

                    var det = new XElement("det", new XAttribute("nItem", n),
                        new XElement("prod", El("cProd", p["cProd"]), El("cEAN", p["cEAN"]), El("xProd", p["xProd"]),
                            El("NCM", p["NCM"]), El("CFOP", p["CFOP"]), El("uCom", p["uCom"]), El("qCom", F(q, 4)),
                            El("vUnCom", F(vUn)), El("vProd", F(vProd)), El("indRegra", p["indRegra"]),
                            El("vDesc", F(vDesc)), El("vOutro", F(vOutro)), El("vItem", F(vItem))),
                        new XElement("imposto", El("vItem12741", F(Num(p["vItem12741"]))), Icms(icms),
                            Tributo("PIS", pis), Tributo("COFINS", cofins)));
                    var obs = string.Format("ObsFiscoDet001{0:000}", n);
                    if (ini.Contains(obs))
                        det.Add(new XElement("obsFiscoDet", new XAttribute("xCampoDet", ini[obs]["xCampoDet"]), El("xTextoDet", ini[obs]["xTextoDet"])));
                    dets.Add(det);
                }
                for (int n = 1; ini.Contains(Secao("Pagto", n)); n++)
                {
                    var s = ini[Secao("Pagto", n)];
                    decimal v = Num(s["vMP"]);
                    pago += v;
                    mps.Add(new XElement("MP", El("cMP", s["cMP"]), El("vMP", F(v)), El("cAdmC", s["cAdmC"])));
                }
            }
            catch (FormatException e)
            {
                return Recusa(sessao, "0215", "Rejeição: valor numérico inválido (" + e.Message + ")");
            }
            if (pago < vCFe)
                return Recusa(sessao, "0408", "Rejeição: Valor total do CF-e-SAT maior que o somatório dos valores de Meio de Pagamento empregados em seu pagamento.");

            string doc = NFeXml.Digitos(ini["Destinatario"]["CNPJCPF"]);
            var dest = new XElement("dest", doc == "" ? null : El(doc.Length == 11 ? "CPF" : "CNPJ", doc), El("xNome", ini["Destinatario"]["xNome"]));

            var agora = DateTime.Now;
            string cNF, nCFe;
            string chave = NovaChave(CodigoUF(), agora, cnpj, out nCFe, out cNF);
            var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement("CFe", new XElement("infCFe", new XAttribute("Id", "CFe" + chave), new XAttribute("versao", "0.08"),
                    Ide(chave, cNF, nCFe, agora, ini["Identificacao"]["numeroCaixa"]),
                    new XElement("emit", El("CNPJ", cnpj), El("IE", ini["Emitente"]["IE"]), El("IM", ini["Emitente"]["IM"])),
                    dest,
                    dets,
                    new XElement("total",
                        new XElement("ICMSTot", El("vICMS", F(vICMST)), El("vProd", F(vProdT)), El("vDesc", F(vDescT)),
                            El("vPIS", F(vPIST)), El("vCOFINS", F(vCOFINST)), El("vOutro", F(vOutroT))),
                        El("vCFe", F(vCFe)), El("vCFeLei12741", F(Num(ini["Total"]["vCFeLei12741"])))),
                    new XElement("pgto", mps, El("vTroco", F(pago - vCFe))),
                    new XElement("infAdic", El("infCpl", ini["DadosAdicionais"]["infCpl"])))));

            string arquivo = Path.Combine(PastaExecutavel, "VENDAS", cnpj, "AD" + chave + ".xml");
            string base64 = Gravar(arquivo, xml);
            return new SatResposta("ENVIO", 6000, string.Join("|", sessao, "6000", "0000", "Emitido com sucesso + conteúdo notas.",
                "", "", base64, agora.ToString("yyyyMMddHHmmss"), "CFe" + chave, F(vCFe), doc), arquivo);
        }

        public SatResposta CancelarCFe(string saleXmlPath)
        {
            VerificaInicializado();
            var sessao = Sessao();
            if (!File.Exists(saleXmlPath))
                return new SatResposta("CANCELAMENTO", 7002, sessao + "|7002|0216|Arquivo do CF-e não encontrado: " + saleXmlPath, "");

            XElement venda = null;
            try
            {
                var raiz = XDocument.Parse(File.ReadAllText(saleXmlPath)).Root;
                if (raiz.Name == "CFe") venda = raiz.Element("infCFe");
            }
            catch (XmlException) { }
            string id = (string)venda?.Attribute("Id") ?? "";
            if (id.Length != 47 || (string)venda.Element("ide")?.Element("nserieSAT") != NumeroSerie)
                return new SatResposta("CANCELAMENTO", 7002, sessao + "|7002|0270|CF-e não emitido por este SAT: " + saleXmlPath, "");

            string chaveVenda = id.Substring(3);
            string cnpj = (string)venda.Element("emit").Element("CNPJ");
            string arquivo = Path.Combine(PastaExecutavel, "CANCELAMENTOS", cnpj, "ADC" + chaveVenda + ".xml");
            if (File.Exists(arquivo))
                return new SatResposta("CANCELAMENTO", 7007, sessao + "|7007|0420|Rejeição: Cancelamento para CF-e-SAT já cancelado", "");

            var agora = DateTime.Now;
            string cNF, nCFe;
            string chave = NovaChave(chaveVenda.Substring(0, 2), agora, cnpj, out nCFe, out cNF);
            string vCFe = (string)venda.Element("total").Element("vCFe");
            var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement("CFeCanc", new XElement("infCFe", new XAttribute("Id", "CFe" + chave), new XAttribute("chCanc", id), new XAttribute("versao", "0.08"),
                    Ide(chave, cNF, nCFe, agora, (string)venda.Element("ide").Element("numeroCaixa")),
                    venda.Element("emit"),
                    venda.Element("dest"),
                    new XElement("total", El("vCFe", vCFe)))));
            string base64 = Gravar(arquivo, xml);
            return new SatResposta("CANCELAMENTO", 7000, string.Join("|", sessao, "7000", "0000", "Cupom cancelado com sucesso + conteúdo CF-eSAT cancelado.",
                "", "", base64, agora.ToString("yyyyMMddHHmmss"), "CFe" + chave, vCFe), arquivo);
        }

        /// <summary>Prints the sale receipt of the CF-e given as XML text.</summary>
        public void ImprimirExtratoVenda(string xmlContent, string impressora)
        {
            SaidaStandIn.Imprimir("EXTRATO SAT", ChaveDoCFe(xmlContent), impressora);
        }

        /// <summary>Prints the cancellation receipt of a sale, given both files.</summary>
        public void ImprimirExtratoCancelamento(string saleXmlPath, string cancelXmlPath, string impressora)
        {
            string chave = ChaveDoCFe(File.ReadAllText(saleXmlPath));
            ChaveDoCFe(File.ReadAllText(cancelXmlPath));
            SaidaStandIn.Imprimir("CANCELAMENTO SAT", chave, impressora);
        }

        public override void Dispose()
        {
            DesInicializar();
            base.Dispose();
        }

        private void VerificaInicializado()
        {
            if (!inicializado) throw new InvalidOperationException("SAT não inicializado: chame Inicializar antes.");
        }

        private static SatResposta Recusa(string sessao, string codigo, string mensagem) =>
            new SatResposta("ENVIO", 6010, string.Join("|", sessao, "6010", codigo, mensagem), "");

        private static string Sessao() => aleatorio.Next(100000, 1000000).ToString();

        private static string Secao(string nome, int n) => string.Format("{0}{1:000}", nome, n);

        /// <summary>A number as the caller writes it (culture of the process: 1.234,50 in pt-BR); "" is zero.</summary>
        private static decimal Num(string valor) =>
            string.IsNullOrWhiteSpace(valor) ? 0 : decimal.Parse(valor, NumberStyles.Number, CultureInfo.CurrentCulture);

        private static string F(decimal valor, int casas = 2) => valor.ToString("F" + casas, CultureInfo.InvariantCulture);

        /// <summary>An element, or nothing when the value is empty.</summary>
        private static XElement El(string nome, string valor) => string.IsNullOrEmpty(valor) ? null : new XElement(nome, valor);

        private static XElement Icms(ACBrIniSection s)
        {
            string csosn = s["CSOSN"], cst = s["CST"];
            string grupo = csosn != "" ? (csosn == "900" ? "ICMSSN900" : "ICMSSN102")
                : (cst == "40" || cst == "41" || cst == "50" || cst == "60" ? "ICMS40" : "ICMS00");
            return new XElement("ICMS", new XElement(grupo, El("Orig", s["Origem"]),
                csosn != "" ? El("CSOSN", csosn) : El("CST", cst),
                s["pICMS"] == "" ? null : El("pICMS", F(Num(s["pICMS"]))),
                s["vICMS"] == "" ? null : El("vICMS", F(Num(s["vICMS"])))));
        }

        private static XElement Tributo(string nome, ACBrIniSection s) =>
            new XElement(nome, El("CST", s["CST"]),
                s["p" + nome] == "" ? null : El("p" + nome, F(Num(s["p" + nome]), 4)),
                s["v" + nome] == "" ? null : El("v" + nome, F(Num(s["v" + nome]))));

        private static XElement Ide(string chave, string cNF, string nCFe, DateTime agora, string numeroCaixa) =>
            new XElement("ide", El("cUF", chave.Substring(0, 2)), El("cNF", cNF), El("mod", "59"), El("nserieSAT", NumeroSerie),
                El("nCFe", nCFe), El("dEmi", agora.ToString("yyyyMMdd")), El("hEmi", agora.ToString("HHmmss")),
                El("cDV", chave.Substring(43)), El("numeroCaixa", (numeroCaixa ?? "").PadLeft(3, '0')));

        /// <summary>cUF + yyMM + CNPJ + 59 + series + next nCFe + random cNF + mod-11 digit.</summary>
        private static string NovaChave(string cUF, DateTime data, string cnpj, out string nCFe, out string cNF)
        {
            nCFe = ProximoNumero().ToString("000000");
            cNF = aleatorio.Next(0, 1000000).ToString("000000");
            string chave = cUF + data.ToString("yyMM") + cnpj + "59" + NumeroSerie + nCFe + cNF;
            return chave + NFeXml.DigitoChave(chave);
        }

        private static int ProximoNumero()
        {
            string arquivo = Path.Combine(PastaExecutavel, "sat_numeracao.txt");
            int ultimo;
            if (!File.Exists(arquivo) || !int.TryParse(File.ReadAllText(arquivo).Trim(), out ultimo)) ultimo = 0;
            int numero = ultimo % 999999 + 1;
            File.WriteAllText(arquivo, numero.ToString());
            return numero;
        }

        private string CodigoUF()
        {
            string codigo = NFeXml.CodigoUF(Config(ACBrSessao.DFe, "UF"));
            return codigo == "" ? "35" : codigo;
        }

        /// <summary>Writes the XML (UTF-8, creating the folder) and returns it in Base64, as the device hands it back.</summary>
        private static string Gravar(string arquivo, XDocument xml)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            byte[] bytes = new UTF8Encoding(false).GetBytes(xml.Declaration + xml.ToString(SaveOptions.DisableFormatting));
            File.WriteAllBytes(arquivo, bytes);
            return Convert.ToBase64String(bytes);
        }

        private static string ChaveDoCFe(string xml)
        {
            string id = (string)XDocument.Parse(xml).Root.Element("infCFe")?.Attribute("Id") ?? "";
            if (id.Length != 47) throw new InvalidDataException("O XML informado não é um CF-e.");
            return id.Substring(3);
        }
    }
}
