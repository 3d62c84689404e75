using System.Collections.Generic;
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>Table nf_saida_documentos_referenciados (documents an invoice refers to).</summary>
    public class NfSaidaDocumentosReferenciadosDAO
    {
        private readonly SqlConnection conexao;

        private const string SqlBase =
            "SELECT mod, refNFe, UF, AAMM, CNPJ, serie, nNF, ie FROM nf_saida_documentos_referenciados WITH (NOLOCK) ";

        public NfSaidaDocumentosReferenciadosDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>The references selected by the caller's " WHERE ..." text.</summary>
        public List<NfSaidaDocumentosReferenciados> TodosRegistros(string filtro)
        {
            List<NfSaidaDocumentosReferenciados> lista = new List<NfSaidaDocumentosReferenciados>();
            // filtro is appended verbatim and no parameters are added, so it has to carry its own
            // values and begin with its own WHERE.
            using (SqlCommand cmd = new SqlCommand(SqlBase + filtro, conexao))
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    lista.Add(Carregar(dr));
                }
            }
            return lista;
        }

        /// <summary>The invoice's first reference, or null when it has none.</summary>
        public NfSaidaDocumentosReferenciados LocalizarRegistro(int nfSaidaId)
        {
            // The ascending ORDER BY makes the returned row the one with the smallest
            // nf_saida_documento_referenciado_id, not whichever row the server reads first.
            using (SqlCommand cmd = new SqlCommand(SqlBase + " WHERE nf_saida_id = @nf_saida_id ORDER BY nf_saida_documento_referenciado_id", conexao))
            {
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        return Carregar(dr);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A NULL nNF becomes 0 and NULL text columns become "".
        /// </summary>
        private static NfSaidaDocumentosReferenciados Carregar(SqlDataReader dr)
        {
            NfSaidaDocumentosReferenciados doc = new NfSaidaDocumentosReferenciados();
            doc.mod = Texto(dr, "mod");
            doc.refNFe = Texto(dr, "refNFe");
            doc.UF = Texto(dr, "UF");
            doc.AAMM = Texto(dr, "AAMM");
            doc.CNPJ = Texto(dr, "CNPJ");
            doc.serie = Texto(dr, "serie");
            doc.nNF = Inteiro(dr, "nNF");
            doc.ie = Texto(dr, "ie");
            return doc;
        }
    }
}
