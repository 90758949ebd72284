/*
 * Launches the assistant form from the Revit ribbon. Execute always asks RunWithMode for PRO mode.
 * RunWithMode reuses a form that is already open; otherwise it runs the account, session and
 * consent checks, starts the AssistantSession, shows the form and calls RefreshRibbonButtons so
 * both ribbon buttons match the session. The static consent flag is shared by every call in the
 * process. The session is started before the form is shown, and Stop undoes that start if showing
 * the form fails.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;
using Analysis;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Calculator;
using Hydraulics;
using ALVARIX.Norralin.Assistente;

namespace Geometry
{
    /// <summary>
    /// External command that opens the assistant in PRO mode after checking
    /// the account session and, once per session, the consent dialog.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class AssistantLaunchCommand : IExternalCommand
    {
        // The consent dialog is offered only once per session.
        private static bool _guiaProOferecido = false;

        internal AssistantLaunchCommand()
        {
            // Runs on construction, before Revit can call Execute on this instance.
            LicenseScope.RequireActiveScope();
        }

        public Result Execute(ExternalCommandData eContext, ref string sMessage, ElementSet eElements)
        {
            return RunWithMode(eContext, ModoIA.Pro, ref sMessage);
        }

        /// <summary>
        /// Shows the assistant when it is already open; otherwise checks the
        /// account and session, asks for consent, starts the session in PRO
        /// mode, opens the form and refreshes the ribbon buttons.
        /// </summary>
        internal static Result RunWithMode(
            ExternalCommandData eContext,
            ModoIA mode, ref string sMessage)
        {
            // This mode name is the title of every dialog the method shows.
            string msgHdr = ServiceUrls.GetModeName(mode);
            try
            {
                nint mainHwnd = eContext.Application.MainWindowHandle;

                // An open form is brought forward in its own mode, not the requested one, and the
                // call succeeds without any session checks. When the two modes differ, the user is
                // told which mode is kept.
                if (AssistantForm.IsOpen())
                {
                    ModoIA current = AssistantForm.CurrentMode();
                    AssistantForm.ShowForm(mainHwnd, current);
                    if (current != mode)
                    {
                        MessageDialog.ShowMessage(msgHdr,
                            Resources.Strings.CmC() + ServiceUrls.GetModeName(current) +
                            Resources.Strings.Cmc() + ServiceUrls.GetModeName(mode) +
                            Resources.Strings.F());
                    }
                    return Result.Succeeded;
                }

                if (!SessionManager.HasAccount)
                {
                    MessageDialog.ShowMessage(msgHdr,
                        Resources.Strings.CmD() + ServiceUrls.GetModeName(mode) +
                        Resources.Strings.Cmd());
                    return Result.Cancelled;
                }

                // The refresh is attempted only while IsExpired reads false.
                if (!SessionManager.IsExpired)
                {
                    try
                    {
                        // Waits at most 15000 ms. A timeout or an exception is ignored, and the
                        // check below reads IsExpired again either way.
                        Task.Run(() => SessionManager.RefreshSessionAsync()).Wait(15000);
                    }
                    catch { }
                }

                // The launch continues only when IsExpired reads true after the refresh; otherwise
                // the session error, if any, is shown and the command cancels.
                if (!SessionManager.IsExpired)
                {
                    MessageDialog.ShowMessage(msgHdr,
                        Resources.Strings.CmE() +
                        (string.IsNullOrEmpty(SessionManager.ErrorMessage)
                            ? Resources.Strings.q()
                            : Resources.Strings.Br() + SessionManager.ErrorMessage) +
                        Resources.Strings.Cme());
                    return Result.Cancelled;
                }

                // The mode is forced to Pro here whatever was passed in, after the open-form
                // comparison has already used the requested mode.
                mode = ModoIA.Pro;
                ProviderSettings2 settings = ProviderSettings2.Load(null);
                // The dialog is skipped once it has been shown in this process, or when the saved
                // Verbose setting is already true.
                if (!_guiaProOferecido && !settings.Verbose)
                {
                    using (ConsentDialog consent = new ConsentDialog(false, false))
                    {
                        System.Windows.Forms.DialogResult answer =
                            consent.ShowDialog(new WindowWrapper(mainHwnd));
                        // Set whatever the answer is, so declining also stops the dialog from
                        // reappearing in this process.
                        _guiaProOferecido = true;
                        if (consent.IsOptionChecked())
                        {
                            settings.Verbose = true;
                            // A failed save is ignored, so Verbose may not persist to the next
                            // Load. The static flag still suppresses the dialog for the rest of
                            // the process.
                            try { settings.Save(null); }
                            catch { }
                        }
                        if (answer != System.Windows.Forms.DialogResult.OK)
                            return Result.Cancelled;
                    }
                }

                try
                {
                    AssistantSession.Start(mode);
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowMessage(msgHdr,
                        Resources.Strings.CmF() + ServiceUrls.GetModeName(mode) +
                        Resources.Strings.Cmf() + ex.Message);
                    return Result.Failed;
                }

                try
                {
                    AssistantForm.ShowForm(mainHwnd, mode);
                }
                catch
                {
                    // Stops the session started above so it does not stay active without a form.
                    // The rethrow reaches the outer catch, which reports the message and returns
                    // Failed.
                    AssistantSession.Stop();
                    throw;
                }

                RefreshRibbonButtons();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                sMessage = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Updates text, icons and tooltip of the GRATIS and PRO ribbon
        /// buttons to match the active assistant session.
        /// </summary>
        internal static void RefreshRibbonButtons()
        {
            // Each button is handled in its own try, so a failure on one still lets the other
            // update.
            foreach (ModoIA buttonMode in new ModoIA[] { ModoIA.Gratis, ModoIA.Pro })
            {
                try
                {
                    // Gratis maps to SecondaryButton and Pro to MainButton. A missing button is
                    // skipped.
                    PushButton button = buttonMode == ModoIA.Gratis
                        ? ALVARIX.Norralin.App.SecondaryButton
                        : ALVARIX.Norralin.App.MainButton;
                    if (button == null)
                        continue;

                    // Example: with an active Pro session, the Pro button is marked active and the
                    // Gratis button inactive.
                    bool active = AssistantSession.IsActive() && AssistantSession.GetMode() == buttonMode;
                    button.ItemText = ALVARIX.Norralin.App.GetModeTooltip(buttonMode, active);
                    ImageSource largeImage = ALVARIX.Norralin.App.GetModeIcon(buttonMode, active, 32);
                    ImageSource smallImage = ALVARIX.Norralin.App.GetModeIcon(buttonMode, active, 16);
                    // A null icon leaves the button's current image in place.
                    if (largeImage != null)
                        button.LargeImage = largeImage;
                    if (smallImage != null)
                        button.Image = smallImage;
                    button.ToolTip = active
                        ? Resources.Strings.CmG()
                        : ALVARIX.Norralin.App.GetModeTitle(buttonMode);
                }
                catch { }
            }
        }
    }
}
