/*
 * Gathers static helpers: a log writer, decimal rounding and truncation, server clock reads,
 * string cleanup and checks, file helpers and one database lookup. DataServidor and
 * LocalizarEmpresaContabilidade each open their own connection through ConexaoSql and dispose it,
 * so they never join a caller's transaction; HoraServidor builds on DataServidor.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DB;
using POJOS;

namespace UTEIS
{
    public static class UteisForms
    {
        private static readonly object travaLog = new object();

        public static void ArquivoLog(string caminho, string texto)
        {
            // The lock stops concurrent calls in this process from interleaving; each line reads
            // "dd/MM/yyyy HH:mm:ss - texto", stamped with the local clock.
            lock (travaLog)
                File.AppendAllText(caminho, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " - " + texto + Environment.NewLine);
        }

        public static decimal ArredonaDecimal(decimal valor, int casas)
        {
            // AwayFromZero moves midpoints away from zero: 2.345 to 2 places gives 2.35, where the
            // default banker's rounding gives 2.34.
            return Math.Round(valor, casas, MidpointRounding.AwayFromZero);
        }

        public static decimal TruncateDecimal(decimal valor, int casas)
        {
            // For example, 1.239 with casas 2 gives fator 100; 123.9 truncates to 123, for a
            // result of 1.23. -1.239 gives -1.23, because truncation goes toward zero.
            decimal fator = (decimal)Math.Pow(10, casas);
            return Math.Truncate(valor * fator) / fator;
        }

        // A data e a hora vem do servidor de banco de dados, como em todo o ERP.
        public static DateTime DataServidor()
        {
            ConexaoSql conexao = new ConexaoSql();
            using (SqlConnection Conn = conexao.Open())
            {
                return Convert.ToDateTime(new SqlCommand("SELECT GETDATE()", Conn).ExecuteScalar());
            }
        }

        public static TimeSpan HoraServidor()
        {
            DateTime agora = DataServidor();
            // Keeps only hours, minutes and seconds; the date and the milliseconds are dropped.
            return new TimeSpan(agora.Hour, agora.Minute, agora.Second);
        }

        public static string formataData(string data)
        {
            // Parses with the current culture, so the accepted input depends on it; unparsable
            // text throws FormatException, and null gives DateTime.MinValue, shown as
            // "01/01/0001".
            return Convert.ToDateTime(data).ToString("dd/MM/yyyy");
        }

        public static string removeCaracteresEspeciais(string texto)
        {
            StringBuilder retorno = new StringBuilder();
            // FormD splits "ã" into "a" plus a combining mark, which is then skipped, so "São
            // Paulo!" becomes "Sao Paulo"; null gives "".
            foreach (char c in (texto ?? "").Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == ',' || c == '-' || c == '/')
                    retorno.Append(c);
            }
            return retorno.ToString().Normalize(NormalizationForm.FormC).Trim();
        }

        public static string LerArquivoTXT(string caminho)
        {
            if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho))
                return "";
            return File.ReadAllText(caminho);
        }

        public static string SoNumeros(string texto)
        {
            return new string((texto ?? "").Where(char.IsDigit).ToArray());
        }

        public static bool IsNumeric(string texto)
        {
            // Depends on the current culture: where the decimal separator is a comma, "1,5" counts
            // as numeric.
            return double.TryParse(texto, NumberStyles.Number, CultureInfo.CurrentCulture, out _);
        }

        public static bool IsInteiro(string texto)
        {
            // Same check as ValidaConvertStringTOInt; returns false for null, for "12.0" and for
            // values outside the int range.
            return int.TryParse(texto, out _);
        }

        public static bool ValidaConvertStringTOInt(string texto)
        {
            return int.TryParse(texto, out _);
        }

        // Aguarda ate o tempo informado (em segundos) que o arquivo apareca.
        public static bool VerficaRetorno(string arquivo, int segundos)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            // Polls every 100 ms against the local clock; with segundos 0, a missing file returns
            // false after at most one wait.
            while (!File.Exists(arquivo))
            {
                if (DateTime.Now > limite)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static string RetornaNomeArquivoPathInteiro(string caminho)
        {
            // Backslashes become '/', so a Windows path such as C:\dados\nota.xml yields nota.xml
            // on any platform.
            return Path.GetFileName((caminho ?? "").Replace('\\', '/'));
        }

        public static EmpresaContabilidade LocalizarEmpresaContabilidade()
        {
            ConexaoSql conexao = new ConexaoSql();
            using (SqlConnection Conn = conexao.Open())
            {
                SqlCommand cmd = new SqlCommand("SELECT cnpj_empresa_contabilidade FROM empresa_contabilidade (NOLOCK) WHERE empresa_id = @empresa_id", Conn);
                cmd.Parameters.AddWithValue("@empresa_id", UteisEmpresa.IdEmpresa);
                object cnpj = cmd.ExecuteScalar();
                // A missing row gives null and a NULL column gives DBNull; in both cases the
                // method returns null.
                if (cnpj == null || cnpj == DBNull.Value)
                    return null;
                return new EmpresaContabilidade { cnpj_empresa_contabilidade = cnpj.ToString() };
            }
        }
    }
}
