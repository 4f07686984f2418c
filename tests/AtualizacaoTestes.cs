/*
 * Exercises three networked features against the running site. The first downloads a group
 * standard and applies it to local part files through the main window, passing one downloaded text
 * through Versao, Valido, Diferencas and finally AplicarPadrao. The second downloads and installs
 * a new program build and then saves a session that can be read back only once. The third covers
 * the chat endpoint's rules for sending, reading and deleting. Each test gets its own folder from
 * Comum, so files written by one never reach another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    /// <summary>As atualizações e a conversa, contra o substituto dos sites (tests/testar.sh o começa).</summary>
    public class AtualizacaoTestes
    {
        [Fact]
        public void PadraoDoSiteAplicadoCriaECorrigePecas()
        {
            // Comum.Programa gives a program folder that already holds part files, and eus is the
            // subfolder that part paths are resolved against.
            string pasta = Comum.Programa(), eus = Path.Combine(pasta, "eus");
            using (JanelaPrincipal j = new JanelaPrincipal(pasta))
            {
                string texto = Atualizacao.Baixar();
                Assert.Equal("2026.12", Atualizacao.Versao(texto));
                List<Grupo> novos;
                Assert.True(Atualizacao.Valido(texto, out novos));
                // Diferencas compares the window's loaded groups with the parsed ones. The
                // expected line shows a group with no flow standard gaining four nominal values.
                Assert.Contains("GRUPO 0445: débito (sem padrão) > 46/60/55/12", Atualizacao.Diferencas(j.Grupos, novos));

                // One call both creates a missing part and corrects five existing ones, and it
                // reports both counts in a single message.
                Assert.Equal("Padrão aplicado: 1 peça(s) criada(s), 5 corrigida(s).", j.AplicarPadrao(texto));
                Assert.Contains("nominal 46/60/55/12", File.ReadAllText(Path.Combine(pasta, "grupos.txt")));
                // Exactly one backup of the groups file is expected, so applying copies the old
                // file once before overwriting it.
                Assert.Single(Directory.GetFiles(Path.Combine(pasta, "copias"), "grupos_*.txt"));
                Assert.Equal(2, j.Grupos.Count);
                // A nova vem da primeira do grupo, com o número dela dentro do arquivo.
                byte[] nova = File.ReadAllBytes(ArquivoPeca.CaminhoDaPeca(eus, "0445020153"));
                // Bytes 18 to 27 of the created file hold its ten-character part number as ASCII,
                // so the copied file had its number rewritten.
                Assert.Equal("0445020153", Encoding.ASCII.GetString(nova, 18, 10));
                Assert.Equal(46.0, Comum.Abrir(ArquivoPeca.CaminhoDaPeca(eus, "0445020153")).Nominal[0]);
                Assert.Equal(46.0, Comum.Abrir(ArquivoPeca.CaminhoDaPeca(eus, "0445020152")).Nominal[0]);
                // After correction, every stage of this part carries the group's BIP value of
                // 1150.
                Assert.Equal(new[] { 1150, 1150, 1150, 1150 }, Comum.Abrir(ArquivoPeca.CaminhoDaPeca(eus, "0445020168")).Bip);
                // De novo, nada muda.
                Assert.Empty(Atualizacao.Diferencas(j.Grupos, novos));
            }
        }

        [Fact]
        public void ProgramaNovoDoSiteInstaladoEASessaoVolta()
        {
            // This folder is where the site publishes builds. The test writes its files there and
            // deletes them in finally.
            string publicado = Environment.GetEnvironmentVariable("SUBSTITUTO_PUBLICADO");
            Assert.False(string.IsNullOrEmpty(publicado), "tests/testar.sh dá a pasta publicada do substituto");
            string programa = Comum.Pasta();
            // The old executable differs from the published one, QRCoder.dll is identical on both
            // sides, and Nova.dll exists only on the site.
            File.WriteAllText(Path.Combine(programa, "AssistenteCalibracao.exe"), "versão velha");
            File.WriteAllText(Path.Combine(programa, "QRCoder.dll"), "igual");
            File.WriteAllText(Path.Combine(publicado, "AssistenteCalibracao.exe"), "versão nova");
            File.WriteAllText(Path.Combine(publicado, "QRCoder.dll"), "igual");
            File.WriteAllText(Path.Combine(publicado, "Nova.dll"), "nova");
            try
            {
                Autoatualizacao.Pacote p = Autoatualizacao.Preparar(programa);
                Assert.Equal(new Version(9, 9, 9), p.Versao);
                // Only changed or new files land in PastaNova: the executable and Nova.dll, but
                // not the identical library, which makes two.
                Assert.Equal(2, Directory.GetFiles(Path.Combine(programa, Autoatualizacao.PastaNova)).Length);
                string erro;
                // The error text is the assertion message, so a failed install shows its reason.
                Assert.True(Autoatualizacao.Instalar(programa, p, out erro), erro);
                Assert.Equal("versão nova", File.ReadAllText(Path.Combine(programa, "AssistenteCalibracao.exe")));
                Assert.Equal("nova", File.ReadAllText(Path.Combine(programa, "Nova.dll")));
                // The replaced executable stays beside the new one with an .old suffix, and
                // PastaNova is gone once installed. Limpar then removes every .old file.
                Assert.True(File.Exists(Path.Combine(programa, "AssistenteCalibracao.exe.old")));
                Assert.False(Directory.Exists(Path.Combine(programa, Autoatualizacao.PastaNova)));
                Autoatualizacao.Limpar(programa);
                Assert.Empty(Directory.GetFiles(programa, "*.old"));
            }
            finally
            {
                // Clearing the published folder here keeps later runs from finding these builds,
                // even when an assertion above fails.
                foreach (string f in Directory.GetFiles(publicado)) File.Delete(f);
            }

            // A time a few minutes in the past shows that the stored timestamp is read back
            // unchanged, not replaced by the current time.
            DateTime sinal = DateTime.Now.AddMinutes(-3);
            Autoatualizacao.GuardarSessao(programa, "tk", "oficinamodelo", sinal);
            string token, usuario; DateTime lido;
            Assert.True(Autoatualizacao.LerSessao(programa, out token, out usuario, out lido));
            Assert.Equal("tk", token);
            Assert.Equal("oficinamodelo", usuario);
            Assert.Equal(sinal, lido);
            // Lida uma vez só.
            Assert.False(Autoatualizacao.LerSessao(programa, out token, out usuario, out lido));
        }

        [Fact]
        public void ConversaEnviaLeRecebeEApaga()
        {
            // Logs in through LoginTestes.Entrar to get the session token that every chat call
            // needs.
            string token = LoginTestes.Entrar(Comum.Pasta()).Campos["token"];
            // Each chat call posts name/value pairs built by Login.Form to one endpoint. The acao
            // field selects reading or deleting, and a call without it sends the text.
            Func<string[], Login.Resposta> conversa = f => Login.Post("/api/bancada/conversa", Login.Form(f));
            // The text holds a pipe and a newline to check that both survive the pipe-separated
            // reply format.
            Login.Resposta r = conversa(new[] { "token", token, "texto", "Bomba 0445 | linha 1\nlinha 2", "para", "ana.rocha" });
            Assert.True(r.Ok, r.Mensagem);
            // The other user replies through the team endpoint, so the conversation holds one
            // message each way.
            Assert.True(Login.Post("/equipe/conversa", Login.Form("de", "ana.rocha", "para", "oficinamodelo", "texto", "Recebido")).Ok);

            r = conversa(new[] { "token", token, "acao", "ler", "para", "ana.rocha" });
            Assert.Equal("oficinamodelo", r.Campos["eu"]);
            Assert.Equal("2", r.Campos["total"]);
            // The split stops at four parts, so a pipe inside the text stays in the last part. The
            // first part is 1 for one's own message and 0 for the other user's.
            string[] minha = r.Campos["m0"].Split(new[] { '|' }, 4);
            Assert.Equal("1", minha[0]);
            // The newline comes back escaped as backslash-n, which keeps each message on one reply
            // line.
            Assert.Equal("Bomba 0445 | linha 1\\nlinha 2", minha[3]);
            Assert.StartsWith("0|", r.Campos["m1"]);
            Assert.EndsWith("|2|Recebido", r.Campos["m1"]);
            string idMinha = r.Campos["i0"], idDela = r.Campos["i1"];

            // Para todos só a própria; para mim some só daqui.
            Assert.Equal(403, conversa(new[] { "token", token, "acao", "apagar", "para", "ana.rocha", "id", idDela, "modo", "todos" }).Status);
            Assert.True(conversa(new[] { "token", token, "acao", "apagar", "para", "ana.rocha", "id", idMinha, "modo", "todos" }).Ok);
            Assert.True(conversa(new[] { "token", token, "acao", "apagar", "para", "ana.rocha", "id", idDela, "modo", "mim" }).Ok);
            // After both deletions only the other user's message is left in this view, and its
            // text is replaced by the deleted placeholder.
            r = conversa(new[] { "token", token, "acao", "ler", "para", "ana.rocha" });
            Assert.Equal("1", r.Campos["total"]);
            Assert.EndsWith("|(mensagem apagada)", r.Campos["m0"]);
            // An unknown token is refused with 401.
            Assert.Equal(401, conversa(new[] { "token", "x", "acao", "ler", "para", "ana.rocha" }).Status);
        }
    }
}
