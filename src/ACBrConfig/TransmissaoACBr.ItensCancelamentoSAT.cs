/*
 * Fills the per-item sections of the sale INI held in _vendaIni from an invoice's item rows, and
 * cancels a SAT coupon through the ACBr SAT library. DadosDoItem reads one invoice's items in
 * item-number order. For each item it writes product, ICMS, PIS, COFINS and IPI sections, plus
 * fuel and interstate-sharing sections when they apply, each named with a three-digit sequence
 * suffix. RetornaCRT picks the tax branch: "3" writes CST codes with real PIS/COFINS values, and
 * any other result writes CSOSN codes with zeroed PIS, COFINS and IPI. rmNotaFiscal must already
 * be loaded, and the instance fields vBaseICMSSimples, vTotalValorICMSDeson, MostrarFCP1,
 * MostrarFCP2 and PartilhaICMS keep their values after the call. CancelaSAT_ACBr initializes the
 * SAT library, sends the cancellation file, checks the return code, prints the cancellation
 * extract and de-initializes in a finally block.
 */
using DAO;
using DB;
using POJOS;
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using UTEIS;
using ACBrLib.Sat;
using ACBrLib.Core;
using System.Windows.Forms.VisualStyles;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        /* Este Método DadosDoItem alimenta o arquivo INI da venda com as informações dos itens.
         * */
        private void DadosDoItem(int IdNotaFiscal)
        {
            // i counts the items written so far and gives every section its 1-based suffix, so the
            // first row read gets "Produto001", "ICMS001" and so on, whatever its numero_item
            // value is.
            int i = 0;
            // vBaseICMSSimples is zeroed because the CSOSN 101 branch adds each item's base to it.
            // vTotalValorICMSDeson is not reset here, so its sum carries on from whatever value it
            // already held.
            vBaseICMSSimples = 0;

            // The using block disposes the connection when the loop ends or when any step inside
            // it throws.
            using (SqlConnection conn = new ConexaoSql().Open())
            {
                NfSaidaItensDAO itensDAO = new NfSaidaItensDAO(conn);

                // The filter is built by concatenating an int, so only digits reach the SQL text.
                // Ordering by numero_item gives the lowest item number the 001 suffix. An invoice
                // with no items writes no sections.
                foreach (NfSaidaItens rmItens in itensDAO.TodosRegistros(" WHERE NS.nf_saida_id = " + IdNotaFiscal.ToString() + " ORDER BY NS.numero_item "))
                {
                    string cEAN = "";
                    // An EAN that fails GTIN validation is treated as empty, and an empty value
                    // becomes "SEM GTIN". That value is used for both cEAN and cEANTrib.
                    if (UteisNfe.ValidadaGTIN(rmItens.EAN))
                        cEAN = rmItens.EAN;
                    else
                        cEAN = "";
                    if (cEAN == "")
                        cEAN = "SEM GTIN";
                    // The {0:000} format pads the counter to three digits: i = 0 gives "001" and i
                    // = 11 gives "012". From the 1000th item on, the suffix has four digits.
                    string strProduto = "Produto" + string.Format("{0:000}", i + 1);
                    string strICMS = "ICMS" + string.Format("{0:000}", i + 1);
                    string strPIS = "PIS" + string.Format("{0:000}", i + 1);
                    string strCOFINS = "COFINS" + string.Format("{0:000}", i + 1);
                    string strIPI = "IPI" + string.Format("{0:000}", i + 1);
                    string strICMSUFDEST = "ICMSUFDEST" + string.Format("{0:000}", i + 1);
                    string strCOMB = "Combustivel" + string.Format("{0:000}", i + 1);
                    string strencerrante = "encerrante" + string.Format("{0:000}", i + 1);

                    _vendaIni[strProduto]["CFOP"] = rmItens.cfop;
                    // cBenef is written only in these four states, and only when the CFOP starts
                    // with "5" but not with "52". For example, "5102" qualifies, while "5202" and
                    // "6102" do not. Substring needs a CFOP of at least two characters.
                    if (UTEIS.UteisEmpresa.Estado == "RJ" || UTEIS.UteisEmpresa.Estado == "PR" || UTEIS.UteisEmpresa.Estado == "RS" || UTEIS.UteisEmpresa.Estado == "DF")
                    {
                        if (rmItens.cbenef != "" && rmItens.cfop.Substring(0, 2) != "52" && rmItens.cfop.Substring(0, 1) == "5")
                            _vendaIni[strProduto]["cBenef"] = rmItens.cbenef;
                    }
                    _vendaIni[strProduto]["Codigo"] = rmItens.produto_id.ToString();
                    _vendaIni[strProduto]["cEAN"] = cEAN;
                    _vendaIni[strProduto]["CEST"] = rmItens.Cest;
                    _vendaIni[strProduto]["Descricao"] = rmItens.NomeProduto;
                    _vendaIni[strProduto]["NCM"] = rmItens.Ncm;
                    _vendaIni[strProduto]["Unidade"] = rmItens.Unidade;
                    // Quantity uses four decimals, unit price ten and money values two. The "N"
                    // formats follow the current culture, while literals elsewhere in this method
                    // are written with a comma decimal, such as "0,00".
                    _vendaIni[strProduto]["Quantidade"] = rmItens.quantidade.ToString("N4");
                    _vendaIni[strProduto]["ValorUnitario"] = rmItens.preco_venda.ToString("N10");
                    _vendaIni[strProduto]["ValorTotal"] = rmItens.valor_total.ToString("N2");
                    _vendaIni[strProduto]["ValorDesconto"] = rmItens.valor_desconto.ToString("N2");
                    _vendaIni[strProduto]["vFrete"] = rmItens.valor_frete.ToString("N2");
                    _vendaIni[strProduto]["vSeg"] = rmItens.valor_seguro.ToString("N2");
                    _vendaIni[strProduto]["vOutro"] = rmItens.valor_despesas.ToString("N2");
                    _vendaIni[strProduto]["indEscala"] = "S";
                    _vendaIni[strProduto]["CNPJFab"] = "";
                    _vendaIni[strProduto]["uTrib"] = rmItens.Unidade;
                    _vendaIni[strProduto]["xPed"] = rmItens.numero_pedido;
                    _vendaIni[strProduto]["cEANTrib"] = cEAN;
                    // Only finNFe "2" sets indTot to "0"; every other value, including empty, sets
                    // "1".
                    if (rmNotaFiscal.finNFe == "2")
                    {
                        _vendaIni[strProduto]["indTot"] = "0";
                    }
                    else
                    {
                        _vendaIni[strProduto]["indTot"] = "1";
                    }

                    // The returned-IPI fields go into the product section only for finNFe "4" with
                    // a positive IPI percentage, and only when the system setting is "1". The IPI
                    // section further down zeroes its own value in the same case.
                    if (rmItens.percentual_ipi > 0 && rmNotaFiscal.finNFe == "4")
                    {
                        if (POJOS.ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "1")
                        {
                            _vendaIni[strProduto]["pDevol"] = rmItens.percentual_ipi.ToString("N2"); //IPI percentual ipi gera o XML para a devolucao
                            _vendaIni[strProduto]["vIPIDevol"] = rmItens.valor_ipi.ToString("N2"); // valor_ipi
                        }
                    }

                    // GetCodAnp runs once per item. An empty code skips the whole fuel block.
                    string cod_anp = GetCodAnp(rmItens.produto_id); // pega cod anp do produto
                    if (cod_anp != "")
                    {
                        // Fuel data is written only for CFOPs starting with "5" or "6", and never
                        // when finNFe is "4".
                        if (rmItens.cfop.Substring(0, 1) == "5" || rmItens.cfop.Substring(0, 1) == "6")
                        {
                            if (rmNotaFiscal.finNFe != "4")
                            {
                                string descricaoProdANP = GetDescricaoAnp(cod_anp); //pega descricao
                                _vendaIni[strCOMB]["cProdANP"] = cod_anp.Trim();
                                _vendaIni[strCOMB]["descANP"] = descricaoProdANP.Trim();
                                _vendaIni[strCOMB]["pMixGN"] = "";
                                _vendaIni[strCOMB]["CODIF"] = "";
                                _vendaIni[strCOMB]["qTemp"] = "";
                                _vendaIni[strCOMB]["UFCons"] = UteisEmpresa.Estado;
                                _vendaIni[strCOMB]["pGNi"] = "";
                                _vendaIni[strCOMB]["qBCprod"] = "";
                                _vendaIni[strCOMB]["vAliqProd "] = "";
                                _vendaIni[strCOMB]["vCIDE "] = "";

                                // só gerar para 56
                                if (rmItens.cfop == "5656" || rmItens.cfop == "5667")
                                {
                                    // The encerrante section is written only for CFOPs "5656" and
                                    // "5667". Its pump, nozzle, tank and meter values are fixed
                                    // constants and are not read from the item.
                                    _vendaIni[strencerrante]["nBico"] = "001";
                                    _vendaIni[strencerrante]["nBomba"] = "001";
                                    _vendaIni[strencerrante]["nTanque"] = "001";
                                    _vendaIni[strencerrante]["vEncIni"] = "1";
                                    _vendaIni[strencerrante]["vEncFin"] = "2";
                                }

                                // For this ANP code the mix percentages and vPart are fixed
                                // comma-decimal strings. They are not taken from the item or the
                                // product.
                                if (cod_anp == "210203001")
                                {
                                    _vendaIni[strCOMB]["pGLP"] = "60,00"; // GLP
                                    _vendaIni[strCOMB]["pGNn"] = "40,00"; // GNN
                                    _vendaIni[strCOMB]["vPart"] = "10,00"; //valor partida   
                                }
                            }
                        }
                    }

                    // In the CRT "3" branch, each listed three-character cst maps to its last two
                    // digits. Any other value, including empty, maps to "00".
                    if (RetornaCRT() == "3")
                    {

                        // CST
                        if (rmItens.cst == "010")
                            _vendaIni[strICMS]["CST"] = "10";
                        else if (rmItens.cst == "020")
                            _vendaIni[strICMS]["CST"] = "20";

                        else if (rmItens.cst == "040")
                            _vendaIni[strICMS]["CST"] = "40";
                        else if (rmItens.cst == "041")
                            _vendaIni[strICMS]["CST"] = "41";
                        else if (rmItens.cst == "051")
                            _vendaIni[strICMS]["CST"] = "51";
                        else if (rmItens.cst == "060")
                        {
                            _vendaIni[strICMS]["CST"] = "60";

                            // For CST 060 in MG or SP, the retained-ST fields are written as zero
                            // literals and are not read from the item.
                            if (UteisEmpresa.Estado == "MG" || UteisEmpresa.Estado == "SP")
                            {
                                _vendaIni[strICMS]["vBCSTRet"] = "0,00";
                                _vendaIni[strICMS]["pST"] = "0,0000";
                                _vendaIni[strICMS]["vICMSSubstituto"] = "0,00";
                                _vendaIni[strICMS]["vICMSSTRet"] = "0,00";
                            }
                        }
                        else if (rmItens.cst == "070")
                            _vendaIni[strICMS]["CST"] = "70";
                        else if (rmItens.cst == "090")
                            _vendaIni[strICMS]["CST"] = "90";
                        else
                            _vendaIni[strICMS]["CST"] = "00";

                        _vendaIni[strICMS]["Origem"] = rmItens.orig_N11;

                        //normal
                        _vendaIni[strICMS]["modBC"] = "3";

                        // Base, rate and ICMS value are copied as stored on the item; nothing is
                        // recalculated here.
                        _vendaIni[strICMS]["ValorBase"] = rmItens.base_calc_icms.ToString("N2");
                        _vendaIni[strICMS]["Aliquota"] = rmItens.aliquota_icms_debito.ToString("N2");
                        _vendaIni[strICMS]["Valor"] = rmItens.valor_icms.ToString("N2");

                        _vendaIni[strICMS]["pCredSN"] = "0,00";
                        _vendaIni[strICMS]["vCredICMSSN"] = "0,00";

                        //normal
                        _vendaIni[strICMS]["ModalidadeST"] = "4";


                        _vendaIni[strICMS]["ValorBaseST"] = rmItens.base_calc_icms_st.ToString("N2");
                        _vendaIni[strICMS]["AliquotaST"] = rmItens.aliquota_icms_st_debito.ToString("N2");
                        _vendaIni[strICMS]["ValorST"] = rmItens.valor_icms_st.ToString("N2");

                        // In this branch the reduction is written with four decimals and is
                        // written even when zero. The vBCST, pICMSST and vICMSST keys repeat the
                        // ST values already written at two decimals, this time with four.
                        _vendaIni[strICMS]["PercentualReducao"] = rmItens.reducao_base_caulculo.ToString("N4");
                        _vendaIni[strICMS]["modBCST"] = "4"; // ICMS normal 
                        _vendaIni[strICMS]["pMVAST"] = rmItens.percentual_mva.ToString("N4");
                        _vendaIni[strICMS]["pRedBCST"] = "";
                        _vendaIni[strICMS]["vBCST"] = rmItens.base_calc_icms_st.ToString("N4");
                        _vendaIni[strICMS]["pICMSST"] = rmItens.aliquota_icms_st_debito.ToString("N4");
                        _vendaIni[strICMS]["vICMSST"] = rmItens.valor_icms_st.ToString("N4");

                        // Desoneration uses the same CFOP test as cBenef but without the state
                        // check. It also needs a positive desoneration rate and cst 020 or 040.
                        if (rmItens.cbenef != "" && rmItens.cfop.Substring(0, 2) != "52" && rmItens.cfop.Substring(0, 1) == "5")
                        {
                            if (rmItens.aliquota_icms_desoneracao > 0)
                            {
                                if (rmItens.cst == "020" || rmItens.cst == "040")
                                {
                                    decimal vICMSDeson = 0;
                                    // For example, rate 12, total 100, discount 10 and expenses 5
                                    // give 12 × 95 / 100 = 11.40.
                                    vICMSDeson = (rmItens.aliquota_icms_desoneracao * (rmItens.valor_total - rmItens.valor_desconto + rmItens.valor_despesas)) / 100;

                                    _vendaIni[strICMS]["vICMSDeson"] = vICMSDeson.ToString("N2");
                                    _vendaIni[strICMS]["motDesICMS"] = rmItens.motivo_desoneracao;

                                    // The value is rounded to two places before it is added. The
                                    // sum grows across items and across calls, because this method
                                    // never resets it.
                                    vTotalValorICMSDeson = vTotalValorICMSDeson + UteisForms.ArredonaDecimal(vICMSDeson, 2);
                                }
                            }
                        }

                        if (rmItens.cst == "051")
                        {
                            // vICMSOp is base × rate / 100; for example, base 200 at 18 gives
                            // 36.0000. pDif and vICMSDif are copied from the item without being
                            // checked against it.
                            decimal vICMSOp = (rmItens.base_calc_icms * rmItens.aliquota_icms_debito) / 100;
                            _vendaIni[strICMS]["vICMSOp"] = vICMSOp.ToString("N4");
                            _vendaIni[strICMS]["pDif"] = rmItens.percentual_diferimento_icms.ToString("N4");
                            _vendaIni[strICMS]["vICMSDif"] = rmItens.valor_diferimento_icms.ToString("N4");
                        }

                        // The FCP base is total minus discount and ignores expenses; for example,
                        // 100 − 10 gives "90,00". MostrarFCP1 is only ever set to true here, never
                        // back to false.
                        if (rmItens.valor_fcp > 0)
                        {
                            MostrarFCP1 = true;
                            _vendaIni[strICMS]["vBCFCP"] = (rmItens.valor_total - rmItens.valor_desconto).ToString("N2");
                            _vendaIni[strICMS]["pFCP"] = rmItens.aliquota_FCP.ToString("N2");
                            _vendaIni[strICMS]["vFCP"] = rmItens.valor_fcp.ToString("N2");
                        }
                        else
                            _vendaIni[strICMS]["vBCFCP"] = "0,00";

                        // The FCP-ST keys are written only when the item has a positive FCP-ST
                        // base; otherwise they are left out.
                        if (rmItens.base_FCP_ST > 0)
                        {
                            _vendaIni[strICMS]["vBCFCPST"] = rmItens.base_FCP_ST.ToString("N2");
                            _vendaIni[strICMS]["pFCPST"] = rmItens.aliquota_FCP_ST.ToString("N2");
                            _vendaIni[strICMS]["vFCPST"] = rmItens.valor_FCP_ST.ToString("N2");
                        }

                        _vendaIni[strPIS]["CST"] = rmItens.cst_pis_cofins;
                        _vendaIni[strPIS]["ValorBase"] = rmItens.base_pis.ToString("N2");
                        _vendaIni[strPIS]["Aliquota"] = rmItens.aliquota_pis.ToString("N2");
                        _vendaIni[strPIS]["Valor"] = rmItens.valor_pis.ToString("N2");

                        _vendaIni[strCOFINS]["CST"] = rmItens.cst_pis_cofins;
                        _vendaIni[strCOFINS]["ValorBase"] = rmItens.base_cofins.ToString("N2");
                        _vendaIni[strCOFINS]["Aliquota"] = rmItens.aliquota_cofins.ToString("N2");
                        _vendaIni[strCOFINS]["Valor"] = rmItens.valor_cofins.ToString("N2");

                        // A model 55 invoice whose CFOP does not start with "1" or "2" gets IPI
                        // CST 99 with cEnq 999. Since qUnid is one, vUnid and vIPI both carry
                        // valor_ipi. Every other case gets CST 53 with zeros.
                        if (rmNotaFiscal.modelo == "55")
                        {
                            if (rmItens.cfop.Substring(0, 1) != "1" && rmItens.cfop.Substring(0, 1) != "2")
                            {
                                _vendaIni[strIPI]["CST"] = "99";
                                _vendaIni[strIPI]["clEnq"] = "";
                                _vendaIni[strIPI]["CNPJProd"] = "";
                                _vendaIni[strIPI]["cSelo"] = "";
                                _vendaIni[strIPI]["qSelo"] = "";
                                _vendaIni[strIPI]["cEnq"] = "999";
                                _vendaIni[strIPI]["vBC"] = "";
                                _vendaIni[strIPI]["qUnid"] = "1.0000";
                                _vendaIni[strIPI]["vUnid"] = rmItens.valor_ipi.ToString("N2");
                                _vendaIni[strIPI]["pIPI"] = "";
                                _vendaIni[strIPI]["vIPI"] = rmItens.valor_ipi.ToString("N2");

                                // On a finNFe "4" invoice with the setting "1", the IPI value is
                                // already sent as vIPIDevol in the product section. Here vUnid and
                                // vIPI are zeroed instead.
                                if (rmNotaFiscal.finNFe == "4")
                                {
                                    if (POJOS.ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "1")
                                    {
                                        _vendaIni[strIPI]["vUnid"] = "0,00";
                                        _vendaIni[strIPI]["pIPI"] = "";
                                        _vendaIni[strIPI]["vIPI"] = "0,00";
                                    }
                                }

                            }
                            else
                            {
                                _vendaIni[strIPI]["CST"] = "53";
                                _vendaIni[strIPI]["ValorBase"] = "0,00";
                                _vendaIni[strIPI]["Aliquota"] = "0,00";
                                _vendaIni[strIPI]["Valor"] = "0,00";
                            }
                        }
                        else
                        {
                            _vendaIni[strIPI]["CST"] = "53";
                            _vendaIni[strIPI]["ValorBase"] = "0,00";
                            _vendaIni[strIPI]["Aliquota"] = "0,00";
                            _vendaIni[strIPI]["Valor"] = "0,00";
                        }

                        // PartilhaICMS is overwritten for every item in this branch. After the
                        // loop it reflects only the last item processed here, not whether any item
                        // used interstate sharing.
                        PartilhaICMS = "N";

                        if (rmItens.aliquota_FCP > 0 && rmItens.valor_icms_dest > 0)
                        {
                            MostrarFCP2 = true;
                            // The configured interstate rate is converted and then rounded with
                            // Decimal.Round, which rounds midpoints to even, so 4.125 becomes
                            // 4.12. The destination bases use total minus discount, just like the
                            // FCP base above.
                            decimal aliquota_interna = System.Convert.ToDecimal(POJOS.ConfiguracaoSistema.AliquotaInterEstadual);
                            _vendaIni[strICMSUFDEST]["vBCUFDest"] = (rmItens.valor_total - rmItens.valor_desconto).ToString("N2");
                            _vendaIni[strICMSUFDEST]["pICMSUFDest"] = rmItens.aliquota_icms_dest.ToString("N2");
                            _vendaIni[strICMSUFDEST]["pICMSInter"] = Decimal.Round(aliquota_interna, 2).ToString("N2");
                            _vendaIni[strICMSUFDEST]["pICMSInterPart"] = rmItens.pICMSInterPart.ToString("N2");
                            _vendaIni[strICMSUFDEST]["vICMSUFDest"] = rmItens.valor_icms_dest.ToString("N2");
                            _vendaIni[strICMSUFDEST]["vICMSUFRemet"] = rmItens.valor_icms_rem.ToString("N2");
                            _vendaIni[strICMSUFDEST]["pFCPUFDest"] = rmItens.aliquota_FCP.ToString("N2");
                            _vendaIni[strICMSUFDEST]["vFCPUFDest"] = rmItens.vFCPUFDest.ToString("N2");
                            _vendaIni[strICMSUFDEST]["vBCFCPUFDest"] = (rmItens.valor_total - rmItens.valor_desconto).ToString("N2");
                            PartilhaICMS = "S";
                        }
                    }
                    else
                    {
                        // In the Simples branch, cst 040 maps to CSOSN 300 in RJ or GO and to 400
                        // elsewhere. 041 maps to 300, 051 and 090 to 900, 060 to 500 and 010 to
                        // 201. Any other cst gets 101 or 102, decided by the model, indFinal and
                        // configured rate test.
                        if (rmItens.cst == "040")
                        {
                            if (UTEIS.UteisEmpresa.Estado == "RJ" || UTEIS.UteisEmpresa.Estado == "GO")
                            {
                                _vendaIni[strICMS]["CSOSN"] = "300";
                            }
                            else
                            {
                                _vendaIni[strICMS]["CSOSN"] = "400";
                            }
                        }
                        else if (rmItens.cst == "041")
                            _vendaIni[strICMS]["CSOSN"] = "300";
                        else if (rmItens.cst == "051")
                            _vendaIni[strICMS]["CSOSN"] = "900";
                        else if (rmItens.cst == "060")
                        {
                            _vendaIni[strICMS]["CSOSN"] = "500";
                            if (UTEIS.UteisEmpresa.Estado == "MG" || UTEIS.UteisEmpresa.Estado == "SP")
                            {
                                _vendaIni[strICMS]["vBCSTRet"] = "0,00";
                                _vendaIni[strICMS]["pST"] = "0,0000";
                                _vendaIni[strICMS]["vICMSSubstituto"] = "0,00";
                                _vendaIni[strICMS]["vICMSSTRet"] = "0,00";
                            }
                        }
                        else if (rmItens.cst == "010")
                            _vendaIni[strICMS]["CSOSN"] = "201";
                        else if (rmItens.cst == "090")
                            _vendaIni[strICMS]["CSOSN"] = "900";
                        else if (rmNotaFiscal.modelo == "55" && rmNotaFiscal.indFinal == "0")
                        {
                            if (POJOS.ConfiguracaoSistema.AliquotaICMSSimplesNacional > 0)
                            {
                                _vendaIni[strICMS]["CSOSN"] = "101";
                                // The Simples base adds total plus expenses minus discount; for
                                // example, 100 + 5 − 10 adds 95 to vBaseICMSSimples.
                                vBaseICMSSimples = vBaseICMSSimples + (rmItens.valor_total + rmItens.valor_despesas) - rmItens.valor_desconto;
                            }
                            else
                                _vendaIni[strICMS]["CSOSN"] = "102";
                        }
                        else
                            _vendaIni[strICMS]["CSOSN"] = "102";

                        _vendaIni[strICMS]["Origem"] = rmItens.orig_N11;
                        //normal
                        _vendaIni[strICMS]["modBC"] = "3";

                        _vendaIni[strICMS]["ValorBase"] = rmItens.base_calc_icms.ToString("N2");
                        _vendaIni[strICMS]["Aliquota"] = rmItens.aliquota_icms_debito.ToString("N2");
                        _vendaIni[strICMS]["Valor"] = rmItens.valor_icms.ToString("N2");

                        _vendaIni[strICMS]["pCredSN"] = "0,00";
                        _vendaIni[strICMS]["vCredICMSSN"] = "0,00";

                        _vendaIni[strICMS]["ModalidadeST"] = "4";
                        _vendaIni[strICMS]["ValorBaseST"] = rmItens.base_calc_icms_st.ToString("N2");
                        _vendaIni[strICMS]["AliquotaST"] = rmItens.aliquota_icms_st_debito.ToString("N2");
                        _vendaIni[strICMS]["ValorST"] = rmItens.valor_icms_st.ToString("N2");

                        // Only a positive reduction is formatted. Zero or negative values are
                        // written as "0,00".
                        if (rmItens.reducao_base_caulculo > 0)
                        {
                            _vendaIni[strICMS]["PercentualReducao"] = rmItens.reducao_base_caulculo.ToString("N2");
                        }
                        else
                        {
                            _vendaIni[strICMS]["PercentualReducao"] = "0,00";
                        }

                        _vendaIni[strICMS]["modBCST"] = "4";
                        _vendaIni[strICMS]["pMVAST"] = rmItens.percentual_mva.ToString("N4");
                        _vendaIni[strICMS]["pRedBCST"] = "";
                        _vendaIni[strICMS]["vBCST"] = rmItens.base_calc_icms_st.ToString("N4");
                        _vendaIni[strICMS]["pICMSST"] = rmItens.aliquota_icms_st_debito.ToString("N4");
                        _vendaIni[strICMS]["vICMSST"] = rmItens.valor_icms_st.ToString("N4");

                        // This FCP block writes the same keys as the CRT "3" branch but leaves
                        // MostrarFCP1 untouched.
                        if (rmItens.valor_fcp > 0)
                        {
                            _vendaIni[strICMS]["vBCFCP"] = (rmItens.valor_total - rmItens.valor_desconto).ToString("N2");
                            _vendaIni[strICMS]["pFCP"] = rmItens.aliquota_FCP.ToString("N2");
                            _vendaIni[strICMS]["vFCP"] = rmItens.valor_fcp.ToString("N2");
                        }
                        else
                            _vendaIni[strICMS]["vBCFCP"] = "0,00";

                        if (rmItens.base_FCP_ST > 0)
                        {
                            _vendaIni[strICMS]["vBCFCPST"] = rmItens.base_FCP_ST.ToString("N2");
                            _vendaIni[strICMS]["pFCPST"] = rmItens.aliquota_FCP_ST.ToString("N2");
                            _vendaIni[strICMS]["vFCPST"] = rmItens.valor_FCP_ST.ToString("N2");
                        }

                        // PIS and COFINS keep the item's CST, but their base, rate and value are
                        // always zero in this branch.
                        _vendaIni[strPIS]["CST"] = rmItens.cst_pis_cofins;
                        _vendaIni[strPIS]["ValorBase"] = "0,00";
                        _vendaIni[strPIS]["Aliquota"] = "0,00";
                        _vendaIni[strPIS]["Valor"] = "0,00";

                        _vendaIni[strCOFINS]["CST"] = rmItens.cst_pis_cofins;
                        _vendaIni[strCOFINS]["ValorBase"] = "0,00";
                        _vendaIni[strCOFINS]["Aliquota"] = "0,00";
                        _vendaIni[strCOFINS]["Valor"] = "0,00";

                        // Here IPI is always CST 53 with zeros, regardless of model or CFOP.
                        _vendaIni[strIPI]["CST"] = "53";
                        _vendaIni[strIPI]["ValorBase"] = "0,00";
                        _vendaIni[strIPI]["Aliquota"] = "0,00";
                        _vendaIni[strIPI]["Valor"] = "0,00";
                    }
                    // The counter advances only after an item's sections are all written. An
                    // exception thrown mid-item stops the loop, and any sections already written
                    // stay in _vendaIni.
                    i++;
                }
            }
        }


        /// <summary>
        /// Builds the path VENDAS\&lt;company CNPJ&gt;\AD&lt;chave&gt;.xml under the startup folder
        /// and sends it to the SAT library for cancellation. It returns the raw response, with
        /// Sucesso true only after a "7000" return code and a printed extract.
        /// </summary>
        private RetornoEventArgs CancelaSAT_ACBr(string chave)
        {
            var retorno = new RetornoEventArgs();

            string pathEmpresa = Application.StartupPath + @"\VENDAS\" + UTEIS.UteisEmpresa.Cnpj;
            string arquivoCanceladoSat = pathEmpresa + @"\AD" + chave + ".xml";

            // Inicializar runs before the try block, so if it throws, DesInicializar is not
            // called.
            SAT.Inicializar();
            try
            {
                var respostaSat = SAT.CancelarCFe(arquivoCanceladoSat);

                // Sucesso starts false, so every early return reports failure, while Retorno still
                // carries the raw response text.
                retorno.Retorno = respostaSat.Resposta;
                retorno.Sucesso = false;
                // The response text is parsed as INI, and its CANCELAMENTO section supplies both
                // the return code and the file used for printing.
                ACBrIniFile arquivoIni = ACBrIniFile.Parse(retorno.Retorno);

                // Any code other than "7000" shows an error box and returns. A non-numeric code
                // makes Convert.ToInt32 throw, and that exception leaves the method after the
                // finally block runs.
                if (arquivoIni["CANCELAMENTO"]["CodigoDeRetorno"] != "7000")
                {
                    MessageBox.Show("Erro na emissão do SAT ! \n" + RetornaMensagemSATPorCodigo(System.Convert.ToInt32(arquivoIni["CANCELAMENTO"]["CodigoDeRetorno"])),
                     "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return retorno;
                }

                // The Arquivo value from the response is passed as the second argument to the
                // extract printer.
                string xmlCanceladosSat = arquivoIni["CANCELAMENTO"]["Arquivo"];
                // XMLAutorizado receives the contents of the request file built above, not of the
                // file named in the response.
                XMLAutorizado = UteisForms.LerArquivoTXT(arquivoCanceladoSat);

                CarregaLibsImpressao.ACBrSAT_imp.ImprimirExtratoCancelamento(arquivoCanceladoSat, xmlCanceladosSat, "");

                retorno.Sucesso = true;

                // The log line is written only on the success path, after printing.
                UteisForms.ArquivoLog(ArquivoMensagem, "TransmitirNfe : apos :atualizaChaveNfe");

                return retorno;

            }
            finally
            {
                // The finally block de-initializes the library on every exit once Inicializar has
                // succeeded: success, error return or exception.
                SAT.DesInicializar();
            }
        }
    }
}
