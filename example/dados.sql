-- Example data: one company with its settings, one customer, two products and one NF-e invoice
-- (model 55, number 1, series 1) with two items and a payment.
INSERT INTO empresa (cnpj, ie, im, razao_social, nome_fantasia, telefone, cep, logradouro, numero, complemento, bairro,
    cod_ibge, cidade, estado, codigo_uf, nfe_ambiente, email, website)
VALUES ('12345678000195', '110042490114', '', 'COMERCIO EXEMPLO LTDA', 'LOJA EXEMPLO', '1133334444', '01310-100',
    'AVENIDA PAULISTA', '1000', 'SALA 1', 'BELA VISTA', '3550308', 'SAO PAULO', 'SP', 35, '2',
    'loja@exemplo.com.br', 'www.exemplo.com.br');
INSERT INTO configuracao_sistema (empresa_id, tipo_emissao_nfe, tipo_empresa, reforma_tributaria_habilitar, info_complementar_nfe,
    acbr_timeout_nfe, acbr_tentativas_nfe, acbr_intervalo_nfe, acbr_aguardar_nfe, acbr_ajustar_aut_nfe)
VALUES (1, '1', '1', 'N', '', 5000, 3, 1000, 1000, 'N');
INSERT INTO config_frente_caixa (empresa_id, id_terminal, tp_emis) VALUES (1, 1, '1');
INSERT INTO config_retaguarda (empresa_id, caminho_logo_empresa) VALUES (1, NULL);

INSERT INTO natureza_operacao (nome_natureza) VALUES ('VENDA DE MERCADORIA');
INSERT INTO cidade (cod_cidade, nome_cidade, estado) VALUES (3550308, 'SAO PAULO', 'SP');
INSERT INTO pessoa (nome_pessoa, razao_social) VALUES ('CLIENTE EXEMPLO', 'CLIENTE EXEMPLO LTDA');
INSERT INTO pessoa_documento (pessoa_id, cpfcnpj, ie) VALUES (1, '11222333000181', 'ISENTO');
INSERT INTO pessoa_endereco (pessoa_id, logradouro, numero, complemento, bairro, cep, codibge, codigo_pais, nome_pais)
VALUES (1, 'RUA DAS FLORES', '25', '', 'CENTRO', '01001000', 3550308, 1058, 'BRASIL');
INSERT INTO pessoa_contato (pessoa_id, email, telefone_celular) VALUES (1, 'cliente@exemplo.com.br', '11999998888');

INSERT INTO produto (empresa_id, nome_produto, ean, ncm, cest, unidade, cbenef, codigo_anp, peso)
VALUES (1, 'CANETA AZUL', '', '96081000', '', 'UN', '', '', 0.01);
INSERT INTO produto (empresa_id, nome_produto, ean, ncm, cest, unidade, cbenef, codigo_anp, peso)
VALUES (1, 'CADERNO 96 FOLHAS', '', '48202000', '', 'UN', '', '', 0.3);

INSERT INTO nf_saida (pessoa_id, natureza_operacao_id, modelo, serie, numero_nota, data_emissao, tipo, indpres, indfinal,
    finnfe, tipo_frete, ind_compra_gov, observacao, base_icms, valor_icms, valor_produtos, valor_nf, status_xml_envio, status)
VALUES (1, 1, '55', '1', 1, GETDATE(), 'S', '1', '1', '1', '9', 0, '', 130, 23.4, 130, 130, '0', 'D');
INSERT INTO nf_saida_itens (nf_saida_id, numero_item, produto_id, cfop, cst, cst_pis_cofins, cbenef, orig_N11,
    quantidade, preco_venda, valor_total, base_calc_icms, aliquota_icms_debito, valor_icms)
VALUES (1, 1, 1, '5102', '000', '07', '', '0', 10, 3, 30, 30, 18, 5.4);
INSERT INTO nf_saida_itens (nf_saida_id, numero_item, produto_id, cfop, cst, cst_pis_cofins, cbenef, orig_N11,
    quantidade, preco_venda, valor_total, base_calc_icms, aliquota_icms_debito, valor_icms)
VALUES (1, 2, 2, '5102', '000', '07', '', '0', 5, 20, 100, 100, 18, 18);

INSERT INTO forma_pagamento (forma_pagamento_nfe_id, cartao, codigo_adm_mfe_sat) VALUES ('01', 'N', '');
INSERT INTO nf_saida_pagamento (nf_saida_id, forma_pagamento_id, valor, troco) VALUES (1, 1, 130, 0);
