/*
 * Each sealed class is a Revit external command that derives from ComandoProtegido and overrides
 * CreateCommand to return a new instance of a different IExternalCommand, so a class differs from
 * the others only in the type it creates and in its Transaction attribute.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace ALVARIX.Norralin.Licenca
{
    // Comandos do ribbon protegidos pela licenca: cada um cria o comando que
    // executa o trabalho.
    [Transaction(TransactionMode.Manual)]
    public sealed class P_AdicionarAoSistemaCommand : ComandoProtegido
    {
        /// <summary>
        /// A new command object is built on every call, so no state carries over from one run to
        /// the next; changing the type created here changes what the entry runs without touching
        /// the base class.
        /// </summary>
        private protected override IExternalCommand CreateCommand() => new AlvarixHydraulic.Pressure.PipeSystemAssignCommand();
    }

    /// <summary>
    /// TransactionMode.Manual lets the created command open and commit its own Revit transactions;
    /// every class in this file uses it except the two marked ReadOnly.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class P_AdicionarSistemasCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.ExportPipingSystemsCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_Alinhar3DCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Hydraulic.Base.MoveOnlyCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_AssistenteIACommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.AssistantLaunchCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_BaixarRedeCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Hydraulic.Base.DefaultCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_BombaCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.PipeConnectCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_ChecklistCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.CreateScheduleCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_CriarEditarFamiliasCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.FamilyEditorCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_DeletarSistemaCommand : ComandoProtegido
    {
        /// <summary>
        /// This entry creates PipeSystemTable, whose name does not end in Command; it must still
        /// implement IExternalCommand for this override to compile.
        /// </summary>
        private protected override IExternalCommand CreateCommand() => new AlvarixHydraulic.Pressure.PipeSystemTable();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_DesconectarCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new AlvarixHydraulic.Pressure.DisconnectPipesCommand();
    }

    /// <summary>
    /// With TransactionMode.ReadOnly, Revit does not let the command change the model, so the
    /// command created here must not start a transaction that modifies the document.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class P_FamiliasCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.ShowDockablePaneCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_FossaCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.HydraulicFilterCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_GirarPecaCommand : ComandoProtegido
    {
        /// <summary>
        /// This is the only entry that creates its command from the FittingConnect namespace.
        /// </summary>
        private protected override IExternalCommand CreateCommand() => new FittingConnect.FittingConnectCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_ImportarSistemasCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.PipeTypeImportCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_InclinarEsgotoCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new AlvarixHydraulic.Pressure.PipeSlopeCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_InclinarVentilacaoCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Hydraulic.Base.AlternateCommand();
    }

    /// <summary>
    /// The second of the two ReadOnly entries; the command it creates is under the same
    /// no-modification rule as the one above.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class P_LaboratorioBombasCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.ShowDialogCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_LeqCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.EquivalentLengthCommand();
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class P_LimparFamiliaCommand : ComandoProtegido
    {
        private protected override IExternalCommand CreateCommand() => new Geometry.ClearFamilyParametersCommand();
    }
}
