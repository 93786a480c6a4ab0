using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// Runs the real HostForm under Application.Run, as Main does, against the
/// tests' own HttpListener on CH_PORT, with XDG_DATA_HOME (Mono's
/// LocalApplicationData) in a temp folder.
public class HostTests : IDisposable
{
    private const string Port = "32177";
    private readonly string _data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private HttpListener? _server;
    private HostForm? _form;
    private Thread? _ui;

    static HostTests() { Environment.SetEnvironmentVariable("CH_PORT", Port); }

    public HostTests()
    {
        Directory.CreateDirectory(_data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
    }

    [Fact]
    public void ShowsTheAppOnceTheServerAnswers()
    {
        Serve(path => (200, "<h1>The app page</h1>"));
        Open();
        Until(() => Page().Contains("The app page"));
        Assert.Equal("CheckWrite", On(() => _form!.Text));
        var settings = On(() => Web().CoreWebView2.Settings);
        Assert.False(settings.IsPasswordAutosaveEnabled || settings.AreDefaultContextMenusEnabled || settings.AreDevToolsEnabled || settings.IsStatusBarEnabled);
        Assert.True(Directory.Exists(Path.Combine(_data, "CheckWrite", "webview")));
    }

    /// Answers every request with reply(path): a status and an HTML body.
    private void Serve(Func<string, (int status, string html)> reply)
    {
        var server = _server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        server.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var ctx = server.GetContext();
                    var (status, html) = reply(ctx.Request.Url.AbsolutePath);
                    ctx.Response.StatusCode = status;
                    var body = Encoding.UTF8.GetBytes(html);
                    ctx.Response.Close(body, false);
                }
            }
            catch (Exception) { } // the listener was stopped
        }) { IsBackground = true }.Start();
    }

    private void Open()
    {
        using var loaded = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            _form = new HostForm();
            _form.Load += (_, _) => loaded.Set();
            Application.Run(_form);
        });
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        Assert.True(loaded.Wait(20000));
    }

    private T On<T>(Func<T> read) => (T)_form!.Invoke(read);

    private WebView2 Web() => (WebView2)_form!.Controls[0];

    /// The text the window's browser control shows.
    private string Page() => On(() => Web().Controls.OfType<Label>().Single().Text);

    private static void Until(Func<bool> done)
    {
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < 200, "timed out");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        if (_ui!.IsAlive) _form!.Invoke(new Action(_form.Close));
        _ui.Join(10000);
        _server?.Close();
        Directory.Delete(_data, true);
    }
}
