/*
 * Records that a boleto remittance number was generated by writing one remessa_enviada row inside
 * the caller's transaction.
 */
using System.Data;
using System.Data.SqlClient;

namespace DAO
{
    /// <summary>
    /// Tabela remessa_enviada: registro das remessas de boleto geradas.
    /// </summary>
    public class RemessaEnviadaDAO
    {
        private readonly SqlConnection conexao;

        public RemessaEnviadaDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        public POJOS.RemessaEnviada InserirRegistro(POJOS.RemessaEnviada registro, SqlTransaction tran)
        {
            // data_cadastro comes from the database server's clock through GETDATE(), not from
            // registro, and it is not copied back to the object.
            string varSql = "INSERT INTO remessa_enviada (numero_remessa, empresa_id, usuario_cadastro_id, data_cadastro) " +
                            "VALUES (@numero_remessa, @empresa_id, @usuario_cadastro_id, GETDATE())";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                cmd.Parameters.Add("@numero_remessa", SqlDbType.Int).Value = registro.numero_remessa;
                cmd.Parameters.Add("@empresa_id", SqlDbType.Int).Value = registro.empresa_id;
                cmd.Parameters.Add("@usuario_cadastro_id", SqlDbType.Int).Value = registro.usuario_cadastro_id;
                cmd.ExecuteNonQuery();
            }

            // No generated id is read back, so the method returns the same instance it received,
            // unchanged.
            return registro;
        }
    }
}
