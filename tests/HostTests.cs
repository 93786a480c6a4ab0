/*
 * Drives HostForm through its starting page, app load, new-window links and startup failures, each
 * test with its own temp data folder. Open queues Application.Run for a new form onto the shared
 * UI thread and waits for Load. The tests then read the stub browser's Label and ListBox through
 * Invoke, poll them with Until, and answer the form's requests with Serve's listener. Dispose
 * closes any form still running, waits for Application.Run to return, stops the listener and
 * deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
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
    /// <summary>
    /// The listener and the link URIs are built from this port, which the static constructor also
    /// puts in CH_PORT.
    /// </summary>
    private const string Port = "3217";
    private const string App = "<h1>The app page</h1>";
    /// Runs each window in turn on one STA thread: under Mono every
    /// WinForms await resumes on the first thread that made a control.
    private static readonly BlockingCollection<Action> Runs = new BlockingCollection<Action>();
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a new, empty folder.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set once Application.Run for this test's form has returned.
    /// </summary>
    private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();
    private HttpListener? _server;
    private HostForm? _form;

    static HostTests()
    {
        Environment.SetEnvironmentVariable("CH_PORT", Port);
        // Consumes Runs for the whole test run, so a window still open blocks the next test's Open
        // until it closes.
        var ui = new Thread(() =>
        {
            foreach (var run in Runs.GetConsumingEnumerable())
            {
                run();
                Application.DoEvents(); // takes the quit that Application.Exit leaves behind
            }
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    public HostTests()
    {
        Directory.CreateDirectory(_data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
    }

    [Fact]
    public void ShowsTheSplashUntilTheServerAnswersThenTheApp()
    {
        Open();
        Until(() => Page().Contains("CheckWrite is starting"));
        Assert.Equal("CheckWrite", On(() => _form!.Text));
        var settings = On(() => Web().CoreWebView2.Settings);
        // All four settings start true in the stub, so this passes only if the form turns each one
        // off.
        Assert.False(settings.IsPasswordAutosaveEnabled || settings.AreDefaultContextMenusEnabled || settings.AreDevToolsEnabled || settings.IsStatusBarEnabled);
        Assert.True(Directory.Exists(Path.Combine(_data, "CheckWrite", "webview")));
        Serve(path => (200, App));
        Until(() => Page().Contains("The app page"));
    }

    [Fact]
    public void AFailedLoadOfTheAppGoesBackToTheSplashAndLoadsAgain()
    {
        int loads = 0;
        // The first request for "/" gets 500, so Navigate completes with IsSuccess false; the app
        // page only shows if the form loads again, which makes loads 2.
        Serve(path => path == "/" && ++loads == 1 ? (500, "Server error") : (200, App));
        Open();
        Until(() => Page().Contains("The app page"));
        Assert.Equal(2, loads);
    }

    [Fact]
    public void NewWindowsForTheAppStayInTheWindowOthersDoNot()
    {
        // Appending "0/other" makes port 32170, which no listener here serves.
        string own = "http://127.0.0.1:" + Port + "/own", otherPort = "http://127.0.0.1:" + Port + "0/other";
        // The anchors are empty, so the 404 page for "/own" shows the text "/own" alone.
        Serve(path => (path == "/own" ? 404 : 200, (path == "/" ? App : path) + string.Concat(new[] { own, otherPort }.Select(uri => "<a target='_blank' href='" + uri + "'></a>"))));
        Open();
        Until(() => Page().Contains("The app page"));
        Activate(own);
        Until(() => Page() == "/own");
        // A failed page after the app loaded stays; another port does not load here.
        Activate(otherPort);
        // Checks for about a second that the page stays "/own".
        for (int i = 0; i < 10; i++, Thread.Sleep(100))
            Assert.Equal("/own", Page());
    }

    [Fact]
    public void ABrowserThatCannotStartEndsInAnErrorAndTheWindowCloses()
    {
        // A file where the CheckWrite folder belongs makes CreateDirectory in CreateAsync fail.
        File.WriteAllText(Path.Combine(_data, "CheckWrite"), "");
        Open();
        Form? message = null;
        // Waits up to 60 seconds for a form titled CheckWrite that is not the HostForm.
        Until(() => (message = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not HostForm && f.Text == "CheckWrite")) != null, 600);
        message!.Invoke(new Action(message.Close));
        Assert.True(_ended.Wait(10000));
    }

    [Fact]
    public void AnUnusableUserDataFolderFallsBackToTheNext()
    {
        Directory.CreateDirectory(Path.Combine(_data, "CheckWrite"));
        File.WriteAllText(Path.Combine(_data, "CheckWrite", "webview"), "");
        Serve(path => (200, App));
        Open();
        Until(() => Page().Contains("The app page"));
        Assert.True(Directory.Exists(Path.Combine(_data, "CheckWrite", "webview-alt")));
    }

    /// Answers every request with reply(path): a status and an HTML body.
    private void Serve(Func<string, (int status, string html)> reply)
    {
        // Kept in _server so Dispose can close it, which makes GetContext throw and ends the loop
        // below.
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
                    ctx.Response.Close(Encoding.UTF8.GetBytes(html), false);
                }
            }
            catch (Exception) { } // the listener was stopped
        }) { IsBackground = true }.Start();
    }

    private void Open()
    {
        using var loaded = new ManualResetEventSlim();
        Runs.Add(() =>
        {
            _form = new HostForm();
            _form.Load += (_, _) => loaded.Set();
            Application.Run(_form);
            _ended.Set();
        });
        // Fails the test if the form hasn't loaded within 20 seconds.
        Assert.True(loaded.Wait(20000));
    }

    /// <summary>
    /// Runs read on the form's UI thread; Invoke returns object, hence the cast.
    /// </summary>
    private T On<T>(Func<T> read) => (T)_form!.Invoke(read);

    /// <summary>
    /// Relies on the browser control being the form's first child.
    /// </summary>
    private WebView2 Web() => (WebView2)_form!.Controls[0];

    /// The text the window's browser control shows.
    private string Page() => On(() => Web().Controls.OfType<Label>().Single().Text);

    /// Activates a link listed in the view, as a double-click does.
    private void Activate(string uri) => On(() =>
    {
        var links = Web().Controls.OfType<ListBox>().Single();
        links.SelectedItem = uri;
        // OnDoubleClick is protected, so reflection raises DoubleClick, which the stub turns into
        // NewWindowRequested.
        return typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(links, new object[] { EventArgs.Empty });
    });

    /// <summary>
    /// Polls every 100 ms; the default 200 tenths gives up after about 20 seconds.
    /// </summary>
    private static void Until(Func<bool> done, int tenths = 200)
    {
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < tenths, "timed out");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Closes a form the test left open, so Application.Run returns and the UI thread can take
        // the next test's window.
        if (!_ended.IsSet) _form!.Invoke(new Action(_form.Close));
        _ended.Wait(10000);
        _server?.Close();
        Directory.Delete(_data, true);
    }
}
