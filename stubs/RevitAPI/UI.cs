// Stand-in for the host's API (Autodesk.Revit.UI): the add-in's entry points, the host's application and
// documents, external events, task dialogs, the ribbon and dockable panes. Written from the add-in's callers.
// The ribbon and panes are recorded, not drawn; a task dialog prints itself and answers with the result that
// the caller queued (else its default button); an external event runs its handler when raised.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Cancelled, Failed }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Denied }

    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>Always false: a raised event runs its handler at once, so none waits.</summary>
        public bool IsPending => false;

        /// <summary>Runs the handler with the host's application at once.</summary>
        public ExternalEventRequest Raise()
        {
            // Revit instead queues the request and calls the handler later, when it can, and
            // IsPending stays true until then.
            if (handler == null || UIApplication.Current == null) return ExternalEventRequest.Denied;
            handler.Execute(UIApplication.Current);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }

    public partial class UIApplication
    {
        private readonly Dictionary<Guid, DockablePane> panes = new Dictionary<Guid, DockablePane>();

        public UIApplication(ApplicationServices.Application application)
        {
            Application = application;
            Current = this;
        }

        /// <summary>The host's application, which external events run with.</summary>
        public static UIApplication Current { get; private set; }

        public ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument { get; set; }

        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            if (!panes.TryGetValue(id.Guid, out DockablePane pane))
            {
                if (!DockablePane.Registered.ContainsKey(id.Guid)) throw new Exceptions.InvalidOperationException("The pane is not registered.");
                panes[id.Guid] = pane = new DockablePane(id);
            }
            return pane;
        }
    }

    public class UIControlledApplication
    {
        private readonly List<string> tabs = new List<string>();
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public UIControlledApplication(ApplicationServices.Application application = null)
        {
            ControlledApplication = application ?? new ApplicationServices.Application();
        }

        public ApplicationServices.Application ControlledApplication { get; }

        public IReadOnlyList<string> Tabs => tabs;

        public IReadOnlyList<RibbonPanel> Panels => panels;

        public event EventHandler<IdlingEventArgs> Idling;

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.Contains(tabName)) throw new Exceptions.ArgumentException("The tab already exists.");
            tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.Contains(tabName)) throw new Exceptions.ArgumentException("The tab does not exist.");
            if (panels.Any(p => p.Tab == tabName && p.Name == panelName)) throw new Exceptions.ArgumentException("The panel already exists.");
            var panel = new RibbonPanel(tabName, panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => panels.Where(p => p.Tab == tabName).ToList();

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (DockablePane.Registered.ContainsKey(id.Guid)) throw new Exceptions.InvalidOperationException("The pane is already registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            DockablePane.Registered[id.Guid] = (title, data);
        }

        /// <summary>Raises the idling event once, as the host does when it has nothing to do.</summary>
        public void RaiseIdling(object sender = null) => Idling?.Invoke(sender ?? this, new IdlingEventArgs());
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }

        public UIApplication Application { get; set; }

        public Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value;
        }

        /// <summary>
        /// Does nothing here; Revit zooms and scrolls the active view to show the elements.
        /// </summary>
        public void ShowElements(ICollection<ElementId> ids) { }

        /// <summary>
        /// Switches at once here; Revit makes the change only after the command returns.
        /// </summary>
        public void RequestViewChange(View view) { Document.ActiveView = view; }

        /// <summary>The element types whose placement was requested, in order; the host starts placement after the caller returns.</summary>
        public List<ElementType> PlacementRequests { get; } = new List<ElementType>();

        public void PostRequestForElementTypePlacement(ElementType elementType) { PlacementRequests.Add(elementType); }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close, CommandLink1, CommandLink2, CommandLink3, CommandLink4 }

    [Flags]
    public enum TaskDialogCommonButtons { Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1, CommandLink2, CommandLink3, CommandLink4 }

    /// <summary>Prints its title and text to standard output and answers with a queued result, else its default.</summary>
    public class TaskDialog
    {
        private readonly List<(TaskDialogCommandLinkId, string, string)> links = new List<(TaskDialogCommandLinkId, string, string)>();

        public TaskDialog(string title) { Title = title; }

        /// <summary>The answers the user would give to the next dialogs, in order.</summary>
        public static Queue<TaskDialogResult> QueuedResults { get; } = new Queue<TaskDialogResult>();

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public string ExpandedContent { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, null);

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) =>
            links.Add((id, mainContent, supportingContent));

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + Title);
            foreach (string text in new[] { MainInstruction, MainContent, ExpandedContent, FooterText }.Where(t => !string.IsNullOrEmpty(t)))
                Console.WriteLine("  " + text);
            foreach ((TaskDialogCommandLinkId id, string main, string _) in links) Console.WriteLine("  [" + id + "] " + main);
            if (QueuedResults.Count > 0) return QueuedResults.Dequeue();
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            foreach (TaskDialogCommonButtons button in new[] { TaskDialogCommonButtons.Close, TaskDialogCommonButtons.Cancel, TaskDialogCommonButtons.Ok, TaskDialogCommonButtons.No, TaskDialogCommonButtons.Yes })
                if ((CommonButtons & button) != 0) return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), button.ToString());
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string tab, string name)
        {
            Tab = tab;
            Name = name;
        }

        public string Tab { get; }

        public string Name { get; }

        public IList<RibbonItem> GetItems() => items.ToList();

        public RibbonItem AddItem(RibbonItemData data)
        {
            if (items.Any(i => i.Name == data.Name)) throw new Exceptions.ArgumentException("An item with this name is already in the panel.");
            RibbonItem item = data.CreateItem();
            items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        // Images are held as object so that the class loads where WPF is absent.
        private object image, largeImage;
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)image; set => image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)largeImage; set => largeImage = value; }

        internal abstract RibbonItem CreateItem();

        internal RibbonItem Copy(RibbonItem item)
        {
            item.ToolTip = ToolTip;
            item.CopyImages(image, largeImage);
            return item;
        }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }

        internal override RibbonItem CreateItem() => new PushButton(this);
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }

        internal override RibbonItem CreateItem() => Copy(new PulldownButton(Name, Text));
    }

    public class SplitButtonData : RibbonItemData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }

        internal override RibbonItem CreateItem() => Copy(new SplitButton(Name, Text));
    }

    public class RibbonItem
    {
        internal RibbonItem(string name, string text)
        {
            Name = name;
            ItemText = text;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }

        internal void CopyImages(object small, object large)
        {
            image = small;
            largeImage = large;
        }

        // Images are held as object so that the class loads where WPF is absent.
        private object image, largeImage;
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)image; set => image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)largeImage; set => largeImage = value; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text)
        {
            data.Copy(this);
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButton : RibbonItem
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal PulldownButton(string name, string text) : base(name, text) { }

        public IList<RibbonItem> GetItems() => items.ToList();

        public PushButton AddPushButton(PushButtonData data)
        {
            var button = new PushButton(data);
            items.Add(button);
            return button;
        }

        public void AddSeparator() => items.Add(new RibbonItem("-", "-"));
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(string name, string text) : base(name, text) { }

        public bool IsSynchronizedWithCurrentItem { get; set; }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }
    }

    public class DockablePane
    {
        internal static readonly Dictionary<Guid, (string Title, DockablePaneProviderData Data)> Registered =
            new Dictionary<Guid, (string, DockablePaneProviderData)>();

        internal DockablePane(DockablePaneId id) { Id = id; }

        public DockablePaneId Id { get; }

        public bool IsShown() => shown;

        private bool shown;

        public void Show() { shown = true; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        private object element;

        public System.Windows.FrameworkElement FrameworkElement { get => (System.Windows.FrameworkElement)element; set => element = value; }

        public DockablePaneState InitialState { get; set; }

        public bool VisibleByDefault { get; set; } = true;
    }

    public enum DockPosition { Right }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
    }
}
