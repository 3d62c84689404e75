/*
 * Tests UteisNFeAcbr from start to finish. Before each test, the constructor seeds the database
 * with one company, its system settings, a logo path, a boleto account and a manifestation row. It
 * then loads the configuration, deletes SEFAZ store files whose names carry either CNPJ, and
 * deletes this class's mail files. It clears the static ArrayNotas and runs CarregaConfig. Tests
 * build and authorize notes through ACBrNFe and run the class under Dialogos.Responder, which
 * returns the text of every message box shown. Results are checked through library config values,
 * files on disk, pickup mail and the stored last NSU.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ACBrLib.Boleto;
using ACBrLib.Core;
using ACBrLib.CTe;
using ACBrLib.MDFe;
using ACBrLib.NFe;
using POJOS;
using Xunit;

namespace ACBrConfig.Tests
{
    /// <summary>UteisNFeAcbr jobs: library configuration, voiding, PDF, e-mail, distribution, manifestation.</summary>
    public class UteisNFeAcbrTestes
    {
        /// <summary>
        /// Empresa is the company's CNPJ in the seed data and Fornecedor issues the notes the
        /// company receives; the constructor deletes SEFAZ files whose names contain either one.
        /// </summary>
        private const string Empresa = "47960950000121";
        private const string Fornecedor = "08746209000150";
        private const string Logo = "/tmp/uteisnfe-logo.png";
        /// <summary>
        /// Every e-mail address in the seed and in the tests ends with this suffix, which lets
        /// Emails() pick out this class's messages from a pickup folder other classes also write
        /// to.
        /// </summary>
        private const string Dominio = "@uteisnfe.test";

        /// <summary>
        /// Seed rows get id 1, which is what Carregar(1, 1) and configuracao_sistema point at; the
        /// manifestation row starts with fifteen zeros as its last NSU, the value the
        /// no-new-document test expects to find unchanged.
        /// </summary>
        private static readonly string Dados = @"
INSERT INTO empresa (cnpj, ie, im, razao_social, nome_fantasia, telefone, cep, logradouro, numero, complemento, bairro, cod_ibge, cidade, estado, codigo_uf, nfe_ambiente, id_token, token, email, website)
 VALUES ('" + Empresa + @"', '110042490114', '', 'COMERCIAL UTEIS LTDA', 'UTEIS', '1140028922', '01001000', 'PRACA DA SE', '321', 'SALA 4', 'SE', '3550308', 'SAO PAULO', 'SP', 35, '2', '000001', 'CSC-UTEIS', 'fiscal" + Dominio + @"', 'uteis.test');
INSERT INTO configuracao_sistema (empresa_id, conta_bancaria_id_boleto, porta_email, senha_email, servidor_email, usuario_email, tipo_emissao_nfe, acbr_numero_certificado, acbr_cript, acbr_httplib, acbr_xmlsign, certificado_ssl, certificado_tsl, acbr_ajustar_aut_nfe, acbr_timeout_nfe)
 VALUES (1, 1, 587, 'segredo', 'smtp.uteisnfe.test', 'fiscal" + Dominio + @"', '1', 'A1B2C3D4', 'OpenSSL', 'WinHttp', 'XmlSec', 'S', 'N', 'S', 5000);
INSERT INTO config_retaguarda (empresa_id, caminho_logo_empresa) VALUES (1, '" + Logo + @"');
INSERT INTO conta_bancaria (codbanco, agencia, digito_agencia, numero_conta, digito_conta, codigo_cedente, digito_cedente, cnab, layout_boleto, caminho_remessa, caminho_retorno)
 VALUES ('756', '3069', '0', '77123', '4', '918273', '5', 240, 0, '/tmp/remessa', '/tmp/retorno');
INSERT INTO manifestacao_nota (empresa_id, chave_nfe, ultimo_nsu) VALUES (1, '', '000000000000000');
";

        private static string Pasta(params string[] partes) => Path.Combine(Application.StartupPath, Path.Combine(partes));

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test method.
        /// </summary>
        public UteisNFeAcbrTestes()
        {
            BancoTeste.Criar(Dados);
            // Has to follow Criar, because it reads the rows that were just seeded.
            UTEIS.CarregaConfiguracoes.Carregar(1, 1);
            // The stand-ins' state of this company and its supplier: SEFAZ store, mail pickup folder.
            foreach (var nome in new[] { "nfe", "evento", "inut" }.Where(n => Directory.Exists(Pasta("sefaz", n))).SelectMany(n => Directory.GetFiles(Pasta("sefaz", n))))
                if (nome.Contains(Empresa) || nome.Contains(Fornecedor)) File.Delete(nome);
            // Deletes only the messages that contain Dominio, leaving other classes' mail in
            // place.
            foreach (var eml in Emails()) File.Delete(eml);
            // ArrayNotas is static, so notes from an earlier test would otherwise be counted by
            // the distribution asserts.
            UteisNFeAcbr.ArrayNotas.Clear();
            // An empty list of captured dialogs means CarregaConfig finished without showing any
            // message box.
            Assert.Empty(Dialogos.Responder(() => new UteisNFeAcbr().CarregaConfig()));
        }

        /// <summary>
        /// ToList snapshots the file list, so the constructor can delete files while looping; a
        /// missing folder gives an empty list.
        /// </summary>
        private static IEnumerable<string> Emails() =>
            Directory.Exists(Pasta("email")) ? Directory.GetFiles(Pasta("email")).Where(f => File.ReadAllText(f).Contains(Dominio)).ToList() : new List<string>();

        /// <summary>A note of the supplier to the company, authorized by the SEFAZ stand-in; returns its authorized XML.</summary>
        private static string NotaParaEmpresa(int numero) => Nota(numero, Fornecedor, Empresa);

        /// <summary>A note from emitente to destinatario (a CNPJ, or an 11-digit CPF), authorized by the SEFAZ stand-in.</summary>
        private static string Nota(int numero, string emitente, string destinatario)
        {
            // Builds an ACBr INI with one product, 2 x 617,25 = 1.234,50, which matches vProd, vNF
            // and the single payment; amounts use comma decimals and dot thousands.
            var ini = new ACBrIniFile();
            var ide = ini["Identificacao"];
            ide["natOp"] = "VENDA"; ide["mod"] = "55"; ide["serie"] = "1"; ide["nNF"] = numero.ToString();
            ide["dhEmi"] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"); ide["tpNF"] = "1";
            var emi = ini["Emitente"];
            emi["CNPJCPF"] = emitente; emi["xNome"] = "FORNECEDOR UTEIS SA"; emi["IE"] = "206013950110"; emi["UF"] = "SP";
            ini["Destinatario"]["CNPJCPF"] = destinatario;
            ini["Destinatario"]["xNome"] = "COMERCIAL UTEIS LTDA";
            var p = ini["Produto001"];
            p["Descricao"] = "CANETA AZUL"; p["NCM"] = "96081000"; p["CFOP"] = "5102"; p["Unidade"] = "CX";
            p["Quantidade"] = "2"; p["ValorUnitario"] = "617,25"; p["ValorTotal"] = "1.234,50";
            ini["Total"]["vProd"] = "1.234,50"; ini["Total"]["vNF"] = "1.234,50";
            ini["pag001"]["tPag"] = "01"; ini["pag001"]["vPag"] = "1.234,50";
            using (var nfe = new ACBrNFe("", ""))
            {
                // The order load, sign, send is needed: Enviar transmits the signed note as lot 1.
                nfe.CarregarINI(ini.ToString());
                nfe.Assinar();
                // The note must be authorized (cStat 100) before its XML is returned, so every
                // caller gets an authorized note or the test fails here.
                Assert.Equal(100, nfe.Enviar(1).Envio.CStat);
                return nfe.ObterXml(0);
            }
        }

        /// <summary>
        /// Takes the 44 characters after Id="NFe, whose 7 characters account for the +7 offset.
        /// </summary>
        private static string Chave(string xml) => xml.Substring(xml.IndexOf("Id=\"NFe") + 7, 44);

        /// <summary>The note's NSU in the stand-in: the last ten digits of its protocol.</summary>
        private static string Nsu(string xml) => xml.Substring(xml.IndexOf("</nProt>") - 10, 10).PadLeft(15, '0');

        /// <summary>
        /// Reads ultimo_nsu from the only manifestation row that was seeded.
        /// </summary>
        private static string UltimoNsuGravado()
        {
            var c = new DB.ConexaoSql().Open();
            using (c)
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT ultimo_nsu FROM manifestacao_nota";
                return cmd.ExecuteScalar().ToString();
            }
        }

        /// <summary>
        /// Fresh ACBrNFe, ACBrCTe, ACBrMDFe and ACBrBoleto instances read what CarregaConfig saved,
        /// which shows the settings are persisted and not kept in one instance.
        /// </summary>
        [Fact]
        public void CarregaConfig_grava_a_configuracao_que_as_instancias_seguintes_usam()
        {
            using (var nfe = new ACBrNFe("", ""))
            {
                Assert.Equal(Empresa, nfe.ConfigLerValor<string>(ACBrSessao.EmitenteNFe, "CNPJ"));
                Assert.Equal("1", nfe.ConfigLerValor<string>(ACBrSessao.NFe, "Ambiente"));
                Assert.Equal("0", nfe.ConfigLerValor<string>(ACBrSessao.NFe, "FormaEmissao"));
                Assert.Equal(Application.StartupPath + "\\XML_VENDAS\\NFe\\", nfe.ConfigLerValor<string>(ACBrSessao.NFe, "PathNFe"));
                Assert.Equal("A1B2C3D4", nfe.ConfigLerValor<string>(ACBrSessao.DFe, "NumeroSerie"));
                Assert.Equal("fiscal" + Dominio, nfe.ConfigLerValor<string>(ACBrSessao.Email, "Conta"));
                Assert.Equal(Logo, nfe.ConfigLerValor<string>(ACBrSessao.DANFE, "PathLogo"));
            }
            using (var cte = new ACBrCTe("", ""))
                Assert.Equal(Application.StartupPath + "\\XML_VENDAS\\CTe\\", cte.ConfigLerValor<string>(ACBrSessao.CTe, "PathCTe"));
            using (var mdfe = new ACBrMDFe("", ""))
                Assert.Equal("1", mdfe.ConfigLerValor<string>(ACBrSessao.MDFe, "Ambiente"));
            using (var boleto = new ACBrBoleto("", ""))
            {
                // The expected cedente code is codigo_cedente 918273 followed by digito_cedente 5;
                // NumeroRes comes from the company's street number.
                Assert.Equal("9182735", boleto.ConfigLerValor<string>(ACBrSessao.BoletoCedenteConfig, "CodigoCedente"));
                Assert.Equal("321", boleto.ConfigLerValor<string>(ACBrSessao.BoletoCedenteConfig, "NumeroRes"));
                Assert.Equal("77123", boleto.ConfigLerValor<string>(ACBrSessao.BoletoCedenteConfig, "Conta"));
                Assert.Equal("240", boleto.ConfigLerValor<string>(ACBrSessao.Arquivos, "LayoutRemessa"));
            }

            // With false the DANFE logo path is saved empty; with true it is saved again from
            // config_retaguarda.
            new UteisNFeAcbr().CarregaConfigLogo(false);
            using (var nfe = new ACBrNFe("", ""))
                Assert.Equal("", nfe.ConfigLerValor<string>(ACBrSessao.DANFE, "PathLogo"));
            new UteisNFeAcbr().CarregaConfigLogo(true);
            using (var nfe = new ACBrNFe("", ""))
                Assert.Equal(Logo, nfe.ConfigLerValor<string>(ACBrSessao.DANFE, "PathLogo"));
        }

        [Fact]
        public void CarregaConfig_grava_o_tipo_de_cobranca_do_banco_da_conta()
        {
            // The library INI outlives the runs: start from a value that no bank has.
            using (var boleto = new ACBrBoleto("", ""))
            {
                // Saving an empty TipoCobranca first means the "9" read afterwards can only come
                // from the CarregaConfig call below.
                boleto.ConfigGravarValor(ACBrSessao.BoletoBancoConfig, "TipoCobranca", "");
                boleto.ConfigGravar();
            }

            Assert.Empty(Dialogos.Responder(() => new UteisNFeAcbr().CarregaConfig()));

            using (var boleto = new ACBrBoleto("", ""))
                Assert.Equal("9", boleto.ConfigLerValor<string>(ACBrSessao.BoletoBancoConfig, "TipoCobranca"));
        }

        [Fact]
        public void InutilizarNfe_inutiliza_a_faixa_e_imprime_o_evento()
        {
            string cStat = null;
            // The arguments are the justification, year, series 7, numbers 101 to 105 and model
            // 55; cStat is captured inside the lambda because Responder returns the dialog texts.
            var caixas = Dialogos.Responder(() => cStat = new UteisNFeAcbr().InutilizarNfe("Numeracao pulada por falha do sistema", "2025", "7", "101", "105", "55"));

            Assert.Equal("135", cStat);
            Assert.Equal(new[] { "135 - Inutilizacao de numero homologado" }, caixas);
            // The voided-range id joins UF code 35, the two-digit year, the CNPJ, model, series
            // padded to 3 digits, and the first and last numbers padded to 9.
            string id = "35" + "25" + Empresa + "55" + "007" + "000000101" + "000000105";
            Assert.True(File.Exists(Pasta("XML_INUT", "NFe", Empresa, "NFe", id + "-procInutNFe.xml")));
            // The printed event is checked through the line it leaves in impressao.log.
            Assert.Contains("|EVENTO|ID" + id + "|", File.ReadAllText(Pasta("impressao.log")));
        }

        [Fact]
        public void InutilizarNfe_de_faixa_ja_inutilizada_mostra_a_rejeicao()
        {
            // Voids 201 to 210 first, so the later range 205 to 220 overlaps it on 205 to 210.
            Dialogos.Responder(() => new UteisNFeAcbr().InutilizarNfe("Numeracao pulada por falha do sistema", "2025", "7", "201", "210", "55"));

            string cStat = null;
            var caixas = Dialogos.Responder(() => cStat = new UteisNFeAcbr().InutilizarNfe("Numeracao pulada outra vez no sistema", "2025", "7", "205", "220", "55"));

            Assert.Equal("256", cStat);
            Assert.Equal(new[] { "256 - Rejeicao: Uma NF-e da faixa ja esta inutilizada na Base de dados da SEFAZ" }, caixas);
        }

        [Fact]
        public void ExportarPDF_grava_a_DANFE_onde_o_chamador_procura()
        {
            // Delete both target files first, so finding them afterwards proves this run wrote
            // them.
            string xml = NotaParaEmpresa(301);
            string pdfPadrao = Pasta("pdf", Chave(xml) + ".pdf");
            // The headless export writes under the AppDomain base folder, not StartupPath, and
            // returns that path.
            string pdfHeadless = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdf", Chave(xml) + ".pdf");
            File.Delete(pdfPadrao);
            File.Delete(pdfHeadless);

            Assert.Empty(Dialogos.Responder(() => new UteisNFeAcbr().ExportarPDF(xml)));
            Assert.StartsWith("%PDF", File.ReadAllText(pdfPadrao));

            Assert.Equal(pdfHeadless, new UteisNFeAcbr().ExportarPDFHeadless(xml, Chave(xml)));
            Assert.Contains(Chave(xml), File.ReadAllText(pdfHeadless));
        }

        [Fact]
        public void EnviarEmail_deixa_as_mensagens_na_pasta_de_retirada()
        {
            string xml = NotaParaEmpresa(302);
            // Points at the authorized XML that Nota left under XML_VENDAS\NFe\<supplier>\NFe.
            string arquivo = Pasta("XML_VENDAS", "NFe", Fornecedor, "NFe", Chave(xml) + "-nfe.xml");
            string anexo = Pasta("boleto_1201.pdf");
            File.WriteAllText(anexo, "%PDF-1.4 boleto 1201");
            bool nfe = false, geral = false;

            var caixas = Dialogos.Responder(() =>
            {
                // Both sends run inside one Responder call, so the single Assert.Empty covers
                // dialogs from either of them.
                nfe = new UteisNFeAcbr().EnviarEmailACBr(arquivo, "cliente" + Dominio, "Segue a nota fiscal", "NF-e 302");
                geral = new UteisNFeAcbr().EnviarEmailACBrGeral(anexo, "contato" + Dominio, "Mensagem geral da empresa", "Aviso geral");
            });

            Assert.Empty(caixas);
            Assert.True(nfe && geral);
            var mensagens = Emails().Select(File.ReadAllText).ToList();
            // The note's message must carry its XML and a PDF named by the key; the general
            // message must carry the attachment's bytes in Base64.
            string daNota = mensagens.Single(m => m.Contains("To: cliente" + Dominio));
            Assert.Contains("Subject: NF-e 302", daNota);
            Assert.Contains("From: \"COMERCIAL UTEIS LTDA\" <fiscal" + Dominio + ">", daNota);
            Assert.Contains(Chave(xml) + "-nfe.xml", daNota);
            Assert.Contains(Chave(xml) + ".pdf", daNota);
            string geralEnviada = mensagens.Single(m => m.Contains("To: contato" + Dominio));
            Assert.Contains("Subject: Aviso geral", geralEnviada);
            Assert.Contains("boleto_1201.pdf", geralEnviada);
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(anexo)), geralEnviada);
        }

        [Fact]
        public void EnviarEmailACBrGeral_com_endereco_invalido_mostra_o_erro_e_devolve_false()
        {
            bool ok = true;
            // An address with no @ must make the method return false and show one non-empty error,
            // and no message may reach the pickup folder.
            var caixas = Dialogos.Responder(() => ok = new UteisNFeAcbr().EnviarEmailACBrGeral("", "contato-sem-arroba", "Mensagem", "Falha"));

            Assert.False(ok);
            Assert.Single(caixas);
            Assert.NotEqual("", caixas[0]);
            Assert.Empty(Emails());
        }

        [Fact]
        public void DistribuicaoDFe_traz_as_notas_destinadas_a_empresa_e_guarda_o_ultimo_NSU()
        {
            string primeira = NotaParaEmpresa(401), segunda = NotaParaEmpresa(402);
            var uteis = new UteisNFeAcbr();
            DadoNFeRetorno porUltimo = null, porNsu = null, porChave = null;

            var caixas = Dialogos.Responder(() =>
            {
                // Fifteen zeros asks for everything after NSU zero; both notes must come back in
                // the order they were issued.
                porUltimo = uteis.DistribuicaoDFe("000000000000000", "");
                Assert.Equal(new[] { Chave(primeira), Chave(segunda) }, UteisNFeAcbr.ArrayNotas.Cast<ManifestacaoNota>().Select(n => n.chave_nfe));
                var nota = (ManifestacaoNota)UteisNFeAcbr.ArrayNotas[1];
                // The amount 1.234,50 from the INI comes back as 1234.50m, and the series as
                // "001".
                Assert.Equal(new object[] { Fornecedor, "FORNECEDOR UTEIS SA", 1234.50m, 402, "001", Nsu(segunda) },
                    new object[] { nota.cpfcnpj_emitente, nota.razao_social, nota.valor_nf, nota.numero_nota, nota.serie, nota.nsu });

                UteisNFeAcbr.ArrayNotas.Clear();
                // Asking by the first note's NSU must return only that note.
                porNsu = uteis.DistribuicaoDFeNSU(Nsu(primeira));
                Assert.Equal(Chave(primeira), UteisNFeAcbr.ArrayNotas.Cast<ManifestacaoNota>().Single().chave_nfe);

                UteisNFeAcbr.ArrayNotas.Clear();
                // A lookup by key returns the note with nsu "0".
                porChave = uteis.DistribuicaoDFePorChaveNFe(Chave(segunda), 0);
                Assert.Equal("0", UteisNFeAcbr.ArrayNotas.Cast<ManifestacaoNota>().Single().nsu);
            });

            Assert.Empty(caixas);
            Assert.Equal(new[] { "138", "138", "138" }, new[] { porUltimo.cStat, porNsu.cStat, porChave.cStat });
            // The NSU stored after all three calls is the second note's.
            Assert.Equal(Nsu(segunda), UltimoNsuGravado());
            Assert.Contains("<chNFe>" + Chave(segunda) + "</chNFe>", porChave.xml_evento);
        }

        [Fact]
        public void DistribuicaoDFe_termina_quando_a_ultima_pagina_nao_traz_documento()
        {
            string nota = NotaParaEmpresa(403);
            string cancelamento;
            // Cancels the note so that the SEFAZ store holds a later event for it; nProt is read
            // from the first section of the INI result.
            using (var nfe = new ACBrNFe("", ""))
                cancelamento = ACBrIniFile.Parse(nfe.Cancelar(Chave(nota), "Valor da nota emitido errado", Fornecedor, 1))[0]["nProt"];
            DadoNFeRetorno retorno = null;

            // The cancellation's NSU is maxNSU; the page after the note answers 137 with ultNSU at it.
            var consulta = new System.Threading.Thread(() => retorno = new UteisNFeAcbr().DistribuicaoDFe("000000000000000", "")) { IsBackground = true };
            consulta.Start();

            Assert.True(consulta.Join(TimeSpan.FromSeconds(20)), "DistribuicaoDFe nao terminou");
            Assert.Equal("137", retorno.cStat);
            Assert.Equal(Chave(nota), UteisNFeAcbr.ArrayNotas.Cast<ManifestacaoNota>().Single().chave_nfe);
            // The stored last NSU must be the cancellation's, built like Nsu: last ten digits of
            // its protocol, padded to fifteen.
            Assert.Equal(cancelamento.Substring(cancelamento.Length - 10).PadLeft(15, '0'), UltimoNsuGravado());
        }

        [Fact]
        public void DistribuicaoDFePorChaveNFe_traz_a_nota_propria_para_consumidor_com_CPF()
        {
            // A note that the company issues itself to an 11-digit CPF, queried by key with 1 as
            // the second argument.
            string chave = Chave(Nota(404, Empresa, "12345678909"));

            var caixas = Dialogos.Responder(() => Assert.Equal("138", new UteisNFeAcbr().DistribuicaoDFePorChaveNFe(chave, 1).cStat));

            Assert.Empty(caixas);
            var nota = UteisNFeAcbr.ArrayNotas.Cast<ManifestacaoNota>().Single();
            Assert.Equal(new[] { chave, Empresa }, new[] { nota.chave_nfe, nota.cpfcnpj_emitente });
        }

        [Fact]
        public void DistribuicaoDFe_sem_documento_novo_devolve_137_e_nao_traz_notas()
        {
            DadoNFeRetorno retorno = null;
            // The constructor deleted this company's SEFAZ files, so a query from NSU zero finds
            // nothing.
            var caixas = Dialogos.Responder(() => retorno = new UteisNFeAcbr().DistribuicaoDFe("000000000000000", ""));

            Assert.Empty(caixas);
            Assert.Equal("137", retorno.cStat);
            Assert.Empty(UteisNFeAcbr.ArrayNotas);
            // With nothing new, the stored NSU must stay at the seeded zeros.
            Assert.Equal("000000000000000", UltimoNsuGravado());
        }

        [Fact]
        public void ManifestacaoNota_registra_o_evento_do_destinatario()
        {
            string chave = Chave(NotaParaEmpresa(501));
            DadoNFeRetorno retorno = null;

            // Event 210240 with a justification; the returned event XML must show cStat 135, the
            // event type, the company's CNPJ as author and the justification text.
            var caixas = Dialogos.Responder(() => retorno = new UteisNFeAcbr().ManifestacaoNota(210240, chave, "Mercadoria nunca foi entregue", ""));

            Assert.Empty(caixas);
            Assert.Contains("<cStat>135</cStat>", retorno.xml_evento);
            Assert.Contains("<tpEvento>210240</tpEvento>", retorno.xml_evento);
            Assert.Contains("<CNPJ>" + Empresa + "</CNPJ>", retorno.xml_evento);
            Assert.Contains("<xJust>Mercadoria nunca foi entregue</xJust>", retorno.xml_evento);
        }

        [Fact]
        public void ManifestacaoNota_repetida_devolve_null_sem_mensagem()
        {
            string chave = Chave(NotaParaEmpresa(502));
            // repetida starts non-null so that Assert.Null proves the second call really assigned
            // null.
            DadoNFeRetorno primeira = null, repetida = new DadoNFeRetorno();

            var caixas = Dialogos.Responder(() =>
            {
                // Sends the same event, 210210, twice for one key; the repeat must return null and
                // show no message box.
                primeira = new UteisNFeAcbr().ManifestacaoNota(210210, chave, "", "");
                repetida = new UteisNFeAcbr().ManifestacaoNota(210210, chave, "", "");
            });

            Assert.Empty(caixas);
            Assert.NotNull(primeira);
            Assert.Null(repetida);
        }
    }
}
