/*
 * Filled by UteisForms.LocalizarEmpresaContabilidade with the single CNPJ it reads.
 */
namespace POJOS
{
    public class EmpresaContabilidade
    {
        public string cnpj_empresa_contabilidade { get; set; }
    }
}
