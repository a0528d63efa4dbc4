// Stand-in for SEFAZ's records (a host that cannot be had), written for this project.
// The SEFAZ stand-in keeps its state in INI files under <program folder>\SEFAZ\, so one call sees what an earlier one did:
//   notas.ini      one section per authorised key: CNPJEmit, CNPJDest, xNome, IE, mod, serie, nNF, tpNF, dhEmi, vNF,
//                  cStat (100 authorised, 101 cancelled), nProt, dhRecbto, Ordem (the order authorised), XML (procNFe, one line);
//                  dhEmi and vNF as in the XML (ISO date, decimal point)
//   eventos.ini    one section per event "<tpEvento><key><nSeqEvento:00>": chNFe, tpEvento, nSeqEvento, CNPJ, nProt, dhRegEvento, XML
//   recibos.ini    one section per receipt number: chaves (keys sent, separated by ','), cStat and xMotivo (each note's,
//                  separated by '|'), dhRecbto
//   inutilizacoes.ini, contadores.ini (sequences: protocolo, recibo, ordem, ...)
using System.IO;
using ACBrLib.Core;

namespace ACBrLib.NFe
{
    internal static class SefazEstado
    {
        internal static readonly object Trava = new object();

        internal static string Pasta => Path.Combine(ACBrLibBase.PastaPrograma, "SEFAZ");

        internal static ACBrIniFile Ler(string nome) => ACBrIniFile.Ler(Path.Combine(Pasta, nome + ".ini"));

        internal static void Gravar(string nome, ACBrIniFile ini) => ini.Gravar(Path.Combine(Pasta, nome + ".ini"));

        // O proximo numero de uma sequencia (protocolo, recibo, ordem...), a partir de 1.
        internal static long Proximo(string contador)
        {
            lock (Trava)
            {
                var ini = Ler("contadores");
                long.TryParse(ini["Contadores"][contador], out var atual);
                ini["Contadores"][contador] = (++atual).ToString();
                Gravar("contadores", ini);
                return atual;
            }
        }
    }
}
