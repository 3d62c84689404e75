/*
 * Holds a company bank account's agency, account and check digits together with the settings used
 * to build boletos and CNAB files. It is a plain data holder with no logic.
 */
namespace POJOS
{
    /// <summary>
    /// Conta bancária da empresa com os dados de boleto e CNAB (tabela conta_bancaria).
    /// </summary>
    public class ContaBancaria
    {
        public int CNAB { get; set; }
        public string agencia { get; set; }
        public int baixar_boleto_dias { get; set; }
        /// <summary>
        /// The folder paths for remittance and return files are plain strings, and nothing here
        /// checks that they exist.
        /// </summary>
        public string caminho_remessa { get; set; }
        public string caminho_retorno { get; set; }
        public string carteira { get; set; }
        public string codbanco { get; set; }
        public string codigo_cedente { get; set; }
        public string codigo_transmissao { get; set; }
        public string convenio { get; set; }
        public int dias_protestar { get; set; }
        public string digito_agencia { get; set; }
        public string digito_cedente { get; set; }
        public string digito_conta { get; set; }
        public int digito_inicial_nosso_numero { get; set; }
        /// <summary>
        /// The six instruction lines are separate properties rather than a list, so code that
        /// prints them must name each one.
        /// </summary>
        public string instrucao_1 { get; set; }
        public string instrucao_2 { get; set; }
        public string instrucao_3 { get; set; }
        public string instrucao_4 { get; set; }
        public string instrucao_5 { get; set; }
        public string instrucao_6 { get; set; }
        public int layout_boleto { get; set; }
        public string numero_conta { get; set; }
        /// <summary>
        /// Kept as an int, the same type RemessaEnviadaDAO writes to
        /// remessa_enviada.numero_remessa.
        /// </summary>
        public int numero_remessa { get; set; }
        public decimal percentual_desconto { get; set; }
        public decimal percentual_juros_mora { get; set; }
        public int quantidade_dias_desconto { get; set; }
        public int quantidade_dias_multa { get; set; }
        public decimal valor_multa { get; set; }
        public string variacao_carteira { get; set; }
    }
}
