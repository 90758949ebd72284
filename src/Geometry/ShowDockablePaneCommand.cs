/*
 * Shows the dockable pane whose id is FamilyBrowserPage.PaneId. The command is declared ReadOnly,
 * and its constructor requires an active license scope.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Calculator;

namespace Geometry
{
    [Transaction(TransactionMode.ReadOnly)]
    internal class ShowDockablePaneCommand : IExternalCommand
    {
        internal ShowDockablePaneCommand()
        {
            LicenseScope.RequireActiveScope();
        }

        public Result Execute(ExternalCommandData cmdData, ref string msg, ElementSet elements)
        {
            try
            {
                global::Autodesk.Revit.UI.DockablePaneId id = global::Catalog.FamilyBrowserPage.PaneId;
                var panel = cmdData.Application.GetDockablePane(id);
                // A null pane is skipped and the command still returns Succeeded. An exception
                // only sets msg and returns Failed, without showing a dialog.
                panel?.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return Result.Failed;
            }
        }
    }
}
