// Stand-in for the fiscal library's choice of HTTP library (ACBrLib.Core.DFe).
namespace ACBrLib.Core.DFe
{
    public enum SSLHttpLib
    {
        httpNone,
        httpWinINet,
        httpWinHttp,
        httpOpenSSL,
        httpIndy
    }
}
