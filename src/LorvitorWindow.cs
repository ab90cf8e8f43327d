/*
 * Hosts the Lorvitor web interface in a WebView2 window, with a menu for update checks and the
 * download site. InitializeAsync runs once the form is shown: it builds the browser on a
 * persistent profile, then wires handlers that deny media permissions by default, send new windows
 * to the system browser and filter navigations. Every NavigationStarting bumps documentGeneration,
 * and code that waits on a dialog or a script compares against it to notice that the page changed
 * meanwhile. When the window is hidden or minimized, the page is asked to stop the camera and is
 * blanked if that is not confirmed; the address is reloaded once the window returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class LorvitorWindow : Form {
    private WebView2 browser;
    private Label status;
    /// <summary>
    /// Start address; its scheme, host and port also form the one non-HTTPS target that
    /// NavigationStarting lets through.
    /// </summary>
    private readonly Uri origin;
    /// <summary>
    /// Incremented at the start of every navigation, so a value captured before an await no longer
    /// matches once the page has moved on.
    /// </summary>
    private int documentGeneration;
    /// <summary>
    /// Set while StopCameraWhenHidden runs, so overlapping Resize and VisibleChanged events do not
    /// start a second stop attempt.
    /// </summary>
    private bool stoppingCamera;
    /// <summary>
    /// Address that was blanked because the camera stop could not be confirmed; null when nothing
    /// awaits restoring.
    /// </summary>
    private string cameraSafetyRestoreUrl;

    private bool IsOfficialOrigin(string value) {
        Uri result;
        Uri expected = new Uri(Program.Home);
        return Uri.TryCreate(value, UriKind.Absolute, out result)
            && result.Scheme == Uri.UriSchemeHttps
            && result.Host == expected.Host
            && result.Port == 443
            && string.IsNullOrEmpty(result.UserInfo);
    }

    /// <summary>
    /// Both the requesting address and the page currently loaded must pass the origin check, and
    /// the window must be on screen.
    /// </summary>
    private bool CanGrantMedia(string requested) {
        return Visible
            && !IsDisposed
            && WindowState != FormWindowState.Minimized
            && browser != null
            && browser.CoreWebView2 != null
            && IsOfficialOrigin(requested)
            && IsOfficialOrigin(browser.CoreWebView2.Source);
    }

    private async Task StopCameraWhenHidden() {
        if (stoppingCamera || IsDisposed || browser == null || browser.CoreWebView2 == null || (Visible && WindowState != FormWindowState.Minimized) || !IsOfficialOrigin(browser.CoreWebView2.Source)) return;
        stoppingCamera = true;
        // Snapshot of the page state, so the fallback below never blanks a page that started
        // loading while the script was pending.
        int generation = documentGeneration;
        string currentUrl = browser.CoreWebView2.Source;
        try {
            try {
                // Races the page's own bridge against a one-second timer. The script stops the
                // camera and reports true only if the bridge's snapshot then shows it disabled and
                // not busy; a missing bridge or any script error yields false.
                Task stopped = await Task.WhenAny(
                    browser.CoreWebView2.ExecuteScriptAsync("(function(){try{var b=window.LorvitorBridge;if(!b||!b.stopCamera||!b.cameraSnapshot)return false;b.stopCamera();var s=b.cameraSnapshot();return s.enabled===false&&s.busy===false;}catch(e){return false;}})()"),
                    Task.Delay(1000)
                );
                // ExecuteScriptAsync returns its result as JSON, so a boolean true arrives as the
                // string "true". If the timer won, stopped is not a Task<string> and confirmed
                // stays false; awaiting the winner does not wait, since it has already completed.
                bool confirmed = stopped is Task<string> && await (Task<string>)stopped == "true";
                if (!confirmed && !IsDisposed && generation == documentGeneration) {
                    // Unconfirmed stop: the page is remembered and replaced by about:blank, which
                    // NavigationStarting lets through.
                    cameraSafetyRestoreUrl = currentUrl;
                    browser.CoreWebView2.Navigate("about:blank");
                    // If the window came back on screen during the wait, no visibility event will
                    // fire again, so the restore is queued here instead.
                    if (Visible && WindowState != FormWindowState.Minimized) BeginInvoke((Action)(async () => { await UpdateCameraVisibility(); }));
                }
            } catch {
                // Same fallback when the script call itself throws.
                if (!IsDisposed && generation == documentGeneration && browser.CoreWebView2 != null) {
                    cameraSafetyRestoreUrl = currentUrl;
                    browser.CoreWebView2.Navigate("about:blank");
                    if (Visible && WindowState != FormWindowState.Minimized) BeginInvoke((Action)(async () => { await UpdateCameraVisibility(); }));
                }
            }
        } finally {
            // Cleared in every outcome so a later hide can try again.
            stoppingCamera = false;
        }
    }

    private async Task UpdateCameraVisibility() {
        if (!Visible || WindowState == FormWindowState.Minimized) {
            await StopCameraWhenHidden();
            return;
        }
        // The field is cleared before navigating, so the restore happens at most once, and the
        // saved address is checked against the official origin again before loading.
        if (cameraSafetyRestoreUrl != null && browser != null && browser.CoreWebView2 != null) {
            string restore = cameraSafetyRestoreUrl;
            cameraSafetyRestoreUrl = null;
            if (IsOfficialOrigin(restore)) browser.CoreWebView2.Navigate(restore);
        }
    }

    internal LorvitorWindow() {
        origin = new Uri(Program.StartUrl);
        Text = "Lorvitor RPG · Beta";
        ClientSize = new Size(1360, 860);
        MinimumSize = new Size(800, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 21, 24);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // The label fills the window until the browser is placed in front of it, and it is reused
        // later for the offline and error messages.
        status = new Label {
            Dock = DockStyle.Fill,
            Text = "LORVITOR\n\nPreparando sua mesa…",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(200, 181, 142),
            Font = new Font("Segoe UI", 18F)
        };
        Controls.Add(status);

        var menu = new MenuStrip { BackColor = BackColor, ForeColor = Color.FromArgb(220, 229, 230), GripStyle = ToolStripGripStyle.Hidden };
        var app = new ToolStripMenuItem("Lorvitor");
        app.DropDownItems.Add("Verificar atualizações", null, async delegate { await CheckUpdates(); });
        app.DropDownItems.Add("Site e downloads", null, delegate { OpenDownloads(); });
        app.DropDownItems.Add("Sobre o Lorvitor", null, delegate {
            MessageBox.Show(this, "Lorvitor RPG\nCliente Windows " + Program.ClientVersion + "\n\nA interface é atualizada online.\nSeu perfil permanece neste computador.", "Lorvitor RPG", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
        menu.Items.Add(app);
        Controls.Add(menu);
        MainMenuStrip = menu;

        // Browser setup waits until the form is shown; resizing and visibility changes drive the
        // camera stop and restore.
        Shown += async delegate { await InitializeAsync(); };
        Resize += async delegate { await UpdateCameraVisibility(); };
        VisibleChanged += async delegate { await UpdateCameraVisibility(); };
        FormClosed += delegate { if (browser != null) browser.Dispose(); };
    }

    private async Task InitializeAsync() {
        try {
            // Called first so that a missing runtime raises WebView2RuntimeNotFoundException
            // before any control is created, which lands in the first catch below.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            browser = new WebView2();
            browser.Dock = DockStyle.Fill;
            browser.DefaultBackgroundColor = Color.FromArgb(16, 21, 24);
            Controls.Add(browser);
            // The browser goes in front of the status label, then the menu is raised again so it
            // stays above the browser.
            browser.BringToFront();
            MainMenuStrip.BringToFront();

            // The profile lives under local app data, for example %LOCALAPPDATA%\Lorvitor\profile, and is
            // shared across runs.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvitor", "profile");
            var environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await browser.EnsureCoreWebView2Async(environment);
            browser.CoreWebView2.Settings.AreDevToolsEnabled = true;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.UserAgent += " LorvitorWindows/" + Program.ClientVersion;
            browser.CoreWebView2.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) {
                // Every request starts out denied and is never saved to the profile, so each
                // camera or microphone use asks again and every other permission kind stays
                // denied.
                e.SavesInProfile = false;
                e.State = CoreWebView2PermissionState.Deny;
                bool camera = e.PermissionKind == CoreWebView2PermissionKind.Camera;
                bool mic = e.PermissionKind == CoreWebView2PermissionKind.Microphone;
                if (!camera && !mic || !CanGrantMedia(e.Uri)) return;
                // The dialog below blocks while the page can keep navigating or the window can be
                // hidden, so the generation and CanGrantMedia are checked again after it returns
                // and before allowing.
                int generation = documentGeneration;
                string name = camera ? "Câmera do Lorvitor" : "Microfone do Lorvitor";
                string question = camera
                    ? "Permitir que o Lorvitor use sua webcam nesta mesa?\n\nSua imagem será compartilhada com os participantes da chamada. A câmera para ao minimizar ou ocultar esta janela; retornar não a religa."
                    : "Permitir que o Lorvitor use seu microfone nesta sala?\n\nO áudio será compartilhado com os participantes do canal de voz.";
                DialogResult result = MessageBox.Show(this, question, name, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes && generation == documentGeneration && CanGrantMedia(e.Uri)) e.State = CoreWebView2PermissionState.Allow;
            };
            browser.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                // Marking the request handled stops the WebView from opening its own popup; only
                // https links reach the system browser and anything else is dropped.
                e.Handled = true;
                Uri external;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out external) && external.Scheme == Uri.UriSchemeHttps) {
                    OpenInBrowser(external.AbsoluteUri);
                }
            };
            browser.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                // Counted before any filtering, so cancelled navigations also invalidate captured
                // generations.
                documentGeneration++;
                Uri requested;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out requested)) { e.Cancel = true; return; }
                if (requested.Scheme == "about") return;
                // Any https address is allowed; a non-https one is allowed only if its scheme,
                // host and port all match the start address.
                if (requested.Scheme != Uri.UriSchemeHttps && !(requested.Scheme == origin.Scheme && requested.Host == origin.Host && requested.Port == origin.Port)) {
                    e.Cancel = true;
                }
            };
            browser.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                // A failed load puts the status label over the browser with the offline message; a
                // successful one brings the browser back to the front.
                if (!e.IsSuccess) {
                    status.Text = "Lorvitor está offline\n\nVerifique sua conexão e pressione Ctrl+R para tentar novamente.";
                    status.BringToFront();
                } else {
                    browser.BringToFront();
                }
                // Covers a navigation that completes while the window is hidden, since no
                // visibility event follows it; the task is not awaited here.
                if (!Visible || WindowState == FormWindowState.Minimized) _ = StopCameraWhenHidden();
            };
            browser.CoreWebView2.Navigate(Program.StartUrl);
        } catch (WebView2RuntimeNotFoundException) {
            status.Text = "O Lorvitor precisa do Microsoft Edge WebView2 Runtime.\n\nInstale pelo site da Microsoft e abra novamente.\n\nhttps://developer.microsoft.com/microsoft-edge/webview2/";
        } catch (Exception ex) {
            status.Text = "Não foi possível carregar o Lorvitor.\n\n" + ex.Message + "\n\nAcesse também: " + Program.Home;
        }
    }

    private void OpenDownloads() {
        OpenInBrowser("https://lorvitor-rpg.example/oficial#downloads");
    }

    // Mono's shell execute on Linux gives up before it reaches xdg-open, so there the address goes
    // to xdg-open itself, quoted so that Mono's argument parsing keeps it whole.
    private static void OpenInBrowser(string address) {
        if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", "\"" + address + "\"");
        else Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
    }

    private async Task CheckUpdates() {
        try {
            byte[] data;
            using (WebClient client = new WebClient()) {
                client.Headers[HttpRequestHeader.UserAgent] = "LorvitorWindows/" + Program.ClientVersion;
                data = await client.DownloadDataTaskAsync("https://lorvitor-rpg.example/downloads/manifest.json");
            }
            // The whole body is downloaded before this size check; anything over 64 KiB is treated
            // as invalid.
            if (data.Length > 65536) throw new InvalidDataException();
            DownloadManifest manifest;
            using (MemoryStream stream = new MemoryStream(data)) {
                manifest = (DownloadManifest)new DataContractJsonSerializer(typeof(DownloadManifest)).ReadObject(stream);
            }
            // A missing level anywhere along Downloads.Windows yields null, which the next check
            // rejects together with an empty or over-long version.
            string version = manifest != null && manifest.Downloads != null && manifest.Downloads.Windows != null ? manifest.Downloads.Windows.NativeVersion : null;
            if (string.IsNullOrEmpty(version) || version.Length > 40) throw new InvalidDataException();
            // Plain string equality: any differing value, older or newer, offers the download
            // page; for example, "1.2" against "1.2.0" counts as a new version.
            if (version == Program.ClientVersion) {
                MessageBox.Show(this, "O cliente Windows está atualizado.\nVersão " + version + "\n\nA interface recebe as atualizações online.", "Lorvitor RPG", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else if (MessageBox.Show(this, "Há uma versão disponível: " + version + ".\n\nAbrir a página oficial para baixar a atualização?", "Atualização do Lorvitor", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                OpenDownloads();
            }
        } catch {
            // Network errors, unreadable JSON and the InvalidDataException checks above all end in
            // this same message.
            MessageBox.Show(this, "Não foi possível conferir as atualizações agora. Tente novamente quando estiver conectado.", "Lorvitor RPG", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
