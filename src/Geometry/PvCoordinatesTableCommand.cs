/*
 * Writes a table of coordinates through PvCoordinateExporter, using a target parameter and column
 * mappings that the user picks in PrefixSettingsForm. The previous run's choices are read from
 * PrefixSettingsStore to prefill the dialog, with defaults where they are missing. The new choices
 * are saved before generation starts. BuildReport then runs in its own Transaction, and the record
 * count or the error message is shown.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Calculator;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// Comando "PV Coordenadas": lê as opções da janela e monta a tabela de coordenadas.
    /// Escrita em transação manual dedicada.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PvCoordinatesTableCommand : IExternalCommand
    {
        private const string CommandTitle = "ALVARIX HIDRÁULICO — Tabela PV Coordenadas";

        internal PvCoordinatesTableCommand()
        {
            // The license check runs when the command object is constructed, before Execute can be
            // reached.
            LicenseScope.RequireActiveScope();
        }

        public Result Execute(ExternalCommandData premise, ref string result, ElementSet elements)
        {
            UIDocument uiDoc = premise.Application.ActiveUIDocument;
            // With no active document the command cancels after a message, and family documents
            // are rejected the same way below.
            if (uiDoc == null || uiDoc.Document == null)
            {
                MessageDialog.ShowMessage(Resources.Strings.Ww(), Resources.Strings.Cqc());
                return Result.Cancelled;
            }

            Document document = uiDoc.Document;

            if (document.IsFamilyDocument)
            {
                MessageDialog.ShowMessage(Resources.Strings.Ww(), Resources.Strings.CmH());
                return Result.Cancelled;
            }

            // Opções da última execução.
            string savedPrefix;
            bool savedTypeMode;
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> savedEntries;
            // Any value that was never saved can come back null. The dialog constructor below
            // substitutes the prefix label and the default column mappings.
            PrefixSettingsStore.Load(out savedPrefix, out savedTypeMode, out savedEntries);

            string prefix;
            bool typeMode;
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> entries;
            // The parameter list offered in the dialog is read from the current document on every
            // run.
            using (PrefixSettingsForm dialogo = new PrefixSettingsForm(PrefixSettingsForm.GetParameterNames(document),
                savedPrefix ?? PrefixSettingsForm.GetPrefixLabel(),
                savedTypeMode, savedEntries ?? PvCoordinateExporter.DefaultColumnMappings()))
            {
                System.Windows.Forms.DialogResult dialogResult;
                // The dialog is first shown owned by the Revit main window. If that throws, it is
                // shown again with no owner.
                try { dialogResult = dialogo.ShowDialog(new Win32WindowWrapper(premise.Application.MainWindowHandle)); }
                catch { dialogResult = dialogo.ShowDialog(); }
                if (dialogResult != System.Windows.Forms.DialogResult.OK)
                {
                    return Result.Cancelled;
                }

                prefix = dialogo.GetPrefix();
                typeMode = dialogo.IsTypeMode();
                // If the dialog returns null entries, the exporter and the saved settings both
                // receive the default mappings instead.
                entries = dialogo.GetEntries() ?? PvCoordinateExporter.DefaultColumnMappings();
            }

            // As opções são gravadas assim que a janela fecha com OK, antes de tentar gerar a
            // tabela.
            PrefixSettingsStore.Save(prefix, typeMode, entries);

            try
            {
                // The chosen prefix becomes the parameter name written to, and typeMode becomes
                // UseActiveViewOnly.
                PvCoordinateExporter coordenador = new PvCoordinateExporter(document)
                {
                    TargetParamName = prefix,
                    UseActiveViewOnly = typeMode,
                    ColumnMappings = entries
                };
                using (Transaction trans = new Transaction(document, Resources.Strings.CqD()))
                {
                    trans.Start();
                    // If BuildReport throws, Commit is skipped and the using block disposes the
                    // transaction uncommitted. The outer catch then reports the error.
                    coordenador.BuildReport();
                    trans.Commit();
                }

                // RecordCount is read after the commit and shown together with the target
                // parameter name.
                MessageDialog.ShowMessage(Resources.Strings.Ww(),
                    Resources.Strings.vq() + coordenador.RecordCount.ToString() + Resources.Strings.Cqd()
                    + prefix + Resources.Strings.CqE());
                return Result.Succeeded;
            }
            catch (System.Exception e)
            {
                result = e.Message;
                // The message goes into result, and the dialog appends the exporter's version
                // string.
                MessageDialog.ShowMessage(Resources.Strings.Ww(), Resources.Strings.Cqe() + e.Message
                    + Resources.Strings.Br() + PvCoordinateExporter.GetVersion());
                return Result.Failed;
            }
        }
    }
}
