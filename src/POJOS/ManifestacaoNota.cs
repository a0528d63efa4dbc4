/*
 * Holds one NF-e keyed by chave_nfe: issuer data, operation type, value, emission date, number,
 * serie, nsu, the whole XML as text, and the user and company ids.
 */
using System;

namespace POJOS
{
    public class ManifestacaoNota
    {
        public string chave_nfe { get; set; }
        public string cpfcnpj_emitente { get; set; }
        public string razao_social { get; set; }
        public string ie { get; set; }
        public string tipo_operacao { get; set; }
        public decimal valor_nf { get; set; }
        public DateTime data_emissao { get; set; }
        public int numero_nota { get; set; }
        public string serie { get; set; }
        public string nsu { get; set; }
        public string XML { get; set; }
        public int usuario_cadastro_id { get; set; }
        public int empresa_id { get; set; }
    }
}
