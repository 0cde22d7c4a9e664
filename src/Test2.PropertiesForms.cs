/*
 * Two nested dialog classes of Test2 are defined here. UpdateProps asks the WebView2 page for the
 * properties of a table cell offset from the current one. It copies the pipe-separated reply into
 * six text boxes and takes its new current row and column from that reply. ImagePropertiesForm
 * builds an image dialog in code, stacking controls down a running y offset. Its text boxes share
 * a Ctrl+Backspace/Delete/Arrow handler that treats '.' and '/' as word boundaries, and edits to
 * source, width or height rerun UpdatePreview and CheckSize. After the dialog closes, the caller
 * reads the values back through the Img properties.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using Microsoft.Web.WebView2.WinForms;
using System.Text.RegularExpressions;
using System.Linq;

public partial class Test2 : Form
{
    public partial class UnifiedPropertiesForm : Form
    {
        /// <summary>
        /// Being async void, callers cannot await this; the boxes change only once the script reply
        /// arrives.
        /// </summary>
        async void UpdateProps(int colDelta, int rowDelta)
        {
            // The target cell is relative to the current one, e.g. currentR 3 with rowDelta -1
            // gives row 2.
            int targetR = currentR + rowDelta;
            int targetC = currentC + colDelta;

            // This builds a script call such as getCellProperties(0, 2, 5) from the table index
            // and the target cell.
            string js = string.Format("getCellProperties({0}, {1}, {2})", currentTbl, targetR, targetC);

            // ExecuteScriptAsync returns the script result JSON-encoded, so a returned string
            // arrives quoted and escaped.
            string jsonCellCurrentText = await web.ExecuteScriptAsync(js);
            // Unescape undoes the backslash escapes and Trim strips the surrounding quotes,
            // leaving the raw pipe-delimited text.
            string jsonTrimmed = System.Text.RegularExpressions.Regex.Unescape(jsonCellCurrentText).Trim('"');

            // Any other reply leaves the boxes and the current position unchanged.
            if (jsonTrimmed.StartsWith("PROP_DATA|"))
            {
                // Indices 1 to 6 fill the six boxes and 8 and 9 hold row and column, so the reply
                // needs at least ten fields or indexing throws.
                string[] p = jsonTrimmed.Split('|');
                cw.Text = p[1]; ch.Text = p[2]; cv.Text = p[3]; cha.Text = p[4]; tw.Text = p[5]; th.Text = p[6];
                // The position is taken from the reply rather than from targetR/targetC, so the
                // page decides which cell becomes current; int.Parse throws on non-numeric text.
                currentR = int.Parse(p[8]); 
                currentC = int.Parse(p[9]);
            }

        }
    }

    public partial class ImagePropertiesForm : Form
    {
        // Private Fields
        private ImageSizeFetcher fetcher;
        /// <summary>
        /// The base directory used to calculate relative image paths.
        /// </summary>
        private string baseDir;

        /// <summary>
        /// TextBox for the image source URL.
        /// </summary>
        private TextBox txtSrc, txtWidth, txtHeight, txtHref;
        /// <summary>
        /// Checkbox to toggle opening the link in a new tab.
        /// </summary>
        private CheckBox chk;
        /// <summary>
        /// The preview panel where the selected image is displayed.
        /// </summary>
        private PictureBox pic;
        /// <summary>
        /// The 'Auto-size' button
        /// </summary>
        private Button btnAuto;

        // Public Properties
        public string ImgSrc { get { return txtSrc.Text; } }
        public string ImgWidth { get { return txtWidth.Text; } }
        public string ImgHeight { get { return txtHeight.Text; } }
        public string ImgHref { get { return txtHref.Text; } }
        /// <summary>
        /// This returns "_blank" when the box is ticked and an empty string otherwise.
        /// </summary>
        public string ImgTarget { get { return chk.Checked ? "_blank" : ""; } }

        // Constructor
        public ImagePropertiesForm(string src, string w, string h, string href, string tgt, string dir, ImageSizeFetcher sizeFetcher, bool dark)
        {
            // The icon file is resolved against the current working directory and the constructor
            // throws if it is absent.
            Icon = new Icon("Rectify.ico"); //The form's own icon.
            fetcher = sizeFetcher;
            baseDir = dir;
            this.Text = "Image Properties";
            this.Size = new Size(550, 450);
            this.StartPosition = FormStartPosition.CenterParent;

            Color bgColor = dark ? Color.FromArgb(45, 45, 45) : SystemColors.Control;
            Color textColor = dark ? Color.White : Color.Black;
            this.BackColor = bgColor;
            this.ForeColor = textColor;

            // The running top offset is advanced by Add by 35 pixels per row and by hand for the
            // other rows.
            int y = 20;
            txtSrc = Add("Source:", src, ref y, textColor);
            txtHref = Add("Link:", href, ref y, textColor);

            // The box starts ticked only when tgt is exactly "_blank", compared case-sensitively.
            chk = new CheckBox { Text = "Open in New Tab", Left = 80, Top = y, Checked = (tgt == "_blank"), AutoSize = true, ForeColor = textColor };
            this.Controls.Add(chk);
            y += 30;

            // Labels sit 3 pixels lower than their boxes so the text lines up.
            Label lW = new Label { Text = "Width:", Left = 20, Width = 50, Top = y + 3, ForeColor = textColor };
            txtWidth = new TextBox { Text = w, Left = 80, Top = y, Width = 80 };
            txtWidth.KeyDown += new KeyEventHandler(HandleCtrlKeys);

            Label lH = new Label { Text = "Height:", Left = 180, Width = 50, Top = y + 3, ForeColor = textColor };
            txtHeight = new TextBox { Text = h, Left = 240, Top = y, Width = 80 };
            txtHeight.KeyDown += new KeyEventHandler(HandleCtrlKeys); 

            btnAuto = new Button { Text = "Auto-Size", Left = 350, Top = y, Width = 100 };
            // Auto-Size passes true to CheckSize, while the text and Shown handlers pass false.
            btnAuto.Click += async (s, e) => {
                await CheckSize(true);
            };

            this.Controls.AddRange(new Control[] { lW, txtWidth, lH, txtHeight, btnAuto });
            y += 40;

            // Zoom scales the preview to fit the 150x150 box while keeping its aspect ratio.
            pic = new PictureBox { Left = 20, Top = y, Width = 150, Height = 150, SizeMode = PictureBoxSizeMode.Zoom };
            pic.BackColor = Color.Gray;
            this.Controls.Add(pic);

            // Setting DialogResult makes each button close the dialog with that result, and Enter
            // and Esc map to OK and Cancel through AcceptButton and CancelButton.
            Button ok = new Button { Text = "OK", Left = 350, Top = y + 110, DialogResult = DialogResult.OK };
            Button no = new Button { Text = "Cancel", Left = 440, Top = y + 110, DialogResult = DialogResult.Cancel };
            this.Controls.AddRange(new Control[] { ok, no });
            this.AcceptButton = ok;
            // The TextChanged handlers are attached only after the boxes hold their initial text,
            // so construction triggers no checks; the first preview runs when the form is Shown.
            this.CancelButton = no;

            // Event Handlers and Loading Logic
            // Update the image preview and size check when the path changes
            txtSrc.TextChanged += async (s, e) => { await UpdatePreview(); await CheckSize(false); };
            // Check the size when the user types a new width
            txtWidth.TextChanged += async (s, e) => await CheckSize(false);
            // Check the size when the user types a new height
            txtHeight.TextChanged += async (s, e) => await CheckSize(false);
            // Initial load and natural size check
            this.Shown += async (s, e) => { await UpdatePreview(); await CheckSize(false); };

            // Detect Windows 10/11 for Dark Mode title bar
            if (Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 17763 && dark)
            {
                // The dark title bar is requested only on build 17763 or later and only in dark
                // mode, with value 1 enabling it.
                int darkModeValue = 1;
                DwmSetWindowAttribute(this.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkModeValue, sizeof(int));
            }
        }

        // --- Utility Methods ---
        private void HandleCtrlKeys(object sender, KeyEventArgs e)
        {
            TextBox tb = sender as TextBox;

            // Suppressing the key press stops the default character edit from also running.
            if (e.Control && (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete))
            {
                e.SuppressKeyPress = true;
                int pos = tb.SelectionStart;
                if (e.KeyCode == Keys.Back && pos > 0)
                {
                    // For example, in "img/photo.png" with the caret at 9, the loop stops on '/'
                    // at 3 and steps to 4, so "photo" is removed.
                    int target = pos - 1;
                    while (target > 0 && tb.Text[target] != '.' && tb.Text[target] != '/') target--;
                    // If we stopped on a delimiter, move 1 step right to start AT target
                    if ((tb.Text[target] == '.' || tb.Text[target] == '/') && target < pos - 1) target++;

                    // If the caret sits just after a delimiter, target stays on it and only that
                    // delimiter is removed; with no delimiter, the whole prefix is removed.
                    int charsToKill = pos - target;
                    if (charsToKill == 0 && target > 0) { tb.Select(target - 1, 1); tb.SelectedText = ""; }
                    else if (charsToKill > 0) { tb.Select(target, charsToKill); tb.SelectedText = ""; }
                }
                else if (e.KeyCode == Keys.Delete && pos < tb.TextLength)
                {
                    // This deletes forward up to, but not including, the next delimiter.
                    int target = pos;
                    while (target < tb.TextLength && tb.Text[target] != '.' && tb.Text[target] != '/') target++;
                    int charsToKill = target - pos;
                    // When the caret is on a delimiter, the span is empty, so that single
                    // delimiter character is deleted instead.
                    if (charsToKill == 0 && target < tb.TextLength) { tb.Select(pos, 1); tb.SelectedText = ""; }
                    else if (charsToKill > 0) { tb.Select(pos, charsToKill); tb.SelectedText = ""; }
                }
            }

            // Ctrl+Arrow Navigation
            if (e.Control && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right))
            {
                e.SuppressKeyPress = true;
                int pos = tb.SelectionStart;
                if (e.KeyCode == Keys.Left && pos > 0)
                {
                    // The caret moves to the same start point that Ctrl+Backspace would delete
                    // back to.
                    int target = pos - 1;
                    while (target > 0 && tb.Text[target] != '.' && tb.Text[target] != '/') target--;
                    if ((tb.Text[target] == '.' || tb.Text[target] == '/') && target < pos - 1) target++;
                    tb.SelectionStart = target;
                }
                else if (e.KeyCode == Keys.Right && pos < tb.TextLength)
                {
                    // Starting at pos+1 skips a delimiter directly right of the caret, e.g. caret
                    // 3 in "img/photo.png" moves to 9.
                    int target = pos + 1;
                    while (target < tb.TextLength && tb.Text[target] != '.' && tb.Text[target] != '/') target++;
                    tb.SelectionStart = target;
                }
            }
        }

        /// <summary>
        /// This places a label and a 400-wide box on the current row, hooks the shared key handler,
        /// moves y down 35 and returns the box for the caller to keep.
        /// </summary>
        private TextBox Add(string label, string value, ref int y, Color color)
        {
            Label lbl = new Label { Text = label, Left = 20, Width = 50, Top = y + 3, ForeColor = color };
            TextBox tb = new TextBox { Text = value, Left = 80, Top = y, Width = 400 };
            tb.KeyDown += new KeyEventHandler(HandleCtrlKeys);

            this.Controls.AddRange(new Control[] { lbl, tb });
            y = y + 35;
            return tb;
        }
    }
}
