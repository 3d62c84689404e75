-- empresa e configurações
CREATE TABLE empresa (
    empresa_id INT IDENTITY(1,1) PRIMARY KEY,
    cnpj VARCHAR(14),
    ie VARCHAR(20),
    im VARCHAR(20),
    razao_social VARCHAR(100),
    nome_fantasia VARCHAR(100),
    telefone VARCHAR(20),
    cep VARCHAR(10),
    logradouro VARCHAR(100),
    numero VARCHAR(10),
    complemento VARCHAR(60),
    bairro VARCHAR(60),
    cod_ibge VARCHAR(7),
    cidade VARCHAR(60),
    estado CHAR(2),
    codigo_uf INT,
    nfe_ambiente CHAR(1),
    id_token VARCHAR(10),
    token VARCHAR(60),
    email VARCHAR(100),
    website VARCHAR(100),
    cnpj_autorizado1 VARCHAR(14),
    cnpj_autorizado2 VARCHAR(14),
    cnpj_autorizado3 VARCHAR(14)
);
CREATE TABLE configuracao_sistema (
    empresa_id INT PRIMARY KEY,
    aliquota_icms_simples_nacional DECIMAL(18,4) DEFAULT 0,
    aliquota_inter_estadual DECIMAL(18,4) DEFAULT 0,
    conta_bancaria_id_boleto INT DEFAULT 0,
    local_pagamento_id_boleto INT DEFAULT 0,
    porta_email INT DEFAULT 0,
    senha_email VARCHAR(60),
    servidor_email VARCHAR(100),
    usuario_email VARCHAR(100),
    tipo_emissao_nfe CHAR(1),
    tipo_empresa CHAR(1),
    acbr_aguardar_nfe INT DEFAULT 0,
    acbr_ajustar_aut_nfe CHAR(1),
    acbr_caminho_certificado VARCHAR(255),
    acbr_cript VARCHAR(20),
    acbr_dadospfx_certificado TEXT,
    acbr_httplib VARCHAR(20),
    acbr_intervalo_nfe INT DEFAULT 0,
    acbr_numero_certificado VARCHAR(60),
    acbr_senha_certificado VARCHAR(60),
    acbr_tentativas_nfe INT DEFAULT 0,
    acbr_timeout_nfe INT DEFAULT 0,
    acbr_xmlsign VARCHAR(20),
    certificado_ssl CHAR(1),
    certificado_tsl CHAR(1),
    configura_ipi_ou_ipidevol CHAR(1),
    contingencia_nfe_datahora VARCHAR(25),
    contingencia_nfe_justificativa VARCHAR(255),
    exibir_observacao_item_na_devolucao CHAR(1),
    ibs_municipio DECIMAL(18,4) DEFAULT 0,
    info_complementar_nfe TEXT,
    mudar_regime_devolucao_nota CHAR(1),
    reducao_base_calculo_icms DECIMAL(18,4) DEFAULT 0,
    reforma_tributaria_habilitar CHAR(1),
    texto_reducao_base_calculo_icms TEXT
);
CREATE TABLE config_frente_caixa (
    empresa_id INT PRIMARY KEY,
    id_terminal INT,
    tp_emis CHAR(1)
);
CREATE TABLE config_retaguarda (
    empresa_id INT PRIMARY KEY,
    caminho_logo_empresa VARCHAR(255)
);

-- contabilidade e IBPT
CREATE TABLE empresa_contabilidade (
    empresa_contabilidade_id INT IDENTITY(1,1) PRIMARY KEY,
    empresa_id INT,
    cnpj_empresa_contabilidade VARCHAR(14)
);

CREATE TABLE ibpt (
    ncm VARCHAR(8),
    aliquota_nacional DECIMAL(18,4),
    aliquota_estadual DECIMAL(18,4),
    aliquota_municipal DECIMAL(18,4)
);

-- boleto e financeiro
CREATE TABLE conta_bancaria (
    conta_bancaria_id INT IDENTITY(1,1) PRIMARY KEY,
    codbanco VARCHAR(3),
    agencia VARCHAR(10),
    digito_agencia VARCHAR(2),
    numero_conta VARCHAR(20),
    digito_conta VARCHAR(2),
    codigo_cedente VARCHAR(20),
    digito_cedente VARCHAR(2),
    convenio VARCHAR(20),
    carteira VARCHAR(10),
    variacao_carteira VARCHAR(10),
    codigo_transmissao VARCHAR(30),
    cnab INT,
    layout_boleto INT,
    numero_remessa INT,
    caminho_remessa VARCHAR(255),
    caminho_retorno VARCHAR(255),
    digito_inicial_nosso_numero INT,
    percentual_juros_mora DECIMAL(18,4),
    percentual_desconto DECIMAL(18,4),
    quantidade_dias_desconto INT,
    valor_multa DECIMAL(18,4),
    quantidade_dias_multa INT,
    dias_protestar INT,
    baixar_boleto_dias INT,
    instrucao_1 VARCHAR(100),
    instrucao_2 VARCHAR(100),
    instrucao_3 VARCHAR(100),
    instrucao_4 VARCHAR(100),
    instrucao_5 VARCHAR(100),
    instrucao_6 VARCHAR(100)
);

CREATE TABLE conta_pagar_receber (
    conta_pagar_receber_id INT IDENTITY(1,1) PRIMARY KEY,
    tipo CHAR(1),
    pessoa_id INT,
    nf_saida_id INT,
    tipo_documento_id INT,
    numero_documento VARCHAR(30),
    data_vencimento DATETIME,
    valor DECIMAL(18,4),
    valor_documento DECIMAL(18,4),
    boleto_impresso CHAR(1) DEFAULT 'N',
    boleto_enviado CHAR(1),
    numero_remessa INT,
    valor_desconto DECIMAL(18,4),
    valor_juros DECIMAL(18,4),
    valor_pago DECIMAL(18,4),
    valor_atual DECIMAL(18,4),
    emitente_id INT,
    usuario_baixa_id INT,
    data_hora_baixa DATETIME,
    conta_bancaria_id INT,
    data_pagamento DATETIME,
    forma_pagamento_id INT,
    local_pagamento_id INT,
    pagamento_id INT,
    plano_conta_id INT,
    centro_receita_id INT
);

CREATE TABLE pessoa (
    pessoa_id INT IDENTITY(1,1) PRIMARY KEY,
    nome_pessoa VARCHAR(100),
    razao_social VARCHAR(100)
);

CREATE TABLE pessoa_documento (
    pessoa_id INT,
    cpfcnpj VARCHAR(14),
    ie VARCHAR(20)
);

CREATE TABLE pessoa_endereco (
    pessoa_id INT,
    logradouro VARCHAR(100),
    numero VARCHAR(10),
    complemento VARCHAR(60),
    bairro VARCHAR(60),
    cep VARCHAR(8),
    codibge INT,
    codigo_pais INT,
    nome_pais VARCHAR(60)
);

CREATE TABLE pessoa_contato (
    pessoa_id INT,
    email VARCHAR(100),
    telefone_celular VARCHAR(20)
);

CREATE TABLE cidade (
    cod_cidade INT,
    nome_cidade VARCHAR(60),
    estado CHAR(2)
);

CREATE TABLE remessa_enviada (
    remessa_enviada_id INT IDENTITY(1,1) PRIMARY KEY,
    numero_remessa INT,
    empresa_id INT,
    usuario_cadastro_id INT,
    data_cadastro DATETIME
);

CREATE TABLE pagamento (
    pagamento_id INT IDENTITY(1,1) PRIMARY KEY,
    tipo CHAR(2),
    data_pagamento DATETIME,
    valor DECIMAL(18,4),
    empresa_id INT,
    observacao VARCHAR(200)
);

CREATE TABLE conta_movimentacao (
    conta_movimentacao_id INT IDENTITY(1,1) PRIMARY KEY,
    plano_conta_id INT,
    conta_bancaria_id INT,
    pagamento_id INT,
    centro_receita_id INT,
    centro_custo_id INT,
    data_lancamento DATETIME,
    valor_credito DECIMAL(18,4),
    observacao VARCHAR(200),
    historico_id INT,
    usuario_cadastro_id INT,
    conta_pagar_receber_id INT,
    nf_entrada_id INT,
    nf_saida_id INT,
    data_competencia DATETIME,
    conta_movimentacao_transferencia_id INT,
    empresa_id INT,
    forma_pagamento_id INT
);

CREATE TABLE auditoria (
    auditoria_id INT IDENTITY(1,1) PRIMARY KEY,
    usuario_id INT,
    data_cadastro DATETIME,
    nome_form VARCHAR(60),
    operacao VARCHAR(100),
    descricao VARCHAR(500),
    tipo VARCHAR(10),
    empresa_id INT
);

-- nfe

CREATE TABLE nf_saida (
    nf_saida_id INT IDENTITY(1,1) PRIMARY KEY,
    pessoa_id INT,
    natureza_operacao_id INT,
    modelo VARCHAR(2),
    serie VARCHAR(3),
    numero_nota INT,
    data_emissao DATETIME,
    tipo CHAR(1),
    indpres VARCHAR(1),
    indfinal VARCHAR(1),
    finnfe VARCHAR(1),
    tipo_frete VARCHAR(1),
    ind_compra_gov BIT,
    observacao VARCHAR(2000),
    base_icms DECIMAL(18,4),
    valor_icms DECIMAL(18,4),
    base_icms_st DECIMAL(18,4),
    valor_icms_st DECIMAL(18,4),
    valor_produtos DECIMAL(18,4),
    valor_frete DECIMAL(18,4),
    valor_seguro DECIMAL(18,4),
    valor_desconto DECIMAL(18,4),
    valor_iss DECIMAL(18,4),
    valor_ipi DECIMAL(18,4),
    valor_pis DECIMAL(18,4),
    valor_cofins DECIMAL(18,4),
    valor_despesas DECIMAL(18,4),
    valor_nf DECIMAL(18,4),
    valor_fcp DECIMAL(18,4),
    valor_fcp_st DECIMAL(18,4),
    valor_icms_monoret DECIMAL(18,4),
    valor_fcp_uf_dest DECIMAL(18,4),
    valor_icms_uf_dest DECIMAL(18,4),
    valor_icms_uf_remet DECIMAL(18,4),
    is_total_valor DECIMAL(18,4),
    cbs_ibs_total_base DECIMAL(18,4),
    ibs_total_valor DECIMAL(18,4),
    ibs_total_credito DECIMAL(18,4),
    ibs_total_diferimento_uf DECIMAL(18,4),
    ibs_total_dev_tributos_uf DECIMAL(18,4),
    cbs_total_diferimento DECIMAL(18,4),
    cbs_total_dev_tributos DECIMAL(18,4),
    cbs_total_valor DECIMAL(18,4),
    cbs_total_credito DECIMAL(18,4),
    chave_nfe VARCHAR(44),
    xml_envio TEXT,
    status_xml_envio VARCHAR(1),
    xml TEXT,
    recibo VARCHAR(20),
    protocolo VARCHAR(20),
    status CHAR(1),
    status_sefaz INT,
    mensagem_sefaz VARCHAR(1000)
);

CREATE TABLE natureza_operacao (
    natureza_operacao_id INT IDENTITY(1,1) PRIMARY KEY,
    nome_natureza VARCHAR(60)
);

CREATE TABLE nf_saida_itens (
    nf_saida_item_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    numero_item INT,
    produto_id INT,
    cfop VARCHAR(4),
    cst VARCHAR(3),
    cst_pis_cofins VARCHAR(2),
    cbenef VARCHAR(10),
    numero_pedido VARCHAR(15),
    observacao VARCHAR(500),
    orig_N11 VARCHAR(1),
    motivo_desoneracao VARCHAR(2),
    cclasstrib_codigo VARCHAR(6),
    cst_ibs_cbs VARCHAR(3),
    quantidade DECIMAL(18,4),
    preco_venda DECIMAL(18,4),
    valor_total DECIMAL(18,4),
    valor_desconto DECIMAL(18,4),
    valor_frete DECIMAL(18,4),
    valor_seguro DECIMAL(18,4),
    valor_despesas DECIMAL(18,4),
    percentual_ipi DECIMAL(18,4),
    valor_ipi DECIMAL(18,4),
    base_calc_icms DECIMAL(18,4),
    aliquota_icms_debito DECIMAL(18,4),
    valor_icms DECIMAL(18,4),
    base_calc_icms_st DECIMAL(18,4),
    aliquota_icms_st_debito DECIMAL(18,4),
    valor_icms_st DECIMAL(18,4),
    reducao_base_caulculo DECIMAL(18,4),
    mva DECIMAL(18,4),
    aliquota_icms_desoneracao DECIMAL(18,4),
    percentual_diferimento_icms DECIMAL(18,4),
    valor_diferimento_icms DECIMAL(18,4),
    valor_fcp DECIMAL(18,4),
    aliquota_FCP DECIMAL(18,4),
    base_FCP_ST DECIMAL(18,4),
    aliquota_FCP_ST DECIMAL(18,4),
    valor_FCP_ST DECIMAL(18,4),
    valor_icms_dest DECIMAL(18,4),
    aliquota_icms_dest DECIMAL(18,4),
    pICMSInterPart DECIMAL(18,4),
    valor_icms_rem DECIMAL(18,4),
    vFCPUFDest DECIMAL(18,4),
    valor_icms_monoret DECIMAL(18,4),
    base_pis DECIMAL(18,4),
    aliquota_pis DECIMAL(18,4),
    valor_pis DECIMAL(18,4),
    base_cofins DECIMAL(18,4),
    aliquota_cofins DECIMAL(18,4),
    valor_cofins DECIMAL(18,4),
    cbs_ibs_base DECIMAL(18,4),
    ibs_aliquota DECIMAL(18,4),
    ibs_valor DECIMAL(18,4),
    ibs_reducao_aliquota DECIMAL(18,4),
    ibs_percentual_diferimento_uf DECIMAL(18,4),
    ibs_valor_diferimento_uf DECIMAL(18,4),
    ibs_percentual_diferimento_mun DECIMAL(18,4),
    ibs_valor_diferimento_mun DECIMAL(18,4),
    ibs_credito_percent DECIMAL(18,4),
    ibs_credito_valor DECIMAL(18,4),
    cbs_aliquota DECIMAL(18,4),
    cbs_valor DECIMAL(18,4),
    cbs_reducao_aliquota DECIMAL(18,4),
    cbs_credito_percent DECIMAL(18,4),
    cbs_credito_valor DECIMAL(18,4),
    is_valor DECIMAL(18,4)
);

CREATE TABLE produto (
    produto_id INT IDENTITY(1,1) PRIMARY KEY,
    empresa_id INT,
    nome_produto VARCHAR(120),
    ean VARCHAR(14),
    ncm VARCHAR(8),
    cest VARCHAR(7),
    unidade VARCHAR(6),
    cbenef VARCHAR(10),
    codigo_anp VARCHAR(9),
    peso DECIMAL(18,4)
);

CREATE TABLE anp (
    codigo_anp VARCHAR(9),
    descricao VARCHAR(100)
);

CREATE TABLE nf_saida_pagamento (
    nf_saida_pagamento_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    forma_pagamento_id INT,
    valor DECIMAL(18,4),
    troco DECIMAL(18,4)
);

CREATE TABLE forma_pagamento (
    forma_pagamento_id INT IDENTITY(1,1) PRIMARY KEY,
    forma_pagamento_nfe_id VARCHAR(2),
    cartao CHAR(1),
    codigo_adm_mfe_sat VARCHAR(3)
);

CREATE TABLE nf_saida_transportador (
    nf_saida_transportador_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    transportador_id INT,
    placa VARCHAR(8),
    uf_placa VARCHAR(2),
    esp VARCHAR(60),
    qvol INT,
    marca VARCHAR(60),
    vol VARCHAR(60),
    peso_liquido DECIMAL(18,4),
    peso_bruto DECIMAL(18,4)
);

CREATE TABLE nf_saida_documentos_referenciados (
    nf_saida_documento_referenciado_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    mod VARCHAR(2),
    refNFe VARCHAR(44),
    UF VARCHAR(2),
    AAMM VARCHAR(4),
    CNPJ VARCHAR(14),
    serie VARCHAR(3),
    nNF INT,
    ie VARCHAR(20)
);

CREATE TABLE venda_cartao (
    venda_cartao_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    forma_pagamento_id INT,
    cnpj VARCHAR(14),
    nsu VARCHAR(20),
    bandeira_nfe_id INT
);

CREATE TABLE cst (
    cst VARCHAR(3),
    csosn VARCHAR(3)
);

CREATE TABLE ncm_nao_tributado (
    ncm VARCHAR(8),
    percentual_pis_cofins DECIMAL(18,4)
);

CREATE TABLE trib_cclasstrib (
    codigo VARCHAR(6),
    cst_codigo VARCHAR(3),
    ind_trib_regular BIT,
    ind_credito_pres BIT
);

CREATE TABLE trib_cst (
    codigo VARCHAR(3),
    ind_gDif BIT,
    ind_gIBSCBS BIT,
    ind_gIBSCBSMono BIT,
    ind_gTransfCred BIT
);

CREATE TABLE nf_entrada (
    nf_entrada_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    chave_nfe VARCHAR(44)
);

CREATE TABLE manifestacao_nota (
    manifestacao_nota_id INT IDENTITY(1,1) PRIMARY KEY,
    empresa_id INT,
    chave_nfe VARCHAR(44),
    cpfcnpj_emitente VARCHAR(14),
    razao_social VARCHAR(100),
    ie VARCHAR(20),
    tipo_operacao VARCHAR(20),
    natureza_operacao VARCHAR(100),
    valor_nf DECIMAL(18,4),
    data_emissao DATETIME,
    numero_nota INT,
    serie VARCHAR(3),
    usuario_cadastro_id INT,
    nsu VARCHAR(15),
    xml TEXT,
    ultimo_nsu VARCHAR(15)
);
