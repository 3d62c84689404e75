// Stand-in for the fiscal library's NF-e class (ACBrLib.NFe), written from its callers in src/.
// It keeps the loaded documents (built from the ERP's INI or loaded as XML), writes them where the
// configuration says, and hands the web-service calls to SefazStandIn (the SEFAZ stand-in store),
// printing to SaidaStandIn's print log, the DANFE PDF to DanfePdf and mail to SaidaStandIn's pickup folder.
// The configuration (ModeloDF, Ambiente, PathNFe, PathEvento, PathInu, SepararPorCNPJ/Modelo, PathPDF,
// [Email], [DFe] UF) comes from ACBrLibBase.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ACBrLib.Core;
using ACBrLib.Core.DFe;

namespace ACBrLib.NFe
{
    public class ACBrNFe : ACBrLibBase
    {
        private readonly List<XDocument> documentos = new List<XDocument>();
        private readonly List<ACBrIniSection> eventos = new List<ACBrIniSection>();

        public ACBrNFe(string eArqConfig, string eChaveCrypt) : base(eArqConfig, eChaveCrypt) { }

        /// <summary>ModeloDF 0 = NF-e (55), 1 = NFC-e (65).</summary>
        private string Modelo => Config(ACBrSessao.NFe, "ModeloDF") == "1" ? "65" : "55";

        /// <summary>Ambiente 0 (Producao) = tpAmb 1, 1 (Homologacao) = tpAmb 2.</summary>
        private string TpAmb => Config(ACBrSessao.NFe, "Ambiente") == "1" ? "2" : "1";

        public void LimparLista() => documentos.Clear();

        public void LimparListaEventos() => eventos.Clear();

        /// <summary>Loads the note described by the INI text; text without a note ("" included) loads nothing.</summary>
        public void CarregarINI(string eArquivoOuIni)
        {
            var ini = ACBrIniFile.Parse(eArquivoOuIni);
            if (ini.Contains("Identificacao"))
                documentos.Add(NFeXml.DeIni(ini, Modelo, TpAmb, Config(ACBrSessao.DFe, "UF")));
        }

        /// <summary>Loads an NF-e (or nfeProc) from XML text or from a file; throws when it isn't XML.</summary>
        public void CarregarXML(string eArquivoOuXml) => documentos.Add(XDocument.Parse(Conteudo(eArquivoOuXml)));

        public void CarregarEventoINI(string eArquivoOuIni)
        {
            eventos.AddRange(ACBrIniFile.Parse(eArquivoOuIni).Where(s => s.Name.StartsWith("EVENTO", StringComparison.OrdinalIgnoreCase)));
        }

        public void Assinar()
        {
            if (documentos.Count == 0) throw new InvalidOperationException("Nenhuma NF-e carregada para assinar.");
            foreach (var documento in documentos) NFeXml.Assinar(NFeXml.NFe(documento));
        }

        /// <summary>Throws with the list of missing or malformed required data.</summary>
        public void Validar()
        {
            var problemas = documentos.Count == 0
                ? new List<string> { "Nenhuma NF-e carregada" }
                : documentos.SelectMany(d => NFeXml.Problemas(NFeXml.NFe(d))).ToList();
            if (problemas.Count > 0) throw new Exception("Falha na validacao dos dados da NF-e:\n" + string.Join("\n", problemas));
        }

        public string ObterXml(int aIndex) => NFeXml.Serializar(Documento(aIndex));

        /// <summary>Writes the document to &lt;PathNFe&gt;\&lt;CNPJ&gt;\&lt;NFe|NFCe&gt;\&lt;key&gt;-nfe.xml (or the name/folder given).</summary>
        public void GravarXml(int aIndex, string eNomeArquivo = "", string ePathArquivo = "")
        {
            var documento = Documento(aIndex);
            var nfe = NFeXml.NFe(documento);
            string pasta = string.IsNullOrEmpty(ePathArquivo)
                ? PastaDocumento("PathNFe", NFeXml.Texto(nfe.Descendants(NFeXml.Ns + "emit").FirstOrDefault(), "CNPJ"), NFeXml.Texto(nfe, "mod"))
                : Caminho(ePathArquivo);
            Salvar(documento, Path.Combine(pasta, string.IsNullOrEmpty(eNomeArquivo) ? NFeXml.Chave(documento) + "-nfe.xml" : eNomeArquivo));
        }

        /// <summary>
        /// Sends document 0 (signed first when it isn't). When authorized, the document becomes the
        /// authorized nfeProc and is written as GravarXml writes it. The printing flag isn't used (callers pass false).
        /// </summary>
        public EnvioRetornoResposta Enviar(int aLote, bool imprimir = false, bool sincrono = false, bool zipado = false)
        {
            var nfe = NFeXml.NFe(Documento(0));
            if (NFeXml.Digest(nfe) == "") NFeXml.Assinar(nfe);
            XDocument proc;
            var resposta = SefazStandIn.Autorizar(nfe, out proc);
            if (proc != null)
            {
                documentos[0] = proc;
                GravarXml(0);
            }
            return new EnvioRetornoResposta(resposta.ToString(), new EnvioResposta(int.Parse(resposta[0]["CStat"]), resposta[0]["XMotivo"]));
        }

        public DFeResposta ConsultarRecibo(string aRecibo) => new DFeResposta(SefazStandIn.ConsultarRecibo(aRecibo).ToString());

        /// <summary>
        /// Queries by key, or by an NF-e given as XML text or file (which is loaded). A loaded document that
        /// the store authorized becomes the authorized nfeProc.
        /// </summary>
        public ConsultaNFeResposta Consultar(string eChaveOuNFe, bool AExtrairEventos = false)
        {
            string chave = (eChaveOuNFe ?? "").Trim();
            if (chave.StartsWith("<") || (chave != "" && File.Exists(Caminho(chave))))
            {
                var documento = XDocument.Parse(Conteudo(chave));
                documentos.Add(documento);
                chave = NFeXml.Chave(documento);
            }
            XDocument proc;
            var resposta = SefazStandIn.Consultar(chave, out proc);
            int indice = documentos.FindIndex(d => NFeXml.Chave(d) == chave);
            if (proc != null && indice >= 0) documentos[indice] = proc;
            return new ConsultaNFeResposta(resposta.ToString());
        }

        public string StatusServico()
        {
            var ini = new ACBrIniFile();
            ini["Status"]["CStat"] = "107";
            ini["Status"]["XMotivo"] = "Servico em Operacao";
            return ini.ToString();
        }

        /// <summary>Cancellation event (110111, sequence 1); when registered, writes the event file under PathEvento.</summary>
        public string Cancelar(string eChave, string eJustificativa, string eCNPJ, int aLote)
        {
            var evento = new ACBrIniFile()["EVENTO001"];
            evento["chNFe"] = eChave;
            evento["CNPJ"] = eCNPJ;
            evento["tpEvento"] = "110111";
            evento["nSeqEvento"] = "1";
            evento["xJust"] = eJustificativa;
            var resposta = new ACBrIniFile();
            XDocument proc;
            SefazStandIn.RegistrarEvento(evento, TpAmb, resposta["Cancelamento"], out proc);
            if (proc != null) SalvarEvento(proc);
            return resposta.ToString();
        }

        /// <summary>Sends the loaded events: [0] the batch, then one section per event.</summary>
        public string EnviarEvento(int aLote)
        {
            if (eventos.Count == 0) throw new InvalidOperationException("Nenhum evento carregado.");
            var resposta = new ACBrIniFile();
            resposta["Lote"]["CStat"] = "128";
            resposta["Lote"]["XMotivo"] = "Lote de evento processado";
            int i = 0;
            foreach (var evento in eventos)
            {
                XDocument proc;
                SefazStandIn.RegistrarEvento(evento, TpAmb, resposta["Evento" + (++i).ToString("000")], out proc);
                if (proc != null) SalvarEvento(proc);
            }
            return resposta.ToString();
        }

        /// <summary>Voids a number range; when done, writes the file under PathInu.</summary>
        public string Inutilizar(string ACNPJ, string AJustificativa, int Ano, int Modelo, int Serie, int NumeroInicial, int NumeroFinal)
        {
            XDocument proc;
            var resposta = SefazStandIn.Inutilizar(ACNPJ, AJustificativa, Ano, Modelo.ToString(), Serie.ToString(), NumeroInicial, NumeroFinal,
                NFeXml.CodigoUF(Config(ACBrSessao.DFe, "UF")), TpAmb, out proc);
            if (proc != null)
            {
                string id = (string)proc.Descendants(NFeXml.Ns + "infInut").First().Attribute("Id");
                Salvar(proc, Path.Combine(PastaDocumento("PathInu", NFeXml.Digitos(ACNPJ), Modelo.ToString()), id.Substring(2) + "-procInutNFe.xml"));
            }
            return resposta.ToString();
        }

        public DFeResposta DistribuicaoDFePorUltNSU(int acUFAutor, string eCNPJCPF, string eultNSU) =>
            new DFeResposta(SefazStandIn.Distribuir(eCNPJCPF, eultNSU, false).ToString());

        public DFeResposta DistribuicaoDFePorNSU(int acUFAutor, string eCNPJCPF, string eNSU) =>
            new DFeResposta(SefazStandIn.Distribuir(eCNPJCPF, eNSU, true).ToString());

        public DFeResposta DistribuicaoDFePorChave(int acUFAutor, string eCNPJCPF, string echNFe) =>
            new DFeResposta(SefazStandIn.DistribuirChave(eCNPJCPF, echNFe).ToString());

        /// <summary>Prints the DANFE of each loaded note (recorded in the print log).</summary>
        public void Imprimir(string cImpressora = "", int nNumCopias = 1, string cProtocolo = "", bool? bMostrarPreview = null)
        {
            if (documentos.Count == 0) throw new InvalidOperationException("Nenhuma NF-e carregada para imprimir.");
            foreach (var documento in documentos)
                for (int i = 0; i < Math.Max(1, nNumCopias); i++)
                    SaidaStandIn.Imprimir("DANFE", NFeXml.Chave(documento), cImpressora);
        }

        /// <summary>Writes the DANFE of each loaded note to &lt;PathPDF&gt;\&lt;key&gt;.pdf.</summary>
        public void ImprimirPDF()
        {
            if (documentos.Count == 0) throw new InvalidOperationException("Nenhuma NF-e carregada para gerar o PDF.");
            foreach (var documento in documentos) DanfePdf.Gravar(documento, ArquivoPdf(documento));
        }

        /// <summary>Prints an event (or, with one argument, the voiding given there), identified by its Id.</summary>
        public void ImprimirEvento(string eArquivoXmlNFe, string eArquivoXmlEvento = "")
        {
            var evento = XDocument.Parse(Conteudo(string.IsNullOrEmpty(eArquivoXmlEvento) ? eArquivoXmlNFe : eArquivoXmlEvento));
            SaidaStandIn.Imprimir("EVENTO", evento.Descendants().Attributes("Id").FirstOrDefault()?.Value ?? "", "");
        }

        /// <summary>
        /// Mails the note (XML file path or XML text) with its XML and, when asked, its DANFE PDF attached,
        /// from the [Email] account; throws when it can't be sent.
        /// </summary>
        public void EnviarEmail(string ePara, string eArquivoXmlNFe, bool aEnviaPDF, string eAssunto, string eMensagem,
            string[] eCC = null, string[] eAnexos = null)
        {
            string xml = eArquivoXmlNFe ?? "";
            string arquivo = xml.TrimStart().StartsWith("<") ? null : Caminho(xml);
            var nota = XDocument.Parse(arquivo != null ? File.ReadAllText(arquivo) : xml);
            string chave = NFeXml.Chave(nota);
            if (arquivo == null)
            {
                arquivo = Path.Combine(Path.GetTempPath(), chave + "-nfe.xml");
                Salvar(nota, arquivo);
            }
            var anexos = new List<string> { arquivo };
            if (aEnviaPDF)
            {
                string pdf = ArquivoPdf(nota);
                DanfePdf.Gravar(nota, pdf);
                anexos.Add(pdf);
            }
            anexos.AddRange((eAnexos ?? new string[0]).Select(Caminho));
            var para = (ePara ?? "").Split(';').Concat(eCC ?? new string[0]).Select(p => p.Trim()).Where(p => p != "").ToArray();
            SaidaStandIn.EnviarEmail(Config(ACBrSessao.Email, "Conta"), Config(ACBrSessao.Email, "Nome"), para, eAssunto, eMensagem, "", anexos.ToArray());
        }

        private XDocument Documento(int indice)
        {
            if (indice < 0 || indice >= documentos.Count) throw new InvalidOperationException("Nenhuma NF-e carregada no indice " + indice + ".");
            return documentos[indice];
        }

        /// <summary>A path as the ERP writes it (backslashes), with this system's separators.</summary>
        private static string Caminho(string caminho) => caminho.Replace('\\', Path.DirectorySeparatorChar);

        /// <summary>XML text as given, or the contents of the file it names.</summary>
        private static string Conteudo(string xmlOuArquivo) =>
            xmlOuArquivo != null && !xmlOuArquivo.TrimStart().StartsWith("<") && File.Exists(Caminho(xmlOuArquivo))
                ? File.ReadAllText(Caminho(xmlOuArquivo))
                : xmlOuArquivo;

        private static bool Ligado(string valor) => valor == "1" || valor.Equals("true", StringComparison.OrdinalIgnoreCase);

        /// <summary>The configured folder, then \&lt;CNPJ&gt; and \&lt;NFe|NFCe&gt; when SepararPorCNPJ/SepararPorModelo are on.</summary>
        private string PastaDocumento(string chavePasta, string cnpj, string mod)
        {
            string pasta = Config(ACBrSessao.NFe, chavePasta);
            pasta = pasta == "" ? PastaExecutavel : Caminho(pasta);
            if (Ligado(Config(ACBrSessao.NFe, "SepararPorCNPJ"))) pasta = Path.Combine(pasta, cnpj);
            if (Ligado(Config(ACBrSessao.NFe, "SepararPorModelo"))) pasta = Path.Combine(pasta, mod == "65" ? "NFCe" : "NFe");
            return pasta;
        }

        /// <summary>The event file: &lt;PathEvento&gt;\&lt;author CNPJ&gt;\&lt;NFe|NFCe&gt;\&lt;tpEvento&gt;&lt;key&gt;&lt;seq&gt;-procEventoNFe.xml.</summary>
        private void SalvarEvento(XDocument proc)
        {
            var inf = proc.Descendants(NFeXml.Ns + "infEvento").First();
            string chave = NFeXml.Texto(inf, "chNFe");
            string pasta = PastaDocumento("PathEvento", NFeXml.Texto(inf, "CNPJ"), chave.Substring(20, 2));
            Salvar(proc, Path.Combine(pasta, ((string)inf.Attribute("Id")).Substring(2) + "-procEventoNFe.xml"));
        }

        private static void Salvar(XDocument documento, string arquivo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllText(arquivo, NFeXml.Serializar(documento), new UTF8Encoding(false));
        }

        /// <summary>&lt;PathPDF&gt;\&lt;key&gt;.pdf: PathPDF of DANFENFCe/DANFENFe by model, else of DANFE, else &lt;exe&gt;\pdf.</summary>
        private string ArquivoPdf(XDocument nota)
        {
            string pasta = new[]
            {
                Config(NFeXml.Texto(nota, "mod") == "65" ? ACBrSessao.DANFENFCe : ACBrSessao.DANFENFe, "PathPDF"),
                Config(ACBrSessao.DANFE, "PathPDF"),
                Path.Combine(PastaExecutavel, "pdf")
            }.First(p => p != "");
            return Path.Combine(Caminho(pasta), NFeXml.Chave(nota) + ".pdf");
        }
    }
}
