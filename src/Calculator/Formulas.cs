/*
 * Provides pure calculation helpers for a network: matching materials from preference lists
 * against a catalogue, threshold and tolerance checks, small geometry and linear-algebra helpers,
 * and a breadth-first walk that stops at boxes. The largest piece, SolveNetworkCore, builds a
 * breadth-first spanning tree of samples and legs from a root. It then folds values from the
 * leaves back to the root to choose the root value, and pushes values outward again to record
 * divergences, slopes and final costs into a PathSearch. The negative direction is solved by
 * negating weights, solving forward and negating the results back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Calculator
{
    /// <summary>Cálculos puros de rede: materiais por preferência, capacidades, declividades e cotas ao longo da malha.</summary>
    internal static class Formulas
    {
        /// <summary>Escolhe o valor da C2 a partir de 99,5 cm e o da C1 abaixo disso, convertido para metros.</summary>
        public static double SelectRateByThreshold(double familiaEmCm, double cote15, double cote20)
            => (familiaEmCm >= 99.5 ? cote20 : cote15) / 100.0;

        /// <summary>Indica se há algum valor dentro da tolerância em torno do centro.</summary>
        public static bool HasMatchingValue(double uh, bool aumentarOk, bool atras, double centro, IEnumerable<double> valores, double tolerancia)
        {
            // A uh with magnitude 0.99 or less never matches, whatever the other flags say; for uh
            // = 1.0 the checks below decide.
            if (Math.Abs(uh) <= 0.99) return false;
            // When atras is set, the result is true without looking at the values or the
            // tolerance.
            if (atras) return true;
            // A null valores gives false. For example, centro 10 with tolerancia 0.5 matches 10.4
            // but not 10.6, and only when aumentarOk is set.
            return aumentarOk && valores != null && valores.Any(v => Math.Abs(v - centro) <= tolerancia);
        }

        /// <summary>Separa uma linha de preferência ('|' ou ';'), aparando espaços e descartando vazios.</summary>
        public static System.Collections.Generic.List<string> SplitList(string linha)
            => (linha ?? Resources.Strings.q()).Split(new[] { '|', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        /// <summary>Normalização de tipo de material: minúsculas, sem acento, '_'→espaço.</summary>
        public static string NormalizeKey(string tipoMaterial)
        {
            // Null or empty input returns Resources.Strings.q() directly and skips the
            // normalisation.
            if (string.IsNullOrEmpty(tipoMaterial)) return Resources.Strings.q();
            // FormD decomposition splits an accented letter into a base letter plus combining
            // marks, so the loop below can drop the marks; for example, 'ç' keeps only 'c'.
            var s = tipoMaterial.Replace('_', ' ').Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
            var semAcento = new StringBuilder();
            foreach (char c in s)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) semAcento.Append(c);
            // A final regex replacement, using the pattern and replacement from Resources.Strings,
            // runs on the accent-free text.
            return Regex.Replace(semAcento.ToString(), Resources.Strings.rs(), Resources.Strings.es());
        }

        /// <summary>Escolhe a primeira preferência cujo tipo normalizado aparece disponível e com carro no catálogo.</summary>
        public static string FindAvailableMatch(System.Collections.Generic.IList<string> preferencias, System.Collections.Generic.IList<(string Tipo, bool Disponivel, bool Carro)> disponiveis)
        {
            // Preference order wins over catalogue order: each preference scans the whole
            // catalogue before the next one is tried. Null lists are treated as empty.
            foreach (string pref in preferencias ?? new System.Collections.Generic.List<string>())
            {
                // Both sides go through NormalizeKey, so case, accents and underscores do not
                // block a match.
                string alvo = NormalizeKey(pref);
                foreach (var d in disponiveis ?? new System.Collections.Generic.List<(string, bool, bool)>())
                    if (d.Disponivel && d.Carro && NormalizeKey(d.Tipo) == alvo) return d.Tipo;
            }
            // null means that no preference had a catalogue entry that is both Disponivel and
            // Carro.
            return null;
        }

        /// <summary>Variante que reporta o tipo coberto quando nenhuma preferência tem carro (para o erro).</summary>
        public static string FindFallbackMatch(System.Collections.Generic.IList<string> preferencias, System.Collections.Generic.IList<(string Tipo, bool Disponivel, bool Carro)> disponiveis, out string tipoCobertoSemCarro)
        {
            // The out value is set before any return, so callers always receive a defined value.
            tipoCobertoSemCarro = null;
            foreach (string pref in preferencias ?? new System.Collections.Generic.List<string>())
            {
                string alvo = NormalizeKey(pref);
                foreach (var d in disponiveis ?? new System.Collections.Generic.List<(string, bool, bool)>())
                {
                    // Unavailable entries are never reported, not even as the fallback type.
                    if (!d.Disponivel || NormalizeKey(d.Tipo) != alvo) continue;
                    if (d.Carro) return d.Tipo;
                    // Only the first available match without Carro is kept, so it follows
                    // preference order first and catalogue order second.
                    if (tipoCobertoSemCarro == null) tipoCobertoSemCarro = d.Tipo;
                }
            }
            // null with tipoCobertoSemCarro set means a preference was available but lacked Carro.
            // Both null means nothing matched at all.
            return null;
        }

        public static double Add2(double pico, double ventilacao) => pico + ventilacao;

        /// <summary>Ponto deslocado pelo passo; no modo duplo, um abaixo e outro acima.</summary>
        public static List<(double, double)> BuildPoints(double x, double y, double passo, bool duplo)
        {
            var pontos = new List<(double, double)>();
            // With passo 1 from (0,0), duplo gives (1,-1) and (1,1); otherwise the result is the
            // single point (1,0).
            if (duplo)
            {
                pontos.Add((x + passo, y - passo));
                pontos.Add((x + passo, y + passo));
            }
            else
            {
                pontos.Add((x + passo, y));
            }
            return pontos;
        }

        /// <summary>
        /// A must be a number and within tolerance. B is checked only when alvoB is not NaN, so a
        /// NaN alvoB lets any valorB pass. With tol 0.1, A = 1.05 against 1.0 passes, but a NaN
        /// valorB against alvoB 2.0 fails.
        /// </summary>
        public static bool IsWithinTolerance(double valorA, double alvoA, double valorB, double alvoB, double tolerancia)
            => !double.IsNaN(valorA) && Math.Abs(valorA - alvoA) <= tolerancia
               && (double.IsNaN(alvoB) || !double.IsNaN(valorB) && Math.Abs(valorB - alvoB) <= tolerancia);

        /// <summary>Resolve o par linear; sem segunda equação, só aceita coeficiente cruzado desprezível.</summary>
        public static bool SolveLinearPair(double a11, double a12, double a21, double a22, double termo, out double x, out double y)
        {
            // Both outputs are zeroed first so that the false returns still leave defined values.
            x = 0d;
            y = 0d;
            // A NaN anywhere in the second row means only one equation is given.
            if (double.IsNaN(a21) || double.IsNaN(a22))
            {
                // The single equation is solved only when a11 is clearly non-zero and the cross
                // term a12 is at most 0.001, because y is dropped and stays 0.
                if (Math.Abs(a11) < 1e-6 || Math.Abs(a12) > 0.001) return false;
                x = termo / a11;
                return true;
            }
            // The right-hand side is (termo, 0), so Cramer's rule gives the two lines below. For
            // example, a11=1, a12=1, a21=1, a22=-1 and termo 4 give det -2, x 2 and y 2.
            double det = a11 * a22 - a21 * a12;
            // Near-singular systems, with |det| below 1e-6, are rejected instead of divided.
            if (Math.Abs(det) < 1e-6) return false;
            x = termo * a22 / det;
            y = -termo * a21 / det;
            return true;
        }

        /// <summary>
        /// Returns the sign of valor (zero counts as positive), its opposite, and |valor| capped at
        /// limite; for example, -7 with limite 5 gives (-1, 1, 5).
        /// </summary>
        public static (int, int, double) GetDirectionAndLimit(double valor, double limite)
            => (valor < 0d ? -1 : 1, valor < 0d ? 1 : -1, Math.Min(Math.Abs(valor), limite));

        /// <summary>Classifica o passo: 0 sem mudança, 1 desloca ambos, 2 desloca só o início.</summary>
        public static int ClassifyStep(double uh, double inicio, double fim, bool ajustado, double passo, double folgaMinima, out double novoInicio, out double novoFim)
        {
            // The outputs start as the inputs, so the results that return 0 report unchanged
            // values.
            novoInicio = inicio;
            novoFim = fim;
            // Uses the same 0.99 magnitude threshold as HasMatchingValue.
            if (Math.Abs(uh) <= 0.99) return 0;
            // Before adjustment both ends move by passo; for example, 2..5 with passo 1 becomes
            // 3..6.
            if (!ajustado)
            {
                novoInicio = inicio + passo;
                novoFim = fim + passo;
                return 1;
            }
            // Once adjusted, an empty or inverted range is left unchanged.
            if (inicio >= fim) return 0;
            // Only the start moves, and only while it stays at least folgaMinima short of fim.
            // With inicio 2, fim 5, passo 1 and folga 2, the start becomes 3 and the result is 2.
            // With folga 2.5 the result is 0, since 5-3 = 2 < 2.5.
            if (fim - (inicio + passo) < folgaMinima) return 0;
            novoInicio = inicio + passo;
            return 2;
        }

        /// <summary>Componente topológico no grafo vizinho, parando nas caixas e coletando as capacidades delas.</summary>
        public static (bool Valido, HashSet<long> Componente, double CapacidadeUH, string Erro) TraverseComponent(IDictionary<long, List<long>> vizinhos, IDictionary<long, int> tipos, IDictionary<long, double> capacidades, long inicio, int limite = 5000)
        {
            // visto holds the expanded nodes, including inicio. caixa holds the neighbours where
            // the walk stops. erroCaixa keeps only the first bad stop.
            var visto = new HashSet<long>(); var caixa = new HashSet<long>(); string erroCaixa = null;
            var fila = new Queue<long>(); fila.Enqueue(inicio); visto.Add(inicio);
            while (fila.Count > 0)
            {
                long id = fila.Dequeue();
                // A node with no adjacency entry is a dead end, not an error.
                if (!vizinhos.TryGetValue(id, out var ns)) continue;
                foreach (long n in ns)
                {
                    if (visto.Contains(n) || caixa.Contains(n)) continue;
                    // A node missing from tipos defaults to type 1 and is handled as an error
                    // stop, just like an explicit 1.
                    int t = tipos.TryGetValue(n, out var v) ? v : 1;
                    // Type 2 nodes are collected but not expanded, so the component ends at them.
                    if (t == 2) { caixa.Add(n); continue; }
                    // ??= keeps the first offending id in the message; later ones are still added
                    // to caixa so they are not checked again.
                    if (t == 1) { erroCaixa ??= Resources.Strings.aev() + n.ToString(); caixa.Add(n); continue; }
                    visto.Add(n); fila.Enqueue(n);
                    // The size cap fires once visto exceeds limite, which with the default means
                    // the 5001st node counting inicio.
                    if (visto.Count > limite) return (false, visto, 0, Resources.Strings.aeW() + limite.ToString() + Resources.Strings.dt());
                }
            }
            // Only type 2 boxes with an entry in capacidades contribute; boxes without one are
            // skipped.
            var cs = caixa.Where(c => tipos.TryGetValue(c, out var tc) && tc == 2 && capacidades.ContainsKey(c)).Select(c => capacidades[c]).ToList();
            // An error stop takes priority over the capacity checks.
            if (erroCaixa != null) return (false, visto, 0, erroCaixa);
            if (cs.Count == 0) return (false, visto, 0, Resources.Strings.aew());
            // All boxes must share one capacity within 1e-6: 10 and 10.0000005 pass, 10 and 12
            // fail. The shared value is then returned.
            if (cs.Max() - cs.Min() > 1e-6) return (false, visto, 0, Resources.Strings.aeX());
            return (true, visto, cs[0], null);
        }

        /// <summary>
        /// Compares (mmPorMetro - dist)/comprimentoReal with vazao and rejects near-zero lengths;
        /// for example, (12 - 2)/1000 = 0.01 is within 5e-4 of 0.0102.
        /// </summary>
        public static bool IsRatioClose(double mmPorMetro, double dist, double comprimentoReal, double vazao, double tol = 5e-4)
            => comprimentoReal > 1e-9 && Math.Abs((mmPorMetro - dist) / comprimentoReal - vazao) <= tol;

        /// <summary>Verdadeiro se algum filtro aparece nos nomes combinados ou se algum nó da coluna contém o marcador.</summary>
        public static bool MatchesAnyName(string nomeAssociado, string nomeMaeTopografica, IEnumerable<string> nosColuna, IList<string> filtrosMae)
        {
            // Both names are joined with Resources.Strings.es() between them and normalised once,
            // so each filter becomes a plain substring test.
            string chave = NormalizeKey(nomeAssociado + Resources.Strings.es() + nomeMaeTopografica);
            // Filters that normalise to an empty string are skipped, and a null filter list counts
            // as empty.
            if ((filtrosMae ?? new List<string>()).Any(f => NormalizeKey(f).Length > 0 && chave.Contains(NormalizeKey(f)))) return true;
            // Independently of the filters, any column node whose normalised text contains the
            // Resources.Strings.cMC() marker makes the result true.
            return (nosColuna ?? Enumerable.Empty<string>()).Any(s => NormalizeKey(s).Contains(Resources.Strings.cMC()));
        }

        /// <summary>
        /// For example, valor 10, passo 0.5 and vezes 3 give 8.5.
        /// </summary>
        public static double SubtractScaled(double valor, double passo, int vezes = 1) => valor - vezes * passo;

        /// <summary>
        /// Full variant: honours sentido and keeps the edge spreads found in the bottom-up pass.
        /// </summary>
        public static PathSearch SolveNetwork(IList<Sample> nos, IList<Leg> trechos, long raiz, bool fixarRaiz, double folga, int sentido, double tolerancia)
            => SolveNetworkCore(nos, trechos, raiz, fixarRaiz, folga, sentido, tolerancia, false);

        /// <summary>
        /// Compact variant: always forward, the root value is its own Weight minus folga, and legs
        /// that are not blocked follow weight differences instead of Cost·Distance.
        /// </summary>
        public static PathSearch SolveNetworkCompact(IList<Sample> nos, IList<Leg> trechos, long raiz, bool fixarRaiz, double folga, double tolerancia)
            => SolveNetworkCore(nos, trechos, raiz, fixarRaiz, folga, 1, tolerancia, true);

        /// <summary>Percorre a malha a partir da raiz, propaga cotas pelos trechos e registra as divergências encontradas.</summary>
        private static PathSearch SolveNetworkCore(IList<Sample> nos, IList<Leg> trechos, long raiz, bool fixarRaiz, double folga, int sentido, double tolerancia, bool compacto)
        {
            // For the negative direction, weights are negated, Kind 2 is treated as Kind 1, legs
            // lose their lock flag and folga is dropped. The forward solve then runs, and every
            // signed output is negated back.
            if (sentido < 0)
            {
                var nosInvertidos = nos.Select(n => new Sample(n.Time, n.Kind == 2 ? 1 : n.Kind, -n.Weight)).ToList();
                var trechosLivres = trechos.Select(t => new Leg(t.StartId, t.EndId, t.ViaId, t.Distance, t.Cost, t.IsForward, false)).ToList();
                var invertido = SolveNetworkCore(nosInvertidos, trechosLivres, raiz, fixarRaiz, 0d, 1, tolerancia, false);
                foreach (long id in invertido.Costs.Keys.ToList()) invertido.Costs[id] = -invertido.Costs[id];
                invertido.BestValue = -invertido.BestValue;
                // Edges hold (id, min, max), so after negation the bounds are swapped to keep the
                // smaller value first.
                invertido.Edges = invertido.Edges.Select(e => (e.Item1, -e.Item3, -e.Item2)).ToList();
                foreach (long id in invertido.Heuristics.Keys.ToList()) invertido.Heuristics[id] = -invertido.Heuristics[id];
                invertido.Neighbors = invertido.Neighbors.Select(e => (e.Item1, -e.Item2, -e.Item3)).ToList();
                return invertido;
            }

            var resultado = new PathSearch { Key = raiz, IsDirty = fixarRaiz };
            // ToDictionary throws on a duplicate Time, so node ids must be unique.
            var porId = nos.ToDictionary(n => n.Time);
            var incidentes = new Dictionary<long, List<Leg>>();
            foreach (Sample n in nos) incidentes[n.Time] = new List<Leg>();
            // Each leg is indexed under both its EndId and ViaId endpoints, while StartId serves
            // as the leg's own id in every set below.
            foreach (Leg t in trechos)
            {
                if (incidentes.ContainsKey(t.EndId)) incidentes[t.EndId].Add(t);
                if (incidentes.ContainsKey(t.ViaId)) incidentes[t.ViaId].Add(t);
            }
            // The root must be one of the nodes, otherwise an ArgumentException is thrown.
            if (!porId.ContainsKey(raiz)) throw new ArgumentException(Resources.Strings.aex());

            // A breadth-first walk from the root builds a spanning tree: ordem is the visit order,
            // filhos holds the tree edges and usados the leg ids used by the tree.
            var ordem = new List<long> { raiz };
            var alcancados = new HashSet<long> { raiz };
            var filhos = new Dictionary<long, List<(long, Leg)>>();
            var usados = new HashSet<long>();
            var fila = new Queue<long>();
            fila.Enqueue(raiz);
            while (fila.Count > 0)
            {
                long atual = fila.Dequeue();
                filhos[atual] = new List<(long, Leg)>();
                int tipo = porId[atual].Kind;
                // Kind 1 and Kind 4 nodes other than the root are reached but never expanded, so
                // they are always leaves.
                if (atual != raiz && (tipo == 1 || tipo == 4)) continue;
                foreach (Leg t in incidentes[atual])
                {
                    // A leg already in the tree or already marked Open is skipped when it is met
                    // again from its other end.
                    if (usados.Contains(t.StartId) || resultado.Open.Contains(t.StartId)) continue;
                    long outro = t.EndId == atual ? t.ViaId : t.EndId;
                    if (!porId.ContainsKey(outro)) continue;
                    // A leg that reaches an already reached node closes a cycle, so it is marked
                    // Open instead of joining the tree.
                    if (alcancados.Contains(outro))
                    {
                        resultado.Open.Add(t.StartId);
                        continue;
                    }
                    alcancados.Add(outro);
                    usados.Add(t.StartId);
                    filhos[atual].Add((outro, t));
                    ordem.Add(outro);
                    fila.Enqueue(outro);
                    // Parents maps each tree leg id to the node it was entered from.
                    resultado.Parents[t.StartId] = atual;
                }
            }
            // Legs that are neither in the tree nor Open, such as those beyond a leaf, go to
            // Closed.
            foreach (Leg t in trechos)
                if (!usados.Contains(t.StartId) && !resultado.Open.Contains(t.StartId)) resultado.Closed.Add(t.StartId);
            // Nodes the walk never reached are listed in Path.
            foreach (Sample n in nos)
                if (!alcancados.Contains(n.Time)) resultado.Path.Add(n.Time);

            var valores = new Dictionary<long, double>();
            var satisfeitos = new Dictionary<long, bool>();

            // A locked forward leg blocks when the child's Weight is above its parent's.
            bool Bloqueia(Leg trecho, long filho, long pai)
                => trecho.IsForward && trecho.IsLocked && porId[filho].Weight > porId[pai].Weight;

            // A child's satisfied flag is already set at this point, because the bottom-up pass
            // values children first.
            bool Satisfeito(long filho, Leg trecho, long pai)
                => Bloqueia(trecho, filho, pai) || (satisfeitos.TryGetValue(filho, out bool ok) && ok);

            // Gives the value a child proposes for its parent. A blocked leg gives the parent's
            // weight minus folga. Other forward legs give the child's value shifted by the weight
            // difference, so child value 4.8 with weights 5 (child) and 6 (parent) gives 5.8.
            // Non-forward legs subtract Cost·Distance.
            double ValorDoTrecho(long filho, Leg trecho, long pai)
            {
                if (trecho.IsForward)
                    return Bloqueia(trecho, filho, pai) ? porId[pai].Weight - folga : valores[filho] + (porId[pai].Weight - porId[filho].Weight);
                return valores[filho] - trecho.Cost * trecho.Distance;
            }

            // Walking ordem backwards guarantees that every child is valued before its parent.
            for (int i = ordem.Count - 1; i >= 0; i--)
            {
                long id = ordem[i];
                Sample no = porId[id];
                if (filhos[id].Count == 0)
                {
                    // Kind 1 and Kind 4 leaves keep their own weight, while other leaves use
                    // weight minus folga. Only Kind 2 leaves start out satisfied.
                    valores[id] = no.Kind == 1 || no.Kind == 4 ? no.Weight : no.Weight - folga;
                    satisfeitos[id] = no.Kind == 2;
                }
                else
                {
                    var candidatos = filhos[id].Select(f => ValorDoTrecho(f.Item1, f.Item2, id)).ToList();
                    double menor = candidatos.Min();
                    double maior = candidatos.Max();
                    // The parent takes the smallest proposal. A spread above tolerancia is
                    // recorded; for example, 5.8 and 6.1 with tolerancia 0.1 adds (id, 5.8, 6.1).
                    valores[id] = menor;
                    if (candidatos.Count > 1 && maior - menor > tolerancia) resultado.Edges.Add((id, menor, maior));
                    // A parent is satisfied only if every child leg is either blocked or leads to
                    // a satisfied child.
                    satisfeitos[id] = filhos[id].All(f => Satisfeito(f.Item1, f.Item2, id));
                }
            }

            resultado.BestValue = valores[raiz];
            // Compact mode replaces the folded root value and discards the recorded spreads.
            if (compacto)
            {
                resultado.BestValue = porId[raiz].Weight - folga;
                resultado.Edges.Clear();
            }

            // Top-down pass: ordem lists parents before children, so cotas[pai] already exists
            // when a child is reached.
            var cotas = new Dictionary<long, double> { [raiz] = resultado.BestValue };
            foreach (long pai in ordem)
            {
                foreach (var (filho, trecho) in filhos[pai])
                {
                    // A blocked leg pins the child to its own weight. Candidates records when the
                    // difference esperado − obtido, which reduces to cotas[pai] minus the parent's
                    // weight, exceeds tolerancia.
                    if (Bloqueia(trecho, filho, pai))
                    {
                        cotas[filho] = porId[filho].Weight;
                        double esperado = porId[filho].Weight - porId[pai].Weight;
                        double obtido = porId[filho].Weight - cotas[pai];
                        if (Math.Abs(obtido - esperado) > tolerancia) resultado.Candidates.Add((trecho.StartId, esperado, obtido));
                    }
                    else if (trecho.IsForward || compacto)
                    {
                        // Forward legs, and every non-blocked leg in compact mode, copy the weight
                        // difference from parent to child.
                        cotas[filho] = cotas[pai] + (porId[filho].Weight - porId[pai].Weight);
                    }
                    else
                    {
                        // Other legs rise by Cost·Distance from the parent.
                        cotas[filho] = cotas[pai] + trecho.Cost * trecho.Distance;
                    }
                    // For non-forward legs, the realised slope (child minus parent, over Distance)
                    // is stored under the leg id; for example, a rise of 1.0 over 50 gives 0.02.
                    if (!trecho.IsForward && trecho.Distance > 1e-9)
                        resultado.Distances[trecho.StartId] = (cotas[filho] - cotas[pai]) / trecho.Distance;
                }
            }

            foreach (long id in ordem)
            {
                int tipo = porId[id].Kind;
                // Kind 1 and Kind 4 nodes whose propagated cota misses their own weight by more
                // than tolerancia are listed in Neighbors, except a fixed root.
                if ((tipo == 1 || tipo == 4) && !(id == raiz && fixarRaiz) && Math.Abs(cotas[id] - porId[id].Weight) > tolerancia)
                    resultado.Neighbors.Add((id, porId[id].Weight, cotas[id]));
            }

            // Heuristics keeps the raw propagated cotas, while Costs then applies the fixed-root
            // and Kind 1/4 overrides.
            resultado.Heuristics = new Dictionary<long, double>(cotas);
            foreach (var par in cotas)
                resultado.Costs[par.Key] = par.Key == raiz && fixarRaiz ? porId[raiz].Weight : par.Value;
            foreach (long id in ordem)
            {
                int tipo = porId[id].Kind;
                if (tipo == 1 || tipo == 4) resultado.Costs[id] = porId[id].Weight;
            }

            foreach (long trechoId in resultado.Open)
            {
                Leg trecho = trechos.First(x => x.StartId == trechoId);
                // Open legs get an absolute slope from the final Costs of both ends, but only when
                // both ends have one.
                if (!trecho.IsForward && trecho.Distance > 1e-9 && resultado.Costs.ContainsKey(trecho.EndId) && resultado.Costs.ContainsKey(trecho.ViaId))
                    resultado.Distances[trechoId] = Math.Abs(resultado.Costs[trecho.EndId] - resultado.Costs[trecho.ViaId]) / trecho.Distance;
            }
            return resultado;
        }
    }
}
