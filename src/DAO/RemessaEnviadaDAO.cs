/*
 * Records one sent remessa and returns its new identity from SCOPE_IDENTITY(). data_cadastro is
 * set by GETDATE() from the database server's clock, not the client's, and the insert joins Tran
 * when one is given.
 */
using System;
using System.Data.SqlClient;
using POJOS;

namespace DAO
{
    public class RemessaEnviadaDAO
    {
        private SqlConnection Conn;

        public RemessaEnviadaDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        public int InserirRegistro(RemessaEnviada rm, SqlTransaction Tran)
        {
            string strSQL = "INSERT INTO remessa_enviada (numero_remessa , empresa_id , usuario_cadastro_id , data_cadastro) " +
                            "VALUES (@numero_remessa , @empresa_id , @usuario_cadastro_id , GETDATE()); SELECT SCOPE_IDENTITY()";
            using (SqlCommand command = new SqlCommand(strSQL, Tran != null ? Tran.Connection : Conn, Tran))
            {
                command.Parameters.AddWithValue("@numero_remessa", rm.numero_remessa);
                command.Parameters.AddWithValue("@empresa_id", rm.empresa_id);
                command.Parameters.AddWithValue("@usuario_cadastro_id", rm.usuario_cadastro_id);
                // The id is only returned here, since RemessaEnviada has no property to hold it.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
