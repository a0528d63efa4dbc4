/*
 * Wraps ACBrLib for a Windows Forms program. CarregaConfig writes the NFe, CTe, MDFe and boleto
 * settings from the static UteisEmpresa, ConfiguracaoSistema and ConfigRetaguarda values. The
 * other methods print, export, cancel, void (inutilizar) and mail notes, send manifestation events
 * and query the distribution service for documents tied to the company CNPJ. Each NFe operation
 * puts a fresh ACBrNFe, created with empty arguments, into the shared field and disposes and nulls
 * it in finally, so these operations must not be nested or overlap on one instance. The
 * distribution queries parse the INI answer into sections and send each document section to
 * LeRetornoManifestacaoPorChave, which appends a ManifestacaoNota to the static ArrayNotas. Most
 * failures are shown in a message box and returned as an empty string, false or null.
 */
using ACBrLib.Core;
using ACBrLib.Core.Boleto;
using ACBrLib.Core.CTe;
using ACBrLib.Core.DFe;
using ACBrLib.Core.MDFe;
using ACBrLib.Core.NFe;
using ACBrLib.Mail;
using POJOS;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using UTEIS;
using static UTEIS.UteisForms;

namespace ACBrConfig
{
    public class UteisNFeAcbr
    {
        /// <summary>
        /// Shared by the NFe operations. Each one assigns a new instance here and disposes and
        /// nulls it in finally. A method that called another field-using method partway through
        /// would find the field disposed and null when the inner call returned.
        /// </summary>
        private ACBrLib.NFe.ACBrNFe ACBrNFe;
        private ACBrMail acBrMail;
        /// <summary>
        /// Filled by DadosContaBancaria and read by CarregaConfig right after that call. When it is
        /// null, CarregaConfig writes no boleto settings at all.
        /// </summary>
        private ContaBancaria rmContaBancaria;

        public UteisNFeAcbr()
        {
           
        }

        public static string NSU = "";
        public static string StatusSefaz = "";
        private ACBrIniFile _vendaIni = new ACBrIniFile();

        public static string cStatus_Manifestacao = "", XMotivo_Manifestacao = "", arquivo_manifestacao = "", XML_Manifestacao = "";
        /// <summary>
        /// Every path here sits next to the executable in Application.StartupPath.
        /// ApagaArquivoSaida removes sai.txt and CCe.ini before each distribution query. The log
        /// file receives the trace lines written by DistribuicaoDFe, the NSU and key queries and
        /// ManifestacaoNota.
        /// </summary>
        private static string CaminhoNfe = Application.StartupPath + "\\NFe.INI";
        private static string ArquivoEnt = Application.StartupPath + "\\ent.txt";
        private static string ArquivoSai = Application.StartupPath + "\\sai.txt";
        private static string ArquivoEvento = Application.StartupPath + "\\CCe.ini";
        private static string ArquivoLogManifest = Application.StartupPath + "\\log_erro_manifestacao.txt";
        private static FileStream fs = null;
        private static StreamWriter writer = null;
        /// <summary>
        /// Static, so every instance of the class shares it. LeRetornoManifestacaoPorChave only
        /// appends to it and nothing in this class removes entries, so notes from earlier searches
        /// stay until a caller clears the list.
        /// </summary>
        public static System.Collections.ArrayList ArrayNotas = new System.Collections.ArrayList();

        /// <summary>
        /// Asks the service for its status and shows CStat and XMotivo from the first section of
        /// the parsed answer. Any error in the call or the parse is shown as an error message, and
        /// the instance is still disposed in finally.
        /// </summary>
        private void ConsultarSatusServico()
        {
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                ACBrNFe.LimparLista();
                StatusServicoResposta retorno = ACBrNFe.StatusServico();
                string Status = "";
                string Motivo = "";

                // The raw answer is INI text. Section 0 holds the status fields read on the next
                // lines.
                ACBrIniFile retIni = ACBrIniFile.Parse(retorno, null);
              

                Status = retIni[0]["CStat"];
                Motivo = retIni[0]["XMotivo"];

                MessageBox.Show(Status+" - "+Motivo, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Information);                

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
        }

        /// <summary>
        /// Prints the note contained in XML. A tipo of 1 uses the explicit Imprimir overload with
        /// the arguments shown, and any other value uses the parameterless call. An empty string
        /// stops with a warning before anything is loaded, and the finally still disposes the
        /// instance created above. A null XML passes the empty check and goes on to CarregarXML.
        /// </summary>
        private void ImprimeDanfe(string XML, int tipo)
        {
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                if (XML == "")
                {
                    MessageBox.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                ACBrNFe.LimparLista();
                // LimparLista runs first, so only this XML is loaded when the print call runs. A
                // load error lands in the catch and is shown to the user.
                ACBrNFe.CarregarXML(XML);
                if (tipo == 1)
                {
                    ACBrNFe.Imprimir("", 1, "", true);
                }
                else
                {
                    ACBrNFe.Imprimir();
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
        }

        /// <summary>
        /// Follows the same flow as ImprimeDanfe but ends with ImprimirPDF. No output path is
        /// passed here, so where the PDF goes depends on the library's settings.
        /// </summary>
        public void ExportarPDF(string XML)
        {
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                if (XML == "")
                {
                    MessageBox.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                ACBrNFe.LimparLista();
                ACBrNFe.CarregarXML(XML);
                ACBrNFe.ImprimirPDF();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
        }

        /// <summary>
        /// Asks the service to void a numbering range for the company CNPJ. Returns the CStat from
        /// the first response section, or an empty string when anything throws. The numeric
        /// arguments arrive as strings and go through Convert.ToInt32, so a value such as "abc"
        /// raises FormatException; the catch shows it and returns "". Modelo is the last parameter
        /// here but is passed before Serie in the library call.
        /// </summary>
        public string InutilizarNfe(string Motivo, string Ano, string Serie, string NumeracaoIni, string NumeracaoFim, string Modelo)
        {
            string cStat = "";
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");

            try
            {
                ACBrNFe.LimparLista();
                var retorno = ACBrNFe.Inutilizar(UteisEmpresa.Cnpj, Motivo, Convert.ToInt32(Ano), Convert.ToInt32(Modelo), Convert.ToInt32(Serie), Convert.ToInt32(NumeracaoIni), Convert.ToInt32(NumeracaoFim));
             
                var retIni = ACBrIniFile.Parse(retorno, null);
                   
                String Status = retIni[0]["CStat"];
                String Resposta = retIni[0]["XMotivo"];
                // Closes the splash screen once the answer is parsed, before either message box
                // appears. The exception path does not close it.
                SplashScreenManager.Close();

                // Only status "135" leads to printing: the event XML from the answer goes to
                // ImprimirEvento. Every status, accepted or not, is shown and returned.
                if (Status == "135")
                {
                    cStat = Status;
                    string arquivoXML = retIni[0]["XML"];
                    string protocolorecibo = retIni[0]["nProt"];

                    MessageBox.Show(Status+" - "+Resposta, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    //IMPRIMINDO O INUTILIZADO
                    ACBrNFe.ImprimirEvento(arquivoXML);

                  
                }
                else
                {
                    MessageBox.Show(Status + " - " + Resposta, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    cStat = Status;
                }
                
               

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "";
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }            
            return cStat;
        }

        /// <summary>
        /// Sends a cancellation for chaveNFe with Motivo and the company CNPJ. Returns true only
        /// when the first response section reports "135"; any other status or an exception returns
        /// false. The wait screen is closed right after parsing and again in finally, so it also
        /// closes when the call throws.
        /// </summary>
        private bool CancelaNFe(int idNota, string xml, string chaveNFe, string Motivo)
        {
            bool retornoCancelamento = true;
            SplashScreenManager.Show<FrmWait>();
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                ACBrNFe.LimparLista();
               var retorno = ACBrNFe.Cancelar(chaveNFe,Motivo,UteisEmpresa.Cnpj);

                var retIni = ACBrIniFile.Parse(retorno, null);
                  
                String Status = retIni[0]["CStat"];
                String Resposta = retIni[0]["XMotivo"];

                SplashScreenManager.Close();

                if (Status == "135")
                {
                    retornoCancelamento = true;
                    string arquivoXML = retIni[0]["XML"];
                    string protocolorecibo = retIni[0]["nProt"];

                    MessageBox.Show(Status+" - "+Resposta, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // Prints the cancellation event together with the note XML the caller passed
                    // in, not the XML from the answer alone.
                    ACBrNFe.ImprimirEvento(xml, arquivoXML);
                }
                else
                {
                    MessageBox.Show(Status + " - " + Resposta, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    retornoCancelamento = false;
                }

                

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                retornoCancelamento = false;
            }
            finally
            {
                SplashScreenManager.Close();
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
            return retornoCancelamento;
        }       

       // CARREGA TODAS AS CONFIGURAÇÕES DO ACBR NECESSÁRIO PARA GERAR A NOTA FISCAL
        public void CarregaConfig()
        {
            // These locals shadow the ACBrNFe field, so this method never touches the shared
            // instance. They start null so the finally can dispose only the instances that were
            // actually created. Each block is saved with ConfigGravar(""), using the same empty
            // argument that the other methods pass when they create an instance.
            ACBrLib.NFe.ACBrNFe ACBrNFe = null;
            ACBrLib.CTe.ACBrCTe ACBrCTe = null;
            ACBrLib.MDFe.ACBrMDFe ACBrMDFe = null;
            ACBrLib.Boleto.ACBrBoleto ACBrBoleto = null;

            try
            {                

                ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
                ACBrCTe = new ACBrLib.CTe.ACBrCTe("", "");
                ACBrMDFe = new ACBrLib.MDFe.ACBrMDFe("", "");

                ACBrNFe.ConfigGravarValor(ACBrSessao.Principal, "LogNivel", 4);
                // Logs go to a Logs folder beside the executable. The folder is created when
                // missing, before its path is written.
                string filepath = Path.Combine(Application.StartupPath, "Logs");
                if (!Directory.Exists(filepath))
                {
                    Directory.CreateDirectory(filepath);
                }
                ACBrNFe.ConfigGravarValor(ACBrSessao.Principal, "LogPath", filepath);

                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "IdCSC", UteisEmpresa.IdToken); //Identificador do CSC
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "CSC", UteisEmpresa.Token);//Código de Segurança do Contribuinte (antigo Token)
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "PathSchemas", Application.StartupPath + "\\Schemas\\NFe\\");


                //ACBRNFe
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.DFe, "UF", UteisEmpresa.Estado);
                // NFEAMBIENTE "2" selects homologação; any other value, including null or empty,
                // selects produção. For MG only, TagNT2018005 is also written: 2 with homologação
                // and 1 with produção.
                if (UteisEmpresa.NFEAMBIENTE == "2")
                {
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "Ambiente", TipoAmbiente.taHomologacao);
                    if (UteisEmpresa.Estado == "MG")
                        ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "TagNT2018005", 2); //1- enviar setado 0 = falso 1=true 2=n enviar
                    
                }
                else
                {
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "Ambiente", TipoAmbiente.taProducao);
                    if (UteisEmpresa.Estado == "MG")
                        ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "TagNT2018005", 1); //1- enviar setado 0 = falso 1=true 2=n enviar
                }
                    

                // FormaEmissao is the stored TipoEmissaoNFe minus one, so a stored 1 becomes 0. If
                // the stored value is text that is not numeric, Convert.ToInt32 throws into the
                // outer catch, and every later ConfigGravar call in this method is skipped.
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "FormaEmissao", Convert.ToInt32(ConfiguracaoSistema.TipoEmissaoNFe) - 1); //Lsatabase -  0=naousado->normal, 5=FSDA, 6=SVCRS, 7=SVCAN, 9=OffLine -> EPEC-SVC  
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "SalvarGer", true);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "SepararPorMes", false);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "AdicionarLiteral", false);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "EmissaoPathNFe", false);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "SalvarArq", true);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "SepararPorCNPJ", true);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "SepararPorModelo", true);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "PathNFe", Application.StartupPath + "\\XML_VENDAS\\NFe\\");
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "PathInu", Application.StartupPath + "\\XML_INUT\\NFe\\");
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "PathEvento", Application.StartupPath + "\\XML_EVENTOS\\NFe\\");
                ACBrNFe.ConfigGravarValor(ACBrSessao.NFe, "Timeout", ConfiguracaoSistema.acbr_timeout_nfe);//timeout 

                // Only an exact "S" writes "1", so lowercase "s" or any other value writes "0".
                if (ConfiguracaoSistema.acbr_ajustar_aut_nfe == "S")
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "AjustaAguardaConsultaRet", "1");
                else
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "AjustaAguardaConsultaRet", "0");

                // The wait, retry count and retry interval go through Convert.ToInt32, so each
                // must hold a number or the outer catch stops the whole configuration.
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "AguardarConsultaRet", Convert.ToInt32(ConfiguracaoSistema.acbr_aguardar_nfe));// milissegundos
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "Tentativas", Convert.ToInt32(ConfiguracaoSistema.acbr_tentativas_nfe));
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "IntervaloTentativas", Convert.ToInt32(ConfiguracaoSistema.acbr_intervalo_nfe)); //milisegundo

                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.NFe, "SSLType", "5");



                //Configurações certificado digital e email
                if (ConfigRetaguarda.caminhoLogoEmpresa != null)
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.DANFE, "PathLogo", ConfigRetaguarda.caminhoLogoEmpresa);

                // The certificate libraries, PFX file and data, password, serial number and every
                // e-mail setting are written only when a certificate serial number is set. With no
                // serial number, this method writes no e-mail settings, and EnviarEmailACBr relies
                // on those settings.
                if (ConfiguracaoSistema.acbr_numero_certificado != "" && ConfiguracaoSistema.acbr_numero_certificado != null)
                {
                    // GetEnum picks the first enum member whose name contains the stored text.
                    // Text that matches no member gives the enum's default value.
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "SSLCryptLib", GetEnum<SSLCryptLib>(ConfiguracaoSistema.acbr_cript));
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "SSLHttpLib", GetEnum<SSLHttpLib>(ConfiguracaoSistema.acbr_httplib));
                    ACBrNFe.ConfigGravarValor(ACBrSessao.DFe, "SSLXmlSignLib", GetEnum<SSLXmlSignLib>(ConfiguracaoSistema.acbr_xmlsign));

                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.DFe, "ArquivoPFX", ConfiguracaoSistema.acbr_caminho_certificado);
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.DFe, "DadosPFX", ConfiguracaoSistema.acbr_dadospfx_certificado);
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.DFe, "Senha", ConfiguracaoSistema.acbr_senha_certificado);
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.DFe, "NumeroSerie", ConfiguracaoSistema.acbr_numero_certificado);

                    ACBrNFe.ConfigGravarValor(ACBrSessao.Email, "Nome", UteisEmpresa.RazaoSocial);
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Email, "Conta", ConfiguracaoSistema.UsuarioEmail);
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Email, "Usuario", ConfiguracaoSistema.UsuarioEmail);
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Email, "Senha", ConfiguracaoSistema.SenhaEmail);
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Email, "Servidor", ConfiguracaoSistema.ServidorEmail);
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Email, "Porta", ConfiguracaoSistema.PortaEmail);

                    // SSL and TLS each need an exact "S" to become "1"; anything else becomes "0".
                    if (ConfiguracaoSistema.certificado_ssl == "S")
                        ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Email, "SSL", "1");
                    else
                        ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Email, "SSL", "0");

                    if (ConfiguracaoSistema.certificado_tsl == "S")
                        ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Email, "TLS", "1");
                    else
                        ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Email, "TLS", "0");
                }

                //DADOS DA EMPRESA DO EMITENTE
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Emitente, "CNPJ", UteisEmpresa.Cnpj);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Emitente, "RazaoSocial", UteisEmpresa.RazaoSocial);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Emitente, "NomeFantasia", UteisEmpresa.NomeEmpresa);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Emitente, "Email", UteisEmpresa.Email);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Emitente, "Telefone", UteisEmpresa.Telefone);
                ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Emitente, "WebSite", UteisEmpresa.WebSite);
                // The NFe settings are saved here, before the CTe block starts, so an exception in
                // the CTe, MDFe or boleto blocks does not stop them from being saved.
                ACBrNFe.ConfigGravar("");

                // CTe repeats the NFe storage layout, but with SepararPorCNPJ false and its own
                // folders under XML_VENDAS, XML_INUT and XML_EVENTOS.
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "PathSchemas", Application.StartupPath + "\\Schemas\\CTe\\");

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SalvarGer", true);
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SepararPorMes", false);
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "AdicionarLiteral", false);
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "EmissaoPathCTe", false);
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SalvarArq", true);
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SepararPorCNPJ", false);
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "SepararPorModelo", true);

                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "PathCTe", Application.StartupPath + "\\XML_VENDAS\\CTe\\");
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "PathInu", Application.StartupPath + "\\XML_INUT\\CTe\\");
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "PathEvento", Application.StartupPath + "\\XML_EVENTOS\\CTe\\");

                // CTe takes its environment from tpAmb_mdfe, the MDFe setting: 2 selects
                // homologação and anything else selects produção. Its timeout reuses
                // acbr_timeout_nfe.
                if (UteisEmpresa.tpAmb_mdfe == 2)
                    ACBrCTe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.CTe, "Ambiente", TipoAmbiente.taHomologacao);
                else
                    ACBrCTe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.CTe, "Ambiente", TipoAmbiente.taProducao);

                ACBrCTe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.CTe, "SSLType", "5");
                ACBrCTe.ConfigGravarValor(ACBrSessao.CTe, "Timeout", ConfiguracaoSistema.acbr_timeout_nfe);//timeout 
                ACBrCTe.ConfigGravar("");

                //NOVO MDFE
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "PathSchemas", Application.StartupPath + "\\Schemas\\MDFe\\");

                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SalvarGer", true);
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SepararPorMes", false);
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "AdicionarLiteral", false);
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "EmissaoPathMDFe", false);
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SalvarArq", true);
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SepararPorCNPJ", false);
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "SepararPorModelo", true);

                // MDFe gets folders only for documents and events; no voiding folder is written
                // for it.
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "PathMDFe", Application.StartupPath + "\\XML_VENDAS\\MDFe\\");
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "PathEvento", Application.StartupPath + "\\XML_EVENTOS\\MDFe\\");

                if (UteisEmpresa.tpAmb_mdfe == 2)
                    ACBrMDFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.MDFe, "Ambiente", TipoAmbiente.taHomologacao);
                else
                    ACBrMDFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.MDFe, "Ambiente", TipoAmbiente.taProducao);

                ACBrMDFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.MDFe, "SSLType", "5");
                ACBrMDFe.ConfigGravarValor(ACBrSessao.MDFe, "Timeout", ConfiguracaoSistema.acbr_timeout_nfe);//timeout 
                ACBrMDFe.ConfigGravar("");

                // The boleto block has its own try. A database error or a bad bank setting shows
                // "ERRO AO CARREGAR ACBRBoleto", and the method then goes straight to the finally
                // with the NFe, CTe and MDFe settings already saved.
                try
                {
                    ACBrBoleto = new ACBrLib.Boleto.ACBrBoleto("", "");

                    // DadosContaBancaria stores its result in rmContaBancaria instead of returning
                    // it, which is why the field is tested next.
                    DadosContaBancaria(ConfiguracaoSistema.ContaBancariaIdBoleto);
                          
                        if (rmContaBancaria != null)
                        {
                            // A CNPJ shorter than 14 characters writes TipoInscricao "0"; for
                            // example, an 11-digit number gives "0". A length of 14 or more writes
                            // "1". A null UteisEmpresa.Cnpj makes Length throw into the boleto
                            // catch.
                            if (UteisEmpresa.Cnpj.Length < 14)
                                ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "TipoInscricao", "0");
                            else
                                ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "TipoInscricao", "1");

                            // If codbanco is stored as text, "001" converts to 1, so it matches
                            // the code-1 branches. The same number feeds GetIndiceAcbr, which
                            // returns an empty string for a bank it does not list.
                            int codigoBancario = Convert.ToInt32(rmContaBancaria.codbanco);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Banco, "IndiceACBr", GetIndiceAcbr(codigoBancario));
                            // For bank 756 the cedente code is written as codigo_cedente +
                            // digito_cedente. Every other bank gets codigo_cedente alone.
                            if (codigoBancario == 756)//SICOOB?
                                ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "CodigoCedente", rmContaBancaria.codigo_cedente + rmContaBancaria.digito_cedente);
                            else
                                ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "CodigoCedente", rmContaBancaria.codigo_cedente);

                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Bairro", UteisEmpresa.Bairro);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "CEP", UteisEmpresa.Cep);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Cidade", UteisEmpresa.Cidade);
                            // CNPJCPF is left-padded with zeros to 14 characters, so an 11-digit
                            // number gains three leading zeros.
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "CNPJCPF", UteisEmpresa.Cnpj.PadLeft(14, '0'));
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Complemento", UteisEmpresa.complemento);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Logradouro", UteisEmpresa.Logradouro);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Nome", UteisEmpresa.RazaoSocial);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "NumeroRes", UteisEmpresa.Numero);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Telefone", UteisEmpresa.Telefone);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "UF", UteisEmpresa.Estado);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "TipoCarteira", "1");

                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Boleto, "Layout", rmContaBancaria.layout_boleto.ToString());
                            // Bank 756 fixes Modalidade to "01" and, further down,
                            // DigitoVerificadorAgenciaConta to "0". Bank 1 writes Convenio and
                            // takes Modalidade from variacao_carteira. Other banks get none of
                            // these keys.
                            if (codigoBancario == 756)
                                ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Modalidade", "01");
                            if (codigoBancario == 1)
                            {
                                ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Convenio", rmContaBancaria.convenio);

                                ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Modalidade", rmContaBancaria.variacao_carteira);
                            }
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Agencia", rmContaBancaria.agencia);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "AgenciaDigito", rmContaBancaria.digito_agencia);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "Conta", rmContaBancaria.numero_conta);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "ContaDigito", rmContaBancaria.digito_conta);
                            if (codigoBancario == 756)
                                ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.Cedente, "DigitoVerificadorAgenciaConta", "0");


                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.BoletoRemessa, "DirArqRemessa", rmContaBancaria.caminho_remessa);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.BoletoRemessa, "DirArqRetorno", rmContaBancaria.caminho_retorno);
                            ACBrBoleto.ConfigGravarValor(ACBrLib.Core.ACBrSessao.BoletoRemessa, "LayoutRemessa", rmContaBancaria.CNAB.ToString());
                            
                            // The boleto settings are saved only when an account was found.
                            ACBrBoleto.ConfigGravar("");
                        }
                     
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ERRO AO CARREGAR ACBRBoleto " + ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The null-conditional calls cover instances that were never created because a
                // constructor or an earlier step threw.
                ACBrNFe?.Dispose();
                ACBrNFe = null;
                ACBrCTe?.Dispose();
                ACBrCTe = null;
                ACBrMDFe?.Dispose();
                ACBrMDFe = null;
                ACBrBoleto?.Dispose();
                ACBrBoleto = null;

            }
        }

        /// <summary>
        /// With carrega true, writes ConfigRetaguarda.caminhoLogoEmpresa as the DANFE logo path
        /// when it is not null, and writes nothing when it is null. With carrega false, writes an
        /// empty logo path. The value goes to a local instance, which is disposed at the end.
        /// </summary>
        public void CarregaConfigLogo(bool carrega)
        {
            ACBrLib.NFe.ACBrNFe ACBrNFe = null;
            try
            {
                ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
                if (carrega)
                {
                    if (ConfigRetaguarda.caminhoLogoEmpresa != null)
                        ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.DANFE, "PathLogo", ConfigRetaguarda.caminhoLogoEmpresa);
                }
                else
                    ACBrNFe.ConfigGravarValor(ACBrLib.Core.ACBrSessao.DANFE, "PathLogo", "");

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }

        }

        /// <summary>
        /// Walks the enum members in the order Enum.GetValues returns them and returns the first
        /// whose name contains s as a case-sensitive substring. When nothing matches it returns
        /// default(T), the zero value of the enum. An empty s matches the first member, and a null
        /// s makes Contains throw ArgumentNullException.
        /// </summary>
        private T GetEnum<T>(string s)
        {
            foreach (var item in Enum.GetValues(typeof(T)))
            {
                if (item.ToString().Contains(s))
                {
                    return (T)item;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Mails the XML file through the NFe instance, using the Email session that CarregaConfig
        /// writes only when a certificate serial number is set. Returns true when EnviarEmail
        /// returns without throwing, and false after showing the error.
        /// </summary>
        public bool EnviarEmailACBr(string ArquivoXML, string email, string Mensagem, string Assunto)
        {
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                ACBrNFe.EnviarEmail(email, ArquivoXML, true, Assunto, Mensagem);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
        }

        /// <summary>
        /// Sends a plain message through a separate ACBrMail instance held in acBrMail. The address
        /// serves as both the address and the display name, and the same text goes to the body and
        /// the alternative body. An attachment is added only for a non-empty path and is named by
        /// its file part, so C:\docs\boleto.pdf is attached as boleto.pdf.
        /// </summary>
        public bool EnviarEmailACBrGeral(string ArquivoAnexo, string email, string Mensagem, string Assunto)
        {
            acBrMail = new ACBrLib.Mail.ACBrMail("", "");
            try
            {
                acBrMail.Clear();
                acBrMail.AddAddress(email, email);
                acBrMail.SetSubject(Assunto);
                acBrMail.AddBody(Mensagem);
                acBrMail.AddAltBody(Mensagem);
                if (!String.IsNullOrEmpty(ArquivoAnexo))
                    acBrMail.AddAttachment(ArquivoAnexo, Path.GetFileName(ArquivoAnexo));
                acBrMail.Send();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                acBrMail.Dispose();
                acBrMail = null;
            }
        }

        /// <summary>
        /// Fetches distributed documents starting from UltimoNsu and saves the last NSU reached.
        /// The first answer gives ultNSU and maxNSU. When they are equal, one pass handles that
        /// answer; otherwise a loop keeps asking from the latest ultNSU. Each document section goes
        /// to LeRetornoManifestacaoPorChave. The result carries the CStat and XMotivo of the last
        /// answer, or null on status "656" or an exception; an _origem of "buscarxml" suppresses
        /// the message boxes.
        /// </summary>
        public DadoNFeRetorno DistribuicaoDFe(string UltimoNsu, string _origem)
        {
            DadoNFeRetorno retorno = null;
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            int UltNSU = 0;
            int maxnsu = 0;
            try
            {
                ACBrNFe.LimparLista();
                // Removes sai.txt and CCe.ini left by earlier runs before the first query.
                ApagaArquivoSaida();
                var retornoACBr = ACBrNFe.DistribuicaoDFePorUltNSU(UteisEmpresa.CodigoUf, UteisEmpresa.Cnpj, UltimoNsu);
                var retIni = ACBrIniFile.Parse(retornoACBr.Resposta, null);

                String Status = retIni[0]["CStat"];
                String Resposta = retIni[0]["XMotivo"];
                // ultNSU and maxNSU are read as ints, so an NSU above 2147483647 raises
                // OverflowException and the catch returns null.
                UltNSU = Convert.ToInt32(retIni[0]["ultNSU"]);
                maxnsu = Convert.ToInt32(retIni[0]["maxNSU"]);

                // For example, ultNSU 120 with maxNSU 0 becomes maxNSU 120, so the single-answer
                // branch below handles the answer.
                if (maxnsu == 0)
                {
                    maxnsu = UltNSU;
                }
                if (maxnsu != UltNSU)
                {

                    bool loop = true;

                    // Each pass first processes the current answer if its status is "138", then
                    // asks again from UltNSU. Trace: UltimoNsu 100 returns ultNSU 150 and maxNSU
                    // 300. Pass 1 processes that answer, sees 150 differs from 300 and asks from
                    // 000000000000150. When an answer finally brings ultNSU 300, the next pass
                    // processes it and breaks. A requery whose status is not "138" also ends the
                    // loop.
                    while (loop)
                    {
                        if (Status  == "138")
                        {
                            // The answer's ultNSU padded to 15 digits, so 1234 becomes
                            // 000000000001234. It is recorded as the NSU of every document in this
                            // answer. This local hides the static NSU field.
                            string NSU = UltNSU.ToString().PadLeft(15, '0');
                            UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  CStat == 138");
                            UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: NSU: "+ NSU + " retIni: :" + retIni);
                            foreach (var item in retIni)//chave itens da lista de retorno
                            {
                                // Sections with fewer than 14 keys hold no document and are passed
                                // over. Only the larger sections are treated as documents.
                                if (item.Count < 14) //na ultima posicao vem o Ult NSU  e eh a ultima posicao da lista de retorno
                                {
                                    if (NSU == "")
                                    {
                                        UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  ANTES ultNSU ");
                                        /*sem novos documentos*/
                                        UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  ultNSU == " + NSU);
                                    }

                                }
                                else
                                {

                                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  antes ITEM[]");
                                    string xml = item["XML"];//XML
                                    string chaveNFe = "";
                                    // A 55-character name is a 44-character key plus the
                                    // 11-character suffix -resNFe.xml. A 55-character name with
                                    // any other suffix leaves chaveNFe empty, and any other name
                                    // only loses -nfe.xml. Only names that reduce to exactly 44
                                    // characters reach the check below.
                                    if (item["arquivo"].Length == 55)
                                    {
                                        if (item["arquivo"].Substring(44, 11) == "-resNFe.xml")
                                        {
                                            chaveNFe = item["arquivo"].Replace("-resNFe.xml", "");
                                        }
                                    }
                                    else
                                        chaveNFe = item["arquivo"].Replace("-nfe.xml", "");

                                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - chaveNFe: " + chaveNFe);
                                    if (chaveNFe.Length == 44 && xml != "")//é necessária uma chave com 44 caracteres
                                    {
                                        LeRetornoManifestacaoPorChave(xml, chaveNFe, NSU, 0);
                                    }
                                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - LeRetornoManifestacaoPorChave()");
                                }

                            }

                            // This break can fire only after at least one requery, because UltNSU
                            // starts out different from maxnsu. By then that requery has already
                            // set retorno.
                            if (UltNSU == maxnsu)
                            {
                                loop = false;
                                break;
                            }

                        }

                        // Requeries from the latest UltNSU. maxnsu keeps the first answer's value
                        // for the whole loop and is never reread.
                        retornoACBr = ACBrNFe.DistribuicaoDFePorUltNSU(UteisEmpresa.CodigoUf, UteisEmpresa.Cnpj, UltNSU.ToString().PadLeft(15, '0'));
                        retIni = ACBrIniFile.Parse(retornoACBr.Resposta, null);

                        Status = retIni[0]["CStat"];
                        Resposta = retIni[0]["XMotivo"];
                        UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: NSU Informado: " + UltNSU.ToString().PadLeft(15, '0'));
                        UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: retIni: :" + retIni);
                        retorno = new DadoNFeRetorno();
                        retorno.cStat = Status;
                        retorno.Motivo = Resposta;
                        UltNSU = Convert.ToInt32(retIni[0]["ultNSU"]);

                        // Status "656" stops everything: the NSU from this answer is saved, a
                        // message is shown unless _origem is "buscarxml", and null is returned.
                        // The finally still disposes the instance.
                        if (Status == "656")
                        {
                            string NSU = UltNSU.ToString().PadLeft(15, '0');
                            AtualizarUltimoNSU(NSU);
                            UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: AtualizarUltimoNSU: " + NSU.PadLeft(15, '0'));
                            if (_origem != "buscarxml")
                                MessageBox.Show(Status + "-" + Resposta, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: consumuo indevido1: " + NSU.PadLeft(15, '0'));
                            return null;
                        }

                        // Any other status ends the loop after this answer. That status still
                        // reaches the caller through retorno, and the NSU below is still saved.
                        if (Status != "138")
                            loop = false;
                    } //fim do while

                    // Saves the last UltNSU once the loop ends without a "656". The "656" path has
                    // already saved its own value before returning.
                    string NSUAtualizar = UltNSU.ToString().PadLeft(15, '0');
                    AtualizarUltimoNSU(NSUAtualizar);

                }//fim do if (maxnsu != UltNSU) 
                else
                {/*sem troca NSU*/
                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: NSU Informado: " + UltimoNsu);
                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: retIni: :" + retIni);
                    // In the single-answer branch, retorno is built before any status check. A
                    // status that is neither "656" nor "138" returns it without saving any NSU.
                    retorno = new DadoNFeRetorno();
                    retorno.cStat = Status;
                    retorno.Motivo = Resposta;
                    if (Status == "656")
                    {
                        string NSU = UltNSU.ToString().PadLeft(15, '0');
                        AtualizarUltimoNSU(NSU);
                        UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: AtualizarUltimoNSU: " + NSU.PadLeft(15, '0'));
                        UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: consumuo indevido2: " + NSU.PadLeft(15, '0'));
                        if (_origem != "buscarxml")
                            MessageBox.Show(Status + "-" + Resposta, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return null;
                    }
                    if (Status == "138")
                    {
                        UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  CStat == 138");
                        string NSU = "";
                        // The first section with fewer than 14 keys sets NSU from its ultNSU and
                        // saves it to the database. Document sections before that section get an
                        // empty NSU, and later ones get this value. If no small section exists,
                        // nothing is saved here.
                        foreach (var item in retIni)//chave itens da lista de retorno
                        {
                            if (item.Count < 14) //na ultima posicao vem o Ult NSU
                            {
                                if (NSU == "")
                                {
                                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  ANTES ultNSU ");
                                    NSU = item["ultNSU"];
                                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  ultNSU == " + NSU);
                                    AtualizarUltimoNSU(NSU);
                                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: AtualizarUltimoNSU : " + UltimoNsu + " - " + NSU);
                                }

                            }
                            else
                            {
                                UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  antes ITEM[]");
                                string xml = item["XML"];//XML

                                string chaveNFe = "";
                                if (item["arquivo"].Length == 55)
                                {
                                    if (item["arquivo"].Substring(44, 11) == "-resNFe.xml")
                                    {
                                        chaveNFe = item["arquivo"].Replace("-resNFe.xml", "");
                                    }
                                }
                                else
                                    chaveNFe = item["arquivo"].Replace("-nfe.xml", "");


                                UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - chaveNFe: " + chaveNFe);
                                if (chaveNFe.Length == 44 && xml != "")//é necessária uma chave com 44 caracteres
                                {
                                    LeRetornoManifestacaoPorChave(xml, chaveNFe, NSU, 0);
                                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - LeRetornoManifestacaoPorChave()");
                                }
                            }

                        }
                    }
                }//fim do else (maxnsu != UltNSU)            
            }
            catch (Exception ex)
            {
                // Closes any open splash screen before reporting the error, so a failure in the
                // middle of a search does not leave the wait screen up.
                SplashScreenManager.Close();
                if (_origem != "buscarxml")
                    MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
            return retorno;
        }

        /// <summary>
        /// Runs one query by the given NSU and, on status "138", passes each document section to
        /// LeRetornoManifestacaoPorChave with the ultNSU read from the first small section. Unlike
        /// DistribuicaoDFe, it saves no NSU to the database and shows errors without checking an
        /// origin. Only the -nfe.xml suffix is stripped, so a name ending in -resNFe.xml stays at
        /// 55 characters and fails the 44-character test.
        /// </summary>
        public DadoNFeRetorno DistribuicaoDFeNSU(string NSU)
        {
            DadoNFeRetorno retorno = null;
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                ACBrNFe.LimparLista();
                ApagaArquivoSaida();
               var retornoACBr = ACBrNFe.DistribuicaoDFePorNSU(UteisEmpresa.CodigoUf, UteisEmpresa.Cnpj, NSU);

                var retIni = ACBrIniFile.Parse(retornoACBr.Resposta, null);

                String Status = retIni[0]["CStat"];
                String Resposta = retIni[0]["XMotivo"];
                UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: NSU Informado: " + NSU);
                UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: retIni: :" + retIni);
                retorno = new DadoNFeRetorno();
                retorno.cStat = Status;
                retorno.Motivo = Resposta;
                if (Status == "138")
                {
                    string retorno_NSU = "";
                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  CStat == 138");
                    foreach (var item in retIni)
                    {
                        if (item.Count < 14) //na ultima posicao vem o Ult NSU
                        {
                            if (retorno_NSU == "")
                            {
                                UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  ANTES ultNSU ");
                                retorno_NSU = item["ultNSU"];
                                UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  ultNSU == " + retorno_NSU);
                            }

                        }
                        else
                        {
                            UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  antes ITEM[]");
                            string xml = item["XML"];//XML
                            string chaveNFe = item["arquivo"].Replace("-nfe.xml", "");
                            UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - chaveNFe: " + chaveNFe);
                            if (chaveNFe.Length == 44 && xml != "")//é necessária uma chave com 44 caracteres
                            {
                                LeRetornoManifestacaoPorChave(xml, chaveNFe, retorno_NSU, 0);
                            }
                            UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  DEPOIS - LeRetornoManifestacaoPorChave()");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                SplashScreenManager.Close();
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
            return retorno;
        }
        /// <summary>
        /// Queries by a single note key and, on status "138", reads only section 1 of the answer as
        /// the document. That section's XML is copied into retorno.xml_evento whether or not a note
        /// is added, and its NSU is passed on. XmlProprio is handed to
        /// LeRetornoManifestacaoPorChave unchanged. Any exception is shown and returns null.
        /// </summary>
        public DadoNFeRetorno DistribuicaoDFePorChaveNFe(string Chave, int XmlProprio)
        {
            DadoNFeRetorno retorno = null;            
            
           
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {                

                ApagaArquivoSaida();
                var retornoACBr = ACBrNFe.DistribuicaoDFePorChave(UteisEmpresa.CodigoUf, UteisEmpresa.Cnpj, Chave);

                var retIni = ACBrIniFile.Parse(retornoACBr.Resposta, null);

                String Status = retIni[0]["CStat"];
                String Resposta = retIni[0]["XMotivo"];
                retorno = new DadoNFeRetorno();
                retorno.cStat = Status;
                retorno.Motivo = Resposta;
                if (Status == "138")
                {
                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe:  CStat == 138");
                    string xml = retIni[1]["XML"];//XML

                    string chaveNFe = "";
                    // Key extraction follows the same rule as DistribuicaoDFe: a 55-character name
                    // must end in -resNFe.xml, and other names lose -nfe.xml.
                    if (retIni[1]["arquivo"].Length == 55)
                    {
                        if (retIni[1]["arquivo"].Substring(44, 11) == "-resNFe.xml")
                        {
                            chaveNFe = retIni[1]["arquivo"].Replace("-resNFe.xml", "");
                        }
                    }
                    else
                        chaveNFe = retIni[1]["arquivo"].Replace("-nfe.xml", "");

                    retorno.xml_evento = xml;

                    String NSU = retIni[1]["NSU"];

                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFePorChaveNFe:  chaveNFe:" + chaveNFe);
                    UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "DistribuicaoDFe: retIni: :" + retIni);
                    if (chaveNFe.Length == 44 && xml != "")//é necessária uma chave com 44 caracteres
                    {
                        LeRetornoManifestacaoPorChave(xml, chaveNFe, NSU, XmlProprio);
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
            return retorno;
        }

        /// <summary>
        /// Builds one event in section EVENTO001 for the key and sends it with EnviarEvento(1).
        /// Returns the event XML when section 1 of the answer reports "135". Status "573" returns
        /// null without a message. Any other status is logged, shown unless _origem is "buscarxml",
        /// and returns null. Exceptions reach the caller after the finally has disposed the
        /// instance.
        /// </summary>
        public DadoNFeRetorno ManifestacaoNota(int TpEvento, string Chave, string xJust, string _origem)
        {
            ACBrNFe = new ACBrLib.NFe.ACBrNFe("", "");
            try
            {
                // dhEvento joins the formatted server date with the first eight characters of the
                // server time, so a TimeSpan printed as 14:05:33.1234567 gives 14:05:33.
                string dhEvento = UteisForms.formataData(UteisForms.DataServidor().ToString()) + " " + UteisForms.HoraServidor().ToString().Substring(0, 8);
                ACBrIniFile inEvento = new ACBrIniFile();

                inEvento["EVENTO001"]["cOrgao"] = "91";
                inEvento["EVENTO001"]["CNPJ"] = UteisEmpresa.Cnpj;
                inEvento["EVENTO001"]["chNFe"] = Chave;
                inEvento["EVENTO001"]["dhEvento"] = dhEvento;
                inEvento["EVENTO001"]["tpEvento"] = TpEvento.ToString();
                inEvento["EVENTO001"]["nSeqEvento"] = "1";
                inEvento["EVENTO001"]["versaoEvento"] = "1.00";
                // xJust is added only for event type 210240. Every event is sent with nSeqEvento
                // 1.
                if (TpEvento == 210240)
                    inEvento["EVENTO001"]["xJust"] = xJust;

                ACBrNFe.CarregarEventoINI(inEvento.ToString());

                // Section 1 of the parsed answer holds the event result, so CStat, XMotivo and XML
                // are read there and not from section 0.
                ACBrIniFile retorno = ACBrIniFile.Parse(ACBrNFe.EnviarEvento(1), null);
                String cStat = "135";
                if (retorno[1]["CStat"] != "135")
                {
                    if (retorno[1]["CStat"] != "573")
                    {
                        cStat = retorno[1]["CStat"];
                        String Motivo = retorno[1]["XMotivo"];
                        String Erro = "Erro ! \n" + cStat + " - " + Motivo;
                        if (_origem != "buscarxml")
                            MessageBox.Show(Erro, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "ManifestacaoNota:  " + cStat + " - " + Motivo);
                    }
                    return null;
                }
               
                return new DadoNFeRetorno { xml_evento = retorno[1]["XML"] };
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ACBrNFe.Dispose();
                ACBrNFe = null;
            }
        }      
        
        /// <summary>
        /// Deletes sai.txt and CCe.ini beside the executable when they exist. A failure is shown
        /// and not rethrown, so the caller's query still goes ahead.
        /// </summary>
        private static void ApagaArquivoSaida()
        {
            try
            {
                if (File.Exists(ArquivoSai))
                {
                    File.Delete(ArquivoSai);
                }

                if (File.Exists(ArquivoEvento))
                {
                    File.Delete(ArquivoEvento);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Polls without sleeping, returning true as soon as sai.txt exists, or false once three
        /// minutes of server time have passed since the start. Each pass calls HoraServidor, so the
        /// loop spins as fast as those calls return.
        /// </summary>
        private static bool VerficaRetorno()
        {
            TimeSpan newTime;
            TimeSpan diffTime;
            newTime = UteisForms.HoraServidor();
            diffTime = UteisForms.HoraServidor() - newTime;
            while (diffTime < TimeSpan.Parse("00:03:00"))
            {
                if (File.Exists(ArquivoSai))
                {
                    return true;
                }
                diffTime = UteisForms.HoraServidor() - newTime;
            }
            return false;
        }
              
        
        /// <summary>
        /// Writes UltimoNSU to the newest manifestation record of the current company, found
        /// through UltimoIdManifestacao. Errors are rethrown, so inside DistribuicaoDFe they end up
        /// in its catch and produce a null result.
        /// </summary>
        private void AtualizarUltimoNSU(string UltimoNSU)
        {
            try
            {
                DB.ConexaoSql objBanco = new DB.ConexaoSql();
                using (SqlConnection cn = objBanco.Open())
                {
                    DAO.ManifestacaoNotaDAO daoManif = new DAO.ManifestacaoNotaDAO(cn);
                    int _id = daoManif.UltimoIdManifestacao(UteisEmpresa.IdEmpresa);

                    daoManif.AtualizarUltimoNSUporNSU(_id, UltimoNSU);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Loads the account into the rmContaBancaria field. The local retorno is never assigned,
        /// so the method returns null and callers read the field instead. Errors are rethrown, and
        /// CarregaConfig's boleto catch shows them.
        /// </summary>
        private ContaBancaria DadosContaBancaria(int IdContaBancaria)
        {
            ContaBancaria retorno = null;
            try
            {
                DB.ConexaoSql objBanco = new DB.ConexaoSql();
                using (SqlConnection cn = objBanco.Open())
                {
                    DAO.ContaBancariaDAO dao = new DAO.ContaBancariaDAO(cn);
                    rmContaBancaria = dao.DadosContaBancaria(IdContaBancaria);
                    objBanco.Close();

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return retorno;
        }


        /// <summary>
        /// Maps a bank code to the index string passed to ACBr as IndiceACBr for the seven banks
        /// listed. Any other code gives an empty string, which CarregaConfig writes as is.
        /// </summary>
        private String GetIndiceAcbr(int _codigoBanco)
        {
            if (_codigoBanco == 104)//Caixa
                return "3";

            if (_codigoBanco == 756)//Sicoob
                return "9";

            if (_codigoBanco == 1)//Banco do Brasil
                return "1";

            if (_codigoBanco == 237)//Bradesco
                return "5";

            if (_codigoBanco == 4)//Banese
                return "13";

            if (_codigoBanco == 341)//Itaú
                return "6";

            if (_codigoBanco == 33)//Santander
                return "2";


            return "";
        }

        /// <summary>
        /// Parses a document XML and, when it contains an xNome element, appends a ManifestacaoNota
        /// built from it to ArrayNotas with tipo_operacao "Entrada". Returns false when chNFe or
        /// CNPJ is missing, or when a later read or conversion fails. Returns true otherwise,
        /// including when the note was filtered out or had no xNome.
        /// </summary>
        private bool LeRetornoManifestacaoPorChave(string xml, string chaveNFe, string Nsu, int XmlProprio)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                String chNFe = "";

                String CNPJ = "";
                String xNome = "";
                String IE = "";
                String dhEmi = "";
                String tpNF = "";
                String vNF = "";

                try
                {
                    // Item(0) is null when a tag is missing, so InnerText throws and the inner
                    // catch returns false without a message. CNPJ is the first CNPJ element in
                    // document order.
                    chNFe = doc.GetElementsByTagName("chNFe").Item(0).InnerText;//chave
                    CNPJ = doc.GetElementsByTagName("CNPJ").Item(0).InnerText;//cnpj emitente
                }
                catch (Exception ex)
                {
                    return false;
                }
                // Only a document with xNome goes further. It must then also contain IE, dhEmi,
                // tpNF and vNF, or a null Item(0) throws into the outer catch, which shows a
                // message and returns false.
                if (doc.GetElementsByTagName("xNome").Item(0) != null)
                {
                    xNome = doc.GetElementsByTagName("xNome").Item(0).InnerText;           //razao social
                    IE = doc.GetElementsByTagName("IE").Item(0).InnerText;                //ie
                    dhEmi = doc.GetElementsByTagName("dhEmi").Item(0).InnerText;          //se existir a data 
                    tpNF = doc.GetElementsByTagName("tpNF").Item(0).InnerText;           //se existir ocupenup
                    // The point becomes a comma, so 1234.56 turns into 1234,56. Convert.ToDecimal
                    // then reads that as 1234.56 only under a culture whose decimal separator is a
                    // comma, such as pt-BR.
                    vNF = doc.GetElementsByTagName("vNF").Item(0).InnerText.Replace(".", ",");

                    //numero da nota
                    String numero = chNFe.Substring(25, 9);
                    // For a 44-character key, characters 22 to 24 give serie and 25 to 33 give
                    // numero. For example, serie "001" stays text, while numero "000001234" later
                    // becomes 1234 through Convert.ToInt32.
                    String serie = chNFe.Substring(22, 3);


                    // XmlProprio 0, which both NSU queries pass, keeps only notes from other
                    // issuers. Any other value keeps only notes whose CNPJ equals the company's
                    // own.
                    if (XmlProprio == 0)
                    {
                        if (CNPJ != UteisEmpresa.Cnpj)
                        {
                            /*adiciona nota na array*/
                            ManifestacaoNota objManifestacao = new ManifestacaoNota();
                            objManifestacao.chave_nfe = chNFe;
                            objManifestacao.cpfcnpj_emitente = CNPJ;
                            objManifestacao.razao_social = xNome;
                            objManifestacao.ie = IE;

                            objManifestacao.tipo_operacao = "Entrada";
                            objManifestacao.valor_nf = Convert.ToDecimal(vNF);
                            // dhEmi is parsed with the current culture. An unparseable value
                            // throws into the outer catch, and the note is not added.
                            objManifestacao.data_emissao = Convert.ToDateTime(dhEmi);
                            objManifestacao.numero_nota = Convert.ToInt32(numero);
                            objManifestacao.serie = serie;
                            objManifestacao.usuario_cadastro_id = ConfigRetaguarda.IdUsuario;
                            objManifestacao.nsu = Nsu;
                            objManifestacao.empresa_id = UteisEmpresa.IdEmpresa;
                            objManifestacao.XML = xml;

                            // Appends to the shared static list with no duplicate check, so a key
                            // fetched twice appears twice.
                            UteisNFeAcbr.ArrayNotas.Add(objManifestacao);
                            UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "manifestacao_on_load : array : chave :" + chNFe + " NSU:" + Nsu);
                        }
                    }
                    else
                    {
                        if (CNPJ == UteisEmpresa.Cnpj)
                        {
                            /*adiciona nota na array*/
                            ManifestacaoNota objManifestacao = new ManifestacaoNota();
                            objManifestacao.chave_nfe = chNFe;
                            objManifestacao.cpfcnpj_emitente = CNPJ;
                            objManifestacao.razao_social = xNome;
                            objManifestacao.ie = IE;

                            objManifestacao.tipo_operacao = "Entrada";
                            objManifestacao.valor_nf = Convert.ToDecimal(vNF);
                            objManifestacao.data_emissao = Convert.ToDateTime(dhEmi);
                            objManifestacao.numero_nota = Convert.ToInt32(numero);
                            objManifestacao.serie = serie;
                            objManifestacao.usuario_cadastro_id = ConfigRetaguarda.IdUsuario;
                            objManifestacao.nsu = Nsu;
                            objManifestacao.empresa_id = UteisEmpresa.IdEmpresa;
                            objManifestacao.XML = xml;

                            UteisNFeAcbr.ArrayNotas.Add(objManifestacao);
                            UteisForms.ArquivoLog(UteisNFeAcbr.ArquivoLogManifest, "manifestacao_on_load : array : chave :" + chNFe + " NSU:" + Nsu);
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

    }
}
