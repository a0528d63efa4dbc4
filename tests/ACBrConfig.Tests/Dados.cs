/*
 * Seeds and queries the shared database through ConexaoSql, passing values as @p0, @p1 and so on.
 * Cadastros runs once per Ambiente and inserts two companies, a city, a nature of operation, four
 * payment forms, one IBPT row, two products, and the client and carrier. LogaEmpresa fills the
 * UteisEmpresa statics as a login would, with ids 1 and 2 matching the first two companies. Nota
 * builds a sale note worth 18,00 with two items and its payments. Tests rely on insert order for
 * ids, such as payment form 3 being Boleto.
 */
using System;
using System.Data.SqlClient;
using DB;
using POJOS;
using UTEIS;

namespace ACBrConfig.Tests
{
    // Os cadastros que o ERP ja teria: empresas, cliente, transportador, produtos, formas de pagamento; e as notas de cada teste.
    public static class Dados
    {
        /// <summary>
        /// Both are 0 until Cadastros stores the ids of the inserted people.
        /// </summary>
        public static int Cliente, Transportador;

        public static object Escalar(string sql, params object[] valores)
        {
            // Each call opens and closes its own connection.
            using (SqlConnection conn = new ConexaoSql().Open())
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                for (int i = 0; i < valores.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, valores[i] ?? DBNull.Value);
                // Returns the first column of the first row, or null when there is no row.
                return cmd.ExecuteScalar();
            }
        }

        public static int Inserir(string sql, params object[] valores) =>
            Convert.ToInt32(Escalar(sql + "; SELECT SCOPE_IDENTITY()", valores));

        public static void Cadastros()
        {
            Inserir("INSERT INTO empresa (cnpj_autorizado1, cnpj_autorizado2, cnpj_autorizado3) VALUES ('', '', '')");
            Inserir("INSERT INTO empresa (cnpj_autorizado1, cnpj_autorizado2, cnpj_autorizado3) VALUES ('', '', '')");
            Inserir("INSERT INTO cidade (cod_cidade, nome_cidade, estado) VALUES ('3550308', 'São Paulo', 'SP')");
            Inserir("INSERT INTO natureza_operacao (nome_natureza) VALUES ('VENDA DE MERCADORIA')");
            // Ids follow this order: 1 Dinheiro, 2 Cheque, 3 Boleto, 4 card.
            foreach (string[] forma in new[] { new[] { "Dinheiro", "01" }, new[] { "Cheque", "02" }, new[] { "Boleto", "15" }, new[] { "Cartão de Crédito", "03" } })
                Inserir("INSERT INTO forma_pagamento (descricao, forma_pagamento_nfe_id, codigo_adm_mfe_sat) VALUES (@p0, @p1, '001')", forma[0], forma[1]);
            Inserir("INSERT INTO ibpt (ncm, aliquota_nacional, aliquota_estadual, aliquota_municipal) VALUES ('22021000', 10.5, 18, 0)");
            Inserir("INSERT INTO produto (descricao, ean, ncm, unidade, cest, cbenef, origem) VALUES ('Refrigerante Cola 2L', '7894900011517', '22021000', 'UN', '0300700', '', '0')");
            Inserir("INSERT INTO produto (descricao, ean, ncm, unidade, cest, cbenef, origem) VALUES ('Água Mineral 500ml', '7896000000009', '22011000', 'UN', '0300500', '', '0')");
            // The client has company B's CNPJ and IE, so a note from company A is addressed to
            // company B.
            Cliente = Pessoa("Comércio de Bebidas Ltda", CnpjDe(Ambiente.CnpjB), "110042490114");
            Transportador = Pessoa("Transportes Rápidos Ltda", "11444777000161", "114814878119");
        }

        private static string CnpjDe(string cnpj) => cnpj;

        public static int Pessoa(string razao, string documento, string ie)
        {
            // @p0 fills both name and legal name.
            int id = Inserir("INSERT INTO pessoa (nome_pessoa, razao_social) VALUES (@p0, @p0)", razao);
            Inserir("INSERT INTO pessoa_documento (pessoa_id, cpfcnpj, ie) VALUES (@p0, @p1, @p2)", id, documento, ie);
            Inserir("INSERT INTO pessoa_endereco (pessoa_id, logradouro, numero, complemento, bairro, codibge, cep, estado) VALUES (@p0, 'Rua das Flores', '100', 'Sala 2', 'Centro', '3550308', '01001000', 'SP')", id);
            Inserir("INSERT INTO pessoa_contato (pessoa_id, telefone_celular) VALUES (@p0, '11999998888')", id);
            return id;
        }

        // Loga a empresa A (id 1) ou B (id 2), como o ERP faz no login.
        public static void LogaEmpresa(string cnpj)
        {
            // Any CNPJ other than A gets company B's data.
            bool a = cnpj == Ambiente.CnpjA;
            UteisEmpresa.IdEmpresa = a ? 1 : 2;
            UteisEmpresa.Cnpj = cnpj;
            UteisEmpresa.Ie = a ? "111111111119" : "110042490114";
            UteisEmpresa.RazaoSocial = a ? "Distribuidora Exemplo Ltda" : "Comércio de Bebidas Ltda";
            UteisEmpresa.NomeEmpresa = a ? "Exemplo" : "Bebidas";
            UteisEmpresa.Telefone = "(11) 3333-4444";
            UteisEmpresa.Cep = "01001-000";
            UteisEmpresa.Logradouro = "Praça da Sé";
            UteisEmpresa.Numero = "1";
            UteisEmpresa.Bairro = "Sé";
            UteisEmpresa.CodIbge = "3550308";
            UteisEmpresa.Cidade = "São Paulo";
            UteisEmpresa.Estado = "SP";
            UteisEmpresa.CodigoUf = 35;
            UteisEmpresa.NFEAMBIENTE = "2";
            ConfiguracaoSistema.TipoEmpresa = "0";
            ConfigFrenteCaixa.TpEmis = "1";
        }

        // Uma nota com dois itens (2 x 7,50 e 1 x 3,00 = 18,00) e os pagamentos informados (forma, valor, troco).
        public static int Nota(string modelo, int numero, params object[][] pagamentos)
        {
            // Header totals are fixed: 18 of products and of the note, with ICMS 3.24, which is
            // 18% of 18. The freight type is "0" for model 55 and "9" for any other model.
            int id = Inserir("INSERT INTO nf_saida (empresa_id, pessoa_id, natureza_operacao_id, tipo, modelo, serie, numero_nota, data_emissao, finNFe, indFinal, indPres, tipo_frete, " +
                             "base_icms, valor_icms, valor_produtos, valor_nf, valor_frete, valor_seguro, valor_desconto, valor_ipi, valor_pis, valor_cofins, valor_despesas, observacao, status) " +
                             "VALUES (@p0, @p1, 1, 'S', @p2, '1', @p3, GETDATE(), '1', '1', '1', @p4, 18, 3.24, 18, 18, 0, 0, 0, 0, 0, 0, 0, '', 'A')",
                             UteisEmpresa.IdEmpresa, Cliente, modelo, numero, modelo == "55" ? "0" : "9");
            // 2 × 7,50 = 15,00 and 1 × 3,00 = 3,00, which add up to the header's 18,00.
            Item(id, 1, 1, 2, 7.50m);
            Item(id, 2, 2, 1, 3.00m);
            // Each payment is {form id, value, change}, read by position.
            foreach (object[] p in pagamentos)
                Inserir("INSERT INTO nf_saida_pagamento (nf_saida_id, forma_pagamento_id, valor, troco) VALUES (@p0, @p1, @p2, @p3)", id, p[0], p[1], p[2]);
            return id;
        }

        private static void Item(int nota, int numero, int produto, decimal quantidade, decimal preco)
        {
            // Taxes are computed on the item total at 18%, 1.65% and 7.6%. For the first item,
            // 15,00 gives ICMS 2,70, PIS 0,2475 and COFINS 1,14.
            decimal total = quantidade * preco;
            Inserir("INSERT INTO nf_saida_itens (nf_saida_id, numero_item, produto_id, cfop, cst, cst_pis_cofins, quantidade, preco_venda, valor_total, valor_desconto, valor_despesas, " +
                    "valor_frete, valor_seguro, base_calc_icms, aliquota_icms_debito, reducao_base_caulculo, valor_icms, base_pis, aliquota_pis, valor_pis, base_cofins, aliquota_cofins, valor_cofins) " +
                    "VALUES (@p0, @p1, @p2, '5102', '000', '01', @p3, @p4, @p5, 0, 0, 0, 0, @p5, 18, 0, @p6, @p5, 1.65, @p7, @p5, 7.6, @p8)",
                    nota, numero, produto, quantidade, preco, total, total * 0.18m, total * 0.0165m, total * 0.076m);
        }
    }
}
