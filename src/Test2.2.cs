using System;
using System.Linq;
using System.Security.Authentication;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Windows.Forms;

public partial class Test2 : Form 
{
    public partial class EditorTab : TabPage
    {
        public async void InitializeAsync()
        {
            var options = new CoreWebView2EnvironmentOptions();
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, null, options);
            // CoreWebView2 is null until this await completes, so all settings and handlers must
            // follow it.
            await web.EnsureCoreWebView2Async(env);
            web.CoreWebView2.Settings.IsZoomControlEnabled = false;
            
            web.CoreWebView2.AddWebResourceRequestedFilter("*assets-host.example/Graphics/Fonts/*", CoreWebView2WebResourceContext.All);
            web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Image);
            // Handlers are attached before any navigation so events from the first page are
            // caught.
            web.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            web.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
            web.NavigationCompleted += Web_NavigationCompleted;
            web.WebMessageReceived += Web_WebMessageReceived;
            web.CoreWebView2.DocumentTitleChanged += (s, e) => OnTitleChanged();

            // An open file takes precedence over a pending address.
            if (!string.IsNullOrEmpty(CurrentFilePath))
            {
                // Navigate needs an absolute URI, so the local path becomes a file address.
                web.CoreWebView2.Navigate(new Uri(CurrentFilePath).AbsoluteUri);
            }
            else if (!string.IsNullOrEmpty(_pendingUrl))
            {
                web.CoreWebView2.Navigate(_pendingUrl);
            }
            else 
            {
                LoadDefaultHtml();
            }
        }
    }
}
