/*
 * Gives the tests in the "ERP" collection one shared setup. It deletes output folders and the INI
 * and log files left in the startup folder by earlier runs. It starts the SqlServer program on a
 * free loopback port against a new temporary database file, points ConexaoSql at it, seeds the
 * records and logs in company A. Dispose stops the server and deletes that file. Mensagens answers
 * the message boxes a tested path shows and keeps their text. All tests in the collection share
 * one Ambiente, so rows inserted by one test stay visible to the next.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ACBrConfig;
using DB;
using POJOS;
using UTEIS;
using Xunit;

namespace ACBrConfig.Tests
{
    [CollectionDefinition("ERP")]
    public class ColecaoErp : ICollectionFixture<Ambiente> { }

    // O ambiente de um ERP logado: o SQL Server (stand-in) com o schema, a empresa A e o ACBr configurado por CarregaConfig.
    public class Ambiente : IDisposable
    {
        public const string CnpjA = "12345678000195", CnpjB = "98765432000198";
        private readonly Process servidor;
        private readonly string banco = Path.Combine(Path.GetTempPath(), "acbrconfig-testes-" + Guid.NewGuid().ToString("N") + ".db");

        public Ambiente()
        {
            // pt-BR formats decimals with a comma, which assertions such as "0,90" in the boleto
            // INI files rely on.
            Cultura();
            // Without this cleanup, counts such as Impressos would include files printed by an
            // earlier run.
            foreach (string pasta in new[] { "SEFAZ", "SAT", "IMPRESSORA", "XML_VENDAS", "XML_EVENTOS", "XML_INUT", "VENDAS", "PDF", "Logs", "BANCO" })
                if (Directory.Exists(Arquivo(pasta))) Directory.Delete(Arquivo(pasta), true);
            foreach (string arquivo in Directory.GetFiles(Application.StartupPath, "*.ini").Concat(Directory.GetFiles(Application.StartupPath, "log*.txt")))
                File.Delete(arquivo);

            // Walks up from the test output folder to the folder holding ACBrConfig.sln. The
            // relative paths passed to the server resolve from there.
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(raiz, "ACBrConfig.sln"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/'));
            // Port 0 makes the system pick a free port. The listener is stopped again so the
            // server process can bind that port.
            var porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            int numeroPorta = ((IPEndPoint)porta.LocalEndpoint).Port;
            porta.Stop();
            // Runs the server build that matches this test build's configuration.
            string configuracao = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            servidor = Process.Start(new ProcessStartInfo("dotnet", $"stubs/SqlServer/bin/{configuracao}/net10.0/SqlServer.dll {numeroPorta} {banco} src/DB/schema.sql")
            { WorkingDirectory = raiz, UseShellExecute = false, RedirectStandardOutput = true });
            string linha;
            // The server prints its "listening" line only after binding. Reading stops there, or
            // at null when the process ends first.
            while ((linha = servidor.StandardOutput.ReadLine()) != null && !linha.Contains("listening")) { }
            if (linha == null) throw new InvalidOperationException("O SQL Server (stand-in) nao iniciou");
            ConexaoSql.StringConexao = $"Data Source=127.0.0.1,{numeroPorta};Initial Catalog=erp;User ID=sa;Password=sa;Encrypt=false;Connect Timeout=15";

            // Cadastros needs the connection string just set. The company is logged in before
            // CarregaConfig runs.
            Dados.Cadastros();
            Dados.LogaEmpresa(CnpjA);
            new UteisNFeAcbr().CarregaConfig();
        }

        public static void Cultura()
        {
            // Sets both the current thread and the default for threads created later.
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
        }

        public static string Arquivo(string nome) => Path.Combine(Application.StartupPath, nome);

        // Quantos documentos as impressoras (stand-in) ja imprimiram.
        public static int Impressos() => Directory.Exists(Arquivo("IMPRESSORA")) ? Directory.GetFiles(Arquivo("IMPRESSORA")).Length : 0;

        public void Dispose()
        {
            if (!servidor.HasExited) servidor.Kill();
            // Waits for the process to end so its hold on the database file is gone before the
            // delete below.
            servidor.WaitForExit();
            // The prefix match also removes the "-wal" and "-shm" files kept next to the database.
            foreach (string arquivo in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(banco) + "*")) File.Delete(arquivo);
        }
    }

    // Fecha as caixas de mensagem que o caminho testado mostrar, guardando o texto de cada uma.
    public class Mensagens : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks only while the thread pumps messages, which a modal message box
        /// does. That lets this tick run while the tested code is blocked in MessageBox.Show.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Each box adds its text plus "\n"; it stays "" when no box appeared.
        /// </summary>
        public string Texto = "";

        public Mensagens(DialogResult resposta = DialogResult.OK)
        {
            timer.Tick += (s, e) =>
            {
                // ToList copies the matching forms first, because closing a form changes OpenForms
                // while it is being enumerated.
                foreach (Form caixa in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    // The text is read from a private field. If the field is absent, the null adds
                    // nothing and only "\n" is appended.
                    Texto += caixa.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(caixa) + "\n";
                    // Setting DialogResult before Close is what the tested code receives as the
                    // user's answer, such as No.
                    caixa.DialogResult = resposta;
                    caixa.Close();
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
