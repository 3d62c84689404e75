/*
 * Turns sale records read through the DAO classes into ACBr INI text, and drives an ACBrLib SAT
 * device to issue, cancel, query and print coupons. An issue runs TransmitirSAT_ACBr,
 * VendaSAT_ACBr and ToCFeIni, then sends the INI. On a success code it stores the key, compressed
 * XML and status through the caller's transaction and raises OnRetornoReceived. ToNFCeIni fills
 * the _vendaIni field through the Dados* helpers, and their order matters because later steps read
 * totals and flags set by earlier ones. Loaded records live in static fields shared by every
 * instance, and each public method that uses SAT creates and disposes its own handle.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ACBr.Net.Core.Extensions;
using ACBrLib.Core;
using BLL;
using DAO;
using DB;
using POJOS;
using UTEIS;

namespace ACBrConfig
{
    /// <summary>
    /// Holds one device handle and one NF-e INI builder per instance, but the records it loads and
    /// several totals are static. Building two documents at once, even on separate instances, would
    /// mix their data, so callers should finish one document before starting the next.
    /// </summary>
    public class TransmissaoSAT_ACBr
    {
        /// <summary>
        /// Built once when the type is first used, from the first ten characters of the server date
        /// with the slashes removed; a date text in the form dd/MM/yyyy gives
        /// LogFechaVenda-ddMMyyyy.txt under log_dia. TransmitirSAT_ACBr rebuilds it on every call,
        /// so a process left running past midnight writes to the new day's file. Other methods keep
        /// whatever value was last computed.
        /// </summary>
        private static string ArquivoMensagem = Application.StartupPath + "\\log_dia\\LogFechaVenda-" + UteisForms.DataServidor().ToString().Substring(0, 10).Replace("/", "") + ".txt";
        private static string ArquivoNotasErroDuplicidade = Application.StartupPath + @"\LogNotas_539.txt";
        /// <summary>
        /// Receives one line for each note whose payment total differs from the note value.
        /// DadosDoPagamento and ToCFeIni write it before they shift the difference onto the first
        /// payment or the change.
        /// </summary>
        private static string ArquivoNotasErro = Application.StartupPath + @"\LogNotasErros.txt";
        private static string ArquivoNotasEnviadas = Application.StartupPath + @"\LogNotasEnviadas.txt";
        /// <summary>
        /// VendaSAT_ACBr saves a copy of each authorized coupon here as &lt;key&gt;-nfee.xml;
        /// unlike the other paths, this is an instance field.
        /// </summary>
        private string PastaTempXml = Application.StartupPath + @"\xml_temp";
        private static string TipoEmissao = "";
        private static string TipoTransmissao = "";
        private static string xmlCancelamento = "";
        public static string XmlEnvio = "";
        /// <summary>
        /// Holds the text of the coupon XML after a successful issue, or of the sale file read
        /// during a cancellation. TransmitirSAT_ACBr and CancelarSAT clear it first, so after a
        /// refused call it is empty rather than holding the previous coupon. Being static, it is
        /// shared by every instance.
        /// </summary>
        public static string XMLAutorizado = "";
        public static string chaveGerada = "";
        private static string PartilhaICMS = "N";
        /// <summary>
        /// DadosDoTotalizador sets it to the note's IPI value only when a return note is configured
        /// to report IPI as returned. DadosAdicionais adds an IPI Devolvido line when it is above
        /// zero, and TransmitirSAT_ACBr zeroes it before each sale.
        /// </summary>
        private static decimal TotalIpiDevol = 0;
        /// <summary>
        /// Sum of the exempted ICMS of the items, each rounded to two decimals in DadosDoItem.
        /// ToNFCeIni zeroes it and DadosDoTotalizador writes it as Total/vICMSDeson, so the items
        /// must be processed before the totals.
        /// </summary>
        private decimal vTotalValorICMSDeson = 0;
        /// <summary>
        /// Base for the Simples Nacional credit text. DadosDoItem zeroes it and adds total plus
        /// expenses minus discount for every item given CSOSN 101; DadosAdicionais multiplies it by
        /// the configured rate.
        /// </summary>
        private static decimal vBaseICMSSimples = 0;
        /// <summary>
        /// The note being built, loaded by DadosNotaFiscal. Almost every helper reads it without a
        /// null check, so DadosNotaFiscal has to run first for the same IdNotaFiscal.
        /// </summary>
        private static NfSaida rmNotaFiscal = null;
        /// <summary>
        /// Recipient loaded by DadosDestinatario and read by DadosDoDestinatario; it is null after
        /// a failed lookup.
        /// </summary>
        private static Pessoa rmDestinatario = null;
        private static NfSaidaDocumentosReferenciados rmDocumentoRererenciado = null;
        /// <summary>
        /// Invoice header, loaded by caregaFatura inside DadosFatura.
        /// </summary>
        private static ContaPagarReceber rmFatura = null;
        /// <summary>
        /// Carrier record, loaded by CarregaTransportador inside DadosTransporte.
        /// </summary>
        private static NfSaidaTransportador rmTransportador = null;
        /// <summary>
        /// Card data for the payment being written; buscaDadosCartao reloads it for each card
        /// payment in DadosDoPagamento.
        /// </summary>
        private static VendaCartao rmDadosCartao = null;
        /// <summary>
        /// DadosDoItem sets this to true when a normal-regime item has FCP, and DadosDoTotalizador
        /// reads it to decide whether to send the note's FCPUFDest value. Nothing in this class
        /// sets either flag back to false; both start false for each new instance.
        /// </summary>
        private bool MostrarFCP1 = false;
        /// <summary>
        /// DadosDoItem sets this to true when an item carries an ICMS share group;
        /// DadosDoTotalizador then sends the note's destination and sender ICMS values instead of
        /// zeros.
        /// </summary>
        private bool MostrarFCP2 = false;
        // SAT
        private ACBrLib.Core.ACBrIniFile _vendaIni = new ACBrLib.Core.ACBrIniFile();
        public EventHandler<EventArgs> OnAtualizarBobina;
        public EventHandler<EventArgs> OnAtualizarMensagem;
        public EventHandler<EventArgs> OnStatusChange;
        /// <summary>
        /// TransmitirSAT_ACBr and CancelarSAT raise this with the raw device response and the
        /// success flag, for both accepted and refused operations.
        /// </summary>
        public EventHandler<RetornoEventArgs> OnRetornoReceived;
        /// <summary>
        /// Device handle that each public operation creates and releases in its finally block.
        /// VendaSAT_ACBr and CancelaSAT_ACBr use it without creating it, so they only work when
        /// called from TransmitirSAT_ACBr and CancelarSAT.
        /// </summary>
        private ACBrLib.Sat.ACBrSat SAT;
        private bool certicadoVencido = false;
        /// <summary>
        /// Issues one SAT coupon for the sale IdNfSaida and records the outcome in the caller's
        /// transaction Tran. Returns true only when the device accepted the coupon and the key, XML
        /// and status were stored. A refusal returns false after showing a message. Any exception
        /// is logged and thrown on, leaving commit or rollback to the caller.
        /// </summary>
        public bool TransmitirSAT_ACBr(System.Data.SqlClient.SqlTransaction Tran,
                        DAO.NfSaidaDAO rmNfSaidaDAO,
                        DAO.NfSaidaPagamentoDAO rmNfSaidaPagamentoDAO,
                        string TpAmb, int IdNfSaida, int IdCliente, string NomeCliente, string info_complementar, string CPFCNPJ,  string Tipo,
                        string Origem, string xmlEnvio)
        {
            // Recomputed here so the log file follows the server date at the time of each sale.
            ArquivoMensagem = Application.StartupPath + "\\log_dia\\LogFechaVenda-" +
                                        UteisForms.DataServidor().ToString().Substring(0, 10).Replace("/", "") + ".txt";
            try 
            {
                // Clears the totals shared with the NF-e path so values from an earlier note
                // cannot reach this sale's data.
                TotalIpiDevol = 0;
                PartilhaICMS = "N";
                // Each issue gets its own device handle; the finally block disposes it even when
                // the sale fails.
                SAT = new ACBrLib.Sat.ACBrSat("", "");
                // Cleared before the attempt, so a refused or failed sale leaves no earlier coupon
                // text for the caller to read.
                XMLAutorizado = "";
                // Does the whole issue: builds the INI, talks to the device and updates the
                // database.
                RetornoEventArgs ret = VendaSAT_ACBr(Tran, rmNfSaidaDAO, IdNfSaida, CPFCNPJ, NomeCliente, info_complementar);
                if (ret != null)
                {                  
                    // Raised before returning, so listeners receive the raw response for both
                    // accepted and refused coupons.
                    OnRetornoReceived.Raise(this, ret);
                    return ret.Sucesso;
                }
                else return false;
            }
            catch (Exception err)
            {
                // Logged with the full exception text, then thrown on; the finally block below
                // still releases the device.
                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirSAT_ACBr : " + err);
                throw err;
            }
            finally
            {
                // Guards the case where the constructor itself threw and SAT never received a new
                // handle.
                if (SAT != null)
                {
                    SAT.Dispose();
                    SAT = null;
                }
            }
        }
        /// <summary>
        /// Cancels the coupon whose access key is chave and prints the cancellation extract.
        /// Returns true only for the device's cancellation-success code. The database is not
        /// changed here, so marking the note cancelled is left to the caller.
        /// </summary>
        public bool CancelarSAT(string chave)
        {
            // Logged before anything else, so the key is on record even if the device call throws.
            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] - [SAT0205] - Venda Cancelada - Chave: " + chave);
            XMLAutorizado = "";
            try
            {
                // A fresh handle for this call. CancelaSAT_ACBr initializes and de-initializes it,
                // and the finally block disposes it.
                SAT = new ACBrLib.Sat.ACBrSat("", "");

                // Initializes the device, cancels, prints the extract and de-initializes, but does
                // not dispose.
                RetornoEventArgs ret = CancelaSAT_ACBr(chave);
                // The result comes only from the device response, not from any database step.
                bool ACRetorno = ret.Sucesso;

                UteisForms.ArquivoLog(ArquivoMensagem, string.Format("[TransmissaoSAT_ACBr] - [SAT0205] - Venda Cancelada - Chave: {0} - RET: {1}", ACRetorno, ret));

                // Raised after logging, so listeners see the same response that was written to the
                // day log.
                OnRetornoReceived.Raise(this, ret);
                return ACRetorno;

            }
            catch (Exception) { throw; }
            finally
            {
                // Runs after both success and exception, so the handle is never kept between
                // calls.
                SAT.Dispose();
                SAT = null;
            }
        }
        /// <summary>
        /// Asks the device for its operating state and reports it to the user in a message box.
        /// Nothing is returned or logged, and the handle is released even if the query throws.
        /// </summary>
        public void ConsultaStatusServicoSAT()
        {
            SAT = new ACBrLib.Sat.ACBrSat("", "");
            try
            {
                // The device must be initialized before ConsultarSAT; the finally block
                // de-initializes it in reverse order before disposing.
                SAT.Inicializar();
                // Now Check for Status Of service Running or not
                var respStatus = SAT.ConsultarSAT();

                // The response is INI text; parsing it gives indexed sections, and only the first
                // one is read below.
                var iniResposta = ACBrLib.Core.ACBrIniFile.Parse(respStatus.Resposta, null);

                // 8000 means the SAT is in operation; the first INI section is checked here, and
                // the message lookup reads the same section.
                if (iniResposta[0]["CodigoDeRetorno"] != "8000")
                {
                    // Convert.ToInt32 throws on a non-numeric code. The finally block still
                    // releases the device, and the exception reaches the caller.
                    MessageBox.Show("Erro na comunicação com o SAT ! \n" +
                        RetornaMensagemSATPorCodigo(Convert.ToInt32(iniResposta[0]["CodigoDeRetorno"])),
                        "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("SAT-CFe em operação !", "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            finally
            {
                SAT.DesInicializar();
                SAT.Dispose();
                SAT = null;
            }
        }

        /// <summary>
        /// Issues the coupon on the SAT handle the caller already created: builds the CF-e INI,
        /// sends it, checks the return code, then stores key, XML and status through Tran.
        /// Inicializar runs before the try, so if it throws, DesInicializar is not called. Once
        /// inside the try, the finally block always de-initializes, and disposal is left to
        /// TransmitirSAT_ACBr.
        /// </summary>
        private RetornoEventArgs VendaSAT_ACBr(System.Data.SqlClient.SqlTransaction Tran, DAO.NfSaidaDAO rmNfSaidaDAO,
                          int IdNotaFiscal, string CPFCNPJ, string NomeCliente, string info_complementar)
        {

            SAT.Inicializar();

            try
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] VendaSAT_ACBr - IdNota:" + IdNotaFiscal.ToString() + " - antes vendaIni");

                // ToCFeIni also loads the static rmNotaFiscal, which the payment code uses to
                // balance the payment total against the note value.
                var cFe = ToCFeIni(IdNotaFiscal, CPFCNPJ, NomeCliente, info_complementar, rmNfSaidaDAO);

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] VendaSAT_ACBr - IdNota:" + IdNotaFiscal.ToString() + " - apos vendaIni");

                // Sends the INI to the device. The response carries the numeric return code, the
                // raw INI reply and the path of the XML file the library wrote.
                var respSat = SAT.CriarEnviarCFe(cFe);
                // Starts as a failure and becomes a success only after the file has been read;
                // later database errors throw instead of returning.
                var ret = new RetornoEventArgs { Sucesso = false, Retorno = respSat.Resposta };
                var iniResposta = ACBrLib.Core.ACBrIniFile.Parse(ret.Retorno, null);

                // In RetornaMensagemSATPorCodigo, 6000 is the emission-success code; anything else
                // is treated as a refusal.
                if (respSat.CodigoDeRetorno != 6000)
                {
                    // The message text is looked up from the ENVIO section of the parsed reply.
                    MessageBox.Show("Erro na emissão do SAT ! \n" +
                        RetornaMensagemSATPorCodigo(Convert.ToInt32(iniResposta["ENVIO"]["CodigoDeRetorno"])),
                        "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Returned before any database call, so a refused coupon leaves the note's
                    // key, XML and status untouched.
                    return ret;
                }

                // Resultado is a pipe-separated list. When it has more than three fields and the
                // third is not 0000, the fourth field is treated as an alert. For a|b|0000|ok
                // nothing is shown; for a|b|1234|texto the user sees texto; fewer than four fields
                // never raise an alert.
                var resultado = iniResposta["ENVIO"]["Resultado"];
                string[] mensagens = resultado.Split('|');
                var alerta = "";
                if (mensagens.Length > 3)
                {
                    if (mensagens[2] != "0000") { alerta = mensagens[3]; }
                }
                if (alerta != "")
                {
                    // Alerts do not stop the sale: they are logged and shown, and the coupon is
                    // still stored.
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] VendaSAT_ACBr - IdNota:" + IdNotaFiscal.ToString() + " - resultado = " + resultado + " alerta=" + alerta);
                    MessageBox.Show("Favor entrar em contato com o suporte para reportar esse alerta!\n" + alerta,
                        "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                string nomeArquivoXML = respSat.Arquivo;
                // The key comes from what RetornaNomeArquivoPathInteiro returns for the file path,
                // with .xml and every AD removed, so AD<key>.xml leaves <key>. CancelaSAT_ACBr
                // rebuilds the same AD<key>.xml name from the key.
                var chaveNfe = UteisForms.RetornaNomeArquivoPathInteiro(nomeArquivoXML).
                                        Replace(".xml", "").Replace("AD", "");
                // Reads the coupon XML the library wrote; this text is stored compressed in the
                // database and copied to the temp folder.
                XMLAutorizado = UteisForms.LerArquivoTXT(nomeArquivoXML);

                ret.Sucesso = true;

                // The three updates run in this order through the caller's transaction: key,
                // compressed XML, then status F with code 100. Each wrapper logs and throws on
                // error, so a failure here skips the return and TransmitirSAT_ACBr throws it on.
                atualizaChaveNfe(IdNotaFiscal, chaveNfe, rmNfSaidaDAO, Tran);
                atualizaXml(IdNotaFiscal, XMLAutorizado, rmNfSaidaDAO, Tran);
                AtualizaStatusNf(IdNotaFiscal, rmNfSaidaDAO, Tran, 100);

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] VendaSAT_ACBr - : IdNota:" + IdNotaFiscal.ToString() + " - chave: " + chaveNfe + " apos :atualizaChaveNfe");

                // The temp copy is written after the database updates, so it exists only for
                // coupons whose records were stored.
                UteisForms.ArqXmlTemp(PastaTempXml + "\\" + chaveNfe + "-nfee.xml", XMLAutorizado);

                return ret;
            }
            finally
            {
                // De-initializes on every path out of the try, including refusals and exceptions.
                SAT.DesInicializar();
            }
        }


        // Imprimir o extrato - default padrão
        public void ImprimeDanfeSAT(string XML)
        {
            try
            {
                // Empty XML shows a message and prints nothing; the test compares only with the
                // empty string.
                if (XML == "")
                {
                    MessageBox.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Clears the list of the NF-e print object and prints through the SAT print
                // object, both held by CarregaLibsImpressao. This overload needs no SAT device
                // handle.
                CarregaLibsImpressao.ACBrNFe_imp.LimparLista();
                CarregaLibsImpressao.ACBrSAT_imp.ImprimirExtratoVenda(XML, "");
            }
            catch (Exception err)
            {
                // Print errors are shown to the user and not thrown, so callers cannot tell a
                // failed print from a successful one.
                MessageBox.Show(err.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Prints the sale extract while a device handle is initialized. Both values of tipo call
        /// the same print method, so the output does not depend on it. Errors are shown rather than
        /// thrown, and the finally block releases the handle even after the early return for empty
        /// XML.
        /// </summary>
        public void ImprimeDanfeSAT(string XML, int tipo)
        {
            SAT = new ACBrLib.Sat.ACBrSat("", "");
            try
            {
                // The device is initialized before the XML check, so the empty-XML path still
                // initializes and then de-initializes it.
                SAT.Inicializar();
                if (XML == "")
                {
                    MessageBox.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (tipo == 1)
                {
                    CarregaLibsImpressao.ACBrSAT_imp.ImprimirExtratoVenda(XML, "");
                }
                else
                {
                    CarregaLibsImpressao.ACBrSAT_imp.ImprimirExtratoVenda(XML, "");
                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SAT.DesInicializar();
                SAT.Dispose();
                SAT = null;
            }
        }

        /// <summary>
        /// Builds the NF-e (model 55) or NFC-e INI text for IdNotaFiscal and returns it. The order
        /// of calls matters: DadosDoItem leaves the exempted ICMS total and FCP flags for
        /// DadosDoTotalizador, and both leave values for DadosAdicionais. CPFCNPJ, NomeCliente and
        /// info_complementar are used only for the recipient and complement of non-55 notes.
        /// CPFCNPJ must not be null, since its Length is read before any null test.
        /// </summary>
        public string ToNFCeIni(System.Data.SqlClient.SqlTransaction Tran,
                        NfSaidaDAO rmNfSaidaDAO,
                        int IdNotaFiscal, string CPFCNPJ, string NomeCliente, string info_complementar, string Tipo)
        {
            // A fresh builder, so sections from the previous note, such as extra items or
            // payments, cannot survive into this one.
            _vendaIni = new ACBrLib.Core.ACBrIniFile();
            // DadosDoItem only adds to this total, so it must start at zero for each note.
            vTotalValorICMSDeson = 0;
            // Loads rmNotaFiscal, which every following step reads. Its exception is thrown on, so
            // no step runs on the previous note.
            DadosNotaFiscal(IdNotaFiscal, rmNfSaidaDAO, Tran);
            // The recipient is loaded for every model, though only model 55 writes it into the
            // INI.
            DadosDestinatario(rmNotaFiscal.pessoa_id);
            // Writes an NFRef section for each referenced document of the note.
            DadosDocumentosReferenciados(IdNotaFiscal);
            // CRT comes from RetornaCRT, which reads rmNotaFiscal, so this must follow
            // DadosNotaFiscal.
            DadosDoEmitente(RetornaCRT());
            DadosDoNFe(Tipo);
            UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDoEmitente");
            // These keys go into the same Emitente section as the ones DadosDoEmitente wrote. CRT,
            // IE and UF are written again with the same values, while CEP and Fone replace the raw
            // ones with their masks removed, so 12.345-678 becomes 12345678.
            _vendaIni["Emitente"]["CRT"] = RetornaCRT();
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
            // Model 55 notes take the full recipient from the person record; all other models use
            // the document and name the caller passed in.
            if (rmNotaFiscal.modelo.ToString() == "55")
            {
                // DESTINATARIO
                DadosDestinatario(rmNotaFiscal.pessoa_id);
                DadosDoDestinatario();
                // Model 55 notes also list the parties allowed to download the XML.
                AutXml();
            }
            else
            {
                // Set for every non-55 note, whatever document is given.
                _vendaIni["Destinatario"]["indIEDest"] = "9";

                // Fourteen or eleven characters go to CNPJCPF. Any other length above four goes to
                // idEstrangeiro, so 12345 is sent as a foreign id. Four characters or fewer, or an
                // empty value, send no document at all.
                if (CPFCNPJ.Length == 14)
                {
                    _vendaIni["Destinatario"]["CNPJCPF"] = CPFCNPJ;
                }
                else if (CPFCNPJ.Length == 11)
                {
                    _vendaIni["Destinatario"]["CNPJCPF"] = CPFCNPJ;
                }
                else if (!String.IsNullOrEmpty(CPFCNPJ) && CPFCNPJ.Length > 4)
                {
                    _vendaIni["Destinatario"]["idEstrangeiro"] = CPFCNPJ;
                }
                // The name is written only when given, so an anonymous consumer sale has no xNome
                // key.
                if (!String.IsNullOrEmpty(NomeCliente))
                {
                    _vendaIni["Destinatario"]["xNome"] = NomeCliente;
                }
            }
            UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDoItem");
            // ITENS/PRODUTOS
            DadosDoItem(IdNotaFiscal);
            DadosDoTotalizador();
            // Payments are written after the totals and are balanced against
            // rmNotaFiscal.valor_nf, not against the INI totals.
            DadosDoPagamento(IdNotaFiscal);
            // Transport, invoice, duplicates and the long additional-data text are written only
            // for model 55.
            if (rmNotaFiscal.modelo.ToString() == "55")
            {
                DadosTransporte(IdNotaFiscal);
                // Invoice and duplicates follow the carrier; both helpers only show and log their
                // errors.
                DadosFatura(IdNotaFiscal);
                // Only emitters in these states send the technical-responsible group; the same
                // list is checked again for other models below.
                if (UteisEmpresa.Estado == "PE" ||        
                    UteisEmpresa.Estado == "SC" ||   
                    UteisEmpresa.Estado == "AL" ||
                    UteisEmpresa.Estado == "AM" ||
                    UteisEmpresa.Estado == "PR" ||
                    UteisEmpresa.Estado == "MS" ||
                    UteisEmpresa.Estado == "TO")
                {
                    DadosRespTecnico();
                }
                // Runs last because it reads PartilhaICMS and vBaseICMSSimples from DadosDoItem
                // and TotalIpiDevol from DadosDoTotalizador.
                DadosAdicionais(rmNotaFiscal.nf_saida_id, rmNotaFiscal.valor_nf, PartilhaICMS,
                                ConfiguracaoSistema.AliquotaICMSSimplesNacional);
            }
            else
            {
                if (UteisEmpresa.Estado == "PE" ||       
                    UteisEmpresa.Estado == "SC" ||    
                    UteisEmpresa.Estado == "AL" ||
                    UteisEmpresa.Estado == "AM" ||
                    UteisEmpresa.Estado == "PR" ||
                    UteisEmpresa.Estado == "MS" ||
                    UteisEmpresa.Estado == "TO")
                {
                    DadosRespTecnico();
                }
                // Other models send the caller's complement text as is and a fixed freight mode of
                // 9, without the tax summary text that DadosAdicionais builds.
                _vendaIni["DadosAdicionais"]["Complemento"] = info_complementar;
                _vendaIni["Transportador"]["modFrete"] = "9";
            }

            // Serializes every section written above into the text the caller hands to the NF-e
            // library.
            return _vendaIni.ToString();
        }

        /// <summary>
        /// Loads the invoice header into the static rmFatura; on error it shows a message and
        /// leaves rmFatura null, so no earlier note's invoice is written.
        /// </summary>
        private static void caregaFatura(int IdNotaFiscal)
        {
            try
            {
                ConexaoSql ConSql = new ConexaoSql();
                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    // The same S argument is passed to FaturaNfe in DadosFatura, so the header and
                    // the duplicates are read with the same filter.
                    rmFatura = new ContaPagarReceberDAO(Con).LocalizarFatura(IdNotaFiscal, "S");
                }
                ConSql.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(" Erro :: " + ex.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "caregaFatura : " + ex.Message);
                rmFatura = null;
                return;
            }
        }
        /// <summary>
        /// Writes one NFRef section per referenced-document row, numbered by row position, so the
        /// third row becomes NFRef003. The counter moves on even for a null or skipped row, so
        /// numbers can have gaps. Model 55 and 65 rows send only the key, and model 65 keys are
        /// left out for emitters in MT, PE and RJ. Other models send the full paper-document
        /// fields, typed NFP for model 04 and NFE otherwise.
        /// </summary>
        private void DadosDocumentosReferenciados(int IdNotaFiscal)
        {
            using (System.Data.SqlClient.SqlConnection connection = new ConexaoSql().Open())
            {
                var cont = 0;
                // Rows come only from this note; the id is an int, so the filter text holds only
                // digits.
                foreach (NfSaidaDocumentosReferenciados linha in new NfSaidaDocumentosReferenciadosDAO(connection).TodosRegistros(" WHERE nf_saida_id = " + IdNotaFiscal.ToString()))
                {
                    cont++;
                    if (linha != null)
                    {
                        // Three digits with leading zeros, so 1 gives 001 and 12 gives 012.
                        string Contagem = cont.ToString().PadLeft(3, '0');
                        if (linha.mod == "55" || linha.mod == "65")
                        {
                            if (linha.mod == "65")
                            {
                                if (!((UteisEmpresa.Estado == "MT") || (UteisEmpresa.Estado == "PE") || (UteisEmpresa.Estado == "RJ")))
                                {
                                    _vendaIni["NFRef" + Contagem]["refNFe"] = linha.refNFe;
                                    _vendaIni["NFRef" + Contagem]["Tipo"] = "NFE";
                                }
                            }
                            else
                            {
                                _vendaIni["NFRef" + Contagem]["refNFe"] = linha.refNFe;
                                _vendaIni["NFRef" + Contagem]["Tipo"] = "NFE";
                            }
                        }
                        else
                        {
                            if (linha.mod == "04")
                            {
                                _vendaIni["NFRef" + Contagem]["Tipo"] = "NFP";
                            }
                            else
                            {
                                _vendaIni["NFRef" + Contagem]["Tipo"] = "NFE";
                            }
                            _vendaIni["NFRef" + Contagem]["cUF"] = UteisNfe.ObterCodigoUF(linha.UF);
                            _vendaIni["NFRef" + Contagem]["AAMM"] = linha.AAMM;
                            _vendaIni["NFRef" + Contagem]["CNPJCPF"] = linha.CNPJ;
                            _vendaIni["NFRef" + Contagem]["Serie"] = linha.serie;
                            _vendaIni["NFRef" + Contagem]["nNF"] = linha.nNF.ToString();
                            _vendaIni["NFRef" + Contagem]["mod"] = linha.mod.ToString();
                            _vendaIni["NFRef" + Contagem]["IE"] = linha.ie;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes the emitter keys under the NF-e layout names, from the company settings, with
        /// text fields stripped of special characters. CEP and phone go raw here, and ToNFCeIni
        /// adds cleaned copies. IEST and cMunFG are always empty, and the country is fixed to 1058
        /// BRASIL.
        /// </summary>
        private void DadosDoEmitente(string CRT)
        {
            _vendaIni["Emitente"]["CRT"] = CRT;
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
            _vendaIni["Emitente"]["cPais"] = "1058";
            _vendaIni["Emitente"]["xPais"] = "BRASIL";
            _vendaIni["Emitente"]["cMunFG"] = "";
        }
        /// <summary>
        /// Fills the Identificacao section from rmNotaFiscal and the configuration; tipo is used
        /// only to pick the emission time for model 65.
        /// </summary>
        private void DadosDoNFe(string tipo)
        {
            string tpNF = "";
            string idDest = "";
            string indFinal = "";
            string versao = "4.00";
            string indPag = "";

            // Only Tipo E gives tpNF 0; every other value, including empty, gives 1.
            if (rmNotaFiscal.Tipo == "E")
            {
                tpNF = "0";
            }
            else
            {
                tpNF = "1";
            }

            indPag = "0";
            string indPresencial = "9";
            // An EX destination gives idDest 3. Another state gives 2, or 1 with indPres 1 when
            // the note is marked presential. The emitter's own state gives 1. For example, an SP
            // emitter with an MG note and indPres 0 gets idDest 2 and indPres 9.
            if (rmNotaFiscal.Estado == "EX")
            {
                idDest = "3";
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosDoNFe : idDest_B11a=3");
            }
            else if (UteisEmpresa.Estado != rmNotaFiscal.Estado)
            {
                if (rmNotaFiscal.indPres == "1")
                {
                    idDest = "1";
                    indPresencial = "1";
                }
                else
                {
                    idDest = "2";
                }
            }
            else
            {
                idDest = "1";
            }

            // Model 65 always ends with idDest 1, overriding the choice above, including the EX
            // case.
            if (rmNotaFiscal.modelo == "65")
            {
                idDest = "1";
            }

            indFinal = rmNotaFiscal.indFinal;

            // The date comes from the note and the time from the server clock, keeping the first
            // eight characters of the time text, such as hh:mm:ss.
            string dataHoraEmissao = UteisForms.formataData(rmNotaFiscal.data_emissao.ToString()) + " " +
                UteisForms.HoraServidor().ToString().Substring(0, 8);
            // A model 65 note built with tipo C also takes the server date, so its emission date
            // is the moment of transmission.
            if ((tipo == "C") && (rmNotaFiscal.modelo == "65"))
            {
                dataHoraEmissao = UteisForms.formataData(UteisForms.DataServidor().ToString()) + " " +
                UteisForms.HoraServidor().ToString().Substring(0, 8);
            }
            // cNF is random on each build. Next with these bounds returns values from 11111111 to
            // 99999998, since the upper bound is exclusive, so rebuilding the same note gives a
            // different number.
            Random numRnd = new Random();

            _vendaIni["infNFe"]["versao"] = versao;
            _vendaIni["Identificacao"]["cNF"] = Convert.ToString(numRnd.Next(11111111, 99999999));
            _vendaIni["Identificacao"]["versao"] = versao;
            _vendaIni["Identificacao"]["natOp"] = rmNotaFiscal.nome_natureza;
            _vendaIni["Identificacao"]["indPag"] = indPag;
            _vendaIni["Identificacao"]["mod"] = rmNotaFiscal.modelo;
            _vendaIni["Identificacao"]["serie"] = rmNotaFiscal.serie;
            _vendaIni["Identificacao"]["nNF"] = rmNotaFiscal.numero_nota.ToString();
            _vendaIni["Identificacao"]["dhEmi"] = dataHoraEmissao;
            _vendaIni["Identificacao"]["dhSaiEnt"] = dataHoraEmissao;
            _vendaIni["Identificacao"]["tpNF"] = tpNF;
            _vendaIni["Identificacao"]["idDest"] = idDest;
            _vendaIni["Identificacao"]["tpAmb"] = UteisEmpresa.NFEAMBIENTE;
            // Model 65 uses print type 4 and presence 1 whatever the note holds; model 55 uses
            // print type 1 and the presence chosen above.
            if (rmNotaFiscal.modelo == "65")
            {
                _vendaIni["Identificacao"]["tpImp"] = "4";
                _vendaIni["Identificacao"]["indPres"] = "1";
                // indIntermed is written only when the server date is later than the fixed date in
                // the code; that date text is parsed with the current culture.
                if (Convert.ToDateTime(UteisForms.DataServidor().ToString()) > Convert.ToDateTime("04.04.2021"))
                {
                    _vendaIni["Identificacao"]["indIntermed"] = "0";
                }
            }
            else
            {
                _vendaIni["Identificacao"]["tpImp"] = "1";
                _vendaIni["Identificacao"]["indPres"] = indPresencial;
                if (Convert.ToDateTime(UteisForms.DataServidor().ToString()) > Convert.ToDateTime("04.04.2021"))
                {
                    _vendaIni["Identificacao"]["indIntermed"] = "0";
                }
            }

            // In environment 2, indIntermed is sent as 0 whatever the date check gave.
            if (UteisEmpresa.NFEAMBIENTE == "2")
            {
                _vendaIni["Identificacao"]["indIntermed"] = "0";
            }

            // Model 55 takes its emission type from ConfiguracaoSistema; all other models take it
            // from ConfigFrenteCaixa.
            if (rmNotaFiscal.modelo == "55")
            {
                _vendaIni["Identificacao"]["tpEmis"] = ConfiguracaoSistema.TipoEmissaoNFe;
            }
            else
            {
                _vendaIni["Identificacao"]["tpEmis"] = ConfigFrenteCaixa.TpEmis;
            }
            _vendaIni["Identificacao"]["finNFe"] = rmNotaFiscal.finNFe;
            _vendaIni["Identificacao"]["indFinal"] = indFinal;
            _vendaIni["Identificacao"]["procEmi"] = "0";
            _vendaIni["Identificacao"]["verProc"] = "ACBrNFe";
            // Contingency time and justification are sent only for model 55 and only when a
            // justification is configured; otherwise dhCont is 0 and xJust is empty.
            if (rmNotaFiscal.modelo == "55")
            {
                if (ConfiguracaoSistema.contingencia_nfe_justificativa != "")
                {
                    _vendaIni["Identificacao"]["dhCont"] = ConfiguracaoSistema.contingencia_nfe_datahora;
                    _vendaIni["Identificacao"]["xJust"] = ConfiguracaoSistema.contingencia_nfe_justificativa;

                }
                else
                {
                    _vendaIni["Identificacao"]["dhCont"] = "0";
                    _vendaIni["Identificacao"]["xJust"] = "";
                }
            }
            else
            {
                _vendaIni["Identificacao"]["dhCont"] = "0";
                _vendaIni["Identificacao"]["xJust"] = "";
            }
        }

        /// <summary>
        /// Writes the Fatura header and the DuplicataNNN sections from the receivables linked to
        /// the note. Nothing is written when caregaFatura found no invoice. The header needs at
        /// least one installment, but the duplicates are listed whenever the invoice exists. Errors
        /// are shown and logged but not thrown, so the note can go out without some of these
        /// sections.
        /// </summary>
        private void DadosFatura(int IdNotaFiscal)
        {
            string scont = "";

            caregaFatura(IdNotaFiscal);

            try
            {
                ConexaoSql ConSql = new ConexaoSql();

                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    if (rmFatura != null)
                    {
                        if (rmFatura.Parcelas > 0)
                        {
                            _vendaIni["Fatura"]["nFat"] = rmNotaFiscal.numero_nota.ToString();
                            // Decimal text with the comma turned into a dot; vLiq equals vOrig
                            // because the discount is fixed at zero.
                            _vendaIni["Fatura"]["vOrig"] = UteisNfe.trocaCaracter(rmFatura.valor_nota.ToString(), ",", ".");
                            _vendaIni["Fatura"]["vDesc"] = "0.000";
                            _vendaIni["Fatura"]["vLiq"] =  UteisNfe.trocaCaracter(rmFatura.valor_nota.ToString(), ",", ".");
                        }
                        ContaPagarReceberDAO rmContaPagarReceberDAO = new ContaPagarReceberDAO(Con);
                        var cont = 0;
                        foreach (ContaPagarReceber linha in rmContaPagarReceberDAO.FaturaNfe(IdNotaFiscal, "S"))
                        {
                            cont++;
                            // Numbered by position, so the second receivable becomes Duplicata002
                            // with nDup 002.
                            scont = "Duplicata" + cont.ToString().PadLeft(3, '0');
                            _vendaIni[scont]["nDup"] = cont.ToString().PadLeft(3, '0');
                            _vendaIni[scont]["dVenc"] = UteisForms.formataData(Convert.ToString(linha.data_vencimento));
                            // Rounded to two decimals before the comma is turned into a dot.
                            _vendaIni[scont]["vDup"] = UteisNfe.trocaCaracter(UteisNfe.Arredonda(Convert.ToString(linha.valor_documento), 2), ",", ".");
                        }
                    }
                }
                ConSql.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(" Erro :: " + ex.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosFatura : " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Writes the technical-responsible group with constant values; only the INI writes are
        /// inside the try.
        /// </summary>
        private void DadosRespTecnico()
        {
            try
            {
                _vendaIni["infRespTec"]["CNPJ"] = "00000000000000";
                _vendaIni["infRespTec"]["xContato"] = "RESPONSAVEL TECNICO EXEMPLO";
                _vendaIni["infRespTec"]["email"] = "contato@softwarehouse.example";
                _vendaIni["infRespTec"]["fone"] = "1100000000";
            }
            catch (Exception ex)
            {
                MessageBox.Show(" Erro :: " + ex.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosFatura : " + ex.Message);
                return;
            }
        }
        /// <summary>
        /// Asks the DAO, on a fresh connection, for the difference between the note's payments and
        /// rmNotaFiscal.valor_nf, so rmNotaFiscal must already be loaded. Errors are thrown on.
        /// </summary>
        private decimal CompararValorNfPagamentos(int IdNotaFiscal)
        {
            decimal diferenca = 0;

            try
            {
                using (System.Data.SqlClient.SqlConnection connection = new ConexaoSql().Open())
                {
                    diferenca = new NfSaidaPagamentoDAO(connection).CompararValorPagamentoComNf(IdNotaFiscal,
                                                rmNotaFiscal.valor_nf);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return diferenca;
        }

        /// <summary>
        /// Returns the change recorded for the note's payments, read on its own connection; errors
        /// are thrown on.
        /// </summary>
        private decimal ConsultaValorTroco(int IdNotaFiscal)
        {
            decimal valorTroco = 0;

            try
            {
                using (System.Data.SqlClient.SqlConnection connection = new ConexaoSql().Open())
                {
                    valorTroco = new NfSaidaPagamentoDAO(connection).RetornaValorTroco(IdNotaFiscal);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return valorTroco;
        }

        /// <summary>
        /// Writes one pagNNN section per payment row: the indicator and type from the payment's
        /// form code, the value balanced against the note total, any change, and card data.
        /// ConsultaValorTroco, CompararValorNfPagamentos and buscaDadosCartao each open their own
        /// connection while this one stays open.
        /// </summary>
        private void DadosDoPagamento(int IdNotaFiscal)
        {
            int i = 0;

            using (System.Data.SqlClient.SqlConnection connection = new ConexaoSql().Open())
            {
                foreach (NfSaidaPagamento linha in new NfSaidaPagamentoDAO(connection).TodosRegistros(" WHERE E.nf_saida_id = " + IdNotaFiscal.ToString(), null))
                {
                    // Overwritten right away by the row's form code; forms not in the list below
                    // become 99.
                    var FormaNfPag = "01";
                    var rsFormaPagamento = string.Format("pag{0:000}", (i + 1));
                    FormaNfPag = linha.forma_pagamento_nfe_id;
                    // Form codes 01, 04 and 17 send indPag 0; codes 02, 03, 05, 10 to 13, 15, 16,
                    // 18 and 19 send 1. Codes 03 and 04 also mark the row as a card payment for
                    // the card block below.
                    if (FormaNfPag == "01")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "0";
                    }
                    else if (FormaNfPag == "02")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else if (FormaNfPag == "03")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                        linha.Cartao = "S";
                    }
                    else if (FormaNfPag == "04")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "0";
                        linha.Cartao = "S";
                    }
                    else if (FormaNfPag == "05")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else if (FormaNfPag == "10")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else if (FormaNfPag == "11")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else if (FormaNfPag == "12")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else if (FormaNfPag == "13")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else if (FormaNfPag == "15")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else if (FormaNfPag == "16")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else if (FormaNfPag == "17")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "0";
                    }
                    else if (FormaNfPag == "18")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else if (FormaNfPag == "19")
                    {
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }
                    else
                    {
                        // An unknown code is sent as form 99 with indPag 1.
                        FormaNfPag = "99";
                        _vendaIni[rsFormaPagamento]["indPag"] = "1";
                    }

                    // A payment without an internal form, and any payment on a finNFe 4 note, is
                    // sent as form 90, overriding the mapping above.
                    if (linha.forma_pagamento_id == 0)
                    {
                        FormaNfPag = "90";
                    }

                    if (rmNotaFiscal.finNFe == "4")
                    {
                        FormaNfPag = "90";
                    }

                    // Starts from the stored payment value; the adjustments below change only what
                    // is written to the INI, not the database.
                    var vValorPag = linha.valor;
                    // Outside GO, a form-90 payment is sent with a value of zero.
                    if ((UteisEmpresa.Estado != "GO") && (FormaNfPag == "90"))
                    {
                        vValorPag = 0;
                    }
                    // Realiza os tratamento do troco      
                    if ((i == 0) && (ConsultaValorTroco(IdNotaFiscal) == 0))
                    {
                        // Only the first row is balanced, and only when no change is recorded: the
                        // difference from the DAO is subtracted and the result rounded to two
                        // decimals. If the DAO returns 0.05, a first payment of 100.00 goes out as
                        // 99.95. ConsultaValorTroco is not called for later rows because the i ==
                        // 0 test comes first.
                        var vDiferenca = CompararValorNfPagamentos(IdNotaFiscal);
                        if (vDiferenca != 0)
                        {
                            UteisForms.ArquivoLog(ArquivoNotasErro, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " erro troco : valor nf:" + rmNotaFiscal.valor_nf.ToString()
                                + " - troco: " + linha.Troco.ToString() + "  - dif. :" + vDiferenca.ToString());
                        }
                        vValorPag = UteisForms.ArredonaDecimal(vValorPag - vDiferenca, 2);
                    }

                    _vendaIni[rsFormaPagamento]["tPag"] = FormaNfPag;
                    // N2 uses the current culture, so the text may carry thousands separators,
                    // such as 1,234.50 or 1.234,50.
                    _vendaIni[rsFormaPagamento]["vPag"] = vValorPag.ToString("N2");

                    // When the row records change, the difference is added to the change instead:
                    // change of 5.00 with a difference of 0.10 is sent as 5.10.
                    if (linha.Troco > 0)
                    {
                        var vDiferenca = CompararValorNfPagamentos(IdNotaFiscal);
                        if (vDiferenca != 0)
                        {
                            UteisForms.ArquivoLog(ArquivoNotasErro, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " erro troco : valor nf:" + rmNotaFiscal.valor_nf.ToString()
                                + " - troco: " + linha.Troco.ToString() + "  - dif. :" + vDiferenca.ToString());
                        }
                        linha.Troco = UteisForms.ArredonaDecimal(linha.Troco + vDiferenca, 2);
                        _vendaIni[rsFormaPagamento]["vTroco"] = linha.Troco.ToString("N2");
                    }
                    // Fim Troco

                    // Verifica se é Cartão
                    if (linha.Cartao == "S")
                    {
                        // buscaDadosCartao swallows errors and leaves rmDadosCartao null after a
                        // failed lookup, so no earlier payment's card data is sent.
                        buscaDadosCartao(IdNotaFiscal, linha.forma_pagamento_id);
                        var vTbandeira = "";
                        if (rmDadosCartao != null)
                        {
                            // Card payments are always sent with indPag 1 and tpIntegra 2,
                            // overriding the indicator set from the form code, so a debit card
                            // payment also ends with 1.
                            _vendaIni[rsFormaPagamento]["indPag"] = "1";
                            _vendaIni[rsFormaPagamento]["tpIntegra"] = "2";
                            _vendaIni[rsFormaPagamento]["CNPJ"] = rmDadosCartao.Cnpj;
                            // The stored brand number is padded to two digits while it is below
                            // 28, so 3 gives 03; 28 and above give 99.
                            if (rmDadosCartao.bandeira_nfe_id < 28)
                            {
                                vTbandeira = rmDadosCartao.bandeira_nfe_id.ToString().PadLeft(2, '0');
                            }
                            else
                            {
                                vTbandeira = "99";
                            }
                            _vendaIni[rsFormaPagamento]["tBand"] = vTbandeira;
                            _vendaIni[rsFormaPagamento]["cAut"] = rmDadosCartao.Nsu;
                        }
                        else
                        {
                            // Without card data the payment still gets the card group, with brand
                            // 99 and authorization 000000.
                            _vendaIni[rsFormaPagamento]["indPag"] = "1";
                            _vendaIni[rsFormaPagamento]["tpIntegra"] = "2";
                            vTbandeira = "99";
                            _vendaIni[rsFormaPagamento]["tBand"] = vTbandeira;
                            _vendaIni[rsFormaPagamento]["cAut"] = "000000";
                        }
                    }
                    //Fim Cartão
                    i++;
                }
            }
        }
        /// <summary>
        /// Loads the static rmTransportador; on error it shows a message and leaves it null, so no
        /// earlier note's carrier is written.
        /// </summary>
        private void CarregaTransportador(int IdNotaFiscal)
        {
            try
            {
                ConexaoSql ConSql = new ConexaoSql();

                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    // Reads the carrier row on its own connection; if the DAO returns null,
                    // DadosTransporte writes only the freight mode.
                    rmTransportador = new NfSaidaTransportadorDao(Con).LocalizarRegistro(IdNotaFiscal);
                }
                ConSql.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(" Erro :: " + ex.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "CarregaTransportador : " + ex.Message);
                rmTransportador = null;
                return;
            }
        }
        /// <summary>
        /// Writes the freight mode from the note and, when a carrier row and its person record are
        /// found, the carrier and one Volume001 section. The carrier's own fields need a non-zero
        /// transportador_id, while the volume data is written whenever the person lookup returns a
        /// record. Errors are shown and logged, not thrown.
        /// </summary>
        private void DadosTransporte(int IdNotaFiscal)
        {
            // Written first, so the freight mode is present even when the carrier lookup fails.
            _vendaIni["Transportador"]["modFrete"] = rmNotaFiscal.tipo_frete;
            CarregaTransportador(IdNotaFiscal);
            try
            {
                ConexaoSql ConSql = new ConexaoSql();
                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    var rmPessoaDAO = new PessoaDAO(Con);
                    Pessoa rmTRansp = null;

                    if (rmTransportador != null)
                    {
                        // The carrier is looked up as a person by transportador_id on this
                        // connection.
                        rmTRansp = rmPessoaDAO.LocalizarRegistro(rmTransportador.transportador_id);
                        if (rmTRansp != null)
                        {
                            if (rmTransportador.transportador_id != 0)
                            {
                                // The ICMS-retention fields are sent as zeros, and CFOP, cMunFG,
                                // RNTC, vagao and balsa as empty.
                                _vendaIni["Transportador"]["CNPJCPF"] = rmTRansp.DocumentoPessoa.cpfCnpj;
                                _vendaIni["Transportador"]["xNome"] = UteisForms.removeCaracteresEspeciais(rmTRansp.nome_pessoa);
                                _vendaIni["Transportador"]["IE"] = rmTRansp.DocumentoPessoa.ie;
                                _vendaIni["Transportador"]["xEnder"] = UteisForms.removeCaracteresEspeciais(rmTRansp.EnderecoPessoa.logradouro);
                                _vendaIni["Transportador"]["xMun"] = UteisForms.removeCaracteresEspeciais(rmTRansp.EnderecoPessoa.Cidade);
                                _vendaIni["Transportador"]["UF"] = rmTRansp.EnderecoPessoa.Estado;
                                _vendaIni["Transportador"]["vServ"] = "0";
                                _vendaIni["Transportador"]["vBCRet"] = "0";
                                _vendaIni["Transportador"]["pICMSRet"] = "0";
                                _vendaIni["Transportador"]["vICMSRet"] = "0";
                                _vendaIni["Transportador"]["vBCRet"] = "0";
                                _vendaIni["Transportador"]["pICMSRet"] = "0";
                                _vendaIni["Transportador"]["CFOP"] = "";
                                _vendaIni["Transportador"]["cMunFG"] = "";
                                _vendaIni["Transportador"]["Placa"] = rmTransportador.placa;
                                _vendaIni["Transportador"]["UFPlaca"] = rmTransportador.uf_placa;
                                _vendaIni["Transportador"]["RNTC"] = "";
                                _vendaIni["Transportador"]["vagao"] = "";
                                _vendaIni["Transportador"]["balsa"] = "";
                            }
                            _vendaIni["Volume001"]["esp"] = rmTransportador.esp;
                            _vendaIni["Volume001"]["qVol"] = rmTransportador.qvol.ToString();
                            _vendaIni["Volume001"]["Marca"] = rmTransportador.marca.ToString();
                            _vendaIni["Volume001"]["nVol"] = rmTransportador.vol.ToString();
                            // Weights use three decimals with the comma turned into a dot, so 12,5
                            // becomes 12.500.
                            _vendaIni["Volume001"]["pesoL"] = UteisNfe.trocaCaracter(rmTransportador.peso_liquido.ToString("####0.000"), ",", ".");
                            _vendaIni["Volume001"]["pesoB"] = UteisNfe.trocaCaracter(rmTransportador.peso_bruto.ToString("####0.000"), ",", ".");
                        }
                        ConSql.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(" Erro :: " + ex.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosTransporte : " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Writes the Total section from the note header plus the desoneration total and FCP flags
        /// left by DadosDoItem, so it must run after that method. Values use N2 in the current
        /// culture, while some fixed zeros are written as 0,00 and one as 0.00.
        /// </summary>
        private void DadosDoTotalizador()
        {
            _vendaIni["Total"]["vBC"] = rmNotaFiscal.base_icms.ToString("N2");
            _vendaIni["Total"]["vICMS"] = rmNotaFiscal.valor_icms.ToString("N2");
            _vendaIni["Total"]["vICMSDeson"] = vTotalValorICMSDeson.ToString("N2");
            _vendaIni["Total"]["vBCST"] = rmNotaFiscal.base_icms_st.ToString("N2");
            _vendaIni["Total"]["vST"] = rmNotaFiscal.valor_icms_st.ToString("N2");
            _vendaIni["Total"]["vProd"] = rmNotaFiscal.valor_produtos.ToString("N2");
            _vendaIni["Total"]["vFrete"] = rmNotaFiscal.valor_frete.ToString("N2");
            _vendaIni["Total"]["vSeg"] = rmNotaFiscal.valor_seguro.ToString("N2");
            _vendaIni["Total"]["vDesc"] = rmNotaFiscal.valor_desconto.ToString("N2");
            // No item carries an import tax (II) group, so its total is zero.
            _vendaIni["Total"]["vII"] = "0,00";

            // For return notes, setting 0 reports IPI as vIPI and setting 1 as vIPIDevol; setting
            // 1 also keeps the value in TotalIpiDevol for the text in DadosAdicionais. Any other
            // setting writes neither key and leaves TotalIpiDevol as it was. Other notes always
            // use vIPI.
            if (rmNotaFiscal.finNFe == "4")
            {
                if (ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "0")
                {
                    _vendaIni["Total"]["vIPI"] = rmNotaFiscal.valor_ipi.ToString("N2");
                    _vendaIni["Total"]["vIPIDevol"] = "0,00";
                    TotalIpiDevol = 0;
                }
                else
                {
                    if (ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "1")
                    {
                        _vendaIni["Total"]["vIPI"] = "0,00";
                        _vendaIni["Total"]["vIPIDevol"] = rmNotaFiscal.valor_ipi.ToString("N2");
                        TotalIpiDevol = rmNotaFiscal.valor_ipi;
                    }
                }
            }
            else
            {
                _vendaIni["Total"]["vIPI"] = rmNotaFiscal.valor_ipi.ToString("N2");
                _vendaIni["Total"]["vIPIDevol"] = "0,00";
                TotalIpiDevol = 0;
            }

            _vendaIni["Total"]["vPIS"] = rmNotaFiscal.valor_pis.ToString("N2");
            _vendaIni["Total"]["vCOFINS"] = rmNotaFiscal.valor_cofins.ToString("N2");
            _vendaIni["Total"]["vOutro"] = rmNotaFiscal.valor_despesas.ToString("N2");
            _vendaIni["Total"]["vNF"] = rmNotaFiscal.valor_nf.ToString("N2");
            _vendaIni["Total"]["vTotTrib"] = "";
            _vendaIni["Total"]["vFCP"] = rmNotaFiscal.valor_fcp.ToString("N2");
            _vendaIni["Total"]["vFCPST"] = rmNotaFiscal.valor_fcp_st.ToString("N2");
            _vendaIni["Total"]["vFCPSTRet"] = "0.00";
            // vFCPUFDest carries the note value when either flag is set. MostrarFCP2 writes it
            // again and also controls the destination and sender ICMS values.
            if (MostrarFCP1)
            {
                _vendaIni["Total"]["vFCPUFDest"] = rmNotaFiscal.FCPUFDest.ToString("N2");
            }
            else
            {
                _vendaIni["Total"]["vFCPUFDest"] = "0,00";
            }

            if (MostrarFCP2)
            {
                _vendaIni["Total"]["vFCPUFDest"] = rmNotaFiscal.FCPUFDest.ToString("N2");
                _vendaIni["Total"]["vICMSUFDest"] = rmNotaFiscal.ICMSUFDest.ToString("N2");
                _vendaIni["Total"]["vICMSUFRemet"] = rmNotaFiscal.ICMSUFRemet.ToString("N2");
            }
            else
            {
                _vendaIni["Total"]["vICMSUFDest"] = "0,00";
                _vendaIni["Total"]["vICMSUFRemet"] = "0,00";
            }
        }

        /// <summary>
        /// Writes the item sections of the NF-e INI in numero_item order: product data, then ICMS
        /// under CST for a regime-3 CRT or under CSOSN otherwise, then PIS, COFINS, IPI, ANP fuel
        /// data and the ICMS share group. It accumulates the desoneration total, the Simples credit
        /// base and the FCP flags used by the totals and additional-data steps. Two product lookups
        /// per item each open their own connection.
        /// </summary>
        private void DadosDoItem(int IdNotaFiscal)
        {
            var cont = 0;
            vBaseICMSSimples = 0;
            // PartilhaICMS turns "S" when any item has an ICMS share; DadosAdicionais reads it.
            PartilhaICMS = "N";

            using (System.Data.SqlClient.SqlConnection connection = new ConexaoSql().Open())
            {
                foreach (NfSaidaItens linha in new NfSaidaItensDAO(connection).TodosRegistros(" WHERE NS.nf_saida_id = " + IdNotaFiscal.ToString() + " ORDER BY NS.numero_item "))
                {
                    {
                        string EANs = "";
                        string gtin = "";

                        // A code passing either GTIN check is sent; anything else is sent as SEM
                        // GTIN, both as cEAN and as cEANTrib.
                        if (UteisNfe.ValidadaGTIN(linha.EAN))
                        {
                            EANs = linha.EAN;
                        }
                        else if (UteisNfe.ValidaEAN_EX(linha.EAN))
                        {
                            EANs = linha.EAN;
                        }
                        else
                        {
                            EANs = "";
                        }

                        if (EANs != "")
                        {
                            gtin = EANs;
                        }
                        else
                        {
                            gtin = "SEM GTIN";
                        }

                        // All section names share the item number, so the first item writes
                        // Produto001, ICMS001, PIS001, COFINS001, IPI001 and so on.
                        var ProcItem = string.Format("Produto{0:000}", (cont + 1));
                        var CstIcmsItem = string.Format("ICMS{0:000}", (cont + 1));
                        var CstPisItem = string.Format("PIS{0:000}", (cont + 1));
                        var CstCofinsItem = string.Format("COFINS{0:000}", (cont + 1));
                        var CstIpiItem = string.Format("IPI{0:000}", (cont + 1));
                        var CstIcmsUfDestItem = string.Format("ICMSUFDEST{0:000}", (cont + 1));
                        var CombItem = string.Format("Combustivel{0:000}", (cont + 1));
                        var EncItem = string.Format("encerrante{0:000}", (cont + 1));

                        _vendaIni[ProcItem]["CFOP"] = linha.cfop;
                        // cBenef is sent only for emitters in these states. In GO, a CST 090 item
                        // is forced to SEM CBENEF and its benefit is cleared, which also blocks
                        // the desoneration group later. Otherwise the benefit is sent for CFOPs
                        // starting with 5 or 6 but not 52 or 62: 5102 sends it, while 5202 and
                        // 1102 do not. cfop must have at least two characters.
                        if (UteisEmpresa.Estado == "RJ" || UteisEmpresa.Estado == "PR" || UteisEmpresa.Estado == "RS" || UteisEmpresa.Estado == "DF" || UteisEmpresa.Estado == "GO")
                        {
                            if (linha.cst == "090")
                            {
                                if (UteisEmpresa.Estado == "GO")
                                {
                                    _vendaIni[ProcItem]["cBenef"] = "SEM CBENEF";
                                    linha.cbenef = "";
                                }
                            }

                            if (linha.cbenef != "")
                            {
                                if (linha.cfop.Substring(0, 2) != "52" && linha.cfop.Substring(0, 2) != "62")
                                {
                                    if (linha.cfop.Substring(0, 1) == "5" || linha.cfop.Substring(0, 1) == "6")
                                    {
                                        _vendaIni[ProcItem]["cBenef"] = linha.cbenef;
                                    }
                                }
                            }
                        }
                        _vendaIni[ProcItem]["Codigo"] = linha.produto_id.ToString();
                        // cEAN and cEANTrib carry the same code.
                        _vendaIni[ProcItem]["cEAN"] = gtin;
                        _vendaIni[ProcItem]["CEST"] = linha.Cest;
                        _vendaIni[ProcItem]["Descricao"] = linha.NomeProduto;
                        _vendaIni[ProcItem]["NCM"] = linha.Ncm;
                        _vendaIni[ProcItem]["Unidade"] = linha.Unidade;
                        // Quantity goes with four decimals and unit price with ten, both in the
                        // current culture. The taxable unit and quantity copy the commercial ones
                        // unless the ANP rule below replaces them.
                        _vendaIni[ProcItem]["Quantidade"] = linha.quantidade.ToString("N4");
                        _vendaIni[ProcItem]["ValorUnitario"] = linha.preco_venda.ToString("N10");
                        _vendaIni[ProcItem]["ValorTotal"] = linha.valor_total.ToString("N2");
                        _vendaIni[ProcItem]["ValorDesconto"] = linha.valor_desconto.ToString("N2");
                        _vendaIni[ProcItem]["vFrete"] = linha.valor_frete.ToString("N2");
                        _vendaIni[ProcItem]["vSeg"] = linha.valor_seguro.ToString("N2");
                        _vendaIni[ProcItem]["vOutro"] = linha.valor_despesas.ToString("N2");
                        // Every item is sent with indEscala S and an empty manufacturer CNPJ.
                        _vendaIni[ProcItem]["indEscala"] = "S";
                        _vendaIni[ProcItem]["CNPJFab"] = "";
                        _vendaIni[ProcItem]["uTrib"] = linha.Unidade;
                        _vendaIni[ProcItem]["qTrib"] = linha.quantidade.ToString("N4");
                        _vendaIni[ProcItem]["xPed"] = linha.numero_pedido;
                        _vendaIni[ProcItem]["cEANTrib"] = gtin;

                        // On finNFe 2 notes the items are marked as not adding to the total; on
                        // all other notes they add.
                        if (rmNotaFiscal.finNFe == "2")
                        {
                            _vendaIni[ProcItem]["indTot"] = "0";
                        }
                        else
                        {
                            _vendaIni[ProcItem]["indTot"] = "1";
                        }

                        // The returned-IPI percentage and value go on the product only for return
                        // notes configured to report IPI as returned.
                        if (linha.percentual_ipi > 0)
                        {
                            if (rmNotaFiscal.finNFe == "4")
                            {
                                if (ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "1")
                                {
                                    _vendaIni[ProcItem]["pDevol"] = linha.percentual_ipi.ToString("N2");
                                    _vendaIni[ProcItem]["vIPIDevol "] = linha.valor_ipi.ToString("N2");
                                }
                            }
                        }

                        // GetPesoValue never returns zero, which keeps the division further down
                        // defined.
                        var codigoAnp = GetCodAnp(linha.produto_id);
                        var pesoValue = GetPesoValue(linha.produto_id);
                        // Fuel data is sent only for products with an ANP code, on CFOPs starting
                        // with 5 or 6, not on 5929 or 6929 except in GO, and never on return
                        // notes.
                        if (codigoAnp != "")
                        {
                            if ((linha.cfop.Substring(0, 1) == "5") || (linha.cfop.Substring(0, 1) == "6"))
                            {
                                if (((linha.cfop != "5929") && (linha.cfop != "6929")) || (UteisEmpresa.Estado == "GO"))
                                {
                                    if (rmNotaFiscal.finNFe != "4")
                                    {
                                        var descricaoAnp = GetDescricaoAnp(codigoAnp);
                                        _vendaIni[CombItem]["cProdANP"] = codigoAnp.Trim();
                                        _vendaIni[CombItem]["descANP"] = descricaoAnp.Trim();
                                        _vendaIni[CombItem]["pMixGN"] = "";
                                        _vendaIni[CombItem]["CODIF"] = "";
                                        _vendaIni[CombItem]["qTemp"] = "";
                                        _vendaIni[CombItem]["UFCons"] = UteisEmpresa.Estado;
                                        _vendaIni[CombItem]["pGNi"] = "";
                                        _vendaIni[CombItem]["qBCprod"] = "";
                                        _vendaIni[CombItem]["vAliqProd "] = "";
                                        _vendaIni[CombItem]["vCIDE "] = "";
                                        // CFOPs 5656 and 5667 also get an encerrante section with
                                        // constant pump, nozzle, tank and reading values.
                                        if ((linha.cfop == "5656") || (linha.cfop == "5667"))
                                        {
                                            _vendaIni[EncItem]["nBico"] = "001";
                                            _vendaIni[EncItem]["nBomba"] = "001";
                                            _vendaIni[EncItem]["nTanque"] = "001";
                                            _vendaIni[EncItem]["vEncIni"] = "1";
                                            _vendaIni[EncItem]["vEncFin"] = "2";
                                        }

                                        // For this ANP code the taxable unit becomes Kg, qTrib is
                                        // weight times quantity and vUnTrib is price over weight.
                                        // With a weight of 13, a quantity of 2 and a price of 100,
                                        // qTrib is 26 and vUnTrib about 7.6923. The N4 and N10
                                        // text round-trips through decimal.Parse, so quantity and
                                        // price are rounded first, and the parse depends on the
                                        // current culture.
                                        if (codigoAnp == "210203001")
                                        {
                                            _vendaIni[CombItem]["pGLP"] = "60,00";
                                            _vendaIni[CombItem]["pGNn"] = "40,00";
                                            _vendaIni[CombItem]["vPart"] = "10,00";
                                            _vendaIni[ProcItem]["uTrib"] = "Kg";
                                            _vendaIni[ProcItem]["qTrib"] = (pesoValue * decimal.Parse(linha.quantidade.ToString("N4"))).ToString();
                                            _vendaIni[ProcItem]["vUnTrib"] = (decimal.Parse(linha.preco_venda.ToString("N10")) / pesoValue).ToString();
                                        }
                                    }
                                }
                            }
                        }

                        // RetornaCRT can give 3 for a Simples emitter on a return note, so such
                        // notes take this CST branch.
                        if (RetornaCRT().Equals("3"))
                        {
                            // The stored three-digit CST is sent without its leading zero; any CST
                            // not listed, such as 000, is sent as 00.
                            if (linha.cst == "010")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("10");
                            }
                            else if (linha.cst == "020")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("20");
                            }
                            else if (linha.cst == "040")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("40");
                            }
                            else if (linha.cst == "041")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("41");
                            }
                            else if (linha.cst == "051")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("51");
                            }
                            else if (linha.cst == "060")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("60");
                                // For CST 060 and 061 in MG and SP, the retained-ST fields are
                                // sent as zeros.
                                if ((UteisEmpresa.Estado == "MG") || (UteisEmpresa.Estado == "SP"))
                                {
                                    _vendaIni[CstIcmsItem]["vBCSTRet"] = ("0,00");
                                    _vendaIni[CstIcmsItem]["pST"] = ("0,0000");
                                    _vendaIni[CstIcmsItem]["vICMSSubstituto"] = ("0,00");
                                    _vendaIni[CstIcmsItem]["vICMSSTRet"] = ("0,00");
                                }
                            }
                            else if (linha.cst == "061")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("61");
                                if ((UteisEmpresa.Estado == "MG") || (UteisEmpresa.Estado == "SP"))
                                {
                                    _vendaIni[CstIcmsItem]["vBCSTRet"] = ("0,00");
                                    _vendaIni[CstIcmsItem]["pST"] = ("0,0000");
                                    _vendaIni[CstIcmsItem]["vICMSSubstituto"] = ("0,00");
                                    _vendaIni[CstIcmsItem]["vICMSSTRet"] = ("0,00");
                                }
                            }

                            else if (linha.cst == "070")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("70");
                            }
                            else if (linha.cst == "090")
                            {
                                // Clearing cbenef here makes the desoneration test below fail for
                                // GO items with CST 090.
                                if (UteisEmpresa.Estado == "GO")
                                {
                                    linha.cbenef = "";
                                }
                                _vendaIni[CstIcmsItem]["CST"] = ("90");
                            }
                            else
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("00");
                            }

                            // Origin comes from the item; modBC and both ST modalities are fixed
                            // values.
                            _vendaIni[CstIcmsItem]["Origem"] = linha.orig_N11;
                            _vendaIni[CstIcmsItem]["modBC"] = ("3");
                            _vendaIni[CstIcmsItem]["ValorBase"] = linha.base_calc_icms.ToString("N2");
                            _vendaIni[CstIcmsItem]["Aliquota"] = linha.aliquota_icms_debito.ToString("N2");
                            _vendaIni[CstIcmsItem]["Valor"] = linha.valor_icms.ToString("N2");
                            _vendaIni[CstIcmsItem]["pCredSN"] = "0,00";
                            _vendaIni[CstIcmsItem]["vCredICMSSN"] = "0,00";
                            _vendaIni[CstIcmsItem]["ModalidadeST"] = "4";
                            _vendaIni[CstIcmsItem]["ValorBaseST"] = linha.base_calc_icms_st.ToString("N2");
                            _vendaIni[CstIcmsItem]["AliquotaST"] = linha.aliquota_icms_st_debito.ToString("N2");
                            _vendaIni[CstIcmsItem]["ValorST"] = linha.valor_icms_st.ToString("N2");
                            // The base reduction is sent with four decimals in this branch.
                            _vendaIni[CstIcmsItem]["PercentualReducao"] = linha.reducao_base_caulculo.ToString("N4");
                            _vendaIni[CstIcmsItem]["modBCST"] = "4";
                            _vendaIni[CstIcmsItem]["pMVAST"] = linha.mva.ToString("N4");
                            _vendaIni[CstIcmsItem]["pRedBCST"] = "";
                            _vendaIni[CstIcmsItem]["vBCST"] = linha.base_calc_icms_st.ToString("N4");
                            _vendaIni[CstIcmsItem]["pICMSST"] = linha.aliquota_icms_st_debito.ToString("N4");
                            _vendaIni[CstIcmsItem]["vICMSST"] = linha.valor_icms_st.ToString("N4");

                            // Desoneration applies to CST 020 and 040 items that have a benefit
                            // code, a CFOP starting with 5 but not 52, and a positive rate. The
                            // value is rate × (total − discount + expenses) / 100, so a rate of 12
                            // on 200 with 20 off gives 21.60. That amount, rounded to two
                            // decimals, is added to vTotalValorICMSDeson.
                            if ((linha.cbenef != "") && (linha.cfop.Substring(0, 2) != "52") && (linha.cfop.Substring(0, 1) == "5") && (linha.aliquota_icms_desoneracao > 0))
                            {
                                if ((linha.cst == "020") || (linha.cst == "040"))
                                {
                                    decimal valorDesonerado = 0;
                                    valorDesonerado = linha.aliquota_icms_desoneracao * (linha.valor_total - linha.valor_desconto + linha.valor_despesas) / 100;
                                    _vendaIni[CstIcmsItem]["vICMSDeson"] = valorDesonerado.ToString("N2");
                                    _vendaIni[CstIcmsItem]["motDesICMS"] = linha.motivo_desoneracao;
                                    vTotalValorICMSDeson = vTotalValorICMSDeson + UteisForms.ArredonaDecimal(valorDesonerado, 2);
                                }
                            }

                            // For CST 051 the operation ICMS is base × rate / 100, so 1000 at 18
                            // gives 180.0000; the deferral percentage and value come from the
                            // item.
                            if (linha.cst == "051")
                            {
                                var vICMSOp = linha.base_calc_icms * linha.aliquota_icms_debito / 100;
                                _vendaIni[CstIcmsItem]["vICMSOp"] = vICMSOp.ToString("N4");
                                _vendaIni[CstIcmsItem]["pDif"] = linha.percentual_diferimento_icms.ToString("N4");
                                _vendaIni[CstIcmsItem]["vICMSDif"] = linha.valor_diferimento_icms.ToString("N4");
                            }
                           
                            // An item with FCP sets MostrarFCP1 so the totals send the note's FCP
                            // destination value; its FCP base is total minus discount.
                            if (linha.valor_fcp > 0)
                            {
                                MostrarFCP1 = true;
                                _vendaIni[CstIcmsItem]["vBCFCP"] = (linha.valor_total - linha.valor_desconto).ToString("N2");
                                _vendaIni[CstIcmsItem]["pFCP"] = linha.aliquota_FCP.ToString("N2");
                                _vendaIni[CstIcmsItem]["vFCP"] = linha.valor_fcp.ToString("N2");
                            }
                            else
                            {
                                _vendaIni[CstIcmsItem]["vBCFCP"] = "0,00";
                            }

                            // The FCP-ST group is sent only when the item has an FCP-ST base.
                            if (linha.base_FCP_ST > 0)
                            {
                                _vendaIni[CstIcmsItem]["vBCFCPST"] = linha.base_FCP_ST.ToString("N2");
                                _vendaIni[CstIcmsItem]["pFCPST"] = linha.aliquota_FCP_ST.ToString("N2");
                                _vendaIni[CstIcmsItem]["vFCPST"] = linha.valor_FCP_ST.ToString("N2");
                            }
                            /////////////// PIS ///////////////
                            _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                            // PIS and COFINS share the CST from cst_pis_cofins, each with the
                            // item's own base, rate and value.
                            _vendaIni[CstPisItem]["ValorBase"] = linha.base_pis.ToString("N2");
                            _vendaIni[CstPisItem]["Aliquota"] = linha.aliquota_pis.ToString("N2");
                            _vendaIni[CstPisItem]["Valor"] = linha.valor_pis.ToString("N2");
                            /////////////// FIM PIS ///////////////
                            /////////////// COFINS ///////////////
                            _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                            _vendaIni[CstCofinsItem]["ValorBase"] = linha.base_cofins.ToString("N2");
                            _vendaIni[CstCofinsItem]["Aliquota"] = linha.aliquota_cofins.ToString("N2");
                            _vendaIni[CstCofinsItem]["Valor"] = linha.valor_cofins.ToString("N2");
                            /////////////// FIM COFINS ///////////////
                            /////////////// IPI ///////////////
                            if (rmNotaFiscal.modelo == "55")
                            {
                                // IPI for model 55 on CFOPs not starting with 1 or 2: CST 50 with
                                // base, rate and value when the item has an IPI percentage,
                                // otherwise CST 99 with a unit quantity of 1 and the value per
                                // unit. Return notes that report IPI as returned send zeros. CFOPs
                                // starting with 1 or 2, and all other models, get CST 53 with
                                // zeros.
                                if (linha.cfop.Substring(0, 1) != "1" && linha.cfop.Substring(0, 1) != "2")
                                {
                                    _vendaIni[CstIpiItem]["CST"] = "99";
                                    _vendaIni[CstIpiItem]["clEnq"] = "";
                                    _vendaIni[CstIpiItem]["CNPJProd"] = "";
                                    _vendaIni[CstIpiItem]["cSelo"] = "";
                                    _vendaIni[CstIpiItem]["qSelo"] = "";
                                    _vendaIni[CstIpiItem]["cEnq"] = "999";
                                    _vendaIni[CstIpiItem]["vBC"] = "";

                                    if (linha.percentual_ipi > 0)
                                    {
                                        _vendaIni[CstIpiItem]["CST"] = "50";
                                        _vendaIni[CstIpiItem]["cEnq"] = "999";
                                        // The IPI base written here is the item's ICMS base.
                                        _vendaIni[CstIpiItem]["vBC"] = linha.base_calc_icms.ToString("N2");
                                        _vendaIni[CstIpiItem]["pIPI"] = UteisForms.ArredonaDecimal(linha.percentual_ipi, 4).ToString("N4");
                                        _vendaIni[CstIpiItem]["vIPI"] = linha.valor_ipi.ToString("N2");
                                    }
                                    else
                                    {
                                        _vendaIni[CstIpiItem]["qUnid"] = "1.0000";
                                        _vendaIni[CstIpiItem]["vUnid"] = linha.valor_ipi.ToString("N2");
                                        _vendaIni[CstIpiItem]["pIPI"] = "";
                                        _vendaIni[CstIpiItem]["vIPI"] = linha.valor_ipi.ToString("N2");
                                    }
                                    if (rmNotaFiscal.finNFe == "4")
                                    {
                                        if (ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "1")
                                        {
                                            _vendaIni[CstIpiItem]["vUnid"] = "0,00";
                                            _vendaIni[CstIpiItem]["pIPI"] = "";
                                            _vendaIni[CstIpiItem]["vIPI"] = "0,00";
                                        }
                                    }
                                }
                                else
                                {
                                    _vendaIni[CstIpiItem]["CST"] = "53";
                                    _vendaIni[CstIpiItem]["ValorBase"] = "0,00";
                                    _vendaIni[CstIpiItem]["Aliquota"] = "0,00";
                                    _vendaIni[CstIpiItem]["Valor"] = "0,00";
                                }
                            }
                            else
                            {
                                _vendaIni[CstIpiItem]["CST"] = "53";
                                _vendaIni[CstIpiItem]["ValorBase"] = "0,00";
                                _vendaIni[CstIpiItem]["Aliquota"] = "0,00";
                                _vendaIni[CstIpiItem]["Valor"] = "0,00";
                            }
                            /////////////// FIM IPI ///////////////
                            /////////////// ICMSPart ///////////////
                            if (linha.aliquota_FCP > 0 && linha.valor_icms_dest > 0)
                            {
                                // The ICMS share group needs both an FCP rate and a destination
                                // ICMS value. The interstate rate comes from configuration rounded
                                // to two decimals, and both destination bases are total minus
                                // discount.
                                MostrarFCP2 = true;
                                var vAliqICMSInter = Convert.ToDecimal(ConfiguracaoSistema.AliquotaInterEstadual);
                                _vendaIni[CstIcmsUfDestItem]["vBCUFDest"] = (linha.valor_total - linha.valor_desconto).ToString("N2");
                                _vendaIni[CstIcmsUfDestItem]["pICMSUFDest"] = linha.aliquota_icms_dest.ToString("N2");
                                _vendaIni[CstIcmsUfDestItem]["pICMSInter"] = decimal.Round(vAliqICMSInter, 2).ToString("N2");
                                _vendaIni[CstIcmsUfDestItem]["pICMSInterPart"] = linha.pICMSInterPart.ToString("N2");
                                _vendaIni[CstIcmsUfDestItem]["vICMSUFDest"] = linha.valor_icms_dest.ToString("N2");
                                _vendaIni[CstIcmsUfDestItem]["vICMSUFRemet"] = linha.valor_icms_rem.ToString("N2");
                                _vendaIni[CstIcmsUfDestItem]["pFCPUFDest"] = linha.aliquota_FCP.ToString("N2");
                                _vendaIni[CstIcmsUfDestItem]["vFCPUFDest"] = linha.vFCPUFDest.ToString("N2");
                                _vendaIni[CstIcmsUfDestItem]["vBCFCPUFDest"] = (linha.valor_total - linha.valor_desconto).ToString("N2");
                                PartilhaICMS = "S";
                            }
                            /////////////// FIM ICMSPart ///////////////
                        }
                        else
                        {
                            // Simples regime: CST 040 gives CSOSN 300 in RJ and GO and 400
                            // elsewhere; 041 gives 300; 051 and 090 give 900; 060 gives 500; 010
                            // gives 201. CST 061 gives CSOSN 500 in GO, but elsewhere writes CST
                            // 61 with no CSOSN.
                            if (linha.cst == "040")
                            {
                                if (UteisEmpresa.Estado == "RJ" || UteisEmpresa.Estado == "GO")
                                {
                                    _vendaIni[CstIcmsItem]["CSOSN"] = "300";
                                }
                                else
                                {
                                    _vendaIni[CstIcmsItem]["CSOSN"] = "400";
                                }
                            }
                            else if (linha.cst == "041")
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = "300";
                            }
                            else if (linha.cst == "051")
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = "900";
                            }
                            else if (linha.cst == "060")
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = "500";
                                if ((UteisEmpresa.Estado == "MG") || (UteisEmpresa.Estado == "SP"))
                                {
                                    _vendaIni[CstIcmsItem]["vBCSTRet"] = "0,00";
                                    _vendaIni[CstIcmsItem]["pST"] = "0,0000";
                                    _vendaIni[CstIcmsItem]["vICMSSubstituto"] = "0,00";
                                    _vendaIni[CstIcmsItem]["vICMSSTRet"] = "0,00";
                                }
                            }
                            else if (linha.cst == "061")
                            {
                                if (UteisEmpresa.Estado == "GO")
                                {
                                    _vendaIni[CstIcmsItem]["CSOSN"] = ("500");
                                }
                                else
                                {
                                    _vendaIni[CstIcmsItem]["CST"] = "61";
                                }

                                if ((UteisEmpresa.Estado == "MG") || (UteisEmpresa.Estado == "SP"))
                                {
                                    _vendaIni[CstIcmsItem]["vBCSTRet"] = "0,00";
                                    _vendaIni[CstIcmsItem]["pST"] = "0,0000";
                                    _vendaIni[CstIcmsItem]["vICMSSubstituto"] = "0,00";
                                    _vendaIni[CstIcmsItem]["vICMSSTRet"] = "0,00";
                                }
                            }
                            else if (linha.cst == "010")
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = "201";
                            }
                            else if (linha.cst == "090")
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = "900";
                            }
                            else if ((rmNotaFiscal.modelo == "55") && (rmNotaFiscal.indFinal == "0"))
                            {
                                // Other CSTs on a model 55 note with indFinal 0 get CSOSN 101 when
                                // a Simples rate is configured, and add total + expenses −
                                // discount to vBaseICMSSimples: 100 + 10 − 5 adds 105. Without a
                                // rate they get 102, as do all remaining items.
                                if (ConfiguracaoSistema.AliquotaICMSSimplesNacional > 0)
                                {
                                    _vendaIni[CstIcmsItem]["CSOSN"] = "101";
                                    vBaseICMSSimples = vBaseICMSSimples + ((linha.valor_total + linha.valor_despesas) - linha.valor_desconto);
                                }
                                else
                                {
                                    _vendaIni[CstIcmsItem]["CSOSN"] = "102";
                                }
                            }
                            else
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = "102";
                            }
                            // The rest of the ICMS group follows the CST branch, with the same
                            // fixed modalities.
                            _vendaIni[CstIcmsItem]["Origem"] = linha.orig_N11;
                            _vendaIni[CstIcmsItem]["modBC"] = "3";
                            _vendaIni[CstIcmsItem]["ValorBase"] = linha.base_calc_icms.ToString("N2");
                            _vendaIni[CstIcmsItem]["Aliquota"] = linha.aliquota_icms_debito.ToString("N2");
                            _vendaIni[CstIcmsItem]["Valor"] = linha.valor_icms.ToString("N2");
                            _vendaIni[CstIcmsItem]["pCredSN"] = "0,00";
                            _vendaIni[CstIcmsItem]["vCredICMSSN"] = "0,00";
                            _vendaIni[CstIcmsItem]["ModalidadeST"] = "4";
                            _vendaIni[CstIcmsItem]["ValorBaseST"] = linha.base_calc_icms_st.ToString("N2");
                            _vendaIni[CstIcmsItem]["AliquotaST"] = linha.aliquota_icms_st_debito.ToString("N2");
                            _vendaIni[CstIcmsItem]["ValorST"] = linha.valor_icms_st.ToString("N2");
                            // The reduction percentage is sent with two decimals here, not the
                            // four used in the CST branch.
                            if (linha.reducao_base_caulculo > 0)
                            {
                                _vendaIni[CstIcmsItem]["PercentualReducao"] = linha.reducao_base_caulculo.ToString("N2");
                            }
                            else
                            {
                                _vendaIni[CstIcmsItem]["PercentualReducao"] = "0,00";
                            }

                            _vendaIni[CstIcmsItem]["modBCST"] = "4";
                            _vendaIni[CstIcmsItem]["pMVAST"] = linha.mva.ToString("N4");
                            _vendaIni[CstIcmsItem]["pRedBCST"] = "";
                            _vendaIni[CstIcmsItem]["vBCST"] = linha.base_calc_icms_st.ToString("N4");
                            _vendaIni[CstIcmsItem]["pICMSST"] = linha.aliquota_icms_st_debito.ToString("N4");
                            _vendaIni[CstIcmsItem]["vICMSST"] = linha.valor_icms_st.ToString("N4");
                            if (linha.valor_fcp > 0)
                            {
                                _vendaIni[CstIcmsItem]["vBCFCP"] = (linha.valor_total - linha.valor_desconto).ToString("N2");
                                _vendaIni[CstIcmsItem]["pFCP"] = linha.aliquota_FCP.ToString("N2");
                                _vendaIni[CstIcmsItem]["vFCP"] = linha.valor_fcp.ToString("N2");
                            }
                            else
                            {
                                _vendaIni[CstIcmsItem]["vBCFCP"] = "0,00";
                            }

                            if (linha.base_FCP_ST > 0)
                            {
                                _vendaIni[CstIcmsItem]["vBCFCPST"] = linha.base_FCP_ST.ToString("N2");
                                _vendaIni[CstIcmsItem]["pFCPST"] = linha.aliquota_FCP_ST.ToString("N2");
                                _vendaIni[CstIcmsItem]["vFCPST "] = linha.valor_FCP_ST.ToString("N2");
                            }
                            // Simples items send PIS and COFINS with the item's CST but zero base,
                            // rate and value, and always send IPI as CST 53 with zeros.
                            _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                            _vendaIni[CstPisItem]["ValorBase"] = "0,00";
                            _vendaIni[CstPisItem]["Aliquota"] = "0,00";
                            _vendaIni[CstPisItem]["Valor"] = "0,00";
                            /////////////// FIM PIS ///////////////
                            /////////////// COFINS ///////////////
                            _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                            _vendaIni[CstCofinsItem]["ValorBase"] = "0,00";
                            _vendaIni[CstCofinsItem]["Aliquota"] = "0,00";
                            _vendaIni[CstCofinsItem]["Valor"] = "0,00";
                            _vendaIni[CstIpiItem]["CST"] = "53";
                            _vendaIni[CstIpiItem]["ValorBase"] = "0,00";
                            _vendaIni[CstIpiItem]["Aliquota"] = "0,00";
                            _vendaIni[CstIpiItem]["Valor"] = "0,00";
                        }
                        // Advanced once per item, so section numbers follow the query order
                        // without gaps.
                        cont++;
                    }
                }
            }

        }

        /// <summary>
        /// Cancels through the SAT handle the caller already created, using the sale XML at
        /// VENDAS\&lt;CNPJ&gt;\AD&lt;key&gt;.xml under the program folder. On the
        /// cancellation-success code it reads that XML into XMLAutorizado, prints the cancellation
        /// extract and reports success. Any other code shows a message and returns failure.
        /// Inicializar runs before the try; once inside, DesInicializar always runs.
        /// </summary>
        private RetornoEventArgs CancelaSAT_ACBr(string chave)
        {
            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] - [SAT0205] - CancelaSAT_ACBr() - Chave: " + chave);

            string nomeArquivoXML = Application.StartupPath + "\\VENDAS\\" + UteisEmpresa.Cnpj + "\\AD" + chave + ".xml";

            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] - [SAT0205] - CancelaSAT_ACBr() - nomeArquivoXML: " + nomeArquivoXML);

            SAT.Inicializar();
            try
            {
                var respCancelamento = SAT.CancelarCFe(nomeArquivoXML);
                var ret = new RetornoEventArgs { Sucesso = false, Retorno = respCancelamento.Resposta };
                var iniResposta = ACBrLib.Core.ACBrIniFile.Parse(ret.Retorno, null);

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] - [SAT0205] - CancelaSAT_ACBr() - Retorno: " + ret.Retorno);

                // In RetornaMensagemSATPorCodigo, 7000 is the cancellation-success code;
                // Convert.ToInt32 on the message path throws if the code is not numeric.
                if (iniResposta["CANCELAMENTO"]["CodigoDeRetorno"] != "7000")
                {
                    var men = "Erro na emissão do SAT ! \n" +
                        RetornaMensagemSATPorCodigo(Convert.ToInt32(iniResposta["CANCELAMENTO"]["CodigoDeRetorno"]));
                    MessageBox.Show(men,
                        "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] - [SAT0205] - CancelaSAT_ACBr() - != 7000 - Retorno: " + men);
                    return ret;
                }

                // The path of the cancellation XML comes from the reply and is used only for
                // printing.
                string nomeArquivoXMLCancelado = iniResposta["CANCELAMENTO"]["Arquivo"];

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] - [SAT0205] - CancelaSAT_ACBr() - nomeArquivoXMLCancelado: " + nomeArquivoXMLCancelado);

                XMLAutorizado = UteisForms.LerArquivoTXT(nomeArquivoXML);

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoSAT_ACBr] - [SAT0205] - CancelaSAT_ACBr() - XMLAutorizado: " + XMLAutorizado);

                // The extract is printed from the sale file and the cancellation file together,
                // before Sucesso is set.
                CarregaLibsImpressao.ACBrSAT_imp.ImprimirExtratoCancelamento(nomeArquivoXML, nomeArquivoXMLCancelado, "");

                ret.Sucesso = true;

                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirNfe : apos :atualizaChaveNfe");

                return ret;
            }
            finally
            {
                SAT.DesInicializar();
            }
        }
        /// <summary>
        /// Builds the CF-e INI text for the SAT device: terminal number, emitter, optional
        /// consumer, one item group per sale item, the tax total, one PagtoNNN section per payment,
        /// and the caller's complement. The local _vendaIni hides the field, so this build never
        /// mixes with an NF-e being assembled.
        /// </summary>
        private string ToCFeIni(int IdNotaFiscal, string CPFCNPJ, string NomeCliente, string info_complementar, DAO.NfSaidaDAO rmNfSaidaDAO)
        {
            decimal vTribFed = 0;
            ACBrLib.Core.ACBrIniFile _vendaIni = new ACBrLib.Core.ACBrIniFile();

            _vendaIni["Identificacao"]["numeroCaixa"] = ConfigFrenteCaixa.IdTerminal.ToString();

            _vendaIni["Emitente"]["CNPJ"] = UteisEmpresa.Cnpj;
            _vendaIni["Emitente"]["IE"] = UteisEmpresa.Ie;
            _vendaIni["Emitente"]["IM"] = "";
            // Document and name are sent only when given, so an anonymous sale has no consumer
            // keys.
            if (!String.IsNullOrEmpty(CPFCNPJ))
            {
                _vendaIni["Destinatario"]["CNPJCPF"] = CPFCNPJ;
            }
            if (!String.IsNullOrEmpty(NomeCliente))
            {
                _vendaIni["Destinatario"]["xNome"] = NomeCliente;
            }

            UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDoItem");

            // Runs outside any transaction; rmNotaFiscal must be loaded before the payment loop
            // calls CompararValorNfPagamentos.
            DadosNotaFiscal(IdNotaFiscal, rmNfSaidaDAO, null);
            var i = 0;
            using (System.Data.SqlClient.SqlConnection connection = new ConexaoSql().Open())
            {

                // ITENS
                foreach (NfSaidaItens linha in new NfSaidaItensDAO(connection).TodosRegistros(" WHERE NS.nf_saida_id = " + IdNotaFiscal.ToString() + " ORDER BY NS.numero_item "))
                {
                    {
                        string gtin = "";
                        string cEAN = "";
                        bool validarBarra = true;

                        // A 13-character code is checked as is. A code of 14 or more characters
                        // starting with 0 loses that digit and keeps the next 13, so
                        // 07891234567895 is checked as 7891234567895. A code of 14 or more not
                        // starting with 0 is never sent. A code goes out only if verificaDigito
                        // accepts it, and EAN must not be null.
                        if (linha.EAN.Length == 13)
                        { 
                            cEAN = linha.EAN; 
                        }

                        if (linha.EAN.Length >= 14)
                        {
                            if (linha.EAN.Substring(0, 1) == "0")
                            {
                                cEAN = linha.EAN.Substring(1, 13);
                            }
                            else
                            {
                                cEAN = linha.EAN;
                                validarBarra = false;
                            }
                        }
                        if (validarBarra == false ) { gtin = ""; } else 
                        { 
                            if (UteisNfe.verificaDigito(cEAN)) { gtin = cEAN; } 
                        }                       

                        var ProcItem = string.Format("Produto{0:000}", (i + 1));
                        var CstIcmsItem = string.Format("ICMS{0:000}", (i + 1));
                        var CstPisItem = string.Format("PIS{0:000}", (i + 1));
                        var CstCofinsItem = string.Format("COFINS{0:000}", (i + 1));
                        // The detail observation name joins ObsFiscoDet001 with the item number,
                        // so the second item writes ObsFiscoDet001002.
                        var ObsFiscoDetItem = string.Format("ObsFiscoDet001{0:000}", (i + 1));

                        // The product code is the internal product id; description, unit, NCM and
                        // CFOP come from the item.
                        _vendaIni[ProcItem]["cProd"] = linha.produto_id.ToString();
                        _vendaIni[ProcItem]["xProd"] = linha.NomeProduto;
                        _vendaIni[ProcItem]["qCom"] = linha.quantidade.ToString("N4");
                        // Unit price uses two decimals here, against ten in the NF-e item.
                        _vendaIni[ProcItem]["vUnCom"] = linha.preco_venda.ToString("N2");
                        _vendaIni[ProcItem]["cEAN"] = gtin;
                        _vendaIni[ProcItem]["uCom"] = linha.Unidade;
                        _vendaIni[ProcItem]["NCM"] = linha.Ncm;
                        _vendaIni[ProcItem]["CFOP"] = linha.cfop;
                        // The fuel flag, rounding rule A and the per-item tax value are the same
                        // fixed values for every item.
                        _vendaIni[ProcItem]["Combustivel"] = "0";
                        _vendaIni[ProcItem]["indRegra"] = "A";
                        _vendaIni[ProcItem]["vDesc"] = linha.valor_desconto.ToString("N2");
                        _vendaIni[ProcItem]["vOutro"] = linha.valor_despesas.ToString("N2");
                        _vendaIni[ProcItem]["vItem12741"] = "0";

                        var codigoAnp = GetCodAnp(linha.produto_id);
                        var pesoValue = GetPesoValue(linha.produto_id);

                        // Products with an ANP code carry it as a fiscal observation named Cod.
                        // Produto ANP.
                        if (codigoAnp != "")
                        {
                            var descricaoAnp = GetDescricaoAnp(codigoAnp);
                            _vendaIni[ObsFiscoDetItem]["xCampoDet"] = "Cod. Produto ANP";
                            _vendaIni[ObsFiscoDetItem]["xTextoDet"] = codigoAnp;
                        }

                        // Origin is fixed at 0 for every item.
                        _vendaIni[CstIcmsItem]["Origem"] = "0";
                        // The regime-3 branch maps CSTs 020, 040, 041 and 060 to their two-digit
                        // form, 061 to 90 and anything else to 00, each with PIS and COFINS rates
                        // and values. Numbers use ToString without a format, so the decimal
                        // separator follows the current culture.
                        if (RetornaCRT().Equals("3"))
                        {
                            if (linha.cst == "020")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("20");
                                // CST 020 sends the effective rate after base reduction, so a rate
                                // of 18 with a 33.33 reduction gives 18 − 5.9994 = 12.0006.
                                var aliq_icms_reduzida = linha.aliquota_icms_debito - ((linha.aliquota_icms_debito * linha.reducao_base_caulculo) / 100);
                                _vendaIni[CstIcmsItem]["pICMS"] = aliq_icms_reduzida.ToString();
                                _vendaIni[CstIcmsItem]["vICMS"] = linha.valor_icms.ToString();
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstPisItem]["pPIS"] = linha.aliquota_pis.ToString();
                                _vendaIni[CstPisItem]["vPIS"] = linha.valor_pis.ToString();
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["pCOFINS"] = linha.aliquota_cofins.ToString();
                                _vendaIni[CstCofinsItem]["vCOFINS"] = linha.valor_cofins.ToString();
                            }
                            else if (linha.cst == "040")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("40");
                                _vendaIni[CstIcmsItem]["pICMS"] = linha.aliquota_icms_debito.ToString();
                                _vendaIni[CstIcmsItem]["vICMS"] = linha.valor_icms.ToString();
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstPisItem]["pPIS"] = linha.aliquota_pis.ToString();
                                _vendaIni[CstPisItem]["vPIS"] = linha.valor_pis.ToString();
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["pCOFINS"] = linha.aliquota_cofins.ToString();
                                _vendaIni[CstCofinsItem]["vCOFINS"] = linha.valor_cofins.ToString();
                            }
                            else if (linha.cst == "041")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("41");
                                _vendaIni[CstIcmsItem]["pICMS"] = linha.aliquota_icms_debito.ToString();
                                _vendaIni[CstIcmsItem]["vICMS"] = linha.valor_icms.ToString();
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstPisItem]["pPIS"] = linha.aliquota_pis.ToString();
                                _vendaIni[CstPisItem]["vPIS"] = linha.valor_pis.ToString();
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["pCOFINS"] = linha.aliquota_cofins.ToString();
                                _vendaIni[CstCofinsItem]["vCOFINS"] = linha.valor_cofins.ToString();
                            }
                            else if (linha.cst == "060")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("60");
                                _vendaIni[CstIcmsItem]["pICMS"] = linha.aliquota_icms_debito.ToString();
                                _vendaIni[CstIcmsItem]["vICMS"] = linha.valor_icms.ToString();
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstPisItem]["pPIS"] = linha.aliquota_pis.ToString();
                                _vendaIni[CstPisItem]["vPIS"] = linha.valor_pis.ToString();
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["pCOFINS"] = linha.aliquota_cofins.ToString();
                                _vendaIni[CstCofinsItem]["vCOFINS"] = linha.valor_cofins.ToString();
                            }
                            else if (linha.cst == "061")
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("90");
                                _vendaIni[CstIcmsItem]["pICMS"] = linha.aliquota_icms_debito.ToString();
                                _vendaIni[CstIcmsItem]["vICMS"] = linha.valor_icms.ToString();
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstPisItem]["pPIS"] = linha.aliquota_pis.ToString();
                                _vendaIni[CstPisItem]["vPIS"] = linha.valor_pis.ToString();
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["pCOFINS"] = linha.aliquota_cofins.ToString();
                                _vendaIni[CstCofinsItem]["vCOFINS"] = linha.valor_cofins.ToString();
                            }
                            else
                            {
                                _vendaIni[CstIcmsItem]["CST"] = ("00");
                                _vendaIni[CstIcmsItem]["pICMS"] = linha.aliquota_icms_debito.ToString();
                                _vendaIni[CstIcmsItem]["vICMS"] = linha.valor_icms.ToString();
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstPisItem]["pPIS"] = linha.aliquota_pis.ToString();
                                _vendaIni[CstPisItem]["vPIS"] = linha.valor_pis.ToString();
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["pCOFINS"] = linha.aliquota_cofins.ToString();
                                _vendaIni[CstCofinsItem]["vCOFINS"] = linha.valor_cofins.ToString();
                            }
                        }
                        else
                        {
                            // Simples branch: CST 040 and 041 give CSOSN 300, 060 gives 500, 061
                            // gives 900 and anything else 102; PIS and COFINS get only the CST.
                            if (linha.cst == "040" || linha.cst == "041")
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = ("300");
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                            }
                            else if (linha.cst == "060")
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = ("500");
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                            }
                            else if (linha.cst == "061")
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = ("900");
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                            }
                            else
                            {
                                _vendaIni[CstIcmsItem]["CSOSN"] = ("102");
                                _vendaIni[CstPisItem]["CST"] = linha.cst_pis_cofins;
                                _vendaIni[CstCofinsItem]["CST"] = linha.cst_pis_cofins;
                            }
                        }
                        /////////////// FIM ICMS ///////////////

                        i++;
                    }
                }
            }
            // vTribFed is never increased in this method, so the approximate tax total is always
            // sent as zero formatted with N2.
            _vendaIni["Total"]["vCFeLei12741"] = vTribFed.ToString("N2");
            // VALORES
            DB.ConexaoSql ConSql = new DB.ConexaoSql();

            // The counter is reused for payments, so Pagto numbering starts again at 001.
            i = 0;
            using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
            // VALORES
            {
                // Payments are read in the order the DAO returns them for this note.
                foreach (NfSaidaPagamento linha in new NfSaidaPagamentoDAO(Con).TodosRegistros(" WHERE E.nf_saida_id = " + IdNotaFiscal.ToString(), null))
                {
                    var FormaNfPag = "01";
                    var rsFormaPagamento = string.Format("Pagto{0:000}", (i + 1));

                    // Internal payment ids map to SAT payment codes: 1 to 01, 7 to 02, 4 to 03, 5
                    // to 04, 9 to 05, 10 to 10 and 11 to 11; any other id goes as 99.
                    if (linha.forma_pagamento_id == 1) // 01 -Dinheiro
                    {
                        FormaNfPag = "01";
                    }
                    else if (linha.forma_pagamento_id == 7) // 02 -Cheque
                    {
                        FormaNfPag = "02";
                    }
                    else if (linha.forma_pagamento_id == 4) // 03 -Cartão de Crédito
                    {
                        FormaNfPag = "03";
                    }
                    else if (linha.forma_pagamento_id == 5) // 04 -Cartão de Débito
                    {
                        FormaNfPag = "04";
                    }
                    else if (linha.forma_pagamento_id == 9) // 05 -Crédito Loja
                    {
                        FormaNfPag = "05";
                    }
                    else if (linha.forma_pagamento_id == 10) // 10 -Vale Alimentação
                    {
                        FormaNfPag = "10";
                    }
                    else if (linha.forma_pagamento_id == 11) // 11 -Vale Refeição
                    {
                        FormaNfPag = "11";
                    }
                    else
                    {
                        FormaNfPag = "99";
                    }
                    var vValorPag = linha.valor;

                    // Realiza os tratamento do troco      
                    if (i == 0)
                    {
                        // Unlike the NF-e path, the first payment is always balanced here, even
                        // when change is recorded: the DAO difference is subtracted and the result
                        // rounded to two decimals. Change itself is not sent.
                        var vDiferenca = CompararValorNfPagamentos(IdNotaFiscal);
                        if (vDiferenca != 0)
                        {
                            UteisForms.ArquivoLog(ArquivoNotasErro, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " erro troco : valor nf:" + rmNotaFiscal.valor_nf.ToString()
                                + " - troco: " + linha.Troco.ToString() + "  - dif. :" + vDiferenca.ToString());
                        }
                        vValorPag = UteisForms.ArredonaDecimal(vValorPag - vDiferenca, 2);
                    }

                    _vendaIni[rsFormaPagamento]["cMP"] = FormaNfPag;
                    _vendaIni[rsFormaPagamento]["vMP"] = vValorPag.ToString("N2");
                    // In CE, card payments (codes 03 and 04) also carry the card administrator
                    // code stored on the payment.
                    if (UteisEmpresa.Estado.Equals("CE"))
                    {
                        if (FormaNfPag == "03" || FormaNfPag == "04")
                        {
                            _vendaIni[rsFormaPagamento]["cAdmC"] = linha.codigo_adm_mfe_sat;
                        }
                    }
                    i++;
                }
                // Written once after the loop, inside the using block.
                _vendaIni["DadosAdicionais"]["infCpl"] = info_complementar;
            }

            return _vendaIni.ToString();
        }
        /// <summary>
        /// Compresses the XML with UteisForms.ComprimirXML and stores it as the note's sent XML
        /// through Tran; errors are logged and thrown on.
        /// </summary>
        private static void atualizaXMLEnvio(int IdNotaFiscal, string XML, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                string xmlCompleto = UteisForms.ComprimirXML(XML);
                rmNfSaidaDAO.AtualizarXMLEnvio(IdNotaFiscal, xmlCompleto, Tran);
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : atualizaXMLEnvio   " + erro.Message);
                throw erro;
            }
        }
        /// <summary>
        /// Loads the recipient person on its own connection into the static rmDestinatario. Errors
        /// are shown and logged and leave it null, so DadosDoDestinatario must not run after a
        /// failure.
        /// </summary>
        private static void DadosDestinatario(int CodPessoa)
        {
            try
            {
                ConexaoSql ConSql = new ConexaoSql();

                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    rmDestinatario = new PessoaDAO(Con).LocalizarRegistro(CodPessoa);
                }
                ConSql.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(" Erro :: " + ex.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosDestinatario : " + ex.Message);
                rmDestinatario = null;
                return;
            }
        }
        /// <summary>
        /// Loads one referenced-document row into rmDocumentoRererenciado; on error it shows and
        /// logs the message and keeps the previous value.
        /// </summary>
        private static void caregaDocumentosReferenciados(int IdNotaFiscal)
        {
            try
            {
                ConexaoSql ConSql = new ConexaoSql();
                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    rmDocumentoRererenciado = new NfSaidaDocumentosReferenciadosDAO(Con).LocalizarRegistro(IdNotaFiscal);
                }
                ConSql.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(" Erro :: " + ex.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "caregaDocumentosReferenciados : " + ex.Message);
                return;
            }
        }
        /// <summary>
        /// Writes the model 55 recipient from rmDestinatario, which must be loaded and non-null. A
        /// CPF of eleven zeros is sent empty. indIEDest ends as 9 when the IE is empty or ISENTO
        /// and as 1 otherwise, whatever the document length, and the IE itself is sent only with 1.
        /// Outside environment 1 the name is replaced by the homologation text.
        /// </summary>
        private void DadosDoDestinatario()
        {
            string digitosIE = "";
            string vCNPJCPF = "";
            string vxNome = "";
            string indIEDest = "";
            vCNPJCPF = rmDestinatario.DocumentoPessoa.cpfCnpj;
            if (vCNPJCPF == "00000000000")
            {
                vCNPJCPF = "";
            }
            if (rmDestinatario.DocumentoPessoa.ie != "ISENTO")
            {
                digitosIE = rmDestinatario.DocumentoPessoa.ie;
            }
            if (rmDestinatario.DocumentoPessoa.cpfCnpj.Length >= 14)
            {
                indIEDest = "1";
            }
            if (rmDestinatario.DocumentoPessoa.ie == "")
            {
                indIEDest = "9";
            }
            else
            {
                indIEDest = "1";
            }

            string vexp = "";
            // Export notes send a fixed foreign id and no CNPJCPF; other notes send an empty
            // foreign id along with the document.
            if (rmNotaFiscal.Estado == "EX")
            {
                vexp = "00001-001";
            }

            if (rmDestinatario.DocumentoPessoa.ie == "ISENTO")
            {
                indIEDest = "9";
            }
            if (UteisEmpresa.NFEAMBIENTE == "1")
            {
                vxNome = UteisForms.removeCaracteresEspeciais(rmDestinatario.razao_social);
            }
            else
            {
                vxNome = "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
            }

            if (vexp != "")
            {
                _vendaIni["Destinatario"]["idEstrangeiro"]= vexp;
            }
            else
            {
                _vendaIni["Destinatario"]["idEstrangeiro"] = vexp;
                _vendaIni["Destinatario"]["CNPJCPF"] = vCNPJCPF;
            }
            _vendaIni["Destinatario"]["indIEDest"] = indIEDest;
            _vendaIni["Destinatario"]["xNome"] = vxNome;
            if (indIEDest == "1")
            {
                _vendaIni["Destinatario"]["IE"] = digitosIE;
            }
            _vendaIni["Destinatario"]["ISUF"] = "";
            _vendaIni["Destinatario"]["Email"] = "";
            _vendaIni["Destinatario"]["xLgr"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.logradouro);
            _vendaIni["Destinatario"]["nro"] = rmDestinatario.EnderecoPessoa.numero;
            _vendaIni["Destinatario"]["xCpl"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.complemento);
            _vendaIni["Destinatario"]["xBairro"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.bairro);
            _vendaIni["Destinatario"]["cMun"] = rmDestinatario.EnderecoPessoa.codibge;
            _vendaIni["Destinatario"]["xMun"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.Cidade);
            _vendaIni["Destinatario"]["UF"] = rmDestinatario.EnderecoPessoa.Estado;
            _vendaIni["Destinatario"]["CEP"] = rmDestinatario.EnderecoPessoa.cep;
            _vendaIni["Destinatario"]["cPais"] = rmDestinatario.EnderecoPessoa.codigo_pais.ToString();
            _vendaIni["Destinatario"]["xPais"] = rmDestinatario.EnderecoPessoa.nome_pais.ToString();
            _vendaIni["Destinatario"]["Fone"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.ContatoPessoa.telefone_celular);
        }
        /// <summary>
        /// Lists who may download the XML. autXML001 is the accounting firm's CNPJ, or fourteen
        /// zeros when none is registered. autXML002 to autXML004 come from the company's authorized
        /// CNPJs when they are filled. CarregaDadosEmpresa must return a record, since its fields
        /// are read without a null check.
        /// </summary>
        private void AutXml()
        {
            var vCNPJContabilidade = LocalizarEmpresaContabilidade();
            if ((vCNPJContabilidade == "") || (vCNPJContabilidade == "0"))
            {
                _vendaIni["autXML001"]["CNPJ"] = "00000000000000";
            }
            else
            {
                _vendaIni["autXML001"]["CNPJ"] = vCNPJContabilidade;
            }

            var rmEmpresa = CarregaDadosEmpresa(UteisEmpresa.IdEmpresa.ToString());

            if (rmEmpresa.cnpj_autorizado1 != "")
            {
                _vendaIni["autXML002"]["CNPJ"] = rmEmpresa.cnpj_autorizado1;
            }

            if (rmEmpresa.cnpj_autorizado2 != "")
            {
                _vendaIni["autXML003"]["CNPJ"] = rmEmpresa.cnpj_autorizado2;
            }

            if (rmEmpresa.cnpj_autorizado3 != "")
            {
                _vendaIni["autXML004"]["CNPJ"] = rmEmpresa.cnpj_autorizado3;
            }
        }
        /// <summary>
        /// Stores the access key through Tran; errors are logged and thrown on, so the caller's
        /// transaction sees the failure.
        /// </summary>
        private static void atualizaChaveNfe(int IdNotaFiscal, string ChaveNfe, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarChaveNfe(IdNotaFiscal, ChaveNfe, Tran);

            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : atualizaChaveNfe    " + erro.Message);
                throw erro;
            }
        }

        /// <summary>
        /// Stores the entry key field through Tran, with the same log-and-throw handling.
        /// </summary>
        private static void AtualizarChaveNfeEntrada(int IdNotaFiscal, string ChaveNfe, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarChaveNfeEntrada(IdNotaFiscal, ChaveNfe, Tran);
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : atualizaChaveNfe    " + erro.Message);
                throw erro;
            }
        }
        /// <summary>
        /// Clears the note's observation through Tran; errors are logged and thrown on.
        /// </summary>
        private static void LimpaObservacaoModelo65(int IdNotaFiscal, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.LimpaObservacaoModelo65(IdNotaFiscal, Tran);
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : LimpaObservacaoModelo65 " + erro.Message);
                throw erro;
            }
        }
        /// <summary>
        /// Compresses the XML and stores it as the note's authorized XML through Tran.
        /// </summary>
        private static void atualizaXml(int IdNotaFiscal, string Xml, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                string xmlCompleto = UteisForms.ComprimirXML(Xml);
                rmNfSaidaDAO.AtualizarXml(IdNotaFiscal, xmlCompleto, Tran);

            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : atualizaChaveNfe    " + erro.Message);
                throw erro;
            }
        }
        /// <summary>
        /// Marks the note with status F and the given return code through Tran; VendaSAT_ACBr
        /// passes 100.
        /// </summary>
        private static void AtualizaStatusNf(int IdNotaFiscal, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran, int StatusSefaz)
        {
            try
            {
                rmNfSaidaDAO.AtualizaStatusNf(IdNotaFiscal, "F", StatusSefaz, Tran);
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : AtualizaStatusNf " + erro.Message);
                throw erro;
            }
        }
        /// <summary>
        /// Stores receipt, protocol and status through Tran; errors are logged and thrown on.
        /// </summary>
        private static void gravaReciboProtocolo(int IdNotaFiscal, string Recibo, string Protocolo, int StatusSefaz, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarNfeAutorizada(IdNotaFiscal, Recibo, Protocolo, StatusSefaz, Tran);
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : gravaReciboProtocolo " + erro.Message);
                throw erro;
            }
        }
        /// <summary>
        /// Records an error status and observation through Tran; errors are logged with the note id
        /// and thrown on.
        /// </summary>
        private static void AtualizarNfeErro2(int IdNotaFiscal, int StatusSefaz, string observacao, string XML, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarNfeErro(IdNotaFiscal, StatusSefaz, observacao, Tran);
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "AtualizarNfeErro2: " + IdNotaFiscal.ToString() + " ERRO: Exception : " + erro.Message);
                throw erro;
            }
        }
        /// <summary>
        /// Loads the static rmNotaFiscal; errors are logged and thrown again, so no caller goes on
        /// with the previous note.
        /// </summary>
        private static void DadosNotaFiscal(int IdNotaFiscal, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosNotaFiscal");
                DB.ConexaoSql ConSql = new DB.ConexaoSql();
                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    rmNotaFiscal = new NfSaidaDAO(Con).LocalizarRegistro(IdNotaFiscal);
                }
                ConSql.Close();
            }
            catch (Exception ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : DadosNotaFiscal " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Returns the product's ANP code, or an empty string when the product is missing or the
        /// lookup fails; the failure is only logged. Each call opens its own connection.
        /// </summary>
        private static string GetCodAnp(int IdProduto)
        {
            string sCodAnp;
            sCodAnp = "";
            try
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDestinatario");
                DB.ConexaoSql ConSql = new DB.ConexaoSql();
                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    // The product is looked up by produto_id for the current company.
                    POJOS.Produto rmPT = new ProdutoDAO(Con).LocalizarRegistro(IdProduto.ToString(), "produto_id", null, UteisEmpresa.IdEmpresa, false);
                    if (rmPT != null)
                    {
                        sCodAnp = rmPT.codigo_anp;
                    }
                    else
                    {
                        sCodAnp = "";
                    }
                }
                ConSql.Close();
            }
            catch (Exception ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : DadosDestinatario " + ex.Message);
                return sCodAnp;
            }
            return sCodAnp;
        }

        /// <summary>
        /// Returns the product weight, or 1 for a missing product, a failed lookup or a stored
        /// weight of zero, so callers can divide by it.
        /// </summary>
        private static decimal GetPesoValue(int IdProduto)
        {
            decimal peso = 1;
            try
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDestinatario");
                DB.ConexaoSql ConSql = new DB.ConexaoSql();
                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    POJOS.Produto rmPT = new ProdutoDAO(Con).LocalizarRegistro(IdProduto.ToString(), "produto_id", null, UteisEmpresa.IdEmpresa, false);
                    if (rmPT != null)
                    {
                        peso = rmPT.peso;
                        if (peso == 0)
                        {
                            peso = 1;
                        }
                    }
                }
                ConSql.Close();
            }
            catch (Exception ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : DadosDestinatario " + ex.Message);
                return peso;
            }
            return peso;
        }
        /// <summary>
        /// Any error is swallowed and rmDadosCartao becomes null, as when the payment has no card
        /// data.
        /// </summary>
        private void buscaDadosCartao(int IdNfSaida, int IdFormaPagamento)
        {
            try
            {
                DB.ConexaoSql ConSql = new DB.ConexaoSql();
                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    rmDadosCartao = new VendaCartaoDAO(Con).DadosCartao(IdNfSaida, IdFormaPagamento);
                }
                ConSql.Close();
            }
            catch (Exception)
            {
                rmDadosCartao = null;
            }
        }
        /// <summary>
        /// Returns the description for an ANP code, or an empty string after a logged failure.
        /// </summary>
        private static string GetDescricaoAnp(string CodAnp)
        {
            string sDescricaoAnp;
            sDescricaoAnp = "";
            try
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDestinatario");
                DB.ConexaoSql ConSql = new DB.ConexaoSql();
                using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                {
                    sDescricaoAnp = new ProdutoDAO(Con).DescricaoAnp(CodAnp);
                }
                ConSql.Close();
            }
            catch (Exception ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : DadosDestinatario " + ex.Message);
                return sDescricaoAnp;
            }
            return sDescricaoAnp;
        }

        /// <summary>
        /// Stores the note's emission date through Tran; errors are only logged, so the caller
        /// continues.
        /// </summary>
        private static void AtualizaDataEmissaoNF(POJOS.NfSaida rm, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizaDataEmissao(rm, Tran);
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : AtualizaDataEmissao " + erro.Message);
                return;
            }
        }
        /// <summary>
        /// Returns the accounting firm's CNPJ, or an empty string when none is registered; errors
        /// are thrown on.
        /// </summary>
        private string LocalizarEmpresaContabilidade()
        {
            string sCNPJ = "";
            try
            {
                POJOS.EmpresaContabilidade p = UteisForms.LocalizarEmpresaContabilidade();
                if (p != null)
                {
                    sCNPJ = p.cnpj_empresa_contabilidade;
                }
            }
            catch (Exception err)
            {
                throw err;
            }
            return sCNPJ;
        }
        /// <summary>
        /// Maps a SAT device return code to its Portuguese message, with codes grouped by operation
        /// in thousands. An unknown code gives an empty string, so the message shown then has only
        /// its heading. For example, 6000 gives the emission-success text and 7000 the cancellation
        /// one.
        /// </summary>
        private string RetornaMensagemSATPorCodigo(int pCodigo)
        {
            string vMens = "";
            switch (pCodigo)
            {
                // retorno pessoal SAT
                case 0: vMens = "Erro de Timeout."; break;
                case 4000: vMens = "Ativado corretamente SAT Ativado com Sucesso."; break;
                case 4001: vMens = "Erro na criação do certificado processo de ativação foi interrompido."; break;
                case 4002: vMens = "SEFAZ não reconhece este SAT (CNPJ inválido) Verificar junto a SEFAZ o CNPJ cadastrado."; break;
                case 4003: vMens = "SAT já ativado SAT disponível para uso."; break;
                case 4004: vMens = "SAT com uso cessado SAT bloqueado por cessação de uso."; break;
                case 4005: vMens = "Erro de comunicação com a SEFAZ Tentar novamente."; break;
                case 4006: vMens = "CSR ICP-BRASIL criado com sucesso Processo de criação do CSR para certificação ICP-BRASIL com sucesso"; break;
                case 4007: vMens = "Erro na criação do CSR ICP-BRASIL Processo de criação do CSR para certificação ICP-BRASIL com erro"; break;
                case 4098: vMens = "SAT em processamento. Tente novamente."; break;
                case 4099: vMens = "Erro desconhecido na ativação Informar ao administrador."; break;
                case 5000: vMens = "Certificado transmitido com Sucesso "; break;
                case 5001: vMens = "Código de ativação inválido."; break;
                case 5002: vMens = "Erro de comunicação com a SEFAZ. Tentar novamente."; break;
                case 5003: vMens = "Certificado Inválido "; break;
                case 5098: vMens = "SAT em processamento."; break;
                case 5099: vMens = "Erro desconhecido Informar o administrador."; break;
                case 6000: vMens = "Emitido com sucesso + conteúdo notas. Retorno CF-e-SAT ao AC para contingência."; break;
                case 6001: vMens = "Código de ativação inválido."; break;
                case 6002: vMens = "SAT ainda não ativado. Efetuar ativação."; break;
                case 6003: vMens = "SAT não vinculado ao AC Efetuar vinculação"; break;
                case 6004: vMens = "Vinculação do AC não confere Efetuar vinculação"; break;
                case 6005: vMens = "Tamanho do CF-e-SAT superior a 1.500KB"; break;
                case 6006: vMens = "SAT bloqueado pelo contribuinte"; break;
                case 6007: vMens = "SAT bloqueado pela SEFAZ"; break;
                case 6008: vMens = "SAT bloqueado por falta de comunicação"; break;
                case 6009: vMens = "SAT bloqueado, código de ativação incorreto"; break;
                case 6010: vMens = "Erro de validação do conteúdo."; break;
                case 6098: vMens = "SAT em processamento."; break;
                case 6099: vMens = "Erro desconhecido na emissão. Informar o administrador."; break;
                case 7000: vMens = "Cupom cancelado com sucesso + conteúdo CF-eSAT cancelado."; break;
                case 7001: vMens = "Código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 7002: vMens = "Cupom inválido Informar o administrador."; break;
                case 7003: vMens = "SAT bloqueado pelo contribuinte"; break;
                case 7004: vMens = "SAT bloqueado pela SEFAZ"; break;
                case 7005: vMens = "SAT bloqueado por falta de comunicação"; break;
                case 7006: vMens = "SAT bloqueado, código de ativação incorreto"; break;
                case 7007: vMens = "Erro de validação do conteúdo"; break;
                case 7098: vMens = "SAT em processamento."; break;
                case 7099: vMens = "Erro desconhecido no cancelamento."; break;
                case 8000: vMens = "SAT em operação. Verifica se o SAT está ativo."; break;
                case 8098: vMens = "SAT em processamento."; break;
                case 8099: vMens = "Erro desconhecido. Informar o administrador."; break;
                case 9000: vMens = "Emitido com sucesso Gera e envia um cupom de teste para SEFAZ, para verificar a comunicação."; break;
                case 9001: vMens = "código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 9002: vMens = "SAT ainda não ativado. Efetuar ativação "; break;
                case 9098: vMens = "SAT em processamento."; break;
                case 9099: vMens = "Erro desconhecido Informar o "; break;
                case 10000: vMens = "Resposta com Sucesso. Informações de status do SAT."; break;
                case 10001: vMens = "Código de ativação inválido"; break;
                case 10098: vMens = "SAT em processamento."; break;
                case 10099: vMens = "Erro desconhecido Informar o administrador."; break;
                case 11000: vMens = "Emitido com sucesso Retorna o conteúdo do CF-ao AC."; break;
                case 11001: vMens = "código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 11002: vMens = "SAT ainda não ativado. Efetuar ativação."; break;
                case 11003: vMens = "Sessão não existe. AC deve executar a sessão novamente."; break;
                case 11098: vMens = "SAT em processamento."; break;
                case 11099: vMens = "Erro desconhecido. Informar o administrador."; break;
                case 12000: vMens = "Rede Configurada com Sucesso"; break;
                case 12001: vMens = "código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 12002: vMens = "Dados fora do padrão a ser informado Corrigir dados"; break;
                case 12098: vMens = "SAT em processamento."; break;
                case 12099: vMens = "Erro desconhecido Informar o administrador."; break;
                case 13000: vMens = "Assinatura do AC"; break;
                case 13001: vMens = "código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 13002: vMens = "Erro de comunicação com a SEFAZ"; break;
                case 13003: vMens = "Assinatura fora do padrão informado Corrigir dados"; break;
                case 13004: vMens = "CNPJ da Software House + CNPJ do emitente assinado no campo “signAC” difere do informado no campo “CNPJvalue” Corrigir dados"; break;
                case 13098: vMens = "SAT em processamento."; break;
                case 13099: vMens = "Erro desconhecido Informar o administrador."; break;
                case 14000: vMens = "Software Atualizado com Sucesso "; break;
                case 14001: vMens = "Código de ativação inválido."; break;
                case 14002: vMens = "Atualização em Andamento"; break;
                case 14003: vMens = "Erro na atualização Não foi possível Atualizar o SAT."; break;
                case 14004: vMens = "Arquivo de atualização inválido"; break;
                case 14098: vMens = "SAT em processamento."; break;
                case 14099: vMens = "Erro desconhecido Informar o administrador."; break;
                case 15000: vMens = "Transferência completa Arquivos de Logs extraídos"; break;
                case 15001: vMens = "Código de ativação inválido."; break;
                case 15002: vMens = "Transferência em andamento"; break;
                case 15098: vMens = "SAT em processamento."; break;
                case 15099: vMens = "Erro desconhecido Informar o administrador."; break;
                case 16000: vMens = "Equipamento SAT bloqueado com sucesso."; break;
                case 16001: vMens = "Código de ativação inválido."; break;
                case 16002: vMens = "Equipamento SAT já está bloqueado."; break;
                case 16003: vMens = "Erro de comunicação com a SEFAZ"; break;
                case 16004: vMens = "Não existe parametrização de bloqueio disponível."; break;
                case 16098: vMens = "SAT em processamento."; break;
                case 16099: vMens = "Erro desconhecido Informar o administrador."; break;
                case 17000: vMens = "Equipamento SAT desbloqueado com sucesso."; break;
                case 17001: vMens = "Código de ativação inválido."; break;
                case 17002: vMens = "SAT bloqueado pelo contribuinte. Verifique configurações na SEFAZ"; break;
                case 17003: vMens = "SAT bloqueado pela SEFAZ"; break;
                case 17004: vMens = "Erro de comunicação com a SEFAZ"; break;
                case 17098: vMens = "SAT em processamento."; break;
                case 17099: vMens = "Erro desconhecido Informar o administrador."; break;
                case 18000: vMens = "Código de ativação alterado com sucesso."; break;
                case 18001: vMens = "Código de ativação inválido."; break;
                case 18002: vMens = "Código de ativação de emergência Incorreto."; break;
                case 18098: vMens = "SAT em processamento."; break;
                case 18099: vMens = "Erro desconhecido Informar o administrador."; break;
                default: vMens = ""; break;
            }
            return vMens;
        }
        /// <summary>
        /// Maps a web-service status code to its message; codes not listed fall to the default
        /// text.
        /// </summary>
        private string RetornaMensagemRejeicaoSAT(int pCodigo)
        {
            string vMens = "";
            switch (pCodigo)
            {
                // retorno funcionamento do WS
                case 100: vMens = "CF-e-SAT processado com sucesso"; break;
                case 101: vMens = "CF-e-SAT de cancelamento processado com sucesso"; break;
                case 102: vMens = "CF-e-SAT processado – verificar inconsistências"; break;
                case 103: vMens = "CF-e-SAT de cancelamento processado – verificar inconsistências"; break;
                case 104: vMens = "Não Existe Atualização do Software"; break;
                case 105: vMens = "Lote recebido com sucesso"; break;
                case 106: vMens = "Lote Processado"; break;
                case 107: vMens = "Lote em Processamento"; break;
                case 108: vMens = "Lote não localizado"; break;
                case 109: vMens = "Serviço em Operação"; break;
                case 110: vMens = "Status SAT recebido com sucesso"; break;
                case 112: vMens = "Assinatura do AC Registrada"; break;
                case 113: vMens = "Consulta cadastro com uma ocorrência"; break;
                case 114: vMens = "Consulta cadastro com mais de uma ocorrência"; break;
                case 115: vMens = "Solicitação de dados efetuada com sucesso"; break;
                case 116: vMens = "Atualização do SB pendente"; break;
                case 117: vMens = "Solicitação de Arquivo de Parametrização efetuada com sucesso"; break;
                case 118: vMens = "Logs extraídos com sucesso"; break;
                case 119: vMens = "Comandos da SEFAZ pendentes"; break;
                case 120: vMens = "Não existem comandos da SEFAZ pendentes"; break;
                case 121: vMens = "Certificado Digital criado com sucesso"; break;
                case 122: vMens = "CRT recebido com sucesso"; break;
                case 123: vMens = "Adiar transmissão do lote"; break;
                case 124: vMens = "Adiar transmissão do CF-e"; break;
                case 125: vMens = "CF-e de teste de produção emitido com sucesso"; break;
                case 126: vMens = "CF-e de teste de ativação emitido com sucesso"; break;
                case 127: vMens = "Erro na emissão de CF-e de teste de produção"; break;
                case 128: vMens = "Erro na emissão de CF-e de teste de ativação"; break;
                case 129: vMens = "Solicitações de emissão de certificados excedidas. (Somente ocorrerá no ambiente de testes)"; break;
                case 200: vMens = "Rejeição: Status do equipamento SAT difere do esperado"; break;
                case 201: vMens = "Rejeição: Falha na Verificação da Assinatura do Número de segurança"; break;
                case 202: vMens = "Rejeição: Falha no reconhecimento da autoria ou integridade do arquivo digital"; break;
                case 203: vMens = "Rejeição: Emissor não Autorizado para emissão da CF-e-SAT"; break;
                case 204: vMens = "Rejeição: Duplicidade de CF-e-SAT"; break;
                case 205: vMens = "Rejeição: Equipamento SAT encontra-se Ativo"; break;
                case 206: vMens = "Rejeição: Hora de Emissão do CF-e-SAT posterior à hora de recebimento."; break;
                case 207: vMens = "Rejeição: CNPJ do emitente inválido"; break;
                case 208: vMens = "Rejeição: Equipamento SAT encontra-se Desativado"; break;
                case 209: vMens = "Rejeição: IE do emitente inválida"; break;
                case 210: vMens = "Rejeição: Intervalo de tempo entre o CF-e-SAT emitido e a emissão do respectivo CF-e-SAT de cancelamento é maior que 30 (trinta) minutos."; break;
                case 211: vMens = "Rejeição: CNPJ não corresponde ao informado no processo de transferência."; break;
                case 212: vMens = "Rejeição: Data de Emissão do CF-e-SAT posterior à data de recebimento."; break;
                case 213: vMens = "Rejeição: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital"; break;
                case 214: vMens = "Rejeição: Tamanho da mensagem excedeu o limite estabelecido"; break;
                case 215: vMens = "Rejeição: Falha no schema XML"; break;
                case 216: vMens = "Rejeição: Chave de Acesso difere da cadastrada"; break;
                case 217: vMens = "Rejeição: CF-e-SAT não consta na base de dados da SEFAZ"; break;
                case 218: vMens = "Rejeição: CF-e-SAT já esta cancelado na base de dados da SEFAZ"; break;
                case 219: vMens = "Rejeição: CNPJ não corresponde ao informado no processo de declaração de posse."; break;
                case 220: vMens = "Rejeição: Valor do rateio do desconto sobre subtotal do item (N) inválido."; break;
                case 221: vMens = "Rejeição: Aplicativo Comercial não vinculado ao SAT"; break;
                case 222: vMens = "Rejeição: Assinatura do Aplicativo Comercial inválida"; break;
                case 223: vMens = "Rejeição: CNPJ do transmissor do lote difere do CNPJ do transmissor da consulta"; break;
                case 224: vMens = "Rejeição: CNPJ da Software House inválido"; break;
                case 225: vMens = "Rejeição: Falha no Schema XML do lote de CFe"; break;
                case 226: vMens = "Rejeição: Código da UF do Emitente diverge da UF receptora"; break;
                case 227: vMens = "Rejeição: Erro na Chave de Acesso - Campo Id – falta a literal CFe"; break;
                case 228: vMens = "Rejeição: Valor do rateio do acréscimo sobre subtotal do item (N) inválido."; break;
                case 229: vMens = "Rejeição: IE do emitente não informada"; break;
                case 230: vMens = "Rejeição: IE do emitente não autorizada para uso do SAT"; break;
                case 231: vMens = "Rejeição: IE do emitente não vinculada ao CNPJ"; break;
                case 232: vMens = "Rejeição: CNPJ do destinatário do CF-e-SAT de cancelamento diferente daquele do CF-e-SAT a ser cancelado."; break;
                case 233: vMens = "Rejeição: CPF do destinatário do CF-e-SAT de cancelamento diferente daquele do CF-e-SAT a ser cancelado."; break;
                case 234: vMens = "Alerta: Razão Social/Nome do destinatário em branco"; break;
                case 235: vMens = "Rejeição: CNPJ do destinatario Invalido"; break;
                case 236: vMens = "Rejeição: Chave de Acesso com dígito verificador inválido"; break;
                case 237: vMens = "Rejeição: CPF do destinatario Invalido"; break;
                case 238: vMens = "Rejeição: CNPJ do emitente do CF-e-SAT de cancelamento diferente do CNPJ do CF-e-SAT a ser cancelado."; break;
                case 239: vMens = "Rejeição: Versão do arquivo XML não suportada"; break;
                case 240: vMens = "Rejeição: Valor total do CF-e-SAT de cancelamento diferente do Valor total do CF-e-SAT a ser cancelado."; break;
                case 241: vMens = "Rejeição: diferença de transmissão e recebimento da mensagem superior a 5 minutos."; break;
                case 242: vMens = "Alerta: CFe dentro do lote estão fora de ordem."; break;
                case 243: vMens = "Rejeição: XML Mal Formado"; break;
                case 244: vMens = "Rejeição: CNPJ do Certificado Digital difere do CNPJ da Matriz e do CNPJ do Emitente"; break;
                case 245: vMens = "Rejeição: CNPJ Emitente não autorizado para uso do SAT"; break;
                case 246: vMens = "Rejeição: Campo cUF inexistente no elemento cfeCabecMsg do SOAP Header"; break;
                case 247: vMens = "Rejeição: Sigla da UF do Emitente diverge da UF receptora"; break;
                case 248: vMens = "Rejeição: UF do Recibo diverge da UF autorizadora"; break;
                case 249: vMens = "Rejeição: UF da Chave de Acesso diverge da UF receptora"; break;
                case 250: vMens = "Rejeição: UF informada pelo SAT, não é atendida pelo Web Service"; break;
                case 251: vMens = "Rejeição: Certificado enviado não confere com o escolhido na declaração de posse"; break;
                case 252: vMens = "Rejeição: Ambiente informado diverge do Ambiente de recebimento"; break;
                case 253: vMens = "Rejeição: Digito Verificador da chave de acesso composta inválida"; break;
                case 254: vMens = "Rejeição: Elemento cfeCabecMsg inexistente no SOAP Header"; break;
                case 255: vMens = "Rejeição: CSR enviado inválido"; break;
                case 256: vMens = "Rejeição: CRT enviado inválido"; break;
                case 257: vMens = "Rejeição: Número do série do equipamento inválido"; break;
                case 258: vMens = "Rejeição: Data e/ou hora do envio inválida"; break;
                case 259: vMens = "Rejeição: Versão do leiaute inválida"; break;
                case 260: vMens = "Rejeição: UF inexistente"; break;
                case 261: vMens = "Rejeição: Assinatura digital não encontrada"; break;
                case 262: vMens = "Rejeição: CNPJ da software house não está ativo"; break;
                case 263: vMens = "Rejeição: CNPJ do contribuinte não está ativo"; break;
                case 264: vMens = "Rejeição: Base da receita federal está indisponível"; break;
                case 265: vMens = "Rejeição: Número de série inexistente no cadastro do equipamento"; break;
                case 266: vMens = "Falha na comunicação com a AC-SAT"; break;
                case 267: vMens = "Erro desconhecido na geração do certificado pela AC-SAT"; break;
                case 268: vMens = "Rejeição: Certificado está fora da data de validade."; break;
                case 269: vMens = "Rejeição: Tipo de atividade inválida"; break;
                case 270: vMens = "Rejeição: Chave de acesso do CFe a ser cancelado inválido."; break;
                case 271: vMens = "Rejeição: Ambiente informado no CF-e difere do Ambiente de recebimento cadastrado."; break;
                case 272: vMens = "Rejeição: Valor do troco negativo."; break;
                case 273: vMens = "Rejeição: Serviço Solicitado Inválido"; break;
                case 274: vMens = "Rejeição: Equipamento não possui declaração de posse"; break;
                case 275: vMens = "Rejeição: Status do equipamento diferente de Fabricado"; break;
                case 276: vMens = "Rejeição: Diferença de dias entre a data de emissão e de recepção maior que o prazo legal"; break;
                case 277: vMens = "Rejeição: CNPJ do emitente não está ativo junto à Sefaz na data de emissão"; break;
                case 278: vMens = "Rejeição: IE do emitente não está ativa junto à Sefaz na data de emissão"; break;
                case 280: vMens = "Rejeição: Certificado Transmissor Inválido"; break;
                case 281: vMens = "Rejeição: Certificado Transmissor Data Validade"; break;
                case 282: vMens = "Rejeição: Certificado Transmissor sem CNPJ"; break;
                case 283: vMens = "Rejeição: Certificado Transmissor - erro Cadeia de Certificação"; break;
                case 284: vMens = "Rejeição: Certificado Transmissor revogado"; break;
                case 285: vMens = "Rejeição: Certificado Transmissor difere ICP-Brasil"; break;
                case 286: vMens = "Rejeição: Certificado Transmissor erro no acesso a LCR"; break;
                case 287: vMens = "Rejeição: Código Município do FG - ISSQN: dígito inválido. Exceto os códigos descritos no Anexo 2 que apresentam dígito inválido."; break;
                case 288: vMens = "Rejeição: Data de emissão do CF-e-SAT a ser cancelado inválida"; break;
                case 289: vMens = "Rejeição: Código da UF informada diverge da UF solicitada"; break;
                case 290: vMens = "Rejeição: Certificado Assinatura inválido"; break;
                case 291: vMens = "Rejeição: Certificado Assinatura Data Validade"; break;
                case 292: vMens = "Rejeição: Certificado Assinatura sem CNPJ"; break;
                case 293: vMens = "Rejeição: Certificado Assinatura - erro Cadeia de Certificação"; break;
                case 294: vMens = "Rejeição: Certificado Assinatura revogado"; break;
                case 295: vMens = "Rejeição: Certificado Raiz difere dos Válidos"; break;
                case 296: vMens = "Rejeição: Certificado Assinatura erro no acesso a LCR"; break;
                case 297: vMens = "Rejeição: Assinatura difere do calculado"; break;
                case 298: vMens = "Rejeição: Assinatura difere do padrão do Projeto"; break;
                case 299: vMens = "Rejeição: Hora de emissão do CF-e-SAT a ser cancelado inválida"; break;
                case 402: vMens = "Rejeição: XML da área de dados com codificação diferente de UTF-8"; break;
                case 403: vMens = "Rejeição: Versão do leiaute do CF-e-SAT não é válida"; break;
                case 404: vMens = "Rejeição: Uso de prefixo de namespace não permitido"; break;
                case 405: vMens = "Alerta: Versão do leiaute do CF-e-SAT não é a mais atual"; break;
                case 406: vMens = "Rejeição: Versão do Software Básico do SAT não é valida."; break;
                case 407: vMens = "Rejeição: Indicador de CF-e-SAT cancelamento inválido (diferente de „C? e „?)"; break;
                case 408: vMens = "Rejeição: Valor total do CF-e-SAT maior que o somatório dos valores de Meio de Pagamento empregados em seu pagamento."; break;
                case 409: vMens = "Rejeição: Valor total do CF-e-SAT supera o máximo permitido no arquivo de Parametrização de Uso"; break;
                case 410: vMens = "Rejeição: UF informada no campo cUF não é atendida pelo Web Service"; break;
                case 411: vMens = "Rejeição: Campo versaoDados inexistente no elemento cfeCabecMsg do SOAP Header"; break;
                case 412: vMens = "Rejeição: CFe de cancelamento não corresponde ao CFe anteriormente gerado"; break;
                case 420: vMens = "Rejeição: Cancelamento para CF-e-SAT já cancelado"; break;
                case 450: vMens = "Rejeição: Modelo da CF-e-SAT diferente de 59"; break;
                case 452: vMens = "Rejeição: número de série do SAT inválido ou não autorizado."; break;
                case 453: vMens = "Rejeição: Ambiente de processamento inválido (diferente de 1 e 2)"; break;
                case 454: vMens = "Rejeição: CNPJ da Software House inválido"; break;
                case 455: vMens = "Rejeição: Assinatura do Aplicativo Comercial não é válida."; break;
                case 456: vMens = "Rejeição: Código de Regime tributário invalido"; break;
                case 457: vMens = "Rejeição: Código de Natureza da Operação para ISSQN inválido"; break;
                case 458: vMens = "Rejeição: Razão Social/Nome do destinatário em branco"; break;
                case 459: vMens = "Rejeição: Código do produto ou serviço em branco"; break;
                case 460: vMens = "Rejeição: GTIN do item (N) inválido"; break;
                case 461: vMens = "Rejeição: Descrição do produto ou serviço em branco"; break;
                case 462: vMens = "Rejeição: CFOP não é de operação de saída prevista para CF-e-SAT"; break;
                case 463: vMens = "Rejeição: Unidade comercial do produto ou serviço em branco"; break;
                case 464: vMens = "Rejeição: Quantidade Comercial do item (N) inválido"; break;
                case 465: vMens = "Rejeição: Valor unitário do item (N) inválido"; break;
                case 466: vMens = "Rejeição: Valor bruto do item (N) difere de quantidade * Valor Unitário, considerando regra de arred/trunc."; break;
                case 467: vMens = "Rejeição: Regra de calculo do item (N) inválida"; break;
                case 468: vMens = "Rejeição: Valor do desconto do item (N) inválido"; break;
                case 469: vMens = "Rejeição: Valor de outras despesas acessórias do item (N) inválido."; break;
                case 470: vMens = "Rejeição: Valor líquido do Item do CF-e difere de Valor Bruto de Produtos e Serviços - desconto + Outras Despesas Acessórias – rateio do desconto sobre subtotal + rateio do acréscimo sobre subtotal "; break;
                case 471: vMens = "Rejeição: origem da mercadoria do item (N) inválido (difere de 0, 1, 2, 3, 4, 5, 6 e 7)"; break;
                case 472: vMens = "Rejeição: CST do Item (N) inválido (diferente de 00, 20, 90)"; break;
                case 473: vMens = "Rejeição: Alíquota efetiva do ICMS do item (N) inválido."; break;
                case 474: vMens = "Rejeição: Valor líquido do ICMS do Item (N) difere de Valor do Item * Aliquota Efetiva"; break;
                case 475: vMens = "Rejeição: CST do Item (N) inválido (diferente de 40 e 41 e 50 e 60)"; break;
                case 476: vMens = "Rejeição: Código de situação da operação - Simples Nacional - do Item (N) inválido (diferente de 102, 300 e 500)"; break;
                case 477: vMens = "Rejeição: Código de situação da operação - Simples Nacional - do Item (N) inválido (diferente de 900)"; break;
                case 478: vMens = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 01 e 02)"; break;
                case 479: vMens = "Rejeição: Base de cálculo do PIS do item (N) inválido."; break;
                case 480: vMens = "Rejeição: Alíquota do PIS do item (N) inválido."; break;
                case 481: vMens = "Rejeição: Valor do PIS do Item (N) difere de Base de Calculo * Aliquota do PIS"; break;
                case 482: vMens = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 03)"; break;
                case 483: vMens = "Rejeição: Qtde Vendida do item (N) inválido."; break;
                case 484: vMens = "Rejeição: Alíquota do PIS em R$ do item (N) inválido."; break;
                case 485: vMens = "Rejeição: Valor do PIS do Item (N) difere de Qtde Vendida* Aliquota do PIS em R$"; break;
                case 486: vMens = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 04, 06, 07, 08 e 09)"; break;
                case 487: vMens = "Rejeição: Código de Situação Tributária do PIS inválido (diferente de 49)"; break;
                case 488: vMens = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 99)"; break;
                case 489: vMens = "Rejeição: Valor do PIS do Item (N) difere de Qtde Vendida* Aliquota do PIS em R$ e difere de Base de Calculo * Aliquota do PIS"; break;
                case 490: vMens = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 01 e 02)"; break;
                case 491: vMens = "Rejeição: Base de cálculo do COFINS do item (N) inválido."; break;
                case 492: vMens = "Rejeição: Alíquota da COFINS do item (N) inválido."; break;
                case 493: vMens = "Rejeição: Valor da COFINS do Item (N) difere de Base de Calculo * Aliquota da COFINS"; break;
                case 494: vMens = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 03)"; break;
                case 495: vMens = "Rejeição: Valor do COFINS do Item (N) difere de Qtde Vendida* Aliquota do COFINS em R$ e difere de Base de Calculo * Aliquota do COFINS"; break;
                case 496: vMens = "Rejeição: Alíquota da COFINS em R$ do item (N) inválido."; break;
                case 497: vMens = "Rejeição: Valor da COFINS do Item (N) difere de Qtde Vendida* Aliquota da COFINS em R$"; break;
                case 498: vMens = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 04, 06, 07, 08 e 09)"; break;
                case 499: vMens = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 49)"; break;
                case 500: vMens = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 99)"; break;
                case 501: vMens = "Rejeição: Operação com tributação de ISSQN sem informar a Inscrição Municipal"; break;
                case 502: vMens = "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes"; break;
                case 503: vMens = "Rejeição: Valor das deduções para o ISSQN do item (N) inválido."; break;
                case 504: vMens = "Rejeição: Valor da Base de Calculo do ISSQN do Item (N) difere de Valor do Item - Valor das deduções"; break;
                case 505: vMens = "Rejeição: Alíquota efetiva do ISSQN do item (N) não é maior ou igual a 2,00 (2%) e menor ou igual a 5,00 (5%)."; break;
                case 506: vMens = "Valor do ISSQN do Item (N) difere de Valor da Base de Calculo do ISSQN * Alíquota Efetiva do ISSQN"; break;
                case 507: vMens = "Rejeição: Indicador de rateio para ISSQN inválido"; break;
                case 508: vMens = "Rejeição: Item da lista de Serviços do ISSQN do item (N) inválido."; break;
                case 509: vMens = "Rejeição: Código municipal de Tributação do ISSQN do Item (N) em branco."; break;
                case 510: vMens = "Rejeição: Código de Natureza da Operação para ISSQN inválido"; break;
                case 511: vMens = "Rejeição: Indicador de Incentivo Fiscal do ISSQN do item (N) inválido (diferente de 1 e 2)"; break;
                case 512: vMens = "Rejeição: Total do PIS difere do somatório do PIS dos itens"; break;
                case 513: vMens = "Rejeição: Total do COFINS difere do somatório do COFINS dos itens"; break;
                case 514: vMens = "Rejeição: Total do PIS-ST difere do somatório do PIS-ST dos itens"; break;
                case 515: vMens = "Rejeição: Total do COFINS-STdifere do somatório do COFINS-ST dos itens"; break;
                case 516: vMens = "Rejeição: Total de Outras Despesas Acessórias difere do somatório de Outras Despesas Acessórias (acréscimo) dos itens"; break;
                case 517: vMens = "Rejeição: Total dos Itens difere do somatório do valor líquido dos itens"; break;
                case 518: vMens = "Rejeição: Informado grupo de totais do ISSQN sem informar grupo de valores de ISSQN"; break;
                case 519: vMens = "Rejeição: Total da BC do ISSQN difere do somatório da BC do ISSQN dos itens"; break;
                case 520: vMens = "Rejeição: Total do ISSQN difere do somatório do ISSQN dos itens"; break;
                case 521: vMens = "Rejeição: Total do PIS sobre serviços difere do somatório do PIS dos itens de serviços"; break;
                case 522: vMens = "Rejeição: Total do COFINS sobre serviços difere do somatório do COFINS dos itens de serviços"; break;
                case 523: vMens = "Rejeição: Total do PIS-ST sobre serviços difere do somatório do PIS-ST dos itens de serviços"; break;
                case 524: vMens = "Rejeição: Total do COFINS-ST sobre serviços difere do somatório do COFINS-ST dos itens de serviços"; break;
                case 525: vMens = "Rejeição: Valor de Desconto sobre total inválido."; break;
                case 526: vMens = "Rejeição: Valor de Acréscimo sobre total inválido."; break;
                case 527: vMens = "Rejeição: Código do Meio de Pagamento inválido"; break;
                case 528: vMens = "Rejeição: Valor do Meio de Pagamento inválido."; break;
                case 529: vMens = "Rejeição: Valor de desconto sobre subtotal difere do somatório dos seus rateios nos itens."; break;
                case 530: vMens = "Rejeição: Operação com tributação de ISSQN sem informar a Inscrição Municipal"; break;
                case 531: vMens = "Rejeição: Valor de acréscimo sobre subtotal difere do somatório dos seus rateios nos itens."; break;
                case 532: vMens = "Rejeição: Total do ICMS difere do somatório dos itens"; break;
                case 533: vMens = "Rejeição: Valor aproximado dos tributos do CF-e-SAT – Lei 12741/12 inválido"; break;
                case 534: vMens = "Rejeição: Valor aproximado dos tributos do Produto ou serviço – Lei 12741/12 inválido."; break;
                case 535: vMens = "Rejeição: código da credenciadora de cartão de débito ou crédito inválido"; break;
                case 537: vMens = "Rejeição: Total do Desconto difere do somatório dos itens"; break;
                case 539: vMens = "Rejeição: Duplicidade de CF-e-SAT, com diferença na Chave de Acesso [99999999999999999999999999999999999999999]"; break;
                case 540: vMens = "Rejeição: CNPJ da Software House + CNPJ do emitente assinado no campo “signAC” difere do informado no campo “CNPJvalue” "; break;
                case 555: vMens = "Rejeição: Tipo autorizador do protocolo diverge do Órgão Autorizador"; break;
                case 564: vMens = "Rejeição: Total dos Produtos ou Serviços difere do somatório do valor dos Produtos ou Serviços dos itens"; break;
                case 600: vMens = "Serviço Temporariamente Indisponível"; break;
                case 601: vMens = "CF-e-SAT inidôneo por recepção fora do prazo"; break;
                case 602: vMens = "Rejeição: Status do equipamento não permite ativação"; break;
                case 603: vMens = "Arquivo inválido"; break;
                case 604: vMens = "Erro desconhecido na verificação de comandos"; break;
                case 605: vMens = "Tamanho do arquivo inválido"; break;
                case 999: vMens = "Rejeição: Erro não catalogado"; break;
                default: vMens = "Rejeção não catalogada na nota técnica 2013/001."; break;
            }
            return vMens;
        }
        /// <summary>
        /// Builds the DadosAdicionais complement for model 55 notes. It joins, with semicolons, the
        /// Simples or partilha text, the configured extra text, the approximate tax total and
        /// percentage, the base-reduction text, the returned IPI and the note's observation. It
        /// reads values left by DadosDoItem and DadosDoTotalizador, so it runs last.
        /// </summary>
        private void DadosAdicionais(int idNota, decimal TotalNota, string vPartilhaICMS, decimal AliquotaICMSSimples)
        {
            decimal valorTributos;
            decimal valorTributosPC;
            valorTributos = 0;
            valorTributosPC = 0;
            // A zero or negative note total skips both the tax lookup and the division, leaving
            // 0.00 (0.00%).
            if (TotalNota > 0)
            {
                valorTributos = UteisNfe.GeraTotalTributos(idNota);
            }

            if (TotalNota > 0)
            {
                // Percentage of the note total: 25 in taxes on 200 gives 12.5, printed as 12.50.
                valorTributosPC = (valorTributos * 100) / TotalNota;
            }
            string sinfSimples;
            string sinfTributos;

            sinfSimples = "";

            // Only company types 2 and 3 get the Simples text; a note with an ICMS share gets the
            // injunction text instead of the credit statement.
            if (ConfiguracaoSistema.TipoEmpresa == "2" || ConfiguracaoSistema.TipoEmpresa == "3")
            {
                if (vPartilhaICMS == "S")
                {
                    sinfSimples = "Liminar concedida com base na  Ações Diretas de Inconstitucionalidade Numero 5.464 e 5.469;" +
                        " Convênio ICMS nº 93/2015, cláusula nona isenta essa empresa Simples Nacional.";
                }
                else
                {
                    sinfSimples = "DOCUMENTO EMITIDO POR ME OU EPP OPTANTE PELO SIMPLES NACIONAL. ";
                    decimal icmsSimples;
                    icmsSimples = 0;
                    if (AliquotaICMSSimples > 0)
                    {
                        // The credit is rate × base / 100 truncated to cents, so 2.56 on 333.33
                        // gives 8.533248, shown as 8.53.
                        icmsSimples = UteisForms.TruncateDecimal((AliquotaICMSSimples * vBaseICMSSimples) / 100, 2);

                        sinfSimples = sinfSimples + " PERMITE O APROVEITAMENTO DO CREDITO DE ICMS NO VALOR DE R$: "
                               + icmsSimples.ToString("###,##0.00") + "; CORRESPONDENTE A ALIQUOTA DE "
                               + AliquotaICMSSimples.ToString("##0.00") + "%,";
                    }
                    else
                    {
                        // Without a configured rate, the text states that no IPI or ICMS credit is
                        // generated.
                        sinfSimples = sinfSimples + "NAO GERA DIREITO A CREDITO FISCAL DE IPI OU ICMS, ";
                    }
                    sinfSimples = sinfSimples + " NOS TERMOS DO ART. 23 DA LC 123/2006.";
                }
            }
            if (ConfiguracaoSistema.info_complementar_nfe != "")
            {
                // Configured extra text is appended directly after the Simples text, with no
                // separator.
                sinfSimples = sinfSimples + UteisForms.removeCaracteresEspeciais(ConfiguracaoSistema.info_complementar_nfe);
            }

            // The text starts with a semicolon, so the complement opens with an empty field.
            sinfTributos = ";" + sinfSimples + ";Total aprox. Tributos  R$" + valorTributos.ToString("###,##0.00") + " (" + valorTributosPC.ToString("###,##0.00") + "% ) -  Fonte IBPT";

            // reducao_base_calculo_icms must parse as a decimal, since Convert.ToDecimal throws
            // otherwise.
            if (System.Convert.ToDecimal(ConfiguracaoSistema.reducao_base_calculo_icms) > 0)
            {
                sinfTributos = sinfTributos + ";" + UteisForms.removeCaracteresEspeciais(ConfiguracaoSistema.texto_reducao_base_calculo_icms);
            }

            var vTotalIpiDevol = "";
            if (TotalIpiDevol > 0)
            {
                // Returned IPI is listed only when DadosDoTotalizador kept a positive value.
                vTotalIpiDevol = "IPI Devolvido R$: " + TotalIpiDevol.ToString("###,##0.00");
                sinfTributos = sinfTributos + ";" + vTotalIpiDevol;
            }

            // The note's own observation always closes the text, cleaned of special characters.
            sinfTributos = sinfTributos + ";" + UteisForms.removeCaracteresEspeciais(rmNotaFiscal.observacao);

            _vendaIni["DadosAdicionais"]["Complemento"] = sinfTributos;

            // Export notes also name the emitter's state and city as the exit point.
            if (rmNotaFiscal.Estado == "EX")
            {
                _vendaIni["Exporta"]["UFSaidaPais"] = UteisEmpresa.Estado;
                _vendaIni["Exporta"]["xLocExporta"] = UteisEmpresa.Cidade;
            }


        }
        /// <summary>
        /// Returns the emitter's CRT, turning 1 into 3 for return notes when the configuration says
        /// to change regime on returns; with no note loaded it returns the plain value.
        /// </summary>
        private string RetornaCRT()
        {
            string vCRT = UteisNfe.RetornaCRT();
            if ((rmNotaFiscal != null) && (rmNotaFiscal.finNFe == "4") && (vCRT == "1") && (ConfiguracaoSistema.mudar_regime_devolucao_nota == "S"))
            {
                vCRT = "3";
            }
            return vCRT;
        }
        /// <summary>
        /// Lists the products of a note that match one of two benefit and CST combinations chosen
        /// by cCST, as text such as ProdId=12, 34; any other cCST returns empty. Errors are logged
        /// and return whatever was gathered so far.
        /// </summary>
        private static string ListaProdutosSemCBENEF(int idNota, string cCST)
        {
            string vListaProdutos = "";
            try
            {
                string vSQLProd = "";
                // BENFEICIO E CST TRIBUTADO INTEGRALMENTE          

                if (cCST == "928")
                {
                    vSQLProd = "select distinct p.produto_id, p.cbenef" +
                             " from produto (NOLOCK) p " +
                             " inner join nf_saida_itens (NOLOCK) nf" +
                             " on p.produto_id = nf.produto_id" +
                             " inner join nf_saida (NOLOCK) ns" +
                             " on nf.nf_saida_id = ns.nf_saida_id" +
                             " where nf.nf_saida_id = " + idNota.ToString() +
                             "  and   p.cbenef != ''" +
                             " and nf.cst in ('000', '010', '051', '060', '090') ";
                }
                else if (cCST == "930") // SEM BENEF. E CST NÃO TRIBUTADO INTEGRALMENTE
                {
                    vSQLProd = "select distinct p.produto_id, p.cbenef" +
                             " from produto (NOLOCK) p " +
                             " inner join nf_saida_itens (NOLOCK) nf" +
                             " on p.produto_id = nf.produto_id" +
                             " inner join nf_saida (NOLOCK) ns" +
                             " on nf.nf_saida_id = ns.nf_saida_id" +
                             " where nf.nf_saida_id = " + idNota.ToString() +
                             "  and  p.cbenef = ''" +
                             " and not nf.cst in ('000', '010', '051', '060', '090') ";
                }
                else
                {
                    return "";
                }

                int i = 0;
                DB.ConexaoSql ConSql = new DB.ConexaoSql();
                using (System.Data.SqlClient.SqlConnection connection = ConSql.Open())
                {
                    // The query text is handed to the DAO as built; after the first id, ids are
                    // joined with a comma and a space.
                    foreach (NfSaidaItens linha in new NfSaidaItensDAO(connection).ListarProdutosSemCBENEF(vSQLProd))
                    {
                        if (i == 0)
                        {
                            vListaProdutos = vListaProdutos + "ProdId=" + linha.produto_id.ToString();
                        }
                        else
                        {
                            vListaProdutos = vListaProdutos + ", " + linha.produto_id.ToString();
                        }
                        i++;
                    }
                }
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "ConsultaNotaDuplicata: " + erro.Message);
            }
            return vListaProdutos;
        }

        /// <summary>
        /// Returns true when any non-null note has the given key; a failed query is logged and
        /// reads as no duplicate.
        /// </summary>
        private static bool ConsultaNotaDuplicata(string chaveNfe, DAO.NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            bool encontrou = false;
            try
            {
                int contreg = 0;
                DB.ConexaoSql ConSql = new DB.ConexaoSql();
                using (System.Data.SqlClient.SqlConnection connection = ConSql.Open())
                {
                    // After the first non-null row, encontrou stays true whatever the later rows
                    // hold.
                    foreach (NfSaida linha in new NfSaidaDAO(connection).ConsultaNf_chavenfe(chaveNfe))
                    {
                        if (linha != null)
                        {
                            contreg++;
                        }
                        if (contreg > 0)
                        {
                            encontrou = true;
                        }
                    }
                }
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "ConsultaNotaDuplicata: " + erro.Message);
            }
            return encontrou;
        }

        /// <summary>
        /// Deletes the note record through Tran and logs its id; errors are thrown on.
        /// </summary>
        private static void ExcluirNotaDuplicata(NfSaida rmNF, NfSaidaDAO rmNfSaidaDAO, System.Data.SqlClient.SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.ExcluirRegistro(rmNF, Tran);
                UteisForms.ArquivoLog(ArquivoMensagem, "ExcluirNotaDuplicata: Excluir NFSaida: IdNFSaida: " + rmNF.nf_saida_id.ToString());
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Loads the company record. An empty or non-integer id returns null without touching the
        /// database, and errors are thrown on.
        /// </summary>
        private Empresa CarregaDadosEmpresa(string Id)
        {
            Empresa rmEmpresa = null;

            if (Id == "")
            {
                return rmEmpresa;
            }

            try
            {
                if (UteisForms.ValidaConvertStringTOInt(Id))
                {
                    DB.ConexaoSql ConSql = new DB.ConexaoSql();
                    using (System.Data.SqlClient.SqlConnection Con = ConSql.Open())
                    {
                        rmEmpresa = new EmpresaDAO(Con).LocalizarRegistro(int.Parse(Id));
                    }
                    ConSql.Close();
                }
            }

            catch (Exception err)
            {
                throw err;
            }
            return rmEmpresa;
        }

    }
}
