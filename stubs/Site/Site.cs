// SUBSTITUTO dos dois sites que o programa chama (a conta, Login.Site, e o site da calibração,
// Atualizacao.Endereco / Autoatualizacao.Endereco), que não se tem aqui. Um servidor HTTPS
// simples em 127.0.0.1:443, com um certificado para os dois nomes; stubs/preparar.sh aponta os
// nomes para cá e faz o Mono confiar no certificado.
//
// Uso: mono Site.exe --certificado site.pfx --dados dados.txt [--padrao padrao.txt]
//      [--atualizacao pasta --versao 1.0.1] [--usuario oficinamodelo] [--porta 443]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SubstitutoSites
{
    class Mensagem
    {
        public int Id, Estado;
        public string De, Para, Hora, Texto;
        public readonly HashSet<string> Oculta = new HashSet<string>();
    }

    class Resposta
    {
        public int Status = 200;
        public string Tipo = "text/plain; charset=utf-8";
        public byte[] Corpo;
        public Resposta(int status, string texto) { Status = status; Corpo = Encoding.UTF8.GetBytes(texto); }
        public Resposta(byte[] dados) { Corpo = dados; Tipo = "application/octet-stream"; }
    }

    static class Programa
    {
        static readonly object trava = new object();
        static readonly Dictionary<string, string> opcoes = new Dictionary<string, string>();
        static readonly Dictionary<string, byte[]> chaves = new Dictionary<string, byte[]>();
        static readonly Dictionary<string, KeyValuePair<string, DateTime>> senhas = new Dictionary<string, KeyValuePair<string, DateTime>>();
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        static readonly List<Mensagem> conversa = new List<Mensagem>();
        static readonly RandomNumberGenerator sorteio = RandomNumberGenerator.Create();
        static X509Certificate2 certificado;
        static int proximoId = 1;

        static string Opcao(string nome, string padrao)
        {
            string v;
            return opcoes.TryGetValue(nome, out v) ? v : padrao;
        }

        static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2) opcoes[args[i].TrimStart('-')] = args[i + 1];
            certificado = new X509Certificate2(Opcao("certificado", "site.pfx"), "");
            if (File.Exists(Opcao("dados", "dados.txt")))
                foreach (string l in File.ReadAllLines(Opcao("dados", "dados.txt")))
                {
                    string[] p = l.Split('=');
                    if (p.Length == 2) chaves[p[0]] = Hex(p[1]);
                }
            TcpListener escuta = new TcpListener(IPAddress.Loopback, int.Parse(Opcao("porta", "443")));
            escuta.Start();
            Console.WriteLine("Substituto dos sites em https://127.0.0.1:" + Opcao("porta", "443"));
            while (true)
            {
                TcpClient c = escuta.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate { Atender(c); });
            }
        }

        static void Atender(TcpClient c)
        {
            try
            {
                using (c)
                using (SslStream s = new SslStream(c.GetStream()))
                {
                    c.ReceiveTimeout = 20000;
                    s.AuthenticateAsServer(certificado, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    string metodo, caminho; byte[] corpo;
                    if (!LerPedido(s, out metodo, out caminho, out corpo)) return;
                    Resposta r;
                    try { lock (trava) r = Tratar(metodo, caminho, corpo); }
                    catch (Exception ex) { r = new Resposta(500, "erro\nmensagem=" + ex.Message); }
                    string cab = "HTTP/1.1 " + r.Status + " " + (r.Status == 200 ? "OK" : "Erro") + "\r\nContent-Type: " + r.Tipo
                        + "\r\nContent-Length: " + r.Corpo.Length + "\r\nConnection: close\r\n\r\n";
                    byte[] cb = Encoding.ASCII.GetBytes(cab);
                    s.Write(cb, 0, cb.Length);
                    s.Write(r.Corpo, 0, r.Corpo.Length);
                    s.Flush();
                    Console.WriteLine(metodo + " " + caminho + " -> " + r.Status);
                }
            }
            catch (Exception ex) { Console.WriteLine("conexão: " + ex.Message); }
        }

        static bool LerPedido(Stream s, out string metodo, out string caminho, out byte[] corpo)
        {
            metodo = caminho = null; corpo = new byte[0];
            MemoryStream m = new MemoryStream();
            int fim = -1;
            byte[] b = new byte[4096];
            while (fim < 0)
            {
                int n = s.Read(b, 0, b.Length);
                if (n <= 0) return false;
                m.Write(b, 0, n);
                byte[] t = m.ToArray();
                for (int i = 0; i + 3 < t.Length && fim < 0; i++)
                    if (t[i] == 13 && t[i + 1] == 10 && t[i + 2] == 13 && t[i + 3] == 10) fim = i;
            }
            byte[] tudo = m.ToArray();
            string[] linhas = Encoding.ASCII.GetString(tudo, 0, fim).Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] primeira = linhas[0].Split(' ');
            if (primeira.Length < 2) return false;
            metodo = primeira[0]; caminho = primeira[1];
            int tamanho = 0;
            foreach (string l in linhas)
                if (l.ToLowerInvariant().StartsWith("content-length:")) tamanho = int.Parse(l.Substring(15).Trim());
            MemoryStream cm = new MemoryStream();
            cm.Write(tudo, fim + 4, tudo.Length - fim - 4);
            while (cm.Length < tamanho)
            {
                int n = s.Read(b, 0, b.Length);
                if (n <= 0) break;
                cm.Write(b, 0, n);
            }
            corpo = cm.ToArray();
            return true;
        }

        static Dictionary<string, string> Campos(string texto)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string par in texto.Split('&'))
            {
                int e = par.IndexOf('=');
                if (e <= 0) continue;
                d[Uri.UnescapeDataString(par.Substring(0, e).Replace('+', ' '))] = Uri.UnescapeDataString(par.Substring(e + 1).Replace('+', ' '));
            }
            return d;
        }

        static string Campo(Dictionary<string, string> d, string nome)
        {
            string v;
            return d.TryGetValue(nome, out v) ? v : "";
        }

        static Resposta Ok(string linhas) { return new Resposta(200, "ok\n" + linhas); }
        static Resposta Erro(int status, string mensagem) { return new Resposta(status, "erro\nmensagem=" + mensagem + "\n"); }

        static Resposta Tratar(string metodo, string caminho, byte[] corpo)
        {
            int q = caminho.IndexOf('?');
            string rota = q < 0 ? caminho : caminho.Substring(0, q);
            Dictionary<string, string> f = Campos(q < 0 ? "" : caminho.Substring(q + 1));
            foreach (KeyValuePair<string, string> par in Campos(Encoding.UTF8.GetString(corpo))) f[par.Key] = par.Value;

            if (rota == "/bancada/assistente") return PaginaDoQr(Campo(f, "b"));
            if (rota == "/api/bancada/iniciar") return Iniciar(Campo(f, "bancada"), Campo(f, "senha"));
            if (rota == "/api/bancada/sinal")
            {
                if (!tokens.ContainsKey(Campo(f, "token"))) return Erro(401, "Sessão encerrada. Entre de novo com o QR Code.");
                Console.WriteLine("sinal " + Campo(f, "bancada") + " peça " + Campo(f, "peca") + ": " + Campo(f, "texto"));
                return Ok("");
            }
            if (rota == "/api/bancada/conversa")
            {
                string eu;
                if (!tokens.TryGetValue(Campo(f, "token"), out eu)) return Erro(401, "Sessão encerrada. Entre de novo com o QR Code.");
                string acao = Campo(f, "acao");
                if (acao == "ler") return LerConversa(eu, Campo(f, "para"));
                if (acao == "apagar") return Apagar(eu, Campo(f, "para"), Campo(f, "id"), Campo(f, "modo"));
                return Guardar(eu, Campo(f, "para"), Campo(f, "texto"));
            }
            if (rota == "/equipe/conversa") return Guardar(Campo(f, "de"), Campo(f, "para"), Campo(f, "texto"));
            if (rota == "/equipe/liberacao") return Liberacao(Campo(f, "b"), Campo(f, "d"));
            if (rota == "/api/bancada/padrao")
            {
                string padrao = Opcao("padrao", "");
                return padrao != "" && File.Exists(padrao) ? new Resposta(200, File.ReadAllText(padrao)) : Erro(404, "Nenhum padrão publicado.");
            }
            if (rota.StartsWith("/bancada/atualizacao/")) return Atualizacao(rota.Substring(21));
            return Erro(404, "Não encontrado.");
        }

        static string Seis()
        {
            byte[] b = new byte[4];
            sorteio.GetBytes(b);
            return (BitConverter.ToUInt32(b, 0) % 1000000).ToString("000000");
        }

        static Resposta PaginaDoQr(string bancada)
        {
            if (bancada == "") return Erro(400, "Falta a bancada.");
            string senha = Seis();
            senhas[bancada] = new KeyValuePair<string, DateTime>(senha, DateTime.UtcNow.AddMinutes(10));
            return new Resposta(200, "Assistente de calibração\nBancada " + bancada + "\nSenha: " + senha + "\nVale por 10 minutos.\n");
        }

        static Resposta Iniciar(string bancada, string senha)
        {
            KeyValuePair<string, DateTime> s;
            if (!senhas.TryGetValue(bancada, out s) || s.Key != senha) return Erro(403, "Senha errada. Leia o QR Code de novo.");
            if (s.Value < DateTime.UtcNow) return Erro(403, "Senha vencida. Leia o QR Code de novo.");
            senhas.Remove(bancada);
            byte[] chave;
            if (!chaves.TryGetValue(bancada, out chave))
            {
                chave = new byte[32];
                sorteio.GetBytes(chave);
                chaves[bancada] = chave;
                File.AppendAllText(Opcao("dados", "dados.txt"), bancada + "=" + Hex(chave) + "\n");
            }
            byte[] t = new byte[16];
            sorteio.GetBytes(t);
            string token = Hex(t);
            string usuario = Opcao("usuario", "oficinamodelo");
            tokens[token] = usuario;
            return Ok("token=" + token + "\nusuario=" + usuario + "\nchave=" + Hex(chave) + "\n");
        }

        static Resposta LerConversa(string eu, string para)
        {
            StringBuilder sb = new StringBuilder("eu=" + eu + "\nnome=" + para + "\n");
            int n = 0;
            foreach (Mensagem m in conversa)
            {
                bool minha = m.De == eu && m.Para == para;
                if (!minha && !(m.De == para && m.Para == eu) || m.Oculta.Contains(eu)) continue;
                if (!minha) m.Estado = 2;
                sb.Append("m" + n + "=" + (minha ? "1" : "0") + "|" + m.Hora + "|" + m.Estado + "|" + m.Texto.Replace("\r", "").Replace("\n", "\\n") + "\n");
                sb.Append("i" + n + "=" + m.Id + "\n");
                n++;
            }
            return Ok("total=" + n + "\n" + sb);
        }

        static Resposta Guardar(string de, string para, string texto)
        {
            if (de == "" || para == "" || texto.Trim() == "") return Erro(400, "Mensagem vazia.");
            Mensagem m = new Mensagem { Id = proximoId++, Estado = 1, De = de, Para = para, Hora = DateTime.Now.ToString("HH:mm"), Texto = texto };
            conversa.Add(m);
            return Ok("id=" + m.Id + "\n");
        }

        static Resposta Apagar(string eu, string para, string id, string modo)
        {
            Mensagem m = conversa.Find(x => x.Id.ToString() == id && ((x.De == eu && x.Para == para) || (x.De == para && x.Para == eu)));
            if (m == null) return Erro(404, "Mensagem não encontrada.");
            if (modo == "todos")
            {
                if (m.De != eu) return Erro(403, "Só se apaga para todos a própria mensagem.");
                m.Texto = "(mensagem apagada)";
            }
            else m.Oculta.Add(eu);
            return Ok("");
        }

        // O código que a equipe manda para a liberação sem internet: HMAC-SHA256 com a chave da
        // bancada sobre "ED-LIBERAR|bancada|desafio", os quatro primeiros bytes (big-endian)
        // mod 100 000 000, em oito dígitos.
        static Resposta Liberacao(string bancada, string desafio)
        {
            byte[] chave;
            if (!chaves.TryGetValue(bancada, out chave)) return Erro(404, "Esta bancada nunca entrou com o QR Code.");
            if (desafio.Length != 6 || !ulong.TryParse(desafio, out ulong _)) return Erro(400, "O desafio tem seis números.");
            using (HMACSHA256 h = new HMACSHA256(chave))
            {
                byte[] s = h.ComputeHash(Encoding.UTF8.GetBytes("ED-LIBERAR|" + bancada + "|" + desafio));
                uint n = (((uint)s[0] << 24) | ((uint)s[1] << 16) | ((uint)s[2] << 8) | s[3]) % 100000000u;
                return Ok("codigo=" + n.ToString("00000000") + "\n");
            }
        }

        static Resposta Atualizacao(string resto)
        {
            string pasta = Opcao("atualizacao", "");
            if (pasta == "" || !Directory.Exists(pasta) || Directory.GetFiles(pasta).Length == 0) return Erro(404, "Nenhuma versão publicada.");
            string nome = new DirectoryInfo(pasta).Name;
            if (resto == "versao.txt")
            {
                StringBuilder sb = new StringBuilder("versao=" + Opcao("versao", "1.0.1") + "\npasta=" + nome + "\n");
                foreach (string arq in Directory.GetFiles(pasta))
                {
                    byte[] d = File.ReadAllBytes(arq);
                    using (SHA256 h = SHA256.Create())
                        sb.Append("arquivo=" + Path.GetFileName(arq) + "|" + d.Length + "|" + Hex(h.ComputeHash(d)) + "\n");
                }
                return new Resposta(200, sb.ToString());
            }
            string[] p = resto.Split('/');
            string caminho = p.Length == 2 && p[0] == nome ? Path.Combine(pasta, Uri.UnescapeDataString(p[1])) : null;
            if (caminho == null || p[1].Contains("..") || !File.Exists(caminho)) return Erro(404, "Arquivo não encontrado.");
            return new Resposta(File.ReadAllBytes(caminho));
        }

        static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        static byte[] Hex(string h)
        {
            byte[] b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
