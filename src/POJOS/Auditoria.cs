/*
 * Plain data holder for one audit entry: user id, timestamp, form name, operation and description,
 * with no logic.
 */
using System;
namespace POJOS
{
    /// <summary>
    /// Registro de auditoria (tabela auditoria).
    /// </summary>
    public class Auditoria
    {
        public int usuario_id { get; set; }
        public DateTime data_cadastro { get; set; }
        public string nome_form { get; set; }
        public string operacao { get; set; }
        public string descricao { get; set; }
    }
}
