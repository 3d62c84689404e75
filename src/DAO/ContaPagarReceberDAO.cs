using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>
    /// Tabela conta_pagar_receber: parcelas das notas, títulos de boleto e sua baixa.
    /// </summary>
    public class ContaPagarReceberDAO
    {
        private readonly SqlConnection conexao;

        /// <summary>
        /// Colunas do título lidas por Mapear.
        /// </summary>
        private static readonly string[] Colunas =
        {
            "conta_pagar_receber_id", "data_vencimento", "valor_documento", "numero_documento",
            "valor_desconto", "valor_juros", "valor_pago", "valor_atual", "emitente_id", "usuario_baixa_id",
            "data_hora_baixa", "conta_bancaria_id", "data_pagamento", "forma_pagamento_id", "local_pagamento_id",
            "pagamento_id", "plano_conta_id", "centro_receita_id"
        };

        public ContaPagarReceberDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>
        /// Resumo das parcelas da nota: quantidade (Parcelas) e soma (valor_nota); null quando não há parcela.
        /// </summary>
        public POJOS.ContaPagarReceber LocalizarFatura(int nfSaidaId, string tipo)
        {
            // An aggregate without GROUP BY always returns exactly one row. With no matching
            // installment, COUNT gives 0 and SUM gives NULL. For example, two installments of
            // 100.00 and 150.00 give parcelas 2 and valor_nota 250.00.
            string varSql = "SELECT COUNT(*) AS parcelas, SUM(valor_documento) AS valor_nota " +
                            "  FROM conta_pagar_receber (NOLOCK) " +
                            " WHERE nf_saida_id = @nf_saida_id AND tipo = @tipo";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao))
            {
                cmd.Parameters.Add("@nf_saida_id", SqlDbType.Int).Value = nfSaidaId;
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Because the aggregate always returns a row, the zero count is what produces
                    // null when the invoice has no installments.
                    if (!dr.Read() || Inteiro(dr, "parcelas") == 0)
                    {
                        return null;
                    }

                    POJOS.ContaPagarReceber fatura = new POJOS.ContaPagarReceber();
                    fatura.Parcelas = Inteiro(dr, "parcelas");
                    fatura.valor_nota = Valor(dr, "valor_nota");
                    return fatura;
                }
            }
        }

        /// <summary>
        /// Parcelas da nota, por data de vencimento.
        /// </summary>
        public List<POJOS.ContaPagarReceber> FaturaNfe(int nfSaidaId, string tipo)
        {
            // The column list is joined with ", " into the SELECT. Mapear reads every one of these
            // names, so Colunas and Mapear must be changed together.
            string varSql = "SELECT " + string.Join(", ", Colunas) +
                            "  FROM conta_pagar_receber (NOLOCK) " +
                            " WHERE nf_saida_id = @nf_saida_id AND tipo = @tipo " +
                            " ORDER BY data_vencimento";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao))
            {
                cmd.Parameters.Add("@nf_saida_id", SqlDbType.Int).Value = nfSaidaId;
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                // Lista disposes its reader before this using disposes the command.
                return Lista(cmd);
            }
        }

        /// <summary>
        /// Título pelo id, dentro da transação; null quando não existe.
        /// </summary>
        public POJOS.ContaPagarReceber LocalizarRegistro(int contaPagarReceberId, SqlTransaction tran)
        {
            string varSql = "SELECT " + string.Join(", ", Colunas) +
                            "  FROM conta_pagar_receber (NOLOCK) " +
                            " WHERE conta_pagar_receber_id = @conta_pagar_receber_id";

            // The caller's transaction is attached so that the read runs on a connection that
            // already has a transaction pending.
            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                cmd.Parameters.Add("@conta_pagar_receber_id", SqlDbType.Int).Value = contaPagarReceberId;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Only the first row read is mapped; no match gives null.
                    return dr.Read() ? Mapear(dr) : null;
                }
            }
        }

        /// <summary>
        /// Executa o SELECT completo do chamador e leva as colunas para ContaPagarReceberTitulo:
        /// cpfcnpj vai para cpf, nome_cidade para cidade, nome_pessoa ou razao_social para nome_pessoa.
        /// </summary>
        public List<POJOS.ContaPagarReceberTitulo> TitulosSemImpressao(string sqlCompleto)
        {
            // The caller's SQL runs as it is given. Columns are matched by name, so their order
            // does not matter. Unknown columns are ignored, and a column the query does not return
            // leaves that field at its default.
            List<POJOS.ContaPagarReceberTitulo> lista = new List<POJOS.ContaPagarReceberTitulo>();

            using (SqlCommand cmd = new SqlCommand(sqlCompleto, conexao))
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    POJOS.ContaPagarReceberTitulo titulo = new POJOS.ContaPagarReceberTitulo();

                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        string coluna = dr.GetName(i);

                        // ToLower makes the match case-insensitive, so a column named CPFCNPJ
                        // still fills cpf, while the reader lookups keep using the original name.
                        switch (coluna.ToLower())
                        {
                            case "conta_pagar_receber_id": titulo.conta_pagar_receber_id = Inteiro(dr, coluna); break;
                            case "data_vencimento": titulo.data_vencimento = Data(dr, coluna); break;
                            // The amount is only picked up when the caller's query returns a
                            // column named valor, for example through an alias.
                            case "valor": titulo.valor = Valor(dr, coluna); break;
                            case "numero_documento": titulo.numero_documento = Texto(dr, coluna); break;
                            case "nome_pessoa": titulo.nome_pessoa = Texto(dr, coluna); break;
                            // nome_pessoa and razao_social both write nome_pessoa, so whichever
                            // comes later in the SELECT list wins; with "nome_pessoa,
                            // razao_social" the razao_social value remains.
                            case "razao_social": titulo.nome_pessoa = Texto(dr, coluna); break;
                            case "cpfcnpj": titulo.cpf = Texto(dr, coluna); break;
                            case "logradouro": titulo.logradouro = Texto(dr, coluna); break;
                            case "numero": titulo.numero = Texto(dr, coluna); break;
                            case "bairro": titulo.bairro = Texto(dr, coluna); break;
                            case "nome_cidade": titulo.cidade = Texto(dr, coluna); break;
                            case "estado": titulo.estado = Texto(dr, coluna); break;
                            case "cep": titulo.cep = Texto(dr, coluna); break;
                            case "email": titulo.email = Texto(dr, coluna); break;
                        }
                    }

                    lista.Add(titulo);
                }
            }

            return lista;
        }

        /// <summary>
        /// Títulos do SELECT base acrescido do trecho " WHERE ..." do chamador (sem alias de tabela).
        /// </summary>
        public List<POJOS.ContaPagarReceber> TodosRegistros(string filtroWhere, SqlTransaction tran)
        {
            // The fragment is appended right after the FROM clause, so any values in it are part
            // of the SQL text, not parameters. An empty filtroWhere returns every row of the
            // table.
            string varSql = "SELECT " + string.Join(", ", Colunas) +
                            "  FROM conta_pagar_receber (NOLOCK) " + filtroWhere;

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                return Lista(cmd);
            }
        }

        /// <summary>
        /// Baixa do título: grava os valores e dados do recebimento.
        /// </summary>
        public void efetuarRecebimento(POJOS.ContaPagarReceber registro, SqlTransaction tran)
        {
            // All twelve settlement columns are overwritten from the POJO, so a POJO that was not
            // first loaded from the row replaces the stored values with its defaults.
            // valor_documento, the due date and the other fields outside this list are left
            // untouched.
            string varSql = "UPDATE conta_pagar_receber SET " +
                            "       valor_desconto = @valor_desconto, valor_juros = @valor_juros, valor_pago = @valor_pago, " +
                            "       valor_atual = @valor_atual, emitente_id = @emitente_id, usuario_baixa_id = @usuario_baixa_id, " +
                            "       data_hora_baixa = @data_hora_baixa, conta_bancaria_id = @conta_bancaria_id, " +
                            "       data_pagamento = @data_pagamento, forma_pagamento_id = @forma_pagamento_id, " +
                            "       local_pagamento_id = @local_pagamento_id, pagamento_id = @pagamento_id " +
                            " WHERE conta_pagar_receber_id = @conta_pagar_receber_id";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                cmd.Parameters.Add("@valor_desconto", SqlDbType.Decimal).Value = registro.valor_desconto;
                cmd.Parameters.Add("@valor_juros", SqlDbType.Decimal).Value = registro.valor_juros;
                cmd.Parameters.Add("@valor_pago", SqlDbType.Decimal).Value = registro.valor_pago;
                cmd.Parameters.Add("@valor_atual", SqlDbType.Decimal).Value = registro.valor_atual;
                cmd.Parameters.Add("@emitente_id", SqlDbType.Int).Value = registro.emitente_id;
                cmd.Parameters.Add("@usuario_baixa_id", SqlDbType.Int).Value = registro.usuario_baixa_id;
                // The dates are sent as they are, with no DBNull mapping.
                cmd.Parameters.Add("@data_hora_baixa", SqlDbType.DateTime).Value = registro.data_hora_baixa;
                cmd.Parameters.Add("@conta_bancaria_id", SqlDbType.Int).Value = registro.conta_bancaria_id;
                cmd.Parameters.Add("@data_pagamento", SqlDbType.DateTime).Value = registro.data_pagamento;
                cmd.Parameters.Add("@forma_pagamento_id", SqlDbType.Int).Value = registro.forma_pagamento_id;
                cmd.Parameters.Add("@local_pagamento_id", SqlDbType.Int).Value = registro.local_pagamento_id;
                cmd.Parameters.Add("@pagamento_id", SqlDbType.Int).Value = registro.pagamento_id;
                cmd.Parameters.Add("@conta_pagar_receber_id", SqlDbType.Int).Value = registro.conta_pagar_receber_id;
                // An id that matches no row changes nothing, and this is not reported back.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marca o boleto do título como impresso.
        /// </summary>
        public void AtualizaSituacaoImpressao(int contaPagarReceberId, SqlTransaction tran)
        {
            // Setting 'S' again on a title that is already marked leaves it in the same state, so
            // a repeated call is harmless.
            string varSql = "UPDATE conta_pagar_receber SET boleto_impresso = 'S' WHERE conta_pagar_receber_id = @conta_pagar_receber_id";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                cmd.Parameters.Add("@conta_pagar_receber_id", SqlDbType.Int).Value = contaPagarReceberId;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marca o título como enviado na remessa numeroRemessa.
        /// </summary>
        public void AtualizaSituacaoEnvio(int contaPagarReceberId, int numeroRemessa, SqlTransaction tran)
        {
            // The mark and the number are set together, so sending the title again replaces the
            // stored remittance number with the new one.
            string varSql = "UPDATE conta_pagar_receber SET boleto_enviado = 'S', numero_remessa = @numero_remessa " +
                            " WHERE conta_pagar_receber_id = @conta_pagar_receber_id";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao, tran))
            {
                cmd.Parameters.Add("@numero_remessa", SqlDbType.Int).Value = numeroRemessa;
                cmd.Parameters.Add("@conta_pagar_receber_id", SqlDbType.Int).Value = contaPagarReceberId;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Título pelo id com nome_pessoa e cpfcnpj do sacado; null quando não existe.
        /// </summary>
        public POJOS.ContaPagarReceber DadosTitulo(int contaPagarReceberId)
        {
            // The prefixed join turns Colunas into "C.conta_pagar_receber_id, C.data_vencimento,
            // …". The LEFT JOINs keep a title that has no person or document row, and a person
            // with several document rows makes several rows, of which only the first is read.
            string varSql = "SELECT C." + string.Join(", C.", Colunas) + ", P.nome_pessoa, D.cpfcnpj " +
                            "  FROM conta_pagar_receber C (NOLOCK) " +
                            "  LEFT JOIN pessoa P (NOLOCK) ON (P.pessoa_id = C.pessoa_id) " +
                            "  LEFT JOIN pessoa_documento D (NOLOCK) ON (D.pessoa_id = C.pessoa_id) " +
                            " WHERE C.conta_pagar_receber_id = @conta_pagar_receber_id";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao))
            {
                cmd.Parameters.Add("@conta_pagar_receber_id", SqlDbType.Int).Value = contaPagarReceberId;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        return null;
                    }

                    // Mapear looks columns up by name, and "C.col" still comes back named col, so
                    // the shared mapper works with the prefixed query.
                    POJOS.ContaPagarReceber titulo = Mapear(dr);
                    titulo.nome_pessoa = Texto(dr, "nome_pessoa");
                    titulo.cpfcnpj = Texto(dr, "cpfcnpj");
                    return titulo;
                }
            }
        }

        /// <summary>
        /// Returns an empty list, never null, when the command returns no rows.
        /// </summary>
        private static List<POJOS.ContaPagarReceber> Lista(SqlCommand cmd)
        {
            List<POJOS.ContaPagarReceber> lista = new List<POJOS.ContaPagarReceber>();

            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    lista.Add(Mapear(dr));
                }
            }

            return lista;
        }

        /// <summary>
        /// Fills exactly the fields named in Colunas; a reader missing any of those columns cannot
        /// be mapped here.
        /// </summary>
        private static POJOS.ContaPagarReceber Mapear(SqlDataReader dr)
        {
            POJOS.ContaPagarReceber registro = new POJOS.ContaPagarReceber();
            registro.conta_pagar_receber_id = Inteiro(dr, "conta_pagar_receber_id");
            registro.data_vencimento = Data(dr, "data_vencimento");
            registro.valor_documento = Valor(dr, "valor_documento");
            registro.numero_documento = Texto(dr, "numero_documento");
            registro.valor_desconto = Valor(dr, "valor_desconto");
            registro.valor_juros = Valor(dr, "valor_juros");
            registro.valor_pago = Valor(dr, "valor_pago");
            registro.valor_atual = Valor(dr, "valor_atual");
            registro.emitente_id = Inteiro(dr, "emitente_id");
            registro.usuario_baixa_id = Inteiro(dr, "usuario_baixa_id");
            registro.data_hora_baixa = Data(dr, "data_hora_baixa");
            registro.conta_bancaria_id = Inteiro(dr, "conta_bancaria_id");
            registro.data_pagamento = Data(dr, "data_pagamento");
            registro.forma_pagamento_id = Inteiro(dr, "forma_pagamento_id");
            registro.local_pagamento_id = Inteiro(dr, "local_pagamento_id");
            registro.pagamento_id = Inteiro(dr, "pagamento_id");
            registro.plano_conta_id = Inteiro(dr, "plano_conta_id");
            registro.centro_receita_id = Inteiro(dr, "centro_receita_id");
            return registro;
        }
    }
}
