using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Calculator;
using Catalog;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// External command behind the 'ALVARIX - Editor de Sistemas' button.
    ///
    /// Lists the project's piping system types with their pipe counts, lets
    /// the user choose the changes in a selection dialog, asks for
    /// confirmation and then applies them to the model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class ExportPipingSystemsCommand : IExternalCommand
    {
        internal const string EditorTitle = "ALVARIX - Editor de Sistemas";

        internal ExportPipingSystemsCommand()
        {
            LicenseScope.RequireActiveScope();
        }

        public Result Execute(ExternalCommandData eContext, ref string sMessage, ElementSet eElements)
        {
            try
            {
                UIApplication? ui = eContext.Application;
                Document? doc = ui.ActiveUIDocument?.Document;

                if (doc == null)
                {
                    MessageDialog.ShowMessage(Resources.Strings.CMv(), Resources.Strings.CMW());
                    return Result.Cancelled;
                }

                // Blocked only for FAMILY documents (family context).
                if (doc.IsFamilyDocument)
                {
                    MessageDialog.ShowMessage(Resources.Strings.CMv(), Resources.Strings.CMw());
                    return Result.Cancelled;
                }

                // ── STRICT PROJECT MODEL GUARD ──────────────────────────────
                string _editorFam = TextHelpers.CheckReservedFileName(doc.Title, doc.PathName);
                // Any non-empty text here blocks the command and is appended to the message.
                if (_editorFam.Length > 0)
                {
                    MessageDialog.ShowMessage(Resources.Strings.CMv(), Resources.Strings.CMX() + _editorFam);
                    return Result.Cancelled;
                }

                WindowHandleWrapper esOwner = new WindowHandleWrapper(
                    ui.MainWindowHandle);

                // Available system types (piping) + pipe counters per type.
                List<TextHelpers.ModelSystemType> catalogo = LoadPipingSystems(doc);
                Dictionary<long, int> contagem = PipingSystemTools.CountElementsPerSystemType(doc);
                List<ChangeReport.ChangeItem>? itensUi = ChangeReport.BuildChanges(catalogo, contagem);
                PipingSystemTools.SyncRequest _esResult = ItemSelectionDialog.Show(esOwner, doc.Title, itensUi, catalogo.Count);

                // A null result or zero rows leaves the model untouched.
                if (_esResult == null || _esResult.Rows.Count == 0)
                    return Result.Cancelled;

                // Confirmation listing the chosen changes.
                if (!_esResult.MostrarVistaPrevia)
                {
                    MessageDialog _confirmar = new MessageDialog(Resources.Strings.CMv());
                    _confirmar.MainInstruction =
                        Resources.Strings.CMx() + _esResult.Rows.Count.ToString() +
                        Resources.Strings.CMY();
                    _confirmar.MainContent = string.Join(
                        Resources.Strings.Lz(),
                        _esResult.Rows.Take(25).Select(x =>
                            x.Status + Resources.Strings.eg() + x.DisplayName() +
                            (x.Details.Count > 0
                                ? Resources.Strings.eF() + string.Join(Resources.Strings.KG(), x.Details) + Resources.Strings.dt()
                                : Resources.Strings.q()))) +
                        (_esResult.Rows.Count > 25 ? Resources.Strings.CMy() : Resources.Strings.q()) +
                        Resources.Strings.CMZ() + doc.Title + Resources.Strings.CMz();
                    _confirmar.CommonButtons = TaskDialogCommonButtons.Yes |
                        TaskDialogCommonButtons.No;
                    // No is the default, so pressing Enter does not apply the changes.
                    _confirmar.DefaultButton = TaskDialogResult.No;
                    if (_confirmar.Show() != TaskDialogResult.Yes)
                        return Result.Cancelled;
                }

                // The model is changed only past this point, after the user has chosen and
                // confirmed.
                PipingSystemTools.RunSync(ui, doc, _esResult, esOwner);
                MessageDialog.ShowMessage(Resources.Strings.CMv(),
                    _esResult.MostrarVistaPrevia
                        ? Resources.Strings.Cma()
                        : Resources.Strings.CmA());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The exception text goes through RemoveExcludedWords before Revit shows it as the
                // failure message.
                sMessage = FamilyCleaner.RemoveExcludedWords(ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// COLOUR serialization — red, green and blue joined by a separator;
        /// only when the colour is valid.
        /// </summary>
        internal static string FormatColor(Color color)
        {
            try
            {
                // A null or invalid colour gives the empty string. A valid red of 255, 0, 0 gives
                // "255", separator, "0", separator, "0".
                return color != null && color.IsValid
                    ? color.Red.ToString() + Resources.Strings.LY() + color.Green.ToString() + Resources.Strings.LY() + color.Blue.ToString()
                    : Resources.Strings.q();
            }
            catch { return Resources.Strings.q(); }
        }

        /// <summary>
        /// Writable text parameter (type comments) of the element.
        /// null when it does not exist or is not editable.
        /// </summary>
        internal static Parameter GetEditableStringParameter(Element element)
        {
            try
            {
                Parameter? commentParam = element.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
                // The parameter is returned only when it exists, is writable and stores text.
                // Otherwise the result is null.
                return commentParam != null && !commentParam.IsReadOnly &&
                    commentParam.StorageType == StorageType.String ? commentParam : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Counts the model's pipes per system TYPE. A single pass over the
        /// pipes — O(pipes), not O(pipes × catalogue).
        /// </summary>
        private static Dictionary<long, int> CountPipesPerSystemType(Document doc)
        {
            Dictionary<long, int> result = new Dictionary<long, int>();
            // Only instances are collected, so pipe types never add to the counts.
            foreach (Element pipe in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType())
            {
                try
                {
                    Parameter? systemParam = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                    if (systemParam == null) continue;
                    // A pipe with no system assigned yields the invalid id (-1). It is counted
                    // under a key that no system type matches.
                    long typeId = systemParam.AsElementId().Value;
                    // When the key is absent, count stays 0, so the first pipe of a type stores 1.
                    result.TryGetValue(typeId, out int count);
                    result[typeId] = count + 1;
                }
                catch { /* pipe without system parameter */ }
            }
            return result;
        }

        /// <summary>
        /// Reads all PIPING system TYPES of the project with their
        /// abbreviation, classification, comments, line colour and pipe count.
        /// </summary>
        internal static List<TextHelpers.ModelSystemType> LoadPipingSystems(Document doc)
        {
            List<TextHelpers.ModelSystemType> result = new List<TextHelpers.ModelSystemType>();

            Dictionary<long, int> contagem = CountPipesPerSystemType(doc);

            foreach (PipingSystemType systemType in new FilteredElementCollector(doc)
                .OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>())
            {
                TextHelpers.ModelSystemType entry = new TextHelpers.ModelSystemType();
                // A type whose name cannot be read is left out entirely. Every later field is
                // optional and keeps its default if reading it fails.
                try
                {
                    entry.Name = systemType.Name ?? Resources.Strings.q();
                }
                catch { continue; }

                entry.Id = systemType.Id.Value;
                try { entry.Abbreviation = systemType.Abbreviation ?? Resources.Strings.q(); } catch { }
                try { entry.Classification = systemType.SystemClassification.ToString(); } catch { }
                Parameter? commentParam = GetEditableStringParameter(systemType);
                // Null means no editable comment parameter exists. An empty string means the
                // parameter exists but holds no value.
                entry.Description = commentParam != null ? (commentParam.AsString() ?? Resources.Strings.q()) : null;
                try { entry.Color = FormatColor(systemType.LineColor); } catch { }

                // Types with no pipes get 0.
                contagem.TryGetValue(entry.Id, out int pipeCount);
                entry.UseCount = pipeCount;
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Folder where the outputs go: a subfolder of the existing reports
        /// folder (created if missing). Otherwise the default reports folder
        /// is used and the reason is returned in the warning.
        /// </summary>
        internal static string GetOrCreateExportFolder(out string warning)
        {
            // The warning stays null only when the reports subfolder is used.
            warning = null;
            try
            {
                string? localD = ReportPaths.FindExistingReportsFolder();
                if (localD != null)
                {
                    string cat = Path.Combine(localD, Resources.Strings.Vc());
                    // This does nothing if the folder already exists.
                    Directory.CreateDirectory(cat);
                    return cat;
                }
                // No existing reports folder was found, so the default folder is used instead.
                warning = Resources.Strings.CmB();
            }
            catch (Exception e)
            {
                // Any failure above also falls back to the default folder, with the exception text
                // kept in the warning.
                warning = Resources.Strings.Cmb() + e.Message + Resources.Strings.dt();
            }

            string? localR = ReportPaths.DefaultReportsFolder();
            // Exceptions from this fallback are not caught here and reach the caller.
            Directory.CreateDirectory(localR);
            return localR;
        }

        /// <summary>IWin32Window wrapper around Revit's MainWindowHandle (WinForms owner of the modal dialog).</summary>
        private sealed class WindowHandleWrapper : System.Windows.Forms.IWin32Window
        {
            private readonly nint handle;
            public WindowHandleWrapper(nint windowHandle) { handle = windowHandle; }
            public nint Handle => handle;
        }
    }
}
