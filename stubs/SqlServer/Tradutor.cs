// Stand-in for SQL Server, written for this project (not part of SQL Server): turns the T-SQL that the
// project's SQL and schema contain into SQLite's SQL. Only what the project uses is translated.
using System.Text;
using System.Text.RegularExpressions;

static class Tradutor
{
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    const char A = '\u0001', F = '\u0002'; // marcam literais de texto retirados enquanto se traduz

    // Divide em comandos (';' fora de literais e comentários), cada um já traduzido.
    public static List<string> Comandos(string sql, bool schema = false)
    {
        if (schema) sql = Regex.Replace(sql, @"^\s*GO\s*;?\s*$", ";", RegexOptions.Multiline | I);
        var lits = new List<string>();
        var res = new List<string>();
        foreach (var parte in Mascara(sql, lits).Split(';'))
        {
            var t = Traduz(parte).Trim();
            if (t.Length > 0) res.Add(Restaura(t, lits));
        }
        return res;
    }

    static string Mascara(string s, List<string> lits)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'')
            {
                int j = i + 1;
                while (j < s.Length && !(s[j] == '\'' && (j + 1 >= s.Length || s[j + 1] != '\''))) j += s[j] == '\'' ? 2 : 1;
                lits.Add(s.Substring(i, Math.Min(j, s.Length - 1) - i + 1));
                sb.Append(A).Append(lits.Count - 1).Append(F);
                i = j;
            }
            else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                sb.Append('\n');
            }
            else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int j = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = j < 0 ? s.Length : j + 1;
                sb.Append(' ');
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    static string Restaura(string s, List<string> lits) =>
        Regex.Replace(s, A + @"(\d+)" + F, m => lits[int.Parse(m.Groups[1].Value)]);

    static string Traduz(string s)
    {
        s = Regex.Replace(s, @"\bWITH\s*\(\s*NOLOCK\s*\)", " ", I);
        s = Regex.Replace(s, @"\(\s*NOLOCK\s*\)", " ", I);
        s = Regex.Replace(s, @"\bN(?=" + A + ")", "");
        s = Regex.Replace(s, @"(\[dbo\]|\bdbo)\s*\.", "", I);
        s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", I);
        s = Regex.Replace(s, @"\bLEN\s*\(", "LENGTH(", I);
        s = Regex.Replace(s, @"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", "last_insert_rowid()", I);
        s = Regex.Replace(s, @"(?<!@)@(\w+)", m => "@" + m.Groups[1].Value.ToLowerInvariant());
        // esquema
        s = Regex.Replace(s, @"\b(BIG)?INT(EGER)?\s+(NOT\s+NULL\s+)?IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY(\s+(NON)?CLUSTERED)?",
            "INTEGER PRIMARY KEY AUTOINCREMENT", I);
        s = Regex.Replace(s, @"\b(BIG)?INT(EGER)?\s+(NOT\s+NULL\s+)?IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?", "INTEGER $3", I);
        s = Regex.Replace(s, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "TEXT", I);
        s = Regex.Replace(s, @"\bVARBINARY\s*\(\s*MAX\s*\)", "BLOB", I);
        s = Regex.Replace(s, @"\b(NON)?CLUSTERED\b", "", I);
        // CAST(x AS DATETIME) -> (x), de dentro para fora
        var casts = Regex.Matches(s, @"\bCAST\s*\(", I);
        for (int k = casts.Count - 1; k >= 0; k--)
        {
            int ini = casts[k].Index, abre = ini + casts[k].Length - 1, fim = Fecha(s, abre);
            if (fim < 0) continue;
            // Only casts to the datetime types are unwrapped; any other CAST is left for SQLite to
            // evaluate under its own type rules.
            var m = Regex.Match(s.Substring(abre + 1, fim - abre - 1), @"^(.*)\s+AS\s+(SMALL)?DATETIME2?\s*$", I | RegexOptions.Singleline);
            if (m.Success) s = s.Substring(0, ini) + "(" + m.Groups[1].Value + ")" + s.Substring(fim + 1);
        }
        // SELECT TOP n ... -> SELECT ... LIMIT n
        var top = Regex.Match(s, @"^(\s*SELECT\s+(DISTINCT\s+)?)TOP\s*(\(\s*)?(\d+|@\w+)\s*\)?", I);
        if (top.Success) s = top.Groups[1].Value + s.Substring(top.Length) + " LIMIT " + top.Groups[4].Value;
        // GETDATE becomes local time as text to the millisecond, whereas SQL Server returns a
        // datetime value.
        s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))", I);
        return s;
    }

    static int Fecha(string s, int abre)
    {
        int d = 0;
        for (int i = abre; i < s.Length; i++)
            if (s[i] == '(') d++;
            else if (s[i] == ')' && --d == 0) return i;
        return -1;
    }

    // Itens da lista do SELECT (no nível de fora), ou null.
    public static List<string> ItensSelect(string sql)
    {
        var lits = new List<string>();
        var s = Mascara(sql, lits);
        var m = Regex.Match(s, @"^\s*SELECT\s+(DISTINCT\s+)?", I);
        if (!m.Success) return null;
        var itens = new List<string>();
        int d = 0, ini = m.Length;
        for (int i = ini; i <= s.Length; i++)
        {
            bool fim = i == s.Length || (d == 0 && Regex.IsMatch(s.Substring(i, Math.Min(6, s.Length - i)), @"^\WFROM\W", I));
            if (fim || (d == 0 && s[i] == ','))
            {
                itens.Add(Restaura(s.Substring(ini, i - ini + (fim && i < s.Length ? 1 : 0)), lits));
                ini = i + 1;
                if (fim) break;
            }
            else if (s[i] == '(') d++;
            else if (s[i] == ')') d--;
        }
        return itens;
    }

    public static IEnumerable<string> Tabelas(string sql) =>
        Regex.Matches(sql, @"\b(?:FROM|JOIN)\s+([\w\[\]\.""]+)", I)
             .Select(m => m.Groups[1].Value.Split('.').Last().Trim('[', ']', '"'));
}
