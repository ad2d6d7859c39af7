/*
 * Stand-in for the WebView2 runtime: the page's side. The browser does not run on this machine,
 * so the page is played on standard input and output, one line each, acting on the newest live
 * control (created, initialised and not disposed):
 *   in  "message <json>", "navigate <uri>", "request <uri>"
 *   out "posted <json>", "navigate <uri> loaded|cancelled|missing",
 *       "response <status> <bytes> <sha256>" or "response network <uri>"
 */

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    using WebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

    internal static class StandInPage
    {
        private static readonly object gate = new object();
        private static readonly List<WebView2> live = new List<WebView2>();
        private static bool reading;

        /// <summary>Makes the control the newest target; the first one starts the input reader.</summary>
        internal static void Add(WebView2 control)
        {
            lock (gate)
            {
                live.Add(control);
                if (reading)
                    return;
                reading = true;
            }
            new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stand-in page" }.Start();
        }

        internal static void Remove(WebView2 control)
        {
            lock (gate)
                live.Remove(control);
        }

        /// <summary>Writes one line and flushes it at once, because tests read the output through a pipe.</summary>
        internal static void Write(string line)
        {
            lock (gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private static void ReadInput()
        {
            using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    WebView2 target;
                    lock (gate)
                        target = live.Count == 0 ? null : live[live.Count - 1];
                    target?.Receive(line);
                }
            }
        }
    }
}
