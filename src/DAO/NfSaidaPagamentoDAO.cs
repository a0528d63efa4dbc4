using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using POJOS;
using static DAO.Leitura;

namespace DAO
{
    public class NfSaidaPagamentoDAO
    {
        private SqlConnection Conn;

        public NfSaidaPagamentoDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        // Condicao: texto do chamador com o alias E (WHERE E.nf_saida_id = N), vai por ultimo
        public List<NfSaidaPagamento> TodosRegistros(string Condicao, SqlTransaction Tran)
        {
            // The LEFT JOIN keeps a payment even when its forma_pagamento row is missing;
            // forma_pagamento_nfe_id and codigo_adm_mfe_sat then read as empty strings, since
            // DBNull.ToString() gives "".
            string strSQL = " SELECT E.forma_pagamento_id , E.valor , E.troco , F.forma_pagamento_nfe_id , F.codigo_adm_mfe_sat " +
                            "  FROM nf_saida_pagamento E (NOLOCK) " +
                            "    LEFT JOIN forma_pagamento F (NOLOCK) ON (F.forma_pagamento_id = E.forma_pagamento_id) " + Condicao;
            List<NfSaidaPagamento> lista = new List<NfSaidaPagamento>();
            // When a transaction is given, the command must run on that transaction's own
            // connection, or ExecuteReader throws.
            using (SqlCommand command = new SqlCommand(strSQL, Tran != null ? Tran.Connection : Conn, Tran))
            using (SqlDataReader data = command.ExecuteReader())
            {
                while (data.Read())
                {
                    // Cartao is not read here, so it keeps its default "N".
                    NfSaidaPagamento rm = new NfSaidaPagamento();
                    rm.forma_pagamento_id = Int(data["forma_pagamento_id"]);
                    rm.forma_pagamento_nfe_id = data["forma_pagamento_nfe_id"].ToString();
                    rm.valor = Dec(data["valor"]);
                    rm.Troco = Dec(data["troco"]);
                    rm.codigo_adm_mfe_sat = data["codigo_adm_mfe_sat"].ToString();
                    lista.Add(rm);
                }
            }
            return lista;
        }

        public decimal RetornaValorTroco(int IdNfSaida)
        {
            using (SqlCommand command = new SqlCommand("SELECT SUM(troco) AS troco FROM nf_saida_pagamento (NOLOCK) WHERE nf_saida_id = @nf_saida_id", Conn))
            {
                command.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                return Dec(command.ExecuteScalar());
            }
        }

        // (pagamentos - troco) - valor da nota: 0 quando os pagamentos fecham com a nota
        public decimal CompararValorPagamentoComNf(int IdNfSaida, decimal ValorNf)
        {
            using (SqlCommand command = new SqlCommand("SELECT SUM(valor) AS valor , SUM(troco) AS troco FROM nf_saida_pagamento (NOLOCK) WHERE nf_saida_id = @nf_saida_id", Conn))
            {
                command.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                using (SqlDataReader data = command.ExecuteReader())
                {
                    // An aggregate with no GROUP BY returns one row even when nothing matches, so
                    // the result of Read() is not checked.
                    data.Read();
                    // For example, payments of 100 and 50 with troco 10 against a note of 145 give
                    // (150 - 10) - 145 = -5, meaning the payments fall 5 short; a positive result
                    // means they exceed the note.
                    return (Dec(data["valor"]) - Dec(data["troco"])) - ValorNf;
                }
            }
        }
    }
}
