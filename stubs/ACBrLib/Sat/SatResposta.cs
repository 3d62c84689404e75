// Stand-in for the answer of the fiscal library's SAT calls (ConsultarSAT, CriarEnviarCFe, CancelarCFe):
// the INI text of the answer plus the two values the callers read directly.
using ACBrLib.Core;

namespace ACBrLib.Sat
{
    public class SatResposta
    {
        /// <summary>Builds the answer: one section ([ENVIO] or [CANCELAMENTO]) with CodigoDeRetorno, Resultado and Arquivo.</summary>
        internal SatResposta(string secao, int codigo, string resultado, string arquivo)
        {
            CodigoDeRetorno = codigo;
            Arquivo = arquivo;
            var ini = new ACBrIniFile();
            ini[secao]["CodigoDeRetorno"] = codigo.ToString();
            ini[secao]["Resultado"] = resultado;
            ini[secao]["Arquivo"] = arquivo;
            Resposta = ini.ToString();
        }

        /// <summary>The answer as INI text.</summary>
        public string Resposta { get; }

        public int CodigoDeRetorno { get; }

        /// <summary>Full path of the XML the device wrote ("" when it wrote none).</summary>
        public string Arquivo { get; }
    }
}
