using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Program.Tests.Common;

namespace Program.Tests.GeometryTests
{
    /// <summary>Runs commands behind the licence check and answers the forms they show.</summary>
    internal static class Ui
    {
        /// <summary>Creates and executes a command in the licence scope, as its licensed launcher does once the check has passed.</summary>
        public static Result Execute<T>(Host host, out string message) where T : IExternalCommand
        {
            string text = string.Empty;
            // The host's main window owns the dialogs, as in the host.
            using (var main = new Form())
            {
                host.UIApplication.MainWindowHandle = main.Handle;
                Result result = Host.BehindLicence(() =>
                {
                    var command = (T)Activator.CreateInstance(typeof(T), true);
                    return command.Execute(host.CommandData, ref text, new ElementSet());
                });
                message = text;
                return result;
            }
        }

        /// <summary>Answers the first visible form that matches, on this thread's message loop.</summary>
        public static void WhenShown(Func<Form, bool> match, Action<Form> answer)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form == null) return;
                timer.Dispose();
                answer(form);
            };
            timer.Start();
        }

        public static System.Collections.Generic.IEnumerable<T> AllOf<T>(Control parent) where T : Control =>
            parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(AllOf<T>(c)));

        public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control =>
            AllOf<T>(parent).FirstOrDefault(c => match == null || match(c));
    }
}
