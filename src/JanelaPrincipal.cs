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
        public readonly Configuracao Cfg;
        public List<Grupo> Grupos;
        public readonly Historico Hist;
        public PainelLogin Login { get; private set; }
        public readonly Panel Assistente = new Panel();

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
            idBancada = AssistenteCalibracao.Login.IdDaBancada(pasta);

            Assistente.SetBounds(0, 0, Largura, 900);
            Assistente.BackColor = Visual.Fundo;
            Assistente.Visible = false;
            Controls.Add(Assistente);
            MostrarLogin("");
        }

        /// <summary>Volta para a tela do QR Code, com o motivo no aviso.</summary>
        void MostrarLogin(string motivo)
        {
            Assistente.Visible = false;
            if (Login != null) { Controls.Remove(Login); Login.Dispose(); }
            Login = new PainelLogin(idBancada);
            Login.SetBounds(0, 0, Largura, 420);
            Login.Aviso(motivo, motivo != "");
            Controls.Add(Login);
        }
    }
}
