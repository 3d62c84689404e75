/*
 * Integration tests for the NF-e/NFC-e path of TransmissaoACBr, run against a test database and
 * the SEFAZ store that the tests read under the start-up folder. Each test seeds the database
 * through Preparar with one authorizable model-55 invoice, optionally reshaped by extra SQL. It
 * then calls TransmitirACBr or a lookup method, records every message box through
 * Dialogos.Responder, and checks the nf_saida row through Nota, the sale XML file, and the files
 * in the SEFAZ store. The constructor runs before each test, rewriting the library configuration
 * and clearing this company's files so that no test sees another's notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ACBrConfig.Tests
{
    /// <summary>NF-e / NFC-e: building, sending and finding the note (TransmissaoACBr).</summary>
    public class TransmissaoACBrTestes
    {
        /// <summary>
        /// Store files are matched as "??????" + Cnpj: in a 44-digit access key the CNPJ starts
        /// after six characters (two for the UF code, four for year and month), so these six are
        /// left free.
        /// </summary>
        private const string Cnpj = "43210987000155";

        /// <summary>
        /// The rows a model-55 NF-e needs to be authorized: the company (SP, regime normal) and its settings,
        /// the operation, the customer with document and address, two products, the invoice (number 101,
        /// series 7, 130,00) with its two items, two payments (cash and PIX) and one receivable.
        /// </summary>
        public const string DadosNFe = @"
INSERT INTO empresa (cnpj, ie, im, razao_social, nome_fantasia, telefone, cep, logradouro, numero, complemento, bairro,
    cod_ibge, cidade, estado, codigo_uf, nfe_ambiente, email)
VALUES ('43210987000155', '111222333444', '', 'COMERCIO EXEMPLO LTDA', 'LOJA EXEMPLO', '1133334444', '01310-100',
    'AVENIDA PAULISTA', '1000', '', 'BELA VISTA', '3550308', 'SAO PAULO', 'SP', 35, '2', 'loja@exemplo.com.br');
INSERT INTO configuracao_sistema (empresa_id, tipo_emissao_nfe, tipo_empresa, reforma_tributaria_habilitar, info_complementar_nfe)
VALUES (1, '1', '1', 'N', '');
INSERT INTO config_frente_caixa (empresa_id, id_terminal, tp_emis) VALUES (1, 1, '1');

INSERT INTO natureza_operacao (nome_natureza) VALUES ('VENDA DE MERCADORIA');
INSERT INTO cidade (cod_cidade, nome_cidade, estado) VALUES (3550308, 'SAO PAULO', 'SP');
INSERT INTO pessoa (nome_pessoa, razao_social) VALUES ('CLIENTE EXEMPLO', 'CLIENTE EXEMPLO LTDA');
INSERT INTO pessoa_documento (pessoa_id, cpfcnpj, ie) VALUES (1, '11222333000181', 'ISENTO');
INSERT INTO pessoa_endereco (pessoa_id, logradouro, numero, complemento, bairro, cep, codibge, codigo_pais, nome_pais)
VALUES (1, 'RUA DAS FLORES', '25', '', 'CENTRO', '01001000', 3550308, 1058, 'BRASIL');
INSERT INTO pessoa_contato (pessoa_id, email, telefone_celular) VALUES (1, 'cliente@exemplo.com.br', '11999998888');

INSERT INTO produto (empresa_id, nome_produto, ean, ncm, cest, unidade, cbenef, codigo_anp, peso)
VALUES (1, 'CANETA AZUL', '', '96081000', '', 'UN', '', '', 0.01);
INSERT INTO produto (empresa_id, nome_produto, ean, ncm, cest, unidade, cbenef, codigo_anp, peso)
VALUES (1, 'CADERNO 96 FOLHAS', '', '48202000', '', 'UN', '', '', 0.3);

INSERT INTO nf_saida (pessoa_id, natureza_operacao_id, modelo, serie, numero_nota, data_emissao, tipo, indpres, indfinal,
    finnfe, tipo_frete, ind_compra_gov, observacao, base_icms, valor_icms, base_icms_st, valor_icms_st, valor_produtos,
    valor_frete, valor_seguro, valor_desconto, valor_iss, valor_ipi, valor_pis, valor_cofins, valor_despesas, valor_nf,
    valor_fcp, valor_fcp_st, valor_icms_monoret, valor_fcp_uf_dest, valor_icms_uf_dest, valor_icms_uf_remet, status_xml_envio, status)
VALUES (1, 1, '55', '7', 101, GETDATE(), 'S', '1', '1', '1', '9', 0, '', 130, 23.4, 0, 0, 130,
    0, 0, 0, 0, 0, 0, 0, 0, 130, 0, 0, 0, 0, 0, 0, '0', 'D');

INSERT INTO nf_saida_itens (nf_saida_id, numero_item, produto_id, cfop, cst, cst_pis_cofins, cbenef, orig_N11,
    quantidade, preco_venda, valor_total, valor_desconto, valor_frete, valor_seguro, valor_despesas, percentual_ipi, valor_ipi,
    base_calc_icms, aliquota_icms_debito, valor_icms, base_calc_icms_st, aliquota_icms_st_debito, valor_icms_st,
    base_pis, aliquota_pis, valor_pis, base_cofins, aliquota_cofins, valor_cofins)
VALUES (1, 1, 1, '5102', '000', '07', '', '0', 10, 3, 30, 0, 0, 0, 0, 0, 0, 30, 18, 5.4, 0, 0, 0, 0, 0, 0, 0, 0, 0);
INSERT INTO nf_saida_itens (nf_saida_id, numero_item, produto_id, cfop, cst, cst_pis_cofins, cbenef, orig_N11,
    quantidade, preco_venda, valor_total, valor_desconto, valor_frete, valor_seguro, valor_despesas, percentual_ipi, valor_ipi,
    base_calc_icms, aliquota_icms_debito, valor_icms, base_calc_icms_st, aliquota_icms_st_debito, valor_icms_st,
    base_pis, aliquota_pis, valor_pis, base_cofins, aliquota_cofins, valor_cofins)
VALUES (1, 2, 2, '5102', '000', '07', '', '0', 5, 20, 100, 0, 0, 0, 0, 0, 0, 100, 18, 18, 0, 0, 0, 0, 0, 0, 0, 0, 0);

INSERT INTO forma_pagamento (forma_pagamento_nfe_id, cartao, codigo_adm_mfe_sat) VALUES ('01', 'N', '');
INSERT INTO forma_pagamento (forma_pagamento_nfe_id, cartao, codigo_adm_mfe_sat) VALUES ('17', 'N', '');
INSERT INTO nf_saida_pagamento (nf_saida_id, forma_pagamento_id, valor, troco) VALUES (1, 1, 50, 0);
INSERT INTO nf_saida_pagamento (nf_saida_id, forma_pagamento_id, valor, troco) VALUES (1, 2, 80, 0);
INSERT INTO conta_pagar_receber (tipo, pessoa_id, nf_saida_id, numero_documento, data_vencimento, valor, valor_documento)
VALUES ('S', 1, 1, '101/1', GETDATE(), 130, 130);
";

        /// <summary>
        /// xUnit builds a new instance for each test, so this configuration and cleanup run before
        /// every test.
        /// </summary>
        public TransmissaoACBrTestes()
        {
            // The library configuration is written and saved once through a short-lived instance,
            // so any ACBrNFe the code under test opens afterwards sees these paths and settings.
            var lib = new ACBrLib.NFe.ACBrNFe("", "");
            lib.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "PathNFe", Application.StartupPath + "\\XML_VENDAS\\NFe\\");
            lib.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "PathEvento", Application.StartupPath + "\\XML_EVENTOS\\NFe\\");
            lib.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "PathInu", Application.StartupPath + "\\XML_INUT\\NFe\\");
            // Together with SepararPorModelo, this puts sale files under
            // XML_VENDAS\NFe\<CNPJ>\<model folder>, the layout ArquivoVenda rebuilds.
            lib.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "SepararPorCNPJ", true);
            lib.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "SepararPorModelo", true);
            lib.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "Ambiente", 1);
            lib.ConfigGravarValor(ACBrLib.Core.ACBrSessao.DFe, "UF", "SP");
            // Without this save, the values set above stay in the disposed instance and never
            // reach the code under test.
            lib.ConfigGravar("");
            lib.Dispose();

            // The SEFAZ store and the sale files of this company are cleared: each test starts with nothing sent.
            string loja = Path.Combine(Application.StartupPath, "sefaz", "nfe");
            // The store can hold notes of other companies, so only files whose names carry this
            // CNPJ at the key position are deleted.
            if (Directory.Exists(loja))
                foreach (string arquivo in Directory.GetFiles(loja, "??????" + Cnpj + "*"))
                    File.Delete(arquivo);
            // Voided ranges in this folder are named with the CNPJ first, so the pattern differs
            // from the one used for notes.
            string inutilizadas = Path.Combine(Application.StartupPath, "sefaz", "inut");
            if (Directory.Exists(inutilizadas))
                foreach (string arquivo in Directory.GetFiles(inutilizadas, Cnpj + "-*"))
                    File.Delete(arquivo);
            // The whole CNPJ folder is removed, with both the NFe and NFCe subfolders, so a test
            // can assert that no sale file was written.
            string vendas = Path.Combine(Application.StartupPath, "XML_VENDAS", "NFe", Cnpj);
            if (Directory.Exists(vendas))
                Directory.Delete(vendas, true);
            // XmlEnvio is static and outlives test instances; it is reset here so a test cannot
            // pick up the XML another test sent.
            TransmissaoACBr.XmlEnvio = "";
        }

        /// <summary>
        /// The extra SQL is appended after DadosNFe, so its UPDATEs and INSERTs act on rows that
        /// already exist, such as invoice 1 and item 1.
        /// </summary>
        private static void Preparar(string sqlExtra = "")
        {
            BancoTeste.Criar(DadosNFe + sqlExtra);
            // Configuration is loaded only after the database is rebuilt; loading it earlier would
            // read the previous test's rows.
            UTEIS.CarregaConfiguracoes.Carregar(1, 1);
        }

        /// <summary>
        /// Returns the fields of one nf_saida row by column name, with NULLs turned into "" so
        /// tests can compare with "" instead of null.
        /// </summary>
        private static Dictionary<string, string> Nota(int id)
        {
            var linha = new Dictionary<string, string>();
            using (var c = new DB.ConexaoSql().Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT chave_nfe, protocolo, recibo, status, status_sefaz, mensagem_sefaz, status_xml_envio, xml, xml_envio FROM nf_saida WHERE nf_saida_id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                using (var dr = cmd.ExecuteReader())
                {
                    // A missing invoice fails the test here rather than returning an empty
                    // dictionary.
                    Assert.True(dr.Read());
                    for (int i = 0; i < dr.FieldCount; i++)
                        linha[dr.GetName(i)] = dr.IsDBNull(i) ? "" : dr.GetValue(i).ToString();
                }
            }
            return linha;
        }

        /// <summary>Runs sql with @valor and returns its first value (0 when it returns none).</summary>
        private static int Sql(string sql, object valor = null)
        {
            using (var c = new DB.ConexaoSql().Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                // The @valor parameter is always added, as DBNull when no value is given, so
                // statements that never use it still run.
                cmd.Parameters.AddWithValue("@valor", valor ?? DBNull.Value);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
        }

        /// <summary>
        /// Example: pasta "NFe" and a key K give XML_VENDAS\NFe\43210987000155\NFe\K-nfe.xml,
        /// matching the separation by CNPJ and by model set in the constructor.
        /// </summary>
        private static string ArquivoVenda(string pasta, string chave) =>
            Path.Combine(Application.StartupPath, "XML_VENDAS", "NFe", Cnpj, pasta, chave + "-nfe.xml");

        /// <summary>
        /// Counts the files of this company in the SEFAZ store; 0 when the folder was never
        /// created.
        /// </summary>
        private static int NotasNaSefaz()
        {
            string loja = Path.Combine(Application.StartupPath, "sefaz", "nfe");
            return Directory.Exists(loja) ? Directory.GetFiles(loja, "??????" + Cnpj + "*").Length : 0;
        }

        /// <summary>Transmits invoice 1 and checks that no box opened and that the call succeeded.</summary>
        private static void TransmitirSemCaixa(TransmissaoACBr t, string tipo, string origem = "", string cpfCnpj = "",
            string xmlEnvio = "", string statusXmlEnvio = "0", string chave = "")
        {
            bool ok = false;
            // Responder returns the texts of the boxes shown while the action runs; an empty list
            // means the transmission raised no message.
            Assert.Empty(Dialogos.Responder(() => ok = Transmitir(t, tipo, origem, cpfCnpj, 1, xmlEnvio, statusXmlEnvio, chave)));
            Assert.True(ok);
        }

        private static bool Transmitir(TransmissaoACBr t, string tipo, string origem = "", string cpfCnpj = "", int id = 1,
            string xmlEnvio = "", string statusXmlEnvio = "0", string chave = "")
        {
            // Every test sends "2" and 1 as the first and third arguments and empty strings in the
            // fourth and fifth; only the invoice, document, type, origin and resend fields vary.
            return t.TransmitirACBr("2", id, 1, "", "", cpfCnpj, tipo, origem, xmlEnvio, statusXmlEnvio, chave);
        }

        /// <summary>
        /// Full path of a model-55 note: authorization, storage of the key, protocol and compressed
        /// XML, the sale file and one audit entry.
        /// </summary>
        [Fact]
        public void TransmitirACBr_NFe_autoriza_e_grava_a_nota()
        {
            Preparar();
            var t = new TransmissaoACBr();
            RetornoEventArgs evento = null;
            // The handler keeps the last event raised, so evento holds the final outcome of the
            // transmission.
            t.OnRetornoReceived += (s, e) => evento = e;

            TransmitirSemCaixa(t, "NFE");

            Assert.True(evento.Sucesso);
            var nota = Nota(1);
            Assert.Equal(44, nota["chave_nfe"].Length);
            // The key opens with the UF code, which is 35 from empresa.codigo_uf.
            Assert.Equal("35", nota["chave_nfe"].Substring(0, 2));
            // Characters 6 to 33 are CNPJ(14) + model(2) + series(3) + number(9): 43210987000155 +
            // 55 + 007 + 000000101.
            Assert.Equal(Cnpj + "55007000000101", nota["chave_nfe"].Substring(6, 28));
            Assert.NotEqual("", nota["protocolo"]);
            Assert.Equal("F", nota["status"]);
            Assert.Equal("100", nota["status_sefaz"]);
            string xml = UTEIS.UteisForms.DescomprimirXML(nota["xml"]);
            Assert.Contains("Autorizado o uso da NF-e", xml);
            Assert.Contains("<nProt>" + nota["protocolo"] + "</nProt>", xml);
            Assert.Contains("CADERNO 96 FOLHAS", xml);
            // Splitting on "<det " leaves one more piece than there are occurrences; the trailing
            // space skips tags that only start with "det", such as "<detPag>".
            Assert.Equal(2, xml.Split(new[] { "<det " }, StringSplitOptions.None).Length - 1);
            // Two detPag blocks, one for each nf_saida_pagamento row (50 cash and 80 PIX).
            Assert.Equal(2, xml.Split(new[] { "<detPag>" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("11222333000181", xml);
            // The file on disk has to hold the same authorized XML that is stored compressed in
            // the row.
            Assert.Equal(xml, File.ReadAllText(ArquivoVenda("NFe", nota["chave_nfe"])));
            Assert.Equal(1, Sql("SELECT COUNT(*) FROM auditoria WHERE descricao = @valor", "ChaveNFe=" + nota["chave_nfe"]));
        }

        /// <summary>
        /// For an NFC-e, the CPF typed at the till replaces the customer's CNPJ as recipient, and
        /// the note goes under the NFCe folder.
        /// </summary>
        [Fact]
        public void TransmitirACBr_NFCe_autoriza_com_o_CPF_digitado_no_caixa()
        {
            // The old emission date lets the last assertion show that transmission wrote a new
            // date to the row.
            Preparar("UPDATE nf_saida SET modelo = '65', serie = '8', data_emissao = '2020-01-01';");
            TransmitirSemCaixa(new TransmissaoACBr(), "NFCE", "NFCE", "12345678909");

            var nota = Nota(1);
            // 65008 in the key is the model 65 and series 8 set by the UPDATE.
            Assert.Equal(Cnpj + "65008000000101", nota["chave_nfe"].Substring(6, 28));
            Assert.Equal("100", nota["status_sefaz"]);
            string xml = UTEIS.UteisForms.DescomprimirXML(nota["xml"]);
            Assert.Contains("<CPF>12345678909</CPF>", xml);
            Assert.Equal(xml, File.ReadAllText(ArquivoVenda("NFCe", nota["chave_nfe"])));
            // Invoice 1 is the only row, so a count of 1 means its 2020 date was replaced by one
            // after 2021.
            Assert.Equal(1, Sql("SELECT COUNT(*) FROM nf_saida WHERE data_emissao > @valor", new DateTime(2021, 1, 1)));
        }

        /// <summary>
        /// CREC takes the receipt number of an earlier send and recovers the authorized note from
        /// it, without building a new one.
        /// </summary>
        [Fact]
        public void TransmitirACBr_CREC_liquida_a_nota_pelo_recibo()
        {
            Preparar();
            var envio = new TransmissaoACBr();
            string resposta = "";
            envio.OnRetornoReceived += (s, e) => resposta = e.Retorno;
            // Only the event's response text is needed here; the box texts of this first send are
            // not checked.
            Dialogos.Responder(() => Transmitir(envio, "NFE"));
            var enviada = Nota(1);
            // The response is INI text; the receipt number is read from its Envio section.
            string recibo = ACBrLib.Core.ACBrIniFile.Parse(resposta)["Envio"]["NRec"];
            // The row's authorization data is wiped so that every value asserted below has to come
            // back through the CREC query.
            Sql("UPDATE nf_saida SET chave_nfe = NULL, protocolo = NULL, xml = NULL, status_sefaz = 105 WHERE nf_saida_id = 1");
            // The receipt is passed where other calls pass the origin, together with the XML that
            // was sent the first time.
            TransmitirSemCaixa(new TransmissaoACBr(), "CREC", recibo,
                xmlEnvio: UTEIS.UteisForms.DescomprimirXML(enviada["xml_envio"]));

            var nota = Nota(1);
            Assert.Equal(enviada["chave_nfe"], nota["chave_nfe"]);
            Assert.Equal(enviada["protocolo"], nota["protocolo"]);
            Assert.Equal(recibo, nota["recibo"]);
            Assert.Equal("100", nota["status_sefaz"]);
            string xml = UTEIS.UteisForms.DescomprimirXML(nota["xml"]);
            Assert.Contains("<nProt>" + nota["protocolo"] + "</nProt>", xml);
            Assert.Contains("Id=\"NFe" + nota["chave_nfe"] + "\"", xml);
        }

        /// <summary>
        /// Sale files can be found by key and by number plus series; writing a recovered XML over
        /// an existing file returns its path.
        /// </summary>
        [Fact]
        public void Arquivos_da_venda_sao_achados_pela_chave_e_pelo_numero_e_serie()
        {
            Preparar();
            Dialogos.Responder(() => Transmitir(new TransmissaoACBr(), "NFE"));
            string chave = Nota(1)["chave_nfe"];
            string conteudo = File.ReadAllText(ArquivoVenda("NFe", chave));
            var t = new TransmissaoACBr();

            Assert.Equal(conteudo, t.recuperar_xml("55", chave, false));
            string caminho = t.RetornaCaminho_xml("55", chave, false);
            Assert.Equal(conteudo, File.ReadAllText(caminho));
            // The path comes back but the file still holds the original content, so an existing
            // sale file is not overwritten with the given XML.
            Assert.Equal(caminho, t.CriaArquivoXMLRecuperado("55", chave, false, "<outro/>"));
            Assert.Equal(conteudo, File.ReadAllText(caminho));
            var achado = t.recuperar_xml_numero_serie("55", "101", "7");
            Assert.Equal(chave, achado.chaveNfe);
            Assert.Equal(conteudo, achado.xml);
            // Number 102 has no note, so the lookup returns null instead of an empty result.
            Assert.Null(t.recuperar_xml_numero_serie("55", "102", "7"));
        }

        /// <summary>
        /// Builds the INI without sending it and checks that NCM entries with a non-zero PIS/COFINS
        /// rate are the ones found.
        /// </summary>
        [Fact]
        public void ToNFCeIni_monta_a_nota_e_NCM_aliquota_zero_e_achado()
        {
            // NCM 96081000 gets rate 1.65 and 48202000 gets 0; the CEST and valor_iss changes
            // check that the product's CEST is carried over and that ISS is not read as import
            // tax.
            Preparar("INSERT INTO ncm_nao_tributado (ncm, percentual_pis_cofins) VALUES ('96081000', 1.65);" +
                     "INSERT INTO ncm_nao_tributado (ncm, percentual_pis_cofins) VALUES ('48202000', 0);" +
                     "UPDATE produto SET cest = '2803800' WHERE produto_id = 1; UPDATE nf_saida SET valor_iss = 12;");
            var t = new TransmissaoACBr();

            // ToNFCeIni returns the INI text the library loads; parsing it allows checks by
            // section and key.
            var ini = ACBrLib.Core.ACBrIniFile.Parse(t.ToNFCeIni(1, "", "", "", "NFE"));

            Assert.Equal("55", ini["Identificacao"]["mod"]);
            Assert.Equal("101", ini["Identificacao"]["nNF"]);
            Assert.Equal(Cnpj, ini["Emitente"]["CNPJCPF"]);
            Assert.Equal("11222333000181", ini["Destinatario"]["CNPJCPF"]);
            Assert.Equal("CADERNO 96 FOLHAS", ini["Produto002"]["Descricao"]);
            Assert.Equal("2803800", ini["Produto001"]["CEST"]);
            // valor_iss was set to 12 but vII stays 0,00; values use a decimal comma with two
            // places.
            Assert.Equal("0,00", ini["Total"]["vII"]);
            Assert.Equal("80,00", ini["pag002"]["vPag"]);
            // The duplicate number is 001 even though the receivable's document number is 101/1.
            Assert.Equal("001", ini["Duplicata001"]["nDup"]);
            // An invoice that does not exist gives an empty string instead of an exception.
            Assert.Equal("", t.ToNFCeIni(99, "", "", "", "NFE"));
            Assert.True(t.LocalizarRegistroNCMAliquotaZeroTributado("96081000"));
            // A row with rate 0 counts as not found, the same as an NCM with no row at all.
            Assert.False(t.LocalizarRegistroNCMAliquotaZeroTributado("48202000"));
            Assert.False(t.LocalizarRegistroNCMAliquotaZeroTributado("22021000"));
        }

        /// <summary>
        /// With the tax reform turned on, the item credits and the municipal rate reach the INI,
        /// including the government-purchase group.
        /// </summary>
        [Fact]
        public void ToNFCeIni_reforma_grava_o_credito_da_CBS_e_a_aliquota_municipal_da_compra_governamental()
        {
            // Every item gets the same reform fields; the trib_cclasstrib row marks class 000001
            // with ind_credito_pres = 1.
            Preparar("UPDATE configuracao_sistema SET reforma_tributaria_habilitar = 'S', ibs_municipio = 0.5;" +
                     "UPDATE nf_saida SET ind_compra_gov = 1;" +
                     "UPDATE nf_saida_itens SET cst_ibs_cbs = '000', cclasstrib_codigo = '000001', cbs_ibs_base = valor_total," +
                     " ibs_aliquota = 0.1, cbs_aliquota = 0.9, ibs_credito_percent = 1, ibs_credito_valor = 1.11," +
                     " cbs_credito_percent = 2, cbs_credito_valor = 2.22;" +
                     "INSERT INTO trib_cclasstrib (codigo, cst_codigo, ind_trib_regular, ind_credito_pres) VALUES ('000001', '000', 0, 1);");

            var ini = ACBrLib.Core.ACBrIniFile.Parse(new TransmissaoACBr().ToNFCeIni(1, "", "", "", "NFE"));

            // The credit values stored on the item are copied as they are: 1.11 for IBS and 2.22
            // for CBS.
            Assert.Equal("1,11", ini["gIBSCredPres001"]["vCredPres"]);
            Assert.Equal("2,22", ini["gCBSCredPres001"]["vCredPres"]);
            Assert.Equal("0,50", ini["gIBSMun001"]["pIBSMun"]);
            // pAliqIBSMun repeats the company's municipal 0.5, and pAliqIBSUF the item's
            // ibs_aliquota of 0.1.
            Assert.Equal("0,50", ini["gTribCompraGov001"]["pAliqIBSMun"]);
            Assert.Equal("0,10", ini["gTribCompraGov001"]["pAliqIBSUF"]);
        }

        /// <summary>
        /// A Simples Nacional company (tipo_empresa 2) with item CST 051 has the item sent as CSOSN
        /// 900.
        /// </summary>
        [Fact]
        public void Simples_Nacional_com_CST_051_vai_com_CSOSN_900()
        {
            Preparar("UPDATE configuracao_sistema SET tipo_empresa = '2'; UPDATE nf_saida_itens SET cst = '051' WHERE numero_item = 1;");
            TransmitirSemCaixa(new TransmissaoACBr(), "NFE");

            string xml = UTEIS.UteisForms.DescomprimirXML(Nota(1)["xml"]);
            Assert.Contains("<ICMSSN900><orig>0</orig><CSOSN>900</CSOSN>", xml);
            // Only CSOSN appears in the XML; a CST tag with 900 would mean the normal-regime group
            // was used.
            Assert.DoesNotContain("<CST>900</CST>", xml);
        }

        /// <summary>
        /// If loading the second invoice's recipient fails, the transmission must throw rather than
        /// reuse the recipient of the first invoice.
        /// </summary>
        [Fact]
        public void Erro_ao_ler_o_destinatario_nao_envia_a_nota_com_o_destinatario_da_anterior()
        {
            // Invoice 2 copies invoice 1 with number 102 for person 2, who has a document but no
            // address or contact, and is paid 130 in one payment.
            Preparar("INSERT INTO pessoa (nome_pessoa, razao_social) VALUES ('OUTRO CLIENTE', 'OUTRO CLIENTE SA');" +
                     "INSERT INTO pessoa_documento (pessoa_id, cpfcnpj, ie) VALUES (2, '06990590000123', 'ISENTO');" +
                     "INSERT INTO nf_saida (pessoa_id, natureza_operacao_id, modelo, serie, numero_nota, data_emissao, tipo, indpres, " +
                     " indfinal, finnfe, tipo_frete, valor_produtos, valor_nf, status_xml_envio, status) " +
                     "SELECT 2, natureza_operacao_id, modelo, serie, 102, data_emissao, tipo, indpres, " +
                     " indfinal, finnfe, tipo_frete, valor_produtos, valor_nf, status_xml_envio, status FROM nf_saida WHERE nf_saida_id = 1;" +
                     "INSERT INTO nf_saida_itens (nf_saida_id, numero_item, produto_id, cfop, cst, cst_pis_cofins, cbenef, orig_N11, quantidade, preco_venda, valor_total) " +
                     "SELECT 2, numero_item, produto_id, cfop, cst, cst_pis_cofins, cbenef, orig_N11, quantidade, preco_venda, valor_total FROM nf_saida_itens;" +
                     "INSERT INTO nf_saida_pagamento (nf_saida_id, forma_pagamento_id, valor, troco) VALUES (2, 1, 130, 0);");
            // The first send succeeds, so the transmitter has a recipient loaded when the second
            // one is read.
            TransmitirSemCaixa(new TransmissaoACBr(), "NFE");
            // The recipient's query now fails: the table of contacts it joins is gone.
            Sql("DROP TABLE pessoa_contato");
            Exception erro = null;

            // Record.Exception catches the throw inside Responder, so the boxes it shows do not
            // end the test.
            Dialogos.Responder(() => erro = Record.Exception(() => Transmitir(new TransmissaoACBr(), "NFE", id: 2)));

            Assert.NotNull(erro);
            Assert.Equal("", Nota(2)["protocolo"]);
            // The store still holds only the first note: invoice 2 was not sent with any
            // recipient.
            Assert.Equal(1, NotasNaSefaz());
        }

        /// <summary>
        /// PREVIEW origin: the XML is built and saved unsigned with send status 9, and nothing
        /// reaches SEFAZ or the sale folder.
        /// </summary>
        [Fact]
        public void PREVIEW_guarda_o_xml_sem_assinatura_em_contingencia_sem_enviar()
        {
            Preparar("UPDATE nf_saida SET modelo = '65', serie = '8';");
            TransmitirSemCaixa(new TransmissaoACBr(), "NFCE", "PREVIEW");

            var nota = Nota(1);
            Assert.Equal("9", nota["status_xml_envio"]);
            Assert.Equal("1", nota["status_sefaz"]);
            Assert.Equal("", nota["protocolo"]);
            string envio = UTEIS.UteisForms.DescomprimirXML(nota["xml_envio"]);
            // The key is created and appears in the unsigned XML as the NFe Id, although no
            // protocol exists.
            Assert.Contains("NFe" + nota["chave_nfe"], envio);
            Assert.DoesNotContain("Signature", envio);
            Assert.Equal(0, NotasNaSefaz());
            Assert.False(File.Exists(ArquivoVenda("NFCe", nota["chave_nfe"])));
        }

        /// <summary>
        /// Type C: a SEFAZ rejection is written to the row and the call still ends with no box and
        /// a true result.
        /// </summary>
        [Fact]
        public void Rejeicao_com_Tipo_C_fica_escrita_na_nota_sem_caixa()
        {
            Preparar("UPDATE nf_saida SET modelo = '65', serie = '8';");
            // Voiding numbers 100 to 105 of model 65, series 8, this year covers note 101, so
            // SEFAZ rejects it with code 206.
            using (var lib = new ACBrLib.NFe.ACBrNFe("", ""))
                lib.Inutilizar(Cnpj, "NUMERACAO PULADA NO CAIXA", DateTime.Now.Year, 65, 8, 100, 105);
            TransmitirSemCaixa(new TransmissaoACBr(), "C");

            var nota = Nota(1);
            Assert.Equal("2", nota["status_sefaz"]);
            Assert.Equal("206 - Rejeicao: NF-e ja esta inutilizada na Base de dados da SEFAZ", nota["mensagem_sefaz"]);
            // The send status stays 0, so the note can be sent again after the rejection.
            Assert.Equal("0", nota["status_xml_envio"]);
            Assert.Equal("", nota["protocolo"]);
        }

        /// <summary>
        /// For an NF-e, the same rejection appears in a box and is thrown as an exception.
        /// </summary>
        [Fact]
        public void Rejeicao_de_NFe_mostra_a_mensagem_e_falha()
        {
            Preparar();
            // Only number 101 of model 55, series 7, is voided, the exact number of invoice 1.
            using (var lib = new ACBrLib.NFe.ACBrNFe("", ""))
                lib.Inutilizar(Cnpj, "NUMERACAO PULADA NA EMISSAO", DateTime.Now.Year, 55, 7, 101, 101);
            Exception erro = null;

            var caixas = Dialogos.Responder(() => erro = Record.Exception(() => Transmitir(new TransmissaoACBr(), "NFE")));

            Assert.Contains("206 - Rejeicao: NF-e ja esta inutilizada", erro.Message);
            Assert.Contains("206 - Rejeicao: NF-e ja esta inutilizada", caixas[0]);
            Assert.Equal("", Nota(1)["protocolo"]);
        }

        /// <summary>
        /// Invoice 2 copies invoice 1 with the same number and series; the second send gets code
        /// 539 and must not be issued.
        /// </summary>
        [Fact]
        public void Segunda_nota_com_o_mesmo_numero_recebe_539_e_nao_e_emitida()
        {
            Preparar("INSERT INTO nf_saida (pessoa_id, natureza_operacao_id, modelo, serie, numero_nota, data_emissao, tipo, indpres, " +
                     " indfinal, finnfe, tipo_frete, valor_produtos, valor_nf, status_xml_envio, status) " +
                     "SELECT pessoa_id, natureza_operacao_id, modelo, serie, numero_nota, data_emissao, tipo, indpres, " +
                     " indfinal, finnfe, tipo_frete, valor_produtos, valor_nf, status_xml_envio, status FROM nf_saida WHERE nf_saida_id = 1;" +
                     "INSERT INTO nf_saida_itens (nf_saida_id, numero_item, produto_id, cfop, cst, cst_pis_cofins, cbenef, orig_N11, quantidade, preco_venda, valor_total) " +
                     "SELECT 2, numero_item, produto_id, cfop, cst, cst_pis_cofins, cbenef, orig_N11, quantidade, preco_venda, valor_total FROM nf_saida_itens;" +
                     "INSERT INTO nf_saida_pagamento (nf_saida_id, forma_pagamento_id, valor, troco) VALUES (2, 1, 130, 0);");
            Dialogos.Responder(() => Transmitir(new TransmissaoACBr(), "NFE"));
            string primeira = Nota(1)["chave_nfe"];
            Exception erro = null;

            var caixas = Dialogos.Responder(() => erro = Record.Exception(() => Transmitir(new TransmissaoACBr(), "NFE", id: 2)));

            // The exception only carries a short text; the full 539 message is in the first box.
            Assert.Equal("numero ja usado", erro.Message);
            Assert.Contains("Erro 539 - Numeração de Nota: 101 já emitida anteriormente", caixas[0]);
            var segunda = Nota(2);
            // The second row gets a key of its own, different from the authorized one, but no
            // protocol.
            Assert.NotEqual(primeira, segunda["chave_nfe"]);
            Assert.Equal("", segunda["protocolo"]);
            Assert.Equal(1, NotasNaSefaz());
        }

        /// <summary>
        /// With send status 1 and a known key, the authorized note is recovered from SEFAZ and not
        /// sent a second time.
        /// </summary>
        [Fact]
        public void StatusXmlEnvio_1_recupera_a_nota_autorizada_sem_enviar_de_novo()
        {
            Preparar();
            Dialogos.Responder(() => Transmitir(new TransmissaoACBr(), "NFE"));
            var enviada = Nota(1);
            // The sale file and the row's authorization data are removed, so the protocol and XML
            // asserted below must come from the query.
            File.Delete(ArquivoVenda("NFe", enviada["chave_nfe"]));
            Sql("UPDATE nf_saida SET protocolo = NULL, xml = NULL, status_sefaz = NULL WHERE nf_saida_id = 1");
            // The stored xml_envio is passed still compressed, as the row holds it.
            TransmitirSemCaixa(new TransmissaoACBr(), "NFE", xmlEnvio: enviada["xml_envio"],
                statusXmlEnvio: "1", chave: enviada["chave_nfe"]);

            var nota = Nota(1);
            Assert.Equal(enviada["protocolo"], nota["protocolo"]);
            Assert.Equal("100", nota["status_sefaz"]);
            Assert.Equal(UTEIS.UteisForms.DescomprimirXML(enviada["xml"]), UTEIS.UteisForms.DescomprimirXML(nota["xml"]));
            // The store still holds one file, so recovery did not create a second note.
            Assert.Equal(1, NotasNaSefaz());
        }

        /// <summary>
        /// Invoice 99 does not exist: the user gets one box and nothing is sent or written.
        /// </summary>
        [Fact]
        public void Nota_inexistente_avisa_e_nada_e_enviado()
        {
            Preparar();

            var caixas = Dialogos.Responder(() => Transmitir(new TransmissaoACBr(), "NFE", id: 99));

            // The box speaks of printing the DANFE, even though the failure comes from the missing
            // invoice.
            Assert.Equal(new[] { "Ocorreu um Erro ao imprimir o DANFE!\nUse a função (10) para imprimir o espelho da nota!" }, caixas);
            Assert.Equal(0, NotasNaSefaz());
            Assert.Equal(0, Sql("SELECT COUNT(*) FROM nf_saida WHERE chave_nfe IS NOT NULL"));
        }
    }
}
