/*
 * Builds the per-item sections of the sale INI held in _vendaIni for one outgoing invoice.
 * DadosDoItem opens a database connection and reads the invoice's items in numero_item order. For
 * each item it writes product, fuel, ICMS, PIS, COFINS, IPI and interstate ICMS sections, plus
 * IBS/CBS sections when the tax reform flag is on under CRT 3. Each section name carries the
 * item's three-digit position. Which keys get written depends on the CRT, the company's state, the
 * CFOP, the CST, the note's finNFe and modelo, and configuration flags. Along the way it updates
 * shared class fields: vTotNf, vBaseICMSSimples, vTotalValorICMSDeson, TotqBCMonoRet, the mono
 * IBS/CBS values, PartilhaICMS and the FCP display flags.
 */
using System;
using System.Data.SqlClient;

namespace ACBrConfig
{
    public partial class TransmissaoACBr {
        /// <summary>
        /// Writes every item of invoice IdNotaFiscal into _vendaIni. It reads rmNotaFiscal (finNFe,
        /// modelo, indFinal), ind_compra_gov and RetornaCRT(), so these must already hold this
        /// note's values when it is called.
        /// </summary>
        private void DadosDoItem(int IdNotaFiscal)
        {
            // Zero-based loop counter. Section names use item + 1, so the first item gets suffix
            // 001.
            int item = 0;
            // vBaseICMSSimples and vTotNf are reset here, so they total only this invoice.
            // vTotalValorICMSDeson and TotqBCMonoRet are only added to in this method and are not
            // reset here.
            vBaseICMSSimples = 0;
            vTotNf = 0;
            DB.ConexaoSql conexao = new DB.ConexaoSql();
            decimal valorICMSDeson;
            valorICMSDeson = 0;
            // Starts false for each invoice. Once an item's NCM lookup sets it to true, it stays
            // true and the lookup is skipped for the remaining items.
            AliquotaZertoTributada = false;
            // The using block disposes the connection when the loop finishes, when the return
            // runs, or when any item throws partway through.
            using (SqlConnection conexaoSQL = conexao.Open())
            {
                DAO.NfSaidaItensDAO nfSaidaItensDAO = new DAO.NfSaidaItensDAO(conexaoSQL);
                // The clause filters by the invoice id and orders by numero_item, so Produto001 is
                // the lowest item number. An invoice with no items writes no sections and leaves
                // the reset totals at zero.
                foreach (POJOS.NfSaidaItens nfItens in nfSaidaItensDAO.TodosRegistros(" WHERE NS.nf_saida_id = " + IdNotaFiscal.ToString() + " ORDER BY NS.numero_item "))
                {
                    string ean = "";
                    string gtin = "";
                    // Captured before any branch runs. Only the CRT 3 path uses this copy for PIS
                    // and COFINS; the other path reads the field directly.
                    string cstPisCofins = nfItens.cst_pis_cofins;
                    // The GTIN check comes first and the EAN_EX check is the fallback. A code that
                    // passes either one is kept as is; otherwise ean stays empty.
                    if (UTEIS.UteisNfe.ValidadaGTIN(nfItens.EAN))
                    {
                        ean = nfItens.EAN;
                    }
                    else
                    {
                        if (UTEIS.UteisNfe.ValidaEAN_EX(nfItens.EAN))
                        {
                            ean = nfItens.EAN;
                        }
                        else
                        {
                            ean = "";
                        }
                    }
                    // An empty ean produces "SEM GTIN" in both cEAN and cEANTrib. A valid one goes
                    // through RemoverZerosAEsquerda first.
                    if (ean != "")
                    {
                        gtin = UTEIS.UteisForms.RemoverZerosAEsquerda(ean);
                    }
                    else
                    {
                        gtin = "SEM GTIN";
                    }
                    // For item 0 the names are Produto001, ICMS001, IBSCBS001 and so on. OrigComb
                    // appends a further 01, giving origComb00101. Past 999 items the format widens
                    // to four digits, for example Produto1000.
                    string Produto = string.Format("Produto{0:000}", item + 1);
                    string ICMS = string.Format("ICMS{0:000}", item + 1);
                    string PIS = string.Format("PIS{0:000}", item + 1);
                    string COFINS = string.Format("COFINS{0:000}", item + 1);
                    string IPI = string.Format("IPI{0:000}", item + 1);
                    string IcmsUFDest = string.Format("ICMSUFDEST{0:000}", item + 1);
                    string Combustivel = string.Format("Combustivel{0:000}", item + 1);
                    string OrigComb = string.Format("origComb{0:000}01", item + 1);
                    string Encerrante = string.Format("encerrante{0:000}", item + 1);
                    string DFeReferenciado = string.Format("DFeReferenciado{0:000}", item + 1);
                    string IS = string.Format("IS{0:000}", item + 1);
                    string IBSCBS = string.Format("IBSCBS{0:000}", item + 1);
                    string gIBSCBS = string.Format("gIBSCBS{0:000}", item + 1);
                    string gIBSUF = string.Format("gIBSUF{0:000}", item + 1);
                    string gIBSMun = string.Format("gIBSMun{0:000}", item + 1);
                    string gCBS = string.Format("gCBS{0:000}", item + 1);
                    string gTribRegular = string.Format("gTribRegular{0:000}", item + 1);
                    string gIBSCredPres = string.Format("gIBSCredPres{0:000}", item + 1);
                    string gCBSCredPres = string.Format("gCBSCredPres{0:000}", item + 1);
                    string gTribCompraGov = string.Format("gTribCompraGov{0:000}", item + 1);
                    string gIBSCBSMono = string.Format("gIBSCBSMono{0:000}", item + 1);
                    string gMonoPadrao = string.Format("gMonoPadrao{0:000}", item + 1);
                    string gMonoReten = string.Format("gMonoReten{0:000}", item + 1);
                    string gMonoRet = string.Format("gMonoRet{0:000}", item + 1);
                    string gMonoDif = string.Format("gMonoDif{0:000}", item + 1);
                    string gTransfCred = string.Format("gTransfCred{0:000}", item + 1);
                    string gCredPresIBSZFM = string.Format("gCredPresIBSZFM{0:000}", item + 1);
                    // The CFOP must have at least two characters, because Substring(0, 2) and
                    // Substring(0, 1) on it appear below and would throw on a shorter value.
                    _vendaIni[Produto]["CFOP"] = nfItens.cfop;
                    // cBenef is considered only for these six company states. Items from other
                    // states get no cBenef key from this block.
                    if (UTEIS.UteisEmpresa.Estado == "RJ" || UTEIS.UteisEmpresa.Estado == "PR" || UTEIS.UteisEmpresa.Estado == "RS" || UTEIS.UteisEmpresa.Estado == "DF" || UTEIS.UteisEmpresa.Estado == "SP" || UTEIS.UteisEmpresa.Estado == "GO")
                    {
                        // For GO with CST 090, both benefit keys get the fixed text. Clearing
                        // cbenef makes the check just below skip, and it also makes the ICMS
                        // relief check further down skip.
                        if (nfItens.cst == "090" && UTEIS.UteisEmpresa.Estado == "GO")
                        {
                            _vendaIni[Produto]["cBenef"] = "SEM CBENEF";
                            _vendaIni[Produto]["cBenefRBC"] = "SEM CBENEF";
                            nfItens.cbenef = "";
                        }
                        // A CFOP of 5102 passes. A CFOP of 5202 or 6202 is excluded by the
                        // two-digit test. After that, only CFOPs beginning with 5 or 6 write the
                        // code.
                        if (nfItens.cbenef != "" && nfItens.cfop.Substring(0, 2) != "52" && nfItens.cfop.Substring(0, 2) != "62")
                        {
                            if (nfItens.cfop.Substring(0, 1) == "5" || nfItens.cfop.Substring(0, 1) == "6")
                            {
                                _vendaIni[Produto]["cBenef"] = nfItens.cbenef;
                            }
                        }
                    }
                    _vendaIni[Produto]["Codigo"] = nfItens.produto_id.ToString();
                    _vendaIni[Produto]["cEAN"] = gtin;
                    _vendaIni[Produto]["CEST"] = nfItens.Cest;
                    _vendaIni[Produto]["Descricao"] = nfItens.NomeProduto;
                    _vendaIni[Produto]["NCM"] = nfItens.Ncm;
                    _vendaIni[Produto]["Unidade"] = nfItens.Unidade;
                    // The quantity uses N4, the unit price N10 and the money fields N2. N formats
                    // follow the current culture, including group separators. The fixed literals
                    // written elsewhere, such as "0,00", use a comma decimal to match that output.
                    _vendaIni[Produto]["Quantidade"] = nfItens.quantidade.ToString("N4");
                    _vendaIni[Produto]["ValorUnitario"] = nfItens.preco_venda.ToString("N10");
                    _vendaIni[Produto]["ValorTotal"] = nfItens.valor_total.ToString("N2");
                    _vendaIni[Produto]["ValorDesconto"] = nfItens.valor_desconto.ToString("N2");
                    _vendaIni[Produto]["vFrete"] = nfItens.valor_frete.ToString("N2");
                    _vendaIni[Produto]["vSeg"] = nfItens.valor_seguro.ToString("N2");
                    _vendaIni[Produto]["vOutro"] = nfItens.valor_despesas.ToString("N2");
                    // indEscala and CNPJFab are constant for every item. uTrib, qTrib and cEANTrib
                    // mirror the commercial unit, quantity and GTIN unless the fuel block below
                    // overrides them.
                    _vendaIni[Produto]["indEscala"] = "S";
                    _vendaIni[Produto]["CNPJFab"] = "";
                    _vendaIni[Produto]["uTrib"] = nfItens.Unidade;
                    _vendaIni[Produto]["qTrib"] = nfItens.quantidade.ToString("N4");
                    _vendaIni[Produto]["xPed"] = nfItens.numero_pedido;
                    _vendaIni[Produto]["cEANTrib"] = gtin;
                    // The DFeReferenciado section is written with empty values, and only when the
                    // reform flag is on under CRT 3.
                    if (POJOS.ConfiguracaoSistema.reforma_tributaria_habilitar == "S" && RetornaCRT() == "3")
                    {
                        _vendaIni[DFeReferenciado]["chaveAcesso"] = "";
                        _vendaIni[DFeReferenciado]["nItem " ] = "";

                    }
                    // Only finNFe "2" writes indTot 0. Every other purpose, including returns,
                    // writes 1.
                    if (rmNotaFiscal.finNFe == "2")
                    {
                        _vendaIni[Produto]["indTot"] = "0";
                    }
                    else
                    {
                        _vendaIni[Produto]["indTot"] = "1";
                    }


                    // For returns (finNFe "4") with the option on and a non-empty observation,
                    // this replaces the Descricao already written from NomeProduto.
                    if (POJOS.ConfiguracaoSistema.exibir_observacao_item_na_devolucao == "S" && rmNotaFiscal.finNFe == "4" && nfItens.observacao != "")
                    {
                        _vendaIni[Produto]["Descricao"] = nfItens.observacao;
                    }
                    // For returns with configuration "1", the IPI is reported through
                    // pDevol/vIPIDevol. The IPI group later zeroes vIPI under the same condition,
                    // so the amount is not reported twice.
                    if (nfItens.percentual_ipi > 0 && rmNotaFiscal.finNFe == "4" && POJOS.ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "1")
                    {
                        _vendaIni[Produto]["pDevol"] = nfItens.percentual_ipi.ToString("N2");
                        _vendaIni[Produto]["vIPIDevol "] = nfItens.valor_ipi.ToString("N2");
                    }

                    // Stays null unless the reform block below runs. It is read only inside that
                    // block's general CST branch.
                    POJOS.TribCClasstrib tribctribrow = null;

                    if (POJOS.ConfiguracaoSistema.reforma_tributaria_habilitar == "S" && RetornaCRT() == "3") {
                        var ctribCodigo = nfItens.cclasstrib_codigo;

                        var novo_cst_pis_cofins = nfItens.cst_pis_cofins;

                        var cst_ibs_cbs = nfItens.cst_ibs_cbs;

                        // The lookup is by the item's cClassTrib code together with its IBS/CBS
                        // CST.
                        tribctribrow = LocalizaTribCClasstrib(ctribCodigo, cst_ibs_cbs);

                        // The NCM lookup runs only for PIS/COFINS CST 06 and only while the flag
                        // is still false. It therefore stops after the first item that returns
                        // true.
                        if (novo_cst_pis_cofins == "06" && AliquotaZertoTributada == false)
                        {
                            AliquotaZertoTributada = LocalizarRegistroNCMAliquotaZeroTributado(nfItens.Ncm);

                        }

                        // The IS group is always written with empty values.
                        _vendaIni[IS]["CSTIS"] = "";
                        _vendaIni[IS]["cClassTribI"] = "";
                        _vendaIni[IS]["vBCIS"] = "";
                        _vendaIni[IS]["pIS"] = "";
                        _vendaIni[IS]["pISEspec"] = "";
                        _vendaIni[IS]["uTrib"] = "";
                        _vendaIni[IS]["qTrib"] = "";
                        _vendaIni[IS]["vIS"] = "";
                        _vendaIni[IBSCBS]["CST"] = nfItens.cst_ibs_cbs;
                        _vendaIni[IBSCBS]["cClassTrib"] = nfItens.cclasstrib_codigo;

                        // There are three layouts. CST 620 writes the mono groups, CST 800 writes
                        // only transfer and ZFM placeholders, and any other CST writes the full
                        // IBS UF, IBS municipal and CBS groups.
                        if (nfItens.cst_ibs_cbs == "620")
                        {
                         
                            // Both mono totals take cbs_ibs_base. The class fields set just below
                            // are overwritten rather than summed, so after the loop they hold the
                            // last CST 620 item's values.
                            _vendaIni[gIBSCBSMono]["vTotIBSMonoItem"] = nfItens.cbs_ibs_base.ToString("N2");
                            _vendaIni[gIBSCBSMono]["vTotCBSMonoItem"] = nfItens.cbs_ibs_base.ToString("N2");
                            _vendaIni[gMonoPadrao]["qBCMono"] = "1";
                            _vendaIni[gMonoPadrao]["adRemIBS "] = "";
                            _vendaIni[gMonoPadrao]["adRemCBS "] = "";
                            _vendaIni[gMonoPadrao]["vIBSMono "] = nfItens.ibs_valor.ToString("N2");
                            _vendaIni[gMonoPadrao]["vCBSMono "] = nfItens.cbs_valor.ToString("N2");

                            vTotIBSMonoItem = nfItens.cbs_ibs_base;
                            vTotCBSMonoItem = nfItens.cbs_ibs_base;
                            vIBSMono = nfItens.ibs_valor;
                            vCBSMono = nfItens.cbs_valor;

                            // The retention, retained and deferral mono groups are written empty
                            // for every CST 620 item.
                            _vendaIni[gMonoReten]["qBCMonoReten"] = "";
                            _vendaIni[gMonoReten]["adRemIBSReten"] = "";
                            _vendaIni[gMonoReten]["vIBSMonoReten"] = "";
                            _vendaIni[gMonoReten]["adRemCBSReten"] = "";
                            _vendaIni[gMonoReten]["vCBSMonoReten"] = "";
                            _vendaIni[gMonoRet]["qBCMonoRet"] = "";
                            _vendaIni[gMonoRet]["adRemIBSRet"] = "";
                            _vendaIni[gMonoRet]["vIBSMonoRet"] = "";
                            _vendaIni[gMonoRet]["adRemCBSRet"] = "";
                            _vendaIni[gMonoRet]["vCBSMonoRet"] = "";
                            _vendaIni[gMonoDif]["pDifIBS"] = "";
                            _vendaIni[gMonoDif]["vIBSMonoDif"] = "";
                            _vendaIni[gMonoDif]["pDifCBS"] = "";
                            _vendaIni[gMonoDif]["vCBSMonoDif"] = "";

                        }
                        else if (nfItens.cst_ibs_cbs == "800")
                        {
                            // CST 800 items get no gIBSCBS, gIBSUF, gIBSMun or gCBS values, only
                            // these empty keys.
                            _vendaIni[gTransfCred]["vIBS"] = "";
                            _vendaIni[gTransfCred]["vCBS"] = "";
                            _vendaIni[gCredPresIBSZFM]["tpCredPresIBSZFM"] = "";
                            _vendaIni[gCredPresIBSZFM]["vCredPresIBSZFM "] = "";
                        }
                        else
                        {
                            // vIBS and vIBSUF both take ibs_valor. The UF deferral percent and
                            // value come straight from the item.
                            _vendaIni[gIBSCBS]["vBC"] = nfItens.cbs_ibs_base.ToString("N2");
                            _vendaIni[gIBSCBS]["vIBS"] = nfItens.ibs_valor.ToString("N2");

                            _vendaIni[gIBSUF]["pIBSUF"] = nfItens.ibs_aliquota.ToString("N2");
                            _vendaIni[gIBSUF]["vIBSUF"] = nfItens.ibs_valor.ToString("N2");
                            _vendaIni[gIBSUF]["pDif"] = nfItens.ibs_percentual_diferimento_uf.ToString("N2");
                            _vendaIni[gIBSUF]["vDif"] = nfItens.ibs_valor_diferimento_uf.ToString("N2");
                            _vendaIni[gIBSUF]["vDevTrib"] = "";

                            // The effective rate is the rate minus that percentage of itself. For
                            // example, aliquota 10 and reducao 60 give 10 - 6 = 4.00. With a
                            // reduction of 0 it equals the rate.
                            decimal pAliqEfetUF = nfItens.ibs_aliquota - (( nfItens.ibs_aliquota * nfItens.ibs_reducao_aliquota) / 100);

                            // pRedAliq and pAliqEfet are written only when the reduction is
                            // positive; otherwise those keys are absent from gIBSUF.
                            if (nfItens.ibs_reducao_aliquota > 0)
                            {                               
                                _vendaIni[gIBSUF]["pRedAliq"] = nfItens.ibs_reducao_aliquota.ToString("N2");
                                _vendaIni[gIBSUF]["pAliqEfet"] = pAliqEfetUF.ToString("N2");
                            }

                            // calculaValor takes the item base and the configured municipal rate.
                            // Convert.ToDecimal on ibs_municipio throws if the configured value
                            // cannot be converted.
                            var ibsmun = UTEIS.UteisForms.calculaValor(nfItens.cbs_ibs_base, Convert.ToDecimal(POJOS.ConfiguracaoSistema.ibs_municipio));

                            _vendaIni[gIBSMun]["pIBSMun"] = Convert.ToDecimal(POJOS.ConfiguracaoSistema.ibs_municipio).ToString("N2");
                            _vendaIni[gIBSMun]["vIBSMun"] = ibsmun.ToString("N2");
                            _vendaIni[gIBSMun]["pDif"] = nfItens.ibs_percentual_diferimento_mun.ToString("N2");
                            _vendaIni[gIBSMun]["vDif"] = nfItens.ibs_valor_diferimento_mun.ToString("N2");
                            _vendaIni[gIBSMun]["vDevTrib"] = "";

                            

                            if (nfItens.ibs_reducao_aliquota > 0)
                            {                              
                                _vendaIni[gIBSMun]["pRedAliq"] = nfItens.ibs_reducao_aliquota.ToString("N2");
                                _vendaIni[gIBSMun]["pAliqEfet"] = Convert.ToDecimal(POJOS.ConfiguracaoSistema.ibs_municipio).ToString("N2");

                            }

                            _vendaIni[gCBS]["pCBS"] = nfItens.cbs_aliquota.ToString("N2");

                            // Uses the same formula as the UF rate. For example, cbs_aliquota 0.90
                            // with reducao 60 gives 0.90 - 0.54 = 0.36.
                            decimal pAliqEfetCBS = nfItens.cbs_aliquota - (( nfItens.cbs_aliquota * nfItens.cbs_reducao_aliquota) / 100);

                            _vendaIni[gCBS]["vCBS"] = nfItens.cbs_valor.ToString("N2");
                            // The CBS deferral and return keys are always written empty, unlike
                            // the IBS groups, which carry item values.
                            _vendaIni[gCBS]["pDif"] = "";
                            _vendaIni[gCBS]["vDif"] = "";
                            _vendaIni[gCBS]["vDevTrib"] = "";

                            if (nfItens.cbs_reducao_aliquota > 0)
                            {
                                _vendaIni[gCBS]["pRedAliq"] = nfItens.cbs_reducao_aliquota.ToString("N2");
                                _vendaIni[gCBS]["pAliqEfet"] = pAliqEfetCBS.ToString("N2");

                            }

                            // The regular-taxation group reuses the effective rates and amounts
                            // computed above. Whether it appears is decided by the cClassTrib row
                            // found earlier.
                            if (tribctribrow.ind_trib_regular == true)
                            {
                                _vendaIni[gTribRegular]["CSTReg"] = nfItens.cst_ibs_cbs;
                                _vendaIni[gTribRegular]["cClassTribReg"] = nfItens.cclasstrib_codigo;
                                _vendaIni[gTribRegular]["pAliqEfetRegIBSUF"] = pAliqEfetUF.ToString("N2");
                                _vendaIni[gTribRegular]["vTribRegIBSUF"] = nfItens.ibs_valor.ToString("N2");
                                _vendaIni[gTribRegular]["pAliqEfetRegIBSMun"] = Convert.ToDecimal(POJOS.ConfiguracaoSistema.ibs_municipio).ToString("N2");
                                _vendaIni[gTribRegular]["vTribRegIBSMun"] = ibsmun.ToString("N2");
                                _vendaIni[gTribRegular]["pAliqEfetRegCBS"] = pAliqEfetCBS.ToString("N2");
                                _vendaIni[gTribRegular]["vTribRegCBS"] = nfItens.cbs_valor.ToString("N2");
                            }

                            // The presumed-credit groups take the item's IBS and CBS credit
                            // percent and value. cCredPres is left empty.
                            if (tribctribrow.ind_credito_pres == true)
                            {
                                _vendaIni[gIBSCredPres]["cCredPres"] = "";
                                _vendaIni[gIBSCredPres]["pCredPres"] = nfItens.ibs_credito_percent.ToString("N2");
                                _vendaIni[gIBSCredPres]["vCredPres"] = nfItens.ibs_credito_valor.ToString("N2");
                                _vendaIni[gCBSCredPres]["cCredPres"] = "";
                                _vendaIni[gCBSCredPres]["pCredPres"] = nfItens.cbs_credito_percent.ToString("N2");
                                _vendaIni[gCBSCredPres]["vCredPres"] = nfItens.cbs_credito_valor.ToString("N2");

                            }

                            // The government-purchase group is driven by the class field
                            // ind_compra_gov, not by the item. It repeats the nominal rates and
                            // values.
                            if (ind_compra_gov == true)
                            {
                                _vendaIni[gTribCompraGov]["pAliqIBSUF"] = nfItens.ibs_aliquota.ToString("N2");
                                _vendaIni[gTribCompraGov]["vTribIBSUF"] = nfItens.ibs_valor.ToString("N2");
                                _vendaIni[gTribCompraGov]["pAliqIBSMun"] = Convert.ToDecimal(POJOS.ConfiguracaoSistema.ibs_municipio).ToString("N2");
                                _vendaIni[gTribCompraGov]["vTribIBSMun"] = ibsmun.ToString("N2");
                                _vendaIni[gTribCompraGov]["pAliqCBS"] = nfItens.cbs_aliquota.ToString("N2");
                                _vendaIni[gTribCompraGov]["vTribCBS"] = nfItens.cbs_valor.ToString("N2");
                            }

                        }
                    }
                    // Both lookups run for every item, including non-fuel items. pesovalue is also
                    // used by the CST 061 branches below.
                    String codANP = GetCodAnp(nfItens.produto_id);
                    decimal pesovalue = GetPesoValue(nfItens.produto_id);
                    // Fuel sections are written only when the product has an ANP code and the CFOP
                    // begins with 5 or 6.
                    if (codANP != "")
                    {
                        if (nfItens.cfop.Substring(0, 1) == "5" || nfItens.cfop.Substring(0, 1) == "6")
                        {
                            // && binds tighter than ||, so this reads as (not 5929 and not 6929)
                            // or GO. A 5929 CFOP passes only in GO; 5102 passes in any state.
                            if (nfItens.cfop != "5929" && nfItens.cfop != "6929" || UTEIS.UteisEmpresa.Estado == "GO")
                            {
                                String descrANP = GetDescricaoAnp(codANP);
                                _vendaIni[Combustivel]["cProdANP"] = codANP.Trim();
                                _vendaIni[Combustivel]["descANP"] = descrANP.Trim();
                                _vendaIni[Combustivel]["pMixGN"] = "";
                                _vendaIni[Combustivel]["CODIF"] = "";

                                _vendaIni[Combustivel]["qTemp"] = "";
                                // UFCons is always the company's own state. Most other fuel keys
                                // are written empty.
                                _vendaIni[Combustivel]["UFCons"] = UTEIS.UteisEmpresa.Estado;
                                _vendaIni[Combustivel]["pGNi"] = "";
                                _vendaIni[Combustivel]["qBCprod"] = "";
                                _vendaIni[Combustivel]["vAliqProd "] = "";
                                _vendaIni[Combustivel]["vCIDE "] = "";
                                // The Contains check is case-sensitive, so "Diesel" in lowercase
                                // does not get the fixed pBio value.
                                if (nfItens.NomeProduto.Contains("DIESEL") || nfItens.NomeProduto.Contains("GASO"))
                                {
                                    _vendaIni[Combustivel]["pBio"] = "12,0000";
                                }
                                // The encerrante section is written only for CFOP 5656 or 5667,
                                // and always with these fixed pump and meter values.
                                if (nfItens.cfop == "5656" || nfItens.cfop == "5667")
                                {
                                    _vendaIni[Encerrante]["nBico"] = "001";
                                    _vendaIni[Encerrante]["nBomba"] = "001";
                                    _vendaIni[Encerrante]["nTanque"] = "001";

                                    _vendaIni[Encerrante]["vEncIni"] = "1";
                                    _vendaIni[Encerrante]["vEncFin"] = "2";

                                }
                                // For this ANP code, the block overrides uTrib and qTrib set
                                // earlier and adds vUnTrib. For example, weight 13 with quantity 2
                                // gives qTrib 26, and price 78 gives vUnTrib 6. A pesovalue of 0
                                // makes the division throw DivideByZeroException.
                                if (codANP == "210203001")
                                {
                                    _vendaIni[Combustivel]["pGLP"] = "60,00";
                                    _vendaIni[Combustivel]["pGNn"] = "40,00";
                                    _vendaIni[Combustivel]["vPart"] = "10,00";
                                    _vendaIni[Produto]["uTrib"] = "Kg";
                                    _vendaIni[Produto]["qTrib"] = (pesovalue * decimal.Parse(nfItens.quantidade.ToString("N4"))).ToString();
                                    _vendaIni[Produto]["vUnTrib"] = (decimal.Parse((nfItens.preco_venda.ToString("N10"))) / pesovalue).ToString();

                                }

                                // The origin always states the company's UF code with pOrig
                                // 100,0000.
                                _vendaIni[OrigComb]["indImport"] = "";
                                _vendaIni[OrigComb]["cUFOrig"] = UTEIS.UteisEmpresa.CodigoUf.ToString();
                                _vendaIni[OrigComb]["pOrig"] = "100,0000";
                            }
                        }
                    }
                    // The CRT 3 path writes ICMS under CST and carries the item's PIS, COFINS and
                    // IPI values. Any other CRT takes the else path, which writes CSOSN and zeroed
                    // PIS, COFINS and IPI.
                    if (RetornaCRT() == "3")
                    {
                        // Listed CSTs lose their leading zero, so "010" becomes "10". Any unlisted
                        // value, such as "000", falls through to "00".
                        if (nfItens.cst == "010")
                        {
                            _vendaIni[ICMS]["CST"] = "10";
                        }
                        else if (nfItens.cst == "020")
                        {
                            _vendaIni[ICMS]["CST"] = "20";
                        }
                        else if (nfItens.cst == "040")
                        {
                            _vendaIni[ICMS]["CST"] = "40";
                        }
                        else if (nfItens.cst == "041")
                        {
                            _vendaIni[ICMS]["CST"] = "41";
                        }
                        else if (nfItens.cst == "051")
                        {
                            _vendaIni[ICMS]["CST"] = "51";
                        }
                        else if (nfItens.cst == "060")
                        {
                            _vendaIni[ICMS]["CST"] = "60";
                            // For CST 060 in MG, SP or RS, the retained-ST keys get fixed 0,01
                            // values rather than item amounts.
                            if (UTEIS.UteisEmpresa.Estado == "MG" || UTEIS.UteisEmpresa.Estado == "SP" || UTEIS.UteisEmpresa.Estado == "RS")
                            {
                                _vendaIni[ICMS]["vBCSTRet"] = "0,01";
                                _vendaIni[ICMS]["pST"] = "0,0100";
                                _vendaIni[ICMS]["vICMSSubstituto"] = "0,01";
                                _vendaIni[ICMS]["vICMSSTRet"] = "0,01";
                            }
                        }
                        else if (nfItens.cst == "061")
                        {
                            _vendaIni[ICMS]["CST"] = "61";
                            if (UTEIS.UteisEmpresa.Estado == "MG" || UTEIS.UteisEmpresa.Estado == "SP" || UTEIS.UteisEmpresa.Estado == "GO")
                            {
                                _vendaIni[ICMS]["vBCSTRet"] = "0,00";
                                _vendaIni[ICMS]["pST"] = "0,0000";
                                _vendaIni[ICMS]["vICMSSubstituto"] = "0,00";
                                _vendaIni[ICMS]["vICMSSTRet"] = "0,00";
                                // qBCMonoRet is weight times quantity, with the quantity first
                                // rounded through its N4 text. For example, weight 13 and quantity
                                // 2 give 26.
                                _vendaIni[ICMS]["qBCMonoRet"] = (pesovalue * decimal.Parse(nfItens.quantidade.ToString("N4"))).ToString();
                            }
                            // In BA, TotqBCMonoRet adds the raw quantity, which this method does
                            // not reset. vICMSMonoRet takes the item's amount here, whereas the
                            // other CRT path writes 0,00.
                            if (UTEIS.UteisEmpresa.Estado == "BA")
                            {
                                TotqBCMonoRet += nfItens.quantidade;
                                _vendaIni[ICMS]["qBCMonoRet"] = decimal.Parse(nfItens.quantidade.ToString("N4")).ToString();
                                _vendaIni[ICMS]["adRemICMSRet"] = "0,00";
                                _vendaIni[ICMS]["vICMSMonoRet"] = nfItens.valor_icms_monoret.ToString("N2");
                            }
                        }
                        else if (nfItens.cst == "070")
                        {
                            _vendaIni[ICMS]["CST"] = "70";
                            
                        }
                        else if (nfItens.cst == "090")
                        {
                            // GO's cBenef section was already written near the top. Clearing
                            // cbenef again keeps the relief block below from running for this
                            // item.
                            if (UTEIS.UteisEmpresa.Estado == "GO")
                            {
                                nfItens.cbenef = "";                                
                            }
                            _vendaIni[ICMS]["CST"] = "90";                            
                        }
                        else
                        {
                            _vendaIni[ICMS]["CST"] = "00";
                        }
                        // These keys are written for every CST: modBC "3", ModalidadeST and
                        // modBCST "4". The ST values appear twice, in N2 under the older keys and
                        // in N4 under vBCST, pICMSST and vICMSST.
                        _vendaIni[ICMS]["Origem"] = nfItens.orig_N11;
                        _vendaIni[ICMS]["modBC"] = "3";
                        _vendaIni[ICMS]["ValorBase"] = nfItens.base_calc_icms.ToString("N2");
                        _vendaIni[ICMS]["Aliquota"] = nfItens.aliquota_icms_debito.ToString("N2");
                        _vendaIni[ICMS]["Valor"] = nfItens.valor_icms.ToString("N2");
                        _vendaIni[ICMS]["pCredSN"] = "0,00";
                        _vendaIni[ICMS]["vCredICMSSN"] = "0,00";
                        _vendaIni[ICMS]["ModalidadeST"] = "4";
                        _vendaIni[ICMS]["ValorBaseST"] = nfItens.base_calc_icms_st.ToString("N2");
                        _vendaIni[ICMS]["AliquotaST"] = nfItens.aliquota_icms_st_debito.ToString("N2");
                        _vendaIni[ICMS]["ValorST"] = nfItens.valor_icms_st.ToString("N2");
                        _vendaIni[ICMS]["PercentualReducao"] = nfItens.reducao_base_caulculo.ToString("N4");
                        _vendaIni[ICMS]["modBCST"] = "4";
                        _vendaIni[ICMS]["pMVAST"] = nfItens.mva.ToString("N4");
                        _vendaIni[ICMS]["pRedBCST"] = "";
                        _vendaIni[ICMS]["vBCST"] = nfItens.base_calc_icms_st.ToString("N4");
                        _vendaIni[ICMS]["pICMSST"] = nfItens.aliquota_icms_st_debito.ToString("N4");
                        _vendaIni[ICMS]["vICMSST"] = nfItens.valor_icms_st.ToString("N4");

                        // valorICMSDeson is reset per item. It holds the ICMS relief
                        // (desoneração) amount, and it is subtracted in vItem below.
                        valorICMSDeson = 0;
                        // Relief is written only when all of these hold: cbenef is set, the CFOP
                        // begins with 5 but not 52, the CST is 020 or 040, and the relief rate is
                        // positive. A 6xxx CFOP therefore never gets vICMSDeson, even though it
                        // can carry cBenef.
                        if (nfItens.cbenef != "" && nfItens.cfop.Substring(0, 2) != "52" && nfItens.cfop.Substring(0, 1) == "5")
                        {
                            if (nfItens.cst == "020" || nfItens.cst == "040")
                            {
                                if (nfItens.aliquota_icms_desoneracao > 0)
                                {

                                    // The rate is applied to the total minus discount plus
                                    // expenses. For example, rate 7 with total 200, discount 20
                                    // and expenses 10 gives 7 * 190 / 100 = 13.30.
                                    valorICMSDeson = (nfItens.aliquota_icms_desoneracao * (nfItens.valor_total - nfItens.valor_desconto + nfItens.valor_despesas)) / 100;

                                    _vendaIni[ICMS]["vICMSDeson"] = valorICMSDeson.ToString("N2");
                                    _vendaIni[ICMS]["motDesICMS"] = nfItens.motivo_desoneracao;
                                    // This is a running sum across items and invoices, since the
                                    // field is not reset in this method. ArredonaDecimal with 2 is
                                    // applied to each item's amount first.
                                    vTotalValorICMSDeson += UTEIS.UteisForms.ArredonaDecimal(valorICMSDeson, 2);
                                }
                            }
                        }

                        // For CST 051, vICMSOp is base times rate over 100. For example, base 1000
                        // at 18 gives 180,0000. The deferral percent and value come from the item.
                        if ((nfItens.cst == "051"))
                        {
                            decimal vlricmsOp = (nfItens.base_calc_icms * nfItens.aliquota_icms_debito) / 100;
                            _vendaIni[ICMS]["vICMSOp"] = vlricmsOp.ToString("N4");
                            _vendaIni[ICMS]["pDif"] = nfItens.percentual_diferimento_icms.ToString("N4");
                            _vendaIni[ICMS]["vICMSDif"] = nfItens.valor_diferimento_icms.ToString("N4");
                        }

                        // The FCP base is total minus discount. MostrarFCP1 is only ever set to
                        // true here, never back to false.
                        if ((nfItens.valor_fcp > 0))
                        {
                            MostrarFCP1 = true;
                            _vendaIni[ICMS]["vBCFCP"] = (nfItens.valor_total - nfItens.valor_desconto).ToString("N2");
                            _vendaIni[ICMS]["pFCP"] = nfItens.aliquota_FCP.ToString("N2");
                            _vendaIni[ICMS]["vFCP"] = nfItens.valor_fcp.ToString("N2");
                        }
                        else
                        {
                            _vendaIni[ICMS]["vBCFCP"] = "0,00";
                        }

                        // FCP ST keys are written only for a positive base. Otherwise these keys
                        // are not set for the item.
                        if ((nfItens.base_FCP_ST > 0))
                        {
                            _vendaIni[ICMS]["vBCFCPST"] = nfItens.base_FCP_ST.ToString("N2");
                            _vendaIni[ICMS]["pFCPST"] = nfItens.aliquota_FCP_ST.ToString("N2");
                            _vendaIni[ICMS]["vFCPST"] = nfItens.valor_FCP_ST.ToString("N2");
                        }

                        _vendaIni[PIS]["CST"] = cstPisCofins;
                        _vendaIni[PIS]["ValorBase"] = nfItens.base_pis.ToString("N2");
                        _vendaIni[PIS]["Aliquota"] = nfItens.aliquota_pis.ToString("N2");
                        _vendaIni[PIS]["Valor"] = nfItens.valor_pis.ToString("N2");
                        _vendaIni[COFINS]["CST"] = cstPisCofins;
                        _vendaIni[COFINS]["ValorBase"] = nfItens.base_cofins.ToString("N2");
                        _vendaIni[COFINS]["Aliquota"] = nfItens.aliquota_cofins.ToString("N2");
                        _vendaIni[COFINS]["Valor"] = nfItens.valor_cofins.ToString("N2");
                        // For modelo 55 with a CFOP not beginning with 1 or 2, the IPI defaults to
                        // CST 99 with cEnq 999. It is upgraded to CST 50 when the item has an IPI
                        // percentage. Entries and other models get CST 53 with zeros.
                        if (rmNotaFiscal.modelo == "55")
                        {
                            if (nfItens.cfop.Substring(0, 1) != "1" && nfItens.cfop.Substring(0, 1) != "2")
                            {
                                _vendaIni[IPI]["CST"] = "99";
                                _vendaIni[IPI]["clEnq"] = "";
                                _vendaIni[IPI]["CNPJProd"] = "";
                                _vendaIni[IPI]["cSelo"] = "";
                                _vendaIni[IPI]["qSelo"] = "";
                                _vendaIni[IPI]["cEnq"] = "999";
                                _vendaIni[IPI]["vBC"] = "";
                                if (nfItens.percentual_ipi > 0)
                                {
                                    _vendaIni[IPI]["CST"] = "50";
                                    _vendaIni[IPI]["cEnq"] = "999";
                                    // The IPI base reuses the item's ICMS base, and pIPI is
                                    // rounded to four places by ArredonaDecimal.
                                    _vendaIni[IPI]["vBC"] = nfItens.base_calc_icms.ToString("N2");
                                    _vendaIni[IPI]["pIPI"] = UTEIS.UteisForms.ArredonaDecimal(nfItens.percentual_ipi, 4).ToString("N4");
                                    _vendaIni[IPI]["vIPI"] = nfItens.valor_ipi.ToString("N2");
                                }
                                else
                                {
                                    // Without a percentage, the IPI is reported per unit. The
                                    // quantity is the literal "1.0000" and the unit value equals
                                    // the item's IPI value.
                                    _vendaIni[IPI]["qUnid"] = "1.0000";
                                    _vendaIni[IPI]["vUnid"] = nfItens.valor_ipi.ToString("N2");
                                    _vendaIni[IPI]["pIPI"] = "";
                                    _vendaIni[IPI]["vIPI"] = nfItens.valor_ipi.ToString("N2");
                                }
                                // Under the same return condition that wrote pDevol/vIPIDevol
                                // earlier, the IPI values are zeroed here.
                                if (rmNotaFiscal.finNFe == "4" && POJOS.ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "1")
                                {
                                    _vendaIni[IPI]["vUnid"] = "0,00";
                                    _vendaIni[IPI]["pIPI"] = "";
                                    _vendaIni[IPI]["vIPI"] = "0,00";
                                }
                            }
                            else
                            {
                                _vendaIni[IPI]["CST"] = "53";
                                _vendaIni[IPI]["ValorBase"] = "0,00";
                                _vendaIni[IPI]["Aliquota"] = "0,00";
                                _vendaIni[IPI]["Valor"] = "0,00";
                            }
                        }
                        else
                        {
                            _vendaIni[IPI]["CST"] = "53";
                            _vendaIni[IPI]["ValorBase"] = "0,00";
                            _vendaIni[IPI]["Aliquota"] = "0,00";
                            _vendaIni[IPI]["Valor"] = "0,00";

                        }                       
                        // Reset to "N" for each CRT 3 item, so after the loop it holds only the
                        // last such item's result.
                        PartilhaICMS = "N";                                              
                     
                        // The interstate destination group needs both an FCP rate and a
                        // destination ICMS value. The base is total minus discount, the same
                        // figure as vBCFCP.
                        if (nfItens.aliquota_FCP > 0 && nfItens.valor_icms_dest > 0)
                        {
                            MostrarFCP2 = true;
                            // The configured interstate rate is converted and rounded to two
                            // places before writing. An unconvertible value throws.
                            decimal aliquoainterEstadual = Convert.ToDecimal(POJOS.ConfiguracaoSistema.AliquotaInterEstadual);
                            _vendaIni[IcmsUFDest]["vBCUFDest"] = (nfItens.valor_total - nfItens.valor_desconto).ToString("N2");
                            _vendaIni[IcmsUFDest]["pICMSUFDest"] = nfItens.aliquota_icms_dest.ToString("N2");
                            _vendaIni[IcmsUFDest]["pICMSInter"] = Math.Round(aliquoainterEstadual, 2).ToString("N2");
                            _vendaIni[IcmsUFDest]["pICMSInterPart"] = nfItens.pICMSInterPart.ToString("N2");
                            _vendaIni[IcmsUFDest]["vICMSUFDest"] = nfItens.valor_icms_dest.ToString("N2");
                            _vendaIni[IcmsUFDest]["vICMSUFRemet"] = nfItens.valor_icms_rem.ToString("N2");
                            _vendaIni[IcmsUFDest]["pFCPUFDest"] = nfItens.aliquota_FCP.ToString("N2");
                            _vendaIni[IcmsUFDest]["vFCPUFDest"] = nfItens.vFCPUFDest.ToString("N2");
                            _vendaIni[IcmsUFDest]["vBCFCPUFDest"] = (nfItens.valor_total - nfItens.valor_desconto).ToString("N2");
                            PartilhaICMS = "S";
                        }

                        // vItem sums total, freight, expenses, PIS, COFINS, IBS, CBS and IS, minus
                        // discount and relief. For example, 100 - 5 + 10 + 3 + 0.65 + 0.10 + 0.90
                        // = 109.65.
                        if (POJOS.ConfiguracaoSistema.reforma_tributaria_habilitar == "S" && RetornaCRT() == "3")
                        {
                            _vendaIni[Produto]["indBemMovelUsado"] = "";
                            decimal valorTemp = nfItens.valor_total
                                - (nfItens.valor_desconto + valorICMSDeson)
                                + nfItens.valor_frete
                                + nfItens.valor_despesas
                                + nfItens.valor_cofins
                                + nfItens.valor_pis
                                + nfItens.ibs_valor
                                + nfItens.cbs_valor
                                + nfItens.is_valor
                                ;
                            _vendaIni[Produto]["vItem"] = valorTemp.ToString("N2");
                            // Adding the N2 text converted back makes vTotNf equal the sum of the
                            // printed vItem values. An item of 109.654 contributes 109.65. Both
                            // conversions use the current culture.
                            vTotNf += Convert.ToDecimal(valorTemp.ToString("N2"));
                        }

                    }
                    else
                    {
                        // CSOSN mapping. For CST 040: RJ, GO and SP get 300 and CE gets 102. Any
                        // other state uses LocalizarCSOSN, falling back to 103 when that returns
                        // empty.
                        if (nfItens.cst == "040")
                        {
                            if (UTEIS.UteisEmpresa.Estado == "RJ" || UTEIS.UteisEmpresa.Estado == "GO" || UTEIS.UteisEmpresa.Estado == "SP")
                            {
                                _vendaIni[ICMS]["CSOSN"] = "300";
                            }
                            else
                            {
                                if (UTEIS.UteisEmpresa.Estado == "CE")
                                {
                                    _vendaIni[ICMS]["CSOSN"] = "102";
                                }
                                else
                                {
                                    var cso = LocalizarCSOSN(nfItens.cst);
                                    if (cso != "")
                                    {
                                        _vendaIni[ICMS]["CSOSN"] = cso;
                                    }
                                    else
                                    {
                                        _vendaIni[ICMS]["CSOSN"] = "103";
                                    }
                                }
                            }
                        }
                        else if (nfItens.cst == "041")
                        {
                            _vendaIni[ICMS]["CSOSN"] = "300";
                        }
                        else if (nfItens.cst == "051")
                        {
                            _vendaIni[ICMS]["CSOSN"] = "900";
                        }

                        else if (nfItens.cst == "060")
                        {
                            // CST 060 gets CSOSN 500. MG, SP and PR also get the fixed 0,01
                            // retained-ST values.
                            _vendaIni[ICMS]["CSOSN"] = "500";
                            if (UTEIS.UteisEmpresa.Estado == "MG" || UTEIS.UteisEmpresa.Estado == "SP")
                            {
                                _vendaIni[ICMS]["vBCSTRet"] = "0,01";
                                _vendaIni[ICMS]["pST"] = "0,0100";
                                _vendaIni[ICMS]["vICMSSubstituto"] = "0,01";
                                _vendaIni[ICMS]["vICMSSTRet"] = "0,01";
                            }
                            if (UTEIS.UteisEmpresa.Estado == "PR")
                            {
                                _vendaIni[ICMS]["vBCSTRet"] = "0,01";
                                _vendaIni[ICMS]["pST"] = "0,0100";
                                _vendaIni[ICMS]["vICMSSubstituto"] = "0,01";
                                _vendaIni[ICMS]["vICMSSTRet"] = "0,01";
                            }
                        }
                        else if (nfItens.cst == "061")
                        {
                            // In GO, CST 061 writes CSOSN 500. In every other state it writes the
                            // CST key with "61" instead, and no CSOSN is written for this item.
                            if (UTEIS.UteisEmpresa.Estado == "GO")
                            {
                                _vendaIni[ICMS]["CSOSN"] = "500";
                            }
                            else
                            {
                                _vendaIni[ICMS]["CST"] = "61";
                            }
                            if (UTEIS.UteisEmpresa.Estado == "MG" || UTEIS.UteisEmpresa.Estado == "SP" || UTEIS.UteisEmpresa.Estado == "GO")
                            {
                                _vendaIni[ICMS]["vBCSTRet"] = "0,00";
                                _vendaIni[ICMS]["pST"] = "0,0000";
                                _vendaIni[ICMS]["vICMSSubstituto"] = "0,00";
                                _vendaIni[ICMS]["vICMSSTRet"] = "0,00";
                                _vendaIni[ICMS]["qBCMonoRet"] = (pesovalue * decimal.Parse(nfItens.quantidade.ToString("N4"))).ToString();
                            }
                            if (UTEIS.UteisEmpresa.Estado == "BA")
                            {
                                TotqBCMonoRet += nfItens.quantidade;
                                _vendaIni[ICMS]["qBCMonoRet"] = decimal.Parse(nfItens.quantidade.ToString("N4")).ToString();
                                _vendaIni[ICMS]["adRemICMSRet"] = "0,00";
                                // In BA, vICMSMonoRet is a fixed 0,00 on this path, while the
                                // quantity is still added to TotqBCMonoRet.
                                _vendaIni[ICMS]["vICMSMonoRet"] = "0,00";
                            }
                        }
                        else if (nfItens.cst == "010")
                        {
                            _vendaIni[ICMS]["CSOSN"] = "201";
                        }
                        else if (nfItens.cst == "090")
                        {
                            _vendaIni[ICMS]["CSOSN"] = "900";
                        }
                        else if (rmNotaFiscal.modelo == "55" && rmNotaFiscal.indFinal == "0")
                        {
                            if (POJOS.ConfiguracaoSistema.AliquotaICMSSimplesNacional > 0)
                            {
                                _vendaIni[ICMS]["CSOSN"] = "101";
                                vBaseICMSSimples = vBaseICMSSimples + (nfItens.valor_total + nfItens.valor_despesas) - nfItens.valor_desconto;
                            }
                            else
                            {
                                _vendaIni[ICMS]["CSOSN"] = "102";
                            }
                        }
                        else
                        {
                            // Every remaining item, including NFC-e and final-consumer notes with
                            // an unlisted CST, gets CSOSN 102.
                            _vendaIni[ICMS]["CSOSN"] = "102";
                        }

                        _vendaIni[ICMS]["Origem"] = nfItens.orig_N11;
                        _vendaIni[ICMS]["modBC"] = "3";
                        _vendaIni[ICMS]["ValorBase"] = nfItens.base_calc_icms.ToString("N2");
                        _vendaIni[ICMS]["Aliquota"] = nfItens.aliquota_icms_debito.ToString("N2");
                        _vendaIni[ICMS]["Valor"] = nfItens.valor_icms.ToString("N2");
                        _vendaIni[ICMS]["pCredSN"] = "0,00";
                        _vendaIni[ICMS]["vCredICMSSN"] = "0,00";
                        _vendaIni[ICMS]["ModalidadeST"] = "4";
                        _vendaIni[ICMS]["ValorBaseST"] = nfItens.base_calc_icms_st.ToString("N2");
                        _vendaIni[ICMS]["AliquotaST"] = nfItens.aliquota_icms_st_debito.ToString("N2");
                        _vendaIni[ICMS]["ValorST"] = nfItens.valor_icms_st.ToString("N2");

                        // PercentualReducao is N2 on this path but N4 on the CRT 3 path. Without a
                        // reduction it is written as 0,00.
                        if (nfItens.reducao_base_caulculo > 0)
                        {
                            _vendaIni[ICMS]["PercentualReducao"] = nfItens.reducao_base_caulculo.ToString("N2");
                        }
                        else
                        {
                            _vendaIni[ICMS]["PercentualReducao"] = "0,00";
                        }
                        _vendaIni[ICMS]["modBCST"] = "4";
                        _vendaIni[ICMS]["pMVAST"] = nfItens.mva.ToString("N4");
                        _vendaIni[ICMS]["pRedBCST"] = "";
                        _vendaIni[ICMS]["vBCST"] = nfItens.base_calc_icms_st.ToString("N4");
                        _vendaIni[ICMS]["pICMSST"] = nfItens.aliquota_icms_st_debito.ToString("N4");
                        _vendaIni[ICMS]["vICMSST"] = nfItens.valor_icms_st.ToString("N4");

                        if ((nfItens.valor_fcp > 0))
                        {

                            _vendaIni[ICMS]["vBCFCP"] = (nfItens.valor_total - nfItens.valor_desconto).ToString("N2");
                            _vendaIni[ICMS]["pFCP"] = nfItens.aliquota_FCP.ToString("N2");
                            _vendaIni[ICMS]["vFCP"] = nfItens.valor_fcp.ToString("N2");
                        }
                        else
                        {
                            _vendaIni[ICMS]["vBCFCP"] = "0,00";
                        }

                        if ((nfItens.base_FCP_ST > 0))
                        {
                            _vendaIni[ICMS]["vBCFCPST"] = nfItens.base_FCP_ST.ToString("N2");
                            _vendaIni[ICMS]["pFCPST"] = nfItens.aliquota_FCP_ST.ToString("N2");
                            _vendaIni[ICMS]["vFCPST "] = nfItens.valor_FCP_ST.ToString("N2");
                        }

                        // PIS and COFINS keep the item's CST but always carry zero base, rate and
                        // value here. The IPI is always CST 53 with zeros on this path.
                        _vendaIni[PIS]["CST"] = nfItens.cst_pis_cofins;
                        _vendaIni[PIS]["ValorBase"] = "0,00";
                        _vendaIni[PIS]["Aliquota"] = "0,00";
                        _vendaIni[PIS]["Valor"] = "0,00";
                        _vendaIni[COFINS]["CST"] = nfItens.cst_pis_cofins;
                        _vendaIni[COFINS]["ValorBase"] = "0,00";
                        _vendaIni[COFINS]["Aliquota"] = "0,00";
                        _vendaIni[COFINS]["Valor"] = "0,00";
                        _vendaIni[IPI]["CST"] = "53";
                        _vendaIni[IPI]["ValorBase"] = "0,00";
                        _vendaIni[IPI]["Aliquota"] = "0,00";
                        _vendaIni[IPI]["Valor"] = "0,00";

                    }
                    // Incremented at the end of every iteration with no early continue, so each
                    // item read takes exactly one section number.
                    item += 1;
                }
                // Leaving the using block here disposes the connection once all items have been
                // written.
                return;
            }
        }
    }
}
