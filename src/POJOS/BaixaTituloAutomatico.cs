/*
 * Holds one settlement entry read from a bank return file, identified by IdBoleto and NossoNumero,
 * with the amounts paid and the occurrence text.
 */
namespace POJOS
{
    /// <summary>
    /// Linha lida do arquivo de retorno do banco (não é tabela).
    /// </summary>
    public class BaixaTituloAutomatico
    {
        public int IdBoleto { get; set; }
        public string sacadoNome { get; set; }
        public string sacadoCNPJCPF { get; set; }
        public string NossoNumero { get; set; }
        public string NumeroDocumento { get; set; }
        /// <summary>
        /// Both dates stay as the text read from the file, so whoever compares or stores them must
        /// parse them first.
        /// </summary>
        public string DataVencimento { get; set; }
        public string DataCredito { get; set; }
        public decimal ValorDocumento { get; set; }
        public decimal ValorRecebido { get; set; }
        public decimal ValorDesconto { get; set; }
        public decimal ValorJuros { get; set; }
        public string DescricaoTipoOcorrencia { get; set; }
        public string MotivoRejeicao { get; set; }
    }
}
