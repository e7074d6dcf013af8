using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace GarreMex.Desktop.Tests
{
    /// <summary>Jobs of the window with the site unreachable (an origin on a closed port).</summary>
    public class WorkspaceWindowTests
    {
        private const string Login = "/community/#/login";

        [Fact]
        public void OfflineStartServesTheShellAndAPageOutsideItFallsBack()
        {
            using (var page = new Workspace(Workspace.ClosedOrigin()))
            {
                // Nothing listens at this origin, so the 200 can only come from the window
                // answering WebResourceRequested for the shell.
                page.Wait("200 " + page.Url(Login));
                Assert.Equal("Offline · saved work stays here", page.Text(0));
                Assert.False(page.Item(3).Enabled);
page.Type(page.Url("/qa"));
                // /qa is outside the shell and gets 503, then the window falls back to the login
                // route.
                page.Wait("503 " + page.Url("/qa"));
                page.Wait("200 " + page.Url(Login));
                // /community without its trailing slash is still served.
                page.Type(page.Url("/community"));
                page.Wait("200 " + page.Url("/community"));
            }
        }

        [Fact]
        public void OnlyTheSiteOwnOriginLoadsAndCommunityRoutesAreRemembered()
        {
            using (var page = new Workspace(Workspace.ClosedOrigin()))
            {
                page.Wait("200 " + page.Url(Login));
                var otherPort = "http://127.0.0.1:" + Workspace.FreePort() + "/community/";
                var userInfo = page.Url("/community/").Replace("//", "//ana@");
                foreach (var link in new[] { "https://elsewhere.example/community/", otherPort, userInfo, "not a link" })
                {
                    page.Type(link);
                    page.Wait("OperationCanceled " + link);
                }
                page.Type(page.Url("/community/?tab=saved#/posts"));
                page.Wait("200 " + page.Url("/community/?tab=saved#/posts"));
                page.Type(page.Url("/qa"));
                page.Wait("503 " + page.Url("/qa"));
                // The fallback reloads the remembered route with its query and fragment intact.
                page.Wait("200 " + page.Url("/community/?tab=saved#/posts"));
            }
        }

        [Fact]
        public void BridgeKeepsRecordsAndAnswersOnlyTheCommunityPage()
        {
            using (var page = new Workspace(Workspace.ClosedOrigin()))
            {
                page.Wait("200 " + page.Url(Login));
                // A write answers with a null result, a read returns the stored value, and a key
                // outside the allowed set gets only a fixed error text.
                page.Type("{\"command\":\"write\",\"id\":\"w\",\"key\":\"outbox/1\",\"value\":\"draft\"}");
                page.Wait("{\"id\":\"w\",\"result\":null}");
                page.Type("{\"command\":\"read\",\"id\":\"r\",\"key\":\"outbox/1\"}");
                page.Wait("{\"id\":\"r\",\"result\":\"draft\"}");
                page.Type("{\"command\":\"read\",\"id\":\"e\",\"key\":\"settings\"}");
                page.Wait("{\"id\":\"e\",\"error\":\"Windows could not access offline storage.\"}");
                page.Type("{\"command\":\"status\",\"id\":\"s\",\"text\":\"" + new string('x', 150) + "\"}");
                page.Wait("{\"id\":\"s\",\"result\":null}");
                // A status text of 150 characters is cut to 140.
                Assert.Equal(new string('x', 140), page.Text(0));
                page.Type(page.Url("/community/index.html"));
                page.Wait("200 " + page.Url("/community/index.html"));
                // Sent while the document is index.html, this message must get no answer; "erase"
                // is unknown and must get none either, while "inside" from /community/ is
                // answered.
                page.Type("{\"command\":\"mode\",\"id\":\"outside\"}");
                page.Type(page.Url("/community/"));
                page.Wait("200 " + page.Url("/community/"));
                page.Type("{\"command\":\"erase\",\"id\":\"unknown\"}");
                page.Type("{\"command\":\"mode\",\"id\":\"inside\"}");
                page.Wait("{\"id\":\"inside\",\"result\":{\"offline\":true}}");
                Assert.DoesNotContain(page.Lines(), line => line.Contains("outside") || line.Contains("unknown"));
            }
        }

        [Fact]
        public void PageFullscreenCommandTogglesFullScreenAndBack()
        {
            using (var page = new Workspace(Workspace.ClosedOrigin()))
            {
                page.Wait("200 " + page.Url(Login));
                // The bounds are kept so that leaving full screen can be checked to restore them
                // exactly.
                var windowed = page.On(() => page.Window.Bounds);
                page.Type("{\"command\":\"fullscreen\"}");
                page.Until(() => page.Window.FormBorderStyle == FormBorderStyle.None && page.Window.TopMost, "full screen");
                page.Type("{\"command\":\"fullscreen\"}");
                page.Until(() => page.Window.FormBorderStyle == FormBorderStyle.Sizable && !page.Window.TopMost, "the window");
                Assert.Equal(windowed, page.On(() => page.Window.Bounds));
            }
        }

        [Fact]
        public void MinimizeSuspendsTheViewAndRestoreResumesIt()
        {
            using (var page = new Workspace(Workspace.ClosedOrigin()))
            {
                page.Wait("200 " + page.Url(Login));
                // Needs a running X display and xdotool; the window is expected to suspend the
                // view on minimize and resume it on restore.
                WindowManager("windowminimize");
                page.Wait("suspended");
                WindowManager("windowactivate");
                page.Wait("resumed");
            }
        }

        /// <summary>Minimizes or restores the window through the window manager, as a user does.</summary>
        private static void WindowManager(string action)
        {
            // search --name takes a regular expression matched against window titles, and the
            // action is applied to the windows it finds.
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --name \"^V.U. Community\" " + action) { UseShellExecute = false }))
                xdotool.WaitForExit();
        }
    }
}
