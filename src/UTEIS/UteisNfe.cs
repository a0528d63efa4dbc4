/*
 * Static helpers for invoice data: text replacement and mask stripping, decimal rounding to a
 * fixed number of places, a state-code lookup, GTIN check-digit validation, and a database total
 * of approximate taxes for an outgoing invoice.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using DB;

namespace UTEIS
{
    public static class UteisNfe
    {
        /// <summary>
        /// Each entry is a two-letter state followed by its two-digit code. ObterCodigoUF matches
        /// the first two characters and returns the rest, so "sp" gives "35" and an unknown state
        /// gives "".
        /// </summary>
        private static readonly string[] Ufs = { "RO11", "AC12", "AM13", "RR14", "PA15", "AP16", "TO17", "MA21", "PI22", "CE23", "RN24", "PB25", "PE26",
            "AL27", "SE28", "BA29", "MG31", "ES32", "RJ33", "SP35", "PR41", "SC42", "RS43", "MS50", "MT51", "GO52", "DF53" };

        public static string trocaCaracter(string texto, string de, string para)
        {
            return (texto ?? "").Replace(de, para);
        }

        public static string Arredonda(string valor, int casas)
        {
            // Parsing and formatting follow the current culture. Midpoints round away from zero,
            // so 2.345 with casas 2 gives 2.35, not the banker's 2.34.
            return Math.Round(Convert.ToDecimal(valor), casas, MidpointRounding.AwayFromZero).ToString("F" + casas);
        }

        // Tributos aproximados da nota (Lei 12.741): valor de cada item pelas aliquotas do IBPT do seu NCM.
        public static decimal GeraTotalTributos(int IdNfSaida)
        {
            ConexaoSql conexao = new ConexaoSql();
            using (SqlConnection Conn = conexao.Open())
            {
                // Items whose product NCM has no ibpt row add nothing. An invoice with no items
                // yields NULL, which the return turns into 0.
                SqlCommand cmd = new SqlCommand(" SELECT SUM(NS.valor_total * (ISNULL(T.aliquota_nacional, 0) + ISNULL(T.aliquota_estadual, 0) + ISNULL(T.aliquota_municipal, 0)) / 100) " +
                                                "  FROM nf_saida_itens NS (NOLOCK) " +
                                                "    INNER JOIN produto P (NOLOCK) ON (P.produto_id = NS.produto_id) " +
                                                "    LEFT JOIN ibpt T (NOLOCK) ON (T.ncm = P.ncm) " +
                                                " WHERE NS.nf_saida_id = @nf_saida_id", Conn);
                cmd.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                object total = cmd.ExecuteScalar();
                return total == null || total == DBNull.Value ? 0 : Math.Round(Convert.ToDecimal(total), 2);
            }
        }

        public static string ObterCodigoUF(string uf)
        {
            string codigo = Ufs.FirstOrDefault(u => u.Substring(0, 2) == (uf ?? "").ToUpper());
            return codigo == null ? "" : codigo.Substring(2);
        }

        public static bool ValidadaGTIN(string gtin)
        {
            gtin = gtin ?? "";
            if (!(gtin.Length == 8 || gtin.Length == 12 || gtin.Length == 13 || gtin.Length == 14) || !gtin.All(char.IsDigit))
                return false;
            int soma = 0;
            // The weights alternate 3 and 1, starting from the digit just left of the check digit.
            // For 12345670 the sum is 7·3+6+5·3+4+3·3+2+1·3 = 60, so the check digit must be 0.
            for (int i = 0; i < gtin.Length - 1; i++)
                soma += (gtin[gtin.Length - 2 - i] - '0') * (i % 2 == 0 ? 3 : 1);
            return (10 - soma % 10) % 10 == gtin[gtin.Length - 1] - '0';
        }

        public static bool verificaDigito(string ean)
        {
            return ValidadaGTIN(ean);
        }

        public static string removerMascara(string texto)
        {
            return new string((texto ?? "").Where(c => c != '.' && c != '-' && c != '/' && c != '(' && c != ')' && c != ' ').ToArray());
        }
    }
}
