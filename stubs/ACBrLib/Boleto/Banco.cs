// Stand-in for the bank (a host that cannot be had): the remittance file that ACBrBoleto.GerarRemessa writes for it and the
// return file that it answers with, which ACBrBoleto.LerRetorno reads. Both use ONE plain fixed-width layout, written for
// this project (no real CNAB layout): a header line, a line per title, a trailer line.
//
// Text is UTF-8, lines end in CR LF (a bare LF is read too), positions are counted in characters from 1. Text fields are
// left-aligned and padded with spaces (cut when longer); numbers are right-aligned and padded with zeros; amounts are in
// cents with no separator (150,00 -> 0000000015000); dates are ddMMyyyy, 00000000 when there is none.
//
// Header (the first line)
//   pos len
//    1   1  "0"
//    2   1  "1" remittance, "2" return
//    3   3  bank code (001, 756, ...)
//    6  20  beneficiary code (CodigoCedente)
//   26  14  beneficiary CNPJ/CPF
//   40  40  beneficiary name
//   80   8  file number (the remittance number)
//   88   8  file date
// Title (one line per title)
//    1   1  "1"
//    2  20  nosso número at the width the bank registers it: 237 (Bradesco) 11 digits, 33 (Santander) 12, left-padded
//           with zeros; the other banks as titulos.ini has it. A return carries it exactly as the remittance had it
//   22  15  document number
//   37   8  due date
//   45  13  document value
//   58  14  payer CNPJ/CPF
//   72  40  payer name
//  112   2  occurrence code: remittance 01 (entrada de título); return 02 registered (entrada confirmada),
//           03 rejected (entrada rejeitada), 06 paid (liquidação), any other code as the bank sends it
//  114  30  occurrence text (return; when blank, the text of 02, 03 and 06 above)
//  144  40  rejection reason (return, occurrence 03)
//  184   8  credit date (return; 00000000 when not paid)
//  192  13  amount received (return)
//  205  13  discount: granted until the discount date (remittance) / given (return)
//  218  13  interest: per day of delay from the interest date (remittance) / received (return)
//  231   8  discount date (remittance)
//  239   8  interest date (remittance)
//  247   8  fine date (remittance)
//  255   5  fine percentage, 2 decimals: 00200 = 2,00% (remittance)
//  260   3  days to protest, 000 = no protest (remittance)
//  263   8  protest date (remittance)
//  271   8  write-off date, baixa (remittance)
//           (a title line is 278 characters long)
// Trailer (the last line)
//    1   1  "9"
//    2   6  number of titles
//    8  15  sum of the document values
//
// Reading a return takes every title line (starting "1") in order; header and trailer are not checked, and the fields
// past the end of a short line read blank. A missing file, or one with no title line, is an error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ACBrLib.Boleto
{
    // Um titulo como uma linha do layout o carrega.
    internal sealed class TituloBanco
    {
        internal string NossoNumero = "", NumeroDocumento = "", SacadoCNPJCPF = "", SacadoNome = "";
        internal string Ocorrencia = "01", TextoOcorrencia = "", MotivoRejeicao = "";
        internal DateTime? Vencimento, DataCredito, DataDesconto, DataMoraJuros, DataMulta, DataProtesto, DataBaixa;
        internal decimal ValorDocumento, ValorRecebido, ValorDesconto, ValorMoraJuros, PercentualMulta;
        internal int DiasDeProtesto;
    }

    internal static class Banco
    {
        internal static readonly Dictionary<string, string> Ocorrencias = new Dictionary<string, string>
        {
            ["02"] = "Entrada confirmada", ["03"] = "Entrada rejeitada", ["06"] = "Liquidação"
        };

        // Largura do nosso numero por codigo de banco, para os bancos que o registram com zeros a esquerda.
        private static readonly Dictionary<int, int> LarguraNossoNumero = new Dictionary<int, int> { [237] = 11, [33] = 12 };

        internal static void GravarRemessa(string arquivo, string banco, string codigoCedente, string cnpjCedente,
            string nomeCedente, int numero, IList<TituloBanco> titulos)
        {
            var texto = new StringBuilder();
            texto.Append("01").Append(Num(banco, 3)).Append(Txt(codigoCedente, 20)).Append(Txt(cnpjCedente, 14))
                .Append(Txt(nomeCedente, 40)).Append(Num(numero.ToString(), 8)).Append(Data(DateTime.Today)).Append("\r\n");
            int.TryParse(banco, out var codigoBanco);
            string NossoNumero(string valor) => LarguraNossoNumero.TryGetValue(codigoBanco, out var largura) ? Num(valor, largura) : valor;
            foreach (var t in titulos)
                texto.Append('1').Append(Txt(NossoNumero(t.NossoNumero), 20)).Append(Txt(t.NumeroDocumento, 15)).Append(Data(t.Vencimento))
                    .Append(Valor(t.ValorDocumento)).Append(Txt(t.SacadoCNPJCPF, 14)).Append(Txt(t.SacadoNome, 40))
                    .Append(Num(t.Ocorrencia, 2)).Append(Txt(t.TextoOcorrencia, 30)).Append(Txt(t.MotivoRejeicao, 40))
                    .Append(Data(t.DataCredito)).Append(Valor(t.ValorRecebido)).Append(Valor(t.ValorDesconto))
                    .Append(Valor(t.ValorMoraJuros)).Append(Data(t.DataDesconto)).Append(Data(t.DataMoraJuros))
                    .Append(Data(t.DataMulta)).Append(Valor(t.PercentualMulta, 5)).Append(Num(t.DiasDeProtesto.ToString(), 3))
                    .Append(Data(t.DataProtesto)).Append(Data(t.DataBaixa)).Append("\r\n");
            texto.Append('9').Append(Num(titulos.Count.ToString(), 6)).Append(Valor(titulos.Sum(t => t.ValorDocumento), 15)).Append("\r\n");
            File.WriteAllText(arquivo, texto.ToString(), new UTF8Encoding(false));
        }

        internal static List<TituloBanco> LerRetorno(string arquivo)
        {
            if (!File.Exists(arquivo)) throw new FileNotFoundException("Arquivo de retorno não encontrado: " + arquivo, arquivo);
            var titulos = new List<TituloBanco>();
            foreach (var linha in File.ReadAllLines(arquivo, Encoding.UTF8).Where(l => l.StartsWith("1")))
            {
                string Campo(int pos, int tam) => linha.Length < pos ? "" : linha.Substring(pos - 1, Math.Min(tam, linha.Length - pos + 1)).Trim();
                var t = new TituloBanco
                {
                    NossoNumero = Campo(2, 20), NumeroDocumento = Campo(22, 15), Vencimento = LerData(Campo(37, 8)),
                    ValorDocumento = LerValor(Campo(45, 13)), SacadoCNPJCPF = Campo(58, 14), SacadoNome = Campo(72, 40),
                    Ocorrencia = Campo(112, 2), TextoOcorrencia = Campo(114, 30), MotivoRejeicao = Campo(144, 40),
                    DataCredito = LerData(Campo(184, 8)), ValorRecebido = LerValor(Campo(192, 13)),
                    ValorDesconto = LerValor(Campo(205, 13)), ValorMoraJuros = LerValor(Campo(218, 13))
                };
                if (t.NossoNumero == "" || t.Ocorrencia.Length != 2 || !t.Ocorrencia.All(char.IsDigit))
                    throw new FormatException($"Linha {titulos.Count + 1} do retorno {arquivo} sem nosso número ou código de ocorrência.");
                if (t.TextoOcorrencia == "" && Ocorrencias.TryGetValue(t.Ocorrencia, out var texto)) t.TextoOcorrencia = texto;
                titulos.Add(t);
            }
            if (titulos.Count == 0) throw new InvalidDataException("Arquivo de retorno sem títulos: " + arquivo);
            return titulos;
        }

        private static string Txt(string valor, int tam)
        {
            valor = (valor ?? "").Replace("\r", " ").Replace("\n", " ");
            return valor.Length > tam ? valor.Substring(0, tam) : valor.PadRight(tam);
        }

        private static string Num(string valor, int tam) => Txt((valor ?? "").Trim().PadLeft(tam, '0'), tam);

        private static string Valor(decimal valor, int tam = 13) => Num(((long)decimal.Round(valor * 100)).ToString(), tam);

        private static string Data(DateTime? data) => data?.ToString("ddMMyyyy", CultureInfo.InvariantCulture) ?? "00000000";

        private static decimal LerValor(string campo) => campo == "" ? 0 : long.Parse(campo, CultureInfo.InvariantCulture) / 100m;

        private static DateTime? LerData(string campo) => campo == "" || campo.Trim('0') == "" ? (DateTime?)null
            : DateTime.ParseExact(campo, "ddMMyyyy", CultureInfo.InvariantCulture);
    }
}
