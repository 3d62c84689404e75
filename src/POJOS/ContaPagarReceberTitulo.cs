/*
 * Flattens one title with its payer's name, CPF, address and email into a single object, one for
 * each boleto to print, with no logic.
 */
using System;
namespace POJOS
{
    /// <summary>
    /// Título a imprimir em boleto, com os dados do sacado (resultado de ContaPagarReceberDAO.TitulosSemImpressao).
    /// </summary>
    public class ContaPagarReceberTitulo
    {
        public int conta_pagar_receber_id { get; set; }
        public DateTime data_vencimento { get; set; }
        public decimal valor { get; set; }
        public string numero_documento { get; set; }
        public string nome_pessoa { get; set; }
        /// <summary>
        /// Named cpf but plain text. Nothing here checks its format or length.
        /// </summary>
        public string cpf { get; set; }
        public string logradouro { get; set; }
        public string numero { get; set; }
        public string bairro { get; set; }
        public string cidade { get; set; }
        public string estado { get; set; }
        public string cep { get; set; }
        public string email { get; set; }
    }
}
