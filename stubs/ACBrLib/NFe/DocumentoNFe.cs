// Stand-in for the NF-e/NFC-e document that ACBrLib's NF-e library builds, written for this project from its callers only.
// A plain stand-in for the real layout: <NFe><infNFe Id="NFe<key>" versao="4.00"> holds one element per INI section
// (Identificacao, Emitente and Destinatario first, then the rest in the INI's order) and in it one element per key
// (empty values left out). As in the real layout, numbers written with a comma ("1.234,56") come out with a point
// ("1234.56") and dates dd/MM/yyyy [HH:mm:ss] as yyyy-MM-dd[THH:mm:ss+zz:zz]. The 44-digit key is cUF, AAMM (of dhEmi),
// CNPJ, mod, serie (3), nNF (9), tpEmis (1), cNF (8) and the module-11 check digit. The certificate is a device:
// the "signature" is a plain SHA-1 digest of infNFe.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ACBrLib.Core;

namespace ACBrLib.NFe
{
    internal class DocumentoNFe
    {
        internal static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";
        internal static readonly XNamespace Dsig = "http://www.w3.org/2000/09/xmldsig#";
        private static readonly Regex numeroBR = new Regex(@"^-?(\d{1,3}(\.\d{3})+|\d+),\d+$");
        private static readonly Regex dataBR = new Regex(@"^\d{2}/\d{2}/\d{4}( \d{2}:\d{2}(:\d{2})?)?$");
        private static readonly Random aleatorio = new Random();

        private static readonly Dictionary<string, string> codigosUF = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["RO"] = "11", ["AC"] = "12", ["AM"] = "13", ["RR"] = "14", ["PA"] = "15", ["AP"] = "16", ["TO"] = "17",
            ["MA"] = "21", ["PI"] = "22", ["CE"] = "23", ["RN"] = "24", ["PB"] = "25", ["PE"] = "26", ["AL"] = "27",
            ["SE"] = "28", ["BA"] = "29", ["MG"] = "31", ["ES"] = "32", ["RJ"] = "33", ["SP"] = "35", ["PR"] = "41",
            ["SC"] = "42", ["RS"] = "43", ["MS"] = "50", ["MT"] = "51", ["GO"] = "52", ["DF"] = "53"
        };

        internal DocumentoNFe(string xml)
        {
            Xml = XDocument.Parse(xml);
            InfNFe = Xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe")
                ?? throw new Exception("O XML carregado não é uma NF-e (falta infNFe)");
        }

        internal XDocument Xml { get; }
        internal XElement InfNFe { get; }
        internal XElement NFe => InfNFe.Parent;
        internal string Chave => Digitos((string)InfNFe.Attribute("Id"));
        internal string Modelo => Chave.Length == 44 ? Chave.Substring(20, 2) : Valor("Identificacao", "mod");
        internal string CNPJEmitente => Chave.Length == 44 ? Chave.Substring(6, 14) : "";
        internal bool Assinada => NFe.Element(Dsig + "Signature") != null;
        internal XElement InfProt => Xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "infProt");
        internal string Texto => Serializar(Xml.Root);

        // O valor de uma chave de uma secao ("" quando falta), procurando as secoes e chaves sem distinguir maiusculas.
        internal string Valor(string secao, params string[] chaves) => Valor(Filho(InfNFe, secao), chaves);

        internal static string Valor(XElement secao, params string[] chaves) =>
            chaves.Select(c => Filho(secao, c)?.Value).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";

        internal static XElement Filho(XElement pai, string nome) =>
            pai?.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, nome, StringComparison.OrdinalIgnoreCase));

        internal static string Serializar(XElement raiz) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + raiz.ToString(SaveOptions.DisableFormatting);

        internal static string Digitos(string texto) => new string((texto ?? "").Where(char.IsDigit).ToArray());

        internal static string CodigoUF(string uf) => codigosUF.TryGetValue((uf ?? "").Trim(), out var c) ? c : null;

        // Monta a NF-e a partir do INI de ToNFCeIni.
        internal static string DeIni(ACBrIniFile ini)
        {
            var primeiras = new[] { "Identificacao", "Emitente", "Destinatario" };
            var secoes = primeiras.Where(ini.Contains).Select(s => ini[s])
                .Concat(ini.Where(s => !primeiras.Contains(s.Name, StringComparer.OrdinalIgnoreCase)
                                       && !s.Name.Equals("infNFe", StringComparison.OrdinalIgnoreCase)));
            var versao = ini.Contains("infNFe") && ini["infNFe"]["versao"] != "" ? ini["infNFe"]["versao"] : "4.00";
            var inf = new XElement(Nfe + "infNFe", new XAttribute("Id", ""), new XAttribute("versao", versao));
            foreach (var secao in secoes)
            {
                var elemento = new XElement(Nfe + XmlConvert.EncodeLocalName(secao.Name));
                foreach (var par in secao.Where(p => p.Value != ""))
                    elemento.Add(new XElement(Nfe + XmlConvert.EncodeLocalName(par.Key), Normalizar(par.Value)));
                inf.Add(elemento);
            }
            var ide = Filho(inf, "Identificacao");
            if (ide == null) inf.AddFirst(ide = new XElement(Nfe + "Identificacao"));
            if (Digitos(Valor(ide, "cNF")) == "") ide.SetElementValue(Nfe + "cNF", aleatorio.Next(10000000, 99999999).ToString());
            var chave = CalcularChave(inf);
            ide.SetElementValue(Nfe + "cUF", chave.Substring(0, 2));
            ide.SetElementValue(Nfe + "cDV", chave.Substring(43));
            inf.SetAttributeValue("Id", "NFe" + chave);
            return Serializar(new XElement(Nfe + "NFe", inf));
        }

        // A chave que os campos da nota dao (cUF, AAMM, CNPJ, mod, serie, nNF, tpEmis, cNF e o digito).
        internal static string CalcularChave(XElement inf)
        {
            var ide = Filho(inf, "Identificacao");
            var emit = Filho(inf, "Emitente");
            var data = Data(Valor(ide, "dhEmi"));
            var semDigito = (CodigoUF(Valor(emit, "UF")) ?? "00") + (data?.ToString("yyMM") ?? "0000") +
                Num(Valor(emit, "CNPJCPF", "CNPJ"), 14) + Num(Valor(ide, "mod"), 2) + Num(Valor(ide, "serie"), 3) +
                Num(Valor(ide, "nNF"), 9) + Num(Valor(ide, "tpEmis"), 1) + Num(Valor(ide, "cNF"), 8);
            return semDigito + DigitoVerificador(semDigito);
        }

        internal static int DigitoVerificador(string numero)
        {
            int soma = 0, peso = 2;
            for (var i = numero.Length - 1; i >= 0; i--)
            {
                soma += (numero[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            var resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        internal static bool ChaveValida(string chave) =>
            chave != null && chave.Length == 44 && chave.All(char.IsDigit) &&
            DigitoVerificador(chave.Substring(0, 43)) == chave[43] - '0';

        private static string Num(string valor, int tamanho)
        {
            var digitos = Digitos(valor).PadLeft(tamanho, '0');
            return digitos.Substring(digitos.Length - tamanho);
        }

        internal string Digest()
        {
            using (var sha1 = SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(InfNFe.ToString(SaveOptions.DisableFormatting))));
        }

        internal string DigestAssinado => Xml.Descendants(Dsig + "DigestValue").FirstOrDefault()?.Value ?? "";

        /// <summary>
        /// This writes only SignedInfo, Reference, DigestMethod and DigestValue. A real NF-e
        /// XMLDSig signature also carries the canonicalization and transform methods,
        /// SignatureMethod, SignatureValue and the certificate in KeyInfo, and its digest is taken
        /// over the canonical form of infNFe rather than this serialized text.
        /// </summary>
        internal string Assinar()
        {
            NFe.Element(Dsig + "Signature")?.Remove();
            NFe.Add(new XElement(Dsig + "Signature",
                new XElement(Dsig + "SignedInfo",
                    new XElement(Dsig + "Reference", new XAttribute("URI", "#NFe" + Chave),
                        new XElement(Dsig + "DigestMethod", new XAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#sha1")),
                        new XElement(Dsig + "DigestValue", Digest())))));
            return Texto;
        }

        // Recusa a nota a que falta o que a chave e os totais pedem.
        internal void Validar()
        {
            var erros = new List<string>();
            if (CodigoUF(Valor("Emitente", "UF")) == null) erros.Add("Emitente: UF inválida ou ausente");
            var cnpj = Digitos(Valor("Emitente", "CNPJCPF", "CNPJ"));
            if (cnpj.Length != 14 && cnpj.Length != 11) erros.Add("Emitente: CNPJ/CPF inválido ou ausente");
            if (Data(Valor("Identificacao", "dhEmi")) == null) erros.Add("Identificacao: dhEmi inválida ou ausente");
            if (Valor("Identificacao", "mod") != "55" && Valor("Identificacao", "mod") != "65") erros.Add("Identificacao: mod deve ser 55 ou 65");
            if (!Numero(Valor("Identificacao", "serie"), 0, 999)) erros.Add("Identificacao: serie inválida ou ausente");
            if (!Numero(Valor("Identificacao", "nNF"), 1, 999999999)) erros.Add("Identificacao: nNF inválido ou ausente");
            if (!Numero(Valor("Identificacao", "tpEmis"), 1, 9)) erros.Add("Identificacao: tpEmis inválido ou ausente");
            if (!Numero(Valor("Identificacao", "cNF"), 0, 99999999)) erros.Add("Identificacao: cNF inválido");
            if (!InfNFe.Elements().Any(e => e.Name.LocalName.StartsWith("Produto", StringComparison.OrdinalIgnoreCase)))
                erros.Add("a nota não tem itens (Produto001)");
            if (Decimal(Valor("Total", "vNF")) == null) erros.Add("Total: vNF inválido ou ausente");
            if (!InfNFe.Elements().Any(e => Regex.IsMatch(e.Name.LocalName, @"^pag\d+$", RegexOptions.IgnoreCase)))
                erros.Add("a nota não tem pagamentos (pag001)");
            if (erros.Count == 0 && CalcularChave(InfNFe) != Chave) erros.Add("a chave de acesso do Id não confere com os campos da nota");
            if (erros.Count > 0) throw new Exception("Falha na validação da NF-e " + Chave + ": " + string.Join("; ", erros));
        }

        private static bool Numero(string valor, long minimo, long maximo) =>
            valor.All(char.IsDigit) && long.TryParse(valor, out var n) && n >= minimo && n <= maximo;

        // "1.234,56" → "1234.56"; "dd/MM/yyyy HH:mm:ss" → "yyyy-MM-ddTHH:mm:ss+zz:zz"; o resto como veio.
        internal static string Normalizar(string valor)
        {
            if (numeroBR.IsMatch(valor)) return valor.Replace(".", "").Replace(',', '.');
            if (dataBR.IsMatch(valor) && Data(valor) is DateTimeOffset data)
                return valor.Length > 10 ? data.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture) : data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return valor;
        }

        internal static decimal? Decimal(string valor)
        {
            valor = (valor ?? "").Trim();
            if (numeroBR.IsMatch(valor)) valor = valor.Replace(".", "").Replace(',', '.');
            return decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
        }

        internal static DateTimeOffset? Data(string valor)
        {
            var formatos = new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy", "yyyy-MM-ddTHH:mm:sszzz", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" };
            return DateTimeOffset.TryParseExact((valor ?? "").Trim(), formatos, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d)
                ? d : (DateTimeOffset?)null;
        }
    }
}
