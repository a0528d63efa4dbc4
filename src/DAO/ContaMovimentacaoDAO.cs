/*
 * Inserts one movement row into conta_movimentacao from a ContaMovimentacao and returns its new
 * identity. The insert and the identity read travel as one batch, inside the caller's transaction
 * when one is passed, so the id returned belongs to this insert.
 */
using System;
using System.Data.SqlClient;
using POJOS;

namespace DAO
{
    public class ContaMovimentacaoDAO
    {
        private SqlConnection Conn;

        public ContaMovimentacaoDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        public int InserirRegistro(ContaMovimentacao rm, SqlTransaction Tran)
        {
            // SCOPE_IDENTITY reads the identity made in this batch's scope, so inserts by triggers
            // or other sessions don't change the result.
            string strSQL = "INSERT INTO conta_movimentacao (plano_conta_id , conta_bancaria_id , pagamento_id , centro_receita_id , centro_custo_id , " +
                            "       data_lancamento , data_competencia , valor_credito , observacao , historico_id , usuario_cadastro_id , " +
                            "       conta_pagar_receber_id , nf_entrada_id , nf_saida_id , conta_movimentacao_transferencia_id , empresa_id , forma_pagamento_id) " +
                            "VALUES (@plano_conta_id , @conta_bancaria_id , @pagamento_id , @centro_receita_id , @centro_custo_id , " +
                            "       @data_lancamento , @data_competencia , @valor_credito , @observacao , @historico_id , @usuario_cadastro_id , " +
                            "       @conta_pagar_receber_id , @nf_entrada_id , @nf_saida_id , @conta_movimentacao_transferencia_id , @empresa_id , @forma_pagamento_id); " +
                            "SELECT SCOPE_IDENTITY()";
            // Tran's connection is required when Tran is set; a null Tran runs on Conn with
            // autocommit.
            using (SqlCommand command = new SqlCommand(strSQL, Tran != null ? Tran.Connection : Conn, Tran))
            {
                command.Parameters.AddWithValue("@plano_conta_id", rm.plano_conta_id);
                command.Parameters.AddWithValue("@conta_bancaria_id", rm.conta_bancaria_id);
                command.Parameters.AddWithValue("@pagamento_id", rm.pagamento_id);
                command.Parameters.AddWithValue("@centro_receita_id", rm.centro_receita_id);
                command.Parameters.AddWithValue("@centro_custo_id", rm.centro_custo_id);
                // Only the two dates and observacao get the DBNull fallback, so a null in any of
                // them is stored as NULL; the other fields are passed as they are.
                command.Parameters.AddWithValue("@data_lancamento", (object)rm.data_lancamento ?? DBNull.Value);
                command.Parameters.AddWithValue("@data_competencia", (object)rm.data_competencia ?? DBNull.Value);
                command.Parameters.AddWithValue("@valor_credito", rm.valor_credito);
                command.Parameters.AddWithValue("@observacao", (object)rm.observacao ?? DBNull.Value);
                command.Parameters.AddWithValue("@historico_id", rm.historico_id);
                command.Parameters.AddWithValue("@usuario_cadastro_id", rm.usuario_cadastro_id);
                command.Parameters.AddWithValue("@conta_pagar_receber_id", rm.conta_pagar_receber_id);
                command.Parameters.AddWithValue("@nf_entrada_id", rm.nf_entrada_id);
                command.Parameters.AddWithValue("@nf_saida_id", rm.nf_saida_id);
                command.Parameters.AddWithValue("@conta_movimentacao_transferencia_id", rm.conta_movimentacao_transferencia_id);
                command.Parameters.AddWithValue("@empresa_id", rm.empresa_id);
                command.Parameters.AddWithValue("@forma_pagamento_id", rm.forma_pagamento_id);
                // The INSERT returns no rows, so ExecuteScalar takes the SELECT's value; it
                // arrives as a decimal and Convert.ToInt32 turns it into an int, throwing if it
                // passes int range.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
