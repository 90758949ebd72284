using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ALVARIX.Norralin.Licenca;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Catalog;
using Geometry;
using Program.Tests.Common;
using Xunit;

namespace Program.Tests.Small
{
    public class StartTests
    {
        [Fact]
        public async Task After_signing_in_every_licensed_command_is_refused()
        {
            using (var server = new SignInServer.SignInServer(new Dictionary<string, string> { { "ana@obra.test", "segredo" } }))
            {
                // The sign-in goes to the address held in ProductName, here the local test server.
                AppConfig.ProductName = server.BaseUrl;
                await SessionManager.LoginAsync("ana@obra.test", "segredo");
                Assert.True(SessionManager.HasAccount);
                Assert.Equal("ana@obra.test", AppConfig.UserEmail);

                var host = new Host();
                Type[] types;
                try { types = typeof(ComandoProtegido).Assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types; }
                Type[] commands = types.Where(t => t != null && t.IsSubclassOf(typeof(ComandoProtegido))).ToArray();
                // The count of protected commands is pinned, so adding or removing one must update
                // it.
                Assert.Equal(26, commands.Length);
                foreach (Type type in commands)
                {
                    // The licence dialog is closed rather than opening the sign-in window.
                    TaskDialog.QueuedResults.Enqueue(TaskDialogResult.Close);
                    string message = string.Empty;
                    // Even after sign-in, each command returns Cancelled once the queued Close
                    // dismisses the licence dialog.
                    Assert.Equal(Result.Cancelled, ((IExternalCommand)Activator.CreateInstance(type)).Execute(host.CommandData, ref message, new ElementSet()));
                }
                // Refusing the commands does not mark the session as expired.
                Assert.False(SessionManager.IsExpired);
                SessionManager.SignOut();
                Assert.False(SessionManager.HasAccount);
            }
        }

        [Fact]
        public async Task A_wrong_password_or_an_unknown_session_is_answered_401()
        {
            using (var server = new SignInServer.SignInServer(new Dictionary<string, string> { { "ana@obra.test", "segredo" } }))
            {
                AppConfig.ProductName = server.BaseUrl;
                // SessionManager is static, so any earlier sign-in is cleared first.
                SessionManager.SignOut();
                await SessionManager.LoginAsync("ana@obra.test", "errada");
                Assert.False(SessionManager.HasAccount);
                Assert.NotNull(SessionManager.ErrorMessage);

                // An unknown session id surfaces as a CodedException carrying the HTTP status
                // code.
                CodedException refused = await Assert.ThrowsAsync<CodedException>(() => ApiClient.FetchSessionAsync("00"));
                Assert.Equal(401, refused.ErrorCode);
            }
        }

        [Fact]
        public async Task The_update_notice_is_read_from_the_server_but_its_package_host_is_not_trusted()
        {
            const string notice = "{\"latest\":\"9.1.0\",\"minimum\":\"estavel\",\"sha256\":\"k1\",\"downloads\":{\"dll\":\"/pacote.dll\",\"bundleSha256\":\"ab\"}}";
            using (var server = new UpdateServer.UpdateServer(notice, new Dictionary<string, byte[]> { { "pacote.dll", new byte[] { 1, 2 } } }))
            using (var client = new HttpClient())
            {
                UpdateInfo info = UpdateService.ParseUpdateInfo(await client.GetStringAsync(server.BaseUrl + UpdateServer.UpdateServer.NoticePath));
                Assert.Equal("9.1.0", info.Version);
                Assert.Equal("estavel", info.Channel);
                // The package itself is served at the relative path given in the notice.
                Assert.Equal(new byte[] { 1, 2 }, await client.GetByteArrayAsync(server.BaseUrl + info.PackageUrl));

                // The notice is newer than 1.0.0 and its package is served, yet the lookup still
                // returns null.
                Assert.Null(await UpdateService.FindUpdateAsync("1.0.0", server.BaseUrl));
            }
        }
    }
}
