-- base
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

-- tables are added area by area

-- uteis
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
