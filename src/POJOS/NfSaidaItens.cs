/*
 * Holds one line of an nf_saida. Product identity and classification codes are strings; quantity,
 * price and values follow, and then each tax's base, rate and value as decimals.
 */
namespace POJOS
{
    public class NfSaidaItens
    {
        public int produto_id { get; set; }
        public string NomeProduto { get; set; }
        public string EAN { get; set; }
        public string Ncm { get; set; }
        public string Unidade { get; set; }
        public string Cest { get; set; }
        public string cbenef { get; set; }
        /// <summary>
        /// Codes such as orig_N11, cfop, cst and cst_pis_cofins are text, so leading zeros are
        /// kept.
        /// </summary>
        public string orig_N11 { get; set; }
        public string cfop { get; set; }
        public string cst { get; set; }
        public string cst_pis_cofins { get; set; }
        public string motivo_desoneracao { get; set; }
        public string numero_pedido { get; set; }
        /// <summary>
        /// valor_total is stored, not derived here from quantidade and preco_venda; for example, 3
        /// units at 2.50 do not set 7.50 by themselves.
        /// </summary>
        public decimal quantidade { get; set; }
        public decimal preco_venda { get; set; }
        public decimal valor_total { get; set; }
        public decimal valor_desconto { get; set; }
        public decimal valor_despesas { get; set; }
        public decimal valor_frete { get; set; }
        public decimal valor_seguro { get; set; }
        /// <summary>
        /// This starts the ICMS group: base, debit rate, reducao_base_caulculo and value. The ICMS
        /// ST, FCP, PIS, COFINS and IPI groups that follow use the same pattern.
        /// </summary>
        public decimal base_calc_icms { get; set; }
        public decimal aliquota_icms_debito { get; set; }
        public decimal reducao_base_caulculo { get; set; }
        public decimal valor_icms { get; set; }
        public decimal base_calc_icms_st { get; set; }
        public decimal aliquota_icms_st_debito { get; set; }
        public decimal valor_icms_st { get; set; }
        public decimal percentual_mva { get; set; }
        public decimal aliquota_icms_desoneracao { get; set; }
        public decimal percentual_diferimento_icms { get; set; }
        public decimal valor_diferimento_icms { get; set; }
        public decimal valor_fcp { get; set; }
        public decimal aliquota_FCP { get; set; }
        public decimal base_FCP_ST { get; set; }
        public decimal aliquota_FCP_ST { get; set; }
        public decimal valor_FCP_ST { get; set; }
        public decimal base_pis { get; set; }
        public decimal aliquota_pis { get; set; }
        public decimal valor_pis { get; set; }
        public decimal base_cofins { get; set; }
        public decimal aliquota_cofins { get; set; }
        public decimal valor_cofins { get; set; }
        public decimal percentual_ipi { get; set; }
        public decimal valor_ipi { get; set; }
        /// <summary>
        /// The last fields hold the ICMS destination, inter-part and sender values and vFCPUFDest,
        /// which parallel the FCPUFDest, ICMSUFDest and ICMSUFRemet totals in NfSaida.
        /// </summary>
        public decimal aliquota_icms_dest { get; set; }
        public decimal pICMSInterPart { get; set; }
        public decimal valor_icms_dest { get; set; }
        public decimal valor_icms_rem { get; set; }
        public decimal vFCPUFDest { get; set; }
    }
}
