/*
 * Writes audit trail rows into the auditoria table over a connection that the caller opens and
 * owns; this class never opens, closes or disposes it. Both inserts take the caller's transaction,
 * so an audit row commits or rolls back together with the operation it records. InserirRegistro
 * writes five columns from a POJO, while InsereRegistroTransacao takes loose arguments and also
 * writes tipo and empresa_id.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DAO
{
    /// <summary>
    /// Tabela auditoria: trilha das operações dos usuários.
    /// </summary>
    public class AuditoriaDAO
    {
        private readonly SqlConnection conexao;

        public AuditoriaDAO(SqlConnection conexao)
        {
            // Every command built here uses this connection, so any transaction passed later must
            // belong to it, or SqlClient refuses to run the command.
            this.conexao = conexao;
        }

        public POJOS.Auditoria InserirRegistro(POJOS.Auditoria registro, SqlTransaction tran)
        {
            string varSql = "INSERT INTO auditoria (usuario_id, data_cadastro, nome_form, operacao, descricao) " +
                            "VALUES (@usuario_id, @data_cadastro, @nome_form, @operacao, @descricao)";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                cmd.Parameters.Add("@usuario_id", SqlDbType.Int).Value = registro.usuario_id;
                cmd.Parameters.Add("@data_cadastro", SqlDbType.DateTime).Value = registro.data_cadastro;
                cmd.Parameters.Add("@nome_form", SqlDbType.VarChar).Value = registro.nome_form;
                cmd.Parameters.Add("@operacao", SqlDbType.VarChar).Value = registro.operacao;
                cmd.Parameters.Add("@descricao", SqlDbType.VarChar).Value = registro.descricao;
                cmd.ExecuteNonQuery();
            }

            // The same object is returned unchanged; no generated id is read back into it.
            return registro;
        }

        public void InsereRegistroTransacao(int usuarioId, DateTime dataCadastro, string operacao, string descricao, string nomeForm, string tipo, int empresaId, SqlTransaction tran)
        {
            // Unlike InserirRegistro, this insert also fills tipo and empresa_id.
            string varSql = "INSERT INTO auditoria (usuario_id, data_cadastro, operacao, descricao, nome_form, tipo, empresa_id) " +
                            "VALUES (@usuario_id, @data_cadastro, @operacao, @descricao, @nome_form, @tipo, @empresa_id)";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                cmd.Parameters.Add("@usuario_id", SqlDbType.Int).Value = usuarioId;
                cmd.Parameters.Add("@data_cadastro", SqlDbType.DateTime).Value = dataCadastro;
                cmd.Parameters.Add("@operacao", SqlDbType.VarChar).Value = operacao;
                cmd.Parameters.Add("@descricao", SqlDbType.VarChar).Value = descricao;
                cmd.Parameters.Add("@nome_form", SqlDbType.VarChar).Value = nomeForm;
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                cmd.Parameters.Add("@empresa_id", SqlDbType.Int).Value = empresaId;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
