using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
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
        readonly string idBancada;
        /// <summary>Número da peça aberta; vazio sem peça.</summary>
        public string PecaAtual = "";
        public readonly Configuracao Cfg;
        public List<Grupo> Grupos;
        public readonly Historico Hist;
        public PainelLogin Entrada { get; private set; }
        public readonly Panel Assistente = new Panel();
        public readonly Label Status = new Label();
        readonly Timer sinal = new Timer();
        string token, usuario = "";
        DateTime ultimoSinal;

        public JanelaPrincipal() : this(Application.StartupPath) { }

        public JanelaPrincipal(string pasta)
        {
            this.pasta = pasta;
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
            Hist = new Historico(Path.Combine(pasta, "historico.csv"));
            Autoatualizacao.Limpar(pasta);
            idBancada = Login.IdDaBancada(pasta);

            Assistente.SetBounds(0, 0, Largura, 900);
            Assistente.BackColor = Visual.Fundo;
            Assistente.Visible = false;
            Label titulo = new Label { Text = "Assistente de calibração", ForeColor = Visual.Dourado, Font = new Font("Segoe UI", 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            titulo.SetBounds(0, 6, Largura, 24);
            Status.SetBounds(8, 34, Largura - 16, 110);
            Status.ForeColor = Visual.Texto;
            Status.Font = new Font("Segoe UI", 9F);
            Assistente.Controls.Add(titulo);
            Assistente.Controls.Add(Status);
            Controls.Add(Assistente);

            sinal.Interval = 60000;
            sinal.Tick += delegate { Sinal(); };
            MostrarLogin("");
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
        }

        void Encerrar(string motivo)
        {
            token = null;
            sinal.Stop();
            MostrarLogin(motivo);
        }

        /// <summary>A cada minuto: avisa o site da peça e do que o painel mostra; sem sinal
        /// por mais que a tolerância, a sessão acaba.</summary>
        void Sinal()
        {
            if (DateTime.Now - ultimoSinal > Login.Tolerancia) { Encerrar("Sessão encerrada: sem contato com o site há mais de uma hora."); return; }
            string tk = token;
            if (tk == null) return;
            string peca = PecaAtual, texto = Status.Text;
            Login.EmSegundoPlano(this,
                () => Login.Post("/api/bancada/sinal", Login.Form("token", tk, "bancada", idBancada, "peca", peca, "texto", texto)),
                delegate(Login.Resposta r)
                {
                    if (tk != token) return;
                    if (r.Ok) ultimoSinal = DateTime.Now;
                    else if (!r.SemInternet) Encerrar(r.Mensagem);
                });
        }
    }
}
