/*
 * Draws bench screens with SubstitutoBancada's TelaBancada, converts each bitmap with
 * JanelaPrincipal.ParaImagem, and checks what LeitorTela.Ler reads back. Tela builds a four-stage
 * screen with one measured result, and PecaTestes reuses Tela and Imagem to feed screens to the
 * window.
 */
using System;
using System.Drawing;
using SubstitutoBancada;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    public class LeitorTelaTestes
    {
        /// <summary>A tela de teste como o substituto da bancada a desenha.</summary>
        public static TelaBancada Tela(int ativa, double debito, double oleo)
        {
            // Only stage 0 gets a measured result, so the other stages read back as NaN.
            TelaBancada t = new TelaBancada { Peca = "0445020150", Ativa = ativa, Debito = debito, Oleo = oleo, Duracao = 25, Tempo = 7 };
            t.Nome = new[] { "SANGRIA", "POWER", "TORQUE", "M-LENTA" };
            t.Min = new[] { 40.0, 54, 50, 9 };
            t.Max = new[] { 50.0, 66, 60, 15 };
            t.Resultado[0] = 47.3;
            return t;
        }

        public static Imagem Imagem(TelaBancada t)
        {
            // The using block disposes the drawn bitmap right after it is converted.
            using (Bitmap b = t.Desenhar()) return JanelaPrincipal.ParaImagem(b);
        }

        [Fact]
        public void LeATelaDaBancada()
        {
            LeituraTela l = LeitorTela.Ler(Imagem(Tela(1, 52.6, 36.5)));
            Assert.True(l.TelaDeTeste, l.Erro);
            Assert.Equal("0445020150", l.Peca);
            Assert.Equal(1, l.EtapaAtiva);
            Assert.Equal(4, l.NumEtapas);
            Assert.Equal(new[] { 40.0, 54, 50, 9 }, l.Min);
            Assert.Equal(new[] { 50.0, 66, 60, 15 }, l.Max);
            Assert.Equal(47.3, l.Resultado[0]);
            Assert.True(double.IsNaN(l.Resultado[1]));
            Assert.Equal(52.6, l.DebitoAoVivo);
            Assert.Equal(36.5, l.TemperaturaOleo);
            Assert.Equal(7, l.Tempo);
            Assert.Equal(25, l.Duracao);
        }

        [Fact]
        public void TresEtapasSoSemAQuarta()
        {
            TelaBancada t = Tela(0, 40, 30);
            // Blanking both limits of the last stage still gives a valid screen, now with three
            // stages.
            t.Min[3] = t.Max[3] = double.NaN;
            LeituraTela l = LeitorTela.Ler(Imagem(t));
            Assert.True(l.TelaDeTeste);
            Assert.Equal(3, l.NumEtapas);

            // Faltando outra linha, não é tela de teste; nem com o nome curto demais.
            t = Tela(0, 40, 30);
            // A blank middle stage means the screen is not recognized at all.
            t.Min[1] = double.NaN;
            Assert.Equal("Tela de teste não encontrada", LeitorTela.Ler(Imagem(t)).Erro);
            t = Tela(0, 40, 30);
            // A part number of four characters is too short for the screen to count as a test
            // screen.
            t.Peca = "0445";
            Assert.False(LeitorTela.Ler(Imagem(t)).TelaDeTeste);
        }
    }
}
