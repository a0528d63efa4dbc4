/*
 * Holds only telefone_celular, as a string, for a Pessoa's ContatoPessoa.
 */
namespace POJOS
{
    public class PessoaContato
    {
        public string telefone_celular { get; set; }
    }
}
