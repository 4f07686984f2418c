/*
 * Checks the part-file rules of ArquivoPeca: writing a stage angle with checks and rollback, and
 * bringing stages, flows, speeds and beeps to a group's pattern or the fixed factory one. It also
 * covers copying one part's setting to another, correcting misread part numbers against the files
 * in a folder, and the two-valve M-Lenta limits. Part files come from Comum.Eus in a fresh program
 * folder, and Por patches bytes in them to force failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    public class RegrasPecaTestes
    {
        /// <summary>
        /// Overwrites two bytes at pos with valor in the platform's byte order by reading and
        /// rewriting the whole file.
        /// </summary>
        static void Por(string caminho, int pos, short valor)
        {
            byte[] b = File.ReadAllBytes(caminho);
            BitConverter.GetBytes(valor).CopyTo(b, pos);
            File.WriteAllBytes(caminho, b);
        }

        [Fact]
        public void GravarAnguloRecusaEVoltaAtras()
        {
            string pasta = Comum.Programa(), arq = Comum.Eus(pasta, "0445020150"), copias = Path.Combine(pasta, "copias");
            string erro;
            // The expected old angle must match the file, which holds 2200 for stage 1.
            Assert.False(ArquivoPeca.GravarAngulo(arq, 1, 2100, 2150, copias, out erro));
            Assert.Equal("O ângulo no arquivo é 2200, não 2100. Não gravei.", erro);
            // New angles outside 1000 to 4500 are refused, both 4501 and 999.
            Assert.False(ArquivoPeca.GravarAngulo(arq, 1, 2200, 4501, copias, out erro));
            Assert.False(ArquivoPeca.GravarAngulo(arq, 1, 2200, 999, copias, out erro));
            Assert.Equal("Ângulo fora de 1000 a 4500. Não gravei.", erro);
            // The refusals happen before any backup folder is created.
            Assert.False(Directory.Exists(copias));

            // O ângulo 2 que anda junto não cabe em 16 bits: a releitura não confere e o arquivo volta.
            Por(arq, 330 + 82 + 46, 32700);
            byte[] antes = File.ReadAllBytes(arq);
            // Only the call with the extra true argument fails the reread check, and the file
            // returns byte for byte. The same write without that argument then succeeds and reads
            // back 2300.
            Assert.False(ArquivoPeca.GravarAngulo(arq, 1, 2200, 2300, copias, true, out erro));
            Assert.Equal("A gravação não conferiu. Voltei o arquivo como estava.", erro);
            Assert.Equal(antes, File.ReadAllBytes(arq));
            Assert.True(ArquivoPeca.GravarAngulo(arq, 1, 2200, 2300, copias, out erro));
            Assert.Equal(2300, Comum.Abrir(arq).Angulo[1]);
        }

        [Fact]
        public void CorrigirPadraoPorEstruturaPorNomeEFixo()
        {
            string pasta = Comum.Programa(), copias = Path.Combine(pasta, "copias");
            bool mudou; string erro;
            // Aplicar etapas: três etapas com outros nomes, e o débito do grupo.
            Grupo g = Grupo.LerTexto("[E | aplicar etapas | etapas WARM/MAX POWER/IDLE | nominal 44/-/13]\n0445020150")[0];
            string arq = Comum.Eus(pasta, "0445020150");
            // ForaDoPadrao lists the differences in stage order: each rename, any flow change
            // under the new name, then deletion of the unused fourth stage.
            Assert.Equal("etapa 1 SANGRIA>WARM; WARM débito 45>44; etapa 2 POWER>MAX POWER; etapa 3 TORQUE>IDLE; IDLE débito 55>13; apaga etapa 4 M-LENTA",
                Comum.Abrir(arq).ForaDoPadrao(g));
            Assert.True(ArquivoPeca.CorrigirPadrao(arq, g, copias, out mudou, out erro), erro);
            Assert.True(mudou);
            ArquivoPeca p = Comum.Abrir(arq);
            // The deleted stage is left with an empty name, and NumEtapas drops to 3.
            Assert.Equal(new[] { "WARM", "MAX POWER", "IDLE", "" }, p.Nome);
            Assert.Equal(3, p.NumEtapas);
            Assert.Equal(44.0, p.Nominal[0]);
            // After the correction the part matches the group, so the report is empty.
            Assert.Equal("", p.ForaDoPadrao(g));

            // Etapas nomeadas: só a que tem o nome no arquivo, onde estiver.
            Grupo n = Grupo.LerTexto("[N | etapas TORQUE/SANGRIA | velocidade 650/520 | bip 1100/1100]\n0445020151")[0];
            arq = Comum.Eus(pasta, "0445020151");
            Assert.True(ArquivoPeca.CorrigirPadrao(arq, n, copias, out mudou, out erro), erro);
            p = Comum.Abrir(arq);
            // Speeds and beeps follow the stage names in the file. SANGRIA at index 0 gets 520 and
            // TORQUE at index 2 gets 650, while the other stages keep their values.
            Assert.Equal(new[] { 520, 700, 650, 400 }, p.Rotacao);
            Assert.Equal(new[] { 1100, 1185, 1100, 1185 }, p.Bip);
            Assert.Equal(1190, p.Angulo2[1]);

            // Sem grupo: o padrão fixo de fábrica.
            Assert.True(ArquivoPeca.CorrigirPadrao(arq, null, copias, out mudou, out erro), erro);
            p = Comum.Abrir(arq);
            Assert.Equal(ArquivoPeca.VelocidadePadrao, p.Rotacao);
            Assert.Equal(new[] { 1185, 1185, 1185, 1185 }, p.Bip);
            Assert.Equal(1185, p.Angulo2[1]);
            Assert.True(ArquivoPeca.CorrigirPadrao(arq, null, copias, out mudou, out erro));
            Assert.False(mudou);
            // A backup named after the part and ending in "_etapas.eus" was left in copias.
            Assert.Contains(Directory.GetFiles(copias), f => Path.GetFileName(f).StartsWith("0445020150_") && f.EndsWith("_etapas.eus"));
        }

        [Fact]
        public void CopiarAjusteRecusa()
        {
            string pasta = Comum.Programa(), copias = Path.Combine(pasta, "copias");
            string erro;
            ArquivoPeca origem = Comum.Abrir(Comum.Eus(pasta, "0445020150"));
            // Copying onto the same file is refused.
            Assert.False(ArquivoPeca.CopiarAjuste(origem, Comum.Eus(pasta, "0445020150"), copias, out erro));
            Assert.Equal("É a mesma peça", erro);
            // A target with a different stage count is refused.
            Assert.False(ArquivoPeca.CopiarAjuste(origem, Comum.Eus(pasta, "0445020152"), copias, out erro));
            Assert.Equal("Tem 3 etapas e o modelo tem 4. Não copiei.", erro);
            // Patching the model file after it was opened makes the copy refuse, because the file
            // no longer matches what was read.
            Por(origem.Caminho, 330 + 42, 1810);
            Assert.False(ArquivoPeca.CopiarAjuste(origem, Comum.Eus(pasta, "0445020151"), copias, out erro));
            Assert.Equal("O arquivo do modelo mudou. Abra de novo.", erro);
            // None of the refusals create a backup folder.
            Assert.False(Directory.Exists(copias));
        }

        [Fact]
        public void CorrigirNumeroTrocaDigitoParecidoEDeixaEmpate()
        {
            string eus = Path.Combine(Comum.Programa(), "eus");
            // An 8 read in place of the 0 maps back to 0445020150.
            Assert.Equal("0445020150", ArquivoPeca.CorrigirNumero(eus, "0445820150"));
            Assert.Equal("0445020151", ArquivoPeca.CorrigirNumero(eus, "0445020151"));
            // 9 parece com o 0 da 0445020150 e com o 2 da 0445020152: empate, fica como veio.
            Assert.Equal("0445020159", ArquivoPeca.CorrigirNumero(eus, "0445020159"));
            // 5 e 0 não se confundem.
            Assert.Equal("5445020150", ArquivoPeca.CorrigirNumero(eus, "5445020150"));
        }

        [Fact]
        public void MLentaDeDuasValvulas()
        {
            bool travado, noLimite;
            // Each low request comes back 10 below one of the first two arguments: 1250, 1290 and
            // 1230.
            Assert.Equal(1320, ArquivoPeca.LimitarMLentaDuasValvulas(1300, 1260, 1320, out travado, out noLimite));
            Assert.Equal(1250, ArquivoPeca.LimitarMLentaDuasValvulas(1300, 1260, 1200, out travado, out noLimite));
            Assert.False(travado || noLimite);
            Assert.Equal(1290, ArquivoPeca.LimitarMLentaDuasValvulas(1300, 1210, 1200, out travado, out noLimite));
            Assert.True(travado);
            Assert.Equal(1230, ArquivoPeca.LimitarMLentaDuasValvulas(1240, 1300, 1100, out travado, out noLimite));
            Assert.True(noLimite);

            // At stage 1 the value moves by the full delta. At stage 3, −40 from 1230 stops at
            // 1210, and from 1200 it doesn't move.
            Assert.Equal(2010, ArquivoPeca.Angulo2AoMover(1, 1960, 50));
            Assert.Equal(1170, ArquivoPeca.Angulo2AoMover(1, 1210, -40));
            Assert.Equal(1210, ArquivoPeca.Angulo2AoMover(3, 1230, -40));
            Assert.Equal(1200, ArquivoPeca.Angulo2AoMover(3, 1200, -40));
        }
    }
}
