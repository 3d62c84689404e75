/*
 * Reads outgoing invoice headers through one shared SELECT, mapped row by row by Carregar, and
 * writes single columns of an invoice row: the XML texts, status codes, access key, receipt and
 * protocol or error message, emission date, and deletion. Both reads run on the connection with no
 * transaction, while every write joins the caller's SqlTransaction, so the caller commits or rolls
 * back several updates together. SqlClient rejects a command that lacks the pending transaction,
 * so the reads can't run on this connection while such a transaction is open.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>
    /// Table nf_saida (outgoing invoice header). The reads add the recipient's UF and IBGE city
    /// (pessoa_endereco + cidade) and the name of the operation nature (natureza_operacao).
    /// </summary>
    public class NfSaidaDAO
    {
        /// <summary>
        /// The caller supplies it already open; nothing here opens or closes it.
        /// </summary>
        private readonly SqlConnection conexao;

        /// <summary>
        /// Both reads share this text, and the trailing space lets a " WHERE ..." clause be
        /// appended. The LEFT JOINs keep the invoice even when its nature, address or city row is
        /// missing; the absent columns then read as "". The address is matched on pessoa_id alone,
        /// so a person with two pessoa_endereco rows yields two result rows for one invoice. cidade
        /// is reached through the address's codibge, which is also returned as cod_mun.
        /// </summary>
        private const string SqlBase =
            "SELECT NS.nf_saida_id, NS.pessoa_id, NS.modelo, NS.serie, NS.numero_nota, NS.data_emissao, NS.tipo, " +
            " NS.indpres, NS.indfinal, NS.finnfe, NS.tipo_frete, NS.ind_compra_gov, NS.observacao, " +
            " NS.base_icms, NS.valor_icms, NS.base_icms_st, NS.valor_icms_st, NS.valor_produtos, NS.valor_frete, " +
            " NS.valor_seguro, NS.valor_desconto, NS.valor_iss, NS.valor_ipi, NS.valor_pis, NS.valor_cofins, " +
            " NS.valor_despesas, NS.valor_nf, NS.valor_fcp, NS.valor_fcp_st, NS.valor_icms_monoret, " +
            " NS.valor_fcp_uf_dest, NS.valor_icms_uf_dest, NS.valor_icms_uf_remet, " +
            " NS.is_total_valor, NS.cbs_ibs_total_base, NS.ibs_total_valor, NS.ibs_total_credito, " +
            " NS.ibs_total_diferimento_uf, NS.ibs_total_dev_tributos_uf, NS.cbs_total_diferimento, " +
            " NS.cbs_total_dev_tributos, NS.cbs_total_valor, NS.cbs_total_credito, " +
            " N.nome_natureza, CID.estado, E.codibge AS cod_mun " +
            " FROM nf_saida NS WITH (NOLOCK) " +
            " LEFT JOIN natureza_operacao N WITH (NOLOCK) ON N.natureza_operacao_id = NS.natureza_operacao_id " +
            " LEFT JOIN pessoa_endereco E WITH (NOLOCK) ON E.pessoa_id = NS.pessoa_id " +
            " LEFT JOIN cidade CID WITH (NOLOCK) ON CID.cod_cidade = E.codibge ";

        public NfSaidaDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>The invoice with its joined fields, or null when it does not exist.</summary>
        public POJOS.NfSaida LocalizarRegistro(int nfSaidaId)
        {
            using (SqlCommand cmd = new SqlCommand(SqlBase + " WHERE NS.nf_saida_id = @nf_saida_id", conexao))
            {
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Only the first row is mapped. When the join returns several rows for one
                    // invoice, the others are ignored, and which one comes first is not fixed
                    // because there is no ORDER BY.
                    if (dr.Read())
                    {
                        return Carregar(dr);
                    }
                }
            }
            return null;
        }

        /// <summary>The invoices that carry this access key (empty list when none).</summary>
        public List<POJOS.NfSaida> ConsultaNf_chavenfe(string chaveNfe)
        {
            // The list starts empty, so a key with no match returns an empty list, never null.
            List<POJOS.NfSaida> lista = new List<POJOS.NfSaida>();
            using (SqlCommand cmd = new SqlCommand(SqlBase + " WHERE NS.chave_nfe = @chave_nfe", conexao))
            {
                cmd.Parameters.AddWithValue("@chave_nfe", chaveNfe);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Every row becomes its own object, so the same invoice can appear more than
                    // once when it has several address rows.
                    while (dr.Read())
                    {
                        lista.Add(Carregar(dr));
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Overwrites xml_envio inside the caller's transaction. An unknown id updates zero rows
        /// and raises no error, since the count from ExecuteNonQuery is discarded.
        /// </summary>
        public void AtualizarXMLEnvio(int nfSaidaId, string xmlEnvio, SqlTransaction tran)
        {
            using (SqlCommand cmd = new SqlCommand("UPDATE nf_saida SET xml_envio = @xml_envio WHERE nf_saida_id = @nf_saida_id", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@xml_envio", xmlEnvio);
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets status_xml_envio ("0" not sent, "1" sent, "9" kept in contingency). The key is
        /// written only when one is given: callers pass "" and the stored key must stay.
        /// </summary>
        public void AtualizarStatusXMLEnvio(int nfSaidaId, string chaveNfe, string statusXmlEnvio, SqlTransaction tran)
        {
            string sql = "UPDATE nf_saida SET status_xml_envio = @status_xml_envio";
            // Null and "" are treated alike. With chaveNfe = "" the text becomes "UPDATE nf_saida
            // SET status_xml_envio = @status_xml_envio WHERE nf_saida_id = @nf_saida_id" and
            // chave_nfe keeps its stored value.
            if (!string.IsNullOrEmpty(chaveNfe))
            {
                sql += ", chave_nfe = @chave_nfe";
            }
            sql += " WHERE nf_saida_id = @nf_saida_id";
            using (SqlCommand cmd = new SqlCommand(sql, conexao, tran))
            {
                cmd.Parameters.AddWithValue("@status_xml_envio", statusXmlEnvio);
                // This must test the same condition as the SQL text above; a @chave_nfe
                // placeholder without its parameter makes SQL Server reject the command.
                if (!string.IsNullOrEmpty(chaveNfe))
                {
                    cmd.Parameters.AddWithValue("@chave_nfe", chaveNfe);
                }
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Unlike AtualizarStatusXMLEnvio, this writes the key as given, so passing "" replaces a
        /// stored key with an empty one.
        /// </summary>
        public void AtualizarChaveNfe(int nfSaidaId, string chaveNfe, SqlTransaction tran)
        {
            using (SqlCommand cmd = new SqlCommand("UPDATE nf_saida SET chave_nfe = @chave_nfe WHERE nf_saida_id = @nf_saida_id", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@chave_nfe", chaveNfe);
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Copies the key to the entry note (nf_entrada) generated from this invoice.</summary>
        public void AtualizarChaveNfeEntrada(int nfSaidaId, string chaveNfe, SqlTransaction tran)
        {
            // Updates every nf_entrada row linked to this invoice id. When none exists, the
            // statement affects zero rows without error.
            using (SqlCommand cmd = new SqlCommand("UPDATE nf_entrada SET chave_nfe = @chave_nfe WHERE nf_saida_id = @nf_saida_id", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@chave_nfe", chaveNfe);
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Clears the remarks of the invoice when it is an NFC-e (model 65).</summary>
        public void LimpaObservacaoModelo65(int nfSaidaId, SqlTransaction tran)
        {
            // The modelo test sits in the WHERE clause, so for any other model the call changes
            // nothing and callers need not check the model first. modelo is compared as the text
            // '65'.
            using (SqlCommand cmd = new SqlCommand("UPDATE nf_saida SET observacao = '' WHERE nf_saida_id = @nf_saida_id AND modelo = '65'", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the xml column, which is separate from the xml_envio column written by
        /// AtualizarXMLEnvio.
        /// </summary>
        public void AtualizarXml(int nfSaidaId, string xml, SqlTransaction tran)
        {
            using (SqlCommand cmd = new SqlCommand("UPDATE nf_saida SET xml = @xml WHERE nf_saida_id = @nf_saida_id", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@xml", xml);
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.ExecuteNonQuery();
            }
        }

        public void AtualizaStatusNf(int nfSaidaId, string status, int statusSefaz, SqlTransaction tran)
        {
            // status and status_sefaz change in one statement, so within the row they are always
            // written together.
            using (SqlCommand cmd = new SqlCommand("UPDATE nf_saida SET status = @status, status_sefaz = @status_sefaz WHERE nf_saida_id = @nf_saida_id", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@status_sefaz", statusSefaz);
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.ExecuteNonQuery();
            }
        }

        public void AtualizarNfeAutorizada(int nfSaidaId, string recibo, string protocolo, int statusSefaz, SqlTransaction tran)
        {
            // Stores recibo, protocolo and status_sefaz but leaves the status column alone;
            // AtualizaStatusNf is the method here that sets it.
            using (SqlCommand cmd = new SqlCommand("UPDATE nf_saida SET recibo = @recibo, protocolo = @protocolo, status_sefaz = @status_sefaz WHERE nf_saida_id = @nf_saida_id", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@recibo", recibo);
                cmd.Parameters.AddWithValue("@protocolo", protocolo);
                cmd.Parameters.AddWithValue("@status_sefaz", statusSefaz);
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Stores the SEFAZ status and the error text ("cStat - xMotivo") in mensagem_sefaz.</summary>
        public void AtualizarNfeErro(int nfSaidaId, int statusSefaz, string observacao, SqlTransaction tran)
        {
            // The observacao argument goes to mensagem_sefaz, not to the observacao column, so the
            // invoice's remarks are kept.
            using (SqlCommand cmd = new SqlCommand("UPDATE nf_saida SET status_sefaz = @status_sefaz, mensagem_sefaz = @mensagem_sefaz WHERE nf_saida_id = @nf_saida_id", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@status_sefaz", statusSefaz);
                cmd.Parameters.AddWithValue("@mensagem_sefaz", observacao);
                cmd.Parameters.AddWithValue("@nf_saida_id", nfSaidaId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only nota.data_emissao and nota.nf_saida_id are read from the object; its other fields
        /// are ignored.
        /// </summary>
        public void AtualizaDataEmissao(POJOS.NfSaida nota, SqlTransaction tran)
        {
            using (SqlCommand cmd = new SqlCommand("UPDATE nf_saida SET data_emissao = @data_emissao WHERE nf_saida_id = @nf_saida_id", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@data_emissao", nota.data_emissao);
                cmd.Parameters.AddWithValue("@nf_saida_id", nota.nf_saida_id);
                cmd.ExecuteNonQuery();
            }
        }

        public void ExcluirRegistro(POJOS.NfSaida nota, SqlTransaction tran)
        {
            // Removes only the nf_saida row. Nothing here touches nf_saida_itens,
            // nf_saida_pagamento or nf_saida_documentos_referenciados, so any work on those rows
            // belongs in the same caller transaction.
            using (SqlCommand cmd = new SqlCommand("DELETE FROM nf_saida WHERE nf_saida_id = @nf_saida_id", conexao, tran))
            {
                cmd.Parameters.AddWithValue("@nf_saida_id", nota.nf_saida_id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the current row by column name, so every name used here has to be selected by
        /// SqlBase or the indexer throws. NULL columns come back as "", 0, DateTime.MinValue or
        /// false; for example, a NULL valor_frete gives 0. Several properties take a different name
        /// from their column, such as Tipo, Estado and ICMSUFDest.
        /// </summary>
        private static POJOS.NfSaida Carregar(SqlDataReader dr)
        {
            POJOS.NfSaida nf = new POJOS.NfSaida();
            nf.nf_saida_id = Inteiro(dr, "nf_saida_id");
            nf.pessoa_id = Inteiro(dr, "pessoa_id");
            nf.modelo = Texto(dr, "modelo");
            nf.serie = Texto(dr, "serie");
            nf.numero_nota = Inteiro(dr, "numero_nota");
            nf.data_emissao = Data(dr, "data_emissao");
            nf.Tipo = Texto(dr, "tipo");
            // Comes from the joined cidade row, so it is "" when the recipient has no address or
            // the address's codibge matches no city.
            nf.Estado = Texto(dr, "estado");
            nf.indPres = Texto(dr, "indpres");
            nf.indFinal = Texto(dr, "indfinal");
            nf.finNFe = Texto(dr, "finnfe");
            nf.nome_natureza = Texto(dr, "nome_natureza");
            nf.tipo_frete = Texto(dr, "tipo_frete");
            nf.cod_mun = Texto(dr, "cod_mun");
            // Logico yields false for NULL, so a missing value reads as false.
            nf.ind_compra_gov = Logico(dr, "ind_compra_gov");
            nf.observacao = Texto(dr, "observacao");
            nf.base_icms = Valor(dr, "base_icms");
            nf.valor_icms = Valor(dr, "valor_icms");
            nf.base_icms_st = Valor(dr, "base_icms_st");
            nf.valor_icms_st = Valor(dr, "valor_icms_st");
            nf.valor_produtos = Valor(dr, "valor_produtos");
            nf.valor_frete = Valor(dr, "valor_frete");
            nf.valor_seguro = Valor(dr, "valor_seguro");
            nf.valor_desconto = Valor(dr, "valor_desconto");
            nf.valor_iss = Valor(dr, "valor_iss");
            nf.valor_ipi = Valor(dr, "valor_ipi");
            nf.valor_pis = Valor(dr, "valor_pis");
            nf.valor_cofins = Valor(dr, "valor_cofins");
            nf.valor_despesas = Valor(dr, "valor_despesas");
            nf.valor_nf = Valor(dr, "valor_nf");
            nf.valor_fcp = Valor(dr, "valor_fcp");
            nf.valor_fcp_st = Valor(dr, "valor_fcp_st");
            nf.valor_icms_monoret = Valor(dr, "valor_icms_monoret");
            // These three totals go to properties whose names differ from their columns.
            nf.FCPUFDest = Valor(dr, "valor_fcp_uf_dest");
            nf.ICMSUFDest = Valor(dr, "valor_icms_uf_dest");
            nf.ICMSUFRemet = Valor(dr, "valor_icms_uf_remet");
            // The totals from is_total_valor onward are copied as stored; nothing here recomputes
            // them or checks them against the items.
            nf.is_total_valor = Valor(dr, "is_total_valor");
            nf.cbs_ibs_total_base = Valor(dr, "cbs_ibs_total_base");
            nf.ibs_total_valor = Valor(dr, "ibs_total_valor");
            nf.ibs_total_credito = Valor(dr, "ibs_total_credito");
            nf.ibs_total_diferimento_uf = Valor(dr, "ibs_total_diferimento_uf");
            nf.ibs_total_dev_tributos_uf = Valor(dr, "ibs_total_dev_tributos_uf");
            nf.cbs_total_diferimento = Valor(dr, "cbs_total_diferimento");
            nf.cbs_total_dev_tributos = Valor(dr, "cbs_total_dev_tributos");
            nf.cbs_total_valor = Valor(dr, "cbs_total_valor");
            nf.cbs_total_credito = Valor(dr, "cbs_total_credito");
            return nf;
        }
    }
}
