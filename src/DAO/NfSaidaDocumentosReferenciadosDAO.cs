using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using POJOS;
using static DAO.Leitura;

namespace DAO
{
    public class NfSaidaDocumentosReferenciadosDAO
    {
        private SqlConnection Conn;

        /// <summary>
        /// Ends in a space so a condition can follow directly.
        /// </summary>
        private const string Consulta = " SELECT mod , refNFe , UF , AAMM , CNPJ , serie , nNF , ie FROM nf_saida_documentos_referenciados (NOLOCK) ";

        public NfSaidaDocumentosReferenciadosDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        public NfSaidaDocumentosReferenciados LocalizarRegistro(int IdNfSaida)
        {
            // Example: id 7 appends " WHERE nf_saida_id = 7"; with no rows the method returns
            // null, and with several it returns the first one read, as the query sets no order.
            List<NfSaidaDocumentosReferenciados> lista = TodosRegistros(" WHERE nf_saida_id = " + IdNfSaida.ToString());
            return lista.Count > 0 ? lista[0] : null;
        }

        // Condicao: texto do chamador sem alias (WHERE nf_saida_id = N)
        public List<NfSaidaDocumentosReferenciados> TodosRegistros(string Condicao)
        {
            List<NfSaidaDocumentosReferenciados> lista = new List<NfSaidaDocumentosReferenciados>();
            using (SqlCommand command = new SqlCommand(Consulta + Condicao, Conn))
            using (SqlDataReader data = command.ExecuteReader())
            {
                while (data.Read())
                {
                    NfSaidaDocumentosReferenciados rm = new NfSaidaDocumentosReferenciados();
                    // NULL text becomes an empty string and a NULL nNF becomes 0.
                    rm.mod = data["mod"].ToString();
                    rm.refNFe = data["refNFe"].ToString();
                    rm.UF = data["UF"].ToString();
                    rm.AAMM = data["AAMM"].ToString();
                    rm.CNPJ = data["CNPJ"].ToString();
                    rm.serie = data["serie"].ToString();
                    rm.nNF = Int(data["nNF"]);
                    rm.ie = data["ie"].ToString();
                    lista.Add(rm);
                }
            }
            return lista;
        }
    }
}
