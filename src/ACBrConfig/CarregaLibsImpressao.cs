namespace ACBrConfig
{
    // As bibliotecas de impressao ficam carregadas durante todo o processo.
    public static class CarregaLibsImpressao
    {
        public static ACBrLib.NFe.ACBrNFe ACBrNFe_imp = new ACBrLib.NFe.ACBrNFe("", "");
        public static ACBrLib.Sat.ACBrSat ACBrSAT_imp = new ACBrLib.Sat.ACBrSat("", "");
        public static ACBrLib.Boleto.ACBrBoleto boleto_imp = new ACBrLib.Boleto.ACBrBoleto("", "");
    }
}
