using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class EditingTests
{
    [Fact]
    public void AnEditMarksTabAndWindowDirty()
    {
        using (var app = new App())
        {
            app.Type("x");
            // A dirty tab gets a "● " prefix and the window title a trailing '*'.
            App.WaitFor(() => App.Ui(() => app.Tab.Text) == "● New Page", "the dirty mark on the tab");
            Assert.EndsWith("New Page*", App.Ui(() => app.Form.Text));
            // The welcome page's paragraph reads ":D"; the typed x is appended to it.
            Assert.Equal("\":Dx\"", app.Eval("document.querySelector('p').innerText"));

            // On a page with no title, Ctrl+Z hands back its empty title and the tab text stands
            // in for it, with one mark however often the title is refreshed.
            string path = app.WriteFile("untitled.html", "<html><body><p>Text</p></body></html>");
            var tab = app.Open(path);
            app.Type("x", tab);
            // Waiting for the second history entry makes sure the edit is recorded before Ctrl+Z
            // undoes it.
            app.WaitForEval("undoHistory.length", "2", tab);
            app.Key("z", tab: tab);
            // PageTitle is "" once the undo has run, with no null in its place.
            App.WaitFor(() => App.Ui(() => tab.PageTitle) == "", "the empty title");
            // A second title refresh must not add a second mark.
            App.Ui(() => app.Form.UpdateWindowTitle());
            Assert.Equal("● " + new System.Uri(path).AbsoluteUri, App.Ui(() => tab.Text));
            Assert.Equal("Rectify HTML Editor v1.0.1 - " + new System.Uri(path).AbsoluteUri + "*", App.Ui(() => app.Form.Text));
        }
    }

    [Fact]
    public void CtrlZUndoesAnEditAndCtrlYRedoesIt()
    {
        using (var app = new App())
        {
            app.Type("x");
            // Ctrl+Z only has a step to undo once the edit is in the history.
            app.WaitForEval("undoHistory.length", "2");
            app.Key("z");
            app.WaitForEval("document.querySelector('p').innerText", "\":D\"");
            app.Key("y");
            app.WaitForEval("document.querySelector('p').innerText", "\":Dx\"");

            // Shift+Enter adds one block below and one undo step.
            string blocks = app.Eval("document.querySelectorAll('div').length");
            app.Key("Enter", ctrl: false, shift: true);
            app.WaitForEval("undoHistory.length", "3");
            // A pause and a second check catch a late extra undo step that the first wait would
            // have let pass.
            Thread.Sleep(500);
            Assert.Equal("3", app.Eval("undoHistory.length"));
            Assert.Equal((int.Parse(blocks) + 1).ToString(), app.Eval("document.querySelectorAll('div').length"));
        }
    }

    [Fact]
    public void CopiedCellsPastedIntoTextGoInAsText()
    {
        using (var app = new App())
        {
            var tab = app.Open(app.WriteFile("paste.html", "<html><body><p>Text</p><table border=\"1\"><tr><td>a</td><td>b</td></tr></table></body></html>"));
            // The DataTransfer is kept on window so the paste below can reuse it. These synthetic
            // events never touch the system clipboard. The Ctrl+click selects the cell that the
            // copy takes.
            app.Eval("window.copied = new DataTransfer(); document.querySelector('td').dispatchEvent(new MouseEvent('click', { bubbles: true, ctrlKey: true })); " +
                "document.dispatchEvent(new ClipboardEvent('copy', { clipboardData: copied, bubbles: true, cancelable: true }))", tab);
            // The caret goes into the paragraph, so the paste lands in text, not in the table.
            app.Click("p", MouseButtons.Left, tab);
            app.Eval("document.dispatchEvent(new ClipboardEvent('paste', { clipboardData: copied, bubbles: true, cancelable: true }))", tab);
            app.WaitForEval("document.querySelector('p').innerText", "\"Texta\"", tab);
            // Still one table: the cell arrives as its text "a", not as a new table.
            Assert.Equal("1", app.Eval("document.querySelectorAll('table').length", tab));
        }
    }

    [Fact]
    public void TableButtonsOfASelectedCellAddAndDeleteRowsAndColumns()
    {
        using (var app = new App())
        {
            var tab = app.Open(app.WriteFile("table.html", "<html><body><table border=\"1\"><tr><td>a</td><td>b</td></tr></table></body></html>"));
            // "2x2" means two rows, with two cells in the first row.
            app.Eval("document.querySelector('td').dispatchEvent(new MouseEvent('click', { bubbles: true, ctrlKey: true }))", tab);
            app.Eval("[...document.querySelectorAll('.table-control-btn')].find(b => b.innerText === '▼').click()", tab);
            app.WaitForEval("document.querySelectorAll('tr').length + 'x' + document.querySelector('tr').cells.length", "\"2x2\"", tab);

            app.Eval("document.querySelectorAll('tr')[1].cells[0].dispatchEvent(new MouseEvent('click', { bubbles: true, ctrlKey: true }))", tab);
            app.Eval("document.querySelector('.btn-del').click()", tab);
            // "2x1" shows that the delete button removed a column, not a row.
            app.WaitForEval("document.querySelectorAll('tr').length + 'x' + document.querySelector('tr').cells.length", "\"2x1\"", tab);
            App.WaitFor(() => app.Dirty(tab), "the change to mark the tab dirty");
        }
    }

    [Fact]
    public void SaveWritesThePageWithoutEditorMarksAndRaisesNoReloadPrompt()
    {
        using (var app = new App())
        {
            string path = app.WriteFile("page.html", "<!DOCTYPE html><html><head><title>T</title></head><body><p>One</p>" +
                "<table><tr><td>a</td><td class=\"keep\">b</td></tr></table><a href=\"x.html\" target=\"_self\">link</a></body></html>");
            var tab = app.Open(path);
            // The split view adds its own copy of the editor's style to the page.
            app.Menu("Split View");
            App.WaitFor(() => App.Ui(() => App.Find<RichTextBox>(tab, b => b.Text.Contains("One")) != null), "the page's source in the panel");
            app.Type("x", tab);
            // A Ctrl+click selects a cell and shows the table's control buttons.
            app.Eval("document.querySelector('td.keep').dispatchEvent(new MouseEvent('click', { bubbles: true, ctrlKey: true }))", tab);
            // The buttons must be in the page when it is saved, so that the save has them to
            // strip.
            app.WaitForEval("document.querySelectorAll('.table-control-btn').length > 0", "true", tab);
            App.WaitFor(() => app.Dirty(tab), "the edit to mark the tab dirty");

            app.Key("s", tab: tab);
            // The file is written before the dirty mark clears and the tab text goes back to the
            // title "T".
            App.WaitFor(() => File.ReadAllText(path).Contains("Onex"), "the file to be written");
            App.WaitFor(() => !app.Dirty(tab) && App.Ui(() => tab.Text) == "T", "the dirty mark to clear");
            string saved = File.ReadAllText(path);
            Assert.DoesNotContain("editor-style", saved);
            Assert.DoesNotContain("editor-css", saved);
            Assert.DoesNotContain("table-control-btn", saved);
            Assert.DoesNotContain("cell-selected", saved);
            // The saved file loses target="_self" while the page's own class on the cell stays.
            Assert.DoesNotContain("target=\"_self\"", saved);
            Assert.Contains("<td class=\"keep\">b</td>", saved);
            Assert.Contains("<td>a</td>", saved);

            // This leaves time for any prompt about the file changing on disk; the app's own write
            // must raise none.
            Thread.Sleep(2000);
            Assert.False(App.MessageBoxOpen);
        }
    }

    [Fact]
    public void SavingANewPageAsksForAFileNameAndAChangeByAnotherProgramReloadsThatFile()
    {
        using (var app = new App())
        {
            app.Type("x");
            App.WaitFor(() => app.Dirty(), "the edit to mark the tab dirty");
            app.Menu("Save HTML");
            string path = Path.Combine(app.Folder, "new.html");
            App.ChooseFile("Save As", path);
            App.WaitFor(() => File.Exists(path) && File.ReadAllText(path).Contains(":Dx"), "the new file");
            App.WaitFor(() => !app.Dirty(), "the dirty mark to clear");
            Assert.Equal(path, App.Ui(() => app.Tab.CurrentFilePath));

            app.Type("y");
            App.WaitFor(() => app.Dirty(), "the edit to mark the tab dirty");
            // Writing the file behind the app's back raises the "File Changed" prompt. Yes reloads
            // the file and drops the typed "y", which leaves the tab clean.
            File.WriteAllText(path, "<html><head><title>T</title></head><body><p>New</p></body></html>");
            App.Answer("File Changed", "Yes");
            app.WaitForEval("document.querySelector('p').innerText", "\"New\"");
            app.WaitForEditor(app.Tab);
            Assert.False(app.Dirty());
        }
    }

    [Fact]
    public void SavingANewPageToAFileThatCannotBeWrittenSaysSo()
    {
        using (var app = new App())
        {
            app.Type("x");
            App.WaitFor(() => app.Dirty(), "the edit to mark the tab dirty");
            app.Menu("Save HTML");
            // A name longer than the file system takes.
            App.ChooseFile("Save As", Path.Combine(app.Folder, new string('n', 300) + ".html"));
            // The error box's title is not checked. Nothing was saved, so the tab stays dirty.
            App.Answer("", "OK");
            Assert.True(app.Dirty());
        }
    }

    [Fact]
    public void SplitViewShowsCleanSourceAndTypedSourceReturnsToThePage()
    {
        using (var app = new App())
        {
            var tab = app.Open(app.WriteFile("styled.html", "<html><head><title>T</title><style>p.note { color: red; }</style>" +
                "<link rel=\"stylesheet\" href=\"page.css\"></head><body><p class=\"note\">Old</p></body></html>"));
            // With the panel closed, a press in the page leaves it as it is.
            app.Type("x", tab);
            app.Eval("document.body.dispatchEvent(new MouseEvent('mousedown', { bubbles: true }))", tab);
            // Nothing is meant to change, so there is no condition to wait on; a fixed pause
            // stands in.
            Thread.Sleep(500);
            Assert.Equal("\"Oldx\"", app.Eval("document.querySelector('p').innerText", tab));

            app.Menu("Split View");
            var box = App.Ui(() => App.Find<RichTextBox>(tab, b => true));
            App.WaitFor(() => App.Ui(() => box.Visible && box.Text.Contains("Oldx")), "the page's source in the panel");
            string source = App.Ui(() => box.Text);
            // Editor marks are left out of the source, while the page's own style and stylesheet
            // link stay in.
            Assert.DoesNotContain("editor-style", source);
            Assert.DoesNotContain("table-control-btn", source);
            Assert.Contains("<style>p.note { color: red; }</style>", source);
            Assert.Contains("<link rel=\"stylesheet\" href=\"page.css\">", source);

            App.Ui(() =>
            {
                // The text changes while the box has focus, and then focus leaves it for the page.
                box.Focus();
                box.Text = box.Text.Replace("Oldx", "Typed here");
                tab.web.Focus();
            });
            app.WaitForEval("document.querySelector('p').innerText", "\"Typed here\"", tab);
            app.WaitForEditor(tab);
            // rgb(255, 0, 0) is the page's own "color: red" rule, still applied after the source
            // returns.
            app.WaitForEval("getComputedStyle(document.querySelector('p')).color", "\"rgb(255, 0, 0)\"", tab);
            Assert.True(app.Dirty(tab));
        }
    }

    [Fact]
    public void EditPageTitleSetsTheDocumentTitle()
    {
        using (var app = new App())
        {
            app.Menu("Edit Page Title");
            var box = App.WaitForDialog<Test2.CustomInputBox>();
            App.Ui(() => App.Find<TextBox>(box, t => true).Text = "My Title");
            App.Press(box, "OK");
            app.WaitForEval("document.title", "\"My Title\"");
            // EndsWith allows for a dirty mark in front of the title on the tab.
            App.WaitFor(() => App.Ui(() => app.Tab.Text.EndsWith("My Title") && app.Form.Text.Contains("- My Title")), "tab and window title");
        }
    }

    [Fact]
    public void AlignCenterAlignsTheSelectedBlock()
    {
        using (var app = new App())
        {
            app.Eval("getSelection().selectAllChildren(document.querySelector('p'))");
            app.Menu("Align Center");
            app.WaitForEval("getComputedStyle(document.querySelector('p')).textAlign", "\"center\"");
        }
    }

    [Fact]
    public void ClassDropdownListsThePageClassesAndTogglesTheChosenOne()
    {
        using (var app = new App())
        {
            var tab = app.Open(app.WriteFile("classes.html", "<html><head><style>.red { color: red; } .big { font-size: 2em; }</style></head>" +
                "<body><div class=\"box\">Some text</div></body></html>"));
            app.Eval("getSelection().selectAllChildren(document.querySelector('div'))", tab);
            var dropdown = App.Ui(() => app.Form.classDropdown);
            // The list fills after the selection, from style rules ("red", "big") and from classes
            // on elements ("box").
            App.WaitFor(() => App.Ui(() => dropdown.Items.Contains("red")), "the page's classes in the dropdown");
            Assert.True(App.Ui(() => dropdown.Items.Contains("big") && dropdown.Items.Contains("box")));
            Assert.Equal("- Apply Class -", App.Ui(() => dropdown.Items[0]));

            App.Ui(() => dropdown.SelectedItem = "red");
            // The chosen class is added to the existing one, not put in its place.
            app.WaitForEval("document.querySelector('div').className", "\"box red\"", tab);
        }
    }

    [Fact]
    public void BlockedFontAddressIsAnswered403()
    {
        using (var app = new App())
        {
            App.Ui(() => app.Form.OpenUrlInNewTabAndSelect("https://fonts-cdn.example/Graphics/Fonts/font.woff2"));
            var tab = app.Tab;
            // The body may not exist yet while the page loads, and Eval may return null, hence
            // both guards.
            App.WaitFor(() => app.Eval("document.body && document.body.innerText", tab)?.Contains("403") == true, "the 403 answer");
        }
    }

    [Fact]
    public void PageContextMenuAddsLinkAndTableCommandsByTheCursorAndSelection()
    {
        using (var app = new App())
        {
            var tab = app.Open(app.WriteFile("menu.html", "<html><body><p id=\"plain\">Plain text</p><p><a href=\"a.html\">a link</a></p>" +
                "<table border=\"1\"><tr><td>c1</td><td>c2</td></tr></table>" +
                "<table id=\"gap\" border=\"1\" cellspacing=\"20\"><tr><td>1</td><td>2</td><td>3</td></tr><tr><td>4</td><td>5</td><td>6</td></tr></table></body></html>"));

            // The menu's first entry has empty text; the rest depend on what is under the cursor.
            Assert.Equal(new[] { "", "Merge Cell Right", "Split Cell", "Table/Cell Properties...", "Select Table" }, app.ContextMenu("td", tab));
            app.RunContextMenuItem("Merge Cell Right", tab);
            app.WaitForEval("document.querySelector('td').colSpan", "2", tab);

            app.Click("a", MouseButtons.Left, tab);
            Assert.Equal(new[] { "", "Add/Edit Link", "Remove Link" }, app.ContextMenu("a", tab));
            app.RunContextMenuItem("Remove Link", tab);
            app.WaitForEval("document.querySelector('a')", "null", tab);

            app.Click("#plain", MouseButtons.Left, tab);
            app.Eval("getSelection().selectAllChildren(document.querySelector('#plain'))", tab);
            // A selection in plain text offers only the link command.
            Assert.Equal(new[] { "", "Add/Edit Link" }, app.ContextMenu("#plain", tab));

            // A right-click between the cells selects none; the caret in a cell's text is enough.
            app.Click("#gap td", MouseButtons.Left, tab);
            Assert.Contains("Merge Cell Right", app.ContextMenu("#gap", tab));
            app.RunContextMenuItem("Merge Cell Right", tab);
            // Six cells become five after one merge.
            app.WaitForEval("document.querySelectorAll('#gap td').length", "5", tab);
        }
    }
}
