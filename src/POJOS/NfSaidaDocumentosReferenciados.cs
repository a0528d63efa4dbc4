/*
 * Holds one referenced document: refNFe, or else mod, UF, AAMM, CNPJ, serie, nNF and ie.
 */
namespace POJOS
{
    public class NfSaidaDocumentosReferenciados
    {
        public string mod { get; set; }
        public string refNFe { get; set; }
        public string UF { get; set; }
        public string AAMM { get; set; }
        public string CNPJ { get; set; }
        public string serie { get; set; }
        public int nNF { get; set; }
        public string ie { get; set; }
    }
}
