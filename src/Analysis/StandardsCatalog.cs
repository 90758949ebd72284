/*
 * Loads a catalog of standards from an embedded text resource, parses it into StandardEntry
 * records and answers keyword searches over it. LoadEntries reads and parses the resource once
 * under a lock and keeps the list in a static field, so every later caller receives that same
 * list. Search narrows entries by an optional code family found in the query, tokenizes and stems
 * both the query and the entry text, and ranks entries by a weighted match score. HandleQuery
 * checks its argument dictionary, runs the search and wraps the matches and per-prefix counts in a
 * nested dictionary result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Analysis
{
    internal static class StandardsCatalog
    {
        public const string ResourceName = "ALVARIX.Norralin.Resources.NormasNBR.txt";

        /// <summary>
        /// Null until the first successful load. A load that throws leaves it null, so the next
        /// call tries again.
        /// </summary>
        private static List<StandardEntry> cachedEntries;

        private static readonly object cacheLock = new object();

        public static List<StandardEntry> LoadEntries()
        {
            // The lock makes concurrent first calls parse the resource only once.
            lock (cacheLock)
            {
                if (cachedEntries != null)
                {
                    return cachedEntries;
                }
                List<StandardEntry> list = new List<StandardEntry>();
                Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resources.Strings.cfK());
                if (manifestResourceStream == null)
                {
                    throw new AssistantException(Resources.Strings.cfk());
                }
                using (manifestResourceStream)
                using (StreamReader streamReader = new StreamReader(manifestResourceStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                {
                    list = ParseEntries(streamReader.ReadToEnd());
                }
                // A list with no valid lines is cached too, so an empty catalog is not read again.
                return cachedEntries = list;
            }
        }

        public static List<StandardEntry> ParseEntries(string content)
        {
            List<StandardEntry> list = new List<StandardEntry>();
            string[] array = (content ?? Resources.Strings.q())
                .Replace(Resources.Strings.LZ(), Resources.Strings.q())
                .Split(new char[1] { '\n' });
            foreach (string text in array)
            {
                // Trims whitespace and any leading byte-order-mark character that the reader left
                // in place.
                string text2 = text.Trim().TrimStart('\uFEFF');
                // Blank lines and lines starting with the Kz marker are skipped.
                if (text2.Length != 0 && !text2.StartsWith(Resources.Strings.Kz()))
                {
                    string[] array2 = text2.Split(new char[1] { '|' });
                    // Lines without exactly six '|' fields are dropped silently. For example, a
                    // summary that itself contains '|' produces seven fields and loses the whole
                    // line.
                    if (array2.Length == 6)
                    {
                        // IsActive is true only when the fifth field, after trimming, equals the
                        // Ff string exactly.
                        list.Add(new StandardEntry
                        {
                            Code = array2[0].Trim(),
                            Title = array2[1].Trim(),
                            Summary = array2[2].Trim(),
                            Keywords = array2[3].Trim(),
                            IsActive = array2[4].Trim() == Resources.Strings.Ff(),
                            Source = array2[5].Trim()
                        });
                    }
                }
            }
            return list;
        }

        private static string[] Tokenize(string text)
        {
            // Duplicates are removed before filtering. Words shorter than three characters survive
            // only if they contain a digit, so a bare 5 is kept while a two-letter word is
            // dropped. Stop words are removed last.
            return Helpers.NormalizeText(text ?? Resources.Strings.q()).Split(new char[13]
            {
                ' ', ',', ';', '.', ':', '/', '(', ')', '?', '!',
                '-', '"', '\''
            }, StringSplitOptions.RemoveEmptyEntries).Distinct()
                .Where(word => word.Length >= 3 || word.Any(char.IsDigit))
                .Where(word => !StopWords.Contains(word))
                .ToArray();
        }

        private static string StripSuffix(string word)
        {
            // Applies at most one rule per call, checked in order: a three-character ending on
            // words longer than 5, then either of two two-character endings on words longer than
            // 4, then any of three one-character endings on words longer than 4.
            if (word.Length > 5 && word.EndsWith(Resources.Strings.cfL()))
            {
                return word.Substring(0, word.Length - 3);
            }
            if (word.Length > 4 && (word.EndsWith(Resources.Strings.cfl()) || word.EndsWith(Resources.Strings.BED())))
            {
                return word.Substring(0, word.Length - 2);
            }
            if (word.Length > 4 && (word.EndsWith(Resources.Strings.ada()) || word.EndsWith(Resources.Strings.aag()) || word.EndsWith(Resources.Strings.BZE())))
            {
                return word.Substring(0, word.Length - 1);
            }
            return word;
        }

        private static string Stem(string word)
        {
            // Two passes can remove two endings, but the length guards limit this. A 7-letter word
            // that loses a three-character ending becomes 4 letters, and the second pass then
            // removes nothing, since every rule needs more than 4.
            return StripSuffix(StripSuffix(word));
        }

        public static List<StandardEntry> Search(string query, IList<StandardEntry> entries, int limit = 12)
        {
            string text = Helpers.NormalizeText(query ?? Resources.Strings.q());
            // Only the first of the three family markers found, in this order of precedence, is
            // used. It filters entries by a substring match on Code.
            string family = text.Contains(Resources.Strings.cfM()) ? Resources.Strings.cfM() : text.Contains(Resources.Strings.cfm()) ? Resources.Strings.cfm() : text.Contains(Resources.Strings.cfN()) ? Resources.Strings.cfN() : null;
            // Tokenize receives the raw query because it normalizes the text itself. The family
            // markers and three further words are excluded before stemming. Because Distinct runs
            // before Stem, two words with the same stem count as two terms.
            string[] terms = (from word in Tokenize(query)
                              where word != Resources.Strings.cfM() && word != Resources.Strings.cfm() && word != Resources.Strings.cfN() && word != Resources.Strings.cSq() && word != Resources.Strings.cSR() && word != Resources.Strings.cSr()
                              select Stem(word)).ToArray();
            List<StandardEntry> list = entries.Where(entry => family == null || entry.Code.Contains(family)).ToList();
            // With no usable terms, a family on its own returns its first limit entries in catalog
            // order, while a query with neither returns nothing.
            if (terms.Length == 0)
            {
                if (family == null)
                {
                    return new List<StandardEntry>();
                }
                return list.Take(limit).ToList();
            }
            List<(StandardEntry Entry, int Score)> list2 = new List<(StandardEntry, int)>();
            foreach (StandardEntry item in list)
            {
                List<string> list3 = (from word in Tokenize(item.Summary + Resources.Strings.es() + item.Keywords)
                                      select Stem(word)).ToList();
                // Summary stems are kept separately because a hit there weighs more than a hit in
                // the keywords.
                HashSet<string> hashSet = new HashSet<string>(Tokenize(item.Summary).Select((string word) => Stem(word)));
                int num = 0;
                string[] array = terms;
                for (int index = 0; index < array.Length; index++)
                {
                    string term = array[index];
                    // A term scores 3 for an exact summary stem, and otherwise 1 for an exact or
                    // prefix match in the summary or keywords; prefix matches need a term of at
                    // least four characters. For example, one term matching a summary word and
                    // another prefixing a keyword give 3 + 1 = 4.
                    if (hashSet.Contains(term))
                    {
                        num += 3;
                    }
                    else if (list3.Any((string word) => word == term || (term.Length >= 4 && word.StartsWith(term))))
                    {
                        num++;
                    }
                }
                // Entries scoring 0 are left out, so a search can return fewer than limit entries,
                // or none.
                if (num > 0)
                {
                    list2.Add((item, num));
                }
            }
            // Equal scores keep catalog order, taken from each entry's index in entries.
            return list2.OrderByDescending(scored => scored.Score)
                .ThenBy(scored => entries.IndexOf(scored.Entry))
                .Take(limit)
                .Select(scored => scored.Entry)
                .ToList();
        }

        public static object HandleQuery(Dictionary<string, object> arguments)
        {
            // Any key other than the two accepted ones is rejected, and the error names that key.
            foreach (string text in arguments.Keys)
            {
                if (text != Resources.Strings.CZv() && text != Resources.Strings.CXu())
                {
                    throw new AssistantException(Resources.Strings.CzF() + text + Resources.Strings.up());
                }
            }
            // A query value that is not a string becomes null instead of raising an error.
            string text2 = (arguments.ContainsKey(Resources.Strings.CZv()) ? arguments[Resources.Strings.CZv()] as string : null);
            // Queries longer than 200 characters are refused.
            if (text2 != null && text2.Length > 200)
            {
                throw new AssistantException(Resources.Strings.cfn());
            }
            int num = 12;
            if (arguments.ContainsKey(Resources.Strings.CXu()) && arguments[Resources.Strings.CXu()] != null)
            {
                try
                {
                    // The value is clamped to 1..30 after conversion: 50 gives 30, and 0 or -3
                    // give 1. A value that cannot be converted raises the assistant's own error
                    // instead.
                    num = Math.Max(1, Math.Min(30, Convert.ToInt32(arguments[Resources.Strings.CXu()])));
                }
                catch
                {
                    throw new AssistantException(Resources.Strings.cfO());
                }
            }
            List<StandardEntry> allEntries = LoadEntries();
            List<StandardEntry> list = Search(text2, allEntries, num);
            // Matches omit Summary and turn an empty Title into null. The per-prefix counts group
            // the whole catalog by the part of Code before the first ':', not just the matches.
            // The last entry's text depends on whether anything matched.
            return new Dictionary<string, object>
            {
                { Resources.Strings.cfo(), text2 ?? Resources.Strings.q() },
                { Resources.Strings.cEa(), list.Count },
                { Resources.Strings.BMc(), list.Select((StandardEntry entry) => (object)new Dictionary<string, object>
                    {
                        { Resources.Strings.CwG(), entry.Code },
                        { Resources.Strings.BMz(), entry.Title.Length > 0 ? entry.Title : null },
                        { Resources.Strings.RJ(), entry.Keywords },
                        { Resources.Strings.cSS(), entry.IsActive },
                        { Resources.Strings.CFy(), entry.Source }
                    }).ToArray() },
                { Resources.Strings.cfP(), (from entry in allEntries
                                    group entry by entry.Code.Split(':')[0] into grouped
                                    select (object)new Dictionary<string, object>
                                    {
                                        { Resources.Strings.CwG(), grouped.Key },
                                        { Resources.Strings.BMc(), grouped.Count() }
                                    }).ToArray() },
                { Resources.Strings.cfp(), Resources.Strings.cfQ() },
                { Resources.Strings.azh(), list.Count == 0 ? Resources.Strings.cfR() : Resources.Strings.cfq() }
            };
        }

        /// <summary>
        /// Tokens equal to any of these are dropped from both queries and entry text before
        /// stemming.
        /// </summary>
        private static readonly HashSet<string> StopWords = new HashSet<string>
        {
            Resources.Strings.cfr(), Resources.Strings.cfS(), Resources.Strings.cfs(), Resources.Strings.cfT(), Resources.Strings.cft(), Resources.Strings.cfU(), Resources.Strings.cfu(), Resources.Strings.cfV(), Resources.Strings.cfv(), Resources.Strings.cfW(),
            Resources.Strings.cfw(), Resources.Strings.cfX(), Resources.Strings.cfx(), Resources.Strings.cfY(), Resources.Strings.cfy(), Resources.Strings.cfZ(), Resources.Strings.cfz(), Resources.Strings.cGA(), Resources.Strings.cGa(), Resources.Strings.cGB(),
            Resources.Strings.cGb(), Resources.Strings.cGC(), Resources.Strings.cGc(), Resources.Strings.cGD(), Resources.Strings.cGd(), Resources.Strings.cGE(), Resources.Strings.cGe()
        };

        /// <summary>
        /// A plain record that ParseEntries fills from the six fields of one line, in the order
        /// Code, Title, Summary, Keywords, active flag, Source.
        /// </summary>
        internal sealed class StandardEntry
        {
            public string Code;

            public string Title;

            public string Summary;

            public string Keywords;

            public string Source;

            public bool IsActive;
        }
    }
}
