// Stand-in for the fiscal library's answer to NF-e sending (ACBrLib.Core.DFe): the INI text of the
// answer and its sending part (status and reason).
namespace ACBrLib.Core.DFe
{
    public class EnvioRetornoResposta
    {
        public EnvioRetornoResposta(string resposta, EnvioResposta envio)
        {
            Resposta = resposta;
            Envio = envio;
        }

        /// <summary>The whole answer as INI text.</summary>
        public string Resposta { get; }

        public EnvioResposta Envio { get; }
    }
}
