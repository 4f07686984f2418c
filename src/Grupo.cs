/*
 * Holds groups of part numbers that share one calibration, loaded from an INI-like text. A
 * bracketed header line gives the group name plus pipe-separated options, and the plain lines
 * after it are the part numbers. Ler and LerTexto both feed LerLinhas, which uses Valores to turn
 * options such as "nominal 52/47" into per-step arrays. DaPeca finds a part's group by comparing
 * numbers through Chave, and Arquivos matches a group's numbers to .eus files in a folder using
 * the same key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AssistenteCalibracao
{
    // Memoria de grupos: conjuntos de pecas que tem a mesma calibracao.
    // O operador informa um numero de peca e o programa da a lista do grupo pronta,
    // com os arquivos .eus que abrem de uma vez.
    public class Grupo
    {
        public string Nome;
        public bool DuasValvulas;
        /// <summary>
        /// Part numbers as written in the file, in file order.
        /// </summary>
        public List<string> Numeros = new List<string>();
        /// <summary>
        /// One array for each valid "antes" option, in header order.
        /// </summary>
        public List<int[]> NominaisAntes = new List<int[]>();
        /// <summary>
        /// Nominal, Velocidade, Bip and Desvio stay null when their option is absent or invalid.
        /// </summary>
        public int[] Nominal;     // % por etapa
        public int[] Velocidade;  // rpm por etapa
        public int[] Bip;         // ms por etapa
        /// <summary>
        /// Step names from the "etapas" option, keeping their original case. Null when the option
        /// is missing or doesn't give 1 to MaxEtapas names.
        /// </summary>
        public string[] Etapas;
        public const int MaxEtapas = 10;
        /// <summary>
        /// Set by an "aplicar etapas" option.
        /// </summary>
        public bool Estrutura;
        public int[] Desvio;      // % de alivio por etapa

        /// <summary>
        /// Normalizes a part number for comparison by trimming, dropping trailing dots and
        /// lowercasing, so " AB-12. " and "ab-12" give the same key. Null gives an empty key.
        /// </summary>
        public static string Chave(string numero)
        {
            return (numero ?? "").Trim().TrimEnd('.').Trim().ToLowerInvariant();
        }

        public static List<Grupo> Ler(string caminho)
        {
            // A missing file just means there are no groups yet.
            if (!File.Exists(caminho))
            {
                return new List<Grupo>();
            }
            // Encoding.Default reads the file in the system's ANSI code page.
            return LerLinhas(File.ReadAllLines(caminho, Encoding.Default));
        }

        // O mesmo mapa, vindo do texto, sem tocar em disco.
        public static List<Grupo> LerTexto(string texto)
        {
            return LerLinhas((texto ?? "").Replace("\r\n", "\n").Split('\n'));
        }

        /// <summary>
        /// Lines before the first header are ignored. Blank lines and lines starting with ';' are
        /// skipped anywhere.
        /// </summary>
        private static List<Grupo> LerLinhas(string[] linhas)
        {
            List<Grupo> saida = new List<Grupo>();
            Grupo atual = null;
            foreach (string cru in linhas)
            {
                string l = cru.Trim();
                if (l.Length == 0 || l.StartsWith(";"))
                {
                    continue;
                }
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    // Only the first '|' separates the name from the options. opcoes is a
                    // lowercased copy used for matching, while resto keeps the original case for
                    // step names.
                    string cab = l.Substring(1, l.Length - 2);
                    string opcoes = "";
                    string resto = "";
                    int cano = cab.IndexOf('|');
                    if (cano >= 0)
                    {
                        resto = cab.Substring(cano + 1);
                        opcoes = resto.ToLowerInvariant();
                        cab = cab.Substring(0, cano);
                    }
                    atual = new Grupo();
                    atual.Nome = cab.Trim();
                    // Accepts the option with or without the accent.
                    atual.DuasValvulas = opcoes.Contains("2 valvulas") || opcoes.Contains("2 válvulas");
                    // Allowed ranges are 1 to 999 for nominal and desvio, 100 to 3000 for
                    // velocidade, and 500 to 4500 for bip.
                    atual.Nominal = Valores(opcoes, "nominal", 1, 999);
                    atual.Velocidade = Valores(opcoes, "velocidade", 100, 3000);
                    atual.Bip = Valores(opcoes, "bip", 500, 4500);
                    atual.Desvio = Valores(opcoes, "desvio", 1, 999);
                    foreach (string bit in opcoes.Split('|'))
                    {
                        if (bit.Trim() == "aplicar etapas")
                        {
                            atual.Estrutura = true;
                        }
                    }
                    foreach (string bit in resto.Split('|'))
                    {
                        string b = bit.Trim();
                        // Step names come from resto so they keep their case: "Etapas Alta /
                        // Baixa" gives {"Alta", "Baixa"}. Empty names between slashes are dropped.
                        if (b.ToLowerInvariant().StartsWith("etapas "))
                        {
                            List<string> nomes = new List<string>();
                            foreach (string n in b.Substring(7).Split('/'))
                            {
                                if (n.Trim().Length > 0)
                                {
                                    nomes.Add(n.Trim());
                                }
                            }
                            if (nomes.Count >= 1 && nomes.Count <= MaxEtapas)
                            {
                                atual.Etapas = nomes.ToArray();
                            }
                        }
                    }
                    // Unlike the other options, "antes" may repeat, and each valid occurrence is
                    // kept in order.
                    foreach (string bit in opcoes.Split('|'))
                    {
                        int[] alt = Valores(bit, "antes", 1, 999);
                        if (alt != null)
                        {
                            atual.NominaisAntes.Add(alt);
                        }
                    }
                    saida.Add(atual);
                }
                else if (atual != null)
                {
                    // Numbers are stored as written; comparisons go through Chave.
                    atual.Numeros.Add(l);
                }
            }
            return saida;
        }

        // "nominal 52/47" -> lista dos valores por etapa. Tem que bater com a quantidade exata.
        private static int[] Valores(string opcoes, string nome, int min, int max)
        {
            // Takes the first option that starts with the name and a space and whose values are
            // all valid, with "-" standing for 0. Example: "nominal 52/-/47" gives {52, 0, 47}.
            // "nominal 52/abc" is rejected because one of its two values fails, and the next
            // matching option is tried.
            foreach (string bit in opcoes.Split('|'))
            {
                string b = bit.Trim();
                if (b.StartsWith(nome + " "))
                {
                    string[] bits = b.Substring(nome.Length).Trim().Split('/');
                    List<int> saida = new List<int>();
                    foreach (string x in bits)
                    {
                        string t = x.Trim();
                        if (t == "-")
                        {
                            saida.Add(0);
                            continue;
                        }
                        int n;
                        if (int.TryParse(t, out n) && n >= min && n <= max)
                        {
                            saida.Add(n);
                        }
                    }
                    // Any value that fails to parse or falls out of range makes the counts differ,
                    // which rejects the whole option.
                    if (saida.Count == bits.Length && saida.Count >= 1 && saida.Count <= MaxEtapas)
                    {
                        return saida.ToArray();
                    }
                }
            }
            return null;
        }

        public static Grupo DaPeca(List<Grupo> grupos, string peca)
        {
            // An empty key returns null without searching.
            string chave = Chave(peca);
            if (chave.Length == 0)
            {
                return null;
            }
            // The first group in file order that lists the number wins.
            foreach (Grupo g in grupos)
            {
                foreach (string n in g.Numeros)
                {
                    if (Chave(n) == chave)
                    {
                        return g;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the .eus files whose base name matches a group number by key and returns
        /// (number, path) pairs. Numbers with no file are appended to semArquivo, which the caller
        /// must supply.
        /// </summary>
        public static List<KeyValuePair<string, string>> Arquivos(string pastaEus, Grupo g, List<string> semArquivo)
        {
            Dictionary<string, string> mapa = new Dictionary<string, string>();
            // A missing or unreadable folder leaves the map empty, so every number ends up in
            // semArquivo.
            try
            {
                // When several files share a key, only the first one GetFiles returns is kept.
                foreach (string f in Directory.GetFiles(pastaEus))
                {
                    if (f.EndsWith(".eus", StringComparison.OrdinalIgnoreCase))
                    {
                        string k = Chave(Path.GetFileNameWithoutExtension(f));
                        if (!mapa.ContainsKey(k))
                        {
                            mapa[k] = f;
                        }
                    }
                }
            }
            catch
            {
            }
            List<KeyValuePair<string, string>> achados = new List<KeyValuePair<string, string>>();
            Dictionary<string, bool> vistos = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in g.Numeros)
            {
                string caminho;
                if (!mapa.TryGetValue(Chave(n), out caminho))
                {
                    semArquivo.Add(n);
                    continue;
                }
                // Two numbers with the same key point to one file, which is listed once, under the
                // first number.
                if (vistos.ContainsKey(caminho))
                {
                    continue;
                }
                vistos[caminho] = true;
                achados.Add(new KeyValuePair<string, string>(n, caminho));
            }
            return achados;
        }
    }
}
