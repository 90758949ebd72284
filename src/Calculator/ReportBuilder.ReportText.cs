using System;
using System.Collections.Generic;
using System.Linq;
using Catalog;

namespace Calculator
{
    public sealed partial class ReportBuilder
    {
        /// <summary>
        /// The last step of Run: the report text. Notes hold the run's summary, sources, systems,
        /// sections and counts; Alerts the conflicts and the limits broken; Warnings what could not
        /// be followed; Advisories what was assumed or taken from defaults.
        /// </summary>
        private void BuildReport()
        {
            // The writer carries the data its format helpers read. Sizes counts pipe accounts per
            // pipe type. Ranks sums pairCounts by the first part of the key, so entries (A, x)=2
            // and (A, y)=3 give Ranks[A]=5.
            ReportWriter writer = new ReportWriter
            {
                Owner = this,
                Lines = new List<string>(),
                Nodes = data.accounts,
                Edges = data.positions,
                Counts = counters,
                Labels = new Dictionary<string, string>
                {
                    { Resources.Strings.akT(), "fontes com saídas diferentes pelos dois critérios" },
                    { Resources.Strings.akt(), "fontes com saídas em alturas diferentes" },
                    { Resources.Strings.akU(), "fontes sem saída utilizável" },
                    { Resources.Strings.aku(), "diâmetros lidos de parâmetro" },
                    { Resources.Strings.tN(), "elementos contados" },
                    { Resources.Strings.akV(), "nós com pontas abertas" }
                },
                Sizes = data.accounts.Values().Where(IsPipeAccount).GroupBy(account => account.segment.pipeType).ToDictionary(group => group.Key, group => group.Count()),
                Ranks = data.pairCounts.GroupBy(entry => entry.Key.Item1).ToDictionary(group => group.Key, group => group.Sum(entry => entry.Value))
            };
            List<string> lines = writer.Lines;
            // The invariant culture keeps the timestamp in the same yyyy-MM-dd HH:mm form on any
            // machine culture.
            lines.Add(RoutineTitle + Resources.Strings.QP() + Clock().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            lines.Add(Header());
            lines.Add(Remarks);
            lines.Add(pipeRole);
            lines.AddRange(new[] { Resources.Strings.Ij(), Resources.Strings.akx(), Resources.Strings.akw() }.Select(writer.FormatStatus));
            // Only pipe types present in ScaleUnitMap get a size line.
            lines.AddRange(writer.Sizes.Keys.Where(ScaleUnitMap.ContainsKey).Select(writer.FormatSize));
            lines.AddRange(writer.Counts.Keys.Where(writer.HasCount).Select(writer.FormatCount));
            for (int i = 0; i < accepted.Count; i++)
            {
                Index source = accepted[i];
                // A missing velocity factor is written as 0.
                lines.Add(FormatRecordLine(writer.FormatRecord(source.owner), ToHeightAboveField(source.score), source.flowSource, source.detail) + writer.FormatValue(source.velocityFactor.GetValueOrDefault()));
                // The tally carries the index of this accepted source. Only groups whose key
                // starts with that same index are listed under it.
                Tally counter = new Tally { Value = i };
                foreach (KeyValuePair<(int, string), List<string>> group in data.groups.Where(entry => entry.Key.Item1 == i))
                {
                    PairMatcher matcher = new PairMatcher { Name = group.Key.Item2, Counter = counter };
                    lines.Add(group.Key.Item2 + Resources.Strings.sS() + string.Join(Resources.Strings.KG(), group.Value) + Resources.Strings.eF() + NumberFormatter.IntToText(data.accounts.Values().Count(matcher.IsMatch)) + Resources.Strings.dt());
                }
            }
            writer.AppendSection("Vazões de projeto", data.accounts.Values().Where(IsPipeAccount).Select(writer.FormatNodeSummary).ToList());
            // The entries are copied to a list and sorted with CompareEntries, so the section
            // follows that order rather than storage order.
            writer.AppendSection("Pressões nos pontos de consumo", data.positions.ToList().OrderBy(entry => entry, Comparer<KeyValuePair<(long, string), Edge2>>.Create(writer.CompareEntries)).Select(entry => DescribeResult(entry.Value) + Resources.Strings.sS() + entry.Key.Item2 + Resources.Strings.QP() + FormatFixed(entry.Value.Pressure) + Resources.Strings.QP() + entry.Value.status).ToList());
            writer.AppendSection("Trechos com velocidade acima do limite", data.accounts.Values().Where(IsPipeAccount).Where(writer.IsSignificant).Select(writer.FormatNodeDetail).ToList());
            writer.AppendSection("Trechos sem vazão", data.accounts.Where(writer.IsUnlinkedEntry).Select(entry => writer.LabelOf(entry.Key)).ToList());
            List<string> openEnds = new List<string>();
            // Bucket keys with no account are skipped. Linked entries are listed only when they
            // also have an account.
            foreach (long key in data.buckets.Keys().Where(data.accounts.ContainsKey))
            {
                ReferenceFilter filter = new ReferenceFilter { Anchor = key };
                openEnds.Add(writer.LabelOf(key) + Resources.Strings.eF() + NumberFormatter.IntToText(writer.CountMembers(key)) + Resources.Strings.dt() + string.Concat(data.buckets.Where(filter.IsOtherLink).Where(entry => data.accounts.ContainsKey(entry.Key)).Select(entry => Resources.Strings.KG() + writer.LabelOf(entry.Key))));
            }
            writer.AppendSection("Pontas abertas", openEnds);
            writer.AppendSection("Perdas em aparelhos", AlternateResults.Values().Select(writer.FormatDetail).ToList());
            writer.AppendSection("Aquecedores", data.legs.Select(leg => writer.FormatReference(leg) + Resources.Strings.QP() + FormatFixed(leg.maxLoss) + (leg.warning ?? Resources.Strings.q())).ToList());
            writer.AppendSection("Redes por nome de sistema", writer.Ranks.Keys.OrderBy(key => key, StringComparer.Ordinal).Select(writer.FormatRank).ToList());
            foreach (long id in data.legs.Select(leg => GetKey(leg.Element)))
            {
                writer.AppendSection(writer.LabelOf(id), writer.CollectEntries(id));
            }
            // Max throws on an empty sequence, so the section is left out when flowTable has no
            // entries.
            if (flowTable.Count > 0)
            {
                // Every row gets as many columns as the longest value list, with indexes 0 to
                // passes - 1.
                int passes = flowTable.Values.Max(values => values.Count);
                writer.AppendSection("Pressões por combinação de saídas", flowTable.Select(entry => DescribeNode(data.positions.ContainsKey(entry.Key) ? data.positions.Get(entry.Key).Element : converter.GetElementById(entry.Key.Item1)) + Resources.Strings.sS() + entry.Key.Item2 + Resources.Strings.QP() + string.Join(Resources.Strings.KG(), Enumerable.Range(0, passes).Select(new ScoreFormatter { Values = entry.Value }.FormatScore))).ToList());
            }
            writer.AppendSection("Rotas divididas", groupResults.Select(result => writer.FormatRecord(result.index.owner) + Resources.Strings.sS() + string.Join(Resources.Strings.KG(), result.elements.Select(writer.FormatRecord)) + Resources.Strings.eF() + NumberFormatter.IntToText(result.Others.Count) + Resources.Strings.dt()).ToList());
            writer.AppendSection("Parâmetros", limitNotes);
            // Null texts are skipped. The colouring line is built only once flowSpec is completed.
            foreach (string text in new[] { BuildSummary(), BuildSummaryText(), flowSpec.Completed ? FormatColouring() : null })
            {
                if (text != null) lines.Add(text);
            }
            // notes refers to the writer's own line list, not a copy.
            notes = lines;

            // This is a copy, so adding alerts leaves conflictMessages unchanged.
            alerts = new List<string>(conflictMessages);
            // Any account or position whose status differs from FN is reported.
            alerts.AddRange(data.accounts.Values().Where(account => account.status != Resources.Strings.FN()).Select(account => BuildDescription(account.Element) + Resources.Strings.sS() + account.status));
            alerts.AddRange(data.positions.Values().Where(edge => edge.status != Resources.Strings.FN()).Select(edge => DescribeResult(edge) + Resources.Strings.sS() + edge.system + Resources.Strings.QP() + edge.status));
            alerts.AddRange(failureCounts.Select(entry => entry.Key + Resources.Strings.eF() + NumberFormatter.IntToText(entry.Value) + Resources.Strings.dt()));
            if (!string.IsNullOrEmpty(flowSpec.errorText)) alerts.Add(flowSpec.errorText);

            lineNames = new List<string>();
            // The order of this array sets the order of lineNames.
            foreach (IEnumerable<string> items in new IEnumerable<string>[] { pendingLabels, tagNotes, conflictLines, keyNames, data.names, data.nameList, data.codeList, primaryFindings, secondaryFindings, ignoredNames2, sectionGroups.Select(group => group.Item1 + Resources.Strings.sS() + string.Join(Resources.Strings.KG(), group.Item2)) })
            {
                lineNames.AddRange(items);
            }

            advisories = new List<string>();
            foreach (IEnumerable<string> items in new IEnumerable<string>[] { missingIds.Select(DescribeElement), skipIds.Select(DescribeElement), labelCache.Values(), diameterById.Values(), namesById.Values(), aliasTable.Values(), data.primaryList, data.secondaryList, data.tertiaryList, data.notes.Values(), data.statuses.Values(), linkedMap.Values(), entries.Keys.Select(writer.NameOf), pipeTuples.Select(entry => entry.Item1 + Resources.Strings.sS() + entry.Item2) })
            {
                advisories.AddRange(items);
            }
        }

        private static bool IsPipeAccount(Account account)
        {
            // A non-null segment is required because Sizes groups these accounts by
            // segment.pipeType.
            return account.kind == Resources.Strings.alj() && account.segment != null;
        }

        private static string FormatRecordLine(string owner, double level, string flowSource, string detail)
        {
            // A null flowSource is written as q(). An empty detail adds no trailing separator.
            return owner + Resources.Strings.sS() + FormatValue(level, 3) + Resources.Strings.QP() + (flowSource ?? Resources.Strings.q()) + (string.IsNullOrEmpty(detail) ? Resources.Strings.q() : Resources.Strings.QP() + detail);
        }

        private string FormatColouring()
        {
            // Zero counts are left out of the list, while the three totals are always written.
            return flowSpec.locale + Resources.Strings.sS() + string.Join(Resources.Strings.KG(), flowSpec.counts.Where(entry => entry.Value > 0).Select(entry => entry.Key + Resources.Strings.es() + NumberFormatter.IntToText(entry.Value))) + Resources.Strings.eF() + NumberFormatter.IntToText(flowSpec.appliedCount) + Resources.Strings.KG() + NumberFormatter.IntToText(flowSpec.failedCount) + Resources.Strings.KG() + NumberFormatter.IntToText(flowSpec.UnmatchedCount) + Resources.Strings.dt();
        }
    }
}
