/*
 * Loads one person together with document, address, city and mobile phone in a single query, then
 * spreads that row over a POJOS.Pessoa and three nested objects. Each LEFT JOIN keeps the person
 * even when a related table has no row for it. The nested objects are created either way, so
 * callers can reach them without first checking the parents for null.
 */
using System.Data;
using System.Data.SqlClient;
using static DAO.LeitorDados;

namespace DAO
{
    /// <summary>
    /// Tabela pessoa, com pessoa_documento, pessoa_endereco (+ cidade) e pessoa_contato.
    /// </summary>
    public class PessoaDAO
    {
        private readonly SqlConnection conexao;

        public PessoaDAO(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        /// <summary>
        /// Pessoa pelo id com DocumentoPessoa, EnderecoPessoa e ContatoPessoa sempre preenchidos
        /// (campos "" quando a linha relacionada falta); null quando a pessoa não existe.
        /// </summary>
        public POJOS.Pessoa LocalizarRegistro(int pessoaId)
        {
            // The city is joined through the address's codibge, so a person with no address row
            // also gets no city or state. If a related table holds several rows for the person,
            // the joins multiply the result: two pessoa_contato rows, for example, yield two
            // result rows, and only the first one read below is used.
            string varSql = "SELECT P.nome_pessoa, P.razao_social, D.cpfcnpj, D.ie, " +
                            "       E.logradouro, E.numero, E.complemento, E.bairro, E.cep, E.codibge, E.codigo_pais, E.nome_pais, " +
                            "       CID.nome_cidade, CID.estado, PC.telefone_celular " +
                            "  FROM pessoa P (NOLOCK) " +
                            "  LEFT JOIN pessoa_documento D (NOLOCK) ON (D.pessoa_id = P.pessoa_id) " +
                            "  LEFT JOIN pessoa_endereco E (NOLOCK) ON (E.pessoa_id = P.pessoa_id) " +
                            "  LEFT JOIN cidade CID (NOLOCK) ON (CID.cod_cidade = E.codibge) " +
                            "  LEFT JOIN pessoa_contato PC (NOLOCK) ON (PC.pessoa_id = P.pessoa_id) " +
                            " WHERE P.pessoa_id = @pessoa_id";

            using (SqlCommand cmd = new SqlCommand(varSql, conexao))
            {
                cmd.Parameters.Add("@pessoa_id", SqlDbType.Int).Value = pessoaId;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // No row here means no pessoa with that id exists, since the LEFT JOINs never
                    // drop the person row itself.
                    if (!dr.Read())
                    {
                        return null;
                    }

                    POJOS.Pessoa pessoa = new POJOS.Pessoa();
                    pessoa.nome_pessoa = Texto(dr, "nome_pessoa");
                    pessoa.razao_social = Texto(dr, "razao_social");

                    pessoa.DocumentoPessoa = new POJOS.PessoaDocumento();
                    pessoa.DocumentoPessoa.cpfCnpj = Texto(dr, "cpfcnpj");
                    pessoa.DocumentoPessoa.ie = Texto(dr, "ie");

                    pessoa.EnderecoPessoa = new POJOS.PessoaEndereco();
                    pessoa.EnderecoPessoa.logradouro = Texto(dr, "logradouro");
                    pessoa.EnderecoPessoa.numero = Texto(dr, "numero");
                    pessoa.EnderecoPessoa.complemento = Texto(dr, "complemento");
                    pessoa.EnderecoPessoa.bairro = Texto(dr, "bairro");
                    pessoa.EnderecoPessoa.cep = Texto(dr, "cep");
                    pessoa.EnderecoPessoa.codibge = Texto(dr, "codibge");
                    // codigo_pais is the only address column read through Inteiro. All the others
                    // go through Texto.
                    pessoa.EnderecoPessoa.codigo_pais = Inteiro(dr, "codigo_pais");
                    pessoa.EnderecoPessoa.nome_pais = Texto(dr, "nome_pais");
                    pessoa.EnderecoPessoa.Cidade = Texto(dr, "nome_cidade");
                    pessoa.EnderecoPessoa.Estado = Texto(dr, "estado");

                    pessoa.ContatoPessoa = new POJOS.PessoaContato();
                    pessoa.ContatoPessoa.telefone_celular = Texto(dr, "telefone_celular");

                    return pessoa;
                }
            }
        }
    }
}
