/*
 * The three values RemessaEnviadaDAO.InserirRegistro writes; there is no id property.
 */
namespace POJOS
{
    public class RemessaEnviada
    {
        public int numero_remessa { get; set; }
        public int empresa_id { get; set; }
        public int usuario_cadastro_id { get; set; }
    }
}
