/*
 * Tests UtilBoleto: printing, e-mail, remittance, reading return files and choosing title ids.
 * Banco reseeds the database with one company and one boleto account whose bank, last remittance
 * number and interest vary. It also adds two payers and five receivable titles, loads the
 * configuration, and removes the print log and the e-mail, remittance and return folders. Each
 * test calls UtilBoleto under Dialogos.Responder, optionally with the button to answer, and gets
 * back the dialog texts. It then checks cedente.ini and titulos.ini in the start folder, the print
 * log, pickup mail, the remittance file, and rows read back through Linhas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using POJOS;
using Xunit;

namespace ACBrConfig.Tests
{
    public class UtilBoletoTestes
    {
        private static readonly string Pasta = Application.StartupPath;
        private static readonly string PastaRemessa = Path.Combine(Pasta, "remessa_boleto_teste");
        private static readonly string PastaRetorno = Path.Combine(Pasta, "retorno_boleto_teste");
        private static readonly string PastaEmail = Path.Combine(Pasta, "email");

        /// <summary>Company, boleto account (bank codBanco, last remittance numeroRemessa, monthly interest
        /// jurosMora %), two payers and titles 1-3 of invoice 7 (3 already printed), 4 of another type, 5 of
        /// invoice 8.</summary>
        private static void Banco(int numeroRemessa, string codBanco = "341", int jurosMora = 0)
        {
            // digito_inicial_nosso_numero 9 makes a nosso número start with 9, as the expected
            // 9000001 for title 1 shows. local_pagamento_id_boleto 3 turns up as
            // local_pagamento_id on paid titles. Of the five titles, 1 and 2 are unprinted
            // boleto-type titles of invoice 7; 3 is already printed, 4 has another document type
            // and 5 belongs to invoice 8.
            BancoTeste.Criar(
                "INSERT INTO empresa (cnpj, razao_social, logradouro, numero, bairro, cidade, estado, cep) VALUES ('31415926000153', 'BOLETOS TESTE LTDA', 'RUA A', '10', 'CENTRO', 'CURITIBA', 'PR', '80000000');" +
                "INSERT INTO configuracao_sistema (empresa_id, conta_bancaria_id_boleto, local_pagamento_id_boleto) VALUES (1, 1, 3);" +
                "INSERT INTO conta_bancaria (codbanco, agencia, digito_agencia, numero_conta, digito_conta, codigo_cedente, carteira, codigo_transmissao, cnab, layout_boleto, numero_remessa, caminho_remessa, digito_inicial_nosso_numero, percentual_juros_mora, percentual_desconto, valor_multa, dias_protestar, baixar_boleto_dias, instrucao_1) " +
                "VALUES ('" + codBanco + "', '1234', '5', '67890', '1', '445566', '', '', 400, 2, " + numeroRemessa + ", '" + PastaRemessa + "', 9, " + jurosMora + ", 0, 0, 0, 0, '');" +
                "INSERT INTO pessoa (nome_pessoa, razao_social) VALUES ('ANA', 'ANA SILVA ME'), ('BRUNO', 'BRUNO COSTA ME');" +
                "INSERT INTO pessoa_documento (pessoa_id, cpfcnpj) VALUES (1, '12345678909'), (2, '11222333000181');" +
                "INSERT INTO pessoa_contato (pessoa_id, email) VALUES (1, 'ana@boletoteste.com.br'), (2, 'bruno@boletoteste.com.br');" +
                "INSERT INTO pessoa_endereco (pessoa_id, logradouro, numero, bairro, cep, codibge) VALUES (1, 'RUA B', '20', 'BATEL', '80420000', 4106902), (2, 'RUA C', '30', 'AGUA VERDE', '80620000', 4106902);" +
                "INSERT INTO cidade (cod_cidade, nome_cidade, estado) VALUES (4106902, 'CURITIBA', 'PR');" +
                "INSERT INTO conta_pagar_receber (tipo, pessoa_id, nf_saida_id, tipo_documento_id, numero_documento, data_vencimento, valor, valor_documento, boleto_impresso, plano_conta_id, centro_receita_id, forma_pagamento_id) VALUES " +
                "('R', 1, 7, 1, '7001', '2031-03-10 00:00:00', 150, 150, 'N', 11, 12, 1), ('R', 2, 7, 1, '7002', '2031-04-10 00:00:00', 80.5, 80.5, 'N', 11, 12, 1), " +
                "('R', 1, 7, 1, '7003', '2031-05-10 00:00:00', 60, 60, 'S', 11, 12, 1), ('R', 1, 7, 2, '7004', '2031-05-10 00:00:00', 60, 60, 'N', 11, 12, 1), " +
                "('R', 1, 8, 1, '8001', '2031-05-10 00:00:00', 60, 60, 'N', 11, 12, 1);");
            UTEIS.CarregaConfiguracoes.Carregar(1, 1);
            // Deleting the log and folders here lets tests assert that a run created none of them.
            File.Delete(Path.Combine(Pasta, "impressao.log"));
            foreach (string pasta in new[] { PastaEmail, PastaRemessa, PastaRetorno })
                if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        }

        /// <summary>Rows of the query, columns joined with "|" (NULL as "").</summary>
        private static List<string> Linhas(string sql)
        {
            // A DBNull value prints as an empty string; numbers and dates print in the current
            // culture, which is why expected rows use comma decimals.
            List<string> linhas = new List<string>();
            using (var c = new DB.ConexaoSql().Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        linhas.Add(string.Join("|", Enumerable.Range(0, dr.FieldCount).Select(i => dr[i].ToString())));
            }
            return linhas;
        }

        /// <summary>
        /// Titles 1 and 2 as printed|sent|remittance, so "N||" means not printed and both later
        /// columns NULL.
        /// </summary>
        private static List<string> Titulos12() =>
            Linhas("SELECT boleto_impresso, boleto_enviado, numero_remessa FROM conta_pagar_receber WHERE conta_pagar_receber_id < 3 ORDER BY conta_pagar_receber_id");

        /// <summary>
        /// Collects the To: lines of every pickup file, sorted, so the order in which mails were
        /// written does not matter.
        /// </summary>
        private static List<string> DestinatariosEmail() =>
            (Directory.Exists(PastaEmail) ? Directory.GetFiles(PastaEmail) : new string[0])
                .SelectMany(File.ReadAllLines).Where(l => l.StartsWith("To: ")).OrderBy(l => l).ToList();

        [Fact]
        public void ImprimeBoleto_imprime_envia_por_email_e_marca_impressos()
        {
            Banco(5);
            bool ok = false;
            // Answers Yes to the only dialog, the e-mail prompt, so the boletos are both printed
            // and mailed.
            List<string> caixas = Dialogos.Responder(() => ok = new UtilBoleto().ImprimeBoleto(1, "1, 2", "I"), DialogResult.Yes);

            Assert.True(ok);
            Assert.Contains("Boletos por E-mail", Assert.Single(caixas));
            string cedente = File.ReadAllText(Path.Combine(Pasta, "cedente.ini"));
            Assert.Contains("CNPJCPF=31415926000153", cedente);
            Assert.Contains("IndiceACBr=6", cedente);
            string titulos = File.ReadAllText(Path.Combine(Pasta, "titulos.ini"));
            Assert.Contains("NossoNumero=9000002", titulos);
            Assert.Contains("ValorDocumento=80,5", titulos);
            Assert.Equal(new[] { "BOLETO|9000001", "BOLETO|9000002" },
                File.ReadAllLines(Path.Combine(Pasta, "impressao.log")).Select(l => string.Join("|", l.Split('|').Skip(1).Take(2))));
            Assert.Equal(new[] { "To: ana@boletoteste.com.br", "To: bruno@boletoteste.com.br" }, DestinatariosEmail());
            Assert.Equal(new[] { "S||", "S||" }, Titulos12());
            // Printing alone leaves the remittance number at 5 and writes no remessa_enviada row.
            Assert.Equal(new[] { "5|0" }, Linhas("SELECT numero_remessa, (SELECT COUNT(*) FROM remessa_enviada) FROM conta_bancaria"));
        }

        [Theory]
        [InlineData("104")]
        [InlineData("1")]
        public void ImprimeBoleto_grava_o_segundo_titulo_com_as_chaves_do_primeiro(string codBanco)
        {
            // Banks 104 and 1 with 2% interest; the test needs both title sections to use the same
            // keys.
            Banco(5, codBanco, 2);
            Dialogos.Responder(() => new UtilBoleto().ImprimeBoleto(1, "1, 2", "I"), DialogResult.No);

            // Key names, and the whole LocalPagamento line, of [Titulo1] and [Titulo2].
            List<List<string>> chaves = File.ReadAllText(Path.Combine(Pasta, "titulos.ini")).Split(new[] { "[Titulo" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(secao => secao.Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l != "")
                    .Select(l => l.StartsWith("LocalPagamento=") ? l : l.Split('=')[0]).ToList()).ToList();
            Assert.Equal(2, chaves.Count);
            Assert.Equal(chaves[0], chaves[1]);
        }

        [Fact]
        public void ImprimeBoleto_R_marca_enviados_na_proxima_remessa_e_nao_impressos()
        {
            Banco(41);
            // Mode "R" with No: the titles stay unprinted, are marked sent, and take the next
            // remittance number, 41 + 1 = 42; one row is logged for company 1 and user 1.
            List<string> caixas = Dialogos.Responder(() => new UtilBoleto().ImprimeBoleto(1, "1, 2", "R"), DialogResult.No);

            Assert.Single(caixas);
            Assert.Empty(DestinatariosEmail());
            Assert.Equal(new[] { "N|S|42", "N|S|42" }, Titulos12());
            Assert.Equal(new[] { "42|42|1|1" }, Linhas("SELECT C.numero_remessa, R.numero_remessa, R.empresa_id, R.usuario_cadastro_id FROM conta_bancaria C, remessa_enviada R"));
        }

        [Fact]
        public void GerarRemesa_grava_arquivo_com_numero_seguinte_e_registra()
        {
            Banco(5);
            bool ok = false;
            // The file name is the last remittance plus one, 5 + 1 = 6, padded to eight digits;
            // the header also carries it at offset 112.
            List<string> caixas = Dialogos.Responder(() => ok = new UtilBoleto().GerarRemesa(1, "1, 2", "R"));

            Assert.True(ok);
            Assert.Empty(caixas);
            string[] linhas = File.ReadAllLines(Path.Combine(PastaRemessa, "00000006.rem"));
            Assert.Equal(4, linhas.Length);
            Assert.StartsWith("0REMESSA341", linhas[0]);
            Assert.Equal("00000006", linhas[0].Substring(112, 8));
            // Each detail line starts with record type 1 followed by the nosso número.
            Assert.Equal(new[] { "19000001", "19000002" }, linhas.Skip(1).Take(2).Select(l => l.Substring(0, 21).Trim()));
            Assert.StartsWith("9000002", linhas[3]);
            Assert.Equal(new[] { "N|S|6", "N|S|6" }, Titulos12());
            Assert.Equal(new[] { "6|6" }, Linhas("SELECT C.numero_remessa, R.numero_remessa FROM conta_bancaria C, remessa_enviada R"));
        }

        [Fact]
        public void GerarRemesa_primeira_remessa_recusada_nao_grava_nada()
        {
            Banco(0);
            bool ok = true;
            // With remittance number 0 the method asks about the number; answering No must leave
            // no folder, no marks and no remessa_enviada row, with two dialogs in all.
            List<string> caixas = Dialogos.Responder(() => ok = new UtilBoleto().GerarRemesa(1, "1, 2", "R"), DialogResult.No);

            Assert.False(ok);
            Assert.Equal(2, caixas.Count);
            Assert.Contains("NÚMERO DE REMESSA", caixas[0]);
            Assert.False(Directory.Exists(PastaRemessa));
            Assert.Equal(new[] { "N||", "N||" }, Titulos12());
            Assert.Equal(new[] { "0|0" }, Linhas("SELECT numero_remessa, (SELECT COUNT(*) FROM remessa_enviada) FROM conta_bancaria"));
        }

        [Fact]
        public void ImprimeBoleto_e_GerarRemesa_sem_boletos_gravados_nao_imprimem_nem_marcam()
        {
            // Bank 748 has no nosso número size in GeraBoleto, so writing the first title fails.
            Banco(5, "748");
            bool impresso = true, remessa = true;
            List<string> caixas = Dialogos.Responder(() => impresso = new UtilBoleto().ImprimeBoleto(1, "1, 2", "I"));
            caixas.AddRange(Dialogos.Responder(() => remessa = new UtilBoleto().GerarRemesa(1, "1, 2", "R")));

            Assert.False(impresso);
            Assert.False(remessa);
            // Two dialogs from the two calls, none of them the e-mail prompt, and no print log or
            // remittance folder.
            Assert.Equal(2, caixas.Count);
            Assert.DoesNotContain(caixas, c => c.Contains("E-mail"));
            Assert.False(File.Exists(Path.Combine(Pasta, "impressao.log")));
            Assert.False(Directory.Exists(PastaRemessa));
            Assert.Equal(new[] { "N||", "N||" }, Titulos12());
            Assert.Equal(new[] { "5|0" }, Linhas("SELECT numero_remessa, (SELECT COUNT(*) FROM remessa_enviada) FROM conta_bancaria"));
        }

        /// <summary>A title line of the bank stand-in's return layout (see stubs/ACBrLib/Boleto/ACBrBoleto.cs).</summary>
        private static string LinhaRetorno(string nossoNumero, string documento, string ocorrencia, string credito, int recebido, int juros, string motivo) =>
            "1" + nossoNumero.PadRight(20) + documento.PadRight(15) + "10032031" + "15000".PadLeft(13, '0') + "12345678909".PadRight(14)
            + "ANA SILVA ME".PadRight(40) + ocorrencia + credito.PadLeft(8, '0') + recebido.ToString().PadLeft(13, '0')
            + new string('0', 13) + juros.ToString().PadLeft(13, '0') + motivo;

        /// <summary>
        /// The return file holds a payment (06) of 151,20 with 1,20 interest, a confirmation (02)
        /// and a rejection (03) whose reason splits into code 08 and text; amounts are in cents.
        /// </summary>
        [Fact]
        public void LeRetorno_baixa_so_o_pago_e_lista_pago_nao_pago_e_rejeitado()
        {
            Banco(5);
            // The credit date is two days before today.
            DateTime credito = DateTime.Today.AddDays(-2);
            Directory.CreateDirectory(PastaRetorno);
            File.WriteAllLines(Path.Combine(PastaRetorno, "RET001.ret"), new[] { "0RETORNO341",
                LinhaRetorno("9000001", "7001", "06", credito.ToString("ddMMyyyy"), 15120, 120, ""),
                LinhaRetorno("9000002", "7002", "02", "", 0, 0, ""),
                LinhaRetorno("9000003", "7003", "03", "", 0, 0, "08NOSSO NUMERO INVALIDO"), "9000003" });
            bool ok = false;
            List<string> caixas = Dialogos.Responder(() => ok = new UtilBoleto().LeRetorno(PastaRetorno, "RET001.ret", true));

            Assert.True(ok);
            Assert.Empty(caixas);
            Assert.Equal(new[] { "000001|06-Liquidação Normal||151,20", "000002|02-Entrada Confirmada||0", "000003|03-Entrada Rejeitada|08-NOSSO NUMERO INVALIDO|0" },
                UtilBoleto.ListaBaixados.Cast<BaixaTituloAutomatico>().Select(b => b.NossoNumero + "|" + b.DescricaoTipoOcorrencia + "|" + b.MotivoRejeicao + "|" + b.ValorRecebido));
            // Only title 1 is settled: paid and interest amounts, credit date, payment method 2,
            // payment place 3, account 1 and payment 1. Titles 2 and 3 keep payment method 1 and
            // gain nothing else.
            Assert.Equal(new[] { "1|151,2|1,2|" + credito.ToString("dd/MM/yyyy") + " 00:00:00|2|3|1|1", "2||||1|||", "3||||1|||" },
                Linhas("SELECT conta_pagar_receber_id, valor_pago, valor_juros, data_pagamento, forma_pagamento_id, local_pagamento_id, conta_bancaria_id, pagamento_id FROM conta_pagar_receber WHERE conta_pagar_receber_id < 4 ORDER BY 1"));
            // One payment, one account movement and one audit row are written for the single
            // settled title.
            Assert.Equal(new[] { "CR|151,2" }, Linhas("SELECT tipo, valor FROM pagamento"));
            Assert.Equal(new[] { "1|1|151,2|Recto. Aut. Tit.: 7001 - ANA SILVA ME" }, Linhas("SELECT conta_bancaria_id, pagamento_id, valor_credito, observacao FROM conta_movimentacao"));
            Assert.Equal(new[] { "Baixa Contas Receber - Retorno Boleto|1" }, Linhas("SELECT operacao, usuario_id FROM auditoria"));
        }

        [Fact]
        public void LeRetorno_configura_o_banco_da_conta_e_nao_o_da_chamada_anterior()
        {
            Banco(5);
            // A first run with bank 341 leaves its cedente.ini behind; after reseeding with bank
            // 237, LeRetorno must write 237 with index 5 instead of keeping the old settings.
            Dialogos.Responder(() => new UtilBoleto().GerarRemesa(1, "1, 2", "R"));
            Banco(5, "237");
            Directory.CreateDirectory(PastaRetorno);
            File.WriteAllLines(Path.Combine(PastaRetorno, "RET237.ret"), new[] { "0RETORNO237", LinhaRetorno("9000002", "7002", "02", "", 0, 0, ""), "9000001" });
            bool ok = false;
            List<string> caixas = Dialogos.Responder(() => ok = new UtilBoleto().LeRetorno(PastaRetorno, "RET237.ret", true));

            Assert.True(ok);
            Assert.Empty(caixas);
            string cedente = File.ReadAllText(Path.Combine(Pasta, "cedente.ini"));
            Assert.Contains("Numero=237", cedente);
            Assert.Contains("IndiceACBr=5", cedente);
        }

        [Fact]
        public void RetornaCondicaoInBoletos_da_os_titulos_de_boleto_nao_impressos_da_nota()
        {
            Banco(5);
            // Only titles 1 and 2 qualify: title 3 is already printed, 4 has another document type
            // and 5 belongs to invoice 8.
            string ids = UtilBoleto.RetornaCondicaoInBoletos(7);

            Assert.Equal(new[] { "1", "2" }, ids.Split(',').Select(x => x.Trim()).Where(x => x != ""));
        }
    }
}
