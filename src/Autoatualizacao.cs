/*
 * Updates the program from a manifest. Preparar downloads versao.txt and reads it through
 * Interpretar. If the listed version is newer, it downloads each file whose SHA-256 differs into
 * the staging folder, checking size and hash first. Instalar then moves the staged files into
 * place, renaming each replaced file to .old and restoring them if any step fails. Limpar removes
 * the .old files later. GuardarSessao and LerSessao hand a token across a restart through a
 * short-lived file that can be read only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace AssistenteCalibracao
{
    // Atualiza O PROGRAMA em si. O versao.txt lista cada arquivo com tamanho e SHA256;
    // só se baixa o que difere do que já está na pasta, primeiro para a pasta
    // `atualizacao`, e só depois de tudo conferido os arquivos são trocados.
    public static class Autoatualizacao
    {
        public const string Endereco = "https://calibracao.example/bancada/atualizacao/";

        public const string PastaNova = "atualizacao";

        private const string ArquivoSessao = "sessao.tmp";

        public static Version VersaoAtual {
            get {
                return typeof(Autoatualizacao).Assembly.GetName().Version;
            }
        }

        public static string Texto(Version v)
        {
            // Build is -1 when it is not defined, and Math.Max turns that into 0. Revision is
            // dropped. For example, Version "2.3" is shown as "2.3.0".
            return v == null ? "?" : v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
        }

        // Formato do versao.txt: linhas chave=valor; o que não se entende é ignorado.
        public static Pacote Interpretar(string texto)
        {
            Pacote p = new Pacote();
            foreach (string raw in (texto ?? "").Replace("\r", "").Split('\n'))
            {
                string l = raw.Trim();
                int pos = l.IndexOf('=');
                // Lines with no '=', or that start with '=', are skipped.
                if (pos <= 0) continue;
                string chave = l.Substring(0, pos).Trim();
                string valor = l.Substring(pos + 1).Trim();
                // An unparsable version is ignored, which leaves Versao null and later makes the
                // whole result null.
                if (chave == "versao") { try { p.Versao = new Version(valor); } catch { } }
                else if (chave == "pasta" && NomeSeguro(valor)) p.Pasta = valor;
                else if (chave == "arquivo")
                {
                    // nome|tamanho|sha256
                    string[] d = valor.Split('|');
                    long tam;
                    // An entry is accepted only if it has exactly three fields, a name that passes
                    // NomeSeguro, a positive size, and a 64-character hash. The hash is lowercased
                    // so that it compares directly with Sha256's output.
                    if (d.Length == 3 && NomeSeguro(d[0]) && long.TryParse(d[1], out tam)
                        && tam > 0 && d[2].Length == 64) p.Arquivos.Add(new Arquivo { Nome = d[0], Tamanho = tam, Hash = d[2].ToLowerInvariant() });
                }
            }
            // Null is returned if the version, the folder, or the file list is missing, or if
            // AssistenteCalibracao.exe is not among the files.
            if (p.Versao == null || p.Pasta == "" || p.Arquivos.Count == 0) return null;
            bool tem = false;
            foreach (Arquivo a in p.Arquivos) if (a.Nome.Equals("AssistenteCalibracao.exe", StringComparison.OrdinalIgnoreCase)) tem = true;
            return tem ? p : null;
        }

        public static bool NomeSeguro(string n)
        {
            // Only letters, digits, '.', '-' and '_' are allowed, so a name cannot contain path
            // separators. It may not start with '.', is limited to 80 characters, and must not be
            // one of the Proibidos names. Note that char.IsLetterOrDigit also accepts non-ASCII
            // letters.
            if (string.IsNullOrEmpty(n) || n.Length > 80 || n.StartsWith(".")) return false;
            foreach (char c in n)
                if (!(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_')) return false;
            foreach (string p in Proibidos)
                if (n.Equals(p, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        public static string Sha256(byte[] b)
        {
            using (SHA256 h = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte x in h.ComputeHash(b)) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string HashDoArquivo(string caminho)
        {
            // A missing or unreadable file gives "". That never equals a 64-character hash, so the
            // file is downloaded.
            try { return File.Exists(caminho) ? Sha256(File.ReadAllBytes(caminho)) : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Unlike Atualizacao.Baixar, any HTTP response from WebClient throws, reporting its status
        /// code, and there is no special case for 404. Only a WebException without a response falls
        /// through to ConexaoSegura.
        /// </summary>
        public static byte[] Baixar(string url)
        {
            bool segura = true;
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { segura = false; }
            if (segura)
            {
                try { using (WebClient w = new WebClient()) { w.Headers[HttpRequestHeader.UserAgent] = "AssistenteCalibracao"; return w.DownloadData(url); } }
                catch (WebException e) { HttpWebResponse r = e.Response as HttpWebResponse; if (r != null) throw new Exception("O site respondeu " + (int)r.StatusCode + "."); }
            }
            int status;
            byte[] dados = ConexaoSegura.Get(url, out status);
            if (status != 200) throw new Exception("O site respondeu " + status + ".");
            return dados;
        }

        public static Pacote Preparar(string pastaPrograma)
        {
            Pacote p = Interpretar(Encoding.UTF8.GetString(Baixar(Endereco + "versao.txt?t=" + DateTime.Now.Ticks)));
            if (p == null) return null;
            // An equal or older version means there is nothing to install.
            if (p.Versao <= VersaoAtual) return null;       // nada a fazer
            string novo = Path.Combine(pastaPrograma, PastaNova);
            Directory.CreateDirectory(novo);
            foreach (Arquivo a in p.Arquivos)
            {
                // These two hash checks let an interrupted Preparar resume: files already current,
                // or already staged, are not downloaded again.
                if (HashDoArquivo(Path.Combine(pastaPrograma, a.Nome)) == a.Hash) continue;   // já está idêntico
                string dest = Path.Combine(novo, a.Nome);
                if (HashDoArquivo(dest) == a.Hash) continue;                                   // já baixado
                byte[] dados = Baixar(Endereco + p.Pasta + "/" + a.Nome);
                // Data is checked before it is written, so a bad file is never staged. Files
                // staged before the failure stay in place for the next attempt.
                if (dados.Length != a.Tamanho || Sha256(dados) != a.Hash)
                    throw new Exception("Arquivo " + a.Nome + " veio com defeito.");
                File.WriteAllBytes(dest, dados);
            }
            return p;
        }

        // Troca os arquivos pelos baixados; se algo falhar, volta os antigos.
        public static bool Instalar(string pastaPrograma, Pacote p, out string erro)
        {
            erro = "";
            string origem = Path.Combine(pastaPrograma, PastaNova);
            List<string> trocados = new List<string>();
            try
            {
                foreach (Arquivo a in p.Arquivos)
                {
                    string de = Path.Combine(origem, a.Nome);
                    string para = Path.Combine(pastaPrograma, a.Nome);
                    // Files that are already current are skipped and never enter trocados, so a
                    // rollback does not touch them.
                    if (HashDoArquivo(para) == a.Hash) continue;
                    if (HashDoArquivo(de) != a.Hash) throw new Exception("Faltou baixar " + a.Nome + ".");
                    // O antigo fica como .old (o Limpar apaga depois).
                    string antigo = para + ".old";
                    if (File.Exists(antigo)) File.Delete(antigo);
                    // The old file is moved aside before the staged one takes its place. If the
                    // target did not exist before, a rollback simply deletes the new copy.
                    if (File.Exists(para)) File.Move(para, antigo);
                    trocados.Add(para);
                    File.Move(de, para);
                }
                try { Directory.Delete(origem, true); } catch { }
                return true;
            }
            catch (Exception e)
            {
                erro = e.Message;
                // Each swapped file is deleted and its .old copy restored. Errors here are ignored
                // file by file, so one failure does not stop the rest of the rollback.
                foreach (string d in trocados)
                    try { if (File.Exists(d)) File.Delete(d); if (File.Exists(d + ".old")) File.Move(d + ".old", d); }
                    catch { }
                return false;
            }
        }

        public static void Limpar(string pastaPrograma)
        {
            try
            {
                foreach (string f in Directory.GetFiles(pastaPrograma, "*.old"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }

        public static void GuardarSessao(string pastaPrograma, string token, string usuario, DateTime ultimoSinal)
        {
            // Four lines: the write time in UTC ticks, the token, the user, and the last signal in
            // UTC ticks.
            File.WriteAllText(Path.Combine(pastaPrograma, ArquivoSessao),
                DateTime.UtcNow.Ticks + "\n" + token + "\n" + usuario + "\n" + ultimoSinal.ToUniversalTime().Ticks);
        }

        public static bool LerSessao(string pastaPrograma, out string token, out string usuario, out DateTime ultimoSinal)
        {
            token = null; usuario = ""; ultimoSinal = DateTime.MinValue;
            string caminho = Path.Combine(pastaPrograma, ArquivoSessao);
            if (!File.Exists(caminho)) return false;
            try
            {
                string[] l = File.ReadAllText(caminho).Split('\n');
                // Lida uma vez só: o arquivo é apagado na hora.
                File.Delete(caminho);
                if (l.Length < 4) return false;
                DateTime quando = new DateTime(long.Parse(l[0]), DateTimeKind.Utc);
                // A file older than two minutes, or one with an empty token, is rejected. For
                // example, a file written at 10:00:00 and read at 10:02:30 returns false.
                if (DateTime.UtcNow - quando > TimeSpan.FromMinutes(2) || l[1].Trim() == "") return false;
                token = l[1].Trim();
                usuario = l[2].Trim();
                // The last signal is stored in UTC and converted back to local time for the
                // caller.
                ultimoSinal = new DateTime(long.Parse(l[3]), DateTimeKind.Utc).ToLocalTime();
                return true;
            }
            catch { try { File.Delete(caminho); } catch { } return false; }
        }

        // Arquivos da própria bancada: nunca vêm no pacote.
        private static readonly string[] Proibidos = { "grupos.txt", "configuracao.ini", "bancada.id", "historico.csv", "sessao.tmp", "bancada.chave" };

        public class Arquivo { public string Nome; public long Tamanho; public string Hash; }

        /// <summary>
        /// Pasta starts as "", so Interpretar rejects a manifest that has no valid "pasta" line.
        /// </summary>
        public class Pacote
        {
            public Version Versao;
            public string Pasta = "";
            public readonly List<Arquivo> Arquivos = new List<Arquivo>();
        }
    }
}
