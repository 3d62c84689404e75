/*
 * Copies the invoice totals from rmNotaFiscal and from several fields of this class into the
 * "Total" section of _vendaIni, each written as a two-decimal string. When the tax-reform setting
 * is on and RetornaCRT() returns "3", it also fills the IS, IBS/CBS and monophase sections. It
 * reads vTotalValorICMSDeson, TotqBCMonoRet, vTotNf, vIBSMono and vCBSMono as they stand when
 * called, and sets TotalIpiDevol as a side result.
 */
using ACBrLib.Core;
using POJOS;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        private void DadosDoTotalizador()
        {
            // These section names are used only inside the reform block at the end.
            var secaoIS = "ISTot";
            var secaoIBSCBS = "IBSCBSTot";
            var secaoIBS = "gIBS";
            var secaoIBSUF = "gIBSUFTot";
            var secaoIBSMun = "gIBSMunTot";
            var secaoCBS = "gCBSTot";
            var secaoMono = "gMono";

            // "N2" uses the current culture's separators and two decimals, so 1234.5 becomes
            // "1.234,50" under a Brazilian culture.
            _vendaIni["Total"]["vBC"] = rmNotaFiscal.base_icms.ToString("N2");
            _vendaIni["Total"]["vICMS"] = rmNotaFiscal.valor_icms.ToString("N2");
            _vendaIni["Total"]["vICMSDeson"] = vTotalValorICMSDeson.ToString("N2");
            _vendaIni["Total"]["vBCST"] = rmNotaFiscal.base_icms_st.ToString("N2"); ;
            _vendaIni["Total"]["vST"] = rmNotaFiscal.valor_icms_st.ToString("N2");
            _vendaIni["Total"]["vProd"] = rmNotaFiscal.valor_produtos.ToString("N2");
            _vendaIni["Total"]["vFrete"] = rmNotaFiscal.valor_frete.ToString("N2");
            _vendaIni["Total"]["vSeg"] = rmNotaFiscal.valor_seguro.ToString("N2");
            _vendaIni["Total"]["vDesc"] = rmNotaFiscal.valor_desconto.ToString("N2");
            // No item carries an import tax (II) group, so its total is zero.
            _vendaIni["Total"]["vII"] = "0,00";

            // When finNFe is "4", the IPI amount goes to exactly one of vIPI or vIPIDevol, chosen
            // by configura_IPI_ou_IPIDevol. If that setting is neither "0" nor "1", neither key is
            // written and TotalIpiDevol keeps its earlier value.
            if (rmNotaFiscal.finNFe == "4")
            {
                if (POJOS.ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "0")
                {
                    _vendaIni["Total"]["vIPI"] = rmNotaFiscal.valor_ipi.ToString("N2");
                    _vendaIni["Total"]["vIPIDevol"] = "0,00";
                    TotalIpiDevol = 0;
                }
                else if (POJOS.ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "1")
                {
                    _vendaIni["Total"]["vIPI"] = "0,00";
                    _vendaIni["Total"]["vIPIDevol"] = rmNotaFiscal.valor_ipi.ToString("N2");
                    // TotalIpiDevol mirrors the amount placed in vIPIDevol, so the other branches
                    // set it to zero.
                    TotalIpiDevol = rmNotaFiscal.valor_ipi;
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
            // vTotTrib is written as an empty string, not a number.
            _vendaIni["Total"]["vTotTrib"] = "";
            _vendaIni["Total"]["vFCP"] = rmNotaFiscal.valor_fcp.ToString("N2"); ;
            _vendaIni["Total"]["vFCPST"] = rmNotaFiscal.valor_fcp_st.ToString("N2"); ;
            _vendaIni["Total"]["vFCPSTRet"] = "0.00"; ;

            // Both flags write vFCPUFDest with the same FCPUFDest value. Because the second block
            // runs last, MostrarFCP2 being true sets it even when MostrarFCP1 is false.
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
            // The retained monophase base comes from the TotqBCMonoRet field, while its value
            // comes from rmNotaFiscal.
            _vendaIni["Total"]["qBCMonoRet"] = TotqBCMonoRet.ToString("N2");
            _vendaIni["Total"]["vICMSMonoRet"] = rmNotaFiscal.valor_icms_monoret.ToString("N2");

            // These groups and vNFTot are written only when the setting is exactly "S" and
            // RetornaCRT() returns "3". Otherwise they are left untouched.
            if (POJOS.ConfiguracaoSistema.reforma_tributaria_habilitar == "S" && RetornaCRT() == "3")
            {
                _vendaIni["Total"]["vNFTot"] = vTotNf.ToString("N2");
                _vendaIni[secaoIS]["vIS"] = rmNotaFiscal.is_total_valor.ToString("N2");
                _vendaIni[secaoIBSCBS]["vBCIBSCBS"] = rmNotaFiscal.cbs_ibs_total_base.ToString("N2");
                _vendaIni[secaoIBS]["vIBS"] = rmNotaFiscal.ibs_total_valor.ToString("N2");
                _vendaIni[secaoIBS]["vCredPres"] = rmNotaFiscal.ibs_total_credito.ToString("N2");
                _vendaIni[secaoIBS]["vCredPresCondSus"] = 0.ToString("N2");
                _vendaIni[secaoIBSUF]["vDif"] = rmNotaFiscal.ibs_total_diferimento_uf.ToString("N2");
                _vendaIni[secaoIBSUF]["vDevTrib"] = rmNotaFiscal.ibs_total_dev_tributos_uf.ToString("N2");
                // The whole IBS total is reported as the state share: vIBSUF repeats
                // ibs_total_valor, and the municipal group below is fixed at zero.
                _vendaIni[secaoIBSUF]["vIBSUF"] = rmNotaFiscal.ibs_total_valor.ToString("N2");
                _vendaIni[secaoIBSMun]["vDif"] = 0.ToString("N2");
                _vendaIni[secaoIBSMun]["vDevTrib"] = 0.ToString("N2");
                _vendaIni[secaoIBSMun]["vIBSMun"] = 0.ToString("N2");
                _vendaIni[secaoCBS]["vDif"] = rmNotaFiscal.cbs_total_diferimento.ToString("N2");
                _vendaIni[secaoCBS]["vDevTrib"] = rmNotaFiscal.cbs_total_dev_tributos.ToString("N2");
                _vendaIni[secaoCBS]["vCBS"] = rmNotaFiscal.cbs_total_valor.ToString("N2");
                _vendaIni[secaoCBS]["vCredPres"] = rmNotaFiscal.cbs_total_credito.ToString("N2");
                _vendaIni[secaoCBS]["vCredPresCondSus"] = 0.ToString("N2");
                // The monophase IBS and CBS totals come from fields of this class. The retention
                // and retained amounts after them are fixed at zero.
                _vendaIni[secaoMono]["vIBSMono"] = vIBSMono.ToString("N2");
                _vendaIni[secaoMono]["vCBSMono"] = vCBSMono.ToString("N2");
                _vendaIni[secaoMono]["vIBSMonoReten"] = 0.ToString("N2");
                _vendaIni[secaoMono]["vCBSMonoReten"] = 0.ToString("N2");
                _vendaIni[secaoMono]["vIBSMonoRet"] = 0.ToString("N2");
                _vendaIni[secaoMono]["vCBSMonoRet"] = 0.ToString("N2");
            }
        }
    }
}
