// Stand-in for Microsoft's WebView2 control where the real renderer does not run (Linux, Mono).
// It renders nothing; it plays the page over standard input and output: each navigation prints
// "navigate <url> <status>" and each linked script or stylesheet "resource <url> <status>", each
// PostWebMessageAsJson prints "message <json>", and each line read from standard input is raised as
// a message from the page of the view that navigated last and is still open. Only the members the
// setup calls exist.
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(environment, this);
            return Task.CompletedTask;
        }

        public Uri Source { set => CoreWebView2.Navigate(value.AbsoluteUri); }

        /// <summary>
        /// The HTML is ignored here: this stub only navigates to about:blank, while the real
        /// control renders the given string.
        /// </summary>
        public void NavigateToString(string html) => CoreWebView2.Navigate("about:blank");
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
            => Task.FromResult(new CoreWebView2Environment());

        /// <summary>
        /// The reason phrase and headers are dropped in this stub; the real WebView2 response keeps
        /// both.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode);
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream? content, int statusCode) { Content = content; StatusCode = statusCode; }
        public Stream? Content { get; }
        public int StatusCode { get; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
        public string Uri { get; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) => Request = new CoreWebView2WebResourceRequest(uri);
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public bool IsUserInitiated { get; set; }
        public string Uri { get; set; } = "";
    }

    public sealed class CoreWebView2Profile
    {
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    /// <summary>
    /// These flags, like the profile's, are only stored in this stub; unlike WebView2, turning off
    /// dev tools or the default context menus changes nothing.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        static readonly object Output = new();
        static readonly List<CoreWebView2> pages = new();
        static Thread? reader;
        readonly Control view;
        readonly List<string> filters = new();

        internal CoreWebView2(CoreWebView2Environment environment, Control view) { Environment = environment; this.view = view; }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Profile Profile { get; } = new();
        public CoreWebView2Settings Settings { get; } = new();
        internal string? Current { get; private set; }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        // The setup only subscribes to these three; the stand-in never raises them.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

        /// <summary>
        /// The resource context is ignored here, so every filter applies to all kinds of request,
        /// unlike WebView2, which also matches on the context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filters.Add(uri);

        public void PostWebMessageAsJson(string webMessageAsJson) => Print("message " + webMessageAsJson);

        static void Print(string line)
        {
            lock (Output) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        }

        // A filter ending in "*" matches every address that begins with the part before it.
        bool Filtered(string uri) => filters.Any(f => f.EndsWith("*") ? uri.StartsWith(f.Substring(0, f.Length - 1), StringComparison.Ordinal) : uri == f);

        CoreWebView2WebResourceResponse? Request(string uri)
        {
            if (!Filtered(uri)) return null;
            var request = new CoreWebView2WebResourceRequestedEventArgs(uri);
            WebResourceRequested?.Invoke(this, request);
            return request.Response;
        }

        internal void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Print("navigate " + uri + " cancelled"); return; }
            Current = uri;
            pages.Remove(this); pages.Add(this);
            var response = Request(uri);
            Print("navigate " + uri + " " + (response is null ? "-" : response.StatusCode.ToString()));
            if (response?.Content is { } content)
            {
                string html;
                using (var text = new StreamReader(content)) html = text.ReadToEnd();
                // The page's own scripts and stylesheets, requested as a browser would after parsing it.
                foreach (Match link in Regex.Matches(html, @"<(?:script\b[^>]*\bsrc|link\b[^>]*\bhref)\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase))
                {
                    var address = new Uri(new Uri(uri), link.Groups[1].Value);
                    // Unlike a browser, this stub skips links to another scheme, host or port
                    // (GetLeftPart(Authority) compares all three), and it never runs the page's
                    // scripts.
                    if (address.GetLeftPart(UriPartial.Authority) != new Uri(uri).GetLeftPart(UriPartial.Authority)) continue;
                    var resource = Request(address.AbsoluteUri);
                    resource?.Content?.Dispose();
                    Print("resource " + address.AbsoluteUri + " " + (resource is null ? "-" : resource.StatusCode.ToString()));
                }
            }
            StartReader();
        }

        static void StartReader()
        {
            lock (Output)
            {
                if (reader is not null) return;
                // Lines are handed to the UI thread, which picks the page there, so a view that closes meanwhile is never used.
                var ui = SynchronizationContext.Current!;
                reader = new Thread(() =>
                {
                    string? line;
                    while ((line = Console.In.ReadLine()) is not null)
                    {
                        if (line.Trim().Length == 0) continue;
                        var json = line;
                        ui.Post(_ =>
                        {
                            var page = pages.LastOrDefault(p => p.view.IsHandleCreated);
                            page?.WebMessageReceived?.Invoke(page, new CoreWebView2WebMessageReceivedEventArgs(page.Current ?? "", json));
                        }, null);
                    }
                }) { IsBackground = true };
                reader.Start();
            }
        }
    }
}
