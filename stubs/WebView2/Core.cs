// Stand-in for WebView2's Core namespace. WebView2's runtime needs Windows, so each environment
// here starts a headless Chromium from Debian and each CoreWebView2 drives one page of it over the
// DevTools protocol. Only the types and members that the program calls are here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All, Image }
    public enum CoreWebView2PreferredColorScheme { Auto, Light }
    public enum CoreWebView2ContextMenuItemKind { Command, Separator }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        /// <summary>Put on Chromium's command line.</summary>
        internal string AdditionalBrowserArguments { get; }
    }

    /// <summary>One headless Chromium, with its own temporary profile folder.</summary>
    public class CoreWebView2Environment
    {
        private const string Flags = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0";
        private static readonly List<CoreWebView2Environment> running = new List<CoreWebView2Environment>();
        private readonly Process browser;
        private readonly string profileFolder;
        internal readonly DevTools DevTools = new DevTools();

        static CoreWebView2Environment()
        {
            // No Chromium outlives the program.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { foreach (var environment in running.ToArray()) environment.Close(); };
        }

        private CoreWebView2Environment(Process browser, string profileFolder)
        {
            this.browser = browser;
            this.profileFolder = profileFolder;
            lock (running) running.Add(this);
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // setpriv has Chromium killed if the program ends without closing it.
            var start = new ProcessStartInfo("setpriv", $"--pdeathsig KILL chromium {Flags} --user-data-dir=\"{folder}\" {options?.AdditionalBrowserArguments} about:blank")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            var environment = new CoreWebView2Environment(Process.Start(start), folder);
            try
            {
                string line;
                do line = await environment.browser.StandardError.ReadLineAsync();
                while (line != null && !line.StartsWith("DevTools listening on "));
                if (line == null) throw new InvalidOperationException("Chromium did not start.");
                // Chromium's later messages are read and dropped, so it never waits on a full pipe.
                new Thread(() => { while (environment.browser.StandardError.ReadLine() != null) { } }) { IsBackground = true }.Start();
                await environment.DevTools.ConnectAsync(new Uri(line.Substring("DevTools listening on ".Length).Trim()));
            }
            catch
            {
                environment.Close();
                throw;
            }
            return environment;
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }

        public CoreWebView2ContextMenuItem CreateContextMenuItem(string Label, Stream iconStream, CoreWebView2ContextMenuItemKind Kind)
        {
            return new CoreWebView2ContextMenuItem(Label, Kind);
        }

        /// <summary>Ends the browser and removes its profile folder.</summary>
        internal void Close()
        {
            lock (running) if (!running.Remove(this)) return;
            try
            {
                DevTools.Send("Browser.close");
                if (!browser.WaitForExit(2000)) browser.Kill();
                browser.WaitForExit(2000);
            }
            catch { }
            DevTools.Close();
            for (int i = 0; i < 20 && Directory.Exists(profileFolder); i++)
            {
                try { Directory.Delete(profileFolder, true); }
                catch { Thread.Sleep(100); }
            }
        }
    }

    /// <summary>One page of the environment's Chromium. Its events are raised on the thread that created it.</summary>
    public class CoreWebView2
    {
        private const string Binding = "__webview_post", TitleBinding = "__webview_title";
        // The page side of window.chrome.webview: postMessage goes out through the binding, and
        // messages from the host are handed to the 'message' listeners. The document's title is
        // reported whenever a change in the document changes it.
        private const string PageScript = @"(() => {
            let title = null;
            new MutationObserver(() => {
                if (document.title !== title) window." + TitleBinding + @"(title = document.title);
            }).observe(document, { subtree: true, childList: true, characterData: true });
            const listeners = [];
            window.chrome = window.chrome || {};
            window.chrome.webview = {
                postMessage: m => window." + Binding + @"(JSON.stringify(m)),
                addEventListener: (type, f) => { if (type === 'message') listeners.push(f); },
                removeEventListener: (type, f) => { const i = listeners.indexOf(f); if (i >= 0) listeners.splice(i, 1); },
                dispatch: d => listeners.slice().forEach(f => { try { f({ data: d }); } catch (e) { console.error(e); } })
            };
        })();";

        private readonly string session;
        private readonly SynchronizationContext owner;
        private readonly JArray filters = new JArray();
        private bool errorPage;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; }
        public CoreWebView2Environment Environment { get; }
        public string DocumentTitle { get; private set; } = "";
        internal Uri Source { get; private set; } = new Uri("about:blank");

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        internal event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        internal event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        internal event Action<Image> FrameReceived;

        private CoreWebView2(CoreWebView2Environment environment, string session)
        {
            Environment = environment;
            this.session = session;
            owner = SynchronizationContext.Current ?? new SynchronizationContext();
            Profile = new CoreWebView2Profile(this);
            environment.DevTools.EventReceived += OnEvent;
        }

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, Size size)
        {
            var devTools = environment.DevTools;
            string target = (string)(await devTools.Send("Target.createTarget", new JObject { ["url"] = "about:blank" }))["targetId"];
            string session = (string)(await devTools.Send("Target.attachToTarget", new JObject { ["targetId"] = target, ["flatten"] = true }))["sessionId"];
            var core = new CoreWebView2(environment, session);
            await core.Call("Page.enable");
            await core.Call("Runtime.enable");
            await core.Call("Runtime.addBinding", new JObject { ["name"] = Binding });
            await core.Call("Runtime.addBinding", new JObject { ["name"] = TitleBinding });
            await core.Call("Page.addScriptToEvaluateOnNewDocument", new JObject { ["source"] = PageScript });
            // The page acts as focused, so it edits and keeps its caret like a page in a window.
            await core.Call("Emulation.setFocusEmulationEnabled", new JObject { ["enabled"] = true });
            core.Resize(size);
            await core.Call("Page.startScreencast", new JObject { ["format"] = "png", ["maxWidth"] = 8192, ["maxHeight"] = 8192 });
            return core;
        }

        internal Task<JObject> Call(string method, JObject parameters = null)
        {
            return Environment.DevTools.Send(method, parameters, session);
        }

        public void Navigate(string uri)
        {
            Call("Page.navigate", new JObject { ["url"] = uri });
        }

        public void NavigateToString(string htmlContent)
        {
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
        }

        internal void Reload()
        {
            Call("Page.reload");
        }

        /// <summary>The result as JSON text; "null" for undefined, an exception or a closed page.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            try
            {
                JObject reply = await Call("Runtime.evaluate", new JObject { ["expression"] = javaScript, ["returnByValue"] = true });
                JToken value = reply["result"]?["value"];
                return reply["exceptionDetails"] != null || value == null ? "null" : value.ToString(Formatting.None);
            }
            catch
            {
                return "null";
            }
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Call("Runtime.evaluate", new JObject { ["expression"] = "window.chrome.webview.dispatch(" + JsonConvert.ToString(webMessageAsString) + ")" });
        }

        /// <summary>Requests whose address matches the pattern ('*' for any text) wait for WebResourceRequested.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            var pattern = new JObject { ["urlPattern"] = uri };
            if (ResourceContext == CoreWebView2WebResourceContext.Image) pattern["resourceType"] = "Image";
            filters.Add(pattern);
            Call("Fetch.enable", new JObject { ["patterns"] = filters });
        }

        internal void Resize(Size size)
        {
            if (size.Width > 0 && size.Height > 0)
                Call("Emulation.setDeviceMetricsOverride", new JObject { ["width"] = size.Width, ["height"] = size.Height, ["deviceScaleFactor"] = 1, ["mobile"] = false });
        }

        /// <summary>
        /// Called after a right-click has been handed to the page: waits until the page has handled
        /// it, then asks ContextMenuRequested for the menu's items.
        /// </summary>
        internal async Task<IList<CoreWebView2ContextMenuItem>> RequestContextMenuAsync()
        {
            try { await Call("Runtime.evaluate", new JObject { ["expression"] = "new Promise(r => setTimeout(r, 0))", ["awaitPromise"] = true }); }
            catch { }
            var args = new CoreWebView2ContextMenuRequestedEventArgs();
            ContextMenuRequested?.Invoke(this, args);
            return args.MenuItems;
        }

        internal void Close()
        {
            Environment.DevTools.EventReceived -= OnEvent;
        }

        private void OnEvent(string sessionId, string method, JObject p)
        {
            if (sessionId != session) return;
            switch (method)
            {
                case "Page.screencastFrame":
                    Call("Page.screencastFrameAck", new JObject { ["sessionId"] = p["sessionId"] });
                    Image frame;
                    using (var data = new MemoryStream(Convert.FromBase64String((string)p["data"])))
                    using (var decoded = Image.FromStream(data))
                        frame = new Bitmap(decoded);
                    Raise(() => FrameReceived?.Invoke(frame));
                    break;
                case "Runtime.bindingCalled":
                    if ((string)p["name"] == Binding)
                        Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs((string)p["payload"])));
                    else if ((string)p["name"] == TitleBinding)
                        Raise(() => SetTitle((string)p["payload"]));
                    break;
                case "Fetch.requestPaused":
                    Raise(() => OnRequestPaused(p));
                    break;
                case "Page.frameNavigated":
                    if (p["frame"]["parentId"] == null) Raise(() =>
                    {
                        string url = (string)p["frame"]["url"];
                        errorPage = url.StartsWith("chrome-error:");
                        // As in WebView2, a page made from a string has the address about:blank.
                        Source = new Uri(url.StartsWith("data:") ? "about:blank" : url);
                    });
                    break;
                case "Page.loadEventFired":
                    Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(!errorPage)));
                    break;
            }
        }

        private void Raise(Action action)
        {
            owner.Post(_ => action(), null);
        }

        /// <summary>As in WebView2, a page without a title reports its address.</summary>
        private void SetTitle(string title)
        {
            if (title == "") title = Source.AbsoluteUri;
            if (title == DocumentTitle) return;
            DocumentTitle = title;
            DocumentTitleChanged?.Invoke(this, null);
        }

        private void OnRequestPaused(JObject p)
        {
            var args = new CoreWebView2WebResourceRequestedEventArgs((string)p["request"]["url"]);
            try
            {
                WebResourceRequested?.Invoke(this, args);
            }
            finally
            {
                CoreWebView2WebResourceResponse response = args.Response;
                if (response == null)
                    Call("Fetch.continueRequest", new JObject { ["requestId"] = p["requestId"] });
                else
                    Call("Fetch.fulfillRequest", response.ToFulfill((string)p["requestId"]));
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        private readonly CoreWebView2 page;
        private CoreWebView2PreferredColorScheme scheme;

        internal CoreWebView2Profile(CoreWebView2 page)
        {
            this.page = page;
        }

        /// <summary>Sets the page's prefers-color-scheme.</summary>
        public CoreWebView2PreferredColorScheme PreferredColorScheme
        {
            get { return scheme; }
            set
            {
                scheme = value;
                string media = value == CoreWebView2PreferredColorScheme.Light ? "light" : "";
                page.Call("Emulation.setEmulatedMedia", new JObject { ["features"] = new JArray(new JObject { ["name"] = "prefers-color-scheme", ["value"] = media }) });
            }
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; }

        /// <summary>The message if the page posted a string; throws otherwise, as WebView2 does.</summary>
        public string TryGetWebMessageAsString()
        {
            JToken message = JToken.Parse(WebMessageAsJson);
            if (message.Type != JTokenType.String) throw new ArgumentException("The message posted is not a string.");
            return (string)message;
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri)
        {
            Request = new CoreWebView2WebResourceRequest(uri);
        }

        public CoreWebView2WebResourceRequest Request { get; }

        /// <summary>Set by a handler to answer the request itself; left null, the request goes ahead.</summary>
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        private readonly Stream content;
        private readonly int status;
        private readonly string reason, headers;

        internal CoreWebView2WebResourceResponse(Stream content, int status, string reason, string headers)
        {
            this.content = content;
            this.status = status;
            this.reason = reason;
            this.headers = headers;
        }

        internal JObject ToFulfill(string requestId)
        {
            var body = new MemoryStream();
            content?.CopyTo(body);
            // Headers come as "Name: value" lines.
            var fields = (headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.Contains(':'))
                .Select(l => new JObject { ["name"] = l.Substring(0, l.IndexOf(':')).Trim(), ["value"] = l.Substring(l.IndexOf(':') + 1).Trim() });
            return new JObject
            {
                ["requestId"] = requestId,
                ["responseCode"] = status,
                ["responsePhrase"] = reason,
                ["responseHeaders"] = new JArray(fields),
                ["body"] = Convert.ToBase64String(body.ToArray())
            };
        }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
    }

    public class CoreWebView2ContextMenuItem
    {
        internal CoreWebView2ContextMenuItem(string label, CoreWebView2ContextMenuItemKind kind)
        {
            Label = label;
            Kind = kind;
        }

        public string Label { get; }
        internal CoreWebView2ContextMenuItemKind Kind { get; }
        public event EventHandler<object> CustomItemSelected;

        internal void Select()
        {
            CustomItemSelected?.Invoke(this, null);
        }
    }
}
