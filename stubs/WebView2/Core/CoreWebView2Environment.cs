/*
 * Stand-in for the WebView2 runtime: the environment, its options and the missing-runtime
 * exception. The browser does not run on this machine, so nothing here starts a browser process;
 * the signatures are those of the Microsoft.Web.WebView2 package 1.0.3719.77.
 */

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Thrown when no WebView2 runtime is installed (the stand-in never throws it).</summary>
    [Serializable]
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() { }
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
        public WebView2RuntimeNotFoundException(Exception inner) : base(null, inner) { }
        public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Only here because the options constructor takes a list of these.</summary>
    public class CoreWebView2CustomSchemeRegistration
    {
        public CoreWebView2CustomSchemeRegistration(string schemeName) { SchemeName = schemeName; }

        public string SchemeName { get; }
    }

    /// <summary>Options for the environment; the stand-in keeps them and does nothing with them.</summary>
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
        }
    }

    public class CoreWebView2Environment
    {
        /// <summary>The version the stand-in reports in place of the browser's.</summary>
        internal const string StandInVersion = "stand-in 1.0";

        internal CoreWebView2Environment() { }

        /// <summary>Creates the user data folder when one is given, as the real environment does.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
                Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder) => StandInVersion;

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null,
            CoreWebView2EnvironmentOptions environmentOptions = null) => StandInVersion;

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
            string ReasonPhrase, string Headers) =>
            new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase };
    }
}
