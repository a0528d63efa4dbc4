/*
 * Turns a numeric SAT return code into a Portuguese message for the operator, using one private
 * lookup on the partial TransmissaoACBr class. Codes are grouped by thousands. Going by the
 * message texts, each block from 4000 to 18000 holds the answers to one kind of SAT request, such
 * as activation, sale emission, cancellation, network setup or code change. The lookup keeps no
 * state, so it can be called in any order and as often as needed.
 */
namespace ACBrConfig
{
  using ACBrLib.Sat;

  public partial class TransmissaoACBr
    {

        /// <summary>
        /// Returns the message for pCodigo, or an empty string when no case matches. Only exact
        /// values match and there is no range logic, so 6011 or a negative number falls to the
        /// default even though it lies inside or near a known block. Several codes share identical
        /// texts, so the message alone cannot tell which request produced it; keep the numeric code
        /// with it when the origin matters.
        /// </summary>
        private string RetornaMensagemSATPorCodigo(int pCodigo)
        {
            // Starts empty so the result is defined before the switch runs; every case, default
            // included, overwrites it.
            string vRetorno = "";
            // Within each block the low three digits carry the outcome: 000 is the success answer,
            // numbers from 001 upward are specific failures, 098 means the device is still busy
            // and 099 is an unknown error. For example 12098 reaches "SAT em processamento." and
            // 6002 reaches "SAT ainda não ativado. Efetuar ativação."
            switch (pCodigo)
            {
                // 4000 block: activation answers, with the ICP-Brasil CSR outcomes at 4006 and
                // 4007.
                case 4000: vRetorno = "Ativado corretamente SAT Ativado com Sucesso."; break;
                case 4001: vRetorno = "Erro na criação do certificado processo de ativação foi interrompido."; break;
                case 4002: vRetorno = "SEFAZ não reconhece este SAT (CNPJ inválido) Verificar junto a SEFAZ o CNPJ cadastrado."; break;
                case 4003: vRetorno = "SAT já ativado SAT disponível para uso."; break;
                case 4004: vRetorno = "SAT com uso cessado SAT bloqueado por cessação de uso."; break;
                case 4005: vRetorno = "Erro de comunicação com a SEFAZ Tentar novamente."; break;
                case 4006: vRetorno = "CSR ICP-BRASIL criado com sucesso Processo de criação do CSR para certificação ICP-BRASIL com sucesso"; break;
                case 4007: vRetorno = "Erro na criação do CSR ICP-BRASIL Processo de criação do CSR para certificação ICP-BRASIL com erro"; break;
                case 4098: vRetorno = "SAT em processamento. Tente novamente."; break;
                case 4099: vRetorno = "Erro desconhecido na ativação Informar ao administrador."; break;
                // 5000 block: certificate transmission results.
                case 5000: vRetorno = "Certificado transmitido com Sucesso "; break;
                case 5001: vRetorno = "Código de ativação inválido."; break;
                case 5002: vRetorno = "Erro de comunicação com a SEFAZ. Tentar novamente."; break;
                case 5003: vRetorno = "Certificado Inválido "; break;
                case 5098: vRetorno = "SAT em processamento."; break;
                case 5099: vRetorno = "Erro desconhecido Informar o administrador."; break;
                // 6000 block: sale emission; 6000 signals that the returned content carries the
                // issued CF-e-SAT, and 6003 to 6009 cover linking and blocked states.
                case 6000: vRetorno = "Emitido com sucesso + conteúdo notas. Retorno CF-e-SAT ao AC para contingência."; break;
                case 6001: vRetorno = "Código de ativação inválido."; break;
                case 6002: vRetorno = "SAT ainda não ativado. Efetuar ativação."; break;
                case 6003: vRetorno = "SAT não vinculado ao AC Efetuar vinculação"; break;
                case 6004: vRetorno = "Vinculação do AC não confere Efetuar vinculação"; break;
                case 6005: vRetorno = "Tamanho do CF-e-SAT superior a 1.500KB"; break;
                case 6006: vRetorno = "SAT bloqueado pelo contribuinte"; break;
                case 6007: vRetorno = "SAT bloqueado pela SEFAZ"; break;
                case 6008: vRetorno = "SAT bloqueado por falta de comunicação"; break;
                case 6009: vRetorno = "SAT bloqueado, código de ativação incorreto"; break;
                case 6010: vRetorno = "Erro de validação do conteúdo."; break;
                case 6098: vRetorno = "SAT em processamento."; break;
                case 6099: vRetorno = "Erro desconhecido na emissão. Informar o administrador."; break;
                // 7000 block: cancellation results, repeating the blocked-device texts from the
                // emission block under other numbers, e.g. 6007 and 7004 both read "SAT bloqueado
                // pela SEFAZ".
                case 7000: vRetorno = "Cupom cancelado com sucesso + conteúdo CF-eSAT cancelado."; break;
                case 7001: vRetorno = "Código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 7002: vRetorno = "Cupom inválido Informar o administrador."; break;
                case 7003: vRetorno = "SAT bloqueado pelo contribuinte"; break;
                case 7004: vRetorno = "SAT bloqueado pela SEFAZ"; break;
                case 7005: vRetorno = "SAT bloqueado por falta de comunicação"; break;
                case 7006: vRetorno = "SAT bloqueado, código de ativação incorreto"; break;
                case 7007: vRetorno = "Erro de validação do conteúdo"; break;
                case 7098: vRetorno = "SAT em processamento."; break;
                case 7099: vRetorno = "Erro desconhecido no cancelamento."; break;
                // 8000 block has only success, busy and unknown-error answers, with no specific
                // failure codes.
                case 8000: vRetorno = "SAT em operação. Verifica se o SAT está ativo."; break;
                case 8098: vRetorno = "SAT em processamento."; break;
                case 8099: vRetorno = "Erro desconhecido. Informar o administrador."; break;
                // 9000 block: a test sale sent to SEFAZ to check communication.
                case 9000: vRetorno = "Emitido com sucesso Gera e envia um cupom de teste para SEFAZ, para verificar a comunicação."; break;
                case 9001: vRetorno = "código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 9002: vRetorno = "SAT ainda não ativado. Efetuar ativação "; break;
                case 9098: vRetorno = "SAT em processamento."; break;
                case 9099: vRetorno = "Erro desconhecido Informar o "; break;
                // From here codes have five digits and the first two select the block, so 10001
                // belongs to block 10, not block 1.
                case 10000: vRetorno = "Resposta com Sucesso. Informações de status do SAT."; break;
                case 10001: vRetorno = "Código de ativação inválido"; break;
                case 10098: vRetorno = "SAT em processamento."; break;
                case 10099: vRetorno = "Erro desconhecido Informar o administrador."; break;
                // 11000 block: 11003 means the requested session does not exist and the caller has
                // to run it again.
                case 11000: vRetorno = "Emitido com sucesso Retorna o conteúdo do CF-ao AC."; break;
                case 11001: vRetorno = "código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 11002: vRetorno = "SAT ainda não ativado. Efetuar ativação."; break;
                case 11003: vRetorno = "Sessão não existe. AC deve executar a sessão novamente."; break;
                case 11098: vRetorno = "SAT em processamento."; break;
                case 11099: vRetorno = "Erro desconhecido. Informar o administrador."; break;
                // 12000 block: network configuration.
                case 12000: vRetorno = "Rede Configurada com Sucesso"; break;
                case 12001: vRetorno = "código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 12002: vRetorno = "Dados fora do padrão a ser informado Corrigir dados"; break;
                case 12098: vRetorno = "SAT em processamento."; break;
                case 12099: vRetorno = "Erro desconhecido Informar o administrador."; break;
                // 13000 block: AC signature setup; 13004 reports that the signed CNPJ pair differs
                // from the informed CNPJ value.
                case 13000: vRetorno = "Assinatura do AC"; break;
                case 13001: vRetorno = "código ativação inválido Verificar o código e tentar mais uma vez."; break;
                case 13002: vRetorno = "Erro de comunicação com a SEFAZ"; break;
                case 13003: vRetorno = "Assinatura fora do padrão informado Corrigir dados"; break;
                case 13004: vRetorno = "CNPJ da Software House + CNPJ do emitente assinado no campo “signAC” difere do informado no campo “CNPJvalue” Corrigir dados"; break;
                case 13098: vRetorno = "SAT em processamento."; break;
                case 13099: vRetorno = "Erro desconhecido Informar o administrador."; break;
                // 14000 block: software update, where 14002 reports an update still running rather
                // than a failure.
                case 14000: vRetorno = "Software Atualizado com Sucesso "; break;
                case 14001: vRetorno = "Código de ativação inválido."; break;
                case 14002: vRetorno = "Atualização em Andamento"; break;
                case 14003: vRetorno = "Erro na atualização Não foi possível Atualizar o SAT."; break;
                case 14004: vRetorno = "Arquivo de atualização inválido"; break;
                case 14098: vRetorno = "SAT em processamento."; break;
                case 14099: vRetorno = "Erro desconhecido Informar o administrador."; break;
                case 15000: vRetorno = "Transferência completa Arquivos de Logs extraídos"; break;
                case 15001: vRetorno = "Código de ativação inválido."; break;
                case 15002: vRetorno = "Transferência em andamento"; break;
                case 15098: vRetorno = "SAT em processamento."; break;
                case 15099: vRetorno = "Erro desconhecido Informar o administrador."; break;
                // 16000 and 17000 blocks are the lock and unlock pair; 16002 reports a device that
                // is already locked.
                case 16000: vRetorno = "Equipamento SAT bloqueado com sucesso."; break;
                case 16001: vRetorno = "Código de ativação inválido."; break;
                case 16002: vRetorno = "Equipamento SAT já está bloqueado."; break;
                case 16003: vRetorno = "Erro de comunicação com a SEFAZ"; break;
                case 16004: vRetorno = "Não existe parametrização de bloqueio disponível."; break;
                case 16098: vRetorno = "SAT em processamento."; break;
                case 16099: vRetorno = "Erro desconhecido Informar o administrador."; break;
                case 17000: vRetorno = "Equipamento SAT desbloqueado com sucesso."; break;
                case 17001: vRetorno = "Código de ativação inválido."; break;
                case 17002: vRetorno = "SAT bloqueado pelo contribuinte. Verifique configurações na SEFAZ"; break;
                case 17003: vRetorno = "SAT bloqueado pela SEFAZ"; break;
                case 17004: vRetorno = "Erro de comunicação com a SEFAZ"; break;
                case 17098: vRetorno = "SAT em processamento."; break;
                case 17099: vRetorno = "Erro desconhecido Informar o administrador."; break;
                // 18000 block: activation code change, with 18002 for a wrong emergency code.
                case 18000: vRetorno = "Código de ativação alterado com sucesso."; break;
                case 18001: vRetorno = "Código de ativação inválido."; break;
                case 18002: vRetorno = "Código de ativação de emergência Incorreto."; break;
                case 18098: vRetorno = "SAT em processamento."; break;
                case 18099: vRetorno = "Erro desconhecido Informar o administrador."; break;
                // Any code not listed lands here and gives the same empty result as the initial
                // value, so callers can test for an empty string to detect an unmapped code.
                default: vRetorno = ""; break;
            }

            // Single exit point; every assignment is a string literal, so the result is never
            // null.
            return vRetorno;
        }
  }
}
