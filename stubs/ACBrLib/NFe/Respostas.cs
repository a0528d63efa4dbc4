// Stand-in for ACBrLib's NF-e answers, written for this project from their callers only: each carries its INI text in
// Resposta and converts to string (RespostaBase); Enviar's also has Envio.CStat (int) and Envio.XMotivo.
// StatusServicoResposta sits in ACBrLib.Core.NFe: UteisNFeAcbr names it with only ACBrLib.Core.* and ACBrLib.Mail imported.
using ACBrLib.Core;

namespace ACBrLib.NFe
{
    public class EnvioNFe
    {
        internal EnvioNFe(ACBrIniSection envio)
        {
            int.TryParse(envio["CStat"], out var cStat);
            CStat = cStat;
            XMotivo = envio["XMotivo"];
        }

        public int CStat { get; }
        public string XMotivo { get; }
    }

    public class EnviarNFeResposta : RespostaBase
    {
        internal EnviarNFeResposta(ACBrIniFile ini) : base(ini.ToString()) { Envio = new EnvioNFe(ini["Envio"]); }

        public EnvioNFe Envio { get; }
    }

    public class ReciboNFeResposta : RespostaBase
    {
        internal ReciboNFeResposta(ACBrIniFile ini) : base(ini.ToString()) { }
    }

    public class ConsultaNFeResposta : RespostaBase
    {
        internal ConsultaNFeResposta(ACBrIniFile ini) : base(ini.ToString()) { }
    }

    public class CancelamentoNFeResposta : RespostaBase
    {
        internal CancelamentoNFeResposta(ACBrIniFile ini) : base(ini.ToString()) { }
    }

    public class EventoNFeResposta : RespostaBase
    {
        internal EventoNFeResposta(ACBrIniFile ini) : base(ini.ToString()) { }
    }
}

namespace ACBrLib.Core.NFe
{
    public class StatusServicoResposta : RespostaBase
    {
        internal StatusServicoResposta(ACBrIniFile ini) : base(ini.ToString()) { }
    }
}
