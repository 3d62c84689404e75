-- tables are added area by area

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
