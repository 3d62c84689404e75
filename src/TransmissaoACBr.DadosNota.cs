/*
 * Loads invoice, recipient, referenced-document, card and product data for NF-e transmission,
 * writes recipient and authorized-XML entries into the _vendaIni section dictionaries, and stores
 * transmission results back through NfSaidaDAO. Each database helper opens its own SqlConnection
 * through ConexaoSql, and only AtualizarNfeErro2 works inside a transaction the caller supplies.
 * The loaders hand data on through shared static fields, so DadosNotaFiscal and DadosDestinatario
 * have to run before DadosDoDestinatario, which reads rmNotaFiscal and rmDestinatario directly.
 * Errors are written to ArquivoMensagem; the write helpers mostly rethrow, while the lookups and
 * loaders log and fall back to a default or null. A table also turns SAT return codes into
 * readable messages.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DB;
using DAO;
using POJOS;
using UTEIS;
using ACBrLib.Core;


namespace ACBrConfig
{
    public partial class TransmissaoACBr {
        
        #region TRANSMITIR_NFE

	        /// <summary>
	        /// Compresses the XML that is being sent and stores it against the invoice, so the
	        /// database holds what ComprimirXML returned rather than the raw text. The DAO call
	        /// passes a null transaction, so the update commits on its own connection, apart from
	        /// any other update in this group.
	        /// </summary>
	        static void atualizaXMLEnvio(Int32 IdNotaFiscal, string XML)
	        {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    NfSaidaDAO rmNotaFiscalDAO = new NfSaidaDAO(cn);
	                    string RetornoCompressao = UteisForms.ComprimirXML(XML);
	                    rmNotaFiscalDAO.AtualizarXMLEnvio(IdNotaFiscal, RetornoCompressao, null);                           
	                }
	            }
	            catch (Exception ex)
	            {
	                // The error is logged first and then rethrown, so the caller still learns of
	                // the failure and can stop the transmission.
	                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBRr : atualizaXMLEnvio   " + ex.Message);
	                throw ex;
	            }
	        }
			 
			 
			 
						
			/// <summary>
			/// Loads the recipient into the shared rmDestinatario field. Failures are only logged
			/// and leave rmDestinatario null, so a recipient from another invoice is never used.
			/// </summary>
			static void DadosDestinatario(Int32 CodPessoa)
	      {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    // If LocalizarRegistro returns null because the person is not found,
	                    // rmDestinatario becomes null with no log entry. Only an exception
	                    // produces a log line.
	                    rmDestinatario = new PessoaDAO(cn).LocalizarRegistro(CodPessoa);
	                }
	            }
	            catch (Exception ex)
	            {
	                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBRr / DadosDestinatario : " + ex.Message);
	                rmDestinatario = null;
	            }
			}

		
			/// <summary>
			/// Loads the referenced documents for the invoice into rmDocumentoRererenciado. A
			/// failure is only logged and is not rethrown.
			/// </summary>
			static void caregaDocumentosReferenciados(Int32 IdNotaFiscal)
	        {
	            try
	            {
	                ConexaoSql rmConexao = new ConexaoSql();

	                using (SqlConnection cn = rmConexao.Open())
	                {
	                    NfSaidaDocumentosReferenciadosDAO rmNfSaidaDocumentosReferenciadosDAO = new NfSaidaDocumentosReferenciadosDAO(cn);
	                    // The lookup key is the invoice id, so every referenced document read here
	                    // belongs to that invoice.
	                    rmDocumentoRererenciado = rmNfSaidaDocumentosReferenciadosDAO.LocalizarRegistro(IdNotaFiscal);
	                }
	                rmConexao.Close();
	            }
	            catch (Exception ex)
	            {
	                UteisForms.ArquivoLog(ArquivoMensagem, "caregaDocumentosReferenciados : " + ex.Message);
	            }
	        }
						
		/// <summary>
		/// Copies rmDestinatario into the "Destinatario" section of _vendaIni. It dereferences
		/// rmDestinatario, its DocumentoPessoa, EnderecoPessoa and ContatoPessoa, and rmNotaFiscal
		/// without any checks, so a loader that left one of them null makes this throw. The cast
		/// also needs _vendaIni["Destinatario"] to be a Dictionary&lt;string, string&gt;.
		/// </summary>
		private void DadosDoDestinatario()
	      {
	            String InscricaoEmpresa = "";
	            String RGCPF = "";
	            String Xnome = "";
	            String iNDiEDest = "";
	            // A document made only of zeros is cleared here, so CNPJCPF is written as empty
	            // for it.
	            RGCPF = rmDestinatario.DocumentoPessoa.cpfCnpj;
	            if (RGCPF == "00000000000")
	            {
	                RGCPF = "";
	            }
	            // The literal "ISENTO" is never copied into IE. InscricaoEmpresa keeps any other
	            // value, including an empty one.
	            if (rmDestinatario.DocumentoPessoa.ie != "ISENTO")
	            {
	                InscricaoEmpresa = rmDestinatario.DocumentoPessoa.ie;
	            }
	            if (rmDestinatario.DocumentoPessoa.cpfCnpj.Length >= 14)
	            {
	                //CNPJ
	                iNDiEDest = "1";
	            }
	            // The indicator that remains comes from ie alone: an empty ie gives "9" here,
	            // "ISENTO" gives "9" further down, and any other value gives "1". For example, ie
	            // "123456" with a 14-digit document ends as "1".
	            if (rmDestinatario.DocumentoPessoa.ie == "")
	            {
	                iNDiEDest = "9";
	            }
	            else
	            {
	                iNDiEDest = "1";
	            }

	           // *** Estrangeiro *** 
	            String idEstrangeiro = "";

	            // The foreign-id branch is chosen from the invoice's own state, not from the
	            // recipient's address.
	            if (rmNotaFiscal.Estado == "EX")
	            {
	                idEstrangeiro = "00001-001";
	            }

	            if (rmDestinatario.DocumentoPessoa.ie == "ISENTO")
	            {
	                iNDiEDest = "9";
	            }
	            
	            // Only NFEAMBIENTE "1" sends the real company name, after stripping special
	            // characters. Any other value replaces the name with the fixed homologation text.
	            if (UteisEmpresa.NFEAMBIENTE == "1")
	            {
	                Xnome = UteisForms.removeCaracteresEspeciais(rmDestinatario.razao_social);
	            }
	            else
	            {
	                Xnome = "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
	            }
			
			
			  // With a foreign id, CNPJCPF is not written. Without one, idEstrangeiro is written
			  // as an empty string and CNPJCPF gets the document.
			  if (idEstrangeiro != "")
	            {
					((Dictionary<string, string>)_vendaIni["Destinatario"])["idEstrangeiro"] = idEstrangeiro;
	                
	            }
	            else
	            {
					((Dictionary<string, string>)_vendaIni["Destinatario"])["idEstrangeiro"] = idEstrangeiro;
			        ((Dictionary<string, string>)_vendaIni["Destinatario"])["CNPJCPF"] = RGCPF;
	            }
				 ((Dictionary<string, string>)_vendaIni["Destinatario"])["indIEDest"] =  iNDiEDest;
	            ((Dictionary<string, string>)_vendaIni["Destinatario"])["xNome"] =  Xnome;
	            // IE is written only when the indicator is "1". For recipients with "9", the IE
	            // key is left out.
	            if (iNDiEDest == "1")
	            {
	               ((Dictionary<string, string>)_vendaIni["Destinatario"])["IE"] =  InscricaoEmpresa;
	            }
	         
			   ((Dictionary<string, string>)_vendaIni["Destinatario"])["ISUF"] =  "";
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["Email"] =  "";
			   ((Dictionary<string, string>)_vendaIni["Destinatario"])["xLgr"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.logradouro);
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["nro"] =  rmDestinatario.EnderecoPessoa.numero;
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["xCpl"] =  UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.complemento);
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["xBairro"] =  UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.bairro);
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["cMun"] =  rmDestinatario.EnderecoPessoa.codibge;
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["xMun"] =  UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.Cidade);
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["UF"] =  rmDestinatario.EnderecoPessoa.Estado;
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["CEP"] =  rmDestinatario.EnderecoPessoa.cep;
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["cPais"] =  rmDestinatario.EnderecoPessoa.codigo_pais.ToString();
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["xPais"] =  rmDestinatario.EnderecoPessoa.nome_pais.ToString();
	           ((Dictionary<string, string>)_vendaIni["Destinatario"])["Fone"] =  UteisForms.removeCaracteresEspeciais(rmDestinatario.ContatoPessoa.telefone_celular);
			}
		 
		/// <summary>
		/// Fills the CNPJ of the authorized-XML sections autXML001 to autXML004. The first comes
		/// from the accounting firm or a fixed fallback, and the other three come from the company
		/// record. An exception from LocalizarEmpresaContabilidade or CarregaDadosEmpresa passes
		/// out of this method.
		/// </summary>
		private void AutXml()
	        {
	            String RT_CNPJCONTABILIDADE = LocalizarEmpresaContabilidade();

	            // An empty result or "0" both count as having no accounting firm, and in that case
	            // the fixed CNPJ literal is written instead.
	            if (RT_CNPJCONTABILIDADE == "" || RT_CNPJCONTABILIDADE == "0")
	            {
					((Dictionary<string, string>)_vendaIni["autXML001"])["CNPJ"] =  "11222333000181";
	            }
	            else
	            {
	               ((Dictionary<string, string>)_vendaIni["autXML001"])["CNPJ"] =  RT_CNPJCONTABILIDADE;
	            }
	          
	            // The company is looked up by the current UteisEmpresa.IdEmpresa, turned into a
	            // string.
	            Empresa EmpresaControle = CarregaDadosEmpresa(UteisEmpresa.IdEmpresa.ToString());

	            // Each authorized CNPJ is copied only when it is not empty, so an empty slot
	            // leaves that autXML section as it already was.
	            if (EmpresaControle.cnpj_autorizado1 != "")
	            {
					((Dictionary<string, string>)_vendaIni["autXML002"])["CNPJ"] =  EmpresaControle.cnpj_autorizado1;
	            }
	         
	            if (EmpresaControle.cnpj_autorizado2 != "")
	            {
					((Dictionary<string, string>)_vendaIni["autXML003"])["CNPJ"] =  EmpresaControle.cnpj_autorizado2;
	            }
	          
	            if (EmpresaControle.cnpj_autorizado3 != "")
	            {
					((Dictionary<string, string>)_vendaIni["autXML004"])["CNPJ"] =  EmpresaControle.cnpj_autorizado3;
	            }
	        }

	        /// <summary>
	        /// Stores the NF-e access key for the invoice on its own connection with no
	        /// transaction. Errors are logged with the invoice id and rethrown.
	        /// </summary>
	        static void atualizaChaveNfe(Int32 IdNotaFiscal, string ChaveNfe)
	        {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    NfSaidaDAO rmNfSaidaDAO = new NfSaidaDAO(cn);
	                    rmNfSaidaDAO.AtualizarChaveNfe(IdNotaFiscal, ChaveNfe, null);
	                   
	                }
	            }
	            catch (Exception ex)
	            {
	                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - atualizaChaveNfe - IdNotaFiscal : " + IdNotaFiscal.ToString() + " Erro: "  + ex.Message);
	                throw ex;
	            }
	        }
	       
	        /// <summary>
	        /// Updates the send-XML status together with the access key. A success line with the
	        /// invoice id and status goes to the log only after the DAO call returns without error.
	        /// </summary>
	        static void atualizaStatusXMLEnvio(Int32 IdNotaFiscal, string chaveNFe, string Status)
	        {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    NfSaidaDAO rmNotaFiscalDAO = new NfSaidaDAO(cn);
	                    rmNotaFiscalDAO.AtualizarStatusXMLEnvio(IdNotaFiscal, chaveNFe, Status, null);
	                    UteisForms.ArquivoLog(ArquivoMensagem, string.Format("[TransmissaoACBr] - atualizaStatusXMLEnvio <IdNotaFiscal> {0} <status> {1}", IdNotaFiscal,Status));
	                }
	            }
	            catch (Exception ex)
	            {
	               	// The failure log leaves out the invoice id, unlike the success line above.
	               	UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - atualizaStatusXMLEnvio <CATCH> - Erro: "  + ex.Message);
	                throw ex;
	            }
	        }
	     
	        /// <summary>
	        /// Stores the entry access key. This helper logs its errors without rethrowing, so the
	        /// caller carries on even if the key was not saved.
	        /// </summary>
	        static void AtualizarChaveNfeEntrada(Int32 IdNotaFiscal, string ChaveNfe)
	        {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    NfSaidaDAO rmNfSaidaDAO = new NfSaidaDAO(cn);
	                    rmNfSaidaDAO.AtualizarChaveNfeEntrada(IdNotaFiscal, ChaveNfe, null);
	                }
	            }
	            catch (Exception ex)
	            {
	                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - AtualizarChaveNfeEntrada (x) - Erro : " + ex.Message);
	            }
	        }
	       
	        /// <summary>
	        /// Runs the DAO's LimpaObservacaoModelo65 for the invoice in its own connection and
	        /// rethrows any error after logging it.
	        /// </summary>
	        static void LimpaObservacaoModelo65(Int32 IdNotaFiscal)
	        {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    NfSaidaDAO rmNfSaidaDAO = new NfSaidaDAO(cn);
	                    rmNfSaidaDAO.LimpaObservacaoModelo65(IdNotaFiscal, null);
	                  
	                }
	            }
	            catch (Exception ex)
	            {
	               	UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - LimpaObservacaoModelo65 " + ex.Message);
	                throw ex;
	            }
	        }
	        
	        /// <summary>
	        /// Compresses the XML with ComprimirXML and stores it through AtualizarXml. It differs
	        /// from atualizaXMLEnvio only in which DAO method receives the compressed text.
	        /// </summary>
	        static void atualizaXml(Int32 IdNotaFiscal, string Xml)
	        {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    NfSaidaDAO rmNotaFiscalDAO = new NfSaidaDAO(cn);
	                    string RetornoCompressao = UteisForms.ComprimirXML(Xml);
	                    rmNotaFiscalDAO.AtualizarXml(IdNotaFiscal, RetornoCompressao, null);
	                }
	            }
	            catch (Exception ex)
	            {              
	                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - atualizaXml - Erro : " + ex.Message);
	                throw ex;
	            }
	        }
	    
	        /// <summary>
	        /// Writes the fixed flag "F" together with the SEFAZ status code through
	        /// AtualizaStatusNf. Errors are logged and rethrown.
	        /// </summary>
	        static void AtualizaStatusNf(Int32 IdNotaFiscal, Int32 StatusSefaz)
	        {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    NfSaidaDAO rmNotaFiscalDAO = new NfSaidaDAO(cn);
	                    rmNotaFiscalDAO.AtualizaStatusNf(IdNotaFiscal, "F", StatusSefaz, null);
	                }
	            }
	            catch (Exception ex)
	            { 
	                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - AtualizaStatusNf - Erro : " + ex.Message);
	                throw ex;
	            }
	        }
	     
	        /// <summary>
	        /// Stores the receipt, protocol and SEFAZ status through AtualizarNfeAutorizada in one
	        /// DAO call on its own connection.
	        /// </summary>
	        static void gravaReciboProtocolo(Int32 IdNotaFiscal, string Recibo, string Protocolo, Int32 StatusSefaz)
	        {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    NfSaidaDAO rmNotaFiscalDAO = new NfSaidaDAO(cn);
	                    rmNotaFiscalDAO.AtualizarNfeAutorizada(IdNotaFiscal, Recibo, Protocolo, StatusSefaz, null);
	                }
	            }
	            catch (Exception ex)
	            {
	               	UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - gravaReciboProtocolo : gravaReciboProtocolo " + ex.Message);
	                throw ex;
	            }
	        }
	        	    
	        /// <summary>
	        /// Unlike the other writers, this one uses the DAO and SqlTransaction the caller passes
	        /// in. The error update therefore commits or rolls back with the caller's transaction,
	        /// and the caller owns the connection. The XML argument is not passed to the DAO.
	        /// </summary>
	        static void AtualizarNfeErro2(Int32 IdNotaFiscal, Int32 StatusSefaz, String observacao, string XML, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
	        {
	            try
	            {
	                rmNfSaidaDAO.AtualizarNfeErro(IdNotaFiscal, StatusSefaz, observacao, Tran);
	            }
	            catch (Exception ex)
	            {
	                // The invoice id is included in the log so a failed error update can be traced
	                // before the exception is rethrown.
	                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - AtualizarNfeErro2: "  + IdNotaFiscal.ToString() + " ERRO: Exception : " + ex.Message);
	                throw ex;
	            }
	        }
	        
	        /// <summary>
	        /// Loads the invoice into the shared rmNotaFiscal field. A missing invoice leaves it
	        /// null and is only logged. An exception is also only logged and leaves it null, so
	        /// callers must check rmNotaFiscal themselves.
	        /// </summary>
	        static void DadosNotaFiscal(Int32 IdNotaFiscal)
	        {
	            try
	            {
	               
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    // The DAO result is assigned straight to the shared field, so the invoice
	                    // from any earlier call is replaced even when this lookup finds nothing.
	                    rmNotaFiscal = new NfSaidaDAO(cn).LocalizarRegistro(IdNotaFiscal);
	                    if (rmNotaFiscal == null)
	                    {
	                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - DadosNotaFiscal - IdNotaFiscal : " + IdNotaFiscal.ToString() + " NOTA NAO LOCALIZADA  ");
	                    }
	                }
	            }         
	            catch (Exception ex)
	            {
	                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - DadosNotaFiscal - IdNotaFiscal : " + IdNotaFiscal.ToString() + " Erro: " + ex.Message);
	                rmNotaFiscal = null;
	            }
	        }
	    

	        /// <summary>
	        /// Returns the product's codigo_anp, looking it up by produto_id within the current
	        /// company. A missing product or any exception gives an empty string, so callers cannot
	        /// tell a failure from a product that simply has no code.
	        /// </summary>
	        static string GetCodAnp(Int32 IdProduto)
	        {
	            string CodAnp = "";
	            try
	            {

	                ConexaoSql rmConexao = new ConexaoSql();

	                using (SqlConnection cn = rmConexao.Open())
	                {
	                    Produto p = new Produto();
	                    // The first Produto instance is replaced at once by the DAO result, so
	                    // only the null check below decides which branch runs.
	                    p = new ProdutoDAO(cn).LocalizarRegistro(IdProduto.ToString(), "produto_id", null, UteisEmpresa.IdEmpresa, false);
	                    if (p != null)
	                    {
	                        CodAnp = p.codigo_anp;
	                    }
	                    else
	                    {
	                        CodAnp = "";
	                    }
	                }
	                rmConexao.Close();
	            }
	            catch (Exception ex)
	            {
	               	UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - GetCodAnp : IdProduto :" + IdProduto.ToString() + " Erro:" + ex.Message);
	            }
	            return CodAnp;
	        }
	     
	        /// <summary>
	        /// Returns the product weight, or 1 when the product is missing, the lookup throws, or
	        /// the stored weight is zero. For example, peso 0 gives 1 and peso 2.5 gives 2.5. A
	        /// negative weight is returned unchanged.
	        /// </summary>
	        static decimal GetPesoValue(Int32 IdProduto)
	        {
	            decimal TotalPeso = 1;
	            try
	            {

	                ConexaoSql rmConexao = new ConexaoSql();

	                using (SqlConnection cn = rmConexao.Open())
	                {
	                    Produto p = new Produto();
	                    p = new ProdutoDAO(cn).LocalizarRegistro(IdProduto.ToString(), "produto_id", null, UteisEmpresa.IdEmpresa, false);
	                    if (p != null)
	                    {
	                        TotalPeso = p.peso;
	                        // Zero is replaced by 1 so that a product with no weight never yields
	                        // a zero weight.
	                        if (TotalPeso == 0)
	                            TotalPeso = 1;
	                    }
	                }
	                rmConexao.Close();
	            }
	            catch (Exception ex)
	            {
	                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - GetPesoValue - IdProduto = " + IdProduto.ToString() + " Erro: " + ex.Message);
	            }
	            return TotalPeso;
	        }
	        
	        /// <summary>
	        /// Stores the card data for this invoice and payment method in rmDadosCartao. Errors
	        /// are only logged and leave it null.
	        /// </summary>
	        void buscaDadosCartao(Int32 IdNfSaida, Int32 IdFormaPagamento)
	        {
	            try
	            {

	                ConexaoSql rmConexao = new ConexaoSql();
	                using (SqlConnection cn = rmConexao.Open())
	                {
	                    // DadosCartao is keyed by both the invoice and the payment method, so a
	                    // call for one method replaces any card data held from a call for another.
	                    rmDadosCartao = new VendaCartaoDAO(cn).DadosCartao(IdNfSaida, IdFormaPagamento);
	                }
	                rmConexao.Close();
	            }
	            catch (Exception ex)
	            {
	             	UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - buscaDadosCartao : " + ex.Message);
	             	rmDadosCartao = null;
	            }
	        }
	     
	        /// <summary>
	        /// Returns the ANP description for a code, or an empty string if the DAO call throws.
	        /// The code is passed through as given, including an empty one.
	        /// </summary>
	        static string GetDescricaoAnp(string CodAnp)
	        {
	            string DescAnp = "";
	            try
	            {

	                ConexaoSql rmConexao = new ConexaoSql();

	                using (SqlConnection cn = rmConexao.Open())
	                {
	                    DescAnp = new ProdutoDAO(cn).DescricaoAnp(CodAnp);
	                }
	                rmConexao.Close();
	            }
	            catch(Exception ex)
	            {
	                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - GetDescricaoAnp - CodAnp : " + CodAnp + " Erro: " + ex.Message);
	            }
	            return DescAnp;
	        }
	      
	        /// <summary>
	        /// Saves the emission date held in the given NfSaida. Errors are only logged, so a
	        /// failed date update does not stop the caller.
	        /// </summary>
	        static void AtualizaDataEmissaoNF(NfSaida rm)
	        {
	            try
	            {
	                using (SqlConnection cn = new ConexaoSql().Open())
	                {
	                    NfSaidaDAO rmNotaFiscalDAO = new NfSaidaDAO(cn);
	                    rmNotaFiscalDAO.AtualizaDataEmissao(rm, null);
	                }
	            }
	            catch (Exception ex)
	            {
	               	UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - AtualizaDataEmissaoNF : AtualizaDataEmissao " + ex.Message);
	            }
	        }
	     
			/// <summary>
			/// Returns the accounting firm's CNPJ, or an empty string when UteisForms finds no
			/// firm. Exceptions are rethrown unchanged, so AutXml fails along with it.
			/// </summary>
			string LocalizarEmpresaContabilidade()
	        {
	            string CnpjContabilidade = "";
	            try
	            {
	                EmpresaContabilidade rmEmpresaContabilidade = UteisForms.LocalizarEmpresaContabilidade();
	                if (rmEmpresaContabilidade != null)
	                {
	                    CnpjContabilidade = rmEmpresaContabilidade.cnpj_empresa_contabilidade;
	                }
	               
	            }
	            catch (Exception ex)
	            {
	                throw ex;
	            }
	            return CnpjContabilidade;
	        }
	      
	        /// <summary>
	        /// Maps a SAT return code to a description. Codes come in blocks of a thousand, one
	        /// block per operation as the trailing comments label them. Within each block, ending
	        /// 000 is the success case, 098 means still processing and 099 means unknown error. For
	        /// example, 6005 gives the size-limit message, while a code with no case, such as 6011,
	        /// gives an empty string.
	        /// </summary>
	        string RetornaMensagemSATPorCodigo(int pCodigo)
	        {
	            string sDescricao = "";
	            switch (pCodigo)
	            {
	                    // Block 4xxx covers activation. The trailing comment repeats the same
	                    // label on every case in the block.
	                    case 4000: sDescricao = "Ativado corretamente SAT Ativado com Sucesso."; break; //Ativação de SAT OK
	                    case 4001: sDescricao = "Erro na criação do certificado processo de ativação foi interrompido."; break; //Ativação de SAT OK
	                    case 4002: sDescricao = "SEFAZ não reconhece este SAT (CNPJ inválido) Verificar junto a SEFAZ o CNPJ cadastrado."; break; //Ativação de SAT OK
	                    case 4003: sDescricao = "SAT já ativado SAT disponível para uso."; break; //Ativação de SAT OK
	                    case 4004: sDescricao = "SAT com uso cessado SAT bloqueado por cessação de uso."; break; //Ativação de SAT OK
	                    case 4005: sDescricao = "Erro de comunicação com a SEFAZ Tentar novamente."; break; //Ativação de SAT OK
	                    case 4006: sDescricao = "CSR ICP-BRASIL criado com sucesso Processo de criação do CSR para certificação ICP-BRASIL com sucesso"; break; //Ativação de SAT OK
	                    case 4007: sDescricao = "Erro na criação do CSR ICP-BRASIL Processo de criação do CSR para certificação ICP-BRASIL com erro"; break; //Ativação de SAT OK
	                    case 4098: sDescricao = "SAT em processamento. Tente novamente."; break; //Ativação de SAT OK
	                    case 4099: sDescricao = "Erro desconhecido na ativação Informar ao administrador."; break; //Ativação de SAT OK

	                    // Block 5xxx covers sending the ICP-Brasil certificate. Codes 5004 to 5097
	                    // have no case and give an empty string.
	                    case 5000: sDescricao = "Certificado transmitido com Sucesso "; break; //Transmitir Certificado ICP-Brasil ok
	                    case 5001: sDescricao = "Código de ativação inválido."; break; //Transmitir Certificado ICP-Brasil ok
	                    case 5002: sDescricao = "Erro de comunicação com a SEFAZ. Tentar novamente."; break; //Transmitir Certificado ICP-Brasil ok
	                    case 5003: sDescricao = "Certificado Inválido "; break; //Transmitir Certificado ICP-Brasil ok
	                    case 5098: sDescricao = "SAT em processamento."; break; //Transmitir Certificado ICP-Brasil ok
	                    case 5099: sDescricao = "Erro desconhecido Informar o administrador."; break; //Transmitir Certificado ICP-Brasil ok

	                    // Block 6xxx covers issuing a CF-e and has the most cases, 6000 to 6010
	                    // plus 6098 and 6099.
	                    case 6000: sDescricao = "Emitido com sucesso + conteúdo notas. Retorno CF-e-SAT ao AC para contingência."; break; //Emitir CF-e
	                    case 6001: sDescricao = "Código de ativação inválido."; break; //Emitir CF-e
	                    case 6002: sDescricao = "SAT ainda não ativado. Efetuar ativação."; break; //Emitir CF-e
	                    case 6003: sDescricao = "SAT não vinculado ao AC Efetuar vinculação"; break; //Emitir CF-e
	                    case 6004: sDescricao = "Vinculação do AC não confere Efetuar vinculação"; break; //Emitir CF-e
	                    case 6005: sDescricao = "Tamanho do CF-e-SAT superior a 1.500KB"; break; //Emitir CF-e
	                    case 6006: sDescricao = "SAT bloqueado pelo contribuinte"; break; //Emitir CF-e
	                    case 6007: sDescricao = "SAT bloqueado pela SEFAZ"; break; //Emitir CF-e
	                    case 6008: sDescricao = "SAT bloqueado por falta de comunicação"; break; //Emitir CF-e
	                    case 6009: sDescricao = "SAT bloqueado, código de ativação incorreto"; break; //Emitir CF-e
	                    case 6010: sDescricao = "Erro de validação do conteúdo."; break; //Emitir CF-e
	                    case 6098: sDescricao = "SAT em processamento."; break; //Emitir CF-e
	                    case 6099: sDescricao = "Erro desconhecido na emissão. Informar o administrador."; break; //Emitir CF-e

	                    // Block 7xxx covers cancelling a sale, with 7001 to 7007 for the failure
	                    // reasons.
	                    case 7000: sDescricao = "Cupom cancelado com sucesso + conteúdo CF-eSAT cancelado."; break; //Cancelar Venda
	                    case 7001: sDescricao = "Código ativação inválido Verificar o código e tentar mais uma vez."; break; //Cancelar Venda
	                    case 7002: sDescricao = "Cupom inválido Informar o administrador."; break; //Cancelar Venda
	                    case 7003: sDescricao = "SAT bloqueado pelo contribuinte"; break; //Cancelar Venda
	                    case 7004: sDescricao = "SAT bloqueado pela SEFAZ"; break; //Cancelar Venda
	                    case 7005: sDescricao = "SAT bloqueado por falta de comunicação"; break; //Cancelar Venda
	                    case 7006: sDescricao = "SAT bloqueado, código de ativação incorreto"; break; //Cancelar Venda
	                    case 7007: sDescricao = "Erro de validação do conteúdo"; break; //Cancelar Venda
	                    case 7098: sDescricao = "SAT em processamento."; break; //Cancelar Venda
	                    case 7099: sDescricao = "Erro desconhecido no cancelamento."; break; //Cancelar Venda

	                    // Block 8xxx covers operational status and has only success, processing
	                    // and unknown error.
	                    case 8000: sDescricao = "SAT em operação. Verifica se o SAT está ativo."; break; //Status Operacional SAT OK
	                    case 8098: sDescricao = "SAT em processamento."; break; //Status Operacional SAT OK
	                    case 8099: sDescricao = "Erro desconhecido. Informar o administrador."; break; //Status Operacional SAT OK

	                    // Block 9xxx covers sending a test coupon.
	                    case 9000: sDescricao = "Emitido com sucesso Gera e envia um cupom de teste para SEFAZ, para verificar a comunicação."; break; //Enviar Cupom de Teste SAT  OK
	                    case 9001: sDescricao = "código ativação inválido Verificar o código e tentar mais uma vez."; break; //Enviar Cupom de Teste SAT  OK
	                    case 9002: sDescricao = "SAT ainda não ativado. Efetuar ativação "; break; //Enviar Cupom de Teste SAT  OK
	                    case 9098: sDescricao = "SAT em processamento."; break; //Enviar Cupom de Teste SAT  OK
	                    case 9099: sDescricao = "Erro desconhecido Informar o "; break; //Enviar Cupom de Teste SAT  OK

	                    // Block 10xxx covers status queries and has one failure code, an invalid
	                    // activation code.
	                    case 10000: sDescricao = "Resposta com Sucesso. Informações de status do SAT."; break; //Consultar Status SAT OK
	                    case 10001: sDescricao = "Código de ativação inválido"; break; //Consultar Status SAT OK
	                    case 10098: sDescricao = "SAT em processamento."; break; //Consultar Status SAT OK
	                    case 10099: sDescricao = "Erro desconhecido Informar o administrador."; break; //Consultar Status SAT OK

	                    // Block 11xxx covers session queries. Code 11003 means the session does
	                    // not exist.
	                    case 11000: sDescricao = "Emitido com sucesso Retorna o conteúdo do CF-ao AC."; break; //Consultar Sessão SAT OK
	                    case 11001: sDescricao = "código ativação inválido Verificar o código e tentar mais uma vez."; break; //Consultar Sessão SAT OK
	                    case 11002: sDescricao = "SAT ainda não ativado. Efetuar ativação."; break; //Consultar Sessão SAT OK
	                    case 11003: sDescricao = "Sessão não existe. AC deve executar a sessão novamente."; break; //Consultar Sessão SAT OK
	                    case 11098: sDescricao = "SAT em processamento."; break; //Consultar Sessão SAT OK
	                    case 11099: sDescricao = "Erro desconhecido. Informar o administrador."; break; //Consultar Sessão SAT OK

	                    // Block 12xxx covers network interface configuration.
	                    case 12000: sDescricao = "Rede Configurada com Sucesso"; break; //Configurar Interface de Rede OK
	                    case 12001: sDescricao = "código ativação inválido Verificar o código e tentar mais uma vez."; break; //Configurar Interface de Rede OK
	                    case 12002: sDescricao = "Dados fora do padrão a ser informado Corrigir dados"; break; //Configurar Interface de Rede OK
	                    case 12098: sDescricao = "SAT em processamento."; break; //Configurar Interface de Rede OK
	                    case 12099: sDescricao = "Erro desconhecido Informar o administrador."; break; //Configurar Interface de Rede OK

	                    // Block 13xxx covers associating the signature. Code 13004 reports a
	                    // mismatch between the signed CNPJs and the value sent.
	                    case 13000: sDescricao = "Assinatura do AC"; break; //Associar Assinatura SAT OK
	                    case 13001: sDescricao = "código ativação inválido Verificar o código e tentar mais uma vez."; break; //Associar Assinatura SAT OK
	                    case 13002: sDescricao = "Erro de comunicação com a SEFAZ"; break; //Associar Assinatura SAT OK
	                    case 13003: sDescricao = "Assinatura fora do padrão informado Corrigir dados"; break; //Associar Assinatura SAT OK
	                    case 13004: sDescricao = "CNPJ da Software House + CNPJ do emitente assinado no campo “signAC” difere do informado no campo “CNPJvalue” Corrigir dados"; break; //Associar Assinatura SAT OK 
	                    case 13098: sDescricao = "SAT em processamento."; break; //Associar Assinatura SAT OK
	                    case 13099: sDescricao = "Erro desconhecido Informar o administrador."; break; //Associar Assinatura SAT OK

	                    // Block 14xxx covers the fiscal software update. Code 14002 means the
	                    // update is still running, not that it failed.
	                    case 14000: sDescricao = "Software Atualizado com Sucesso "; break; //Atualizar SAT Fiscal OK
	                    case 14001: sDescricao = "Código de ativação inválido."; break; //Atualizar SAT Fiscal OK
	                    case 14002: sDescricao = "Atualização em Andamento"; break; //Atualizar SAT Fiscal OK
	                    case 14003: sDescricao = "Erro na atualização Não foi possível Atualizar o SAT."; break; //Atualizar SAT Fiscal OK
	                    case 14004: sDescricao = "Arquivo de atualização inválido"; break; //Atualizar SAT Fiscal OK
	                    case 14098: sDescricao = "SAT em processamento."; break; //Atualizar SAT Fiscal OK
	                    case 14099: sDescricao = "Erro desconhecido Informar o administrador."; break; //Atualizar SAT Fiscal OK

	                    // Block 15xxx covers extracting logs. Code 15002 means the transfer is
	                    // still running.
	                    case 15000: sDescricao = "Transferência completa Arquivos de Logs extraídos"; break; //Extrair Logs SAT OK
	                    case 15001: sDescricao = "Código de ativação inválido."; break; //Extrair Logs SAT OK
	                    case 15002: sDescricao = "Transferência em andamento"; break; //Extrair Logs SAT OK
	                    case 15098: sDescricao = "SAT em processamento."; break; //Extrair Logs SAT OK
	                    case 15099: sDescricao = "Erro desconhecido Informar o administrador."; break; //Extrair Logs SAT OK

	                    // Block 16xxx covers blocking the device. Code 16002 means it was already
	                    // blocked.
	                    case 16000: sDescricao = "Equipamento SAT bloqueado com sucesso."; break; //Bloquear SAT OK
	                    case 16001: sDescricao = "Código de ativação inválido."; break; //Bloquear SAT OK
	                    case 16002: sDescricao = "Equipamento SAT já está bloqueado."; break; //Bloquear SAT OK
	                    case 16003: sDescricao = "Erro de comunicação com a SEFAZ"; break; //Bloquear SAT OK
	                    case 16004: sDescricao = "Não existe parametrização de bloqueio disponível."; break; //Bloquear SAT OK
	                    case 16098: sDescricao = "SAT em processamento."; break; //Bloquear SAT OK
	                    case 16099: sDescricao = "Erro desconhecido Informar o administrador."; break; //Bloquear SAT OK

	                    // Block 17xxx covers unblocking. Codes 17002 and 17003 separate a block by
	                    // the taxpayer from a block by SEFAZ.
	                    case 17000: sDescricao = "Equipamento SAT desbloqueado com sucesso."; break; //Desbloquear SAT OK
	                    case 17001: sDescricao = "Código de ativação inválido."; break; //Desbloquear SAT OK
	                    case 17002: sDescricao = "SAT bloqueado pelo contribuinte. Verifique configurações na SEFAZ"; break; //Desbloquear SAT OK
	                    case 17003: sDescricao = "SAT bloqueado pela SEFAZ"; break; //Desbloquear SAT OK
	                    case 17004: sDescricao = "Erro de comunicação com a SEFAZ"; break; //Desbloquear SAT OK
	                    case 17098: sDescricao = "SAT em processamento."; break; //Desbloquear SAT OK
	                    case 17099: sDescricao = "Erro desconhecido Informar o administrador."; break; //Desbloquear SAT OK

	                    // Block 18xxx covers changing the activation code, with separate codes for
	                    // a wrong normal code and a wrong emergency code.
	                    case 18000: sDescricao = "Código de ativação alterado com sucesso."; break; //Trocar Código SAT OK
	                    case 18001: sDescricao = "Código de ativação inválido."; break; //Trocar Código SAT OK
	                    case 18002: sDescricao = "Código de ativação de emergência Incorreto."; break; //Trocar Código SAT OK
	                    case 18098: sDescricao = "SAT em processamento."; break; //Trocar Código SAT OK
	                    case 18099: sDescricao = "Erro desconhecido Informar o administrador."; break; //Trocar Código SAT OK
	                // Any code not listed, including every value outside these blocks, ends up
	                // here and returns an empty string rather than throwing.
	                default:
	                        sDescricao = "";
	                        break;
	            }
	            return sDescricao;
	        }
	             
           #endregion
					
					

    }
}
