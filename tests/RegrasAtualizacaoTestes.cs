/*
 * Checks the update rules with xUnit. It covers parsing a group list and diffing it against the
 * current one, and carrying old nominals into a new list. It also covers reading a self-update
 * package description, filtering its file names, rolling back a failed install, accepting a saved
 * session only while it is fresh, and refusing to create parts from bad models. Each test builds
 * its inputs as literal text or as files in a folder from Comum.Pasta or Comum.Programa. It then
 * asserts on the returned values, the out errors and the files left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    public class RegrasAtualizacaoTestes
    {
        [Fact]
        public void DiferencasEVersaoDoPadrao()
        {
            // The old list has A with nominal 45/60 and parts 1 and 2, B with part 9, and C with
            // part 8. Since A has no valve or stage tags, the expected diff treats it as one valve
            // with stages Sangria/Power/Torque/M-Lenta.
            List<Grupo> antigos = Grupo.LerTexto("[A | nominal 45/60]\n1\n2\n[B]\n9\n[C]\n8");
            List<Grupo> novos;
            // Group names match regardless of case, so "a" is compared with A and is not reported
            // as a new group. The leading ";" lines are header lines and do not make the text
            // invalid.
            Assert.True(Atualizacao.Valido("; versao 7\r\n; outro\r\n[a | 2 valvulas | nominal 46/60 | etapas X/Y]\n1\n3\n[D]\n5", out novos));
            // Expected order: changes for matched groups first (valves, stages, flow per stage
            // under its new name, parts in, parts out), then new groups with part and valve
            // counts, then removed groups. Only the first nominal changed (45 to 46), so X gets a
            // flow line and Y, still 60, gets none.
            Assert.Equal(new[] {
                "a: válvulas 1 > 2",
                "a: etapas Sangria/Power/Torque/M-Lenta > X/Y",
                "a, X: débito 45 > 46",
                "a: entram 3",
                "a: saem 2",
                "Grupo novo: D (1 peças, 1 válvula)",
                "Grupo removido: B",
                "Grupo removido: C" }, Atualizacao.Diferencas(antigos, novos));
            // Versao looks only at the leading ";" header lines, so a version line placed after
            // the first group yields an empty string.
            Assert.Equal("7", Atualizacao.Versao("; versao 7\r\n; outro\r\n[a]"));
            Assert.Equal("", Atualizacao.Versao("[a]\n; versao 7"));
            // A header followed only by empty groups is rejected, yet novos still receives both
            // parsed groups.
            Assert.False(Atualizacao.Valido("; só cabeçalho\n[A]\n[B]", out novos));
            Assert.Equal(2, novos.Count);
        }

        [Fact]
        public void GuardarNominaisAntesLevaOQueOGrupoJaTeve()
        {
            // A already carries an "antes 40/-" entry, and B's nominal of 10 stays the same in the
            // new text.
            List<Grupo> antigos = Grupo.LerTexto("[A | nominal 45/60 | antes 40/-]\n1\n[B | nominal 10]\n2");
            // A's new header gets the old group's "antes" entries followed by its old nominal, and
            // CRLF comes out as LF. B has the same nominal and gets nothing. C has no old group
            // and gets nothing.
            Assert.Equal("; v\n[A | nominal 46/60 | antes 40/- | antes 45/60]\n1\n[B | nominal 10]\n[C | nominal 3]",
                Atualizacao.GuardarNominaisAntes("; v\r\n[A | nominal 46/60]\n1\n[B | nominal 10]\n[C | nominal 3]", antigos));
            // O que a linha nova já traz não se repete.
            Assert.Equal("[A | nominal 46/60 | antes 45/60 | antes 40/-]",
                Atualizacao.GuardarNominaisAntes("[A | nominal 46/60 | antes 45/60]", antigos));
        }

        [Fact]
        public void InterpretarPacoteENomesSeguros()
        {
            // A 64-character hash; the shorter "abc" below makes its line invalid.
            string h = new string('A', 64);
            // Only the exe line survives. Lines for grupos.txt, a path with "..", a zero size and
            // a short hash are each dropped, and the unknown "lixo" line is ignored.
            Autoatualizacao.Pacote p = Autoatualizacao.Interpretar("versao=1.2.3\npasta=v123\narquivo=AssistenteCalibracao.exe|10|" + h
                + "\narquivo=grupos.txt|5|" + h + "\narquivo=../x.dll|5|" + h + "\narquivo=a.dll|0|" + h + "\narquivo=b.dll|5|abc\nlixo");
            Assert.Equal(new Version(1, 2, 3), p.Versao);
            Assert.Equal("v123", p.Pasta);
            Assert.Single(p.Arquivos);
            // Hashes are kept lowercased.
            Assert.Equal(h.ToLowerInvariant(), p.Arquivos[0].Hash);
            // The whole package is null if the program's own exe is missing, the version doesn't
            // parse, or the folder name holds a slash.
            Assert.Null(Autoatualizacao.Interpretar("versao=1.2.3\npasta=v\narquivo=Outro.exe|10|" + h));
            Assert.Null(Autoatualizacao.Interpretar("versao=x\npasta=v\narquivo=AssistenteCalibracao.exe|10|" + h));
            Assert.Null(Autoatualizacao.Interpretar("versao=1.0\npasta=a/b\narquivo=AssistenteCalibracao.exe|10|" + h));

            Assert.True(Autoatualizacao.NomeSeguro("QRCoder.dll"));
            // Rejected names: empty, leading dot, space, "..", backslash, the program's own data
            // file names in any case, and names longer than 80 characters.
            foreach (string n in new[] { "", ".oculto", "a b.dll", "..", "a\\b.dll", "HISTORICO.CSV", "bancada.chave", "sessao.tmp", new string('a', 81) })
                Assert.False(Autoatualizacao.NomeSeguro(n), n);
        }

        [Fact]
        public void InstalarVoltaOsAntigosQuandoFalha()
        {
            // Instalar takes the new files from PastaNova under the program folder.
            string programa = Comum.Pasta(), nova = Path.Combine(programa, Autoatualizacao.PastaNova);
            Directory.CreateDirectory(nova);
            File.WriteAllText(Path.Combine(programa, "AssistenteCalibracao.exe"), "velho");
            File.WriteAllText(Path.Combine(nova, "AssistenteCalibracao.exe"), "novo");
            // The exe hash matches the staged "novo" content, but Falta.dll was never staged, so
            // the install has to fail.
            Autoatualizacao.Pacote p = Autoatualizacao.Interpretar("versao=2.0\npasta=v2\narquivo=AssistenteCalibracao.exe|4|"
                + Autoatualizacao.Sha256(System.Text.Encoding.UTF8.GetBytes("novo")) + "\narquivo=Falta.dll|3|" + new string('0', 64));
            string erro;
            Assert.False(Autoatualizacao.Instalar(programa, p, out erro));
            Assert.Equal("Faltou baixar Falta.dll.", erro);
            // After the failure the old exe is back in place and no ".old" backup remains.
            Assert.Equal("velho", File.ReadAllText(Path.Combine(programa, "AssistenteCalibracao.exe")));
            Assert.False(File.Exists(Path.Combine(programa, "AssistenteCalibracao.exe.old")));
        }

        [Fact]
        public void SessaoGuardadaValeDoisMinutos()
        {
            // The session file holds UTC ticks, a token, a user and more ticks, one per line; the
            // first ticks decide its age.
            string programa = Comum.Pasta(), arq = Path.Combine(programa, "sessao.tmp");
            string token, usuario; DateTime sinal;
            // Three minutes old is past the two-minute limit, so the session is refused and the
            // file is deleted.
            File.WriteAllText(arq, DateTime.UtcNow.AddMinutes(-3).Ticks + "\ntk\nu\n" + DateTime.UtcNow.Ticks);
            Assert.False(Autoatualizacao.LerSessao(programa, out token, out usuario, out sinal));
            Assert.False(File.Exists(arq));
            // One minute old but with a blank token is still refused, and token comes back null.
            File.WriteAllText(arq, DateTime.UtcNow.AddMinutes(-1).Ticks + "\n \nu\n" + DateTime.UtcNow.Ticks);
            Assert.False(Autoatualizacao.LerSessao(programa, out token, out usuario, out sinal));
            Assert.Null(token);
        }

        [Fact]
        public void CriarPecaRecusa()
        {
            // The "eus" folder under the program folder holds the part files, including
            // 0445020150.
            string eus = Path.Combine(Comum.Programa(), "eus"), erro;
            string modelo = ArquivoPeca.CaminhoDaPeca(eus, "0445020150");
            // Creating an existing number fails with no file written.
            Assert.False(AtualizacaoPecas.Criar(eus, new AtualizacaoPecas.PecaNova { Numero = "0445020151", Modelo = modelo }, out erro));
            Assert.Equal("0445020151 já existe", erro);
            // 100 bytes of "x" can't be read as a part; the error names the model by ModeloNumero.
            File.WriteAllText(Path.Combine(eus, "ruim.eus"), new string('x', 100));
            Assert.False(AtualizacaoPecas.Criar(eus, new AtualizacaoPecas.PecaNova { Numero = "N1", Modelo = Path.Combine(eus, "ruim.eus"), ModeloNumero = "ruim" }, out erro));
            Assert.Equal("modelo ruim não é arquivo de peça", erro);
            // A missing model file yields an error that starts with the new number.
            Assert.False(AtualizacaoPecas.Criar(eus, new AtualizacaoPecas.PecaNova { Numero = "N2", Modelo = Path.Combine(eus, "nada.eus") }, out erro));
            Assert.StartsWith("N2: ", erro);
            // None of the refused parts leave a file behind.
            Assert.False(File.Exists(Path.Combine(eus, "N1.eus")) || File.Exists(Path.Combine(eus, "N2.eus")));

            // Sem arquivo no grupo não há modelo; nome longo demais não serve.
            List<string> semModelo = new List<string>();
            // V lists only 999, which has no file in the folder, so V has no model. A's second
            // number is 30 characters long.
            List<Grupo> g = Grupo.LerTexto("[V]\n999\n[A]\n0445020150\n" + new string('1', 30));
            Assert.Empty(AtualizacaoPecas.PecasNovas(eus, g, semModelo));
            // Each skipped number is reported with its reason, in group order, and PecasNovas
            // returns no parts.
            Assert.Equal(new[] { "999 (V não tem nenhuma peça na bancada para copiar)", new string('1', 30) + " (nome inválido)" }, semModelo);
        }
    }
}
