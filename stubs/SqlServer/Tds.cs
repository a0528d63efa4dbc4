// Stand-in for SQL Server, written for this project (not part of SQL Server): TDS 7.4 packets and the tokens
// the server sends back, only as far as the framework's SqlClient needs them here.
using System.Numerics;
using System.Text;

sealed class Mensagem { public byte Tipo, Status; public byte[] Dados; }

sealed class Pacotes
{
    readonly Stream s;
    public int Tamanho = 4096;
    public ushort Spid;
    byte id;
    public Pacotes(Stream s, ushort spid) { this.s = s; Spid = spid; }

    // Lê uma mensagem inteira (até o pacote com o bit 0x01 de fim); null no fim da conexão.
    public Mensagem Le()
    {
        var h = new byte[8];
        var dados = new MemoryStream();
        Mensagem m = null;
        while (true)
        {
            if (!LeTudo(h)) return null;
            int len = h[2] << 8 | h[3];
            var corpo = new byte[len - 8];
            if (!LeTudo(corpo)) return null;
            m ??= new Mensagem { Tipo = h[0] };
            m.Status |= h[1];
            dados.Write(corpo);
            if ((h[1] & 0x01) != 0) break;
        }
        m.Dados = dados.ToArray();
        return m;
    }

    bool LeTudo(byte[] b)
    {
        for (int o = 0; o < b.Length;)
        {
            int n = s.Read(b, o, b.Length - o);
            if (n <= 0) return false;
            o += n;
        }
        return true;
    }

    public void Envia(byte[] dados, byte tipo = 0x04)
    {
        int max = Tamanho - 8, o = 0;
        do
        {
            int n = Math.Min(max, dados.Length - o);
            bool ultimo = o + n >= dados.Length;
            var p = new byte[n + 8];
            p[0] = tipo; p[1] = (byte)(ultimo ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(Spid >> 8); p[5] = (byte)Spid; p[6] = ++id;
            Buffer.BlockCopy(dados, o, p, 8, n);
            s.Write(p, 0, p.Length);
            o += n;
        } while (o < dados.Length);
        s.Flush();
    }
}

// Tipo de uma coluna de resultado, como o SQL Server a descreveria.
sealed class Coluna
{
    public string Nome; public byte Tipo; public byte Tam; public byte Prec, Esc; public bool Max;
    public static Coluna Int(int tam) => new() { Tipo = 0x26, Tam = (byte)tam };
    public static Coluna Dec(int p, int s) => new() { Tipo = 0x6A, Tam = 17, Prec = (byte)p, Esc = (byte)s };
    public static Coluna Flt() => new() { Tipo = 0x6D, Tam = 8 };
    public static Coluna Data() => new() { Tipo = 0x6F, Tam = 8 };
    public static Coluna Bit() => new() { Tipo = 0x68, Tam = 1 };
    public static Coluna Texto(bool max) => new() { Tipo = 0xE7, Max = max };
}

sealed class Saida
{
    /// <summary>
    /// Every text column carries this one fixed collation, whereas SQL Server sends each column's
    /// own collation.
    /// </summary>
    public static readonly byte[] Colacao = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Base = new(1900, 1, 1);
    readonly MemoryStream ms = new();
    readonly BinaryWriter w;
    public Saida() { w = new BinaryWriter(ms); }

    public long Pos => ms.Length;
    public void Trunca(long p) { w.Flush(); ms.SetLength(p); }
    public byte[] Bytes() { w.Flush(); return ms.ToArray(); }

    public void B(int v) => w.Write((byte)v);
    public void U16(int v) => w.Write((ushort)v);
    public void I32(int v) => w.Write(v);
    public void I64(long v) => w.Write(v);
    public void Raw(byte[] b) => w.Write(b);
    public void BVarChar(string s) { B(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

    public void Done(int tok, int status, int cmd = 0, long count = 0) { B(tok); U16(status); U16(cmd); I64(count); }
    public void ReturnStatus(int v) { B(0x79); I32(v); }

    public void EnvStr(int tipo, string novo, string velho)
    {
        B(0xE3); U16(3 + 2 * (novo.Length + velho.Length)); B(tipo); BVarChar(novo); BVarChar(velho);
    }
    public void EnvBin(int tipo, byte[] novo, byte[] velho)
    {
        B(0xE3); U16(3 + novo.Length + velho.Length); B(tipo);
        B(novo.Length); Raw(novo); B(velho.Length); Raw(velho);
    }

    public void Erro(string msg, int numero = 50000, int classe = 16)
    {
        if (msg.Length > 4000) msg = msg.Substring(0, 4000);
        // The server name is fixed and the line number is always 1, whereas SQL Server reports its
        // own server name and the line that raised the error; messages are also cut at 4000
        // characters here.
        const string srv = "SqlServerStandIn";
        B(0xAA); U16(4 + 1 + 1 + 2 + 2 * msg.Length + 1 + 2 * srv.Length + 1 + 4);
        I32(numero); B(1); B(classe); UsVarChar(msg); BVarChar(srv); BVarChar(""); I32(1);
    }

    public void LoginAck()
    {
        const string prog = "Microsoft SQL Server";
        B(0xAD); U16(1 + 4 + 1 + 2 * prog.Length + 4);
        // The TDS and product version bytes are fixed, whereas SQL Server reports its own
        // versions.
        B(1); Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(prog); Raw(new byte[] { 15, 0, 0x07, 0xD0 });
    }

    public void ColMetadata(List<Coluna> cols)
    {
        B(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            // Every column gets user type 0 and only the nullable flag, whereas SQL Server sets
            // these flags per column, for example for identity or not-null columns.
            I32(0); U16(0x0001); B(c.Tipo);
            if (c.Tipo == 0xE7) { U16(c.Max ? 0xFFFF : 8000); Raw(Colacao); }
            else if (c.Tipo == 0x6A) { B(17); B(c.Prec); B(c.Esc); }
            else B(c.Tam);
            var nome = c.Nome ?? "";
            BVarChar(nome.Length > 128 ? nome.Substring(0, 128) : nome);
        }
    }

    // Um valor de linha (ROW) já convertido: long, decimal, double, DateTime, bool, string ou null.
    public void Valor(Coluna c, object v)
    {
        switch (c.Tipo)
        {
            case 0xE7:
                if (c.Max)
                {
                    if (v == null) { I64(-1); return; }
                    var b = Encoding.Unicode.GetBytes((string)v);
                    I64(b.Length);
                    if (b.Length > 0) { I32(b.Length); Raw(b); }
                    I32(0);
                }
                else
                {
                    if (v == null) { U16(0xFFFF); return; }
                    var b = Encoding.Unicode.GetBytes((string)v);
                    U16(b.Length); Raw(b);
                }
                return;
        }
        if (v == null) { B(0); return; }
        switch (c.Tipo)
        {
            case 0x26: B(c.Tam); if (c.Tam == 4) I32((int)(long)v); else I64((long)v); break;
            case 0x68: B(1); B((bool)v ? 1 : 0); break;
            case 0x6D: B(8); w.Write((double)v); break;
            case 0x6F:
                var d = (DateTime)v;
                long tiques = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                int dias = (d.Date - Base).Days;
                if (tiques >= 300L * 86400) { dias++; tiques -= 300L * 86400; }
                B(8); I32(dias); I32((int)tiques); break;
            case 0x6A:
                var m = new BigInteger(Math.Round((decimal)v * Pot10(c.Esc), MidpointRounding.AwayFromZero));
                var mag = BigInteger.Abs(m).ToByteArray();
                var dezesseis = new byte[16];
                Array.Copy(mag, dezesseis, Math.Min(16, mag.Length));
                // Decimals always take 17 bytes here, whereas SQL Server sizes them at 5, 9, 13 or
                // 17 bytes by precision.
                B(17); B(m.Sign < 0 ? 0 : 1); Raw(dezesseis); break;
        }
    }

    public static decimal Pot10(int n) { decimal p = 1; while (n-- > 0) p *= 10; return p; }
}
