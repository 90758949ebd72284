/*
 * Produces a square PNG thumbnail for a Revit document by exporting a 3-D view and then reworking
 * the bitmap. ExportThumbnail first tries ExportFamilyImage, which loads the family into a scratch
 * project, places one instance, builds a cropped isometric view through CreateThumbnailView and
 * exports it. If that yields no image, the document's own geometry is exported from a temporary
 * view inside a transaction group that is rolled back. Either image then goes through
 * ProcessImage, which crops to the inked pixels, thickens lines, scales into the square and may
 * grey enclosed light areas found by FloodBackground. The static cache fields are shared across
 * calls: EnableCache must run before a scratch project is kept, and ResetScratchDocument strips
 * loaded families and the view after each use.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using static Geometry.ParameterCleanupHelper;

namespace Catalog
{
    /// <summary>
    /// Renders a family document (or, failing that, the model of the given
    /// document) to a square PNG thumbnail on a white background.
    /// <para>
    /// A family is loaded into an empty scratch project, placed once, shown in an
    /// isometric 3-D view cropped by a section box and exported.  When that is not
    /// possible the geometry of the document itself is isolated in a temporary 3-D
    /// view inside a transaction group that is always rolled back.
    /// </para>
    /// When caching is enabled the scratch project is created once and reused.
    /// </summary>
    internal static class ThumbnailExporter
    {
        /// <summary>
        /// Default edge length in pixels of the square thumbnail. ProcessImage draws the cropped
        /// content into 90 percent of the edge, so 512 gives a 460.8-pixel target box centred on
        /// white.
        /// </summary>
        public const int DefaultSize = 512;

        // One scratch project document, created once and reused while caching is enabled.
        private static bool cacheEnabled;
        /// <summary>
        /// GetScratchDocument returns this only while cacheEnabled is true and the handle is still
        /// a valid object. It is set back to null whenever ResetScratchDocument cannot restore the
        /// document, or when ClearCache runs.
        /// </summary>
        private static Document cachedDocument;
        /// <summary>
        /// ResetScratchDocument deletes every Family whose id is not in this set, so the set must
        /// be taken right after NewProjectDocument and before any family is loaded.
        /// </summary>
        private static HashSet<long> cachedFamilyIds; // Family element ids present when cachedDocument was created.

        /// <summary>
        /// Renders `document` to an image at `outputPath`.
        /// Returns null on success, otherwise a description of what went wrong.
        /// </summary>
        public static string ExportThumbnail(Document document, string outputPath, bool overwrite, int size = DefaultSize, List<string> log = null, string sourceName = null)
        {
            // An existing file is kept unless the caller allows overwriting. In that case nothing
            // is written, and the returned message is the only signal.
            if (File.Exists(outputPath) && !overwrite)
            {
                return Resources.Strings.BLk();
            }

            // The check uses sourceName when it is given and otherwise the output file name, so a
            // caller can reject a temporary source even when the output is named differently.
            if (IsTemporaryName(sourceName ?? Path.GetFileName(outputPath)))
            {
                return Resources.Strings.BLL();
            }

            // ---- own scratch folder ------------------------------------------
            string tempRoot = Path.GetTempPath();
            string folderPrefix = Resources.Strings.BLl();
            string workFolder;
            // Each call gets its own folder, named from a prefix and a fresh GUID under the system
            // temp path. Repeated or concurrent exports therefore never pick up each other's PNG
            // files, and the finally block deletes the folder recursively.
            System.Guid folderGuid = System.Guid.NewGuid();
            workFolder = Path.Combine(tempRoot, folderPrefix + folderGuid.ToString(Resources.Strings.Cp()));

            try
            {
                // Creates the output's parent folder up front. If outputPath has no directory part
                // this throws, and the outer catch turns the exception into a returned message.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                Directory.CreateDirectory(workFolder);

                // Family exports go to a subfolder. Directory.GetFiles on workFolder lists only
                // the top level, so the fallback search below cannot mistake a family image for
                // its own export.
                string familyFolder = Path.Combine(workFolder, Resources.Strings.WV());
                Directory.CreateDirectory(familyFolder);

                // First try the family route: load into the scratch project and export there.
                string familyFailure;
                // ExportFamilyImage returns null when the document is refused or when any step
                // fails, with the reason in familyFailure. A non-null path means the scratch
                // project produced an image.
                string familyImage = ExportFamilyImage(document, familyFolder, log, out familyFailure);
                if (familyImage != null)
                {
                    // On the family route the result is ProcessImage's warning if there is one.
                    // Otherwise it is one of two resource messages, chosen by whether light
                    // enclosed areas were filled in grey.
                    return ProcessImage(familyImage, outputPath, size, out bool familyCavitiesFilled) ?? (familyCavitiesFilled ? Resources.Strings.BLM() : Resources.Strings.FN());
                }

                // The family failure reason is logged, and control falls through to exporting the
                // document itself.
                log?.Add(Resources.Strings.BLm() + (familyFailure ?? Resources.Strings.Ke()) + Resources.Strings.BLN());

                // The image is exported from a temporary 3-D view of the document
                // itself; every change is rolled back afterwards.
                string suffix = Resources.Strings.BLn();
                // Set only when a thumbnail view was built and checked. It takes precedence over
                // ProcessImage's warning in the final message.
                string? visibilityProblem = null;
                // Export size used when no bounds are found: for size 512 this is Math.Max(1024,
                // 1024) = 1024, and for size 800 it is 1600. It is overwritten below whenever
                // bounds exist.
                int pixelSize = Math.Max(1024, size * 2);

                // Every transaction below, including the per-element annotation deletions, runs
                // inside this group. The finally block rolls the whole group back, so the document
                // is left as it was even though elements are deleted and a view is created.
                using (TransactionGroup group = new TransactionGroup(document, Resources.Strings.BLO()))
                {
                    group.Start();
                    try
                    {
                        Autodesk.Revit.DB.View view = null; // view to render

                        // Bounds come from solid geometry elements when any exist and otherwise
                        // from any model element. Null means nothing could be measured, which
                        // skips straight to the fallback view.
                        BoundingBoxXYZ bounds = GetModelBounds(document);

                        if (bounds != null)
                        {
                            // Connectors, dimensions, texts and symbolic curves are deleted so
                            // they cannot appear in the image. remaining holds the ids whose
                            // deletion failed or was rolled back.
                            List<ElementId> remaining = DeleteAnnotationElements(document, out int deleted, log);

                            log?.Add(Resources.Strings.BLo() + deleted.ToString() + Resources.Strings.BLP() + (remaining.Count > 0 ? Resources.Strings.KG() + remaining.Count.ToString() + Resources.Strings.BLp() : Resources.Strings.q()));

                            // A largest box side below 1.64 doubles the export to 2048 pixels so
                            // that small objects keep detail. For example, a box of 1.2 by 0.8 by
                            // 0.5 gives 1.2 and thus 2048, while a side of 3.0 gives 1024. These
                            // bounds already include the margin added by GetModelBounds.
                            pixelSize = Math.Max(bounds.Max.X - bounds.Min.X, Math.Max(bounds.Max.Y - bounds.Min.Y, bounds.Max.Z - bounds.Min.Z)) < 1.64 ? 2048 : 1024;

                            using (Transaction transaction = new Transaction(document, Resources.Strings.BLQ()))
                            {
                                transaction.Start();
                                // Failures are routed to FailureWarningSuppressor and forced modal
                                // handling is switched off, so the transaction handles failures
                                // without a dialog. The same setup repeats for every transaction
                                // in this class.
                                FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                                options.SetFailuresPreprocessor(new FailureWarningSuppressor());
                                options.SetForcedModalHandling(false);
                                transaction.SetFailureHandlingOptions(options);

                                view = CreateThumbnailView(document, bounds, log);

                                // A view from a transaction that did not commit cannot be used. It
                                // is dropped so that the fallback view is taken instead.
                                if (transaction.Commit() != TransactionStatus.Committed)
                                {
                                    view = null;
                                }
                            }

                            if (view != null)
                            {
                                // This only counts and reports elements. The export still proceeds
                                // when a problem is found, and the problem text then replaces
                                // ProcessImage's result in the returned message.
                                visibilityProblem = CheckVisibleGeometry(document, view, log);
                            }
                        }

                        if (view == null)
                        {
                            // Used when no bounds exist or the view transaction failed. The suffix
                            // then names the chosen view, so the caller can tell that the image is
                            // not an isometric of the model.
                            view = FindFallbackView(document);

                            if (view == null)
                            {
                                // nothing to render
                                return Resources.Strings.BLq();
                            }

                            suffix = Resources.Strings.BLR() + view.Name + Resources.Strings.aMJ();
                        }

                        // The exported file is found afterwards by listing workFolder rather than
                        // by this exact path. PixelSize and FitToPage with a horizontal fit set
                        // the size of the rendered image.
                        ImageExportOptions exportOptions = new ImageExportOptions
                        {
                            ExportRange = ExportRange.SetOfViews,
                            FilePath = Path.Combine(workFolder, Resources.Strings.Df()),
                            FitDirection = FitDirectionType.Horizontal,
                            HLRandWFViewsFileType = ImageFileType.PNG,
                            ShadowViewsFileType = ImageFileType.PNG,
                            ImageResolution = ImageResolution.DPI_72,
                            ZoomType = ZoomFitType.FitToPage,
                            PixelSize = pixelSize
                        };

                        // Only the chosen view is exported.
                        exportOptions.SetViewsAndSheets(new List<ElementId> { view.Id });

                        // Category logging collects every element in the view, so it is skipped
                        // entirely when there is no log.
                        if (log != null)
                        {
                            LogVisibleCategories(document, view, log);
                        }

                        // The export runs before the rollback in the finally block. The rollback
                        // undoes document changes only, so the PNG written to disk stays.
                        document.ExportImage(exportOptions);
                    }
                    finally
                    {
                        // never keep the exported view or any deletion in the
                        // document — roll the whole group back
                        try
                        {
                            // Rollback failures are swallowed. An exception from the export
                            // therefore reaches the outer catch instead of being replaced by one
                            // from the rollback.
                            group.RollBack();
                        }
                        catch
                        {
                        }
                    }
                }

                // When more than one PNG is present, the file with the largest byte count is
                // taken.
                string exportedFile = Directory.GetFiles(workFolder)
                    .Where(file => file.EndsWith(Resources.Strings.T(), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(file => new FileInfo(file).Length)
                    .FirstOrDefault();

                if (exportedFile == null)
                {
                    return Resources.Strings.BLr();
                }

                // ProcessImage writes the thumbnail even when it returns a warning. cavitiesFilled
                // reports whether light enclosed areas were greyed.
                string? result = ProcessImage(exportedFile, outputPath, size, out bool cavitiesFilled);
                // The filled-cavities note is prefixed to the suffix only when ProcessImage gave
                // no warning.
                if (result == null && cavitiesFilled)
                {
                    suffix = Resources.Strings.BLS() + suffix;
                }

                // Priority is the visibility problem, then ProcessImage's warning, then a default
                // message, always followed by the suffix. For example, with no problem and no
                // warning, the result is the default text plus the fallback-view note if a
                // fallback view was used.
                return (visibilityProblem ?? result ?? Resources.Strings.FN()) + suffix;
            }
            catch (Exception exception)
            {
                // Any exception from file handling, Revit calls or imaging becomes a returned
                // message instead of propagating to the caller.
                return Resources.Strings.BLs() + exception.Message;
            }
            finally
            {
                try
                {
                    // Cleanup is best-effort. A locked file leaves the folder behind without
                    // changing the returned message.
                    Directory.Delete(workFolder, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Element kinds treated as real geometry: they are protected from cascading deletions in
        /// DeleteAnnotationElements and counted as solids in CheckVisibleGeometry. GetModelBounds
        /// keeps its own list, which does not include DirectShape.
        /// </summary>
        private static bool IsGeometryElement(Element element) =>
            element is GenericForm || element is FreeFormElement || element is FamilyInstance || element is ImportInstance || element is DirectShape;

        /// <summary>
        /// Deletes connector elements, dimensions, texts and symbolic curves of
        /// `document`, one transaction each.  A deletion that would take geometry
        /// with it is rolled back.  Returns the ids that could not be deleted.
        /// </summary>
        private static List<ElementId> DeleteAnnotationElements(Document document, out int deletedCount, List<string>? log = null)
        {
            // Failure messages are counted by their first 120 characters, so repeated errors
            // collapse into one log entry with a count. For example, fifty identical exceptions
            // become one entry with count 50.
            Dictionary<string, int> messageCounts = new Dictionary<string, int>();
            Action<string> countMessage = message =>
            {
                // A null message is counted under a fixed resource string so that the dictionary
                // key is never null.
                message = message ?? Resources.Strings.Ke();
                if (message.Length > 120)
                {
                    message = message.Substring(0, 120);
                }

                messageCounts[message] = messageCounts.TryGetValue(message, out int count) ? count + 1 : 1;
            };
            deletedCount = 0;
            // Geometry ids are stored as raw long values so the cascade check can compare them
            // against the ids returned by Delete.
            HashSet<long> geometryIds = new HashSet<long>();
            List<ElementId> connectorIds = new List<ElementId>();
            List<ElementId> annotationIds = new List<ElementId>();

            // All elements are classified before any deletion, so the lists reflect the document
            // as it was. An exception while inspecting an element just skips that element.
            foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType())
            {
                try
                {
                    if (IsGeometryElement(element))
                    {
                        geometryIds.Add(element.Id.Value);
                    }
                    else if (element is ConnectorElement)
                    {
                        connectorIds.Add(element.Id);
                    }
                    else if (element is Dimension || element is TextElement || element is SymbolicCurve)
                    {
                        annotationIds.Add(element.Id);
                    }
                }
                catch
                {
                }
            }

            List<ElementId> failedIds = new List<ElementId>();
            // Connectors are processed before annotations. Each id gets its own transaction, so
            // one failure or rollback does not undo the other deletions.
            foreach (ElementId id in connectorIds.Concat(annotationIds))
            {
                try
                {
                    // An earlier deletion may already have removed this element as a dependent.
                    // Such ids are skipped and are neither counted as deleted nor as failed.
                    if (document.GetElement(id) == null)
                    {
                        continue;
                    }

                    bool deleted = false;
                    using (Transaction transaction = new Transaction(document, Resources.Strings.BLT()))
                    {
                        transaction.Start();
                        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(new FailureWarningSuppressor());
                        options.SetForcedModalHandling(false);
                        // Failure messages raised in a rolled-back transaction are cleared so they
                        // do not accumulate across the many small transactions.
                        options.SetClearAfterRollback(true);
                        transaction.SetFailureHandlingOptions(options);

                        ICollection<ElementId> deletedIds = null;
                        try
                        {
                            // a pinned element refuses the deletion — un-pin it first
                            Element element = document.GetElement(id);
                            // Unpinning happens inside the same transaction, so a later rollback
                            // also restores the pin.
                            if (element != null && element.Pinned)
                            {
                                element.Pinned = false;
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            // Delete returns every id it removed, including dependents, and that
                            // full set is what the cascade check inspects.
                            deletedIds = document.Delete(id);
                        }
                        catch (Exception exception)
                        {
                            deletedIds = null;
                            countMessage(exception.GetType().Name + Resources.Strings.eg() + exception.Message);
                        }

                        // Roll back when nothing was deleted or when the deletion
                        // cascaded to geometry that must stay.
                        if (deletedIds == null)
                        {
                            transaction.RollBack();
                        }
                        else if (deletedIds.Any(deletedId => geometryIds.Contains(deletedId.Value)))
                        {
                            // If any removed id is in geometryIds, the whole deletion is undone,
                            // even though the requested element itself was only a connector or
                            // annotation. The case is counted under its own message.
                            transaction.RollBack();
                            countMessage(Resources.Strings.BLt());
                        }
                        else
                        {
                            // Commit can still fail after a successful Delete call, and that case
                            // also counts as a failure.
                            deleted = transaction.Commit() == TransactionStatus.Committed;
                            if (!deleted)
                            {
                                countMessage(Resources.Strings.BLU());
                            }
                        }
                    }

                    if (deleted)
                    {
                        deletedCount++;
                    }
                    else
                    {
                        failedIds.Add(id);
                    }
                }
                catch (Exception exception)
                {
                    // Errors outside the inner try, such as a failure to start the transaction,
                    // also mark the id as failed.
                    failedIds.Add(id);
                    countMessage(exception.GetType().Name + Resources.Strings.eg() + exception.Message);
                }
            }

            if (log != null && messageCounts.Count > 0)
            {
                // Only the four most frequent messages are logged, highest count first, each
                // prefixed with its count.
                log.Add(Resources.Strings.BLu() + string.Join(Resources.Strings.KG(), messageCounts.OrderByDescending(pair => pair.Value).Take(4).Select(pair => pair.Value.ToString() + Resources.Strings.cNn() + pair.Key)));
            }

            return failedIds;
        }

        /// <summary>Turns on reuse of a single scratch project document.</summary>
        public static void EnableCache()
        {
            // ClearCache runs first, so any previously cached document is closed before caching is
            // switched on. A scratch document created before this call is not adopted.
            ClearCache();
            cacheEnabled = true;
        }

        /// <summary>Turns caching off and closes the cached scratch document.</summary>
        public static void ClearCache()
        {
            // The fields are cleared before Close is attempted, so a failing Close still leaves
            // the cache empty and disabled.
            cacheEnabled = false;
            Document document = cachedDocument;
            cachedDocument = null;
            cachedFamilyIds = null;

            if (document != null)
            {
                try
                {
                    // Close(false) discards the scratch project without saving it.
                    document.Close(false);
                }
                catch
                {
                }
            }
        }

        /// <summary>The empty scratch project: the cached one when available, otherwise a new project document.</summary>
        private static Document GetScratchDocument(Autodesk.Revit.ApplicationServices.Application application)
        {
            // drop a closed cache handle
            if (cacheEnabled && cachedDocument != null)
            {
                try
                {
                    // IsValidObject turns false once the document has been closed. If reading it
                    // throws, the handle is dropped as well.
                    if (cachedDocument.IsValidObject)
                    {
                        return cachedDocument;
                    }
                }
                catch
                {
                }

                cachedDocument = null;
            }

            // A new imperial-unit project is created whenever no valid cached one exists. When
            // caching is off, the caller closes it after use.
            Document document = application.NewProjectDocument(UnitSystem.Imperial);
            if (document != null && cacheEnabled)
            {
                cachedDocument = document;
                // The family id snapshot is taken immediately, before anything is loaded, so it
                // describes the families the empty project starts with.
                cachedFamilyIds = new HashSet<long>(new FilteredElementCollector(document).OfClass(typeof(Family)).Select(element => element.Id.Value));
            }

            return document;
        }

        /// <param name="document">The scratch document the image was made in.</param>
        /// <param name="viewId">Id of the view created in it, or null when none was created.</param>
        private static void ResetScratchDocument(Document document, ElementId viewId)
        {
            // Only the cached scratch document is reset. Any other document is closed by
            // ExportFamilyImage instead.
            if (!cacheEnabled || document == null || document != cachedDocument)
            {
                return;
            }

            bool clean = false;
            try
            {
                using (Transaction transaction = new Transaction(document, Resources.Strings.BLV()))
                {
                    transaction.Start();
                    FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new FailureWarningSuppressor());
                    options.SetForcedModalHandling(false);
                    transaction.SetFailureHandlingOptions(options);

                    // remove every family loaded since the document was created, and the view
                    List<ElementId> idsToDelete = new FilteredElementCollector(document).OfClass(typeof(Family))
                        .Where(element => cachedFamilyIds == null || !cachedFamilyIds.Contains(element.Id.Value))
                        .Select(element => element.Id)
                        .ToList();
                    // A view id is added only when it still resolves to an element, so a null,
                    // invalid or already removed view is not passed to Delete.
                    if (viewId != null && viewId != ElementId.InvalidElementId && document.GetElement(viewId) != null)
                    {
                        idsToDelete.Add(viewId);
                    }

                    if (idsToDelete.Count > 0)
                    {
                        document.Delete(idsToDelete);
                    }

                    // clean stays false when the commit does not succeed, and a thrown exception
                    // also leaves it false through the catch.
                    clean = transaction.Commit() == TransactionStatus.Committed;
                }

                // verify that no loaded family is left behind
                if (clean)
                {
                    // A second pass confirms that no family outside the snapshot remains.
                    // Otherwise a family that survived deletion would be carried into the next
                    // export.
                    clean = !new FilteredElementCollector(document).OfClass(typeof(Family))
                        .Any(element => cachedFamilyIds != null && !cachedFamilyIds.Contains(element.Id.Value));
                }
            }
            catch
            {
                clean = false;
            }

            if (!clean)
            {
                // drop the cached document and close it; the next export creates a fresh one
                cachedDocument = null;
                // With the fields cleared, the next GetScratchDocument call creates a new project
                // and takes a new snapshot.
                cachedFamilyIds = null;
                try
                {
                    document.Close(false);
                }
                catch
                {
                }
            }
        }

        /// <summary>Loads the family of `familyDocument` into the scratch project, places one instance and exports its image into `folder`.  Returns the image path, or null with the reason in `failure`.</summary>
        private static string? ExportFamilyImage(Document familyDocument, string folder, List<string> log, out string failure)
        {
            // viewId stays null until the view transaction commits. The finally block passes it to
            // ResetScratchDocument so the view is removed from a cached project.
            failure = null;
            Document scratch = null;
            ElementId viewId = null;
            // The export size is kept so the optional shaded export below uses the same pixel size
            // as the first export.
            int pixelSize = 1024;

            try
            {
                // A document with an open transaction is not used on this route.
                if (familyDocument.IsModifiable)
                {
                    failure = Resources.Strings.BLv();
                    return null;
                }

                try
                {
                    // Any exception while reading the owner family is ignored. The checks are then
                    // skipped, and LoadFamily decides whether the document can be used.
                    Family ownerFamily = familyDocument.OwnerFamily;
                    if (ownerFamily != null && ownerFamily.FamilyCategory != null &&
                        ownerFamily.FamilyCategory.CategoryType == CategoryType.Annotation)
                    {
                        failure = Resources.Strings.BLW();
                        return null;
                    }

                    // Only level-based and work-plane-based families are accepted, because the
                    // placement code below uses either a bare point or a point with a level.
                    if (ownerFamily != null && ownerFamily.FamilyPlacementType != FamilyPlacementType.OneLevelBased &&
                        ownerFamily.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
                    {
                        failure = Resources.Strings.BLw() + ownerFamily.FamilyPlacementType.ToString() + Resources.Strings.dt();
                        return null;
                    }
                }
                catch
                {
                }

                // The scratch document is either the cached one or a new one. On every exit, the
                // finally block resets it or closes it.
                scratch = GetScratchDocument(familyDocument.Application);
                if (scratch == null)
                {
                    failure = Resources.Strings.BLX();
                    return null;
                }

                // LoadFamily copies the family into the scratch project and returns the Family
                // element that now lives there.
                Family family = familyDocument.LoadFamily(scratch);
                if (family == null)
                {
                    failure = Resources.Strings.BLx();
                    return null;
                }

                Autodesk.Revit.DB.View view = null;
                using (Transaction transaction = new Transaction(scratch, Resources.Strings.BLY()))
                {
                    transaction.Start();
                    FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new FailureWarningSuppressor());
                    options.SetForcedModalHandling(false);
                    transaction.SetFailureHandlingOptions(options);

                    // The first type id that resolves to a FamilySymbol is used, in the order
                    // GetFamilySymbolIds yields them. A family with no usable type is rolled back
                    // and refused.
                    FamilySymbol symbol = family.GetFamilySymbolIds().Select(id => scratch.GetElement(id) as FamilySymbol).FirstOrDefault(candidate => candidate != null);
                    if (symbol == null)
                    {
                        transaction.RollBack();
                        failure = Resources.Strings.BLy();
                        return null;
                    }

                    // An inactive symbol is activated before placement, and the Regenerate call
                    // that follows brings the document up to date before the instance is created.
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                    }

                    scratch.Regenerate();

                    FamilyInstance instance = null;
                    string? placementError = null;
                    try
                    {
                        // The first attempt places the instance at the origin without a level.
                        instance = scratch.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
                    }
                    catch (Exception exception)
                    {
                        instance = null;
                        placementError = exception.Message;
                    }

                    if (instance == null)
                    {
                        // The second attempt uses a level: the first one found, or a new level at
                        // elevation 0 when the project has none. The new level is created inside
                        // this transaction.
                        Level level = new FilteredElementCollector(scratch).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        if (level == null)
                        {
                            level = Level.Create(scratch, 0.0);
                        }

                        try
                        {
                            instance = scratch.Create.NewFamilyInstance(XYZ.Zero, symbol, level, StructuralType.NonStructural);
                        }
                        catch (Exception exception)
                        {
                            instance = null;
                            placementError = exception.Message;
                        }
                    }

                    if (instance == null)
                    {
                        transaction.RollBack();
                        // When placement threw, the exception text is appended inside the failure
                        // message. Otherwise a fixed resource string is appended.
                        failure = Resources.Strings.BLZ() + (placementError != null ? Resources.Strings.eF() + placementError + Resources.Strings.dt() : Resources.Strings.q());
                        return null;
                    }

                    scratch.Regenerate();

                    // Bounds are measured in the scratch project after regeneration, so they
                    // enclose the placed instance and any other model elements there.
                    BoundingBoxXYZ bounds = GetModelBounds(scratch);
                    if (bounds == null)
                    {
                        transaction.RollBack();
                        failure = Resources.Strings.BLz();
                        return null;
                    }

                    view = CreateThumbnailView(scratch, bounds);
                    // A null view means the project has no 3-D view family type. A failed commit
                    // gives the same failure message.
                    if (transaction.Commit() != TransactionStatus.Committed || view == null)
                    {
                        failure = Resources.Strings.BlA();
                        return null;
                    }

                    viewId = view.Id;

                    // small objects are exported at a higher resolution
                    double extent = Math.Max(bounds.Max.X - bounds.Min.X, Math.Max(bounds.Max.Y - bounds.Min.Y, bounds.Max.Z - bounds.Min.Z));
                    // The options match the fallback route except for the file base name, which
                    // lets the exported file be found by prefix below.
                    var exportOptions = new ImageExportOptions
                    {
                        ExportRange = ExportRange.SetOfViews,
                        FilePath = Path.Combine(folder, Resources.Strings.azN()),
                        FitDirection = FitDirectionType.Horizontal,
                        HLRandWFViewsFileType = ImageFileType.PNG,
                        ShadowViewsFileType = ImageFileType.PNG,
                        ImageResolution = ImageResolution.DPI_72,
                        ZoomType = ZoomFitType.FitToPage
                    };
                    // Same size rule as the fallback route: for example, an extent of 1.0 gives
                    // 2048 and an extent of 5.0 gives 1024.
                    int exportSize = extent < 1.64 ? 2048 : 1024;
                    pixelSize = exportSize;
                    exportOptions.PixelSize = exportSize;
                    exportOptions.SetViewsAndSheets(new List<ElementId> { view.Id });
                    scratch.ExportImage(exportOptions);
                }

                // Files are matched by base-name prefix and PNG extension, so the later shaded
                // export, written to the same folder, can be told apart from this one.
                string? image = Directory.GetFiles(folder)
                    .Where(file => Path.GetFileName(file).StartsWith(Resources.Strings.azN(), StringComparison.OrdinalIgnoreCase) && file.EndsWith(Resources.Strings.T(), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(file => new FileInfo(file).Length)
                    .FirstOrDefault();

                if (image == null)
                {
                    failure = Resources.Strings.Bla();
                    return null;
                }

                // When the first image looks hollow, a shaded export with edges is
                // tried as well and kept if it is clearly less light inside.
                if (AnalyzeImage(image, out double lightPercent, out double darkPercent))
                {
                    // AnalyzeImage returns true when the enclosed area is mostly light, for
                    // example 60 percent light pixels, or 35 percent light with under 1.5 percent
                    // dark. Only then is a second, shaded export tried.
                    try
                    {
                        bool styled = false;
                        using (Transaction transaction = new Transaction(scratch, Resources.Strings.BlB()))
                        {
                            transaction.Start();
                            try
                            {
                                // The style change needs its own transaction. If setting the style
                                // throws or the commit fails, styled stays false and no second
                                // export is made.
                                view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                                styled = true;
                            }
                            catch
                            {
                            }

                            if (transaction.Commit() != TransactionStatus.Committed)
                            {
                                styled = false;
                            }
                        }

                        if (styled)
                        {
                            var shadedOptions = new ImageExportOptions
                            {
                                ExportRange = ExportRange.SetOfViews,
                                FilePath = Path.Combine(folder, Resources.Strings.Blb()),
                                FitDirection = FitDirectionType.Horizontal,
                                HLRandWFViewsFileType = ImageFileType.PNG,
                                ShadowViewsFileType = ImageFileType.PNG,
                                ImageResolution = ImageResolution.DPI_72,
                                ZoomType = ZoomFitType.FitToPage,
                                PixelSize = pixelSize
                            };
                            shadedOptions.SetViewsAndSheets(new List<ElementId> { view.Id });
                            scratch.ExportImage(shadedOptions);

                            string? shadedImage = Directory.GetFiles(folder)
                                .Where(file => Path.GetFileName(file).StartsWith(Resources.Strings.Blb(), StringComparison.OrdinalIgnoreCase) && file.EndsWith(Resources.Strings.T(), StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(file => new FileInfo(file).Length)
                                .FirstOrDefault();

                            if (shadedImage != null)
                            {
                                AnalyzeImage(shadedImage, out double shadedLightPercent, out double shadedDarkPercent);
                                // The shaded image is kept only if it lowers the light share by
                                // more than 2 percentage points. For example, 48.0 against 45.5
                                // switches to the shaded image, while 48.0 against 46.5 keeps the
                                // first one.
                                bool better = shadedLightPercent < lightPercent - 2.0;
                                log?.Add(Resources.Strings.BlC() + lightPercent.ToString(Resources.Strings.i()) + Resources.Strings.Blc() + darkPercent.ToString(Resources.Strings.avT()) + Resources.Strings.BlD() + shadedLightPercent.ToString(Resources.Strings.i()) + Resources.Strings.Blc() + shadedDarkPercent.ToString(Resources.Strings.avT()) + Resources.Strings.Bld() + (better ? Resources.Strings.Ble() : Resources.Strings.BlE()));
                                if (better)
                                {
                                    image = shadedImage;
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failure in the optional shaded attempt is only logged, and the first
                        // image is still returned.
                        log?.Add(Resources.Strings.BlF() + exception.Message + Resources.Strings.dt());
                    }
                }

                log?.Add(Resources.Strings.Blf() + (cacheEnabled ? Resources.Strings.BlG() : Resources.Strings.q()));
                return image;
            }
            catch (Exception exception)
            {
                failure = exception.GetType().Name + Resources.Strings.eg() + exception.Message;
                return null;
            }
            finally
            {
                if (scratch != null)
                {
                    // A cached document is reset rather than closed, with the view id, so the view
                    // and the loaded family are removed. A non-cached scratch project is closed
                    // without saving. This runs on every exit, including the early returns above.
                    if (cacheEnabled && scratch == cachedDocument)
                    {
                        ResetScratchDocument(scratch, viewId);
                    }
                    else
                    {
                        try
                        {
                            scratch.Close(false);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds overrides that draw an element with white lines of weight 1 and fully transparent
        /// surfaces, so it disappears against the white background when it cannot be hidden. Each
        /// setter is tried separately, so one rejected setting does not lose the others.
        /// </summary>
        private static OverrideGraphicSettings HiddenOverrides()
        {
            OverrideGraphicSettings overrides = new OverrideGraphicSettings();
            try
            {
                overrides.SetProjectionLineColor(new Autodesk.Revit.DB.Color(255, 255, 255));
            }
            catch
            {
            }

            try
            {
                overrides.SetProjectionLineWeight(1);
            }
            catch
            {
            }

            try
            {
                overrides.SetCutLineColor(new Autodesk.Revit.DB.Color(255, 255, 255));
            }
            catch
            {
            }

            try
            {
                overrides.SetSurfaceTransparency(100);
            }
            catch
            {
            }

            return overrides;
        }

        /// <summary>True when the name starts with one of the temporary-file prefixes.</summary>
        public static bool IsTemporaryName(string name)
        {
            // A null name falls back to a resource string. The match is a case-insensitive prefix
            // test against three resource prefixes.
            string value = name ?? Resources.Strings.q();
            return value.StartsWith(Resources.Strings.Blg(), StringComparison.OrdinalIgnoreCase) ||
                   value.StartsWith(Resources.Strings.BlH(), StringComparison.OrdinalIgnoreCase) ||
                   value.StartsWith(Resources.Strings.Blh(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Returns why a 3-D view has nothing usable to show, or null when it has.</summary>
        private static string? CheckVisibleGeometry(Document document, Autodesk.Revit.DB.View view, List<string> log)
        {
            try
            {
                // Only elements visible in the view are collected, so elements hidden by
                // CreateThumbnailView are not counted.
                IList<Element> elements = new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().ToElements();
                int solidCount = elements.Count(element =>
                {
                    try
                    {
                        // Geometry elements count as solids unless they are a GenericForm whose
                        // IsSolid is false. An element that throws during the test counts as no
                        // solid.
                        return IsGeometryElement(element) && (!(element is GenericForm form) || form.IsSolid);
                    }
                    catch
                    {
                        return false;
                    }
                });

                int connectorCount = 0;
                foreach (Element element in elements)
                {
                    if (element is ConnectorElement)
                    {
                        try
                        {
                            var overrides = view.GetElementOverrides(element.Id);
                            // A connector whose projection lines are already overridden to white
                            // is not counted, because it will not show against the background.
                            if (overrides.ProjectionLineColor.IsValid && overrides.ProjectionLineColor.Red == 255 &&
                                overrides.ProjectionLineColor.Green == 255 && overrides.ProjectionLineColor.Blue == 255)
                            {
                                continue; // already drawn in white
                            }
                        }
                        catch
                        {
                        }

                        connectorCount++;
                    }
                }

                log?.Add(Resources.Strings.BlI() + solidCount.ToString() + Resources.Strings.Bli() + connectorCount.ToString());

                // When no solid is found, that result is returned first; visible connectors are
                // reported only when solids exist. Any exception skips both checks and returns
                // null.
                if (solidCount == 0)
                {
                    return Resources.Strings.BlJ();
                }

                if (connectorCount > 0)
                {
                    return Resources.Strings.Blj();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Logs the view's elements grouped by category name, largest group first. Elements without
        /// a category share one bucket, and those whose category throws share another.
        /// </summary>
        private static void LogVisibleCategories(Document document, Autodesk.Revit.DB.View view, List<string> log)
        {
            try
            {
                IEnumerable<string> counts = new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().ToElements()
                    .GroupBy(element =>
                    {
                        try
                        {
                            return element.Category != null ? element.Category.Name : Resources.Strings.cNO();
                        }
                        catch
                        {
                            return Resources.Strings.Ke();
                        }
                    })
                    .OrderByDescending(group => group.Count())
                    .Select(group => group.Key + Resources.Strings.es() + group.Count().ToString());
                log.Add(Resources.Strings.BlK() + string.Join(Resources.Strings.dr(), counts));
            }
            catch
            {
            }
        }

        /// <summary>Bounding box of the model geometry, from geometry elements first and from any model element otherwise.</summary>
        private static BoundingBoxXYZ GetModelBounds(Document document)
        {
            // The first pass keeps only solid-type geometry elements. The wider second pass covers
            // documents whose model consists only of other model-category elements.
            return GetModelBounds(document, true) ?? GetModelBounds(document, false);
        }

        private static BoundingBoxXYZ GetModelBounds(Document document, bool geometryOnly)
        {
            // The extremes start inverted, so the first accepted box sets all six values.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            int count = 0;

            foreach (Element element in new FilteredElementCollector(document)
                         .WhereElementIsNotElementType())
            {
                try
                {
                    // View-specific elements and elements without a model category are skipped.
                    // The next check drops helper elements that carry a model category.
                    if (element.ViewSpecific ||
                        element.Category == null ||
                        element.Category.CategoryType != CategoryType.Model)
                    {
                        continue;
                    }

                    if (element is ConnectorElement || element is ReferencePlane || element is Level ||
                        element is SketchPlane || element is CurveElement || element is ReferencePoint)
                    {
                        continue;
                    }

                    // In the geometry-only pass, only GenericForm, FreeFormElement, FamilyInstance
                    // and ImportInstance contribute.
                    if (geometryOnly &&
                        !(element is GenericForm) &&
                        !(element is FreeFormElement) &&
                        !(element is FamilyInstance) &&
                        !(element is ImportInstance))
                    {
                        continue;
                    }

                    long categoryId = element.Category.Id.Value;
                    // Three further categories are always excluded by id.
                    if (categoryId == -2000083L || categoryId == -2000530L || categoryId == -2000240L)
                    {
                        continue;
                    }

                    if (element is GenericForm form)
                    {
                        try
                        {
                            // GenericForm elements that report IsSolid as false are left out of
                            // the bounds.
                            if (!form.IsSolid) continue;
                        }
                        catch
                        {
                        }
                    }

                    // get_BoundingBox(null) gives the model-space box. Elements without a box are
                    // skipped and do not add to count.
                    BoundingBoxXYZ box = element.get_BoundingBox(null);
                    if (box == null) continue;

                    minX = Math.Min(minX, box.Min.X);
                    minY = Math.Min(minY, box.Min.Y);
                    minZ = Math.Min(minZ, box.Min.Z);
                    maxX = Math.Max(maxX, box.Max.X);
                    maxY = Math.Max(maxY, box.Max.Y);
                    maxZ = Math.Max(maxZ, box.Max.Z);
                    count++;
                }
                catch
                {
                }
            }

            if (count == 0)
            {
                return null;
            }

            // The margin is 10 percent of the largest side and never below 0.02, added on every
            // face. For example, sides of 3 by 2 by 1 give 0.3, while a 0.1-sized object gets
            // 0.02.
            double margin = Math.Max(0.02, 0.1 * Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)));

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX - margin, minY - margin, minZ - margin),
                Max = new XYZ(maxX + margin, maxY + margin, maxZ + margin)
            };
        }

        /// <summary>
        /// Decides whether a category is hidden in the thumbnail view. Annotation categories,
        /// built-in names matching resource patterns or a fixed name list, and names containing
        /// certain words are hidden; otherwise model categories are kept and non-model categories
        /// are hidden only by a final name test. Any exception counts as not hidden.
        /// </summary>
        private static bool IsHiddenCategory(Category category)
        {
            try
            {
                if (category.CategoryType == CategoryType.Annotation)
                {
                    return true;
                }

                string builtInName = Resources.Strings.q();
                try
                {
                    long id = category.Id.Value;
                    if (id < 0)
                    {
                        // Negative ids belong to built-in categories, so the enum name is
                        // available for matching. Other categories keep the default resource name.
                        builtInName = ((Autodesk.Revit.DB.BuiltInCategory)id).ToString();
                    }
                }
                catch
                {
                }

                if (builtInName.StartsWith(Resources.Strings.Blk()) || builtInName.IndexOf(Resources.Strings.BlL(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                if (builtInName == Resources.Strings.Bll() ||
                    builtInName == Resources.Strings.BlM() ||
                    builtInName == Resources.Strings.Blm() ||
                    builtInName == Resources.Strings.BlN() ||
                    builtInName == Resources.Strings.Bln() ||
                    builtInName == Resources.Strings.BlO() ||
                    builtInName == Resources.Strings.Blo() ||
                    builtInName == Resources.Strings.BlP() ||
                    builtInName == Resources.Strings.Blp())
                {
                    return true;
                }

                // The name tests use the lower-cased display name, so they apply to user
                // categories and subcategories as well.
                string lowerName = (category.Name ?? Resources.Strings.q()).ToLowerInvariant();
                if (lowerName.Contains(Resources.Strings.aki()) ||
                    lowerName.Contains(Resources.Strings.BlQ()))
                {
                    return true;
                }

                // A subcategory counts as model when its parent is a model category, and model
                // categories skip the final name test.
                bool isModel = category.CategoryType == CategoryType.Model;
                try
                {
                    if (category.Parent != null && category.Parent.CategoryType == CategoryType.Model)
                    {
                        isModel = true;
                    }
                }
                catch
                {
                }

                if (isModel)
                {
                    return false;
                }

                return lowerName.Contains(Resources.Strings.Blq()) ||
                       lowerName.Contains(Resources.Strings.BlR()) ||
                       lowerName.Contains(Resources.Strings.Blr()) ||
                       lowerName.Contains(Resources.Strings.BlS()) ||
                       lowerName.Contains(Resources.Strings.Bls()) ||
                       lowerName.Contains(Resources.Strings.BlT());
            }
            catch
            {
                return false;
            }
        }

        // Creates an isometric 3-D view cropped to `bounds`, with annotation and
        // helper categories hidden and model lines drawn thin and black.
        private static Autodesk.Revit.DB.View3D CreateThumbnailView(Document document, BoundingBoxXYZ bounds, List<string>? log = null)
        {
            // The first 3-D view family type is used. Without one, no view can be created and null
            // is returned.
            Autodesk.Revit.DB.ViewFamilyType viewFamilyType = new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType)).Cast<Autodesk.Revit.DB.ViewFamilyType>().FirstOrDefault(type => type.ViewFamily == ViewFamily.ThreeDimensional);
            if (viewFamilyType == null)
            {
                return null;
            }

            Autodesk.Revit.DB.View3D view = Autodesk.Revit.DB.View3D.CreateIsometric(document, viewFamilyType.Id);

            // The view looks along (-1, 1, -1), so the eye sits on the +X, -Y, +Z side of the
            // target. The up vector (-1, 1, 2) is perpendicular to it, because (-1)(-1) + (1)(1) +
            // (-1)(2) = 0.
            XYZ forward = new XYZ(-1, 1, -1).Normalize();
            XYZ up = new XYZ(-1, 1, 2).Normalize();
            XYZ center = (bounds.Min + bounds.Max) / 2.0;

            try
            {
                // The eye sits 100 units back from the box centre along the view direction. An
                // orientation error is ignored, leaving the view's own orientation.
                view.SetOrientation(new ViewOrientation3D(center - forward * 100.0, up, forward));
            }
            catch
            {
            }

            double extent = Math.Max(bounds.Max.X - bounds.Min.X, Math.Max(bounds.Max.Y - bounds.Min.Y, bounds.Max.Z - bounds.Min.Z));
            try
            {
                // Scale depends on the largest side: below 1.64 it is 1, below 16.4 it is 5,
                // otherwise 10. For example, an extent of 8 gives 5.
                view.Scale = extent < 1.64 ? 1 : extent < 16.4 ? 5 : 10;
            }
            catch
            {
            }

            try
            {
                view.DetailLevel = ViewDetailLevel.Fine;
            }
            catch
            {
            }

            try
            {
                // Flat colours are tried first, and shading with edges only when that style is
                // rejected.
                view.DisplayStyle = DisplayStyle.FlatColors;
            }
            catch
            {
                try
                {
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
                catch
                {
                }
            }

            try
            {
                view.AreAnnotationCategoriesHidden = true;
            }
            catch
            {
            }

            // Names from the table are parsed into BuiltInCategory. A name that does not parse, a
            // category the document lacks, or one the view cannot hide is skipped.
            foreach (string? categoryName in HiddenBuiltInCategoryNames)
            {
                try
                {
                    if (!Enum.TryParse(categoryName, out Autodesk.Revit.DB.BuiltInCategory builtInCategory))
                    {
                        continue;
                    }

                    if (Category.GetCategory(document, builtInCategory) == null)
                    {
                        continue;
                    }

                    var categoryId = new ElementId(builtInCategory);
                    if (view.CanCategoryBeHidden(categoryId))
                    {
                        view.SetCategoryHidden(categoryId, true);
                    }
                }
                catch
                {
                }
            }

            List<string> hiddenCategories = new List<string>();

            try
            {
                // Every top-level category and its subcategories are checked. Kept model
                // categories get black lines of weight 1; hidden ones are switched off, or drawn
                // in white when hiding is not allowed.
                foreach (Category category in document.Settings.Categories)
                {
                    List<Category> categories = new List<Category> { category };
                    try
                    {
                        foreach (Category subCategory in category.SubCategories)
                        {
                            categories.Add(subCategory);
                        }
                    }
                    catch
                    {
                    }

                    foreach (Category current in categories)
                    {
                        try
                        {
                            if (!IsHiddenCategory(current))
                            {
                                if (current.CategoryType == CategoryType.Model &&
                                    view.IsCategoryOverridable(current.Id))
                                {
                                    var overrides = new OverrideGraphicSettings();
                                    overrides.SetProjectionLineWeight(1);
                                    try
                                    {
                                        overrides.SetCutLineWeight(1);
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        overrides.SetProjectionLineColor(new Autodesk.Revit.DB.Color(0, 0, 0));
                                        overrides.SetCutLineColor(new Autodesk.Revit.DB.Color(0, 0, 0));
                                    }
                                    catch
                                    {
                                    }

                                    view.SetCategoryOverrides(current.Id, overrides);
                                }

                                // A kept category needs no hiding, so the loop moves on.
                                continue;
                            }

                            if (view.CanCategoryBeHidden(current.Id))
                            {
                                view.SetCategoryHidden(current.Id, true);
                                hiddenCategories.Add(current.Name);
                            }
                            else if (view.IsCategoryOverridable(current.Id))
                            {
                                view.SetCategoryOverrides(current.Id, HiddenOverrides());
                                // Categories that could only be whitened are logged with an extra
                                // marker.
                                hiddenCategories.Add(current.Name + Resources.Strings.Blt());
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            // The count includes repeated names, while the listed names are distinct.
            log?.Add(Resources.Strings.BlU() + hiddenCategories.Count.ToString() + Resources.Strings.IM() + string.Join(Resources.Strings.dr(), hiddenCategories.Distinct()));

            List<ElementId> hiddenIds = new List<ElementId>();

            foreach (Element element in new FilteredElementCollector(document)
                         .WhereElementIsNotElementType())
            {
                // Selects helper and annotation elements. A ModelCurve is selected only when it is
                // a reference line, so ordinary model lines stay visible.
                try
                {
                    // only helper and annotation elements are hidden
                    if (!(element is ConnectorElement ||
                        element is Dimension ||
                        element is TextElement ||
                        element is ReferencePlane ||
                        element is SymbolicCurve ||
                        element is ReferencePoint ||
                        element is ModelCurve modelCurve && modelCurve.IsReferenceLine ||
                        element.Category != null && element.Category.CategoryType == CategoryType.Annotation))
                    {
                        continue;
                    }

                    if (element.CanBeHidden(view))
                    {
                        hiddenIds.Add(element.Id);
                    }
                    else if (!(element is ReferencePlane))
                    {
                        try
                        {
                            view.SetElementOverrides(element.Id, HiddenOverrides());
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            if (hiddenIds.Count > 0)
            {
                try
                {
                    // All ids are hidden in one call first. If that throws, each id is hidden
                    // alone, and any that still fail are whitened.
                    view.HideElements(hiddenIds);
                }
                catch
                {
                    foreach (ElementId id in hiddenIds)
                    {
                        try
                        {
                            view.HideElements(new List<ElementId> { id });
                        }
                        catch
                        {
                            try
                            {
                                view.SetElementOverrides(id, HiddenOverrides());
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            try
            {
                // Connectors that are still present in the view are whitened too.
                // CheckVisibleGeometry skips white-overridden connectors when it counts them.
                foreach (Element connector in new FilteredElementCollector(document, view.Id).OfClass(typeof(ConnectorElement)))
                {
                    try
                    {
                        view.SetElementOverrides(connector.Id, HiddenOverrides());
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The section box is set to the margin-padded bounds, so only the measured model
                // appears in the export.
                view.IsSectionBoxActive = true;
                view.SetSectionBox(bounds);
            }
            catch
            {
            }

            return view;
        }

        /// <summary>
        /// Picks a non-template view that can be printed, with floor plans, drafting views and
        /// engineering plans first. OrderBy is stable, so collector order decides within each
        /// group.
        /// </summary>
        private static Autodesk.Revit.DB.View FindFallbackView(Document document)
        {
            // a printable non-template view, plans and drafting views first
            return new FilteredElementCollector(document)
                .OfClass(typeof(Autodesk.Revit.DB.View))
                .Cast<Autodesk.Revit.DB.View>()
                .Where(view =>
                {
                    try
                    {
                        return !view.IsTemplate && view.CanBePrinted;
                    }
                    catch
                    {
                        return false;
                    }
                })
                .OrderBy(view =>
                    (view.ViewType == ViewType.FloorPlan ||
                     view.ViewType == ViewType.DraftingView ||
                     view.ViewType == ViewType.EngineeringPlan
                    ) ? 0 : 1)
                .FirstOrDefault();
        }

        /// <summary>
        /// Floods the near-white background from the image border and measures the
        /// enclosed area: the share of light (&gt; 230) and dark (&lt; 160) pixels.
        /// Returns the background mask.
        /// </summary>
        private static bool[] FloodBackground(byte[] pixels, int stride, int width, int height, out double lightPercent, out double darkPercent)
        {
            // visited marks background pixels and is indexed y * width + x. Pixel bytes use the
            // row stride, so byte offsets are recomputed from the index.
            bool[] visited = new bool[width * height];
            Queue<int> pending = new Queue<int>();
            Func<int, bool> isBackground = index =>
            {
                // Pixels are 24-bit BGR with three bytes each. For example, with width 100 and
                // stride 300, index 250 is row 2, column 50, at byte offset 750.
                int offset = index / width * stride + index % width * 3;
                int blue = pixels[offset];
                int green = pixels[offset + 1];
                int red = pixels[offset + 2];
                int minimum = Math.Min(red, Math.Min(green, blue));
                int maximum = Math.Max(red, Math.Max(green, blue));
                // A background pixel is near-white and near-neutral: every channel is at least
                // 253, and the channels differ by at most 3.
                return minimum >= 253 && maximum - minimum <= 3;
            };
            Action<int> visit = index =>
            {
                if (!visited[index] && isBackground(index))
                {
                    visited[index] = true;
                    pending.Enqueue(index);
                }
            };

            // The fill is seeded from every border pixel that is background, so only white regions
            // connected to the edge count. White areas fully enclosed by lines stay inside.
            for (int x = 0; x < width; x++)
            {
                visit(x);
                visit((height - 1) * width + x);
            }

            for (int y = 0; y < height; y++)
            {
                visit(y * width);
                visit(y * width + width - 1);
            }

            // Breadth-first fill over 4-connected neighbours. The x and y checks stop it from
            // wrapping across row ends.
            while (pending.Count > 0)
            {
                int index = pending.Dequeue();
                int x = index % width;
                int y = index / width;
                if (x > 0)
                {
                    visit(index - 1);
                }

                if (x < width - 1)
                {
                    visit(index + 1);
                }

                if (y > 0)
                {
                    visit(index - width);
                }

                if (y < height - 1)
                {
                    visit(index + width);
                }
            }

            // Every pixel the fill did not reach counts as inside, including the drawn lines
            // themselves.
            long insideCount = 0L;
            long lightCount = 0L;
            long darkCount = 0L;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (!visited[y * width + x])
                    {
                        int offset = y * stride + x * 3;
                        int brightness = (pixels[offset] + pixels[offset + 1] + pixels[offset + 2]) / 3;
                        insideCount++;
                        // Brightness is the integer mean of the three channels. Pixels from 160 to
                        // 230 count as inside but as neither light nor dark.
                        if (brightness > 230)
                        {
                            lightCount++;
                        }

                        if (brightness < 160)
                        {
                            darkCount++;
                        }
                    }
                }
            }

            lightPercent = insideCount > 0 ? lightCount * 100.0 / insideCount : 0.0;
            // With nothing inside, light is 0 and dark is 100, which ShouldFillCavities never
            // accepts.
            darkPercent = insideCount > 0 ? darkCount * 100.0 / insideCount : 100.0;
            return visited;
        }

        private static bool ShouldFillCavities(double lightPercent, double darkPercent)
        {
            // For example, a light share of 55 fills regardless of dark; 40 fills only when dark
            // is under 1.5; 25 never fills.
            return lightPercent > 50.0 || (lightPercent > 30.0 && darkPercent < 1.5);
        }

        /// <summary>Measures the enclosed area of the image file; true when its light areas should be filled.</summary>
        private static bool AnalyzeImage(string path, out double lightPercent, out double darkPercent)
        {
            // These defaults are the values reported when the file cannot be read, and the catch
            // then returns false.
            lightPercent = 0.0;
            darkPercent = 100.0;
            try
            {
                using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    using (Bitmap source = new Bitmap(fileStream))
                    {
                        // Drawing onto a white 24-bit canvas flattens any transparency onto white
                        // and gives the fixed three-byte layout that FloodBackground expects.
                        using (Bitmap canvas = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
                        {
                            using (Graphics graphics = Graphics.FromImage(canvas))
                            {
                                graphics.Clear(System.Drawing.Color.White);
                                graphics.DrawImage(source, 0, 0, source.Width, source.Height);
                            }

                            BitmapData bitmapData = canvas.LockBits(new System.Drawing.Rectangle(0, 0, canvas.Width, canvas.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                            try
                            {
                                byte[] pixels = new byte[bitmapData.Stride * canvas.Height];
                                Marshal.Copy(bitmapData.Scan0, pixels, 0, pixels.Length);
                                FloodBackground(pixels, bitmapData.Stride, canvas.Width, canvas.Height, out lightPercent, out darkPercent);
                            }
                            finally
                            {
                                canvas.UnlockBits(bitmapData);
                            }
                        }
                    }
                }

                return ShouldFillCavities(lightPercent, darkPercent);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Thickens dark lines by a minimum filter of the given radius, horizontally then vertically.</summary>
        private static void ThickenLines(byte[] pixels, int stride, int width, int height, int radius)
        {
            // A radius of 0 leaves the pixels unchanged.
            if (radius <= 0)
            {
                return;
            }

            // This is a separable minimum filter. The horizontal pass writes to buffer, and the
            // vertical pass reads buffer and writes back, giving a square window of side 2 *
            // radius + 1. For example, radius 2 spreads a one-pixel black line to five pixels.
            byte[] buffer = new byte[pixels.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int offset = y * stride + x * 3;
                    for (int channel = 0; channel < 3; channel++)
                    {
                        // Each channel is filtered on its own, and samples outside the image are
                        // ignored, so edges use a shorter window.
                        byte minimum = byte.MaxValue;
                        for (int step = -radius; step <= radius; step++)
                        {
                            int sampleX = x + step;
                            if (sampleX >= 0 && sampleX < width)
                            {
                                byte value = pixels[y * stride + sampleX * 3 + channel];
                                if (value < minimum)
                                {
                                    minimum = value;
                                }
                            }
                        }

                        buffer[offset + channel] = minimum;
                    }
                }
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int offset = y * stride + x * 3;
                    for (int channel = 0; channel < 3; channel++)
                    {
                        byte minimum = byte.MaxValue;
                        for (int step = -radius; step <= radius; step++)
                        {
                            int sampleY = y + step;
                            if (sampleY >= 0 && sampleY < height)
                            {
                                byte value = buffer[sampleY * stride + x * 3 + channel];
                                if (value < minimum)
                                {
                                    minimum = value;
                                }
                            }
                        }

                        pixels[offset + channel] = minimum;
                    }
                }
            }
        }

        /// <summary>
        /// Crops the exported image to its content, thickens thin lines, scales it
        /// into a square of `size` pixels and writes it to `outputPath` as PNG.
        /// Returns a warning for suspicious images, or null.
        /// </summary>
        /// <param name="size">The thumbnail edge in pixels.</param>
        private static string? ProcessImage(string sourcePath, string outputPath, int size, out bool cavitiesFilled)
        {
            cavitiesFilled = false;
            using (FileStream fileStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
            {
                using (Bitmap source = new Bitmap(fileStream))
                {
                    // The source is drawn onto a white 24-bit canvas so transparency becomes white
                    // and all later byte offsets assume three bytes per pixel.
                    using (Bitmap canvas = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics graphics = Graphics.FromImage(canvas))
                        {
                            graphics.Clear(System.Drawing.Color.White);
                            graphics.DrawImage(source, 0, 0, source.Width, source.Height);
                        }

                        int width = canvas.Width;
                        int height = canvas.Height;
                        int left = width;
                        int top = height;
                        int right = -1;
                        int bottom = -1;
                        long inkedPixels = 0L;
                        long blackPixels = 0L;
                        long strongBluePixels = 0L;
                        long strongRedPixels = 0L;
                        long darkBoundsPixels = 0L;
                        BitmapData bitmapData = canvas.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                        try
                        {
                            int stride = bitmapData.Stride;
                            byte[] pixels = new byte[stride * height];
                            Marshal.Copy(bitmapData.Scan0, pixels, 0, pixels.Length);
                            for (int y = 0; y < height; y++)
                            {
                                for (int x = 0; x < width; x++)
                                {
                                    int offset = y * stride + x * 3;
                                    int blue = pixels[offset];
                                    int green = pixels[offset + 1];
                                    int red = pixels[offset + 2];
                                    // A pixel is inked when any channel is below 250. Inked pixels
                                    // define the crop box and feed the colour counters.
                                    if (red < 250 || green < 250 || blue < 250)
                                    {
                                        inkedPixels++;
                                        if (x < left)
                                        {
                                            left = x;
                                        }

                                        if (x > right)
                                        {
                                            right = x;
                                        }

                                        if (y < top)
                                        {
                                            top = y;
                                        }

                                        if (y > bottom)
                                        {
                                            bottom = y;
                                        }

                                        // Strong blue and strong red are counted separately. A
                                        // pixel counts as black only when it is not strong red.
                                        if (blue > 200 && red < 60 && green < 60)
                                        {
                                            strongBluePixels++;
                                        }

                                        if (red > 200 && green < 60 && blue < 60)
                                        {
                                            strongRedPixels++;
                                        }
                                        else if (red < 40 && green < 40 && blue < 40)
                                        {
                                            blackPixels++;
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            canvas.UnlockBits(bitmapData);
                        }

                        long boundsPixels = 0L;
                        if (right >= 0)
                        {
                            // A second pass over the crop box counts pixels whose mean is under
                            // 230, which measures how much of the box is filled.
                            BitmapData boundsData = canvas.LockBits(new System.Drawing.Rectangle(left, top, right - left + 1, bottom - top + 1), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                            try
                            {
                                int boundsStride = boundsData.Stride;
                                int boundsWidth = right - left + 1;
                                int boundsHeight = bottom - top + 1;
                                byte[] boundsBytes = new byte[boundsStride * boundsHeight];
                                Marshal.Copy(boundsData.Scan0, boundsBytes, 0, boundsBytes.Length);
                                for (int y = 0; y < boundsHeight; y++)
                                {
                                    for (int x = 0; x < boundsWidth; x++)
                                    {
                                        int offset = y * boundsStride + x * 3;
                                        boundsPixels++;
                                        if ((boundsBytes[offset] + boundsBytes[offset + 1] + boundsBytes[offset + 2]) / 3 < 230)
                                        {
                                            darkBoundsPixels++;
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                canvas.UnlockBits(boundsData);
                            }
                        }

                        string? status = null;
                        // Too little ink, under 0.5 percent of the image, is checked first. For
                        // example, a 1024 by 1024 export needs at least 5242 inked pixels.
                        if (inkedPixels < (long)width * (long)height / 200L)
                        {
                            status = Resources.Strings.Blu();
                        }
                        else if (strongBluePixels * 10000L > (long)width * (long)height * 5 && strongRedPixels * 10000L > (long)width * (long)height * 5)
                        {
                            // Both strong blue and strong red above 0.05 percent of the image give
                            // the same message that CheckVisibleGeometry returns for visible
                            // connectors. For example, 1024 by 1024 needs more than 524 of each.
                            status = Resources.Strings.Blj();
                        }
                        else if (boundsPixels > 0 && darkBoundsPixels * 100L < boundsPixels * 15)
                        {
                            // Under 15 percent dark pixels within the crop box is flagged. For
                            // example, 10000 box pixels with 1400 dark triggers it.
                            status = Resources.Strings.BlV();
                        }
                        else if (blackPixels > inkedPixels * 6 / 10)
                        {
                            // Black above 60 percent of the inked pixels is checked last. For
                            // example, 700 of 1000 exceeds the threshold of 600.
                            status = Resources.Strings.Blv();
                        }

                        // With no ink at all, the whole image is used as the crop.
                        System.Drawing.Rectangle bounds = right < 0 ? new System.Drawing.Rectangle(0, 0, width, height) : new System.Drawing.Rectangle(left, top, right - left + 1, bottom - top + 1);

                        // the more the image is scaled down, the more the lines are thickened first
                        double reduction = Math.Max(bounds.Width, bounds.Height) / (size * 0.9);
                        // reduction is the largest crop side divided by 90 percent of size. For
                        // example, a 2000-pixel crop for 512 gives 2000 / 460.8 ≈ 4.34 and radius
                        // 1; 2400 gives ≈ 5.21 and radius 2; below 2.5 nothing is thickened.
                        int radius = (reduction >= 5.0) ? 2 : ((reduction >= 2.5) ? 1 : 0);
                        if (radius > 0 && right >= 0)
                        {
                            // Only the crop rectangle is locked and thickened, in place on the
                            // canvas.
                            BitmapData thickenData = canvas.LockBits(bounds, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                            try
                            {
                                byte[] thickenBytes = new byte[thickenData.Stride * bounds.Height];
                                Marshal.Copy(thickenData.Scan0, thickenBytes, 0, thickenBytes.Length);
                                ThickenLines(thickenBytes, thickenData.Stride, bounds.Width, bounds.Height, radius);
                                Marshal.Copy(thickenBytes, 0, thickenData.Scan0, thickenBytes.Length);
                            }
                            finally
                            {
                                canvas.UnlockBits(thickenData);
                            }
                        }

                        using (Bitmap thumbnail = new Bitmap(size, size, PixelFormat.Format24bppRgb))
                        {
                            using (Graphics thumbnailGraphics = Graphics.FromImage(thumbnail))
                            {
                                thumbnailGraphics.Clear(System.Drawing.Color.White);
                                thumbnailGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                thumbnailGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                thumbnailGraphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                thumbnailGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                double target = size * 0.9;
                                // The scale fits the crop into the 0.9 * size box while keeping
                                // the aspect ratio. For example, a 1000 by 500 crop for 512 gives
                                // scale 0.4608, is drawn 461 by 230, and is placed at offset (25,
                                // 141).
                                double scale = Math.Min(target / bounds.Width, target / bounds.Height);
                                int drawWidth = Math.Max(1, (int)Math.Round(bounds.Width * scale));
                                int drawHeight = Math.Max(1, (int)Math.Round(bounds.Height * scale));
                                using (ImageAttributes imageAttributes = new ImageAttributes())
                                {
                                    // TileFlipXY keeps bicubic sampling at the edges from pulling
                                    // in colour from outside the source rectangle.
                                    imageAttributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                                    thumbnailGraphics.DrawImage(canvas, new System.Drawing.Rectangle((size - drawWidth) / 2, (size - drawHeight) / 2, drawWidth, drawHeight), bounds.X, bounds.Y, bounds.Width, bounds.Height, GraphicsUnit.Pixel, imageAttributes);
                                }

                                // fill light enclosed areas in light grey so hollow bodies read as solid
                                if (right >= 0 && status != Resources.Strings.Blu())
                                {
                                    // Skipped when there was no ink, or when the status is the
                                    // too-little-ink message; the string comparison is by value.
                                    BitmapData thumbnailData = thumbnail.LockBits(new System.Drawing.Rectangle(0, 0, size, size), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                                    try
                                    {
                                        byte[] thumbnailBytes = new byte[thumbnailData.Stride * size];
                                        Marshal.Copy(thumbnailData.Scan0, thumbnailBytes, 0, thumbnailBytes.Length);
                                        bool[] background = FloodBackground(thumbnailBytes, thumbnailData.Stride, size, size, out double lightPercent, out double darkPercent);
                                        if (ShouldFillCavities(lightPercent, darkPercent))
                                        {
                                            for (int y = 0; y < size; y++)
                                            {
                                                for (int x = 0; x < size; x++)
                                                {
                                                    // Only inside pixels with a mean above 230 are set
                                                    // to grey 235. Lines and darker shading are left as
                                                    // drawn.
                                                    if (!background[y * size + x] && (thumbnailBytes[y * thumbnailData.Stride + x * 3] + thumbnailBytes[y * thumbnailData.Stride + x * 3 + 1] + thumbnailBytes[y * thumbnailData.Stride + x * 3 + 2]) / 3 > 230)
                                                    {
                                                        int offset = y * thumbnailData.Stride + x * 3;
                                                        thumbnailBytes[offset] = 235;
                                                        thumbnailBytes[offset + 1] = 235;
                                                        thumbnailBytes[offset + 2] = 235;
                                                    }
                                                }
                                            }

                                            Marshal.Copy(thumbnailBytes, 0, thumbnailData.Scan0, thumbnailBytes.Length);
                                            cavitiesFilled = true;
                                            // Once cavities are filled, a warning that starts with
                                            // a certain resource prefix is cleared.
                                            if (status != null && status.StartsWith(Resources.Strings.BlW()))
                                            {
                                                status = null;
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        thumbnail.UnlockBits(thumbnailData);
                                    }
                                }

                                // The thumbnail is saved under a temporary name first and then
                                // moved onto outputPath, so a failed save leaves an existing
                                // output in place.
                                string tempPath = outputPath + Resources.Strings.Bga();
                                thumbnail.Save(tempPath, ImageFormat.Png);
                                if (File.Exists(outputPath))
                                {
                                    File.Delete(outputPath);
                                }

                                File.Move(tempPath, outputPath);
                            }
                        }

                        return status;
                    }
                }
            }
        }

        /// <summary>
        /// Built-in category names hidden in every thumbnail view. CreateThumbnailView parses each
        /// into BuiltInCategory and skips any that fail; several entries are also among the names
        /// IsHiddenCategory matches.
        /// </summary>
        private static readonly string[] HiddenBuiltInCategoryNames = new string[20]
        {
            Resources.Strings.BlM(),
            Resources.Strings.Blm(),
            Resources.Strings.Blo(),
            Resources.Strings.Bll(),
            Resources.Strings.Blw(),
            Resources.Strings.Blk(),
            Resources.Strings.BlX(),
            Resources.Strings.Blx(),
            Resources.Strings.BlY(),
            Resources.Strings.BlN(),
            Resources.Strings.Bln(),
            Resources.Strings.Bly(),
            Resources.Strings.BlO(),
            Resources.Strings.BlZ(),
            Resources.Strings.BlP(),
            Resources.Strings.Blp(),
            Resources.Strings.Blz(),
            Resources.Strings.BMA(),
            Resources.Strings.BMa(),
            Resources.Strings.BMB()
        };
    }
}
