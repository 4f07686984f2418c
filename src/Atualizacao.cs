/*
 * Gets the published calibration standard as text, checks it, describes how it differs from the
 * groups already in use, and writes it to the groups file. Baixar tries several transport routes
 * in a fixed order and returns the first body received with status 200. Valido and Versao read the
 * downloaded text, and Diferencas turns the old and new group lists into readable change lines
 * with the help of Comparar and Resumo. Aplicar writes the result to disk after a timestamped
 * backup. When it is given the old groups, it first passes the text through GuardarNominaisAntes
 * so that earlier nominal values are carried into each group header line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace AssistenteCalibracao
{
    public static class Atualizacao
    {
        public const string Endereco = "https://calibracao.example/api/bancada/padrao";
        /// <summary>
        /// Default stage names. Diferencas uses them when a group has no stage list of its own,
        /// both to display the stages and to name array positions in Comparar.
        /// </summary>
        private static readonly string[] Etapas = new string[]{"Sangria", "Power", "Torque", "M-Lenta"};

        /// <summary>
        /// There are three routes, tried in order: WebClient (only if the TLS setting was
        /// accepted), ConexaoSegura.Get, and then each COM ProgID. A 404 on any route throws the
        /// "not published yet" exception at once and skips the remaining routes. Any other failure
        /// is recorded and the next route is tried. The final exception reports erroUm if it was
        /// set, otherwise erroDois.
        /// </summary>
        public static string Baixar()
        {
            // SEM CACHE NENHUM: o endereço muda a cada chamada.
            string url = Endereco + "?t=" + DateTime.Now.Ticks.ToString();
            // Holds only the first failure from the WebClient and ConexaoSegura routes. Because
            // WebClient runs first, its message takes precedence over the later one.
            string erroUm = null;

            // Becomes false only when the runtime rejects the TLS flag combination, and in that
            // case the WebClient route is skipped entirely.
            bool segura = true;

            // O PADRÃO ANTIGO DO .NET É SÓ TLS 1.0 E O SITE NÃO ACEITA MAIS —
            // encerra na hora com "falha no canal seguro".
            try {
                // ServicePointManager.SecurityProtocol is static, so this setting applies to every
                // later request in the process, including Autoatualizacao.Baixar.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;

            }
            catch (NotSupportedException ) {
                segura = false;
            }

            if (segura) {
                try {
                    using (WebClient wc = new WebClient()) {
                        wc.Headers[HttpRequestHeader.UserAgent] = "AssistenteCalibracao";
                        byte[] bytes = wc.DownloadData(url);
                        return Encoding.UTF8.GetString(bytes);
                    }
                }
                catch (WebException we) {
                    // 404 NÃO É ERRO, É “NÃO TEM PADRÃO PUBLICADO AINDA” — TROCAR DE CAMINHO NÃO ADIANTA.
                    HttpWebResponse resp = we.Response as HttpWebResponse;
                    // WebExceptions with no response, or with a status other than 404, do not stop
                    // the method; control falls through to the next route.
                    if (resp != null && resp.StatusCode == HttpStatusCode.NotFound) {
                        throw new Exception("Ainda não tem padrão publicado no site.");
                    }

                    erroUm = we.Message;
                }
            }

            try {
                int status;
                // A status other than 200 or 404 does not throw here. It is only recorded, and the
                // COM routes are then tried.
                byte[] dados = ConexaoSegura.Get(url, out status);
                if (status == 404) {
                    throw new Exception("Ainda não tem padrão publicado no site.");

                }

                if (status == 200) {
                    return Encoding.UTF8.GetString(dados);
                }

                if (erroUm == null) {
                    erroUm = "resposta " + status.ToString();
                }
            }
            catch (Exception e) {
                // The 404 exception thrown inside this try block is also caught here. Checking the
                // message prefix rethrows it, so it leaves the method instead of being stored as
                // an ordinary error.
                if (e.Message.StartsWith("Ainda não tem")) {
                    throw;
                }

                // The inner exception's message is used when there is one, since it usually names
                // the real network failure.
                string motivo = e.InnerException != null ? e.InnerException.Message : e.Message;

                if (erroUm == null) {
                    erroUm = motivo;
                }

                segura = true;
            }

            string erroDois = null;

            // These ProgIDs are tried in turn and the first status 200 wins. A ProgID that is not
            // registered makes BaixarCom throw, and the loop moves on to the next one.
            string[] caminhos = new string[] { "Msxml2.XMLHTTP.6.0", "Msxml2.XMLHTTP", "WinHttp.WinHttpRequest.5.1" };
            foreach (string progId in caminhos) {
                try {
                    int status;
                    byte[] dados2 = BaixarCom(progId, url, out status);
                    if (status == 404) {
                        throw new Exception("Ainda não tem padrão publicado no site.");
                    }

                    if (status == 200 && dados2 != null) {
                        return Encoding.UTF8.GetString(dados2);
                    }

                    // A status that is not 200 always overwrites erroDois. An exception message,
                    // further down, is kept only when nothing has been recorded yet.
                    erroDois = "resposta " + status.ToString();


                }
                catch (Exception e2) {
                    // Same prefix test as above: the 404 exception thrown in this try block must
                    // escape rather than be swallowed by the loop.
                    if (e2.Message.StartsWith("Ainda não tem")) {
                        throw;
                    }

                    if (erroDois == null) {
                        erroDois = e2.Message;
                    }
                }
            }

            if (!segura && erroUm == null) {
                throw new Exception("Não consegui baixar do site: este Windows não tem a conexão segura (TLS 1.2) nem pelo Internet Explorer (" + erroDois + "). Me avise (print desta mensagem).");
            }

            // For example, if WebClient failed with a timeout and every COM route answered 500,
            // the message shows the timeout, because erroUm takes priority.
            throw new Exception("Não consegui baixar do site (" + (erroUm ?? erroDois) + "). Confira a internet e tente de novo.");
        }
        /// <summary>
        /// Creates a late-bound COM object from the ProgID and sends a synchronous GET through
        /// reflection. It returns the body bytes and sets the HTTP status. A
        /// TargetInvocationException is unwrapped to its inner message, and the COM object is
        /// released whether or not the call fails.
        /// </summary>
        private static byte[] BaixarCom(string progId, string url, out int status)
        {
            status = 0;
            Type tipo = Type.GetTypeFromProgID(progId);
            if (tipo == null)
            {
                throw new Exception(progId + " não existe");
            }
            object x = Activator.CreateInstance(tipo);
            try
            {
                // Option 9 = protocolos seguros: TLS 1.0, 1.1 e 1.2.
                if (progId.StartsWith("WinHttp"))
                {
                    try
                    {
                        // If setting the option fails, the error is ignored and the request goes
                        // ahead with the object's default protocols.
                        tipo.InvokeMember("Option", System.Reflection.BindingFlags.SetProperty, null, x, new object[] { 9, 0xA80 });
                    }
                    catch
                    {
                    }
                }

                // The third argument, false, makes the request synchronous. send therefore blocks
                // until the response arrives, which is why status can be read straight after it.
                tipo.InvokeMember("open", System.Reflection.BindingFlags.InvokeMethod, null, x, new object[] { "GET", url, false });
                try
                {
                    tipo.InvokeMember("setRequestHeader", System.Reflection.BindingFlags.InvokeMethod, null, x, new object[] { "Cache-Control", "no-cache" });
                }
                catch
                {
                }

                tipo.InvokeMember("send", System.Reflection.BindingFlags.InvokeMethod, null, x, null);
                status = Convert.ToInt32(tipo.InvokeMember("status", System.Reflection.BindingFlags.GetProperty, null, x, null));
                // The `as` cast yields null if responseBody is not a byte array. Baixar then
                // treats the attempt as a failure even when the status is 200.
                return tipo.InvokeMember("responseBody", System.Reflection.BindingFlags.GetProperty, null, x, null) as byte[];
            }
            catch (System.Reflection.TargetInvocationException te)
            {
                throw new Exception(te.InnerException != null ? te.InnerException.Message : te.Message);
            }
            finally
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(x);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// The parsed groups are returned through the out parameter even when the result is false.
        /// The text counts as valid only if there is at least one group and at least one part
        /// number across all groups; for example, two groups with 0 and 3 numbers pass.
        /// </summary>
        public static bool Valido(string texto, out List<Grupo> grupos)
        {
            grupos = Grupo.LerTexto(texto);
            int total = 0;
            foreach (Grupo grupo in grupos)
            {
                total += grupo.Numeros.Count;
            }
            return grupos.Count > 0 && total > 0;
        }
        // A LINHA “; versao ...” DO CABEÇALHO DO PADRÃO — SE NÃO TEM, DEVOLVE VAZIO.
        public static string Versao(string texto)
        {
            // Only the header is scanned. Blank lines and lines starting with ';' are passed over,
            // and the first other line ends the search. Trim also removes a trailing '\r'. For
            // example, "; versao 12 " gives "12", because 9 is the length of "; versao ".
            foreach (string raw in texto.Split(new char[] { '\n' }))
            {
                string linha = raw.Trim();
                if (linha.StartsWith("; versao "))
                {
                    return linha.Substring(9).Trim();
                }
                if (linha.Length > 0 && !linha.StartsWith(";"))
                {
                    break;
                }
            }
            return "";
        }
        /// <summary>
        /// Group names are matched case-insensitively, and a later duplicate in antigos replaces an
        /// earlier one. The output follows the order of novos. For each group it lists valves,
        /// stages, the four value arrays, the structure flag, and then parts entering and leaving.
        /// Groups that were removed are listed last.
        /// </summary>
        public static List<string> Diferencas(List<Grupo> antigos, List<Grupo> novos)
        {
            List<string> r = new List<string>();
            Dictionary<string, Grupo> velho = new Dictionary<string, Grupo>(StringComparer.OrdinalIgnoreCase);
            foreach (Grupo v in antigos)
            {
                velho[v.Nome] = v;
            }
            Dictionary<string, bool> achados = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (Grupo n in novos)
            {
                achados[n.Nome] = true;
                Grupo a;
                if (!velho.TryGetValue(n.Nome, out a))
                {
                    // For example, this gives "Grupo novo: G1 (5 peças, 2 válvulas)"; the plural
                    // "s" is added only when there are two valves.
                    r.Add("Grupo novo: " + n.Nome + " (" + n.Numeros.Count + " peças, " + (n.DuasValvulas ? 2 : 1) + " válvula" + (n.DuasValvulas ? "s" : "") + ")");
                    continue;
                }
                if (a.DuasValvulas != n.DuasValvulas)
                {
                    r.Add(n.Nome + ": válvulas " + (a.DuasValvulas ? 2 : 1) + " > " + (n.DuasValvulas ? 2 : 1));
                }
                string ea = a.Etapas == null ? "" : string.Join("/", a.Etapas);
                string eb = n.Etapas == null ? "" : string.Join("/", n.Etapas);
                if (ea != eb)
                {
                    r.Add(n.Nome + ": etapas " + (ea == "" ? string.Join("/", Etapas) : ea) + " > " + (eb == "" ? string.Join("/", Etapas) : eb));
                }
                // Array positions are named after the new group's stages. If it has none, the
                // default Etapas names are used.
                string[] nomes = n.Etapas != null ? n.Etapas : Etapas;
                Comparar(r, n.Nome, "débito", a.Nominal, n.Nominal, nomes);
                Comparar(r, n.Nome, "velocidade", a.Velocidade, n.Velocidade, nomes);
                Comparar(r, n.Nome, "BIP", a.Bip, n.Bip, nomes);
                Comparar(r, n.Nome, "desvio", a.Desvio, n.Desvio, nomes);
                if (a.Estrutura != n.Estrutura)
                {
                    r.Add(n.Nome + (n.Estrutura ? ": passa a aplicar as etapas nas peças (renomeia, acrescenta, apaga)" : ": deixa de aplicar as etapas nas peças"));
                }
                // Part numbers are compared through Grupo.Chave, so numbers with the same key
                // count as the same part. The entra and sai lists keep the original spelling and
                // order of the numbers.
                Dictionary<string, bool> atual = new Dictionary<string, bool>();
                foreach (string x in a.Numeros)
                {
                    atual[Grupo.Chave(x)] = true;
                }
                Dictionary<string, bool> novo = new Dictionary<string, bool>();
                foreach (string x in n.Numeros)
                {
                    novo[Grupo.Chave(x)] = true;
                }
                List<string> entra = new List<string>();
                foreach (string x in n.Numeros)
                {
                    if (!atual.ContainsKey(Grupo.Chave(x)))
                    {
                        entra.Add(x);
                    }
                }
                List<string> sai = new List<string>();
                foreach (string x in a.Numeros)
                {
                    if (!novo.ContainsKey(Grupo.Chave(x)))
                    {
                        sai.Add(x);
                    }
                }
                if (entra.Count > 0)
                {
                    r.Add(n.Nome + ": entram " + Resumo(entra));
                }
                if (sai.Count > 0)
                {
                    r.Add(n.Nome + ": saem " + Resumo(sai));
                }
            }
            foreach (Grupo v in antigos)
            {
                if (!achados.ContainsKey(v.Nome))
                {
                    r.Add("Grupo removido: " + v.Nome);
                }
            }
            return r;
        }
        // NA IMPORTAÇÃO, LEVA PARA A LINHA DE CADA GRUPO OS NOMINAIS QUE ELE JÁ TEVE
        // (" | antes ..."), PARA NÃO PERDER O QUE JÁ FOI CALIBRADO COM ELES.
        public static string GuardarNominaisAntes(string texto, List<Grupo> antigos)
        {
            // Rebuilds each bracketed header line of the new text. Only lines that are whole
            // "[...]" lines after trimming are touched, and a rewritten line loses its surrounding
            // whitespace. Line endings become "\n".
            Dictionary<string, Grupo> velho = new Dictionary<string, Grupo>(StringComparer.OrdinalIgnoreCase);
            foreach (Grupo a in antigos)
            {
                velho[a.Nome] = a;
            }
            string[] linhas = texto.Replace("\r\n", "\n").Split(new char[] { '\n' });
            for (int i = 0; i < linhas.Length; i++)
            {
                string l = linhas[i].Trim();
                if (!l.StartsWith("[") || !l.EndsWith("]"))
                {
                    continue;
                }
                // The header is parsed on its own, with a "1" line added beneath it so that
                // LerTexto has a number under the header.
                List<Grupo> lidos = Grupo.LerTexto(l + "\n1");
                if (lidos.Count == 0 || lidos[0].Nominal == null)
                {
                    continue;
                }
                Grupo a;
                if (!velho.TryGetValue(lidos[0].Nome, out a))
                {
                    continue;
                }
                // The candidates are the old group's earlier nominals plus its current nominal, in
                // that order.
                List<int[]> todos = new List<int[]>(a.NominaisAntes);
                if (a.Nominal != null)
                {
                    todos.Add(a.Nominal);
                }
                StringBuilder extra = new StringBuilder();
                Dictionary<string, bool> ja = new Dictionary<string, bool>();
                // O QUE JÁ VEIO NA LINHA NOVA NÃO SE REPETE
                foreach (int[] v in lidos[0].NominaisAntes)
                {
                    ja[Texto(v)] = true;
                }
                // The text form deduplicates values. For example, if the old nominal is 10/0/5 and
                // the new one is 12/0/5, the line gains " | antes 10/-/5" just before the closing
                // "]".
                ja[Texto(lidos[0].Nominal)] = true;

                foreach (int[] v in todos)
                {
                    string t = Texto(v);
                    if (!ja.ContainsKey(t))
                    {
                        ja[t] = true;
                        extra.Append(" | antes " + t);
                    }
                }
                if (extra.Length > 0)
                {
                    linhas[i] = l.Substring(0, l.Length - 1) + extra + "]";
                }
            }
            return string.Join("\n", linhas);
        }
        private static string Texto(int[] v)
        {
            // A zero is shown as "-". For example, [10,0,5] becomes "10/-/5", the same format
            // Comparar uses.
            return string.Join("/", Array.ConvertAll<int, string>(v, delegate (int x) { return x == 0 ? "-" : x.ToString(); }));
        }
        /// <summary>
        /// Nothing is added when both arrays have the same text form. When both arrays exist with
        /// equal length, one line is added per differing position. Otherwise a single line shows
        /// the whole arrays, with "(sem padrão)" for a missing one. For example, a=[10,0] and
        /// n=[10,8] give "G, Power: débito - &gt; 8".
        /// </summary>
        private static void Comparar(List<string> r, string grupo, string oque, int[] a, int[] n, string[] nomes)
        {
            System.Converter<int, string> f = delegate (int x) { return x == 0 ? "-" : x.ToString(); };
            string atual = a == null ? "" : string.Join("/", Array.ConvertAll<int, string>(a, f));
            string novo = n == null ? "" : string.Join("/", Array.ConvertAll<int, string>(n, f));
            if (atual == novo)
            {
                return;
            }
            if (a != null && n != null && a.Length == n.Length)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i] != n[i])
                    {
                        r.Add(grupo + ", " + (i < nomes.Length ? nomes[i] : "etapa " + (i + 1)) + ": " + oque + " " + f(a[i]) + " > " + f(n[i]));
                    }
                }
                return;
            }
            r.Add(grupo + ": " + oque + " " + (atual == "" ? "(sem padrão)" : atual) + " > " + (novo == "" ? "(sem padrão)" : novo));
        }
        private static string Resumo(List<string> nums)
        {
            // Up to four numbers are listed in full. With six, the result is "6 peças (a, b,
            // c...)".
            if (nums.Count <= 4)
            {
                return string.Join(", ", nums.ToArray());
            }
            return nums.Count + " peças (" + string.Join(", ", nums.GetRange(0, 3).ToArray()) + "...)";
        }
        /// <summary>
        /// Optionally merges the old nominals into the text, copies the current file into
        /// pastaCopias under a name stamped to the second, and then overwrites the file. The copy
        /// call overwrites, so two applies within the same second keep only the later backup.
        /// </summary>
        public static void Aplicar(string arqGrupos, string texto, string pastaCopias, List<Grupo> antigos = null)
        {
            if (antigos != null)
            {
                texto = GuardarNominaisAntes(texto, antigos);
            }
            Directory.CreateDirectory(pastaCopias);
            if (File.Exists(arqGrupos))
            {
                File.Copy(arqGrupos, Path.Combine(pastaCopias, "grupos_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt"), true);
            }
            // O TEXTO BAIXADO PODE VIR SÓ COM “\n” — GRAVA COM “\r\n”, COMO O WINDOWS ESPERA.
            string escrever = texto.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // The file is written with Encoding.Default, not the UTF-8 that the download was
            // decoded from. Normalising to "\n" first avoids producing "\r\r\n" from text that
            // already had CRLF.
            File.WriteAllText(arqGrupos, escrever, Encoding.Default);
        }
    }
}
