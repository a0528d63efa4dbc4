/*
 * Exercises TransmissaoACBr end to end. Each test builds a sale with Dados.Nota (model, next
 * number, payment rows of type, amount and change), transmits it through Transmitir the same way
 * the ERP screen does, then reads nf_saida columns back through Coluna and checks the files
 * written under Ambiente. The static numero counter is advanced by the note helpers so each note
 * gets a fresh number, and one test reuses the last value on purpose. The constructor logs into
 * company A and sets TpEmis to "1" before every test, so a test that switches to "9" does not
 * carry contingency into the next one.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using ACBrLib.Core;
using DAO;
using DB;
using POJOS;
using UTEIS;
using Xunit;

namespace ACBrConfig.Tests
{
    /// <summary>
    /// xUnit never runs tests of the same collection at the same time, so the shared database,
    /// static counters and static configuration are touched by one test at a time across all "ERP"
    /// classes.
    /// </summary>
    [Collection("ERP")]
    public class NFeTests
    {
        /// <summary>
        /// Starts at 100, while SatTests and UteisNFeAcbrTests start their own counters at 500 and
        /// 700, keeping the note numbers of the three classes in separate ranges.
        /// </summary>
        private static int numero = 100;

        public NFeTests() { Ambiente.Cultura(); Dados.LogaEmpresa(Ambiente.CnpjA); ConfigFrenteCaixa.TpEmis = "1"; }

        // Transmite como a tela do ERP: numa transacao que ela confirma depois.
        public static bool Transmitir(TransmissaoACBr t, int id, string tipo, string origem = "", string xmlEnvio = "")
        {
            using (SqlConnection conn = new ConexaoSql().Open())
            {
                SqlTransaction tran = conn.BeginTransaction();
                // The tipo argument selects the flow ("NFCE", "NFE", "SAT", "C" and "CREC" in
                // these tests). origem and xmlEnvio are only filled for "CREC" (receipt and sent
                // XML) and for the "PREVIEW" run.
                bool ok = t.TransmitirACBr(tran, new NfSaidaDAO(conn), new NfSaidaPagamentoDAO(conn), "2", id, Dados.Cliente, "", "", "", tipo, origem, xmlEnvio);
                // The commit runs whatever TransmitirACBr returned, so writes made under tran are
                // kept even when ok is false.
                tran.Commit();
                return ok;
            }
        }

        /// <summary>
        /// The column name is concatenated into the SQL, and only fixed column names from these
        /// tests are passed. Convert.ToString turns a DB NULL into "", which is why unset or
        /// cleared columns compare equal to "".
        /// </summary>
        public static string Coluna(int id, string coluna) => Convert.ToString(Dados.Escalar("SELECT " + coluna + " FROM nf_saida WHERE nf_saida_id = @p0", id));

        /// <summary>
        /// Payment type 1 pays 10,00 with 2,00 change and type 4 pays 10,00, so 18,00 net is paid.
        /// </summary>
        public static int NotaNFCe() => Dados.Nota("65", ++numero, new object[] { 1, 10m, 2m }, new object[] { 4, 10m, 0m });

        public static int NotaNFe()
        {
            // One type-3 payment of 18,00, then a transporter row whose plate the NF-e test later
            // looks for in the XML.
            int id = Dados.Nota("55", ++numero, new object[] { 3, 18m, 0m });
            Dados.Inserir("INSERT INTO nf_saida_transportador (nf_saida_id, transportador_id, placa, uf_placa, esp, qvol, marca, vol, peso_liquido, peso_bruto) VALUES (@p0, @p1, 'ABC1D23', 'SP', 'CAIXA', 2, 'EXEMPLO', '1', 12.5, 13)", id, Dados.Transportador);
            // Two receivables of 9,00 each, due in 30 and 60 days and numbered id/30 and id/60.
            // The NF-e test expects the second one to appear as Duplicata002.
            foreach (int dias in new[] { 30, 60 })
                Dados.Inserir("INSERT INTO conta_pagar_receber (empresa_id, pessoa_id, nf_saida_id, tipo_documento_id, numero_documento, data_vencimento, valor) VALUES (1, @p0, @p1, 1, @p2, @p3, 9)",
                    Dados.Cliente, id, id + "/" + dias, DateTime.Today.AddDays(dias));
            return id;
        }

        [Fact]
        public void NFCeAutorizada()
        {
            int id = NotaNFCe();
            var t = new TransmissaoACBr();
            RetornoEventArgs evento = null;
            // The handler keeps the last event raised, so its Sucesso flag can be checked after
            // the transmit returns.
            t.OnRetornoReceived += (s, e) => evento = e;

            Assert.True(Transmitir(t, id, "NFCE"));

            string chave = Coluna(id, "chave_nfe");
            Assert.True(evento.Sucesso);
            // In the 44-digit key, 2 digits of UF code, 4 of year and month, and the 14-digit CNPJ
            // come first, so the 2-digit model sits at positions 20–21.
            Assert.Matches("^35[0-9]{42}$", chave);
            Assert.Equal("65", chave.Substring(20, 2));
            Assert.Equal("100", Coluna(id, "status_sefaz"));
            Assert.NotEqual("", Coluna(id, "protocolo"));
            Assert.Contains("NFe" + chave, Coluna(id, "xml_envio"));
            Assert.Contains("Autorizado o uso da NF-e", t.XMLAutorizado);
            Assert.Equal(t.XMLAutorizado, Coluna(id, "xml"));
            Assert.Equal(DateTime.Today, Convert.ToDateTime(Coluna(id, "data_emissao")).Date);
            // The authorized XML must be identical in the event result, the xml column and the
            // file saved under the key name in the NFCe folder.
            Assert.Equal(t.XMLAutorizado, File.ReadAllText(Ambiente.Arquivo($"XML_VENDAS/NFe/{Ambiente.CnpjA}/NFCe/{chave}-nfe.xml")));
            // um cliente com dois enderecos: a busca pela chave acha a nota uma vez so
            Dados.Inserir("INSERT INTO pessoa_endereco (pessoa_id, logradouro, numero, codibge, cep, estado) VALUES (@p0, 'Rua da Entrega', '5', '3550308', '01002000', 'SP')", Dados.Cliente);
            // Assert.Single fails on zero rows and on two rows, so it checks both that the key
            // lookup finds the note and that the second address does not duplicate it.
            using (SqlConnection conn = new ConexaoSql().Open())
                Assert.Single(new NfSaidaDAO(conn).ConsultaNf_chavenfe(chave));
        }

        [Fact]
        public void NFeAutorizadaComDestinatarioTransporteEFatura()
        {
            int id = NotaNFe();
            var t = new TransmissaoACBr();

            Assert.True(Transmitir(t, id, "NFE"));

            string chave = Coluna(id, "chave_nfe");
            Assert.Equal("55", chave.Substring(20, 2));
            // Unlike the NFC-e flow, the NF-e flow also stores a receipt (recibo) next to the
            // protocol.
            Assert.NotEqual("", Coluna(id, "recibo"));
            Assert.NotEqual("", Coluna(id, "protocolo"));
            Assert.Equal("100", Coluna(id, "status_sefaz"));
            string xml = Coluna(id, "xml");
            // The authorized XML must carry company B's CNPJ, the fixed CNPJ 11444777000161, the
            // plate inserted by NotaNFe and the second installment.
            Assert.Contains(Ambiente.CnpjB, xml);
            Assert.Contains("11444777000161", xml);
            Assert.Contains("ABC1D23", xml);
            Assert.Contains("Duplicata002", xml);
        }

        [Fact]
        public void ContingenciaGuardaOXmlSemEnviar()
        {
            // With TpEmis "9" the transmit still returns true. It puts the XML in xml_envio and
            // sets status_sefaz to "1", but leaves chave_nfe empty.
            ConfigFrenteCaixa.TpEmis = "9";
            int id = NotaNFCe();
            var t = new TransmissaoACBr();
            Assert.True(Transmitir(t, id, "NFCE"));
            Assert.Equal("1", Coluna(id, "status_sefaz"));
            Assert.Equal("", Coluna(id, "chave_nfe"));
            Assert.Equal(t.XMLAutorizado, Coluna(id, "xml_envio"));

            // TpEmis is static and must be restored before the next note. With origem "PREVIEW"
            // the XML is built into xml_envio, but status_sefaz stays empty.
            ConfigFrenteCaixa.TpEmis = "1";
            int previa = NotaNFCe();
            Assert.True(Transmitir(new TransmissaoACBr(), previa, "NFCE", "PREVIEW"));
            Assert.NotEqual("", Coluna(previa, "xml_envio"));
            Assert.Equal("", Coluna(previa, "status_sefaz"));
        }

        [Fact]
        public void NumeroJaAutorizadoComOutraChaveFicaRegistradoNaNota()
        {
            int primeira = NotaNFCe();
            Assert.True(Transmitir(new TransmissaoACBr(), primeira, "NFCE"));
            // Reuses numero without incrementing, so this note has the same model and number as
            // the first one but a different item value.
            int segunda = Dados.Nota("65", numero, new object[] { 1, 18m, 0m });

            // Tipo "C" still returns true. The code 539 ends up in observacao_sefaz, and the key
            // already authorized for that number is copied into the second note.
            Assert.True(Transmitir(new TransmissaoACBr(), segunda, "C"));

            Assert.Contains("539", Coluna(segunda, "observacao_sefaz"));
            Assert.Equal(Coluna(primeira, "chave_nfe"), Coluna(segunda, "chave_nfe"));
        }

        [Fact]
        public void ConsultaDoReciboGravaChaveEProtocolo()
        {
            int id = NotaNFe();
            Assert.True(Transmitir(new TransmissaoACBr(), id, "NFE"));
            string recibo = Coluna(id, "recibo");
            // Clears exactly what the receipt query has to restore. Dados.Escalar is only used
            // here to run the UPDATE.
            Dados.Escalar("UPDATE nf_saida SET chave_nfe = NULL, protocolo = NULL, xml = NULL WHERE nf_saida_id = @p0", id);

            var t = new TransmissaoACBr();
            // "CREC" receives the receipt as origem and the previously sent XML as xmlEnvio, and
            // must refill the key, the protocol and the authorized XML.
            Assert.True(Transmitir(t, id, "CREC", recibo, Coluna(id, "xml_envio")));

            Assert.Matches("^[0-9]{44}$", Coluna(id, "chave_nfe"));
            Assert.NotEqual("", Coluna(id, "protocolo"));
            Assert.Contains("Autorizado o uso da NF-e", Coluna(id, "xml"));
        }

        [Fact]
        public void CancelamentoDeNFCeEDeNFe()
        {
            foreach (string modelo in new[] { "65", "55" })
            {
                // The same steps run once for model 65 and once for model 55. The tipo passed to
                // Transmitir follows the model.
                int id = modelo == "65" ? NotaNFCe() : NotaNFe();
                Assert.True(Transmitir(new TransmissaoACBr(), id, modelo == "65" ? "NFCE" : "NFE"));
                string chave = Coluna(id, "chave_nfe");
                var t = new TransmissaoACBr();
                int impressos = Ambiente.Impressos();

                DadoNFeRetorno cancelada = t.CancelarNFe(chave, "Cancelamento por erro de digitação", Ambiente.CnpjA, Coluna(id, "xml"), modelo);

                // Cancelling an NFC-e prints once, counted by Ambiente.Impressos, while cancelling
                // an NF-e prints nothing.
                Assert.Equal(impressos + (modelo == "65" ? 1 : 0), Ambiente.Impressos());
                Assert.Equal("135", cancelada.cStat);
                Assert.Contains(chave, cancelada.xml_evento);
                // After the accepted event (cStat 135), the key query answers 101 instead of the
                // 100 seen right after authorization.
                Assert.Equal("101", t.ConsultaChave(chave).cStat);
                // recuperar_xml with true must return text exactly when the cancel produced a
                // non-empty event XML.
                Assert.Equal(cancelada.xml_evento.Length > 0, t.recuperar_xml(modelo, chave, true) != "");
                using (var caixa = new Mensagens())
                {
                    // Mensagens collects the text of the messages shown while it is alive. A
                    // second cancel with an empty XML returns null and reports "Erro no
                    // Cancelamento".
                    Assert.Null(t.CancelarNFe(chave, "Cancelamento por erro de digitação", Ambiente.CnpjA, "", modelo));
                    Assert.Contains("Erro no Cancelamento", caixa.Texto);
                }
            }
        }

        [Fact]
        public void CartaDeCorrecaoEmSequencia()
        {
            int id = NotaNFe();
            Assert.True(Transmitir(new TransmissaoACBr(), id, "NFE"));
            string chave = Coluna(id, "chave_nfe");
            var t = new TransmissaoACBr();

            // The last argument is the correction's sequence number. Event 2 must get its own
            // protocol and carry its own text.
            DadoNFeRetorno primeira = t.CaartaCorrecaoNFe(chave, "Correção do endereço de entrega", 1);
            DadoNFeRetorno segunda = t.CaartaCorrecaoNFe(chave, "Correção do volume transportado", 2);

            Assert.Equal("135", primeira.cStat);
            Assert.Equal("135", segunda.cStat);
            Assert.Contains("Correção do volume transportado", segunda.xml_evento);
            Assert.NotEqual(primeira.protocolo, segunda.protocolo);
        }

        [Fact]
        public void ConsultasDeChaveEStatus()
        {
            int id = NotaNFCe();
            Assert.True(Transmitir(new TransmissaoACBr(), id, "NFCE"));
            var t = new TransmissaoACBr();

            DadoNFeRetorno autorizada = t.ConsultaChave(Coluna(id, "chave_nfe"));
            Assert.Equal("100", autorizada.cStat);
            Assert.Equal(Coluna(id, "protocolo"), autorizada.protocolo);
            // This test leaves TpEmis at "9". The constructor sets it back to "1" for the next
            // NFeTests test.
            ConfigFrenteCaixa.TpEmis = "9";
            int naoEnviada = NotaNFCe();
            Assert.True(Transmitir(new TransmissaoACBr(), naoEnviada, "NFCE"));
            // The unsent note has an empty chave_nfe, so its key is taken from the "NFe" +
            // 44-digit Id inside xml_envio. Querying that key gives 217, and an empty key gives
            // null.
            string chaveNaoEnviada = System.Text.RegularExpressions.Regex.Match(Coluna(naoEnviada, "xml_envio"), "NFe([0-9]{44})").Groups[1].Value;
            Assert.Equal("217", t.ConsultaChave(chaveNaoEnviada).cStat);
            Assert.Null(t.ConsultaChave(""));
            Assert.Contains("Operação", t.ConsultaStatusServicoNFe());
        }

        [Fact]
        public void RecuperaXmlPelaChaveEPeloNumero()
        {
            int id = NotaNFCe();
            Assert.True(Transmitir(new TransmissaoACBr(), id, "NFCE"));
            var t = new TransmissaoACBr();
            string chave = Coluna(id, "chave_nfe");

            // While the file is still at the folder root, the lookup by key returns the same XML
            // as the xml column.
            Assert.Equal(Coluna(id, "xml"), t.recuperar_xml("65", chave, false));
            // o autorizado guardado na pasta do mes; na raiz ficou um XML nao autorizado do mesmo numero, com outra chave
            string pasta = Ambiente.Arquivo($"XML_VENDAS/NFe/{Ambiente.CnpjA}/NFCe/");
            // Moves the authorized file into a "mes" subfolder. It then writes a decoy at the root
            // that keeps the first 34 key digits (through the 9-digit number at 25–33), changes
            // the rest, and holds the unsent XML. The lookup by number and series "1" must still
            // return the authorized key and XML.
            Directory.CreateDirectory(pasta + "mes");
            File.Move(pasta + chave + "-nfe.xml", pasta + "mes/" + chave + "-nfe.xml");
            File.WriteAllText(pasta + chave.Substring(0, 34) + "9000000000-nfe.xml", Coluna(id, "xml_envio"));
            // numero still holds the value NotaNFCe used at the top of this test.
            RetornoRecuperarXml porNumero = t.recuperar_xml_numero_serie("65", numero.ToString(), "1");
            Assert.Equal(chave, porNumero.chaveNfe);
            Assert.Contains("Autorizado o uso da NF-e", porNumero.xml);
        }

        [Fact]
        public void ImprimeDanfeEEvento()
        {
            int id = NotaNFCe();
            Assert.True(Transmitir(new TransmissaoACBr(), id, "NFCE"));
            string chave = Coluna(id, "chave_nfe"), xml = Coluna(id, "xml");
            var t = new TransmissaoACBr();
            int antes = Ambiente.Impressos();

            // Two DANFE prints and one event print must add three to the counter and leave three
            // files named with the key in IMPRESSORA.
            t.ImprimeDanfeNFe(xml, 1, false);
            t.ImprimeDanfeNFe(xml, 2, true);
            t.ImprimeEvento(xml, t.CancelarNFe(chave, "Cancelamento por erro de digitação", Ambiente.CnpjA, xml, "55").xml_evento);

            Assert.Equal(antes + 3, Ambiente.Impressos());
            Assert.Equal(3, Directory.GetFiles(Ambiente.Arquivo("IMPRESSORA"), "*" + chave + "*").Length);
            using (var caixa = new Mensagens())
            {
                // With an empty XML, neither print goes out and "não possui XML" is shown.
                t.ImprimeDanfeNFe("", 1, false);
                t.ImprimeEvento(xml, "");
                Assert.Contains("não possui XML", caixa.Texto);
            }
        }

        // Regras da montagem do INI: grupos de ICMS por regime, pagamentos com troco e o texto do Simples Nacional.
        [Fact]
        public void IcmsPorRegimeETextoDoSimples()
        {
            int id = NotaNFe();
            // Item 2 gets CST 051, so the Simples run can show how its group differs from item
            // 1's.
            Dados.Escalar("UPDATE nf_saida_itens SET cst = '051' WHERE nf_saida_id = @p0 AND numero_item = 2", id);
            var t = new TransmissaoACBr();
            // ToNFCeIni is called with a null transaction and DAO and only builds the INI text.
            // Parse makes it readable by section, and the sections are numbered per item (ICMS001,
            // ICMS002).
            ACBrIniFile normal = ACBrIniFile.Parse(t.ToNFCeIni(null, null, id, "", "", "", "NFE"));
            Assert.Equal("3", normal["Emitente"]["CRT"]);
            Assert.Equal("00", normal["ICMS001"]["CST"]);
            Assert.Equal("", normal["ICMS001"]["CSOSN"]);
            Assert.Equal("", normal["autXML001"]["CNPJ"]);

            // TipoEmpresa "2" plus a Simples ICMS rate switches the emitter to CRT 1 and the items
            // to CSOSN. TipoEmpresa goes back to "0" before the asserts, so a failing assert
            // cannot leave the static setting behind.
            ConfiguracaoSistema.TipoEmpresa = "2";
            ConfiguracaoSistema.AliquotaICMSSimplesNacional = 2.5m;
            ACBrIniFile simples = ACBrIniFile.Parse(t.ToNFCeIni(null, null, id, "", "", "", "NFE"));
            ConfiguracaoSistema.TipoEmpresa = "0";
            Assert.Equal("1", simples["Emitente"]["CRT"]);
            Assert.NotEqual("", simples["ICMS001"]["CSOSN"]);
            // The item set to CST 051 comes out as CSOSN 900, and Complemento gains the Simples
            // text and the IBPT source.
            Assert.Equal("900", simples["ICMS002"]["CSOSN"]);
            Assert.Contains("OPTANTE PELO SIMPLES NACIONAL", simples["DadosAdicionais"]["Complemento"]);
            Assert.Contains("Fonte IBPT", simples["DadosAdicionais"]["Complemento"]);
        }

        [Fact]
        public void PagamentoAjustadoAoValorDaNota()
        {
            var t = new TransmissaoACBr();
            // A single payment of 20,00 with 2,00 change keeps vPag 20,00 and vTroco 2,00, which
            // nets 18,00.
            int comTroco = Dados.Nota("65", ++numero, new object[] { 1, 20m, 2m });
            ACBrIniFile ini = ACBrIniFile.Parse(t.ToNFCeIni(null, null, comTroco, "", "", "", "NFCE"));
            Assert.Equal("20,00", ini["pag001"]["vPag"]);
            Assert.Equal("2,00", ini["pag001"]["vTroco"]);

            // Payments of 10,00 and 8,50 sum to 18,50 with no change. The first is cut by 0,50 to
            // 9,50 so the pair sums to 18,00, and the second stays 8,50.
            int semTroco = Dados.Nota("65", ++numero, new object[] { 1, 10m, 0m }, new object[] { 2, 8.5m, 0m });
            ini = ACBrIniFile.Parse(t.ToNFCeIni(null, null, semTroco, "", "", "", "NFCE"));
            Assert.Equal("9,50", ini["pag001"]["vPag"]);
            Assert.Equal("8,50", ini["pag002"]["vPag"]);
        }
    }
}
