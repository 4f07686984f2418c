using System;
using System.Collections.Generic;
using System.IO;
using SubstitutoBancada;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    /// <summary>O passo da leitura da janela principal, com telas desenhadas pelo substituto da bancada.</summary>
    public class CalibracaoTestes
    {
        static void Ler(JanelaPrincipal j, DateTime t0, int segundo, int etapa, double debito, double oleo)
        {
            TelaBancada t = LeitorTelaTestes.Tela(etapa, debito, oleo);
            t.Tempo = segundo;
            j.Ler(LeitorTelaTestes.Imagem(t), t0.AddSeconds(segundo));
        }

        [Fact]
        public void UmaEtapaComOleoQuenteDaASugestaoEGuardaNoHistorico()
        {
            string pasta = Comum.Programa();
            using (JanelaPrincipal j = new JanelaPrincipal(pasta))
            {
                DateTime t0 = DateTime.Now;
                // Power (54-66, alvo 62 a 66) com o débito em 50 e 50,2.
                for (int s = 0; s < 10; s++) Ler(j, t0, s, 1, 50 + s % 2 * 0.2, 36);
                Assert.Null(j.Sugestao);
                Assert.Contains("Medindo Power", j.Status.Text);
                Assert.Contains("0445020150", j.LblPeca.Text);
                Assert.Contains("GRUPO 0445", j.LblPeca.Text);
                Ler(j, t0, 10, 1, 50, 36);

                // A média dos últimos 5 s (do 5º ao 10º segundo) é 50,1; o ângulo da Power no arquivo é 2200.
                Medicao m = new Medicao { Quando = t0.AddSeconds(10), Peca = "0445020150", Etapa = 1, Angulo = 2200, Resultado = 50.1 };
                Sugestao esperada = Calibrador.Calcular(j.Cfg, 1, 50.1, 54, 66, 2200, new List<Medicao> { m }, double.NaN, false);
                Assert.Equal(2214, esperada.AnguloNovo);
                Assert.Equal(esperada.Texto, j.Sugestao.Texto);
                Assert.Contains(esperada.Texto, j.LblSugestao.Text);
                string[] linhas = File.ReadAllLines(Path.Combine(pasta, "historico.csv"));
                Assert.EndsWith(";0445020150;1;Power;2200;50.10;60.0;" + esperada.Texto, linhas[linhas.Length - 1]);

                // Decide uma vez só por etapa.
                Ler(j, t0, 11, 1, 70, 36);
                Assert.Equal(2, File.ReadAllLines(Path.Combine(pasta, "historico.csv")).Length);
            }
        }

        [Fact]
        public void OleoFrioEsperaENoAlvoDecideAntes()
        {
            string pasta = Comum.Programa();
            using (JanelaPrincipal j = new JanelaPrincipal(pasta))
            {
                DateTime t0 = DateTime.Now;
                // Sangria (40-50, alvo 47 a 51) pede 20 s; com o óleo frio nada conta.
                for (int s = 0; s < 30; s++) Ler(j, t0, s, 0, 49, 30);
                Assert.Null(j.Sugestao);
                Assert.Contains("óleo", j.Status.Text);
                // Quente e no alvo: 5 s seguidos bastam.
                for (int s = 30; s <= 34; s++) Ler(j, t0, s, 0, 49, 36);
                Assert.Null(j.Sugestao);
                Ler(j, t0, 35, 0, 49, 36);
                Assert.True(j.Sugestao.Ok);
                // Outra etapa começa de novo; sair do alvo zera a contagem.
                Ler(j, t0, 36, 1, 63, 36);
                Ler(j, t0, 40, 1, 70, 36);
                Ler(j, t0, 41, 1, 63, 36);
                Ler(j, t0, 45, 1, 63, 36);
                Assert.Equal(1800, j.Sugestao.AnguloAtual);
                Ler(j, t0, 46, 1, 63, 36);
                Assert.Equal(2200, j.Sugestao.AnguloAtual);
                Assert.True(j.Sugestao.Ok);
            }
        }
    }
}
