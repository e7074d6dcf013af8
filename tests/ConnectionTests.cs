/*
 * Drives the workspace window against a live site process or a bare HttpListener, and checks the
 * toolbar status, the connection messages posted to the page, and where navigation falls back.
 * Each test plays the page through Workspace: Type feeds a link or a JSON web message, and Wait
 * blocks until the window's output shows a line. Site.Stop and Start kill and restart the site on
 * the same port, so the window sees the same origin go down and come back.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace GarreMex.Desktop.Tests
{
    /// <summary>Jobs of the window against the stub site, started and stopped by the tests.</summary>
    public class ConnectionTests
    {
        private const string Login = "/community/#/login";
        private const string WentOffline = "{\"command\":\"connection\",\"offline\":true}";
        private const string CameOnline = "{\"command\":\"connection\",\"offline\":false}";

        [Fact]
        public void LocalQaOpensQaWhileOnlineAndSmokeTheSavedRoute()
        {
            using (var site = new Site())
            {
                using (var page = new Workspace(site.Origin, local: true, smoke: false))
                {
                    // In local QA mode with the origin reachable, the first page is expected to be
                    // /qa, not the login route.
                    page.Wait("200 " + page.Url("/qa"));
                    Assert.Equal("V.U. Community · Local QA", page.On(() => page.Window.Text));
                    Assert.Equal("Online", page.Text(0));
                    Assert.True(page.Item(3).Enabled);
                }
                // The second window uses the same local origin with smoke on and must land on the
                // login route.
                using (var page = new Workspace(site.Origin, local: true, smoke: true))
                    page.Wait("200 " + page.Url(Login));
            }
        }

        [Fact]
        public void SiteStoppingGoesOfflineAndTheReprobeFindsItAgain()
        {
            using (var site = new Site())
            using (var page = new Workspace(site.Origin))
            {
                page.Wait("200 " + page.Url(Login));
                Assert.Equal("Online", page.Text(0));
                site.Stop();
                // The "unreachable" message asks the window to check again; the broadcast and the
                // reply tagged "u" both have to say offline.
                page.Type("{\"command\":\"unreachable\",\"id\":\"u\"}");
                page.Wait(WentOffline);
                page.Wait("{\"id\":\"u\",\"result\":{\"offline\":true}}");
                Assert.Equal("Offline · saved work stays here", page.Text(0));
                site.Start();
                // Waits 40 seconds, twice the default, because the window must find the restarted
                // site through its own reprobe without any prompt.
                page.Wait(CameOnline, 40);
                Assert.Equal("Online", page.Text(0));
            }
        }

        [Fact]
        public void OnlyAJsonReplyFromTheSessionApiCountsAsOnline()
        {
            var origin = Workspace.ClosedOrigin();
            // Every path gets an empty text/html answer, so the shell still loads with 200, but
            // the session check finds no JSON and the status stays Offline.
            using (Listen(origin, context => { context.Response.ContentType = "text/html"; context.Response.Close(); }))
            using (var page = new Workspace(origin))
            {
                page.Wait("200 " + page.Url(Login));
                Assert.Equal("Offline · saved work stays here", page.Text(0));
            }
        }

        [Fact]
        public void WorkOfflineSendsNoProbeAndReconnectSyncsOrSaysWhy()
        {
            using (var site = new Site())
            using (var page = new Workspace(site.Origin))
            {
                page.Wait("200 " + page.Url(Login));
                // Item 2 is the Work offline / Reconnect button, so one click here goes offline
                // without a probe.
                page.Click(2);
                page.Wait(WentOffline);
                Assert.Equal("Reconnect", page.Text(2));
                page.Type("{\"command\":\"unreachable\",\"id\":\"u\"}");
                page.Wait("{\"id\":\"u\",\"result\":{\"offline\":true}}");
                page.Click(2);
                page.Wait(CameOnline);
                page.Wait("{\"command\":\"sync\"}");
                site.Stop();
                // The site is down before these two clicks: the first goes offline, the second
                // tries Reconnect, fails, shows the reason and leaves the button as Reconnect.
                page.Click(2);
                page.Wait(WentOffline);
                page.Click(2);
                page.Until(() => page.Text(0) == "Offline · the site is unreachable", "the reason in the status");
                Assert.Equal("Reconnect", page.Text(2));
            }
        }

        [Fact]
        public void AProbeThatFinishesAfterWorkOfflineLeavesTheAppOffline()
        {
            var origin = Workspace.ClosedOrigin();
            var asked = new ManualResetEventSlim();
            // answer starts set so the startup probes pass straight through; it is reset later to
            // hold one probe open.
            var answer = new ManualResetEventSlim(true);
            using (Listen(origin, context => {
                var session = context.Request.Url.AbsolutePath == "/api/community/session";
                // This blocks the only listener thread, so every later request also waits until
                // answer is set.
                if (session) { asked.Set(); answer.Wait(); }
                context.Response.ContentType = session ? "application/json" : "text/html";
                context.Response.Close();
            }))
            using (var page = new Workspace(origin))
            {
                page.Wait("200 " + page.Url(Login));
                Assert.Equal("Online", page.Text(0));
                asked.Reset();
                answer.Reset();
                page.Type("{\"command\":\"unreachable\",\"id\":\"u\"}");
                // The probe is now stuck inside the handler, so Work offline is clicked before it
                // is released; its late JSON answer must not bring the window back online.
                asked.Wait();
                page.Click(2);
                page.Wait(WentOffline);
                answer.Set();
                page.Wait("{\"id\":\"u\",\"result\":{\"offline\":true}}");
                Assert.Equal("Reconnect", page.Text(2));
            }
        }

        [Fact]
        public void PrepareAndSavedOfflineMessageThePageAndPrepareNeedsTheSite()
        {
            using (var site = new Site())
            using (var page = new Workspace(site.Origin))
            {
                page.Wait("200 " + page.Url(Login));
                // Items 3 and 4 are Prepare offline and Saved offline; each is expected to post
                // its command to the page.
                page.Click(3);
                page.Wait("{\"command\":\"prepare\"}");
                page.Click(4);
                page.Wait("{\"command\":\"outbox\"}");
                page.Click(2);
                page.Wait(WentOffline);
                Assert.False(page.Item(3).Enabled);
            }
        }

        [Fact]
        public void FailedNavigationWhileTheSiteIsDownFallsBackToTheLastCommunityRoute()
        {
            using (var site = new Site())
            using (var page = new Workspace(site.Origin))
            {
                page.Wait("200 " + page.Url(Login));
                // A community route with a query string is visited first so that it becomes the
                // route to fall back to.
                page.Type(page.Url("/community/?from=site"));
                page.Wait("200 " + page.Url("/community/?from=site"));
                site.Stop();
                page.Type(page.Url("/qa"));
                page.Wait("CannotConnect " + page.Url("/qa"));
                page.Wait(WentOffline);
                page.Wait("200 " + page.Url("/community/?from=site"));
            }
        }

        [Fact]
        public async Task UpdateCheckIsNullWithoutACatalogAndRefusesAnUnsignedOneQuietly()
        {
            // The folder is served by the site, so writing releases.json into it publishes a
            // catalog.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                using (var site = new Site(folder))
                {
                    var updates = new WindowsUpdates(site.Origin, folder);
                    Assert.Null(await updates.Check());
                    File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "app-downloads")).FullName, "releases.json"), WindowsUpdatesTests.Unsigned());
                    await Assert.ThrowsAsync<InvalidDataException>(() => updates.Check());
                    using (var page = new Workspace(site.Origin, local: false, smoke: false))
                    {
                        page.Wait("200 " + page.Url(Login));
                        // Three requests are two from the Check calls above and one from the
                        // window's own update check.
                        page.Until(() => Regex.Matches(site.Text, "GET /app-downloads/releases.json").Count == 3, "the window's update check");
                        // The pause gives the window time to act on the refused catalog before
                        // checking that no update item is shown and no other form opened.
                        Thread.Sleep(500);
                        Assert.False(page.On(() => page.Item(5).Visible));
                        Assert.Equal(1, page.On(() => Application.OpenForms.Count));
                    }
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>A site at origin that hands every request to answer, one at a time.</summary>
        private static HttpListener Listen(Uri origin, Action<HttpListenerContext> answer)
        {
            // The loop runs on a pool thread and serves one request at a time. Any exception, from
            // GetContext after the listener is disposed or from answer, ends it.
            var listener = new HttpListener();
            listener.Prefixes.Add(origin.AbsoluteUri);
            listener.Start();
            Task.Run(() => {
                while (listener.IsListening)
                    try { answer(listener.GetContext()); }
                    catch (Exception) { return; }
            });
            return listener;
        }
    }
}
