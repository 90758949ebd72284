using System;
using System.Collections.Generic;
using System.Linq;
using Catalog;

namespace Calculator;

/// <summary>
/// Método de varredura e montagem do grafo de tubulação.
/// </summary>
public sealed partial class ReportBuilder
{
    // VARREDURA — monta tudo em um Grafo isolado
    private DataProvider BuildRollup(List<Index> sources)
    {
        // A new resolver is made on every call. Owner lets it call back into this builder, and its
        // SourceLists is the DataProvider that is filled and finally returned.
        RouteResolver resolver = new();
        resolver.Owner = this;
        // These accumulators are instance fields keyed by element key. Clearing them first keeps
        // totals from an earlier call out of this roll-up.
        accumulatedCosts.Clear(); accumulatedUsage.Clear(); fittingCountById.Clear(); rateCache.Clear();
        resolver.SourceLists = new DataProvider();
        // Links is the accounts map of that same DataProvider, so every node stored through
        // resolver.Links also ends up in the returned result.
        resolver.Links = resolver.SourceLists.accounts;

        // BFS global: múltiplos equipamentos por sistema.
        for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
        {
            // sourceIndex is stored on every node and edge so that later passes can get back to
            // this source, and to its score, through sources[sourceIndex].
            Index source = sources[sourceIndex];

            // Cada item é (Conector, Sistema, ChaveDoPai, IndiceNoPai).
            Queue<(Catalog.A, string, long, int?)> queue = new();

            // Each queue item holds the connector to expand, its system, the key of the node that
            // enqueued it, and the index of that node's sample. The source mode starts at the Ij()
            // value and switches to akx() as soon as any holding resolves to that system.
            source.mode = Resources.Strings.Ij();
            foreach (Catalog.A start in source.holdings)
            {
                // ResolveEndpoint picks the system each holding starts in, and that system is
                // recorded against this source before the holding is enqueued.
                var (isPerdido, effectiveAbbr) = resolver.ResolveEndpoint(source, start);
                if (isPerdido == Resources.Strings.akx()) source.mode = Resources.Strings.akx();
                resolver.AddUniqueItem(sourceIndex, isPerdido, effectiveAbbr);
                // Start items name the source owner as parent and carry no sample index. The
                // owner's key is normally not in Links, so later passes get null for the parent
                // and start from the source score.
                queue.Enqueue((start, isPerdido, GetKey(source.owner), null));
            }

            while (queue.Count > 0)
            {
                (Catalog.A, string, long, int?) current = queue.Dequeue();
                string system = current.Item2;
                // Every connector joined to the current one is examined. The first matching branch
                // below decides its fate, and only the node branch enqueues more work.
                foreach (Catalog.A connector in GetFilteredParents(current.Item1))
                {
                    // The filter holds the resolver and the entering connector for the child
                    // predicates used in the branches below.
                    ValidityFilter filter = new ValidityFilter { Resolver = resolver, Reference = connector };
                    Z element = connector.Owner;
                    long key = GetKey(element);

                    // Connectors matching the token list are recorded and linked but never
                    // expanded, so the walk stops at them.
                    if (this.MatchesTokenList(connector))
                    {
                        resolver.SourceLists.seenNames.Add(this.GetLocationKey(connector));
                        this.RecordLinks(connector, null);
                        continue;
                    }

                    string category = this.ResolveCategory(connector);

                    string locationKey = this.GetLocationKey(connector);
                    // An empty location key is replaced here, so the counts below never use an
                    // empty location.
                    if (locationKey == "") locationKey = Resources.Strings.ant();

                    string nameClass = ClassifyByName(connector);
                    string mappedClass = ClassifyOrNull(locationKey);
                    // A mapped class wins when there is one. Otherwise the name-based class is
                    // kept only if it equals Ij() or akw(), and anything else becomes pw().
                    string classification = !string.IsNullOrEmpty(mappedClass) ? mappedClass : nameClass == Resources.Strings.Ij() || nameClass == Resources.Strings.akw() ? nameClass : Resources.Strings.pw();
                    (string, string, string) entryKey = (locationKey, classification, system);
                    // Every connector reached is counted under (location, classification, system),
                    // including terminals and revisits. A connector met twice is therefore counted
                    // twice.
                    resolver.SourceLists.pairCounts.Set(entryKey, resolver.SourceLists.pairCounts.GetValueOrDefault(entryKey, 0) + 1);

                    // Excluded devices become terminal edges and are never expanded.
                    if (this.IsExcludedDevice(element))
                    {
                        // A mismatch message is written only when the device's own category is one
                        // of the three values Ij(), akw() or akx() and differs from the system
                        // that reached it.
                        if ((category == Resources.Strings.Ij() || category == Resources.Strings.akw() || category == Resources.Strings.akx()) && category != system)
                            resolver.SourceLists.nameList.Add(Resources.Strings.anU() + this.BuildDescription(element) + Resources.Strings.anu() + category + Resources.Strings.anV() + locationKey + Resources.Strings.anv() + system + Resources.Strings.anW() + system + Resources.Strings.F());
                        // parentKey and childIndex let later passes find the exact parent sample
                        // whose head feeds this terminal.
                        resolver.SourceLists.positionList.Add(new Edge2
                        {
                            Element = element,
                            key = key,
                            system = system,
                            sourceIndex = sourceIndex,
                            parentKey = current.Item3,
                            childIndex = current.Item4,
                            height = GetHeightInMeters(connector),
                            connector = connector
                        });
                    }
                    else if (resolver.Links.ContainsKey(key))
                    {
                        // An element already stored as a node is reported and ranked but not
                        // expanded again. This check is what keeps the walk from looping around
                        // cycles or processing an element twice.
                        resolver.SourceLists.names.Add(Resources.Strings.anw() + this.BuildDescription(element));
                        resolver.SourceLists.ranks.Add((sourceIndex, key));
                    }
                    else if (key == GetKey(source.owner))
                    {
                        // Reaching the source's own owner records that this source's network leads
                        // back to it.
                        resolver.SourceLists.seenIndexes.Add(sourceIndex);
                    }
                    else if (this.excludedIds.Contains(key))
                    {
                        // Elements in excludedIds are reported together with the source owner and
                        // are not expanded.
                        resolver.SourceLists.codeList.Add(Resources.Strings.anX() + this.BuildDescription(source.owner) + Resources.Strings.anx() + this.BuildDescription(element));
                    }
                    else if (category != Resources.Strings.aKy())
                    {
                        // isPrimary and isFeature exclude each other, and neither applies to a
                        // root. The kind chosen below follows the same priority: root, then
                        // feature, then primary, then ordinary.
                        bool isPrimary = !IsRoot(element) && this.IsExcludedCached(element);
                        bool isFeature = !IsRoot(element) && !isPrimary && this.IsFeatureCached(element);
                        // An element of kind yg() that is not primary is only noted, and the walk
                        // stops there.
                        if (GetKind(element) == Resources.Strings.yg() && !isPrimary)
                        {
                            resolver.SourceLists.seenCodes.Add(this.BuildDescription(element));
                        }
                        else
                        {
                            // The node's kind decides how its children are chosen here and how its
                            // sample losses are computed in the head pass.
                            Account node = new()
                            {
                                Element = element,
                                system = system,
                                sourceIndex = sourceIndex,
                                parentKey = current.Item3,
                                childIndex = current.Item4,
                                entry = connector,
                                height = GetHeightInMeters(connector),
                                kind = IsRoot(element) ? Resources.Strings.alj() : isFeature ? Resources.Strings.all() : isPrimary ? Resources.Strings.Io() : Resources.Strings.alk()
                            };
                            // Only ordinary-kind nodes that pass the type check are marked. Marked
                            // nodes get a pressure batch in the head pass.
                            if (node.kind == Resources.Strings.alk() && this.IsTypeCached(element)) node.isMarked = true;
                            resolver.Links.Set(key, node);
                            // accountIds keeps discovery order. A node is added before any child
                            // it enqueues, so every parent precedes its children, and the head
                            // pass relies on this.
                            resolver.SourceLists.accountIds.Add(key);
                            List<Catalog.A> next;
                            string nextSystem;

                            // A root stays in the same system. More than one outgoing child is
                            // reported as a conflict, but every child is still followed.
                            if (node.kind == Resources.Strings.alj())
                            {
                                next = GetFilteredChildren(element).Where(filter.NotReference).ToList();
                                if (next.Count > 1) this.conflictMessages.Add(Resources.Strings.anY() + this.BuildDescription(element));
                                nextSystem = system;
                            }
                            else if (isFeature)
                            {
                                // A feature reached from the akw() system is reported. Everything
                                // downstream of any feature is switched to akw().
                                if (system == Resources.Strings.akw()) this.conflictMessages.Add(Resources.Strings.any() + this.BuildDescription(element));
                                foreach (Catalog.A linked in this.CollectChildrenWith(element, connector)) resolver.SourceLists.seenNames.Add(this.GetLocationKey(linked));
                                List<Catalog.A> others = GetFilteredChildren(element).Where(filter.IsValidCandidate).ToList();
                                // The predicate is created once per resolver and then reused.
                                // Children without a route name are preferred.
                                next = others.Where(resolver.Predicate ??= new Func<Catalog.A, bool>(resolver.HasNoRouteName)).ToList();
                                // If every candidate has a route name, all candidates are followed
                                // anyway, and a message names the location of the first one.
                                if (next.Count == 0 && others.Count > 0)
                                {
                                    next = others;
                                    this.conflictMessages.Add(Resources.Strings.anZ() + this.BuildDescription(element) + Resources.Strings.anz() + this.GetLocationKey(others[0]) + Resources.Strings.aOA());
                                }
                                if (next.Count == 0) this.conflictMessages.Add(Resources.Strings.aOa() + this.BuildDescription(element));
                                // One item is added per followed child, so a feature with three
                                // children adds three entries.
                                foreach (Catalog.A _ in next)
                                    resolver.AddUniqueItem(sourceIndex, Resources.Strings.akw(), Resources.Strings.aOB() + BuildEntryKey(this, element) + Resources.Strings.aOb());
                                nextSystem = Resources.Strings.akw();
                            }
                            else if (isPrimary)
                            {
                                foreach (Catalog.A linked in this.CollectChildrenWith(element, connector)) resolver.SourceLists.seenNames.Add(this.GetLocationKey(linked));
                                next = GetFilteredChildren(element).Where(filter.HasRouteNotReference).ToList();
                                // A primary is listed when it was entered through a connector
                                // named aOC() or when any followed child has a category. Targets
                                // are distinct names sorted ordinally, and pw() is used for an
                                // empty name or an empty list.
                                if (GetNameOrEmpty(connector) == Resources.Strings.aOC() || next.Any(Helpers.Instance.HasCategory))
                                {
                                    string connectorName = GetNameOrEmpty(connector);
                                    string targets = string.Join(Resources.Strings.hM(), NumberFormatter.SortOrdinal(new HashSet<string>(next.Select(Helpers.Instance.GetNameOrDefault))));
                                    resolver.SourceLists.primaryList.Add(Resources.Strings.aOc() + this.BuildDescription(element) + Resources.Strings.aOD() + (connectorName.Length > 0 ? connectorName : Resources.Strings.pw()) + Resources.Strings.aOd() + (targets.Length > 0 ? targets : Resources.Strings.pw()) + Resources.Strings.aOE());
                                }
                                // A primary with no child to follow is reported but still kept as
                                // a node, with no samples.
                                if (next.Count == 0) this.conflictMessages.Add(Resources.Strings.aOe() + this.BuildDescription(element));
                                nextSystem = system;
                            }
                            else
                            {
                                string kind = GetKind(element);
                                // Ordinary nodes of kind yI() or aFY() go into the secondary list
                                // unless they are marked.
                                if (kind == Resources.Strings.yI() || kind == Resources.Strings.aFY())
                                {
                                    if (!node.isMarked) resolver.SourceLists.secondaryList.Add(this.BuildDescription(element));
                                }
                                foreach (Catalog.A linked in this.CollectChildrenWith(element, connector)) resolver.SourceLists.seenNames.Add(this.GetLocationKey(linked));
                                next = GetFilteredChildren(element).Where(filter.HasRouteNotReferenceAlt).ToList();
                                nextSystem = system;
                            }
                            // Each followed child gets a sample and is enqueued with this node's
                            // key and that sample's index. This lets the child read back exactly
                            // this sample later.
                            foreach (Catalog.A child in next)
                            {
                                node.samples.Add(new Delta
                                {
                                    connector = child,
                                    height = GetHeightInMeters(child)
                                });
                                // The index is Count - 1, taken right after the sample is added,
                                // so the third child gets index 2.
                                queue.Enqueue((child, nextSystem, key, node.samples.Count - 1));
                            }
                        }
                    }
                }
            }
        }

        // Diagnóstico de derivação / galho final
        var seenPositions = new HashSet<(long, string, double, double, double)>();
        // Maps each terminal key to every system it was reached in, so the split test below can
        // spot terminals shared by the Ij() and akw() systems.
        var systemsByKey = new Dictionary<long, HashSet<string>>();
        foreach (var edge in resolver.SourceLists.positionList)
        {
            if (!systemsByKey.TryGetValue(edge.key, out var systems))
                systems = systemsByKey[edge.key] = new HashSet<string>();
            systems.Add(edge.system);
        }
        foreach (var edge in resolver.SourceLists.positionList)
        {
            // Terminals are de-duplicated by key, system and origin rounded to five digits. Adding
            // 0d turns a rounded -0.0 into 0.0, so both signs of zero give the same position.
            var position = (edge.key, edge.system,
                      NumberFormatter.RoundToDigits(edge.connector.OriginX, 5) + 0d,
                      NumberFormatter.RoundToDigits(edge.connector.OriginY, 5) + 0d,
                      NumberFormatter.RoundToDigits(edge.connector.OriginZ, 5) + 0d);
            // Flow is resolved for every edge before the duplicate check, so even a skipped
            // duplicate carries its flow values.
            var (flow, flowSource, nominalValue, flowNote) = ResolveFlowValues(edge.Element, edge.connector, edge.system);
            edge.Flow = flow;
            edge.flowSource = flowSource;
            edge.nominalValue = nominalValue;
            edge.flowNote = flowNote;
            // A repeated position skips sizing and all roll-ups, so the same terminal reached
            // twice at one spot contributes only once.
            if (!seenPositions.Add(position)) continue;
            if (this.computeAllocations)
            {
                var sizing = ResolveSizeAndSource(edge.Element, edge.Flow, edge.connector, edge.system);
                edge.hasAllocation = true;
                edge.allocated = sizing.Item1;
                edge.sizeKey = sizing.Item2;
                edge.sizeNote = sizing.Item3;
                edge.sizeSource = sizing.Item6;
                edge.fullAllocated = edge.allocated;
                edge.isSplit = false;
                // When one terminal sits in both the Ij() and akw() systems, the sizing result's
                // fifth item decides what happens. If it is true, only a note is added. Otherwise
                // the allocation is halved in each system, for example 3.0 becomes 1.5 in each,
                // 3.0 in total.
                if ((edge.system == Resources.Strings.Ij() || edge.system == Resources.Strings.akw()) &&
                    systemsByKey.TryGetValue(edge.key, out var edgeSystems) &&
                    edgeSystems.Contains(Resources.Strings.Ij()) && edgeSystems.Contains(Resources.Strings.akw()))
                {
                    if (sizing.Item5)
                        edge.sizeNote += Resources.Strings.aOF() + edge.system + Resources.Strings.aOf();
                    else
                    {
                        edge.allocated = edge.fullAllocated / 2d;
                        edge.isSplit = true;
                    }
                }
                // Notes are stored per (key, system), so a later edge with the same key and system
                // replaces the earlier note.
                if (!string.IsNullOrEmpty(sizing.Item4))
                    resolver.SourceLists.notes.Set((edge.key, edge.system),
                        this.BuildDescription(edge.Element) + Resources.Strings.sS() + edge.system + Resources.Strings.aOG() + sizing.Item4);
                if (edge.allocated > 0d)
                {
                    // Walks up the parent chain, adding the allocation and counting the size key
                    // at each step. The first key not in Links, normally the source owner, is
                    // still credited before the loop breaks.
                    long ancestor = edge.parentKey;
                    while (true)
                    {
                        accumulatedUsage.Set(ancestor, accumulatedUsage.GetValueOrDefault(ancestor, 0d) + edge.allocated);
                        var counts = fittingCountById.GetOrAdd(ancestor, new OrderedDictionary<string, int>());
                        counts.Set(edge.sizeKey, counts.GetValueOrDefault(edge.sizeKey, 0) + 1);
                        if (!resolver.Links.ContainsKey(ancestor)) break;
                        ancestor = resolver.Links.Get(ancestor).parentKey;
                    }
                }
            }
            // Terminals without positive flow get a status message and add nothing to the flow
            // totals.
            if (edge.Flow <= 0d)
            {
                resolver.SourceLists.statuses.Set((edge.key, edge.system),
                    this.BuildDescription(edge.Element) + Resources.Strings.sS() + edge.system + Resources.Strings.ss());
                continue;
            }
            // Adds the flow to every node ancestor and then once more to the key that ends the
            // chain. For example, flow 2 under node B, whose parent A is a top node, adds 2 to B,
            // to A and to A's parent key.
            long flowAncestor = edge.parentKey;
            while (resolver.Links.ContainsKey(flowAncestor))
            {
                accumulatedCosts.Set(flowAncestor, accumulatedCosts.GetValueOrDefault(flowAncestor, 0d) + edge.Flow);
                flowAncestor = resolver.Links.Get(flowAncestor).parentKey;
            }
            accumulatedCosts.Set(flowAncestor, accumulatedCosts.GetValueOrDefault(flowAncestor, 0d) + edge.Flow);
        }
        // Perda de carga + vazão acumulada por grupo
        foreach (var nodeKey in resolver.SourceLists.accountIds)
        {
            // Extents are recorded for features, primaries, and ordinary nodes not excluded by
            // kind or as a device, each with its own label. Roots get none.
            var node = resolver.Links.Get(nodeKey);
            if (node.kind == Resources.Strings.all())
            {
                double flow = accumulatedCosts.GetValueOrDefault(nodeKey, 0d);
                resolver.SourceLists.extents.Set(nodeKey, (flow, ComputeVelocityFactor(nodeKey, flow), Resources.Strings.aOg()));
                // The feature's message reports its rolled-up flow next to the value of the
                // nearest ancestor with a route, or pw() when there is none.
                long? routeAncestor = resolver.FindAncestorWithRoute(node.parentKey);
                resolver.SourceLists.tertiaryList.Add(Resources.Strings.anZ() + this.BuildDescription(node.Element) + Resources.Strings.aOH() + FormatValue(flow, 2) + Resources.Strings.aOh() + (routeAncestor.HasValue ? FormatValue(GetValueOrZero(resolver.Links.Get(routeAncestor.Value).Element), 2) : Resources.Strings.pw()));
            }
            else if (node.kind == Resources.Strings.Io())
            {
                double flow = accumulatedCosts.GetValueOrDefault(nodeKey, 0d);
                resolver.SourceLists.extents.Set(nodeKey, (flow, ComputeVelocityFactor(nodeKey, flow), Resources.Strings.aOI()));
            }
            else if (node.kind == Resources.Strings.alk() && !NameSetH.Contains(GetKind(node.Element)) && !IsExcludedDevice(node.Element))
            {
                double flow = accumulatedCosts.GetValueOrDefault(nodeKey, 0d);
                resolver.SourceLists.extents.Set(nodeKey, (flow, ComputeVelocityFactor(nodeKey, flow), Resources.Strings.aOi()));
            }
        }
        foreach (Index source in sources)
        {
            // Source totals are read under the owner's key, which the chain walks above credit at
            // the end of each chain.
            double flow = accumulatedCosts.GetValueOrDefault(GetKey(source.owner), 0d);
            source.totalFlow = flow;
            source.velocityFactor = ComputeVelocityFactor(GetKey(source.owner), flow);
            resolver.SourceLists.extents.Set(GetKey(source.owner), (flow, source.velocityFactor.Value, Resources.Strings.aOJ()));
        }

        // Carga nos Pipe Segments
        foreach (long nodeKey in resolver.SourceLists.accountIds)
        {
            // Runs in accountIds order, so a parent's sample heads are final before any child
            // reads them.
            var node = resolver.Links.Get(nodeKey);
            var source = sources[node.sourceIndex];
            var parent = resolver.Links.GetValueOrDefault(node.parentKey, null);
            // A node whose parent is not in Links starts at the source score, with no inherited
            // gain or corrections. Otherwise it inherits the head and running totals of the exact
            // parent sample it came from.
            double inletHead = parent == null ? source.score : parent.samples[node.childIndex.Value].head;
            node.inheritedGain = parent == null ? 0d : parent.samples[node.childIndex.Value].totalGain;
            node.inheritedCorrection = parent == null ? 0d : parent.samples[node.childIndex.Value].totalCorrection;
            node.inheritedStaticCorrection = parent == null ? 0d : parent.samples[node.childIndex.Value].totalStaticCorrection;
            // currentVariant is instance state; it holds this node's system while the calls below
            // run.
            this.currentVariant = node.system;
            node.inletHead = inletHead;
            // Pressure is head minus height. For example, inlet head 40 at height 3 gives 37.
            node.pressure = inletHead - node.height;
            var element = node.Element;
            if (node.kind == Resources.Strings.alj())
            {
                var segment = this.GetPipeSegment(element, node.system);
                node.segment = segment;
                double setupLoss = 0d;
                // Only a top-level root, whose parent is outside Links, gets the setup term: one
                // unit of head loss added to each sample.
                if (this.includeTopLevelSetup && !resolver.Links.ContainsKey(node.parentKey))
                {
                    node.setupFactor = 1d;
                    setupLoss = 1d * segment.unitHeadLoss;
                }
                foreach (var sample in node.samples)
                {
                    // Root loss is unit loss times length plus setup. For example, 0.02 × 10 +
                    // 0.02 = 0.22.
                    sample.loss = segment.unitHeadLoss * segment.length + setupLoss;
                    sample.note = setupLoss != 0d ? Resources.Strings.aOj() + FormatValue(1d, 2) + Resources.Strings.aOK() + FormatValue(setupLoss, 4) + Resources.Strings.amU() : Resources.Strings.q();
                }
            }
            else if (node.kind == Resources.Strings.all())
            {
                var (role, label) = resolver.ResolveRouteLabels(element);
                double flow = this.accumulatedCosts.GetValueOrDefault(nodeKey, 0d);
                double velocityFactor = this.ComputeVelocityFactor(nodeKey, flow);
                long? routeAncestor = resolver.FindAncestorWithRoute(node.parentKey);
                // The third item of the main run summary is the loss shared by all samples. Each
                // sample adds its own leg loss and the reserve on top of it.
                var mainRun = resolver.BuildRouteSummary(routeAncestor.HasValue ? resolver.Links.Get(routeAncestor.Value).Element : null, Resources.Strings.TQ(), velocityFactor);
                var (reading, readingLabel) = this.FindReading(element, this.lineCodes);
                double reserve;
                string reserveSource;
                // Without a reading, the reserve depends on role: flowRate for the aOk() role and
                // pressureLimit otherwise. A reading overrides both.
                if (!reading.HasValue)
                {
                    reserve = role == Resources.Strings.aOk() ? this.flowRate : this.pressureLimit;
                    reserveSource = role == Resources.Strings.aOk() ? Resources.Strings.aOl() : Resources.Strings.aOL();
                }
                else
                {
                    reserve = reading.Value;
                    reserveSource = Resources.Strings.aOM() + readingLabel + Resources.Strings.aMC();
                }
                var annotation = new Annotation
                {
                    Element = element,
                    role = role,
                    Label = label,
                    flow = flow,
                    velocityFactor = velocityFactor,
                    anchor = mainRun,
                    reserve = reserve,
                    reserveSource = reserveSource,
                    pressure = node.pressure,
                    sourceIndex = node.sourceIndex
                };
                foreach (var sample in node.samples)
                {
                    var leg = resolver.BuildRouteSummary(this.FindMainSource(sample.connector, Resources.Strings.akw(), 8), Resources.Strings.akp(), velocityFactor);
                    annotation.legs.Add(leg);
                    // For example, main run 1.2, leg 0.8 and reserve 10 give a sample loss of
                    // 12.0.
                    sample.loss = mainRun.Item3 + leg.Item3 + reserve;
                    sample.note = Resources.Strings.aOm() + label + Resources.Strings.aON() + FormatValue(mainRun.Item3 + leg.Item3, 4) + Resources.Strings.aOn() + FormatValue(mainRun.Item3, 4) + Resources.Strings.aOO() + FormatValue(leg.Item3, 4) + Resources.Strings.aOo() + FormatValue(reserve, 3);
                }
                // With no samples, the maximum loss falls back to the main run loss plus the
                // reserve.
                annotation.maxLoss = node.samples.Count > 0 ? node.samples.Max(new Func<Delta, double>(Helpers.Instance.GetMeasure)) : mainRun.Item3 + reserve;
                // The 1e-9 tolerance keeps a pressure equal to inletHeight from raising the
                // warning.
                if (role == Resources.Strings.aOk() && this.inletHeight.HasValue && node.pressure < this.inletHeight.Value - 1e-9)
                {
                    node.warning = Resources.Strings.aOP();
                    annotation.warning = Resources.Strings.aOp() + FormatValue(node.pressure, 2) + Resources.Strings.aOQ() + FormatValue(this.inletHeight.Value, 2) + Resources.Strings.amU();
                }
                resolver.SourceLists.legs.Add(annotation);
                node.annotation = annotation;
            }
            else if (node.kind == Resources.Strings.Io())
            {
                var labels = this.CollectLabels(element);
                double flow = this.accumulatedCosts.GetValueOrDefault(nodeKey, 0d);
                var flag = new Flag
                {
                    Element = element,
                    key = nodeKey,
                    sourceIndex = node.sourceIndex,
                    system = node.system,
                    flow = flow,
                    velocityFactor = this.ComputeVelocityFactor(nodeKey, flow),
                    setHeight = labels.Item1.GetValueOrDefault(),
                    Label = labels.Item2,
                    isDefault = !labels.Item1.HasValue,
                    pressure = node.pressure,
                    note = labels.Item4
                };
                // A primary adds no loss but adds its set height as gain to every sample, so heads
                // downstream rise by that amount. When there is no label value, the gain is 0.
                foreach (var sample in node.samples)
                {
                    sample.loss = 0d;
                    sample.gain = flag.setHeight;
                    sample.note = Resources.Strings.aOq() + FormatValue(flag.setHeight, 2) + Resources.Strings.aOR() + (labels.Item1.HasValue ? labels.Item2 : labels.Item2 + Resources.Strings.aOr()) + Resources.Strings.dt();
                }
                // A pressure below -1e-9 flags the primary as negative; tiny rounding just under
                // zero does not.
                if (node.pressure < -1e-9) flag.isNegative = true;
                resolver.SourceLists.orders.Add(flag);
                node.flag = flag;
            }
            else
            {
                // Ordinary nodes fall back to the segment of the nearest route ancestor when
                // FindMainSource finds nothing for a sample.
                long? routeAncestor = resolver.FindAncestorWithRoute(node.parentKey);
                var inheritedSegment = routeAncestor.HasValue ? resolver.Links.Get(routeAncestor.Value).segment : null;
                bool hasClearance = this.IsPrimaryHazard(element);
                foreach (var sample in node.samples)
                {
                    // Each sample's loss is a factor times the unit head loss of its segment. With
                    // no segment the unit loss, and so the loss, is 0.
                    var computed = this.ComputeValue(element, node.entry, sample.connector);
                    double factor = computed.Item1;
                    if (!string.IsNullOrEmpty(computed.Item3)) this.namesById.Set(nodeKey, this.BuildDescription(element) + Resources.Strings.sM() + computed.Item3 + Resources.Strings.aOS());
                    var mainSource = this.FindMainSource(sample.connector, node.system, 8);
                    var segment = mainSource != null ? this.GetPipeSegment(mainSource, node.system) : inheritedSegment;
                    double unitLoss = segment != null ? segment.unitHeadLoss : 0d;
                    sample.note = (string.IsNullOrEmpty(computed.Item2) ? Resources.Strings.aOs() : computed.Item2) + (mainSource != null ? Resources.Strings.q() : Resources.Strings.aOT());
                    // A top-level node adds one to the factor. For example, factor 2.5 with unit
                    // loss 0.04 becomes 3.5, giving a loss of 0.14.
                    if (this.includeTopLevelSetup && !resolver.Links.ContainsKey(node.parentKey))
                    {
                        factor++;
                        node.setupFactor = 1d;
                        sample.note += Resources.Strings.aOt() + FormatValue(1d, 2) + Resources.Strings.EI();
                    }
                    sample.loss = factor * unitLoss;
                    sample.factor = factor;
                    sample.unitLoss = unitLoss;
                    // For hazard elements, a height result with no reason replaces the loss with
                    // its head plus any setup extra. The factor is then recomputed as loss /
                    // unitLoss unless the unit loss is effectively zero. The note is replaced in
                    // either case.
                    if (hasClearance)
                    {
                        var result = BuildHeightResult(element, node.system, segment, unitLoss);
                        this.AlternateResults.Set(nodeKey, result);
                        // extra is 1 when the setup term was added above and 0 otherwise.
                        double extra = factor - computed.Item1;
                        if (result.reason == null)
                        {
                            this.namesById.Remove(nodeKey);
                            sample.loss = result.head + extra * unitLoss;
                            sample.factor = unitLoss > 1e-12 ? sample.loss / unitLoss : factor;
                        }
                        sample.note = result.detail + (extra > 0d ? Resources.Strings.aOt() + FormatValue(extra, 2) + Resources.Strings.EI() : Resources.Strings.q()) + (mainSource != null ? Resources.Strings.q() : Resources.Strings.aOT());
                    }
                }
                if (node.isMarked)
                {
                    var candidates = this.CollectCandidates(element);
                    double? limit = candidates.Item1;
                    // A marked node with no diameter entry has every sample's loss and factor set
                    // to zero, and its name note removed.
                    if (!this.diameterById.ContainsKey(nodeKey))
                    {
                        this.namesById.Remove(nodeKey);
                        foreach (var sample in node.samples)
                        {
                            sample.factor = 0d;
                            sample.loss = 0d;
                            sample.note = Resources.Strings.aOU() + this.pipeMaterial + Resources.Strings.aOu();
                        }
                    }
                    var batch = new Batch
                    {
                        Element = element,
                        key = nodeKey,
                        sourceIndex = node.sourceIndex,
                        system = node.system,
                        limit = limit,
                        limitSource = candidates.Item2,
                        missingLimit = !limit.HasValue,
                        pressure = node.pressure,
                        staticPressure = source.score + node.inheritedGain + node.inheritedStaticCorrection - node.height
                    };
                    foreach (var sample in node.samples)
                    {
                        // Pressure uses the sample's own loss and height. Static pressure ignores
                        // losses and uses only the score, inherited gain, inherited static
                        // correction and height.
                        double pressure = inletHead - sample.loss - sample.height;
                        double staticPressure = source.score + node.inheritedGain + node.inheritedStaticCorrection - sample.height;
                        // A correction is negative and only appears when pressure exceeds the
                        // limit by more than 1e-9; it pulls the pressure down to the limit. For
                        // example, limit 30 and pressure 35 give -5 and an adjusted 30.
                        double correction = limit.HasValue && pressure > limit.Value + 1e-9 ? limit.Value - pressure : 0d;
                        double staticCorrection = limit.HasValue && staticPressure > limit.Value + 1e-9 ? limit.Value - staticPressure : 0d;
                        sample.correction = correction;
                        sample.staticCorrection = staticCorrection;
                        sample.note += (correction != 0d ? Resources.Strings.aOw() + FormatValue(pressure, 2) + Resources.Strings.sM() + FormatValue(pressure + correction, 2) + Resources.Strings.aOX() + FormatValue(limit.Value, 2) + Resources.Strings.dt() : limit.HasValue ? Resources.Strings.aOv() + FormatValue(pressure, 2) + Resources.Strings.aOW() + FormatValue(limit.Value, 2) + Resources.Strings.amU() : Resources.Strings.aOV());
                        batch.points.Add(new Point2
                        {
                            pressure = pressure,
                            adjustedPressure = pressure + correction,
                            correction = correction,
                            staticPressure = staticPressure,
                            weight = staticPressure + staticCorrection,
                            loss = sample.loss
                        });
                    }
                    // A missing limit decides the status first. Otherwise the status depends on
                    // whether any point passes HasNonZeroValue.
                    batch.status = !limit.HasValue ? Resources.Strings.aOy() : batch.points.Any(Helpers.Instance.HasNonZeroValue) ? Resources.Strings.aOY() : Resources.Strings.aOx();
                    resolver.SourceLists.batches.Add(batch);
                    node.batch = batch;
                }
            }
            foreach (var sample in node.samples)
            {
                // Outgoing head is inlet head minus loss plus gain plus correction, for example 40
                // - 0.5 + 0 - 5 = 34.5. The running totals add this sample's terms to the
                // inherited ones so children can read them.
                sample.head = inletHead - sample.loss + sample.gain + sample.correction;
                sample.totalGain = node.inheritedGain + sample.gain;
                sample.totalCorrection = node.inheritedCorrection + sample.correction;
                sample.totalStaticCorrection = node.inheritedStaticCorrection + sample.staticCorrection;
            }
        }

        // Carga nos edges
        foreach (var edge in resolver.SourceLists.positionList)
        {
            // Terminals read head from their parent sample the same way nodes do, or start at the
            // source score when the parent is not in Links.
            var source = sources[edge.sourceIndex];
            var parent = resolver.Links.GetValueOrDefault(edge.parentKey, null);
            var head = parent == null ? source.score : parent.samples[edge.childIndex.Value].head;
            var gain = parent == null ? 0d : parent.samples[edge.childIndex.Value].totalGain;
            var correction = parent == null ? 0d : parent.samples[edge.childIndex.Value].totalCorrection;
            var staticCorrection = parent == null ? 0d : parent.samples[edge.childIndex.Value].totalStaticCorrection;
            edge.inheritedGain = gain;
            edge.Pressure = head - edge.height;
            edge.staticPressure = source.score + gain + staticCorrection - edge.height;
            // HeadLoss is the drop from the score, plus inherited gain and correction, to the
            // arriving head. For example, score 50, gain 0, correction 0 and head 42 give 8.
            edge.HeadLoss = source.score + gain + correction - head;
            var positionKey = (edge.key, edge.system);
            // For each (key, system), only the edge with the lowest pressure is kept.
            if (!resolver.SourceLists.positions.ContainsKey(positionKey) || edge.Pressure < resolver.SourceLists.positions.Get(positionKey).Pressure)
                resolver.SourceLists.positions.Set(positionKey, edge);
        }

        // terminais por ancestral
        resolver.Depths = new Dictionary<long, int>();
        // Counts, for every node ancestor, how many terminal edges lie below it.
        // Duplicate-position edges count too, because this loop does not check positions.
        foreach (var edge in resolver.SourceLists.positionList)
        {
            for (long ancestor = edge.parentKey; resolver.Links.ContainsKey(ancestor); ancestor = resolver.Links.Get(ancestor).parentKey)
            {
                int count;
                resolver.Depths[ancestor] = (resolver.Depths.TryGetValue(ancestor, out count) ? count : 0) + 1;
            }
        }

        // Agrupamento de derivações divergentes
        foreach (long nodeKey in resolver.SourceLists.accountIds)
        {
            var node = resolver.Links.Get(nodeKey);
            var element = node.Element;
            string kind = GetKind(element);
            // Only roots, and non-excluded ordinary nodes of kind yF() or yd(), are grouped.
            if (node.kind != Resources.Strings.alj() && !(node.kind == Resources.Strings.alk() && (kind == Resources.Strings.yF() || kind == Resources.Strings.yd()) && !this.IsExcludedCached(element)))
                continue;
            // Children passing HasNoItems become the node's bucket items; a node with none gets no
            // bucket.
            var branches = GetFilteredChildren(element).Where(Helpers.Instance.HasNoItems).ToList();
            if (branches.Count == 0) continue;
            resolver.SourceLists.buckets.GetOrAdd(nodeKey, new Bucket { key = nodeKey }).items = branches;
            // When GetDepth reports no terminal below this node, ancestors are given buckets
            // carrying this node's key, going up the chain for as long as they also report depth
            // zero.
            if (resolver.GetDepth(nodeKey) != 0) continue;
            for (long ancestor = node.parentKey; resolver.Links.ContainsKey(ancestor) && resolver.GetDepth(ancestor) == 0; ancestor = resolver.Links.Get(ancestor).parentKey)
                resolver.SourceLists.buckets.GetOrAdd(ancestor, new Bucket { key = nodeKey });
        }

        // Índices de roll-up
        resolver.SourceLists.flows = new Dictionary<long, double>(accumulatedCosts
                          .ToDictionary(entry => entry.Key, entry => entry.Value));
        // The roll-ups are copied into new dictionaries, so clearing the accumulators at the start
        // of the next call does not empty the returned totals.
        resolver.SourceLists.lengths = accumulatedUsage
                          .ToDictionary(entry => entry.Key, entry => entry.Value);
        resolver.SourceLists.tallies = fittingCountById
                          .ToDictionary(entry => entry.Key, entry => entry.Value);

        return resolver.SourceLists;
    }
    /// <summary>
    /// Gathers, breadth-first, the keys of elements reachable from start. The source owner,
    /// excludedIds, token-matched connectors, excluded devices and non-excluded yg() elements are
    /// neither collected nor expanded. The reached set stops cycles, and the set is empty when
    /// nothing qualifies.
    /// </summary>
    private HashSet<long> CollectReachableKeys(Index source, Catalog.A start)
    {
        var sourceKey = GetKey(source.owner);
        var reached = new HashSet<long>();
        var queue = new Queue<Catalog.A>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            foreach (Catalog.A connector in GetFilteredParents(queue.Dequeue()))
            {
                Z element = connector.Owner;
                long key = GetKey(element);
                if (key != sourceKey && !reached.Contains(key) && !this.excludedIds.Contains(key) && !MatchesTokenList(connector) && !this.IsExcludedDevice(element) && (GetKind(element) != Resources.Strings.yg() || this.IsExcludedCached(element)))
                {
                    reached.Add(key);
                    foreach (Catalog.A child in GetFilteredChildren(element))
                    {
                        // Children on the same joint as the entering connector are skipped, so the
                        // walk does not step back the way it came.
                        if (!AreSameJoint(child, connector)) queue.Enqueue(child);
                    }
                }
            }
        }
        return reached;
    }
    private static Z GetFirstPart(Catalog.A connector)
    {
        // Returns the owner of the first connector GetFilteredParents yields, or null when it
        // yields none.
        foreach (Catalog.A linked in GetFilteredParents(connector)) return linked.Owner;
        return null;
    }
}
