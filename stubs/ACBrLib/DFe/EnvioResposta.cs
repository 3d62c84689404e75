// Stand-in for the fiscal library's sending part of an answer (ACBrLib.Core.DFe).
namespace ACBrLib.Core.DFe
{
    public class EnvioResposta
    {
        public EnvioResposta(int cStat, string xMotivo)
        {
            CStat = cStat;
            XMotivo = xMotivo;
        }

        public int CStat { get; }

        public string XMotivo { get; }
    }
}
