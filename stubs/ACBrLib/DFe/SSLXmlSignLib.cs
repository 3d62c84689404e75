// Stand-in for the fiscal library's choice of XML signing library (ACBrLib.Core.DFe).
namespace ACBrLib.Core.DFe
{
    public enum SSLXmlSignLib
    {
        xsNone,
        xsXmlSec,
        xsMsXml,
        xsMsXmlCapicom,
        xsLibXml2
    }
}
