/*
 * Runs one outbound-invoice transmission from the command line. When the database file named by
 * the "ERP" connection string is missing, it first builds it from schema.sql followed by
 * dados.sql. It then loads the company settings and the fiscal library configuration, reads the
 * invoice and its customer, and transmits it. Afterwards it reads nf_saida again to print the
 * stored status, key and protocol. The exit code is 0 when TransmitirACBr returns true, and 1 when
 * the invoice is missing or was not authorized.
 */
using System;
using System.Configuration;
using System.IO;
using ACBrConfig;
using UTEIS;

namespace Exemplo
{
    /// <summary>
    /// Does the ERP's part around one transmission: creates the database when it is missing,
    /// logs in (loads the company and the settings), writes the fiscal library's configuration
    /// and transmits the NF-e whose id is given (the one in dados.sql when none is).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Removing "Data Source=" leaves the bare file path only when the connection string
            // holds that single key; for example "Data Source=erp.db" becomes "erp.db".
            string banco = ConfigurationManager.ConnectionStrings["ERP"].ConnectionString.Replace("Data Source=", "");
            if (!File.Exists(banco))
                Executar(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB", "schema.sql")) +
                         File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados.sql")));

            // The first argument is the nf_saida id; a non-numeric argument makes Convert.ToInt32
            // throw before any work is done.
            int idNota = args.Length > 0 ? Convert.ToInt32(args[0]) : 1;
            CarregaConfiguracoes.Carregar(1, 1);
            new UteisNFeAcbr().CarregaConfig();

            // What the invoice screen passes from the invoice row.
            int idCliente = 0;
            string nome = "", documento = "", xmlEnvio = "", statusXmlEnvio = "", chave = "";
            using (var conexao = new DB.ConexaoSql().Open())
            using (var comando = conexao.CreateCommand())
            {
                // The LEFT JOIN keeps an invoice whose customer has no document row; cpfcnpj then
                // comes back as DBNull, whose ToString gives an empty string.
                comando.CommandText = "SELECT N.pessoa_id, P.nome_pessoa, D.cpfcnpj, N.xml_envio, N.status_xml_envio, N.chave_nfe " +
                                      "FROM nf_saida N JOIN pessoa P ON P.pessoa_id = N.pessoa_id " +
                                      "LEFT JOIN pessoa_documento D ON D.pessoa_id = N.pessoa_id WHERE N.nf_saida_id = @id";
                comando.Parameters.AddWithValue("@id", idNota);
                using (var leitor = comando.ExecuteReader())
                {
                    // A missing invoice ends the run with exit code 1 before anything is
                    // transmitted.
                    if (!leitor.Read()) { Console.WriteLine("Nota " + idNota + " não encontrada."); return 1; }
                    idCliente = Convert.ToInt32(leitor["pessoa_id"]);
                    nome = leitor["nome_pessoa"].ToString();
                    documento = leitor["cpfcnpj"].ToString();
                    xmlEnvio = leitor["xml_envio"].ToString();
                    statusXmlEnvio = leitor["status_xml_envio"].ToString();
                    chave = leitor["chave_nfe"].ToString();
                }
            }

            var transmissao = new TransmissaoACBr();
            bool resultado = transmissao.TransmitirACBr(UteisEmpresa.NFEAMBIENTE, idNota, idCliente, nome, "", documento,
                                                        "NFE", "", xmlEnvio, statusXmlEnvio, chave);

            using (var conexao = new DB.ConexaoSql().Open())
            using (var comando = conexao.CreateCommand())
            {
                // This is a second read on a new connection, so the printed values are the ones
                // stored in nf_saida after the transmission, not the ones read before it.
                comando.CommandText = "SELECT chave_nfe, protocolo, status_sefaz FROM nf_saida WHERE nf_saida_id = @id";
                comando.Parameters.AddWithValue("@id", idNota);
                using (var leitor = comando.ExecuteReader())
                {
                    leitor.Read();
                    // chave is overwritten so that the XML path printed below uses the key stored
                    // after the transmission.
                    chave = leitor["chave_nfe"].ToString();
                    Console.WriteLine("Resultado: " + (resultado ? "autorizada" : "não autorizada"));
                    Console.WriteLine("Status SEFAZ: " + leitor["status_sefaz"]);
                    Console.WriteLine("Chave de acesso: " + chave);
                    Console.WriteLine("Protocolo: " + leitor["protocolo"]);
                }
            }
            Console.WriteLine("XML: " + transmissao.RetornaCaminho_xml("55", chave, false));
            return resultado ? 0 : 1;
        }

        /// <summary>Runs a script of statements on the ERP database.</summary>
        private static void Executar(string sql)
        {
            using (var conexao = new DB.ConexaoSql().Open())
            using (var comando = conexao.CreateCommand())
            {
                // The whole script runs as one command, and the two files are joined with no
                // separator, so the last statement of schema.sql must be terminated or it runs
                // into the first statement of dados.sql.
                comando.CommandText = sql;
                comando.ExecuteNonQuery();
            }
        }
    }
}
