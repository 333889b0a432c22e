// Stand-in for Microsoft's WebView2 control, compiled instead of the real package off Windows,
// where the Edge runtime it drives cannot run. It is no renderer and runs no script: it requests
// the page for real (GET, with the headers that WebResourceRequested handlers set), shows the
// address and status, lists the messages the agent posts, and sends what is typed into its input
// line to the agent as the page's script would post it. Only the members the agent uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Only creates userDataFolder and ignores browserExecutableFolder; unlike WebView2 it
        /// always succeeds, even where no Edge runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
        public void SetHeader(string name, string value) => Values[name] = value;
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
        public string Uri { get; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new();
    }

    public sealed class CoreWebView2WebResourceResponseView
    {
        internal CoreWebView2WebResourceResponseView(int statusCode) => StatusCode = statusCode;
        public int StatusCode { get; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = ok;
            WebErrorStatus = status;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            WebMessageAsJson = json;
        }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;
        public CoreWebView2WebResourceRequest Request { get; }
    }

    public sealed class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceResponseReceivedEventArgs(CoreWebView2WebResourceRequest request, int status)
        {
            Request = request;
            Response = new CoreWebView2WebResourceResponseView(status);
        }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponseView Response { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = string.Empty;
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public sealed class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Fixed at true in this stub; WebView2 reports false when initialization fails.
        /// </summary>
        public bool IsSuccess { get; } = true;
    }

    public sealed class WebView2RuntimeNotFoundException : Exception
    {
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _view;
        private readonly List<Regex> _filters = new();
        private int _navigation;

        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 view) => _view = view;

        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs>? WebResourceResponseReceived;
        // Declared for the agent's handlers: there is no script to open windows and no separate
        // process to fail, so these are never raised.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
            _filters.Add(ToRegex(uri));

        public void RemoveWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
            _filters.RemoveAll(r => r.ToString() == ToRegex(uri).ToString());

        private static Regex ToRegex(string pattern) =>
            new("^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);

        public void Reload() => Navigate(Source);

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var id = ++_navigation;
            Source = uri;
            _view.ShowAddress(uri, null);
            _ = LoadAsync(uri, id);
        }

        private async Task LoadAsync(string uri, int id)
        {
            bool ok;
            int? status = null;
            // Only the top-level address is fetched, always with GET. The body is discarded and no
            // subresources are requested, unlike WebView2, which renders the page.
            if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var request = new CoreWebView2WebResourceRequest(uri);
                if (_filters.Exists(f => f.IsMatch(uri)))
                    WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs(request));
                using var message = new HttpRequestMessage(HttpMethod.Get, uri);
                foreach (var header in request.Headers.Values) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                try
                {
                    using var response = await Http.SendAsync(message);
                    status = (int)response.StatusCode;
                }
                catch (Exception)
                {
                }
                ok = status is not null;
                if (ok && id == _navigation)
                    WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs(request, status!.Value));
            }
            else if (uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                await Task.Yield();
                ok = File.Exists(new Uri(uri).LocalPath);
            }
            else
            {
                await Task.Yield();
                ok = true;
            }
            if (id != _navigation)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            _view.ShowAddress(uri, status);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, ok ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect));
        }

        /// <summary>
        /// The message is only listed in the control; no page script receives it, as it would in
        /// WebView2.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) => _view.ShowMessage(webMessageAsJson);

        internal void ReceiveFromPage(string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label _address = new() { Name = "address", Dock = DockStyle.Top, Height = 24, UseMnemonic = false };
        private readonly ListBox _messages = new() { Name = "messages", Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly TextBox _input = new() { Name = "input", Dock = DockStyle.Fill };
        private readonly Button _send = new() { Name = "send", Text = "Send", Dock = DockStyle.Right, Width = 80 };

        public WebView2()
        {
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            bottom.Controls.Add(_input);
            bottom.Controls.Add(_send);
            Controls.Add(_messages);
            Controls.Add(bottom);
            Controls.Add(_address);
            _send.Click += (_, _) => SendInput();
            _input.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                SendInput();
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;

        /// <summary>
        /// The environment is ignored and initialization completes at once, raising
        /// CoreWebView2InitializationCompleted before this returns, where WebView2 initializes
        /// asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            }
            return Task.CompletedTask;
        }

        internal void ShowAddress(string uri, int? status) =>
            _address.Text = status is null ? uri : uri + "  [" + status + "]";

        internal void ShowMessage(string json)
        {
            _messages.Items.Add(json.Length > 300 ? json.Substring(0, 300) + "…" : json);
            _messages.TopIndex = _messages.Items.Count - 1;
        }

        private void SendInput()
        {
            var text = _input.Text.Trim();
            if (text.Length == 0 || CoreWebView2 is null) return;
            _input.Clear();
            CoreWebView2.ReceiveFromPage(text);
        }
    }
}
