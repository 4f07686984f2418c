using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AssistenteCalibracao
{
    /// <summary>
    /// A janela do assistente: uma faixa estreita, sempre por cima, na borda direita da tela
    /// principal, fora das áreas que o LeitorTela lê. Primeiro o login; atrás dele, o painel
    /// do assistente.
    /// </summary>
    public class JanelaPrincipal : Form
    {
        public const int Largura = 250;

        readonly string pasta;
        readonly string copias;
        readonly string idBancada;
        /// <summary>Número da peça aberta; vazio sem peça.</summary>
        string pecaAtual = "";
        public readonly Configuracao Cfg;
        public List<Grupo> Grupos { get; private set; }
        readonly Historico hist;
        public PainelLogin Entrada { get; private set; }
        public readonly Panel Assistente = new Panel();
        public readonly Label Status = new Label();
        public readonly Label LblPeca = new Label();
        readonly Label lblEtapa = new Label();
        public readonly Label LblSugestao = new Label();
        public readonly Label LblArquivo = new Label();
        public readonly BotaoModerno Gravar = new BotaoModerno();
        readonly BotaoModerno novaUnidade = new BotaoModerno();
        readonly BotaoModerno copiarGrupo = new BotaoModerno();
        readonly BotaoModerno atualizarPadrao = new BotaoModerno();
        readonly BotaoModerno atualizarPrograma = new BotaoModerno();
        readonly BotaoModerno conversa = new BotaoModerno();
        readonly Timer sinal = new Timer();
        readonly Timer captura = new Timer();
        string token, usuario = "";
        DateTime ultimoSinal;

        // A leitura da tela: a última captura, a peça aberta e a etapa que está correndo.
        Imagem anterior;
        string pecaLida;
        public ArquivoPeca Arquivo { get; private set; }
        public Grupo GrupoAtual { get; private set; }
        int etapa = -1;
        readonly List<KeyValuePair<DateTime, double>> amostras = new List<KeyValuePair<DateTime, double>>();
        DateTime? inicioNoAlvo;
        bool decidido;
        /// <summary>A última sugestão, e a etapa a que ela se refere.</summary>
        public Sugestao Sugestao { get; private set; }
        int etapaSugestao;

        public JanelaPrincipal() : this(Application.StartupPath) { }

        public JanelaPrincipal(string pasta)
        {
            this.pasta = pasta;
            copias = Path.Combine(pasta, "copias");
            Text = "Assistente de Calibração";
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = true;
            BackColor = Visual.Fundo;
            StartPosition = FormStartPosition.Manual;
            Rectangle tela = Screen.PrimaryScreen.Bounds;
            Bounds = new Rectangle(tela.Right - Largura, tela.Top, Largura, tela.Height);

            Cfg = Configuracao.Carregar(Path.Combine(pasta, "configuracao.ini"));
            ArquivoPeca.DistanciaBip = Cfg.DistanciaBip;
            ArquivoPeca.LimiteCorrecaoNominal = Cfg.LimiteCorrecaoNominal;
            Grupos = Grupo.Ler(Path.Combine(pasta, "grupos.txt"));
            hist = new Historico(Path.Combine(pasta, "historico.csv"));
            Autoatualizacao.Limpar(pasta);
            idBancada = Login.IdDaBancada(pasta);

            Assistente.SetBounds(0, 0, Largura, 900);
            Assistente.BackColor = Visual.Fundo;
            Assistente.Visible = false;
            Label titulo = new Label { Text = "Assistente de calibração", ForeColor = Visual.Dourado, Font = new Font("Segoe UI", 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            titulo.SetBounds(0, 6, Largura, 24);
            LblPeca.SetBounds(8, 34, Largura - 16, 36);
            LblPeca.ForeColor = Visual.Dourado;
            LblPeca.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lblEtapa.SetBounds(8, 72, Largura - 16, 36);
            lblEtapa.ForeColor = Visual.Apagado;
            lblEtapa.Font = new Font("Segoe UI", 8.5F);
            Status.SetBounds(8, 110, Largura - 16, 50);
            Status.ForeColor = Visual.Texto;
            Status.Font = new Font("Segoe UI", 9F);
            LblSugestao.SetBounds(8, 162, Largura - 16, 90);
            LblSugestao.ForeColor = Visual.DouradoClaro;
            LblSugestao.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            Assistente.Controls.Add(titulo);
            Assistente.Controls.Add(LblPeca);
            Assistente.Controls.Add(lblEtapa);
            Assistente.Controls.Add(Status);
            Assistente.Controls.Add(LblSugestao);
            Gravar.Text = "GRAVAR";
            Gravar.SetBounds(8, 256, Largura - 16, 34);
            Gravar.Enabled = false;
            Gravar.Click += delegate { GravarSugestao(); };
            LblArquivo.SetBounds(8, 296, Largura - 16, 120);
            LblArquivo.ForeColor = Visual.Apagado;
            LblArquivo.Font = new Font("Segoe UI", 8.5F);
            novaUnidade.Text = "NOVA UNIDADE";
            novaUnidade.SetBounds(8, 420, Largura - 16, 30);
            novaUnidade.Click += delegate { MarcarNovaUnidade(); };
            copiarGrupo.Text = "COPIAR PARA O GRUPO";
            copiarGrupo.SetBounds(8, 456, Largura - 16, 30);
            copiarGrupo.Click += delegate { CopiarParaOGrupo(); };
            Assistente.Controls.Add(Gravar);
            Assistente.Controls.Add(LblArquivo);
            Assistente.Controls.Add(novaUnidade);
            Assistente.Controls.Add(copiarGrupo);
            atualizarPadrao.Text = "ATUALIZAR PADRÃO";
            atualizarPadrao.SetBounds(8, 504, Largura - 16, 30);
            atualizarPadrao.Click += delegate { BaixarPadrao(); };
            atualizarPrograma.Text = "ATUALIZAR PROGRAMA";
            atualizarPrograma.SetBounds(8, 540, Largura - 16, 30);
            atualizarPrograma.Click += delegate { BaixarPrograma(); };
            conversa.Text = "CONVERSA";
            conversa.SetBounds(8, 588, Largura - 16, 34);
            conversa.Click += delegate { new JanelaConversa(() => token, Status.Text).Show(); };
            Assistente.Controls.Add(atualizarPadrao);
            Assistente.Controls.Add(atualizarPrograma);
            Assistente.Controls.Add(conversa);
            Controls.Add(Assistente);

            sinal.Interval = 60000;
            sinal.Tick += delegate { Sinal(); };
            captura.Interval = 1000;
            captura.Tick += delegate { Capturar(); };
            // Depois de se atualizar, o programa volta já entrado.
            string tk, usu;
            DateTime sinalAnterior;
            if (Autoatualizacao.LerSessao(pasta, out tk, out usu, out sinalAnterior)) Comecar(tk, usu, sinalAnterior);
            else MostrarLogin("");
        }

        /// <summary>Volta para a tela do QR Code, com o motivo no aviso.</summary>
        void MostrarLogin(string motivo)
        {
            Assistente.Visible = false;
            if (Entrada != null) { Controls.Remove(Entrada); Entrada.Dispose(); }
            Entrada = new PainelLogin(idBancada);
            Entrada.SetBounds(0, 0, Largura, 420);
            Entrada.Aviso(motivo, motivo != "");
            Entrada.Entrar.Click += delegate { Entrar(); };
            Entrada.Liberar.Click += delegate
            {
                if (Entrada.ModoLiberacao) Entrada.SairModoLiberacao();
                else Entrada.EntrarModoLiberacao(idBancada);
            };
            Controls.Add(Entrada);
        }

        void Entrar()
        {
            PainelLogin painel = Entrada;
            string digitos = painel.Senha.Text.Trim();
            if (painel.ModoLiberacao) { Liberar(painel, digitos); return; }
            if (digitos.Length < 6) { painel.Aviso("Digite os 6 números da senha.", true); return; }
            painel.Entrar.Enabled = false;
            painel.Aviso("Conferindo a senha...", false);
            Login.EmSegundoPlano(this,
                () => Login.Post("/api/bancada/iniciar", Login.Form("bancada", idBancada, "senha", digitos)),
                delegate(Login.Resposta r)
                {
                    painel.Entrar.Enabled = true;
                    if (r.Ok)
                    {
                        string chave;
                        if (r.Campos.TryGetValue("chave", out chave)) Login.GuardarChave(pasta, chave);
                        string tk, usu;
                        r.Campos.TryGetValue("token", out tk);
                        r.Campos.TryGetValue("usuario", out usu);
                        Comecar(tk, usu ?? "", DateTime.Now);
                    }
                    else if (r.SemInternet) { painel.Aviso(r.Mensagem, false); painel.MostrarLiberar(true); }
                    else { painel.Aviso(r.Mensagem, true); painel.MostrarLiberar(false); }
                });
        }

        /// <summary>Sem internet: o código de liberação de 8 números que a equipe mandou.</summary>
        void Liberar(PainelLogin painel, string digitos)
        {
            byte[] chave = Login.LerChave(pasta);
            if (chave == null)
            {
                painel.Aviso("Esta bancada nunca entrou pela internet: entre primeiro com o QR Code.", true);
                return;
            }
            if (digitos == Login.CodigoDeLiberacao(chave, idBancada, painel.Desafio)) { Comecar(null, "", DateTime.Now); return; }
            painel.Aviso("Código de liberação errado.", true);
            painel.MostrarLiberar(false);
        }

        /// <summary>Entra no painel do assistente. Sem token (liberação), a sessão corre sem o site.</summary>
        void Comecar(string tk, string usu, DateTime sinalAnterior)
        {
            token = tk;
            usuario = usu;
            ultimoSinal = sinalAnterior;
            if (Entrada != null) { Controls.Remove(Entrada); Entrada.Dispose(); Entrada = null; }
            Status.Text = token != null ? "Conectado como " + usuario + "." : "Liberado sem internet.";
            Assistente.Visible = true;
            sinal.Start();
            captura.Start();
        }

        void Encerrar(string motivo)
        {
            token = null;
            sinal.Stop();
            captura.Stop();
            MostrarLogin(motivo);
        }

        /// <summary>A cada minuto: avisa o site da peça e do que o painel mostra; sem sinal
        /// por mais que a tolerância, a sessão acaba.</summary>
        void Sinal()
        {
            if (DateTime.Now - ultimoSinal > Login.Tolerancia) { Encerrar("Sessão encerrada: sem contato com o site há mais de uma hora."); return; }
            string tk = token;
            if (tk == null) return;
            string peca = pecaAtual, texto = Status.Text;
            Login.EmSegundoPlano(this,
                () => Login.Post("/api/bancada/sinal", Login.Form("token", tk, "bancada", idBancada, "peca", peca, "texto", texto)),
                delegate(Login.Resposta r)
                {
                    if (tk != token) return;
                    if (r.Ok) ultimoSinal = DateTime.Now;
                    else if (!r.SemInternet) Encerrar(r.Mensagem);
                });
        }

        /// <summary>Os pixels do bitmap, linha a linha, em ARGB.</summary>
        public static Imagem ParaImagem(Bitmap b)
        {
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] px = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
                Marshal.Copy(d.Scan0 + y * d.Stride, px, y * b.Width, b.Width);
            b.UnlockBits(d);
            return new Imagem(b.Width, b.Height, px);
        }

        void Capturar()
        {
            Rectangle tela = Screen.PrimaryScreen.Bounds;
            Imagem im;
            try
            {
                using (Bitmap b = new Bitmap(tela.Width, tela.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(tela.Location, Point.Empty, tela.Size);
                    im = ParaImagem(b);
                }
            }
            catch (Exception ex) { Status.Text = "Não consegui capturar a tela: " + ex.Message; return; }
            Ler(im, DateTime.Now);
        }

        bool MudouAreaCaptura(Imagem im)
        {
            Retangulo a = LeitorTela.AreaCaptura;
            if (anterior == null || anterior.W != im.W || anterior.H != im.H || im.W < a.X1 || im.H < a.Y1) return true;
            for (int y = a.Y0; y < a.Y1; y++)
                for (int x = a.X0; x < a.X1; x++)
                    if (im.Get(x, y) != anterior.Get(x, y)) return true;
            return false;
        }

        /// <summary>O passo da leitura: uma captura da tela da bancada, no instante dado.</summary>
        public void Ler(Imagem im, DateTime agora)
        {
            bool mudou = MudouAreaCaptura(im);
            anterior = im;
            if (!mudou) return;
            LeituraTela l = LeitorTela.Ler(im);
            if (!l.TelaDeTeste) { Status.Text = l.Erro; return; }
            if (l.Peca != pecaLida)
            {
                pecaLida = l.Peca;
                AbrirPeca(l.Peca);
                etapa = -2;   // outra peça: a etapa recomeça, mesmo sendo a de mesmo número

            }
            if (Arquivo == null) return;
            if (l.EtapaAtiva != etapa)
            {
                etapa = l.EtapaAtiva;
                amostras.Clear();
                inicioNoAlvo = null;
                decidido = false;
            }
            if (etapa < 0) { lblEtapa.Text = "Nenhuma etapa em teste."; return; }
            CultureInfo ci = CultureInfo.InvariantCulture;
            lblEtapa.Text = Calibrador.NomesEtapa[etapa] + " " + l.Min[etapa].ToString("0.0", ci) + "-" + l.Max[etapa].ToString("0.0", ci)
                + " · débito " + l.DebitoAoVivo.ToString("0.0", ci) + " · óleo " + l.TemperaturaOleo.ToString("0.0", ci) + " °C";
            if (decidido || double.IsNaN(l.DebitoAoVivo)) return;
            if (double.IsNaN(l.TemperaturaOleo) || l.TemperaturaOleo < Cfg.TemperaturaMinimaOleo)
            {
                Status.Text = "Esperando o óleo chegar a " + Cfg.TemperaturaMinimaOleo.ToString("0.#", ci) + " °C.";
                return;
            }
            amostras.Add(new KeyValuePair<DateTime, double>(agora, l.DebitoAoVivo));

            // A faixa do alvo, como o Calibrador a calcula.
            double nominal = (l.Min[etapa] + l.Max[etapa]) / 2.0;
            bool noAlvo = l.DebitoAoVivo >= nominal + Cfg.AlvoMin(etapa) && l.DebitoAoVivo <= nominal + Cfg.AlvoAcimaMax;
            if (!noAlvo) inicioNoAlvo = null;
            else if (inicioNoAlvo == null) inicioNoAlvo = agora;
            double medindo = (agora - amostras[0].Key).TotalSeconds;
            if (medindo >= Cfg.SegundosDecisao(etapa) || (inicioNoAlvo != null && (agora - inicioNoAlvo.Value).TotalSeconds >= Cfg.SegundosNoAlvo))
                Decidir(l, agora);
            else
                Status.Text = "Medindo " + Calibrador.NomesEtapa[etapa] + ": " + (int)medindo + " de " + Cfg.SegundosDecisao(etapa) + " s.";
        }

        /// <summary>Uma vez por etapa: a média dos últimos 5 s vira a leitura, e o Calibrador sugere.</summary>
        void Decidir(LeituraTela l, DateTime agora)
        {
            decidido = true;
            double soma = 0, min = double.MaxValue, max = double.MinValue;
            int n = 0;
            foreach (KeyValuePair<DateTime, double> a in amostras)
            {
                if (a.Key < agora.AddSeconds(-5)) continue;
                soma += a.Value; n++;
                min = Math.Min(min, a.Value); max = Math.Max(max, a.Value);
            }
            double resultado = soma / n;
            Medicao m = new Medicao { Quando = agora, Peca = pecaAtual, Etapa = etapa, Angulo = Arquivo.Angulo[etapa], Resultado = resultado };
            List<Medicao> recentes = hist.Recentes(pecaAtual, etapa);
            recentes.Add(m);
            Sugestao s = Calibrador.Calcular(Cfg, etapa, resultado, l.Min[etapa], l.Max[etapa], Arquivo.Angulo[etapa],
                recentes, hist.GanhoDoModelo(pecaAtual, etapa, agora), max - min > Cfg.OscilacaoForte);
            hist.Adicionar(m, s.Nominal, s.Texto);
            Sugestao = s;
            etapaSugestao = etapa;
            Gravar.Enabled = s.AnguloNovo != s.AnguloAtual && !s.NaoResponde;
            Status.Text = Calibrador.NomesEtapa[etapa] + " medida.";
            LblSugestao.Text = Calibrador.NomesEtapa[etapa] + ": " + resultado.ToString("0.0", CultureInfo.InvariantCulture) + " mm3. " + s.Texto;
        }

        /// <summary>A peça que a bancada mostra: o arquivo dela e o grupo.</summary>
        void AbrirPeca(string nome)
        {
            pecaAtual = ArquivoPeca.CorrigirNumero(Cfg.PastaEus, nome);
            Sugestao = null;
            Gravar.Enabled = false;
            LblSugestao.Text = "";
            LblArquivo.Text = "";
            string erro, caminho = ArquivoPeca.CaminhoDaPeca(Cfg.PastaEus, pecaAtual);
            Arquivo = ArquivoPeca.Abrir(caminho, out erro);
            GrupoAtual = Grupo.DaPeca(Grupos, pecaAtual);
            LblPeca.Text = "Peça " + pecaAtual + "\n" + (GrupoAtual != null ? "Grupo " + GrupoAtual.Nome : "Sem grupo");
            Status.Text = Arquivo == null ? erro : "";
            if (Arquivo == null) return;

            // O padrão do grupo e depois a segurança dos BIPs: corrige com corrigir_padrao, senão só mostra.
            string fora = Arquivo.ForaDoPadrao(GrupoAtual);
            bool mudou;
            if (fora != "")
            {
                if (!Cfg.CorrigirPadrao) LblArquivo.Text = "Fora do padrão: " + fora + ".";
                else if (ArquivoPeca.CorrigirPadrao(caminho, GrupoAtual, copias, out mudou, out erro)) LblArquivo.Text = mudou ? "Padrão corrigido: " + fora + "." : "";
                else LblArquivo.Text = erro;
                Reabrir();
            }
            string inseguro = Arquivo.ForaDaSeguranca();
            if (inseguro != "")
            {
                if (!Cfg.CorrigirPadrao) LblArquivo.Text += " BIP acima do seguro: " + inseguro + ".";
                else if (ArquivoPeca.CorrigirSeguranca(caminho, copias, out mudou, out erro)) LblArquivo.Text += mudou ? " BIP corrigido: " + inseguro + "." : "";
                else LblArquivo.Text += " " + erro;
                Reabrir();
            }
        }

        /// <summary>Lê de novo a peça aberta, depois de uma gravação.</summary>
        void Reabrir()
        {
            string erro;
            ArquivoPeca p = ArquivoPeca.Abrir(Arquivo.Caminho, out erro);
            if (p != null) Arquivo = p;
            else LblArquivo.Text = erro;
        }

        /// <summary>GRAVAR: o ângulo sugerido vai para o .eus (com cópia em "copias").</summary>
        public void GravarSugestao()
        {
            Sugestao s = Sugestao;
            if (s == null || Arquivo == null) return;
            int e = etapaSugestao, novo = s.AnguloNovo;
            bool duasValvulas = Arquivo.CodigoValvula == 2;
            string aviso = "";
            if (e == ArquivoPeca.EtapaMLenta && duasValvulas)
            {
                bool travado, noLimite;
                novo = ArquivoPeca.LimitarMLentaDuasValvulas(Arquivo.Angulo[e], Arquivo.Angulo2[e], s.AnguloNovo, out travado, out noLimite);
                if (novo != s.AnguloNovo)
                    aviso = " A M-Lenta de duas válvulas segurou a descida em " + novo + " (pedia " + s.AnguloNovo + ")"
                        + (noLimite ? ", no limite do ângulo 2." : ".");
            }
            string erro;
            if (ArquivoPeca.GravarAngulo(Arquivo.Caminho, e, s.AnguloAtual, novo, copias, duasValvulas, out erro))
            {
                LblArquivo.Text = "Gravei " + novo + " na " + Calibrador.NomesEtapa[e] + " (era " + s.AnguloAtual + ")." + aviso;
                Sugestao = null;
                Gravar.Enabled = false;
            }
            else LblArquivo.Text = erro;
            Reabrir();
        }

        /// <summary>NOVA UNIDADE: as próximas sugestões começam sem o ganho da unidade anterior.</summary>
        public void MarcarNovaUnidade()
        {
            hist.MarcarNovaUnidade(pecaAtual);
            LblArquivo.Text = "Nova unidade marcada para a peça " + pecaAtual + ".";
        }

        /// <summary>COPIAR PARA O GRUPO: o ajuste da peça aberta vai para as peças do grupo com o mesmo plano.</summary>
        public void CopiarParaOGrupo()
        {
            if (Arquivo == null) { LblArquivo.Text = "Nenhuma peça aberta."; return; }
            if (GrupoAtual == null) { LblArquivo.Text = "A peça " + pecaAtual + " não está em nenhum grupo."; return; }
            int copiadas = 0;
            List<string> recusas = new List<string>();
            foreach (KeyValuePair<string, string> par in Grupo.Arquivos(Cfg.PastaEus, GrupoAtual, new List<string>()))
            {
                if (string.Equals(Path.GetFullPath(par.Value), Path.GetFullPath(Arquivo.Caminho), StringComparison.OrdinalIgnoreCase)) continue;
                string erro;
                ArquivoPeca outra = ArquivoPeca.Abrir(par.Value, out erro);
                if (outra == null) { recusas.Add(par.Key + ": " + erro); continue; }
                if (!ArquivoPeca.MesmoPlano(Arquivo, outra)) continue;
                if (ArquivoPeca.CopiarAjuste(Arquivo, par.Value, copias, out erro)) copiadas++;
                else recusas.Add(par.Key + ": " + erro);
            }
            LblArquivo.Text = "Copiei o ajuste para " + copiadas + " peça(s) do " + GrupoAtual.Nome + "."
                + (recusas.Count > 0 ? " Não copiei: " + string.Join("; ", recusas.ToArray()) : "");
        }

        /// <summary>ATUALIZAR PADRÃO: baixa o padrão publicado, mostra o que muda e pergunta.</summary>
        void BaixarPadrao()
        {
            atualizarPadrao.Enabled = false;
            LblArquivo.Text = "Baixando o padrão...";
            Login.EmSegundoPlano(this, () => new Login.Resposta { Ok = true, Mensagem = Atualizacao.Baixar() },
                delegate(Login.Resposta r)
                {
                    atualizarPadrao.Enabled = true;
                    if (!r.Ok) { LblArquivo.Text = r.Mensagem; return; }
                    string texto = r.Mensagem;
                    List<Grupo> novos;
                    if (!Atualizacao.Valido(texto, out novos)) { LblArquivo.Text = "O padrão baixado não tem grupos."; return; }
                    List<string> dif = Atualizacao.Diferencas(Grupos, novos);
                    string versao = Atualizacao.Versao(texto);
                    if (dif.Count == 0) { LblArquivo.Text = "O padrão " + versao + " é o mesmo da bancada. Nada mudou."; return; }
                    LblArquivo.Text = "Padrão " + versao + ": " + dif.Count + " diferença(s).";
                    if (MessageBox.Show(this, "Padrão " + versao + ":\n\n" + string.Join("\n", dif.ToArray()) + "\n\nAplicar na bancada?",
                            "Atualizar padrão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        LblArquivo.Text = AplicarPadrao(texto);
                });
        }

        /// <summary>Grava o padrão em grupos.txt, cria as peças novas e corrige as que já existem.</summary>
        public string AplicarPadrao(string texto)
        {
            string arqGrupos = Path.Combine(pasta, "grupos.txt");
            try { Atualizacao.Aplicar(arqGrupos, texto, copias, Grupos); }
            catch (Exception ex) { return "Não gravei o padrão: " + ex.Message; }
            Grupos = Grupo.Ler(arqGrupos);
            List<string> semModelo = new List<string>(), erros = new List<string>();
            int criadas = 0;
            foreach (AtualizacaoPecas.PecaNova p in AtualizacaoPecas.PecasNovas(Cfg.PastaEus, Grupos, semModelo))
            {
                string erro;
                if (AtualizacaoPecas.Criar(Cfg.PastaEus, p, out erro)) criadas++;
                else erros.Add(erro);
            }
            int corrigidas = AtualizacaoPecas.CorrigirTodas(Cfg.PastaEus, Grupos, copias, erros);
            if (Arquivo != null)
            {
                GrupoAtual = Grupo.DaPeca(Grupos, pecaAtual);
                Reabrir();
            }
            return "Padrão aplicado: " + criadas + " peça(s) criada(s), " + corrigidas + " corrigida(s)."
                + (semModelo.Count > 0 ? " Sem modelo: " + string.Join("; ", semModelo.ToArray()) + "." : "")
                + (erros.Count > 0 ? " Erros: " + string.Join("; ", erros.ToArray()) + "." : "");
        }

        /// <summary>ATUALIZAR PROGRAMA: prepara a versão nova, pergunta, instala e reabre entrado.</summary>
        void BaixarPrograma()
        {
            atualizarPrograma.Enabled = false;
            LblArquivo.Text = "Procurando versão nova...";
            Autoatualizacao.Pacote pacote = null;
            Login.EmSegundoPlano(this, delegate { pacote = Autoatualizacao.Preparar(pasta); return new Login.Resposta { Ok = true }; },
                delegate(Login.Resposta r)
                {
                    atualizarPrograma.Enabled = true;
                    if (!r.Ok) { LblArquivo.Text = r.Mensagem; return; }
                    if (pacote == null) { LblArquivo.Text = "O programa já está na versão mais nova (" + Autoatualizacao.Texto(Autoatualizacao.VersaoAtual) + ")."; return; }
                    if (MessageBox.Show(this, "A versão " + Autoatualizacao.Texto(pacote.Versao) + " está pronta. Instalar e reabrir o programa?",
                            "Atualizar programa", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    string erro;
                    if (!Autoatualizacao.Instalar(pasta, pacote, out erro)) { LblArquivo.Text = "Não instalei: " + erro + " O programa continua como estava."; return; }
                    if (token != null) Autoatualizacao.GuardarSessao(pasta, token, usuario, ultimoSinal);
                    Process.Start(new ProcessStartInfo(Path.Combine(pasta, "AssistenteCalibracao.exe")) { UseShellExecute = false, WorkingDirectory = pasta });
                    Application.Exit();
                });
        }
    }
}
