using ACBrLib.Boleto;
using ACBrLib.NFe;
using ACBrLib.Sat;

namespace ACBrConfig
{
    /// <summary>The long-lived library instances the ERP keeps for printing.</summary>
    public static class CarregaLibsImpressao
    {
        public static ACBrNFe ACBrNFe_imp = new ACBrNFe("", "");
        public static ACBrSat ACBrSAT_imp = new ACBrSat("", "");
        public static ACBrBoleto boleto_imp = new ACBrBoleto("", "");
    }
}
