/*
 * Has the main window read drawn bench screens for real part files and checks what it writes back.
 * The cases are an angle suggestion on a two-valve stage, correction of a part that drifts from
 * its group standard, and copying one part's settings to the rest of its group. Mostrar fills each
 * TelaBancada from the part file on disk, so the screen always matches the loaded file. It also
 * passes the reading time, so repeated calls build a series over seconds. Every change that writes
 * leaves exactly one backup under copias.
 */
using System;
using System.IO;
using SubstitutoBancada;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    public class PecaTestes
    {
        /// <summary>A bancada mostrando a peça, com a etapa dada ativa, lida pela janela.</summary>
        static void Mostrar(JanelaPrincipal j, string numero, int etapa, double debito, DateTime quando)
        {
            // Tempo follows the seconds of the given time, so successive calls show the stage
            // clock advancing.
            TelaBancada t = new TelaBancada { Peca = numero, Ativa = etapa, Debito = debito, Oleo = 40, Duracao = 25, Tempo = quando.Second };
            t.Preencher(Comum.Abrir(ArquivoPeca.CaminhoDaPeca(j.Cfg.PastaEus, numero)));
            j.Ler(LeitorTelaTestes.Imagem(t), quando);
        }

        [Fact]
        public void GravarNaMLentaDeDuasValvulasSeguraADescida()
        {
            string pasta = Comum.Programa();
            using (JanelaPrincipal j = new JanelaPrincipal(pasta))
            {
                DateTime t0 = DateTime.Now;
                // M-Lenta da 0445020168: 8-14, ângulo 1400, ângulo 2 1363. Com 200 mm3 o Calibrador pede 1213.
                for (int s = 0; s <= 20; s++) Mostrar(j, "0445020168", 3, 200, t0.AddSeconds(s));
                Assert.Equal(1213, j.Sugestao.AnguloNovo);
                Assert.True(j.Gravar.Enabled);
                j.GravarSugestao();
                // The button is disabled right after writing.
                Assert.False(j.Gravar.Enabled);
                // A folga do ângulo 2 (1363 - 1210) segura em 1247, e o ângulo 2 anda junto até 1210.
                ArquivoPeca p = Comum.Abrir(Comum.Eus(pasta, "0445020168"));
                // Both angles drop by the same 153: the angle from 1400 to 1247, and angle 2 from
                // 1363 to 1210.
                Assert.Equal(1247, p.Angulo[3]);
                Assert.Equal(1210, p.Angulo2[3]);
                // The window's loaded copy of the part matches the written file.
                Assert.Equal(1247, j.Arquivo.Angulo[3]);
                Assert.Contains("segurou a descida em 1247", j.LblArquivo.Text);
                Assert.Single(Directory.GetFiles(Path.Combine(pasta, "copias")));
            }
        }

        [Fact]
        public void AbrirPecaForaDoPadraoCorrige()
        {
            // Comum.Programa takes configuration lines, and here it turns automatic correction on.
            string pasta = Comum.Programa("corrigir_padrao=1");
            using (JanelaPrincipal j = new JanelaPrincipal(pasta))
            {
                Mostrar(j, "0445020151", 0, 45, DateTime.Now);
                // Opening the part is enough to trigger the correction. The message lists each
                // stage, field and old>new value.
                Assert.Contains("Padrão corrigido: POWER ângulo 2 1190>1185; TORQUE BIP 1200>1185", j.LblArquivo.Text);
                ArquivoPeca p = Comum.Abrir(Comum.Eus(pasta, "0445020151"));
                Assert.Equal(1185, p.Angulo2[1]);
                Assert.Equal(1185, p.Bip[2]);
                // An empty ForaDoPadrao result against the current group means nothing is left out
                // of standard.
                Assert.Equal("", p.ForaDoPadrao(j.GrupoAtual));
                Assert.Single(Directory.GetFiles(Path.Combine(pasta, "copias")));
            }
            // Sem corrigir_padrao só mostra.
            pasta = Comum.Programa("corrigir_padrao=0");
            using (JanelaPrincipal j = new JanelaPrincipal(pasta))
            {
                Mostrar(j, "0445020151", 0, 45, DateTime.Now);
                Assert.StartsWith("Fora do padrão: POWER ângulo 2 1190>1185", j.LblArquivo.Text);
                // With correction off, the file keeps its old value of 1190.
                Assert.Equal(1190, Comum.Abrir(Comum.Eus(pasta, "0445020151")).Angulo2[1]);
            }
        }

        [Fact]
        public void CopiarParaOGrupoSoNoMesmoPlano()
        {
            string pasta = Comum.Programa();
            using (JanelaPrincipal j = new JanelaPrincipal(pasta))
            {
                Mostrar(j, "0445020150", 0, 45, DateTime.Now);
                // The shown part's angles are copied only to group members with the same number of
                // stages.
                j.CopiarParaOGrupo();
                Assert.StartsWith("Copiei o ajuste para 1 peça(s) do GRUPO 0445.", j.LblArquivo.Text);
                Assert.Equal(new[] { 1800, 2200, 2000, 1500 }, Comum.Abrir(Comum.Eus(pasta, "0445020151")).Angulo);
                // A de três etapas é outro plano: fica como estava.
                Assert.Equal(1820, Comum.Abrir(Comum.Eus(pasta, "0445020152")).Angulo[0]);

                // A 0445020168 é o único arquivo do grupo dela; NOVA UNIDADE marca o histórico.
                Mostrar(j, "0445020168", 0, 45, DateTime.Now);
                j.CopiarParaOGrupo();
                // With no other part file in its group, the copy reports zero parts.
                Assert.StartsWith("Copiei o ajuste para 0 peça(s)", j.LblArquivo.Text);
                j.MarcarNovaUnidade();
                // The history line carries the part number, -1 and NOVA_UNIDADE between
                // semicolons.
                Assert.Contains(";0445020168;-1;NOVA_UNIDADE;", File.ReadAllText(Path.Combine(pasta, "historico.csv")));
            }
        }
    }
}
