/*
 * Holds one payment of an outgoing invoice: the payment method ids, the amount, the change and a
 * card flag that defaults to "N".
 */
namespace POJOS
{
    public class NfSaidaPagamento
    {
        public int forma_pagamento_id { get; set; }
        public string forma_pagamento_nfe_id { get; set; }
        public decimal valor { get; set; }
        public decimal Troco { get; set; }
        public string Cartao { get; set; } = "N";
        public string codigo_adm_mfe_sat { get; set; }
    }
}
