/*
 * Holds one conta_pagar_receber record: due date, document data, five decimal amounts and linked
 * ids. data_vencimento is a plain DateTime that defaults to DateTime.MinValue, while
 * data_hora_baixa and data_pagamento are DateTime? and can stay null.
 */
using System;

namespace POJOS
{
    public class ContaPagarReceber
    {
        public int conta_pagar_receber_id { get; set; }
        public DateTime data_vencimento { get; set; }
        public decimal valor_documento { get; set; }
        public string numero_documento { get; set; }
        public string nome_pessoa { get; set; }
        public string cpfcnpj { get; set; }
        public int plano_conta_id { get; set; }
        public int centro_receita_id { get; set; }
        public int forma_pagamento_id { get; set; }
        public decimal valor_desconto { get; set; }
        public decimal valor_juros { get; set; }
        public decimal valor_pago { get; set; }
        public decimal valor_atual { get; set; }
        public int emitente_id { get; set; }
        public int usuario_baixa_id { get; set; }
        public DateTime? data_hora_baixa { get; set; }
        public int conta_bancaria_id { get; set; }
        public DateTime? data_pagamento { get; set; }
        public int local_pagamento_id { get; set; }
        /// <summary>
        /// This is an int, like Pagamento.IdPagamento, which PagamentoDAO fills.
        /// </summary>
        public int pagamento_id { get; set; }
    }
}
