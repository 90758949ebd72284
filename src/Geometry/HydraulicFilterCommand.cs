/*
 * Runs the septic tank and filter sizing flow. It stops early with a message when there is no
 * account, or when SessionManager.IsExpired is not true after an optional refresh. It then loops:
 * the project editor opens with the previous input, TankSizing.Design computes the result, and the
 * diagram dialog shows it together with the document title. The loop repeats while
 * DiagramDialog.Prompt returns true.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Calculator;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// Comando: dimensionamento de fossa e filtro.
    /// Verifica a sessao do utilizador, abre o editor de projecto, calcula o dimensionamento
    /// e mostra o diagrama; repete enquanto o utilizador pedir para editar.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class HydraulicFilterCommand : IExternalCommand
    {
        internal HydraulicFilterCommand()
        {
            // The scope check runs when the command object is built, before Execute is called.
            LicenseScope.RequireActiveScope();
        }

        public Result Execute(ExternalCommandData cmdData, ref string msg, ElementSet elements)
        {
            try
            {
                IntPtr janela = cmdData.Application.MainWindowHandle;

                if (!SessionManager.HasAccount)
                {
                    MessageDialog.ShowMessage(Resources.Strings.CPB(), Resources.Strings.CPb());
                    return Result.Cancelled;
                }

                if (!SessionManager.IsExpired)
                {
                    try
                    {
                        // The refresh is tried only when IsExpired is false, and the wait lasts at
                        // most 15000 ms. Any exception is ignored, and a refresh still running
                        // after the timeout is not cancelled.
                        Task.Run(() => SessionManager.RefreshSessionAsync()).Wait(15000);
                    }
                    catch
                    {
                    }
                }

                if (!SessionManager.IsExpired)
                {
                    // The message adds SessionManager.ErrorMessage only when it is non-empty.
                    MessageDialog.ShowMessage(Resources.Strings.CPB(),
                        Resources.Strings.CmE() +
                        (string.IsNullOrEmpty(SessionManager.ErrorMessage) ? Resources.Strings.q() : Resources.Strings.Br() + SessionManager.ErrorMessage) +
                        Resources.Strings.Cme());
                    return Result.Cancelled;
                }

                // The input is null on the first pass. Later passes reopen the editor with the
                // last accepted input.
                TankSizing.DesignInput entrada = null;
                TankSizing.Design2 resultado;
                string nomeProjecto;

                do
                {
                    using (var form = new ProjectEditorForm(entrada))
                    {
                        System.Windows.Forms.DialogResult resposta;
                        try
                        {
                            resposta = form.ShowDialog(new Win32WindowWrapper(janela));
                        }
                        catch
                        {
                            // If showing the form with the Revit window as owner throws, the form
                            // is shown again with no owner.
                            resposta = form.ShowDialog();
                        }

                        // Closing the editor on the first pass gives Cancelled. Closing it after a
                        // design has been shown gives Succeeded.
                        if (resposta != System.Windows.Forms.DialogResult.OK || form.CurrentSettings() == null)
                            return entrada == null ? Result.Cancelled : Result.Succeeded;

                        entrada = form.CurrentSettings();
                    }

                    resultado = TankSizing.Design(entrada);

                    // Falls back to the default text when there is no active document, the title
                    // is blank, or reading it throws.
                    nomeProjecto = Resources.Strings.q();
                    try
                    {
                        Document doc = cmdData.Application.ActiveUIDocument != null ? cmdData.Application.ActiveUIDocument.Document : null;
                        if (doc != null)
                            nomeProjecto = string.IsNullOrWhiteSpace(doc.Title) ? Resources.Strings.q() : doc.Title;
                    }
                    catch
                    {
                    }
                }
                while (DiagramDialog.Prompt(janela, resultado, entrada, nomeProjecto, SessionManager.AppVersion));

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any other exception is copied into msg, shown in a dialog, and reported as
                // Failed.
                msg = ex.Message;
                MessageDialog.ShowMessage(Resources.Strings.CPB(), Resources.Strings.CPC() + ex.Message);
                return Result.Failed;
            }
        }
    }
}
