/*
 * Inserts a movement entry into conta_movimentacao inside the caller's transaction, on a
 * connection the caller owns. Each column takes the POJO property of the same name. Only the two
 * date properties are turned into DBNull when they are null; every other value is sent as it is.
 * The same POJO is returned, without any generated id.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DAO
{
    /// <summary>
    /// Tabela conta_movimentacao: lançamentos de crédito/débito nas contas.
    /// </summary>
    public class ContaMovimentacaoDAO
    {
        private readonly SqlConnection conexao;

        public ContaMovimentacaoDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        public POJOS.ContaMovimentacao InserirRegistro(POJOS.ContaMovimentacao registro, SqlTransaction tran)
        {
            string varSql = "INSERT INTO conta_movimentacao (plano_conta_id, conta_bancaria_id, pagamento_id, centro_receita_id, " +
                            "       centro_custo_id, data_lancamento, valor_credito, observacao, historico_id, usuario_cadastro_id, " +
                            "       conta_pagar_receber_id, nf_entrada_id, nf_saida_id, data_competencia, " +
                            "       conta_movimentacao_transferencia_id, empresa_id, forma_pagamento_id) " +
                            "VALUES (@plano_conta_id, @conta_bancaria_id, @pagamento_id, @centro_receita_id, " +
                            "       @centro_custo_id, @data_lancamento, @valor_credito, @observacao, @historico_id, @usuario_cadastro_id, " +
                            "       @conta_pagar_receber_id, @nf_entrada_id, @nf_saida_id, @data_competencia, " +
                            "       @conta_movimentacao_transferencia_id, @empresa_id, @forma_pagamento_id)";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                // The ids get no DBNull mapping, so a property holding 0 is written as 0, not as
                // NULL.
                cmd.Parameters.Add("@plano_conta_id", SqlDbType.Int).Value = registro.plano_conta_id;
                cmd.Parameters.Add("@conta_bancaria_id", SqlDbType.Int).Value = registro.conta_bancaria_id;
                cmd.Parameters.Add("@pagamento_id", SqlDbType.Int).Value = registro.pagamento_id;
                cmd.Parameters.Add("@centro_receita_id", SqlDbType.Int).Value = registro.centro_receita_id;
                cmd.Parameters.Add("@centro_custo_id", SqlDbType.Int).Value = registro.centro_custo_id;
                // The cast to object lets ?? pick DBNull.Value, so a null data_lancamento is
                // stored as SQL NULL while a set date is sent as a DateTime.
                cmd.Parameters.Add("@data_lancamento", SqlDbType.DateTime).Value = (object)registro.data_lancamento ?? DBNull.Value;
                // valor_credito is the only amount column written here.
                cmd.Parameters.Add("@valor_credito", SqlDbType.Decimal).Value = registro.valor_credito;
                cmd.Parameters.Add("@observacao", SqlDbType.VarChar).Value = registro.observacao;
                cmd.Parameters.Add("@historico_id", SqlDbType.Int).Value = registro.historico_id;
                cmd.Parameters.Add("@usuario_cadastro_id", SqlDbType.Int).Value = registro.usuario_cadastro_id;
                cmd.Parameters.Add("@conta_pagar_receber_id", SqlDbType.Int).Value = registro.conta_pagar_receber_id;
                cmd.Parameters.Add("@nf_entrada_id", SqlDbType.Int).Value = registro.nf_entrada_id;
                // The entry can be tied to an incoming invoice, an outgoing invoice and a
                // receivable; all three ids are written on every insert.
                cmd.Parameters.Add("@nf_saida_id", SqlDbType.Int).Value = registro.nf_saida_id;
                // data_competencia gets the same null-to-DBNull mapping as data_lancamento.
                cmd.Parameters.Add("@data_competencia", SqlDbType.DateTime).Value = (object)registro.data_competencia ?? DBNull.Value;
                cmd.Parameters.Add("@conta_movimentacao_transferencia_id", SqlDbType.Int).Value = registro.conta_movimentacao_transferencia_id;
                cmd.Parameters.Add("@empresa_id", SqlDbType.Int).Value = registro.empresa_id;
                cmd.Parameters.Add("@forma_pagamento_id", SqlDbType.Int).Value = registro.forma_pagamento_id;
                cmd.ExecuteNonQuery();
            }

            // Nothing is read back from the database, so the returned object is exactly what the
            // caller passed in.
            return registro;
        }
    }
}
