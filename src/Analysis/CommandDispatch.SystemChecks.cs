/*
 * Implements three batch edit commands for pipes, plus two small helpers. Each command reads the
 * selected element ids and a value from ctx, then filters the elements into a work list while
 * collecting a text reason for each skipped id. It shows that list in a report dialog and applies
 * the change inside a transaction group through a method on a helper object. That object carries
 * the work list, counters and error list into the method. Afterwards the command logs the outcome
 * and returns a dictionary of counts, truncated per-item records, errors and skip reasons, and it
 * throws AssistantException when no element qualifies.
 */
using System;
# nullable enable
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Plumbing;
using Strings = Resources.Strings;

namespace Analysis
{
internal static partial class CommandDispatch
{
// ── Ejecución ─────────────────────────────────────────────────────────────

private static object CheckPipeSizes(
    UIDocument uidoc, Document doc,
    Dictionary<string, object> ctx, RevitDispatcher.DispatchContext context)
{
    // The setter carries state into ApplyDiameters, so its pipes list, appliedCount and errors
    // must be filled or reset before RunInTransactionGroup invokes it.
    var setter = new PipeDiameterSetter();
    ValidateKeys(ctx, new[] { Strings.Cxa(), Strings.CxB() });
    EnsureEditableDocument(doc);

    var ids = GetSelectedElementIds(uidoc, ctx);
    // The target diameter in millimetres is accepted only between 5 and 2000, and no default is
    // supplied.
    double targetMm = ReadRangedNumber(ctx, Strings.CxB(), default(double?), 5, 2000);

    setter.pipes = new List<(Pipe, double, double)>();
    var skipped = new List<string>();
    foreach (long id in ids)
    {
        if (!(doc.GetElement(new ElementId(id)) is Pipe pipe))
        {
            skipped.Add(Strings.sk() + id + Strings.CYK());
            continue;
        }
        PipeSegment? segment = null;
        // Reading PipeSegment can throw, and an exception is treated like a missing segment, so
        // that pipe is skipped and the rest of the batch continues.
        try
        {
            segment = pipe.PipeSegment;
        }
        catch
        {
        }
        if (segment == null)
        {
            skipped.Add(Strings.sk() + id + Strings.CYk());
            continue;
        }
        // Picks the segment size closest to the target from the values
        // DelegateCache.Instance.NominalDiameterInches yields for each available size. When none
        // can be chosen, reason explains why and is appended to the skip entry.
        double? nearest = Helpers.FindNearestValue(
            targetMm,
            segment.GetSizes().Select(DelegateCache.Instance.NominalDiameterInches),
            out string reason);
        if (!nearest.HasValue)
        {
            skipped.Add(Strings.sk() + id + Strings.eg() + reason);
            continue;
        }
        double currentMm = GetPipeDiameterMm(pipe);
        // A pipe already within 0.05 of the chosen size is skipped. For example, a current 50.02
        // and a nearest 50.0 differ by 0.02, so nothing is written.
        if (Math.Abs(currentMm - nearest.Value) <= 0.05)
        {
            skipped.Add(Strings.sk() + id + Strings.CYL() + FormatNumber(currentMm, Strings.Kq()) + Strings.F());
            continue;
        }
        setter.pipes.Add((pipe, currentMm, nearest.Value));
    }

    if (setter.pipes.Count == 0)
    {
        // Only the first ten skip reasons are joined into the message.
        throw new AssistantException(Strings.CYl() + string.Join(Strings.es(), skipped.Take(10)));
    }

    // The dialog is shown before the transaction group runs, so it lists planned changes rather
    // than results.
    var summary = setter.pipes.Select(DelegateCache.Instance.DescribeBoolRow).ToList();
    ShowReportDialog(
        Strings.CYM() + setter.pipes.Count + Strings.CYm(),
        Strings.CYN(),
        summary, skipped, context);

    setter.appliedCount = 0;
    setter.errors = new List<string>();
    RunInTransactionGroup(doc, Strings.BzX(), setter.ApplyDiameters);

    LogError(Strings.CXZ(), setter.appliedCount,
        Strings.BHe() + FormatNumber(targetMm, Strings.Kq()) + Strings.fa() +
        string.Join(Strings.LY(), setter.pipes.Take(30).Select(DelegateCache.Instance.CategoryItemName)));

    // appliedCount is the value left by ApplyDiameters. Pipe rows are capped at 100, and errors
    // and skips at 30 each.
    return ToDictionary(new object[] {
        Strings.CRd(), setter.appliedCount + Strings.CYn(),
        Strings.CYO(), setter.appliedCount,
        Strings.CYo(), setter.pipes.Take(100).Select(DelegateCache.Instance.DescribeOptionalRow).ToArray(),
        Strings.CYj(), setter.errors.Take(30).ToArray(),
        Strings.BHb(), skipped.Take(30).ToArray()
    });
}

private static object CheckPipingSystems(
    UIDocument uidoc, Document doc,
    Dictionary<string, object> ctx, RevitDispatcher.DispatchContext context)
{
    // The assigner carries systemName, the resolved systemType, the curves work list,
    // assignedCount and errors into AssignSystems and the describe callbacks.
    var assigner = new PipingSystemAssigner();
    ValidateKeys(ctx, new[] { Strings.Cxa(), Strings.Cxd() });
    EnsureEditableDocument(doc);

    var ids = GetSelectedElementIds(uidoc, ctx);
    // The system name is required, and a missing value throws before any type or element is read.
    assigner.systemName = ReadOptionalString2(ctx, Strings.Cxd())
                          ?? throw new AssistantException(Strings.CYP());

    List<PipingSystemType> allTypes = new FilteredElementCollector(doc)
        .OfClass(typeof(PipingSystemType))
        .Cast<PipingSystemType>()
        .ToList();
    // MatchesSystemName is tried first, and ContainsSystemName is used only when it finds nothing,
    // so a match found by the first test is preferred over partial ones.
    List<PipingSystemType> matches = allTypes.Where(assigner.MatchesSystemName).ToList();
    if (matches.Count == 0)
    {
        matches = allTypes.Where(assigner.ContainsSystemName).ToList();
    }
    // Exactly one type must remain. Zero or several matches both throw, with up to 60 existing
    // types listed in the message.
    if (matches.Count != 1)
    {
        throw new AssistantException(
            (matches.Count == 0
                ? Strings.CYQ() + assigner.systemName + Strings.CYq()
                : Strings.RB() + assigner.systemName + Strings.CYp())
            + Strings.CYR()
            + string.Join(Strings.dr(), allTypes.Select(DelegateCache.Instance.DescribePipingSystemType).Take(60))
            + Strings.F());
    }
    assigner.systemType = matches[0];

    assigner.curves = new List<(MEPCurve, string)>();
    var skipped = new List<string>();
    foreach (long id in ids)
    {
        Element element = doc.GetElement(new ElementId(id));
        // Only Pipe and FlexPipe are accepted. An id that resolves to no element gets a different
        // skip text from an element of another category.
        if (!(element is Pipe) && !(element is FlexPipe))
        {
            skipped.Add(Strings.sk() + id + Strings.eg()
                + (element == null ? Strings.CYS() : GetCategoryName(element) + Strings.CYr())
                + Strings.CYs());
            continue;
        }
        var curve = (MEPCurve)element;
        Parameter? systemParam = curve.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
        // A missing parameter yields InvalidElementId here, and the null check in the second
        // branch then skips that element.
        ElementId currentTypeId = systemParam?.AsElementId() ?? ElementId.InvalidElementId;
        // Branch order matters: an element already on the target type is reported as such even if
        // its parameter is read-only.
        if (currentTypeId == assigner.systemType.Id)
        {
            skipped.Add(Strings.sk() + id + Strings.CYT() + assigner.systemType.Name + Strings.F());
        }
        else if (systemParam == null || systemParam.IsReadOnly)
        {
            skipped.Add(Strings.sk() + id + Strings.CYt());
        }
        else
        {
            // The current type's name is kept for the summary. Strings.BoP() is used when the
            // current id does not resolve to a PipingSystemType.
            assigner.curves.Add((curve, (doc.GetElement(currentTypeId) as PipingSystemType)?.Name ?? Strings.BoP()));
        }
    }

    if (assigner.curves.Count == 0)
    {
        throw new AssistantException(Strings.CYl() + string.Join(Strings.es(), skipped.Take(10)));
    }

    var summary = assigner.curves.Select(assigner.DescribeCurve).ToList();
    ShowReportDialog(
        Strings.CYU() + assigner.curves.Count + Strings.CYu() + FormatInlineValue(assigner.systemType.Name) + Strings.CYV(),
        Strings.CYv() + assigner.systemType.SystemClassification.ToString() + Strings.CYW(),
        summary, skipped, context);

    assigner.assignedCount = 0;
    assigner.errors = new List<string>();
    // AssignSystems reads curves and systemType and fills assignedCount and errors, so all four
    // are set before this call.
    RunInTransactionGroup(doc, Strings.CYw(), assigner.AssignSystems);

    LogError(Strings.CxC(), assigner.assignedCount,
        assigner.systemType.Name + Strings.fa() +
        string.Join(Strings.LY(), assigner.curves.Take(30).Select(DelegateCache.Instance.DescribeBoolRow)));

    return ToDictionary(new object[] {
        Strings.CRd(), assigner.assignedCount + Strings.CYX() + assigner.systemType.Name + Strings.CYx(),
        Strings.CYO(), assigner.assignedCount,
        Strings.CYY(), assigner.systemType.Name,
        Strings.CYy(), assigner.systemType.SystemClassification.ToString(),
        Strings.CYo(), assigner.curves.Take(100).Select(assigner.BuildCurveInfo).ToArray(),
        Strings.CYj(), assigner.errors.Take(30).ToArray(),
        Strings.BHb(), skipped.Take(30).ToArray()
    });
}

/// <summary>
/// Counts connectors whose IsConnected is true. A connector whose check throws is left out instead
/// of failing the call, so the result never exceeds the real number of connections.
/// </summary>
private static int CountConnectedConnectors(Element element)
{
    int connected = 0;
    foreach (Connector connector in EnumerateConnectors(element))
    {
        try
        {
            if (connector.IsConnected)
            {
                connected++;
            }
        }
        catch
        {
        }
    }
    return connected;
}

private static object CheckPipeSlopes(
    UIDocument uidoc, Document doc,
    Dictionary<string, object> ctx, RevitDispatcher.DispatchContext context)
{
    // The adjuster carries document, targetLength, pipes, appliedCount, errors and changedIds into
    // ApplyCurves and the describe callbacks.
    var adjuster = new PipeLengthAdjuster();
    adjuster.document = doc;
    ValidateKeys(ctx, new[] { Strings.Cxa(), Strings.CxG() });
    EnsureEditableDocument(adjuster.document);

    var ids = GetSelectedElementIds(uidoc, ctx);
    // The target is read in the range -1000 to 1000, and Helpers.ValidationMessage may reject it
    // further. A non-null message aborts before any pipe is examined.
    adjuster.targetLength = ReadRangedNumber(ctx, Strings.CxG(), default(double?), -1000, 1000);
    string? diamError = Helpers.ValidationMessage(adjuster.targetLength);

    if (diamError != null)
    {
        throw new AssistantException(diamError);
    }

    // Validar + calcular para cada Pipe
    adjuster.pipes = new List<(Pipe, Line, double, double, double)>();
    var skipped = new List<string>();
    foreach (long id in ids)
    {
        if (!(adjuster.document.GetElement(new ElementId(id)) is Pipe pipe))
        {
            skipped.Add(Strings.sk() + id + Strings.CYK());
            continue;
        }
        // Only pipes whose location is a straight Line are handled, and any other location is
        // skipped.
        if (!(pipe.Location is LocationCurve lc && lc.Curve is Line ln))
        {
            skipped.Add(Strings.sk() + id + Strings.CYZ());
            continue;
        }
        XYZ p0 = ln.GetEndPoint(0);
        XYZ p1 = ln.GetEndPoint(1);
        // The horizontal run in feet uses the XY distance only. For example, endpoints at (0,0)
        // and (3,4) give 5 whatever their Z values.
        double hFt = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
        // Runs shorter than 10 mm in plan are skipped before any slope is computed from them.
        if (hFt * MillimetersPerFoot < 10.0)
        {
            skipped.Add(Strings.sk() + id + Strings.CYz());
            continue;
        }

        double actualPct = Helpers.PercentError(p1.Z - p0.Z, hFt);
        // The higher end stays fixed and only the lower end moves. When both Z values are equal,
        // p0 counts as the higher end.
        bool p0Alto = p0.Z >= p1.Z;
        XYZ pAlto = p0Alto ? p0 : p1;
        XYZ pBajo = p0Alto ? p1 : p0;
        // The new Z for the lower end comes from the fixed high Z, the horizontal run and
        // targetLength, while its X and Y are kept.
        double nuevoZbajo = Helpers.ComputeResidual(pAlto.Z, hFt, adjuster.targetLength);
        XYZ pBajoNuevo = new XYZ(pBajo.X, pBajo.Y, nuevoZbajo);

        // A pipe whose current value is within 0.005 of the target is skipped.
        if (Math.Abs(actualPct - adjuster.targetLength) < 0.005)
        {
            skipped.Add(Strings.sk() + id + Strings.CyA() + FormatNumber(adjuster.targetLength, Strings.Kq()) + Strings.er());
            continue;
        }

        double diameterMm = GetPipeDiameterMm(pipe);
        string? toleranceWarning = Helpers.ToleranceMessage(diameterMm, adjuster.targetLength);
        // A tolerance warning is recorded in skipped but does not skip the pipe, which is still
        // added below.
        if (toleranceWarning != null)
        {
            skipped.Add(Strings.sk() + id + Strings.es() + toleranceWarning + Strings.F());
        }
        // Endpoint order follows the original line, so direction is preserved. With p0.Z = 3 and
        // p1.Z = 2, the new line runs from p0 to the moved p1; otherwise it runs from the moved p0
        // to p1.
        Line nuevaCurva = p0Alto
            ? Line.CreateBound(pAlto, pBajoNuevo)
            : Line.CreateBound(pBajoNuevo, pAlto);
        // The last tuple value is the vertical shift of the lower end in millimetres, which is
        // negative when that end moves down.
        adjuster.pipes.Add((pipe, nuevaCurva, actualPct, diameterMm, (nuevoZbajo - pBajo.Z) * MillimetersPerFoot));
    }

    if (adjuster.pipes.Count == 0)
    {
        throw new AssistantException(Strings.CYl() + string.Join(Strings.es(), skipped.Take(10)));
    }

    // If any pipe matches IsNotHvacPipe, one general notice is appended to skipped, and no pipe is
    // removed.
    if (adjuster.pipes.Any(adjuster.IsNotHvacPipe))
    {
        skipped.Add(Strings.Cya());
    }

    var summary = adjuster.pipes.Select(adjuster.DescribePipe).ToList();
    ShowReportDialog(
        Strings.CyB() + FormatNumber(adjuster.targetLength, Strings.Kq()) + Strings.Cyb() + adjuster.pipes.Count + Strings.CYm(),
        Strings.CyC(),
        summary, skipped, context);

    adjuster.appliedCount = 0;
    adjuster.errors = new List<string>();
    // ApplyCurves fills changedIds, and those ids appear in the log and the summary text only when
    // the list is non-empty.
    adjuster.changedIds = new List<long>();
    RunInTransactionGroup(adjuster.document, Strings.Cyc(), adjuster.ApplyCurves);

    LogError(Strings.Cxe(), adjuster.appliedCount,
        FormatNumber(adjuster.targetLength, Strings.Kq()) + Strings.CyD() +
        string.Join(Strings.LY(), adjuster.pipes.Take(30).Select(DelegateCache.Instance.DescribeOptionalRow)) +
        (adjuster.changedIds.Count > 0
            ? Strings.Cyd() + string.Join(Strings.LY(), adjuster.changedIds)
            : Strings.q()));

    // Skip reasons are capped at 40 here, while errors are capped at 30 and pipe records and
    // changed ids at 100.
    return ToDictionary(new object[] {
        Strings.CRd(), adjuster.appliedCount + Strings.CyE() + FormatNumber(adjuster.targetLength, Strings.Kq()) + Strings.Cye()
            + (adjuster.changedIds.Count > 0
                ? Strings.CyF() + adjuster.changedIds.Count + Strings.Cyf()
                : Strings.q()),
        Strings.CYO(), adjuster.appliedCount,
        Strings.CyG(), adjuster.targetLength,
        Strings.CYo(), adjuster.pipes.Take(100).Select(adjuster.BuildPipeRecord).ToArray(),
        Strings.Cyg(), adjuster.changedIds.Take(100).ToArray(),
        Strings.CYj(), adjuster.errors.Take(30).ToArray(),
        Strings.CyH(), skipped.Take(40).ToArray()
    });
}

/// <summary>
/// Returns Strings.BAx() when the parameter has no value or its string is null. Otherwise it
/// returns the string value for string storage, or the formatted value string, falling back to the
/// raw integer or double in invariant culture when no formatted text exists. Any exception returns
/// Strings.Ke().
/// </summary>
private static string GetParameterText(Parameter parameter)
{
    try
    {
        if (!parameter.HasValue)
        {
            return Strings.BAx();
        }
        if (parameter.StorageType == StorageType.String)
        {
            return parameter.AsString() ?? Strings.BAx();
        }
        string text = parameter.AsValueString();
        if (text == null)
        {
            if (parameter.StorageType != StorageType.Integer)
            {
                text = parameter.AsDouble().ToString(InvariantCulture);
            }
            else
            {
                text = parameter.AsInteger().ToString(InvariantCulture);
            }
        }
        return text;
    }
    catch
    {
        return Strings.Ke();
    }
}
}
}
