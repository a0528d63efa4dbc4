/*
 * Describes one account movement, with a single valor_credito amount and links to many other
 * records by int id. The int ids cannot be null and default to 0, while the two dates are
 * DateTime? and can stay null.
 */
using System;

namespace POJOS
{
    public class ContaMovimentacao
    {
        public int plano_conta_id { get; set; }
        public int conta_bancaria_id { get; set; }
        public int pagamento_id { get; set; }
        public int centro_receita_id { get; set; }
        public int centro_custo_id { get; set; }
        public DateTime? data_lancamento { get; set; }
        public DateTime? data_competencia { get; set; }
        public decimal valor_credito { get; set; }
        public string observacao { get; set; }
        public int historico_id { get; set; }
        public int usuario_cadastro_id { get; set; }
        public int conta_pagar_receber_id { get; set; }
        public int nf_entrada_id { get; set; }
        public int nf_saida_id { get; set; }
        public int conta_movimentacao_transferencia_id { get; set; }
        public int empresa_id { get; set; }
        public int forma_pagamento_id { get; set; }
    }
}
