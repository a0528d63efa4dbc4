/*
 * Loads one person for an id, together with the document, the first address, the city name and the
 * mobile phone, in a single query on the caller's open connection. It returns null when no person
 * row has that id.
 */
using System;
using System.Data.SqlClient;
using POJOS;
using static DAO.Leitura;

namespace DAO
{
    public class PessoaDAO
    {
        private SqlConnection Conn;

        public PessoaDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        public Pessoa LocalizarRegistro(int IdPessoa)
        {
            // The document and contact joins can return several rows for one person. TOP 1 keeps
            // only one of them, and without an ORDER BY the choice among them is not fixed. The
            // address is the one with the smallest pessoa_endereco_id.
            string strSQL = " SELECT TOP 1 P.nome_pessoa , P.razao_social , D.cpfcnpj , D.ie , " +
                            "        E.logradouro , E.numero , E.complemento , E.bairro , E.codibge , E.estado , E.cep , E.codigo_pais , E.nome_pais , " +
                            "        CID.nome_cidade , C.telefone_celular " +
                            "  FROM pessoa P (NOLOCK) " +
                            "    LEFT JOIN pessoa_documento D (NOLOCK) ON (D.pessoa_id = P.pessoa_id) " +
                            "    LEFT JOIN pessoa_endereco E (NOLOCK) ON (E.pessoa_endereco_id = (SELECT MIN(EP.pessoa_endereco_id) FROM pessoa_endereco EP (NOLOCK) WHERE EP.pessoa_id = P.pessoa_id)) " +
                            "    LEFT JOIN cidade CID (NOLOCK) ON (CID.cod_cidade = E.codibge) " +
                            "    LEFT JOIN pessoa_contato C (NOLOCK) ON (C.pessoa_id = P.pessoa_id) " +
                            " WHERE P.pessoa_id = @pessoa_id ";
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            {
                command.Parameters.AddWithValue("@pessoa_id", IdPessoa);
                using (SqlDataReader data = command.ExecuteReader())
                {
                    if (!data.Read())
                        return null;
                    Pessoa rm = new Pessoa();
                    // If a joined row is missing, its columns come back as DBNull, and ToString
                    // turns them into "", so for example a person with no document gets an empty
                    // cpfCnpj.
                    rm.nome_pessoa = data["nome_pessoa"].ToString();
                    rm.razao_social = data["razao_social"].ToString();
                    rm.DocumentoPessoa.cpfCnpj = data["cpfcnpj"].ToString();
                    rm.DocumentoPessoa.ie = data["ie"].ToString();
                    rm.EnderecoPessoa.logradouro = data["logradouro"].ToString();
                    rm.EnderecoPessoa.numero = data["numero"].ToString();
                    rm.EnderecoPessoa.complemento = data["complemento"].ToString();
                    rm.EnderecoPessoa.bairro = data["bairro"].ToString();
                    rm.EnderecoPessoa.codibge = data["codibge"].ToString();
                    rm.EnderecoPessoa.Cidade = data["nome_cidade"].ToString();
                    rm.EnderecoPessoa.Estado = data["estado"].ToString();
                    rm.EnderecoPessoa.cep = data["cep"].ToString();
                    rm.EnderecoPessoa.codigo_pais = Int(data["codigo_pais"]);
                    rm.EnderecoPessoa.nome_pais = data["nome_pais"].ToString();
                    rm.ContatoPessoa.telefone_celular = data["telefone_celular"].ToString();
                    return rm;
                }
            }
        }
    }
}
