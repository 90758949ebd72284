/*
 * Classifies named spaces by keyword rules on accent-free search keys, builds one export entry per
 * space, and turns each entry into a text document and a one-line summary. BuildExportRows is the
 * entry point. For each space it calls GetClassification, ToFileName and ResolveStatus, sorts the
 * space's lines into active, grouped or note-only buckets, and matches acronyms against a tag
 * list. BuildDocument and BuildSummary read only a finished ExportEntry, so they must run after
 * BuildExportRows has filled it. The nested classes hold data, and the text that shapes keys and
 * output comes from the Strings resource accessors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Strings = Resources.Strings;

namespace Catalog
{
    public static class SheetExport
    {
        public const string ExportBasePrefix = "EXPORTAR_BASE_";
        public const string BuildBase = "MONTAR_BASE";
        public const string ExportLinesKey = "export_linhas";
        public const string TemplateFileName = "Template S5 - Em Andamento DOADOR_R04.rvt";
        public const int FormatVersion = 1;
        public const string WaterSystem = "Água";
        public const string SewerSystem = "Esgoto";
        public const string StormSystem = "Pluvial";
        public const string FireSystem = "Incêndio";
        public const string ExportAction = "exportar";
        public const string ConfirmAction = "confirmar";
        public const string OutsideState = "fora";
        public const string BlockedState = "bloqueada";

        /// <summary>
        /// Wraps value between the Strings.BFB() prefix and one of two suffixes: Strings.BDa() when
        /// confirm is true, Strings.q() otherwise.
        /// </summary>
        public static string AppendSuffixed(string value, bool confirm)
        {
            return Strings.BFB() + value + (confirm ? Strings.BDa() : Strings.q());
        }

        /// <summary>
        /// Builds the form that every keyword rule compares against. FormD decomposition splits
        /// accents into separate marks, which are dropped; letters and digits are lowercased, and
        /// any other character splits words. For "Sala  de Água-2" the words are sala, de, agua and
        /// 2. They are joined with Strings.es(), and the same string is added at both ends, so a
        /// rule key can match a whole word. Null input is treated as Strings.q().
        /// </summary>
        public static string ToSearchKey(string text)
        {
            string normalizado = (text ?? Strings.q()).Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            foreach (char ch in normalizado)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
            }
            // RemoveEmptyEntries collapses runs of separators, so double spaces and leading or
            // trailing punctuation leave no empty words.
            string[] partes = sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Concat(Strings.es(), string.Join(Strings.es(), partes), Strings.es());
        }

        /// <summary>
        /// Replaces every Strings.es() in the search key with Strings.q(), so IsExcluded tests its
        /// markers against a form where word boundaries no longer split them.
        /// </summary>
        private static string ToCompactKey(string text)
        {
            return ToSearchKey(text).Replace(Strings.es(), Strings.q());
        }

        /// <summary>
        /// Uses ordinal string.Contains. text must not be null; this holds for every caller here
        /// because they pass ToSearchKey output. An empty word list yields false.
        /// </summary>
        private static bool ContainsAny(string text, params string[] palavras)
        {
            return palavras.Any(palavra => text.Contains(palavra));
        }

        /// <summary>
        /// Tests the compact key for four fixed markers. A match anywhere in the name counts,
        /// whatever its accents, case or punctuation.
        /// </summary>
        public static bool IsExcluded(string name)
        {
            string textoCompacto = ToCompactKey(name);
            return textoCompacto.Contains(Strings.BFb())
                || textoCompacto.Contains(Strings.BFC())
                || textoCompacto.Contains(Strings.BFc())
                || textoCompacto.Contains(Strings.BFD());
        }

        /// <summary>
        /// Exclusion is checked first, so an excluded name returns Strings.BFd() even when
        /// isBlocked would also accept it. A null predicate is skipped, and a null name reaches the
        /// predicate as Strings.q(). BuildExportRows treats a result with at least one character as
        /// a status and a zero-length result as none.
        /// </summary>
        public static string ResolveStatus(string name, Func<string, bool> isBlocked)
        {
            if (IsExcluded(name)) return Strings.BFd();
            if (isBlocked != null && isBlocked(name ?? Strings.q())) return Strings.BFE();
            return Strings.q();
        }

        /// <summary>
        /// Produces an ASCII slug for keys. Accents are stripped as in ToSearchKey, ASCII letters,
        /// digits and '-' keep their case, and each run of other characters becomes one '_' that
        /// never starts the slug. For "  Sala de Água!" the slug before the replacement loop is
        /// "Sala_de_Agua": the leading spaces add nothing, each inner space adds one '_', and the
        /// '_' from '!' is trimmed. Non-ASCII characters without a base letter, such as 'ß', act as
        /// separators.
        /// </summary>
        public static string ToFileName(string text)
        {
            string sem = (text ?? Strings.q()).Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char ch in sem)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '-') sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '_') sb.Append('_');
            }
            string slug = sb.ToString().Trim('_', '-');
            while (slug.Contains(Strings.BFe())) slug = slug.Replace(Strings.BFe(), Strings.S());
            // Caps the slug at 80 characters and trims any separator the cut leaves at the end. A
            // slug with nothing left falls back to Strings.BFF().
            if (slug.Length > 80) slug = slug.Substring(0, 80).TrimEnd('_', '-');
            return slug.Length == 0 ? Strings.BFF() : slug;
        }

        /// <summary>
        /// Flattens the acronym groups in order and keeps only the first occurrence of each string,
        /// so one group may repeat members of another. For groups {X} then {Y, X} the result is X,
        /// Y. Keywords is stored as the array passed in, and with no groups Acronyms is empty.
        /// </summary>
        private static Classification CreateClassification(string category, string subcategory, string[] keywords, params string[][] acronymGroups)
        {
            var sigla = new List<string>();
            foreach (string[] grupo in acronymGroups)
            {
                foreach (string item in grupo)
                {
                    if (!sigla.Contains(item)) sigla.Add(item);
                }
            }
            var r = new Classification { Category = category, Subcategory = subcategory, Keywords = keywords, Acronyms = sigla.ToArray() };
            return r;
        }

        /// <summary>
        /// Rules are tried top to bottom and the first one whose words occur in the search key
        /// wins, so earlier rules shadow later ones. Moving a rule changes results for names that
        /// match several rules. The restricted flag matters only in the Strings.BFM() branch, where
        /// it picks the secondary acronym list over the primary one. A name matching no rule gets
        /// category Strings.BFJ() with subcategory Strings.BfK(); like the first two rules, it has
        /// no keywords or acronyms.
        /// </summary>
        public static Classification GetClassification(string name)
        {
            string s = ToSearchKey(name);
            // A name counts as restricted when its key starts with Strings.BFf() or contains
            // either of two other words. The flag is computed once and read only in the branch
            // below.
            bool restrito = s.StartsWith(Strings.BFf()) || ContainsAny(s, Strings.BFG(), Strings.BFg());

            if (ContainsAny(s, Strings.BFH(), Strings.BFh(), Strings.BFI(), Strings.BFi()))
                return CreateClassification(Strings.BFJ(), Strings.BFj(), new string[0]);
            if (ContainsAny(s, Strings.BFK(), Strings.BFk(), Strings.BFL()))
                return CreateClassification(Strings.BFJ(), Strings.BFl(), new string[0]);
            if (ContainsAny(s, Strings.BFM()))
            {
                if (!restrito)
                    return CreateClassification(Strings.BFm(), Strings.BFN(), new[] { Strings.BFn() }, PrimaryAcronyms);
                return CreateClassification(Strings.BFm(), Strings.BFO(), new[] { Strings.BFn() }, SecondaryAcronyms);
            }
            if (ContainsAny(s, Strings.BFo()))
                return CreateClassification(Strings.BFm(), Strings.BFP(), new[] { Strings.BFn() }, PrimaryAndSecondaryAcronyms);
            if (ContainsAny(s, Strings.BFp()))
            {
                if (ContainsAny(s, Strings.BFQ(), Strings.BFq(), Strings.BFR(), Strings.BFr()))
                    return CreateClassification(Strings.BFm(), Strings.BFS(), new[] { Strings.BFs() }, QuinaryTailAcronyms);
                return CreateClassification(Strings.BFm(), Strings.BFT(), new[] { Strings.BFn() }, SecondaryAcronyms);
            }
            if (ContainsAny(s, Strings.BFt()))
                return CreateClassification(Strings.BFm(), Strings.BFU(), new[] { Strings.BFn() }, SecondaryAcronyms);
            // Both words must be present. A name with only Strings.BFu() falls to the next rule
            // and gets the primary acronyms instead.
            if (ContainsAny(s, Strings.BFu()) && ContainsAny(s, Strings.BFV()))
                return CreateClassification(Strings.BFm(), Strings.BFv(), new[] { Strings.BFW() }, QuaternaryAcronyms);
            if (ContainsAny(s, Strings.BFu()))
                return CreateClassification(Strings.BFm(), Strings.BFw(), new[] { Strings.BFn() }, PrimaryAcronyms);
            if (ContainsAny(s, Strings.BFX()))
                return CreateClassification(Strings.BFm(), Strings.BFx(), new[] { Strings.BFY(), Strings.BFW() }, new[] { Strings.BED() }, QuaternaryAcronyms);
            if (ContainsAny(s, Strings.BFy()))
                return CreateClassification(Strings.BFm(), Strings.BFZ(), new[] { Strings.BFY(), Strings.BFW() }, TertiaryAcronyms, new[] { Strings.BEJ() }, QuaternaryTailAcronyms);
            if (ContainsAny(s, Strings.BFz()))
                return CreateClassification(Strings.BFm(), Strings.BfA(), new[] { Strings.BFY(), Strings.BFW() }, TertiaryAcronyms, new[] { Strings.BEJ() }, QuaternaryTailAcronyms);
            if (ContainsAny(s, Strings.Bfa(), Strings.BfB()))
                return CreateClassification(Strings.BFm(), Strings.Bfb(), new[] { Strings.BFY() }, TertiaryAcronyms);
            if (ContainsAny(s, Strings.BfC()) && ContainsAny(s, Strings.Bfc()))
                return CreateClassification(Strings.BFm(), Strings.BfD(), new[] { Strings.BFn() }, PrimaryAcronyms);
            if (ContainsAny(s, Strings.Bfd()))
                return CreateClassification(Strings.BFm(), Strings.BfE(), new[] { Strings.BFs() }, QuinaryAcronyms);
            if (ContainsAny(s, Strings.Bfe()))
                return CreateClassification(Strings.BfF(), Strings.Bff(), new[] { Strings.BFs() }, QuinaryAcronyms);
            // Needs one word from each of the two lists. Only then does the Strings.BfF() category
            // get this subcategory and the single Strings.Ij() acronym.
            if (ContainsAny(s, Strings.BfG(), Strings.Bfg()) && ContainsAny(s, Strings.BfH(), Strings.Bfh(), Strings.BfI(), Strings.Bfi(), Strings.BfJ()))
                return CreateClassification(Strings.BfF(), Strings.Bfj(), new[] { Strings.BFn() }, new[] { Strings.Ij() });
            return CreateClassification(Strings.BFJ(), Strings.BfK(), new string[0]);
        }

        /// <summary>
        /// Returns one sorted entry per space; null spaces or tags count as empty. The optional
        /// isBlocked predicate is consulted for the space name, for each grouped line's group, and
        /// for each fixture's tag, family and model, so it can run many times per space.
        /// </summary>
        public static List<ExportEntry> BuildExportRows(
            IEnumerable<Space> spaces,
            IEnumerable<Tag> tags,
            Func<string, bool> isBlocked)
        {
            // Materialized once because the acronym loop scans the tags again for every acronym of
            // every space.
            List<Tag> tagList = (tags ?? new Tag[0]).ToList();
            var resultados = new List<ExportEntry>();
            // The set is case-insensitive, so slugs that differ only by case collide and get
            // numbered suffixes.
            var chavesUsadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Space space in spaces ?? new Space[0])
            {
                Classification classification = GetClassification(space.Name);
                var entry = new ExportEntry { OriginalName = space.Name, Space = space, Category = classification.Category, Subcategory = classification.Subcategory };
                entry.Keywords.AddRange(classification.Keywords);
                entry.Acronyms.AddRange(classification.Acronyms);

                string chave = ToFileName(space.Name);
                string chaveBase = chave;
                int sufixo = 2;
                while (!chavesUsadas.Add(chave)) chave = chaveBase + Strings.S() + sufixo++;
                entry.UniqueKey = chave;

                // A blocked name overrides the classified category and subcategory. This also
                // changes NeedsReview, because NeedsReview is derived from Category.
                if (isBlocked != null && isBlocked(space.Name ?? Strings.q()))
                {
                    entry.Category = Strings.Bfk();
                    entry.Subcategory = Strings.BfL();
                }

                // Runs after the blocked override and reads the category as it stands then. A
                // space that needs review and has no fixtures is reassigned.
                if (entry.NeedsReview && space.Fixtures.Count == 0)
                {
                    entry.Category = Strings.Bfk();
                    entry.Subcategory = Strings.Bfl();
                }

                // Lines labelled Strings.Cpk() are skipped here, and CountPending excludes the
                // same label, so the two counts stay consistent.
                foreach (ExportLine line in space.Lines.Where(l => l.Label != Strings.Cpk()))
                {
                    // A line without a group gets no status or grouping; it only adds a note built
                    // from its label, amount and unit.
                    if (string.IsNullOrEmpty(line.Group))
                    {
                        entry.Notes.Add(Strings.BfM() + line.Label + Strings.es() + line.Amount + Strings.Bfm() + line.Unit + Strings.dt());
                        continue;
                    }

                    // Any non-empty status moves the line to ActiveLines. StatusMappings keeps one
                    // mapping per distinct group, with the status of the first line seen for that
                    // group.
                    string status = ResolveStatus(line.Group, isBlocked);
                    if (status.Length > 0)
                    {
                        entry.ActiveLines.Add(line);
                        if (!entry.StatusMappings.Any(mapping => mapping.Source == line.Group))
                        {
                            entry.StatusMappings.Add(new StatusMapping { Source = line.Group, Target = status });
                        }
                    }
                    else
                    {
                        // GroupedLines is a list rather than a dictionary, so groups keep the
                        // order in which they were first seen. Each group keeps its distinct units
                        // in first-seen order, compared with default string equality.
                        int indice = entry.GroupedLines.FindIndex(group => group.Key == line.Group);
                        if (indice < 0)
                        {
                            entry.GroupedLines.Add(new KeyValuePair<string, List<string>>(line.Group, new List<string>()));
                            indice = entry.GroupedLines.Count - 1;
                        }
                        if (!entry.GroupedLines[indice].Value.Contains(line.Unit))
                        {
                            entry.GroupedLines[indice].Value.Add(line.Unit);
                        }
                    }
                }

                // The count is taken after the loop, so the note reports every line moved to
                // ActiveLines for this space.
                if (entry.ActiveLines.Count > 0)
                {
                    entry.Notes.Add(entry.ActiveLines.Count + Strings.BfN());
                }
                // Reads NeedsReview again, with the category possibly reassigned above.
                if (entry.NeedsReview && entry.GroupedLines.Count == 0)
                {
                    entry.Notes.Add(Strings.Bfn());
                }

                // Adds one note per flagged fixture, so the same text can appear several times in
                // Notes. A null predicate adds none.
                foreach (Fitting fitting in space.Fixtures)
                {
                    if (isBlocked != null && (isBlocked(fitting.Tag) || isBlocked(fitting.Family) || isBlocked(fitting.Model)))
                    {
                        entry.Notes.Add(Strings.BfO());
                    }
                }

                foreach (string sigla in entry.Acronyms)
                {
                    // A title match is tried first (trimmed, case-insensitive). Only when that
                    // fails is the code compared through the TextHelpers.StandardCatalog entry whose Abbreviation equals
                    // the acronym, using search keys on both sides.
                    Tag correspondencia = tagList.FirstOrDefault(tag => string.Equals((tag.Title ?? Strings.q()).Trim(), sigla, StringComparison.OrdinalIgnoreCase));
                    if (correspondencia == null)
                    {
                        TextHelpers.CatalogEntry candidato = TextHelpers.StandardCatalog.FirstOrDefault(item => item.Abbreviation == sigla);
                        if (candidato != null)
                        {
                            correspondencia = tagList.FirstOrDefault(tag => ToSearchKey(tag.Code) == ToSearchKey(candidato.Name));
                        }
                    }

                    // Each acronym lands in exactly one place: UnmatchedTerms when neither lookup
                    // found a tag, otherwise MatchedCategories. MatchedCategories holds each tag
                    // object once, even when several acronyms resolve to it.
                    if (correspondencia == null)
                    {
                        entry.UnmatchedTerms.Add(sigla);
                    }
                    else if (!entry.MatchedCategories.Contains(correspondencia))
                    {
                        entry.MatchedCategories.Add(correspondencia);
                    }
                }

                if (entry.UnmatchedTerms.Count > 0)
                {
                    entry.Notes.Add(Strings.Bfo() + string.Join(Strings.dr(), entry.UnmatchedTerms));
                }

                // Taken from the final category, after any overrides above.
                entry.IsPrimary = entry.Category == Strings.BFm();
                resultados.Add(entry);
            }

            // Entries that need review sort first. Next comes the position of the first keyword in
            // SystemOrder: a keyword missing from it gives -1 and sorts before the listed systems,
            // and an entry with no keyword gives 9 and sorts after them. Last is the search key,
            // compared ordinally. OrderBy is stable, so ties keep input order.
            return resultados
                .OrderBy(entry => entry.NeedsReview ? 0 : 1)
                .ThenBy(entry => entry.Keywords.Count != 0 ? Array.IndexOf(SystemOrder, entry.Keywords[0]) : 9)
                .ThenBy(entry => ToSearchKey(entry.OriginalName), StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Starts with Strings.aMC() and ends with a plain '"'. Quote, backslash, newline, carriage
        /// return and tab get fixed replacements. Any other character below U+0020 becomes
        /// Strings.o() followed by its code formatted with Strings.P(). Characters at or above
        /// U+0020, including non-ASCII ones, pass through unchanged, and null is treated as
        /// Strings.q().
        /// </summary>
        public static string ToQuotedJson(string value)
        {
            StringBuilder sb = new StringBuilder(Strings.aMC());
            foreach (char ch in value ?? Strings.q())
            {
                switch (ch)
                {
                    case '"':
                        sb.Append(Strings.L());
                        continue;
                    case '\\':
                        sb.Append(Strings.l());
                        continue;
                    case '\n':
                        sb.Append(Strings.N());
                        continue;
                    case '\r':
                        sb.Append(Strings.n());
                        continue;
                    case '\t':
                        sb.Append(Strings.O());
                        continue;
                }

                // The switch continues past the five handled characters, so this test sees only
                // the remaining control characters.
                if (ch < ' ')
                {
                    int codigo = ch;
                    sb.Append(Strings.o()).Append(codigo.ToString(Strings.P()));
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Math.Round rounds half to even by default, so 0.125 becomes 0.12 before formatting.
        /// Invariant culture keeps the decimal separator a '.' whatever the machine culture.
        /// </summary>
        private static string FormatNumber(double value)
        {
            return Math.Round(value, 2).ToString(Strings.Kq(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quotes each value with ToQuotedJson and joins them with Strings.dr() between
        /// Strings.qY() and Strings.ss(). Null yields the opening and closing strings with nothing
        /// between.
        /// </summary>
        private static string ToJsonArray(IEnumerable<string> values)
        {
            return Strings.qY() + string.Join(Strings.dr(), (values ?? new string[0]).Select(ToQuotedJson)) + Strings.ss();
        }

        /// <summary>
        /// Writes the entry's fields in a fixed order, each followed by Strings.BfQ(), and then six
        /// list sections. translate is applied only to the title, status-mapping sources, notes and
        /// metadata values; keys, names, categories and codes are written as they are. A null
        /// translate leaves all text unchanged. A null Space gives an empty level and empty fixture
        /// and line sections, and metadata pairs appear in the dictionary's enumeration order.
        /// </summary>
        public static string BuildDocument(ExportEntry entry, string title, DateTime exportedAt, string source, IDictionary<string, string> metadata, Func<string, string> translate)
        {
            Func<string, string> formatter = translate ?? (text => text);
            StringBuilder sb = new StringBuilder();
            sb.Append(Strings.BfP());
            sb.Append(Strings.Bfp()).Append(FormatVersion).Append(Strings.BfQ());
            // source is wrapped in Strings.BfR() and Strings.Bfr() before quoting, so the quoted
            // value contains both.
            sb.Append(Strings.Bfq()).Append(ToQuotedJson(Strings.BfR() + source + Strings.Bfr())).Append(Strings.BfQ());
            sb.Append(Strings.BfS()).Append(ToQuotedJson(exportedAt.ToString(Strings.Bfs(), CultureInfo.InvariantCulture))).Append(Strings.BfQ());
            sb.Append(Strings.BfT()).Append(ToQuotedJson(formatter(title))).Append(Strings.BfQ());
            sb.Append(Strings.Bft()).Append(ToQuotedJson(entry.UniqueKey)).Append(Strings.BfQ());
            sb.Append(Strings.BfU()).Append(ToQuotedJson(entry.UniqueKey + Strings.Bfu())).Append(Strings.BfQ());
            sb.Append(Strings.BfV()).Append(ToQuotedJson(entry.OriginalName)).Append(Strings.BfQ());
            sb.Append(Strings.Bfv()).Append(ToJsonArray(entry.Keywords)).Append(Strings.BfQ());
            sb.Append(Strings.BfW()).Append(ToQuotedJson(entry.Category)).Append(Strings.BfQ());
            sb.Append(Strings.Bfw()).Append(ToQuotedJson(entry.Subcategory)).Append(Strings.BfQ());
            sb.Append(Strings.BfX()).Append(ToQuotedJson(entry.Space?.Level ?? Strings.q())).Append(Strings.BfQ());

            // Every list section follows the same pattern: an opening string, items joined with
            // Strings.LY(), then Strings.Bfy() when there were items or Strings.BfY() when there
            // were none.
            sb.Append(Strings.Bfx());
            sb.Append(string.Join(Strings.LY(), entry.MatchedCategories.Select(tag =>
                Strings.cmk() + ToQuotedJson(tag.Title) + Strings.cmL() + ToQuotedJson(tag.Code) + Strings.cml() + ToQuotedJson(tag.Note) + Strings.Ckg())));
            sb.Append(entry.MatchedCategories.Count > 0 ? Strings.Bfy() : Strings.BfY());

            sb.Append(Strings.BfZ()).Append(ToJsonArray(entry.UnmatchedTerms)).Append(Strings.BfQ());

            List<Fitting> fixtures = entry.Space?.Fixtures ?? new List<Fitting>();
            sb.Append(Strings.Bfz());
            sb.Append(string.Join(Strings.LY(), fixtures.Select(fitting =>
                Strings.cmM() + ToQuotedJson(fitting.Tag) + Strings.cmm() + ToQuotedJson(fitting.Family) + Strings.cmN() + ToQuotedJson(fitting.Model)
                + Strings.cmn() + FormatNumber(fitting.Width) + Strings.cmO() + FormatNumber(fitting.Height) + Strings.cmo() + fitting.Index + Strings.Ckg())));
            sb.Append(fixtures.Count > 0 ? Strings.Bfy() : Strings.BfY());

            // Leaves out lines already in ActiveLines, compared by reference since ExportLine does
            // not override Equals. Lines labelled Strings.Cpk() are not filtered here, so they
            // still appear.
            List<ExportLine> lines = (entry.Space?.Lines ?? new List<ExportLine>()).Where(line => !entry.ActiveLines.Contains(line)).ToList();
            sb.Append(Strings.BGA());
            sb.Append(string.Join(Strings.LY(), lines.Select(line =>
                Strings.cmP() + ToQuotedJson(line.Label) + Strings.cmp() + line.Amount + Strings.cmQ() + ToQuotedJson(line.Group) + Strings.cmq() + ToQuotedJson(line.Unit) + Strings.Ckg())));
            sb.Append(lines.Count > 0 ? Strings.Bfy() : Strings.BfY());

            sb.Append(Strings.BGa());
            sb.Append(string.Join(Strings.LY(), entry.GroupedLines.Select(group =>
                Strings.cmM() + ToQuotedJson(group.Key) + Strings.cmR() + ToJsonArray(group.Value) + Strings.Ckg())));
            sb.Append(entry.GroupedLines.Count > 0 ? Strings.Bfy() : Strings.BfY());

            sb.Append(Strings.BGB());
            // Only the source group passes through translate; the target status is written as
            // resolved.
            sb.Append(string.Join(Strings.LY(), entry.StatusMappings.Select(mapping =>
                Strings.cmM() + ToQuotedJson(formatter(mapping.Source)) + Strings.cmr() + ToQuotedJson(mapping.Target) + Strings.Ckg())));
            sb.Append(entry.StatusMappings.Count > 0 ? Strings.Bfy() : Strings.BfY());

            sb.Append(Strings.BGb()).Append(ToJsonArray(entry.Notes.Select(formatter))).Append(Strings.BfQ());

            sb.Append(Strings.BGC());
            List<KeyValuePair<string, string>> pares = (metadata ?? new Dictionary<string, string>()).ToList();
            sb.Append(string.Join(Strings.LY(), pares.Select(pair =>
                Strings.cmS() + ToQuotedJson(pair.Key) + Strings.eg() + ToQuotedJson(formatter(pair.Value)))));
            // Closes the metadata section with Strings.BGD() or Strings.BGc(), depending on
            // whether there were pairs. One more Strings.BGc() then ends the whole document.
            sb.Append(pares.Count > 0 ? Strings.BGD() : Strings.BGc());
            sb.Append(Strings.BGc());
            return sb.ToString();
        }

        /// <summary>
        /// Puts the upper-cased category, keywords, name, the counts of groups, pending lines and
        /// fixtures, and the acronyms on one line. Empty keyword or acronym lists show
        /// Strings.pw(), and the unmatched-term part is added only when there are unmatched terms.
        /// Category must not be null, since ToUpperInvariant is called on it directly. A null Space
        /// gives zero fixtures and zero pending.
        /// </summary>
        public static string BuildSummary(ExportEntry entry)
        {
            int totalFixtures = entry.Space?.Fixtures.Count ?? 0;
            return entry.Category.ToUpperInvariant()
                + Strings.Jy()
                + (entry.Keywords.Count == 0 ? Strings.pw() : string.Join(Strings.EL(), entry.Keywords))
                + Strings.Jy()
                + entry.OriginalName
                + Strings.Jy()
                + entry.GroupedLines.Count
                + Strings.BGd()
                + entry.CountPending
                + Strings.BGE()
                + totalFixtures
                + Strings.BGe()
                + (entry.Acronyms.Count == 0 ? Strings.pw() : string.Join(Strings.dr(), entry.Acronyms))
                + (entry.UnmatchedTerms.Count > 0 ? Strings.BGF() + string.Join(Strings.dr(), entry.UnmatchedTerms) + Strings.dt() : Strings.q());
        }

        /// <summary>
        /// The order of these four keywords sets the order in which BuildExportRows sorts entries
        /// by their first keyword. These fields are declared after the methods, but static
        /// initialization still completes before the methods read them.
        /// </summary>
        public static readonly string[] SystemOrder = { Strings.BFn(), Strings.BFY(), Strings.BFW(), Strings.BFs() };
        /// <summary>
        /// PrimaryAndSecondaryAcronyms holds every member of the primary and secondary lists. Each
        /// Tail list holds the last members of its full list, so rules using a Tail list share
        /// acronyms with rules using the full one.
        /// </summary>
        private static readonly string[] PrimaryAcronyms = { Strings.Ij(), Strings.Bds(), Strings.BdZ(), Strings.BEB() };
        private static readonly string[] SecondaryAcronyms = { Strings.akw(), Strings.BdX() };
        private static readonly string[] PrimaryAndSecondaryAcronyms = { Strings.Ij(), Strings.Bds(), Strings.akw(), Strings.BdX(), Strings.BdZ(), Strings.BEB() };
        private static readonly string[] TertiaryAcronyms = { Strings.BED(), Strings.BEF(), Strings.BEH() };
        private static readonly string[] QuaternaryAcronyms = { Strings.BEJ(), Strings.BEL(), Strings.BEm(), Strings.BEo(), Strings.BEq() };
        private static readonly string[] QuaternaryTailAcronyms = { Strings.BEo(), Strings.BEq() };
        private static readonly string[] QuinaryAcronyms = { Strings.BEs(), Strings.BEV(), Strings.BEx(), Strings.BeA() };
        private static readonly string[] QuinaryTailAcronyms = { Strings.BEV(), Strings.BEx(), Strings.BeA() };

        public sealed class ExportLine
        {
            public int Amount;
            public long Code;
            public string Label = Strings.q();
            public string Group = Strings.q();
            public string Unit = Strings.q();
        }

        public sealed class Fitting
        {
            public double Width;
            public double Height;
            public int Index;
            public long Length;
            public string Tag = Strings.q();
            public string Family = Strings.q();
            public string Model = Strings.q();
        }

        public sealed class Space
        {
            public long Number;
            public string Name = Strings.q();
            public string Level = Strings.q();
            public List<Fitting> Fixtures = new List<Fitting>();
            public List<ExportLine> Lines = new List<ExportLine>();
        }

        public sealed class Tag
        {
            public long Rank;
            public string Code = Strings.q();
            public string Title = Strings.q();
            public string Note = Strings.q();
        }

        public sealed class Classification
        {
            public string[] Keywords = new string[0];
            public string[] Acronyms = new string[0];
            public string Category = Strings.BfF();
            public string Subcategory = Strings.q();
        }

        public sealed class StatusMapping
        {
            public string Source = Strings.q();
            public string Target = Strings.q();
        }

        /// <summary>
        /// Holds everything BuildExportRows derives for one space. BuildDocument and BuildSummary
        /// only read it.
        /// </summary>
        public sealed class ExportEntry
        {
            public bool IsPrimary;
            public Space Space;

            /// <summary>
            /// True for categories Strings.BFm() and Strings.BfF(). It is computed from Category on
            /// each read, so reassigning Category changes it at once.
            /// </summary>
            public bool NeedsReview
            {
                get { return Category == Strings.BFm() || Category == Strings.BfF(); }
            }

            /// <summary>
            /// Counts the space's lines not labelled Strings.Cpk() and subtracts ActiveLines, which
            /// holds only such lines. The result is the number of grouped plus ungrouped lines:
            /// five lines with one labelled Strings.Cpk() and two active give 2. Without a Space it
            /// is 0.
            /// </summary>
            public int CountPending
            {
                get
                {
                    if (Space != null)
                    {
                        return Space.Lines.Count(line => line.Label != Strings.Cpk()) - ActiveLines.Count;
                    }
                    return 0;
                }
            }

            public string UniqueKey = Strings.q();
            public string OriginalName = Strings.q();
            public string Category = Strings.q();
            public string Subcategory = Strings.q();
            public List<string> Keywords = new List<string>();
            public List<string> Acronyms = new List<string>();
            public List<string> UnmatchedTerms = new List<string>();
            public List<string> Notes = new List<string>();
            /// <summary>
            /// Tags matched by acronym, each tag object listed once.
            /// </summary>
            public List<Tag> MatchedCategories = new List<Tag>();
            /// <summary>
            /// Each group name paired with its distinct units, kept as a list to preserve
            /// first-seen order.
            /// </summary>
            public List<KeyValuePair<string, List<string>>> GroupedLines = new List<KeyValuePair<string, List<string>>>();
            public List<StatusMapping> StatusMappings = new List<StatusMapping>();
            public List<ExportLine> ActiveLines = new List<ExportLine>();
        }
    }
}
