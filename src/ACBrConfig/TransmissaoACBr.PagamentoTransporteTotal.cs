/*
 * Fills the payment, transport and totals sections of the shared _vendaIni structure for one
 * outgoing invoice, using DAOs on fresh SQL connections plus fields such as rmNotaFiscal that must
 * already be loaded, since they are read without null checks. DadosDoPagamento writes one numbered
 * section per payment row, adjusts the first payment or the change against
 * CompararValorNfPagamentos, and pulls card data through buscaDadosCartao. DadosTransporte calls
 * CarregaTransportador first, because it reads the rmTransportador field that call sets.
 * DadosDoTotalizador also sets TotalIpiDevol, shared state that other members of the class can
 * read.
 */
using ACBrLib;
using ACBrLib.Core;
using ACBrLib.Core.NFe;
using DAO;
using DB;
using POJOS;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Forms;
using UTEIS;

namespace ACBrConfig
{
    public partial class TransmissaoACBr
    {
        /// <summary>
        /// Opens its own connection and asks the payment DAO for the invoice's change amount. The
        /// catch only rethrows, so any database error reaches the caller, while the using block
        /// still disposes the connection. DadosDoPagamento calls this while its own connection is
        /// still open, so two connections are open at once.
        /// </summary>
        decimal ConsultaValorTroco(int IdNotaFiscal)
        {
            decimal Troco = 0;
            try
            {
                ConexaoSql conexaoAtual = new ConexaoSql();
                using (SqlConnection cn = conexaoAtual.Open())
                {
                    NfSaidaPagamentoDAO rdNfSaidaPagamentoDAO = new NfSaidaPagamentoDAO(cn);
                    Troco = rdNfSaidaPagamentoDAO.RetornaValorTroco(IdNotaFiscal);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return Troco;
        }

        /// <summary>
        /// Writes one section per payment row into _vendaIni and numbers the sections by row order.
        /// Each section gets tPag and vPag. Card rows also get card fields, and rows with change
        /// get vTroco.
        /// </summary>
        private void DadosDoPagamento(int IdNotaFiscal)
        {
            ConexaoSql conexaoAtual = new ConexaoSql();
            using (SqlConnection cn = conexaoAtual.Open())
            {

                NfSaidaPagamentoDAO rmNfSaidaPagamentoDAO = new NfSaidaPagamentoDAO(cn);
                // The filter is raw text that uses the alias E, so it only works if the DAO's
                // query names the payment table with that alias.
                List<NfSaidaPagamento> listaNfSaidaPagamentoDAO = rmNfSaidaPagamentoDAO.TodosRegistros(" WHERE E.nf_saida_id = " + IdNotaFiscal.ToString(), null);
                int i = 0;
                // This starting value is replaced by each row's own code before it is used.
                string tPag = "01";
                foreach (NfSaidaPagamento pagamentoNfSaida in listaNfSaidaPagamentoDAO)
                {
                    //seta a seção da forma de pagamento
                    string _sessaoPagamento = String.Format("pag{0:000}", (i + 1));

                    tPag = pagamentoNfSaida.forma_pagamento_nfe_id;
                    // Codes 01, 04 and 17 get indPag 0, and every other code gets 1. Codes that
                    // are not listed are rewritten to "99". Codes 03 and 04 also mark the row as a
                    // card payment, so the card block further down runs even if the stored Cartao
                    // flag was not "S".
                    if (tPag == "01")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "0";
                    }
                    else if (tPag == "02")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else if (tPag == "03")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                        pagamentoNfSaida.Cartao = "S";
                    }
                    else if (tPag == "04")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "0";
                        pagamentoNfSaida.Cartao = "S";
                    }
                    else if (tPag == "05")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else if (tPag == "10")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else if (tPag == "11")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else if (tPag == "12")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else if (tPag == "13")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else if (tPag == "15")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else if (tPag == "16")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else if (tPag == "17")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "0";
                    }
                    else if (tPag == "18")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else if (tPag == "19")
                    {
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }
                    else
                    {
                        tPag = "99";
                        _vendaIni[_sessaoPagamento]["indPag"] = "1";
                    }

                    // These overrides run after the mapping, so they replace any code, including
                    // "99". indPag keeps the value set above. A row with no forma_pagamento_id,
                    // and every row when finNFe is "4", is sent as "90".
                    if (pagamentoNfSaida.forma_pagamento_id == 0)
                    {
                        tPag = "90";
                    }
                    if (rmNotaFiscal.finNFe == "4")
                    {
                        tPag = "90";
                    }


                    decimal vPag = pagamentoNfSaida.valor;
                    // Outside GO, a payment sent as "90" has its value forced to 0. In GO the
                    // stored value is kept.
                    if (UteisEmpresa.Estado != "GO")
                    {
                        if(tPag == "90")
                        {
                            vPag = 0;
                        }
                    }

                    // Only the first section is adjusted, and only when the invoice has no change.
                    // The difference from CompararValorNfPagamentos is subtracted and the result
                    // is rounded to two places. For example, vPag 100.00 with a difference of 0.03
                    // gives 99.97. A nonzero difference is also written to the error log.
                    if (i == 0)
                    {
                        if (ConsultaValorTroco(IdNotaFiscal) == 0)
                        {
                            decimal valorCompararNfDaPagamento = CompararValorNfPagamentos(IdNotaFiscal);
                            if (valorCompararNfDaPagamento != 0)
                            {
                                UteisForms.ArquivoLog(ArquivoNotasErro, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " erro troco : valor nf:" + rmNotaFiscal.valor_nf.ToString() + " - troco: " + pagamentoNfSaida.Troco.ToString() + "  - dif. :" + valorCompararNfDaPagamento.ToString());
                            }
                            vPag = UteisForms.ArredonaDecimal((vPag - valorCompararNfDaPagamento), 2);
                        }
                    }
                    // The "N2" format uses the current culture's decimal and group separators, so
                    // 1234.5 is written with a thousands separator.
                    _vendaIni[_sessaoPagamento]["tPag"] = tPag;
                    _vendaIni[_sessaoPagamento]["vPag"] = vPag.ToString("N2");
                    // For a row with change, the difference is added to the change instead of
                    // being taken from the payment. For example, Troco 5.00 with a difference of
                    // 0.02 gives vTroco 5.02. The adjusted Troco only changes the in-memory row
                    // object and is not saved.
                    if (pagamentoNfSaida.Troco > 0)
                    {
                        decimal valorCompararNfDaPagamento = CompararValorNfPagamentos(IdNotaFiscal);
                        if (valorCompararNfDaPagamento != 0)
                        {
                            UteisForms.ArquivoLog(ArquivoNotasErro, "NfSaidaId: " + rmNotaFiscal.nf_saida_id.ToString() + " erro troco : valor nf:" + rmNotaFiscal.valor_nf.ToString() + " - troco: " + pagamentoNfSaida.Troco.ToString() + "  - dif. :" + valorCompararNfDaPagamento.ToString());
                        }
                        pagamentoNfSaida.Troco = UteisForms.ArredonaDecimal((pagamentoNfSaida.Troco + valorCompararNfDaPagamento), 2);
                        _vendaIni[_sessaoPagamento]["vTroco"] = pagamentoNfSaida.Troco.ToString("N2");

                    }


                    // The card lookup's result is read from the rmDadosCartao field after the
                    // call. tpIntegra is "2" on both branches. A brand id below 28 is padded to
                    // two digits (7 becomes "07"), and 28 or above becomes "99". If no card record
                    // exists, the section gets brand "99" and authorization "000000".
                    if (pagamentoNfSaida.Cartao == "S")
                    {
                        buscaDadosCartao(IdNotaFiscal, pagamentoNfSaida.forma_pagamento_id);
                        string tBand = "";
                        if (rmDadosCartao != null)
                        {
                            _vendaIni[_sessaoPagamento]["tpIntegra"] = "2";
                            _vendaIni[_sessaoPagamento]["CNPJ"] = rmDadosCartao.Cnpj;
                            if (rmDadosCartao.bandeira_nfe_id < 28) { tBand = rmDadosCartao.bandeira_nfe_id.ToString().PadLeft(2, '0'); }
                            else { tBand = "99"; }
                            _vendaIni[_sessaoPagamento]["tBand"] = tBand;
                            _vendaIni[_sessaoPagamento]["cAut"] = rmDadosCartao.Nsu;
                        }
                        else
                        {
                            _vendaIni[_sessaoPagamento]["tpIntegra"] = "2";
                            tBand = "99";
                            _vendaIni[_sessaoPagamento]["tBand"] = tBand;
                            _vendaIni[_sessaoPagamento]["cAut"] = "000000";
                        }
                    }
                    // i advances once per row, so the section names stay consecutive with no gaps.
                    i = i + 1;
                }
            }
        }
        /// <summary>
        /// Loads the transporter link for the invoice into rmTransportador. Errors are shown in a
        /// message box and logged to ArquivoMensagem instead of being thrown. If the lookup fails,
        /// rmTransportador keeps whatever value it held before.
        /// </summary>
        private void CarregaTransportador(int IdNotaFiscal)
        {
            try
            {
                ConexaoSql conexaoAtual = new ConexaoSql();
                using (SqlConnection cn = conexaoAtual.Open())
                {
                    NfSaidaTransportadorDao NfSaidaTransportadorDao = new NfSaidaTransportadorDao(cn);
                    rmTransportador = NfSaidaTransportadorDao.LocalizarRegistro(IdNotaFiscal);
                }
                conexaoAtual.Close();
            }
            catch (Exception Erro)
            {
                MessageBox.Show(" Erro :: " + Erro.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "CarregaTransportador : " + Erro.Message);
            }
        }

        /// <summary>
        /// modFrete is written before any lookup, so it is set even when the invoice has no
        /// transporter. The transporter and Volume001 fields are written only when both the
        /// transporter link and its person record are found; otherwise those sections are left as
        /// they were. As in CarregaTransportador, errors are shown and logged, not thrown.
        /// </summary>
        private void DadosTransporte(int IdNotaFiscal)
        {

            _vendaIni["Transportador"]["modFrete"] = rmNotaFiscal.tipo_frete;
            CarregaTransportador(IdNotaFiscal);
            try
            {
                ConexaoSql conexaoAtual = new ConexaoSql();
                using (SqlConnection cn = conexaoAtual.Open())
                {
                    PessoaDAO PessoaDAO = new PessoaDAO(cn);
                    Pessoa pessoaFornecedor = null;
                    if (rmTransportador != null)
                    {
                        pessoaFornecedor = PessoaDAO.LocalizarRegistro(rmTransportador.transportador_id);



                        if (pessoaFornecedor != null)
                        {
                            // Name, street and city go through removeCaracteresEspeciais, while
                            // document, IE and UF are copied as they are. The retention values are
                            // fixed at "0" and the CFOP, municipality and RNTC fields are left
                            // empty. vBCRet and pICMSRet are assigned twice with the same value.
                            _vendaIni["Transportador"]["CNPJCPF"] = pessoaFornecedor.DocumentoPessoa.cpfCnpj;
                            _vendaIni["Transportador"]["xNome"] = UteisForms.removeCaracteresEspeciais(pessoaFornecedor.nome_pessoa);
                            _vendaIni["Transportador"]["IE"] = pessoaFornecedor.DocumentoPessoa.ie;
                            _vendaIni["Transportador"]["xEnder"] = UteisForms.removeCaracteresEspeciais(pessoaFornecedor.EnderecoPessoa.logradouro);
                            _vendaIni["Transportador"]["xMun"] = UteisForms.removeCaracteresEspeciais(pessoaFornecedor.EnderecoPessoa.Cidade);
                            _vendaIni["Transportador"]["UF"] = pessoaFornecedor.EnderecoPessoa.Estado;
                            _vendaIni["Transportador"]["vServ"] = "0";
                            _vendaIni["Transportador"]["vBCRet"] = "0";
                            _vendaIni["Transportador"]["pICMSRet"] = "0";
                            _vendaIni["Transportador"]["vICMSRet"] = "0";
                            _vendaIni["Transportador"]["vBCRet"] = "0";
                            _vendaIni["Transportador"]["pICMSRet"] = "0";
                            _vendaIni["Transportador"]["CFOP"] = "";
                            _vendaIni["Transportador"]["cMunFG"] = "";
                            _vendaIni["Transportador"]["Placa"] = rmTransportador.placa;
                            _vendaIni["Transportador"]["UFPlaca"] = rmTransportador.uf_placa;
                            _vendaIni["Transportador"]["RNTC"] = "";
                            _vendaIni["Transportador"]["vagao"] = "";
                            _vendaIni["Transportador"]["balsa"] = "";

                            _vendaIni["Volume001"]["esp"] = rmTransportador.esp;
                            _vendaIni["Volume001"]["qVol"] = rmTransportador.qvol.ToString();
                            _vendaIni["Volume001"]["Marca"] = rmTransportador.marca.ToString();
                            _vendaIni["Volume001"]["nVol"] = rmTransportador.vol.ToString();
                            // Weights are formatted with three decimals and no group separator,
                            // then any comma is swapped for a dot. Under a comma-decimal culture,
                            // 12.5 becomes "12,500" and then "12.500".
                            _vendaIni["Volume001"]["pesoL"] = UteisNfe.trocaCaracter(rmTransportador.peso_liquido.ToString("####0.000"), ",", ".");
                            _vendaIni["Volume001"]["pesoB"] = UteisNfe.trocaCaracter(rmTransportador.peso_bruto.ToString("####0.000"), ",", ".");
                        }
                        conexaoAtual.Close();
                    }
                }
            }
            catch (Exception Erro)
            {
                MessageBox.Show(" Erro :: " + Erro.Message);
                UteisForms.ArquivoLog(ArquivoMensagem, "DadosTransporte : " + Erro.Message);
            }
        }
        /// <summary>
        /// Copies the invoice totals into the Total section as "N2" strings. vICMSDeson comes from
        /// the vTotalValorICMSDeson field, not from the invoice record.
        /// </summary>
        private void DadosDoTotalizador()
        {
            _vendaIni["Total"]["vBC"] = rmNotaFiscal.base_icms.ToString("N2");
            _vendaIni["Total"]["vICMS"] = rmNotaFiscal.valor_icms.ToString("N2");
            _vendaIni["Total"]["vICMSDeson"] = this.vTotalValorICMSDeson.ToString("N2");
            _vendaIni["Total"]["vBCST"] = rmNotaFiscal.base_icms_st.ToString("N2");
            _vendaIni["Total"]["vST"] = rmNotaFiscal.valor_icms_st.ToString("N2");
            _vendaIni["Total"]["vProd"] = rmNotaFiscal.valor_produtos.ToString("N2");
            _vendaIni["Total"]["vFrete"] = rmNotaFiscal.valor_frete.ToString("N2");
            _vendaIni["Total"]["vSeg"] = rmNotaFiscal.valor_seguro.ToString("N2");
            _vendaIni["Total"]["vDesc"] = rmNotaFiscal.valor_desconto.ToString("N2");
            _vendaIni["Total"]["vII"] = rmNotaFiscal.valor_iss.ToString("N2");
            // When finNFe is "4", the configuration decides where IPI goes: "0" puts it in vIPI
            // and "1" puts it in vIPIDevol. TotalIpiDevol follows whatever vIPIDevol receives.
            // With any other configuration value, neither key nor TotalIpiDevol is written here.
            // For any other finNFe, IPI always goes in vIPI and TotalIpiDevol is reset to 0.
            if (rmNotaFiscal.finNFe == "4")
            {
                if (ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "0")
                {
                    _vendaIni["Total"]["vIPI"] = rmNotaFiscal.valor_ipi.ToString("N2");
                    _vendaIni["Total"]["vIPIDevol"] = "0,00";
                    TotalIpiDevol = 0;
                }
                else if (ConfiguracaoSistema.configura_IPI_ou_IPIDevol == "1")
                {
                    _vendaIni["Total"]["vIPI"] = "0,00";
                    _vendaIni["Total"]["vIPIDevol"] = rmNotaFiscal.valor_ipi.ToString("N2");
                    TotalIpiDevol = rmNotaFiscal.valor_ipi;
                }
            }
            else
            {
                _vendaIni["Total"]["vIPI"] = rmNotaFiscal.valor_ipi.ToString("N2");
                _vendaIni["Total"]["vIPIDevol"] = "0,00";
                TotalIpiDevol = 0;
            }
            _vendaIni["Total"]["vPIS"] = rmNotaFiscal.valor_pis.ToString("N2");
            _vendaIni["Total"]["vCOFINS"] = rmNotaFiscal.valor_cofins.ToString("N2");
            _vendaIni["Total"]["vOutro"] = rmNotaFiscal.valor_despesas.ToString("N2"); //despesas acessorias
            _vendaIni["Total"]["vNF"] = rmNotaFiscal.valor_nf.ToString("N2");
            _vendaIni["Total"]["vTotTrib"] = "";

            _vendaIni["Total"]["vFCP"] = rmNotaFiscal.valor_fcp.ToString("N2");
            _vendaIni["Total"]["vFCPST"] = rmNotaFiscal.valor_fcp_st.ToString("N2");
            _vendaIni["Total"]["vFCPSTRet"] = "0.00";

            // Both flags write vFCPUFDest, and MostrarFCP2 is checked second. When it is true,
            // MostrarFCP2 sets vFCPUFDest, to the same amount the first block would use. When it
            // is false, vFCPUFDest keeps the result of the MostrarFCP1 block. vICMSUFDest and
            // vICMSUFRemet depend only on MostrarFCP2.
            if (MostrarFCP1)
            {
                _vendaIni["Total"]["vFCPUFDest"] = rmNotaFiscal.FCPUFDest.ToString("N2");
            }
            else
            {
                _vendaIni["Total"]["vFCPUFDest"] = "0,00";
            }
            if (MostrarFCP2)
            {
                _vendaIni["Total"]["vFCPUFDest"] = rmNotaFiscal.FCPUFDest.ToString("N2");
                _vendaIni["Total"]["vICMSUFDest"] = rmNotaFiscal.ICMSUFDest.ToString("N2");
                _vendaIni["Total"]["vICMSUFRemet"] = rmNotaFiscal.ICMSUFRemet.ToString("N2");
            }
            else
            {
                _vendaIni["Total"]["vICMSUFDest"] = "0,00";
                _vendaIni["Total"]["vICMSUFRemet"] = "0,00";
            }

        }
    }
}
