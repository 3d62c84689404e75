// Stand-in for the fiscal library's MDF-e class (ACBrLib.MDFe): only its configuration is used,
// which ACBrLibBase keeps.
using ACBrLib.Core;

namespace ACBrLib.MDFe
{
    public class ACBrMDFe : ACBrLibBase
    {
        public ACBrMDFe(string eArqConfig, string eChaveCrypt) : base(eArqConfig, eChaveCrypt) { }
    }
}
