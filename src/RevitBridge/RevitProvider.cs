/*
 * Adapts a Revit Document and its Application to the Catalog.D interface, so that callers can
 * query elements, parameters, connectors, categories, definitions, bindings, the shared-parameter
 * file and the active view without touching Revit types. Each query wraps the Revit object it
 * finds in one of the nested adapter classes. Elements and connectors go through per-provider
 * caches, so the same Revit object always comes back as the same adapter. Parameters, categories,
 * definitions, bindings, segments and views are wrapped fresh on every call. Every write
 * (parameter set or clear, binding insert, regeneration, view overrides) first calls
 * EnsureTransaction, which starts one named Transaction lazily; the provider never commits or
 * rolls it back, so ending it is left to whoever reads CurrentTransaction.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitBridge
{
    // The Revit-backed provider: a Revit Document adapted to the typed facade
    // over elements, parameters, connectors, categories, definitions, bindings,
    // the shared-parameter file and the active view. Write commands run inside
    // a single Revit transaction that the first mutation opens.
    internal sealed class RevitProvider : Catalog.D
    {
        /// <summary>
        /// Parameter ids kept as raw BuiltInParameter integers. This one is read from a family in
        /// PartTypeName; the next is read from an element in PipeSegment.
        /// </summary>
        private const BuiltInParameter FamilyPartTypeParameter = (BuiltInParameter)(-1114206);

        private const BuiltInParameter PipeSegmentParameter = (BuiltInParameter)(-1140277);

        /// <summary>
        /// Used only by ConnectorParameterValue, wrapped in an ElementId as a key into a
        /// connector's family connector info.
        /// </summary>
        private const BuiltInParameter ConnectorRadiusParameter = (BuiltInParameter)(-1140246);

        /// <summary>
        /// This one and ConnectorFlowParameter are used only by FlowRate, again as ElementId keys
        /// into family connector info.
        /// </summary>
        private const BuiltInParameter FlowConfigurationParameter = (BuiltInParameter)(-1140249);

        private const BuiltInParameter ConnectorFlowParameter = (BuiltInParameter)(-1140213);

        /// <summary>
        /// The wrapped document. Every collector, lookup and override call in this class and its
        /// nested adapters goes through it.
        /// </summary>
        private readonly Document document;

        /// <summary>
        /// Taken from doc.Application in the constructor; it backs CreateInstanceBinding and the
        /// shared-parameter file members.
        /// </summary>
        private readonly Application application;

        // The name of the single transaction, passed by the host.
        private readonly string transactionName;

        /// <summary>
        /// Null until the first write calls EnsureTransaction. After that this class sets it once
        /// and never replaces or clears it.
        /// </summary>
        public Transaction CurrentTransaction { get; private set; }

        // The element identity cache: one adapter per ElementId value for the
        // life of this provider.
        private readonly Dictionary<long, ElementItem> elementCache = new Dictionary<long, ElementItem>();

        // The connector identity cache, keyed by the owner's ElementId value
        // (long.MinValue for a connector without owner) plus Connector.Id.
        private readonly Dictionary<(long, int), ConnectorItem> connectorCache = new Dictionary<(long, int), ConnectorItem>();

        /// <summary>
        /// Starts no transaction, so a read-only session never opens one. doc must be non-null,
        /// since doc.Application is read here.
        /// </summary>
        public RevitProvider(Document doc, string transactionName)
        {
            document = doc;
            application = doc.Application;
            this.transactionName = transactionName;
        }

        internal Document Document
        {
            get { return document; }
        }

        // Opens the single transaction the first time a mutating command runs;
        // every later write joins the same one.
        internal void EnsureTransaction()
        {
            // After the first write has set CurrentTransaction, every later call returns here, so
            // all writes share that one transaction.
            if (CurrentTransaction != null)
                return;
            // The name comes from the host through the constructor.
            CurrentTransaction = new Transaction(document, transactionName);
            CurrentTransaction.Start();
        }

        /// <summary>
        /// Null maps to null. Otherwise the cache key is element.Id.Value, so a later Element
        /// object with the same id gets the first adapter, and that adapter keeps the first Element
        /// reference. For example, GetElementById(42) called twice returns the same ElementItem
        /// instance.
        /// </summary>
        internal ElementItem GetElementItem(Element element)
        {
            if (element == null)
                return null;
            long id = element.Id.Value;
            if (!elementCache.TryGetValue(id, out ElementItem item))
            {
                item = new ElementItem(this, element);
                elementCache[id] = item;
            }
            return item;
        }

        /// <summary>
        /// Connector ids are only unique within their owner, so the key pairs the owner's id with
        /// Connector.Id. Connector 1 on element 100 and connector 1 on element 200 become keys
        /// (100, 1) and (200, 1). All connectors without an owner share long.MinValue, so two of
        /// them with the same Id map to one adapter.
        /// </summary>
        internal ConnectorItem GetConnectorItem(Connector connector)
        {
            if (connector == null)
                return null;
            Element owner = connector.Owner;
            long ownerId = owner != null ? owner.Id.Value : long.MinValue;
            (long, int) key = (ownerId, connector.Id);
            if (!connectorCache.TryGetValue(key, out ConnectorItem item))
            {
                item = new ConnectorItem(this, connector);
                connectorCache[key] = item;
            }
            return item;
        }

        /// <summary>
        /// The name must match a BuiltInCategory member with exact case, since ignoreCase is false.
        /// Enum.TryParse also accepts numeric or comma-joined text, and IsDefined rejects any
        /// result that is not a single defined member. The out value is preset so it is assigned on
        /// the early false path for a null or empty name.
        /// </summary>
        private static bool TryParseCategory(string name, out BuiltInCategory category)
        {
            category = (BuiltInCategory)(-1);
            return !string.IsNullOrEmpty(name)
                && Enum.TryParse(name, false, out category)
                && Enum.IsDefined(typeof(BuiltInCategory), category);
        }

        public string Title
        {
            get { return document.Title; }
        }

        /// <summary>
        /// An unknown or empty category name gives an empty list here, whereas GetCategory throws
        /// for the same input. Only instances are collected, not element types, and each goes
        /// through the element cache.
        /// </summary>
        public IList<Calculator.Z> GetElementsByCategory(string categoryName)
        {
            List<Calculator.Z> result = new List<Calculator.Z>();
            if (!TryParseCategory(categoryName, out BuiltInCategory category))
                return result;
            foreach (Element element in new FilteredElementCollector(document)
                .OfCategory(category).WhereElementIsNotElementType())
                result.Add(GetElementItem(element));
            return result;
        }

        /// <summary>
        /// A missing id makes document.GetElement return null, which GetElementItem turns into
        /// null.
        /// </summary>
        public Calculator.Z GetElementById(long id)
        {
            return GetElementItem(document.GetElement(new ElementId(id)));
        }

        /// <summary>
        /// Returned as stored by Revit, in internal length units, with no conversion.
        /// </summary>
        public double GetProjectBasePointElevation()
        {
            return BasePoint.GetProjectBasePoint(document).Position.Z;
        }

        /// <summary>
        /// Converts a pressure from Revit internal units to Pascals.
        /// </summary>
        public double ConvertPressureFromInternal(double value)
        {
            return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Pascals);
        }

        /// <summary>
        /// Converts a flow from Revit internal units to litres per second; FlowRate uses this for
        /// both of its sources.
        /// </summary>
        public double ConvertFlowFromInternal(double value)
        {
            return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.LitersPerSecond);
        }

        /// <summary>
        /// An unparsable name throws an ArgumentException whose message is Strings.cmI() followed
        /// by the name. A valid category that the document lacks returns null.
        /// </summary>
        public Catalog.B GetCategory(string categoryName)
        {
            if (!TryParseCategory(categoryName, out BuiltInCategory builtInCategory))
                throw new ArgumentException(Strings.cmI() + categoryName);
            Category category = Category.GetCategory(document, builtInCategory);
            return category == null ? null : new CategoryItem(category);
        }

        /// <summary>
        /// The text goes through the Guid constructor, so malformed text throws FormatException
        /// before any lookup. Null when the document has no shared parameter with that GUID.
        /// </summary>
        public Catalog.b GetSharedParameter(string guid)
        {
            SharedParameterElement sharedParameter = SharedParameterElement.Lookup(document, new Guid(guid));
            return sharedParameter == null ? null : DefinitionItem.Create(sharedParameter.GetDefinition());
        }

        /// <summary>
        /// One entry per binding in the map, in iterator order. A null key still adds a null entry,
        /// so the list length matches the number of bindings visited.
        /// </summary>
        public IList<Catalog.b> GetBoundParameters()
        {
            List<Catalog.b> result = new List<Catalog.b>();
            DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                result.Add(definition == null ? null : DefinitionItem.Create(definition));
            }
            return result;
        }

        /// <summary>
        /// A linear scan of every ParameterElement that returns the first whose Name equals the
        /// text exactly (case-sensitive). Null when none matches.
        /// </summary>
        public Catalog.b FindParameterByName(string name)
        {
            foreach (Element element in new FilteredElementCollector(document)
                .OfClass(typeof(ParameterElement)).ToElements())
                if (element.Name == name)
                    return DefinitionItem.Create(((ParameterElement)element).GetDefinition());
            return null;
        }

        /// <summary>
        /// The argument must be a DefinitionItem from this file, or the cast throws
        /// InvalidCastException. Null when the definition has no binding in the document.
        /// </summary>
        public Catalog.C GetBinding(Catalog.b definitionItem)
        {
            Binding binding = document.ParameterBindings[((DefinitionItem)definitionItem).definition];
            return binding == null ? null : new BindingItem(binding);
        }

        /// <summary>
        /// The transaction opens before the argument checks, so a rejected groupType still leaves a
        /// transaction started. reinsert picks ReInsert over Insert. A null group uses the
        /// overloads without a group, and any groupType that is not a ForgeTypeId throws after the
        /// transaction has started. The bool returned is Revit's own result.
        /// </summary>
        public bool SetBinding(Catalog.b definitionItem, Catalog.C bindingItem, object groupType, bool reinsert)
        {
            EnsureTransaction(); // every parameter mutation runs inside the single transaction
            Definition definition = ((DefinitionItem)definitionItem).definition;
            Binding binding = ((BindingItem)bindingItem).binding;
            BindingMap bindings = document.ParameterBindings;
            if (groupType == null)
                return reinsert ? bindings.ReInsert(definition, binding) : bindings.Insert(definition, binding);
            // The group argument is typed abstractly and lifted to a ForgeTypeId here.
            if (groupType is ForgeTypeId groupTypeId)
                return reinsert ? bindings.ReInsert(definition, binding, groupTypeId) : bindings.Insert(definition, binding, groupTypeId);
            throw new ArgumentException(Strings.cmi());
        }

        public IList<object> GetAvailableGroupTypes()
        {
            // The parameter groups offered for binding. The group id lookup is
            // guarded because API availability varies by Revit version; when it
            // fails the list stays empty.
            List<object> result = new List<object>();
            try
            {
                // The only group offered; the list holds at most this one entry.
                ForgeTypeId analysisResults = GroupTypeId.AnalysisResults;
                if (analysisResults != null)
                    result.Add(analysisResults);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Every category must be a CategoryItem, or the cast throws. An empty list yields a
        /// binding over an empty set. This only builds a Binding object and does not touch the
        /// document, so no transaction is opened.
        /// </summary>
        public Catalog.C CreateInstanceBinding(IList<Catalog.B> categories)
        {
            var categorySet = application.Create.NewCategorySet();
            foreach (Catalog.B category in categories)
                categorySet.Insert(((CategoryItem)category).category);
            return new BindingItem(application.Create.NewInstanceBinding(categorySet));
        }

        /// <summary>
        /// Both directions pass through to the Application. Setting it changes which file
        /// GetSharedParametersFromFile opens.
        /// </summary>
        public string SharedParametersFilename
        {
            get { return application.SharedParametersFilename; }
            set { application.SharedParametersFilename = value; }
        }

        /// <summary>
        /// Null means OpenSharedParameterFile returned null, which is distinct from an empty list
        /// for a file with no definitions. Definitions are flattened group by group in file order.
        /// </summary>
        public IList<Catalog.b> GetSharedParametersFromFile()
        {
            DefinitionFile file = application.OpenSharedParameterFile();
            if (file == null)
                return null;
            List<Catalog.b> result = new List<Catalog.b>();
            foreach (DefinitionGroup group in file.Groups)
                foreach (Definition definition in group.Definitions)
                    result.Add(DefinitionItem.Create(definition));
            return result;
        }

        public void Regenerate()
        {
            EnsureTransaction(); // a document change: regeneration belongs inside the transaction
            document.Regenerate();
        }

        /// <summary>
        /// A new ViewItem on each call; null when the document has no active view.
        /// </summary>
        public Catalog.c GetActiveView()
        {
            View view = document.ActiveView;
            return view == null ? null : new ViewItem(this, view);
        }

        // The solid drafting fill pattern: the bundled pattern names are tried
        // in order, then any solid fill the document carries.
        public long? GetSolidFillPatternId()
        {
            // A lookup that throws is swallowed, so the next name is still tried. A pattern found
            // by name that is not a solid fill is also passed over.
            foreach (string name in new[] { Strings.cmJ(), Strings.cmj(), Strings.cmK() })
            {
                try
                {
                    FillPatternElement pattern = FillPatternElement
                        .GetFillPatternElementByName(document, FillPatternTarget.Drafting, name);
                    if (pattern != null && pattern.GetFillPattern().IsSolidFill)
                        return pattern.Id.Value;
                }
                catch { }
            }
            // The outer try guards the collector itself. The inner try lets one pattern that fails
            // to read be skipped without ending the scan. Null when no name matched and no solid
            // fill was found.
            try
            {
                foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).ToElements())
                {
                    try
                    {
                        if (((FillPatternElement)element).GetFillPattern().IsSolidFill)
                            return element.Id.Value; // first solid fill the document carries
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        public void StartTransaction() { EnsureTransaction(); } // idempotent: opens the transaction a side effect needs

        public void NoOp()
        {
        }

        // The one adapter type for every element.
        internal sealed class ElementItem : Calculator.Z
        {
            /// <summary>
            /// Used to route type elements and connectors back through the provider's caches.
            /// </summary>
            private readonly RevitProvider provider;

            /// <summary>
            /// The Element from the first lookup of this id; later lookups reuse it rather than the
            /// newer object.
            /// </summary>
            internal readonly Element element;

            internal ElementItem(RevitProvider provider, Element element)
            {
                this.provider = provider;
                this.element = element;
            }

            public long Id
            {
                get { return element.Id.Value; }
            }

            public string CategoryEnumName
            {
                get
                {
                    // The element's category as its BuiltInCategory member name;
                    // an element without category reads as the empty text.
                    Category category = element.Category;
                    // A category id that is not a BuiltInCategory member makes Enum.GetName return
                    // null, which falls back to the same Strings.q() text used when there is no
                    // category.
                    return category == null
                        ? Strings.q()
                        : Enum.GetName(typeof(BuiltInCategory), (int)category.Id.Value) ?? Strings.q();
                }
            }

            public string CategoryDisplayName
            {
                // Null when the element has no category, unlike CategoryEnumName, which falls back
                // to Strings.q().
                get { return element.Category?.Name; }
            }

            public bool IsMepCurve
            {
                get { return element is MEPCurve; }
            }

            public bool IsPipe
            {
                get { return element is Pipe; }
            }

            public bool IsFamilyInstance
            {
                get { return element is FamilyInstance; }
            }

            public bool IsMepSystem
            {
                get { return element is MEPSystem; }
            }

            public bool IsMaterial
            {
                get { return element is Autodesk.Revit.DB.Material; }
            }

            public Calculator.Z TypeElement
            {
                get
                {
                    // Element types and elements without a type report a null or invalid id and
                    // return null. A type id that GetElement cannot resolve also ends as null
                    // through GetElementItem.
                    ElementId typeId = element.GetTypeId();
                    if (typeId == null || typeId == ElementId.InvalidElementId)
                        return null;
                    return provider.GetElementItem(provider.document.GetElement(typeId));
                }
            }

            public string FamilyName
            {
                get
                {
                    // Null for an element that is not an element type.
                    if (!(element is ElementType elementType))
                        return null;
                    return elementType.FamilyName;
                }
            }

            public string Name
            {
                get
                {
                    // Any exception from reading the name is turned into null.
                    try
                    {
                        return element.Name;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public IList<Catalog.A> Connectors
            {
                get
                {
                    // MEP curves carry their own connector manager; family
                    // instances expose it through their MEP model.
                    ConnectorManager manager = null;
                    if (element is MEPCurve curve)
                        manager = curve.ConnectorManager;
                    else if (element is FamilyInstance instance && instance.MEPModel != null)
                        manager = instance.MEPModel.ConnectorManager;
                    // Null means the element has no connector manager at all, for example a
                    // non-MEP element or a family instance without an MEP model. An empty list
                    // means a manager with no connectors. Each connector goes through the
                    // connector cache.
                    if (manager == null)
                        return null;
                    var result = new List<Catalog.A>();
                    foreach (Connector connector in manager.Connectors)
                        result.Add(provider.GetConnectorItem(connector));
                    return result;
                }
            }

            public IList<Catalog.a> Parameters
            {
                get
                {
                    // New ParameterItem adapters on every read; parameters are not cached.
                    List<Catalog.a> result = new List<Catalog.a>();
                    foreach (Parameter parameter in element.Parameters)
                        result.Add(new ParameterItem(provider, parameter));
                    return result;
                }
            }

            public Catalog.a LookupParameter(string name)
            {
                Parameter parameter = element.LookupParameter(name);
                return parameter == null ? null : new ParameterItem(provider, parameter);
            }

            public Catalog.a GetBuiltInParameter(string name)
            {
                // Parsing is case-sensitive, and a name that does not parse returns null. Null
                // also when the element does not carry that parameter.
                if (!Enum.TryParse(name, false, out BuiltInParameter builtInParameter))
                    return null;
                Parameter parameter = element.get_Parameter(builtInParameter);
                return parameter == null ? null : new ParameterItem(provider, parameter);
            }

            public Catalog.a GetParameterByGuid(string guid)
            {
                // Malformed GUID text throws FormatException from the Guid constructor.
                Parameter parameter = element.get_Parameter(new Guid(guid));
                return parameter == null ? null : new ParameterItem(provider, parameter);
            }

            public string PartType
            {
                get
                {
                    // The fitting subtype (Elbow, Tee, Cross, ...) of a mechanical
                    // fitting; null for anything else.
                    if (!(element is FamilyInstance instance))
                        return null;
                    if (!(instance.MEPModel is Autodesk.Revit.DB.Mechanical.MechanicalFitting fitting))
                        return null;
                    // The PartType enum member name as text.
                    return fitting.PartType.ToString();
                }
            }

            public string PartTypeName
            {
                get
                {
                    // The part type stored on the instance's family.
                    if (!(element is FamilyInstance instance))
                        return null;
                    // Read from the family, not the instance, so every instance of one family
                    // reports the same value. An integer that is not a PartType member falls back
                    // to Strings.q().
                    Parameter parameter = instance.Symbol.Family.get_Parameter(FamilyPartTypeParameter);
                    if (parameter == null || !parameter.HasValue)
                        return null;
                    return Enum.GetName(typeof(Autodesk.Revit.DB.PartType), parameter.AsInteger()) ?? Strings.q();
                }
            }

            public Calculator.z PipeSegment
            {
                get
                {
                    // Pipe.PipeSegment first; otherwise the segment parameter of
                    // the element.
                    Element segment = null;
                    // A non-pipe gives null here, as does a PipeSegment getter that throws, and
                    // both continue to the parameter path.
                    try { segment = (element as Pipe)?.PipeSegment; } catch { segment = null; }
                    if (segment == null)
                    {
                        try
                        {
                            Parameter parameter = element.get_Parameter(PipeSegmentParameter);
                            // An invalid ElementId in the parameter makes GetElement return null,
                            // so the result is null. Each call wraps the segment in a new
                            // SegmentItem.
                            if (parameter != null)
                                segment = provider.document.GetElement(parameter.AsElementId());
                        }
                        catch { segment = null; }
                    }
                    return segment == null ? null : new SegmentItem(segment);
                }
            }

            public double? CurveLength
            {
                get
                {
                    // An element without a location curve reads null.
                    try
                    {
                        // A point location fails the cast and a missing location gives a null
                        // reference; both land in the catch. The length is in internal units.
                        return ((LocationCurve)element.Location).Curve.Length;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public IList<long> MaterialIds
            {
                // The false argument leaves paint materials out. The ids are returned as raw
                // values in Revit's order.
                get { return element.GetMaterialIds(false).Select(id => id.Value).ToList(); }
            }

            public string SystemTypeName
            {
                get
                {
                    // The system type of a piping, mechanical or electrical
                    // system; null for any other element.
                    try
                    {
                        // Any other element type falls through to null, and so does an exception
                        // while reading SystemType.
                        switch (element)
                        {
                            case Autodesk.Revit.DB.Plumbing.PipingSystem pipingSystem:
                                Autodesk.Revit.DB.Plumbing.PipeSystemType pipeSystemType = pipingSystem.SystemType;
                                return pipeSystemType.ToString();
                            case Autodesk.Revit.DB.Mechanical.MechanicalSystem mechanicalSystem:
                                return mechanicalSystem.SystemType.ToString();
                            case Autodesk.Revit.DB.Electrical.ElectricalSystem electricalSystem:
                                return electricalSystem.SystemType.ToString();
                        }
                    }
                    catch
                    {
                    }
                    return null;
                }
            }
        }

        // A pipe segment reached through the element adapter.
        private sealed class SegmentItem : Calculator.z
        {
            private readonly Element segment;

            internal SegmentItem(Element segment)
            {
                this.segment = segment;
            }

            public long? MaterialId
            {
                get
                {
                    // An element that is not a Segment throws MissingMemberException instead of
                    // returning null.
                    if (!(segment is Segment pipeSegment))
                        throw new MissingMemberException(Strings.csw());
                    ElementId materialId = pipeSegment.MaterialId;
                    // Null only when MaterialId itself is null; an invalid id is returned as its
                    // raw value.
                    return materialId == null ? null : (long?)materialId.Value;
                }
            }

            public string Name
            {
                get { return segment.Name; }
            }
        }

        // One Revit Connector reached through its typed surface; its owner is
        // returned through the element adapter.
        internal sealed class ConnectorItem : Catalog.A
        {
            /// <summary>
            /// Gives Owner, MepSystem and AllRefs access to the provider's caches.
            /// </summary>
            private readonly RevitProvider provider;

            private readonly Connector connector;

            internal ConnectorItem(RevitProvider provider, Connector connector)
            {
                this.provider = provider;
                this.connector = connector;
            }

            public long Id
            {
                // Connector.Id widened to long; it is unique only within the owner, as the cache
                // key reflects.
                get { return connector.Id; }
            }

            public Calculator.Z Owner
            {
                // Shares the element cache, so the owner is the same ElementItem that other
                // lookups return.
                get { return provider.GetElementItem(connector.Owner); }
            }

            public double OriginX
            {
                // The origin coordinates are in internal units, relative to the model.
                get { return connector.Origin.X; }
            }

            public double OriginY
            {
                get { return connector.Origin.Y; }
            }

            public double OriginZ
            {
                get { return connector.Origin.Z; }
            }

            public double[] BasisZ
            {
                get
                {
                    try
                    {
                        // The Z axis of the connector's coordinate system as an [x, y, z] array.
                        // Null when reading the coordinate system throws.
                        XYZ basis = connector.CoordinateSystem.BasisZ;
                        return new[] { basis.X, basis.Y, basis.Z };
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public string Domain
            {
                get { return connector.Domain.ToString(); }
            }

            public string ConnectorType
            {
                get { return connector.ConnectorType.ToString(); }
            }

            public string Direction
            {
                get
                {
                    // A connector whose Direction getter throws reads as Strings.q() rather than
                    // null.
                    try
                    {
                        Autodesk.Revit.DB.FlowDirectionType direction = connector.Direction;
                        return direction.ToString();
                    }
                    catch
                    {
                        return Strings.q();
                    }
                }
            }

            public string PipeSystemTypeName
            {
                // Not guarded, so an exception from PipeSystemType reaches the caller, unlike
                // Direction and ProfileShape.
                get { return connector.PipeSystemType.ToString(); }
            }

            public Calculator.Z MepSystem
            {
                // Null when the connector belongs to no system; otherwise the cached ElementItem
                // of that system.
                get { return provider.GetElementItem(connector.MEPSystem); }
            }

            public string ProfileShape
            {
                get
                {
                    try
                    {
                        Autodesk.Revit.DB.ConnectorProfileType shape = connector.Shape;
                        return shape.ToString();
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public double Radius
            {
                // Returned raw in internal units and not guarded.
                get { return connector.Radius; }
            }

            public IList<Catalog.A> AllRefs
            {
                get
                {
                    List<Catalog.A> result = new List<Catalog.A>();
                    // Each connected connector goes through the cache, so a reference back to this
                    // connector yields this same ConnectorItem.
                    foreach (Connector reference in connector.AllRefs)
                        result.Add(provider.GetConnectorItem(reference));
                    return result;
                }
            }

            public string Description
            {
                get { return connector.Description; }
            }

            public double? ConnectorParameterValue()
            {
                // Null for a connector that carries no family connector info.
                MEPFamilyConnectorInfo info = connector.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                if (info == null)
                    return null;
                ParameterValue value = info.GetConnectorParameterValue(
                    new ElementId(ConnectorRadiusParameter));
                // A double is returned raw without unit conversion, an integer is widened, and a
                // string is parsed by NumberFormatter. Any other value kind, or no value, gives
                // null.
                if (value is DoubleParameterValue doubleValue) return doubleValue.Value;
                if (value is IntegerParameterValue integerValue) return (double)integerValue.Value;
                if (value is StringParameterValue stringValue)
                    return Catalog.NumberFormatter.ParseNullableDouble(stringValue.Value);
                return null;
            }

            public double? FlowRate()
            {
                // -1 stays when the configuration cannot be read, which lets the family flow value
                // be tried but not connector.Flow.
                int flowConfiguration = -1;
                try
                {
                    MEPFamilyConnectorInfo info = connector.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                    if (info != null)
                    {
                        try
                        {
                            if (info.GetConnectorParameterValue(
                                new ElementId(FlowConfigurationParameter)) is IntegerParameterValue configurationValue)
                                flowConfiguration = configurationValue.Value;
                        }
                        catch
                        {
                        }
                        // With configuration 3 the family flow is skipped. Otherwise a positive
                        // family value wins and is converted.
                        if (flowConfiguration != 3)
                        {
                            if (info.GetConnectorParameterValue(
                                    new ElementId(ConnectorFlowParameter)) is DoubleParameterValue flowValue
                                && flowValue.Value > 0)
                                return provider.ConvertFlowFromInternal(flowValue.Value);
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    // Reached when the first source gave nothing. connector.Flow is used only for
                    // configuration 1 and a positive flow. For example, configuration 1, no
                    // positive family flow and connector.Flow 0.05 internal gives about 1.416 L/s.
                    // Configuration 3 always ends in null.
                    if (flowConfiguration == 1 && connector.Flow > 0)
                        return provider.ConvertFlowFromInternal(connector.Flow);
                }
                catch
                {
                }
                return null;
            }
        }

        // One Revit Parameter reached through its typed surface.
        internal sealed class ParameterItem : Catalog.a
        {
            private readonly RevitProvider provider;

            private readonly Parameter parameter;

            internal ParameterItem(RevitProvider provider, Parameter parameter)
            {
                this.provider = provider;
                this.parameter = parameter;
            }

            public string DefinitionName
            {
                // A parameter without definition reads as null.
                get { return parameter.Definition?.Name; }
            }

            public string StorageTypeName
            {
                // The StorageType member name as text.
                get { return parameter.StorageType.ToString(); }
            }

            public bool HasValue
            {
                get { return parameter.HasValue; }
            }

            public double AsDouble()
            {
                // The raw internal-unit value; no conversion happens here or in the setters.
                return parameter.AsDouble();
            }

            public string AsString()
            {
                return parameter.AsString();
            }

            public int AsInteger()
            {
                return parameter.AsInteger();
            }

            public string AsValueString()
            {
                return parameter.AsValueString();
            }

            public long? AsElementId()
            {
                // The stored ElementId value, or null when none is stored.
                ElementId id = parameter.AsElementId();
                return id == null || id == ElementId.InvalidElementId ? null : (long?)id.Value;
            }

            public string DataTypeId
            {
                get
                {
                    try
                    {
                        // Strings.q() when the definition reports no data type; null when reading
                        // it throws, for example when there is no definition.
                        return parameter.Definition.GetDataType()?.TypeId ?? Strings.q();
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public bool IsReadOnly
            {
                get { return parameter.IsReadOnly; }
            }

            /// <summary>
            /// The transaction is opened before writing. The double is passed to Revit unchanged,
            /// in internal units, and Set's result is not returned.
            /// </summary>
            public void SetValue(double value)
            {
                provider.EnsureTransaction(); // every element mutation runs inside the single transaction
                parameter.Set(value);
            }

            public void SetValue(string value)
            {
                // The same as the double overload but for text values; the string overload of Set
                // is chosen.
                provider.EnsureTransaction();
                parameter.Set(value);
            }

            public bool CanEdit
            {
                // Reports true for every parameter, independent of IsReadOnly.
                get { return true; }
            }

            public void ClearValue()
            {
                // Clearing is a write, so it also runs inside the shared transaction.
                provider.EnsureTransaction();
                parameter.ClearValue();
            }
        }

        // One Revit Category reached through its typed surface.
        internal sealed class CategoryItem : Catalog.B
        {
            /// <summary>
            /// Read back by BindingItem and CreateInstanceBinding through a cast, so categories
            /// passed in must come from this file.
            /// </summary>
            internal readonly Category category;

            internal CategoryItem(Category category)
            {
                this.category = category;
            }

            public long Id
            {
                get { return category.Id.Value; }
            }

            public string Name
            {
                get { return category.Name; }
            }

            public bool AllowsBoundParameters
            {
                get { return category.AllowsBoundParameters; }
            }
        }

        // One Revit Definition reached through its typed surface.
        internal sealed class DefinitionItem : Catalog.b
        {
            internal readonly Definition definition;

            /// <summary>
            /// The constructor is private, so Create is the only way in, and it maps a null
            /// definition to null.
            /// </summary>
            private DefinitionItem(Definition definition) { this.definition = definition; }

            // A fresh adapter on each call; definitions are not cached.
            internal static DefinitionItem Create(Definition definition)
            {
                return definition == null ? null : new DefinitionItem(definition);
            }

            public string Name
            {
                get { return definition.Name; }
            }

            public string GuidString
            {
                // Only external (shared-file) definitions carry a GUID; an internal definition
                // reads null.
                get { return definition is ExternalDefinition external ? external.GUID.ToString() : null; }
            }

            public string GroupTypeName()
            {
                // The group's ForgeTypeId TypeId; a definition without group
                // reads as the empty text.
                ForgeTypeId groupType = definition.GetGroupTypeId();
                return groupType == null ? Strings.q() : groupType.TypeId ?? Strings.q();
            }

            public string GroupLabel()
            {
                // The label for the definition's group as LabelUtils returns it.
                return LabelUtils.GetLabelForGroup(definition.GetGroupTypeId());
            }

            public string DataTypeName()
            {
                // Returns Strings.q() for every definition.
                return Strings.q();
            }

            public void SetGroupType(object groupType)
            {
                // The group argument arrives untyped and is lifted to a ForgeTypeId here.
                if (!(definition is InternalDefinition internalDefinition))
                    throw new InvalidOperationException(
                        Strings.csX());
                // An external definition throws InvalidOperationException before groupType is
                // checked.
                if (!(groupType is ForgeTypeId groupTypeId))
                    throw new ArgumentException(Strings.csx());
                internalDefinition.SetGroupTypeId(groupTypeId);
            }

            public void SetUnsupportedLabel(object label)
            {
                // Every call throws NotSupportedException, whatever the argument.
                throw new NotSupportedException(Strings.csY());
            }
        }

        // One Revit Binding reached through its typed surface.
        internal sealed class BindingItem : Catalog.C
        {
            internal readonly Binding binding;

            internal BindingItem(Binding binding) { this.binding = binding; }

            /// <summary>
            /// Only a TypeBinding counts; instance bindings and other kinds read false.
            /// </summary>
            public bool IsTypeBinding
            {
                get { return binding is TypeBinding; }
            }

            public bool AppliesToCategory(Catalog.B category)
            {
                // False for any binding that is not an ElementBinding, which carries no category
                // set.
                return (binding as ElementBinding)?.Categories.Contains(((CategoryItem)category).category) ?? false;
            }

            /// <summary>
            /// A non-ElementBinding throws InvalidCastException. Only this Binding object's set
            /// changes; SetBinding is what writes a binding into the document.
            /// </summary>
            public void AddCategory(Catalog.B category)
            {
                ((ElementBinding)binding).Categories.Insert(((CategoryItem)category).category);
            }

            public IList<Catalog.B> Categories
            {
                get
                {
                    // Empty for a binding with no category set, with a new CategoryItem per
                    // category on each read.
                    List<Catalog.B> result = new List<Catalog.B>();
                    if (binding is ElementBinding elementBinding)
                        foreach (Category category in elementBinding.Categories)
                            result.Add(new CategoryItem(category));
                    return result;
                }
            }
        }

        // The active view reached through the port's view surface. Colours
        // cross as RGB triples.
        private sealed class ViewItem : Catalog.c
        {
            private readonly RevitProvider provider;

            /// <summary>
            /// The view as it was active when GetActiveView ran; a later view switch does not
            /// change it.
            /// </summary>
            private readonly View view;

            internal ViewItem(RevitProvider provider, View view)
            {
                this.provider = provider;
                this.view = view;
            }

            public string Name
            {
                get { return view.Name; }
            }

            public bool IsTemplate
            {
                get { return view.IsTemplate; }
            }

            public string ViewTypeName
            {
                get { return view.ViewType.ToString(); }
            }

            public bool AllowsGraphicsOverrides()
            {
                // Whether per-element graphic overrides are allowed in this view.
                return view.AreGraphicsOverridesAllowed();
            }

            public int[] GetProjectionLineColor(long elementId)
            {
                // Null when the element has no valid projection line colour override in this view;
                // otherwise [red, green, blue].
                Color color = view.GetElementOverrides(new ElementId(elementId)).ProjectionLineColor;
                return color != null && color.IsValid ? new int[] { color.Red, color.Green, color.Blue } : null;
            }

            /// <summary>
            /// An empty OverrideGraphicSettings clears every override of the element in this view,
            /// so with nothing remembered the element returns to plain view graphics.
            /// </summary>
            public void ResetOverrides(long elementId)
            {
                provider.EnsureTransaction(); // the clearing write is a model mutation
                var id = new ElementId(elementId);
                // Restores the overrides remembered before recolouring, or clears them.
                view.SetElementOverrides(id, Catalog.OverrideCache.Recall(provider.document, view, id) ?? new OverrideGraphicSettings());
            }

            public void SetOverrides(long elementId, int[] rgb, long? fillPatternId)
            {
                // Remember runs before SetElementOverrides; in the reverse order it would capture
                // the new colour instead of the prior overrides. A failure to remember is ignored
                // so that recolouring still goes ahead.
                provider.EnsureTransaction();
                // Remembers the element's current overrides so they can be restored.
                try
                {
                    Catalog.OverrideCache.Remember(provider.document, view, new ElementId(elementId));
                }
                catch
                {
                }
                // rgb needs at least three entries. Each is cast to byte without range checks, so
                // in the default unchecked context 300 becomes 44 and -1 becomes 255.
                var color = new Color((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]);
                Color patternColor = color;
                var settings = new OverrideGraphicSettings();
                settings.SetProjectionLineColor(color);
                settings.SetCutLineColor(color);
                try
                {
                    // A surface transparency of 0 keeps surfaces opaque; a failure here is
                    // ignored.
                    settings.SetSurfaceTransparency(0);
                }
                catch
                {
                }
                // Without a pattern id only line colours change, and no surface or cut fill is
                // set.
                if (fillPatternId.HasValue)
                {
                    // The same colour on the surface and cut patterns.
                    var foregroundPattern = new ElementId(fillPatternId.Value);
                    settings.SetSurfaceForegroundPatternId(foregroundPattern);
                    settings.SetSurfaceForegroundPatternColor(patternColor);
                    settings.SetSurfaceForegroundPatternVisible(true);
                    settings.SetCutForegroundPatternId(foregroundPattern);
                    settings.SetCutForegroundPatternColor(patternColor);
                    settings.SetCutForegroundPatternVisible(true);
                }
                // A fresh settings object replaces every earlier override of the element in this
                // view rather than merging with it.
                view.SetElementOverrides(new ElementId(elementId), settings);
            }
        }
    }
}
