/*
 * Locates, reads and writes stored fiscal-document XML files under the application's startup
 * folder, polls a document's status by key to recover its XML, prints DANFE and event documents
 * through ACBr, and assembles the ACBr INI text for an NFe or NFCe sale. File paths are built from
 * the model code, the company CNPJ in UteisEmpresa and the access key. Issued documents go under
 * XML_VENDAS and cancellation events under XML_EVENTOS. ToNFCeIni creates a new _vendaIni and then
 * calls the Dados* helpers in a fixed order, each writing its own sections into that shared INI
 * object, so those helpers depend on _vendaIni and on rmNotaFiscal being set first. Printing uses
 * either a fresh ACBrNFe held in the NFe field or the shared instance in CarregaLibsImpressao, and
 * progress and failures are written to the log named by ArquivoMensagem.
 */
using ACBrLib.CTe;
using ACBrLib.MDFe;
using ACBrLib.NFe;
using ACBrLib.Boleto;
using ACBrLib.Sat;
using DAO;
using POJOS;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using ACBrLib.Core;
using System.Data.SqlClient;
using System.Net.Mail;
using ACBrLib.Mail;
using System.Net.Mime;
using BLL;
using System.Xml;
using UTEIS;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        /// <summary>
        /// Reads the stored XML for a document and returns its text. Model "55" uses the NFe
        /// folder, "59" the SAT folder and any other model the NFCe folder, while notaCancelada
        /// selects the cancellation event file under XML_EVENTOS instead of the sale file under
        /// XML_VENDAS.
        /// </summary>
        public string recuperar_xml(string modelo, string chave, bool notaCancelada)
        {
            string caminho_xml = "";

            if (modelo.Equals("55"))
            {
                if (notaCancelada == true)
                {
                    // The event file name is the fixed prefix 110111, then the key, then 01: for
                    // key K the file is 110111K01-procEventoNFe.xml.
                    caminho_xml = Application.StartupPath + "\\XML_EVENTOS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\110111" 
                        + chave + "01" + "-procEventoNFe.xml";
                }
                else
                {
                    caminho_xml = Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\" + chave + "-nfe.xml";
                }
            }
            else if (modelo.Equals("59"))
            {
                if (notaCancelada == true)
                {
                    // SAT cancellations sit directly in the CNPJ folder and use the key followed
                    // by caneve.xml, with no separator and no event prefix.
                    caminho_xml = Application.StartupPath + "\\XML_EVENTOS\\SAT\\" + UteisEmpresa.Cnpj + "\\" 
                        + chave + "caneve.xml";
                }
                else
                {
                    caminho_xml = Application.StartupPath + "\\XML_VENDAS\\SAT\\" + UteisEmpresa.Cnpj + "\\" + chave + "-nfe.xml";
                }
            }
            else 
            {
                //NFCE
                if (notaCancelada == true)
                {
                    caminho_xml = Application.StartupPath + "\\XML_EVENTOS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFCe\\110111" + chave + "01" + "-procEventoNFe.xml";
                }
                else
                {
                    caminho_xml = Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFCe\\" + chave + "-nfe.xml";
                }
            }

            // No existence check is made here; what comes back for a missing file depends on
            // LerArquivoTXT, and RecuperarXml treats an empty string as no XML.
            string xml = UTEIS.UteisForms.LerArquivoTXT(caminho_xml);

            return xml;
        }

        /// <summary>
        /// Builds the same paths as recuperar_xml except that model 59 is not handled here and
        /// falls into the NFCe branch.
        /// </summary>
        public string RetornaCaminho_xml(string modelo, string chave, bool notaCancelada)
        {
            string caminho_xml = "";

            if (modelo.Equals("55"))
            {
                if (notaCancelada == true)
                {
                    caminho_xml = Application.StartupPath + "\\XML_EVENTOS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\110111"
                        + chave + "01" + "-procEventoNFe.xml";
                }
                else
                {
                    caminho_xml = Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\" + chave + "-nfe.xml";
                }
            }
            else
            {
                if (notaCancelada == true)
                {
                    caminho_xml = Application.StartupPath + "\\XML_EVENTOS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFCe\\110111" + chave + "01" + "-procEventoNFe.xml";
                }
                else
                {
                    caminho_xml = Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFCe\\" + chave + "-nfe.xml";
                }
            }

            // Only the path is built; the file is neither read nor checked for existence.
            return caminho_xml;
        }

        /// <summary>
        /// Rebuilds the RetornaCaminho_xml path and writes Xml there only when no file exists yet,
        /// so an existing file is never overwritten; the path is returned whether or not anything
        /// was written.
        /// </summary>
        public string CriaArquivoXMLRecuperado(string modelo, string chave, bool notaCancelada, string Xml)
        {
           
            string caminho_xml = "";

            if (modelo.Equals("55"))
            {
                if (notaCancelada == true)
                {
                    caminho_xml = Application.StartupPath + "\\XML_EVENTOS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\110111"
                        + chave + "01" + "-procEventoNFe.xml";
                }
                else
                {
                    caminho_xml = Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\" + chave + "-nfe.xml";
                }
            }
            else
            {
                if (notaCancelada == true)
                {
                    caminho_xml = Application.StartupPath + "\\XML_EVENTOS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFCe\\110111" + chave + "01" + "-procEventoNFe.xml";
                }
                else
                {
                    caminho_xml = Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFCe\\" + chave + "-nfe.xml";
                }
            }

           

            if (!System.IO.File.Exists(caminho_xml))
            {
                UteisForms.GravaArquivoTxt(caminho_xml, Xml);
            }

            return caminho_xml;
        }


        /// <summary>
        /// Finds a sale XML by model, series and number instead of by key, searching the NFe or
        /// NFCe sale folder and all its subfolders; returns null when no file matches the pattern.
        /// </summary>
        public RetornoRecuperarXml recuperar_xml_numero_serie(string modelo, string numero, string serie)
        {
            string caminho_xml = "";
            RetornoRecuperarXml retorno = null;
            try
            {
                if (modelo.Equals("55"))
                {
                    caminho_xml = Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\";
                }          
                else
                {
                    caminho_xml = Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFCe\\";
                }

                // Series is padded to 3 digits and number to 9: model "65", series "1" and number
                // "123" give 65001000000123. PadLeft never truncates, so longer values pass
                // through at full length.
                string nNFTemporario = modelo + serie.PadLeft(3, '0') + numero.PadLeft(9, '0');

                // Wildcards on both sides let this block match inside the access key embedded in
                // the file name, for example *65001000000123*nfe.xml.
                string patternBuscaXML = "*" + nNFTemporario + "*" + "nfe.xml";

                // Directory.GetFiles throws if the folder is missing; the catch below only
                // rethrows, so the caller receives that exception.
                foreach (string file in Directory.GetFiles(caminho_xml, patternBuscaXML, SearchOption.AllDirectories))
                {
                    if (System.IO.File.Exists(file))
                    {
                        string xml = UTEIS.UteisForms.LerArquivoTXT(file);
                        // Both branches break, so only the first file returned by GetFiles is
                        // examined; if its text lacks the authorization phrase, the result carries
                        // the key but an empty xml.
                        if (xml.Contains("Autorizado o uso da NF-e"))
                        {
                            caminho_xml = file;

                            // Assumes the name ends in the 44-character key followed by the 8
                            // characters -nfe.xml: for a path of length 100, the key is taken from
                            // index 48 to 91.
                            string chaveNFE = caminho_xml.Substring(caminho_xml.Length - 52, 44);

                            retorno = new RetornoRecuperarXml();
                            retorno.xml = xml;

                            retorno.chaveNfe = chaveNFE;

                            break;
                        }
                        else
                        {
                            caminho_xml = file;

                            string chaveNFE = caminho_xml.Substring(caminho_xml.Length - 52, 44);

                            retorno = new RetornoRecuperarXml();
                            retorno.xml = "";

                            retorno.chaveNfe = chaveNFE;
                            break;
                        }
                    }
                }

                

            }
            catch (Exception)
            {
                throw;
            }

            return retorno;
        }

        #region XML, IMPRESSAO E INI NFE


        /// <summary>
        /// Polls the document status by key. Once the status comes back as 100, it marks the
        /// invoice, stores the XML read from disk and returns true; any other outcome returns
        /// false.
        /// </summary>
        private bool RecuperarXml(int IdNotaFiscal, string chave)
        {
            bool Salvou = false;

            System.String refNFe = chave;
            System.String cSAT = "";
            System.String Motivo = "";

            // An empty key cannot be queried, so the attempt is logged and abandoned.
            if (refNFe.ToString() == "")
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "RecuperarXml IdNfSaida: " + IdNotaFiscal.ToString() + " sem Chave: " + refNFe.ToString());
                return false;
            }

            try
            {
                bool RepetirLoop = true;
                int nVoltas = 0;
                // Each pass waits two seconds before querying, and the loop repeats only while no
                // status has been obtained.
                while (RepetirLoop)
                {
                    nVoltas = nVoltas + 1;

                    Thread.Sleep(2000);

                    var tmp = new TransmissaoACBr();

                    if (refNFe.ToString() != "")
                    {
                        // A null answer leaves cSAT with its value from the previous pass; that
                        // value is empty on the first pass, which leads to another try.
                        var retornoNfe = tmp.ConsultaChave(refNFe.ToString());

                        if (retornoNfe != null)
                        {
                            cSAT = retornoNfe.cStat;
                            Motivo = retornoNfe.Motivo;
                        }

                        UteisForms.ArquivoLog(ArquivoMensagem, "RecuperarXml - Voltas = " + nVoltas.ToString() + " IdNfSaida: " + IdNotaFiscal.ToString() + " Chave: " + refNFe.ToString()
                            + " ConsultaChave =  cSAT = " + cSAT + " -" + Motivo);
                    }

                    if (cSAT == "100")
                    {
                        // Key and status are written before the XML is read, so they stay set even
                        // when the file turns out to be empty.
                        atualizaChaveNfe(IdNotaFiscal, refNFe.ToString());

                        AtualizaStatusNf(IdNotaFiscal, 100);

                        tmp = new TransmissaoACBr();
                        // The literal 65 routes recuperar_xml to the NFCe sale folder.
                        XMLAutorizado = tmp.recuperar_xml("65", refNFe.ToString(), false);

                        if (XMLAutorizado != "")
                        {

                            atualizaXml(IdNotaFiscal, XMLAutorizado);

                            UteisForms.ArquivoLog(ArquivoMensagem, "RecuperarXml IdNfSaida: " + IdNotaFiscal.ToString() + " Chave: " + refNFe.ToString() + "xml recuperado com sucesso!");

                            Salvou = true;
                        }
                        else
                        {
                            UteisForms.ArquivoLog(ArquivoMensagem, "RecuperarXml IdNfSaida: " + IdNotaFiscal.ToString() + " Chave: " + refNFe.ToString() + " cSAT = " + cSAT + " -" + Motivo);

                        }

                        RepetirLoop = false;
                    }
                    else
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "RecuperarXml IdNfSaida: " + IdNotaFiscal.ToString() + " Chave: " + refNFe.ToString()
                            + " cSAT = " + cSAT + " -" + Motivo);

                        // An empty status means the query gave no answer, so another pass is
                        // tried; any other code that is not 100 ends the loop.
                        if (cSAT == "")
                        {
                            RepetirLoop = true;
                        }
                        else
                        {
                            RepetirLoop = false;
                        }

                    }

                    // nVoltas is incremented at the top, so after the fourth pass it is 4 and the
                    // loop ends even if cSAT is still empty: at most four queries and eight
                    // seconds of waiting.
                    if (nVoltas > 3)
                    {
                        RepetirLoop = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the method then returns false unless the XML had
                // already been saved.
                UteisForms.ArquivoLog(ArquivoMensagem, "Chave: " + refNFe.ToString() + " " + ex.Message);
            }

            return Salvou ;
        }

        /// <summary>
        /// Prints a DANFE from XML text. When InstaciaPublica is false, a new ACBrNFe is created in
        /// the NFe field and disposed afterwards; otherwise the shared
        /// CarregaLibsImpressao.ACBrNFe_imp is reused and left alive.
        /// </summary>
        public void ImprimeDanfeNFe(String XML, int tipo, Boolean InstaciaPublica)
        {
            try
            {
                // Empty XML shows a message and returns, but the finally block still runs.
                if (XML == "")
                {
                    MsgUI.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (InstaciaPublica == false)
                {
                    NFe = new ACBrNFe("", "");
                    // The list is cleared before CarregarXML so that only this XML is loaded when
                    // printing.
                    NFe.LimparLista();
                    NFe.CarregarXML(XML);

                    // tipo 1 is the only value that passes the extra true argument to Imprimir;
                    // every other value uses the three-argument call.
                    if (tipo == 1)
                    {
                        NFe.Imprimir("", 1, "", true);
                    }
                    else
                    {
                        NFe.Imprimir("", 1, "");
                    }
                }
                else
                {
                    // The shared component keeps documents from earlier calls, so its list is
                    // cleared before loading.
                    CarregaLibsImpressao.ACBrNFe_imp.LimparLista();
                    CarregaLibsImpressao.ACBrNFe_imp.CarregarXML(XML);

                    if (tipo == 1)
                    {
                        CarregaLibsImpressao.ACBrNFe_imp.Imprimir("", 1, "", true);
                    }
                    else
                    {
                        CarregaLibsImpressao.ACBrNFe_imp.Imprimir("", 1, "");
                    }
                }
            }
            catch (Exception ex)
            {
                MsgUI.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Only the locally created component is disposed, and any exception from
                // disposing, such as NFe being null, is swallowed.
                if (InstaciaPublica == false)
                {
                    try
                    {
                        NFe.Dispose();
                        NFe = null;
                    }
                    catch (Exception) { };
                }
            }
        }

        /// <summary>
        /// Prints an event document through the shared component; only XMLEvento is checked for
        /// emptiness, and XMLNFe is passed on as given.
        /// </summary>
        public void ImprimeEvento(String XMLNFe, string XMLEvento)
        {
            try
            {
                if (XMLEvento == "")
                {
                    MsgUI.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                CarregaLibsImpressao.ACBrNFe_imp.LimparLista();
                CarregaLibsImpressao.ACBrNFe_imp.ImprimirEvento(XMLNFe, XMLEvento);

            }
            catch (Exception ex)
            {
                MsgUI.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


       

        /// <summary>
        /// Builds the ACBr INI text for invoice IdNotaFiscal. CPFCNPJ, NomeCliente and
        /// info_complementar are used only when the model is not 55, and Tipo goes to DadosDoNFe
        /// and to the NFCE check. Returns an empty string when the invoice is not found.
        /// </summary>
        public string ToNFCeIni(int IdNotaFiscal, string CPFCNPJ, string NomeCliente, string info_complementar, string Tipo)
        {

            // A new INI object is created on every call, so sections from a previous invoice never
            // carry into this one; every helper below writes into this field.
            _vendaIni = new ACBrLib.Core.ACBrIniFile();

            try
            {
                // vTotalValorICMSDeson is a field that outlives the call, so it is reset before
                // the helpers run.
                vTotalValorICMSDeson = 0;

                DadosNotaFiscal(IdNotaFiscal);

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosNotaFiscal - IdNotaFiscal : " + IdNotaFiscal.ToString());

                int pessoaId = 0;
                // rmNotaFiscal is expected to be set by DadosNotaFiscal; if it is still null, the
                // invoice was not found and an empty string is returned.
                if (rmNotaFiscal != null)
                {
                    pessoaId = rmNotaFiscal.pessoa_id;
                }
                else
                {
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosNotaFiscal  (NOTA NAO LOCALIZADA) - IdNotaFiscal : " + IdNotaFiscal.ToString());
                    return "";
                }


                DadosDestinatario(pessoaId);

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosDestinatario - IdNotaFiscal : " + IdNotaFiscal.ToString());

                DadosDocumentosReferenciados(IdNotaFiscal);


                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosDocumentosReferenciados - IdNotaFiscal : " + IdNotaFiscal.ToString());

                // RetornaCRT is called again below, and both calls write the same Emitente CRT
                // key.
                DadosDoEmitente(RetornaCRT());

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosDoEmitente - IdNotaFiscal : " + IdNotaFiscal.ToString());

                DadosDoNFe(Tipo);

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosDoNFe - IdNotaFiscal : " + IdNotaFiscal.ToString());

                //////////////////EMITENTE//////////////
                _vendaIni["Emitente"]["CRT"] = RetornaCRT();
                // These keys are written after DadosDoEmitente. CEP replaces its raw value with
                // digits only (12.345-678 becomes 12345678), IE and UF are rewritten with the same
                // values, and Razao, Fantasia, Fone and the rest are extra keys beside the
                // xNome-style ones.
                _vendaIni["Emitente"]["CNPJ"] = UteisEmpresa.Cnpj;
                _vendaIni["Emitente"]["IE"] = UteisEmpresa.Ie;
                _vendaIni["Emitente"]["Razao"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.RazaoSocial);
                _vendaIni["Emitente"]["Fantasia"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.NomeEmpresa);
                _vendaIni["Emitente"]["Fone"] = UteisNfe.removerMascara(UteisEmpresa.Telefone);
                _vendaIni["Emitente"]["CEP"] = UteisEmpresa.Cep.Replace(".", "").Replace("-", "");
                _vendaIni["Emitente"]["Logradouro"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Logradouro);
                _vendaIni["Emitente"]["Numero"] = UteisEmpresa.Numero;
                _vendaIni["Emitente"]["Complemento"] = "";
                _vendaIni["Emitente"]["Bairro"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Bairro);
                _vendaIni["Emitente"]["CidadeCod"] = UteisEmpresa.CodIbge;
                _vendaIni["Emitente"]["Cidade"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Cidade);
                _vendaIni["Emitente"]["UF"] = UteisEmpresa.Estado;

            // Model 55 fills the recipient from the registered person; DadosDestinatario runs a
            // second time with the same pessoa_id before DadosDoDestinatario and AutXml.
            if (rmNotaFiscal.modelo.ToString() == "55")
            {
                DadosDestinatario(rmNotaFiscal.pessoa_id);
                DadosDoDestinatario();
                AutXml();
            }
            else
            {
                // Other models use only the values passed in, with indIEDest fixed to 9.
                _vendaIni["Destinatario"]["indIEDest"] = "9";

                // Length 14 or 11 goes to CNPJCPF and any other length above 4 goes to
                // idEstrangeiro; a value of 4 characters or fewer, or an empty one, leaves the
                // recipient without an identifier.
                if (CPFCNPJ.Length == 14)
                {
                    _vendaIni["Destinatario"]["CNPJCPF"] = CPFCNPJ;
                }
                else if (CPFCNPJ.Length == 11)
                {
                    _vendaIni["Destinatario"]["CNPJCPF"] = CPFCNPJ;
                }
                else if (!string.IsNullOrEmpty(CPFCNPJ) && CPFCNPJ.Length > 4)
                {
                    _vendaIni["Destinatario"]["idEstrangeiro"] = CPFCNPJ;
                }

                if (!string.IsNullOrEmpty(NomeCliente))
                {
                    _vendaIni["Destinatario"]["xNome"] = NomeCliente;
                }
            }

            /////////////////////////PRODUTOS//////////////
               TotqBCMonoRet = 0;
                // TotqBCMonoRet, reset on the previous line, is also a field that outlives the
                // call; items, totals and payment are then written in that order, after the header
                // sections.
                DadosDoItem(IdNotaFiscal);

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosDoItem - IdNotaFiscal : " + IdNotaFiscal.ToString());

                DadosDoTotalizador();

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosDoTotalizador - IdNotaFiscal : " + IdNotaFiscal.ToString());

                DadosDoPagamento(IdNotaFiscal);

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosDoPagamento - IdNotaFiscal : " + IdNotaFiscal.ToString());

                // Model 55 adds transport, billing, technical contact and additional data; other
                // models add only the technical contact, the complement text and modFrete 9.
                if (rmNotaFiscal.modelo.ToString() == "55")
                {
                    DadosTransporte(IdNotaFiscal);

                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosTransporte - IdNotaFiscal : " + IdNotaFiscal.ToString());

                    DadosFatura(IdNotaFiscal);

                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosFatura - IdNotaFiscal : " + IdNotaFiscal.ToString());

                    DadosRespTecnico();

                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosRespTecnico - IdNotaFiscal : " + IdNotaFiscal.ToString());

                    DadosAdicionais(rmNotaFiscal.nf_saida_id, rmNotaFiscal.valor_nf, PartilhaICMS, ConfiguracaoSistema.AliquotaICMSSimplesNacional);

                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosAdicionais - IdNotaFiscal : " + IdNotaFiscal.ToString());
                }
                else
                {
                    DadosRespTecnico();

                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : apos DadosRespTecnico - IdNotaFiscal : " + IdNotaFiscal.ToString());

                    // A fixed text block is appended to the complement, separated by semicolons,
                    // but only for Tipo NFCE in state PB.
                    if (Tipo == "NFCE" && UteisEmpresa.Estado == "PB")
                    {
                        info_complementar += ";PROCON PARAIBA;AV. ALMIRANTE BARROSO, 693;CENTRO - JOAO PESSOA - PB;CEP 58013-120 TEL. 151 / 3218-6959";
                    }

                    _vendaIni["DadosAdicionais"]["Complemento"] = info_complementar;
                    _vendaIni["Transportador"]["modFrete"] = "9";
                }

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : IdNotaFiscal - info_complementar - : " + IdNotaFiscal.ToString() + " - " + info_complementar);
            }
            catch (Exception ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ToNFCeIni  : IdNotaFiscal : " + IdNotaFiscal.ToString() + " Ex. " + ex.Message);
                // The exception is rethrown after logging, so callers see the failure and get no
                // INI text.
                throw ex;
            }

            // ToString renders the whole INI object, with every section written above, as text.
            return _vendaIni.ToString();
        }

        /// <summary>
        /// Loads the invoice's receivable installments into rmFatura; on failure the error is shown
        /// and logged, and rmFatura is left null.
        /// </summary>
        private static void caregaFatura(int IdNotaFiscal)
        {
            try
            {
                DB.ConexaoSql conexaoSql = new DB.ConexaoSql();
                using (SqlConnection conn = conexaoSql.Open())
                {
                    // rmFatura is a static field, since this static method assigns it, so the
                    // loaded result is shared by every instance; the argument S is passed to
                    // LocalizarFatura as is.
                    rmFatura = new ContaPagarReceberDAO(conn).LocalizarFatura(IdNotaFiscal, "S");
                }
                // The SqlConnection has already been disposed by the using block when Close is
                // called on the wrapper.
                conexaoSql.Close();
            }
            catch (Exception Ex)
            {
                MsgUI.Show(" Erro :: " + Ex.Message);

                UteisForms.ArquivoLog(ArquivoMensagem, "caregaFatura : " + Ex.Message);
                rmFatura = null;
            }

        }

        /// <summary>
        /// Writes one NFRef section per referenced-document row of the invoice, numbering the
        /// sections by row position with three digits.
        /// </summary>
        private void DadosDocumentosReferenciados(int IdNotaFiscal)
        {

            using (SqlConnection conn = new DB.ConexaoSql().Open())
            {
                DAO.NfSaidaDocumentosReferenciadosDAO nfSaidaDocumentosDAO = new DAO.NfSaidaDocumentosReferenciadosDAO(conn);

                int NumCampo = 0;

                foreach (DAO.NfSaidaDocumentosReferenciados nfSDocument in nfSaidaDocumentosDAO.TodosRegistros(" WHERE nf_saida_id = " + IdNotaFiscal.ToString()))
                {
                    // The counter advances for every row, including null rows and skipped model 65
                    // rows, so section numbers can have gaps; the third row always goes to
                    // NFRef003.
                    NumCampo = NumCampo + 1;
                    if (nfSDocument != null)
                    {
                        string Num = NumCampo.ToString().PadLeft(3, '0');

                        if (nfSDocument.mod == "55" || nfSDocument.mod == "65" || nfSDocument.mod == "59")
                        {
                            if (nfSDocument.mod == "65")
                            {
                                // A model 65 reference is written only when the company's state is
                                // not MT, PE or RJ; in those states the row produces no section.
                                if (UteisEmpresa.Estado != "MT" && UteisEmpresa.Estado != "PE" && UteisEmpresa.Estado != "RJ")
                                {
                                    _vendaIni["NFRef" + Num]["refNFe"] = nfSDocument.refNFe;
                                    _vendaIni["NFRef" + Num]["Tipo"] = "NFE";
                                }
                            }
                            else
                            {
                                _vendaIni["NFRef" + Num]["refNFe"] = nfSDocument.refNFe;
                                _vendaIni["NFRef" + Num]["Tipo"] = "NFE";
                            }
                        }
                        else
                        {
                            // Rows of any other model are written field by field instead of by
                            // key; model 04 is marked NFP and the rest NFE.
                            if (nfSDocument.mod == "04")//PRODUTOR RURAL
                            {
                                _vendaIni["NFRef" + Num]["Tipo"] = "NFP";
                            }
                            else
                            {
                                _vendaIni["NFRef" + Num]["Tipo"] = "NFE";
                            }

                            // UteisNfe.ObterCodigoUF converts the stored UF into the code written
                            // to cUF.
                            _vendaIni["NFRef" + Num]["cUF"] = UteisNfe.ObterCodigoUF(nfSDocument.UF);
                            _vendaIni["NFRef" + Num]["AAMM"] = nfSDocument.AAMM;
                            _vendaIni["NFRef" + Num]["CNPJCPF"] = nfSDocument.CNPJ;
                            _vendaIni["NFRef" + Num]["Serie"] = nfSDocument.serie;
                            _vendaIni["NFRef" + Num]["nNF"] = nfSDocument.nNF.ToString();
                            _vendaIni["NFRef" + Num]["mod"] = nfSDocument.mod;
                            _vendaIni["NFRef" + Num]["IE"] = nfSDocument.ie;
                        }
                    }
                }
            }
        }

        

        /// <summary>
        /// Writes the Emitente section from the company settings in UteisEmpresa; ToNFCeIni later
        /// adds more Emitente keys and rewrites CEP, CRT, IE and UF.
        /// </summary>
        private void DadosDoEmitente(string CRT)
        {
            ////EMITENTE
            _vendaIni["Emitente"]["CRT"] = CRT;
            // Text fields go through removeCaracteresEspeciais, while CNPJ, IE, number, CEP and
            // phone are written as stored.
            _vendaIni["Emitente"]["xNome"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.RazaoSocial);
            _vendaIni["Emitente"]["xFant"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.NomeEmpresa);
            _vendaIni["Emitente"]["CNPJCPF"] = UteisEmpresa.Cnpj;
            _vendaIni["Emitente"]["IE"] = UteisEmpresa.Ie;
            _vendaIni["Emitente"]["IEST"] = "";
            _vendaIni["Emitente"]["IM"] = UteisEmpresa.Im;
            _vendaIni["Emitente"]["xLgr"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Logradouro);
            _vendaIni["Emitente"]["nro"] = UteisEmpresa.Numero;
            _vendaIni["Emitente"]["xCpl"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.complemento);
            _vendaIni["Emitente"]["xBairro"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Bairro);
            _vendaIni["Emitente"]["cMun"] = UteisEmpresa.CodIbge;
            _vendaIni["Emitente"]["xMun"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Cidade);
            _vendaIni["Emitente"]["CEP"] = UteisEmpresa.Cep;
            _vendaIni["Emitente"]["UF"] = UteisEmpresa.Estado;
            _vendaIni["Emitente"]["fone"] = UteisEmpresa.Telefone;
            // Country code and name are fixed values; IEST and cMunFG are written empty.
            _vendaIni["Emitente"]["cPais"] = "1058";
            _vendaIni["Emitente"]["xPais"] = "BRASIL";
            _vendaIni["Emitente"]["cMunFG"] = "";



        }
        #endregion
    }
}
