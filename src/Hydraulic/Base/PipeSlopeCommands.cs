/*
 * Two ribbon commands built on PipeSlopeCommand, each with its own resource name, that override
 * one of its hooks to answer true: DefaultCommand for PicksElements and AlternateCommand for
 * SkipsDialog.
 */
namespace Hydraulic.Base;

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
[Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
public class DefaultCommand : AlvarixHydraulic.Pressure.PipeSlopeCommand
{
    /// <summary>
    /// Answers true for the base class's PicksElements hook.
    /// </summary>
    protected override bool PicksElements()
    {
        return true;
    }

    protected override string GetCommandName()
    {
        return Resources.Strings.cPK();
    }
}

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
[Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
public class AlternateCommand : AlvarixHydraulic.Pressure.PipeSlopeCommand
{
    /// <summary>
    /// Answers true for the base class's SkipsDialog hook.
    /// </summary>
    protected override bool SkipsDialog()
    {
        return true;
    }

    protected override string GetCommandName()
    {
        return Resources.Strings.cTB();
    }
}
