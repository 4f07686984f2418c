using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AssistenteCalibracao
{
    /// <summary>
    /// Append-only log with ';' separators, loaded whole when constructed.
    /// </summary>
    public class Historico
    {
        readonly string arquivo;
        public readonly List<Medicao> Itens = new List<Medicao>();
        // troca de unidade: o ganho aprendido com a unidade antiga deixa de valer
        public readonly List<DateTime> TrocasDeUnidade = new List<DateTime>();
        /// <summary>
        /// Written in the nome_etapa column with stage -1. Loading recognises marker rows by that
        /// column.
        /// </summary>
        public const string MarcaNovaUnidade = "NOVA_UNIDADE";

        public Historico(string arquivo)
        {
            this.arquivo = arquivo;
            // A read failure keeps the rows already loaded.
            try
            {
                if (arquivo == null || !File.Exists(arquivo)) return;
                foreach (var linha in File.ReadAllLines(arquivo))
                {
                    string[] campos = linha.Split(';');
                    // Lines with fewer than 6 fields and the header are skipped. Rows that fail to
                    // parse are dropped silently.
                    if (campos.Length < 6 || campos[0] == "data") continue;   // cabeçalho
                    DateTime dt;
                    if (campos[3] == MarcaNovaUnidade)
                    {
                        if (DateTime.TryParseExact(campos[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                            TrocasDeUnidade.Add(dt);
                        continue;
                    }
                    int etapa, ang; double res;
                    if (DateTime.TryParseExact(campos[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)
                        && int.TryParse(campos[2], out etapa) && int.TryParse(campos[4], out ang)
                        && double.TryParse(campos[5], NumberStyles.Float, CultureInfo.InvariantCulture, out res))
                    {
                        Itens.Add(new Medicao { Quando = dt, Peca = campos[1], Etapa = etapa, Angulo = ang, Resultado = res });
                    }
                }
            }
            catch { }
            // Cada abertura conta como troca de unidade: os pares recentes começam a partir daqui.
            TrocasDeUnidade.Add(DateTime.Now);
        }

        /// <summary>
        /// A unidade desta conexão foi trocada: corta do histórico recente e do modelo
        /// os pares encadeados com a unidade antiga.
        /// </summary>
        public void MarcarNovaUnidade(string peca)
        {
            var agora = DateTime.Now;
            TrocasDeUnidade.Add(agora);
            // Padded with empty fields to match the header's column count.
            Escrever(agora.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ";" + peca + ";-1;" + MarcaNovaUnidade + ";0;0;0;");
        }

        void Escrever(string linha)
        {
            if (arquivo == null) return;
            try
            {
                // The header is written only when the file does not exist yet.
                bool novo = !File.Exists(arquivo);
                using (var sw = new StreamWriter(arquivo, true))
                {
                    if (novo) sw.WriteLine("data;peca;etapa;nome_etapa;angulo;resultado;nominal;sugestao");
                    sw.WriteLine(linha);
                }
            }
            catch { }
        }

        DateTime UltimaTroca()
        {
            DateTime u = DateTime.MinValue;
            foreach (var t in TrocasDeUnidade) if (t > u) u = t;
            return u;
        }

        bool TrocouEntre(DateTime a, DateTime b)
        {
            // Open at a, closed at b: a change stamped at the same instant as the later reading
            // counts as between the two.
            foreach (var t in TrocasDeUnidade) if (t > a && t <= b) return true;
            return false;
        }

        public void Adicionar(Medicao m, double nominal, string sugestao)
        {
            Itens.Add(m);
            // ';' in the suggestion is replaced so it cannot split the row.
            Escrever(string.Join(";", new string[] {
                m.Quando.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), m.Peca, m.Etapa.ToString(),
                Calibrador.NomesEtapa[m.Etapa], m.Angulo.ToString(),
                m.Resultado.ToString("0.00", CultureInfo.InvariantCulture), nominal.ToString("0.0", CultureInfo.InvariantCulture),
                sugestao.Replace(';', ',') }));
        }

        // Medições desta peça+etapa das últimas 3 h, e só das feitas depois da última
        // troca de unidade.
        public List<Medicao> Recentes(string peca, int etapa)
        {
            var lista = new List<Medicao>();
            DateTime limite = DateTime.Now.AddHours(-3);
            DateTime troca = UltimaTroca();
            // The window starts at the later of 3 h ago and the last unit change. Because the
            // constructor records one, only readings taken after this instance was created
            // qualify.
            if (troca > limite) limite = troca;
            foreach (var m in Itens)
                if (m.Peca == peca && m.Etapa == etapa && m.Quando >= limite) lista.Add(m);
            return lista;
        }

        /// <summary>
        /// Mediana do ganho (débito/ângulo) dos pares consecutivos deste grupo:
        /// peça idêntica, etapa idêntica, leituras seguidas a menos de 3 h, e nenhuma
        /// troca de unidade entre as duas. Sem par confiável: NaN.
        /// </summary>
        public double GanhoDoModelo(string peca, int etapa, DateTime antesDe)
        {
            var grupo = new List<Medicao>();
            foreach (var m in Itens)
                if (m.Peca == peca && m.Etapa == etapa && m.Quando < antesDe) grupo.Add(m);
            // Sorted so each pair is two readings adjacent in time.
            grupo.Sort((x, y) => x.Quando.CompareTo(y.Quando));

            var ganhos = new List<double>();
            for (int i = 1; i < grupo.Count; i++)
            {
                // Pairs more than 3 h apart are skipped.
                if ((grupo[i].Quando - grupo[i - 1].Quando).TotalHours > 3.0) continue;
                if (TrocouEntre(grupo[i - 1].Quando, grupo[i].Quando)) continue;  // outra unidade no meio
                double g = Calibrador.GanhoDoPar(grupo[i - 1], grupo[i]);
                if (!double.IsNaN(g)) ganhos.Add(g);
            }
            if (ganhos.Count == 0) return double.NaN;
            ganhos.Sort();
            int n = ganhos.Count;
            // The median limits the pull of one bad pair: 0.8, 1.0, 1.4 gives 1.0, and 0.8, 1.0,
            // 1.2, 1.4 gives 1.1.
            return n % 2 == 1 ? ganhos[n / 2] : (ganhos[n / 2 - 1] + ganhos[n / 2]) / 2.0;
        }
    }
}
