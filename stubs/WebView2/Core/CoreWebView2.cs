/*
 * Stand-in for the WebView2 runtime: the browser object behind the control. The browser does not
 * run on this machine, so nothing is rendered; the page's part is played on standard input and
 * output by StandInPage, which calls the internal members below on the window's UI thread.
 */

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny = 0, Allow = 1, DenyCors = 2 }

    public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }

    public enum CoreWebView2WebResourceContext
    {
        All = 0, Document = 1, Stylesheet = 2, Image = 3, Media = 4, Font = 5, Script = 6, XmlHttpRequest = 7,
        Fetch = 8, TextTrack = 9, EventSource = 10, Websocket = 11, Manifest = 12, SignedExchange = 13, Ping = 14,
        CspViolationReport = 15, Other = 16,
    }

    /// <summary>Settings are kept as set; the stand-in page does not consult them.</summary>
    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }

        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly Action<Action> post;
        private readonly Action changed;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> filters = new List<string>();

        /// <param name="post">Runs an action later on the window's UI thread.</param>
        /// <param name="changed">Called when Source or the last posted message changes.</param>
        internal CoreWebView2(Action<Action> post, Action changed)
        {
            this.post = post;
            this.changed = changed;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public string Source { get; private set; } = "about:blank";

        /// <summary>The last JSON given to PostWebMessageAsJson, shown by the control.</summary>
        internal string LastPosted { get; private set; }

#pragma warning disable CS0067 // The stand-in page never opens windows, downloads or asks permissions.
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
#pragma warning restore CS0067

        /// <summary>Navigates later on the UI thread, as the browser raises NavigationStarting after the call returns.</summary>
        public void Navigate(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _))
                throw new ArgumentException("The URI is not absolute.", nameof(uri));
            post(() => RunNavigation(uri));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            LastPosted = webMessageAsJson;
            StandInPage.Write("posted " + webMessageAsJson);
            changed();
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            folders[hostName] = folderPath;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
            filters.Add(uri);

        /// <summary>Acts on one line of the page's input: message, navigate or request.</summary>
        internal void HandleLine(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1);
            if (verb == "message")
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, rest));
            else if (verb == "navigate")
                RunNavigation(rest);
            else if (verb == "request")
                _ = RunRequestAsync(rest);
        }

        private void RunNavigation(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel)
            {
                StandInPage.Write($"navigate {uri} cancelled");
                return;
            }
            Source = uri;
            changed();
            StandInPage.Write($"navigate {uri} {(IsMissing(uri) ? "missing" : "loaded")}");
        }

        /// <summary>True when the uri is https on a mapped host and the mapped folder has no such file.</summary>
        private bool IsMissing(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed) || parsed.Scheme != Uri.UriSchemeHttps ||
                !folders.TryGetValue(parsed.Host, out string folder))
                return false;
            string relative = Uri.UnescapeDataString(parsed.AbsolutePath).TrimStart('/');
            return !File.Exists(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
        }

        private bool Matches(string uri) =>
            filters.Exists(filter => filter.EndsWith("*", StringComparison.Ordinal)
                ? uri.StartsWith(filter.Substring(0, filter.Length - 1), StringComparison.Ordinal)
                : uri == filter);

        /// <summary>
        /// Raises WebResourceRequested for a filtered uri, waits for a deferral without blocking the UI
        /// thread, then prints the response's status, length and SHA-256, or "network" when nothing answered.
        /// </summary>
        private async Task RunRequestAsync(string uri)
        {
            CoreWebView2WebResourceResponse response = null;
            if (Matches(uri))
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest { Uri = uri, Method = "GET" });
                WebResourceRequested?.Invoke(this, args);
                if (args.Deferral != null)
                    await args.Deferral.Completed;
                response = args.Response;
            }
            if (response == null)
            {
                StandInPage.Write("response network " + uri);
                return;
            }
            long length = 0;
            byte[] buffer = new byte[81920];
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (Stream content = response.Content ?? Stream.Null)
                {
                    int read;
                    while ((read = await content.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        length += read;
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    string hex = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    StandInPage.Write($"response {response.StatusCode} {length} {hex}");
                }
            }
            catch (Exception)
            {
                // A body that cannot be read fails the load, as a broken connection would.
                StandInPage.Write("response network " + uri);
            }
        }
    }
}
