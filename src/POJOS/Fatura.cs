/*
 * Holds only an installment count and the note value.
 */
namespace POJOS
{
    public class Fatura
    {
        public int Parcelas { get; set; }
        public decimal valor_nota { get; set; }
    }
}
