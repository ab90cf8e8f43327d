/*
 * Each test drives a real Lorvitor window. The Lorvitor helper queues arguments for Program.Main
 * on one shared STA thread, waits until the page served with the title "Mesa de teste" has loaded,
 * and closes the window in Dispose. Server answers HTTP on loopback port 4387, and OfficialSite
 * routes official https requests there, so both start pages come from it. Private fields and
 * WebView2 events are reached through reflection, and each step is marshalled onto the UI thread
 * with On or BeginInvoke. Main returns only when its window closes, so a window left open holds up
 * every later start.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Each test starts its own Lorvitor window through Program.Main, on the official start page.
public sealed class WindowTests : IDisposable {
    /// <summary>
    /// The constructor blocks until the window exists and the served start page's title has loaded,
    /// so every test begins on a loaded page.
    /// </summary>
    readonly Lorvitor app = new Lorvitor();

    public void Dispose() {
        app.Dispose();
    }

    [Fact]
    public void StartExtractsTheRuntimeAndLoadsTheStartPage() {
        string runtime = Path.Combine(Lorvitor.Data, "Lorvitor", "runtime-0.31.0-4314");
        foreach (string name in new[] { "WebView2Loader.dll", "LICENSE-WebView2.txt", "NOTICE-WebView2.txt" }) {
            Assert.True(File.Exists(Path.Combine(runtime, name)), name);
        }
        // The two Location checks show that the WebView2 assemblies were loaded from the extracted
        // runtime folder.
        Assert.Equal(Path.Combine(runtime, "Microsoft.Web.WebView2.Core.dll"), typeof(CoreWebView2).Assembly.Location);
        Assert.Equal(Path.Combine(runtime, "Microsoft.Web.WebView2.WinForms.dll"), typeof(WebView2).Assembly.Location);
        Assert.True(Directory.Exists(Path.Combine(Lorvitor.Data, "Lorvitor", "profile")));
        // Controls are read through On because WinForms controls must be touched on the thread
        // that owns them.
        Assert.Equal("Lorvitor RPG · Beta", app.On(() => app.Window.Text));
        Assert.Equal("Lorvitor", app.On(() => app.Window.MainMenuStrip.Items[0].Text));
        Assert.Equal("https://lorvitor-rpg.example", app.On(() => app.Core.Source));
    }

    [Fact]
    public void StartPageThatFailsShowsOfflineAndCtrlRLoadsItAgain() {
        // With the listener stopped, the reload's GET fails and NavigationCompleted reports
        // IsSuccess false. The finally restarts the server even when an assert fails, because
        // every test shares this one server.
        Lorvitor.Server.Stop();
        try {
            app.PressCtrlR();
            // PageInFront compares child indexes, and a lower index is in front, so this waits for
            // the status label to cover the browser.
            Lorvitor.Until(() => !app.PageInFront());
            Assert.StartsWith("Lorvitor está offline", app.On(() => app.Status.Text));
        } finally {
            Lorvitor.Server.Start();
        }
        app.PressCtrlR();
        Lorvitor.Until(() => app.PageInFront());
    }

    [Fact]
    public void NewWindowRequestsGoOnlyAsHttpsToTheDesktopBrowser() {
        // Both requests must be marked Handled, but Opened expects exactly one recorded line, the
        // https address, so the http one never reaches the desktop's browser.
        foreach (string address in new[] { "http://example.test/", "https://lorvitor-rpg.example/ajuda" }) {
            // New reaches the internal constructor of the event args through reflection.
            var e = Lorvitor.New<CoreWebView2NewWindowRequestedEventArgs>(address);
            app.On(() => app.Raise("NewWindowRequested", e));
            Assert.True(e.Handled);
        }
        app.Opened("https://lorvitor-rpg.example/ajuda");
    }

    [Fact]
    public void CameraAndMicrophoneAreAskedOnlyOnTheOfficialPage() {
        // These cases expect Deny for an unknown kind, an official host on another port, and a No
        // answer. A null answer means no dialog, so the handler must finish within Request's 5
        // second wait.
        Assert.Equal(CoreWebView2PermissionState.Deny, app.Request(CoreWebView2PermissionKind.UnknownPermission, Lorvitor.Official, null));
        Assert.Equal(CoreWebView2PermissionState.Deny, app.Request(CoreWebView2PermissionKind.Camera, "https://lorvitor-rpg.example:8443/", null));
        Assert.Equal(CoreWebView2PermissionState.Allow, app.Request(CoreWebView2PermissionKind.Camera, Lorvitor.Official, () => Lorvitor.Answer(DialogResult.Yes)));
        Assert.Equal(CoreWebView2PermissionState.Deny, app.Request(CoreWebView2PermissionKind.Microphone, Lorvitor.Official, () => Lorvitor.Answer(DialogResult.No)));
        // Yes is given only after a navigation to the same official page while the question is
        // open, and Deny is still expected, so a navigation during the question voids the answer.
        Assert.Equal(CoreWebView2PermissionState.Deny, app.Request(CoreWebView2PermissionKind.Camera, Lorvitor.Official, () => {
            Lorvitor.Until(() => Lorvitor.Box() != null);
            app.Navigate(Lorvitor.Official);
            Lorvitor.Answer(DialogResult.Yes);
        }));
        // On about:blank the current page isn't official, so the camera is denied with no dialog,
        // even though the request names the official address.
        app.Navigate("about:blank");
        Assert.Equal(CoreWebView2PermissionState.Deny, app.Request(CoreWebView2PermissionKind.Camera, Lorvitor.Official, null));
    }

    [Fact]
    public void HiddenWindowLeavesTheOfficialPageAndShownAgainLoadsItBack() {
        // The lambda returns 0 only because On needs a result type.
        app.On(() => { app.Window.Hide(); return 0; });
        Lorvitor.Until(() => app.On(() => app.Core.Source) == "about:blank");
        app.On(() => { app.Window.Show(); return 0; });
        Lorvitor.Until(() => app.On(() => app.Core.Source) == "https://lorvitor-rpg.example");
    }

    [Fact]
    public void UpdateCheckComparesTheServedVersion() {
        // A served nativeVersion equal to the client's own version counts as up to date.
        Lorvitor.Server.Manifest = "{\"downloads\":{\"windows\":{\"nativeVersion\":\"0.32.0-beta.22\"}}}";
        Assert.StartsWith("O cliente Windows está atualizado.", app.Click("Verificar atualizações", DialogResult.OK));
        // Each of these must fail: the valid manifest padded past 64 KiB, a manifest without
        // windows, a 41-digit version, and null, which Server sends as a 500 with an empty body.
        foreach (string failing in new[] { Lorvitor.Server.Manifest + new string(' ', 65536), "{\"downloads\":{}}", "{\"downloads\":{\"windows\":{\"nativeVersion\":\"" + new string('1', 41) + "\"}}}", null }) {
            Lorvitor.Server.Manifest = failing;
            Assert.StartsWith("Não foi possível conferir as atualizações agora.", app.Click("Verificar atualizações", DialogResult.OK));
        }
        Lorvitor.Server.Manifest = "{\"downloads\":{\"windows\":{\"nativeVersion\":\"0.33.0\"}}}";
        // A newer version offers the downloads page, and the Yes reply opens it in the desktop's
        // browser.
        Assert.StartsWith("Há uma versão disponível: 0.33.0.", app.Click("Verificar atualizações", DialogResult.Yes));
        app.Opened("https://lorvitor-rpg.example/oficial#downloads");
    }

    [Fact]
    public void SiteAndDownloadsOpensTheDownloadsPage() {
        app.On(() => { app.Item("Site e downloads").PerformClick(); return 0; });
        app.Opened("https://lorvitor-rpg.example/oficial#downloads");
    }

    [Fact]
    public void AboutShowsTheClientVersion() {
        Assert.Contains("Cliente Windows 0.32.0-beta.22", app.Click("Sobre o Lorvitor", DialogResult.OK));
    }
}

// Each test starts Lorvitor with --local, whose start page the test serves.
public sealed class LocalStartTests : IDisposable {
    /// <summary>
    /// --local changes Program.StartUrl for the rest of the process, and Dispose restores it.
    /// </summary>
    readonly Lorvitor app = new Lorvitor("--local");

    public void Dispose() {
        app.Dispose();
    }

    [Fact]
    public void LocalStartsOnThisMachinesServer() {
        Assert.Equal("http://127.0.0.1:4387", app.On(() => app.Core.Source));
    }

    [Fact]
    public void NavigationGuardLetsOnlyHttpsTheStartOriginAndAboutPagesThrough() {
        // Refused here are plain http elsewhere, another loopback port, a file URI and text that
        // is no address. Each leaves Source at the start page, because the guard cancels
        // NavigationStarting before Navigate sets Source.
        foreach (string refused in new[] { "http://example.test/", "http://127.0.0.1:4388/", "file:///etc/passwd", "nao e endereco" }) {
            Assert.Equal("http://127.0.0.1:4387", app.Navigate(refused));
        }
        // Allowed are an https address, an about page and another path on the start origin.
        foreach (string allowed in new[] { Lorvitor.Official, "about:blank", "http://127.0.0.1:4387/outra" }) {
            Assert.Equal(allowed, app.Navigate(allowed));
        }
    }
}

public sealed class RuntimeFileTests {
    [Fact]
    public void ModifiedRuntimeFileStopsTheStartNamingTheHomeAddress() {
        // A separate data folder keeps the shared extraction intact. The loader file written
        // beforehand with one byte must be reported as modified.
        string data = Lorvitor.Data + "-modified";
        Directory.CreateDirectory(Path.Combine(data, "Lorvitor", "runtime-0.31.0-4314"));
        File.WriteAllText(Path.Combine(data, "Lorvitor", "runtime-0.31.0-4314", "WebView2Loader.dll"), "x");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        string text;
        try {
            // Main runs on the shared UI thread, and Answer waits for its message box, closes it
            // with OK and returns its text.
            Lorvitor.Starts.Add(new string[0]);
            text = Lorvitor.Answer(DialogResult.OK);
        } finally {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Lorvitor.Data);
        }
        Assert.Contains("O componente local foi modificado: WebView2Loader.dll.", text);
        Assert.EndsWith("Você também pode abrir: https://lorvitor-rpg.example", text);
    }

    [Fact]
    public void MissingWebView2RuntimeShowsTheInstallMessageInFront() {
        // A folder without msedgewebview2.exe makes GetAvailableBrowserVersionString throw
        // WebView2RuntimeNotFoundException.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Lorvitor.Data);
        Lorvitor.Starts.Add(new string[0]);
        Lorvitor.Until(() => Application.OpenForms.Count > 0);
        Form window = Application.OpenForms[0];
        try {
            // The finally clears the variable and closes the window, so the shared UI thread can
            // take the next start.
            Lorvitor.Until(() => ((string)window.Invoke((Func<string>)(() => window.Controls[0].Text))).StartsWith("O Lorvitor precisa do Microsoft Edge WebView2 Runtime."));
        } finally {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            window.Invoke((Action)window.Close);
            Lorvitor.Until(() => Application.OpenForms.Count == 0);
        }
    }

    [Fact]
    public void SelfTestPassesAndFailsOnAModifiedRuntimeFile() {
        string data = Lorvitor.Data + "-self-test";
        // The tuple is exit code, stdout and stderr. The first run extracts into a fresh folder;
        // the appended byte then makes the second run fail with exit code 1.
        Assert.Equal((0, "LORVITOR_SELF_TEST_OK | WebView2=1.0.4314.35\n", ""), SelfTest(data));
        File.AppendAllText(Path.Combine(data, "Lorvitor", "runtime-0.31.0-4314", "WebView2Loader.dll"), "x");
        var failed = SelfTest(data);
        Assert.Equal(1, failed.Item1);
        Assert.StartsWith("LORVITOR_SELF_TEST_FAILED: O componente local foi modificado: WebView2Loader.dll.", failed.Item3);
    }

    // Runs the exe as a user does, in its own local app data folder.
    static (int, string, string) SelfTest(string data) {
        // A separate mono process gives the self-test its own environment and exit code.
        var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --self-test") {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        using (Process process = Process.Start(start)) {
            string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error);
        }
    }
}

// A Lorvitor window started through Program.Main, as a user starts it, in a temporary local app
// data folder, with the official site and --local's address served by the test. Members
// that name WebView2 types live here, outside the test classes, because xunit reads the test
// classes before Program has set up the loading of those assemblies.
sealed class Lorvitor : IDisposable {
    /// <summary>
    /// The process id keeps the data folders of separate test processes apart.
    /// </summary>
    internal static readonly string Data = Path.Combine(Path.GetTempPath(), "lorvitor-tests-" + Process.GetCurrentProcess().Id);
    internal const string Official = "https://lorvitor-rpg.example/mesa";
    static readonly string OpenedFile = Path.Combine(Data, "opened.txt");
    internal static readonly Server Server = new Server();
    /// <summary>
    /// Static initializers run in textual order, so this keeps the start address from before any
    /// --local start, and Dispose can restore it.
    /// </summary>
    static readonly string DefaultStart = Program.StartUrl;
    internal readonly Form Window;
    // Mono's WinForms posts async continuations to the first UI thread of the process, so every
    // start runs on this one thread.
    internal static readonly BlockingCollection<string[]> Starts = new BlockingCollection<string[]>();

    /// <summary>
    /// Runs once per process, after the initializers above have already started Server's listener.
    /// </summary>
    static Lorvitor() {
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        // A recording xdg-open first on PATH stands for the desktop's browser.
        string opener = Path.Combine(Data, "xdg-open");
        // The script appends each address it is handed as one line of opened.txt.
        File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> '" + OpenedFile + "'\n");
        Process.Start("chmod", "+x " + opener).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", Data + ":" + Environment.GetEnvironmentVariable("PATH"));
        // WebRequest.Create for official https addresses now goes through OfficialSite, so no
        // network is used.
        WebRequest.RegisterPrefix("https://lorvitor-rpg.example/", new OfficialSite());
        // GetConsumingEnumerable blocks until a start is queued and takes the next one only after
        // Main returns. WinForms needs the STA apartment.
        var ui = new Thread(() => { foreach (string[] args in Starts.GetConsumingEnumerable()) Program.Main(args); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    internal Lorvitor(params string[] args) {
        // This drops addresses recorded by an earlier test, so Opened sees only this test's.
        File.Delete(OpenedFile);
        Starts.Add(args);
        Until(() => Application.OpenForms.Count > 0);
        Window = Application.OpenForms[0];
        try {
            // The null-conditionals cover the time before the browser field and its CoreWebView2
            // exist.
            Until(() => On(() => Browser?.CoreWebView2?.DocumentTitle) == "Mesa de teste");
        } catch (Exception) {
            // xunit disposes no test class whose constructor failed, and the window would hold up
            // the next start.
            Dispose();
            throw;
        }
    }

    public void Dispose() {
        // A message box that a failed test left open would hold up the next start.
        Form box = Box();
        // Cancel closes the modal box so that Close can proceed.
        if (box != null) On(() => box.DialogResult = DialogResult.Cancel);
        On(() => { Window.Close(); return 0; });
        // When no form is open, Main has returned and the UI thread is free for the next start.
        Until(() => Application.OpenForms.Count == 0);
        // --local sets the start page for the rest of the process, as for the rest of a run.
        Program.StartUrl = DefaultStart;
    }

    internal WebView2 Browser => (WebView2)Field("browser");
    internal CoreWebView2 Core => Browser.CoreWebView2;
    internal Label Status => (Label)Field("status");

    object Field(string name) {
        return Window.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
    }

    internal bool PageInFront() {
        // The type pattern is false while the browser field is still null.
        return On(() => Field("browser") is Control page && Window.Controls.GetChildIndex(page) < Window.Controls.GetChildIndex(Status));
    }

    internal T On<T>(Func<T> action) {
        // Invoke runs the function on the window's thread and waits for its result.
        return (T)Window.Invoke(action);
    }

    internal string Navigate(string address) {
        // Navigate sets Source before its first await, so the value read here already shows
        // whether the guard cancelled.
        return On(() => { Core.Navigate(address); return Core.Source; });
    }

    // A real key press: Mono's SendKeys finds no active window without a window manager.
    internal void PressCtrlR() {
        // The key goes to the focused window, and EnsureCoreWebView2Async gives the browser focus.
        Process.Start("xdotool", "key ctrl+r").WaitForExit();
    }

    // The browser raises these for page script; the test raises them the same way, on the UI thread.
    internal int Raise(string name, EventArgs e) {
        ((Delegate)typeof(CoreWebView2).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Core)).DynamicInvoke(Core, e);
        return 0;
    }

    internal static T New<T>(params object[] arguments) {
        // The NonPublic binding reaches the internal constructors of the event args.
        return (T)Activator.CreateInstance(typeof(T), BindingFlags.NonPublic | BindingFlags.Instance, null, arguments, null);
    }

    // Raises a permission request; answer handles the dialog, and without one the handler must
    // return at once.
    internal CoreWebView2PermissionState Request(CoreWebView2PermissionKind kind, string uri, Action answer) {
        var e = New<CoreWebView2PermissionRequestedEventArgs>(uri, kind);
        // BeginInvoke leaves this thread free to answer a dialog the handler may open, where
        // Invoke would wait behind the modal box.
        IAsyncResult raised = Window.BeginInvoke((Func<int>)(() => Raise("PermissionRequested", e)));
        answer?.Invoke();
        Assert.True(raised.AsyncWaitHandle.WaitOne(5000));
        // The permission choice must never be stored in the profile.
        Assert.False(e.SavesInProfile);
        return e.State;
    }

    internal ToolStripItem Item(string text) {
        // The item is found by its visible text in the first menu, and First throws when none
        // matches.
        return ((ToolStripMenuItem)Window.MainMenuStrip.Items[0]).DropDownItems.Cast<ToolStripItem>().First(item => item.Text == text);
    }

    internal string Click(string item, DialogResult reply) {
        // The click opens a modal box, so it is posted, and Answer reaches the box from this
        // thread.
        Window.BeginInvoke((Action)(() => Item(item).PerformClick()));
        return Answer(reply);
    }

    internal static Form Box() {
        return Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
    }

    // Waits for the open message box, answers it and gives its text.
    internal static string Answer(DialogResult reply) {
        Form box = null;
        Until(() => (box = Box()) != null);
        return (string)box.Invoke((Func<string>)(() => {
            // The text is read from a private field of Mono's message box form, and setting
            // DialogResult closes the box.
            string text = (string)typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic).GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.DialogResult = reply;
            return text;
        }));
    }

    // Waits for the desktop's browser to be handed exactly this address.
    internal void Opened(string address) {
        Until(() => File.Exists(OpenedFile));
        // The pause lets xdg-open finish writing and lets a second, unwanted line appear before
        // the exact comparison.
        Thread.Sleep(300);
        Assert.Equal(address + "\n", File.ReadAllText(OpenedFile));
    }

    internal static void Until(Func<bool> condition) {
        // Polls at most 200 times at 50 ms, about 10 seconds, and then checks once more, so a late
        // success still passes.
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }
}

// Sends requests for the official site to the test's server.
sealed class OfficialSite : IWebRequestCreate {
    public WebRequest Create(Uri uri) {
        return WebRequest.Create("http://127.0.0.1:4387" + uri.PathAndQuery);
    }
}

// Serves the start page and the update manifest at --local's address, one request a connection.
sealed class Server {
    TcpListener listener;
    internal string Manifest;

    internal Server() {
        Start();
    }

    internal void Start() {
        listener = new TcpListener(IPAddress.Loopback, 4387);
        // ReuseAddress lets Start bind port 4387 again right after Stop.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        // Each accept thread keeps its own listener: after Stop its accept throws and the thread
        // ends, and a restart gets a new thread.
        TcpListener current = listener;
        new Thread(() => {
            while (true) {
                TcpClient client;
                try { client = current.AcceptTcpClient(); } catch (Exception) { return; }
                using (client)
                using (var reader = new StreamReader(client.GetStream())) {
                    // Splitting the request line "GET /path HTTP/1.1" on spaces gives the path at
                    // index 1. The loop then skips the headers up to the blank line.
                    string path = reader.ReadLine().Split(' ')[1];
                    while (reader.ReadLine() != "") { }
                    string body = path == "/downloads/manifest.json" ? Manifest : "<html><head><title>Mesa de teste</title></head></html>";
                    // Content-Length counts UTF-8 bytes, and a null body counts as empty.
                    byte[] bytes = Encoding.UTF8.GetBytes((body == null ? "HTTP/1.1 500 Erro" : "HTTP/1.1 200 OK") + "\r\nConnection: close\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body ?? "") + "\r\n\r\n" + body);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
        }) { IsBackground = true }.Start();
    }

    internal void Stop() {
        listener.Stop();
    }
}
