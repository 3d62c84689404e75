/*
 * Tests the jobs TransmissaoACBr runs on a note after it is sent: cancel, correction letter, key
 * and XML queries, service status and DANFE or event printing. xUnit builds a new instance for
 * each test, so the constructor rebuilds the database with one company, writes the library
 * configuration and deletes this CNPJ's XML folders and SEFAZ files before every test. Each test
 * then has the SEFAZ side authorize its own note through Autorizar, with its own number from 501
 * to 510, and calls the job inside Responder, which closes any message box and captures its text.
 * Impresso wraps the jobs whose printed output is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ACBrLib.Core;
using ACBrLib.Core.DFe;
using ACBrLib.NFe;
using POJOS;
using Xunit;

namespace ACBrConfig.Tests
{
    /// <summary>NF-e / NFC-e jobs of TransmissaoACBr after the send: cancel, CC-e, queries, service status, printing.</summary>
    public class TransmissaoACBrEventosTestes
    {
        /// <summary>
        /// Used as the emitter's CNPJ, as a folder name under XML_VENDAS and XML_EVENTOS, and in
        /// the file patterns that clear the SEFAZ folders.
        /// </summary>
        private const string Cnpj = "43215678000190";
        /// <summary>
        /// This is 35 characters long, above the 15-character minimum for xJust; the rejection test
        /// passes the 11-character "Desistencia" instead.
        /// </summary>
        private const string Justificativa = "Venda cancelada a pedido do cliente";

        /// <summary>
        /// Joins the parts under the application's folder: Pasta("sefaz", "nfe") gives
        /// StartupPath/sefaz/nfe.
        /// </summary>
        private static string Pasta(params string[] partes) => Path.Combine(Application.StartupPath, Path.Combine(partes));

        /// <summary>
        /// Directory.GetFiles throws when the folder is missing, so a first run with no sefaz
        /// folders gets an empty list instead.
        /// </summary>
        private static string[] Arquivos(string pasta, string padrao) =>
            Directory.Exists(pasta) ? Directory.GetFiles(pasta, padrao) : new string[0];

        public TransmissaoACBrEventosTestes()
        {
            BancoTeste.Criar(@"
INSERT INTO empresa (cnpj, ie, im, razao_social, nome_fantasia, telefone, cep, logradouro, numero, complemento, bairro, cod_ibge, cidade, estado, codigo_uf, nfe_ambiente)
 VALUES ('" + Cnpj + "', '123456789012', '', 'LOJA EVENTOS TESTE LTDA', 'LOJA EVENTOS', '1133335555', '01310-100', 'AV PAULISTA', '1000', '', 'BELA VISTA', '3550308', 'SAO PAULO', 'SP', 35, '2');");
            UTEIS.CarregaConfiguracoes.Carregar(1, 1);
            // The library configuration as UteisNFeAcbr.CarregaConfig writes it.
            using (var nfe = new ACBrNFe("", ""))
            {
                nfe.ConfigGravarValor(ACBrSessao.NFe, "Ambiente", TipoAmbiente.Homologacao);
                nfe.ConfigGravarValor(ACBrSessao.DFe, "UF", "SP");
                // With both separations on, the tests expect notes under XML_VENDAS/NFe/<Cnpj>/NFe
                // for model 55 and .../NFCe for model 65.
                nfe.ConfigGravarValor(ACBrSessao.NFe, "SepararPorCNPJ", true);
                nfe.ConfigGravarValor(ACBrSessao.NFe, "SepararPorModelo", true);
                nfe.ConfigGravarValor(ACBrSessao.NFe, "PathNFe", Application.StartupPath + "\\XML_VENDAS\\NFe\\");
                nfe.ConfigGravarValor(ACBrSessao.NFe, "PathEvento", Application.StartupPath + "\\XML_EVENTOS\\NFe\\");
                // Writes the values, so they outlive this disposed instance.
                nfe.ConfigGravar();
            }
            // Files left by earlier runs would otherwise answer the queries and hide what the job
            // itself wrote.
            foreach (var pasta in new[] { Pasta("XML_VENDAS", "NFe", Cnpj), Pasta("XML_EVENTOS", "NFe", Cnpj) })
                if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            // The SEFAZ stand-in's notes and events of this CNPJ (the key holds it from its 7th digit).
            foreach (var arquivo in Arquivos(Pasta("sefaz", "nfe"), "??????" + Cnpj + "*")) File.Delete(arquivo);
            // The pattern has twelve single-character wildcards, six more than the note pattern,
            // so the CNPJ is matched six characters further into event file names.
            foreach (var arquivo in Arquivos(Pasta("sefaz", "evento"), "????????????" + Cnpj + "*")) File.Delete(arquivo);
        }

        /// <summary>
        /// Has the SEFAZ stand-in authorize a note of this company (the ERP's send is tested elsewhere);
        /// its file lands where the ERP looks for it. Returns the key and the signed XML that was sent.
        /// </summary>
        private static (string chave, string xmlAssinado) Autorizar(string modelo, int numero)
        {
            using (var nfe = new ACBrNFe("", ""))
            {
                // mod picks NF-e (55) or NFC-e (65), and nNF is the test's own number, so no two
                // tests share a note. The one product's ValorTotal of 25 matches the payment's
                // vPag.
                nfe.CarregarINI(string.Format(@"
[Identificacao]
natOp=VENDA
mod={0}
serie=1
nNF={1}
dhEmi={2:dd/MM/yyyy HH:mm:ss}
[Emitente]
CNPJCPF={3}
xNome=LOJA EVENTOS TESTE LTDA
IE=123456789012
UF=SP
[Destinatario]
CNPJCPF=52998224725
xNome=JOAO DA SILVA
[Produto001]
Descricao=CAFE TORRADO 500G
NCM=09012100
CFOP=5102
Quantidade=1
ValorUnitario=25
ValorTotal=25
[pag001]
tPag=01
vPag=25
", modelo, numero, DateTime.Now, Cnpj));
                nfe.Assinar();
                // This is read after Assinar, so the returned XML holds the signature and the Id
                // attribute the key is cut from.
                string assinado = nfe.ObterXml(0);
                nfe.Enviar(1, false, true, false);
                nfe.GravarXml(0, "", "");
                // "Id=\"NFe" is 7 characters long, so the key is the 44 characters right after it.
                // For Id="NFe3525..." the key starts at "3525".
                string chave = assinado.Substring(assinado.IndexOf("Id=\"NFe") + 7, 44);
                return (chave, assinado);
            }
        }

        /// <summary>What the call appended to the print log.</summary>
        private static string Impresso(Action acao)
        {
            // The start is the log's length before the call, or 0 when no log exists yet. Reading
            // from there returns only what acao appended.
            long inicio = File.Exists(SaidaStandIn.ArquivoImpressao) ? new FileInfo(SaidaStandIn.ArquivoImpressao).Length : 0;
            acao();
            // FileShare.ReadWrite lets the read open the log even if it is still held open for
            // writing.
            using (var leitor = new FileStream(SaidaStandIn.ArquivoImpressao, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                leitor.Position = inicio;
                return new StreamReader(leitor).ReadToEnd();
            }
        }

        private static (T valor, List<string> caixas) Responder<T>(Func<T> chamada)
        {
            T valor = default(T);
            // Dialogos.Responder takes an Action, so the return value reaches the caller through
            // this captured variable.
            var caixas = Dialogos.Responder(() => valor = chamada());
            return (valor, caixas);
        }

        [Fact]
        public void CancelarNFe_de_NFCe_registra_o_evento_grava_o_arquivo_e_imprime()
        {
            var nota = Autorizar("65", 501);
            (DadoNFeRetorno r, List<string> caixas) resultado = (null, null);

            // Responder is nested inside Impresso, so the print log and the message boxes are both
            // captured from the same call.
            string impresso = Impresso(() => resultado = Responder(() =>
                new TransmissaoACBr().CancelarNFe(nota.chave, Justificativa, Cnpj, nota.xmlAssinado, "65")));

            var r = resultado.r;
            Assert.Empty(resultado.caixas);
            // SEFAZ status 135 means the event was registered and linked to the note.
            Assert.Equal("135", r.cStat);
            Assert.Matches(@"^\d{15}$", r.protocolo);
            Assert.Contains("<tpEvento>110111</tpEvento>", r.xml_evento);
            Assert.Contains("<xJust>" + Justificativa + "</xJust>", r.xml_evento);
            // The static XMLAutorizado is expected to hold the cancellation event just returned.
            Assert.Equal(r.xml_evento, TransmissaoACBr.XMLAutorizado);
            Assert.Contains("<nProt>" + r.protocolo + "</nProt>", new TransmissaoACBr().recuperar_xml("65", nota.chave, true));
            Assert.Contains("<nProt>" + r.protocolo + "</nProt>", File.ReadAllText(new TransmissaoACBr().RetornaCaminho_xml("65", nota.chave, true)));
            // The event ID is "ID", then the event type 110111, then the 44-digit key, then
            // sequence 01.
            Assert.Contains("|EVENTO|ID110111" + nota.chave + "01|", impresso);
        }

        [Fact]
        public void CancelarNFe_recusada_mostra_a_rejeicao_e_retorna_null()
        {
            var nota = Autorizar("55", 502);

            var r = Responder(() => new TransmissaoACBr().CancelarNFe(nota.chave, "Desistencia", Cnpj, nota.xmlAssinado, "55"));

            Assert.Null(r.valor);
            // The message uses "\n" rather than Environment.NewLine. The rejection comes from
            // "Desistencia" being shorter than 15 characters.
            Assert.Equal(new[] { "Erro no Cancelamento ! \n215 - Rejeicao: Falha no schema XML (xJust deve ter no minimo 15 caracteres)" }, r.caixas);
            // A rejected cancellation must leave nothing for recuperar_xml to return.
            Assert.Equal("", new TransmissaoACBr().recuperar_xml("55", nota.chave, true));
        }

        [Fact]
        public void CaartaCorrecaoNFe_registra_a_carta_de_correcao()
        {
            var nota = Autorizar("55", 503);

            var r = Responder(() => new TransmissaoACBr().CaartaCorrecaoNFe(nota.chave, "Onde se le CFOP 5102 leia-se 5405", 1));

            Assert.Empty(r.caixas);
            Assert.Equal("135", r.valor.cStat);
            Assert.Matches(@"^\d{15}$", r.valor.protocolo);
            Assert.Contains("<tpEvento>110110</tpEvento>", r.valor.xml_evento);
            Assert.Contains("<xCorrecao>Onde se le CFOP 5102 leia-se 5405</xCorrecao>", r.valor.xml_evento);
            Assert.Contains("<nProt>" + r.valor.protocolo + "</nProt>", r.valor.xml_evento);
            Assert.Equal(r.valor.xml_evento, TransmissaoACBr.XMLAutorizado);
        }

        [Fact]
        public void CaartaCorrecaoNFe_com_sequencia_repetida_mostra_a_rejeicao_e_retorna_null()
        {
            var nota = Autorizar("55", 504);
            // The first letter with sequence 1 must succeed, so that the second with the same
            // sequence gets 573.
            Assert.NotNull(Responder(() => new TransmissaoACBr().CaartaCorrecaoNFe(nota.chave, "Onde se le CFOP 5102 leia-se 5405", 1)).valor);

            var r = Responder(() => new TransmissaoACBr().CaartaCorrecaoNFe(nota.chave, "Onde se le volume 1 leia-se volume 2", 1));

            Assert.Null(r.valor);
            Assert.Equal(new[] { "Erro ! \n573 - Rejeicao: Duplicidade de Evento" }, r.caixas);
        }

        [Fact]
        public void ConsultaChave_retorna_situacao_motivo_e_protocolo()
        {
            var nota = Autorizar("55", 505);

            var r = Responder(() => new TransmissaoACBr().ConsultaChave(nota.chave));

            Assert.Empty(r.caixas);
            Assert.Equal("100", r.valor.cStat);
            Assert.Equal("Autorizado o uso da NF-e", r.valor.Motivo);
            Assert.Contains("<nProt>" + r.valor.protocolo + "</nProt>", new TransmissaoACBr().recuperar_xml("55", nota.chave, false));
        }

        [Fact]
        public void ConsultaChave_de_chave_desconhecida_retorna_a_rejeicao_sem_protocolo()
        {
            string chave = Autorizar("55", 506).chave;
            // Removing SEFAZ's copy leaves the key unknown there, while the local file stays in
            // place.
            File.Delete(Pasta("sefaz", "nfe", chave + "-nfe.xml"));

            var r = Responder(() => new TransmissaoACBr().ConsultaChave(chave));

            Assert.Empty(r.caixas);
            Assert.Equal("217", r.valor.cStat);
            Assert.Equal("Rejeicao: NF-e nao consta na base de dados da SEFAZ", r.valor.Motivo);
            Assert.Equal("", r.valor.protocolo);
        }

        [Fact]
        public void ConsultaChave_vazia_retorna_null()
        {
            // This call runs without Dialogos, so a message box would block the test; the empty
            // key must return null with no box.
            Assert.Null(new TransmissaoACBr().ConsultaChave(""));
        }

        [Fact]
        public void ConsultaNFe_le_o_XML_autorizado_do_arquivo()
        {
            string chave = Autorizar("55", 507).chave;
            string arquivo = File.ReadAllText(Pasta("XML_VENDAS", "NFe", Cnpj, "NFe", chave + "-nfe.xml"));
            // Only the local file can answer now.
            File.Delete(Pasta("sefaz", "nfe", chave + "-nfe.xml"));

            // This call also runs without Dialogos, so it must open no box. The only copy left is
            // the file under XML_VENDAS/NFe/<Cnpj>/NFe.
            var r = new TransmissaoACBr().ConsultaNFe(chave, "", "55");

            Assert.Equal("100", r.cStat);
            Assert.Contains("<nProt>" + r.protocolo + "</nProt>", arquivo);
            Assert.Equal(arquivo, r.xml);
            Assert.Equal(arquivo, TransmissaoACBr.XMLAutorizado);
        }

        [Fact]
        public void ConsultaNFe_sem_arquivo_recupera_o_XML_autorizado_a_partir_do_XML_enviado()
        {
            var nota = Autorizar("65", 508);
            string arquivo = Pasta("XML_VENDAS", "NFe", Cnpj, "NFCe", nota.chave + "-nfe.xml");
            File.Delete(arquivo);

            // The compressed signed XML is the only source here. The job must return the
            // authorized XML, with protNFe and the protocol, and write it back to the model 65
            // folder.
            var r = new TransmissaoACBr().ConsultaNFe(nota.chave, UTEIS.UteisForms.ComprimirXML(nota.xmlAssinado), "65");

            Assert.Equal("100", r.cStat);
            Assert.Equal("Autorizado o uso da NF-e", r.Motivo);
            Assert.Contains("<protNFe", r.xml);
            Assert.Contains("<nProt>" + r.protocolo + "</nProt>", r.xml);
            Assert.Equal(r.xml, File.ReadAllText(arquivo));
        }

        [Fact]
        public void ConsultaStatusServicoNFe_retorna_a_situacao_do_servico()
        {
            Assert.Equal("Servico em Operacao", new TransmissaoACBr().ConsultaStatusServicoNFe());
        }

        [Fact]
        public void ImprimeDanfeNFe_imprime_o_DANFE()
        {
            var nota = Autorizar("55", 509);
            // Passing false asks for the authorized note itself, which the DANFE prints.
            string xml = new TransmissaoACBr().recuperar_xml("55", nota.chave, false);
            List<string> caixas = null;

            string impresso = Impresso(() => caixas = Dialogos.Responder(() => new TransmissaoACBr().ImprimeDanfeNFe(xml, 0, false)));

            Assert.Empty(caixas);
            Assert.Contains("|DANFE|" + nota.chave + "|", impresso);
        }

        [Fact]
        public void ImprimeDanfeNFe_sem_XML_mostra_a_mensagem()
        {
            var caixas = Dialogos.Responder(() => new TransmissaoACBr().ImprimeDanfeNFe("", 0, false));

            Assert.Equal(new[] { "Esta nota não possui XML para ser impresso !" }, caixas);
        }

        [Fact]
        public void ImprimeEvento_imprime_o_evento()
        {
            var nota = Autorizar("55", 510);
            // A correction letter is sent first, so there is an event XML to print together with
            // the note's signed XML.
            var cce = Responder(() => new TransmissaoACBr().CaartaCorrecaoNFe(nota.chave, "Onde se le CFOP 5102 leia-se 5405", 1)).valor;
            List<string> caixas = null;

            string impresso = Impresso(() => caixas = Dialogos.Responder(() => new TransmissaoACBr().ImprimeEvento(nota.xmlAssinado, cce.xml_evento)));

            Assert.Empty(caixas);
            // 110110 is the correction letter's type, followed by the key and sequence 01.
            Assert.Contains("|EVENTO|ID110110" + nota.chave + "01|", impresso);
        }
    }
}
