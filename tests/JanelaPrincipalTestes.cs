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
                Assert.True(j.Login.Visible);
                Assert.False(j.Assistente.Visible);
                Assert.Equal(Screen.PrimaryScreen.Bounds.Right, j.Right);
                Assert.Equal(JanelaPrincipal.Largura, j.Width);
                Assert.True(j.TopMost);
            }
            // A configuração é regravada completa e o id da bancada fica guardado.
            Assert.Contains("versao=" + Configuracao.VersaoAtual, File.ReadAllText(Path.Combine(pasta, "configuracao.ini")));
            Assert.True(File.Exists(Path.Combine(pasta, "bancada.id")));
        }
    }
}
