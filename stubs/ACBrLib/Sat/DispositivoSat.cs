// Stand-in for the SAT device (a device that cannot be had), written for this project from ACBrLib's callers only.
// It keeps its state in <program folder>\SAT\estado.ini, so one call sees what an earlier one did:
//   [SAT]        NumeroSerie (9 digits), CNPJ (the emitter it is bound to), UltimoCFe (last coupon number, 1..999999)
//   [Emitidos]   <44-digit key>=<sale file>            [Cancelados]  <44-digit key of the sale>=<cancellation file>
// Its settings come from the configuration file, session SAT, all optional: NumeroSerie (else the stored one, else
// 900000001), CNPJEmitente (else the first emitter it sells for, stored then: its activation), UF (IBGE code or
// letters, else the DFe session's UF, else 35).
// Codes answered (those of the callers' table RetornaMensagemSATPorCodigo): 6000 emitted; 6004 another emitter than
// its own; 6010 content refused (bad CNPJ, no item, payments below the total, a bad number); 7000 cancelled;
// 7002 a coupon it did not emit (or no such file); 7007 already cancelled; 8000 in operation.
// The CF-e (one line, no declaration): <CFe><infCFe Id="CFe<key>"><ide/><emit/><dest/><det nItem>*<total/><pgto/>
// <infAdic/></infCFe></CFe>, numbers with a dot; key = cUF AAMM CNPJ 59 serie(9) nCFe(6) cNF(6) DV (module 11).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ACBrLib.Core;

namespace ACBrLib.Sat
{
    /// <summary>
    /// Nothing is signed or authenticated here: no Signature or QR code data is written into the
    /// CF-e, and no activation code is asked for or checked, while a real SAT signs each coupon and
    /// refuses calls whose activation code does not match.
    /// </summary>
    internal class DispositivoSat
    {
        private static readonly object trava = new object();
        private static readonly Random sorteio = new Random();
        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        private static readonly Dictionary<int, string> mensagens = new Dictionary<int, string>
        {
            [6000] = "Emitido com sucesso + conteúdo notas.", [6004] = "Vinculação do AC não confere",
            [6010] = "Erro de validação do conteúdo.", [7000] = "Cupom cancelado com sucesso + conteúdo CF-eSAT cancelado.",
            [7002] = "Cupom inválido", [7007] = "Erro de validação do conteúdo", [8000] = "SAT em operação.",
        };
        private static readonly string[] ufs = ("RO11 AC12 AM13 RR14 PA15 AP16 TO17 MA21 PI22 CE23 RN24 PB25 PE26 AL27 SE28 BA29 "
            + "MG31 ES32 RJ33 SP35 PR41 SC42 RS43 MS50 MT51 GO52 DF53").Split(' ');

        private readonly ACBrLibBase lib;

        internal DispositivoSat(ACBrLibBase lib) { this.lib = lib; }

        private static string ArquivoEstado => Path.Combine(ACBrLibBase.PastaPrograma, "SAT", "estado.ini");

        internal ACBrIniFile Vender(string iniVenda)
        {
            var venda = ACBrIniFile.Parse(iniVenda);
            lock (trava)
            {
                var estado = ACBrIniFile.Ler(ArquivoEstado);
                var cnpj = Digitos(venda["Emitente"]["CNPJ"]);
                var proprio = Digitos(lib.Config(ACBrSessao.SAT, "CNPJEmitente", estado["SAT"]["CNPJ"]));
                if (cnpj.Length != 14) return Resposta("ENVIO", 6010, "CNPJ do emitente inválido: " + venda["Emitente"]["CNPJ"]);
                if (proprio != "" && proprio != cnpj) return Resposta("ENVIO", 6004, $"SAT vinculado ao CNPJ {proprio}, não ao {cnpj}");

                var dets = new List<XElement>();
                decimal vProd = 0, vDesc = 0, vOutro = 0, vICMS = 0, vPIS = 0, vCOFINS = 0, vMP = 0;
                var pagamentos = new XElement("pgto");
                try
                {
                    foreach (var (produto, n) in Numeradas(venda, "Produto"))
                    {
                        decimal q = Num(produto["qCom"]), vUn = Num(produto["vUnCom"]), vp = Math.Round(q * vUn, 2);
                        decimal d = Num(produto["vDesc"]), o = Num(produto["vOutro"]), vItem = vp - d + o;
                        var icms = venda["ICMS" + n];
                        var gIcms = new XElement("ICMS", new XElement("Orig", icms["Origem"] == "" ? "0" : icms["Origem"]));
                        if (icms["CSOSN"] != "") gIcms.Add(new XElement("CSOSN", icms["CSOSN"]));
                        else
                        {
                            var p = Num(icms["pICMS"]);
                            var v = icms["vICMS"] == "" ? Math.Round(vItem * p / 100, 2) : Num(icms["vICMS"]);
                            gIcms.Add(new XElement("CST", icms["CST"]), new XElement("pICMS", P(p)), new XElement("vICMS", F2(v)));
                            vICMS += v;
                        }
                        dets.Add(new XElement("det", new XAttribute("nItem", dets.Count + 1),
                            new XElement("prod", new XElement("cProd", produto["cProd"]), new XElement("cEAN", produto["cEAN"]),
                                new XElement("xProd", produto["xProd"]), new XElement("NCM", produto["NCM"]),
                                new XElement("CFOP", produto["CFOP"]), new XElement("uCom", produto["uCom"]),
                                new XElement("qCom", q.ToString("0.0000", inv)), new XElement("vUnCom", F2(vUn)),
                                new XElement("vProd", F2(vp)), new XElement("indRegra", produto["indRegra"]),
                                new XElement("vDesc", F2(d)), new XElement("vOutro", F2(o)), new XElement("vItem", F2(vItem))),
                            new XElement("imposto", gIcms, Contribuicao("PIS", venda["PIS" + n], vItem, ref vPIS),
                                Contribuicao("COFINS", venda["COFINS" + n], vItem, ref vCOFINS))));
                        vProd += vp; vDesc += d; vOutro += o;
                    }
                    foreach (var (pagto, _) in Numeradas(venda, "Pagto"))
                    {
                        var valor = Num(pagto["vMP"]);
                        pagamentos.Add(new XElement("MP", new XElement("cMP", pagto["cMP"]), new XElement("vMP", F2(valor)),
                            pagto["cAdmC"] == "" ? null : new XElement("cAdmC", pagto["cAdmC"])));
                        vMP += valor;
                    }
                }
                catch (FormatException erro) { return Resposta("ENVIO", 6010, "Valor numérico inválido: " + erro.Message); }
                var vCFe = vProd - vDesc + vOutro;
                if (dets.Count == 0) return Resposta("ENVIO", 6010, "CF-e sem itens (nenhuma seção ProdutoNNN)");
                if (vMP < vCFe) return Resposta("ENVIO", 6010, $"Valor total do CF-e-SAT ({F2(vCFe)}) maior que o somatório dos meios de pagamento ({F2(vMP)})");
                pagamentos.Add(new XElement("vTroco", F2(vMP - vCFe)));

                // Aceito: vincula o emitente (ativação), numera o cupom e grava o arquivo.
                estado["SAT"]["CNPJ"] = cnpj;
                var agora = DateTime.Now;
                var (chave, serie, nCFe, cNF) = NovaChave(estado, cnpj, agora);
                var dest = new XElement("dest");
                var doc = Digitos(venda["Destinatario"]["CNPJCPF"]);
                if (doc != "") dest.Add(new XElement(doc.Length == 11 ? "CPF" : "CNPJ", doc));
                if (venda["Destinatario"]["xNome"] != "") dest.Add(new XElement("xNome", venda["Destinatario"]["xNome"]));
                var cfe = new XElement("CFe", new XElement("infCFe", new XAttribute("Id", "CFe" + chave),
                    Ide(chave, serie, nCFe, cNF, agora, venda["Identificacao"]["numeroCaixa"]),
                    new XElement("emit", new XElement("CNPJ", cnpj), new XElement("IE", venda["Emitente"]["IE"]), new XElement("IM", venda["Emitente"]["IM"])),
                    dest, dets,
                    new XElement("total", new XElement("ICMSTot", new XElement("vICMS", F2(vICMS)), new XElement("vProd", F2(vProd)),
                            new XElement("vDesc", F2(vDesc)), new XElement("vPIS", F2(vPIS)), new XElement("vCOFINS", F2(vCOFINS)),
                            new XElement("vOutro", F2(vOutro))),
                        new XElement("vCFe", F2(vCFe)), new XElement("vCFeLei12741", F2(Num(venda["Total"]["vCFeLei12741"])))),
                    pagamentos,
                    venda["DadosAdicionais"]["infCpl"] == "" ? null : new XElement("infAdic", new XElement("infCpl", venda["DadosAdicionais"]["infCpl"]))));

                var arquivo = Path.Combine(ACBrLibBase.PastaPrograma, "VENDAS", cnpj, "AD" + chave + ".xml");
                var xml = Gravar(arquivo, cfe);
                estado["Emitidos"][chave] = arquivo;
                estado.Gravar(ArquivoEstado);
                var resposta = Resposta("ENVIO", 6000, "");
                var envio = resposta["ENVIO"];
                envio["NumeroSerie"] = serie; envio["nCFe"] = nCFe; envio["chave"] = chave; envio["vCFe"] = F2(vCFe);
                envio["Arquivo"] = arquivo; envio["XML"] = xml;
                return resposta;
            }
        }

        /// <summary>
        /// Any sale this device emitted and has not yet cancelled can be cancelled, at any time; a
        /// real SAT cancels only its last sale, and only within 30 minutes of emitting it.
        /// </summary>
        internal ACBrIniFile Cancelar(string arquivoVenda)
        {
            var arquivo = ACBrLibBase.Caminho(arquivoVenda);
            lock (trava)
            {
                var estado = ACBrIniFile.Ler(ArquivoEstado);
                if (!File.Exists(arquivo)) return Resposta("CANCELAMENTO", 7002, "Arquivo do CF-e não encontrado: " + arquivoVenda);
                XElement infVenda;
                try { infVenda = XDocument.Parse(File.ReadAllText(arquivo)).Root.Element("infCFe"); }
                catch (System.Xml.XmlException) { infVenda = null; }
                var chaveVenda = ((string)infVenda?.Attribute("Id") ?? "").Replace("CFe", "");
                if (chaveVenda == "" || !estado["Emitidos"].ContainsKey(chaveVenda))
                    return Resposta("CANCELAMENTO", 7002, "CF-e não emitido por este SAT: " + arquivoVenda);
                if (estado["Cancelados"].ContainsKey(chaveVenda))
                    return Resposta("CANCELAMENTO", 7007, "Cancelamento para CF-e-SAT já cancelado: " + chaveVenda);

                var agora = DateTime.Now;
                var cnpj = chaveVenda.Substring(6, 14);
                var (chave, serie, nCFe, cNF) = NovaChave(estado, cnpj, agora);
                var ide = infVenda.Element("ide");
                var canc = new XElement("CFeCanc", new XElement("infCFe", new XAttribute("Id", "CFe" + chave),
                    new XAttribute("chCanc", "CFe" + chaveVenda), ide.Element("dEmi"), ide.Element("hEmi"),
                    Ide(chave, serie, nCFe, cNF, agora, (string)ide.Element("numeroCaixa")),
                    infVenda.Element("emit"), infVenda.Element("dest"),
                    new XElement("total", infVenda.Element("total").Element("vCFe"))));
                var arquivoCanc = Path.Combine(Path.GetDirectoryName(arquivo), "CAD" + chaveVenda + ".xml");
                var xml = Gravar(arquivoCanc, canc);
                estado["Cancelados"][chaveVenda] = arquivoCanc;
                estado.Gravar(ArquivoEstado);
                var resposta = Resposta("CANCELAMENTO", 7000, "");
                var secao = resposta["CANCELAMENTO"];
                secao["NumeroSerie"] = serie; secao["nCFe"] = nCFe; secao["chave"] = chave; secao["chCanc"] = chaveVenda;
                secao["Arquivo"] = arquivoCanc; secao["XML"] = xml;
                return resposta;
            }
        }

        internal ACBrIniFile Consultar()
        {
            lock (trava)
            {
                var estado = ACBrIniFile.Ler(ArquivoEstado);
                var resposta = Resposta("ENVIO", 8000, "");
                resposta["ENVIO"]["NumeroSerie"] = Serie(estado);
                resposta["ENVIO"]["CNPJ"] = Digitos(lib.Config(ACBrSessao.SAT, "CNPJEmitente", estado["SAT"]["CNPJ"]));
                resposta["ENVIO"]["UltimoCFe"] = estado["SAT"]["UltimoCFe"];
                return resposta;
            }
        }

        private static ACBrIniFile Resposta(string secao, int codigo, string detalhe)
        {
            var ini = new ACBrIniFile();
            ini[secao]["CodigoDeRetorno"] = codigo.ToString();
            ini[secao]["Mensagem"] = mensagens[codigo] + (detalhe == "" ? "" : " " + detalhe);
            // The session number is drawn at random for each answer, whereas with a real SAT it is
            // chosen by the caller and sent back unchanged in the reply.
            ini[secao]["numeroSessao"] = sorteio.Next(100000, 1000000).ToString();
            return ini;
        }

        private string Serie(ACBrIniFile estado)
        {
            var serie = Digitos(lib.Config(ACBrSessao.SAT, "NumeroSerie", estado["SAT"]["NumeroSerie"]));
            serie = serie == "" ? "900000001" : serie.PadLeft(9, '0');
            return serie.Substring(serie.Length - 9);
        }

        // O proximo numero de cupom (6 digitos, volta a 1 depois de 999999) e a chave de 44 digitos.
        private (string chave, string serie, string nCFe, string cNF) NovaChave(ACBrIniFile estado, string cnpj, DateTime quando)
        {
            int.TryParse(estado["SAT"]["UltimoCFe"], out var ultimo);
            var nCFe = (ultimo % 999999 + 1).ToString("000000");
            var serie = Serie(estado);
            estado["SAT"]["UltimoCFe"] = nCFe;
            estado["SAT"]["NumeroSerie"] = serie;
            var uf = lib.Config(ACBrSessao.SAT, "UF", lib.Config(ACBrSessao.DFe, "UF", "35")).Trim().ToUpperInvariant();
            if (Digitos(uf) != uf) uf = ufs.FirstOrDefault(u => u.Substring(0, 2) == uf)?.Substring(2) ?? "35";
            var cNF = sorteio.Next(0, 1000000).ToString("000000");
            var chave = uf.PadLeft(2, '0') + quando.ToString("yyMM") + cnpj + "59" + serie + nCFe + cNF;
            return (chave + Modulo11(chave), serie, nCFe, cNF);
        }

        private static XElement Ide(string chave, string serie, string nCFe, string cNF, DateTime quando, string numeroCaixa) =>
            new XElement("ide", new XElement("cUF", chave.Substring(0, 2)), new XElement("cNF", cNF), new XElement("mod", "59"),
                new XElement("nserieSAT", serie), new XElement("nCFe", nCFe), new XElement("dEmi", quando.ToString("yyyyMMdd")),
                new XElement("hEmi", quando.ToString("HHmmss")), new XElement("cDV", chave.Substring(43)),
                new XElement("numeroCaixa", string.IsNullOrEmpty(numeroCaixa) ? "001" : numeroCaixa.PadLeft(3, '0')));

        private static XElement Contribuicao(string nome, ACBrIniSection secao, decimal vItem, ref decimal total)
        {
            var grupo = new XElement(nome, new XElement("CST", secao["CST"]));
            if (secao["p" + nome] == "") return grupo;
            var p = Num(secao["p" + nome]);
            var v = secao["v" + nome] == "" ? Math.Round(vItem * p / 100, 2) : Num(secao["v" + nome]);
            grupo.Add(new XElement("vBC", F2(vItem)), new XElement("p" + nome, P(p)), new XElement("v" + nome, F2(v)));
            total += v;
            return grupo;
        }

        // As secoes <prefixo>NNN, na ordem do numero, com o sufixo NNN.
        private static IEnumerable<(ACBrIniSection secao, string n)> Numeradas(ACBrIniFile ini, string prefixo) =>
            ini.Where(s => s.Name.Length > prefixo.Length && s.Name.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)
                           && Digitos(s.Name.Substring(prefixo.Length)) == s.Name.Substring(prefixo.Length))
               .OrderBy(s => int.Parse(s.Name.Substring(prefixo.Length)))
               .Select(s => (s, s.Name.Substring(prefixo.Length)));

        private static string Gravar(string arquivo, XElement documento)
        {
            var xml = documento.ToString(SaveOptions.DisableFormatting);
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllText(arquivo, xml, new UTF8Encoding(false));
            return xml;
        }

        internal static string Modulo11(string numero)
        {
            int soma = 0, peso = 2;
            for (var i = numero.Length - 1; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1) soma += (numero[i] - '0') * peso;
            var dv = 11 - soma % 11;
            return (dv >= 10 ? 0 : dv).ToString();
        }

        // Os valores do INI vem na cultura pt-BR ("1.234,56"); sem virgula, valem com ponto.
        internal static decimal Num(string valor)
        {
            valor = (valor ?? "").Trim();
            if (valor == "") return 0;
            if (valor.Contains(",")) valor = valor.Replace(".", "").Replace(",", ".");
            return decimal.Parse(valor, NumberStyles.Number, inv);
        }

        private static string F2(decimal valor) => valor.ToString("0.00", inv);

        private static string P(decimal valor) => valor.ToString("0.00##", inv);

        private static string Digitos(string texto) => new string((texto ?? "").Where(char.IsDigit).ToArray());
    }
}
