// Stand-in for Microsoft.Web.WebView2.Core, the managed side of Edge's WebView2 runtime, which
// exists only on Windows. It holds only the members that src/ calls: navigation is a real GET,
// and page script is never run.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

[assembly: AssemblyVersion("1.0.4314.35")]
[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]
[assembly: InternalsVisibleTo("Lorvitor.Tests")]

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment {
        // Reports this stand-in's own version, since no browser is installed to report one. As the
        // loader does, it looks first in the folder that WEBVIEW2_BROWSER_EXECUTABLE_FOLDER names,
        // and a folder there without the browser means no runtime.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, object options = null) {
            string folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (folder != null && !File.Exists(Path.Combine(folder, "msedgewebview2.exe"))) throw new WebView2RuntimeNotFoundException();
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux) WebView2Stub/1.0";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) { Uri = uri; PermissionKind = kind; }
        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2 {
        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        internal string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // Raised by page script, which this stand-in doesn't run; tests raise them as the browser would.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        // Called on the UI thread, so the await resumes there and NavigationCompleted is raised
        // on it, as the browser raises it.
        public async void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            DocumentTitle = "";
            bool success = true;
            if (!uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) {
                try {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.UserAgent = Settings.UserAgent;
                    using (var response = await request.GetResponseAsync())
                    using (var reader = new StreamReader(response.GetResponseStream())) {
                        Match title = Regex.Match(await reader.ReadToEndAsync(), "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        DocumentTitle = WebUtility.HtmlDecode(title.Groups[1].Value.Trim());
                    }
                } catch (Exception) {
                    // GetResponse throws for every answer outside 2xx and for a server that
                    // can't be reached.
                    success = false;
                }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        // No script runs here, so every script gives what a page gives for no result.
        public Task<string> ExecuteScriptAsync(string javaScript) {
            return Task.FromResult("null");
        }
    }
}
