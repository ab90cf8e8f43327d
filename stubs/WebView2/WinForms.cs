// Stand-in for Microsoft.Web.WebView2.WinForms, the WebView2 control, whose browser exists only
// on Windows. It shows the address and the title of the page as plain text.
using System;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

[assembly: AssemblyVersion("1.0.4314.35")]

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.NavigationCompleted += delegate { Invalidate(); };
                Focus();
            }
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e) {
            string page = CoreWebView2 == null ? "" : CoreWebView2.Source + "\n\n" + CoreWebView2.DocumentTitle;
            TextRenderer.DrawText(e.Graphics, page, Font, ClientRectangle, Color.Gainsboro, TextFormatFlags.WordBreak);
        }

        // Ctrl+R reloads the page, as in the browser; the offline message tells the user to press it.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData != (Keys.Control | Keys.R) || CoreWebView2 == null) return base.ProcessCmdKey(ref msg, keyData);
            CoreWebView2.Navigate(CoreWebView2.Source);
            return true;
        }
    }
}
