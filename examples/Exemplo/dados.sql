INSERT INTO empresa (cnpj_autorizado1, cnpj_autorizado2, cnpj_autorizado3) VALUES ('', '', '');
INSERT INTO cidade (cod_cidade, nome_cidade, estado) VALUES ('3550308', 'São Paulo', 'SP');
INSERT INTO natureza_operacao (nome_natureza) VALUES ('VENDA DE MERCADORIA');
INSERT INTO forma_pagamento (descricao, forma_pagamento_nfe_id, codigo_adm_mfe_sat) VALUES ('Dinheiro', '01', '');
INSERT INTO ibpt (ncm, aliquota_nacional, aliquota_estadual, aliquota_municipal) VALUES ('22021000', 10.5, 18, 0);
INSERT INTO produto (descricao, ean, ncm, unidade, cest, cbenef, origem) VALUES ('Refrigerante Cola 2L', '7894900011517', '22021000', 'UN', '0300700', '', '0');
INSERT INTO pessoa (nome_pessoa, razao_social) VALUES ('Consumidor', 'Consumidor');
INSERT INTO pessoa_documento (pessoa_id, cpfcnpj, ie) VALUES (1, '', '');
INSERT INTO nf_saida (empresa_id, pessoa_id, natureza_operacao_id, tipo, modelo, serie, numero_nota, data_emissao, finNFe, indFinal, indPres, tipo_frete,
    base_icms, valor_icms, valor_produtos, valor_nf, valor_frete, valor_seguro, valor_desconto, valor_ipi, valor_pis, valor_cofins, valor_despesas, observacao, status)
  VALUES (1, 1, 1, 'S', '65', '1', 1, GETDATE(), '1', '1', '1', '9', 15, 2.70, 15, 15, 0, 0, 0, 0, 0, 0, 0, '', 'A');
INSERT INTO nf_saida_itens (nf_saida_id, numero_item, produto_id, cfop, cst, cst_pis_cofins, quantidade, preco_venda, valor_total, valor_desconto, valor_despesas,
    valor_frete, valor_seguro, base_calc_icms, aliquota_icms_debito, reducao_base_caulculo, valor_icms, base_pis, aliquota_pis, valor_pis, base_cofins, aliquota_cofins, valor_cofins)
  VALUES (1, 1, 1, '5102', '000', '01', 2, 7.50, 15, 0, 0, 0, 0, 15, 18, 0, 2.70, 15, 1.65, 0.25, 15, 7.6, 1.14);
INSERT INTO nf_saida_pagamento (nf_saida_id, forma_pagamento_id, valor, troco) VALUES (1, 1, 20, 5);
