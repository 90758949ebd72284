/*
 * Lists, resolves and loads families from a catalog, and provides the Revit helpers these commands
 * use. ListFamilies filters the catalog that DelegateCache.Instance.LoadCatalog returns.
 * ResolveCacheEntry finds one catalog entry by id and confines its cached file to the data folder;
 * the AuxiliaryOptions it returns is what ExportFamily expects as input. ExportFamily asks for
 * confirmation and loads the family inside a transaction group. BuildCatalogSchema describes the
 * request parameters. The remaining helpers clean and de-duplicate names, read and validate
 * parameter lists, build an isolated 3D view around given elements, and total pipe length;
 * failures surface as AssistantException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ALVARIX.Norralin.Familias;
using Resources;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        internal static object ListFamilies(Dictionary<string, object> p)
        {
            var matcher = new FamilyMatcher();
            // Only these three keys are passed to ValidateKeys as the accepted set for this
            // command.
            ValidateKeys(p, new[] { Strings.cdF(), Strings.cdG(), Strings.CXu() });
            // The search text is lowercased once here, so MatchesSearchText receives a lowercased
            // needle on every call.
            matcher.searchText = (ReadOptionalString2(p, Strings.cdF()) ?? Strings.q()).ToLowerInvariant();
            matcher.category = ReadOptionalString2(p, Strings.cdG());
            // When ReadOptionalLong yields no value the limit falls back to 30; 1 and 100 are
            // passed along as its bounds.
            int mx = (int)ReadOptionalLong(p, Strings.CXu(), 30L, 1L, 100L).GetValueOrDefault(30L);
            // The catalog load runs on the thread pool and is awaited synchronously. An async
            // loader therefore does not resume on the caller's synchronization context, and its
            // exceptions are rethrown here unwrapped.
            Catalogo catalogoArqv = System.Threading.Tasks.Task.Run(DelegateCache.Instance.LoadCatalog).GetAwaiter().GetResult();
            IEnumerable<FamiliaInfo> fams = catalogoArqv.families;
            // A null category means no category filter; Where is lazy, so both filters only run at
            // ToList.
            if (matcher.category != null)
                fams = fams.Where(matcher.MatchesCategory);
            // An empty search text skips the text filter, so every family in the selected category
            // passes.
            if (matcher.searchText.Length > 0)
                fams = fams.Where(matcher.MatchesSearchText);
            // The list is materialized once, so Count and Take below do not re-run the filter
            // chain.
            List<FamiliaInfo> lista = fams.ToList();
            // The result reports the total match count, the number returned and a truncation flag.
            // For example, 45 matches with a limit of 30 give 30 returned and the flag true. At
            // most 60 catalog categories are included.
            return ToDictionary(new object[] {
                Strings.aum(), lista.Count,
                Strings.CRC(), Math.Min(mx, lista.Count),
                Strings.CxY(), lista.Count > mx,
                Strings.BHB(), lista.Take(mx).Select<FamiliaInfo, object>(DelegateCache.Instance.DescribeFamilyInfo).ToArray(),
                Strings.cCv(), catalogoArqv.categories.Take(60).Select<string, object>(DelegateCache.Instance.TextValue).ToArray(),
                Strings.azh(), Strings.cEd()
            });
        }

        /// <summary>
        /// Any exception thrown by the action is swallowed and reported as false, the same as an
        /// ordinary false result.
        /// </summary>
        private static bool SafeInvoke(Func<bool> action)
        {
            try { return action(); }
            catch { return false; }
        }

        /// <summary>
        /// Returns the catalog entry's id, name, full cache-file path and version. ExportFamily
        /// reads Prefix as the file path and Suffix as the version.
        /// </summary>
        internal static AuxiliaryOptions ResolveCacheEntry(Dictionary<string, object> p)
        {
            var loader = new CatalogLoader();
            ValidateKeys(p, new[] { Strings.Bgr() });
            // The id is required; a missing or null value throws before the catalog is loaded.
            loader.id = ReadOptionalString2(p, Strings.Bgr()) ?? throw new AssistantException(Strings.cEE());
            FamiliaInfo info = System.Threading.Tasks.Task.Run(DelegateCache.Instance.LoadCatalog).GetAwaiter().GetResult().families.FirstOrDefault(loader.MatchesId);
            // The id is cut to 40 characters before it goes into the error message.
            if (info == null)
                throw new AssistantException(Strings.cEe() + Truncate(loader.id, 40) + Strings.cEF());
            string arquivo = info.ArquivoCache;
            if (!System.IO.File.Exists(arquivo))
                throw new AssistantException(Strings.RB() + Truncate(info.name) + Strings.cEf());
            // Trailing backslashes are trimmed before Strings.azt() is appended, so the folder
            // prefix has one fixed ending however the configured path is written.
            string raiz = System.IO.Path.GetFullPath(global::Catalog.AppConfig.DataFolder()).TrimEnd('\\') + Strings.azt();
            // GetFullPath resolves relative segments such as "..", so the prefix test runs on the
            // normalized location rather than on the raw catalog text.
            string completo = System.IO.Path.GetFullPath(arquivo);
            // Both checks are ordinal and case-insensitive. A file outside the data folder, or one
            // without the expected ending, is rejected even though it exists.
            if (!completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) || !completo.EndsWith(Strings.BGf(), StringComparison.OrdinalIgnoreCase))
                throw new AssistantException(Strings.cEG());
            return new AuxiliaryOptions { Key = info.id, Text = info.name, Prefix = completo, Suffix = info.version };
        }

        private static object ExportFamily(Document doc, AuxiliaryOptions entrada, RevitDispatcher.DispatchContext estado)
        {
            var loader = new FamilyLoader();
            loader.document = doc;
            loader.source = entrada;
            if (loader.source == null) throw new AssistantException(Strings.cEg());
            EnsureEditableDocument(loader.document);
            // The family name is the cache file name without its extension, e.g.
            // "C:\data\Valve.rfa" gives "Valve". Any existing family whose name matches through
            // MatchesName counts as already present.
            loader.familyName = System.IO.Path.GetFileNameWithoutExtension(loader.source.Prefix);
            bool existe = new FilteredElementCollector(loader.document).OfClass(typeof(Family)).Cast<Family>().Any(loader.MatchesName);
            // The confirmation runs before any transaction starts, so refusing or cancelling
            // leaves the document untouched. The "already exists" flag only changes the dialog
            // text.
            ShowConfirmation(
                Strings.cEH() + FormatInlineValue(Truncate(loader.source.Text)) + Strings.cEh(),
                Strings.cEI() + FormatInlineValue(loader.source.Suffix ?? Strings.Ke()) + Strings.cEi() + (existe ? Strings.cEJ() : Strings.q()) + Strings.cEj(),
                estado);
            // The load callback sets loaded and family. Resetting them first keeps the result
            // consistent when Load returns without setting them.
            loader.loaded = false;
            loader.family = null;
            RunInTransactionGroup(loader.document, Strings.cEK(), loader.Load);
            LogError(Strings.Cyt(), loader.loaded ? 1 : 0, loader.familyName);
            var tipos = new List<object>();
            if (loader.family != null)
            {
                // At most 30 types are reported; ids that do not resolve to a FamilySymbol are
                // skipped.
                foreach (ElementId id in loader.family.GetFamilySymbolIds().Take(30))
                {
                    FamilySymbol simbolo = loader.document.GetElement(id) as FamilySymbol;
                    if (simbolo != null)
                        tipos.Add(ToDictionary(new object[] { Strings.Bgr(), simbolo.Id.Value, Strings.SO(), Truncate(simbolo.Name, 80) }));
                }
            }
            // When no family was obtained, the name falls back to the catalog text and the id is
            // null.
            return ToDictionary(new object[] {
                Strings.CRd(), loader.loaded ? Strings.cEL() : Strings.cEk(),
                Strings.yz(), loader.family != null ? Truncate(loader.family.Name) : Truncate(loader.source.Text),
                Strings.cEl(), loader.family?.Id.Value,
                Strings.BRT(), tipos.ToArray()
            });
        }

        /// <summary>
        /// Builds four request definitions through BuildRequest. The third argument lists required
        /// keys and the last is a flag passed through unchanged. Array limits are 1 to 2000, 1 to
        /// 40, at most 8, 4 and 4 items.
        /// </summary>
        private static object[] BuildCatalogSchema()
        {
            // The category list is built once from CategoryDefinitions and reused as the allowed
            // values in two of the definitions.
            object[] categorias = CategoryDefinitions
                .Select<(string, BuiltInCategory, string, string[]), object>(DelegateCache.Instance.DescribeBoolRow)
                .ToArray();
            return new object[] {
                BuildRequest(Strings.CZz(), Strings.cEM(), Strings.cEm(), ToDictionary(new object[] {
                    Strings.cEN(), ToDictionary(new object[] { Strings.yy(), Strings.BTj(), Strings.wN(), Strings.cEn() }),
                    Strings.cEO(), ToDictionary(new object[] { Strings.yy(), Strings.BTj(), Strings.wN(), Strings.cEo() }),
                    Strings.cEP(), ToDictionary(new object[] { Strings.yy(), Strings.CtM(), Strings.yY(), false, Strings.wN(), Strings.cEp() })
                }), null, false),
                BuildRequest(Strings.CzA(), Strings.cEQ(), Strings.cEq(), ToDictionary(new object[] {
                    Strings.Cxa(), ToDictionary(new object[] {
                        Strings.yy(), Strings.CUv(),
                        Strings.CUw(), ToDictionary(new object[] { Strings.yy(), Strings.BTj() }),
                        Strings.CXo(), 1, Strings.CXP(), 2000, Strings.wN(), Strings.cER() }),
                    Strings.BgS(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.wN(), Strings.cEr() })
                }), null, false),
                BuildRequest(Strings.Cza(), Strings.cES(), Strings.cEs(), ToDictionary(new object[] {
                    Strings.cdG(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.CTY(), categorias, Strings.wN(), Strings.cET() })
                }), new[] { Strings.cdG() }, true),
                BuildRequest(Strings.CZy(), Strings.cEt(), Strings.cEU(), ToDictionary(new object[] {
                    Strings.cdG(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.CTY(), categorias }),
                    Strings.BgS(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.wN(), Strings.cEu() }),
                    Strings.cEV(), ToDictionary(new object[] {
                        Strings.yy(), Strings.CUv(),
                        Strings.CUw(), ToDictionary(new object[] { Strings.yy(), Strings.CTX() }),
                        Strings.CXo(), 1, Strings.CXP(), 40, Strings.wN(), Strings.cEv() }),
                    Strings.cEW(), ToDictionary(new object[] {
                        Strings.yy(), Strings.CUv(), Strings.CXP(), 8,
                        Strings.CUw(), ToDictionary(new object[] {
                            Strings.yy(), Strings.CTt(), Strings.CTu(), false,
                            Strings.CTV(), new string[] { Strings.cEw(), Strings.cbc(), Strings.CxJ() },
                            Strings.CTU(), ToDictionary(new object[] {
                                Strings.cEw(), ToDictionary(new object[] { Strings.yy(), Strings.CTX() }),
                                Strings.cbc(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.CTY(), new object[] { Strings.cbp(), Strings.cbq(), Strings.cbr(), Strings.cEX() } }),
                                Strings.CxJ(), ToDictionary(new object[] { Strings.yy(), new object[] { Strings.CTX(), Strings.CtA() } })
                            })
                        })
                    }),
                    Strings.cEx(), ToDictionary(new object[] {
                        Strings.yy(), Strings.CUv(),
                        Strings.CUw(), ToDictionary(new object[] { Strings.yy(), Strings.CTX() }),
                        Strings.CXP(), 4, Strings.wN(), Strings.cEY() }),
                    Strings.cEy(), ToDictionary(new object[] {
                        Strings.yy(), Strings.CUv(),
                        Strings.CUw(), ToDictionary(new object[] { Strings.yy(), Strings.CTX() }),
                        Strings.CXP(), 4, Strings.wN(), Strings.cEZ() }),
                    Strings.cEz(), ToDictionary(new object[] { Strings.yy(), Strings.CtM(), Strings.yY(), true, Strings.wN(), Strings.ceA() }),
                    Strings.cea(), ToDictionary(new object[] {
                        Strings.yy(), Strings.CUv(),
                        Strings.CUw(), ToDictionary(new object[] { Strings.yy(), Strings.CTX() }),
                        Strings.wN(), Strings.ceB() }),
                    Strings.ceb(), ToDictionary(new object[] { Strings.yy(), Strings.CtM(), Strings.yY(), false, Strings.wN(), Strings.ceC() })
                }), new[] { Strings.cdG(), Strings.BgS(), Strings.cEV() }, false)
            };
        }

        /// <summary>
        /// Each InvalidChars member or control character is replaced: ':' becomes '-' and any other
        /// becomes a space.
        /// </summary>
        internal static string SanitizeName(string nome, int maximo = 110)
        {
            var sb = new System.Text.StringBuilder();
            string n = nome ?? Strings.q();
            for (int i = 0; i < n.Length; i++) { char c = n[i]; if (InvalidChars.Contains(c) || char.IsControl(c)) sb.Append(c == ':' ? '-' : ' '); else sb.Append(c); }
            // Splitting on spaces with RemoveEmptyEntries collapses runs of spaces and drops
            // leading and trailing ones before rejoining with Strings.es().
            string t = string.Join(Strings.es(), sb.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // The cut happens after joining, and TrimEnd removes whitespace left at the cut. A
            // 120-character name with the default 110 ends with at most 110 characters.
            if (t.Length > maximo) t = t.Substring(0, maximo).TrimEnd();
            // A name that cleans down to nothing is replaced by Strings.CxT(), so callers never
            // receive an empty string.
            return t.Length == 0 ? Strings.CxT() : t;
        }

        /// <summary>
        /// Comparison ignores case, so "Vista" and "vista" collide.
        /// </summary>
        internal static string MakeUniqueName(string basico, ICollection<string> existentes)
        {
            var set = new HashSet<string>(existentes, StringComparer.OrdinalIgnoreCase);
            if (!set.Contains(basico)) return basico;
            // Numbered candidates run from 2 to 999 with the number between Strings.eF() and
            // Strings.dt(). Only if all are taken does a timestamp in invariant culture become the
            // suffix.
            for (int i = 2; i < 1000; i++) { string cand = basico + Strings.eF() + i + Strings.dt(); if (!set.Contains(cand)) return cand; }
            return basico + Strings.es() + DateTime.Now.ToString(Strings.cec(), System.Globalization.CultureInfo.InvariantCulture);
        }

        static List<string> GetViewNames(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(DelegateCache.Instance.ViewNameSafe).ToList();
        }

        /// <summary>
        /// Labels are chosen in order: null, then family instance family name, then pipe prefix
        /// plus id, then element name, then generic prefix plus id. Any exception falls back to the
        /// id form.
        /// </summary>
        static string GetElementLabel(Element e)
        {
            if (e == null) return Strings.Ke();
            try
            {
                if (e is FamilyInstance fi && fi.Symbol != null) return fi.Symbol.FamilyName;
                if (e is Pipe) return Strings.ceD() + e.Id.Value.ToString();
                return string.IsNullOrEmpty(e.Name) ? Strings.sk() + e.Id.Value.ToString() : e.Name;
            }
            catch { return Strings.sk() + e.Id.Value.ToString(); }
        }

        /// <summary>
        /// Family documents and read-only documents are rejected before any change is attempted.
        /// </summary>
        static void EnsureEditableDocument(Document doc)
        {
            if (doc.IsFamilyDocument) throw new AssistantException(Strings.cAo());
            if (doc.IsReadOnly) throw new AssistantException(Strings.cAd());
        }

        /// <summary>
        /// A missing or null key returns null, while a present but empty array throws. Callers can
        /// thus tell "not given" from "given empty".
        /// </summary>
        static List<long> ReadIdList(Dictionary<string, object> p, string chave)
        {
            if (!p.ContainsKey(chave) || p[chave] == null) return null;
            object[] values = p[chave] as object[];
            if (values == null || values.Length == 0) throw new AssistantException(Strings.RB() + chave + Strings.ced());
            if (values.Length > 2000) throw new AssistantException(Strings.cAC() + 2000.ToString() + Strings.cAc());
            var l = new List<long>();
            // Every entry must convert to a positive long; a single bad entry fails the whole
            // list.
            foreach (object o in values) { long id; if (!TryConvertToLong(o, out id) || id <= 0) throw new AssistantException(Strings.cAD()); l.Add(id); }
            // Duplicates are removed, keeping first-seen order, e.g. [5, 7, 5] gives [5, 7].
            return l.Distinct().ToList();
        }

        /// <summary>
        /// Unlike ReadIdList, a missing or null key yields an empty list rather than null.
        /// </summary>
        static List<string> ReadStringList(Dictionary<string, object> p, string chave, int maximo)
        {
            var lista = new List<string>();
            if (!p.ContainsKey(chave) || p[chave] == null) return lista;
            object[] values = p[chave] as object[];
            if (values == null) throw new AssistantException(Strings.RB() + chave + Strings.ceE());
            if (values.Length > maximo) throw new AssistantException(Strings.RB() + chave + Strings.cee() + maximo.ToString() + Strings.Cun());
            foreach (object o in values)
            {
                string t = o as string;
                // The 200-character limit applies to the untrimmed string, but the stored value is
                // trimmed.
                if (t == null || t.Trim().Length == 0 || t.Length > 200) throw new AssistantException(Strings.RB() + chave + Strings.ceF());
                lista.Add(t.Trim());
            }
            return lista;
        }

        static List<long> GetSelectedIds(UIDocument uidoc)
        {
            var ids = uidoc.Selection.GetElementIds().Select(DelegateCache.Instance.ElementIdLongValueAlt).ToList();
            // An empty selection throws instead of returning an empty list.
            if (ids.Count == 0) throw new AssistantException(Strings.cef());
            return ids;
        }

        /// <param name="nomeView">nome base da view; recebe sufixo se já existir uma view com o mesmo nome.</param>
        static View3DContext CreateIsolatedView(Document doc, ICollection<ElementId> ids, string nomeView)
        {
            // If the document has no usable default 3D view type, the first ViewFamilyType
            // accepted by IsSchedulingFamilyType is used instead.
            ElementId vft = doc.GetDefaultElementTypeId(ElementTypeGroup.ViewType3D);
            if (vft == null || vft == ElementId.InvalidElementId || doc.GetElement(vft) as ViewFamilyType == null)
                vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                      .FirstOrDefault(DelegateCache.Instance.IsSchedulingFamilyType)?.Id;
            if (vft == null) throw new AssistantException(Strings.ceG());
            // BoundingBox dos elementos clicados
            BoundingBoxXYZ bb = null;
            // The union box grows axis by axis. Boxes (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,4) give
            // (0,-1,0)-(3,1,4). Elements without a box, or whose box lookup throws, are skipped.
            foreach (ElementId id in ids)
            {
                BoundingBoxXYZ x = null; try { x = doc.GetElement(id)?.get_BoundingBox(null); } catch { }
                if (x == null) continue;
                if (bb == null) bb = new BoundingBoxXYZ { Min = x.Min, Max = x.Max };
                else
                {
                    bb.Min = new XYZ(Math.Min(bb.Min.X, x.Min.X), Math.Min(bb.Min.Y, x.Min.Y), Math.Min(bb.Min.Z, x.Min.Z));
                    bb.Max = new XYZ(Math.Max(bb.Max.X, x.Max.X), Math.Max(bb.Max.Y, x.Max.Y), Math.Max(bb.Max.Z, x.Max.Z));
                }
            }
            // If none of the ids has a bounding box, no view is created.
            if (bb == null) throw new AssistantException(Strings.ceg());
            // Margem: 0,5 m em cada eixo (internamente em pés: 0,5/0,3048)
            XYZ margem = new XYZ(0.5 / 0.3048, 0.5 / 0.3048, 0.5 / 0.3048);
            // A new box is built instead of shifting the old one, so the padded Min and Max
            // replace the union values.
            bb = new BoundingBoxXYZ { Min = bb.Min - margem, Max = bb.Max + margem };
            View3D v3 = View3D.CreateIsometric(doc, vft);
            try { if (v3.ViewTemplateId != ElementId.InvalidElementId) v3.ViewTemplateId = ElementId.InvalidElementId; } catch { }   // desvincula o template (view fresca)
            // The name is checked against every view in the document, case-insensitively.
            v3.Name = MakeUniqueName(nomeView, GetViewNames(doc));
            try { v3.DetailLevel = ViewDetailLevel.Fine; } catch { }
            v3.SetSectionBox(bb);
            try { v3.IsSectionBoxActive = true; } catch { }
            // The document is regenerated so the new view's section box and settings are in effect
            // before the view-scoped collector below runs.
            doc.Regenerate();
            // Ocultação: tudo que pode ser ocultado na view, exceto os elementos clicados e os isolamentos dos tubos clicados.
            HashSet<long> clicados = new HashSet<long>(ids.Select(DelegateCache.Instance.ElementIdLongValueSecond));
            var toHide = new List<ElementId>();
            foreach (Element el in new FilteredElementCollector(doc, v3.Id).WhereElementIsNotElementType())
            {
                if (clicados.Contains(el.Id.Value)) continue;         // pertencia ao clicado: nunca ocultar
                try
                {
                    if (el is InsulationLiningBase manga && clicados.Contains(manga.HostElementId.Value)) continue;   // isolamento de tubo clicado
                    // An element whose check throws is left visible rather than aborting the
                    // isolation.
                    if (el.CanBeHidden(v3)) toHide.Add(el.Id);
                }
                catch { }
            }
            // n counts only elements actually hidden, so it can end up below toHide.Count.
            int n = 0;
            if (toHide.Count > 0)
            {
                // The whole list is hidden in one call first. Only when that throws does the code
                // retry in groups, and then element by element within a failing group.
                try { v3.HideElements(toHide); n = toHide.Count; }
                catch
                {
                    // Fallback: oculta por lote e, se o lote falhar, cada elemento
                    foreach (var por in toHide.Select<ElementId, (ElementId, int)>(DelegateCache.Instance.PairElementWithIndex)
                                              .GroupBy<(ElementId, int), int, ElementId>(DelegateCache.Instance.DescribeBoolRow, DelegateCache.Instance.CategoryItemName))
                    {
                        try { v3.HideElements(por.ToList()); n += por.Count(); }
                        catch { foreach (ElementId i in por) { try { v3.HideElements(new List<ElementId> { i }); n++; } catch { } } }
                    }
                }
            }
            // ViewIndex carries the count of hidden elements, not a view index.
            return new View3DContext { View = v3, ViewIndex = n };
        }

        static View3DContext CreateViewInTransaction(Document doc, ICollection<ElementId> ids, string nomeView)
        {
            // The group wraps a single transaction. Assimilate merges it into one undo entry, and
            // every failure rolls the whole group back.
            using (TransactionGroup tg = new TransactionGroup(doc, Strings.CxT()))
            {
                tg.Start();
                try
                {
                    // CreateIsolatedView must run inside this open transaction because it creates
                    // and modifies elements.
                    View3DContext r; using (Transaction tx = new Transaction(doc, Strings.ceH())) { tx.Start(); r = CreateIsolatedView(doc, ids, nomeView); tx.Commit(); }
                    tg.Assimilate(); return r;
                }
                catch (AssistantException) { if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack(); throw; }
                catch (Exception ex) { if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack(); throw new AssistantException(Strings.ceh() + ex.Message); }
            }
        }

        /// <summary>Ativa a view; falhas são ignoradas.</summary>
        static void RequestView(UIDocument uidoc, View v) { try { uidoc.RequestViewChange(v); } catch { } }

        /// <summary>Pede confirmação ao usuário; recusa ou cancelamento interrompem o comando.</summary>
        static void ShowConfirmation(string instrucao, string conteudo, RevitDispatcher.DispatchContext estado)
        {
            // The dialog defaults to No, so pressing Enter refuses.
            var td8 = new Hydraulics.MessageDialog(Strings.Cxr()) {
                MainInstruction = instrucao, MainContent = conteudo,
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No, DefaultButton = TaskDialogResult.No
            };
            // Any result other than Yes, including closing the dialog, aborts the command by
            // throwing.
            if (td8.Show() != TaskDialogResult.Yes) throw new AssistantException(Strings.CxS());
            // Cancellation is checked only after the dialog returns, so a cancel raised while it
            // was open still stops the command.
            if (estado.IsCancelled()) throw new AssistantException(Strings.Cxs());
        }

        /// <summary>
        /// Only Pipe and FlexPipe count. Lengths are summed in internal feet and converted once,
        /// e.g. 10 ft gives 3.048 m, rounded to 3.05.
        /// </summary>
        static double MeasurePipeLength(Document doc, IEnumerable<ElementId> ids, out int ntubos)
        {
            double ft = 0; ntubos = 0;
            foreach (ElementId id in ids)
            {
                MEPCurve mc = doc.GetElement(id) as MEPCurve;
                if (mc == null || !(mc is Pipe || mc is FlexPipe)) continue;   // só tubos e tubos flexíveis
                // A pipe whose location curve cannot be read adds nothing and is not counted in
                // ntubos.
                try { ft += ((LocationCurve)mc.Location).Curve.Length; ntubos++; } catch { }
            }
            return System.Math.Round(UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters), 2);
        }

    }
}
