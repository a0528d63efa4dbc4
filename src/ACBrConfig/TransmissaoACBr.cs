/*
 * Sends, cancels, corrects and queries fiscal documents through the ACBrLib SAT and NFe
 * components, saving results through the DAO layer and reporting them through events and message
 * boxes. Each public method creates a fresh ACBrSat or ACBrNFe in the shared SAT or NFe field,
 * calls the library directly or through a private helper, and parses the INI-style response with
 * ACBrIniFile. The field is disposed and set to null in that method's finally block. The private
 * helpers use whatever instance is current, so the public caller must create it first, and calls
 * on one object must not overlap. The XML of the latest result is also kept in the shared
 * XMLAutorizado field.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;

using ACBr.Net.Core.Extensions;

using DAO;

using POJOS;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        decimal vTotalValorICMSDeson;

        bool MostrarFCP1 = false;
        bool MostrarFCP2 = false;

        /// <summary>
        /// These are public delegate fields rather than event declarations, so any holder can
        /// assign or invoke them. OnRetornoReceived is raised through the Raise extension from
        /// ACBr.Net.Core.Extensions.
        /// </summary>
        public EventHandler<EventArgs> OnAtualizarBobina;
        public EventHandler<EventArgs> OnAtualizarMensagem;
        public EventHandler<EventArgs> OnStatusChange;
        public EventHandler<RetornoEventArgs> OnRetornoReceived;

        /// <summary>
        /// Each public method below assigns these before use and disposes and nulls them on exit.
        /// CancelaNFe_ACBr and VendaSAT_ACBr depend on them already being set.
        /// </summary>
        ACBrLib.Sat.ACBrSat SAT;
        ACBrLib.NFe.ACBrNFe NFe;
        bool certicadoVencido = false;

        /// <summary>
        /// Chooses a path by Tipo and returns the Sucesso flag of the result. For example, with
        /// Tipo "NFCE", if the first VendaNFCe_ACBr call (attempt 1) throws and RecuperarXml
        /// returns false, the note is sent again as attempt 2. If RecuperarXml returns true, the
        /// method reports success without resending. For "NFE", "NFCE-CONT" or "C", the exception
        /// is rethrown. An unrecognised Tipo raises no event and returns false.
        /// </summary>
        public bool TransmitirACBr(SqlTransaction Tran, NfSaidaDAO rmNfSaidaDAO, NfSaidaPagamentoDAO rmNfSaidaPagamentoDAO, string TpAmb, int IdNfSaida,
                                    int IdCliente, string NomeCliente, string info_complementar,
                                    string CPFCNPJ, string Tipo, string Origem, string xmlEnvio)
        {
            try
            {
                // Resets values kept between calls on this object before a new document is built.
                TotalIpiDevol = 0;
                PartilhaICMS = "N";

                // Both components are created whatever Tipo is, so the finally block always has
                // both to dispose.
                SAT = new ACBrLib.Sat.ACBrSat("", "");
                NFe = new ACBrLib.NFe.ACBrNFe("", "");

                RetornoEventArgs vRetornoNFe;
                if (Tipo == "SAT")
                {
                    XMLAutorizado = "";
                    vRetornoNFe = VendaSAT_ACBr(Tran, rmNfSaidaDAO, IdNfSaida, CPFCNPJ, NomeCliente, info_complementar);
                }
                else if (Tipo == "NFCE" || Tipo == "NFCE-CONT" || Tipo == "NFE" || Tipo == "C")
                {
                    XMLAutorizado = "";
                    // Cleared so that a key left over from an earlier call is not handed to
                    // RecuperarXml in the catch below.
                    chaveGerada = "";

                    try
                    {
                        vRetornoNFe = VendaNFCe_ACBr(Tran, rmNfSaidaDAO, IdNfSaida, CPFCNPJ, NomeCliente, info_complementar, Tipo, Origem, 1);

                    }
                    catch (Exception)
                    {
                        if (Tipo == "NFCE")
                        {
                            // Checks whether the XML for the key can be recovered. If it can, the
                            // note is not sent a second time.
                            if (!RecuperarXml(IdNfSaida, chaveGerada, rmNfSaidaDAO, Tran))
                            {
                                vRetornoNFe = VendaNFCe_ACBr(Tran, rmNfSaidaDAO, IdNfSaida, CPFCNPJ, NomeCliente, info_complementar, Tipo, Origem, 2);
                            }
                            else
                            {
                                vRetornoNFe = new RetornoEventArgs() { Sucesso = true };
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                else if (Tipo == "CREC")
                {
                    XMLAutorizado = "";
                    vRetornoNFe = ConsultarReciboNFe(Tran, rmNfSaidaDAO, IdNfSaida, CPFCNPJ, NomeCliente, info_complementar, Tipo, Origem, xmlEnvio);
                }
                else
                {
                    vRetornoNFe = null;
                }

                // A null result comes only from the unrecognised-Tipo branch.
                if (vRetornoNFe != null)
                {
                    OnRetornoReceived.Raise(this, vRetornoNFe);
                    return vRetornoNFe.Sucesso;
                }

                return false;

            }
            catch (Exception ex)
            {
                // The error is logged before being rethrown. The finally block still disposes both
                // components.
                UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : " + ex.ToString());
                throw ex;
            }
            finally
            {
                if (SAT != null)
                {
                    SAT.Dispose();
                    SAT = null;
                }

                if (NFe != null)
                {
                    NFe.Dispose();
                    NFe = null;
                }
            }

        }

        /// <summary>
        /// Creates the SAT component for CancelaSAT_ACBr and raises OnRetornoReceived with its
        /// result. The component is disposed afterwards even if the cancellation throws.
        /// </summary>
        public bool CancelarSAT(string chave)
        {
            XMLAutorizado = "";


            try
            {
                SAT = new ACBrLib.Sat.ACBrSat("", "");

                RetornoEventArgs vRetornoNFeautorizacao = CancelaSAT_ACBr(chave);

                OnRetornoReceived.Raise(this, vRetornoNFeautorizacao);

                return vRetornoNFeautorizacao.Sucesso;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {

                SAT.Dispose();
                SAT = null;

            }

        }

        /// <summary>
        /// Builds a correction event as an INI section named EVENTO001, loads it into the component
        /// and sends it with argument 1. Any CStat in the reply other than "135" shows the code and
        /// reason and returns null. On success, recibo stays empty because _strMotivo is only set
        /// on the error path.
        /// </summary>
        public DadoNFeRetorno CaartaCorrecaoNFe(string Chave, string Correcao, int Sequencia)
        {
            DadoNFeRetorno vDadoNFeRetorno = null;
            try
            {
                NFe = new ACBrLib.NFe.ACBrNFe("", "");

                // The server time string is cut to its first eight characters. A shorter string
                // would make Substring throw.
                string vDataConsulta = UTEIS.UteisForms.formataData(UTEIS.UteisForms.DataServidor().ToString()) + " " + UTEIS.UteisForms.HoraServidor().ToString().Substring(0, 8);

                ACBrLib.Core.ACBrIniFile infEventoIni = new ACBrLib.Core.ACBrIniFile();

                infEventoIni["EVENTO001"]["cOrgao"] = UTEIS.UteisEmpresa.CodigoUf.ToString();
                infEventoIni["EVENTO001"]["CNPJ"] = UTEIS.UteisEmpresa.Cnpj;
                infEventoIni["EVENTO001"]["chNFe"] = Chave;
                infEventoIni["EVENTO001"]["dhEvento"] = vDataConsulta;
                infEventoIni["EVENTO001"]["tpEvento"] = "110110";
                infEventoIni["EVENTO001"]["nSeqEvento"] = Sequencia.ToString();
                infEventoIni["EVENTO001"]["versaoEvento"] = "1.00";
                infEventoIni["EVENTO001"]["xCorrecao"] = Correcao;

                NFe.CarregarEventoINI(infEventoIni.ToString());
 
                ACBrLib.Core.ACBrIniFile ini = ACBrLib.Core.ACBrIniFile.Parse(NFe.EnviarEvento(1));

                string _strMotivo = "";
                string protocolo = "";
                string _codStatus = "135";

                // This method reads the second section of the parsed reply (index 1). The
                // cancellation and query methods read index 0.
                if (ini[1]["CStat"] != "135")
                {
                    _codStatus = ini[1]["CStat"];
                    _strMotivo = ini[1]["XMotivo"];

                    MessageBox.Show("Erro ! \n" + _codStatus + " - " + _strMotivo, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }



                protocolo = ini[1]["nProt"];
                string _xml_evento = ini[1]["XML"];

                vDadoNFeRetorno = new DadoNFeRetorno();
                vDadoNFeRetorno.recibo = _strMotivo;
                vDadoNFeRetorno.protocolo = protocolo;
                vDadoNFeRetorno.cStat = _codStatus;
                vDadoNFeRetorno.xml = "";
                vDadoNFeRetorno.xml_evento = _xml_evento;

                // The event XML becomes the current XMLAutorizado, replacing any earlier value.
                XMLAutorizado = _xml_evento;
                UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirNfe : apos :atualizaChaveNfe");
                return vDadoNFeRetorno;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                NFe.Dispose();
                NFe = null;
            }
        }

        /// <summary>
        /// Creates the NFe component for CancelaNFe_ACBr. That helper catches its own exceptions
        /// and returns null on failure, so callers must check for null rather than expect a throw.
        /// </summary>
        public DadoNFeRetorno CancelarNFe(string eChave, string aJustificativa, string eCNPJ, string xml_origem, string modelo)
        {
            try
            {
                NFe = new ACBrLib.NFe.ACBrNFe("", "");

                return CancelaNFe_ACBr(eChave, aJustificativa, eCNPJ, xml_origem, modelo);

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                NFe.Dispose();
                NFe = null;
            }
        }

        /// <summary>
        /// An empty key returns null before any component is created. Exceptions from the query are
        /// shown in a message box and the method returns null. NProt is read only when CStat is
        /// "100"; any other status leaves protocolo empty.
        /// </summary>
        public DadoNFeRetorno ConsultaChave(string chave)
        {
            if (chave == "")
                return null;

            DadoNFeRetorno vDadoNFeRetorno = null;

            try
            {
                NFe = new ACBrLib.NFe.ACBrNFe("", "");

                // Empties the component's document list so the query starts from a clean state.
                NFe.LimparLista();
                ACBrLib.NFe.ConsultaNFeResposta Resposta = NFe.Consultar(chave, false);

                string _codStatus = "";
                string _strMotivo = "";
                string protocolo = "";
                ACBrLib.Core.ACBrIniFile ini = ACBrLib.Core.ACBrIniFile.Parse(Resposta);

                _codStatus = ini[0]["CStat"];
                _strMotivo = ini[0]["XMotivo"];

                if (_codStatus == "100")
                {
                    protocolo = ini[0]["NProt"];
                }

                vDadoNFeRetorno = new DadoNFeRetorno();
                vDadoNFeRetorno.cStat = _codStatus;
                vDadoNFeRetorno.Motivo = _strMotivo;
                vDadoNFeRetorno.protocolo = protocolo;
            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {

                NFe.Dispose();
                NFe = null;

            }

            return vDadoNFeRetorno;
        }

        /// <summary>
        /// Returns only the XMotivo text of the first response section. Errors are rethrown after
        /// the component is disposed.
        /// </summary>
        public string ConsultaStatusServicoNFe()
        {
            try
            {
                NFe = new ACBrLib.NFe.ACBrNFe("", "");

                ACBrLib.Core.ACBrIniFile ini = ACBrLib.Core.ACBrIniFile.Parse(NFe.StatusServico());

                return ini[0]["XMotivo"];
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {

                NFe.Dispose();
                NFe = null;

            }
        }

        /// <summary>
        /// Opens the SAT with Inicializar and always closes it with DesInicializar before
        /// disposing. A CodigoDeRetorno of "8000" is reported as in operation. Any other code is
        /// converted with Convert.ToInt32 and turned into text by RetornaMensagemSATPorCodigo;
        /// non-numeric text makes the conversion throw.
        /// </summary>
        public void ConsultaStatusServicoSAT()
        {

            SAT = new ACBrLib.Sat.ACBrSat("", "");

            try
            {
                SAT.Inicializar();
                ACBrLib.Sat.ConsultarSatResposta respostaSat = SAT.ConsultarSAT();

                ACBrLib.Core.ACBrIniFile ini = ACBrLib.Core.ACBrIniFile.Parse(respostaSat.Resposta);

                if (ini[0]["CodigoDeRetorno"] != "8000")
                {
                    MessageBox.Show("Erro na comunicação com o SAT ! \n" + RetornaMensagemSATPorCodigo(Convert.ToInt32(ini[0]["CodigoDeRetorno"])), "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                else
                {
                    MessageBox.Show("SAT-CFe em operação !", "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

            }
            finally
            {
                SAT.DesInicializar();
                SAT.Dispose();
                SAT = null;
            }
        }

        /// <summary>
        /// Requires NFe to have been created by CancelarNFe. Clears the document and event lists,
        /// then cancels with argument 1. Any CStat other than "135" shows an error and returns
        /// null. Exceptions are shown and the method returns vDadoNFeRetornoMetodo, which is still
        /// null unless the failure came after it was built, for example while printing.
        /// </summary>
        private DadoNFeRetorno CancelaNFe_ACBr(string eChave, string aJustificativa, string eCNPJ, string xml_origem, string modelo)
        {
            DadoNFeRetorno vDadoNFeRetornoMetodo = null;

            try
            {
                NFe.LimparLista();
                NFe.LimparListaEventos();
 
                ACBrLib.Core.ACBrIniFile ini = ACBrLib.Core.ACBrIniFile.Parse(NFe.Cancelar(eChave, aJustificativa, eCNPJ, 1));

                string _strMotivo = "";
                string protocolo = "";
                string _codStatus = "135";

                if (ini[0]["CStat"] != "135")
                {
                    _codStatus = ini[0]["CStat"];
                    _strMotivo = ini[0]["XMotivo"];

                    MessageBox.Show("Erro no Cancelamento ! \n" + _codStatus + " - " + _strMotivo, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }

                protocolo = ini[0]["nProt"];
                string _xml_evento = ini[0]["XML"];

                vDadoNFeRetornoMetodo = new DadoNFeRetorno();
                vDadoNFeRetornoMetodo.recibo = _strMotivo;
                vDadoNFeRetornoMetodo.protocolo = protocolo;
                vDadoNFeRetornoMetodo.cStat = _codStatus;
                vDadoNFeRetornoMetodo.xml_evento = _xml_evento;

                // Only model "65" prints the cancellation event, using the shared print component
                // with the original XML and the event XML.
                if (modelo == "65")
                {
                    CarregaLibsImpressao.ACBrNFe_imp.LimparLista();
                    CarregaLibsImpressao.ACBrNFe_imp.ImprimirEvento(xml_origem, _xml_evento);
                }

                XMLAutorizado = _xml_evento;
                UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirNfe : apos :atualizaChaveNfe");

                return vDadoNFeRetornoMetodo;


            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return vDadoNFeRetornoMetodo;
            }

        }

        /// <summary>
        /// Requires SAT to have been created by TransmitirACBr. The device is initialised before
        /// the try and deinitialised in finally, but the component is not disposed here; the caller
        /// does that. A CodigoDeRetorno other than 6000 shows the message for the code in the ENVIO
        /// section and returns the result with Sucesso false.
        /// </summary>
        private RetornoEventArgs VendaSAT_ACBr(SqlTransaction Tran, NfSaidaDAO rmNfSaidaDAO, int IdNotaFiscal, string CPFCNPJ, string NomeCliente, string info_complementar)
        {

            SAT.Inicializar();

            try
            {
                string cFeIni = ToCFeIni(IdNotaFiscal, CPFCNPJ, NomeCliente, info_complementar, rmNfSaidaDAO);

                ACBrLib.Sat.EnvioResposta respostaSat = SAT.CriarEnviarCFe(cFeIni);

                RetornoEventArgs retorno = new RetornoEventArgs() { Sucesso = false, Retorno = respostaSat.Resposta };

                ACBrLib.Core.ACBrIniFile ini = ACBrLib.Core.ACBrIniFile.Parse(retorno.Retorno);

                if (respostaSat.CodigoDeRetorno != 6000)
                {
                    MessageBox.Show("Erro na emissão do SAT ! \n" + RetornaMensagemSATPorCodigo(Convert.ToInt32(ini["ENVIO"]["CodigoDeRetorno"])), "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return retorno;
                }
                else
                {
                    string end = respostaSat.Arquivo;
                    // The key is the file name with ".xml" and every "AD" removed. For example,
                    // "AD123.xml" gives "123".
                    string chave = UTEIS.UteisForms.RetornaNomeArquivoPathInteiro(end).Replace(".xml", "").Replace("AD", "");

                    XMLAutorizado = UTEIS.UteisForms.LerArquivoTXT(end);
                    CarregaLibsImpressao.ACBrSAT_imp.ImprimirExtratoVenda(end, "");

                    // Sucesso is set before the database updates. If any of the three updates in
                    // Tran throws, the exception leaves this method instead of the result being
                    // returned.
                    retorno.Sucesso = true;
                    atualizaChaveNfe(IdNotaFiscal, chave, rmNfSaidaDAO, Tran);
                    atualizaXml(IdNotaFiscal, XMLAutorizado, rmNfSaidaDAO, Tran);
                    AtualizaStatusNf(IdNotaFiscal, rmNfSaidaDAO, Tran, 100);
                    UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirNfe : IdNota:" + IdNotaFiscal.ToString() + " - chave: " + chave + " apos :atualizaChaveNfe");

                    return retorno;
                }


            }
            finally
            {
                SAT.DesInicializar();
            }

        }

    }
}
