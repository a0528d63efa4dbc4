/*
 * Builds the INI text that the ACBr library turns into a CF-e sale, and holds the helpers that
 * load and save the related note data. ToCFeIni loads the note header into the static rmNotaFiscal
 * through DadosNotaFiscal, then writes sections for the issuer, the customer, one product with its
 * ICMS, PIS and COFINS sections per item, one section per payment, and the extra information.
 * DadosDestinatario, caregaDocumentosReferenciados, DadosNotaFiscal and buscaDadosCartao fill
 * shared fields that DadosDoDestinatario and ToCFeIni read later, so each loader must run before
 * the code that reads its field. DadosDoDestinatario and AutXml write into the _vendaIni field.
 * The small DAO wrappers log each failure to ArquivoMensagem, and most of them rethrow it.
 */
using ACBrLib.Core;
using ACBrLib.Core.NFe;
using ACBrLib.NFe;
using DAO;
using DB;
using System;
using System.Data.SqlClient;
using UTEIS;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        #region cfeXml
        /// <summary>
        /// Returns the finished INI as a string. The note header is loaded first because the
        /// payment loop reads rmNotaFiscal when it logs a mismatch. Items and payments are each
        /// read through their own connection. Customer document and name are written only when they
        /// are non-empty.
        /// </summary>
        private string ToCFeIni(int IdNotaFiscal, string CPFCNPJ, string NomeCliente, string info_complementar, NfSaidaDAO rmNfSaidaDAO)
        {
            ACBrIniFile iniVenda = new ACBrIniFile();

            // The cash register number comes from the terminal configuration, and the issuer data
            // comes from the UteisEmpresa settings. IM is always written as empty.
            iniVenda["Identificacao"]["numeroCaixa"] = POJOS.ConfigFrenteCaixa.IdTerminal.ToString();
            iniVenda["Emitente"]["CNPJ"] = UteisEmpresa.Cnpj;
            iniVenda["Emitente"]["IE"] = UteisEmpresa.Ie;
            iniVenda["Emitente"]["IM"] = "";

            if (!string.IsNullOrEmpty(CPFCNPJ))
            {
                iniVenda["Destinatario"]["CNPJCPF"] = CPFCNPJ;
            }

            if (!string.IsNullOrEmpty(NomeCliente))
            {
                iniVenda["Destinatario"]["xNome"] = NomeCliente;
            }
            decimal vDesc = 0;
            UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDoItem");
            // This must run before the payment loop, because the mismatch log there reads
            // rmNotaFiscal.
            DadosNotaFiscal(IdNotaFiscal, rmNfSaidaDAO, null);

            int cont = 0;
            // Items are ordered by numero_item, so Produto001, Produto002 and so on follow the
            // item order stored on the note. cont counts the items and numbers the sections.
            using (SqlConnection Conn = new ConexaoSql().Open())
                foreach (POJOS.NfSaidaItens rm in new NfSaidaItensDAO(Conn).TodosRegistros(" WHERE NS.nf_saida_id = " + IdNotaFiscal.ToString() + " ORDER BY NS.numero_item "))
                {
                    // codEAN is the value actually sent. It stays empty unless the code passes
                    // both the length rules below and the check-digit test.
                    string codEAN = "";
                    string CodEAN1 = "";

                    bool valida = true;

                    // A 13-character EAN is used as it stands. A code of 14 or more characters
                    // that starts with "0" has its first character removed and the next 13 kept,
                    // so "07891234567895" becomes "7891234567895". A longer code that does not
                    // start with "0" is rejected. Shorter codes keep CodEAN1 empty. rm.EAN must
                    // not be null, since Length is read directly.
                    if (rm.EAN.Length == 13)
                    {
                        CodEAN1 = rm.EAN;

                    }
                    if (rm.EAN.Length >= 14)
                    {

                        if (rm.EAN.Substring(0, 1) == "0")
                        {
                            CodEAN1 = rm.EAN.Substring(1, 13);
                        }
                        else
                        {
                            CodEAN1 = rm.EAN;
                            valida = false;
                        }
                    }



                    // A rejected code, or one that fails UteisNfe.verificaDigito, leaves cEAN
                    // empty in the INI.
                    if (valida == false)
                    {
                        codEAN = "";
                    }
                    else if (UteisNfe.verificaDigito(CodEAN1) == true)
                    {
                        codEAN = CodEAN1;
                    }

                    // The "000" format pads the 1-based item number to at least three digits. The
                    // first item gets "Produto001" and the twelfth gets "ICMS012". Item 1000 would
                    // become "Produto1000".
                    string Produto = string.Format("Produto{0:000}", (cont + 1));
                    string ICMS = string.Format("ICMS{0:000}", (cont + 1));
                    string PIS = string.Format("PIS{0:000}", (cont + 1));
                    string COFINS = string.Format("COFINS{0:000}", (cont + 1));

                    iniVenda[Produto]["cProd"] = rm.produto_id.ToString();
                    iniVenda[Produto]["xProd"] = rm.NomeProduto;
                    // "N4" gives four decimals with the current culture's separators, for example
                    // 2.5 becomes "2.5000" under en-US. The unit price uses "0.00" instead.
                    // Discount and other charges use "N2".
                    iniVenda[Produto]["qCom"] = rm.quantidade.ToString("N4");
                    iniVenda[Produto]["vUnCom"] = rm.preco_venda.ToString("0.00");
                    iniVenda[Produto]["cEAN"] = codEAN;
                    iniVenda[Produto]["uCom"] = rm.Unidade;
                    iniVenda[Produto]["NCM"] = rm.Ncm;
                    iniVenda[Produto]["CFOP"] = rm.cfop;
                    iniVenda[Produto]["Combustivel"] = "0";
                    iniVenda[Produto]["indRegra"] = "A";
                    iniVenda[Produto]["vDesc"] = rm.valor_desconto.ToString("N2");
                    iniVenda[Produto]["vOutro"] = rm.valor_despesas.ToString("N2");
                    iniVenda[Produto]["vItem12741"] = "0";

                    // ICMS origin is fixed at "0" for every item.
                    iniVenda[ICMS]["Origem"] = "0";



                    // RetornaCRT is called for each item. When it returns "3", the item gets ICMS
                    // CST values with rates and amounts. Any other value gives CSOSN codes and
                    // only the PIS and COFINS CST.
                    if (RetornaCRT() == "3")
                    {

                        // The stored three-digit cst is mapped to a two-digit CST. "020" becomes
                        // "20", and "040", "041" and "060" become "40", "41" and "60". Any other
                        // value falls through to "00". PIS and COFINS always use cst_pis_cofins
                        // with their own rate and amount.
                        if (rm.cst == "020")
                        {
                            iniVenda[ICMS]["CST"] = "20";
                            // This applies the reduction percentage to the rate and writes the
                            // result without rounding. For example, a rate of 18 with a reduction
                            // of 33.33 gives 18 - 18*33.33/100 = 12.0006.
                            decimal AliquolaRed = (rm.aliquota_icms_debito - (rm.aliquota_icms_debito * rm.reducao_base_caulculo) / 100);
                            iniVenda[ICMS]["pICMS"] = AliquolaRed.ToString();
                            iniVenda[ICMS]["vICMS"] = rm.valor_icms.ToString();
                            iniVenda[PIS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[PIS]["pPIS"] = rm.aliquota_pis.ToString();
                            iniVenda[PIS]["vPIS"] = rm.valor_pis.ToString();
                            iniVenda[COFINS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[COFINS]["pCOFINS"] = rm.aliquota_cofins.ToString();
                            iniVenda[COFINS]["vCOFINS"] = rm.valor_cofins.ToString();
                        }
                        else if (rm.cst == "040")
                        {
                            iniVenda[ICMS]["CST"] = "40";
                            iniVenda[ICMS]["pICMS"] = rm.aliquota_icms_debito.ToString();
                            iniVenda[ICMS]["vICMS"] = rm.valor_icms.ToString();
                            iniVenda[PIS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[PIS]["pPIS"] = rm.aliquota_pis.ToString();
                            iniVenda[PIS]["vPIS"] = rm.valor_pis.ToString();
                            iniVenda[COFINS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[COFINS]["pCOFINS"] = rm.aliquota_cofins.ToString();
                            iniVenda[COFINS]["vCOFINS"] = rm.valor_cofins.ToString();
                        }
                        else if (rm.cst == "041")
                        {
                            iniVenda[ICMS]["CST"] = "41";
                            iniVenda[ICMS]["pICMS"] = rm.aliquota_icms_debito.ToString();
                            iniVenda[ICMS]["vICMS"] = rm.valor_icms.ToString();
                            iniVenda[PIS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[PIS]["pPIS"] = rm.aliquota_pis.ToString();
                            iniVenda[PIS]["vPIS"] = rm.valor_pis.ToString();
                            iniVenda[COFINS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[COFINS]["pCOFINS"] = rm.aliquota_cofins.ToString();
                            iniVenda[COFINS]["vCOFINS"] = rm.valor_cofins.ToString();
                        }
                        else if (rm.cst == "060")
                        {
                            iniVenda[ICMS]["CST"] = "60";
                            iniVenda[ICMS]["pICMS"] = rm.aliquota_icms_debito.ToString();
                            iniVenda[ICMS]["vICMS"] = rm.valor_icms.ToString();
                            iniVenda[PIS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[PIS]["pPIS"] = rm.aliquota_pis.ToString();
                            iniVenda[PIS]["vPIS"] = rm.valor_pis.ToString();
                            iniVenda[COFINS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[COFINS]["pCOFINS"] = rm.aliquota_cofins.ToString();
                            iniVenda[COFINS]["vCOFINS"] = rm.valor_cofins.ToString();
                        }
                        else
                        {
                            iniVenda[ICMS]["CST"] = "00";
                            iniVenda[ICMS]["pICMS"] = rm.aliquota_icms_debito.ToString();
                            iniVenda[ICMS]["vICMS"] = rm.valor_icms.ToString();
                            iniVenda[PIS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[PIS]["pPIS"] = rm.aliquota_pis.ToString();
                            iniVenda[PIS]["vPIS"] = rm.valor_pis.ToString();
                            iniVenda[COFINS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[COFINS]["pCOFINS"] = rm.aliquota_cofins.ToString();
                            iniVenda[COFINS]["vCOFINS"] = rm.valor_cofins.ToString();
                        }

                    }
                    else
                    {
                        // "040" and "041" both map to CSOSN "300", "060" maps to "500", and every
                        // other cst maps to "102". No ICMS rate or amount is written in this
                        // branch.
                        if (rm.cst == "040" || rm.cst == "041")
                        {
                            iniVenda[ICMS]["CSOSN"] = "300";
                            iniVenda[PIS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[COFINS]["CST"] = rm.cst_pis_cofins;
                        }
                        else if (rm.cst == "060")
                        {
                            iniVenda[ICMS]["CSOSN"] = "500";
                            iniVenda[PIS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[COFINS]["CST"] = rm.cst_pis_cofins;
                        }
                        else
                        {
                            iniVenda[ICMS]["CSOSN"] = "102";
                            iniVenda[PIS]["CST"] = rm.cst_pis_cofins;
                            iniVenda[COFINS]["CST"] = rm.cst_pis_cofins;
                        }
                    }
                    cont++;
                }
        

            iniVenda["Total"]["vCFeLei12741"] = vDesc.ToString("N2");

            ConexaoSql oCon = new ConexaoSql();
            // cont is reset so the payment sections start again at Pagto001.
            cont = 0;
            using (SqlConnection Conn = oCon.Open())
                foreach (POJOS.NfSaidaPagamento rm in new NfSaidaPagamentoDAO(Conn).TodosRegistros(" WHERE E.nf_saida_id = " + IdNotaFiscal.ToString(), null))
                {
                    // The stored forma_pagamento_id is mapped to a two-digit cMP code. Ids 1, 7,
                    // 4, 5 and 9 give "01" to "05" in that order. Ids 10 and 11 keep their own
                    // number. Any other id gives "99".
                    string FormaPagto = "01";
                    string Pagto = string.Format("Pagto{0:000}", (cont + 1));

                    if (rm.forma_pagamento_id == 1)
                    {
                        FormaPagto = "01";
                    }
                    else if (rm.forma_pagamento_id == 7)
                    {
                        FormaPagto = "02";
                    }
                    else if (rm.forma_pagamento_id == 4)
                    {
                        FormaPagto = "03";
                    }
                    else if (rm.forma_pagamento_id == 5)
                    {
                        FormaPagto = "04";
                    }
                    else if (rm.forma_pagamento_id == 9)
                    {
                        FormaPagto = "05";
                    }
                    else if (rm.forma_pagamento_id == 10)
                    {
                        FormaPagto = "10";
                    }
                    else if (rm.forma_pagamento_id == 11)
                    {
                        FormaPagto = "11";
                    }
                    else
                    {
                        FormaPagto = "99";
                    }


                    decimal vMP = rm.valor;

                    // Only the first payment is adjusted. CompararValorNfPagamentos returns a
                    // difference that is subtracted from it, and the result is passed to
                    // ArredonaDecimal with 2. For example, a payment of 50.00 with a difference of
                    // 0.01 is sent as 49.99. A nonzero difference is also logged to
                    // ArquivoNotasErro together with the note's values.
                    if (cont == 0)
                    {
                        decimal dif = CompararValorNfPagamentos(IdNotaFiscal);

                        if (dif != 0)
                        {
                            UteisForms.ArquivoLog(ArquivoNotasErro, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " erro troco : valor nf:" + rmNotaFiscal.valor_nf.ToString() + " - troco: " + rm.Troco.ToString() + "  - dif. :" + dif.ToString());
                        }

                        vMP = UteisForms.ArredonaDecimal(vMP - dif, 2);
                    }

                    iniVenda[Pagto]["cMP"] = FormaPagto;
                    iniVenda[Pagto]["vMP"] = vMP.ToString("0.00");

                    // cAdmC is added only for companies in state "CE", and only for payments
                    // mapped to "03" or "04".
                    if(UteisEmpresa.Estado == "CE")
                    {
                        if (FormaPagto == "03" || FormaPagto == "04")
                        {
                            
                            iniVenda[Pagto]["cAdmC"] = rm.codigo_adm_mfe_sat;
                        }
                    }
                    

                    cont++;
                }

            // info_complementar is written even when it is empty or null.
            iniVenda["DadosAdicionais"]["infCpl"] = info_complementar;

            return iniVenda.ToString();
        }
        #endregion
        #region xmlGerado
        /// <summary>
        /// Saves the XML for the note inside the caller's transaction. A failure is logged and
        /// rethrown, so the caller decides whether to roll back.
        /// </summary>
        private static void atualizaXMLEnvio(int IdNotaFiscal, string XML, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarXMLEnvio(IdNotaFiscal, XML, Tran);
            }
            catch (Exception er)
            {
                UteisForms.ArquivoLog(ArquivoMensagem,"gerNFSaida : atualizaXMLEnvio   " + er.Message);
                throw er;
            }
            finally
            {

            }
        }
        #endregion

        #region DadosDestinatario

        /// <summary>
        /// Loads the person into the static rmDestinatario, which DadosDoDestinatario reads. A
        /// failure shows a message box, is logged, and is then rethrown.
        /// </summary>
        private static void DadosDestinatario(int CodPessoa)
        {
            try
            {
                ConexaoSql oCon = new ConexaoSql();

                using (SqlConnection Conn = oCon.Open())
                    rmDestinatario = new DAO.PessoaDAO(Conn).LocalizarRegistro(CodPessoa);

                oCon.Close();
            }
            catch (Exception _erro)
            {
                System.Windows.Forms.MessageBox.Show(" Erro :: " + _erro.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosDestinatario : " + _erro.Message);
                throw;
            }
        }


        /// <summary>
        /// Loads the referenced documents into rmDocumentoReferenciado. Unlike DadosDestinatario, a
        /// failure here is shown and logged but not rethrown, so the field keeps whatever it held
        /// before.
        /// </summary>
        private static void caregaDocumentosReferenciados(int IdNotaFiscal)
        {
            try
            {
                ConexaoSql oCon = new ConexaoSql();

                using (SqlConnection Conn = oCon.Open())
                    rmDocumentoReferenciado = new NfSaidaDocumentosReferenciadosDAO(Conn).LocalizarRegistro(IdNotaFiscal);

                oCon.Close();
            }
            catch (Exception _erro)
            {
                System.Windows.Forms.MessageBox.Show(" Erro :: " + _erro.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "caregaDocumentosReferenciados : " + _erro.Message);
            }
        }
        /// <summary>
        /// Fills the Destinatario section of _vendaIni from rmDestinatario and rmNotaFiscal. Both
        /// must be loaded first, because their fields are read without null checks.
        /// </summary>
        private void DadosDoDestinatario()
        {
            string ind_IE_Destinatario = "";
            string Cgc = "";
            string RazaoSocial = "";
            string _NrIE = "";
                      
            Cgc = rmDestinatario.DocumentoPessoa.cpfCnpj;
            // A CPF of eleven zeros is sent as an empty document.
            if (Cgc == "00000000000")
            {
                Cgc = "";
            }
            // When the IE is "ISENTO", _NrIE stays empty, so no IE number is carried forward.
            if (rmDestinatario.DocumentoPessoa.ie != "ISENTO")
            {
                _NrIE = rmDestinatario.DocumentoPessoa.ie;
            }

            if (rmDestinatario.DocumentoPessoa.cpfCnpj.Length >= 14 )
            {
                ind_IE_Destinatario = "1";
            }
    

            // The final indicator depends only on the IE text. An empty IE gives "9", any other
            // value gives "1", and "ISENTO" is then switched to "9" below. For example, IE
            // "123456" ends as "1" with IE written, while "ISENTO" ends as "9" with no IE entry.
            if (rmDestinatario.DocumentoPessoa.ie == "")
            {
                ind_IE_Destinatario = "9";
            }else
            {
                ind_IE_Destinatario = "1";
            }

            string strEstrangeiro = "";

            // When the note's state is "EX", the fixed idEstrangeiro value is used and CNPJCPF is
            // not written.
            if (rmNotaFiscal.Estado == "EX")
            {
                strEstrangeiro = "00001-001";
            }
            
            if (rmDestinatario.DocumentoPessoa.ie == "ISENTO")
            { 
                ind_IE_Destinatario = "9"; //Não Contribuinte, que pode ou não possuir Inscrição Estadual no Cadastro de Contribuintes do ICMS 
            }

            // The real company name, with special characters removed, is used only when
            // NFEAMBIENTE is "1". Any other setting replaces the name with the fixed homologation
            // text.
            if (UteisEmpresa.NFEAMBIENTE == "1")
            {
                RazaoSocial = UteisForms.removeCaracteresEspeciais(rmDestinatario.razao_social);
            }
            else
            {
                RazaoSocial = "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
            }

            if (strEstrangeiro != "")
            {
                _vendaIni["Destinatario"]["idEstrangeiro"] = strEstrangeiro;
            }
            else
            {
                _vendaIni["Destinatario"]["idEstrangeiro"] = strEstrangeiro;
                _vendaIni["Destinatario"]["CNPJCPF"] = Cgc;
            }





            _vendaIni["Destinatario"]["indIEDest"] = ind_IE_Destinatario;
            _vendaIni["Destinatario"]["xNome"] = RazaoSocial;
            // The IE entry is written only for indicator "1".
            if (ind_IE_Destinatario == "1")
            {
                _vendaIni["Destinatario"]["IE"] = _NrIE;
            }
            _vendaIni["Destinatario"]["ISUF"] = "";
            _vendaIni["Destinatario"]["Email"] = "";
            // Text address fields go through removeCaracteresEspeciais. Number, IBGE code, state,
            // CEP and the country fields are copied as stored.
            _vendaIni["Destinatario"]["xLgr"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.logradouro);
            _vendaIni["Destinatario"]["nro"] = rmDestinatario.EnderecoPessoa.numero;
            _vendaIni["Destinatario"]["xCpl"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.complemento);
            _vendaIni["Destinatario"]["xBairro"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.bairro);
            _vendaIni["Destinatario"]["cMun"] = rmDestinatario.EnderecoPessoa.codibge;
            _vendaIni["Destinatario"]["xMun"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.EnderecoPessoa.Cidade);
            _vendaIni["Destinatario"]["UF"] = rmDestinatario.EnderecoPessoa.Estado;
            _vendaIni["Destinatario"]["CEP"] = rmDestinatario.EnderecoPessoa.cep;
            _vendaIni["Destinatario"]["cPais"] = rmDestinatario.EnderecoPessoa.codigo_pais.ToString();
            _vendaIni["Destinatario"]["xPais"] = rmDestinatario.EnderecoPessoa.nome_pais.ToString();
            _vendaIni["Destinatario"]["Fone"] = UteisForms.removeCaracteresEspeciais(rmDestinatario.ContatoPessoa.telefone_celular);

        }
        #endregion
        /// <summary>
        /// Adds the authorized-CNPJ sections to _vendaIni. Slot 001 holds the accounting firm and
        /// slots 002 to 004 hold the company's three configured CNPJs. Each slot is tied to its own
        /// field, so an empty cnpj_autorizado1 leaves autXML002 out while autXML003 can still be
        /// written.
        /// </summary>
        private void AutXml()
        {
            string CnpjCont = LocalizarEmpresaContabilidade();
            if (CnpjCont != "" && CnpjCont != "0") // sem contabilidade cadastrada, nenhum CNPJ autorizado
            {

                _vendaIni["autXML001"]["CNPJ"] = CnpjCont;
            }
            // Company data is loaded again here through CarregaDadosEmpresa, using the current
            // IdEmpresa.
            POJOS.Empresa rm = CarregaDadosEmpresa(UteisEmpresa.IdEmpresa.ToString());

            if (rm.cnpj_autorizado1 != "")
            {

                _vendaIni["autXML002"]["CNPJ"] = rm.cnpj_autorizado1;
            }
            if (rm.cnpj_autorizado2 != "")
            {
                _vendaIni["autXML003"]["CNPJ"] = rm.cnpj_autorizado2;
            }
            if (rm.cnpj_autorizado3 != "")
            {
                _vendaIni["autXML004"]["CNPJ"] = rm.cnpj_autorizado3;
            }

        }


        /// <summary>
        /// Saves the access key inside the caller's transaction. A failure is logged and rethrown.
        /// </summary>
        private static void atualizaChaveNfe(int IdNotaFiscal, string ChaveNfe, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarChaveNfe(IdNotaFiscal, ChaveNfe, Tran);
            }
            catch (Exception er)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : atualizaChaveNfe    " + er.Message);
                throw er;
            }
            finally
            {

            }
        }
        /// <summary>
        /// Saves the key through the entry-note update on the same DAO, within the caller's
        /// transaction. A failure is logged and rethrown.
        /// </summary>
        private static void AtualizarChaveNfeEntrada(int IdNotaFiscal, string ChaveNfe, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarChaveNfeEntrada(IdNotaFiscal, ChaveNfe, Tran);
            }
            catch (Exception er)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : atualizaChaveNfe    " + er.Message);
                throw er;
            }
            finally
            {

            }
        }



        /// <summary>
        /// Calls the DAO to clear the observation for this note within the caller's transaction. A
        /// failure is logged and rethrown.
        /// </summary>
        private static void LimpaObservacaoModelo65(int IdNotaFiscal, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.LimpaObservacaoModelo65(IdNotaFiscal, Tran);
            }
            catch (Exception er)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : LimpaObservacaoModelo65 " + er.Message);
                throw er;
            }
            finally
            {

            }
        }
        /// <summary>
        /// Saves the returned XML within the caller's transaction. A failure is logged and
        /// rethrown.
        /// </summary>
        private static void atualizaXml(int IdNotaFiscal, string Xml, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarXml(IdNotaFiscal, Xml, Tran);
            }
            catch (Exception er)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : atualizaChaveNfe    " + er.Message);
                throw er;
            }
            finally
            {

            }
        }

        /// <summary>
        /// The status passed to the DAO is always "F". Only the SEFAZ status code varies between
        /// calls.
        /// </summary>
        private static void AtualizaStatusNf(int IdNotaFiscal, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran, int StatusSefaz)
        {
            try
            {
                rmNfSaidaDAO.AtualizaStatusNf(IdNotaFiscal, "F", StatusSefaz, Tran);
            }
            catch (Exception er)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : AtualizaStatusNf " + er.Message);
                throw er;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Saves the receipt, protocol and SEFAZ status in a single DAO call within the caller's
        /// transaction. A failure is logged and rethrown.
        /// </summary>
        private static void gravaReciboProtocolo(int IdNotaFiscal, string Recibo, string Protocolo, int StatusSefaz, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                
                rmNfSaidaDAO.AtualizarNfeAutorizada(IdNotaFiscal, Recibo, Protocolo, StatusSefaz, Tran);
            }
            catch (Exception er)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : gravaReciboProtocolo " + er.Message);
                throw er;
            }
            finally
            {

            }

        }

        /// <summary>
        /// Saves the SEFAZ status and observation within the caller's transaction. A failure is
        /// logged with the note id and rethrown.
        /// </summary>
        private static void AtualizarNfeErro2(int IdNotaFiscal, int StatusSefaz, string observacao, string XML,NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizarNfeErro(IdNotaFiscal, StatusSefaz, observacao, Tran);
            }
            catch (Exception er)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "AtualizarNfeErro2: " + IdNotaFiscal.ToString() + " ERRO: Exception : " + er.Message);
                throw er;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Loads the note header into the static rmNotaFiscal. ToCFeIni, DadosDoDestinatario and
        /// the payment-mismatch log all read this field. The Tran argument is not used for the
        /// read, which runs on its own connection. A failure is logged and rethrown.
        /// </summary>
        private static void DadosNotaFiscal(int IdNotaFiscal, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosNotaFiscal");
                ConexaoSql oCon = new ConexaoSql();

                using (SqlConnection Conn = oCon.Open())
                {
                    rmNotaFiscal = new NfSaidaDAO(Conn).LocalizarRegistro(IdNotaFiscal);
                }
                oCon.Close();

            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : DadosNotaFiscal " + erro.Message);
                throw;
            }
            finally
            {

            }
        }

        
        /// <summary>
        /// Returns the product's codigo_anp. When the product is not found, or when any error
        /// occurs, it returns an empty string. Errors are logged and not rethrown.
        /// </summary>
        private static string GetCodAnp(int IdProduto)
        {
            string retorno = "";
            try
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDestinatario");
                ConexaoSql oCon = new ConexaoSql();

                using (SqlConnection Conn = oCon.Open())
                {
                    POJOS.Produto rmProd = new POJOS.Produto();

                    // The lookup is by produto_id and is limited to the current company.
                    rmProd = new ProdutoDAO(Conn).LocalizarRegistro(IdProduto.ToString(), "produto_id", null, UteisEmpresa.IdEmpresa, false);

                    if (rmProd != null)
                    {
                        retorno = rmProd.codigo_anp;
                    }
                    else
                    {
                        retorno = "";
                    }

                }

                oCon.Close();
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : DadosDestinatario " + erro.Message);
            }
            finally
            {

            }

            return retorno;
        }

        /// <summary>
        /// Loads card data for this note and payment form into rmDadosCartao. Any failure sets the
        /// field to null silently, so readers must handle null.
        /// </summary>
        private void buscaDadosCartao(int IdNfSaida, int IdFormaPagamento)
        {
            try
            {
                ConexaoSql oCon = new ConexaoSql();

                using (SqlConnection Conn = oCon.Open())
                    rmDadosCartao = new VendaCartaoDAO(Conn).DadosCartao(IdNfSaida, IdFormaPagamento);

                oCon.Close();
            }
            catch (Exception) { rmDadosCartao = null; }
        }


        /// <summary>
        /// Returns the ANP description for the code. An error is logged and gives an empty string
        /// instead of an exception.
        /// </summary>
        private static string GetDescricaoAnp(string CodAnp)
        {
            string retorno = "";
            try
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : Inicio :DadosDestinatario");
                ConexaoSql oCon = new ConexaoSql();

                using (SqlConnection Conn = oCon.Open())
                {
                    retorno = new ProdutoDAO(Conn).DescricaoAnp(CodAnp);
                }

                oCon.Close();
            }
            catch (Exception erro)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : DadosDestinatario " + erro.Message);
            }
            finally
            {

            }

            return retorno;
        }

        /// <summary>
        /// Saves the note's emission date within the caller's transaction. Unlike the other
        /// wrappers, a failure here is only logged, so the caller continues as if it had succeeded.
        /// </summary>
        private static void AtualizaDataEmissaoNF(POJOS.NfSaida rm, NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                rmNfSaidaDAO.AtualizaDataEmissao(rm, Tran);
            }
            catch (Exception er)
            {
                UteisForms.ArquivoLog(ArquivoMensagem, "gerNFSaida : AtualizaDataEmissao " + er.Message);
            }
            finally
            {
                
            }
        }

        /// <summary>
        /// Returns the CNPJ of the registered accounting firm, or an empty string when none is
        /// found. Errors propagate to the caller, so AutXml fails along with this lookup.
        /// </summary>
        private string LocalizarEmpresaContabilidade()
        {
            string retorno = "";
            try
            {
                POJOS.EmpresaContabilidade rm = UteisForms.LocalizarEmpresaContabilidade();

                if (rm != null)
                {
                    retorno = rm.cnpj_empresa_contabilidade;
                }

            }
            catch (Exception erro)
            {

                throw erro;
            }
            return retorno;

        }


    }
}
