/*
 * Inserts one audit row per call into auditoria. The command runs inside the given transaction
 * when one is passed, so the row commits or rolls back with that work; otherwise it runs on the
 * constructor's connection.
 */
using System;
using System.Data.SqlClient;

namespace DAO
{
    public class AuditoriaDAO
    {
        private SqlConnection Conn;

        public AuditoriaDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        public void InsereRegistroTransacao(int IdUsuario, DateTime DataHora, string Titulo, string Descricao, string Modulo, string Tipo, int IdEmpresa, SqlTransaction Tran)
        {
            string strSQL = "INSERT INTO auditoria (usuario_id , data_hora , titulo , descricao , modulo , tipo , empresa_id) " +
                            "VALUES (@usuario_id , @data_hora , @titulo , @descricao , @modulo , @tipo , @empresa_id)";
            // A command enlisted in Tran must use Tran's connection.
            using (SqlCommand command = new SqlCommand(strSQL, Tran != null ? Tran.Connection : Conn, Tran))
            {
                command.Parameters.AddWithValue("@usuario_id", IdUsuario);
                command.Parameters.AddWithValue("@data_hora", DataHora);
                // Null text becomes DBNull.Value and is stored as NULL; a plain null value would
                // leave the parameter unsupplied and the insert would fail.
                command.Parameters.AddWithValue("@titulo", (object)Titulo ?? DBNull.Value);
                command.Parameters.AddWithValue("@descricao", (object)Descricao ?? DBNull.Value);
                command.Parameters.AddWithValue("@modulo", (object)Modulo ?? DBNull.Value);
                command.Parameters.AddWithValue("@tipo", (object)Tipo ?? DBNull.Value);
                command.Parameters.AddWithValue("@empresa_id", IdEmpresa);
                command.ExecuteNonQuery();
            }
        }
    }
}
