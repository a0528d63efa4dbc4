/*
 * Runs SAT CF-e sales (model 59, tipo "SAT") through the same Transmitir path as the NF-e tests.
 * It checks the stored coupon, the extract printed on sale, cancellation, service status, and the
 * taxes and payment codes written into the CF-e XML. Vender builds and transmits the standard sale
 * and returns the TransmissaoACBr, id and key that each test continues from. The one test that
 * changes the static TipoEmpresa sets it back to "0" right after its transmit.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using POJOS;
using Xunit;

namespace ACBrConfig.Tests
{
    [Collection("ERP")]
    public class SatTests
    {
        /// <summary>
        /// This class's counter starts at 500, which keeps its note numbers apart from the 100 and
        /// 700 ranges of the other classes.
        /// </summary>
        private static int numero = 500;

        public SatTests() { Ambiente.Cultura(); Dados.LogaEmpresa(Ambiente.CnpjA); }

        // Venda de dois itens (18,00) em dinheiro (10,00 com 2,00 de troco) e cartao (10,00).
        private static (TransmissaoACBr t, int id, string chave) Vender()
        {
            // Two payment rows: type 1 for 10,00 with 2,00 change, and type 4 for 10,00.
            int id = Dados.Nota("59", ++numero, new object[] { 1, 10m, 2m }, new object[] { 4, 10m, 0m });
            var t = new TransmissaoACBr();
            Assert.True(NFeTests.Transmitir(t, id, "SAT"));
            return (t, id, NFeTests.Coluna(id, "chave_nfe"));
        }

        [Fact]
        public void VendaSatGravaOCupomEImprimeOExtrato()
        {
            int impressos = Ambiente.Impressos();
            var (t, id, chave) = Vender();

            Assert.Matches("^35[0-9]{42}$", chave);
            Assert.Equal("59", chave.Substring(20, 2));
            Assert.Equal("100", NFeTests.Coluna(id, "status_sefaz"));
            Assert.Equal(t.XMLAutorizado, NFeTests.Coluna(id, "xml"));
            Assert.Contains("CFe" + chave, t.XMLAutorizado);
            // The sale itself prints the extract once, with no separate print call.
            Assert.Equal(impressos + 1, Ambiente.Impressos());
        }

        [Fact]
        public void CancelamentoDoCupom()
        {
            var (_, _, chave) = Vender();
            var t = new TransmissaoACBr();
            RetornoEventArgs evento = null;
            t.OnRetornoReceived += (s, e) => evento = e;
            int impressos = Ambiente.Impressos();

            Assert.True(t.CancelarSAT(chave));
            Assert.True(evento.Sucesso);
            Assert.Contains("CFe" + chave, t.XMLAutorizado);
            Assert.Equal(impressos + 1, Ambiente.Impressos());
            using (var caixa = new Mensagens())
            {
                // A well-formed but unknown key (35 followed by 42 nines) is refused: the call
                // returns false and "Erro na emissão do SAT" appears in the captured text.
                Assert.False(t.CancelarSAT("35" + new string('9', 42)));
                Assert.Contains("Erro na emissão do SAT", caixa.Texto);
            }
        }

        [Fact]
        public void StatusEImpressaoDoExtrato()
        {
            var (_, id, _) = Vender();
            var t = new TransmissaoACBr();
            using (var caixa = new Mensagens())
            {
                // The service status is only reported through a message, so it is read from the
                // captured text.
                t.ConsultaStatusServicoSAT();
                Assert.Contains("SAT-CFe em operação !", caixa.Texto);
            }
            int impressos = Ambiente.Impressos();
            t.ImprimeDanfeSAT(NFeTests.Coluna(id, "xml"), 1);
            Assert.Equal(impressos + 1, Ambiente.Impressos());
            using (var caixa = new Mensagens())
            {
                t.ImprimeDanfeSAT("", 1);
                Assert.Contains("não possui XML", caixa.Texto);
            }
        }

        // Regras do INI do CF-e: ICMS/PIS/COFINS por regime, codigos dos meios de pagamento e o ajuste do primeiro pagamento.
        [Fact]
        public void ImpostosPorRegimeEMeiosDePagamento()
        {
            var (_, id, _) = Vender();
            XElement cfe = XElement.Parse(NFeTests.Coluna(id, "xml"));
            XElement icms = cfe.Descendants("ICMS").First();
            Assert.Equal("00", (string)icms.Element("CST"));
            // The CF-e XML uses a dot as decimal separator, unlike the comma in the INI tests.
            Assert.Equal("2.70", (string)icms.Element("vICMS"));
            Assert.Equal("0.25", (string)cfe.Descendants("vPIS").First());
            // Payment type 1 becomes cMP 01 and type 4 becomes 03. Both vMP stay 10.00 because the
            // 2.00 in vTroco already brings the net to 18.00.
            Assert.Equal(new[] { "01", "03" }, cfe.Descendants("cMP").Select(e => e.Value));
            Assert.Equal(new[] { "10.00", "10.00" }, cfe.Descendants("vMP").Select(e => e.Value));
            Assert.Equal("2.00", (string)cfe.Descendants("vTroco").Single());

            ConfiguracaoSistema.TipoEmpresa = "2";
            // Same payments but without change, so 10 + 10 = 20. The first vMP is cut to 8.00 to
            // reach 18.00, and the Simples ICMS group carries CSOSN 102 with no vICMS.
            int simples = Dados.Nota("59", ++numero, new object[] { 1, 10m, 0m }, new object[] { 4, 10m, 0m });
            Assert.True(NFeTests.Transmitir(new TransmissaoACBr(), simples, "SAT"));
            ConfiguracaoSistema.TipoEmpresa = "0";
            cfe = XElement.Parse(NFeTests.Coluna(simples, "xml"));
            Assert.Equal("102", (string)cfe.Descendants("CSOSN").First());
            Assert.Empty(cfe.Descendants("vICMS").Where(e => e.Parent.Name == "ICMS"));
            Assert.Equal(new[] { "8.00", "10.00" }, cfe.Descendants("vMP").Select(e => e.Value));

            // item com ICMS ST (060): o COFINS leva o mesmo CST de PIS/COFINS do item
            int st = Dados.Nota("59", ++numero, new object[] { 1, 18m, 0m });
            // The item gets CST 060 and PIS/COFINS code 06, and the COFINS group must carry that
            // same 06.
            Dados.Escalar("UPDATE nf_saida_itens SET cst = '060', cst_pis_cofins = '06' WHERE nf_saida_id = @p0", st);
            Assert.True(NFeTests.Transmitir(new TransmissaoACBr(), st, "SAT"));
            cfe = XElement.Parse(NFeTests.Coluna(st, "xml"));
            Assert.Equal("06", (string)cfe.Descendants("COFINS").First().Element("CST"));
        }
    }
}
