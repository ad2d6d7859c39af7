/*
 * Stand-in for the WebView2 runtime: the event arguments, deferral and web resource request and
 * response the programs use. The browser does not run on this machine, so these are plain objects
 * filled in by the stand-in page (see StandInPage).
 */

using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs() { }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs() { }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs() { }

        public string Uri { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }

        /// <summary>The deferral handed out, if any; the page waits for it before reading Response.</summary>
        internal CoreWebView2Deferral Deferral { get; private set; }

        public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral();
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest() { }

        public string Uri { get; set; }
        public string Method { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }

        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
    }

    /// <summary>Completes a deferred event; Complete may be called from any thread.</summary>
    public class CoreWebView2Deferral : IDisposable
    {
        private readonly TaskCompletionSource<bool> completed =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal CoreWebView2Deferral() { }

        internal Task Completed => completed.Task;

        public void Complete() => completed.TrySetResult(true);

        public void Dispose() { }
    }
}
