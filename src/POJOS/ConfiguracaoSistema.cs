/*
 * Holds system settings in static fields, so a single assignment is seen by every later reader in
 * the process. Most settings are strings even when numeric, such as acbr_timeout_nfe "5000" or
 * AliquotaInterEstadual "0", so readers must parse them. Only AliquotaICMSSimplesNacional and
 * ContaBancariaIdBoleto are typed numbers.
 */
namespace POJOS
{
    public class ConfiguracaoSistema
    {
        public static string TipoEmissaoNFe = "1";
        public static string TipoEmpresa = "";
        public static string configura_IPI_ou_IPIDevol = "0";
        public static string contingencia_nfe_datahora = "";
        public static string contingencia_nfe_justificativa = "";
        public static string info_complementar_nfe = "";
        public static string mudar_regime_devolucao_nota = "";
        public static string texto_reducao_base_calculo_icms = "";
        public static string reducao_base_calculo_icms = "0";
        public static string AliquotaInterEstadual = "0";
        public static decimal AliquotaICMSSimplesNacional = 0;
        public static int ContaBancariaIdBoleto = 0;
        public static string LocalPagamentoIdBoleto = "0";
        /// <summary>
        /// The acbr_ fields keep retry and certificate settings as text; the empty strings remain
        /// until something assigns them.
        /// </summary>
        public static string acbr_ajustar_aut_nfe = "";
        public static string acbr_timeout_nfe = "5000";
        public static string acbr_aguardar_nfe = "0";
        public static string acbr_tentativas_nfe = "5";
        public static string acbr_intervalo_nfe = "1000";
        public static string acbr_numero_certificado = "";
        public static string acbr_caminho_certificado = "";
        public static string acbr_dadospfx_certificado = "";
        public static string acbr_senha_certificado = "";
        public static string acbr_cript = "";
        public static string acbr_httplib = "";
        public static string acbr_xmlsign = "";
        public static string certificado_ssl = "";
        public static string certificado_tsl = "";
        /// <summary>
        /// The e-mail settings, including the port, are also plain strings with empty defaults.
        /// </summary>
        public static string UsuarioEmail = "";
        public static string SenhaEmail = "";
        public static string ServidorEmail = "";
        public static string PortaEmail = "";
    }
}
