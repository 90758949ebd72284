/*
 * Implements several dispatched commands on the open Revit document: creating a parameter-based
 * view filter, applying or removing an existing filter on a view, reading and writing a text value
 * kept in extensible storage on project information, and exporting the active view as a base64
 * PNG. It also provides helpers that read parameters from pipe elements. Each editing handler
 * follows the same order. It checks the argument keys, requires an editable document, parses and
 * validates arguments, and shows a report or confirmation dialog. It then runs its change through
 * RunInTransactionGroup, logs, and returns a dictionary. Helper objects carry the state that the
 * transaction callbacks work on, so every field they need is set before RunInTransactionGroup is
 * called.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Geometry;
using Hydraulics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Strings = Resources.Strings;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        /// <summary>
        /// Builds a parameter filter from category names, up to ten rules and a combine mode. It
        /// optionally applies the filter with overrides to a view, and returns the new filter's id
        /// and a description of what was created.
        /// </summary>
        private static object CreateViewFilter(UIDocument uiDocument, Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            // The creator holds all state for the transaction callback. Its createdFilter is
            // dereferenced for the returned id, so it must be set by the time
            // RunInTransactionGroup returns.
            var creator = new ParameterFilterCreator();
            creator.document = document;
            ValidateKeys(args, new[] { Strings.BgS(), Strings.cbB(), Strings.cbb(), Strings.cbd(), Strings.cbe(), Strings.cbF(), Strings.cbG() });
            EnsureEditableDocument(creator.document);

            // A missing name throws here. Sanitizing can still leave an empty string, which is
            // rejected separately.
            string requestedName = TextUtils.SanitizeLabel(ReadOptionalString2(args, Strings.BgS()) ?? throw new AssistantException(Strings.Cyh()));
            if (requestedName.Length == 0)
                throw new AssistantException(Strings.cCi());

            List<string> categoryNames = ReadStringList(args, Strings.cbB(), TextUtils.CategoryTable.Length);
            // When no categories are given, the error lists every category name from the table so
            // the caller can pick valid ones.
            if (categoryNames.Count == 0)
                throw new AssistantException(Strings.cCJ() + string.Join(Strings.dr(), TextUtils.CategoryTable.Select(DelegateCache.Instance.CategoryItemName)) + Strings.F());

            creator.categoryIds = new List<ElementId>();
            foreach (string categoryName in categoryNames)
            {
                // Each name must resolve to a row of the category table. An unknown name throws,
                // showing at most 40 characters of it plus the available rows.
                int index = TextUtils.FindCategoryIndex(categoryName);
                if (index < 0)
                    throw new AssistantException(Strings.cCj() + Truncate(categoryName, 40) + Strings.cCK() + string.Join(Strings.dr(), TextUtils.CategoryTable.Select(DelegateCache.Instance.DescribeOptionalRow)) + Strings.F());
                var categoryId = new ElementId(ParseBuiltInCategory(index));
                // Duplicate category names resolve to the same id and are kept only once.
                if (!creator.categoryIds.Contains(categoryId))
                    creator.categoryIds.Add(categoryId);
            }

            // The combine mode must map to a known alias. A missing value or an unmapped one
            // throws.
            string combine = TextUtils.MapKindAlias(args.ContainsKey(Strings.cbd()) ? args[Strings.cbd()] as string : null) ?? throw new AssistantException(Strings.cCk());
            object[] rules = args.ContainsKey(Strings.cbb()) ? args[Strings.cbb()] as object[] : null;
            if (rules == null || rules.Length == 0)
                throw new AssistantException(Strings.cCL());
            // Rules must number between 1 and 10 inclusive; for example, 11 rule objects are
            // rejected before any parameter lookup is done.
            if (rules.Length > 10)
                throw new AssistantException(Strings.cCl());

            // The filterable parameters for the chosen categories are fetched once and stored on
            // the creator so that BuildFilterRule can resolve each rule dictionary against them.
            creator.idNamePairs = GetFilterableParameters(creator.document, creator.categoryIds);
            List<FilterRuleEntry> entries = rules.Select(DelegateCache.Instance.AsDictionary).Select(creator.BuildFilterRule).ToList();

            // A single ElementParameterFilter passes only when all its rules pass. It is used when
            // the mode equals Strings.BzL() or when there is exactly one rule. Otherwise each rule
            // becomes its own filter under a LogicalOrFilter. For example, three rules with any
            // other mode give an OR of three filters, and one rule always takes the single-filter
            // branch.
            if (combine != Strings.BzL() && entries.Count != 1)
                creator.elementFilter = new LogicalOrFilter(entries.Select(DelegateCache.Instance.BuildElementParameterFilter).ToList());
            else
                creator.elementFilter = new ElementParameterFilter(entries.Select(DelegateCache.Instance.RuleFilterRule).ToList());

            // Revit's own acceptability check runs before any transaction, so an unusable rule and
            // category combination fails without touching the document.
            if (!ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(creator.document, new HashSet<ElementId>(creator.categoryIds), creator.elementFilter))
                throw new AssistantException(Strings.cCM());

            List<string> existingNames = new FilteredElementCollector(creator.document).OfClass(typeof(FilterElement)).Select(DelegateCache.Instance.ElementName).ToList();
            // The name is made unique against all existing filter element names. When it had to
            // change, the first detail line shows both the final and the requested name.
            creator.filterName = MakeUniqueName(requestedName, existingNames);
            creator.applyOverrides = ReadOptionalBool(args, Strings.cbe(), false);
            bool useTemplate = ReadOptionalBool(args, Strings.cbF(), false);
            creator.overrideSettings = ParseOverrideSettings(args);
            // Override settings or the template choice only make sense when overrides are applied.
            // Supplying them without that flag is rejected instead of ignored.
            if (!creator.applyOverrides && (creator.overrideSettings.Values.Count > 0 || useTemplate))
                throw new AssistantException(Strings.cCm());

            creator.view = null;
            string viewNote = null;
            // A view is resolved only when overrides are applied. Otherwise it stays null, and
            // every later use of creator.view is guarded by applyOverrides.
            if (creator.applyOverrides)
                creator.view = ResolveOverrideView(creator.document, uiDocument.ActiveView, useTemplate, out viewNote);

            var details = new List<string>
            {
                Strings.vt() + creator.filterName + (creator.filterName != requestedName ? Strings.cCN() + requestedName + Strings.aMJ() : Strings.q()),
                Strings.XH() + JoinCategoryNames(creator.document, creator.categoryIds),
                Strings.cCn() + (combine == Strings.BzL() ? Strings.cCo() : Strings.cCO()) + Strings.Qq()
            };
            details.AddRange(entries.Select(DelegateCache.Instance.RuleDescriptionText));
            details.Add(creator.applyOverrides
                ? Strings.cCp()
                    + (creator.view.IsTemplate ? Strings.cCq() + creator.view.Name + Strings.RB() : Strings.cCQ() + creator.view.Name + Strings.RB())
                    + (creator.overrideSettings.Values.Count > 0 ? Strings.QP() + string.Join(Strings.dr(), creator.overrideSettings.Values) : Strings.cCR())
                : Strings.cCP());

            var notes = new List<string>();
            if (viewNote != null)
                notes.Add(viewNote);

            // The report dialog is shown before the transaction, so the summary of categories,
            // rules and overrides comes first and the document is changed only afterwards.
            ShowReportDialog(Strings.cCr() + FormatInlineValue(creator.filterName) + Strings.RB() + (creator.applyOverrides ? Strings.cCS() : Strings.q()) + Strings.CYV(), Strings.cCs(), details, notes, context);

            creator.createdFilter = null;
            RunInTransactionGroup(creator.document, Strings.cCT(), creator.CreateParameterFilter);
            LogError(Strings.CZY(), 1, creator.filterName + (creator.applyOverrides ? Strings.cCt() + creator.view.Name : Strings.q()));

            // The result repeats the final filter name, categories, rule descriptions and combine
            // mode. The view name is null when no overrides were applied.
            return ToDictionary(new object[]
            {
                Strings.CRd(), Strings.cCU() + (creator.applyOverrides ? Strings.cCu() : Strings.q()) + Strings.CYx(),
                Strings.cCV(), creator.createdFilter.Id.Value,
                Strings.akK(), creator.filterName,
                Strings.cCv(), JoinCategoryNames(creator.document, creator.categoryIds),
                Strings.cCW(), entries.Select(DelegateCache.Instance.RuleDescriptionValue).ToArray(),
                Strings.cCw(), combine,
                Strings.cCX(), creator.applyOverrides ? creator.view.Name : null,
                Strings.azI(), viewNote
            });
        }

        /// <summary>
        /// Maps an operator key to its display label by comparing it with five known keys in turn.
        /// Any other value, including null, gets the label from Strings.cCx().
        /// </summary>
        private static string GetOperatorLabel(string op)
        {
            if (op == Strings.cbp())
                return Strings.ccA();
            if (op == Strings.cbQ())
                return Strings.cCz();
            if (op == Strings.cbq())
                return Strings.cCZ();
            if (op == Strings.cbR())
                return Strings.cCy();
            if (op == Strings.cbr())
                return Strings.cCY();
            return Strings.cCx();
        }

        /// <summary>
        /// Finds an existing filter by id or name and then applies it to a resolved view,
        /// optionally with override settings, or removes it from that view.
        /// </summary>
        private static object ToggleViewFilter(UIDocument uiDocument, Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            var remover = new FilterRemover();
            remover.document = document;
            ValidateKeys(args, new[] { Strings.cbh(), Strings.cbi(), Strings.cbF(), Strings.cbG() });
            EnsureEditableDocument(remover.document);

            remover.filterName = ReadOptionalString2(args, Strings.cbh()) ?? throw new AssistantException(Strings.cca());
            // When no action is given, the one from Strings.cbJ() is used. The value is
            // lower-cased, and only it and Strings.cbj() are accepted.
            remover.action = (ReadOptionalString2(args, Strings.cbi()) ?? Strings.cbJ()).ToLowerInvariant();
            if (remover.action != Strings.cbJ() && remover.action != Strings.cbj())
                throw new AssistantException(Strings.ccB());

            List<FilterElement> filters = new FilteredElementCollector(remover.document).OfClass(typeof(FilterElement)).Cast<FilterElement>().ToList();
            // NumberStyles.None accepts digits only, so "12345" is tried as filter id 12345 first,
            // while "-5" or " 12" skip straight to name matching.
            remover.filter = long.TryParse(remover.filterName, NumberStyles.None, CultureInfo.InvariantCulture, out remover.filterId)
                ? filters.FirstOrDefault(remover.MatchesFilterId)
                : null;
            // Matching falls back from id, to exact name, to normalized name, and the first filter
            // found at each stage wins.
            remover.filter = remover.filter ?? filters.FirstOrDefault(remover.MatchesFilterName) ?? filters.FirstOrDefault(remover.MatchesNormalizedFilterName);
            if (remover.filter == null)
                throw new AssistantException(Strings.ccb() + Truncate(remover.filterName, 60) + Strings.ccC());

            remover.overrideSettings = ParseOverrideSettings(args);
            // The action compared against Strings.cbj() cannot take override settings, so
            // supplying any is an error.
            if (remover.action == Strings.cbj() && remover.overrideSettings.Values.Count > 0)
                throw new AssistantException(Strings.ccc());

            string viewNote;
            // Unlike creation, a view is always resolved here, because both actions need one.
            remover.view = ResolveOverrideView(remover.document, uiDocument.ActiveView, ReadOptionalBool(args, Strings.cbF(), false), out viewNote);
            // Whether the filter is already on the view decides which requests are valid. Taking a
            // filter off a view that lacks it fails. Adding an already present filter with no
            // override settings fails because nothing would change. Adding it again with settings
            // is allowed.
            bool isApplied = remover.view.GetFilters().Contains(remover.filter.Id);
            if (remover.action == Strings.cbj() && !isApplied)
                throw new AssistantException(Strings.ccD() + remover.filter.Name + Strings.ccd() + remover.view.Name + Strings.ccE());
            if (remover.action == Strings.cbJ() && isApplied && remover.overrideSettings.Values.Count == 0)
                throw new AssistantException(Strings.cce() + remover.view.Name + Strings.ccF());

            string viewLabel = remover.view.IsTemplate
                ? Strings.cCq() + remover.view.Name + Strings.RB()
                : Strings.cCQ() + remover.view.Name + Strings.RB();

            // The current-state line notes when the filter is on the view but hidden, using
            // GetFilterVisibility.
            var details = new List<string>
            {
                Strings.ccf() + remover.filter.Name,
                Strings.ccG() + (isApplied
                    ? Strings.ccH() + viewLabel + (remover.view.GetFilterVisibility(remover.filter.Id) ? Strings.q() : Strings.cch())
                    : Strings.ccg() + viewLabel),
                Strings.ccI() + (remover.action == Strings.cbj()
                    ? Strings.cci() + viewLabel + Strings.ccJ()
                    : Strings.ccH() + viewLabel + (remover.overrideSettings.Values.Count > 0 ? Strings.QP() + string.Join(Strings.dr(), remover.overrideSettings.Values) : Strings.q()))
            };

            var notes = new List<string>();
            if (viewNote != null)
                notes.Add(viewNote);

            ShowReportDialog(Strings.ccj() + (remover.action == Strings.cbj() ? Strings.cck() : Strings.ccK()) + Strings.ccL() + FormatInlineValue(remover.filter.Name) + Strings.ccl(), Strings.ccM(), details, notes, context);
            RunInTransactionGroup(remover.document, Strings.cCT(), remover.RemoveOrOverrideFilter);
            LogError(Strings.Czb(), 1, remover.action + Strings.es() + remover.filter.Name + Strings.fa() + remover.view.Name);

            return ToDictionary(new object[]
            {
                Strings.CRd(), (remover.action == Strings.cbj() ? Strings.ccN() : Strings.ccm()) + Strings.CYx(),
                Strings.cCV(), remover.filter.Id.Value,
                Strings.akK(), remover.filter.Name,
                Strings.ts(), remover.view.Name,
                Strings.BMe(), remover.action,
                Strings.azI(), viewNote
            });
        }

        /// <summary>
        /// Describes three commands. Only the second has properties: a text property carrying 8192,
        /// the same limit ConfirmAndStoreValue enforces, and a choice property whose two values are
        /// the modes that handler compares against. The text property is listed as required.
        /// </summary>
        private static object[] BuildCommandDefinitions()
        {
            return new object[]
            {
                BuildRequest(Strings.Czc(), Strings.ccn(), Strings.ccO(), null, null, true),
                BuildRequest(Strings.CZw(), Strings.cco(), Strings.ccP(), ToDictionary(new object[]
                {
                    Strings.Byg(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.ccp(), 8192, Strings.wN(), Strings.ccQ() }),
                    Strings.ccq(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.CTY(), new[] { Strings.ccR(), Strings.ccr() }, Strings.yY(), Strings.ccR() })
                }), new[] { Strings.Byg() }, false),
                BuildRequest(Strings.CZZ(), Strings.ccS(), Strings.ccs(), null, null, false)
            };
        }

        /// <summary>
        /// Returns the storage schema for ServerGuid. It is built only when create is true, with
        /// public access and two string fields: the stored value and its update time. Readers pass
        /// false, so a read never creates the schema.
        /// </summary>
        private static Schema GetSettingsSchema(bool create)
        {
            Schema schema = Schema.Lookup(ServerGuid);
            if (schema != null || !create)
                return schema;

            var builder = new SchemaBuilder(ServerGuid);
            builder.SetSchemaName(Strings.ccT());
            builder.SetDocumentation(Strings.cct());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(Strings.vE(), typeof(string));
            builder.AddSimpleField(Strings.ccU(), typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Every unavailable case returns Strings.q() with updatedAt left null: a null or family
        /// document, no schema, no project information, or no valid entity.
        /// </summary>
        internal static string ReadStoredProjectValue(Document document, out string updatedAt)
        {
            updatedAt = null;
            if (document == null || document.IsFamilyDocument)
                return Strings.q();

            Schema schema = GetSettingsSchema(false);
            if (schema == null)
                return Strings.q();

            ProjectInfo projectInfo = document.ProjectInformation;
            if (projectInfo == null)
                return Strings.q();

            Entity entity = projectInfo.GetEntity(schema);
            if (entity == null || !entity.IsValid())
                return Strings.q();

            // The timestamp is read in its own try block, so a failure there leaves updatedAt null
            // without losing the stored value.
            try
            {
                updatedAt = entity.Get<string>(Strings.ccU());
            }
            catch
            {
            }

            try
            {
                // A null stored value and a failed read both fall back to Strings.q().
                return entity.Get<string>(Strings.vE()) ?? Strings.q();
            }
            catch
            {
                return Strings.q();
            }
        }

        /// <summary>
        /// Accepts no arguments. It rejects family documents explicitly, whereas
        /// ReadStoredProjectValue would quietly return its fallback for them.
        /// </summary>
        private static object BuildStoredValueResult(Document document, Dictionary<string, object> args)
        {
            ValidateKeys(args, Array.Empty<string>());
            if (document.IsFamilyDocument)
                throw new AssistantException(Strings.cAo());

            string value = ReadStoredProjectValue(document, out string updatedAt);
            return ToDictionary(new object[]
            {
                Strings.RJ(), value,
                Strings.ccu(), TextUtils.CountUtf8Bytes(value),
                Strings.ccV(), 8192,
                Strings.ccv(), updatedAt,
                Strings.azh(), value.Length == 0 ? Strings.ccw() : Strings.ccW()
            });
        }

        /// <summary>
        /// Combines the incoming text with the current stored value according to the mode, asks for
        /// confirmation, then writes the result and a timestamp through the writer's transaction
        /// callback.
        /// </summary>
        private static object ConfirmAndStoreValue(Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            var writer = new ProjectEntityWriter();
            writer.document = document;
            ValidateKeys(args, new[] { Strings.Byg(), Strings.ccq() });
            EnsureEditableDocument(writer.document);

            string text = args.ContainsKey(Strings.Byg()) ? args[Strings.Byg()] as string : null;
            if (text == null)
                throw new AssistantException(Strings.ccX());
            // The 8192 limit here counts string characters. The combined value is checked
            // separately by BuildSizeWarning.
            if (text.Length > 8192)
                throw new AssistantException(Strings.ccx());

            string mode = TextUtils.NormalizeFlag(args.ContainsKey(Strings.ccq()) ? args[Strings.ccq()] as string : null) ?? throw new AssistantException(Strings.ccY());
            string current = ReadStoredProjectValue(writer.document, out _);
            // The value to be written is the current value joined with the new text per mode, so
            // the whole result is what gets stored, not only the new text.
            writer.firstValue = TextUtils.JoinText(current, text, mode);
            string warning = TextUtils.BuildSizeWarning(writer.firstValue);
            if (warning != null)
                throw new AssistantException(warning);
            // When the result equals the normalized current value, the write would change nothing
            // and is refused.
            if (writer.firstValue == TextUtils.NormalizeText(current))
                throw new AssistantException(Strings.ccy());

            // The dialog defaults to No. Any result other than Yes, including closing the dialog,
            // aborts without writing.
            if (new MessageDialog(Strings.Cxr())
            {
                MainInstruction = TextFormatter.BoolLabel(mode == Strings.ccr()),
                MainContent = TextFormatter.FormatCount(TextUtils.CountUtf8Bytes(writer.firstValue), 8192),
                ExpandedContent = TextFormatter.FormatChoice(mode == Strings.ccr(), current, mode == Strings.ccr() ? writer.firstValue : TextUtils.NormalizeText(text)),
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            }.Show() != TaskDialogResult.Yes)
                throw new AssistantException(Strings.CxS());

            // Cancellation is checked after the dialog, which may have stayed open for a while,
            // and before any transaction starts.
            if (context.IsCancelled())
                throw new AssistantException(Strings.Cxs());

            // The timestamp is formatted with the invariant culture, so the stored text does not
            // depend on the user's locale. It is also what the result reports as the update time.
            writer.secondValue = DateTime.Now.ToString(Strings.iS(), CultureInfo.InvariantCulture);
            RunInTransactionGroup(writer.document, Strings.ccZ(), writer.WriteProjectEntity);
            LogError(Strings.CZw(), 1, mode + Strings.dr() + TextUtils.CountUtf8Bytes(writer.firstValue).ToString() + Strings.ccz());

            return ToDictionary(new object[]
            {
                Strings.CRd(), Strings.cDA(),
                Strings.CTw(), mode,
                Strings.ccu(), TextUtils.CountUtf8Bytes(writer.firstValue),
                Strings.ccV(), 8192,
                Strings.ccv(), writer.secondValue
            });
        }

        /// <summary>
        /// Exports the active view to a PNG at most 1024 pixels wide, reads it back, and returns
        /// its base64 text in a NamedQuery together with view details.
        /// </summary>
        private static object ExportActiveViewImage(UIDocument uiDocument, Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            ValidateKeys(args, Array.Empty<string>());
            string unavailableReason = ChatState.olq;
            // When ChatState.olq is non-null it is used as the error message, before ChatState.A
            // is checked.
            if (unavailableReason != null)
                throw new AssistantException(unavailableReason);
            if (!ChatState.A)
                throw new AssistantException(Strings.cDa());

            View view = uiDocument.ActiveView;
            // Templates, schedules, browser views, internal views and views of undefined type are
            // refused before anything is exported.
            if (view == null
                || view.IsTemplate
                || view is ViewSchedule
                || view.ViewType == ViewType.ProjectBrowser
                || view.ViewType == ViewType.SystemBrowser
                || view.ViewType == ViewType.Internal
                || view.ViewType == ViewType.Undefined)
                throw new AssistantException(Strings.cDB());

            ShowConfirmation(Strings.cDb(), Strings.cDC() + FormatInlineValue(view.Name) + Strings.cDc() + 1024.ToString() + Strings.cDD(), context);

            // A fresh folder under the temp path, named with a GUID, keeps each export's files
            // apart. The finally block deletes it whatever the outcome.
            string folder = Path.Combine(Path.GetTempPath(), Strings.cDd() + Guid.NewGuid().ToString(Strings.Cp()));
            try
            {
                Directory.CreateDirectory(folder);
                // The image is fitted to the page horizontally at 1024 pixels, and both
                // hidden-line and shaded views are written as PNG.
                var options = new ImageExportOptions
                {
                    ExportRange = ExportRange.CurrentView,
                    FilePath = Path.Combine(folder, Strings.ts()),
                    FitDirection = FitDirectionType.Horizontal,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 1024
                };
                document.ExportImage(options);

                // Revit chooses the final file name itself, so the folder is listed. Among files
                // accepted by HasProviderFile, the largest is taken.
                string imagePath = Directory.GetFiles(folder)
                    .Where(DelegateCache.Instance.HasProviderFile)
                    .OrderByDescending(DelegateCache.Instance.FileSizeBytes)
                    .FirstOrDefault();
                if (imagePath == null)
                    throw new AssistantException(Strings.cDE());

                byte[] bytes = File.ReadAllBytes(imagePath);
                // Empty files and files over 4194304 bytes (4 × 1024 × 1024) are rejected, and the
                // message includes the actual size.
                if (bytes.Length == 0 || bytes.Length > 4194304)
                    throw new AssistantException(Strings.cDe() + bytes.Length.ToString() + Strings.cDF());

                AssistantSession.WriteLog(Strings.cDf() + Truncate(view.Name, 80) + Strings.cDG() + bytes.Length.ToString() + Strings.cDg());

                // The NamedQuery carries the image: the base64 data goes in Name and the file
                // classification in Description.
                var result = new NamedQuery();
                result.Name = Convert.ToBase64String(bytes);
                result.Description = TextUtils.ClassifyFileExtension(imagePath);
                result.Parameters = ToDictionary(new object[]
                {
                    Strings.CRd(), Strings.cDH(),
                    Strings.ts(), view.Name,
                    Strings.cDh(), view.ViewType.ToString(),
                    Strings.ccu(), bytes.Length,
                    Strings.cDI(), 1024
                });
                return result;
            }
            catch (AssistantException)
            {
                // Errors already meant for the user pass through unchanged. Any other exception is
                // wrapped with its message.
                throw;
            }
            catch (Exception ex)
            {
                throw new AssistantException(Strings.cDi() + ex.Message);
            }
            finally
            {
                try
                {
                    // Cleanup failures are swallowed so they cannot hide the export result or the
                    // original error.
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Describes a single command whose first property carries the numbers 1, 200 and 30, and
        /// whose second property carries false.
        /// </summary>
        private static object[] BuildExportDefinitions()
        {
            return new object[]
            {
                BuildRequest(Strings.Cqu(), Strings.CSQ(), Strings.cDJ(), ToDictionary(new object[]
                {
                    Strings.CXu(), ToDictionary(new object[] { Strings.yy(), Strings.BTj(), Strings.CXV(), 1, Strings.CXv(), 200, Strings.yY(), 30, Strings.wN(), Strings.cDj() }),
                    Strings.cDK(), ToDictionary(new object[] { Strings.yy(), Strings.CtM(), Strings.yY(), false, Strings.wN(), Strings.cDk() })
                }), null, true)
            };
        }

        /// <summary>
        /// Looks up a parameter by shared-parameter GUID first and by name second. An invalid GUID
        /// string makes the Guid constructor throw, which just moves on to the name lookup.
        /// </summary>
        private static Parameter FindParameter(Element element, string guid, string name)
        {
            Parameter parameter = null;
            try
            {
                parameter = element.get_Parameter(new Guid(guid));
            }
            catch
            {
                parameter = null;
            }

            if (parameter == null)
            {
                try
                {
                    parameter = element.LookupParameter(name);
                }
                catch
                {
                    parameter = null;
                }
            }

            // A parameter whose definition maps to a built-in parameter is discarded. For example,
            // a name lookup that hits a built-in parameter of that name yields null, so only
            // non-built-in parameters are returned.
            try
            {
                if (parameter != null)
                {
                    var definition = parameter.Definition as InternalDefinition;
                    if (definition != null && definition.BuiltInParameter != BuiltInParameter.INVALID)
                        return null;
                }
            }
            catch
            {
            }

            return parameter;
        }

        /// <summary>
        /// Returns text only for a found parameter that has a value and string storage. Every other
        /// case, including exceptions, gives null.
        /// </summary>
        private static string ReadParameterString(Element element, string guid, string name)
        {
            try
            {
                Parameter parameter = FindParameter(element, guid, name);
                return parameter != null && parameter.HasValue && parameter.StorageType == StorageType.String ? parameter.AsString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a numeric metric from a parameter of any storage type and returns null when it is
        /// missing or cannot be read.
        /// </summary>
        private static double? ReadLengthParameter(Element element, PipeToolSupport.ResultMetric metric)
        {
            try
            {
                Parameter parameter = FindParameter(element, metric.ParameterName, metric.AlternateName);
                if (parameter == null || !parameter.HasValue)
                    return null;

                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        double value = parameter.AsDouble();
                        try
                        {
                            // Revit stores lengths internally in feet, so values whose data type
                            // is length are converted to metres. For example, 10.0 becomes 3.048.
                            // Doubles of other types are returned as stored.
                            if (parameter.Definition.GetDataType() == SpecTypeId.Length)
                                value *= 0.3048;
                        }
                        catch
                        {
                        }
                        return value;
                    case StorageType.String:
                        // String values are parsed with PipeToolSupport.ParseLocalizedDouble, and
                        // integers are widened to double.
                        return PipeToolSupport.ParseLocalizedDouble(parameter.AsString());
                    case StorageType.Integer:
                        return parameter.AsInteger();
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the element's piping system type through RBS_PIPING_SYSTEM_TYPE_PARAM. It
        /// returns null when the parameter is missing, because the exception is caught, or when the
        /// element is not a PipingSystemType.
        /// </summary>
        private static MEPSystemClassification? GetSystemClassification(Document document, Element element)
        {
            try
            {
                var systemType = document.GetElement(element.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId()) as PipingSystemType;
                if (systemType == null)
                    return null;
                return systemType.SystemClassification;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the raw id value stored in RBS_PIPING_SYSTEM_TYPE_PARAM. When the parameter is
        /// missing or reading it throws, it returns -1.
        /// </summary>
        private static long GetElementTypeId(Element element)
        {
            try
            {
                return element.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId()?.Value ?? -1L;
            }
            catch
            {
                return -1L;
            }
        }
    }
}
