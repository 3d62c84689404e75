/*
 * Reads and updates rows of the bank accounts used for boletos and CNAB files. The caller passes
 * an already open connection, which this class keeps but does not own. DadosContaBancaria reads
 * one account by id without a transaction and converts each column through the Texto, Inteiro and
 * Valor readers into a POJOS.ContaBancaria. AtualizarNumeroRemessa stores a remittance number
 * inside the caller's transaction.
 */
using System.Data;
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>
    /// Tabela conta_bancaria: dados de boleto/CNAB da conta e o número da última remessa.
    /// </summary>
    public class ContaBancariaDAO
    {
        private readonly SqlConnection conexao;

        public ContaBancariaDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>
        /// Lê a conta bancária pelo id; null quando não existe.
        /// </summary>
        public POJOS.ContaBancaria DadosContaBancaria(int contaBancariaId)
        {
            // Every name read below must also appear in this column list for the name lookups to
            // find it, so the list and the mapping must be changed together.
            string varSql = "SELECT codbanco, agencia, digito_agencia, numero_conta, digito_conta, " +
                            "       codigo_cedente, digito_cedente, convenio, carteira, variacao_carteira, codigo_transmissao, " +
                            "       cnab, layout_boleto, numero_remessa, caminho_remessa, caminho_retorno, " +
                            "       digito_inicial_nosso_numero, percentual_juros_mora, percentual_desconto, " +
                            "       quantidade_dias_desconto, valor_multa, quantidade_dias_multa, dias_protestar, baixar_boleto_dias, " +
                            "       instrucao_1, instrucao_2, instrucao_3, instrucao_4, instrucao_5, instrucao_6 " +
                            "  FROM conta_bancaria (NOLOCK) " +
                            " WHERE conta_bancaria_id = @conta_bancaria_id";

            // This command gets no transaction, so it cannot run while a local transaction is
            // pending on the shared connection; SqlClient rejects that case.
            using (SqlCommand cmd = new SqlCommand(varSql, conexao))
            {
                cmd.Parameters.Add("@conta_bancaria_id", SqlDbType.Int).Value = contaBancariaId;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // An unknown id gives null, not an empty account.
                    if (!dr.Read())
                    {
                        return null;
                    }

                    POJOS.ContaBancaria conta = new POJOS.ContaBancaria();
                    conta.codbanco = Texto(dr, "codbanco");
                    conta.agencia = Texto(dr, "agencia");
                    conta.digito_agencia = Texto(dr, "digito_agencia");
                    conta.numero_conta = Texto(dr, "numero_conta");
                    conta.digito_conta = Texto(dr, "digito_conta");
                    conta.codigo_cedente = Texto(dr, "codigo_cedente");
                    conta.digito_cedente = Texto(dr, "digito_cedente");
                    conta.convenio = Texto(dr, "convenio");
                    conta.carteira = Texto(dr, "carteira");
                    conta.variacao_carteira = Texto(dr, "variacao_carteira");
                    conta.codigo_transmissao = Texto(dr, "codigo_transmissao");
                    // cnab, layout_boleto and numero_remessa are read as integers, while the
                    // agency, account and agreement codes stay as text.
                    conta.CNAB = Inteiro(dr, "cnab");
                    conta.layout_boleto = Inteiro(dr, "layout_boleto");
                    conta.numero_remessa = Inteiro(dr, "numero_remessa");
                    conta.caminho_remessa = Texto(dr, "caminho_remessa");
                    conta.caminho_retorno = Texto(dr, "caminho_retorno");
                    conta.digito_inicial_nosso_numero = Inteiro(dr, "digito_inicial_nosso_numero");
                    // The interest, discount and fine amounts go through Valor, and their day
                    // counts go through Inteiro.
                    conta.percentual_juros_mora = Valor(dr, "percentual_juros_mora");
                    conta.percentual_desconto = Valor(dr, "percentual_desconto");
                    conta.quantidade_dias_desconto = Inteiro(dr, "quantidade_dias_desconto");
                    conta.valor_multa = Valor(dr, "valor_multa");
                    conta.quantidade_dias_multa = Inteiro(dr, "quantidade_dias_multa");
                    conta.dias_protestar = Inteiro(dr, "dias_protestar");
                    conta.baixar_boleto_dias = Inteiro(dr, "baixar_boleto_dias");
                    conta.instrucao_1 = Texto(dr, "instrucao_1");
                    conta.instrucao_2 = Texto(dr, "instrucao_2");
                    conta.instrucao_3 = Texto(dr, "instrucao_3");
                    conta.instrucao_4 = Texto(dr, "instrucao_4");
                    conta.instrucao_5 = Texto(dr, "instrucao_5");
                    conta.instrucao_6 = Texto(dr, "instrucao_6");
                    return conta;
                }
            }
        }

        /// <summary>
        /// Grava o número da última remessa gerada para a conta.
        /// </summary>
        public void AtualizarNumeroRemessa(int contaBancariaId, int numeroRemessa, SqlTransaction tran)
        {
            // Only numero_remessa changes, and it is stored exactly as given; this method does not
            // increment it, so the caller supplies the next number. An id that matches no row
            // updates nothing and raises no error.
            string varSql = "UPDATE conta_bancaria SET numero_remessa = @numero_remessa WHERE conta_bancaria_id = @conta_bancaria_id";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                cmd.Parameters.Add("@numero_remessa", SqlDbType.Int).Value = numeroRemessa;
                cmd.Parameters.Add("@conta_bancaria_id", SqlDbType.Int).Value = contaBancariaId;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
