/*
 * Reads text from a captured screen image by matching glyph bitmaps. Pixels are packed RGB ints in
 * a row-major array. Inside a rectangle, consecutive columns that hold a dark pixel form one
 * character; the run is trimmed to its dark rows and compared pixel by pixel with glyphs of the
 * same size, and the closest glyph wins. Dark means low luma and no strong channel, so red
 * highlight text is never read as ink and is only counted by PixelsVermelhos; Numero then parses
 * the text read.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AssistenteCalibracao
{
    public class Glyph
    {
        public readonly char Ch;
        public readonly int W, H;
        public readonly bool[] Bits;

        /// <summary>
        /// Bits is a row-major mask that Comparar indexes as i*W+k, with '1' meaning ink and any
        /// other character meaning background.
        /// </summary>
        public Glyph(char ch, int w, int h, string bits)
        {
            Ch = ch; W = w; H = h;
            Bits = new bool[bits.Length];
            for (int i = 0; i < bits.Length; i++) Bits[i] = bits[i] == '1';
        }
    }

    public class Imagem
    {
        public readonly int W, H;
        public readonly int[] Px;

        public Imagem(int w, int h, int[] px) { W = w; H = h; Px = px; }

        /// <summary>
        /// Row-major with no bounds check, so callers keep x and y inside W×H; in a 1600-wide
        /// image, (10,2) is index 3210.
        /// </summary>
        public int Get(int x, int y) { return Px[y * W + x]; }

        /// <summary>
        /// Integer luma with 299/587/114 per thousand weights; pure red 0xFF0000 gives 255*299/1000
        /// = 76.
        /// </summary>
        public static int Luma(int c)
        {
            int r = (c >> 16) & 0xff, g = (c >> 8) & 0xff, b = c & 0xff;
            return (r * 299 + g * 587 + b * 114) / 1000;
        }
    }

    public class Retangulo
    {
        public readonly int X0, Y0, X1, Y1;

        public Retangulo(int x0, int y0, int x1, int y1)
        {
            X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
        }
    }

    public static class Ocr
    {
        const int LimiteEscuro = 100;

        // Escuro: luminância baixa e nenhum canal de cor forte.
        public static bool Escuro(Imagem im, int x, int y)
        {
            int v = im.Get(x, y);
            int r = (v >> 16) & 0xff, g = (v >> 8) & 0xff, b = v & 0xff;
            int mx = r > g ? (r > b ? r : b) : (g > b ? g : b);
            // Both tests must hold: pure red has luma 76 but a maximum channel of 255, so it is
            // not dark, while navy (0,0,150) has luma 17 and a maximum of 150, so it is.
            return Imagem.Luma(v) < LimiteEscuro && mx < 160;
        }

        public static string Ler(Imagem im, Retangulo r)
        {
            int pior;
            return Ler(im, r, out pior);
        }

        public static string Ler(Imagem im, Retangulo r, out int pior)
        {
            return Ler(im, r, null, out pior);
        }

        /// <summary>Lê a área. <paramref name="extras"/> traz mais formas, comparadas
        /// antes das fichas comuns; com elas, um vão largo vira espaço.
        /// <paramref name="pior"/> é a maior distância entre uma letra lida e a
        /// ficha que ela casou.</summary>
        public static string Ler(Imagem im, Retangulo r, Glyph[] extras, out int pior)
        {
            StringBuilder sb = new StringBuilder();
            int xUltimoFim = -1;
            pior = 0;

            int x = r.X0;
            // Blank columns are skipped. Touching letters merge into one run, and a letter with a
            // blank column inside splits into two.
            while (x < r.X1)
            {
                if (!ColunaTem(im, x, r)) { x++; continue; }

                int xIni = x;
                // xUltimoFim is the exclusive end of the previous run, so the difference counts
                // blank columns: a run ending at 50 and the next starting at 56 leave 6 blank
                // columns, which gives a space. Without extras, no space is ever added.
                if (extras != null && xUltimoFim >= 0 && (xIni - xUltimoFim) >= 6)
                    sb.Append(' ');                    // espaço separa grupos de letras
                while (x < r.X1 && ColunaTem(im, x, r)) x++;
                xUltimoFim = x;
                int xFim = x;

                // yFim is exclusive; the run has at least one dark pixel, so yIni is always set.
                int yIni = -1, yFim = -1;
                for (int y = r.Y0; y < r.Y1; y++)
                {
                    bool achou = false;
                    for (int xx = xIni; xx < xFim; xx++)
                        if (Escuro(im, xx, y)) { achou = true; break; }
                    if (achou) { if (yIni < 0) yIni = y; yFim = y + 1; }
                }

                int dist;
                char ch = Comparar(im, xIni, yIni, xFim - xIni, yFim - yIni, extras, out dist);
                if (dist > pior) pior = dist;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        static bool ColunaTem(Imagem im, int x, Retangulo r)
        {
            for (int y = r.Y0; y < r.Y1; y++)
                if (Escuro(im, x, y)) return true;
            return false;
        }

        /// <summary>
        /// Extras come first, and the strict &lt; keeps the earlier glyph on ties, so extras win
        /// ties. A size mismatch costs at least 1050, while a same-size glyph costs at most w*h, so
        /// for crops under 1000 pixels any same-size glyph beats any other. With no glyphs, the
        /// result is '?' with int.MaxValue.
        /// </summary>
        static char Comparar(Imagem im, int x0, int y0, int w, int h, Glyph[] extras, out int melhorDist)
        {
            char melhor = '?';
            melhorDist = int.MaxValue;
            List<Glyph> conjunto = new List<Glyph>();
            if (extras != null) conjunto.AddRange(extras);
            conjunto.AddRange(Templates.All);
            foreach (Glyph g in conjunto)
            {
                int dist;
                if (g.W != w || g.H != h)
                {
                    // Tamanho diferente: só uma penalidade proporcional à diferença.
                    dist = 1000 + Math.Abs(g.W - w) * 50 + Math.Abs(g.H - h) * 50;
                }
                else
                {
                    dist = 0;
                    for (int i = 0; i < h; i++)
                        for (int k = 0; k < w; k++)
                        {
                            bool o = Escuro(im, x0 + k, y0 + i);
                            if (g.Bits[i * w + k] != o) dist++;
                        }
                }
                if (dist < melhorDist) { melhorDist = dist; melhor = g.Ch; }
            }
            return melhor;
        }

        /// <summary>
        /// InvariantCulture makes '.' the decimal point; with Float and no thousands flag, "12,5"
        /// and an empty string both fail.
        /// </summary>
        public static bool Numero(string s, out double v)
        {
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Counts strongly red pixels (red above 200, green and blue below 80); X1 and Y1 are
        /// exclusive.
        /// </summary>
        public static int PixelsVermelhos(Imagem im, Retangulo r)
        {
            int n = 0;
            for (int y = r.Y0; y < r.Y1; y++)
                for (int x = r.X0; x < r.X1; x++)
                {
                    int v = im.Get(x, y);
                    int rr = (v >> 16) & 0xff, gg = (v >> 8) & 0xff, bb = v & 0xff;
                    if (rr > 200 && gg < 80 && bb < 80) n++;
                }
            return n;
        }
    }
}
