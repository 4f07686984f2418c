// SUBSTITUTO do programa da bancada de teste e da bomba nela, que não se tem aqui. Uma janela de
// 1600x900 em 0,0 com a tela de teste no lugar que o LeitorTela lê, escrita com as mesmas fichas
// do OCR do programa (Templates/TemplatesPeca), escuro sobre claro. Roda a peça dada: a faixa de
// cada etapa é o nominal ± a tolerância do .eus; o débito segue o ângulo da etapa no arquivo
// (0,8 mm3 por ponto, com um pouco de ruído) em torno de um ângulo que a bancada fixa ao abrir a
// peça; as etapas correm uma a uma até a duração; o ciclo se repete relendo o arquivo.
//
// Uso: mono Bancada.exe PASTA_EUS PECA [SEGUNDOS_POR_ETAPA]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using AssistenteCalibracao;

namespace SubstitutoBancada
{
    /// <summary>O que a tela de teste mostra, e o desenho dela.</summary>
    public class TelaBancada
    {
        public string Peca = "";
        public string[] Nome = new string[4];
        public double[] Min = { double.NaN, double.NaN, double.NaN, double.NaN };
        public double[] Max = { double.NaN, double.NaN, double.NaN, double.NaN };
        public double[] Resultado = { double.NaN, double.NaN, double.NaN, double.NaN };
        public int Ativa = -1, Tempo, Duracao;
        public double Oleo = double.NaN, Debito = double.NaN;

        static readonly Color Claro = Color.FromArgb(236, 236, 232);
        static readonly Color Escuro = Color.FromArgb(16, 16, 16);
        static readonly Color Vermelho = Color.FromArgb(220, 20, 20);

        /// <summary>Nomes e faixas (nominal ± tolerância) das etapas da peça; resultados em branco.</summary>
        public void Preencher(ArquivoPeca p)
        {
            for (int i = 0; i < 4; i++)
            {
                bool tem = i < p.NumEtapas;
                Nome[i] = tem ? p.Nome[i] : "";
                Min[i] = tem ? p.Nominal[i] - p.Tolerancia[i] : double.NaN;
                Max[i] = tem ? p.Nominal[i] + p.Tolerancia[i] : double.NaN;
                Resultado[i] = double.NaN;
            }
        }

        static string N(double v, string formato)
        {
            return double.IsNaN(v) ? "" : v.ToString(formato, CultureInfo.InvariantCulture);
        }

        public Bitmap Desenhar()
        {
            Bitmap b = new Bitmap(LeitorTela.LarguraEsperada, LeitorTela.AlturaEsperada);
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font("DejaVu Sans", 8F))
            using (Brush cinza = new SolidBrush(Color.FromArgb(130, 130, 130)))
            {
                g.Clear(Claro);
                g.DrawString("TELA DE TESTE (substituto da bancada)", f, cinza, 28, 200);
                g.DrawString("PEÇA", f, cinza, 28, 228);
                g.DrawString("DURAÇÃO (s)", f, cinza, 315, 228);
                g.DrawString("TEMPO (s)", f, cinza, 315, 282);
                g.DrawString("ÓLEO (°C)", f, cinza, 1001, 281);
                g.DrawString("ETAPA", f, cinza, 885, 340);
                g.DrawString("FAIXA", f, cinza, 1022, 340);
                g.DrawString("RESULTADO", f, cinza, 1214, 340);
                g.DrawString("DÉBITO (mm3)", f, cinza, 238, 672);
                for (int i = 0; i < 4; i++)
                    if (i == Ativa)
                        using (Brush v = new SolidBrush(Vermelho))
                        {
                            Retangulo r = LeitorTela.NomeEtapa(i);
                            g.FillRectangle(v, r.X0, r.Y0, r.X1 - r.X0, r.Y1 - r.Y0);
                        }
            }
            Escrever(b, LeitorTela.Peca, Peca);
            Escrever(b, LeitorTela.Duracao, Duracao >= 0 ? Duracao.ToString() : "");
            Escrever(b, LeitorTela.Tempo, Tempo >= 0 ? Tempo.ToString() : "");
            Escrever(b, LeitorTela.TemperaturaOleo, N(Oleo, "0.0"));
            Escrever(b, LeitorTela.DebitoAoVivo, N(Debito, "0.0"));
            for (int i = 0; i < 4; i++)
            {
                Escrever(b, LeitorTela.NomeEtapa(i), Nome[i] ?? "");
                Escrever(b, LeitorTela.Faixa(i), double.IsNaN(Min[i]) ? "" : N(Min[i], "0.0") + "-" + N(Max[i], "0.0"));
                Escrever(b, LeitorTela.Resultado(i), N(Resultado[i], "0.0"));
            }
            return b;
        }

        /// <summary>O texto com as fichas do OCR, uma coluna clara entre as letras, a 4 px da
        /// borda esquerda e no meio da altura da caixa.</summary>
        static void Escrever(Bitmap b, Retangulo caixa, string texto)
        {
            int x = caixa.X0 + 4, topo = (caixa.Y0 + caixa.Y1) / 2 - 3;
            foreach (char c in texto)
            {
                Glyph g = Array.Find(TemplatesPeca.All, t => t.Ch == c) ?? Array.Find(Templates.All, t => t.Ch == c);
                if (g == null) { x += 4; continue; }
                int dy = c == '-' ? 3 : 7 - g.H;
                for (int i = 0; i < g.H; i++)
                    for (int k = 0; k < g.W; k++)
                        if (g.Bits[i * g.W + k]) b.SetPixel(x + k, topo + dy + i, Escuro);
                x += g.W + 1;
            }
        }
    }

    public class Bancada : Form
    {
        const double GanhoReal = 0.8;
        readonly string arquivo;
        readonly TelaBancada tela = new TelaBancada();
        readonly Random sorte = new Random();
        readonly Timer relogio = new Timer();
        readonly List<double> amostras = new List<double>();
        int[] alvo;
        ArquivoPeca peca;
        Bitmap quadro;

        public Bancada(string pastaEus, string numero, int segundos)
        {
            arquivo = ArquivoPeca.CaminhoDaPeca(pastaEus, numero);
            Text = "Bancada (substituto)";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(0, 0, LeitorTela.LarguraEsperada, LeitorTela.AlturaEsperada);
            DoubleBuffered = true;
            tela.Peca = numero;
            tela.Duracao = segundos;
            tela.Oleo = 28;
            relogio.Interval = 1000;
            relogio.Tick += delegate { Passo(); };
            relogio.Start();
            NovoCiclo();
        }

        /// <summary>Relê a peça; na primeira vez fixa, por etapa, o ângulo em que a bomba dá o
        /// centro do alvo, longe do ângulo do arquivo.</summary>
        void NovoCiclo()
        {
            string erro;
            ArquivoPeca p = ArquivoPeca.Abrir(arquivo, out erro);
            if (p != null) peca = p;
            else Console.WriteLine("Bancada: " + erro);
            if (peca == null) { Close(); return; }
            if (alvo == null)
            {
                alvo = new int[4];
                for (int i = 0; i < 4; i++) alvo[i] = peca.Angulo[i] + (sorte.Next(2) == 0 ? -1 : 1) * sorte.Next(25, 46);
            }
            tela.Preencher(peca);
            tela.Ativa = 0;
            tela.Tempo = 0;
            amostras.Clear();
        }

        void Passo()
        {
            if (tela.Oleo < 45) tela.Oleo += 0.5;
            int e = tela.Ativa;
            // O centro do alvo do assistente fica 4 acima do nominal.
            tela.Debito = Math.Max(0, Math.Round(peca.Nominal[e] + 4 + GanhoReal * (peca.Angulo[e] - alvo[e]) + (sorte.NextDouble() - 0.5) * 0.8, 1));
            amostras.Add(tela.Debito);
            tela.Tempo++;
            if (tela.Tempo >= tela.Duracao)
            {
                int n = Math.Min(5, amostras.Count);
                double soma = 0;
                for (int i = amostras.Count - n; i < amostras.Count; i++) soma += amostras[i];
                tela.Resultado[e] = Math.Round(soma / n, 1);
                amostras.Clear();
                tela.Tempo = 0;
                tela.Ativa++;
                if (tela.Ativa >= peca.NumEtapas) NovoCiclo();
            }
            if (quadro != null) quadro.Dispose();
            quadro = tela.Desenhar();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (quadro == null) quadro = tela.Desenhar();
            e.Graphics.DrawImageUnscaled(quadro, 0, 0);
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Bancada(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 25));
        }
    }
}
