/*
 * Resolves a named command against the active Revit document and returns nested dictionaries and
 * lists describing levels, piping systems, pipes, elements and their parameters. Execute first
 * hands names that IsExcluded accepts to ExecuteCommand, then requires an open document, then
 * tests the name against resource strings one by one, and throws if none matches. The argument
 * readers treat a missing key and a null value alike, return a default or null for them, and throw
 * AssistantException on a wrong type or an out-of-range value. The builders wrap most Revit
 * property reads in try/catch, so an unreadable value leaves that field null or at its default
 * instead of failing the whole call. The list builders cap what they return but still count every
 * match, so callers can tell that a result was cut short.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Geometry;

namespace Analysis
{
internal static partial class CommandDispatch
{
        /// <summary>
        /// Comparisons run in the order written and the first match wins. Each branch passes only
        /// the objects its handler needs: uidoc for selection or view work, context for handlers
        /// that take it, and payload only for the family export.
        /// </summary>
        public static object Execute(string name, Dictionary<string, object> args, RevitDispatcher.DispatchContext context, object payload = null)
        {
            // Excluded names are sent on before the document check, so they still run when no
            // document is open.
            if (IsExcluded(name)) return ExecuteCommand(name, args, context);
            var uidoc = context.application.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc == null) throw new AssistantException(Resources.Strings.CyU());
            if (name == Resources.Strings.CZa()) return BuildDocumentInfo(context.application, uidoc, doc);
            if (name == Resources.Strings.CZC()) return BuildLevelList(doc);
            if (name == Resources.Strings.CZd()) return BuildPipingSystems(doc, ReadOptionalString2(args, Resources.Strings.CZF()));
            if (name == Resources.Strings.CZG()) return BuildPipeList(doc, args);
            // The default here is null with a lower bound of 1, and the key is the one
            // ReadOptionalLong treats as required. A missing id therefore throws inside the
            // reader, and the .Value call never sees a null.
            if (name == Resources.Strings.CZL()) return BuildElementDetails(doc, ReadOptionalLong(args, Resources.Strings.Bgr(), null, 1, long.MaxValue).Value);
            if (name == Resources.Strings.CZN()) return DescribeSelection(uidoc, doc);
            if (name == Resources.Strings.Cqv()) return HighlightElements(uidoc, doc, args, context);
            if (name == Resources.Strings.CqW()) return ClearHighlights(uidoc, doc, ReadOptionalBool(args, Resources.Strings.CZs(), false));
            // ValidateKeys is called with no allowed names, so any argument key at all is rejected
            // before the analysis starts.
            if (name == Resources.Strings.CqU()) { ValidateKeys(args); return RunPressureAnalysis(context.application, doc, context); }
            if (name == Resources.Strings.CZz()) return CreatePipingSchedule(uidoc, doc, args, context);
            if (name == Resources.Strings.CzA()) return CreateElementSchedule(uidoc, doc, args, context);
            if (name == Resources.Strings.Cza()) return DescribeCategory(doc, args);
            if (name == Resources.Strings.CZy()) return CreateSchedule(uidoc, doc, args, context);
            if (name == Resources.Strings.CXQ()) return RunConnectorReport(doc, args);
            if (name == Resources.Strings.CXW()) return RunPipePairingReport(uidoc, doc, args, context);
            if (name == Resources.Strings.CXZ()) return CheckPipeSizes(uidoc, doc, args, context);
            if (name == Resources.Strings.CxC()) return CheckPipingSystems(uidoc, doc, args, context);
            if (name == Resources.Strings.Cxe()) return CheckPipeSlopes(uidoc, doc, args, context);
            if (name == Resources.Strings.CxH()) return SetParameterValues(uidoc, doc, args, context);
            if (name == Resources.Strings.Cxj()) return CollectPipeFittingReport(uidoc, doc, args, context);
            if (name == Resources.Strings.CZX()) return ExportScheduleReport(doc, args, context);
            if (name == Resources.Strings.CzC()) return ExportActiveViewReport(doc, args, context);
            if (name == Resources.Strings.CZx()) return ExportParameterReport(doc, args, context);
            // The payload is cast with "as", so a payload of any other type reaches ExportFamily
            // as null.
            if (name == Resources.Strings.Cyt()) return ExportFamily(doc, payload as AuxiliaryOptions, context);
            if (name == Resources.Strings.Cqu()) return GenerateSlopeReport(uidoc, doc, args, context);
            if (name == Resources.Strings.Czc()) return BuildStoredValueResult(doc, args);
            if (name == Resources.Strings.CZw()) return ConfirmAndStoreValue(doc, args, context);
            if (name == Resources.Strings.CZZ()) return ExportActiveViewImage(uidoc, doc, args, context);
            if (name == Resources.Strings.CzB()) return ListParameterFilters(uidoc, doc, args);
            if (name == Resources.Strings.CZY()) return CreateViewFilter(uidoc, doc, args, context);
            if (name == Resources.Strings.Czb()) return ToggleViewFilter(uidoc, doc, args, context);
            throw new AssistantException(Resources.Strings.Cqx() + name);
        }
        /// <summary>
        /// Returns null for a missing key, a null value or a whitespace-only string, and otherwise
        /// returns the trimmed text. The 200-character limit is checked before trimming, so a
        /// string padded past 200 characters is rejected even if its trimmed text is short.
        /// </summary>
        static string ReadOptionalString2(Dictionary<string, object> args, string k)
        {
            if (!args.ContainsKey(k) || args[k] == null) return null;
            string v = args[k] as string;
            if (v == null) throw new AssistantException(Resources.Strings.RB() + k + Resources.Strings.Cup());
            if (v.Length > 200) throw new AssistantException(Resources.Strings.RB() + k + Resources.Strings.CzD());
            return v.Trim().Length == 0 ? null : v.Trim();
        }
        /// <summary>
        /// Returns def when the key is missing or null. It throws for a missing value only when def
        /// is null, lo is above zero and the key is the id key. The bounds are inclusive: with lo 1
        /// and hi 500, the value 500 passes and 0 or 501 throw.
        /// </summary>
        static long? ReadOptionalLong(Dictionary<string, object> args, string k, long? def, long lo, long hi)
        {
            if (!args.ContainsKey(k) || args[k] == null)
            {
                if (def == null && lo > 0 && k == Resources.Strings.Bgr())
                    throw new AssistantException(Resources.Strings.Czd() + k + Resources.Strings.up());
                return def;
            }
            if (!TryConvertToLong(args[k], out long v))
                throw new AssistantException(Resources.Strings.RB() + k + Resources.Strings.CuP());
            if (v < lo || v > hi)
                throw new AssistantException(Resources.Strings.RB() + k + Resources.Strings.CxO() + lo + Resources.Strings.CzE() + hi + Resources.Strings.F());
            return v;
        }
        /// <summary>
        /// Accepts int, long, a decimal with no fractional part that lies within the long range, or
        /// a whole double smaller than 9e15 in magnitude, below the point where doubles stop
        /// holding every integer exactly. For example, 3.0 gives 3 and true, while 3.5 or the
        /// string "3" gives false with p left at 0.
        /// </summary>
        static bool TryConvertToLong(object v, out long p)
        {
            p = 0;
            if (v is int i) { p = i; return true; }
            if (v is long l) { p = l; return true; }
            if (v is decimal m && m == Math.Floor(m) && m >= long.MinValue && m <= long.MaxValue)
            { p = (long)m; return true; }
            if (v is double d && d == Math.Floor(d) && Math.Abs(d) < 9e15) { p = (long)d; return true; }
            return false;
        }
        /// <summary>
        /// Accepts the four numeric types and requires a finite value from 0 to 100000 inclusive.
        /// For example, -1, NaN and 100001 all throw.
        /// </summary>
        static double? ReadOptionalDouble(Dictionary<string, object> args, string k)
        {
            if (!args.ContainsKey(k) || args[k] == null) return null;
            object v = args[k]; double p;
            if (v is int i) p = i;
            else if (v is long l) p = l;
            else if (v is decimal m) p = (double)m;
            else if (v is double d) p = d;
            else throw new AssistantException(Resources.Strings.RB() + k + Resources.Strings.CuO());
            if (double.IsNaN(p) || double.IsInfinity(p) || p < 0 || p > 100000) throw new AssistantException(Resources.Strings.RB() + k + Resources.Strings.Cze());
            return p;
        }
        /// <summary>
        /// Only a real bool is accepted. A string such as "true", or a number, throws instead of
        /// being converted.
        /// </summary>
        static bool ReadOptionalBool(Dictionary<string, object> args, string k, bool d)
        {
            if (!args.ContainsKey(k) || args[k] == null) return d;
            object v = args[k];
            if (v is bool b) return b;
            throw new AssistantException(Resources.Strings.RB() + k + Resources.Strings.Cuq());
        }
        /// <summary>
        /// Rejects any key that is not in the allowed names, so an empty list rejects every key.
        /// Long keys are cut to 40 characters in the error message.
        /// </summary>
        static void ValidateKeys(Dictionary<string, object> args, params string[] validos)
        {
            foreach (string k in args.Keys)
                if (!validos.Contains(k)) throw new AssistantException(Resources.Strings.CzF() + AssistantSession.Truncate(k, 40) + Resources.Strings.up());
        }
        /// <summary>
        /// Feet are converted through Revit's unit utilities and rounded. For example, 1 ft becomes
        /// 0.3048 m, which rounds to 0.305 with three decimals, and 304.8 mm with one decimal.
        /// </summary>
        static double ToMeters(double internalFeet) => Math.Round(UnitUtils.ConvertFromInternalUnits(internalFeet, UnitTypeId.Meters), 3);
        static double ToMillimeters(double internalFeet) => Math.Round(UnitUtils.ConvertFromInternalUnits(internalFeet, UnitTypeId.Millimeters), 1);
        /// <summary>
        /// Text longer than 500 characters is cut to 500 and a resource suffix is appended. Shorter
        /// text and null are returned unchanged.
        /// </summary>
        static string TruncateText(string x) => x == null ? null : (x.Length > 500 ? x.Substring(0, 500) + Resources.Strings.qv() : x);
        /// <summary>
        /// Reading Category can throw on some elements. That exception is swallowed and null is
        /// returned.
        /// </summary>
        static string GetCategoryName(Element e) { try { return e.Category?.Name; } catch { return null; } }
        /// <summary>
        /// Gathers title, file name, family/read-only flags and the application version and build.
        /// The active view and project information are added only when they are non-null. An
        /// unsaved document has an empty PathName and gets a resource placeholder instead of a file
        /// name.
        /// </summary>
        static object BuildDocumentInfo(Autodesk.Revit.UI.UIApplication app,Autodesk.Revit.UI.UIDocument uidoc, Document d)
        {
            var r=ToDictionary(new object[]{Resources.Strings.Czf(),d.Title,Resources.Strings.BRS(),string.IsNullOrEmpty(d.PathName)?Resources.Strings.BWN():Path.GetFileName(d.PathName),Resources.Strings.CzG(),d.IsFamilyDocument,Resources.Strings.Czg(),d.IsReadOnly,Resources.Strings.akI(),app.Application.VersionNumber+Resources.Strings.eF()+app.Application.VersionBuild+Resources.Strings.dt()});
            View av=uidoc.ActiveView; if(av!=null)r[Resources.Strings.CzH()]=ToDictionary(new object[]{Resources.Strings.Bgr(),av.Id.Value,Resources.Strings.akK(),av.Name,Resources.Strings.SO(),av.ViewType.ToString()});
            ProjectInfo pi=d.ProjectInformation; if(pi!=null)r[Resources.Strings.Czh()]=ToDictionary(new object[]{Resources.Strings.akK(),TruncateText(pi.Name),Resources.Strings.WM(),TruncateText(pi.Number),Resources.Strings.CzI(),TruncateText(pi.ClientName),Resources.Strings.Czi(),TruncateText(pi.Address),Resources.Strings.aKf(),TruncateText(pi.BuildingName),Resources.Strings.Bin(),TruncateText(pi.Author),Resources.Strings.CzJ(),TruncateText(pi.OrganizationName),Resources.Strings.akS(),TruncateText(pi.Status),Resources.Strings.Czj(),TruncateText(pi.IssueDate)});
            // Each count uses its own collector, so each is a separate pass over the document.
            r[Resources.Strings.CzK()]=ToDictionary(new object[]{Resources.Strings.Czk(),new FilteredElementCollector(d).OfClass(typeof(Level)).GetElementCount(),Resources.Strings.CzL(),new FilteredElementCollector(d).OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystem)).GetElementCount(),Resources.Strings.yS(),new FilteredElementCollector(d).OfClass(typeof(Pipe)).GetElementCount()});
            r[Resources.Strings.auV()]=Resources.Strings.Czl(); return r;
        }
        static object BuildLevelList(Document d)
        {
            // Levels are sorted by internal elevation. Both elevations are converted to metres.
            var l=new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>().OrderBy(v=>v.Elevation).Select(v=>(object)ToDictionary(new object[]{Resources.Strings.akK(),v.Name,Resources.Strings.aKO(),ToMeters(v.Elevation),Resources.Strings.aKt(),ToMeters(v.ProjectElevation)})).ToList();
            // No cap is applied, so the same count is stored under two keys.
            return ToDictionary(new object[]{Resources.Strings.aum(),l.Count,Resources.Strings.CRC(),l.Count,Resources.Strings.Czk(),l});
        }
        static object BuildPipingSystems(Document d, string filter)
        {
            var list=new List<object>(); int total=0;
            // Systems are sorted by name with a culture-aware comparison that ignores case, so
            // capped output keeps a stable order.
            foreach(var ps in new FilteredElementCollector(d).OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystem)).Cast<Autodesk.Revit.DB.Plumbing.PipingSystem>().OrderBy(v=>v.Name,StringComparer.CurrentCultureIgnoreCase))
            {
                // The label starts as the SystemType enum text. It is replaced by the
                // classification parameter whenever that parameter gives a non-null string.
                string name=null,tn=null; try{name=ps.SystemType.ToString();}catch{}
                try{name=ps.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)?.AsString()??name;}catch{}
                try{tn=d.GetElement(ps.GetTypeId())?.Name;}catch{}
                // A system passes the filter if the filter text appears, ignoring case, in either
                // the label or the enum text. This second SystemType read is outside any try.
                if(filter!=null&&(name??Resources.Strings.q()).IndexOf(filter,StringComparison.OrdinalIgnoreCase)<0&&ps.SystemType.ToString().IndexOf(filter,StringComparison.OrdinalIgnoreCase)<0)continue;
                // total counts every match, but at most 500 systems are described. The truncation
                // flag below is true exactly when total exceeds the list count.
                total++; if(list.Count<500){ int? sz=null; try{sz=ps.PipingNetwork?.Size;}catch{}
                    list.Add(ToDictionary(new object[]{Resources.Strings.Bgr(),ps.Id.Value,Resources.Strings.akK(),ps.Name,Resources.Strings.CYY(),tn,Resources.Strings.CYy(),name,Resources.Strings.CzM(),ps.SystemType.ToString(),Resources.Strings.CxN(),sz}));}
            }
            return ToDictionary(new object[]{Resources.Strings.aum(),total,Resources.Strings.CRC(),list.Count,Resources.Strings.CxY(),total>list.Count,Resources.Strings.Bgz(),list});
        }
        /// <summary>
        /// Every filter must hold for a pipe to count. Paging works on matches: total counts all of
        /// them, the first "off" matches are skipped, and at most "limit" are returned. For
        /// example, with off 10 and limit 5, matches 11 to 15 are returned, total still counts all
        /// matches, and the flag is true if more remain.
        /// </summary>
        static object BuildPipeList(Document d,Dictionary<string,object> par)
        {
            ValidateKeys(par,Resources.Strings.CXr(),Resources.Strings.CZF(),Resources.Strings.CZI(),Resources.Strings.CxB(),Resources.Strings.CZj(),Resources.Strings.CZK(),Resources.Strings.CXu(),Resources.Strings.CZk());
            string sys=ReadOptionalString2(par,Resources.Strings.CXr()),name=ReadOptionalString2(par,Resources.Strings.CZF()),lv=ReadOptionalString2(par,Resources.Strings.CZI());
            double? d0=ReadOptionalDouble(par,Resources.Strings.CxB()),dmin=ReadOptionalDouble(par,Resources.Strings.CZj()),dmax=ReadOptionalDouble(par,Resources.Strings.CZK());
            int limit=(int)ReadOptionalLong(par,Resources.Strings.CXu(),200,1,500).Value; int off=(int)ReadOptionalLong(par,Resources.Strings.CZk(),0,0,10000000).Value;
            var fittings=new List<object>(); int total=0;
            // One counter per result metric, keyed by its label and starting at zero. Only pipes
            // on the returned page add to these counters.
            var byType=PipeToolSupport.ResultMetrics.ToDictionary(y=>y.Label,y=>0);
            foreach(Pipe p in new FilteredElementCollector(d).OfClass(typeof(Pipe)).Cast<Pipe>())
            {
                // Each field defaults to null, and the diameter to 0, when its read fails. With a
                // diameter filter set, a pipe whose diameter is unreadable is therefore compared
                // as 0 mm.
                string sn=null,sid=null,type=null,lvn=null,lvid=null; double diaMm=0;
                try{Autodesk.Revit.DB.MEPSystem sy=p.MEPSystem;if(sy!=null){sn=sy.Name;sid=sy.Id.Value.ToString(CultureInfo.InvariantCulture);}}catch{}
                try{type=p.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)?.AsString();}catch{}
                try{Level l=p.ReferenceLevel;if(l!=null){lvn=l.Name;lvid=l.Id.Value.ToString(CultureInfo.InvariantCulture);}}catch{}
                try{diaMm=ToMillimeters(p.Diameter);}catch{}
                // The system filter matches either the system id exactly, as invariant text, or a
                // case-insensitive substring of the system name.
                if(sys!=null && sys!=sid && (sn??Resources.Strings.q()).IndexOf(sys,StringComparison.OrdinalIgnoreCase)<0)continue;
                if(name!=null && (type??Resources.Strings.q()).IndexOf(name,StringComparison.OrdinalIgnoreCase)<0)continue;
                // The level filter matches either the level id exactly or the level name in full,
                // ignoring case under the current culture.
                if(lv!=null && lv!=lvid && !string.Equals(lvn,lv,StringComparison.CurrentCultureIgnoreCase))continue;
                // An exact diameter allows ±0.5 mm, while min and max allow 0.05 mm of slack. For
                // example, d0 = 50 accepts 49.5 to 50.5.
                if(d0!=null && Math.Abs(diaMm-d0.Value)>0.5)continue;
                if(dmin!=null && diaMm<dmin.Value-0.05)continue;
                if(dmax!=null && diaMm>dmax.Value+0.05)continue;
                // total is incremented before the paging check, so skipped and overflow pipes are
                // still counted.
                total++; if(total<=off || fittings.Count>=limit)continue;
                var it=ToDictionary(new object[]{Resources.Strings.Bgr(),p.Id.Value,Resources.Strings.aTd(),sn,Resources.Strings.CYy(),type,Resources.Strings.Cur(),diaMm,Resources.Strings.Czm(),lvn});
                try{it[Resources.Strings.SO()]=p.PipeType?.Name;}catch{}
                try{Parameter fl=p.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);if(fl!=null&&fl.HasValue)it[Resources.Strings.CvT()]=ToMeters(fl.AsDouble());}catch{}
                // Each item that FillMetricValues returns adds one to the counter for that item's
                // label.
                foreach(PipeToolSupport.ResultMetric h in PipeToolSupport.FillMetricValues(it,PipeToolSupport.ResultMetrics,m=>ReadLengthParameter(p,m))) byType[h.Label]++;
                string veloz=ReadParameterString(p,Resources.Strings.aLP(),Resources.Strings.aLo());if(!string.IsNullOrEmpty(veloz))it[Resources.Strings.CzN()]=TruncateText(veloz);
                fittings.Add(it);
            }
            var r=ToDictionary(new object[]{Resources.Strings.aum(),total,Resources.Strings.CZk(),off,Resources.Strings.CRC(),fittings.Count,Resources.Strings.CxY(),off+fittings.Count<total,Resources.Strings.yS(),fittings});
            // The hint is added only when FormatNonZeroCounts returns non-null text.
            string hint=PipeToolSupport.FormatNonZeroCounts(fittings.Count,byType);if(hint!=null)r[Resources.Strings.Czn()]=hint; return r;
        }
        /// <summary>
        /// An id with no element throws. Instance and type parameters share a single budget of 400
        /// entries, so type parameters get whatever the instance leaves. The flag is true once the
        /// budget reaches 0, which includes the case where exactly 400 were listed.
        /// </summary>
        static object BuildElementDetails(Document d, long id)
        {
            var el=d.GetElement(new ElementId(id));
            if(el==null)throw new AssistantException(Resources.Strings.aKW()+id+Resources.Strings.CyV());
            var r = ToDictionary(new object[]{Resources.Strings.Bgr(),id,Resources.Strings.akK(),TruncateText(el.Name),Resources.Strings.aAi(),GetCategoryName(el),Resources.Strings.CzO(),el.GetType().Name});
            // The type lookup is skipped for an invalid type id. Any failure leaves type null, and
            // the type section is then omitted.
            Element type=null; try{ElementId t=el.GetTypeId(); if(t!=null&&t!=ElementId.InvalidElementId) type=d.GetElement(t);}catch{}
            if(type!=null)r[Resources.Strings.SO()]=ToDictionary(new object[]{Resources.Strings.Bgr(),type.Id.Value,Resources.Strings.akK(),TruncateText(type.Name),Resources.Strings.yz(),(type as ElementType)?.FamilyName});
            int budget=400, nulls=0;
            r[Resources.Strings.BRv()]=BuildParameterList(d,el,ref budget,ref nulls);
            if(type!=null) r[Resources.Strings.Czo()]=BuildParameterList(d,type,ref budget,ref nulls);
            r[Resources.Strings.CxY()]=budget<=0;
            long cat=-1; try{cat=el.Category?.Id.Value??-1;}catch{}
            // A category that cannot be read stays at -1, which matches none of the four
            // plumbing/mechanical categories.
            bool mepish=cat==(long)BuiltInCategory.OST_PlumbingFixtures||cat==(long)BuiltInCategory.OST_PipeFitting||cat==(long)BuiltInCategory.OST_PipeAccessory||cat==(long)BuiltInCategory.OST_MechanicalEquipment;
            if(el is Autodesk.Revit.DB.Plumbing.Pipe || el is FlexPipe || (el is FamilyInstance && mepish))
            {
                var calc=new Dictionary<string,object>();
                // MEPCurve elements get the full ResultMetrics set. Other family instances get the
                // five listed metrics.
                var hallados=PipeToolSupport.FillMetricValues(calc,el is Autodesk.Revit.DB.MEPCurve ? PipeToolSupport.ResultMetrics : new[]{PipeToolSupport.FlowMetric,PipeToolSupport.ComponentPressureMetric,PipeToolSupport.TubePressureMetric,PipeToolSupport.PressureLossMetric,PipeToolSupport.PressureMetric},m=>ReadLengthParameter(el,m));
                string veloz=ReadParameterString(el,Resources.Strings.aLP(), Resources.Strings.aLo());if(!string.IsNullOrEmpty(veloz))calc[Resources.Strings.CzN()]=TruncateText(veloz);
                // The note is added only when at least one metric was found.
                if(hallados.Count>0)calc[Resources.Strings.CzP()]=Resources.Strings.Czp();
                r[Resources.Strings.CzQ()]=calc;
            }
            // nulls counts the hydraulic-result parameters that were left out of both lists.
            if(nulls>0)r[Resources.Strings.Czq()]=nulls+Resources.Strings.CzR();
            return r;
        }
        static List<object> BuildParameterList(Document d, Element el, ref int budget, ref int nulls)
        {
            var outp=new List<object>();
            // Parameters are sorted by definition name, so a budget cut always drops the same
            // alphabetical tail.
            foreach(Parameter p in el.Parameters.Cast<Parameter>().OrderBy(v=>v.Definition?.Name,StringComparer.CurrentCultureIgnoreCase))
            {
                if(budget<=0)break;
                string name=null; try{name=p.Definition?.Name;}catch{}
                if(string.IsNullOrEmpty(name))continue;
                // Built-in parameters whose name IsHydraulicResultName accepts are not listed.
                // They are counted in nulls and do not use up budget.
                try{if(p.Definition is InternalDefinition id && PipeToolSupport.IsHydraulicResultName(id.BuiltInParameter.ToString())){nulls++;continue;}}catch{}
                object v=null;
                try{switch(p.StorageType)
                    {
                        case StorageType.String: v=TruncateText(p.AsString());break;
                        // Integer and double values prefer the display string. If it is null, they
                        // fall back to the raw value as invariant text.
                        case StorageType.Integer: v=p.AsValueString()??p.AsInteger().ToString(CultureInfo.InvariantCulture);break;
                        case StorageType.Double: v=p.AsValueString()??p.AsDouble().ToString(CultureInfo.InvariantCulture);break;
                        // An invalid or null ElementId gives null. Otherwise the display string is
                        // used, truncated, or the raw id number if there is no display string.
                        case StorageType.ElementId: ElementId i=p.AsElementId();string vs=null;try{vs=p.AsValueString();}catch{}v=(i==null||i==ElementId.InvalidElementId)?null:(TruncateText(vs)??i.Value.ToString(CultureInfo.InvariantCulture));break;
                    }}catch{}
                outp.Add(ToDictionary(new object[]{Resources.Strings.akK(),name,Resources.Strings.BPO(),v,Resources.Strings.BRV(),p.StorageType.ToString(),Resources.Strings.Czg(),p.IsReadOnly,Resources.Strings.Czr(),p.HasValue}));
                budget--;
            }
            return outp;
        }
}
}
