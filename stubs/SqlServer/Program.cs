// Stand-in for SQL Server, written for this project (not part of SQL Server): a small TDS 7.4 endpoint on
// loopback that hands the SQL to SQLite. Usage: SqlServer <port> <dbfile> [schema.sql]
// When <dbfile> does not exist it is created from the schema (default: src/DB/schema.sql, found by walking up
// from the current directory and from the program's directory).
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args.Length < 2) { Console.Error.WriteLine("usage: SqlServer <port> <dbfile> [schema.sql]"); return 2; }
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
int porta = int.Parse(args[0]);
string arquivo = Path.GetFullPath(args[1]);

if (!File.Exists(arquivo))
{
    string schema = args.Length > 2 ? args[2] : AchaSchema(Directory.GetCurrentDirectory()) ?? AchaSchema(AppContext.BaseDirectory);
    if (schema == null) { Console.Error.WriteLine("src/DB/schema.sql not found; give it as the third argument"); return 1; }
    try
    {
        using var db = Sessao.Abre(arquivo);
        foreach (var cmd in Tradutor.Comandos(File.ReadAllText(schema), true))
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(cmd, @"^(SET|USE)\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
            using var c = db.CreateCommand();
            c.CommandText = cmd;
            c.ExecuteNonQuery();
        }
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"creating {arquivo} from {schema}: {ex.Message}");
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var f in new[] { "", "-wal", "-shm" }) File.Delete(arquivo + f);
        return 1;
    }
}

var ouvinte = new TcpListener(IPAddress.Loopback, porta);
ouvinte.Start();
Console.WriteLine($"SqlServer stand-in listening on 127.0.0.1:{porta}");
Console.Out.Flush();
int spid = 50;
while (true)
{
    var cliente = ouvinte.AcceptTcpClient();
    var id = (ushort)Interlocked.Increment(ref spid);
    new Thread(() =>
    {
        using (cliente)
        {
            cliente.NoDelay = true;
            var io = new Pacotes(cliente.GetStream(), id);
            using var sessao = new Sessao(io, arquivo);
            try { for (Mensagem m; (m = io.Le()) != null;) sessao.Atende(m); }
            catch (IOException) { }
            catch (Exception ex) { Console.Error.WriteLine($"session {id}: {ex}"); }
        }
    }) { IsBackground = true }.Start();
}

static string AchaSchema(string dir)
{
    for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
    {
        var f = Path.Combine(d.FullName, "src", "DB", "schema.sql");
        if (File.Exists(f)) return f;
    }
    return null;
}
