/*
 * Brings a second picked element onto a first one and, optionally, connects them. ExecuteCore
 * rejects a pinned moving element and asks ConnectorHelpers.FindBestConnectorPair for matching
 * open connectors. Before connecting connectors of different sizes, it warns the user. Inside one
 * transaction it rotates when ShouldMoveFirst is true, always translates, and connects when
 * ShouldConnect is true. Subclasses supply only the name and the two flags.
 */
using Autodesk.Revit.DB;
using Calculator;
using Geometry;
using Hydraulics;
using Resources;
using System;
using System.Linq;

namespace AlvarixHydraulic.Pressure {
    public abstract class PipeJoinCommandBase : ExternalCommandBase {

        #region  Hooks

        protected abstract bool ShouldMoveFirst();
        protected abstract bool ShouldConnect();

        #endregion
        #region Overrides

        protected override Autodesk.Revit.UI.Result ExecuteCore( Autodesk.Revit.UI.UIDocument uiDocument, Document document ) {
            var first = ConnectorHelpers.PickElement( uiDocument, new ConnectorHelpers.ConnectorSelectionFilter( null ), GetCommandName() + Strings.cqb(), out var pickedPoint );
            if(first is null)
                return Autodesk.Revit.UI.Result.Cancelled;
            var firstId = first.Id;

            var moving = ConnectorHelpers.PickElement( uiDocument, new ConnectorHelpers.ConnectorSelectionFilter( element => element.Id != firstId ), GetCommandName() + Strings.cqC(), out pickedPoint );
            if(moving is null)
                return Autodesk.Revit.UI.Result.Cancelled;

            if(moving.Pinned) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), Strings.cqc() + ConnectorHelpers.DescribeElement( moving ) );
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // With no usable pair, the log gives each element's open-end count, showing which side
            // lacked one.
            if(!ConnectorHelpers.FindBestConnectorPair( first, moving, out var firstConnector, out var secondConnector, true, true )) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), Strings.cqD() + ConnectorHelpers.DescribeElement( first ) + Strings.eg() + ConnectorHelpers.GetPipeConnectors( first ).Count( ConnectorHelpers.IsOpenEnd ).ToString() + Strings.cqd() + ConnectorHelpers.DescribeElement( moving ) +
                    Strings.eg() + ConnectorHelpers.GetPipeConnectors( moving ).Count( ConnectorHelpers.IsOpenEnd ).ToString() + Strings.cqE() );
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // The size check runs only when connecting. The dialog defaults to No, so anything but
            // Yes cancels before the transaction starts.
            if(ShouldConnect() && !ConnectorHelpers.AreSameSize( firstConnector, secondConnector )) {
                var dialog = new MessageDialog( Strings.aFT() + GetCommandName() );
                dialog.MainInstruction = Strings.cqe() + ConnectorHelpers.DescribeSize( firstConnector ) + Strings.cqF() + ConnectorHelpers.DescribeSize( secondConnector ) + Strings.cqf();
                dialog.MainContent = Strings.cqG();
                dialog.CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Yes | Autodesk.Revit.UI.TaskDialogCommonButtons.No;
                dialog.DefaultButton = Autodesk.Revit.UI.TaskDialogResult.No;
                if(dialog.Show() != Autodesk.Revit.UI.TaskDialogResult.Yes)
                    return Autodesk.Revit.UI.Result.Cancelled;
            }

            // The Id is saved because rotating and moving change the element, and Connector
            // objects read earlier would hold old origins. The connector is re-fetched by this Id
            // after Regenerate.
            var connectorId = secondConnector.Id;
            var rotation = 0.0;
            if(!TryRunInTransaction( document, () => {
                // ShouldMoveFirst gates only the rotation; the translation below runs for every
                // subclass.
                if(ShouldMoveFirst()) {
                    try {
                        rotation = ConnectorHelpers.RotateToAlign( document, moving, firstConnector, secondConnector );
                    } catch(Exception ex) {
                        throw new InvalidOperationException( Strings.cTc() + ex.Message + Strings.cTD() );
                    }

                    document.Regenerate();
                    secondConnector = ConnectorHelpers.GetPipeConnectors( moving ).First( connector => connector.Id == connectorId );
                }

                // Moves the element by VectorMath.Difference of the fixed and moving connector
                // origins, computed from the freshly re-read connector.
                ElementTransformUtils.MoveElement( document, moving.Id, ConnectorHelpers.ArrayToPoint( VectorMath.Difference( ConnectorHelpers.PointToArray( firstConnector.Origin ), ConnectorHelpers.PointToArray( secondConnector.Origin ) ) ) );
                document.Regenerate();

                if(ShouldConnect()) {
                    secondConnector = ConnectorHelpers.GetPipeConnectors( moving ).First( connector => connector.Id == connectorId );
                    secondConnector.ConnectTo( firstConnector );
                }
            }, out var error ) ) {
                ConnectorHelpers.WriteLogEntry( GetCommandName(), Strings.cqg() + error );
                return Autodesk.Revit.UI.Result.Failed;
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        #endregion

    }
}
