/*
 * Builds the ACBr INI text used to emit NF-e (model 55) and NFC-e (other models) sales notes,
 * prints DANFE, event and SAT receipts, and recovers stored XML files from folders under the
 * application directory. ToNFCeIni is the central path: it resets the shared _vendaIni, loads the
 * note into rmNotaFiscal, and then calls the section builders in order, each writing its own
 * sections into that INI. The builders share rmNotaFiscal, rmFatura, _vendaIni and the logging
 * target ArquivoMensagem, so rmNotaFiscal must be loaded before any builder that reads it.
 * Printing uses either a private ACBrNFe created per call or the instances held by
 * CarregaLibsImpressao.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using ACBrLib.Core;
using ACBrLib.Core.NFe;
using ACBrLib.PosPrinter;
using ACBrLib.Sat;
using ACBrLib.Core.Sat;
using ACBrLib.NFe;
using System.Xml;
using DB;
using System.Data.SqlClient;
using DAO;
using POJOS;
using UTEIS;
using System.Data;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        /// <summary>
        /// Builds the file path from the model and the cancelled flag, then returns whatever
        /// UteisForms.LerArquivoTXT reads from it. Any model other than "55" goes to the NFCe
        /// folder. Cancelled notes are read from XML_EVENTOS, under a name made of a fixed prefix,
        /// the key and an event suffix. Other notes are read from XML_VENDAS as
        /// "&lt;key&gt;-nfe.xml".
        /// </summary>
        public string recuperar_xml(string modelo, string chave, bool notaCancelada)
        {
            string caminho = "";
            if (modelo == "55")
            {
                if (notaCancelada)
                {
                    caminho = Application.StartupPath + @"\XML_EVENTOS\NFe\" + UteisEmpresa.Cnpj + @"\NFe\110111" + chave + "01-procEventoNFe.xml";
                }
                else
                {
                    caminho = Application.StartupPath + @"\XML_VENDAS\NFe\" + UteisEmpresa.Cnpj + @"\NFe\" + chave + "-nfe.xml";
                }
            }
            else
            {
                if (notaCancelada)
                {
                    caminho = Application.StartupPath + @"\XML_EVENTOS\NFe\" + UteisEmpresa.Cnpj + @"\NFCe\110111" + chave + "01-procEventoNFCe.xml";
                }
                else
                {
                    caminho = Application.StartupPath + @"\XML_VENDAS\NFe\" + UteisEmpresa.Cnpj + @"\NFCe\" + chave + "-nfe.xml";
                }

            }
            return UteisForms.LerArquivoTXT(caminho);
        }

        /// <summary>
        /// Searches every subfolder of the model's sales folder for an XML whose name contains the
        /// model, series and number. It returns at the first file whose text contains the
        /// authorization phrase. If no file matches that way, it returns the last file matched,
        /// with an empty xml and only its key. It returns null if nothing matches, and rethrows any
        /// error, such as a missing base folder.
        /// </summary>
        public RetornoRecuperarXml recuperar_xml_numero_serie(string modelo, string numero, string serie)
        {
            string caminho = "";
            RetornoRecuperarXml ret = null;

            try
            {

                if (modelo == "55")
                {
                    caminho = Application.StartupPath + @"\XML_VENDAS\NFe\" + UteisEmpresa.Cnpj + @"\NFe\";
                }
                else
                {
                    caminho = Application.StartupPath + @"\XML_VENDAS\NFe\" + UteisEmpresa.Cnpj + @"\NFCe\";
                }
                // Series is padded to 3 digits and number to 9 digits. For example, model "65",
                // series "1" and number "123" give "65001000000123", the run of digits that
                // appears in the access key inside the file name.
                string nota = modelo + serie.PadLeft(3, '0') + numero.PadLeft(9, '0');
                // Buscar em todos os sub diretorios do ano e Mes
                string searchPattern = "*" + nota + "*nfe.xml";
                foreach (var item in Directory.GetFiles(caminho, searchPattern, SearchOption.AllDirectories))
                {
                    if (File.Exists(item))
                    {
                        string retornoArquivo = UteisForms.LerArquivoTXT(item);
                        if (retornoArquivo.Contains("Autorizado o uso da NF-e"))
                        {
                            
                            caminho = item;
                            // This takes the 44 characters that end 8 before the end of the path.
                            // For "...\<44-digit key>-nfe.xml", the suffix "-nfe.xml" is exactly 8
                            // characters long, so the key is what remains. This depends on the
                            // file name ending in exactly that suffix.
                            string chaveObtida = caminho.Substring(caminho.Length - 52, 44);
                            ret = new RetornoRecuperarXml();
                            ret.xml = retornoArquivo;
                            ret.chaveNfe = chaveObtida;
                            return ret;
                        }
                        else 
                        {
                            // A file without the authorization text does not end the loop. Its key
                            // is kept in case no authorized file follows.
                            caminho = item;
                            string chaveObtida = caminho.Substring(caminho.Length - 52, 44);
                            ret = new RetornoRecuperarXml();
                            ret.xml = "";
                            ret.chaveNfe = chaveObtida;

                        }

                    }

                }


            }
            catch (Exception)
            {

                throw;
            }
            return ret;

        }

        /// <summary>
        ///  Recupera Xml
        /// </summary>
        private bool RecuperarXml(int IdNotaFiscal, string chave, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            // Returns true only when SEFAZ reports the key with cStat "100" and the stored XML
            // could be read and saved. An empty key, any other status, or an exception gives
            // false, and the outcome is logged.
            bool retorno = false;
            string chaveSefaz = chave;
            string cStat = "";
            string xMotivo = "";
            if (chaveSefaz == "")
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "RecuperarXml IdNfSaida: " + IdNotaFiscal.ToString() + " sem Chave: " + chaveSefaz);
                return retorno;
            }

            try
            {

                TransmissaoACBr transmissaoACBr = new TransmissaoACBr();
                if (chaveSefaz != "")
                {
                    // consulta may be null. In that case cStat stays empty and nothing is written
                    // to the database.
                    DadoNFeRetorno consulta = transmissaoACBr.ConsultaChave(chaveSefaz);
                    if (consulta != null)
                    {
                        cStat = consulta.cStat;
                        xMotivo = consulta.Motivo;
                    }
                }
                if (cStat == "100")
                {
                    // With cStat "100", the key and status 100 are saved through the caller's
                    // transaction before the XML is read. So they stay saved even if the file is
                    // missing.
                    atualizaChaveNfe(IdNotaFiscal, chaveSefaz, rmNfSaidaDAO, Tran);
                    AtualizaStatusNf(IdNotaFiscal, rmNfSaidaDAO, Tran, 100);

                    transmissaoACBr = new TransmissaoACBr();
                    // The model is passed as "65", so recuperar_xml reads from the NFCe sales
                    // folder. The result is kept in the shared XMLAutorizado field.
                    XMLAutorizado = transmissaoACBr.recuperar_xml("65", chaveSefaz, false);
                    if (XMLAutorizado != "")
                    {
                        atualizaXml(IdNotaFiscal, XMLAutorizado, rmNfSaidaDAO, Tran);
                        UteisForms.ArquivoLog(ArquivoMensagem, "RecuperarXml IdNfSaida: " + IdNotaFiscal.ToString() + " Chave: " + chaveSefaz + "xml recuperado com sucesso!");
                        retorno = true;
                    }
                    else
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "RecuperarXml IdNfSaida: " + IdNotaFiscal.ToString() + " Chave: " + chaveSefaz + " cSAT = " + cStat + " -" + xMotivo);

                    }
                }
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "Chave: " + chaveSefaz + " " + erro.Message);
            }
            return retorno;

        }


        /// <summary>
        /// Prints a DANFE from XML text. When InstaciaPublica is false, it loads a new ACBrNFe into
        /// the NFe field and disposes it in finally. When it is true, it uses the shared
        /// CarregaLibsImpressao.ACBrNFe_imp, which stays alive. Errors are shown in a message box
        /// and are not rethrown.
        /// </summary>
        public void ImprimeDanfeNFe(string XML, int tipo, bool InstaciaPublica)
        {
            try
            {
                if (XML == "")
                {
                    MessageBox.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (!InstaciaPublica)
                {
                    NFe = new ACBrNFe();
                    // LimparLista runs before CarregarXML so that only this XML is printed.
                    NFe.LimparLista();
                    NFe.CarregarXML(XML);
                    // tipo 1 passes true as Imprimir's fourth argument. Any other value passes
                    // null.
                    if (tipo == 1)
                    {
                        NFe.Imprimir("", 1, "", true, null);
                    }
                    else
                    {
                        NFe.Imprimir("", 1, "", null, null);
                    }
                }
                else
                {
                    // The shared instance keeps its list between calls, so it is cleared here
                    // before loading.
                    CarregaLibsImpressao.ACBrNFe_imp.LimparLista();
                    CarregaLibsImpressao.ACBrNFe_imp.CarregarXML(XML);
                    
                    if (tipo == 1)
                    {
                        CarregaLibsImpressao.ACBrNFe_imp.Imprimir("", 1, "", true, null);
                    }
                    else
                    {
                        CarregaLibsImpressao.ACBrNFe_imp.Imprimir("", 1, "", null, null);
                    }
                }




            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block also runs after the empty-XML return. In the private-instance
                // mode, it then disposes whatever instance the NFe field already holds.
                if (!InstaciaPublica && NFe != null)
                {
                    NFe.Dispose();
                    NFe = null;
                }
            }
        }

        /// <summary>
        /// Prints an event, such as a cancellation, for a note through the shared ACBrNFe_imp. Only
        /// the event XML is checked for emptiness. The note XML is passed on as received.
        /// </summary>
        public void ImprimeEvento(string XMLNFe, string XMLEvento)
        {
            try
            {
                if (XMLEvento == "")
                {
                    MessageBox.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }


                CarregaLibsImpressao.ACBrNFe_imp.LimparLista();
                CarregaLibsImpressao.ACBrNFe_imp.ImprimirEvento(XMLNFe, XMLEvento);

            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Creates and initializes an ACBrSat in the SAT field before the try, so an initialization
        /// failure is not caught here. The receipt itself is printed by
        /// CarregaLibsImpressao.ACBrSAT_imp, and both values of tipo make the same call. The
        /// finally block de-initializes and disposes SAT even on the empty-XML return.
        /// </summary>
        public void ImprimeDanfeSAT(string XML, int tipo)
        {
            SAT = new ACBrSat();
            SAT.Inicializar();

            try
            {
                if (XML == "")
                {
                    MessageBox.Show("Esta nota não possui XML para ser impresso !", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (tipo == 1)
                {
                    CarregaLibsImpressao.ACBrSAT_imp.ImprimirExtratoVenda(XML, "");
                }
                else
                {
                    CarregaLibsImpressao.ACBrSAT_imp.ImprimirExtratoVenda(XML, "");
                }

            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SAT.DesInicializar();
                SAT.Dispose();
                SAT = null;
            }
        }

        /// <summary>
        /// Returns the full INI text for the note IdNotaFiscal. DadosNotaFiscal must run first
        /// because it loads rmNotaFiscal, which DadosDestinatario, DadosDoNFe and the model checks
        /// below all read. CPFCNPJ must not be null, because its Length is read without a null
        /// check for non-55 models. Tipo is passed to DadosDoNFe, where "C" changes the emission
        /// date for model 65.
        /// </summary>
        public string ToNFCeIni(SqlTransaction Tran, NfSaidaDAO rmNfSaidaDAO, int IdNotaFiscal, string CPFCNPJ, string NomeCliente, string info_complementar, string Tipo)
        {
            _vendaIni = new ACBrIniFile();
            // Resets the ICMS-relief total so that values from a previous note do not carry over
            // into this one.
            vTotalValorICMSDeson = 0;


            DadosNotaFiscal(IdNotaFiscal, rmNfSaidaDAO, Tran);
            DadosDestinatario(rmNotaFiscal.pessoa_id);
            DadosDocumentosReferenciados(IdNotaFiscal);
            DadosDoEmitente(RetornaCRT());

            DadosDoNFe(Tipo);

            UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDoEmitente");
            // Emitente
            _vendaIni["Emitente"]["CRT"] = RetornaCRT();
            _vendaIni["Emitente"]["CNPJ"] = UteisEmpresa.Cnpj;
            _vendaIni["Emitente"]["IE"] = UteisEmpresa.Ie;
            _vendaIni["Emitente"]["Razao"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.RazaoSocial);
            _vendaIni["Emitente"]["Fantasia"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.NomeEmpresa);
            _vendaIni["Emitente"]["Fone"] = UteisNfe.removerMascara(UteisEmpresa.Telefone);
            _vendaIni["Emitente"]["CEP"] = UteisEmpresa.Cep.Replace(".","").Replace("-","");
            _vendaIni["Emitente"]["Logradouro"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Logradouro);
            _vendaIni["Emitente"]["Numero"] = UteisEmpresa.Numero;
            _vendaIni["Emitente"]["Complemento"] = "";
            _vendaIni["Emitente"]["Bairro"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Bairro);
            _vendaIni["Emitente"]["CidadeCod"] = UteisEmpresa.CodIbge;
            _vendaIni["Emitente"]["Cidade"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Cidade);
            _vendaIni["Emitente"]["UF"] = UteisEmpresa.Estado;

            if (rmNotaFiscal.modelo == "55")
            {
                // For model 55, DadosDestinatario is called a second time with the same pessoa_id
                // before the full recipient section and AutXml are written.
                DadosDestinatario(rmNotaFiscal.pessoa_id);
                DadosDoDestinatario();
                AutXml();
            }
            else
            {
                // Destinatario
                _vendaIni["Destinatario"]["indIEDest"] = "9";
                // A 14-digit or 11-digit value is written as CNPJCPF. Any other value longer than
                // 4 characters becomes idEstrangeiro. An empty value, or one of 4 or fewer
                // characters, leaves the recipient without an identifier.
                if (CPFCNPJ.Length == 14)
                {
                    _vendaIni["Destinatario"]["CNPJCPF"] = CPFCNPJ;
                }
                else if (CPFCNPJ.Length == 11)
                {
                    _vendaIni["Destinatario"]["CNPJCPF"] = CPFCNPJ;
                }
                else if (!string.IsNullOrEmpty(CPFCNPJ) && CPFCNPJ.Length > 4)
                {
                    _vendaIni["Destinatario"]["idEstrangeiro"] = CPFCNPJ;
                }

                if (!string.IsNullOrEmpty(NomeCliente))
                {
                    _vendaIni["Destinatario"]["xNome"] = NomeCliente;
                }
            }

            // Itens
            UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDoItem");
            // Items are written before the totals, and the totals before the payments, so each
            // builder can use what the previous one produced.
            DadosDoItem(IdNotaFiscal);

            // Totalização
            DadosDoTotalizador();


            // Pagamento
            DadosDoPagamento(IdNotaFiscal);

            if (rmNotaFiscal.modelo == "55")
            {
                // Transporte
                DadosTransporte(IdNotaFiscal);

                // Financeiro
                DadosFatura(IdNotaFiscal);

                // The technical-responsible section is added only when the issuer is in one of
                // these seven states. The same list is repeated in the branch for other models.
                if (UteisEmpresa.Estado == "PE" ||
                    UteisEmpresa.Estado == "SC" ||
                    UteisEmpresa.Estado == "AL" ||
                    UteisEmpresa.Estado == "AM" ||
                    UteisEmpresa.Estado == "PR" ||
                    UteisEmpresa.Estado == "MS" ||
                    UteisEmpresa.Estado == "TO"
                       )
                {
                    DadosRespTecnico();
                }
                // For model 55, the additional data comes from DadosAdicionais, using the note id,
                // its total, PartilhaICMS and the Simples Nacional rate.
                DadosAdicionais(rmNotaFiscal.nf_saida_id, rmNotaFiscal.valor_nf, PartilhaICMS, ConfiguracaoSistema.AliquotaICMSSimplesNacional);
            }
            else
            {
                if (UteisEmpresa.Estado == "PE" ||
                    UteisEmpresa.Estado == "SC" ||
                    UteisEmpresa.Estado == "AL" ||
                    UteisEmpresa.Estado == "AM" ||
                    UteisEmpresa.Estado == "PR" ||
                    UteisEmpresa.Estado == "MS" ||
                    UteisEmpresa.Estado == "TO"
                       )
                {
                    DadosRespTecnico();
                }
                // Info Complementar
                _vendaIni["DadosAdicionais"]["Complemento"] = info_complementar;
                // Notes other than model 55 have no transport section of their own, so modFrete
                // "9" is set directly here.
                _vendaIni["Transportador"]["modFrete"] = "9";
            }

            return _vendaIni.ToString();
        }

        /// <summary>
        /// Loads the receivable invoice for the note into the static rmFatura, using "S" as the
        /// second argument. On error it shows and logs the message, and rmFatura keeps its previous
        /// value.
        /// </summary>
        static void caregaFatura(int IdNotaFiscal)
        {
            try
            {
                ConexaoSql conn = new ConexaoSql();
                using (SqlConnection SQLConn = conn.Open())
                {

                    ContaPagarReceberDAO rmContaPagarReceberDAO = new ContaPagarReceberDAO(SQLConn);
                    rmFatura = rmContaPagarReceberDAO.LocalizarFatura(IdNotaFiscal, "S");
                }

                conn.Close();

            }
            catch (Exception err)
            {
                MessageBox.Show(" Erro :: " + err.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "caregaFatura : " + err.Message);
            }

        }

        /// <summary>
        /// Writes one NFRefNNN section per referenced document of the note. The counter also
        /// advances for null entries and for skipped entries, so section numbers can have gaps. For
        /// example, if the second of three documents is skipped, the sections are NFRef001 and
        /// NFRef003.
        /// </summary>
        private void DadosDocumentosReferenciados(int IdNotaFiscal)
        {
            using (SqlConnection SQLConn = new ConexaoSql().Open())
            {
                List<NfSaidaDocumentosReferenciados> listaDocumentos = new NfSaidaDocumentosReferenciadosDAO(SQLConn).TodosRegistros(" WHERE nf_saida_id = " + IdNotaFiscal.ToString());
                int ContDoc = 0;
                foreach (NfSaidaDocumentosReferenciados Dados in listaDocumentos)
                {
                    ContDoc++;
                    if (Dados != null)
                    {
                        string NRef = ContDoc.ToString().PadLeft(3, '0');
                        if (Dados.mod == "55" || Dados.mod == "65")
                        {
                            // References with model 65 are left out when the issuer is in MT, PE
                            // or RJ. Model 55 references, and model 65 references in other states,
                            // are written by access key only.
                            if (Dados.mod == "65" && (UteisEmpresa.Estado == "MT" || UteisEmpresa.Estado == "PE" || UteisEmpresa.Estado == "RJ")) { }
                            else
                            {
                                _vendaIni["NFRef" + NRef]["refNFe"] = Dados.refNFe;
                                _vendaIni["NFRef" + NRef]["Tipo"] = "NFE";
                            }
                        }
                        else
                        {
                            // Other models are written field by field. "04" is typed NFP, and
                            // every other model is typed NFE.
                            if (Dados.mod == "04")
                            {
                                _vendaIni["NFRef" + NRef]["Tipo"] = "NFP";
                            }
                            else
                            {
                                _vendaIni["NFRef" + NRef]["Tipo"] = "NFE";
                            }


                            _vendaIni["NFRef" + NRef]["cUF"] = UteisNfe.ObterCodigoUF(Dados.UF);
                            _vendaIni["NFRef" + NRef]["AAMM"] = Dados.AAMM;
                            _vendaIni["NFRef" + NRef]["CNPJCPF"] = Dados.CNPJ;
                            _vendaIni["NFRef" + NRef]["Serie"] = Dados.serie;
                            _vendaIni["NFRef" + NRef]["nNF"] = Dados.nNF.ToString();
                            _vendaIni["NFRef" + NRef]["mod"] = Dados.mod;
                            _vendaIni["NFRef" + NRef]["IE"] = Dados.ie;
                        }


                    }


                }
            }
        }

        /// <summary>
        /// Writes the issuer's name, identifiers and address into the Emitente section, all from
        /// UteisEmpresa. ToNFCeIni later adds more keys to this section and rewrites some of them.
        /// </summary>
        private void DadosDoEmitente(string CRT)
        {
            _vendaIni["Emitente"]["CRT"] = CRT;

            // Emitente
            _vendaIni["Emitente"]["xNome"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.RazaoSocial);
            _vendaIni["Emitente"]["xFant"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.NomeEmpresa);
            _vendaIni["Emitente"]["CNPJCPF"] = UteisEmpresa.Cnpj;
            _vendaIni["Emitente"]["IE"] = UteisEmpresa.Ie;  
            _vendaIni["Emitente"]["IEST"] = "";
            _vendaIni["Emitente"]["IM"] = UteisEmpresa.Im;

            // Endereco Emitente
            _vendaIni["Emitente"]["xLgr"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Logradouro);
            _vendaIni["Emitente"]["nro"] = UteisEmpresa.Numero;
            _vendaIni["Emitente"]["xCpl"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.complemento);
            _vendaIni["Emitente"]["xBairro"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Bairro);
            _vendaIni["Emitente"]["cMun"] = UteisEmpresa.CodIbge;
            _vendaIni["Emitente"]["xMun"] = UteisForms.removeCaracteresEspeciais(UteisEmpresa.Cidade);
            _vendaIni["Emitente"]["CEP"] = UteisEmpresa.Cep;
            _vendaIni["Emitente"]["UF"] = UteisEmpresa.Estado;
            _vendaIni["Emitente"]["fone"] = UteisEmpresa.Telefone;
            _vendaIni["Emitente"]["cPais"] = "1058";
            _vendaIni["Emitente"]["xPais"] = "BRASIL";

            // cMunFG is written as an empty string.
            _vendaIni["Emitente"]["cMunFG"] = "";
        }

        /// <summary>
        /// Fills the infNFe and Identificacao sections from rmNotaFiscal, UteisEmpresa and the
        /// system configuration. rmNotaFiscal must already be loaded.
        /// </summary>
        private void DadosDoNFe(string tipo)
        {
            string TpNF = "";
            string idDest_B11a = "";
            string indFinal_B25a = "";
            string versao = "4.00";

            string indPag = "";

            if (rmNotaFiscal.Tipo == "E")
                TpNF = "0";
            else
                TpNF = "1";

            indPag = "0";
            string indPres_B25b = "9";

            // Destination "EX" gives idDest 3. A recipient in another state gives idDest 2, unless
            // indPres is "1", which gives idDest 1 and indPres 1. Same state gives idDest 1. For
            // example, an issuer in SP and a recipient in RJ with indPres "0" give idDest "2", and
            // indPres stays "9". Model 65 always ends with idDest 1.
            if (rmNotaFiscal.Estado == "EX")
            {
                idDest_B11a = "3";
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosDoNFe : idDest_B11a=3");
            }
            else if (UteisEmpresa.Estado != rmNotaFiscal.Estado)
            {
                if (rmNotaFiscal.indPres == "1")
                {
                    idDest_B11a = "1";
                    indPres_B25b = "1";
                }
                else
                    idDest_B11a = "2";
            }
            else
            {
                idDest_B11a = "1";
            }

            if (rmNotaFiscal.modelo == "65")
            {
                idDest_B11a = "1";
            }

            indFinal_B25a = rmNotaFiscal.indFinal;
            // Combines the note's emission date with the first 8 characters of the server time.
            // For model 65 with tipo "C", the server date replaces the emission date.
            string dhSaiEnt = UteisForms.formataData(rmNotaFiscal.data_emissao.ToString()) + " " + UteisForms.HoraServidor().ToString().Substring(0, 8);
            if (tipo == "C" && (rmNotaFiscal.modelo == "65"))
            {
                dhSaiEnt = UteisForms.formataData(UteisForms.DataServidor().ToString()) + " " + UteisForms.HoraServidor().ToString().Substring(0, 8);
            }

            byte[] bytesCNF = new byte[4];
            using (RNGCryptoServiceProvider cNF = new RNGCryptoServiceProvider())
            {
                cNF.GetBytes(bytesCNF);
            }
            // The random uint is reduced modulo 88888888 and then offset, so cNF always falls
            // between 11111111 and 99999998. For example, a random value of 88888889 leaves 1 and
            // gives 11111112. The remainder is below 88888888, so the cast to int cannot overflow.
            int codigoNumerico = 11111111 + (int)(BitConverter.ToUInt32(bytesCNF, 0) % (99999999 - 11111111));

            _vendaIni["infNFe"]["versao"] = versao;
            _vendaIni["Identificacao"]["cNF"] = Convert.ToString(codigoNumerico);
            _vendaIni["Identificacao"]["versao"] = versao;
            _vendaIni["Identificacao"]["natOp"] = rmNotaFiscal.nome_natureza;
            _vendaIni["Identificacao"]["indPag"] = indPag;
            _vendaIni["Identificacao"]["mod"] =  rmNotaFiscal.modelo;
            _vendaIni["Identificacao"]["serie"] = rmNotaFiscal.serie;
            _vendaIni["Identificacao"]["nNF"] = rmNotaFiscal.numero_nota.ToString();
            _vendaIni["Identificacao"]["dhEmi"] = dhSaiEnt;
            _vendaIni["Identificacao"]["dhSaiEnt"] = dhSaiEnt;
            _vendaIni["Identificacao"]["tpNF"] = TpNF;
            _vendaIni["Identificacao"]["idDest"] = idDest_B11a;

            _vendaIni["Identificacao"]["tpAmb"] = UteisEmpresa.NFEAMBIENTE;

            if(rmNotaFiscal.modelo == "65")
            {
                _vendaIni["Identificacao"]["tpImp"] = "4";
                _vendaIni["Identificacao"]["indPres"] = "1";
                // indIntermed "0" is written only when the server date is after the fixed cutoff
                // date.
                if (Convert.ToDateTime(UteisForms.DataServidor().ToString()) > Convert.ToDateTime("04.04.2021"))
                {
                    _vendaIni["Identificacao"]["indIntermed"] = "0";
                }
            }
            else
            {
                _vendaIni["Identificacao"]["tpImp"] = "1";
                _vendaIni["Identificacao"]["indPres"] = indPres_B25b;
                if (Convert.ToDateTime(UteisForms.DataServidor().ToString()) > Convert.ToDateTime("04.04.2021"))
                {
                    _vendaIni["Identificacao"]["indIntermed"] = "0";
                }
            }
                


            // When NFEAMBIENTE is "2", indIntermed is set to "0" whatever the date check decided.
            if (UteisEmpresa.NFEAMBIENTE == "2")
            {
                _vendaIni["Identificacao"]["indIntermed"] = "0";
            }

            // The emission type comes from ConfiguracaoSistema for model 55 and from
            // ConfigFrenteCaixa for other models.
            if (rmNotaFiscal.modelo == "55")
            {
                _vendaIni["Identificacao"]["tpEmis"] = ConfiguracaoSistema.TipoEmissaoNFe;
            }
            else
            {
                _vendaIni["Identificacao"]["tpEmis"] = ConfigFrenteCaixa.TpEmis;
            }

            _vendaIni["Identificacao"]["finNFe"] = rmNotaFiscal.finNFe;
            _vendaIni["Identificacao"]["indFinal"] = indFinal_B25a;
            _vendaIni["Identificacao"]["procEmi"] = "0";
            _vendaIni["Identificacao"]["verProc"] = "ACBrNFe";
            if(rmNotaFiscal.modelo == "55")
            {
                // The contingency date and reason are copied only for model 55 when a
                // justification is configured. Otherwise dhCont is "0" and xJust is empty.
                if (ConfiguracaoSistema.contingencia_nfe_justificativa != "")
                {
                    _vendaIni["Identificacao"]["dhCont"] = ConfiguracaoSistema.contingencia_nfe_datahora;
                    _vendaIni["Identificacao"]["xJust"] = ConfiguracaoSistema.contingencia_nfe_justificativa;
                }
                else
                {
                    _vendaIni["Identificacao"]["dhCont"] = "0";
                    _vendaIni["Identificacao"]["xJust"] = "";
                }
            }
            else
            {
                _vendaIni["Identificacao"]["dhCont"] = "0";
                _vendaIni["Identificacao"]["xJust"] = "";
            }
            

        }

        /// <summary>
        /// Calls caregaFatura to refresh rmFatura, then writes the Fatura section and one
        /// DuplicataNNN section per installment that FaturaNfe returns. Errors are shown and
        /// logged, not rethrown.
        /// </summary>
        private void DadosFatura(int IdNotaFiscal)
        {
            string conta = "";
            caregaFatura(IdNotaFiscal);
            try
            {
                ConexaoSql conn = new ConexaoSql();
                using (SqlConnection SQLConn = conn.Open())
                {
                    // CONTAS A RECEBER
                    if (rmFatura != null)
                    {
                        // The Fatura section is written only when Parcelas is above zero.
                        // Installments are still listed whenever rmFatura is not null.
                        if (rmFatura.Parcelas > 0)
                        {
                            _vendaIni["Fatura"]["nFat"] = rmNotaFiscal.numero_nota.ToString();
                            // Commas in the formatted amounts are replaced with dots. For example,
                            // "150,50" is written as "150.50".
                            _vendaIni["Fatura"]["vOrig"] = UteisNfe.trocaCaracter(rmFatura.valor_nota.ToString(), ",", ".");
                            _vendaIni["Fatura"]["vDesc"] = "0.000";
                            _vendaIni["Fatura"]["vLiq"] = UteisNfe.trocaCaracter(rmFatura.valor_nota.ToString(), ",", ".");
                        }

                        ContaPagarReceberDAO rmContaPagarReceberDAO = new ContaPagarReceberDAO(SQLConn);
                        int Cont = 0;

                        foreach (ContaPagarReceber dados in rmContaPagarReceberDAO.FaturaNfe(IdNotaFiscal, "S"))
                        {
                            Cont++;
                            // Installments are numbered from 1 in the order FaturaNfe returns
                            // them. Two installments produce Duplicata001 and Duplicata002, with
                            // nDup "001" and "002", and each vDup is rounded to 2 decimal places.
                            conta = "Duplicata" + Cont.ToString().PadLeft(3,'0');
                            _vendaIni[conta]["nDup"] = Cont.ToString().PadLeft(3, '0');
                            _vendaIni[conta]["dVenc"] = UteisForms.formataData(dados.data_vencimento.ToString());
                            _vendaIni[conta]["vDup"] = UteisNfe.trocaCaracter(UteisNfe.Arredonda(dados.valor_documento.ToString(), 2), ",", ".");
                        }
                    }

                }

                conn.Close();

            }
            catch (Exception err)
            {
                MessageBox.Show(" Erro :: " + err.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosFatura : " + err.Message);
            }



        }

        /// <summary>
        /// Writes fixed values into the infRespTec section. ToNFCeIni calls this only for the
        /// listed issuer states.
        /// </summary>
        private void DadosRespTecnico()
        {
            try
            {
                _vendaIni["infRespTec"]["CNPJ"] = "11222333000181";
                _vendaIni["infRespTec"]["xContato"] = "RESPONSAVEL TECNICO";
                _vendaIni["infRespTec"]["email"] = "contato@software.example";
                _vendaIni["infRespTec"]["fone"] = "1100000000";


            }
            catch (Exception err)
            {
                MessageBox.Show(" Erro :: " + err.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosFatura : " + err.Message);
            }



        }
        /// <summary>
        /// Returns the value that NfSaidaPagamentoDAO.CompararValorPagamentoComNf computes from the
        /// note's payments and rmNotaFiscal.valor_nf. rmNotaFiscal must already be loaded, and any
        /// error is rethrown to the caller.
        /// </summary>
        private decimal CompararValorNfPagamentos(int IdNotaFiscal)
        {
            decimal valor = 0;

            try
            {
                ConexaoSql conn = new ConexaoSql();
                using (SqlConnection SQLConn = conn.Open())
                {
                    NfSaidaPagamentoDAO rmNfSaidaPagamentoDAO = new NfSaidaPagamentoDAO(SQLConn);
                    valor = rmNfSaidaPagamentoDAO.CompararValorPagamentoComNf(IdNotaFiscal, rmNotaFiscal.valor_nf);
                }
            }
            catch (Exception)
            {

                throw;
            }


            return valor;
        }
    }
}
