/*
 * Filled by NfSaidaTransportadorDao.LocalizarRegistro, one column per property; qvol is an int,
 * vol a string, and both weights are decimals.
 */
namespace POJOS
{
    public class NfSaidaTransportador
    {
        public int transportador_id { get; set; }
        public string placa { get; set; }
        public string uf_placa { get; set; }
        public string esp { get; set; }
        public int qvol { get; set; }
        public string marca { get; set; }
        public string vol { get; set; }
        public decimal peso_liquido { get; set; }
        public decimal peso_bruto { get; set; }
    }
}
