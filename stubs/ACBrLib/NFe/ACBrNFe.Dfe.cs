// Stand-in for ACBrLib's NF-e number voiding, DF-e distribution, e-mail and PDF export (ACBrLib.NFe.ACBrNFe:
// Inutilizar, DistribuicaoDFePorUltNSU / PorNSU / PorChave, EnviarEmail, ImprimirPDF), written for this project from
// its callers only (src/ACBrConfig/UteisNFeAcbr.cs). SEFAZ's side is in Sefaz.Dfe.cs; the e-mail goes out
// for real through Mail/Smtp.cs; the PDF is a small real PDF 1.4 page holding the DANFE's text lines (Danfe.Texto).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using ACBrLib.Core;
using ACBrLib.Mail;

namespace ACBrLib.NFe
{
    public class InutilizacaoNFeResposta : RespostaBase
    {
        internal InutilizacaoNFeResposta(ACBrIniFile ini) : base(ini.ToString()) { }
    }

    public class DistribuicaoDFeResposta : RespostaBase
    {
        internal DistribuicaoDFeResposta(ACBrIniFile ini) : base(ini.ToString()) { }
    }

    public partial class ACBrNFe
    {
        // SEFAZ answers in [0] (CStat, XMotivo, nProt, XML...); on 135 the procInutNFe is saved under the NFe session's
        // PathInu, separated as PathNFe is (\<CNPJ>\NFe|NFCe), as <Id>-procInutNFe.xml.
        public InutilizacaoNFeResposta Inutilizar(string cnpj, string justificativa, int ano, int modelo, int serie, int numeroInicial, int numeroFinal)
        {
            var ini = Sefaz.Inutilizar(cnpj, justificativa, ano, modelo, serie, numeroInicial, numeroFinal, Config(ACBrSessao.DFe, "UF", ""), AmbienteNFe);
            var r = ini[0];
            if (r["CStat"] == "135")
                r["NomeArquivo"] = GravarArquivo(PastaDocumentos("PathInu", "XML_INUT\\NFe\\", r["CNPJ"], modelo.ToString()), r["Id"] + "-procInutNFe.xml", r["XML"]);
            return new InutilizacaoNFeResposta(ini);
        }

        // The national environment answers whatever the UF of the author: acUFAutor is not used.
        public DistribuicaoDFeResposta DistribuicaoDFePorUltNSU(int acUFAutor, string eCnpjcpf, string eultNsu) =>
            new DistribuicaoDFeResposta(Sefaz.DistribuicaoPorUltNSU(eCnpjcpf, eultNsu));

        public DistribuicaoDFeResposta DistribuicaoDFePorNSU(int acUFAutor, string eCnpjcpf, string eNSU) =>
            new DistribuicaoDFeResposta(Sefaz.DistribuicaoPorNSU(eCnpjcpf, eNSU));

        public DistribuicaoDFeResposta DistribuicaoDFePorChave(int acUFAutor, string eCnpjcpf, string echNFe) =>
            new DistribuicaoDFeResposta(Sefaz.DistribuicaoPorChave(eCnpjcpf, echNFe));

        // eXmlNFe: the note's XML text (starts with '<') or the path of its file. Attaches the XML (<key>-nfe.xml) and,
        // with enviaPDF, the DANFE PDF; ePara may list several addresses separated by ';'. Throws when not sent.
        public void EnviarEmail(string ePara, string eXmlNFe, bool enviaPDF, string eAssunto, string eMensagem)
        {
            var xml = Conteudo(eXmlNFe, '<');
            if (!xml.StartsWith("<")) throw new FileNotFoundException("Arquivo XML da NF-e não encontrado: " + eXmlNFe, eXmlNFe);
            var nome = new DocumentoNFe(xml).Chave + "-nfe.xml";
            using (var mensagem = new MailMessage { Subject = eAssunto ?? "", Body = eMensagem ?? "" })
            {
                foreach (var para in (ePara ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    mensagem.To.Add(new MailAddress(para.Trim()));
                mensagem.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(xml)), nome, "application/xml"));
                if (enviaPDF)
                {
                    var pdf = GerarPdf(xml);
                    mensagem.Attachments.Add(new Attachment(new MemoryStream(File.ReadAllBytes(pdf)), Path.GetFileName(pdf), "application/pdf"));
                }
                Smtp.Enviar(this, mensagem);
            }
        }

        // One PDF per loaded note, <key>-nfe.pdf in the DANFE session's PathPDF (else <program folder>\PDF).
        public void ImprimirPDF()
        {
            if (Notas.Count == 0) throw new InvalidOperationException("Nenhuma NF-e carregada para gerar o PDF.");
            foreach (var xml in Notas) GerarPdf(xml);
        }

        private string GerarPdf(string xml)
        {
            var pasta = ConfigPasta(ACBrSessao.DANFE, "PathPDF", "PDF");
            Directory.CreateDirectory(pasta);
            var arquivo = Path.Combine(pasta, new DocumentoNFe(xml).Chave + "-nfe.pdf");
            PdfTexto.Gravar(arquivo, Danfe.Texto(xml, Config(ACBrSessao.DANFE, "PathLogo", "")).Replace("\r", "").TrimEnd('\n').Split('\n'));
            return arquivo;
        }
    }

    // A minimal PDF 1.4: one A4 page, Helvetica (WinAnsiEncoding), one text line per line given.
    internal static class PdfTexto
    {
        internal static void Gravar(string arquivo, IList<string> linhas)
        {
            var tamanho = Math.Min(9.0, 780.0 / Math.Max(1, linhas.Count) / 1.2);
            var conteudo = new StringBuilder(string.Format(CultureInfo.InvariantCulture, "BT /F1 {0:0.##} Tf {1:0.##} TL 36 806 Td\n", tamanho, tamanho * 1.2));
            foreach (var linha in linhas)
            {
                conteudo.Append('(');
                foreach (var c in linha)
                    conteudo.Append(c == '(' || c == ')' || c == '\\' ? "\\" + c : c < 32 ? " " : c > 255 ? "?" : c.ToString());
                conteudo.Append(") Tj T*\n");
            }
            conteudo.Append("ET");
            var bytesConteudo = Latin1(conteudo.ToString());
            var objetos = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                null
            };
            using (var pdf = new MemoryStream())
            {
                void Escrever(string s) { var b = Latin1(s); pdf.Write(b, 0, b.Length); }
                Escrever("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
                var posicoes = new List<long>();
                for (var i = 0; i < objetos.Length; i++)
                {
                    posicoes.Add(pdf.Position);
                    if (objetos[i] != null) Escrever($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
                    else
                    {
                        Escrever($"{i + 1} 0 obj\n<< /Length {bytesConteudo.Length} >>\nstream\n");
                        pdf.Write(bytesConteudo, 0, bytesConteudo.Length);
                        Escrever("\nendstream\nendobj\n");
                    }
                }
                var xref = pdf.Position;
                Escrever($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
                foreach (var p in posicoes) Escrever($"{p:0000000000} 00000 n \n");
                Escrever($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
                File.WriteAllBytes(arquivo, pdf.ToArray());
            }
        }

        private static byte[] Latin1(string s) => s.Select(c => (byte)(c > 255 ? '?' : c)).ToArray();
    }
}
