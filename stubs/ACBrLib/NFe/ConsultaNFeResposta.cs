// Stand-in for the fiscal library's answer to an NF-e query (ACBrLib.NFe); it reads as its INI text.
namespace ACBrLib.NFe
{
    public class ConsultaNFeResposta
    {
        public ConsultaNFeResposta(string resposta) { Resposta = resposta; }

        public string Resposta { get; }

        public static implicit operator string(ConsultaNFeResposta r) => r?.Resposta;
    }
}
