// Stand-in for ACBrLib's SAT library (ACBrLib.Sat.ACBrSat), written for this project from its callers only.
// The device work (sale, cancellation, status) is DispositivoSat's, which answers in INI:
//   CriarEnviarCFe -> [ENVIO] CodigoDeRetorno (6000 | 6004 | 6010), Mensagem, numeroSessao; when emitted also
//                     NumeroSerie, nCFe, chave (44 digits), vCFe, Arquivo (<program folder>/VENDAS/<CNPJ>/AD<chave>.xml), XML
//   CancelarCFe    -> [CANCELAMENTO] CodigoDeRetorno (7000 | 7002 | 7007), Mensagem, numeroSessao; when cancelled also
//                     NumeroSerie, nCFe, chave (of the cancellation), chCanc (the sale's), Arquivo (CAD<sale key>.xml beside it), XML
//   ConsultarSAT   -> [ENVIO] (its first section) CodigoDeRetorno=8000, Mensagem, numeroSessao, NumeroSerie, CNPJ, UltimoCFe
// The device calls need Inicializar first; the extracts (a path or the XML text itself) print on ACBrPosPrinter.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ACBrLib.Core;
using ACBrLib.PosPrinter;

namespace ACBrLib.Sat
{
    public class ACBrSat : ACBrLibBase
    {
        private static readonly CultureInfo br = new CultureInfo("pt-BR");
        private bool inicializado;

        public ACBrSat(string eArqConfig = "", string eChaveCrypt = "") : base(eArqConfig, eChaveCrypt) { }

        /// <summary>
        /// Only sets the flag that Dispositivo checks, with no device contact; ACBrLib's
        /// Inicializar brings up the SAT device's library, which DesInicializar releases.
        /// </summary>
        public void Inicializar() => inicializado = true;

        public void DesInicializar() => inicializado = false;

        public EnvioResposta CriarEnviarCFe(string eArquivoIni) =>
            SatRespostaBase.De(Dispositivo().Vender(eArquivoIni), "ENVIO", (r, c, a) => new EnvioResposta(r, c, a));

        public CancelamentoResposta CancelarCFe(string eArquivoXml) =>
            SatRespostaBase.De(Dispositivo().Cancelar(eArquivoXml), "CANCELAMENTO", (r, c, a) => new CancelamentoResposta(r, c, a));

        public ConsultarSatResposta ConsultarSAT() =>
            SatRespostaBase.De(Dispositivo().Consultar(), "ENVIO", (r, c, a) => new ConsultarSatResposta(r, c));

        /// <summary>
        /// eNomeImpressora is never read here, so every extract goes to a default ACBrPosPrinter;
        /// in ACBrLib this argument names the printer the extract is sent to.
        /// </summary>
        public void ImprimirExtratoVenda(string eArqXMLVenda, string eNomeImpressora = "")
        {
            var inf = Carregar(eArqXMLVenda);
            var pos = Cabecalho(inf).Centro("Extrato No. " + Valor(inf.Element("ide"), "nCFe")).Centro("CUPOM FISCAL ELETRÔNICO - SAT").Separador();
            Consumidor(pos, inf).Separador().Linha("#  CÓD  DESC  QTD  UN  VL UN R$  VL ITEM R$");
            foreach (var det in inf.Elements("det"))
            {
                var prod = det.Element("prod");
                pos.Linha($"{(int)det.Attribute("nItem"):000} {Valor(prod, "cProd")} {Valor(prod, "xProd")}")
                   .Colunas2($"    {Numero(prod, "qCom", "#,##0.####")} {Valor(prod, "uCom")} X {Numero(prod, "vUnCom")}", Numero(prod, "vProd"));
                if (Dec(prod, "vDesc") != 0) pos.Colunas2("    desconto sobre item", "-" + Numero(prod, "vDesc"));
                if (Dec(prod, "vOutro") != 0) pos.Colunas2("    acréscimo sobre item", "+" + Numero(prod, "vOutro"));
            }
            var total = inf.Element("total");
            pos.Separador().Colunas2("TOTAL R$", Numero(total, "vCFe"));
            foreach (var mp in inf.Element("pgto")?.Elements("MP") ?? Enumerable.Empty<XElement>())
                pos.Colunas2(MeioPagamento(Valor(mp, "cMP")), Numero(mp, "vMP"));
            pos.Colunas2("Troco R$", Numero(inf.Element("pgto"), "vTroco"));
            var infCpl = Valor(inf.Element("infAdic"), "infCpl");
            if (infCpl != "") pos.Separador().Linha("OBSERVAÇÕES DO CONTRIBUINTE").Linha(infCpl);
            Rodape(pos.Separador(), inf).Cortar("EXTRATO-SAT-" + Chave(inf));
        }

        public void ImprimirExtratoCancelamento(string eArqXMLVenda, string eArqXMLCancelamento, string eNomeImpressora = "")
        {
            var venda = Carregar(eArqXMLVenda);
            var canc = Carregar(eArqXMLCancelamento);
            if ((string)canc.Attribute("chCanc") != "CFe" + Chave(venda))
                throw new InvalidOperationException("O CF-e de cancelamento " + Chave(canc) + " não cancela o CF-e " + Chave(venda));
            var pos = Cabecalho(venda).Centro("Extrato No. " + Valor(venda.Element("ide"), "nCFe")).Centro("CUPOM FISCAL ELETRÔNICO - SAT")
                .Centro("CANCELAMENTO").Separador().Linha("DADOS DO CUPOM FISCAL ELETRÔNICO CANCELADO");
            Consumidor(pos, venda).Colunas2("TOTAL R$", Numero(venda.Element("total"), "vCFe"));
            Rodape(pos, venda).Separador().Linha("DADOS DO CUPOM FISCAL ELETRÔNICO DE CANCELAMENTO");
            Rodape(pos, canc).Cortar("EXTRATO-SAT-CANCELAMENTO-" + Chave(venda));
        }

        /// <summary>
        /// Here Dispose only clears the initialised flag, whereas ACBrLib's Dispose also finalises
        /// the native library the object was bound to.
        /// </summary>
        public override void Dispose() => inicializado = false;

        private DispositivoSat Dispositivo()
        {
            if (!inicializado) throw new InvalidOperationException("ACBrSat não inicializado: chame Inicializar() antes.");
            return new DispositivoSat(this);
        }

        // O infCFe de um arquivo (caminho do Windows ou nao) ou do proprio XML, quando o texto comeca com '<'.
        private static XElement Carregar(string arquivoOuXml)
        {
            var texto = (arquivoOuXml ?? "").Trim().TrimStart('\uFEFF');
            if (!texto.StartsWith("<")) texto = File.ReadAllText(Caminho(texto));
            return XDocument.Parse(texto.TrimStart('\uFEFF')).Root?.Element("infCFe")
                   ?? throw new InvalidDataException("O XML não é um CF-e-SAT (falta infCFe).");
        }

        private static ACBrPosPrinter Cabecalho(XElement inf)
        {
            var emit = inf.Element("emit");
            var pos = new ACBrPosPrinter().Centro("CNPJ " + Valor(emit, "CNPJ") + "  IE " + Valor(emit, "IE"));
            return (Valor(emit, "IM") == "" ? pos : pos.Centro("IM " + Valor(emit, "IM"))).Separador();
        }

        private static ACBrPosPrinter Consumidor(ACBrPosPrinter pos, XElement inf)
        {
            var dest = inf.Element("dest");
            var doc = Valor(dest, "CPF") + Valor(dest, "CNPJ");
            pos.Linha("CPF/CNPJ do Consumidor: " + (doc == "" ? "não informado" : doc));
            return Valor(dest, "xNome") == "" ? pos : pos.Linha("Razão Social/Nome: " + Valor(dest, "xNome"));
        }

        private static ACBrPosPrinter Rodape(ACBrPosPrinter pos, XElement inf)
        {
            var ide = inf.Element("ide");
            var quando = DateTime.ParseExact(Valor(ide, "dEmi") + Valor(ide, "hEmi"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var chave = Chave(inf);
            return pos.Centro("SAT No. " + Valor(ide, "nserieSAT")).Centro(quando.ToString("dd/MM/yyyy - HH:mm:ss", br))
                .Centro(Agrupar(chave.Substring(0, 24))).Centro(Agrupar(chave.Substring(24)));
        }

        private static string Chave(XElement inf) => ((string)inf.Attribute("Id") ?? "").Replace("CFe", "");

        private static string Agrupar(string digitos) =>
            string.Join(" ", Enumerable.Range(0, (digitos.Length + 3) / 4).Select(i => digitos.Substring(i * 4, Math.Min(4, digitos.Length - i * 4))));

        private static string Valor(XElement pai, string nome) => (string)pai?.Element(nome) ?? "";

        private static decimal Dec(XElement pai, string nome) =>
            Valor(pai, nome) == "" ? 0 : decimal.Parse(Valor(pai, nome), CultureInfo.InvariantCulture);

        private static string Numero(XElement pai, string nome, string formato = "N2") => Dec(pai, nome).ToString(formato, br);

        private static string MeioPagamento(string cMP)
        {
            switch (cMP)
            {
                case "01": return "Dinheiro";
                case "02": return "Cheque";
                case "03": return "Cartão de Crédito";
                case "04": return "Cartão de Débito";
                case "05": return "Crédito Loja";
                case "10": return "Vale Alimentação";
                case "11": return "Vale Refeição";
                case "12": return "Vale Presente";
                case "13": return "Vale Combustível";
                default: return "Outros";
            }
        }
    }
}
