/*
 * Static fields shared by the whole process; TpEmis defaults to "1" and the rest to 0.
 */
namespace POJOS
{
    public class ConfigFrenteCaixa
    {
        public static int IdTerminal = 0;
        public static int StatusSefazRetorno = 0;
        public static string TpEmis = "1";
    }
}
