/*
 * Database lookups and helpers that support NF-e transmission. Each method opens its own
 * SqlConnection through ConexaoSql, queries one DAO, and returns a plain value or object. Most
 * methods log failures to the daily message file and return an empty or default result. A few
 * rethrow instead, or show a message box. The static fields hold file paths, totals, the current
 * note's records and the last transmission results, and every instance of the partial class shares
 * them.
 */
using BLL;
using DAO;
using DB;
using POJOS;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using UTEIS;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;
using ACBrLib.Core;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {

        /// <summary>
        /// Product business object reused by LocalizaTribCClasstrib; each instance creates its own.
        /// </summary>
        private readonly ProdutoBll bllProduto = new ProdutoBll();

        /// <summary>
        /// Evaluated once, when the type is first initialized. It takes the first ten characters of
        /// the server date text and strips the slashes, so each day gets its own log file. A
        /// process that runs past midnight keeps the earlier file name.
        /// </summary>
        private static string ArquivoMensagem = Application.StartupPath + "\\log_dia\\LogFechaVenda-" + UteisForms.DataServidor().ToString().Substring(0, 10).Replace("/", "") + ".txt";
        private static string ArquivoNotasErroDuplicidade = Application.StartupPath + "\\LogNotas_539.txt";
        private static string ArquivoNotasErro = Application.StartupPath + "\\LogNotasErros.txt";
        private static string ArquivoNotasEnviadas = Application.StartupPath + "\\LogNotasEnviadas.txt";

        /// <summary>
        /// These are static, so they are shared by every instance and keep their last values
        /// between uses until something assigns them again.
        /// </summary>
        private static string TipoEmissao = "";
        private static string TipoTransmissao = "";
        private static string xmlCancelamento = "";
        private static string PartilhaICMS = "N";

        private static decimal TotalIpiDevol = 0;
        private static decimal vBaseICMSSimples = 0;
        private static decimal TotqBCMonoRet = 0;
        private static decimal TotValorICMonoRet = 0;

        /// <summary>
        /// Records for the note being processed, shared statically across instances.
        /// </summary>
        private static POJOS.NfSaida rmNotaFiscal = null;
        private static POJOS.Pessoa rmDestinatario = null;
        private static NfSaidaDocumentosReferenciados rmDocumentoRererenciado = null;
        private static ContaPagarReceber rmFatura = null;
        private static POJOS.NfSaidaTransportador rmTransportador = null;
        private static POJOS.VendaCartao rmDadosCartao = null;

        /// <summary>
        /// Public static results of the last transmission, readable by other code.
        /// </summary>
        public static string XmlEnvio = "";
        public static string XMLAutorizado = "";
        public static string chaveGerada = "";
        public static string cSTAT_Retorno = "";

        /// <summary>
        /// Builds a list of product ids from the items of note idNota, for example "ProdId=12, 34,
        /// 56". The query depends on cCST: "928" selects products with a non-empty cbenef on items
        /// whose cst is in the listed set. "930" selects products with an empty cbenef on items
        /// whose cst is outside that set.
        /// </summary>
        private static string ListaProdutosSemCBENEF(int idNota, string cCST)
        {
            string lista = "";
            try
            {
                string sSql = "";
                if (cCST == "928")
                {
                    sSql = "select distinct p.produto_id, p.cbenef from produto (NOLOCK) p " +
                            " inner join nf_saida_itens (NOLOCK) nf on p.produto_id = nf.produto_id " +
                            " inner join nf_saida (NOLOCK) ns on nf.nf_saida_id = ns.nf_saida_id " +
                            " where nf.nf_saida_id = " + idNota.ToString() + " " +
                            " and   p.cbenef != ''" +
                            " and nf.cst in ('000', '010', '051', '060', '090') ";
                }
                else if (cCST == "930")
                {
                    sSql = "select distinct p.produto_id, p.cbenef from produto (NOLOCK) p " +
                            " inner join nf_saida_itens (NOLOCK) nf on p.produto_id = nf.produto_id " +
                            " inner join nf_saida (NOLOCK) ns on nf.nf_saida_id = ns.nf_saida_id " +
                            " where nf.nf_saida_id = " + idNota.ToString() + " " +
                            " and  p.cbenef = ''" +
                            " and not nf.cst in ('000', '010', '051', '060', '090') ";
                }
                else
                {
                    // Any other cCST value returns an empty list without touching the database.
                    return "";
                }
                int i = 0;
                using (SqlConnection conn = new ConexaoSql().Open())
                {
                    foreach (NfSaidaItens item in new NfSaidaItensDAO(conn).ListarProdutosSemCBENEF(sSql))
                    {
                        // The first id carries the "ProdId=" prefix, and each later one is
                        // appended after a comma.
                        if (i == 0)
                        {
                            lista += "ProdId=" + item.produto_id.ToString();
                        }
                        else
                        {
                            lista += ", " + item.produto_id.ToString();
                        }
                        i += 1;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the error is logged, and the method returns whatever ids were
                // collected before the failure.
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ConsultaNotaDuplicata: " + ex.Message);
            }
            return lista;
        }




        /// <summary>
        /// Returns true when at least one non-null note is stored with the given access key. If the
        /// query fails, the error is logged and the result is false.
        /// </summary>
        private static bool ConsultaNotaDuplicata(string chaveNfe)
        {
            bool ret = false;
            try
            {
                int i = 0;
                using (SqlConnection conn = new ConexaoSql().Open())
                {
                    foreach (POJOS.NfSaida item in new NfSaidaDAO(conn).ConsultaNf_chavenfe(chaveNfe))
                    {
                        if (item != null)
                        {
                            i = i + 1;
                        }
                        if (i > 0)
                        {
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ConsultaNotaDuplicata: " + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Deletes the note inside the caller's transaction and logs its id. Any exception goes
        /// back to the caller, who owns the transaction and decides whether to roll it back.
        /// </summary>
        private static void ExcluirNotaDuplicata(POJOS.NfSaida rmNF, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.ExcluirRegistro(rmNF, Tran);
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - ExcluirNotaDuplicata: Excluir NFSaida: IdNFSaida: " + rmNF.nf_saida_id.ToString());
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true only when ncm is non-empty, passes the integer check, has a stored record
        /// and that record's percentual_pis_cofins is above zero. Database errors are rethrown to
        /// the caller.
        /// </summary>
        public bool LocalizarRegistroNCMAliquotaZeroTributado(string ncm)
        {
            POJOS.NcmNaoTributado rmNcm = null;
            if (ncm == "")
            {
                return false;
            }
            try
            {
                if (UteisForms.ValidaConvertStringTOInt(ncm))
                {
                    using (SqlConnection conn = new ConexaoSql().Open())
                    {
                        rmNcm = new NcmNaoTributadoDAO(conn).LocalizarRegistro(ncm);
                        if (rmNcm != null)
                        {
                            if (rmNcm.percentual_pis_cofins > 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return false;
        }

        /// <summary>
        /// Looks up the CST record for cod_cst and returns its csosn. It returns "" when the record
        /// is missing, its csosn is empty, or the query fails; a failure is also logged.
        /// </summary>
        private string LocalizarCSOSN(string cod_cst)
        {
            try
            {
                using (SqlConnection conn = new ConexaoSql().Open())
                {
                    CstDAO rmCstDAO = new CstDAO(conn);
                    POJOS.Cst rmCST = new POJOS.Cst();
                    rmCST = rmCstDAO.LocalizarRegistro(cod_cst);
                    if (rmCST != null)
                    {
                        if (rmCST.csosn != "")
                        {
                            return rmCST.csosn;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - LocalizarCSOSN -- catch -" + ex.Message);
                return "";
            }
            return "";
        }

        /// <summary>
        /// Writes one audit row stamped with the server date and the form name "TransmissaoNFe". It
        /// passes a null transaction, so the insert is not tied to any caller's transaction. Errors
        /// are logged and never reach the caller.
        /// </summary>
        private void auditoria(int IdUsuario, string Operacao, string Descricao)
        {
            try
            {
                using (SqlConnection conn = new ConexaoSql().Open())
                {
                    AuditoriaDAO rmAuditoriaDAO = new AuditoriaDAO(conn);
                    POJOS.Auditoria rmAuditoria = new POJOS.Auditoria();
                    rmAuditoria.usuario_id = IdUsuario;
                    rmAuditoria.data_cadastro = UteisForms.DataServidor();
                    rmAuditoria.nome_form = "TransmissaoNFe";
                    rmAuditoria.operacao = Operacao;
                    rmAuditoria.descricao = Descricao;
                    rmAuditoria = rmAuditoriaDAO.InserirRegistro(rmAuditoria, null);
                }
            }
            catch (Exception ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - auditoria() -- catch -" + ex.Message);
            }
        }

        private POJOS.TribCClasstrib LocalizaTribCClasstrib(string codigo, string cstCodigo)
        {
            POJOS.TribCClasstrib rmCClasstrib = null;
            try
            {
                // Left-pads the code with zeros to six characters before the lookup, so "123"
                // becomes "000123". Codes already six or more characters long pass unchanged.
                rmCClasstrib = bllProduto.LocalizaTribCClassTrib(codigo.PadLeft(6, '0'), cstCodigo);
            }
            catch (Exception ex)
            {
                // Errors are shown to the user in a message box, and the method returns null.
                MsgUI.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return rmCClasstrib;
        }



        private ACBrLib.Core.ACBrIniFile _vendaIni = new ACBrLib.Core.ACBrIniFile();

        /// <summary>
        /// Parses the XML and reads the Id attribute of the first infNFe element in the NF-e
        /// namespace. It returns null when that element or attribute is missing or empty.
        /// XDocument.Parse throws on malformed XML, and that exception is not caught here.
        /// </summary>
        static string ExtrairChaveNFe(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            XNamespace ns = "http://www.portalfiscal.inf.br/nfe";
            XElement infNFe = doc.Descendants(ns + "infNFe").FirstOrDefault();
            if (infNFe == null) return null;

            string id = (string)infNFe.Attribute("Id");
            if (string.IsNullOrEmpty(id)) return null;

            // Remove o prefixo "NFe" se existir
            if (id.StartsWith("NFe")) return id.Substring(3);

            // An Id without the "NFe" prefix is returned as is.
            return id;
        }



        /// <summary>
        /// Loads the company whose numeric id is given as text. It returns null when Id is empty or
        /// fails the integer check. Lookup errors are rethrown to the caller.
        /// </summary>
        private POJOS.Empresa CarregaDadosEmpresa(string Id)
        {
            POJOS.Empresa rmEmpresa = null;
            if (Id == "")
            {
                return rmEmpresa;
            }

            try
            {
                if (UteisForms.ValidaConvertStringTOInt(Id ))
                {
                    ConexaoSql rmConexaoSql = new ConexaoSql();
                    using (SqlConnection conn = rmConexaoSql.Open())
                    {
                        rmEmpresa = new EmpresaDAO(conn).LocalizarRegistro(int.Parse(Id));
                    }
                    rmConexaoSql.Close();
                }
            }
            catch (Exception ex )
            {
                throw ex;
            }
            return rmEmpresa;
        }
    }
}
