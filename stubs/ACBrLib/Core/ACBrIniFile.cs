// Stand-in for ACBrLib's INI class (ACBrLib.Core.ACBrIniFile), written for this project from its callers only.
// Sections and keys are case-insensitive and trimmed, as in INI files; a missing key reads "".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ACBrLib.Core
{
    public class ACBrIniSection : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<string> chaves = new List<string>();
        private readonly Dictionary<string, string> valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ACBrIniSection(string name) { Name = name; }

        public string Name { get; }

        public int Count => chaves.Count;

        public string this[string key]
        {
            get => valores.TryGetValue(key.Trim(), out var valor) ? valor : "";
            set
            {
                key = key.Trim();
                if (!valores.ContainsKey(key)) chaves.Add(key);
                valores[key] = (value ?? "").Replace("\r", "").Replace("\n", "");
            }
        }

        internal bool ContainsKey(string key) => valores.ContainsKey(key.Trim());

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() =>
            chaves.Select(c => new KeyValuePair<string, string>(c, valores[c])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ACBrIniFile : IEnumerable<ACBrIniSection>
    {
        private readonly List<ACBrIniSection> secoes = new List<ACBrIniSection>();

        public int SectionCount => secoes.Count;

        public ACBrIniSection this[string section]
        {
            get
            {
                section = section.Trim();
                var secao = secoes.FirstOrDefault(s => string.Equals(s.Name, section, StringComparison.OrdinalIgnoreCase));
                if (secao == null)
                {
                    secao = new ACBrIniSection(section);
                    secoes.Add(secao);
                }
                return secao;
            }
        }

        // Um indice alem do fim lanca ArgumentOutOfRangeException, como uma lista.
        public ACBrIniSection this[int index] => secoes[index];

        internal bool Contains(string section) => secoes.Any(s => string.Equals(s.Name, section.Trim(), StringComparison.OrdinalIgnoreCase));

        internal void Remove(string section) => secoes.RemoveAll(s => string.Equals(s.Name, section.Trim(), StringComparison.OrdinalIgnoreCase));

        public static ACBrIniFile Parse(string ini) => Parse(ini, null);

        public static ACBrIniFile Parse(string ini, Encoding encoding)
        {
            var arquivo = new ACBrIniFile();
            ACBrIniSection atual = null;
            foreach (var bruta in (ini ?? "").Split('\n'))
            {
                var linha = bruta.Trim();
                if (linha.Length == 0 || linha[0] == ';' || linha[0] == '#') continue;
                if (linha[0] == '[' && linha.EndsWith("]"))
                {
                    atual = arquivo[linha.Substring(1, linha.Length - 2)];
                    continue;
                }
                var igual = linha.IndexOf('=');
                if (igual <= 0 || atual == null) continue;
                atual[linha.Substring(0, igual)] = linha.Substring(igual + 1).Trim();
            }
            return arquivo;
        }

        public override string ToString()
        {
            var texto = new StringBuilder();
            foreach (var secao in secoes)
            {
                if (texto.Length > 0) texto.Append("\r\n");
                texto.Append('[').Append(secao.Name).Append("]\r\n");
                foreach (var par in secao) texto.Append(par.Key).Append('=').Append(par.Value).Append("\r\n");
            }
            return texto.ToString();
        }

        internal static ACBrIniFile Ler(string arquivo) =>
            File.Exists(arquivo) ? Parse(File.ReadAllText(arquivo, Encoding.UTF8)) : new ACBrIniFile();

        internal void Gravar(string arquivo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllText(arquivo, ToString(), Encoding.UTF8);
        }

        public IEnumerator<ACBrIniSection> GetEnumerator() => secoes.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
