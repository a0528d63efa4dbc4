// Stand-in for ACBrLib's common base (configuration, paths), written for this project from its callers only.
// The configuration is one INI file beside the program (ACBrLib.ini): ConfigGravarValor writes a key into it at once
// and every instance reads it afresh, so what one instance configured holds for all later ones.
using System;
using System.Globalization;
using System.IO;

namespace ACBrLib.Core
{
    public enum ACBrSessao
    {
        Principal, NFe, DFe, DANFE, Email, Emitente, CTe, MDFe, Cedente, Banco, Boleto, BoletoRemessa, SAT, PosPrinter
    }

    public abstract class ACBrLibBase : IDisposable
    {
        private static readonly object trava = new object();

        // A pasta do programa: a mesma Application.StartupPath dos chamadores.
        public static string PastaPrograma => System.Windows.Forms.Application.StartupPath;

        /// <summary>
        /// eChaveCrypt is ignored here. ACBrLib uses it to encrypt the passwords kept in the
        /// configuration INI.
        /// </summary>
        protected ACBrLibBase(string eArqConfig, string eChaveCrypt)
        {
            ArquivoConfig = string.IsNullOrEmpty(eArqConfig) ? Path.Combine(PastaPrograma, "ACBrLib.ini") : Caminho(eArqConfig);
        }

        internal string ArquivoConfig { get; }

        /// <summary>
        /// Written to the file at once, unlike ACBrLib, which keeps it in memory until ConfigGravar
        /// saves it.
        /// </summary>
        public void ConfigGravarValor(ACBrSessao eSessao, string eChave, object value)
        {
            string valor;
            if (value is bool b) valor = b ? "1" : "0";
            else if (value is Enum) valor = Convert.ToInt32(value).ToString();
            else valor = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            lock (trava)
            {
                var ini = ACBrIniFile.Ler(ArquivoConfig);
                ini[eSessao.ToString()][eChave] = valor;
                ini.Gravar(ArquivoConfig);
            }
        }

        public void ConfigGravar(string eArqConfig = "")
        {
            lock (trava)
            {
                var ini = ACBrIniFile.Ler(ArquivoConfig);
                ini.Gravar(string.IsNullOrEmpty(eArqConfig) ? ArquivoConfig : Caminho(eArqConfig));
            }
        }

        internal string ConfigLerValor(ACBrSessao eSessao, string eChave)
        {
            lock (trava) return ACBrIniFile.Ler(ArquivoConfig)[eSessao.ToString()][eChave];
        }

        internal string Config(ACBrSessao sessao, string chave, string padrao)
        {
            var valor = ConfigLerValor(sessao, chave);
            return valor == "" ? padrao : valor;
        }

        internal bool ConfigBool(ACBrSessao sessao, string chave, bool padrao)
        {
            var valor = ConfigLerValor(sessao, chave);
            return valor == "" ? padrao : valor == "1" || valor.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        // Uma pasta da configuracao, relativa a pasta do programa quando nao e absoluta.
        internal string ConfigPasta(ACBrSessao sessao, string chave, string padrao) =>
            Path.Combine(PastaPrograma, Caminho(Config(sessao, chave, padrao)));

        // Os chamadores montam caminhos do Windows ("\\"); aqui eles valem nas duas plataformas.
        internal static string Caminho(string caminho) => (caminho ?? "").Replace('\\', Path.DirectorySeparatorChar);

        public virtual void Dispose() { }
    }

    // As impressoras sao dispositivos: uma impressao e um arquivo de texto na pasta IMPRESSORA ao lado do programa.
    internal static class Impressora
    {
        private static int sequencia;

        internal static string Imprimir(string documento, string texto)
        {
            var pasta = Path.Combine(ACBrLibBase.PastaPrograma, "IMPRESSORA");
            Directory.CreateDirectory(pasta);
            var arquivo = Path.Combine(pasta, $"{DateTime.Now:yyyyMMddHHmmssfff}-{++sequencia:0000}-{documento}.txt");
            File.WriteAllText(arquivo, texto);
            return arquivo;
        }
    }
}
