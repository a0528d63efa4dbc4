/*
 * Static, process-wide login and user ids, the last cStat text and the logo path.
 */
namespace POJOS
{
    public class ConfigRetaguarda
    {
        public static int IdLogin = 0;
        public static int IdUsuario = 0;
        public static string UltimocStat = "";
        public static string caminhoLogoEmpresa = "";
    }
}
