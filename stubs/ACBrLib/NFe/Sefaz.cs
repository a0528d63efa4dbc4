// Stand-in for SEFAZ (a host that cannot be had): NF-e/NFC-e authorisation (synchronous and by receipt), receipt and key
// look-ups, events (cancelling 110111, correction letter 110110; the recipient's 2102xx go to Manifestar in Sefaz.Dfe.cs)
// and the service status, written for this project. Its state is only in SefazEstado's files (notas.ini, eventos.ini,
// recibos.ini — formats at the top of SefazEstado.cs; in notas.ini dhEmi and vNF are kept as in the XML: ISO date,
// decimal point); every answer is computed from what it is sent and what it holds. A result is an ACBrIniSection
// (cStat, xMotivo, chNFe, nProt, dhRecbto...) that the library turns into its answer INI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using ACBrLib.Core;

namespace ACBrLib.NFe
{
    internal static partial class Sefaz
    {
        internal const string VerAplic = "SEFAZ-STANDIN_4.00";
        private static XNamespace Nfe => DocumentoNFe.Nfe;

        internal static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

        // 15 digitos: 1 + cUF + ano + sequencia (protocolos de notas e eventos numa so sequencia).
        internal static string NovoProtocolo(string cUF) =>
            "1" + cUF + DateTime.Now.ToString("yy") + SefazEstado.Proximo("protocolo").ToString("0000000000");

        internal static ACBrIniSection Nota(string chave)
        {
            var notas = SefazEstado.Ler("notas");
            return notas.Contains(chave) ? notas[chave] : null;
        }

        internal static ACBrIniSection Resultado(string chave, string cStat, string xMotivo) =>
            new ACBrIniSection("NFe" + chave) { ["chNFe"] = chave, ["cStat"] = cStat, ["xMotivo"] = xMotivo };

        // Autorizacao: uma secao de resultado por nota (XML = procNFe quando 100). Assincrono: o lote ganha um recibo.
        internal static List<ACBrIniSection> Autorizar(IList<string> xmls, bool sincrono, out string nRec)
        {
            var resultados = new List<ACBrIniSection>();
            nRec = "";
            lock (SefazEstado.Trava)
            {
                foreach (var xml in xmls) resultados.Add(AutorizarNota(xml));
                // The batch is decided here at once and its outcome is stored under the receipt.
                // ConsultarRecibo therefore never gives 105 (batch still being processed), which
                // SEFAZ can answer for a receipt.
                if (!sincrono && resultados.Count > 0)
                {
                    var chave = resultados[0]["chNFe"];
                    nRec = chave.Substring(0, 2) + DateTime.Now.ToString("yy") + SefazEstado.Proximo("recibo").ToString("00000000000");
                    var recibos = SefazEstado.Ler("recibos");
                    recibos[nRec]["chaves"] = string.Join(",", resultados.Select(r => r["chNFe"]));
                    recibos[nRec]["cStat"] = string.Join("|", resultados.Select(r => r["cStat"]));
                    recibos[nRec]["xMotivo"] = string.Join("|", resultados.Select(r => r["xMotivo"]));
                    recibos[nRec]["dhRecbto"] = Agora();
                    SefazEstado.Gravar("recibos", recibos);
                }
            }
            return resultados;
        }

        private static ACBrIniSection AutorizarNota(string xml)
        {
            var doc = new DocumentoNFe(xml);
            var chave = doc.Chave;
            var notas = SefazEstado.Ler("notas");
            if (!DocumentoNFe.ChaveValida(chave)) return Resultado(chave, "236", "Rejeição: Chave de Acesso com dígito verificador inválido");
            if (DocumentoNFe.CalcularChave(doc.InfNFe) != chave)
                return Resultado(chave, "502", "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
            if (!doc.Assinada) return Resultado(chave, "290", "Rejeição: Certificado Assinatura inválido (NF-e sem assinatura)");
            // Only the digest is compared here, whereas SEFAZ also checks SignatureValue against
            // the signer's certificate.
            if (doc.DigestAssinado != doc.Digest()) return Resultado(chave, "297", "Rejeição: Assinatura difere do calculado");
            if (notas.Contains(chave))
                return Resultado(chave, "204", $"Rejeição: Duplicidade de NF-e [nProt:{notas[chave]["nProt"]}]");
            var mesmoNumero = notas.FirstOrDefault(n => n.Name.Length == 44 && n.Name.Substring(6, 28) == chave.Substring(6, 28));
            if (mesmoNumero != null)
                return Resultado(chave, "539", $"Rejeição: Duplicidade de NF-e, com diferença na Chave de Acesso [chNFe:{mesmoNumero.Name}]");

            var r = Resultado(chave, "100", "Autorizado o uso da NF-e");
            r["nProt"] = NovoProtocolo(chave.Substring(0, 2));
            r["dhRecbto"] = Agora();
            r["digVal"] = doc.DigestAssinado;
            r["tpAmb"] = doc.Valor("Identificacao", "tpAmb") == "2" ? "2" : "1";
            var protNFe = new XElement(Nfe + "protNFe", new XAttribute("versao", "4.00"),
                new XElement(Nfe + "infProt",
                    new XElement(Nfe + "tpAmb", r["tpAmb"]), new XElement(Nfe + "verAplic", VerAplic),
                    new XElement(Nfe + "chNFe", chave), new XElement(Nfe + "dhRecbto", r["dhRecbto"]),
                    new XElement(Nfe + "nProt", r["nProt"]), new XElement(Nfe + "digVal", r["digVal"]),
                    new XElement(Nfe + "cStat", "100"), new XElement(Nfe + "xMotivo", r["xMotivo"])));
            var nfe = new XElement(doc.NFe);
            nfe.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            r["XML"] = DocumentoNFe.Serializar(new XElement(Nfe + "nfeProc", new XAttribute("versao", "4.00"), nfe, protNFe));

            var nota = notas[chave];
            nota["CNPJEmit"] = doc.CNPJEmitente;
            nota["CNPJDest"] = DocumentoNFe.Digitos(doc.Valor("Destinatario", "CNPJCPF", "CNPJ", "CPF"));
            nota["xNome"] = doc.Valor("Emitente", "xNome", "Razao");
            nota["IE"] = doc.Valor("Emitente", "IE");
            nota["mod"] = doc.Modelo;
            nota["serie"] = int.Parse(chave.Substring(22, 3)).ToString();
            nota["nNF"] = int.Parse(chave.Substring(25, 9)).ToString();
            nota["tpNF"] = doc.Valor("Identificacao", "tpNF");
            nota["dhEmi"] = doc.Valor("Identificacao", "dhEmi");
            nota["vNF"] = doc.Valor("Total", "vNF");
            nota["cStat"] = "100";
            nota["nProt"] = r["nProt"];
            nota["dhRecbto"] = r["dhRecbto"];
            nota["Ordem"] = SefazEstado.Proximo("ordem").ToString();
            nota["XML"] = r["XML"];
            SefazEstado.Gravar("notas", notas);
            return r;
        }

        // Consulta de recibo: cabecalho (104, ou 106 para um recibo que nao existe) e um resultado por nota.
        internal static ACBrIniSection ConsultarRecibo(string nRec, out List<ACBrIniSection> resultados)
        {
            resultados = new List<ACBrIniSection>();
            var recibos = SefazEstado.Ler("recibos");
            nRec = (nRec ?? "").Trim();
            if (nRec == "" || !recibos.Contains(nRec))
                return new ACBrIniSection("Retorno") { ["cStat"] = "106", ["xMotivo"] = "Rejeição: Lote não localizado", ["nRec"] = nRec };
            var recibo = recibos[nRec];
            var chaves = recibo["chaves"].Split(',');
            var cStats = recibo["cStat"].Split('|');
            var motivos = recibo["xMotivo"].Split('|');
            for (var i = 0; i < chaves.Length; i++)
            {
                var nota = cStats[i] == "100" ? Nota(chaves[i]) : null;
                var r = Resultado(chaves[i], cStats[i], i < motivos.Length ? motivos[i] : "");
                if (nota != null)
                {
                    r["xMotivo"] = "Autorizado o uso da NF-e";
                    r["nProt"] = nota["nProt"];
                    r["dhRecbto"] = nota["dhRecbto"];
                    r["XML"] = nota["XML"];
                }
                resultados.Add(r);
            }
            return new ACBrIniSection("Retorno")
            {
                ["cStat"] = "104", ["xMotivo"] = "Lote processado", ["nRec"] = nRec,
                ["cUF"] = chaves[0].Length == 44 ? chaves[0].Substring(0, 2) : "", ["dhRecbto"] = recibo["dhRecbto"]
            };
        }

        // Consulta pela chave: 100 autorizada, 101 cancelada, 217 qualquer chave que nao tenha.
        internal static ACBrIniSection Consultar(string chave)
        {
            chave = DocumentoNFe.Digitos(chave);
            var nota = Nota(chave);
            if (nota == null) return Resultado(chave, "217", "Rejeição: NF-e não consta na base de dados da SEFAZ");
            var r = nota["cStat"] == "101"
                ? Resultado(chave, "101", "Cancelamento de NF-e homologado")
                : Resultado(chave, "100", "Autorizado o uso da NF-e");
            r["nProt"] = nota["nProt"];
            r["dhRecbto"] = nota["dhRecbto"];
            r["cUF"] = chave.Substring(0, 2);
            return r;
        }

        /// <summary>
        /// This always answers 107 with tMed 1, whatever the cUF and tpAmb. SEFAZ can also answer
        /// 108 or 109 when the service is stopped.
        /// </summary>
        internal static ACBrIniSection Status(string cUF, string tpAmb) => new ACBrIniSection("Status")
        {
            ["cStat"] = "107", ["xMotivo"] = "Serviço em Operação", ["cUF"] = cUF, ["tpAmb"] = tpAmb,
            ["verAplic"] = VerAplic, ["dhRecbto"] = Agora(), ["tMed"] = "1"
        };

        // Um evento (secao EVENTOnnn do INI: cOrgao, tpAmb, CNPJ, chNFe, dhEvento, tpEvento, nSeqEvento, versaoEvento e o
        // detalhe: xJust/nProt no cancelamento, xCorrecao na carta de correcao). A secao [0] da resposta leva
        // CStat, XMotivo, nProt, XML (procEventoNFe), chNFe, tpEvento, nSeqEvento, dhRegEvento.
        internal static ACBrIniFile Evento(ACBrIniSection evento)
        {
            var tpEvento = evento["tpEvento"];
            if (tpEvento.StartsWith("2102")) return Manifestar(evento);
            var chave = DocumentoNFe.Digitos(evento["chNFe"]);
            int.TryParse(evento["nSeqEvento"] == "" ? "1" : evento["nSeqEvento"], out var seq);
            lock (SefazEstado.Trava)
            {
                var eventos = SefazEstado.Ler("eventos");
                var nota = Nota(chave);
                var id = tpEvento + chave + seq.ToString("00");
                string Recusa()
                {
                    if (tpEvento != "110111" && tpEvento != "110110") return "491|Rejeição: Tipo de evento não permitido";
                    if (nota == null) return "217|Rejeição: NF-e não consta na base de dados da SEFAZ";
                    if (DocumentoNFe.Digitos(evento["CNPJ"]) != nota["CNPJEmit"]) return "574|Rejeição: O autor do evento diverge do emissor da NF-e";
                    if (eventos.Contains(id)) return "573|Rejeição: Duplicidade de evento";
                    if (nota["cStat"] == "101") return "218|Rejeição: NF-e já está cancelada na base de dados da SEFAZ";
                    // No deadline is checked here, whereas SEFAZ rejects a cancelling that is sent
                    // after the legal period (501).
                    if (tpEvento == "110111")
                    {
                        if (seq != 1) return "215|Rejeição: Falha no schema XML (nSeqEvento do cancelamento deve ser 1)";
                        if (evento["xJust"].Trim().Length < 15 || evento["xJust"].Length > 255)
                            return "215|Rejeição: Falha no schema XML (xJust deve ter de 15 a 255 caracteres)";
                        return null;
                    }
                    // xCondUso is not checked here, whereas SEFAZ requires the fixed
                    // conditions-of-use text in every correction letter.
                    if (evento["xCorrecao"].Trim().Length < 15 || evento["xCorrecao"].Length > 1000)
                        return "215|Rejeição: Falha no schema XML (xCorrecao deve ter de 15 a 1000 caracteres)";
                    var ultima = eventos.Where(e => e["tpEvento"] == "110110" && e["chNFe"] == chave)
                        .Select(e => int.TryParse(e["nSeqEvento"], out var n) ? n : 0).DefaultIfEmpty(0).Max();
                    if (seq < 1 || seq > 20) return "215|Rejeição: Falha no schema XML (nSeqEvento deve ser de 1 a 20)";
                    if (seq != ultima + 1) return $"594|Rejeição: O número de sequência do evento informado difere do esperado ({ultima + 1})";
                    return null;
                }

                var recusa = Recusa();
                var resposta = new ACBrIniFile();
                var r = resposta["Retorno"];
                r["chNFe"] = chave;
                r["tpEvento"] = tpEvento;
                r["nSeqEvento"] = seq.ToString();
                if (recusa != null)
                {
                    r["CStat"] = recusa.Split('|')[0];
                    r["XMotivo"] = recusa.Split('|')[1];
                    return resposta;
                }
                // The nProt sent in the event is overwritten with the note's own protocol. SEFAZ
                // instead compares the two and rejects a mismatch (222).
                if (tpEvento == "110111") evento["nProt"] = nota["nProt"];
                r["CStat"] = "135";
                r["XMotivo"] = "Evento registrado e vinculado a NF-e";
                r["nProt"] = NovoProtocolo(chave.Substring(0, 2));
                r["dhRegEvento"] = Agora();
                r["XML"] = XmlEvento(evento, "135", r["XMotivo"], r["nProt"], r["dhRegEvento"]);
                RegistrarEvento(eventos, evento, r);
                if (tpEvento == "110111")
                {
                    var notas = SefazEstado.Ler("notas");
                    notas[chave]["cStat"] = "101";
                    SefazEstado.Gravar("notas", notas);
                }
                return resposta;
            }
        }

        // Grava o evento em eventos.ini ("<tpEvento><chave><nSeqEvento:00>").
        internal static void RegistrarEvento(ACBrIniFile eventos, ACBrIniSection evento, ACBrIniSection resultado)
        {
            int.TryParse(evento["nSeqEvento"] == "" ? "1" : evento["nSeqEvento"], out var seq);
            var chave = DocumentoNFe.Digitos(evento["chNFe"]);
            var registro = eventos[evento["tpEvento"] + chave + seq.ToString("00")];
            registro["chNFe"] = chave;
            registro["tpEvento"] = evento["tpEvento"];
            registro["nSeqEvento"] = seq.ToString();
            registro["CNPJ"] = DocumentoNFe.Digitos(evento["CNPJ"] != "" ? evento["CNPJ"] : evento["CPF"]);
            registro["nProt"] = resultado["nProt"];
            registro["dhRegEvento"] = resultado["dhRegEvento"];
            registro["XML"] = resultado["XML"];
            SefazEstado.Gravar("eventos", eventos);
        }

        internal static string DescricaoEvento(string tpEvento)
        {
            switch (tpEvento)
            {
                case "110111": return "Cancelamento";
                case "110110": return "Carta de Correcao";
                case "210200": return "Confirmacao da Operacao";
                case "210210": return "Ciencia da Operacao";
                case "210220": return "Desconhecimento da Operacao";
                case "210240": return "Operacao nao Realizada";
                default: return "Evento " + tpEvento;
            }
        }

        // O procEventoNFe: o evento enviado (o detalhe leva as chaves que nao sao do cabecalho) e o retorno da SEFAZ.
        internal static string XmlEvento(ACBrIniSection evento, string cStat, string xMotivo, string nProt, string dhRegEvento)
        {
            var cabecalho = new[] { "cOrgao", "tpAmb", "CNPJ", "CPF", "chNFe", "dhEvento", "tpEvento", "nSeqEvento", "versaoEvento" };
            int.TryParse(evento["nSeqEvento"] == "" ? "1" : evento["nSeqEvento"], out var seq);
            var chave = DocumentoNFe.Digitos(evento["chNFe"]);
            var tpAmb = evento["tpAmb"] == "2" ? "2" : "1";
            var cOrgao = evento["cOrgao"] != "" ? evento["cOrgao"] : chave.Substring(0, Math.Min(2, chave.Length));
            XElement E(string nome, object valor) => new XElement(Nfe + nome, valor);
            var detalhe = E("detEvento", new XAttribute("versao", "1.00"));
            detalhe.Add(E("descEvento", DescricaoEvento(evento["tpEvento"])));
            foreach (var par in evento.Where(p => p.Value != "" && !cabecalho.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
                detalhe.Add(E(par.Key, par.Value));
            var infEvento = E("infEvento", new XAttribute("Id", "ID" + evento["tpEvento"] + chave + seq.ToString("00")));
            infEvento.Add(E("cOrgao", cOrgao), E("tpAmb", tpAmb),
                evento["CPF"] != "" ? E("CPF", DocumentoNFe.Digitos(evento["CPF"])) : E("CNPJ", DocumentoNFe.Digitos(evento["CNPJ"])),
                E("chNFe", chave), E("dhEvento", DocumentoNFe.Normalizar(evento["dhEvento"])), E("tpEvento", evento["tpEvento"]),
                E("nSeqEvento", seq), E("verEvento", evento["versaoEvento"] != "" ? evento["versaoEvento"] : "1.00"), detalhe);
            var retorno = E("infEvento", new object[] {
                E("tpAmb", tpAmb), E("verAplic", VerAplic), E("cOrgao", cOrgao), E("cStat", cStat), E("xMotivo", xMotivo),
                E("chNFe", chave), E("tpEvento", evento["tpEvento"]), E("xEvento", DescricaoEvento(evento["tpEvento"]) + " registrado"),
                E("nSeqEvento", seq), E("dhRegEvento", dhRegEvento), E("nProt", nProt) });
            return DocumentoNFe.Serializar(E("procEventoNFe", new object[] { new XAttribute("versao", "1.00"),
                E("evento", new object[] { new XAttribute("versao", "1.00"), infEvento }),
                E("retEvento", new object[] { new XAttribute("versao", "1.00"), retorno }) }));
        }
    }
}
