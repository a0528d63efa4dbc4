/*
 * Holds three authorized CNPJ strings and nothing else about the company.
 */
namespace POJOS
{
    public class Empresa
    {
        public string cnpj_autorizado1 { get; set; }
        public string cnpj_autorizado2 { get; set; }
        public string cnpj_autorizado3 { get; set; }
    }
}
