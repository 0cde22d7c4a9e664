/*
 * xUnit tests that drive the editor window through the App helper and check what a user would see.
 * Each test builds an App in a using block, acts through keys, menus, typing or direct calls
 * inside App.Ui, then waits for or asserts tab captions, window titles, selection and the dirty
 * mark. AddTabs, TabNames and TabMenu are shared by the tab-closing and tab-cycling tests.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void StartsWithOneEditableWelcomeTab()
    {
        // The using block disposes the App when the test ends, including when an assertion fails.
        using (var app = new App())
        {
            Assert.Equal(1, app.TabCount);
            app.WaitForEval("document.querySelector('h1').innerText", "\"Welcome To Rectify!\"");
            // The title is waited for rather than asserted at once.
            App.WaitFor(() => App.Ui(() => app.Form.Text) == "Rectify HTML Editor v1.0.1 - New Page", "the window title");
            Assert.Equal("New Page", App.Ui(() => app.Tab.Text));
            Assert.Equal("- Apply Class -", App.Ui(() => app.Form.classDropdown.Items[0]));
            Assert.True(App.Ui(() => app.Form.globalCloseButton.Visible));
        }
    }

    [Fact]
    public void CtrlTInAPageAddsASelectedWelcomeTab()
    {
        using (var app = new App())
        {
            var first = app.Tab;
            app.Key("t");
            App.WaitFor(() => app.TabCount == 2, "a second tab");
            var added = app.Tab;
            Assert.NotSame(first, added);
            app.WaitForEditor(added);
            app.WaitForEval("document.querySelector('h1').innerText", "\"Welcome To Rectify!\"", added);
        }
    }

    [Fact]
    public void OpenFileShowsThePageTitleOnTabAndWindow()
    {
        using (var app = new App())
        {
            string path = app.WriteFile("page.html", "<html><head><title>My Page</title></head><body><p>Hi</p></body></html>");
            app.Menu("Open File");
            App.ChooseFile("Open", path);
            // The welcome tab stays open, so opening one file gives two tabs.
            App.WaitFor(() => app.TabCount == 2, "the file's tab");
            var tab = app.Tab;
            app.WaitForEditor(tab);
            App.WaitFor(() => App.Ui(() => tab.Text == "My Page" && app.Form.Text == "Rectify HTML Editor v1.0.1 - My Page"), "the page title");
            Assert.Equal(path, App.Ui(() => tab.CurrentFilePath));
            app.WaitForEval("document.querySelector('p').innerText", "\"Hi\"", tab);
        }
    }

    private static void AddTabs(App app, int count)
    {
        // Captions are "Tab " plus i from 0, so a count of 4 appends Tab 0 to Tab 3 after the
        // existing tabs, whatever their names.
        for (int i = 0; i < count; i++) App.Ui(() => app.Form.AddNewTab("Tab " + i, null));
    }

    /// <summary>
    /// Captions are joined in tab order with commas and no spaces, so expected strings must match
    /// exactly.
    /// </summary>
    private static string TabNames(App app) => App.Ui(() => string.Join(",", System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<TabPage>(app.Form.tabControl.TabPages), t => t.Text)));

    private static void TabMenu(App app, int index, string command)
    {
        App.Ui(() =>
        {
            // The right click lands 5 pixels inside the tab at index, and the assertions after
            // each call show the command acting on that tab, not the selected one.
            var r = app.Form.tabControl.GetTabRect(index);
            App.Mouse(app.Form.tabControl, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, r.X + 5, r.Y + 5, 0));
            // The item is found by its text and clicked in the same App.Ui call as the mouse
            // event.
            App.Find<ToolStripMenuItem>(app.Form.tabContextMenu.Items, command).PerformClick();
        });
    }

    [Fact]
    public void TabsCloseAsNamed()
    {
        using (var app = new App())
        {
            AddTabs(app, 4);
            // The welcome tab "New Page" keeps index 0, with the added tabs after it.
            Assert.Equal("New Page,Tab 0,Tab 1,Tab 2,Tab 3", TabNames(app));

            // Index 3 is Tab 2, so only Tab 3 lies to its right.
            TabMenu(app, 3, "Close Tabs to the Right");
            Assert.Equal("New Page,Tab 0,Tab 1,Tab 2", TabNames(app));

            // Index 1 is Tab 0.
            TabMenu(app, 1, "Close Tab");
            Assert.Equal("New Page,Tab 1,Tab 2", TabNames(app));

            // The selected tab (the last) closes with the global button; the one before it is selected.
            App.Ui(() => app.Form.globalCloseButton.PerformClick());
            Assert.Equal("New Page,Tab 1", TabNames(app));
            Assert.Equal("Tab 1", App.Ui(() => app.Tab.Text));

            // With index 0 selected, Ctrl+W closes "New Page" and leaves only Tab 1.
            App.Ui(() => app.Form.tabControl.SelectedIndex = 0);
            app.Key("w");
            App.WaitFor(() => TabNames(app) == "Tab 1", "Ctrl+W to close the selected tab");

            // Numbering restarts, giving "Tab 1,Tab 0,Tab 1"; keeping index 1 leaves only "Tab 0".
            AddTabs(app, 2);
            TabMenu(app, 1, "Close Other Tabs");
            Assert.Equal("Tab 0", TabNames(app));
        }
    }

    [Fact]
    public void CtrlTabCyclesAroundTheTabs()
    {
        using (var app = new App())
        {
            // Three tabs with the last at index 2 selected, so Ctrl+Tab wraps to 0 and
            // Ctrl+Shift+Tab from 0 wraps back to 2.
            AddTabs(app, 2);
            var last = app.Tab;
            app.WaitForEditor(last);
            app.Key("Tab");
            App.WaitFor(() => App.Ui(() => app.Form.tabControl.SelectedIndex) == 0, "Ctrl+Tab to wrap to the first tab");
            app.Key("Tab", shift: true);
            App.WaitFor(() => App.Ui(() => app.Form.tabControl.SelectedIndex) == 2, "Ctrl+Shift+Tab to wrap to the last tab");
        }
    }

    [Fact]
    public void CtrlRReloadsThePageAndClearsTheDirtyMark()
    {
        using (var app = new App())
        {
            app.Type("x");
            App.WaitFor(() => App.Ui(() => app.Tab.IsDirty), "the edit to mark the tab dirty");
            app.Key("r");
            // The reloaded welcome page's paragraph reads ":D", which shows the typed "x" is gone.
            app.WaitForEval("document.querySelector('p').innerText", "\":D\"");
            app.WaitForEditor(app.Tab);
            Assert.False(App.Ui(() => app.Tab.IsDirty));
            Assert.Equal("New Page", App.Ui(() => app.Tab.Text));
        }
    }

    [Fact]
    public void ClosingWithADirtyTabAsksAndNoKeepsTheProgramOpen()
    {
        using (var app = new App())
        {
            App.Ui(() => app.Form.AddNewTab("Second", null));
            app.WaitForEditor(app.Tab);
            App.Ui(() => app.Form.tabControl.SelectedIndex = 0);
            var dirty = app.Tab;
            App.Ui(() => app.Form.tabControl.SelectedIndex = 1);
            // The edit goes to the first tab while the second is selected, so the final check
            // shows that answering No leaves the dirty tab selected.
            app.Type("x", dirty);
            App.WaitFor(() => App.Ui(() => dirty.IsDirty), "the edit to mark the tab dirty");

            // The close is queued with App.Later, and App.Answer then replies No to the box titled
            // "Unsaved Changes".
            App.Later(() => app.Form.Close());
            App.Answer("Unsaved Changes", "No");
            App.WaitFor(() => !App.MessageBoxOpen, "the prompt to close");
            Assert.False(App.Ui(() => app.Form.IsDisposed));
            Assert.Same(dirty, app.Tab);
        }
    }
}
