// Stand-in for SEFAZ's number voiding (inutilização), the national DF-e distribution and the recipient's
// manifestation events (a host that cannot be had); written for this project from its callers only
// (src/ACBrConfig/UteisNFeAcbr.cs). State lives in SefazEstado's files:
//   inutilizacoes.ini  one section per voided range "<cUF><yy><CNPJ><mod><serie:000><ini:000000000><fim:000000000>":
//                      CNPJ, mod, serie, ano, nNFIni, nNFFin, xJust, nProt, dhRecbto, XML (procInutNFe)
//   eventos.ini        manifestations as "<tpEvento><key><nSeqEvento:00>" (layout in SefazEstado.cs)
// The distribution reads notas.ini: a recipient's notes are numbered NSU 1, 2, 3... in the order authorised (Ordem).
// Answers (ACBrLib's INI layout, ../shared/ACBRLIB.md §6):
//   [DistribuicaoDFe]  Versao, tpAmb, verAplic, CStat (138 found / 137 none / 217, 640 refused), XMotivo, dhResp,
//                      ultNSU, maxNSU (15 digits)  -- fewer than 14 keys, as the callers tell it from the documents
//   [docZip001]...     NSU, chNFe, CNPJCPF, xNome, IE, dhEmi, tpNF, vNF, digVal, dhRecbto, nProt, cSitNFe, schema,
//                      arquivo (<key>-nfe.xml), XML (the authorised procNFe)  -- 15 keys; at most 50 a page
//   Inutilizar: [Inutilizacao] CStat 135 (or 215 reason, 242 start past end, 241 number used, 256 already voided),
//               XMotivo, nProt, dhRecbto, Id, XML (procInutNFe) ...
//   Manifestar: [Retorno] as Sefaz.Evento answers: CStat 135 (or 491, 215, 217, 593 not the recipient, 573 duplicate),
//               XMotivo, nProt, dhRegEvento, XML (procEventoNFe)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ACBrLib.Core;

namespace ACBrLib.NFe
{
    internal static partial class Sefaz
    {
        private static string DfeTag(string xml, string tag)
        {
            var m = Regex.Match(xml ?? "", "<" + tag + "(?:\\s[^>]*)?>([^<]*)</" + tag + ">");
            return m.Success ? m.Groups[1].Value : "";
        }

        // ---------------------------------------------------------------- number voiding

        internal static ACBrIniFile Inutilizar(string cnpj, string xJust, int ano, int mod, int serie, int nIni, int nFim, string uf, string tpAmb)
        {
            cnpj = DocumentoNFe.Digitos(cnpj);
            xJust = (xJust ?? "").Trim();
            var cUF = DocumentoNFe.CodigoUF(uf) ?? "35";
            var aa = (ano % 100).ToString("00");
            var id = cUF + aa + cnpj.PadLeft(14, '0') + mod.ToString("00") + serie.ToString("000") + nIni.ToString("000000000") + nFim.ToString("000000000");
            var resposta = new ACBrIniFile();
            var r = resposta["Inutilizacao"];
            r["tpAmb"] = tpAmb; r["verAplic"] = VerAplic; r["cUF"] = cUF; r["Ano"] = aa; r["CNPJ"] = cnpj;
            r["Modelo"] = mod.ToString(); r["Serie"] = serie.ToString(); r["NumeroInicial"] = nIni.ToString(); r["NumeroFinal"] = nFim.ToString();
            ACBrIniFile Recusa(string cStat, string xMotivo)
            {
                r["CStat"] = cStat; r["XMotivo"] = xMotivo; r["dhRecbto"] = Agora();
                return resposta;
            }

            if (xJust.Length < 15 || xJust.Length > 255) return Recusa("215", "Rejeição: Falha no schema XML (xJust deve ter de 15 a 255 caracteres)");
            if (nIni < 1 || nIni > nFim) return Recusa("242", "Rejeição: Número inicial maior que o número final");
            lock (SefazEstado.Trava)
            {
                bool MesmaSerie(ACBrIniSection s, string chaveCnpj) =>
                    DocumentoNFe.Digitos(s[chaveCnpj]) == cnpj && s["mod"] == mod.ToString() && int.TryParse(s["serie"], out var se) && se == serie;
                var usada = SefazEstado.Ler("notas").FirstOrDefault(s => MesmaSerie(s, "CNPJEmit") && int.TryParse(s["nNF"], out var n) && n >= nIni && n <= nFim);
                if (usada != null) return Recusa("241", $"Rejeição: Um número da faixa já foi utilizado [nNF:{usada["nNF"]}]");
                var inutilizacoes = SefazEstado.Ler("inutilizacoes");
                var anterior = inutilizacoes.FirstOrDefault(s => MesmaSerie(s, "CNPJ") && s["ano"] == aa
                    && int.Parse(s["nNFIni"]) <= nFim && int.Parse(s["nNFFin"]) >= nIni);
                if (anterior != null)
                    return Recusa("256", $"Rejeição: Uma NF-e da faixa já está inutilizada na Base de dados da SEFAZ [{anterior["nNFIni"]} a {anterior["nNFFin"]}]");

                r["CStat"] = "135"; r["XMotivo"] = "Inutilização de número homologado";
                r["nProt"] = NovoProtocolo(cUF); r["dhRecbto"] = Agora(); r["Id"] = id;
                XElement E(string nome, object valor) => new XElement(Nfe + nome, valor);
                object[] Campos() => new object[] { E("cUF", cUF), E("ano", aa), E("CNPJ", cnpj), E("mod", mod), E("serie", serie), E("nNFIni", nIni), E("nNFFin", nFim) };
                r["XML"] = DocumentoNFe.Serializar(E("procInutNFe", new object[] { new XAttribute("versao", "4.00"),
                    E("inutNFe", new object[] { new XAttribute("versao", "4.00"), E("infInut", new object[] { new XAttribute("Id", "ID" + id),
                        E("tpAmb", tpAmb), E("xServ", "INUTILIZAR"), Campos(), E("xJust", xJust) }) }),
                    E("retInutNFe", new object[] { new XAttribute("versao", "4.00"), E("infInut", new object[] {
                        E("tpAmb", tpAmb), E("verAplic", VerAplic), E("cStat", r["CStat"]), E("xMotivo", r["XMotivo"]), Campos(),
                        E("dhRecbto", r["dhRecbto"]), E("nProt", r["nProt"]) }) }) }));

                var reg = inutilizacoes[id];
                reg["CNPJ"] = cnpj; reg["mod"] = mod.ToString(); reg["serie"] = serie.ToString(); reg["ano"] = aa;
                reg["nNFIni"] = nIni.ToString(); reg["nNFFin"] = nFim.ToString(); reg["xJust"] = xJust;
                reg["nProt"] = r["nProt"]; reg["dhRecbto"] = r["dhRecbto"]; reg["XML"] = r["XML"];
                SefazEstado.Gravar("inutilizacoes", inutilizacoes);
                return resposta;
            }
        }

        // ---------------------------------------------------------------- DF-e distribution

        // The notes addressed to a CNPJ, in the order authorised: NSU = position + 1.
        private static List<ACBrIniSection> DfeDoDestinatario(ACBrIniFile notas, string cnpj) =>
            notas.Where(s => cnpj != "" && DocumentoNFe.Digitos(s["CNPJDest"]) == cnpj)
                 .OrderBy(s => long.TryParse(s["Ordem"], out var o) ? o : long.MaxValue).ToList();

        private static ACBrIniFile DfeCabecalho(string cStat, string xMotivo, long ult, long max, string tpAmb = "")
        {
            var r = new ACBrIniFile();
            var s = r["DistribuicaoDFe"];
            s["Versao"] = "1.01"; s["tpAmb"] = tpAmb; s["verAplic"] = VerAplic; s["CStat"] = cStat; s["XMotivo"] = xMotivo;
            s["dhResp"] = Agora(); s["ultNSU"] = ult.ToString("000000000000000"); s["maxNSU"] = max.ToString("000000000000000");
            return r;
        }

        private static void DfeDocumento(ACBrIniFile r, int i, ACBrIniSection nota, long nsu)
        {
            // This stub always returns the full procNFe, while SEFAZ gives the recipient only a
            // summary (resNFe) until it has manifested.
            var xml = nota["XML"];
            var d = r[$"docZip{i:000}"];
            d["NSU"] = nsu.ToString("000000000000000");
            d["chNFe"] = nota.Name;
            d["CNPJCPF"] = nota["CNPJEmit"];
            d["xNome"] = nota["xNome"];
            d["IE"] = nota["IE"];
            d["dhEmi"] = nota["dhEmi"];
            d["tpNF"] = nota["tpNF"];
            d["vNF"] = nota["vNF"];
            d["digVal"] = DfeTag(xml, "digVal");
            d["dhRecbto"] = nota["dhRecbto"];
            d["nProt"] = nota["nProt"];
            d["cSitNFe"] = nota["cStat"] == "101" ? "3" : "1";
            d["schema"] = "procNFe_v4.00.xsd";
            d["arquivo"] = nota.Name + "-nfe.xml";
            d["XML"] = xml;
        }

        private static long DfeNumero(string nsu) => long.TryParse(DocumentoNFe.Digitos(nsu), out var n) ? n : 0;

        // The next page after ultNSU: 138 with up to 50 documents and ultNSU = the last one given, or 137 with
        // ultNSU = maxNSU when nothing follows (so the callers' paging loop, which stops at maxNSU, always ends).
        internal static ACBrIniFile DistribuicaoPorUltNSU(string cnpj, string ultNsu)
        {
            var docs = DfeDoDestinatario(SefazEstado.Ler("notas"), DocumentoNFe.Digitos(cnpj));
            long ult = DfeNumero(ultNsu), max = docs.Count;
            if (ult >= max) return DfeCabecalho("137", "Nenhum documento localizado", max, max);
            var pagina = docs.Skip((int)ult).Take(50).ToList();
            var r = DfeCabecalho("138", "Documento(s) localizado(s)", ult + pagina.Count, max, DfeTag(pagina[0]["XML"], "tpAmb"));
            for (var i = 0; i < pagina.Count; i++) DfeDocumento(r, i + 1, pagina[i], ult + i + 1);
            return r;
        }

        internal static ACBrIniFile DistribuicaoPorNSU(string cnpj, string nsu)
        {
            var docs = DfeDoDestinatario(SefazEstado.Ler("notas"), DocumentoNFe.Digitos(cnpj));
            var n = DfeNumero(nsu);
            if (n < 1 || n > docs.Count) return DfeCabecalho("137", "Nenhum documento localizado", docs.Count, docs.Count);
            var r = DfeCabecalho("138", "Documento(s) localizado(s)", n, docs.Count, DfeTag(docs[(int)n - 1]["XML"], "tpAmb"));
            DfeDocumento(r, 1, docs[(int)n - 1], n);
            return r;
        }

        // By key: the note to its recipient or its emitter; its NSU is its place in the recipient's sequence.
        internal static ACBrIniFile DistribuicaoPorChave(string cnpj, string chave)
        {
            cnpj = DocumentoNFe.Digitos(cnpj);
            var nota = Nota(DocumentoNFe.Digitos(chave));
            if (nota == null) return DfeCabecalho("217", "Rejeição: NF-e não consta na base de dados da SEFAZ", 0, 0);
            if (cnpj == "" || (DocumentoNFe.Digitos(nota["CNPJDest"]) != cnpj && nota["CNPJEmit"] != cnpj))
                return DfeCabecalho("640", "Rejeição: CNPJ/CPF do interessado não possui permissão para consultar esta NF-e", 0, 0);
            var docs = DfeDoDestinatario(SefazEstado.Ler("notas"), DocumentoNFe.Digitos(nota["CNPJDest"]));
            long nsu = docs.FindIndex(s => s.Name == nota.Name) + 1;
            var r = DfeCabecalho("138", "Documento(s) localizado(s)", nsu, docs.Count, DfeTag(nota["XML"], "tpAmb"));
            DfeDocumento(r, 1, nota, nsu);
            return r;
        }

        // ---------------------------------------------------------------- the recipient's manifestation (2102xx)

        // Called by Evento for tpEvento 2102xx with the EVENTO section (cOrgao, CNPJ, chNFe, dhEvento, tpEvento, nSeqEvento,
        // versaoEvento, xJust). Answers as Evento does, in section [0]: CStat, XMotivo, nProt, XML (procEventoNFe)...
        internal static ACBrIniFile Manifestar(ACBrIniSection evento)
        {
            var tpEvento = evento["tpEvento"];
            var chave = DocumentoNFe.Digitos(evento["chNFe"]);
            int.TryParse(evento["nSeqEvento"] == "" ? "1" : evento["nSeqEvento"], out var seq);
            lock (SefazEstado.Trava)
            {
                var eventos = SefazEstado.Ler("eventos");
                var nota = Nota(chave);
                string Recusa()
                {
                    if (new[] { "210200", "210210", "210220", "210240" }.All(t => t != tpEvento)) return "491|Rejeição: Tipo de evento não permitido";
                    if (tpEvento == "210240" && (evento["xJust"].Trim().Length < 15 || evento["xJust"].Length > 255))
                        return "215|Rejeição: Falha no schema XML (xJust deve ter de 15 a 255 caracteres)";
                    if (nota == null) return "217|Rejeição: NF-e não consta na base de dados da SEFAZ";
                    if (DocumentoNFe.Digitos(evento["CNPJ"]) != DocumentoNFe.Digitos(nota["CNPJDest"]))
                        return "593|Rejeição: O autor do evento diverge do destinatário da NF-e";
                    if (eventos.Any(e => e["tpEvento"] == tpEvento && e["chNFe"] == chave)) return "573|Rejeição: Duplicidade de evento";
                    return null;
                }

                var recusa = Recusa();
                var resposta = new ACBrIniFile();
                var r = resposta["Retorno"];
                r["chNFe"] = chave; r["tpEvento"] = tpEvento; r["nSeqEvento"] = seq.ToString();
                if (recusa != null)
                {
                    r["CStat"] = recusa.Split('|')[0];
                    r["XMotivo"] = recusa.Split('|')[1];
                    return resposta;
                }
                r["CStat"] = "135";
                r["XMotivo"] = "Evento registrado e vinculado a NF-e";
                r["nProt"] = NovoProtocolo("91");
                r["dhRegEvento"] = Agora();
                r["XML"] = XmlEvento(evento, "135", r["XMotivo"], r["nProt"], r["dhRegEvento"]);
                RegistrarEvento(eventos, evento, r);
                return resposta;
            }
        }
    }
}
