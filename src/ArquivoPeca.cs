/*
 * Reads and rewrites part files (.eus) in place. Each file is a fixed-layout binary with an "EUS"
 * header and stage blocks of 82 bytes starting at byte 330, each block holding a name and 16-bit
 * fields. Abrir and Interpretar turn the bytes into an ArquivoPeca with arrays for the first four
 * blocks. Every write method follows the same order: read the whole file, check it, save a
 * timestamped backup, write, reread and verify. If the check fails it writes the original bytes
 * back. The ForaDo… methods build "; "-joined difference texts, and the Corrigir… methods use them
 * both to decide whether to write and to verify afterwards. CorrigirPadrao(Grupo) runs three
 * stages in order (structure, standard, deviation), and each stage rereads the file the previous
 * one left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AssistenteCalibracao
{
    // A peça fica num .eus. Cada etapa ocupa 82 bytes a partir da posição 330:
    // nome, rotação, pulso de soltura (Bip/Ângulo) e pulso depois (Bip2/Ângulo2),
    // e débito e desvio.
    public class ArquivoPeca
    {
        /// <summary>
        /// Block n starts at 330 + 82·n, so block 3 starts at 576. Inside a block the code uses
        /// these offsets: the name at 4 (20 bytes), rotation at 36, BIP at 40, angle at 42, BIP 2
        /// at 44, angle 2 at 46, flow at 48 and deviation at 50. Flow and deviation are stored in
        /// tenths.
        /// </summary>
        public const int InicioEtapas = 330;
        public const int TamanhoEtapa = 82;

        /// <summary>
        /// The instance ForaDoPadrao methods reread the file at this path instead of using the
        /// arrays. Modificado holds the file's last write time, or DateTime.MinValue when there is
        /// no path or the lookup throws.
        /// </summary>
        public string Caminho;
        public System.DateTime Modificado;
        /// <summary>
        /// The copied range is 52 bytes, offsets 4 through 55 of each block. Bytes 0–3 and 56–81 of
        /// the destination block stay as they were.
        /// </summary>
        public const int CopiaInicio = 4;   // trecho da etapa que a cópia leva,
        public const int CopiaFim = 56;     // do nome até o fim do desvio
        /// <summary>
        /// Besides serving as the default BIP ceiling, this is also the value for BIP 2 and angle 2
        /// when only one valve is used.
        /// </summary>
        public const int BipPadrao = 1185;  // padrão de fábrica
        /// <summary>
        /// Accepted range for Angulo − Angulo2. Any gap outside 30..45 is replaced by 37 in
        /// Angulo2Padrao.
        /// </summary>
        public const int DiferencaMin = 30;
        public const int DiferencaMax = 45;
        public const int DiferencaMeio = 37;
        /// <summary>
        /// Upper bound for TotalEtapas, for the name search in BlocoDaEtapa, and for the number of
        /// stages ComEstrutura accepts.
        /// </summary>
        public const int MaxBlocos = 9;

        // M-Lenta: a quarta etapa, com piso de BIP 1100, passo de 10 e
        // diferença mínima de 20.
        public const int EtapaMLenta = 3;
        /// <summary>
        /// Added to DistanciaBip, this gives Angulo2MinMLenta, which is 1210 with the default
        /// distance of 110.
        /// </summary>
        public const int PisoBipMLenta = 1100;
        public const int PassoTravadoMLenta = 10;
        public const int DiferencaMinMLenta = 20;
        /// <summary>
        /// This byte is read and written only when the file is exactly 1140 bytes long.
        /// </summary>
        public const int PosicaoValvula = 300;

        /// <summary>
        /// Returns the role 0..3 of the name starting at ini, or -1 if no role matches. Roles are
        /// tried in order 0..3. The trimmed, upper-cased text, built one byte per char, is compared
        /// with NomesLatinos. The raw bytes as lowercase hex are compared with NomesChineses. The
        /// hex is not trimmed, so it matches only when the stored bytes equal a table entry
        /// exactly.
        /// </summary>
        private static int PapelDoNome(byte[] b, int ini)
        {
            // The name ends at the first zero byte, after 20 bytes, or at the end of the array,
            // whichever comes first.
            int n = ini;
            while (n < ini + 20 && n < b.Length && b[n] != 0) n++;
            StringBuilder hex = new StringBuilder(), ascii = new StringBuilder();
            for (int i = ini; i < n; i++) { hex.Append(b[i].ToString("x2")); ascii.Append((char)b[i]); }
            string nome = ascii.ToString().Trim().ToUpperInvariant();
            string nomeHex = hex.ToString();
            for (int papel = 0; papel < 4; papel++)
            {
                foreach (string s in NomesLatinos[papel])
                    if (nome == s) return papel;
                foreach (string h in NomesChineses[papel])
                    if (nomeHex == h) return papel;
            }
            return -1;
        }

        // As quatro etapas estão nos quatro papéis, qualquer que seja o nome.
        public bool EtapasDePadrao
        {
            // NumEtapas must equal the named-block count, be 3 or 4, and each block i must have
            // role i. Example: names SANGRIA, POWER, TORQUE with a blank fourth give 3 and 3, so
            // this is true. If fewer than three names exist, NumEtapas was forced to 4 and no
            // longer equals TotalEtapas, so the result is false.
            get
            {
                if (TotalEtapas != NumEtapas || NumEtapas < 3 || NumEtapas > 4) return false;
                for (int i = 0; i < NumEtapas; i++) if (Papel[i] != i) return false;
                return true;
            }
        }

        public static string CaminhoDaPeca(string pastaEus, string peca)
        {
            return Path.Combine(pastaEus, peca + ".eus");
        }

        // Troca que o operador faz: cinco grupos de dígitos que se confundem.
        private static bool Parecido(char a, char b)
        {
            if (a == b) return true;
            foreach (string g in Parecidos)
                if (g.IndexOf(a) >= 0 && g.IndexOf(b) >= 0) return true;
            return false;
        }

        /// <summary>
        /// A single static cache entry shared by every call: the last query key and the answer
        /// returned for it.
        /// </summary>
        private static string ultimaLida = null, ultimaCorrigida = null;

        // Acha o arquivo da peça quando o número digitado difere um pouco do nome.
        public static string CorrigirNumero(string pastaEus, string peca)
        {
            // A null or empty number is returned unchanged, without touching the folder.
            if (string.IsNullOrEmpty(peca)) return peca;
            try
            {
                // Se o número existe como está, é ele.
                if (File.Exists(CaminhoDaPeca(pastaEus, peca))) return peca;
                // Mesma consulta da última vez, na mesma pasta e sem arquivo criado, apagado ou
                // renomeado nela desde então: devolve o resultado guardado.
                string consulta = pastaEus + "|" + Directory.GetLastWriteTimeUtc(pastaEus).Ticks + "|" + peca;
                // On a cache hit the stored answer is returned, even when that answer was the
                // typed number left uncorrected.
                if (consulta == ultimaLida) return ultimaCorrigida;
                // Both sides drop spaces and are upper-cased invariantly, and only candidates of
                // the same resulting length are compared, position by position.
                string alvo = peca.Replace(" ", "").ToUpperInvariant();
                string melhor = null;
                int achados = 0, melhorCusto = int.MaxValue;
                foreach (string arq in Directory.GetFiles(pastaEus))
                {
                    // Only files with a .eus extension in any letter case are candidates.
                    // Subfolders are not searched.
                    if (!string.Equals(Path.GetExtension(arq), ".eus", StringComparison.OrdinalIgnoreCase)) continue;
                    string nome = Path.GetFileNameWithoutExtension(arq);
                    string cand = nome.Replace(" ", "").ToUpperInvariant();
                    if (cand.Length != alvo.Length) continue;
                    // Dígitos que o operador trocou, e letras e sinais que diferem.
                    int dig = 0, outros = 0;
                    bool ok = true;
                    for (int i = 0; i < cand.Length && ok; i++)
                    {
                        char c = cand[i], a2 = alvo[i];
                        if (c == a2) continue;
                        // Only the candidate's character decides the class. A letter, '-' or '.'
                        // in the file name counts as an "other" difference whatever was typed
                        // there. Any other mismatch counts as a digit swap.
                        if (char.IsLetter(c) || c == '-' || c == '.') { outros++; continue; }
                        dig++;
                        // A third swapped digit, or a swap between digits that share no group,
                        // rules the candidate out.
                        if (dig > 2 || !Parecido(c, a2)) ok = false;
                    }
                    if (!ok || outros > 6) continue;
                    // Um dígito trocado pesa mais que uma letra diferente.
                    int custo = dig * 10 + outros;
                    // achados counts the candidates tied at the lowest cost. A strictly lower cost
                    // resets it to 1.
                    if (custo < melhorCusto) { melhorCusto = custo; melhor = nome; achados = 1; }
                    else if (custo == melhorCusto) achados++;
                }
                ultimaLida = consulta;
                // Only a single best match is returned, as the file name without extension and
                // with its original spacing. With no match or with a tie the typed number comes
                // back unchanged.
                ultimaCorrigida = achados == 1 ? melhor : peca;
                return ultimaCorrigida;
            }
            catch { return peca; }
        }

        /// <summary>
        /// Reads with FileShare.ReadWrite | FileShare.Delete so the file can be open elsewhere at
        /// the same time. Returns null with erro set when the file is missing, unreadable or not in
        /// the expected format.
        /// </summary>
        public static ArquivoPeca Abrir(string caminho, out string erro)
        {
            erro = "";
            byte[] b;
            try
            {
                if (!File.Exists(caminho)) { erro = "Arquivo da peça não encontrado"; return null; }
                using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    b = new byte[fs.Length];
                    int n = 0;
                    while (n < b.Length)
                    {
                        int r = fs.Read(b, n, b.Length - n);
                        // If the stream ends before its reported length, the unread tail of the
                        // buffer keeps its zero bytes.
                        if (r <= 0) break;
                        n += r;
                    }
                }
            }
            catch (Exception ex) { erro = "Não consegui ler o arquivo: " + ex.Message; return null; }

            return Interpretar(b, caminho, out erro);
        }

        // Usada por Abrir e pelas gravações, com os bytes do arquivo em mãos.
        public static ArquivoPeca Interpretar(byte[] b, string caminho, out string erro)
        {
            erro = "";
            // 658 is 330 + 4·82, the smallest size that holds the four blocks read below.
            if (b.Length < 658 || b[0] != 'E' || b[1] != 'U' || b[2] != 'S')
            {
                erro = "Formato de arquivo desconhecido"; return null;
            }

            ArquivoPeca p = new ArquivoPeca();
            p.Caminho = caminho;
            try { p.Modificado = caminho != null ? File.GetLastWriteTime(caminho) : DateTime.MinValue; }
            catch { p.Modificado = DateTime.MinValue; }
            // Files of any other length get -1, which the later valve checks read as "no field".
            p.CodigoValvula = b.Length == 1140 ? b[PosicaoValvula] : -1;
            // The first four blocks are always read, whether they are named or not.
            for (int i = 0; i < 4; i++)
            {
                int o = InicioEtapas + i * TamanhoEtapa;
                p.Nome[i] = LerTexto(b, o + 4, 20);
                p.Papel[i] = PapelDoNome(b, o + 4);
                p.Rotacao[i] = BitConverter.ToInt16(b, o + 36);
                p.Bip[i] = BitConverter.ToInt16(b, o + 40);
                p.Angulo[i] = BitConverter.ToInt16(b, o + 42);
                p.Bip2[i] = BitConverter.ToInt16(b, o + 44);
                p.Angulo2[i] = BitConverter.ToInt16(b, o + 46);
                // Stored in tenths, so a raw 195 becomes 19.5.
                p.Nominal[i] = BitConverter.ToInt16(b, o + 48) / 10.0;
                p.Tolerancia[i] = BitConverter.ToInt16(b, o + 50) / 10.0;
            }
            p.NumEtapas = 0;
            while (p.NumEtapas < 4 && p.Nome[p.NumEtapas].Trim().Length > 0) p.NumEtapas++;
            if (p.NumEtapas < 3) p.NumEtapas = 4;

            // O arquivo guarda até 9 blocos no total; os que sobram ficam sem nome.
            p.TotalEtapas = 0;
            // Counts consecutive named blocks, up to 9, while the whole block fits in the file.
            // EtapasDePadrao compares this count with NumEtapas.
            while (p.TotalEtapas < MaxBlocos && InicioEtapas + (p.TotalEtapas + 1) * TamanhoEtapa <= b.Length
                && NomeDoBloco(b, p.TotalEtapas).Trim().Length > 0) p.TotalEtapas++;
            return p;
        }

        /// <summary>
        /// Same as the full overload, but angle 2 is left untouched.
        /// </summary>
        public static bool GravarAngulo(string caminho, int etapa, int anguloEsperado, int anguloNovo, string pastaBackup, out string erro)
        {
            return GravarAngulo(caminho, etapa, anguloEsperado, anguloNovo, pastaBackup, false, out erro);
        }

        // Com moverAngulo2, o ângulo 2 anda junto os mesmos graus.
        public static bool GravarAngulo(string caminho, int etapa, int anguloEsperado, int anguloNovo, string pastaBackup, bool moverAngulo2, out string erro)
        {
            erro = "";
            try
            {
                // Works from the bytes on disk now, not from an earlier ArquivoPeca, so the
                // expected-angle check sees the current file.
                byte[] original = File.ReadAllBytes(caminho);
                string msg;
                ArquivoPeca p = Interpretar(original, caminho, out msg);
                if (p == null) { erro = msg; return false; }
                // Only the four blocks kept in the arrays can be written here.
                if (etapa < 0 || etapa > 3) { erro = "Etapa inválida"; return false; }
                // Trava contra escrever em cima de uma alteração que não olhamos.
                if (p.Angulo[etapa] != anguloEsperado)
                {
                    erro = "O ângulo no arquivo é " + p.Angulo[etapa] + ", não " + anguloEsperado + ". Não gravei.";
                    return false;
                }
                // The same 1000..4500 range that CopiarAjuste, CorrigirPadrao and the safety check
                // apply to angles.
                if (anguloNovo < 1000 || anguloNovo > 4500)
                {
                    erro = "Ângulo fora de 1000 a 4500. Não gravei."; return false;
                }

                Directory.CreateDirectory(pastaBackup);
                // The backup name is the part name plus the local time to the second, so two saves
                // in the same second produce the same backup name.
                string backup = Path.Combine(pastaBackup, Path.GetFileNameWithoutExtension(caminho) + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".eus");
                File.WriteAllBytes(backup, original);

                // Angle 2 sits 4 bytes after the angle, at block offset 46.
                int posAngulo = InicioEtapas + etapa * TamanhoEtapa + 42;
                // Worked before writing, from the angle 2 on disk and the change of the main
                // angle. Example in M-Lenta: angle 2000→1950 is a delta of −50, so angle 2 goes
                // 1230→1180. That is below 1210, so it becomes min(1230, 1210) = 1210.
                int anguloMovidoJunto = Angulo2AoMover(etapa, p.Angulo2[etapa], anguloNovo - anguloEsperado);
                // FileMode.Open without truncation, so only the 2 or 4 targeted bytes change. The
                // value is cast to short before being written.
                using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Seek(posAngulo, SeekOrigin.Begin);
                    fs.Write(BitConverter.GetBytes((short)anguloNovo), 0, 2);
                    if (moverAngulo2)
                    {
                        fs.Seek(posAngulo + 4, SeekOrigin.Begin);
                        fs.Write(BitConverter.GetBytes((short)anguloMovidoJunto), 0, 2);
                    }
                }

                // Conferir relendo: a máquina precisa abrir o mesmo valor.
                byte[] depois = File.ReadAllBytes(caminho);
                ArquivoPeca p2 = Interpretar(depois, caminho, out msg);
                // The verification rereads the file through Interpretar and checks the angle, plus
                // angle 2 when it was moved.
                if (p2 == null || p2.Angulo[etapa] != anguloNovo
                    || (moverAngulo2 && p2.Angulo2[etapa] != anguloMovidoJunto))
                {
                    File.WriteAllBytes(caminho, original);
                    erro = "A gravação não conferiu. Voltei o arquivo como estava.";
                    return false;
                }
                return true;
            }
            catch (Exception ex) { erro = "Não consegui gravar: " + ex.Message; return false; }
        }

        // Mesmo número de etapas, e a mesma rotação e o mesmo débito por etapa.
        public static bool MesmoPlano(ArquivoPeca a, ArquivoPeca b)
        {
            // Only the first NumEtapas stages of a are compared. A flow difference up to 0.05
            // counts as equal, which is less than one stored tenth.
            if (a.NumEtapas != b.NumEtapas) return false;
            for (int i = 0; i < a.NumEtapas; i++)
            {
                if (a.Rotacao[i] != b.Rotacao[i]) return false;
                if (Math.Abs(a.Nominal[i] - b.Nominal[i]) > 0.05) return false;
            }
            return true;
        }

        // Copia o ajuste de uma peça para outra: as posições 4..55 de cada etapa.
        // O resto do arquivo fica como está. Recusa se o número de etapas difere.
        public static bool CopiarAjuste(ArquivoPeca origem, string destino, string pastaBackup, out string erro)
        {
            erro = "";
            try
            {
                // The in-memory angles of the source are checked first, then the paths, compared
                // as full paths ignoring case, so a part cannot be copied onto itself.
                for (int e = 0; e < origem.NumEtapas; e++)
                    if (origem.Angulo[e] < 1000 || origem.Angulo[e] > 4500) { erro = "Ângulo da origem fora de 1000 a 4500"; return false; }
                if (string.Equals(Path.GetFullPath(origem.Caminho), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
                { erro = "É a mesma peça"; return false; }

                byte[] bOrigem = File.ReadAllBytes(origem.Caminho);
                byte[] bDestino = File.ReadAllBytes(destino);
                string msg;
                ArquivoPeca pO = Interpretar(bOrigem, origem.Caminho, out msg);
                if (pO == null) { erro = "Modelo: " + msg; return false; }
                // If any source angle on disk differs from the loaded one, the copy is refused, so
                // the source is not used after it changed.
                for (int e = 0; e < pO.NumEtapas; e++)
                    if (pO.Angulo[e] != origem.Angulo[e]) { erro = "O arquivo do modelo mudou. Abra de novo."; return false; }
                ArquivoPeca pD = Interpretar(bDestino, destino, out msg);
                if (pD == null) { erro = msg; return false; }
                if (pD.NumEtapas != pO.NumEtapas)
                {
                    erro = "Tem " + pD.NumEtapas + " etapas e o modelo tem " + pO.NumEtapas + ". Não copiei.";
                    return false;
                }
                int numEtapas = pO.NumEtapas;

                Directory.CreateDirectory(pastaBackup);
                string nomeDestino = Path.GetFileNameWithoutExtension(destino).Trim();
                // Only the destination is backed up, since the source is only read.
                File.WriteAllBytes(Path.Combine(pastaBackup, nomeDestino + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".eus"), bDestino);

                using (FileStream fs = new FileStream(destino, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    for (int e = 0; e < numEtapas; e++)
                    {
                        int o = InicioEtapas + e * TamanhoEtapa + CopiaInicio;
                        fs.Seek(o, SeekOrigin.Begin);
                        // The same offsets are copied from the source bytes. The highest byte
                        // touched, for block 3, is 330 + 246 + 56 = 632, which is inside the 658
                        // bytes Interpretar guarantees.
                        fs.Write(bOrigem, o, CopiaFim - CopiaInicio);
                    }
                }

                // Confere relendo: o trecho copiado precisa bater com o modelo.
                byte[] bDep = File.ReadAllBytes(destino);
                // Besides the copied ranges, the file length must be unchanged. Any mismatch
                // writes the whole original destination back.
                bool ok = bDep.Length == bDestino.Length;
                for (int e = 0; ok && e < numEtapas; e++)
                {
                    int o = InicioEtapas + e * TamanhoEtapa + CopiaInicio;
                    for (int k = o; ok && k < o + (CopiaFim - CopiaInicio); k++) ok = bDep[k] == bOrigem[k];
                }
                if (!ok)
                {
                    File.WriteAllBytes(destino, bDestino);
                    erro = "A gravação não conferiu. Voltei o arquivo como estava.";
                    return false;
                }
                return true;
            }
            catch (Exception ex) { erro = ex.Message; return false; }
        }

        // O BIP padrão: no máximo o teto (1185), e ao menos DistanciaBip abaixo do ângulo.
        public int BipPadraoDe(int etapa) { return BipPadraoDe(etapa, BipPadrao); }
        /// <summary>
        /// Returns min(teto, Angulo − DistanciaBip). For example, angle 1250 gives min(1185, 1140)
        /// = 1140, and angle 2000 gives 1185.
        /// </summary>
        public int BipPadraoDe(int etapa, int teto) { return Math.Min(teto, Angulo[etapa] - DistanciaBip); }

        // Nome do bloco n como está no arquivo.
        public static string NomeDoBloco(byte[] b, int bloco)
        {
            // Returns "" when the 20-byte name field does not fit in the file. The text is decoded
            // with Encoding.Default up to the first zero and trimmed.
            int o = InicioEtapas + bloco * TamanhoEtapa + 4;
            if (o + 20 > b.Length) return "";
            int n = 0;
            while (n < 20 && b[o + n] != 0) n++;
            return Encoding.Default.GetString(b, o, n).Trim();
        }

        /// <summary>
        /// Looks for the first of up to nine blocks whose name matches, ignoring case, and stops at
        /// the first block that does not fit. Returns -1 if none matches. With duplicate names the
        /// first one wins.
        /// </summary>
        private static int BlocoDaEtapa(byte[] b, string nome)
        {
            for (int i = 0; i < MaxBlocos; i++)
            {
                if (InicioEtapas + (i + 1) * TamanhoEtapa > b.Length) break;
                if (string.Equals(NomeDoBloco(b, i), nome, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Position, current raw value, target value and a readable label for one 16-bit change.
        /// </summary>
        private struct MudancaNomeada
        {
            public int Pos;          // posição no arquivo
            public int Atual;        // valor atual
            public int Certo;        // valor que o grupo pede
            public string Texto;     // nome da etapa + o que mudou
        }

        // O que o grupo pede, etapa por etapa por nome: velocidade, BIP e débito.
        private static List<MudancaNomeada> MudancasNomeadas(byte[] b, Grupo g)
        {
            // Group values of zero or less, or missing, leave that field alone. Stage names not
            // found in the file are skipped.
            List<MudancaNomeada> m = new List<MudancaNomeada>();
            CultureInfo ci = CultureInfo.InvariantCulture;
            for (int e = 0; e < g.Etapas.Length; e++)
            {
                int bloco = BlocoDaEtapa(b, g.Etapas[e]);
                if (bloco < 0) continue;
                int pos = InicioEtapas + bloco * TamanhoEtapa;
                string nome = g.Etapas[e];

                int vel = ValorDoGrupo(g.Velocidade, e, 0);
                int velAtual = BitConverter.ToInt16(b, pos + 36);
                if (vel > 0 && velAtual != vel)
                    m.Add(new MudancaNomeada { Pos = pos + 36, Atual = velAtual, Certo = vel, Texto = nome + " velocidade " + velAtual + ">" + vel });

                int bip = ValorDoGrupo(g.Bip, e, 0);
                if (bip > 0)
                {
                    // O BIP precisa ficar à distância do bloco do seu ângulo:
                    // o que não cabe fica no teto.
                    int angulo = BitConverter.ToInt16(b, pos + 42);
                    // When the angle is 1000 or more, the group BIP is capped at angle − 110. For
                    // example, group 1185 with angle 1250 gives 1140. Below 1000 the group value
                    // is used as is.
                    int bipCerto = angulo >= 1000 ? Math.Min(bip, angulo - DistanciaBip) : bip;
                    int bipAtual = BitConverter.ToInt16(b, pos + 40);
                    if (bipAtual != bipCerto)
                        m.Add(new MudancaNomeada { Pos = pos + 40, Atual = bipAtual, Certo = bipCerto, Texto = nome + " BIP " + bipAtual + ">" + bipCerto });
                }

                int nom = ValorDoGrupo(g.Nominal, e, 0);
                if (nom > 0)
                {
                    int atual = BitConverter.ToInt16(b, pos + 48);
                    // A máquina grava o débito em décimos: 195, 185.
                    if (atual != nom * 10 && SegueOGrupo(atual / 10.0, nom, g.NominaisAntes, e))
                        m.Add(new MudancaNomeada { Pos = pos + 48, Atual = atual, Certo = nom * 10, Texto = nome + " débito " + (atual / 10.0).ToString("0.#", ci) + ">" + nom });
                }
            }
            return m;
        }

        // O que sai do padrão do grupo: número da válvula e as mudanças por etapa.
        private static string ForaDoPadraoNomeado(byte[] b, Grupo g)
        {
            StringBuilder sb = new StringBuilder();
            // CodigoValvulas maps the group's 2 to byte 2 and 1 to byte 0. The message shows 2
            // when the byte is 2 and 1 otherwise.
            int cod = CodigoValvulas(g.DuasValvulas ? 2 : 1);
            if (b.Length == 1140 && b[PosicaoValvula] != cod)
                sb.Append("número da válvula ").Append(b[PosicaoValvula] == 2 ? 2 : 1).Append(">").Append(g.DuasValvulas ? 2 : 1).Append("; ");
            foreach (MudancaNomeada m in MudancasNomeadas(b, g))
                sb.Append(m.Texto).Append("; ");
            // An empty result means the file already matches the group.
            return sb.ToString().TrimEnd(' ', ';');
        }

        /// <summary>
        /// Only the three header bytes are checked here, not the minimum length that Interpretar
        /// requires.
        /// </summary>
        private static bool CorrigirNomeado(string caminho, Grupo g, string pastaBackup, out bool mudou, out string erro)
        {
            mudou = false; erro = "";
            try
            {
                byte[] b = File.ReadAllBytes(caminho);
                if (b.Length < 3 || b[0] != 'E' || b[1] != 'U' || b[2] != 'S')
                { erro = "Formato de arquivo desconhecido"; return false; }
                // Nothing to change returns true with mudou false, and no backup is written.
                if (ForaDoPadraoNomeado(b, g).Length == 0) return true;

                Directory.CreateDirectory(pastaBackup);
                File.WriteAllBytes(Path.Combine(pastaBackup, Path.GetFileNameWithoutExtension(caminho).Trim() + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_padrao.eus"), b);
                using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    // The changes are computed again from the same original bytes used in the
                    // check above.
                    foreach (MudancaNomeada m in MudancasNomeadas(b, g))
                        Escrever(fs, m.Pos, m.Certo);
                    // On 1140-byte files the valve byte is rewritten even when it already matches.
                    if (b.Length == 1140)
                    {
                        fs.Seek(PosicaoValvula, SeekOrigin.Begin);
                        fs.WriteByte((byte)CodigoValvulas(g.DuasValvulas ? 2 : 1));
                    }
                }
                // Verification recomputes the differences on the reread file and writes the
                // original back if any remain.
                if (ForaDoPadraoNomeado(File.ReadAllBytes(caminho), g).Length > 0)
                {
                    File.WriteAllBytes(caminho, b);
                    erro = "A correção do padrão não conferiu. Voltei o arquivo como estava.";
                    return false;
                }
                mudou = true;
                return true;
            }
            catch (Exception ex) { erro = "Não consegui corrigir o padrão: " + ex.Message; return false; }
        }

        private static int ValorDoGrupo(int[] doGrupo, int etapa, int padrao)
        {
            // A null array, an index past its end, or a value of zero or less yields padrao.
            return doGrupo == null || etapa >= doGrupo.Length || doGrupo[etapa] <= 0 ? padrao : doGrupo[etapa];
        }

        // As etapas da peça na ordem em que o grupo as quer: Etapas se houver.
        public static string[] NomesDaEstrutura(Grupo g)
        {
            // The factory list applies when the group has no stage names of its own.
            return g.Etapas ?? NomesBancada;
        }

        /// <summary>
        /// Each byte becomes a char with the same code, as in PapelDoNome, not through
        /// Encoding.Default.
        /// </summary>
        private static string NomeLatino(byte[] b, int ini)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = ini; i < ini + 20 && i < b.Length && b[i] != 0; i++)
                sb.Append((char)b[i]);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Same count as TotalEtapas in Interpretar, but taken straight from raw bytes.
        /// </summary>
        private static int TotalDeEtapas(byte[] b)
        {
            int n = 0;
            while (n < MaxBlocos && InicioEtapas + (n + 1) * TamanhoEtapa <= b.Length && NomeDoBloco(b, n).Trim().Length > 0) n++;
            return n;
        }

        // Faz o arquivo trazer as mesmas etapas, na mesma ordem, que o grupo
        // quer, com o débito e o desvio do grupo em cada uma.
        // Devolve o que mudou, ou null se o arquivo já está do jeito certo.
        public static byte[] ComEstrutura(byte[] b, Grupo g, List<string> oque)
        {
            // Null has two meanings: nothing to do, or preconditions not met. The preconditions
            // are g.Estrutura set, 1..9 names, a file of at least 330 + 9·82 = 1068 bytes, the
            // "EUS" header, and at least one named block.
            if (g == null || !g.Estrutura) return null;
            string[] certo = NomesDaEstrutura(g);
            if (certo.Length < 1 || certo.Length > MaxBlocos || b.Length < InicioEtapas + MaxBlocos * TamanhoEtapa) return null;
            if (b[0] != 'E' || b[1] != 'U' || b[2] != 'S') return null;
            int atual = TotalDeEtapas(b);
            if (atual == 0) return null;

            // Changes go into a clone, so the caller's array is unchanged. Descriptions are
            // appended to oque.
            byte[] n = (byte[])b.Clone();
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Nome, débito e desvio do grupo, por etapa. Débito e desvio vão em décimos.
            for (int i = 0; i < certo.Length; i++)
            {
                int pos = InicioEtapas + i * TamanhoEtapa;
                string nomeCerto = certo[i].Trim();
                if (i >= atual)
                {
                    // Etapa que falta: copia a anterior e troca o nome.
                    Array.Copy(n, pos - TamanhoEtapa, n, pos, TamanhoEtapa);
                    for (int k = 0; k < 4; k++) n[pos + k] = 0;
                    EscreverNome(n, pos + 4, nomeCerto);
                    oque.Add("nova etapa " + nomeCerto);
                }
                else
                {
                    string nomeAtual = NomeLatino(n, pos + 4);
                    // Names are compared ignoring case. The old name appears in the text only when
                    // it is printable ASCII.
                    if (!string.Equals(nomeAtual, nomeCerto, StringComparison.OrdinalIgnoreCase))
                    {
                        EscreverNome(n, pos + 4, nomeCerto);
                        oque.Add("etapa " + (i + 1) + " " + (IsAscii(nomeAtual) ? nomeAtual : "(nome de fábrica)") + ">" + nomeCerto);
                    }
                }
                int nominalCerto = ValorDoGrupo(g.Nominal, i, 0);
                int nominalAtual = BitConverter.ToInt16(n, pos + 48);
                if (nominalCerto > 0 && nominalAtual != nominalCerto * 10)
                {
                    // Flow and deviation from the group are written in tenths. A group value of
                    // zero or less leaves the field as it is.
                    PorInt16(n, pos + 48, nominalCerto * 10);
                    oque.Add(nomeCerto + " débito " + (nominalAtual / 10.0).ToString("0.#", ci) + ">" + nominalCerto);
                }
                int desvioCerto = ValorDoGrupo(g.Desvio, i, 0);
                int desvioAtual = BitConverter.ToInt16(n, pos + 50);
                if (desvioCerto > 0 && desvioAtual != desvioCerto * 10)
                {
                    PorInt16(n, pos + 50, desvioCerto * 10);
                    oque.Add(nomeCerto + " desvio " + (desvioAtual / 10.0).ToString("0.#", ci) + ">" + desvioCerto);
                }
            }
            // Etapa que sobra: o bloco dela é zerado.
            for (int i = certo.Length; i < atual; i++)
            {
                int pos = InicioEtapas + i * TamanhoEtapa;
                string nome = NomeLatino(n, pos + 4);
                for (int k = 0; k < TamanhoEtapa; k++) n[pos + k] = 0;
                oque.Add("apaga etapa " + (i + 1) + (IsAscii(nome) ? " " + nome : ""));
            }
            // The check counts every entry in oque, including any the caller put there before the
            // call. The callers shown pass an empty list.
            return oque.Count > 0 ? n : null;
        }

        private static bool IsAscii(string s)
        {
            // True only for a non-empty string of printable ASCII, character codes 32 through 126.
            foreach (char c in s) if (c < ' ' || c > '~') return false;
            return s.Length > 0;
        }

        // Grava o nome em ASCII, no máximo 19 caracteres, com zeros no resto dos 20.
        private static void EscreverNome(byte[] r, int ini, string nome)
        {
            // The whole 20-byte field is zeroed first. With at most 19 bytes copied, at least one
            // zero always ends the name. Non-ASCII characters come out as '?' from Encoding.ASCII.
            for (int i = 0; i < 20; i++) r[ini + i] = 0;
            byte[] e = Encoding.ASCII.GetBytes(nome);
            Array.Copy(e, 0, r, ini, Math.Min(e.Length, 19));
        }

        private static void PorInt16(byte[] r, int pos, int v)
        {
            // Low byte first. Values outside 16 bits keep only their low 16 bits.
            r[pos] = (byte)(v & 0xFF);
            r[pos + 1] = (byte)((v >> 8) & 0xFF);
        }

        private static bool GravarEstrutura(string caminho, Grupo g, string pastaBackup, out bool mudou, out string erro)
        {
            mudou = false; erro = "";
            try
            {
                byte[] original = File.ReadAllBytes(caminho);
                List<string> oque = new List<string>();
                byte[] novo = ComEstrutura(original, g, oque);
                // Null from ComEstrutura means nothing to change, so this returns true with mudou
                // false and writes no backup.
                if (novo == null) return true;

                Directory.CreateDirectory(pastaBackup);
                File.WriteAllBytes(Path.Combine(pastaBackup, Path.GetFileNameWithoutExtension(caminho).Trim() + "_" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_etapas.eus"), original);
                // The whole file is rewritten. The check afterwards expects ComEstrutura to find
                // nothing more to change.
                File.WriteAllBytes(caminho, novo);
                if (ComEstrutura(File.ReadAllBytes(caminho), g, new List<string>()) != null)
                {
                    File.WriteAllBytes(caminho, original);
                    erro = "A troca das etapas não conferiu. Voltei o arquivo como estava.";
                    return false;
                }
                mudou = true;
                return true;
            }
            catch (System.Exception ex) { erro = "Não consegui trocar as etapas: " + ex.Message; return false; }
        }

        // A etapa do grupo, no arquivo de hoje. Com estrutura conhecida, pelo
        // nome; sem ela, no jogo de quatro: sangria, potência, torque, marcha lenta.
        private static int BlocoDoGrupo(byte[] b, Grupo g, int k)
        {
            // With stage names, the block is found by name. Without them, the index is used only
            // when 3 or 4 blocks are named and each block e has role e, that is SANGRIA, POWER,
            // TORQUE, M-LENTA in order.
            if (g.Etapas != null)
                return k < g.Etapas.Length ? BlocoDaEtapa(b, g.Etapas[k]) : -1;
            int tot = TotalDeEtapas(b);
            if (tot < 3 || tot > 4 || k >= tot) return -1;
            for (int e = 0; e < tot; e++) if (PapelDoNome(b, InicioEtapas + e * TamanhoEtapa + 4) != e) return -1;
            return k;
        }

        // O desvio de cada etapa, em décimos. Só a partir do que já vale nas
        // peças abertas; a estrutura (etapas) o GravarEstrutura é quem acerta.
        public static byte[] ComDesvio(byte[] b, Grupo g, List<string> oque)
        {
            // Deviation here applies only when the group has no structure, since ComEstrutura
            // already writes deviation. The file must hold at least the first block.
            if (g == null || g.Desvio == null || g.Estrutura || b.Length < InicioEtapas + TamanhoEtapa) return null;
            byte[] n = (byte[])b.Clone();
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Without stage names, four role-ordered stages are assumed.
            int total = g.Etapas != null ? g.Etapas.Length : 4;
            for (int i = 0; i < total; i++)
            {
                int desvioCerto = ValorDoGrupo(g.Desvio, i, 0);
                if (desvioCerto <= 0) continue;
                int bloco = BlocoDoGrupo(n, g, i);
                // Skipped when the block cannot be located or does not fit entirely in the file.
                if (bloco < 0 || InicioEtapas + (bloco + 1) * TamanhoEtapa > n.Length) continue;
                int pos = InicioEtapas + bloco * TamanhoEtapa + 50;
                int atual = BitConverter.ToInt16(n, pos);
                if (atual == desvioCerto * 10) continue;
                PorInt16(n, pos, desvioCerto * 10);
                string nome = NomeLatino(n, InicioEtapas + bloco * TamanhoEtapa + 4);
                // The label is the block's name when it is printable ASCII, otherwise "etapa" plus
                // the 1-based block number.
                oque.Add((IsAscii(nome) ? nome : "etapa " + (bloco + 1)) + " desvio " + (atual / 10.0).ToString("0.#", ci) + ">" + desvioCerto);
            }
            return oque.Count > 0 ? n : null;
        }

        private static bool GravarDesvio(string caminho, Grupo g, string pastaBackup, out bool mudou, out string erro)
        {
            mudou = false; erro = "";
            try
            {
                byte[] original = File.ReadAllBytes(caminho);
                byte[] novo = ComDesvio(original, g, new List<string>());
                // Same pattern as GravarEstrutura, with its own backup suffix and its own check by
                // rerunning ComDesvio.
                if (novo == null) return true;

                Directory.CreateDirectory(pastaBackup);
                File.WriteAllBytes(Path.Combine(pastaBackup, Path.GetFileNameWithoutExtension(caminho).Trim() + "_" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_desvio.eus"), original);
                File.WriteAllBytes(caminho, novo);
                if (ComDesvio(File.ReadAllBytes(caminho), g, new List<string>()) != null)
                {
                    File.WriteAllBytes(caminho, original);
                    erro = "O desvio não conferiu. Voltei o arquivo como estava.";
                    return false;
                }
                mudou = true;
                return true;
            }
            catch (System.Exception ex) { erro = "Não consegui gravar o desvio: " + ex.Message; return false; }
        }

        public string ForaDoPadrao(Grupo g)
        {
            // The deviation differences are added after the others, and only when the group has
            // deviation values and no structure. A read failure drops that part silently.
            string fora = ForaDoPadraoSemDesvio(g);
            if (g == null || g.Desvio == null || g.Estrutura) return fora;
            try
            {
                List<string> o = new List<string>();
                if (ComDesvio(File.ReadAllBytes(Caminho), g, o) != null)
                    return (fora == "" ? "" : fora + "; ") + string.Join("; ", o.ToArray());
            }
            catch { }
            return fora;
        }

        private string ForaDoPadraoSemDesvio(Grupo g)
        {
            // While the structure differs, only the structure differences are reported. When it
            // matches (null), the method falls through to the named or standard check.
            if (g != null && g.Estrutura)
            {
                try
                {
                    List<string> oque = new List<string>();
                    if (ComEstrutura(File.ReadAllBytes(Caminho), g, oque) != null)
                        return string.Join("; ", oque.ToArray());
                }
                catch { return ""; }
            }
            if (g != null && g.Etapas != null)
            {
                try { return ForaDoPadraoNomeado(File.ReadAllBytes(Caminho), g); }
                catch { return ""; }
            }
            // The standard check runs only on files whose blocks are in role order. With no group,
            // valve count 0 maps to -1, so the valve byte is not checked.
            return EtapasDePadrao ? (g != null ? ForaDoPadrao(g.DuasValvulas, g.Nominal, g.DuasValvulas ? 2 : 1, g.Velocidade, g.Bip, g.NominaisAntes) : ForaDoPadrao(false, null, 0, null, null, null)) : "";
        }

        // Manda é o grupo. Primeiro acerta a estrutura (etapas), depois o padrão
        // dentro do que ficou, e por fim o desvio.
        public static bool CorrigirPadrao(string caminho, Grupo g, string pastaBackup, out bool mudou, out string erro)
        {
            // Order: structure, then standard, then deviation, each stage working on the file the
            // previous one wrote. A structure failure stops the run with mudou false. A later
            // failure still reports earlier changes in mudou.
            bool mudouEstrutura = false;
            if (g != null && g.Estrutura)
            {
                if (!GravarEstrutura(caminho, g, pastaBackup, out mudouEstrutura, out erro)) { mudou = false; return false; }
            }
            bool mudouPadrao;
            bool r = CorrigirPadraoDoGrupo(caminho, g, pastaBackup, out mudouPadrao, out erro);
            mudou = mudouPadrao || mudouEstrutura;
            if (!r) return false;
            bool mudouDesvio; string erroDesvio;
            if (!GravarDesvio(caminho, g, pastaBackup, out mudouDesvio, out erroDesvio)) { erro = erroDesvio; return false; }
            mudou = mudou || mudouDesvio;
            return true;
        }

        private static bool CorrigirPadraoDoGrupo(string caminho, Grupo g, string pastaBackup, out bool mudou, out string erro)
        {
            // Groups with stage names go to the name-based correction. Otherwise a file that
            // parses but is not in role order is left alone and counts as success.
            if (g != null && g.Etapas != null)
                return CorrigirNomeado(caminho, g, pastaBackup, out mudou, out erro);
            string e;
            ArquivoPeca p = Abrir(caminho, out e);
            if (p != null && !p.EtapasDePadrao) { mudou = false; erro = ""; return true; }
            // If Abrir failed (p null), the call still proceeds, and this overload's own
            // Interpretar reports the error.
            return g != null
                ? CorrigirPadrao(caminho, g.DuasValvulas, g.Nominal, g.DuasValvulas ? 2 : 1, g.Velocidade, g.Bip, g.NominaisAntes, pastaBackup, out mudou, out erro)
                : CorrigirPadrao(caminho, false, null, 0, null, null, pastaBackup, out mudou, out erro);
        }

        public int Bip2PadraoDe(int etapa, bool duasValvulas)
        {
            // Muda junto com o ângulo 2 (a distância do bloco é a mesma): usa o
            // valor que o ângulo 2 vai valer, para não violar a diferença.
            return duasValvulas ? Math.Min(BipPadrao, Angulo2Padrao(etapa, true) - DistanciaBip) : BipPadrao;
        }

        public int Angulo2Padrao(int etapa, bool duasValvulas)
        {
            // Com uma válvula o pulso 2 está desligado e a máquina quer 1185 igual ao BIP.
            if (!duasValvulas) return BipPadrao;
            // Example: angle 1300 with angle 2 1250 is a gap of 50, outside 30..45, so the gap
            // becomes 37 and the result is 1263.
            int dif = Angulo[etapa] - Angulo2[etapa];
            if (dif < DiferencaMin || dif > DiferencaMax) dif = DiferencaMeio;
            int resultado = Angulo[etapa] - dif;

            // M-Lenta: o ângulo 2 não fica abaixo do seu mínimo.
            if (etapa == EtapaMLenta && resultado < Angulo2MinMLenta)
                resultado = Math.Min(Angulo2MinMLenta, Angulo[etapa]);

            return resultado;
        }

        // Ângulo 2 mínimo na M-Lenta: piso do BIP mais a distância do bloco.
        public static int Angulo2MinMLenta { get { return PisoBipMLenta + DistanciaBip; } }

        // Quando o ângulo de uma etapa anda, o ângulo 2 anda junto; na M-Lenta
        // não desce abaixo de Angulo2MinMLenta.
        public static int Angulo2AoMover(int etapa, int angulo2, int delta)
        {
            // Outside M-Lenta this is a plain add. In M-Lenta, a result below the minimum becomes
            // min(angulo2, 1210), so an angle 2 already under the minimum stays where it is.
            // Example: 1200 with delta −20 gives 1180, which becomes 1200.
            int novo = angulo2 + delta;
            if (etapa == EtapaMLenta && novo < Angulo2MinMLenta)
                novo = Math.Min(angulo2, Angulo2MinMLenta);
            return novo;
        }

        // Limita a descida na M-Lenta com duas válvulas:
        //   piso = min(ângulo2, Angulo2MinMLenta) + 20
        //   descida máxima = ângulo2 - Angulo2MinMLenta, ou um passo de 10 sem folga.
        public static int LimitarMLentaDuasValvulas(int atual, int angulo2, int novo, out bool travado, out bool noLimite)
        {
            travado = false; noLimite = false;
            // Raising, or keeping the same value, passes through unchanged with both flags false.
            if (novo >= atual) return novo;
            // Example: atual 1300, angulo2 1240, novo 1200. The slack is 30, so the output is
            // max(1200, 1270) = 1270, and the floor is 1210 + 20 = 1230. With angulo2 1210 and
            // atual 1235 there is no slack: a 10 step gives 1225, which is under 1230, so the
            // result is 1230 with noLimite set.
            int piso = Math.Min(angulo2, Angulo2MinMLenta) + DiferencaMinMLenta;
            int folga = angulo2 - Angulo2MinMLenta;
            int saida;
            if (folga > 0)
                saida = Math.Max(novo, atual - folga);
            else
            {
                saida = Math.Max(novo, atual - PassoTravadoMLenta);
                travado = true;
            }
            if (saida < piso) { saida = Math.Min(atual, piso); noLimite = true; }
            return saida;
        }

        public string ForaDoPadrao(bool duasValvulas, int[] nominalGrupo = null, int valvulasGrupo = 0, int[] velocidadeGrupo = null, int[] bipGrupo = null, List<int[]> nominaisAntes = null)
        {
            StringBuilder sb = new StringBuilder();
            // The valve is compared only when the group asks for 1 or 2 and the file has the
            // field. The message shows the group's count.
            int cod = CodigoValvulas(valvulasGrupo);
            if (cod >= 0 && CodigoValvula >= 0 && CodigoValvula != cod)
                sb.Append("número da válvula ").Append(CodigoValvula == 2 ? 2 : 1).Append(">").Append(valvulasGrupo).Append("; ");

            for (int i = 0; i < NumEtapas; i++)
            {
                int nom = NominalDoGrupo(nominalGrupo, i);
                // O débito segue o grupo, seja o ativo ou um dos anteriores.
                if (nom > 0 && Math.Abs(Nominal[i] - nom) > 0.05 && SegueOGrupo(Nominal[i], nom, nominaisAntes, i))
                    sb.Append(Nome[i]).Append(" débito ").Append(Nominal[i].ToString("0.#", CultureInfo.InvariantCulture)).Append(">").Append(nom).Append("; ");

                // Without a group value, the factory rotation of stage i is used, which covers
                // indexes 0..3.
                int velCerto = ValorDoGrupo(velocidadeGrupo, i, VelocidadePadrao[i]);
                if (Rotacao[i] != velCerto)
                    sb.Append(Nome[i]).Append(" velocidade ").Append(Rotacao[i]).Append(">").Append(velCerto).Append("; ");

                // O BIP de cada etapa vem do teto do grupo; sem bipGrupo vale 1185.
                int bipCerto = BipPadraoDe(i, ValorDoGrupo(bipGrupo, i, BipPadrao));
                if (Bip[i] != bipCerto)
                    sb.Append(Nome[i]).Append(" BIP ").Append(Bip[i]).Append(">").Append(bipCerto).Append("; ");

                // BIP 2 and angle 2 are checked using the file's current angles.
                int bip2Certo = Bip2PadraoDe(i, duasValvulas);
                if (Bip2[i] != bip2Certo)
                    sb.Append(Nome[i]).Append(" BIP 2 ").Append(Bip2[i]).Append(">").Append(bip2Certo).Append("; ");

                int a2 = Angulo2Padrao(i, duasValvulas);
                if (Angulo2[i] != a2)
                    sb.Append(Nome[i]).Append(" ângulo 2 ").Append(Angulo2[i]).Append(">").Append(a2).Append("; ");
            }
            // An empty string means the first NumEtapas stages and the valve already match.
            return sb.ToString().TrimEnd(' ', ';');
        }

        // Nominal por etapa do grupo; 0 ou ausente = não mexe no débito.
        private static int NominalDoGrupo(int[] nominalGrupo, int etapa)
        {
            // Unlike ValorDoGrupo, values of zero or less come back as they are. The callers treat
            // only nom > 0 as a request.
            return nominalGrupo == null || etapa >= nominalGrupo.Length ? 0 : nominalGrupo[etapa];
        }

        // Sem nominais de grupo: só mexe no padrão fixo.
        public static bool CorrigirPadrao(string caminho, bool duasValvulas, string pastaBackup, out bool mudou, out string erro)
        {
            // Every shorter overload fills the missing arguments with null or 0 and ends in the
            // nine-parameter version.
            return CorrigirPadrao(caminho, duasValvulas, null, pastaBackup, out mudou, out erro);
        }

        // Com nominal por etapa, sem número de válvulas.
        public static bool CorrigirPadrao(string caminho, bool duasValvulas, int[] nominalGrupo, string pastaBackup, out bool mudou, out string erro)
        {
            return CorrigirPadrao(caminho, duasValvulas, nominalGrupo, 0, pastaBackup, out mudou, out erro);
        }

        private static int CodigoValvulas(int valvulasGrupo)
        {
            // 2 gives byte 2, 1 gives byte 0, and any other value gives -1, which means the valve
            // byte is not touched.
            return valvulasGrupo == 2 ? 2 : (valvulasGrupo == 1 ? 0 : -1);
        }

        // Corrige o padrão: velocidade, BIP (no máximo ângulo − 110), pulso 2 (1185 / folga 37),
        // débito se houver nominal, e o número da válvula. Não toca nos graus.
        // Devolve mudou=true se escreveu algo.
        public static bool CorrigirPadrao(string caminho, bool duasValvulas, int[] nominalGrupo, int valvulasGrupo, string pastaBackup, out bool mudou, out string erro)
        {
            return CorrigirPadrao(caminho, duasValvulas, nominalGrupo, valvulasGrupo, null, null, pastaBackup, out mudou, out erro);
        }

        // Com velocidadeGrupo e bipGrupo cada etapa usa o seu; sem eles, a
        // velocidade padrão da etapa e o BIP de 1185.
        public static bool CorrigirPadrao(string caminho, bool duasValvulas, int[] nominalGrupo, int valvulasGrupo,
            int[] velocidadeGrupo, int[] bipGrupo, string pastaBackup, out bool mudou, out string erro)
        {
            return CorrigirPadrao(caminho, duasValvulas, nominalGrupo, valvulasGrupo, velocidadeGrupo, bipGrupo, null, pastaBackup, out mudou, out erro);
        }

        // O débito do arquivo está perto do nominal do grupo ou do de um dos
        // grupos anteriores: então segue o grupo.
        private static bool SegueOGrupo(double atual, int nom, List<int[]> antes, int etapa)
        {
            // Example: file 19.5 with group 20 is a gap of 0.5, within 30, so the file follows the
            // group. With group 60, it follows only if an earlier group had a value for this stage
            // within 30 of 19.5.
            if (Math.Abs(atual - nom) <= LimiteCorrecaoNominal) return true;
            if (antes != null)
                foreach (int[] a in antes)
                    if (a != null && etapa < a.Length && Math.Abs(atual - a[etapa]) <= LimiteCorrecaoNominal) return true;
            return false;
        }

        public static bool CorrigirPadrao(string caminho, bool duasValvulas, int[] nominalGrupo, int valvulasGrupo,
            int[] velocidadeGrupo, int[] bipGrupo, List<int[]> nominaisAntes, string pastaBackup, out bool mudou, out string erro)
        {
            mudou = false; erro = "";
            try
            {
                byte[] b = File.ReadAllBytes(caminho);
                string msg;
                ArquivoPeca p = Interpretar(b, caminho, out msg);
                if (p == null) { erro = msg; return false; }
                // The same difference check is used here to skip the write and later to verify it.
                if (p.ForaDoPadrao(duasValvulas, nominalGrupo, valvulasGrupo, velocidadeGrupo, bipGrupo, nominaisAntes).Length == 0) return true;

                // Nunca escreve fora da faixa aceita pelo PLC.
                for (int i = 0; i < p.NumEtapas; i++)
                    if (p.Angulo[i] < 1000 || p.Angulo[i] > 4500) { erro = "Ângulo fora de 1000 a 4500. Não corrigi o padrão."; return false; }

                Directory.CreateDirectory(pastaBackup);
                string backup = Path.Combine(pastaBackup, Path.GetFileNameWithoutExtension(caminho).Trim() + "_" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_padrao.eus");
                File.WriteAllBytes(backup, b);

                using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Rotation, BIP, BIP 2 and angle 2 are written for every stage, even where
                    // they already match. Flow is written only where the group asks for it and the
                    // file follows that group.
                    for (int i = 0; i < p.NumEtapas; i++)
                    {
                        int o = InicioEtapas + i * TamanhoEtapa;
                        Escrever(fs, o + 36, ValorDoGrupo(velocidadeGrupo, i, VelocidadePadrao[i]));             // rotação
                        // p.Angulo comes from the bytes read before writing. Angles are not
                        // written here, so the ceilings stay consistent.
                        Escrever(fs, o + 40, p.BipPadraoDe(i, ValorDoGrupo(bipGrupo, i, BipPadrao)));  // BIP (ângulo - 110)
                        Escrever(fs, o + 44, p.Bip2PadraoDe(i, duasValvulas));         // BIP2
                        Escrever(fs, o + 46, p.Angulo2Padrao(i, duasValvulas));        // ângulo 2
                        int nom = NominalDoGrupo(nominalGrupo, i);                      // débito só se pediram nominal
                        if (nom > 0 && SegueOGrupo(p.Nominal[i], nom, nominaisAntes, i)) Escrever(fs, o + 48, nom * 10);
                    }
                    // Número da válvula (arquivo de 1140 bytes): 0 válvula única, 2 válvula dupla. Não toca se não há o campo.
                    int cod = CodigoValvulas(valvulasGrupo);
                    if (cod >= 0 && p.CodigoValvula >= 0) { fs.Seek(PosicaoValvula, SeekOrigin.Begin); fs.WriteByte((byte)cod); }
                }

                // Conferir: reler e ver se bateu o padrão.
                ArquivoPeca dep = Interpretar(File.ReadAllBytes(caminho), caminho, out msg);
                // Any difference left after the reread writes back the bytes read at the start.
                if (dep == null || dep.ForaDoPadrao(duasValvulas, nominalGrupo, valvulasGrupo, velocidadeGrupo, bipGrupo, nominaisAntes).Length > 0)
                {
                    File.WriteAllBytes(caminho, b); erro = "A correção do padrão não conferiu. Voltei o arquivo como estava."; return false;
                }
                mudou = true;
                return true;
            }
            catch (Exception ex) { erro = "Não consegui corrigir o padrão: " + ex.Message; return false; }
        }

        // BIPs acima do ângulo menos a distância do bloco (o BIP 2 só com válvula dupla).
        public string ForaDaSeguranca()
        {
            StringBuilder sb = new StringBuilder();
            // The valve count is inferred from the file. Files without the field (-1) are treated
            // as single-valve, so BIP 2 is not checked.
            bool duasValvulas = (CodigoValvula == 2);
            for (int i = 0; i < NumEtapas; i++)
            {
                // Stages with angles outside 1000..4500 are skipped, both here and in
                // CorrigirSeguranca.
                if (Angulo[i] < 1000 || Angulo[i] > 4500) continue;
                int max = Angulo[i] - DistanciaBip;
                if (Bip[i] > max) sb.Append(Nome[i]).Append(" BIP ").Append(Bip[i]).Append(">").Append(max).Append("; ");
                if (duasValvulas && Angulo2[i] >= 1000)
                {
                    int max2 = Angulo2[i] - DistanciaBip;
                    if (Bip2[i] > max2) sb.Append(Nome[i]).Append(" BIP 2 ").Append(Bip2[i]).Append(">").Append(max2).Append("; ");
                }
            }
            return sb.ToString().TrimEnd(' ', ';');
        }

        // Grava só os BIPs das etapas válidas que estiverem acima do máximo (ângulo - 110)
        public static bool CorrigirSeguranca(string caminho, string pastaBackup, out bool mudou, out string erro)
        {
            // Only BIPs above their ceiling are lowered to angle − 110. Nothing is raised, and
            // nothing else is written.
            mudou = false; erro = "";
            try
            {
                byte[] b = File.ReadAllBytes(caminho);
                string msg;
                ArquivoPeca p = Interpretar(b, caminho, out msg);
                if (p == null) { erro = msg; return false; }
                if (p.ForaDaSeguranca().Length == 0) return true;

                Directory.CreateDirectory(pastaBackup);
                // The backup uses the "_bip" suffix, kept apart from the other correction backups.
                File.WriteAllBytes(Path.Combine(pastaBackup, Path.GetFileNameWithoutExtension(caminho).Trim() + "_" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_bip.eus"), b);

                bool duasValvulas = (p.CodigoValvula == 2);
                using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    for (int i = 0; i < p.NumEtapas; i++)
                    {
                        if (p.Angulo[i] < 1000 || p.Angulo[i] > 4500) continue;
                        int o = InicioEtapas + i * TamanhoEtapa;
                        int max = p.Angulo[i] - DistanciaBip;
                        if (p.Bip[i] > max) Escrever(fs, o + 40, max);
                        if (duasValvulas && p.Angulo2[i] >= 1000)
                        {
                            int max2 = p.Angulo2[i] - DistanciaBip;
                            if (p.Bip2[i] > max2) Escrever(fs, o + 44, max2);
                        }
                    }
                }

                ArquivoPeca dep = Interpretar(File.ReadAllBytes(caminho), caminho, out msg);
                if (dep == null || dep.ForaDaSeguranca().Length > 0)
                {
                    File.WriteAllBytes(caminho, b);
                    erro = "A correção do BIP não conferiu. Voltei o arquivo como estava.";
                    return false;
                }
                mudou = true;
                return true;
            }
            catch (Exception ex) { erro = "Não consegui corrigir o BIP: " + ex.Message; return false; }
        }

        private static void Escrever(FileStream fs, int pos, int valor)
        {
            fs.Seek(pos, SeekOrigin.Begin);
            // Seeks, then writes the value cast to short as 2 bytes in BitConverter's byte order.
            fs.Write(BitConverter.GetBytes((short)valor), 0, 2);
        }

        private static string LerTexto(byte[] b, int ini, int max)
        {
            // Decodes with Encoding.Default, unlike NomeLatino and PapelDoNome, so Nome can differ
            // in text from what role matching compared.
            int n = ini; while (n < ini + max && n < b.Length && b[n] != 0) n++;
            return Encoding.Default.GetString(b, ini, n - ini).Trim();
        }

        /// <summary>
        /// Filled by Interpretar for the first four blocks only, whatever NumEtapas is.
        /// </summary>
        public string[] Nome = new string[4];
        public int NumEtapas = 4;
        public int TotalEtapas = 4;
        /// <summary>
        /// Role of each of the first four blocks from PapelDoNome, or -1 when unmatched.
        /// </summary>
        public int[] Papel = { -1, -1, -1, -1 };
        public int[] Angulo = new int[4];
        public int[] Bip = new int[4];
        public int[] Bip2 = new int[4];
        public int[] Angulo2 = new int[4];
        public int[] Rotacao = new int[4];
        public double[] Nominal = new double[4];
        public double[] Tolerancia = new double[4];
        /// <summary>
        /// Set only from 1140-byte files.
        /// </summary>
        public int CodigoValvula;                                 // 0 = válvula única, 2 = válvula dupla, -1/sem campo
        /// <summary>
        /// The index is the role: 0 sangria, 1 power, 2 torque, 3 M-Lenta. Entries are compared
        /// after trimming and upper-casing.
        /// </summary>
        private static readonly string[][] NomesLatinos = {
            new string[] { "SANGRIA", "WARM", "START" },
            new string[] { "POWER", "MAX POWER", "MAX-POWER", "MID LOAD" },
            new string[] { "TORQUE", "MAX TORQUE", "MAX-TORQUE", "FULL LOAD" },
            new string[] { "M-LENTA", "IDLE" }
        };
        // Nome em chinês do mesmo papel, em hex.
        private static readonly string[][] NomesChineses = {
            new string[] { "d4a4c8c8c5afbbfa", "c6f4b6af" },
            new string[] { "d7eeb4f3c2edc1a6", "d6d0b8babac9" },
            new string[] { "d7eeb4f3c5a4bed8", "c8abb8babac9" },
            new string[] { "b5a1cbd9" }
        };
        /// <summary>
        /// Groups used by Parecido. A digit may belong to several groups.
        /// </summary>
        private static readonly string[] Parecidos = { "0689", "17", "38", "56", "289" };
        // Rotação de fábrica por etapa (sangria/potência/torque/M-Lenta).
        public static readonly int[] VelocidadePadrao = { 500, 700, 600, 400 };
        // O BIP fica ao menos 110 abaixo do seu ângulo.
        public static int DistanciaBip = 110;
        // Etapas de fábrica, quando o grupo não dá as suas.
        private static readonly string[] NomesBancada = { "SANGRIA", "POWER", "TORQUE", "M-LENTA" };
        // Distância máxima entre o débito do arquivo e o nominal do grupo para seguir o grupo.
        public static int LimiteCorrecaoNominal = 30;
    }
}
