/*
 * Builds the sections of the _vendaIni INI structure for one outgoing invoice: identification,
 * billing and installments, technical contact, payments with change, and transport with volumes.
 * Each Dados method writes its own sections, and all read the shared rmNotaFiscal record, so it
 * must be loaded before any of them runs. Several also depend on shared fields: some read fields
 * filled by helper calls (rmFatura, rmDadosCartao, rmTransportador), and DadosDoNFe resets
 * ind_compra_gov. Database work opens a fresh DB.ConexaoSql per method and passes it to a DAO.
 * DadosFatura, DadosRespTecnico, CarregaTransportador and DadosTransporte show errors with MsgUI
 * and log them; the other methods let errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ACBrLib.NFe;
using UTEIS;
using POJOS;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        /// <summary>
        /// Writes the infNFe and Identificacao sections from rmNotaFiscal, company settings and
        /// system configuration. Intermediate flags are worked out first and written together
        /// afterwards. tipo matters only when it is "C" for model "65", where it switches the
        /// emission date to the server date.
        /// </summary>
        private void DadosDoNFe(string tipo)
        {
            string pTpNF = "";
            string pIdDest = "";
            string pIndpres = "";
            string pIndFinal = "";
            string ctpVersao = "4.00";
            string indpag = "";

            int ajuste = 0;

            // ajuste is fixed at 0 here, so (0 + 1).ToString("00") gives "01" and the section name
            // is always gCredPresIBSZFM01.
            string refIBSZFM = $"gCredPresIBSZFM{(ajuste + 1).ToString("00")}";

            //Fixo 0 Entrada 1 Saída
            if (rmNotaFiscal.Tipo == "E")
            {
                pTpNF = "0";
            }
            else
            {
                pTpNF = "1";
            }
            // indpag is always "0". indpres starts at "9" and changes only to "1" in the
            // interstate branch below; it is written as indPres for models other than "65".
            indpag = "0";
            string indpres = "9";
            //Estrangeira 3 Interna 1 Interestadual 2
            if (rmNotaFiscal.Estado == "EX")
            {
                pIdDest = "3";
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosDoNFe : idDest_B11a=3");
            }
            else
            {
                // A note to another state whose rmNotaFiscal.indPres is "1" is still written with
                // idDest "1" and forces indpres to "1"; any other note to a different state gets
                // idDest "2".
                if (UteisEmpresa.Estado != rmNotaFiscal.Estado)
                {
                    //Pedido de venda de balcão, entrega de bmercadorias ou retirada de mercadorias no estabelecimento do fornecedor
                    if (rmNotaFiscal.indPres == "1")
                    {
                        pIdDest = "1";
                        indpres = "1";
                    }
                    else
                    {
                        pIdDest = "2";
                    }
                }
                else
                {
                    pIdDest = "1";
                }
            }

            // Model "65" overrides whatever idDest the state checks chose, including the foreign
            // case.
            if (rmNotaFiscal.modelo == "65")
            {
                pIdDest = "1";
            }

            //Normal 0 Consumidor final 1
            if (rmNotaFiscal.modelo == "65")
            {
                pIndFinal = rmNotaFiscal.indFinal;
            }
            else
            {
                pIndFinal = rmNotaFiscal.indFinal;
            }

            // The emission value joins the formatted emission date with the first 8 characters of
            // the server time string, such as "14:05:33". The same value is also written as
            // dhSaiEnt.
            string dhemi = UteisForms.formataData(rmNotaFiscal.data_emissao.ToString()) + " " + UteisForms.HoraServidor().ToString().Substring(0, 8);
            // For tipo "C" on model "65", the date part comes from the server date instead of the
            // stored emission date. The time part is always the server time.
            if ((tipo == "C") && (rmNotaFiscal.modelo == "65"))
            {
                dhemi = UteisForms.formataData(UteisForms.DataServidor().ToString()) + " " + UteisForms.HoraServidor().ToString().Substring(0, 8);
            }

            
            Random random = new Random();
            _vendaIni["infNFe"]["versao"] = ctpVersao;
            // Random.Next excludes its upper bound, so cNF falls between 11111111 and 99999998. A
            // new Random is created on each call, so every run produces a fresh code.
            _vendaIni["Identificacao"]["cNF"] = Convert.ToString(random.Next(11111111, 99999999));
            _vendaIni["Identificacao"]["versao"] = ctpVersao;
            _vendaIni["Identificacao"]["natOp"] = rmNotaFiscal.nome_natureza;
            _vendaIni["Identificacao"]["indPag"] = indpag;
            _vendaIni["Identificacao"]["mod"] = rmNotaFiscal.modelo;
            _vendaIni["Identificacao"]["serie"] = rmNotaFiscal.serie;
            _vendaIni["Identificacao"]["nNF"] = rmNotaFiscal.numero_nota.ToString();
            _vendaIni["Identificacao"]["dhEmi"] = dhemi;
            _vendaIni["Identificacao"]["dhSaiEnt"] = dhemi;
              _vendaIni["Identificacao"]["tpNF"] = pTpNF;
              _vendaIni["Identificacao"]["idDest"] = pIdDest;
            _vendaIni["Identificacao"]["tpAmb"] = UteisEmpresa.NFEAMBIENTE;
            // tpImp and indPres depend on the model: model "65" always gets indPres "1", while
            // other models get the indpres computed above. indIntermed is written only when the
            // server date is after a fixed cutoff date.
            if (rmNotaFiscal.modelo == "65")
            {
                _vendaIni["Identificacao"]["tpImp"] = "4";
                _vendaIni["Identificacao"]["indPres"] = "1";
                if (Convert.ToDateTime(UteisForms.DataServidor().ToString()) > Convert.ToDateTime("04.04.2021"))
                {
                    _vendaIni["Identificacao"]["indIntermed"] = "0";
                }
            }
            else
            {
                _vendaIni["Identificacao"]["tpImp"] = "1";
                _vendaIni["Identificacao"]["indPres"] = indpres;
                if (Convert.ToDateTime(UteisForms.DataServidor().ToString()) > Convert.ToDateTime("04.04.2021"))
                {
                    _vendaIni["Identificacao"]["indIntermed"] = "0";
                }
            }
            // When NFEAMBIENTE is "2", indIntermed is set to "0" even if the date check above did
            // not write it.
            if (UteisEmpresa.NFEAMBIENTE == "2" )
            {
                _vendaIni["Identificacao"]["indIntermed"] = "0";
            }
            // Model "55" takes tpEmis from ConfiguracaoSistema; every other model takes it from
            // ConfigFrenteCaixa.
            if (rmNotaFiscal.modelo == "55")
            {
                _vendaIni["Identificacao"]["tpEmis"] = POJOS.ConfiguracaoSistema.TipoEmissaoNFe; 
            }
            else
            {
                _vendaIni["Identificacao"]["tpEmis"] = POJOS.ConfigFrenteCaixa.TpEmis;
            }
            

            _vendaIni["Identificacao"]["finNFe"] = rmNotaFiscal.finNFe;
            _vendaIni["Identificacao"]["indFinal"] = pIndFinal;
            _vendaIni["Identificacao"]["procEmi"] = "0";
            _vendaIni["Identificacao"]["verProc"] = "ACBrNFe";

            // Contingency time and justification are copied only for model "55" with a non-empty
            // contingency justification. In every other case dhCont is "0" and xJust is empty.
            if (rmNotaFiscal.modelo == "55")
            {
                if (POJOS.ConfiguracaoSistema.contingencia_nfe_justificativa != "")
                {
                    _vendaIni["Identificacao"]["dhCont"] = POJOS.ConfiguracaoSistema.contingencia_nfe_datahora;
                    _vendaIni["Identificacao"]["xJust"] = POJOS.ConfiguracaoSistema.contingencia_nfe_justificativa;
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
            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] -  DadosDoNFe - ConfiguracaoSistema.reforma_tributaria_habilitar =  " + POJOS.ConfiguracaoSistema.reforma_tributaria_habilitar + "  - RetornaCRT() = " + RetornaCRT());
            // The tax reform keys are written only when the reform flag is "S" and RetornaCRT
            // returns "3". Otherwise none of these keys are touched.
            if (POJOS.ConfiguracaoSistema.reforma_tributaria_habilitar == "S" && RetornaCRT() == "3")
            {
                if(indpres == "5")
                {
                    // cMunFGIBS carries the note's municipality code only when indpres is "5"; any
                    // other value writes the key empty.
                    _vendaIni["Identificacao"]["cMunFGIBS"] = rmNotaFiscal.cod_mun;
                }
                else
                {
                    _vendaIni["Identificacao"]["cMunFGIBS"] = "";
                }
                _vendaIni["Identificacao"]["tpNFDebito"] = "";
                _vendaIni["Identificacao"]["tpNFCredito"] = "";

                string tpEnteGov = "";
                // The ind_compra_gov field is reset before the check, so a true value left by a
                // previously processed note does not carry over to this one.
                ind_compra_gov = false;
                // A government purchase sets tpEnteGov to "2", and below it sets tpOperGov to "1".
                // Otherwise both keys are written empty.
                if (rmNotaFiscal.ind_compra_gov == true)
                {
                    tpEnteGov = "2";
                    ind_compra_gov = true;

                }
                _vendaIni["Identificacao"]["tpEnteGov"] = tpEnteGov;
                _vendaIni["Identificacao"]["pRedutor"] = "";

                string tpOperGov = "";
                if (rmNotaFiscal.ind_compra_gov == true)
                {
                    tpOperGov = "1";
                }
                _vendaIni["Identificacao"]["tpOperGov"] = tpOperGov;

                // Writes an empty refNFe under the section named by refIBSZFM.
                _vendaIni[refIBSZFM]["refNFe"] = "";
            }
        }
        
        /// <summary>
        /// Writes the Fatura header and one DuplicataNNN section for each installment row that
        /// FaturaNfe returns for this note. rmFatura is read after caregaFatura(IdNotaFiscal) runs,
        /// and when it is null nothing is written. Exceptions are shown and logged but not
        /// rethrown, so the caller continues with whatever keys were already set.
        /// </summary>
        private void DadosFatura(int IdNotaFiscal)
        {
            string secaoFatura = "";

            caregaFatura(IdNotaFiscal);
            try
            {
                DB.ConexaoSql conn = new DB.ConexaoSql();
                using (var cnx = conn.Open())
                {
                    if (rmFatura != null)
                    {
                        // The header needs rmFatura.Parcelas above zero, but the installment loop
                        // below runs whenever rmFatura is not null. Amounts swap comma for dot, so
                        // "150,50" becomes "150.50". vLiq repeats vOrig because vDesc is fixed at
                        // zero.
                        if (rmFatura.Parcelas > 0)
                        {
                            _vendaIni["Fatura"]["nFat"] = rmNotaFiscal.numero_nota.ToString();
                            _vendaIni["Fatura"]["vOrig"] = UteisNfe.trocaCaracter(rmFatura.valor_nota.ToString(), ",", ".");
                            _vendaIni["Fatura"]["vDesc"] = "0.000";
                            _vendaIni["Fatura"]["vLiq"] = UteisNfe.trocaCaracter(rmFatura.valor_nota.ToString(), ",", ".");
                        }

                        DAO.ContaPagarReceberDAO conta = new DAO.ContaPagarReceberDAO(cnx);
                        int i = 0;
                        foreach (POJOS.ContaPagarReceber item in conta.FaturaNfe(IdNotaFiscal, "S"))
                        {
                            i++;
                            // i is incremented before use, so sections are numbered from 1 with
                            // three digits (Duplicata001, Duplicata002, and so on), and nDup
                            // repeats the same padded number.
                            secaoFatura = "Duplicata" + i.ToString().PadLeft(3, '0');
                            _vendaIni[secaoFatura]["nDup"] = i.ToString().PadLeft(3, '0') ;
                            _vendaIni[secaoFatura]["dVenc"] = UteisForms.formataData(item.data_vencimento.ToString());
                            // Each installment value is rounded to 2 decimals by
                            // UteisNfe.Arredonda before the comma is swapped for a dot.
                            _vendaIni[secaoFatura]["vDup"] = UteisNfe.trocaCaracter(UteisNfe.Arredonda(item.valor_documento.ToString(), 2), ",", ".");
                        }
                    }
                }
                conn.Close();
            }
            catch (Exception e)
            {
                MsgUI.Show(" Erro :: " + e.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosFatura : " + e.Message);
            }
        }

        /// <summary>
        /// Fills the infRespTec section with fixed technical-contact values; it reads nothing from
        /// the note.
        /// </summary>
        private void DadosRespTecnico()
        {
            try
            {
                _vendaIni["infRespTec"]["CNPJ"] = "00000000000000";
                _vendaIni["infRespTec"]["xContato"] = "SOFTWARE EXEMPLO";
                _vendaIni["infRespTec"]["email"] = "contato@software-exemplo.example";
                _vendaIni["infRespTec"]["fone"] = "0000000000";

            }
            catch (Exception e)
            {
                MsgUI.Show(" Erro :: " + e.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosFatura : " + e.Message);
            }
        }

        /// <summary>
        /// Opens its own connection and returns the DAO's comparison of this note's payments
        /// against rmNotaFiscal.valor_nf. DadosDoPagamento subtracts this difference from the first
        /// payment, or adds it to the change. Exceptions are rethrown unchanged.
        /// </summary>
        private decimal CompararValorNfPagamentos(int IdNotaFiscal)
        {
            decimal d = 0;
            try
            {
                DB.ConexaoSql conn = new DB.ConexaoSql();
                using (var cnx = conn.Open())
                {
                    
                    DAO.NfSaidaPagamentoDAO dao = new DAO.NfSaidaPagamentoDAO(cnx);
                    d = dao.CompararValorPagamentoComNf(IdNotaFiscal, rmNotaFiscal.valor_nf);
                }
                
            }
            catch (Exception)
            {

                throw;
            }
            
            return d;
        }

        /// <summary>
        /// Returns the change amount the DAO records for this note, using a separate connection,
        /// and lets exceptions reach the caller. DadosDoPagamento adjusts the first payment only
        /// when this value is zero.
        /// </summary>
        private decimal ConsultaValorTroco(int IdNotaFiscal)
        {
            decimal d = 0;
            try
            {
                DB.ConexaoSql conn = new DB.ConexaoSql();
                using (var cnx = conn.Open())
                {

                    DAO.NfSaidaPagamentoDAO dao = new DAO.NfSaidaPagamentoDAO(cnx);
                    d = dao.RetornaValorTroco(IdNotaFiscal);
                }

            }
            catch (Exception)
            {

                throw;
            }
            return d;
        }


        /// <summary>
        /// Writes one pagNNN section per payment row of the note, in the order the DAO returns
        /// them: pag001 for the first row, pag002 for the second. Each row's forma_pagamento_nfe_id
        /// sets tPag and indPag, its value becomes vPag, its change becomes vTroco, and card rows
        /// get card details. There is no try/catch, so database errors reach the caller.
        /// </summary>
        private void DadosDoPagamento(int IdNotaFiscal)
        {
            DB.ConexaoSql conn = new DB.ConexaoSql();
            using (var cnx = conn.Open())
            {
                DAO.NfSaidaPagamentoDAO nfSaidaPagamento = new DAO.NfSaidaPagamentoDAO(cnx);
                int jj = 0;
                // The integer note id is appended directly to the WHERE clause text.
                foreach (NfSaidaPagamento item in nfSaidaPagamento.TodosRegistros(" WHERE E.nf_saida_id = " + IdNotaFiscal.ToString(), null))
                {
                    string indicaPagamento = "01";
                    string secaoPagamento = string.Format("pag{0:000}", jj + 1);
                    // The "01" default is replaced at once by the row's own code.
                    indicaPagamento = item.forma_pagamento_nfe_id;
                    if (indicaPagamento == "01")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "0";
                    }
                    else if (indicaPagamento == "02")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "03")
                    {
                        // Codes "03" and "04" mark the row as a card payment, so card details are
                        // looked up further down.
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                        item.Cartao = "S";
                    }
                    else if (indicaPagamento == "04")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "0";
                        item.Cartao = "S";
                    }
                    else if (indicaPagamento == "05")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "10")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "11")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "12")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "13")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "15")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "16")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "17")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "0";
                    }
                    else if (indicaPagamento == "18")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "19")
                    {
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    else if (indicaPagamento == "90")
                    {
                        
                    }
                    else
                    {
                        // Any code not listed above is sent as "99" with indPag "1". Code "90"
                        // matches its own empty branch, so it keeps tPag "90" and writes no
                        // indPag.
                        indicaPagamento = "99";
                        _vendaIni[secaoPagamento]["indPag"] = "1";
                    }
                    // When finNFe is "4", tPag becomes "90" whatever code was read. indPag may
                    // already have been written for the original code.
                    if (rmNotaFiscal.finNFe == "4")
                    {
                        indicaPagamento = "90";
                    }
                    decimal valorPagamento = item.valor;
                    // When the company state is not "GO", a "90" payment value is set to zero.
                    if ((UteisEmpresa.Estado != "GO") && indicaPagamento == "90")
                    {
                        valorPagamento = 0;
                    }
                    // Only the first row is adjusted, and only when the note records no change:
                    // the difference is subtracted and the result rounded to 2 decimals, so 100.00
                    // with a difference of 0.02 becomes 99.98. Because && short-circuits,
                    // ConsultaValorTroco queries the database only for the first row. A nonzero
                    // difference is also logged to ArquivoNotasErro.
                    if (jj == 0 && ConsultaValorTroco(IdNotaFiscal) == 0)
                    {
                        var dif = CompararValorNfPagamentos(IdNotaFiscal);
                        if (dif != 0)
                        {
                            UteisForms.ArquivoLog(ArquivoNotasErro, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " erro troco : valor nf:" + rmNotaFiscal.valor_nf.ToString() + " - troco: " + item.Troco.ToString() + "  - dif. :" + dif.ToString());
                        }
                        valorPagamento = UteisForms.ArredonaDecimal(valorPagamento - dif, 2);
                    }
                    _vendaIni[secaoPagamento]["tPag"] = indicaPagamento;
                    if (indicaPagamento != "90")
                    {
                        // vPag uses the "N2" format, which gives two decimals with the current
                        // culture's separators. It is left out entirely when tPag is "90".
                        _vendaIni[secaoPagamento]["vPag"] = valorPagamento.ToString("N2");
                    }
                    
                    if (item.Troco > 0)
                    {
                        var dif = CompararValorNfPagamentos(IdNotaFiscal);
                        if (dif != 0)
                        {
                            UteisForms.ArquivoLog(ArquivoNotasErro, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " erro troco : valor nf:" + rmNotaFiscal.valor_nf.ToString() + " - troco: " + item.Troco.ToString() + "  - dif. :" + dif.ToString());
                        }
                        // For a row with change, the difference is added to the change instead:
                        // change of 5.00 plus a difference of 0.02 gives 5.02, which is written as
                        // vTroco.
                        item.Troco = UteisForms.ArredonaDecimal(item.Troco + dif, 2);
                        _vendaIni[secaoPagamento]["vTroco"] = item.Troco.ToString("N2");
                    }
                    HashSet<string> pagRequiredNull = new HashSet<string> { "03", "04", "10", "11", "12", "13", "15", "17", "18" };
                    // Card handling applies only to tPag codes in this set. Within it, an original
                    // code of "17" gets tpIntegra "2", and card data is looked up only when Cartao
                    // is "S".
                    if (pagRequiredNull.Contains(indicaPagamento))
                    {
                        if (item.forma_pagamento_nfe_id.Equals("17"))
                        {
                            _vendaIni[secaoPagamento]["tpIntegra"] = "2";
                        }
                        if (item.Cartao == "S")
                        {
                            // rmDadosCartao is read after buscaDadosCartao runs for this note and
                            // payment form. When it is null, fixed defaults are written instead:
                            // tBand "99" and cAut "000000".
                            buscaDadosCartao(IdNotaFiscal, item.forma_pagamento_id);
                            string bandeira = "";
                            if (rmDadosCartao != null)
                            {
                                _vendaIni[secaoPagamento]["indPag"] = "1";
                                _vendaIni[secaoPagamento]["tpIntegra"] = "2";
                                _vendaIni[secaoPagamento]["CNPJ"] = rmDadosCartao.Cnpj;
                                // Brand ids below 28 are padded to two digits, so 5 gives "05";
                                // ids of 28 and above become "99".
                                if (rmDadosCartao.bandeira_nfe_id < 28)
                                {
                                    bandeira = rmDadosCartao.bandeira_nfe_id.ToString().PadLeft(2, '0');
                                }
                                else
                                {
                                    bandeira = "99";
                                }
                                _vendaIni[secaoPagamento]["tBand"] = bandeira;
                                _vendaIni[secaoPagamento]["cAut"] = rmDadosCartao.Nsu;
                            }
                            else
                            {
                                _vendaIni[secaoPagamento]["indPag"] = "1";
                                _vendaIni[secaoPagamento]["tpIntegra"] = "2";
                                bandeira = "99";
                                _vendaIni[secaoPagamento]["tBand"] = bandeira;
                                _vendaIni[secaoPagamento]["cAut"] = "000000";
                            }
                        }
                    }
                    // jj counts processed rows; it drives both the pagNNN section name and the
                    // first-row check.
                    jj++;
                }
            }
        }
        /// <summary>
        /// Loads the note's transport record into the static rmTransportador through its own
        /// connection. On an exception, the message is shown and logged and the field is not
        /// reassigned.
        /// </summary>
        private void CarregaTransportador(int IdNotaFiscal)
        {
            try
            {
                DB.ConexaoSql conn = new DB.ConexaoSql();
                using (var cnx = conn.Open())
                {
                    DAO.NfSaidaTransportadorDao nfSaidaDao = new DAO.NfSaidaTransportadorDao(cnx);
                    TransmissaoACBr.rmTransportador = nfSaidaDao.LocalizarRegistro(IdNotaFiscal);
                }
                conn.Close();
            }
            catch (Exception e)
            {
                MsgUI.Show(" Erro :: " + e.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "CarregaTransportador : " + e.Message);
            }
        }
        /// <summary>
        /// modFrete is written before the carrier is loaded, so it is set even if loading fails.
        /// The carrier identity and the Volume001 section are then filled from rmTransportador and
        /// the carrier's Pessoa record. Errors are shown and logged, not rethrown.
        /// </summary>
        private void DadosTransporte(int IdNotaFiscal)
        {
            _vendaIni["Transportador"]["modFrete"] = rmNotaFiscal.tipo_frete;
            CarregaTransportador(IdNotaFiscal);
            try
            {
                DB.ConexaoSql conn = new DB.ConexaoSql();
                using (var cnx = conn.Open())
                {
                    DAO.PessoaDAO pessoaDao = new DAO.PessoaDAO(cnx);
                    Pessoa pessoa = null;
                    // Nothing beyond modFrete is written when there is no transport record or when
                    // no Pessoa is found for transportador_id.
                    if (rmTransportador != null)
                    {
                        pessoa = pessoaDao.LocalizarRegistro(rmTransportador.transportador_id);
                        if (pessoa != null)
                        {
                            // The carrier keys need a nonzero transportador_id, but the volume
                            // keys below are written whenever a Pessoa was found.
                            if (rmTransportador.transportador_id != 0)
                            {
                                _vendaIni["Transportador"]["CNPJCPF"] = pessoa.DocumentoPessoa.cpfCnpj;
                                // Name, street and city pass through removeCaracteresEspeciais;
                                // the document number, IE and state are written as stored.
                                _vendaIni["Transportador"]["xNome"] = UteisForms.removeCaracteresEspeciais(pessoa.nome_pessoa);
                                _vendaIni["Transportador"]["IE"] = pessoa.DocumentoPessoa.ie;
                                _vendaIni["Transportador"]["xEnder"] = UteisForms.removeCaracteresEspeciais(pessoa.EnderecoPessoa.logradouro);
                                _vendaIni["Transportador"]["xMun"] = UteisForms.removeCaracteresEspeciais(pessoa.EnderecoPessoa.Cidade);
                                _vendaIni["Transportador"]["UF"] = pessoa.EnderecoPessoa.Estado;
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
                            // Weights are formatted with three decimals and then have any comma
                            // swapped for a dot, so a weight of 12.5 is written as 12.500.
                            _vendaIni["Volume001"]["pesoL"] = UteisNfe.trocaCaracter(rmTransportador.peso_liquido.ToString("####0.000"), ",", ".");
                            _vendaIni["Volume001"]["pesoB"] = UteisNfe.trocaCaracter(rmTransportador.peso_bruto.ToString("####0.000"), ",", ".");
                        }

                        conn.Close();
                    }
                }                       
            }
            catch (Exception e)
            {
                MsgUI.Show(" Erro :: " + e.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosTransporte : " + e.Message);
            }
        }
    }
}
