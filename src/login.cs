/*
 * Links this bench to an online account and draws the sign-in panel. A bench id is created once
 * and kept in the program folder, and a 32-byte key received as hex is stored encrypted with
 * machine-scope DPAPI. For offline use, a six-digit challenge and an HMAC-SHA256 over key, bench
 * id and challenge give an eight-digit release code. Post sends form-encoded requests, tries a
 * second connection path when the first yields no body, and parses a line-based reply.
 * EmSegundoPlano runs such calls off the UI thread and hands the result back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using QRCoder;

namespace AssistenteCalibracao
{
    /// <summary>
    /// Vínculo da bancada com a conta TortaRex.
    /// </summary>
    public static class Login
    {
        /// <summary>
        /// Request URLs and the QR address are built by appending a path to this base.
        /// </summary>
        public const string Site = "https://tortarex.example";

        public static readonly TimeSpan Tolerancia = TimeSpan.FromHours(1);

        /// <summary>
        /// Cached for the process, so after the first call the pasta argument is not read again.
        /// </summary>
        private static string id;
        private const string ArquivoChave = "bancada.chave";
        // Entropia fixa: a cifragem protege contra alguém que leia o arquivo
        // em outra máquina.
        private static readonly byte[] Entropia = Encoding.ASCII.GetBytes("TortaRex-chave-bancada");

        /// <summary>Identificador desta bancada, guardado na pasta do programa e
        /// gerado na primeira vez que é pedido.</summary>
        public static string IdDaBancada(string pasta)
        {
            if (id != null) return id;
            string arquivo = Path.Combine(pasta, "bancada.id");
            try
            {
                // Se já existe um identificador válido, ele continua valendo.
                if (File.Exists(arquivo))
                {
                    // A saved id is kept only if, after trimming and uppercasing, it is 12 to 24
                    // characters of A-Z or 0-9. Read errors are swallowed and a new id is
                    // generated, which overwrites the file.
                    string salvo = File.ReadAllText(arquivo).Trim().ToUpperInvariant();
                    if (salvo.Length >= 12 && salvo.Length <= 24 && Valido(salvo))
                        return id = salvo;
                }
            }
            catch { }
            // The new id is a two-letter prefix plus 14 symbols from a 32-character alphabet
            // without I, O, 0 or 1, which passes Valido. 256 is a multiple of 32, so each byte
            // maps evenly: byte 200 gives 200 % 32 = 8, which is 'J'.
            byte[] sorteio = new byte[16];
            new RNGCryptoServiceProvider().GetBytes(sorteio);
            StringBuilder novo = new StringBuilder("ED");
            const string digitos = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            for (int i = 0; i < 14; i++) novo.Append(digitos[sorteio[i] % digitos.Length]);
            id = novo.ToString();
            // If the write fails, the id is still returned and cached, but a later process will
            // generate a different one.
            try { File.WriteAllText(arquivo, id); } catch { }
            return id;
        }

        /// <summary>
        /// Accepts only uppercase ASCII letters and digits; an empty string passes, so the caller's
        /// length check matters.
        /// </summary>
        static bool Valido(string t)
        {
            foreach (char c in t)
                if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return false;
            return true;
        }

        /// <summary>
        /// Guarda a chave de 32 bytes (dada em hexadecimal) na pasta do programa,
        /// cifrada com o DPAPI da máquina.
        /// </summary>
        public static void GuardarChave(string pasta, string hex)
        {
            try
            {
                // Anything other than exactly 64 characters returns without writing. A non-hex
                // pair makes Convert.ToByte throw, which is caught, so no file is written.
                if (hex == null || hex.Length != 64) return;
                byte[] chave = new byte[32];
                for (int i = 0; i < 32; i++)
                    chave[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                // With LocalMachine scope, any account on this machine can decrypt the file but
                // another machine cannot. LerChave must use the same entropy.
                File.WriteAllBytes(Path.Combine(pasta, ArquivoChave),
                    ProtectedData.Protect(chave, Entropia, DataProtectionScope.LocalMachine));
            }
            catch { }
        }

        /// <summary>A chave guardada nesta máquina; null se ainda não se vinculou.</summary>
        public static byte[] LerChave(string pasta)
        {
            try
            {
                string arq = Path.Combine(pasta, ArquivoChave);
                if (!File.Exists(arq)) return null;
                // A missing file, failed decryption or wrong length all give null, which callers
                // read as not yet linked.
                byte[] c = ProtectedData.Unprotect(File.ReadAllBytes(arq), Entropia, DataProtectionScope.LocalMachine);
                return c.Length == 32 ? c : null;
            }
            catch { return null; }
        }

        /// <summary>Numeração de seis dígitos que a equipe confirma antes de
        /// mandar o código de liberação.</summary>
        public static string NovoDesafio()
        {
            byte[] sorteio = new byte[4];
            new RNGCryptoServiceProvider().GetBytes(sorteio);
            // Four random bytes as a uint, taken mod 1,000,000 and zero-padded: 42 becomes
            // "000042".
            return (BitConverter.ToUInt32(sorteio, 0) % 1000000).ToString("000000");
        }

        /// <summary>Código de liberação de oito dígitos, derivado por HMAC-SHA256
        /// da chave, da bancada e do desafio.</summary>
        public static string CodigoDeLiberacao(byte[] chave, string idBancada, string desafio)
        {
            using (HMACSHA256 h = new HMACSHA256(chave))
            {
                // The signed text joins a prefix, the bench id and the challenge with '|' in
                // UTF-8. Changing the order or the separator changes every code.
                byte[] saida = h.ComputeHash(Encoding.UTF8.GetBytes("ED-LIBERAR|" + idBancada + "|" + desafio));
                // Os quatro primeiros bytes mod 100 000 000.
                uint n = (uint)((saida[0] << 24) | (saida[1] << 16) | (saida[2] << 8) | saida[3]) % 100000000u;
                return n.ToString("00000000");
            }
        }

        public static string EnderecoDoQr(string idBancada)
        {
            return Site + "/bancada/assistente?b=" + idBancada;
        }

        /// <summary>Gera o bitmap do QR Code.</summary>
        public static Bitmap Qr(string texto, int tamanho)
        {
            // ECC level M at 10 pixels per module with the quiet zone, then scaled to a tamanho
            // square with nearest-neighbor sampling so module edges stay sharp. The large bitmap
            // is disposed, and the caller owns the returned one.
            using (QRCodeGenerator gen = new QRCodeGenerator())
            using (QRCodeData dados = gen.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M))
            using (QRCode qr = new QRCode(dados))
            {
                Bitmap bmp = qr.GetGraphic(10, Color.Black, Color.White, true);
                Bitmap redim = new Bitmap(tamanho, tamanho);
                using (Graphics g = Graphics.FromImage(redim))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.Clear(Color.White);
                    g.DrawImage(bmp, 0, 0, tamanho, tamanho);
                }
                bmp.Dispose();
                return redim;
            }
        }

        /// <summary>
        /// POST para o site. Devolve o corpo interpretado e o status.
        /// </summary>
        /// <param name="caminho">ex.: /api/bancada/iniciar</param>
        /// <param name="formulario">corpo no formato application/x-www-form-urlencoded</param>
        public static Resposta Post(string caminho, string formulario)
        {
            Resposta r = new Resposta();
            byte[] corpo = null;
            string url = Site + caminho;
            // Sem suporte a TLS 1.2 na plataforma, vai direto à conexão própria.
            bool temTls12 = true;
            // NotSupportedException here marks a platform without TLS 1.2, which skips WebClient
            // entirely.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { temTls12 = false; }
            if (temTls12)
            {
                try
                {
                    using (WebClient c = new WebClient())
                    {
                        c.Headers[HttpRequestHeader.UserAgent] = "AssistenteCalibracao";
                        c.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        corpo = c.UploadData(url, "POST", Encoding.UTF8.GetBytes(formulario));
                        // UploadData returns only on a successful response, so every such reply is
                        // recorded as 200.
                        r.Status = 200;
                    }
                }
                catch (WebException ex)
                {
                    // Resposta com erro ainda é resposta.
                    HttpWebResponse resp = ex.Response as HttpWebResponse;
                    // An HTTP error response keeps its status and body, so the server's mensagem
                    // still reaches Interpretar. A failure with no response leaves corpo null.
                    if (resp != null)
                    {
                        r.Status = (int)resp.StatusCode;
                        using (Stream s = resp.GetResponseStream()) corpo = Ler(s);
                    }
                }
            }
            // Reached when TLS 1.2 is missing and also after any WebClient failure that produced
            // no body.
            if (corpo == null)
            {
                try
                {
                    int st;
                    corpo = ConexaoSegura.Post(url, formulario, out st);
                    r.Status = st;
                }
                catch { corpo = null; }  // sem internet: a bancada segue
            }
            // Neither path gave a body: Ok stays false and SemInternet is set, so callers can tell
            // offline from a refusal.
            if (corpo == null) { r.SemInternet = true; r.Mensagem = "Sem internet."; return r; }
            return Interpretar(corpo, r.Status);
        }

        /// <summary>
        /// A primeira linha "ok" com status 200 dá Ok; as linhas seguintes
        /// "chave=valor" vão para Campos.
        /// </summary>
        public static Resposta Interpretar(byte[] corpo, int status)
        {
            // For "ok\nmensagem=Pronto\nt=a=b" with status 200, Ok is true, mensagem is "Pronto"
            // and t is "a=b", because only the first '=' splits. Lines without '=' or starting
            // with it are skipped, and later duplicate keys overwrite earlier ones. An empty body
            // gives Ok false.
            Resposta r = new Resposta();
            r.Status = status;
            string[] linhas = Encoding.UTF8.GetString(corpo).Replace("\r", "").Split('\n');
            r.Ok = linhas.Length > 0 && linhas[0].Trim() == "ok" && r.Status == 200;
            for (int i = 1; i < linhas.Length; i++)
            {
                int e = linhas[i].IndexOf('=');
                if (e <= 0) continue;
                r.Campos[linhas[i].Substring(0, e)] = linhas[i].Substring(e + 1);
            }
            string msg;
            if (r.Campos.TryGetValue("mensagem", out msg)) r.Mensagem = msg;
            else if (!r.Ok) r.Mensagem = "O site respondeu " + r.Status + ".";
            return r;
        }

        /// <summary>
        /// Copies the whole stream into memory in 4 KB chunks.
        /// </summary>
        static byte[] Ler(Stream s)
        {
            using (MemoryStream m = new MemoryStream())
            {
                byte[] b = new byte[4096]; int n;
                while ((n = s.Read(b, 0, b.Length)) > 0) m.Write(b, 0, n);
                return m.ToArray();
            }
        }

        /// <summary>Formulário urlencoded (UTF-8).</summary>
        public static string Form(params string[] pares)
        {
            // Arguments alternate name and value, and a trailing unpaired name is dropped.
            // Form("a","1 2","b",null) gives "a=1%202&b=".
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < pares.Length; i += 2)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(pares[i])).Append('=').Append(Uri.EscapeDataString(pares[i + 1] ?? ""));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Defaults: Ok false, SemInternet false, Status 0, empty message and no fields.
        /// </summary>
        public class Resposta
        {
            public bool Ok, SemInternet;
            public int Status;
            public string Mensagem = "";
            public readonly Dictionary<string, string> Campos = new Dictionary<string, string>();
        }

        /// <summary>
        /// Roda o trabalho numa thread STA de fundo e entrega a resposta na
        /// thread da janela.
        /// </summary>
        public static void EmSegundoPlano(Control janela, Func<Resposta> trabalho, Action<Resposta> depois)
        {
            // Any exception from the work becomes a SemInternet reply carrying the exception
            // message, so depois always gets a Resposta. If BeginInvoke throws, the error is
            // swallowed and depois does not run.
            Thread t = new Thread(() => {
                Resposta r;
                try { r = trabalho.Invoke(); }
                catch (Exception ex) { r = new Resposta { SemInternet = true, Mensagem = ex.Message }; }
                try { janela.BeginInvoke(new MethodInvoker(() => depois.Invoke(r))); } catch { }
            });
            // As a background thread it does not keep the process alive after the window closes.
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }
    }


    /// <summary>Tela com o QR Code para o técnico escanear e gerar a senha de vínculo.</summary>
    public class PainelLogin : Panel
    {
        static readonly Color Fundo = Color.FromArgb(0x0B, 0x1A, 0x3D);
        static readonly Color Dourado = Color.FromArgb(0xE8, 0xC9, 0x6F);
        static readonly Color Texto = Color.FromArgb(0xFB, 0xF5, 0xE3);
        static readonly Color Apagado = Color.FromArgb(0x8A, 0x9A, 0xC0);
        static readonly Color Vermelho = Color.FromArgb(0xFF, 0x6B, 0x6B);

        /// <summary>
        /// Public so the owner can wire the Entrar and Liberar click handlers and read the typed
        /// code.
        /// </summary>
        public readonly TextBox Senha = new TextBox();
        public readonly BotaoModerno Entrar = new BotaoModerno();
        public readonly BotaoModerno Liberar = new BotaoModerno();
        public bool ModoLiberacao { get; private set; }
        public string Desafio { get; private set; }

        private const string TextoPasso =
            "No app TortaRex: Perfil > Assistente de calibração > Ler QR Code. Digite a senha que aparecer:";

        private readonly Label lblAviso = new Label();
        private readonly PictureBox qr = new PictureBox();
        private readonly Label passo = new Label();
        private readonly Label lblDesafio = new Label();

        /// <summary>
        /// Fixed layout about 250 pixels wide. If QR generation throws, the picture box stays empty
        /// and the rest of the panel still works.
        /// </summary>
        public PainelLogin(string idBancada)
        {
            BackColor = Fundo;

            Label titulo = new Label { Text = "Entrar na bancada", ForeColor = Dourado, BackColor = Fundo, Font = new Font("Segoe UI", 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            titulo.SetBounds(0, 6, 250, 24); Controls.Add(titulo);

            qr.SetBounds(40, 32, 170, 170);
            qr.SizeMode = PictureBoxSizeMode.Zoom;
            try { qr.Image = Login.Qr(Login.EnderecoDoQr(idBancada), 170); } catch { }
            Controls.Add(qr);

            // Occupies the QR area and is visible only in release mode.
            lblDesafio.SetBounds(0, 70, 250, 90);
            lblDesafio.ForeColor = Dourado;
            lblDesafio.BackColor = Fundo;
            lblDesafio.Font = new Font("Consolas", 20F, FontStyle.Bold);
            lblDesafio.TextAlign = ContentAlignment.MiddleCenter;
            lblDesafio.Visible = false;
            Controls.Add(lblDesafio);

            passo.Text = TextoPasso;
            passo.ForeColor = Texto; passo.BackColor = Fundo;
            passo.Font = new Font("Segoe UI", 8.5F);
            passo.TextAlign = ContentAlignment.TopCenter;
            passo.SetBounds(8, 206, 234, 46); Controls.Add(passo);

            Senha.SetBounds(55, 254, 140, 30);
            Senha.Font = new Font("Consolas", 16F, FontStyle.Bold);
            Senha.TextAlign = HorizontalAlignment.Center;
            Senha.MaxLength = 6;
            Senha.BackColor = Color.FromArgb(0x16, 0x29, 0x5A); Senha.ForeColor = Texto;
            Senha.BorderStyle = BorderStyle.FixedSingle;
            // Typed characters other than digits are dropped, while control keys such as backspace
            // pass.
            Senha.KeyPress += (s, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
            Controls.Add(Senha);

            Entrar.Text = "ENTRAR";
            Entrar.SetBounds(55, 292, 140, 34);
            Controls.Add(Entrar);

            Liberar.SetBounds(128, 330, 114, 28);
            Liberar.Text = "PEDIR ACESSO";
            Liberar.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            Liberar.Visible = false;
            Controls.Add(Liberar);

            lblAviso.SetBounds(8, 330, 234, 30);
            lblAviso.ForeColor = Apagado; lblAviso.BackColor = Fundo;
            lblAviso.Font = new Font("Segoe UI", 8F);
            lblAviso.TextAlign = ContentAlignment.TopCenter;
            Controls.Add(lblAviso);

            Label nota = new Label { Text = "Por segurança, a equipe TortaRex pode acompanhar a calibração.", ForeColor = Dourado, BackColor = Fundo, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            nota.SetBounds(4, 360, 242, 34); Controls.Add(nota);

            Label id = new Label { Text = "Bancada " + idBancada + "  ·  versão " + Autoatualizacao.Texto(Autoatualizacao.VersaoAtual),
                ForeColor = Apagado, BackColor = Fundo, Font = new Font("Segoe UI", 7F), TextAlign = ContentAlignment.MiddleCenter };
            id.SetBounds(4, 394, 242, 12);
            Controls.Add(id);
        }

        public void MostrarLiberar(bool mostrar)
        {
            // No modo liberação a saída é o botão em baixo (VOLTAR AO QR) — escondê-lo
            // deixaria quem errou uma vez sem como voltar.
            if (ModoLiberacao) mostrar = true;
            Liberar.Visible = mostrar;
            // When the button is shown, the warning shrinks to the left half (6 to 124) so it does
            // not overlap the button at 128 to 242.
            if (mostrar) { lblAviso.SetBounds(6, 330, 118, 30); lblAviso.TextAlign = ContentAlignment.MiddleCenter; }
            else { lblAviso.SetBounds(8, 330, 234, 30); lblAviso.TextAlign = ContentAlignment.TopCenter; }
        }

        /// <summary>Troca o painel do QR pelo do código manual. O final do identificador
        /// da bancada e a numeração de seis dígitos são mostrados juntos, para serem
        /// confirmados pela equipe antes de mandar o código de liberação.</summary>
        public void EntrarModoLiberacao(string idBancada)
        {
            ModoLiberacao = true;
            // A new challenge on every entry, so a code computed for an earlier challenge no
            // longer matches Desafio.
            Desafio = Login.NovoDesafio();
            qr.Visible = false;
            // Shows the last four characters of the id and the challenge: an id ending in K7Q2
            // with challenge 004215 gives "K7Q2-004215". Ids shorter than four characters would
            // make Substring throw.
            lblDesafio.Text = idBancada.Substring(idBancada.Length - 4) + "-" + Desafio;
            lblDesafio.Visible = true;
            passo.Text = "Sem internet: mande este código no WhatsApp da TortaRex e digite aqui o código de liberação (8 números):";
            Senha.Text = "";
            Senha.MaxLength = 8;
            Entrar.Text = "LIBERAR";
            Liberar.Text = "VOLTAR AO QR";
            MostrarLiberar(true);
            Aviso("", false);
            Senha.Focus();
        }

        /// <summary>
        /// Restores the QR-mode texts and the six-digit limit. Liberar stays visible until the next
        /// MostrarLiberar call, which can now hide it because ModoLiberacao is false.
        /// </summary>
        public void SairModoLiberacao()
        {
            ModoLiberacao = false;
            qr.Visible = true;
            lblDesafio.Visible = false;
            passo.Text = TextoPasso;
            Senha.Text = "";
            Senha.MaxLength = 6;
            Entrar.Text = "ENTRAR";
            Liberar.Text = "PEDIR ACESSO";
            Aviso("", false);
        }

        public void Aviso(string texto, bool erro)
        {
            // Red marks an error and the muted color marks plain information.
            lblAviso.ForeColor = erro ? Vermelho : Apagado;
            lblAviso.Text = texto;
        }
    }
}
