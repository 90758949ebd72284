/*
 * Provides helpers for cleaning user text, checking its size, parsing color, category and status
 * tokens, and building previews and plain-text reports. It also validates local and cloud service
 * addresses and model names, and composes a chat endpoint from them. TextUtils and ServiceUrls
 * share no mutable state: their tables and regexes are static readonly. Most TextUtils parsers run
 * input through a normalization step before comparing it. The validators return an error message,
 * or null on success, and hand back the canonical value through an out parameter.
 * BuildChatEndpoint chains the cloud URL, model name and model id checks in that order, and the
 * remaining types are plain data holders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ALVARIX.Norralin.Assistente;

namespace Analysis
{
    /// <summary>
    /// Stateless text helpers: every method is static, and null input is mostly treated as the q()
    /// string rather than raising an exception.
    /// </summary>
    internal static class TextUtils
    {
        /// <summary>
        /// Limit in UTF-8 bytes, not characters; BuildSizeWarning compares against the same value,
        /// 8192.
        /// </summary>
        public const int MaxPayloadBytes = 8192;

        /// <summary>
        /// Same value, 2000, as the character cut BuildPreview applies.
        /// </summary>
        public const int MaxSegmentChars = 2000;

        /// <summary>
        /// Equals 4 × 1024 × 1024 bytes.
        /// </summary>
        public const int MaxAttachmentBytes = 4194304;

        public const int BlockSize = 1024;

        /// <summary>
        /// Built once and compiled, since RemoveMarkup may run on every message; culture-invariant
        /// so matching does not depend on the machine's locale.
        /// </summary>
        public static readonly Regex MarkupPattern = new Regex(Resources.Strings.cJn(), RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns q() for null. Otherwise it unifies line breaks, strips control and invisible
        /// characters, right-trims every line and trims the whole result, so equal-looking inputs
        /// compare equal afterwards.
        /// </summary>
        public static string NormalizeText(string o)
        {
            if (o == null)
            {
                return Resources.Strings.q();
            }
            // After both replacements no '\r' can remain, so the loop below treats '\n' as the
            // only line break.
            o = o.Replace(Resources.Strings.Kc(), Resources.Strings.Lz()).Replace('\r', '\n');
            StringBuilder p = new StringBuilder(o.Length);
            string q = o;
            for (int s = 0; s < q.Length; s++)
            {
                char t = q[s];
                // Newline and tab are kept here explicitly, because char.IsControl is true for
                // both and the next branch would otherwise drop them.
                if (t == '\n' || t == '\t')
                {
                    p.Append(t);
                }
                else if (!char.IsControl(t) && t != 65279 && t != 8203 && t != 8238 && t != 8237)
                {
                    // Reached only for non-control characters outside the four listed code points;
                    // those four are excluded by value because char.IsControl reports false for
                    // them.
                    p.Append(t);
                }
            }
            // StringSplitOptions.None keeps empty lines, so blank lines between paragraphs
            // survive; TrimEnd removes only trailing spaces and tabs on each line.
            List<string> r = p.ToString().Split(new char[1] { '\n' }, StringSplitOptions.None).Select(line => line.TrimEnd()).ToList();
            // Lines are rejoined with Lz rather than '\n', and only '\n' and ' ' are trimmed from
            // the ends, so a leading tab on the first line is kept.
            return string.Join(Resources.Strings.Lz(), r).Trim(new char[] { '\n', ' ' });
        }

        /// <summary>
        /// Null is counted as q(), so the method never throws on missing text.
        /// </summary>
        public static int CountUtf8Bytes(string o)
        {
            return Encoding.UTF8.GetByteCount(o ?? Resources.Strings.q());
        }

        /// <summary>
        /// Returns null when the text fits. Otherwise it returns a message holding the real byte
        /// count and the 8192 limit, for example 3000 three-byte characters give 9000 bytes and a
        /// warning, although only 3000 characters were typed.
        /// </summary>
        public static string BuildSizeWarning(string o)
        {
            int num = CountUtf8Bytes(o);
            if (num <= 8192)
            {
                return null;
            }
            return Resources.Strings.cip() + num + Resources.Strings.ciQ() + 8192 + Resources.Strings.ciq();
        }

        /// <summary>
        /// Merges existing text o with new text p. Both are normalized first, and mode q decides
        /// whether p replaces o or is appended after a Lz separator.
        /// </summary>
        public static string JoinText(string o, string p, string q)
        {
            o = NormalizeText(o);
            p = NormalizeText(p);
            // This is the same token NormalizeFlag returns for its second group; with it the old
            // text is discarded even when p is empty.
            if (q == Resources.Strings.ccr())
            {
                return p;
            }
            // Skipping the separator when either side is empty avoids a leading or trailing Lz in
            // the result.
            if (o.Length == 0)
            {
                return p;
            }
            if (p.Length == 0)
            {
                return o;
            }
            return o + Resources.Strings.Lz() + p;
        }

        /// <summary>
        /// Maps several accepted spellings onto two canonical tokens, ccR or ccr, and returns null
        /// for anything else so callers can reject unknown values. Null input is first replaced by
        /// ccR before normalization.
        /// </summary>
        public static string NormalizeFlag(string o)
        {
            string text = Helpers.NormalizeText(o ?? Resources.Strings.ccR());
            if (text == Resources.Strings.ciR() || text == Resources.Strings.cir() || text == Resources.Strings.ciS())
            {
                return Resources.Strings.ccR();
            }
            if (text == Resources.Strings.cis() || text == Resources.Strings.ciT())
            {
                return Resources.Strings.ccr();
            }
            return null;
        }

        /// <summary>
        /// Returns q() for empty text; otherwise it wraps the cleaned text between fixed markers,
        /// and the ciU marker is added only when the text was cut.
        /// </summary>
        public static string BuildPreview(string o)
        {
            string text = NormalizeText(o);
            if (text.Length == 0)
            {
                return Resources.Strings.q();
            }
            // The 2000-character limit is measured on the NormalizeText output, so removed control
            // characters and trailing spaces do not count toward it.
            bool flag = text.Length > 2000;
            if (flag)
            {
                text = text.Substring(0, 2000);
            }
            // Spacing is adjusted after the cut, so the final length may differ from 2000.
            text = TextFormatter.NormalizeSpacing(text);
            return Resources.Strings.cit() + (flag ? Resources.Strings.ciU() : Resources.Strings.q()) + Resources.Strings.ciu() + text + Resources.Strings.ciV();
        }

        /// <summary>
        /// Accepts only the CRx prefix followed by a positive decimal number; p is 0 whenever it
        /// returns false.
        /// </summary>
        public static bool TryParseTaggedNumber(string o, out long p)
        {
            p = 0L;
            if (string.IsNullOrEmpty(o) || !o.StartsWith(Resources.Strings.CRx(), StringComparison.Ordinal))
            {
                return false;
            }
            // Drops the first five characters, treated here as the prefix length.
            string text = o.Substring(5);
            // Only 1 to 12 ASCII digits are allowed. Twelve nines still fit in a long, so
            // long.TryParse cannot overflow, and signs, spaces and non-ASCII digits are rejected.
            if (text.Length < 1 || text.Length > 12 || Enumerable.Any(text, ch => ch < '0' || ch > '9'))
            {
                return false;
            }
            // A suffix of "000" parses to 0 and is rejected, while "42" yields true with p = 42.
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out p) && p > 0;
        }

        /// <summary>
        /// Unlike most helpers here, null is returned unchanged rather than as q().
        /// </summary>
        public static string RemoveMarkup(string o)
        {
            if (!string.IsNullOrEmpty(o))
            {
                return MarkupPattern.Replace(o, Resources.Strings.wJ());
            }
            return o;
        }

        /// <summary>
        /// Normalizes the token, replaces the S and pw strings with es, and maps the result to one
        /// of the six KnownStates in table order. It returns null for unknown tokens.
        /// </summary>
        public static string ClassifyCategory(string o)
        {
            string text = Helpers.NormalizeText(o ?? Resources.Strings.q()).Replace(Resources.Strings.S(), Resources.Strings.es()).Replace(Resources.Strings.pw(), Resources.Strings.es()).Trim();
            // A bare "=" falls into this first group; the literal comparisons are ordinal string
            // equality.
            if (text == Resources.Strings.civ() || text == Resources.Strings.ciw() || text == Resources.Strings.ciX() || text == "=" || text == Resources.Strings.afZ() || text == Resources.Strings.ciz() || text == Resources.Strings.cJa())
            {
                return Resources.Strings.cbp();
            }
            if (text == Resources.Strings.ciy() || text == Resources.Strings.ciZ() || text == Resources.Strings.cJb() || text == Resources.Strings.cJB() || text == Resources.Strings.cJd() || text == Resources.Strings.cJe() || text == Resources.Strings.cJf())
            {
                return Resources.Strings.cbQ();
            }
            if (text == Resources.Strings.ciW() || text == Resources.Strings.cJG())
            {
                return Resources.Strings.cbq();
            }
            if (text == Resources.Strings.cJE() || text == Resources.Strings.cJg() || text == Resources.Strings.cJH())
            {
                return Resources.Strings.cbR();
            }
            // A bare ">" maps to the fifth state and "<" to the sixth, mirroring the first group's
            // "=".
            if (text == Resources.Strings.cix() || text == ">" || text == Resources.Strings.cJA() || text == Resources.Strings.cJC() || text == Resources.Strings.cJF() || text == Resources.Strings.cJh())
            {
                return Resources.Strings.cbr();
            }
            if (text == Resources.Strings.ciY() || text == "<" || text == Resources.Strings.cJD() || text == Resources.Strings.cJc() || text == Resources.Strings.cJI() || text == Resources.Strings.cJi())
            {
                return Resources.Strings.cEX();
            }
            return null;
        }

        /// <summary>
        /// Checks a state o against a filter p. alF accepts everything, alf and aMB accept four of
        /// the six states, and asZ accepts the first two; any other filter accepts nothing.
        /// </summary>
        public static bool StatusMatches(string o, string p)
        {
            if (p == Resources.Strings.alF())
            {
                return true;
            }
            // Entered only when the filter is neither alf nor aMB; among those filters, only asZ
            // can still return true.
            if (!(p == Resources.Strings.alf()) && !(p == Resources.Strings.aMB()))
            {
                if (p == Resources.Strings.asZ())
                {
                    return o == Resources.Strings.cbp() || o == Resources.Strings.cbQ();
                }
                return false;
            }
            // For alf and aMB the states cbq and cbR are the two that fail.
            if (!(o == Resources.Strings.cbp()) && !(o == Resources.Strings.cbQ()) && !(o == Resources.Strings.cbr()))
            {
                return o == Resources.Strings.cEX();
            }
            return true;
        }

        /// <summary>
        /// Maps two pairs of aliases onto BzL or Bzl and returns null for anything else. Null input
        /// is replaced by BzL before normalization.
        /// </summary>
        public static string MapKindAlias(string o)
        {
            string text = Helpers.NormalizeText(o ?? Resources.Strings.BzL());
            if (text == Resources.Strings.cJJ() || text == Resources.Strings.hr())
            {
                return Resources.Strings.BzL();
            }
            if (text == Resources.Strings.cJj() || text == Resources.Strings.cJK())
            {
                return Resources.Strings.Bzl();
            }
            return null;
        }

        /// <summary>
        /// Same six values, in the same order, as the results of ClassifyCategory.
        /// </summary>
        public static readonly string[] KnownStates = new string[6] { Resources.Strings.cbp(), Resources.Strings.cbQ(), Resources.Strings.cbq(), Resources.Strings.cbR(), Resources.Strings.cbr(), Resources.Strings.cEX() };

        /// <summary>
        /// Eight entries, each holding three names and an alias list. FindCategoryIndex returns
        /// positions in this array, so reordering entries changes the indexes callers receive.
        /// </summary>
        public static readonly (string, string, string, string[])[] CategoryTable = new (string, string, string, string[])[8]
        {
        (Resources.Strings.cFQ(), Resources.Strings.yc(), Resources.Strings.aAX(), new string[6]
        {
            Resources.Strings.cJO(),
            Resources.Strings.cJo(),
            Resources.Strings.YJ(),
            Resources.Strings.alj(),
            Resources.Strings.cJP(),
            Resources.Strings.cJp()
        }),
        (Resources.Strings.cJQ(), Resources.Strings.yF(), Resources.Strings.aAW(), new string[5]
        {
            Resources.Strings.cJq(),
            Resources.Strings.cJR(),
            Resources.Strings.cJr(),
            Resources.Strings.cJS(),
            Resources.Strings.cJs()
        }),
        (Resources.Strings.cJT(), Resources.Strings.yd(), Resources.Strings.cJt(), new string[5]
        {
            Resources.Strings.cJU(),
            Resources.Strings.cJu(),
            Resources.Strings.cJV(),
            Resources.Strings.cJv(),
            Resources.Strings.cJW()
        }),
        (Resources.Strings.cJw(), Resources.Strings.xK(), Resources.Strings.aAY(), new string[4]
        {
            Resources.Strings.cJX(),
            Resources.Strings.cJx(),
            Resources.Strings.cJY(),
            Resources.Strings.cJy()
        }),
        (Resources.Strings.cJZ(), Resources.Strings.yg(), Resources.Strings.aAv(), new string[6]
        {
            Resources.Strings.cJz(),
            Resources.Strings.cjA(),
            Resources.Strings.cja(),
            Resources.Strings.cjB(),
            Resources.Strings.cjb(),
            Resources.Strings.cjC()
        }),
        (Resources.Strings.cjc(), Resources.Strings.yI(), Resources.Strings.aAx(), new string[4]
        {
            Resources.Strings.cjD(),
            Resources.Strings.cjd(),
            Resources.Strings.cjE(),
            Resources.Strings.yJ()
        }),
        (Resources.Strings.cfc(), Resources.Strings.yj(), Resources.Strings.aAy(), new string[3]
        {
            Resources.Strings.yk(),
            Resources.Strings.cje(),
            Resources.Strings.cjF()
        }),
        (Resources.Strings.cjf(), Resources.Strings.cjG(), Resources.Strings.cjg(), new string[6]
        {
            Resources.Strings.cjH(),
            Resources.Strings.cjh(),
            Resources.Strings.cjI(),
            Resources.Strings.cji(),
            Resources.Strings.cjJ(),
            Resources.Strings.cjj()
        })
        };

        /// <summary>
        /// Ordinal comparer, so lookups are case-sensitive after normalization. Several keys share
        /// one RGB triple as aliases, and the arrays are never handed out directly.
        /// </summary>
        private static readonly Dictionary<string, int[]> NamedColors = new Dictionary<string, int[]>(StringComparer.Ordinal)
        {
            { Resources.Strings.akN(), new int[] { 255, 0, 0 } },
            { Resources.Strings.cjK(), new int[] { 255, 0, 0 } },
            { Resources.Strings.akO(), new int[] { 0, 170, 0 } },
            { Resources.Strings.cjk(), new int[] { 0, 170, 0 } },
            { Resources.Strings.akP(), new int[] { 0, 90, 255 } },
            { Resources.Strings.cjL(), new int[] { 0, 90, 255 } },
            { Resources.Strings.cjl(), new int[] { 120, 180, 255 } },
            { Resources.Strings.cjM(), new int[] { 0, 40, 140 } },
            { Resources.Strings.cjm(), new int[] { 255, 210, 0 } },
            { Resources.Strings.cjN(), new int[] { 255, 210, 0 } },
            { Resources.Strings.akm(), new int[] { 255, 128, 0 } },
            { Resources.Strings.cjn(), new int[] { 255, 128, 0 } },
            { Resources.Strings.cjO(), new int[] { 140, 0, 200 } },
            { Resources.Strings.cjo(), new int[] { 140, 0, 200 } },
            { Resources.Strings.cjP(), new int[] { 140, 0, 200 } },
            { Resources.Strings.cjp(), new int[] { 0, 200, 220 } },
            { Resources.Strings.cjQ(), new int[] { 0, 200, 220 } },
            { Resources.Strings.cjq(), new int[] { 255, 0, 200 } },
            { Resources.Strings.akM(), new int[] { 255, 0, 200 } },
            { Resources.Strings.cjR(), new int[] { 255, 0, 200 } },
            { Resources.Strings.cjr(), new int[] { 0, 0, 0 } },
            { Resources.Strings.cjS(), new int[] { 0, 0, 0 } },
            { Resources.Strings.cjs(), new int[] { 255, 255, 255 } },
            { Resources.Strings.cjT(), new int[] { 255, 255, 255 } },
            { Resources.Strings.cjt(), new int[] { 128, 128, 128 } },
            { Resources.Strings.cjU(), new int[] { 128, 128, 128 } },
            { Resources.Strings.cju(), new int[] { 128, 128, 128 } },
            { Resources.Strings.cjV(), new int[] { 140, 80, 20 } },
            { Resources.Strings.cjv(), new int[] { 140, 80, 20 } },
            { Resources.Strings.cjW(), new int[] { 120, 200, 80 } },
            { Resources.Strings.cjw(), new int[] { 0, 100, 40 } }
        };

        /// <summary>
        /// Returns the index of the first CategoryTable entry whose first or second name, third
        /// name or aliases equal the normalized input, or -1. Unlike ClassifyCategory, only S is
        /// replaced here.
        /// </summary>
        public static int FindCategoryIndex(string o)
        {
            string text = Helpers.NormalizeText(o ?? Resources.Strings.q()).Replace(Resources.Strings.S(), Resources.Strings.es()).Trim();
            if (text.Length == 0)
            {
                return -1;
            }
            for (int i = 0; i < CategoryTable.Length; i++)
            {
                (string, string, string, string[]) tuple = CategoryTable[i];
                // The table names are normalized again on every call. Only the first two names get
                // the S replacement, and aliases are compared exactly as stored.
                if (text == Helpers.NormalizeText(tuple.Item1).Replace(Resources.Strings.S(), Resources.Strings.es())
                    || text == Helpers.NormalizeText(tuple.Item2).Replace(Resources.Strings.S(), Resources.Strings.es())
                    || text == Helpers.NormalizeText(tuple.Item3)
                    || tuple.Item4.Contains(text))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Accepts a named color, a six-digit hex value, or three decimal components, and returns
        /// [r, g, b] or null. Whitespace-only input is rejected before any parsing.
        /// </summary>
        public static int[] ParseRgbColor(string o)
        {
            if (string.IsNullOrWhiteSpace(o))
            {
                return null;
            }
            string text = Helpers.NormalizeText(o).Trim();
            int[] value;
            if (NamedColors.TryGetValue(text, out value))
            {
                // A copy is returned so a caller that changes the array cannot alter the shared
                // table.
                return (int[])value.Clone();
            }
            // When the text starts with Kz, its first character is dropped before the hex check.
            string text2 = (text.StartsWith(Resources.Strings.Kz()) ? text.Substring(1) : text);
            int result;
            // HexNumber allows no sign or prefix; six digits always fit an int, and a parsed
            // 0xFF8000 splits into 255, 128 and 0 by shifting and masking.
            if (text2.Length == 6 && int.TryParse(text2, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result))
            {
                return new int[3]
                {
                    result >> 16 & 0xFF,
                    result >> 8 & 0xFF,
                    result & 0xFF
                };
            }
            // Parentheses are trimmed on both sides of removing cJk, and commas, semicolons and
            // spaces all act as separators, with empty pieces discarded.
            string[] array = text.Trim(new char[2] { '(', ')' }).Replace(Resources.Strings.cJk(), Resources.Strings.q()).Trim(new char[2] { '(', ')' })
                .Split(new char[3] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (array.Length == 3)
            {
                int[] array2 = new int[3];
                for (int i = 0; i < 3; i++)
                {
                    // Any part that is not an integer, or lies outside 0–255, rejects the whole
                    // color. A negative number parses under NumberStyles.Integer but fails the
                    // range check.
                    if (!int.TryParse(array[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out array2[i]) || array2[i] < 0 || array2[i] > 255)
                    {
                        return null;
                    }
                }
                return array2;
            }
            return null;
        }

        /// <summary>
        /// Replaces control characters and any character found in BMC with spaces, collapses the
        /// gaps, and caps the result at 100 characters.
        /// </summary>
        public static string SanitizeLabel(string o)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string text = o ?? Resources.Strings.q();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (Resources.Strings.BMC().IndexOf(c) < 0 && !char.IsControl(c))
                {
                    stringBuilder.Append(c);
                }
                else
                {
                    stringBuilder.Append(' ');
                }
            }
            // Splitting on spaces with RemoveEmptyEntries drops runs of spaces and the leading and
            // trailing ones; the words are rejoined with es.
            string text2 = string.Join(Resources.Strings.es(), stringBuilder.ToString().Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // The cut can end inside a word; TrimEnd removes only a space left at the cut.
            if (text2.Length > 100)
            {
                text2 = text2.Substring(0, 100).TrimEnd();
            }
            return text2;
        }

        /// <summary>
        /// The extension is lowercased and includes its dot. One extension maps to CSJ, the same
        /// value ResponseSnapshot uses as its default content type, two others map to Bxu, and
        /// anything else gives null.
        /// </summary>
        public static string ClassifyFileExtension(string o)
        {
            string text = (Path.GetExtension(o ?? Resources.Strings.q()) ?? Resources.Strings.q()).ToLowerInvariant();
            if (text == Resources.Strings.T())
            {
                return Resources.Strings.CSJ();
            }
            if (text == Resources.Strings.CSS() || text == Resources.Strings.CSs())
            {
                return Resources.Strings.Bxu();
            }
            return null;
        }

        /// <summary>
        /// Writes a header with name o (Ke when null) and time p in an invariant format, then each
        /// section as a title, a total count, a header row and data rows joined by XV.
        /// </summary>
        public static string BuildReportText(string o, DateTime p, IList<(string, string[], List<string[]>, int)> secoes)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(Resources.Strings.cJL());
            stringBuilder.Append(Resources.Strings.Xe()).Append(o ?? Resources.Strings.Ke()).Append(Resources.Strings.cJl())
                .Append(p.ToString(Resources.Strings.iS(), CultureInfo.InvariantCulture))
                .Append(Resources.Strings.Kc());
            stringBuilder.Append(Resources.Strings.cJM());
            // Each tuple holds a title, header cells, the rows shown, and the total row count,
            // which may exceed the rows supplied.
            foreach (var (text2, array, list, num) in secoes)
            {
                stringBuilder.Append(Resources.Strings.CPH()).Append(text2).Append(Resources.Strings.eF())
                    .Append(num)
                    .Append(Resources.Strings.cJm());
                // An empty row list writes only the placeholder, so neither the header row nor a
                // remainder line appears even when the count is above zero.
                if (list.Count == 0)
                {
                    stringBuilder.Append(Resources.Strings.cJN());
                    continue;
                }
                stringBuilder.Append(string.Join(Resources.Strings.XV(), array)).Append(Resources.Strings.Kc());
                foreach (string[] item in list)
                {
                    // XV, LZ and Lz inside cells are replaced with es, so a cell cannot add a
                    // column or break its row. Null cells become q(); header cells are written as
                    // given.
                    stringBuilder.Append(string.Join(Resources.Strings.XV(), Enumerable.Select(item, cell => (cell ?? Resources.Strings.q()).Replace(Resources.Strings.XV(), Resources.Strings.es()).Replace(Resources.Strings.LZ(), Resources.Strings.es()).Replace(Resources.Strings.Lz(), Resources.Strings.es())))).Append(Resources.Strings.Kc());
                }
                // With a count of 25 and 20 rows supplied, this appends BbU followed by 5.
                if (num > list.Count)
                {
                    stringBuilder.Append(Resources.Strings.BbU()).Append(num - list.Count).Append(Resources.Strings.Kc());
                }
            }
            return stringBuilder.ToString();
        }
    }
}

namespace Analysis
{
    /// <summary>
    /// Holds one stored response: its raw bytes, a title, a content type and a creation time.
    /// </summary>
    internal sealed class ResponseSnapshot
    {
        public byte[] Data;

        public string Title = Resources.Strings.q();

        /// <summary>
        /// Defaults to CSJ, the same value ClassifyFileExtension returns for its first extension.
        /// </summary>
        public string ContentType = Resources.Strings.CSJ();

        /// <summary>
        /// Local time taken when the object is created, not when Data is filled.
        /// </summary>
        public DateTime CreatedAt = DateTime.Now;
    }
}

namespace Analysis
{
    /// <summary>
    /// Validates service addresses and model names and composes endpoint URLs. Validators return an
    /// error message, or null on success, and give the canonical form through an out parameter.
    /// </summary>
    internal static class ServiceUrls
    {
        public const string LocalOllamaUrl = "http://127.0.0.1:11434";

        public const string OllamaDownloadUrl = "https://ollama.com/download";

        /// <summary>
        /// Same value, 300, as the length limit in ValidateCloudUrl.
        /// </summary>
        public const int MaxUrlLength = 300;

        public const int DefaultContextSize = 16384;

        public const string DefaultModel = "qwen3:8b";

        public const string LargeModel = "qwen3:14b";

        public const string VisionModel = "qwen3-vl:8b";

        /// <summary>
        /// IsTrustedHost tries these suffixes in array order and uses only the first that matches.
        /// </summary>
        private static readonly string[] TrustedHostSuffixes = new string[3]
        {
        Resources.Strings.cKO(),
        Resources.Strings.cKo(),
        Resources.Strings.cKP()
        };

        public const string ApiVersion = "v1";

        /// <summary>
        /// Applied to the part of the host before the matched suffix.
        /// </summary>
        private static readonly Regex HostLabelPattern = new Regex(Resources.Strings.cKp(), RegexOptions.CultureInvariant);

        private static readonly Regex ModelNamePattern = new Regex(Resources.Strings.cKQ(), RegexOptions.CultureInvariant);

        private static readonly Regex ModelIdPattern = new Regex(Resources.Strings.cKq(), RegexOptions.CultureInvariant);

        /// <summary>
        /// Singleline lets '.' match newlines, so a removal span may cross lines.
        /// </summary>
        private static readonly Regex RemovalPattern = new Regex(Resources.Strings.cKR(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Only ModoIA.Gratis maps to cjX; every other mode gives Q.
        /// </summary>
        public static string GetModeName(ModoIA o)
        {
            if (o != ModoIA.Gratis)
            {
                return Resources.Strings.Q();
            }
            return Resources.Strings.cjX();
        }

        /// <summary>
        /// Appends o to the cjx prefix, falling back to CRG when o is null.
        /// </summary>
        public static string BuildApiUrl(string o)
        {
            return Resources.Strings.cjx() + (o ?? Resources.Strings.CRG());
        }

        /// <summary>
        /// Values of 31.5 and above give cGl; everything below, including negatives and NaN, gives
        /// CRG.
        /// </summary>
        public static string GetPerformanceTier(double o)
        {
            if (o >= 31.5)
            {
                return Resources.Strings.cGl();
            }
            return Resources.Strings.CRG();
        }

        /// <summary>
        /// Empty input falls back to cGz. The address must be plain http with one of three hosts,
        /// no user info, the hM path, and no query or fragment; on success p is rebuilt from the
        /// scheme, host and port.
        /// </summary>
        public static string ValidateLocalUrl(string o, out string p)
        {
            p = null;
            string text = (o ?? Resources.Strings.q()).Trim();
            if (text.Length == 0)
            {
                text = Resources.Strings.cGz();
            }
            // The length is checked before the Bkm prefix is added, so the final string may exceed
            // 200.
            if (text.Length > 200)
            {
                return Resources.Strings.cjY();
            }
            // Input without cjy gets the Bkm prefix, so a bare host and port can be typed.
            if (!text.Contains(Resources.Strings.cjy()))
            {
                text = Resources.Strings.Bkm() + text;
            }
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri result))
            {
                return Resources.Strings.cjZ();
            }
            // Https and every other scheme are rejected here.
            if (result.Scheme != Uri.UriSchemeHttp)
            {
                return Resources.Strings.cjz();
            }
            if (!string.IsNullOrEmpty(result.UserInfo))
            {
                return Resources.Strings.cKA();
            }
            string text2 = result.Host.ToLowerInvariant();
            // The host is lowercased before comparison, so the three allowed hosts match
            // regardless of case.
            if (text2 != Resources.Strings.cKa() && text2 != Resources.Strings.cKB() && text2 != Resources.Strings.cKb())
            {
                return Resources.Strings.cKC();
            }
            // Any path other than hM, and any query or fragment, is refused rather than silently
            // dropped.
            if (result.AbsolutePath != Resources.Strings.hM() || result.Query.Length > 0 || result.Fragment.Length > 0)
            {
                return Resources.Strings.cKc();
            }
            // The port is always written out; when none was typed, Uri reports the http default
            // 80.
            p = Resources.Strings.Bkm() + text2 + Resources.Strings.FR() + result.Port;
            return null;
        }

        /// <summary>
        /// Looser than ValidateLocalUrl: path, query and port are not checked, and only the cKB
        /// host is compared ignoring case.
        /// </summary>
        public static bool IsLocalHttpUrl(string o)
        {
            if (Uri.TryCreate(o ?? Resources.Strings.q(), UriKind.Absolute, out Uri result) && result.Scheme == Uri.UriSchemeHttp && string.IsNullOrEmpty(result.UserInfo))
            {
                if (!(result.Host == Resources.Strings.cKa()) && !result.Host.Equals(Resources.Strings.cKB(), StringComparison.OrdinalIgnoreCase))
                {
                    return result.Host == Resources.Strings.cKb();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the lowercased name ends with cKD or cKd, or contains cKE or cKe.
        /// </summary>
        public static bool IsVisionModel(string o)
        {
            string text = (o ?? Resources.Strings.q()).ToLowerInvariant();
            if (!text.EndsWith(Resources.Strings.cKD()) && !text.EndsWith(Resources.Strings.cKd()) && !text.Contains(Resources.Strings.cKE()))
            {
                return text.Contains(Resources.Strings.cKe());
            }
            return true;
        }

        /// <summary>
        /// Requires the host to end with a listed suffix and to have something before it that
        /// matches HostLabelPattern.
        /// </summary>
        private static bool IsTrustedHost(string o)
        {
            o = (o ?? Resources.Strings.q()).ToLowerInvariant();
            string text = Enumerable.FirstOrDefault(TrustedHostSuffixes, (string suffix) => o.EndsWith(suffix, StringComparison.Ordinal));
            if (text == null)
            {
                return false;
            }
            // A host equal to the suffix itself leaves nothing before it and is refused.
            int num = o.Length - text.Length;
            if (o.Length > text.Length)
            {
                return HostLabelPattern.IsMatch(o.Substring(0, num));
            }
            return false;
        }

        /// <summary>
        /// Unlike the local check, empty input is an error. The address must be https on the
        /// default port, with a trusted host, no user info, one of three paths and no query or
        /// fragment.
        /// </summary>
        public static string ValidateCloudUrl(string o, out string p)
        {
            p = null;
            string text = (o ?? Resources.Strings.q()).Trim();
            if (text.Length == 0)
            {
                return Resources.Strings.cKF();
            }
            if (text.Length > 300)
            {
                return Resources.Strings.cKf();
            }
            if (!text.Contains(Resources.Strings.cjy()))
            {
                text = Resources.Strings.BGS() + text;
            }
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri result))
            {
                return Resources.Strings.cKG();
            }
            if (result.Scheme != Uri.UriSchemeHttps)
            {
                return Resources.Strings.cKg();
            }
            // Any explicit port that differs from the https default fails here.
            if (!string.IsNullOrEmpty(result.UserInfo) || !result.IsDefaultPort)
            {
                return Resources.Strings.cKH();
            }
            if (!IsTrustedHost(result.Host))
            {
                return Resources.Strings.cKh();
            }
            // Trailing slashes are removed and the path lowercased, so the accepted paths match
            // with or without a final slash and in any case.
            string text2 = result.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            if ((text2 != Resources.Strings.q() && text2 != Resources.Strings.cKI() && text2 != Resources.Strings.cKi()) || result.Query.Length > 0 || result.Fragment.Length > 0)
            {
                return Resources.Strings.cKJ();
            }
            // The canonical base keeps only the scheme and the lowercased host; the accepted path
            // is dropped.
            p = Resources.Strings.BGS() + result.Host.ToLowerInvariant();
            return null;
        }

        /// <summary>
        /// Returns an error for blank input or a trimmed name that fails ModelNamePattern, and null
        /// otherwise.
        /// </summary>
        public static string ValidateModelName(string o)
        {
            if (string.IsNullOrWhiteSpace(o))
            {
                return Resources.Strings.cKj();
            }
            if (!ModelNamePattern.IsMatch(o.Trim()))
            {
                return Resources.Strings.cKK();
            }
            return null;
        }

        /// <summary>
        /// Lowercases and trims the id. Empty input, CrY and cKk all become CrY; other ids must
        /// match ModelIdPattern or null is returned.
        /// </summary>
        public static string NormalizeModelId(string o)
        {
            string text = (o ?? Resources.Strings.q()).Trim().ToLowerInvariant();
            if (text.Length == 0 || text == Resources.Strings.CrY() || text == Resources.Strings.cKk())
            {
                return Resources.Strings.CrY();
            }
            if (!ModelIdPattern.IsMatch(text))
            {
                return null;
            }
            return text;
        }

        /// <summary>
        /// Returns the endpoint URL, or null with the error in r.
        /// </summary>
        public static string BuildChatEndpoint(string o, string p, string q, out string r)
        {
            // The ?? means the model name is validated only after the URL passes, so r holds the
            // first error found.
            r = ValidateCloudUrl(o, out string result) ?? ValidateModelName(p);
            if (r != null)
            {
                return null;
            }
            string text = NormalizeModelId(q);
            if (text == null)
            {
                r = Resources.Strings.Cry();
                return null;
            }
            // For the default id the endpoint is the base plus cKL, and the model name p is not
            // used.
            if (text == Resources.Strings.CrY())
            {
                return result + Resources.Strings.cKL();
            }
            // The trimmed model name is escaped so reserved characters cannot change the URL's
            // structure.
            return result + Resources.Strings.cKl() + Uri.EscapeDataString(p.Trim()) + Resources.Strings.cKM() + text;
        }

        /// <summary>
        /// Requires https on the default port, no user info, a trusted host, and a path starting
        /// with cKm and ending with cKN, both compared case-sensitively.
        /// </summary>
        public static bool IsOllamaDownloadUrl(string o)
        {
            if (Uri.TryCreate(o ?? Resources.Strings.q(), UriKind.Absolute, out Uri result) && result.Scheme == Uri.UriSchemeHttps && result.IsDefaultPort && string.IsNullOrEmpty(result.UserInfo) && IsTrustedHost(result.Host) && result.AbsolutePath.StartsWith(Resources.Strings.cKm(), StringComparison.Ordinal))
            {
                return result.AbsolutePath.EndsWith(Resources.Strings.cKN(), StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Removes RemovalPattern matches, then keeps the text after the first cKn marker, if
        /// present, and trims it.
        /// </summary>
        public static string ExtractModelFromText(string o)
        {
            if (string.IsNullOrEmpty(o))
            {
                // Null becomes q(); an empty string is returned unchanged.
                return o ?? Resources.Strings.q();
            }
            o = RemovalPattern.Replace(o, Resources.Strings.q());
            int num = o.IndexOf(Resources.Strings.cKn(), StringComparison.OrdinalIgnoreCase);
            if (num >= 0)
            {
                // Skips eight characters from the start of the match, which the code treats as the
                // marker's length.
                o = o.Substring(num + 8);
            }
            return o.Trim();
        }
    }
}

namespace Analysis
{
    /// <summary>
    /// Describes one model entry: name, tag, digest, size and two optional flags.
    /// </summary>
    internal sealed class ModelDescriptor
    {
        public string Name;

        public string Tag;

        public string Digest;

        public long Size;

        /// <summary>
        /// Nullable, so the two flags can be true, false or not set.
        /// </summary>
        public bool? IsInstalled;

        public bool? IsSelected;
    }
}

namespace Analysis
{
    /// <summary>
    /// Holds availability, the active model name, a selected position and the model list.
    /// </summary>
    internal sealed class ModelCatalog
    {
        public bool IsAvailable;

        public string ActiveModel;

        /// <summary>
        /// Defaults to 0, not -1, until set.
        /// </summary>
        public int SelectedIndex;

        /// <summary>
        /// Starts as an empty list, so callers can add entries without a null check.
        /// </summary>
        public List<ModelDescriptor> Models = new List<ModelDescriptor>();
    }
}
