/*
 * Turns SAT status codes into readable Portuguese messages, builds the complementary-information
 * text and the export location for the invoice data being assembled, and chooses the tax regime
 * code (CRT) to send. These methods belong to the partial class TransmissaoACBr and share its
 * fields: rmNotaFiscal, the _vendaIni section map, vBaseICMSSimples, TotalIpiDevol,
 * AliquotaZertoTributada and the ArquivoMensagem log path. DadosAdicionais only reads those
 * fields, so the caller has to fill them first. That means loading rmNotaFiscal, computing the
 * ICMS base and returned IPI, and creating the "DadosAdicionais" section (and "Exporta" for
 * exports) in _vendaIni as Dictionary<string, string>. RetornaMensagemRejeicaoSAT and RetornaCRT
 * only compute and return a string. RetornaCRT reads rmNotaFiscal but tolerates it being null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using UTEIS;
using ACBrLib.Core;
using ACBrLib.NFe;
using System.Net.NetworkInformation;
using ACBrLib.CTe;
using POJOS;
using System.Xml.Serialization;


#pragma warning disable CS0168, CS0219, CS1416

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        /// <summary>
        /// Looks up the human-readable text for a SAT return code with one switch and no other
        /// logic: each listed code has a fixed string, and any other integer gets the default text.
        /// No exception is thrown for any input, including zero or negative numbers, so callers can
        /// pass an unparsed or missing code safely and still receive a printable message.
        /// </summary>
        private string RetornaMensagemRejeicaoSAT(int pCodigo)
        {
            // Starts as empty, but every path through the switch, including default, assigns a
            // message, so the method never returns an empty string.
            string val = "";

            // Case labels are exact integer matches with no ranges. A code that falls inside a
            // numeric block but has no label (for example 111, 279, 536 or 538) reaches default
            // rather than a neighbouring message.
            switch (pCodigo)
            {
                // Codes in the 100 to 129 block are success, status and informational replies,
                // such as processed, lot received, service running or certificate created; none of
                // their texts carries the "Rejeição" prefix.
                case 100:
                    val = "CF-e-SAT processado com sucesso";
                    break;
                case 101:
                    val = "CF-e-SAT de cancelamento processado com sucesso";
                    break;
                case 102:
                    val = "CF-e-SAT processado – verificar inconsistências";
                    break;
                case 103:
                    val = "CF-e-SAT de cancelamento processado – verificar inconsistências";
                    break;
                case 104:
                    val = "Não Existe Atualização do Software";
                    break;
                case 105:
                    val = "Lote recebido com sucesso";
                    break;
                case 106:
                    val = "Lote Processado";
                    break;
                case 107:
                    val = "Lote em Processamento";
                    break;
                case 108:
                    val = "Lote não localizado";
                    break;
                case 109:
                    val = "Serviço em Operação";
                    break;
                case 110:
                    val = "Status SAT recebido com sucesso";
                    break;
                case 112:
                    val = "Assinatura do AC Registrada";
                    break;
                case 113:
                    val = "Consulta cadastro com uma ocorrência";
                    break;
                case 114:
                    val = "Consulta cadastro com mais de uma ocorrência";
                    break;
                case 115:
                    val = "Solicitação de dados efetuada com sucesso";
                    break;
                case 116:
                    val = "Atualização do SB pendente";
                    break;
                case 117:
                    val = "Solicitação de Arquivo de Parametrização efetuada com sucesso";
                    break;
                case 118:
                    val = "Logs extraídos com sucesso";
                    break;
                case 119:
                    val = "Comandos da SEFAZ pendentes";
                    break;
                case 120:
                    val = "Não existem comandos da SEFAZ pendentes";
                    break;
                case 121:
                    val = "Certificado Digital criado com sucesso";
                    break;
                case 122:
                    val = "CRT recebido com sucesso";
                    break;
                case 123:
                    val = "Adiar transmissão do lote";
                    break;
                case 124:
                    val = "Adiar transmissão do CF-e";
                    break;
                case 125:
                    val = "CF-e de teste de produção emitido com sucesso";
                    break;
                case 126:
                    val = "CF-e de teste de ativação emitido com sucesso";
                    break;
                case 127:
                    val = "Erro na emissão de CF-e de teste de produção";
                    break;
                case 128:
                    val = "Erro na emissão de CF-e de teste de ativação";
                    break;
                case 129:
                    val = "Solicitações de emissão de certificados excedidas. (Somente ocorrerá no ambiente de testes)";
                    break;
                // From 200 onward, most entries are rejections and carry the "Rejeição:" prefix. A
                // few are alerts instead, such as 234 and 242, so callers cannot treat every code
                // of 200 or above as a hard rejection.
                case 200:
                    val = "Rejeição: Status do equipamento SAT difere do esperado";
                    break;
                case 201:
                    val = "Rejeição: Falha na Verificação da Assinatura do Número de segurança";
                    break;
                case 202:
                    val = "Rejeição: Falha no reconhecimento da autoria ou integridade do arquivo digital";
                    break;
                case 203:
                    val = "Rejeição: Emissor não Autorizado para emissão da CF-e-SAT";
                    break;
                case 204:
                    val = "Rejeição: Duplicidade de CF-e-SAT";
                    break;
                case 205:
                    val = "Rejeição: Equipamento SAT encontra-se Ativo";
                    break;
                case 206:
                    val = "Rejeição: Hora de Emissão do CF-e-SAT posterior à hora de recebimento.";
                    break;
                case 207:
                    val = "Rejeição: CNPJ do emitente inválido";
                    break;
                case 208:
                    val = "Rejeição: Equipamento SAT encontra-se Desativado";
                    break;
                case 209:
                    val = "Rejeição: IE do emitente inválida";
                    break;
                case 210:
                    val = "Rejeição: Intervalo de tempo entre o CF-e-SAT emitido e a emissão do respectivo CF-e-SAT de cancelamento é maior que 30 (trinta) minutos.";
                    break;
                case 211:
                    val = "Rejeição: CNPJ não corresponde ao informado no processo de transferência.";
                    break;
                case 212:
                    val = "Rejeição: Data de Emissão do CF-e-SAT posterior à data de recebimento.";
                    break;
                case 213:
                    val = "Rejeição: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital";
                    break;
                case 214:
                    val = "Rejeição: Tamanho da mensagem excedeu o limite estabelecido";
                    break;
                case 215:
                    val = "Rejeição: Falha no schema XML";
                    break;
                case 216:
                    val = "Rejeição: Chave de Acesso difere da cadastrada";
                    break;
                case 217:
                    val = "Rejeição: CF-e-SAT não consta na base de dados da SEFAZ";
                    break;
                case 218:
                    val = "Rejeição: CF-e-SAT já esta cancelado na base de dados da SEFAZ";
                    break;
                case 219:
                    val = "Rejeição: CNPJ não corresponde ao informado no processo de declaração de posse.";
                    break;
                case 220:
                    val = "Rejeição: Valor do rateio do desconto sobre subtotal do item (N) inválido.";
                    break;
                case 221:
                    val = "Rejeição: Aplicativo Comercial não vinculado ao SAT";
                    break;
                case 222:
                    val = "Rejeição: Assinatura do Aplicativo Comercial inválida";
                    break;
                case 223:
                    val = "Rejeição: CNPJ do transmissor do lote difere do CNPJ do transmissor da consulta";
                    break;
                case 224:
                    val = "Rejeição: CNPJ da Software House inválido";
                    break;
                case 225:
                    val = "Rejeição: Falha no Schema XML do lote de CFe";
                    break;
                case 226:
                    val = "Rejeição: Código da UF do Emitente diverge da UF receptora";
                    break;
                case 227:
                    val = "Rejeição: Erro na Chave de Acesso - Campo Id – falta a literal CFe";
                    break;
                case 228:
                    val = "Rejeição: Valor do rateio do acréscimo sobre subtotal do item (N) inválido.";
                    break;
                case 229:
                    val = "Rejeição: IE do emitente não informada";
                    break;
                case 230:
                    val = "Rejeição: IE do emitente não autorizada para uso do SAT";
                    break;
                case 231:
                    val = "Rejeição: IE do emitente não vinculada ao CNPJ";
                    break;
                case 232:
                    val = "Rejeição: CNPJ do destinatário do CF-e-SAT de cancelamento diferente daquele do CF-e-SAT a ser cancelado.";
                    break;
                case 233:
                    val = "Rejeição: CPF do destinatário do CF-e-SAT de cancelamento diferente daquele do CF-e-SAT a ser cancelado.";
                    break;
                case 234:
                    // Code 234 is worded as an alert about a blank recipient name. Code 458
                    // carries almost the same text as a rejection, so the two codes must be kept
                    // apart when matching by message.
                    val = "Alerta: Razão Social/Nome do destinatário em branco";
                    break;
                case 235:
                    val = "Rejeição: CNPJ do destinatario Invalido";
                    break;
                case 236:
                    val = "Rejeição: Chave de Acesso com dígito verificador inválido";
                    break;
                case 237:
                    val = "Rejeição: CPF do destinatario Invalido";
                    break;
                case 238:
                    val = "Rejeição: CNPJ do emitente do CF-e-SAT de cancelamento diferente do CNPJ do CF-e-SAT a ser cancelado.";
                    break;
                case 239:
                    val = "Rejeição: Versão do arquivo XML não suportada";
                    break;
                case 240:
                    val = "Rejeição: Valor total do CF-e-SAT de cancelamento diferente do Valor total do CF-e-SAT a ser cancelado.";
                    break;
                case 241:
                    val = "Rejeição: diferença de transmissão e recebimento da mensagem superior a 5 minutos.";
                    break;
                case 242:
                    val = "Alerta: CFe dentro do lote estão fora de ordem.";
                    break;
                case 243:
                    val = "Rejeição: XML Mal Formado";
                    break;
                case 244:
                    val = "Rejeição: CNPJ do Certificado Digital difere do CNPJ da Matriz e do CNPJ do Emitente";
                    break;
                case 245:
                    val = "Rejeição: CNPJ Emitente não autorizado para uso do SAT";
                    break;
                case 246:
                    val = "Rejeição: Campo cUF inexistente no elemento cfeCabecMsg do SOAP Header";
                    break;
                case 247:
                    val = "Rejeição: Sigla da UF do Emitente diverge da UF receptora";
                    break;
                case 248:
                    val = "Rejeição: UF do Recibo diverge da UF autorizadora";
                    break;
                case 249:
                    val = "Rejeição: UF da Chave de Acesso diverge da UF receptora";
                    break;
                case 250:
                    val = "Rejeição: UF informada pelo SAT, não é atendida pelo Web Service";
                    break;
                case 251:
                    val = "Rejeição: Certificado enviado não confere com o escolhido na declaração de posse";
                    break;
                case 252:
                    val = "Rejeição: Ambiente informado diverge do Ambiente de recebimento";
                    break;
                case 253:
                    val = "Rejeição: Digito Verificador da chave de acesso composta inválida";
                    break;
                case 254:
                    val = "Rejeição: Elemento cfeCabecMsg inexistente no SOAP Header";
                    break;
                case 255:
                    val = "Rejeição: CSR enviado inválido";
                    break;
                case 256:
                    val = "Rejeição: CRT enviado inválido";
                    break;
                case 257:
                    val = "Rejeição: Número do série do equipamento inválido";
                    break;
                case 258:
                    val = "Rejeição: Data e/ou hora do envio inválida";
                    break;
                case 259:
                    val = "Rejeição: Versão do leiaute inválida";
                    break;
                case 260:
                    val = "Rejeição: UF inexistente";
                    break;
                case 261:
                    val = "Rejeição: Assinatura digital não encontrada";
                    break;
                case 262:
                    val = "Rejeição: CNPJ da software house não está ativo";
                    break;
                case 263:
                    val = "Rejeição: CNPJ do contribuinte não está ativo";
                    break;
                case 264:
                    val = "Rejeição: Base da receita federal está indisponível";
                    break;
                case 265:
                    val = "Rejeição: Número de série inexistente no cadastro do equipamento";
                    break;
                // Codes 266 and 267 describe failures talking to or generating certificates at the
                // AC-SAT and have no "Rejeição" prefix, unlike their neighbours.
                case 266:
                    val = "Falha na comunicação com a AC-SAT";
                    break;
                case 267:
                    val = "Erro desconhecido na geração do certificado pela AC-SAT";
                    break;
                case 268:
                    val = "Rejeição: Certificado está fora da data de validade.";
                    break;
                case 269:
                    val = "Rejeição: Tipo de atividade inválida";
                    break;
                case 270:
                    val = "Rejeição: Chave de acesso do CFe a ser cancelado inválido.";
                    break;
                case 271:
                    val = "Rejeição: Ambiente informado no CF-e difere do Ambiente de recebimento cadastrado.";
                    break;
                case 272:
                    val = "Rejeição: Valor do troco negativo.";
                    break;
                case 273:
                    val = "Rejeição: Serviço Solicitado Inválido";
                    break;
                case 274:
                    val = "Rejeição: Equipamento não possui declaração de posse";
                    break;
                case 275:
                    val = "Rejeição: Status do equipamento diferente de Fabricado";
                    break;
                case 276:
                    val = "Rejeição: Diferença de dias entre a data de emissão e de recepção maior que o prazo legal";
                    break;
                case 277:
                    val = "Rejeição: CNPJ do emitente não está ativo junto à Sefaz na data de emissão";
                    break;
                case 278:
                    val = "Rejeição: IE do emitente não está ativa junto à Sefaz na data de emissão";
                    break;
                // The 280 to 286 block covers the transmitter certificate, and the 290 to 296
                // block further down repeats the same checks for the signing certificate. Code 279
                // is not listed, so it falls to default.
                case 280:
                    val = "Rejeição: Certificado Transmissor Inválido";
                    break;
                case 281:
                    val = "Rejeição: Certificado Transmissor Data Validade";
                    break;
                case 282:
                    val = "Rejeição: Certificado Transmissor sem CNPJ";
                    break;
                case 283:
                    val = "Rejeição: Certificado Transmissor - erro Cadeia de Certificação";
                    break;
                case 284:
                    val = "Rejeição: Certificado Transmissor revogado";
                    break;
                case 285:
                    val = "Rejeição: Certificado Transmissor difere ICP-Brasil";
                    break;
                case 286:
                    val = "Rejeição: Certificado Transmissor erro no acesso a LCR";
                    break;
                case 287:
                    val = "Rejeição: Código Município do FG - ISSQN: dígito inválido. Exceto os códigos descritos no Anexo 2 que apresentam dígito inválido.";
                    break;
                case 288:
                    val = "Rejeição: Data de emissão do CF-e-SAT a ser cancelado inválida";
                    break;
                case 289:
                    val = "Rejeição: Código da UF informada diverge da UF solicitada";
                    break;
                case 290:
                    val = "Rejeição: Certificado Assinatura inválido";
                    break;
                case 291:
                    val = "Rejeição: Certificado Assinatura Data Validade";
                    break;
                case 292:
                    val = "Rejeição: Certificado Assinatura sem CNPJ";
                    break;
                case 293:
                    val = "Rejeição: Certificado Assinatura - erro Cadeia de Certificação";
                    break;
                case 294:
                    val = "Rejeição: Certificado Assinatura revogado";
                    break;
                case 295:
                    val = "Rejeição: Certificado Raiz difere dos Válidos";
                    break;
                case 296:
                    val = "Rejeição: Certificado Assinatura erro no acesso a LCR";
                    break;
                case 297:
                    val = "Rejeição: Assinatura difere do calculado";
                    break;
                case 298:
                    val = "Rejeição: Assinatura difere do padrão do Projeto";
                    break;
                case 299:
                    val = "Rejeição: Hora de emissão do CF-e-SAT a ser cancelado inválida";
                    break;
                // The 400 block starts at 402. Codes 300 to 401 have no entries and all return the
                // default text.
                case 402:
                    val = "Rejeição: XML da área de dados com codificação diferente de UTF-8";
                    break;
                case 403:
                    val = "Rejeição: Versão do leiaute do CF-e-SAT não é válida";
                    break;
                case 404:
                    val = "Rejeição: Uso de prefixo de namespace não permitido";
                    break;
                case 405:
                    val = "Alerta: Versão do leiaute do CF-e-SAT não é a mais atual";
                    break;
                case 406:
                    val = "Rejeição: Versão do Software Básico do SAT não é valida.";
                    break;
                case 407:
                    // The quote characters inside this string are kept exactly as written; they
                    // are literal text of the message, not escapes.
                    val = "Rejeição: Indicador de CF-e-SAT cancelamento inválido (diferente de „C? e „?)";
                    break;
                case 408:
                    val = "Rejeição: Valor total do CF-e-SAT maior que o somatório dos valores de Meio de Pagamento empregados em seu pagamento.";
                    break;
                case 409:
                    val = "Rejeição: Valor total do CF-e-SAT supera o máximo permitido no arquivo de Parametrização de Uso";
                    break;
                case 410:
                    val = "Rejeição: UF informada no campo cUF não é atendida pelo Web Service";
                    break;
                case 411:
                    val = "Rejeição: Campo versaoDados inexistente no elemento cfeCabecMsg do SOAP Header";
                    break;
                case 412:
                    val = "Rejeição: CFe de cancelamento não corresponde ao CFe anteriormente gerado";
                    break;
                // Codes 413 to 419 and 421 to 449 are not listed and go to default.
                case 420:
                    val = "Rejeição: Cancelamento para CF-e-SAT já cancelado";
                    break;
                case 450:
                    val = "Rejeição: Modelo da CF-e-SAT diferente de 59";
                    break;
                case 452:
                    val = "Rejeição: número de série do SAT inválido ou não autorizado.";
                    break;
                case 453:
                    val = "Rejeição: Ambiente de processamento inválido (diferente de 1 e 2)";
                    break;
                // Code 454 has the same text as 224, and 510 repeats 457, so a single message
                // string does not identify a unique code.
                case 454:
                    val = "Rejeição: CNPJ da Software House inválido";
                    break;
                case 455:
                    val = "Rejeição: Assinatura do Aplicativo Comercial não é válida.";
                    break;
                case 456:
                    val = "Rejeição: Código de Regime tributário invalido";
                    break;
                case 457:
                    val = "Rejeição: Código de Natureza da Operação para ISSQN inválido";
                    break;
                case 458:
                    val = "Rejeição: Razão Social/Nome do destinatário em branco";
                    break;
                case 459:
                    val = "Rejeição: Código do produto ou serviço em branco";
                    break;
                case 460:
                    val = "Rejeição: GTIN do item (N) inválido";
                    break;
                case 461:
                    val = "Rejeição: Descrição do produto ou serviço em branco";
                    break;
                case 462:
                    val = "Rejeição: CFOP não é de operação de saída prevista para CF-e-SAT";
                    break;
                case 463:
                    val = "Rejeição: Unidade comercial do produto ou serviço em branco";
                    break;
                case 464:
                    val = "Rejeição: Quantidade Comercial do item (N) inválido";
                    break;
                case 465:
                    val = "Rejeição: Valor unitário do item (N) inválido";
                    break;
                case 466:
                    val = "Rejeição: Valor bruto do item (N) difere de quantidade * Valor Unitário, considerando regra de arred/trunc.";
                    break;
                case 467:
                    val = "Rejeição: Regra de calculo do item (N) inválida";
                    break;
                case 468:
                    val = "Rejeição: Valor do desconto do item (N) inválido";
                    break;
                case 469:
                    val = "Rejeição: Valor de outras despesas acessórias do item (N) inválido.";
                    break;
                case 470:
                    // Code 470's text ends with a trailing space, which is part of the returned
                    // string.
                    val = "Rejeição: Valor líquido do Item do CF-e difere de Valor Bruto de Produtos e Serviços - desconto + Outras Despesas Acessórias – rateio do desconto sobre subtotal + rateio do acréscimo sobre subtotal ";
                    break;
                case 471:
                    val = "Rejeição: origem da mercadoria do item (N) inválido (difere de 0, 1, 2, 3, 4, 5, 6 e 7)";
                    break;
                case 472:
                    val = "Rejeição: CST do Item (N) inválido (diferente de 00, 20, 90)";
                    break;
                case 473:
                    val = "Rejeição: Alíquota efetiva do ICMS do item (N) inválido.";
                    break;
                case 474:
                    val = "Rejeição: Valor líquido do ICMS do Item (N) difere de Valor do Item * Aliquota Efetiva";
                    break;
                case 475:
                    val = "Rejeição: CST do Item (N) inválido (diferente de 40 e 41 e 50 e 60)";
                    break;
                case 476:
                    val = "Rejeição: Código de situação da operação - Simples Nacional - do Item (N) inválido (diferente de 102, 300 e 500)";
                    break;
                case 477:
                    val = "Rejeição: Código de situação da operação - Simples Nacional - do Item (N) inválido (diferente de 900)";
                    break;
                case 478:
                    val = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 01 e 02)";
                    break;
                case 479:
                    val = "Rejeição: Base de cálculo do PIS do item (N) inválido.";
                    break;
                case 480:
                    val = "Rejeição: Alíquota do PIS do item (N) inválido.";
                    break;
                case 481:
                    val = "Rejeição: Valor do PIS do Item (N) difere de Base de Calculo * Aliquota do PIS";
                    break;
                case 482:
                    val = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 03)";
                    break;
                case 483:
                    val = "Rejeição: Qtde Vendida do item (N) inválido.";
                    break;
                case 484:
                    val = "Rejeição: Alíquota do PIS em R$ do item (N) inválido.";
                    break;
                case 485:
                    val = "Rejeição: Valor do PIS do Item (N) difere de Qtde Vendida* Aliquota do PIS em R$";
                    break;
                case 486:
                    val = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 04, 06, 07, 08 e 09)";
                    break;
                case 487:
                    val = "Rejeição: Código de Situação Tributária do PIS inválido (diferente de 49)";
                    break;
                case 488:
                    val = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 99)";
                    break;
                case 489:
                    val = "Rejeição: Valor do PIS do Item (N) difere de Qtde Vendida* Aliquota do PIS em R$ e difere de Base de Calculo * Aliquota do PIS";
                    break;
                case 490:
                    val = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 01 e 02)";
                    break;
                case 491:
                    val = "Rejeição: Base de cálculo do COFINS do item (N) inválido.";
                    break;
                case 492:
                    val = "Rejeição: Alíquota da COFINS do item (N) inválido.";
                    break;
                case 493:
                    val = "Rejeição: Valor da COFINS do Item (N) difere de Base de Calculo * Aliquota da COFINS";
                    break;
                case 494:
                    val = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 03)";
                    break;
                case 495:
                    val = "Rejeição: Valor do COFINS do Item (N) difere de Qtde Vendida* Aliquota do COFINS em R$ e difere de Base de Calculo * Aliquota do COFINS";
                    break;
                case 496:
                    val = "Rejeição: Alíquota da COFINS em R$ do item (N) inválido.";
                    break;
                case 497:
                    val = "Rejeição: Valor da COFINS do Item (N) difere de Qtde Vendida* Aliquota da COFINS em R$";
                    break;
                case 498:
                    val = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 04, 06, 07, 08 e 09)";
                    break;
                case 499:
                    val = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 49)";
                    break;
                case 500:
                    val = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 99)";
                    break;
                // Code 501 and code 530 return identical text about missing municipal registration
                // for ISSQN operations.
                case 501:
                    val = "Rejeição: Operação com tributação de ISSQN sem informar a Inscrição Municipal";
                    break;
                case 502:
                    val = "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes";
                    break;
                case 503:
                    val = "Rejeição: Valor das deduções para o ISSQN do item (N) inválido.";
                    break;
                case 504:
                    val = "Rejeição: Valor da Base de Calculo do ISSQN do Item (N) difere de Valor do Item - Valor das deduções";
                    break;
                case 505:
                    val = "Rejeição: Alíquota efetiva do ISSQN do item (N) não é maior ou igual a 2,00 (2%) e menor ou igual a 5,00 (5%).";
                    break;

                // Unlike the surrounding entries, this message has no "Rejeição:" prefix, so code
                // that tests for that prefix will not classify 506 as a rejection.
                case 506:
                    val = "Valor do ISSQN do Item (N) difere de Valor da Base de Calculo do ISSQN * Alíquota Efetiva do ISSQN";
                    break;
                case 507:
                    val = "Rejeição: Indicador de rateio para ISSQN inválido";
                    break;
                case 508:
                    val = "Rejeição: Item da lista de Serviços do ISSQN do item (N) inválido.";
                    break;
                case 509:
                    val = "Rejeição: Código municipal de Tributação do ISSQN do Item (N) em branco.";
                    break;
                case 510:
                    val = "Rejeição: Código de Natureza da Operação para ISSQN inválido";
                    break;
                case 511:
                    val = "Rejeição: Indicador de Incentivo Fiscal do ISSQN do item (N) inválido (diferente de 1 e 2)";
                    break;
                case 512:
                    val = "Rejeição: Total do PIS difere do somatório do PIS dos itens";
                    break;
                case 513:
                    val = "Rejeição: Total do COFINS difere do somatório do COFINS dos itens";
                    break;
                case 514:
                    val = "Rejeição: Total do PIS-ST difere do somatório do PIS-ST dos itens";
                    break;
                case 515:
                    val = "Rejeição: Total do COFINS-STdifere do somatório do COFINS-ST dos itens";
                    break;
                case 516:
                    val = "Rejeição: Total de Outras Despesas Acessórias difere do somatório de Outras Despesas Acessórias (acréscimo) dos itens";
                    break;
                case 517:
                    val = "Rejeição: Total dos Itens difere do somatório do valor líquido dos itens";
                    break;
                case 518:
                    val = "Rejeição: Informado grupo de totais do ISSQN sem informar grupo de valores de ISSQN";
                    break;
                case 519:
                    val = "Rejeição: Total da BC do ISSQN difere do somatório da BC do ISSQN dos itens";
                    break;
                case 520:
                    val = "Rejeição: Total do ISSQN difere do somatório do ISSQN dos itens";
                    break;
                case 521:
                    val = "Rejeição: Total do PIS sobre serviços difere do somatório do PIS dos itens de serviços";
                    break;
                case 522:
                    val = "Rejeição: Total do COFINS sobre serviços difere do somatório do COFINS dos itens de serviços";
                    break;
                case 523:
                    val = "Rejeição: Total do PIS-ST sobre serviços difere do somatório do PIS-ST dos itens de serviços";
                    break;
                case 524:
                    val = "Rejeição: Total do COFINS-ST sobre serviços difere do somatório do COFINS-ST dos itens de serviços";
                    break;
                case 525:
                    val = "Rejeição: Valor de Desconto sobre total inválido.";
                    break;
                case 526:
                    val = "Rejeição: Valor de Acréscimo sobre total inválido.";
                    break;
                case 527:
                    val = "Rejeição: Código do Meio de Pagamento inválido";
                    break;
                case 528:
                    val = "Rejeição: Valor do Meio de Pagamento inválido.";
                    break;
                case 529:
                    val = "Rejeição: Valor de desconto sobre subtotal difere do somatório dos seus rateios nos itens.";
                    break;
                case 530:
                    val = "Rejeição: Operação com tributação de ISSQN sem informar a Inscrição Municipal";
                    break;
                case 531:
                    val = "Rejeição: Valor de acréscimo sobre subtotal difere do somatório dos seus rateios nos itens.";
                    break;
                case 532:
                    val = "Rejeição: Total do ICMS difere do somatório dos itens";
                    break;
                case 533:
                    val = "Rejeição: Valor aproximado dos tributos do CF-e-SAT – Lei 12741/12 inválido";
                    break;
                case 534:
                    val = "Rejeição: Valor aproximado dos tributos do Produto ou serviço – Lei 12741/12 inválido.";
                    break;
                case 535:
                    val = "Rejeição: código da credenciadora de cartão de débito ou crédito inválido";
                    break;
                // Codes 536 and 538 are not listed between 535 and 539, so they return the default
                // text.
                case 537:
                    val = "Rejeição: Total do Desconto difere do somatório dos itens";
                    break;
                // The bracketed literal is part of the message exactly as stored and is returned
                // unchanged; nothing is substituted into it.
                case 539:
                    val = "Rejeição: Duplicidade de CF-e-SAT, com diferença na Chave de Acesso [99999999999999999999999999999999999999999]";
                    break;
                case 540:
                    // The quotation marks around signAC and CNPJvalue are typographic characters
                    // inside the string, and the message ends with a trailing space.
                    val = "Rejeição: CNPJ da Software House + CNPJ do emitente assinado no campo “signAC” difere do informado no campo “CNPJvalue” ";
                    break;
                case 555:
                    val = "Rejeição: Tipo autorizador do protocolo diverge do Órgão Autorizador";
                    break;
                case 564:
                    val = "Rejeição: Total dos Produtos ou Serviços difere do somatório do valor dos Produtos ou Serviços dos itens";
                    break;
                // The 600 to 605 block covers service availability and file problems. Only 602
                // carries the "Rejeição" prefix.
                case 600:
                    val = "Serviço Temporariamente Indisponível";
                    break;
                case 601:
                    val = "CF-e-SAT inidôneo por recepção fora do prazo";
                    break;
                case 602:
                    val = "Rejeição: Status do equipamento não permite ativação";
                    break;
                case 603:
                    val = "Arquivo inválido";
                    break;
                case 604:
                    val = "Erro desconhecido na verificação de comandos";
                    break;
                case 605:
                    val = "Tamanho do arquivo inválido";
                    break;
                // Code 999 has its own explicit text, which differs from the default branch, so
                // 999 and an unknown code produce different messages.
                case 999:
                    val = "Rejeição: Erro não catalogado";
                    break;
                // Catches every integer without a case label, including zero, negative values and
                // the gaps listed above.
                default:
                    val = "Rejeção não catalogada na nota técnica 2013/001.";
                    break;
            }

            // Single exit point: the switch only assigns val, so every code path reaches this
            // return.
            return val;
        }


        /// <summary>
        /// Builds the complementary-information text (infCpl) and, when flagged, the tax-authority
        /// note (infAdFisco), then writes them into the "DadosAdicionais" section of _vendaIni. For
        /// foreign-destination invoices it also fills the "Exporta" section. Beyond its parameters
        /// it reads rmNotaFiscal, vBaseICMSSimples, TotalIpiDevol and AliquotaZertoTributada from
        /// the class, so rmNotaFiscal must be non-null before the call. idNota is used only to
        /// fetch the tax total, and TotalNota is both the guard and the divisor for the percentage.
        /// </summary>
        private void DadosAdicionais(int idNota, decimal TotalNota, string vPartilhaICMS, decimal AliquotaICMSSimples)
        {
            // Approximate total of taxes for the invoice. It stays 0 when TotalNota is zero or
            // negative, and in that case the tax total is never queried.
            decimal vValorQtdTributos;
            vValorQtdTributos = 0;

            // Skips the tax lookup entirely for invoices with no positive total, so zero-value
            // documents always show "0.00" for taxes.
            if (TotalNota > 0)
            {
                vValorQtdTributos = UTEIS.UteisNfe.GeraTotalTributos(idNota);
            }
            // Share of the invoice total that the tax amount represents, as a percentage.
            decimal percentualQtdTributos;
            percentualQtdTributos = 0;
            string vMensagemTributos = "";

            // This guard prevents a DivideByZeroException for decimals; when TotalNota is 0 the
            // percentage stays 0.
            if (TotalNota > 0)
            {
                // Example: taxes of 37.45 on a total of 250.00 give 3745 / 250 = 14.98. A negative
                // TotalNota also skips this step, leaving 0.
                percentualQtdTributos = (vValorQtdTributos * 100) / TotalNota;
            }

            // Accumulates the final infCpl text. Every segment is prefixed with ";", so the
            // finished string always starts with a semicolon even when the first segment is empty.
            string Mensagem = "";

            // Holds the regime-specific legal text. It stays empty for other company types, which
            // means only the extra configured text, if any, ends up in this segment.
            string partilhaICMSMensagem = "";
            // Only company types "2" and "3" get the regime text; any other value, including an
            // empty one, skips the whole block.
            if (POJOS.ConfiguracaoSistema.TipoEmpresa == "2" || POJOS.ConfiguracaoSistema.TipoEmpresa == "3")//Empresas SIMPLES e Microempreendores SIMPLES
            {
                // With vPartilhaICMS equal to exactly "S", the text cites the court injunction
                // instead of the credit statement. Any other value, including lowercase "s" or
                // null, takes the else branch.
                if (vPartilhaICMS == "S")
                {
                    partilhaICMSMensagem = "Liminar concedida com base na  Ações Diretas de Inconstitucionalidade Numero 5.464 e 5.469; Convênio ICMS nº 93/2015, cláusula nona isenta essa empresa Simples Nacional.";
                }
                else
                {
                    // The else branch always ends with the reference to art. 23 of LC 123/2006
                    // appended below, whether or not a credit amount is stated.
                    partilhaICMSMensagem = "DOCUMENTO EMITIDO POR ME OU EPP OPTANTE PELO SIMPLES NACIONAL. ";
                    decimal vValorICMSSimples;
                    vValorICMSSimples = 0;

                    // A zero or negative rate means no credit, so the text states that no IPI or
                    // ICMS credit is generated instead of showing a value.
                    if (AliquotaICMSSimples > 0)
                    {
                        // vBaseICMSSimples comes from the class, not from a parameter, so it has
                        // to be computed before this call. Example: rate 1.25 on a base of 1234.56
                        // gives 1543.2 / 100 = 15.432, which is passed to TruncateDecimal with 2
                        // decimal places.
                        vValorICMSSimples = UteisForms.TruncateDecimal(((AliquotaICMSSimples * vBaseICMSSimples) / 100), 2);

                        // Both amounts are formatted with the current culture's separators;
                        // "###,##0.00" always prints at least "0.00" plus thousands grouping, and
                        // "##0.00" gives the rate with two decimals.
                        partilhaICMSMensagem = partilhaICMSMensagem + " PERMITE O APROVEITAMENTO DO CREDITO DE ICMS NO VALOR DE R$: " + vValorICMSSimples.ToString("###,##0.00") + "; CORRESPONDENTE A ALIQUOTA DE " + AliquotaICMSSimples.ToString("##0.00") + "%,";

                    }
                    else
                    {
                        // Literal text of the no-credit case. Its trailing comma and space lead
                        // straight into the legal reference appended next.
                        partilhaICMSMensagem = partilhaICMSMensagem + "NAO GERA DIREITO A CREDITO FISCAL DE IPI OU ICMS, ";
                    }
                    // The leading space here follows the trailing space or comma from the previous
                    // branch, so the joined text can contain double spaces; the output depends on
                    // this exact spacing.
                    partilhaICMSMensagem = partilhaICMSMensagem + " NOS TERMOS DO ART. 23 DA LC 123/2006.";
                }
            }

            // The extra configured text is appended directly onto the regime text with no
            // separator. Its regex pattern matches any character that is not a letter, digit,
            // space or one of the listed brackets and punctuation marks, and it is passed with the
            // text to removeCaracteresEspeciais.
            if (ConfiguracaoSistema.info_complementar_nfe != "")
                partilhaICMSMensagem += UteisForms.removeCaracteresEspeciais("[^a-zA-Z0-9 \\(\\)\\{\\}\\[\\]\\.,%*$!:]", ConfiguracaoSistema.info_complementar_nfe);

            // Appends the regime segment and the tax-total segment. Example with TotalNota 250.00
            // and taxes 37.45: ";<regime text>;Total aprox. Tributos  R$37.45 (14.98% ) -  Fonte
            // IBPT", with separators depending on culture.
            Mensagem = Mensagem + ";" + partilhaICMSMensagem + ";" + "Total aprox. Tributos  R$" + vValorQtdTributos.ToString("###,##0.00") + " (" + percentualQtdTributos.ToString("###,##0.00") + "% ) -  Fonte IBPT";

            // The configured reduction value is converted to decimal each time. Only a value above
            // zero adds the configured reduction text, and that text is filtered through the
            // one-argument overload of removeCaracteresEspeciais.
            if (System.Convert.ToDecimal(ConfiguracaoSistema.reducao_base_calculo_icms) > 0)
            {
                Mensagem = Mensagem + ";" + UteisForms.removeCaracteresEspeciais(ConfiguracaoSistema.texto_reducao_base_calculo_icms);
            }


            // Reset before use, so only the returned-IPI segment below ever goes into
            // vMensagemTributos.
            vMensagemTributos = "";
            // TotalIpiDevol is read from the class. The returned-IPI segment is added only when it
            // is positive; zero or negative amounts add nothing.
            if (TotalIpiDevol > 0)
            {
                vMensagemTributos = "IPI Devolvido R$: " + TotalIpiDevol.ToString("###,##0.00");

                Mensagem = Mensagem + ";" + vMensagemTributos;
            }


            // The invoice's observation field is always appended, even when it is empty, which
            // leaves a trailing ";" with nothing after it.
            Mensagem = Mensagem + ";" + UteisForms.removeCaracteresEspeciais(rmNotaFiscal.observacao);

            // Fixed legal note used as the infAdFisco text. It is built on every call but stored
            // in the section only when AliquotaZertoTributada is true.
            string vMensumarLiquidezDevolucao = "Operação está sujeita ao disposto na Lei Complementar nº 224, de 2025.";

            ((Dictionary<string, string>)_vendaIni["DadosAdicionais"])["infCpl"] = Mensagem;

            // When the flag is false, infAdFisco is left untouched, so any value already in the
            // section stays as it was.
            if (AliquotaZertoTributada)
                ((Dictionary<string, string>)_vendaIni["DadosAdicionais"])["infAdFisco"] = vMensumarLiquidezDevolucao;

            // The log line always includes the legal note and the flag value, even when the note
            // was not written to the section, so the flag is what tells whether infAdFisco was
            // actually set.
            UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - DadosAdicionais: INFO: infCpl - " + Mensagem + " infAdFisco: "+ vMensumarLiquidezDevolucao + " - AliquotaZertoTributada " + AliquotaZertoTributada + " ");


            // Destination state "EX" marks a foreign destination. Documents of type "E" are
            // excluded, so only non-"E" invoices to "EX" get the exit state and the export
            // location, both taken from the issuing company's data.
            if (rmNotaFiscal.Estado == "EX" && (rmNotaFiscal.Tipo != "E"))
            {
                ((Dictionary<string, string>)_vendaIni[("Exporta")])["UFSaidaPais"] = UTEIS.UteisEmpresa.Estado;

                ((Dictionary<string, string>)_vendaIni[("Exporta")])["xLocExporta"] = UTEIS.UteisEmpresa.Cidade;
                // The COD_DIA code distinguishes the two branches in the log: 0001 means the
                // export fields were written.
                UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "DadosAdicionais: INFO: COD_DIA[0001] - Estado: " + rmNotaFiscal.Estado + " Tipo: " + rmNotaFiscal.Tipo);
            }
            else
            {
                // COD_DIA 0002 means the export section was not touched, which covers all domestic
                // invoices and type "E" documents.
                UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "DadosAdicionais: INFO: COD_DIA[0002] - Estado: " + rmNotaFiscal.Estado + " Tipo: " + rmNotaFiscal.Tipo);

            }
        }

        /// <summary>
        /// Returns the CRT (tax regime code) to put on the invoice. It starts from the value
        /// UteisNfe.RetornaCRT provides and may replace it with "3" for return invoices. In the
        /// NF-e layout, finNFe "4" marks a return, and CRT "1", "4" and "3" stand for Simples
        /// Nacional, MEI and the normal regime.
        /// </summary>
        private string RetornaCRT()
        {
            // This is the default answer; it is returned unchanged unless all three conditions
            // below hold.
            string retorno = UteisNfe.RetornaCRT();

            // The null check comes first, and && short-circuits, so the method can be called
            // before any invoice is loaded without reading finNFe from a null reference.
            if (rmNotaFiscal != null
                && rmNotaFiscal.finNFe == "4"
                )
            {
                // Only the "1" and "4" regimes are switched. Any other CRT, such as "2" or "3",
                // passes through even on a return invoice.
                if (retorno == "1" || retorno == "4")
                {
                    // Configuration must be exactly "S" to switch the regime. Example: finNFe "4",
                    // CRT "1" and the setting "S" give "3"; the same invoice with the setting "N"
                    // keeps "1".
                    if (ConfiguracaoSistema.mudar_regime_devolucao_nota == "S")
                    {
                        retorno = "3";
                    }
                }
            }

            // For all other combinations, including rmNotaFiscal being null or finNFe not being
            // "4", this returns the value from UteisNfe.RetornaCRT unchanged.
            return retorno;
        }

    }
}
