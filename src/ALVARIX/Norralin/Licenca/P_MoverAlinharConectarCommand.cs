/*
 * Exposes the move-and-connect command through ComandoProtegido, which receives a new
 * Hydraulic.Base.MoveAndConnectCommand from each CreateCommand call.
 */
using Hydraulics;
using Catalog;
using Calculator;
using Autodesk.Revit.Attributes;

namespace ALVARIX.Norralin.Licenca;

[Transaction(TransactionMode.Manual)]
public sealed class P_MoverAlinharConectarCommand : ComandoProtegido
{
    private protected override Autodesk.Revit.UI.IExternalCommand CreateCommand()
    {
        return new Hydraulic.Base.MoveAndConnectCommand();
    }
}
