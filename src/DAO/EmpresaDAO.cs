/*
 * Reads the three cnpj_autorizado columns of one company from empresa into an Empresa, on the
 * constructor's connection and without a transaction.
 */
using System.Data.SqlClient;
using POJOS;

namespace DAO
{
    public class EmpresaDAO
    {
        private SqlConnection Conn;

        public EmpresaDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        public Empresa LocalizarRegistro(int IdEmpresa)
        {
            string strSQL = " SELECT E.cnpj_autorizado1 , E.cnpj_autorizado2 , E.cnpj_autorizado3 FROM empresa E (NOLOCK) WHERE E.empresa_id = @empresa_id ";
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            {
                command.Parameters.AddWithValue("@empresa_id", IdEmpresa);
                using (SqlDataReader data = command.ExecuteReader())
                {
                    // A missing company returns null; a NULL column comes back as an empty string,
                    // so an unset slot and an empty one look the same.
                    if (!data.Read())
                        return null;
                    Empresa rm = new Empresa();
                    rm.cnpj_autorizado1 = data["cnpj_autorizado1"].ToString();
                    rm.cnpj_autorizado2 = data["cnpj_autorizado2"].ToString();
                    rm.cnpj_autorizado3 = data["cnpj_autorizado3"].ToString();
                    return rm;
                }
            }
        }
    }
}
