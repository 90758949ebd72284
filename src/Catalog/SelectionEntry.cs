/*
 * Holds three per-project selection slots and stores them in a text file under the user's
 * application data folder, whose rows Load splits on tabs. The same file also holds
 * text-formatting helpers and network-walking rules. PointSelection.Load reads only the rows whose
 * first column matches the project name. Save rewrites the file, keeping other projects' rows and
 * replacing this project's rows with its non-null slots. UiText builds display strings by joining
 * values with resource strings and maps null inputs to fixed placeholders. NetworkRules walks
 * element links through caller-supplied functions: a bounded breadth-first search that avoids
 * non-potable systems, and an unbounded closure that grows a set in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ALVARIX.Norralin.Pressao;
using Strings = Resources.Strings;

namespace Catalog
{
    /// <summary>
    /// Clone is a shallow copy, and since the fields are strings and a long, changing a field on
    /// the clone never affects the original.
    /// </summary>
    internal sealed class SelectionEntry
    {
        public string Identifier;
        public long Quantity;
        public string Note;

        public SelectionEntry Clone()
        {
            return (SelectionEntry)MemberwiseClone();
        }
    }

    /// <summary>Memória "última escolha" de cada tipo de análise (pickers + recalcular).</summary>
    internal sealed class PointSelection
    {

        /// <summary>
        /// SlotLabels, SlotKeys and Slots share one order, indexed by the CampoSelecao value cast
        /// to int; SlotKeys holds the token written in the second column of each saved row.
        /// </summary>
        public static readonly string[] SlotLabels = { Strings.BCR(), Strings.BCr(), Strings.BCS() };
        private static readonly string[] SlotKeys = { Strings.BCs(), Strings.aTL(), Strings.zW() };

        /// <summary>
        /// There are exactly three slots; a CampoSelecao value outside 0 to 2 makes the indexer and
        /// Assign throw IndexOutOfRangeException.
        /// </summary>
        private readonly SelectionEntry[] Slots = new SelectionEntry[3];

        public string ProjectName = Strings.q();

        /// <summary>
        /// Notes are copied by Clone but are neither written by Save nor filled by Load.
        /// </summary>
        public readonly List<string> Notes = new List<string>();

        public SelectionEntry this[CampoSelecao campo]
        {
            get => Slots[(int)campo];
            // Setting a slot through the indexer skips the duplicate clearing that Assign does.
            set => Slots[(int)campo] = value;
        }

        public bool IsEmpty
        {
            get { return Slots.All(h => h == null); }
        }

        public PointSelection Clone()
        {
            // Each slot entry is cloned and Notes are copied into a new list, so editing the clone
            // leaves this instance unchanged.
            PointSelection c = new PointSelection { ProjectName = ProjectName };
            for (int i = 0; i < 3; i++)
            {
                c.Slots[i] = Slots[i]?.Clone();
            }
            c.Notes.AddRange(Notes);
            return c;
        }

        /// <summary>
        /// After Assign, the assigned identifier sits in no other slot. For example, if slot 0
        /// holds identifier A and A is assigned to slot 2, slot 0 becomes null before slot 2 is
        /// set. A null value clears only the target slot, and identifiers are compared with
        /// ordinal, case-sensitive equality.
        /// </summary>
        public void Assign(CampoSelecao campo, SelectionEntry valor)
        {
            if (valor != null)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (i != (int)campo && Slots[i] != null && Slots[i].Identifier == valor.Identifier)
                    {
                        Slots[i] = null;
                    }
                }
            }
            Slots[(int)campo] = valor;
        }

        private bool KeepLine(string line)
        {
            // Drops lines starting with Strings.Kz(), blank lines, and every line whose first
            // tab-separated column matches this project case-insensitively, so Save can append the
            // project's current rows without leaving stale ones behind.
            return !line.StartsWith(Strings.Kz()) && line.Trim().Length > 0
                && !string.Equals(line.Split('\t')[0], ProjectName, StringComparison.OrdinalIgnoreCase);
        }

        public static string FilePath
        {
            get
            {
                // Recomputed on each access from the roaming application data folder plus a
                // subfolder and file name taken from Strings.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Strings.Ky(), Strings.BCQ());
            }
        }

        private static string Escape(string value)
        {
            // Null becomes Strings.q(). Then three sequences are each replaced with Strings.es();
            // the first of them is the Strings.XV() that Save puts between columns.
            return (value ?? Strings.q()).Replace(Strings.XV(), Strings.es()).Replace(Strings.LZ(), Strings.es()).Replace(Strings.Lz(), Strings.es());
        }

        /// <summary>
        /// Never throws: any read error returns the selection as filled so far. A row is used only
        /// when it has at least five tab-separated columns, a matching project name, a known slot
        /// key and a non-empty identifier. A later row for the same slot replaces an earlier one.
        /// </summary>
        public static PointSelection Load(string projectName)
        {
            PointSelection result = new PointSelection { ProjectName = projectName ?? Strings.q() };
            try
            {
                if (!File.Exists(FilePath))
                {
                    // A missing file yields an empty selection that still carries the project
                    // name.
                    return result;
                }
                string[] array = File.ReadAllLines(FilePath, Encoding.UTF8);
                foreach (string text in array)
                {
                    if (text.StartsWith(Strings.Kz()))
                    {
                        continue;
                    }
                    string[] array2 = text.Split('\t');
                    if (array2.Length < 5 || !string.Equals(array2[0], result.ProjectName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    int num = Array.IndexOf(SlotKeys, array2[1]);
                    if (num >= 0 && array2[2].Length != 0)
                    {
                        // An unparsable quantity leaves result2 at 0 instead of skipping the row.
                        long.TryParse(array2[3], out var result2);
                        result.Slots[num] = new SelectionEntry
                        {
                            Identifier = array2[2],
                            Quantity = result2,
                            Note = array2[4]
                        };
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        public void Save()
        {
            try
            {
                List<string> list = new List<string>();
                // Rows of other projects are carried over through KeepLine, while this project's
                // old rows are discarded.
                if (File.Exists(FilePath))
                {
                    list.AddRange(File.ReadAllLines(FilePath, Encoding.UTF8).Where(KeepLine));
                }
                for (int i = 0; i < 3; i++)
                {
                    // A null slot writes no row, so a later Load returns null for that slot.
                    if (Slots[i] != null)
                    {
                        list.Add(Escape(ProjectName) + Strings.XV() + SlotKeys[i] + Strings.XV() + Escape(Slots[i].Identifier) + Strings.XV() + Slots[i].Quantity.ToString() + Strings.XV() + Escape(Slots[i].Note));
                    }
                }
                // The header goes at index 0, ahead of both the kept rows and the new rows.
                list.Insert(0, Strings.BCq());
                // WriteAllLines does not create folders, so the folder is made first;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The file is written as UTF-8 without a byte order mark, which the Encoding.UTF8
                // read in Load accepts. Failures here or at any earlier step are caught and
                // ignored.
                File.WriteAllLines(FilePath, list, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
            catch
            {
            }
        }
    }

    /// <summary>Textos e pequenas regras de apresentação do Pressão (puros: testáveis).</summary>
    internal static class UiText
    {
        /// <summary>
        /// These fixed Portuguese display texts are literal strings, unlike the helpers below,
        /// which build their text from resource lookups.
        /// </summary>
        public const string RecalculateLabel = "↻  Recalcular";

        public const string RecalculateHint = "Roda o cálculo de novo com as mesmas opções (no Revit, com segurança) e atualiza esta janela. Colore a vista ativa.";

        public const string RestoreColorsLabel = "Restaurar cores originais";

        public const string RestoreColorsHint = "Tira só as cores aplicadas pelo Pressão (vista do cálculo, vista ativa e \"ALVARIX - 3D Pressões\") e devolve a aparência de antes.";

        public const string SaveReportLabel = "Salvar relatório";

        public const string NoConsumptionPointsTitle = "NENHUM PONTO DE CONSUMO CALCULADO";

        public const string NoConsumptionPointsHint = "O cálculo terminou sem pontos de consumo para mostrar. Confira o resumo e os avisos abaixo, ajuste o modelo e use Recalcular.";

        public const string SelectAllLabel = "Selecionar todos";

        public const string NotIncludedWarning = "Estes itens NÃO entraram no cálculo (peso e vazão não somados): ligue o conector AF/AQ à rede ou apague o item e use Recalcular. Pontas abertas: elementos calculados com conector sem nada ligado. Sistema errado: tubo/conexão com sistema ou classificação diferente do conector em que está ligado — corrija o sistema do trecho. Conector sem peso: ponto calculado com peso 0 — não soma na vazão; confira a família ou o parâmetro de peso. Hidrômetro: medidor sem perda determinável ou com Qmax padrão (confira a família).";

        public const string CrossConnectionWarning = "CONEXÃO CRUZADA PROIBIDA (NBR 5626 / NBR 16783: sistema não potável — reúso/aproveitamento — não pode se ligar ao potável; separe as redes)";

        public const string NoCalculatedPointLabel = "Nenhum ponto calculado";

        public const string NoPointFoundLabel = "Nenhum Ponto Encontrado";

        public const string MostUnfavorableTitle = "PONTO MAIS DESFAVORÁVEL";

        public const string SelectPointHint = "Selecione um ponto na tabela para ver o cálculo e o caminho crítico. Duplo clique = Visualizar ponto; botão direito = ações.";

        public const string SafetyMarginLabel = "Margem de segurança";

        public const string SafetyMarginHint = "Margem de segurança: considerar todos os tês como saída lateral (e reduções pelo maior diâmetro). Mesma opção da janela de entrada; vale no próximo Recalcular.";

        public static string FormatPointCountMessage(int count, IList<string> viewNames)
        {
            // A count of zero or less returns one fixed text and ignores viewNames; otherwise the
            // view list is added only when it has entries.
            if (count <= 0)
            {
                return Strings.BCT();
            }
            return Strings.BCt() + count.ToString() + Strings.arZ() + ((viewNames != null && viewNames.Count > 0) ? Strings.fa() + string.Join(Strings.dr(), viewNames) : Strings.q()) + Strings.F();
        }

        public static string FormatNamedCount(string name, int count)
        {
            return Strings.BCU() + name + Strings.BCu() + count.ToString() + Strings.BCV();
        }

        /// <summary>
        /// Parts are added in the order ae, ac, ad, aa, ab, not in parameter order, and counts of
        /// zero or less are left out. When every count is zero, Strings.arG() follows
        /// Strings.BCY().
        /// </summary>
        public static string FormatFittingCounts(int aa, int ab, int ac = 0, int ad = 0, int ae = 0)
        {
            List<string> list = new List<string>();
            if (ae > 0)
            {
                list.Add(ae.ToString() + Strings.BCv());
            }
            if (ac > 0)
            {
                list.Add(ac.ToString() + Strings.BCW());
            }
            if (ad > 0)
            {
                list.Add(ad.ToString() + Strings.BCw());
            }
            if (aa > 0)
            {
                list.Add(aa.ToString() + Strings.BCX());
            }
            if (ab > 0)
            {
                list.Add(ab.ToString() + Strings.BCx());
            }
            return Strings.BCY() + ((list.Count > 0) ? string.Join(Strings.Jy(), list) : Strings.arG());
        }

        public static string FormatPointDetail(string aa, string ab, string ac, string ad, string ae, long af, int ag)
        {
            // Null arguments get placeholders. An ag above 1 appends ag minus 1, so ag = 3 adds
            // the number 2 between Strings.BcB() and Strings.Bcb().
            return Strings.BCy() + (aa ?? Strings.Ke()) + Strings.IJ() + (ab ?? Strings.Ke()) + Strings.BCZ() + (ac ?? Strings.pw()) + Strings.BCz() + (ad ?? Strings.pw()) + Strings.BcA() + (ae ?? Strings.pw()) + Strings.Bca() + af.ToString() + ((ag > 1) ? (Strings.BcB() + (ag - 1).ToString() + Strings.Bcb()) : Strings.q());
        }

        public static int GetCategoryRank(string name)
        {
            // The name is upper-cased first, so it matches one of the three constants only when
            // that constant equals its own invariant upper-case form; every other name, null
            // included, ranks 3.
            string text = (name ?? Strings.q()).ToUpperInvariant();
            if (text == Strings.Ij())
            {
                return 0;
            }
            if (text == Strings.akw())
            {
                return 1;
            }
            return (text == Strings.akx()) ? 2 : 3;
        }

        public static List<string> DistinctSortedNames(IEnumerable<string> names)
        {
            // Blank entries are dropped and the rest trimmed before Distinct, so " A" and "A"
            // collapse into one while "a" and "A" stay apart; the sort uses the current culture.
            return (names ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct()
                .OrderBy(name => name, StringComparer.CurrentCulture)
                .ToList();
        }

        public static string FormatCountWithValue(int count, double? value, string ac)
        {
            if (count <= 0)
            {
                return Strings.BBn().ToLowerInvariant();
            }
            // The number culture comes from Strings.CQ(), so the output does not change with the
            // machine's culture settings.
            CultureInfo cultureInfo = new CultureInfo(Strings.CQ());
            // A count of 1 takes one suffix and larger counts another; the value and ac parts are
            // added only when present.
            return count.ToString() + ((count == 1) ? Strings.BcC() : Strings.aps()) + (value.HasValue ? (Strings.Bcc() + value.Value.ToString(Strings.aNR(), cultureInfo) + Strings.amU()) : Strings.q()) + (string.IsNullOrEmpty(ac) ? Strings.q() : (Strings.BcD() + ac));
        }

        public static List<(int status, string rotulo)> GroupByKind(IEnumerable<string> names)
        {
            // Ranks 0 to 2 are labelled with their constants, while all names of rank 3 fall into
            // one group labelled with its first name. For input {x, y} with neither name known,
            // the result is the single pair (3, x). Groups come out sorted by rank, so there are
            // at most four.
            return (from sameRank in (names ?? Enumerable.Empty<string>()).GroupBy(GetCategoryRank)
                    orderby sameRank.Key
                    select (sameRank.Key, sameRank.Key == 0 ? Strings.Ij() : ((sameRank.Key == 1) ? Strings.akw() : ((sameRank.Key == 2) ? Strings.akx() : sameRank.First())))).ToList();
        }

        public static string GetLocalizedName(string name, IEnumerable<string> ab = null)
        {
            // Uses the same upper-case matching as GetCategoryRank; an unknown name comes back as
            // given, and null or empty becomes Strings.YI().
            string text = (name ?? Strings.q()).ToUpperInvariant();
            if (text == Strings.Ij())
            {
                return Strings.Bcd();
            }
            if (text == Strings.akw())
            {
                return Strings.BcE();
            }
            if (text == Strings.akx())
            {
                return Strings.Bce();
            }
            return string.IsNullOrEmpty(name) ? Strings.YI() : name;
        }

        public static string FormatWarningList(IEnumerable<string> names)
        {
            List<string> list = DistinctSortedNames(names);
            // The list after Strings.Bcf() is added only when at least one non-blank name remains.
            return Strings.BcF() + ((list.Count > 0) ? (Strings.Bcf() + string.Join(Strings.dr(), list)) : Strings.q());
        }

        public static string Bracket(string text)
        {
            return Strings.BcG() + text + Strings.Bcg();
        }

        public static string FormatRange(double aa, double ab)
        {
            // The two bounds use different format strings, Strings.Kq() and Strings.Vs(), in the
            // same fixed culture.
            return Strings.BcH() + aa.ToString(Strings.Kq(), new CultureInfo(Strings.CQ())) + Strings.Bch() + ab.ToString(Strings.Vs(), new CultureInfo(Strings.CQ())) + Strings.BcI();
        }

        public static string FormatFlag(bool aa)
        {
            return Strings.Bci() + (aa ? Strings.Bcj() : Strings.BcJ()) + Strings.BcK();
        }

        public static string FormatStatus(bool aa)
        {
            return Strings.Bck() + (aa ? Strings.Bcl() : Strings.BcL());
        }

        public static string GetVersionText()
        {
            // Joins Major, Minor and Build with Strings.F(); any exception, such as a null
            // version, returns the placeholder Strings.Ke().
            try
            {
                Version version = typeof(UiText).Assembly.GetName().Version;
                return version.Major.ToString() + Strings.F() + version.Minor.ToString() + Strings.F() + version.Build.ToString();
            }
            catch
            {
                return Strings.Ke();
            }
        }

        public static string FormatOption(string aa, bool ab)
        {
            return Strings.BcM() + (aa ?? Strings.pw()) + Strings.Bcm() + (ab ? Strings.BcN() : Strings.q()) + Strings.Bcn();
        }

        public static string FormatOptional(string text)
        {
            // Null or empty text gives Strings.q() without the surrounding texts.
            if (string.IsNullOrEmpty(text))
            {
                return Strings.q();
            }
            return Strings.BcO() + text + Strings.Bco();
        }

        public static string FormatPluralCounts(int aa, int ab)
        {
            // A total of zero or less returns Strings.q(). Otherwise each positive count gets its
            // own suffix, so aa = 1, ab = 0 gives "1" and Strings.BcR(), then "1" and
            // Strings.Bcp().
            int num = aa + ab;
            if (num <= 0)
            {
                return Strings.q();
            }
            List<string> list = new List<string>();
            if (aa > 0)
            {
                list.Add(aa.ToString() + ((aa == 1) ? Strings.Bcp() : Strings.BcP()));
            }
            if (ab > 0)
            {
                list.Add(ab.ToString() + ((ab == 1) ? Strings.BcQ() : Strings.BcQ()));
            }
            return num.ToString() + ((num == 1) ? Strings.BcR() : Strings.Bcq()) + string.Join(Strings.dr(), list);
        }

        public static string FormatTotalSummary(int aa, int ab)
        {
            // Unlike FormatPluralCounts, the total is always printed, even when it is 0; the
            // breakdown after Strings.alm() appears only for positive counts.
            int num = aa + ab;
            List<string> list = new List<string>();
            if (aa > 0)
            {
                list.Add(aa.ToString() + Strings.Bcr());
            }
            if (ab > 0)
            {
                list.Add(ab.ToString() + Strings.BcS());
            }
            return Strings.Bcs() + num.ToString() + Strings.dt() + ((list.Count > 0) ? (Strings.alm() + string.Join(Strings.Jy(), list)) : Strings.q());
        }

        /// <summary>
        /// Splits the note on Strings.Jy(). Part 0 must start with Strings.sk() and, after its
        /// first three characters, hold a number. Part 2 gives Code and Name. An optional part 3
        /// starting with Strings.BcT() gives Owner after its first eight characters. Region is
        /// always the last part, so with exactly three parts Region is part 2 again, the same text
        /// that gave Code and Name.
        /// </summary>
        public static RecordHeader ParseEntry(string note, string location)
        {
            if (string.IsNullOrWhiteSpace(note))
            {
                return null;
            }
            string[] array = note.Split(new string[1] { Strings.Jy() }, StringSplitOptions.None);
            if (array.Length < 3 || !array[0].StartsWith(Strings.sk(), StringComparison.Ordinal))
            {
                return null;
            }
            // A non-numeric id makes the whole result null, not a partial header.
            if (!long.TryParse(array[0].Substring(3).Trim(), out var result))
            {
                return null;
            }
            string text = Strings.Ke();
            string text2 = Strings.Ke();
            string text3 = Strings.pw();
            string text4 = array[array.Length - 1].Trim();
            string text5 = array[2];
            int num = text5.IndexOf(Strings.IJ(), StringComparison.Ordinal);
            // Without the Strings.IJ() separator, the whole part becomes Code and Name keeps its
            // placeholder.
            if (num >= 0)
            {
                text = text5.Substring(0, num).Trim();
                text2 = text5.Substring(num + 3).Trim();
            }
            else
            {
                text = text5.Trim();
            }
            if (array.Length >= 4 && array[3].StartsWith(Strings.BcT(), StringComparison.OrdinalIgnoreCase))
            {
                text3 = array[3].Substring(8).Trim();
            }
            return new RecordHeader
            {
                Id = result,
                Code = text,
                Name = text2,
                Owner = text3,
                Location = location,
                Region = text4,
                Kind = ((array.Length > 1) ? array[1].Trim() : Strings.Ke())
            };
        }

        public static string FormatTranslatedLabel(string aa, string ab, string ac, string ad, string ae, string af, long ag)
        {
            // aa is replaced by its LabelTranslations value when one exists and is otherwise shown
            // as given; ad counts as missing when it is empty as well as when it is null.
            return Strings.qY()
                + ((aa != null && LabelTranslations.TryGetValue(aa, out var value2)) ? value2 : (aa ?? Strings.pw()))
                + Strings.Bct()
                + (ab ?? Strings.Ke())
                + Strings.IJ()
                + (ac ?? Strings.Ke())
                + Strings.aZN()
                + (string.IsNullOrEmpty(ad) ? Strings.pw() : ad)
                + Strings.BcA()
                + (ae ?? Strings.pw())
                + Strings.BcU()
                + (af ?? Strings.pw())
                + Strings.Bca()
                + ag.ToString();
        }

        /// <summary>
        /// Some keys map to themselves, so for them the lookup leaves the text unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> LabelTranslations = new Dictionary<string, string>
        {
            { Strings.aoH(), Strings.aoH() },
            { Strings.ase(), Strings.Bcu() },
            { Strings.aod(), Strings.aod() },
            { Strings.aoj(), Strings.BcV() },
            { Strings.aol(), Strings.aol() },
            { Strings.anb(), Strings.Bcv() },
            { Strings.anE(), Strings.BcW() },
            { Strings.aNi(), Strings.Bcw() },
            { Strings.ana(), Strings.BcX() },
            { Strings.anB(), Strings.Bcx() }
        };
    }

    /// <summary>
    /// These rules make no Revit calls; element links come in only through the callbacks.
    /// </summary>
    internal static class NetworkRules
    {
        private static readonly string[] NonPotableKeywords = { Strings.BcY(), Strings.Bcy(), Strings.BcZ(), Strings.Bcz() };

        public static bool IsNonPotableSystem(string systemName)
        {
            // Matching is a substring test on the upper-cased name, so a keyword hits anywhere in
            // the system name.
            string upper = (systemName ?? Strings.q()).ToUpperInvariant();
            return NonPotableKeywords.Any(m => upper.Contains(m));
        }

        /// <summary>
        /// Breadth-first walk from the seeds, skipping id 0 and repeated seeds. Each neighbour
        /// comes paired with a system name, and a neighbour paired with a non-potable system is
        /// never entered, so the walk stays off those systems. A callback that throws or returns
        /// null counts as no neighbours for that id.
        /// </summary>
        public static HashSet<long> CollectConnected(
            IEnumerable<long> seeds, Func<long, IEnumerable<KeyValuePair<long, string>>> getNeighbours, int limit, out bool truncated)
        {
            truncated = false;
            HashSet<long> hashSet = new HashSet<long>();
            Queue<long> queue = new Queue<long>();
            foreach (long item in seeds ?? Enumerable.Empty<long>())
            {
                // Seeds are added without checking limit, so the result can exceed limit when there are
                // more seeds than that.
                if (item != 0L && hashSet.Add(item))
                {
                    queue.Enqueue(item);
                }
            }
            while (queue.Count > 0)
            {
                long id = queue.Dequeue();
                IEnumerable<KeyValuePair<long, string>> enumerable;
                try
                {
                    enumerable = getNeighbours(id);
                }
                catch
                {
                    enumerable = null;
                }
                if (enumerable == null)
                {
                    continue;
                }
                foreach (KeyValuePair<long, string> kv in enumerable)
                {
                    // Self links and id 0 are ignored here as well.
                    if (kv.Key != 0L && kv.Key != id && !IsNonPotableSystem(kv.Value) && !hashSet.Contains(kv.Key))
                    {
                        // The check runs only when a new neighbour appears. With limit = 100 and 100
                        // ids held, the next new id stops the walk with truncated = true and returns the
                        // partial set. Reaching exactly 100 with nothing new leaves truncated false.
                        if (hashSet.Count >= limit)
                        {
                            truncated = true;
                            return hashSet;
                        }
                        hashSet.Add(kv.Key);
                        queue.Enqueue(kv.Key);
                    }
                }
            }
            return hashSet;
        }

        public static bool IsAllowed(bool aa, bool ab, bool ac)
        {
            // True only when aa is set and at least one of ab and ac is set.
            return aa && (ab || ac);
        }

        /// <summary>
        /// Grows ids in place. Each id adds the single id from getLinkedId (0 means none) and the ids from
        /// getLinkedIds. New ids are followed again until nothing new appears, with no size limit. The return
        /// value is the number of ids added.
        /// </summary>
        public static int ExpandSet(HashSet<long> ids, Func<long, long> getLinkedId, Func<long, IEnumerable<long>> getLinkedIds)
        {
            int count = ids.Count;
            // The queue starts with every id already present, so all of them are expanded, not
            // only the ids added later.
            Queue<long> queue = new Queue<long>(ids);
            while (queue.Count > 0)
            {
                long id = queue.Dequeue();
                List<long> list = new List<long>();
                // Each lookup is guarded on its own, so a throwing getLinkedId still lets getLinkedIds contribute for
                // the same id.
                try
                {
                    long item = getLinkedId(id);
                    if (item != 0L)
                    {
                        list.Add(item);
                    }
                }
                catch
                {
                }
                try
                {
                    IEnumerable<long> enumerable = getLinkedIds(id);
                    if (enumerable != null)
                    {
                        list.AddRange(enumerable);
                    }
                }
                catch
                {
                }
                foreach (long item2 in list)
                {
                    // ids.Add returns false for known ids, so each id is queued at most once and
                    // cycles cannot keep the walk going.
                    if (item2 != 0L && ids.Add(item2))
                    {
                        queue.Enqueue(item2);
                    }
                }
            }
            return ids.Count - count;
        }
    }
}
