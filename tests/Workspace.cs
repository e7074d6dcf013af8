using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GarreMex.Desktop.Tests
{
    /// <summary>
    /// A WorkspaceWindow joined as Program joins it and shown on the tests' one UI thread. The page is played
    /// through the WebView2 stand-in's console: Type sends it a line, Wait finds the next line it printed.
    /// xunit.runner.json turns shadow copying off: with it, Mono ended the window's message loop at once.
    /// </summary>
    internal sealed class Workspace : IDisposable
    {
        /// <summary>Mono keeps one UI thread a process: every window runs on this one, in turn.</summary>
        private static Thread ui;
        /// <summary>
        /// Application.Run blocks the thread until its window closes, so a queued run starts only
        /// after the previous Workspace is disposed.
        /// </summary>
        private static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();
        private readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        private readonly BlockingCollection<string> input = new BlockingCollection<string>();
        private readonly StringWriter printed = new StringWriter();
        private readonly TextWriter output;
        /// <summary>
        /// Index just past the last matched line; Wait looks only after it, so a line printed twice
        /// must be waited for twice.
        /// </summary>
        private int seen;
        internal readonly Uri Origin;
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "workspace-" + Guid.NewGuid().ToString("N"));
        internal WorkspaceWindow Window { get; private set; }

        internal Workspace(Uri origin, bool local = false, bool smoke = true)
        {
            Origin = origin;
            Console.SetIn(new Input(input));
            Console.SetOut(output = TextWriter.Synchronized(printed));
            if (ui == null)
            {
                ui = new Thread(() => { foreach (var run in runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
            }
            var ready = new ManualResetEventSlim();
            runs.Add(() => {
                Window = new WorkspaceWindow(origin, Root, local, smoke, new WindowsUpdates(origin, Root));
                // The constructor returns only once the handle exists, because Invoke in On needs
                // one.
                Window.HandleCreated += (s, e) => ready.Set();
                Application.Run(Window);
                // Set after the message loop ends, which Dispose waits on.
                closed.Set();
            });
            ready.Wait();
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port, and stopping the listener releases it for
            // the caller to bind.
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }

        /// <summary>
        /// Nothing listens on the port, so every request to this origin is refused.
        /// </summary>
        internal static Uri ClosedOrigin() { return new Uri("http://127.0.0.1:" + FreePort()); }

        /// <summary>
        /// Invoke runs the function on the window's UI thread and returns its result.
        /// </summary>
        internal T On<T>(Func<T> action) { return (T)Window.Invoke(action); }

        internal void On(Action action) { Window.Invoke(action); }

        internal string Url(string path) { return new Uri(Origin, path).AbsoluteUri; }

        internal void Type(string line) { input.Add(line); }

        /// <summary>Toolbar items: 0 status, 2 Work offline/Reconnect, 3 Prepare offline, 4 Saved offline, 5 Update available.</summary>
        internal ToolStripItem Item(int index) { return On(() => Window.Controls.OfType<ToolStrip>().Single().Items[index]); }

        internal string Text(int index) { return On(() => Item(index).Text); }

        internal void Click(int index) { On(() => Item(index).PerformClick()); }

        internal string[] Lines() { lock (output) return printed.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None); }

        internal void Wait(string line, int seconds = 20)
        {
            Until(() => {
                // If the lines are a, b, a and seen is 1, Wait("a") finds index 2 and sets seen to
                // 3.
                var index = Array.IndexOf(Lines(), line, seen);
                if (index >= 0) seen = index + 1;
                return index >= 0;
            }, line, seconds);
        }

        internal void Until(Func<bool> condition, string what, int seconds = 20)
        {
            // The condition is checked on the UI thread every 50 ms; on timeout the failure shows
            // the status text and every line printed so far.
            for (var stop = DateTime.UtcNow.AddSeconds(seconds); !On(condition); Thread.Sleep(50))
                if (DateTime.UtcNow > stop) Assert.Fail("Timed out waiting for " + what + " (status: " + Text(0) + "). The page was sent:\n" + string.Join("\n", Lines()));
        }

        public void Dispose()
        {
            On(() => Window.Close());
            closed.Wait();
            input.CompleteAdding();
            Directory.Delete(Root, true);
        }

        private sealed class Input : TextReader
        {
            private readonly BlockingCollection<string> lines;
            internal Input(BlockingCollection<string> lines) { this.lines = lines; }
            public override string ReadLine()
            {
                // Take blocks until a line arrives. After CompleteAdding, once the queue is empty
                // it throws, and null ends the reader loop.
                try { return lines.Take(); }
                catch (InvalidOperationException) { return null; }
            }
        }
    }

    /// <summary>The stub site (stubs/site/serve.py) on a free port, started and stopped by the tests.</summary>
    internal sealed class Site : IDisposable
    {
        /// <summary>
        /// The script sits four folders above the test output folder.
        /// </summary>
        private static readonly string Script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site/serve.py"));
        private readonly string folder;
        private Process process;
        /// <summary>
        /// Fixed for the instance, so Start after Stop brings the site back at the same origin.
        /// </summary>
        internal readonly int Port = Workspace.FreePort();
        private readonly StringBuilder log = new StringBuilder();

        internal Site(string folder = null) { this.folder = folder; Start(); }

        internal Uri Origin { get { return new Uri("http://127.0.0.1:" + Port); } }

        /// <summary>What the site logged: one line a request.</summary>
        internal string Text { get { lock (log) return log.ToString(); } }

        internal void Start()
        {
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Script + "\" " + Port + (folder == null ? "" : " \"" + folder + "\"")) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // The script logs on standard error, and each of its lines is appended to the log.
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            // Blocks until the script prints its first line, which must start with "serving", so
            // tests connect only after it listens.
            Assert.StartsWith("serving", process.StandardOutput.ReadLine());
        }

        internal void Stop() { process.Kill(); process.WaitForExit(); }

        /// <summary>
        /// Kills the process only if Stop has not already ended it.
        /// </summary>
        public void Dispose() { if (!process.HasExited) Stop(); }
    }
}
