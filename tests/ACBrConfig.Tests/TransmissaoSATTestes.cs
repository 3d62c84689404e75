/*
 * Tests the SAT CF-e jobs of TransmissaoSAT_ACBr, issuing, cancelling, status query and receipt
 * printing, plus the NF-e INI it builds, against a rebuilt test database and the files the device
 * writes. Each test instance seeds three invoices: 1 and 2 are model 59 (the first paid with
 * change, the second with no payment), and 3 is model 55. Emitir issues through the caller's
 * transaction as the ERP screen does, and Ini calls ToNFCeIni while collecting any exception.
 * Results are read back from the nf_saida row, the VENDAS and CANCELAMENTOS folders, xml_temp and
 * the print output file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ACBrLib.Core;
using ACBrLib.Sat;
using Xunit;

namespace ACBrConfig.Tests
{
    /// <summary>SAT CF-e jobs (issue, cancel, status, receipt printing) and the NF-e INI of TransmissaoSAT_ACBr.</summary>
    public class TransmissaoSATTestes
    {
        /// <summary>
        /// Used both in the seed data and in file names, so the cleanup and the path assertions
        /// match what the device writes.
        /// </summary>
        private const string Cnpj = "61590590000159";

        /// <summary>
        /// A static initializer, so the three Nota calls run once per test run; the text is reused
        /// by every constructor.
        /// </summary>
        private static readonly string Dados = @"
INSERT INTO empresa (cnpj, ie, im, razao_social, nome_fantasia, telefone, cep, logradouro, numero, complemento, bairro, cod_ibge, cidade, estado, codigo_uf, nfe_ambiente, cnpj_autorizado1, cnpj_autorizado2, cnpj_autorizado3)
 VALUES ('" + Cnpj + @"', '111222333444', '', 'MERCADO SAT TESTE LTDA', 'MERCADO SAT', '1133334444', '01310-100', 'AV PAULISTA', '900', '', 'BELA VISTA', '3550308', 'SAO PAULO', 'SP', 35, '2', '', '', '');
INSERT INTO configuracao_sistema (empresa_id, tipo_empresa, tipo_emissao_nfe, contingencia_nfe_justificativa) VALUES (1, '1', '1', '');
INSERT INTO config_frente_caixa (empresa_id, id_terminal, tp_emis) VALUES (1, 7, '1');
INSERT INTO natureza_operacao (nome_natureza) VALUES ('VENDA');
INSERT INTO pessoa (nome_pessoa, razao_social) VALUES ('JOAO DA SILVA', 'JOAO DA SILVA');
INSERT INTO pessoa_documento (pessoa_id, cpfcnpj, ie) VALUES (1, '52998224725', '');
INSERT INTO pessoa_endereco (pessoa_id, logradouro, numero, complemento, bairro, cep, codibge, codigo_pais, nome_pais) VALUES (1, 'RUA AUGUSTA', '10', '', 'CONSOLACAO', '01305000', 3550308, 1058, 'BRASIL');
INSERT INTO cidade (cod_cidade, nome_cidade, estado) VALUES (3550308, 'SAO PAULO', 'SP');
INSERT INTO produto (empresa_id, nome_produto, ean, ncm, cest, unidade, codigo_anp, peso) VALUES (1, 'CAFE TORRADO 500G', '7891000315507', '09012100', '1709600', 'UN', '', 0.5);
INSERT INTO forma_pagamento (forma_pagamento_nfe_id, cartao, codigo_adm_mfe_sat) VALUES ('01', 'N', '');
" + Nota(1, "59", 30) + Nota(2, "59", 0) + Nota(3, "55", 25);

        /// <summary>An invoice of 2 x 12,50 to customer 1; pago &gt; 0 adds a cash payment with the change.</summary>
        private static string Nota(int id, string modelo, decimal pago) => string.Format(@"
INSERT INTO nf_saida (pessoa_id, natureza_operacao_id, modelo, serie, numero_nota, data_emissao, tipo, indpres, indfinal, finnfe, tipo_frete, observacao,
 base_icms, valor_icms, base_icms_st, valor_icms_st, valor_produtos, valor_frete, valor_seguro, valor_desconto, valor_iss, valor_ipi, valor_pis, valor_cofins, valor_despesas, valor_nf, status)
 VALUES (1, 1, '{1}', '1', {0}00, '2025-03-10 09:00:00', 'S', '1', '1', '1', '9', '', 25, 4.5, 0, 0, 25, 0, 0, 0, 0, 0, 0.16, 0.76, 0, 25, 'A');
INSERT INTO nf_saida_itens (nf_saida_id, numero_item, produto_id, cfop, cst, cst_pis_cofins, orig_N11, quantidade, preco_venda, valor_total, valor_desconto, valor_despesas,
 base_calc_icms, aliquota_icms_debito, valor_icms, base_pis, aliquota_pis, valor_pis, base_cofins, aliquota_cofins, valor_cofins)
 VALUES ({0}, 1, 1, '5102', '000', '01', '0', 2, 12.5, 25, 0, 0, 25, 18, 4.5, 25, 0.65, 0.16, 25, 3, 0.76);
{2}", id, modelo, pago > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "INSERT INTO nf_saida_pagamento (nf_saida_id, forma_pagamento_id, valor, troco) VALUES ({0}, 1, {1}, {2});", id, pago, pago - 25) : "");

        /// <summary>
        /// Joins the parts under the start-up folder, for example
        /// VENDAS\61590590000159\AD&lt;key&gt;.xml.
        /// </summary>
        private static string Pasta(params string[] partes) => Path.Combine(Application.StartupPath, Path.Combine(partes));

        /// <summary>
        /// xUnit runs this before each test, so every test gets a fresh database and no CF-e files
        /// of this company.
        /// </summary>
        public TransmissaoSATTestes()
        {
            BancoTeste.Criar(Dados);
            // Configuration has to load after the database is rebuilt, since it reads rows created
            // there.
            UTEIS.CarregaConfiguracoes.Carregar(1, 1);
            // The device reads its UF from the library configuration, as CarregaConfig writes it.
            using (var sat = new ACBrSat("", ""))
            {
                sat.ConfigGravarValor(ACBrSessao.DFe, "UF", "SP");
                sat.ConfigGravar();
            }
            // Removing the whole folders lets the file assertions see only the CF-e issued or
            // cancelled by the current test.
            foreach (var pasta in new[] { Pasta("VENDAS", Cnpj), Pasta("CANCELAMENTOS", Cnpj) })
                if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            if (Directory.Exists(Pasta("xml_temp")))
                foreach (var arquivo in Directory.GetFiles(Pasta("xml_temp"), "??????" + Cnpj + "59*-nfee.xml")) File.Delete(arquivo);
        }

        /// <summary>Issues the CF-e of an invoice as the ERP screen does: the caller's transaction, committed afterwards.</summary>
        private static (bool ok, List<string> caixas, RetornoEventArgs evento) Emitir(int idNota)
        {
            // ok and evento are written inside the lambda and read after Responder returns.
            bool ok = false;
            RetornoEventArgs evento = null;
            var sat = new TransmissaoSAT_ACBr();
            sat.OnRetornoReceived += (s, e) => evento = e;
            var caixas = Dialogos.Responder(() =>
            {
                using (var c = new DB.ConexaoSql().Open())
                {
                    // The DAOs share this connection and transaction, so the writes made by
                    // TransmitirSAT_ACBr become visible only after the commit below.
                    var tran = c.BeginTransaction();
                    // The customer name, remark and CPF passed here are the ones the tests later
                    // find in the CF-e XML.
                    ok = sat.TransmitirSAT_ACBr(tran, new DAO.NfSaidaDAO(c), new DAO.NfSaidaPagamentoDAO(c), "2", idNota, 1,
                        "JOAO DA SILVA", "VOLTE SEMPRE", "52998224725", "SAT", "PDV", "");
                    // The commit runs inside Responder, so boxes shown up to it are collected as
                    // well.
                    tran.Commit();
                }
            });
            return (ok, caixas, evento);
        }

        private static Dictionary<string, string> Linha(int idNota)
        {
            using (var c = new DB.ConexaoSql().Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT chave_nfe, xml, status, status_sefaz FROM nf_saida WHERE nf_saida_id = @id";
                cmd.Parameters.AddWithValue("@id", idNota);
                using (var dr = cmd.ExecuteReader())
                {
                    // The result of Read is not checked; for a NULL column DBNull gives "" from
                    // ToString, which the refused-CF-e test relies on.
                    dr.Read();
                    var linha = new Dictionary<string, string>();
                    foreach (var col in new[] { "chave_nfe", "xml", "status", "status_sefaz" }) linha[col] = dr[col].ToString();
                    return linha;
                }
            }
        }

        private static void Executar(string sql)
        {
            using (var c = new DB.ConexaoSql().Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>ToNFCeIni of an invoice as the ERP calls it; an exception it throws comes back in erro.</summary>
        private static (string texto, Exception erro, List<string> caixas) Ini(int idNota)
        {
            string texto = null;
            Exception erro = null;
            // The exception is caught inside Responder, so the boxes are still returned and texto
            // stays null when ToNFCeIni throws.
            var caixas = Dialogos.Responder(() => erro = Record.Exception(() =>
            {
                using (var c = new DB.ConexaoSql().Open())
                    texto = new TransmissaoSAT_ACBr().ToNFCeIni(null, new DAO.NfSaidaDAO(c), idNota, "", "", "", "NFE");
            }));
            return (texto, erro, caixas);
        }

        private static string ImpressaoDe(string chave) =>
            string.Join("\n", Array.FindAll(File.Exists(SaidaStandIn.ArquivoImpressao) ? File.ReadAllLines(SaidaStandIn.ArquivoImpressao) : new string[0], l => l.Contains(chave)));

        /// <summary>
        /// Issuing invoice 1 writes the key, compressed XML and status inside the transaction, and
        /// stores the device's XML in VENDAS and xml_temp.
        /// </summary>
        [Fact]
        public void TransmitirSAT_ACBr_emite_o_CFe_e_grava_chave_xml_e_status_na_transacao()
        {
            var r = Emitir(1);

            Assert.True(r.ok);
            Assert.Empty(r.caixas);
            Assert.True(r.evento.Sucesso);
            var linha = Linha(1);
            string chave = linha["chave_nfe"];
            Assert.Equal(44, chave.Length);
            // The device's file is named AD followed by the key.
            string arquivo = Pasta("VENDAS", Cnpj, "AD" + chave + ".xml");
            string xml = File.ReadAllText(arquivo);
            Assert.Equal(xml, UTEIS.UteisForms.DescomprimirXML(linha["xml"]));
            Assert.Equal("F", linha["status"]);
            Assert.Equal("100", linha["status_sefaz"]);
            Assert.Equal(xml, File.ReadAllText(Pasta("xml_temp", chave + "-nfee.xml")));
            // The INI built from the invoice reached the device: item, payment with its change, customer, remarks.
            Assert.Contains("<xProd>CAFE TORRADO 500G</xProd>", xml);
            Assert.Contains("<vCFe>25.00</vCFe>", xml);
            Assert.Contains("<cMP>01</cMP><vMP>30.00</vMP>", xml);
            // Change: 30 paid on a total of 25 gives 5.00.
            Assert.Contains("<vTroco>5.00</vTroco>", xml);
            Assert.Contains("<CPF>52998224725</CPF>", xml);
            // The till number comes from config_frente_caixa.id_terminal 7, written with three
            // digits.
            Assert.Contains("<numeroCaixa>007</numeroCaixa>", xml);
            Assert.Contains("<infCpl>VOLTE SEMPRE</infCpl>", xml);
        }

        /// <summary>
        /// Invoice 2 has no payment row, so the device refuses it; the row keeps no key and status
        /// A.
        /// </summary>
        [Fact]
        public void TransmitirSAT_ACBr_recusado_pelo_SAT_mostra_a_mensagem_e_nao_grava()
        {
            var r = Emitir(2);

            Assert.False(r.ok);
            Assert.False(r.evento.Sucesso);
            Assert.Equal(new[] { "Erro na emissão do SAT ! \nErro de validação do conteúdo." }, r.caixas);
            var linha = Linha(2);
            Assert.Equal("", linha["chave_nfe"]);
            Assert.Equal("A", linha["status"]);
        }

        /// <summary>
        /// Cancelling an issued CF-e writes the ADC file and prints the cancellation receipt.
        /// </summary>
        [Fact]
        public void CancelarSAT_cancela_o_CFe_emitido_e_imprime_o_extrato_de_cancelamento()
        {
            Assert.True(Emitir(1).ok);
            string chave = Linha(1)["chave_nfe"];
            bool ok = false;

            var caixas = Dialogos.Responder(() => ok = new TransmissaoSAT_ACBr().CancelarSAT(chave));

            Assert.True(ok);
            Assert.Empty(caixas);
            Assert.True(File.Exists(Pasta("CANCELAMENTOS", Cnpj, "ADC" + chave + ".xml")));
            // The last line printed for this key must be the cancellation receipt; the issue
            // receipt printed earlier comes before it.
            Assert.EndsWith("|CANCELAMENTO SAT|" + chave + "|", ImpressaoDe(chave));
        }

        /// <summary>
        /// A key under which no CF-e was issued is refused with a box and a false result.
        /// </summary>
        [Fact]
        public void CancelarSAT_de_chave_desconhecida_mostra_a_mensagem_e_retorna_false()
        {
            bool ok = true;

            var caixas = Dialogos.Responder(() => ok = new TransmissaoSAT_ACBr().CancelarSAT("35250361590590000159599000000010000011234567"));

            Assert.False(ok);
            Assert.Equal(new[] { "Erro na emissão do SAT ! \nCupom inválido Informar o administrador." }, caixas);
        }

        /// <summary>
        /// The status query reports through a single box, not through its return.
        /// </summary>
        [Fact]
        public void ConsultaStatusServicoSAT_mostra_o_estado_do_SAT()
        {
            var caixas = Dialogos.Responder(() => new TransmissaoSAT_ACBr().ConsultaStatusServicoSAT());

            Assert.Equal(new[] { "SAT-CFe em operação !" }, caixas);
        }

        /// <summary>
        /// Both calls print the receipt, with the default argument and with 1, so two lines end
        /// with the receipt of this key.
        /// </summary>
        [Fact]
        public void ImprimeDanfeSAT_imprime_o_extrato_do_CFe()
        {
            Assert.True(Emitir(1).ok);
            string chave = Linha(1)["chave_nfe"];
            string xml = File.ReadAllText(Pasta("VENDAS", Cnpj, "AD" + chave + ".xml"));
            var sat = new TransmissaoSAT_ACBr();

            var caixas = Dialogos.Responder(() => { sat.ImprimeDanfeSAT(xml); sat.ImprimeDanfeSAT(xml, 1); });

            Assert.Empty(caixas);
            string[] impressos = ImpressaoDe(chave).Split('\n');
            Assert.Equal(2, impressos.Length);
            Assert.All(impressos, l => Assert.EndsWith("|EXTRATO SAT|" + chave + "|", l));
        }

        /// <summary>
        /// An empty XML shows a box instead of reaching the printer.
        /// </summary>
        [Fact]
        public void ImprimeDanfeSAT_sem_XML_mostra_a_mensagem()
        {
            var caixas = Dialogos.Responder(() => new TransmissaoSAT_ACBr().ImprimeDanfeSAT(""));

            Assert.Equal(new[] { "Esta nota não possui XML para ser impresso !" }, caixas);
        }

        /// <summary>
        /// The SAT class also builds an NF-e INI; invoice 3 is model 55 with number 300.
        /// </summary>
        [Fact]
        public void ToNFCeIni_monta_o_INI_da_NFe_da_nota()
        {
            string texto = null;

            var caixas = Dialogos.Responder(() =>
            {
                using (var c = new DB.ConexaoSql().Open())
                    texto = new TransmissaoSAT_ACBr().ToNFCeIni(null, new DAO.NfSaidaDAO(c), 3, "", "", "", "NFE");
            });

            Assert.Empty(caixas);
            var ini = ACBrIniFile.Parse(texto);
            Assert.Equal("55", ini["Identificacao"]["mod"]);
            Assert.Equal("300", ini["Identificacao"]["nNF"]);
            // This INI names the issuer field CNPJ, where TransmissaoACBr uses CNPJCPF.
            Assert.Equal(Cnpj, ini["Emitente"]["CNPJ"]);
            Assert.Equal("52998224725", ini["Destinatario"]["CNPJCPF"]);
            Assert.Equal("CAFE TORRADO 500G", ini["Produto001"]["Descricao"]);
            Assert.Equal("1709600", ini["Produto001"]["CEST"]);
            Assert.Equal("25,00", ini["Total"]["vNF"]);
            Assert.Equal("01", ini["pag001"]["tPag"]);
            Assert.Equal("25,00", ini["pag001"]["vPag"]);
        }

        [Fact]
        public void ToNFCeIni_do_Simples_manda_o_item_CST_051_como_CSOSN_900()
        {
            // The regime and the CST are changed after the constructor loaded the configuration,
            // so it is loaded again.
            Executar("UPDATE configuracao_sistema SET tipo_empresa = '2'; UPDATE nf_saida_itens SET cst = '051' WHERE nf_saida_id = 3;");
            UTEIS.CarregaConfiguracoes.Carregar(1, 1);

            var r = Ini(3);

            Assert.Null(r.erro);
            var ini = ACBrIniFile.Parse(r.texto);
            Assert.Equal("1", ini["Emitente"]["CRT"]);
            Assert.Equal("900", ini["ICMS001"]["CSOSN"]);
            // CST is empty, so the item goes only under the Simples group.
            Assert.Equal("", ini["ICMS001"]["CST"]);
        }

        /// <summary>
        /// A first successful build leaves loaded invoice data behind; the failing second build
        /// must throw and not return that data.
        /// </summary>
        [Fact]
        public void ToNFCeIni_de_nota_que_nao_carrega_lanca_o_erro_em_vez_de_usar_a_nota_anterior()
        {
            Assert.Null(Ini(3).erro);
            // 'ontem' is not a date, so reading invoice 2 throws FormatException.
            Executar("UPDATE nf_saida SET data_emissao = 'ontem' WHERE nf_saida_id = 2");

            var r = Ini(2);

            Assert.IsType<FormatException>(r.erro);
            Assert.Null(r.texto);
        }

        /// <summary>
        /// Invoice 2 becomes an NF-e of a new recipient whose address fails to load; the INI must
        /// not fall back to invoice 3's recipient.
        /// </summary>
        [Fact]
        public void ToNFCeIni_de_NFe_cujo_destinatario_nao_carrega_nao_usa_o_destinatario_anterior()
        {
            Assert.Null(Ini(3).erro);
            // The country code of the new address is far longer than 1058, and the test expects
            // reading it to fail.
            Executar(@"INSERT INTO pessoa (nome_pessoa, razao_social) VALUES ('MARIA SOUZA', 'MARIA SOUZA');
INSERT INTO pessoa_documento (pessoa_id, cpfcnpj, ie) VALUES (2, '11144477735', '');
INSERT INTO pessoa_endereco (pessoa_id, logradouro, numero, complemento, bairro, cep, codibge, codigo_pais, nome_pais) VALUES (2, 'RUA B', '2', '', 'CENTRO', '01305000', 3550308, 10580000000, 'BRASIL');
UPDATE nf_saida SET modelo = '55', pessoa_id = 2 WHERE nf_saida_id = 2;");

            var r = Ini(2);

            // Two boxes starting with " Erro :: " are shown, and the exception still reaches the
            // caller with no text returned.
            Assert.Equal(2, r.caixas.Count);
            Assert.All(r.caixas, c => Assert.StartsWith(" Erro :: ", c));
            Assert.NotNull(r.erro);
            Assert.Null(r.texto);
        }
    }
}
