/*
 * Checks UtilBoleto against the shared database. Each test inserts a sale note with two boleto
 * receivables and a bank account, then calls printing, remittance generation or return reading,
 * and inspects the database, the files written and the INI files. Every test instance has its own
 * folder under BANCO for remittance and return files. The database is shared, so counts are taken
 * before acting and compared as differences.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ACBrLib.Core;
using POJOS;
using Xunit;

namespace ACBrConfig.Tests
{
    [Collection("ERP")]
    public class BoletoTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh GUID folder.
        /// </summary>
        private readonly string pasta = Ambiente.Arquivo("BANCO/" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Culture and company A are set again because another test may have left company B logged
        /// in.
        /// </summary>
        public BoletoTests() { Ambiente.Cultura(); Dados.LogaEmpresa(Ambiente.CnpjA); Directory.CreateDirectory(pasta); }

        /// <summary>
        /// The path is used as both remittance and return folder. Account values include interest
        /// 3, discount 10 for 5 days, fine 2 after 1 day, protest after 10 days and write-off after
        /// 30 days. numero_remessa defaults to 5, so the next remittance is 6.
        /// </summary>
        private int Conta(string banco, string caminhoRemessa, int numeroRemessa = 5) =>
            Dados.Inserir("INSERT INTO conta_bancaria (codbanco, agencia, digito_agencia, numero_conta, digito_conta, carteira, variacao_carteira, convenio, codigo_cedente, digito_cedente, codigo_transmissao, " +
                "digito_inicial_nosso_numero, numero_remessa, caminho_remessa, caminho_retorno, layout_boleto, CNAB, percentual_juros_mora, percentual_desconto, quantidade_dias_desconto, valor_multa, " +
                "quantidade_dias_multa, dias_protestar, baixar_boleto_dias, instrucao_1, instrucao_2, instrucao_3, instrucao_4, instrucao_5, instrucao_6) " +
                "VALUES (@p0, '1234', '5', '98765', '4', '17', '019', '1234567', '445566', '7', '', 9, @p2, @p1, @p1, 0, 400, 3, 10, 5, 2, 1, 10, 30, 'Não receber após 30 dias', '', '', '', '', '')",
                banco, caminhoRemessa, numeroRemessa);

        // Uma nota de venda com dois titulos a receber (boleto, ainda nao impressos); devolve os ids "a , b".
        private static string Titulos()
        {
            // The note is paid with payment form 3, the third inserted by Cadastros (Boleto):
            // 18,00 with no change.
            int nota = Dados.Nota("55", 900, new object[] { 3, 18m, 0m });
            // Two titles of 9,00 each, due in 30 and 60 days, with document number "note/days".
            foreach (int dias in new[] { 30, 60 })
                Dados.Inserir("INSERT INTO conta_pagar_receber (empresa_id, pessoa_id, nf_saida_id, tipo_documento_id, numero_documento, data_vencimento, valor, plano_conta_id, centro_receita_id, forma_pagamento_id) " +
                    "VALUES (1, @p0, @p1, 1, @p2, @p3, 9, 3, 4, 3)", Dados.Cliente, nota, nota + "/" + dias, DateTime.Today.AddDays(dias));
            return UtilBoleto.RetornaCondicaoInBoletos(nota);
        }

        /// <summary>
        /// Turns "12 , 13" into {12, 13}.
        /// </summary>
        private static int[] Ids(string condicao) => condicao.Split(',').Select(i => Convert.ToInt32(i.Trim())).ToArray();

        /// <summary>
        /// Convert.ToString turns a NULL column into "", which the unpaid-title check relies on.
        /// </summary>
        private static string Titulo(int id, string coluna) => Convert.ToString(Dados.Escalar("SELECT " + coluna + " FROM conta_pagar_receber WHERE conta_pagar_receber_id = @p0", id));

        [Fact]
        public void CondicaoComOsTitulosNaoImpressosDaNota()
        {
            string condicao = Titulos();
            int[] ids = Ids(condicao);
            // Pins the exact format, including the spaces around the comma.
            Assert.Equal(ids[0] + " , " + ids[1], condicao);
        }

        [Fact]
        public void ImprimeUmBoletoPorTituloEMarcaComoImpresso()
        {
            string condicao = Titulos();
            // The printer folder is shared by all tests, so only the difference is checked.
            int antes = Ambiente.Impressos();

            Assert.True(new UtilBoleto().ImprimeBoleto(Conta("001", pasta), condicao, "I"));

            Assert.Equal(antes + 2, Ambiente.Impressos());
            Assert.All(Ids(condicao), id => Assert.Equal("S", Titulo(id, "boleto_impresso")));
        }

        [Fact]
        public void RemessaComOsTitulos()
        {
            string condicao = Titulos();
            int conta = Conta("756", pasta);
            // Other tests also produce remittance 6, so existing rows are counted first.
            int enviadas = Convert.ToInt32(Dados.Escalar("SELECT COUNT(*) FROM remessa_enviada WHERE numero_remessa = 6"));

            Assert.True(new UtilBoleto().GerarRemesa(conta, condicao, "R"));

            // The file name is the new number 6 padded to eight digits.
            string remessa = File.ReadAllText(Path.Combine(pasta, "00000006.rem"));
            // The remittance may carry either the title id or the document number "note/days".
            // Replacing "note/" with "id/" makes the check accept either one.
            Assert.All(Ids(condicao), id => Assert.Contains(id + "/", remessa.Replace(Titulo(id, "nf_saida_id") + "/", id + "/")));
            Assert.Equal(6, Convert.ToInt32(Dados.Escalar("SELECT numero_remessa FROM conta_bancaria WHERE conta_bancaria_id = @p0", conta)));
            Assert.Equal(enviadas + 1, Convert.ToInt32(Dados.Escalar("SELECT COUNT(*) FROM remessa_enviada WHERE numero_remessa = 6")));
            Assert.All(Ids(condicao), id => Assert.Equal("6", Titulo(id, "numero_remessa")));
        }

        [Fact]
        public void RemessaRecusadaSemCaminhoOuPrimeiraNaoConfirmada()
        {
            string condicao = Titulos();
            using (var caixa = new Mensagens())
            {
                // An account with an empty remittance path is refused, and the message names the
                // missing path.
                Assert.False(new UtilBoleto().GerarRemesa(Conta("001", ""), condicao, "R"));
                Assert.Contains("caminho de remessa", caixa.Texto);
            }
            using (var caixa = new Mensagens(DialogResult.No))
            {
                // With numero_remessa 0 the code asks for confirmation. Answering No must refuse
                // the remittance.
                Assert.False(new UtilBoleto().GerarRemesa(Conta("001", pasta, 0), condicao, "R"));
                Assert.Contains("NUMERO DE REMESSA", caixa.Texto);
            }
        }

        // O Bradesco (237) registra o nosso numero com 11 digitos; GeraRetorno o recorta para achar o titulo.
        [Theory]
        [InlineData("001", "00000006.rem")]
        [InlineData("237", "CB000006.rem")]
        public void RetornoBaixaOsTitulosPagos(string banco, string remessa)
        {
            string condicao = Titulos();
            int conta = Conta(banco, pasta);
            // LeRetorno takes no account argument, so the account under test is stored in
            // ConfiguracaoSistema before it runs.
            ConfiguracaoSistema.ContaBancariaIdBoleto = conta;
            Assert.True(new UtilBoleto().GerarRemesa(conta, condicao, "R"));
            // O banco devolve a remessa: o primeiro titulo pago hoje (9,00 + 0,50 de juros), o segundo rejeitado.
            string[] linhas = File.ReadAllLines(Path.Combine(pasta, remessa));
            // Detail records start with "1". Characters 111 to 229, 119 in all, are replaced by
            // the bank's answer for each title.
            int titulo = 0;
            // First title: code "06" padded to 72, the date, then three 13-digit amounts with two
            // implied decimals: 950 is 9,50 received and 50 is 0,50 interest. Second title: code
            // "03" with a 40-column reason, also 119 characters.
            for (int i = 0; i < linhas.Length; i++)
                if (linhas[i].StartsWith("1"))
                    linhas[i] = linhas[i].Substring(0, 111) + (titulo++ == 0
                        ? "06".PadRight(72) + DateTime.Today.ToString("ddMMyyyy") + "0000000000950" + "0000000000000" + "0000000000050"
                        : "03" + "".PadRight(30) + "Sacado nao encontrado".PadRight(40) + "00000000" + new string('0', 39)) + linhas[i].Substring(230);
            File.WriteAllLines(Path.Combine(pasta, "RET001.ret"), linhas);
            // Printing with account 756 rewrites cedente.ini with index 9. The check after reading
            // shows LeRetorno writes the remittance bank's index back.
            Assert.True(new UtilBoleto().ImprimeBoleto(Conta("756", pasta), Titulos(), "I")); // outra conta usada antes do retorno

            using (var caixa = new Mensagens())
            {
                Assert.True(new UtilBoleto().LeRetorno(pasta, "RET001.ret", true));
                Assert.Equal("", caixa.Texto);
            }
            // Index 1 for bank 001 and 5 for bank 237.
            Assert.Equal(banco == "237" ? "5" : "1", ACBrIniFile.Parse(File.ReadAllText(Ambiente.Arquivo("cedente.ini")))["Banco"]["IndiceACBr"]);

            int pago = Ids(condicao)[0];
            // Both detail lines are listed: the paid one first, then the rejected one.
            Assert.Equal(2, UtilBoleto.ListaBaixados.Count);
            var baixado = (BaixaTituloAutomatico)UtilBoleto.ListaBaixados[0];
            Assert.Equal(9.50m, baixado.ValorRecebido);
            Assert.Equal(0.50m, baixado.ValorJuros);
            Assert.Equal(pago, Convert.ToInt32(baixado.NossoNumero));
            Assert.NotEqual("", baixado.DataVencimento);
            Assert.Contains("Sacado nao encontrado", ((BaixaTituloAutomatico)UtilBoleto.ListaBaixados[1]).MotivoRejeicao);
            Assert.Equal(9.50m, Convert.ToDecimal(Titulo(pago, "valor_pago")));
            // The rejected title stays unpaid, so valor_pago is NULL.
            Assert.Equal("", Titulo(Ids(condicao)[1], "valor_pago"));
            int pagamento = Convert.ToInt32(Titulo(pago, "pagamento_id"));
            Assert.Equal(9.50m, Convert.ToDecimal(Dados.Escalar("SELECT valor FROM pagamento WHERE pagamento_id = @p0", pagamento)));
            Assert.Equal(9.50m, Convert.ToDecimal(Dados.Escalar("SELECT valor_credito FROM conta_movimentacao WHERE pagamento_id = @p0", pagamento)));
            // The payment leaves one audit row that mentions the paid title's id.
            Assert.Equal(1, Convert.ToInt32(Dados.Escalar("SELECT COUNT(*) FROM auditoria WHERE descricao LIKE @p0", "%" + pago + "%")));

            using (var caixa = new Mensagens())
            {
                // A missing return file returns false and shows a message.
                Assert.False(new UtilBoleto().LeRetorno(pasta, "naoexiste.ret", true));
                Assert.NotEqual("", caixa.Texto);
            }
        }

        // Regras dos INI do boleto: instrucoes de juros, desconto, multa, protesto e baixa; o cedente de cada banco.
        [Fact]
        public void TitulosECedentePorBanco()
        {
            string condicao = Titulos();
            Assert.True(new UtilBoleto().ImprimeBoleto(Conta("001", pasta), condicao, "I"));
            ACBrIniFile titulos = ACBrIniFile.Parse(File.ReadAllText(Ambiente.Arquivo("titulos.ini")));
            ACBrIniFile cedente = ACBrIniFile.Parse(File.ReadAllText(Ambiente.Arquivo("cedente.ini")));
            DateTime vencimento = DateTime.Today.AddDays(30);
            ACBrIniSection primeiro = titulos["Titulo1"];
            // "9" comes from the account's digito_inicial_nosso_numero, followed by the title id
            // padded to six digits.
            Assert.Equal("9" + Ids(condicao)[0].ToString().PadLeft(6, '0'), primeiro["NossoNumero"]);
            Assert.Equal("0,01", primeiro["ValorMoraJuros"]);
            Assert.Equal(vencimento.AddDays(-5).ToString("dd/MM/yyyy"), primeiro["DataDesconto"]);
            // 10% of the 9,00 title; the discount date is 5 days before the due date, and the
            // fine, protest and write-off dates follow the account's 1, 10 and 30 days.
            Assert.Equal("0,90", primeiro["ValorDesconto"]);
            Assert.Equal(vencimento.AddDays(1).ToString("dd/MM/yyyy"), primeiro["DataMulta"]);
            Assert.Equal(vencimento.AddDays(10).ToString("dd/MM/yyyy"), primeiro["DataProtesto"]);
            Assert.Equal(vencimento.AddDays(30).ToString("dd/MM/yyyy"), primeiro["DataBaixa"]);
            // For bank 001, CodigoCedente is codigo_cedente alone and Modalidade is
            // variacao_carteira.
            Assert.Equal("445566", cedente["Cedente"]["CodigoCedente"]);
            Assert.Equal("019", cedente["Cedente"]["Modalidade"]);
            Assert.Equal("1", cedente["Banco"]["IndiceACBr"]);

            Assert.True(new UtilBoleto().ImprimeBoleto(Conta("756", pasta), Titulos(), "I"));
            cedente = ACBrIniFile.Parse(File.ReadAllText(Ambiente.Arquivo("cedente.ini")));
            // For bank 756, codigo_cedente 445566 is followed by digito_cedente 7, and Modalidade
            // becomes "01".
            Assert.Equal("4455667", cedente["Cedente"]["CodigoCedente"]);
            Assert.Equal("01", cedente["Cedente"]["Modalidade"]);
            Assert.Equal("0", cedente["Conta"]["DigitoVerificadorAgenciaConta"]);
            Assert.Equal("9", cedente["Banco"]["IndiceACBr"]);
        }
    }
}
