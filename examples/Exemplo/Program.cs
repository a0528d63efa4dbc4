/*
 * Emits note 1 of nf_saida from start to finish: sets the thread culture, seeds the database from
 * dados.sql when nf_saida is empty, fills the static company and mode values, loads the ACBr
 * settings, then transmits inside a transaction unless the note already has a key. The result, the
 * key and the XML path built from them are printed.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ACBrConfig;
using DAO;
using DB;
using POJOS;
using UTEIS;

// O que uma tela do ERP faz para emitir uma NFC-e: empresa logada, ACBr configurado, transmissao numa transacao.
static class Exemplo
{
    static void Main()
    {
        // Set first so every later conversion and format on this thread uses pt-BR numbers and
        // dates.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");

        using (SqlConnection conn = new ConexaoSql().Open())
        {
            // The whole script runs as one batch, and only while nf_saida has no rows, so later
            // runs don't seed again.
            if (Convert.ToInt32(new SqlCommand("SELECT COUNT(*) FROM nf_saida", conn).ExecuteScalar()) == 0)
                new SqlCommand(File.ReadAllText(Path.Combine(Application.StartupPath, "dados.sql")), conn).ExecuteNonQuery();
        }

        UteisEmpresa.IdEmpresa = 1;
        UteisEmpresa.Cnpj = "12345678000195";
        UteisEmpresa.Ie = "111111111119";
        UteisEmpresa.RazaoSocial = "Distribuidora Exemplo Ltda";
        UteisEmpresa.NomeEmpresa = "Exemplo";
        UteisEmpresa.Logradouro = "Praca da Se";
        UteisEmpresa.Numero = "1";
        UteisEmpresa.Bairro = "Se";
        UteisEmpresa.Cep = "01001000";
        UteisEmpresa.CodIbge = "3550308";
        UteisEmpresa.Cidade = "Sao Paulo";
        UteisEmpresa.Estado = "SP";
        UteisEmpresa.CodigoUf = 35;
        ConfiguracaoSistema.TipoEmpresa = "0";
        ConfigFrenteCaixa.TpEmis = "1";
        new UteisNFeAcbr().CarregaConfig();

        TransmissaoACBr transmissao = new TransmissaoACBr();
        using (SqlConnection conn = new ConexaoSql().Open())
        {
            string chave = Convert.ToString(new SqlCommand("SELECT chave_nfe FROM nf_saida WHERE nf_saida_id = 1", conn).ExecuteScalar());
            // Convert.ToString gives an empty string for both a missing row and a NULL key, so
            // either case goes on to transmit.
            if (chave != "")
            {
                Console.WriteLine("NFC-e ja autorizada\nChave: " + chave);
                return;
            }
            // If TransmitirACBr throws, Commit is skipped and disposing the connection ends the
            // transaction without committing it.
            SqlTransaction tran = conn.BeginTransaction();
            bool ok = transmissao.TransmitirACBr(tran, new NfSaidaDAO(conn), new NfSaidaPagamentoDAO(conn), "2", 1, 1, "", "", "", "NFCE", "", "");
            tran.Commit();
            chave = Convert.ToString(new SqlCommand("SELECT chave_nfe FROM nf_saida WHERE nf_saida_id = 1", conn).ExecuteScalar());
            Console.WriteLine(ok ? "NFC-e autorizada" : "NFC-e nao autorizada");
            Console.WriteLine("Chave: " + chave);
            Console.WriteLine("XML autorizado: " + Path.Combine(Application.StartupPath, "XML_VENDAS", "NFe", UteisEmpresa.Cnpj, "NFCe", chave + "-nfe.xml"));
        }
    }
}
