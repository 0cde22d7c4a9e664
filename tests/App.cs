using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the real Test2 window on one UI thread with a message loop, the way Main does. Work that
/// can open a modal dialog is started with Later, so the test thread stays free to answer it.
/// </summary>
public sealed class App : IDisposable
{
    private static Control host;
    public readonly Test2 Form;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "test2-" + Guid.NewGuid().ToString("N"));

    static App()
    {
        // The program loads its icon from the working folder.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        // Mono knows the active window only from a window manager, and the reload prompt waits
        // for the window to be active. Where one already runs, this one quits at once.
        try { Process.Start(new ProcessStartInfo("matchbox-window-manager", "-use_titlebar no") { UseShellExecute = false }); }
        catch (Exception e) { throw new InvalidOperationException("The tests need matchbox-window-manager.", e); }
        var ready = new ManualResetEventSlim();
        Control ui = null;
        var thread = new Thread(() =>
        {
            ui = new Control();
            IntPtr handle = ui.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        host = ui;
    }

    public App()
    {
        Directory.CreateDirectory(Folder);
        Form = Ui(() =>
        {
            var form = new Test2();
            form.Show();
            form.Activate();
            return form;
        });
        try { WaitForEditor(Tab); }
        catch { Dispose(); throw; }
    }

    public static T Ui<T>(Func<T> f) => (T)host.Invoke(f);
    public static void Ui(Action a) => host.Invoke(a);
    public static void Later(Action a) => host.BeginInvoke(a);

    public Test2.EditorTab Tab => Ui(() => Form.GetCurrentTab());
    public int TabCount => Ui(() => Form.tabControl.TabCount);

    public static T WaitFor<T>(Func<T> value, string what, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            T v = value();
            if (v != null && !v.Equals(false)) return v;
            if (DateTime.Now > end) throw new XunitException("Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    /// <summary>Runs a script in the tab's page and gives its result as JSON text.</summary>
    public string Eval(string script, Test2.EditorTab tab = null)
    {
        tab = tab ?? Tab;
        return Ui(() => tab.web.CoreWebView2 == null ? null : tab.web.ExecuteScriptAsync(script))?.Result;
    }

    public void WaitForEval(string script, string expected, Test2.EditorTab tab = null)
    {
        WaitFor(() => Eval(script, tab) == expected, script + " to give " + expected);
    }

    /// <summary>Waits until the page is in design mode with the editing scripts in place.</summary>
    public void WaitForEditor(Test2.EditorTab tab)
    {
        WaitForEval("document.designMode + typeof addUndoStep", "\"onfunction\"", tab);
    }

    public void Menu(string text)
    {
        Later(() => Find<ToolStripMenuItem>(Form.MainMenuStrip.Items, text).PerformClick());
    }

    public static T Find<T>(ToolStripItemCollection items, string text) where T : ToolStripItem
    {
        foreach (ToolStripItem item in items)
        {
            if (item is T found && item.Text == text) return found;
            if (item is ToolStripDropDownItem parent && Find<T>(parent.DropDownItems, text) is T inner) return inner;
        }
        return null;
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T found && match(found)) return found;
            if (Find(c, match) is T inner) return inner;
        }
        return null;
    }

    /// <summary>Waits for an open window that matches, such as a dialog or a message box.</summary>
    public static Form WaitForWindow(Func<Form, bool> match, string what)
    {
        return WaitFor(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f))), what);
    }

    public static T WaitForDialog<T>() where T : Form => (T)WaitForWindow(f => f is T, typeof(T).Name);

    /// <summary>Waits for a message box with this caption and presses one of its buttons.</summary>
    public static void Answer(string caption, string button)
    {
        Form box = WaitForWindow(f => f.GetType().Name == "MessageBoxForm" && f.Text == caption, "message box " + caption);
        Press(box, button);
    }

    public static void Press(Form form, string button)
    {
        Ui(() => Find<Button>(form, b => b.Text.Replace("&", "") == button).PerformClick());
    }

    public static bool MessageBoxOpen => Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm"));

    /// <summary>Fills the program's open or save dialog (Mono's file dialog) with a path and confirms it.</summary>
    public static void ChooseFile(string title, string path)
    {
        Form dialog = WaitForWindow(f => f.Text == title, title + " dialog");
        Ui(() => Find<ComboBox>(dialog, c => c.DropDownStyle == ComboBoxStyle.DropDown && c.Visible).Text = path);
        Press(dialog, title == "Open" ? "Open" : "Save");
    }

    /// <summary>Puts the caret at the end of the page's first paragraph and types text there.</summary>
    public void Type(string text, Test2.EditorTab tab = null)
    {
        Eval("(() => { const t = document.querySelector('p').firstChild; getSelection().collapse(t, t.length); document.execCommand('insertText', false, '" + text + "'); })()", tab);
    }

    /// <summary>Raises a key press in the page, as the page's own key handlers see it.</summary>
    public void Key(string key, bool ctrl = true, bool shift = false, Test2.EditorTab tab = null)
    {
        Eval($"document.dispatchEvent(new KeyboardEvent('keydown', {{ key: '{key}', ctrlKey: {ctrl.ToString().ToLower()}, shiftKey: {shift.ToString().ToLower()}, bubbles: true, cancelable: true }}))", tab);
    }

    /// <summary>Opens a file in a new tab, as Open File does once a file is chosen.</summary>
    public Test2.EditorTab Open(string path)
    {
        var tab = Ui(() => Form.AddNewTab(Path.GetFileName(path), path));
        WaitForEditor(tab);
        return tab;
    }

    public bool Dirty(Test2.EditorTab tab = null)
    {
        tab = tab ?? Tab;
        return Ui(() => tab.IsDirty);
    }

    /// <summary>Clicks the middle of an element of the page, through the tab's browser control.</summary>
    public void Click(string selector, MouseButtons button, Test2.EditorTab tab = null, int clicks = 1)
    {
        tab = tab ?? Tab;
        string[] at = Eval("(() => { const r = document.querySelector('" + selector + "').getBoundingClientRect(); " +
            "return Math.round(r.x + r.width / 2) + ',' + Math.round(r.y + r.height / 2); })()", tab).Trim('"').Split(',');
        for (int i = 1; i <= clicks; i++)
        {
            var args = new MouseEventArgs(button, i, int.Parse(at[0]), int.Parse(at[1]), 0);
            Ui(() =>
            {
                Mouse(tab.web, "OnMouseDown", args);
                Mouse(tab.web, "OnMouseUp", args);
            });
        }
    }

    /// <summary>Hands a mouse event to a control's own handler, as a click on it would.</summary>
    public static void Mouse(Control control, string handler, MouseEventArgs args)
    {
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
    }

    /// <summary>Right-clicks an element and gives the labels of the context menu that opens.</summary>
    public string[] ContextMenu(string selector, Test2.EditorTab tab = null)
    {
        tab = tab ?? Tab;
        var menu = PageMenu(tab);
        Ui(() => menu.Close());
        Click(selector, MouseButtons.Right, tab);
        WaitFor(() => Ui(() => menu.Visible), "the page's context menu");
        return Ui(() => menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
    }

    public void RunContextMenuItem(string label, Test2.EditorTab tab = null)
    {
        var menu = PageMenu(tab ?? Tab);
        Ui(() =>
        {
            menu.Items.Cast<ToolStripItem>().First(i => i.Text == label).PerformClick();
            menu.Close();
        });
    }

    private static ContextMenuStrip PageMenu(Test2.EditorTab tab)
    {
        return (ContextMenuStrip)tab.web.GetType().GetField("menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tab.web);
    }

    public string WriteFile(string name, string content)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Closes any dialog left open, then the window, answering Yes to its prompts.</summary>
    public void Dispose()
    {
        int tries = 0;
        WaitFor(() => Ui(() =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible);
            if (dialog != null)
            {
                var yes = Find<Button>(dialog, b => b.Text.Replace("&", "") == "Yes");
                if (yes != null) yes.PerformClick();
                else dialog.Close();
            }
            else if (tries++ % 20 == 0)
            {
                // Asked again now and then: Mono ignores a close while a dialog is still unwinding.
                Later(() => Form.Close());
            }
            return Form.IsDisposed;
        }), "the window to close");
        try { Directory.Delete(Folder, true); } catch { }
    }
}
