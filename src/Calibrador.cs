using System;
using System.Collections.Generic;
using System.Globalization;

namespace AssistenteCalibracao
{
    /// <summary>
    /// One logged reading: the angle set on a stage and the flow measured there.
    /// </summary>
    public class Medicao
    {
        public DateTime Quando;
        public string Peca;
        public int Etapa;
        public int Angulo;
        public double Resultado;
    }

    /// <summary>De onde veio o ganho usado na sugestão.</summary>
    public enum OrigemGanho { Padrao, Modelo, Unidade }

    public class Sugestao
    {
        public bool Ok;
        public int AnguloAtual;
        public int AnguloNovo;
        public int Passo;
        public double Nominal;
        public double FaixaMin, FaixaMax;   // faixa de aceitação: nominal+alvo mínimo da etapa..+alvo_acima_max
        public double Alvo;                 // o débito que se quer chegar (centro da faixa)
        public OrigemGanho Origem;
        public double Ganho;
        public bool NoLimite;               // bateu em angulo_min/angulo_max
        public bool NaoResponde;
        public bool Oscilando;              // resultado instável, mas dentro da tolerância
        public string Texto = "";
    }

    public static class Calibrador
    {
        /// <summary>
        /// Ganho (mm3 por ponto) medido entre duas leituras: quanto o débito mudou por ponto
        /// de ângulo. Devolve NaN se a variação for pequena demais para confiar (ruído da leitura).
        /// </summary>
        public static double GanhoDoPar(Medicao a, Medicao b)
        {
            int dA = b.Angulo - a.Angulo;
            // Angle changes under 3 points give no usable gain.
            if (Math.Abs(dA) < 3) return double.NaN;
            double g = (b.Resultado - a.Resultado) / dA;
            // Negative gains are rejected as well. Example: 1500→1520 with flow 40→60 mm3 gives
            // 1.0.
            if (g < 0.5 || g > 2.0) return double.NaN;   // fora de faixa realista = ruído, não usa
            return g;
        }

        /// <summary>
        /// Decide o próximo ângulo a partir do resultado lido, dos limites da faixa da etapa
        /// e do histórico. `oscilando` = resultado instável: aceita o que fica dentro
        /// da tolerância em torno do nominal.
        /// </summary>
        public static Sugestao Calcular(Configuracao cfg, int etapa,
                                        double resultado,
                                        double faixaProgMin, double faixaProgMax, int anguloAtual,
                                        List<Medicao> historicoEtapa, double ganhoModelo,
                                        bool oscilando = false)
        {
            var s = new Sugestao();
            s.AnguloAtual = anguloAtual;
            // Nominal is the midpoint of the programmed band. With 40..50 it is 45, giving band
            // 47..51 and Alvo 49 under the defaults 2 and 6; for M-Lenta (min -2) it is 43..51
            // with Alvo 47.
            s.Nominal = (faixaProgMin + faixaProgMax) / 2.0;
            // alvo mínimo por etapa: a M-Lenta tem o seu próprio
            s.FaixaMin = s.Nominal + cfg.AlvoMin(etapa);
            s.FaixaMax = s.Nominal + cfg.AlvoAcimaMax;
            s.Alvo = (s.FaixaMin + s.FaixaMax) / 2.0;

            // Checked first, so a reading already in band is never moved, not even by the rescue
            // rule.
            if (resultado >= s.FaixaMin && resultado <= s.FaixaMax)
            {
                s.Ok = true;
                s.AnguloNovo = anguloAtual;
                s.Texto = "Dentro do alvo. Pode passar para a próxima etapa.";
                return s;
            }

            // nominal ±tolerância: oscilando, o que vale é a MÉDIA no ponto ficar dentro
            if (oscilando && resultado >= s.Nominal - cfg.ToleranciaAbaixo && resultado <= s.Nominal + cfg.ToleranciaAcima)
            {
                s.Ok = true;
                s.Oscilando = true;
                s.AnguloNovo = anguloAtual;
                s.Texto = "Oscilando, mas dentro da tolerância (nominal -"
                    + cfg.ToleranciaAbaixo.ToString("0.#", CultureInfo.InvariantCulture) + " a +"
                    + cfg.ToleranciaAcima.ToString("0.#", CultureInfo.InvariantCulture) + "). Pode passar para a próxima etapa.";
                return s;
            }

            // The rescue angle returns before the per-stage clamp below, so AnguloMin/AnguloMax do
            // not limit it.
            if (anguloAtual <= cfg.AnguloBaixo && resultado > cfg.DebitoResgate)
            {
                s.AnguloNovo = cfg.AnguloResgate;
                s.Passo = cfg.AnguloResgate - anguloAtual;
                s.Texto = "Ângulo muito baixo com débito muito alto. Vou para " + cfg.AnguloResgate
                          + ": de " + anguloAtual + " para " + cfg.AnguloResgate + ".";
                return s;
            }

            // Gain priority: default, then the model median, then the newest reliable pair of this
            // unit. Each one overrides the previous.
            s.Ganho = cfg.GanhoPadrao; s.Origem = OrigemGanho.Padrao;
            if (!double.IsNaN(ganhoModelo)) { s.Ganho = ganhoModelo; s.Origem = OrigemGanho.Modelo; }

            int trocasBrutas = 0;
            // historicoEtapa must be in time order, newest last. At most the 6 newest consecutive
            // pairs are inspected.
            if (historicoEtapa != null && historicoEtapa.Count >= 2)
            {
                bool usei = false;
                for (int i = 0, k = historicoEtapa.Count - 1; k >= 1 && i < 6; k--, i++)
                {
                    var anterior = historicoEtapa[k - 1]; var novo = historicoEtapa[k];
                    // A pair counts as unresponsive when the angle moved at least 30 points but
                    // flow changed less than 1 mm3. Three such pairs among those inspected stop
                    // the suggestion.
                    if (Math.Abs(novo.Angulo - anterior.Angulo) >= 30 && Math.Abs(novo.Resultado - anterior.Resultado) < 1.0) trocasBrutas++;
                    double g = GanhoDoPar(anterior, novo);
                    if (!usei && !double.IsNaN(g)) { s.Ganho = g; s.Origem = OrigemGanho.Unidade; usei = true; }
                }
            }
            if (trocasBrutas >= 3)
            {
                s.NaoResponde = true; s.AnguloNovo = anguloAtual;
                s.Texto = "O ângulo mudou mas o débito não. Verifique a unidade, pode ter defeito.";
                return s;
            }

            double faltam = s.Alvo - resultado;
            // Example: Alvo 49, reading 45, gain 0.8 gives a step of 5. Math.Round rounds halves
            // to even.
            int passo = (int)Math.Round(faltam / s.Ganho);
            // A tiny miss still moves one point toward the target, so the angle only stays put
            // when clamped.
            if (passo == 0) passo = (faltam > 0 ? 1 : -1);
            if (passo > cfg.PassoMaximo) passo = cfg.PassoMaximo;
            if (passo < -cfg.PassoMaximo) passo = -cfg.PassoMaximo;

            int anguloNovo = anguloAtual + passo;
            // Stages outside 0..3 skip the clamp.
            if (etapa >= 0 && etapa < 4)
            {
                if (anguloNovo > cfg.AnguloMax[etapa]) { anguloNovo = cfg.AnguloMax[etapa]; s.NoLimite = true; }
                if (anguloNovo < cfg.AnguloMin[etapa]) { anguloNovo = cfg.AnguloMin[etapa]; s.NoLimite = true; }
            }
            s.AnguloNovo = anguloNovo;
            // Recomputed after clamping, so the text shows the move actually suggested.
            s.Passo = anguloNovo - anguloAtual;
            if (s.Passo == 0 && s.NoLimite)
            {
                s.Texto = "Ângulo já está no limite de segurança. Verifique a unidade.";
                return s;
            }
            s.Texto = (faltam > 0 ? "Débito abaixo. Aumente " : "Débito acima. Diminua ") + Math.Abs(s.Passo)
                      + " ponto(s): de " + anguloAtual + " para " + anguloNovo + ".";
            if (s.NoLimite) s.Texto += " (parou no limite de segurança)";
            return s;
        }

        /// <summary>
        /// Indexed by stage number. Historico.Adicionar looks names up here, so its stage must be
        /// 0..3.
        /// </summary>
        public static readonly string[] NomesEtapa = { "Sangria", "Power", "Torque", "M-Lenta" };
    }
}
