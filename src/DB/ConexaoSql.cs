using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace DB
{
    public class ConexaoSql
    {
        // A string de conexao vem do arquivo de configuracao do programa (connectionStrings "ERP"); um teste pode defini-la aqui.
        public static string StringConexao = ConfigurationManager.ConnectionStrings["ERP"]?.ConnectionString;

        SqlConnection Conexao;

        public SqlConnection Open()
        {
            Conexao = new SqlConnection(StringConexao);
            Conexao.Open();
            return Conexao;
        }

        public void Close()
        {
            if (Conexao != null && Conexao.State != ConnectionState.Closed)
                Conexao.Close();
        }
    }
}
