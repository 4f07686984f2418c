using System;
using System.Windows.Forms;

namespace AssistenteCalibracao
{
    /// <summary>O que foi lido da tela de teste da bancada do CL44.</summary>
    public class LeituraTela
    {
        /// <summary>Se a tela de teste aparece (NOME + etapas com faixa).</summary>
        public bool TelaDeTeste;
        /// <summary>NOME da peça. Vazio se ilegível.</summary>
        public string Peca = "";
        /// <summary>Índice da etapa destacada em vermelho (0..NumEtapas-1), ou -1.</summary>
        public int EtapaAtiva = -1;
        /// <summary>Vazão ao vivo. NaN se não reconhecida.</summary>
        public double DebitoAoVivo = double.NaN;
        /// <summary>Temperatura do óleo ao vivo em °C. NaN se não reconhecida.</summary>
        public double TemperaturaOleo = double.NaN;
        /// <summary>
        /// Whole-number readings; -1 when the field was not recognised.
        /// </summary>
        public int Tempo = -1;
        public int Duracao = -1;
        /// <summary>Resultado de cada etapa; NaN enquanto está em branco.</summary>
        public double[] Resultado = new double[4];

        /// <summary>
        /// Either 3 or 4, set by Ler from how many ranges were read.
        /// </summary>
        public int NumEtapas = 4;
        /// <summary>Faixa „mín-máx" nas quatro linhas (NaN se não lida).</summary>
        public double[] Min = new double[4];
        public double[] Max = new double[4];
        public string Erro = "";
    }

    /// <summary>
    /// Onde cada dado aparece na TELA DE TESTE da bancada do CL44 —
    /// a tela real, 1600×900.
    /// </summary>
    public static class LeitorTela
    {
        /// <summary>
        /// Every region below is in pixels of a capture this size.
        /// </summary>
        public const int LarguraEsperada = 1600;
        public const int AlturaEsperada = 900;

        /// <summary>As quatro etapas do teste, uma por linha (y central de cada uma,
        /// medido na tela real).</summary>
        static readonly int[] CentroLinha = { 380, 424, 468, 512 };

        public static int CentroDaLinha(int i) { return CentroLinha[i]; }
        /// <summary>
        /// Boxes span Y0 up to, but not including, Y1 around the row centre. For row 0 that is y
        /// 365 to 395.
        /// </summary>
        public static Retangulo Resultado(int i) { return new Retangulo(1214, CentroLinha[i] - 15, 1286, CentroLinha[i] + 16); }
        public static Retangulo Faixa(int i) { return new Retangulo(1022, CentroLinha[i] - 15, 1200, CentroLinha[i] + 16); }
        public static Retangulo NomeEtapa(int i) { return new Retangulo(885, CentroLinha[i] - 12, 1005, CentroLinha[i] + 12); }

        public static readonly Retangulo Peca           = new Retangulo(28, 248, 200, 270);
        public static readonly Retangulo DebitoAoVivo   = new Retangulo(238, 692, 366, 716);
        public static readonly Retangulo Tempo          = new Retangulo(315, 302, 396, 324);
        public static readonly Retangulo Duracao        = new Retangulo(315, 248, 396, 270);
        public static readonly Retangulo TemperaturaOleo= new Retangulo(1001, 301, 1083, 323);
        /// <summary>Região cujas mudanças disparam a leitura (vídeo em tempo real).</summary>
        public static readonly Retangulo AreaCaptura    = new Retangulo(0, 240, 1300, 720);

        public static LeituraTela Ler(Imagem im)
        {
            LeituraTela r = new LeituraTela();
            // Every box read below lies inside 1300×720, so a smaller image would index past the
            // pixel array.
            if (im.W < 1300 || im.H < 720) { r.Erro = "Imagem pequena demais"; return r; }

            int piorPeca;
            r.Peca = Ocr.Ler(im, Peca, TemplatesPeca.All, out piorPeca).Trim();

            // Qual NOME está destacado em vermelho?
            int maxV = 0;
            for (int i = 0; i < 4; i++)
            {
                int v = Ocr.PixelsVermelhos(im, NomeEtapa(i));
                // A name counts as highlighted only above 150 strong-red pixels. The reddest row
                // wins, and a tie keeps the earlier row.
                if (v > 150 && v > maxV) { maxV = v; r.EtapaAtiva = i; }
            }

            // Resultado e faixa de cada uma das quatro etapas.
            int faixasLidas = 0;
            for (int i = 0; i < 4; i++)
            {
                double v;
                // A blank cell reads as empty text, which fails to parse and leaves NaN.
                r.Resultado[i] = Ocr.Numero(Ocr.Ler(im, Resultado(i)), out v) ? v : double.NaN;
                string faixa = Ocr.Ler(im, Faixa(i));
                int h = faixa.IndexOf('-');
                double a, b;
                // The range must read as "a-b" with b strictly greater than a. A dash in first
                // position is rejected, so a range whose minimum begins with a minus sign is never
                // read.
                if (h > 0 && Ocr.Numero(faixa.Substring(0, h), out a) && Ocr.Numero(faixa.Substring(h + 1), out b) && b > a)
                { r.Min[i] = a; r.Max[i] = b; faixasLidas++; }
                else r.Min[i] = r.Max[i] = double.NaN;
            }

            double x;
            if (Ocr.Numero(Ocr.Ler(im, DebitoAoVivo), out x)) r.DebitoAoVivo = x;

            // The cast truncates, so 12.7 becomes 12.
            if (Ocr.Numero(Ocr.Ler(im, Tempo), out x)) r.Tempo = (int)x;
            if (Ocr.Numero(Ocr.Ler(im, Duracao), out x)) r.Duracao = (int)x;
            // Temperatures outside -20 to 150 °C are left as NaN.
            if (Ocr.Numero(Ocr.Ler(im, TemperaturaOleo), out x) && x > -20 && x < 150) r.TemperaturaOleo = x;

            // Se só três faixas foram lidas e falta a da quarta linha, o conjunto tem três etapas.
            bool tresEtapas = faixasLidas == 3 && double.IsNaN(r.Min[3]);
            r.NumEtapas = tresEtapas ? 3 : 4;
            // A part name counts only with five or more characters and no '?'. Three ranges are
            // accepted only when the missing one is the fourth row.
            r.TelaDeTeste = (faixasLidas == 4 || tresEtapas) && r.Peca.Length >= 5 && r.Peca.IndexOf('?') < 0;
            if (!r.TelaDeTeste && r.Erro == "") r.Erro = "Tela de teste não encontrada";
            return r;
        }
    }
}
