// Stand-in for ACBrLib's DANFE and event printing (a printer is a device that cannot be had), written for this project:
// the text rendering of a DANFE (key, emitter, recipient, items, totals, payments, protocol) and of an event
// (cancelling, correction letter, manifestation, number voiding) that Impressora writes into the printer folder.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ACBrLib.NFe
{
    internal static class Danfe
    {
        private static readonly CultureInfo br = new CultureInfo("pt-BR");
        private static readonly string linha = new string('-', 60);

        internal static string Texto(string xmlNFe, string pathLogo)
        {
            var doc = new DocumentoNFe(xmlNFe);
            XElement S(string nome) => DocumentoNFe.Filho(doc.InfNFe, nome);
            string V(string secao, params string[] chaves) => doc.Valor(secao, chaves);
            var t = new StringBuilder();
            void L(string texto) => t.AppendLine(texto);
            var nfce = doc.Modelo == "65";

            L(nfce ? "DANFE NFC-e - Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica"
                   : "DANFE - Documento Auxiliar da Nota Fiscal Eletrônica");
            // In this stub the logo path is only written as a line of text, unlike ACBrLib, which
            // draws the logo image on the DANFE.
            if (!string.IsNullOrEmpty(pathLogo)) L("Logo: " + pathLogo);
            L(linha);
            L("Emitente: " + V("Emitente", "xNome", "Razao") + (V("Emitente", "xFant", "Fantasia") != "" ? " (" + V("Emitente", "xFant", "Fantasia") + ")" : ""));
            L("CNPJ: " + Documento(V("Emitente", "CNPJCPF", "CNPJ")) + "  IE: " + V("Emitente", "IE"));
            L(Endereco(S("Emitente")));
            L(linha);
            L($"{(nfce ? "NFC-e" : "NF-e")} nº {Numero(V("Identificacao", "nNF"), "000\\.000\\.000")}  Série {Numero(V("Identificacao", "serie"), "000")}"
              + $"  Emissão: {Data(V("Identificacao", "dhEmi"))}" + (nfce ? "" : "  " + (V("Identificacao", "tpNF") == "0" ? "0 - Entrada" : "1 - Saída")));
            if (V("Identificacao", "natOp") != "") L("Natureza da operação: " + V("Identificacao", "natOp"));
            L("Chave de acesso: " + Regex.Replace(doc.Chave, ".{4}(?!$)", "$0 "));
            L(linha);
            var dest = S("Destinatario");
            var docDest = DocumentoNFe.Valor(dest, "CNPJCPF", "CNPJ", "CPF", "idEstrangeiro");
            if (docDest == "" && DocumentoNFe.Valor(dest, "xNome") == "") L("CONSUMIDOR NÃO IDENTIFICADO");
            else
            {
                L("Destinatário: " + DocumentoNFe.Valor(dest, "xNome") + (docDest != "" ? "  CNPJ/CPF: " + Documento(docDest) : ""));
                if (DocumentoNFe.Valor(dest, "IE") != "") L("IE: " + DocumentoNFe.Valor(dest, "IE"));
                if (DocumentoNFe.Valor(dest, "xLgr") != "") L(Endereco(dest));
            }
            L(linha);
            L("Item Código Descrição");
            L("     Qtde Un x Vl.Unit = Vl.Total");
            var n = 0;
            foreach (var item in doc.InfNFe.Elements().Where(e => Regex.IsMatch(e.Name.LocalName, @"^Produto\d+$", RegexOptions.IgnoreCase)))
            {
                string I(params string[] c) => DocumentoNFe.Valor(item, c);
                L($"{++n:000}  {I("Codigo", "cProd")} {I("Descricao", "xProd")}");
                L($"     {Quantidade(I("Quantidade", "qCom"))} {I("Unidade", "uCom")} x {Dinheiro(I("ValorUnitario", "vUnCom"))} = {Dinheiro(I("ValorTotal", "vProd"))}"
                  + (Valor(I("ValorDesconto", "vDesc")) > 0 ? $"  (desconto {Dinheiro(I("ValorDesconto", "vDesc"))})" : ""));
            }
            L(linha);
            L("Qtde. total de itens: " + n);
            L("Valor total dos produtos R$ " + Dinheiro(V("Total", "vProd")));
            foreach (var (chave, rotulo) in new[] { ("vDesc", "Descontos"), ("vFrete", "Frete"), ("vSeg", "Seguro"), ("vOutro", "Outras despesas"), ("vIPI", "IPI"), ("vST", "ICMS ST") })
                if (Valor(V("Total", chave)) > 0) L($"{rotulo} R$ {Dinheiro(V("Total", chave))}");
            L("VALOR TOTAL R$ " + Dinheiro(V("Total", "vNF")));
            var pagamentos = doc.InfNFe.Elements().Where(e => Regex.IsMatch(e.Name.LocalName, @"^pag\d+$", RegexOptions.IgnoreCase)).ToList();
            if (pagamentos.Count > 0)
            {
                L("FORMA DE PAGAMENTO                 VALOR PAGO R$");
                foreach (var pag in pagamentos) L($"{FormaPagamento(DocumentoNFe.Valor(pag, "tPag")),-34} {Dinheiro(DocumentoNFe.Valor(pag, "vPag"))}");
                var troco = pagamentos.Sum(p => Valor(DocumentoNFe.Valor(p, "vTroco")));
                if (troco > 0) L("Troco R$ " + troco.ToString("N2", br));
            }
            var transp = S("Transportador");
            if (!nfce && transp != null)
            {
                L(linha);
                L("Transportador: modalidade do frete " + DocumentoNFe.Valor(transp, "modFrete")
                  + (DocumentoNFe.Valor(transp, "xNome") != "" ? "  " + DocumentoNFe.Valor(transp, "xNome") + "  CNPJ/CPF: " + Documento(DocumentoNFe.Valor(transp, "CNPJCPF")) : "")
                  + (DocumentoNFe.Valor(transp, "Placa") != "" ? "  Placa: " + DocumentoNFe.Valor(transp, "Placa") + "/" + DocumentoNFe.Valor(transp, "UFPlaca") : ""));
                var vol = S("Volume001");
                if (vol != null) L(("Volumes: " + DocumentoNFe.Valor(vol, "qVol") + " " + DocumentoNFe.Valor(vol, "esp")
                    + (DocumentoNFe.Valor(vol, "pesoL") != "" ? "  Peso líquido: " + DocumentoNFe.Valor(vol, "pesoL") : "")
                    + (DocumentoNFe.Valor(vol, "pesoB") != "" ? "  Peso bruto: " + DocumentoNFe.Valor(vol, "pesoB") : "")).TrimEnd());
            }
            if (!nfce && S("Fatura") != null)
            {
                L($"Fatura {V("Fatura", "nFat")}: valor original R$ {Dinheiro(V("Fatura", "vOrig"))}  líquido R$ {Dinheiro(V("Fatura", "vLiq"))}");
                foreach (var dup in doc.InfNFe.Elements().Where(e => Regex.IsMatch(e.Name.LocalName, @"^Duplicata\d+$", RegexOptions.IgnoreCase)))
                    L($"  Duplicata {DocumentoNFe.Valor(dup, "nDup")}  vencimento {Data(DocumentoNFe.Valor(dup, "dVenc"))}  R$ {Dinheiro(DocumentoNFe.Valor(dup, "vDup"))}");
            }
            if (V("DadosAdicionais", "Complemento", "infCpl") != "")
            {
                L(linha);
                L("Informações complementares: " + V("DadosAdicionais", "Complemento", "infCpl"));
            }
            L(linha);
            var prot = doc.InfProt;
            if (prot != null && DocumentoNFe.Valor(prot, "cStat") == "100")
                L($"Protocolo de autorização: {DocumentoNFe.Valor(prot, "nProt")}  {Data(DocumentoNFe.Valor(prot, "dhRecbto"))}");
            else if (V("Identificacao", "tpEmis") == "9") L("EMITIDA EM CONTINGÊNCIA - pendente de autorização");
            else L("SEM PROTOCOLO DE AUTORIZAÇÃO");
            if (V("Identificacao", "tpAmb") == "2") L("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL");
            return t.ToString();
        }

        // Um evento (procEventoNFe) ou uma inutilizacao (procInutNFe); a NF-e, quando dada, completa o cabecalho.
        internal static string TextoEvento(string xmlNFe, string xmlEvento)
        {
            var ev = XDocument.Parse(xmlEvento);
            string Primeiro(string nome) => ev.Descendants().FirstOrDefault(e => e.Name.LocalName == nome)?.Value ?? "";
            string Ultimo(string nome) => ev.Descendants().LastOrDefault(e => e.Name.LocalName == nome)?.Value ?? "";
            var t = new StringBuilder();
            void L(string texto) => t.AppendLine(texto);
            void Campo(string rotulo, string valor) { if (valor != "") L(rotulo + ": " + valor); }
            var inutilizacao = ev.Descendants().Any(e => e.Name.LocalName == "infInut");
            var tp = Primeiro("tpEvento");
            L(inutilizacao ? "INUTILIZAÇÃO DE NUMERAÇÃO DA NF-e"
                : tp == "110111" ? "EVENTO DE CANCELAMENTO DA NF-e"
                : tp == "110110" ? "CARTA DE CORREÇÃO ELETRÔNICA"
                : "EVENTO: " + (Primeiro("descEvento") != "" ? Primeiro("descEvento") : tp).ToUpperInvariant());
            L(linha);
            if (!string.IsNullOrEmpty(xmlNFe))
            {
                var nfe = new DocumentoNFe(xmlNFe);
                L("Emitente: " + nfe.Valor("Emitente", "xNome", "Razao") + "  CNPJ: " + Documento(nfe.Valor("Emitente", "CNPJCPF", "CNPJ")));
                L($"{(nfe.Modelo == "65" ? "NFC-e" : "NF-e")} nº {nfe.Valor("Identificacao", "nNF")}  Série {nfe.Valor("Identificacao", "serie")}"
                  + $"  Emissão: {Data(nfe.Valor("Identificacao", "dhEmi"))}  Valor total R$ {Dinheiro(nfe.Valor("Total", "vNF"))}");
                var dest = nfe.Valor("Destinatario", "xNome");
                if (dest != "") L("Destinatário: " + dest);
            }
            if (inutilizacao)
            {
                Campo("CNPJ", Documento(Primeiro("CNPJ")));
                Campo("Ano", Primeiro("ano"));
                Campo("Modelo", Primeiro("mod"));
                Campo("Série", Primeiro("serie"));
                Campo("Numeração", Primeiro("nNFIni") + " a " + Primeiro("nNFFin"));
            }
            else
            {
                Campo("Chave de acesso", Regex.Replace(Primeiro("chNFe"), ".{4}(?!$)", "$0 "));
                Campo("Autor (CNPJ/CPF)", Documento(Primeiro("CNPJ") != "" ? Primeiro("CNPJ") : Primeiro("CPF")));
                Campo("Tipo do evento", tp + " - " + Primeiro("descEvento"));
                Campo("Sequência", Primeiro("nSeqEvento"));
                Campo("Data do evento", Data(Primeiro("dhEvento")));
            }
            Campo("Correção", Primeiro("xCorrecao"));
            Campo("Justificativa", Primeiro("xJust"));
            L(linha);
            Campo("Situação", Ultimo("cStat") + " - " + Ultimo("xMotivo"));
            Campo("Protocolo", Ultimo("nProt"));
            Campo("Registrado em", Data(Ultimo("dhRegEvento") != "" ? Ultimo("dhRegEvento") : Ultimo("dhRecbto")));
            if (Primeiro("tpAmb") == "2") L("EMITIDO EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL");
            return t.ToString();
        }

        private static string Endereco(XElement s)
        {
            string V(params string[] c) => DocumentoNFe.Valor(s, c);
            var partes = new[] { (V("xLgr", "Logradouro") + ", " + V("nro", "Numero") + " " + V("xCpl", "Complemento")).Trim(' ', ','),
                V("xBairro", "Bairro"), (V("xMun", "Cidade") + "/" + V("UF")).Trim('/'), V("CEP") != "" ? "CEP " + V("CEP") : "" };
            return string.Join(" - ", partes.Where(p => p != ""));
        }

        private static decimal Valor(string v) => DocumentoNFe.Decimal(v) ?? 0;

        private static string Dinheiro(string v) => Valor(v).ToString("N2", br);

        private static string Quantidade(string v) => Valor(v).ToString("#,##0.####", br);

        private static string Data(string v) => DocumentoNFe.Data(v)?.ToString(v.Trim().Length == 10 ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm:ss", br) ?? v;

        private static string Numero(string v, string formato) =>
            long.TryParse(DocumentoNFe.Digitos(v), out var n) ? n.ToString(formato, br) : v;

        private static string Documento(string v)
        {
            var d = DocumentoNFe.Digitos(v);
            return d.Length == 14 ? Convert.ToInt64(d).ToString(@"00\.000\.000\/0000\-00")
                 : d.Length == 11 ? Convert.ToInt64(d).ToString(@"000\.000\.000\-00") : v;
        }

        private static string FormaPagamento(string tPag)
        {
            switch (tPag)
            {
                case "01": return "01 - Dinheiro";
                case "02": return "02 - Cheque";
                case "03": return "03 - Cartão de Crédito";
                case "04": return "04 - Cartão de Débito";
                case "05": return "05 - Crédito Loja";
                case "10": return "10 - Vale Alimentação";
                case "11": return "11 - Vale Refeição";
                case "12": return "12 - Vale Presente";
                case "13": return "13 - Vale Combustível";
                case "15": return "15 - Boleto Bancário";
                case "16": return "16 - Depósito Bancário";
                case "17": return "17 - Pagamento Instantâneo (PIX)";
                case "18": return "18 - Transferência bancária";
                case "19": return "19 - Programa de fidelidade";
                case "90": return "90 - Sem pagamento";
                default: return tPag + " - Outros";
            }
        }
    }
}
