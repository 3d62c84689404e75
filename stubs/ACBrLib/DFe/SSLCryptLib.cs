// Stand-in for the fiscal library's choice of cryptography library (ACBrLib.Core.DFe).
namespace ACBrLib.Core.DFe
{
    public enum SSLCryptLib
    {
        cryNone,
        cryOpenSSL,
        cryCapicom,
        cryWinCrypt
    }
}
