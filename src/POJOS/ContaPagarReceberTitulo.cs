/*
 * Holds a title's due date, amount and document number together with the person's name, cpf and
 * address; every address part is a string, including numero and cep.
 */
using System;

namespace POJOS
{
    public class ContaPagarReceberTitulo
    {
        public int conta_pagar_receber_id { get; set; }
        public DateTime data_vencimento { get; set; }
        public decimal valor { get; set; }
        public string numero_documento { get; set; }
        public string nome_pessoa { get; set; }
        public string cpf { get; set; }
        public string logradouro { get; set; }
        public string numero { get; set; }
        public string bairro { get; set; }
        public string cidade { get; set; }
        public string estado { get; set; }
        public string cep { get; set; }
    }
}
