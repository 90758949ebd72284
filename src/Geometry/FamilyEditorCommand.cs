using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Calculator;
using Charting;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// External command behind the 'Criar/Editar famílias' button: opens the family generator
    /// (Charting.MainForm), where a parametric ALVARIX family (valve, elbow, tee…) is chosen,
    /// sized and accepted.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class FamilyEditorCommand : IExternalCommand
    {
        internal const string Title = "ALVARIX - Criar/Editar famílias";

        internal FamilyEditorCommand()
        {
            LicenseScope.RequireActiveScope();
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            string error = ValidateEnvironment();
            if (error != null)
            {
                Hydraulics.MessageDialog.ShowMessage(Title, error);
                message = error;
                return Result.Cancelled;
            }
            Result result = ShowEditorWithOptions(commandData.Application, new Win32WindowWrapper(commandData.Application.MainWindowHandle), null, null, null, null, null, out string text);
            if (result == Result.Succeeded && !string.IsNullOrEmpty(text))
                Hydraulics.MessageDialog.ShowMessage(Title, text);
            if (result == Result.Failed)
                message = text;
            return result;
        }

        /// <summary>
        /// Null when the editor may open; otherwise the reason, which may span lines. The
        /// generator asks the assistant's providers, so it needs an account and a valid session,
        /// refreshed once with a wait of up to 15 s.
        /// </summary>
        internal static string ValidateEnvironment()
        {
            if (!SessionManager.HasAccount)
                return Resources.Strings.CmD() + Title + Resources.Strings.Cmd();
            if (!SessionManager.IsExpired)
            {
                try { Task.Run(() => SessionManager.RefreshSessionAsync()).Wait(15000); }
                catch { }
            }
            if (!SessionManager.IsExpired)
                return Resources.Strings.CmE() + (string.IsNullOrEmpty(SessionManager.ErrorMessage) ? Resources.Strings.q() : Resources.Strings.Br() + SessionManager.ErrorMessage) + Resources.Strings.Cme();
            return null;
        }

        /// <summary>
        /// Shows the editor modal under owner. A layer or a family name pre-selects and sizes a
        /// component; title and icon replace the window's own, and configure may adjust the form
        /// before it shows. The accepted definitions become families (FamilyWriter), which may be
        /// loaded only when a project is open, and the result dialog reports them with the project
        /// as target. Succeeded with the accepted definitions in message; Cancelled when closed
        /// without accepting; Failed with the error.
        /// </summary>
        internal static Result ShowEditorWithOptions(UIApplication application, IWin32Window owner, string title, Icon icon, Action<Charting.MainForm> configure,
            string name, Layer layer, out string message)
        {
            message = null;
            try
            {
                Document document = application?.ActiveUIDocument?.Document;
                bool projectOpen = document != null && !document.IsFamilyDocument;
                using (var form = new Charting.MainForm(projectOpen, layer, name))
                {
                    if (title != null) form.Text = title;
                    if (icon != null) form.Icon = icon;
                    configure?.Invoke(form);
                    if ((owner != null ? form.ShowDialog(owner) : form.ShowDialog()) != DialogResult.OK)
                        return Result.Cancelled;
                    var accepted = form.GetReports() ?? new System.Collections.Generic.List<ChartSettings>();
                    message = string.Join(Resources.Strings.Lz(), accepted.Select(FamilyWriter.NameOf));
                    FamilyCounts counts = FamilyWriter.CreateFamilies(application, projectOpen ? document : null, accepted, form.GetReportOptions());
                    using (var report = new ResultDialog(counts, projectOpen ? document.Title : null))
                    {
                        if (owner != null) report.ShowDialog(owner); else report.ShowDialog();
                    }
                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                message = FamilyCleaner.RemoveExcludedWords(ex.Message);
                return Result.Failed;
            }
        }
    }
}
