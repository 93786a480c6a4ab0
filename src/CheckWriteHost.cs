using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// CheckWrite desktop host: a native window showing the static splash, then the
// local server's app in a WebView2 (Edge). WebView2's user data falls back to
// DISTINCT folder names per attempt: after a crash the old browser processes can
// keep holding its data folder, so a single fixed path could keep the window
// from opening.
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // One window at a time: a second launch hands focus to the running host
        // instead of opening a duplicate WebView2.
        using var mutex = new System.Threading.Mutex(true, "CheckWrite.HostWindow", out bool created);
        if (!created)
        {
            // The current process matches the name too but has no window yet, so only an
            // already-running host is restored.
            foreach (var p in Process.GetProcessesByName("CheckWriteHost"))
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                    SetForegroundWindow(p.MainWindowHandle);
                    break;
                }
            return;
        }
        Application.Run(new HostForm());
    }

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}

sealed class HostForm : Form
{
    private static readonly string LocalUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("CH_PORT") ?? "3212");
    private readonly WebView2 _web;
    private readonly HttpClient _http;
    private string? _pendingUrl;
    private string? _splashHtml;

    public HostForm()
    {
        // WebView2 docked to fill the window.
        _web = new WebView2 { Dock = DockStyle.Fill };
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };

        Text = "CheckWrite";
        var wa = Screen.PrimaryScreen.WorkingArea;
        // Clamped to 960..1200. A 1366-wide working area gives 1200, and a 1024-wide one gives 960
        // rather than 944.
        Width = Math.Min(1200, Math.Max(960, wa.Width - 80));
        Height = Math.Min(820, Math.Max(600, wa.Height - 80));
        MinimumSize = new Size(820, 540);
        StartPosition = FormStartPosition.CenterScreen;
        try { Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico")); } catch { }
        Controls.Add(_web);

        Load += async (_, _) => { await StartAsync(); };
        // Closing the window ends the message loop, including the Close() on the failure path.
        FormClosed += (_, _) => { Application.Exit(); };
    }

    /// Boot WebView2 (trying several user data folders), lock down its browser
    /// settings, load the splash page and then point the window at the server.
    private async Task StartAsync()
    {
        var baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CheckWrite");
        // The last folder name comes from the tick count, so it is fresh on each launch even if
        // both fixed folders stay locked.
        string[] userDataDirs = {
            Path.Combine(baseFolder, "webview"),
            Path.Combine(baseFolder, "webview-alt"),
            Path.Combine(baseFolder, "webview-" + Environment.TickCount.ToString("x")),
        };
        Exception? last = null;
        bool ok = false;
        foreach (var dir in userDataDirs)
        {
            for (int attempt = 0; attempt < 3 && !ok; attempt++)     // after a crash the old Chromium can hold
            {                                                        // the folder briefly — retry, then next dir
                try
                {
                    var env = await CoreWebView2Environment.CreateAsync(null, dir);
                    await _web.EnsureCoreWebView2Async(env);
                    ok = true;
                }
                catch (Exception e)
                {
                    last = e;
                    KillStaleWebViews(baseFolder);                   // release any orphan holding this dir
                }
                // The pause also runs after the third failure, before the next folder is tried.
                if (!ok) await Task.Delay(1200);
            }
            if (ok) break;
        }
        if (!ok)
        {
            MessageBox.Show("CheckWrite could not open its window.\n\n" + (last?.Message ?? "Unknown error"), "CheckWrite", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        _web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
        _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        // No browser devtools opening (Ctrl+Shift+I / F12).
        _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
        _web.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
        _web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

        var splash = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loading.html");
        // Without the file no splash is shown, and the window stays blank until the server
        // answers.
        if (File.Exists(splash)) _splashHtml = File.ReadAllText(splash);

        await GoToAppAsync();
    }

    /// After a hard crash a whole tree of WebView2 processes can be left behind.
    /// Kill any msedgewebview2 whose command line mentions CheckWrite.
    private static void KillStaleWebViews(string userData)
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedgewebview2.exe'");
            foreach (ManagementObject mo in s.Get())
            {
                var cmd = mo["CommandLine"] as string;
                // Processes whose command line cannot be read are skipped. The match ignores case.
                if (cmd == null || cmd.IndexOf("CheckWrite", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A process may already be gone or be refused; either way the rest of the list is
                // still handled.
                try { Process.GetProcessById(Convert.ToInt32(mo["ProcessId"])).Kill(); } catch { }
            }
        }
        catch { }
    }

    /// Did our app's server answer? Only a successful HTTP reply from its
    /// health endpoint counts.
    private async Task<bool> AnswersAsync()
    {
        try
        {
            // ResponseHeadersRead returns once the status line and headers arrive, without reading
            // the body.
            var msg = await _http.GetAsync(LocalUrl + "/api/health", HttpCompletionOption.ResponseHeadersRead);
            return msg.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// Splash first, then load the real app ONLY once its server is actually
    /// alive; while it is down the probe keeps waiting.
    private async Task GoToAppAsync()
    {
        if (_splashHtml is not null)
            _web.CoreWebView2.NavigateToString(_splashHtml);
        // There is no give-up point. Each round takes up to the 4-second client timeout plus 500
        // ms.
        while (!await AnswersAsync())
            await Task.Delay(500);
        // Set before Navigate so OnNavigationCompleted can tell this load from the splash.
        _pendingUrl = LocalUrl;
        _web.CoreWebView2.Navigate(LocalUrl);
    }

    /// A web destination outside the app's own address opens in the default browser;
    /// the app's own pages stay inside WebView2.
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled means no popup WebView2 window ever opens, and schemes other
        // than http and https are dropped.
        e.Handled = true;
        if (e.Uri == LocalUrl || e.Uri.StartsWith(LocalUrl + "/"))
            _web.CoreWebView2.Navigate(e.Uri);
        else if (e.Uri.StartsWith("http://") || e.Uri.StartsWith("https://"))
            try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess) _pendingUrl = null;
        // A cancelled navigation is not retried. _pendingUrl limits retries to a load of the app's
        // own address.
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && _pendingUrl == LocalUrl)
        {
            // A failed load of the app's own address is not final: give the
            // server a moment, then go back to the splash and the probe-driven wait.
            _pendingUrl = null;
            await Task.Delay(750);
            await GoToAppAsync();
        }
    }
}
