// Stand-in for SQL Server, written for this project (not part of SQL Server): one client session — login, SQL
// batches, RPC sp_executesql, transaction requests — run against SQLite through Microsoft.Data.Sqlite.
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

sealed class Sessao : IDisposable
{
    static readonly ConcurrentDictionary<string, Dictionary<string, string>> declarados = new(StringComparer.OrdinalIgnoreCase);
    static readonly string[] formatosData = { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-dd HH:mm",
        "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF" };
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const RegexOptions I = RegexOptions.IgnoreCase;

    readonly Pacotes io;
    readonly string arquivo;
    SqliteConnection db;
    long descritor;

    public Sessao(Pacotes io, string arquivo) { this.io = io; this.arquivo = arquivo; }

    public static SqliteConnection Abre(string arquivo)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = arquivo, Pooling = false, DefaultTimeout = 30 }.ToString());
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000;";
        cmd.ExecuteNonQuery();
        return c;
    }

    bool EmTransacao => db != null && SQLitePCL.raw.sqlite3_get_autocommit(db.Handle) == 0;

    public void Dispose()
    {
        try { if (EmTransacao) Sql("ROLLBACK"); } catch { }
        db?.Dispose();
    }

    void Sql(string s) { using var c = db.CreateCommand(); c.CommandText = s; c.ExecuteNonQuery(); }

    public void Atende(Mensagem m)
    {
        var w = new Saida();
        if (m.Tipo == 0x12) { PreLogin(w); io.Envia(w.Bytes()); return; }
        if (m.Tipo == 0x10) { Login(m.Dados, w); return; }
        if (m.Tipo == 0x06) { w.Done(0xFD, 0x20); io.Envia(w.Bytes()); return; }
        // A connection reset only rolls back an open transaction here; SQL Server's reset also
        // clears session state such as SET options and temporary tables.
        if ((m.Status & 0x08) != 0)
        {   // reset-connection de uma conexão que volta do pool
            if (EmTransacao) Sql("ROLLBACK");
            w.EnvBin(18, Array.Empty<byte>(), Array.Empty<byte>());
        }
        var d = m.Dados;
        int o = BitConverter.ToInt32(d, 0); // ALL_HEADERS
        switch (m.Tipo)
        {
            case 0x01: Executa(Encoding.Unicode.GetString(d, o, d.Length - o), null, w, false); break;
            case 0x03: Rpc(d, o, w); break;
            case 0x0E: Transacao(d, o, w); break;
            default: w.Erro($"TDS message type 0x{m.Tipo:X2} not supported by the stand-in"); w.Done(0xFD, 0x02); break;
        }
        io.Envia(w.Bytes());
    }

    static void PreLogin(Saida w)
    {
        // VERSION, ENCRYPTION (0x02: não suportada), INSTOPT, THREADID, MARS, terminador
        byte[][] ops = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        int off = ops.Length * 5 + 1;
        for (int i = 0; i < ops.Length; i++)
        {
            w.B(i); w.B(off >> 8); w.B(off); w.B(ops[i].Length >> 8); w.B(ops[i].Length);
            off += ops[i].Length;
        }
        w.B(0xFF);
        foreach (var op in ops) w.Raw(op);
    }

    void Login(byte[] d, Saida w)
    {
        // Only the packet size and the database name are read from the login record; user name and
        // password are never checked, so every login succeeds, unlike SQL Server, which
        // authenticates it.
        int tam = BitConverter.ToInt32(d, 8);
        tam = tam <= 0 ? 4096 : Math.Clamp(tam, 512, 32767);
        int ib = BitConverter.ToUInt16(d, 68), cch = BitConverter.ToUInt16(d, 70);
        // With no database named in the login, "erp" is reported, and whatever name is given, the
        // same SQLite file is opened; SQL Server would switch to the named database instead.
        string banco = cch > 0 ? Encoding.Unicode.GetString(d, ib, cch * 2) : "erp";
        db = Abre(arquivo);
        w.EnvStr(1, banco, "master");
        w.EnvBin(7, Saida.Colacao, Array.Empty<byte>());
        w.LoginAck();
        w.EnvStr(4, tam.ToString(), "4096");
        w.Done(0xFD, 0);
        io.Envia(w.Bytes());
        io.Tamanho = tam;
    }

    // Pedido do gerenciador de transações: 5 begin, 7 commit, 8 rollback.
    void Transacao(byte[] d, int o, Saida w)
    {
        int tipo = BitConverter.ToUInt16(d, o); o += 2;
        try
        {
            if (tipo == 5) Inicia(w);
            else if (tipo == 7 || tipo == 8)
            {
                o += 1 + 2 * d[o];
                bool novo = o < d.Length && (d[o] & 1) != 0;
                Termina(w, tipo == 7);
                if (novo) Inicia(w);
            }
            w.Done(0xFD, 0);
        }
        catch (Exception ex) { w.Erro(ex.Message); w.Done(0xFD, 0x02); }
    }

    void Inicia(Saida w)
    {
        // BEGIN inside an open transaction starts nothing new, and a single COMMIT or ROLLBACK
        // then ends all of it, whereas SQL Server nests transactions by @@TRANCOUNT and an inner
        // COMMIT only lowers the count.
        if (!EmTransacao) Sql("BEGIN");
        w.EnvBin(8, BitConverter.GetBytes(++descritor), Array.Empty<byte>());
    }

    void Termina(Saida w, bool commit)
    {
        if (EmTransacao) Sql(commit ? "COMMIT" : "ROLLBACK");
        w.EnvBin(commit ? 9 : 10, Array.Empty<byte>(), BitConverter.GetBytes(descritor));
    }

    // RPC: só sp_executesql (id 10): @stmt, declarações, depois os parâmetros.
    void Rpc(byte[] d, int o, Saida w)
    {
        while (o < d.Length)
        {
            int nl = BitConverter.ToUInt16(d, o); o += 2;
            string proc;
            if (nl == 0xFFFF) { proc = BitConverter.ToUInt16(d, o) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(d, o); o += 2; }
            else { proc = Encoding.Unicode.GetString(d, o, nl * 2); o += nl * 2; }
            o += 2; // option flags
            var pars = new List<(string nome, object valor)>();
            while (o < d.Length && d[o] != 0x80 && d[o] != 0xFF && d[o] != 0xFE)
            {
                int n = d[o++];
                string nome = Encoding.Unicode.GetString(d, o, n * 2); o += n * 2;
                o++; // status
                pars.Add((nome, Parametro(d, ref o)));
            }
            if (o < d.Length) o++;
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || pars.Count == 0 || pars[0].valor is not string)
            {
                w.Erro($"Procedure {proc} not supported by the stand-in"); w.Done(0xFE, 0x02);
                continue;
            }
            var ps = new Dictionary<string, object>();
            foreach (var p in pars.Skip(2))
                ps[(p.nome.StartsWith('@') ? p.nome : "@" + p.nome).ToLowerInvariant()] = p.valor;
            Executa((string)pars[0].valor, ps, w, true);
        }
    }

    static object Parametro(byte[] d, ref int o)
    {
        byte t = d[o++];
        switch (t)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E:
                {
                    o++; int l = d[o++];
                    var v = Fixo(t, l, d, o); o += l; return v;
                }
            case 0x30: return Fixo(0x26, 1, d, o++);
            case 0x34: { var v = Fixo(0x26, 2, d, o); o += 2; return v; }
            case 0x38: { var v = Fixo(0x26, 4, d, o); o += 4; return v; }
            case 0x7F: { var v = Fixo(0x26, 8, d, o); o += 8; return v; }
            case 0x32: return Fixo(0x68, 1, d, o++);
            case 0x3B: { var v = Fixo(0x6D, 4, d, o); o += 4; return v; }
            case 0x3E: { var v = Fixo(0x6D, 8, d, o); o += 8; return v; }
            case 0x3D: { var v = Fixo(0x6F, 8, d, o); o += 8; return v; }
            case 0x3A: { var v = Fixo(0x6F, 4, d, o); o += 4; return v; }
            case 0x1F: return DBNull.Value;
            case 0x6A: case 0x6C:
                {
                    o += 2; int esc = d[o++]; int l = d[o++];
                    if (l == 0) return DBNull.Value;
                    var mag = new byte[l];
                    Array.Copy(d, o + 1, mag, 0, l - 1);
                    var m = (decimal)new BigInteger(mag) / Saida.Pot10(esc);
                    if (d[o] == 0) m = -m;
                    o += l;
                    // Decimal and numeric parameters reach SQLite as double here, so digits beyond
                    // double precision are lost, where SQL Server keeps them as exact decimals.
                    return (double)m;
                }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                {
                    int max = BitConverter.ToUInt16(d, o); o += 2;
                    bool texto = t != 0xA5 && t != 0xAD;
                    if (texto) o += 5;
                    byte[] b;
                    if (max == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(d, o); o += 8;
                        if (total == ulong.MaxValue) return DBNull.Value;
                        var ms = new MemoryStream();
                        for (int l; (l = BitConverter.ToInt32(d, o)) != 0; o += l) { o += 4; ms.Write(d, o, l); }
                        o += 4;
                        b = ms.ToArray();
                    }
                    else
                    {
                        int l = BitConverter.ToUInt16(d, o); o += 2;
                        if (l == 0xFFFF) return DBNull.Value;
                        b = d[o..(o + l)]; o += l;
                    }
                    return !texto ? b : t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.GetEncoding(1252).GetString(b);
                }
            case 0x63: case 0x23: case 0x22:
                {
                    o += 4;
                    if (t != 0x22) o += 5;
                    int l = BitConverter.ToInt32(d, o); o += 4;
                    if (l == -1) return DBNull.Value;
                    var b = d[o..(o + l)]; o += l;
                    return t == 0x22 ? b : t == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.GetEncoding(1252).GetString(b);
                }
            default: throw new NotSupportedException($"parameter type 0x{t:X2} not supported by the stand-in");
        }
    }

    // Valor de tipo de tamanho fixo (INTN, BITN, FLTN, DATETIMN, MONEYN) com l bytes, como o SQLite o guarda.
    static object Fixo(byte t, int l, byte[] d, int o)
    {
        if (l == 0) return DBNull.Value;
        switch (t)
        {
            case 0x26: return l switch { 1 => (long)d[o], 2 => (long)BitConverter.ToInt16(d, o), 4 => (long)BitConverter.ToInt32(d, o), _ => BitConverter.ToInt64(d, o) };
            case 0x68: return d[o] != 0 ? 1L : 0L;
            case 0x6D: return l == 4 ? (double)BitConverter.ToSingle(d, o) : BitConverter.ToDouble(d, o);
            // Money parameters also become double here, where SQL Server keeps them exact to four
            // decimal places.
            case 0x6E: return l == 4 ? BitConverter.ToInt32(d, o) / 10000.0 : (((long)BitConverter.ToInt32(d, o) << 32) | BitConverter.ToUInt32(d, o + 4)) / 10000.0;
            default:
                var data = l == 4
                    ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, o)).AddMinutes(BitConverter.ToUInt16(d, o + 2))
                    : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, o)).AddTicks((long)Math.Round(BitConverter.ToUInt32(d, o + 4) * (TimeSpan.TicksPerSecond / 300.0) / TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond);
                return data.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
        }
    }

    // Executa um lote (ou o @stmt de um sp_executesql): um resultado por comando.
    void Executa(string sql, Dictionary<string, object> pars, Saida w, bool rpc)
    {
        int tok = rpc ? 0xFF : 0xFD;
        List<string> cmds;
        try { cmds = Tradutor.Comandos(sql); }
        catch (Exception ex) { w.Erro(ex.Message); w.Done(rpc ? 0xFE : 0xFD, 0x02); return; }
        for (int i = 0; i < cmds.Count; i++)
        {
            long pos = w.Pos;
            try { Um(cmds[i], pars, w, tok, rpc || i < cmds.Count - 1 ? 1 : 0); }
            catch (Exception ex)
            {
                w.Trunca(pos);
                // The error carries SQLite's own message text, stripped of its "SQLite Error n"
                // wrapper, not SQL Server's error numbers and wording.
                w.Erro(Regex.Replace(ex.Message, @"^SQLite Error \d+: '(.*)'\.$", "$1", RegexOptions.Singleline));
                w.Done(rpc ? 0xFE : 0xFD, 0x02);
                return;
            }
        }
        if (rpc) { w.ReturnStatus(0); w.Done(0xFE, 0); }
        else if (cmds.Count == 0) w.Done(0xFD, 0);
    }

    void Um(string cmd, Dictionary<string, object> pars, Saida w, int tok, int mais)
    {
        // SET and USE are acknowledged with DONE and have no effect here, whereas SQL Server
        // applies the option or changes the current database.
        if (Regex.IsMatch(cmd, @"^(SET|USE)\s", I)) { w.Done(tok, mais); return; }
        if (Regex.IsMatch(cmd, @"^BEGIN\s+TRAN(SACTION)?\b", I)) { Inicia(w); w.Done(tok, mais); return; }
        var fim = Regex.Match(cmd, @"^(COMMIT|ROLLBACK)(\s+(TRAN|TRANSACTION|WORK)\b.*)?$", I | RegexOptions.Singleline);
        if (fim.Success) { Termina(w, fim.Groups[1].Value.Equals("COMMIT", StringComparison.OrdinalIgnoreCase)); w.Done(tok, mais); return; }
        if (Regex.IsMatch(cmd, @"^(CREATE|ALTER|DROP)\s", I)) declarados.Clear();

        using var c = db.CreateCommand();
        c.CommandText = cmd;
        if (pars != null)
            foreach (var p in pars) c.Parameters.AddWithValue(p.Key, p.Value);
        List<Coluna> cols;
        var linhas = new List<object[]>();
        string[] tabelas, colunas;
        int afetadas;
        using (var r = c.ExecuteReader())
        {
            afetadas = r.RecordsAffected;
            if (r.FieldCount == 0)
            {
                int cc = Regex.Match(cmd, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant() switch { "INSERT" => 0xC3, "UPDATE" => 0xC5, "DELETE" => 0xC4, _ => 0 };
                if (cc != 0) w.Done(tok, mais | 0x10, cc, Math.Max(afetadas, 0)); else w.Done(tok, mais);
                return;
            }
            var esquema = r.GetSchemaTable();
            tabelas = new string[r.FieldCount]; colunas = new string[r.FieldCount];
            cols = new List<Coluna>();
            for (int i = 0; i < r.FieldCount; i++)
            {
                var lin = esquema.Rows[i];
                tabelas[i] = lin["BaseTableName"] as string;
                colunas[i] = lin["BaseColumnName"] as string;
            }
            while (r.Read())
            {
                var v = new object[r.FieldCount];
                r.GetValues(v);
                linhas.Add(v);
            }
            for (int i = 0; i < r.FieldCount; i++) cols.Add(new Coluna { Nome = r.GetName(i) });
        }
        List<string> itens = null;
        for (int i = 0; i < cols.Count; i++)
        {
            var nome = cols[i].Nome;
            Coluna tipo = null;
            if (!string.IsNullOrEmpty(tabelas[i]) && !string.IsNullOrEmpty(colunas[i])
                && Declarados(tabelas[i]).TryGetValue(colunas[i], out var decl))
                tipo = PorDeclaracao(decl);
            else
            {
                itens ??= Tradutor.ItensSelect(cmd) ?? new List<string>();
                if (itens.Count == cols.Count) tipo = TipoDaExpressao(cmd, itens[i], linhas, i);
            }
            tipo ??= PorValores(linhas, i);
            if (tipo.Tipo == 0xE7 && !tipo.Max && linhas.Any(l => l[i] is string s && s.Length > 4000)) tipo.Max = true;
            tipo.Nome = nome;
            cols[i] = tipo;
        }
        w.ColMetadata(cols);
        foreach (var l in linhas)
        {
            w.B(0xD1);
            for (int i = 0; i < cols.Count; i++) w.Valor(cols[i], Converte(cols[i], l[i]));
        }
        w.Done(tok, mais | 0x10, 0xC1, linhas.Count);
    }

    Dictionary<string, string> Declarados(string tabela) => declarados.GetOrAdd(tabela, t =>
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var c = db.CreateCommand();
        c.CommandText = "SELECT name, type FROM pragma_table_info(@t)";
        c.Parameters.AddWithValue("@t", t);
        using var r = c.ExecuteReader();
        while (r.Read()) d[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
        return d;
    });

    static Coluna PorDeclaracao(string decl)
    {
        var m = Regex.Match(decl.Trim().ToUpperInvariant(), @"^(\w+)(?:\s+\w+)*\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
        string t = m.Groups[1].Value, a = m.Groups[2].Value, b = m.Groups[3].Value;
        switch (t)
        {
            case "": return null;
            // SMALLINT and TINYINT columns are announced as 4-byte integers here, while SQL Server
            // sends them with their own sizes of 2 and 1 bytes.
            case "INT": case "INTEGER": case "SMALLINT": case "TINYINT": return Coluna.Int(4);
            case "BIGINT": return Coluna.Int(8);
            case "DECIMAL": case "NUMERIC":
                return Coluna.Dec(int.TryParse(a, out var p) ? p : 18, int.TryParse(b, out var s) ? s : 0);
            case "MONEY": return Coluna.Dec(19, 4);
            case "SMALLMONEY": return Coluna.Dec(10, 4);
            case "FLOAT": case "REAL": case "DOUBLE": return Coluna.Flt();
            case "DATETIME": case "DATE": case "SMALLDATETIME": case "DATETIME2": return Coluna.Data();
            case "BIT": return Coluna.Bit();
            default:
                bool max = a == "MAX" || (int.TryParse(a, out var n) ? n > 4000 : t is "TEXT" or "NTEXT" or "CLOB");
                return Coluna.Texto(max);
        }
    }

    // Expressão (SUM, MAX, IFNULL, GETDATE()...): decimal(38, escala) quando usa uma coluna DECIMAL das tabelas do
    // comando, datetime quando é GETDATE() ou usa uma coluna DATETIME e dá datas; senão null (tipo pelos valores).
    Coluna TipoDaExpressao(string cmd, string item, List<object[]> linhas, int i)
    {
        if (Regex.IsMatch(item, @"\bCOUNT\s*\(", I)) return null;
        bool textos = linhas.Any(l => l[i] is string), datas = linhas.All(l => l[i] is DBNull || l[i] is string s && EhData(s));
        if (item.Contains("strftime('%Y-%m-%d %H:%M:%f','now','localtime')") && datas) return Coluna.Data();
        int esc = -1; bool colData = false;
        var tabs = Tradutor.Tabelas(cmd).Distinct().Select(Declarados).ToList();
        var ident = Regex.Replace(item, @"'([^']|'')*'", " ");
        ident = Regex.Replace(ident, @"\s+AS\s+\w+\s*$", "", I);
        foreach (Match m in Regex.Matches(ident, @"[A-Za-z_]\w*"))
            foreach (var t in tabs)
                if (t.TryGetValue(m.Value, out var decl) && PorDeclaracao(decl) is Coluna c)
                {
                    if (c.Tipo == 0x6A) esc = Math.Max(esc, c.Esc);
                    if (c.Tipo == 0x6F) colData = true;
                }
        if (esc >= 0 && !textos) return Coluna.Dec(38, esc);
        if (colData && textos && datas) return Coluna.Data();
        return null;
    }

    static bool EhData(string s) => DateTime.TryParseExact(s, formatosData, Inv, DateTimeStyles.None, out _);

    static Coluna PorValores(List<object[]> linhas, int i)
    {
        var vs = linhas.Select(l => l[i]).Where(v => v is not DBNull && v != null).ToList();
        if (vs.Count == 0) return Coluna.Texto(false);
        if (vs.Any(v => v is string or byte[])) return Coluna.Texto(true);
        if (vs.Any(v => v is double)) return Coluna.Flt();
        return Coluna.Int(vs.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? 4 : 8);
    }

    static object Converte(Coluna c, object v)
    {
        if (v is DBNull || v == null) return null;
        switch (c.Tipo)
        {
            case 0x26: return Convert.ToInt64(v, Inv);
            case 0x68: return v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(v, Inv) != 0;
            case 0x6D: return Convert.ToDouble(v, Inv);
            case 0x6A: return Math.Round(Convert.ToDecimal(v, Inv), c.Esc, MidpointRounding.AwayFromZero);
            case 0x6F:
                if (v is string t)
                    return DateTime.TryParseExact(t, formatosData, Inv, DateTimeStyles.None, out var d) ? d : DateTime.Parse(t, Inv);
                throw new InvalidCastException($"value {v} is not a date");
            default: return v is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(v, Inv);
        }
    }
}
