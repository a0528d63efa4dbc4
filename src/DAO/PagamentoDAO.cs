/*
 * Inserts one pagamento row and returns its new identity. The id is read by SCOPE_IDENTITY() in
 * the same batch and is also written back into rm.IdPagamento.
 */
using System;
using System.Data.SqlClient;
using POJOS;

namespace DAO
{
    public class PagamentoDAO
    {
        private SqlConnection Conn;

        public PagamentoDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        // grava o cabecalho do pagamento e devolve o novo id em rm.IdPagamento
        public int InserirRegistro(Pagamento rm, SqlTransaction Tran)
        {
            string strSQL = "INSERT INTO pagamento (tipo , data_pagamento , valor , empresa_id , observacao) " +
                            "VALUES (@tipo , @data_pagamento , @valor , @empresa_id , @observacao); SELECT SCOPE_IDENTITY()";
            // When Tran is given the insert joins it, so a rollback of the caller's transaction
            // also removes the row.
            using (SqlCommand command = new SqlCommand(strSQL, Tran != null ? Tran.Connection : Conn, Tran))
            {
                // A null Tipo or Observacao is sent as DBNull.Value, because a parameter whose
                // value is plain null would not be sent at all.
                command.Parameters.AddWithValue("@tipo", (object)rm.Tipo ?? DBNull.Value);
                command.Parameters.AddWithValue("@data_pagamento", rm.DataPagamento);
                command.Parameters.AddWithValue("@valor", rm.Valor);
                command.Parameters.AddWithValue("@empresa_id", rm.IdEmpresa);
                command.Parameters.AddWithValue("@observacao", (object)rm.Observacao ?? DBNull.Value);
                rm.IdPagamento = Convert.ToInt32(command.ExecuteScalar());
                return rm.IdPagamento;
            }
        }
    }
}
