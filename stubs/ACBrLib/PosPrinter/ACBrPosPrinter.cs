// Stand-in for ACBrLib's POS printer library (ACBrLib.PosPrinter.ACBrPosPrinter) and the POS printer behind it
// (a device that cannot be had), written for this project from its callers only: a printout is a text file of
// 48 columns in <program folder>\IMPRESSORA\ (Core's Impressora). ACBrSat prints the SAT extracts through it.
using System.Text;
using ACBrLib.Core;

namespace ACBrLib.PosPrinter
{
    public class ACBrPosPrinter : ACBrLibBase
    {
        internal const int Colunas = 48;
        private readonly StringBuilder texto = new StringBuilder();

        public ACBrPosPrinter(string eArqConfig = "", string eChaveCrypt = "") : base(eArqConfig, eChaveCrypt) { }

        // Uma linha, quebrada em pedacos de 48 colunas.
        internal ACBrPosPrinter Linha(string linha = "")
        {
            linha = linha ?? "";
            do
            {
                texto.Append(linha.Length > Colunas ? linha.Substring(0, Colunas) : linha).Append("\r\n");
                linha = linha.Length > Colunas ? linha.Substring(Colunas) : "";
            } while (linha != "");
            return this;
        }

        internal ACBrPosPrinter Centro(string linha) =>
            Linha(linha.Length >= Colunas ? linha : new string(' ', (Colunas - linha.Length) / 2) + linha);

        // Texto a esquerda e valor a direita na mesma linha (ou em duas, quando nao cabem).
        internal ACBrPosPrinter Colunas2(string esquerda, string direita) =>
            esquerda.Length + direita.Length + 1 > Colunas
                ? Linha(esquerda).Linha(direita.PadLeft(Colunas))
                : Linha(esquerda + direita.PadLeft(Colunas - esquerda.Length));

        internal ACBrPosPrinter Separador() => Linha(new string('-', Colunas));

        // Corta o papel: o texto acumulado vira um arquivo na pasta da impressora.
        internal string Cortar(string documento)
        {
            var arquivo = Impressora.Imprimir(documento, texto.ToString());
            texto.Clear();
            return arquivo;
        }
    }
}
