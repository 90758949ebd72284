/*
 * Finds unconnected MEP connectors in a Revit document, reports which ones sit close together, and
 * connects chosen or nearby pairs. It also builds the parameter schemas that describe these
 * commands. Parameters arrive as a string-keyed dictionary and are checked by shared readers such
 * as ReadRangedNumber. CollectOpenConnectors turns elements into ConnectorInfo records whose list
 * positions are then matched through Helpers.ClusterPoints on millimeter coordinates. For
 * connecting, RunPipePairingReport fills a ConnectionJoiner's pairs, counter and error list, asks
 * for confirmation through ShowReportDialog, and only then runs the joiner's ConnectAll inside
 * RunInTransactionGroup.
 */
using Geometry;
using Hydraulics;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Strings = global::Resources.Strings;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        /// <summary>
        /// Returns seven command definitions, each built by BuildRequest from three strings, a
        /// nested schema dictionary, an optional array naming some of that schema's keys, and a
        /// flag that is true only for the first one. Several schema numbers match the reads in the
        /// code below: default 50 in range 0..500 and default 200 in range 1..500 match
        /// RunConnectorReport, and default 2 matches RunPipePairingReport's tolerance.
        /// </summary>
        private static object[] BuildCheckDefinitions()
        {
            // A single dictionary instance is shared by four of the definitions below, so changing
            // it changes all four.
            Dictionary<string, object> idList = ToDictionary(new object[] { Strings.yy(), Strings.CUv(), Strings.CUw(), ToDictionary(new object[] { Strings.yy(), Strings.BTj() }), Strings.CXo(), 1, Strings.CXP(), 500, Strings.wN(), Strings.CXp() });
            return new object[]
            {
                BuildRequest(Strings.CXQ(), Strings.CXq(), Strings.CXR(), ToDictionary(new object[]
                {
                    Strings.CXr(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.wN(), Strings.CXS() }),
                    Strings.CXs(), ToDictionary(new object[] { Strings.yy(), Strings.CtM(), Strings.yY(), false, Strings.wN(), Strings.CXT() }),
                    Strings.CXt(), ToDictionary(new object[] { Strings.yy(), Strings.CtA(), Strings.yY(), 50, Strings.wN(), Strings.CXU() }),
                    Strings.CXu(), ToDictionary(new object[] { Strings.yy(), Strings.BTj(), Strings.CXV(), 1, Strings.CXv(), 500, Strings.yY(), 200 })
                }), null, true),
                BuildRequest(Strings.CXW(), Strings.CXw(), Strings.CXX(), ToDictionary(new object[]
                {
                    Strings.CXx(), ToDictionary(new object[] { Strings.yy(), Strings.CUv(), Strings.CXP(), 500, Strings.CUw(), ToDictionary(new object[] { Strings.yy(), Strings.CUv(), Strings.CUw(), ToDictionary(new object[] { Strings.yy(), Strings.BTj() }), Strings.CXo(), 2, Strings.CXP(), 2 }), Strings.wN(), Strings.CXY() }),
                    Strings.wA(), ToDictionary(new object[] { Strings.yy(), Strings.CtM(), Strings.yY(), false }),
                    Strings.CXy(), ToDictionary(new object[] { Strings.yy(), Strings.CtA(), Strings.yY(), 2 })
                }), null, false),
                BuildRequest(Strings.CXZ(), Strings.CXz(), Strings.CxA(), ToDictionary(new object[]
                {
                    Strings.Cxa(), idList,
                    Strings.CxB(), ToDictionary(new object[] { Strings.yy(), Strings.CtA(), Strings.wN(), Strings.Cxb() })
                }), new[] { Strings.CxB() }, false),
                BuildRequest(Strings.CxC(), Strings.Cxc(), Strings.CxD(), ToDictionary(new object[]
                {
                    Strings.Cxa(), idList,
                    Strings.Cxd(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.wN(), Strings.CxE() })
                }), new[] { Strings.Cxd() }, false),
                BuildRequest(Strings.Cxe(), Strings.CxF(), Strings.Cxf(), ToDictionary(new object[]
                {
                    Strings.Cxa(), idList,
                    Strings.CxG(), ToDictionary(new object[] { Strings.yy(), Strings.CtA(), Strings.wN(), Strings.Cxg() })
                }), new[] { Strings.CxG() }, false),
                BuildRequest(Strings.CxH(), Strings.Cxh(), Strings.CxI(), ToDictionary(new object[]
                {
                    Strings.Cxa(), idList,
                    Strings.BgS(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.wN(), Strings.Cxi() }),
                    Strings.CxJ(), ToDictionary(new object[] { Strings.yy(), new object[] { Strings.CTX(), Strings.CtA(), Strings.CtM() } })
                }), new[] { Strings.BgS(), Strings.CxJ() }, false),
                BuildRequest(Strings.Cxj(), Strings.CxK(), Strings.Cxk(), ToDictionary(new object[]
                {
                    Strings.CXy(), ToDictionary(new object[] { Strings.yy(), Strings.CtA(), Strings.yY(), 5, Strings.wN(), Strings.CxL() }),
                    Strings.Cxl(), ToDictionary(new object[] { Strings.yy(), Strings.CtM(), Strings.yY(), false }),
                    Strings.CXu(), ToDictionary(new object[] { Strings.yy(), Strings.BTj(), Strings.CXV(), 1, Strings.CXv(), 200, Strings.yY(), 100, Strings.wN(), Strings.CxM() })
                }), null, false)
            };
        }

        /// <summary>
        /// Explicit ids in the parameters take priority. Only when none are given does the current
        /// UI selection supply them, and an empty selection is an error.
        /// </summary>
        static List<long> GetSelectedElementIds(UIDocument uiDoc, Dictionary<string, object> p)
        {
            var ids = ReadIdList(p, Strings.Cxa());
            if (ids == null)
            {
                ids = uiDoc.Selection.GetElementIds().Select(x => x.Value).ToList();
                if (ids.Count == 0) throw new AssistantException(Strings.Cxm());
            }
            // Any non-null text returned by Helpers.CountLabel for this count is treated as an
            // error message and thrown.
            var err = Helpers.CountLabel(ids.Count, Strings.CxN());
            if (err != null) throw new AssistantException(err);
            return ids;
        }

        /// <summary>
        /// Returns the parameter as a double that must lie in the inclusive range min..max. For
        /// example, an absent key with def 50 yields 50, which passes 0..500, while a supplied 600
        /// throws.
        /// </summary>
        static double ReadRangedNumber(Dictionary<string, object> p, string key, double? def, double min, double max)
        {
            // A key that is missing or explicitly null falls back to def. A supplied value goes
            // through Helpers.ParseNumber, which can itself yield null.
            double? v = (p.ContainsKey(key) && p[key] != null) ? Helpers.ParseNumber(p[key]) : def;
            // The message differs by case: the key was present but gave no number, or the key was
            // absent and there is no default.
            if (v == null) throw new AssistantException(p.ContainsKey(key) ? Strings.RB() + key + Strings.CuO() : Strings.Cxn() + key + Strings.up());
            if (v < min || v > max) throw new AssistantException(Strings.RB() + key + Strings.CxO() + min.ToString(InvariantCulture) + Strings.ca() + max.ToString(InvariantCulture) + Strings.F());
            return v.Value;
        }

        /// <summary>
        /// Shows a Yes/No summary and returns normally only on Yes. Every other outcome throws, so
        /// callers put this call before any model change.
        /// </summary>
        static void ShowReportDialog(string header, string body, List<string> lines, List<string> issues, RevitDispatcher.DispatchContext context)
        {
            // Every line and issue is shortened first, so both the visible text and the expanded
            // text use the shortened forms.
            lines = lines.Select(x => TruncateText(x)).ToList();
            issues = issues.Select(x => TruncateText(x)).ToList();
            // At most 12 lines and 8 issues appear in the main text, followed by how many were
            // left out. For example, 20 lines show 12 plus a note for the remaining 8.
            string content = body + Strings.Br() + string.Join(Strings.Lz(), lines.Take(12)) + (lines.Count > 12 ? Strings.Cxo() + (lines.Count - 12) + Strings.CxP() : Strings.q())
                           + (issues.Count > 0 ? Strings.Cxp() + string.Join(Strings.CxQ(), issues.Take(8)) + (issues.Count > 8 ? Strings.Cxo() + (issues.Count - 8) + Strings.Cxq() : Strings.q()) : Strings.q())
                           + Strings.CxR();
            var td = new MessageDialog(Strings.Cxr())
            {
                MainInstruction = header,
                MainContent = content,
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            // Expanded content appears only when lines were cut from the main text, and even then
            // it is capped at 300 lines.
            if (lines.Count > 12) td.ExpandedContent = string.Join(Strings.Lz(), lines.Take(300)) + (lines.Count > 300 ? Strings.Cnm() : Strings.q());
            // No is the default button, so dismissing the dialog also ends the command.
            if (td.Show() != TaskDialogResult.Yes) throw new AssistantException(Strings.CxS());
            // Cancellation is checked after the dialog, because the user may have taken time to
            // answer it.
            if (context.IsCancelled()) throw new AssistantException(Strings.Cxs());
        }

        /// <summary>
        /// Runs act inside one transaction wrapped in a named transaction group. Assimilate merges
        /// the work into a single undo step.
        /// </summary>
        static void RunInTransactionGroup(Document doc, string msg, Action act)
        {
            using (var tg = new TransactionGroup(doc, Strings.CxT()))
            {
                tg.Start();
                try
                {
                    using (var t = new Transaction(doc, Strings.Cxt() + msg))
                    {
                        t.Start();
                        act();
                        // A commit that does not report Committed is turned into an error, which
                        // reaches the rollback below.
                        if (t.Commit() != TransactionStatus.Committed) throw new AssistantException(Strings.CxU());
                    }
                    tg.Assimilate();
                }
                catch (AssistantException)
                {
                    // Rollback is guarded so a group that has already ended is not touched. The
                    // original exception is rethrown unchanged.
                    if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack();
                    throw;
                }
                catch (Exception ex)
                {
                    if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack();
                    // Any other exception type is rethrown as an AssistantException carrying the
                    // original message, so callers handle a single error type.
                    throw new AssistantException(Strings.Cxu() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes one log entry with the result cut to 300 characters. Any failure while writing is
        /// swallowed so logging cannot fail the command.
        /// </summary>
        static void LogError(string name, int dur, string result)
        {
            try { AssistantSession.WriteLog(Strings.CxV() + name + Strings.eg() + dur + Strings.Cxv() + AssistantSession.Truncate(result, 300)); }
            catch { }
        }

        /// <summary>
        /// MEP curves expose their connectors directly, and family instances expose them through
        /// MEPModel, which may be null. Every other element gets null.
        /// </summary>
        static ConnectorManager GetConnectorManager(Element e) =>
            e is MEPCurve mc ? mc.ConnectorManager : (e is FamilyInstance fi ? (fi.MEPModel?.ConnectorManager) : null);

        /// <summary>
        /// Yields nothing for elements without a connector manager, so callers need no null check.
        /// </summary>
        static IEnumerable<Connector> EnumerateConnectors(Element e)
        {
            var cm = GetConnectorManager(e); if (cm == null) yield break;
            foreach (Connector c in cm.Connectors) yield return c;
        }

        /// <summary>
        /// Returns Strings.q() when the connector has no system or reading it throws.
        /// </summary>
        static string GetSystemName(Connector c)
        {
            try { return c.MEPSystem?.Name ?? Strings.q(); } catch { return Strings.q(); }
        }

        static double GetConnectorDiameterMm(Connector c)
        {
            // Only round connectors get a size: the radius in feet is doubled, converted with
            // MillimetersPerFoot and rounded to 0.1 mm. Any other shape, or a failure, gives 0.
            try { return c.Shape == ConnectorProfileType.Round ? Math.Round(c.Radius * 2 * MillimetersPerFoot, 1) : 0.0; }
            catch { return 0.0; }
        }

        /// <summary>
        /// Reads the built-in diameter parameter first. If that throws, for example because the
        /// parameter is absent, it falls back to Pipe.Diameter.
        /// </summary>
        static double GetPipeDiameterMm(Pipe p)
        {
            // pasar pies a mm
            try { return Math.Round(p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble() * MillimetersPerFoot, 1); }
            catch { return Math.Round(p.Diameter * MillimetersPerFoot, 1); }
        }

        /// <summary>
        /// Uses invariant culture, so the output is the same on any locale. With the default format
        /// 3.14159 becomes "3.14" and 2.0 becomes "2".
        /// </summary>
        static string FormatNumber(double v, string f = "0.##") => v.ToString(f, InvariantCulture);

        /// <summary>
        /// Gathers every unconnected connector on non-type elements in the given categories,
        /// optionally filtered by filt. The list order follows the collector, and later code refers
        /// to entries by their index in this list.
        /// </summary>
        static List<ConnectorInfo> CollectOpenConnectors(Document doc, IEnumerable<BuiltInCategory> cats, Func<Element, bool> filt = null)
        {
            var free = new List<ConnectorInfo>();
            var flt = new ElementMulticategoryFilter(cats.ToList());
            foreach (var e in new FilteredElementCollector(doc).WherePasses(flt).WhereElementIsNotElementType())
            {
                if (filt != null && !filt(e)) continue;
                foreach (var c in EnumerateConnectors(e))
                {
                    bool open;
                    // A connector whose IsConnected throws is counted as not open and is left out.
                    try { open = !c.IsConnected; } catch { open = false; }
                    // Label holds the system name and Length holds the round diameter in
                    // millimeters, which is 0 for non-round connectors.
                    if (open) free.Add(new ConnectorInfo { Element = e, Connector = c, Label = GetSystemName(c), Length = GetConnectorDiameterMm(c) });
                }
            }
            return free;
        }

        /// <summary>
        /// The index i is what ClusterPoints reports back, letting results be mapped to list
        /// entries. Coordinates are converted to millimeters so the tolerance is compared in
        /// millimeters.
        /// </summary>
        static Helpers.SpatialPoint ToConnectorPoint(ConnectorInfo t, int i) => new Helpers.SpatialPoint { Id = t.Element.Id.Value, Index = i, X = t.Connector.Origin.X * MillimetersPerFoot, Y = t.Connector.Origin.Y * MillimetersPerFoot, Z = t.Connector.Origin.Z * MillimetersPerFoot };

        /// <summary>
        /// Read-only report: it lists open connectors and, for each one, its nearest clustered
        /// partner. Nothing in the document is changed.
        /// </summary>
        static object RunConnectorReport(Document doc, Dictionary<string, object> p)
        {
            var matcher = new ContainsMatcher();
            ValidateKeys(p, new[] { Strings.CXr(), Strings.CXs(), Strings.CXt(), Strings.CXu() });
            matcher.text = ReadOptionalString2(p, Strings.CXr());
            bool incP = ReadOptionalBool(p, Strings.CXs(), false);
            double tol = ReadRangedNumber(p, Strings.CXt(), 50, 0, 500);
            // The limit lies in 1..500 and defaults to 200 when no value is returned.
            int lim = (int)ReadOptionalLong(p, Strings.CXu(), 200, 1, 500).GetValueOrDefault(200);

            // Secondary categories are added only when the boolean flag is set.
            var all = CollectOpenConnectors(doc, incP ? PrimaryCategories.Concat(SecondaryCategories) : PrimaryCategories);
            if (matcher.text != null) all = all.Where(matcher.ContainsText).ToList();

            // A tolerance of 0 skips clustering entirely, so no partners are reported.
            var bs = tol > 0 ? Helpers.ClusterPoints(all.Select((t, i) => ToConnectorPoint(t, i)).ToList(), tol) : new List<(int, int, double)>();
            var idm = new Dictionary<int, (int, double)>();
            // Each pair is recorded for both of its indexes. If an index appears in several pairs,
            // the last one wins.
            foreach (var (x, y, d) in bs) { idm[x] = (y, d); idm[y] = (x, d); }

            var items = new List<object>();
            // Stops at the limit, while the totals below still count every open connector.
            for (int i = 0; i < all.Count && items.Count < lim; i++)
            {
                var t = all[i];
                var it = ToDictionary(new object[]
                {
                    Strings.Bgr(), t.Element.Id.Value, Strings.aAi(), GetCategoryName(t.Element), Strings.akK(), Truncate(GetElementLabel(t.Element), 80),
                    Strings.aTd(), t.Label, Strings.CWd(), t.Length,
                    Strings.CxW(), new object[] { FormatNumber(t.Connector.Origin.X), FormatNumber(t.Connector.Origin.Y), FormatNumber(t.Connector.Origin.Z) }
                });
                // Sizes count as matching when the diameters differ by less than 0.6 mm. For
                // example, 50.8 and 51.2 differ by 0.4, so they match.
                if (idm.TryGetValue(i, out var cn)) it[Strings.Cxw()] = ToDictionary(new object[]
                {
                    Strings.Bgr(), all[cn.Item1].Element.Id.Value, Strings.CxX(), Math.Round(cn.Item2, 1),
                    Strings.Cxx(), Math.Abs(all[cn.Item1].Length - t.Length) < 0.6
                });
                items.Add(it);
            }
            // Includes a flag for truncated output, the number of clustered pairs, and how many of
            // those pairs lie at distance 0 or less. Item coordinates above are raw internal
            // units, not the millimeters used for clustering.
            return ToDictionary(new object[]
            {
                Strings.aum(), all.Count, Strings.CRC(), items.Count, Strings.CxY(), all.Count > items.Count,
                Strings.Cxy(), bs.Count, Strings.CxZ(), bs.Count(x => x.Item3 <= 0),
                Strings.CGR(), items, Strings.azh(), Strings.Cxz()
            });
        }

        /// <summary>
        /// Connects connector pairs, taken either from explicit element-id pairs or, with the
        /// boolean flag, from every clustered open connector. Pairs with mismatched sizes are
        /// skipped, and the rest are confirmed in a dialog and connected in one undoable group.
        /// </summary>
        static object RunPipePairingReport(UIDocument uiDoc, Document doc, Dictionary<string, object> p, RevitDispatcher.DispatchContext context)
        {
            var joiner = new ConnectionJoiner();
            ValidateKeys(p, new[] { Strings.CXx(), Strings.wA(), Strings.CXy() });
            // Editability is checked before any parsing or collection work.
            EnsureEditableDocument(doc);
            bool all = ReadOptionalBool(p, Strings.wA(), false);
            // The tolerance is in millimeters, 0.1..10, with a default of 2.
            double tol = ReadRangedNumber(p, Strings.CXy(), 2, 0.1, 10);

            var pairs = new List<(long, long)>();
            if (p.ContainsKey(Strings.CXx()) && p[Strings.CXx()] != null)
            {
                if (!(p[Strings.CXx()] is object[] arr)) throw new AssistantException(Strings.CYA());
                foreach (var o in arr)
                {
                    // Each entry must be a two-element array of distinct positive ids. Duplicate
                    // pairs are not removed.
                    if (!(o is object[] pr) || pr.Length != 2 || !TryConvertToLong(pr[0], out long a) || !TryConvertToLong(pr[1], out long b) || a <= 0 || b <= 0 || a == b)
                        throw new AssistantException(Strings.CYa());
                    pairs.Add((a, b));
                }
            }
            // Exactly one mode must be chosen: explicit pairs or the flag, never both and never
            // neither.
            if (pairs.Count == 0 && !all) throw new AssistantException(Strings.CYB());
            if (pairs.Count > 0 && all) throw new AssistantException(Strings.CYb());
            // In pair mode, the joiner's id set limits collection to the elements named in the
            // pairs.
            joiner.elementIds = new HashSet<long>(pairs.SelectMany(x => new[] { x.Item1, x.Item2 }));

            var free = CollectOpenConnectors(doc, PrimaryCategories.Concat(SecondaryCategories), all ? null : new Func<Element, bool>(joiner.IsInElementSet));
            var pres = new List<(ConnectorInfo, ConnectorInfo, double)>();
            var problems = new List<string>();
            if (all)
            {
                // Clustering on millimeter points maps each index pair back to its ConnectorInfo
                // entries.
                foreach (var (x, y, d) in Helpers.ClusterPoints(free.Select((t, i) => ToConnectorPoint(t, i)).ToList(), tol)) pres.Add((free[x], free[y], d));
            }
            else
            {
                foreach (var pair in pairs)
                {
                    var endpoints = new EndpointMatcher { ids = pair };
                    var projector = new PairProjector();
                    // Open connectors are split into those of the first element and those of the
                    // second element of the pair.
                    var sel = free.Where(endpoints.MatchesFirstEndpoint).ToList();
                    projector.items = free.Where(endpoints.MatchesSecondEndpoint).ToList();
                    // A pair whose first element has no open connectors is reported against the
                    // first id. Otherwise it is reported against the second.
                    if (sel.Count == 0 || projector.items.Count == 0) { problems.Add(pair.Item1.ToString() + Strings.CYC() + pair.Item2 + Strings.eg() + (sel.Count == 0 ? pair.Item1 : pair.Item2) + Strings.CYc()); continue; }
                    // Takes the candidate with the smallest distance from all combinations
                    // produced by the projector.
                    var best = sel.SelectMany(projector.ProjectPairs).OrderBy(x => x.Item3).First();
                    // A closest distance above the tolerance becomes a problem instead of a
                    // connection.
                    if (best.Item3 > tol) problems.Add(pair.Item1.ToString() + Strings.CYC() + pair.Item2 + Strings.CYD() + FormatNumber(best.Item3, Strings.KP()) + Strings.CYd() + FormatNumber(tol, Strings.Kq()) + Strings.CYE());
                    else pres.Add(best);
                }
            }

            joiner.pairs = new List<(ConnectorInfo, ConnectorInfo, double)>();
            // Connectors whose diameters differ by more than 0.6 mm are reported and not joined.
            foreach (var (x, y, d) in pres)
                if (Math.Abs(x.Length - y.Length) > 0.6) problems.Add(x.Element.Id.Value.ToString() + Strings.CYC() + y.Element.Id.Value + Strings.BXJ() + FormatNumber(x.Length, Strings.Kq()) + Strings.hd() + FormatNumber(y.Length, Strings.Kq()) + Strings.CYe());
                else joiner.pairs.Add((x, y, d));

            // When nothing can be joined, the error lists up to 10 problems or, if there were
            // none, mentions the tolerance.
            if (joiner.pairs.Count == 0) throw new AssistantException(Strings.CYF() + (problems.Count > 0 ? Strings.es() + string.Join(Strings.es(), problems.Take(10)) : Strings.CYf() + FormatNumber(tol, Strings.Kq()) + Strings.Iw()));
            // At most 500 pairs are kept, and the dialog and connection step use only those.
            if (joiner.pairs.Count > 500) joiner.pairs = joiner.pairs.Take(500).ToList();
            var lines = joiner.pairs.Select(x => x.Item1.Element.Id.Value + Strings.CYC() + x.Item2.Element.Id.Value + Strings.CYg()).ToList();

            // Throws unless the user confirms, so the steps below run only after a Yes.
            ShowReportDialog(Strings.CYG() + joiner.pairs.Count + Strings.CYg(), Strings.CYH(), lines, problems, context);
            // The counter and error list are reset before ConnectAll runs, because the result is
            // read from them afterwards.
            joiner.connectedCount = 0; joiner.errors = new List<string>();
            RunInTransactionGroup(doc, Strings.CYh(), joiner.ConnectAll);
            // Logs the first 20 connected pairs, passing the connected count as the second
            // argument.
            LogError(Strings.CXW(), joiner.connectedCount, string.Join(Strings.KG(), joiner.pairs.Take(20).Select(x => x.Item1.Element.Id.Value + Strings.Lz() + x.Item2.Element.Id.Value)));

            // The summary returns at most 100 pairs, 30 connection errors and 30 problems.
            return ToDictionary(new object[]
            {
                Strings.CRd(), joiner.connectedCount + Strings.CYI(), Strings.CYi(), joiner.connectedCount, Strings.CYJ(), joiner.pairs.Take(100).Select(x => (object)(x.Item1.Element.Id.Value + Strings.CYC() + x.Item2.Element.Id.Value)).ToArray(),
                Strings.CYj(), joiner.errors.Take(30).ToArray(), Strings.BHb(), problems.Take(30).ToArray()
            });
        }
    }
}
