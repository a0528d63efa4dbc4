/*
 * Holds only codigo_anp, the one column ProdutoDAO.LocalizarRegistro reads.
 */
namespace POJOS
{
    public class Produto
    {
        public string codigo_anp { get; set; }
    }
}
