/*
 * Wraps the Windows Forms save dialog and yes/no message boxes, all parented to one owner window.
 * ShowSaveDialog loops: each round builds a fresh overwrite-prompting dialog and returns the
 * chosen path on OK. Otherwise it asks whether to give up, returning null on Yes and reopening
 * with the same initial name on No.
 */
using System.Windows.Forms;

using Geometry;

namespace App.Saving;

internal sealed class SaveFileService : IFileDialogService
{
    private readonly IWin32Window owner;
    private readonly string title;
    private readonly string cancelPrompt;

    public SaveFileService(IWin32Window owner, string title = null, string cancelPrompt = null)
    {
        this.owner = owner;
        this.title = title ?? Resources.Strings.cNZ();
        this.cancelPrompt = cancelPrompt ?? Resources.Strings.cNz();
    }

    public string ShowSaveDialog(string fileName)
    {
        while (true)
        {
            using var sfd = new SaveFileDialog { Title = this.title, Filter = Resources.Strings.CnG(), FileName = fileName, OverwritePrompt = true, AddExtension = true, DefaultExt = Resources.Strings.cnA() };
            if (sfd.ShowDialog(this.owner) == DialogResult.OK) return sfd.FileName;
            // Button2 makes No the default, so pressing Enter returns to the file dialog instead
            // of abandoning the save.
            if (MessageBox.Show(this.owner, this.cancelPrompt, Resources.Strings.cna(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes) return null;
        }
    }

    public bool AskConfirmation(string caption, string message) => MessageBox.Show(this.owner, message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
}
