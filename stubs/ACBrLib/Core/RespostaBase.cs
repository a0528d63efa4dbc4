// Stand-in for ACBrLib's answers: each carries its INI text in Resposta and converts to string where the callers need it.
namespace ACBrLib.Core
{
    public class RespostaBase
    {
        public RespostaBase(string resposta) { Resposta = resposta; }

        public string Resposta { get; }

        public override string ToString() => Resposta;

        public static implicit operator string(RespostaBase resposta) => resposta?.Resposta;
    }
}
