// Stand-in for the fiscal library's CT-e class (ACBrLib.CTe): only its configuration is used,
// which ACBrLibBase keeps.
using ACBrLib.Core;

namespace ACBrLib.CTe
{
    public class ACBrCTe : ACBrLibBase
    {
        public ACBrCTe(string eArqConfig, string eChaveCrypt) : base(eArqConfig, eChaveCrypt) { }
    }
}
