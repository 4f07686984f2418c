using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AssistenteCalibracao
{
    // A peça que entra no padrão precisa EXISTIR na bancada: a calibração corrige os
    // .eus das peças pelos números do GRUPOS.TXT, e peça sem arquivo era pulada.
    // Esta ferramenta cria as novas como cópia de uma do mesmo grupo, com o número
    // novo gravado no arquivo. Nada aqui apaga o que já existe.
    public static class AtualizacaoPecas
    {
        /// <summary>
        /// One part file to create. Numero is the cleaned number, used both as the file name and as
        /// the number written inside the file.
        /// </summary>
        public class PecaNova
        {
            public string Numero;
            public string Grupo;
            public string Modelo;        // o .eus de onde a cópia vem
            public string ModeloNumero;  // pra mensagem
        }

        // As peças do padrão que não têm arquivo em \EUS, e o modelo de cada uma —
        // só as do GRUPO REAL dela, porque curva, velocidade, desvio e válvula são gravados POR GRUPO e vale só pro grupo em que está.
        public static List<PecaNova> PecasNovas(string pastaEus, List<Grupo> grupos, List<string> semModelo)
        {
            List<PecaNova> r = new List<PecaNova>();
            // Groups run in list order and a part's owner is the first group holding it. Marking
            // the key before the owner check therefore never hides a part from its owner.
            Dictionary<string, bool> vistas = new Dictionary<string, bool>();
            foreach (Grupo g in grupos)
            {
                List<string> faltando = new List<string>();
                List<KeyValuePair<string, string>> modelos = Grupo.Arquivos(pastaEus, g, faltando);
                foreach (string num in faltando)
                {
                    string chave = Grupo.Chave(num);
                    if (chave.Length == 0 || vistas.ContainsKey(chave)) continue;
                    vistas[chave] = true;
                    // Mesma decisão da calibração: o grupo que fica é o PRIMEIRO da lista.
                    // Uma peça repetida em dois grupos entra uma vez só, no que conta.
                    if (!ReferenceEquals(Grupo.DaPeca(grupos, num), g)) continue;
                    string nome = NumeroLimpo(num);
                    if (nome == null)  // 29 caracteres é o limite do campo ASCII do arquivo
                    {
                        semModelo.Add(num + " (nome inválido)");
                        continue;
                    }
                    if (modelos.Count == 0)
                    {
                        semModelo.Add(num + " (" + g.Nome + " não tem nenhuma peça na bancada para copiar)");
                        continue;
                    }
                    // The model is always the first file Grupo.Arquivos returns for the group.
                    r.Add(new PecaNova { Numero = nome, Grupo = g.Nome, Modelo = modelos[0].Value, ModeloNumero = modelos[0].Key });
                }
            }
            return r;
        }

        /// <summary>
        /// Returns null when the name cannot serve as both a file name and the ASCII field: empty,
        /// over 29 characters, outside printable 32..126, or holding a character not allowed in
        /// file names. Trailing dots and spaces go first, so "123.45." becomes "123.45".
        /// </summary>
        private static string NumeroLimpo(string n)
        {
            string s = n.Trim().TrimEnd('.').Trim();
            if (s.Length == 0 || s.Length > 29) return null;
            foreach (char c in s) if (c < 32 || c > 126) return null;  // o campo do número é ASCII
            if (s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            return s;
        }

        /// <summary>
        /// Never overwrites an existing file. The model must be at least 48 bytes long and start
        /// with "EUS". Every failure, exceptions included, returns false with erro set.
        /// </summary>
        public static bool Criar(string pastaEus, PecaNova p, out string erro)
        {
            erro = "";
            try
            {
                string destino = Path.Combine(pastaEus, p.Numero + ".eus");
                if (File.Exists(destino)) { erro = p.Numero + " já existe"; return false; }
                byte[] b = File.ReadAllBytes(p.Modelo);
                if (b.Length < 48 || b[0] != 'E' || b[1] != 'U' || b[2] != 'S')
                { erro = "modelo " + p.ModeloNumero + " não é arquivo de peça"; return false; }
                // Zera o campo inteiro do número antes de gravar o novo, pra não sobrar resto do nome do modelo.
                for (int i = 18; i < 48; i++) b[i] = 0;
                byte[] nome = Encoding.ASCII.GetBytes(p.Numero);
                // The number field is bytes 18..47. At most 29 bytes are copied, so byte 47 always
                // stays zero.
                Array.Copy(nome, 0, b, 18, Math.Min(nome.Length, 29));
                File.WriteAllBytes(destino, b);
                // Confere o tamanho do que foi gravado.
                if (File.ReadAllBytes(destino).Length != b.Length) { File.Delete(destino); erro = "a cópia de " + p.Numero + " não conferiu"; return false; }
                return true;
            }
            catch (Exception ex) { erro = p.Numero + ": " + ex.Message; return false; }
        }

        // Corrige pelo padrão de cada grupo as peças que já estão na bancada.
        public static int CorrigirTodas(string pastaEus, List<Grupo> grupos, string pastaCopias, List<string> erros)
        {
            int corrigidas = 0;
            // Keyed by path, compared case-insensitively like Windows paths.
            Dictionary<string, bool> jaTratados = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (Grupo g in grupos)
            {
                List<KeyValuePair<string, string>> arqs = Grupo.Arquivos(pastaEus, g, new List<string>());
                foreach (KeyValuePair<string, string> par in arqs)
                {
                    string arq = par.Value;
                    if (jaTratados.ContainsKey(arq)) continue;
                    // SÓ CORRIGE A PEÇA PELO GRUPO DELA.
                    if (!ReferenceEquals(Grupo.DaPeca(grupos, par.Key), g)) continue;
                    jaTratados[arq] = true;
                    bool mudou; string erro;
                    if (!ArquivoPeca.CorrigirPadrao(arq, g, pastaCopias, out mudou, out erro))
                        erros.Add(par.Key + ": " + erro);
                    else if (mudou) corrigidas++;
                }
            }
            return corrigidas;
        }
    }
}
