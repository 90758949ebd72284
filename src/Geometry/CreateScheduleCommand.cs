using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// External command behind the 'Checklist' button: creates or updates the hydraulic checklist
    /// key schedule of the project in one transaction, then opens it and shows the summary.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class CreateScheduleCommand : ExternalCommandBase
    {
        protected override string GetCommandName() => ChecklistBuilder.Title;

        protected override Result ExecuteCore(UIDocument uiDocument, Document document)
        {
            ChecklistBuilder.ChecklistResult result = null;
            if (!TryRunInTransaction(document, () => result = new ChecklistBuilder(document).Build(), out string error))
            {
                MessageDialog.ShowMessage(ChecklistBuilder.Title, FamilyCleaner.RemoveExcludedWords(error));
                return Result.Failed;
            }
            // The schedule is opened so the list just written is in front of the user.
            if (document.GetElement(result.ScheduleId) is View schedule)
                uiDocument.ActiveView = schedule;
            MessageDialog.ShowMessage(ChecklistBuilder.Title, result.Summary);
            return Result.Succeeded;
        }
    }
}
