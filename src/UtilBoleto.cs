/*
 * Builds the INI files read by the ACBrLib boleto component, then drives that component to print
 * or email slips, write a remittance file or read a return file, and records the outcome. Each
 * path loads the account through DadosContaBancaria into the static rmContaBancaria. GeraCedente
 * then writes cedente.ini and GeraBoleto writes titulos.ini, and the component loads them in that
 * order. A print or remittance ends in one transaction that marks the titles and can store the
 * next remittance number. Reading a return fills ListaBaixados and can post each payment in its
 * own transaction. Connection, transaction, DAOs and writer sit in static fields shared by the
 * helpers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using POJOS;
using DB;
using DAO;
using System.Data.SqlClient;

namespace ACBrConfig
{
    /// <summary>
    /// Almost all state is static and shared across calls. The one instance field, boleto, is used
    /// only by GerarRemesa and LeRetorno. Two operations running at once would overwrite each
    /// other's account, transaction, DAOs, writer and INI files, so each public method must finish
    /// before the next starts.
    /// </summary>
    public class UtilBoleto
    {
        //Para gerar o boleto.ent
        static System.IO.FileStream fs = null;
        /// <summary>
        /// Shared by GeraBoleto, GeraCedente and Comandos, and reassigned each time one of them
        /// opens a file. GeraBoleto closes it once more after its loop, so at that point it must
        /// still refer to the writer of the last title written.
        /// </summary>
        static System.IO.StreamWriter writer = null;


        /// <summary>
        /// Set only by DadosContaBancaria and read by GeraCedente, GeraBoleto, GeraRetorno and the
        /// remittance-number logic. Calling any of those before DadosContaBancaria reads a null or
        /// stale account.
        /// </summary>
        static ContaBancaria rmContaBancaria = null;
        /// <summary>
        /// Filled by DadosTitulo. GeraRetorno reads it right after each lookup to supply the name,
        /// document number, CPF/CNPJ and due date when the return file leaves them blank.
        /// </summary>
        static ContaPagarReceber rmDadosTitulo = null;
        /// <summary>
        /// Bank number taken from the account's codbanco. It selects the carteira and NossoNumero
        /// length in GeraBoleto, the extra keys in GeraCedente, the index returned by
        /// GetIndiceAcbr, and the remittance file name pattern.
        /// </summary>
        static int _codigoBanco = 0;
        static int IdContaPagarReceber = 0;

        /// <summary>
        /// Progress log for ImprimeBoleto, kept next to the executable in Application.StartupPath.
        /// </summary>
        static string LogBoleto = Application.StartupPath + "\\logBoleto.txt";

        /// <summary>
        /// Command file written by Comandos; each call replaces its whole content with a single
        /// command line.
        /// </summary>
        static string ArquivoBoletoEnt = Application.StartupPath + @"\ent.txt";

        /// <summary>
        /// Response file checked by LeSituacaoRetorno and VerficaRetorno. ApagaArquivos deletes it
        /// at the start of a run, so a file found later was written after that point.
        /// </summary>
        static string ArquivoBoletoSai = Application.StartupPath + @"\sai.txt";

        /// <summary>
        /// Written fresh by GeraCedente on each run and passed to ConfigurarDados, so the component
        /// always loads the account just read.
        /// </summary>
        static string ArquivoCedente = Application.StartupPath + @"\cedente.ini";

        /// <summary>
        /// GeraBoleto creates this file for its first title and appends to it for the rest.
        /// ApagaArquivos must remove it first; otherwise the new [Titulo1], [Titulo2] sections
        /// would be appended after the old ones.
        /// </summary>
        static string ArquivoTitulo = Application.StartupPath + @"\titulos.ini";
        /// <summary>
        /// Evaluated once, when the class is first used. It takes the first 10 characters of the
        /// server date's string and drops the slashes, so a dd/MM/yyyy date gives an 8-digit
        /// suffix. A session that stays open past midnight keeps writing to the earlier day's file.
        /// </summary>
        static string ArquivoMensagem = Application.StartupPath + @"\log_dia\" +  "LogRemessaBoleto" +  "-" +  UTEIS.UteisForms.DataServidor().ToString().Substring(0, 10).Replace("/", "") + ".txt";

        /// <summary>
        /// The transaction used by AtualizaSituacaoImpressao, AtualizaRemessa, GravaRemessa and the
        /// payment helpers. They read it from here, so they are valid only inside a block that has
        /// just called BeginTransaction on conn_TRAN.
        /// </summary>
        static SqlTransaction tran = null;
        static ConexaoSql conexaoSQL_TRAN = null;
        /// <summary>
        /// Opened inside a using block by each transactional path. The DAOs below are rebuilt on it
        /// each time, which is how their commands join the current transaction.
        /// </summary>
        static SqlConnection conn_TRAN = null;

        /// <summary>
        /// Rebuilt on conn_TRAN by ImprimeBoleto, GerarRemesa and BaixaTitulo. Outside those blocks
        /// it still refers to a disposed connection.
        /// </summary>
        static ContaPagarReceberDAO rmContaPagarReceberDAO = null;
        static ContaBancariaDAO rmContaBancariaDAO = null;
        static RemessaEnviadaDAO rmRemessaEnviadaDAO = null;
        static PagamentoDAO rmPagamentoDAO = null;
        /// <summary>
        /// One instance reused for every posted payment. geraPagamento fills and inserts it;
        /// geraContaMovimentacao1para1 and EfetuaRecebimento then read IdPagamento from this same
        /// object. That is why the three must run in that order.
        /// </summary>
        static POJOS.Pagamento rmPagamento = new POJOS.Pagamento();
        static ContaMovimentacaoDAO rmContaMovimentacaoDAO = null;
        /// <summary>
        /// Replaced with a new object by each geraContaMovimentacao1para1 call before it is filled,
        /// so the field initializer's value is never inserted.
        /// </summary>
        static POJOS.ContaMovimentacao rmContaMovimentacao = new POJOS.ContaMovimentacao();
        static AuditoriaDAO rmAuditoriaDAO = null;
        /// <summary>
        /// Public result of LeRetorno. GeraRetorno replaces it with a new list on every call and
        /// adds one BaixaTituloAutomatico per title it reports, including rejected titles and
        /// titles that were not posted.
        /// </summary>
        public static System.Collections.ArrayList ListaBaixados = new System.Collections.ArrayList();
        static POJOS.BaixaTituloAutomatico rmBaixaTituloAutomatico = null;
        /// <summary>
        /// The stored remittance number plus one, computed from the account on each print or
        /// remittance. It goes into the file name, the account update, the remittance record and
        /// each title's send flag, so all of them carry the same value within one run.
        /// </summary>
        static int _numero_remessa = 0;

        /// <summary>
        /// Created at the start of GerarRemesa and LeRetorno, then disposed and set to null on
        /// their exit paths. ImprimeBoleto does not use it and works through
        /// CarregaLibsImpressao.boleto_imp.
        /// </summary>
        ACBrLib.Boleto.ACBrBoleto boleto;
        /// <summary>
        /// Prints the slips for the ids in CondicaoInTitulos and offers to email them. Condicao "I"
        /// marks the titles as printed. Condicao "R" marks them as sent and also advances and
        /// records the remittance number. It returns false, printing and marking nothing, when the
        /// slips could not be written, and false after a SqlException was shown.
        /// </summary>
        public bool ImprimeBoleto(int IdContaBancaria, string CondicaoInTitulos, string Condicao)
        {
            // Only SqlException is caught here. Exceptions from DadosContaBancaria, the component
            // or file access propagate to the caller, and the message box below is not shown for
            // them.
            try
            {
                UTEIS.UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Antes boleto = new ACBrBoleto() ");

                UTEIS.UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois boleto = new ACBrBoleto() ");

                // Removes the response, cedente and title files left by any earlier run before new
                // ones are written.
                ApagaArquivos();

                UTEIS.UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois ApagaArquivos() ");

                // The result is delivered through rmContaBancaria, which the next lines and
                // GeraCedente read.
                DadosContaBancaria(IdContaBancaria);

                UTEIS.UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois DadosContaBancaria(IdContaBancaria) ");

                _codigoBanco = Convert.ToInt32(rmContaBancaria.codbanco);
                // Example: a stored numero_remessa of 41 gives 42. The value is used only when
                // Condicao is "R", but it is computed for every call.
                _numero_remessa = Convert.ToInt32(rmContaBancaria.numero_remessa) + 1;

                // Clears the titles a previous call left loaded in the shared print component, so
                // only this run's titles are printed.
                CarregaLibsImpressao.boleto_imp.LimparLista();
                if (!GeraCedente())
                    return false;

                UTEIS.UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois GeraCedente()");

                // Must follow GeraCedente, because it loads the cedente.ini file just written.
                CarregaLibsImpressao.boleto_imp.ConfigurarDados(ArquivoCedente);
                // On failure GeraBoleto has already shown its message. Returning here skips
                // printing and every database change.
                if (!GeraBoleto(CondicaoInTitulos))
                    return false;
                // Loads every [TituloN] section GeraBoleto wrote, numbered from 1.
                CarregaLibsImpressao.boleto_imp.IncluirTitulos(ArquivoTitulo, null);

                UTEIS.UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois GeraBoleto(CondicaoInTitulos)");

                // Printing and the e-mail prompt happen before the database work. A SqlException
                // below therefore leaves slips printed while their titles stay unmarked.
                CarregaLibsImpressao.boleto_imp.Imprimir("");

                if (MessageBox.Show("Deseja Enivar Boletos por E-mail? ", "A T E N Ç Ã O!", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    CarregaLibsImpressao.boleto_imp.EnviarEmail("", "BOLETO Gerado por: " + UTEIS.UteisEmpresa.RazaoSocial, "Segue boleto(s) em anexo.", "");
                }

                UTEIS.UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois boleto.Imprimir()");

                // Opens a dedicated connection. The DAOs are built on it so their updates all run
                // under the transaction begun next.
                conexaoSQL_TRAN = new ConexaoSql();
                using (conn_TRAN = conexaoSQL_TRAN.Open())
                {
                    rmContaPagarReceberDAO = new ContaPagarReceberDAO(conn_TRAN);
                    rmContaBancariaDAO = new ContaBancariaDAO(conn_TRAN);
                    rmRemessaEnviadaDAO = new RemessaEnviadaDAO(conn_TRAN);
                    // Everything from here to Commit is one unit: titles, account number and
                    // remittance record are written together or not at all.
                    tran = conn_TRAN.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);


                    AtualizaSituacaoImpressao(CondicaoInTitulos, Condicao);
                    // Only the remittance mode advances the account's number and inserts a
                    // remittance record; "I" only marks titles as printed.
                    if (Condicao == "R")
                    {
                        AtualizaRemessa(IdContaBancaria);

                        GravaRemessa();
                    }

                    // If anything above throws, Commit is never reached. Disposing the connection
                    // at the end of the using block then rolls the transaction back.
                    tran.Commit();
                }
            }
            catch (SqlException sqlError)
            {
                MessageBox.Show(sqlError.Message, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Writes a remittance file for the titles in CondicaoInTitulos. It returns false, without
        /// touching the database, when the account has no remittance folder, the user rejects the
        /// first remittance number or the slips could not be written, and false after a
        /// SqlException was shown.
        /// </summary>
        public bool GerarRemesa(int IdContaBancaria, string CondicaoInTitulos, string Condicao)
        {
            // Every early return below disposes and nulls this component before leaving, as the
            // finally block does for the later paths.
            boleto = new ACBrLib.Boleto.ACBrBoleto("", ""); 

            ApagaArquivos();


            DadosContaBancaria(IdContaBancaria);

            // Without a remittance folder, GerarRemessa has nowhere to write, so the run stops
            // before any file or database work.
            if (rmContaBancaria.caminho_remessa == "")
            {
                MessageBox.Show("Necessário configurar o caminho de remessa no cadastro de conta bancária!", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                boleto.Dispose();
                boleto = null;
                return false;
            }

            _codigoBanco = Convert.ToInt32(rmContaBancaria.codbanco);

            _numero_remessa = Convert.ToInt32(rmContaBancaria.numero_remessa) + 1;


            // The number is 1 only when the stored number is 0, so the user must confirm before a
            // possible first remittance is written.
            if (_numero_remessa == 1)
            {
                if (MessageBox.Show(" O NÚMERO DE REMESSA foi denifido em 0 tem certeza que essa é a sequência da remessa ? ", "A T E N Ç Ã O !", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    MessageBox.Show("favor definir o NUMERO DE REMESSA no cadastro de contas bancárias !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    boleto.Dispose();
                    boleto = null;
                    return false;
                }
            }


            // Clears titles left from an earlier use of the component, because a new instance may
            // still be reloaded from shared files.
            boleto.LimparLista();
            if (!GeraCedente())
            {
                boleto.Dispose();
                boleto = null;
                return false;
            }
            // Must come after GeraCedente so the component reads this run's account data.
            boleto.ConfigurarDados(ArquivoCedente);

            UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "[UtilBoleto] -  GeraRemessa ");


            // Writes titulos.ini for the requested ids. Failure disposes the component and skips
            // both the file and the database.
            if (!GeraBoleto(CondicaoInTitulos))
            {
                boleto.Dispose();
                boleto = null;
                return false;
            }
            boleto.IncluirTitulos(ArquivoTitulo, null);

            string nome_arquivo_remessa = "";

            // Example: bank 237 with number 42 gives "CB000042.rem"; any other bank gives
            // "00000042.rem".
            if (_codigoBanco == 237)
            {
                nome_arquivo_remessa = "CB" + _numero_remessa.ToString().PadLeft(6, '0') + ".rem";
            }
            else
            {
                nome_arquivo_remessa = _numero_remessa.ToString().PadLeft(8, '0') + ".rem";
            }

            // The remittance file is written into caminho_remessa before the database update. If
            // the transaction below fails, the file already exists while the titles and account
            // number are unchanged.
            boleto.GerarRemessa(rmContaBancaria.caminho_remessa, _numero_remessa, nome_arquivo_remessa);

            // Only the database work is inside this try. Its finally disposes the component on
            // every path from here on, including the SqlException return.
            try
            {
                conexaoSQL_TRAN = new ConexaoSql();
                using (conn_TRAN = conexaoSQL_TRAN.Open())
                {
                    rmContaPagarReceberDAO = new ContaPagarReceberDAO(conn_TRAN);
                    rmContaBancariaDAO = new ContaBancariaDAO(conn_TRAN);
                    rmRemessaEnviadaDAO = new RemessaEnviadaDAO(conn_TRAN);
                    // As in ImprimeBoleto, marking the titles, updating the account number and
                    // inserting the remittance record form one transaction.
                    tran = conn_TRAN.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);


                    // With Condicao "R", each title is marked as sent with the same
                    // _numero_remessa that named the file written above.
                    AtualizaSituacaoImpressao(CondicaoInTitulos, Condicao);
                    if (Condicao == "R")
                    {
                        AtualizaRemessa(IdContaBancaria);

                        GravaRemessa();
                    }

                    tran.Commit();
                }
            }
            catch (SqlException sqlError)
            {
                MessageBox.Show(sqlError.Message, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                boleto.Dispose();
                boleto = null;
            }
            return true;
        }

        /// <summary>
        /// Records the remittance number with the company and user. It uses the shared
        /// rmRemessaEnviadaDAO and tran, so it must run inside the transaction block that created
        /// them.
        /// </summary>
        private static void GravaRemessa()
        {
            try
            {

                RemessaEnviada rmRemessaEnviada = new RemessaEnviada();

                rmRemessaEnviada.numero_remessa = _numero_remessa;
                rmRemessaEnviada.empresa_id = UTEIS.UteisEmpresa.IdEmpresa;
                rmRemessaEnviada.usuario_cadastro_id = ConfigRetaguarda.IdUsuario;

                rmRemessaEnviadaDAO.InserirRegistro(rmRemessaEnviada, tran);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Stores _numero_remessa as the account's current number. The next run then reads it and
        /// adds one; for example, after storing 42 the next remittance is 43.
        /// </summary>
        private static void AtualizaRemessa(int idContaBancaria)
        {
            try
            {
                // Runs under the shared tran, so the account keeps its old number if the
                // transaction is not committed.
                rmContaBancariaDAO.AtualizarNumeroRemessa(idContaBancaria, _numero_remessa, tran);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Rebuilds the comma-separated id list from only the parts that parse as integers, before
        /// it is concatenated into an IN clause. Example: "15, 7x, 22 " becomes "15 , 22". A null
        /// input or a list with no valid part gives an empty string.
        /// </summary>
        private static string ListaIdsSegura(string CondicaoInTitulos)
        {
            List<string> ids = new List<string>();

            if (CondicaoInTitulos != null)
            {
                foreach (string parte in CondicaoInTitulos.Split(','))
                {
                    int id;
                    // Trim removes the spaces around each part, so " 15" parses. Re-emitting
                    // id.ToString() writes only the digits of the parsed value.
                    if (int.TryParse(parte.Trim(), out id))
                    {
                        ids.Add(id.ToString());
                    }
                }
            }

            return string.Join(" , ", ids);
        }

        /// <summary>
        /// Finds the requested titles with a query on its own connection, then updates each one
        /// through the shared transactional DAO. Because of the inner joins, a title with no
        /// matching document, contact, address or city row is not returned and so is not updated. A
        /// person with several contacts or addresses produces repeated rows, and that title is
        /// updated once per row.
        /// </summary>
        private static void AtualizaSituacaoImpressao(string CondicaoInTitulos, string Condicao)
        {
            string varSql = " SELECT C.conta_pagar_receber_id , C.data_vencimento , " +
                                "        C.valor , C.numero_documento , P.nome_pessoa , D.cpfcnpj , " +
                                "        E.logradouro , E.numero , E.bairro , " +
                                "        CID.nome_cidade , CID.estado , E.cep ,  PC.email " +
                                "   FROM conta_pagar_receber C (NOLOCK)" +
                                "   INNER JOIN pessoa P (NOLOCK)" +
                                "ON(P.pessoa_id = C.pessoa_id)" +
                                "   INNER JOIN pessoa_documento D" +
                                "(NOLOCK) ON(D.pessoa_id = P.pessoa_id)" +
                                "   INNER JOIN pessoa_contato PC" +
                                "(NOLOCK) ON(PC.pessoa_id = P.pessoa_id)" +
                                "   INNER JOIN pessoa_endereco E" +
                                "(NOLOCK) ON(E.pessoa_id = P.pessoa_id)" +
                                "   INNER JOIN cidade CID" +
                                "(NOLOCK) ON(CID.cod_cidade = E.codibge)" +
                                " WHERE C.conta_pagar_receber_id IN (" + ListaIdsSegura(CondicaoInTitulos) + ")";
            // The select runs on a separate connection outside the transaction, while the updates
            // go through rmContaPagarReceberDAO on conn_TRAN under tran.
            try
            {
                ConexaoSql conexaoSQL = new ConexaoSql();

                using (SqlConnection conn = conexaoSQL.Open())
                {

                    ContaPagarReceberDAO rmConsultaTitulosDAO = new ContaPagarReceberDAO(conn);

                    foreach (ContaPagarReceberTitulo reg in rmConsultaTitulosDAO.TitulosSemImpressao(varSql))
                    {
                        // "I" marks the title as printed. "R" records it as sent with the
                        // remittance number. Any other Condicao value reads the titles but changes
                        // nothing.
                        if (Condicao == "I")
                        {
                            rmContaPagarReceberDAO.AtualizaSituacaoImpressao(reg.conta_pagar_receber_id, tran);
                        }

                        if (Condicao == "R")
                        {
                            rmContaPagarReceberDAO.AtualizaSituacaoEnvio(reg.conta_pagar_receber_id, _numero_remessa, tran);
                        }
                    }
                    conexaoSQL.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Appends one [TituloN] section per title to titulos.ini, numbered from 1. Errors are
        /// shown in a message box and not rethrown; the method then returns false, and the caller
        /// must neither use the file nor mark the titles.
        /// </summary>
        private static bool GeraBoleto(string CondicaoInTitulos)
        {
            // Same joins as AtualizaSituacaoImpressao, so the same titles are selected. A title
            // lacking any joined row gets no slip section, and repeated join rows produce repeated
            // sections.
            string varSql = " SELECT C.conta_pagar_receber_id , C.data_vencimento , " +
                                "        C.valor , C.numero_documento , P.razao_social , D.cpfcnpj , " +
                                "        E.logradouro , E.numero , E.bairro , " +
                                "        CID.nome_cidade , CID.estado , E.cep, PC.email " +
                                "  FROM conta_pagar_receber C (NOLOCK)" +
                                "   INNER JOIN pessoa P (NOLOCK)" +
                                "ON(P.pessoa_id = C.pessoa_id)" +
                                "   INNER JOIN pessoa_documento D" +
                                "(NOLOCK) ON(D.pessoa_id = P.pessoa_id)" +
                                "   INNER JOIN pessoa_contato PC" +
                                "(NOLOCK) ON(PC.pessoa_id = P.pessoa_id)" +
                                "   INNER JOIN pessoa_endereco E" +
                                "(NOLOCK) ON(E.pessoa_id = P.pessoa_id)" +
                                "   INNER JOIN cidade CID" +
                                "(NOLOCK) ON(CID.cod_cidade = E.codibge)" +
                                " WHERE C.conta_pagar_receber_id IN (" + ListaIdsSegura(CondicaoInTitulos) + ")";

            // Section counter. The first title becomes [Titulo1], and each title written
            // increments it, including repeated rows.
            int cont = 1;
            string Instrucoes = "";
            string CarteiraRemessa = "";
            // Total length of NossoNumero. The first digit of digito_inicial_nosso_numero is
            // followed by the title id left-padded to NSize - 1 digits. For a bank code with no
            // branch below, NSize stays 0, PadLeft(-1) throws, and the catch turns this into a
            // message and false.
            int NSize = 0;

            //Carteira
            if (_codigoBanco == 104)
            {
                CarteiraRemessa = "RG";
                NSize = 15;
            }
            if (_codigoBanco == 756)
            {
                CarteiraRemessa = "1";
                NSize = 7;
            }
            if (_codigoBanco == 1)
            {
                if (rmContaBancaria.carteira != "")
                {
                    CarteiraRemessa = rmContaBancaria.carteira;
                }
                else
                {
                    CarteiraRemessa = "17";
                }

                NSize = 7;
            }
            if (_codigoBanco == 237)
            {
                CarteiraRemessa = "09";
                NSize = 7;
            }

            if (_codigoBanco == 4)
            {
                if (rmContaBancaria.carteira != "")
                {
                    CarteiraRemessa = rmContaBancaria.carteira;
                }
                else
                {
                    CarteiraRemessa = "21";
                }

                NSize = 7;
            }

            if (_codigoBanco == 341)
            {
                if (rmContaBancaria.carteira != "")
                {
                    CarteiraRemessa = rmContaBancaria.carteira;
                }
                else
                {
                    CarteiraRemessa = "09";
                }

                NSize = 7;
            }

            if (_codigoBanco == 33)
            {
                if (rmContaBancaria.carteira != "")
                {
                    CarteiraRemessa = rmContaBancaria.carteira;
                }
                else
                {
                    CarteiraRemessa = "05";
                }

                NSize = 7;
            }



            // Any exception while querying or writing, including a failed conversion or a negative
            // pad width, is shown here and turns into false. The caller then stops without
            // touching the database.
            try
            {
                ConexaoSql conexaoSQL = new ConexaoSql();

                using (SqlConnection conn = conexaoSQL.Open())
                {
                    ContaPagarReceberDAO rmtContaPagarReceberDAO = new ContaPagarReceberDAO(conn);

                    // All rows are read into a list before any file is written, so the
                    // connection's reader is not held open across the file work.
                    List<ContaPagarReceberTitulo> rmContaPagarReceberTitulo = rmtContaPagarReceberDAO.TitulosSemImpressao(varSql);

                    foreach (ContaPagarReceberTitulo reg in rmContaPagarReceberTitulo)
                    {
                        string Nome = reg.nome_pessoa;
                        DateTime DataVencimento = reg.data_vencimento;
                        string CPF = reg.cpf;
                        decimal Valor = reg.valor;
                        string Rua = reg.logradouro;
                        string Bairro = reg.bairro;
                        string cidade = reg.cidade;
                        string Estado = reg.estado;
                        string Cep = reg.cep;
                        string NumeroDocumento = reg.numero_documento;
                        string Numero = reg.numero;
                        string Email = reg.email;
                        int IdContaPagarReceber = reg.conta_pagar_receber_id;

                        string Titulo = "";
                        // Fixed per-title values: Aceite is always "1", Instrucao1 is "0" when
                        // protest days are set, and Instrucao2 is "1" when write-off days are set.
                        string HasAccept = "1";
                        string TocProtest = "0";
                        string TocBaxa = "1";
                        decimal ValorJuroMora = 0;
                        // Declared inside the loop, so each title's message, dates and amounts
                        // start empty and never carry over from the previous title.
                        string LinhaMensagem = "";
                        string DataProtesto = "";
                        decimal ValorDesconto = 0;
                        string DataDesconto = "";
                        decimal ValorMultaAtual = 0;
                        string DataMulta = "";

                        Instrucoes = "";
                        Titulo = "[Titulo" + cont.ToString() + "]";

                        // Only the first title creates the file. Every later title goes through
                        // the append branch below, which writes the same keys.
                        if (!System.IO.File.Exists(ArquivoTitulo))
                        {
                            // Create a file to write to. 
                            using (fs = System.IO.File.Create(ArquivoTitulo))
                            {
                                // Disposing this writer in the finally below flushes the section
                                // to the file before the using block closes the stream.
                                writer = new System.IO.StreamWriter(fs);

                                try
                                {
                                    // Example: digito_inicial_nosso_numero 9, id 1234 and NSize 7
                                    // give "9" + "001234" = "9001234". Only the first character of
                                    // the digit's string is used.
                                    string NossoNumero = rmContaBancaria.digito_inicial_nosso_numero.ToString().Substring(0, 1) + IdContaPagarReceber.ToString().PadLeft(NSize - 1, '0');

                                    // Write Boleto
                                    writer.WriteLine(Titulo);
                                    writer.WriteLine("NumeroDocumento=" + NumeroDocumento);
                                    // For bank 104 the 15-character number goes through double, so
                                    // leading zeros disappear. A first digit of 0 with id 1234
                                    // gives "000000000001234", which is written as "1234".
                                    if (_codigoBanco == 104)
                                        writer.WriteLine("NossoNumero=" + (Convert.ToDouble(NossoNumero)).ToString());
                                    else
                                        writer.WriteLine("NossoNumero=" + NossoNumero);

                                    writer.WriteLine("Carteira=" + CarteiraRemessa);
                                    if (_codigoBanco == 104)
                                        writer.WriteLine("CarteiraEnvio=0");

                                    writer.WriteLine("Aceite=" + HasAccept);
                                    // Rounds to cents and swaps a dot for a comma. The rounding is
                                    // to even at midpoints: 10.125 becomes 10.12, which is written
                                    // as "10,12".
                                    writer.WriteLine("ValorDocumento=" + Math.Round(Valor, 2).ToString().Replace('.', ','));
                                    writer.WriteLine("Vencimento=" + UTEIS.UteisForms.formataData(DataVencimento.ToString()));

                                    // Interest starts on the due date. The daily amount is the
                                    // monthly percentage over 30 days: 2% of 300.00 is 6.00 a
                                    // month, written as ValorMoraJuros "0,2".
                                    if (rmContaBancaria.percentual_juros_mora > 0)
                                    {
                                        DataMulta = UTEIS.UteisForms.formataData(DataVencimento.ToString());

                                        writer.WriteLine("DataMoraJuros=" + DataMulta);

                                        ValorJuroMora = ((rmContaBancaria.percentual_juros_mora * Valor) / 100) / 30;

                                        LinhaMensagem = "%" + rmContaBancaria.percentual_juros_mora.ToString("##,##0.00") + " juros de mora ao mês.";

                                        writer.WriteLine("ValorMoraJuros=" + Math.Round(ValorJuroMora, 2).ToString().Replace('.', ','));

                                        // For bank 104 the interest, discount and fine sentences
                                        // are cleared once each block has run. A 104 slip's
                                        // Mensagem therefore holds only the account's instrucao_1
                                        // to instrucao_6 text.
                                        if (_codigoBanco == 104)
                                            LinhaMensagem = "";
                                    }

                                    if (rmContaBancaria.percentual_desconto > 0)
                                    {
                                        // The discount date is quantidade_dias_desconto days
                                        // before the due date, and the amount is a percentage of
                                        // the value. Example: 5% of 200.00 gives 10.00, written as
                                        // "10".
                                        DataDesconto = UTEIS.UteisForms.formataData(DataVencimento.AddDays(-rmContaBancaria.quantidade_dias_desconto).ToString());

                                        ValorDesconto = (Valor * rmContaBancaria.percentual_desconto) / 100;

                                        writer.WriteLine("DataDesconto=" + DataDesconto);
                                        writer.WriteLine("ValorDesconto=" + Math.Round(ValorDesconto, 2).ToString().Replace('.', ','));

                                        if (LinhaMensagem != "")
                                        {
                                            LinhaMensagem = LinhaMensagem + "|O valor do desconto R$" + ValorDesconto.ToString("##,##0.00") + " para pagamento antecipado até o dia " + DataDesconto + ".";
                                        }
                                        else
                                        {
                                            LinhaMensagem = "O valor do desconto R$" + ValorDesconto.ToString("##,##0.00") + " para pagamento antecipado até o dia " + DataDesconto + ".";
                                        }

                                        if (_codigoBanco == 104)
                                            LinhaMensagem = "";
                                    }

                                    // valor_multa is written as a percentage with
                                    // MultaValorFixo=0, starting quantidade_dias_multa days after
                                    // the due date. This overwrites the DataMulta value the
                                    // interest block set.
                                    if (rmContaBancaria.valor_multa > 0)
                                    {
                                        DataMulta = UTEIS.UteisForms.formataData(DataVencimento.AddDays(rmContaBancaria.quantidade_dias_multa).ToString());
                                        ValorMultaAtual = rmContaBancaria.valor_multa;

                                        writer.WriteLine("DataMulta=" + DataMulta);
                                        writer.WriteLine("MultaValorFixo=0");
                                        writer.WriteLine("PercentualMulta=" + Math.Round(ValorMultaAtual, 2).ToString().Replace('.', ','));

                                        if (LinhaMensagem != "")
                                        {
                                            LinhaMensagem = LinhaMensagem + "|O Percentual da multa % " + ValorMultaAtual.ToString("##,##0.00") + " a partir de   " + DataMulta + ".";
                                        }
                                        else
                                        {
                                            LinhaMensagem = "O Percentual da multa % " + ValorMultaAtual.ToString("##,##0.00") + " a partir de   " + DataMulta + ".";
                                        }

                                        if (_codigoBanco == 104)
                                            LinhaMensagem = "";
                                    }

                                    // The protest date is the due date plus dias_protestar.
                                    // Protest keys appear only when that count is positive.
                                    if (rmContaBancaria.dias_protestar > 0)
                                    {
                                        writer.WriteLine("DiasDeProtesto=" + rmContaBancaria.dias_protestar.ToString());

                                        DataProtesto = UTEIS.UteisForms.formataData(DataVencimento.AddDays(rmContaBancaria.dias_protestar).ToString());

                                        writer.WriteLine("DataProtesto=" + DataProtesto);
                                        writer.WriteLine("Instrucao1=" + TocProtest);
                                    }

                                    // The write-off date is the due date plus baixar_boleto_dias.
                                    // It is written only when that count is positive.
                                    if (rmContaBancaria.baixar_boleto_dias > 0)
                                    {
                                        string DataBaixa = UTEIS.UteisForms.formataData(DataVencimento.AddDays(rmContaBancaria.baixar_boleto_dias).ToString());

                                        writer.WriteLine("DataBaixa=" + DataBaixa);

                                        writer.WriteLine("Instrucao2=" + TocBaxa);
                                    }

                                    // For bank 33 the write-off sentence is added to the message
                                    // whenever this branch runs, with the count taken straight
                                    // from the account.
                                    if (_codigoBanco == 33)
                                    {
                                        if (LinhaMensagem != "")
                                        {
                                            LinhaMensagem = LinhaMensagem + "|Este boleto será baixado após " + rmContaBancaria.baixar_boleto_dias.ToString() + " dias.";
                                        }
                                        else
                                        {
                                            LinhaMensagem = "Este boleto será baixado apos " + rmContaBancaria.baixar_boleto_dias.ToString() + " dias.";
                                        }
                                    }

                                    // Bank 1 gets its own fixed payment-place text; every other
                                    // bank shares the second one.
                                    if (_codigoBanco == 1)
                                        writer.WriteLine("LocalPagamento=PAGÁVEL EM QUALQUER BANCO");
                                    else
                                        writer.WriteLine("LocalPagamento= Pagável em qualquer agência bancária mesmo após o vencimento");


                                    // The six account instructions are appended in order,
                                    // separated by "|". Example: an interest sentence followed by
                                    // instrucao_1 "X" gives "...ao mês.|X". Empty instructions are
                                    // skipped, so no doubled separators appear.
                                    if (rmContaBancaria.instrucao_1 != "")
                                    {
                                        if (LinhaMensagem != "")
                                        {
                                            LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_1;
                                        }
                                        else
                                        {
                                            LinhaMensagem = rmContaBancaria.instrucao_1;
                                        }
                                    }
                                    if (rmContaBancaria.instrucao_2 != "")
                                    {
                                        if (LinhaMensagem != "")
                                        {
                                            LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_2;
                                        }
                                        else
                                        {
                                            LinhaMensagem = rmContaBancaria.instrucao_2;
                                        }
                                    }
                                    if (rmContaBancaria.instrucao_3 != "")
                                    {
                                        if (LinhaMensagem != "")
                                        {
                                            LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_3;
                                        }
                                        else
                                        {
                                            LinhaMensagem = rmContaBancaria.instrucao_3;
                                        }
                                    }
                                    if (rmContaBancaria.instrucao_4 != "")
                                    {
                                        if (LinhaMensagem != "")
                                        {
                                            LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_4;
                                        }
                                        else
                                        {
                                            LinhaMensagem = rmContaBancaria.instrucao_4;
                                        }
                                    }
                                    if (rmContaBancaria.instrucao_5 != "")
                                    {
                                        if (LinhaMensagem != "")
                                        {
                                            LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_5;
                                        }
                                        else
                                        {
                                            LinhaMensagem = rmContaBancaria.instrucao_5;
                                        }
                                    }
                                    if (rmContaBancaria.instrucao_6 != "")
                                    {
                                        if (LinhaMensagem != "")
                                        {
                                            LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_6;
                                        }
                                        else
                                        {
                                            LinhaMensagem = rmContaBancaria.instrucao_6;
                                        }
                                    }
                                    // Mensagem is written only when at least one sentence or
                                    // instruction exists, so slips with no terms have no such key.
                                    if (LinhaMensagem != "")
                                    {
                                        writer.WriteLine("Mensagem=" + LinhaMensagem);
                                    }

                                    string TipoPessoa = "";

                                    // An 11-character document is written as Pessoa 0. Any other
                                    // length, including a 14-character CNPJ, is written as 1.
                                    if (CPF.Length == 11)
                                    {
                                        TipoPessoa = "0";
                                    }
                                    else
                                    {
                                        TipoPessoa = "1";
                                    }

                                    writer.WriteLine("Sacado.NomeSacado=" + Nome);
                                    writer.WriteLine("Sacado.CNPJCPF=" + CPF);
                                    writer.WriteLine("Sacado.Pessoa=" + TipoPessoa);
                                    writer.WriteLine("Sacado.Logradouro=" + Rua);
                                    writer.WriteLine("Sacado.Numero=" + Numero.ToString());
                                    writer.WriteLine("Sacado.Bairro=" + Bairro);
                                    writer.WriteLine("Sacado.Cidade=" + cidade);
                                    writer.WriteLine("Sacado.UF=" + Estado);
                                    writer.WriteLine("Sacado.CEP=" + Cep);
                                    writer.WriteLine("Sacado.Email=" + Email);

                                    writer.WriteLine("CodigoMora=1");

                                    writer.WriteLine("Sacado.SacadoAvalista.Pessoa=0");


                                    // Logs the key values of each title to the daily remittance
                                    // log, so a generated file can be matched to what was sent.
                                    UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "[UtilBoleto] -  GeraBoleto (1): NumeroDocumento=" + NumeroDocumento + " NossoNumero = " + NossoNumero + "ValorDocumento=" + Math.Round(Valor, 2).ToString().Replace('.', ',') + "Vencimento=" + UTEIS.UteisForms.formataData(DataVencimento.ToString()) + " Sacado.NomeSacado=" + Nome);

                                }
                                finally
                                {
                                    if (writer != null)
                                        writer.Dispose();
                                }
                            }
                        }
                        else
                        {
                            // Appends the next title's section to the file the first title
                            // created. Any key added or changed must also be changed in the create
                            // branch above, because the two branches are written separately.
                            using (writer = System.IO.File.AppendText(ArquivoTitulo))
                            {
                                string NossoNumero = rmContaBancaria.digito_inicial_nosso_numero.ToString().Substring(0, 1) + IdContaPagarReceber.ToString().PadLeft(NSize - 1, '0');

                                // Write Boleto
                                writer.WriteLine(Titulo);
                                writer.WriteLine("NumeroDocumento=" + NumeroDocumento);

                                if (_codigoBanco == 104)
                                    writer.WriteLine("NossoNumero=" + (Convert.ToDouble(NossoNumero)).ToString());
                                else
                                    writer.WriteLine("NossoNumero=" + NossoNumero);

                                writer.WriteLine("Carteira=" + CarteiraRemessa);
                                if (_codigoBanco == 104)
                                    writer.WriteLine("CarteiraEnvio=0");
                                writer.WriteLine("Aceite=" + HasAccept);
                                writer.WriteLine("ValorDocumento=" + Math.Round(Valor, 2).ToString().Replace('.', ','));
                                writer.WriteLine("Vencimento=" + UTEIS.UteisForms.formataData(DataVencimento.ToString()));

                                if (rmContaBancaria.percentual_juros_mora > 0)
                                {
                                    // Unlike the create branch, this branch writes the due date
                                    // directly and leaves DataMulta untouched until the fine block
                                    // runs.
                                    writer.WriteLine("DataMoraJuros=" + UTEIS.UteisForms.formataData(DataVencimento.ToString()));

                                    ValorJuroMora = ((rmContaBancaria.percentual_juros_mora * Valor) / 100) / 30;

                                    LinhaMensagem = "%" + rmContaBancaria.percentual_juros_mora.ToString("##,##0.00") + " juros de mora ao mês.";

                                    writer.WriteLine("ValorMoraJuros=" + Math.Round(ValorJuroMora, 2).ToString().Replace('.', ','));

                                    if (_codigoBanco == 104)
                                        LinhaMensagem = "";
                                }

                                if (rmContaBancaria.percentual_desconto > 0)
                                {
                                    DataDesconto = UTEIS.UteisForms.formataData(DataVencimento.AddDays(-rmContaBancaria.quantidade_dias_desconto).ToString());

                                    ValorDesconto = (Valor * rmContaBancaria.percentual_desconto) / 100;

                                    writer.WriteLine("DataDesconto=" + DataDesconto);
                                    writer.WriteLine("ValorDesconto=" + Math.Round(ValorDesconto, 2).ToString().Replace('.', ','));

                                    if (LinhaMensagem != "")
                                    {
                                        LinhaMensagem = LinhaMensagem + "|O valor do desconto R$" + ValorDesconto.ToString("##,##0.00") + " para pagamento antecipado até o dia " + DataDesconto + ".";
                                    }
                                    else
                                    {
                                        LinhaMensagem = "O valor do desconto R$" + ValorDesconto.ToString("##,##0.00") + " para pagamento antecipado até o dia " + DataDesconto + ".";
                                    }

                                    if (_codigoBanco == 104)
                                        LinhaMensagem = "";
                                }
                                if (rmContaBancaria.valor_multa > 0)
                                {
                                    DataMulta = UTEIS.UteisForms.formataData(DataVencimento.AddDays(rmContaBancaria.quantidade_dias_multa).ToString());
                                    ValorMultaAtual = rmContaBancaria.valor_multa;

                                    writer.WriteLine("DataMulta=" + DataMulta);
                                    writer.WriteLine("MultaValorFixo=0");
                                    writer.WriteLine("PercentualMulta=" + Math.Round(ValorMultaAtual, 2).ToString().Replace('.', ','));

                                    if (LinhaMensagem != "")
                                    {
                                        // This fine sentence has a double space after
                                        // "Percentual", while the create branch has one. Slips
                                        // after the first title carry this spacing.
                                        LinhaMensagem = LinhaMensagem + "|O Percentual  da multa % " + ValorMultaAtual.ToString("##,##0.00") + " a partir de   " + DataMulta + ".";
                                    }
                                    else
                                    {
                                        LinhaMensagem = "O Percentual  da multa % " + ValorMultaAtual.ToString("##,##0.00") + " a partir de   " + DataMulta + ".";
                                    }

                                    if (_codigoBanco == 104)
                                        LinhaMensagem = "";
                                }

                                if (rmContaBancaria.dias_protestar > 0)
                                {
                                    writer.WriteLine("DiasDeProtesto=" + rmContaBancaria.dias_protestar.ToString());

                                    DataProtesto = UTEIS.UteisForms.formataData(DataVencimento.AddDays(rmContaBancaria.dias_protestar).ToString());

                                    writer.WriteLine("DataProtesto=" + DataProtesto);

                                    writer.WriteLine("Instrucao1=" + TocProtest);
                                }


                                if (rmContaBancaria.baixar_boleto_dias > 0)
                                {
                                    string DataBaixa = UTEIS.UteisForms.formataData(DataVencimento.AddDays(rmContaBancaria.baixar_boleto_dias).ToString());

                                    writer.WriteLine("DataBaixa=" + DataBaixa);
                                    writer.WriteLine("Instrucao2=" + TocBaxa);
                                }

                                if (_codigoBanco == 33)
                                {
                                    if (LinhaMensagem != "")
                                    {
                                        LinhaMensagem = LinhaMensagem + "|Este boleto será baixado após " + rmContaBancaria.baixar_boleto_dias.ToString() + " dias.";
                                    }
                                    else
                                    {
                                        LinhaMensagem = "Este boleto será baixado apos " + rmContaBancaria.baixar_boleto_dias.ToString() + " dias.";
                                    }
                                }

                                if (_codigoBanco == 1)
                                    writer.WriteLine("LocalPagamento=PAGÁVEL EM QUALQUER BANCO");
                                else
                                    writer.WriteLine("LocalPagamento= Pagável em qualquer agência bancária mesmo após o vencimento");

                                if (rmContaBancaria.instrucao_1 != "")
                                {
                                    if (LinhaMensagem != "")
                                    {
                                        LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_1;
                                    }
                                    else
                                    {
                                        LinhaMensagem = rmContaBancaria.instrucao_1;
                                    }
                                }
                                if (rmContaBancaria.instrucao_2 != "")
                                {
                                    if (LinhaMensagem != "")
                                    {
                                        LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_2;
                                    }
                                    else
                                    {
                                        LinhaMensagem = rmContaBancaria.instrucao_2;
                                    }
                                }
                                if (rmContaBancaria.instrucao_3 != "")
                                {
                                    if (LinhaMensagem != "")
                                    {
                                        LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_3;
                                    }
                                    else
                                    {
                                        LinhaMensagem = rmContaBancaria.instrucao_3;
                                    }
                                }
                                if (rmContaBancaria.instrucao_4 != "")
                                {
                                    if (LinhaMensagem != "")
                                    {
                                        LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_4;
                                    }
                                    else
                                    {
                                        LinhaMensagem = rmContaBancaria.instrucao_4;
                                    }
                                }
                                if (rmContaBancaria.instrucao_5 != "")
                                {
                                    if (LinhaMensagem != "")
                                    {
                                        LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_5;
                                    }
                                    else
                                    {
                                        LinhaMensagem = rmContaBancaria.instrucao_5;
                                    }
                                }
                                if (rmContaBancaria.instrucao_6 != "")
                                {
                                    if (LinhaMensagem != "")
                                    {
                                        LinhaMensagem = LinhaMensagem + "|" + rmContaBancaria.instrucao_6;
                                    }
                                    else
                                    {
                                        LinhaMensagem = rmContaBancaria.instrucao_6;
                                    }
                                }
                                if (LinhaMensagem != "")
                                {
                                    writer.WriteLine("Mensagem=" + LinhaMensagem);
                                }

                                string TipoPessoa = "";

                                if (CPF.Length == 11)
                                {
                                    TipoPessoa = "0";
                                }
                                else
                                {
                                    TipoPessoa = "1";
                                }

                                writer.WriteLine("Sacado.NomeSacado=" + Nome);
                                writer.WriteLine("Sacado.CNPJCPF=" + CPF);
                                writer.WriteLine("Sacado.Pessoa=" + TipoPessoa);
                                writer.WriteLine("Sacado.Logradouro=" + Rua);
                                writer.WriteLine("Sacado.Numero=" + Numero.ToString());
                                writer.WriteLine("Sacado.Bairro=" + Bairro);
                                writer.WriteLine("Sacado.Cidade=" + cidade);
                                writer.WriteLine("Sacado.UF=" + Estado);
                                writer.WriteLine("Sacado.CEP=" + Cep);
                                writer.WriteLine("Sacado.Email=" + Email);
                                writer.WriteLine("CodigoMora=1");

                                writer.WriteLine("Sacado.SacadoAvalista.Pessoa=0");


                                UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "[UtilBoleto] -  GeraBoleto(2) : NumeroDocumento=" + NumeroDocumento + " NossoNumero = " + NossoNumero + "ValorDocumento=" + Math.Round(Valor, 2).ToString().Replace('.', ',') + "Vencimento=" + UTEIS.UteisForms.formataData(DataVencimento.ToString()) + " Sacado.NomeSacado=" + Nome);

                            }
                        }

                        // Counts every written title, so section numbers follow the order of the
                        // query's rows.
                        cont++;
                    }

                    // Refers to the writer of the last title, which its using block or finally has
                    // already disposed.
                    writer.Close();
                    writer.Dispose();
                    conexaoSQL.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Waits for the response file through UteisForms.VerficaRetorno and then checks only the
        /// first line. That line must start with "OK"; any other text is shown to the user as the
        /// error, and the method returns false.
        /// </summary>
        private static bool LeSituacaoRetorno()
        {
            if (!UTEIS.UteisForms.VerficaRetorno(ArquivoBoletoSai, 1))
                return false;

            if (System.IO.File.Exists(ArquivoBoletoSai))
            {
                try
                {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(ArquivoBoletoSai, Encoding.Default))
                    {
                        string line;
                        int linha = 1;
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (linha == 1)
                            {
                                if (line.ToString().Substring(0, 2) != "OK")
                                {
                                    MessageBox.Show(line.ToString(), "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    sr.Close();
                                    return false;
                                }
                            }
                            linha++;
                        }

                        sr.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show(" O arquivo " + ArquivoBoletoSai + "não foi localizado !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return true;
        }

        /// <summary>
        /// Turns _codigoBanco into the value written as IndiceACBr in cedente.ini. Example: 341
        /// gives "6". A code not listed gives an empty string, which is then written as
        /// "IndiceACBr=".
        /// </summary>
        static private string GetIndiceAcbr()
        {
            //104 - CEF / 756 - Bancoob
            if (_codigoBanco == 104)
                return "3";
            if (_codigoBanco == 756)
                return "9";
            if (_codigoBanco == 1)
                return "1";
            if (_codigoBanco == 237)
                return "5";
            if (_codigoBanco == 4)
                return "13";
            if (_codigoBanco == 341)
                return "6";
            if (_codigoBanco == 33)
                return "2";

            return "";

        }

        /// <summary>
        /// Writes cedente.ini with the [Cedente], [Conta] and [Banco] sections for the account in
        /// rmContaBancaria. DadosContaBancaria must have run first. Errors are shown in a message
        /// box, and the method then returns false.
        /// </summary>
        private static bool GeraCedente()
        {
            try
            {
                // _codigoBanco is set here because LeRetorno calls this method without setting it
                // first; GetIndiceAcbr reads it.
                _codigoBanco = Convert.ToInt32(rmContaBancaria.codbanco);
                // Must run after _codigoBanco is set above, since GetIndiceAcbr only reads that
                // field.
                string IndiceAcbr = GetIndiceAcbr();

                // Create a file to write to. 
                using (fs = System.IO.File.Create(ArquivoCedente))
                {

                    writer = new System.IO.StreamWriter(fs);

                    writer.WriteLine("[Cedente]");
                    if (_codigoBanco == 756)
                    {
                        // For bank 756 the cedente code and its check digit are joined without a
                        // separator: "12345" and "6" give "123456".
                        writer.WriteLine("CodigoCedente=" + rmContaBancaria.codigo_cedente + rmContaBancaria.digito_cedente);
                    }
                    else
                    {
                        //Convertendo o codigo do cedente para string pq está enviando valor vazio quando o codigo do cedente for double
                        writer.WriteLine("CodigoCedente=" + rmContaBancaria.codigo_cedente);
                    }
                    // A company document shorter than 14 characters is written as TipoPessoa and
                    // TipoInscricao 0; 14 or more gives 1.
                    if (UTEIS.UteisEmpresa.Cnpj.Length < 14)
                    {
                        writer.WriteLine("TipoPessoa=0");
                        writer.WriteLine("TipoInscricao=0");
                    }
                    else
                    {
                        writer.WriteLine("TipoPessoa=1");
                        writer.WriteLine("TipoInscricao=1");
                    }

                    writer.WriteLine("Nome=" + UTEIS.UteisEmpresa.RazaoSocial);
                    // Left-pads the document to 14 digits, so an 11-digit document gains three
                    // leading zeros.
                    writer.WriteLine("CNPJCPF=" + UTEIS.UteisEmpresa.Cnpj.PadLeft(14, '0'));
                    writer.WriteLine("Logradouro=" + UTEIS.UteisEmpresa.Logradouro);
                    writer.WriteLine("Numero=" + UTEIS.UteisEmpresa.Numero);
                    writer.WriteLine("Bairro=" + UTEIS.UteisEmpresa.Bairro);
                    writer.WriteLine("Cidade=" + UTEIS.UteisEmpresa.Cidade);
                    writer.WriteLine("CEP=" + UTEIS.UteisEmpresa.Cep);
                    writer.WriteLine("Complemento=" + UTEIS.UteisEmpresa.complemento);
                    writer.WriteLine("UF=" + UTEIS.UteisEmpresa.Estado);
                    writer.WriteLine("RespEmis=0");

                    //1 - Carne - N Layout
                    //2 - Tradicional - L Layout
                    //3 - Carteta 9 CM

                    writer.WriteLine("LayoutBol=" + rmContaBancaria.layout_boleto.ToString());

                    writer.WriteLine("TipoCarteira=1");

                    // Bank-specific keys: 756 writes Modalidade, Convenio and file versions in
                    // [Cedente]; 104 writes only Convenio here; 1 writes Convenio and Modalidade
                    // from variacao_carteira.
                    if (_codigoBanco == 756)
                    {
                        writer.WriteLine("Modalidade=01");
                        writer.WriteLine("Convenio=" + rmContaBancaria.convenio);
                        writer.WriteLine("VersaoArquivo=81");
                        writer.WriteLine("VersaoLote=40");
                    }

                    if (_codigoBanco == 104)
                    {
                        writer.WriteLine("Convenio=" + rmContaBancaria.convenio);

                    }

                    // Only bank 33 gets CaracTitulo=1 and its Modalidade from variacao_carteira;
                    // every other bank gets CaracTitulo=0.
                    if (_codigoBanco == 33)
                    {
                        writer.WriteLine("CaracTitulo=1");
                        writer.WriteLine("Modalidade=" + rmContaBancaria.variacao_carteira);
                    }
                    else
                    {
                        writer.WriteLine("CaracTitulo=0");
                    }

                    if (_codigoBanco == 1)
                    {
                        writer.WriteLine("Convenio=" + rmContaBancaria.convenio);
                        writer.WriteLine("Modalidade=" + rmContaBancaria.variacao_carteira);
                    }

                    // The transmission code key is omitted when the account has none.
                    if (rmContaBancaria.codigo_transmissao != "")
                    {
                        writer.WriteLine("CODTRANSMISSAO=" + rmContaBancaria.codigo_transmissao);
                    }

                    // Blank lines separate the [Cedente], [Conta] and [Banco] sections.
                    writer.WriteLine("");
                    writer.WriteLine("[Conta]");

                    writer.WriteLine("Conta=" + rmContaBancaria.numero_conta);
                    writer.WriteLine("DigitoConta=" + rmContaBancaria.digito_conta);
                    writer.WriteLine("Agencia=" + rmContaBancaria.agencia);
                    writer.WriteLine("DigitoAgencia=" + rmContaBancaria.digito_agencia);
                    // Only bank 756 gets a fixed combined agency/account digit of "0".
                    if (_codigoBanco == 756)
                    {
                        writer.WriteLine("DigitoVerificadorAgenciaConta=" + "0");
                    }

                    writer.WriteLine("");
                    writer.WriteLine("[Banco]");
                    writer.WriteLine("Numero=" + _codigoBanco.ToString());
                    writer.WriteLine("CNAB=" + rmContaBancaria.CNAB.ToString());
                    writer.WriteLine("IndiceACBr=" + IndiceAcbr);

                    // Bank 104 has its file and batch versions written under [Banco], while bank
                    // 756 has them under [Cedente].
                    if (_codigoBanco == 104)
                    {
                       writer.WriteLine("VersaoArquivo=107");
                       writer.WriteLine("VersaoLote=067");
                    }

                    // Closing the writer also closes the FileStream, so the file is complete
                    // before the log line below and before ConfigurarDados reads it.
                    writer.Close();
                    writer.Dispose();
                }
                UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "[UtilBoleto] -  GeraCedente -  _codigoBanco: " + _codigoBanco.ToString() + " Conta = " + rmContaBancaria.numero_conta + " DigitoConta=" + rmContaBancaria.digito_conta + " Agencia=" + rmContaBancaria.agencia  +" DigitoAgencia=" + rmContaBancaria.digito_agencia + " CNAB=" + rmContaBancaria.CNAB.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls for the response file for up to 20 seconds of server time, measured with
        /// HoraServidor. It returns true as soon as the file exists and false on timeout or error.
        /// The loop does not sleep between checks.
        /// </summary>
        private static bool VerficaRetorno()
        {
            try
            {
                TimeSpan HoraInicio = UTEIS.UteisForms.HoraServidor();
                TimeSpan DIFHora = UTEIS.UteisForms.HoraServidor() - HoraInicio;

                while (DIFHora < TimeSpan.Parse("00:00:20"))
                {
                    if (System.IO.File.Exists(ArquivoBoletoSai))
                    {
                        return true;
                    }
                    
                    DIFHora = UTEIS.UteisForms.HoraServidor() - HoraInicio;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return false;
        }

        /// <summary>
        /// Reads the return file NomeArquivo in folder Caminho for the account in
        /// ConfiguracaoSistema.ContaBancariaIdBoleto. The component then writes Retorno.ini in that
        /// folder, which GeraRetorno parses into ListaBaixados. The finally disposes the component
        /// on every exit, including the early returns.
        /// </summary>
        public bool LeRetorno(string Caminho, string NomeArquivo, bool TipoRetorno)
        {
            try
            {
                boleto = new ACBrLib.Boleto.ACBrBoleto("", ""); 

                ApagaArquivos();

                // The account comes from system configuration rather than a parameter, so returns
                // are always read against that one account.
                DadosContaBancaria(POJOS.ConfiguracaoSistema.ContaBancariaIdBoleto);

                // GeraCedente sets _codigoBanco from the account, which GeraRetorno later relies
                // on for the bank-specific NossoNumero cut.
                if (!GeraCedente())
                    return false;

                boleto.ConfigurarDados(ArquivoCedente);

                // Deletes any earlier Retorno.ini, so the wait below succeeds only when LerRetorno
                // has written a new one.
                ApagaArquivoRetorno(Caminho + "\\Retorno.ini");

                boleto.LerRetorno(Caminho, NomeArquivo);

                // Waits up to three seconds for Retorno.ini to appear before giving up.
                if (!VerificaRetornoArquivo(Caminho))
                {
                    MessageBox.Show("Arquivo de Retorno não criado!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // With TipoRetorno true, GeraRetorno also posts eligible payments to the database;
                // with false it only builds the list.
                if (!GeraRetorno(Caminho, TipoRetorno))
                    return false;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                boleto.Dispose();
                boleto = null;
            }
            return true;
        }

        /// <summary>
        /// Parses Retorno.ini section by section. Only lines under "[TituloN]" are read, where N
        /// starts at 1 and grows each time an entry is added to ListaBaixados, so sections must be
        /// numbered from 1 in order. An entry is added when a DescricaoTipoOcorrencia or
        /// MotivoRejeicao line is read. Values are not cleared between sections, so a key missing
        /// from one section keeps the value from the section before.
        /// </summary>
        private bool GeraRetorno(string Caminho, bool TipoRetorno)
        {
            Caminho = Caminho + "\\Retorno.ini";

            ListaBaixados = new System.Collections.ArrayList();

            if (System.IO.File.Exists(Caminho))
            {
                try
                {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(Caminho, Encoding.Default))
                    {
                        string line;
                        string Cabesacalho = "";
                        string Nome = "";
                        string CNPJCPF = "";
                        string NossoNumero = "";
                        string dataVencto = "";
                        // The defaults "0" for the amounts let Convert.ToDecimal produce 0 when a
                        // section has no such key.
                        string dataCredito = "0";
                        string MotivoOcorrencia = "";
                        string MotivoRejeicao = "";

                        string ValorRecebido = "0";
                        string ValorDesconto = "0";
                        string ValorJuros = "0";

                        string ValorDocumento = "0";

                        string NumeroDocumento = "";

                        int Linha = 1;

                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.ToString() != "")
                            {
                                // Any line starting with "[" becomes the current section. Lines of
                                // sections that are not the expected next title are skipped.
                                if (line.ToString().Substring(0, 1) == "[")
                                {
                                    Cabesacalho = line.ToString();
                                }

                                if (Cabesacalho == "[Titulo" + Linha.ToString() + "]")
                                {
                                    int TamanhoLinha;
                                    TamanhoLinha = line.ToString().Length;
                                    // Each key is matched by its exact prefix after a length
                                    // check, so a line shorter than the key is never passed to
                                    // Substring. Example: "NossoNumero=9001234" gives NossoNumero
                                    // "9001234".
                                    if (TamanhoLinha >= 12)
                                    {
                                        if (line.ToString().Substring(0, 12) == "Sacado.Nome=")
                                        {
                                            Nome = line.ToString().Substring(12, line.ToString().Length - 12);
                                        }
                                    }

                                    if (TamanhoLinha >= 15)
                                    {
                                        if (line.ToString().Substring(0, 15) == "Sacado.CNPJCPF=")
                                        {
                                            CNPJCPF = line.ToString().Substring(15, line.ToString().Length - 15);
                                        }
                                    }

                                    if (TamanhoLinha >= 12)
                                    {
                                        if (line.ToString().Substring(0, 12) == "NossoNumero=")
                                        {
                                            NossoNumero = line.ToString().Substring(12, line.ToString().Length - 12);
                                        }
                                    }

                                    if (TamanhoLinha >= 15)
                                    {
                                        if (line.ToString().Substring(0, 15) == "ValorDocumento=")
                                        {
                                            ValorDocumento = line.ToString().Substring(15, line.ToString().Length - 15);
                                        }
                                    }

                                    if (TamanhoLinha >= 12)
                                    {
                                        if (line.ToString().Substring(0, 12) == "DataCredito=")
                                        {
                                            dataCredito = line.ToString().Substring(12, line.ToString().Length - 12);
                                        }
                                    }

                                    if (TamanhoLinha >= 14)
                                    {
                                        if (line.ToString().Substring(0, 14) == "ValorRecebido=")
                                        {
                                            ValorRecebido = line.ToString().Substring(14, line.ToString().Length - 14);
                                        }
                                    }

                                    if (TamanhoLinha >= 14)
                                    {
                                        if (line.ToString().Substring(0, 14) == "ValorDesconto=")
                                        {
                                            ValorDesconto = line.ToString().Substring(14, line.ToString().Length - 14);
                                        }
                                    }

                                    if (TamanhoLinha >= 15)
                                    {
                                        if (line.ToString().Substring(0, 15) == "ValorMoraJuros=")
                                        {
                                            ValorJuros = line.ToString().Substring(15, line.ToString().Length - 15);
                                        }
                                    }

                                    if (TamanhoLinha >= 16)
                                    {
                                        if (line.ToString().Substring(0, 16) == "NumeroDocumento=")
                                        {
                                            NumeroDocumento = line.ToString().Substring(16, line.ToString().Length - 16);
                                        }
                                    }

                                    if (TamanhoLinha >= 24)
                                    {
                                        if (line.ToString().Substring(0, 24) == "DescricaoTipoOcorrencia=")
                                        {
                                            MotivoOcorrencia = line.ToString().Substring(24, line.ToString().Length - 24);
                                        }
                                    }

                                    // A DescricaoTipoOcorrencia line triggers an entry at once, so
                                    // the keys that title needs must come before it in the
                                    // section. An occurrence starting with "03" adds nothing and
                                    // does not advance the section counter.
                                    if (MotivoOcorrencia != "")
                                    {
                                        if (MotivoOcorrencia.Substring(0, 2) != "03")
                                        {
                                            Linha++;

                                            int TNossoNum = NossoNumero.Length;
                                            // Drops the first character, which GeraBoleto took
                                            // from digito_inicial_nosso_numero. Example: "9001234"
                                            // gives "001234", the padded title id.
                                            string NsNumero = NossoNumero.Substring(1, TNossoNum - 1);

                                            DateTime DataPago = Convert.ToDateTime(dataCredito);
                                            // The date literal checked here is treated as no
                                            // credit date: the server date is used as the payment
                                            // date, and the entry's DataCredito is left empty
                                            // below.
                                            if (dataCredito == "30/12/1899")
                                            {
                                                DataPago = UTEIS.UteisForms.DataServidor();

                                            }
                                            else
                                            {
                                                DataPago = Convert.ToDateTime(dataCredito);
                                            }

                                            // Only credits dated within the last 90 days count. A
                                            // title credited 100 days ago is still listed but is
                                            // never posted.
                                            DateTime Data = UTEIS.UteisForms.DataServidor().AddDays(-90);

                                            string vencimento = "";

                                            int cbanco = Convert.ToInt32(rmContaBancaria.codbanco);

                                            // Bank-specific cut of the remaining number: 237 keeps
                                            // the 6 characters from index 4 ("0000123456" gives
                                            // "123456"), and 33 keeps the first 11.
                                            if (cbanco == 237)
                                            {
                                                NsNumero = NsNumero.Substring(4, 6);
                                            }

                                            if(cbanco == 33)
                                            {
                                                NsNumero = NsNumero.Substring(0, 11);
                                            }

                                            // A payment is posted only when the credit is recent,
                                            // ValorRecebido is not the literal string "0", and the
                                            // caller asked for posting.
                                            if (DataPago > Data && ValorRecebido != "0")
                                            {
                                                if (TipoRetorno)
                                                {
                                                    // BaixaTitulo commits or rolls back on its own. When
                                                    // it fails, it shows a message, and the title is
                                                    // still added to ListaBaixados below.
                                                    BaixaTitulo(Convert.ToDecimal(ValorRecebido), Convert.ToDecimal(ValorDesconto), Convert.ToDecimal(ValorJuros), NsNumero, DataPago, Nome, NumeroDocumento);
                                                }
                                            }

                                            // Looks the title up by the cut number. Non-numeric
                                            // numbers skip the query, and DadosTitulo then leaves
                                            // rmDadosTitulo as it was.
                                            DadosTitulo(NsNumero);

                                            if (rmDadosTitulo != null)
                                            {
                                                if (Nome.Trim() == "")
                                                {
                                                    Nome = rmDadosTitulo.nome_pessoa;
                                                }

                                                if (NumeroDocumento.Trim() == "")
                                                {
                                                    NumeroDocumento = rmDadosTitulo.numero_documento;
                                                }

                                                if (CNPJCPF.Trim() == "")
                                                {
                                                    CNPJCPF = rmDadosTitulo.cpfcnpj;
                                                }

                                                vencimento = rmDadosTitulo.data_vencimento.ToString();
                                            }

                                            if (dataCredito == "30/12/1899")
                                            {
                                                dataCredito = "";
                                            }

                                            // Linha has already been incremented, so IdBoleto is
                                            // the number of the section just processed: inside
                                            // [Titulo3], Linha becomes 4 and IdBoleto is 3.
                                            rmBaixaTituloAutomatico = new BaixaTituloAutomatico() { IdBoleto = (Linha - 1), sacadoNome = Nome, sacadoCNPJCPF = CNPJCPF, NossoNumero = NsNumero.ToString(), NumeroDocumento = NumeroDocumento.ToString(), DataVencimento = vencimento, DataCredito = dataCredito, ValorDocumento = Convert.ToDecimal(ValorDocumento), ValorRecebido = Convert.ToDecimal(ValorRecebido), ValorDesconto = Convert.ToDecimal(ValorDesconto), ValorJuros = Convert.ToDecimal(ValorJuros), DescricaoTipoOcorrencia = MotivoOcorrencia.Trim(), MotivoRejeicao = MotivoRejeicao.Trim() };
                                            ListaBaixados.Add(rmBaixaTituloAutomatico);
                                            // Clearing the occurrence stops the rest of this
                                            // section's lines from adding the same title again.
                                            MotivoOcorrencia = "";
                                        }
                                    }

                                    // The key is matched on its first 14 characters, and the value
                                    // is taken from index 17 onward.
                                    if (TamanhoLinha >= 14)
                                    {
                                        if (line.ToString().Substring(0, 14) == "MotivoRejeicao")
                                        {
                                            MotivoRejeicao = line.ToString().Substring(17, line.ToString().Length - 17);
                                        }
                                    }

                                    // A rejection adds an entry the same way as an occurrence but
                                    // never posts a payment. It also clears both reasons, so the
                                    // next title starts without them.
                                    if (MotivoRejeicao != "")
                                    {
                                        Linha++;

                                        int TNossoNum = NossoNumero.Length;
                                        string NsNumero = NossoNumero.Substring(1, TNossoNum - 1);

                                        DateTime DataPago = Convert.ToDateTime(dataCredito);
                                        DateTime Data = UTEIS.UteisForms.DataServidor().AddDays(-90);

                                        string vencimento = "";

                                        DadosTitulo(NsNumero);

                                        if (rmDadosTitulo != null)
                                        {
                                            if (Nome.Trim() == "")
                                            {
                                                Nome = rmDadosTitulo.nome_pessoa;
                                            }

                                            if (NumeroDocumento.Trim() == "")
                                            {
                                                NumeroDocumento = rmDadosTitulo.numero_documento;
                                            }

                                            if (CNPJCPF.Trim() == "")
                                            {
                                                CNPJCPF = rmDadosTitulo.cpfcnpj;
                                            }

                                            vencimento = rmDadosTitulo.data_vencimento.ToString();
                                        }

                                        if (dataCredito == "30/12/1899")
                                        {
                                            dataCredito = "";
                                        }

                                        rmBaixaTituloAutomatico = new BaixaTituloAutomatico() { IdBoleto = (Linha - 1), sacadoNome = Nome, sacadoCNPJCPF = CNPJCPF, NossoNumero = NsNumero.ToString(), NumeroDocumento = NumeroDocumento.ToString(), DataVencimento = vencimento, DataCredito = dataCredito, ValorDocumento = Convert.ToDecimal(ValorDocumento), ValorRecebido = Convert.ToDecimal(ValorRecebido), ValorDesconto = Convert.ToDecimal(ValorDesconto), ValorJuros = Convert.ToDecimal(ValorJuros), DescricaoTipoOcorrencia = MotivoOcorrencia.Trim(), MotivoRejeicao = MotivoRejeicao.Trim() };
                                        ListaBaixados.Add(rmBaixaTituloAutomatico);
                                        MotivoOcorrencia = "";
                                        MotivoRejeicao = "";
                                    }
                                }
                            }
                        }
                        sr.Close();
                    }
                }
                catch (Exception ex)
                {
                    // A parse or conversion error ends parsing. Entries added before the error
                    // stay in ListaBaixados, and the method returns false.
                    MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            else
            {
                // When Retorno.ini is missing, the user is told, ListaBaixados stays the empty
                // list created above, and the method still returns true.
                MessageBox.Show(" O arquivo " + Caminho + "não foi localizado !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return true;
        }

        /// <summary>
        /// Posts one received title in its own transaction: a payment record, a bank movement, then
        /// the receipt and its audit entry. The id comes in as the cut NossoNumero text and must be
        /// an integer, otherwise nothing is written. Each step shows its own error and returns
        /// false, which rolls the whole transaction back here.
        /// </summary>
        private static bool BaixaTitulo(decimal ValorRecebido, decimal ValorDesconto, decimal ValorJuros, string _IdContaPagarReceber, DateTime DataCredito, string Nome, string NumeroDocumento)
        {
            try
            {
                if (!UTEIS.UteisForms.IsInteiro(_IdContaPagarReceber))
                {
                    return false;
                }
                
                conexaoSQL_TRAN = new ConexaoSql();

                // This replaces the shared conn_TRAN, DAOs and tran for this title only. The
                // helpers below read those fields, so they must not be called outside this block.
                using (conn_TRAN = conexaoSQL_TRAN.Open())
                {
                    rmContaPagarReceberDAO = new ContaPagarReceberDAO(conn_TRAN);
                    rmPagamentoDAO = new PagamentoDAO(conn_TRAN);
                    rmContaMovimentacaoDAO = new ContaMovimentacaoDAO(conn_TRAN);
                    rmAuditoriaDAO = new AuditoriaDAO(conn_TRAN);
                    tran = conn_TRAN.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);


                    // Runs first because the next two steps link their rows to
                    // rmPagamento.IdPagamento.
                    if (!geraPagamento(DataCredito, ValorRecebido, "CR"))
                    {
                        tran.Rollback();
                        return false;
                    }

                    if (!geraContaMovimentacao1para1(Convert.ToInt32(_IdContaPagarReceber), DataCredito, ValorRecebido, NumeroDocumento, Nome))
                    {
                        tran.Rollback();
                        return false;
                    }

                    if (!EfetuaRecebimento(ValorRecebido, ValorDesconto, ValorJuros, Convert.ToInt32(_IdContaPagarReceber), DataCredito))
                    {
                        tran.Rollback();
                        return false;
                    }

                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Inserts a credit movement for the title in the configured boleto account, linked to the
        /// payment just inserted. The title is read under the same transaction. When it is not
        /// found, nothing is inserted and the method still returns true, so BaixaTitulo goes on to
        /// the receipt.
        /// </summary>
        private static bool geraContaMovimentacao1para1(int IdContaPagarReceber, DateTime? DataLancamento, decimal Valor, string NumeroDoc, string Nome)
        {
            try
            {
                POJOS.ContaPagarReceber rmContaPagarReceber = new POJOS.ContaPagarReceber();

                // The lookup passes tran, so it runs on conn_TRAN inside the open transaction.
                rmContaPagarReceber = rmContaPagarReceberDAO.LocalizarRegistro(IdContaPagarReceber, tran);

                if (rmContaPagarReceber != null)
                {
                    rmContaMovimentacao = new POJOS.ContaMovimentacao();

                    rmContaMovimentacao.plano_conta_id = rmContaPagarReceber.plano_conta_id;
                    rmContaMovimentacao.conta_bancaria_id = POJOS.ConfiguracaoSistema.ContaBancariaIdBoleto;
                    rmContaMovimentacao.pagamento_id = rmPagamento.IdPagamento;
                    rmContaMovimentacao.centro_receita_id = rmContaPagarReceber.centro_receita_id;
                    rmContaMovimentacao.centro_custo_id = 0;
                    rmContaMovimentacao.data_lancamento = DataLancamento;
                    rmContaMovimentacao.valor_credito = Valor;
                    // A blank document number falls back to the title id: id 1234, blank number
                    // and name "X" give "Recto. Aut. Tit.: 1234 - X".
                    if (NumeroDoc.Trim() == "")
                    {
                        NumeroDoc = IdContaPagarReceber.ToString();
                    }
                    rmContaMovimentacao.observacao = "Recto. Aut. Tit.: " + NumeroDoc + " - " + Nome;
                    rmContaMovimentacao.historico_id = 2;
                    rmContaMovimentacao.usuario_cadastro_id = ConfigRetaguarda.IdUsuario;
                    rmContaMovimentacao.conta_pagar_receber_id = 0;
                    rmContaMovimentacao.nf_entrada_id = 0;
                    rmContaMovimentacao.nf_saida_id = 0;
                    rmContaMovimentacao.data_competencia = DataLancamento;
                    rmContaMovimentacao.conta_movimentacao_transferencia_id = 0; 
                    rmContaMovimentacao.empresa_id = UTEIS.UteisEmpresa.IdEmpresa;
                    // The movement inherits the title's plan, revenue centre and payment method,
                    // while the account comes from configuration.
                    rmContaMovimentacao.forma_pagamento_id = rmContaPagarReceber.forma_pagamento_id;

                    rmContaMovimentacaoDAO.InserirRegistro(rmContaMovimentacao, tran);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills and inserts the shared rmPagamento. The same object is reused for every title, so
        /// any field not set here keeps its value from the previous payment.
        /// </summary>
        private static bool geraPagamento(DateTime DataPagamento, decimal TotalPagamento, string Tipo)
        {
            try
            {
                rmPagamento.Tipo = Tipo;
                rmPagamento.DataPagamento = DataPagamento;
                rmPagamento.Valor = TotalPagamento;
                rmPagamento.IdEmpresa = UTEIS.UteisEmpresa.IdEmpresa;
                rmPagamento.Observacao = "Baixa Automatica - Arquivo de Retorno(COB)";

                rmPagamentoDAO.InserirRegistro(rmPagamento, tran);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a new record carrying only the receipt fields and passes it to
        /// efetuarRecebimento, then writes the audit entry. Both run under the current tran, so a
        /// rollback in BaixaTitulo undoes the audit row as well.
        /// </summary>
        private static bool EfetuaRecebimento(decimal ValorRecebido, decimal ValorDesconto, decimal ValorJuros, int _IdContaPagarReceber, DateTime DataCredito)
        {
            try
            {
                ContaPagarReceber rmContaPagarReceber = new ContaPagarReceber();

                rmContaPagarReceber.valor_desconto = ValorDesconto;
                rmContaPagarReceber.valor_juros = ValorJuros;
                rmContaPagarReceber.valor_pago = ValorRecebido;
                // The current value is set to the amount received, so the stored balance reflects
                // what the bank reported rather than the original face value.
                rmContaPagarReceber.valor_atual = ValorRecebido;
                rmContaPagarReceber.emitente_id = 0;
                rmContaPagarReceber.usuario_baixa_id = POJOS.ConfigRetaguarda.IdUsuario;
                rmContaPagarReceber.data_hora_baixa = UTEIS.UteisForms.DataServidor();
                rmContaPagarReceber.conta_bancaria_id = POJOS.ConfiguracaoSistema.ContaBancariaIdBoleto;
                rmContaPagarReceber.conta_pagar_receber_id = _IdContaPagarReceber;
                rmContaPagarReceber.data_pagamento = DataCredito;
                rmContaPagarReceber.forma_pagamento_id = 2;
                // Throws if the configured payment place is not numeric. The catch then shows the
                // error and BaixaTitulo rolls back.
                rmContaPagarReceber.local_pagamento_id = Convert.ToInt32(POJOS.ConfiguracaoSistema.LocalPagamentoIdBoleto);
                rmContaPagarReceber.pagamento_id = rmPagamento.IdPagamento;

                rmContaPagarReceberDAO.efetuarRecebimento(rmContaPagarReceber, tran);

                rmAuditoriaDAO.InsereRegistroTransacao(POJOS.ConfigRetaguarda.IdUsuario, UTEIS.UteisForms.DataServidor(),
                                                         "Baixa Contas Receber - Retorno Boleto",
                                                         "Efetuou o recebimento  nº: " + _IdContaPagarReceber.ToString() + " valor pago : " + ValorRecebido.ToString(),
                                                         "Boleto",
                                                         "4", UTEIS.UteisEmpresa.IdEmpresa, tran);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Polls for Retorno.ini in Caminho for up to three seconds of server time, without
        /// sleeping. "00:00:3" parses as three seconds.
        /// </summary>
        private static bool VerificaRetornoArquivo(string Caminho)
        {
            Caminho = Caminho + "\\Retorno.ini";

            TimeSpan HoraInicio = UTEIS.UteisForms.HoraServidor();
            TimeSpan DIFHora = UTEIS.UteisForms.HoraServidor() - HoraInicio;

            while (DIFHora < TimeSpan.Parse("00:00:3"))
            {
                if (System.IO.File.Exists(Caminho))
                    return true;

                DIFHora = UTEIS.UteisForms.HoraServidor() - HoraInicio;
            }

            return false;
        }

        /// <summary>
        /// Busy-waits about two seconds of server time without checking anything.
        /// </summary>
        private static void AguardarGravarArquivo()
        {
            TimeSpan HoraInicio = UTEIS.UteisForms.HoraServidor();
            TimeSpan DIFHora = UTEIS.UteisForms.HoraServidor() - HoraInicio;

            while (DIFHora < TimeSpan.Parse("00:00:2"))
            {
                DIFHora = UTEIS.UteisForms.HoraServidor() - HoraInicio;
            }
        }

        private static void Comandos(string Caminho, string Tipo, string ArquivoRemessa)
        {
            // Create a file to write to. 
            using (fs = System.IO.File.Create(ArquivoBoletoEnt))
            {

                string Valor = "";

                if (Tipo == "L")
                {
                    Valor = "BOLETO.LimparLista";
                }

                if (Tipo == "D")
                {
                    Valor = "BOLETO.ConfigurarDados(" + Caminho + ")";
                }

                if (Tipo == "T")
                {
                    Valor = "BOLETO.IncluirTitulos(" + Caminho + ")";
                }

                if (Tipo == "I")
                {
                    Valor = "BOLETO.Imprimir";
                }

                if (Tipo == "R")
                {
                    string nome_arquivo_remessa = "";

                    if (_codigoBanco == 237)
                    {
                        nome_arquivo_remessa = "CB" + _numero_remessa.ToString().PadLeft(6, '0') + ".rem";
                    }
                    else
                    {
                        nome_arquivo_remessa = _numero_remessa.ToString().PadLeft(8, '0') + ".rem";
                    }

                    Valor = "BOLETO.GerarRemessa(" + ArquivoRemessa + ", " + _numero_remessa.ToString() + ", " + nome_arquivo_remessa + ")";
                }
                if (Tipo == "LR")
                {
                    Valor = "BOLETO.LerRetorno(" + Caminho + "," + ArquivoRemessa + ")";
                }

                writer = new System.IO.StreamWriter(fs);
                writer.WriteLine(Valor);
                writer.Close();
                writer.Dispose();
            }
        }

        /// <summary>
        /// Loads the account on its own connection into the static rmContaBancaria. Callers read
        /// that field and ignore the returned value. Query errors are rethrown to the caller.
        /// </summary>
        private static ContaBancaria DadosContaBancaria(int IdContaBancaria)
        {

            ContaBancaria Objeto = null;
            try
            {
                ConexaoSql conexaoSQL = new ConexaoSql();

                using (SqlConnection conn = conexaoSQL.Open())
                {

                    ContaBancariaDAO rmContaBancariaDAO = new ContaBancariaDAO(conn);

                    rmContaBancaria = rmContaBancariaDAO.DadosContaBancaria(IdContaBancaria);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Objeto;
        }

        /// <summary>
        /// Loads the title's data into the static rmDadosTitulo when IdContaReceber is an integer.
        /// For any other text it returns without querying. Callers read the field, not the return
        /// value.
        /// </summary>
        private static POJOS.ContaPagarReceber DadosTitulo(string IdContaReceber)
        {
            POJOS.ContaPagarReceber Objeto = null;
            try
            {
                if (!UTEIS.UteisForms.IsInteiro(IdContaReceber))
                {
                    return null;
                }

                ConexaoSql conexaoSQL = new ConexaoSql();

                using (SqlConnection conn = conexaoSQL.Open())
                {
                    ContaPagarReceberDAO rmContaPagarReceberDAO = new ContaPagarReceberDAO(conn);

                    rmDadosTitulo = rmContaPagarReceberDAO.DadosTitulo(Convert.ToInt32(IdContaReceber));

                    conexaoSQL.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return Objeto;
        }

        /// <summary>
        /// Deletes the response, cedente and title files. A deletion error is only shown, so the
        /// caller keeps going; a titulos.ini that could not be deleted would then receive new
        /// sections appended after the old ones.
        /// </summary>
        private static void ApagaArquivos()
        {
            try
            {

                if (System.IO.File.Exists(ArquivoBoletoSai))
                {
                    System.IO.File.Delete(ArquivoBoletoSai);
                }

                if (System.IO.File.Exists(ArquivoCedente))
                {
                    System.IO.File.Delete(ArquivoCedente);
                }

                if (System.IO.File.Exists(ArquivoTitulo))
                {
                    System.IO.File.Delete(ArquivoTitulo);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes only the response file, leaving cedente.ini and titulos.ini in place.
        /// </summary>
        private static void ApagaArquivoSaida()
        {
            try
            {
                if (System.IO.File.Exists(ArquivoBoletoSai))
                {
                    System.IO.File.Delete(ArquivoBoletoSai);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the given file if it exists; errors are shown and not rethrown.
        /// </summary>
        private static void ApagaArquivoRetorno(string arquivo)
        {
            try
            {
                if (System.IO.File.Exists(arquivo))
                {
                    System.IO.File.Delete(arquivo);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the id list for an invoice's unprinted boleto titles in the form GeraBoleto and
        /// ImprimeBoleto take. A separator is added after each id while the running count is below
        /// TotalTitulos. Example: a count of 3 and three rows 10, 11 and 12 give "10 , 11 , 12".
        /// </summary>
        public static string RetornaCondicaoInBoletos(int IdNfSaida)
        {
            string CondicaoInTitulos = "";

            // IdNfSaida is an int, so the concatenated filter can only contain digits there.
            string varSql = " WHERE nf_saida_id = " + IdNfSaida.ToString() + " AND tipo_documento_id = 1 AND boleto_impresso = 'N' ";

            int Cont = 1;

            // Counts all tipo_documento_id 1 titles of the invoice, printed or not, while the
            // query below returns only unprinted ones.
            int totitulos = TotalTitulos(IdNfSaida);

            using (SqlConnection conn = new ConexaoSql().Open())
            {
                foreach (ContaPagarReceber reg in new ContaPagarReceberDAO(conn).TodosRegistros(varSql, null))
                {
                    if (Cont < totitulos)
                    {
                        CondicaoInTitulos += reg.conta_pagar_receber_id.ToString() + " , ";
                    }
                    else
                    {
                        CondicaoInTitulos += reg.conta_pagar_receber_id.ToString();
                    }
                    Cont++;
                }
            }

            return CondicaoInTitulos;
        }

        /// <summary>
        /// Returns the number of tipo_documento_id 1 titles for the invoice, using a parameterized
        /// query. With no rows or a NULL count it returns 0.
        /// </summary>
        private static int TotalTitulos(int IdNfSaida)
        {
            string varSql = "SELECT COUNT(*) AS qtde FROM conta_pagar_receber (NOLOCK) WHERE nf_saida_id = @nf_saida_id AND tipo_documento_id = 1 ";
            int qtde = 0;
            try
            {
                using (SqlConnection conexao = new ConexaoSql().Open())
                {
                    ContaPagarReceberDAO contaPagarReceberDAO = new ContaPagarReceberDAO(conexao);
                    using (SqlCommand comandoSelect = conexao.CreateCommand())
                    {
                        comandoSelect.CommandType = System.Data.CommandType.Text;
                        comandoSelect.CommandText = varSql;
                        comandoSelect.Parameters.Add("@nf_saida_id", System.Data.SqlDbType.Int).Value = IdNfSaida;
                        using (SqlDataReader dataReader = comandoSelect.ExecuteReader())
                        {
                            if (dataReader.HasRows)
                            {
                                dataReader.Read();

                                // COUNT(*) comes back as an int, so GetInt32 reads it directly.
                                qtde = (!dataReader.IsDBNull(0)) ? dataReader.GetInt32(0) : 0;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return qtde;
        }
        private void LoadConfig()
        {
        }

    }
}
