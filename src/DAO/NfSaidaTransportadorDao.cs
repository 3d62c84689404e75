/*
 * Reads the carrier, vehicle and volume data stored for one outgoing invoice and maps the matching
 * row to a POJOS.NfSaidaTransportador through the LeitorDados helpers. The DAO keeps only the
 * connection it is given, and the caller opens, owns and closes it.
 */
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>Table nf_saida_transportador (carrier, vehicle and volumes of an invoice).</summary>
    public class NfSaidaTransportadorDao
    {
        private readonly SqlConnection conexao;

        /// <summary>
        /// Does not open or test the connection. It must already be open before LocalizarRegistro
        /// runs, because executing a reader on a closed connection throws.
        /// </summary>
        public NfSaidaTransportadorDao(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>The invoice's carrier row, or null when it has none.</summary>
        public POJOS.NfSaidaTransportador LocalizarRegistro(int nfSaidaId)
        {
            string sql = "SELECT transportador_id, placa, uf_placa, esp, qvol, marca, vol, peso_liquido, peso_bruto " +
                         " FROM nf_saida_transportador WITH (NOLOCK) WHERE nf_saida_id = @nf_saida_id";
            using (SqlCommand cmd = new SqlCommand(sql, conexao))
            {
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Only the first row is mapped. The query has no ORDER BY, so when an invoice
                    // has more than one carrier row, which one comes back is not fixed.
                    if (dr.Read())
                    {
                        POJOS.NfSaidaTransportador transportador = new POJOS.NfSaidaTransportador();
                        transportador.transportador_id = Inteiro(dr, "transportador_id");
                        transportador.placa = Texto(dr, "placa");
                        transportador.uf_placa = Texto(dr, "uf_placa");
                        transportador.esp = Texto(dr, "esp");
                        transportador.qvol = Inteiro(dr, "qvol");
                        transportador.marca = Texto(dr, "marca");
                        transportador.vol = Texto(dr, "vol");
                        transportador.peso_liquido = Valor(dr, "peso_liquido");
                        transportador.peso_bruto = Valor(dr, "peso_bruto");
                        return transportador;
                    }
                }
            }
            return null;
        }
    }
}
