/*
 * Holds six string properties and no behavior; each starts as null until a caller sets it.
 */
namespace ACBrConfig
{
    public class DadoNFeRetorno
    {
        public string recibo { get; set; }
        public string protocolo { get; set; }
        public string cStat { get; set; }
        public string Motivo { get; set; }
        public string xml { get; set; }
        public string xml_evento { get; set; }
    }
}
