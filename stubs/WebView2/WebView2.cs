// Stand-in for the Edge WebView2 control (Microsoft.Web.WebView2), a Windows browser engine that Linux does
// not have. It has no renderer and no script engine: it plays the page through the console. Each line read
// from standard input is a web message posted by the current document when it starts with '{', and otherwise
// a link the user followed. Messages posted to the page, finished navigations ("<status or error> <url>"),
// suspend and resume are written to standard output.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled }

    public enum CoreWebView2PermissionState { Deny }

    public enum CoreWebView2WebResourceContext { All, Document }

    public enum CoreWebView2WebResourceRequestSourceKinds { All }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // This stub never throws WebView2RuntimeNotFoundException, which the real call throws
            // when no runtime is installed.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// ReasonPhrase and Headers are dropped in this stub, while the real response carries both.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Method { get; internal set; }
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly Control view;
        private readonly SynchronizationContext ui;
        private bool filtered;

        internal CoreWebView2(Control view, CoreWebView2Environment environment)
        {
            this.view = view;
            Environment = environment;
            ui = SynchronizationContext.Current;
            var input = Console.In;
            new Thread(() => {
                for (string line; (line = input.ReadLine()) != null; )
                {
                    var text = line.Trim();
                    if (text.Length > 0) ui.Post(_ => Typed(text), null);
                }
            }) { IsBackground = true }.Start();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public CoreWebView2Environment Environment { get; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// NewWindowRequested and PermissionRequested are never raised by this stub, unlike the
        /// real control.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void Navigate(string uri) { ui.Post(_ => Load(uri, false), null); }

        /// <summary>
        /// Any filter turns on WebResourceRequested for every navigation in this stub; the real
        /// control raises it only for requests that match the URI pattern and resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            filtered = true;
        }

        /// <summary>
        /// The script never runs here and only a fresh id comes back; the real control injects it
        /// into each new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(Guid.NewGuid().ToString()); }

        public void PostWebMessageAsJson(string webMessageAsJson) { Console.WriteLine(webMessageAsJson); }

        /// <summary>
        /// Always reports success in this stub; the real call can return false.
        /// </summary>
        public Task<bool> TrySuspendAsync() { Console.WriteLine("suspended"); return Task.FromResult(true); }

        public void Resume() { Console.WriteLine("resumed"); }

        private void Typed(string text)
        {
            if (view.IsDisposed) return;
            if (text.StartsWith("{"))
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = text });
            else Load(text, true);
        }

        private async void Load(string uri, bool user)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = user };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Complete(uri, CoreWebView2WebErrorStatus.OperationCanceled, null); return; }
            var request = new CoreWebView2WebResourceRequestedEventArgs {
                Request = new CoreWebView2WebResourceRequest { Method = "GET", Uri = uri },
                ResourceContext = CoreWebView2WebResourceContext.Document };
            if (filtered) WebResourceRequested?.Invoke(this, request);
            int status;
            var document = uri;
            if (request.Response != null) status = request.Response.StatusCode;
            else
            {
                try
                {
                    // A browser never sends the fragment: it stays in Source unless a redirect moved the document.
                    var address = new Uri(uri).GetLeftPart(UriPartial.Query);
                    using (var response = await Client.GetAsync(address))
                    {
                        status = (int)response.StatusCode;
                        var reached = response.RequestMessage.RequestUri.AbsoluteUri;
                        if (reached != address) document = reached;
                    }
                }
                catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException)
                {
                    var web = error.InnerException as WebException;
                    Complete(uri, error is TaskCanceledException || web?.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
                        : web?.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                        : CoreWebView2WebErrorStatus.CannotConnect, null);
                    return;
                }
            }
            if (view.IsDisposed) return;
            Source = document;
            Complete(document, CoreWebView2WebErrorStatus.Unknown, status);
        }

        private void Complete(string uri, CoreWebView2WebErrorStatus error, int? status)
        {
            var success = status >= 200 && status < 300;
            Console.WriteLine((status.HasValue ? status.ToString() : error.ToString()) + " " + uri);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = error });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The core exists as soon as this returns, while the real control creates it
            // asynchronously.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }
    }
}
