/*
 * Inserts payment rows inside a transaction the caller supplies. It reads back the identity value
 * the database generates and stores it on the object passed in.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DAO
{
    /// <summary>
    /// Tabela pagamento.
    /// </summary>
    public class PagamentoDAO
    {
        private readonly SqlConnection conexao;

        public PagamentoDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>
        /// Insere o pagamento e grava o id gerado em registro.IdPagamento.
        /// </summary>
        public POJOS.Pagamento InserirRegistro(POJOS.Pagamento registro, SqlTransaction tran)
        {
            // Both statements go in one batch so that SCOPE_IDENTITY returns the id of this INSERT
            // and not one made by another session. The INSERT yields no result set, so
            // ExecuteScalar gets the SELECT's value.
            string varSql = "INSERT INTO pagamento (tipo, data_pagamento, valor, empresa_id, observacao) " +
                            "VALUES (@tipo, @data_pagamento, @valor, @empresa_id, @observacao); " +
                            "SELECT SCOPE_IDENTITY();";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = registro.Tipo;
                cmd.Parameters.Add("@data_pagamento", SqlDbType.DateTime).Value = registro.DataPagamento;
                cmd.Parameters.Add("@valor", SqlDbType.Decimal).Value = registro.Valor;
                cmd.Parameters.Add("@empresa_id", SqlDbType.Int).Value = registro.IdEmpresa;
                cmd.Parameters.Add("@observacao", SqlDbType.VarChar).Value = registro.Observacao;
                // The id is set on registro before any commit. If tran is later rolled back, the
                // object still carries an id that matches no row.
                registro.IdPagamento = Convert.ToInt32(cmd.ExecuteScalar());
            }

            return registro;
        }
    }
}
