/*
 * Dialogs and menu theming nested in the main form. The image dialog's preview loads a picture
 * from an http(s) source or a local path and clears itself on any failure. Its size check compares
 * fetched dimensions with the width and height fields. The link dialog is built entirely in code
 * and exposes its edited values through read-only properties that read the controls. It also
 * reworks Ctrl+Backspace/Delete/Left/Right so that '.' and '/' act as segment boundaries. The menu
 * renderer and color table paint hovered and pressed items with two caller-supplied colors; the
 * final struct gives the field layout of Win32 COPYDATASTRUCT.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

public partial class Test2 : Form
{
    public partial class ImagePropertiesForm : Form
    {
        /// <summary>
        /// Returns a (width, height) pair for a source string; CheckSize treats a width of zero or
        /// less as "no result" and changes nothing.
        /// </summary>
        public delegate Task<Tuple<int, int>> ImageSizeFetcher(string source);
        private async Task UpdatePreview()
        {
            // Encoded spaces are turned back into real ones, so a source such as "my%20pic.png" is
            // looked up on disk as "my pic.png"; the same replacement also applies to web
            // addresses.
            var src = txtSrc.Text.Replace("%20", " ");
            // The old image is released and cleared first, so an empty source or any failure below
            // leaves the preview blank rather than stale.
            pic.Image?.Dispose();
            pic.Image = null;

            if (string.IsNullOrWhiteSpace(src)) return;

            // Any exception from the request, file access or image decoding is swallowed, leaving
            // the preview empty.
            try
            {
                // Any source beginning with "http", including "https", is fetched over the
                // network; everything else is treated as a file path.
                if (src.StartsWith("http"))
                {
                    var request = WebRequest.Create(src);
                    using (var response = await request.GetResponseAsync())
                    {
                        // The body is copied into memory because GDI+ needs the source stream to
                        // stay readable for the image's lifetime, while the response is disposed
                        // when the using block ends.
                        var ms = new MemoryStream();
                        response.GetResponseStream().CopyTo(ms);
                        ms.Position = 0;
                        pic.Image = Image.FromStream(ms);
                    }
                }
                else
                {
                    string fullPath = src;
                    // The source is tried as given first, and only a missing file is retried
                    // relative to baseDir.
                    if (!File.Exists(fullPath) && !string.IsNullOrEmpty(baseDir))
                        fullPath = Path.Combine(baseDir, src);

                    if (File.Exists(fullPath))
                    {
                        // Case-sensitive verification on Windows
                        string? directory = Path.GetDirectoryName(fullPath);
                        string fileName = Path.GetFileName(fullPath);

                        // Search the directory for exact match
                        var matchingFiles = Directory.GetFiles(directory!, fileName);
                        bool exactMatch = false;

                        foreach (var file in matchingFiles)
                        {
                            if (Path.GetFileName(file).Equals(fileName, StringComparison.Ordinal))
                                exactMatch = true;
                        }

                        if (exactMatch)
                        {
                            // Reading all bytes up front closes the file handle immediately, so
                            // the file is not held open while the preview shows it.
                            byte[] bytes = File.ReadAllBytes(fullPath);
                            pic.Image = Image.FromStream(new MemoryStream(bytes));
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// With apply set, the fetched size is written into the fields first, so the button always
        /// ends without an asterisk. Otherwise the fields are compared as strings: fetched 640x480
        /// against fields "640" and "400" gives "Auto-Size*".
        /// </summary>
        private async Task CheckSize(bool apply)
        {
            var currentDims = await fetcher(txtSrc.Text);
            if (currentDims.Item1 > 0)
            {
                if (apply)
                {
                    txtWidth.Text = currentDims.Item1.ToString();
                    txtHeight.Text = currentDims.Item2.ToString();
                }
                // Mark dirty if size doesn't match what's in the fields
                bool sizeMatches = (txtWidth.Text == currentDims.Item1.ToString() && txtHeight.Text == currentDims.Item2.ToString());
                btnAuto.Text = sizeMatches ? "Auto-Size" : "Auto-Size*";
            }
        }
    }

    public class LinkPropertiesForm : Form
    {
        private TextBox txtHref;
        private CheckBox chkNewTab;
        private Label lblText;

        public string LinkHref { get { return txtHref.Text; } }
        public string LinkText { get { return lblText.Text; } }
        /// <summary>
        /// Only "_blank" or an empty string is produced; any other incoming target value is lost.
        /// </summary>
        public string LinkTarget { get { return chkNewTab.Checked ? "_blank" : ""; } }

        /// <summary>
        /// The target parameter only sets the checkbox: it is ticked exactly when target equals
        /// "_blank".
        /// </summary>
        public LinkPropertiesForm(string href, string target, string text, bool dark)
        {
            // The icon is loaded by a relative file name, so it resolves against the process's
            // current directory.
            Icon = new Icon("Rectify.ico");
            this.Text = "Link"; this.Size = new Size(400, 200);
            StartPosition = FormStartPosition.CenterParent;
            Color bg = dark ? Color.FromArgb(45, 45, 45) : SystemColors.Control;
            Color fg = dark ? Color.White : Color.Black;
            this.BackColor = bg; this.ForeColor = fg;

            var l1 = new Label() { Text = "URL:", Left = 10, Width = 50, Top = 10, ForeColor = fg };
            txtHref = new TextBox() { Text = href, Left = 70, Top = 10, Width = 300 };

            var l2 = new Label() { Text = "Text:", Left = 10, Width = 50, Top = 40, ForeColor = fg };
            // The link text is shown read-only, so LinkText always returns the text passed in.
            lblText = new Label() { Text = text, Left = 70, Top = 40, Width = 300 };

            KeyEventHandler keyHandler = (s, e) =>
            {
                TextBox textBox = s as TextBox;

                // The default key action is suppressed and replaced by segment-wise deletion.
                if (e.Control && (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete))
                {
                    e.SuppressKeyPress = true;
                    int cursorPos = textBox.SelectionStart;

                    if (e.KeyCode == Keys.Back && cursorPos > 0)
                    {
                        // BACKSPACE: Delete BACKWARDS to the start of the current segment
                        int segmentStart = cursorPos - 1;
                        while (segmentStart > 0 && textBox.Text[segmentStart] != '.' && textBox.Text[segmentStart] != '/')
                        {
                            segmentStart--;
                        }
                        if ((textBox.Text[segmentStart] == '.' || textBox.Text[segmentStart] == '/') && segmentStart < cursorPos - 1)
                        {
                            segmentStart++;
                        }

                        int len = cursorPos - segmentStart;
                        if (len == 0 && segmentStart > 0)
                        {
                            textBox.Select(segmentStart - 1, 1);
                            textBox.SelectedText = "";
                        }
                        else if (len > 0)
                        {
                            textBox.Select(segmentStart, len);
                            textBox.SelectedText = "";
                        }
                    }
                    else if (e.KeyCode == Keys.Delete && cursorPos < textBox.TextLength)
                    {
                        // DELETE: Delete FORWARDS to the end of the current segment
                        int segmentEnd = cursorPos;
                        while (segmentEnd < textBox.TextLength && textBox.Text[segmentEnd] != '.' && textBox.Text[segmentEnd] != '/')
                        {
                            segmentEnd++;
                        }

                        int len = segmentEnd - cursorPos;
                        if (len == 0 && segmentEnd < textBox.TextLength)
                        {
                            textBox.Select(cursorPos, 1);
                            textBox.SelectedText = "";
                        }
                        else if (len > 0)
                        {
                            textBox.Select(cursorPos, len);
                            textBox.SelectedText = "";
                        }
                    }
                }

                // Example: in "a.b/cd", Ctrl+Left from 6 lands at 4, just after the '/'.
                // Ctrl+Right from 0 lands at 1, just before the '.'.
                if (e.Control && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right))
                {
                    // Prevent default word jump behavior
                    e.SuppressKeyPress = true;
                    int currentPos = textBox.SelectionStart;
                    if (e.KeyCode == Keys.Left && currentPos > 0)
                    {
                        int newPos = currentPos - 1;
                        while (newPos > 0 && textBox.Text[newPos] != '.' && textBox.Text[newPos] != '/') newPos--;
                        if ((textBox.Text[newPos] == '.' || textBox.Text[newPos] == '/') && newPos < currentPos - 1) newPos++;
                        textBox.SelectionStart = newPos;
                    }
                    else if (e.KeyCode == Keys.Right && currentPos < textBox.TextLength)
                    {
                        int newPos = currentPos + 1;
                        while (newPos < textBox.TextLength && textBox.Text[newPos] != '.' && textBox.Text[newPos] != '/') newPos++;
                        textBox.SelectionStart = newPos;
                    }
                }
            };
            txtHref.KeyDown += keyHandler;
            lblText.KeyDown += keyHandler;

            chkNewTab = new CheckBox() { Text = "New Tab", Left = 70, Top = 70, Checked = (target == "_blank"), AutoSize = true, ForeColor = fg };

            var ok = new Button() { Text = "OK", Left = 100, Top = 100, DialogResult = DialogResult.OK };
            var no = new Button() { Text = "Cancel", Left = 190, Top = 100, DialogResult = DialogResult.Cancel };

            this.Controls.AddRange(new Control[] { l2, txtHref, l1, lblText, chkNewTab, ok, no });
            // Enter and Escape close the dialog with OK and Cancel through the buttons'
            // DialogResult values.
            this.AcceptButton = ok; this.CancelButton = no;

            // A dark title bar is requested only for dark mode on Windows 10 build 17763 or later.
            // Reading Handle here forces the window handle to be created inside the constructor.
            if (Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 17763 && dark)
            {
                int useImmersiveDarkMode = 1;
                DwmSetWindowAttribute(this.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useImmersiveDarkMode, sizeof(int));
            }
        }
    }

    public class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        private Color hover;
        private Color pressed;

        /// <summary>
        /// The pressed color is handed to the color table as the menu item border color.
        /// </summary>
        public DarkMenuRenderer(Color hover, Color pressed) : base(new CustomColorTable(hover, pressed))
        {
            this.hover = hover;
            this.pressed = pressed;
        }

        /// <summary>
        /// Item graphics are local to the item, so the fill starts at the origin and covers the
        /// whole item. Pressed takes priority over hover, and unselected items keep the default
        /// professional look.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected || e.Item.Pressed)
            {
                using (SolidBrush b = new SolidBrush(e.Item.Pressed ? pressed : hover))
                {
                    e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
                }
            }
            else
            {
                base.OnRenderMenuItemBackground(e);
            }
        }

        /// <summary>
        /// Toolbar buttons get the same hover/pressed fill as menu items.
        /// </summary>
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected || e.Item.Pressed)
            {
                using (SolidBrush b = new SolidBrush(e.Item.Pressed ? pressed : hover))
                {
                    e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
                }
            }
            else
            {
                base.OnRenderButtonBackground(e);
            }
        }
    }

    /// <summary>
    /// Only the selected-item background and border are overridden; every other color keeps the
    /// ProfessionalColorTable default.
    /// </summary>
    public class CustomColorTable : ProfessionalColorTable
    {
        private Color hover;
        private Color border;

        public CustomColorTable(Color hover, Color border)
        {
            this.hover = hover;
            this.border = border;
        }

        public override Color MenuItemSelected { get { return hover; } }
        public override Color MenuItemBorder { get { return border; } }
    }

    /// <summary>
    /// cbData is a byte count, and lpData is marshaled as a pointer to a UTF-16 string.
    /// </summary>
    public struct COPYDATASTRUCT { public nint dwData; public int cbData; [MarshalAs(UnmanagedType.LPWStr)] public string lpData; }
}
