/*
 * Transmits one fiscal note through the ACBr NFe component and records each outcome in the
 * database. VendaNFCe_ACBr builds an INI for the note and loads it. When the emission type
 * resolves to "9" it stores the unsent XML; otherwise it signs, validates and sends the note, then
 * branches on the returned status. ConsultarReciboNFe reloads a stored XML, queries a receipt
 * number and saves key, XML, protocol and status when the response reports acceptance.
 * AtualizarNfeErro2 writes an error status and observation and resets the send status, and the
 * Tipo "C" branches use it where other types usually show a dialog or throw. The methods share
 * class state (NFe with its note at index 0, rmNotaFiscal, XmlEnvio, XMLAutorizado, chaveGerada,
 * XmlValidadoEnviadoSefaz) and static configuration in POJOS.
 */
using ACBrLib.Core;
using ACBrLib.Core.DFe;
using BLL;
using System;
using System.Data.SqlClient;
using UTEIS;
using static DB.ConexaoSql;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        /// <summary>
        /// Returns a RetornoEventArgs whose Sucesso tells the caller whether the note was handled;
        /// Retorno holds the raw ACBr response once NFe.Enviar returns. Tentativa, Tipo and Origem
        /// choose the emission type, and Tipo "C" turns most failures into database error records
        /// with Sucesso = true. Certificate and listed connection errors, plus the throws in the
        /// status branches, leave through the outer catch, which rethrows them.
        /// </summary>
        private RetornoEventArgs VendaNFCe_ACBr(int IdNotaFiscal, string CPFCNPJ, string NomeCliente, string info_complementar, string Tipo, string Origem, int Tentativa)
        {
            string cStat = "";
            string xMotivo = "";
            // Reset first so that any exit before the save loop leaves StatusSefazRetorno at 0;
            // only the save loop sets it to the saved status.
            POJOS.ConfigFrenteCaixa.StatusSefazRetorno = 0;
            try
            {
                // Cleared at the start of every call; it becomes true only after NFe.Enviar
                // returns, and several failure branches set it back to false.
                XmlValidadoEnviadoSefaz = false;
                string caminho = ToNFCeIni(IdNotaFiscal, CPFCNPJ, NomeCliente, info_complementar, Tipo);
                // The list is cleared before loading so that the note from this INI is the only
                // one and sits at index 0, which ObterXml(0) and GravarXml(0, ...) below rely on.
                NFe.LimparLista();
                NFe.CarregarINI(caminho);

                string sNFe;
                bool EnviarSincrono;
                RetornoEventArgs e;

                // The empty-path check comes after CarregarINI has already been called with that
                // path. Both branches set status 1 and end with Sucesso = true. Only Tipo "C" also
                // flags the note with status 2 and "NOTA NÃO LOCALIZADA"; other types show a
                // dialog pointing to the mirror print instead.
                if (caminho == "")
                {
                    e = new RetornoEventArgs() { Sucesso = false };
                    AtualizaStatusNf(IdNotaFiscal, 1);
                    if (Tipo == "C")
                    {
                        AtualizarNfeErro2(IdNotaFiscal, 2, "NOTA NÃO LOCALIZADA");
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - NfSaidaId: " + IdNotaFiscal.ToString() + " NOTA NAO LOCALIZADA ");
                        e.Sucesso = true;
                        return e;
                    }
                    else
                    {
                        e.Sucesso = false;
                        MsgUI.Show("Ocorreu um Erro ao imprimir o DANFE!\nUse a função (10) para imprimir o espelho da nota!", "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - NfSaidaId: " + IdNotaFiscal.ToString() + " NOTA NAO LOCALIZADA ");
                        e.Sucesso = true;
                        return e;
                    }
                }

                // Later rules override earlier ones: the first attempt uses the configured TpEmis
                // and later attempts use "9"; Tipo "NFCE-CONT" or "C" forces "1"; Origem "PREVIEW"
                // forces "9" last. Example: Tentativa 2, Tipo "C", Origem "PREVIEW" gives "9",
                // while Tentativa 2, Tipo "C" with any other Origem gives "1".
                if (Tentativa == 1)
                {
                    TipoEmissao = POJOS.ConfigFrenteCaixa.TpEmis;
                }
                else
                {
                    TipoEmissao = "9";
                }

                if (Tipo == "NFCE-CONT" || Tipo == "C")
                {
                    TipoEmissao = "1";
                }

                if (Origem== "PREVIEW")
                {
                    TipoEmissao = "9";
                }

                sNFe = "Id=";
                if (TipoEmissao == "9") // Se for Transmissao Contingência o XML será criado com a tag = 9
                {
                    // In this branch the note is not signed, validated or sent. Its XML is stored
                    // as the send XML, with send status "9", only when the XmlEnvio member is
                    // empty; when XmlEnvio already holds text the stored send XML is left as is.
                    // The XML is then kept as XMLAutorizado and the call reports success.
                    RetornoEventArgs retorno = new RetornoEventArgs() { Sucesso = false };

                    string xmlContigencia = NFe.ObterXml(0).ToString();
                    if (XmlEnvio == "")
                    {
                        atualizaXMLEnvio(IdNotaFiscal, xmlContigencia);
                        atualizaStatusXMLEnvio(IdNotaFiscal, "", "9");
                    }
                    // The key comes from ExtrairChaveNFe and is saved only when it has exactly 44
                    // characters; any other length leaves the stored key unchanged.
                    chaveGerada = ExtrairChaveNFe(xmlContigencia);
                    // Model "65" notes get status 1 in this path and any other model gets status
                    // 0.
                    if (rmNotaFiscal.modelo == "65")
                    {
                        AtualizaStatusNf(IdNotaFiscal, 1);
                    }
                    else
                    {
                        AtualizaStatusNf(IdNotaFiscal, 0);
                    }

                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr : Enviada em Contigencia - IdNota = " + IdNotaFiscal.ToString() + " Origem = "+Origem);
                    XMLAutorizado = xmlContigencia;
                    if (chaveGerada.Length == 44)
                    {
                        atualizaChaveNfe(IdNotaFiscal, chaveGerada);
                    }
                    retorno.Sucesso = true;
                    return retorno;
                }
                else
                {
                    // Assinar runs before Validar and both run before ObterXml, so XmlEnvio holds
                    // the signed XML. An exception from either goes straight to the outer catch
                    // and nothing is sent.
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr: antes NFe.Assinar()  idNota: " + IdNotaFiscal.ToString());
                    NFe.Assinar();
                    NFe.Validar();
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr : após NFe.Assinar()  idNota: " + IdNotaFiscal.ToString());

                    XmlEnvio = NFe.ObterXml(0).ToString();
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr : após xmlenvio - assinado " + XmlEnvio);
                    // Saves the signed XML with empty path and name arguments, then stores the
                    // same text in the database before the send.
                    NFe.GravarXml(0, "", "");

                    atualizaXMLEnvio(IdNotaFiscal, XmlEnvio);
                    // EnviarSincrono is true on every path that reaches NFe.Enviar, because the
                    // type "9" branch returns first; the synchronous branch below therefore always
                    // runs.
                    EnviarSincrono = true;
                }
                // The key is cut from the XML text after the first "Id=": +4 skips "Id=" and the
                // opening quote, then 49 characters (model "55") or 47 (other models) are reduced
                // to digits. Example: for Id="NFe" followed by 44 digits and a closing quote, 47
                // characters cover NFe plus the 44 digits; 49 add the quote and one more
                // character, still 44 digits if that character is not a digit.
                if (rmNotaFiscal.modelo == "55")
                {
                    EnviarSincrono = true;                    

                    sNFe = "Id=";
                    int idPos = XmlEnvio.IndexOf(sNFe);
                    chaveGerada = UteisForms.SoNumeros(XmlEnvio.Substring(idPos + 4, 49));

                    // Only model "55" has its status set to 0 before the send; other models keep
                    // the status they already had.
                    AtualizaStatusNf(IdNotaFiscal, 0);
                }
                else
                {
                    sNFe = "Id=";
                    int idPos = XmlEnvio.IndexOf(sNFe);
                    chaveGerada = UteisForms.SoNumeros(XmlEnvio.Substring(idPos + 4, 47));
                }
                
                // As in the type "9" branch, the key is saved only when exactly 44 digits were
                // extracted.
                if (chaveGerada.Length == 44)
                {
                    atualizaChaveNfe(IdNotaFiscal, chaveGerada);
                }
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr : antes NFe.Enviar  - chaveGerada= " + chaveGerada);
                ACBrLib.Core.DFe.EnvioRetornoResposta retEnviar;
                e = new RetornoEventArgs() { Sucesso = false, Retorno = "" };
                try
                {
                    // Send status "1" is written before the send and set back to "0" only by the
                    // generic failure branch below. A rethrown exception therefore leaves it at
                    // "1" unless a "C" path later calls AtualizarNfeErro2.
                    atualizaStatusXMLEnvio(IdNotaFiscal, "", "1");
                    retEnviar = NFe.Enviar(1, false, EnviarSincrono, false);
                    XmlValidadoEnviadoSefaz = true;
                    // Retorno takes the raw response text so it can be parsed as an INI below;
                    // cStat and xMotivo come from the Envio part of the result.
                    e = new RetornoEventArgs() { Sucesso = false, Retorno = retEnviar.Resposta };

                    cStat = retEnviar.Envio.CStat.ToString();
                    xMotivo = retEnviar.Envio.XMotivo.ToString();
                    // An audit record with the key is written only for cStat 100; cStat 150 is
                    // accepted later but not audited here.
                    if (cStat == "100")
                    {
                        string pAlterado = "ChaveNFe=" + chaveGerada;
                        auditoria(POJOS.ConfigFrenteCaixa.IdOperador, "TransmissaoNFe", pAlterado);
                    }
                }
                catch (Exception Ex)
                {
                    // Messages containing "12007", "12175", "12002", or CERTIFICADO in any letter
                    // case, are rethrown to the outer catch. Any other error resets the send
                    // status to "0" and returns Sucesso = false, with a dialog unless Tipo is "C".
                    if (Ex.Message.Contains("12007") || Ex.Message.Contains("12175"))
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr : (Ex.Message.Contains(CERTIFICADO)) Expction - NFe.Enviar  = Ex. " + Ex.Message);
                        throw Ex;
                    }
                    else if (Ex.Message.ToUpper().Contains("CERTIFICADO"))
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr : (Ex.Message.Contains(CERTIFICADO)) Expction - NFe.Enviar  = Ex. " + Ex.Message);
                        throw Ex;
                    }
                    else if (Ex.Message.Contains("12002"))
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr : (Ex.Message.Contains(CERTIFICADO)) Expction - NFe.Enviar  = Ex. " + Ex.Message);
                        throw Ex;
                    }
                    else
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr : (Else) Expction - NFe.Enviar  = Ex. " + Ex.Message);
                        atualizaStatusXMLEnvio(IdNotaFiscal, "", "0");
                        XmlValidadoEnviadoSefaz = false;
                        e.Sucesso = false;
                        if (Tipo != "C") { MsgUI.Show("Ocorreu um Erro na transmissão da Nota\nErro:" + Ex.Message, "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr : Apos Expction - NFe.Enviar  = Ex. " + Ex.Message);
                        return e;
                    }
                }

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr :  apos NFe.Enviar ");
                // Sections of the parsed response are addressed by index; the code below reads
                // chDFe, cStat, xMotivo and nProt from section 1.
                ACBrIniFile retIni = ACBrLib.Core.ACBrIniFile.Parse(e.Retorno, null);
                string chaveNFe = "";
                string numeroProtocolo = "";
                string recibo = "";

                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr  - apos NFe.Enviar - retIni : " + retIni);

                // Set only by the 539 branch; it stops the emission date update in the save loop,
                // so a note saved through that branch keeps its stored date.
                bool flagCstat539 = false;

                if (EnviarSincrono == true)
                {
                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - apos  EnviarSincrono == true ");
                    // cStat is converted to int here, so it has to be numeric; 100 and 150 go to
                    // the accepted branch and every other value is handled by the branches below.
                    if (Convert.ToInt32(cStat) != 100 && Convert.ToInt32(cStat) != 150)
                    {
                        string cStatSefaz = cStat;
                        string xMotivoSefaz = xMotivo;

                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr -  apos  (retIni[1][cStat] != 100)  = " + cStatSefaz + " - " + xMotivoSefaz);
                        // For 301 the key, cStat and xMotivo are reread from response section 1,
                        // replacing the Envio values. Tipo "C" records the numeric cStat as the
                        // error status and returns Sucesso = true. Other types show the error and
                        // throw, and the outer catch rethrows it.
                        if (cStatSefaz == "301")
                        {
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " - cstat 301 " + retIni);
                            chaveNFe = retIni[1]["chDFe"];
                            cStatSefaz = retIni[1]["cStat"];
                            xMotivoSefaz = retIni[1]["xMotivo"];
                            string mErro = "Erro na emissão da Nota ! \n" + cStatSefaz + " - " + xMotivoSefaz;
                            if (Tipo == "C")
                            {
                                // UltimocStat is set only here, in the "C" path for 301.
                                POJOS.ConfigRetaguarda.UltimocStat = "301";
                                AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, Convert.ToInt32(cStatSefaz), cStatSefaz + " - " + xMotivoSefaz);
                                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + mErro);
                                e.Sucesso = true;
                                return e;
                            }
                            else
                            {
                                e.Sucesso = false;
                                MsgUI.Show(mErro, "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                XmlValidadoEnviadoSefaz = false;
                                throw new Exception(mErro);
                            }
                        }
                        else if (cStatSefaz == "539")
                        {
                            // For 539 the code looks for a key inside xMotivo, extracted according
                            // to the company state. The rest of this branch decides whether to go
                            // on and save that key or to stop.
                            flagCstat539 = true;
                            // posProcurar starts at the first "e:" in xMotivo; only the final
                            // branch for other states uses this position.
                            string sProcurar = "e:";
                            int posProcurar = xMotivoSefaz.IndexOf(sProcurar);

                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - cstat 539 - antes  xMotivo.Length  = " + xMotivoSefaz.Length.ToString());
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - cstat 539 - antes  xMotivo = " + xMotivoSefaz);

                            if (UteisEmpresa.Estado == "GO")
                            {
                                // GO reads the key with ExtrairChaveNFe and keeps only its digits.
                                chaveNFe = UteisForms.ExtrairChaveNFe(xMotivoSefaz);
                                chaveNFe = UteisForms.SoNumeros(chaveNFe);
                            }
                            else if (UteisEmpresa.Estado == "MG")
                            {
                                sProcurar = "[chNFe:";
                                posProcurar = xMotivoSefaz.IndexOf(sProcurar);

                                // For MG, the receipt is read only if the text is long enough
                                // after "[chNFe:" and holds "[nRec:" with 15 characters after it.
                                // It is taken as those 15 characters reduced to digits.
                                if (xMotivoSefaz.Length > posProcurar + sProcurar.Length + 7)
                                {
                                    sProcurar = "[nRec:";
                                    posProcurar = xMotivoSefaz.IndexOf(sProcurar);
                                    if (posProcurar >= 0 && xMotivoSefaz.Length >= posProcurar + sProcurar.Length + 15)
                                    {
                                        recibo = xMotivoSefaz.Substring(posProcurar + 6, 15);
                                        recibo = UteisForms.SoNumeros(recibo);
                                    }
                                }

                                // The MG key comes from ExtrairChaveNFe whether or not a receipt
                                // was found above.
                                chaveNFe = UteisForms.ExtrairChaveNFe(xMotivoSefaz);
                                chaveNFe = UteisForms.SoNumeros(chaveNFe);
                            }
                            else
                            {
                                // Other states: the key is taken as the 44 characters that follow
                                // "e:", skipping the colon and one space, and is read only when
                                // "e:" is there and the text holds all 44 characters.
                                if (posProcurar >= 0 && xMotivoSefaz.Length >= posProcurar + 2 + 44)
                                {
                                    // Example: with "e:" at index 30 and xMotivo at least 76
                                    // characters long, characters 32 to 75 are taken and reduced
                                    // to digits; without "e:" the key stays empty.
                                    chaveNFe = xMotivoSefaz.Substring(posProcurar + 2, 44);
                                    chaveNFe = UteisForms.SoNumeros(chaveNFe);
                                }
                            }
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - apos xMotivo.Length  - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " ChaveNfe :" + chaveNFe + " - buscar:" + sProcurar);

                            numeroProtocolo = "";

                            // A key that is not numeric ends the call. The key is cleared, and
                            // Tipo "C" also records status 2 with the status text. Both paths
                            // return Sucesso = true without saving anything for the key.
                            if (!UteisForms.IsNumeric(chaveNFe))
                            {
                                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " chave invalida:" + chaveNFe + " - buscar:" + sProcurar + " Motivo:" + xMotivoSefaz);
                                string MotivoSefaz = cStatSefaz + " - " + xMotivoSefaz;
                                chaveNFe = "";
                                if (Tipo == "C")
                                {
                                    AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cStatSefaz + " - " + xMotivoSefaz);
                                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + MotivoSefaz);
                                    e.Sucesso = true;
                                    return e;
                                }
                                else
                                {
                                    e.Sucesso = false;
                                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr  - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + MotivoSefaz);
                                    e.Sucesso = true;
                                    return e;
                                }
                            }

                            // sMes holds characters 2 to 5 of the key and is compared with the
                            // server date written as a two-digit year followed by a two-digit
                            // month. Example: a server date in March 2024 gives "24" and "03", so
                            // only a key with "2403" at positions 2 to 5 passes the month check.
                            string sMes = chaveNFe.Substring(2, 4);
                            string sAnoServidor = UteisForms.DataServidor().Year.ToString().Substring(2, 2);
                            string sMesServidor = UteisForms.DataServidor().Month.ToString().PadLeft(2, '0');
                            // Note number 1 is refused for non-"C" types with a dialog and an
                            // exception. For Tipo "C" the error is recorded and the code goes on
                            // to the month and duplicate checks, which can record it again.
                            if (rmNotaFiscal.numero_nota == 1)
                            {
                                if (Tipo != "C")
                                {
                                    MsgUI.Show("Erro 539 - Numeração de Nota: " + rmNotaFiscal.numero_nota.ToString() + " já emitida em (AA/MM) : " + sMes + "\nFavor não emitir esta nota em Contingência.\nEntre em Contato com o Suporte Técnico.", "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                    e.Sucesso = false;
                                    throw new Exception("numero ja usado");
                                }
                                else
                                {
                                    AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cStatSefaz + " - já emitida em : " + sMes + xMotivoSefaz);
                                    UteisForms.ArquivoLog(ArquivoNotasErroDuplicidade, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + chaveNFe);
                                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " já emitida em (AA/MM) : " + sMes + " - " + chaveNFe);
                                }
                            }

                            // A key from another month stops non-"C" types the same way; Tipo "C"
                            // records status 2 and continues.
                            if (sMes != sAnoServidor + sMesServidor)
                            {
                                if (Tipo != "C")
                                {
                                    MsgUI.Show("Erro 539 - Numeração de Nota: " + rmNotaFiscal.numero_nota.ToString() + " já emitida em (AA/MM) : " + sMes + "\nFavor não emitir esta nota em Contingência.\nEntre em Contato com o Suporte Técnico.", "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                    e.Sucesso = false;
                                    throw new Exception("numero ja usado");
                                }
                                else
                                {
                                    AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cStatSefaz + " - já emitida em : " + sMes + xMotivoSefaz);
                                    UteisForms.ArquivoLog(ArquivoNotasErroDuplicidade, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + chaveNFe);
                                    UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr  - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " já emitida em (AA/MM) : " + sMes + " - " + chaveNFe);
                                }
                            }

                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - antes - ConsultaNotaDuplicata - resultado = false  Chave:" + chaveNFe);
                            // False reads this key's XML from the local NFCe folder into
                            // XMLAutorizado and lets the call go on to save the key. True with
                            // Tipo "C" records the error and also continues to the save loop. True
                            // with any other type shows a dialog and throws.
                            bool resultado = ConsultaNotaDuplicata(chaveNFe);
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr  - depois - ConsultaNotaDuplicata - resultado = false  Chave:" + chaveNFe + "");
                            if (!resultado)
                            {
                                // The path is built from StartupPath, the company CNPJ and the
                                // key, and the file is read whatever the Tipo.
                                string nomeArquivo = System.Windows.Forms.Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFCe\\" + chaveNFe + "-nfe.xml";
                                if (Tipo == "C")
                                {
                                    AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cStatSefaz + " - " + xMotivoSefaz);
                                    UteisForms.ArquivoLog(ArquivoNotasErroDuplicidade, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + chaveNFe);
                                    UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + chaveNFe);
                                }
                                XMLAutorizado = UteisForms.LerArquivoTXT(nomeArquivo);
                            }
                            else if (Tipo == "C")
                            {
                                AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cStatSefaz + " - " + xMotivoSefaz);
                                UteisForms.ArquivoLog(ArquivoNotasErroDuplicidade, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + chaveNFe);
                                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + chaveNFe + " já emitida anteriormente");
                            }
                            else
                            {
                                MsgUI.Show("Erro 539 - Numeração de Nota: " + rmNotaFiscal.numero_nota.ToString() + " já emitida anteriormente (Chave conta na base) \nFavor não emitir esta nota em Contingência.\nEntre em Contato com o Suporte Técnico.", "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - Erro 539 NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + chaveNFe + " já emitida anteriormente");
                                XmlValidadoEnviadoSefaz = false;
                                e.Sucesso = false;
                                throw new Exception("numero ja usado");
                            }
                        }
                        else
                        {
                            // For any other status, product codes from ListaProdutosSemCBENEF are
                            // appended to xMotivo in braces, e.g. "X" with codes "12,34" becomes
                            // "X {12,34}"; an empty list adds nothing.
                            string Codigos = ListaProdutosSemCBENEF(rmNotaFiscal.nf_saida_id, cStatSefaz);
                            if (Codigos != "") { xMotivoSefaz = xMotivoSefaz + " {" + Codigos + "}"; }

                            string mErro = "Erro na emissão da Nota ! \n" + cStatSefaz + " - " + xMotivoSefaz;
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - sincrono - Erro na emissão da Nota - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + mErro);
                            // Tipo "C" records status 2 and returns Sucesso = true; other types
                            // show the error and throw it to the outer catch.
                            if (Tipo == "C")
                            {
                                AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cStatSefaz + " - " + xMotivoSefaz);
                                e.Sucesso = true;
                                return e;
                            }
                            else
                            {
                                e.Sucesso = false;
                                XmlValidadoEnviadoSefaz = false;
                                MsgUI.Show(mErro, "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                throw new Exception(cStatSefaz + " - " + xMotivoSefaz);
                            }
                        }
                    }
                    else
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr - sincrono" + " - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() +"_cStat = " + cStat + " - chave = " + chaveNFe + " - Protocolo = " + numeroProtocolo + " - XMLAutorizado = " + XMLAutorizado + " retIni =" + retIni);
                        // On the accepted path the key and protocol come from response section 1,
                        // and XMLAutorizado comes from the loaded note at index 0.
                        chaveNFe = retIni[1]["chDFe"];
                        numeroProtocolo = retIni[1]["nProt"];
                        XMLAutorizado = NFe.ObterXml(0).ToString();
                    }
                }

                // The save loop runs when the key is numeric or a receipt was read; only the MG
                // part of the 539 branch sets recibo. Otherwise Sucesso is false.
                if (UteisForms.IsNumeric(chaveNFe) || recibo != "")
                {
                    int nTentativaSalvar = 0;
                    // Database writes are tried up to 3 times, 2 seconds apart. After the third
                    // failure the loop ends, and the call reports Sucesso = false.
                    while (nTentativaSalvar < 3)
                    {
                        try
                        {
                            // With TipoEmissaoNFe "7", the signed send XML is stored as the
                            // authorised XML in place of the value chosen above.
                            if (POJOS.ConfiguracaoSistema.TipoEmissaoNFe == "7")
                            {
                                XMLAutorizado = XmlEnvio;
                            }

                            // cStat 301 and 105 keep their own value; any other code, such as 100,
                            // 150 or 539, is saved as 100. Example: a 539 duplicate whose key
                            // passed the checks above is stored with status 100.
                            string Stat = "100";
                            if (cStat == "301")
                            {
                                Stat = cStat;
                            }
                            else if (cStat == "105")
                            {
                                Stat = cStat;
                            }

                            POJOS.ConfigFrenteCaixa.StatusSefazRetorno = Convert.ToInt32(Stat);

                            // Writes run in this order: key, entry key for model "55", receipt and
                            // protocol, status, then the XML unless the status is 105. A failure
                            // anywhere restarts the whole sequence, so the earlier writes are
                            // repeated on the next try.
                            atualizaChaveNfe(IdNotaFiscal, chaveNFe);
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - (APOS) atualizaChaveNfe - IdNotaFiscal : " + IdNotaFiscal.ToString() + " ChaveNFe: " + chaveNFe);
                            if (rmNotaFiscal.modelo == "55")
                            {
                                AtualizarChaveNfeEntrada(IdNotaFiscal, chaveNFe);
                            }
                            gravaReciboProtocolo(IdNotaFiscal, recibo, numeroProtocolo, Convert.ToInt32(Stat));
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - (APOS) gravaReciboProtocolo - IdNotaFiscal : " + IdNotaFiscal.ToString() + " Protocolo: " + numeroProtocolo + " Recibo=" + recibo);

                            AtualizaStatusNf(IdNotaFiscal, Convert.ToInt32(Stat));
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - (APOS) AtualizaStatusNf- IdNotaFiscal : " + IdNotaFiscal.ToString() + " cSTAT = " + Stat);
                            if (Stat != "105")
                            {
                                atualizaXml(IdNotaFiscal, XMLAutorizado);
                            }
                            // cSTAT_Retorno is set only for status 100 and is not reset anywhere
                            // in these methods.
                            if (Stat == "100")
                            {
                                cSTAT_Retorno = "100";
                            }
                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr  - apos - atualizaXml ");

                            // The emission date is set to the server date only for model "65"
                            // notes that did not come through the 539 branch.
                            if (!flagCstat539 && rmNotaFiscal.modelo =="65")
                            {
                                rmNotaFiscal.data_emissao = Convert.ToDateTime(UteisForms.DataServidor().ToString());
                                AtualizaDataEmissaoNF(rmNotaFiscal);
                            }

                            UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr  - apos :atualizaChaveNfe -chavenfe = " + chaveNFe + " Protocolo=" + numeroProtocolo);
                            break;
                        }
                        catch (Exception ex)
                        {
                            nTentativaSalvar += 1;
                            UteisForms.ArquivoLog(ArquivoMensagem, string.Format("[TransmissaoACBr] - VendaNFCe_ACBr() - <<CATCH>> - nTentativaSalvar = {0} - Erro: {1}", nTentativaSalvar, ex.Message));
                            // Sleep blocks the calling thread for 2 seconds between tries.
                            System.Threading.Thread.Sleep(2000);
                        }
                    }

                    if (Tipo == "C")
                    {
                        UteisForms.ArquivoLog(ArquivoNotasEnviadas, "[TransmissaoACBr] - VendaNFCe_ACBr - Tipo ==  C -  NFSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + chaveNFe);
                    }

                    // break leaves the counter below 3: two failed tries followed by a success
                    // give 2 and Sucesso = true, while three failures give 3 and false.
                    e.Sucesso = nTentativaSalvar < 3;
                }
                else
                {
                    e.Sucesso = false;
                }
                return e;
            }
            catch (Exception ex)
            {
                // Only Tipo "NFE" gets a dialog here. Every exception, including those thrown on
                // purpose above, is logged and rethrown with its stack trace intact.
                if (Tipo == "NFE")
                {
                    MsgUI.Show("Ocorreu um Erro durante a transmissão da nota !\n" + ex.Message + "\n\nA nota será fechada em digitação. Para transmitir a NF use o gerenciador de NFe.", "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - VendaNFCe_ACBr() - <<CATCH>> - Erro: " + ex.Message);

                throw;
            }
        }

        /// <summary>
        /// Queries a receipt for a note already sent and saves the result much as the send path
        /// does. The XmlEnvio parameter hides the class member of the same name in this method, so
        /// the XML passed in is the one that gets loaded.
        /// </summary>
        private RetornoEventArgs ConsultarReciboNFe(int IdNotaFiscal, string CPFCNPJ, string NomeCliente, string info_complementar, string Tipo, string numeroRecibo, string XmlEnvio)
        {
            string chaveNFe = "";
            string numeroProtocolo = "";
            string recibo = "";
            string cStat = "";
            // LimparLista, ToNFCeIni and CarregarXML run before the try, so their exceptions reach
            // the caller instead of the dialog below.
            POJOS.ConfigFrenteCaixa.StatusSefazRetorno = 0;
            NFe.LimparLista();
            string caminho = ToNFCeIni(IdNotaFiscal, CPFCNPJ, NomeCliente, info_complementar, Tipo);
            // The list is cleared again after ToNFCeIni so that only the XML passed in is loaded
            // for the query.
            NFe.LimparLista();
            NFe.CarregarXML(XmlEnvio);

            RetornoEventArgs e = new RetornoEventArgs() { Sucesso = false, Retorno = "" };
            try
            {

                // An empty receipt number shows a dialog and returns Sucesso = false without any
                // query.
                if (numeroRecibo == "")
                {
                    MsgUI.Show("Nota em Processamento não possui Numero do Recibo !", "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    e.Sucesso = false;
                    return e;
                }
                recibo = numeroRecibo;
                ACBrIniFile retRecibo = ACBrLib.Core.ACBrIniFile.Parse(NFe.ConsultarRecibo(recibo).Resposta, null);
                // cStat starts as "105". It becomes "100" only when section 0 reports CStat "104"
                // and section 1 reports cStat "100"; any other combination shows a dialog and
                // leaves the key empty.
                cStat = "105";
                if (retRecibo[0]["CStat"] == "104")
                {
                    if (retRecibo[1]["cStat"] == "100")
                    {
                        chaveNFe = retRecibo[1]["chDFe"];
                        string cStatSefaz = retRecibo[1]["cStat"];
                        string xMotivoSefaz = retRecibo[1]["xMotivo"];

                        string nomeArquivo = System.Windows.Forms.Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\" + chaveNFe + "-nfe.xml";

                        XMLAutorizado = UteisForms.LerArquivoTXT(nomeArquivo);
                        // XMLAutorizado ends as the XML field of section 1, replacing the text
                        // read from the local NFe folder on the line before.
                        XMLAutorizado = retRecibo[1]["XML"];

                        numeroProtocolo = retRecibo[1]["nProt"];
                        cStat = "100";
                    }
                    else
                    {
                        MsgUI.Show("Erro na emissão da Nota ! \n" + retRecibo[1]["cStat"] + " - " + retRecibo[1]["xMotivo"], "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                }
                else
                {
                    MsgUI.Show("Erro na emissão da Nota ! \n" + retRecibo[0]["CStat"] + " - " + retRecibo[0]["XMotivo"] + "\nTente transmitir novamente mais tarde !", "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }

                // A key is set only on the accepted path, where cStat is "100", so Stat becomes
                // 100. The writes here store the XML before the receipt and protocol, the reverse
                // of the order in the send path.
                if (UteisForms.IsNumeric(chaveNFe))
                {
                    string Stat = "100";
                    if (cStat == "301")
                    {
                        Stat = cStat;
                    }
                    else if (cStat == "105")
                    {
                        Stat = cStat;
                    }
                    POJOS.ConfigFrenteCaixa.StatusSefazRetorno = Convert.ToInt32(Stat);
                    atualizaChaveNfe(IdNotaFiscal, chaveNFe);

                    if (rmNotaFiscal.modelo.ToString() == "55")
                    {
                        AtualizarChaveNfeEntrada(IdNotaFiscal, chaveNFe);
                    }

                    atualizaXml(IdNotaFiscal, XMLAutorizado);
                    gravaReciboProtocolo(IdNotaFiscal, recibo, numeroProtocolo, Convert.ToInt32(Stat));
                    AtualizaStatusNf(IdNotaFiscal, Convert.ToInt32(Stat));
                    e.Sucesso = true;
                }
                else
                {
                    e.Sucesso = false;
                }
            }
            catch (Exception ex)
            {
                MsgUI.Show("Ocorreu um Erro durante a transmissão da nota !\n" + ex.Message, "Atenção!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return e;
        }

        /// <summary>
        /// Records an error status and observation for a note through NfSaidaDAO, then sets its
        /// send status to "0". The connection is disposed when the using block ends, and repetir
        /// limits the retry below to one level.
        /// </summary>
        private static void AtualizarNfeErro2(int IdNotaFiscal, int StatusSefaz, string observacao, bool repetir = true)
        {
            try
            {
                using (SqlConnection myConn = new DB.ConexaoSql().Open())
                {
                    DAO.NfSaidaDAO pDAO = new DAO.NfSaidaDAO(myConn);
                    pDAO.AtualizarNfeErro(IdNotaFiscal, StatusSefaz, observacao, null);

                    // The send status is reset only when AtualizarNfeErro did not throw.
                    atualizaStatusXMLEnvio(IdNotaFiscal, "", "0");
                }
            }
            catch (Exception ex)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "[TransmissaoACBr] - AtualizarNfeErro2: " + IdNotaFiscal.ToString() + " ERRO: Exception : " + ex.Message);
                // For "C" a failed write is retried once recursively with the exception message;
                // the retry itself is not retried. Any exception is rethrown after logging.
                if (TipoTransmissao == "C" && repetir)
                {
                    // The retry passes status 2 and the exception text instead of the caller's
                    // values. If the retry fails, its own exception propagates instead of the
                    // first one. Callers in VendaNFCe_ACBr do not catch it locally, so it ends in
                    // that method's outer catch.
                    AtualizarNfeErro2(IdNotaFiscal, 2, ex.Message, false);
                }
                throw ex;
            }
        }
    }
}
