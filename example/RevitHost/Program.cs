// The host's part of starting the add-in, and no more: load the add-in's assembly, call the application's
// OnStartup with the stand-in UIControlledApplication, print the ribbon it built, run the command class named
// on the command line as a click does, raise Idling once and call OnShutdown. Before the command it starts the
// sign-in stand-in on this machine, points the add-in's server setting at it and signs a user in, so the command
// meets a signed-in user whose licence the server refuses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

internal static class RevitHost
{
    private static int Main(string[] args)
    {
        var application = new Application();
        var controlled = new UIControlledApplication(application);
        Assembly addin = Assembly.Load("ALVARIX.Norralin");
        Type appType = addin.GetType("ALVARIX.Norralin.App");
        IExternalApplication external = appType == null ? null : (IExternalApplication)Activator.CreateInstance(appType);
        if (external == null) Console.WriteLine("The add-in's application class ALVARIX.Norralin.App is not in the build.");
        else
        {
            try { Console.WriteLine("OnStartup: " + external.OnStartup(controlled)); }
            catch (Exception ex) { Console.WriteLine("OnStartup failed: " + ex.GetType().Name + ": " + ex.Message); }
        }
        PrintRibbon(controlled);

        if (args.Length > 0)
        {
            using (var signIn = new SignInServer.SignInServer(new Dictionary<string, string> { ["user@example.com"] = "password" }))
            {
                SignIn(addin, signIn.BaseUrl, "user@example.com", "password");
                RunCommand(addin, application, args[0]);
            }
        }

        controlled.RaiseIdling();
        if (external != null)
        {
            try { Console.WriteLine("OnShutdown: " + external.OnShutdown(controlled)); }
            catch (Exception ex) { Console.WriteLine("OnShutdown failed: " + ex.GetType().Name + ": " + ex.Message); }
        }
        return 0;
    }

    private static void PrintRibbon(UIControlledApplication controlled)
    {
        foreach (string tab in controlled.Tabs) Console.WriteLine("Tab " + tab);
        foreach (RibbonPanel panel in controlled.Panels)
        {
            Console.WriteLine("  Panel " + panel.Name);
            foreach (RibbonItem item in panel.GetItems())
            {
                Console.WriteLine("    " + Describe(item));
                if (item is PulldownButton pulldown)
                    foreach (RibbonItem child in pulldown.GetItems()) Console.WriteLine("      " + Describe(child));
            }
        }
    }

    private static string Describe(RibbonItem item) =>
        item is PushButton button ? "Button " + button.Name + " -> " + button.ClassName : item.GetType().Name + " " + item.Name;

    /// <summary>Points the add-in's server setting at the sign-in stand-in and signs the user in, as the login window does.</summary>
    private static void SignIn(Assembly addin, string serverUrl, string user, string password)
    {
        try
        {
            addin.GetType("Catalog.AppConfig").GetField("ProductName").SetValue(null, serverUrl);
            var login = (System.Threading.Tasks.Task)addin.GetType("Geometry.SessionManager").GetMethod("LoginAsync").Invoke(null, new object[] { user, password });
            login.GetAwaiter().GetResult();
            Console.WriteLine("Signed in as " + user + " at " + serverUrl);
        }
        catch (Exception ex)
        {
            Exception inner = ex is TargetInvocationException tie ? tie.InnerException : ex;
            Console.WriteLine("Sign-in failed: " + inner.GetType().Name + ": " + inner.Message);
        }
    }

    private static Type[] LoadableTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); }
    }

    private static void RunCommand(Assembly addin, Application application, string name)
    {
        Type type = addin.GetType(name) ?? LoadableTypes(addin).FirstOrDefault(t => t.Name == name);
        if (type == null || !typeof(IExternalCommand).IsAssignableFrom(type))
        {
            Console.WriteLine("No command class " + name + " in the add-in.");
            return;
        }
        var document = new Document(application);
        var uiApplication = new UIApplication(application);
        var uiDocument = new UIDocument(document) { Application = uiApplication };
        uiApplication.ActiveUIDocument = uiDocument;
        document.ActiveView = new View(document, "Level 1", ViewType.FloorPlan);
        var command = (IExternalCommand)Activator.CreateInstance(type, true);
        string message = string.Empty;
        try
        {
            Result result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
            Console.WriteLine(type.FullName + ": " + result + (string.IsNullOrEmpty(message) ? string.Empty : " (" + message + ")"));
        }
        catch (Exception ex)
        {
            Console.WriteLine(type.FullName + " failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
