namespace Geometry
{
    /// <summary>Asks the user where to save a file, and to confirm.</summary>
    internal interface IFileDialogService
    {
        string ShowSaveDialog(string fileName);

        bool AskConfirmation(string caption, string message);
    }
}
