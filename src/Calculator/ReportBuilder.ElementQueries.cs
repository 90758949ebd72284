/*
 * Answers structural and descriptive questions about model elements and their piping connectors.
 * It walks connector links outward to find the nearest registered record and reads family, type
 * and system names. It sorts connectors into system codes from location text and system type
 * names, and searches element and type parameters for numeric readings converted to metric units.
 * Almost every read of the element model is wrapped so that a failing property becomes an empty
 * string, null or an empty list instead of an exception. Per-element yes/no answers are memoised
 * in dictionaries keyed by element id, so the code and name lists they read must be filled before
 * the first query for an element. CollectChildrenWith also writes link messages into linkedMap as
 * a side effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Catalog;

namespace Calculator
{
    public sealed partial class ReportBuilder
    {
        /// <summary>
        /// Busca em largura pelas conexões até encontrar o registro associado ao ramal.
        /// </summary>
        private RecordHeader FindEntry(IEnumerable<Catalog.A> starts, int maxVisited = 3000)
        {
            // With no registered elements the search cannot succeed, so it returns null before any
            // graph work.
            if (elementById.Count == 0)
            {
                return null;
            }

            // visited holds owner ids already expanded; once maxVisited owners have been expanded
            // the loop stops and returns null even if a registered element lies further out, which
            // bounds the cost on large networks.
            var visited = new HashSet<long>();
            var queue = new Queue<Catalog.A>(starts);

            while (queue.Count > 0 && visited.Count < maxVisited)
            {
                var current = queue.Dequeue();
                // Only owners on the far side of each link are tested, never the owners of the
                // starting connectors themselves; because the queue is first-in first-out, the
                // registered owner found first is one reached in the fewest hops.
                foreach (var parent in GetFilteredParents(current))
                {
                    var owner = parent.Owner;
                    long ownerId = GetKey(owner);

                    // The registration check comes before the candidate and visited checks, so a
                    // registered owner is returned even if IsCandidate would reject it or it was
                    // already expanded.
                    if (elementById.TryGetValue(ownerId, out var entry))
                    {
                        return entry;
                    }

                    // Owners that fail IsCandidate end the walk along that branch: their
                    // connectors are never queued, so the search cannot pass through them.
                    if (visited.Contains(ownerId) || !IsCandidate(owner))
                    {
                        continue;
                    }

                    visited.Add(ownerId);

                    // The connector joined to the parent link just crossed is skipped, so the walk
                    // does not step straight back to the element it came from.
                    foreach (var child in GetFilteredChildren(owner))
                    {
                        if (!AreSameJoint(child, parent))
                        {
                            queue.Enqueue(child);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Orders by the integer first and breaks ties with the string, so (1, "B") comes before
        /// (2, "A"), and (1, "A") and (1, "B") are ordered by CompareOrdinalSafe.
        /// </summary>
        private static int CompareRankThenName(
    (int, string) left,
    (int, string) right)
        {
            var result = left.Item1.CompareTo(right.Item1);
            return result != 0 ? result : NumberFormatter.CompareOrdinalSafe(left.Item2, right.Item2);
        }

        /// <summary>
        /// Compares the three strings in order, each only deciding when all earlier ones are equal.
        /// </summary>
        private static int CompareRankThenName(
            (string, string, string) left,
            (string, string, string) right)
        {
            var result = NumberFormatter.CompareOrdinalSafe(left.Item1, right.Item1);
            if (result != 0)
            {
                return result;
            }

            result = NumberFormatter.CompareOrdinalSafe(left.Item2, right.Item2);
            return result != 0 ? result : NumberFormatter.CompareOrdinalSafe(left.Item3, right.Item3);
        }

        private static long GetKey(Z element)
        {
            return element.Id;
        }

        /// <summary>
        /// Returns the element's type element, or null when the element is null or reading the
        /// property throws.
        /// </summary>
        private Z SafeGetParent(Z element)
        {
            try
            {
                return element?.TypeElement;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// When a type element exists, both family and name come from it; without one, family stays
        /// empty and name is the element's own name. Each read has its own try block so a failure
        /// in one leaves the other value intact.
        /// </summary>
        private (string, string) GetNames(Z element)
        {
            var parent = SafeGetParent(element);
            string family = Resources.Strings.Empty();
            string name = Resources.Strings.Empty();
            if (parent != null)
            {
                try
                {
                    family = parent.FamilyName ?? Resources.Strings.Empty();
                }
                catch
                {
                    family = Resources.Strings.Empty();
                }

                try
                {
                    name = parent.Name ?? Resources.Strings.Empty();
                }
                catch
                {
                    name = Resources.Strings.Empty();
                }
            }
            else
            {
                try
                {
                    name = element.Name ?? Resources.Strings.Empty();
                }
                catch
                {
                    name = Resources.Strings.Empty();
                }
            }

            return (family, name);
        }

        /// <summary>
        /// Builds the text used in link messages: prefix, id, category, then family and name, for
        /// example prefix, id 42, separator, category, separator, family, name separator, name. A
        /// missing category display name is replaced by the unknown-category text.
        /// </summary>
        private string BuildDescription(Z element)
        {
            var names = GetNames(element);
            string category = element.CategoryDisplayName ?? Resources.Strings.UnknownCategory();
            return Resources.Strings.ElementIdPrefix() + NumberFormatter.LongToText(GetKey(element)) + Resources.Strings.FieldSeparator() + category + Resources.Strings.FieldSeparator() + names.Item1 + Resources.Strings.NameSeparator() + names.Item2;
        }

        /// <summary>
        /// Returns the category enum name used to test membership in NameSetR and
        /// SecondaryCodeArray; empty when it is missing or cannot be read.
        /// </summary>
        private static string GetKind(Z element)
        {
            try
            {
                return element.CategoryEnumName ?? Resources.Strings.Empty();
            }
            catch
            {
                return Resources.Strings.Empty();
            }
        }

        private static bool IsRoot(Z element)
        {
            return element.IsMepCurve;
        }

        /// <summary>
        /// Keeps the element's connectors that are in the piping domain and have one of the two
        /// accepted directions. A connector whose properties throw is skipped, and an unreadable or
        /// null connector list gives an empty result.
        /// </summary>
        private static List<Catalog.A> GetFilteredChildren(Z element)
        {
            var result = new List<Catalog.A>();

            IList<Catalog.A> connectors;

            try
            {
                connectors = element.Connectors;
            }
            catch
            {
                connectors = null;
            }

            if (connectors == null)
            {
                return result;
            }

            foreach (var connector in connectors)
            {
                try
                {
                    if (connector.Domain != Resources.Strings.PipingDomain())
                    {
                        continue;
                    }

                    string direction = connector.Direction;
                    if (direction != Resources.Strings.FirstDirection() && direction != Resources.Strings.SecondDirection())
                    {
                        continue;
                    }

                    result.Add(connector);
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the connectors joined to this one that belong to other elements. Links to the
        /// same owner or to system elements are dropped, and the owner must be a curve or a family
        /// instance. Direction is filtered with the same two values as GetFilteredChildren.
        /// Exceptions drop just that entry, so if connector.Owner itself throws, every entry is
        /// dropped.
        /// </summary>
        private static List<Catalog.A> GetFilteredParents(Catalog.A connector)
        {
            var result = new List<Catalog.A>();

            IList<Catalog.A> connectedRefs;

            try
            {
                connectedRefs = connector.AllRefs;
            }
            catch
            {
                connectedRefs = null;
            }

            if (connectedRefs == null)
            {
                return result;
            }

            foreach (var connected in connectedRefs)
            {
                try
                {
                    Z owner = connected.Owner;
                    if (owner == null || owner.Id == connector.Owner.Id || owner.IsMepSystem)
                    {
                        continue;
                    }

                    if (!owner.IsMepCurve && !owner.IsFamilyInstance)
                    {
                        continue;
                    }

                    string direction = connected.Direction;
                    if (direction != Resources.Strings.FirstDirection() && direction != Resources.Strings.SecondDirection())
                    {
                        continue;
                    }

                    result.Add(connected);
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the system element of the connector, or null when reading it fails.
        /// </summary>
        private static Z GetDevice(Catalog.A connector)
        {
            try
            {
                return connector.MepSystem;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The search key has PatternRegexB matches replaced by the delimiter and is then wrapped
        /// in the delimiter on both sides. This lets NameSetQ entries that include delimiters match
        /// at the start or end of the text too. The length check rejects keys that are too short to
        /// hold anything beyond the added wrappers.
        /// </summary>
        internal static bool MatchesUnitPattern(string value)
        {
            string altered_string = Resources.Strings.Delimiter() + PatternRegexB.Replace(NumberFormatter.ToSearchKey(value), Resources.Strings.Delimiter()).Trim() + Resources.Strings.Delimiter();
            return altered_string.Length > 2 && NameSetQ.Any((string pattern) => altered_string.Contains(pattern));
        }

        /// <summary>
        /// Null input is treated as empty text before normalising, so it returns whatever the empty
        /// key yields rather than throwing.
        /// </summary>
        internal static bool ContainsMarker(string value)
        {
            return NumberFormatter.ToSearchKey(value ?? Resources.Strings.Empty()).Contains(Resources.Strings.MixedMarker());
        }

        /// <summary>
        /// The mixed marker has priority: text containing it is classed as the other-system code
        /// before any token tests run.
        /// </summary>
        private static string ClassifyOrNull(string value)
        {
            if (ContainsMarker(value))
            {
                return Resources.Strings.OtherSystemCode();
            }

            return ClassifyText(value);
        }

        /// <summary>
        /// Empty text gives null, and a unit-pattern match gives the return code before any token
        /// checks. Otherwise the first capture group of every PatternRegexC match is collected, and
        /// each system counts as present if its token appears in the text or its number was
        /// captured. Both present gives the combined code, one gives that system's code, and
        /// neither gives null.
        /// </summary>
        private static string ClassifyText(string value)
        {
            string text = NumberFormatter.ToSearchKey(value);
            if (text.Length == 0)
            {
                return null;
            }

            if (MatchesUnitPattern(text))
            {
                return Resources.Strings.ReturnSystemCode();
            }

            // A set is used so repeated numbers in the text count once; only membership is tested.
            var numbers = new HashSet<string>(from Match m in PatternRegexC.Matches(text)
                                              select m.Groups[1].Value);
            bool flag = text.Contains(Resources.Strings.FirstSystemToken()) || numbers.Contains(Resources.Strings.FirstSystemNumber());
            bool flag2 = text.Contains(Resources.Strings.SecondSystemToken()) || numbers.Contains(Resources.Strings.SecondSystemNumber());
            if (flag && flag2)
            {
                return Resources.Strings.CombinedSystemCode();
            }

            if (!flag)
            {
                if (!flag2)
                {
                    return null;
                }

                return Resources.Strings.SecondSystemCode();
            }

            return Resources.Strings.FirstSystemCode();
        }

        /// <summary>
        /// Location text is tried first and system type names second. The other code from the
        /// location wins outright, while a return code survives only when HasExcludedName is true
        /// and is otherwise cleared. The first, second and return codes are returned directly. A
        /// combined or null result falls through to ClassifyByName, except that a name result of
        /// other after a combined location gives null.
        /// </summary>
        private string ResolveCategory(Catalog.A connector)
        {
            string text = ClassifyOrNull(GetLocationKey(connector));
            if (text == Resources.Strings.OtherSystemCode())
            {
                return Resources.Strings.OtherSystemCode();
            }

            if (text == Resources.Strings.ReturnSystemCode() && !HasExcludedName(connector))
            {
                text = null;
            }

            if (text == Resources.Strings.FirstSystemCode() || text == Resources.Strings.SecondSystemCode() || text == Resources.Strings.ReturnSystemCode())
            {
                return text;
            }

            string byName = ClassifyByName(connector);
            if (byName == Resources.Strings.OtherSystemCode() && text == Resources.Strings.CombinedSystemCode())
            {
                return null;
            }

            return byName;
        }

        /// <summary>
        /// The name comes from the connector's system type, falling back to the connector's own
        /// pipe system type name when that is empty. The result is true when the name equals none
        /// of the six listed names, and false when it equals one of them.
        /// </summary>
        private static bool HasExcludedName(Catalog.A connector)
        {
            string str = Resources.Strings.Empty();
            Z system = GetDevice(connector);
            if (system != null)
            {
                try
                {
                    str = system.SystemTypeName ?? Resources.Strings.Empty();
                }
                catch
                {
                    str = Resources.Strings.Empty();
                }
            }

            if (str.Length == 0)
            {
                try
                {
                    str = connector.PipeSystemTypeName ?? Resources.Strings.Empty();
                }
                catch
                {
                    str = Resources.Strings.Empty();
                }
            }

            return !new string[6]
            {
                Resources.Strings.ExcludedSystemNameA(),
                Resources.Strings.ExcludedSystemNameB(),
                Resources.Strings.ExcludedSystemNameC(),
                Resources.Strings.ExcludedSystemNameD(),
                Resources.Strings.ExcludedSystemNameE(),
                Resources.Strings.SecondSystemName()
            }.Any((string name) => str == name);
        }

        /// <summary>
        /// Uses the same two-step name lookup as HasExcludedName. The first and second system names
        /// map to their codes, while an empty name or one of the three ignored names gives null.
        /// Any other name is classed as other, so an unknown but non-empty system name never yields
        /// null.
        /// </summary>
        private static string ClassifyByName(Catalog.A connector)
        {
            string str = Resources.Strings.Empty();
            Z system = GetDevice(connector);
            if (system != null)
            {
                try
                {
                    str = system.SystemTypeName ?? Resources.Strings.Empty();
                }
                catch
                {
                    str = Resources.Strings.Empty();
                }
            }

            if (str.Length == 0)
            {
                try
                {
                    str = connector.PipeSystemTypeName ?? Resources.Strings.Empty();
                }
                catch
                {
                    str = Resources.Strings.Empty();
                }
            }

            if (str == Resources.Strings.FirstSystemName())
            {
                return Resources.Strings.FirstSystemCode();
            }

            if (str == Resources.Strings.SecondSystemName())
            {
                return Resources.Strings.SecondSystemCode();
            }

            if (str == Resources.Strings.Empty() || str == Resources.Strings.IgnoredSystemNameA() || str == Resources.Strings.IgnoredSystemNameB() || str == Resources.Strings.IgnoredSystemNameC())
            {
                return null;
            }

            return Resources.Strings.OtherSystemCode();
        }

        /// <summary>
        /// Joins the system's own name and its type's name with the list separator, dropping empty
        /// parts. The result is empty when the connector has no system or neither name can be read.
        /// </summary>
        private string GetLocationKey(Catalog.A connector)
        {
            var system = GetDevice(connector);
            if (system == null)
            {
                return Resources.Strings.Empty();
            }

            var names = new List<string>();
            try
            {
                names.Add(system.Name ?? Resources.Strings.Empty());
            }
            catch
            {
            }

            try
            {
                var parent = system.TypeElement;
                if (parent != null)
                {
                    names.Add(parent.Name ?? Resources.Strings.Empty());
                }
            }
            catch
            {
            }

            return string.Join(Resources.Strings.NameListSeparator(), from x in names
                                                                      where !string.IsNullOrEmpty(x)
                                                                      select x);
        }

        /// <summary>
        /// An empty location key is false at once; otherwise any classTokens entry found as a
        /// substring is a match.
        /// </summary>
        private bool MatchesTokenList(Catalog.A connector)
        {
            string text = NumberFormatter.ToSearchKey(GetLocationKey(connector));
            return text.Length > 0 && classTokens.Any((string token) => text.Contains(token));
        }

        /// <summary>
        /// With via given, the elements recorded are the owners on the far side of the connector;
        /// without it, only the connector's own owner is recorded. Each element id is written once:
        /// a later call for the same id keeps the first message. Elements whose id cannot be read
        /// are skipped.
        /// </summary>
        private void RecordLinks(Catalog.A connector, Z via = null)
        {
            string locationKey = GetLocationKey(connector);
            List<Z> elements;
            if (via != null)
            {
                elements = GetFilteredParents(connector).Select((Catalog.A x) => x.Owner).ToList();
            }
            else
            {
                elements = new List<Z> { connector.Owner };
            }

            foreach (var element in elements)
            {
                long id;
                try
                {
                    id = GetKey(element);
                }
                catch
                {
                    continue;
                }

                if (!linkedMap.ContainsKey(id))
                {
                    // The message combines the location key with the element's description and,
                    // when via is set, also describes the element the link was reached through.
                    linkedMap.Add(id, Resources.Strings.LinkedIssuePrefix() + locationKey + Resources.Strings.LinkedIssueElementLabel() + BuildDescription(element) + ((via != null) ? Resources.Strings.LinkedIssueViaLabel() + BuildDescription(via) + Resources.Strings.DetailClose() : Resources.Strings.Empty()));
                }
            }
        }

        /// <summary>
        /// Returns the element's piping connectors that link to another element and whose location
        /// key matches classTokens. The connector joined to excluded, usually the one arrived
        /// through, is left out. Each kept connector also has its far-side owners recorded in
        /// linkedMap with this element as via, and a connector whose checks throw is skipped.
        /// </summary>
        private List<Catalog.A> CollectChildrenWith(Z element, Catalog.A excluded = null)
        {
            var result = new List<Catalog.A>();
            foreach (var child in GetFilteredChildren(element))
            {
                if (excluded != null && AreSameJoint(child, excluded))
                {
                    continue;
                }

                try
                {
                    if (GetFilteredParents(child).Count > 0 && MatchesTokenList(child))
                    {
                        RecordLinks(child, element);
                        result.Add(child);
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the connector description, or empty when it is null or unreadable.
        /// </summary>
        private static string GetNameOrEmpty(Catalog.A connector)
        {
            try
            {
                return connector.Description ?? Resources.Strings.Empty();
            }
            catch
            {
                return Resources.Strings.Empty();
            }
        }

        /// <summary>
        /// OriginZ is treated as feet: 10 becomes 3.048 metres.
        /// </summary>
        private static double GetHeightInMeters(Catalog.A connector)
        {
            return connector.OriginZ * 0.3048;
        }

        /// <summary>
        /// Only round profiles yield a value. The radius is treated as feet, doubled and converted
        /// to millimetres, then rounded to one digit: a radius of 0.25 gives 0.5 × 0.3048 × 1000 =
        /// 152.4. Other shapes or read failures give null.
        /// </summary>
        private static double? TryGetScaledValue(Catalog.A connector)
        {
            try
            {
                if (connector.ProfileShape == Resources.Strings.RoundShape())
                {
                    return NumberFormatter.RoundToDigits(connector.Radius * 2.0 * 0.3048 * 1000.0, 1);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Formats with a comma as decimal mark and two digits unless told otherwise.
        /// </summary>
        private static string FormatValue(double value, int digits = 2)
        {
            return NumberFormatter.ToCommaDecimal(value, digits);
        }

        /// <summary>
        /// Returns the parameter's raw double with no unit conversion, or null when it is missing,
        /// has no value or reading throws.
        /// </summary>
        private static double? TryGetNumeric(Z element, string name)
        {
            try
            {
                Catalog.a parameter = element.LookupParameter(name);
                if (parameter != null && parameter.HasValue)
                {
                    return parameter.AsDouble();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Family and name are joined with the delimiter and normalised, and the entries in names
        /// are matched as substrings as they are. They therefore only match if they are already in
        /// the same normalised form.
        /// </summary>
        private bool MatchesAnyName(Z element, List<string> names)
        {
            var (family, name) = GetNames(element);
            string text = NumberFormatter.ToSearchKey(family + Resources.Strings.Delimiter() + name);
            return names.Any((string x) => text.Contains(x));
        }

        /// <summary>
        /// True only for a non-curve element whose kind is in NameSetR and whose normalised family
        /// name contains some resultLines entry; the element's name is not consulted.
        /// </summary>
        private bool IsExcludedDevice(Z element)
        {
            if (!NameSetR.Contains(GetKind(element)))
            {
                return false;
            }

            if (element.IsMepCurve)
            {
                return false;
            }

            var (family, _) = GetNames(element);
            string text = NumberFormatter.ToSearchKey(family);
            return resultLines.Any((string x) => text.Contains(x));
        }

        /// <summary>
        /// Family and the normalised name are concatenated without a delimiter before normalising
        /// again, so an entry can match text that spans the end of the family and the start of the
        /// name.
        /// </summary>
        private bool MatchesRole(Z element)
        {
            var (family, name) = GetNames(element);
            return resultLines.Any((string x) => NumberFormatter.ToSearchKey(family + NumberFormatter.ToSearchKey(name)).Contains(x));
        }

        /// <summary>
        /// Patterns ending in the wildcard marker match when any name occurs anywhere inside the
        /// pattern. Other patterns match when the pattern starts with a name, so a pattern
        /// "elbow90" matches a name "elbow". The name is searched in the pattern, not the other way
        /// round. Empty names are ignored so a missing family does not match every pattern.
        /// </summary>
        private static bool AnyEndsWith(List<string> patterns, string[] names)
        {
            foreach (var pattern in patterns)
            {
                if ((pattern.EndsWith(Resources.Strings.WildcardMarker()) && names.Any((string name) => name.Length > 0 && pattern.Contains(name))) || (!pattern.EndsWith(Resources.Strings.WildcardMarker()) && names.Any((string name) => name.Length > 0 && pattern.StartsWith(name))))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Memoised per element id, and this file only adds entries, so later changes to elbowCodes
        /// do not affect elements already answered. The answer is true only when elbowCodes is
        /// non-empty, the element is not a curve, it is not an excluded device, and its family or
        /// name matches. Exceptions are cached as false.
        /// </summary>
        private bool IsExcludedCached(Z element)
        {
            var key = GetKey(element);
            if (!excludedCache.ContainsKey(key))
            {
                var flag = false;
                try
                {
                    if (elbowCodes.Count > 0 && !element.IsMepCurve && !IsExcludedDevice(element))
                    {
                        var (family, name) = GetNames(element);
                        flag = AnyEndsWith(elbowCodes, new string[2]
                        {
                            NumberFormatter.ToSearchKey(family),
                            NumberFormatter.ToSearchKey(name)
                        });
                    }
                }
                catch
                {
                    flag = false;
                }

                excludedCache[key] = flag;
            }

            return excludedCache[key];
        }

        /// <summary>
        /// Works like IsExcludedCached but uses sectionNames and additionally requires the kind to
        /// be in SecondaryCodeArray. Because it demands that IsExcludedCached is false, an element
        /// matched by the elbow list is never also a type match. Results, including false from
        /// exceptions, are stored in isLeaf.
        /// </summary>
        private bool IsTypeCached(Z element)
        {
            var key = GetKey(element);
            if (!isLeaf.ContainsKey(key))
            {
                var flag = false;
                try
                {
                    if (sectionNames.Count > 0 && !element.IsMepCurve && SecondaryCodeArray.Contains(GetKind(element)) && !IsExcludedDevice(element) && !IsExcludedCached(element))
                    {
                        var (family, name) = GetNames(element);
                        flag = AnyEndsWith(sectionNames, new string[2]
                        {
                            NumberFormatter.ToSearchKey(family),
                            NumberFormatter.ToSearchKey(name)
                        });
                    }
                }
                catch
                {
                    flag = false;
                }

                isLeaf[key] = flag;
            }

            return isLeaf[key];
        }

        /// <summary>
        /// Normalises the search key, turns PatternRegexD matches into the delimiter, then
        /// collapses and trims whitespace, so parameter names and search names compare in one form.
        /// </summary>
        private static string NormalizeKey2(string value)
        {
            return NumberFormatter.TrimWhitespace(NumberFormatter.CollapseWhitespace(PatternRegexD.Replace(NumberFormatter.ToSearchKey(value), Resources.Strings.Delimiter())));
        }

        /// <summary>
        /// Returns the parameters as a new list, or an empty list when the collection is null or
        /// cannot be read.
        /// </summary>
        private static IList<Catalog.a> GetReadings(Z element)
        {
            try
            {
                return element.Parameters?.ToList() ?? new List<Catalog.a>();
            }
            catch
            {
                return new List<Catalog.a>();
            }
        }

        /// <summary>
        /// The lower-cased data type id is what the unit checks search with Contains.
        /// </summary>
        private static string GetTypeLower(Catalog.a parameter)
        {
            try
            {
                return (parameter.DataTypeId ?? Resources.Strings.Empty()).ToLowerInvariant();
            }
            catch
            {
                return Resources.Strings.Empty();
            }
        }

        /// <summary>
        /// Search names come from errorMessages followed by PrimaryCodeList, and a name's index is
        /// its rank, so earlier entries win. The element is searched fully before its type, so any
        /// usable element parameter beats a better-ranked type parameter. The first candidate with
        /// a positive value is returned with its source text. Missing and non-positive values are
        /// collected as issues, which are returned in every case.
        /// </summary>
        private (double?, string, List<string>) CollectCandidates(Z element)
        {
            var allNames = errorMessages.Concat(PrimaryCodeList).Select(NormalizeKey2).Where((string x) => !string.IsNullOrEmpty(x))
                .ToList();
            var issues = new List<string>();
            var scopes = new (string, Z)[2]
            {
            (Resources.Strings.ElementScope(), element),
            (Resources.Strings.TypeScope(), SafeGetParent(element))
            };
            for (var i = 0; i < scopes.Length; i++)
            {
                var scope = scopes[i].Item1;
                var target = scopes[i].Item2;
                if (target == null)
                {
                    continue;
                }

                var list = new List<(int Rank, int Order, Catalog.a Param)>();
                foreach (var parameter in GetReadings(target))
                {
                    string shortName;
                    try
                    {
                        shortName = NormalizeKey2(parameter.DefinitionName);
                    }
                    catch
                    {
                        continue;
                    }

                    for (var j = 0; j < allNames.Count; j++)
                    {
                        var text = allNames[j];
                        // A parameter gets the rank of the first search name its normalised name
                        // contains. For example, with names [x, y], a parameter containing only y
                        // gets rank 1.
                        if (shortName == text || shortName.Contains(text))
                        {
                            list.Add((j, list.Count, parameter));
                            break;
                        }
                    }
                }

                // Sorting by rank and then by arrival order keeps ties in parameter order. For
                // example, if P1 has rank 1 and P2 has rank 0, P2 is tried first; if P2 reads 0 it
                // becomes an issue and P1 is used.
                foreach (var candidate in from p in list
                                          orderby p.Rank, p.Order
                                          select p)
                {
                    var (value, source) = ReadValue(candidate.Param);
                    if (!value.HasValue)
                    {
                        issues.Add(scope + Resources.Strings.ParameterLabel() + candidate.Param.DefinitionName + Resources.Strings.SourceLabel() + source + Resources.Strings.DetailClose());
                        continue;
                    }

                    if (value.Value <= 0.0)
                    {
                        issues.Add(scope + Resources.Strings.ParameterLabel() + candidate.Param.DefinitionName + Resources.Strings.NonPositiveLabel() + FormatValue(value.Value) + Resources.Strings.NonPositiveSuffix());
                        continue;
                    }

                    return (value, scope + Resources.Strings.ParameterLabel() + candidate.Param.DefinitionName + Resources.Strings.SourceLabel() + source + Resources.Strings.DetailClose(), issues);
                }
            }

            // With nothing usable, the message lists every issue after the first-search prefix, or
            // gives the not-found text when no candidate was seen at all.
            return (null, (issues.Count > 0) ? (Resources.Strings.FirstSearchIssuesPrefix() + string.Join(Resources.Strings.IssueSeparator(), issues)) : Resources.Strings.FirstSearchNotFound(), issues);
        }

        /// <summary>
        /// Memoised per id. A non-curve element with an id label that does not match the main id is
        /// a feature. Otherwise a non-curve element that is not an excluded device, elbow match or
        /// type match qualifies when its names match altitudeKeys, or when its piping connectors
        /// resolve to both the first and second system codes.
        /// </summary>
        private bool IsFeatureCached(Z element)
        {
            var key = GetKey(element);
            if (!featureCache.ContainsKey(key))
            {
                var flag = false;
                if (!element.IsMepCurve && GetIdLabel(element) != null && !MatchesMainId(element))
                {
                    flag = true;
                }
                else if (!element.IsMepCurve && !IsExcludedDevice(element) && !IsExcludedCached(element) && !IsTypeCached(element))
                {
                    if (MatchesAnyName(element, altitudeKeys))
                    {
                        flag = true;
                    }
                    else
                    {
                        // ResolveCategory may give null for some connectors; a null entry in the
                        // set is harmless because only the two codes are tested.
                        var categories = GetFilteredChildren(element).Select(ResolveCategory);
                        var second = new HashSet<string>(categories);
                        flag = second.Contains(Resources.Strings.FirstSystemCode()) && second.Contains(Resources.Strings.SecondSystemCode());
                    }
                }

                featureCache[key] = flag;
            }

            return featureCache[key];
        }

        /// <summary>
        /// Search names are tried in order, and for each name the element comes before its type.
        /// The first name found on the type therefore beats a later name found on the element. A
        /// direct lookup is tried first; failing that, the first parameter whose normalised name
        /// equals the normalised search name is used.
        /// </summary>
        private (double?, string) FindReading(Z element, List<string> names)
        {
            var scopes = new (string, Z)[2]
            {
            (Resources.Strings.ElementScope(), element),
            (Resources.Strings.TypeScope(), SafeGetParent(element))
            };
            foreach (var name in names)
            {
                var searchKey = NumberFormatter.ToSearchKey(name);
                for (var i = 0; i < scopes.Length; i++)
                {
                    var scope = scopes[i].Item1;
                    var target = scopes[i].Item2;
                    if (target == null)
                    {
                        continue;
                    }

                    var candidates = new List<Catalog.a>();
                    try
                    {
                        var direct = target.LookupParameter(name);
                        if (direct != null)
                        {
                            candidates.Add(direct);
                        }
                    }
                    catch
                    {
                    }

                    if (candidates.Count == 0)
                    {
                        try
                        {
                            foreach (var parameter in target.Parameters)
                            {
                                if (NumberFormatter.ToSearchKey(parameter.DefinitionName) == searchKey)
                                {
                                    candidates.Add(parameter);
                                    break;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Double values in feet-based units are converted to metres, and pressure
                    // values are converted and divided by 9806.65, the pascals in one metre of
                    // water column, so 98066.5 becomes 10. Text values use the first PatternRegexE
                    // match with commas turned into points. Integers are returned as they are.
                    foreach (var parameter in candidates)
                    {
                        try
                        {
                            if (!parameter.HasValue)
                            {
                                continue;
                            }

                            string storage = parameter.StorageTypeName;
                            if (storage == Resources.Strings.DoubleStorage())
                            {
                                var value = parameter.AsDouble();
                                var unit = GetTypeLower(parameter);
                                if (unit.Contains(Resources.Strings.FeetUnitToken()))
                                {
                                    value *= 0.3048;
                                }
                                else if (unit.Contains(Resources.Strings.PressureUnitToken()))
                                {
                                    value = converter.ConvertPressureFromInternal(value) / 9806.65;
                                }

                                return (value, scope + Resources.Strings.ParameterLabel() + parameter.DefinitionName + Resources.Strings.SourceLabel() + (unit.Contains(Resources.Strings.MeterUnitToken()) ? Resources.Strings.MeterSourceLabel() : (unit.Contains(Resources.Strings.PressureUnitToken()) ? Resources.Strings.PressureSourceLabel() : Resources.Strings.RawSourceLabel())) + Resources.Strings.DetailClose());
                            }

                            if (storage == Resources.Strings.StringStorage())
                            {
                                var match = PatternRegexE.Match(parameter.AsString() ?? Resources.Strings.Empty());
                                if (match.Success)
                                {
                                    // If parsing yields null, reading Value throws and the
                                    // surrounding catch moves on to the next candidate.
                                    var parsed = NumberFormatter.ParseNullableDouble(match.Value.Replace(',', '.'));
                                    return (parsed.Value, scope + Resources.Strings.ParameterLabel() + parameter.DefinitionName + Resources.Strings.TextSourceLabel());
                                }
                            }

                            if (storage == Resources.Strings.IntegerStorage())
                            {
                                return (parameter.AsInteger(), scope + Resources.Strings.ParameterLabel() + parameter.DefinitionName + Resources.Strings.IntegerSourceLabel());
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Returns (null, null) when no name, in either scope, gives a readable value.
            return (null, null);
        }

        /// <summary>
        /// Converts one parameter to a number and a label saying how it was obtained. Null comes
        /// back with a reason label for no value, text without a number, an unsupported storage
        /// type or any exception. For doubles the pressure check runs before the feet check.
        /// </summary>
        private (double?, string) ReadValue(Catalog.a parameter)
        {
            try
            {
                if (!parameter.HasValue)
                {
                    return (null, Resources.Strings.NoValueLabel());
                }

                string storage = parameter.StorageTypeName;
                if (storage == Resources.Strings.DoubleStorage())
                {
                    var value = parameter.AsDouble();
                    var unit = GetTypeLower(parameter);
                    if (unit.Contains(Resources.Strings.PressureUnitToken()))
                    {
                        return (converter.ConvertPressureFromInternal(value) / 9806.65, Resources.Strings.PressureConvertedLabel());
                    }

                    if (unit.Contains(Resources.Strings.FeetUnitToken()))
                    {
                        return (value * 0.3048, Resources.Strings.FeetConvertedLabel());
                    }

                    return (value, Resources.Strings.RawValueLabel());
                }

                if (storage == Resources.Strings.StringStorage())
                {
                    var match = PatternRegexE.Match(parameter.AsString() ?? Resources.Strings.Empty());
                    if (match.Success)
                    {
                        var parsed = NumberFormatter.ParseNullableDouble(match.Value.Replace(',', '.'));
                        return (parsed.Value, Resources.Strings.ParsedTextLabel());
                    }

                    return (null, Resources.Strings.UnparsableTextLabel());
                }

                if (storage == Resources.Strings.IntegerStorage())
                {
                    return (parameter.AsInteger(), Resources.Strings.IntegerValueLabel());
                }
            }
            catch
            {
            }

            return (null, Resources.Strings.UnsupportedTypeLabel());
        }

        /// <summary>
        /// A lower score is better: 0 when any listed name is contained, 1 when both score tokens
        /// appear, and null when the parameter is not a candidate at all.
        /// </summary>
        private static int? ScoreKeyword(string text, List<string> names)
        {
            if (names.Any((string name) => text.Contains(name)))
            {
                return 0;
            }

            if (text.Contains(Resources.Strings.ScoreTokenA()) && text.Contains(Resources.Strings.ScoreTokenB()))
            {
                return 1;
            }

            return null;
        }

        /// <summary>
        /// Works like CollectCandidates but ranks with ScoreKeyword and accepts zero or negative
        /// values. While scanning, any parameter whose name contains the flag token and stores
        /// integer 1 sets flagNote, and the last one seen wins. Type parameters are scanned for the
        /// flag only if the element scope returned nothing.
        /// </summary>
        private (double?, string, List<string>, string) CollectLabels(Z element)
        {
            var allNames = namePatterns.Select(NumberFormatter.ToSearchKey).Where((string x) => !string.IsNullOrEmpty(x))
                .ToList();
            var issues = new List<string>();
            (string, Z)[] scopes = new (string, Z)[2]
            {
            (Resources.Strings.ElementScope(), element),
            (Resources.Strings.TypeScope(), SafeGetParent(element))
            };
            string flagNote = null;
            foreach (var (scope, target) in scopes)
            {
                if (target == null)
                {
                    continue;
                }

                var list = new List<(int, int, Catalog.a)>();
                foreach (var parameter in GetReadings(target))
                {
                    string searchKey;
                    try
                    {
                        searchKey = NumberFormatter.ToSearchKey(parameter.DefinitionName);
                    }
                    catch
                    {
                        continue;
                    }

                    if (searchKey.Contains(Resources.Strings.FlagParameterToken()))
                    {
                        try
                        {
                            if (string.Equals(parameter.StorageTypeName, Resources.Strings.IntegerStorage(), StringComparison.Ordinal) && parameter.AsInteger() == 1)
                            {
                                flagNote = Resources.Strings.FlagNotePrefix() + parameter.DefinitionName + Resources.Strings.FlagNoteSuffix();
                            }
                        }
                        catch
                        {
                        }
                    }

                    var rank = ScoreKeyword(searchKey, allNames);
                    if (rank.HasValue)
                    {
                        list.Add((rank.Value, list.Count, parameter));
                    }
                }

                foreach (var candidate in from p in list
                                          orderby p.Item1, p.Item2
                                          select p)
                {
                    var parameter = candidate.Item3;
                    var (value, source) = ReadValue(parameter);
                    if (!value.HasValue)
                    {
                        issues.Add(scope + Resources.Strings.ParameterLabel() + parameter.DefinitionName + Resources.Strings.SourceLabel() + source + Resources.Strings.DetailClose());
                        continue;
                    }

                    return (value, scope + Resources.Strings.ParameterLabel() + parameter.DefinitionName + Resources.Strings.SourceLabel() + source + Resources.Strings.DetailClose(), issues, flagNote);
                }
            }

            // With no usable value, the message uses the second-search prefix and issues, or its
            // not-found text; flagNote is returned whether or not a value was found.
            return (null, (issues.Count > 0) ? (Resources.Strings.SecondSearchIssuesPrefix() + string.Join(Resources.Strings.IssueSeparator(), issues)) : Resources.Strings.SecondSearchNotFound(), issues, flagNote);
        }

        /// <summary>
        /// The mark is used only when non-empty. The description is returned even when it is an
        /// empty string, and empty is the result when neither can be read.
        /// </summary>
        private static string GetDisplayName(Z element)
        {
            try
            {
                string mark = element.GetBuiltInParameter("ALL_MODEL_MARK")?.AsString();
                if (!string.IsNullOrEmpty(mark))
                {
                    return mark;
                }
            }
            catch
            {
            }

            try
            {
                string description = element.GetBuiltInParameter("ALL_MODEL_DESCRIPTION")?.AsString();
                if (description != null)
                {
                    return description;
                }
            }
            catch
            {
            }

            return Resources.Strings.Empty();
        }

        /// <summary>
        /// Token groups are tested in a fixed order and the first hit decides, so text holding
        /// tokens of two kinds gets the earlier kind; null means no kind matched.
        /// </summary>
        private static string ClassifyKind(string text)
        {
            if (text.Contains(Resources.Strings.FirstKindTokenA()) || text.Contains(Resources.Strings.FirstKindTokenB()))
            {
                return Resources.Strings.FirstKind();
            }

            if (PatternRegexF.IsMatch(text) || text.Contains(Resources.Strings.SecondKindToken()))
            {
                return Resources.Strings.SecondKind();
            }

            if (text.Contains(Resources.Strings.ThirdKindTokenA()) || text.Contains(Resources.Strings.ThirdKindTokenB()) || text.Contains(Resources.Strings.ThirdKindTokenC()) || text.Contains(Resources.Strings.ThirdKindTokenD()))
            {
                return Resources.Strings.ThirdKind();
            }

            if (text.Contains(Resources.Strings.FourthKindTokenA()) || text.Contains(Resources.Strings.FourthKindTokenB()))
            {
                return Resources.Strings.FourthKind();
            }

            if (text.Contains(Resources.Strings.FifthKindTokenA()) || text.Contains(Resources.Strings.FifthKindTokenB()) || text.Contains(Resources.Strings.FifthKindTokenC()))
            {
                return Resources.Strings.FifthKind();
            }

            return null;
        }

        /// <summary>
        /// Rules from profile.pendingKeys are tried before PairRuleList, and a rule matches when
        /// every one of its tokens is in the text. The first match wins, and a rule with no tokens
        /// matches any text.
        /// </summary>
        private string LookupCategory(string text)
        {
            foreach (var rule in profile.pendingKeys.Concat(PairRuleList))
            {
                if (rule.Item1.All((string token) => text.Contains(token)))
                {
                    return rule.Item2;
                }
            }

            return null;
        }

        private static double RadiansToDegrees(double radians)
        {
            // Multiplies by 180/π, so π/2 gives 90.
            return radians * 57.29577951308232;
        }
    }
}
