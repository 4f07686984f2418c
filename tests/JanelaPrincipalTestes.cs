/*
 * Opens the main window on an empty folder and checks how it starts: the login panel is visible
 * and the assistant hidden, and the window has its fixed width, sits against the right edge of the
 * primary screen and stays on top. It also checks that the configuration file was written out with
 * the current version.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    public class JanelaPrincipalTestes
    {
        [Fact]
        public void ComecaNoLoginNaBordaDireita()
        {
            string pasta = Comum.Pasta();
            using (JanelaPrincipal j = new JanelaPrincipal(pasta))
            {
                j.Show();
                Assert.True(j.Entrada.Visible);
                Assert.False(j.Assistente.Visible);
                Assert.Equal(Screen.PrimaryScreen.Bounds.Right, j.Right);
                Assert.Equal(JanelaPrincipal.Largura, j.Width);
                Assert.True(j.TopMost);
            }
            // Sem configuração, ela é gravada completa com os padrões.
            Assert.Contains("versao=" + Configuracao.VersaoAtual, File.ReadAllText(Path.Combine(pasta, "configuracao.ini")));
        }
    }
}
