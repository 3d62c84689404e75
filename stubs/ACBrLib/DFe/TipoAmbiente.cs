// Stand-in for the fiscal library's environment setting (ACBrLib.Core.DFe): production or homologation.
namespace ACBrLib.Core.DFe
{
    public enum TipoAmbiente
    {
        Producao,
        Homologacao
    }
}
