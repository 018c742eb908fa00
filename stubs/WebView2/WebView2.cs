// Stand-in for Microsoft.Web.WebView2 (the Edge renderer), used only where the real package
// cannot run (builds off Windows). It holds just the members that WebView2ReportBrowser and
// MonthlyReportsView use. There is no WebView2 runtime here, so creating an environment throws
// WebView2RuntimeNotFoundException, as the real library does on a machine without the runtime.
using System.IO;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) =>
            throw new WebView2RuntimeNotFoundException("Couldn't find a compatible WebView2 Runtime installation.");
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { Cookies = 1, AllDomStorage = 2, CacheStorage = 4 }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2CookieManager
    {
        /// <summary>
        /// Does nothing in this stub, while the real cookie manager deletes every cookie of its
        /// profile.
        /// </summary>
        public void DeleteAllCookies() { }
    }

    public sealed class CoreWebView2Profile
    {
        /// <summary>
        /// Returns a finished task without clearing anything, unlike the real profile, which clears
        /// the chosen kinds of browsing data.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds) => Task.CompletedTask;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public string Uri { get; set; } = "";
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public sealed class CoreWebView2DownloadOperation
    {
        public event EventHandler<object> StateChanged;
        public CoreWebView2DownloadState State { get; set; }
        public string InterruptReason { get; set; } = "";
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public string ResultFilePath { get; set; } = "";
        public CoreWebView2DownloadOperation DownloadOperation { get; } = new();
    }

    public sealed class CoreWebView2HttpResponseHeaders
    {
        private readonly Dictionary<string, string> _h = new(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string name) => _h.ContainsKey(name);
        public string GetHeader(string name) => _h[name];
    }

    public sealed class CoreWebView2WebResourceResponseView
    {
        public CoreWebView2HttpResponseHeaders Headers { get; } = new();
        public Task<Stream> GetContentAsync() => Task.FromResult<Stream>(null);
    }

    public sealed class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceResponseView Response { get; } = new();
    }

    /// <summary>Never created here: no environment can be made without the runtime.</summary>
    public sealed class CoreWebView2
    {
        private CoreWebView2() { }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        /// <summary>
        /// Only records the address here: nothing loads and NavigationCompleted is never raised,
        /// unlike the real control.
        /// </summary>
        public void Navigate(string uri) => Source = uri;
        /// <summary>
        /// Always yields the JSON text null here, whereas the real method runs the script in the
        /// page and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>An empty control where the browser would be drawn.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) =>
            throw new WebView2RuntimeNotFoundException("Couldn't find a compatible WebView2 Runtime installation.");
    }
}
