/*
 * Plain data holder for one payment or receipt row: id, type, date, amount, company id and a note.
 */
using System;
namespace POJOS
{
    /// <summary>
    /// Pagamento/recebimento (tabela pagamento).
    /// </summary>
    public class Pagamento
    {
        public int IdPagamento { get; set; }
        public string Tipo { get; set; }
        public DateTime DataPagamento { get; set; }
        public decimal Valor { get; set; }
        public int IdEmpresa { get; set; }
        public string Observacao { get; set; }
    }
}
