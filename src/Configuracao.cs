using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AssistenteCalibracao
{
    /// <summary>
    /// Settings read from a key=value text file. Each field holds the default used when its key is
    /// missing or its value is rejected.
    /// </summary>
    public class Configuracao
    {
        /// <summary>
        /// A file whose versao is below this is rewritten with defaults, so raising it drops every
        /// saved setting except pasta_eus.
        /// </summary>
        public const int VersaoAtual = 17;

        public string PastaEus = @"D:\TestBench\Data\Eus";

        // faixa de decisão para passar de etapa: nominal + alvoAcimaMin ate nominal + alvoAcimaMax
        public double AlvoAcimaMin = 2.0;        // M-Lenta usa o seu proprio minimo (ver AlvoMin)
        public double AlvoAcimaMinMLenta = -2.0;
        public double AlvoAcimaMax = 6.0;
        public double GanhoPadrao = 1.0;          // mm3 de débito por ponto de ângulo, até aprender
        public int PassoMaximo = 500;
        public int SegundosResultado = 10;
        public int SegundosResultadoSangria = 20; // resultado demora para estabilizar
        public int SegundosResultadoMLenta = 20;  // M-Lenta tambem estabiliza devagar
        // so libera o teste apos a peca aquecer (temperatura minima de oleo)
        public double TemperaturaMinimaOleo = 34;
        public int SegundosNoAlvo = 5;

        // regra global: angulo muito baixo com debito alto -> manda para um angulo seguro
        public int AnguloBaixo = 1100;
        public double DebitoResgate = 400;
        public int AnguloResgate = 1500;
        public double OscilacaoForte = 10;
        public double ToleranciaAbaixo = 5;
        public double ToleranciaAcima = 10;

        // O BIP fica sempre pelo menos DistanciaBip abaixo do angulo
        // (ligado por padrao), e desce quando o angulo chega perto do piso dele.
        public bool CorrigirPadrao = true;
        public int DistanciaBip = 110;
        // So corrige o nominal do grupo quando o desvio for pequeno (ate este limite).
        public int LimiteCorrecaoNominal = 30;
        /// <summary>
        /// Indexed by stage number 0..3. Carregar and Texto always loop over exactly four entries.
        /// </summary>
        public int[] AnguloMin = { 1000, 1000, 1000, 1000 };   // por etapa: Sangria, Power, Torque, M-Lenta
        public int[] AnguloMax = { 4500, 4500, 4500, 4500 };

        /// <summary>
        /// minimo acima do nominal da decisao por etapa: a M-Lenta usa alvo_acima_min_mlenta,
        /// as demais alvo_acima_min.
        /// </summary>
        public double AlvoMin(int etapa)
        {
            return etapa == 3 ? AlvoAcimaMinMLenta : AlvoAcimaMin;
        }

        /// <summary>
        /// segundos da media de decisao por etapa: M-Lenta e Sangria
        /// tem os seus proprios; as demais usam segundos_resultado.
        /// </summary>
        public int SegundosDecisao(int etapa)
        {
            if (etapa == 3) return SegundosResultadoMLenta;
            if (etapa == 0) return SegundosResultadoSangria;
            return SegundosResultado;
        }

        /// <summary>
        /// Never throws on a missing or unreadable file; it falls back to defaults. Keys are
        /// case-insensitive, and a repeated key keeps its last value.
        /// </summary>
        public static Configuracao Carregar(string arquivo)
        {
            var cfg = new Configuracao();
            var valores = new Dictionary<string, string>();
            try
            {
                if (File.Exists(arquivo))
                    foreach (var linha in File.ReadAllLines(arquivo))
                    {
                        int igual = linha.IndexOf('=');
                        // Lines without '=' and lines starting with ';' are skipped. Only the
                        // first '=' splits, so a value may itself contain '='.
                        if (igual < 0 || linha.TrimStart().StartsWith(";")) continue;
                        valores[linha.Substring(0, igual).Trim().ToLowerInvariant()] = linha.Substring(igual + 1).Trim();
                    }
            }
            // Arquivo que não se lê (preso por outro programa): vale o padrão, e ele não é regravado.
            catch { return cfg; }

            int versaoArquivo = 0;
            string txtVersao;
            // A missing or non-numeric versao counts as 0, which takes the rewrite path.
            if (valores.TryGetValue("versao", out txtVersao)) int.TryParse(txtVersao, out versaoArquivo);
            if (versaoArquivo < VersaoAtual)
            {
                // configuração antiga: mantém o que dá, regrava o arquivo completo com os padrões novos
                string antiga;
                if (valores.TryGetValue("pasta_eus", out antiga) && antiga != "") cfg.PastaEus = antiga;
                // Write errors are ignored; the defaults still apply for this run.
                try { File.WriteAllText(arquivo, cfg.Texto()); } catch { }
                return cfg;
            }

            foreach (var par in valores)
            {
                string v = par.Value;
                // A comma is accepted as decimal separator, so "2,5" reads as 2.5. The (int) casts
                // below truncate, so "1.9" becomes 1.
                double n; bool num = double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out n);
                switch (par.Key)
                {
                    case "pasta_eus": cfg.PastaEus = v; break;
                    case "alvo_acima_min": if (num) cfg.AlvoAcimaMin = n; break;
                    case "alvo_acima_min_mlenta": if (num) cfg.AlvoAcimaMinMLenta = n; break;
                    case "alvo_acima_max": if (num) cfg.AlvoAcimaMax = n; break;
                    // Values failing a range check are ignored and the default stays. ganho_padrao
                    // must be positive because Calcular divides by it.
                    case "ganho_padrao": if (num && n > 0) cfg.GanhoPadrao = n; break;
                    case "passo_maximo": if (num && n >= 1) cfg.PassoMaximo = (int)n; break;
                    case "segundos_resultado": if (num && n >= 5) cfg.SegundosResultado = (int)n; break;
                    case "segundos_resultado_sangria": if (num && n >= 5) cfg.SegundosResultadoSangria = (int)n; break;
                    case "temperatura_minima_oleo": if (num && n >= 0 && n <= 100) cfg.TemperaturaMinimaOleo = n; break;
                    case "segundos_resultado_mlenta": if (num && n >= 5) cfg.SegundosResultadoMLenta = (int)n; break;
                    case "angulo_baixo": if (num) cfg.AnguloBaixo = (int)n; break;
                    case "debito_resgate": if (num) cfg.DebitoResgate = n; break;
                    case "angulo_resgate": if (num) cfg.AnguloResgate = (int)n; break;
                    case "segundos_no_alvo": if (num && n >= 2) cfg.SegundosNoAlvo = (int)n; break;
                    case "tolerancia_abaixo": if (num && n >= 0) cfg.ToleranciaAbaixo = n; break;
                    case "tolerancia_acima": if (num && n >= 0) cfg.ToleranciaAcima = n; break;
                    case "distancia_bip": if (num && n >= 0) cfg.DistanciaBip = (int)n; break;
                    case "limite_correcao_nominal": if (num && n >= 0) cfg.LimiteCorrecaoNominal = (int)n; break;
                    // Only "1" or "sim" (any case) turn it on. Any other value, including "true",
                    // turns it off.
                    case "corrigir_padrao": cfg.CorrigirPadrao = v == "1" || v.ToLowerInvariant() == "sim"; break;
                    case "oscilacao_forte": if (num && n > 0) cfg.OscilacaoForte = n; break;
                    default:
                        // Per-stage limits use keys angulo_min_0 through angulo_max_3. Any other
                        // unknown key is ignored.
                        for (int e = 0; e < 4; e++)
                        {
                            if (par.Key == "angulo_min_" + e && num) cfg.AnguloMin[e] = (int)n;
                            if (par.Key == "angulo_max_" + e && num) cfg.AnguloMax[e] = (int)n;
                        }
                        break;
                }
            }
            // Keeps the band non-empty: with alvo_acima_min=7 and alvo_acima_max=6, the max
            // becomes 8.
            if (cfg.AlvoAcimaMax <= cfg.AlvoAcimaMin) cfg.AlvoAcimaMax = cfg.AlvoAcimaMin + 1;
            // Keeps the M-Lenta minimum below the max: with max 6 and an M-Lenta min of 6, the min
            // becomes 5.
            if (cfg.AlvoAcimaMinMLenta >= cfg.AlvoAcimaMax) cfg.AlvoAcimaMinMLenta = cfg.AlvoAcimaMax - 1;
            return cfg;
        }

        /// <summary>
        /// Produces a file Carregar reads back with the same values. Doubles use invariant culture,
        /// so the separator is always '.', but "0.##" rounds to two decimals.
        /// </summary>
        public string Texto()
        {
            var ci = CultureInfo.InvariantCulture;
            string t =
              "; Configuração do Assistente de Calibração (Eletro Diesel)\r\n" +
              "versao=" + VersaoAtual + "\r\n" +
              "pasta_eus=" + PastaEus + "\r\n" +
              "; 1 = corrige velocidade/BIP/BIP 2/angulo 2 para o padrao ao abrir a peca (0 = nao mexe)\r\n" +
              "corrigir_padrao=" + (CorrigirPadrao ? "1" : "0") + "\r\n" +
              "; o BIP fica sempre pelo menos isto abaixo do angulo (desce junto se o angulo chegar perto)\r\n" +
              "distancia_bip=" + DistanciaBip + "\r\n" +
              "; debito nominal do grupo (grupos.txt): so corrige se estiver ate isto de diferenca\r\n" +
              "limite_correcao_nominal=" + LimiteCorrecaoNominal + "\r\n" +
              "; alvo = nominal + alvo_acima_min ate nominal + alvo_acima_max (mm3)\r\n" +
              "alvo_acima_min=" + AlvoAcimaMin.ToString("0.##", ci) + "\r\n" +
              "alvo_acima_min_mlenta=" + AlvoAcimaMinMLenta.ToString("0.##", ci) + "\r\n" +
              "alvo_acima_max=" + AlvoAcimaMax.ToString("0.##", ci) + "\r\n" +
              "; mm3 de debito por ponto de angulo, ate aprender com o modelo\r\n" +
              "ganho_padrao=" + GanhoPadrao.ToString("0.###", ci) + "\r\n" +
              "passo_maximo=" + PassoMaximo + "\r\n" +
              "; segundos de teste para dar o resultado (media dos ultimos 5 s)\r\n" +
              "segundos_resultado=" + SegundosResultado + "\r\n" +
              "segundos_resultado_sangria=" + SegundosResultadoSangria + "\r\n" +
              "segundos_resultado_mlenta=" + SegundosResultadoMLenta + "\r\n" +
              "temperatura_minima_oleo=" + TemperaturaMinimaOleo.ToString("0.##", ci) + "\r\n" +
              "angulo_baixo=" + AnguloBaixo + "\r\n" +
              "debito_resgate=" + DebitoResgate.ToString("0.##", ci) + "\r\n" +
              "angulo_resgate=" + AnguloResgate + "\r\n" +
              "oscilacao_forte=" + OscilacaoForte.ToString("0.##", ci) + "\r\n" +
              "tolerancia_abaixo=" + ToleranciaAbaixo.ToString("0.##", ci) + "\r\n" +
              "tolerancia_acima=" + ToleranciaAcima.ToString("0.##", ci) + "\r\n" +
              "; segundos seguidos dentro do alvo para ja passar a etapa\r\n" +
              "segundos_no_alvo=" + SegundosNoAlvo + "\r\n" +
              "; travas de angulo por etapa: 0=Sangria 1=Power 2=Torque 3=M-Lenta\r\n";
            // Emitted in stage order, matching the angulo_min_/angulo_max_ lookup in Carregar.
            for (int e = 0; e < 4; e++)
                t += "angulo_min_" + e + "=" + AnguloMin[e] + "\r\n" + "angulo_max_" + e + "=" + AnguloMax[e] + "\r\n";
            return t;
        }
    }
}
