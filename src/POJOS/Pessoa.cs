/*
 * The nested document, address and contact objects start out created, so DocumentoPessoa.cpfCnpj
 * can be read without a null check unless the object is replaced.
 */
namespace POJOS
{
    public class Pessoa
    {
        public string nome_pessoa { get; set; }
        public string razao_social { get; set; }
        public PessoaDocumento DocumentoPessoa { get; set; } = new PessoaDocumento();
        public PessoaEndereco EnderecoPessoa { get; set; } = new PessoaEndereco();
        public PessoaContato ContatoPessoa { get; set; } = new PessoaContato();
    }
}
