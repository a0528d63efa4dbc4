/*
 * Holds the header of one nf_saida: ids, model, serie and number, emission date, code fields kept
 * as strings, and the tax and value totals as decimals.
 */
using System;

namespace POJOS
{
    public class NfSaida
    {
        public int nf_saida_id { get; set; }
        public int pessoa_id { get; set; }
        public string Tipo { get; set; }
        public string modelo { get; set; }
        public string serie { get; set; }
        public int numero_nota { get; set; }
        public DateTime data_emissao { get; set; }
        /// <summary>
        /// finNFe, indFinal, indPres and tipo_frete are strings, so their codes are stored as text
        /// rather than as numbers.
        /// </summary>
        public string finNFe { get; set; }
        public string indFinal { get; set; }
        public string indPres { get; set; }
        public string tipo_frete { get; set; }
        public string nome_natureza { get; set; }
        public string Estado { get; set; }
        public string observacao { get; set; }
        /// <summary>
        /// Each total is a stored value; nothing here sums NfSaidaItens into it.
        /// </summary>
        public decimal base_icms { get; set; }
        public decimal valor_icms { get; set; }
        public decimal base_icms_st { get; set; }
        public decimal valor_icms_st { get; set; }
        public decimal valor_produtos { get; set; }
        public decimal valor_frete { get; set; }
        public decimal valor_seguro { get; set; }
        public decimal valor_desconto { get; set; }
        public decimal valor_iss { get; set; }
        public decimal valor_ipi { get; set; }
        public decimal valor_pis { get; set; }
        public decimal valor_cofins { get; set; }
        public decimal valor_despesas { get; set; }
        public decimal valor_fcp { get; set; }
        public decimal valor_fcp_st { get; set; }
        public decimal FCPUFDest { get; set; }
        public decimal ICMSUFDest { get; set; }
        public decimal ICMSUFRemet { get; set; }
        /// <summary>
        /// A caller can pass valor_nf as ValorNf to
        /// NfSaidaPagamentoDAO.CompararValorPagamentoComNf.
        /// </summary>
        public decimal valor_nf { get; set; }
    }
}
