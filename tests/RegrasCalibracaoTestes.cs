/*
 * Checks the calibration rules. It covers how Calibrador.Calcular turns a flow reading, its range,
 * the current angle and past readings into a suggested angle and step. It also covers how
 * Historico loads the CSV history and derives gains and recent readings, how Configuracao reads
 * and repairs its ini file, and how Ocr reads characters from pixels using glyph templates.
 * Readings come from M, history lines come from L, and files live in a fresh folder from
 * Comum.Pasta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    public class RegrasCalibracaoTestes
    {
        /// <summary>
        /// Builds a reading of part P at stage 1, timed now plus the given minutes. Every call here
        /// leaves minutes at zero, so readings differ only by their order in the list.
        /// </summary>
        static Medicao M(int angulo, double resultado, int minutos = 0)
        {
            return new Medicao { Quando = DateTime.Now.AddMinutes(minutos), Peca = "P", Etapa = 1, Angulo = angulo, Resultado = resultado };
        }

        [Fact]
        public void CalcularFaixaOscilacaoResgateENaoResponde()
        {
            Configuracao c = new Configuracao();
            // 40-50: nominal 45, alvo 47 a 51 (M-Lenta: 43 a 51).
            Assert.True(Calibrador.Calcular(c, 1, 47, 40, 50, 2000, null, double.NaN).Ok);
            Assert.False(Calibrador.Calcular(c, 1, 46.9, 40, 50, 2000, null, double.NaN).Ok);
            Assert.True(Calibrador.Calcular(c, 3, 43, 40, 50, 2000, null, double.NaN).Ok);
            // Oscilando vale nominal -5 a +10, só com a oscilação.
            Assert.False(Calibrador.Calcular(c, 1, 40, 40, 50, 2000, null, double.NaN).Ok);
            // With the oscillation flag, 40 (nominal minus 5) is accepted and marked Oscilando,
            // while 39.9 is not.
            Sugestao o = Calibrador.Calcular(c, 1, 40, 40, 50, 2000, null, double.NaN, true);
            Assert.True(o.Ok && o.Oscilando);
            Assert.False(Calibrador.Calcular(c, 1, 39.9, 40, 50, 2000, null, double.NaN, true).Ok);
            // Ângulo baixo com débito alto vai para o ângulo de resgate, sem trava de etapa.
            c.AnguloMin[1] = 1600;
            // Starting from 1100 with flow 401, the suggestion jumps to 1500, a step of 400,
            // despite the 1600 minimum. Flow 400 doesn't trigger the jump, so the threshold lies
            // just above 400.
            Sugestao r = Calibrador.Calcular(c, 1, 401, 40, 50, 1100, null, double.NaN);
            Assert.Equal(1500, r.AnguloNovo);
            Assert.Equal(400, r.Passo);
            Assert.NotEqual(1500, Calibrador.Calcular(c, 1, 400, 40, 50, 1100, null, double.NaN).AnguloNovo);
            // Três trocas de 30 pontos sem o débito andar: a unidade não responde.
            List<Medicao> h = new List<Medicao> { M(2000, 30), M(2030, 30.5), M(2060, 30.2), M(2090, 30.9) };
            Sugestao n = Calibrador.Calcular(c, 1, 30.9, 40, 50, 2090, h, double.NaN);
            Assert.True(n.NaoResponde);
            Assert.Equal(2090, n.AnguloNovo);
            // Removing the oldest reading leaves only two moves, too few to decide.
            h.RemoveAt(0);
            Assert.False(Calibrador.Calcular(c, 1, 30.9, 40, 50, 2090, h, double.NaN).NaoResponde);
        }

        [Fact]
        public void CalcularTravaEGanhoDaUnidadeSobreModeloSobrePadrao()
        {
            Configuracao c = new Configuracao();
            c.AnguloMax[2] = 2010;
            // A reading far below target would push well past stage 2's 2010 cap, so the
            // suggestion stops at the cap and is marked NoLimite.
            Sugestao t = Calibrador.Calcular(c, 2, 30, 40, 50, 2000, null, double.NaN);
            Assert.Equal(2010, t.AnguloNovo);
            Assert.True(t.NoLimite);
            Assert.Contains("limite de segurança", t.Texto);
            // When the angle is already at the cap, the step is zero and the text asks to check
            // the unit.
            Sugestao parado = Calibrador.Calcular(c, 2, 30, 40, 50, 2010, null, double.NaN);
            Assert.Equal(0, parado.Passo);
            Assert.Equal("Ângulo já está no limite de segurança. Verifique a unidade.", parado.Texto);
            // Perto do alvo anda ao menos um ponto; o passo máximo segura o resto.
            Assert.Equal(1, Calibrador.Calcular(c, 1, 46.9, 40, 50, 2000, null, 10.0).Passo);
            c.PassoMaximo = 5;
            // A reading of 80 with default gain 1.0 asks for a step of 49 − 80 = −31, which
            // PassoMaximo 5 clamps to −5.
            Assert.Equal(-5, Calibrador.Calcular(c, 1, 80, 40, 50, 2000, null, double.NaN).Passo);
            c.PassoMaximo = 500;

            // The expected angles fit a step of (49 − 41) / gain. The default gain of 1.0 gives 8
            // points, reaching 2008. Model gain 2.0 gives 4 points, reaching 2004.
            Sugestao p = Calibrador.Calcular(c, 1, 41, 40, 50, 2000, null, double.NaN);
            Assert.Equal(OrigemGanho.Padrao, p.Origem);
            Assert.Equal(2008, p.AnguloNovo);
            Sugestao m = Calibrador.Calcular(c, 1, 41, 40, 50, 2000, new List<Medicao> { M(2000, 41) }, 2.0);
            Assert.Equal(OrigemGanho.Modelo, m.Origem);
            Assert.Equal(2004, m.AnguloNovo);
            // Vale o par mais novo da unidade: 1990 -> 2000 com 33 -> 41 dá 0,8 (o anterior daria 1,7).
            List<Medicao> u = new List<Medicao> { M(1980, 16), M(1990, 33), M(2000, 41) };
            // The unit's own pair beats the model gain of 2.0. Dividing 8 by 0.8 gives the
            // 10-point step to 2010.
            Sugestao un = Calibrador.Calcular(c, 1, 41, 40, 50, 2000, u, 2.0);
            Assert.Equal(OrigemGanho.Unidade, un.Origem);
            Assert.Equal(0.8, un.Ganho, 6);
            Assert.Equal(2010, un.AnguloNovo);
        }

        [Fact]
        public void HistoricoCortaNaTrocaDeUnidade()
        {
            string arq = Path.Combine(Comum.Pasta(), "historico.csv");
            // Pares de leituras antigas (antes desta abertura): 1,0 / 0,8 / 1,4 e, passando por uma troca, nada.
            DateTime t = DateTime.Now.AddHours(-2);
            // The file holds a header, four stage-1 readings, a NOVA_UNIDADE marker at stage −1,
            // one more reading and a malformed line. Only the five readings load; the marker and
            // the malformed line are not items.
            File.WriteAllLines(arq, new[] {
                "data;peca;etapa;nome_etapa;angulo;resultado;nominal;sugestao",
                L(t, 2000, 40), L(t.AddMinutes(1), 2010, 50), L(t.AddMinutes(2), 2020, 58), L(t.AddMinutes(3), 2030, 72),
                t.AddMinutes(4).ToString("yyyy-MM-dd HH:mm:ss") + ";P;-1;NOVA_UNIDADE;0;0;0;",
                L(t.AddMinutes(5), 2100, 90), "lixo;x" });
            Historico h = new Historico(arq);
            Assert.Equal(5, h.Itens.Count);
            // The median of 1.0, 0.8 and 1.4 is 1.0.
            Assert.Equal(1.0, h.GanhoDoModelo("P", 1, DateTime.Now));
            // Sem o último par, a mediana de 1,0 e 0,8 é 0,9.
            Assert.Equal(0.9, h.GanhoDoModelo("P", 1, t.AddMinutes(2.5)), 6);
            // There are no stage-2 readings, so the gain is NaN.
            Assert.True(double.IsNaN(h.GanhoDoModelo("P", 2, DateTime.Now)));
            // O que foi lido antes desta abertura não é recente; o que vem depois é, até a nova unidade.
            Assert.Empty(h.Recentes("P", 1));
            // History times are stored to the second. The sleeps put the new reading and the
            // marker in later seconds than what came before them.
            Thread.Sleep(1100);
            // The suggestion text "a;b" contains the CSV separator; it is stored as "a,b" so the
            // line still splits correctly.
            h.Adicionar(new Medicao { Quando = DateTime.Now, Peca = "P", Etapa = 1, Angulo = 2000, Resultado = 45 }, 45, "a;b");
            Assert.Single(h.Recentes("P", 1));
            Thread.Sleep(1100);
            h.MarcarNovaUnidade("P");
            Assert.Empty(h.Recentes("P", 1));
            // Reloading counts the added reading but not the marker, which gives six.
            Historico relido = new Historico(arq);
            Assert.Equal(6, relido.Itens.Count);
            Assert.Contains(File.ReadAllLines(arq), l => l.EndsWith(";a,b"));
        }

        /// <summary>
        /// Formats one stage-1 "Power" line for part P, with nominal 45.0, in the column order of
        /// the header.
        /// </summary>
        static string L(DateTime t, int angulo, double resultado)
        {
            return t.ToString("yyyy-MM-dd HH:mm:ss") + ";P;1;Power;" + angulo + ";" + resultado + ";45.0;x";
        }

        [Fact]
        public void ConfiguracaoReleVersaoAntigaEValoresForaDaFaixa()
        {
            string arq = Path.Combine(Comum.Pasta(), "configuracao.ini");
            // Uses non-default values so the round trip proves each field is written and read
            // back.
            Configuracao c = new Configuracao { PastaEus = "/eus", AlvoAcimaMin = 2.5, GanhoPadrao = 0.75, CorrigirPadrao = false, TemperaturaMinimaOleo = 40 };
            c.AnguloMax[3] = 3000;
            File.WriteAllText(arq, c.Texto());
            Configuracao lida = Configuracao.Carregar(arq);
            Assert.Equal(c.Texto(), lida.Texto());
            Assert.Equal(40, lida.TemperaturaMinimaOleo);
            // Arquivo que outro programa segura sem deixar ler: vale o padrão, e o arquivo fica como está.
            using (new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.Write))
                Assert.Equal(1.0, Configuracao.Carregar(arq).GanhoPadrao);
            // Carregar did not rewrite the file while it was locked.
            Assert.Equal(c.Texto(), File.ReadAllText(arq));

            // An old version-3 file keeps pasta_eus, does not take ganho_padrao, and is rewritten
            // at VersaoAtual.
            File.WriteAllText(arq, "versao=3\npasta_eus=/velha\nganho_padrao=2\n");
            lida = Configuracao.Carregar(arq);
            Assert.Equal("/velha", lida.PastaEus);
            Assert.Equal(1.0, lida.GanhoPadrao);
            Assert.Contains("versao=" + Configuracao.VersaoAtual, File.ReadAllText(arq));
            Assert.Contains("pasta_eus=/velha", File.ReadAllText(arq));

            // Out-of-range values fall back or are clamped, as the asserts show: gain 0 becomes
            // 1.0, 4 seconds become 10, 101 becomes 34, 1 becomes 5, and corrigir_padrao turns
            // false. A max below the min becomes 8, the M-Lenta minimum 9 becomes 7, and "2,5"
            // becomes 2.
            File.WriteAllText(arq, "versao=" + Configuracao.VersaoAtual + "\nganho_padrao=0\nsegundos_resultado=4\ntemperatura_minima_oleo=101\n"
                + "segundos_no_alvo=1\ncorrigir_padrao=true\nalvo_acima_min=7\nalvo_acima_max=6\nalvo_acima_min_mlenta=9\npasso_maximo=2,5");
            lida = Configuracao.Carregar(arq);
            Assert.Equal(1.0, lida.GanhoPadrao);
            Assert.Equal(10, lida.SegundosResultado);
            Assert.Equal(34, lida.TemperaturaMinimaOleo);
            Assert.Equal(5, lida.SegundosNoAlvo);
            Assert.False(lida.CorrigirPadrao);
            Assert.Equal(8, lida.AlvoAcimaMax);
            Assert.Equal(7, lida.AlvoAcimaMinMLenta);
            Assert.Equal(2, lida.PassoMaximo);
        }

        [Fact]
        public void OcrSoPoeEspacoComAsLetras()
        {
            // "AB" e, 8 colunas depois, "12", desenhados com as fichas.
            int[] px = new int[60 * 10];
            // Every pixel starts white, and glyph bits are painted black one row down and at
            // column x.
            for (int i = 0; i < px.Length; i++) px[i] = unchecked((int)0xFFFFFFFF);
            int x = 1;
            foreach (char ch in "AB  12")
            {
                // The part-number set is checked first, then the general set. A space has no glyph
                // and only advances 3 columns, and each glyph is followed by one blank column.
                Glyph g = Array.Find(TemplatesPeca.All, t => t.Ch == ch) ?? Array.Find(Templates.All, t => t.Ch == ch);
                if (g == null) { x += 3; continue; }
                for (int i = 0; i < g.H; i++)
                    for (int k = 0; k < g.W; k++)
                        if (g.Bits[i * g.W + k]) px[(1 + i) * 60 + x + k] = unchecked((int)0xFF000000);
                x += g.W + 1;
            }
            Imagem im = new Imagem(60, 10, px);
            int pior;
            // With the part templates, the gap reads as a single space and the worst score is 0.
            Assert.Equal("AB 12", Ocr.Ler(im, new Retangulo(0, 0, 60, 10), TemplatesPeca.All, out pior));
            Assert.Equal(0, pior);
            // Sem as letras: nada de espaço, e cada letra vira o dígito mais parecido.
            Assert.Equal(4, Ocr.Ler(im, new Retangulo(0, 0, 60, 10)).Length);
        }
    }
}
