// Stand-in for the fiscal library's answer to a receipt query and to the distribution of documents
// (ACBrLib.NFe): the INI text of the answer.
namespace ACBrLib.NFe
{
    public class DFeResposta
    {
        public DFeResposta(string resposta) { Resposta = resposta; }

        public string Resposta { get; }
    }
}
