using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AddIn = ALVARIX.Norralin.App;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Geometry;
using Xunit;

namespace Program.Tests.Small
{
    public class AppTests
    {
        [Fact]
        public async Task Idling_offers_the_notice_once_then_reports_the_refused_download_and_shutdown_succeeds()
        {
            const string notice = "{\"latest\":\"9.1.0\",\"minimum\":\"estavel\",\"downloads\":{\"dll\":\"/pacote.dll\",\"bundleSha256\":\"ab\"}}";
            using (var server = new UpdateServer.UpdateServer(notice))
            using (var client = new HttpClient())
            {
                var app = new AddIn();
                var controlled = new UIControlledApplication(new Application());
                // The lookup itself refuses this notice (its package is not on the trusted host), so it is
                // handed to the application as a passed lookup would.
                FieldInfo pending = typeof(AddIn).GetField("_pendingNotificator", BindingFlags.NonPublic | BindingFlags.Static);
                FieldInfo result = typeof(AddIn).GetField("_pendingNotificationMessage", BindingFlags.NonPublic | BindingFlags.Static);
                pending.SetValue(null, UpdateService.ParseUpdateInfo(await client.GetStringAsync(server.BaseUrl + UpdateServer.UpdateServer.NoticePath)));
                MethodInfo onIdling = typeof(AddIn).GetMethod("OnIdling", BindingFlags.NonPublic | BindingFlags.Instance);

                TaskDialog.QueuedResults.Enqueue(TaskDialogResult.CommandLink1);
                onIdling.Invoke(app, new object[] { controlled, null });
                SpinWait.SpinUntil(() => result.GetValue(null) != null, 5000);
                // The untrusted package is not downloaded, so no path comes back.
                Assert.Equal(Resources.Strings.q(), result.GetValue(null));

                TaskDialog.QueuedResults.Enqueue(TaskDialogResult.Close);
                onIdling.Invoke(app, new object[] { controlled, null });
                Assert.Empty(TaskDialog.QueuedResults);
                // Both have been shown once: a later Idling shows nothing.
                TaskDialog.QueuedResults.Enqueue(TaskDialogResult.Cancel);
                onIdling.Invoke(app, new object[] { controlled, null });
                Assert.Equal(TaskDialogResult.Cancel, TaskDialog.QueuedResults.Dequeue());
                Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
            }
        }
    }
}
