/*
 * Loads the items of outgoing notes with product data joined in, one NfSaidaItens per row. The
 * caller's condition picks the items and their order; each row's text goes through ToString and
 * each amount, rate and quantity through Dec, so NULLs end up as empty strings or 0. It runs on
 * the constructor's connection without a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using POJOS;
using static DAO.Leitura;

namespace DAO
{
    public class NfSaidaItensDAO
    {
        private SqlConnection Conn;

        public NfSaidaItensDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        // Condicao: texto do chamador com o alias NS (WHERE ... ORDER BY ...), vai por ultimo
        public List<NfSaidaItens> TodosRegistros(string Condicao)
        {
            // The SELECT ends with a space after the join so Condicao can start with WHERE; every
            // column read below must appear here by name or the reader throws.
            string strSQL = " SELECT NS.numero_item , NS.produto_id , NS.cfop , NS.cst , NS.cst_pis_cofins , NS.motivo_desoneracao , NS.numero_pedido , " +
                            "        NS.quantidade , NS.preco_venda , NS.valor_total , NS.valor_desconto , NS.valor_despesas , NS.valor_frete , " +
                            "        NS.valor_seguro , NS.base_calc_icms , NS.aliquota_icms_debito , NS.reducao_base_caulculo , NS.valor_icms , " +
                            "        NS.base_calc_icms_st , NS.aliquota_icms_st_debito , NS.valor_icms_st , NS.percentual_mva , " +
                            "        NS.aliquota_icms_desoneracao , NS.percentual_diferimento_icms , NS.valor_diferimento_icms , NS.valor_fcp , " +
                            "        NS.aliquota_FCP , NS.base_FCP_ST , NS.aliquota_FCP_ST , NS.valor_FCP_ST , NS.base_pis , NS.aliquota_pis , " +
                            "        NS.valor_pis , NS.base_cofins , NS.aliquota_cofins , NS.valor_cofins , NS.percentual_ipi , NS.valor_ipi , " +
                            "        NS.aliquota_icms_dest , NS.pICMSInterPart , NS.valor_icms_dest , NS.valor_icms_rem , NS.vFCPUFDest , " +
                            "        P.descricao , P.ean , P.ncm , P.unidade , P.cest , P.cbenef , P.origem " +
                            "  FROM nf_saida_itens NS (NOLOCK) " +
                            "    LEFT JOIN produto P (NOLOCK) ON (P.produto_id = NS.produto_id) " + Condicao;
            // The LEFT JOIN keeps items whose product row is missing; their descricao, ean, ncm
            // and other product fields then come back as empty strings.
            List<NfSaidaItens> lista = new List<NfSaidaItens>();
            // No transaction is attached, so the command fails if Conn has a pending local
            // transaction.
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            using (SqlDataReader data = command.ExecuteReader())
            {
                // Rows come in the order Condicao's ORDER BY sets; with none, the server picks the
                // order.
                while (data.Read())
                {
                    NfSaidaItens rm = new NfSaidaItens();
                    // Product columns fill renamed fields: descricao goes to NomeProduto, ean to
                    // EAN and origem to orig_N11.
                    rm.produto_id = Int(data["produto_id"]);
                    rm.NomeProduto = data["descricao"].ToString();
                    rm.EAN = data["ean"].ToString();
                    // Ncm, Unidade, Cest and cbenef come from the product, not the item, so
                    // changing a product changes what later reads of older items show.
                    rm.Ncm = data["ncm"].ToString();
                    rm.Unidade = data["unidade"].ToString();
                    rm.Cest = data["cest"].ToString();
                    rm.cbenef = data["cbenef"].ToString();
                    rm.orig_N11 = data["origem"].ToString();
                    rm.cfop = data["cfop"].ToString();
                    rm.cst = data["cst"].ToString();
                    rm.cst_pis_cofins = data["cst_pis_cofins"].ToString();
                    rm.motivo_desoneracao = data["motivo_desoneracao"].ToString();
                    rm.numero_pedido = data["numero_pedido"].ToString();
                    // quantidade and every amount or rate below go through Dec, so NULL reads as 0
                    // and a stored 0 and a missing value can't be told apart afterwards.
                    rm.quantidade = Dec(data["quantidade"]);
                    rm.preco_venda = Dec(data["preco_venda"]);
                    rm.valor_total = Dec(data["valor_total"]);
                    rm.valor_desconto = Dec(data["valor_desconto"]);
                    rm.valor_despesas = Dec(data["valor_despesas"]);
                    rm.valor_frete = Dec(data["valor_frete"]);
                    rm.valor_seguro = Dec(data["valor_seguro"]);
                    rm.base_calc_icms = Dec(data["base_calc_icms"]);
                    rm.aliquota_icms_debito = Dec(data["aliquota_icms_debito"]);
                    // The column name reducao_base_caulculo is read as written, so it must match
                    // the table's spelling.
                    rm.reducao_base_caulculo = Dec(data["reducao_base_caulculo"]);
                    rm.valor_icms = Dec(data["valor_icms"]);
                    rm.base_calc_icms_st = Dec(data["base_calc_icms_st"]);
                    rm.aliquota_icms_st_debito = Dec(data["aliquota_icms_st_debito"]);
                    rm.valor_icms_st = Dec(data["valor_icms_st"]);
                    rm.percentual_mva = Dec(data["percentual_mva"]);
                    rm.aliquota_icms_desoneracao = Dec(data["aliquota_icms_desoneracao"]);
                    rm.percentual_diferimento_icms = Dec(data["percentual_diferimento_icms"]);
                    rm.valor_diferimento_icms = Dec(data["valor_diferimento_icms"]);
                    rm.valor_fcp = Dec(data["valor_fcp"]);
                    rm.aliquota_FCP = Dec(data["aliquota_FCP"]);
                    rm.base_FCP_ST = Dec(data["base_FCP_ST"]);
                    rm.aliquota_FCP_ST = Dec(data["aliquota_FCP_ST"]);
                    rm.valor_FCP_ST = Dec(data["valor_FCP_ST"]);
                    rm.base_pis = Dec(data["base_pis"]);
                    rm.aliquota_pis = Dec(data["aliquota_pis"]);
                    rm.valor_pis = Dec(data["valor_pis"]);
                    rm.base_cofins = Dec(data["base_cofins"]);
                    rm.aliquota_cofins = Dec(data["aliquota_cofins"]);
                    rm.valor_cofins = Dec(data["valor_cofins"]);
                    rm.percentual_ipi = Dec(data["percentual_ipi"]);
                    rm.valor_ipi = Dec(data["valor_ipi"]);
                    rm.aliquota_icms_dest = Dec(data["aliquota_icms_dest"]);
                    rm.pICMSInterPart = Dec(data["pICMSInterPart"]);
                    rm.valor_icms_dest = Dec(data["valor_icms_dest"]);
                    rm.valor_icms_rem = Dec(data["valor_icms_rem"]);
                    rm.vFCPUFDest = Dec(data["vFCPUFDest"]);
                    // Each row is added as read, so the list keeps the query's order and is empty
                    // when nothing matches.
                    lista.Add(rm);
                }
            }
            return lista;
        }
    }
}
