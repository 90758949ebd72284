/*
 * Wraps a Revit external command behind a license check. Execute validates the license first and
 * cancels if it fails. It then builds the real command with CreateCommand inside a license scope
 * and forwards the call, cancelling with a message if creation raises a LicenseException.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ALVARIX.Norralin.Licenca
{
    public abstract class ComandoProtegido : IExternalCommand
    {
        private protected abstract IExternalCommand CreateCommand();

        public Result Execute(ExternalCommandData d, ref string e, ElementSet g)
        {
            if (!Calculator.LicenseGate.CheckLicense(d))
            {
                return Result.Cancelled;
            }
            // The scope is entered only after the check passes. The finally block pairs it with
            // ExitScope even when CreateCommand throws or the inner command fails.
            Calculator.LicenseScope.EnterScope();
            try
            {
                IExternalCommand command;
                try
                {
                    command = CreateCommand();
                }
                catch (Calculator.LicenseException ex)
                {
                    Hydraulics.MessageDialog.ShowMessage(Resources.Strings.aGW(), ex.Message);
                    return Result.Cancelled;
                }
                return command.Execute(d, ref e, g);
            }
            finally
            {
                Calculator.LicenseScope.ExitScope();
            }
        }
    }
}
