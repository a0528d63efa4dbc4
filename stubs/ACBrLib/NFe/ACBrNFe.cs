// Stand-in for ACBrLib's NF-e library (ACBrLib.NFe.ACBrNFe), written for this project from its callers only.
// Its own work is real: the notes built from ToNFCeIni's INI or loaded from XML (DocumentoNFe), signed with a plain digest,
// validated, saved where the configuration says (NFe session: PathNFe, PathEvento, SepararPorCNPJ, SepararPorModelo;
// defaults <program folder>\XML_VENDAS\NFe\ and \XML_EVENTOS\NFe\ separated by CNPJ and model) and the answers in
// ACBrLib's INI layout. Behind it stand SEFAZ (Sefaz.cs) and the printers (Danfe.cs → Impressora). The configuration is
// read afresh on every call, so a long-lived instance (CarregaLibsImpressao.ACBrNFe_imp) sees later changes.
// Answers: Enviar sync [Envio] (the note's CStat/XMotivo) + [NFe<key>]; async [Envio] 103 + [Retorno] 104 + [NFe<key>];
// ConsultarRecibo [Retorno] 104 + [NFe<key>] (with XML); Consultar [Consulta]; StatusServico [Status];
// Cancelar [Cancelamento]; EnviarEvento [Evento] 128 + [Evento001]...
// Inutilizar, DistribuicaoDFe*, EnviarEmail and ImprimirPDF are in ACBrNFe.Dfe.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ACBrLib.Core;
using ACBrLib.Core.NFe;

namespace ACBrLib.NFe
{
    public partial class ACBrNFe : ACBrLibBase
    {
        // Os documentos carregados (XML: assinado, ou o procNFe depois de autorizado) e os INI de eventos.
        internal readonly List<string> Notas = new List<string>();
        internal readonly List<ACBrIniFile> Eventos = new List<ACBrIniFile>();

        public ACBrNFe(string eArqConfig = "", string eChaveCrypt = "") : base(eArqConfig, eChaveCrypt) { }

        // Ambiente da configuracao (sessao NFe, Ambiente: 0 producao, 1 homologacao) como o tpAmb do XML (1 ou 2).
        internal string AmbienteNFe
        {
            get
            {
                var ambiente = ConfigLerValor(ACBrSessao.NFe, "Ambiente");
                return ambiente == "1" || ambiente.IndexOf("Homolog", StringComparison.OrdinalIgnoreCase) >= 0 ? "2" : "1";
            }
        }

        // Uma pasta de documentos da configuracao (PathNFe, PathEvento...), separada por CNPJ e modelo como ela diz.
        internal string PastaDocumentos(string chaveConfig, string padrao, string cnpj, string modelo)
        {
            var pasta = ConfigPasta(ACBrSessao.NFe, chaveConfig, padrao);
            if (ConfigBool(ACBrSessao.NFe, "SepararPorCNPJ", true)) pasta = Path.Combine(pasta, cnpj);
            if (ConfigBool(ACBrSessao.NFe, "SepararPorModelo", true)) pasta = Path.Combine(pasta, modelo == "65" ? "NFCe" : "NFe");
            return pasta;
        }

        // Os chamadores passam ora o conteudo, ora o caminho: o que comeca por '<' (ou '[') e conteudo, o resto um arquivo.
        internal static string Conteudo(string textoOuArquivo, char inicio)
        {
            var texto = (textoOuArquivo ?? "").Trim().TrimStart('\uFEFF');
            if (texto.Length == 0 || texto[0] == inicio || texto.Contains("\n")) return texto;
            var arquivo = Path.Combine(PastaPrograma, Caminho(texto));
            return File.Exists(arquivo) ? File.ReadAllText(arquivo).Trim().TrimStart('\uFEFF') : texto;
        }

        internal static string GravarArquivo(string pasta, string nome, string conteudo)
        {
            Directory.CreateDirectory(pasta);
            var arquivo = Path.Combine(pasta, nome);
            File.WriteAllText(arquivo, conteudo);
            return arquivo;
        }

        private string Nota(int indice) =>
            indice >= 0 && indice < Notas.Count ? Notas[indice] : throw new Exception($"Nenhuma NF-e carregada no índice {indice}");

        private string GravarNFe(string xml)
        {
            var doc = new DocumentoNFe(xml);
            return GravarArquivo(PastaDocumentos("PathNFe", "XML_VENDAS\\NFe\\", doc.CNPJEmitente, doc.Modelo), doc.Chave + "-nfe.xml", xml);
        }

        // PathEvento\<autor>\NFe|NFCe\<tpEvento><chave><nSeqEvento:00>-procEventoNFe.xml (procEventoNFCe no modelo 65).
        private string GravarEvento(ACBrIniSection resultado, string autor)
        {
            var chave = DocumentoNFe.Digitos(resultado["chNFe"]);
            int.TryParse(resultado["nSeqEvento"] == "" ? "1" : resultado["nSeqEvento"], out var seq);
            var modelo = chave.Length == 44 ? chave.Substring(20, 2) : "55";
            var pasta = PastaDocumentos("PathEvento", "XML_EVENTOS\\NFe\\", autor != "" ? autor : chave.Substring(6, 14), modelo);
            var nome = resultado["tpEvento"] + chave + seq.ToString("00") + (modelo == "65" ? "-procEventoNFCe.xml" : "-procEventoNFe.xml");
            return GravarArquivo(pasta, nome, resultado["XML"]);
        }

        public void LimparLista() => Notas.Clear();

        public void LimparListaEventos() => Eventos.Clear();

        public void CarregarINI(string eArquivoOuIni) => Notas.Add(DocumentoNFe.DeIni(ACBrIniFile.Parse(Conteudo(eArquivoOuIni, '['))));

        public void CarregarXML(string eArquivoOuXml)
        {
            var xml = Conteudo(eArquivoOuXml, '<');
            new DocumentoNFe(xml);
            Notas.Add(xml);
        }

        public void CarregarEventoINI(string eArquivoOuIni) => Eventos.Add(ACBrIniFile.Parse(Conteudo(eArquivoOuIni, '[')));

        public void Assinar()
        {
            if (Notas.Count == 0) throw new Exception("Nenhuma NF-e carregada");
            for (var i = 0; i < Notas.Count; i++) Notas[i] = new DocumentoNFe(Notas[i]).Assinar();
        }

        public void Validar()
        {
            if (Notas.Count == 0) throw new Exception("Nenhuma NF-e carregada");
            foreach (var xml in Notas) new DocumentoNFe(xml).Validar();
        }

        public string ObterXml(int AIndex) => Nota(AIndex);

        public void GravarXml(int AIndex, string eNomeArquivo = "", string ePathArquivo = "")
        {
            var xml = Nota(AIndex);
            if (string.IsNullOrEmpty(eNomeArquivo) && string.IsNullOrEmpty(ePathArquivo)) { GravarNFe(xml); return; }
            var doc = new DocumentoNFe(xml);
            var pasta = string.IsNullOrEmpty(ePathArquivo)
                ? PastaDocumentos("PathNFe", "XML_VENDAS\\NFe\\", doc.CNPJEmitente, doc.Modelo)
                : Path.Combine(PastaPrograma, Caminho(ePathArquivo));
            GravarArquivo(pasta, string.IsNullOrEmpty(eNomeArquivo) ? doc.Chave + "-nfe.xml" : eNomeArquivo, xml);
        }

        /// <summary>
        /// In this stub zipado is never read and the batch goes to Sefaz unchanged, whereas ACBrLib
        /// uses it to send the batch compressed.
        /// </summary>
        public EnviarNFeResposta Enviar(int aLote, bool imprimir = false, bool sincrono = false, bool zipado = false)
        {
            if (Notas.Count == 0) throw new Exception("Nenhuma NF-e carregada");
            for (var i = 0; i < Notas.Count; i++)
                if (!new DocumentoNFe(Notas[i]).Assinada) Notas[i] = new DocumentoNFe(Notas[i]).Assinar();
            var primeira = new DocumentoNFe(Notas[0]);
            var tpAmb = primeira.Valor("Identificacao", "tpAmb") == "2" ? "2" : "1";
            var resultados = Sefaz.Autorizar(Notas, sincrono, out var nRec);

            var resposta = new ACBrIniFile();
            var envio = resposta["Envio"];
            envio["Versao"] = "4.00";
            envio["tpAmb"] = tpAmb;
            envio["verAplic"] = Sefaz.VerAplic;
            envio["cUF"] = primeira.Chave.Substring(0, 2);
            envio["idLote"] = aLote.ToString();
            if (sincrono)
            {
                envio["CStat"] = resultados[0]["cStat"];
                envio["XMotivo"] = resultados[0]["xMotivo"];
                envio["dhRecbto"] = resultados[0]["dhRecbto"] != "" ? resultados[0]["dhRecbto"] : Sefaz.Agora();
            }
            else
            {
                envio["CStat"] = "103";
                envio["XMotivo"] = "Lote recebido com sucesso";
                envio["nRec"] = nRec;
                envio["tMed"] = "1";
                var retorno = resposta["Retorno"];
                retorno["Versao"] = "4.00";
                retorno["tpAmb"] = tpAmb;
                retorno["verAplic"] = Sefaz.VerAplic;
                retorno["CStat"] = "104";
                retorno["XMotivo"] = "Lote processado";
                retorno["cUF"] = envio["cUF"];
                retorno["nRec"] = nRec;
                retorno["ChaveDFe"] = resultados[0]["chNFe"];
                retorno["Protocolo"] = resultados[0]["nProt"];
                retorno["dhRecbto"] = Sefaz.Agora();
            }
            for (var i = 0; i < resultados.Count; i++)
            {
                var r = resultados[i];
                var secao = resposta["NFe" + r["chNFe"]];
                secao["tpAmb"] = tpAmb;
                secao["chDFe"] = r["chNFe"];
                secao["cStat"] = r["cStat"];
                secao["xMotivo"] = r["xMotivo"];
                secao["nProt"] = r["nProt"];
                secao["dhRecbto"] = r["dhRecbto"];
                secao["digVal"] = r["digVal"];
                if (r["cStat"] != "100") continue;
                Notas[i] = r["XML"];
                secao["Arquivo"] = GravarNFe(Notas[i]);
                if (imprimir) Impressora.Imprimir("DANFE-" + r["chNFe"], Danfe.Texto(Notas[i], ConfigLerValor(ACBrSessao.DANFE, "PathLogo")));
            }
            return new EnviarNFeResposta(resposta);
        }

        public ReciboNFeResposta ConsultarRecibo(string aRecibo)
        {
            var cabecalho = Sefaz.ConsultarRecibo(aRecibo, out var resultados);
            var resposta = new ACBrIniFile();
            var retorno = resposta["Retorno"];
            retorno["Versao"] = "4.00";
            retorno["tpAmb"] = AmbienteNFe;
            retorno["verAplic"] = Sefaz.VerAplic;
            retorno["CStat"] = cabecalho["cStat"];
            retorno["XMotivo"] = cabecalho["xMotivo"];
            retorno["cUF"] = cabecalho["cUF"];
            retorno["nRec"] = cabecalho["nRec"];
            retorno["dhRecbto"] = cabecalho["dhRecbto"];
            foreach (var r in resultados)
            {
                var secao = resposta["NFe" + r["chNFe"]];
                secao["chDFe"] = r["chNFe"];
                secao["cStat"] = r["cStat"];
                secao["xMotivo"] = r["xMotivo"];
                secao["nProt"] = r["nProt"];
                secao["dhRecbto"] = r["dhRecbto"];
                secao["XML"] = r["XML"];
                var carregada = Notas.FindIndex(x => new DocumentoNFe(x).Chave == r["chNFe"]);
                if (r["cStat"] != "100" || carregada < 0) continue;
                Notas[carregada] = r["XML"];
                secao["Arquivo"] = GravarNFe(r["XML"]);
            }
            return new ReciboNFeResposta(resposta);
        }

        /// <summary>
        /// In this stub AExtrairEventos is ignored and the answer holds only the [Consulta]
        /// section, whereas ACBrLib, when it is true, also extracts the events returned with the
        /// query.
        /// </summary>
        public ConsultaNFeResposta Consultar(string eChaveOuNFe, bool AExtrairEventos = false)
        {
            var texto = Conteudo(eChaveOuNFe, '<');
            var chave = texto.StartsWith("<") ? new DocumentoNFe(texto).Chave
                : texto == "" && Notas.Count > 0 ? new DocumentoNFe(Notas[0]).Chave : texto;
            var r = Sefaz.Consultar(chave);
            var resposta = new ACBrIniFile();
            var consulta = resposta["Consulta"];
            consulta["Versao"] = "4.00";
            consulta["tpAmb"] = AmbienteNFe;
            consulta["VerAplic"] = Sefaz.VerAplic;
            consulta["CStat"] = r["cStat"];
            consulta["XMotivo"] = r["xMotivo"];
            consulta["cUF"] = r["cUF"];
            consulta["ChNFe"] = r["chNFe"];
            consulta["DhRecbto"] = r["dhRecbto"];
            consulta["NProt"] = r["nProt"];
            return new ConsultaNFeResposta(resposta);
        }

        public StatusServicoResposta StatusServico()
        {
            var r = Sefaz.Status(DocumentoNFe.CodigoUF(Config(ACBrSessao.DFe, "UF", "SP")) ?? "35", AmbienteNFe);
            var resposta = new ACBrIniFile();
            var status = resposta["Status"];
            status["Versao"] = "4.00";
            status["tpAmb"] = r["tpAmb"];
            status["VerAplic"] = r["verAplic"];
            status["CStat"] = r["cStat"];
            status["XMotivo"] = r["xMotivo"];
            status["CUF"] = r["cUF"];
            status["DhRecbto"] = r["dhRecbto"];
            status["TMed"] = r["tMed"];
            return new StatusServicoResposta(resposta);
        }

        public CancelamentoNFeResposta Cancelar(string eChave, string eJustificativa, string eCNPJ, int aLote = 1)
        {
            var chave = DocumentoNFe.Digitos(eChave);
            var autor = DocumentoNFe.Digitos(eCNPJ);
            var evento = new ACBrIniSection("EVENTO001")
            {
                ["cOrgao"] = chave.Length >= 2 ? chave.Substring(0, 2) : "",
                ["tpAmb"] = AmbienteNFe,
                ["CNPJ"] = autor != "" ? autor : chave.Length == 44 ? chave.Substring(6, 14) : "",
                ["chNFe"] = chave,
                ["dhEvento"] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
                ["tpEvento"] = "110111",
                ["nSeqEvento"] = "1",
                ["versaoEvento"] = "1.00",
                ["xJust"] = eJustificativa ?? ""
            };
            var resposta = new ACBrIniFile();
            var cancelamento = resposta["Cancelamento"];
            cancelamento["Versao"] = "1.00";
            cancelamento["tpAmb"] = AmbienteNFe;
            cancelamento["VerAplic"] = Sefaz.VerAplic;
            cancelamento["idLote"] = aLote.ToString();
            var r = Sefaz.Evento(evento)[0];
            foreach (var par in r) cancelamento[par.Key] = par.Value;
            if (r["CStat"] == "135") cancelamento["Arquivo"] = GravarEvento(r, evento["CNPJ"]);
            return new CancelamentoNFeResposta(resposta);
        }

        public EventoNFeResposta EnviarEvento(int aLote)
        {
            var eventos = Eventos.SelectMany(ini => ini.Where(s => s.Name.StartsWith("EVENTO", StringComparison.OrdinalIgnoreCase))).ToList();
            if (eventos.Count == 0) throw new Exception("Nenhum evento carregado");
            var resposta = new ACBrIniFile();
            var lote = resposta["Evento"];
            lote["Versao"] = "1.00";
            lote["idLote"] = aLote.ToString();
            lote["tpAmb"] = AmbienteNFe;
            lote["VerAplic"] = Sefaz.VerAplic;
            lote["cOrgao"] = eventos[0]["cOrgao"];
            lote["CStat"] = "128";
            lote["XMotivo"] = "Lote de Evento Processado";
            for (var i = 0; i < eventos.Count; i++)
            {
                var evento = new ACBrIniSection(eventos[i].Name);
                foreach (var par in eventos[i]) evento[par.Key] = par.Value;
                if (evento["tpAmb"] == "") evento["tpAmb"] = AmbienteNFe;
                var r = Sefaz.Evento(evento)[0];
                var secao = resposta["Evento" + (i + 1).ToString("000")];
                foreach (var par in r) secao[par.Key] = par.Value;
                if (r["CStat"] == "135" && r["XML"] != "")
                    secao["Arquivo"] = GravarEvento(r, DocumentoNFe.Digitos(evento["CNPJ"] != "" ? evento["CNPJ"] : evento["CPF"]));
            }
            return new EventoNFeResposta(resposta);
        }

        /// <summary>
        /// In this stub cImpressora, cProtocolo, bMostrarPreview and cMarcaDagua are ignored, and
        /// each note is rendered as text and handed to Impressora. ACBrLib uses these arguments to
        /// choose the printer, the protocol shown, the preview and the watermark of the DANFE it
        /// prints.
        /// </summary>
        public void Imprimir(string cImpressora = "", int nNumCopias = 1, string cProtocolo = "", bool? bMostrarPreview = null, bool? cMarcaDagua = null)
        {
            if (Notas.Count == 0) throw new Exception("Nenhuma NF-e carregada");
            var logo = ConfigLerValor(ACBrSessao.DANFE, "PathLogo");
            foreach (var xml in Notas)
            {
                var texto = Danfe.Texto(xml, logo);
                for (var copia = 0; copia < Math.Max(1, nNumCopias); copia++)
                    Impressora.Imprimir("DANFE-" + new DocumentoNFe(xml).Chave, texto);
            }
        }

        // Com dois argumentos, a NF-e e o evento; com um, o documento sozinho (uma inutilizacao).
        public void ImprimirEvento(string eArquivoXmlNFe, string eArquivoXmlEvento = "")
        {
            var nfe = Conteudo(eArquivoXmlNFe, '<');
            var evento = Conteudo(eArquivoXmlEvento, '<');
            if (evento == "") { evento = nfe; nfe = ""; }
            if (evento == "") throw new Exception("Nenhum evento para imprimir");
            var id = Regex.Match(evento, "Id=\"(?:ID)?([^\"]*)\"").Groups[1].Value;
            Impressora.Imprimir("EVENTO-" + id, Danfe.TextoEvento(nfe, evento));
        }

        public override void Dispose()
        {
            Notas.Clear();
            Eventos.Clear();
            base.Dispose();
        }
    }
}
