/*
 * Carries one boleto settlement line: payer name and CNPJ/CPF, nosso numero and document number,
 * the two dates as text, four decimal amounts, and the occurrence and rejection texts.
 */
namespace POJOS
{
    public class BaixaTituloAutomatico
    {
        public int IdBoleto { get; set; }
        public string sacadoNome { get; set; }
        public string sacadoCNPJCPF { get; set; }
        public string NossoNumero { get; set; }
        public string NumeroDocumento { get; set; }
        public string DataVencimento { get; set; }
        public string DataCredito { get; set; }
        public decimal ValorDocumento { get; set; }
        public decimal ValorRecebido { get; set; }
        public decimal ValorDesconto { get; set; }
        public decimal ValorJuros { get; set; }
        public string DescricaoTipoOcorrencia { get; set; }
        public string MotivoRejeicao { get; set; }
    }
}
