CREATE TABLE empresa (
    empresa_id INT IDENTITY(1,1) PRIMARY KEY,
    cnpj_autorizado1 VARCHAR(14),
    cnpj_autorizado2 VARCHAR(14),
    cnpj_autorizado3 VARCHAR(14)
);

CREATE TABLE empresa_contabilidade (
    empresa_contabilidade_id INT IDENTITY(1,1) PRIMARY KEY,
    empresa_id INT,
    cnpj_empresa_contabilidade VARCHAR(14)
);

CREATE TABLE cidade (
    cidade_id INT IDENTITY(1,1) PRIMARY KEY,
    cod_cidade VARCHAR(7),
    nome_cidade VARCHAR(100),
    estado CHAR(2)
);

CREATE TABLE pessoa (
    pessoa_id INT IDENTITY(1,1) PRIMARY KEY,
    nome_pessoa VARCHAR(100),
    razao_social VARCHAR(100)
);

CREATE TABLE pessoa_documento (
    pessoa_documento_id INT IDENTITY(1,1) PRIMARY KEY,
    pessoa_id INT,
    cpfcnpj VARCHAR(14),
    ie VARCHAR(20)
);

CREATE TABLE pessoa_endereco (
    pessoa_endereco_id INT IDENTITY(1,1) PRIMARY KEY,
    pessoa_id INT,
    logradouro VARCHAR(100),
    numero VARCHAR(10),
    complemento VARCHAR(60),
    bairro VARCHAR(60),
    codibge VARCHAR(7),
    cep VARCHAR(8),
    estado CHAR(2),
    codigo_pais INT DEFAULT 1058,
    nome_pais VARCHAR(60) DEFAULT 'BRASIL'
);

CREATE TABLE pessoa_contato (
    pessoa_contato_id INT IDENTITY(1,1) PRIMARY KEY,
    pessoa_id INT,
    telefone_celular VARCHAR(20)
);

CREATE TABLE anp (
    anp_id INT IDENTITY(1,1) PRIMARY KEY,
    codigo_anp VARCHAR(9),
    descricao VARCHAR(100)
);

CREATE TABLE produto (
    produto_id INT IDENTITY(1,1) PRIMARY KEY,
    descricao VARCHAR(120),
    ean VARCHAR(14),
    ncm VARCHAR(10),
    unidade VARCHAR(6),
    cest VARCHAR(7),
    cbenef VARCHAR(10),
    origem CHAR(1),
    codigo_anp VARCHAR(9)
);

CREATE TABLE ibpt (
    ncm VARCHAR(10) PRIMARY KEY,
    aliquota_nacional DECIMAL(15,4),
    aliquota_estadual DECIMAL(15,4),
    aliquota_municipal DECIMAL(15,4)
);

CREATE TABLE natureza_operacao (
    natureza_operacao_id INT IDENTITY(1,1) PRIMARY KEY,
    nome_natureza VARCHAR(60)
);

CREATE TABLE forma_pagamento (
    forma_pagamento_id INT IDENTITY(1,1) PRIMARY KEY,
    descricao VARCHAR(60),
    forma_pagamento_nfe_id VARCHAR(2),
    codigo_adm_mfe_sat VARCHAR(3)
);

CREATE TABLE nf_entrada (
    nf_entrada_id INT IDENTITY(1,1) PRIMARY KEY,
    chave_nfe VARCHAR(50)
);

CREATE TABLE nf_saida (
    nf_saida_id INT IDENTITY(1,1) PRIMARY KEY,
    empresa_id INT,
    pessoa_id INT,
    natureza_operacao_id INT,
    nf_entrada_id INT,
    tipo CHAR(1) DEFAULT 'S',
    modelo VARCHAR(2),
    serie VARCHAR(3),
    numero_nota INT,
    data_emissao DATETIME,
    finNFe CHAR(1),
    indFinal CHAR(1),
    indPres CHAR(1),
    tipo_frete CHAR(1),
    base_icms DECIMAL(15,2),
    valor_icms DECIMAL(15,2),
    base_icms_st DECIMAL(15,2),
    valor_icms_st DECIMAL(15,2),
    valor_produtos DECIMAL(15,2),
    valor_frete DECIMAL(15,2),
    valor_seguro DECIMAL(15,2),
    valor_desconto DECIMAL(15,2),
    valor_iss DECIMAL(15,2),
    valor_ipi DECIMAL(15,2),
    valor_pis DECIMAL(15,2),
    valor_cofins DECIMAL(15,2),
    valor_despesas DECIMAL(15,2),
    valor_fcp DECIMAL(15,2),
    valor_fcp_st DECIMAL(15,2),
    FCPUFDest DECIMAL(15,2),
    ICMSUFDest DECIMAL(15,2),
    ICMSUFRemet DECIMAL(15,2),
    valor_nf DECIMAL(15,2),
    observacao VARCHAR(2000),
    chave_nfe VARCHAR(50),
    xml_envio NVARCHAR(MAX),
    xml NVARCHAR(MAX),
    recibo VARCHAR(20),
    protocolo VARCHAR(20),
    status CHAR(1),
    status_sefaz INT,
    observacao_sefaz VARCHAR(2000)
);

CREATE TABLE nf_saida_itens (
    nf_saida_itens_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    numero_item INT,
    produto_id INT,
    cfop VARCHAR(4),
    cst VARCHAR(3),
    cst_pis_cofins VARCHAR(2),
    motivo_desoneracao VARCHAR(2),
    numero_pedido VARCHAR(15),
    quantidade DECIMAL(15,4),
    preco_venda DECIMAL(15,2),
    valor_total DECIMAL(15,2),
    valor_desconto DECIMAL(15,2),
    valor_despesas DECIMAL(15,2),
    valor_frete DECIMAL(15,2),
    valor_seguro DECIMAL(15,2),
    base_calc_icms DECIMAL(15,2),
    aliquota_icms_debito DECIMAL(15,4),
    reducao_base_caulculo DECIMAL(15,4),
    valor_icms DECIMAL(15,2),
    base_calc_icms_st DECIMAL(15,2),
    aliquota_icms_st_debito DECIMAL(15,4),
    valor_icms_st DECIMAL(15,2),
    percentual_mva DECIMAL(15,4),
    aliquota_icms_desoneracao DECIMAL(15,4),
    percentual_diferimento_icms DECIMAL(15,4),
    valor_diferimento_icms DECIMAL(15,2),
    valor_fcp DECIMAL(15,2),
    aliquota_FCP DECIMAL(15,4),
    base_FCP_ST DECIMAL(15,2),
    aliquota_FCP_ST DECIMAL(15,4),
    valor_FCP_ST DECIMAL(15,2),
    base_pis DECIMAL(15,2),
    aliquota_pis DECIMAL(15,4),
    valor_pis DECIMAL(15,2),
    base_cofins DECIMAL(15,2),
    aliquota_cofins DECIMAL(15,4),
    valor_cofins DECIMAL(15,2),
    percentual_ipi DECIMAL(15,4),
    valor_ipi DECIMAL(15,2),
    aliquota_icms_dest DECIMAL(15,4),
    pICMSInterPart DECIMAL(15,4),
    valor_icms_dest DECIMAL(15,2),
    valor_icms_rem DECIMAL(15,2),
    vFCPUFDest DECIMAL(15,2)
);

CREATE TABLE nf_saida_pagamento (
    nf_saida_pagamento_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    forma_pagamento_id INT,
    valor DECIMAL(15,2),
    troco DECIMAL(15,2)
);

CREATE TABLE venda_cartao (
    venda_cartao_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    forma_pagamento_id INT,
    cnpj VARCHAR(14),
    bandeira_nfe_id INT,
    nsu VARCHAR(20)
);

CREATE TABLE nf_saida_transportador (
    nf_saida_transportador_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    transportador_id INT,
    placa VARCHAR(8),
    uf_placa CHAR(2),
    esp VARCHAR(60),
    qvol INT,
    marca VARCHAR(60),
    vol VARCHAR(60),
    peso_liquido DECIMAL(15,4),
    peso_bruto DECIMAL(15,4)
);

CREATE TABLE nf_saida_documentos_referenciados (
    nf_saida_documentos_referenciados_id INT IDENTITY(1,1) PRIMARY KEY,
    nf_saida_id INT,
    mod VARCHAR(2),
    refNFe VARCHAR(44),
    UF CHAR(2),
    AAMM VARCHAR(4),
    CNPJ VARCHAR(14),
    serie VARCHAR(3),
    nNF INT,
    ie VARCHAR(20)
);

CREATE TABLE conta_bancaria (
    conta_bancaria_id INT IDENTITY(1,1) PRIMARY KEY,
    codbanco VARCHAR(3),
    agencia VARCHAR(10),
    digito_agencia VARCHAR(2),
    numero_conta VARCHAR(20),
    digito_conta VARCHAR(2),
    carteira VARCHAR(5),
    variacao_carteira VARCHAR(5),
    convenio VARCHAR(20),
    codigo_cedente VARCHAR(20),
    digito_cedente VARCHAR(2),
    codigo_transmissao VARCHAR(30),
    digito_inicial_nosso_numero INT DEFAULT 0,
    numero_remessa INT DEFAULT 0,
    caminho_remessa VARCHAR(255),
    caminho_retorno VARCHAR(255),
    layout_boleto INT DEFAULT 0,
    CNAB INT DEFAULT 400,
    percentual_juros_mora DECIMAL(15,4),
    percentual_desconto DECIMAL(15,4),
    quantidade_dias_desconto INT,
    valor_multa DECIMAL(15,2),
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
    tipo CHAR(1) DEFAULT 'R',
    empresa_id INT,
    pessoa_id INT,
    nf_saida_id INT,
    nf_entrada_id INT,
    tipo_documento_id INT,
    numero_documento VARCHAR(20),
    data_vencimento DATETIME,
    valor DECIMAL(15,2),
    plano_conta_id INT,
    centro_receita_id INT,
    forma_pagamento_id INT,
    boleto_impresso CHAR(1) DEFAULT 'N',
    numero_remessa INT,
    valor_desconto DECIMAL(15,2),
    valor_juros DECIMAL(15,2),
    valor_pago DECIMAL(15,2),
    valor_atual DECIMAL(15,2),
    emitente_id INT,
    usuario_baixa_id INT,
    data_hora_baixa DATETIME,
    conta_bancaria_id INT,
    data_pagamento DATETIME,
    local_pagamento_id INT,
    pagamento_id INT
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
    tipo VARCHAR(2),
    data_pagamento DATETIME,
    valor DECIMAL(15,2),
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
    data_competencia DATETIME,
    valor_credito DECIMAL(15,2),
    observacao VARCHAR(200),
    historico_id INT,
    usuario_cadastro_id INT,
    conta_pagar_receber_id INT,
    nf_entrada_id INT,
    nf_saida_id INT,
    conta_movimentacao_transferencia_id INT,
    empresa_id INT,
    forma_pagamento_id INT
);

CREATE TABLE auditoria (
    auditoria_id INT IDENTITY(1,1) PRIMARY KEY,
    usuario_id INT,
    data_hora DATETIME,
    titulo VARCHAR(100),
    descricao VARCHAR(1000),
    modulo VARCHAR(50),
    tipo VARCHAR(2),
    empresa_id INT
);

CREATE TABLE manifestacao_nota (
    manifestacao_nota_id INT IDENTITY(1,1) PRIMARY KEY,
    empresa_id INT,
    chave_nfe VARCHAR(44),
    cpfcnpj_emitente VARCHAR(14),
    razao_social VARCHAR(100),
    ie VARCHAR(20),
    tipo_operacao VARCHAR(20),
    valor_nf DECIMAL(15,2),
    data_emissao DATETIME,
    numero_nota INT,
    serie VARCHAR(3),
    nsu VARCHAR(15),
    xml NVARCHAR(MAX),
    usuario_cadastro_id INT,
    ultimo_nsu VARCHAR(15)
);
