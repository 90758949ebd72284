using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Calculator;

namespace Program.Tests.Common
{
    /// <summary>A host with one open project, built through the host stand-in, for the tests of the jobs.</summary>
    internal sealed class Host
    {
        public Host()
        {
            // Answers left queued by an earlier test are dropped.
            TaskDialog.QueuedResults.Clear();
            Application = new Application();
            Document = new Document(Application);
            UIApplication = new UIApplication(Application);
            UIDocument = new UIDocument(Document) { Application = UIApplication };
            UIApplication.ActiveUIDocument = UIDocument;
            Document.ActiveView = new View(Document, "Level 1", ViewType.FloorPlan);
            Level = new Level(Document, "Level 1", 0);
            Document.ActiveView.GenLevel = Level;
            PipeType = new PipeType(Document, "PVC");
            SystemType = PipingSystemType.Create(Document, MEPSystemClassification.Sanitary, "Esgoto");
        }

        public Application Application { get; }
        public Document Document { get; }
        public UIApplication UIApplication { get; }
        public UIDocument UIDocument { get; }
        public Level Level { get; }
        public PipeType PipeType { get; }
        public PipingSystemType SystemType { get; }

        public ExternalCommandData CommandData => new ExternalCommandData(UIApplication);

        /// <summary>A pipe between two points given in metres, with its diameter in millimetres.</summary>
        public Pipe Pipe(double x1, double y1, double z1, double x2, double y2, double z2, double diameterMm = 100)
        {
            Pipe pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(Document, SystemType.Id, PipeType.Id, Level.Id, Feet(x1, y1, z1), Feet(x2, y2, z2));
            pipe.Diameter = diameterMm / 304.8;
            return pipe;
        }

        /// <summary>A family instance of the given category at a point in metres, with one piping connector per direction.</summary>
        public FamilyInstance Fitting(BuiltInCategory category, double x, double y, double z, double diameterMm, params XYZ[] directions)
        {
            var family = new Family(Document, category.ToString()) { FamilyCategory = Category.GetCategory(Document, category) };
            var symbol = new FamilySymbol(Document, family, category + " type");
            var instance = new FamilyInstance(Document, symbol, Feet(x, y, z), Level);
            foreach (XYZ direction in directions)
                instance.MEPModel.ConnectorManager.Add(Feet(x, y, z), direction, diameterMm / 304.8 / 2);
            return instance;
        }

        public static XYZ Feet(double x, double y, double z) => new XYZ(x / 0.3048, y / 0.3048, z / 0.3048);

        /// <summary>Queues the user's next picks, in order.</summary>
        public void QueuePicks(params Element[] elements)
        {
            foreach (Element element in elements) UIDocument.Selection.QueuedPicks.Enqueue(new Reference(element));
        }

        /// <summary>
        /// Runs a command's work as it runs once its licence check has passed: the command is created in the
        /// licence scope and its ExecuteCore runs on this host's document.
        /// </summary>
        public Result Run<T>() where T : Geometry.ExternalCommandBase => BehindLicence(() =>
        {
            var command = (T)Activator.CreateInstance(typeof(T), true);
            MethodInfo core = typeof(Geometry.ExternalCommandBase).GetMethod("ExecuteCore", BindingFlags.Instance | BindingFlags.NonPublic);
            try { return (Result)core.Invoke(command, new object[] { UIDocument, Document }); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        });

        /// <summary>Answers the next form of type T that this thread shows modally: the answer sets its controls and closes it.</summary>
        public static void WhenShown<T>(Action<T> answer) where T : System.Windows.Forms.Form =>
            GeometryTests.Ui.WhenShown(form => form is T, form => answer((T)form));

        /// <summary>Runs the work a licensed command does once its licence check has passed.</summary>
        public static T BehindLicence<T>(Func<T> work)
        {
            LicenseScope.EnterScope();
            try { return work(); }
            finally { LicenseScope.ExitScope(); }
        }
    }
}
