/*
 * Adds and removes pipe connections in the active Revit model. ConnectPipesCommand takes one
 * picked family instance and, in one transaction, draws a short pipe out of each of its open
 * piping connectors and connects it. Pipe type, system type and level each come from a fallback
 * chain in the private helpers. DisconnectPipesCommand takes two elements, from the current
 * selection or by picking, and breaks every connector link between them in one transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Calculator;
using Geometry;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvarixHydraulic.Pressure {
    [TransactionAttribute( TransactionMode.Manual )]
    [RegenerationAttribute( RegenerationOption.Manual )]
    internal class ConnectPipesCommand : ExternalCommandBase {

        #region Overrides

        protected override string GetCommandName() => Strings.bM();

        /// <summary>
        /// Every check that can abort the command (pick, open piping connectors, pipe type, level)
        /// runs before the transaction, so a cancel leaves the model untouched.
        /// </summary>
        protected override Result ExecuteCore( UIDocument uiDocument, Document document ) {
            var settings = Calculator.Settings.Load();

            var source = ConnectorHelpers.PickElement( uiDocument, new ConnectorHelpers.ConnectorSelectionFilter( element => element is FamilyInstance ), Strings.cQq(), out var pickedPoint );
            if(source is null)
                return Result.Cancelled;

            // Example: a fitting has 4 pipe connectors and one is already linked, so 3 are open;
            // if 2 of those are piping, connectedCount is 1 and nonPipingCount is 1, and only the
            // 2 piping connectors get pipes.
            var connectors = ConnectorHelpers.GetPipeConnectors( source );
            var openConnectors = connectors.Where( ConnectorHelpers.IsOpenEnd ).ToList();
            var connectedCount = connectors.Count - openConnectors.Count;
            var pipingConnectors = openConnectors
                .Where( connector => connector.Domain == Domain.DomainPiping )
                .ToList();
            var nonPipingCount = openConnectors.Count - pipingConnectors.Count;

            if(pipingConnectors.Count == 0) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), Strings.cQR() + ConnectorHelpers.DescribeElement( source ) + Strings.cQr() + connectors.Count.ToString() + Strings.cQS() + connectedCount.ToString() + Strings.dt() + (nonPipingCount > 0 ? Strings.cQs() + nonPipingCount.ToString() + Strings.cQT() : Strings.q()) );
                return Result.Cancelled;
            }

            // Pipe length is settings.SampleIntervalMs converted by VectorMath.MillimetersToFeet,
            // because Revit's internal length unit is feet.
            var offset = VectorMath.MillimetersToFeet( settings.SampleIntervalMs );
            var pipeType = FindPipeType( document, source, settings, out var pipeTypeSource );
            if(pipeType is null) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), Strings.cQt() );
                return Result.Cancelled;
            }

            var levelId = FindLevelId( document, source, uiDocument.ActiveView );
            if(levelId == ElementId.InvalidElementId) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), Strings.cQU() );
                return Result.Cancelled;
            }

            var createdIds = new List<ElementId>();
            var failures = new List<string>();

            // All connectors share one transaction. A connector that fails is recorded in failures
            // and skipped, so the others still get pipes.
            if(!TryRunInTransaction( document, () => {
                foreach(var connector in pipingConnectors) {
                    try {
                        var systemTypeId = FindSystemTypeId( document, source, connector );
                        if(systemTypeId == ElementId.InvalidElementId) {
                            failures.Add( Strings.aoh() + ConnectorHelpers.DescribeSize( connector ) + Strings.cTb() );
                            continue;
                        }

                        var origin = connector.Origin;
                        // The end point is the connector origin advanced by offset along the
                        // connector's BasisZ, so the pipe runs straight out of the open end.
                        var end = ConnectorHelpers.ArrayToPoint( VectorMath.Advance( ConnectorHelpers.PointToArray( origin ), ConnectorHelpers.PointToArray( connector.CoordinateSystem.BasisZ ), offset ) );
                        var pipe = Pipe.Create( document, systemTypeId, pipeType.Id, levelId, origin, end );
                        // Only round connectors set the diameter, using twice the radius: radius
                        // 0.0417 ft gives 0.0833 ft. Other shapes keep the size Pipe.Create gave.
                        if(connector.Shape == ConnectorProfileType.Round) {
                            pipe.get_Parameter( BuiltInParameter.RBS_PIPE_DIAMETER_PARAM )?.Set( connector.Radius * 2.0 );
                        }
                        // Under manual regeneration the new pipe's connectors and diameter are not
                        // updated until Regenerate, and the next line reads those connectors.
                        document.Regenerate();
                        // The pipe connector nearest the source connector's origin is the pipe's
                        // start, and that one is linked back to the source.
                        ConnectorHelpers.GetPipeConnectors( pipe ).OrderBy( pipeConnector => pipeConnector.Origin.DistanceTo( origin ) ).First().ConnectTo( connector );
                        createdIds.Add( pipe.Id );
                    } catch(Exception ex) {
                        failures.Add( Strings.aoh() + ConnectorHelpers.DescribeSize( connector ) + Strings.eg() + ex.Message );
                    }
                }

                // If no connector succeeded, the lambda throws so TryRunInTransaction reports
                // failure with every collected message, and the command returns Failed.
                if(createdIds.Count == 0)
                    throw new InvalidOperationException( Strings.cTC() + string.Join( Strings.Jy(), failures ) );
            }, out var error ) ) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), Strings.cQu() + error );
                return Result.Failed;
            }

            // An exception while selecting the new pipes is ignored, because the pipes were
            // already created.
            try {
                uiDocument.Selection.SetElementIds( createdIds );
            } catch {
            }

            // A clean run logs nothing. The summary is written only when some connector failed,
            // was already linked or was not a piping connector.
            if(failures.Count > 0 || nonPipingCount > 0 || connectedCount > 0) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), createdIds.Count.ToString() + Strings.cQV() + settings.SampleIntervalMs.ToString( Strings.KP() ) + Strings.cQv() + pipeType.Name + Strings.dr() + pipeTypeSource + Strings.Lt() +
                    (connectedCount > 0 ? Strings.Br() + connectedCount.ToString() + Strings.cQW() : Strings.q()) +
                    (failures.Count > 0 ? Strings.cQw() + string.Join( Strings.com(), failures ) : Strings.q()) +
                    (nonPipingCount > 0 ? Strings.Br() + nonPipingCount.ToString() + Strings.cQX() : Strings.q()) );
            }

            return Result.Succeeded;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Tries three sources in order: the type of any pipe already linked to a source connector,
        /// then a type named settings.ProfileName (trimmed, case ignored), then the alphabetically
        /// first type. Returns null only when the document has no pipe types. reason names the step
        /// that won and appears in the summary log.
        /// </summary>
        private static PipeType FindPipeType( Document document, Element source, Calculator.Settings settings, out string reason ) {
            foreach(var connector in ConnectorHelpers.GetPipeConnectors( source )) {
                foreach(var linked in ConnectorHelpers.GetLinkedConnectors( connector )) {
                    if(linked.Owner is Pipe pipe && document.GetElement( pipe.GetTypeId() ) is PipeType pipeType) {
                        reason = Strings.cQx();
                        return pipeType;
                    }
                }
            }

            var pipeTypes = new FilteredElementCollector( document )
                .OfClass( typeof( PipeType ) )
                .Cast<PipeType>()
                .OrderBy( pipeType => pipeType.Name )
                .ToList();

            if(!string.IsNullOrWhiteSpace( settings.ProfileName )) {
                var named = pipeTypes.FirstOrDefault( pipeType => pipeType.Name.Equals( settings.ProfileName.Trim(), StringComparison.OrdinalIgnoreCase ) );
                if(named is not null) {
                    reason = Strings.cQY();
                    return named;
                }
            }

            reason = Strings.cQy();
            return pipeTypes.FirstOrDefault();
        }

        /// <summary>
        /// Tries in order: the connector's own system, the system of another piping connector on
        /// source, a type whose classification name equals the connector's PipeSystemType name, a
        /// type with classification value 22, then any type. Returns InvalidElementId only when no
        /// piping system type exists, and the caller records that as a failure.
        /// </summary>
        private static ElementId FindSystemTypeId( Document document, Element source, Connector connector ) {
            try {
                // Reading MEPSystem can throw, so each probe is wrapped and a failure falls
                // through to the next step.
                if(connector.MEPSystem is not null)
                    return connector.MEPSystem.GetTypeId();
            } catch {
            }

            foreach(var other in ConnectorHelpers.GetPipeConnectors( source )) {
                try {
                    if(other.Domain == Domain.DomainPiping && other.MEPSystem is not null)
                        return other.MEPSystem.GetTypeId();
                } catch {
                }
            }

            var systemTypes = new FilteredElementCollector( document )
                .OfClass( typeof( PipingSystemType ) )
                .Cast<PipingSystemType>()
                .ToList();

            // The two enums are different types, so they are compared by name as strings. If the
            // name cannot be read, the name match is skipped.
            string? systemClassName = null;
            try {
                systemClassName = connector.PipeSystemType.ToString();
            } catch {
            }

            var systemType = systemTypes.FirstOrDefault( type => {
                if(systemClassName is null)
                    return false;
                return type.SystemClassification.ToString() == systemClassName;
            } ) ?? systemTypes.FirstOrDefault( type => type.SystemClassification == (MEPSystemClassification)22 ) ?? systemTypes.FirstOrDefault();
            return systemType?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Tries in order: source.LevelId, the family level or reference level parameter, the
        /// view's GenLevel, then the level nearest in elevation to source's first connector.
        /// Returns InvalidElementId only when the document has no levels.
        /// </summary>
        private static ElementId FindLevelId( Document document, Element source, View view ) {
            if(source.LevelId is not null && source.LevelId != ElementId.InvalidElementId)
                return source.LevelId;

            foreach(var parameter in new BuiltInParameter[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM }) {
                try {
                    var levelId = source.get_Parameter( parameter )?.AsElementId();
                    if(levelId is not null && levelId != ElementId.InvalidElementId)
                        return levelId;
                } catch {
                }
            }

            if(view?.GenLevel is not null)
                return view.GenLevel.Id;

            // If source has no connectors, First throws and elevation stays 0, so the level
            // nearest 0 is chosen.
            double elevation = 0.0;
            try {
                elevation = ConnectorHelpers.GetPipeConnectors( source ).First().Origin.Z;
            } catch {
            }

            // Example: levels at 0 ft and 10 ft and a connector at Z 7 ft give distances 7 and 3,
            // so the 10 ft level wins.
            var level = new FilteredElementCollector( document )
                .OfClass( typeof( Level ) )
                .Cast<Level>()
                .OrderBy( candidate => Math.Abs( candidate.Elevation - elevation ) )
                .FirstOrDefault();
            return level?.Id ?? ElementId.InvalidElementId;
        }

        #endregion

    }

    [TransactionAttribute( TransactionMode.Manual )]
    [RegenerationAttribute( RegenerationOption.Manual )]
    internal class DisconnectPipesCommand : ExternalCommandBase {

        #region Overrides

        protected override string GetCommandName() => Strings.bY();

        protected override Result ExecuteCore( UIDocument uiDocument, Document document ) {
            // The null-predicate filter both screens the current selection and restricts the first
            // pick.
            var filter = new ConnectorHelpers.ConnectorSelectionFilter( null );
            var selected = uiDocument.Selection.GetElementIds()
                .Select( document.GetElement )
                .Where( filter.AllowElement )
                .ToList();

            Element first, second;
            // A preselection is used only when exactly two acceptable elements are selected. Any
            // other count falls back to two picks, and the second pick excludes the first
            // element's Id.
            if(selected.Count == 2) {
                first = selected[ 0 ];
                second = selected[ 1 ];
            } else {
                first = ConnectorHelpers.PickElement( uiDocument, filter, Strings.cQZ(), out var pickedPoint );
                if(first is null)
                    return Result.Cancelled;
                var firstId = first.Id;

                second = ConnectorHelpers.PickElement( uiDocument, new ConnectorHelpers.ConnectorSelectionFilter( element => element.Id != firstId ), Strings.cQz(), out pickedPoint );
                if(second is null)
                    return Result.Cancelled;
            }

            // Walks first's connectors and keeps each link whose owner is second. Several links
            // between the same two elements give several pairs.
            var pairs = new List<(Connector pipe, Connector mep)>();
            foreach(var connector in ConnectorHelpers.GetPipeConnectors( first )) {
                foreach(var linked in ConnectorHelpers.GetLinkedConnectors( connector )) {
                    if(linked.Owner.Id == second.Id)
                        pairs.Add( (connector, linked) );
                }
            }

            if(pairs.Count == 0) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), Strings.cqA() + ConnectorHelpers.DescribeElement( first ) + Strings.com() + ConnectorHelpers.DescribeElement( second ) + Strings.cqa() );
                return Result.Cancelled;
            }

            if(!TryRunInTransaction( document, () => {
                foreach(var (connector, linked) in pairs) {
                    connector.DisconnectFrom( linked );
                }
            }, out var error ) ) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), Strings.cqB() + error );
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        #endregion

    }
}
