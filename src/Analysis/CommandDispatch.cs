/*
 * Describes three calculation tools to a language model as JSON-schema style dictionaries, sends
 * the model's calls to them by kind, and reads each call's arguments with strict type and range
 * checks. BuildToolCatalog builds the three definitions under the kinds "sl", "costGr" and
 * "boxesGr", and RouteToolCall hands a call of each kind to Calculate, RunTankDesign or
 * RunIrrigationDesign. Each Get helper returns null for an absent or null key and throws
 * AssistantException for a value of the wrong type or outside its bounds, so callers can tell an
 * omitted input from a bad one. Results go back as dictionaries: SerializeElementReport rounds one
 * hydraulic result, and TrimPayloadToLimit shrinks a payload step by step until its JSON is short
 * enough.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Hydraulics;
using Strings = Resources.Strings;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        internal static readonly string[] ReservedKeys;

        /// <summary>
        /// Text meant for the model when required inputs have no default: it tells the model to ask
        /// the user all the questions at once, not to assume values, and to call the tool again
        /// with the answers, optionally showing the pre-calculation.
        /// </summary>
        private const string MissingArgumentsMessage = "Faltam dados obrigatórios que o motor do ALVARIX não tem como padrão. Pergunte ao usuário (todas as perguntas de uma vez, curtas) e NÃO suponha valores; depois chame a ferramenta de novo com as respostas. Pode mostrar o pré-cálculo como referência.";
        /// <summary>
        /// Presentation guidance for the model: assumptions with their source, method, results
        /// table, checks against limits and alerts, in that order, with the numbers unchanged and
        /// no added coefficients; it also states that nothing was written to the model.
        /// </summary>
        private const string PresentationInstructions = "Apresente: (1) premissas assumidas (padrões do plugin, com a origem) para o usuário confirmar; (2) método; (3) resultados em tabela; (4) verificações contra os limites; (5) alertas. Não altere os números e não acrescente coeficientes que não vieram aqui. Nada foi gravado no modelo.";

        /// <summary>
        /// Brazilian Portuguese formatting, which uses a comma as the decimal separator, unlike
        /// InvariantCulture below.
        /// </summary>
        private static readonly CultureInfo DecimalCulture = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// The material names the calculation tool offers, in their order, to the index of the
        /// material in HydraulicCalculator.PipeMaterials; the names past the table's end take its
        /// last material.
        /// </summary>
        private static readonly Dictionary<string, int> KeyIndexMap = new string[] { Strings.td(), Strings.CtF(), Strings.Ctf(), Strings.tm(), Strings.CtG(), Strings.Ctg(), Strings.CtH(), Strings.Cth() }
            .Select((name, index) => new KeyValuePair<string, int>(name, Math.Min(index, HydraulicCalculator.PipeMaterials.Length - 1)))
            .GroupBy(pair => pair.Key).ToDictionary(group => group.Key, group => group.First().Value);

        private static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Revit keeps lengths internally in feet; one foot is exactly 304.8 mm.
        /// </summary>
        private const double MillimetersPerFoot = 304.8;

        /// <summary>Pipes and flex pipes first, then the fittings and accessories placed on them.</summary>
        private static readonly Autodesk.Revit.DB.BuiltInCategory[] PrimaryCategories = { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory };

        /// <summary>Fixtures and equipment that pipes connect to.</summary>
        private static readonly Autodesk.Revit.DB.BuiltInCategory[] SecondaryCategories = { BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_MechanicalEquipment };

        private const int MaxTextLength = 500;

        private const int MaxNameLength = 500;

        private const int MaxNoteLength = 400;

        private const int MaxPayloadLength = 2000;

        private const int MaxRowCount = 500;

        /// <summary>The tools that change the model or the views, each after the user's confirmation.</summary>
        private static readonly HashSet<string> KnownParameterNames = new HashSet<string>
        {
            Strings.Cqv(), Strings.CqW(), Strings.CXW(), Strings.CXZ(), Strings.CxC(), Strings.Cxe(), Strings.CxH(), Strings.Cxj(),
            Strings.CZz(), Strings.CzA(), Strings.CZy(), Strings.CZX(), Strings.CzC(), Strings.CZx(), Strings.Cyt(), Strings.CZw(),
            Strings.CZZ(), Strings.CZY(), Strings.Czb()
        };

        /// <summary>Every tool the model may call: those Execute runs, the excluded ones and those DispatchCommand runs.</summary>
        private static readonly string[] AllowedNames =
        {
            Strings.CZa(), Strings.CZC(), Strings.CZd(), Strings.CZG(), Strings.CZL(), Strings.CZN(), Strings.Cqv(), Strings.CqW(),
            Strings.CqU(), Strings.CZz(), Strings.CzA(), Strings.Cza(), Strings.CZy(), Strings.CXQ(), Strings.CXW(), Strings.CXZ(),
            Strings.CxC(), Strings.Cxe(), Strings.CxH(), Strings.Cxj(), Strings.CZX(), Strings.CzC(), Strings.CZx(), Strings.Cyt(),
            Strings.Cqu(), Strings.Czc(), Strings.CZw(), Strings.CZZ(), Strings.CzB(), Strings.CZY(), Strings.Czb(),
            Strings.Cqs(), Strings.Cqt(), Strings.CqT(),
            Strings.Cys(), Strings.CyT(), Strings.CTS(), Strings.CTs(), Strings.CTT()
        };

        /// <summary>The tools DispatchCommand runs without the model: standards, family catalogue and calculators.</summary>
        private static readonly HashSet<string> KnownUnits = new HashSet<string> { Strings.Cys(), Strings.CyT(), Strings.CTS(), Strings.CTs(), Strings.CTT() };

        private static readonly List<ElementHandle> DeferredItems = new List<ElementHandle>();

        /// <summary>The tools ExecuteCommand runs, which need no open model.</summary>
        internal static readonly string[] ExcludedNames = { Strings.Cqs(), Strings.Cqt(), Strings.CqT() };

        /// <summary>Id of the Extensible Storage schema that keeps the project notes.</summary>
        private static readonly Guid ServerGuid = new Guid("5b0f7c2e-8d41-4a6b-9e3a-2c7d1f4b6a90");

        private const int MaxRecordCount = 5000;

        private const int MaxDescriptionLength = 40;

        private const int MaxFieldCount = 8;

        private const int DecimalPlaces = 4;

        private const double InverseScaleFactor = 1.6404199475065615;

        /// <summary>Characters the host refuses in element names.</summary>
        private static readonly char[] InvalidChars = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

        /// <summary>
        /// TextUtils.CategoryTable with its second name read as the BuiltInCategory it names; a
        /// name that is none gives INVALID.
        /// </summary>
        private static readonly (string, BuiltInCategory, string, string[])[] CategoryDefinitions = TextUtils.CategoryTable
            .Select(row => (row.Item1, Enum.TryParse(row.Item2, out BuiltInCategory category) ? category : BuiltInCategory.INVALID, row.Item3, row.Item4)).ToArray();

        /// <summary>The rule operators of TextUtils.KnownStates as schedule filter types.</summary>
        private static readonly Dictionary<string, ScheduleFilterType> FilterTypeByName = new Dictionary<string, ScheduleFilterType>
        {
            { Strings.cbp(), ScheduleFilterType.Equal }, { Strings.cbQ(), ScheduleFilterType.NotEqual }, { Strings.cbq(), ScheduleFilterType.Contains },
            { Strings.cbR(), ScheduleFilterType.BeginsWith }, { Strings.cbr(), ScheduleFilterType.GreaterThan }, { Strings.cEX(), ScheduleFilterType.LessThan }
        };

        /// <summary>
        /// Matching is ordinal and case-sensitive, and the three kinds are the names
        /// BuildToolCatalog gives its tools, so renaming a kind in one place without the other
        /// makes every call of it fall through to the exception.
        /// </summary>
        private static object RouteToolCall(string kind, Dictionary<string, object> args)
        {
            if (kind == "sl")
            {
                return Calculate(args);
            }
            if (kind == "costGr")
            {
                return RunTankDesign(args);
            }
            if (kind == "boxesGr")
            {
                return RunIrrigationDesign(args);
            }
            // Any other kind, including null, is rejected with the received kind echoed in the
            // message.
            throw new AssistantException("alvarixCreateEnvironment: kind invalido: " + kind);
        }

        /// <summary>
        /// Builds a property schema holding "type" and "description", then copies extra as
        /// alternating key/value pairs. For example, extra = (enumKey, new[] { "a", "b" }) adds one
        /// entry. The loop needs index + 1 &lt; extra.Length, so an odd trailing item is ignored, a
        /// non-string key throws InvalidCastException, and a pair reusing "type" or "description"
        /// overwrites it.
        /// </summary>
        private static Dictionary<string, object> CreateToolRequest(string type, string description, params object[] extra)
        {
            Dictionary<string, object> request = ToDictionary(new object[] { "type", type, "description", description });
            for (int index = 0; index + 1 < extra.Length; index += 2)
            {
                request[(string)extra[index]] = extra[index + 1];
            }
            return request;
        }

        /// <summary>
        /// Builds a nested object schema that forbids properties not listed. A null description and
        /// a null or empty required array are left out entirely rather than written as empty
        /// values.
        /// </summary>
        private static Dictionary<string, object> CreateRequestWithRequirements(Dictionary<string, object> properties, string description, params string[] required)
        {
            Dictionary<string, object> request = new Dictionary<string, object>
                { { "type", "object" }, { "properties", properties }, { "additionalProperties", false } };
            if (description != null)
            {
                request["description"] = description;
            }
            if (required != null && required.Length != 0)
            {
                request["required"] = required;
            }
            return request;
        }

        /// <summary>
        /// Builds the catalogue the model sees, in the order calculation, simulation, dosing. Each
        /// tool goes through BuildRequest with its kind, and those kinds are the ones RouteToolCall
        /// matches on.
        /// </summary>
        private static object[] BuildToolCatalog()
        {
            // The builder's field list and joined name both come from
            // ReportBuilder.TermLabelPairs, so the mode-style properties below track that table
            // without a separate list.
            ReportBuilder builder = new ReportBuilder
            {
                fields = global::Calculator.ReportBuilder.TermLabelPairs.Select(DelegateCache.Instance.DescribeBoolRow).ToArray()
            };
            builder.name = string.Join(Strings.KG(), global::Calculator.ReportBuilder.TermLabelPairs.Select(DelegateCache.Instance.CategoryItemName));
            // Both mode-style properties come from this one builder, whose fields and name were
            // filled from ReportBuilder.TermLabelPairs just above.
            Func<string, Dictionary<string, object>> modeProperty = builder.BuildReport;

            // The material property's enum lists the same eight names, in the same order, as
            // KeyIndexMap, so the model can only send a name that the map resolves; changing one
            // list means changing the other.
            Dictionary<string, object> calculationProperties = ToDictionary(new object[]
            {
                Strings.CTw(), CreateToolRequest(Strings.CTX(), Strings.CTx(), Strings.CTY(), new string[] { Strings.CTy(), Strings.CTZ() }),
                Strings.CTz(), CreateToolRequest(Strings.CtA(), Strings.Cta()),
                Strings.CtB(), CreateToolRequest(Strings.CtA(), Strings.Ctb()),
                Strings.CtC(), CreateToolRequest(Strings.CtA(), Strings.Ctc()),
                Strings.CtD(), CreateToolRequest(Strings.CtA(), Strings.Ctd()),
                Strings.ka(), CreateToolRequest(Strings.CTX(), Strings.CtE(), Strings.CTY(), new string[] { Strings.KK(), Strings.KL(), Strings.Kk() }),
                Strings.SP(), CreateToolRequest(Strings.CTX(), Strings.Cte(), Strings.CTY(), new string[] { Strings.td(), Strings.CtF(), Strings.Ctf(), Strings.tm(), Strings.CtG(), Strings.Ctg(), Strings.CtH(), Strings.Cth() }),
                Strings.CtI(), CreateToolRequest(Strings.CtA(), Strings.Cti()),
                Strings.CtJ(), CreateToolRequest(Strings.CtA(), Strings.Ctj()),
                Strings.CtK(), CreateToolRequest(Strings.CtA(), Strings.Ctk()),
                Strings.aup(), modeProperty(Strings.aup()),
                Strings.aks(), modeProperty(Strings.CtL()),
                Strings.Ctl(), CreateToolRequest(Strings.CtM(), Strings.Ctm()),
                Strings.CtN(), CreateToolRequest(Strings.CtM(), Strings.Ctn()),
                Strings.CtO(), CreateToolRequest(Strings.CtA(), Strings.Cto()),
                Strings.CtP(), CreateToolRequest(Strings.CtA(), Strings.Ctp()),
                Strings.CtQ(), CreateToolRequest(Strings.CtA(), Strings.Ctq()),
                Strings.CtR(), CreateToolRequest(Strings.CtA(), Strings.Ctr()),
                Strings.CtS(), CreateToolRequest(Strings.CtA(), Strings.Cts()),
                Strings.CtT(), CreateToolRequest(Strings.CtA(), Strings.Ctt())
            });
            Dictionary<string, object> calculationTool = BuildRequest("sl", Strings.CTv(), Strings.CTW(), calculationProperties, (string[])null, true);

            // The description and the allowed keys below both come from Standards.CatalogItems, so
            // the text shown to the model always describes exactly the values it may send.
            string catalogDescription = string.Concat(
                Strings.Ctv(),
                string.Join(Strings.KG(), global::Calculator.Standards.CatalogItems.Select(DelegateCache.Instance.DescribeEntry)),
                Strings.F());
            string[] catalogKeys = global::Calculator.Standards.CatalogItems.Select(DelegateCache.Instance.GetEntryKey).ToArray();
            Dictionary<string, object> simulationProperties = ToDictionary(new object[]
            {
                Strings.CtV(), CreateToolRequest(Strings.CTX(), catalogDescription, Strings.CTY(), catalogKeys),
                Strings.aEa(), CreateToolRequest(Strings.BTj(), Strings.CtW()),
                Strings.aHZ(), CreateToolRequest(Strings.CTX(), Strings.Ctw(), Strings.CTY(), new string[] { Strings.agq(), Strings.agR(), Strings.arG() }),
                Strings.CtX(), CreateToolRequest(Strings.CtA(), Strings.Ctx()),
                Strings.CtY(), CreateToolRequest(Strings.CtA(), Strings.Cty()),
                Strings.CtZ(), CreateToolRequest(Strings.CtA(), Strings.Ctz()),
                Strings.CUA(), CreateToolRequest(Strings.CtA(), Strings.CUa()),
                Strings.CUB(), CreateToolRequest(Strings.CtA(), Strings.CUb()),
                Strings.CUC(), CreateToolRequest(Strings.CtA(), Strings.CUc()),
                Strings.CUD(), CreateToolRequest(Strings.BTj(), Strings.CUd()),
                Strings.aHx(), CreateToolRequest(Strings.CtM(), Strings.CUE()),
                Strings.zB(), CreateToolRequest(Strings.CtM(), Strings.CUe()),
                Strings.aHY(), CreateToolRequest(Strings.CtM(), Strings.CUF()),
                Strings.CUf(), CreateToolRequest(Strings.CTX(), Strings.CUG(), Strings.CTY(), new string[] { Strings.aHs(), Strings.aHl() }),
                Strings.CUg(), CreateToolRequest(Strings.BTj(), Strings.CUH()),
                Strings.CUh(), CreateToolRequest(Strings.CTX(), Strings.CUI(), Strings.CTY(), new string[] { Strings.ags(), Strings.agU(), Strings.agv() }),
                Strings.CUi(), CreateToolRequest(Strings.CTX(), Strings.CUJ()),
                Strings.CUj(), CreateToolRequest(Strings.BTj(), Strings.CUK()),
                Strings.CUk(), CreateToolRequest(Strings.CtA(), Strings.CUL()),
                Strings.CUl(), CreateToolRequest(Strings.CtA(), Strings.CUM())
            });
            Dictionary<string, object> simulationTool = BuildRequest("costGr", Strings.CtU(), Strings.Ctu(), simulationProperties, (string[])null, true);

            // Point coordinates; all four keys are required where this schema is used in
            // dosingProperties.
            Dictionary<string, object> pointProperties = ToDictionary(new object[]
            {
                Strings.CUQ(), CreateToolRequest(Strings.CtA(), Strings.CUq()),
                Strings.aEd(), CreateToolRequest(Strings.CtA(), Strings.CUR()),
                Strings.aEe(), CreateToolRequest(Strings.CtA(), Strings.CUr()),
                Strings.BwE(), CreateToolRequest(Strings.CtA(), Strings.CUS())
            });
            // Schema of one array element. It forbids extra keys but requires none, so each item
            // may omit any field. One enum option, Strings.aao(), is also the method value that
            // SerializeElementReport treats specially.
            Dictionary<string, object> itemProperties = ToDictionary(new object[]
            {
                Strings.akK(), CreateToolRequest(Strings.CTX(), Strings.CUX()),
                Strings.CUx(), CreateToolRequest(Strings.CtA(), Strings.CUY()),
                Strings.CUy(), CreateToolRequest(Strings.CtA(), Strings.CUZ()),
                Strings.CUz(), CreateToolRequest(Strings.CTX(), Strings.CuA(), Strings.CTY(), new string[] { Strings.aBo(), Strings.aao() }),
                Strings.Cua(), CreateToolRequest(Strings.CtM(), Strings.CuB()),
                Strings.Cub(), CreateToolRequest(Strings.CtA(), Strings.CuC()),
                Strings.Cuc(), CreateToolRequest(Strings.CtA(), Strings.CuD())
            });
            // The first two entries are arrays of numbers; the rest are single numbers.
            Dictionary<string, object> detailProperties = ToDictionary(new object[]
            {
                Strings.Cud(), CreateToolRequest(Strings.CUv(), Strings.CuE(), Strings.CUw(), ToDictionary(new object[] { "type", Strings.CtA() })),
                Strings.Cue(), CreateToolRequest(Strings.CUv(), Strings.CuF(), Strings.CUw(), ToDictionary(new object[] { "type", Strings.CtA() })),
                Strings.Cuf(), CreateToolRequest(Strings.CtA(), Strings.CuG()),
                Strings.Cug(), CreateToolRequest(Strings.CtA(), Strings.CuH()),
                Strings.Cuh(), CreateToolRequest(Strings.CtA(), Strings.CuI()),
                Strings.Cui(), CreateToolRequest(Strings.CtA(), Strings.CuJ()),
                Strings.Cuj(), CreateToolRequest(Strings.CtA(), Strings.CuK()),
                Strings.Cuk(), CreateToolRequest(Strings.CtA(), Strings.CuL())
            });
            // Combines the nested schemas: a required-coordinates object, an array of item objects
            // and a detail object, each closed to extra properties.
            Dictionary<string, object> dosingProperties = ToDictionary(new object[]
            {
                Strings.CUn(), CreateToolRequest(Strings.CtA(), Strings.CUO()),
                Strings.CUo(), CreateToolRequest(Strings.CTX(), Strings.CUP()),
                Strings.CUp(), CreateRequestWithRequirements(pointProperties, Strings.CUs(), Strings.CUQ(), Strings.aEd(), Strings.aEe(), Strings.BwE()),
                Strings.CUT(), CreateToolRequest(Strings.CtA(), Strings.CUt()),
                Strings.CUU(), CreateToolRequest(Strings.CtA(), Strings.CUu()),
                Strings.CUV(), CreateToolRequest(Strings.CUv(), Strings.CUW(), Strings.CUw(), CreateRequestWithRequirements(itemProperties, null)),
                Strings.aVL(), CreateRequestWithRequirements(detailProperties, Strings.Cul())
            });
            Dictionary<string, object> dosingTool = BuildRequest("boxesGr", Strings.CUm(), Strings.CUN(), dosingProperties, (string[])null, true);

            // Every tool is built on each call; no copy is cached here.
            return new object[] { calculationTool, simulationTool, dosingTool };
        }

        /// <summary>
        /// Turns NaN and both infinities into 0 so every serialized figure is a finite number,
        /// which plain JSON can carry. Math.Round rounds midpoints to even by default, so
        /// RoundFinite(2.5, 0) gives 2.
        /// </summary>
        private static double RoundFinite(double value, int digits)
        {
            if (!double.IsNaN(value) && !double.IsInfinity(value))
            {
                return Math.Round(value, digits);
            }
            return 0d;
        }

        /// <summary>
        /// Reads a nested object argument. A missing key and an explicit null both give null; any
        /// non-dictionary value, such as a list or a string, throws with the key named in the
        /// message.
        /// </summary>
        private static Dictionary<string, object> GetObject(Dictionary<string, object> args, string key)
        {
            if (args == null || !args.ContainsKey(key) || args[key] == null)
            {
                return null;
            }
            Dictionary<string, object> value = args[key] as Dictionary<string, object>;
            if (value == null)
            {
                throw new AssistantException(Strings.RB() + key + Strings.CuM());
            }
            return value;
        }

        /// <summary>
        /// Reads an array argument, rejecting anything that is not an IList and any list longer
        /// than maxCount. The result is a new List&lt;object&gt;, so edits to it do not reach args.
        /// An empty array gives an empty list, not null.
        /// </summary>
        private static List<object> GetList(Dictionary<string, object> args, string key, int maxCount)
        {
            if (args == null || !args.ContainsKey(key) || args[key] == null)
            {
                return null;
            }
            IList items = args[key] as IList;
            if (items == null || args[key] is string)
            {
                throw new AssistantException(Strings.RB() + key + Strings.Cum());
            }
            // The bound is inclusive: exactly maxCount items pass.
            if (items.Count > maxCount)
            {
                throw new AssistantException(Strings.RB() + key + Strings.CuN() + maxCount.ToString() + Strings.Cun());
            }
            return items.Cast<object>().ToList();
        }

        /// <summary>
        /// Accepts only boxed numeric types that parsers usually produce (int, long, decimal,
        /// double, float). A numeric string or a bool throws rather than being converted.
        /// </summary>
        private static double? GetNumberInRange(Dictionary<string, object> args, string key, double min, double max)
        {
            if (args == null || !args.ContainsKey(key) || args[key] == null)
            {
                return null;
            }
            object raw = args[key];
            double value;
            if (raw is int intValue)
            {
                value = intValue;
            }
            else if (raw is long longValue)
            {
                value = longValue;
            }
            else if (raw is decimal decimalValue)
            {
                // Large longs and many decimals have no exact double, so the value checked below
                // can differ slightly from the one sent.
                value = (double)decimalValue;
            }
            else if (raw is double doubleValue)
            {
                value = doubleValue;
            }
            else if (raw is float floatValue)
            {
                value = floatValue;
            }
            else
            {
                throw new AssistantException(Strings.RB() + key + Strings.CuO());
            }
            // Both bounds are inclusive. NaN is tested explicitly because every comparison with
            // NaN is false and NaN would otherwise pass the range test.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
            {
                // Numbers in the message are formatted with the invariant culture, so the decimal
                // point is always '.' whatever the user's locale.
                throw new AssistantException(Strings.RB() + key + Strings.amt() + value.ToString(CultureInfo.InvariantCulture) + Strings.Cuo() + min.ToString(CultureInfo.InvariantCulture) + Strings.ca() + max.ToString(CultureInfo.InvariantCulture) + Strings.F());
            }
            return value;
        }

        /// <summary>
        /// Delegates type and bounds checks to GetNumberInRange and then rejects any fraction: 3.0
        /// gives 3, 3.5 throws. The cast cannot overflow because the value already lies within
        /// [min, max].
        /// </summary>
        private static int? GetIntInRange(Dictionary<string, object> args, string key, int min, int max)
        {
            double? value = GetNumberInRange(args, key, (double)min, (double)max);
            if (!value.HasValue)
            {
                return null;
            }
            if (value.Value != Math.Floor(value.Value))
            {
                throw new AssistantException(Strings.RB() + key + Strings.CuP());
            }
            return (int)value.Value;
        }

        /// <summary>
        /// Returns the argument trimmed of surrounding whitespace, with a default cap of 300
        /// characters.
        /// </summary>
        private static string GetTrimmedString(Dictionary<string, object> args, string key, int maxLength = 300)
        {
            if (args == null || !args.ContainsKey(key) || args[key] == null)
            {
                return null;
            }
            string text = args[key] as string;
            if (text == null)
            {
                throw new AssistantException(Strings.RB() + key + Strings.Cup());
            }
            // Trimming comes before the length check, so padding around the text does not count
            // toward maxLength.
            text = text.Trim();
            if (text.Length > maxLength)
            {
                throw new AssistantException(Strings.RB() + key + Strings.CuN() + maxLength.ToString() + Strings.CuQ());
            }
            // A value that is empty or only whitespace comes back as null, just like an absent
            // key, so callers need only one test for "not given".
            if (text.Length != 0)
            {
                return text;
            }
            return null;
        }

        /// <summary>
        /// Only a real boolean passes; the string "true" or the number 1 throws.
        /// </summary>
        private static bool? GetBool(Dictionary<string, object> args, string key)
        {
            if (args == null || !args.ContainsKey(key) || args[key] == null)
            {
                return null;
            }
            if (args[key] is bool flag)
            {
                return flag;
            }
            throw new AssistantException(Strings.RB() + key + Strings.Cuq());
        }

        /// <summary>
        /// Reads exactly twelve numbers, one per month, each in [0, max].
        /// </summary>
        private static double[] GetMonthlyValues(Dictionary<string, object> args, string key, double max)
        {
            // Passing 12 as the cap means a longer array fails inside GetList with its length
            // message, while a shorter one fails on the count test below.
            List<object> items = GetList(args, key, 12);
            if (items == null)
            {
                return null;
            }
            if (items.Count != 12)
            {
                throw new AssistantException(Strings.RB() + key + Strings.CuR());
            }
            double[] values = new double[12];
            for (int month = 0; month < 12; month++)
            {
                // Each element is checked under its own key made from the array key plus a 1-based
                // month number, so for month index 0 the key ends in "1", and an error message
                // points at the exact month.
                string itemKey = key + Strings.qY() + (month + 1).ToString() + Strings.ss();
                // Wrapping the element in a one-entry dictionary reuses GetNumberInRange's type
                // and range checks unchanged.
                values[month] = GetNumberInRange(new Dictionary<string, object> { { itemKey, items[month] } }, itemKey, 0d, max).Value;
            }
            return values;
        }

        /// <summary>
        /// Turns one hydraulic result into report fields, keyed first by its method.
        /// </summary>
        private static Dictionary<string, object> SerializeElementReport(IrrigationDesigner.HydraulicResult result)
        {
            Dictionary<string, object> report = ToDictionary(new object[] { Strings.SO(), result.Method });
            // The method Strings.aao() reports a diameter rounded to a whole number; any other
            // method reports friction and velocity to three decimals instead, so the two kinds of
            // report never share those keys.
            if (result.Method == Strings.aao())
            {
                report[Strings.Cur()] = RoundFinite(result.Diameter, 0);
            }
            else
            {
                report[Strings.CuS()] = RoundFinite(result.Friction, 3);
                report[Strings.Cus()] = RoundFinite(result.Velocity, 3);
            }
            // Rate, requirement and speed are reported to two decimals for every method; the
            // verdict is copied unrounded.
            report[Strings.CuT()] = RoundFinite(result.Rate, 2);
            report[Strings.Cut()] = RoundFinite(result.Requirement, 2);
            report[Strings.CuU()] = RoundFinite(result.Speed, 2);
            report[Strings.Cuu()] = result.Verdict;
            return report;
        }

        /// <summary>
        /// Shrinks a payload in place until its JSON is no longer than 11200 characters, applying
        /// its steps in a fixed order from least to most lossy and stopping further steps as soon
        /// as the size fits. The same dictionary comes back; a payload that already fits is
        /// returned untouched and gains no note.
        /// </summary>
        private static Dictionary<string, object> TrimPayloadToLimit(Dictionary<string, object> payload)
        {
            int maxLength = 11200;
            JsonSerializer serializer = new JsonSerializer();
            // Raises the serializer's own length and depth limits so it can measure large, nested
            // payloads instead of throwing.
            serializer.SetMaxJsonLength(8388608);
            serializer.SetMaxRecursionDepth(64);
            if (serializer.Serialize(payload).Length <= maxLength)
            {
                return payload;
            }
            List<string> steps = new List<string>();
            // The first reduction is unconditional once the payload is over the limit: the
            // Strings.lT() entry is dropped whether or not that alone is enough.
            payload.Remove(Strings.lT());
            steps.Add(Strings.CuV());

            if (serializer.Serialize(payload).Length > maxLength)
            {
                // Second step: in both line lists, any line longer than 220 characters is cut to
                // 217 characters followed by Strings.abg(). Only values held as List<object> are
                // edited.
                foreach (string listKey in new string[] { Strings.Cuv(), Strings.CuW() })
                {
                    object listValue;
                    if (payload.TryGetValue(listKey, out listValue))
                    {
                        List<object> lines = listValue as List<object>;
                        if (lines != null)
                        {
                            for (int index = 0; index < lines.Count; index++)
                            {
                                string line = lines[index] as string;
                                if (line != null && line.Length > 220)
                                {
                                    lines[index] = line.Substring(0, 217) + Strings.abg();
                                }
                            }
                        }
                    }
                }
                // The note is recorded whenever this step runs, even if no line was long enough to
                // cut.
                steps.Add(Strings.Cuw());
            }

            object summaryValue;
            // Third step: inside the summary's detail object, the Strings.Cux() entry is replaced
            // by the fixed text Strings.CuY(); the note is added only when that entry existed.
            if (serializer.Serialize(payload).Length > maxLength && payload.TryGetValue(Strings.CuX(), out summaryValue))
            {
                Dictionary<string, object> summary = summaryValue as Dictionary<string, object>;
                object detailValue;
                if (summary != null && summary.TryGetValue(Strings.aVL(), out detailValue))
                {
                    Dictionary<string, object> detail = detailValue as Dictionary<string, object>;
                    if (detail != null && detail.ContainsKey(Strings.Cux()))
                    {
                        detail[Strings.Cux()] = Strings.CuY();
                        steps.Add(Strings.Cuy());
                    }
                }
            }

            object noticesValue;
            // Fourth step: every notice that carries the prefix is merged into one notice placed
            // first, which states their count and lists them with the prefix stripped.
            if (serializer.Serialize(payload).Length > maxLength && payload.TryGetValue(Strings.CuZ(), out noticesValue))
            {
                List<object> notices = noticesValue as List<object>;
                if (notices != null)
                {
                    // The prefixed notices are copied into their own list before RemoveAll, so the
                    // lazy Select below still reads them after they leave the notices list.
                    List<string> prefixed = notices.OfType<string>().Where(DelegateCache.Instance.IsPrefixed).ToList();
                    if (prefixed.Count > 0)
                    {
                        IEnumerable<string> stripped = prefixed.Select(DelegateCache.Instance.StripPrefix);
                        notices.RemoveAll(DelegateCache.Instance.IsPrefixedObject);
                        notices.Insert(0, Strings.Cuz() + prefixed.Count.ToString() + Strings.CVA() + string.Join(Strings.dr(), stripped));
                        steps.Add(Strings.CVa());
                    }
                }
            }

            // Last step, as a second pass over the same lists: lines longer than 120 characters
            // are cut to 117 plus Strings.abg(). Nothing follows it, so the payload can still
            // exceed the limit.
            if (serializer.Serialize(payload).Length > maxLength)
            {
                foreach (string listKey in new string[] { Strings.Cuv(), Strings.CuW() })
                {
                    object listValue;
                    if (payload.TryGetValue(listKey, out listValue))
                    {
                        List<object> lines = listValue as List<object>;
                        if (lines != null)
                        {
                            for (int index = 0; index < lines.Count; index++)
                            {
                                string line = lines[index] as string;
                                if (line != null && line.Length > 120)
                                {
                                    lines[index] = line.Substring(0, 117) + Strings.abg();
                                }
                            }
                        }
                    }
                }
                steps.Add(Strings.CVB());
            }

            // Records which steps ran, joined in order, so the reader of the payload knows what
            // was shortened; this note itself is written after the final size check.
            payload[Strings.CVb()] = string.Join(Strings.KG(), steps) + Strings.F();
            return payload;
        }

        /// <summary>
        /// Picks one of three suffixes by count: exactly 1 gives Strings.CVc(), 2 or more gives
        /// Strings.CVD(), and 0 or any negative count gives Strings.CVC().
        /// </summary>
        private static string PluralSuffix(int count)
        {
            if (count < 2)
            {
                if (count != 1)
                {
                    return Strings.CVC();
                }
                return Strings.CVc();
            }
            return Strings.CVD();
        }
    }
}
