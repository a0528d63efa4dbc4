/*
 * Looks up product and ANP data. LocalizarRegistro finds one produto by a column the caller names
 * and returns only its codigo_anp; DescricaoAnp turns such a code into the description stored in
 * the anp table.
 */
using System;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using POJOS;

namespace DAO
{
    public class ProdutoDAO
    {
        private SqlConnection Conn;

        public ProdutoDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        // localiza pelo campo informado (coluna de produto); produtos sao comuns as empresas, IdEmpresa e Opcao nao filtram
        public Produto LocalizarRegistro(string Valor, string Campo, SqlTransaction Tran, int IdEmpresa, bool Opcao)
        {
            // Only a bare identifier passes: "codigo_barras" is accepted, while null, "P.id" or
            // "id = 1" throw ArgumentException before any SQL is built.
            if (!Regex.IsMatch(Campo ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
                throw new ArgumentException("Campo inválido: " + Campo);
            string strSQL = " SELECT TOP 1 P.codigo_anp FROM produto P (NOLOCK) WHERE P." + Campo + " = @valor ";
            using (SqlCommand command = new SqlCommand(strSQL, Tran != null ? Tran.Connection : Conn, Tran))
            {
                // A null Valor becomes DBNull, and under the default ANSI_NULLS setting "= NULL"
                // matches no row, so the method then returns null.
                command.Parameters.AddWithValue("@valor", (object)Valor ?? DBNull.Value);
                using (SqlDataReader data = command.ExecuteReader())
                {
                    if (!data.Read())
                        return null;
                    Produto rm = new Produto();
                    rm.codigo_anp = data["codigo_anp"].ToString();
                    return rm;
                }
            }
        }

        public string DescricaoAnp(string CodigoAnp)
        {
            using (SqlCommand command = new SqlCommand("SELECT TOP 1 A.descricao FROM anp A (NOLOCK) WHERE A.codigo_anp = @codigo_anp", Conn))
            {
                command.Parameters.AddWithValue("@codigo_anp", (object)CodigoAnp ?? DBNull.Value);
                object valor = command.ExecuteScalar();
                // A missing row gives null and a NULL description gives DBNull; both come back as
                // "".
                return valor == null ? "" : valor.ToString();
            }
        }
    }
}
