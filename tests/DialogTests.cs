using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class DialogTests
{
    /// <summary>Serves one page from 127.0.0.1 until disposed.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Address;

        public Server(string html)
        {
            // Port 0 makes the system pick a free loopback port. The probe is stopped before the
            // HttpListener binds it, so the port is only known to be free at that moment.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/page.html";
            probe.Stop();
            listener.Prefixes.Add(Address.Replace("page.html", ""));
            listener.Start();
            new Thread(() =>
            {
                // Closing the listener makes GetContext throw, which ends the loop. Any other
                // failure ends it silently too.
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(html);
                        context.Response.ContentType = "text/html";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();
    }

    [Fact]
    public void OpenUrlOpensTheAddressInANewSelectedTab()
    {
        using (var server = new Server("<html><head><title>Served</title></head><body><p>From the server</p></body></html>"))
        using (var app = new App())
        {
            app.Menu("Open URL");
            var box = App.WaitForDialog<Test2.CustomInputBox>();
            App.Ui(() => App.Find<TextBox>(box, t => true).Text = server.Address);
            App.Press(box, "OK");
            // The welcome tab is the first tab, so the address's tab makes two, and it is the
            // selected one.
            App.WaitFor(() => app.TabCount == 2, "the address's tab");
            var tab = app.Tab;
            // Eval results come back JSON-encoded: strings in double quotes, numbers bare, null as
            // "null".
            app.WaitForEval("document.querySelector('p').innerText", "\"From the server\"", tab);
            App.WaitFor(() => App.Ui(() => tab.Text) == "Served", "the page title on the tab");
        }
    }

    [Fact]
    public void ImageDialogShowsTheImageAutoSizesItAndUpdatesImageAndLink()
    {
        using (var app = new App())
        {
            // The image is really 40x30 while the page gives it 10x10, so the dialog has a
            // difference to mark and auto-size.
            using (var picture = new Bitmap(40, 30)) picture.Save(Path.Combine(app.Folder, "pic.png"));
            var tab = app.Open(app.WriteFile("image.html", "<html><body><p>Text <img src=\"pic.png\" width=\"10\" height=\"10\"></p></body></html>"));
            app.Click("img", MouseButtons.Left, tab, clicks: 2);

            var dialog = App.WaitForDialog<Test2.ImagePropertiesForm>();
            TextBox[] fields = App.Ui(() => dialog.Controls.OfType<TextBox>().ToArray());
            // The fields in control order are source, link, width and height. The link is empty
            // because the image sits in no anchor.
            Assert.Equal(new[] { "pic.png", "", "10", "10" }, App.Ui(() => fields.Select(f => f.Text).ToArray()));
            // The real size differs from the fields, which the button marks.
            App.WaitFor(() => App.Ui(() => App.Find<Button>(dialog, b => b.Text == "Auto-Size*")), "the size check");
            Assert.NotNull(App.Ui(() => App.Find<PictureBox>(dialog, p => true).Image));
            App.Press(dialog, "Auto-Size*");
            App.WaitFor(() => App.Ui(() => fields[2].Text == "40" && fields[3].Text == "30"), "the real size in the fields");
            // A link on an image wraps it in an anchor, which closest('a') finds below.
            App.Ui(() => fields[1].Text = "https://example.test/");
            App.Press(dialog, "OK");

            app.WaitForEval("document.querySelector('img').getAttribute('width') + 'x' + document.querySelector('img').getAttribute('height')", "\"40x30\"", tab);
            Assert.Equal("\"https://example.test/\"", app.Eval("document.querySelector('img').closest('a').getAttribute('href')", tab));
        }
    }

    [Fact]
    public void TableDialogShowsTheCellMovesRightAcrossRowsAndAppliesToTheCellShown()
    {
        using (var app = new App())
        {
            var tab = app.Open(app.WriteFile("table.html", "<html><body><table width=\"300\" border=\"1\">" +
                "<tr><td width=\"11\">a</td><td width=\"12\">b</td></tr><tr><td width=\"21\">c</td><td width=\"22\">d</td></tr></table></body></html>"));
            // The menu opens on the first row's second cell, whose width is 12.
            app.ContextMenu("td:nth-child(2)", tab);
            app.RunContextMenuItem("Table/Cell Properties...", tab);

            var dialog = App.WaitForDialog<Test2.UnifiedPropertiesForm>();
            // The first group holds the cell's fields and the last holds the table's.
            TextBox cellWidth = App.Ui(() => dialog.Controls.OfType<GroupBox>().First().Controls.OfType<TextBox>().First());
            TextBox tableWidth = App.Ui(() => dialog.Controls.OfType<GroupBox>().Last().Controls.OfType<TextBox>().First());
            Assert.Equal("12", App.Ui(() => cellWidth.Text));
            Assert.Equal("300", App.Ui(() => tableWidth.Text));

            // ► moves from the last cell of row one to the first cell of row two, whose width is
            // 21.
            App.Press(dialog, "►");
            App.WaitFor(() => App.Ui(() => cellWidth.Text) == "21", "the next row's first cell");
            Assert.Equal("\"c\"", app.Eval("document.querySelector('.cell-selected').innerText", tab));

            App.Ui(() => cellWidth.Text = "77");
            App.Press(dialog, "OK");
            app.WaitForEval("document.querySelectorAll('tr')[1].cells[0].getAttribute('width')", "\"77\"", tab);
            // OK applies only to the cell shown, so the cell the dialog opened on keeps 12.
            Assert.Equal("\"12\"", app.Eval("document.querySelectorAll('tr')[0].cells[1].getAttribute('width')", tab));
        }
    }

    [Fact]
    public void LinkDialogCreatesALinkOnTheSelectionAndUpdatesIt()
    {
        using (var app = new App())
        {
            app.Eval("getSelection().selectAllChildren(document.querySelector('h1'))");
            // Ctrl+L with the heading selected opens the link dialog.
            app.Key("l");
            var dialog = App.WaitForDialog<Test2.LinkPropertiesForm>();
            App.Ui(() => App.Find<TextBox>(dialog, t => true).Text = "https://example.test/one");
            App.Press(dialog, "OK");
            app.WaitForEval("document.querySelector('h1 a').getAttribute('href')", "\"https://example.test/one\"");

            // A double-click on an existing link reopens the dialog with its current address.
            app.Click("h1 a", MouseButtons.Left, clicks: 2);
            dialog = App.WaitForDialog<Test2.LinkPropertiesForm>();
            Assert.Equal("https://example.test/one", App.Ui(() => dialog.LinkHref));
            App.Ui(() => App.Find<TextBox>(dialog, t => true).Text = "https://example.test/two");
            App.Press(dialog, "OK");
            app.WaitForEval("document.querySelector('h1 a').getAttribute('href')", "\"https://example.test/two\"");
        }
    }

    [Fact]
    public void OpenInBrowserHandsTheFileOrTheAddressToTheSystemBrowser()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        using (var server = new Server("<html><body><p>x</p></body></html>"))
        using (var app = new App())
        {
            // A recording xdg-open, first on the PATH.
            string opener = Path.Combine(app.Folder, "xdg-open"), log = opener + ".log";
            // The script writes its first argument, with no newline, to "$0.log", which is opener
            // + ".log". The text must equal the path exactly.
            File.WriteAllText(opener, "#!/bin/sh\nprintf '%s' \"$1\" > \"$0.log\"\n");
            // A file found on PATH is run only if it has the execute bit.
            Process.Start("chmod", "+x " + opener).WaitForExit();
            // PATH is ':'-separated here, and the test folder comes first so this xdg-open is
            // found before any other.
            Environment.SetEnvironmentVariable("PATH", app.Folder + ":" + path);
            try
            {
                string file = app.WriteFile("page.html", "<html><body><p>x</p></body></html>");
                app.Open(file);
                app.Menu("Open in Browser");
                App.WaitFor(() => File.Exists(log) && File.ReadAllText(log) == file, "the file handed to xdg-open");

                // The second wait must see a fresh write, not the first record.
                File.Delete(log);
                App.Ui(() => app.Form.OpenUrlInNewTabAndSelect(server.Address));
                app.WaitForEditor(app.Tab);
                app.Menu("Open in Browser");
                App.WaitFor(() => File.Exists(log) && File.ReadAllText(log) == server.Address, "the address handed to xdg-open");
            }
            finally
            {
                // The environment is process-wide, so PATH is restored even when an assert fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }

    [Fact]
    public void AboutBoxOpensAndCloses()
    {
        using (var app = new App())
        {
            app.Menu("About");
            var about = App.WaitForDialog<Test2.AboutPageBox>();
            App.Press(about, "OK");
            // A closed dialog may be hidden rather than disposed; either counts.
            App.WaitFor(() => App.Ui(() => about.IsDisposed || !about.Visible), "the about box to close");
        }
    }

    [Fact]
    public void DarkSettingGivesDarkDialogsMenusAndPage()
    {
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        // AppsUseLightTheme set to 0 is the Windows setting for dark apps. The app is expected to
        // read it at start, so it is set before the App is created.
        using (var theme = Registry.CurrentUser.CreateSubKey(key)) theme.SetValue("AppsUseLightTheme", 0);
        try
        {
            using (var app = new App())
            {
                Assert.IsType<Test2.DarkMenuRenderer>(App.Ui(() => app.Form.MainMenuStrip.Renderer));
                // The colours are compared as ARGB values, since Color equality also weighs how a
                // colour was made.
                Assert.Equal(Color.FromArgb(30, 30, 30).ToArgb(), App.Ui(() => app.Tab.web.DefaultBackgroundColor.ToArgb()));
                app.Menu("About");
                var about = App.WaitForDialog<Test2.AboutPageBox>();
                Assert.Equal(Color.FromArgb(45, 45, 45).ToArgb(), App.Ui(() => about.BackColor.ToArgb()));
                App.Press(about, "OK");
            }
        }
        finally
        {
            // The key is removed whether or not the asserts pass.
            Registry.CurrentUser.DeleteSubKeyTree(key);
        }
    }
}
