/*
 * Runs electronic invoice operations through the ACBrLib NFe library: it transmits a sale note
 * (model 55 or 65) or re-queries one already sent, checks a receipt, sends correction and
 * cancellation events, and queries by access key or service status. Some public operations first
 * write the ModeloDF setting through SetarModeloDFnaLibIni. Each public operation then creates a
 * fresh ACBrNFe in the shared NFe field and disposes and nulls it in a finally block.
 * TransmitirACBr chooses between a query and VendaNFCe_ACBr, retries on selected errors, raises
 * OnRetornoReceived and records the XML-send status. Results are read from INI text that the
 * library returns.
 */
using ACBr.Net.Core.Extensions;
using BLL;
using POJOS;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using UTEIS;
using static UTEIS.UteisForms;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        /// <summary>
        /// Raised through the Raise extension from ACBr.Net.Core.Extensions; OnRetornoReceived is
        /// the only one of these events that TransmitirACBr raises, and it does so whenever it ends
        /// up with a non-null result.
        /// </summary>
        public EventHandler<EventArgs> OnAtualizarBobina;
        public EventHandler<EventArgs> OnAtualizarMensagem;
        public EventHandler<EventArgs> OnStatusChange;
        public EventHandler<RetornoEventArgs> OnRetornoReceived;

        /// <summary>
        /// Working library instance shared by the methods below; each public operation creates it
        /// and disposes and nulls it on exit, and SetarModeloDFnaLibIni also replaces and nulls it.
        /// </summary>
        private ACBrLib.NFe.ACBrNFe NFe;
        /// <summary>
        /// Attempt counters are instance fields and are never reset in TransmitirACBr, so they keep
        /// counting across repeated calls on the same object.
        /// </summary>
        int nTentativaEnvio = 0;
        int nTentativaConsulta = 0;
        /// <summary>
        /// Chooses the status value written by atualizaStatusXMLEnvio on failure: true writes "1",
        /// false writes "0".
        /// </summary>
        bool XmlValidadoEnviadoSefaz = false;


        private bool ind_compra_gov = false;

        private bool AliquotaZertoTributada = false;
        private decimal vTotIBSMonoItem = 0;
        private decimal vTotCBSMonoItem = 0;
        private decimal vIBSMono = 0;
        private decimal vCBSMono = 0;
        private decimal vTotalValorICMSDeson = 0;
        private bool MostrarFCP1 = false;
        private bool MostrarFCP2 = false;
        private decimal vTotNf = 0;

        /// <summary>
        ///     Tipo= NFE ou NFCE
        ///     StatusXmlEnvio - status do campo BD NotasFiscais.XmlEvio se StatusXmlEnvio == "1"  significa que o backup do xml enviado foi gravado
        /// </summary>
        /// <param name="IdNfSaida"></param>
        /// <param name="CPFCNPJ"></param>
        /// <param name="NomeCliente"></param>
        /// <param name="info_complementar"></param>
        /// <param name="Tipo"></param>
        /// <param name="Origem"></param>
        /// <param name="xmlEnvio"></param>
        /// <param name="StatusXmlEnvio"></param>
        /// <returns></returns>
        public bool TransmitirACBr(string TpAmb,int IdNfSaida, int IdCliente, string NomeCliente, string info_complementar, string CPFCNPJ, string Tipo, string Origem,
            string xmlEnvio, string StatusXmlEnvio, string _chaveNFe)
        {
            // Stays empty for types other than the NFE and NFCE variants (for example "CREC"), in
            // which case the ModeloDF setting is left as it was.
            string Modelo = "";

            // The daily log name uses the first ten characters of the server date text with
            // slashes removed, so a dd/MM/yyyy date becomes ddMMyyyy; this relies on the date text
            // starting with a ten-character date.
            ArquivoMensagem = Application.StartupPath + "\\log_dia\\LogFechaVenda-" + UteisForms.DataServidor().ToString().Substring(0, 10).Replace("/", "") + ".txt";

            try
            {
                // Clears per-transmission state that other methods fill in, so values from an
                // earlier call on this object cannot leak into this one.
                TotalIpiDevol = 0;
                PartilhaICMS = "N";
                XMLAutorizado = "";
                chaveGerada = "";
                cSTAT_Retorno = "";
                XmlEnvio = "";

                if (Tipo == "NFE")
                {
                    // The model must be written to the library configuration before NFe is created
                    // below, because SetarModeloDFnaLibIni replaces and nulls the NFe field.
                    SetarModeloDFnaLibIni("55");
                    Modelo = "55";
                }
                else if (Tipo == "NFCE" || Tipo == "NFCE-CONT" || Tipo == "C")
                {
                    SetarModeloDFnaLibIni("65");
                    Modelo = "65";
                }

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] -  VALOR ENTRADA = Tipo = " + Tipo
                                                       + "  idNota: " + IdNfSaida.ToString() +
                                                       " chave =" + _chaveNFe +
                                                       " StatusXmlEnvio= " + StatusXmlEnvio +
                                                       " Modelo = " + Modelo);

                // Any instance made by SetarModeloDFnaLibIni is already disposed; this one is
                // disposed in the finally block.
                NFe = new ACBrLib.NFe.ACBrNFe("", "");


                RetornoEventArgs retorno;
                if (Tipo == "NFCE" || Tipo == "NFCE-CONT" || Tipo == "NFE" || Tipo == "C")
                {
                    try
                    {
                        // StatusXmlEnvio "1" means a copy of the sent XML was already stored, so
                        // the note is queried rather than sent again; if the query throws, the
                        // code falls back to VendaNFCe_ACBr.
                        if (StatusXmlEnvio == "1")
                        {
                            nTentativaConsulta++;
                            try
                            {
                                retorno = ConsultarNFeXmlAutorizado(IdNfSaida, _chaveNFe, xmlEnvio, Modelo, Tipo);
                            }
                            catch (Exception ex)
                            {
                                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - Exception  nTentativaConsulta++ :" + ex.Message);

                                StatusXmlEnvio = "0";
                                retorno = VendaNFCe_ACBr(IdNfSaida, CPFCNPJ, NomeCliente, info_complementar, Tipo, Origem, nTentativaEnvio);
                            }
                        }
                        else
                        {
                            nTentativaEnvio++;
                            retorno = VendaNFCe_ACBr(IdNfSaida, CPFCNPJ, NomeCliente, info_complementar, Tipo, Origem, nTentativaEnvio);
                        }
                    }
                    catch (Exception Ex)
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - Exception :" + Ex.Message);

                        // Only NFCE gets error-specific recovery. For NFE, when Origem is "PDV" or
                        // "NFCE", the error is reported as success; every other type rethrows to
                        // the outer catch.
                        if (Tipo == "NFCE")
                        {
                            if (Ex.Message.ToUpper().Contains("CERTIFICADO"))
                            {

                                // The dialog offers only an OK button. An OK result retries
                                // through VendaNFCe_ACBr, and any other result produces a failed
                                // result.
                                if (MsgUI.Show("Ocorreu um ERRO na Transmissão da Nota !" +
                                               "\nErro: " + Ex.Message +
                                               "\nEsta nota será transmitida em Contingência !" +
                                               "\nFavor informar a pessoa responsável pela regulazação do Certificado. "
                                    , "Diamante", MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.OK)
                                {
                                    nTentativaEnvio++;
                                    retorno = VendaNFCe_ACBr(IdNfSaida, CPFCNPJ, NomeCliente, info_complementar, Tipo, Origem, nTentativaEnvio);
                                }
                                else
                                {
                                    retorno = new RetornoEventArgs() { Sucesso = false };
                                }
                            }
                            else if (Ex.Message.Contains("12007") ||
                                     (Ex.Message.Contains("12175")) ||
                                     (Ex.Message.ToUpper().Contains("12002")))
                            {
                                // For messages containing any of these three codes, the loop
                                // queries first and sends only as a last try. Starting from
                                // nTentativaConsulta 0, passes 1 to 3 query and pass 4 calls
                                // VendaNFCe_ACBr. The loop stops at the first non-null result, and
                                // ConsultarNFeXmlAutorizado returns null only when it throws. If
                                // the counter is already 4 or more, the body never runs, retorno
                                // stays null and the method returns false.
                                retorno = null;
                                while (nTentativaConsulta < 4)
                                {
                                    nTentativaConsulta++;

                                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - (Ex.Message.Contains(12007)) || (Ex.Message.Contains(12175)) ||(Ex.Message.ToUpper().Contains(12002)) = nTentativaConsulta = " + nTentativaConsulta.ToString());

                                    if (nTentativaConsulta < 4)
                                    {
                                        // This uses the chaveGerada and XmlEnvio fields, which are
                                        // cleared at the start of each call, rather than the
                                        // _chaveNFe and xmlEnvio parameters.
                                        retorno = ConsultarNFeXmlAutorizado(IdNfSaida, chaveGerada, XmlEnvio, Modelo, Tipo);
                                    }
                                    else
                                    {
                                        retorno = VendaNFCe_ACBr(IdNfSaida, CPFCNPJ, NomeCliente, info_complementar, Tipo, Origem, nTentativaConsulta);
                                    }

                                    if (retorno != null)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                nTentativaEnvio++;
                                retorno = VendaNFCe_ACBr(IdNfSaida, CPFCNPJ, NomeCliente, info_complementar, Tipo, Origem, nTentativaEnvio);
                            }
                        }
                        else
                        {
                            if (Tipo == "NFE")
                            {
                                if (Origem == "PDV" || Origem == "NFCE")
                                {
                                    retorno = new RetornoEventArgs() { Sucesso = true };
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
                else if (Tipo == "CREC")
                {
                    // A receipt check for the "CREC" type clears XMLAutorizado and does not set
                    // ModeloDF.
                    XMLAutorizado = "";
                    retorno = ConsultarReciboNFe(IdNfSaida, CPFCNPJ, NomeCliente, info_complementar, Tipo, Origem, xmlEnvio);
                }
                else
                {
                    retorno = null;
                }

                if (retorno != null)
                {
                    // Listeners are notified before the failure status is written, and they are
                    // notified for failed results as well as successful ones.
                    OnRetornoReceived.Raise(this, retorno);

                    // A failed result records the XML-send status as "1" or "0" according to
                    // XmlValidadoEnviadoSefaz. An error while writing it is only logged, so the
                    // caller still gets false.
                    if (!retorno.Sucesso)
                    {
                        try
                        {
                            string valor = "0";
                            if (XmlValidadoEnviadoSefaz == true)
                            {
                                valor = "1";
                            }

                            atualizaStatusXMLEnvio(IdNfSaida, "", valor);
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ATUALIZOU STATUS (1) XMLENVIO = 0");
                        }
                        catch (Exception ext)
                        {
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ATUALIZOU STATUS (1) XMLENVIO erro - Ex " + ext.Message);
                        }
                    }

                    return retorno.Sucesso;
                }
                else
                {
                    // A null result comes from an unknown Tipo or from an exhausted retry loop,
                    // and it is treated as a failure with the same status update.
                    try
                    {
                        string valor = "0";
                        if (XmlValidadoEnviadoSefaz == true)
                        {
                            valor = "1";
                        }

                        atualizaStatusXMLEnvio(IdNfSaida, "", valor);
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ATUALIZOU STATUS (2) XMLENVIO = 0");
                    }
                    catch (Exception ext)
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ATUALIZOU STATUS (2) XMLENVIO erro - Ex " + ext.Message);
                    }

                    return false;
                }
            }
            catch (Exception Ex)
            {
                // Unhandled errors write the same send status as the failure paths, then rethrow
                // so the caller still sees the exception.
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] Erro - Ex : " + Ex?.ToString());

                try
                {
                    string valor = "0";
                    if (XmlValidadoEnviadoSefaz == true)
                    {
                        valor = "1";
                    }

                    atualizaStatusXMLEnvio(IdNfSaida, "", valor);
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ATUALIZOU  (3) STATUS XMLENVIO = 0");
                }
                catch (Exception ext)
                {
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ATUALIZOU STATUS (3) XMLENVIO erro - Ex " + ext.Message);
                }

                throw Ex;
            }
            finally
            {
                // Runs on every exit path, so NFe is always null once TransmitirACBr returns.
                if (NFe != null)
                {
                    NFe.Dispose();
                    NFe = null;
                }
            }
        }



        /// <summary>
        /// Maps a tax CST code to the name of the flag group it uses. The checks run in order and
        /// each true flag overwrites the last, so ind_gTransfCred wins over ind_gIBSCBSMono, which
        /// wins over ind_gIBSCBS, which wins over ind_gDif. For example, gDif and IBSCBSMono both
        /// true gives "ind_gIBSCBSMono". An unknown code, no true flags, or an error (which is
        /// shown in a dialog) all give an empty string.
        /// </summary>
        private string LocalizaCstTrib(string codigo)
        {
            string valor = "";

            try
            {
                TribCst tribCst = bllProduto.LocalizaTribCst(codigo);
                if (tribCst != null)
                {
                    if (tribCst.ind_gDif == true)
                    {
                        valor = "ind_gDif";
                    }

                    if (tribCst.ind_gIBSCBS == true)
                    {
                        valor = "ind_gIBSCBS";
                    }

                    if (tribCst.ind_gIBSCBSMono == true)
                    {
                        valor = "ind_gIBSCBSMono";
                    }

                    if (tribCst.ind_gTransfCred == true)
                    {
                        valor = "ind_gTransfCred";
                    }
                }
            }
            catch (Exception Ex)
            {
                MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return valor;
        }


        /// <summary>
        /// Queries a note by key and, only when cStat is "100", stores recibo, protocol and status
        /// through gravaReciboProtocolo and the XML through atualizaXml, then reports success. Any
        /// other cStat gives Sucesso false. An exception gives null, which the retry loop in
        /// TransmitirACBr treats as a cue to try again.
        /// </summary>
        private RetornoEventArgs ConsultarNFeXmlAutorizado(int IdNfSaida, string chave, string xmlEnvio, string Modelo, string Tipo)
        {
            RetornoEventArgs retorno;

            try
            {
                retorno = new RetornoEventArgs() { Sucesso = false };

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ConsultarNFeXmlAutorizado - ConsultarNFeXmlAutorizado - idNota: " + IdNfSaida.ToString() +
                                                       " chave =" + chave +
                                                       " xmlenvio= " + xmlEnvio +
                                                       " Modelo = " + Modelo);



                // ConsultaNFe replaces and disposes the NFe field of the object it runs on, so it
                // is called on a separate instance to keep this object's working NFe intact during
                // TransmitirACBr.
                TransmissaoACBr trans = new TransmissaoACBr();
                DadoNFeRetorno retConsulta = trans.ConsultaNFe(chave, xmlEnvio, Modelo);
                if (retConsulta != null && retConsulta.cStat == "100")
                {
                    gravaReciboProtocolo(IdNfSaida, retConsulta.recibo, retConsulta.protocolo, Convert.ToInt32(retConsulta.cStat));
                    atualizaXml(IdNfSaida, retConsulta.xml);
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ConsultarNFeXmlAutorizado - ConsultarNFeXmlAutorizado - idNota: " + IdNfSaida.ToString() + " ATUALIZOU XML");
                    retorno.Sucesso = true;
                }
            }
            catch (Exception Ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ConsultarNFeXmlAutorizado - ConsultarNFeXmlAutorizado - idNota: " + IdNfSaida.ToString() + " Ex. :" + Ex.Message);
                return null;
            }

            return retorno;
        }

        /// <summary>
        ///     ModeloNota = 55 ou 65
        /// </summary>
        /// <param name="ModeloNota"></param>
        private void SetarModeloDFnaLibIni(string ModeloNota)
        {
            int ModeloDF = 0;
            if (ModeloNota == "55")
            {
                ModeloDF = 0;
            }
            else
            {
                ModeloDF = 1;
            }

            // The instance created here only writes the setting and is released before the
            // callers create the one they use.
            NFe = new ACBrLib.NFe.ACBrNFe("", "");
            NFe.ConfigLer("");
            NFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "ModeloDF", ModeloDF);
            NFe.ConfigGravar("");
            NFe.Dispose();
            NFe = null;
        }


        /// <summary>
        /// Sends a correction event for the given key. It builds an INI section EVENTO001 with a
        /// fixed event type, the company's state code and CNPJ, the sequence number and the
        /// correction text. The result is accepted only when CStat is "135"; any other status is
        /// shown in a dialog and returns null. On success, the returned object carries nProt and
        /// the event XML in xml_evento, recibo and xml are left empty, and XMLAutorizado is set to
        /// the event XML.
        /// </summary>
        public DadoNFeRetorno CaartaCorrecaoNFe(string Chave, string Correcao, int Sequencia)
        {
            DadoNFeRetorno retorno = null;
            try
            {
                this.NFe = new ACBrLib.NFe.ACBrNFe("", "");

                string strTipoEvento = "110110";
                // The event time is the formatted server date plus the first eight characters of
                // the server time text, which is hh:mm:ss when that text starts with the time.
                string strDhEvento = UteisForms.formataData(UteisForms.DataServidor().ToString()) + " " +
                                    UteisForms.HoraServidor().ToString().Substring(0, 8);

                ACBrLib.Core.ACBrIniFile ifCCe = new ACBrLib.Core.ACBrIniFile();

                ifCCe[$"EVENTO001"]["cOrgao"] = UteisEmpresa.CodigoUf.ToString();
                ifCCe[$"EVENTO001"]["CNPJ"] = UteisEmpresa.Cnpj;
                ifCCe[$"EVENTO001"]["chNFe"] = Chave;
                ifCCe[$"EVENTO001"]["dhEvento"] = strDhEvento;
                ifCCe[$"EVENTO001"]["tpEvento"] = strTipoEvento;
                ifCCe[$"EVENTO001"]["nSeqEvento"] = Sequencia.ToString();
                ifCCe[$"EVENTO001"]["versaoEvento"] = "1.00";
                ifCCe[$"EVENTO001"]["xCorrecao"] = Correcao;

                this.NFe.CarregarEventoINI(ifCCe.ToString());

                RetornoEventArgs evento = new RetornoEventArgs() { Sucesso = false };

                evento.Retorno = this.NFe.EnviarEvento(1);

                ACBrLib.Core.ACBrIniFile resposta;
                resposta = ACBrLib.Core.ACBrIniFile.Parse(evento.Retorno);

                string Recibo = "";
                string Protocolo = "";
                string cStat = "135";
                string XML = "";
                string XMLMotivo = "";

                // This response is read from section index 1, while cancellation reads index 0.
                if (resposta[1]["CStat"] != "135")
                {
                    cStat = resposta[1]["CStat"];
                    XMLMotivo = resposta[1]["XMotivo"];
                    MsgUI.Show("Erro ! \n" + cStat + " - " + XMLMotivo, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                else
                {
                    Protocolo = resposta[1]["nProt"];
                    XML = resposta[1]["XML"];
                }


                retorno = new DadoNFeRetorno();
                retorno.recibo = Recibo;
                retorno.protocolo = Protocolo;
                retorno.cStat = cStat;
                retorno.xml = "";
                retorno.xml_evento = XML;
                XMLAutorizado = XML;

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - TransmitirNfe : apos :atualizaChaveNfe");

                return retorno;
            }
            catch
            {
                throw;
            }
            finally
            {
                NFe?.Dispose();
                NFe = null;
            }
        }


        /// <summary>
        /// Sets ModeloDF from the given model, creates the working instance and delegates to
        /// CancelaNFe_ACBr, which relies on NFe being non-null. Exceptions pass through, and the
        /// instance is disposed either way.
        /// </summary>
        public DadoNFeRetorno CancelarNFe(string eChave, string aJustificativa, string eCNPJ, string xml_origem, string modelo)
        {
            try
            {
                SetarModeloDFnaLibIni(modelo);

                this.NFe = new ACBrLib.NFe.ACBrNFe("", "");

                return CancelaNFe_ACBr(eChave, aJustificativa, eCNPJ, xml_origem, modelo);
            }
            catch
            {
                throw;
            }
            finally
            {
                NFe?.Dispose();
                NFe = null;
            }
        }

        /// <summary>
        /// Queries the authority by access key with the model setting left as configured. An empty
        /// key returns null without creating an instance. Errors are shown and logged and also
        /// return null. The protocol is filled only when cStat is "100".
        /// </summary>
        public DadoNFeRetorno ConsultaChave(string chave)
        {
            if (chave == "")
            {

                return null;
            }
            
            DadoNFeRetorno retorno = null;
            try
            {
                NFe = new ACBrLib.NFe.ACBrNFe("", "");

                NFe.LimparLista();

                ACBrLib.NFe.ConsultaNFeResposta objConsulta = NFe.Consultar(chave, false);

                string cStat = "";
                string Motivo = "";
                string protocolo = "";

                ACBrLib.Core.ACBrIniFile resposta;

                resposta = ACBrLib.Core.ACBrIniFile.Parse(objConsulta);

                cStat = resposta[0]["CStat"];
                Motivo = resposta[0]["XMotivo"];

                if (cStat == "100")
                {
                    protocolo = resposta[0]["NProt"];
                }

                retorno = new DadoNFeRetorno();
                retorno.cStat = cStat;
                retorno.Motivo = Motivo;
                retorno.protocolo = protocolo;
            }
            catch (Exception ex)
            {
                MsgUI.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UteisForms.ArquivoLog(ArquivoMensagem, "ConsultaChave  - Chave = " + chave + " Erro: " + ex.Message);
            }
            finally
            {
                NFe?.Dispose();
                NFe = null;
            }

            return retorno;
        }


        /// <summary>
        /// Finds the note XML for the key through recuperar_xml. If that is empty and compressed
        /// XML was passed in, it decompresses the XML and writes it through
        /// CriaArquivoXMLRecuperado. It then tries to read cStat and nProt from that text, and
        /// queries the library only when no cStat was found. Errors are logged with the xml
        /// argument and rethrown, and the instance is disposed either way.
        /// </summary>
        public DadoNFeRetorno ConsultaNFe(string chave, string xml, string modelo)
        {
            DadoNFeRetorno retorno = null;
            try
            {
                SetarModeloDFnaLibIni(modelo);

                NFe = new ACBrLib.NFe.ACBrNFe("", "");

                NFe.LimparLista();
                string pathXML = recuperar_xml(modelo, chave.ToString(), false);

                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr  - ConsultaNFe() - chave = " + chave + " + Modelo= " + modelo + " xmlEnvio = " + pathXML);

                if (pathXML == "" && xml != "")
                {
                    pathXML = CriaArquivoXMLRecuperado(modelo, chave.ToString(), false, UteisForms.DescomprimirXML(xml));
                }

                string cStat = "";
                string Motivo = "";
                string protocoloRet = "";
                string xmlRetorno = "";

                // Any parse failure is ignored. If cStat is found but nProt is missing, cStat
                // stays set while protocoloRet and xmlRetorno stay empty, and the library query
                // below is skipped.
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(pathXML);
                    cStat = document.GetElementsByTagName("cStat").Item(0).InnerText;
                    protocoloRet = document.GetElementsByTagName("nProt").Item(0).InnerText;
                    xmlRetorno = pathXML;
                }
                catch
                {
                }

                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr  - ConsultaNFe() - chave = " + chave + " + cStat = " + cStat + " Protocolo  = " + protocoloRet);

                if (cStat == "")
                {
                    ACBrLib.NFe.ConsultaNFeResposta objConsulta = NFe.Consultar(pathXML, false);

                    cStat = "";
                    Motivo = "";
                    protocoloRet = "";

                    ACBrLib.Core.ACBrIniFile resposta;

                    resposta = ACBrLib.Core.ACBrIniFile.Parse(objConsulta);
                    // Writes the loaded document and takes its XML text as the returned XML, which
                    // also becomes XMLAutorizado.
                    NFe.GravarXml(0, "", "");
                    xmlRetorno = NFe.ObterXml(0).ToString();

                    cStat = resposta[0]["CStat"];
                    Motivo = resposta[0]["XMotivo"];
                    if (cStat == "100")
                    {
                        protocoloRet = resposta[0]["NProt"];
                    }

                    UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr  - ConsultaNFe() - if (cStat == ) - chave = " + chave + " + cStat = " + cStat + " Protocolo  = " + protocoloRet);
                }

                retorno = new DadoNFeRetorno();
                retorno.cStat = cStat;
                retorno.Motivo = Motivo;
                retorno.protocolo = protocoloRet;
                retorno.recibo = "";
                retorno.xml = xmlRetorno;
                XMLAutorizado = xmlRetorno;

                cSTAT_Retorno = "100";
            }
            catch (Exception Ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "ConsultaNFe  - Chave = " + xml + " Erro: " + Ex.Message);
                throw Ex;
            }
            finally
            {
                NFe?.Dispose();
                NFe = null;
            }

            return retorno;
        }


        /// <summary>
        /// Returns only the XMotivo text from section 0 of the library's service-status reply.
        /// Exceptions reach the caller after the instance is disposed.
        /// </summary>
        public string ConsultaStatusServicoNFe()
        {
            string Status = "";

            try
            {
                this.NFe = new ACBrLib.NFe.ACBrNFe("", "");

                RetornoEventArgs evento = new RetornoEventArgs() { Sucesso = false };

                evento.Retorno = this.NFe.StatusServico();

                ACBrLib.Core.ACBrIniFile resposta;

                resposta = ACBrLib.Core.ACBrIniFile.Parse(evento.Retorno);

                Status = resposta[0]["XMotivo"];
            }
            catch
            {
                throw;
            }
            finally
            {
                NFe?.Dispose();
                NFe = null;
            }

            return Status;
        }


        /// <summary>
        /// Needs this.NFe already created, as CancelarNFe does. It clears the note and event lists
        /// before sending the cancellation, and accepts the result only when CStat in section 0 is
        /// "135"; any other status is shown and returns null.
        /// </summary>
        private DadoNFeRetorno CancelaNFe_ACBr(string eChave, string aJustificativa, string eCNPJ, string xml_origem, string modelo)
        {
            DadoNFeRetorno retorno = null;
            RetornoEventArgs evento = new RetornoEventArgs();
            try
            {
                this.NFe.LimparLista();
                this.NFe.LimparListaEventos();

                evento.Retorno = this.NFe.Cancelar(eChave, aJustificativa, eCNPJ, 1);

                ACBrLib.Core.ACBrIniFile ini;
                ini = ACBrLib.Core.ACBrIniFile.Parse(evento.Retorno);

                string Recibo = "";
                string Protocolo = "";
                string cStat = "135";
                string XMLevento;
                string XMLorigem;

                if (ini[0]["CStat"] != "135")
                {
                    cStat = ini[0]["CStat"];
                    string XMLMotivo = ini[0]["XMotivo"];
                    MsgUI.Show("Erro no Cancelamento ! \n" + cStat + " - " + XMLMotivo, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                else
                {
                    Protocolo = ini[0]["nProt"];
                    XMLevento = ini[0]["XML"];
                    XMLorigem = xml_origem;
                }

                retorno = new DadoNFeRetorno();
                retorno.recibo = Recibo;
                retorno.protocolo = Protocolo;
                retorno.cStat = cStat;
                retorno.xml_evento = XMLevento;

                // Only model 65 prints the cancellation event, using the separate print instance
                // with the original XML and the event XML.
                if (modelo == "65")
                {
                    CarregaLibsImpressao.ACBrNFe_imp.LimparLista();
                    CarregaLibsImpressao.ACBrNFe_imp.ImprimirEvento(XMLorigem, XMLevento);
                }

                XMLAutorizado = XMLevento;

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - TransmitirNfe : apos :atualizaChaveNfe");
                return retorno;
            }
            catch (Exception Ex)
            {
                // Errors are shown, not rethrown. The return value is null if the failure came
                // before the result was built, or the built result if it came afterwards, for
                // example during printing.
                MsgUI.Show(Ex.Message, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return retorno;
            }
        }
    }
}
