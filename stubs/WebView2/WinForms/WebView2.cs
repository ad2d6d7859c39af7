/*
 * Stand-in for the WebView2 runtime: the Windows Forms control. The browser does not run on this
 * machine, so the control renders no HTML; it paints what the page was told (its source and the
 * last posted message) and raises the page's events on the window's UI thread.
 */

using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private WindowsFormsSynchronizationContext ui;

        public WebView2()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint, true);
        }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        [Browsable(false)]
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Creates the CoreWebView2 at once and makes this control the page's target. Call it on the
        /// UI thread, as with the real control.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (IsDisposed)
                throw new ObjectDisposedException(nameof(WebView2));
            if (CoreWebView2 == null)
            {
                ui = SynchronizationContext.Current as WindowsFormsSynchronizationContext;
                CoreWebView2 = new CoreWebView2(Post, () => Post(Invalidate));
                StandInPage.Add(this);
            }
            return Task.CompletedTask;
        }

        /// <summary>Called on the input thread with one line of the page's part.</summary>
        internal void Receive(string line) => Post(() => CoreWebView2.HandleLine(line));

        /// <summary>
        /// Runs the action later on the UI thread, through the thread's Windows Forms context (which
        /// survives handle re-creation) or else Control.BeginInvoke; nothing runs once disposed.
        /// </summary>
        private void Post(Action action)
        {
            void Run()
            {
                if (!IsDisposed)
                    action();
            }
            try
            {
                if (ui != null)
                    ui.Post(_ => Run(), null);
                else
                    BeginInvoke((Action)Run);
            }
            catch (InvalidOperationException)
            {
                // No window handle yet, or it is gone: the line has no page to act on.
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = "WebView2 (stand-in)\n" + CoreWebView2?.Source + "\n" + CoreWebView2?.LastPosted;
            using (var brush = new SolidBrush(BackColor.GetBrightness() < 0.5f ? Color.White : Color.Black))
                e.Graphics.DrawString(text, Font, brush, ClientRectangle);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                StandInPage.Remove(this);
            base.Dispose(disposing);
        }
    }
}
