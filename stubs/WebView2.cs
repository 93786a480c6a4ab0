// Stand-in for Microsoft.Web.WebView2, compiled where the real control can't
// run (Mono); only the members CheckWriteHost.cs uses. A plain renderer: it
// shows a page's text and lists its target="_blank" links, no scripts or styles.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Imitates WebView2 with a Label for the page text and a ListBox of the page's target="_blank"
    /// links. Navigate fetches with HttpClient, then Show strips tags and raises
    /// NavigationCompleted. A double-click on a listed link raises NewWindowRequested.
    /// </summary>
    public class CoreWebView2Environment
    {
        /// Creates the user-data folder; fails where that folder can't be had.
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder) =>
            Task.Run(() => { Directory.CreateDirectory(userDataFolder); return new CoreWebView2Environment(); });
    }

    public class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        /// <summary>
        /// This is never set, so it stays Unknown, while WebView2 reports the actual error status.
        /// </summary>
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2
    {
        private static readonly HttpClient _http = new HttpClient();
        private readonly Label _page;
        private readonly ListBox _links;

        internal CoreWebView2(Label page, ListBox links)
        {
            _page = page;
            _links = links;
            _links.DoubleClick += (_, _) => OpenSelectedLink();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void NavigateToString(string html) => Show(html, null, true);

        /// A refused connection or a 4xx/5xx status completes with IsSuccess
        /// false, as WebView2 does.
        public async void Navigate(string uri)
        {
            try
            {
                using var reply = await _http.GetAsync(uri);
                Show(await reply.Content.ReadAsStringAsync(), new Uri(uri), reply.IsSuccessStatusCode);
            }
            catch (Exception e)
            {
                Show(WebUtility.HtmlEncode(e.Message), null, false);
            }
        }

        private void Show(string html, Uri? address, bool ok)
        {
            html = Regex.Replace(html, @"<(script|style)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            _page.Text = string.Join(Environment.NewLine, Regex.Split(html, "<[^>]*>|\n")
                .Select(line => WebUtility.HtmlDecode(line.Trim())).Where(line => line.Length > 0));
            _links.Items.Clear();
            foreach (Match a in Regex.Matches(html, @"<a\s(?=[^>]*target=[""']_blank)[^>]*href=[""']([^""']*)", RegexOptions.IgnoreCase))
                if (Uri.TryCreate(address, WebUtility.HtmlDecode(a.Groups[1].Value), out var link))
                    _links.Items.Add(link.AbsoluteUri);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok });
        }

        /// A person activates a listed link by double-click.
        private void OpenSelectedLink()
        {
            if (_links.SelectedItem is string uri)
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly Label _page = new Label { Dock = DockStyle.Fill };
        private readonly ListBox _links = new ListBox { Dock = DockStyle.Bottom };

        public WebView2() { Controls.AddRange(new Control[] { _page, _links }); }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// The environment argument is ignored here, while WebView2 builds its browser from it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(_page, _links);
            return Task.CompletedTask;
        }
    }
}
