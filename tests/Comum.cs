using System;
using System.IO;
using Xunit;

// As janelas do Windows Forms no Mono não gostam de várias threads ao mesmo tempo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssistenteCalibracao.Testes
{
    static class Comum
    {
        /// <summary>Uma pasta nova e vazia para o teste.</summary>
        public static string Pasta()
        {
            string p = Path.Combine(Path.GetTempPath(), "assistente-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        /// <summary>Uma pasta de programa com configuração (pasta_eus numa subpasta "eus" com as
        /// peças de amostra de stubs/), os grupos de amostra e as linhas extras dadas.</summary>
        public static string Programa(params string[] extras)
        {
            string p = Pasta(), eus = Path.Combine(p, "eus"), amostras = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "amostras");
            Directory.CreateDirectory(eus);
            foreach (string f in Directory.GetFiles(amostras, "*.eus")) File.Copy(f, Path.Combine(eus, Path.GetFileName(f)));
            File.Copy(Path.Combine(amostras, "grupos.txt"), Path.Combine(p, "grupos.txt"));
            Configuracao c = new Configuracao { PastaEus = eus };
            File.WriteAllText(Path.Combine(p, "configuracao.ini"), c.Texto() + string.Join("\r\n", extras) + "\r\n");
            return p;
        }

        public static string Eus(string pasta, string numero) { return ArquivoPeca.CaminhoDaPeca(Path.Combine(pasta, "eus"), numero); }

        public static ArquivoPeca Abrir(string caminho)
        {
            string erro;
            ArquivoPeca p = ArquivoPeca.Abrir(caminho, out erro);
            Assert.True(p != null, erro);
            return p;
        }
    }
}
