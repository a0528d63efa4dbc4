/*
 * Gives the fiscal-document transmission class its SAT and note-completion helpers. A switch turns
 * a numeric SAT or SEFAZ return code into a Portuguese message. DadosAdicionais builds the note's
 * additional-information text from system configuration, class fields and the current note, then
 * writes it into the shared _vendaIni INI object. RetornaCRT derives the regime code from the
 * company type, and two static helpers look up and delete saved notes by access key.
 * CarregaDadosEmpresa loads a company record by id, opening its own connection for the read.
 */
using System;
using System.Data.SqlClient;

namespace ACBrConfig
{
	public partial class TransmissaoACBr
    {
        /// <summary>
        /// Single INI document per TransmissaoACBr instance, built at construction and indexed as
        /// _vendaIni[section][key]. DadosAdicionais writes into it, so values written by earlier
        /// calls on the same object stay in place unless overwritten.
        /// </summary>
        private ACBrLib.Core.ACBrIniFile _vendaIni = new ACBrLib.Core.ACBrIniFile();
        /// <summary>
        /// Maps a SAT return code to its message text through a switch with one case per known
        /// code. Any code without a case, including zero, negative numbers and gaps in the ranges,
        /// gets the default text, so the result is never empty or null.
        /// </summary>
        private string RetornaMensagemRejeicaoSAT(int pCodigo)
        {
            // Starts empty, but every switch branch, including default, assigns it before the
            // return.
            string ls_retorno = "";
            // Codes 100 to 129 carry no "Rejeição:" prefix, 2xx to 5xx are mostly rejections with
            // a few "Alerta:" entries, and 6xx mixes plain texts with one rejection.
            switch (pCodigo)
            {
                // 100 and 101 are the success texts for a sale and for a cancellation; 102 and 103
                // are the same pair with a request to check inconsistencies.
                case 100:
                    ls_retorno = "CF-e-SAT processado com sucesso";
                    break;
                case 101:
                    ls_retorno = "CF-e-SAT de cancelamento processado com sucesso";
                    break;
                case 102:
                    ls_retorno = "CF-e-SAT processado – verificar inconsistências";
                    break;
                case 103:
                    ls_retorno = "CF-e-SAT de cancelamento processado – verificar inconsistências";
                    break;
                case 104:
                    ls_retorno = "Não Existe Atualização do Software";
                    break;
                case 105:
                    ls_retorno = "Lote recebido com sucesso";
                    break;
                case 106:
                    ls_retorno = "Lote Processado";
                    break;
                case 107:
                    ls_retorno = "Lote em Processamento";
                    break;
                case 108:
                    ls_retorno = "Lote não localizado";
                    break;
                case 109:
                    ls_retorno = "Serviço em Operação";
                    break;
                case 110:
                    ls_retorno = "Status SAT recebido com sucesso";
                    break;
                // Code 111 has no case, so it falls through to the default text.
                case 112:
                    ls_retorno = "Assinatura do AC Registrada";
                    break;
                case 113:
                    ls_retorno = "Consulta cadastro com uma ocorrência";
                    break;
                case 114:
                    ls_retorno = "Consulta cadastro com mais de uma ocorrência";
                    break;
                case 115:
                    ls_retorno = "Solicitação de dados efetuada com sucesso";
                    break;
                case 116:
                    ls_retorno = "Atualização do SB pendente";
                    break;
                case 117:
                    ls_retorno = "Solicitação de Arquivo de Parametrização efetuada com sucesso";
                    break;
                case 118:
                    ls_retorno = "Logs extraídos com sucesso";
                    break;
                case 119:
                    ls_retorno = "Comandos da SEFAZ pendentes";
                    break;
                case 120:
                    ls_retorno = "Não existem comandos da SEFAZ pendentes";
                    break;
                case 121:
                    ls_retorno = "Certificado Digital criado com sucesso";
                    break;
                case 122:
                    ls_retorno = "CRT recebido com sucesso";
                    break;
                case 123:
                    ls_retorno = "Adiar transmissão do lote";
                    break;
                case 124:
                    ls_retorno = "Adiar transmissão do CF-e";
                    break;
                case 125:
                    ls_retorno = "CF-e de teste de produção emitido com sucesso";
                    break;
                case 126:
                    ls_retorno = "CF-e de teste de ativação emitido com sucesso";
                    break;
                case 127:
                    ls_retorno = "Erro na emissão de CF-e de teste de produção";
                    break;
                case 128:
                    ls_retorno = "Erro na emissão de CF-e de teste de ativação";
                    break;
                case 129:
                    ls_retorno = "Solicitações de emissão de certificados excedidas. (Somente ocorrerá no ambiente de testes)";
                    break;
                // From here through 299 the texts are rejections, except 234 and 242, which are
                // alerts, and 266 and 267, which have no prefix.
                case 200:
                    ls_retorno = "Rejeição: Status do equipamento SAT difere do esperado";
                    break;
                case 201:
                    ls_retorno = "Rejeição: Falha na Verificação da Assinatura do Número de segurança";
                    break;
                case 202:
                    ls_retorno = "Rejeição: Falha no reconhecimento da autoria ou integridade do arquivo digital";
                    break;
                case 203:
                    ls_retorno = "Rejeição: Emissor não Autorizado para emissão da CF-e-SAT";
                    break;
                case 204:
                    ls_retorno = "Rejeição: Duplicidade de CF-e-SAT";
                    break;
                case 205:
                    ls_retorno = "Rejeição: Equipamento SAT encontra-se Ativo";
                    break;
                case 206:
                    ls_retorno = "Rejeição: Hora de Emissão do CF-e-SAT posterior à hora de recebimento.";
                    break;
                case 207:
                    ls_retorno = "Rejeição: CNPJ do emitente inválido";
                    break;
                case 208:
                    ls_retorno = "Rejeição: Equipamento SAT encontra-se Desativado";
                    break;
                case 209:
                    ls_retorno = "Rejeição: IE do emitente inválida";
                    break;
                case 210:
                    // The 30-minute limit is only part of the message text; this method enforces
                    // nothing and only reports what the code says.
                    ls_retorno = "Rejeição: Intervalo de tempo entre o CF-e-SAT emitido e a emissão do respectivo CF-e-SAT de cancelamento é maior que 30 (trinta) minutos.";
                    break;
                case 211:
                    ls_retorno = "Rejeição: CNPJ não corresponde ao informado no processo de transferência.";
                    break;
                case 212:
                    ls_retorno = "Rejeição: Data de Emissão do CF-e-SAT posterior à data de recebimento.";
                    break;
                case 213:
                    ls_retorno = "Rejeição: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital";
                    break;
                case 214:
                    ls_retorno = "Rejeição: Tamanho da mensagem excedeu o limite estabelecido";
                    break;
                case 215:
                    ls_retorno = "Rejeição: Falha no schema XML";
                    break;
                case 216:
                    ls_retorno = "Rejeição: Chave de Acesso difere da cadastrada";
                    break;
                case 217:
                    ls_retorno = "Rejeição: CF-e-SAT não consta na base de dados da SEFAZ";
                    break;
                case 218:
                    ls_retorno = "Rejeição: CF-e-SAT já esta cancelado na base de dados da SEFAZ";
                    break;
                case 219:
                    ls_retorno = "Rejeição: CNPJ não corresponde ao informado no processo de declaração de posse.";
                    break;
                case 220:
                    ls_retorno = "Rejeição: Valor do rateio do desconto sobre subtotal do item (N) inválido.";
                    break;
                case 221:
                    ls_retorno = "Rejeição: Aplicativo Comercial não vinculado ao SAT";
                    break;
                case 222:
                    ls_retorno = "Rejeição: Assinatura do Aplicativo Comercial inválida";
                    break;
                case 223:
                    ls_retorno = "Rejeição: CNPJ do transmissor do lote difere do CNPJ do transmissor da consulta";
                    break;
                case 224:
                    ls_retorno = "Rejeição: CNPJ da Software House inválido";
                    break;
                case 225:
                    ls_retorno = "Rejeição: Falha no Schema XML do lote de CFe";
                    break;
                case 226:
                    ls_retorno = "Rejeição: Código da UF do Emitente diverge da UF receptora";
                    break;
                case 227:
                    ls_retorno = "Rejeição: Erro na Chave de Acesso - Campo Id – falta a literal CFe";
                    break;
                case 228:
                    ls_retorno = "Rejeição: Valor do rateio do acréscimo sobre subtotal do item (N) inválido.";
                    break;
                case 229:
                    ls_retorno = "Rejeição: IE do emitente não informada";
                    break;
                case 230:
                    ls_retorno = "Rejeição: IE do emitente não autorizada para uso do SAT";
                    break;
                case 231:
                    ls_retorno = "Rejeição: IE do emitente não vinculada ao CNPJ";
                    break;
                case 232:
                    ls_retorno = "Rejeição: CNPJ do destinatário do CF-e-SAT de cancelamento diferente daquele do CF-e-SAT a ser cancelado.";
                    break;
                case 233:
                    ls_retorno = "Rejeição: CPF do destinatário do CF-e-SAT de cancelamento diferente daquele do CF-e-SAT a ser cancelado.";
                    break;
                // 234 reports a blank recipient name as an alert, while 458 reports the same
                // condition as a rejection.
                case 234:
                    ls_retorno = "Alerta: Razão Social/Nome do destinatário em branco";
                    break;
                case 235:
                    ls_retorno = "Rejeição: CNPJ do destinatario Invalido";
                    break;
                case 236:
                    ls_retorno = "Rejeição: Chave de Acesso com dígito verificador inválido";
                    break;
                case 237:
                    ls_retorno = "Rejeição: CPF do destinatario Invalido";
                    break;
                case 238:
                    ls_retorno = "Rejeição: CNPJ do emitente do CF-e-SAT de cancelamento diferente do CNPJ do CF-e-SAT a ser cancelado.";
                    break;
                case 239:
                    ls_retorno = "Rejeição: Versão do arquivo XML não suportada";
                    break;
                case 240:
                    ls_retorno = "Rejeição: Valor total do CF-e-SAT de cancelamento diferente do Valor total do CF-e-SAT a ser cancelado.";
                    break;
                case 241:
                    ls_retorno = "Rejeição: diferença de transmissão e recebimento da mensagem superior a 5 minutos.";
                    break;
                case 242:
                    ls_retorno = "Alerta: CFe dentro do lote estão fora de ordem.";
                    break;
                case 243:
                    ls_retorno = "Rejeição: XML Mal Formado";
                    break;
                case 244:
                    ls_retorno = "Rejeição: CNPJ do Certificado Digital difere do CNPJ da Matriz e do CNPJ do Emitente";
                    break;
                case 245:
                    ls_retorno = "Rejeição: CNPJ Emitente não autorizado para uso do SAT";
                    break;
                case 246:
                    ls_retorno = "Rejeição: Campo cUF inexistente no elemento cfeCabecMsg do SOAP Header";
                    break;
                case 247:
                    ls_retorno = "Rejeição: Sigla da UF do Emitente diverge da UF receptora";
                    break;
                case 248:
                    ls_retorno = "Rejeição: UF do Recibo diverge da UF autorizadora";
                    break;
                case 249:
                    ls_retorno = "Rejeição: UF da Chave de Acesso diverge da UF receptora";
                    break;
                case 250:
                    ls_retorno = "Rejeição: UF informada pelo SAT, não é atendida pelo Web Service";
                    break;
                case 251:
                    ls_retorno = "Rejeição: Certificado enviado não confere com o escolhido na declaração de posse";
                    break;
                case 252:
                    ls_retorno = "Rejeição: Ambiente informado diverge do Ambiente de recebimento";
                    break;
                case 253:
                    ls_retorno = "Rejeição: Digito Verificador da chave de acesso composta inválida";
                    break;
                case 254:
                    ls_retorno = "Rejeição: Elemento cfeCabecMsg inexistente no SOAP Header";
                    break;
                case 255:
                    ls_retorno = "Rejeição: CSR enviado inválido";
                    break;
                case 256:
                    ls_retorno = "Rejeição: CRT enviado inválido";
                    break;
                case 257:
                    ls_retorno = "Rejeição: Número do série do equipamento inválido";
                    break;
                case 258:
                    ls_retorno = "Rejeição: Data e/ou hora do envio inválida";
                    break;
                case 259:
                    ls_retorno = "Rejeição: Versão do leiaute inválida";
                    break;
                case 260:
                    ls_retorno = "Rejeição: UF inexistente";
                    break;
                case 261:
                    ls_retorno = "Rejeição: Assinatura digital não encontrada";
                    break;
                case 262:
                    ls_retorno = "Rejeição: CNPJ da software house não está ativo";
                    break;
                case 263:
                    ls_retorno = "Rejeição: CNPJ do contribuinte não está ativo";
                    break;
                case 264:
                    ls_retorno = "Rejeição: Base da receita federal está indisponível";
                    break;
                case 265:
                    ls_retorno = "Rejeição: Número de série inexistente no cadastro do equipamento";
                    break;
                case 266:
                    ls_retorno = "Falha na comunicação com a AC-SAT";
                    break;
                case 267:
                    ls_retorno = "Erro desconhecido na geração do certificado pela AC-SAT";
                    break;
                case 268:
                    ls_retorno = "Rejeição: Certificado está fora da data de validade.";
                    break;
                case 269:
                    ls_retorno = "Rejeição: Tipo de atividade inválida";
                    break;
                case 270:
                    ls_retorno = "Rejeição: Chave de acesso do CFe a ser cancelado inválido.";
                    break;
                case 271:
                    ls_retorno = "Rejeição: Ambiente informado no CF-e difere do Ambiente de recebimento cadastrado.";
                    break;
                case 272:
                    ls_retorno = "Rejeição: Valor do troco negativo.";
                    break;
                case 273:
                    ls_retorno = "Rejeição: Serviço Solicitado Inválido";
                    break;
                case 274:
                    ls_retorno = "Rejeição: Equipamento não possui declaração de posse";
                    break;
                case 275:
                    ls_retorno = "Rejeição: Status do equipamento diferente de Fabricado";
                    break;
                case 276:
                    ls_retorno = "Rejeição: Diferença de dias entre a data de emissão e de recepção maior que o prazo legal";
                    break;
                case 277:
                    ls_retorno = "Rejeição: CNPJ do emitente não está ativo junto à Sefaz na data de emissão";
                    break;
                case 278:
                    ls_retorno = "Rejeição: IE do emitente não está ativa junto à Sefaz na data de emissão";
                    break;
                // Code 279 has no case here; like any other gap it gets the default text.
                case 280:
                    ls_retorno = "Rejeição: Certificado Transmissor Inválido";
                    break;
                case 281:
                    ls_retorno = "Rejeição: Certificado Transmissor Data Validade";
                    break;
                case 282:
                    ls_retorno = "Rejeição: Certificado Transmissor sem CNPJ";
                    break;
                case 283:
                    ls_retorno = "Rejeição: Certificado Transmissor - erro Cadeia de Certificação";
                    break;
                case 284:
                    ls_retorno = "Rejeição: Certificado Transmissor revogado";
                    break;
                case 285:
                    ls_retorno = "Rejeição: Certificado Transmissor difere ICP-Brasil";
                    break;
                case 286:
                    ls_retorno = "Rejeição: Certificado Transmissor erro no acesso a LCR";
                    break;
                case 287:
                    ls_retorno = "Rejeição: Código Município do FG - ISSQN: dígito inválido. Exceto os códigos descritos no Anexo 2 que apresentam dígito inválido.";
                    break;
                case 288:
                    ls_retorno = "Rejeição: Data de emissão do CF-e-SAT a ser cancelado inválida";
                    break;
                case 289:
                    ls_retorno = "Rejeição: Código da UF informada diverge da UF solicitada";
                    break;
                case 290:
                    ls_retorno = "Rejeição: Certificado Assinatura inválido";
                    break;
                case 291:
                    ls_retorno = "Rejeição: Certificado Assinatura Data Validade";
                    break;
                case 292:
                    ls_retorno = "Rejeição: Certificado Assinatura sem CNPJ";
                    break;
                case 293:
                    ls_retorno = "Rejeição: Certificado Assinatura - erro Cadeia de Certificação";
                    break;
                case 294:
                    ls_retorno = "Rejeição: Certificado Assinatura revogado";
                    break;
                case 295:
                    ls_retorno = "Rejeição: Certificado Raiz difere dos Válidos";
                    break;
                case 296:
                    ls_retorno = "Rejeição: Certificado Assinatura erro no acesso a LCR";
                    break;
                case 297:
                    ls_retorno = "Rejeição: Assinatura difere do calculado";
                    break;
                case 298:
                    ls_retorno = "Rejeição: Assinatura difere do padrão do Projeto";
                    break;
                case 299:
                    ls_retorno = "Rejeição: Hora de emissão do CF-e-SAT a ser cancelado inválida";
                    break;
                // Codes 300 to 401 have no cases, so the first code after 299 that gets its own
                // text is 402.
                case 402:
                    ls_retorno = "Rejeição: XML da área de dados com codificação diferente de UTF-8";
                    break;
                case 403:
                    ls_retorno = "Rejeição: Versão do leiaute do CF-e-SAT não é válida";
                    break;
                case 404:
                    ls_retorno = "Rejeição: Uso de prefixo de namespace não permitido";
                    break;
                case 405:
                    ls_retorno = "Alerta: Versão do leiaute do CF-e-SAT não é a mais atual";
                    break;
                case 406:
                    ls_retorno = "Rejeição: Versão do Software Básico do SAT não é valida.";
                    break;
                case 407:
                    ls_retorno = "Rejeição: Indicador de CF-e-SAT cancelamento inválido (diferente de „C? e „?)";
                    break;
                case 408:
                    ls_retorno = "Rejeição: Valor total do CF-e-SAT maior que o somatório dos valores de Meio de Pagamento empregados em seu pagamento.";
                    break;
                case 409:
                    ls_retorno = "Rejeição: Valor total do CF-e-SAT supera o máximo permitido no arquivo de Parametrização de Uso";
                    break;
                case 410:
                    ls_retorno = "Rejeição: UF informada no campo cUF não é atendida pelo Web Service";
                    break;
                case 411:
                    ls_retorno = "Rejeição: Campo versaoDados inexistente no elemento cfeCabecMsg do SOAP Header";
                    break;
                case 412:
                    ls_retorno = "Rejeição: CFe de cancelamento não corresponde ao CFe anteriormente gerado";
                    break;
                case 420:
                    ls_retorno = "Rejeição: Cancelamento para CF-e-SAT já cancelado";
                    break;
                case 450:
                    ls_retorno = "Rejeição: Modelo da CF-e-SAT diferente de 59";
                    break;
                case 452:
                    ls_retorno = "Rejeição: número de série do SAT inválido ou não autorizado.";
                    break;
                case 453:
                    ls_retorno = "Rejeição: Ambiente de processamento inválido (diferente de 1 e 2)";
                    break;
                // Shares its text with code 224, so the message alone does not tell which of the
                // two codes came back.
                case 454:
                    ls_retorno = "Rejeição: CNPJ da Software House inválido";
                    break;
                case 455:
                    ls_retorno = "Rejeição: Assinatura do Aplicativo Comercial não é válida.";
                    break;
                case 456:
                    ls_retorno = "Rejeição: Código de Regime tributário invalido";
                    break;
                case 457:
                    ls_retorno = "Rejeição: Código de Natureza da Operação para ISSQN inválido";
                    break;
                // Code 457 and code 510 map to the same text.
                case 458:
                    ls_retorno = "Rejeição: Razão Social/Nome do destinatário em branco";
                    break;
                case 459:
                    ls_retorno = "Rejeição: Código do produto ou serviço em branco";
                    break;
                case 460:
                    ls_retorno = "Rejeição: GTIN do item (N) inválido";
                    break;
                case 461:
                    ls_retorno = "Rejeição: Descrição do produto ou serviço em branco";
                    break;
                case 462:
                    ls_retorno = "Rejeição: CFOP não é de operação de saída prevista para CF-e-SAT";
                    break;
                case 463:
                    ls_retorno = "Rejeição: Unidade comercial do produto ou serviço em branco";
                    break;
                case 464:
                    ls_retorno = "Rejeição: Quantidade Comercial do item (N) inválido";
                    break;
                case 465:
                    ls_retorno = "Rejeição: Valor unitário do item (N) inválido";
                    break;
                case 466:
                    ls_retorno = "Rejeição: Valor bruto do item (N) difere de quantidade * Valor Unitário, considerando regra de arred/trunc.";
                    break;
                case 467:
                    ls_retorno = "Rejeição: Regra de calculo do item (N) inválida";
                    break;
                case 468:
                    ls_retorno = "Rejeição: Valor do desconto do item (N) inválido";
                    break;
                case 469:
                    ls_retorno = "Rejeição: Valor de outras despesas acessórias do item (N) inválido.";
                    break;
                case 470:
                    ls_retorno = "Rejeição: Valor líquido do Item do CF-e difere de Valor Bruto de Produtos e Serviços - desconto + Outras Despesas Acessórias – rateio do desconto sobre subtotal + rateio do acréscimo sobre subtotal ";
                    break;
                case 471:
                    ls_retorno = "Rejeição: origem da mercadoria do item (N) inválido (difere de 0, 1, 2, 3, 4, 5, 6 e 7)";
                    break;
                case 472:
                    ls_retorno = "Rejeição: CST do Item (N) inválido (diferente de 00, 20, 90)";
                    break;
                case 473:
                    ls_retorno = "Rejeição: Alíquota efetiva do ICMS do item (N) inválido.";
                    break;
                case 474:
                    ls_retorno = "Rejeição: Valor líquido do ICMS do Item (N) difere de Valor do Item * Aliquota Efetiva";
                    break;
                case 475:
                    ls_retorno = "Rejeição: CST do Item (N) inválido (diferente de 40 e 41 e 50 e 60)";
                    break;
                case 476:
                    ls_retorno = "Rejeição: Código de situação da operação - Simples Nacional - do Item (N) inválido (diferente de 102, 300 e 500)";
                    break;
                case 477:
                    ls_retorno = "Rejeição: Código de situação da operação - Simples Nacional - do Item (N) inválido (diferente de 900)";
                    break;
                case 478:
                    ls_retorno = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 01 e 02)";
                    break;
                case 479:
                    ls_retorno = "Rejeição: Base de cálculo do PIS do item (N) inválido.";
                    break;
                case 480:
                    ls_retorno = "Rejeição: Alíquota do PIS do item (N) inválido.";
                    break;
                case 481:
                    ls_retorno = "Rejeição: Valor do PIS do Item (N) difere de Base de Calculo * Aliquota do PIS";
                    break;
                case 482:
                    ls_retorno = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 03)";
                    break;
                case 483:
                    ls_retorno = "Rejeição: Qtde Vendida do item (N) inválido.";
                    break;
                case 484:
                    ls_retorno = "Rejeição: Alíquota do PIS em R$ do item (N) inválido.";
                    break;
                case 485:
                    ls_retorno = "Rejeição: Valor do PIS do Item (N) difere de Qtde Vendida* Aliquota do PIS em R$";
                    break;
                case 486:
                    ls_retorno = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 04, 06, 07, 08 e 09)";
                    break;
                case 487:
                    ls_retorno = "Rejeição: Código de Situação Tributária do PIS inválido (diferente de 49)";
                    break;
                case 488:
                    ls_retorno = "Rejeição: Código de Situação Tributária do PIS Inválido (diferente de 99)";
                    break;
                case 489:
                    ls_retorno = "Rejeição: Valor do PIS do Item (N) difere de Qtde Vendida* Aliquota do PIS em R$ e difere de Base de Calculo * Aliquota do PIS";
                    break;
                case 490:
                    ls_retorno = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 01 e 02)";
                    break;
                case 491:
                    ls_retorno = "Rejeição: Base de cálculo do COFINS do item (N) inválido.";
                    break;
                case 492:
                    ls_retorno = "Rejeição: Alíquota da COFINS do item (N) inválido.";
                    break;
                case 493:
                    ls_retorno = "Rejeição: Valor da COFINS do Item (N) difere de Base de Calculo * Aliquota da COFINS";
                    break;
                case 494:
                    ls_retorno = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 03)";
                    break;
                case 495:
                    ls_retorno = "Rejeição: Valor do COFINS do Item (N) difere de Qtde Vendida* Aliquota do COFINS em R$ e difere de Base de Calculo * Aliquota do COFINS";
                    break;
                case 496:
                    ls_retorno = "Rejeição: Alíquota da COFINS em R$ do item (N) inválido.";
                    break;
                case 497:
                    ls_retorno = "Rejeição: Valor da COFINS do Item (N) difere de Qtde Vendida* Aliquota da COFINS em R$";
                    break;
                case 498:
                    ls_retorno = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 04, 06, 07, 08 e 09)";
                    break;
                case 499:
                    ls_retorno = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 49)";
                    break;
                case 500:
                    ls_retorno = "Rejeição: Código de Situação Tributária da COFINS Inválido (diferente de 99)";
                    break;
                // Code 501 and code 530 return identical text.
                case 501:
                    ls_retorno = "Rejeição: Operação com tributação de ISSQN sem informar a Inscrição Municipal";
                    break;
                case 502:
                    ls_retorno = "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes";
                    break;
                case 503:
                    ls_retorno = "Rejeição: Valor das deduções para o ISSQN do item (N) inválido.";
                    break;
                case 504:
                    ls_retorno = "Rejeição: Valor da Base de Calculo do ISSQN do Item (N) difere de Valor do Item - Valor das deduções";
                    break;
                case 505:
                    ls_retorno = "Rejeição: Alíquota efetiva do ISSQN do item (N) não é maior ou igual a 2,00 (2%) e menor ou igual a 5,00 (5%).";
                    break;
                // Unlike its neighbours, 506 has no "Rejeição:" prefix in its text.
                case 506:
                    ls_retorno = "Valor do ISSQN do Item (N) difere de Valor da Base de Calculo do ISSQN * Alíquota Efetiva do ISSQN";
                    break;
                case 507:
                    ls_retorno = "Rejeição: Indicador de rateio para ISSQN inválido";
                    break;
                case 508:
                    ls_retorno = "Rejeição: Item da lista de Serviços do ISSQN do item (N) inválido.";
                    break;
                case 509:
                    ls_retorno = "Rejeição: Código municipal de Tributação do ISSQN do Item (N) em branco.";
                    break;
                case 510:
                    ls_retorno = "Rejeição: Código de Natureza da Operação para ISSQN inválido";
                    break;
                case 511:
                    ls_retorno = "Rejeição: Indicador de Incentivo Fiscal do ISSQN do item (N) inválido (diferente de 1 e 2)";
                    break;
                case 512:
                    ls_retorno = "Rejeição: Total do PIS difere do somatório do PIS dos itens";
                    break;
                case 513:
                    ls_retorno = "Rejeição: Total do COFINS difere do somatório do COFINS dos itens";
                    break;
                case 514:
                    ls_retorno = "Rejeição: Total do PIS-ST difere do somatório do PIS-ST dos itens";
                    break;
                case 515:
                    ls_retorno = "Rejeição: Total do COFINS-STdifere do somatório do COFINS-ST dos itens";
                    break;
                case 516:
                    ls_retorno = "Rejeição: Total de Outras Despesas Acessórias difere do somatório de Outras Despesas Acessórias (acréscimo) dos itens";
                    break;
                case 517:
                    ls_retorno = "Rejeição: Total dos Itens difere do somatório do valor líquido dos itens";
                    break;
                case 518:
                    ls_retorno = "Rejeição: Informado grupo de totais do ISSQN sem informar grupo de valores de ISSQN";
                    break;
                case 519:
                    ls_retorno = "Rejeição: Total da BC do ISSQN difere do somatório da BC do ISSQN dos itens";
                    break;
                case 520:
                    ls_retorno = "Rejeição: Total do ISSQN difere do somatório do ISSQN dos itens";
                    break;
                case 521:
                    ls_retorno = "Rejeição: Total do PIS sobre serviços difere do somatório do PIS dos itens de serviços";
                    break;
                case 522:
                    ls_retorno = "Rejeição: Total do COFINS sobre serviços difere do somatório do COFINS dos itens de serviços";
                    break;
                case 523:
                    ls_retorno = "Rejeição: Total do PIS-ST sobre serviços difere do somatório do PIS-ST dos itens de serviços";
                    break;
                case 524:
                    ls_retorno = "Rejeição: Total do COFINS-ST sobre serviços difere do somatório do COFINS-ST dos itens de serviços";
                    break;
                case 525:
                    ls_retorno = "Rejeição: Valor de Desconto sobre total inválido.";
                    break;
                case 526:
                    ls_retorno = "Rejeição: Valor de Acréscimo sobre total inválido.";
                    break;
                case 527:
                    ls_retorno = "Rejeição: Código do Meio de Pagamento inválido";
                    break;
                case 528:
                    ls_retorno = "Rejeição: Valor do Meio de Pagamento inválido.";
                    break;
                case 529:
                    ls_retorno = "Rejeição: Valor de desconto sobre subtotal difere do somatório dos seus rateios nos itens.";
                    break;
                case 530:
                    ls_retorno = "Rejeição: Operação com tributação de ISSQN sem informar a Inscrição Municipal";
                    break;
                case 531:
                    ls_retorno = "Rejeição: Valor de acréscimo sobre subtotal difere do somatório dos seus rateios nos itens.";
                    break;
                case 532:
                    ls_retorno = "Rejeição: Total do ICMS difere do somatório dos itens";
                    break;
                case 533:
                    ls_retorno = "Rejeição: Valor aproximado dos tributos do CF-e-SAT – Lei 12741/12 inválido";
                    break;
                case 534:
                    ls_retorno = "Rejeição: Valor aproximado dos tributos do Produto ou serviço – Lei 12741/12 inválido.";
                    break;
                case 535:
                    ls_retorno = "Rejeição: código da credenciadora de cartão de débito ou crédito inválido";
                    break;
                case 537:
                    ls_retorno = "Rejeição: Total do Desconto difere do somatório dos itens";
                    break;
                // The message is a fixed literal, and the bracketed value inside it is returned as
                // written, never filled with a real key.
                case 539:
                    ls_retorno = "Rejeição: Duplicidade de CF-e-SAT, com diferença na Chave de Acesso [99999999999999999999999999999999999999999]";
                    break;
                case 540:
                    ls_retorno = "Rejeição: CNPJ da Software House + CNPJ do emitente assinado no campo “signAC” difere do informado no campo “CNPJvalue” ";
                    break;
                case 555:
                    ls_retorno = "Rejeição: Tipo autorizador do protocolo diverge do Órgão Autorizador";
                    break;
                case 564:
                    ls_retorno = "Rejeição: Total dos Produtos ou Serviços difere do somatório do valor dos Produtos ou Serviços dos itens";
                    break;
                // Codes 600 to 605 cover service outage, late reception and file problems; of
                // these, only 602 carries the "Rejeição:" prefix.
                case 600:
                    ls_retorno = "Serviço Temporariamente Indisponível";
                    break;
                case 601:
                    ls_retorno = "CF-e-SAT inidôneo por recepção fora do prazo";
                    break;
                case 602:
                    ls_retorno = "Rejeição: Status do equipamento não permite ativação";
                    break;
                case 603:
                    ls_retorno = "Arquivo inválido";
                    break;
                case 604:
                    ls_retorno = "Erro desconhecido na verificação de comandos";
                    break;
                case 605:
                    ls_retorno = "Tamanho do arquivo inválido";
                    break;
                // 999 is a catch-all code with its own text, separate from the default branch used
                // for codes that have no case at all.
                case 999:
                    ls_retorno = "Rejeição: Erro não catalogado";
                    break;
                // Reached by every code not listed above, such as 111, 279 or 350.
                default:
                    ls_retorno = "Rejeção não catalogada na nota técnica 2013/001.";
                    break;
            }
            // Callers get display text only; the code that produced it is not kept anywhere.
            return ls_retorno;
        }
        /// <summary>
        /// Builds the semicolon-separated complement text for the note and stores it in _vendaIni
        /// under DadosAdicionais/Complemento, then fills the Exporta section when the note's state
        /// is "EX". Besides its parameters it reads vBaseICMSSimples, TotalIpiDevol, rmNotaFiscal
        /// and system configuration. Those fields must already hold the current note's values, and
        /// rmNotaFiscal must not be null.
        /// </summary>
        private void DadosAdicionais(int idNota, decimal TotalNota, string vPartilhaICMS, decimal AliquotaICMSSimples)
        {
            // Approximate tax total shown in the text. It stays 0 when TotalNota is zero or
            // negative.
            decimal vMedia;
            vMedia = 0;
            // Calls GeraTotalTributos only for a positive total. Zero or negative totals skip it
            // and show 0.00.
            if (TotalNota > 0)
            {
                vMedia = UTEIS.UteisNfe.GeraTotalTributos(idNota);
            }
            decimal vPercIVA;
            vPercIVA = 0;
            // Starts empty, so the first concatenation makes the complement begin with a
            // semicolon.
            string infoNota = "";
            if (TotalNota > 0)
            {
                // Percentage of tax in the total. For example, vMedia 12.50 with TotalNota 250
                // gives 1250 / 250 = 5, shown as "5.00". The positive-total guard prevents a
                // division by zero.
                vPercIVA = (vMedia * 100) / TotalNota;
            }
            string vSimples;
            vSimples = "";
            string vObsIpiDevolvido;
            // The Simples Nacional text is only added when TipoEmpresa is "2". For other types
            // vSimples starts empty, and the complement then contains ";;Total aprox..." unless
            // extra configured text is appended.
            if (POJOS.ConfiguracaoSistema.TipoEmpresa == "2")
            {
                // With vPartilhaICMS equal to "S", the text is the fixed injunction notice and no
                // credit value is computed.
                if (vPartilhaICMS == "S")
                {
                    vSimples = "Liminar concedida com base na  Ações Diretas de Inconstitucionalidade Numero 5.464 e 5.469; Convênio ICMS nº 93/2015, cláusula nona isenta essa empresa Simples Nacional.";
                }
                else
                {
                    // Fixed notice, followed by the credit sentence appended below.
                    vSimples = "DOCUMENTO EMITIDO POR ME OU EPP OPTANTE PELO SIMPLES NACIONAL - NAO GERA DIREITO A CREDITO FISCAL DE IPI OU ICMS. ";
                    decimal vValorCreditoSimples;
                    vValorCreditoSimples = 0;
                    // With a zero or negative rate the credit stays 0. The sentence is still
                    // appended, showing R$ 0,00 at the given rate.
                    if (AliquotaICMSSimples > 0)
                    {
                        // Credit is rate times base divided by 100, handed to TruncateDecimal with
                        // 2 decimal places. For example, rate 1.25 and base 200.00 give 250 / 100
                        // = 2.5.
                        vValorCreditoSimples = UTEIS.UteisForms.TruncateDecimal(AliquotaICMSSimples * vBaseICMSSimples / 100, 2);

                    }
                    // Both the credit and the rate are formatted with ToString using the current
                    // culture. In a pt-BR culture, 1234.5 shows as "1.234,50".
                    vSimples = vSimples + " PERMITE O APROVEITAMENTO DO CREDITO DE ICMS NO VALOR DE R$: " + vValorCreditoSimples.ToString("###,##0.00") + "; CORRESPONDENTE A ALIQUOTA DE " + AliquotaICMSSimples.ToString("##0.00") + " %, NOS TERMOS DO ART. 23 DA LC 123/2006";
                }
            }
            // Configured extra text is joined directly onto vSimples with no separator. It
            // therefore lands in the same semicolon-delimited segment as the Simples notice.
            if (POJOS.ConfiguracaoSistema.info_complementar_nfe != "")
            {
                // removeCaracteresEspeciais is applied to each free-text value before it enters
                // the complement.
                vSimples += UTEIS.UteisForms.removeCaracteresEspeciais(POJOS.ConfiguracaoSistema.info_complementar_nfe);
            }
            // Adds the Simples/extra segment and the tax-total segment. With vSimples "X", 12.50
            // and 5 this gives ";X;Total aprox. Tributos  R$12.50 (5.00% ) -  Fonte IBPT", with
            // separators following the current culture.
            infoNota = infoNota + ";" + vSimples + ";Total aprox. Tributos  R$" + vMedia.ToString("###,##0.00") + " (" + vPercIVA.ToString("###,##0.00") + "% ) -  Fonte IBPT";
            // The reduction text is added only when the configured reduction converts to a value
            // above zero. If Convert.ToDecimal cannot convert the value, it throws before any INI
            // key is written.
            if (Convert.ToDecimal(POJOS.ConfiguracaoSistema.reducao_base_calculo_icms) > 0)
            {
                infoNota = infoNota + ";" + UTEIS.UteisForms.removeCaracteresEspeciais(POJOS.ConfiguracaoSistema.texto_reducao_base_calculo_icms);
            }
            vObsIpiDevolvido = "";
            // The IPI-returned segment appears only for a positive TotalIpiDevol.
            if (TotalIpiDevol > 0)
            {
                vObsIpiDevolvido = "IPI Devolvido R$: " + TotalIpiDevol.ToString("###,##0.00");
                infoNota = infoNota + ";" + vObsIpiDevolvido;
            }
            // The note's own observation is always appended last. When it is empty, the complement
            // therefore ends with a bare semicolon.
            infoNota = infoNota + ";" + UTEIS.UteisForms.removeCaracteresEspeciais(rmNotaFiscal.observacao);
            // Each call overwrites this one key with the full text built above; earlier calls
            // leave no segments behind.
            _vendaIni["DadosAdicionais"]["Complemento"] = infoNota;
            // Exporta keys are written only for state "EX". They take the issuing company's state
            // and city from UteisEmpresa, not values from the note.
            if (rmNotaFiscal.Estado == "EX")
            {
                // For notes not in state "EX", no Exporta key is written or cleared here, so
                // values from an earlier call on the same instance remain.
                _vendaIni["Exporta"]["UFSaidaPais"] = UTEIS.UteisEmpresa.Estado;
                _vendaIni["Exporta"]["xLocExporta"] = UTEIS.UteisEmpresa.Cidade;
            }
        }
        /// <summary>
        /// Returns the regime code as text from TipoEmpresa: "0" or "1" give "3", "2" gives "1",
        /// and any other value gives an empty string. The two checks are exclusive, so at most one
        /// of them sets the value.
        /// </summary>
        private string RetornaCRT()
        {
            string mRetorno;
            mRetorno = "";
            // String comparisons only, so a value with spaces or a different form of the number
            // matches neither branch.
            if (POJOS.ConfiguracaoSistema.TipoEmpresa == "0" || POJOS.ConfiguracaoSistema.TipoEmpresa == "1")
            {
                mRetorno = "3";
            }
            if (POJOS.ConfiguracaoSistema.TipoEmpresa == "2")
            {
                mRetorno = "1";
            }
            // The null check lets the method run before a note is loaded; in that case the
            // override below is skipped.
            if (!(rmNotaFiscal == null))
            {
                // Changes "1" to "3" only when all three hold: finNFe is "4", the company type
                // gave "1", and the mudar_regime_devolucao_nota setting is "S". An empty result
                // never gets the override.
                if (rmNotaFiscal.finNFe == "4" && mRetorno == "1" && POJOS.ConfiguracaoSistema.mudar_regime_devolucao_nota == "S")
                {
                    mRetorno = "3";
                }
            }
            // The result is an empty string when TipoEmpresa is not "0", "1" or "2", so callers
            // get no code in that case.
            return mRetorno;
        }
        /// <summary>
        /// Reports whether at least one saved note with the given access key exists. The query runs
        /// on a connection this method opens and disposes itself.
        /// </summary>
        private static bool ConsultaNotaDuplicata(string chaveNfe, DAO.NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            // Stays false when the query yields no rows or only null entries.
            var mRetorno = false;
            try
            {
                int v_contador;
                v_contador = 0;
                // Disposed at the end of the using block, also when the query throws.
                using (var c = new DB.ConexaoSql().Open())
                {
                    // Assigning the parameter only changes this method's local copy. The caller's
                    // DAO reference is left as it was, since it was not passed by ref.
                    rmNfSaidaDAO = new DAO.NfSaidaDAO(c);
                    // Each element returned for the key is checked, so a sequence of only nulls
                    // counts as no match.
                    foreach (var it in rmNfSaidaDAO.ConsultaNf_chavenfe(chaveNfe))
                    {
                        // Null items are skipped without counting. For example, results [row,
                        // null, row] give a count of 2.
                        if (it != null)
                        {
                            v_contador = v_contador + 1;
                        }
                    }
                    // Any count above zero gives true. Two or more matching rows give the same
                    // answer as one.
                    if (v_contador > 0)
                    {
                        mRetorno = true;
                    }
                }


            }
            catch (Exception ex)
            {
                // Logs with the method name as prefix before rethrowing. ArquivoMensagem must be a
                // static member, since this method is static.
                UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "ConsultaNotaDuplicata: " + ex.Message);
                // A bare throw rethrows the original exception with its stack trace, so the caller
                // still sees the failure after it is logged.
                throw;
            }
            // Reached only when no exception occurred.
            return mRetorno;
        }
        /// <summary>
        /// Deletes the given note through the caller's DAO inside the caller's transaction, then
        /// logs the deleted id. Committing or rolling back stays with the caller, which owns Tran.
        /// </summary>
        private static void ExcluirNotaDuplicata(POJOS.NfSaida rmNF, DAO.NfSaidaDAO rmNfSaidaDAO, SqlTransaction Tran)
        {
            try
            {
                // Runs before the log call, so nothing is logged when the delete throws.
                rmNfSaidaDAO.ExcluirRegistro(rmNF, Tran);
                // rmNF.nf_saida_id is read after the delete call and written to the log.
                UTEIS.UteisForms.ArquivoLog(ArquivoMensagem, "ExcluirNotaDuplicata: Excluir NFSaida: IdNFSaida: " + rmNF.nf_saida_id.ToString());
            }
            catch (Exception)
            {
                // Rethrows unchanged, so the caller sees the DAO's exception directly and can roll
                // back its transaction.
                throw;
            }
        }
        /// <summary>
        /// Looks up a company by its id given as text. It returns null for an empty id or one that
        /// fails ValidaConvertStringTOInt, and otherwise returns whatever LocalizarRegistro
        /// returns.
        /// </summary>
        private POJOS.Empresa CarregaDadosEmpresa(string Id)
        {
            POJOS.Empresa mRetorno = null;
            // An empty id returns null at once, before any connection is opened.
            if (Id == "")
            {
                return mRetorno;
            }
            try
            {
                // int.Parse below runs only after this check passes, so text the check rejects
                // never reaches it and never opens a connection.
                if (UTEIS.UteisForms.ValidaConvertStringTOInt(Id))
                {
                    DB.ConexaoSql mConexao = new DB.ConexaoSql();
                    // The handle from Open is disposed when the using block ends, including when
                    // LocalizarRegistro throws.
                    using (var p = mConexao.Open())
                    {
                        // Parses the id here, e.g. "12" becomes 12, and uses it as the key for the
                        // lookup.
                        mRetorno = new DAO.EmpresaDAO(p).LocalizarRegistro(int.Parse(Id));
                    }
                    // Called after the using block has already disposed the opened handle. It is
                    // skipped when the lookup throws, because the exception leaves the block
                    // first.
                    mConexao.Close();
                }
            }
            catch (Exception)
            {
                throw;
            }
            // Null here means either an empty id or an id that failed validation; the caller
            // cannot tell which from the result.
            return mRetorno;
        }
    }
}
