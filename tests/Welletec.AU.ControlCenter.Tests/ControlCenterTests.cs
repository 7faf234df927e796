/*
 * Tests the control center's own code against a loopback HTTP server and the per-user registry:
 * the connection check, the self-update steps, the news sync, the user settings model and the
 * toast queue. Server wraps UpdateServer, so a test gives only a function from request path and
 * body to reply text, and a null reply becomes a 404. Call reaches private instance methods by
 * reflection, so SelfUpdate's steps can run one at a time. The server tests write ServerAddress
 * under ServicesKey\AU and set UseProxy to false before the code reads them, so requests go
 * straight to the loopback address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Microsoft.Win32;
using Welletec.AU.PluginConnector;
using Welletec.AU.WhatsNew;
using Welletec.Tests;
using Xunit;

namespace Welletec.AU.ControlCenter.Tests
{
    /// <summary>
    /// The test run's HOME is its output folder (test.runsettings), so the registry and the local
    /// application data written here are the tests' own.
    /// </summary>
    public class ControlCenterTests
    {
        /// <summary>
        /// A property, not a field, so each access calls CreateSubKey again, which opens the key or
        /// creates it if it is absent and returns a new handle.
        /// </summary>
        static RegistryKey ServicesKey => Registry.CurrentUser.CreateSubKey(@"SOFTWARE\WELLETEC\Welletec.Services");
        /// <summary>
        /// Parent folder of the News folder and of news.cache, which the news test prepares before
        /// a sync.
        /// </summary>
        static readonly string MetaData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.MetaData");

        /// <summary>The handler answers a request's path and body; null answers 404. Chunked replies carry no length.</summary>
        static UpdateServer Server(Func<string, string, string> handler, bool chunked = false) => new UpdateServer((request, body, response) =>
        {
            response.SendChunked = chunked;
            string answer = handler(request.Url.AbsolutePath, body);
            // The status must be set before the body is written; with 404 and "not found",
            // GetConnection fails and HTTPLastError mentions 404, as the first test checks.
            if (answer == null) response.StatusCode = 404;
            return Encoding.UTF8.GetBytes(answer ?? "not found");
        });

        /// <summary>
        /// Looks the method up by name alone, so an overloaded name makes GetMethod throw
        /// AmbiguousMatchException; exceptions thrown by the invoked method arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        [Fact]
        public void ConnectionCheckPostsToTheServerAndKeepsOnlyTheLastError()
        {
            // The handler lambda captures this variable, so setting it later changes the server's
            // answers without starting a new server.
            bool up = false;
            using (var server = Server((path, body) => up ? "ok" : null))
            {
                Assert.False(HTTPCommands.GetConnection(server.Address, "agent-1"));
                // The failure's text is kept in the static HTTPLastError, not returned.
                Assert.Contains("404", HTTPCommands.HTTPLastError);

                up = true;
                Assert.True(HTTPCommands.GetConnection(server.Address, "agent-1"));
                // A successful call resets the error to null, so HTTPLastError only ever holds the
                // latest call's failure.
                Assert.Null(HTTPCommands.HTTPLastError);
                var request = server.Requests.Last();
                // The operation name travels in a POST body, not in the URL.
                Assert.Equal(("POST", "Operation=GetConnection"), (request.Request.HttpMethod, request.Body));
                Assert.StartsWith("WelletecServices/", request.Request.UserAgent);
            }
        }

        /// <summary>
        /// The steps of the SelfUpdate constructor before Windows Installer is asked for the
        /// installed version: settings from the registry, the newest offered version, its download.
        /// </summary>
        [Fact]
        public void SelfUpdatePicksTheNewestVersionAndDownloadsIt()
        {
            string offered = "*AUControl2.0.0.9.msi*AUControl2.0.0.10.msi*AUControl2.0.0.2.msi";
            // The list is given only for GetSelfUpdate, the bytes only for the exact path of the
            // newest package, and a 404 for anything else.
            using (var server = Server((path, body) =>
                body.Contains("Operation=GetSelfUpdate") ? offered
                : path == "/patchstorage/welletec.cc.updates/AUControl2.0.0.10.msi" ? "msi bytes" : null))
            {
                // GetConnectionOptions reads the address from the AU subkey and the proxy switch
                // from the key above it.
                using (var au = ServicesKey.CreateSubKey("AU")) au.SetValue("ServerAddress", server.Address);
                ServicesKey.SetValue("UseProxy", false);
                // GetUninitializedObject makes the object without running its constructor, so the
                // steps can be called one by one here.
                var update = (SelfUpdate)FormatterServices.GetUninitializedObject(typeof(SelfUpdate));
                // Fields of an uninitialized object keep their defaults, so the identifier is set
                // by hand; its empty value shows as "AgentID=" in the body checked below.
                update.AgentID = "";
                Call(update, "GetConnectionOptions");
                Assert.Equal(server.Address, update.ServerAddress);

                string name = (string)Call(update, "GetUpdate");
                Assert.Equal("AUControl2.0.0.10.msi", name);
                Assert.Equal("AgentID=&Operation=GetSelfUpdate", server.Requests[0].Body);

                var local = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msi"));
                try
                {
                    // GetPatch takes the full download URL and the target FileInfo, and returns
                    // whether the file was fetched.
                    Assert.True((bool)Call(update, "GetPatch", server.Address + "/patchstorage/welletec.cc.updates/" + name, local));
                    Assert.Equal("msi bytes", File.ReadAllText(local.FullName));
                    // A 404 makes GetPatch return false instead of throwing.
                    Assert.False((bool)Call(update, "GetPatch", server.Address + "/patchstorage/welletec.cc.updates/missing.msi", local));
                    // A second server answers any path with chunked bytes, so the download has to
                    // work without a Content-Length.
                    using (var chunked = Server((path, body) => "chunked msi bytes", chunked: true))
                        Assert.True((bool)Call(update, "GetPatch", chunked.Address + "/patchstorage/welletec.cc.updates/" + name, local));
                    // The earlier "msi bytes" were replaced, not appended to; appending would
                    // leave "msi byteschunked msi bytes".
                    Assert.Equal("chunked msi bytes", File.ReadAllText(local.FullName));
                }
                finally { local.Delete(); }

                // The handler reads offered on every request, so an empty list now gives an empty
                // name instead of an exception.
                offered = "";
                Assert.Equal("", (string)Call(update, "GetUpdate"));
            }
        }

        /// <summary>
        /// CreationTime is written as day.month.year with a UTC offset; for example, "15.03.2024
        /// 09:30 +03:00" is 06:30 UTC, as checked below.
        /// </summary>
        static string News(string title, string time) =>
            $"{{\"Title\":\"{title}\",\"CreationTime\":\"{time}\",\"ContentType\":\"text/plain\",\"Body\":\"Body of {title}\",\"Link\":\"https://example.com/{title}\"}}";

        [Fact]
        public void WhatsNewSyncsTheServersNewsAndMarksOnlyUnseenOnesAsLatest()
        {
            // The keys are the paths the server lists, joined by '*', and then serves one by one.
            var files = new Dictionary<string, string>
            {
                ["/news/older.json"] = News("Older", "01.02.2024 10:00 +03:00"),
                ["/news/newer.json"] = News("Newer", "15.03.2024 09:30 +03:00"),
            };
            using (var server = Server((path, body) =>
                body.Contains("Operation=GetConnection") ? "ok"
                : body.Contains("Operation=GetNews") ? string.Join("*", files.Keys)
                : files.TryGetValue(path, out var json) ? json : null))
            {
                using (var au = ServicesKey.CreateSubKey("AU")) au.SetValue("ServerAddress", server.Address);
                ServicesKey.SetValue("UseProxy", false);
                // A machine with the agent's key but no agent identifier yet.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0").Dispose();
                Directory.CreateDirectory(Path.Combine(MetaData, "News"));
                // Deleted so the first sync below starts without an earlier cache; the second
                // sync, run after the first has written its state, finds nothing new.
                File.Delete(Path.Combine(MetaData, "news.cache"));
                // A local news file the server no longer lists; the sync must delete it.
                string stale = Path.Combine(MetaData, "News", "withdrawn.json");
                File.WriteAllText(stale, News("Withdrawn", "01.01.2024 00:00 +03:00"));

                // GetWhatsNewModel returns a task, and .Result blocks until the sync has finished.
                WhatsNewModel model = new WhatsNewModel().GetWhatsNewModel().Result;
                Assert.False(model.IsHTTPError);
                // The newest comes first (March before February), ordered by CreationTime.
                Assert.Equal(new[] { "Newer", "Older" }, model.News.Select(n => n.Title));
                Assert.All(model.News, n => Assert.True(n.IsLatest));
                Assert.Equal(new DateTime(2024, 3, 15, 6, 30, 0), model.News[0].CreationTime.ToUniversalTime());
                Assert.False(File.Exists(stale));

                // A new model against the same server and folder: every item has been seen
                // already, so none counts as latest.
                model = new WhatsNewModel().GetWhatsNewModel().Result;
                Assert.False(model.HasLatestNews);
            }
        }

        [Fact]
        public void WhatsNewReadsChunkedRepliesAndKeepsItsNewsWhenTheListFails()
        {
            // Captured by the handler; turning it off makes the list request fail with 404 while
            // the news file itself still answers.
            bool listed = true;
            // Every reply here is chunked, the connection check included.
            using (var server = Server((path, body) =>
                body.Contains("Operation=GetConnection") ? "ok"
                : body.Contains("Operation=GetNews") ? (listed ? "/news/chunked.json" : null)
                : path == "/news/chunked.json" ? News("Chunked", "01.04.2024 12:00 +03:00") : null, chunked: true))
            {
                using (var au = ServicesKey.CreateSubKey("AU")) au.SetValue("ServerAddress", server.Address);
                ServicesKey.SetValue("UseProxy", false);

                WhatsNewModel model = new WhatsNewModel().GetWhatsNewModel().Result;
                Assert.Equal(new[] { "Chunked" }, model.News.Select(n => n.Title));

                listed = false;
                model = new WhatsNewModel().GetWhatsNewModel().Result;
                // The failed list sets IsHTTPError, but the model still holds the item the first
                // sync stored.
                Assert.True(model.IsHTTPError);
                Assert.Equal(new[] { "Chunked" }, model.News.Select(n => n.Title));
            }
        }

        [Fact]
        public void UserSettingsAreSavedToTheRegistryAndReadBack()
        {
            // Clears values left by an earlier run; false makes DeleteValue skip values that are
            // absent.
            foreach (var name in new[] { "Name", "Organisation", "Email" }) ServicesKey.DeleteValue(name, false);
            // Each property set must reach the registry at once, because a new model reads all
            // four back below with no save call.
            var settings = new UserSettingsControlModel { Name = "Ivan", Organisation = "Works", Email = "not a mail", UseProxy = true };
            // EmailValid follows the current Email: the plain text fails and a user@domain address
            // passes.
            Assert.False(settings.EmailValid);
            settings.Email = "ivan@example.com";
            Assert.True(settings.EmailValid);

            var read = new UserSettingsControlModel();
            Assert.Equal(("Ivan", "Works", "ivan@example.com", true), (read.Name, read.Organisation, read.Email, read.UseProxy));
            // What's new reads the same switch.
            var news = new WhatsNewModel();
            // Given the AU subkey, the news model must see the proxy switch the settings model
            // wrote.
            news.GetSettings(ServicesKey.CreateSubKey("AU"));
            Assert.True(news.IsUseProxy);
            // Turns the switch off again, so tests that run later against this registry do not use
            // a proxy.
            read.UseProxy = false;
        }

        [Fact]
        public void ToastsQueuedBeforeTheTrayIconIsReadyAreShownOnceItIs()
        {
            // A new queue holds its items until SetIconReadiness is called.
            var queue = new ToastNotificationQueue<ToastNotificationObject>();
            int shown = 0;
            queue.Enqueued += (s, e) => shown++;
            queue.Enqueue(new ToastNotificationObject());
            queue.Enqueue(new ToastNotificationObject());
            // Before readiness, two Enqueue calls raise no event and leave Count at 0.
            Assert.Equal((0, 0), (shown, queue.Count));

            // Readiness releases both held items: Enqueued fires once for each, which makes 2, and
            // both are counted.
            queue.SetIconReadiness();
            Assert.Equal((2, 2), (shown, queue.Count));
            // Dequeue removes one item and leaves 1; ClearQueue then removes the rest.
            queue.Dequeue();
            Assert.Equal(1, queue.Count);
            queue.ClearQueue();
            Assert.Equal(0, queue.Count);
            // Cleared before the icon is ready, a queue has nothing to clear.
            new ToastNotificationQueue<ToastNotificationObject>().ClearQueue();
        }
    }
}
