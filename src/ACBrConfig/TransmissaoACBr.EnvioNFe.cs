/*
 * Sends an NFC-e or NF-e to the tax authority through the ACBr library, or stores it for later in
 * contingency, and writes the outcome to the sale's rows in the database. VendaNFCe_ACBr builds
 * the document INI, picks the emission type, then signs, validates, sends and reads the reply.
 * Synchronous replies are handled at once. Asynchronous lots are polled by receipt number.
 * ConsultarReciboNFe finishes a sale left pending by querying its receipt later. All writes share
 * the caller's SqlTransaction, shared fields such as rmNotaFiscal and XMLAutorizado carry state
 * between steps, and AtualizarNfeErro2 records rejections when running in contingency.
 */
using ACBrLib.Core;
using POJOS;
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Windows.Forms;
using UTEIS;
using DAO;
using ACBrLib.NFe;
using ACBrLib.CTe;
using ACBrLib.MDFe;
using ACBrLib.Core.CTe;
using ACBrLib.Core.MDFe;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        /// <summary>
        /// Returns a RetornoEventArgs whose Sucesso means "the sale may proceed", not "authorized".
        /// In Tipo "C" mode a rejection that is recorded with AtualizarNfeErro2 still returns true.
        /// In interactive mode errors are shown in a MessageBox and return false. Tentativa above 1
        /// and Origem "PREVIEW" route to the contingency branch, which stores the XML without
        /// sending it. The rmNotaFiscal field is read here but never assigned, so it must already
        /// describe this note.
        /// </summary>
        private RetornoEventArgs VendaNFCe_ACBr(SqlTransaction Tran, NfSaidaDAO rmNfSaidaDAO, int IdNotaFiscal,
          String CPFCNPJ, String NomeCliente, String info_complementar, String Tipo, string Origem, int Tentativa)
        {

            // Reset first so that an early return, such as contingency, preview or an error,
            // leaves 0 rather than the previous note's status.
            POJOS.ConfigFrenteCaixa.StatusSefazRetorno = 0;


            // The INI is built before the list is cleared. The NFe component's list only gets this
            // one document, which is why every later ObterXml and GravarXml uses index 0.
            String strINI = ToNFCeIni(Tran, rmNfSaidaDAO, IdNotaFiscal, CPFCNPJ, NomeCliente, info_complementar, Tipo);
            NFe.LimparLista();
            string _Status = "";
            NFe.CarregarINI(strINI);

            // The first attempt uses the configured emission type. Any retry falls to "9", so a
            // failed online send is stored for later instead of sent again.
            if (Tentativa == 1)
            {
                TipoEmissao = POJOS.ConfigFrenteCaixa.TpEmis;
            }
            else
            {
                TipoEmissao = "9"; //contingencia
            }            

            // The checks run in order and each overrides the one before. "NFCE-CONT" and "C" force
            // normal emission even on a retry, and PREVIEW then overrides everything with "9".
            if (Tipo=="NFCE-CONT" || Tipo == "C")
            {
                TipoEmissao = "1"; //emissão normal
            }

            if (Origem == "PREVIEW")
            {
                TipoEmissao = "9"; //contingencia
            }

            RetornoEventArgs result;
            // Contingency path: no Assinar, Validar or Enviar is called. The INI-generated XML is
            // saved to disk and to the database and returned as success.
            if (TipoEmissao == "9") // contingencia - nota não é enviada agora
            {
                result = new RetornoEventArgs();
                result.Sucesso = false;

                String xml = NFe.ObterXml(0);

                NFe.GravarXml(0, "", ""); //salva o XML de envio
                // Stores the outgoing XML so it can be sent later. It runs before the status
                // update below so the row never has status 1 without its XML.
                atualizaXMLEnvio(IdNotaFiscal, xml, rmNfSaidaDAO, Tran);

                // A preview only saves the XML. Only a real sale is marked with status 1 for later
                // transmission.
                if (Origem != "PREVIEW")
                {
                    AtualizaStatusNf(IdNotaFiscal, rmNfSaidaDAO, Tran, 1);
                }

                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirNfe : apos :atualizaChaveNfe");

                // XMLAutorizado holds the generated, unsigned XML here, because no authorization
                // happened.
                XMLAutorizado = xml;

                result.Sucesso = true;
                return result;
            }

            // Signing must come before ObterXml, so the stored XML and the key read from its Id
            // attribute are those of the signed document.
            NFe.Assinar();            
            NFe.Validar();
            
            UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : após NFe.Assinar()  idNota: " + IdNotaFiscal.ToString());
            String xmlenvio = NFe.ObterXml(0);

            UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : após xmlenvio  " + xmlenvio);

            NFe.GravarXml(0, "", ""); //salva o XML de envio
            atualizaXMLEnvio(IdNotaFiscal, xmlenvio, rmNfSaidaDAO, Tran);

            // Model 55 (NF-e) is sent asynchronously and gets a receipt to poll. Every other
            // model, such as 65, is sent synchronously and its key is taken from the XML now.
            Boolean sincrono = true;
            //SE NF MODELO 55 - ENVIO ASSINCRONO
            if (rmNotaFiscal.modelo == "55")
            {
                sincrono = false;
            }
            else
            {
                string idinicio = "Id=";
                int posId = xmlenvio.IndexOf(idinicio);
                // In the NF-e layout the Id attribute is "NFe" followed by the 44-digit access
                // key. Starting 4 characters past "Id=" skips Id=" and takes 47 characters, which
                // is that prefix plus the key, before SoNumeros is applied.
                chaveGerada = UteisForms.SoNumeros(xmlenvio.Substring(posId + 4, 47)); //pega a chave gerada na nota
            }

            UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : antes NFe.Enviar ");

            // Sends lot number 1 with this single document. The third argument selects synchronous
            // or asynchronous mode from the flag above.
            var retorno = NFe.Enviar(1, false, sincrono, false);

            // The raw ACBr reply goes into Retorno. Sucesso starts false, and each branch below
            // decides it.
            result = new RetornoEventArgs()
            {
                Sucesso = false,
                Retorno = retorno.Resposta
            };

            UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : apos NFe.Enviar ");

            // The reply is INI text. Section 0 holds the lot or envelope result, and the
            // per-document result is read from section 1 or 2 depending on the mode.
            var retIni = ACBrIniFile.Parse(result.Retorno);
            string retChave = "";
            string retProtocolo = "";
            string retNRecibo = "";

            UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : apos NFe.Enviar - retIni : " + retIni);
            // Set when the authority reports a duplicate (539), so that the emission date is not
            // overwritten for a note that was already issued.
            bool cst539 = false;
            if (sincrono)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : apos  EnviarSincrono == true ");

                //Status da Nota
                _Status = retorno.Envio.CStat.ToString();
                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : apos  _cStat  = " + _Status);

                // 100 means authorized. Any other code is sorted into denied (301), duplicate
                // (539) or other rejection.
                if (retorno.Envio.CStat != 100)
                {
                    string cstat = retorno.Envio.CStat.ToString();
                    string xMotivo = retorno.Envio.XMotivo;
                    UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : apos  (retIni[1][cStat] != 100)  = " + cstat + " - " + xMotivo);

                    if (cstat == "301")
                    {
                        UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " - cstat 301 " + retIni);

                        // For 301 the key, code and reason are read again from the document
                        // section of the INI rather than from retorno.Envio.
                        retChave = retIni[1]["chDFe"];
                        cstat = retIni[1]["cStat"];
                        xMotivo = retIni[1]["xMotivo"];

                        String Msgcstat = "Erro na emissão da Nota ! \n" + cstat + " - " + xMotivo;

                        if (Tipo == "C") //contingencia
                        {
                            // In contingency mode, 301 is recorded with its own code as the error
                            // status, unlike other rejections, which use 2. UltimocStat is also
                            // set so other code can see the denial.
                            POJOS.ConfigRetaguarda.UltimocStat = "301";
                            AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, Convert.ToInt32(cstat), cstat + " - " + xMotivo, rmNfSaidaDAO, Tran);

                            UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + Msgcstat);
                            // Sucesso true in contingency mode lets the batch move on to the next
                            // note even though this one was denied.
                            result.Sucesso = true;

                            return result;
                        }
                        else
                        {
                            MessageBox.Show(Msgcstat, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            // Interactive denial: the user has been told and Sucesso is still
                            // false.
                            return result;
                        }
                    }
                    else if (cstat == "539")
                    {
                        // 539 is a duplicate: the number was already used. The reason text carries
                        // the existing key, which is pulled out here so the earlier note can be
                        // identified.
                        cst539 = true;

                        string looking_for = "e:";
                        int where = xMotivo.IndexOf(looking_for);

                        UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : cstat 539 - antes  xMotivo.Length  = " + xMotivo.Length);
                        UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : cstat 539 - antes  xMotivo = " + xMotivo);
                        // This takes 44 characters right after the marker "e:". For example, with
                        // the marker at position 30 the text must be at least 76 characters long,
                        // and the key is Substring(32, 44).
                        if (xMotivo.Length >= where + looking_for.Length + 44)
                        {
                            retChave = xMotivo.Substring(where + 2, 44);
                            retChave = UteisForms.SoNumeros(retChave);
                        }

                        UteisForms.ArquivoLog(ArquivoMensagem, "apos xMotivo.Length  - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " ChaveNfe :" + retChave + " - buscar:" + looking_for);

                        String anoMesNfeDuplicada;
                        // If no usable key came out of the reason text, nothing more can be
                        // checked. Contingency records error 2 and continues the batch, and
                        // interactive mode returns false.
                        if (!UteisForms.IsNumeric(retChave))
                        {
                            UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " chave invalida:" + retChave + " - buscar:" + looking_for + " Motivo:" + xMotivo);
                            retChave = "";
                            String Msgcstat = cstat + " - " + xMotivo;
                            if (Tipo == "C") //contingencia
                            {
                                AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cstat + " - " + xMotivo, rmNfSaidaDAO, Tran);
                                UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + Msgcstat);
                                result.Sucesso = true;

                                return result;
                            }
                            else
                                result.Sucesso = false;

                            UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + Msgcstat);

                            return result;
                        }

                        // In the access key, positions 2–5 hold the issue year and month as AAMM,
                        // after the two-digit state code. They are compared with the server's
                        // two-digit year and zero-padded month, so March becomes "03".
                        anoMesNfeDuplicada = retChave.Substring(2, 4);
                        String anoAtual = UteisForms.DataServidor().Year.ToString().Substring(2, 2);
                        String mesAtual = UteisForms.DataServidor().Month.ToString().PadLeft(2, '0');

                        // Number 1 gets special handling. Interactive mode refuses, and
                        // contingency records the error and falls through to the month check and
                        // duplicate lookup below.
                        if (rmNotaFiscal.numero_nota == 1)
                        {//Se não emitir uma nota com o número1, a Sefaz emite 
                            if (Tipo != "C")
                            {
                                MessageBox.Show("Erro 539 - Numeração de Nota: " + rmNotaFiscal.numero_nota.ToString() + " já emitida em (AA/MM) : " + anoMesNfeDuplicada +
                                    "\nFavor não emitir esta nota em Contingência.\nEntre em Contato com o Suporte Técnico.", "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);

                                result.Sucesso = false;

                                return result;
                            }
                            else
                            {
                                AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cstat + " - já emitida em : " + anoMesNfeDuplicada + xMotivo, rmNfSaidaDAO, Tran);
                                UteisForms.ArquivoLog(ArquivoNotasErroDuplicidade, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + retChave);
                                UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " já emitida em (AA/MM) : " + anoMesNfeDuplicada + " - " + retChave);
                            }
                        }
                        // A duplicate issued in an earlier month means the number belongs to
                        // another note. Interactive mode stops here. Contingency records error 2
                        // and keeps going, so AtualizarNfeErro2 can run more than once for the
                        // same note.
                        if (anoMesNfeDuplicada != (anoAtual + mesAtual))
                        {
                            if (Tipo != "C")
                            {
                                MessageBox.Show("Erro 539 - Numeração de Nota: " + rmNotaFiscal.numero_nota.ToString() + " já emitida em (AA/MM) : " + anoMesNfeDuplicada +
                                    "\nFavor não emitir esta nota em Contingência.\nEntre em Contato com o Suporte Técnico.", "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                result.Sucesso = false;
                                return result;
                            }
                            else
                            {
                                AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cstat + " - já emitida em : " + anoMesNfeDuplicada + xMotivo, rmNfSaidaDAO, Tran);
                                UteisForms.ArquivoLog(ArquivoNotasErroDuplicidade, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + retChave);
                                UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " já emitida em (AA/MM) : " + anoMesNfeDuplicada + " - " + retChave);
                            }
                        }
                        //nova consulta pela chave (pode ter uma nota cancelada)
                        UteisForms.ArquivoLog(ArquivoMensagem, "antes - ConsultaNotaDuplicata - resultado = false  Chave:" + retChave);

                        // Looks the existing key up in the database. A true result leads to
                        // refusal or an error record below. A false result lets the stored file
                        // for that key become this sale's XML.
                        var resultado = ConsultaNotaDuplicata(retChave, rmNfSaidaDAO, Tran);

                        UteisForms.ArquivoLog(ArquivoMensagem, "depois - ConsultaNotaDuplicata - resultado = false  Chave:" + retChave);
                        if (resultado == false)
                        {
                            // The file path follows the layout the XML files are saved under: the
                            // startup folder, XML_VENDAS\NFe, the company CNPJ, then the NFCe
                            // folder and "<key>-nfe.xml".
                            string arq = Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFCe\\" + retChave + "-nfe.xml";

                            if (Tipo == "C") //contingencia
                            {
                                AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cstat + " - " + xMotivo, rmNfSaidaDAO, Tran);
                                UteisForms.ArquivoLog(ArquivoNotasErroDuplicidade, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + retChave);
                                UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + retChave);
                            }
                            // When the duplicate key is not in the database, the existing note's
                            // XML file is taken as this sale's XML. With retChave set, execution
                            // falls out of the branch to the final block and records the note as
                            // 100.
                            XMLAutorizado = UteisForms.LerArquivoTXT(arq);
                        }
                        else
                        {
                            if (Tipo == "C") //contingencia
                            {
                                AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cstat + " - " + xMotivo, rmNfSaidaDAO, Tran);
                                UteisForms.ArquivoLog(ArquivoNotasErroDuplicidade, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + retChave);
                                UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + retChave + " já emitida anteriormente");
                            }
                            else
                            {
                                MessageBox.Show("Erro 539 - Numeração de Nota: " + rmNotaFiscal.numero_nota.ToString() + " já emitida anteriormente (Chave conta na base) \nFavor não emitir esta nota em Contingência.\nEntre em Contato com o Suporte Técnico.", "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                result.Sucesso = false;
                                return result;
                            }
                        }
                    }
                    else
                    {
                        // Any other rejection code. In contingency mode it is stored with status 2
                        // and the batch continues, and in interactive mode it is shown and Sucesso
                        // stays false.
                        String Msgcstat = "Erro na emissão da Nota ! \n" + cstat + " - " + xMotivo;
                        if (Tipo == "C") //contingencia
                        {
                            AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cstat + " - " + xMotivo, rmNfSaidaDAO, Tran);
                            UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + Msgcstat);
                            result.Sucesso = true;

                            return result;
                        }
                        else
                        {
                            MessageBox.Show(Msgcstat, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return result;
                        }
                    }
                }
                else
                {
                    // Authorized synchronously. The key and protocol come from the document
                    // section, and the XML is read back from the component.
                    retChave = retIni[1]["chDFe"];
                    retProtocolo = retIni[1]["nProt"];
                    XMLAutorizado = NFe.ObterXml(0);
                }
            }
            else //ASSINCRONO
            {
                // Asynchronous polling is limited to 3 minutes of elapsed server time. Only the
                // "lot processed but document not 100" case loops again, because every other path
                // breaks or returns.
                TimeSpan horainicio = UteisForms.HoraServidor();
                TimeSpan horaFim = UteisForms.HoraServidor() - horainicio;

                // Section 2 is where the per-document result is read when the send reply was not
                // 105. Section 1 is used as the fallback in the catch below.
                int qtd_campos = 2;//Indice do Vetor - 0 e 1
                int x = 0;

                // Any exception in the loop, including one thrown by AtualizarNfeErro2, is caught
                // below and returns Sucesso false with a message.
                try
                {                    
                    //Tenta buscar o 104 = 3 minutos
                    while (horaFim < TimeSpan.Parse("00:03:00"))
                    {
                        x = x + 1;
                        horaFim = UteisForms.HoraServidor() - horainicio;
                        UteisForms.ArquivoLog(ArquivoMensagem, "assincrono - apos 00:03:00 - NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " - " + retIni);

                        // Each pass reads the code from section 1 when the INI has more than one
                        // section, and from section 0 otherwise. On later passes this reads the
                        // receipt-query INI set at the end of the previous pass.
                        String varCStat = "";
                        if (retIni.SectionCount > 1)
                            varCStat = retIni[1]["CStat"];
                        else
                            varCStat = retIni[0]["CStat"];

                        UteisForms.ArquivoLog(ArquivoMensagem, "assincrono - cstat : " + varCStat);

                        // 105 means the lot is still being processed. After waiting 20 seconds,
                        // the receipt number (nRec) is used to ask for the result.
                        if (varCStat == "105")
                        {
                            UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " 105 - Lote em processamento");
                            Thread.Sleep(20000);
                            UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " 105 - Lote em processamento - apos 20segundos");

                            retNRecibo = retIni[1]["nRec"];
                            var auxConsulta = NFe.ConsultarRecibo(retNRecibo);

                            UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " consulta recibo: " + retNRecibo);

                            // retIni is replaced, so the next pass and the final block see the
                            // receipt-query reply, not the original send reply.
                            retIni = ACBrIniFile.Parse(auxConsulta.Resposta);

                            UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " retIni : " + retIni);

                            // If nothing better is found, 105 stays as the status. The final block
                            // then stores the receipt with status 105 and skips the XML, leaving
                            // the note for ConsultarReciboNFe.
                            _Status = "105";

                            //Sucesso - 104
                            if (retIni[0]["CStat"] == "104")
                            {
                                // Section 0 at 104 means the lot was processed. Section 1 then
                                // holds this document's own code, and 100 means authorized.
                                if (retIni[1]["cStat"] == "100")
                                {
                                    UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " retornou 100 ");

                                    retChave = retIni[1]["chDFe"];
                                    UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " apos consultar chave");

                                    // The authorized XML is read from the file saved under the NFe
                                    // folder for this key, not taken from the component.
                                    XMLAutorizado = UteisForms.LerArquivoTXT(Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\" + retChave + "-nfe.xml");
                                    retProtocolo = retIni[1]["nProt"];
                                    _Status = "100";

                                    break;
                                }
                                else
                                {
                                    // Lot processed but the document was not authorized. The loop
                                    // repeats until the 3-minute limit and then reaches the final
                                    // block with the receipt number set.
                                    UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " - nao entrou no 100 = " + retIni[0]["CStat"]);
                                }

                                UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " passou ");
                            }
                            else
                            {
                                // The lot is still pending. The user is told to retry later, and
                                // the loop stops with _Status "105", so the receipt is stored for
                                // a later query.
                                UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " - nao entrou no 104 = " + retIni[0]["CStat"]);

                                _Status = varCStat;
                                MessageBox.Show("Nota em Processamento na Sefaz \nTente transmitir mais tarde !", "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                break;
                            }
                        }
                        else
                        {
                            try
                            {
                                // If section 2 is missing, the indexer throws and the catch
                                // reports the code and reason from section 1 as a send error.
                                _Status = retIni[qtd_campos]["cStat"];
                            }
                            catch(Exception)
                            {
                                _Status = retIni[qtd_campos - 1]["CStat"];
                                String xMotivo = retIni[qtd_campos - 1]["XMotivo"];
                                MessageBox.Show("Erro na emissão da Nota ! \n" + _Status + " - " + xMotivo, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                return result;
                            }

                            if (retIni[qtd_campos]["cStat"] != "100")
                            {
                                String cStat = retIni[qtd_campos]["cStat"];
                                String xMotivo = retIni[qtd_campos]["xMotivo"];

                                // Asynchronous duplicate. Here the key is searched for after the
                                // phrase "na Chave de Acesso" instead of "e:".
                                if (retIni[qtd_campos]["cStat"] == "539")
                                {
                                    cst539 = true;

                                    retProtocolo = retIni[2]["nProt"];

                                    string looking_for = "na Chave de Acesso";
                                    int where = xMotivo.IndexOf(looking_for);

                                    UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : cstat 539 - antes  xMotivo.Length  = " + xMotivo.Length);
                                    UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirACBr : cstat 539 - antes  xMotivo = " + xMotivo);

                                    // The phrase is 18 characters long. For example, found at
                                    // position 40 in a 110-character reason, 110 > 60 passes,
                                    // diferenca is 52, and Substring(58, 52) takes the rest of the
                                    // text.
                                    if (xMotivo.Length > where + looking_for.Length + 2)
                                    {
                                        int diferenca = xMotivo.Length - (where + looking_for.Length);
                                        retChave = xMotivo.Substring(where + looking_for.Length, diferenca);
                                        retChave = UteisForms.SoNumeros(retChave); //pega o final da string
                                        // After filtering, the first 44 characters are the key.
                                        // Anything shorter becomes "" and is treated as no key.
                                        retChave = retChave.Length >= 44 ? retChave.Substring(0, 44) : "";
                                    }

                                    if (!UteisForms.IsNumeric(retChave))
                                    {
                                        UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " chave invalida:" + retChave + " - buscar:" + looking_for + " Motivo:" + xMotivo);
                                        retChave = "";
                                    }

                                    // The existing note's XML is loaded from its saved file. The
                                    // loop then ends, and the final block stores this key with
                                    // status 100.
                                    XMLAutorizado = UteisForms.LerArquivoTXT(Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\" + retChave + "-nfe.xml");
                                    break;
                                }
                                else if (retIni[qtd_campos]["cStat"] == "301")
                                {
                                    // Denied (301). The key, protocol and receipt come from
                                    // section 1 using the ChaveDFe, Protocolo and nRec names, and
                                    // the final block records status 301 because _Status was read
                                    // as "301" above.
                                    UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " CST 301 - DENEGADA");
                                    retChave = retIni[1]["ChaveDFe"];
                                    retProtocolo = retIni[1]["Protocolo"];
                                    retNRecibo = retIni[1]["nRec"];

                                    XMLAutorizado = UteisForms.LerArquivoTXT("");
                                    MessageBox.Show("Erro na emissão da Nota ! \n" + cStat + " - " + xMotivo, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);

                                    break;
                                }
                                else // outros status errados
                                {
                                    String Msgcstat = "Erro na emissão da Nota ! \n" + cStat + " - " + xMotivo;
                                    // Other rejection: contingency records error 2 and lets the
                                    // batch continue, and interactive mode shows it and returns
                                    // false.
                                    if (Tipo == "C") //contingencia
                                    {
                                        AtualizarNfeErro2(rmNotaFiscal.nf_saida_id, 2, cStat + " - " + xMotivo, rmNfSaidaDAO, Tran);
                                        UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + Msgcstat);
                                        result.Sucesso = true;

                                        return result;
                                    }
                                    else
                                    {
                                        MessageBox.Show(Msgcstat, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                        return result;
                                    }
                                }
                            }
                            else
                            {
                                // Authorized in the asynchronous reply. The XML comes from the
                                // component, and the key, protocol and receipt come from section
                                // 1.
                                XMLAutorizado = NFe.ObterXml(0);

                                retChave = retIni[1]["ChaveDFe"];
                                retProtocolo = retIni[1]["Protocolo"];
                                retNRecibo = retIni[1]["nRec"];
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    String msg = "Ocorreu um Erro durante a transmissão da nota !\n" + e.Message;
                    UteisForms.ArquivoLog(ArquivoMensagem, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " - EXCESSAO: " + e.Message);
                    MessageBox.Show(msg, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    result.Sucesso = false;
                    return result;
                }
            }
            
            // Results are only recorded when a numeric key was found or a receipt number exists.
            // The receipt alone is enough for the pending-105 case, where the key may be empty.
            if (UteisForms.IsNumeric(retChave) || retNRecibo != "")
            {
                // When the system emission type is "7", the stored XML is the signed outgoing one
                // instead of the authorized XML.
                if (POJOS.ConfiguracaoSistema.TipoEmissaoNFe == "7")
                {
                    XMLAutorizado = xmlenvio;
                }
                //verifica se é 100 ou 105
                string retorno2 = "100";
                // Only 301 and 105 are kept. Every other path reaching here, including 539 and
                // 100, is recorded as 100.
                if (_Status == "301")
                {
                    retorno2 = _Status;
                }
                else if (_Status == "105")
                {
                    retorno2 = _Status;
                }
                POJOS.ConfigFrenteCaixa.StatusSefazRetorno = Convert.ToInt32(retorno2);

                // The key is written for every outcome. It may be empty for a pending lot.
                atualizaChaveNfe(IdNotaFiscal, retChave, rmNfSaidaDAO, Tran);
                //SE NF MODELO 55 - ADICIONA A CHAVE NFE DA ENTRADA NA DEVOLUCAO
                if (rmNotaFiscal.modelo == "55")
                {
                    // For model 55, the key is also copied to the related entry note.
                    AtualizarChaveNfeEntrada(IdNotaFiscal, retChave, rmNfSaidaDAO, Tran);
                }

                // A pending (105) note has no authorized XML yet, so the stored XML is left as it
                // is.
                if (retorno2 != "105")
                {
                    atualizaXml(IdNotaFiscal, XMLAutorizado, rmNfSaidaDAO, Tran);
                }

                // Receipt, protocol and status are saved together, which is what
                // ConsultarReciboNFe needs to finish a 105 note later.
                gravaReciboProtocolo(IdNotaFiscal, retNRecibo, retProtocolo, Convert.ToInt32(retorno2), rmNfSaidaDAO, Tran);

                //grava Status da transmissão
                AtualizaStatusNf(IdNotaFiscal, rmNfSaidaDAO, Tran, Convert.ToInt32(retorno2));
                // Only a fresh model 65 authorization resets the emission date to the server date.
                // A duplicate keeps its original date.
                if (!cst539)
                {
                    if (rmNotaFiscal.modelo == "65")
                    {//atualiza data de emissão da nota apos transmissão
                        rmNotaFiscal.data_emissao = Convert.ToDateTime(UteisForms.DataServidor().ToString());
                        AtualizaDataEmissaoNF(rmNotaFiscal, rmNfSaidaDAO, Tran);
                    }
                }
                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirNfe : apos :atualizaChaveNfe");

                // In contingency mode, notes that were sent are also logged to their own file.
                if (Tipo == "C")
                {
                    UteisForms.ArquivoLog(ArquivoNotasEnviadas, "NFSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " " + retChave);
                }

                result.Sucesso = true;
            }
            else
            {
                // No key and no receipt: nothing is recorded, and the caller sees failure.
                result.Sucesso = false;
            }
            
            return result;
        }

        /// <summary>
        /// Finishes a note stored with status 105 by querying its receipt. Only a 104 lot with a
        /// 100 document yields a key, so when results are recorded here they are always recorded as
        /// 100. Any other reply shows a message and returns Sucesso false without changing the row.
        /// </summary>
        private RetornoEventArgs ConsultarReciboNFe(SqlTransaction Tran, NfSaidaDAO rmNfSaidaDAO, int IdNotaFiscal,
          String CPFCNPJ, String NomeCliente, String info_complementar, String Tipo, String numeroRecibo,
        String XmlEnvio)
        {
            String retChave = "";
            String retProtocolo = "";
            String retNRecibo = "";


            // Reset first, so a failed query leaves 0 instead of a previous note's status.
            POJOS.ConfigFrenteCaixa.StatusSefazRetorno = 0;


            NFe.LimparLista();
            String strINI = ToNFCeIni(Tran, rmNfSaidaDAO, IdNotaFiscal, CPFCNPJ, NomeCliente, info_complementar,
                                       Tipo);
            // The list is cleared again after ToNFCeIni, so only the XML that was sent, passed in
            // as XmlEnvio, is loaded into the component.
            NFe.LimparLista();
            NFe.CarregarXML(XmlEnvio);

            RetornoEventArgs result = new RetornoEventArgs()
            {
                Sucesso = false,
                Retorno = ""
            };
            try
            {
                // Without a receipt number there is nothing to query. This happens when the first
                // send never returned one.
                if (numeroRecibo == "")
                {
                    MessageBox.Show("Nota em Processamento não possui Numero do Recibo !", "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    result.Sucesso = false;
                    return result;
                }
                retNRecibo = numeroRecibo;
                // Section 0 of the reply holds the lot code and section 1 holds the document
                // result.
                var retIni = ACBrIniFile.Parse(NFe.ConsultarRecibo(retNRecibo).Resposta);

                // The default is pending. It becomes 100 only when the lot is processed (104) and
                // the document is authorized.
                String _Status = "105";
                if (retIni[0]["CStat"] == "104")
                {
                    if (retIni[1]["cStat"] == "100")
                    {
                        retChave = retIni[1]["chDFe"];

                        XMLAutorizado = UteisForms.LerArquivoTXT(Application.StartupPath + "\\XML_VENDAS\\NFe\\" + UteisEmpresa.Cnpj + "\\NFe\\" + retChave + "-nfe.xml");
                        // The authorized XML stored is the one carried in the reply's XML key.
                        XMLAutorizado = retIni[1]["XML"];

                        retProtocolo = retIni[1]["nProt"];
                        _Status = "100";
                    }
                    else
                    {
                        MessageBox.Show("Erro na emissão da Nota ! \n" + retIni[1]["cStat"] + " - " + retIni[1]["xMotivo"], "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
                else
                {
                    MessageBox.Show("Erro na emissão da Nota ! \n" + retIni[0]["CStat"] + " - " + retIni[0]["XMotivo"] + "\nTente transmitir novamente mais tarde !", "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }

                // retChave is set only in the authorized branch, so this block runs only for
                // status 100.
                if (UteisForms.IsNumeric(retChave))
                {
                    //verifica se é 100 ou 105
                    string retorno2 = "100";
                    if (_Status == "301")
                    {
                        retorno2 = _Status;
                    }
                    else if (_Status == "105")
                    {
                        retorno2 = _Status;
                    }
                    POJOS.ConfigFrenteCaixa.StatusSefazRetorno = Convert.ToInt32(retorno2);
                    atualizaChaveNfe(IdNotaFiscal, retChave, rmNfSaidaDAO, Tran);
                    // Unlike the send path, the entry-note key is updated here for any model.
                    AtualizarChaveNfeEntrada(IdNotaFiscal, retChave, rmNfSaidaDAO, Tran);
                    atualizaXml(IdNotaFiscal, XMLAutorizado, rmNfSaidaDAO, Tran);
                    gravaReciboProtocolo(IdNotaFiscal, retNRecibo, retProtocolo, Convert.ToInt32(retorno2), rmNfSaidaDAO, Tran);

                    //grava Status da transmissão
                    AtualizaStatusNf(IdNotaFiscal, rmNfSaidaDAO, Tran, Convert.ToInt32(retorno2));

                    // Sucesso is set last. An exception in any database write above skips it and
                    // leaves false through the catch.
                    result.Sucesso = true;
                }
                else
                {
                    result.Sucesso = false;
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown. The caller only sees Sucesso false, and any
                // writes already made are still in the caller's transaction.
                MessageBox.Show("Ocorreu um Erro durante a transmissão da nota !\n" + e.Message, "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return result;
            }
            return result;
        }

        /// <summary>
        /// Stores a rejection code and text for the note through the DAO within the caller's
        /// transaction. On failure it logs the error and, in contingency transmission, also calls
        /// the six-argument AtualizarNfeErro2 overload with status 2 and the exception text. It
        /// then rethrows, so the caller's error handling still runs.
        /// </summary>
        private static void AtualizarNfeErro2(int IdNotaFiscal, int StatusSefaz, string observacao, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarNfeErro(IdNotaFiscal, StatusSefaz, observacao, Tran);
            }
            catch (Exception e)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "AtualizarNfeErro2: " + IdNotaFiscal.ToString() + " ERRO: Exception : " + e.Message);

                // TipoTransmissao is a static field. Only in contingency mode ("C") is the extra
                // error record written before rethrowing.
                if (TipoTransmissao == "C")
                {
                    AtualizarNfeErro2(IdNotaFiscal, 2, e.Message, "", rmNfSaidaDAO, Tran);
                }

                // Rethrowing means a failed error record stops VendaNFCe_ACBr. On the synchronous
                // path it propagates out, and on the asynchronous path the outer catch turns it
                // into a message and Sucesso false.
                throw e;
            }
        }
    }

}
