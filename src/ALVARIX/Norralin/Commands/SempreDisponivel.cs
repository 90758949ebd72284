/*
 * Marks a Revit command as available at all times, whatever the application state or selected
 * categories.
 */
using System.Windows.Forms;

namespace ALVARIX.Norralin.Commands;

/// <summary>Botão do addin: fica sempre disponível.</summary>
public class SempreDisponivel : Autodesk.Revit.UI.IExternalCommandAvailability
{
    public bool IsCommandAvailable(Autodesk.Revit.UI.UIApplication d, Autodesk.Revit.DB.CategorySet e)
    {
        return true;
    }
}
