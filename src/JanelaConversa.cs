/*
 * Runs a chat window that reads, sends and deletes messages with one chosen contact through the
 * server endpoint /api/bancada/conversa. Reads come from a 3-second timer, from the first showing,
 * and from each contact switch, send or delete. Ler posts in the background and rebuilds the
 * message list from numbered response fields, redrawing only when a text snapshot of the list
 * changes. The selected contact, the user's own name and that snapshot are shared by all handlers.
 * The flags lendo and enviando keep a second read or send from starting while one is still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;

namespace AssistenteCalibracao
{
    /// <summary>
    /// A conversa com a equipe, a mesma do app.
    /// Tudo passa pelo servidor; aqui a moldura tem o fundo da tela e balões dourados.
    /// </summary>
    public class JanelaConversa : Form
    {
        // Contatos com quem se pode conversar; o próprio usuário sai da lista quando o servidor diz quem ele é.
        static readonly string[] Contatos = { "carlos.souza", "ana.rocha", "oficinamodelo" };
        /// <summary>
        /// Because this field is static, the contact picked last carries over to any window opened
        /// later in the same process. Each instance copies it into para when it is constructed.
        /// </summary>
        static string escolhido = Contatos[0];
        /// <summary>
        /// Called at every read, send and delete. A null result means no login, so the request is
        /// skipped and status asks for the QR Code.
        /// </summary>
        readonly Func<string> token;
        readonly Chat chat = new Chat();
        readonly TextBox caixa = new TextBox();
        readonly CaixaPilula pilula = new CaixaPilula();
        readonly BotaoEnviar enviar = new BotaoEnviar();
        readonly Label status = new Label();
        readonly Timer timer = new Timer();
        readonly Topo topo;
        readonly Escolha escolha = new Escolha(Contatos);
        /// <summary>
        /// lendo drops timer ticks that arrive while a read is running. enviando ignores Enter or
        /// clicks until the send reply arrives.
        /// </summary>
        bool lendo, enviando;
        /// <summary>
        /// Snapshot of the last list drawn, built in Ler from each raw message line plus its id. An
        /// equal snapshot skips the redraw, so the user's scroll position is kept between polls.
        /// </summary>
        string ultimo = "";
        string para = escolhido;
        /// <summary>
        /// Login name from the server field eu. It stays empty until a reply carries it.
        /// </summary>
        string eu = "";
        ContextMenuStrip menu;

        public class Msg
        {
            /// <summary>
            /// Entregue and Lida come from the third field of each message line in Ler.
            /// </summary>
            public bool Minha, Lida, Entregue;
            public string Hora = "", Texto = "", Id = "";
            /// <summary>
            /// A deleted message is recognised only by this exact text. An own message with this
            /// text no longer offers delete-for-everyone.
            /// </summary>
            public bool Apagada { get { return Texto == "(mensagem apagada)"; } }
        }

        public JanelaConversa(Func<string> token, string textoInicial)
        {
            this.token = token;
            Text = "Contate a Oficina Modelo";
            // If the icon can't be extracted, the window keeps the default icon and the exception
            // is ignored.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(340, 420);
            ClientSize = new Size(380, 560);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = Barra;
            Font = new Font("Segoe UI", 9.5f);

            // Recurso may return null, and Topo then draws the circle without the logo.
            topo = new Topo(Recurso("marca.png"));
            topo.Dock = DockStyle.Top;
            topo.Height = 62;
            topo.Nome = "@" + para;
            escolha.Dock = DockStyle.Top;  escolha.Height = 40;
            escolha.Selecionado = para;
            escolha.Trocou += delegate { Trocar(escolha.Selecionado); };

            Panel baixo = new Panel();
            baixo.Dock = DockStyle.Bottom; baixo.Height = 78; baixo.BackColor = Barra;
            caixa.Multiline = true; caixa.BorderStyle = BorderStyle.None;
            caixa.BackColor = Pilula; caixa.ForeColor = Visual.Texto;
            caixa.Font = new Font("Segoe UI", 11f); caixa.Text = textoInicial ?? "";
            // Enter alone sends, and the key press is suppressed so no newline is typed.
            // Shift+Enter still inserts a newline in the multiline box.
            caixa.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; Enviar(); }
            };
            pilula.Controls.Add(caixa);
            pilula.Click += delegate { caixa.Focus(); };
            enviar.Click += delegate { Enviar(); };
            status.ForeColor = Visual.Apagado; status.BackColor = Barra;
            status.Font = new Font("Segoe UI", 7.5f); status.Text = "Carregando...";
            baixo.Controls.Add(pilula); baixo.Controls.Add(enviar); baixo.Controls.Add(status);
            baixo.Resize += delegate
            {
                // Lays out the bottom bar from its width. For a width of 380, the button sits at x
                // 324, the pill spans 10 to 316 (width 306, never under 100), and the text box
                // sits 16 px inside the pill, 274 px wide.
                int w = baixo.ClientSize.Width;
                enviar.SetBounds(w - 56, 8, 46, 46);
                pilula.SetBounds(10, 8, Math.Max(100, w - 74), 46);
                caixa.SetBounds(16, 6, pilula.Width - 32, 34);
                status.SetBounds(14, 57, w - 24, 16);
            };

            chat.Dock = DockStyle.Fill;
            chat.Menu += delegate(Msg m, Point pt) { MenuMensagem(m, pt); };
            chat.Fundo = Recurso("conversa.jpg");
            // The Fill control is added first and the docked ones after it. WinForms docks
            // later-added controls first, so baixo and topo take the edges, escolha goes under
            // topo, and chat fills what remains.
            Controls.Add(chat); Controls.Add(escolha); Controls.Add(topo); Controls.Add(baixo);

            // Polls every 3 seconds. The first read runs when the form is shown, right before the
            // timer starts.
            timer.Interval = 3000;
            timer.Tick += delegate { Ler(); };
            // Places the caret after any initial text passed to the constructor.
            Shown += delegate { Ler(); timer.Start(); caixa.Focus(); caixa.SelectionStart = caixa.Text.Length; };
            // Stopping the timer keeps ticks from firing after the window has closed, and the last
            // message menu is released with the window.
            FormClosed += delegate { timer.Stop(); if (menu != null) menu.Dispose(); };
        }

        /// <summary>Recursos ficam embutidos no .exe. Se faltar um, a janela segue sem ele.</summary>
        static Image Recurso(string nome)
        {
            try
            {
                // Looks up the manifest resource by exactly this name. A missing resource gives
                // null and a bad image is caught, so every caller must accept a null image.
                System.IO.Stream s = typeof(JanelaConversa).Assembly.GetManifestResourceStream(nome);
                return s == null ? null : Image.FromStream(s);
            }
            catch { return null; }
        }

        void Trocar(string novo)
        {
            // Picking the current contact again does nothing. Otherwise the shared static choice,
            // the pill bar and the header all change.
            if (novo == para) return;
            para = escolhido = novo;
            escolha.Selecionado = novo;
            // The snapshot and the view are both cleared, so the old contact's bubbles aren't
            // shown while the new read runs.
            ultimo = "";
            chat.Mostrar(new List<Msg>());
            topo.Nome = "@" + novo;
            status.Text = "Carregando...";
            Ler();
        }

        void Ler()
        {
            // The token is checked before the busy flag, so a logged-out user sees the prompt even
            // during a read.
            string tk = token();
            if (tk == null) { status.Text = "Entre com o QR Code para conversar."; return; }
            if (lendo) return;
            lendo = true;
            // Captures the contact for this request so it can be compared with para when the reply
            // arrives.
            string pedido = para;
            Login.EmSegundoPlano(this,
                () => Login.Post("/api/bancada/conversa", Login.Form("token", tk, "acao", "ler", "para", pedido)),
                delegate(Login.Resposta r)
                {
                    lendo = false;
                    // lendo is cleared before this check, and the reply is ignored if the window
                    // has already closed.
                    if (IsDisposed) return;
                    // O usuário trocou de contato enquanto esta leitura corria: lê o contato de agora.
                    if (pedido != para) { Ler(); return; }
                    string q;
                    // Campos is null-checked here because this runs before the Ok test. A new name
                    // is applied once and removed from the pills.
                    if (r.Campos != null && r.Campos.TryGetValue("eu", out q) && q != eu)
                    {
                        eu = q;
                        escolha.Esconder(eu);   // o próprio usuário sai da lista de contatos
                    }
                    if (para == eu) // não se conversa consigo mesmo: passa para outro contato
                    {
                        // Switches to the first contact that isn't the user. For example, with eu
                        // "carlos.souza" the pick is "ana.rocha". Trocar starts its own read, so
                        // this reply is dropped.
                        Trocar(Array.Find(Contatos, delegate(string c) { return c != eu; }));
                        return;
                    }
                    // The header shows the server's nome field when it is non-empty. Otherwise it
                    // keeps "@contact".
                    if (r.Ok && r.Campos.TryGetValue("nome", out q) && q != "") topo.Nome = q;
                    // On failure the previous bubbles stay on screen and only the status line
                    // changes.
                    if (!r.Ok) { status.Text = r.SemInternet ? "Sem internet. Tento de novo em instantes." : r.Mensagem; return; }
                    List<Msg> lista = new List<Msg>();
                    string t;
                    int n = 0;
                    // total counts the fields m0 to m(total-1). An unparsable total gives 0, and
                    // the count is clamped to 0..100, so at most 100 messages are read.
                    if (r.Campos.TryGetValue("total", out t)) int.TryParse(t, out n);
                    n = Math.Min(100, Math.Max(0, n));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < n; i++)
                    {
                        string linha;
                        if (!r.Campos.TryGetValue("m" + i, out linha)) continue;
                        // The split stops at four parts, so pipes inside the text stay in p[3].
                        // For example, "1|10:42|2|a|b" gives an own message at 10:42, read and
                        // delivered, with text "a|b".
                        string[] p = linha.Split(new char[] { '|' }, 4);
                        // Lines with fewer than four parts are skipped, and so are missing m
                        // fields.
                        if (p.Length < 4) continue;
                        string id; r.Campos.TryGetValue("i" + i, out id);
                        // A status of "2" sets both Lida and Entregue, while "1" sets only
                        // Entregue. A missing i field leaves Id empty, which MenuMensagem treats
                        // as not deletable.
                        lista.Add(new Msg { Id = id ?? "", Minha = p[0] == "1", Hora = p[1], Lida = p[2] == "2",
                            Entregue = p[2] == "1" || p[2] == "2", Texto = p[3].Replace("\\n", "\r\n") });
                        // The snapshot includes each raw line with its status and its id, so a
                        // change in read state or ids triggers a redraw.
                        sb.Append(linha).Append('|').Append(id).Append('\n');
                    }
                    status.Text = lista.Count == 0 ? "Escreva o que aconteceu e aperte Enter. A equipe responde aqui e no app."
                        : "Enter envia. Botão direito numa mensagem para apagar.";
                    // Returning here matters because Mostrar scrolls to the end. Without this
                    // check, every 3-second poll would pull the view down.
                    if (sb.ToString() == ultimo) return;
                    ultimo = sb.ToString();
                    chat.Mostrar(lista);
                });
        }

        /// <summary>Botão direito na bolha: apagar (para você ou, se for sua, para todos).</summary>
        void MenuMensagem(Msg m, Point pt)
        {
            // A message without an id gets no menu.
            if (m.Id == "") return;
            // Um menu por vez: o da bolha anterior já fechou e é liberado aqui.
            if (menu != null) menu.Dispose();
            ContextMenuStrip cm = menu = new ContextMenuStrip();
            // Delete-for-everyone appears only on the user's own messages that aren't already
            // deleted. Delete-for-me appears on any message with an id.
            if (m.Minha && !m.Apagada)
            {
                ToolStripMenuItem todos = new ToolStripMenuItem("Apagar para todos");
                todos.Click += delegate
                {
                    // Each option asks for confirmation before calling Apagar.
                    if (MessageBox.Show(this, "Apagar para todos? No lugar fica escrito \"mensagem apagada\", aqui e no app.",
                            "Apagar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Apagar(m.Id, true);
                };
                cm.Items.Add(todos);
            }
            ToolStripMenuItem mim = new ToolStripMenuItem("Apagar para mim");
            mim.Click += delegate
            {
                if (MessageBox.Show(this, "Apagar só da sua conversa? A outra pessoa continua vendo.",
                        "Apagar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Apagar(m.Id, false);
            };
            cm.Items.Add(mim);
            // Shows the menu at the click point, which OnMouseUp passes in chat client
            // coordinates.
            cm.Show(chat, pt);
        }

        void Apagar(string id, bool paraTodos)
        {
            string tk = token();
            if (tk == null) { status.Text = "Entre com o QR Code para conversar."; return; }
            status.Text = "Apagando...";
            Login.EmSegundoPlano(this,
                () => Login.Post("/api/bancada/conversa",
                    Login.Form("token", tk, "acao", "apagar", "para", para, "id", id, "modo", paraTodos ? "todos" : "mim")),
                delegate(Login.Resposta r)
                {
                    if (IsDisposed) return;
                    // On failure, the status explains it and nothing is re-read.
                    if (!r.Ok) { status.Text = r.SemInternet ? "Sem internet. Não apaguei." : r.Mensagem; return; }
                    // A null snapshot matches no list, not even the empty one left when the last
                    // message goes, so the following read redraws and scrolls to the end.
                    ultimo = null;
                    Ler();
                });
        }

        void Enviar()
        {
            // The text is trimmed, so a message of only spaces or newlines is never sent. An empty
            // box or a send in flight returns silently, before the token check.
            string texto = caixa.Text.Trim();
            string tk = token();
            if (texto == "" || enviando) return;
            if (tk == null) { status.Text = "Entre com o QR Code para conversar."; return; }
            // The button is disabled until the reply, and OnEnabledChanged repaints its arrow in
            // the dim colour.
            enviando = true; enviar.Enabled = false; status.Text = "Enviando...";
            Login.EmSegundoPlano(this,
                () => Login.Post("/api/bancada/conversa", Login.Form("token", tk, "texto", texto, "para", para)),
                delegate(Login.Resposta r)
                {
                    // The flag is cleared even if the window has closed, and the controls are
                    // touched only when it hasn't.
                    enviando = false;
                    if (IsDisposed) return;
                    enviar.Enabled = true;
                    // On failure the text stays in the box so it can be sent again.
                    if (!r.Ok) { status.Text = r.SemInternet ? "Sem internet. A mensagem não foi enviada." : r.Mensagem; return; }
                    // On success the box is cleared and a read follows, so the new message appears
                    // without waiting for the timer.
                    caixa.Text = "";
                    Ler();
                });
        }

        static readonly Color Barra = Color.FromArgb(10, 19, 46);
        static readonly Color Pilula = Color.FromArgb(16, 32, 69);

        /// <summary>O topo com o nome do contato, no dourado da casa.</summary>
        class Topo : Control
        {
            readonly Image marca;
            /// <summary>
            /// The setter repaints only when the name actually changes.
            /// </summary>
            public string Nome { get { return nome; } set { if (value != nome) { nome = value; Invalidate(); } } }
            string nome = "Carlos Souza";
            public Topo(Image marca)
            {
                this.marca = marca;
                // User-painted, double-buffered and redrawn on resize. The other custom controls
                // below set the same styles.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.Clear(Barra);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                Rectangle circulo = new Rectangle(12, 8, 46, 46);
                using (SolidBrush f = new SolidBrush(Visual.Cartao)) g.FillEllipse(f, circulo);
                if (marca != null)
                {
                    int tam = 34;
                    // Centers the 34-px logo inside the 46-px circle, which leaves a 6 px margin
                    // on each side.
                    g.DrawImage(marca, new Rectangle(circulo.X + (circulo.Width - tam) / 2, circulo.Y + (circulo.Height - tam) / 2, tam, tam));
                }
                using (Pen p = new Pen(Visual.Dourado, 2f)) g.DrawEllipse(p, circulo);
                using (Font fn = new Font("Segoe UI", 12.5f, FontStyle.Bold))
                    TextRenderer.DrawText(g, nome, fn, new Point(68, 10), Color.White);
                using (Font fo = new Font("Segoe UI", 9f))
                    TextRenderer.DrawText(g, "Equipe Oficina Modelo · a mesma conversa do app", fo, new Point(69, 34), Visual.Apagado);
                // Draws a one-pixel separator along the bottom edge.
                using (Pen p = new Pen(Visual.Borda)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            }
        }

        /// <summary>A caixa de mensagem escura e arredondada, com a borda fininha.</summary>
        class CaixaPilula : Panel
        {
            public CaixaPilula()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Pilula;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.Clear(Barra);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Passes half the height as the radius, so a 46-px pill gets 23. The corners
                // outside the path show the Barra colour cleared just before.
                using (GraphicsPath p = Visual.Arredondado(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2))
                using (SolidBrush f = new SolidBrush(Pilula)) { g.FillPath(f, p); using (Pen b = new Pen(Visual.Borda, 1.5f)) g.DrawPath(b, p); }
            }
        }

        /// <summary>O botão de enviar: um quadrado arredondado dourado com uma seta.</summary>
        class BotaoEnviar : Control
        {
            bool sobre;
            public BotaoEnviar()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }
            /// <summary>
            /// sobre tracks hover, which switches the gradient to the lighter gold.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { sobre = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { sobre = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.Clear(Barra);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                using (GraphicsPath p = Visual.Arredondado(r, 14))
                using (LinearGradientBrush f = new LinearGradientBrush(r, sobre ? Visual.DouradoClaro : Visual.Dourado, Color.FromArgb(176, 134, 46), 45f))
                    g.FillPath(f, p);
                // a setinha para a direita: o ícone de enviar, no escuro da casa
                float cx = Width / 2f, cy = Height / 2f;
                // Four points form an arrow with a notch. For a 46-px button, cx is 23, so the tip
                // is at x 34, the back corners at 13, and the notch at 17.
                PointF[] seta = { new PointF(cx - 10, cy - 9), new PointF(cx + 11, cy), new PointF(cx - 10, cy + 9), new PointF(cx - 6, cy) };
                using (SolidBrush f = new SolidBrush(Enabled ? Visual.Fundo : Color.FromArgb(85, 74, 48))) g.FillPolygon(f, seta);
            }
        }

        /// <summary>As pílulas de com quem se fala: a ativa em dourado, as outras no escuro.</summary>
        class Escolha : Control
        {
            /// <summary>
            /// Copied into a new list, so Esconder never changes the static Contatos array.
            /// </summary>
            readonly List<string> itens;
            readonly List<Rectangle> caixas = new List<Rectangle>();
            readonly Font fonte = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            string sel = "";
            /// <summary>
            /// -1 means no pill is under the mouse.
            /// </summary>
            int sobre = -1;
            public event EventHandler Trocou;
            /// <summary>
            /// Setting this only repaints and never raises Trocou. Only a click raises it.
            /// </summary>
            public string Selecionado { get { return sel; } set { sel = value; Invalidate(); } }
            public Escolha(string[] contatos)
            {
                itens = new List<string>(contatos);
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }
            /// <summary>Tira o usuário da lista de contatos.</summary>
            public void Esconder(string usuario)
            {
                // Repaints only if the name was actually in the list.
                if (itens.Remove(usuario)) Invalidate();
            }
            void Montar()
            {
                caixas.Clear();
                // Splits the width evenly after margins and gaps. With width 380 and three items,
                // w is (380-20-12)/3 = 116 and boxes start at 10, 132 and 254. Max(1, count)
                // avoids dividing by zero when the list is empty.
                int gap = 6, w = (Width - 20 - gap * (itens.Count - 1)) / Math.Max(1, itens.Count);
                for (int i = 0; i < itens.Count; i++) caixas.Add(new Rectangle(10 + i * (w + gap), 6, w, 28));
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                // Hit-tests against the rectangles built in the last paint.
                int i = caixas.FindIndex(delegate(Rectangle r) { return r.Contains(e.Location); });
                if (i != sobre) { sobre = i; Invalidate(); }
                base.OnMouseMove(e);
            }
            protected override void OnMouseLeave(EventArgs e) { sobre = -1; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnMouseClick(MouseEventArgs e)
            {
                int i = caixas.FindIndex(delegate(Rectangle r) { return r.Contains(e.Location); });
                // Clicking the pill that is already selected does nothing.
                if (i >= 0 && itens[i] != sel) { sel = itens[i]; Invalidate(); if (Trocou != null) Trocou(this, EventArgs.Empty); }
                base.OnMouseClick(e);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.Clear(Barra);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Rebuilt on every paint, so the boxes follow resizes and removals.
                Montar();
                for (int i = 0; i < itens.Count; i++)
                {
                    Rectangle r = caixas[i];
                    bool ativo = itens[i] == sel;
                    using (GraphicsPath p = Visual.Arredondado(r, 14))
                    {
                        if (ativo)
                        {
                            using (LinearGradientBrush f = new LinearGradientBrush(r, Visual.Dourado, Color.FromArgb(176, 134, 46), 45f))
                                g.FillPath(f, p);
                        }
                        else
                        {
                            using (SolidBrush f = new SolidBrush(i == sobre ? Visual.CartaoAtivo : Pilula))
                                g.FillPath(f, p);
                            using (Pen borda = new Pen(Visual.Borda)) g.DrawPath(borda, p);
                        }
                    }
                    TextRenderer.DrawText(g, "@" + itens[i], fonte, r, ativo ? Visual.Fundo : Visual.Dourado,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                }
                using (Pen p = new Pen(Visual.Borda)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            }
        }

        /// <summary>
        /// Draws messages as bubbles over a background image, with its own vertical scroll bar.
        /// caixas holds each bubble in content coordinates and textos each measured text size.
        /// Montar rebuilds both in the same order as msgs.
        /// </summary>
        class Chat : Control
        {
            public Image Fundo;
            List<Msg> msgs = new List<Msg>();
            readonly List<Rectangle> caixas = new List<Rectangle>();
            readonly List<Size> textos = new List<Size>();
            /// <summary>
            /// Total content height in pixels, including the top and bottom margins.
            /// </summary>
            int altura;
            readonly VScrollBar barra = new VScrollBar();
            readonly Font fonte = new Font("Segoe UI", 10f);
            readonly Font fontePequena = new Font("Segoe UI", 7.5f);
            public Chat()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                barra.Dock = DockStyle.Right; barra.Width = 12;
                Controls.Add(barra);
                barra.Scroll += delegate { Invalidate(); };
                // Resizing relayouts the bubbles without jumping to the end.
                Resize += delegate { Montar(false); };
            }
            public event Action<Msg, Point> Menu;
            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right && Menu != null)
                {
                    // Bubble rectangles are in content coordinates. Subtracting the scroll value
                    // maps them to the screen, as OnPaint does.
                    int off = barra.Enabled ? barra.Value : 0;
                    for (int i = 0; i < caixas.Count && i < msgs.Count; i++)
                    {
                        Rectangle r = caixas[i]; r.Y -= off;
                        // Only the first bubble under the pointer opens a menu.
                        if (r.Contains(e.Location)) { Menu(msgs[i], e.Location); break; }
                    }
                }
                base.OnMouseUp(e);
            }
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // A wheel notch of 120 moves 60 px. The value is clamped to
                // 0..Maximum-LargeChange+1, which here equals altura minus the viewport height.
                if (barra.Enabled) barra.Value = Math.Max(0, Math.Min(barra.Maximum - barra.LargeChange + 1, barra.Value - e.Delta / 2));
                Invalidate(); base.OnMouseWheel(e);
            }
            // Para a roda funcionar não basta estar em cima sem foco: o Windows manda a rolagem
            // a quem tem o foco. Ao entrar na área, toma-se o foco.
            protected override void OnMouseEnter(EventArgs e) { Focus(); base.OnMouseEnter(e); }
            /// <summary>
            /// Replaces the list and always scrolls to the newest message.
            /// </summary>
            public void Mostrar(List<Msg> m) { msgs = m; Montar(true); }
            /// <summary>
            /// Own messages show one check when sent and two when delivered. Other people's
            /// messages show only the time.
            /// </summary>
            string Rodape(Msg m) { return m.Hora + (m.Minha ? (m.Entregue ? "  ✓✓" : "  ✓") : ""); }
            void Montar(bool paraOFim)
            {
                caixas.Clear(); textos.Clear();
                // The usable width is at least 200, and bubbles take at most 80% of it. For a
                // 380-px client, larguraMax is 344, maximo is 275, and text wraps at 247.
                int larguraMax = Math.Max(200, ClientSize.Width - barra.Width - 24);
                int maximo = (int)(larguraMax * 0.80);
                int y = 12;
                foreach (Msg m in msgs)
                {
                    // Empty text is measured as a space, so the bubble keeps one line of height.
                    Size t = TextRenderer.MeasureText(m.Texto == "" ? " " : m.Texto, fonte, new Size(maximo - 28, 0), TextFormatFlags.WordBreak);
                    Size h = TextRenderer.MeasureText(Rodape(m), fontePequena);
                    // The width is the wider of text and footer plus 28 px of padding, never under
                    // 70.
                    int w = Math.Max(Math.Max(t.Width, h.Width) + 28, 70);
                    int hgt = t.Height + h.Height + 18;
                    // Own bubbles align their right edge at 12 + larguraMax, and the others align
                    // left at 12.
                    int x = m.Minha ? 12 + larguraMax - w : 12;
                    caixas.Add(new Rectangle(x, y, w, hgt)); textos.Add(t);
                    y += hgt + 8;
                }
                altura = y + 4;
                int viewport = Math.Max(1, ClientSize.Height);
                // Scrolling is enabled only when the content is taller than the view.
                barra.Enabled = altura > viewport;
                barra.Minimum = 0; barra.LargeChange = viewport; barra.SmallChange = 30;
                // With LargeChange equal to the viewport, Maximum altura-1 gives a thumb sized to
                // the visible share.
                barra.Maximum = Math.Max(viewport, altura) - 1;
                // Jumps to the end when asked. It also jumps when the current value now lies past
                // the end because the list shrank.
                if (paraOFim || barra.Value > Math.Max(0, altura - viewport)) barra.Value = Math.Max(0, altura - viewport);
                Invalidate();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.Clear(Color.FromArgb(5, 10, 28));
                // o fundo da tela, cobrindo a área toda e centralizado
                if (Fundo != null)
                {
                    // Uses the larger ratio so the image covers the whole area. For example, a
                    // 1000×1000 image in 380×420 scales by 0.42 and is drawn 420×420 at x -20.
                    float escala = Math.Max((float)Width / Fundo.Width, (float)Height / Fundo.Height);
                    int fw = (int)(Fundo.Width * escala), fh = (int)(Fundo.Height * escala);
                    g.InterpolationMode = InterpolationMode.Bilinear;
                    g.DrawImage(Fundo, new Rectangle((Width - fw) / 2, (Height - fh) / 2, fw, fh));
                }
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int off = barra.Enabled ? barra.Value : 0;
                // With no messages, shows a hint instead of bubbles.
                if (msgs.Count == 0)
                {
                    TextRenderer.DrawText(g, "Comece a conversa. Conte o que aconteceu na bancada 🙂", fonte,
                        new Rectangle(20, 20, Width - 40, 60), Color.FromArgb(200, 255, 255, 255), TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter);
                    return;
                }
                for (int i = 0; i < msgs.Count; i++)
                {
                    Msg m = msgs[i];
                    Rectangle r = caixas[i]; r.Y -= off;
                    // Skips bubbles that lie entirely above or below the visible area.
                    if (r.Bottom < 0 || r.Top > Height) continue; // fora da vista
                    using (GraphicsPath p = Visual.Arredondado(r, 16))
                    {
                        if (m.Minha)
                            using (LinearGradientBrush f = new LinearGradientBrush(r, Color.FromArgb(240, 211, 124), Color.FromArgb(192, 147, 58), 45f))
                                g.FillPath(f, p);
                        else
                        {
                            using (SolidBrush f = new SolidBrush(Color.FromArgb(20, 39, 82))) g.FillPath(f, p);
                            using (Pen borda = new Pen(Visual.Borda)) g.DrawPath(borda, p);
                        }
                    }
                    Color corTexto = m.Minha ? Color.FromArgb(11, 26, 61) : Visual.Texto;
                    // The text box uses the measured height, and the footer sits 2 px below it,
                    // right-aligned.
                    TextRenderer.DrawText(g, m.Texto, fonte, new Rectangle(r.X + 14, r.Y + 9, r.Width - 28, textos[i].Height), corTexto, TextFormatFlags.WordBreak);
                    // Own messages show the read state only through the footer colour, which
                    // changes when Lida is set.
                    Color corRodape = m.Minha ? (m.Lida ? Color.FromArgb(248, 250, 252) : Color.FromArgb(90, 74, 32)) : Visual.Apagado;
                    TextRenderer.DrawText(g, Rodape(m), fontePequena, new Rectangle(r.X + 14, r.Y + 9 + textos[i].Height + 2, r.Width - 28, 16), corRodape, TextFormatFlags.Right);
                }
            }
        }
    }
}
