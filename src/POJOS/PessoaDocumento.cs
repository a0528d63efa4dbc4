/*
 * Holds a Pessoa's cpfCnpj and ie, both as strings.
 */
namespace POJOS
{
    public class PessoaDocumento
    {
        public string cpfCnpj { get; set; }
        public string ie { get; set; }
    }
}
