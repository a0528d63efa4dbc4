/*
 * Reads one bank account's billing settings into a ContaBancaria and writes back its remittance
 * number. The read runs on the constructor's connection with no transaction and NOLOCK, while the
 * update can join a caller's transaction, so the new number can be saved together with the
 * caller's other writes.
 */
using System;
using System.Data.SqlClient;
using POJOS;
using static DAO.Leitura;

namespace DAO
{
    public class ContaBancariaDAO
    {
        private SqlConnection Conn;

        public ContaBancariaDAO(SqlConnection conn)
        {
            Conn = conn;
        }

        /// <summary>
        /// Returns null when the id matches no row, so callers must check before using the result.
        /// </summary>
        public ContaBancaria DadosContaBancaria(int IdContaBancaria)
        {
            string strSQL = " SELECT B.codbanco , B.agencia , B.digito_agencia , B.numero_conta , B.digito_conta , B.carteira , B.variacao_carteira , " +
                            "        B.convenio , B.codigo_cedente , B.digito_cedente , B.codigo_transmissao , B.digito_inicial_nosso_numero , " +
                            "        B.numero_remessa , B.caminho_remessa , B.caminho_retorno , B.layout_boleto , B.CNAB , " +
                            "        B.percentual_juros_mora , B.percentual_desconto , B.quantidade_dias_desconto , B.valor_multa , " +
                            "        B.quantidade_dias_multa , B.dias_protestar , B.baixar_boleto_dias , " +
                            "        B.instrucao_1 , B.instrucao_2 , B.instrucao_3 , B.instrucao_4 , B.instrucao_5 , B.instrucao_6 " +
                            "  FROM conta_bancaria B (NOLOCK) " +
                            " WHERE B.conta_bancaria_id = @conta_bancaria_id ";
            // No transaction is set, so this can't run while Conn has a pending local transaction;
            // SqlClient rejects such a command.
            using (SqlCommand command = new SqlCommand(strSQL, Conn))
            {
                command.Parameters.AddWithValue("@conta_bancaria_id", IdContaBancaria);
                // The reader holds Conn until it is disposed at return, which happens on both the
                // null path and the filled path.
                using (SqlDataReader data = command.ExecuteReader())
                {
                    if (!data.Read())
                        return null;
                    ContaBancaria rm = new ContaBancaria();
                    // Text columns go through ToString, so a NULL comes back as an empty string
                    // rather than null.
                    rm.codbanco = data["codbanco"].ToString();
                    rm.agencia = data["agencia"].ToString();
                    rm.digito_agencia = data["digito_agencia"].ToString();
                    rm.numero_conta = data["numero_conta"].ToString();
                    rm.digito_conta = data["digito_conta"].ToString();
                    rm.carteira = data["carteira"].ToString();
                    rm.variacao_carteira = data["variacao_carteira"].ToString();
                    rm.convenio = data["convenio"].ToString();
                    rm.codigo_cedente = data["codigo_cedente"].ToString();
                    rm.digito_cedente = data["digito_cedente"].ToString();
                    rm.codigo_transmissao = data["codigo_transmissao"].ToString();
                    // Numeric columns go through Leitura: a NULL numero_remessa, for example,
                    // reads as 0, the same as a stored 0, so the two can't be told apart here.
                    rm.digito_inicial_nosso_numero = Int(data["digito_inicial_nosso_numero"]);
                    rm.numero_remessa = Int(data["numero_remessa"]);
                    rm.caminho_remessa = data["caminho_remessa"].ToString();
                    rm.caminho_retorno = data["caminho_retorno"].ToString();
                    rm.layout_boleto = Int(data["layout_boleto"]);
                    rm.CNAB = Int(data["CNAB"]);
                    rm.percentual_juros_mora = Dec(data["percentual_juros_mora"]);
                    rm.percentual_desconto = Dec(data["percentual_desconto"]);
                    rm.quantidade_dias_desconto = Int(data["quantidade_dias_desconto"]);
                    rm.valor_multa = Dec(data["valor_multa"]);
                    rm.quantidade_dias_multa = Int(data["quantidade_dias_multa"]);
                    rm.dias_protestar = Int(data["dias_protestar"]);
                    rm.baixar_boleto_dias = Int(data["baixar_boleto_dias"]);
                    rm.instrucao_1 = data["instrucao_1"].ToString();
                    rm.instrucao_2 = data["instrucao_2"].ToString();
                    rm.instrucao_3 = data["instrucao_3"].ToString();
                    rm.instrucao_4 = data["instrucao_4"].ToString();
                    rm.instrucao_5 = data["instrucao_5"].ToString();
                    rm.instrucao_6 = data["instrucao_6"].ToString();
                    return rm;
                }
            }
        }

        /// <summary>
        /// Writes the number exactly as given; an id with no row updates nothing and raises no
        /// error. Example: id 3 with 15 leaves row 3 at numero_remessa 15 whatever it held before.
        /// </summary>
        public void AtualizarNumeroRemessa(int IdContaBancaria, int NumeroRemessa, SqlTransaction Tran)
        {
            // With Tran set the command uses Tran's connection and joins it; with null it runs on
            // Conn and commits at once.
            using (SqlCommand command = new SqlCommand("UPDATE conta_bancaria SET numero_remessa = @numero_remessa WHERE conta_bancaria_id = @conta_bancaria_id", Tran != null ? Tran.Connection : Conn, Tran))
            {
                command.Parameters.AddWithValue("@numero_remessa", NumeroRemessa);
                command.Parameters.AddWithValue("@conta_bancaria_id", IdContaBancaria);
                command.ExecuteNonQuery();
            }
        }

    }
}
