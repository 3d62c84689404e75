// Stand-in for the fiscal library's configuration sessions (ACBrLib.Core).
namespace ACBrLib.Core
{
    public enum ACBrSessao
    {
        Principal, NFe, DFe, DANFE, DANFENFe, DANFENFCe, Email, EmitenteNFe, CTe, MDFe,
        BoletoCedenteConfig, BoletoBancoConfig, BoletoConfig, Arquivos
    }
}
