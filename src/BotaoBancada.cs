namespace AssistenteCalibracao
{
    // Botão da bancada: guarda o desenho (claro/escuro) do retângulo do botão e
    // confere se a imagem o tem, aceitando um deslocamento.
    public class BotaoBancada
    {
        public readonly string Nome;
        public readonly int X0, Y0, X1, Y1;
        /// <summary>
        /// One character per pixel, row by row, with '1' meaning dark. Length is (X1-X0) ×
        /// (Y1-Y0+1), since X1 is excluded and Y1 included.
        /// </summary>
        private readonly string bits;

        public BotaoBancada(string nome, int x0, int y0, int x1, int y1, string bits)
        {
            Nome = nome;
            X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
            this.bits = bits;
        }

        public int CentroX { get { return (X0 + X1) / 2; } }
        public int CentroY { get { return (Y0 + Y1) / 2; } }
        public int Largura { get { return X1 - X0; } }
        /// <summary>
        /// +1 because Y1 is inclusive. Largura has none because X1 is exclusive.
        /// </summary>
        public int Altura { get { return Y1 - Y0 + 1; } }

        // ox/oy: deslocamento aplicado à imagem (0,0 = cadastro original).
        public bool Confere(Imagem im, int ox, int oy)
        {
            int sobra = 0, escuros = 0, i = 0;
            for (int y = Y0; y <= Y1; y++)
                for (int x = X0; x < X1; x++, i++)
                {
                    bool esperado = bits[i] == '1';
                    if (esperado) escuros++;
                    if (Ocr.Escuro(im, x - ox, y - oy) != esperado) sobra++;
                }
            // Integer division: 25 dark pixels allow 2 mismatches, and fewer than 10 dark pixels
            // allow none.
            return sobra <= escuros / 10;   // 10% de folga para compressão do vídeo
        }
    }
}
