/*
 * Writes one parameter value across chosen elements, groups pipes and point-placed family
 * instances by position, routes command names to handlers, selects a single element in the active
 * view, and builds command-definition dictionaries. SetParameterValues checks every input first
 * and turns each usable element into a deferred set action. It then shows a preview dialog and
 * runs all the actions in one transaction group, counting successes and collecting per-element
 * errors. Results come back as string-keyed dictionaries built by ToDictionary from alternating
 * key and value arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace Analysis
{
internal static partial class CommandDispatch
{
/// <summary>
/// Nothing is written until every element has been checked and converted. Any single parameter that
/// fails validation aborts the whole call before the model changes.
/// </summary>
private static object SetParameterValues(UIDocument uiDocument, Document document, Dictionary<string, object> arguments, RevitDispatcher.DispatchContext context)
{
// Passes the three argument keys this handler reads: the element ids, the parameter name and the
// value.
ValidateKeys(arguments, new string[] { Resources.Strings.Cxa(), Resources.Strings.BgS(), Resources.Strings.CxJ() });
EnsureEditableDocument(document);
List<long> ids = GetSelectedElementIds(uiDocument, arguments);
// The parameter name is required, and a missing name throws at once.
string parameterName = ReadOptionalString2(arguments, Resources.Strings.BgS()) ?? throw new AssistantException(Resources.Strings.Cyh());
// An explicit null value is rejected the same way as an absent key.
if (!arguments.ContainsKey(Resources.Strings.CxJ()) || arguments[Resources.Strings.CxJ()] == null)
{
throw new AssistantException(Resources.Strings.CyI());
}
object value = arguments[Resources.Strings.CxJ()];
string textValue = value as string;
// Only string values are length-checked (500 characters at most). Numbers and booleans pass
// through here.
if (textValue != null && textValue.Length > 500)
{
throw new AssistantException(Resources.Strings.Cyi());
}
// This first check uses the bare name with no definition details, so a bad name fails before any
// element is read.
string nameError = Helpers.ValidateName(parameterName, null, null, false, null, false);
if (nameError != null)
{
throw new AssistantException(nameError);
}
// Each entry holds the element, its parameter, a preview label, a deferred Apply closure and the
// text shown for the value.
List<(Element Element, Parameter Parameter, string Label, Action Apply, string Display)> operations = new List<(Element Element, Parameter Parameter, string Label, Action Apply, string Display)>();
List<string> skipped = new List<string>();
foreach (long id in ids)
{
Element element = document.GetElement(new ElementId(id));
// Missing ids and type elements are recorded as skipped instead of failing the call.
if (element == null || element is ElementType)
{
skipped.Add(Resources.Strings.sk() + id.ToString() + Resources.Strings.CyJ());
}
else
{
Parameter parameter = element.LookupParameter(parameterName);
bool isTypeParameter = false;
if (parameter == null)
{
// When the instance lacks the parameter but its type has it, only the isTypeParameter flag is set
// and parameter stays null. The flag is handed to the second ValidateName call.
if (document.GetElement(element.GetTypeId())?.LookupParameter(parameterName) != null)
{
isTypeParameter = true;
}
else
{
skipped.Add(Resources.Strings.sk() + id.ToString() + Resources.Strings.Cyj() + parameterName + Resources.Strings.CyK());
continue;
}
}
string builtInName = null;
string sharedGuid = null;
string storageName = parameter?.StorageType.ToString();
// The built-in and shared-GUID lookups are best-effort: an exception leaves the value null.
try
{
if (parameter?.Definition is InternalDefinition definition && definition.BuiltInParameter != BuiltInParameter.INVALID)
{
builtInName = definition.BuiltInParameter.ToString();
}
}
catch
{
}
try
{
if (parameter != null && parameter.IsShared)
{
sharedGuid = parameter.GUID.ToString();
}
}
catch
{
}
// This second check sees the built-in id, shared GUID, read-only state, storage type and the
// type-parameter flag. A failure throws for the whole call rather than skipping the element.
string validationError = Helpers.ValidateName(parameterName, builtInName, sharedGuid, parameter != null && parameter.IsReadOnly, storageName, isTypeParameter);
if (validationError != null)
{
throw new AssistantException(validationError + Resources.Strings.Cyk());
}
Action apply;
string display;
switch (parameter.StorageType)
{
case StorageType.String:
{
// Doubles and decimals are formatted with the invariant culture, so 2.5 becomes "2.5" even under a
// comma-decimal culture. Other values go through Convert.ToString.
string text = Convert.ToString((value is double doubleValue) ? ((object)doubleValue.ToString(InvariantCulture)) : ((value is decimal decimalValue) ? ((object)decimalValue.ToString(InvariantCulture)) : value), InvariantCulture);
// Booleans are replaced by the two resource strings rather than the runtime's True/False text.
if (value is bool flag)
{
text = (flag ? Resources.Strings.JD() : Resources.Strings.Jc());
}
apply = () => parameter.Set(text);
display = text;
break;
}
case StorageType.Integer:
{
ForgeTypeId dataType = null;
try
{
dataType = parameter.Definition.GetDataType();
}
catch
{
}
int intValue;
// Yes/No parameters are stored as integers, so the value goes through ParseBooleanFlag, and an
// unparseable value throws.
if (dataType == SpecTypeId.Boolean.YesNo)
{
int? flagValue = Helpers.ParseBooleanFlag(value);
if (!flagValue.HasValue)
{
throw new AssistantException(Resources.Strings.RB() + parameterName + Resources.Strings.CyL());
}
intValue = flagValue.Value;
display = ((intValue == 1) ? Resources.Strings.JD() : Resources.Strings.Jc());
}
else
{
double? number = Helpers.ParseNumber(value);
// Only whole numbers whose absolute value is at most int.MaxValue pass. For example, 3.0 becomes
// 3, 3.5 is rejected, and -2147483648 is also rejected because its absolute value exceeds the
// bound.
if (!number.HasValue || number.Value != Math.Floor(number.Value) || Math.Abs(number.Value) > 2147483647.0)
{
throw new AssistantException(Resources.Strings.RB() + parameterName + Resources.Strings.Cyl());
}
intValue = (int)number.Value;
display = intValue.ToString(InvariantCulture);
}
apply = () => parameter.Set(intValue);
break;
}
case StorageType.Double:
{
double? number = Helpers.ParseNumber(value);
if (!number.HasValue)
{
throw new AssistantException(Resources.Strings.RB() + parameterName + Resources.Strings.CyM());
}
ForgeTypeId dataType = null;
try
{
dataType = parameter.Definition.GetDataType();
}
catch
{
}
double internalValue = number.Value;
string unitText = Resources.Strings.q();
if (dataType != null && UnitUtils.IsMeasurableSpec(dataType))
{
ForgeTypeId unitId = document.GetUnits().GetFormatOptions(dataType).GetUnitTypeId();
internalValue = UnitUtils.ConvertToInternalUnits(number.Value, unitId);
try
{
// The unit label is only a display suffix, and a failed lookup keeps the default suffix.
unitText = Resources.Strings.es() + LabelUtils.GetLabelForUnit(unitId);
}
catch
{
}
}
apply = () => parameter.Set(internalValue);
// The display shows the number as given, not the converted internal value.
display = number.Value.ToString(InvariantCulture) + unitText;
break;
}
default:
throw new AssistantException(Resources.Strings.RB() + parameterName + Resources.Strings.Cym());
}
operations.Add((element, parameter, GetParameterText(parameter), apply, display));
}
}
// If no element qualifies, the call throws, quoting at most the first 10 skip reasons.
if (operations.Count == 0)
{
throw new AssistantException(Resources.Strings.CYl() + string.Join(Resources.Strings.es(), skipped.Take(10)));
}
List<string> preview = operations.Select(operation => operation.Label).ToList();
// The preview lists each operation's label together with the skipped entries before any write
// happens.
ShowReportDialog(Resources.Strings.CyN() + FormatInlineValue(parameterName) + Resources.Strings.Ckl() + operations.Count.ToString() + Resources.Strings.Cyn(), Resources.Strings.CyO(), preview, skipped, context);
int appliedCount = 0;
List<string> errors = new List<string>();
List<object> reportRows = new List<object>();
// All sets run inside one transaction group. Each set is wrapped on its own, so one failing
// element is logged and the rest still apply. appliedCount counts only successful sets.
RunInTransactionGroup(document, Resources.Strings.aMQ(), () =>
{
foreach (var operation in operations)
{
try
{
operation.Apply();
appliedCount++;
}
catch (Exception ex)
{
errors.Add(Resources.Strings.yG() + operation.Element.Id.Value.ToString() + Resources.Strings.BaX() + ex.Message);
}
}
});
// The log entry records the success count and at most the first 30 element ids.
LogError(Resources.Strings.CxH(), appliedCount, Resources.Strings.RB() + parameterName + Resources.Strings.Ckl() + string.Join(Resources.Strings.LY(), operations.Take(30).Select(operation => operation.Element.Id.Value)));
// The error and skip lists in the result are capped at 30 entries each.
return ToDictionary(Resources.Strings.CRd(), appliedCount.ToString() + Resources.Strings.Cyo(), Resources.Strings.CYO(), appliedCount, Resources.Strings.tR(), parameterName, Resources.Strings.CYo(), reportRows.ToArray(), Resources.Strings.CYj(), errors.Take(30).ToArray(), Resources.Strings.BHb(), skipped.Take(30).ToArray());
}

private static object CollectPipeFittingReport(UIDocument uiDocument, Document document, Dictionary<string, object> arguments, RevitDispatcher.DispatchContext context)
{
ElementInfoFormatter formatter = new ElementInfoFormatter();
formatter.document = document;
ValidateKeys(arguments, new string[] { Resources.Strings.CXy(), Resources.Strings.Cxl(), Resources.Strings.CXu() });
// Tolerance defaults to 5 within 1 to 50. It is handed to ClusterPoints along with coordinates
// already converted to millimetres.
double tolerance = ReadRangedNumber(arguments, Resources.Strings.CXy(), 5.0, 1.0, 50.0);
bool selectElements = ReadOptionalBool(arguments, Resources.Strings.Cxl(), false);
// The group limit defaults to 100 within 1 to 200.
int limit = (int)ReadOptionalLong(arguments, Resources.Strings.CXu(), 100L, 1L, 200L).GetValueOrDefault(100L);
List<Helpers.LineRecord> pipeRecords = new List<Helpers.LineRecord>();
foreach (Pipe pipe in new FilteredElementCollector(document).OfClass(typeof(Pipe)).Cast<Pipe>())
{
// Only pipes whose location is a straight line are considered, so curved pipe locations are
// ignored.
if (pipe.Location is LocationCurve locationCurve && locationCurve.Curve is Line line)
{
XYZ endPoint = line.GetEndPoint(0);
XYZ endPoint2 = line.GetEndPoint(1);
Helpers.LineRecord record = default(Helpers.LineRecord);
record.Id = pipe.Id.Value;
// The key joins the type id and the diameter rounded to whole millimetres. A type id of 12345 with
// a diameter of 49.6 gives "12345", the separator, then "50".
record.Key = pipe.GetTypeId().Value + Resources.Strings.RT() + Math.Round(GetPipeDiameterMm(pipe)).ToString();
record.PointX = endPoint.X * MillimetersPerFoot;
record.PointY = endPoint.Y * MillimetersPerFoot;
record.PointZ = endPoint.Z * MillimetersPerFoot;
// The Dir fields hold the second endpoint in millimetres, not a direction vector.
record.DirX = endPoint2.X * MillimetersPerFoot;
record.DirY = endPoint2.Y * MillimetersPerFoot;
record.DirZ = endPoint2.Z * MillimetersPerFoot;
pipeRecords.Add(record);
}
}
List<List<long>> pipeGroups = Helpers.ClusterPoints(pipeRecords, tolerance);
List<Helpers.LabeledPoint> fittingPoints = new List<Helpers.LabeledPoint>();
// The filter takes PrimaryCategories minus its first two entries, plus SecondaryCategories.
ElementMulticategoryFilter categoryFilter = new ElementMulticategoryFilter(PrimaryCategories.Skip(2).Concat(SecondaryCategories).ToList());
foreach (Element element in new FilteredElementCollector(document).WherePasses(categoryFilter).WhereElementIsNotElementType())
{
// Only family instances placed at a point are kept. Other elements in those categories are
// ignored.
if (!(element is FamilyInstance familyInstance) || !(familyInstance.Location is LocationPoint locationPoint))
{
continue;
}
Helpers.LabeledPoint point = default(Helpers.LabeledPoint);
point.Id = element.Id.Value;
// The label is the type id as invariant text, so instances of the same type share a label.
point.Label = familyInstance.GetTypeId().Value.ToString(CultureInfo.InvariantCulture);
point.X = locationPoint.Point.X * MillimetersPerFoot;
point.Y = locationPoint.Point.Y * MillimetersPerFoot;
point.Z = locationPoint.Point.Z * MillimetersPerFoot;
fittingPoints.Add(point);
}
List<List<long>> fittingGroups = Helpers.ClusterPoints(fittingPoints, tolerance);
// Pipe groups come first, then fitting groups. Because the limit applies to the combined list,
// pipe groups can push fitting groups out of the output.
List<(string, List<long>)> groups = pipeGroups.Select(group => (Resources.Strings.VT(), group)).Concat(fittingGroups.Select(group => (Resources.Strings.Pc(), group))).ToList();
object[] groupInfos = groups.Take(limit).Select(formatter.FormatGroup).ToArray();
// The truncation flag is true when more groups exist than were formatted.
Dictionary<string, object> result = ToDictionary(Resources.Strings.CyP(), pipeGroups.Count, Resources.Strings.Cyp(), fittingGroups.Count, Resources.Strings.CRC(), groupInfos.Length, Resources.Strings.CxY(), groups.Count > groupInfos.Length, Resources.Strings.BgZ(), groupInfos, Resources.Strings.CyQ(), tolerance, Resources.Strings.azh(), Resources.Strings.Cyq());
if (selectElements && groups.Count > 0)
{
// The ids to select are taken from the same limited groups, de-duplicated and capped at 500.
object[] selectedIds = groups.Take(limit).SelectMany(group => group.Item2).Distinct()
.Take(500)
.Select(id => (object)id)
.ToArray();
try
{
// Selection reuses HighlightElements with an argument dictionary built here. An AssistantException
// is stored in the result instead of failing the report, while other exceptions propagate.
result[Resources.Strings.CyR()] = HighlightElements(uiDocument, document, new Dictionary<string, object>
{
[Resources.Strings.Cxa()] = selectedIds,
[Resources.Strings.Cyr()] = Resources.Strings.aUa()
}, context);
}
catch (AssistantException ex)
{
result[Resources.Strings.CyR()] = Resources.Strings.CyS() + ex.Message;
}
}
return result;
}

public static bool IsAllowedName(string name)
{
// The cast makes the check use LINQ's Contains over the sequence.
return ((IEnumerable<string>)AllowedNames).Contains(name);
}

public static bool IsKnownParameter(string name)
{
return KnownParameterNames.Contains(name);
}

public static bool IsReadOnlyName(string name)
{
// Returns whether the name appears in KnownUnits.
return KnownUnits.Contains(name);
}

/// <summary>
/// One command goes to StandardsCatalog and another to ListFamilies. Three further names go to
/// RouteToolCall, and any other command throws with the command text appended.
/// </summary>
public static object DispatchCommand(string command, Dictionary<string, object> arguments)
{
if (!(command == Resources.Strings.Cys()))
{
if (command == Resources.Strings.CyT())
{
return ListFamilies(arguments);
}
if (command != Resources.Strings.CTS() && command != Resources.Strings.CTs() && command != Resources.Strings.CTT())
{
throw new AssistantException(Resources.Strings.Cqx() + command);
}
return RouteToolCall(command, arguments);
}
return StandardsCatalog.HandleQuery(arguments);
}

/// <summary>
/// A null return means this method has no handler for the command. Only one command name is
/// handled.
/// </summary>
public static object TryRunHandler(string command, Dictionary<string, object> arguments)
{
if (!(command == Resources.Strings.Cyt()))
{
return null;
}
return ResolveCacheEntry(arguments);
}

/// <summary>
/// Requires an active document, a positive id, and an existing element that is not a type and has a
/// category.
/// </summary>
public static string SelectElementInView(RevitDispatcher.DispatchContext context, long elementId)
{
UIDocument uIDocument = context.application.ActiveUIDocument;
Document document = uIDocument?.Document;
if (document == null)
{
throw new AssistantException(Resources.Strings.CyU());
}
if (elementId <= 0)
{
throw new AssistantException(Resources.Strings.Cyu());
}
Element element = document.GetElement(new ElementId(elementId));
if (element == null || element is ElementType || element.Category == null)
{
throw new AssistantException(Resources.Strings.aKW() + elementId.ToString() + Resources.Strings.CyV());
}
List<ElementId> list = new List<ElementId>
{
element.Id
};
// Selection is set before ShowElements. If zooming fails, the selection stays and the alternate
// message is returned instead of throwing.
uIDocument.Selection.SetElementIds(list);
try
{
uIDocument.ShowElements(list);
}
catch
{
return Resources.Strings.Cyv() + elementId.ToString() + Resources.Strings.eF() + GetCategoryName(element) + Resources.Strings.CyW();
}
return Resources.Strings.Cyw() + elementId.ToString() + Resources.Strings.eF() + GetCategoryName(element) + Resources.Strings.Lt();
}

/// <summary>
/// Reads arguments as key/value pairs; an odd trailing key is dropped, so ("a", 1, "b") gives {a:
/// 1}. A repeated key keeps its last value, and a non-string key throws on the cast.
/// </summary>
private static Dictionary<string, object> ToDictionary(params object[] kv)
{
Dictionary<string, object> dictionary = new Dictionary<string, object>();
for (int i = 0; i + 1 < kv.Length; i += 2)
{
dictionary[(string)kv[i]] = kv[i + 1];
}
return dictionary;
}

/// <summary>
/// Wraps the properties in an inner dictionary and omits the required list when it is null or
/// empty. The title and readOnly flag are also placed in a nested dictionary alongside three fixed
/// booleans.
/// </summary>
private static Dictionary<string, object> BuildRequest(string name, string title, string description, Dictionary<string, object> properties, string[] required, bool readOnly)
{
Dictionary<string, object> dictionary = ToDictionary(Resources.Strings.yy(), Resources.Strings.CTt(), Resources.Strings.CTU(), properties ?? new Dictionary<string, object>(), Resources.Strings.CTu(), false);
if (required != null && required.Length != 0)
{
dictionary[Resources.Strings.CTV()] = required;
}
return ToDictionary(Resources.Strings.BgS(), name, Resources.Strings.CyX(), title, Resources.Strings.wN(), description, Resources.Strings.Cyx(), dictionary, Resources.Strings.CyY(), ToDictionary(Resources.Strings.CyX(), title, Resources.Strings.Cyy(), readOnly, Resources.Strings.CyZ(), false, Resources.Strings.Cyz(), true, Resources.Strings.CZA(), false));
}

/// <summary>
/// Ten definitions built here come first, followed by the output of the other builders in the order
/// they are concatenated.
/// </summary>
public static object[] BuildCommandDefinitions2()
{
return new object[]
{
BuildRequest(Resources.Strings.CZa(), Resources.Strings.CZB(), Resources.Strings.CZb(), null, null, true),
BuildRequest(Resources.Strings.CZC(), Resources.Strings.CZc(), Resources.Strings.CZD(), null, null, true),
BuildRequest(Resources.Strings.CZd(), Resources.Strings.CZE(), Resources.Strings.CZe(), ToDictionary(Resources.Strings.CZF(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CTX(), Resources.Strings.wN(), Resources.Strings.CZf())), null, true),
BuildRequest(Resources.Strings.CZG(), Resources.Strings.aAX(), Resources.Strings.CZg(), ToDictionary(Resources.Strings.CXr(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CTX(), Resources.Strings.wN(), Resources.Strings.CZH()), Resources.Strings.CZF(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CTX(), Resources.Strings.wN(), Resources.Strings.CZh()), Resources.Strings.CZI(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CTX(), Resources.Strings.wN(), Resources.Strings.CZi()), Resources.Strings.CxB(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CtA(), Resources.Strings.wN(), Resources.Strings.CZJ()), Resources.Strings.CZj(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CtA()), Resources.Strings.CZK(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CtA()), Resources.Strings.CXu(), ToDictionary(Resources.Strings.yy(), Resources.Strings.BTj(), Resources.Strings.CXV(), 1, Resources.Strings.CXv(), 500, Resources.Strings.yY(), 200), Resources.Strings.CZk(), ToDictionary(Resources.Strings.yy(), Resources.Strings.BTj(), Resources.Strings.CXV(), 0, Resources.Strings.yY(), 0)), null, true),
BuildRequest(Resources.Strings.CZL(), Resources.Strings.CZl(), Resources.Strings.CZM(), ToDictionary(Resources.Strings.Bgr(), ToDictionary(Resources.Strings.yy(), Resources.Strings.BTj(), Resources.Strings.wN(), Resources.Strings.CZm())), new string[1] { Resources.Strings.Bgr() }, true),
BuildRequest(Resources.Strings.CZN(), Resources.Strings.CZn(), Resources.Strings.CZO(), null, null, true),
BuildRequest(Resources.Strings.Cqv(), Resources.Strings.CZo(), Resources.Strings.CZP(), ToDictionary(Resources.Strings.Cxa(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CUv(), Resources.Strings.CUw(), ToDictionary(Resources.Strings.yy(), Resources.Strings.BTj()), Resources.Strings.CXo(), 1, Resources.Strings.CXP(), 2000, Resources.Strings.wN(), Resources.Strings.CZp()), Resources.Strings.Cyr(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CTX(), Resources.Strings.wN(), Resources.Strings.CZQ()), Resources.Strings.CZq(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CtM(), Resources.Strings.yY(), false, Resources.Strings.wN(), Resources.Strings.CZR())), new string[1] { Resources.Strings.Cxa() }, false),
BuildRequest(Resources.Strings.CqW(), Resources.Strings.CZr(), Resources.Strings.CZS(), ToDictionary(Resources.Strings.CZs(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CtM(), Resources.Strings.yY(), false, Resources.Strings.wN(), Resources.Strings.CZT())), null, false),
BuildRequest(Resources.Strings.CqU(), Resources.Strings.CZt(), Resources.Strings.CZU(), null, null, false),
BuildRequest(Resources.Strings.Cys(), Resources.Strings.CZu(), Resources.Strings.CZV(), ToDictionary(Resources.Strings.CZv(), ToDictionary(Resources.Strings.yy(), Resources.Strings.CTX(), Resources.Strings.wN(), Resources.Strings.CZW()), Resources.Strings.CXu(), ToDictionary(Resources.Strings.yy(), Resources.Strings.BTj(), Resources.Strings.CXV(), 1, Resources.Strings.CXv(), 30, Resources.Strings.yY(), 12)), new string[1] { Resources.Strings.CZv() }, true)
}.Concat(BuildCatalogSchema()).Concat(BuildCheckDefinitions()).Concat(BuildSettingsTable())
.Concat(BuildExportDefinitions())
.Concat(BuildCommandDefinitions())
.Concat(BuildSetupRequests())
.Concat(BuildToolCatalog())
.Concat(BuildCommandList())
.ToArray();
}
}
}
