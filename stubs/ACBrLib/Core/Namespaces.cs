// Stand-in for ACBrLib's and ACBr.Net.Core's types that the callers use but that carry no work of their own,
// written for this project from its callers only.
using System;

namespace ACBr.Net.Core.Extensions
{
    public static class EventHandlerExtensions
    {
        public static void Raise<T>(this EventHandler<T> handler, object sender, T e) => handler?.Invoke(sender, e);
    }
}

namespace ACBrLib.Core.DFe
{
    public enum TipoAmbiente { taProducao = 0, taHomologacao = 1 }
    public enum SSLCryptLib { cryNone, cryOpenSSL, cryCapicom, cryWinCrypt }
    public enum SSLHttpLib { httpNone, httpWinINet, httpWinHttp, httpOpenSSL, httpIndy }
    public enum SSLXmlSignLib { xsNone, xsXmlSec, xsMsXml, xsMsXmlCapicom, xsLibXml2 }
}

namespace ACBrLib.Core.CTe { public enum ModeloCTe { moCTe = 57 } }
namespace ACBrLib.Core.MDFe { public enum ModeloMDFe { moMDFe = 58 } }
namespace ACBrLib.Core.Boleto { public enum ACBrTipoCarteira { tctSimples = 1 } }
namespace ACBrLib.Core.Sat { public enum ModeloSAT { mfe_Integrador_XML, satDinamico_cdecl } }
