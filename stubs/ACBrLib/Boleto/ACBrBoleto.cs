// Stand-in for ACBrLib's boleto library (ACBrLib.Boleto.ACBrBoleto), written for this project from its callers only.
// ConfigurarDados reads cedente.ini ([Cedente], [Conta], [Banco]) and IncluirTitulos adds the [TituloN] sections of
// titulos.ini, both as UtilBoleto writes them. Imprimir prints one slip per title (a text file, see Impressora);
// GerarRemessa and LerRetorno speak with the bank in the layout of Banco.cs, and LerRetorno writes <folder>\Retorno.ini,
// at once, in the shape UtilBoleto.GeraRetorno reads (raw lines, keys in its order, comma decimals).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACBrLib.Core;

namespace ACBrLib.Boleto
{
    public class ACBrBoleto : ACBrLibBase
    {
        private static readonly CultureInfo ptBR = new CultureInfo("pt-BR");
        private static readonly NumberFormatInfo virgula = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "" };
        private ACBrIniFile cedente = new ACBrIniFile();
        private readonly List<ACBrIniSection> titulos = new List<ACBrIniSection>();

        public ACBrBoleto(string eArqConfig = "", string eChaveCrypt = "") : base(eArqConfig, eChaveCrypt) { }

        public void LimparLista() => titulos.Clear();

        public void ConfigurarDados(string eArquivoIni) => cedente = LerIni(eArquivoIni);

        public void IncluirTitulos(string eArquivoIni) =>
            titulos.AddRange(LerIni(eArquivoIni).Where(s => s.Name.StartsWith("Titulo", StringComparison.OrdinalIgnoreCase)));

        public void Imprimir()
        {
            if (titulos.Count == 0) throw new InvalidOperationException("Nenhum título para imprimir.");
            var c = cedente["Cedente"];
            var conta = cedente["Conta"];
            foreach (var t in titulos)
            {
                var texto = new StringBuilder();
                void Linha(string rotulo, string valor) { if (!string.IsNullOrWhiteSpace(valor)) texto.AppendLine(rotulo + valor.Trim()); }
                texto.AppendLine("BOLETO DE COBRANÇA - Banco " + cedente["Banco"]["Numero"].PadLeft(3, '0'));
                Linha("Local de pagamento: ", t["LocalPagamento"]);
                Linha("Beneficiário: ", $"{c["Nome"]} - CNPJ/CPF {c["CNPJCPF"]}");
                Linha("Endereço: ", $"{c["Logradouro"]}, {c["Numero"]} - {c["Bairro"]} - {c["Cidade"]}/{c["UF"]} - CEP {c["CEP"]}");
                Linha("Agência/Código do beneficiário: ", $"{conta["Agencia"]}-{conta["DigitoAgencia"]} / {conta["Conta"]}-{conta["DigitoConta"]} ({c["CodigoCedente"]})");
                Linha("Pagador: ", $"{t["Sacado.NomeSacado"]} - CNPJ/CPF {t["Sacado.CNPJCPF"]}");
                Linha("Endereço do pagador: ", $"{t["Sacado.Logradouro"]}, {t["Sacado.Numero"]} - {t["Sacado.Bairro"]} - {t["Sacado.Cidade"]}/{t["Sacado.UF"]} - CEP {t["Sacado.CEP"]}");
                Linha("Nosso número: ", t["NossoNumero"]);
                Linha("Número do documento: ", t["NumeroDocumento"]);
                Linha("Carteira: ", t["Carteira"]);
                Linha("Vencimento: ", t["Vencimento"]);
                Linha("Valor do documento: R$ ", N2(t["ValorDocumento"]));
                texto.AppendLine("Instruções:");
                if (t["ValorMoraJuros"] != "") Linha("  Juros de mora: R$ ", $"{N2(t["ValorMoraJuros"])} por dia de atraso a partir de {t["DataMoraJuros"]}");
                if (t["ValorDesconto"] != "") Linha("  Desconto: R$ ", $"{N2(t["ValorDesconto"])} até {t["DataDesconto"]}");
                if (t["PercentualMulta"] != "") Linha("  Multa: ", $"{N2(t["PercentualMulta"])}% a partir de {t["DataMulta"]}");
                if (t["DiasDeProtesto"] != "") Linha("  Protesto: ", $"{t["DiasDeProtesto"]} dias após o vencimento, em {t["DataProtesto"]}");
                if (t["DataBaixa"] != "") Linha("  Baixa: em ", t["DataBaixa"]);
                foreach (var mensagem in t["Mensagem"].Split('|')) Linha("  ", mensagem);
                Impressora.Imprimir("BOLETO-" + t["NossoNumero"], texto.ToString());
            }
        }

        public void GerarRemessa(string eDir, int eNumArquivo, string eNomeArq)
        {
            if (titulos.Count == 0) throw new InvalidOperationException("Nenhum título para a remessa.");
            var pasta = Caminho(eDir);
            Directory.CreateDirectory(pasta);
            var c = cedente["Cedente"];
            Banco.GravarRemessa(Path.Combine(pasta, Caminho(eNomeArq)), cedente["Banco"]["Numero"], c["CodigoCedente"], c["CNPJCPF"], c["Nome"],
                eNumArquivo, titulos.Select(t => new TituloBanco
                {
                    NossoNumero = t["NossoNumero"], NumeroDocumento = t["NumeroDocumento"], Vencimento = Data(t["Vencimento"]),
                    ValorDocumento = Valor(t["ValorDocumento"]), SacadoCNPJCPF = t["Sacado.CNPJCPF"], SacadoNome = t["Sacado.NomeSacado"],
                    ValorMoraJuros = Valor(t["ValorMoraJuros"]), DataMoraJuros = Data(t["DataMoraJuros"]),
                    ValorDesconto = Valor(t["ValorDesconto"]), DataDesconto = Data(t["DataDesconto"]),
                    PercentualMulta = Valor(t["PercentualMulta"]), DataMulta = Data(t["DataMulta"]),
                    DiasDeProtesto = t["DiasDeProtesto"] == "" ? 0 : int.Parse(t["DiasDeProtesto"]), DataProtesto = Data(t["DataProtesto"]),
                    DataBaixa = Data(t["DataBaixa"])
                }).ToList());
        }

        // Retorno.ini: [Titulo1]..[TituloN] na ordem do arquivo do banco, com as chaves na ordem em que GeraRetorno as le.
        public void LerRetorno(string eDir, string eNomeArq)
        {
            var pasta = Caminho(eDir);
            var ini = new StringBuilder();
            var n = 0;
            foreach (var t in Banco.LerRetorno(Path.Combine(pasta, Caminho(eNomeArq))))
            {
                ini.Append($"[Titulo{++n}]\r\n")
                    .Append($"Sacado.Nome={t.SacadoNome}\r\nSacado.CNPJCPF={t.SacadoCNPJCPF}\r\nNossoNumero={t.NossoNumero}\r\n")
                    .Append($"ValorDocumento={Valor(t.ValorDocumento)}\r\n")
                    .Append($"DataCredito={(t.DataCredito ?? new DateTime(1899, 12, 30)).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}\r\n")
                    .Append($"ValorRecebido={Valor(t.ValorRecebido)}\r\nValorDesconto={Valor(t.ValorDesconto)}\r\n")
                    .Append($"ValorMoraJuros={Valor(t.ValorMoraJuros)}\r\nNumeroDocumento={t.NumeroDocumento}\r\n")
                    .Append($"DescricaoTipoOcorrencia={t.Ocorrencia}-{t.TextoOcorrencia}\r\n");
                if (t.Ocorrencia == "03")
                    ini.Append($"MotivoRejeicao01={(t.MotivoRejeicao != "" ? t.MotivoRejeicao : t.TextoOcorrencia)}\r\n");
                ini.Append("\r\n");
            }
            // Na codificacao com que GeraRetorno o le (Encoding.Default), sem BOM.
            File.WriteAllBytes(Path.Combine(pasta, "Retorno.ini"), Encoding.Default.GetBytes(ini.ToString()));
        }

        /// <summary>
        /// In this stub, Dispose only empties the title list and the beneficiary data. ACBrLib's
        /// own class releases the native library it loaded when it is disposed.
        /// </summary>
        public override void Dispose()
        {
            titulos.Clear();
            cedente = new ACBrIniFile();
        }

        private static ACBrIniFile LerIni(string arquivo)
        {
            if (!File.Exists(Caminho(arquivo))) throw new FileNotFoundException("Arquivo não encontrado: " + arquivo, arquivo);
            return ACBrIniFile.Ler(Caminho(arquivo));
        }

        private static string Valor(decimal valor) => valor == 0 ? "0" : valor.ToString("0.00", virgula);

        private static decimal Valor(string valor) => valor == "" ? 0 : decimal.Parse(valor.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture);

        private static string N2(string valor) => Valor(valor).ToString("N2", ptBR);

        private static DateTime? Data(string data) => data == "" ? (DateTime?)null : DateTime.Parse(data, ptBR);
    }
}
