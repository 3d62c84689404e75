/*
 * Loads the logged-in company's record and its settings into static holders over one open
 * connection. Carregar runs four queries in turn, each through Ler with the company id as a typed
 * parameter. It copies the first row of empresa into UteisEmpresa, of configuracao_sistema into
 * ConfiguracaoSistema, of config_frente_caixa into ConfigFrenteCaixa and of config_retaguarda into
 * ConfigRetaguarda, then stamps the user id on the last two. It must run before code reads those
 * holders, since until then they hold their defaults.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using POJOS;
using static DAO.LeitorDados;

namespace UTEIS
{
    /// <summary>Fills the logged-in company and its settings from the database, as the ERP's login does.</summary>
    public static class CarregaConfiguracoes
    {
        /// <summary>
        /// Only the first row of each query is read. When a query returns no row, that holder's
        /// fields are not touched and keep whatever they held before, either their defaults or
        /// values from an earlier call.
        /// </summary>
        public static void Carregar(int idEmpresa, int idUsuario)
        {
            // The four queries share one connection, and each reader is disposed before the next
            // one opens. This matters because a connection without MARS allows only one open
            // reader at a time.
            using (SqlConnection conexao = new DB.ConexaoSql().Open())
            {
                using (SqlDataReader dr = Ler(conexao, "SELECT * FROM empresa WHERE empresa_id = @empresa_id", idEmpresa))
                {
                    if (dr.Read())
                    {
                        // Convert.ToInt32 throws on DBNull, so empresa_id must be present.
                        // codigo_uf goes through the Inteiro helper instead.
                        UteisEmpresa.IdEmpresa = Convert.ToInt32(dr["empresa_id"]);
                        UteisEmpresa.CodigoUf = Inteiro(dr, "codigo_uf");
                        // ToString on a DBNull column gives an empty string, so NULL text columns
                        // arrive in UteisEmpresa as "" rather than null.
                        UteisEmpresa.Cnpj = dr["cnpj"].ToString();
                        UteisEmpresa.Ie = dr["ie"].ToString();
                        UteisEmpresa.Im = dr["im"].ToString();
                        UteisEmpresa.RazaoSocial = dr["razao_social"].ToString();
                        UteisEmpresa.NomeEmpresa = dr["nome_fantasia"].ToString();
                        UteisEmpresa.Telefone = dr["telefone"].ToString();
                        UteisEmpresa.Cep = dr["cep"].ToString();
                        UteisEmpresa.Logradouro = dr["logradouro"].ToString();
                        UteisEmpresa.Numero = dr["numero"].ToString();
                        UteisEmpresa.complemento = dr["complemento"].ToString();
                        UteisEmpresa.Bairro = dr["bairro"].ToString();
                        UteisEmpresa.CodIbge = dr["cod_ibge"].ToString();
                        UteisEmpresa.Cidade = dr["cidade"].ToString();
                        UteisEmpresa.Estado = dr["estado"].ToString();
                        UteisEmpresa.NFEAMBIENTE = dr["nfe_ambiente"].ToString();
                        UteisEmpresa.IdToken = dr["id_token"].ToString();
                        UteisEmpresa.Token = dr["token"].ToString();
                        UteisEmpresa.Email = dr["email"].ToString();
                        UteisEmpresa.WebSite = dr["website"].ToString();
                    }
                }

                using (SqlDataReader dr = Ler(conexao, "SELECT * FROM configuracao_sistema WHERE empresa_id = @empresa_id", idEmpresa))
                {
                    if (dr.Read())
                    {
                        // Numbers the callers parse themselves are kept as text in the current culture.
                        ConfiguracaoSistema.AliquotaICMSSimplesNacional = Valor(dr, "aliquota_icms_simples_nacional");
                        // Unlike the Simples Nacional rate above, which goes through Valor, the
                        // interstate rate is copied as the column's raw ToString text.
                        ConfiguracaoSistema.AliquotaInterEstadual = dr["aliquota_inter_estadual"].ToString();
                        // The bank account id for slips is read through Inteiro rather than
                        // Convert, like codigo_uf and id_terminal.
                        ConfiguracaoSistema.ContaBancariaIdBoleto = Inteiro(dr, "conta_bancaria_id_boleto");
                        ConfiguracaoSistema.LocalPagamentoIdBoleto = dr["local_pagamento_id_boleto"].ToString();
                        ConfiguracaoSistema.PortaEmail = dr["porta_email"].ToString();
                        ConfiguracaoSistema.SenhaEmail = dr["senha_email"].ToString();
                        ConfiguracaoSistema.ServidorEmail = dr["servidor_email"].ToString();
                        ConfiguracaoSistema.UsuarioEmail = dr["usuario_email"].ToString();
                        ConfiguracaoSistema.TipoEmissaoNFe = dr["tipo_emissao_nfe"].ToString();
                        ConfiguracaoSistema.TipoEmpresa = dr["tipo_empresa"].ToString();
                        ConfiguracaoSistema.acbr_aguardar_nfe = dr["acbr_aguardar_nfe"].ToString();
                        ConfiguracaoSistema.acbr_ajustar_aut_nfe = dr["acbr_ajustar_aut_nfe"].ToString();
                        ConfiguracaoSistema.acbr_caminho_certificado = dr["acbr_caminho_certificado"].ToString();
                        ConfiguracaoSistema.acbr_cript = dr["acbr_cript"].ToString();
                        ConfiguracaoSistema.acbr_dadospfx_certificado = dr["acbr_dadospfx_certificado"].ToString();
                        ConfiguracaoSistema.acbr_httplib = dr["acbr_httplib"].ToString();
                        ConfiguracaoSistema.acbr_intervalo_nfe = dr["acbr_intervalo_nfe"].ToString();
                        ConfiguracaoSistema.acbr_numero_certificado = dr["acbr_numero_certificado"].ToString();
                        ConfiguracaoSistema.acbr_senha_certificado = dr["acbr_senha_certificado"].ToString();
                        ConfiguracaoSistema.acbr_tentativas_nfe = dr["acbr_tentativas_nfe"].ToString();
                        ConfiguracaoSistema.acbr_timeout_nfe = dr["acbr_timeout_nfe"].ToString();
                        ConfiguracaoSistema.acbr_xmlsign = dr["acbr_xmlsign"].ToString();
                        ConfiguracaoSistema.certificado_ssl = dr["certificado_ssl"].ToString();
                        ConfiguracaoSistema.certificado_tsl = dr["certificado_tsl"].ToString();
                        ConfiguracaoSistema.configura_IPI_ou_IPIDevol = dr["configura_ipi_ou_ipidevol"].ToString();
                        ConfiguracaoSistema.contingencia_nfe_datahora = dr["contingencia_nfe_datahora"].ToString();
                        ConfiguracaoSistema.contingencia_nfe_justificativa = dr["contingencia_nfe_justificativa"].ToString();
                        ConfiguracaoSistema.exibir_observacao_item_na_devolucao = dr["exibir_observacao_item_na_devolucao"].ToString();
                        ConfiguracaoSistema.ibs_municipio = dr["ibs_municipio"].ToString();
                        ConfiguracaoSistema.info_complementar_nfe = dr["info_complementar_nfe"].ToString();
                        ConfiguracaoSistema.mudar_regime_devolucao_nota = dr["mudar_regime_devolucao_nota"].ToString();
                        ConfiguracaoSistema.reducao_base_calculo_icms = dr["reducao_base_calculo_icms"].ToString();
                        ConfiguracaoSistema.reforma_tributaria_habilitar = dr["reforma_tributaria_habilitar"].ToString();
                        ConfiguracaoSistema.texto_reducao_base_calculo_icms = dr["texto_reducao_base_calculo_icms"].ToString();
                    }
                }

                // This table supplies only the terminal and the emission type. The operator id is
                // not read from it; it comes from the caller's idUsuario at the end of Carregar.
                using (SqlDataReader dr = Ler(conexao, "SELECT * FROM config_frente_caixa WHERE empresa_id = @empresa_id", idEmpresa))
                {
                    if (dr.Read())
                    {
                        ConfigFrenteCaixa.IdTerminal = Inteiro(dr, "id_terminal");
                        ConfigFrenteCaixa.TpEmis = dr["tp_emis"].ToString();
                    }
                }

                using (SqlDataReader dr = Ler(conexao, "SELECT * FROM config_retaguarda WHERE empresa_id = @empresa_id", idEmpresa))
                {
                    // Only this column maps DBNull to null rather than "", so callers can tell a
                    // missing logo path from an empty one.
                    if (dr.Read())
                        ConfigRetaguarda.caminhoLogoEmpresa = dr["caminho_logo_empresa"] == DBNull.Value ? null : dr["caminho_logo_empresa"].ToString();
                }
            }

            // These two assignments run after the connection is disposed and whether or not any
            // row was found. So every call that gets this far sets both user ids, even for a
            // company with no settings rows.
            ConfigFrenteCaixa.IdOperador = idUsuario;
            ConfigRetaguarda.IdUsuario = idUsuario;
        }

        private static SqlDataReader Ler(SqlConnection conexao, string sql, int idEmpresa)
        {
            SqlCommand comando = new SqlCommand(sql, conexao);
            comando.Parameters.Add("@empresa_id", SqlDbType.Int).Value = idEmpresa;
            return comando.ExecuteReader();
        }
    }
}
