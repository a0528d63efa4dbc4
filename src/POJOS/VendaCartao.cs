/*
 * Filled by VendaCartaoDAO.DadosCartao; Cnpj and Nsu are strings and bandeira_nfe_id is an int.
 */
namespace POJOS
{
    public class VendaCartao
    {
        public string Cnpj { get; set; }
        public int bandeira_nfe_id { get; set; }
        public string Nsu { get; set; }
    }
}
