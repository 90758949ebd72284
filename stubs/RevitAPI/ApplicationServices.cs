// Stand-in for the host's API (Autodesk.Revit.ApplicationServices): the application object, with its
// shared-parameter file setting and new project documents.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Creation.Application Create { get; } = new Creation.Application();

        public string VersionNumber { get; set; } = "2025";

        public string VersionBuild { get; set; } = "25.0.0.0";

        public string SharedParametersFilename { get; set; } = string.Empty;

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>Opens the shared-parameter file the setting names, or null when it names none.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename)) return null;
            return DefinitionFile.Read(SharedParametersFilename);
        }

        public Document NewProjectDocument(UnitSystem unitSystem) => new Document(this);

        /// <summary>Opens a file: a .rfa as a family document named after the file; its content belongs to the real host.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            if (!System.IO.File.Exists(fileName)) throw new Exceptions.ArgumentException("The file does not exist.");
            bool family = fileName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase);
            var document = new Document(this, System.IO.Path.GetFileNameWithoutExtension(fileName), family) { PathName = fileName };
            if (family) document.OwnerFamily = new Family(document, document.Title);
            return document;
        }
    }
}
