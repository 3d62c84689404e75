using System;
using System.Data.SqlClient;

namespace DAO
{
    /// <summary>Table manifestacao_nota (notes addressed to the company, downloaded by NSU).</summary>
    public class ManifestacaoNotaDAO
    {
        private readonly SqlConnection conexao;

        public ManifestacaoNotaDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>Id of the company's most recent row (0 when it has none).</summary>
        public int UltimoIdManifestacao(int empresaId)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT ISNULL(MAX(manifestacao_nota_id), 0) FROM manifestacao_nota WITH (NOLOCK) WHERE empresa_id = @empresa_id", conexao))
            {
                cmd.Parameters.AddWithValue("@empresa_id", empresaId);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>Stores the last NSU read from the distribution service in the given row.</summary>
        public void AtualizarUltimoNSUporNSU(int manifestacaoNotaId, string ultimoNsu)
        {
            using (SqlCommand cmd = new SqlCommand("UPDATE manifestacao_nota SET ultimo_nsu = @ultimo_nsu WHERE manifestacao_nota_id = @manifestacao_nota_id", conexao))
            {
                cmd.Parameters.AddWithValue("@ultimo_nsu", ultimoNsu);
                cmd.Parameters.AddWithValue("@manifestacao_nota_id", manifestacaoNotaId);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
