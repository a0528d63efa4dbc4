/*
 * Tests UteisNFeAcbr across several areas: writing ACBrLib.ini, exporting the DANFE to PDF with or
 * without the logo, voiding number ranges, sending mail to a loopback SMTP stub, and distribution
 * and recipient manifestation of notes. NFeAutorizada supplies a freshly authorized model 55 note,
 * key and XML, for the tests that need a real document. Tests that change static
 * ConfiguracaoSistema settings set them back afterwards. Mensagens captures the message text so it
 * can be checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ACBrLib.Core;
using POJOS;
using UTEIS;
using Xunit;

namespace ACBrConfig.Tests
{
    [Collection("ERP")]
    public class UteisNFeAcbrTests
    {
        /// <summary>
        /// This counter starts at 700, apart from the 100 and 500 ranges used by the other classes.
        /// </summary>
        private static int numero = 700;

        public UteisNFeAcbrTests() { Ambiente.Cultura(); Dados.LogaEmpresa(Ambiente.CnpjA); }

        private static (string chave, string xml) NFeAutorizada()
        {
            int id = Dados.Nota("55", ++numero, new object[] { 3, 18m, 0m });
            Assert.True(NFeTests.Transmitir(new TransmissaoACBr(), id, "NFE"));
            return (NFeTests.Coluna(id, "chave_nfe"), NFeTests.Coluna(id, "xml"));
        }

        [Fact]
        public void ConfiguracaoValeParaTodasAsBibliotecasEOLogoParaODanfe()
        {
            // The inserted bank account feeds the boleto sections of the INI once
            // ContaBancariaIdBoleto points at it. The setting is set back to 0 after the second
            // load.
            int conta = Dados.Inserir("INSERT INTO conta_bancaria (codbanco, agencia, digito_agencia, numero_conta, digito_conta, codigo_cedente, digito_cedente, convenio, variacao_carteira, caminho_remessa, caminho_retorno) " +
                                      "VALUES ('756', '3069', '0', '12345', '6', '98765', '4', '', '', '/tmp/rem', '/tmp/ret')");
            ConfiguracaoSistema.ContaBancariaIdBoleto = conta;
            // An empty retry count makes CarregaConfig show a message. With "5" it goes on to
            // write ACBrLib.ini, which is read back below.
            ConfiguracaoSistema.acbr_tentativas_nfe = "";
            using (var caixa = new Mensagens())
            {
                new UteisNFeAcbr().CarregaConfig();
                Assert.NotEqual("", caixa.Texto);
            }
            ConfiguracaoSistema.acbr_tentativas_nfe = "5";
            new UteisNFeAcbr().CarregaConfig();
            ConfiguracaoSistema.ContaBancariaIdBoleto = 0;
            ACBrIniFile config = ACBrIniFile.Parse(File.ReadAllText(Ambiente.Arquivo("ACBrLib.ini")));
            // The written paths end in backslash-separated folder names.
            Assert.EndsWith("XML_VENDAS\\NFe\\", config["NFe"]["PathNFe"]);
            Assert.EndsWith("XML_VENDAS\\CTe\\", config["CTe"]["PathCTe"]);
            Assert.EndsWith("XML_VENDAS\\MDFe\\", config["MDFe"]["PathMDFe"]);
            // CodigoCedente joins codigo_cedente 98765 and digito_cedente 4 into 987654.
            // DirArqRemessa comes from caminho_remessa, and bank 756 is expected as IndiceACBr 9.
            Assert.Equal("987654", config["Cedente"]["CodigoCedente"]);
            Assert.Equal("/tmp/rem", config["BoletoRemessa"]["DirArqRemessa"]);
            Assert.Equal("9", config["Banco"]["IndiceACBr"]);

            var (chave, xml) = NFeAutorizada();
            var uteis = new UteisNFeAcbr();
            // With true, the logo file name must appear in the exported PDF; with false, it must
            // not. Both exports overwrite the same PDF/<chave>-nfe.pdf, and ISO-8859-1 maps each
            // byte to one char so the PDF can be searched as text.
            ConfigRetaguarda.caminhoLogoEmpresa = "/srv/erp/logo-empresa.png";
            uteis.CarregaConfigLogo(true);
            uteis.ExportarPDF(xml);
            Assert.Contains("logo-empresa.png", File.ReadAllText(Ambiente.Arquivo($"PDF/{chave}-nfe.pdf"), Encoding.GetEncoding("ISO-8859-1")));
            uteis.CarregaConfigLogo(false);
            uteis.ExportarPDF(xml);
            Assert.DoesNotContain("logo-empresa.png", File.ReadAllText(Ambiente.Arquivo($"PDF/{chave}-nfe.pdf"), Encoding.GetEncoding("ISO-8859-1")));
        }

        [Fact]
        public void ExportaODanfeEmPdf()
        {
            var (chave, xml) = NFeAutorizada();
            new UteisNFeAcbr().ExportarPDF(xml);
            string pdf = File.ReadAllText(Ambiente.Arquivo($"PDF/{chave}-nfe.pdf"), Encoding.GetEncoding("ISO-8859-1"));
            Assert.StartsWith("%PDF-", pdf);
            // Spaces are removed before searching for the first 20 key digits, because the key may
            // be printed in groups.
            Assert.Contains(chave.Substring(0, 20), pdf.Replace(" ", ""));
        }

        [Fact]
        public void InutilizacaoDeNumeracao()
        {
            var uteis = new UteisNFeAcbr();
            string ano = DateTime.Today.ToString("yy");
            using (var caixa = new Mensagens())
            {
                // Voiding 50–52 in series 2 returns 135, shows it in the message, and leaves an
                // XML somewhere under XML_INUT.
                Assert.Equal("135", uteis.InutilizarNfe("Numeração pulada por falha no sistema", ano, "2", "50", "52", "55"));
                Assert.Contains("135", caixa.Texto);
            }
            Assert.NotEmpty(Directory.GetFiles(Ambiente.Arquivo("XML_INUT"), "*.xml", SearchOption.AllDirectories));
            using (var caixa = new Mensagens())
            {
                // Every call here must fail: 52–53 overlaps the range just voided, "Curta" is a
                // too-short justification, 70–69 is an inverted range, and the last call covers a
                // number already authorized in series 1.
                Assert.NotEqual("135", uteis.InutilizarNfe("Numeração pulada por falha no sistema", ano, "2", "52", "53", "55"));
                Assert.NotEqual("135", uteis.InutilizarNfe("Curta", ano, "2", "60", "61", "55"));
                Assert.NotEqual("135", uteis.InutilizarNfe("Numeração pulada por falha no sistema", ano, "2", "70", "69", "55"));
                var (chave, _) = NFeAutorizada();
                // Substring(25, 9) is the 9-digit number inside the key. Converting it to int
                // drops the leading zeros, so 000000701 becomes "701".
                string numeroAutorizado = Convert.ToInt32(chave.Substring(25, 9)).ToString();
                Assert.NotEqual("135", uteis.InutilizarNfe("Numeração pulada por falha no sistema", ano, "1", numeroAutorizado, numeroAutorizado, "55"));
            }
        }

        [Fact]
        public void EnvioDeEmailPeloServidorConfigurado()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint into
            // PortaEmail.
            var servidor = new TcpListener(IPAddress.Loopback, 0);
            servidor.Start();
            string recebido = "";
            var smtp = new Thread(() =>
            {
                // Serves exactly two sessions, one for each send below. It greets with 220,
                // answers 354 to DATA, collects body lines until a lone ".", replies 221 to QUIT
                // and 250 to every other command.
                for (int conexao = 0; conexao < 2; conexao++)
                    using (TcpClient cliente = servidor.AcceptTcpClient())
                    using (var rede = cliente.GetStream())
                    using (var leitor = new StreamReader(rede))
                    using (var escritor = new StreamWriter(rede) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        escritor.WriteLine("220 teste");
                        string linha;
                        bool dados = false;
                        while ((linha = leitor.ReadLine()) != null)
                        {
                            if (dados) { if (linha == ".") { dados = false; escritor.WriteLine("250 ok"); } else recebido += linha + "\n"; continue; }
                            if (linha.StartsWith("DATA")) { dados = true; escritor.WriteLine("354 envie"); }
                            else if (linha.StartsWith("QUIT")) { escritor.WriteLine("221 tchau"); break; }
                            else escritor.WriteLine("250 ok");
                        }
                    }
            });
            smtp.Start();
            // These settings must be in place before CarregaConfig, so the stub's address and port
            // reach the configuration. The certificate number is cleared again at the end.
            ConfiguracaoSistema.acbr_numero_certificado = "1234";
            ConfiguracaoSistema.ServidorEmail = "127.0.0.1";
            ConfiguracaoSistema.PortaEmail = ((IPEndPoint)servidor.LocalEndpoint).Port.ToString();
            ConfiguracaoSistema.UsuarioEmail = "nfe@exemplo.com.br";
            new UteisNFeAcbr().CarregaConfig();
            var (chave, xml) = NFeAutorizada();

            // The NF-e mail must carry the subject plus the XML and the PDF, both named by the
            // key.
            Assert.True(new UteisNFeAcbr().EnviarEmailACBr(xml, "cliente@exemplo.com.br", "Segue a nota", "NF-e " + chave));
            string anexo = Ambiente.Arquivo("relatorio.txt");
            File.WriteAllText(anexo, "Fechamento de novembro");
            Assert.True(new UteisNFeAcbr().EnviarEmailACBrGeral(anexo, "contador@exemplo.com.br", "Fechamento do mes", "Relatorio mensal"));
            // Waits up to 10 s for both sessions to finish before stopping the listener and
            // reading recebido.
            smtp.Join(10000);
            servidor.Stop();
            Assert.Contains("NF-e " + chave, recebido);
            Assert.Contains(chave + "-nfe.xml", recebido);
            Assert.Contains(chave + "-nfe.pdf", recebido);
            Assert.Contains("contador@exemplo.com.br", recebido);
            Assert.Contains("relatorio.txt", recebido);
            // The 22-byte attachment encodes to 32 Base64 characters, short enough to sit on one
            // body line, so Contains finds the whole string.
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(anexo)), recebido);

            using (var caixa = new Mensagens())
            {
                // An empty attachment path makes the general mail return false and show a message.
                Assert.False(new UteisNFeAcbr().EnviarEmailACBrGeral("", "cliente@exemplo.com.br", "Mensagem", "Assunto"));
                Assert.NotEqual("", caixa.Texto);
            }
            ConfiguracaoSistema.acbr_numero_certificado = "";
        }

        [Fact]
        public void DistribuicaoEManifestacaoDoDestinatario()
        {
            // Two notes are issued while company A is logged in. The login then switches to
            // company B for the distribution queries.
            var chaves = Enumerable.Range(0, 2).Select(i => NFeAutorizada().chave).ToList();
            Dados.LogaEmpresa(Ambiente.CnpjB);
            // ArrayNotas is static and accumulates results, so it is cleared before each query.
            // Only then do the Single checks count just that query's notes.
            UteisNFeAcbr.ArrayNotas.Clear();
            var uteis = new UteisNFeAcbr();

            Assert.NotNull(uteis.DistribuicaoDFe("0", "buscarxml"));
            var notas = UteisNFeAcbr.ArrayNotas.Cast<ManifestacaoNota>().ToList();
            Assert.Contains(notas, n => n.chave_nfe == chaves[1] && n.cpfcnpj_emitente == Ambiente.CnpjA && n.valor_nf == 18m);
            // After the query from NSU 0, the stored ultimo_nsu for empresa_id 2 must be a
            // 15-character, non-zero value.
            string ultimo = Convert.ToString(Dados.Escalar("SELECT ultimo_nsu FROM manifestacao_nota WHERE empresa_id = 2"));
            Assert.Equal(15, ultimo.Length);
            Assert.NotEqual(0, Convert.ToInt32(ultimo));

            UteisNFeAcbr.ArrayNotas.Clear();
            // Querying from that last NSU returns cStat 138 and only chaves[1]. Querying by key
            // returns only chaves[0].
            Assert.Equal("138", uteis.DistribuicaoDFeNSU(ultimo).cStat);
            Assert.Equal(chaves[1], UteisNFeAcbr.ArrayNotas.Cast<ManifestacaoNota>().Single().chave_nfe);
            UteisNFeAcbr.ArrayNotas.Clear();
            Assert.Equal("138", uteis.DistribuicaoDFePorChaveNFe(chaves[0], 0).cStat);
            Assert.Equal(chaves[0], UteisNFeAcbr.ArrayNotas.Cast<ManifestacaoNota>().Single().chave_nfe);

            Assert.Contains(chaves[0], uteis.ManifestacaoNota(210200, chaves[0], "", "").xml_evento);
            using (var caixa = new Mensagens())
            {
                // Repeating the same event on the same key returns null without any message. The
                // short justification and the all-zero-tail key each return null with an "Erro !"
                // message, and splitting on that text and subtracting one counts them as 2.
                Assert.Null(uteis.ManifestacaoNota(210200, chaves[0], "", ""));
                Assert.Equal("", caixa.Texto);
                Assert.Null(uteis.ManifestacaoNota(210240, chaves[1], "curta", ""));
                Assert.Null(uteis.ManifestacaoNota(210210, "35" + new string('0', 42), "", ""));
                Assert.Equal(2, caixa.Texto.Split(new[] { "Erro !" }, StringSplitOptions.None).Length - 1);
            }
            // With a full justification, event 210240 on chaves[1] now returns a result.
            Assert.NotNull(uteis.ManifestacaoNota(210240, chaves[1], "Operação não realizada com o fornecedor", ""));
        }
    }
}
