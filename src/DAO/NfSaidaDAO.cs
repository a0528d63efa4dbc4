/*
 * Reads and updates rows of the nf_saida table for a connection supplied by the caller, who opens
 * it and owns any transaction; nothing here opens, commits or closes either. Both reads use the
 * shared SELECT in Consulta, add a WHERE clause, and map each row to an NfSaida through Preenche.
 * Writes are built by Comando, which runs the command inside the given transaction when there is
 * one. Every string parameter passes through Texto, so a null is sent as DBNull. The single-column
 * updates share Executa, which binds @valor and @nf_saida_id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using POJOS;
using static DAO.Leitura;

namespace DAO
{
    public class NfSaidaDAO
    {
        private SqlConnection Conn;

        /// <summary>
        /// The query has no WHERE of its own: callers append one, and the trailing space keeps the
        /// text valid. The address join takes only the address with the smallest pessoa_endereco_id
        /// for the note's person, so each note yields at most one row. A person with no address
        /// gives DBNull for estado, which Preenche turns into "". (NOLOCK) reads the tables without
        /// taking shared locks.
        /// </summary>
        private const string Consulta = " SELECT N.nf_saida_id , N.pessoa_id , N.tipo , N.modelo , N.serie , N.numero_nota , N.data_emissao , " +
                                        "        N.finNFe , N.indFinal , N.indPres , N.tipo_frete , N.observacao , " +
                                        "        N.base_icms , N.valor_icms , N.base_icms_st , N.valor_icms_st , N.valor_produtos , N.valor_frete , " +
                                        "        N.valor_seguro , N.valor_desconto , N.valor_iss , N.valor_ipi , N.valor_pis , N.valor_cofins , " +
                                        "        N.valor_despesas , N.valor_fcp , N.valor_fcp_st , N.FCPUFDest , N.ICMSUFDest , N.ICMSUFRemet , N.valor_nf , " +
                                        "        E.estado , O.nome_natureza " +
                                        "  FROM nf_saida N (NOLOCK) " +
                                        "    LEFT JOIN pessoa_endereco E (NOLOCK) ON (E.pessoa_endereco_id = (SELECT MIN(EP.pessoa_endereco_id) FROM pessoa_endereco EP (NOLOCK) WHERE EP.pessoa_id = N.pessoa_id)) " +
                                        "    LEFT JOIN natureza_operacao O (NOLOCK) ON (O.natureza_operacao_id = N.natureza_operacao_id) ";

        /// <summary>
        /// Only stores the connection. The reads execute on it directly, so it must already be open
        /// before LocalizarRegistro or ConsultaNf_chavenfe runs.
        /// </summary>
        public NfSaidaDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        /// <summary>
        /// Returns null when no row has this id; otherwise it maps the first row.
        /// </summary>
        public NfSaida LocalizarRegistro(int IdNfSaida)
        {
            using (SqlCommand command = new SqlCommand(Consulta + " WHERE N.nf_saida_id = @nf_saida_id ", Conn))
            {
                command.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                using (SqlDataReader data = command.ExecuteReader())
                    return data.Read() ? Preenche(data) : null;
            }
        }

        /// <summary>
        /// Returns every note carrying the key, or an empty list when none match. A null key is
        /// sent as DBNull, and under the default ANSI_NULLS setting "chave_nfe = NULL" matches no
        /// row, so the list comes back empty.
        /// </summary>
        public List<NfSaida> ConsultaNf_chavenfe(string ChaveNfe)
        {
            List<NfSaida> lista = new List<NfSaida>();
            using (SqlCommand command = new SqlCommand(Consulta + " WHERE N.chave_nfe = @chave_nfe ", Conn))
            {
                command.Parameters.AddWithValue("@chave_nfe", Texto(ChaveNfe));
                using (SqlDataReader data = command.ExecuteReader())
                    while (data.Read())
                        lista.Add(Preenche(data));
            }
            return lista;
        }

        public void AtualizarXMLEnvio(int IdNfSaida, string Xml, SqlTransaction Tran)
        {
            Executa("UPDATE nf_saida SET xml_envio = @valor WHERE nf_saida_id = @nf_saida_id", IdNfSaida, Xml, Tran);
        }

        public void AtualizarChaveNfe(int IdNfSaida, string ChaveNfe, SqlTransaction Tran)
        {
            Executa("UPDATE nf_saida SET chave_nfe = @valor WHERE nf_saida_id = @nf_saida_id", IdNfSaida, ChaveNfe, Tran);
        }

        // grava a chave da nota emitida na entrada ligada a ela (devolucao)
        public void AtualizarChaveNfeEntrada(int IdNfSaida, string ChaveNfe, SqlTransaction Tran)
        {
            // The subquery finds the entry note that this outgoing note points to. If nf_saida_id
            // has no row, or its nf_entrada_id is null, the UPDATE affects no row and raises no
            // error.
            Executa("UPDATE nf_entrada SET chave_nfe = @valor WHERE nf_entrada_id = (SELECT S.nf_entrada_id FROM nf_saida S WHERE S.nf_saida_id = @nf_saida_id)", IdNfSaida, ChaveNfe, Tran);
        }

        public void LimpaObservacaoModelo65(int IdNfSaida, SqlTransaction Tran)
        {
            // Writes "" rather than null. Because of the modelo = '65' condition, a note of any
            // other model is left unchanged without an error.
            Executa("UPDATE nf_saida SET observacao = @valor WHERE nf_saida_id = @nf_saida_id AND modelo = '65'", IdNfSaida, "", Tran);
        }

        public void AtualizarXml(int IdNfSaida, string Xml, SqlTransaction Tran)
        {
            Executa("UPDATE nf_saida SET xml = @valor WHERE nf_saida_id = @nf_saida_id", IdNfSaida, Xml, Tran);
        }

        public void AtualizaStatusNf(int IdNfSaida, string Status, int StatusSefaz, SqlTransaction Tran)
        {
            using (SqlCommand command = Comando("UPDATE nf_saida SET status = @status , status_sefaz = @status_sefaz WHERE nf_saida_id = @nf_saida_id", Tran))
            {
                command.Parameters.AddWithValue("@status", Texto(Status));
                command.Parameters.AddWithValue("@status_sefaz", StatusSefaz);
                command.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Leaves the status column as it is; AtualizaStatusNf is the method that changes it.
        /// </summary>
        public void AtualizarNfeAutorizada(int IdNfSaida, string Recibo, string Protocolo, int StatusSefaz, SqlTransaction Tran)
        {
            using (SqlCommand command = Comando("UPDATE nf_saida SET recibo = @recibo , protocolo = @protocolo , status_sefaz = @status_sefaz WHERE nf_saida_id = @nf_saida_id", Tran))
            {
                command.Parameters.AddWithValue("@recibo", Texto(Recibo));
                command.Parameters.AddWithValue("@protocolo", Texto(Protocolo));
                command.Parameters.AddWithValue("@status_sefaz", StatusSefaz);
                command.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                command.ExecuteNonQuery();
            }
        }

        // a mensagem da rejeicao vai para observacao_sefaz: observacao e o texto da nota (infCpl)
        public void AtualizarNfeErro(int IdNfSaida, int StatusSefaz, string Observacao, SqlTransaction Tran)
        {
            using (SqlCommand command = Comando("UPDATE nf_saida SET status_sefaz = @status_sefaz , observacao_sefaz = @observacao_sefaz WHERE nf_saida_id = @nf_saida_id", Tran))
            {
                command.Parameters.AddWithValue("@status_sefaz", StatusSefaz);
                command.Parameters.AddWithValue("@observacao_sefaz", Texto(Observacao));
                command.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A record whose date Preenche read as null holds DateTime.MinValue. AddWithValue infers
        /// the datetime type for it, whose range starts in 1753, so the command fails when it runs.
        /// </summary>
        public void AtualizaDataEmissao(NfSaida rm, SqlTransaction Tran)
        {
            using (SqlCommand command = Comando("UPDATE nf_saida SET data_emissao = @data_emissao WHERE nf_saida_id = @nf_saida_id", Tran))
            {
                command.Parameters.AddWithValue("@data_emissao", rm.data_emissao);
                command.Parameters.AddWithValue("@nf_saida_id", rm.nf_saida_id);
                command.ExecuteNonQuery();
            }
        }

        public void ExcluirRegistro(NfSaida rm, SqlTransaction Tran)
        {
            using (SqlCommand command = Comando("DELETE FROM nf_saida WHERE nf_saida_id = @nf_saida_id", Tran))
            {
                command.Parameters.AddWithValue("@nf_saida_id", rm.nf_saida_id);
                command.ExecuteNonQuery();
            }
        }

        private void Executa(string sql, int IdNfSaida, string valor, SqlTransaction Tran)
        {
            using (SqlCommand command = Comando(sql, Tran))
            {
                command.Parameters.AddWithValue("@valor", Texto(valor));
                command.Parameters.AddWithValue("@nf_saida_id", IdNfSaida);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// SqlCommand requires its connection to be the transaction's connection, so
        /// Tran.Connection is used whenever a transaction is given. With Tran null, the command
        /// runs on Conn outside any transaction.
        /// </summary>
        private SqlCommand Comando(string sql, SqlTransaction Tran)
        {
            return new SqlCommand(sql, Tran != null ? Tran.Connection : Conn, Tran);
        }

        /// <summary>
        /// A parameter whose value is null counts as not supplied and makes the command fail, so
        /// null becomes DBNull.Value. An empty string stays "".
        /// </summary>
        private static object Texto(string valor)
        {
            return (object)valor ?? DBNull.Value;
        }

        /// <summary>
        /// The column names here must match those selected in Consulta. DBNull.ToString() gives "",
        /// so every null text column becomes "". A null data_emissao becomes DateTime.MinValue.
        /// nf_saida_id is read with Convert.ToInt32, which throws on DBNull.
        /// </summary>
        private static NfSaida Preenche(SqlDataReader data)
        {
            NfSaida rm = new NfSaida();
            rm.nf_saida_id = Convert.ToInt32(data["nf_saida_id"]);
            rm.pessoa_id = Int(data["pessoa_id"]);
            rm.Tipo = data["tipo"].ToString();
            rm.modelo = data["modelo"].ToString();
            rm.serie = data["serie"].ToString();
            rm.numero_nota = Int(data["numero_nota"]);
            rm.data_emissao = data["data_emissao"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(data["data_emissao"]);
            rm.finNFe = data["finNFe"].ToString();
            rm.indFinal = data["indFinal"].ToString();
            rm.indPres = data["indPres"].ToString();
            rm.tipo_frete = data["tipo_frete"].ToString();
            rm.observacao = data["observacao"].ToString();
            rm.Estado = data["estado"].ToString();
            rm.nome_natureza = data["nome_natureza"].ToString();
            rm.base_icms = Dec(data["base_icms"]);
            rm.valor_icms = Dec(data["valor_icms"]);
            rm.base_icms_st = Dec(data["base_icms_st"]);
            rm.valor_icms_st = Dec(data["valor_icms_st"]);
            rm.valor_produtos = Dec(data["valor_produtos"]);
            rm.valor_frete = Dec(data["valor_frete"]);
            rm.valor_seguro = Dec(data["valor_seguro"]);
            rm.valor_desconto = Dec(data["valor_desconto"]);
            rm.valor_iss = Dec(data["valor_iss"]);
            rm.valor_ipi = Dec(data["valor_ipi"]);
            rm.valor_pis = Dec(data["valor_pis"]);
            rm.valor_cofins = Dec(data["valor_cofins"]);
            rm.valor_despesas = Dec(data["valor_despesas"]);
            rm.valor_fcp = Dec(data["valor_fcp"]);
            rm.valor_fcp_st = Dec(data["valor_fcp_st"]);
            rm.FCPUFDest = Dec(data["FCPUFDest"]);
            rm.ICMSUFDest = Dec(data["ICMSUFDest"]);
            rm.ICMSUFRemet = Dec(data["ICMSUFRemet"]);
            rm.valor_nf = Dec(data["valor_nf"]);
            return rm;
        }
    }
}
