// Stand-in for ACBrLib's SAT answers (ACBrLib.Sat), written for this project from its callers only.
// Each carries the device's INI answer in Resposta; CodigoDeRetorno and Arquivo repeat what its section says.
using ACBrLib.Core;

namespace ACBrLib.Sat
{
    public class SatRespostaBase : RespostaBase
    {
        public SatRespostaBase(string resposta, int codigoDeRetorno, string arquivo) : base(resposta)
        {
            CodigoDeRetorno = codigoDeRetorno;
            Arquivo = arquivo ?? "";
        }

        public int CodigoDeRetorno { get; }

        // O caminho do arquivo XML gravado pelo SAT ("" quando recusado).
        public string Arquivo { get; }

        // A resposta tipada a partir da secao do INI que o dispositivo respondeu.
        internal static T De<T>(ACBrIniFile ini, string secao, System.Func<string, int, string, T> criar)
        {
            int.TryParse(ini[secao]["CodigoDeRetorno"], out var codigo);
            return criar(ini.ToString(), codigo, ini[secao]["Arquivo"]);
        }
    }

    public class EnvioResposta : SatRespostaBase
    {
        public EnvioResposta(string resposta, int codigoDeRetorno, string arquivo) : base(resposta, codigoDeRetorno, arquivo) { }
    }

    public class CancelamentoResposta : SatRespostaBase
    {
        public CancelamentoResposta(string resposta, int codigoDeRetorno, string arquivo) : base(resposta, codigoDeRetorno, arquivo) { }
    }

    public class ConsultarSatResposta : SatRespostaBase
    {
        public ConsultarSatResposta(string resposta, int codigoDeRetorno) : base(resposta, codigoDeRetorno, "") { }
    }
}
