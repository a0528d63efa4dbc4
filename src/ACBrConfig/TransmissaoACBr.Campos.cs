using System.Windows.Forms;

namespace ACBrConfig
{
    // Campos da transmissao usados pelas outras partes desta classe.
    public partial class TransmissaoACBr
    {
        // O XML autorizado (ou do evento) da ultima operacao, lido pelo ERP depois de cada chamada.
        public string XMLAutorizado = "";

        // Definido pelo chamador: "C" quando a nota e transmitida pela tela de consulta.
        public static string TipoTransmissao = "";

        /// <summary>
        /// Log files are kept in the application's startup folder.
        /// </summary>
        private static string ArquivoMensagem = Application.StartupPath + "\\logTransmissao.txt";
        private static string ArquivoNotasErro = Application.StartupPath + "\\logNotasErro.txt";
        private static string ArquivoNotasErroDuplicidade = Application.StartupPath + "\\logNotasErroDuplicidade.txt";
        private static string ArquivoNotasEnviadas = Application.StartupPath + "\\logNotasEnviadas.txt";

        /// <summary>
        /// These fields are static and shared by every instance. Each transmission reloads
        /// rmNotaFiscal through DadosNotaFiscal.
        /// </summary>
        private static POJOS.NfSaida rmNotaFiscal;
        private static POJOS.Pessoa rmDestinatario;
        private static POJOS.NfSaidaDocumentosReferenciados rmDocumentoReferenciado;
        private static POJOS.Fatura rmFatura;

        private string chaveGerada = "";
        private string TipoEmissao = "";
        private decimal TotalIpiDevol;
        private string PartilhaICMS = "N";
        private decimal vBaseICMSSimples;
        private POJOS.NfSaidaTransportador rmTransportador;
        private POJOS.VendaCartao rmDadosCartao;
    }
}
