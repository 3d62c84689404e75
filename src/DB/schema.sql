-- tables are added area by area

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
