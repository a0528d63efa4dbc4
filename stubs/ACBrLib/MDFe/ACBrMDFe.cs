// Stand-in for ACBrLib's ACBrMDFe (ACBrLib.MDFe.ACBrMDFe), written for this project from its callers only:
// UteisNFeAcbr.CarregaConfig only configures it (ConfigGravarValor / ConfigGravar / Dispose, inherited).
using ACBrLib.Core;

namespace ACBrLib.MDFe
{
    public class ACBrMDFe : ACBrLibBase
    {
        public ACBrMDFe(string eArqConfig = "", string eChaveCrypt = "") : base(eArqConfig, eChaveCrypt) { }
    }
}
