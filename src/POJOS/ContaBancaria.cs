/*
 * Describes one bank account together with its boleto and remessa settings. Bank codes and check
 * digits are strings, counts and layouts are ints, and the percentages and the fine are decimals.
 */
namespace POJOS
{
    public class ContaBancaria
    {
        public string codbanco { get; set; }
        public string agencia { get; set; }
        public string digito_agencia { get; set; }
        public string numero_conta { get; set; }
        public string digito_conta { get; set; }
        public string carteira { get; set; }
        public string variacao_carteira { get; set; }
        public string convenio { get; set; }
        public string codigo_cedente { get; set; }
        public string digito_cedente { get; set; }
        public string codigo_transmissao { get; set; }
        public int digito_inicial_nosso_numero { get; set; }
        /// <summary>
        /// This has the same name and type as RemessaEnviada.numero_remessa, which
        /// RemessaEnviadaDAO inserts.
        /// </summary>
        public int numero_remessa { get; set; }
        public string caminho_remessa { get; set; }
        public string caminho_retorno { get; set; }
        public int layout_boleto { get; set; }
        public int CNAB { get; set; }
        public decimal percentual_juros_mora { get; set; }
        public decimal percentual_desconto { get; set; }
        public int quantidade_dias_desconto { get; set; }
        public decimal valor_multa { get; set; }
        public int quantidade_dias_multa { get; set; }
        public int dias_protestar { get; set; }
        public int baixar_boleto_dias { get; set; }
        /// <summary>
        /// The six instructions are separate fields, instrucao_1 to instrucao_6, rather than a
        /// list, so code that uses them must handle each one by name.
        /// </summary>
        public string instrucao_1 { get; set; }
        public string instrucao_2 { get; set; }
        public string instrucao_3 { get; set; }
        public string instrucao_4 { get; set; }
        public string instrucao_5 { get; set; }
        public string instrucao_6 { get; set; }
    }
}
