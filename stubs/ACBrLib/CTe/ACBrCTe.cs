// Stand-in for ACBrLib's ACBrCTe (ACBrLib.CTe.ACBrCTe), written for this project from its callers only:
// UteisNFeAcbr.CarregaConfig only configures it (ConfigGravarValor / ConfigGravar / Dispose, inherited).
using ACBrLib.Core;

namespace ACBrLib.CTe
{
    public class ACBrCTe : ACBrLibBase
    {
        public ACBrCTe(string eArqConfig = "", string eChaveCrypt = "") : base(eArqConfig, eChaveCrypt) { }
    }
}
