using Autodesk.Revit.UI;

namespace Hydraulics
{
    /// <summary>The host's task dialog, with a one-line call for a plain message.</summary>
    public class MessageDialog : TaskDialog
    {
        public MessageDialog(string title) : base(title)
        {
        }

        public static TaskDialogResult ShowMessage(string title, string text)
        {
            return TaskDialog.Show(title, text);
        }
    }
}
