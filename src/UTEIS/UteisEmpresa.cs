/*
 * Static fields hold the issuer's data for the whole process; strings start as "" rather than
 * null, and ints start at 0. UteisForms.LocalizarEmpresaContabilidade reads IdEmpresa, so
 * IdEmpresa must be set first.
 */
namespace UTEIS
{
    // Os dados da empresa emitente, preenchidos pelo ERP no login.
    public static class UteisEmpresa
    {
        public static int IdEmpresa;
        public static string Cnpj = "";
        public static string Ie = "";
        public static string Im = "";
        public static string RazaoSocial = "";
        public static string NomeEmpresa = "";
        public static string Telefone = "";
        public static string Cep = "";
        public static string Logradouro = "";
        public static string Numero = "";
        public static string complemento = "";
        public static string Bairro = "";
        public static string CodIbge = "";
        public static string Cidade = "";
        public static string Estado = "";
        public static int CodigoUf;
        /// <summary>
        /// NFEAMBIENTE is a string defaulting to "2", while tpAmb_mdfe is an int defaulting to 2;
        /// both keep those values until assigned.
        /// </summary>
        public static string NFEAMBIENTE = "2";
        public static string Email = "";
        public static string WebSite = "";
        public static string IdToken = "";
        public static string Token = "";
        public static int tpAmb_mdfe = 2;
    }
}
