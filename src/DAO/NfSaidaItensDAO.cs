using System.Collections.Generic;
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>
    /// Table nf_saida_itens, aliased NS, joined to produto for the EAN, name, NCM, CEST and unit.
    /// Callers append their own " WHERE NS.... ORDER BY NS...." text to the base SELECT.
    /// </summary>
    public class NfSaidaItensDAO
    {
        /// <summary>
        /// Owned by the caller, which must have it open before any read.
        /// </summary>
        private readonly SqlConnection conexao;

        /// <summary>
        /// The INNER JOIN drops any item whose produto_id has no produto row, unlike the LEFT JOINs
        /// of the invoice header. The trailing space lets the caller's clause follow. Because both
        /// tables have produto_id, the filter must qualify columns with NS or P to avoid an
        /// ambiguous name. reducao_base_caulculo is spelled as the column is, and Carregar reads
        /// the same name.
        /// </summary>
        private const string SqlBase =
            "SELECT NS.produto_id, NS.cfop, NS.cst, NS.cst_pis_cofins, NS.cbenef, " +
            " NS.numero_pedido, NS.observacao, NS.orig_N11, NS.motivo_desoneracao, NS.cclasstrib_codigo, " +
            " NS.cst_ibs_cbs, NS.quantidade, NS.preco_venda, NS.valor_total, NS.valor_desconto, " +
            " NS.valor_frete, NS.valor_seguro, NS.valor_despesas, NS.percentual_ipi, NS.valor_ipi, " +
            " NS.base_calc_icms, NS.aliquota_icms_debito, NS.valor_icms, NS.base_calc_icms_st, NS.aliquota_icms_st_debito, " +
            " NS.valor_icms_st, NS.reducao_base_caulculo, NS.mva, NS.aliquota_icms_desoneracao, NS.percentual_diferimento_icms, " +
            " NS.valor_diferimento_icms, NS.valor_fcp, NS.aliquota_FCP, NS.base_FCP_ST, NS.aliquota_FCP_ST, " +
            " NS.valor_FCP_ST, NS.valor_icms_dest, NS.aliquota_icms_dest, NS.pICMSInterPart, NS.valor_icms_rem, " +
            " NS.vFCPUFDest, NS.valor_icms_monoret, NS.base_pis, NS.aliquota_pis, NS.valor_pis, " +
            " NS.base_cofins, NS.aliquota_cofins, NS.valor_cofins, NS.cbs_ibs_base, NS.ibs_aliquota, " +
            " NS.ibs_valor, NS.ibs_reducao_aliquota, NS.ibs_percentual_diferimento_uf, NS.ibs_valor_diferimento_uf, NS.ibs_percentual_diferimento_mun, " +
            " NS.ibs_valor_diferimento_mun, NS.ibs_credito_percent, NS.ibs_credito_valor, NS.cbs_aliquota, NS.cbs_valor, " +
            " NS.cbs_reducao_aliquota, NS.cbs_credito_percent, NS.cbs_credito_valor, NS.is_valor, " +
            " P.ean, P.nome_produto, P.ncm, P.cest, P.unidade " +
            " FROM nf_saida_itens NS WITH (NOLOCK) " +
            " INNER JOIN produto P WITH (NOLOCK) ON P.produto_id = NS.produto_id ";

        public NfSaidaItensDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>
        /// An empty filtro returns every item of every invoice; the filter goes in as SQL text with
        /// no parameters added.
        /// </summary>
        public List<POJOS.NfSaidaItens> TodosRegistros(string filtro)
        {
            List<POJOS.NfSaidaItens> lista = new List<POJOS.NfSaidaItens>();
            // The reader is disposed before the command, which frees the connection for the
            // caller's next command; a SqlConnection without MARS allows only one open reader.
            using (SqlCommand cmd = new SqlCommand(SqlBase + filtro, conexao))
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    // Each row gets its own object, and rows keep the order given by the filter's
                    // ORDER BY, if any.
                    lista.Add(Carregar(dr));
                }
            }
            return lista;
        }

        /// <summary>
        /// Runs the caller's whole SELECT and fills, of each row, the columns it returns among
        /// produto_id and cbenef.
        /// </summary>
        public List<POJOS.NfSaidaItens> ListarProdutosSemCBENEF(string sql)
        {
            List<POJOS.NfSaidaItens> lista = new List<POJOS.NfSaidaItens>();
            // The caller writes the whole statement, so the columns present are not known in
            // advance.
            using (SqlCommand cmd = new SqlCommand(sql, conexao))
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    POJOS.NfSaidaItens item = new POJOS.NfSaidaItens();
                    // Column names are checked before reading because dr[campo] throws for a name
                    // the SELECT lacks. For "SELECT produto_id FROM ..." only produto_id is set
                    // and cbenef keeps its default. The == test is case-sensitive, so a column
                    // named "Produto_ID" is skipped, and any other column is ignored.
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        string campo = dr.GetName(i);
                        if (campo == "produto_id")
                        {
                            item.produto_id = Inteiro(dr, campo);
                        }
                        else if (campo == "cbenef")
                        {
                            item.cbenef = Texto(dr, campo);
                        }
                    }
                    // The item is added even when neither column was found, so the list has one
                    // entry per row returned.
                    lista.Add(item);
                }
            }
            return lista;
        }

        /// <summary>
        /// Maps every SqlBase column by name, so adding a property means adding its column to
        /// SqlBase too, or the indexer throws. NULL text becomes "" and NULL numbers become 0; a
        /// NULL aliquota_icms_st_debito, for example, gives 0.
        /// </summary>
        private static POJOS.NfSaidaItens Carregar(SqlDataReader dr)
        {
            POJOS.NfSaidaItens item = new POJOS.NfSaidaItens();
            item.produto_id = Inteiro(dr, "produto_id");
            item.cfop = Texto(dr, "cfop");
            item.cst = Texto(dr, "cst");
            item.cst_pis_cofins = Texto(dr, "cst_pis_cofins");
            item.cbenef = Texto(dr, "cbenef");
            item.numero_pedido = Texto(dr, "numero_pedido");
            item.observacao = Texto(dr, "observacao");
            item.orig_N11 = Texto(dr, "orig_N11");
            item.motivo_desoneracao = Texto(dr, "motivo_desoneracao");
            item.cclasstrib_codigo = Texto(dr, "cclasstrib_codigo");
            item.cst_ibs_cbs = Texto(dr, "cst_ibs_cbs");
            // The product columns come from the join and land in capitalized properties.
            item.EAN = Texto(dr, "ean");
            item.NomeProduto = Texto(dr, "nome_produto");
            item.Ncm = Texto(dr, "ncm");
            item.Cest = Texto(dr, "cest");
            item.Unidade = Texto(dr, "unidade");
            // quantidade and the amount columns are read as decimal, so values keep their scale
            // without floating-point rounding.
            item.quantidade = Valor(dr, "quantidade");
            item.preco_venda = Valor(dr, "preco_venda");
            item.valor_total = Valor(dr, "valor_total");
            item.valor_desconto = Valor(dr, "valor_desconto");
            item.valor_frete = Valor(dr, "valor_frete");
            item.valor_seguro = Valor(dr, "valor_seguro");
            item.valor_despesas = Valor(dr, "valor_despesas");
            item.percentual_ipi = Valor(dr, "percentual_ipi");
            item.valor_ipi = Valor(dr, "valor_ipi");
            item.base_calc_icms = Valor(dr, "base_calc_icms");
            item.aliquota_icms_debito = Valor(dr, "aliquota_icms_debito");
            item.valor_icms = Valor(dr, "valor_icms");
            item.base_calc_icms_st = Valor(dr, "base_calc_icms_st");
            item.aliquota_icms_st_debito = Valor(dr, "aliquota_icms_st_debito");
            item.valor_icms_st = Valor(dr, "valor_icms_st");
            item.reducao_base_caulculo = Valor(dr, "reducao_base_caulculo");
            item.mva = Valor(dr, "mva");
            item.aliquota_icms_desoneracao = Valor(dr, "aliquota_icms_desoneracao");
            item.percentual_diferimento_icms = Valor(dr, "percentual_diferimento_icms");
            item.valor_diferimento_icms = Valor(dr, "valor_diferimento_icms");
            item.valor_fcp = Valor(dr, "valor_fcp");
            item.aliquota_FCP = Valor(dr, "aliquota_FCP");
            item.base_FCP_ST = Valor(dr, "base_FCP_ST");
            item.aliquota_FCP_ST = Valor(dr, "aliquota_FCP_ST");
            item.valor_FCP_ST = Valor(dr, "valor_FCP_ST");
            item.valor_icms_dest = Valor(dr, "valor_icms_dest");
            item.aliquota_icms_dest = Valor(dr, "aliquota_icms_dest");
            item.pICMSInterPart = Valor(dr, "pICMSInterPart");
            item.valor_icms_rem = Valor(dr, "valor_icms_rem");
            item.vFCPUFDest = Valor(dr, "vFCPUFDest");
            item.valor_icms_monoret = Valor(dr, "valor_icms_monoret");
            item.base_pis = Valor(dr, "base_pis");
            item.aliquota_pis = Valor(dr, "aliquota_pis");
            item.valor_pis = Valor(dr, "valor_pis");
            item.base_cofins = Valor(dr, "base_cofins");
            item.aliquota_cofins = Valor(dr, "aliquota_cofins");
            item.valor_cofins = Valor(dr, "valor_cofins");
            // The fields from cbs_ibs_base to is_valor are copied as stored. None is derived from
            // another here, so nothing checks that a percentage and its value agree.
            item.cbs_ibs_base = Valor(dr, "cbs_ibs_base");
            item.ibs_aliquota = Valor(dr, "ibs_aliquota");
            item.ibs_valor = Valor(dr, "ibs_valor");
            item.ibs_reducao_aliquota = Valor(dr, "ibs_reducao_aliquota");
            item.ibs_percentual_diferimento_uf = Valor(dr, "ibs_percentual_diferimento_uf");
            item.ibs_valor_diferimento_uf = Valor(dr, "ibs_valor_diferimento_uf");
            item.ibs_percentual_diferimento_mun = Valor(dr, "ibs_percentual_diferimento_mun");
            item.ibs_valor_diferimento_mun = Valor(dr, "ibs_valor_diferimento_mun");
            item.ibs_credito_percent = Valor(dr, "ibs_credito_percent");
            item.ibs_credito_valor = Valor(dr, "ibs_credito_valor");
            item.cbs_aliquota = Valor(dr, "cbs_aliquota");
            item.cbs_valor = Valor(dr, "cbs_valor");
            item.cbs_reducao_aliquota = Valor(dr, "cbs_reducao_aliquota");
            item.cbs_credito_percent = Valor(dr, "cbs_credito_percent");
            item.cbs_credito_valor = Valor(dr, "cbs_credito_valor");
            item.is_valor = Valor(dr, "is_valor");
            return item;
        }
    }
}
