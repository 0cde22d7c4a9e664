/*
 * Reads and writes the page shown in an editor tab's WebView2 and supplies the small dialogs used
 * around it. Each page query runs a script through ExecuteScriptAsync and gets back a JSON-encoded
 * string, which the C# side unescapes and strips of its surrounding quotes before use.
 * ParseHtmlClasses fills the form's class dropdown, Save writes a cleaned copy of the DOM to disk
 * with the file watcher paused, and GetImageDimensions measures images from disk or the web. The
 * three dialogs share a dark-mode colour scheme, a dark title bar on newer Windows, and a
 * Ctrl+Backspace/Ctrl+Delete handler that treats '.' and '/' as word breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Threading.Tasks;
using System.Net;
using System.Drawing.Imaging;
using System.Security.Cryptography;

public partial class Test2 : Form {
    public partial class EditorTab : TabPage {
        /// <summary>
        /// Collects class names from two sources: the class attribute of every element, and
        /// stylesheet selectors that begin with '.'. For the selector ".btn:hover, .card[x]" it
        /// adds "btn" and "card". Runs as async void, so the empty catch swallows any failure, and
        /// the dropdown then keeps its old items.
        /// </summary>
        async void ParseHtmlClasses() {
            try {
                string js = @"
                (function() {
                    let classes = new Set();
                    let elements = document.querySelectorAll('*');
                    elements.forEach(el => {
                        if(el.className) {
                            el.className.split(' ').forEach(cls => {
                                if(cls) classes.add(cls);
                            });
                        }
                    });
                    Array.from(document.styleSheets).forEach(sheet => {
                        try {
                            Array.from(sheet.cssRules).forEach(rule => {
                                if (rule.selectorText && rule.selectorText.startsWith('.')) {
                                    rule.selectorText.split(',').forEach(sel => {
                                        if (sel.trim().startsWith('.')) {
                                            classes.add(sel.trim().substring(1).split(':')[0].split('[')[0].split('{')[0].trim());
                                        }
                                    });
                                }
                            });
                        } catch(e) { /* Cross-origin stylesheet error */ }
                    });
                    return 'CLASS_LIST|' + Array.from(classes).join(',');
                })();
            ";
                // ExecuteScriptAsync returns the script's string as a JSON literal, with quotes
                // and backslash escapes, so it is unescaped here and the quotes are removed on the
                // next line.
                string res = await web.CoreWebView2.ExecuteScriptAsync(js);
                res = Regex.Unescape(res);
                if (res.StartsWith("\"") && res.EndsWith("\"")) res = res.Substring(1, res.Length - 2);
                // Any other result, such as "null" when the script fails, leaves the dropdown
                // untouched.
                if (res.StartsWith("CLASS_LIST|")) {
                    string[] classes = res.Substring("CLASS_LIST|".Length).Split(',');
                    // Invoke runs the list rebuild on the thread that owns parentForm.
                    parentForm.Invoke(new Action(() => {
                        parentForm.classDropdown.Items.Clear();
                        // The placeholder sits at index 0 and is selected at the end. OrderBy runs
                        // before Distinct, so the names come out sorted and unique. A page with no
                        // classes yields one empty entry, and the whitespace check skips it.
                        parentForm.classDropdown.Items.Add("- Apply Class -");
                        foreach (var cls in classes.OrderBy(c => c).Distinct()) {
                            if (!string.IsNullOrWhiteSpace(cls)) parentForm.classDropdown.Items.Add(cls);
                        }
                        parentForm.classDropdown.SelectedIndex = 0;
                    }));
                }
            } catch { }
        }
        /// <summary>
        /// A tab that is not dirty is never written. From here on, isSaving stays true until one of
        /// the exit paths below clears it.
        /// </summary>
        async void Save() {
            if (!IsDirty) return;

            isSaving = true;

            // Awaited before serialising so that the page changes made by RectifyImages appear in
            // the cloned DOM.
            await web.ExecuteScriptAsync("RectifyImages();");

            try {
                // With no path yet, the user picks one. Cancelling returns without writing, and
                // IsDirty stays true.
                if (string.IsNullOrEmpty(CurrentFilePath)) {
                    using (SaveFileDialog sfd = new SaveFileDialog {
                        FileName = "index.html",
                        Filter = "HTML|*.html"
                    }) {
                        if (sfd.ShowDialog() == DialogResult.OK) {
                            CurrentFilePath = sfd.FileName;
                            SetupFileWatcher(CurrentFilePath);
                        } else {
                            isSaving = false;
                            return;
                        }
                    }
                }

                // The watcher's events are turned off for the write, so the editor's own change to
                // CurrentFilePath is not raised as an outside edit.
                if (watcher != null) watcher.EnableRaisingEvents = false;

                // Works on a clone so the live page keeps its editing marks; only the saved copy
                // loses the editor stylesheets, the table control buttons and the selection and
                // broken-image classes. A class attribute left empty by this is dropped rather
                // than saved as class="".
                string js = @"(function() {
                    let c = document.documentElement.cloneNode(true);
                    c.querySelectorAll('#editor-style, #editor-css').forEach(s=>s.remove());
                    c.querySelectorAll('.table-control-btn').forEach(b=>b.remove());
                    c.querySelectorAll('.cell-selected, .img-selected, .broken-img').forEach(el=>{
                        el.classList.remove('cell-selected','img-selected','broken-img');
                        if(el.classList.length===0) el.removeAttribute('class'); 
                    });
                    
                    let dt = document.doctype;
                    let dtString = '';
                    if(dt) {
                        dtString = '<!DOCTYPE ' + dt.name + (dt.publicId ? ' PUBLIC ""' + dt.publicId + '""' : '') + (dt.systemId ? ' ""' + dt.systemId + '""' : '') + '>';
                    }
                    return dtString + '\n' + c.outerHTML;
                })();";

                // Errors from the script or the write restore the flag and the watcher inside the
                // continuation, then go on to the outer catch, which shows them. Awaiting
                // ContinueWith waits for the continuation to finish.
                await web.ExecuteScriptAsync(js).ContinueWith(t => {
                    try {
                        // For a faulted script task, t.Result throws an AggregateException. It is
                        // rethrown below, so the message box shows the AggregateException rather
                        // than the inner error.
                        string result = t.Result;

                        // An empty or JSON null result counts as a failed read: the file on disk
                        // is left as it was and the tab stays dirty.
                        if (string.IsNullOrEmpty(result) || result == "null") {
                            // FAIL: keep buffer, do NOT overwrite file
                            isSaving = false;

                            // Restart file watcher even on failure
                            if (watcher != null)
                                watcher.EnableRaisingEvents = true;

                            return;
                        }

                        // The JSON string "\"<!DOCTYPE html>\\n<html>…\"" becomes <!DOCTYPE html>,
                        // a real newline and then <html>… once it is unescaped and the quotes are
                        // stripped.
                        string html = System.Text.RegularExpressions.Regex.Unescape(result);
                        if (html.StartsWith("\"") && html.EndsWith("\""))
                            html = html.Substring(1, html.Length - 2);

                        // This continuation runs on a thread-pool thread, so the file is written
                        // off the UI thread, and the whole file is replaced.
                        File.WriteAllText(CurrentFilePath, html);
                        isSaving = false;

                        // Restart file watcher after successful save
                        if (watcher != null)
                            watcher.EnableRaisingEvents = true;

                        // The tab is left clean on the UI thread, as SaveHtmlToFile leaves it.
                        this.Invoke((Action)(() => {
                            // Only after the write succeeds does the tab go clean. The title is
                            // refreshed and the "RESET_DIRTY" message is posted to the page.
                            IsDirty = false;
                            parentForm.UpdateWindowTitle();
                            web.CoreWebView2.PostWebMessageAsString("RESET_DIRTY");
                        }));
                    }
                    catch {
                        // The flag and the watcher are restored before rethrowing, so a failed
                        // write leaves neither stuck.
                        isSaving = false;
                        if (watcher != null)
                            watcher.EnableRaisingEvents = true;
                        throw;
                    }
                });

            } catch (Exception ex) {
                // This catch receives the dialog and watcher errors as well as whatever the
                // continuation rethrows.
                MessageBox.Show("Error saving: " + ex.Message);
                isSaving = false;
            }
        }

        /// <summary>
        /// Returns natural pixel dimensions for a local file or a URL, or (0, 0) on failure.
        /// </summary>
        public async Task<Tuple<int, int>> GetImageDimensions(string input) {
            // Tries three places in order: the input as a path, the input relative to the
            // document's folder, and an http(s) URL. Any exception along the way falls through to
            // (0, 0).
            if (string.IsNullOrEmpty(input)) return Tuple.Create(0, 0);

            try {
                // A relative input is checked against the process's working directory here, before
                // the document folder is tried.
                if (File.Exists(input)) {
                    // Local file – fast path
                    using (var fs = new FileStream(input, FileMode.Open, FileAccess.Read)) {
                        using (var img = Image.FromStream(fs)) {
                            return Tuple.Create(img.Width, img.Height);
                        }
                    }
                }

                // With CurrentFilePath "C:\site\index.html", the input "img/a.png" resolves to
                // "C:\site\img/a.png". If the input is already rooted, Path.Combine returns it
                // unchanged.
                string dir = !string.IsNullOrEmpty(CurrentFilePath)
                    ? Path.GetDirectoryName(CurrentFilePath)
                    : "";

                if (!string.IsNullOrEmpty(dir)) {
                    string full = Path.Combine(dir, input);
                    if (File.Exists(full)) {
                        using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read)) {
                            using (var img = Image.FromStream(fs)) {
                                return Tuple.Create(img.Width, img.Height);
                            }
                        }
                    }
                }

                // The prefix test also matches "https". Any other string that begins with "http"
                // but is not a valid URL throws, and the catch turns that into (0, 0).
                if (input.StartsWith("http")) {
                    // The whole response is decoded as an image, and a response that is not an
                    // image throws into the catch.
                    var req = WebRequest.Create(input);
                    using (var resp = await req.GetResponseAsync())
                    using (var stream = resp.GetResponseStream())
                    using (var img = Image.FromStream(stream)) {
                        return Tuple.Create(img.Width, img.Height);
                    }
                }
            }
            catch { /* swallow */ }
            return Tuple.Create(0, 0);
        }
    }

    /// <summary>
    /// Modal prompt for one line of text.
    /// </summary>
    public class CustomInputBox : Form {
        /// <summary>
        /// Set only by the OK button's Click. Pressing Enter reaches it too, because AcceptButton
        /// performs a click on OK.
        /// </summary>
        public string InputText { get; private set; }

        public CustomInputBox(string prompt, string title, string defaultText, bool dark) {
            // Loaded from "Rectify.ico" relative to the working directory each time the dialog is
            // built, so a missing file makes the constructor throw.
            Icon = new Icon("Rectify.ico");
            this.Text = title;
            this.Size = new Size(350, 150);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            Color bg = dark ? Color.FromArgb(45, 45, 45) : SystemColors.Control;
            Color fg = dark ? Color.White : Color.Black;

            this.BackColor = bg;
            this.ForeColor = fg;

            Label lbl = new Label() { Text = prompt, Left = 10, Top = 10, Width = 300, ForeColor = fg };
            TextBox tb = new TextBox() { Text = defaultText, Left = 10, Top = 40, Width = 300 };
            // Ctrl+Backspace removes back to just after the nearest '.' or '/'. In "img/photo.png"
            // with the caret at the end, it removes "png". A second press, with the separator
            // right behind the caret, removes only the ".".
            tb.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Control && (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)) {
                    // Stops the TextBox from also handling the key itself once the custom deletion
                    // has run.
                    e.SuppressKeyPress = true;
                    TextBox bx = s as TextBox;
                    int pos = bx.SelectionStart;

                    if (e.KeyCode == Keys.Back && pos > 0) {
                        int start = pos - 1;
                        while (start > 0 && bx.Text[start] != '.' && bx.Text[start] != '/') start--;
                        if ((bx.Text[start] == '.' || bx.Text[start] == '/') && start < pos - 1) start++;
                        int len = pos - start;
                        if (len == 0 && start > 0) {
                            bx.Select(start - 1, 1);
                            bx.SelectedText = "";
                        }
                        else if (len > 0) {
                            bx.Select(start, len);
                            bx.SelectedText = "";
                        }
                    } else if (e.KeyCode == Keys.Delete && pos < bx.TextLength) {
                        int end = pos;
                        while (end < bx.TextLength && bx.Text[end] != '.' && bx.Text[end] != '/') end++;
                        int len = end - pos;
                        if (len == 0 && end < bx.TextLength) {
                            bx.Select(pos, 1);
                            bx.SelectedText = "";
                        }
                        else if (len > 0) {
                            bx.Select(pos, len);
                            bx.SelectedText = "";
                        }
                    }
                }
            };

            Button ok = new Button() { Text = "OK", Left = 150, Top = 80, DialogResult = DialogResult.OK };
            Button cancel = new Button() { Text = "Cancel", Left = 235, Top = 80, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => this.InputText = tb.Text;
            this.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
            this.AcceptButton = ok;
            this.CancelButton = cancel;

            // Only with dark set and Windows 10 build 17763 or later, this asks DWM for a dark
            // title bar. Reading this.Handle creates the window handle at this point.
            if (Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 17763 && dark) {
                int useImmersiveDarkMode = 1;
                DwmSetWindowAttribute(this.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useImmersiveDarkMode, sizeof(int));
            }
        }

        /// <summary>
        /// Shows the dialog modally and disposes it. The result is the OK text, or null when the
        /// dialog is cancelled or closed.
        /// </summary>
        public static string Show(string prompt, string title, string defaultText, bool dark) {
            using (CustomInputBox f = new CustomInputBox(prompt, title, defaultText, dark))
                return f.ShowDialog() == DialogResult.OK ? f.InputText : null;
        }
    }

    /// <summary>
    /// Read-only information dialog. Its only button has DialogResult.Cancel and is the
    /// CancelButton, so both a click and Esc close the dialog.
    /// </summary>
    public class AboutPageBox : Form {
        public AboutPageBox(bool dark) {
            Icon = new Icon("Rectify.ico");
            this.Text = "About Rectify";
            this.Size = new Size(300, 200);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            Color bg = dark ? Color.FromArgb(45, 45, 45) : SystemColors.Control;
            Color fg = dark ? Color.White : Color.Black;

            this.BackColor = bg;
            this.ForeColor = fg;

            Label lbl = new Label() { Text = "Created by Talnovio for Windows 10/11\nVersion v1.0.1\n\nCompiled with csc.exe\nSource code language is C#\n\n\nLast updated 12/20/2025", Left = 10, Top = 10, Height = 110, Width = 250, ForeColor = fg };
            Button cancel = new Button() { Text = "OK", Left = 200, Top = 125, DialogResult = DialogResult.Cancel };
            this.Controls.AddRange(new Control[] { lbl, cancel });
            this.CancelButton = cancel;

            if (Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 17763 && dark) {
                int useImmersiveDarkMode = 1;
                DwmSetWindowAttribute(this.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useImmersiveDarkMode, sizeof(int));
            }
        }
    }

    public partial class UnifiedPropertiesForm : Form {
        /// <summary>
        /// The first four boxes hold cell width, height, vertical and horizontal alignment; the
        /// last two hold table width and height. The getters return the raw text without any
        /// validation.
        /// </summary>
        private TextBox cw, ch, cv, cha, tw, th;
        public string CW { get { return cw.Text; } }
        public string CH { get { return ch.Text; } }
        public string CV { get { return cv.Text; } }
        public string CHA { get { return cha.Text; } }
        public string TW { get { return tw.Text; } }
        public string TH { get { return th.Text; } }
        /// <summary>
        /// Index of the table in document.querySelectorAll('table') order, then the row and cell
        /// within it.
        /// </summary>
        private int currentTbl, currentR, currentC;
        private WebView2 web;

        public UnifiedPropertiesForm(string _cw, string _ch, string _cv, string _cha, string _tw, string _th, int tblIdx, int rowIdx, int cellIdx, WebView2 w, bool dark) {
            Icon = new Icon("Rectify.ico");
            this.Text = "Table/Cell Properties";
            this.Size = new Size(400, 350);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;

            Color bg = dark ? Color.FromArgb(45, 45, 45) : SystemColors.Control;
            Color fg = dark ? Color.White : Color.Black;

            this.BackColor = bg;
            this.ForeColor = fg;

            currentTbl = tblIdx;
            currentR = rowIdx;
            currentC = cellIdx;
            web = w;

            GroupBox g1 = new GroupBox() { Text = "Cell Properties", Left = 10, Top = 10, Width = 360, Height = 160, ForeColor = fg };

            Add(g1, "Width:", _cw, 30, out cw, 10);
            // Add takes y before the out box and x last, so this row sits at y 30 in the
            // right-hand column at x 190.
            Add(g1, "Height:", _ch, 30, out ch, 190);
            Add(g1, "V-Align:", _cv, 50, out cv, 10);
            Add(g1, "H-Align:", _cha, 50, out cha, 190);
            
            Button up = new Button() { Text = "▲", Left = 160, Top = 90, Width = 40, Height = 25 };
            // The deltas are passed column first and row second, the same order NavigateCell
            // takes, so ▲ means row -1.
            up.Click += (s, e) => UpdateProps(0, -1);
    
            Button down = new Button() { Text = "▼", Left = 160, Top = 115, Width = 40, Height = 25 };
            down.Click += (s, e) => UpdateProps(0, 1);

            Button left = new Button() { Text = "◄", Left = 120, Top = 115, Width = 40, Height = 25 };
            left.Click += (s, e) => UpdateProps(-1, 0);

            Button right = new Button() { Text = "►", Left = 200, Top = 115, Width = 40, Height = 25 };
            right.Click += (s, e) => UpdateProps(1, 0);

            g1.Controls.AddRange(new Control[] { up, down, left, right });

            GroupBox g2 = new GroupBox() { Text = "Table Properties", Left = 10, Top = 180, Width = 360, Height = 60, ForeColor = fg };
            Add(g2, "Width:", _tw, 30, out tw, 10);
            Add(g2, "Height:", _th, 30, out th, 190);

            Button ok = new Button() { Text = "OK", Left = 210, Top = 290, DialogResult = DialogResult.OK };
            Button cancel = new Button() { Text = "Cancel", Left = 300, Top = 290, DialogResult = DialogResult.Cancel };

            this.Controls.AddRange(new Control[] { g1, g2, ok, cancel });
            this.AcceptButton = ok;

            if (Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 17763 && dark) {
                int useImmersiveDarkMode = 1;
                DwmSetWindowAttribute(this.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useImmersiveDarkMode, sizeof(int));
            }
        }

        /// <summary>
        /// Puts the label at x and the box 70 pixels to its right. The label is 3 pixels lower so
        /// its text lines up with the box. The key handler repeats the one in CustomInputBox.
        /// </summary>
        void Add(GroupBox group, string label, string value, int y, out TextBox box, int x) {
            Label lbl = new Label() { Text = label, Left = x, Top = y + 3, Width = 60, ForeColor = group.ForeColor };
            box = new TextBox() { Text = value, Left = x + 70, Top = y, Width = 80 };
            box.KeyDown += delegate(object s, KeyEventArgs e) {
                TextBox bx = s as TextBox;
                if (e.Control && (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)) {
                    e.SuppressKeyPress = true;
                    int pos = bx.SelectionStart;

                    if (e.KeyCode == Keys.Back && pos > 0) {
                        int start = pos - 1;
                        while (start > 0 && bx.Text[start] != '.' && bx.Text[start] != '/') start--;
                        if ((bx.Text[start] == '.' || bx.Text[start] == '/') && start < pos - 1) start++;
                        int len = pos - start;
                        if (len == 0 && start > 0) {
                            bx.Select(start - 1, 1);
                            bx.SelectedText = "";
                        }
                        else if (len > 0) {
                            bx.Select(start, len);
                            bx.SelectedText = "";
                        }
                    } else if (e.KeyCode == Keys.Delete && pos < bx.TextLength) {
                        int end = pos;
                        while (end < bx.TextLength && bx.Text[end] != '.' && bx.Text[end] != '/') end++;
                        int len = end - pos;
                        if (len == 0 && end < bx.TextLength) {
                            bx.Select(pos, 1);
                            bx.SelectedText = "";
                        }
                        else if (len > 0) {
                            bx.Select(pos, len);
                            bx.SelectedText = "";
                        }
                    }
                }
            };
            group.Controls.Add(lbl);
            group.Controls.Add(box);
        }

        /// <summary>
        /// Column moves ask the page for the widest row's cell count and wrap across rows. Row
        /// moves only shift currentR. Both are clamped at 0 afterwards, and then the new cell's
        /// inline styles are read back into the boxes.
        /// </summary>
        async void NavigateCell(int colDelta, int rowDelta) {
            if (colDelta != 0) {
                // Reports the current table, row and cell with the widest row's cell count, or 1
                // when there is no table at that index.
                string at = currentTbl + "|" + currentR + "|" + currentC + "|";
                // The current indices are echoed back with the count. A missing table reports a
                // count of 1, so every column step then wraps onto another row.
                string js = "(function() { let tbl = document.querySelectorAll('table')[" + currentTbl + "]; if (!tbl) return '" + at + "1'; let totalCols = 0; for (let r = 0; r < tbl.rows.length; r++) totalCols = Math.max(totalCols, tbl.rows[r].cells.length); return '" + at + "' + totalCols; })();";
                try {
                    string res = await web.ExecuteScriptAsync(js);
                    if (res.StartsWith("\"") && res.EndsWith("\"")) res = res.Substring(1, res.Length - 2);
                    string[] parts = res.Split('|');
                    // If the reply cannot be parsed, the indices stay as they were and the read
                    // below shows the same cell again.
                    if (parts.Length == 4 && int.TryParse(parts[3], out int totalCols)) {
                        currentTbl = int.Parse(parts[0]);
                        currentR = int.Parse(parts[1]);
                        currentC = int.Parse(parts[2]);
                        if (colDelta == 1) { // Moving Right
                            currentC++;
                            // With 3 columns, moving right from cell 2 of row 1 lands on cell 0 of
                            // row 2.
                            if (currentC >= totalCols) { currentC = 0; currentR++; }
                        } else { // Moving Left
                            currentC--;
                            // Moving left from cell 0 of row 0 gives cell 2 of row -1. The clamp
                            // below turns that into row 0, so the move ends at the last cell of
                            // the first row.
                            if (currentC < 0) { currentC = totalCols - 1; currentR--; }
                        }
                    }
                } catch { }
            } else {
                // No upper bound is applied. A row past the table's end makes the read below
                // return '', and the boxes keep their values.
                currentR += rowDelta; 
            }

            if (currentR < 0) currentR = 0;
            if (currentC < 0) currentC = 0;

            // Reads inline style values only, not computed styles, so properties that are not set
            // come back as empty strings.
            string jsRead = "(function() { let t = document.querySelectorAll('table')[" + currentTbl + "]; if (!t) return ''; let r = t.rows[" + currentR + "]; if (!r) return ''; let c = r.cells[" + currentC + "]; if (!c) return ''; return [c.style.width, c.style.height, c.style.verticalAlign, c.style.textAlign, t.style.width, t.style.height].join('|'); })();";

            string valsStr = "";
            try {
                valsStr = await web.ExecuteScriptAsync(jsRead);
                if (valsStr.StartsWith("\"") && valsStr.EndsWith("\"")) valsStr = valsStr.Substring(1, valsStr.Length - 2);
            } catch {
                return;
            }

            string[] vals = valsStr.Split('|');
            // Anything other than exactly six parts, including an empty reply or a value
            // containing '|', leaves the boxes untouched.
            if (vals.Length != 6) return;

            // Overwrites whatever the user typed in all six boxes with the values of the newly
            // selected cell and its table.
            cw.Text = vals[0];
            ch.Text = vals[1];
            cv.Text = vals[2];
            cha.Text = vals[3];
            tw.Text = vals[4];
            th.Text = vals[5];
        }
    }
}
