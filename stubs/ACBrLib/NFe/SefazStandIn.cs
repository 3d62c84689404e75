// Stand-in for the SEFAZ web services behind the fiscal library's NF-e calls. A small store beside
// the executable keeps what it authorized:
//   sefaz/sequencia.txt                         last number handed out (protocols, receipts, NSU)
//   sefaz/nfe/<key>-nfe.xml                     each authorized note (nfeProc)
//   sefaz/evento/<tpEvento><key><seq>-procEventoNFe.xml   each registered event (cancellation 110111...)
//   sefaz/inut/<cnpj>-<mod>-<serie>-<ini>-<fim>.xml      each voided number range
// A note's protocol ends with its store number, which is also its NSU and is part of its receipt.
// The answers are INI text with the sections and keys the callers read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ACBrLib.Core;

namespace ACBrLib.NFe
{
    internal static class SefazStandIn
    {
        private static readonly object trava = new object();
        private static readonly XNamespace Ns = NFeXml.Ns;
        private const int DocumentosPorConsulta = 50;

        private static string Pasta(string nome)
        {
            var pasta = Path.Combine(ACBrLibBase.PastaExecutavel, "sefaz", nome);
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        private static string ArquivoNota(string chave) => Path.Combine(Pasta("nfe"), chave + "-nfe.xml");

        private static string ArquivoEvento(string tpEvento, string chave, string nSeq) =>
            Path.Combine(Pasta("evento"), tpEvento + chave + nSeq.PadLeft(2, '0') + "-procEventoNFe.xml");

        private static long ProximoNumero()
        {
            lock (trava)
            {
                var arquivo = Path.Combine(Pasta(""), "sequencia.txt");
                long numero = File.Exists(arquivo) ? long.Parse(File.ReadAllText(arquivo).Trim()) + 1 : 1;
                File.WriteAllText(arquivo, numero.ToString());
                return numero;
            }
        }

        private static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");

        /// <summary>A date as the ERP writes it (dd/MM/yyyy HH:mm:ss) in the XML's form; now when there is none.</summary>
        private static string DataHora(string texto)
        {
            DateTime data;
            return DateTime.TryParse(texto, new CultureInfo("pt-BR"), DateTimeStyles.None, out data)
                ? new DateTimeOffset(data).ToString("yyyy-MM-dd'T'HH:mm:sszzz") : Agora();
        }

        private static string Protocolo(string cUF, long numero) => "1" + cUF.PadLeft(2, '0') + DateTime.Now.ToString("yy") + numero.ToString("D10");

        private static long NumeroDe(string nProt) => long.Parse(nProt.Substring(nProt.Length - 10));

        private static string Recibo(string chave, string nProt) => chave.Substring(0, 2) + "1" + NumeroDe(nProt).ToString("D12");

        private static XDocument Nota(string chave) =>
            NFeXml.ChaveValida(chave) && File.Exists(ArquivoNota(chave)) ? XDocument.Load(ArquivoNota(chave)) : null;

        private static IEnumerable<string> Chaves() =>
            Directory.GetFiles(Pasta("nfe"), "*-nfe.xml").Select(a => Path.GetFileName(a).Substring(0, 44));

        private static bool Cancelada(string chave) => File.Exists(ArquivoEvento("110111", chave, "1"));

        private static string CnpjDestinatario(XDocument nota) =>
            NFeXml.Texto(nota.Root.Element(Ns + "NFe")?.Descendants(Ns + "dest").FirstOrDefault(), "CNPJ");

        private static string Linha(XDocument documento) => documento.Root.ToString(SaveOptions.DisableFormatting);

        private static ACBrIniFile Resposta(string secao, string cStat, string xMotivo)
        {
            var ini = new ACBrIniFile();
            ini[secao]["CStat"] = cStat;
            ini[secao]["XMotivo"] = xMotivo;
            return ini;
        }

        /// <summary>
        /// Authorizes a signed NF-e: 100 with the authorized nfeProc (proc), or a rejection: 225 for
        /// missing data, 204 for a key already authorized, 539 for the same CNPJ, model, series and
        /// number under another key, 206 for a voided number. An authorization's answer carries the
        /// receipt (NRec) under which ConsultarRecibo finds it.
        /// </summary>
        public static ACBrIniFile Autorizar(XElement nfe, out XDocument proc)
        {
            proc = null;
            var problemas = NFeXml.Problemas(nfe);
            string chave = NFeXml.Chave(nfe);
            string cStat, xMotivo, nProt = "";
            lock (trava)
            {
                // One store serves both environments, because neither the key nor the file name
                // holds tpAmb, so a key authorized with tpAmb 2 also blocks it with tpAmb 1; SEFAZ
                // keeps homologation and production bases apart.
                var anterior = NFeXml.ChaveValida(chave) ? Chaves().FirstOrDefault(c => c.Substring(6, 28) == chave.Substring(6, 28)) : null;
                // The 225 here covers only NFeXml.Problemas; SEFAZ also validates the schema and
                // the signature against its certificate, so a note with an empty SignatureValue is
                // authorized here but not there.
                if (problemas.Count > 0)
                {
                    cStat = "225";
                    xMotivo = "Rejeicao: Falha no Schema XML da NFe (" + string.Join("; ", problemas) + ")";
                }
                else if (anterior == chave)
                {
                    cStat = "204";
                    xMotivo = "Rejeicao: Duplicidade de NF-e [nRec:" + Recibo(chave, NFeXml.Texto(Nota(chave), "nProt")) + "]";
                }
                else if (anterior != null)
                {
                    cStat = "539";
                    xMotivo = "Rejeicao: Duplicidade de NF-e, com diferenca na Chave de Acesso [chNFe:" + anterior + "][nRec:"
                        + Recibo(anterior, NFeXml.Texto(Nota(anterior), "nProt")) + "]";
                }
                else if (Inutilizado(chave.Substring(6, 14), chave.Substring(20, 2), chave.Substring(22, 3), int.Parse(chave.Substring(25, 9))))
                {
                    cStat = "206";
                    xMotivo = "Rejeicao: NF-e ja esta inutilizada na Base de dados da SEFAZ";
                }
                else
                {
                    cStat = "100";
                    xMotivo = "Autorizado o uso da NF-e";
                    nProt = Protocolo(chave.Substring(0, 2), ProximoNumero());
                    proc = new XDocument(new XElement(Ns + "nfeProc", new XAttribute("versao", "4.00"), new XElement(nfe),
                        new XElement(Ns + "protNFe", new XAttribute("versao", "4.00"),
                            new XElement(Ns + "infProt", new XAttribute("Id", "ID" + nProt),
                                new XElement(Ns + "tpAmb", NFeXml.Texto(nfe, "tpAmb")), new XElement(Ns + "verAplic", "SEFAZ-StandIn"),
                                new XElement(Ns + "chNFe", chave), new XElement(Ns + "dhRecbto", Agora()), new XElement(Ns + "nProt", nProt),
                                new XElement(Ns + "digVal", NFeXml.Digest(nfe)), new XElement(Ns + "cStat", cStat),
                                new XElement(Ns + "xMotivo", xMotivo)))));
                    proc.Save(ArquivoNota(chave), SaveOptions.DisableFormatting);
                }
            }

            var ini = Resposta("Envio", cStat, xMotivo);
            if (nProt != "") ini["Envio"]["NRec"] = Recibo(chave, nProt);
            ini["NFe" + chave]["chDFe"] = chave;
            ini["NFe" + chave]["cStat"] = cStat;
            ini["NFe" + chave]["xMotivo"] = xMotivo;
            ini["NFe" + chave]["nProt"] = nProt;
            return ini;
        }

        /// <summary>104 with the note's result for a receipt that this store issued.</summary>
        public static ACBrIniFile ConsultarRecibo(string recibo)
        {
            var chave = Chaves().FirstOrDefault(c => Recibo(c, NFeXml.Texto(Nota(c), "nProt")) == recibo);
            if (chave == null) return Resposta("Retorno", "106", "Lote nao localizado");

            var nota = Nota(chave);
            var ini = Resposta("Retorno", "104", "Lote processado");
            var secao = ini["NFe" + chave];
            secao["chDFe"] = chave;
            secao["cStat"] = NFeXml.Texto(nota, "cStat");
            secao["xMotivo"] = NFeXml.Texto(nota, "xMotivo");
            secao["nProt"] = NFeXml.Texto(nota, "nProt");
            secao["XML"] = Linha(nota);
            return ini;
        }

        /// <summary>100 (101 when cancelled) with the protocol; 217 for a key the store doesn't hold.</summary>
        public static ACBrIniFile Consultar(string chave, out XDocument proc)
        {
            proc = null;
            if (!NFeXml.ChaveValida(chave)) return Resposta("Consulta", "236", "Rejeicao: Chave de Acesso invalida");
            proc = Nota(chave);
            if (proc == null) return Resposta("Consulta", "217", "Rejeicao: NF-e nao consta na base de dados da SEFAZ");

            var ini = Cancelada(chave)
                ? Resposta("Consulta", "101", "Cancelamento de NF-e homologado")
                : Resposta("Consulta", "100", "Autorizado o uso da NF-e");
            ini["Consulta"]["NProt"] = NFeXml.Texto(proc, "nProt");
            return ini;
        }

        /// <summary>
        /// Registers an event (cancellation 110111, CC-e 110110, recipient manifestation 2102x0): 135 with
        /// the procEventoNFe (proc); 494 for an unknown key, 574 for an author who may not send it, 215 for
        /// a short text, 573 for the same key, type and sequence again.
        /// </summary>
        public static void RegistrarEvento(ACBrIniSection evento, string tpAmb, ACBrIniSection resposta, out XDocument proc)
        {
            proc = null;
            string chave = evento["chNFe"], tpEvento = evento["tpEvento"], nSeq = evento["nSeqEvento"] != "" ? evento["nSeqEvento"] : "1";
            string autor = NFeXml.Digitos(evento["CNPJ"]);
            bool manifestacao = tpEvento.StartsWith("2102");
            var descricoes = new Dictionary<string, string>
            {
                { "110111", "Cancelamento" }, { "110110", "Carta de Correcao" }, { "210200", "Confirmacao da Operacao" },
                { "210210", "Ciencia da Operacao" }, { "210220", "Desconhecimento da Operacao" }, { "210240", "Operacao nao Realizada" }
            };
            string texto = tpEvento == "110110" ? evento["xCorrecao"] : evento["xJust"];
            string cStat = "135", xMotivo = "Evento registrado e vinculado a NF-e", nProt = "";

            lock (trava)
            {
                var nota = Nota(chave);
                // No deadline is checked, CC-e sequences have no upper limit and events are
                // accepted on a cancelled note; SEFAZ rejects a cancellation past the state's
                // deadline, more than 20 CC-e for one note and a CC-e on a cancelled note.
                if (!descricoes.ContainsKey(tpEvento)) { cStat = "490"; xMotivo = "Rejeicao: Tipo do evento invalido"; }
                else if (nota == null) { cStat = "494"; xMotivo = "Rejeicao: Chave de Acesso inexistente"; }
                else if (autor != (manifestacao ? CnpjDestinatario(nota) : chave.Substring(6, 14)))
                {
                    cStat = "574";
                    xMotivo = manifestacao ? "Rejeicao: O autor do evento diverge do destinatario da NF-e" : "Rejeicao: O autor do evento diverge do emissor da NF-e";
                }
                else if ((tpEvento == "110111" || tpEvento == "110110" || tpEvento == "210240") && texto.Trim().Length < 15)
                {
                    cStat = "215";
                    xMotivo = "Rejeicao: Falha no schema XML (" + (tpEvento == "110110" ? "xCorrecao" : "xJust") + " deve ter no minimo 15 caracteres)";
                }
                else if (File.Exists(ArquivoEvento(tpEvento, chave, nSeq))) { cStat = "573"; xMotivo = "Rejeicao: Duplicidade de Evento"; }
                else
                {
                    nProt = Protocolo(chave.Substring(0, 2), ProximoNumero());
                    string cOrgao = evento["cOrgao"] != "" ? evento["cOrgao"] : chave.Substring(0, 2);
                    var detalhe = new XElement(Ns + "detEvento", new XAttribute("versao", "1.00"), new XElement(Ns + "descEvento", descricoes[tpEvento]));
                    if (tpEvento == "110111") detalhe.Add(new XElement(Ns + "nProt", NFeXml.Texto(nota, "nProt")), new XElement(Ns + "xJust", texto));
                    else if (tpEvento == "110110") detalhe.Add(new XElement(Ns + "xCorrecao", texto));
                    else if (texto != "") detalhe.Add(new XElement(Ns + "xJust", texto));
                    proc = new XDocument(new XElement(Ns + "procEventoNFe", new XAttribute("versao", "1.00"),
                        new XElement(Ns + "evento", new XAttribute("versao", "1.00"),
                            new XElement(Ns + "infEvento", new XAttribute("Id", "ID" + tpEvento + chave + nSeq.PadLeft(2, '0')),
                                new XElement(Ns + "cOrgao", cOrgao), new XElement(Ns + "tpAmb", tpAmb), new XElement(Ns + "CNPJ", autor),
                                new XElement(Ns + "chNFe", chave), new XElement(Ns + "dhEvento", DataHora(evento["dhEvento"])),
                                new XElement(Ns + "tpEvento", tpEvento), new XElement(Ns + "nSeqEvento", nSeq),
                                new XElement(Ns + "verEvento", "1.00"), detalhe)),
                        new XElement(Ns + "retEvento", new XAttribute("versao", "1.00"),
                            new XElement(Ns + "infEvento",
                                new XElement(Ns + "tpAmb", tpAmb), new XElement(Ns + "verAplic", "SEFAZ-StandIn"), new XElement(Ns + "cOrgao", cOrgao),
                                new XElement(Ns + "cStat", cStat), new XElement(Ns + "xMotivo", xMotivo), new XElement(Ns + "chNFe", chave),
                                new XElement(Ns + "tpEvento", tpEvento), new XElement(Ns + "xEvento", descricoes[tpEvento]),
                                new XElement(Ns + "nSeqEvento", nSeq), new XElement(Ns + "dhRegEvento", Agora()), new XElement(Ns + "nProt", nProt)))));
                    proc.Save(ArquivoEvento(tpEvento, chave, nSeq), SaveOptions.DisableFormatting);
                }
            }

            resposta["CStat"] = cStat;
            resposta["XMotivo"] = xMotivo;
            resposta["nProt"] = nProt;
            resposta["XML"] = proc == null ? "" : Linha(proc);
        }

        private static bool Inutilizado(string cnpj, string mod, string serie, int numero) =>
            Inutilizacoes().Any(f => f[0] == cnpj && f[1] == mod && f[2] == serie && int.Parse(f[3]) <= numero && numero <= int.Parse(f[4]));

        /// <summary>Voided ranges: cnpj, mod, serie, first, last.</summary>
        private static IEnumerable<string[]> Inutilizacoes() =>
            Directory.GetFiles(Pasta("inut"), "*.xml").Select(a => Path.GetFileNameWithoutExtension(a).Split('-'));

        /// <summary>
        /// Voids a number range: 135 (the answer the callers take as success) with the procInutNFe;
        /// 215 for a short reason or a bad range, 256 when part of it was voided, 241 when a number was used.
        /// </summary>
        public static ACBrIniFile Inutilizar(string cnpj, string motivo, int ano, string mod, string serie, int inicio, int fim, string cUF, string tpAmb, out XDocument proc)
        {
            proc = null;
            cnpj = NFeXml.Digitos(cnpj).PadLeft(14, '0');
            serie = serie.PadLeft(3, '0');
            string cStat = "135", xMotivo = "Inutilizacao de numero homologado", nProt = "";
            lock (trava)
            {
                if ((motivo ?? "").Trim().Length < 15) { cStat = "215"; xMotivo = "Rejeicao: Falha no schema XML (xJust deve ter no minimo 15 caracteres)"; }
                else if (inicio < 1 || fim < inicio) { cStat = "215"; xMotivo = "Rejeicao: Falha no schema XML (faixa de numeracao invalida)"; }
                else if (Inutilizacoes().Any(f => f[0] == cnpj && f[1] == mod && f[2] == serie && int.Parse(f[3]) <= fim && inicio <= int.Parse(f[4])))
                { cStat = "256"; xMotivo = "Rejeicao: Uma NF-e da faixa ja esta inutilizada na Base de dados da SEFAZ"; }
                else if (Chaves().Any(c => c.Substring(6, 14) == cnpj && c.Substring(20, 2) == mod && c.Substring(22, 3) == serie
                                           && int.Parse(c.Substring(25, 9)) >= inicio && int.Parse(c.Substring(25, 9)) <= fim))
                { cStat = "241"; xMotivo = "Rejeicao: Um numero da faixa ja foi utilizado"; }
                else
                {
                    nProt = Protocolo(cUF, ProximoNumero());
                    string aa = (ano % 100).ToString("00");
                    string id = "ID" + cUF.PadLeft(2, '0') + aa + cnpj + mod + serie + inicio.ToString("D9") + fim.ToString("D9");
                    proc = new XDocument(new XElement(Ns + "procInutNFe", new XAttribute("versao", "4.00"),
                        new XElement(Ns + "inutNFe", new XAttribute("versao", "4.00"),
                            new XElement(Ns + "infInut", new XAttribute("Id", id),
                                new XElement(Ns + "tpAmb", tpAmb), new XElement(Ns + "xServ", "INUTILIZAR"), new XElement(Ns + "cUF", cUF),
                                new XElement(Ns + "ano", aa), new XElement(Ns + "CNPJ", cnpj), new XElement(Ns + "mod", mod),
                                new XElement(Ns + "serie", int.Parse(serie)), new XElement(Ns + "nNFIni", inicio), new XElement(Ns + "nNFFin", fim),
                                new XElement(Ns + "xJust", motivo.Trim()))),
                        new XElement(Ns + "retInutNFe", new XAttribute("versao", "4.00"),
                            new XElement(Ns + "infInut",
                                new XElement(Ns + "tpAmb", tpAmb), new XElement(Ns + "verAplic", "SEFAZ-StandIn"),
                                new XElement(Ns + "cStat", cStat), new XElement(Ns + "xMotivo", xMotivo), new XElement(Ns + "cUF", cUF),
                                new XElement(Ns + "dhRecbto", Agora()), new XElement(Ns + "nProt", nProt)))));
                    proc.Save(Path.Combine(Pasta("inut"), string.Join("-", cnpj, mod, serie, inicio, fim) + ".xml"), SaveOptions.DisableFormatting);
                }
            }
            var ini = Resposta("Inutilizacao", cStat, xMotivo);
            ini["Inutilizacao"]["nProt"] = nProt;
            ini["Inutilizacao"]["XML"] = proc == null ? "" : Linha(proc);
            return ini;
        }

        /// <summary>The authorized notes addressed to the CNPJ, by NSU (the store number in the protocol).</summary>
        private static List<KeyValuePair<long, XDocument>> NotasPara(string cnpj) =>
            Chaves().Select(Nota)
                .Where(n => CnpjDestinatario(n) == cnpj)
                .Select(n => new KeyValuePair<long, XDocument>(NumeroDe(NFeXml.Texto(n, "nProt")), n))
                .OrderBy(p => p.Key).ToList();

        /// <summary>
        /// Distribution: after ultNSU (porNSU false) or exactly at that NSU (porNSU true), up to 50 summaries
        /// (resNFe). 138 when there are documents, 137 when there is nothing new. The emitter's cancellation of
        /// a note takes an NSU of the recipient too (its protocol's store number), which counts in maxNSU, but
        /// no document is served for it.
        /// </summary>
        public static ACBrIniFile Distribuir(string cnpj, string nsu, bool porNSU)
        {
            cnpj = NFeXml.Digitos(cnpj);
            long pedido;
            long.TryParse(NFeXml.Digitos(nsu), out pedido);
            var notas = NotasPara(cnpj);
            long maximo = notas.Select(p => NFeXml.Texto(p.Value, "chNFe")).Where(Cancelada)
                .Select(c => NumeroDe(XDocument.Load(ArquivoEvento("110111", c, "1")).Descendants(Ns + "nProt").Last().Value))
                .Concat(notas.Select(p => p.Key)).DefaultIfEmpty(0).Max();
            // Requests are answered at any rate; SEFAZ's distribution service answers 656
            // (improper use) when a CNPJ asks again too soon after an answer with nothing new.
            var pagina = notas.Where(p => porNSU ? p.Key == pedido : p.Key > pedido).Take(DocumentosPorConsulta).ToList();
            long ultimo = pagina.Count > 0 ? pagina.Last().Key : Math.Max(pedido, maximo);
            var ini = Cabecalho(pagina.Count, ultimo, Math.Max(ultimo, maximo));
            int i = 0;
            foreach (var p in pagina) Documento(ini["ResNFe" + (++i).ToString("000")], p.Key, p.Value, false);
            return ini;
        }

        /// <summary>Distribution by key: the whole authorized note (procNFe) for its recipient or its emitter.</summary>
        public static ACBrIniFile DistribuirChave(string cnpj, string chave)
        {
            cnpj = NFeXml.Digitos(cnpj);
            var nota = Nota(chave);
            bool permitido = nota != null && (chave.Substring(6, 14) == cnpj
                || CnpjDestinatario(nota) == cnpj);
            long nsu = permitido ? NumeroDe(NFeXml.Texto(nota, "nProt")) : 0;
            var ini = Cabecalho(permitido ? 1 : 0, nsu, nsu);
            if (permitido) Documento(ini["ProcNFe001"], nsu, nota, true);
            return ini;
        }

        private static ACBrIniFile Cabecalho(int documentos, long ultNSU, long maxNSU)
        {
            var ini = documentos > 0 ? Resposta("DistribuicaoDFe", "138", "Documento localizado") : Resposta("DistribuicaoDFe", "137", "Nenhum documento localizado");
            ini["DistribuicaoDFe"]["ultNSU"] = ultNSU.ToString("D15");
            ini["DistribuicaoDFe"]["maxNSU"] = maxNSU.ToString("D15");
            return ini;
        }

        /// <summary>A document section (15 keys, so callers tell it from the header): summary or whole note.</summary>
        private static void Documento(ACBrIniSection secao, long nsu, XDocument nota, bool completo)
        {
            var nfe = nota.Root.Element(Ns + "NFe");
            var emit = nfe.Descendants(Ns + "emit").First();
            string chave = NFeXml.Texto(nota, "chNFe");
            string cSit = Cancelada(chave) ? "3" : "1";
            string cnpjEmitente = NFeXml.Texto(emit, "CNPJ") != "" ? NFeXml.Texto(emit, "CNPJ") : NFeXml.Texto(emit, "CPF");
            var resumo = new XDocument(new XElement(Ns + "resNFe", new XAttribute("versao", "1.01"),
                new XElement(Ns + "chNFe", chave), new XElement(Ns + (cnpjEmitente.Length == 11 ? "CPF" : "CNPJ"), cnpjEmitente),
                new XElement(Ns + "xNome", NFeXml.Texto(emit, "xNome")), new XElement(Ns + "IE", NFeXml.Texto(emit, "IE")),
                new XElement(Ns + "dhEmi", NFeXml.Texto(nfe, "dhEmi")), new XElement(Ns + "tpNF", NFeXml.Texto(nfe, "tpNF")),
                new XElement(Ns + "vNF", NFeXml.Texto(nfe, "vNF")), new XElement(Ns + "digVal", NFeXml.Texto(nota, "digVal")),
                new XElement(Ns + "dhRecbto", NFeXml.Texto(nota, "dhRecbto")), new XElement(Ns + "nProt", NFeXml.Texto(nota, "nProt")),
                new XElement(Ns + "cSitNFe", cSit)));

            secao["NSU"] = nsu.ToString("D15");
            secao["chDFe"] = chave;
            secao["CNPJCPF"] = cnpjEmitente;
            secao["xNome"] = NFeXml.Texto(emit, "xNome");
            secao["IE"] = NFeXml.Texto(emit, "IE");
            secao["dhEmi"] = NFeXml.Texto(nfe, "dhEmi");
            secao["tpNF"] = NFeXml.Texto(nfe, "tpNF");
            secao["vNF"] = NFeXml.Texto(nfe, "vNF");
            secao["digVal"] = NFeXml.Texto(nota, "digVal");
            secao["dhRecbto"] = NFeXml.Texto(nota, "dhRecbto");
            secao["nProt"] = NFeXml.Texto(nota, "nProt");
            secao["cSitDFe"] = cSit;
            secao["schema"] = completo ? "procNFe_v4.00.xsd" : "resNFe_v1.01.xsd";
            secao["XML"] = Linha(completo ? nota : resumo);
            secao["arquivo"] = chave + (completo ? "-nfe.xml" : "-resNFe.xml");
        }
    }
}
