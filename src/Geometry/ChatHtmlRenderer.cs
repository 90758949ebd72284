/*
 * Turns chat content into HTML fragments for a chat panel and supplies the stylesheet those
 * fragments are styled by. Plain text goes through EscapeHtml. Markdown goes through
 * RenderMarkdown, which walks the text line by line and chooses one block type per line: fenced
 * code, heading, table, rule, list, quote or paragraph. Text inside each block goes through
 * RenderInlineMarkdown. Each table found can be appended, with inline marks stripped, to a
 * caller-supplied list, and its index is written into the HTML next to the message id. The Build
 * methods wrap escaped or rendered text in resource-defined markup with a formatted time. The only
 * shared state is static readonly regexes and constants, apart from that list passed in by the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Strings = Resources.Strings;

namespace Geometry
{
    // ============================================================
    // HTML do painel de chat: CSS, escape de texto e conversao de
    // markdown (titulos, listas, citacoes, codigo e tabelas).
    // ============================================================
    internal static class ChatHtmlRenderer
    {
        /// <summary>
        /// One stylesheet for the whole panel. Assistant rows (.lin.ia-l) reserve 40px on the left
        /// for the 28px avatar, which is absolutely positioned at left 0. The 40px left margins on
        /// .ferr and .erro keep tool lines and errors aligned with assistant bubbles. The three .pt
        /// dots share the mpkpt animation, and the .2s and .4s delays stagger their pulse.
        /// </summary>
        public const string CssText =
              "html,body{margin:0;padding:0}"
            + "body{font-family:'Segoe UI',Tahoma,Arial,sans-serif;font-size:10pt;background:#F5F7FA;color:#1F2937;"
            + "padding:10px 14px 14px 12px;line-height:1.42}"
            + ".lin{position:relative;margin:10px 0}"
            + ".lin.ia-l{padding-left:40px;padding-right:18px}"
            + ".lin.voce-l{padding-left:60px;text-align:right}"
            + ".av{position:absolute;left:0;top:1px;width:28px;height:28px;border-radius:8px;background:#1E6FD9;border:1px solid #1452A8}"
            + ".av .o{position:absolute;top:10px;width:6px;height:7px;border-radius:50%;background:#0B0F14}"
            + ".av .o1{left:7px}.av .o2{left:15px}"
            + ".msg{padding:8px 13px 9px 13px;border-radius:10px;word-wrap:break-word;text-align:left}"
            + ".voce{display:inline-block;max-width:100%;background:#1E6FD9;color:#FFFFFF;border-bottom-right-radius:3px;"
            + "box-shadow:0 1px 2px rgba(30,111,217,.25)}"
            + ".ia{background:#FFFFFF;border:1px solid #E3E8EF;border-top-left-radius:3px;box-shadow:0 1px 3px rgba(16,24,40,.06);"
            + "overflow-x:auto}"
            + ".cab{font-size:8.25pt;color:#8A94A3;margin-bottom:3px}"
            + ".voce .cab{color:#CFE0F8}"
            + ".quem{font-weight:600;color:#1E6FD9}"
            + ".voce .quem{color:#FFFFFF}"
            + ".hora{margin-left:7px}"
            + ".acao{color:#8A94A3;cursor:pointer;font-size:8.25pt;margin-left:10px}"
            + ".acao:hover{color:#1E6FD9;text-decoration:underline}"
            + ".voce .acao{color:#CFE0F8}"
            + ".voce .acao:hover{color:#FFFFFF}"
            + ".ferr{margin:3px 0 3px 40px;font-size:8.25pt;color:#6B7684;cursor:default}"
            + ".chip{display:inline-block;background:#EDF0F5;border:1px solid #E0E5EC;border-radius:11px;padding:1px 10px 2px 8px;color:#556070}"
            + ".chip .ic{font-family:'Segoe UI Symbol','Segoe UI',sans-serif;color:#1E6FD9;margin-right:4px}"
            + ".chip .nome{font-family:Consolas,'Courier New',monospace;font-size:8.25pt;color:#3B4654}"
            + ".chip .arg{color:#8A94A3;margin-left:5px}"
            + ".ferr .hora{color:#A3ACB9}"
            + ".chip.img .ic{color:#2E7D32}"
            + ".elk{color:#1E6FD9;text-decoration:underline;cursor:pointer;font-family:Consolas,'Courier New',monospace;font-size:9pt}"
            + ".elk:hover{color:#14457F}"
            + ".aviso{text-align:center;margin:8px 0}"
            + ".aviso span{display:inline-block;background:#EAEEF3;color:#6B7684;font-size:8.5pt;border-radius:10px;padding:2px 12px;max-width:90%}"
            + ".erro{background:#FEF2F2;border:1px solid #F5C2C2;color:#9B1C1C;border-radius:10px;padding:7px 12px;margin:8px 0 8px 40px}"
            + ".pens{display:inline-block;padding:9px 14px}"
            + ".pens .t{color:#8A94A3;font-size:8.5pt;margin-left:6px}"
            + ".pt{display:inline-block;width:7px;height:7px;border-radius:50%;background:#1E6FD9;margin-right:4px;opacity:.25;animation:mpkpt 1.2s infinite ease-in-out}"
            + ".pt2{animation-delay:.2s}.pt3{animation-delay:.4s}"
            + "@keyframes mpkpt{0%,80%,100%{opacity:.25}40%{opacity:1}}"
            // Markdown
            + "p{margin:3px 0}"
            + "h3,h4,h5{margin:8px 0 4px 0;color:#14457F;font-weight:600}"
            + "h3{font-size:12pt}h4{font-size:11pt}h5{font-size:10pt}"
            + "ul,ol{margin:3px 0 3px 22px;padding:0}li{margin:2px 0}"
            + "b{font-weight:600}"
            + "code{font-family:Consolas,'Courier New',monospace;font-size:9pt;background:#F1F3F6;color:#24292F;border:1px solid #E5E8ED;padding:0 4px;border-radius:4px}"
            + ".voce code{background:#3D84E0;border-color:#5A97E6;color:#FFFFFF}"
            + "pre{font-family:Consolas,'Courier New',monospace;font-size:9pt;background:#F6F8FA;border:1px solid #E3E8EF;padding:7px 10px;border-radius:6px;overflow-x:auto;margin:5px 0}"
            + "blockquote{margin:5px 0;padding:2px 10px;border-left:3px solid #C9DBF5;color:#4A5563}"
            + "hr{border:0;border-top:1px solid #E3E8EF;margin:8px 0}"
            + ".tab{margin:6px 0 4px 0;overflow-x:auto}"
            + "table{border-collapse:collapse;font-size:9.25pt;border:1px solid #DDE4ED}"
            + "th{background:#EAF2FD;color:#14457F;padding:4px 10px;border-bottom:1px solid #C9DBF5;border-right:1px solid #DDE7F5;font-weight:600}"
            + "td{border-top:1px solid #EDF0F4;border-right:1px solid #EDF0F4;padding:3px 10px;vertical-align:top}"
            + "tr.par td{background:#F8FAFC}"
            + ".tab .acao{display:inline-block;margin:3px 0 0 0}";

        /// <summary>
        /// Avatar markup whose av, o, o1 and o2 classes are the ones the .av rules in CssText
        /// position.
        /// </summary>
        const string SVG_AV = "<div class=\"av\"><span class=\"o o1\"></span><span class=\"o o2\"></span></div>";

        // ---------------------------------------------------------------
        // HTML
        // ---------------------------------------------------------------
        public const string PendingClassName = "alvarix-pensando";

        public static string EmptyOutput() => Strings.CSW();

        /// <summary>
        /// Escape para innerHTML: converte texto em HTML seguro.
        /// Caracter de controle (exceto LF e TAB) vira espaco.
        /// </summary>
        public static string EscapeHtml(string s)
        {
            // Null and empty input both return the resource string Strings.q() instead of
            // throwing.
            if (string.IsNullOrEmpty(s)) return Strings.q();
            // The extra 16 characters give some headroom, because each escaped character adds
            // several characters to the output.
            var sb = new StringBuilder(s.Length + 16);
            foreach (char ch in s)
            {
                // The five characters handled here are replaced by resource strings, and continue
                // skips the control-character test below for them.
                switch (ch)
                {
                    case '&': sb.Append(Strings.CSw()); continue;
                    case '<': sb.Append(Strings.CSX()); continue;
                    case '>': sb.Append(Strings.CSx()); continue;
                    case '"': sb.Append(Strings.CSY()); continue;
                    case '\'': sb.Append(Strings.CSy()); continue;
                }
                // Any other control character below space becomes a single space, so "a\rb" yields
                // "a b". Line feeds and tabs pass through unchanged.
                if (ch < ' ' && ch != '\n' && ch != '\t') sb.Append(' ');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Inline de markdown. Codigo inline e separado ANTES das outras marcas;
        /// o resto e escapado e so entao recebe as marcas de enfase.
        /// </summary>
        public static string RenderInlineMarkdown(string x)
        {
            // Empty input returns Strings.q() without running the code-span regex.
            if (string.IsNullOrEmpty(x)) return Strings.q();
            var sb = new StringBuilder();
            int u = 0;
            // u marks the end of the last code span consumed. The text between spans is escaped
            // and then given emphasis. The span body, group 1, is only escaped, so emphasis
            // markers inside code stay literal.
            foreach (Match mc in CodeSpanPattern.Matches(x))
            {
                // Escaping runs before ApplyEmphasis, so the tags that the emphasis replacements
                // insert are not escaped again.
                sb.Append(ApplyEmphasis(EscapeHtml(x.Substring(u, mc.Index - u))));
                sb.Append(Strings.CSZ()).Append(EscapeHtml(mc.Groups[1].Value)).Append(Strings.CSz());
                u = mc.Index + mc.Length;
            }
            // The tail after the last code span, or the whole string when there is no span, takes
            // the same escape-then-emphasis path.
            sb.Append(ApplyEmphasis(EscapeHtml(x.Substring(u))));
            return sb.ToString();
        }

        private static string ApplyEmphasis(string s)
        {
            // The two strong patterns run before the single emphasis pattern. Reordering them
            // changes which pattern sees a run of markers first. The TextUtils markup pattern runs
            // last, on text already carrying the inserted tags.
            string r = StrongPattern.Replace(s, Strings.CsA());
            r = StrongUnderscorePattern.Replace(r, Strings.CsA());
            r = EmphasisPattern.Replace(r, Strings.Csa());
            r = global::Analysis.TextUtils.MarkupPattern.Replace(r, Strings.CsB());
            return r;
        }

        /// <summary>
        /// Each regex is built once, when the type is first used, from a resource string with
        /// RegexOptions.Compiled. Every call shares the same instances, which is allowed because
        /// Regex matching is thread-safe.
        /// </summary>
        readonly static System.Text.RegularExpressions.Regex StrongPattern =
            new System.Text.RegularExpressions.Regex(Strings.CsZ(),
                System.Text.RegularExpressions.RegexOptions.Compiled);
        readonly static System.Text.RegularExpressions.Regex StrongUnderscorePattern =
            new System.Text.RegularExpressions.Regex(Strings.Csz(),
                System.Text.RegularExpressions.RegexOptions.Compiled);
        readonly static System.Text.RegularExpressions.Regex EmphasisPattern =
            new System.Text.RegularExpressions.Regex(Strings.CTA(),
                System.Text.RegularExpressions.RegexOptions.Compiled);
        readonly static System.Text.RegularExpressions.Regex CodeSpanPattern =
            new System.Text.RegularExpressions.Regex(Strings.Csy(),
                System.Text.RegularExpressions.RegexOptions.Compiled);
        readonly static System.Text.RegularExpressions.Regex HeadingPattern =
            new System.Text.RegularExpressions.Regex(Strings.CTa(),
                System.Text.RegularExpressions.RegexOptions.Compiled);
        readonly static System.Text.RegularExpressions.Regex HorizontalRulePattern =
            new System.Text.RegularExpressions.Regex(Strings.CTC(),
                System.Text.RegularExpressions.RegexOptions.Compiled);
        readonly static System.Text.RegularExpressions.Regex BulletPattern =
            new System.Text.RegularExpressions.Regex(Strings.CTB(),
                System.Text.RegularExpressions.RegexOptions.Compiled);
        readonly static System.Text.RegularExpressions.Regex NumberedPattern =
            new System.Text.RegularExpressions.Regex(Strings.CTb(),
                System.Text.RegularExpressions.RegexOptions.Compiled);
        // ---- Tabela markdown ----
        readonly static System.Text.RegularExpressions.Regex SeparatorCellPattern =
            new System.Text.RegularExpressions.Regex(Strings.CTc(),
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Quebra a linha de tabela em celulas: "\|" sobrevive como "|" literal,
        /// "|" cru separa celula. As bordas da linha sao aparadas antes.
        /// </summary>
        public static string[] SplitTableRow(string ln)
        {
            // A null line is treated as an empty string. An empty row still yields one empty cell,
            // so the returned array is never empty.
            string row = (ln ?? Strings.q()).Trim();
            if (row.StartsWith(Strings.RT())) { row = row.Substring(1); }
            // The trailing delimiter is dropped only when the row does not end with Strings.Csb().
            // An escaped trailing bar is therefore kept for the cell loop.
            if (row.EndsWith(Strings.RT()) && !row.EndsWith(Strings.Csb()))
                { row = row.Substring(0, row.Length - 1); }
            var cells = new List<string>(); var cell = new StringBuilder();
            for (int i = 0; i < row.Length; i++)
            {
                // A backslash followed by a bar becomes a literal bar in the cell, and i++ skips
                // the bar. For example, "a \| b | c" yields the cells "a | b" and "c".
                if (row[i] == '\\' && i + 1 < row.Length && row[i + 1] == '|')
                    { cell.Append('|'); i++; }
                else if (row[i] == '|') { cells.Add(cell.ToString().Trim()); cell.Clear(); }
                else cell.Append(row[i]);
            }
            // The last cell has no closing bar, so it is added after the loop.
            cells.Add(cell.ToString().Trim());
            return cells.ToArray();
        }
        public static bool IsTableRow(string ln)
        {
            // This quick test rejects lines with no '-' or no '|' before the split and the regex
            // run.
            if (ln == null || ln.IndexOf('-') < 0 || ln.IndexOf('|') < 0)
                { return false; }
            // Every cell, after Strings.es() is removed from it, must match SeparatorCellPattern.
            // SplitTableRow returns at least one cell, so the Length check always passes.
            var cells = SplitTableRow(ln);
            return cells.Length > 0 && cells.All(x =>
                SeparatorCellPattern.IsMatch(x.Replace(Strings.es(), Strings.q())));
        }
        /// <summary>Linha nao vazia que contem ao menos um "|".</summary>
        private static bool LooksLikeTableLine(string ln)
            => ln != null && ln.Trim().Length > 0 && ln.IndexOf('|') >= 0;
        public static string RenderMarkdown(string text, List<List<string[]>> tables, int messageId)
        {
            // One resource string is first swapped for another, then any remaining '\r' becomes
            // '\n'. Splitting on '\n' then gives the line array, and a trailing break produces a
            // final empty entry.
            string[] lines = (text ?? Strings.q())
                .Replace(Strings.Kc(), Strings.Lz()).Replace('\r', '\n')
                .Split('\n');
            // Paragraph lines are buffered until a block boundary. flush renders them inline,
            // joins them with Strings.CsP(), wraps them and clears the buffer. It does nothing
            // when the buffer is empty.
            StringBuilder html = new StringBuilder();
            List<string> paragraph = new List<string>();
            Action flush = () =>
            {
                if (paragraph.Count == 0) { return; }
                html.Append(Strings.cRL()).Append(string.Join(Strings.CsP(),
                    paragraph.Select(RenderInlineMarkdown))).Append(Strings.cRl());
                paragraph.Clear();
            };
            // i is not advanced in the header. Each branch moves it past the lines it consumed and
            // then continues.
            for (int i = 0; i < lines.Length; )
            {
                string ln = lines[i], trimmed = ln.Trim();
                System.Text.RegularExpressions.Match match;
                // The fence test runs first. A fence line is therefore never read as a heading,
                // table or list.
                if (trimmed.StartsWith(Strings.SectionMarker()))
                {
                    // bloco de codigo cercado: escapado, sem conversao inline,
                    // preservando recuo e linhas vazias.
                    flush();
                    List<string> code = new List<string>();
                    i++;
                    while (i < lines.Length && !lines[i].Trim().StartsWith(Strings.SectionMarker()))
                    { code.Add(lines[i++]); }
                    // This skips the closing fence. If the fence is never closed, i goes past the
                    // end and the outer loop simply stops, so all remaining lines become code.
                    i++;
                    html.Append(Strings.CsC()).Append(EscapeHtml(string.Join(Strings.Lz(), code))).Append(Strings.Csc());
                    continue;
                }
                if (trimmed.Length == 0)
                    { flush(); i++; continue; }
                // The heading level is group 1's length plus 2, capped at 5. A length of 1 gives
                // h3, 2 gives h4, and 4 gives min(5, 6) = 5.
                if ((match = HeadingPattern.Match(ln)).Success) { flush(); int level = Math.Min(5, match.Groups[1].Value.Length + 2); html.Append(Strings.CsD()).Append(level).Append('>')
                    .Append(RenderInlineMarkdown(match.Groups[2].Value)).Append(Strings.Csd()).Append(level).Append('>'); i++; continue; }
                // A table starts only when the current line has a bar and the next line passes
                // IsTableRow as a separator. Otherwise the line falls through to the later tests.
                if (LooksLikeTableLine(ln) && i + 1 < lines.Length && IsTableRow(lines[i + 1]))
                {
                    // TABELA: cabecalho seguido da linha separadora.
                    flush();
                    string[] header = SplitTableRow(ln), sep = SplitTableRow(lines[i + 1]);
                    // The header fixes the column count. Extra separator or body cells are
                    // ignored.
                    int cols = header.Length;
                    // Alinhamento de cada coluna, lido da linha separadora.
                    var alinhamento = new string[cols];
                    for (int cI = 0; cI < cols; cI++)
                    {
                        // A column with no matching separator cell gets an empty string and
                        // therefore the third alignment. A cell that starts and ends with
                        // Strings.FR() gets the first alignment, and one that only ends with it
                        // gets the second.
                        string separador = cI < sep.Length
                            ? sep[cI].Replace(Strings.es(), Strings.q()) : Strings.q();
                        alinhamento[cI] = separador.StartsWith(Strings.FR()) && separador.EndsWith(Strings.FR()) ? Strings.avp()
                               : separador.EndsWith(Strings.FR()) ? Strings.aZp() : Strings.aVv();
                    }
                    // Corpo: linhas com "|" depois do separador.
                    var corpo = new List<string[]>();
                    i += 2;
                    // The body ends at the first line with no bar, at an empty line, or at a fence
                    // line, so a fence right after a table is still handled by the fence branch.
                    while (i < lines.Length && LooksLikeTableLine(lines[i])
                        && !lines[i].Trim().StartsWith(Strings.SectionMarker()))
                    {
                        string[] cells = SplitTableRow(lines[i]);
                        // Body rows are padded or cut to the header's width, so corpo[k][cI] is
                        // always in range below.
                        var row = new string[cols];
                        for (int cI = 0; cI < cols; cI++)
                            { row[cI] = cI < cells.Length ? cells[cI] : Strings.q(); }
                        corpo.Add(row); i++;
                    }
                    var all = new List<string[]> { header };
                    all.AddRange(corpo);
                    // When tables is non-null, the table is stored at the list's current count.
                    // Header and body cells are passed through StripInlineMarkup, and the header
                    // is row 0.
                    int tableIndex = -1;   // -1 = tabela nao guardada
                    if (tables != null)
                    {
                        tableIndex = tables.Count;
                        tables.Add(all.Select(r => r.Select(StripInlineMarkup).ToArray()).ToList());
                    }
                    html.Append(Strings.CsE());
                    for (int cI = 0; cI < cols; cI++)
                        { html.Append(Strings.Cse()).Append(alinhamento[cI]).Append(Strings.CsF()).Append(RenderInlineMarkdown(header[cI])).Append(Strings.Csf()); }
                    html.Append(Strings.CsG());
                    for (int k = 0; k < corpo.Count; k++)
                    {
                        // Odd body rows (k = 1, 3, …) get Strings.CsH() and even rows get
                        // Strings.Csg(), which alternates the row markup.
                        html.Append(k % 2 == 1 ? Strings.CsH() : Strings.Csg());
                        for (int cI = 0; cI < cols; cI++)
                            { html.Append(Strings.Csh()).Append(alinhamento[cI]).Append(Strings.CsF()).Append(RenderInlineMarkdown(corpo[k][cI])).Append(Strings.CsI()); }
                        html.Append(Strings.Csi());
                    }
                    html.Append(Strings.CsJ());
                    // The action markup is written only when the table was stored and messageId is
                    // non-negative. It carries "messageId:tableIndex", for example 7:0 for the
                    // first table of message 7.
                    if (messageId >= 0 && tableIndex >= 0)
                        { html.Append(Strings.Csj()).Append(messageId).Append(':').Append(tableIndex).Append(Strings.CsK()); }
                    html.Append(Strings.Csk());
                    continue;
                }
                // The rule test follows the table test, so a dash line right under a bar line
                // becomes a table separator, not a rule.
                if (HorizontalRulePattern.IsMatch(ln)) { flush(); html.Append(Strings.CsL()); i++; continue; }
                // Because of the short-circuit ||, match always holds the bullet result. When it
                // failed, the numbered pattern is the one that matched, so ordered is true.
                if ((match = BulletPattern.Match(ln)).Success || NumberedPattern.IsMatch(ln))
                {
                    flush();
                    bool ordered = !match.Success;
                    html.Append(ordered ? Strings.CsM() : Strings.Csl());
                    // The list keeps taking lines only while they match the same kind of pattern.
                    // The first line that does not match ends the list without being consumed, and
                    // it is then re-examined by the outer loop.
                    while (i < lines.Length)
                    {
                        System.Text.RegularExpressions.Match item =
                            ordered ? NumberedPattern.Match(lines[i]) : BulletPattern.Match(lines[i]);
                        if (!item.Success) { break; }
                        // Item text is group 2 of a numbered match and group 1 of a bullet match.
                        html.Append(Strings.Csm()).Append(RenderInlineMarkdown(ordered ? item.Groups[2].Value : item.Groups[1].Value)).Append(Strings.CsN());
                        i++;
                    }
                    html.Append(ordered ? Strings.CsO() : Strings.Csn());
                    continue;
                }
                if (trimmed.StartsWith(Strings.UC()))
                {
                    flush();
                    var bq = new List<string>();
                    // Each quote line is trimmed, loses its first character and any whitespace
                    // after it, and is then rendered inline. The lines are joined with
                    // Strings.CsP() inside one block.
                    while (i < lines.Length && lines[i].Trim().StartsWith(Strings.UC()))
                    { bq.Add(lines[i++].Trim().Substring(1).TrimStart()); }
                    html.Append(Strings.Cso()).Append(string.Join(Strings.CsP(), bq.Select(RenderInlineMarkdown))).Append(Strings.Csp()); continue;
                }
                // Any other line is buffered for the paragraph with trailing whitespace removed.
                // Leading whitespace is kept.
                paragraph.Add(ln.TrimEnd()); i++;
            }
            // This emits a paragraph that is still pending when the text ends.
            flush();
            return html.ToString();
        }
        // ---------------------------------------------------------------
        // Texto puro: remove as marcas inline de markdown.
        // ---------------------------------------------------------------
        public static string StripInlineMarkup(string s)
        {
            // The code-span pattern is replaced first, then both strong patterns, then the
            // emphasis pattern, and TextUtils.RemoveMarkup runs last. A null input yields
            // Strings.q() passed through the same steps.
            s = s ?? Strings.q();
            s = CodeSpanPattern.Replace(s, Strings.wJ());
            s = StrongPattern.Replace(s, Strings.wJ());
            s = StrongUnderscorePattern.Replace(s, Strings.wJ());
            s = EmphasisPattern.Replace(s, Strings.wJ());
            s = global::Analysis.TextUtils.RemoveMarkup(s);
            return s;
        }

        public static string TableToText(List<string[]> rows)
        {
            // Rows are joined with Strings.Kc() and cells with Strings.XV(). A null cell becomes
            // empty.
            if (rows == null) { return Strings.q(); }
            return string.Join(Strings.Kc(), rows.Select(r =>
                string.Join(Strings.XV(), r.Select(cell => (cell ?? Strings.q())
                    .Replace(Strings.XV(), Strings.es())
                    .Replace(Strings.LZ(), Strings.es())
                    .Replace(Strings.Lz(), Strings.es())))));
        }

        /// <summary>
        /// The time format comes from the resource string Strings.Crd().
        /// </summary>
        private static string FormatTime(DateTime time) => time.ToString(Strings.Crd());

        /// <summary>
        /// The text is escaped, not parsed as markdown. Each Strings.Lz() is then replaced by
        /// Strings.CsP(), and the message id is written between the time and the body.
        /// </summary>
        public static string BuildMessageBubble(int messageId, string text, DateTime time)
            => Strings.CsQ() + FormatTime(time) + Strings.Csq() + messageId.ToString() + Strings.CsR()
               + EscapeHtml(text).Replace(Strings.Lz(), Strings.CsP()) + Strings.Csr();

        /// <summary>
        /// Uses the same time and id layout as BuildMessageBubble, with a different opening string.
        /// The body goes through RenderMarkdown with this messageId, so any stored table gets its
        /// action link.
        /// </summary>
        public static string BuildMessageWithTable(int messageId, string text, DateTime time, List<List<string[]>> tables)
            => Strings.CsS() + FormatTime(time) + Strings.Csq() + messageId.ToString() + Strings.CsR()
               + RenderMarkdown(text, tables, messageId) + Strings.Csr();

        public static string BuildToolChip(string toolName, string arguments, DateTime time)
        {
            // Null arguments become empty. Arguments equal to Strings.Css() after trimming are
            // treated as none.
            string args = (arguments ?? Strings.q()).Trim();
            if (args == Strings.Css()) { args = Strings.q(); }
            // Two cuts are made. The inline text is capped at 80 characters and the first string
            // part at 600, each followed by Strings.abg(). A 100-character argument becomes 80
            // characters plus the suffix inline and stays whole in the first part.
            string shortArgs = args.Length > 80 ? args.Substring(0, 80) + Strings.abg() : args;
            // Every piece that comes from the input is escaped. The argument span is left out when
            // shortArgs is empty.
            return Strings.CsT() + EscapeHtml(args.Length > 600 ? args.Substring(0, 600) + Strings.abg() : args)
                + Strings.Cst() + EscapeHtml(toolName) + Strings.CsU()
                + (shortArgs.Length > 0 ? Strings.Csu() + EscapeHtml(shortArgs) + Strings.CsU() : Strings.q())
                + Strings.CsV() + FormatTime(time) + Strings.Csv();
        }

        /// <summary>
        /// The text is escaped and followed by the formatted time, with no message id.
        /// </summary>
        public static string BuildTimestampLine(string text, DateTime time)
            => Strings.CsW() + EscapeHtml(text) + Strings.Csw() + FormatTime(time) + Strings.Csv();

        /// <summary>
        /// Newline handling matches BuildMessageBubble, but there is no time or id.
        /// </summary>
        public static string BuildSystemNotice(string text)
            => Strings.CsX() + EscapeHtml(text).Replace(Strings.Lz(), Strings.CsP()) + Strings.Csv();

        /// <summary>
        /// Same escaping and line-break replacement as BuildSystemNotice, with different
        /// surrounding markup.
        /// </summary>
        public static string BuildToolLine(string text)
            => Strings.Csx() + EscapeHtml(text).Replace(Strings.Lz(), Strings.CsP()) + Strings.Csk();

        /// <summary>
        /// Returns fixed resource markup that takes no input.
        /// </summary>
        public static string BuildPendingIndicator() => Strings.CsY();
    }
}
