/*
 * Wraps the ACBrLib NFe, CTe, MDFe, Boleto and Mail libraries for a Windows Forms application. It
 * writes their saved configuration, prints and exports the DANFE, voids number ranges, cancels
 * notes, sends email, and downloads and manifests documents from the national distribution
 * service. Most NFe operations put a fresh library instance in the ACBrNFe field, clear its list,
 * make one call, parse the INI-style answer with ACBrIniFile.Parse, read CStat and XMotivo, and
 * dispose the instance in finally. The distribution methods first rewrite ModeloDF through
 * SetarModeloDFnaLibIni. They then pass each document section to LeRetornoManifestacaoPorChave,
 * which appends ManifestacaoNota records to the static ArrayNotas, and they store the last NSU
 * through AtualizarUltimoNSU. Most errors are shown with MsgUI instead of being thrown.
 */
using ACBrLib.Boleto;
using ACBrLib.Core;
using ACBrLib.Core.DFe;
using ACBrLib.CTe;
using ACBrLib.Mail;
using ACBrLib.MDFe;
using ACBrLib.NFe;
using ACBrLib.Sat;
using BLL;
using DAO;
using DB;
using POJOS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using UTEIS;

namespace ACBrConfig
{
    public class UteisNFeAcbr
    {

        #region(Metodos)
        /// <summary>
        /// These paths are built from Application.StartupPath when the static fields are
        /// initialised, so they point next to the executable whatever the current directory is.
        /// </summary>
        private static string CaminhoNfe = Application.StartupPath + "\\NFe.INI";
        private static string ArquivoEnt = Application.StartupPath + "\\ent.txt";
        private static string ArquivoSai = Application.StartupPath + "\\sai.txt";
        private static string ArquivoEvento = Application.StartupPath + "\\CCe.ini";
        /// <summary>
        /// Receives the trace lines that the distribution and manifestation methods write through
        /// UteisForms.ArquivoLog, including the raw parsed answers.
        /// </summary>
        private static string ArquivoLogManifest = Application.StartupPath + "\\log_erro_manifestacao.txt";
        /// <summary>
        /// ApagaArquivo deletes this file at the start of CarregaConfig, so it only holds the trace
        /// of the latest configuration load.
        /// </summary>
        private static string ArquivoLogcarregaLib = Application.StartupPath + "\\log_carrega_abrLib.txt";
        /// <summary>
        /// Shared working instance for most NFe methods. Each one creates it, uses it, disposes it
        /// and sets it back to null. Because they all use this one field, calls on the same
        /// UteisNFeAcbr object must not overlap.
        /// </summary>
        private ACBrLib.NFe.ACBrNFe ACBrNFe;
        private ACBrLib.Mail.ACBrMail acBrMail;
        private ACBrLib.Core.ACBrIniFile _vendaIni = new ACBrLib.Core.ACBrIniFile();
        private static FileStream fs = null; //cria o fluxo do arquivo
        private static StreamWriter writer = null; //cria o escritorio para escrever no arquivo
        /// <summary>
        /// Filled by DadosContaBancaria and read right afterwards by CarregaConfig to decide
        /// whether the boleto settings are written at all.
        /// </summary>
        private ContaBancaria rmContaBancaria;

        public static string StatusSefaz = "";
        public static string cStatus_Manifestacao = "";
        public static string XMotivo_Manifestacao = "";
        public static string arquivo_manifestacao = "";
        public static string NSU = "";
        public static string XML_Manifestacao = "";
        /// <summary>
        /// Static list shared by every instance. LeRetornoManifestacaoPorChave appends
        /// ManifestacaoNota objects to it, and this class only ever adds to it, so callers read and
        /// empty it themselves.
        /// </summary>
        public static ArrayList ArrayNotas = new ArrayList();

        /// <summary>
        /// Asks the web service for its status on a new instance and shows the answer as "CStat -
        /// XMotivo", for example "107 - Servico em Operacao". On any exception it shows the message
        /// and still disposes in finally.
        /// </summary>
        private void ConsultarSatusServico()
        {
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                ACBrNFe.LimparLista();
                // The answer is INI text. Section 0 holds the status fields, which is why the keys
                // are read from index 0.
                var xmlRetorno = ACBrIniFile.Parse(ACBrNFe.StatusServico());
                string cStat = "";
                string xMotivo = "";
                cStat = xmlRetorno[0]["CStat"];
                xMotivo = xmlRetorno[0]["XMotivo"];
                MsgUI.Show(cStat + " - " + xMotivo, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception Ex)
            {
                MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
        }

        /// <summary>
        /// Prints the DANFE for one note's XML. tipo 1 is the cancelled case and adds a final true
        /// argument to Imprimir. Any other value prints normally.
        /// </summary>
        private void ImprimeDanfe(string XML, int tipo)
        {
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                // Only the empty string is caught here; a null XML goes on to CarregarXML. The
                // early return still runs the finally block, so the instance is disposed either
                // way.
                if (XML == "")
                {
                    MsgUI.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }


                // Clearing the list first makes sure only this XML is printed, not notes left over
                // from an earlier load.
                ACBrNFe.LimparLista();
                ACBrNFe.CarregarXML(XML);

                if (tipo == 1) //Cancelado
                {
                    ACBrNFe.Imprimir("", 1, "", true);
                }
                else
                {
                    ACBrNFe.Imprimir("", 1, "");
                }
            }
            catch (Exception Ex)
            {
                MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
        }

        /// <summary>
        /// Same flow as ImprimeDanfe, but the loaded note is sent to ImprimirPDF, and the PDF is
        /// written wherever the saved configuration points. The caller is not told the path.
        /// </summary>
        public void ExportarPDF(string XML)
        {
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                if (XML == "")
                {
                    MsgUI.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                ACBrNFe.LimparLista();
                ACBrNFe.CarregarXML(XML);
                ACBrNFe.ImprimirPDF();
            }
            catch (Exception Ex)
            {
                MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
        }

        /// <summary>
        /// Unlike ExportarPDF, this method throws instead of showing a dialog, and it returns the
        /// full path of the generated PDF. That lets it run without user interaction.
        /// </summary>
        public string ExportarPDFHeadless(string xml, string chave)
        {
            if (string.IsNullOrWhiteSpace(xml))
                throw new Exception("Nota sem XML para gerar a DANFE.");

            // pasta recomendada: junto do .exe (funciona em dev e em publicado)
            var pasta = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "pdf");
            // CreateDirectory does nothing if the folder already exists, so repeated calls are
            // harmless.
            System.IO.Directory.CreateDirectory(pasta);
            // também cria em CurrentDirectory caso a lib ignore PathPDF e use o CWD
            try { System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "pdf")); } catch { }
            // Reference time for finding the PDF by date. Starting three seconds early accepts
            // files stamped just before this moment. For example, at 10:00:05 any PDF written from
            // 10:00:02 on counts.
            var antes = System.DateTime.Now.AddSeconds(-3);

            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                ACBrNFe.LimparLista();

                // PathPDF is written to all three DANFE sessions. Each write sits in its own empty
                // catch, so a session that rejects the key does not stop the others or the
                // printing.
                foreach (ACBrLib.Core.ACBrSessao s in new[]
                {
            ACBrLib.Core.ACBrSessao.DANFE,
            ACBrLib.Core.ACBrSessao.DANFENFe,
            ACBrLib.Core.ACBrSessao.DANFENFCe
        })
                {
                    try { ACBrNFe.ConfigGravarValor(s, "PathPDF", pasta); } catch { } // ignora se a prop não existir nessa sessão
                }
                // The XML is loaded only after PathPDF has been set, so ImprimirPDF uses the
                // folder prepared above.
                ACBrNFe.CarregarXML(xml);
                ACBrNFe.ImprimirPDF();

                // --- resolver caminho do PDF gerado ---
                var candidatas = new System.Collections.Generic.List<string>();

                // Search order for the PDF: the prepared folder first, then whatever PathPDF each
                // session now reports, then the current-directory pdf folder, then the
                // executable's folder.
                candidatas.Add(pasta);

                // Reads PathPDF back in the reverse order of writing. An empty or unreadable value
                // is skipped, so the list only gains folders the library actually reports.
                foreach (ACBrLib.Core.ACBrSessao s in new[]
                {
            ACBrLib.Core.ACBrSessao.DANFENFCe,
            ACBrLib.Core.ACBrSessao.DANFENFe,
            ACBrLib.Core.ACBrSessao.DANFE
        })
                {
                    try
                    {
                        var p = ACBrNFe.ConfigLerValor<string>(s, "PathPDF");
                        if (!string.IsNullOrWhiteSpace(p))
                            candidatas.Add(p.Trim());
                    }
                    catch { }
                }

                candidatas.Add(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "pdf"));
                candidatas.Add(System.AppDomain.CurrentDomain.BaseDirectory);

                // First pass: the expected file name is the access key plus ".pdf". The first
                // existing folder that holds it wins. For example, key K in folder pasta gives
                // pasta\K.pdf.
                foreach (var dir in candidatas)
                {
                    if (string.IsNullOrWhiteSpace(dir) || !System.IO.Directory.Exists(dir)) continue;

                    var esperado = System.IO.Path.Combine(dir, chave + ".pdf");
                    if (System.IO.File.Exists(esperado))
                        return esperado;
                }

                // Second pass, used only when no file matched by name: the newest PDF written
                // since antes across all candidate folders. A folder listed twice is simply
                // searched twice.
                System.IO.FileInfo ultimoPdf = null;
                foreach (var dir in candidatas)
                {
                    if (string.IsNullOrWhiteSpace(dir) || !System.IO.Directory.Exists(dir)) continue;

                    // Inside one folder the newest qualifying PDF is taken. Across folders, a
                    // later folder replaces ultimoPdf only when its file is strictly newer.
                    var achado = new System.IO.DirectoryInfo(dir)
                        .GetFiles("*.pdf")
                        .Where(f => f.LastWriteTime >= antes)
                        .OrderByDescending(f => f.LastWriteTime)
                        .FirstOrDefault();

                    if (achado != null)
                    {
                        if (ultimoPdf == null || achado.LastWriteTime > ultimoPdf.LastWriteTime)
                            ultimoPdf = achado;
                    }
                }

                if (ultimoPdf != null) return ultimoPdf.FullName;

                // Reached only when neither pass finds a file. The message lists every folder
                // searched and the key, so the caller can see where it looked.
                throw new Exception("ImprimirPDF rodou mas não localizei o PDF. Procurei em: " +
                    string.Join(" | ", candidatas) + " (chave " + chave + ").");
            }
            finally
            {
                // The null check is needed because ACBrNFe can be null if the constructor itself
                // threw.
                if (ACBrNFe != null) { ACBrNFe.Dispose(); ACBrNFe = null; }
            }
        }


        /// <summary>
        /// Voids a number range with the company CNPJ. Returns the CStat text from the answer, for
        /// example "135" when the voiding succeeded, or "" when an exception was caught.
        /// </summary>
        public string InutilizarNfe(string Motivo, string Ano, string Serie, string NumeracaoIni, string NumeracaoFim, string Modelo)
        {
            string stats = "";
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                ACBrNFe.LimparLista();
                // Every numeric argument goes through Convert.ToInt32. Non-numeric text throws
                // before the web service is called, and the catch below turns that into a message
                // and an empty return.
                var retorno = ACBrIniFile.Parse(ACBrNFe.Inutilizar(UteisEmpresa.Cnpj, Motivo, Convert.ToInt32(Ano), Convert.ToInt32(Modelo), Convert.ToInt32(Serie), Convert.ToInt32(NumeracaoIni), Convert.ToInt32(NumeracaoFim)));
                string cStat = retorno[0]["CStat"];
                string xMotivo = retorno[0]["XMotivo"];
                // The wait screen is closed before any message box, so the dialog is not hidden
                // behind it. This method does not open that screen itself; the caller does.
                SplashScreenManager.Close();
                if (cStat == "135") //Inutilizado com sucesso
                {
                    stats = cStat;
                    string XML = retorno[0]["XML"];
                    string nProt = retorno[0]["nProt"];
                    MsgUI.Show(cStat + " - " + xMotivo, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Prints the voiding event from the XML returned in section 0. This happens
                    // only on 135.
                    ACBrNFe.ImprimirEvento(XML);
                }
                else
                {
                    MsgUI.Show(cStat + " - " + xMotivo, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    stats = cStat;
                }
            }
            catch (Exception Ex)
            {
                // Returning inside catch still runs finally, so the instance is disposed before ""
                // reaches the caller.
                MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error); return "";
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
            return stats;
        }


        /// <summary>
        /// Uses the field ACBrNFe without creating it. A caller must have set it first, or the call
        /// throws, and the catch then shows the error and returns false. Returns true only when
        /// the cancellation is homologated (135).
        /// </summary>
        private bool CancelaNFe(int idNota, string xml, string chaveNFe, string Motivo)
        {
            // Starts as true, but every path below sets it, so the result depends only on the
            // CStat check or on an exception.
            bool retorno = true;
            SplashScreenManager.Show<FrmWait>();
            try
            {
                ACBrNFe.LimparLista();
                // Sends the cancellation for the key with the given reason and the company CNPJ.
                // Section 0 of the answer carries CStat, XMotivo, the event XML and the protocol.
                var retornoini = ACBrIniFile.Parse(ACBrNFe.Cancelar(chaveNFe, Motivo, UteisEmpresa.Cnpj, 1));
                string cStat = retornoini[0]["CStat"];
                string xMotivo = retornoini[0]["XMotivo"];
                SplashScreenManager.Close();
                if (cStat == "135")
                {
                    retorno = true;
                    string XML = retornoini[0]["XML"];
                    string nProt = retornoini[0]["nProt"];
                    MsgUI.Show(cStat + " - " + xMotivo, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Prints the cancellation event using both the note's own XML (parameter xml)
                    // and the event XML returned by the service (XML). The two differ only in
                    // case.
                    ACBrNFe.ImprimirEvento(xml, XML);
                }
                else
                {
                    MsgUI.Show(cStat + " - " + xMotivo, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    retorno = false;
                }
            }
            catch (Exception Ex)
            {
                retorno = false;
                SplashScreenManager.Close();
                MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SplashScreenManager.Close();
            }
            return retorno;
        }

        /// <summary>
        /// Writes the saved configuration of the NFe, CTe and MDFe libraries, and of Boleto when a
        /// bank account is found, from the company data (UteisEmpresa) and the system settings
        /// (ConfiguracaoSistema). Each library is given its values on its own instance and then
        /// saved with ConfigGravar. Every instance is disposed in finally.
        /// </summary>
        public void CarregaConfig()
        {
            // Deleting the load log first means the ArquivoLog lines written below describe only
            // this run.
            ApagaArquivo();
            // These locals hide the class field of the same name, so this method never touches the
            // shared ACBrNFe instance used by the other methods.
            ACBrLib.NFe.ACBrNFe ACBrNFe = null;
            ACBrLib.CTe.ACBrCTe ACBrCTe = null;
            ACBrLib.MDFe.ACBrMDFe ACBrMDFe = null;
            ACBrLib.Boleto.ACBrBoleto ACBrBoleto = null;

            try
            {
                // NFe
                ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
                // CTe
                ACBrCTe = new ACBrLib.CTe.ACBrCTe("", "");

                //MDFe
                ACBrMDFe = new ACBrLib.MDFe.ACBrMDFe("", "");

                // Log level and log folder are set in the Principal session. The folder is created
                // first so the library has somewhere to write.
                ACBrNFe.ConfigGravarValor(ACBrSessao.Principal, "LogNivel", 4);

                var logdir = Path.Combine(Application.StartupPath, "Logs");
                if (!Directory.Exists(logdir)) Directory.CreateDirectory(logdir);
                ACBrNFe.ConfigGravarValor(ACBrSessao.Principal, "LogPath", logdir);

                // IdCSC and CSC come from the company token fields.
                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "IdCSC", UteisEmpresa.IdToken);
                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "CSC", UteisEmpresa.Token);


                // Schema folders are per document type under the startup folder; CTe and MDFe use
                // their own subfolders further down.
                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "PathSchemas", Application.StartupPath + @"\" + @"Schemas\NFe\");

                ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "UF", UteisEmpresa.Estado);

                // Only the exact string "2" selects homologation. Any other value, including
                // empty, selects production. CTe and MDFe repeat this rule below.
                if (UteisEmpresa.NFEAMBIENTE == "2")
                {
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "Ambiente", ACBrLib.Core.DFe.TipoAmbiente.Homologacao);

                    // TagNT2018005 is written only for companies in MG, with the same environment
                    // value as Ambiente.
                    if (UteisEmpresa.Estado == "MG")
                    {
                        ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "TagNT2018005", ACBrLib.Core.DFe.TipoAmbiente.Homologacao);
                    }
                }
                else
                {
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "Ambiente", ACBrLib.Core.DFe.TipoAmbiente.Producao);

                    if (UteisEmpresa.Estado == "MG")
                    {
                        ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "TagNT2018005", ACBrLib.Core.DFe.TipoAmbiente.Producao);
                    }
                }
                
                // The stored emission type is one higher than the value the library receives. For
                // example "1" becomes 0. Non-numeric text throws, and the outer catch shows it.
                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "FormaEmissao", Convert.ToInt32(POJOS.ConfiguracaoSistema.TipoEmissaoNFe) - 1);

                // XML storage: keep generated files and save files, separate folders by CNPJ and
                // model but not by month, and do not use the emission-date path.
                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "SalvarGer", true);

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "SepararPorMes", false);

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "AdicionarLiteral", false);

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "EmissaoPathNFe", false);

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "SalvarArq", true);

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "SepararPorCNPJ", true);

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "SepararPorModelo", true);

                // Authorised notes, voided ranges and events are saved in separate XML_VENDAS,
                // XML_INUT and XML_EVENTOS folders, each with an NFe subfolder.
                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "PathNFe", Application.StartupPath + "\\XML_VENDAS\\NFe\\");

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "PathInu", Application.StartupPath + "\\XML_INUT\\NFe\\");

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "PathEvento", Application.StartupPath + "\\XML_EVENTOS\\NFe\\");

                // Timeout, waiting, retries and retry interval all come from ConfiguracaoSistema.
                // The last three are converted to int, so non-numeric text throws here.
                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "Timeout", POJOS.ConfiguracaoSistema.acbr_timeout_nfe);

                // Only "S" writes "1"; any other value writes "0".
                if (POJOS.ConfiguracaoSistema.acbr_ajustar_aut_nfe == "S")
                    ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "AjustaAguardaConsultaRet", "1");
                else
                    ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "AjustaAguardaConsultaRet", "0");

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "AguardarConsultaRet", Convert.ToInt32(POJOS.ConfiguracaoSistema.acbr_aguardar_nfe));

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "Tentativas", Convert.ToInt32(POJOS.ConfiguracaoSistema.acbr_tentativas_nfe));

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "IntervaloTentativas", Convert.ToInt32(POJOS.ConfiguracaoSistema.acbr_intervalo_nfe));

                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "SSLType", "5");

                ////DANFE (NFe)
                if (POJOS.ConfigRetaguarda.caminhoLogoEmpresa != null)
                {
                    // The logo path is written only when set. If it is null, PathLogo keeps
                    // whatever the saved configuration already had.
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DANFE, "PathLogo", POJOS.ConfigRetaguarda.caminhoLogoEmpresa.ToString());
                }

                //Configuração do certificado

                if (POJOS.ConfiguracaoSistema.acbr_numero_certificado != "" && POJOS.ConfiguracaoSistema.acbr_numero_certificado != null)
                {
                    // The whole certificate block, and the email block inside it, runs only when a
                    // certificate number is configured. The crypto, HTTP and signing libraries are
                    // chosen by GetEnum, so the setting strings must match part of an enum name.
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "SSLCryptLib", GetEnum<SSLCryptLib>(POJOS.ConfiguracaoSistema.acbr_cript));
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "SSLHttpLib", GetEnum<SSLHttpLib>(POJOS.ConfiguracaoSistema.acbr_httplib));
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "SSLXmlSignLib", GetEnum<SSLXmlSignLib>(POJOS.ConfiguracaoSistema.acbr_xmlsign));

                    // File path, PFX data, password and serial number are all written. The library
                    // decides which of them it uses.
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "ArquivoPFX", POJOS.ConfiguracaoSistema.acbr_caminho_certificado);
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "DadosPFX", POJOS.ConfiguracaoSistema.acbr_dadospfx_certificado);
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "Senha", POJOS.ConfiguracaoSistema.acbr_senha_certificado);
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "NumeroSerie", POJOS.ConfiguracaoSistema.acbr_numero_certificado);

                    ////Configurações de Email
                    ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "Nome", UteisEmpresa.RazaoSocial);
                    // The email account and the login user are both set to the same configured
                    // address.
                    ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "Conta", POJOS.ConfiguracaoSistema.UsuarioEmail);
                    ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "Usuario", POJOS.ConfiguracaoSistema.UsuarioEmail);
                    ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "Senha", POJOS.ConfiguracaoSistema.SenhaEmail);
                    ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "Servidor", POJOS.ConfiguracaoSistema.ServidorEmail);
                    ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "Porta", POJOS.ConfiguracaoSistema.PortaEmail);
                    // SSL and TLS are chosen separately; each is "1" only when its setting is "S".
                    if (POJOS.ConfiguracaoSistema.certificado_ssl == "S")
                    {
                        ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "SSL", "1");
                    }
                    else
                    {
                        ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "SSL", "0");
                    }
                    if (POJOS.ConfiguracaoSistema.certificado_tsl == "S")
                    {
                        ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "TLS", "1");
                    }
                    else
                    {
                        ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "TLS", "0");
                    }
                }

                ////Configurações da Empresa ////
                UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrNFe()  - CNPJ: " + UteisEmpresa.Cnpj);
                // The emitter data is written last, right before ConfigGravar, so the saved NFe
                // file includes it.
                ACBrNFe.ConfigGravarValor(ACBrSessao.EmitenteNFe, "CNPJ", UteisEmpresa.Cnpj);
                ACBrNFe.ConfigGravarValor(ACBrSessao.EmitenteNFe, "RazaoSocial", UteisEmpresa.RazaoSocial);
                ACBrNFe.ConfigGravarValor(ACBrSessao.EmitenteNFe, "NomeFantasia", UteisEmpresa.NomeEmpresa);
                ACBrNFe.ConfigGravarValor(ACBrSessao.EmitenteNFe, "Email", UteisEmpresa.Email);
                ACBrNFe.ConfigGravarValor(ACBrSessao.EmitenteNFe, "Telefone", UteisEmpresa.Telefone);
                ACBrNFe.ConfigGravarValor(ACBrSessao.EmitenteNFe, "WebSite", UteisEmpresa.WebSite);

                ///Grava as configurações no Arquivo
                ACBrNFe.ConfigGravar();




                // The CTe settings use the same flags as NFe, except SepararPorCNPJ is false here
                // and in MDFe but true for NFe.
                ACBrCTe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Principal, "LogNivel", 4);

                //CTe
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "PathSchemas", Application.StartupPath + @"\" + @"Schemas\CTe\");

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SalvarGer", true);

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SepararPorMes", false);

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "AdicionarLiteral", false);

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "EmissaoPathCTe", false);

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SalvarArq", true);

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SepararPorCNPJ", false);

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SepararPorModelo", true);

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "PathCTe", Application.StartupPath + "\\XML_VENDAS\\CTe\\");

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "PathInu", Application.StartupPath + "\\XML_INUT\\CTe\\");

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "PathEvento", Application.StartupPath + "\\XML_EVENTOS\\CTe\\");

                if (UteisEmpresa.NFEAMBIENTE == "2")
                {
                    ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "Ambiente", ACBrLib.Core.DFe.TipoAmbiente.Homologacao);
                }
                else
                {
                    ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "Ambiente", ACBrLib.Core.DFe.TipoAmbiente.Producao);
                }

                // CTe and MDFe reuse the NFe timeout value.
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SSLType", "5");

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "Timeout", POJOS.ConfiguracaoSistema.acbr_timeout_nfe);

                ///Grava as configurações no Arquivo
                ACBrCTe.ConfigGravar();





                // MDFe gets the same storage flags and paths as CTe, but no voided-range path.
                ACBrMDFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Principal, "LogNivel", 4);

                //MDFe
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "PathSchemas", Application.StartupPath + @"\" + @"Schemas\MDFe\");

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SalvarGer", true);

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SepararPorMes", false);

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "AdicionarLiteral", false);

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "EmissaoPathMDFe", false);

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SalvarArq", true);

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SepararPorCNPJ", false);

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SepararPorModelo", true);

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "PathMDFe", Application.StartupPath + "\\XML_VENDAS\\MDFe\\");

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "PathEvento", Application.StartupPath + "\\XML_EVENTOS\\MDFe\\");

                if (UteisEmpresa.NFEAMBIENTE == "2")
                {
                    ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "Ambiente", ACBrLib.Core.DFe.TipoAmbiente.Homologacao);
                }
                else
                {
                    ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "Ambiente", ACBrLib.Core.DFe.TipoAmbiente.Producao);
                }

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SSLType", "5");

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "Timeout", POJOS.ConfiguracaoSistema.acbr_timeout_nfe);

                ///Grava as configurações no Arquivo
                ACBrMDFe.ConfigGravar();



                //Boleto
                try
                {
                    // Boleto has its own try, so a boleto failure only shows its own message. The
                    // NFe, CTe and MDFe settings have already been saved by then.
                    UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrBoleto()  ConfiguracaoSistema.ContaBancariaIdBoleto =" + POJOS.ConfiguracaoSistema.ContaBancariaIdBoleto.ToString());

                    ACBrBoleto = new ACBrLib.Boleto.ACBrBoleto("", "");
                    // Fills the field rmContaBancaria. If the configured account is not found, the
                    // boleto section is skipped and nothing is saved for Boleto.
                    DadosContaBancaria(POJOS.ConfiguracaoSistema.ContaBancariaIdBoleto);
                    if (rmContaBancaria != null)
                    {
                        string TipoInscricao = "";

                        try
                        {
                            // A document shorter than 14 characters is treated as a CPF
                            // (TipoInscricao "0") and written as it is. Anything longer is treated
                            // as a CNPJ ("1") and left-padded with zeros to 14 characters.
                            if (UteisEmpresa.Cnpj.Length < 14)
                            {
                                TipoInscricao = "0";
                                UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrBoleto()  BoletoCedenteConfig (0) TipoInscricao = " + TipoInscricao + " | CNPJ: " + UteisEmpresa.Cnpj);
                                ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "CNPJCPF", UteisEmpresa.Cnpj);
                                UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrBoleto()  BoletoCedenteConfig (1) TipoInscricao = " + TipoInscricao + " | CNPJ: " + UteisEmpresa.Cnpj);
                                ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "TipoInscricao", TipoInscricao);
                                UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrBoleto()  BoletoCedenteConfig (2) TipoInscricao = " + TipoInscricao + " | CNPJ: " + UteisEmpresa.Cnpj);
                            }
                            else
                            {
                                TipoInscricao = "1";
                                UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrBoleto()  BoletoCedenteConfig (0) TipoInscricao = " + TipoInscricao + " | CNPJ: " + UteisEmpresa.Cnpj);
                                ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "TipoInscricao", TipoInscricao);
                                UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrBoleto()  BoletoCedenteConfig (2) TipoInscricao = " + TipoInscricao + " | CNPJ: " + UteisEmpresa.Cnpj);
                                // PadLeft only adds zeros when the string is shorter than 14, so
                                // in this branch the value goes through unchanged.
                                ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "CNPJCPF", UteisEmpresa.Cnpj.PadLeft(14, '0'));
                                UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrBoleto()  BoletoCedenteConfig (1) TipoInscricao = " + TipoInscricao + " | CNPJ: " + UteisEmpresa.Cnpj);
                            }
                            UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrBoleto()  BoletoCedenteConfig TipoInscricao =" + TipoInscricao + " | CNPJ: " + UteisEmpresa.Cnpj);
                        }
                        catch (Exception Exc)
                        {
                            UteisForms.ArquivoLog(ArquivoLogcarregaLib, "CarregaConfig: ACBrBoleto()  BoletoCedenteConfig TipoInscricao =" + TipoInscricao + " | Exception: " + Exc.Message + " | CNPJ: " + UteisEmpresa.Cnpj);
                            // If a write above threw, both values are written again and the file
                            // is saved at once. TipoInscricao keeps whatever was assigned before
                            // the failure.
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "TipoInscricao", TipoInscricao);
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "CNPJCPF", UteisEmpresa.Cnpj);
                            ACBrBoleto.ConfigGravar();
                        }
                        // codbanco must be numeric, otherwise Convert throws and the boleto catch
                        // shows the error. A bank that GetIndiceAcbr does not know gets an empty
                        // TipoCobranca.
                        var _codigoBanco = Convert.ToInt32(rmContaBancaria.codbanco);
                        // The bank's index is the library's bank type: for example 756 gives 9.
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoBancoConfig, "TipoCobranca", GetIndiceAcbr(_codigoBanco));

                        // For Sicoob (756), the cedente code is the code text followed directly by
                        // its check digit. Other banks use the code alone.
                        if (_codigoBanco == 756) //Sicoob
                        {
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "CodigoCedente", rmContaBancaria.codigo_cedente + rmContaBancaria.digito_cedente);
                        }
                        else
                        {
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "CodigoCedente", rmContaBancaria.codigo_cedente);
                        }
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Bairro", UteisEmpresa.Bairro);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "CEP", UteisEmpresa.Cep);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Cidade", UteisEmpresa.Cidade);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Complemento", UteisEmpresa.complemento);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Logradouro", UteisEmpresa.Logradouro);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Nome", UteisEmpresa.RazaoSocial);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "NumeroRes", UteisEmpresa.Numero);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Telefone", UteisEmpresa.Telefone);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "UF", UteisEmpresa.Estado);
                        // The wallet type is fixed at "1" for every bank.
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "TipoCarteira", "1"); //aStr(C),carteira, Simples ou Registrada,

                        ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.BoletoConfig, "Layout", rmContaBancaria.layout_boleto.ToString());

                        // Bank-specific cedente fields: Sicoob gets modality "01", and Banco do
                        // Brasil (1) gets its agreement and uses the wallet variation as modality.
                        // Other banks get neither.
                        if (_codigoBanco == 756) //Sicoob
                        {
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Modalidade", "01");
                        }
                        else if (_codigoBanco == 1) //Banco Brasil
                        {
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Convenio", rmContaBancaria.convenio);
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Modalidade", rmContaBancaria.variacao_carteira);
                        }

                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Agencia", rmContaBancaria.agencia);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "AgenciaDigito", rmContaBancaria.digito_agencia);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "Conta", rmContaBancaria.numero_conta);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "ContaDigito", rmContaBancaria.digito_conta);

                        // Only Sicoob gets an explicit agency/account check digit, "0".
                        if (_codigoBanco == 756) //Sicoob
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "DigitoVerificadorAgenciaConta", "0");

                        // Remittance and return folders and the CNAB layout come from the bank
                        // account record.
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.Arquivos, "DirArqRemessa", rmContaBancaria.caminho_remessa);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.Arquivos, "DirArqRetorno", rmContaBancaria.caminho_retorno);
                        ACBrBoleto.ConfigGravarValor(ACBrSessao.Arquivos, "LayoutRemessa", rmContaBancaria.CNAB.ToString());

                        // TipoInscricao is written again with the same length rule, so it holds
                        // even when the earlier try block ended in its catch.
                        if (UteisEmpresa.Cnpj.Length < 14)
                        {
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "TipoInscricao", "0");
                        }
                        else
                        {
                            ACBrBoleto.ConfigGravarValor(ACBrSessao.BoletoCedenteConfig, "TipoInscricao", "1");
                        }
                        ///Grava as configurações no Arquivo
                        ACBrBoleto.ConfigGravar();
                    }
                }
                catch (Exception ex)
                {
                    MsgUI.Show("ERRO AO CARREGAR ACBRBoleto " + ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            catch (Exception Es)
            {
                // Any failure while creating or configuring NFe, CTe or MDFe lands here. Settings
                // written before that point but not yet saved with ConfigGravar are lost with the
                // disposed instance.
                MsgUI.Show(Es.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                //Finaliza
                ACBrNFe?.Dispose();
                ACBrNFe = null;

                // The null-conditional calls skip any library that was never created because an
                // earlier step threw.
                ACBrCTe?.Dispose();
                ACBrCTe = null;

                ACBrMDFe?.Dispose();
                ACBrMDFe = null;

                ACBrBoleto?.Dispose();
                ACBrBoleto = null;

            }
        }

        /// <summary>
        /// Sets or clears PathLogo on a fresh instance and saves it with ConfigGravar.
        /// </summary>
        public void CarregaConfigLogo(Boolean carrega)
        {
            ACBrLib.NFe.ACBrNFe ACBrNFe = null;
            try
            {
                // NFe
                ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");

                //DANFE
                if (carrega)
                {
                    // When carrega is true but no logo path is set, nothing is written, and
                    // ConfigGravar saves the configuration unchanged.
                    if (POJOS.ConfigRetaguarda.caminhoLogoEmpresa != null)
                    {
                        ACBrNFe.ConfigGravarValor(ACBrSessao.DANFE, "PathLogo", POJOS.ConfigRetaguarda.caminhoLogoEmpresa.ToString());
                    }
                }
                else
                {
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DANFE, "PathLogo", "");
                }
                ACBrNFe.ConfigGravar();
            }
            catch (Exception Es)
            {
                MsgUI.Show(Es.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                //Finaliza
                ACBrNFe?.Dispose();
                ACBrNFe = null;
            }
        }

        /// <summary>
        /// Returns the first value, in Enum.GetValues order, whose name contains s. If none
        /// matches, it returns default(T), the value whose underlying number is zero. A null s
        /// throws from Contains.
        /// </summary>
        private T GetEnum<T>(String s)
        {
            foreach (T val in Enum.GetValues(typeof(T)))
            {
                if (val.ToString().Contains(s)) return val;
            }
            return default;
        }

        /// <summary>
        /// Emails the note through the NFe library. ArquivoXML is passed as the note argument and
        /// email as the recipient. Returns false after showing the error message; otherwise returns
        /// true.
        /// </summary>
        public bool EnviarEmailACBr(string ArquivoXML, string email, string Mensagem, string Assunto)
        {
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                ACBrNFe.EnviarEmail(email, ArquivoXML, true, Assunto, Mensagem, null, null);
            }
            catch (Exception Ex)
            {
                MsgUI.Show(Ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
            return true;
        }

        /// <summary>
        /// Sends the address, subject and body with ArquivoAnexo attached.
        /// </summary>
        public bool EnviarEmailACBrGeral(string ArquivoAnexo, string email, string Mensagem, string Assunto)
        {
            acBrMail = new ACBrLib.Mail.ACBrMail("", "");
            try
            {
                acBrMail.Clear();
                // The address is also used as the display name.
                acBrMail.AddAddress(email, email);
                acBrMail.SetSubject(Assunto);
                acBrMail.AddBody(Mensagem);
                // The same text is used as the HTML body and the plain-text alternative.
                acBrMail.AddAltBody(Mensagem);
                acBrMail.AddAttachment(ArquivoAnexo);
                acBrMail.Send();
            }
            catch (Exception Ex)
            {
                MsgUI.Show(Ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                acBrMail.Dispose();
                acBrMail = null;
            }
            return true;
        }

        /// <summary>
        /// Downloads documents for the company CNPJ starting after UltimoNsu, follows pages up to
        /// the maxNSU of the first answer, and sends every document section to
        /// LeRetornoManifestacaoPorChave. Returns status and reason in a DadoNFeRetorno. Returns
        /// null on 656 or on an exception. When _origem is "buscarxml" the error dialogs are
        /// suppressed.
        /// </summary>
        public POJOS.DadoNFeRetorno DistribuicaoDFe(String UltimoNsu, String _origem)
        {
            DadoNFeRetorno _dadoRetorno = null;
            int ultNSU = 0;
            int maxNSU = 0;
            try
            {
                // ModeloDF is saved as 55 before the working instance is created, so that instance
                // starts from that saved configuration.
                SetarModeloDFnaLibIni("55");

                ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
                ACBrNFe.LimparLista();
                // Removes sai.txt and CCe.ini left by earlier runs before querying.
                ApagaArquivoSaida();

                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: UltimoNsu: " + UltimoNsu);

                var retIni = ACBrIniFile.Parse(ACBrNFe.DistribuicaoDFePorUltNSU(UteisEmpresa.CodigoUf, UteisEmpresa.Cnpj, UltimoNsu).Resposta);

                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: UltimoNsu: " + UltimoNsu + " retIni: :" + retIni);

                string CStat = "";
                string XMotivo = "";

                CStat = retIni[0]["CStat"];
                XMotivo = retIni[0]["XMotivo"];
                // ultNSU and maxNSU are converted with Convert.ToInt32, so a missing key gives 0
                // and an NSU above int.MaxValue throws into the catch.
                ultNSU = Convert.ToInt32(retIni[0]["ultNSU"]);
                maxNSU = Convert.ToInt32(retIni[0]["maxNSU"]);

                // A maxNSU of 0 is treated as "nothing beyond this answer". For example, ultNSU
                // 500 with maxNSU 0 becomes 500 = 500, and the single-page branch is taken.
                if (maxNSU == 0)
                    maxNSU = ultNSU;

                // Paging branch: used when the first answer reports more documents than it
                // returned, for example ultNSU 500 and maxNSU 1200.
                if (maxNSU != ultNSU)
                {
                    bool continuar = true;

                    while (continuar)
                    {
                        if (CStat == "138") //Retorno com Documentos Localizados
                        {
                            // Every document on a page is stored with that page's ultNSU padded to
                            // 15 digits. For example 1234 becomes "000000000001234".
                            string nsu = ultNSU.ToString().PadLeft(15, '0');

                            UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  CStat == 138");

                            UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: NSU: " + nsu + " retIni: :" + retIni);

                            foreach (var n_nota in retIni)
                            {
                                // Sections with fewer than 14 keys are taken to be headers or
                                // summaries rather than documents. In this loop nsu is never empty,
                                // so that branch only skips them.
                                if (n_nota.Count < 14)
                                {
                                    if (nsu == "")
                                    {
                                        UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  ANTES ultNSU ");
                                        UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  ultNSU == " + nsu);
                                    }
                                }
                                else
                                {
                                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  antes ITEM[]");

                                    var xmlNota = n_nota["XML"].ToString();
                                    var chaveNFe = "";

                                    // A 55-character name is a 44-character key followed by the
                                    // 11-character "-resNFe.xml", so removing that suffix leaves
                                    // the key. A 55-character name with any other ending leaves
                                    // chaveNFe empty, and the document is skipped.
                                    if (n_nota["arquivo"].Length == 55)
                                    {
                                        if (n_nota["arquivo"].Substring(44, 11) == "-resNFe.xml")
                                        {
                                            chaveNFe = n_nota["arquivo"].Replace("-resNFe.xml", "");
                                        }
                                    }

                                    else
                                    {
                                        // Other names are full-XML paths: remove "-nfe.xml", keep
                                        // the text after the last backslash, then cut at
                                        // "-resNFe.xml" if present. For example "C:\x\<44-char
                                        // key>-nfe.xml" becomes the bare key.
                                        chaveNFe = n_nota["arquivo"].Replace("-nfe.xml", "");

                                        int _index = chaveNFe.LastIndexOf('\\');

                                        UteisForms.ArquivoLog(ArquivoLogManifest, string.Format("DistribuicaoDFe:  INDEX - {0}", _index));

                                        // An index of 0 (backslash as the first character) is not
                                        // stripped; only a backslash after the first character is.
                                        if (_index > 0)
                                        {
                                            chaveNFe = chaveNFe.Substring(_index + 1);
                                            UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  chaveNFe sem Barras - " + chaveNFe);
                                        }

                                        int index = chaveNFe.IndexOf("-resNFe.xml");

                                        if (index != -1)
                                        {
                                            chaveNFe = chaveNFe.Substring(0, index);
                                        }
                                    }

                                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - chaveNFe: " + chaveNFe);

                                    // Only a 44-character key with non-empty XML is recorded.
                                    // XmlProprio 0 means only notes from other emitters are kept,
                                    // and MetodoOrigem 0 keeps the NSU given here.
                                    if (chaveNFe.Length == 44 && xmlNota != "")
                                    {
                                        LeRetornoManifestacaoPorChave(xmlNota, chaveNFe, nsu, 0, 0);
                                    }
                                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - LeRetornoManifestacaoPorChave()");
                                }
                            }
                        }

                        // ultNSU is compared with the maxNSU from the first response only, whatever
                        // the page's status (a last page may answer 137, no documents). The loop
                        // below updates ultNSU but never updates maxNSU.
                        if (ultNSU == maxNSU)
                        {
                            continuar = false;
                            break;
                        }

                        // Requests the next page starting from the ultNSU just returned. The loop
                        // only exits when it reaches maxNSU or receives 656.
                        retIni = ACBrIniFile.Parse(ACBrNFe.DistribuicaoDFePorUltNSU(UteisEmpresa.CodigoUf, UteisEmpresa.Cnpj, ultNSU.ToString().PadLeft(15, '0')).Resposta);

                        CStat = retIni[0]["CStat"];
                        XMotivo = retIni[0]["XMotivo"];


                        UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: NSU Informado: " + ultNSU.ToString().PadLeft(15, '0'));

                        UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: retIni: :" + retIni);

                        // A new result is built for each page, so the caller gets the status of
                        // the last page fetched.
                        _dadoRetorno = new POJOS.DadoNFeRetorno();
                        _dadoRetorno.cStat = CStat;
                        _dadoRetorno.Motivo = XMotivo;

                        // Only ultNSU advances between pages; the next loop turn compares it with
                        // the original maxNSU.
                        ultNSU = Convert.ToInt32(retIni[0]["ultNSU"]);

                        // On 656 the reached NSU is saved, the dialog is shown unless the origin
                        // is "buscarxml", and null is returned. The finally block still disposes
                        // the instance.
                        if (CStat == "656")
                        {
                            String strUltNSU = ultNSU.ToString().PadLeft(15, '0');

                            AtualizarUltimoNSU(strUltNSU);

                            UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: AtualizarUltimoNSU: " + strUltNSU.ToString().PadLeft(15, '0'));

                            if (_origem != "buscarxml")
                                MsgUI.Show(CStat + "-" + XMotivo, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: consumuo indevido1: " + strUltNSU.ToString().PadLeft(15, '0'));
                            return null;
                        }
                    }
                    // Runs when the loop ends by reaching maxNSU, and saves the final NSU so the
                    // next call continues from there.
                    AtualizarUltimoNSU(ultNSU.ToString().PadLeft(15, '0'));
                }
                else
                {
                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: NSU Informado: " + UltimoNsu);

                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: retIni: :" + retIni);

                    // Single-page branch: the result carries the status of the first and only
                    // answer.
                    _dadoRetorno = new POJOS.DadoNFeRetorno();
                    _dadoRetorno.cStat = CStat;
                    _dadoRetorno.Motivo = XMotivo;

                    if (CStat == "656")
                    {
                        String strUltNSU = ultNSU.ToString().PadLeft(15, '0');

                        AtualizarUltimoNSU(strUltNSU);

                        UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: AtualizarUltimoNSU: " + strUltNSU.ToString().PadLeft(15, '0'));
                        UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: consumuo indevido2: " + strUltNSU.ToString().PadLeft(15, '0'));

                        if (_origem != "buscarxml")
                            MsgUI.Show(CStat + "-" + XMotivo, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return null;
                    }
                    // The first section with fewer than 14 keys provides ultNSU. It is written to
                    // the database before any document of the page is processed, and it is also
                    // the NSU stored with each document.
                    if (CStat == "138")
                    {
                        string nsu = "";
                        UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  CStat == 138");
                        foreach (var n_nota in retIni)
                        {
                            if (n_nota.Count < 14)
                            {
                                if (nsu == "")
                                {
                                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  ANTES ultNSU ");
                                    nsu = n_nota["ultNSU"];
                                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  ultNSU == " + nsu);
                                    AtualizarUltimoNSU(nsu);
                                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: AtualizarUltimoNSU : " + UltimoNsu + " - " + nsu);
                                }
                            }
                            else
                            {
                                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  antes ITEM[]");

                                var xmlNota = n_nota["XML"].ToString();
                                var chaveNFe = "";

                                if (n_nota["arquivo"].Length == 55)
                                {
                                    if (n_nota["arquivo"].Substring(44, 11) == "-resNFe.xml")
                                    {
                                        chaveNFe = n_nota["arquivo"].Replace("-resNFe.xml", "");
                                    }
                                }

                                else
                                {
                                    chaveNFe = n_nota["arquivo"].Replace("-nfe.xml", "");

                                    int index = chaveNFe.LastIndexOf('\\');
                                    UteisForms.ArquivoLog(ArquivoLogManifest, string.Format("DistribuicaoDFe:  INDEX - {0}", index));
                                    if (index > 0)
                                    {
                                        chaveNFe = chaveNFe.Substring(index + 1);
                                        UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  chaveNFe sem Barras - " + chaveNFe);
                                    }
                                    int indexResNFe = chaveNFe.IndexOf("-resNFe.xml");
                                    if (indexResNFe != -1)
                                    {
                                        chaveNFe = chaveNFe.Substring(0, indexResNFe);
                                    }
                                }

                                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - chaveNFe: " + chaveNFe);

                                if (chaveNFe.Length == 44 && xmlNota != "")
                                {
                                    LeRetornoManifestacaoPorChave(xmlNota, chaveNFe, nsu, 0, 0);
                                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - LeRetornoManifestacaoPorChave()");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {

                // Any exception, including one from AtualizarUltimoNSU or a failed conversion, is
                // logged and turns into a null result.
                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  Erro = " + Ex.Message);

                // Closes a wait screen the caller may have opened, so the error dialog is visible.
                SplashScreenManager.Close();
                if (_origem != "buscarxml")
                    MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return null;
            }
            finally
            {
                // If an exception is thrown before the instance is created (for example in
                // SetarModeloDFnaLibIni), ACBrNFe is null here and there is nothing to dispose.
                ACBrNFe?.Dispose();
                ACBrNFe = null;
            }

            return _dadoRetorno;
        }

        /// <summary>
        /// Fetches the single document with the given NSU and records it through
        /// LeRetornoManifestacaoPorChave with MetodoOrigem 1. Unlike DistribuicaoDFe, it does not
        /// save any NSU to the database and shows errors whatever the origin.
        /// </summary>
        public POJOS.DadoNFeRetorno DistribuicaoDFeNSU(String NSU)
        {
            DadoNFeRetorno _dadoRetorno = null;
            try
            {
                SetarModeloDFnaLibIni("55");

                ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
                ACBrNFe.LimparLista();
                ApagaArquivoSaida();

                // The result object is built before the status check, so any CStat, not only 138,
                // reaches the caller.
                var retIni = ACBrIniFile.Parse(ACBrNFe.DistribuicaoDFePorNSU(UteisEmpresa.CodigoUf, UteisEmpresa.Cnpj, NSU).Resposta);

                var CStat = retIni[0]["CStat"];
                var XMotivo = retIni[0]["XMotivo"];


                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: NSU Informado: " + NSU);

                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: retIni: :" + retIni);

                _dadoRetorno = new POJOS.DadoNFeRetorno();
                _dadoRetorno.cStat = CStat;
                _dadoRetorno.Motivo = XMotivo;

                if (CStat == "138")
                {
                    string nsu = "";
                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  CStat == 138");
                    foreach (var n_nota in retIni)
                    {
                        if (n_nota.Count < 14)
                        {
                            if (nsu == "")
                            {
                                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  ANTES ultNSU ");
                                // nsu is taken from the first section with fewer than 14 keys.
                                // Documents listed before that section would be recorded with an
                                // empty NSU.
                                nsu = n_nota["ultNSU"];
                                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  ultNSU == " + nsu);
                            }
                        }
                        else
                        {
                            UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  antes ITEM[]");

                            var xmlNota = n_nota["XML"].ToString();
                            // This method has no 55-character special case; every name goes
                            // through the suffix and backslash stripping.
                            var chaveNFe = n_nota["arquivo"].Replace("-nfe.xml", "");

                            int index = chaveNFe.LastIndexOf('\\');
                            UteisForms.ArquivoLog(ArquivoLogManifest, string.Format("DistribuicaoDFeNSU:  INDEX - {0}", index));
                            if (index > 0)
                            {
                                chaveNFe = chaveNFe.Substring(index + 1);
                                UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFeNSU:  chaveNFe sem Barras - " + chaveNFe);
                            }
                            int indexResNFe = chaveNFe.IndexOf("-resNFe.xml");
                            if (indexResNFe != -1)
                            {
                                chaveNFe = chaveNFe.Substring(0, indexResNFe);
                            }

                            UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFeNSU:  DEPOIS - chaveNFe: " + chaveNFe);

                            if (chaveNFe.Length == 44 && xmlNota != "")
                            {
                                LeRetornoManifestacaoPorChave(xmlNota, chaveNFe, nsu, 0, 1);
                            }
                            UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFeNSU:  DEPOIS - LeRetornoManifestacaoPorChave()");
                        }
                    }
                }

            }
            catch (Exception Ex)
            {

                SplashScreenManager.Close();

                MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return null;
            }
            finally
            {
                ACBrNFe?.Dispose();
                ACBrNFe = null;
            }

            return _dadoRetorno;
        }

        /// <summary>
        /// Loads the saved NFe configuration, sets ModeloDF to 0 for "55" and to 1 for any other
        /// text, and saves it. This is done on a separate instance so the field ACBrNFe is not
        /// touched.
        /// </summary>
        private void SetarModeloDFnaLibIni(String ModeloNota)
        {
            ACBrLib.NFe.ACBrNFe _ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                var _modelo = 0;

                if (ModeloNota == "55")
                {
                    _modelo = 0;
                }
                else
                {
                    _modelo = 1;
                }

                // ConfigLer loads the saved values first, so only ModeloDF changes when the file
                // is saved again.
                _ACBrNFe.ConfigLer();

                _ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "ModeloDF", _modelo);

                _ACBrNFe.ConfigGravar();
            }
            catch (Exception _Ex)
            {
                // Any failure is rethrown to the distribution and manifestation methods, whose own
                // catch blocks handle it.
                throw;
            }
            finally
            {
                _ACBrNFe.Dispose();
                _ACBrNFe = null;
            }
        }

        /// <summary>
        /// Fetches one document by access key. It copies the document XML into xml_evento and
        /// records it with MetodoOrigem 2. XmlProprio chooses whether the company's own notes
        /// (non-zero) or only other emitters' notes (0) are kept.
        /// </summary>
        public POJOS.DadoNFeRetorno DistribuicaoDFePorChaveNFe(String Chave, int XmlProprio)
        {
            DadoNFeRetorno _dadoRetorno = null;
            try
            {
                SetarModeloDFnaLibIni("55");
                ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
                ApagaArquivoSaida();

                var retIni = ACBrIniFile.Parse(ACBrNFe.DistribuicaoDFePorChave(UteisEmpresa.CodigoUf, UteisEmpresa.Cnpj, Chave).Resposta);

                var CStat = retIni[0]["CStat"];
                var XMotivo = retIni[0]["XMotivo"];

                _dadoRetorno = new POJOS.DadoNFeRetorno();
                _dadoRetorno.cStat = CStat;
                _dadoRetorno.Motivo = XMotivo;


                if (CStat == "138") //Retorno com Documentos Localizados
                {
                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe:  CStat == 138");

                    // Only section 1 is read as the document. A 138 answer without a section 1
                    // throws when reading it, and the catch returns null.
                    var xmlNota = retIni[1]["XML"].ToString();
                    var chaveNFe = "";

                    if (retIni[1]["arquivo"].Length == 55)
                    {
                        if (retIni[1]["arquivo"].Substring(44, 11) == "-resNFe.xml")
                        {
                            chaveNFe = retIni[1]["arquivo"].Replace("-resNFe.xml", "");
                        }
                    }
                    else
                    {
                        chaveNFe = retIni[1]["arquivo"].Replace("-nfe.xml", "");

                        int _index = chaveNFe.LastIndexOf('\\');

                        UteisForms.ArquivoLog(ArquivoLogManifest, string.Format("DistribuicaoDFeCHAVE:  INDEX - {0}", _index));

                        if (_index > 0)
                        {
                            chaveNFe = chaveNFe.Substring(_index + 1);
                            UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFeCHAVE:  chaveNFe sem Barras - " + chaveNFe);
                        }

                        int index = chaveNFe.IndexOf("-resNFe.xml");

                        if (index != -1)
                        {
                            chaveNFe = chaveNFe.Substring(0, index);
                        }
                    }

                    _dadoRetorno.xml_evento = xmlNota;

                    // The section's NSU is read but then replaced by "0" in
                    // LeRetornoManifestacaoPorChave, because MetodoOrigem is 2.
                    var nsu = retIni[1]["NSU"];

                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFePorChaveNFe:  chaveNFe:" + chaveNFe);

                    UteisForms.ArquivoLog(ArquivoLogManifest, "DistribuicaoDFe: retIni: :" + retIni);

                    if (chaveNFe.Length == 44 && xmlNota != "")
                    {
                        LeRetornoManifestacaoPorChave(xmlNota, chaveNFe, nsu, XmlProprio, 2);
                    }
                }
            }

            catch (Exception Ex)
            {
                MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return null;
            }

            finally
            {
                ACBrNFe?.Dispose();
                ACBrNFe = null;
            }

            return _dadoRetorno;
        }

        /// Tipos de Evento com especificação 1.0
        /// 110110 - Carta de Correcao
        /// 110111 - Cancelmento de NFe
        /// 110140 - EPEC
        /// 111500 - Pedido de Prorrogacao
        /// 111501 - Cancelmento de Pedido de Prorrogacao
        /// 210200 - Confirmacao da Operacao
        /// 210210 - Ciencia da Emissao
        /// 210220 - Desconhecimento da Operacao
        /// 210240 - Operacao nao realizada
        public POJOS.DadoNFeRetorno ManifestacaoNota(int TpEvento, String Chave, String xJust, String _origem)
        {
            try
            {
                // Sends one recipient manifestation event for the key. Returns a DadoNFeRetorno
                // holding the event XML on 135 and null otherwise. Exceptions are not caught here
                // but rethrown to the caller.
                SetarModeloDFnaLibIni("55");

                ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
                // Timestamp from the server clock: formatted date, a space, and the first 8
                // characters of the time. For example a time string "14:05:09.1234567" becomes
                // "14:05:09".
                var Dia = UteisForms.formataData(UteisForms.DataServidor().ToString()) + " " + UteisForms.HoraServidor().ToString().Substring(0, 8);

                var iniEvento = new ACBrIniFile();
                // The event is built as INI text with one EVENTO001 section: company CNPJ, key,
                // type, timestamp, sequence 1 and version 1.00.
                iniEvento["EVENTO001"]["cOrgao"] = "91";
                iniEvento["EVENTO001"]["CNPJ"] = UteisEmpresa.Cnpj;
                iniEvento["EVENTO001"]["chNFe"] = Chave;
                iniEvento["EVENTO001"]["dhEvento"] = Dia;
                iniEvento["EVENTO001"]["tpEvento"] = TpEvento.ToString();
                iniEvento["EVENTO001"]["nSeqEvento"] = "1";
                iniEvento["EVENTO001"]["versaoEvento"] = "1.00";

                // The justification is sent only for type 210240; xJust is ignored for every other
                // type.
                if (TpEvento == 210240) //Operacao nao realizada
                {
                    iniEvento["EVENTO001"]["xJust"] = xJust;
                }

                ACBrNFe.CarregarEventoINI(iniEvento.ToString());

                var retornoEnvio = new RetornoEventArgs()
                {
                    Sucesso = false,
                    Retorno = ACBrNFe.EnviarEvento(1)
                };

                // Section 1 of the answer holds the event result, so CStat, XMotivo and XML are
                // read from index 1.
                var retIni = ACBrIniFile.Parse(retornoEnvio.Retorno);

                string Stats = "135";

                // 135 returns the event XML. 573 returns null with no message or log. Any other
                // code is logged, shown unless the origin is "buscarxml", and also returns null.
                if (retIni[1]["CStat"] != "135")
                {
                    if (retIni[1]["CStat"] != "573") //Duplicidade de evento
                    {
                        Stats = retIni[1]["CStat"];
                        string xMotivo = retIni[1]["XMotivo"];
                        string mensagem = "Erro ! \n" + Stats + " - " + xMotivo;
                        if (_origem != "buscarxml")
                            MsgUI.Show(mensagem, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        UteisForms.ArquivoLog(ArquivoLogManifest, "ManifestacaoNota:  " + Stats + " - " + xMotivo);
                    }
                    return null;
                }

                else
                {
                    var _DadoNFe = new POJOS.DadoNFeRetorno() { xml_evento = retIni[1]["XML"] };
                    return _DadoNFe;
                }
            }
            catch (Exception _Ex)
            {
                throw;
            }
            finally
            {
                ACBrNFe?.Dispose();
                ACBrNFe = null;
            }
        }

        /// <summary>
        /// Deletes the configuration-load log if it exists. A deletion failure is only shown, so
        /// CarregaConfig goes on anyway.
        /// </summary>
        private static void ApagaArquivo()
        {
            try
            {
                if (File.Exists(ArquivoLogcarregaLib))
                {
                    File.Delete(ArquivoLogcarregaLib);
                }
            }
            catch (Exception ex)
            {
                MsgUI.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clears sai.txt and CCe.ini before a distribution query. Failures are only shown to the
        /// user, so the query still runs.
        /// </summary>
        private static void ApagaArquivoSaida()
        {
            try
            {
                if (File.Exists(ArquivoSai))
                {
                    File.Delete(ArquivoSai);
                }

                if (File.Exists(ArquivoEvento))
                {
                    File.Delete(ArquivoEvento);
                }
            }
            catch (Exception ex)
            {
                MsgUI.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Polls for sai.txt for up to three minutes of server time. It returns true as soon as the
        /// file exists and false when the time runs out, checking in a tight loop without sleeping.
        /// </summary>
        private static Boolean VerficaRetorno()
        {
            TimeSpan HoraI = UteisForms.HoraServidor();
            TimeSpan HoraF = UteisForms.HoraServidor() - HoraI;
            while (HoraF < TimeSpan.Parse("00:03:00"))
            {
                if (File.Exists(ArquivoSai))
                {
                    return true;
                }
                HoraF = UteisForms.HoraServidor() - HoraI;
            }
            return false;
        }


        /// <summary>
        /// Writes the NSU onto the company's most recent manifestation record, found through
        /// UltimoIdManifestacao. Errors go back to the caller.
        /// </summary>
        private void AtualizarUltimoNSU(String UltimoNSU)
        {
            try
            {
                using (SqlConnection cn = new ConexaoSql().Open())
                {
                    ManifestacaoNotaDAO mnDAO = new ManifestacaoNotaDAO(cn);
                    var UltimaManifestacao = mnDAO.UltimoIdManifestacao(UteisEmpresa.IdEmpresa);
                    mnDAO.AtualizarUltimoNSUporNSU(UltimaManifestacao, UltimoNSU);
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Loads the bank account by id into the field rmContaBancaria; CarregaConfig reads that
        /// field right after calling this.
        /// </summary>
        private ContaBancaria DadosContaBancaria(int IdContaBancaria)
        {
            ContaBancaria l_ContaBancaria = null;
            try
            {
                ConexaoSql conexaoSql = new ConexaoSql();
                using (SqlConnection cn = conexaoSql.Open())
                {
                    ContaBancariaDAO contaBancariaDAO = new ContaBancariaDAO(cn);
                    rmContaBancaria = contaBancariaDAO.DadosContaBancaria(IdContaBancaria);
                    conexaoSql.Close();
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            return l_ContaBancaria;
        }

        /// <summary>
        /// Maps a bank code to the library's collection-type index. For example 237 gives "5" and
        /// 341 gives "6". Any code not listed gives "".
        /// </summary>
        private string GetIndiceAcbr(Int32 _codigoBanco)
        {
            if (_codigoBanco == 104) //Caixa Econômica Federal
            {
                return ("3");
            }
            else if (_codigoBanco == 756) //Sicoob
            {
                return ("9");
            }
            else if (_codigoBanco == 1) //Banco do Brasil
            {
                return ("1");
            }
            else if (_codigoBanco == 237) //Bradesco
            {
                return ("5");
            }
            else if (_codigoBanco == 4) //Banco do Nordeste
            {
                return ("13");
            }
            else if (_codigoBanco == 341) //Itau
            {
                return ("6");
            }
            else if (_codigoBanco == 33) //Santander
            {
                return ("2");
            }
            else
            {
                return ("");
            }
        }

        /// <summary>
        /// Parses one downloaded document and, when it has emitter details, appends a
        /// ManifestacaoNota to ArrayNotas. Returns false when the key or CNPJ tag is missing or
        /// when any later step throws; otherwise true, even when nothing was appended.
        /// </summary>
        private Boolean LeRetornoManifestacaoPorChave(String xml, String chaveNFe, String Nsu, int XmlProprio, Int32 MetodoOrigem)
        {
            try
            {
                // By-key queries (MetodoOrigem 2) always store NSU "0"; the other origins keep the
                // NSU passed in.
                if (MetodoOrigem == 2)
                    Nsu = "0";

                XmlDocument xml_ = new XmlDocument();
                xml_.LoadXml(xml);
                string Chave = "";
                string CNPJ = "";
                string RSocial = "";
                string IE = "";
                string Data_Emissao = "";
                string Tipo_nota = "";
                string valor = "";
                string nota = "";
                string serie = "";

                try
                {
                    // The key and the first CNPJ in document order are both required. If either
                    // tag is missing, Item(0) is null and the catch returns false without a
                    // message.
                    Chave = xml_.GetElementsByTagName("chNFe").Item(0).InnerText;
                    CNPJ = xml_.GetElementsByTagName("CNPJ").Item(0).InnerText;
                }
                catch (Exception ex)
                {
                    return false;
                }

                UteisForms.ArquivoLog(ArquivoLogManifest, "LeRetornoManifestacaoPorChave : ArrayNotas.Add array : chave :" + Chave + " Cnpj:" + CNPJ);

                string CPF = "";
                try
                {
                    // The swap only happens when that first CNPJ equals the company's and its
                    // parent element is not emit, so XMLs that list the company's CNPJ first under
                    // another element still yield the emitter's id.
                    if (CNPJ == UteisEmpresa.Cnpj && xml_.GetElementsByTagName("CNPJ").Item(0).ParentNode.LocalName != "emit")
                    {
                        // When the first CNPJ in the XML is the company as recipient, not as
                        // emitter, the CPF tag is taken as the emitter instead. If there is no CPF
                        // tag, the exception is swallowed and CNPJ keeps the company value.
                        CPF = xml_.GetElementsByTagName("CPF").Item(0).InnerText;
                        CNPJ = CPF;
                        UteisForms.ArquivoLog(ArquivoLogManifest, "LeRetornoManifestacaoPorChave : ArrayNotas.Add array : chave :" + Chave + " CPF :" + CPF);
                    }
                }
                catch (Exception e)
                {

                }

                // Sections without xNome are not recorded. If xNome exists but IE, dhEmi, tpNF or
                // vNF is missing, the null access falls into the outer catch, which shows the
                // error and returns false.
                if (xml_.GetElementsByTagName("xNome").Item(0) != null)
                {
                    RSocial = xml_.GetElementsByTagName("xNome").Item(0).InnerText;
                    IE = xml_.GetElementsByTagName("IE").Item(0).InnerText;
                    Data_Emissao = xml_.GetElementsByTagName("dhEmi").Item(0).InnerText;
                    Tipo_nota = xml_.GetElementsByTagName("tpNF").Item(0).InnerText;
                    // The point is turned into a comma before Convert.ToDecimal, which uses the
                    // current culture. Under a comma-decimal culture "1234.56" becomes "1234,56"
                    // and parses to 1234.56.
                    valor = xml_.GetElementsByTagName("vNF").Item(0).InnerText.Replace(".", ",");
                    string nat = "";

                    // Number and series are cut from the 44-digit key: nine digits from index 25
                    // and three from index 22. For example a key whose positions 22–33 are
                    // "001000012345" gives series "001" and number "000012345", stored as 12345.
                    nota = Chave.Substring(25, 9);
                    serie = Chave.Substring(22, 3);


                    // XmlProprio 0 keeps only notes whose emitter differs from the company; any
                    // other value keeps only the company's own notes. Both record the operation
                    // type as "Entrada" and leave the nature of operation empty.
                    if (XmlProprio == 0)
                    {
                        if (CNPJ != UteisEmpresa.Cnpj)
                        {
                            ManifestacaoNota rmManifestacaoNota = new ManifestacaoNota();
                            rmManifestacaoNota.chave_nfe = Chave;
                            rmManifestacaoNota.cpfcnpj_emitente = CNPJ;
                            rmManifestacaoNota.razao_social = RSocial;
                            rmManifestacaoNota.ie = IE;
                            rmManifestacaoNota.tipo_operacao = "Entrada";
                            rmManifestacaoNota.natureza_operacao = nat;
                            rmManifestacaoNota.valor_nf = Convert.ToDecimal(valor);
                            rmManifestacaoNota.data_emissao = Convert.ToDateTime(Data_Emissao);
                            rmManifestacaoNota.numero_nota = Convert.ToInt32(nota);
                            rmManifestacaoNota.serie = serie;
                            rmManifestacaoNota.usuario_cadastro_id = POJOS.ConfigRetaguarda.IdUsuario;
                            rmManifestacaoNota.nsu = Nsu;
                            rmManifestacaoNota.natureza_operacao = nat;
                            rmManifestacaoNota.empresa_id = UteisEmpresa.IdEmpresa;
                            rmManifestacaoNota.XML = xml;

                            ArrayNotas.Add(rmManifestacaoNota);
                            UteisForms.ArquivoLog(ArquivoLogManifest, "LeRetornoManifestacaoPorChave : ArrayNotas.Add - array : chave :" + Chave + " NSU:" + Nsu);
                        }
                    }

                    else
                    {
                        if (CNPJ == UteisEmpresa.Cnpj)
                        {
                            ManifestacaoNota rmManifestacaoNota = new ManifestacaoNota();
                            rmManifestacaoNota.chave_nfe = Chave;
                            rmManifestacaoNota.cpfcnpj_emitente = CNPJ;
                            rmManifestacaoNota.razao_social = RSocial;
                            rmManifestacaoNota.ie = IE;
                            rmManifestacaoNota.tipo_operacao = "Entrada";
                            rmManifestacaoNota.natureza_operacao = nat;
                            rmManifestacaoNota.valor_nf = Convert.ToDecimal(valor);
                            rmManifestacaoNota.data_emissao = Convert.ToDateTime(Data_Emissao);
                            rmManifestacaoNota.numero_nota = Convert.ToInt32(nota);
                            rmManifestacaoNota.serie = serie;
                            rmManifestacaoNota.usuario_cadastro_id = POJOS.ConfigRetaguarda.IdUsuario;
                            rmManifestacaoNota.nsu = Nsu;
                            rmManifestacaoNota.natureza_operacao = nat;
                            rmManifestacaoNota.empresa_id = UteisEmpresa.IdEmpresa;
                            rmManifestacaoNota.XML = xml;

                            ArrayNotas.Add(rmManifestacaoNota);

                            UteisForms.ArquivoLog(ArquivoLogManifest, "LeRetornoManifestacaoPorChave : ArrayNotas.Add array : chave :" + Chave + " NSU:" + Nsu);
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Conversion or parse failures reach here and are shown with MsgUI. The
                // distribution loops go on to the next section because a false result is not
                // checked.
                MsgUI.Show(Ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        #endregion
    }
}
