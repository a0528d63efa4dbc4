/*
 * Holds a Pessoa's address. Every part is a string, including numero, cep and codibge; the only
 * exception is codigo_pais, which is an int.
 */
namespace POJOS
{
    public class PessoaEndereco
    {
        public string logradouro { get; set; }
        public string numero { get; set; }
        public string complemento { get; set; }
        public string bairro { get; set; }
        public string codibge { get; set; }
        public string Cidade { get; set; }
        public string Estado { get; set; }
        public string cep { get; set; }
        public int codigo_pais { get; set; }
        public string nome_pais { get; set; }
    }
}
