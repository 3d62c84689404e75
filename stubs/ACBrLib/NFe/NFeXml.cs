// Stand-in for the fiscal library's NF-e document model (layout 4.00): builds the NF-e XML from the
// INI that the ERP writes (the main groups: ide, emit, dest, det, total, transp, pag, infAdic),
// computes the 44-digit access key, adds the signature's digest and lists missing required data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ACBrLib.Core;

namespace ACBrLib.NFe
{
    internal static class NFeXml
    {
        public static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nfe";
        private static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#";
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        private static readonly Dictionary<string, string> CodigosUF = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "RO", "11" }, { "AC", "12" }, { "AM", "13" }, { "RR", "14" }, { "PA", "15" }, { "AP", "16" }, { "TO", "17" },
            { "MA", "21" }, { "PI", "22" }, { "CE", "23" }, { "RN", "24" }, { "PB", "25" }, { "PE", "26" }, { "AL", "27" },
            { "SE", "28" }, { "BA", "29" }, { "MG", "31" }, { "ES", "32" }, { "RJ", "33" }, { "SP", "35" }, { "PR", "41" },
            { "SC", "42" }, { "RS", "43" }, { "MS", "50" }, { "MT", "51" }, { "GO", "52" }, { "DF", "53" }
        };

        /// <summary>IBGE code of a state ("SP" gives "35"); "" when unknown.</summary>
        public static string CodigoUF(string uf)
        {
            string codigo;
            return CodigosUF.TryGetValue((uf ?? "").Trim(), out codigo) ? codigo : "";
        }

        public static string Digitos(string texto) => new string((texto ?? "").Where(char.IsDigit).ToArray());

        /// <summary>Mod-11 check digit of the first 43 digits of a key (weights 2..9 from the right).</summary>
        public static int DigitoChave(string chave43)
        {
            int soma = 0, peso = 2;
            for (int i = chave43.Length - 1; i >= 0; i--)
            {
                soma += (chave43[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        public static bool ChaveValida(string chave) =>
            chave != null && chave.Length == 44 && chave.All(char.IsDigit) && DigitoChave(chave.Substring(0, 43)) == chave[43] - '0';

        /// <summary>The NFe element of a loaded document (NFe itself or inside nfeProc).</summary>
        public static XElement NFe(XDocument documento) =>
            documento.Root.Name == Ns + "NFe" ? documento.Root : documento.Root.Element(Ns + "NFe");

        /// <summary>The key taken from infNFe's Id ("" when there is none).</summary>
        public static string Chave(XContainer documento)
        {
            var inf = documento.Descendants(Ns + "infNFe").FirstOrDefault();
            var id = (string)inf?.Attribute("Id") ?? "";
            return id.StartsWith("NFe") ? id.Substring(3) : id;
        }

        /// <summary>Text of the first element of that name under el ("" when missing).</summary>
        public static string Texto(XContainer el, string nome) =>
            el?.Descendants(Ns + nome).FirstOrDefault()?.Value ?? "";

        /// <summary>The document as the library hands it out: declaration plus XML on one line.</summary>
        public static string Serializar(XDocument documento) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + documento.Root.ToString(SaveOptions.DisableFormatting);

        /// <summary>Builds the NF-e from the INI; the defaults come from the configuration.</summary>
        public static XDocument DeIni(ACBrIniFile ini, string modPadrao, string tpAmbPadrao, string ufPadrao)
        {
            var ide = ini["Identificacao"];
            var emi = ini["Emitente"];
            var des = ini["Destinatario"];
            var tot = ini["Total"];

            string cnpj = Digitos(Valor(emi, "CNPJCPF", "CNPJ"));
            string mod = Valor(ide, "mod") != "" ? ide["mod"] : modPadrao;
            string serie = Digitos(ide["serie"]);
            string nNF = Digitos(ide["nNF"]);
            string tpEmis = Valor(ide, "tpEmis") != "" ? ide["tpEmis"] : "1";
            DateTime dhEmi;
            if (!DateTime.TryParse(ide["dhEmi"], PtBr, DateTimeStyles.None, out dhEmi)) dhEmi = DateTime.Now;
            string cUF = Digitos(ide["cUF"]);
            if (cUF == "") cUF = CodigoUF(emi["UF"]);
            if (cUF == "") cUF = CodigoUF(ufPadrao);
            string cNF = Digitos(ide["cNF"]);
            if (cNF == "") cNF = GerarCNF(cnpj + "|" + mod + "|" + serie + "|" + nNF + "|" + dhEmi.Ticks, nNF);

            string chave43 = cUF.PadLeft(2, '0') + dhEmi.ToString("yyMM") + cnpj.PadLeft(14, '0') + mod.PadLeft(2, '0')
                + serie.PadLeft(3, '0') + nNF.PadLeft(9, '0') + tpEmis + cNF.PadLeft(8, '0');
            int cDV = chave43.All(char.IsDigit) ? DigitoChave(chave43) : 0;
            string emissao = new DateTimeOffset(dhEmi).ToString("yyyy-MM-dd'T'HH:mm:sszzz");

            var ideXml = new XElement(Ns + "ide",
                E("cUF", cUF), E("cNF", cNF.PadLeft(8, '0')), E("natOp", ide["natOp"]), E("mod", mod), E("serie", serie),
                E("nNF", nNF), E("dhEmi", emissao), mod == "55" ? E("dhSaiEnt", emissao) : null,
                E("tpNF", ide["tpNF"] != "" ? ide["tpNF"] : "1"), E("idDest", ide["idDest"] != "" ? ide["idDest"] : "1"),
                E("cMunFG", Valor(ide, "cMunFG") != "" ? ide["cMunFG"] : Valor(emi, "cMun", "CidadeCod")),
                E("tpImp", ide["tpImp"]), E("tpEmis", tpEmis), E("cDV", cDV.ToString()),
                E("tpAmb", ide["tpAmb"] != "" ? ide["tpAmb"] : tpAmbPadrao), E("finNFe", ide["finNFe"] != "" ? ide["finNFe"] : "1"),
                E("indFinal", ide["indFinal"]), E("indPres", ide["indPres"]), E("indIntermed", ide["indIntermed"]),
                E("procEmi", ide["procEmi"] != "" ? ide["procEmi"] : "0"), E("verProc", ide["verProc"]),
                Secoes(ini, "NFRef").Where(s => s["refNFe"] != "").Select(s => new XElement(Ns + "NFref", E("refNFe", s["refNFe"]))));

            var emit = new XElement(Ns + "emit",
                Documento(cnpj), E("xNome", Valor(emi, "xNome", "Razao")), E("xFant", Valor(emi, "xFant", "Fantasia")),
                new XElement(Ns + "enderEmit",
                    E("xLgr", Valor(emi, "xLgr", "Logradouro")), E("nro", Valor(emi, "nro", "Numero")), E("xCpl", Valor(emi, "xCpl", "Complemento")),
                    E("xBairro", Valor(emi, "xBairro", "Bairro")), E("cMun", Valor(emi, "cMun", "CidadeCod")), E("xMun", Valor(emi, "xMun", "Cidade")),
                    E("UF", emi["UF"]), E("CEP", Digitos(emi["CEP"])), E("cPais", emi["cPais"] != "" ? emi["cPais"] : "1058"),
                    E("xPais", emi["xPais"] != "" ? emi["xPais"] : "BRASIL"), E("fone", Digitos(Valor(emi, "fone", "Fone")))),
                E("IE", emi["IE"]), E("IEST", emi["IEST"]), E("IM", emi["IM"]), E("CRT", emi["CRT"]));

            XElement dest = null;
            string docDest = Digitos(des["CNPJCPF"]);
            if (docDest != "" || des["idEstrangeiro"] != "")
            {
                dest = new XElement(Ns + "dest",
                    docDest != "" ? Documento(docDest) : E("idEstrangeiro", des["idEstrangeiro"]), E("xNome", des["xNome"]),
                    des["xLgr"] == "" ? null : new XElement(Ns + "enderDest",
                        E("xLgr", des["xLgr"]), E("nro", des["nro"]), E("xCpl", des["xCpl"]), E("xBairro", des["xBairro"]),
                        E("cMun", des["cMun"]), E("xMun", des["xMun"]), E("UF", des["UF"]), E("CEP", Digitos(des["CEP"])),
                        E("cPais", des["cPais"]), E("xPais", des["xPais"]), E("fone", Digitos(des["Fone"]))),
                    E("indIEDest", des["indIEDest"]), E("IE", des["IE"]), E("email", des["Email"]));
            }

            var itens = Secoes(ini, "Produto").Select((p, i) => Item(ini, p, i + 1));

            var transp = new XElement(Ns + "transp", E("modFrete", ini["Transportador"]["modFrete"] != "" ? ini["Transportador"]["modFrete"] : "9"));
            var tr = ini["Transportador"];
            if (tr["xNome"] != "" || tr["CNPJCPF"] != "")
                transp.Add(new XElement(Ns + "transporta", Documento(Digitos(tr["CNPJCPF"])), E("xNome", tr["xNome"]), E("IE", tr["IE"]),
                    E("xEnder", tr["xEnder"]), E("xMun", tr["xMun"]), E("UF", tr["UF"])));
            foreach (var v in Secoes(ini, "Volume"))
                transp.Add(new XElement(Ns + "vol", E("qVol", v["qVol"]), E("esp", v["esp"]), E("marca", v["Marca"]), E("nVol", v["nVol"]),
                    v["pesoL"] != "" ? E("pesoL", Numero(v["pesoL"], 3)) : null, v["pesoB"] != "" ? E("pesoB", Numero(v["pesoB"], 3)) : null));

            var pagamentos = Secoes(ini, "pag").ToList();
            XElement pag = null;
            if (pagamentos.Count > 0)
            {
                decimal troco = pagamentos.Sum(p => Decimal(p["vTroco"]));
                pag = new XElement(Ns + "pag",
                    pagamentos.Select(p => new XElement(Ns + "detPag", E("indPag", p["indPag"]), E("tPag", p["tPag"]), E("vPag", Numero(p["vPag"], 2)))),
                    troco > 0 ? E("vTroco", troco.ToString("0.00", CultureInfo.InvariantCulture)) : null);
            }

            var da = ini["DadosAdicionais"];
            string infCpl = Valor(da, "infCpl", "Complemento");
            var infAdic = da["infAdFisco"] != "" || infCpl != "" ? new XElement(Ns + "infAdic", E("infAdFisco", da["infAdFisco"]), E("infCpl", infCpl)) : null;

            var inf = new XElement(Ns + "infNFe", new XAttribute("Id", "NFe" + chave43 + cDV), new XAttribute("versao", "4.00"),
                ideXml, emit, dest, itens,
                new XElement(Ns + "total", new XElement(Ns + "ICMSTot",
                    new[] { "vBC", "vICMS", "vICMSDeson", "vFCP", "vBCST", "vST", "vFCPST", "vFCPSTRet", "vProd", "vFrete", "vSeg",
                            "vDesc", "vII", "vIPI", "vIPIDevol", "vPIS", "vCOFINS", "vOutro", "vNF" }.Select(k => E(k, Numero(tot[k], 2))),
                    tot["vTotTrib"] != "" ? E("vTotTrib", Numero(tot["vTotTrib"], 2)) : null)),
                transp, pag, infAdic);

            return new XDocument(new XElement(Ns + "NFe", inf));
        }

        private static XElement Item(ACBrIniFile ini, ACBrIniSection p, int nItem)
        {
            string n = p.Name.Substring("Produto".Length);
            var prod = new XElement(Ns + "prod",
                E("cProd", p["Codigo"]), E("cEAN", p["cEAN"]), E("xProd", p["Descricao"]), E("NCM", p["NCM"]),
                E("CEST", p["CEST"]), E("cBenef", p["cBenef"]), E("CFOP", p["CFOP"]), E("uCom", p["Unidade"]),
                E("qCom", Numero(p["Quantidade"], 4)), E("vUnCom", Numero(p["ValorUnitario"], 10)), E("vProd", Numero(p["ValorTotal"], 2)),
                E("cEANTrib", p["cEANTrib"]), E("uTrib", Valor(p, "uTrib", "Unidade")), E("qTrib", Numero(Valor(p, "qTrib", "Quantidade"), 4)),
                E("vUnTrib", Numero(Valor(p, "vUnTrib", "ValorUnitario"), 10)),
                SeNaoZero("vFrete", p["vFrete"]), SeNaoZero("vSeg", p["vSeg"]), SeNaoZero("vDesc", p["ValorDesconto"]),
                SeNaoZero("vOutro", p["vOutro"]), E("indTot", p["indTot"] != "" ? p["indTot"] : "1"), E("xPed", p["xPed"]));

            var icms = ini["ICMS" + n];
            XElement icmsXml = null;
            if (icms["CSOSN"] != "" || icms["CST"] != "")
            {
                bool simples = icms["CSOSN"] != "";
                string codigo = simples ? icms["CSOSN"] : icms["CST"];
                string grupo = simples
                    ? "ICMSSN" + (new[] { "102", "103", "300", "400" }.Contains(codigo) ? "102" : codigo == "203" ? "202" : codigo)
                    : "ICMS" + (codigo == "41" || codigo == "50" ? "40" : codigo);
                var g = new XElement(Ns + grupo, E("orig", icms["Origem"] != "" ? icms["Origem"] : "0"), E(simples ? "CSOSN" : "CST", codigo));
                // Only the own-operation fields are written, and only when ValorBase is not zero;
                // the NF-e layout also requires the ST fields (modBCST, vBCST, pICMSST, vICMSST)
                // in groups such as ICMS10 and ICMS70, and this stub never writes them.
                if (Decimal(icms["ValorBase"]) != 0)
                    g.Add(E("modBC", icms["modBC"] != "" ? icms["modBC"] : "3"), E("vBC", Numero(icms["ValorBase"], 2)),
                        E("pICMS", Numero(icms["Aliquota"], 4)), E("vICMS", Numero(icms["Valor"], 2)));
                icmsXml = new XElement(Ns + "ICMS", g);
            }

            return new XElement(Ns + "det", new XAttribute("nItem", nItem), prod,
                new XElement(Ns + "imposto", icmsXml, Contribuicao("PIS", ini["PIS" + n]), Contribuicao("COFINS", ini["COFINS" + n])));
        }

        /// <summary>PIS or COFINS: PISAliq for CST 01/02, PISNT for 04-09, PISOutr otherwise.</summary>
        private static XElement Contribuicao(string tributo, ACBrIniSection s)
        {
            string cst = s["CST"];
            if (cst == "") return null;
            // CST 03 falls into the Outr group here, while the NF-e layout gives it its own
            // PISQtde and COFINSQtde groups; the other codes land in the same groups as in the
            // layout.
            string grupo = cst == "01" || cst == "02" ? "Aliq" : string.CompareOrdinal(cst, "04") >= 0 && string.CompareOrdinal(cst, "09") <= 0 ? "NT" : "Outr";
            var g = new XElement(Ns + tributo + grupo, E("CST", cst));
            if (grupo != "NT")
                g.Add(E("vBC", Numero(s["ValorBase"], 2)), E("p" + tributo, Numero(s["Aliquota"], 4)), E("v" + tributo, Numero(s["Valor"], 2)));
            return new XElement(Ns + tributo, g);
        }

        /// <summary>
        /// Adds the XML-DSig Signature after infNFe with the real SHA-1 digest of the canonical infNFe.
        /// There is no certificate here, so SignatureValue stays empty and there is no KeyInfo.
        /// </summary>
        public static void Assinar(XElement nfe)
        {
            nfe.Elements(Ds + "Signature").Remove();
            var inf = nfe.Element(Ns + "infNFe");
            var canonico = new XmlDocument { PreserveWhitespace = true };
            canonico.LoadXml(inf.ToString(SaveOptions.DisableFormatting));
            var transformacao = new XmlDsigC14NTransform();
            transformacao.LoadInput(canonico);
            string digest;
            using (var sha1 = SHA1.Create())
            using (var fluxo = (Stream)transformacao.GetOutput(typeof(Stream)))
                digest = Convert.ToBase64String(sha1.ComputeHash(fluxo));

            const string c14n = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            nfe.Add(new XElement(Ds + "Signature", new XAttribute("xmlns", Ds.NamespaceName),
                new XElement(Ds + "SignedInfo",
                    new XElement(Ds + "CanonicalizationMethod", new XAttribute("Algorithm", c14n)),
                    new XElement(Ds + "SignatureMethod", new XAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#rsa-sha1")),
                    new XElement(Ds + "Reference", new XAttribute("URI", "#" + (string)inf.Attribute("Id")),
                        new XElement(Ds + "Transforms",
                            new XElement(Ds + "Transform", new XAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#enveloped-signature")),
                            new XElement(Ds + "Transform", new XAttribute("Algorithm", c14n))),
                        new XElement(Ds + "DigestMethod", new XAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#sha1")),
                        new XElement(Ds + "DigestValue", digest))),
                new XElement(Ds + "SignatureValue", "")));
        }

        /// <summary>The digest of the signature ("" when the document is not signed).</summary>
        public static string Digest(XElement nfe) => nfe.Descendants(Ds + "DigestValue").FirstOrDefault()?.Value ?? "";

        /// <summary>The required data that is missing or malformed.</summary>
        public static List<string> Problemas(XElement nfe)
        {
            // Only these checks are made; the fiscal library validates the whole XML against the
            // NF-e XSD schemas, so a note that passes here can still be rejected there.
            var problemas = new List<string>();
            var inf = nfe.Element(Ns + "infNFe");
            var ide = inf?.Element(Ns + "ide");
            var emit = inf?.Element(Ns + "emit");
            string id = (string)inf?.Attribute("Id") ?? "";
            string chave = id.StartsWith("NFe") ? id.Substring(3) : id;
            string mod = Texto(ide, "mod");
            long numero;

            if (!ChaveValida(chave)) problemas.Add("Chave de acesso invalida: \"" + chave + "\"");
            if (mod != "55" && mod != "65") problemas.Add("Modelo do documento invalido: \"" + mod + "\"");
            if (!long.TryParse(Texto(ide, "nNF"), out numero) || numero < 1 || numero > 999999999) problemas.Add("Numero da nota invalido");
            if (Texto(ide, "natOp") == "") problemas.Add("Natureza da operacao nao informada");
            if (Texto(emit, "CNPJ").Length != 14) problemas.Add("CNPJ do emitente nao informado ou invalido");
            if (Texto(emit, "xNome") == "") problemas.Add("Razao social do emitente nao informada");
            if (Texto(emit, "IE") == "") problemas.Add("Inscricao estadual do emitente nao informada");
            if (mod == "55" && inf?.Element(Ns + "dest") == null) problemas.Add("Destinatario nao informado");

            var itens = inf?.Elements(Ns + "det").ToList() ?? new List<XElement>();
            if (itens.Count == 0) problemas.Add("Nenhum item informado");
            foreach (var det in itens)
            {
                string nItem = (string)det.Attribute("nItem");
                if (Texto(det, "xProd") == "") problemas.Add("Item " + nItem + ": descricao nao informada");
                if (Texto(det, "NCM") == "") problemas.Add("Item " + nItem + ": NCM nao informado");
                if (Digitos(Texto(det, "CFOP")).Length != 4) problemas.Add("Item " + nItem + ": CFOP invalido");
            }
            if (inf?.Element(Ns + "pag") == null) problemas.Add("Forma de pagamento nao informada");
            return problemas;
        }

        /// <summary>Sections named prefix + three digits ("Produto001"), in file order.</summary>
        private static IEnumerable<ACBrIniSection> Secoes(ACBrIniFile ini, string prefixo) =>
            ini.Where(s => Regex.IsMatch(s.Name, "^" + prefixo + @"\d{3}$", RegexOptions.IgnoreCase)).ToList();

        /// <summary>First non-empty value among the keys (the ERP writes some fields under two names).</summary>
        private static string Valor(ACBrIniSection s, params string[] chaves) => chaves.Select(k => s[k]).FirstOrDefault(v => v != "") ?? "";

        /// <summary>An element, or nothing when the value is empty; line breaks become spaces.</summary>
        private static XElement E(string nome, string valor)
        {
            valor = (valor ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
            return valor == "" ? null : new XElement(Ns + nome, valor);
        }

        private static XElement SeNaoZero(string nome, string valor) => Decimal(valor) != 0 ? E(nome, Numero(valor, 2)) : null;

        private static XElement Documento(string doc) => doc.Length == 11 ? E("CPF", doc) : E("CNPJ", doc);

        /// <summary>A number as the ERP writes it (pt-BR "1.234,50", or "0.00"); 0 when empty.</summary>
        public static decimal Decimal(string texto)
        {
            texto = (texto ?? "").Trim();
            if (texto.Contains(",")) texto = texto.Replace(".", "").Replace(",", ".");
            decimal valor;
            return decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out valor) ? valor : 0;
        }

        /// <summary>A number in the XML's form: point as separator, two or more decimals up to casas.</summary>
        private static string Numero(string texto, int casas) =>
            Decimal(texto).ToString("0.00" + new string(casas > 2 ? '#' : '0', Math.Max(0, casas - 2)), CultureInfo.InvariantCulture);

        /// <summary>A random code computed from the note's data, different from the note's number.</summary>
        private static string GerarCNF(string dados, string nNF)
        {
            using (var sha1 = SHA1.Create())
            {
                long valor = BitConverter.ToUInt32(sha1.ComputeHash(Encoding.UTF8.GetBytes(dados)), 0) % 100000000L;
                if (valor.ToString("D8") == nNF.PadLeft(8, '0')) valor = (valor + 1) % 100000000L;
                return valor.ToString("D8");
            }
        }
    }
}
