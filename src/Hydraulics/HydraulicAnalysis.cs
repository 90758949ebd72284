/*
 * Runs a pump and pipe sizing calculation over two lists of Revit piping elements, a primary and a
 * secondary branch, and turns the result into warnings, a text report and view colouring.
 * Calculate derives flow and diameter targets from PipeSettings and totals each list through
 * AccumulateBranch, which hands fittings and accessories to AnalyzeFitting and a lazily built
 * ReportBuilder. It then takes static heights from pipe endpoints and from a source found by a
 * connector search, and calls RecalculateResults for friction, power and net pressure checks.
 * Every result is kept in public fields on the instance, and Warnings, PipeRecords, NodeRecords,
 * the segment lists and the branch totals are only ever appended to, so a second Calculate on the
 * same instance adds to them. BuildReport, GetPressureAtFlow and GetTotalPressureAt read those
 * fields, so they reflect a calculation only after Calculate or RecalculateResults has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Calculator;
using RevitBridge;
using Strings = Resources.Strings;

namespace Hydraulics
{
    /// <summary>
    /// Each analysis is one instance whose public fields are filled in order by Calculate and
    /// RecalculateResults; a field read before those calls still holds its initializer or default.
    /// </summary>
    internal sealed class HydraulicAnalysis
    {

        /// <summary>
        /// Catalogue sizes in millimetres; they must stay in ascending order, because
        /// RoundUpToStandardSize returns the first entry that is large enough.
        /// </summary>
        private static readonly double[] StandardDiameters =
        {
            20, 25, 32, 40, 50, 60, 75, 85, 110, 140, 160, 200, 250, 300
        };
        /// <summary>
        /// Returns the smallest catalogue size that is at least the given diameter, with a
        /// tolerance of 1e-6 so that values a hair above a size still match it; for example 48.99
        /// gives 50 and 50.0000005 also gives 50.
        /// </summary>
        public static double RoundUpToStandardSize(double diameter)
        {
            foreach (double size in StandardDiameters)
            {
                // Comparing against diameter minus 1e-6 absorbs floating-point noise from the
                // square roots in Calculate, which would otherwise push an exact size such as 50
                // up to 60.
                if (size >= diameter - 1e-6)
                {
                    return size;
                }
            }
            // Above the largest catalogue entry the value is only rounded up to a whole
            // millimetre, so 300.4 gives 301 and not a catalogue size.
            return System.Math.Ceiling(diameter);
        }

        public PipeSettings Settings;
        public double FlowPerHour;
        public double FlowPerSecond;
        public double IdealDiameterMm;
        public double DurationDays;
        /// <summary>
        /// Used only as display text, in FormatLimits and in the closing line of BuildReport; the
        /// velocity checks in RecalculateResults use the branch MinVelocity and MaxVelocity
        /// instead.
        /// </summary>
        public const double VelocityLimit = 1.2;
        public double MinDiameterMm;
        /// <summary>
        /// Set by Calculate to MinDiameterMm rounded up with RoundUpToStandardSize.
        /// </summary>
        public double NominalDiameter;
        public double TotalHeadLoss;
        public double PowerHorsepower;
        public double PowerWatts;
        public double LossPerLength;
        public double PressureLossPerLength;
        public double HorsepowerPerSection;
        public double WattsPerSection;
        /// <summary>
        /// Derived in RecalculateResults from settings.AtmosphericPressure used as an elevation in
        /// metres, giving metres of water column; it is not the setting copied.
        /// </summary>
        public double AtmosphericPressure;
        public double VaporPressure;
        public double StaticHeadAdjustment;
        /// <summary>
        /// Available suction head in metres: AtmosphericPressure plus StaticHeadAdjustment minus
        /// the primary branch head loss minus VaporPressure.
        /// </summary>
        public double NetPressure;
        public bool IsFlagged;
        public string ReportTitle;
        public ElementId SourceElementId;
        /// <summary>
        /// Branch labels also serve as keys: AnalyzeFitting copies them into TagRecord.Title and
        /// CheckFittingResults selects records by comparing Title with the label.
        /// </summary>
        public PriceLine PrimaryBranch = new PriceLine { Label = Strings.Ig() };
        public PriceLine SecondaryBranch = new PriceLine { Label = Strings.IH() };
        public List<string> Warnings = new List<string>();
        /// <summary>
        /// Maps a message text to the level given to AddMessage (0, 1 or 2 in this class); texts
        /// added straight to Warnings have no entry here.
        /// </summary>
        public readonly Dictionary<string, int> MessageLevels = new Dictionary<string, int>();
        public List<string> ExtraNotes = new List<string>();
        public string SupplyNote = Strings.q();
        public string PressureNote = Strings.q();
        /// <summary>
        /// Captured once at construction in local time and printed in the report header.
        /// </summary>
        public DateTime CreatedAt = DateTime.Now;
        public string ProjectTitle = Strings.q();
        public List<string> ReferenceNotes = new List<string>();
        public string CalculationVersion = Strings.q();
        /// <summary>
        /// One record per fitting or accessory whose position could be found, with coordinates
        /// already converted to metres.
        /// </summary>
        public List<ChannelRecord> NodeRecords = new List<ChannelRecord>();
        /// <summary>
        /// One record per fitting or accessory passed to AnalyzeFitting, whether its calculation
        /// succeeded or failed.
        /// </summary>
        public List<TagRecord> PipeRecords = new List<TagRecord>();
        public string DataVersion = Strings.Ih();
        /// <summary>
        /// Each array holds six values, start X, Y, Z then end X, Y, Z of one pipe, in metres.
        /// </summary>
        public List<double[]> PrimarySegments = new List<double[]>();
        public List<double[]> SecondarySegments = new List<double[]>();
        public string PressureMessage = Strings.q();
        /// <summary>
        /// Static, so it is shared by every instance: it holds the description from the most recent
        /// GetInletElevation call anywhere in the process, and Calculate reads it right after its
        /// own searches.
        /// </summary>
        private static string elevationSource = Strings.q();
        private readonly Document document;
        public const string EmptyText = "";
        /// <summary>
        /// The provider and reportBuilder stay null until the first AnalyzeFitting call creates
        /// them and are then reused for every later fitting.
        /// </summary>
        private RevitProvider provider;
        private ReportBuilder reportBuilder;
        /// <summary>
        /// Set only in the fallback of Calculate where no source elevation was found; otherwise it
        /// stays 0.
        /// </summary>
        public double MinimumLoss;

        public string FormatLimits()
        {
            // Builds one line of text from the constant velocity limit, MinDiameterMm with one
            // decimal and NominalDiameter with none, so it shows the values of the last Calculate.
            return
                Strings.Ie() + FormatNumber(VelocityLimit, 1) +
                Strings.IF() + FormatNumber(MinDiameterMm, 1) +
                Strings.If() + FormatNumber(NominalDiameter, 0) +
                Strings.IG();
        }
        public bool HasPressureShortfall()
        {
            // Returns true when CheckVelocity is set or when NetPressure is at least SafetyFactor
            // plus SuctionHeight; for example a NetPressure of 5.6 against 2.0 plus 3.0 gives
            // true, and 4.9 gives false.
            return Settings.CheckVelocity || NetPressure >= Settings.SafetyFactor + Settings.SuctionHeight;
        }

        /// <summary>
        /// Records a message together with a level; a repeated text is appended to Warnings again,
        /// and its level in MessageLevels becomes the one from the latest call.
        /// </summary>
        private void AddMessage(int level, string message)
        {
            Warnings.Add(message);
            MessageLevels[message] = level;
        }

        #region Construction

        public HydraulicAnalysis(Document document, PipeSettings settings)
        {
            // The environment and licence checks run before any field is assigned, so a failed
            // check throws and leaves no usable instance.
            LicenseScope.ValidateEnvironment();
            LicenseManager.EnsureLicensed();
            // The active licence is checked only when KeyStore reports primary keys; otherwise
            // construction continues after EnsureLicensed.
            if (KeyStore.HasPrimaryKeys)
            {
                License license = LicenseManager.GetActiveLicense();
                // Rejects a missing or unverified licence, one whose expiry time is more than 60
                // seconds in the past, or one whose hardware id differs from the current
                // fingerprint once that fingerprint is trimmed and lower-cased; the comparison is
                // ordinal, so case and spacing in the stored id matter.
                if (license == null || !license.GetIsVerified() || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > license.GetExpiresAtUnix() + 60L || !string.Equals(license.GetHardwareId(), (HardwareFingerprint.GetFingerprint() ?? Strings.q()).Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    throw new LicenseException(Strings.II());
                }
            }
            this.document = document;
            Settings = settings;
            // The Revit document title becomes the project title printed in the report header.
            ProjectTitle = document.Title;
        }

        /// <summary>Revit'siz (test/simülasyon) kurulum.</summary>
        internal HydraulicAnalysis(PipeSettings settings, string projectTitle)
        {
            // Same licence gate as the Revit constructor; only the source of the project title
            // differs.
            LicenseScope.ValidateEnvironment();
            LicenseManager.EnsureLicensed();
            if (KeyStore.HasPrimaryKeys)
            {
                License license = LicenseManager.GetActiveLicense();
                if (license == null || !license.GetIsVerified() || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > license.GetExpiresAtUnix() + 60L || !string.Equals(license.GetHardwareId(), (HardwareFingerprint.GetFingerprint() ?? Strings.q()).Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    throw new LicenseException(Strings.II());
                }
            }
            // The document field stays null in this constructor, so the length-unit check at the
            // end of Calculate throws inside its catch and adds no warning.
            Settings = settings;
            ProjectTitle = projectTitle ?? Strings.q();
        }

        #endregion

        #region Birim / tip dönüşümleri

        /// <summary>
        /// Revit stores lengths in feet internally, so this turns an internal length into metres;
        /// every height and coordinate is converted with it before it is stored.
        /// </summary>
        private static double ToMeters(double value)
        {
            return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);
        }
        /// <summary>
        /// Converts an internal length to millimetres; pipe diameters use this scale, the same one
        /// as StandardDiameters.
        /// </summary>
        private static double ToMillimeters(double value)
        {
            return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters);
        }

        public static bool IsPipe(Element element)
        {
            return element is Pipe;
        }
        /// <summary>
        /// True only for family instances in the Pipe Fitting category; an instance without a
        /// category is rejected instead of throwing.
        /// </summary>
        public static bool IsEquipmentInstance(Element element)
        {
            return element is FamilyInstance
                && element.Category != null
                && element.Category.Id.Value == (long)BuiltInCategory.OST_PipeFitting;
        }
        /// <summary>
        /// The same test as IsEquipmentInstance but for the Pipe Accessory category, so one element
        /// never passes both.
        /// </summary>
        public static bool IsAccessoryInstance(Element element)
        {
            return element is FamilyInstance
                && element.Category != null
                && element.Category.Id.Value == (long)BuiltInCategory.OST_PipeAccessory;
        }

        /// <summary>Diakritik-duyarsız buyuk harf normalize (I/İ/i eşlemesi).</summary>
        public static string NormalizeName(string text)
        {
            // Decomposing to FormD splits accented letters into a base letter and combining marks,
            // so that the loop below can drop the marks; for example "İç" becomes "I" plus a dot
            // mark and "c" plus a cedilla, which ends as "IC".
            text = (text ?? Strings.q()).Normalize(System.Text.NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder();
            string source = text;
            for (int index = 0; index < source.Length; index++)
            {
                char character = source[index];
                // Only non-spacing marks are dropped; spacing characters and punctuation are kept.
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(character);
                }
            }
            // Upper-casing with the invariant culture gives the same result on every machine
            // locale, and Trim removes outer whitespace only after the marks are gone.
            return builder.ToString().ToUpperInvariant().Trim();
        }

        /// <summary>
        /// Returns pipes, pipe fittings and pipe accessories whose Mark parameter, once normalized,
        /// contains the normalized search text; the match is a substring test, so "P1" also finds
        /// "P10" and "AP1".
        /// </summary>
        public static List<Element> FindElementsByName(Document doc, string name)
        {
            string normalizedName = NormalizeName(name);
            var result = new List<Element>();
            // A name that normalizes to nothing returns an empty list at once, since an empty
            // search text would otherwise match every element.
            if (normalizedName.Length == 0)
            {
                return result;
            }
            var categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory
            };
            // The multi-category filter limits the scan to the three piping categories, and
            // WhereElementIsNotElementType leaves out family types, so only placed elements are
            // read.
            foreach (Element element in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(categories)).WhereElementIsNotElementType())
            {
                string value = Strings.q();
                // A Mark that cannot be read is treated like the Strings.q value, and the element
                // is still compared instead of stopping the scan.
                try
                {
                    value = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? Strings.q();
                }
                catch { }
                // After the category filter, this second test keeps only Pipe objects and family
                // instances of the fitting or accessory category.
                if (NormalizeName(value).Contains(normalizedName)
                    && (IsPipe(element) || IsEquipmentInstance(element) || IsAccessoryInstance(element)))
                {
                    result.Add(element);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads a named parameter as a number, trying the element first and its type second; found
        /// reports whether the parameter exists at all, even when it holds no value.
        /// </summary>
        private double ReadNumericParameter(Element element, string parameterName, out bool found)
        {
            found = false;
            Parameter parameter = element.LookupParameter(parameterName);
            if (parameter == null)
            {
                try
                {
                    Element elementType = document.GetElement(element.GetTypeId());
                    if (elementType != null)
                    {
                        parameter = elementType.LookupParameter(parameterName);
                    }
                }
                catch { }
            }
            if (parameter == null)
            {
                // Neither the element nor its type has the parameter, so found stays false and the
                // result is 0.
                return 0.0;
            }
            // From here on found is true, so a caller can tell an empty parameter, which returns
            // 0, from a missing one.
            found = true;
            if (!parameter.HasValue)
            {
                return 0.0;
            }
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        bool isLength = false;
                        try
                        {
                            // Only parameters whose data type is Length are converted to metres;
                            // other doubles come back in whatever internal unit Revit uses for
                            // them.
                            isLength = parameter.Definition.GetDataType() == SpecTypeId.Length;
                        }
                        catch { }
                        return isLength ? ToMeters(parameter.AsDouble()) : parameter.AsDouble();
                    case StorageType.Integer:
                        return parameter.AsInteger();
                    case StorageType.String:
                        double parsed;
                        // Text values accept a comma as decimal separator, so "1,5" reads as 1.5;
                        // text that still fails to parse, such as "1.234,5" which becomes
                        // "1.234.5", returns 0.
                        return double.TryParse((parameter.AsString() ?? Strings.q()).Trim().Replace(',', '.'),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out parsed)
                            ? parsed : 0.0;
                }
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Computes the equivalent length of one fitting or accessory through ReportBuilder, stores
        /// a TagRecord and, when it has a location, a ChannelRecord, and returns the length that
        /// AccumulateBranch adds to the branch; a failed calculation returns 0.
        /// </summary>
        private double AnalyzeFitting(Element fitting, IList<Element> branchElements, PriceLine branch, bool isAccessory)
        {
            // The provider and reportBuilder are created on the first fitting of either branch and
            // then shared, so CalculationVersion and DataVersion are filled only when at least one
            // fitting or accessory was analysed.
            if (reportBuilder == null)
            {
                provider = new RevitProvider(document, Strings.Ii());
                reportBuilder = new ReportBuilder(provider, Catalog.SettingsStore.Load().GetValues(),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    false);
                CalculationVersion = reportBuilder.Header();
                try
                {
                    // A failure reading StationName leaves DataVersion at its initial value
                    // instead of aborting the fitting.
                    DataVersion = reportBuilder.StationName;
                }
                catch { }
            }
            // Ids of every element in the same branch list; a connector counts only when it leads
            // into this list, so links to the other branch or to unselected elements are ignored.
            var connectedIds = new HashSet<long>(System.Linq.Enumerable.Select(branchElements, (Element x) => (long)x.Id.Value));
            var matchingConnectors = new List<Connector>();
            try
            {
                ConnectorManager manager = (fitting as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (manager != null)
                {
                    foreach (Connector connector in manager.Connectors)
                    {
                        // A connector is kept when any of its connected partners belongs to
                        // another element of the branch; the fitting's own id is excluded so a
                        // connector never matches itself.
                        if (connector.IsConnected && System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<Connector>(connector.AllRefs),
                                (Connector other) => other.Owner != null && other.Owner.Id != fitting.Id && connectedIds.Contains(other.Owner.Id.Value)))
                        {
                            matchingConnectors.Add(connector);
                        }
                    }
                }
            }
            catch { }
            // With no matching connector both items are null, and with exactly one the second
            // repeats the first, so the calculation always gets an inlet and an outlet argument;
            // for a tee joined to three branch pipes only the first two matches are used.
            RevitProvider.ConnectorItem first = matchingConnectors.Count > 0 ? provider.GetConnectorItem(matchingConnectors[0]) : null;
            RevitProvider.ConnectorItem second = matchingConnectors.Count > 1 ? provider.GetConnectorItem(matchingConnectors[1]) : first;
            double loss = 0.0;
            string label = null;
            string error = null;
            string owner = fitting.Name;
            try
            {
                if (fitting is FamilyInstance instance)
                {
                    // For family instances the label shown in records is the family name and the
                    // type name joined by a separator; if reading the symbol fails the element
                    // name is kept.
                    owner = instance.Symbol.FamilyName + Strings.IJ() + (instance.Symbol as Element).Name;
                }
            }
            catch { }
            var record = new TagRecord
            {
                Title = branch.Label,
                IsAccessory = isAccessory,
                ElementIdValue = fitting.Id.Value,
                Owner = owner
            };
            try
            {
                (double, string, string, string, double?, string, bool) result = reportBuilder.ComputeDetailedClearance((Calculator.Z)provider.GetElementItem(fitting), (Catalog.A)first, (Catalog.A)second, !Settings.VerboseLog, Strings.Ij());
                loss = result.Item1;
                label = result.Item2;
                error = result.Item3;
                record.Token = result.Item4;
                record.Score = result.Item5;
                record.Scope = result.Item6;
                record.IsPinned = result.Item7;
            }
            catch (Exception ex)
            {
                // An exception is turned into an error text with a prefix, and loss stays 0, which
                // CheckFittingResults later reports as a failed item.
                error = Strings.IK() + ex.Message;
            }
            record.Weight = loss;
            record.Tags = label;
            record.Error = error;
            // The record is added whether or not the calculation failed, so PipeRecords has one
            // entry per analysed element.
            PipeRecords.Add(record);
            if (error != null)
            {
                // Errors are also written to the branch notes with the element id and name, with a
                // different prefix for accessories and fittings.
                branch.Notes.Add((isAccessory ? Strings.IL() : Strings.Ik()) + Strings.Il()
                    + fitting.Id.Value + Strings.eF() + fitting.Name + Strings.IM() + error);
            }
            XYZ point = null;
            try
            {
                // Point-based families give their insertion point; otherwise the centre of the
                // bounding box is used, and an element with neither gets no ChannelRecord.
                point = (fitting.Location as LocationPoint)?.Point;
            }
            catch { }
            if (point == null)
            {
                try
                {
                    BoundingBoxXYZ box = fitting.get_BoundingBox(null);
                    if (box != null)
                    {
                        point = (box.Min + box.Max) / 2.0;
                    }
                }
                catch { }
            }
            if (point != null)
            {
                NodeRecords.Add(new ChannelRecord
                {
                    IsEnabled = (object)branch == (object)PrimaryBranch,
                    IsVisible = isAccessory,
                    Timestamp = fitting.Id.Value,
                    Low = ToMeters(point.X),
                    High = ToMeters(point.Y),
                    Average = ToMeters(point.Z),
                    Weight = loss,
                    Label = (error == null) ? (label ?? fitting.Name) : (fitting.Name + Strings.Im() + error + Strings.dt()),
                    IsSelected = (error == null)
                });
            }
            return loss;
        }

        /// <summary>
        /// Walks the piping network breadth first from every element of the list, through
        /// connectors, until it meets source equipment with a usable elevation; the result is a Z
        /// in internal units, or null when nothing is found.
        /// </summary>
        private static double? FindSourceElevation(IList<Element> elements)
        {
            var memberIds = new HashSet<long>(System.Linq.Enumerable.Select(elements, (Element x) => (long)x.Id.Value));
            var visited = new HashSet<long>();
            var queue = new Queue<Element>();
            foreach (Element element in elements)
            {
                // All list members are queued first, so the search fans out from every member at
                // once and members earlier in the list are expanded first.
                if (visited.Add(element.Id.Value))
                {
                    queue.Enqueue(element);
                }
            }
            int steps = 0;
            // The loop stops after 20000 dequeues even if the queue is not empty, which bounds the
            // time spent on a very large connected model.
            while (queue.Count > 0 && steps++ < 20000)
            {
                Element current = queue.Dequeue();
                ConnectorManager manager = null;
                try
                {
                    manager = ((current as MEPCurve)?.ConnectorManager)
                         ?? (current as FamilyInstance)?.MEPModel?.ConnectorManager;
                }
                catch { }
                if (manager == null) { continue; }
                foreach (Connector connector in manager.Connectors)
                {
                    if (!connector.IsConnected) { continue; }
                    foreach (Connector reference in connector.AllRefs)
                    {
                        Element owner = reference.Owner;
                        // Partners that are missing, the element itself or a piping system object
                        // are skipped, since a system is not a physical neighbour.
                        if (owner == null || owner.Id == current.Id || owner is MEPSystem) { continue; }
                        // The first source equipment with an elevation ends the whole search;
                        // equipment without one is passed over and the walk continues.
                        if (IsSourceEquipment(owner))
                        {
                            double? elevation = GetInletElevation((FamilyInstance)owner);
                            if (elevation.HasValue)
                            {
                                return elevation;
                            }
                            continue;
                        }
                        if (owner is Pipe)
                        {
                            // Pipes are followed only when they belong to the list, so the search
                            // never wanders into pipes of the other branch or unselected runs.
                            if (memberIds.Contains(owner.Id.Value) && visited.Add(owner.Id.Value))
                            {
                                queue.Enqueue(owner);
                            }
                        }
                        else
                        {
                            long categoryId = owner.Category?.Id.Value ?? 0L;
                            // Fittings, accessories and flex pipes are followed even when they are
                            // not in the list, which lets the search reach equipment sitting just
                            // behind an unselected fitting.
                            if ((categoryId == (long)BuiltInCategory.OST_PipeFitting
                                 || categoryId == (long)BuiltInCategory.OST_PipeAccessory
                                 || owner is FlexPipe)
                                && visited.Add(owner.Id.Value))
                            {
                                queue.Enqueue(owner);
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses the elevation of a source equipment instance in three steps, first an inbound
        /// piping connector, then the bounding-box mid height, then the location point, and records
        /// which step was used in elevationSource.
        /// </summary>
        private static double? GetInletElevation(FamilyInstance instance)
        {
            try
            {
                ConnectorManager manager = instance.MEPModel?.ConnectorManager;
                if (manager != null)
                {
                    foreach (Connector connector in manager.Connectors)
                    {
                        // Only a piping connector whose flow direction is In counts as the inlet;
                        // the first one met is used.
                        if (connector.Domain == Domain.DomainPiping && connector.Direction == FlowDirectionType.In)
                        {
                            elevationSource = Strings.IN() + instance.Id.Value + Strings.dt();
                            return connector.Origin.Z;
                        }
                    }
                }
            }
            catch { }
            try
            {
                BoundingBoxXYZ box = instance.get_BoundingBox(null);
                if (box != null)
                {
                    elevationSource = Strings.In() + instance.Id.Value + Strings.dt();
                    // Mid height of the bounding box, for example (10.0 + 14.0) / 2 = 12.0
                    // internal units.
                    return (box.Min.Z + box.Max.Z) / 2.0;
                }
            }
            catch { }
            LocationPoint location = instance.Location as LocationPoint;
            if (location != null)
            {
                elevationSource = Strings.IO() + instance.Id.Value + Strings.dt();
                return location.Point.Z;
            }
            return null;
        }

        /// <summary>
        /// Treats a family instance as source equipment when its upper-cased family name plus
        /// element name contains any of four marker texts; pipes and non-family elements are never
        /// sources.
        /// </summary>
        private static bool IsSourceEquipment(Element element)
        {
            FamilyInstance instance;
            if (element == null || element is Pipe
                || (instance = element as FamilyInstance) == null)
            {
                return false;
            }
            // A null family name joins as empty text, so the element name alone is still searched.
            string text = ((instance.Symbol?.FamilyName + Strings.es() + element.Name).ToUpperInvariant());
            return text.Contains(Strings.Io()) || text.Contains(Strings.IP()) || text.Contains(Strings.Ip()) || text.Contains(Strings.IQ());
        }

        /// <summary>
        /// Returns the two curve end points in internal units, or null when the pipe has no curve
        /// location or reading it throws.
        /// </summary>
        private static (XYZ, XYZ)? GetEndpoints(Pipe pipe)
        {
            try
            {
                LocationCurve location = pipe.Location as LocationCurve;
                if (location != null)
                {
                    return (location.Curve.GetEndPoint(0), location.Curve.GetEndPoint(1));
                }
            }
            catch { }
            return null;
        }
        #endregion

        #region Analiz

        /// <summary>
        /// Adds to whatever the branch already holds: PipeCount counts pipes, PipeLength sums length
        /// in metres and DiameterMm keeps the largest diameter in millimetres. FittingCount and
        /// FittingLength count and sum fittings, and AccessoryCount and AccessoryLength do the same
        /// for accessories. Running Calculate twice on one instance adds everything a second time.
        /// </summary>
        private void AccumulateBranch(PriceLine branch, IList<Element> elements)
        {
            // Elements that are neither pipes, fittings nor accessories are skipped without being
            // counted.
            foreach (Element element in elements)
            {
                Pipe pipe = element as Pipe;
                if (pipe != null)
                {
                    branch.PipeCount++;
                    try
                    {
                        branch.PipeLength += ToMeters(pipe.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble());
                    }
                    catch { }
                    try
                    {
                        double diameter = ToMillimeters(pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble());
                        // The branch keeps the largest pipe diameter it has seen, not an average;
                        // a branch of 50 mm and 75 mm pipes reports 75.
                        if (diameter > branch.DiameterMm)
                        {
                            branch.DiameterMm = diameter;
                        }
                    }
                    catch { }
                }
                else if (IsEquipmentInstance(element))
                {
                    branch.FittingCount++;
                    // The whole element list is passed along so AnalyzeFitting can tell which
                    // connectors lead into this same branch.
                    branch.FittingLength += AnalyzeFitting(element, elements, branch, false);
                }
                else if (IsAccessoryInstance(element))
                {
                    branch.AccessoryCount++;
                    branch.AccessoryLength += AnalyzeFitting(element, elements, branch, true);
                }
            }
        }

        /// <summary>
        /// Runs the full analysis on the two element lists; referencePipe, when given, sets the top
        /// of the secondary static height.
        /// </summary>
        public void Calculate(IList<Element> primaryElements, IList<Element> secondaryElements, Pipe referencePipe)
        {
            PipeSettings settings = Settings;
            // FlowPerHour is DefaultDiameter divided by MaxVelocity and DurationDays is
            // MaxVelocity over 24; with 72 and 12 that gives 6 per hour, 0.0016667 per second and
            // 0.5.
            FlowPerHour = settings.DefaultDiameter / settings.MaxVelocity;
            FlowPerSecond = FlowPerHour / 3600.0;
            DurationDays = settings.MaxVelocity / 24.0;
            // With those numbers the ideal diameter is 1.3 × 0.040825 × 0.5^0.25 (0.8409) × 1000 ≈
            // 44.6 mm, and the minimum below is 1.2 × 0.040825 × 1000 ≈ 49.0 mm, which
            // RoundUpToStandardSize turns into 50.
            IdealDiameterMm = 1.3 * System.Math.Sqrt(FlowPerSecond) * System.Math.Pow(DurationDays, 0.25) * 1000.0;
            MinDiameterMm = 1.2 * System.Math.Sqrt(FlowPerSecond) * 1000.0;
            NominalDiameter = RoundUpToStandardSize(MinDiameterMm);
            // The primary branch is totalled before the segments and the secondary branch, so its
            // fittings are analysed first and create the shared reportBuilder.
            AccumulateBranch(PrimaryBranch, primaryElements);
            foreach ((List<double[]>, IList<Element>) pair in new (List<double[]>, IList<Element>)[]
            {
                (PrimarySegments, primaryElements),
                (SecondarySegments, secondaryElements)
            })
            {
                List<double[]> segments = pair.Item1;
                // Only Pipe elements give segments; fittings and accessories have no curve and are
                // left out of the segment lists.
                foreach (Pipe pipe in pair.Item2.OfType<Pipe>())
                {
                    var endpoints = GetEndpoints(pipe);
                    if (endpoints.HasValue)
                    {
                        segments.Add(new double[]
                        {
                            ToMeters(endpoints.Value.Item1.X), ToMeters(endpoints.Value.Item1.Y), ToMeters(endpoints.Value.Item1.Z),
                            ToMeters(endpoints.Value.Item2.X), ToMeters(endpoints.Value.Item2.Y), ToMeters(endpoints.Value.Item2.Z)
                        });
                    }
                }
            }
            AccumulateBranch(SecondaryBranch, secondaryElements);
            // The primary branch velocity limits come from MinVelocityLimit and MaxVelocityLimit,
            // while the secondary branch takes MinPressure and RecommendedPressure as its limits.
            PrimaryBranch.MinVelocity = settings.MinVelocityLimit;
            PrimaryBranch.MaxVelocity = settings.MaxVelocityLimit;
            SecondaryBranch.MinVelocity = settings.MinPressure;
            SecondaryBranch.MaxVelocity = settings.RecommendedPressure;
            double? sourceElevation = FindSourceElevation(secondaryElements);
            // Collects the Z of both ends of every secondary pipe that has a curve location, in
            // internal units.
            var heights = System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Pipe>(secondaryElements)), (Pipe x) => GetEndpoints(x)), (x) => x.HasValue), x => new double[] { x.Value.Item1.Z, x.Value.Item2.Z }));
            if (heights.Count > 0)
            {
                // The lowest pipe end is the default bottom, but a source elevation found by the
                // network search replaces it.
                double bottom = System.Linq.Enumerable.Min(heights);
                if (sourceElevation.HasValue)
                {
                    bottom = sourceElevation.Value;
                }
                double top;
                var referenceEndpoints = (referencePipe != null) ? GetEndpoints(referencePipe) : null;
                if (referenceEndpoints.HasValue)
                {
                    // The top is the lower end of the reference pipe; for example bottom 3.28084
                    // ft and top 36.0892 ft give 32.8084 ft, which ToMeters turns into 10.0 m.
                    top = System.Math.Min(referenceEndpoints.Value.Item1.Z, referenceEndpoints.Value.Item2.Z);
                    PressureNote = Strings.Iq() + referencePipe.Id.Value + Strings.IR();
                }
                else
                {
                    // Without a usable reference pipe the highest secondary pipe end is used as
                    // the top.
                    top = System.Linq.Enumerable.Max(heights);
                    PressureNote = Strings.Ir();
                }
                SecondaryBranch.StaticHeight = ToMeters(top - bottom);
            }
            else
            {
                // No secondary pipe has a location curve, so the static height is not set here and
                // a warning is recorded.
                Warnings.Add(Strings.IS());
            }
            // StaticHead mirrors StaticHeight here; the fallback further down can raise both
            // again.
            SecondaryBranch.StaticHead = SecondaryBranch.StaticHeight;
            IList<Pipe> primaryPipes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Pipe>(primaryElements));
            double? highest = null;
            double? lowest = null;
            foreach (Pipe pipe in primaryPipes)
            {
                (XYZ, XYZ)? endpoints = GetEndpoints(pipe);
                if (!endpoints.HasValue)
                {
                    continue;
                }
                double radius = 0.0;
                try
                {
                    // Half the outer diameter is added above and below each pipe, so the span
                    // measures pipe outer surfaces rather than centre lines; an unreadable
                    // diameter counts as 0.
                    radius = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).AsDouble() / 2.0;
                }
                catch
                {
                }
                double top = System.Math.Max(endpoints.Value.Item1.Z, endpoints.Value.Item2.Z) + radius;
                double bottom = System.Math.Min(endpoints.Value.Item1.Z, endpoints.Value.Item2.Z) - radius;
                // Running maximum of the pipe tops and minimum of the pipe bottoms over all
                // primary pipes.
                highest = ((!highest.HasValue) ? new double?(top) : new double?(System.Math.Max(highest.Value, top)));
                lowest = ((!lowest.HasValue) ? new double?(bottom) : new double?(System.Math.Min(lowest.Value, bottom)));
            }
            // The primary source search runs only when CheckVelocity is off; with it on, the
            // primary branch uses only the pipe span.
            double? primaryElevation = settings.CheckVelocity ? ((double?)null) : FindSourceElevation(primaryElements);
            if (highest.HasValue && primaryElevation.HasValue)
            {
                // With IncludeLocalLosses the height runs from the source up to the highest pipe
                // top, otherwise from the lowest pipe bottom up to the source.
                PrimaryBranch.StaticHeight = ToMeters(settings.IncludeLocalLosses ? (highest.Value - primaryElevation.Value) : (primaryElevation.Value - lowest.Value));
            }
            else if (highest.HasValue)
            {
                // Without a source elevation the full span of the primary pipes is used.
                PrimaryBranch.StaticHeight = ToMeters(highest.Value - lowest.Value);
            }
            else if (!settings.CheckVelocity)
            {
                Warnings.Add(Strings.Is());
            }
            // With IncludeLocalLosses the primary static head is negative, so it lowers the total
            // head instead of raising it.
            PrimaryBranch.StaticHead = (settings.IncludeLocalLosses ? (-PrimaryBranch.StaticHeight) : PrimaryBranch.StaticHeight);
            string prefix = settings.CheckVelocity ? Strings.IT() : Strings.q();
            if (settings.CheckVelocity && sourceElevation.HasValue)
            {
                // elevationSource holds the text from the most recent GetInletElevation call,
                // which may belong to the primary search that ran after the secondary one.
                PressureMessage = prefix + Strings.It() + elevationSource + Strings.IU();
            }
            else if (!settings.CheckVelocity && (primaryElevation.HasValue || sourceElevation.HasValue))
            {
                PressureMessage = Strings.It() + elevationSource + Strings.IU();
            }
            else
            {
                // When no source elevation applies, a non-negative LocalLossFactor is added to the
                // secondary static height; a negative factor adds nothing.
                MinimumLoss = System.Math.Max(0.0, settings.LocalLossFactor);
                SecondaryBranch.StaticHeight += MinimumLoss;
                SecondaryBranch.StaticHead = SecondaryBranch.StaticHeight;
                PressureMessage = prefix + Strings.Iu() + FormatNumber(MinimumLoss, 2) + Strings.IV();
            }
            // Friction, power and pressure results depend on the diameters and static heights set
            // above, so this call must come after them.
            RecalculateResults();
            // The secondary diameter is compared with the ideal diameter only when both are
            // positive, so a branch without pipes gives no warning here.
            if (IdealDiameterMm > 0.0 && SecondaryBranch.DiameterMm > 0.0 && SecondaryBranch.DiameterMm < IdealDiameterMm)
            {
                Warnings.Add(Strings.Iv() + FormatNumber(SecondaryBranch.DiameterMm, 1) + Strings.IW() + FormatNumber(IdealDiameterMm, 1) + Strings.Iw());
            }
            List<long> sharedIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Intersect(System.Linq.Enumerable.Select(primaryElements, (Element x) => (long)x.Id.Value), System.Linq.Enumerable.Select(secondaryElements, (Element x) => (long)x.Id.Value)));
            if (sharedIds.Count > 0)
            {
                // Elements that appear in both lists are reported with their count and at most the
                // first 10 ids.
                Warnings.Add(sharedIds.Count + Strings.IX() + string.Join(Strings.dr(), System.Linq.Enumerable.Take(sharedIds, 10)));
            }
            try
            {
                // Warns when the project length unit is not metres; any failure, including a null
                // document, is swallowed and adds nothing.
                if (document.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId() != UnitTypeId.Meters)
                {
                    Warnings.Add(Strings.Ix() + settings.VelocityLabelFormat + Strings.IY());
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Recomputes head losses, power, suction pressure and limit checks from the current branch
        /// data; each call appends its messages to Warnings again, since nothing here clears the
        /// list.
        /// </summary>
        internal void RecalculateResults()
        {
            PipeSettings settings = Settings;
            // Restores the flow from settings when Calculate has not set it, for example after the
            // test constructor; a MaxVelocity of 0 leaves the flow at 0 and avoids a division by
            // zero.
            if (FlowPerHour == 0.0 && settings.MaxVelocity > 0.0)
            {
                FlowPerHour = settings.DefaultDiameter / settings.MaxVelocity;
                FlowPerSecond = FlowPerHour / 3600.0;
            }
            PriceLine[] branches = new PriceLine[2] { PrimaryBranch, SecondaryBranch };
            foreach (PriceLine branch in branches)
            {
                if (!(branch.DiameterMm > 0.0))
                {
                    // Under CheckVelocity a primary branch without a diameter is expected and
                    // gives no warning; every other branch without one does.
                    if (!settings.CheckVelocity || branch != PrimaryBranch)
                    {
                        Warnings.Add(branch.Label + Strings.iC());
                    }
                }
                else
                {
                    // Velocity, Reynolds number, friction factor and regime all come from one
                    // PipeHeadLoss call at the shared flow and the branch's largest diameter.
                    HeadLossResult headLoss = HydraulicCalculator.PipeHeadLoss(settings, FlowPerSecond, branch.DiameterMm);
                    branch.UnitHeadLoss = headLoss.HeadLoss;
                    branch.Velocity = headLoss.Velocity;
                    branch.Reynolds = headLoss.Reynolds;
                    branch.FrictionFactor = headLoss.FrictionFactor;
                    branch.Regime = headLoss.Regime ?? Strings.q();
                    // Under Darcy–Weisbach, two regime texts each add a message with the Reynolds
                    // number, one at level 1 with the friction factor and one at level 0 without
                    // it.
                    if (settings.IsDarcyWeisbach && headLoss.Regime == Strings.Iy())
                    {
                        AddMessage(1, branch.Label + Strings.IZ() + FormatNumber(headLoss.Reynolds, 0) + Strings.Iz() + headLoss.FrictionFactor.ToString(Strings.iA(), System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + Strings.ia());
                    }
                    else if (settings.IsDarcyWeisbach && headLoss.Regime == Strings.iB())
                    {
                        AddMessage(0, branch.Label + Strings.IZ() + FormatNumber(headLoss.Reynolds, 0) + Strings.ib());
                    }
                }
                // Fitting checks run for every branch, including those without a diameter.
                CheckFittingResults(branch);
            }
            // Under Darcy–Weisbach a water temperature below 0 or above 40 °C gives a warning.
            if (settings.IsDarcyWeisbach && (settings.WaterTemperature < 0.0 || settings.WaterTemperature > 40.0))
            {
                Warnings.Add(Strings.ic() + FormatNumber(settings.WaterTemperature, 1) + Strings.iD());
            }
            TotalHeadLoss = (SecondaryBranch.TotalHead() + PrimaryBranch.TotalHead());
            // Horsepower is 1000 × Q × H / 75; with Q = 0.01 m³/s and H = 30 m that is 1000 × 0.01
            // × 30 / 75 = 4.0, while the watts figure is HydraulicCalculator.Gravity × Q × H.
            PowerHorsepower = 1000.0 * FlowPerSecond * TotalHeadLoss / 75.0;
            PowerWatts = HydraulicCalculator.Gravity * FlowPerSecond * TotalHeadLoss;
            // Both figures are divided by MinVelocity and then by PumpEfficiency, and a setting of
            // 0 or less gives 0 instead of dividing by zero.
            LossPerLength = ((settings.MinVelocity > 0.0) ? (PowerHorsepower / settings.MinVelocity) : 0.0);
            PressureLossPerLength = ((settings.MinVelocity > 0.0) ? (PowerWatts / settings.MinVelocity) : 0.0);
            HorsepowerPerSection = ((settings.PumpEfficiency > 0.0) ? (LossPerLength / settings.PumpEfficiency) : 0.0);
            WattsPerSection = ((settings.PumpEfficiency > 0.0) ? (PressureLossPerLength / settings.PumpEfficiency) : 0.0);
            // Barometric formula with settings.AtmosphericPressure as elevation in metres: 0 m
            // gives 10.33 m of water and 1000 m gives 10.33 × (281.65 / 288.15)^5.2559 ≈ 9.16 m.
            AtmosphericPressure = 10.33 * System.Math.Pow((288.15 - 0.0065 * settings.AtmosphericPressure) / 288.15, 5.2559);
            // Antoine-type relation in mmHg, turned into pascals with 133.322 and into metres of
            // water with 9810; at 20 °C it gives 10^1.2423 ≈ 17.47 mmHg, about 2329 Pa or 0.237 m.
            VaporPressure = 133.322 * System.Math.Pow(10.0, 8.07131 - 1730.63 / (233.426 + settings.AmbientTemperature)) / 9810.0;
            // The primary static height counts positive with IncludeLocalLosses and negative
            // without it, and 0 under CheckVelocity; for example 10.33 − 3.0 − 1.5 − 0.237 gives a
            // NetPressure of 5.593.
            StaticHeadAdjustment = (settings.CheckVelocity ? 0.0 : (settings.IncludeLocalLosses ? PrimaryBranch.StaticHeight : (-PrimaryBranch.StaticHeight)));
            NetPressure = AtmosphericPressure + StaticHeadAdjustment - PrimaryBranch.HeadLoss() - VaporPressure;
            // The suggested diameters below use the exact π under Darcy–Weisbach and 3.14
            // otherwise.
            double pi = settings.IsDarcyWeisbach ? System.Math.PI : 3.14;
            branches = new PriceLine[2] { PrimaryBranch, SecondaryBranch };
            foreach (PriceLine branch in branches)
            {
                // A branch is checked only when it has a diameter, the flow is positive, and it is
                // not the primary branch under CheckVelocity.
                if (!(branch.DiameterMm <= 0.0) && (!settings.CheckVelocity || branch != PrimaryBranch) && !(FlowPerSecond <= 0.0))
                {
                    // A velocity above the limit, with a 1e-9 tolerance, suggests the diameter
                    // √(4Q/(πv)); for Q = 0.005 and v = 1.5 that is √(0.02 / 4.712) × 1000 ≈ 65.1
                    // mm.
                    if (branch.MaxVelocity > 0.0 && branch.Velocity > branch.MaxVelocity + 1E-09)
                    {
                        AddMessage(1, branch.Label + Strings.id() + FormatNumber(branch.Velocity, 2) + Strings.iE() + FormatNumber(branch.MaxVelocity, 2) + Strings.ie() + FormatNumber(System.Math.Sqrt(4.0 * FlowPerSecond / (pi * branch.MaxVelocity)) * 1000.0, 1) + Strings.iF());
                    }
                    else if (branch.Velocity < branch.MinVelocity - 1E-09)
                    {
                        AddMessage(1, branch.Label + Strings.id() + FormatNumber(branch.Velocity, 2) + Strings.@if() + FormatNumber(branch.MinVelocity, 2) + Strings.iG() + FormatNumber(System.Math.Sqrt(4.0 * FlowPerSecond / (pi * branch.MinVelocity)) * 1000.0, 1) + Strings.ig());
                    }
                }
            }
            // When NetPressure is below SafetyFactor plus SuctionHeight outside CheckVelocity
            // mode, a level 2 message is added, the highest level used here.
            if (!settings.CheckVelocity && !HasPressureShortfall())
            {
                AddMessage(2, Strings.iH() + FormatNumber(NetPressure, 2) + Strings.ih() + FormatNumber(settings.SafetyFactor + settings.SuctionHeight, 2) + Strings.iI());
            }
        }

        /// <summary>
        /// Static terms plus friction recomputed at the given flow, with each branch's A multiplied
        /// by its TotalLength. A flow of zero or less, or a branch without a diameter, adds no
        /// friction.
        /// </summary>
        internal double GetTotalPressureAt(double flowPerHour)
        {
            // Converting the hourly flow to per second matches the flow unit PipeHeadLoss receives
            // in RecalculateResults.
            double flow = flowPerHour / 3600.0;
            double total = PrimaryBranch.StaticHead + SecondaryBranch.StaticHead;
            PriceLine[] branches = new PriceLine[2] { PrimaryBranch, SecondaryBranch };
            foreach (PriceLine branch in branches)
            {
                if (branch.DiameterMm > 0.0 && flow > 0.0)
                {
                    total += HydraulicCalculator.PipeHeadLoss(Settings, flow, branch.DiameterMm).HeadLoss * (double)branch.TotalLength();
                }
            }
            return total;
        }

        /// <summary>
        /// Returns the suction pressure at another flow, reusing AtmosphericPressure,
        /// StaticHeadAdjustment and VaporPressure from the last RecalculateResults and recomputing
        /// only the primary friction; it is null under CheckVelocity.
        /// </summary>
        internal double? GetPressureAtFlow(double flowPerHour)
        {
            if (Settings.CheckVelocity)
            {
                return null;
            }
            double flow = flowPerHour / 3600.0;
            // Unit loss times the primary branch total length; a branch without a diameter or a
            // flow of zero or less gives no friction.
            double loss = ((!(PrimaryBranch.DiameterMm <= 0.0) && !(flow <= 0.0)) ? (HydraulicCalculator.PipeHeadLoss(Settings, flow, PrimaryBranch.DiameterMm).HeadLoss * (double)PrimaryBranch.TotalLength()) : 0.0);
            return AtmosphericPressure + StaticHeadAdjustment - loss - VaporPressure;
        }

        /// <summary>
        /// Adds up to three level 1 messages for one branch: records that failed (weight 0 or
        /// less), successful ones that are pinned, and successful ones with a matching tag.
        /// </summary>
        private void CheckFittingResults(PriceLine branch)
        {
            // Records are picked by label, so two branches with the same label would share each
            // other's records.
            var records = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where((IEnumerable<TagRecord>)PipeRecords, (TagRecord x) => x.Title == branch.Label));
            var failed = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(records, (TagRecord x) => x.Weight <= 0.0));
            if (failed.Count > 0)
            {
                AddMessage(1, branch.Label + Strings.eg() + failed.Count + ((failed.Count == 1) ? Strings.iJ() : Strings.ii()) + Strings.ij() + FormatPipeRecords(failed, true) + Strings.iK() + DataVersion + Strings.ik() + (Settings.VerboseLog ? Strings.iL() : Strings.q()) + Strings.il());
            }
            var pinned = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(records, (TagRecord x) => x.Weight > 0.0 && x.IsPinned));
            if (pinned.Count > 0)
            {
                AddMessage(1, branch.Label + Strings.eg() + pinned.Count + ((pinned.Count == 1) ? Strings.im() : Strings.iM()) + Strings.iN() + DataVersion + Strings.@in() + FormatPipeRecords(pinned, false) + Strings.iO());
            }
            var matched = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where((IEnumerable<TagRecord>)records, (TagRecord x) => x.Weight > 0.0 && x.HasMatchingTag()));
            if (matched.Count > 0)
            {
                AddMessage(1, branch.Label + Strings.eg() + matched.Count + ((matched.Count == 1) ? Strings.im() : Strings.iM()) + Strings.io() + FormatPipeRecords(matched, false) + Strings.iK() + DataVersion + Strings.iP());
            }
        }

        #endregion

        #region Revit geri bildirimi

        /// <summary>
        /// Holds the view that ApplyColor writes to, passed by reference so both colour passes use
        /// the same target.
        /// </summary>
        private struct ViewContext
        {
            public View TargetView;
        }

        /// <summary>
        /// Colours green elements first and red ones second, so an element in both lists ends up
        /// red; a null view does nothing.
        /// </summary>
        public void ColorViewElements(View view, IList<Element> redElements, IList<Element> greenElements)
        {
            ViewContext context;
            context.TargetView = view;
            if (context.TargetView == null)
            {
                return;
            }
            // SetElementOverrides changes the model, so Revit needs an open transaction around
            // this call; failures per element are swallowed in ApplyColor.
            ApplyColor(greenElements, new Color(50, 205, 50), ref context);
            ApplyColor(redElements, new Color(byte.MaxValue, 0, 0), ref context);
        }

        /// <summary>
        /// The format is a prefix text followed by the decimal count, for example the prefix with 2
        /// appended, and is applied with the culture named by Strings.CQ, so separators follow that
        /// culture and not the machine's.
        /// </summary>
        public static string FormatNumber(double value, int decimals)
        {
            return value.ToString(Strings.Cp() + decimals,
                new System.Globalization.CultureInfo(Strings.CQ()));
        }

        /// <summary>
        /// Builds the plain-text report from the fields of the last Calculate: the header and
        /// inputs, one block per branch, the fitting table, totals, power, suction pressure, notes,
        /// warnings and method lines, joined with the Strings.Kc separator.
        /// </summary>
        public string BuildReport()
        {
            PipeSettings settings = Settings;
            var lines = new List<string>();
            lines.Add(settings.ReportTitle + Strings.ip());
            lines.Add(Strings.iQ() + settings.MethodName);
            lines.Add(Strings.iq() + settings.DefaultSystemName + Strings.iR() + ProjectTitle + Strings.ir() + CreatedAt.ToString(Strings.iS()));
            lines.Add(Strings.@is() + SupplyNote);
            lines.Add(Strings.iT() + PressureNote);
            lines.Add(Strings.it() + PressureMessage);
            lines.Add(Strings.iU() + (CalculationVersion.Length > 0 ? CalculationVersion : Strings.iu()));
            lines.Add(Strings.iV() + (settings.VerboseLog ? Strings.iW() : Strings.iv()));
            lines.Add(Strings.q());
            lines.Add(Strings.iw());
            // The flow per second appears twice, once in thousandths with four decimals and once
            // with the iz format, where invariant output has its point swapped for a comma.
            lines.Add(Strings.iX() + FormatNumber(settings.DefaultDiameter, 2) + Strings.ix() + FormatNumber(settings.MaxVelocity, 2) + Strings.iY() + FormatNumber(FlowPerHour, 3) + Strings.iy() + FormatNumber(FlowPerSecond * 1000.0, 4) + Strings.iZ() + FlowPerSecond.ToString(Strings.iz(), System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + Strings.JA());
            lines.Add(Strings.Ja() + settings.FormulaDetails);
            lines.Add(Strings.JB() + FormatNumber(settings.MinVelocity, 2) + Strings.Jb() + FormatNumber(settings.PumpEfficiency, 2) + Strings.JC() + (settings.IncludeLocalLosses ? Strings.JD() : Strings.Jc()) + (settings.CheckVelocity ? Strings.Jd() : Strings.q()));
            lines.Add(Strings.JE() + FormatNumber(settings.SafetyFactor, 2) + Strings.Je() + FormatNumber(settings.SuctionHeight, 2) + Strings.JF() + FormatNumber(settings.AtmosphericPressure, 0) + Strings.Jf() + FormatNumber(settings.AmbientTemperature, 1) + Strings.JG());
            lines.Add(Strings.Jg() + FormatNumber(IdealDiameterMm, 1) + Strings.IG());
            lines.Add(Strings.JH() + FormatLimits() + Strings.Jh());
            lines.Add(Strings.q());
            // Each branch block prints counts, largest diameter, lengths, velocity against its
            // limits and losses in the same order for both branches.
            foreach (PriceLine branch in new PriceLine[] { PrimaryBranch, SecondaryBranch })
            {
                lines.Add(Strings.JI() + branch.Label + Strings.Ji());
                lines.Add(Strings.JJ() + branch.PipeCount + Strings.Jj() + branch.FittingCount + Strings.JK() + branch.AccessoryCount + Strings.Jk());
                lines.Add(Strings.JL() + FormatNumber(branch.DiameterMm, 1) + Strings.IG());
                lines.Add(Strings.Jl() + FormatNumber(branch.PipeLength, 3) + Strings.EI());
                lines.Add(Strings.JM() + FormatNumber(branch.FittingLength, 3) + Strings.Jm() + FormatNumber(branch.AccessoryLength, 3) + Strings.JN() + FormatNumber(branch.EquivalentLength(), 3) + Strings.EI());
                lines.Add(Strings.Jn() + FormatNumber(branch.TotalLength(), 3) + Strings.EI());
                lines.Add(Strings.JO() + FormatNumber(branch.Velocity, 3) + Strings.Jo() + (branch.IsVelocityWithinLimits() ? Strings.Jp() : Strings.JP()) + Strings.JQ() + FormatNumber(branch.MinVelocity, 2) + Strings.ca() + FormatNumber(branch.MaxVelocity, 2) + Strings.Jq());
                // Reynolds number, regime, friction factor and relative roughness are printed only
                // under Darcy–Weisbach and only when the branch has a diameter, which also avoids
                // dividing by 0.
                if (settings.IsDarcyWeisbach && branch.DiameterMm > 0.0)
                {
                    lines.Add(Strings.JR() + FormatNumber(branch.Reynolds, 0) + Strings.eF() + branch.Regime + Strings.Jr() + branch.FrictionFactor.ToString(Strings.JS(), System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + Strings.Js() + (settings.Roughness / branch.DiameterMm).ToString(Strings.JT(), System.Globalization.CultureInfo.InvariantCulture).Replace('.', ','));
                }
                lines.Add(Strings.Jt() + settings.MethodNotation + Strings.IM() + branch.UnitHeadLoss.ToString(Strings.JS(), System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + Strings.JU());
                lines.Add(Strings.Ju() + FormatNumber(branch.PipeLoss(), 3) + Strings.JV() + FormatNumber(branch.EquivalentLengthLoss(), 3) + Strings.Jv() + FormatNumber(branch.HeadLoss(), 3) + Strings.EI());
                lines.Add(Strings.JW() + FormatNumber(branch.StaticHeight, 3) + Strings.EI() + ((branch == PrimaryBranch && settings.IncludeLocalLosses) ? Strings.Jw() : Strings.q()));
                lines.Add(Strings.JX() + branch.Label.ToLowerInvariant() + Strings.eg() + FormatNumber(branch.TotalHead(), 3) + Strings.EI());
                lines.Add(Strings.q());
            }
            if (PipeRecords.Count > 0)
            {
                lines.Add(Strings.Jx());
                lines.Add(Strings.JY());
                foreach (TagRecord record in PipeRecords)
                {
                    // Each fitting row pads the title to 10 and the id to 9 characters; a weight
                    // of 0 or less prints the error text, otherwise the scope plus a marker when
                    // pinned.
                    lines.Add(record.Title.PadRight(10) + Strings.Jy() + record.ElementIdValue.ToString().PadRight(9) + Strings.Jy() + record.Owner + Strings.Jy() + (record.Token ?? Strings.JZ()) + Strings.Jy() + (record.Score.HasValue ? FormatNumber(record.Score.Value, 0) : Strings.Dt()) + Strings.Jy() + FormatNumber(record.Weight, 2) + Strings.Jy() + ((record.Weight <= 0.0) ? (Strings.jA() + (record.Error ?? Strings.ja()) + Strings.dt()) : (record.Scope + (record.IsPinned ? Strings.Jz() : Strings.q()))));
                }
                lines.Add(Strings.q());
            }
            lines.Add(Strings.jB());
            lines.Add(Strings.jb() + FormatNumber(PrimaryBranch.PipeLoss() + SecondaryBranch.PipeLoss(), 3) + Strings.jC() + FormatNumber(PrimaryBranch.EquivalentLengthLoss() + SecondaryBranch.EquivalentLengthLoss(), 3) + Strings.jc() + FormatNumber(PrimaryBranch.HeadLoss() + SecondaryBranch.HeadLoss(), 3) + Strings.EI());
            lines.Add(Strings.jD() + FormatNumber(PrimaryBranch.StaticHead + SecondaryBranch.StaticHead, 3) + Strings.jd() + FormatNumber(PrimaryBranch.HeadLoss() + SecondaryBranch.HeadLoss(), 3) + Strings.EI());
            lines.Add(Strings.jE() + FormatNumber(TotalHeadLoss, 3) + Strings.EI());
            lines.Add(Strings.je() + FormatNumber(PrimaryBranch.PipeLength, 3) + Strings.jF() + FormatNumber(SecondaryBranch.PipeLength, 3) + Strings.jf() + FormatNumber(PrimaryBranch.PipeLength + SecondaryBranch.PipeLength, 3) + Strings.EI());
            lines.Add(Strings.jG() + FormatNumber(PrimaryBranch.EquivalentLength(), 3) + Strings.jF() + FormatNumber(SecondaryBranch.EquivalentLength(), 3) + Strings.jf() + FormatNumber(PrimaryBranch.EquivalentLength() + SecondaryBranch.EquivalentLength(), 3) + Strings.EI());
            lines.Add(Strings.q());
            lines.Add(Strings.jg());
            lines.Add(Strings.jH() + FormatNumber(PowerHorsepower, 3) + Strings.jh() + FormatNumber(PowerWatts, 3) + Strings.jI());
            lines.Add(Strings.ji() + FormatNumber(settings.MinVelocity, 2) + Strings.IM() + FormatNumber(LossPerLength, 3) + Strings.jh() + FormatNumber(PressureLossPerLength, 3) + Strings.jJ());
            lines.Add(Strings.jj() + FormatNumber(settings.PumpEfficiency, 2) + Strings.IM() + FormatNumber(HorsepowerPerSection, 3) + Strings.jh() + FormatNumber(WattsPerSection, 3) + Strings.jK());
            lines.Add(Strings.q());
            lines.Add(Strings.jk());
            lines.Add(Strings.jL() + FormatNumber(AtmosphericPressure, 3) + Strings.jl());
            lines.Add(Strings.jM() + FormatNumber(VaporPressure, 3) + Strings.jl());
            lines.Add(Strings.jm() + FormatNumber(StaticHeadAdjustment, 3) + Strings.jN() + FormatNumber(PrimaryBranch.HeadLoss(), 3) + Strings.EI());
            lines.Add(Strings.jn() + FormatNumber(NetPressure, 3) + Strings.EI());
            lines.Add(Strings.jO() + FormatNumber(settings.SafetyFactor, 2) + Strings.dO() + FormatNumber(settings.SuctionHeight, 2) + Strings.jo() + FormatNumber(settings.SafetyFactor + settings.SuctionHeight, 2) + Strings.EI());
            if (settings.CheckVelocity)
            {
                lines.Add(Strings.jP());
            }
            // Under CheckVelocity the verdict is fixed; otherwise HasPressureShortfall picks
            // between the two result texts.
            lines.Add(Strings.jp() + (settings.CheckVelocity ? Strings.jq() : (HasPressureShortfall() ? Strings.ER() : Strings.jQ())));
            if (ExtraNotes.Count > 0)
            {
                lines.Add(Strings.q());
                lines.Add(Strings.jR());
                lines.AddRange(ExtraNotes);
            }
            if (ReferenceNotes.Count > 0)
            {
                lines.Add(Strings.q());
                lines.Add(Strings.jr());
                lines.AddRange(System.Linq.Enumerable.Select(ReferenceNotes, (string x) => Strings.Eu() + x));
            }
            if (Warnings.Count > 0)
            {
                lines.Add(Strings.q());
                lines.Add(Strings.jS());
                // Every warning is printed with a prefix, including repeats added by earlier
                // RecalculateResults calls.
                lines.AddRange(System.Linq.Enumerable.Select(Warnings, (string x) => Strings.BYC() + x));
            }
            lines.Add(Strings.q());
            // The method line prints the four Hazen–Williams coefficients only when that method is
            // selected, and otherwise one of two fixed texts depending on Darcy–Weisbach.
            lines.Add(Strings.js() + FormatNumber(VelocityLimit, 1) + Strings.jT() + (settings.IsHazenWilliams ? (Strings.ju() + FormatNumber(settings.HazenWilliamsK, 3) + Strings.jV() + FormatNumber(settings.HazenWilliamsFlowExponent, 3) + Strings.jv() + FormatNumber(settings.HazenWilliamsDiameterExponent, 2) + Strings.jW() + FormatNumber(settings.HazenWilliamsC, 0) + Strings.jw()) : (settings.IsDarcyWeisbach ? Strings.jU() : Strings.jt())));
            if (settings.IsDarcyWeisbach)
            {
                lines.Add(Strings.jX() + settings.Roughness.ToString(Strings.jx(), new System.Globalization.CultureInfo(Strings.CQ())) + Strings.jY() + settings.MaterialName + Strings.eF() + settings.MaterialDescription + Strings.jw());
                lines.Add(Strings.jy() + settings.KinematicViscosity.ToString(Strings.jZ(), new System.Globalization.CultureInfo(Strings.CQ())) + Strings.jz() + FormatNumber(settings.WaterTemperature, 1) + Strings.KA());
            }
            lines.Add(((settings.IsDarcyWeisbach ? Strings.KB() : Strings.Ka()) + Strings.Kb()));
            lines.Add(Strings.KC());
            return string.Join(Strings.Kc(), (IEnumerable<string>)lines);
        }
        #endregion

        #region Cikti bicimlendiricileri

        /// <summary>
        /// Formats one record for a message: owner and id, the score when present, then either
        /// token and error text with details or token and weight without them.
        /// </summary>
        internal static string FormatPipeRecord(TagRecord record, bool includeDetails)
        {
            return Strings.KD() + record.Owner + Strings.Kd() + record.ElementIdValue + ((!record.Score.HasValue) ? Strings.q() : (Strings.KE() + FormatNumber(record.Score.Value, 0))) + (includeDetails ? (Strings.eF() + (record.Token == null ? Strings.Kf() : (record.Token + Strings.eg() + (record.Error ?? Strings.KF()))) + Strings.dt()) : (Strings.cG() + (record.Token ?? Strings.Ke()) + Strings.jo() + FormatNumber(record.Weight, 2) + Strings.EI()));
        }

        /// <summary>
        /// Joins at most 12 formatted records and appends how many were left out; 15 records give
        /// 12 entries followed by the count 3.
        /// </summary>
        internal static string FormatPipeRecords(List<TagRecord> records, bool includeDetails)
        {
            return string.Join(Strings.KG(), System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(records, 12), (TagRecord x) => FormatPipeRecord(x, includeDetails))) + ((records.Count > 12) ? (Strings.Kg() + (records.Count - 12) + Strings.KH()) : Strings.q());
        }

        #endregion
        /// <summary>
        /// One override object with the projection and cut line colour is built once and applied to
        /// every element; an element that cannot take overrides is skipped so the rest are still
        /// coloured.
        /// </summary>
        private static void ApplyColor(IEnumerable<Element> elements, Color color, ref ViewContext context)
        {
            OverrideGraphicSettings overrideGraphicSettings = new OverrideGraphicSettings();
            overrideGraphicSettings.SetProjectionLineColor(color);
            overrideGraphicSettings.SetCutLineColor(color);
            foreach (Element item in elements)
            {
                try
                {
                    context.TargetView.SetElementOverrides(item.Id, overrideGraphicSettings);
                }
                catch
                {
                }
            }
        }
    }

}
