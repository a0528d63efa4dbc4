/*
 * IdPagamento is set by PagamentoDAO.InserirRegistro, and a null Tipo or Observacao is stored as
 * NULL.
 */
using System;

namespace POJOS
{
    public class Pagamento
    {
        public int IdPagamento { get; set; }
        public string Tipo { get; set; }
        public DateTime DataPagamento { get; set; }
        public decimal Valor { get; set; }
        public int IdEmpresa { get; set; }
        public string Observacao { get; set; }
    }
}
