/*
 * Builds bank payment-slip (boleto) input for the ACBr boleto library and records the outcome in
 * the SQL Server database. For printing and remittance, the bank account row is loaded into a
 * static field, a cedente INI file and a titles INI file are written under the application folder,
 * the library loads both, and then one transaction marks the titles as printed or sent and, for
 * remittance, stores the new remittance number. For a bank return file, the library writes
 * Retorno.ini, which is parsed into ListaBaixados and can post each paid title through a
 * pagamento, an account movement and a receipt in one transaction. Most working state lives in
 * static fields, so each step relies on the earlier ones having filled them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Windows.Forms;
using UTEIS;

namespace ACBrConfig
{
	/// <summary>
	/// The public entry points are ImprimeBoleto, GerarRemesa, LeRetorno and
	/// RetornaCondicaoInBoletos. Only the library handle belongs to an instance; the account, the
	/// transaction, the DAOs and the file writers are static and shared by every instance and every
	/// call.
	/// </summary>
	public class UtilBoleto
	{
		/// <summary>
		/// Library handle used by GerarRemesa and LeRetorno; each creates a new one and disposes it
		/// in its finally block. ImprimeBoleto uses CarregaLibsImpressao.boleto_imp instead.
		/// </summary>
		private ACBrLib.Boleto.ACBrBoleto boleto;
		/// <summary>
		/// Shared stream and writer reused by GeraBoleto, GeraCedente and Comandos; each use opens
		/// a new instance inside a using block that disposes it.
		/// </summary>
		private static FileStream fs = null;
		private static StreamWriter writer = null;
		/// <summary>
		/// Filled by DadosContaBancaria and read by GeraCedente, GeraBoleto and GeraRetorno, so the
		/// account must be loaded before any of them runs.
		/// </summary>
		private static POJOS.ContaBancaria rmContaBancaria = null;
		/// <summary>
		/// Set by DadosTitulo, which resets it to null first; GeraRetorno reads it right after each
		/// call.
		/// </summary>
		private static POJOS.ContaPagarReceber rmDadosTitulo = null;
		/// <summary>
		/// Bank number taken from rmContaBancaria.codbanco; it selects the carteira, the nosso
		/// número length, the remittance file name and the bank-specific cedente keys.
		/// </summary>
		private static Int32 _codigoBanco = 0;
		private static Int32 IdContaPagarReceber = 0;
		/// <summary>
		/// Trace file that ImprimeBoleto appends to after each step.
		/// </summary>
		private static String LogBoleto = Application.StartupPath + "\\logBoleto.txt";
		/// <summary>
		/// ent.txt receives the single command line written by Comandos; sai.txt is the reply that
		/// LeSituacaoRetorno and VerficaRetorno look for and ApagaArquivos deletes.
		/// </summary>
		private static String ArquivoBoletoEnt = System.Windows.Forms.Application.StartupPath + "\\ent.txt";
		private static String ArquivoBoletoSai = System.Windows.Forms.Application.StartupPath + "\\sai.txt";
		/// <summary>
		/// cedente.ini and titulos.ini are the files handed to ConfigurarDados and IncluirTitulos;
		/// both are rebuilt on every run.
		/// </summary>
		private static String ArquivoCedente = Application.StartupPath + "\\cedente.ini";
		private static String ArquivoTitulo = Application.StartupPath + "\\titulos.ini";
		//tran e conn são transacoes de remessa
		static SqlTransaction tran = null;
		/// <summary>
		/// The connection, the transaction and the DAOs are replaced on each transactional call;
		/// every write receives tran, so all writes of one call commit or roll back together.
		/// </summary>
		static DB.ConexaoSql conexaoSQL_TRAN = null;
		static SqlConnection conn_TRAN = null;
		static DAO.ContaPagarReceberDAO rmContaPagarReceberDAO = null;
		static DAO.ContaBancariaDAO rmContaBancariaDAO = null;
		static DAO.RemessaEnviadaDAO rmRemessaEnviadaDAO = null;
		// baixa titulo automatico
		static DAO.PagamentoDAO rmPagamentoDAO = null;
		/// <summary>
		/// One Pagamento object reused for every automatic write-off; geraPagamento overwrites its
		/// fields and the later steps read its IdPagamento.
		/// </summary>
		static POJOS.Pagamento rmPagamento = new POJOS.Pagamento();
		static DAO.ContaMovimentacaoDAO rmContaMovimentacaoDAO = null;
		static POJOS.ContaMovimentacao rmContaMovimentacao = new POJOS.ContaMovimentacao();
		static DAO.AuditoriaDAO rmAuditoriaDAO = null;
		/// <summary>
		/// Replaced by a new list at the start of each GeraRetorno and filled with one
		/// BaixaTituloAutomatico per reported title, for callers to read after LeRetorno.
		/// </summary>
		public static ArrayList ListaBaixados = new ArrayList();
		static POJOS.BaixaTituloAutomatico rmBaixaTituloAutomatico = null;
		#region remessa
		/// <summary>
		/// Next remittance number, the stored account value plus one; set by GerarRemesa and read
		/// by the file name, AtualizaRemessa, GravaRemessa and AtualizaSituacaoEnvio.
		/// </summary>
		static Int32 _numero_remessa = 0;
		#endregion
		///<Sumary>
		/// ImprimeBoleto(
		///     Int32 IdContaBancaria,    //id de contas bancarias a ser usada na impressao
		///     String CondicaoInTitulos, //condicao dos títulos de contas_pagar_receber valor será passado na CondicaoInTitulos= IN(" & CondicaoInTitulos & ")
		///     String Condicao)          // Condição R(Remessa) /condicao (I) impressao
		///</Sumary>
		public Boolean ImprimeBoleto(Int32 IdContaBancaria, String CondicaoInTitulos, String Condicao)
		{
			// Each log line marks a finished step, so the last line in logBoleto.txt shows where a
			// run stopped.
			UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Antes boleto = new ACBrBoleto() ");
			UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois boleto = new ACBrBoleto() ");
			// Deleting the old files is required: GeraBoleto creates titulos.ini only when it is
			// missing and otherwise appends, so titles from an earlier run would be loaded again.
			ApagaArquivos();
			UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois ApagaArquivos() ");
			// The account is stored in rmContaBancaria; the return value is not used.
			DadosContaBancaria(IdContaBancaria);
			UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois DadosContaBancaria(IdContaBancaria) ");
			_codigoBanco = Convert.ToInt32(rmContaBancaria.codbanco);
			// Clears titles the shared library object still holds before the new ones are added.
			CarregaLibsImpressao.boleto_imp.LimparLista();
			// The cedente file has to be written and loaded before the titles are added.
			GeraCedente();
			UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois GeraCedente()");
			CarregaLibsImpressao.boleto_imp.ConfigurarDados(ArquivoCedente);            // Carrega o Cedente
			GeraBoleto(CondicaoInTitulos);
			CarregaLibsImpressao.boleto_imp.IncluirTitulos(ArquivoTitulo);              // Gera titulos
			UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois GeraBoleto(CondicaoInTitulos)");
			// The database update below runs only after printing returns; if Imprimir throws,
			// nothing is marked as printed.
			CarregaLibsImpressao.boleto_imp.Imprimir();
			UteisForms.ArquivoLog(LogBoleto, "ImprimeBoleto:  Depois boleto.Imprimir()");
			// update na situação de impressão
			#region 1- transação de remessa
			try
			{// bloco de transacao de remesa
				// Only SqlException is caught here; any other exception propagates to the caller.
				conexaoSQL_TRAN = new DB.ConexaoSql();
				using (conn_TRAN = conexaoSQL_TRAN.Open())
				{
					#region inicializa as variaveis da transacao
					rmContaPagarReceberDAO = new DAO.ContaPagarReceberDAO(conn_TRAN);
					rmContaBancariaDAO = new DAO.ContaBancariaDAO(conn_TRAN);
					rmRemessaEnviadaDAO = new DAO.RemessaEnviadaDAO(conn_TRAN);
					// ReadUncommitted matches the NOLOCK reads; the transaction is begun after the
					// DAOs are built and is passed to each write.
					tran = conn_TRAN.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
					#endregion
					#region atualiza titulos
					// Condicao "I" marks the titles as printed; "R" marks them as sent under
					// _numero_remessa.
					AtualizaSituacaoImpressao(CondicaoInTitulos, Condicao);
					if (Condicao == "R")
					{
						// In this method _numero_remessa holds whatever value the last GerarRemesa
						// left, or 0 if none ran.
						AtualizaRemessa(IdContaBancaria);
						GravaRemessa();
					}
					#endregion
					#region commit
					// Commit happens inside the using block; if an exception leaves the block
					// first, disposing the connection ends the transaction without committing.
					tran.Commit();
					#endregion
				}
			}
			catch (System.Data.SqlClient.SqlException x)
			{
				// trata os erros de foreign key de SQL
				MessageBox.Show(x.Message, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return false;
			}
			#endregion
			return true;
		}
		#region remessa
		///<Sumary>
		///GerarRemesa(
		///     Int32 IdContaBancaria,   //id de contas bancarias a ser usada na impressao
		///     String CondicaoInTitulos,//condicao dos títulos de contas_pagar_receber valor será passado na CondicaoInTitulos= IN(" & CondicaoInTitulos & ")
		///     String Condicao)         //Condição R(Remessa) /condicao (I) impressao
		///</Sumary>
		public Boolean GerarRemesa(Int32 IdContaBancaria, String CondicaoInTitulos, String Condicao)
		{
			// Same file and account preparation as ImprimeBoleto, but the result is a remittance
			// file instead of a printout.
			ApagaArquivos();
			DadosContaBancaria(IdContaBancaria);
			// An empty remittance path stops the run before any file or database work.
			if (rmContaBancaria.caminho_remessa == "") {
				MessageBox .Show ("Necessário configurar o caminho de remessa no cadastro de conta bancária!","Aviso",MessageBoxButtons .OK ,MessageBoxIcon .Stop );
				return false;
			}
			_codigoBanco = Convert.ToInt32(rmContaBancaria.codbanco);
			// Example: a stored numero_remessa of 41 gives 42 for this remittance.
			_numero_remessa = Convert.ToInt32(rmContaBancaria.numero_remessa) + 1;
			// A result of 1 means the stored counter is 0; the user must confirm that this is
			// really the first remittance, otherwise nothing is generated.
			if (_numero_remessa == 1)
			{
				if (MessageBox.Show(" O NÚMERO DE REMESSA foi denifido em 0 tem certeza que essa é a sequência da remessa ? ", "A T E N Ç Ã O !", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
				{
					MessageBox.Show("favor definir o NUMERO DE REMESSA no cadastro de contas bancárias !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
					return false;
				}
			}
			// A new library instance for this remittance, disposed in the finally block below.
			boleto = new ACBrLib.Boleto.ACBrBoleto("", "");
			boleto.LimparLista();
			GeraCedente();
			boleto.ConfigurarDados(ArquivoCedente);    // Carrega o Cedente
			GeraBoleto(CondicaoInTitulos);
			boleto.IncluirTitulos(ArquivoTitulo);      // Gera titulos
			string nomeArquivo = "";
			// With _numero_remessa 42, code 237 gives CB000042.rem and every other code gives
			// 00000042.rem.
			if (_codigoBanco == 237)
				nomeArquivo = "CB" + _numero_remessa.ToString().PadLeft(6, '0') + ".rem";
			else
				nomeArquivo = _numero_remessa.ToString().PadLeft(8, '0') + ".rem";
			// The remittance file is written before the transaction starts, so if the transaction
			// fails the file stays on disk while the account counter and the title states stay
			// unchanged.
			boleto.GerarRemessa(rmContaBancaria.caminho_remessa, _numero_remessa, nomeArquivo);
			#region 1- transação de remessa
			try
			{// bloco de transacao de remesa
				// Same transactional update as in ImprimeBoleto: title states, then the account
				// counter and the RemessaEnviada row when Condicao is "R".
				conexaoSQL_TRAN = new DB.ConexaoSql();
				using (conn_TRAN = conexaoSQL_TRAN.Open())
				{
					#region inicializa as variaveis da transacao
					rmContaPagarReceberDAO = new DAO.ContaPagarReceberDAO(conn_TRAN);
					rmContaBancariaDAO = new DAO.ContaBancariaDAO(conn_TRAN);
					rmRemessaEnviadaDAO = new DAO.RemessaEnviadaDAO(conn_TRAN);
					tran = conn_TRAN.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
					#endregion
					#region atualiza titulos
					AtualizaSituacaoImpressao(CondicaoInTitulos, Condicao);
					if (Condicao == "R")
					{
						AtualizaRemessa(IdContaBancaria);
						GravaRemessa();
					}
					#endregion
					#region commit
					tran.Commit();
					#endregion
				}
			}
			catch (System.Data.SqlClient.SqlException x)
			{
				// trata os erros de foreign key de SQL
				MessageBox.Show(x.Message, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return false;
			}
			finally
			{
				// The handle is released after both the success and the SqlException paths.
				boleto.Dispose();
				boleto = null;
			}
			#endregion
			return true;
		}
		/// <summary>
		/// Inserts one RemessaEnviada row for _numero_remessa with the current company and login
		/// inside tran; it must run after the transaction has begun, and a failure is rethrown so
		/// the caller skips the commit.
		/// </summary>
		private static void GravaRemessa()
		{
			try
			{
				POJOS.RemessaEnviada remessaEnviada = new POJOS.RemessaEnviada();
				remessaEnviada.numero_remessa = _numero_remessa;
				remessaEnviada.empresa_id = UteisEmpresa.IdEmpresa;
				remessaEnviada.usuario_cadastro_id = POJOS.ConfigRetaguarda.IdLogin;
				rmRemessaEnviadaDAO.InserirRegistro(remessaEnviada,tran);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		/// <summary>
		/// Stores _numero_remessa on the account inside tran, so the next GerarRemesa starts from
		/// this number plus one.
		/// </summary>
		private static void AtualizaRemessa(Int32 idContaBancaria)
		{
			try
			{
				rmContaBancariaDAO.AtualizarNumeroRemessa(idContaBancaria, _numero_remessa,tran);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		/// <summary>
		/// Reads the selected titles on a separate connection outside the transaction, then updates
		/// each one through the transactional DAO; any Condicao other than "I" or "R" updates
		/// nothing.
		/// </summary>
		private static void AtualizaSituacaoImpressao(String CondicaoInTitulos, String Condicao)
		{
			// atualiza somente os que não foram atualizados
			String strSQL = " SELECT C.conta_pagar_receber_id , C.data_vencimento , " +
							"        C.valor , C.numero_documento , P.nome_pessoa , D.cpfcnpj , " +
							"        E.logradouro , E.numero , E.bairro , " +
							"        CID.nome_cidade , CID.estado , E.cep  " +
							"  FROM conta_pagar_receber C (NOLOCK) " +
							"    INNER JOIN pessoa P (NOLOCK)ON(P.pessoa_id = C.pessoa_id) " +
							"    INNER JOIN pessoa_documento D(NOLOCK) ON(D.pessoa_id = P.pessoa_id) " +
							"    INNER JOIN pessoa_endereco E(NOLOCK) ON(E.pessoa_endereco_id = (SELECT MIN(EP.pessoa_endereco_id) FROM pessoa_endereco EP (NOLOCK) WHERE EP.pessoa_id = P.pessoa_id)) " +
							"    INNER JOIN cidade CID(NOLOCK) ON(CID.cod_cidade = E.codibge) " +
							"WHERE C.conta_pagar_receber_id IN (" + LimpaCondicaoIn(CondicaoInTitulos) + ")";
			try
			{
				DB.ConexaoSql conexaoSQL = new DB.ConexaoSql();
				using (SqlConnection conn = conexaoSQL.Open())
				{
					DAO.ContaPagarReceberDAO objDAO = new DAO.ContaPagarReceberDAO(conn);
					// Only titles with a document, an address and a matching city come back,
					// because every join is INNER; the address used is the person's lowest
					// pessoa_endereco_id.
					List<POJOS.ContaPagarReceberTitulo> lrm = objDAO.TitulosSemImpressao(strSQL);
					foreach (POJOS.ContaPagarReceberTitulo item in lrm)
					{
						if (Condicao == "I")
						{
							rmContaPagarReceberDAO.AtualizaSituacaoImpressao(item.conta_pagar_receber_id,tran);
						}
						if (Condicao == "R")
						{
							rmContaPagarReceberDAO.AtualizaSituacaoEnvio(item.conta_pagar_receber_id, _numero_remessa,tran);
						}
					}
					// Closing here returns the connection before the using block disposes it.
					conexaoSQL.Close();
				}
			}
			catch (Exception)
			{
				// Rethrown so the caller's catch can stop the commit.
				throw;
			}
		}
		#endregion

		/// <summary>
		/// Keeps only the parts that parse as Int32, so the IN list holds nothing but numbers: "12,
		/// 7,abc, 30" becomes "12 , 7 , 30". Null input, or input with no numbers, gives an empty
		/// string.
		/// </summary>
		private static String LimpaCondicaoIn(String CondicaoInTitulos)
		{
			// aceita apenas numeros inteiros separados por virgula
			List<String> ids = new List<String>();
			if (CondicaoInTitulos != null)
			{
				foreach (String parte in CondicaoInTitulos.Split(','))
				{
					Int32 id;
					if (Int32.TryParse(parte.Trim(), out id))
						ids.Add(id.ToString());
				}
			}
			return String.Join(" , ", ids);
		}

		/// <summary>
		/// Writes one [TituloN] section per selected title into titulos.ini, using the
		/// bank-specific carteira and nosso número length plus the account's interest, discount,
		/// fine, protest, write-off and message settings.
		/// </summary>
		private static void GeraBoleto(String CondicaoInTitulos)
		{
			String strSQL = " SELECT C.conta_pagar_receber_id , C.data_vencimento , " +
			"        C.valor , C.numero_documento , P.razao_social , D.cpfcnpj , " +
			"        E.logradouro , E.numero , E.bairro , " +
			"        CID.nome_cidade , CID.estado , E.cep  " +
			"  FROM conta_pagar_receber C (NOLOCK) " +
			"    INNER JOIN pessoa P (NOLOCK)ON(P.pessoa_id = C.pessoa_id) " +
			"    INNER JOIN pessoa_documento D(NOLOCK) ON(D.pessoa_id = P.pessoa_id) " +
			"    INNER JOIN pessoa_endereco E(NOLOCK) ON(E.pessoa_endereco_id = (SELECT MIN(EP.pessoa_endereco_id) FROM pessoa_endereco EP (NOLOCK) WHERE EP.pessoa_id = P.pessoa_id)) " +
			"    INNER JOIN cidade CID(NOLOCK) ON(CID.cod_cidade = E.codibge) " +
			"WHERE C.conta_pagar_receber_id IN (" + LimpaCondicaoIn(CondicaoInTitulos) + ")";
			// Section numbering starts at 1 and follows the query order: [Titulo1], [Titulo2], and
			// so on.
			int sequencia = 1;
			String msg = "";
			String carteira = "";
			int tamanho = 0;

			// Codes 104, 756 and 237 use a fixed carteira; codes 1, 4, 341 and 33 use the
			// account's carteira with a default when it is empty. tamanho is the total nosso
			// número length, first digit included. A code not listed keeps carteira empty and
			// tamanho 0.
			if (_codigoBanco == 104)
			{// caixa economica
				carteira = "RG";
				tamanho = 15;
			}
			if (_codigoBanco == 756)
			{// bancoob
				carteira = "1";
				tamanho = 7;
			}
			if (_codigoBanco == 1)
			{ // banco do brasil
				if (rmContaBancaria.carteira != "")
				{
					carteira = rmContaBancaria.carteira;
				}
				else
				{
					carteira = "17";
				}
				tamanho = 7;
			}
			if (_codigoBanco == 237)
			{
				carteira = "09";
				tamanho = 7;
			}
			if (_codigoBanco == 4)
			{ // banco do nordeste
				if (rmContaBancaria .carteira != "") {
					carteira = rmContaBancaria.carteira;
				}
				else
				{
					carteira = "21";
				}
				tamanho = 7;
			}

			if (_codigoBanco == 341)
			{
				if (rmContaBancaria.carteira != "")
				{
					carteira = rmContaBancaria.carteira;
				}
				else
				{
					carteira = "09";
				}
				tamanho = 7;
			}
			if (_codigoBanco == 33)
			{
				if (rmContaBancaria.carteira != "")
				{
					carteira = rmContaBancaria.carteira;
				}
				else
				{
					carteira = "05";
				}
				tamanho = 7;
			}
			try
			{
				DB.ConexaoSql conexaoSQL = new DB.ConexaoSql();
				using (SqlConnection conn = conexaoSQL.Open())
				{
					DAO.ContaPagarReceberDAO objDAO = new DAO.ContaPagarReceberDAO(conn);
					List<POJOS.ContaPagarReceberTitulo> lrm = objDAO.TitulosSemImpressao(strSQL);
					foreach (POJOS.ContaPagarReceberTitulo item in lrm)
					{
						String sacado = item.nome_pessoa;
						DateTime vencimento = item.data_vencimento;
						String cnpj = item.cpf;
						Decimal valor = item.valor;
						String rua = item.logradouro;
						String bairro = item.bairro;
						String cidade = item.cidade;
						String estado = item.estado;
						String cep = item.cep;
						String numero_documento = item.numero_documento;
						String numero_rua = item.numero;
						Int32 conta_pagar_receber_id = item.conta_pagar_receber_id;
						String _Titulo = "";
						String _Aceite = "1";
						String _InstrucaoProtesto = "0";
						String _InstrucaoBaixa = "1";
						Decimal _valorJuros = 0;
						String _dataJuros = "";
						String _dataVencimento = "";
						String dataDesconto = "";
						Decimal _valorDesconto = 0;
						String _dataMulta = "";
						Decimal _valorMulta = 0;
						msg = "";

						_Titulo = "[Titulo" + sequencia.ToString() + "]";
						sequencia++;
						// The first title creates the file and continue skips the append branch;
						// every later title goes through the append branch below, which writes the
						// same keys.
						if (!File.Exists(ArquivoTitulo))
						{
							using (fs = File.Create(ArquivoTitulo))
							{
								using (writer = new StreamWriter(fs))
								{

									//nosso numero = idcontapagarreceber
									String _nossoNumero = rmContaBancaria.digito_inicial_nosso_numero.ToString().Substring(0, 1) + conta_pagar_receber_id.ToString().PadLeft(tamanho - 1, '0');

									// Nosso número is the first character of
									// digito_inicial_nosso_numero followed by the title id
									// zero-padded to tamanho - 1: digit 9, id 123 and tamanho 7
									// give 9000123. GeraRetorno strips that first character to
									// recover the id.
									writer.WriteLine(_Titulo);
									writer.WriteLine("NumeroDocumento=" + numero_documento);
									writer.WriteLine("NossoNumero=" + _nossoNumero);
									writer.WriteLine("Carteira=" + carteira);
									writer.WriteLine("Aceite=" + _Aceite);
									// The value is rounded to two places and any dot becomes a
									// comma: 150.456 is written as 150,46.
									writer.WriteLine("ValorDocumento=" + decimal.Round(valor, 2).ToString().Replace('.', ','));
									writer.WriteLine("Vencimento=" + UteisForms.formataData(vencimento.ToString()));

									// Daily interest is the monthly percentage divided by 30,
									// starting on the due date: 2% on 300.00 gives 300 × 2 / 100 /
									// 30 = 0.20, written as 0,20. The interest text always starts
									// msg, because msg was just reset for this title.
									if (rmContaBancaria.percentual_juros_mora > 0)
									{
										_dataJuros = UteisForms.formataData(vencimento.ToString());
										writer.WriteLine("DataMoraJuros=" + _dataJuros);
										_valorJuros = (((rmContaBancaria.percentual_juros_mora * valor) / 100) / 30);
										msg = "%" + rmContaBancaria.percentual_juros_mora.ToString("##,##0.00") + " juros de mora ao mês.";
										writer.WriteLine("ValorMoraJuros=" + decimal.Round(_valorJuros, 2).ToString().Replace('.', ','));
									}
									//desconto
									if (rmContaBancaria.percentual_desconto > 0)
									{
										// The discount is a percentage of the value, granted up to
										// quantidade_dias_desconto days before the due date: 5% of
										// 300.00 due on the 20th with 3 days gives 15,00 until the
										// 17th.
										dataDesconto = UteisForms.formataData(vencimento.AddDays(-rmContaBancaria.quantidade_dias_desconto).ToString());
										_valorDesconto = ((valor * rmContaBancaria.percentual_desconto) / 100);
										writer.WriteLine("DataDesconto=" + dataDesconto);
										writer.WriteLine("ValorDesconto=" + decimal.Round(_valorDesconto, 2).ToString().Replace('.', ','));
										// Message parts are joined with '|'; the first part is
										// written without a separator.
										if (msg != "")
											msg = msg + "|O valor do desconto R$" + _valorDesconto.ToString("##,##0.00") +
												" para pagamento antecipado até o dia " + dataDesconto + ".";
										else
											msg = "O valor do desconto R$" + _valorDesconto.ToString("##,##0.00") +
												" para pagamento antecipado até o dia " + dataDesconto + ".";
									}
									//multa
									if (rmContaBancaria.valor_multa > 0)
									{
										// The fine starts quantidade_dias_multa days after the due
										// date, and valor_multa is written as a percentage with
										// MultaValorFixo=0.
										_dataMulta = UteisForms.formataData(vencimento.AddDays(rmContaBancaria.quantidade_dias_multa).ToString());
										_valorMulta = rmContaBancaria.valor_multa;
										writer.WriteLine("DataMulta=" + _dataMulta);
										writer.WriteLine("MultaValorFixo=0");
										writer.WriteLine("PercentualMulta=" + decimal.Round(_valorMulta, 2).ToString().Replace('.', ','));
										if (msg != "")
											msg = msg + "|O Percentual da multa % " + _valorMulta.ToString("##,##0.00") + " a partir de   " + _dataMulta + ".";
										else
											msg = "O Percentual da multa % " + _valorMulta.ToString("##,##0.00") + " a partir de   " + _dataMulta + ".";

									}
									//protesto
									if (rmContaBancaria.dias_protestar > 0)
									{
										// The protest date is the due date plus dias_protestar,
										// with instruction code 0 in Instrucao1.
										writer.WriteLine("DiasDeProtesto=" + rmContaBancaria.dias_protestar.ToString());
										_dataVencimento = UteisForms.formataData(vencimento.AddDays(rmContaBancaria.dias_protestar).ToString());
										writer.WriteLine("DataProtesto=" + _dataVencimento);
										writer.WriteLine("Instrucao1=" + _InstrucaoProtesto);
									}
									//baixa
									if (rmContaBancaria.baixar_boleto_dias > 0)
									{
										// The write-off date is the due date plus
										// baixar_boleto_dias, with instruction code 1 in
										// Instrucao2.
										String _dataBaixa = UteisForms.formataData(vencimento.AddDays(rmContaBancaria.baixar_boleto_dias).ToString());
										writer.WriteLine("DataBaixa=" + _dataBaixa);
										writer.WriteLine("Instrucao2=" + _InstrucaoBaixa);
									}
									// For code 33 the write-off notice is added to the message
									// whatever baixar_boleto_dias holds, 0 included.
									if (_codigoBanco == 33)
									{
										if (msg != "")
											msg = msg + "|Este boleto será baixado após " + rmContaBancaria.baixar_boleto_dias.ToString() + " dias.";
										else
											msg = "Este boleto será baixado apos " + rmContaBancaria.baixar_boleto_dias.ToString() + " dias.";
									}
									// Only code 1 gets the short LocalPagamento text; every other
									// code gets the longer one.
									if (_codigoBanco == 1)
										writer.WriteLine("LocalPagamento=PAGÁVEL EM QUALQUER BANCO");
									else
										writer.WriteLine("LocalPagamento= Pagável em qualquer agência bancária mesmo após o vencimento");
									// trata as mensagens do sacado
									if (rmContaBancaria.instrucao_1 != "")
									{
										// instrucao_1 to instrucao_6 are appended in order after
										// the computed notices, skipping empty ones; the whole
										// text is written as one Mensagem line, and only when
										// something was collected.
										if (msg != "")
											msg = msg + "|" + rmContaBancaria.instrucao_1;
										else
											msg = rmContaBancaria.instrucao_1;
									}
									if (rmContaBancaria.instrucao_2 != "")
									{
										if (msg != "")
											msg = msg + "|" + rmContaBancaria.instrucao_2;
										else
											msg = rmContaBancaria.instrucao_2;
									}
									if (rmContaBancaria.instrucao_3 != "")
									{
										if (msg != "")
											msg = msg + "|" + rmContaBancaria.instrucao_3;
										else
											msg = rmContaBancaria.instrucao_3;
									}
									if (rmContaBancaria.instrucao_4 != "")
									{
										if (msg != "")
											msg = msg + "|" + rmContaBancaria.instrucao_4;
										else
											msg = rmContaBancaria.instrucao_4;
									}
									if (rmContaBancaria.instrucao_5 != "")
									{
										if (msg != "")
											msg = msg + "|" + rmContaBancaria.instrucao_5;
										else
											msg = rmContaBancaria.instrucao_5;
									}
									if (rmContaBancaria.instrucao_6 != "")
									{
										if (msg != "")
											msg = msg + "|" + rmContaBancaria.instrucao_6;
										else
											msg = rmContaBancaria.instrucao_6;
									}
									if (msg != "")
									{
										writer.WriteLine("Mensagem=" + msg);
									}


									String _PessoaSacado = "";
									// An 11-character document is written as person type 0; any
									// other length is written as 1.
									if (cnpj.Length == 11)
									{
										_PessoaSacado = "0";
									}
									else
									{
										_PessoaSacado = "1";
									}
									writer.WriteLine("Sacado.NomeSacado=" + sacado);
									writer.WriteLine("Sacado.CNPJCPF=" + cnpj);
									writer.WriteLine("Sacado.Pessoa=" + _PessoaSacado);
									writer.WriteLine("Sacado.Logradouro=" + rua);
									writer.WriteLine("Sacado.Numero=" + numero_rua.ToString());
									writer.WriteLine("Sacado.Bairro=" + bairro);
									writer.WriteLine("Sacado.Cidade=" + cidade);
									writer.WriteLine("Sacado.UF=" + estado);
									writer.WriteLine("Sacado.CEP=" + cep);
									writer.WriteLine("CodigoMora=1");
									writer.WriteLine("Sacado.SacadoAvalista.Pessoa=0");
								}
							}
							continue;
						}

						// Append branch for the second and later titles; a change to the keys or
						// the messages has to be made here and in the create branch above.
						using (writer = System.IO.File.AppendText(ArquivoTitulo))
						{
							
							// Same nosso número rule as in the create branch.
							String _nossoNumero = rmContaBancaria.digito_inicial_nosso_numero.ToString().Substring(0, 1) + conta_pagar_receber_id.ToString().PadLeft(tamanho - 1, '0');

							writer.WriteLine(_Titulo);
							writer.WriteLine("NumeroDocumento=" + numero_documento);
							writer.WriteLine("NossoNumero=" + _nossoNumero);
							writer.WriteLine("Carteira=" + carteira);
							writer.WriteLine("Aceite=" + _Aceite);
							writer.WriteLine("ValorDocumento=" + decimal.Round(valor, 2).ToString().Replace('.', ','));
							writer.WriteLine("Vencimento=" + UteisForms.formataData(vencimento.ToString()));

							// Same interest rule as in the create branch; msg was reset at the top
							// of the loop, so it never carries over from the previous title.
							if (rmContaBancaria.percentual_juros_mora > 0)
							{
								writer.WriteLine("DataMoraJuros=" + UteisForms.formataData(vencimento.ToString()));
								_valorJuros = (((rmContaBancaria.percentual_juros_mora * valor) / 100) / 30);
								msg = "%" + rmContaBancaria.percentual_juros_mora.ToString("##,##0.00") + " juros de mora ao mês.";
								writer.WriteLine("ValorMoraJuros=" + decimal.Round(_valorJuros, 2).ToString().Replace('.', ','));
							}
							//desconto
							if (rmContaBancaria.percentual_desconto > 0)
							{
								dataDesconto = UteisForms.formataData(vencimento.AddDays(-rmContaBancaria.quantidade_dias_desconto).ToString());
								_valorDesconto = ((valor * rmContaBancaria.percentual_desconto) / 100);
								writer.WriteLine("DataDesconto=" + dataDesconto);
								writer.WriteLine("ValorDesconto=" + decimal.Round(_valorDesconto, 2).ToString().Replace('.', ','));
								if (msg != "")
									msg = msg + "|O valor do desconto R$" + _valorDesconto.ToString("##,##0.00") +
										" para pagamento antecipado até o dia " + dataDesconto + ".";
								else
									msg = "O valor do desconto R$" + _valorDesconto.ToString("##,##0.00") +
										" para pagamento antecipado até o dia " + dataDesconto + ".";
							}
							//multa
							if (rmContaBancaria.valor_multa > 0)
							{
								_dataMulta = UteisForms.formataData(vencimento.AddDays(rmContaBancaria.quantidade_dias_multa).ToString());
								_valorMulta = rmContaBancaria.valor_multa;
								writer.WriteLine("DataMulta=" + _dataMulta);
								writer.WriteLine("MultaValorFixo=0");
								writer.WriteLine("PercentualMulta=" + decimal.Round(_valorMulta, 2).ToString().Replace('.', ','));
								if (msg != "")
									msg = msg + "|O Percentual  da multa % " + _valorMulta.ToString("##,##0.00") + " a partir de   " + _dataMulta + ".";
								else
									msg = "O Percentual  da multa % " + _valorMulta.ToString("##,##0.00") + " a partir de   " + _dataMulta + ".";
							}
							//protesto
							if (rmContaBancaria.dias_protestar > 0)
							{
								writer.WriteLine("DiasDeProtesto=" + rmContaBancaria.dias_protestar.ToString());
								_dataVencimento = UteisForms.formataData(vencimento.AddDays(rmContaBancaria.dias_protestar).ToString());
								writer.WriteLine("DataProtesto=" + _dataVencimento);
								writer.WriteLine("Instrucao1=" + _InstrucaoProtesto);
							}
							//baixa
							if (rmContaBancaria.baixar_boleto_dias > 0)
							{
								String _dataBaixa = UteisForms.formataData(vencimento.AddDays(rmContaBancaria.baixar_boleto_dias).ToString());
								writer.WriteLine("DataBaixa=" + _dataBaixa);
								writer.WriteLine("Instrucao2=" + _InstrucaoBaixa);
							}
							if (_codigoBanco == 33)
							{
								if (msg != "")
									msg = msg + "|Este boleto será baixado após " + rmContaBancaria.baixar_boleto_dias.ToString() + " dias.";
								else
									msg = "Este boleto será baixado apos " + rmContaBancaria.baixar_boleto_dias.ToString() + " dias.";
							}
							if (_codigoBanco == 1)
								writer.WriteLine("LocalPagamento=PAGÁVEL EM QUALQUER BANCO");
							else
								writer.WriteLine("LocalPagamento= Pagável em qualquer agência bancária mesmo após o vencimento");
							// trata as mensagens do sacado
							if (rmContaBancaria.instrucao_1 != "")
							{
								if (msg != "")
									msg = msg + "|" + rmContaBancaria.instrucao_1;
								else
									msg = rmContaBancaria.instrucao_1;
							}
							if (rmContaBancaria.instrucao_2 != "")
							{
								if (msg != "")
									msg = msg + "|" + rmContaBancaria.instrucao_2;
								else
									msg = rmContaBancaria.instrucao_2;
							}
							if (rmContaBancaria.instrucao_3 != "")
							{
								if (msg != "")
									msg = msg + "|" + rmContaBancaria.instrucao_3;
								else
									msg = rmContaBancaria.instrucao_3;
							}
							if (rmContaBancaria.instrucao_4 != "")
							{
								if (msg != "")
									msg = msg + "|" + rmContaBancaria.instrucao_4;
								else
									msg = rmContaBancaria.instrucao_4;
							}
							if (rmContaBancaria.instrucao_5 != "")
							{
								if (msg != "")
									msg = msg + "|" + rmContaBancaria.instrucao_5;
								else
									msg = rmContaBancaria.instrucao_5;
							}
							if (rmContaBancaria.instrucao_6 != "")
							{
								if (msg != "")
									msg = msg + "|" + rmContaBancaria.instrucao_6;
								else
									msg = rmContaBancaria.instrucao_6;
							}
							if (msg != "")
							{
								writer.WriteLine("Mensagem=" + msg);
							}


							String _PessoaSacado = "";
							if (cnpj.Length == 11)
							{
								_PessoaSacado = "0";
							}
							else
							{
								_PessoaSacado = "1";
							}
							writer.WriteLine("Sacado.NomeSacado=" + sacado);
							writer.WriteLine("Sacado.CNPJCPF=" + cnpj);
							writer.WriteLine("Sacado.Pessoa=" + _PessoaSacado);
							writer.WriteLine("Sacado.Logradouro=" + rua);
							writer.WriteLine("Sacado.Numero=" + numero_rua.ToString());
							writer.WriteLine("Sacado.Bairro=" + bairro);
							writer.WriteLine("Sacado.Cidade=" + cidade);
							writer.WriteLine("Sacado.UF=" + estado);
							writer.WriteLine("Sacado.CEP=" + cep);
							writer.WriteLine("CodigoMora=1");
							writer.WriteLine("Sacado.SacadoAvalista.Pessoa=0");
						}
					}
					// Closes the shared writer field, which still refers to the last title's
					// writer after the loop.
					writer.Close();
					writer.Dispose();
					conexaoSQL.Close();
				}
			}
			catch (Exception x)
			{
				// The error is shown and then rethrown, so IncluirTitulos is never reached with a
				// half-written file.
				MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				throw;
			}
		}
		/// <summary>
		/// Checks the library's text reply in sai.txt: if the first line does not start with OK, it
		/// is shown and false is returned. Later lines are read but not examined, and a missing
		/// file gives a message and true.
		/// </summary>
		private static Boolean LeSituacaoRetorno()
		{
			// Returns false at once when UteisForms.VerficaRetorno(ArquivoBoletoSai, 1) is false.
			if (!UteisForms.VerficaRetorno(ArquivoBoletoSai, 1))
				return false;
			if (File.Exists(ArquivoBoletoSai))
			{
				try
				{
					using (StreamReader arquivo = new StreamReader(ArquivoBoletoSai, Encoding.Default))
					{
						String linha;
						int registro = 1;
						while ((linha = arquivo.ReadLine()) != null)
						{
							if (registro == 1)
							{
								// Mostra Msg erro ao gerar Remessa
								if (linha.Substring(0, 2) != "OK")
								{
									MessageBox.Show(linha, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
									arquivo.Close();
									return false;
								}

							}
							registro++;
						}
						arquivo.Close();
					}
				}
				catch (Exception x)
				{
					MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
			else
			{
				MessageBox.Show(" O arquivo " + ArquivoBoletoSai + "não foi localizado !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
			return true;
		}
		/// <summary>
		/// Maps the bank code to the IndiceACBr value written into the [Banco] section; a code not
		/// listed gives an empty string.
		/// </summary>
		private static String GetIndiceAcbr()
		{
			if (_codigoBanco == 104)
				return "3";
			if (_codigoBanco == 756)
				return "9";
			if (_codigoBanco == 1)
				return "1";
			if (_codigoBanco == 237)
				return "5";
			if (_codigoBanco == 4)
				return "13";
			if (_codigoBanco == 341)
				return "6";
			if (_codigoBanco == 33)
				return "2";
			return "";
		}
        /// <summary>
        /// Writes cedente.ini with [Cedente], [Conta] and [Banco] sections from rmContaBancaria and
        /// the company data in UteisEmpresa; File.Create truncates any old file. Errors are shown
        /// but not rethrown, so the caller goes on and loads whatever file is on disk.
        /// </summary>
        private static void GeraCedente()
        {
            try
            {
                using (fs = File.Create(ArquivoCedente))
                {
                    // Setting the bank code here also covers LeRetorno, which does not set it
                    // itself.
                    _codigoBanco = Convert.ToInt32(rmContaBancaria.codbanco);
                    string indice = GetIndiceAcbr();
                    using (writer = new StreamWriter(fs))
                    {                        
                        writer.WriteLine("[Cedente]");
                        // Code 756 writes the cedente code with its check digit attached: code
                        // 1234 and digit 5 give CodigoCedente=12345.
                        if (_codigoBanco == 756)
                        {
                            writer.WriteLine("CodigoCedente=" + rmContaBancaria.codigo_cedente + rmContaBancaria.digito_cedente);                                                        
                        }
                        else
                        {
                            writer.WriteLine("CodigoCedente=" + rmContaBancaria.codigo_cedente);                            
                        }
                        // A company document shorter than 14 characters gives type 0, otherwise 1;
                        // CNPJCPF is then left-padded with zeros to 14, so 12345678901 is written
                        // as 00012345678901.
                        if (UteisEmpresa.Cnpj.Length < 14)
                        {
                            writer.WriteLine("TipoPessoa=0");
                            writer.WriteLine("TipoInscricao=0");
                        }
                        else
                        {
                            writer.WriteLine("TipoPessoa=1");
                            writer.WriteLine("TipoInscricao=1");
                        }
                        writer.WriteLine("Nome=" + UteisEmpresa.RazaoSocial);
                        writer.WriteLine("CNPJCPF=" + UteisEmpresa.Cnpj.PadLeft(14, '0'));
                        writer.WriteLine("Logradouro=" + UteisEmpresa.Logradouro);
                        writer.WriteLine("Numero=" + UteisEmpresa.Numero);
                        writer.WriteLine("Bairro=" + UteisEmpresa.Bairro);
                        writer.WriteLine("Cidade=" + UteisEmpresa.Cidade);
                        writer.WriteLine("CEP=" + UteisEmpresa.Cep);
                        writer.WriteLine("Complemento=" + UteisEmpresa.complemento);
                        writer.WriteLine("UF=" + UteisEmpresa.Estado);
                        writer.WriteLine("RespEmis=0");
                        writer.WriteLine("LayoutBol=" + rmContaBancaria.layout_boleto.ToString());
                        writer.WriteLine("TipoCarteira=1");
                        // Code 756 writes its own Modalidade, Convenio and file and batch
                        // versions.
                        if (_codigoBanco == 756)
                        {
                            writer.WriteLine("Modalidade=01");
                            writer.WriteLine("Convenio=" + rmContaBancaria.convenio);
                            writer.WriteLine("VersaoArquivo=81");
                            writer.WriteLine("VersaoLote=40");
                        }
                        // Code 33 gets CaracTitulo=1 and its Modalidade from variacao_carteira;
                        // every other code, 756 included, gets CaracTitulo=0.
                        if (_codigoBanco == 33)
                        {
                            writer.WriteLine("CaracTitulo=1");
                            writer.WriteLine("Modalidade=" + rmContaBancaria.variacao_carteira);
                        }
                        else
                        {
                            writer.WriteLine("CaracTitulo=0");
                        }
                        // Code 1 writes Convenio and a Modalidade taken from variacao_carteira.
                        if (_codigoBanco == 1)
                        {
                            writer.WriteLine("Convenio=" + rmContaBancaria.convenio);
                            writer.WriteLine("Modalidade=" + rmContaBancaria.variacao_carteira);
                        }
                        // CODTRANSMISSAO is written only when the account has one.
                        if (rmContaBancaria.codigo_transmissao != "")
                        {
                            writer.WriteLine("CODTRANSMISSAO=" + rmContaBancaria.codigo_transmissao);
                        }
                        // Blank lines separate the INI sections.
                        writer.WriteLine("");
                        writer.WriteLine("[Conta]");
                        writer.WriteLine("Conta=" + rmContaBancaria.numero_conta);
                        writer.WriteLine("DigitoConta=" + rmContaBancaria.digito_conta);
                        writer.WriteLine("Agencia=" + rmContaBancaria.agencia);
                        writer.WriteLine("DigitoAgencia=" + rmContaBancaria.digito_agencia);
                        // Only code 756 writes DigitoVerificadorAgenciaConta, fixed at 0.
                        if (_codigoBanco == 756)
                        {
                            writer.WriteLine("DigitoVerificadorAgenciaConta=0");
                        }
                        writer.WriteLine("");
                        writer.WriteLine("[Banco]");
                        writer.WriteLine("Numero=" + _codigoBanco.ToString());
                        writer.WriteLine("CNAB=" + rmContaBancaria.CNAB.ToString());
                        writer.WriteLine("IndiceACBr=" + indice);
                        writer.Close();
                        writer.Dispose();
                    }
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }
		/// <summary>
		/// Busy-waits up to 20 seconds, measured with UteisForms.HoraServidor on every pass, for
		/// sai.txt to appear; returns true as soon as it exists and false on timeout or error.
		/// </summary>
		private static Boolean VerficaRetorno()
		{
			// espera ate 20 segundos pelo arquivo de saida
			try
			{
				TimeSpan timeInicial = UteisForms.HoraServidor();
				TimeSpan timeTotal = UteisForms.HoraServidor() - timeInicial;
				while (timeTotal < TimeSpan.Parse("00:00:20"))
				{
					if (File.Exists(ArquivoBoletoSai))
						return true;
					timeTotal = UteisForms.HoraServidor() - timeInicial;
				}
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
			return false;
		}
		/// <summary>
		/// Writes one library command line to ent.txt, chosen by Tipo: L, D, T, I, R or LR; any
		/// other Tipo writes an empty line.
		/// </summary>
		private static void Comandos(String Caminho, String Tipo, String ArquivoRemessa)
		{
			using (fs = File.Create(ArquivoBoletoEnt))
			{
				String msg = "";
				if (Tipo == "L") msg = "BOLETO.LimparLista";
				if (Tipo == "D") msg = "BOLETO.ConfigurarDados(" + Caminho + ")";
				if (Tipo == "T") msg = "BOLETO.IncluirTitulos(" + Caminho + ")";
				if (Tipo == "I") msg = "BOLETO.Imprimir";
				if ((Tipo == "R"))
				{
					// Same file-name rule as GerarRemesa: with _numero_remessa 42 and code 1 the
					// line reads BOLETO.GerarRemessa(path, 42, 00000042.rem).
					string nomeArquivo = "";
					if (_codigoBanco == 237)
						nomeArquivo = "CB" + _numero_remessa.ToString().PadLeft(6, '0') + ".rem";
					else
						nomeArquivo = _numero_remessa.ToString().PadLeft(8, '0') + ".rem";
					msg = "BOLETO.GerarRemessa(" + ArquivoRemessa + ", " + _numero_remessa.ToString() + ", " + nomeArquivo + ")";
				}
				if (Tipo == "LR") msg = "BOLETO.LerRetorno(" + Caminho + "," + ArquivoRemessa + ")";
				using (writer = new StreamWriter(fs))
				{
					writer.WriteLine(msg);
					writer.Close();
					writer.Dispose();
				}
			}
		}
		/// <summary>
		/// Loads the account into rmContaBancaria on its own connection; callers read that field
		/// and ignore the return value, and exceptions are rethrown.
		/// </summary>
		private static POJOS.ContaBancaria DadosContaBancaria(Int32 IdContaBancaria)
		{
			POJOS.ContaBancaria rm = null;
			try
			{
				DB.ConexaoSql conexaoSQL = new DB.ConexaoSql();
				using (SqlConnection conn = conexaoSQL.Open())
				{
					DAO.ContaBancariaDAO objDAO = new DAO.ContaBancariaDAO(conn);
					rmContaBancaria = objDAO.DadosContaBancaria(IdContaBancaria);
				}
			}
			catch (Exception x)
			{
				throw x;
			}
			return rm;
		}
		/// <summary>
		/// Sets rmDadosTitulo for the given id; an id that is not an integer leaves the field null
		/// and skips the query. Callers read the field and ignore the return value.
		/// </summary>
		private static POJOS.ContaPagarReceber DadosTitulo(String IdContaReceber)
		{
			POJOS.ContaPagarReceber rm = null;
			try
			{
				rmDadosTitulo = null;
				if (!UteisForms.IsInteiro(IdContaReceber))
					return rm;
				DB.ConexaoSql conexaoSQL = new DB.ConexaoSql();
				using (SqlConnection conn = conexaoSQL.Open())
				{
					DAO.ContaPagarReceberDAO objDAO = new DAO.ContaPagarReceberDAO(conn);
					rmDadosTitulo = objDAO.DadosTitulo(Convert.ToInt32(IdContaReceber));
					conexaoSQL.Close();
				}
			}
			catch (Exception x)
			{
				throw x;
			}
			return rm;
		}
		/// <summary>
		/// Removes sai.txt, cedente.ini and titulos.ini when present; errors are only shown and the
		/// run continues.
		/// </summary>
		private static void ApagaArquivos()
		{
			try
			{
				if (File.Exists(ArquivoBoletoSai))
				{
					File.Delete(ArquivoBoletoSai);
				}
				if (File.Exists(ArquivoCedente))
				{
					File.Delete(ArquivoCedente);
				}
				if (File.Exists(ArquivoTitulo))
				{
					File.Delete(ArquivoTitulo);
				}
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}
		/// <summary>
		/// Removes only sai.txt; errors are shown and not rethrown.
		/// </summary>
		private static void ApagaArquivoSaida()
		{
			try
			{
				if (File.Exists(ArquivoBoletoSai))
				{
					File.Delete(ArquivoBoletoSai);
				}
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}
		/// <summary>
		/// Removes the given file when present; LeRetorno uses it to delete the old Retorno.ini.
		/// </summary>
		private static void ApagaArquivoRetorno(String arquivo)
		{
			try
			{
				if (File.Exists(arquivo))
				{
					File.Delete(arquivo);
				}
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}
		/// <summary>
		/// Builds the id list for CondicaoInTitulos from the unprinted titles (tipo_documento_id 1,
		/// boleto_impresso 'N') of one outgoing invoice: ids 10, 11 and 12 give "10 , 11 , 12".
		/// </summary>
		public static String RetornaCondicaoInBoletos(Int32 IdNfSaida)
		{
			String condicao = "";
			String strSQL = " WHERE nf_saida_id = " + IdNfSaida.ToString() + " AND tipo_documento_id = 1 AND boleto_impresso = 'N' ";
			Int32 i = 1;
			// TotalTitulos applies the same filter, so the count tells the loop which id is the
			// last.
			Int32 qtdTitulos = TotalTitulos(IdNfSaida);
			using (SqlConnection conn = new DB.ConexaoSql().Open())
			{
				DAO.ContaPagarReceberDAO objDAO = new DAO.ContaPagarReceberDAO(conn);
				List<POJOS.ContaPagarReceber> lista = new List<POJOS.ContaPagarReceber>();
				lista = objDAO.TodosRegistros(strSQL);
				foreach (POJOS.ContaPagarReceber item in lista)
				{
					// i counts the ids written so far; while it is below the total a separator
					// follows, so the last id has none.
					if (i < qtdTitulos)
						condicao = condicao + item.conta_pagar_receber_id.ToString() + " , ";
					else
						condicao = condicao + item.conta_pagar_receber_id.ToString();
					i++;
				}
			}
			return condicao;
		}
		/// <summary>
		/// Counts the same unprinted titles of one invoice with a parameterized query; no row or a
		/// NULL count gives 0.
		/// </summary>
		private static Int32 TotalTitulos(Int32 IdNfSaida)
		{
			String strSQL = "SELECT COUNT(*) AS qtde FROM conta_pagar_receber (NOLOCK) WHERE nf_saida_id = @nf_saida_id AND tipo_documento_id = 1 AND boleto_impresso = 'N' ";
			Int32 total = 0;
			try
			{
				using (SqlConnection conn = new DB.ConexaoSql().Open())
				{
					DAO.ContaPagarReceberDAO objDAO = new DAO.ContaPagarReceberDAO(conn);

					using (SqlCommand command = conn.CreateCommand())
					{

						command.CommandType = System.Data.CommandType.Text;
						command.CommandText = strSQL;
						command.Parameters.Add("@nf_saida_id", System.Data.SqlDbType.Int).Value = IdNfSaida;
						using (SqlDataReader data = command.ExecuteReader())
						{
							if (data.HasRows)
							{
								data.Read();
								total = !data.IsDBNull(data.GetOrdinal("qtde")) ? data.GetInt32(data.GetOrdinal("qtde")) : 0;
							}
						}
					}
				}
			}
			catch (Exception x)
			{ throw x; }
			return total;
		}
		private void LoadConfig()
		{
		}
		#region leRetorno
		/// <summary>
		/// Processes a bank return file: loads the account configured for boletos, writes and loads
		/// the cedente, removes the old Retorno.ini, asks the library to read NomeArquivo from
		/// Caminho, waits up to 3 seconds for Retorno.ini and parses it. TipoRetorno true also
		/// posts the payments; false only fills ListaBaixados.
		/// </summary>
		public Boolean LeRetorno(String Caminho, String NomeArquivo, Boolean TipoRetorno)
		{
			try
			{
				boleto = new ACBrLib.Boleto.ACBrBoleto("", "");
				ApagaArquivos();
				DadosContaBancaria(POJOS.ConfiguracaoSistema.ContaBancariaIdBoleto);
				GeraCedente();
				boleto.ConfigurarDados(ArquivoCedente);
				// The old Retorno.ini has to go first, otherwise the wait below would find a
				// leftover file and parse stale data.
				ApagaArquivoRetorno(Caminho + "\\Retorno.ini");
				boleto.LerRetorno(Caminho, NomeArquivo);
				// verifica se gerou arquivo de retorno
				if (!VerificaRetornoArquivo(Caminho))
				{
					MessageBox.Show("Arquivo de Retorno não criado!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return false;
				}
				// le o arquivo de retorno 
				if (!GeraRetorno(Caminho, TipoRetorno))
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return false;
			}
			finally
			{
				// The handle is released on every path, early returns included.
				boleto.Dispose();
				boleto = null;
			}
			return true;
		}
		/// <summary>
		/// Parses Retorno.ini from Caminho into ListaBaixados; a read or conversion error is shown
		/// and gives false, and a missing file is shown but gives true.
		/// </summary>
		private Boolean GeraRetorno(String Caminho, Boolean TipoRetorno)
		{
			String arquivo = Caminho + "\\Retorno.ini";
			ListaBaixados = new ArrayList();
			if (File.Exists(arquivo))
			{
				try
				{
					using (StreamReader leitor = new StreamReader(arquivo, Encoding.Default))
					{
						String linha;
						String secao = "";
						String nome = "";
						String cpfCnpj = "";
						String nossoNumero = "";
						String dataPagamento = "";
						String valorRecebido = "0";
						String valorDesconto = "0";
						String valorJuros = "0";
						String valorDocumento = "0";
						String motivoRejeicao = "";
						String mensagem = "";
						String numeroDocumento = "";
						Int32 registro = 1;
						while ((linha = leitor.ReadLine()) != null)
						{
							if (linha != "")
							{
								// Any line starting with '[' changes the current section; keys are
								// read only while the section equals [TituloN] for the current
								// registro, which goes up by one each time a record is added.
								// After [Titulo1] yields a record, lines are read again only once
								// [Titulo2] starts.
								if (linha.Substring(0, 1) == "[")
								{
									secao = linha;
								}
								if (secao == "[Titulo" + registro.ToString() + "]")
								{
									Int32 tamanhoLinha = linha.Length;
									// Each key is matched by its exact prefix and its value is the
									// rest of the line; the length check keeps Substring inside
									// the line. Values stay in these variables until the next
									// title overwrites them.
									if (tamanhoLinha >= 12 && linha.Substring(0, 12) == "Sacado.Nome=")
									{
										nome = linha.Substring(12, linha.Length - 12);
									}
									if (tamanhoLinha >= 15 && linha.Substring(0, 15) == "Sacado.CNPJCPF=")
									{
										cpfCnpj = linha.Substring(15, linha.Length - 15);
									}
									if (tamanhoLinha >= 12 && linha.Substring(0, 12) == "NossoNumero=")
									{
										nossoNumero = linha.Substring(12, linha.Length - 12);
									}
									if (tamanhoLinha >= 15 && linha.Substring(0, 15) == "ValorDocumento=")
									{
										valorDocumento = linha.Substring(15, linha.Length - 15);
									}
									if (tamanhoLinha >= 12 && linha.Substring(0, 12) == "DataCredito=")
									{
										dataPagamento = linha.Substring(12, linha.Length - 12);
									}
									if (tamanhoLinha >= 14 && linha.Substring(0, 14) == "ValorRecebido=")
									{
										valorRecebido = linha.Substring(14, linha.Length - 14);
									}
									if (tamanhoLinha >= 14 && linha.Substring(0, 14) == "ValorDesconto=")
									{
										valorDesconto = linha.Substring(14, linha.Length - 14);
									}
									if (tamanhoLinha >= 15 && linha.Substring(0, 15) == "ValorMoraJuros=")
									{
										valorJuros = linha.Substring(15, linha.Length - 15);
									}
									if (tamanhoLinha >= 16 && linha.Substring(0, 16) == "NumeroDocumento=")
									{
										numeroDocumento = linha.Substring(16, linha.Length - 16);
									}
									if (tamanhoLinha >= 24 && linha.Substring(0, 24) == "DescricaoTipoOcorrencia=")
									{
										mensagem = linha.Substring(24, linha.Length - 24);
									}
									//apenas titulos baixados
									if (mensagem != "" && mensagem.Substring(0, 2) != "03")
									{
										// A record is added as soon as a DescricaoTipoOcorrencia
										// not starting with 03 has been read, using the keys seen
										// so far in the section.
										registro = registro + 1;
										int Tamanho = nossoNumero.Length;
										// Strips the leading digit GeraBoleto placed in front:
										// 9000123 becomes 000123. Codes 237 and 33 then cut the id
										// further.
										String idTitulo = nossoNumero.Substring(1, Tamanho - 1);
										// DataCredito must parse as a date in the current culture;
										// otherwise the catch below ends the parse with false.
										DateTime _dataCredito = Convert.ToDateTime(dataPagamento);
										DateTime dataInicioCobranca = UteisForms.DataServidor().AddDays(-90);
										String dataDoVencimento = "";
										
										Int32 codigoBanco = Convert.ToInt32(rmContaBancaria.codbanco);
										if (codigoBanco == 237)
											idTitulo = idTitulo.Substring(4, 6);
										if (codigoBanco == 33)
											idTitulo = idTitulo.Substring(0, 11);
										//caso valorRecebido for maior que zero considera baixado
										if (_dataCredito > dataInicioCobranca && valorRecebido != "0")
										{
											// The payment is posted only in the posting mode, and
											// only when the credit date is within the last 90 days
											// of the server date and ValorRecebido is not "0".
											if (TipoRetorno == true)
											{
												BaixaTitulo(Convert.ToDecimal(valorRecebido), Convert.ToDecimal(valorDesconto), Convert.ToDecimal(valorJuros), idTitulo, Convert.ToDateTime(dataPagamento), nome, numeroDocumento);
											}
										}
										// Fills the name, document number and CPF/CNPJ from the
										// database when the return file left them blank, and takes
										// the due date from there.
										DadosTitulo(idTitulo);
										if (rmDadosTitulo != null)
										{
											if (nome.Trim() == "")
												nome = rmDadosTitulo.nome_pessoa;
											if (numeroDocumento.Trim() == "")
												numeroDocumento = rmDadosTitulo.numero_documento;
											if (cpfCnpj.Trim() =="")
												cpfCnpj = rmDadosTitulo.cpfcnpj;

											dataDoVencimento = rmDadosTitulo.data_vencimento.ToString();
										}
										rmBaixaTituloAutomatico = new POJOS.BaixaTituloAutomatico();
										// registro was already advanced, so IdBoleto is the number
										// of the section this record came from.
										rmBaixaTituloAutomatico.IdBoleto = registro - 1;
										rmBaixaTituloAutomatico.sacadoNome = nome;
										rmBaixaTituloAutomatico.sacadoCNPJCPF = cpfCnpj;
										rmBaixaTituloAutomatico.NossoNumero = idTitulo;
										rmBaixaTituloAutomatico.NumeroDocumento = numeroDocumento;
										if (dataPagamento == "30/12/1899")
											dataPagamento = ""; /// so compativeis caso de nao pagamento
										rmBaixaTituloAutomatico.DataVencimento = dataDoVencimento;
										rmBaixaTituloAutomatico.DataCredito = dataPagamento;
										rmBaixaTituloAutomatico.ValorDocumento = Convert.ToDecimal(valorDocumento);
										rmBaixaTituloAutomatico.ValorRecebido = Convert.ToDecimal(valorRecebido);
										rmBaixaTituloAutomatico.ValorDesconto = Convert.ToDecimal(valorDesconto);
										rmBaixaTituloAutomatico.ValorJuros = Convert.ToDecimal(valorJuros);
										rmBaixaTituloAutomatico.DescricaoTipoOcorrencia = mensagem.Trim();
										rmBaixaTituloAutomatico.MotivoRejeicao = motivoRejeicao.Trim();
										ListaBaixados.Add(rmBaixaTituloAutomatico);
										mensagem = "";
									}
									//apenas nao baixados
									if (tamanhoLinha >= 14 && linha.Substring(0, 14) == "MotivoRejeicao")
									{
										// Takes the reason from position 17 onward, past the key
										// and the three characters that follow it.
										motivoRejeicao = linha.Substring(17, linha.Length - 17);
									}
									// A rejection adds a record without posting anything; mensagem
									// and motivoRejeicao are cleared afterwards so the next title
									// starts empty.
									if (motivoRejeicao != "")
									{
										registro = registro + 1;
										int Tamanho = nossoNumero.Length;
										String idTitulo = nossoNumero.Substring(1, Tamanho - 1);
										DateTime _dataCredito = Convert.ToDateTime(dataPagamento);
										DateTime dataInicioCobranca = UteisForms.DataServidor().AddDays(-90);
										String dataDoVencimento = "";
										DadosTitulo(idTitulo);
										if (rmDadosTitulo != null)
										{
											if (nome.Trim() == "")
												nome = rmDadosTitulo.nome_pessoa;
											if (numeroDocumento.Trim() == "")
												numeroDocumento = rmDadosTitulo.numero_documento;
											if (cpfCnpj.Trim() == "")
												cpfCnpj = rmDadosTitulo.cpfcnpj;

											dataDoVencimento = rmDadosTitulo.data_vencimento.ToString();
										}
										rmBaixaTituloAutomatico = new POJOS.BaixaTituloAutomatico();
										rmBaixaTituloAutomatico.IdBoleto = registro - 1;
										rmBaixaTituloAutomatico.sacadoNome = nome;
										rmBaixaTituloAutomatico.sacadoCNPJCPF = cpfCnpj;
										rmBaixaTituloAutomatico.NossoNumero = idTitulo;
										rmBaixaTituloAutomatico.NumeroDocumento = numeroDocumento;
										if (dataPagamento == "30/12/1899")
											dataPagamento = ""; /// so compativeis caso de nao pagamento
										rmBaixaTituloAutomatico.DataVencimento = dataDoVencimento;
										rmBaixaTituloAutomatico.DataCredito = dataPagamento;
										rmBaixaTituloAutomatico.ValorDocumento = Convert.ToDecimal(valorDocumento);
										rmBaixaTituloAutomatico.ValorRecebido = Convert.ToDecimal(valorRecebido);
										rmBaixaTituloAutomatico.ValorDesconto = Convert.ToDecimal(valorDesconto);
										rmBaixaTituloAutomatico.ValorJuros = Convert.ToDecimal(valorJuros);
										rmBaixaTituloAutomatico.DescricaoTipoOcorrencia = mensagem.Trim();
										rmBaixaTituloAutomatico.MotivoRejeicao = motivoRejeicao.Trim();
										ListaBaixados.Add(rmBaixaTituloAutomatico);
										mensagem = "";
										motivoRejeicao = "";
									}
								}
							}
						}
						leitor.Close();
					}

				}
				catch (Exception x)
				{
					MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return false;
				}

			}
			else
			{
				MessageBox.Show(" O arquivo " + arquivo + "não foi localizado !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
			return true;
		}
		/// <summary>
		/// Posts one received title in a single transaction: the pagamento header, then the account
		/// movement, then the title's receipt and the audit row. Any step returning false rolls
		/// back and returns false, and a non-integer id returns false before touching the database.
		/// </summary>
		private static Boolean BaixaTitulo(Decimal ValorRecebido, Decimal ValorDesconto, Decimal ValorJuros,
												  String _IdContaPagarReceber, DateTime DataCredito, String Nome, String NumeroDocumento)
		{
			try
			{
				#region BAIXA TRANSACAO
				if (!UteisForms.IsInteiro(_IdContaPagarReceber))
					return false;
				conexaoSQL_TRAN = new DB.ConexaoSql();
				using (conn_TRAN = conexaoSQL_TRAN.Open())
				{
					#region inicializa as variaveis da transacao e converte o objeto
					rmContaPagarReceberDAO = new DAO.ContaPagarReceberDAO(conn_TRAN);
					rmPagamentoDAO = new DAO.PagamentoDAO(conn_TRAN);
					rmContaMovimentacaoDAO = new DAO.ContaMovimentacaoDAO(conn_TRAN);
					rmAuditoriaDAO = new DAO.AuditoriaDAO(conn_TRAN);
					tran = conn_TRAN.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
					#endregion
					#region cria pagammento tabela cabeçalho
					// The movement and the receipt both read rmPagamento.IdPagamento after this
					// insert, so the header step has to come first.
					if (!geraPagamento(DataCredito, ValorRecebido, "CR"))
					{
						tran.Rollback();
						return false;
					}
					#endregion
					#region cria conta movimentacao
					if (!geraContaMovimentacao1para1(Convert.ToInt32(_IdContaPagarReceber), DataCredito, ValorRecebido, NumeroDocumento, Nome))
					{
						tran.Rollback();
						return false;
					}
					#endregion
					#region efetua baixa
					if (!EfetuaRecebimento(ValorRecebido, ValorDesconto, ValorJuros, Convert.ToInt32(_IdContaPagarReceber), DataCredito))
					{
						tran.Rollback();
						return false;
					}
					#endregion
					#region commit
					tran.Commit();
					#endregion
				}
				#endregion
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return false;
			}
			return true;
		}
		//============================================================================
		private static Boolean geraContaMovimentacao1para1(Int32 IdContaPagarReceber, DateTime? DataLancamento,
														decimal Valor, String NumeroDoc, String Nome)
		{
			// Reads the title inside tran and inserts one credit movement on the boleto account
			// for Valor, linked to rmPagamento.IdPagamento and carrying the title's plano de
			// conta, centro de receita and forma de pagamento. If the title is not found, nothing
			// is inserted and true is still returned.
			try
			{
				POJOS.ContaPagarReceber rmCon = new POJOS.ContaPagarReceber();
				rmCon = rmContaPagarReceberDAO.LocalizarRegistro(IdContaPagarReceber,tran);
				if (rmCon != null)
				{
					rmContaMovimentacao = new POJOS.ContaMovimentacao();
					rmContaMovimentacao.plano_conta_id = rmCon.plano_conta_id;
					rmContaMovimentacao.conta_bancaria_id = POJOS.ConfiguracaoSistema.ContaBancariaIdBoleto;
					rmContaMovimentacao.pagamento_id = rmPagamento.IdPagamento;
					rmContaMovimentacao.centro_receita_id = rmCon.centro_receita_id;
					rmContaMovimentacao.centro_custo_id = 0;
					rmContaMovimentacao.data_lancamento = DataLancamento;
					rmContaMovimentacao.valor_credito = Valor;
					// An empty document number falls back to the id: id 57 gives the note "Recto.
					// Aut. Tit.: 57 - " followed by the name.
					if (NumeroDoc.Trim() == "")
						NumeroDoc = IdContaPagarReceber.ToString();
					rmContaMovimentacao.observacao = "Recto. Aut. Tit.: " + NumeroDoc + " - " + Nome;
					rmContaMovimentacao.historico_id = 2;
					rmContaMovimentacao.usuario_cadastro_id = POJOS.ConfigRetaguarda.IdUsuario;
					rmContaMovimentacao.conta_pagar_receber_id = 0;
					rmContaMovimentacao.nf_entrada_id = 0;
					rmContaMovimentacao.nf_saida_id = 0;
					rmContaMovimentacao.data_competencia = DataLancamento;
					rmContaMovimentacao.conta_movimentacao_transferencia_id = 0;
					rmContaMovimentacao.empresa_id = UteisEmpresa.IdEmpresa;
					rmContaMovimentacao.forma_pagamento_id = rmCon.forma_pagamento_id;
					rmContaMovimentacaoDAO.InserirRegistro(rmContaMovimentacao, tran);
				}
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Fills the shared rmPagamento and inserts it inside tran; BaixaTitulo passes Tipo "CR".
		/// </summary>
		private static Boolean geraPagamento(DateTime DataPagamento, Decimal TotalPagamento, String Tipo)
		{
			try
			{
				rmPagamento.Tipo = Tipo;
				rmPagamento.DataPagamento = DataPagamento;
				rmPagamento.Valor = TotalPagamento;
				rmPagamento.IdEmpresa = UteisEmpresa.IdEmpresa;
				rmPagamento.Observacao = "Baixa Automatica - Arquivo de Retorno(COB)";
				rmPagamentoDAO.InserirRegistro(rmPagamento, tran);
				return true;
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return false;
			}
		}
		/// <summary>
		/// Writes the receipt for one title inside tran, then an audit row in the same transaction,
		/// so both are kept or undone together.
		/// </summary>
		private static Boolean EfetuaRecebimento(Decimal ValorRecebido, Decimal ValorDesconto, Decimal ValorJuros, Int32 _IdContaPagarReceber, DateTime DataCredito)
		{
			try
			{
				POJOS.ContaPagarReceber rm = new POJOS.ContaPagarReceber();
				rm.valor_desconto = ValorDesconto;
				rm.valor_juros = ValorJuros;
				// valor_pago and valor_atual both take ValorRecebido, so the title is settled at
				// the amount the bank reported.
				rm.valor_pago = ValorRecebido;
				rm.valor_atual = ValorRecebido;
				rm.emitente_id = 0;
				rm.usuario_baixa_id = POJOS.ConfigRetaguarda.IdUsuario;
				rm.data_hora_baixa = UteisForms.DataServidor();
				rm.conta_bancaria_id = POJOS.ConfiguracaoSistema.ContaBancariaIdBoleto;
				rm.conta_pagar_receber_id = _IdContaPagarReceber;
				rm.data_pagamento = DataCredito;
				rm.forma_pagamento_id = 2; // 2 - Boleto Bancario
				rm.local_pagamento_id = Convert.ToInt32(POJOS.ConfiguracaoSistema.LocalPagamentoIdBoleto);
				rm.pagamento_id = rmPagamento.IdPagamento;
				rmContaPagarReceberDAO.efetuarRecebimento(rm, tran);
				rmAuditoriaDAO.InsereRegistroTransacao(POJOS.ConfigRetaguarda.IdUsuario, UteisForms.DataServidor(), "Baixa Contas Receber - Retorno Boleto", "Efetuou o recebimento  nº: " + _IdContaPagarReceber.ToString() + " valor pago : " + ValorRecebido.ToString(), "Boleto", "4",UteisEmpresa.IdEmpresa, tran);
				return true;
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return false;
			}
		}
		/// <summary>
		/// Busy-waits up to 3 seconds, measured with UteisForms.HoraServidor, for
		/// Caminho\Retorno.ini to appear; returns true as soon as it exists.
		/// </summary>
		private static Boolean VerificaRetornoArquivo(String Caminho)
		{
			// verifica se o arquivo foi gerado até 3 segundos 
			Caminho = Caminho + "\\Retorno.ini";
			TimeSpan timeInicial = UteisForms.HoraServidor();
			TimeSpan timeTotal = UteisForms.HoraServidor() - timeInicial;
			while (timeTotal < TimeSpan.Parse("00:00:03"))
			{
				if (File.Exists(Caminho))
					return true;
				timeTotal = UteisForms.HoraServidor() - timeInicial;
			}
			return false;
		}
		#endregion
		/// <summary>
		/// Busy-waits for 2 seconds of UteisForms.HoraServidor time without checking any file.
		/// </summary>
		private static void AguardarGravarArquivo()
		{
			// aguarda 2 segundos
			TimeSpan timeInicial = UteisForms.HoraServidor();
			TimeSpan timeTotal = UteisForms.HoraServidor() - timeInicial;
			while (timeTotal < TimeSpan.Parse("00:00:02"))
			{
				timeTotal = UteisForms.HoraServidor() - timeInicial;
			}
		}
	}
}
