using System.Collections.Generic;
using Analysis;
using Autodesk.Revit.UI;
using Program.Tests.Common;

namespace Program.Tests.AnalysisTests
{
    /// <summary>Runs an assistant tool on the host's thread, as the assistant's session does once its command passed the licence.</summary>
    internal static class Tools
    {
        public static object Run(string tool, Dictionary<string, object> args = null, object payload = null)
        {
            var dispatcher = new RevitDispatcher();
            dispatcher.EnsureExternalEvent();
            // The timeout of 10000 makes a stuck handler fail the test instead of hanging the run.
            return Host.BehindLicence(() => dispatcher.SendWithTimeout(tool, context => CommandDispatch.Execute(tool, args ?? new Dictionary<string, object>(), context, payload), 10000));
        }

        public static Dictionary<string, object> Reply(string tool, Dictionary<string, object> args = null, params TaskDialogResult[] answers)
        {
            // Answers left over from an earlier call would otherwise be consumed by this one.
            TaskDialog.QueuedResults.Clear();
            foreach (TaskDialogResult answer in answers) TaskDialog.QueuedResults.Enqueue(answer);
            return (Dictionary<string, object>)Run(tool, args);
        }
    }
}
