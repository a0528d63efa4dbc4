/*
 * Fetches the card data (cnpj, bandeira_nfe_id, nsu) stored for one payment form of one nf_saida,
 * and returns null when venda_cartao has no such row. The two keys match columns that
 * NfSaidaPagamentoDAO reads, so a caller can pass a note id together with a listed payment's
 * forma_pagamento_id.
 */
using System;
using System.Data.SqlClient;
using POJOS;
using static DAO.Leitura;

namespace DAO
{
    public class VendaCartaoDAO
    {
        private SqlConnection Conn;

        public VendaCartaoDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        public VendaCartao DadosCartao(int IdNfSaida, int IdFormaPagamento)
        {
            // TOP 1 keeps a single row if the pair repeats; the query runs on Conn with no
            // transaction.
            string strSQL = " SELECT TOP 1 V.cnpj , V.bandeira_nfe_id , V.nsu " +
                            "  FROM venda_cartao V (NOLOCK) " +
                            " WHERE V.nf_saida_id = @nf_saida_id AND V.forma_pagamento_id = @forma_pagamento_id ";
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            {
                command.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                command.Parameters.AddWithValue("@forma_pagamento_id", IdFormaPagamento);
                using (SqlDataReader data = command.ExecuteReader())
                {
                    if (!data.Read())
                        return null;
                    VendaCartao rm = new VendaCartao();
                    rm.Cnpj = data["cnpj"].ToString();
                    rm.bandeira_nfe_id = Int(data["bandeira_nfe_id"]);
                    rm.Nsu = data["nsu"].ToString();
                    return rm;
                }
            }
        }
    }
}
