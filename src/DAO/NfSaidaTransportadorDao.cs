/*
 * Loads the transport data of one nf_saida into an NfSaidaTransportador, or returns null when the
 * note has no row in nf_saida_transportador. The query runs on the constructor's connection with
 * no transaction, and each column maps by name to the property of the same name.
 */
using System;
using System.Data.SqlClient;
using POJOS;
using static DAO.Leitura;

namespace DAO
{
    public class NfSaidaTransportadorDao
    {
        private SqlConnection Conn;

        public NfSaidaTransportadorDao(SqlConnection conn)
        {
            Conn = conn;
        }

        public NfSaidaTransportador LocalizarRegistro(int IdNfSaida)
        {
            // TOP 1 has no ORDER BY, so if a note had several rows, which one comes back is not
            // fixed.
            string strSQL = " SELECT TOP 1 T.transportador_id , T.placa , T.uf_placa , T.esp , T.qvol , T.marca , T.vol , T.peso_liquido , T.peso_bruto " +
                            "  FROM nf_saida_transportador T (NOLOCK) " +
                            " WHERE T.nf_saida_id = @nf_saida_id ";
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            {
                command.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                using (SqlDataReader data = command.ExecuteReader())
                {
                    // A missing row is signalled by null rather than by an empty object.
                    if (!data.Read())
                        return null;
                    NfSaidaTransportador rm = new NfSaidaTransportador();
                    rm.transportador_id = Int(data["transportador_id"]);
                    rm.placa = data["placa"].ToString();
                    rm.uf_placa = data["uf_placa"].ToString();
                    rm.esp = data["esp"].ToString();
                    rm.qvol = Int(data["qvol"]);
                    rm.marca = data["marca"].ToString();
                    rm.vol = data["vol"].ToString();
                    rm.peso_liquido = Dec(data["peso_liquido"]);
                    rm.peso_bruto = Dec(data["peso_bruto"]);
                    return rm;
                }
            }
        }
    }
}
