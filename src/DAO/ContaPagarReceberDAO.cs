/*
 * Reads and updates titles in conta_pagar_receber. Lookups by note, by caller condition and by id
 * share the Consulta column list and turn each row into a ContaPagarReceber through Preenche,
 * while DadosTitulo adds person data and TitulosSemImpressao reads a caller's SELECT by position.
 * Reads run on the constructor's connection; LocalizarRegistro and the three updates take an
 * optional transaction and then run on its connection. ColunaNota picks the note column for the
 * note-based queries.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using POJOS;
using static DAO.Leitura;

namespace DAO
{
    public class ContaPagarReceberDAO
    {
        private SqlConnection Conn;

        /// <summary>
        /// Ends with a space after (NOLOCK) so a condition can be appended directly; Preenche reads
        /// exactly these columns by name, so a column dropped here makes Preenche throw.
        /// </summary>
        private const string Consulta = " SELECT conta_pagar_receber_id , data_vencimento , valor , numero_documento , plano_conta_id , centro_receita_id , " +
                                        "        forma_pagamento_id , valor_desconto , valor_juros , valor_pago , valor_atual , emitente_id , usuario_baixa_id , " +
                                        "        data_hora_baixa , conta_bancaria_id , data_pagamento , local_pagamento_id , pagamento_id " +
                                        "  FROM conta_pagar_receber (NOLOCK) ";

        public ContaPagarReceberDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        // Tipo "S": titulos da nota de saida; "E": da nota de entrada
        public Fatura LocalizarFatura(int IdNota, string Tipo)
        {
            // An aggregate without GROUP BY yields one row: with no titles COUNT is 0 and SUM is
            // NULL, which Dec turns into 0. Example: titles of 100, 100 and 50 give Parcelas 3 and
            // valor_nota 250.
            string strSQL = "SELECT COUNT(*) AS parcelas , SUM(valor) AS valor_nota FROM conta_pagar_receber (NOLOCK) WHERE " + ColunaNota(Tipo) + " = @id ";
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            {
                command.Parameters.AddWithValue("@id", IdNota);
                using (SqlDataReader data = command.ExecuteReader())
                {
                    Fatura rm = new Fatura();
                    if (data.Read())
                    {
                        rm.Parcelas = Int(data["parcelas"]);
                        rm.valor_nota = Dec(data["valor_nota"]);
                    }
                    return rm;
                }
            }
        }

        public List<ContaPagarReceber> FaturaNfe(int IdNota, string Tipo)
        {
            // Ordered by due date, then by id, so titles due the same day keep a fixed order.
            // Example: note 12 with Tipo "S" appends WHERE nf_saida_id = 12 and that ORDER BY.
            return Lista(Consulta + " WHERE " + ColunaNota(Tipo) + " = " + IdNota.ToString() + " ORDER BY data_vencimento , conta_pagar_receber_id ");
        }

        // Condicao: texto do chamador sem alias
        public List<ContaPagarReceber> TodosRegistros(string Condicao)
        {
            // Condicao is appended right after the FROM, so it must begin with WHERE or ORDER BY;
            // an empty string returns every title.
            return Lista(Consulta + Condicao);
        }

        /// <summary>
        /// When given the transaction pending on Conn it reads inside that work; it returns null
        /// when the id has no row.
        /// </summary>
        public ContaPagarReceber LocalizarRegistro(int IdContaPagarReceber, SqlTransaction Tran)
        {
            using (SqlCommand command = new SqlCommand(Consulta + " WHERE conta_pagar_receber_id = @id ", Tran != null ? Tran.Connection : Conn, Tran))
            {
                command.Parameters.AddWithValue("@id", IdContaPagarReceber);
                using (SqlDataReader data = command.ExecuteReader())
                    return data.Read() ? Preenche(data) : null;
            }
        }

        /// <summary>
        /// The LEFT JOINs keep a title with no person or document, leaving nome_pessoa and cpfcnpj
        /// empty; if the person has several documents only the first row read is used.
        /// </summary>
        public ContaPagarReceber DadosTitulo(int IdContaPagarReceber)
        {
            string strSQL = " SELECT C.conta_pagar_receber_id , C.data_vencimento , C.valor , C.numero_documento , C.plano_conta_id , C.centro_receita_id , " +
                            "        C.forma_pagamento_id , C.valor_desconto , C.valor_juros , C.valor_pago , C.valor_atual , C.emitente_id , C.usuario_baixa_id , " +
                            "        C.data_hora_baixa , C.conta_bancaria_id , C.data_pagamento , C.local_pagamento_id , C.pagamento_id , " +
                            "        P.nome_pessoa , D.cpfcnpj " +
                            "  FROM conta_pagar_receber C (NOLOCK) " +
                            "    LEFT JOIN pessoa P (NOLOCK) ON (P.pessoa_id = C.pessoa_id) " +
                            "    LEFT JOIN pessoa_documento D (NOLOCK) ON (D.pessoa_id = C.pessoa_id) " +
                            " WHERE C.conta_pagar_receber_id = @id ";
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            {
                command.Parameters.AddWithValue("@id", IdContaPagarReceber);
                using (SqlDataReader data = command.ExecuteReader())
                {
                    if (!data.Read())
                        return null;
                    ContaPagarReceber rm = Preenche(data);
                    rm.nome_pessoa = data["nome_pessoa"].ToString();
                    rm.cpfcnpj = data["cpfcnpj"].ToString();
                    return rm;
                }
            }
        }

        // executa o SELECT do chamador; colunas lidas pela posicao (a 5a e nome_pessoa ou razao_social)
        public List<ContaPagarReceberTitulo> TitulosSemImpressao(string strSQL)
        {
            List<ContaPagarReceberTitulo> lista = new List<ContaPagarReceberTitulo>();
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            using (SqlDataReader data = command.ExecuteReader())
            {
                while (data.Read())
                {
                    ContaPagarReceberTitulo rm = new ContaPagarReceberTitulo();
                    rm.conta_pagar_receber_id = Convert.ToInt32(data.GetValue(0));
                    rm.data_vencimento = data.IsDBNull(1) ? DateTime.MinValue : Convert.ToDateTime(data.GetValue(1));
                    rm.valor = Dec(data.GetValue(2));
                    rm.numero_documento = data.GetValue(3).ToString();
                    rm.nome_pessoa = data.GetValue(4).ToString();
                    // The sixth column goes to cpf whatever the caller's SELECT named it.
                    rm.cpf = data.GetValue(5).ToString();
                    rm.logradouro = data.GetValue(6).ToString();
                    rm.numero = data.GetValue(7).ToString();
                    rm.bairro = data.GetValue(8).ToString();
                    rm.cidade = data.GetValue(9).ToString();
                    rm.estado = data.GetValue(10).ToString();
                    rm.cep = data.GetValue(11).ToString();
                    lista.Add(rm);
                }
            }
            return lista;
        }

        public void AtualizaSituacaoImpressao(int IdContaPagarReceber, SqlTransaction Tran)
        {
            // Repeating the call leaves the row as it was after the first call.
            using (SqlCommand command = Comando("UPDATE conta_pagar_receber SET boleto_impresso = 'S' WHERE conta_pagar_receber_id = @id", Tran))
            {
                command.Parameters.AddWithValue("@id", IdContaPagarReceber);
                command.ExecuteNonQuery();
            }
        }

        public void AtualizaSituacaoEnvio(int IdContaPagarReceber, int NumeroRemessa, SqlTransaction Tran)
        {
            // Records the remittance number on the title, overwriting any earlier one; an id with
            // no row updates nothing.
            using (SqlCommand command = Comando("UPDATE conta_pagar_receber SET numero_remessa = @numero_remessa WHERE conta_pagar_receber_id = @id", Tran))
            {
                command.Parameters.AddWithValue("@numero_remessa", NumeroRemessa);
                command.Parameters.AddWithValue("@id", IdContaPagarReceber);
                command.ExecuteNonQuery();
            }
        }

        public void efetuarRecebimento(ContaPagarReceber rm, SqlTransaction Tran)
        {
            // Only settlement columns are set; data_vencimento, valor, numero_documento,
            // plano_conta_id and centro_receita_id keep their stored values. The row is picked by
            // rm.conta_pagar_receber_id and every listed column is overwritten, so a 0 in rm is
            // written as 0.
            string strSQL = "UPDATE conta_pagar_receber SET valor_desconto = @valor_desconto , valor_juros = @valor_juros , valor_pago = @valor_pago , " +
                            "       valor_atual = @valor_atual , emitente_id = @emitente_id , usuario_baixa_id = @usuario_baixa_id , " +
                            "       data_hora_baixa = @data_hora_baixa , conta_bancaria_id = @conta_bancaria_id , data_pagamento = @data_pagamento , " +
                            "       forma_pagamento_id = @forma_pagamento_id , local_pagamento_id = @local_pagamento_id , pagamento_id = @pagamento_id " +
                            " WHERE conta_pagar_receber_id = @conta_pagar_receber_id";
            using (SqlCommand command = Comando(strSQL, Tran))
            {
                command.Parameters.AddWithValue("@valor_desconto", rm.valor_desconto);
                command.Parameters.AddWithValue("@valor_juros", rm.valor_juros);
                command.Parameters.AddWithValue("@valor_pago", rm.valor_pago);
                command.Parameters.AddWithValue("@valor_atual", rm.valor_atual);
                command.Parameters.AddWithValue("@emitente_id", rm.emitente_id);
                command.Parameters.AddWithValue("@usuario_baixa_id", rm.usuario_baixa_id);
                // Null dates are stored as NULL, which Data turns back into null on the next read.
                command.Parameters.AddWithValue("@data_hora_baixa", (object)rm.data_hora_baixa ?? DBNull.Value);
                command.Parameters.AddWithValue("@conta_bancaria_id", rm.conta_bancaria_id);
                command.Parameters.AddWithValue("@data_pagamento", (object)rm.data_pagamento ?? DBNull.Value);
                command.Parameters.AddWithValue("@forma_pagamento_id", rm.forma_pagamento_id);
                command.Parameters.AddWithValue("@local_pagamento_id", rm.local_pagamento_id);
                command.Parameters.AddWithValue("@pagamento_id", rm.pagamento_id);
                command.Parameters.AddWithValue("@conta_pagar_receber_id", rm.conta_pagar_receber_id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs on Conn with no transaction and maps each row through Preenche in reader order.
        /// </summary>
        private List<ContaPagarReceber> Lista(string strSQL)
        {
            List<ContaPagarReceber> lista = new List<ContaPagarReceber>();
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            using (SqlDataReader data = command.ExecuteReader())
                while (data.Read())
                    lista.Add(Preenche(data));
            return lista;
        }

        /// <summary>
        /// Only an exact "E" picks the entry column; "S", null, "" or "e" all pick nf_saida_id.
        /// </summary>
        private static string ColunaNota(string Tipo)
        {
            return Tipo == "E" ? "nf_entrada_id" : "nf_saida_id";
        }

        /// <summary>
        /// Gives the command Tran's connection when Tran is set, as an enlisted command requires; a
        /// null Tran runs on Conn.
        /// </summary>
        private SqlCommand Comando(string sql, SqlTransaction Tran)
        {
            return new SqlCommand(sql, Tran != null ? Tran.Connection : Conn, Tran);
        }


        /// <summary>
        /// Keeps NULL dates as null; any other value goes through Convert.ToDateTime.
        /// </summary>
        private static DateTime? Data(object valor)
        {
            return valor == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(valor);
        }

        /// <summary>
        /// Maps one row of Consulta's columns; the valor column fills valor_documento. A NULL due
        /// date becomes DateTime.MinValue, while NULL baixa and payment dates stay null, and NULL
        /// ids and amounts become 0.
        /// </summary>
        private static ContaPagarReceber Preenche(SqlDataReader data)
        {
            ContaPagarReceber rm = new ContaPagarReceber();
            rm.conta_pagar_receber_id = Convert.ToInt32(data["conta_pagar_receber_id"]);
            rm.data_vencimento = Data(data["data_vencimento"]) ?? DateTime.MinValue;
            rm.valor_documento = Dec(data["valor"]);
            rm.numero_documento = data["numero_documento"].ToString();
            rm.plano_conta_id = Int(data["plano_conta_id"]);
            rm.centro_receita_id = Int(data["centro_receita_id"]);
            rm.forma_pagamento_id = Int(data["forma_pagamento_id"]);
            rm.valor_desconto = Dec(data["valor_desconto"]);
            rm.valor_juros = Dec(data["valor_juros"]);
            rm.valor_pago = Dec(data["valor_pago"]);
            rm.valor_atual = Dec(data["valor_atual"]);
            rm.emitente_id = Int(data["emitente_id"]);
            rm.usuario_baixa_id = Int(data["usuario_baixa_id"]);
            rm.data_hora_baixa = Data(data["data_hora_baixa"]);
            rm.conta_bancaria_id = Int(data["conta_bancaria_id"]);
            rm.data_pagamento = Data(data["data_pagamento"]);
            rm.local_pagamento_id = Int(data["local_pagamento_id"]);
            rm.pagamento_id = Int(data["pagamento_id"]);
            return rm;
        }
    }
}
