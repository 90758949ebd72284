/*
 * Resolve turns connected element graphs into report headers. It walks the references between
 * elements (GetFilteredChildren, then GetFilteredParents) to find IsMepCurve nodes that reach one
 * another through candidate elements. Nodes whose infos satisfy SameKey are merged into groups by
 * union-find. Several labelling passes then tag groups, and each labelled group becomes one
 * RecordHeader. The isFlagged, pairCache and pairIds caches are shared by the helper methods and
 * are only valid within one Resolve call, which clears them first. The rest of the file holds id
 * properties, message building and name classification helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Resources;

namespace Calculator {
public sealed partial class ReportBuilder
{
    public long? MainId
    {
        get
        {
            // Holds the optional id that MatchesMainId compares against and that BuildMessages
            // reports on.
            return this.mainId;
        }
        set
        {
            this.mainId = value;
        }
    }

    public long? PrefixId
    {
        get
        {
            // The getter and setter read and write the endId field, not a field named after the
            // property.
            return this.endId;
        }
        set
        {
            this.endId = value;
        }
    }

    public long? SuffixId
    {
        get
        {
            return this.suffixId;
        }
        set
        {
            this.suffixId = value;
        }
    }

    public List<string> Names
    {
        get
        {
            // Returns the live familyNames list itself, so callers that add to it change what
            // BuildMessages emits.
            return this.familyNames;
        }
    }

    private bool MatchesMainId(Z element)
    {
        // Returns true only when MainId is set, the element is non-null and its Id matches
        // exactly.
        if (this.MainId.HasValue && element != null)
        {
            return element.Id == this.MainId.Value;
        }

        return false;
    }

    private string GetIdLabel(Z element)
    {
        if (element == null)
        {
            return null;
        }

        // PrefixId is tested before SuffixId, so if both hold the same id the aOk label wins.
        if (this.PrefixId.HasValue)
        {
            if (element.Id == this.PrefixId.Value)
            {
                return Strings.aOk();
            }
        }

        if (this.SuffixId.HasValue)
        {
            if (element.Id == this.SuffixId.Value)
            {
                return Strings.aSR();
            }
        }

        return null;
    }

    private void BuildMessages()
    {
        // Every entry in Names is copied into conflictMessages first, duplicates included.
        foreach (var name in this.Names)
        {
            this.conflictMessages.Add(name);
        }

        if (this.MainId.HasValue)
        {
            // The MainId message is skipped when that id is in excludedIds. Its text joins
            // parameterTypes with the hM separator.
            if (!this.excludedIds.Contains(this.MainId.Value))
            {
                this.conflictMessages.Add(Strings.aSr() + global::Catalog.NumberFormatter.LongToText(this.MainId.Value) + Strings.aSS() + string.Join(Strings.hM(), this.parameterTypes) + Strings.aSs());
            }
        }

        // Pairs each optional id with the label used in its message. Unset ids are skipped in the
        // loop.
        var entries = new[]
        {
            (this.PrefixId, Strings.aST()),
            (this.SuffixId, Strings.aSR())
        };
        foreach (var entry in entries)
        {
            var current = entry;
            var matcher = new OwnerMatcher();
            if (current.Item1.HasValue)
            {
                matcher.OwnerId = current.Item1.Value;
                // When data is null the Any test counts as false, so a message is still added for
                // a set id. Otherwise a message is added only when no leg passes matcher.IsOwnedBy
                // for that id.
                if (!(this.data == null ? false : this.data.legs.Any(new Func<Annotation, bool>(matcher.IsOwnedBy))))
                {
                    this.conflictMessages.Add(current.Item2 + Strings.aSt() + global::Catalog.NumberFormatter.LongToText(matcher.OwnerId) + Strings.aSU());
                }
            }
        }
    }

    private string LookupName(long id)
    {
        try
        {
            // LabelResolver may be null, in which case name is null and the pw fallback is
            // returned. Any exception from the delegate also falls back to pw.
            var name = this.LabelResolver?.Invoke(id);
            return string.IsNullOrEmpty(name) ? Strings.pw() : name;
        }
        catch
        {
            return Strings.pw();
        }
    }

    private static string ClassifyReference(global::Catalog.A reference)
    {
        string system;
        try
        {
            // The property read is guarded, so a throwing or null system name becomes the q string
            // instead of failing.
            system = reference.PipeSystemTypeName ?? Strings.q();
        }
        catch
        {
            system = Strings.q();
        }

        // Yields only Ij, akw or null, so callers can treat a null result as an unclassified
        // reference.
        if (system == Strings.aSu())
        {
            return Strings.Ij();
        }

        if (system == Strings.aSV())
        {
            return Strings.akw();
        }

        return null;
    }

    /// <summary>
    /// Uses the same guarded read as ClassifyReference, but returns the raw name instead of a
    /// category.
    /// </summary>
    private static string ReferenceName(global::Catalog.A reference)
    {
        try
        {
            return reference.PipeSystemTypeName ?? Strings.q();
        }
        catch
        {
            return Strings.q();
        }
    }

    private bool IsCandidate(Z element)
    {
        if (element == null)
        {
            return false;
        }

        // Results are memoised per key in isFlagged. A later call returns the first answer even if
        // exclusion data changed, until Resolve clears the cache.
        var key = GetKey(element);
        if (this.isFlagged.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var kind = GetKind(element);
        // An IsMepCurve element is always a candidate. Any other element must be a family instance
        // of kind yF or yd and pass every exclusion, name, obstruction and ambiguity check. The
        // cheaper tests come first, and && stops at the first one that fails.
        var result = element.IsMepCurve || ((kind == Strings.yF() || kind == Strings.yd()) && element.IsFamilyInstance && !this.IsExcludedDevice(element) && !this.IsExcludedCached(element) && !this.MatchesAnyName(element, this.altitudeKeys) && !this.excludedIds.Contains(key) && this.GetObstructionStatus(element).Item1 == null && !this.IsAmbiguous(element));
        this.isFlagged[key] = result;
        return result;
    }

    private bool IsAmbiguous(Z element)
    {
        var names = this.GetNames(element);
        // The element's two names are joined with es and normalised with ToSearchKey before the
        // token search.
        var text = global::Catalog.NumberFormatter.ToSearchKey((object)(names.Item1 + Strings.es() + names.Item2));
        if (text.Contains(Strings.aSv()) || text.Contains(Strings.aSW()) || text.Contains(Strings.aSw()))
        {
            return true;
        }

        // ClassifyReference only returns Ij or akw, so a count of 2 means the element has
        // references of both categories.
        return GetFilteredChildren(element)
            .Select(new Func<global::Catalog.A, string>(ClassifyReference))
            .Where(new Func<string, bool>(Helpers.Instance.IsNotNull))
            .Distinct()
            .Count() >= 2;
    }

    private Label2 BuildSymbolInfo(Z element)
    {
        var info = new Label2();
        info.Element = element;
        // Defaults are set first so an element without child references still returns usable
        // strings. Name then stays null and matched stays false.
        info.key = Strings.q();
        info.ShortName = Strings.q();
        global::Catalog.A chosen = null;
        // Prefers the first reference that has a non-empty location key. If none has one, chosen
        // keeps the first reference seen.
        foreach (var reference in GetFilteredChildren(element))
        {
            if (this.GetLocationKey(reference).Length > 0)
            {
                chosen = reference;
                break;
            }

            if (chosen == null)
            {
                chosen = reference;
            }
        }

        if (chosen == null)
        {
            return info;
        }

        var location = this.GetLocationKey(chosen);
        info.key = global::Catalog.NumberFormatter.ToSearchKey((object)location);
        info.Name = this.ResolveCategory(chosen);
        info.matched = this.MatchesTokenList(chosen);
        var name = ReferenceName(chosen);
        // Example: location "L" and name "N" give "L" + QP + "N". An empty location is replaced by
        // ant, and an empty name adds nothing. GetShortName later splits on the last QP.
        info.ShortName = (location.Length > 0 ? location : Strings.ant()) + (name.Length > 0 ? Strings.QP() + name : Strings.q());
        return info;
    }

    /// <summary>
    /// Breadth-first search from one reference, following each reference's parents to their owner
    /// elements. It collects every IsMepCurve element it reaches, together with the keys of the
    /// non-curve elements passed on the way.
    /// </summary>
    private List<(Z Target, List<long> Path)> FindReachable(global::Catalog.A start, int limit = 60)
    {
        var found = new List<(Z Target, List<long> Path)>();
        var queue = new Queue<(global::Catalog.A Reference, List<long> Path)>();
        // The start owner is marked visited first, so the search never reports or re-enters the
        // element it began from.
        var visited = new HashSet<long>
        {
            GetKey(start.Owner)
        };
        queue.Enqueue((start, new List<long>()));
        // limit caps visited keys, the start element included. The check runs once per dequeued
        // item, so one expansion can push the count a little past the limit.
        while (queue.Count > 0 && visited.Count < limit)
        {
            var current = queue.Dequeue();
            foreach (var parent in GetFilteredParents(current.Reference))
            {
                var element = parent.Owner;
                var key = GetKey(element);
                if (visited.Contains(key))
                {
                    continue;
                }

                // Non-candidates are not marked visited, so a later route may test them again.
                // Their cached IsCandidate result keeps that cheap.
                if (!this.IsCandidate(element))
                {
                    continue;
                }

                visited.Add(key);
                // IsMepCurve elements end a route. Example: start on curve A, parent owner F is a
                // candidate, then F's other reference leads to curve B. The result is the hit (B,
                // [F]).
                if (element.IsMepCurve)
                {
                    found.Add((element, current.Path));
                    continue;
                }

                // Each expanded element gets a fresh copy of the path, so sibling branches never
                // see each other's additions.
                var path = new List<long>(current.Path);
                path.Add(key);
                foreach (var child in GetFilteredChildren(element))
                {
                    // The reference joined to the one just arrived through is skipped, so the walk
                    // does not turn straight back.
                    if (!AreSameJoint(child, parent))
                    {
                        queue.Enqueue((child, path));
                    }
                }
            }
        }

        return found;
    }

    private static bool IsReserved(string value)
    {
        return value != null && NameSetK.Contains(value);
    }

    private (bool Reached, bool Blocked) EvaluatePair(Z element, global::Catalog.A start, int limit = 5000)
    {
        // Memoised on the pair of element key and start reference Id. pairIds receives the visited
        // set under the same key, and CollectUnionIds reads it from there.
        var cacheKey = (GetKey(element), start.Id);
        if (this.pairCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        var reached = false;
        var blocked = false;
        var ownKey = GetKey(element);
        var visited = new HashSet<long>();
        var queue = new Queue<global::Catalog.A>();
        queue.Enqueue(start);
        while (queue.Count > 0 && visited.Count < limit)
        {
            foreach (var parent in GetFilteredParents(queue.Dequeue()))
            {
                var next = parent.Owner;
                var nextKey = GetKey(next);
                // The element being evaluated is never entered, so the search only explores beyond
                // it through this one reference.
                if (nextKey == ownKey)
                {
                    continue;
                }

                if (visited.Contains(nextKey))
                {
                    continue;
                }

                visited.Add(nextKey);
                // IsMepCurve elements are never tested here and are always walked through. Only
                // other elements can block or reach.
                if (!next.IsMepCurve)
                {
                    // A guarded element (excluded, obstructed, already given a status, or named in
                    // NameSetN) sets blocked, and the walk does not continue past it.
                    if (this.excludedIds.Contains(nextKey) || this.GetObstructionStatus(next).Item1 != null || this.ResolveStatus(next) != null || this.MatchesAnyName(next, NameSetN.ToList()))
                    {
                        blocked = true;
                        continue;
                    }

                    // An excluded-cached element blocks unless the reference leading into it is
                    // named aSX.
                    if (this.IsExcludedCached(next) && GetNameOrEmpty(parent) != Strings.aSX())
                    {
                        blocked = true;
                        continue;
                    }

                    // && binds tighter than ||, so this reads as: excluded device, or (kind yg and
                    // not excluded-cached). Such an element ends the walk. It counts as reached
                    // unless the entry reference's name contains a NameSetO token, in which case
                    // it counts as neither.
                    if (this.IsExcludedDevice(next) || GetKind(next) == Strings.yg() && !this.IsExcludedCached(next))
                    {
                        var matcher = new SubstringMatcher();
                        matcher.Text = ReferenceName(parent);
                        if (NameSetO.Any(new Func<string, bool>(matcher.ContainsText)))
                        {
                            continue;
                        }

                        reached = true;
                        continue;
                    }
                }

                foreach (var child in GetFilteredChildren(next))
                {
                    if (!AreSameJoint(child, parent))
                    {
                        queue.Enqueue(child);
                    }
                }
            }
        }

        // visited includes blocked and reached elements as well as the elements walked through,
        // and is stored whatever the outcome.
        this.pairIds[cacheKey] = visited;
        var result = (reached, blocked);
        this.pairCache[cacheKey] = result;
        return result;
    }

    private HashSet<long> CollectUnionIds()
    {
        var ids = new HashSet<long>();
        // Kinds from NameSetE plus yF are de-duplicated before fetching entries. The list is
        // materialised before the loop runs.
        foreach (var element in NameSetE.Concat(new string[] {
            Strings.yF()
        }).Distinct().SelectMany(new Func<string, IEnumerable<Z>>(this.GetEntriesOf)).ToList())
        {
            var key = GetKey(element);
            if (!element.IsMepCurve && element.IsFamilyInstance)
            {
                if (this.excludedIds.Contains(key) || this.GetObstructionStatus(element).Item1 != null || this.ResolveStatus(element) != null)
                {
                    foreach (var reference in GetFilteredChildren(element))
                    {
                        // References with no parents lead nowhere and are not evaluated.
                        if (GetFilteredParents(reference).Count == 0)
                        {
                            continue;
                        }

                        var outcome = this.EvaluatePair(element, reference, 5000);
                        // Only pairs that neither reach nor block contribute their visited ids.
                        // Resolve stores the union as resolver.Roots.
                        if (!outcome.Reached && !outcome.Blocked && this.pairIds.TryGetValue((key, reference.Id), out var reachedIds))
                        {
                            ids.UnionWith(reachedIds);
                        }
                    }
                }
            }
        }

        return ids;
    }

    private bool ShouldSkip(Z element, global::Catalog.A reference)
    {
        var matcher = new TokenMatcher();
        matcher.Record = reference;
        // A reference named aSX, or one whose tokens include any NameSetJ entry, is never skipped.
        // Otherwise it is skipped only when EvaluatePair reaches and is not blocked.
        if (GetNameOrEmpty(matcher.Record) == Strings.aSX())
        {
            return false;
        }

        if (NameSetJ.Any(new Func<string, bool>(matcher.IsInRecordTokens)))
        {
            return false;
        }

        var outcome = this.EvaluatePair(element, matcher.Record, 5000);
        return outcome.Reached && !outcome.Blocked;
    }

    private bool IsBypassed(global::Catalog.A reference)
    {
        var matcher = new ContainsMatcher();
        // The location key is normalised with ToSearchKey before the NameSetP containment test.
        matcher.First = global::Catalog.NumberFormatter.ToSearchKey((object)this.GetLocationKey(reference));
        if (NameSetP.Any(new Func<string, bool>(matcher.ContainsInFirst)))
        {
            return true;
        }

        matcher.Second = Strings.q();
        // With no device, or a device whose system type name throws or is null, Second stays q for
        // the NameSetO test.
        var device = GetDevice(reference);
        if (device != null)
        {
            try
            {
                matcher.Second = device.SystemTypeName ?? Strings.q();
            }
            catch
            {
                matcher.Second = Strings.q();
            }
        }

        return NameSetO.Any(new Func<string, bool>(matcher.ContainsInSecond));
    }

    private bool IsPathBlocked(Z element, global::Catalog.A reference)
    {
        // ShouldSkip is evaluated first, so IsBypassed only runs for references that would be
        // skipped.
        return this.ShouldSkip(element, reference) && !this.IsBypassed(reference);
    }

    private bool HasConflict(Z element)
    {
        var names = this.GetNames(element);
        // An element whose own joined names classify as akx is a conflict without checking any
        // references.
        if (ClassifyText(string.Concat(names.Item1, Strings.es(), names.Item2)) == Strings.akx())
        {
            return true;
        }

        foreach (var reference in GetFilteredChildren(element))
        {
            var matcher = new TextMatcher();
            if (this.ShouldSkip(element, reference))
            {
                continue;
            }

            // Only references that are not skipped and whose location classifies as akx are
            // examined further.
            if (ClassifyOrNull(this.GetLocationKey(reference)) != Strings.akx())
            {
                continue;
            }

            // The obstacle label and location key are joined with es and normalised. The NameSetL
            // and NameSetM tests below search this text.
            matcher.Text = global::Catalog.NumberFormatter.ToSearchKey((object)string.Concat(GetObstacleLabel(reference), Strings.es(), this.GetLocationKey(reference)));
            if (GetNameOrEmpty(reference) == Strings.aSX())
            {
                return true;
            }

            if (NameSetL.Any(new Func<string, bool>(matcher.HasText)))
            {
                return true;
            }

            // A reference that gets this far is a conflict unless it contains some NameSetM word.
            // Being named aSX or containing a NameSetL text also makes it a conflict earlier.
            if (!NameSetM.Any(new Func<string, bool>(matcher.HasWord)))
            {
                return true;
            }
        }

        return false;
    }

    private static bool AreOpposite(string first, string second)
    {
        // Symmetric: true when one side is akx and the other is Ij or akw. Two akx values, or two
        // of Ij and akw, give false.
        return (first == Strings.akx() && (second == Strings.Ij() || second == Strings.akw())) || (second == Strings.akx() && (first == Strings.Ij() || first == Strings.akw()));
    }

    private static string PairLabel(string first, string second)
    {
        if (!AreOpposite(first, second))
        {
            return Strings.q();
        }

        // Gives the aSx prefix only for opposite pairs, otherwise q, so it can be prefixed to
        // messages unconditionally.
        return Strings.aSx();
    }

    internal List<global::Catalog.RecordHeader> Resolve()
    {
        var resolver = new GroupResolver();
        resolver.Owner = this;
        // All caches are keyed by element keys and reference ids, so they are cleared to keep
        // results from an earlier run out of this one.
        this.baseEntries.Clear();
        this.elementById.Clear();
        this.isFlagged.Clear();
        this.pairCache.Clear();
        this.pairIds.Clear();
        resolver.Nodes = new global::Catalog.OrderedDictionary<long, Label2>();
        foreach (var kind in new[] { Strings.yc(), Strings.xK() })
        {
            foreach (var element in this.FindSources(kind))
            {
                // Only IsMepCurve sources become nodes. When both kinds return the same element,
                // the first info built is kept.
                if (element.IsMepCurve && !resolver.Nodes.ContainsKey(GetKey(element)))
                {
                    resolver.Nodes.Set(GetKey(element), this.BuildSymbolInfo(element));
                }
            }
        }

        var links = new List<(long From, long To, string Description, List<long> Path)>();
        foreach (var node in resolver.Nodes)
        {
            foreach (var reference in GetFilteredChildren(node.Value.Element))
            {
                // Links are directed and kept only when the reached curve is another node. The
                // description is the source key, FR and the reference Id.
                foreach (var hit in this.FindReachable(reference, 60))
                {
                    var target = GetKey(hit.Target);
                    if (target != node.Key && resolver.Nodes.ContainsKey(target))
                    {
                        links.Add((
                            node.Key,
                            target,
                            string.Concat(node.Key.ToString(), Strings.FR(), reference.Id.ToString()),
                            hit.Path
                        ));
                    }
                }
            }
        }

        // Union-find setup: every node starts as its own parent.
        resolver.Parents = new Dictionary<long, long>();
        foreach (var id in resolver.Nodes.Keys())
        {
            resolver.Parents[id] = id;
        }

        foreach (var link in links)
        {
            // Nodes are merged only when SameKey holds for their infos. Other links stay as
            // cross-group links.
            if (SameKey(resolver.Nodes.Get(link.From), resolver.Nodes.Get(link.To)))
            {
                resolver.Parents[resolver.FindRoot(link.From)] = resolver.FindRoot(link.To);
            }
        }

        // Children maps each root to every node id whose FindRoot is that root. Its Count is the
        // group size used by later passes.
        resolver.Children = new Dictionary<long, List<long>>();
        foreach (var id in resolver.Nodes.Keys())
        {
            var root = resolver.FindRoot(id);
            if (!resolver.Children.ContainsKey(root))
            {
                resolver.Children[root] = new List<long>();
            }

            resolver.Children[root].Add(id);
        }

        var pathsByRoot = new Dictionary<long, HashSet<long>>();
        foreach (var link in links)
        {
            // Links inside one group contribute their intermediate element ids to that group's
            // path set.
            if (resolver.FindRoot(link.From) == resolver.FindRoot(link.To))
            {
                var root = resolver.FindRoot(link.From);
                if (!pathsByRoot.ContainsKey(root))
                {
                    pathsByRoot[root] = new HashSet<long>();
                }

                pathsByRoot[root].UnionWith(link.Path);
            }
        }

        var crossLinks = new Dictionary<long, List<(long Root, string Description, long Target, List<long> Path)>>();
        foreach (var link in links)
        {
            var fromRoot = resolver.FindRoot(link.From);
            var toRoot = resolver.FindRoot(link.To);
            // Links between groups are collected under the source root, with the target root,
            // description, target node and path.
            if (fromRoot != toRoot)
            {
                if (!crossLinks.ContainsKey(fromRoot))
                {
                    crossLinks[fromRoot] = new List<(long Root, string Description, long Target, List<long> Path)>();
                }

                crossLinks[fromRoot].Add((toRoot, link.Description, link.To, link.Path));
            }
        }

        resolver.Labels = new global::Catalog.OrderedDictionary<long, (string, string)>();
        // Set before the guarded-element pass below, since it is filled from the EvaluatePair
        // caches that CollectUnionIds builds.
        resolver.Roots = this.CollectUnionIds();
        foreach (var element in NameSetE.Concat(new string[] {
            Strings.yF()
        }).Distinct().SelectMany(new Func<string, IEnumerable<Z>>(resolver.EntriesFor)).ToList())
        {
            var key = GetKey(element);
            if (!element.IsMepCurve && element.IsFamilyInstance)
            {
                // Only guarded elements that HasConflict marks are used, and only through
                // references where IsPathBlocked holds.
                if (this.excludedIds.Contains(key) || this.GetObstructionStatus(element).Item1 != null || this.ResolveStatus(element) != null)
                {
                    if (this.HasConflict(element))
                    {
                        foreach (var reference in GetFilteredChildren(element))
                        {
                            if (!this.IsPathBlocked(element, reference))
                            {
                                continue;
                            }

                            foreach (var hit in this.FindReachable(reference, 60))
                            {
                                var matcher = new PlaceMatcher();
                                var target = GetKey(hit.Target);
                                if (!resolver.Nodes.ContainsKey(target))
                                {
                                    continue;
                                }

                                matcher.Detail = resolver.Nodes.Get(target);
                                // Only target nodes whose Name is Ij or akw, and whose label
                                // matches no NameSetJ entry, tag their group with aSY.
                                if (matcher.Detail.Name == Strings.Ij() || matcher.Detail.Name == Strings.akw())
                                {
                                    if (NameSetJ.Any(new Func<string, bool>(matcher.HasLabel)))
                                    {
                                        continue;
                                    }

                                    var root = resolver.FindRoot(target);
                                    resolver.AddIfUnlinked(root, Strings.aSY(), string.Concat(new string[] { Strings.aSy(), this.BuildDescription(element), Strings.aSZ(), matcher.Detail.Name, Strings.aSz() }));
                                    // Path ids are added to the group even when the group already
                                    // had a label.
                                    foreach (var id in hit.Path)
                                    {
                                        if (!pathsByRoot.ContainsKey(root))
                                        {
                                            pathsByRoot[root] = new HashSet<long>();
                                        }

                                        pathsByRoot[root].Add(id);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        var visited = new HashSet<long>();
        foreach (var element in NameSetR.Concat(NameSetE).Distinct().SelectMany(new Func<string, IEnumerable<Z>>(resolver.EntriesForAlias)).ToList())
        {
            var key = GetKey(element);
            // visited de-duplicates elements that appear under more than one alias kind.
            if (!visited.Add(key))
            {
                continue;
            }

            // Candidates are skipped here, since FindReachable walks straight through them.
            if (element.IsMepCurve || !element.IsFamilyInstance || this.IsCandidate(element))
            {
                continue;
            }

            var references = GetFilteredChildren(element);
            var guarded = this.excludedIds.Contains(key) || this.GetObstructionStatus(element).Item1 != null || this.ResolveStatus(element) != null;
            foreach (var reference in references)
            {
                var category = ClassifyReference(reference);
                if (category == null)
                {
                    continue;
                }

                // For guarded elements a reference is only used when ShouldSkip holds for it.
                if (guarded)
                {
                    if (!this.ShouldSkip(element, reference))
                    {
                        continue;
                    }
                }

                foreach (var hit in this.FindReachable(reference, 60))
                {
                    var matcher = new AliasMatcher();
                    var target = GetKey(hit.Target);
                    if (!resolver.Nodes.ContainsKey(target))
                    {
                        continue;
                    }

                    matcher.Detail = resolver.Nodes.Get(target);
                    if (matcher.Detail.Name == null)
                    {
                        continue;
                    }

                    // Target nodes with no Name, or a reserved Name, are never tagged by this
                    // pass.
                    if (IsReserved(matcher.Detail.Name))
                    {
                        continue;
                    }

                    if (guarded)
                    {
                        if (NameSetJ.Any(new Func<string, bool>(matcher.MatchesLabel)))
                        {
                            continue;
                        }
                    }

                    var root = resolver.FindRoot(target);
                    resolver.AddIfUnlinked(root, string.Concat(category, Strings.eF(), ReferenceName(reference), Strings.dt()), string.Concat(new string[] { Strings.asA(), category, Strings.Xa(), guarded ? Strings.asa() : Strings.q(), this.BuildDescription(element) }));
                    var label = resolver.Labels.Get(root);
                    // Tests the label actually stored for the root, which may come from an earlier
                    // pass. Path ids are only added when it starts with asB.
                    if (label.Item2.StartsWith(Strings.asB(), StringComparison.Ordinal))
                    {
                        foreach (var id in hit.Path)
                        {
                            if (!pathsByRoot.ContainsKey(root))
                            {
                                pathsByRoot[root] = new HashSet<long>();
                            }

                            pathsByRoot[root].Add(id);
                        }
                    }
                }
            }
        }

        foreach (var entry in crossLinks)
        {
            var root = entry.Key;
            var node = resolver.Nodes.Get(root);
            // Groups that are already labelled, or whose root info is matched, are skipped.
            if (resolver.Labels.ContainsKey(root) || node.matched)
            {
                continue;
            }

            var routeCount = entry.Value.Select(Helpers.Instance.GroupName).Distinct().Count();
            var labels = entry.Value.Select(resolver.LabelFor).Distinct().ToList();
            // Needs at least two distinct routes and exactly one distinct target label among this
            // root's cross links.
            if (!(routeCount >= 2 && labels.Count == 1))
            {
                continue;
            }

            // Continues only when this group has fewer members than the CountGroup total over the
            // distinct targets.
            if (resolver.Children[root].Count < entry.Value.Select(Helpers.Instance.GroupFirstId).Distinct().Sum(new Func<long, int>(resolver.CountGroup)))
            {
                var other = resolver.Nodes.Get(entry.Value[0].Root);
                // When the shared label's Item2 equals node.Name, this goes on only if that name
                // is reserved. Otherwise both names must be non-null and at least one reserved.
                if (!(labels[0].Item2 == node.Name ? !IsReserved(node.Name) : node.Name == null || other.Name == null || !IsReserved(node.Name) && !IsReserved(other.Name)))
                {
                    resolver.AddIfUnlinked(root, other.ShortName, string.Concat(new string[] {
                        PairLabel(node.Name, other.Name),
                        labels[0].Item2 == node.Name
                            ? string.Concat(new string[] { Strings.aoG(), node.ShortName, Strings.asc(), other.ShortName, Strings.aMC() })
                            : string.Concat(Strings.asb(), node.Name == Strings.aKy() ? GetShortName(node) : node.Name, Strings.asC(), other.Name == Strings.aKy() ? GetShortName(other) : other.Name),
                        Strings.eF(),
                        global::Catalog.NumberFormatter.IntToText(routeCount),
                        Strings.asD()
                    }));
                }
            }
        }

        // Additions are collected first and applied after the loop, so the Labels.ContainsKey
        // checks in this pass only see labels from earlier passes.
        var pending = new List<(long Root, string Owner, string Message)>();
        foreach (var entry in crossLinks)
        {
            var root = entry.Key;
            var node = resolver.Nodes.Get(root);
            if (resolver.Labels.ContainsKey(root))
            {
                continue;
            }

            foreach (var link in entry.Value.GroupBy(Helpers.Instance.GroupFirstIdAlt).Select(Helpers.Instance.GroupFirstItem))
            {
                var other = resolver.Nodes.Get(link.Root);
                // Pairs where either group is labelled, either name is missing, or the names are
                // equal are skipped. At least one name must be reserved.
                if (resolver.Labels.ContainsKey(link.Root) || node.Name == null || other.Name == null || node.Name == other.Name)
                {
                    continue;
                }

                if (!(IsReserved(node.Name) || IsReserved(other.Name)))
                {
                    continue;
                }

                // A group larger than its target group is not tagged. Equal sizes pass.
                if (resolver.Children[root].Count > resolver.Children[link.Root].Count)
                {
                    continue;
                }

                pending.Add((root, other.ShortName, string.Concat(new string[] {
                    PairLabel(node.Name, other.Name),
                    Strings.asb(),
                    node.Name == Strings.aKy() ? GetShortName(node) : node.Name,
                    Strings.asd(),
                    other.Name == Strings.aKy() ? GetShortName(other) : other.Name,
                    Strings.VY(),
                    global::Catalog.NumberFormatter.LongToText(link.Target),
                    Strings.asE()
                })));
                // At most one pending message per root, taken from the first target group that
                // qualifies.
                break;
            }
        }

        foreach (var item in pending)
        {
            resolver.AddIfUnlinked(item.Root, item.Owner, item.Message);
        }

        foreach (var label in resolver.Labels)
        {
            var filter = new ExcludedIdFilter();
            var root = label.Key;
            // The list starts with the group's members in sorted order. Its first entry becomes
            // the header Id and supplies names, kind and owner.
            filter.ExcludedIds = resolver.Children[root].OrderBy(Helpers.Instance.LongIdentityFifth).ToList();
            if (pathsByRoot.TryGetValue(root, out var path))
            {
                // Path ids that pass filter.IsNotExcluded are appended after the members in sorted
                // order, so path ids also appear in LinkedIds.
                filter.ExcludedIds.AddRange(path.Where(new Func<long, bool>(filter.IsNotExcluded)).OrderBy(Helpers.Instance.LongIdentitySixth));
            }

            var first = resolver.Nodes.Get(filter.ExcludedIds[0]);
            var names = this.GetNames(first.Element);
            var header = new global::Catalog.RecordHeader();
            header.Id = filter.ExcludedIds[0];
            header.LinkedIds = filter.ExcludedIds;
            header.Code = names.Item1;
            header.Name = names.Item2;
            header.Kind = first.Element.CategoryDisplayName ?? Strings.Ke();
            // An owner equal to aKy is shown as pw instead.
            header.Owner = first.Name == Strings.aKy() ? Strings.pw() : first.Name;
            header.Location = Strings.ase();
            header.Status = first.ShortName;
            header.Version = label.Value.Item1;
            header.Remark = this.LookupName(filter.ExcludedIds[0]);
            // The count suffix is added only when more than one id is linked. Example: three ids
            // add eF, "3" and asF.
            header.Region = string.Concat(label.Value.Item2, Strings.QP(), resolver.DescribeGroup(root), filter.ExcludedIds.Count > 1 ? string.Concat(Strings.eF(), global::Catalog.NumberFormatter.IntToText(filter.ExcludedIds.Count), Strings.asF()) : Strings.q());
            this.baseEntries.Add(header);
            foreach (var id in filter.ExcludedIds)
            {
                // Every linked id, including path ids that are not nodes, maps to this header.
                this.elementById[id] = header;
            }
        }

        return this.baseEntries;
    }

    private static string GetShortName(Label2 symbol)
    {
        // Returns asf when ShortName has no QP. Otherwise it returns the text starting three
        // characters after the last QP match begins.
        var index = symbol.ShortName.LastIndexOf(Strings.QP(), StringComparison.Ordinal);
        if (index < 0)
        {
            return Strings.asf();
        }

        return symbol.ShortName.Substring(index + 3);
    }
}
}
