/*
 * Three join commands that differ only in the two flags PipeJoinCommandBase reads.
 * ConnectOnlyCommand skips rotation but still translates and connects. MoveAndConnectCommand
 * rotates, translates and connects. MoveOnlyCommand rotates and translates without connecting, so
 * it never shows the size warning.
 */
using Autodesk.Revit.Attributes;
using Resources;

namespace Hydraulic.Base {
    [TransactionAttribute( TransactionMode.Manual )]
    [RegenerationAttribute( RegenerationOption.Manual )]
    internal class ConnectOnlyCommand : AlvarixHydraulic.Pressure.PipeJoinCommandBase {

        #region  Overrides

        protected override string GetCommandName() => Strings.bP();

        protected override bool ShouldMoveFirst() => false;

        protected override bool ShouldConnect() => true;

        #endregion

    }

    [TransactionAttribute( TransactionMode.Manual )]
    [RegenerationAttribute( RegenerationOption.Manual )]
    internal class MoveAndConnectCommand : AlvarixHydraulic.Pressure.PipeJoinCommandBase {

        #region  Overrides

        protected override string GetCommandName() => Strings.bS();

        protected override bool ShouldMoveFirst() => true;

        protected override bool ShouldConnect() => true;

        #endregion

    }

    [TransactionAttribute( TransactionMode.Manual )]
    [RegenerationAttribute( RegenerationOption.Manual )]
    internal class MoveOnlyCommand : AlvarixHydraulic.Pressure.PipeJoinCommandBase {

        #region  Overrides

        protected override string GetCommandName() => Strings.bV();

        protected override bool ShouldMoveFirst() => true;

        protected override bool ShouldConnect() => false;

        #endregion

    }
}
