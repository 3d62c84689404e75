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
);
