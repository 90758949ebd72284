/*
 * Exposes the connect-only command through ComandoProtegido, which receives a new
 * Hydraulic.Base.ConnectOnlyCommand from each CreateCommand call.
 */
using Hydraulics;
using Catalog;
using Calculator;
using Autodesk.Revit.Attributes;

namespace ALVARIX.Norralin.Licenca;

[Transaction(TransactionMode.Manual)]
public sealed class P_MoverConectarCommand : ComandoProtegido
{
    private protected override Autodesk.Revit.UI.IExternalCommand CreateCommand()
    {
        return new Hydraulic.Base.ConnectOnlyCommand();
    }
}
