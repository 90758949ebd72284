using System;
using System.Globalization;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Calculator;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// External command behind the 'Pluviais' button: rainfall intensity, gutters and downpipes,
    /// and the rainwater reservoir with its monthly balance.
    ///
    /// Loops input dialog → design → memorial file → drawings while the user chooses to edit the
    /// input again. It reads nothing from the model but the document title.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class StormwaterAlvarixCommand : IExternalCommand
    {
        internal const string Title = "ALVARIX - Pluviais";

        internal StormwaterAlvarixCommand()
        {
            LicenseScope.RequireActiveScope();
        }

        public Result Execute(ExternalCommandData cmdData, ref string msg, ElementSet elements)
        {
            try
            {
                IntPtr janela = cmdData.Application.MainWindowHandle;
                Document doc = cmdData.Application.ActiveUIDocument?.Document;
                string nomeProjecto = doc == null || string.IsNullOrWhiteSpace(doc.Title) ? Resources.Strings.q() : doc.Title;
                IrrigationDesigner.ProjectInput entrada = null;
                while (true)
                {
                    // The previous input goes back to the dialog, so each pass starts from the
                    // last design. Closing without OK cancels only on the first pass.
                    IrrigationDesigner.ProjectInput editada = PedirEntrada(janela, entrada);
                    if (editada == null)
                        return entrada == null ? Result.Cancelled : Result.Succeeded;
                    entrada = editada;

                    IrrigationDesigner.DesignReport relatorio = IrrigationDesigner.BuildDesignReport(entrada);
                    string caminho = GravarMemorial(relatorio, entrada, nomeProjecto);
                    MostrarDesenhos(janela, relatorio);

                    var pergunta = new MessageDialog(Title)
                    {
                        MainInstruction = Title,
                        MainContent = ReportPaths.BuildReportReference(caminho, null),
                        CommonButtons = TaskDialogCommonButtons.Retry | TaskDialogCommonButtons.Close,
                        DefaultButton = TaskDialogResult.Close
                    };
                    if (pergunta.Show() != TaskDialogResult.Retry)
                        return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                MessageDialog.ShowMessage(Title, FamilyCleaner.RemoveExcludedWords(ex.Message));
                return Result.Failed;
            }
        }

        /// <summary>The input dialog (WPF) under the host window; null when closed without OK.</summary>
        private static IrrigationDesigner.ProjectInput PedirEntrada(IntPtr janela, IrrigationDesigner.ProjectInput entrada)
        {
            var dialogo = new CalculationDialog(entrada);
            if (janela != IntPtr.Zero)
                new System.Windows.Interop.WindowInteropHelper(dialogo).Owner = janela;
            return dialogo.ShowDialog() == true ? dialogo.State : null;
        }

        /// <summary>The gutter and reservoir drawings (WPF), opened on the first zone.</summary>
        private static void MostrarDesenhos(IntPtr janela, IrrigationDesigner.DesignReport relatorio)
        {
            var janelaDesenhos = new ProfileWindow(relatorio, ProfileWindow.Modo.Calha);
            if (janela != IntPtr.Zero)
                new System.Windows.Interop.WindowInteropHelper(janelaDesenhos).Owner = janela;
            janelaDesenhos.ShowDialog();
        }

        /// <summary>Writes the memorial document into the reports folder and returns its path.</summary>
        internal static string GravarMemorial(IrrigationDesigner.DesignReport relatorio, IrrigationDesigner.ProjectInput entrada, string nomeProjecto)
        {
            string pasta = null;
            try
            {
                string raiz = ReportPaths.FindExistingReportsFolder();
                if (raiz != null) pasta = Path.Combine(raiz, Resources.Strings.Vc());
            }
            catch { }
            pasta = pasta ?? ReportPaths.DefaultReportsFolder();
            Directory.CreateDirectory(pasta);
            string caminho = Path.Combine(pasta, "ALVARIX_Pluviais_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".docx");
            ReportWriter.BuildMemorialReport(caminho, relatorio, entrada, nomeProjecto, Environment.UserName, SessionManager.AppVersion);
            return caminho;
        }
    }
}
