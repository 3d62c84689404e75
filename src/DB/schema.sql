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
