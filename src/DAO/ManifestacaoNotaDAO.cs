/*
 * Tracks the newest manifestacao_nota row per company and its last NSU: UltimoIdManifestacao finds
 * or creates that row and returns its id, which AtualizarUltimoNSUporNSU then uses to store a new
 * value. Both run on the constructor's connection without a transaction.
 */
using System;
using System.Data.SqlClient;

namespace DAO
{
    public class ManifestacaoNotaDAO
    {
        private SqlConnection Conn;

        public ManifestacaoNotaDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        // a linha mais recente da empresa, que guarda o ultimo NSU; sem nenhuma, cria a primeira
        public int UltimoIdManifestacao(int IdEmpresa)
        {
            // MAX over no rows yields NULL, read as DBNull, which is what sends the call on to the
            // insert.
            using (SqlCommand command = new SqlCommand("SELECT MAX(manifestacao_nota_id) FROM manifestacao_nota (NOLOCK) WHERE empresa_id = @empresa_id", Conn))
            {
                command.Parameters.AddWithValue("@empresa_id", IdEmpresa);
                object id = command.ExecuteScalar();
                if (id != null && id != DBNull.Value)
                    return Convert.ToInt32(id);
            }
            // Insert and SCOPE_IDENTITY run as one batch, returning the new row's id.
            using (SqlCommand command = new SqlCommand("INSERT INTO manifestacao_nota (empresa_id , ultimo_nsu) VALUES (@empresa_id , '000000000000000'); SELECT SCOPE_IDENTITY()", Conn))
            {
                command.Parameters.AddWithValue("@empresa_id", IdEmpresa);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public void AtualizarUltimoNSUporNSU(int IdManifestacao, string UltimoNsu)
        {
            // A null NSU is stored as NULL; an id with no row updates nothing and raises no error.
            using (SqlCommand command = new SqlCommand("UPDATE manifestacao_nota SET ultimo_nsu = @ultimo_nsu WHERE manifestacao_nota_id = @manifestacao_nota_id", Conn))
            {
                command.Parameters.AddWithValue("@ultimo_nsu", (object)UltimoNsu ?? DBNull.Value);
                command.Parameters.AddWithValue("@manifestacao_nota_id", IdManifestacao);
                command.ExecuteNonQuery();
            }
        }
    }
}
